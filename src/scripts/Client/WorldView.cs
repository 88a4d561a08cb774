/*
 * Keeps the client-side visual state for the world (structures, resource nodes, crates, smelters,
 * doors, aircraft, turrets, held items and other players) in per-id dictionaries and small rig
 * classes. The methods shown advance that state by a frame's dt. They fade puff blobs, drive the
 * first-person view model from equip, swing, bob and recoil timers, and sync one body per
 * connected player. Remote bodies take either a full avatar or a simple limb rig. The nearest
 * swimmers are published to global shader properties, and camera fog switches to a depth-tinted
 * water look while the eye is below the surface.
 */
using System;
using System.Collections.Generic;
using GaldaLix.Shared;
using LiteNetLib;
using UnityEngine;

namespace GaldaLix.Client;

/// <summary>
/// MonoBehaviour that owns world instancing and remote-player visuals.
/// </summary>
public sealed partial class WorldView : MonoBehaviour {
    // ----- structures + doors ------------------------------------------------
    readonly Dictionary<int, StructVis> _structVis = new Dictionary<int, StructVis>();
    readonly List<StructVis> _fires = new List<StructVis>();
    readonly Dictionary<int, NodeVis> _nodes = new Dictionary<int, NodeVis>();
    readonly List<NodeVis> _nodeList = new List<NodeVis>();
    readonly List<NodeVis> _nearNodes = new List<NodeVis>();

    // Node draw distance; the fog distance below always leads it.
    float NodeDrawDistance = 200f;
    public float DayTimeOverride = -1f;
    float _fogDistance = 300f;
public float SwingOverride = -1f;
    public Quaternion CameraRot = Quaternion.identity;

    readonly Dictionary<int, GameObject> _structures = new Dictionary<int, GameObject>();
    readonly Dictionary<int, DoorAnim> _doors = new Dictionary<int, DoorAnim>();

    class CrateRig {
    public Transform Body, Lid, Chute, Straps;
    public Vector3 Shown;
    public bool Placed, Landed;
    public float Sway;
    public Vector3 ChuteRest;
    public Vector3 ChuteScale;
    public Quaternion LidRest;
    public Vector3 CollapseDir;
    public float Collapse = -1f;
}
readonly Dictionary<int, CrateRig> _crateRigs = new Dictionary<int, CrateRig>();
    static readonly Vector3 FurnaceChimney = new Vector3(0, 1.5f, -0.05f);

static readonly Vector3[] SmelterStacks = {
    new Vector3(0.92f, 2.58f, 0f), new Vector3(-0.12f, 2.58f, 0.25f),
};
static readonly Vector3 SmelterMouth = new Vector3(0, 0.85f, 1.17f);
static readonly Vector3 SmelterGauge = new Vector3(0, 1.55f, 0.86f);
    static readonly Vector3 SmokeWind = new Vector3(1.1f, 0, 0.45f);
public static bool FxSparks = true, FxBody = true, FxSound = true;
    readonly Dictionary<int, SmelterVis> _smelterVis = new Dictionary<int, SmelterVis>();

    sealed class SmelterVis {
        public Structure S;
        public Transform Root;
        public Light Glow;
        public Transform Fill;
        public Renderer FillR;
        public Renderer Back;
        public float Burst = -10f;
        public float Smoke;
        public byte LastHeat;
    }
    readonly List<int> _depGone = new List<int>();

    class NodeVis {
    public int Id;
    public NodeKind Kind;
    public GameObject Go;
    public Transform T;
    public Vector3 Pos;
    public float Yaw;
    public float Phase;
    public float Rustle;
    public bool Near;
    public float Shake;
    public float ShakeAmp;
    public Vector3 ShakeAxis = Vector3.right;
    public GameObject Stump;
    public ModelEntry Model;
    public Vector3 ModelPos, ModelScale;
    public float Height = 6f;
    public int SpotSeq = -1;
    public int SpotLayer = -1;
    public float Squash, SquashTo;
    public float Breaking;
    public MeshFilter[] Surface;
    public bool SurfaceLooked;
    public Vector3 SpotLocal, SpotLocalN;
    }

    readonly NodeVis[] _spotTrees = new NodeVis[4], _spotRocks = new NodeVis[4];
    readonly float[] _spotTreeD = new float[4], _spotRockD = new float[4];

    readonly HashSet<string> _reportedFailures = new HashSet<string>();

    class StructVis {
    public StructureKind Kind;
    public BuildGrade Grade;
    public GameObject Root;
    public MeshFilter Filter;
    public MeshRenderer Renderer;
    public GameObject Fire;
    public Light FireLight;
    public GameObject Models;
    public Transform[] Parts;
    public Renderer PartLight;
    public int RoofJoin = -1;
    public int CurtainSlats = -1;
    public bool Lit;
    public bool Built;
}

    readonly Dictionary<Material, Material> _wet = new Dictionary<Material, Material>();

    class DoorAnim {
    public Structure S;
    public float T;
    public Renderer Light;
    public float HoldUntil;
    public float SwingSeconds;
}
/// <summary>
/// Shader property ids are resolved once so the per-frame global uploads in SwimmersToWater skip
/// the string lookup.
/// </summary>
static readonly int SwimmersId = Shader.PropertyToID("_CinderSwimmers");
static readonly int SwimmerCountId = Shader.PropertyToID("_CinderSwimmerCount");
/// <summary>
/// Static and sized to four, so every instance writes into the same four shader slots;
/// SwimmersToWater overwrites them each call.
/// </summary>
static Vector4[] _swimmers = new Vector4[4];
/// <summary>
/// Squared eye distances kept parallel to the _swimmers slots, used to find which slot to evict
/// once all four are taken.
/// </summary>
readonly float[] _swimDist = new float[4];
/// <summary>
/// A blob with Life at or below zero is skipped; the list is never shrunk here.
/// </summary>
void UpdateBlobs(float dt) {
    foreach (var b in _blobs) {
        if (b.Life <= 0f) continue;
        b.Life -= dt;
        if (b.Life <= 0f) { b.Go.SetActive(false); continue; }
        // a runs from 1 down to 0 over the blob's life. Scale grows from Size at a = 1 to 1.4 ×
        // Size at a = 0, so with Size 2 a blob at half life is 2 × 1.2 = 2.4 units.
        float a = b.Life / b.Max;
        b.Go.transform.localScale = Vector3.one * (b.Size * (1.4f - a * 0.4f));
        // Opacity rides alpha.
        Color c = b.Mat.GetColor("_Color");
        c.a = a;
        b.Mat.SetColor("_Color", c);
    }
}
// ----- world visuals ---------------------------------------------------------

    class Blob {
        public GameObject Go;
        public Material Mat;
        public float Life, Max, Size;
    }
    readonly List<Blob> _blobs = new List<Blob>();

    readonly Tweens _tweens = new Tweens();
    readonly Faller[] _fallers = new Faller[3];
    readonly List<Transform> _tokens = new List<Transform>();

    readonly Dictionary<int, PlaneVis> _planeVis = new Dictionary<int, PlaneVis>();
    readonly Dictionary<int, FlareVis> _flareVis = new Dictionary<int, FlareVis>();
    readonly List<int> _airGone = new List<int>();
    readonly Dictionary<int, LidVis> _lids = new Dictionary<int, LidVis>();

    class PlaneVis { public Transform T; public Vector3 Last; }
    class FlareVis { public GameObject Go; public Light L; public Vector3 Last; }
    class LidVis { public Structure S; public Transform Pivot; public StructureKind Kind; public float T; }
    readonly Dictionary<int, StructureKind> _structureKinds = new Dictionary<int, StructureKind>();
    readonly Dictionary<int, float> _structureHp = new Dictionary<int, float>();
    float _idleHp = -1f;
    ItemId _idleItem = ItemId.Count;
    float _camKick = 1f;
    float _jumpT = 1f;
    float _knockSide = 1f;
    readonly List<NodeVis> _pendingCracks = new List<NodeVis>();
    float _fpPlanAt = -10f;
    float _usedAt = -10f;
    readonly Dictionary<int, float> _takeDowns = new Dictionary<int, float>();
    readonly List<(GameObject, Vector3, Vector3, float, float)> _lifted = new List<(GameObject, Vector3, Vector3, float, float)>();
    readonly Dictionary<GaldaLix.Shared.ItemId, GameObject> _heldObjects = new Dictionary<GaldaLix.Shared.ItemId, GameObject>();
    ItemId _heldItem = ItemId.Count;
    ItemId _heldShownItem = ItemId.Count;
    int _heldSlot = -1;
    public float BowNock = 1f;

    readonly Dictionary<int, TurretModel.Rig> _turretRigs = new Dictionary<int, TurretModel.Rig>();
    readonly List<int> _turretRigsGone = new List<int>();
    float _equip = 1f; // 0 hidden, 1 shown
    float _eyeHeight = 1.6f;
    float _dipT = 1f;
    bool _wasGrounded = true;
    float _swingT = -1f;
    float _swingWindup = 0.20f;
    float _swingLength = 0.6f;
    double _swingStartAt = -10.0;
    float _meleeKickT = 1f;
    float _predictedHitAt = -10f;

    void UpdateHeld(float dt, ItemId item, int slot, bool grounded) {
        if (item != _heldItem || slot != _heldSlot) {
            // Switching items or slots restarts the equip cycle at 0 so the old item lowers first.
            // The first equip starts from slot -1 and so skips the lowering.
            if (_heldSlot >= 0) _equip = 0f;
            _heldItem = item;
            _heldSlot = slot;
        }
        float before = _equip;
        // Equip rises at 3.2 per second, so a full lower-and-raise takes about 0.31 s.
        _equip = Mathf.Min(1f, _equip + dt * 3.2f);
        // While DrawFreeze is set, equip is pinned to the raising half, from 0.5 to 1.
        if (WeaponView.DrawFreeze >= 0f) _equip = 0.5f + 0.5f * Mathf.Clamp01(WeaponView.DrawFreeze);
        // When equip crosses 0.5 the item is at its lowest, so the shown model changes then and
        // the swap is hidden.
        if (before < 0.5f && _equip >= 0.5f || _heldShown == null || before >= 1f) ShowHeld(_heldItem);

        // Lower rises 0→1 on an ease-in over the first half, then falls 1→0 on an OutBack curve
        // with overshoot 1.4 as the new item comes up.
        float lower = _equip < 0.5f ? Ease.InQuad(_equip * 2f) : 1f - Ease.OutBack((_equip - 0.5f) * 2f, 1.4f);
        float moving = Mathf.Clamp01(_speed / 4.5f);
        bool sprinting = _speed > 5.75f;
        // The factor 1 - exp(-dt × k) makes the smoothing independent of frame rate; at dt 0.016
        // and k 8 it closes about 12% of the gap per frame.
        _bobAmount = Mathf.Lerp(_bobAmount, grounded ? moving : 0f, 1f - Mathf.Exp(-dt * 8f));
        _sprintBlend = Mathf.Lerp(_sprintBlend, sprinting ? 1f : 0f, 1f - Mathf.Exp(-dt * 6f));
        _bobPhase += dt * _speed * 2.2f;
        // 200π is a whole number of 2π periods, so wrapping keeps float precision without any jump
        // in the sine-based bob.
        if (_bobPhase > Mathf.PI * 200f) _bobPhase -= Mathf.PI * 200f;

        // While SwingOverride is 0 or more, the swing is posed at that fraction of its length and
        // does not advance. With windup 0.2 and cooldown 0.6, length is clamp(0.57, 0.45, 0.82) =
        // 0.57, so an override of 0.5 gives _swingT 0.285.
        if (SwingOverride >= 0f) {
            var held = _heldItem;
            _swingStyle = Melee.StyleOf(held);
            _swingWindup = Melee.Windup(held);
            float cooldown = held == ItemId.None ? 0.6f : Items.Get(held).Cooldown;
            _swingLength = Mathf.Clamp(cooldown * 0.95f, _swingWindup + 0.25f, _swingWindup + 0.62f);
            _swingT = SwingOverride * _swingLength;
            _swingConnected = SwingOverrideHit;
            _hitStop = 0f;
            _swingBack = SwingOverrideBack;
        } else if (_swingT >= 0f) {
            // Hit-stop freezes swing time and lets it resume afterwards.
            if (_hitStop > 0f) _hitStop -= dt;
            else _swingT += dt;
            // The swing time is clamped to the windup at the strike point, so a long frame cannot
            // skip past the moment the hit lands. The check only runs while _swingStruck is false.
            if (!_swingStruck && _swingT >= _swingWindup) {
                _swingT = _swingWindup;
                Strike();
            }
            // -1 marks no swing in progress; the branch above is only entered at 0 or more.
            if (_swingT >= _swingLength) _swingT = -1f;
        }

        _recoil = Mathf.Max(0f, _recoil - dt * 6f);
        // Each curve is multiplied by a 0-or-1 gate so it contributes nothing once its timer has
        // finished. Recoil decays at 6 per second, so a full kick lasts about 0.17 s.
        float kick = Ease.Kick(1f - _recoil) * (_recoil > 0f ? 1f : 0f);
        float jump = Ease.Kick(_jumpT) * (_jumpT < 1f ? 1f : 0f);
        float land = _dip * 2.5f * Ease.Kick(_dipT) * (_dipT < 1f ? 1f : 0f);

        var motion = new ViewModel.Motion {
            Lower = lower,
            Raising = _equip >= 0.5f && _equip < 1f,
            Raise = Mathf.Clamp01((_equip - 0.5f) * 2f),
            SwingT = _swingT,
            Windup = _swingWindup,
            SwingLength = _swingLength,
            Connected = _swingConnected,
            Style = _swingStyle,
            Backhand = _swingBack,
            Kick = kick,
            Jump = jump,
            Land = land,
            Sprint = _sprintBlend,
            Aim = _aimBlend,
            Crouch = _client.Motor.Crouched ? 1f : 0f,
            BobPhase = _bobPhase,
            BobAmount = _bobAmount,
            Wall = _wall,
            Yaw = _client.Yaw,
            Pitch = _client.Pitch,
            Swim = Ease.InOutSine(_swimBlend),
            SwimPhase = _swimPhase,
        };
        // The motion struct is passed by readonly reference, and the view model does all bone
        // posing from it.
        _vm.Animate(dt, in motion);
    }

    /// <summary>
    /// Keyed by player id. An entry is destroyed and rebuilt when the character look version or the
    /// bot flag no longer matches.
    /// </summary>
    readonly Dictionary<int, RemoteBody> _players = new Dictionary<int, RemoteBody>();

    // Remote ids left out of the draw pass; UpdatePlayers' visibility gate.
    public readonly HashSet<int> HiddenPlayers = new HashSet<int>();
    sealed class RemoteBody {
        public GameObject Root;
        public int Look;
        public bool Bot;
        public Transform Body, Torso, Head, LegL, LegR, ArmL, ArmR, Hand;
        public GameObject HandObject;
        public ItemId HandItem = ItemId.Count;
        public Vector3 LastPos;
        public float Speed;
        public float Phase;
        public float Swing, Crouch, Death, Flinch;
        public bool HasPos;
        public PlayerAvatar Avatar;
    }

    void UpdatePlayers(float dt) {
        PlayerAvatar.World = _client.World;
        foreach (var kv in _client.Players) {
            var p = kv.Value;
            bool valid = CharacterLibrary.Instance != null && CharacterLibrary.Instance.Valid;
            // With no valid character library, vehicles are told to show placeholder sitters
            // instead of avatars.
            if (_vehicles != null) _vehicles.PlaceholderSitters = !valid;
            bool local = p.Id == _client.MyId;
            Transform seat = null; int seatIndex = -1;
            var seated = valid && _vehicles != null && _vehicles.TryGetSeat(p.Id, out seat, out seatIndex, out var seatKind);
            bool inThird = local && !seated && valid && ThirdPerson;
            // The local player's body is hidden in first person and while seated in a first-person
            // vehicle. It is only deactivated if it exists and is still active, so the hide runs
            // once and not every frame.
            if (local && !inThird) {
                if (!seated || _vehicles.FirstPerson) {
                    if (!_players.TryGetValue(p.Id, out var body) || !body.Root.activeSelf) continue;
                    body.Root.SetActive(false);
                    if (body.Avatar != null) body.Avatar.SetVisible(false);
                    continue;
                }
            }
            // In third person, the local player is drawn from a proxy snapshot and always as a
            // full body, never as a bot.
            var view = inThird ? SelfProxy(p) : p;
            var bot = p.Bot && !inThird;
            // A cached body built for an old look version or the other bot state cannot be updated
            // in place, so it is destroyed and rebuilt below.
            if (_players.TryGetValue(p.Id, out var b) && (b.Look != CharacterLibrary.LookVersion || b.Bot != bot)) {
                UnityEngine.Object.Destroy(b.Root);
                _players.Remove(p.Id);
                b = null;
            }
            if (b == null) _players[p.Id] = b = CreateBody(p.Id, bot);
            // Seated reads as present even at distances the view would cull it.
            bool shown = seated || inThird || (view.Visible && !HiddenPlayers.Contains(p.Id));
            if (b.Root.activeSelf != shown) b.Root.SetActive(shown);
            if (b.Avatar != null) b.Avatar.SetVisible(shown);
            // Clearing HasPos keeps the first frame after reappearing from reading the whole jump
            // since the last sighting as speed. Clearing Death stops an old death pose from
            // replaying.
            if (!shown) { b.HasPos = false; b.Death = 0f; continue; }
            var pos = new Vector3(view.X, view.Y, view.Z);
            if (b.Avatar != null) {
                if (seated) {
                    // The seat transform carries the vehicle's motion; never pace it across frames.
                    b.HasPos = false;
                    b.Avatar.DriveSeated(p, seat, seatIndex, dt, Cam.transform.position, Settings.IsMobile); continue;
                }
                // The avatar path places the root itself and hands the pose to the avatar. Only
                // the fallback rig below estimates speed.
                b.LastPos = pos;
                b.HasPos = true;
                b.Root.transform.SetPositionAndRotation(pos, Quaternion.Euler(0, view.Yaw, 0));
                b.Avatar.Drive(view, pos, dt, Cam.transform.position, Settings.IsMobile);
                continue;
            }
            if (b.HasPos && dt > 0.0001f) {
                // Speed is horizontal distance over dt. Moving 0.1 m in 0.02 s gives 5 m/s; it is
                // capped at 10 and smoothed so teleports and network jitter do not spike the gait.
                float inst = new Vector2(pos.x - b.LastPos.x, pos.z - b.LastPos.z).magnitude / dt;
                b.Speed = Mathf.Lerp(b.Speed, Mathf.Min(inst, 10f), 1f - Mathf.Exp(-dt * 8f));
            }
            b.LastPos = pos;
            b.HasPos = true;
            b.Root.transform.SetPositionAndRotation(pos, Quaternion.Euler(0, p.Yaw, 0));
            // The hand model is rebuilt only when the held item changes. HandItem starts at
            // ItemId.Count, so the first frame normally builds one.
            if (b.HandItem != p.Held) {
                b.HandItem = p.Held;
                if (b.HandObject != null) UnityEngine.Object.Destroy(b.HandObject);
                b.HandObject = MakeHeld(p.Held, b.Hand, false);
            }
            AnimateBody(b, p, dt);
        }
    }
    void SwimmersToWater() {
        // count restarts each call, so only the first count slots are meaningful; stale entries
        // past it stay in the array but fall outside the uploaded count.
        int count = 0;
        Vector3 eye = Cam != null ? Cam.transform.position : Vector3.zero;
        foreach (var body in _players.Values) {
            var avatar = body.Avatar;
            if (avatar == null || !avatar.IsSwimming || body.Root == null || !body.Root.activeSelf) continue;
            Transform hips = avatar.Animator.GetBoneTransform(HumanBodyBones.Hips);
            Vector3 at = hips != null ? hips.position : avatar.transform.position;
            float dist = (at - eye).sqrMagnitude;
            // The first four active swimmers fill slots in order. Each later one replaces the
            // farthest slot only if it is nearer. With slot distances 4, 9, 1, 16, a fifth at 2
            // replaces the 16, and one at 20 is dropped.
            int slot = count < 4 ? count++ : -1;
            if (slot < 0) {
                // Full: replace the farthest swimmer if this one is nearer.
                int far = 0;
                for (int k = 1; k < 4; k++) {
                    if (_swimDist[k] > _swimDist[far]) far = k;
                }
                if (dist >= _swimDist[far]) continue;
                slot = far;
            }
            _swimDist[slot] = dist;
            // The w component scales 1.35 by avatar height over 1.8, so a 1.8 m avatar gives 1.35
            // and a 1.2 m one gives 0.9.
            _swimmers[slot] = new Vector4(at.x, at.y, at.z, 1.35f * avatar.Entry.Height / 1.8f);
        }
        Shader.SetGlobalVectorArray(SwimmersId, _swimmers);
        Shader.SetGlobalFloat(SwimmerCountId, count);
    }
    static void AnimateBody(RemoteBody b, RemotePlayer p, float dt) {
        // Crouch moves linearly at 6 per second. Death climbs at 2.2 per second and caps at 1
        // (about 0.45 s), and snaps back to 0 the moment the player is alive again.
        b.Crouch = Mathf.MoveTowards(b.Crouch, p.Crouched ? 1f : 0f, dt * 6f);
        b.Death = p.Dead ? Mathf.Min(1f, b.Death + dt * 2.2f) : 0f;

        b.Swing = Mathf.Max(0f, b.Swing - dt * 2.8f);
        b.Flinch = Mathf.Max(0f, b.Flinch - dt * 3.0f);

        float moving = Mathf.Clamp01(b.Speed / 4.5f);
        float sprint = Mathf.Clamp01((b.Speed - 4.5f) / 2.5f);
        // Gait speed is 3 + 1.5 × speed radians per second above 0.2 m/s. At 4.5 m/s that is 9.75
        // rad/s with moving 1 and sprint 0; sprint reaches 1 at 7 m/s.
        b.Phase += dt * (b.Speed > 0.2f ? 3.0f + b.Speed * 1.5f : 0f);
        // Ease the walk cycle to rest (snapped to a stand) instead of freezing mid-stride.
        if (moving < 0.05f) b.Phase = Mathf.MoveTowards(b.Phase, Mathf.Round(b.Phase / Mathf.PI) * Mathf.PI, dt * 4f);
        // 300π is 150 full periods, so the wrap leaves sine and cosine unchanged.
        if (b.Phase > 1000f) b.Phase -= 300f * Mathf.PI;
        float ph = Mathf.Sin(b.Phase);

        float legAmp = Mathf.Lerp(30f, 48f, sprint) * moving;
        float armAmp = Mathf.Lerp(24f, 50f, sprint) * moving;
        // Crouch fades out as the death pose takes over, so a crouched player who dies does not
        // stack both offsets.
        float cr = b.Crouch * (1f - b.Death);
        float bob = Mathf.Abs(Mathf.Cos(b.Phase)) * 0.04f * moving * (1f + sprint);

        // The bounce ease drives the drop and fall-over, and the cubic ease blends the live pose
        // out. Each limb below multiplies its live angle by (1 - dp) and adds a fixed death angle
        // scaled by dp.
        float d = Ease.OutBounce(b.Death);
        float dp = Ease.OutCubic(b.Death);
        float shake = Ease.Wobble(1f - b.Flinch, 1.5f) * (b.Flinch > 0f ? 1f : 0f);

        // The body drops 0.42 when fully crouched, bobs up to 0.08 at full sprint, and sinks 0.62
        // as it falls.
        b.Body.localPosition = new Vector3(0f, -0.42f * cr + bob * (1f - b.Death) - 0.62f * d, 0f);
        b.Body.localRotation = Quaternion.Euler(-86f * d, 0f, 8f * dp);

        b.LegL.localRotation = Quaternion.Euler((ph * legAmp - 62f * cr) * (1f - dp) - 10f * dp, 0f, -12f * dp);
        b.LegR.localRotation = Quaternion.Euler((-ph * legAmp - 62f * cr) * (1f - dp) + 6f * dp, 0f, 16f * dp);
        b.Torso.localRotation = Quaternion.Euler((22f * cr + 4f * moving + 12f * sprint) * (1f - dp) - 14f * shake, 0f, 0f);
        // Pitch is clamped to ±60° so the head cannot turn past the neck. The flinch wobble tips
        // head and torso back while Flinch is above zero.
        b.Head.localRotation = Quaternion.Euler((Mathf.Clamp(p.Pitch, -60f, 60f) - 22f * cr - 10f * sprint) * (1f - dp) - 25f * dp - 12f * shake, 0f, 18f * dp);

        float age = 1f - b.Swing;
        float fwd = b.Swing > 0f
            ? age < DoorSwingSeconds ? -Ease.OutQuad(age / DoorSwingSeconds)
                       : Ease.OutBack((age - DoorSwingSeconds) / 0.7f, 1.2f) * (1f - Ease.InQuad((age - DoorSwingSeconds) / 0.7f)) * 1.4f
            : 0f;
        b.ArmL.localRotation = Quaternion.Euler((-ph * armAmp - 10f * cr) * (1f - dp), 0f, -6f - 60f * dp);
        float rArm = -55f + ph * armAmp * DoorSwingSeconds - 75f * fwd + Mathf.Clamp(p.Pitch, -40f, BowZoomFieldOfView) * 0.5f;
        b.ArmR.localRotation = Quaternion.Euler(rArm * (1f - dp) - 20f * dp, 0f, 6f + 60f * dp);
    }
    public bool Underwater { get; private set; }
    void ApplyUnderwater(Vector3 view) {
        // Depth is the water surface height at the eye's x and z minus the eye height. Anything
        // over 2 cm counts as submerged.
        float depth = Swim.SurfaceAt(_client.Field, view.x, view.z) - view.y;
        Underwater = depth > 0.02f;
        // Above water, fog and camera settings are left untouched.
        if (!Underwater) return;

        Color tint = _dayNight.FogColor;
        // Water colour is scaled by the brightness of the current fog colour, with a floor of
        // 0.08, so night water darkens without going fully black.
        float lumi = Mathf.Clamp(tint.maxColorComponent, 0.08f, 1f);
        // The shallow-to-trench blend spans 0 to 12 m of depth. At 6 m, bottom is 0.5.
        float bottom = Mathf.Clamp01(depth / 12f);
        Color shallow = new Color(0.09f, 0.33f, 0.36f);
        Color trench = new Color(0.02f, 0.12f, 0.17f);
        Color water = Color.Lerp(shallow, trench, bottom) * lumi;
        water.a = 1f;

        RenderSettings.fogColor = water;
        const float threeMetreDensity = 1.85f;
        // Density runs from 1.85/26 ≈ 0.071 at the surface to 1.85/13 ≈ 0.142 at 12 m or deeper.
        // At 6 m the divisor is 19.5, giving about 0.095.
        RenderSettings.fogDensity = threeMetreDensity / Mathf.Lerp(26f, 13f, bottom);
        RenderSettings.ambientIntensity = Mathf.Lerp(0.9f, 0.55f, bottom);
        // A solid clear in the water colour stops the skybox from showing past the fog.
        Cam.clearFlags = CameraClearFlags.SolidColor;
        Cam.backgroundColor = water;
    }
}
