/*
 * Draws all weapon and impact effects for the client: bursts such as muzzle flashes, bullet hits,
 * explosions and smoke become short-lived particles in seven pooled batches, with flash lights,
 * shell casings and rocket meshes alongside. Effect methods only queue particles and claim pooled
 * lights; nothing is drawn until Update runs each frame. Update ages rockets, casings and lights,
 * runs the one-time warm-up, then calls Draw for each batch. Draw moves every particle, drops
 * expired ones and rebuilds one dynamic mesh per batch, which is submitted with Graphics.DrawMesh.
 * The particle caps and the light and casing pools are fixed sizes, so a heavy burst overwrites
 * older entries instead of growing them.
 */
using System.Collections.Generic;
using UnityEngine;
using GaldaLix.Shared;

namespace GaldaLix.Client
{
    // Weapon and impact visual effects: pooled billboard particles rendered in batched meshes
    // (additive glow, alpha smoke and debris), flash lights, rocket projectile meshes, and pooled casings.
    public sealed class WeaponFx
    {
        /// <summary>
        /// A pooled point light with a countdown; Update scales its intensity from Peak by the
        /// square of the remaining life fraction.
        /// </summary>
        private sealed class FxLight
        {
            public Light L;
            public float Life;       // remaining
            public float Max;
            public float Peak;       // intensity at t=0
        }

        /// <summary>
        /// One particle, held by value in a batch list, so Draw writes each updated copy back into
        /// the list. Streak draws a ribbon from Pos back along the velocity for Length metres. Flat
        /// draws a quad lying in the plane whose normal is N. Otherwise it is a camera-facing
        /// square turned by Rot degrees.
        /// </summary>
        private struct P
        {
            public Vector3 Pos;
            public Vector3 Vel;
            /// <summary>
            /// Seconds left; the particle is removed on the Draw pass where this reaches zero or
            /// below.
            /// </summary>
            public float Life;
            /// <summary>
            /// Starting lifetime, used for the age, the fade-out and the fade-in.
            /// </summary>
            public float Max;
            public float Size;
            /// <summary>
            /// Size gain per second of age: a Size of 1 with Grow 2 is drawn at size 3 after one
            /// second.
            /// </summary>
            public float Grow;
            /// <summary>
            /// Fraction of velocity lost per second, applied as a linear factor that is clamped at
            /// zero.
            /// </summary>
            public float Drag;
            /// <summary>
            /// Downward acceleration; a positive value also turns on bouncing off the terrain in
            /// Draw.
            /// </summary>
            public float Gravity;
            public float Length;
            public float Rot;
            public float Spin;
            public Color Col;
            public bool Streak;
            /// <summary>
            /// Angular streaks widen with camera distance so their width on screen stays about
            /// constant.
            /// </summary>
            public bool Angular;
            /// <summary>
            /// Seconds over which alpha ramps up from zero after spawning.
            /// </summary>
            public float FadeIn;
            public bool Flat;
            public Vector3 N;
        }

        /// <summary>
        /// A single material and dynamic mesh, the list of live particles, and the vertex, UV,
        /// colour and index lists that Draw refills each frame.
        /// </summary>
        private sealed class Batch
        {
            public Material Mat;
            public Mesh Mesh;
            public readonly List<P> Live = new List<P>(256);
            public readonly List<Vector3> V = new();
            public readonly List<Vector2> Uv = new();
            public readonly List<Color> C = new();
            public readonly List<int> T = new();
            public int Evict;   // round-robin cursor used when the pool is full
        }

        /// <summary>
        /// A pooled shell casing moved by hand in UpdateCasings, not by physics.
        /// </summary>
        private sealed class Casing
        {
            public Transform T;
            public Vector3 Vel;
            public Vector3 Spin;
            public float Life;
            /// <summary>
            /// Set once the casing has come to rest on the ground; after that it only counts down
            /// and shrinks.
            /// </summary>
            public bool Landed;
            public float Scale;     // size multiplier; also scales the casing's gravity
        }

        /// <summary>
        /// A client-side rocket. Its visual position is eased towards a server position that is
        /// extrapolated and stored in _rocketTarget under Id.
        /// </summary>
        private sealed class Rocket
        {
            /// <summary>
            /// Source is compared with the client's own id and with the source passed to
            /// RocketBurst.
            /// </summary>
            public int Id, Source;
            public GameObject Go;
            public Light Glow;
            public Vector3 Pos;     // visual (extrapolated), follows the server at a capped rate
            public Vector3 Vel;     // server velocity with gravity
            public float Age;
            public float SmokeAcc;
            public bool Stopped;    // hit something; hold until the burst
        }

        /// <summary>
        /// When set, CrashSparks may add a flash light for strong hits.
        /// </summary>
        public static bool CrashLight = false;
        // -noprewarm skips the pipeline warm-up so its cost can be measured
        public static bool NoPrewarm = System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-noprewarm") >= 0;

        /// <summary>
        /// Particle cap per batch, from MaxPerBatch for the tier.
        /// </summary>
        private readonly int _max;
        private readonly Batch _glow;    // tracers, sparks, glows, embers
        private readonly Batch _flash;   // muzzle star, impact flashes
        private readonly Batch _smoke;   // alpha smoke clouds and scorch marks
        private readonly Batch _chips;   // explosion dirt and crate debris
        private readonly Batch _debris;  // impact chips and splinters, blast debris
        private readonly Batch _blood;   // blood drops and splash droplets
        private readonly Batch _ring;    // expanding rings: splashes and blast shockwaves
        private readonly Batch[] _batches;
        /// <summary>
        /// Picked once in the constructor from the hq flag; it sets the batch cap and is passed to
        /// the look tables.
        /// </summary>
        public readonly FxTier Tier;
        public readonly ImpactDecals Decals;
        public GroundMap Cover;
        /// <summary>
        /// Kept at MaxLights entries; Light reuses a free slot or takes over the busiest one.
        /// </summary>
        private readonly List<FxLight> _lights = new();
        private readonly List<Casing> _casings = new();
        private readonly List<Rocket> _rockets = new();
        private readonly Camera _cam;
        private readonly GameClient _client;
        /// <summary>
        /// Round-robin index of the next casing to reuse once the pool of 30 is full.
        /// </summary>
        private int _casingNext;
        /// <summary>
        /// Counts down once per warm-up frame; at zero, or with NoPrewarm, Warm does nothing.
        /// </summary>
        private int _warm = 3;                   // frames of throwaway FX spent warming the pipeline
        private const int MaxLights = 6;
        // frames spent in the world before the warm-up runs
        private int _warmWait;
        /// <summary>
        /// Warm-up starts after this many frames in the InWorld state.
        /// </summary>
        public const int WarmAfterFrames = 45;
        private readonly Mesh _casingMesh;
        private readonly Material[] _casingMats;
        private readonly Material[] _gunMats;
        /// <summary>
        /// Rises by 1 for each first-person shot, up to 30, and drains 4 per second in Update.
        /// </summary>
        private float _heat;                    // recent first-person fire; thickens the near smoke
        public static bool Freeze;              // diagnostic: stops time advancing so a captured frame stays still

        /// <summary>
        /// Sets up the batches, the light pool and the casing mesh. _parent is assigned first
        /// because NewLight, called in the light loop below, parents every light to it.
        /// </summary>
        public WeaponFx(Transform parent, Camera cam, GameClient client, Material template, bool hq)
        {
            _parent = parent;
            _cam = cam;
            _client = client;
            // All seven batches share the one shader loaded from Resources and differ in texture,
            // blend mode and the lit value.
            var sh = Resources.Load<Shader>("CinderFx");
            _glow = NewBatch(sh, WeaponArt.Soft, true, 0);
            _flash = NewBatch(sh, WeaponArt.Flash, true, 0);
            _smoke = NewBatch(sh, WeaponArt.Smoke, false, 1);
            _chips = NewBatch(sh, WeaponArt.Soft, false, 1);
            _debris = NewBatch(sh, FxTextures.Shard, false, 1);
            _blood = NewBatch(sh, FxTextures.Drop, false, 0.7f);
            _ring = NewBatch(sh, FxTextures.Ring, false, 1f);
            Tier = hq ? FxTier.High : FxTier.Low;
            // The cap per batch is fixed here, and every buffer below is sized from it.
            _max = MaxPerBatch(Tier);
            _batches = new[] { _glow, _flash, _smoke, _chips, _debris, _blood, _ring };
            // Lists sized up front so a burst never grows them mid-frame.
            foreach (var b in _batches)
            {
                b.Live.Capacity = _max;
                // Four vertices and six indices per quad, so a full batch fits without
                // reallocating.
                b.V.Capacity = _max * 4; b.Uv.Capacity = _max * 4; b.C.Capacity = _max * 4; b.T.Capacity = _max * 6;
            }
            while (_lights.Count < MaxLights) _lights.Add(new FxLight { L = NewLight() });
            Decals = new ImpactDecals();
            _gunMats = WeaponArt.Materials(template, hq);
            var cm = new GunMesh();
            cm.M(8).Tube(new Vector3(0, 0, -0.5f), new Vector3(0, 0, 0.42f), 0.5f, 0.5f, 8, true);
            cm.Tube(new Vector3(0, 0, 0.42f), new Vector3(0, 0, 0.5f), 0.5f, 0.38f, 8, false, true, 0.3f, 11);
            // ToMesh returns material slot indices, which are mapped into the tier's gun materials
            // so casings share the gun materials.
            _casingMesh = cm.ToMesh("casing", out var cmats);
            _casingMats = new Material[cmats.Length];
            for (int i = 0; i < cmats.Length; i++) _casingMats[i] = _gunMats[cmats[i]];
        }

        /// <summary>
        /// Builds one batch material and mesh. Additive batches blend One/One so overlaps brighten;
        /// the others use standard alpha blending. lit is passed to the shader's _Lit value.
        /// </summary>
        private Batch NewBatch(Shader shader, Texture2D tex, bool additive, float lit)
        {
            // 3100: drawn after the regular transparent queue.
            var mat = new Material(shader) { name = "fx " + tex.name, renderQueue = 3100 };
            mat.SetTexture("_MainTex", tex);
            mat.SetFloat("_Lit", lit);
            mat.SetFloat("_SrcBlend", additive ? (float)UnityEngine.Rendering.BlendMode.One : (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            mat.SetFloat("_DstBlend", additive ? (float)UnityEngine.Rendering.BlendMode.One : (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            var mesh = new Mesh { name = "fx batch" };
            // Marks the mesh as rewritten every frame.
            mesh.MarkDynamic();
            return new Batch { Mat = mat, Mesh = mesh };
        }

        /// <summary>
        /// Server-side position for each rocket id; SpawnRocket sets it, UpdateRockets extrapolates
        /// it each frame and KillRocket removes it.
        /// </summary>
        private readonly Dictionary<int, Vector3> _rocketTarget = new();
        private readonly Transform _parent;

        // Particles have a finite lifetime and cap each batch, so the eviction ring only fires under a
        // saturating burst; this is the ceiling, not what a frame normally costs.
        public static int MaxPerBatch(FxTier tier) => tier == FxTier.High ? 900 : 400;

        /// <summary>
        /// Appends a particle. When the batch is full, it instead steps the eviction cursor and
        /// overwrites that slot, so a saturated batch replaces entries in a rotating order rather
        /// than growing.
        /// </summary>
        private void Add(Batch b, in P p)
        {
            // Example with a cap of 400: if Evict is 399, it wraps to 0 and slot 0 is overwritten.
            if (b.Live.Count >= _max) { b.Evict = (b.Evict + 1) % b.Live.Count; b.Live[b.Evict] = p; return; }
            b.Live.Add(p);
        }

        /// <summary>
        /// Total live particles across the seven batches.
        /// </summary>
        public int LiveCount => _glow.Live.Count + _flash.Live.Count + _smoke.Live.Count
                              + _chips.Live.Count + _debris.Live.Count + _blood.Live.Count + _ring.Live.Count;

        // Signal flare in flight: a red core that stays visible at range, dripping embers and a trail of tinted smoke.
        public void FlareBurn(Vector3 at, Vector3 vel, float dt, float flicker)
        {
            // The core grows with camera distance, with a floor of 0.5: at 100 m it is 1.2 before
            // flicker.
            float dist = Vector3.Distance(at, _cam.transform.position);
            float size = Mathf.Max(0.5f, dist * 0.012f) * (0.85f + 0.3f * flicker);
            Add(_glow, new P { Pos = at, Life = 0.045f, Max = 0.045f, Size = size * 2.6f,
                Col = new Color(1f, 0.12f, 0.06f, 0.9f) });
            Add(_flash, new P { Pos = at, Life = 0.04f, Max = 0.04f, Size = size, Rot = Random.Range(0f, 360f),
                Col = new Color(1f, 0.55f, 0.42f, 1f) });
            // Embers are spawned by chance per call with probability dt*40, about 0.67 per frame
            // at 60 fps, so their rate per second does not depend on frame rate.
            if (Random.value < dt * 40f)
                Add(_glow, new P { Pos = at, Vel = vel * 0.2f + Random.insideUnitSphere * 2.5f,
                    Life = Random.Range(0.3f, 0.7f), Max = 0.7f, Size = 0.04f, Length = 0.25f, Streak = true,
                    Gravity = 6f, Drag = 1.2f, Col = new Color(1f, 0.55f, 0.25f, 1f) });
            // The smoke trail is spawned behind the flare, opposite its velocity, and the high
            // tier spawns it more than twice as often.
            if (Random.value < dt * (Tier == FxTier.High ? 18f : 8f))
                Add(_smoke, new P { Pos = at - vel.normalized * 0.3f, Vel = Vector3.up * 0.4f + Random.insideUnitSphere * 0.2f,
                    Life = 3.5f, Max = 3.5f, Size = 0.5f, Grow = 0.6f, Drag = 0.6f, Rot = Random.Range(0f, 360f),
                    Spin = Random.Range(-40f, 40f), FadeIn = 0.1f, Col = new Color(0.9f, 0.55f, 0.5f, 0.35f) });
        }

        // Smoke column rising from a signal fire, drifting with the wind; strength scales the emission rate.
        public void SignalSmoke(Vector3 top, float dt, float strength, Vector3 wind)
        {
            // Expected puffs this call: the strength, clamped to 0..1, times the tier rate times
            // dt.
            float rate = (Tier == FxTier.High ? 11f : 5f) * Mathf.Clamp01(strength) * dt;
            // The fractional part is rounded up by chance: a rate of 0.18 gives one puff 18% of
            // the time and none otherwise, which keeps the long-run rate exact.
            int count = (int)rate + (Random.value < rate - (int)rate ? 1 : 0);
            for (int i = 0; i < count; i++)
            {
                // Keeps the offset in the upper half so puffs start at or above the top of the
                // column.
                var d = Random.insideUnitSphere; d.y = Mathf.Abs(d.y);
                float life = Random.Range(11f, 16f);
                // Negative gravity gives a slow upward lift, and wind adds a sideways push at 40%
                // strength.
                Add(_smoke, new P { Pos = top + d * 0.3f, Vel = Vector3.up * Random.Range(3.5f, 5f) + d * 0.6f + wind * 0.4f,
                    Life = life, Max = life, Size = Random.Range(1f, 1.5f), Grow = Tier == FxTier.High ? 0.42f : 0.55f,
                    Drag = 0.14f, Gravity = -0.08f, Rot = Random.Range(0f, 360f), Spin = Random.Range(-25f, 25f), FadeIn = 0.15f,
                    Col = new Color(Random.Range(0.62f, 0.78f), Random.Range(0.03f, 0.07f), Random.Range(0.02f, 0.05f), 0.8f) });
            }
            // A faint glow at the source, scaled by the unclamped strength.
            Add(_glow, new P { Pos = top, Life = 0.05f, Max = 0.05f, Size = 0.35f,
                Col = new Color(1f, 0.3f, 0.15f, 0.35f * strength) });
        }

        // A crate landing: a ring of dust rolling outward and a few thrown chips.
        public void CrateDust(Vector3 at, float width)
        {
            // 22 puffs at even angles around the crate, each starting half the width out and
            // rolling outward.
            for (int i = 0; i < 22; i++)
            {
                // i/22 of a full turn: i = 11 gives pi, the side opposite i = 0.
                float a = i / 22f * Mathf.PI * 2f;
                var d = new Vector3(Mathf.Sin(a), 0.15f, Mathf.Cos(a));
                Add(_smoke, new P { Pos = at + d * width * 0.5f, Vel = d * Random.Range(2.5f, 5f) + Vector3.up * 0.4f,
                    Life = Random.Range(1.6f, 2.6f), Max = 2.6f, Size = Random.Range(0.6f, 1f), Grow = 0.8f, Drag = 2.2f,
                    Rot = Random.Range(0f, 360f), Spin = Random.Range(-60f, 60f), FadeIn = 0.04f,
                    Col = new Color(0.55f, 0.5f, 0.42f, 0.5f) });
            }
            for (int i = 0; i < 12; i++)
            {
                // Adding up before normalising tilts the chip throw upward.
                var v = (Random.insideUnitSphere + Vector3.up).normalized * Random.Range(2f, 5f);
                Add(_chips, new P { Pos = at + Vector3.up * 0.1f, Vel = v, Life = Random.Range(0.6f, 1.1f), Max = 1.1f,
                    Size = Random.Range(0.03f, 0.06f), Gravity = 9.8f, Drag = 0.4f, Col = new Color(0.3f, 0.26f, 0.2f),
                    Rot = Random.Range(0f, 360f), Spin = Random.Range(-400f, 400f) });
            }
        }

        /// <summary>
        /// A single short red glow; a caller that calls it repeatedly keeps it visible.
        /// </summary>
        public void ChargeGlint(Vector3 at, float size = 0.07f)
        {
            Add(_glow, new P { Pos = at, Life = 0.09f, Max = 0.09f, Size = size, Col = new Color(1f, 0.08f, 0.04f, 0.9f) });
        }

        // A burning fuse: a couple of sparks a call, a small glow, and now and then a wisp of smoke.
        public void FuseSparks(Vector3 at, Vector3 up)
        {
            // Two sparks per call, biased along up and falling under gravity.
            for (int i = 0; i < 2; i++)
            {
                var v = (up * 0.8f + Random.insideUnitSphere).normalized * Random.Range(0.6f, 2.2f);
                Add(_glow, new P { Pos = at, Vel = v, Life = Random.Range(0.12f, 0.35f), Max = 0.35f, Size = 0.006f,
                    Length = 0.035f, Streak = true, Gravity = 6f, Drag = 1.5f,
                    Col = new Color(1f, Random.Range(0.6f, 0.85f), 0.3f, 1f) });
            }
            Add(_glow, new P { Pos = at, Life = 0.06f, Max = 0.06f, Size = 0.05f, Col = new Color(1f, 0.6f, 0.25f, 0.6f) });
            // A smoke wisp on about 35% of calls.
            if (Random.value < 0.35f)
                Puff(_smoke, at, up * 0.35f + Random.insideUnitSphere * 0.08f, 0.04f, 1.1f,
                     new Color(0.55f, 0.53f, 0.5f, 0.35f), 2.2f, 0.02f);
        }

        // A placed charge going off against a surface: the explosion plus a white flash, a shockwave
        // ring along the surface, a skirt of dust, a dark column and debris thrown off the normal.
        public void ChargeBlast(Vector3 at, Vector3 n, float scale)
        {
            // A near-zero normal falls back to straight up so the blast basis below stays defined.
            if (n.sqrMagnitude < 0.0001f) n = Vector3.up;
            n.Normalize();
            // The base explosion is raised slightly off the surface along the normal, and the
            // extra layers below are added on top of it.
            Explosion(at + n * 0.2f * scale, scale);
            Add(_flash, new P { Pos = at + n * 0.3f, Life = 0.07f, Max = 0.07f, Size = 3.5f * scale, Grow = 4f,
                Col = new Color(1f, 0.95f, 0.85f, 1f), Rot = Random.Range(0f, 360f) });
            Light(at + n * 0.6f, new Color(1f, 0.85f, 0.6f), 14f * scale, 26f * scale, 0.12f);
            // A flat ring lying on the surface spreads fast (Grow 18), and a second, camera-facing
            // ring spreads faster still.
            Add(_ring, new P { Pos = at + n * 0.05f, Life = 0.45f, Max = 0.45f, Size = 0.4f * scale, Grow = 18f,
                Flat = true, N = n, Col = new Color(1f, 0.93f, 0.8f, 0.55f) });
            Add(_ring, new P { Pos = at + n * 0.4f, Life = 0.3f, Max = 0.3f, Size = 0.3f * scale, Grow = 26f,
                Col = new Color(1f, 1f, 1f, 0.25f) });
            // Builds a tangent basis on the surface, using forward as the helper when the normal
            // is close to vertical so the cross product doesn't collapse.
            var t1 = Vector3.Cross(n, Mathf.Abs(n.y) < 0.9f ? Vector3.up : Vector3.forward).normalized;
            var t2 = Vector3.Cross(n, t1);
            // 14 dust puffs spread along the surface at roughly even angles with some jitter,
            // pushed outward and a little off the surface.
            for (int i = 0; i < 14; i++)
            {
                float a = i / 14f * Mathf.PI * 2f + Random.Range(-0.2f, 0.2f);
                var d = t1 * Mathf.Cos(a) + t2 * Mathf.Sin(a);
                Puff(_smoke, at + n * 0.2f + d * 0.4f * scale, (d * Random.Range(4f, 7f) + n * 0.6f) * scale,
                     Random.Range(0.6f, 1f) * scale, Random.Range(2.5f, 4f), new Color(0.42f, 0.39f, 0.35f, 0.35f), 1.1f, 0.2f);
            }
            // Five dark puffs stacked along the normal, 0.35 m apart times scale, form the rising
            // column.
            for (int i = 0; i < 5; i++)
                Puff(_smoke, at + n * (0.5f + i * 0.35f) * scale, (n * 0.8f + Vector3.up * 1.8f) * Random.Range(0.6f, 1.2f),
                     Random.Range(0.9f, 1.5f) * scale, Random.Range(3.5f, 5.5f), new Color(0.13f, 0.12f, 0.12f, 0.45f), 0.5f, 0.4f);
            for (int i = 0; i < 26; i++)
            {
                // Debris is biased along the normal by the 1.2 weighting before normalising.
                var v = (n * 1.2f + Random.insideUnitSphere).normalized * Random.Range(5f, 16f) * scale;
                Add(_debris, new P { Pos = at + n * 0.1f, Vel = v, Life = Random.Range(1.2f, 2.4f), Max = 2.4f,
                    Size = Random.Range(0.04f, 0.11f) * scale, Gravity = 9.8f, Drag = 0.25f, Col = new Color(0.25f, 0.22f, 0.19f),
                    Rot = Random.Range(0f, 360f), Spin = Random.Range(-600f, 600f) });
            }
            for (int i = 0; i < 20; i++)
            {
                // Fast bright streaks thrown mostly along the normal with a wide random spread.
                var v = (n + Random.insideUnitSphere * 1.2f).normalized * Random.Range(10f, 28f) * scale;
                Add(_glow, new P { Pos = at, Vel = v, Life = Random.Range(0.4f, 1.1f), Max = 1.1f, Size = 0.03f,
                    Length = 0.5f, Streak = true, Gravity = 9.8f, Drag = 0.6f, Col = new Color(1f, 0.75f, 0.4f, 1f) });
            }
        }

        // firstPerson: the camera is at the muzzle, so the spray stays in front instead of kicking back into your face
        public void MuzzleFlash(Vector3 at, Vector3 forward, float size, bool firstPerson, float aim = 0f, MuzzleClass cls = MuzzleClass.Rifle)
        {
            // an unset class reads as the assault rifle
            var look = GunLooks.Get(cls == 0 ? MuzzleClass.Rifle : cls, Tier);
            // Per-weapon parameters for flash size, petals, sparks, smoke and light come from the
            // look for the class and tier.
            var cam = _cam.transform;
            // Shots from other players grow with distance so they still read far away.
            float distBoost = firstPerson ? 1f
                : Mathf.Lerp(1f, ImpactLooks.DistanceBoost(Vector3.Distance(at, cam.position)), 0.7f);

            // First person: a shorter, smaller star, shrinking further down the sights.
            float life = look.FlashLife * (firstPerson ? 0.8f : 1f);
            // Example: first person at full aim (aim = 1) gives 0.75 * 0.55 = 0.4125 of the
            // third-person size.
            float starSize = (firstPerson ? (0.75f * (1f - 0.45f * aim)) : 1f) * look.Flash * size * distBoost;
            float rot = Random.Range(0f, 360f);

            // The homemade class gets warmer colours, longer streaks and falling sparks in the
            // steps below.
            var hot = cls == MuzzleClass.Homemade;
            var starCol = hot ? new Color(1f, 0.62f, 0.25f, 1f) : new Color(1f, 0.85f, 0.6f, 1f);
            Add(_flash, new P
            {
                Pos = at + forward * size * 0.35f, Life = life, Max = life,
                Size = starSize * Random.Range(0.85f, 1.15f), Grow = 2.0f, Col = starCol, Rot = rot
            });

            // A streak along the bore, so the flash also reads from the side.
            Add(_flash, new P
            {
                Pos = at + forward * size * 0.9f, Vel = forward * 0.001f, Life = life * 0.8f, Max = life * 0.8f,
                Size = starSize * 0.55f, Length = starSize * (hot ? 2.8f : 2.1f), Streak = true,
                Col = new Color(1f, 0.7f, 0.35f, 0.9f)
            });

            // Four-point star: petals angled forward around the bore axis, spun per shot so the
            // tips don't sit in the same screen positions every volley.
            if (look.Petals > 0)
            {
                // Builds two axes perpendicular to the bore, switching the helper axis when the
                // shot is nearly vertical.
                var up = Vector3.Cross(forward, Mathf.Abs(forward.y) < 0.95f ? Vector3.up : Vector3.right);
                Vector3 u = up.normalized, w = Vector3.Cross(u, forward);
                // A random turn of up to pi, added to four steps of pi/2.
                float spin = Random.Range(0f, Mathf.PI);
                for (int p = 0; p < 4; p++)
                {
                    float a = spin + p * Mathf.PI * 0.5f;
                    // Each petal direction is tilted forward by the 0.6 weight on forward before
                    // normalising.
                    up = u * Mathf.Cos(a) + w * Mathf.Sin(a) + forward * 0.6f;
                    Vector3 d = up.normalized;
                    Add(_flash, new P
                    {
                        Pos = at + forward * size * 0.3f + d * starSize * 0.5f * look.Petals, Vel = d * 0.001f,
                        Life = life * 0.7f, Max = life * 0.7f, Size = starSize * 0.22f,
                        Length = starSize * 0.75f * look.Petals, Streak = true,
                        Col = new Color(1f, 0.75f, 0.4f, 0.85f)
                    });
                }
            }

            // A soft glow behind the star, larger and brighter from third person.
            Add(_glow, new P
            {
                Pos = at + forward * size * 0.2f, Life = life * 1.3f, Max = life * 1.3f,
                Size = starSize * (firstPerson ? 1.4f : 2.6f),
                Col = new Color(1f, 0.55f, 0.2f, firstPerson ? 0.30f : 0.5f)
            });

            // Short streaks out the bore: hot gas and burning powder. The homemade muzzle throws
            // wider, longer-lived streaks that fall under gravity.
            for (int i = 0; i < look.Sparks; i++)
                Add(_glow, new P
                {
                    Pos = at, Vel = (forward + Random.insideUnitSphere * (hot ? 0.5f : 0.3f)) * Random.Range(4f, 10f) * (firstPerson ? 0.5f : 1f),
                    Life = Random.Range(0.06f, hot ? 0.35f : 0.12f), Max = 0.2f, Size = size * 0.05f * distBoost,
                    Length = size * 0.5f, Streak = true,
                    Gravity = hot ? 3f : 0f,
                    Col = new Color(1f, 0.72f, 0.32f, 1f)
                });

            // First person gets a dimmer, shorter-range light.
            Light(at + forward * size, hot ? new Color(1f, 0.62f, 0.3f) : new Color(1f, 0.72f, 0.42f),
                  look.Light * (firstPerson ? 0.55f : 1f), look.LightRange * (firstPerson ? 0.6f : 1f),
                  look.LightLife);

            // Third person: a row of smoke puffs along the bore, 0.5*size apart.
            if (!firstPerson)
            {
                for (int i = 0; i < look.Smoke; i++)
                    Puff(_smoke, at + forward * size * (0.6f + i * 0.5f),
                         forward * Random.Range(0.6f, 1.6f) + Vector3.up * 0.3f + Random.insideUnitSphere * 0.25f,
                         look.SmokeSize * Random.Range(0.8f, 1.2f), Random.Range(1.0f, 1.8f),
                         new Color(0.82f, 0.82f, 0.8f, look.SmokeAlpha), 1.2f, size);
            }
            else
            {
                // Sustained fire builds up heat, which thickens the smoke at your own weapon.
                _heat = Mathf.Min(_heat + 1f, 30f);
                // No smoke down the sights; from the hip only.
                if (aim > 0.3f) return;
                // Share of the extra smoke: zero at heat 3 or below, full at 23. At heat 13 the
                // share is 0.5, so the non-homemade alpha is 0.035 + 0.03 = 0.065.
                float sprayShare = Mathf.Clamp01((_heat - 3f) / 20f);
                // The homemade gun smokes even on a single shot.
                float alpha = (hot ? 0.12f : 0.035f) + 0.06f * sprayShare;
                // One short puff drifting up and aside past the near plane.
                Puff(_smoke, at + forward * 0.1f, forward * 1.1f + cam.up * 0.55f + cam.right * 0.35f,
                     size * (hot ? 0.6f : 0.35f), hot ? 0.8f : 0.45f, new Color(0.82f, 0.82f, 0.82f, alpha), 1.0f, 0f);
            }
        }

        /// <summary>
        /// Rear exhaust of a launcher shot: a flash and a fan of smoke puffs opposite the firing
        /// direction.
        /// </summary>
        public void BackBlast(Vector3 at, Vector3 back, float scale, bool firstPerson = false)
        {
            // From the shooter's eye the blast sits further back and thinner, so it doesn't fill the view.
            float push = firstPerson ? 1.4f : 0.4f;
            // In first person the flash sits further back (0.9 against 0.3 times scale).
            Add(_flash, new P { Pos = at + back * (firstPerson ? 0.9f : 0.3f) * scale, Life = 0.08f, Max = 0.08f,
                                Size = 0.5f * scale, Grow = 3f, Col = new Color(1f, 0.75f, 0.45f, 1f), Rot = Random.Range(0, 360f) });
            // Six puffs in first person, ten otherwise.
            int puffs = firstPerson ? 6 : 10;
            for (int i = 0; i < puffs; i++)
            {
                // Direction is back plus random spread, with a narrower spread in first person.
                var d = (back + Random.insideUnitSphere * (firstPerson ? 0.25f : 0.5f)).normalized;
                // in first person the smoke stays aimed backwards, never into the view
                if (firstPerson && Vector3.Dot(d, back) < 0.7f) d = back;
                // Every puff starts at the same point, push times scale behind the launcher, and
                // spreads by its velocity.
                Puff(_smoke, at + back * push * scale,
                     d * Random.Range(4f, 8f) * scale,
                     0.5f * scale, Random.Range(1.2f, 2.2f) * (firstPerson ? 0.7f : 1f),
                     new Color(0.78f, 0.77f, 0.75f, firstPerson ? 0.30f : 0.45f), 1.6f, 0.3f);
            }
        }

        // Two additive streaks flying along the shot: a warm outer line and a thin hot core.
        // brightness: 1 for full strength; callers pass less to thin out other shooters' tracers.
        public void Tracer(Vector3 a, Vector3 b, float speed, float brightness = 1f)
        {
            // a and b are the segment ends, from the shot origin to where it ends.
            var d = b - a;
            float range = d.magnitude;
            // Segments shorter than 0.5 m get no tracer.
            if (range < 0.5f) return;
            var dir = d / range;
            // Caps the visual speed at 320 m/s.
            speed = Mathf.Min(speed, 320f);
            // Lives for the flight time of the segment at the capped speed; the streak is at most 8m long.
            float life = range / speed;
            float len = Mathf.Min(8f, range * 0.5f);
            // Both streaks start 0.6 m along the shot and share speed and life, so they move
            // together; the core is narrower and shorter.
            Add(_glow, new P { Pos = a + dir * 0.6f, Vel = dir * speed, Life = life, Max = life,
                               Size = 0.0034f, Angular = true, Streak = true, Length = len, FadeIn = 0.015f,
                               Col = new Color(1f, 0.62f, 0.3f, 0.55f * brightness) });
            Add(_glow, new P { Pos = a + dir * 0.6f, Vel = dir * speed, Life = life, Max = life,
                               Size = 0.0012f, Angular = true, Streak = true, Length = len * 0.8f, FadeIn = 0.015f,
                               Col = new Color(1f, 0.93f, 0.8f, 0.95f * brightness) });
        }

        /// <summary>
        /// Adds one smoke-style puff with fixed drag 2.5, random rotation and spin, and an 0.08 s
        /// fade-in. The start point is jittered by up to a fifth of jitter.
        /// </summary>
        private void Puff(Batch b, Vector3 at, Vector3 vel, float size, float life, Color col, float grow, float jitter)
        {
            Add(b, new P
            {
                Pos = at + Random.insideUnitSphere * jitter * 0.2f, Vel = vel,
                Life = life, Max = life, Size = size, Grow = grow, Drag = 2.5f,
                Col = col, Rot = Random.Range(0f, 360f), Spin = Random.Range(-60f, 60f),
                FadeIn = 0.08f
            });
        }

        // Effect-only impact: uses the melee look and leaves no mark.
        public void Impact(FxKind kind, Vector3 at, Vector3 fromShooter, Vector3 normal = default)
        {
            // A zero direction falls back to straight down.
            var dir = fromShooter.sqrMagnitude > 1e-8f ? fromShooter.normalized : Vector3.down;
            var s = ImpactLooks.FromFx(kind);
            // A sand result is replaced by the ground type sampled from the ground map at this
            // x,z.
            if (s == SurfaceKind.Sand) s = ImpactSurfaces.GroundAt(Cover, at.x, at.z);
            // With no normal given, it faces back toward the shooter. The impact uses the melee
            // look and leaves no decal.
            Hit(s, at, normal.sqrMagnitude > 1e-6f ? normal.normalized : -dir, dir, true, false);
        }

        // Bullet impact: the surface and normal are resolved on the client, and the hit leaves a mark.
        public SurfaceKind BulletImpact(FxKind kind, Vector3 at, Vector3 fromShooter)
        {
            // Resolve may move at onto the resolved surface (it is passed by ref) and returns the
            // surface normal used for the hit.
            var s = ImpactSurfaces.Resolve(_client, Cover, kind, ref at, fromShooter, out var n);
            Hit(s, at, n, fromShooter, false, true);
            return s;
        }

        // The whole impact recipe for a surface. melee picks the melee look; decal lets the hit leave a surface mark.
        public void Hit(SurfaceKind s, Vector3 at, Vector3 n, Vector3 dir, bool melee, bool decal)
        {
            // All particle counts, sizes, colours and flags below come from this look for the
            // surface, tier and melee flag.
            var look = ImpactLooks.Get(s, Tier, melee);
            // A zero direction falls back to straight into the surface.
            dir = dir.sqrMagnitude > 1e-8f ? dir.normalized : -n;
            // The reflected direction steers sparks, ricochets and sideways dust.
            var refl = Vector3.Reflect(dir, n);

            // Far hits grow so they still read at range.
            float camDist = ImpactLooks.DistanceBoost(Vector3.Distance(at, _cam.transform.position));
            // Small particles grow more gently with distance.
            float distBoost = Mathf.Sqrt(camDist);

            // dust rolling off, rising or thrown off the surface depending on the material
            var dust = new Color(look.DustR * 0.6f, look.DustG * 0.6f, look.DustB * 0.6f, look.DustA * 0.85f);
            // The first puff is smaller, half as long-lived and grows faster, giving a quick burst
            // before the slower dust.
            for (int i = 0; i < look.Dust; i++)
            {
                bool first = i == 0;
                // For surfaces whose dust rises it goes mainly up; otherwise it goes out along the
                // normal with some of the reflection.
                Vector3 v = look.DustRises
                    ? Vector3.up * Random.Range(1.4f, 3.2f) * (first ? 1.5f : 1f) + n * 0.8f + Random.insideUnitSphere * 0.5f
                    : n * Random.Range(0.8f, 2.2f) * (first ? 1.6f : 1f) + refl * 0.5f + Random.insideUnitSphere * 0.4f;
                float sz = look.DustSize * 0.85f * camDist * (first ? 0.6f : Random.Range(0.75f, 1.25f));
                Puff(_smoke, at + n * 0.06f, v, sz, look.DustLife * (first ? 0.5f : Random.Range(0.8f, 1.2f)),
                     dust, first ? 2.4f : 1.1f, 0.12f);
            }

            // Chips thrown off the normal; splintering surfaces throw mostly long splinters.
            for (int i = 0; i < look.Chips; i++)
            {
                // Chips are sent along the normal with spread, at 45% to 115% of the look's chip
                // speed.
                var v = (n + Random.insideUnitSphere * 0.75f).normalized * look.ChipSpeed * Random.Range(0.45f, 1.15f);
                if (look.DustRises) v.y += Random.Range(1f, 2.5f);
                // varied shades rather than one flat colour
                var col = new Color(look.ChipR, look.ChipG, look.ChipB, 1f) * Random.Range(0.75f, 1.12f);
                // On wood, every odd chip takes a darker brown.
                if (s == SurfaceKind.Wood && (i & 1) == 1) col = new Color(0.30f, 0.22f, 0.15f, 1f) * Random.Range(0.8f, 1.1f);
                col.a = 1f;
                // On splintering surfaces two of every three chips (i % 3 of 0 or 1) are long thin
                // streaks and the third is a square chip.
                if (look.Splinters && i % 3 != 2)
                {
                    Add(_debris, new P { Pos = at + n * 0.02f, Vel = v, Life = Random.Range(0.6f, 1.1f), Max = 1.1f,
                        Size = look.ChipSize * 0.3f * distBoost, Length = look.ChipSize * Random.Range(2.5f, 4.5f) * distBoost, Streak = true, Gravity = 9.8f, Drag = 0.6f, Col = col });
                }
                else
                {
                    Add(_debris, new P { Pos = at + n * 0.02f, Vel = v, Life = Random.Range(0.6f, 1.2f), Max = 1.2f,
                        Size = look.ChipSize * Random.Range(0.6f, 1.4f) * distBoost, Gravity = 9.8f, Drag = 0.5f, Col = col, Rot = Random.Range(0, 360f),
                        Spin = Random.Range(-600f, 600f) });
                }
            }

            // very short hot streaks
            for (int i = 0; i < look.Sparks; i++)
            {
                // Sparks mix the reflection and the normal with a wide random spread.
                var v = (refl * 0.8f + n * 0.5f + Random.insideUnitSphere * 0.7f).normalized * Random.Range(4f, 12f);
                Add(_glow, new P
                {
                    Pos = at + n * 0.01f, Vel = v, Life = Random.Range(0.15f, 0.5f), Max = 0.5f,
                    Size = 0.011f * distBoost, Length = 0.1f * distBoost, Streak = true, Gravity = 9.0f, Drag = 1.2f,
                    Col = new Color(1f, Random.Range(0.62f, 0.88f), 0.32f, 1f)
                });
            }

            if (look.Flash)
            {
                // A glow and a short flash just off the surface, plus a small flash light.
                Add(_glow, new P { Pos = at + n * 0.04f, Life = 0.08f, Max = 0.08f, Size = 0.22f * camDist,
                    Col = new Color(1f, 0.85f, 0.55f, 0.9f) });
                Add(_flash, new P { Pos = at + n * 0.03f, Life = 0.04f, Max = 0.04f, Size = 0.1f * camDist,
                    Grow = 3f, Col = new Color(1f, 0.92f, 0.75f, 1f), Rot = Random.Range(0f, 360f) });
                Light(at + n * 0.25f, new Color(1f, 0.78f, 0.5f), 2.2f, 4f, 0.06f);
            }

            // Occasional ricochet: one fast streak off the reflection.
            if (look.Ricochet > 0f && Random.value < look.Ricochet)
            {
                var v = (refl + Random.insideUnitSphere * 0.25f).normalized;
                // Starts 0.3 m out along its own direction and travels at 160 m/s.
                Add(_glow, new P { Pos = at + v * 0.3f, Vel = v * 160f, Life = 0.22f, Max = 0.22f, Size = 0.0016f,
                    Angular = true, Streak = true, Length = 2.2f, FadeIn = 0.01f, Col = new Color(1f, 0.85f, 0.6f, 0.9f) });
            }

            // Blood: dark drops thrown along and back against the shot, a red mist, and a pool on the ground below.
            if (look.Blood > 0)
            {
                for (int i = 0; i < look.Blood; i++)
                {
                    // Every third drop (i = 0, 3, 6 and so on) flies back toward the shooter; the
                    // rest follow the shot.
                    Vector3 v = ((i % 3 == 0 ? -dir : dir) + Random.insideUnitSphere * 0.55f + Vector3.up * 0.2f).normalized * Random.Range(1.5f, 4.5f);
                    Add(_blood, new P { Pos = at, Vel = v, Life = Random.Range(0.45f, 0.85f), Max = 0.85f,
                        Size = Random.Range(0.012f, 0.028f) * distBoost, Length = 0.05f * distBoost, Streak = true, Gravity = 9.8f, Drag = 0.8f,
                        Col = new Color(Random.Range(0.45f, 0.62f), 0.02f, 0.02f, 1f) });
                }
                // A thin mist carried along the shot; one puff for melee, two otherwise.
                for (int i = 0; i < (melee ? 1 : 2); i++) Puff(_smoke, at + dir * 0.05f * i, dir * 0.8f + Random.insideUnitSphere * 0.3f,
                    0.12f * camDist, 0.35f, new Color(0.55f, 0.05f, 0.04f, 0.5f), 2.2f, 0.05f);
                // A pool on the ground below, never on a vehicle.
                if (look.Decal == DecalLook.Blood && _client.World != null
                    && _client.World.Raycast(at.x, at.y + 0.05f, at.z, 0, -1, 0, 2.6f, out var gh, false, true)
                    && (gh.Solid == null || gh.Solid.Kind != SolidKind.Vehicle))
                {
                    // shifted a little along the direction of the shot
                    var origin = new Vector3(gh.X, gh.Y, gh.Z) + Vector3.ProjectOnPlane(dir, Vector3.up) * Random.Range(0.1f, 0.5f);
                    // The pool always lies flat with an up normal, at 80% to 130% of the look's
                    // decal size.
                    Decals.Add(DecalLook.Blood, origin, Vector3.up, look.DecalSize * Random.Range(0.8f, 1.3f),
                        new Color(0.5f, 0.04f, 0.03f, 0.9f));
                }
            }

            // Splash: pale droplets thrown up and two flat rings spreading on the surface.
            if (look.Splash > 0)
            {
                // Splash droplets use the blood batch with a pale colour and are thrown mostly
                // upward.
                for (int i = 0; i < look.Splash; i++)
                {
                    var v = Vector3.up * Random.Range(2.5f, 5.5f) + Random.insideUnitSphere * 0.9f + refl * 0.4f;
                    Add(_blood, new P { Pos = at + Random.insideUnitSphere * 0.05f, Vel = v,
                        Life = Random.Range(0.55f, 1f), Max = 1f, Size = Random.Range(0.02f, 0.04f) * distBoost,
                        Length = 0.07f * distBoost, Streak = true, Gravity = 9.8f, Drag = 0.4f,
                        Col = new Color(0.85f, 0.92f, 0.96f, 0.85f) });
                }
                // Two flat rings on a horizontal plane; the second starts smaller, lives longer
                // and fades in late, so it trails the first.
                Add(_ring, new P { Pos = at + Vector3.up * 0.02f, Life = 1.2f, Max = 1.2f, Size = 0.12f * distBoost,
                    Grow = 3.5f, Flat = true, N = Vector3.up, Col = new Color(0.92f, 0.96f, 1f, 0.7f) });
                Add(_ring, new P { Pos = at + Vector3.up * 0.025f, Life = 1.5f, Max = 1.5f, Size = 0.06f * distBoost,
                    Grow = 2.2f, Flat = true, N = Vector3.up, FadeIn = 0.25f, Col = new Color(0.92f, 0.96f, 1f, 0.5f) });
            }

            // Surface marks, only when the caller asks for one.
            if (decal && look.Decal != DecalLook.None && look.Decal != DecalLook.Blood)
            {
                // Tint by decal type; scuffs take a darkened dust colour.
                var c = look.Decal switch
                {
                    DecalLook.WoodHole => new Color(0.92f, 0.78f, 0.58f, 1f),
                    DecalLook.MetalHole => new Color(0.9f, 0.9f, 0.9f, 1f),
                    DecalLook.Scuff => new Color(look.DustR * 0.55f, look.DustG * 0.55f, look.DustB * 0.55f, 0.9f),
                    _ => new Color(0.85f, 0.83f, 0.8f, 1f),
                };
                Decals.Add(look.Decal, at, n, look.DecalSize, c);
            }
        }

        // Shell case for someone else's shot, from the muzzle position and direction carried by its fire event.
        public void EjectRemote(MuzzleClass cls, Vector3 muzzle, Vector3 fwd)
        {
            // Casing ejection is checked on the high-tier look no matter what the current tier is.
            if (!GunLooks.Get(cls, FxTier.High).Casing) return;   // only guns that eject casings
            // 1600 is 40 m squared: shots further than 40 m from the camera spawn no casing.
            if ((muzzle - _cam.transform.position).sqrMagnitude > 1600f) return;
            // Sideways ejection axis, horizontal and perpendicular to the shot.
            Vector3 right = Vector3.Cross(Vector3.up, fwd).normalized;
            if (right.sqrMagnitude < 0.5f) right = _cam.transform.right;  // fired straight up or down
            // From where the breech sits behind the muzzle, stepped back along the bore.
            float back = cls switch
            {
                MuzzleClass.Shotgun => 0.45f,
                MuzzleClass.Pistol => 0.12f,
                _ => 0.38f,
            };
            // Cases are drawn larger than life so they stay visible at a distance; the pistol's stays small.
            float r = cls switch { MuzzleClass.Shotgun => 0.065f, MuzzleClass.Pistol => 0.02f, _ => 0.045f };
            float len = cls == MuzzleClass.Shotgun ? 0.01f : 0.005f;
            // Thrown to the right and up, with a slight backward drift along the bore.
            Vector3 vel = right * Random.Range(1.8f, 2.8f) + Vector3.up * Random.Range(1.2f, 2f) - fwd * 0.3f;
            // The rotation faces the casing's long axis along the ejection side.
            Eject(muzzle - fwd * back, vel, Quaternion.LookRotation(right), r, len, 1f);
        }

        public void CrashSparks(Vector3 at, Vector3 normal, Vector3 along, float strength)
        {
            // Sparks off scraping metal: sprayed up off the contact along the slide, arcing back down.
            float k = Mathf.Clamp01(strength / 10f);
            // Example: strength 5 gives k = 0.5 and 6 + 11 = 17 sparks; strength 10 or more gives
            // the full 28.
            int n = 6 + Mathf.RoundToInt(22f * k);
            for (int i = 0; i < n; i++)
            {
                var v = normal * 0.8f + along * Random.Range(0.3f, 1.4f) + Vector3.up * 0.35f + Random.insideUnitSphere * 0.7f;
                // Sparks from harder hits can fly faster: up to 12 m/s at k = 1.
                v = v.normalized * Random.Range(2.5f, 6f + 6f * k);
                Add(_glow, new P
                {
                    Pos = at, Vel = v, Life = Random.Range(0.15f, 0.45f), Max = 0.45f, Size = 0.012f,
                    Length = 0.09f, Streak = true, Gravity = 9.0f, Drag = 1.2f,
                    Col = new Color(1f, Random.Range(0.55f, 0.85f), 0.3f, 1f)
                });
            }
            // A short flash at the contact, a softer glow around it, and a puff of smoke.
            Add(_glow, new P { Pos = at + normal * 0.05f, Life = 0.07f, Max = 0.07f,
                Size = 0.25f + 0.35f * k, Col = new Color(1f, 0.8f, 0.5f, 0.7f) });
            Add(_glow, new P { Pos = at + normal * 0.25f, Life = 0.10f, Max = 0.10f,
                Size = 0.8f + 1.0f * k, Grow = 1f, Col = new Color(1f, 0.7f, 0.4f, 0.22f + 0.18f * k) });
            // Only hits above k = 0.3 get a light, and only while CrashLight is set.
            if (k > 0.3f && CrashLight) Light(at + normal * 0.3f, new Color(1f, 0.72f, 0.4f), 1f + 1.5f * k, 4f, 0.07f);
            Puff(_smoke, at + normal * 0.1f, normal * 0.8f + Vector3.up * 0.4f, 0.3f + 0.4f * k,
                 1.4f, new Color(0.58f, 0.55f, 0.5f, 0.4f), 1.6f, 0.2f);
        }

        // Explosion: fireball, sparks, smoke and thrown dirt.
        public void Explosion(Vector3 at, float scale = 1f)
        {
            // Big nearby glow
            Light(at + Vector3.up * 0.5f, new Color(1f, 0.65f, 0.35f), 9f * scale, 18f * scale, 0.35f);
            // One large glow that grows and fades in 0.12 s.
            Add(_glow, new P { Pos = at, Life = 0.12f, Max = 0.12f, Size = 6f * scale, Grow = 1.5f,
                Col = new Color(1f, 0.85f, 0.6f, 0.9f) });
            for (int i = 0; i < 14; i++)
            {
                // Folding y to non-negative, plus a small lift, keeps the fireball lobes above the
                // centre.
                var d = Random.insideUnitSphere; d.y = Mathf.Abs(d.y) * 0.8f + 0.1f;
                Add(_flash, new P { Pos = at + d * 0.4f * scale, Vel = d * Random.Range(4f, 9f) * scale,
                    Life = Random.Range(0.25f, 0.5f), Max = 0.5f, Size = Random.Range(1.4f, 2.4f) * scale, Grow = 1.2f,
                    Drag = 5f, Rot = Random.Range(0, 360f), Spin = Random.Range(-90f, 90f),
                    Col = new Color(1f, Random.Range(0.55f, 0.8f), 0.3f, 1f) });
            }
            for (int i = 0; i < 16; i++)
            {
                // Smoke puffs also lean upward and rise by an extra 1.2 m/s.
                var d = Random.insideUnitSphere; d.y = Mathf.Abs(d.y) + 0.2f;
                Puff(_smoke, at + d * 0.8f * scale, d * Random.Range(1.5f, 4f) * scale + Vector3.up * 1.2f,
                     Random.Range(1.4f, 2.4f) * scale, Random.Range(2.5f, 4.5f), new Color(0.2f, 0.19f, 0.18f, 0.6f), 0.9f, 1f);
            }
            for (int i = 0; i < 26; i++)
            {
                // Bright debris streaks biased upward; both speed and size scale with scale.
                var v = (Random.insideUnitSphere + Vector3.up * 0.6f).normalized * Random.Range(8f, 22f) * scale;
                Add(_glow, new P { Pos = at, Vel = v, Life = Random.Range(0.3f, 0.9f), Max = 0.9f, Size = 0.025f,
                    Length = 0.35f, Streak = true, Gravity = 9.8f, Drag = 0.8f, Col = new Color(1f, 0.7f, 0.35f, 1f) });
            }
            for (int i = 0; i < 18; i++)
            {
                // Dirt chips: their speed scales with the blast, but their size does not.
                var v = (Random.insideUnitSphere + Vector3.up).normalized * Random.Range(4f, 12f) * scale;
                Add(_chips, new P { Pos = at, Vel = v, Life = Random.Range(0.8f, 1.6f), Max = 1.6f,
                    Size = Random.Range(0.03f, 0.07f), Gravity = 9.8f, Drag = 0.3f, Col = new Color(0.2f, 0.17f, 0.14f),
                    Rot = Random.Range(0, 360f), Spin = Random.Range(-500f, 500f) });
            }
        }

        /// <summary>
        /// A burn mark made of two flat dark quads in the smoke batch lasting 90 seconds: a wider
        /// soft one and a darker core half its size. Each is lifted slightly off the surface along
        /// n.
        /// </summary>
        public void Scorch(Vector3 at, Vector3 n, float size)
        {
            Add(_smoke, new P { Pos = at + n * 0.012f, Life = 90f, Max = 90f, Size = size, Flat = true, N = n,
                Rot = Random.Range(0f, 360f), Col = new Color(0.04f, 0.035f, 0.03f, 0.75f) });
            Add(_smoke, new P { Pos = at + n * 0.015f, Life = 90f, Max = 90f, Size = size * 0.55f, Flat = true, N = n,
                Rot = Random.Range(0f, 360f), Col = new Color(0.02f, 0.02f, 0.02f, 0.85f) });
        }

        /// <summary>
        /// Creates a disabled, shadowless point light under the parent transform.
        /// </summary>
        private Light NewLight()
        {
            var go = new GameObject("Fx light");
            go.transform.SetParent(_parent, false);
            var l = go.AddComponent<Light>();
            l.type = LightType.Point;
            l.shadows = LightShadows.None;
            l.enabled = false;
            return l;
        }

        // Once in the world, spends a few frames drawing invisible particles in every batch and
        // switching on every pooled light, so the first real shot doesn't pay the setup cost.
        private void Warm(Transform cam)
        {
            // Once finished, or when disabled from the command line, _warm is held at zero so
            // later calls return at once.
            if (_warm <= 0 || NoPrewarm) { _warm = 0; return; }
            // Waits until the client is in the world and WarmAfterFrames frames have passed there;
            // _warmWait only counts while in the world.
            if (_client.State != ClientState.InWorld || ++_warmWait < WarmAfterFrames) return;
            _warm--;
            // Each batch gets a square and a streak that are fully transparent and last 0.02 s, 3
            // m in front of the camera, so both drawing paths are exercised.
            var at = cam.position + cam.forward * 3f;
            var clear = new Color(1f, 1f, 1f, 0f);
            foreach (var b in _batches)
            {
                Add(b, new P { Pos = at, Life = 0.02f, Max = 0.02f, Size = 0.05f, Col = clear });
                Add(b, new P { Pos = at, Vel = cam.forward, Life = 0.02f, Max = 0.02f, Size = 0.01f,
                    Length = 0.05f, Streak = true, Col = clear });
            }
            for (int i = 0; i < _lights.Count; i++)
            {
                var l = _lights[i];
                l.L.transform.position = at + cam.right * (i * 0.2f);
                l.L.color = Color.white;
                l.L.range = 0.6f;
                l.L.intensity = 0.02f;
                // Lights are enabled on every warm-up frame except the last, when _warm has
                // dropped to zero, which leaves them all off afterwards.
                l.L.enabled = _warm > 0;
                // Life of zero marks each light free for Light to take.
                l.Life = 0f;
            }
        }

        /// <summary>
        /// Claims a pooled light. The first light with no life left is taken; if none is free, the
        /// one with the least life left is reused, so a new flash replaces the one closest to
        /// fading.
        /// </summary>
        private void Light(Vector3 at, Color c, float intensity, float range, float life)
        {
            FxLight slot = null;
            foreach (var l in _lights)
                if (l.Life <= 0f) { slot = l; break; }
            if (slot == null)
            {
                if (_lights.Count >= MaxLights)
                {
                    // all busy: reuse the one closest to going out
                    slot = _lights[0];
                    foreach (var l in _lights)
                        if (l.Life < slot.Life) slot = l;
                }
                else
                {
                    slot = new FxLight { L = NewLight() };
                    _lights.Add(slot);
                }
            }
            slot.L.transform.position = at;
            slot.L.color = c;
            slot.L.range = range;
            slot.L.intensity = intensity;
            slot.L.enabled = true;
            // Max and Peak drive the quadratic fade in Update: halfway through its life the light
            // is at 25% of the starting intensity.
            slot.Life = slot.Max = life;
            slot.Peak = intensity;
        }

        // Throws a casing from a pool of 30, reusing the oldest once the pool is full.
        public void Eject(Vector3 at, Vector3 vel, Quaternion rot, float length, float radius, float scale)
        {
            Casing c;
            // Below 30 casings a new object is created; after that the pool wraps round, reusing
            // the next casing in order even if it is still flying.
            if (_casings.Count < 30)
            {
                var go = new GameObject("Casing");
                go.transform.SetParent(_parent, false);
                go.AddComponent<MeshFilter>().sharedMesh = _casingMesh;
                var mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterials = _casingMats;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                c = new Casing { T = go.transform };
                _casings.Add(c);
            }
            else
            {
                c = _casings[_casingNext];
                _casingNext = (_casingNext + 1) % _casings.Count;
            }
            c.T.gameObject.SetActive(true);
            c.T.SetPositionAndRotation(at, rot);
            c.Scale = scale;
            // The casing mesh is scaled by radius across and length along its axis, then by scale.
            c.T.localScale = new Vector3(radius * 2f, radius * 2f, length) * scale;
            c.Vel = vel;
            // Random spin in degrees per second for each axis, applied in UpdateCasings.
            c.Spin = new Vector3(Random.Range(-900f, 900f), Random.Range(-1500f, 1500f), Random.Range(-300f, 300f));
            // Each casing lives 1.6 s, then UpdateCasings hides it.
            c.Life = 1.6f;
            c.Landed = false;
        }

        /// <summary>
        /// Creates a rocket at the client's launch point from, with its own mesh and motor light,
        /// while the server position from info is kept separately as the target to ease towards.
        /// </summary>
        public void SpawnRocket(in ProjectileInfo info, Mesh mesh, int[] slots, Vector3 from)
        {
            var go = new GameObject("Rocket");
            go.transform.SetParent(_parent, false);
            var model = new GameObject("Model");
            model.transform.SetParent(go.transform, false);
            // The model and the motor light are offset backward along the rocket's local axis.
            model.transform.localPosition = new Vector3(0f, 0f, -0.62f);
            model.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = model.AddComponent<MeshRenderer>();
            var mats = new Material[slots.Length];
            // The material slots index into the tier's gun materials.
            for (int i = 0; i < slots.Length; i++) mats[i] = _gunMats[slots[i]];
            mr.sharedMaterials = mats;

            var motor = new GameObject("Motor");
            motor.transform.SetParent(go.transform, false);
            motor.transform.localPosition = new Vector3(0f, 0f, -0.35f);
            var glow = motor.AddComponent<Light>();
            glow.type = LightType.Point;
            glow.color = new Color(1f, 0.6f, 0.3f);
            glow.range = 6f;
            glow.intensity = 3f;
            glow.shadows = LightShadows.None;

            var vel = new Vector3(info.VX, info.VY, info.VZ);
            var server = new Vector3(info.X, info.Y, info.Z);
            var r = new Rocket { Id = info.Id, Source = info.Source, Go = go, Glow = glow, Pos = from, Vel = vel };
            // Stores the reported server position as the first target; UpdateRockets extrapolates
            // it forward each frame.
            _rocketTarget[info.Id] = server;
            go.transform.SetPositionAndRotation(from, Quaternion.LookRotation(vel));
            _rockets.Add(r);
            Light(from, new Color(1f, 0.7f, 0.4f), 5f, 10f, 0.12f);
            // launch smoke only for other shooters' rockets
            int puffs = info.Source == _client.MyId ? 0 : 6;
            for (int i = 0; i < puffs; i++)
                Puff(_smoke, from - vel.normalized * 0.8f, -vel.normalized * Random.Range(2f, 6f) + Random.insideUnitSphere * 1.5f,
                     0.6f, 2.5f, new Color(0.75f, 0.74f, 0.72f, 0.4f), 1.2f, 0.4f);
        }

        // Removes the shooter's rocket nearest the burst, within 40m.
        public void RocketBurst(int source, Vector3 at)
        {
            // 1600 is 40 m squared, the search radius given above.
            Rocket best = null;
            float bestD = 1600f;
            foreach (var r in _rockets)
            {
                if (r.Source != source) continue;
                float d = (r.Pos - at).sqrMagnitude;
                if (d < bestD) { bestD = d; best = r; }
            }
            // The removal happens after the loop, so the list isn't changed while it is being
            // enumerated.
            if (best != null) KillRocket(best);
        }

        /// <summary>
        /// Destroys the object and drops the rocket from both the list and the target map.
        /// </summary>
        private void KillRocket(Rocket r)
        {
            Object.Destroy(r.Go);
            _rocketTarget.Remove(r.Id);
            _rockets.Remove(r);
        }

        /// <summary>
        /// The per-frame driver. Rockets run first so their exhaust particles are added before the
        /// batches are drawn in the same frame.
        /// </summary>
        public void Update(float dt)
        {
            // With dt at zero nothing ages or moves, but the meshes are still rebuilt and drawn.
            if (Freeze) dt = 0f;
            _heat = Mathf.Max(0f, _heat - dt * 4f);
            UpdateRockets(dt);
            UpdateCasings(dt);
            foreach (var l in _lights)
            {
                if (l.Life <= 0f) continue;
                l.Life -= dt;
                if (l.Life <= 0f) l.L.enabled = false;
                else
                {
                    // Example: with Life/Max at 0.5 the intensity is 0.25 of Peak.
                    float k = l.Life / l.Max;
                    l.L.intensity = l.Peak * k * k;
                }
            }
            var cam = _cam.transform;
            // Warm-up particles are added before drawing, so they render this frame.
            Warm(cam);
            Draw(_glow, dt, cam);
            Draw(_flash, dt, cam);
            Draw(_smoke, dt, cam);
            Draw(_chips, dt, cam);
            Draw(_debris, dt, cam);
            Draw(_blood, dt, cam);
            Draw(_ring, dt, cam);
            Decals.Update(dt, cam.position);
        }

        private void UpdateRockets(float dt)
        {
            // Iterates backwards because KillRocket removes the current rocket from the list.
            for (int i = _rockets.Count - 1; i >= 0; i--)
            {
                var r = _rockets[i];
                r.Age += dt;
                // Any rocket older than 6 seconds is removed, even if it stopped without a burst.
                if (r.Age > 6f) { KillRocket(r); continue; }
                // A stopped rocket stays hidden until RocketBurst or the age limit removes it.
                if (r.Stopped) continue;

                // extrapolate the server position and ease the visual towards it
                var target = _rocketTarget.TryGetValue(r.Id, out var t) ? t : r.Pos;
                // Gravity of 2.5 m/s squared acts on the visual velocity and, through step, on the
                // target as well.
                r.Vel.y -= 2.5f * dt;
                var step = r.Vel * dt;
                target += step;
                _rocketTarget[r.Id] = target;
                // Blend factor 1 - exp(-8 dt): about 0.125 at 60 fps, so a gap to the target
                // closes by about an eighth each frame, independent of frame rate.
                var next = Vector3.Lerp(r.Pos + step, target, 1f - Mathf.Exp(-dt * 8f));
                var move = next - r.Pos;
                float dist = move.magnitude;
                // Casts along this frame's move; on a hit the rocket snaps to the hit point and is
                // hidden until the burst arrives.
                if (dist > 0.0001f && _client.World != null
                    && _client.World.Raycast(r.Pos.x, r.Pos.y, r.Pos.z, move.x / dist, move.y / dist, move.z / dist, dist, out var hit, false, true))
                {
                    r.Pos = new Vector3(hit.X, hit.Y, hit.Z);
                    r.Stopped = true;
                    r.Go.SetActive(false);
                    continue;
                }

                r.Pos = next;
                r.Go.transform.SetPositionAndRotation(r.Pos, Quaternion.LookRotation(r.Vel));
                // The motor light flickers between 2.5 and 4 each frame.
                r.Glow.intensity = 2.5f + Random.Range(0f, 1.5f);
                var back = -r.Vel.normalized;
                // Exhaust flash and streak behind the tail, renewed every frame.
                Add(_flash, new P { Pos = r.Pos + back * 0.38f, Life = 0.03f, Max = 0.03f, Size = 0.32f,
                    Col = new Color(1f, 0.8f, 0.5f, 1f), Rot = Random.Range(0f, 360f) });
                Add(_glow, new P { Pos = r.Pos + back * 0.5f, Vel = back * 0.01f, Life = 0.04f, Max = 0.04f, Size = 0.12f,
                    Length = 0.8f, Streak = true, Col = new Color(1f, 0.65f, 0.3f, 0.9f) });

                // a smoke puff every 35cm of travel, kept clear of the camera
                r.SmokeAcc += dist;
                // Carries leftover distance between frames, so a 1 m move spawns two puffs and
                // keeps 0.3 m.
                while (r.SmokeAcc > 0.35f)
                {
                    r.SmokeAcc -= 0.35f;
                    var toCam = r.Pos - _cam.transform.position;
                    bool mine = r.Source == _client.MyId;
                    // Skips puffs within 25 m of the camera for the client's own rocket and within
                    // 5 m otherwise, though the distance is still used up.
                    if (toCam.sqrMagnitude < (mine ? 625f : 25f)) continue;
                    // thinner when seen end-on, where the puffs stack up
                    float axial = Mathf.Abs(Vector3.Dot(back, toCam.normalized));
                    Puff(_smoke, r.Pos + back * (0.5f + r.SmokeAcc), Random.insideUnitSphere * 0.3f + Vector3.up * 0.15f,
                         0.35f, 3.2f, new Color(0.78f, 0.77f, 0.75f, 0.38f * (1f - 0.75f * axial * axial)), 0.9f, 0.1f);
                }
            }
        }

        private void UpdateCasings(float dt)
        {
            foreach (var c in _casings)
            {
                // Inactive casings are finished or not yet used.
                if (!c.T.gameObject.activeSelf) continue;
                c.Life -= dt;
                if (c.Life <= 0f) { c.T.gameObject.SetActive(false); continue; }
                if (c.Landed)
                {
                    // shrink away at the end of its life
                    if (c.Life < 0.4f) c.T.localScale *= 1f - dt * 4f;
                    continue;
                }
                // Gravity is scaled by the casing's scale factor.
                c.Vel.y -= 9.8f * c.Scale * dt;
                var pos = c.T.position + c.Vel * dt;
                // Without a height field the ground is put at -1000 so casings fall freely.
                float ground = _client.Field != null ? _client.Field.Sample(pos.x, pos.z) : -1000f;
                // The floor is kept 5 mm above the sampled ground.
                if (pos.y < ground + 0.005f)
                {
                    pos.y = ground + 0.005f;
                    // A casing falling faster than 1 m/s bounces. Example: a vertical speed of -3
                    // comes back at +0.9, with the sideways speed cut to 40%.
                    if (c.Vel.y < -1f)
                    {
                        // bounce
                        c.Vel = new Vector3(c.Vel.x * 0.4f, -c.Vel.y * 0.3f, c.Vel.z * 0.4f);
                        c.Spin *= 0.4f;
                    }
                    else
                    {
                        // settle lying on its side
                        c.Landed = true;
                        // Slower impacts settle: the casing is laid on its side at a random
                        // heading.
                        c.T.rotation = Quaternion.Euler(0f, Random.Range(0f, 360f), 90f);
                    }
                }
                c.T.position = pos;
                // Spin keeps turning the casing until it lands.
                c.T.rotation = c.T.rotation * Quaternion.Euler(c.Spin * dt);
            }
        }

        // Advances a batch's particles and rebuilds its mesh: streaks, flat surface quads or camera-facing billboards.
        private void Draw(Batch b, float dt, Transform cam)
        {
            var live = b.Live;
            b.V.Clear();
            b.Uv.Clear();
            b.C.Clear();
            b.T.Clear();
            Vector3 camPos = cam.position, right = cam.right, up = cam.up, fwd = cam.forward;
            var field = _client.Field;
            // Iterates backwards and removes dead particles by moving the last one into their
            // slot, so each removal is constant time and no live particle is skipped.
            for (int i = live.Count - 1; i >= 0; i--)
            {
                var p = live[i];
                p.Life -= dt;
                if (p.Life <= 0f)
                {
                    int last = live.Count - 1;
                    live[i] = live[last];
                    live.RemoveAt(last);
                    continue;
                }
                // Drag first, then gravity, then the move; a drag of 1.2 at dt 0.016 keeps about
                // 98% of the velocity.
                p.Vel *= Mathf.Max(0f, 1f - p.Drag * dt);
                p.Vel.y -= p.Gravity * dt;
                p.Pos += p.Vel * dt;
                p.Rot += p.Spin * dt;
                // falling particles bounce off the terrain instead of sinking through it
                if (p.Gravity > 0f && field != null)
                {
                    float ground = field.Sample(p.Pos.x, p.Pos.z) + 0.01f;
                    // Only particles less than 0.6 m below the ground are snapped back up, so
                    // particles far below it are left alone. A bounce keeps 30% of the sideways
                    // speed and 20% of the vertical speed, upward.
                    if (p.Pos.y < ground && p.Pos.y > ground - 0.6f)
                    {
                        p.Pos.y = ground;
                        p.Vel = new Vector3(p.Vel.x * 0.3f, Mathf.Abs(p.Vel.y) * 0.2f, p.Vel.z * 0.3f);
                        p.Spin *= 0.5f;
                    }
                }
                // P is a struct, so the updated copy has to be written back into the list.
                live[i] = p;

                float age = p.Max - p.Life;
                float size = p.Size * (1f + p.Grow * age);
                var col = p.Col;
                // Alpha stays full until the last 40% of life, then falls linearly: Life/Max of
                // 0.2 gives half alpha.
                float fade = Mathf.Clamp01(p.Life / p.Max * 2.5f);
                if (p.FadeIn > 0f) fade *= Mathf.Clamp01(age / p.FadeIn);
                col.a *= fade;

                if (p.Streak)
                {
                    // A particle that isn't moving is stretched along the camera forward instead.
                    var dir = p.Vel.sqrMagnitude > 1e-8f ? p.Vel.normalized : fwd;
                    var tail = p.Pos - dir * p.Length;
                    var mid = (p.Pos + tail) * 0.5f;
                    // The ribbon's width runs perpendicular to both the streak and the line of
                    // sight, so it faces the camera.
                    var side = Vector3.Cross(dir, mid - camPos);
                    // Streaks seen exactly end-on have no usable width direction and are skipped
                    // for this frame.
                    if (side.sqrMagnitude < 1e-10f) continue;
                    side.Normalize();
                    // angular streaks keep their width on screen regardless of distance
                    float w = p.Angular ? size * Mathf.Max(0.5f, (mid - camPos).magnitude) : size;
                    Quad(b, p.Pos + side * w, p.Pos - side * w, tail - side * w, tail + side * w, col);
                }
                else if (p.Flat)
                {
                    // Builds two axes in the surface plane from the normal, with the same
                    // near-vertical helper switch as ChargeBlast.
                    var u = Vector3.Cross(p.N, Mathf.Abs(p.N.y) < 0.9f ? Vector3.up : Vector3.forward).normalized * size;
                    var v = Vector3.Cross(p.N, u);
                    Quad(b, p.Pos - u - v, p.Pos - u + v, p.Pos + u + v, p.Pos + u - v, col);
                }
                else
                {
                    // Billboards are the camera's right and up axes rotated by Rot degrees and
                    // scaled by size, which is half the quad's width.
                    float sin = Mathf.Sin(p.Rot * Mathf.Deg2Rad);
                    float cos = Mathf.Cos(p.Rot * Mathf.Deg2Rad);
                    var u = (right * cos + up * sin) * size;
                    var v = (-right * sin + up * cos) * size;
                    Quad(b, p.Pos - u - v, p.Pos - u + v, p.Pos + u + v, p.Pos + u - v, col);
                }
            }

            var mesh = b.Mesh;
            // The mesh is cleared every frame, so an empty batch draws nothing.
            mesh.Clear();
            if (b.V.Count == 0) return;
            mesh.SetVertices(b.V);
            mesh.SetUVs(0, b.Uv);
            mesh.SetColors(b.C);
            mesh.SetTriangles(b.T, 0);
            // Huge bounds centred on the camera, so the mesh is not culled wherever its particles
            // are.
            mesh.bounds = new Bounds(camPos, Vector3.one * 2000f);
            Graphics.DrawMesh(mesh, Matrix4x4.identity, b.Mat, 0);
        }

        /// <summary>
        /// Appends four corners with UVs from (0,0) to (1,0), one colour, and the two triangles
        /// (0,1,2) and (0,2,3) offset by the current vertex count.
        /// </summary>
        private static void Quad(Batch b, Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, Color col)
        {
            int start = b.V.Count;
            b.V.Add(p0);
            b.V.Add(p1);
            b.V.Add(p2);
            b.V.Add(p3);
            b.Uv.Add(new Vector2(0f, 0f));
            b.Uv.Add(new Vector2(0f, 1f));
            b.Uv.Add(new Vector2(1f, 1f));
            b.Uv.Add(new Vector2(1f, 0f));
            b.C.Add(col);
            b.C.Add(col);
            b.C.Add(col);
            b.C.Add(col);
            b.T.Add(start);
            b.T.Add(start + 1);
            b.T.Add(start + 2);
            b.T.Add(start);
            b.T.Add(start + 2);
            b.T.Add(start + 3);
        }
    }
}
