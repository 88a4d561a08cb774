/*
 * Drives a first-person gun parented to the camera, shown for whichever weapon the player holds.
 * Each frame, Update does several things in order. It holsters or swaps the gun when the item or
 * slot changes and advances the reload, bolt-cycle and rack timers. It builds a pose from hip and
 * aim targets, sway, bob, recoil, draw and holster through GunPose.Compose, then layers on idle
 * fidgets, the active clip's tilt and offset, and the eye-clearance push. Fire and DryFire run per
 * trigger pull: they predict the magazine count, feed the view kick and the pending camera aim
 * that TakeAimKick pays out, and spawn flashes, casings and tracers. A ReloadClip, driven by
 * reload progress, a bolt cycle or a rack pull, is sampled by PlayClip to move slide, cover,
 * magazine and both hand targets. Spawned guns are cached per item, and OnFx replays server
 * effects for other shooters.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using GaldaLix.Shared;

namespace GaldaLix.Client
{
    /// <summary>First-person weapon, parented to the camera. One gun is live at a time, switched on item change. Aim and
    ///  everything else comes from WeaponModels.Rigs.</summary>
    public sealed class WeaponView
    {
        /// <summary>
        /// Multiplies the root's scale, the muzzle flash size, the casing speed and the casing
        /// size; at 1 it leaves all of them unchanged.
        /// </summary>
        private const float ViewScale = 1f;

        /// <summary>Time-response constant for the holster pull-down.</summary>
        public const float HolsterTime = 0.16f;

        /// <summary>
        /// Share of a burst's summed climb that is pulled back once firing stops; with 4 degrees of
        /// climb, 2.2 are returned gradually through _pendingAim.
        /// </summary>
        public const float RecoilRecovery = 0.55f;
        /// <summary>
        /// _equip rises by dt * 2.8, so a draw from 0 to 1 takes about 0.36 s; the empty-hands
        /// start at -HolsterTime * EquipRate = -0.448 adds another 0.16 s before the gun rises.
        /// </summary>
        private const float EquipRate = 2.8f;

        // — draw —

        private readonly Dictionary<ItemId, Gun> _guns = new();
        /// <summary>
        /// Starts at ItemId.Count, which no real selection matches, so the first Update counts as a
        /// change; HideGun resets it to Count for the same reason.
        /// </summary>
        private ItemId _item = ItemId.Count;
        /// <summary>
        /// -1 matches no slot, so the first selected slot always counts as a change.
        /// </summary>
        private int _slot = -1;
        /// <summary>
        /// _equip is draw progress: negative while the draw waits, 1 when fully up. _holster is -1
        /// when idle, otherwise seconds since the holster began.
        /// </summary>
        private float _equip = 1, _holster = -1;
        /// <summary>
        /// The fidget player is built lazily for the current gun; _idleOn records that it posed the
        /// gun this frame, so Release runs once when the fidget stops.
        /// </summary>
        private GunFidgetPlayer _idle; private bool _idleOn;

        /// <summary>
        /// Rack pull state, and the clip it lends to the hands while it runs; CancelRack and
        /// HideGun clear both together.
        /// </summary>
        private RackState _rack;
        private ReloadClip _rackClip;

        private readonly Camera _cam;
        private readonly GameClient _client;
        private readonly Transform _root;
        private readonly Material _template;
        private readonly bool _hq;
        private Gun _cur;

        // — aim & sway —

        private float _aim, _sprint, _crouch;
        private readonly ViewRecoil _kick = new();
        /// <summary>
        /// _slide is slide travel from 0 to 1. _cycleShot is the time since the last slide kick and
        /// starts at 10 s, so the slide curve begins past its end and rests at 0.
        /// </summary>
        private float _slide, _cycleShot = 10f, _cycleShotDur = 0.1f;
        /// <summary>
        /// These springs are stepped once per Update and read into GunPoseInput as sway, bob and
        /// landing impulse.
        /// </summary>
        private LookSway _look;
        private Gait _gait;
        private BodyImpulse _impulse;
        /// <summary>
        /// _bodyX/_bodyZ hold last frame's render position for the strafe estimate; _hasBody stays
        /// false until one frame has stored them, so the first frame yields no false speed.
        /// </summary>
        private float _strafe, _bodyX, _bodyZ; private bool _hasBody;

        // — reload —

        private ItemId _seen;
        /// <summary>
        /// True while the slide is locked back on an empty magazine; it overrides the slide curve
        /// until a reload or clip releases it.
        /// </summary>
        private bool _slideHeld;
        private bool _reloadFromEmpty;
        /// <summary>
        /// The clip currently posing parts and hands: a reload, a bolt cycle or a rack; null when
        /// the gun is at rest.
        /// </summary>
        private ReloadClip _clip;
        /// <summary>
        /// Clip time seen on the previous PlayClip, used to fire the magazine drop exactly once
        /// when t crosses DropAt.
        /// </summary>
        private float _clipPrevT;
        /// <summary>
        /// Reload time in seconds, -1 when not reloading; _reloadDur is at least 0.3 s.
        /// </summary>
        private float _reloadT = -1f, _reloadDur = 1f;
        /// <summary>
        /// Normalised bolt-cycle or rack time from 0 to 1, -1 when none runs.
        /// </summary>
        private float _cycleT = -1f, _cycleDur = 1f;
        /// <summary>
        /// Starts at -10 s so the burst, idle and trigger-pull checks treat the last shot as long
        /// past; TriggerPull is 1 for 0.15 s after a shot and then falls to 0 by 0.35 s.
        /// </summary>
        private float _lastShot = -10f;

        // — recoil —

        private int _burst;
        /// <summary>
        /// Camera climb and drift not yet handed out; Fire adds to it, recovery subtracts from x,
        /// TakeAimKick drains it.
        /// </summary>
        private Vector2 _pendingAim;
        /// <summary>
        /// Climb summed over the current burst, turned into _recoverLeft once firing pauses.
        /// </summary>
        private float _burstClimb;
        /// <summary>
        /// Recovery still to be returned to the camera; set to 0 on each shot so recovery never
        /// pulls against fresh climb.
        /// </summary>
        private float _recoverLeft;

        /// <summary>
        /// Set by the caller; lowers the gun while aim and reload are both off.
        /// </summary>
        public bool SprintHeld;
        /// <summary>
        /// Set by the caller and passed straight through as GunPoseInput.Wall.
        /// </summary>
        public float WallBlock;
        /// <summary>
        /// Damped pull-back reported by the view model's reach test; held at its value while a
        /// reload or clip plays.
        /// </summary>
        private float _reachPull;
        /// <summary>
        /// Invoked by Fire when no gun is shown, so the caller can play a third-person shot
        /// instead.
        /// </summary>
        public Action ThirdPersonShot;

        /// <summary>
        /// Per-slot predicted magazine count; Mag keeps it against the server's count.
        /// </summary>
        private readonly Dictionary<int, int> _predMag = new();
        /// <summary>
        /// The server count last seen per slot, used to tell a rising server count from a falling
        /// one.
        /// </summary>
        private readonly Dictionary<int, int> _lastServerMag = new();
        /// <summary>
        /// Which item each slot held when its prediction was made; a different item resets the
        /// prediction.
        /// </summary>
        private readonly Dictionary<int, ItemId> _magItem = new();
        /// <summary>
        /// Magazines currently falling after a drop, moved and aged by UpdateDropped.
        /// </summary>
        private readonly List<Dropped> _dropped = new();
        /// <summary>
        /// Per-shooter shot counters, keyed by player id, that decide which rounds draw tracers.
        /// </summary>
        private readonly Dictionary<int, int> _rounds = new();
        /// <summary>
        /// Belt rounds currently shown on a belt-fed gun.
        /// </summary>
        private int _beltShown = int.MaxValue;

        /// <summary>What the crosshair marker and the hit feedback are read from.</summary>
        public readonly CombatFeedback Feedback;
        /// <summary>
        /// Built in the constructor from the same parent, camera, client, material and quality flag
        /// as the view.
        /// </summary>
        public readonly WeaponFx Fx;

        public bool Racking => _rack.Pending;
        public float RackProgress => _rack.Progress;
        /// <summary>
        /// Called on each equip with the starting _equip, so the pull is timed after the draw
        /// lands.
        /// </summary>
        private void BeginRack(ItemId item, float equipNow)
        {
            CancelRack();
            // The pull waits for the swing to land.
            var wait = Mathf.Max(0f, (0.85f - equipNow) / EquipRate);
            _rack.Begin(item, wait);
            // The clip is built only when the rack is pending and a gun exists; StepRack builds it
            // later if it is still null once the pull runs.
            _rackClip = _rack.Pending && _cur != null ? ReloadClip.Rack(_cur.M.Rig, item) : null;
        }
        private void CancelRack()
        {
            // Only clears _clip when the rack's own clip is the one playing, so cancelling never
            // cuts a reload or bolt-cycle clip.
            bool wasDriving = _rack.Running && _clip != null && ReferenceEquals(_clip, _rackClip);
            _rack.Cancel();
            if (wasDriving) { _clip = null; _cycleT = -1f; }
            _rackClip = null;
        }
        /// <summary>Runs the pull and lends its clip to the hands. Reloading or aiming cancels it outright.</summary>
        private void StepRack(float dt, bool aiming, bool reloading)
        {
            if (!_rack.Pending) return;
            // Any of these ends the rack outright rather than pausing it: reloading, aiming, no
            // gun, a different gun in hand, or a frozen reload.
            if (reloading || aiming || _cur == null || _cur.Item != _rack.Item || ReloadFreeze >= 0f) { CancelRack(); return; }
            // When Step reports true, the rack sound is played for that item.
            if (_rack.Step(dt)) GameAudio.Rack(_rack.Item, null, true);
            if (_rack.Running)
            {
                if (_rackClip == null) _rackClip = ReloadClip.Rack(_cur.M.Rig, _rack.Item);
                _clip = _rackClip;
                // Overwrites the _cycleT that Update advanced this frame, so the clip follows the
                // rack's own progress rather than _cycleDur.
                _cycleT = _rack.Progress;
            }
            else if (!_rack.Pending && ReferenceEquals(_clip, _rackClip) && _clip != null)
            {
                _clip = null; _cycleT = -1f; _rackClip = null;   // done: the gun returns to rest
            }
        }

        /// <summary>How hard the weapon tilts on its own clip's pulses: full while a rack drives the clip, reduced otherwise.</summary>
        private float CycleTiltScale => _rack.Running && ReferenceEquals(_clip, _rackClip) ? 1f : 0.4f;
        /// <summary>The spin a rack's drive adds to the cylinder. Zero for every weapon whose clip never walks one.</summary>
        private float RackSpin => _rack.Running && _rackClip != null && !_rackClip.Spin.Empty
            ? _rackClip.Spin.At(Mathf.Max(0f, _rack.Progress))
            : 0f;

        // — prediction —

        /// <summary>Short pullback for the moment the trigger hits, fading over a few frames.</summary>
        public float TriggerPull => Mathf.Clamp01(1f - (Time.time - _lastShot - 0.15f) / 0.2f);
        public float HitMarker => Feedback.Marker;
        public bool HitHead => Feedback.Head;
        /// <summary>A round's ordinal among the shots that shooter has released.</summary>
        private int NextRound(int shooter)
        {
            // An unseen shooter reads as 0, so the first round a shooter releases is round 0.
            _rounds.TryGetValue(shooter, out var n);
            _rounds[shooter] = n + 1;
            return n;
        }
        /// <summary>The last round NextRound issued for that shooter.</summary>
        private int LastRound(int shooter) => _rounds.TryGetValue(shooter, out var n) ? n - 1 : 0;
        /// <summary>
        /// Set to 1 by DryFire and decayed in Update at 2.5 per second, so it fades out in 0.4 s.
        /// </summary>
        public float DryFireFlash { get; private set; }

        public float SightDeviation => _kick.SightDeviation(_aim);

        /// <summary>Whether a gun is shown at all.</summary>
        public bool Active => _cur != null;
        public bool Reloading => _reloadT >= 0f;
        public float ReloadProgress => _reloadT >= 0f ? Mathf.Clamp01(_reloadT / _reloadDur) : 0f;
        public float AimBlend => _aim;
        public float Lowered => _sprint;
        public ItemId Item => _cur == null ? ItemId.None : _cur.Item;
        public Transform GunRoot => _cur?.Root;
        public WeaponRig GunRig => _cur?.M.Rig;

        // — idle fidgets —

        public bool IdleBusy => _cur != null && (_reloadT >= 0f || _cycleT >= 0f || _holster >= 0f || _equip < 1 || _aim > 0.01f
            || _sprint > 0.05f || _rack.Pending || Time.time - _lastShot < 0.6f || ReloadFreeze >= 0f);
        /// <summary>
        /// Passes whether the current slot still holds rounds and whether the slide is locked back,
        /// so a fidget can be refused for that state.
        /// </summary>
        public bool IdleFits(IdleFidgets.Fidget f) => _cur != null && IdlePlayer().Fits(f, Mag(_slot) > 0, _slideHeld);
        private GunFidgetPlayer IdlePlayer()
        {
            // The cached player is kept while it belongs to the same gun root; a different gun's
            // player is released before a new one is built.
            if (_idle != null && _idle.Root == _cur.Root) return _idle;
            _idle?.Release();
            var g = _cur;
            _idle = new GunFidgetPlayer(g.Item, g.M.Rig, g.Root, g.Mag, g.Slide, g.Extra, g.Cylinder, g.MagGrab, g.SlideGrab,
                g.CoverGrab, g.Muzzle, g.Handgun);
            return _idle;
        }
        /// <summary>The same player for any weapon instead of the one in hand, for a weapon that never gets equipped.</summary>
        public static GunFidgetPlayer IdlePlayerFor(ItemId id, Transform root)
        {
            // Repeats GetGun's part lookup and grab-point rules for a root that is not in the gun
            // cache.
            var m = WeaponModels.Get(id);
            if (m == null || root == null) return null;
            var rig = m.Rig;
            var mag = Part(root, "Mag", "Part_Mag", "Part_Round");
            var slide = Part(root, "Slide", "Part_Slide", "Part_Bolt");
            var cover = Part(root, "Extra", "Part_Cover");
            var cyl = Part(root, "Part_Cylinder");
            var muz = Part(root, "Part_Muzzle", "Muzzle");
            // A handgun here is a rig whose support point lies within 0.06 of the grip (0.06² =
            // 0.0036).
            bool handgun = (rig.Support - rig.Grip).sqrMagnitude < 0.0036f;
            var magGrab = m.Mag != null ? m.Mag.bounds.center : CentreOf(mag, root, rig.Support);
            var slideGrab = m.Slide != null ? HandleOf(m.Slide, handgun) : CentreOf(slide, root, rig.Support);
            var coverGrab = Vector3.zero;
            // The cover grab sits on the hinge, raised to the top of the cover mesh and set at its
            // centre depth.
            if (m.Extra != null) { var b = m.Extra.bounds; coverGrab = rig.Hinge + new Vector3(0, b.max.y, b.center.z); }
            return new GunFidgetPlayer(id, rig, root, mag, slide, cover, cyl, magGrab, slideGrab, coverGrab,
                muz != null ? root.InverseTransformPoint(muz.position) : rig.Muzzle, handgun);
        }
        /// <summary>Offsets the idle's pose on top of the gun while one runs. A reload or a clip overrides it.</summary>
        private void IdleGunPose(ref Vector3 pos, ref Quaternion rot)
        {
            // The fidget is stopped and released as soon as a reload or any clip owns the gun, or
            // the item has no fidget running.
            if (_cur == null || !IdleFidget.On(_cur.Item) || _reloadT >= 0 || _clip != null)
            { if (_idleOn) _idle?.Release(); _idleOn = false; return; }
            IdlePlayer().PoseGun(IdleFidget.Current, IdleFidget.Share, IdleFidget.Weight, ref pos, ref rot);
            _idleOn = true;
        }
        /// <summary>The idle's hands; the rest grips come from the view model when it defines them.</summary>
        private void IdleGunHands()
        {
            // Runs only after IdleGunPose has posed the gun this frame, and after ResetParts has
            // cleared the hands.
            if (!_idleOn || _cur == null || _idle == null || IdleFidget.Current == null) return;
            var vm = ViewModel.Main;
            Pose? restR = null, restL = null;
            if (vm != null && vm.GunRestGrip(true, out var r)) restR = r;
            if (vm != null && vm.GunRestGrip(false, out var l)) restL = l;
            _idle.Apply(IdleFidget.Current, IdleFidget.Share, IdleFidget.Weight, restR, restL, out var lh, out var rh);
            // Replaces the hand targets that ResetParts cleared earlier in the frame.
            LeftHand = lh; RightHand = rh;
        }

        /// <summary>True where the gun sits at its ADS rest and the holographic glass should be drawn.</summary>
        public bool HoloIn => _cur != null && _cur.Mod == ItemId.HoloSight && _aim > 0.8f && _reloadT < 0;

        /// <summary>The reload served from a baked track, or null when no track exists for this rig.</summary>
        private ReloadClip BakedReload(WeaponRig rig, bool handgun, bool fromEmpty)
        {
            // A missing track, or no gun in hand, gives null, and StartReload then falls back to
            // the procedural ReloadClip.For.
            var track = FpClip.Get(ReloadClip.TrackFor(rig, handgun));
            if (track == null || _cur == null) return null;

            var g = _cur;
            // Maps each clip anchor to a rig-space point on the current gun; anything unmatched
            // falls to the rig's support point.
            ReloadClip.AnchorOf anchor = a => a switch
            {
                ReloadClip.At.Mag => g.MagGrab,
                ReloadClip.At.Slide => g.SlideGrab,
                ReloadClip.At.Cover => g.CoverGrab,
                ReloadClip.At.Port => rig.Eject,
                ReloadClip.At.Muzzle => g.Muzzle,
                _ => rig.Support,
            };
            var spec = HoldSpec.For(rig.Id);
            // The hold axis falls back to up when the spec gives none, so LookRotation below never
            // gets a zero forward.
            var axis = spec.Axis.sqrMagnitude > 1e-6f ? spec.Axis.normalized : Vector3.up;
            var k = handgun ? Vector3.forward : spec.Knuckle;
            // Projects the knuckle direction onto the plane perpendicular to the axis, giving the
            // hand's side; if the two are parallel, forward is used instead.
            Vector3 side = k - axis * Vector3.Dot(k, axis);
            if (side.sqrMagnitude < 1e-6f) side = Vector3.forward;
            // The gun hand's pose before the view model's grip overrides it, placed at the rig
            // grip plus the spec's grip offset.
            var undrawn = new Pose(rig.Grip + spec.Grip, Quaternion.LookRotation(axis, -side.normalized));
            // The hands' own rest grips when the view model reports them, the rig's otherwise.
            var vm = ViewModel.Main;
            var restGrip = new Pose(rig.Support, Quaternion.identity);
            if (vm != null && vm.GunRestGrip(false, out var vmGrip)) undrawn = vmGrip;
            if (vm != null && vm.GunRestGrip(true, out var vmSupport)) restGrip = vmSupport;
            var restAt = restGrip.position;
            var baseAnchor = anchor;
            // Wraps the anchor so At.Rest resolves to the support hand's rest position and every
            // other anchor keeps its earlier mapping.
            anchor = a => a == ReloadClip.At.Rest ? restAt : baseAnchor(a);
            var hand = HandPoses.Get(g.Item);
            // The gun's pose at clip time s, built the way Update does it: hip rest with aim 0,
            // the clip's tilt, the clip's gun offset, then rotation about the grip point.
            System.Func<ReloadClip, float, Pose> model = (clip, s) =>
            {
                RestPose(rig, hand, 0f, out var p, out var r);
                TiltFor(rig, handgun, clip.Tilt.At(s), ref p, ref r, baked: true);
                if (clip.GunAt(s, out var gp, out var gr)) { p += gp; r = gr * r; }
                return new Pose(p + rig.Grip - r * rig.Grip, r);
            };
            // Any exception while building from the track is logged and gives null, so the reload
            // still runs on the procedural clip.
            try { return ReloadClip.FromTrack(track, rig, handgun, fromEmpty, anchor, undrawn, model); }
            catch (System.Exception e) { Debug.LogWarning("Baked reload: " + e.Message); return null; }
        }

        /// <summary>Drives the reload's progress from outside the game loop while it is non-negative.</summary>
        public float ReloadFreeze = -1;
        public float OverReach = -1;

        /// <summary>
        /// When 0 or above, it pins _equip to this value (clamped to 0..1) every frame, holding the
        /// draw at one point.
        /// </summary>
        public static float DrawFreeze = -1;
        /// <summary>
        /// Share of the draw clip's position change applied to the gun.
        /// </summary>
        public static float DrawMoveScale = 0.35f;
        /// <summary>
        /// Share of the draw clip's rotation applied, through a slerp from identity.
        /// </summary>
        public static float DrawTurnScale = 0.4f;
        /// <summary>
        /// Scales the draw's Lower term while the draw clip supplies the motion; see DrawLowerKeep.
        /// </summary>
        public static float DrawLowerShare = 0.45f;
        /// <summary>
        /// When set, replaces TiltFor's per-style move vector for every style.
        /// </summary>
        public static Vector3? TiltPosOverride;
        /// <summary>
        /// When set, replaces TiltFor's per-style turn angles for every style.
        /// </summary>
        public static Vector3? TiltRotOverride;
        /// <summary>
        /// Camera-space points where each hand fetches a new magazine; PlayClip converts them into
        /// the gun's frame.
        /// </summary>
        private static readonly Vector3 PouchLeft = new Vector3(-0.16f, -0.46f, 0.16f);
        private static readonly Vector3 PouchRight = new Vector3(0.2f, -0.46f, 0.12f);
        /// <summary>
        /// While a draw clip exists and no holster runs, only 45% of the drop-from-below draw is
        /// kept, since the clip moves the gun as well.
        /// </summary>
        private float DrawLowerKeep => DrawClip != null && _holster < 0 ? DrawLowerShare : 1f;
        private static FpClip DrawClip => FpClip.Get("rifle_holster");
        /// <summary>The air kept between the barrel line and the eye.</summary>
        public const float EyeClearance = 0.08f;

        /// <summary>The draw, played from a clip driven by _equip rather than by time. With no clip the inline arc stands.</summary>
        private void DrawMotion(ref Vector3 pos, ref Quaternion rot)
        {
            // This runs before the clip check, so DrawFreeze pins _equip even when no draw clip
            // exists.
            if (DrawFreeze >= 0) _equip = Mathf.Clamp01(DrawFreeze);
            var clip = DrawClip;
            // Nothing is added while holstering, when fully drawn, or while the draw still waits
            // at a negative _equip.
            if (clip == null || _holster >= 0 || _equip >= 1 || _equip < 0) return;
            // Reads the clip between its "from" and "ready" events, falling back to the full clip
            // length and 0.
            float from = clip.Event("ready", 0f), to = clip.Event("from", clip.length);
            var d = Ease.OutCubic(Mathf.Clamp01(_equip));
            // Clip time moves from "from" at _equip 0 to "ready" at _equip 1; OutCubic front-loads
            // it, so _equip 0.5 already covers 87.5%.
            var p = Mathf.Lerp(to, from, d);
            // The offset is measured from the ready point, so it shrinks to nothing as the draw
            // completes.
            clip.Delta(false, from, p, out var dp, out var dr);
            // Clip axes are remapped to view space by ViewModel.ClipAxes before scaling.
            pos += Vector3.Scale(dp, ViewModel.ClipAxes) * DrawMoveScale;
            rot = Quaternion.Slerp(Quaternion.identity, dr, DrawTurnScale) * rot;
        }

        // — queries —

        /// <summary>The scope's zoomed view is showing: the scoped rifle, aimed in and settled.</summary>
        public bool ScopedIn => _cur != null && _cur.Mod == ItemId.Scope && _aim > 0.92f && _reloadT < 0;

        /// <summary>The camera's share of the recoil.</summary>
        public Quaternion CamPunch
        {
            // Reads only the camera's pitch and roll shares of the kick; pitch is negated, so a
            // rising kick tips the camera up.
            get { _kick.Shown(_aim, out _, out _, out _, out var pitch, out var roll);
                  return Quaternion.Euler(-pitch, 0f, roll); }
        }

        public WeaponView(Transform parent, Camera cam, GameClient client, Material template, bool hq)
        {
            _cam = cam; _client = client; _template = template; _hq = hq;
            // The root sits at the camera's origin with no local offset, so every gun pose is in
            // camera space.
            _root = new GameObject("Weapon view").transform;
            _root.SetParent(cam.transform, false);
            _root.localScale = Vector3.one * ViewScale;
            Fx = new WeaponFx(parent, cam, client, template, hq);
            Feedback = new CombatFeedback(client);
            // Rockets and other projectiles announced by the client are drawn by OnProjectile for
            // as long as this view exists.
            client.Projectile += OnProjectile;
        }

        /// <summary>The field of view this weapon aims down to, with the fitted attachment's when it is the gun in hand.</summary>
        public float AdsFov(ItemId item, float fallback)
        {
            // Unknown items give the fallback; a gun not in hand gives its plain aim FOV, since
            // only the gun in hand has a fitted attachment here.
            var w = Weapons.Get(item);
            if (w == null) return fallback;
            if (_cur == null || _cur.Item != item) return w.AdsFov;
            return Attachments.AdsFov(item, _cur.Mod, w.AdsFov);
        }
        /// <summary>Where this rig's gun currently shows its muzzle, in world space.</summary>
        public bool MuzzleOf(ItemId item, out Vector3 muzzle)
        {
            muzzle = default;
            // Answers only for the gun in hand; the muzzle comes from the model's muzzle part when
            // found, otherwise from the rig.
            if (_cur == null || _cur.Item != item) return false;
            muzzle = _cur.Root.TransformPoint(_cur.Muzzle);
            return true;
        }

        public ItemId Mod => _cur == null ? ItemId.None : _cur.Mod;

        public Vector2 TakeAimKick(float dt)
        {
            // Damped with rate 28: each call hands out a share of what is left, and the rest waits
            // for later frames. The caller adds the returned step to the camera aim every frame.
            var step = _pendingAim * ViewMotion.DampWeight(28f, dt);
            _pendingAim -= step;
            return step;
        }

        /// <summary>The predicted count in a slot's magazine. A server count above the last one is taken as is; one below it
        ///  never raises the prediction.</summary>
        public int Mag(int slot)
        {
            // Worked example: the server said 30, three local shots predicted 27, and the server
            // now reports 28; that is lower, so min(27, 28) keeps 27. After a reload the server
            // reports 31, which is higher and taken as is.
            var stack = _client.Inv.Slots[slot];
            int server = stack.Ammo;
            // The first read for a slot, or a different item in it, trusts the server count
            // outright and resets both records.
            if (!_magItem.TryGetValue(slot, out var seen) || seen != stack.Item)
            {
                _magItem[slot] = stack.Item;
                _predMag[slot] = server;
                _lastServerMag[slot] = server;
                return server;
            }
            int last = _lastServerMag[slot];
            // An unchanged server count leaves the prediction alone, so local shots are not undone
            // while the server lags.
            if (server != last)
            {
                _predMag[slot] = server > last ? server : Mathf.Min(_predMag[slot], server);
                _lastServerMag[slot] = server;
            }
            return _predMag[slot];
        }
        private void SetPredicted(int slot, int v)
        {
            // Calls Mag first so the slot's records exist and any new server count is folded in
            // before the prediction is overwritten.
            Mag(slot);
            _predMag[slot] = v;
        }

        // — fire —

        public void Fire(int slot, bool aiming, bool moving, bool crouched)
        {
            // The prediction drops by one, floored at 0, even when no gun is shown.
            SetPredicted(slot, Mathf.Max(0, Mag(slot) - 1));
            if (_cur == null) { ThirdPersonShot?.Invoke(); return; }
            CancelRack();
            var w = _cur.W;
            var rig = _cur.M.Rig;
            float now = Time.time;
            // The burst continues when this shot follows the last within 1.8 cooldowns plus 0.05
            // s; with a 0.1 s cooldown that is 0.23 s.
            _burst = now - _lastShot < w.Cooldown * 1.8f + 0.05f ? _burst + 1 : 0;
            _lastShot = now;
            _kick.Shot(rig.Kick, rig.Rise, w.RecoilUp, aiming, UnityEngine.Random.Range(-1f, 1f), UnityEngine.Random.Range(-1f, 1f));
            Weapons.RecoilKick(w, _burst, UnityEngine.Random.Range(-1f, 1f), aiming, crouched, out var climb, out var drift);
            // The camera climb goes to _pendingAim and also into _burstClimb; clearing
            // _recoverLeft stops recovery from fighting the new climb.
            _pendingAim += new Vector2(climb, drift);
            _burstClimb += climb;
            _recoverLeft = 0f;
            // Each shot advances the cylinder one chamber; Update turns it towards the new angle.
            if (_cur.Cylinder != null) _cur.CylinderStep++;

            // Tube-style guns play a bolt-cycle clip after a shot with rounds left, lasting 0.88
            // of the cooldown but at least 0.4 s; with a 1 s cooldown that is 0.88 s.
            if (rig.Style == ReloadStyle.Tube)
            {
                _slide = 0f;
                if (Mag(slot) > 0)
                {
                    _clip = ReloadClip.BoltCycle();
                    _cycleT = 0f;
                    _cycleDur = Mathf.Max(0.4f, w.Cooldown * 0.88f);
                    _clipPrevT = 0f;
                }
            }
            else if (rig.Style != ReloadStyle.Breech && rig.Style != ReloadStyle.Rocket && rig.SlideTravel.sqrMagnitude > 0f)
            {
                _cycleShot = 0f;
                _cycleShotDur = Mathf.Clamp(w.Cooldown * 0.85f, 0.06f, 0.14f);
                _slide = 1f;
                // Mag has already dropped by one above, so the slide locks back on the shot that
                // empties a lock-open gun.
                _slideHeld = rig.LocksOpen && Mag(slot) == 0;
            }

            var root = _cur.Root;
            var muzzle = root.TransformPoint(_cur.Muzzle);
            var fwd = root.TransformDirection(Vector3.forward);
            // Arrow weapons hide the magazine part and skip the flash, casing and tracer.
            if (w.Arrow)
            {
                if (_cur.Mag != null) _cur.Mag.gameObject.SetActive(false);
                return;
            }
            var cls = GunLooks.ClassOf(_cur.Item);
            var recipe = GunLooks.Get(cls, Fx.Tier);
            // Projectile weapons flash 1.6 times larger; the flash weight is 1 while aiming,
            // otherwise the current aim blend.
            Fx.MuzzleFlash(muzzle, fwd, rig.Flash * ViewScale * (w.Projectile ? 1.6f : 1f), true, aiming ? 1f : _aim, cls);
            if (rig.EjectDir.sqrMagnitude > 0.01f)
            {
                var port = root.TransformPoint(rig.Eject);
                // The eject direction is jittered by up to 0.15 per shot, and the casing also
                // carries a little of the gun's forward motion.
                var dir = root.TransformDirection(rig.EjectDir.normalized + UnityEngine.Random.insideUnitSphere * 0.15f);
                Fx.Eject(port, dir * UnityEngine.Random.Range(2.2f, 3.2f) * ViewScale + fwd * 0.2f,
                    root.rotation * Quaternion.Euler(0f, 90f, 0f), rig.CaseLength, rig.CaseRadius, ViewScale);
            }
            // Flare weapons hide the magazine part after the flash and casing, and draw no tracer.
            if (w.Flare)
            {
                if (_cur.Mag != null) _cur.Mag.gameObject.SetActive(false);
                return;
            }
            if (w.Projectile)
            {
                if (_cur.Mag != null) _cur.Mag.gameObject.SetActive(false);
                // The back blast spawns 0.64 behind the gun root and points backwards.
                Fx.BackBlast(root.TransformPoint(new Vector3(0f, 0f, -0.64f)), -fwd, 2f, true);
                return;
            }

            var spread = Weapons.Spread(w, aiming, moving, crouched);
            // Stores the shot's spread; Update recomputes it every frame from the blended aim
            // state.
            Spread = spread;
            // The local player's round counter advances on each bullet shot; when the recipe skips
            // this round, no pellet gets a tracer.
            if (!GunLooks.Tracer(recipe, NextRound(_client.MyId))) return;
            // At most three tracers are drawn, however many pellets the weapon fires.
            for (int i = 0; i < Mathf.Min(3, w.Pellets); i++)
            {
                Weapons.Scatter(_client.Yaw, _client.Pitch, spread, UnityEngine.Random.value, UnityEngine.Random.value, out var dx, out var dy, out var dz);
                var dir = new Vector3(dx, dy, dz);
                var eye = _cam.transform.position;
                // Tracer range is the item's range capped at 300.
                float range = Mathf.Min(Items.Get(_cur.Item).Range, 300f);
                var end = eye + dir * range;
                // The ray starts at the eye, but the tracer is drawn from the muzzle to the hit
                // point, or to the range end on a miss.
                if (_client.World.Raycast(eye.x, eye.y, eye.z, dx, dy, dz, range, out var hit, false, true))
                    end = new Vector3(hit.X, hit.Y, hit.Z);
                Fx.Tracer(muzzle, end, w.Velocity, recipe.TracerBrightness);
            }
        }

        public void DryFire()
        {
            if (_cur == null) return;
            // Only a small kick, the flash value and a sound; ammo and burst state are untouched.
            _kick.DryFire(_cur.M.Rig.Rise);
            DryFireFlash = 1f;
            GameAudio.DryFire();
        }

        // — reload —

        public void StartReload(float seconds)
        {
            // Does nothing with no gun; the duration is floored at 0.3 s.
            if (_cur == null) return;
            _reloadT = 0f;
            _reloadDur = Mathf.Max(0.3f, seconds);
            int mag = Mag(_slot);
            _reloadFromEmpty = mag == 0;
            // Rounds that would fit, limited by carried ammo; with 30 capacity, 22 loaded and 5
            // carried, that is 5. The procedural clip uses this count.
            int rounds = Mathf.Min(_cur.W.MagSize - mag, _client.Inv.CountOf(Items.Get(_cur.Item).Ammo));
            // A baked track is preferred; the procedural clip is built only when none exists or it
            // fails.
            _clip = BakedReload(_cur.M.Rig, _cur.Handgun, _reloadFromEmpty) ?? ReloadClip.For(_cur.M.Rig, _cur.Handgun, _reloadFromEmpty, rounds);
            _clipPrevT = 0f;
            GameAudio.Reload(_cur.Item, _reloadDur, _reloadFromEmpty, null);
            // Any bolt cycle in progress is dropped so the reload clip alone owns the gun.
            _cycleT = -1f;
        }
        /// <summary>
        /// Runs when the reload time completes; HideGun clears reload state on its own and does not
        /// call this.
        /// </summary>
        private void FinishReload()
        {
            _reloadT = -1f;
            _clip = null;
            if (_cur == null) return;
            var ammo = Items.Get(_cur.Item).Ammo;
            int mag = Mag(_slot);
            // Predicts a full top-up limited by carried ammo: with 30 capacity, 5 loaded and 12
            // carried, the prediction becomes 17.
            SetPredicted(_slot, Mathf.Min(_cur.W.MagSize, mag + _client.Inv.CountOf(ammo)));
            _slideHeld = false;
            _slide = 0f;
            // Shows the magazine part again after Fire hid it for arrow, flare and projectile
            // weapons.
            if (_cur.Mag != null) _cur.Mag.gameObject.SetActive(true);
        }

        // — frame —

        public void Update(float dt, ItemId item, int slot, bool aiming, float speed, bool grounded, bool hide)
        {
            Fx.Update(dt);
            UpdateDropped(dt);
            Feedback.Update(dt);
            // Effects, dropped magazines and hit feedback keep updating even when the gun is
            // hidden below.
            DryFireFlash = Mathf.Max(0f, DryFireFlash - dt * 2.5f);
            var wanted = item;
            var w = Weapons.Get(item);
            // A different item, or the same item in another slot, counts as a switch.
            bool changed = item != _item || slot != _slot;
            // A hidden view drops the gun at once, skips any holster, and still records the
            // request for the next empty-hands check.
            if (hide)
            {
                HideGun();
                _holster = -1f;
                _seen = wanted;
                return;
            }
            // A visible gun that is at least 30% drawn is holstered first; a gun barely drawn is
            // swapped at once.
            if (changed && _cur != null && _cur.Go.activeSelf && _equip >= 0.3f && _holster < 0f) _holster = 0f;
            // Switching back mid-holster turns it into a draw from where it was: at _holster 0.08,
            // _equip becomes 0.5 * 0.7 = 0.35.
            if (!changed && _holster >= 0f)
            {
                _equip = Mathf.Clamp01(1f - _holster / HolsterTime) * 0.7f;
                _holster = -1f;
            }
            if (_holster >= 0f)
            {
                _holster += dt;
                // During the holster the old gun keeps being posed and the change is held back;
                // once HolsterTime passes, changed stays true and the swap happens this same
                // frame.
                if (_holster < HolsterTime) { item = _cur.Item; slot = _slot; w = _cur.W; changed = false; }
                else _holster = -1f;
            }
            // No weapon stats for the request means no gun to show once any holster has finished.
            if (_holster < 0f && w == null)
            {
                HideGun();
                _seen = wanted;
                return;
            }

            if (changed)
            {
                if (_cur != null) _cur.Go.SetActive(false);
                _cur = GetGun(item);
                _cur.Go.SetActive(true);
                // The draw comes from empty hands when the last request was a non-weapon different
                // from the gun's item; such a draw starts negative and waits HolsterTime first.
                bool fromEmptyHands = _seen != ItemId.None && _seen != _item && Weapons.Get(_seen) == null;
                _item = item;
                _slot = slot;
                _equip = fromEmptyHands ? -HolsterTime * EquipRate : 0f;
                _reloadT = -1f;
                _cycleT = -1f;
                _clip = null;
                _slide = 0f;
                _reachPull = 0f;
                // Every equip queues a rack pull, timed against the just-set _equip.
                BeginRack(item, _equip);
                _slideHeld = _cur.M.Rig.LocksOpen && Mag(slot) == 0;
                // The magazine part is shown unless the weapon is a projectile or flare launcher
                // with an empty slot.
                if (_cur.Mag != null) _cur.Mag.gameObject.SetActive(!w.Projectile && !w.Flare || Mag(slot) != 0);
            }
            _seen = wanted;
            var rig = _cur.M.Rig;
            // Called each frame so a mod change in the slot rebuilds the sight.
            UpdateSight(slot);

            if (_reloadT >= 0f)
            {
                // A frozen reload takes its time from ReloadFreeze and never finishes; an unfrozen
                // one runs on dt and finishes at its duration.
                if (ReloadFreeze >= 0f) _reloadT = ReloadFreeze * _reloadDur;
                else _reloadT += dt;
                if (_reloadT >= _reloadDur && ReloadFreeze < 0f) FinishReload();
            }
            else if (_cycleT >= 0f)
            {
                // A bolt cycle advances only while no reload runs; StepRack may replace this value
                // for a rack.
                _cycleT += dt / _cycleDur;
                if (_cycleT >= 1f) { _cycleT = -1f; _clip = null; }
            }
            bool reloading = _reloadT >= 0f;
            // Runs after the reload update so it sees whether a reload is running this frame.
            StepRack(dt, aiming, reloading);

            // Aim blends at 5.5 per second, about 0.18 s to full, and is forced back to 0 while
            // reloading or holstering.
            _aim = Mathf.MoveTowards(_aim, aiming && !reloading && _holster < 0f ? 1f : 0f, dt * 5.5f);
            _equip = Mathf.Min(1f, _equip + dt * EquipRate);
            bool lowered = SprintHeld && !aiming && !reloading;
            _sprint = ViewMotion.Damp(_sprint, lowered ? 1f : 0f, 12f, dt);
            var motor = _client.Motor;
            _crouch = ViewMotion.Damp(_crouch, motor.Crouched ? 1f : 0f, 9f, dt);
            _gait.Step(speed, grounded, dt);
            _impulse.Step(grounded, motor.VelY, dt);
            // Recomputed every frame: aiming counts once the blend passes half, moving above speed
            // 1.
            Spread = Weapons.Spread(w, _aim > 0.5f, speed > 1f, motor.Crouched);
            _look.Step(_client.Yaw, _client.Pitch, dt, 1f);

            float x = _client.RenderX, z = _client.RenderZ;
            if (_hasBody && dt > 0f)
            {
                float yaw = _client.Yaw * Mathf.Deg2Rad;
                // Sideways speed is the position change along the right axis for the current yaw,
                // divided by dt.
                float side = ((x - _bodyX) * Mathf.Cos(yaw) - (z - _bodyZ) * Mathf.Sin(yaw)) / dt;
                // Jumps of 30 units per second or more are ignored as teleports; 4.5 units per
                // second maps to full strafe lean, and the lean settles to 0 while airborne.
                if (Mathf.Abs(side) < 30f)
                    _strafe = ViewMotion.Damp(_strafe, grounded ? Mathf.Clamp(side / 4.5f, -1f, 1f) : 0f, 8f, dt);
            }
            _bodyX = x;
            _bodyZ = z;
            _hasBody = true;

            _kick.Step(dt);
            // Recovery starts after a pause of 1.6 cooldowns, with a floor of 0.15 s, since the
            // last shot.
            if (_burstClimb > 0f && Time.time - _lastShot > Mathf.Max(0.15f, w.Cooldown * 1.6f))
            {
                _recoverLeft = _burstClimb * RecoilRecovery;
                _burstClimb = 0f;
            }
            if (_recoverLeft > 0.001f)
            {
                float step = _recoverLeft * ViewMotion.DampWeight(7f, dt);
                _recoverLeft -= step;
                // Recovery reduces the climb still owed in _pendingAim.x, so TakeAimKick returns
                // steps that pull the camera back down.
                _pendingAim.x -= step;
            }

            // WeaponFx.Freeze stops the slide timer along with the effects.
            _cycleShot += WeaponFx.Freeze ? 0f : dt;
            if (!_slideHeld)
            {
                float s = _cycleShot / _cycleShotDur;
                // The slide runs back to full in the first 30% of the cycle (OutQuad) and returns
                // over the remaining 70% (InOutSine); at s = 0.15 it is at OutQuad(0.5) = 0.75.
                _slide = s >= 1f ? 0f : s < 0.3f ? Ease.OutQuad(s / 0.3f) : 1f - Ease.InOutSine((s - 0.3f) / 0.7f);
            }
            if (_cur.Cylinder != null)
            {
                int chambers = Mathf.Max(1, w.MagSize);
                // After a full turn, the step count and the smoothed angle both drop by one turn,
                // so the damped angle keeps going forward instead of spinning back.
                if (_cur.CylinderStep >= chambers)
                {
                    _cur.CylinderStep -= chambers;
                    _cur.CylinderAngle -= 360f;
                }
                // Each shot turns the cylinder 360 / chambers degrees, so 60 degrees for six
                // chambers; any spin a rack clip walks is added on top.
                _cur.CylinderAngle = ViewMotion.Damp(_cur.CylinderAngle, _cur.CylinderStep * 360f / chambers, 28f, dt);
                _cur.Cylinder.localRotation = _cur.CylinderRest * Quaternion.Euler(0f, 0f, _cur.CylinderAngle + RackSpin);
            }

            float aim = Ease.InOutCubic(_aim);
            var ov = HandPoses.Get(item);
            HipOf(rig, ov, out var hipPos, out var hipEuler);
            AdsOf(rig, ov, _cur.Mod, out var adsPos, out var relief);
            float reach = 0f;
            var vm = ViewModel.Main;
            // The view model's reach test runs only at rest, with no reload and no clip.
            if (vm != null && !reloading && _clip == null)
            {
                var p = Vector3.Lerp(hipPos, adsPos, aim);
                var r = Quaternion.Slerp(Quaternion.Euler(hipEuler), Quaternion.identity, aim);
                reach = vm.ReachPull(p + rig.Grip - r * rig.Grip, r);
            }
            // The pull is capped at 0.2 at the hip, easing to eye relief minus 0.15 (not below 0)
            // when fully aimed.
            reach = Mathf.Clamp(reach, 0f, Mathf.Lerp(0.2f, Mathf.Max(0f, relief - 0.15f), aim));
            // While a reload or clip plays, the last pull is held rather than updated.
            if (!reloading && _clip == null) _reachPull = ViewMotion.Damp(_reachPull, reach, 20f, dt);

            // The holster lowers with InQuad, so the gun moves slowly first and faster near the
            // end.
            float holster = _holster >= 0f ? Ease.InQuad(Mathf.Clamp01(_holster / HolsterTime)) : 0f;
            _kick.Shown(_aim, out var kickPitch, out var kickYaw, out var kickRoll, out _, out _);
            // Lower takes the larger of the draw's drop (OutBack overshoot 1.2, scaled by
            // DrawLowerKeep) and the holster drop.
            var input = new GunPoseInput
            {
                HipPos = N(hipPos),
                HipEuler = N(hipEuler),
                AdsPos = N(adsPos),
                AdsEuler = System.Numerics.Vector3.Zero,
                Pivot = N(rig.Grip),
                Aim = aim,
                Sprint = _sprint,
                Crouch = _crouch,
                Wall = WallBlock,
                Lower = Mathf.Max((1f - Ease.OutBack(Mathf.Clamp01(_equip), 1.2f)) * DrawLowerKeep, holster),
                BobX = _gait.X * (1f + 0.8f * _sprint),
                BobY = _gait.Y * (1f + 0.8f * _sprint),
                BobRoll = _gait.Roll,
                SwayYaw = _look.Yaw.X,
                SwayPitch = _look.Pitch.X,
                Time = Time.time,
                KickBack = _kick.Back,
                KickPitch = kickPitch,
                KickYaw = kickYaw,
                KickRoll = kickRoll,
                Impulse = _impulse.Y.X,
                ReachPull = _reachPull,
                Strafe = _strafe,
            };
            GunPose.Compose(in input, out var composedPos, out var composedRot);
            var pos = U(composedPos);
            var rot = U(composedRot);
            // The idle fidget offsets the composed pose; with a reload or clip running it releases
            // instead.
            IdleGunPose(ref pos, ref rot);

            // Clip time is reload progress while reloading, otherwise the normalised cycle or rack
            // time; negative means no clip time.
            float t = reloading ? ReloadProgress : _cycleT;
            if (_clip != null && t >= 0f)
                TiltFor(rig, _cur.Handgun, _clip.Tilt.At(t) * (reloading ? 1f : CycleTiltScale), ref pos, ref rot, _clip.Baked != null);
            if (_clip != null && t >= 0f && _clip.GunAt(t, out var gunPos, out var gunRot))
            {
                pos += gunPos;
                rot = gunRot * rot;
            }
            // Draw motion comes after the clip so it moves the whole clip-posed gun.
            DrawMotion(ref pos, ref rot);
            // The eye clearance runs last so it measures the final rotation and position.
            KeepClearOfEye(_cur.M, rig, aim, ref pos, rot);
            var pivot = rig.Grip;
            _cur.Root.localRotation = rot;
            // Rotating about the grip pivot keeps the grip point at pos + pivot whatever the
            // rotation.
            _cur.Root.localPosition = pos + pivot - rot * pivot;

            // Without a clip, the parts return to rest and the hand targets are cleared.
            if (_clip != null && t >= 0f) PlayClip(rig, t);
            else ResetParts(rig);
            // Runs after ResetParts, which clears the hands, so the fidget's hands are the ones
            // left.
            IdleGunHands();

            if (rig.Style == ReloadStyle.Crossbow && _cur.Slide != null)
            {
                // During a reload the crossbow shows as loaded from 47% progress; otherwise it is
                // loaded when the slot holds a round. The slide part shows a load, and the extra
                // part shows the opposite.
                bool loaded = reloading ? ReloadProgress >= 0.47f : Mag(slot) > 0;
                if (_cur.Slide.gameObject.activeSelf != loaded) _cur.Slide.gameObject.SetActive(loaded);
                if (_cur.Extra != null && _cur.Extra.gameObject.activeSelf == loaded) _cur.Extra.gameObject.SetActive(!loaded);
                if (!reloading && _cur.Mag != null && _cur.Mag.gameObject.activeSelf != loaded) _cur.Mag.gameObject.SetActive(loaded);
            }
            if (rig.Style == ReloadStyle.Rocket && _cur.Mag != null && !reloading)
            {
                // The rocket's magazine part shows only while a round is predicted, except during
                // a reload, which the clip handles.
                bool loaded = Mag(slot) > 0;
                if (_cur.Mag.gameObject.activeSelf != loaded) _cur.Mag.gameObject.SetActive(loaded);
            }
            if (rig.Style == ReloadStyle.Belt)
            {
                int size = Mathf.Max(1, w.MagSize);
                // The belt shows the live count, then empty from the clip's drop point and full
                // from its hide end; between those it stays as it was.
                if (!reloading) _beltShown = Mag(slot);
                else if (_clip != null && ReloadProgress >= _clip.HideTo) _beltShown = size;
                else if (_clip != null && _clip.DropAt >= 0f && ReloadProgress >= _clip.DropAt) _beltShown = 0;
                WeaponModels.ShowBelt(_cur.Root, _beltShown, size);
            }

            // The gun is hidden while the scope's zoomed view is up.
            bool show = !ScopedIn;
            if (_cur.Go.activeSelf != show) _cur.Go.SetActive(show);
        }

        private void UpdateSight(int slot)
        {
            var stack = _client.Inv.Slots[slot];
            // The slot's mod counts only if the slot still holds this gun and the mod fits it;
            // otherwise no sight is used.
            var mod = stack.Item == _cur.Item && Attachments.Fits(stack.Item, stack.Mod) ? stack.Mod : ItemId.None;
            // The sight is rebuilt only when the mod changes.
            if (mod == _cur.Mod) return;
            if (_cur.Sight != null) UnityEngine.Object.Destroy(_cur.Sight);
            _cur.Sight = null;
            _cur.Mod = mod;
            if (mod == ItemId.None) return;
            var mount = Attachments.MountOf(_cur.Item);
            _cur.Sight = WeaponModels.SpawnSight(mod, _cur.Root, _template, _hq, false, true);
            _cur.Sight.transform.localPosition = new Vector3(mount.X, mount.Y, mount.Z);
            // Sight renderers neither cast nor receive shadows, matching the gun's own.
            foreach (var r in _cur.Sight.GetComponentsInChildren<Renderer>(true)) { r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; r.receiveShadows = false; }
        }

        // — poses —

        public static void HipOf(WeaponRig rig, out Vector3 pos, out Vector3 euler)
        {
            // The rig's hip pose plus the grip definitions' shift and turn for this rig id.
            pos = rig.Hip + GripDefs.HipShift(rig.Id);
            euler = (Quaternion.Euler(GripDefs.HipTurn(rig.Id)) * Quaternion.Euler(rig.HipEuler)).eulerAngles;
        }
        public static void AdsOf(WeaponRig rig, out Vector3 pos, out Vector3 euler)
        {
            // With the eye at the camera origin, the rear sight sits on the view axis at the rig's
            // eye relief.
            pos = new Vector3(0f, 0f, rig.EyeRelief) - rig.SightRear;
            euler = Vector3.zero;
        }
        private static void HipOf(WeaponRig rig, HandPoses.Entry ov, out Vector3 pos, out Vector3 euler)
        {
            // A hand-pose entry's hip pose replaces the rig's entirely.
            if (ov != null)
            {
                pos = ov.hip.itemPos;
                euler = ov.hip.itemEuler;
                return;
            }
            HipOf(rig, out pos, out euler);
        }

        /// <summary>The eye relief of a hand pose's aim, clamped to a sane range; the rig's own without one.</summary>
        public static float EyeReliefOf(WeaponRig rig, HandPoses.Entry ov)
        {
            if (ov == null) return rig.EyeRelief;
            // The rear sight's depth in front of the eye once the entry's aim pose is applied
            // about the grip, limited to 0.15..0.7.
            var r = Quaternion.Euler(ov.aim.itemEuler);
            return Mathf.Clamp((ov.aim.itemPos + rig.Grip - r * rig.Grip).z + (r * rig.SightRear).z, 0.15f, 0.7f);
        }
        public static void AdsOf(WeaponRig rig, HandPoses.Entry ov, ItemId mod, out Vector3 pos)
        {
            AdsOf(rig, ov, mod, out pos, out _);
        }
        public static void AdsOf(WeaponRig rig, HandPoses.Entry ov, ItemId mod, out Vector3 pos, out float relief)
        {
            relief = EyeReliefOf(rig, ov);
            var rear = rig.SightRear;
            if (mod != ItemId.None)
            {
                // An attachment replaces the rear sight point and shifts the relief by its
                // difference from the rig's own relief.
                var line = Attachments.Line(rig.Id, mod);
                rear = new Vector3(line.X, line.RearY, line.RearZ);
                relief += line.EyeRelief - rig.EyeRelief;
            }
            // The gun is placed so the rear sight sits at the relief distance straight ahead of
            // the eye.
            pos = new Vector3(0f, 0f, relief) - rear;
        }

        private void HideGun()
        {
            if (_cur != null) _cur.Go.SetActive(false);
            _cur = null;
            _item = ItemId.Count;
            _reloadT = -1f;
            _cycleT = -1f;
            _clip = null;
            _rack.Cancel();
            _rackClip = null;
            LeftHand = RightHand = HandTarget.None;
        }

        /// <summary>
        /// Converts between UnityEngine vectors and System.Numerics vectors for GunPose.Compose.
        /// </summary>
        private static System.Numerics.Vector3 N(Vector3 v) => new System.Numerics.Vector3(v.x, v.y, v.z);
        private static Vector3 U(System.Numerics.Vector3 v) => new Vector3(v.X, v.Y, v.Z);
        private static Quaternion U(System.Numerics.Quaternion q) => new Quaternion(q.X, q.Y, q.Z, q.W);

        /// <summary>
        /// A pose at a fixed aim blend with no attachment, used by the baked reload's model.
        /// </summary>
        public static void RestPose(WeaponRig rig, HandPoses.Entry ov, float aim, out Vector3 pos, out Quaternion rot)
        {
            HipOf(rig, ov, out var hipPos, out var hipEuler);
            AdsOf(rig, ov, ItemId.None, out var adsPos);
            pos = Vector3.Lerp(hipPos, adsPos, aim);
            rot = Quaternion.Slerp(Quaternion.Euler(hipEuler), Quaternion.identity, aim);
        }

        /// <summary>Pushes the gun off the eye while it is not aimed in, fading out as the aim comes in.</summary>
        public static void KeepClearOfEye(WeaponModel m, WeaponRig rig, float aim, ref Vector3 pos, Quaternion rot)
        {
            float share = 1f - Mathf.Clamp01(aim);
            // Nothing is added when fully aimed, when there is no model, or when the model has no
            // body mesh.
            if (share <= 0f || m == null || m.Body == null) return;
            pos += ClearOfEye(m.Body.bounds, rig, pos, rot) * share;
        }
        /// <summary>The offset that moves the barrel line out to EyeClearance from the eye, measured at the barrel rather
        ///  than the grip. Zero whenever the barrel clears already.</summary>
        public static Vector3 ClearOfEye(Bounds b, WeaponRig rig, Vector3 pos, Quaternion rot)
        {
            // The barrel line runs through the rig muzzle's x and y, or the body's centre when the
            // muzzle is at zero, along the body's full depth.
            var line = rig.Muzzle != Vector3.zero ? rig.Muzzle : b.center;
            var back = new Vector3(line.x, line.y, b.min.z);
            var front = new Vector3(line.x, line.y, b.max.z);
            var from = pos + rig.Grip + rot * (back - rig.Grip);
            var span = pos + rig.Grip + rot * (front - rig.Grip) - from;
            // Finds the point on the barrel segment nearest the eye at the camera origin, with s
            // clamped to the segment's ends.
            float s = span.sqrMagnitude > 1e-8f ? Mathf.Clamp01(-Vector3.Dot(from, span) / span.sqrMagnitude) : 0f;
            var nearest = from + span * s;
            float need = Mathf.Min(b.extents.x, 0.07f) + EyeClearance;
            float dist = nearest.magnitude;
            if (dist >= need) return Vector3.zero;
            var away = nearest - span.normalized * Vector3.Dot(nearest, span.normalized);
            // When the eye lies on the barrel line, the push falls back to right and down.
            if (away.sqrMagnitude < 1e-6f) away = new Vector3(1f, -1f, 0f);
            return away.normalized * (need - dist);
        }

        private void ResetParts(WeaponRig rig)
        {
            // Without a clip, no hand targets are set; the view model then holds its own rest
            // grip.
            LeftHand = RightHand = HandTarget.None;
            if (_cur.Mag != null)
            {
                _cur.Mag.localPosition = _cur.MagRest.position;
                _cur.Mag.localRotation = _cur.MagRest.rotation;
            }
            if (_cur.Extra != null) _cur.Extra.localRotation = _cur.ExtraRest.rotation;
            if (_cur.Slide != null)
            {
                // The slide follows the shot curve, eased once more by OutQuad.
                _cur.Slide.localPosition = _cur.SlideRest.position + rig.SlideTravel * Ease.OutQuad(Mathf.Clamp01(_slide));
                _cur.Slide.localRotation = _cur.SlideRest.rotation;
            }
        }

        /// <summary>The gun's tilt toward the working hand during a clip, per reload style.</summary>
        private static void TiltFor(WeaponRig rig, bool handgun, float tilt, ref Vector3 pos, ref Quaternion rot, bool baked = false)
        {
            // The tilt value scales a fixed move and turn chosen by reload style, and for the
            // default style by handgun and by baked clip.
            Vector3 move, turn;
            switch (rig.Style)
            {
                case ReloadStyle.Rocket:
                    if (rig.TwistTurns <= 0f)
                    {
                        move = new Vector3(-0.18f, 0.02f, 0.12f);
                        turn = new Vector3(-12f, -50f, -5f);
                    }
                    else
                    {
                        move = new Vector3(-0.12f, -0.04f, -0.2f);
                        turn = new Vector3(-8f, -40f, -5f);
                    }
                    break;
                case ReloadStyle.Breech:
                    move = new Vector3(-0.12f, 0.08f, 0f);
                    turn = new Vector3(-20f, -20f, -30f);
                    break;
                case ReloadStyle.Tube:
                    move = new Vector3(-0.08f, 0.06f, 0.06f);
                    turn = new Vector3(-5f, -20f, 30f);
                    break;
                case ReloadStyle.Belt:
                    move = new Vector3(-0.2f, 0.12f, -0.06f);
                    turn = new Vector3(-15f, -30f, -20f);
                    break;
                case ReloadStyle.Crossbow:
                    move = new Vector3(-0.17f, -0.02f, 0.1f);
                    turn = new Vector3(8f, -10f, 0f);
                    break;
                default:
                    if (handgun)
                    {
                        move = new Vector3(-0.08f, 0.07f, -0.04f);
                        turn = new Vector3(-10f, -20f, -15f);
                    }
                    else if (baked)
                    {
                        move = new Vector3(-0.1f, 0.16f, 0.04f);
                        turn = new Vector3(-20f, -25f, -60f);
                    }
                    else
                    {
                        move = new Vector3(-0.16f, 0.12f, -0.04f);
                        turn = new Vector3(-15f, -30f, -20f);
                    }
                    break;
            }
            if (TiltPosOverride.HasValue) move = TiltPosOverride.Value;
            if (TiltRotOverride.HasValue) turn = TiltRotOverride.Value;
            pos += move * tilt;
            // The turn is applied in the gun's local frame, after its current rotation.
            rot *= Quaternion.Euler(turn * tilt);
        }

        /// <summary>Poses the gun's parts and both hands from the current clip at t.</summary>
        private void PlayClip(WeaponRig rig, float t)
        {
            var clip = _clip;
            var g = _cur;
            // Empty tracks read as 0 rather than being sampled.
            float slide = clip.Slide.Empty ? 0f : clip.Slide.At(t);
            float lift = clip.Lift.Empty ? 0f : clip.Lift.At(t);
            float cover = clip.Cover.Empty ? 0f : clip.Cover.At(t);

            if (g.Slide != null)
            {
                float rest = _slideHeld ? 1f : Ease.OutQuad(Mathf.Clamp01(_slide));
                // A locked slide is released once the clip's slide track passes its halfway point.
                if (_slideHeld && !clip.Slide.Empty && t > 0.5f) _slideHeld = false;
                // The slide uses the clip's track while one exists and stays fully back while
                // locked; otherwise it keeps the shot curve.
                float travel = clip.Slide.Empty ? rest : Mathf.Max(slide, _slideHeld ? 1f : 0f);
                g.Slide.localPosition = g.SlideRest.position + rig.SlideTravel * travel;
                // The lift track rolls the slide up to 60 degrees.
                g.Slide.localRotation = g.SlideRest.rotation * Quaternion.Euler(0f, 0f, 60f * lift);
            }
            if (g.Extra != null)
                g.Extra.localRotation = g.ExtraRest.rotation * Quaternion.Euler(rig.HingeOpen * cover, 0f, 0f);

            var root = g.Root;
            // Camera-space points brought into the gun's own frame.
            Vector3 ToGun(Vector3 cam) => root.parent != null ? Quaternion.Inverse(root.localRotation) * (cam - root.localPosition) : cam;
            // Anchors that move with the parts: s is slide travel, the magazine follows the slide
            // when the clip says it does, and the cover grab turns with the hinge.
            ReloadClip.AnchorOf Anchors(Vector3 pouch, float s) => a => a switch
            {
                ReloadClip.At.Mag => g.MagGrab + (clip.MagRidesSlide ? rig.SlideTravel * s : Vector3.zero),
                ReloadClip.At.Pouch => pouch,
                ReloadClip.At.Slide => Quaternion.Euler(0f, 0f, 60f * lift) * g.SlideGrab + rig.SlideTravel * s,
                ReloadClip.At.Cover => rig.Hinge + Quaternion.Euler(rig.HingeOpen * cover, 0f, 0f) * (g.CoverGrab - rig.Hinge),
                ReloadClip.At.Port => rig.Eject,
                ReloadClip.At.Muzzle => g.Muzzle,
                _ => Vector3.zero,
            };

            var pouchL = ToGun(PouchLeft);
            var pouchR = ToGun(PouchRight);
            LeftHand = ReloadClip.Sample(clip.Left, t, Anchors(pouchL, slide));
            RightHand = ReloadClip.Sample(clip.Right, t, Anchors(pouchR, slide));

            var mag = g.Mag;
            if (mag != null)
            {
                Vector3 offset;
                Quaternion turn;
                // The magazine rides the hand inside either carry window, but only when the clip
                // gives a grab time.
                bool carried = (t >= clip.Carry1From && t < clip.Carry1To || t >= clip.Carry2From && t < clip.Carry2To) && clip.GrabT >= 0f;
                if (carried)
                {
                    // The magazine rides the left hand from where it was gripped.
                    var grab = ReloadClip.Sample(clip.Left, clip.GrabT, Anchors(pouchL, clip.Slide.Empty ? 0f : clip.Slide.At(clip.GrabT)));
                    var hand = LeftHand;
                    turn = hand.Rot * Quaternion.Inverse(grab.Rot);
                    offset = hand.Pos - turn * grab.Pos;
                }
                else
                {
                    turn = Quaternion.identity;
                    offset = clip.MagRidesSlide ? rig.SlideTravel * slide : Vector3.zero;
                }
                // The drop fires once, on the frame t crosses DropAt, and never while the reload
                // is frozen; a free drop uses the rig's MagOut direction at speed 0.9, otherwise a
                // fixed down-back throw at 1.6.
                if (clip.DropAt >= 0f && _clipPrevT < clip.DropAt && t >= clip.DropAt && ReloadFreeze < 0f)
                    Drop(mag, clip.DropFree ? rig.MagOut : new Vector3(-0.3f, -1f, -0.2f), clip.DropFree ? 0.9f : 1.6f);
                bool hidden = t >= clip.HideFrom && t < clip.HideTo;
                // The magazine is hidden between HideFrom and HideTo and shown outside it.
                if (mag.gameObject.activeSelf == hidden) mag.gameObject.SetActive(!hidden);
                mag.localPosition = offset + turn * g.MagRest.position;
                mag.localRotation = turn * g.MagRest.rotation;
            }
            _clipPrevT = t;
        }

        // — dropped magazines —

        private void Drop(Transform mag, Vector3 dirModel, float speed)
        {
            // Hidden magazines are not copied; the copy falls under the camera-parented root, so
            // it moves with the view.
            if (!mag.gameObject.activeSelf) return;
            var copy = UnityEngine.Object.Instantiate(mag.gameObject, _root);
            copy.transform.SetPositionAndRotation(mag.position, mag.rotation);
            // The throw direction is given in the gun model's frame and converted into the view
            // root's frame.
            var dir = _root.InverseTransformDirection(mag.parent.TransformDirection(dirModel.normalized));
            _dropped.Add(new Dropped
            {
                Go = copy,
                V = dir * speed,
                Spin = new Vector3(UnityEngine.Random.Range(-90f, 90f), UnityEngine.Random.Range(-40f, 40f), UnityEngine.Random.Range(-120f, 120f)),
            });
        }
        private void UpdateDropped(float dt)
        {
            if (WeaponFx.Freeze) dt = 0f;
            // Runs backwards so RemoveAt does not skip entries.
            for (int i = _dropped.Count - 1; i >= 0; i--)
            {
                var d = _dropped[i];
                d.Age += dt;
                // Gravity is 15 units per second squared along world down, expressed in the root's
                // frame.
                d.V += _root.InverseTransformDirection(Vector3.down) * 15f * dt;
                var t = d.Go.transform;
                t.localPosition += d.V * dt;
                t.localRotation = Quaternion.Euler(d.Spin * dt) * t.localRotation;
                // Each copy lives 1.2 s and is then destroyed and removed.
                if (d.Age > 1.2f || d.Go == null)
                {
                    if (d.Go != null) UnityEngine.Object.Destroy(d.Go);
                    _dropped.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Hand targets posed by PlayClip or the idle fidget; None when the view model should use
        /// its own grips.
        /// </summary>
        public HandTarget LeftHand { get; private set; } = HandTarget.None;
        public HandTarget RightHand { get; private set; } = HandTarget.None;

        /// <summary>
        /// The current shot spread, set by Fire and recomputed each Update.
        /// </summary>
        public float Spread { get; private set; }

        /// <summary>
        /// One spawned gun with its found parts, their rest poses and grab points, plus the fitted
        /// mod and its sight object.
        /// </summary>
        private sealed class Gun
        {
            public ItemId Item;
            public GameObject Go;
            public Transform Root;
            public Transform Mag, Slide, Extra, Cylinder;
            public Pose MagRest = Pose.identity, SlideRest = Pose.identity, ExtraRest = Pose.identity;
            public Quaternion CylinderRest = Quaternion.identity;
            public WeaponModel M;
            public WeaponStats W;
            public int CylinderStep;                              // shots since the last full turn
            public float CylinderAngle;                           // smoothed actual angle, snapped on a full turn
            public Vector3 Muzzle, MagGrab, SlideGrab, CoverGrab;  // rig space
            public bool Handgun;
            /// <summary>
            /// The mod whose sight is currently spawned; UpdateSight compares against it.
            /// </summary>
            public ItemId Mod;
            public GameObject Sight;
        }

        /// <summary>
        /// A thrown magazine copy: velocity and spin in the root's frame, and age in seconds.
        /// </summary>
        private sealed class Dropped
        {
            public GameObject Go;
            public Vector3 V;
            public Vector3 Spin;
            public float Age;
        }

        private Gun GetGun(ItemId item)
        {
            // A cached gun is returned as it was left, parts and sight included.
            if (_guns.TryGetValue(item, out var g)) return g;
            var go = WeaponModels.Spawn(item, _root, _template, _hq);
            g = new Gun { Item = item, Go = go, Root = go.transform, M = WeaponModels.Get(item), W = Weapons.Get(item) };
            g.Mag = Part(go.transform, "Mag", "Part_Mag", "Part_Round");
            g.Slide = Part(go.transform, "Slide", "Part_Slide", "Part_Bolt");
            g.Extra = Part(go.transform, "Extra", "Part_Cover");
            g.Cylinder = Part(go.transform, "Part_Cylinder");
            // Rest poses are read from the freshly spawned parts before anything moves them.
            if (g.Mag != null) g.MagRest = new Pose(g.Mag.localPosition, g.Mag.localRotation);
            if (g.Slide != null) g.SlideRest = new Pose(g.Slide.localPosition, g.Slide.localRotation);
            if (g.Extra != null) g.ExtraRest = new Pose(g.Extra.localPosition, g.Extra.localRotation);
            if (g.Cylinder != null) g.CylinderRest = g.Cylinder.localRotation;

            var rig = g.M.Rig;
            var muz = Part(go.transform, "Part_Muzzle", "Muzzle");
            // The muzzle is stored in gun-root space, from the muzzle part when present, otherwise
            // from the rig.
            g.Muzzle = muz != null ? go.transform.InverseTransformPoint(muz.position) : rig.Muzzle;

            // Same handgun test as IdlePlayerFor: support within 0.06 of the grip.
            g.Handgun = (rig.Support - rig.Grip).sqrMagnitude < 0.0036f;
            // Grab points prefer the model's meshes and fall back to the part's centre, then to
            // the rig's support point.
            g.MagGrab = g.M.Mag != null ? g.M.Mag.bounds.center : CentreOf(g.Mag, go.transform, rig.Support);
            g.SlideGrab = g.M.Slide != null ? HandleOf(g.M.Slide, g.Handgun) : CentreOf(g.Slide, go.transform, rig.Support);
            if (g.M.Extra != null) { var b = g.M.Extra.bounds; g.CoverGrab = rig.Hinge + new Vector3(0, b.max.y, b.center.z); }

            // None of the gun's renderers cast or receive shadows, inactive ones included.
            foreach (var r in go.GetComponentsInChildren<Renderer>(true)) { r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; r.receiveShadows = false; }
            return _guns[item] = g;
        }
        private static Transform Part(Transform root, params string[] names)
        {
            // Direct children are searched first, in the order the names are given.
            foreach (var n in names) { var t = root.Find(n); if (t != null) return t; }
            // Then every descendant, inactive ones included, in hierarchy order; the first match
            // against any name wins.
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
                foreach (var n in names) if (t.name == n) return t;
            return null;
        }
        private static Vector3 CentreOf(Transform part, Transform root, Vector3 fallback)
        {
            // No part gives the fallback; a part without a mesh gives its pivot in root space.
            if (part == null) return fallback;
            var mf = part.GetComponentInChildren<MeshFilter>(true);
            if (mf == null || mf.sharedMesh == null) return root.InverseTransformPoint(part.position);
            return root.InverseTransformPoint(mf.transform.TransformPoint(mf.sharedMesh.bounds.center));
        }
        /// <summary>Where a hand draws the slide: near the top rear for a handgun, otherwise the centroid of the vertices on
        ///  the outer side of the part.</summary>
        private static Vector3 HandleOf(Mesh slide, bool handgun)
        {
            var b = slide.bounds;
            if (handgun) return new Vector3(0, b.max.y - 0.006f, b.min.z + 0.022f);
            var vs = slide.vertices;
            // The outer side is the one with the larger x extent; with max.x 0.02 and min.x -0.015
            // that is +x, and vertices beyond 0.015 are averaged.
            var half = Mathf.Max(Mathf.Abs(b.min.x), Mathf.Abs(b.max.x));
            var side = Mathf.Abs(b.max.x) >= Mathf.Abs(b.min.x) ? 1f : -1f;
            var sum = Vector3.zero; int n = 0;
            foreach (var v in vs) if (v.x * side > half * 0.75f) { sum += v; n++; }
            // If no vertex passes, the mesh centre is used.
            return n > 0 ? sum / n : b.center;
        }

        /// <summary>Effects replayed from the server. The local player's own shots are already drawn by Fire, so their
        ///  shot and tracer echoes are skipped.</summary>
        public bool OnFx(FxKind kind, Vector3 at, int source, bool mine, Func<int, (bool ok, Vector3 muzzle, Vector3 fwd, float bright)> remoteMuzzle)
        {
            // The result is true where the effect was handled here; a shot with no known muzzle, a
            // player or animal hit, and any unmatched kind give false.
            switch (kind)
            {
                case FxKind.Shot:
                {
                    if (mine) return true;
                    var cls = RemoteClass(source);
                    // The remote shooter's counter advances on its shot, so the tracer that
                    // follows reads the same round through LastRound.
                    NextRound(source);
                    var (ok, muz, fwd, bright) = remoteMuzzle(source);
                    // No source position means no muzzle to draw at.
                    if (!ok) return false;
                    Fx.MuzzleFlash(muz, fwd, bright, false, 0f, cls);
                    Fx.EjectRemote(cls, muz, fwd);
                    return true;
                }
                case FxKind.Tracer:
                {
                    if (mine) return true;
                    var recipe = GunLooks.Get(RemoteClass(source), Fx.Tier);
                    if (!GunLooks.Tracer(recipe, LastRound(source))) return true;
                    var (ok, muz, _, _) = remoteMuzzle(source);
                    // Remote tracers use a fixed speed of 700 and 90% of the recipe's brightness,
                    // and are skipped when the shooter's muzzle is unknown.
                    if (ok) Fx.Tracer(muz, at, 700f, recipe.TracerBrightness * 0.9f);
                    return true;
                }
                case FxKind.BulletWood:
                case FxKind.BulletStone:
                case FxKind.BulletMetal:
                case FxKind.BulletDirt:
                case FxKind.BulletBody:
                case FxKind.BulletHead:
                {
                    // The impact faces away from the camera for own shots, and away from the
                    // shooter's muzzle for others when it is known.
                    var dir = at - _cam.transform.position;
                    if (!mine)
                    {
                        var (ok, muz, _, _) = remoteMuzzle(source);
                        if (ok) dir = at - muz;
                    }
                    Fx.BulletImpact(kind, at, dir);
                    // Only own body and head impacts drive the hit marker, with a head flag.
                    if (mine && (kind == FxKind.BulletBody || kind == FxKind.BulletHead)) Feedback.OnMyHit(at, kind == FxKind.BulletHead);
                    return true;
                }

                case FxKind.HitPlayer:
                case FxKind.HitAnimal:
                    // Player and animal hits only feed the hit marker for own shots.
                    if (mine) Feedback.OnMyHit(at, false);
                    return false;

                case FxKind.Explosion: Fx.RocketBurst(source, at); Fx.Explosion(at, 1f); return true;
                case FxKind.HeavyExplosion: Fx.ChargeBlast(at, Vector3.up, Explosives.Get(ItemId.BlastCharge).Scale); return true;
                case FxKind.Reload: return true;
            }

            return false;
        }
        /// <summary>The muzzle class a remote shooter fires with; rifle for guards and unknown shooters.</summary>
        private MuzzleClass RemoteClass(int source)
        {
            // Guards and shooters missing from the client's player list are treated as rifles.
            if (GuardView.IsGuard(source)) return MuzzleClass.Rifle;
            if (!_client.Players.TryGetValue(source, out var rp)) return MuzzleClass.Rifle;
            return GunLooks.ClassOf(rp.Held);
        }
        private void OnProjectile(ProjectileInfo info)
        {
            // Items with a ranged entry are left alone; all other projectiles are drawn with the
            // rocket launcher model's magazine mesh.
            if (Ranged.Get(info.Item) != null) return;
            var model = WeaponModels.Get(ItemId.RocketLauncher);
            var from = new Vector3(info.X, info.Y, info.Z);
            // The player's own projectile starts at the visible muzzle when a projectile weapon is
            // in hand, rather than at the reported point.
            if (info.Source == _client.MyId && _cur != null && _cur.W.Projectile)
                from = _cur.Root.TransformPoint(_cur.Muzzle);
            Fx.SpawnRocket(in info, model.Mag, model.MagSlots, from);
        }
    }
}
