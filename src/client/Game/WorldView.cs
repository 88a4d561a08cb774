/*
 * Drives visuals that follow client game state: supply planes, signal flares and falling supply
 * crates, the own predicted arrow and bow aim point, the crossbow string, vehicle crash effects,
 * the knockdown camera pose, box lids and smelter heat gauges. The Init methods subscribe handlers
 * to client events; the Update methods then run per frame, reconciling view dictionaries against
 * the client's live collections by creating missing entries and destroying those whose ids
 * vanished. Crate rigs are shared state: BuildSupplyCrateModel creates them, OnCrateMoved marks
 * landings, and UpdateCrateViews animates and prunes them. Smoothing throughout uses 1 -
 * exp(-k*dt), so easing speed does not depend on frame rate.
 */
using System.Collections.Generic;
using GaldaLix.Shared;
using UnityEngine;
using Rendering = UnityEngine.Rendering;

namespace GaldaLix.Client
{
    public sealed partial class WorldView : MonoBehaviour
    {
        /// <summary>
        /// Parent transform for flare lights and plane models, created by InitAirdropViews;
        /// UpdateAirdropViews does nothing while it is null, so InitAirdropViews has to run before
        /// the drops can appear.
        /// </summary>
        private Transform _airRoot;

        private GaldaLix.Shared.GameClient _client;
        private Material _lit;
        private Material _sea;
        private Material _ghostMat;
        private ArtLibrary _art;
        private bool _hq;
        private DayNight _dayNight;
        private GroundMap _ground;
        private GrassField _grass;
        private Decor _decor;
        private AnimalView _animals;
        private bool _grassDirty;
        private VehicleView _vehicles;

        /// <summary>
        /// Blend from 0 (upright) to 1 (lying down) for the knockdown camera pose, eased toward its
        /// target in KnockCamera; at 0 the pose is skipped entirely.
        /// </summary>
        private float _knockView;
        private Puffs _depPuffs;
        /// <summary>
        /// The gauge materials are shared by all smelters and created lazily by the first
        /// BuildSmelter; each fill then takes its own copy of _gaugeFill so SetGauge can recolour
        /// one smelter's gauge alone.
        /// </summary>
        private Material _gaugeBack;
        private Material _gaugeFill;
        /// <summary>
        /// Full length of the heat fill in the smelter's local units; the back rail is built 0.08
        /// longer so it frames the fill at both ends.
        /// </summary>
        private const float GaugeLength = 1.6f;

        private float _idleYaw;
        private float _idlePitch;
        private static bool? _idleShots;
        private bool _idleCrouched;
        private System.Func<IdleFidgets.Fidget, bool> _idleFits;
        private InteractPlan _fpPlan;
        private InteractMotion _usedMotion;
        private int _usedTarget;
        private const int TerrainChunkCells = 50;
        private const int NodeCullsPerFrame = 150;

        private GameObject _ghost;
        private MeshFilter _ghostFilter;
        private MeshRenderer _ghostRenderer;
        private Transform _held;

        // -- First-person view model -----------------------------------
        private ViewModel _vm;
        private GameObject _heldShown;
        private WeaponView _weapons;
        private RangedView _ranged;
        private ChargeView _charges;

        public float BowDraw;
        public float ThrowRaise;
        public bool BowNocked;
        public bool BowNoArrows;
        public bool BowZoom;
        private const float FieldOfView = 68f;
        private const float AimFieldOfView = 52f;
        private const float BowZoomFieldOfView = 40f;

        private float _recoil;
        private float _bobPhase;
        private float _bobAmount;
        private float _sprintBlend;
        private float _aimBlend;
        private float _wall;
        private float _dip;
        private float _airVelY;
        private Vector3 _lastEye;
        private float _speed;
        private DebrisPool _debris;
        private NodeMarks _marks;

        private int _tokenCursor;
        private bool _ready;

        private float _camShake;

        public bool CameraOverride;
        public bool HideHeld;
        private ItemId _tpHeld;
        private RemotePlayer _selfProxy;
        public bool SwingOverrideHit;
        public bool SwingOverrideBack;

        public Vector3 CameraPos;

        private const float AnimateDistance = 45f;
        private float _hitStop;

        private MonumentView _monumentView;
        private int _cullCursor;

        private GuardView _guardView;

        private StructureBatcher _merge;
        private ShowcaseView _showcaseView;
        private TreeKit _birches;

        private Material _lockRed;
        private Material _lockGreen;
        private Material _lockDim;
        private const float DoorSwingSeconds = 0.3f;
        /// <summary>
        /// KnockCamera uses this as the rise-back span of knock progress after the 0.78 mark; since
        /// 0.78 + 0.22 = 1, the target reaches 0 exactly at progress 1.
        /// </summary>
        private const float BreakSeconds = 0.22f;

        private void InitAirdropViews()
        {
            _airRoot = new GameObject("Airdrops").transform;
            _airRoot.SetParent(transform, false);
            _client.CrateMoved += OnCrateMoved;
        }

        /// <summary>Build a supply crate's whole visual: the crate box, the
        /// chute above it and, for the placeholder art, a separate lid that
        /// swings open.</summary>
        private bool BuildSupplyCrateModel(StructVis vis, Structure s)
        {
            // Body, lid and chute are all spawned under the structure's holder, so moving the host
            // transform in UpdateCrateViews carries the whole rig.
            Transform parent = Holder(vis);
            CrateRig rig = new CrateRig();
            rig.Body = AirdropModels.Spawn(AirdropModels.Kind.Crate, parent, _lit, true);
            // Only the placeholder art needs a separate lid; its rest rotation is recorded so
            // UpdateCrateViews can ease it back when the crate closes.
            if (!AirdropModels.HasReal(AirdropModels.Kind.Crate))
            {
                rig.Lid = AirdropModels.Spawn(AirdropModels.Kind.CrateLid, parent, _lit, true);
                rig.Lid.localPosition = new Vector3(0f, 1.66f, 0f);
                rig.LidRest = rig.Lid.localRotation;
            }
            // Straps may be absent from the model, in which case Find gives null and
            // UpdateCrateViews skips the strap toggle.
            rig.Straps = rig.Body.Find("Straps");
            rig.Chute = AirdropModels.Spawn(AirdropModels.Kind.Chute, parent, _lit, _hq);
            // The chute rests 0.05 above 1.78 for the real model (1.83) and 1.6 above it for the
            // placeholder (3.38).
            rig.ChuteRest = new Vector3(0f, 1.78f + (AirdropModels.HasReal(AirdropModels.Kind.Chute) ? 0.05f : 1.6f), 0f);
            rig.Chute.localPosition = rig.ChuteRest;
            // The spawned scale is kept so collapse scaling multiplies from it and a falling crate
            // can restore it each frame.
            rig.ChuteScale = rig.Chute.localScale;
            bool falling = Airdrops.Falling(s);
            rig.Chute.gameObject.SetActive(falling);
            rig.Landed = !falling; // record loaded in a landed state: no fall cue
            // Seeding the sway phase from the id puts crates out of step, e.g. id 10 starts at
            // 3.7.
            rig.Sway = s.Id * 0.37f;
            // Keyed by structure id so OnCrateMoved and UpdateCrateViews can find the rig from the
            // crate or structure id.
            _crateRigs[s.Id] = rig;
            return true;
        }

        /// <summary>A crate touching down: the chute starts collapsing to a
        /// random side, dust rises and the landing thud plays.</summary>
        private void OnCrateMoved(ClientCrate c, bool landedNow)
        {
            CrateRig rig;
            // Moves that are not a touchdown, and crates without a built rig, are ignored.
            if (!landedNow || !_crateRigs.TryGetValue(c.Id, out rig))
                return;
            rig.Landed = true;
            // Zero starts the collapse timer; UpdateCrateViews hides a chute outright while
            // Collapse is negative, so this reset is what enables the sag animation.
            rig.Collapse = 0f;
            // Radial so every chute leans a different way.
            Vector3 dir = new Vector3(
                UnityEngine.Random.Range(-1f, 1f), 0f,
                UnityEngine.Random.Range(-1f, 1f));
            // A random vector shorter than 0.1 would normalise unreliably, so +X is used instead.
            rig.CollapseDir = dir.sqrMagnitude > 0.01f ? dir.normalized : Vector3.right;
            Vector3 p = new Vector3(c.Pos.X, c.Pos.Y, c.Pos.Z);
            _weapons.Fx.CrateDust(p, 1.95f);
            GameAudio.I?.Play("crate_land", p, 1f, 260f, SoundCat.Build, 1f, 0.05f, 0f, false, 2f, null, false);
        }

        /// <summary>Each drop every frame: a flare's burning body and its
        /// light, a plane's flight along its path, a crate's fall,
        /// landing and smoke column.</summary>
        private void UpdateAirdropViews(float dt)
        {
            if (_airRoot == null) return;
            UpdateFlareViews(dt);
            UpdatePlaneViews(dt);
            UpdateCrateViews(dt);
        }

        private void UpdateFlareViews(float dt)
        {
            // Ids are gathered first and removed after, because removing from a Dictionary while
            // enumerating it throws.
            _airGone.Clear();
            foreach (KeyValuePair<int, FlareVis> kv in _flareVis)
                if (!_client.FlaresInAir.ContainsKey(kv.Key))
                    _airGone.Add(kv.Key);
            foreach (int id in _airGone) { Destroy(_flareVis[id].Go); _flareVis.Remove(id); }
            foreach (ClientFlare f in _client.FlaresInAir.Values)
            {
                FlareVis v;
                if (!_flareVis.TryGetValue(f.Id, out v))
                {
                    GameObject go = new GameObject("Flare " + f.Id);
                    go.transform.SetParent(_airRoot, false);
                    // A reddish point light of 70 u range without shadows; its intensity is
                    // rewritten every frame below.
                    Light light = go.AddComponent<Light>();
                    light.type = LightType.Point;
                    light.color = new Color(1f, 0.28f, 0.16f);
                    light.range = 70f;
                    light.intensity = 5f;
                    light.shadows = LightShadows.None;
                    v = new FlareVis { Go = go, L = light };
                    _flareVis[f.Id] = v;
                    // No delta on the first frame.
                    Vec3 p0 = _client.FlareAt(f);
                    v.Last = new Vector3(p0.X, p0.Y, p0.Z);
                }
                Vec3 p = _client.FlareAt(f);
                Vector3 pos = new Vector3(p.X, p.Y, p.Z);
                // Finite difference of the path gives the flare's velocity.
                Vector3 vel = dt > 0.0001f ? (pos - v.Last) / dt : Vector3.zero;
                v.Last = pos;
                v.Go.transform.position = pos;
                float elapsed = (float)(_client.Clock - f.Born);
                // The light fades over the last 1.2 s of the burn: with Burn 30 and 29.4 s
                // elapsed, lit is 0.6 / 1.2 = 0.5; earlier it clamps to 1 and after the burn to 0.
                float lit = Mathf.Clamp01((f.Burn - elapsed) / 1.2f);
                float flick = Mathf.PerlinNoise(Time.time * 9f, f.Id * 0.7f);
                // Perlin flicker swings intensity between roughly 4 and 7 before the fade factor.
                v.L.intensity = (4f + 3f * flick) * lit;
                if (lit > 0.02f)
                    _weapons.Fx.FlareBurn(pos, vel, dt, flick);
                // Flares, planes and smoke add 5 << 40, 3 << 40 and 4 << 40 to their ids, so
                // looping sounds of different kinds never share a Keep key; volume follows the
                // fade.
                GameAudio.I?.Keep((long)f.Id + (5L << 40), "flare_burn", pos,
                    0.7f * lit, 1f, 90f);
            }
        }

        private void UpdatePlaneViews(float dt)
        {
            // The same scratch list as the flare pass is reused, hence the Clear.
            _airGone.Clear();
            foreach (KeyValuePair<int, PlaneVis> kv in _planeVis)
                if (!_client.Planes.ContainsKey(kv.Key))
                    _airGone.Add(kv.Key);
            foreach (int id in _airGone) { Destroy(_planeVis[id].T.gameObject); _planeVis.Remove(id); }

            // The camera position feeds the Doppler estimate; without a camera the origin stands
            // in.
            Vector3 camPos = Cam != null ? Cam.transform.position : Vector3.zero;
            foreach (ClientPlane p in _client.Planes.Values)
            {
                PlaneVis v;
                if (!_planeVis.TryGetValue(p.Id, out v))
                {
                    Transform t = new GameObject("Supply plane " + p.Id).transform;
                    t.SetParent(_airRoot, false);
                    AirdropModels.Spawn(AirdropModels.Kind.Plane, t, _lit, _hq);
                    v = new PlaneVis { T = t };
                    _planeVis[p.Id] = v;
                }
                Vec3 pos = _client.PlaneAt(p);
                Vector3 at = new Vector3(pos.X, pos.Y, pos.Z);
                // Nose along the path, a slow bob and idle roll on top.
                Vector3 dir = new Vector3(p.Path.DirX, 0f, p.Path.DirZ);
                // Seconds since the plane's run began on the client clock, driving the bob, roll
                // and fade.
                float a = (float)(_client.Clock - p.Start);
                // A bob of ±0.6 u at 0.7 rad/s and a roll of ±2° at 0.45 rad/s are layered on the
                // path pose.
                v.T.SetPositionAndRotation(at + Vector3.up * (Mathf.Sin(a * 0.7f) * 0.6f),
                    Quaternion.LookRotation(dir, Vector3.up) *
                    Quaternion.Euler(0f, 0f, Mathf.Sin(a * 0.45f) * 2f));
                // Doppler: pitch from the approach speed against the speed of sound.
                Vector3 toC = camPos - at;
                // Closing speed: the plane's velocity projected on the direction to the camera,
                // positive when approaching; within 1 u it is taken as 0 rather than normalising a
                // tiny vector.
                float vr = toC.sqrMagnitude > 1f
                    ? Vector3.Dot(dir * p.Path.Speed, toC.normalized) : 0f;
                // Pitch is 343 / (343 - vr) with the denominator floored at 200 and the result
                // clamped to 0.85–1.18; vr 50 gives 343 / 293 ≈ 1.17, vr -60 gives 343 / 403 ≈
                // 0.85.
                float dop = Mathf.Clamp(343f / Mathf.Max(200f, 343f - vr), 0.85f, 1.18f);
                // Fade the loop in over the first/last seconds of the run.
                float gain = Mathf.Clamp01(Mathf.Min(a, p.Path.Duration - a) / 3f);
                GameAudio.I?.Keep((long)p.Id + (3L << 40), "plane_loop", at,
                    1f * gain, dop, 1600f);
                v.Last = at;
            }
        }

        private void UpdateCrateViews(float dt)
        {
            // Rigs whose body object was destroyed, or whose structure left the client's set, are
            // queued and removed after the loop.
            _airGone.Clear();
            foreach (KeyValuePair<int, CrateRig> kv in _crateRigs)
            {
                Structure s;
                if (kv.Value.Body == null || !_client.Structures.All.TryGetValue(kv.Key, out s))
                { _airGone.Add(kv.Key); continue; }
                CrateRig rig = kv.Value;
                GameObject host = StructureObject(kv.Key);
                // A missing host skips this frame but keeps the rig for later.
                if (host == null) continue;
                Vector3 target = new Vector3(s.X, s.Y, s.Z);
                // A crate counts as falling only while the structure says so and no landing has
                // been seen, so a landed crate stops easing even if the fall state lags.
                bool falling = Airdrops.Falling(s) && !rig.Landed;
                // The first shown position snaps to the target so a new crate does not glide in
                // from the origin.
                if (!rig.Placed) { rig.Shown = target; rig.Placed = true; }
                // At 60 fps (dt ≈ 0.0167) each frame closes about 15% of the gap to the server
                // position; once down it snaps.
                rig.Shown = falling
                    ? Vector3.Lerp(rig.Shown, target, 1f - Mathf.Exp(-10f * dt))
                    : target;
                host.transform.position = rig.Shown;
                // The wrapper rides the fall: a slow sinusoidal sway in the
                // air, level once down.
                Transform body = rig.Body.parent;
                if (falling)
                {
                    rig.Sway += dt;
                    body.localRotation = Quaternion.Euler(
                        Mathf.Sin(rig.Sway * 1.1f) * 4f, 0f, Mathf.Cos(rig.Sway * 0.8f) * 3f);
                    // A chute hidden earlier is shown again if the crate is reported falling
                    // again.
                    if (!rig.Chute.gameObject.activeSelf)
                        rig.Chute.gameObject.SetActive(true);
                    rig.Chute.localPosition = rig.ChuteRest;
                    rig.Chute.localScale = rig.ChuteScale;
                }
                else
                {
                    // Once down, the sway eases back to level.
                    body.localRotation = Quaternion.Slerp(
                        body.localRotation, Quaternion.identity, 1f - Mathf.Exp(-8f * dt));
                    if (rig.Collapse < 0f)
                    {
                        rig.Chute.gameObject.SetActive(false);
                    }
                    else if (rig.Chute.gameObject.activeSelf)
                    {
                        // The chute lets go: it sags aside and flattens over
                        // a few seconds, then is hidden.
                        rig.Collapse += dt;
                        // Smoothstep over 2.5 s: at Collapse 1.25, t is 0.5 and e is 0.5.
                        float t = Mathf.Clamp01(rig.Collapse / 2.5f);
                        float e = t * t * (3f - 2f * t);
                        // Crate-local rig, parent-local direction.
                        Vector3 dir = Quaternion.Inverse(host.transform.rotation) * rig.CollapseDir;
                        // The chute slides to 4.4 u along the collapse direction and 0.75 below
                        // the crate's origin.
                        rig.Chute.localPosition = Vector3.Lerp(
                            rig.ChuteRest, dir * 4.4f + Vector3.up * -0.75f, e);
                        // It flattens to 8% of its height and spreads 25% wider, tipping toward
                        // the same direction.
                        rig.Chute.localScale = Vector3.Scale(rig.ChuteScale,
                            new Vector3(1f + 0.25f * e,
                                Mathf.Lerp(1f, 0.08f, e),
                                1f + 0.25f * e));
                        rig.Chute.localRotation = Quaternion.Slerp(
                            Quaternion.identity,
                            Quaternion.FromToRotation(Vector3.up, Vector3.up + dir * 0.6f), e);
                        // The flattened chute lies on the ground from 2.5 s until it is hidden
                        // after 9 s.
                        if (rig.Collapse > 9f) rig.Chute.gameObject.SetActive(false);
                    }
                }
                // Straps show only while the crate is closed; SetActive is called only when the
                // current state is wrong.
                if (rig.Straps != null && rig.Straps.gameObject.activeSelf == s.Open)
                    rig.Straps.gameObject.SetActive(!s.Open);
                if (rig.Lid != null)
                {
                    // Opening swings the lid 104° about z and slides it to its open spot; closing
                    // snaps the position back while the rotation eases home.
                    Quaternion lidTo = s.Open ? Quaternion.Euler(0f, 0f, 104f) : rig.LidRest;
                    rig.Lid.localRotation = Quaternion.Slerp(
                        rig.Lid.localRotation, lidTo, 1f - Mathf.Exp(-6f * dt));
                    rig.Lid.localPosition = s.Open
                        ? Vector3.Lerp(rig.Lid.localPosition, new Vector3(1.075f, 1.53f, 0f), 1f - Mathf.Exp(-6f * dt))
                        : new Vector3(0f, 1.66f, 0f);
                }
                if (Airdrops.Smoking(s) && !falling)
                {
                    // Full smoke until the timer's last seconds, then it tapers out.
                    float left = _client.SmokeLeft(s.Id);
                    // Density tapers over the last 25 s: 10 s left gives 0.4; a value of 0 or
                    // below gives full density.
                    float dens = left > 0 ? Mathf.Clamp01(left / 25f) : 1f;
                    // Smoke and hiss come from 1.93 u above the shown crate position.
                    Vector3 topp = rig.Shown + Vector3.up * 1.93f;
                    _weapons.Fx.SignalSmoke(topp, dt, dens, SmokeWind);
                    GameAudio.I?.Keep((long)s.Id + (4L << 40), "smoke_hiss", topp, 0.65f * dens, 1f, 50f);
                }
            }
            foreach (int id in _airGone)
                _crateRigs.Remove(id);
        }

        public ViewModel ViewModelArms { get { return _vm; } }

        /// <summary>Spawns the own arrow locally the instant the shot is
        /// sent, launched from the motor's eye along the aim angles.</summary>
        public void PredictOwnShot(ItemId launcher, float speed, float yaw, float pitch)
        {
            if (_ranged == null || _client == null) return;
            GaldaLix.Shared.Aim.Direction(yaw, pitch, out float fx, out float fy, out float fz);
            MotorState m = _client.Motor;
            // The eye comes from the motor state rather than the camera, so the predicted arrow
            // starts where the motor's eye is.
            Vector3 eye = new Vector3(m.X, m.Y + PlayerMotor.EyeHeight(in m), m.Z);
            // The launch velocity is the aim direction scaled by the given speed.
            _ranged.PredictOwn(launcher, eye, new Vector3(fx, fy, fz) * speed);
        }

        /// <summary>The latest own arrow's animal stop, 0 when there is no
        /// ranged view.</summary>
        public int LastArrowAnimalStop { get { return _ranged == null ? 0 : _ranged.LastAnimalStop; } }

        /// <summary>The aim point — eye ray to the nearest solid within
        /// 120 u, else 120 u out.</summary>
        private const float BowAimFar = 120f;

        /// <summary>
        /// Returns false with no camera; a hit distance is floored at 1.5 so a surface right at the
        /// eye does not pull the aim point into it.
        /// </summary>
        private bool BowAimPoint(out Vector3 at)
        {
            at = default(Vector3);
            if (Cam == null) return false;
            Vector3 o = Cam.transform.position;
            Vector3 d = Cam.transform.forward;
            float far = BowAimFar;
            RayHit hit;
            if (_client != null && _client.World != null
                && _client.World.Raycast(o.x, o.y, o.z, d.x, d.y, d.z,
                                         BowAimFar, out hit, false, false))
                far = Mathf.Max(1.5f, hit.Distance);
            at = o + d * far;
            return true;
        }

        /// <summary>The crossbow's string: drawn to the left fingers in the
        /// middle of a reload, snapped while the slide is hidden, at rest
        /// otherwise.</summary>
        private void CrossbowPull()
        {
            // Nothing is drawn unless a weapon is active with a gun root.
            Transform gun = _weapons.Active ? _weapons.GunRoot : null;
            if (gun == null) return;
            // Reload progress, or -1 when not reloading so the Pulled window can never match.
            float cock = _weapons.Reloading
                ? _weapons.ReloadProgress
                : -1f;
            bool left = _vm.LeftFingers(out Vector3 lp);
            bool right = _vm.RightFingers(out Vector3 rp);
            Transform slide = gun.Find("Slide");
            // Pulled between 18% and 47% of a reload when the left fingers are found, e.g. at 0.3;
            // otherwise Slack when a Slide child exists and is hidden; otherwise Spanned.
            CrossbowParts.StringState state =
                cock >= 0.18f && cock < 0.47f && left ? CrossbowParts.StringState.Pulled :
                slide != null && !slide.gameObject.activeSelf
                    ? CrossbowParts.StringState.Slack
                    : CrossbowParts.StringState.Spanned;
            // The right-hand point is passed only when the right fingers were found.
            CrossbowParts.String(gun, state, lp, right ? (Vector3?)rp : null);
        }

        private void InitCrashes()
        {
            _client.VehicleCrashed += OnVehicleCrash;
            _client.KnockedDown += OnKnockedDown;
        }

        /// <summary>Every crash's sparks, body reaction and sound, plus a
        /// camera shake unless the crash was the local player's own.</summary>
        private void OnVehicleCrash(VehicleCrash c)
        {
            Vector3 pos = new Vector3(c.Point.X, c.Point.Y, c.Point.Z);
            // The normal is flattened to the horizontal plane, so sparks and tangent ignore
            // vertical tilt.
            Vector3 normal = new Vector3(c.Normal.X, 0f, c.Normal.Z);
            // Crash size 0–1: strength 4 gives 0.4, strength 10 or more gives 1.
            float big = Mathf.Clamp01(c.Strength / 10f);

            Vector3 tangent = Vector3.zero;
            ClientVehicle cv;
            if (_client.Vehicles.TryGetValue(c.VehicleId, out cv))
            {
                Vector3 vel = new Vector3(cv.State.Vel.X, 0f, cv.State.Vel.Z);
                // The vehicle's sliding velocity along the surface (its part across the normal
                // removed), scaled to 0.12, steers the sparks.
                tangent = (vel - Vector3.Dot(vel, normal) * normal) * 0.12f;
            }
            // Sparks only within 90 u of the camera.
            if (FxSparks && Vector3.Distance(Cam.transform.position, pos) < 90f)
            {
                _weapons.Fx.CrashSparks(pos, normal, tangent, c.Strength);
            }

            if (FxBody)
                _vehicles.OnCrash(in c);

            if (FxSound && GameAudio.I != null)
            {
                // Other audio is ducked harder for bigger crashes, from 0.85 down to 0.55.
                GameAudio.I.Duck(Mathf.Lerp(0.85f, 0.55f, big), 0.25f);
                // Above size 0.6 the heavy clip plays; pitch drops from 1.05 to 0.9 as size grows.
                GameAudio.I.Play(big > 0.6f ? "crash_heavy" : "crash", pos,
                    0.45f + 0.55f * big, 110f, SoundCat.Vehicle,
                    Mathf.Lerp(1.05f, 0.9f, big), 0.05f, 0f, false, 1.8f, "crash", false);
                // A second impact layer is added above size 0.35.
                if (big > 0.35f)
                {
                    // Metallic thud over the shattering; vehicle into vehicle is metal on metal.
                    GameAudio.I.Play(c.IntoVehicle ? "melee_metal" : "melee_stone", pos,
                        0.4f + 0.4f * big, 60f, SoundCat.None,
                        0.8f, 0.1f, 0.03f, false, 1f, "crash into", false);
                }
            }

            // No self-shake for a hit you delivered yourself.
            if (!c.Mine)
                ShakeCamera(pos.x, pos.y, pos.z, 0.25f + 0.5f * big, 14f);
        }

        private void OnKnockedDown(bool animal, int id, float dx, float dz, float seconds)
        {
            // Animal knockdowns and those of other players leave the camera alone.
            if (animal) return;
            if (id == _client.MyId)
            {
                // The shake is raised to at least 0.9, never lowered.
                _camShake = Mathf.Max(_camShake, 0.9f);
                // The knockback's direction decides the side the view tilts
                // toward: into the view's right is a drop to the right.
                Vector3 right = Quaternion.Euler(0f, _client.Yaw, 0f) * Vector3.right;
                _knockSide = Vector3.Dot(new Vector3(dx, 0f, dz), right) >= 0f ? 1f : -1f;
                if (GameAudio.I != null)
                    GameAudio.I.Play("melee_flesh", null, 0.8f, 1f, SoundCat.None,
                        0.85f, 0.06f, 0f, false, 1f, "knocked down", false);
            }
        }

        private void KnockCamera(float dt, ref Vector3 eye, ref Quaternion rot)
        {
            // Fully down until 78% of the knockdown, then back up by its end.
            float target = 0f;
            // No knockdown pose while seated in a vehicle.
            if (_client.Knocked && !_client.InVehicle)
            {
                float t = _client.KnockProgress;
                target = t < 0.78f ? 1f : 1f - (t - 0.78f) / BreakSeconds;
            }
            // The view drops at 6 per second (about 0.17 s to fully down) and recovers at 2.8 per
            // second.
            _knockView = Mathf.MoveTowards(_knockView, target, dt * (target > _knockView ? 6f : 2.8f));
            if (_knockView <= 0f) return;

            // Smoothstep eases the pose in and out of its ends.
            float e = Mathf.SmoothStep(0f, 1f, _knockView);
            eye.y -= Mathf.Max(0f, _eyeHeight - 0.32f) * e; // the cheek meets the grass
            // The view pitches down up to 14° and rolls up to 34° toward the knock side.
            rot = rot * Quaternion.Euler(-14f * e, 0f, -_knockSide * 34f * e);
        }

        /// <summary>The vehicle dust puffs, created on first use.</summary>
        private Puffs DepPuffs
        {
            get { return _depPuffs ?? (_depPuffs = new Puffs(transform, VehicleArt.Get(_art).Puff, 90)); }
        }

        /// <summary>Tracks the hinged lid of a box so it can swing with the
        /// box's open state.</summary>
        private void RegisterLid(StructVis vis, Structure s)
        {
            // The old entry is dropped first, so a rebuilt structure or one that is no longer a
            // box leaves no stale lid.
            _lids.Remove(s.Id);
            // && binds tighter than ||: this returns when the kind is neither box kind, or when
            // there are no models.
            if (s.Kind != StructureKind.Box && s.Kind != StructureKind.LargeBox || vis.Models == null) return;
            Transform hinge = vis.Models.transform.Find("LidHinge");
            if (hinge == null) return;
            // The lid starts at its current open state and SetLid poses it at once, so a loaded
            // box does not swing on appearance.
            _lids[s.Id] = new LidVis { S = s, Pivot = hinge, Kind = s.Kind, T = s.Open ? 1f : 0f };
            PropModels.SetLid(hinge, s.Kind, s.Open ? 1f : 0f);
        }

        /// <summary>The smelter prop with its mouth glow and a heat gauge:
        /// a dark back rail and a fill that grows and brightens with heat.</summary>
        private bool BuildSmelter(StructVis vis, Structure s)
        {
            // When the prop cannot be built, nothing else is created and false is returned.
            if (!PropModels.Build(Holder(vis), s.Kind, _art)) return false;
            Transform root = Holder(vis);

            GameObject glowGo = new GameObject("SmelterGlow");
            glowGo.transform.SetParent(root, false);
            glowGo.transform.localPosition = SmelterMouth;
            Light glow = glowGo.AddComponent<Light>();
            glow.type = LightType.Point;
            glow.color = new Color(0.35f, 0.6f, 1f);
            glow.range = 9f;
            // The glow starts dark; nothing here raises it.
            glow.intensity = 0f;
            glow.shadows = LightShadows.None;

            if (_gaugeBack == null)
            {
                _gaugeBack = LockMaterial(new Color(0.05f, 0.05f, 0.06f));
                _gaugeFill = LockMaterial(new Color(0.3f, 0.65f, 1f));
            }

            GameObject back = GameObject.CreatePrimitive(PrimitiveType.Cube);
            back.name = "HeatGauge";
            // The gauge cubes lose their colliders, so only the prop itself collides.
            Destroy(back.GetComponent<Collider>());
            back.transform.SetParent(root, false);
            back.transform.localPosition = SmelterGauge;
            back.transform.localScale = new Vector3(GaugeLength + 0.08f, 0.14f, 0.05f);
            Renderer backR = back.GetComponent<Renderer>();
            backR.sharedMaterial = _gaugeBack;
            backR.shadowCastingMode = Rendering.ShadowCastingMode.Off;

            GameObject fill = GameObject.CreatePrimitive(PrimitiveType.Cube);
            fill.name = "HeatFill";
            Destroy(fill.GetComponent<Collider>());
            fill.transform.SetParent(root, false);
            Renderer fillR = fill.GetComponent<Renderer>();
            // Each smelter gets its own fill material instance so recolouring one gauge leaves the
            // rest untouched.
            fillR.sharedMaterial = new Material(_gaugeFill);
            fillR.shadowCastingMode = Rendering.ShadowCastingMode.Off;

            _smelterVis[s.Id] = new SmelterVis
            {
                S = s, Root = root, Glow = glow, Fill = fill.transform,
                FillR = fillR, Back = backR, LastHeat = s.Lock
            };
            // The gauge starts empty and hidden.
            SetGauge(_smelterVis[s.Id], 0f);
            return true;
        }

        /// <summary>Heat gauge: the fill grows from the rail's left end,
        /// blue at low heat, near white when full.</summary>
        private void SetGauge(SmelterVis v, float k)
        {
            k = Mathf.Clamp01(k);
            // The length floor keeps the scale from reaching zero.
            float len = Mathf.Max(0.001f, GaugeLength * k);
            // The fill is anchored at the rail's left end: at k 0.5, len is 0.8 and its centre
            // sits 0.4 left of the gauge centre, 0.02 forward of the rail.
            v.Fill.localPosition = SmelterGauge + new Vector3(-GaugeLength / 2f + len / 2f, 0f, 0.02f);
            v.Fill.localScale = new Vector3(len, 0.09f, 0.04f);
            // Below 0.5% the fill is hidden rather than shown as a sliver.
            v.Fill.gameObject.SetActive(k > 0.005f);
            // Squaring k keeps the colour blue longer: at k 0.5 it is only a quarter of the way to
            // white.
            Color c = Color.Lerp(new Color(0.25f, 0.55f, 1f), new Color(0.9f, 0.95f, 1f), k * k);
            Material m = v.FillR.sharedMaterial;
            // Each colour is set only if the shader has that property.
            if (m.HasProperty("_BaseColor"))
                m.SetColor("_BaseColor", c);
            if (m.HasProperty("_EmissionColor"))
                m.SetColor("_EmissionColor", c * (1.6f + 1.4f * k));
        }

        private Material _galvanised, _chipWood, _chipStone;
        private Material _chipMetal, _chipSulfur, _chipLeaf;
        private const int MaxBlobs = 40;

        private bool _wallSidesDirty;
        private bool _roofsDirty;

        private float _swingRange;
        private SwingStyle _swingStyle;
        private ItemId _swingItem;
        private bool _swingStrikes, _swingStruck;
        private bool _swingConnected;
        private bool _swingBack;
        private float _meleeKickAmp, _meleeRoll;

        private float _thud;

        private const float LayerSettleSeconds = 0.35f;

        private const float SpotShowDistance = 9f;

        private const float ShakeSeconds = 0.35f;

        private bool _ownShotFlash;

        private float _swimBlend, _swimPhase;
        private float _lastFeetY;
        private float _stepSmooth;

        public const float SwimEyeDrop = 0.14f;
    }
}
