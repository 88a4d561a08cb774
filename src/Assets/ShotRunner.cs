using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GaldaLix.Shared;
using GaldaLix.Client;
using UnityEngine;
using Button = GaldaLix.Client.Controls.Button;

namespace GaldaLix.Client {

// Acceptance shots, invoked as coroutines from GameRoot.Step. Each drives the game the same way a player's hands
// would (no mouse over the window, so input is fed through Controls: held buttons), and each ends by comparing what
// you see with what you asked for, so a reported pass can be stated rather than judged from memory.
public sealed partial class ShotRunner : MonoBehaviour {
    string _airFollow;
    float _airDist, _airHeight, _airAngle;   // airdrop follow, so screenshots ride a given item instead of racing a
                                             // falling crate to a fixed spot in the fog

    // jitter limits: normal idle sway is under half a degree at the knee
    public const float JitterLimit = 8f, KneeLimit = 20f, FootLimit = 45f;
    public const float SupportLimit = 0.03f;         // the weak hand's grip may wander from its best mesh spot this
                                                     // far in metres, and no more
    public const float SpineShareLimit = 0.42f;      // the forward tilt of the weapon belongs in the hip joint during
                                                     // the running and strafing crouches, not in the spine
    UnityEngine.GameObject _plain;                               // a flat copy of what the camera drew, for telling a
                                                     // shader fault from geometry

    // finger-grip limits, measured against a correct machine: a static hold waits out the blend, so any drift of a
    // finger is a scene object that moved or a target that changed, and both must stay exactly put
    public const float HandJumpMm = 5f, FingerJumpDeg = 6f;
    public const float StringLimit = 0.01f;      // the string may stretch this many metres (10 mm) under a two-arm
                                                 // hold before the line reads as a direct tie
    public const float ArrowLimit = 1f;          // the arrow stays on the string to within a degree when the
                                                 // equipment is not changing; above that it is floating off on its
                                                 // own terms
    public const float TorsoLimit = 0.010f;          // 1 cm: the body's lateral placement is the balance's business,
                                                     // not the grip's

    static public bool FireHeld;
    bool _botBow, _botBowAim;     // bot orders: bow, and whether to hold the string, and to what elevation and length
    float _botPitch, _botBowFwd, _botBowYaw;
    float _hillYaw;               // the hill test's travel direction; zero until chosen, then held, so the bot keeps
                                  // going into the hill instead of twitching between two writes of the same road

    public const float HitchLimit = 1.5f;     // a frame this long is a stall: a live frame takes tens of milliseconds
    CrashProbe _probe;
    Button _heldShow;

    public const float GrabLimit = 0.030f;     // each hand's closure may fall this far (3 cm, roughly a finger pad)
                                               // while it sits still with a clear reason
    bool _ilog;
    float _grabWorst;
    int _grabFails;
    Vector2? _botAim;
    // clear: the ground around the view the picture is about to be taken from must be floor, because when the walk
    // shots aim at (0,0) from a character already standing in a building, that whole building is closer to camera
    // than the character and hides it - and the next body/view/crouch fails for a reason that has nothing to do
    // with gait
    public const float ClearLimit = 0.2f;      // metres

    public static Vector2? Move;      // a walk order for the player, or null
    // idlesmooth: knee within 6 degrees of the planted reference, each foot's pitch within 10, the feet no more than
    // 10 degrees apart, the front-back legs 20 or more
    public const float KneeStraight = 6f, FootStraight = 10f;
    public const float KneeSide = 10f, FootSide = 20f;
    public const float KneeWobble = 1.2f, KneeTurns = 6f;
    public const float FootPitchLimit = 8f;
    bool _watching;
    Vector2 _home;      // where the watch teleports the player back to after an auto-fix teleports it away, so the
                        // next rep keeps the whole session's layout and lighting instead of a new part of the pen
    int _lastPosed;
    Vector2 _clear;  // ground point for clearLook
    public const float ArmTrunkLimit = 0.005f;
    public const float AnkleTwistLimit = 12f;
    public const float ToeOutLimit = 10f;
    public static bool HideHud;        // every bit of interface over the picture, for screenshots to post
    public static bool AimOverride;          // a rifle pitch is set right now: the sweep must not also be writing aim
    public static bool Walking, Sprinting;   // the player's gait this frame, for the walk shots
    public static float WalkYaw;             // where "walkdir" points the body this frame
    public static bool SwimUp;               // a surface-swim shot: drive the hand/camera shaping as if at the surface

    GameRoot _root;
    string[] _lines;
    string _dir;
    Vector3 _wall, _cupboard;
    GameClient _bot;
    float _botUntil;
    int _botSlot;
    bool _botCrouch, _botStay, _botSeated;
    Vector3? _botGoal;
    float _botGoalYaw;
    bool _botArrived;

    // a screenshot order: where the camera stands and which way it faces, both relative to the player, so the same
    // angle means the same thing wherever the stakes are planted
    float _followDist, _followHeight, _followAngle, _followYaw;

    IEnumerator AirWait(string what, float max) {
        var end = Time.time + max;
        while (Time.time < end) {
            var c = _root.Client;
            var hit = what == "open"
                ? c.Structures.All.Values.Any(s => s.Kind == StructureKind.SupplyCrate && s.Open)
                : c.Crates.Count > 0 && c.Crates.Values.First().Landed;
            if (hit) break;
            yield return null;
        }
    }

    bool AirdropCmd(string[] p, WorldView view, out IEnumerator wait) {
        float AI(int i) => float.Parse(p[i], System.Globalization.CultureInfo.InvariantCulture);
        wait = null;
        if (p[0] != "airdrop" || p.Length < 2) return false;
        var c = _root.Client;

        // call dx dz: ask for a drop this far from the player
        if (p[1] == "call") { c.SendAdminAirdrop(c.RenderX + AI(2), c.RenderZ + AI(3)); return true; }

        // wait what [max]: the drop takes its time and a screenshot after a fixed wait races it, so the shot waits
        // on the thing itself
        if (p[1] == "wait") { wait = AirWait(p[2], p.Length > 3 ? AI(3) : 90f); return true; }

        // cam crate|plane|flare|off d h a: follow the newest one, rather than being aimed at a spot in absolute
        // coordinates that a falling drop walks straight through
        if (p[1] == "cam") {
            if (p[2] == "off") { _airFollow = null; view.CameraOverride = false; return true; }
            _airFollow = p[2]; _airDist = AI(3); _airHeight = AI(4); _airAngle = AI(5);
            AirdropFollow();
            return true;
        }

        // open: stand at the airdrop crate and open it, asking again once if it did not open
        if (p[1] == "open") { wait = AirOpen(view); return true; }

        // truck: spawn the pickup, teleport beside it, open it, put fuel in its tank and something in its trunk
        if (p[1] == "truck") { wait = AirTruck(); return true; }

        // log: what the world agrees the drop is doing
        if (p[1] == "log") { Log("airdrop " + (p.Length > 2 ? p[2] : "") + ": " + AirLine()); return true; }
        return false;
    }

    string AirLine() {
        var c = _root.Client;
        var cr = c.Crates.Values.FirstOrDefault();
        return $"flares {c.FlaresInAir.Count} planes {c.Planes.Count} crates {c.Crates.Count}" +
            (cr != null ? $" crate at {cr.Pos} chute {cr.Chute} landed {cr.Landed} smoke {c.SmokeLeft(cr.Id):0}s" : "") +
            $" real models: crate {AirdropModels.HasReal(AirdropModels.Kind.Crate)} chute {AirdropModels.HasReal(AirdropModels.Kind.Chute)} plane {AirdropModels.HasReal(AirdropModels.Kind.Plane)}";
    }

    IEnumerator AirOpen(WorldView view) {
        var c = _root.Client;
        var st = c.Structures.All.Values.FirstOrDefault(x => x.Kind == StructureKind.SupplyCrate);
        if (st == null) { Log("airdrop open: no crate"); yield break; }

        // stand close and low and look up at it, so the picture reads as opening a crate rather than as scenery
        c.SendAdminTeleport(st.X - 0.975f - 1.3f, st.Z);
        yield return new WaitForSeconds(KneeWobble);
        view.CameraOverride = false;
        _airFollow = null;
        var eye = new Vector3(c.RenderX, c.RenderY + view.EyeHeight, c.RenderZ);
        var d = new Vector3(st.X, st.Y + 1.068f, st.Z) - eye;
        _root.Controls.Yaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
        _root.Controls.Pitch = -Mathf.Atan2(d.y, new Vector2(d.x, d.z).magnitude) * Mathf.Rad2Deg;
        yield return new WaitForSeconds(0.4f);
        c.SendInteract();               // opens
        yield return new WaitForSeconds(2.3f);
        if (c.OpenContainerId != st.Id) { c.SendInteract(); yield return new WaitForSeconds(0.8f); } // not open yet:
                                                                    // ask again once
        Log($"airdrop open: container {c.OpenContainerId} (crate {st.Id}) open {st.Open}");
    }

    // The pickup: fuel and wood go in by the same two moves a player makes (fuel to the tank slot, wood to the bed),
    // and the storage is opened directly after standing behind it instead of by the interact ray
    IEnumerator AirTruck() {
        var c = _root.Client;
        c.SendAdminVehicle(VehicleKind.Truck);
        c.SendAdminGive(ItemId.LowGradeFuel, 60);
        c.SendAdminGive(ItemId.Wood, 40);
        yield return new WaitForSeconds(1.5f);
        var me = new Vector3(c.RenderX, 0f, c.RenderZ);
        var v = c.Vehicles.Values.Where(x => x.Kind == VehicleKind.Truck)
            .OrderBy(x => (x.State.Pos.X - me.x) * (x.State.Pos.X - me.x) + (x.State.Pos.Z - me.z) * (x.State.Pos.Z - me.z))
            .FirstOrDefault();
        if (v == null) { Log("airdrop truck: no pickup"); yield break; }
        var sp = VehicleDefs.StoragePos(v.State, v.Kind);
        var fwd = v.State.Rot.Rotate(new Vec3(0, 0, -1));
        c.SendAdminTeleport(sp.X + fwd.X * 2f, sp.Z + fwd.Z * 2f);
        yield return new WaitForSeconds(KneeWobble);
        c.SendOpenVehicleStorage(v.Id);
        yield return new WaitForSeconds(0.8f);
        int cid = Protocol.VehicleContainer(v.Id);
        int tank = VehicleFuel.TankSlot(v.Kind);
        for (int i = 0; i < c.Inv.Slots.Length; i++) if (c.Inv.Slots[i].Item == ItemId.LowGradeFuel) { c.SendMoveItem(0, i, cid, tank); break; }
        yield return new WaitForSeconds(0.5f);
        for (int i = 0; i < c.Inv.Slots.Length; i++) if (c.Inv.Slots[i].Item == ItemId.Wood) { c.SendMoveItem(0, i, cid, 0); break; }
        yield return new WaitForSeconds(0.8f);
        Log($"airdrop truck: container {c.OpenContainerId} (want {cid}) tank {(c.OpenContainer != null && tank < c.OpenContainer.Slots.Length ? c.OpenContainer.Slots[tank].Count : -1)}");
    }

    // Aims at the followed thing wherever it is now, so the same command can be re-issued for the next frame or the
    // same frame two ticks later and come out the same picture
    void AirdropFollow() {
        if (_airFollow == null || _root.View == null) return;
        var c = _root.Client;
        Vector3? anchor = null;
        var yawRef = _airAngle;
        switch (_airFollow) {
            case "crate": {
                var st = c.Structures.All.Values.FirstOrDefault(x => x.Kind == StructureKind.SupplyCrate);
                var go = st != null ? _root.View.StructureObject(st.Id) : null;
                if (go != null) anchor = go.transform.position + Vector3.up * 0.89f;
                break;
            }
            case "plane": {
                var pl = c.Planes.Values.FirstOrDefault();
                if (pl != null) { var p = c.PlaneAt(pl); anchor = new Vector3(p.X, p.Y, p.Z); yawRef += pl.Path.Yaw; }
                break;
            }
            case "flare": {
                var f = c.FlaresInAir.Values.FirstOrDefault();
                if (f != null) { var p = c.FlareAt(f); anchor = new Vector3(p.X, p.Y, p.Z); }
                break;
            }
        }
        if (!anchor.HasValue) return;

        // keep the camera clear above the ground and the sea
        var p0 = anchor.Value;
        var fwd = Quaternion.Euler(0, yawRef, 0) * Vector3.forward;
        var cam = p0 - fwd * _airDist + Vector3.up * _airHeight;
        float floor = Mathf.Max(c.Field.Sample(cam.x, cam.z), 0f) + 1.5f;
        if (cam.y < floor) cam.y = floor;
        Aim(_root.View, cam, Quaternion.LookRotation(p0 - cam));
    }

    bool AvatarCmd(string[] p, WorldView view, out IEnumerator wait) {
        float F(int i) => float.Parse(p[i], System.Globalization.CultureInfo.InvariantCulture);
        wait = null;
        if (HitboxCmd(p, view)) return true;
        if (StudioCmd(p, view, out wait)) return true;
        if (TpHeldCmd(p, view)) return true;
        switch (p[0]) {
            case "tpv":                         // tpv 1|0 [orbitYaw [distance [orbitPitch]]]
                ThirdPersonView.On = p[1] == "1";
                if (p.Length > 2) ThirdPersonView.OrbitYaw = F(2);
                if (p.Length > 3) ThirdPersonView.Distance = F(3);
                if (p.Length > 4) ThirdPersonView.OrbitPitch = F(4);
                return true;
            case "avfix":   // experimental-view fixes
                if (p[1] == "exact") PlayerAvatar.ExactEvalCheck = p[2] == "1";
                if (p[1] == "lowready") AvatarHold.LowReady = p[2] == "1";
                if (p[1] == "legalign") PlayerAvatar.LegAlign = p[2] == "1";
                if (p[1] == "wrist") PlayerAvatar.WristFix = p[2] == "1";
                if (p[1] == "swim") PlayerAvatar.SwimSurface = p[2] == "1";
                if (p[1] == "twist") ForearmTwist.Enabled = p[2] == "1";
                return true;
            case "char":    // override the signature-driven pick: exact id, or "off" to let hashing choose again
                CharacterLibrary.ForceNow(p[1] == "off" ? null : p[1]);
                return true;
            case "inland":     // face away from the deepest water nearby
                var deep = DeepWater(2f);
                var dx = _root.Client.RenderX - deep.x; var dz = _root.Client.RenderZ - deep.y;
                _root.Controls.Yaw = Mathf.Atan2(dx, dz) * Mathf.Rad2Deg;
                return true;
            case "god":           // toggle godmode and kill the animals
                _root.Client.SendAdmin(AdminOp.ToggleGod);
                _root.Client.SendAdmin(AdminOp.KillAnimals);
                return true;
            case "seatp":       // teleport into deep water
                var t0 = DeepWater(p.Length > 1 ? F(1) : 3f);
                _root.Client.SendAdminTeleport(t0.x, t0.y);
                return true;
            case "probe":
                Log(Probe(view, p.Length > 1 ? p[1] : ""));
                return true;
            case "twistlog":    // says what the twist modules are doing on this body
                foreach (var twist in UnityEngine.Object.FindObjectsByType<ForearmTwist>(FindObjectsSortMode.None))
                    Log($"twist {(p.Length > 1 ? p[1] : "")} {twist.name}: enabled {ForearmTwist.Enabled && twist.enabled} valid {twist.Valid} roll L {twist.Roll(true):F0} R {twist.Roll(false):F0} elbow L {twist.ElbowRoll(true):F0} R {twist.ElbowRoll(false):F0}");
                return true;
            case "body":   // check of the third-person body
                wait = BodyCheck(view, p[1], F(2), p.Length > 3 ? p[3] : "self");
                return true;
            case "gripsmooth":      // the holding-transition experiment: ramp the contact targets instead of snapping
                bool bend = p[1] == "1";
                HandGrip.BlendTime = bend ? 0.12f : 0f;
                ViewArms.SmoothSeat = bend;
                ViewArms.SmoothTurn = bend;
                return true;
            case "jitter":     // sway amplitudes over a stationary window: the body standing still and the limb vector
                wait = Jitter(view, p[1], F(2));
                return true;
            case "fingers":     // what the hands are doing with their fingers, numbers only
                Log(FingerProbe(view, p.Length > 1 ? p[1] : "", p.Length > 2 ? p[2] : "self"));
                return true;
            case "fpplain":    // a flat copy of what the camera draws in first person, then the real scene aside
                FpPlain(view, p[1] != "0", itemsOnly: p[1] == "items" || p[1] == "both", keep: p[1] == "both");
                return true;
            case "vmskin":
                if (ViewModel.Main != null && ViewModel.Main.RealArms != null)
                    foreach (var sr in ViewModel.Main.RealArms.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                        sr.forceMatrixRecalculationPerRender = p[1] == "1";
                return true;
            case "grip":       // grip solver switches
                if (p[1] == "contact") AvatarGrip.Enabled = p[2] == "1";
                if (p[1] == "mesh") ViewArms.MeshContact = p[2] == "1";
                if (p[1] == "toolhands") ViewModel.ToolHands = p[2] == "1";
                return true;
        }
        return false;
    }

    void FpPlain(WorldView view, bool on, bool itemsOnly = false, bool keep = false) {
        if (_plain != null) { Destroy(_plain); _plain = null; }
        foreach (var r in _plainHidden) if (r != null) r.enabled = true;
        _plainHidden.Clear();
        if (!on) return;
        var shader = Shader.Find("Universal Render Pipeline/Lit");
        var skin = new Material(shader); skin.SetColor("_BaseColor", new Color(0.86f, 0.66f, 0.55f));
        var wood = new Material(shader); wood.SetColor("_BaseColor", new Color(0.85f, 0.55f, 0.25f));
        _plain = new GameObject("FP plain copy");
        foreach (var r in view.Cam.GetComponentsInChildren<Renderer>(false)) {
            if (!r.enabled) continue;
            bool sk = r is SkinnedMeshRenderer;
            if (sk && itemsOnly) continue;                  // items only: your fingers stay in their skins
            Mesh mesh;
            if (sk) { mesh = new Mesh(); ((SkinnedMeshRenderer)r).BakeMesh(mesh, true); }
            else {
                var mf = r.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) continue;
                mesh = mf.sharedMesh;
            }
            var go = new GameObject(r.name);
            go.transform.SetParent(_plain.transform, false);
            go.transform.SetPositionAndRotation(r.transform.position, r.transform.rotation);
            // a baked skin already carries its scale; a plain mesh takes its renderer's world scale
            if (!sk) go.transform.localScale = r.transform.lossyScale;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mats = new Material[mesh.subMeshCount];
            for (int i = 0; i < mats.Length; i++) mats[i] = sk ? skin : wood;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterials = mats;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            if (!keep) { r.enabled = false; _plainHidden.Add(r); }
        }
    }

    string FingerProbe(WorldView view, string name, string who) {
        var sb = new StringBuilder($"fingers {name}:\n");
        int id = who == "bot" && _bot != null ? _bot.MyId : _root.Client.MyId;
        var av = view.AvatarOf(id);
        if (av != null && av.Grip != null && view.ThirdPerson) {
            var gr = av.Grip; var hl = av.Gear.HeldSpec;
            sb.AppendLine($"  body {av.Entry.Name} holding {av.Gear.HeldItem} ({av.HoldClass}), aim {av.AimAmount:0.00}: main {(gr.MainOn ? "on" : "off")}, support {(gr.SupportOn ? "on" : "off")}");
            if (gr.MainOn) Fingers("body main", gr.Rig(hl.LeftMain), gr.MainTarget, gr.MainReq, sb);
            if (gr.SupportOn) Fingers("body support", gr.Rig(!hl.LeftMain), gr.SupportTarget, gr.SupportReq, sb);
        }
        var arms = ViewModel.Main != null ? ViewModel.Main.RealArms : null;
        if (arms != null && !view.ThirdPerson) {
            var cam = view.Cam;
            float k = Shader.GetGlobalFloat("_CinderViewModelFov"); // mesh scale about screen centre
            string Px(Vector3 w) {
                var vp = cam.WorldToViewportPoint(w);
                return $"({(vp.x - 0.5f) * k + 0.5f:0.000},{(vp.y - 0.5f) * k + 0.5f:0.000},{vp.z:0.00})";
            }
            var tgR = arms.TargetOf(false);
            sb.Append($"  screen k {k:0.000}: right hand {Px(arms.RigOf(false).Hand.position)} left hand {Px(arms.RigOf(true).Hand.position)}");
            if (tgR != null && tgR.Space != null) {
                sb.Append($" right target space {tgR.Space.name} at {Px(tgR.Space.position)} active {tgR.Space.gameObject.activeInHierarchy}");
                var space = tgR.Space;
                if (tgR.Surface != null) sb.Append($"\n    surface bounds (space) c {tgR.Surface.Bounds.center.ToString("F3")} size {tgR.Surface.Bounds.size.ToString("F3")} tris {tgR.Surface.Triangles}; space scale {space.lossyScale.ToString("F3")}");
                if (ViewModel.Main != null && ViewModel.Main.Holder != null)
                    foreach (var mr in ViewModel.Main.Holder.GetComponentsInChildren<MeshRenderer>(false)) {
                        var mf = mr.GetComponent<MeshFilter>();
                        var b = mr.bounds;
                        sb.Append($"\n    drawn {mr.name} enabled {mr.enabled} mesh {(mf != null && mf.sharedMesh != null ? mf.sharedMesh.name + " v" + mf.sharedMesh.vertexCount : "-")} centre (space) {space.InverseTransformPoint(b.center).ToString("F3")} size(world) {b.size.ToString("F3")} same-as-space {mr.transform == space}");
                    }
                var rdh = arms.RigOf(false);
                sb.Append($"\n    right palm centre (space) {space.InverseTransformPoint(rdh.Hand.position + rdh.AlongW * rdh.PalmLengthW * 0.7f + rdh.PalmNormalW * rdh.PalmLengthW * 0.3f).ToString("F3")}");
            }
            foreach (var mr in cam.GetComponentsInChildren<MeshRenderer>(false))
                if (mr.enabled && mr.name.Contains("Body"))
                    sb.Append($" | drawn {mr.transform.parent?.name}/{mr.name} at {Px(mr.transform.position)} mat {mr.sharedMaterial?.name}/{mr.sharedMaterial?.shader.name}");
            foreach (var sr in arms.GetComponentsInChildren<SkinnedMeshRenderer>(false))
                if (sr.enabled) {
                    var m = sr.sharedMaterial;
                    var mpb = new MaterialPropertyBlock();
                    sr.GetPropertyBlock(mpb);
                    sb.Append($" | arms {sr.name} mat {m?.name}/{m?.shader.name} vm {(m != null && m.HasProperty("_ViewModel") ? m.GetFloat("_ViewModel") : -1f)} mpb vm {mpb.GetFloat("_ViewModel")} smooth {(m != null && m.HasProperty("_Smoothness") ? m.GetFloat("_Smoothness") : -1f):0.00}");
                }
            sb.AppendLine();
        }
        if (arms != null && arms.gameObject.activeInHierarchy && !view.ThirdPerson)
            foreach (bool left in new[] { false, true }) {
                if (!arms.MeshFitted(left)) { sb.AppendLine($"  view {(left ? "left" : "right")}: not on the item"); continue; }
                var req = arms.RequestOf(left, out float blend);
                Fingers($"view {(left ? "left" : "right")} (blend {blend:0.00})", arms.RigOf(left), arms.TargetOf(left), req, sb);
                var hr = arms.RigOf(left);
                var skh = GripMetrics.SkinOf(hr);
                var fk = new StringBuilder();
                for (int j = 0; j < 5; j++) fk.Append($" {Quaternion.Angle(hr.Bone[j * 3].localRotation, hr.Bind[j * 3]):0}/{Quaternion.Angle(hr.Bone[j * 3 + 1].localRotation, hr.Bind[j * 3 + 1]):0}");
                sb.AppendLine($"    joints from bind:{fk}; skin {(skh != null ? skh.name + " vis " + skh.isVisible + " bones " + skh.bones.Length + " has index " + (System.Array.IndexOf(skh.bones, hr.Bone[0]) >= 0) + " quality " + skh.quality + " global " + QualitySettings.skinWeights : "none")}");
            }
        return sb.ToString();
    }
}
}
