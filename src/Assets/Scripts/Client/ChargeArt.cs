/*
 * Turns explosive items into visible charges. ChargeArt builds each charge's model once, either
 * from the c4 prefab in Resources or from code-built boxes, and keeps static caches for models,
 * LED materials and the LED mesh. ChargeView listens to GameClient events. It flies a locally
 * simulated copy of each thrown charge, replaces that copy with a stuck charge once the client
 * reports the charge, and drives beeps, LED and fuse sparks every Update. A removal with a blast
 * is queued, so a later explosion fx within 1 unit and 2 seconds gets the charge's own burst and a
 * delayed scorch instead of the generic effect.
 */
using System.Collections.Generic;
using GaldaLix.Shared;
using UnityEngine;
using UnityEngine.Rendering;

namespace GaldaLix.Client
{
    /// <summary>
    /// What a charge looks like: its model, loaded from <c>Resources/Explosives</c> or built in
    /// code when the asset is missing, and the small red LED that blinks on it.
    /// </summary>
    public static class ChargeArt
    {
        /// <summary>
        /// One shared model per charge kind. Every spawned instance uses the same Mesh and Mats.
        /// Size is width, height and length along model x, y and z, and the model's bottom sits at
        /// y = 0.
        /// </summary>
        public sealed class Model
        {
            public Mesh Mesh;
            public Material[] Mats;
            /// <summary>Mesh space → model space.</summary>
            public Matrix4x4 ToModel = Matrix4x4.identity;
            public Vector3 Size;
            /// <summary>Where the LED sits, model space.</summary>
            public Vector3 Led;
            /// <summary>Where the lit fuse's sparks come from, model space.</summary>
            public Vector3 FuseTip;
        }

        /// <summary>
        /// Cached models, reused only while their Mesh is still alive; a destroyed mesh compares
        /// equal to null, so the model is rebuilt on the next Get.
        /// </summary>
        private static Model _c4, _satchel;
        /// <summary>
        /// Made from whichever template reaches LedMaterial first; a template passed later is
        /// ignored while these exist.
        /// </summary>
        private static Material _ledOff, _ledOn;
        private static Mesh _ledMesh;

        /// <summary>
        /// True exactly for the items Explosives treats as explosives.
        /// </summary>
        public static bool Has(ItemId id)
        {
            return Explosives.Is(id);
        }

        /// <summary>The charge's own model, made once and reused while its mesh exists.</summary>
        public static Model Get(ItemId id, Material template)
        {
            // BlastCharge tries the prefab first. If it is missing, the code-built putty block is
            // cached in _c4, so the Resources load is not retried while that fallback mesh lives.
            if (id == ItemId.BlastCharge)
            {
                if (_c4 != null && _c4.Mesh != null) return _c4;
                var m = LoadC4(template) ?? Satchel(template, true);
                _c4 = m;
                return m;
            }
            // Every other explosive item shares the code-built satchel.
            if (_satchel != null && _satchel.Mesh != null) return _satchel;
            return _satchel = Satchel(template, false);
        }

        /// <summary>Builds one charge's body and its red LED under <paramref name="parent"/> and
        /// returns the root. <paramref name="led"/> is the LED's renderer;
        /// <paramref name="centred"/> puts the origin at the middle.</summary>
        public static GameObject Spawn(ItemId id, Transform parent, Material template, bool shadows,
            bool centred, out MeshRenderer led)
        {
            var model = Get(id, template);
            var go = new GameObject("Charge " + id);
            go.transform.SetParent(parent, false);

            var body = new GameObject("Body");
            body.transform.SetParent(go.transform, false);
            // Both model paths put the base at y = 0, so centring lowers everything by half the
            // height. For example, the satchel's 0.13 height gives a shift of -0.065.
            var shift = centred ? -Vector3.up * (model.Size.y * 0.5f) : Vector3.zero;
            // The shift is applied after ToModel, in model space. For the code-built models
            // ToModel is identity, so this is just the shift; the matrix is then split into
            // position, rotation and scale for the Body transform.
            var m = Matrix4x4.Translate(shift) * model.ToModel;
            body.transform.localPosition = m.GetColumn(3);
            body.transform.localRotation = m.rotation;
            body.transform.localScale = m.lossyScale;
            body.AddComponent<MeshFilter>().sharedMesh = model.Mesh;
            var r = body.AddComponent<MeshRenderer>();
            r.sharedMaterials = model.Mats;
            r.shadowCastingMode = shadows ? ShadowCastingMode.On : ShadowCastingMode.Off;
            r.lightProbeUsage = LightProbeUsage.Off;

            var ledGo = new GameObject("Led");
            ledGo.transform.SetParent(go.transform, false);
            // The LED gets the same shift so it stays on the body's surface whether or not the
            // charge is centred.
            ledGo.transform.localPosition = model.Led + shift;
            // The LED is sized differently on BlastCharge than on other charges.
            ledGo.transform.localScale = Vector3.one * (id == ItemId.BlastCharge ? 0.009f : 0.011f);
            ledGo.AddComponent<MeshFilter>().sharedMesh = LedMesh;
            led = ledGo.AddComponent<MeshRenderer>();
            // Every LED starts dark; Tick swaps the shared material when the beep schedule lights
            // it.
            led.sharedMaterial = LedMaterial(false, template);
            led.shadowCastingMode = ShadowCastingMode.Off;

            return go;
        }

        /// <summary>The LED's lit and dark materials, made once from the template material.</summary>
        public static Material LedMaterial(bool on, Material template)
        {
            // Both materials are made together, from the template of the first call.
            if (_ledOff == null || _ledOn == null)
            {
                _ledOff = new Material(template) { name = "charge led off" };
                Plain(_ledOff, new Color(0.35f, 0.03f, 0.02f), 0.8f);
                _ledOn = new Material(template) { name = "charge led on" };
                Plain(_ledOn, new Color(1f, 0.12f, 0.06f), 0.9f);
                // This must come after Plain, which resets emission to black; the lit LED glows at
                // nine times this red.
                _ledOn.SetColor("_EmissionColor", new Color(1f, 0.08f, 0.03f) * 9f);
            }
            return on ? _ledOn : _ledOff;
        }

        private static Mesh LedMesh
        {
            get
            {
                // Built once and shared by every LED.
                if (_ledMesh != null) return _ledMesh;
                var b = new MeshBuilder();
                // A short cylinder with a small box on top, both white.
                b.Cylinder(Vector3.zero, 0.5f, 0.5f, 0.5f, 10, new Color32(0xff, 0xff, 0xff, 0xff));
                b.Box(new Vector3(0, 0.5f, 0), new Vector3(0.75f, 0.35f, 0.75f),
                    new Color32(0xff, 0xff, 0xff, 0xff));
                return _ledMesh = b.ToMesh("charge led");
            }
        }

        /// <summary>
        /// Strips the template's maps, vertex tinting, metal, emission and the veins and wind
        /// effects, leaving a flat colour with the given smoothness. _Veins is set only when the
        /// shader has it.
        /// </summary>
        private static void Plain(Material m, Color c, float smooth)
        {
            m.SetColor("_BaseColor", c);
            m.SetTexture("_BaseMap", Texture2D.whiteTexture);
            m.SetTexture("_MaskMap", Texture2D.whiteTexture);
            m.SetTexture("_BumpMap", null);
            m.SetFloat("_BumpScale", 0f);
            m.SetFloat("_VertexColor", 0f);
            m.SetFloat("_Metallic", 0f);
            m.SetFloat("_Smoothness", smooth);
            m.SetColor("_EmissionColor", Color.black);
            if (m.HasProperty("_Veins")) m.SetFloat("_Veins", 0f);
            m.DisableKeyword("_VEINS");
            m.DisableKeyword("_WIND");
        }

        /// <summary>The modelled charge, if it is in <c>Resources</c>; the template material
        /// supplies the shader and the model's own maps are set on it.</summary>
        private static Model LoadC4(Material template)
        {
            // A null result here or below sends Get to the code-built fallback.
            var prefab = Resources.Load<GameObject>("Explosives/c4");
            if (prefab == null)
            {
                Debug.LogWarning("ChargeArt: no Explosives/c4 model (the code-built charge is used)");
                return null;
            }
            MeshFilter mf = null;
            Transform anchor = null;
            // Takes the first transform with a mesh in GetComponentsInChildren order, inactive
            // ones included. If several transforms are named Anchor_Led, the last one found is
            // used.
            foreach (var t in prefab.GetComponentsInChildren<Transform>(true))
            {
                if (mf == null)
                {
                    var f = t.GetComponent<MeshFilter>();
                    if (f != null && f.sharedMesh != null) mf = f;
                }
                if (t.name == "Anchor_Led") anchor = t;
            }
            if (mf == null) return null;

            // Maps mesh space into the prefab root's space, folding in any child offsets.
            var toModel = prefab.transform.worldToLocalMatrix * mf.transform.localToWorldMatrix;
            var mesh = mf.sharedMesh;
            var b = mesh.bounds;
            var lo = Vector3.positiveInfinity;
            var hi = Vector3.negativeInfinity;
            // Builds an axis-aligned box in prefab space from the mesh bounds' 8 corners. Bits of
            // k pick min or max: bit 0 for x, bit 1 for y, bit 2 for z. For example, k = 5 takes
            // max x, min y and max z.
            for (var k = 0; k < 8; k++)
            {
                var corner = new Vector3(k % 2 == 0 ? b.min.x : b.max.x,
                    (k / 2) % 2 == 0 ? b.min.y : b.max.y, (k / 4) == 0 ? b.min.z : b.max.z);
                var p = toModel.MultiplyPoint3x4(corner);
                lo = Vector3.Min(lo, p);
                hi = Vector3.Max(hi, p);
            }
            var size = hi - lo;
            var mid = (lo + hi) * 0.5f;
            // Without an anchor, the LED goes to the centre of the box's top face.
            var led = anchor != null
                ? prefab.transform.worldToLocalMatrix.MultiplyPoint3x4(anchor.position)
                : mid + Vector3.up * size.y * 0.5f;

            // The long axis goes along the model's z and the thin axis up, with the side the
            // LED is on as the top.
            var longAxis = size.x >= size.y && size.x >= size.z ? 0
                : size.y >= size.z ? 1 : 2;
            // The thinnest extent; ties go to x, then y, as they do for the longest.
            var thin = size.x <= size.y && size.x <= size.z ? 0 : size.y <= size.z ? 1 : 2;
            // The LED's side of the thin axis becomes up. The 1e-6 makes an LED exactly at the
            // middle count as the positive side.
            var along = Axis(thin) * Mathf.Sign(led[thin] - mid[thin] + 1e-6f);
            // LookRotation sends z to the long axis and y to the LED side; its inverse turns those
            // onto model z and y.
            var rot = Quaternion.Inverse(Quaternion.LookRotation(Axis(longAxis), along));

            // After centring at mid, the model spans ±half its thin extent in y, so lifting by
            // that puts its bottom at y = 0.
            var up = size[thin] * 0.5f;
            // Mesh space to prefab space, centred on the box, rotated, then lifted. Mounted is the
            // same chain without toModel, for points already in prefab space such as the LED
            // anchor.
            var centre = Matrix4x4.TRS(Vector3.up * up, Quaternion.identity, Vector3.one) *
                Matrix4x4.Rotate(rot) * Matrix4x4.Translate(-mid) * toModel;
            var mounted = Matrix4x4.TRS(Vector3.up * up, Quaternion.identity, Vector3.one) *
                Matrix4x4.Rotate(rot) * Matrix4x4.Translate(-mid);

            var m = new Material(template) { name = "c4", enableInstancing = true };
            m.SetColor("_BaseColor", Color.white);
            m.SetFloat("_VertexColor", 0f);
            m.SetTexture("_BaseMap", Resources.Load<Texture2D>("Explosives/c4_albedo") ?? Texture2D.whiteTexture);
            m.SetTextureScale("_BaseMap", Vector2.one);
            var mask = Resources.Load<Texture2D>("Explosives/c4_mask");
            m.SetTexture("_MaskMap", mask != null ? mask : Texture2D.whiteTexture);
            // Metallic and smoothness depend only on whether a mask texture exists.
            m.SetFloat("_Metallic", mask != null ? 1f : 0f);
            m.SetFloat("_Smoothness", mask != null ? 1f : 0.35f);
            m.SetFloat("_OcclusionStrength", 1f);
            m.SetColor("_EmissionColor", Color.black);
            var bump = Resources.Load<Texture2D>("Explosives/c4_normal");
            // The normal map is dropped on the Low quality tier, and also when it is missing.
            if (bump != null && MobileQuality.Current != MobileQuality.Tier.Low)
            {
                m.SetTexture("_BumpMap", bump);
                m.SetFloat("_BumpScale", 1f);
            }
            else { m.SetTexture("_BumpMap", null); m.SetFloat("_BumpScale", 0f); }
            if (m.HasProperty("_Veins")) m.SetFloat("_Veins", 0f);
            m.DisableKeyword("_VEINS");
            m.DisableKeyword("_WIND");

            // One slot per submesh and at least one; all slots share this material.
            var mats = new Material[Mathf.Max(1, mesh.subMeshCount)];
            for (var i = 0; i < mats.Length; i++) mats[i] = m;
            var ledPos = mounted.MultiplyPoint3x4(led);
            // Keeps the LED no lower than 0.003 under the top face, so it shows on the top
            // surface.
            ledPos.y = Mathf.Max(ledPos.y, size[thin] - 0.003f);
            // Size is reordered to (remaining axis, thin, long). 3 - longAxis - thin gives the
            // remaining index: for a long axis of 2 and a thin axis of 1 it is 0.
            return new Model { Mesh = mesh, Mats = mats, ToModel = centre,
                Size = new Vector3(size[3 - longAxis - thin], size[thin], size[longAxis]),
                Led = ledPos, FuseTip = ledPos };
        }

        /// <summary>
        /// 0 is x, 1 is y, anything else is z.
        /// </summary>
        private static Vector3 Axis(int i)
        {
            return i == 1 ? Vector3.up : i == 0 ? Vector3.right : Vector3.forward;
        }

        /// <summary>The code-built charge for a client without the asset: a satchel with a fuse,
        /// or with <paramref name="asC4"/> a putty block.</summary>
        private static Model Satchel(Material template, bool asC4)
        {
            var b = new MeshBuilder();
            var cloth = new Color32(0x46, 0x40, 0x26, 0xff);
            var cloth2 = new Color32(0x34, 0x30, 0x1e, 0xff);
            var cloth3 = new Color32(0x1e, 0x1c, 0x16, 0xff);
            var metal = new Color32(0x96, 0x92, 0x88, 0xff);
            var blk = new Color32(0x14, 0x15, 0x16, 0xff);
            var met2 = new Color32(0x2c, 0x2e, 0x32, 0xff);
            var red = new Color32(0xaa, 0x1e, 0x18, 0xff);
            var wax = new Color32(0x96, 0x80, 0x54, 0xff);
            // The putty block: two putty sticks, two dark bands and a black box on top. Its LED
            // point is also its fuse tip.
            if (asC4)
            {
                var putty = new Color32(0xc4, 0xb0, 0x84, 0xff);
                b.Box(new Vector3(-0.025f, 0.02f, 0), new Vector3(0.048f, 0.04f, 0.2f), putty);
                b.Box(new Vector3(0.025f, 0.02f, 0), new Vector3(0.048f, 0.04f, 0.2f), putty);
                b.Box(new Vector3(0, 0.02f, -0.05f), new Vector3(0.102f, 0.042f, 0.02f), met2);
                b.Box(new Vector3(0, 0.02f, 0.05f), new Vector3(0.102f, 0.042f, 0.02f), met2);
                b.Box(new Vector3(0, 0.054f, 0.04f), new Vector3(0.06f, 0.028f, 0.07f), blk);
                var l = new Vector3(0.015f, 0.069f, 0.06f); // C4's LED is small and off to a corner
                // The size is set by hand to the boxes' extents: 0.102 across, the black box's top
                // at 0.068, and 0.2 long.
                return Finish(b, template, new Vector3(0.1f, 0.068f, 0.2f), l, l, "c4 fallback");
            }
            b.Box(new Vector3(0, 0.05f, 0), new Vector3(0.16f, 0.1f, 0.24f), cloth);     // the sack
            b.Box(new Vector3(0, 0.101f, -0.03f), new Vector3(0.164f, 0.006f, 0.17f), cloth2); // flap
            b.Box(new Vector3(0, 0.08f, -0.118f), new Vector3(0.164f, 0.044f, 0.006f), cloth2);
            foreach (var amp in new[] { -0.065f, 0.045f })   // paired strap loops down the sack
            {
                b.Box(new Vector3(0, 0.05f, amp), new Vector3(0.166f, 0.104f, 0.022f), cloth3);
                b.Box(new Vector3(0, 0.106f, amp), new Vector3(0.03f, 0.006f, 0.03f), metal);
            }
            b.Box(new Vector3(0.025f, 0.118f, 0.085f), new Vector3(0.06f, 0.03f, 0.05f), blk);
            b.Box(new Vector3(0.025f, 0.118f, 0.085f), new Vector3(0.064f, 0.012f, 0.054f), met2);
            b.Box(new Vector3(-0.012f, 0.108f, 0.072f), new Vector3(0.022f, 0.006f, 0.006f), red);
            // The built-in charge's fuse leaves the flap's near corner and runs along it
            var ledAt = new Vector3(0.04f, 0.134f, 0.095f);
            var tipAt = new Vector3(-0.05f, 0.104f, 0.1f);
            var last = tipAt;
            const int Links = 6;
            // Six wax segments along a curve starting at the flap corner. Each box covers its
            // segment's rise in y and run in z plus 0.008, with a fixed 0.008 thickness in x.
            for (var i = 1; i <= Links; i++)
            {
                var t = i / (float)Links;
                var p = new Vector3(-0.05f - 0.025f * Mathf.Sin(t * 2.5f),
                    0.104f + 0.05f * t, 0.1f + 0.06f * t);
                var mid = (last + p) * 0.5f;
                b.Box(mid, new Vector3(0.008f, Mathf.Abs(p.y - last.y) + 0.008f,
                    Mathf.Abs(p.z - last.z) + 0.008f), wax);
                last = p;
            }
            // Sparks come from the free end. At t = 1 that end is about (-0.065, 0.154, 0.16).
            tipAt = last;
            return Finish(b, template, new Vector3(0.166f, 0.13f, 0.24f), ledAt, tipAt, "satchel");
        }

        private static Model Finish(MeshBuilder b, Material template, Vector3 size, Vector3 led,
            Vector3 tip, string name)
        {
            // Flat white, with colour taken from the mesh's vertex colours, which is why
            // _VertexColor is turned back on after Plain.
            var m = new Material(template) { name = name, enableInstancing = true };
            Plain(m, Color.white, 0.25f);
            m.SetFloat("_VertexColor", 1f);
            var mesh = b.ToMesh(name);
            var cs = mesh.colors;
            // The Color32 values are converted to linear space before the mesh keeps them.
            for (var i = 0; i < cs.Length; i++) cs[i] = cs[i].linear;
            mesh.colors = cs;
            var mats = new Material[mesh.subMeshCount];
            for (var i = 0; i < mats.Length; i++) mats[i] = m;
            return new Model { Mesh = mesh, Mats = mats, Size = size, Led = led, FuseTip = tip };
        }
    }

    /// <summary>
    /// Shows charges: thrown ones in flight, stuck ones with their beeps, LED and fuse, and the
    /// burst and scorch when one goes off.
    /// </summary>
    public sealed class ChargeView
    {
        /// <summary>
        /// _flying holds thrown charges found by projectile id, and _stuck holds placed charges
        /// keyed by charge id. _blasts holds blasts still waiting for their explosion fx. _scorches
        /// holds scorches with the time they are due.
        /// </summary>
        private readonly List<Live> _flying = new List<Live>();
        private readonly Dictionary<int, Live> _stuck = new Dictionary<int, Live>();
        private readonly List<(Vector3 at, Vector3 n, float scale, float t)> _blasts
            = new List<(Vector3 at, Vector3 n, float scale, float t)>();
        private readonly List<(Vector3 at, Vector3 n, float scale, float t)> _scorches
            = new List<(Vector3 at, Vector3 n, float scale, float t)>();

        public int StuckCount { get { return _stuck.Count; } }
        public int FlyingCount { get { return _flying.Count; } }

        /// <summary>
        /// Id is the charge id and stays 0 while flying; Projectile is 0 for a charge that was
        /// never thrown. Beeps holds the beep times, and NextBeep is the index of the first
        /// unplayed one. Ended means the server ended the flight.
        /// </summary>
        private sealed class Live
        {
            public int Id, Projectile;
            public ItemId Item;
            public GameObject Go;
            public MeshRenderer Led;
            public bool LedLit;
            public List<float> Beeps;
            public int NextBeep;
            public GameClient.ChargeState State;
            public Vector3 Pos, Normal, Vel, Spin;
            public float Age, Gravity, SparkAcc;
            public bool Ended;
        }

        private readonly Transform _root;
        private readonly GameClient _client;
        private readonly Material _template;
        private readonly WeaponFx _fx;

        /// <summary>
        /// Already-known charges are replayed through OnAdded, so a view made mid-game shows them.
        /// </summary>
        public ChargeView(Transform parent, GameClient client, Material template, WeaponFx fx)
        {
            _client = client;
            _template = template;
            _fx = fx;
            _root = new GameObject("Charges").transform;
            _root.SetParent(parent, false);
            client.Projectile += OnProjectile;
            client.ProjectileEnded += OnEnded;
            client.ChargeAdded += OnAdded;
            client.ChargeRemoved += OnRemoved;
            foreach (var s in client.Charges.Values) OnAdded(s.Info);
        }

        private void OnProjectile(global::GaldaLix.Shared.ProjectileInfo info)
        {
            // A flying charge is centred, so its spin turns it about its middle. Gravity falls
            // back to 9.81 when the item has no Ranged entry.
            if (!Explosives.Is(info.Item)) return;
            var l = new Live
            {
                Projectile = info.Id, Item = info.Item,
                Pos = new Vector3(info.X, info.Y, info.Z),
                Vel = new Vector3(info.VX, info.VY, info.VZ),
                Gravity = Ranged.Get(info.Item)?.Gravity ?? 9.81f,
                Spin = Random.onUnitSphere * Random.Range(300f, 600f),
            };
            l.Go = ChargeArt.Spawn(info.Item, _root, _template, true, true, out l.Led);
            var cs = Explosives.Get(info.Item);
            // A flying copy runs the full fuse schedule, with its Age standing in for elapsed
            // time.
            l.Beeps = Explosives.Beeps(cs, cs.Fuse);
            l.Go.transform.SetPositionAndRotation(l.Pos, Random.rotation);
            _flying.Add(l);
        }

        /// <summary>
        /// The charge is snapped to where the flight ended and left there. Update drops it once its
        /// total Age passes 1.5 s; OnAdded drops it sooner if the stuck charge arrives.
        /// </summary>
        private void OnEnded(int id, float x, float y, float z)
        {
            foreach (var l in _flying)
                if (l.Projectile == id)
                {
                    l.Ended = true;
                    l.Pos = new Vector3(x, y, z);
                    l.Go.transform.position = l.Pos;
                }
        }

        private void OnAdded(ChargeInfo info)
        {
            // Duplicates, and ids the client has no state for, are ignored.
            if (_stuck.ContainsKey(info.Id)) return;
            GameClient.ChargeState chargeState;
            if (!_client.Charges.TryGetValue(info.Id, out chargeState)) return;
            // Removes the flying copy of the same throw; a Projectile of 0 matches nothing.
            for (var i = _flying.Count - 1; i >= 0; i--)
                if (info.Projectile != 0 && _flying[i].Projectile == info.Projectile)
                {
                    Object.Destroy(_flying[i].Go);
                    _flying.RemoveAt(i);
                }
            var n = new Vector3(info.NX, info.NY, info.NZ);
            // A near-zero normal falls back to up.
            if (n.sqrMagnitude < 1e-4f) n = Vector3.up;
            n.Normalize();
            var l = new Live
            {
                Id = info.Id, Item = info.Item, State = chargeState,
                Pos = new Vector3(info.X, info.Y, info.Z), Normal = n,
            };
            l.Go = ChargeArt.Spawn(info.Item, _root, _template, true, false, out l.Led);
            // Lifted slightly along the normal off the surface.
            l.Go.transform.SetPositionAndRotation(l.Pos + n * 0.004f, Lying(n, info.Spin));
            var cs = Explosives.Get(info.Item);
            l.Beeps = Explosives.Beeps(cs, info.Fuse);
            // A join mid-burn starts counting from the clock it just set
            var e = _client.ChargeElapsed(chargeState);
            while (l.NextBeep < l.Beeps.Count && l.Beeps[l.NextBeep] < e - 0.05f) l.NextBeep++;
            // A beep due up to 0.05 s before now is kept, so it can still sound on the first Tick.
            _stuck[info.Id] = l;
            // Not during catch-up: a joiner with twenty charges down wants the board, not a volley
            if (info.Elapsed < info.Fuse - 0.5f && info.Projectile != 0)
                GameAudio.ChargeLands(l.Pos);
        }

        /// <summary>Lies a charge on a surface: its spine along the surface, its back against it,
        /// at <paramref name="spin"/> about the normal.</summary>
        public static Quaternion Lying(Vector3 n, float spin)
        {
            // Turns the spin angle into a horizontal direction and lays it flat on the surface. If
            // that direction nearly vanishes, its length is under 0.2 (for example on a wall
            // facing that way), so the projected up is used, then forward. The model's long z axis
            // runs along the result, and its top faces the normal.
            var along = Vector3.ProjectOnPlane(new Vector3(Mathf.Sin(spin), 0, Mathf.Cos(spin)), n);
            if (along.sqrMagnitude < 0.04f) along = Vector3.ProjectOnPlane(Vector3.up, n);
            if (along.sqrMagnitude < 1e-4f) along = Vector3.ProjectOnPlane(Vector3.forward, n);
            return Quaternion.LookRotation(along.normalized, n);
        }

        /// <summary>
        /// The blast is timestamped here so the matching explosion fx, found by OnFx, can claim it.
        /// </summary>
        private void OnRemoved(int id, bool blast)
        {
            Live l;
            if (!_stuck.TryGetValue(id, out l)) return;
            _stuck.Remove(id);
            if (blast)
                _blasts.Add((l.Pos, l.Normal, Explosives.Get(l.Item).Scale, Time.time));
            Object.Destroy(l.Go);
        }

        /// <summary>Called before the generic fx on the same event: if a charge blew up here, it
        /// gets the charge's own burst and, shortly after, a scorch.</summary>
        public bool OnFx(FxKind kind, Vector3 at)
        {
            // Claims the newest pending blast within 1 unit, used at most once. True tells the
            // caller the effect has been handled. The scorch is due 0.5 s later.
            if (kind != FxKind.Explosion && kind != FxKind.HeavyExplosion) return false;
            for (var i = _blasts.Count - 1; i >= 0; i--)
            {
                var b = _blasts[i];
                if ((b.at - at).sqrMagnitude > 1f) continue;
                _blasts.RemoveAt(i);
                _fx.ChargeBlast(b.at, b.n, b.scale);
                _scorches.Add((b.at, b.n, b.scale, Time.time + 0.5f));
                return true;
            }
            return false;
        }

        public void Update(float dt)
        {
            // Blasts not claimed within 2 s are dropped.
            for (var i = _blasts.Count - 1; i >= 0; i--)
                if (Time.time - _blasts[i].t > 2f) _blasts.RemoveAt(i);
            for (var i = _scorches.Count - 1; i >= 0; i--)
            {
                var s = _scorches[i];
                if (Time.time < s.t) continue;
                _scorches.RemoveAt(i);
                // Gone if there is nothing to scorch on (a body the charge took with it)
                var probe = s.at + s.n * 0.15f;
                // The scorch is skipped only when the point, moved 0.05 into the surface, is still
                // over 0.05 above the terrain, and a 0.35-long cast from 0.15 out along the normal
                // finds no world geometry.
                if (s.at.y - s.n.y * 0.05f > _client.Field.Sample(s.at.x, s.at.z) + 0.05f
                    && (_client.World == null || !_client.World.Raycast(
                        probe.x, probe.y, probe.z, -s.n.x, -s.n.y, -s.n.z, 0.35f, out _, false, true)))
                    continue;
                _fx.Scorch(s.at, s.n, 1.1f * s.scale);
            }
            for (var i = _flying.Count - 1; i >= 0; i--)
            {
                var l = _flying[i];
                l.Age += dt;
                // An ended flight stays still until its age runs out.
                if (l.Ended)
                {
                    if (l.Age > 1.5f) { Object.Destroy(l.Go); _flying.RemoveAt(i); }
                }
                else
                {
                    var x = l.Pos.x;
                    var y = l.Pos.y;
                    var z = l.Pos.z;
                    var vx = l.Vel.x;
                    var vy = l.Vel.y;
                    var vz = l.Vel.z;
                    // Ranged.Step advances the copy's position and velocity under the item's
                    // gravity. The tumble is Spin degrees per second, applied about world axes.
                    Ranged.Step(ref x, ref y, ref z, ref vx, ref vy, ref vz, l.Gravity, dt);
                    l.Pos = new Vector3(x, y, z);
                    l.Vel = new Vector3(vx, vy, vz);
                    var t = l.Go.transform;
                    t.SetPositionAndRotation(l.Pos, Quaternion.Euler(l.Spin * dt) * t.rotation);
                    // A flight never ended or replaced is dropped after 9 s.
                    if (l.Age > 9f)
                    {
                        Object.Destroy(l.Go);
                        _flying.RemoveAt(i);
                        continue;
                    }
                }
                // A flying charge's clock is its own Age, and sound and fx play at its current
                // root position.
                Tick(l, l.Age, l.Go.transform.TransformPoint(Vector3.zero), dt);
            }
            foreach (var l in _stuck.Values)
                Tick(l, _client.ChargeElapsed(l.State), l.Pos, dt);
        }

        /// <summary>Beeps and LED, and for a sparking fuse its sound and sparks.</summary>
        private void Tick(Live l, float elapsed, Vector3 at, float dt)
        {
            // Beeps that fell due together, as after a long frame, sound once and are all skipped.
            if (l.NextBeep < l.Beeps.Count && l.Beeps[l.NextBeep] <= elapsed)
            {
                GameAudio.ChargeBeep(l.Item, at);
                while (l.NextBeep < l.Beeps.Count && l.Beeps[l.NextBeep] <= elapsed) l.NextBeep++;
            }
            // The material changes only when the lit state flips, and each turn-on adds a glint at
            // the LED.
            var lit = Explosives.LedOn(l.Beeps, elapsed);
            if (lit != l.LedLit && l.Led != null)
            {
                l.LedLit = lit;
                l.Led.sharedMaterial = ChargeArt.LedMaterial(lit, _template);
                if (lit)
                    _fx.ChargeGlint(l.Led.transform.position, l.Item == ItemId.BlastCharge ? 0.06f : 0.05f);
            }
            // Only items flagged with Sparks have a burning fuse.
            if (!Explosives.Get(l.Item).Sparks) return;
            var tip = l.Go.transform.TransformPoint(ChargeArt.Get(l.Item, _template).FuseTip);
            // The sound is keyed by charge id, or by the negated projectile id while still flying,
            // so a flying fuse and a stuck one with the same number don't share a key.
            GameAudio.ChargeFuse(l.Id != 0 ? l.Id : -l.Projectile, tip);
            l.SparkAcc += dt;
            // At most one spark burst per 0.05 s of frame time. Resetting to 0 drops any
            // remainder.
            if (l.SparkAcc >= 0.05f)
            {
                l.SparkAcc = 0;
                // A flying charge has no normal, so its sparks go up.
                _fx.FuseSparks(tip, l.Normal.sqrMagnitude > 0.5f ? l.Normal : Vector3.up);
            }
        }

        /// <summary>Where the first stuck charge is, if there is one.</summary>
        public bool First(out Vector3 at, out Vector3 normal, out bool ledLit)
        {
            // The first entry is whichever one Dictionary enumeration yields first; that order is
            // not guaranteed to follow the order charges were added.
            foreach (var l in _stuck.Values)
            {
                at = l.Pos;
                normal = l.Normal;
                ledLit = l.LedLit;
                return true;
            }
            at = normal = Vector3.zero;
            ledLit = false;
            return false;
        }
    }
}
