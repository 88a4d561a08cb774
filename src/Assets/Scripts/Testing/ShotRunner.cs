/*
 * Test commands for grabbing, holding and movement in the running client. InteractCmd and LegsCmd
 * each look at a command's first token and return false if it isn't theirs. Otherwise they either
 * change shared fields at once (bot steering, movement, marks, saved positions) or put a coroutine
 * in `wait`. The `ilog` command hooks OnGrab, OnClearance and OnFirstPersonGrab to the avatar and
 * view events. Each of these adds a line to `_grabs` and can raise `_grabWorst`, and `icheck`
 * reports that window and then resets it. StandAt, HoldWatch, Sweep and Spin are coroutines that
 * poll or drive the actor and camera frame by frame, and HoldWatch runs until `_watching` is
 * cleared.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using GaldaLix.Shared;
using UnityEngine;

namespace GaldaLix.Client
{
    public sealed partial class ShotRunner : MonoBehaviour
    {
        /// <summary>
        /// p[0] is the command word and the later tokens are its arguments; `wait` is null unless
        /// the command needs time, in which case it holds the coroutine to run.
        /// </summary>
        bool InteractCmd(string[] p, WorldView view, out IEnumerator wait)
        {
            // Parses token c with the invariant culture, so "0.5" reads the same on any locale; a
            // missing token or a bad number throws.
            float F(int c) => float.Parse(p[c], System.Globalization.CultureInfo.InvariantCulture);
            wait = null;
            switch (p[0])
            {
                case "ilog":
                    // The flag makes `ilog` subscribe only once; a second subscription would log
                    // every grab twice.
                    if (!_ilog)
                    {
                        _ilog = true;
                        PlayerAvatar.GrabMeasured += OnGrab;
                        PlayerAvatar.ClearanceMeasured += OnClearance;
                        WorldView.FirstPersonGrab += OnFirstPersonGrab;
                    }
                    return true;
                case "iat":
                    wait = StandAt(p);
                    return true;
                case "ido":
                    wait = DoUse(p);
                    return true;
                case "seq":
                    // Example: "seq door 5 0.2" captures door_00.png to door_04.png, 0.2 s apart.
                    wait = Sequence(p[1], int.Parse(p[2]), F(3));
                    return true;
                case "icheck":
                    // `_grabWorst` is in metres and printed as centimetres; the optional p[1] is
                    // only a label.
                    var sb = new StringBuilder(
                        $"icheck {(p.Length > 1 ? p[1] : "")}: {_grabs.Count} grabs, worst {_grabWorst * 100f:0.0} cm (limit 3 cm)\n");
                    foreach (var g in _grabs) sb.AppendLine("  " + g);
                    // An empty window counts as a failure, since a check with no grab measured
                    // proves nothing.
                    if (_grabs.Count == 0) sb.AppendLine($"  FAIL {(p.Length > 1 ? p[1] : "")}: no grab measured");
                    Log(sb.ToString());
                    // The reset means the next `icheck` covers only the grabs logged after this
                    // one.
                    _grabs.Clear();
                    _grabWorst = 0f;
                    _grabFails = 0;
                    return true;
                case "ibotcrouch":
                    // Any value other than "1" turns bot crouching off.
                    _botCrouch = p[1] == "1";
                    return true;
                case "ithrough":
                {
                    // Walk the bot to a point past the nearest structure of the kind, with its
                    // aim released so steering owns it.
                    if (_bot == null) return true;
                    // p[1] must spell a StructureKind exactly, or Enum.Parse throws; the nearest
                    // one is chosen by horizontal distance from the bot.
                    var d = NearestOf((StructureKind)Enum.Parse(typeof(StructureKind), p[1]), ActorPos(true), 0);
                    if (d == null) return true;
                    var bp = ActorPos(true);
                    // Horizontal direction from bot to structure; the goal lies F(2) metres past
                    // the structure along it. Example: bot at (0,0), structure at (4,0), p[2]=2
                    // gives a goal of (6,0,0). A bot standing exactly on the structure gets a zero
                    // direction and a goal on the structure itself.
                    var away = new Vector3(d.X - bp.x, 0f, d.Z - bp.z).normalized;
                    var goal = new Vector3(d.X, 0f, d.Z) + away * F(2);
                    // Resetting `_botArrived` lets arrival at the new goal be detected afresh.
                    _botAim = null; _botStay = true; _botGoal = goal; _botArrived = false;
                    return true;
                }
                case "ibotaim":
                    // Drops both the held aim and the walk goal at once.
                    _botAim = null;
                    _botGoal = null;
                    return true;
            }
            return false;
        }

        /// <summary>One measured grab end, with the numbers that decide it.</summary>
        void OnGrab(PlayerAvatar av, InteractPlan plan, float eR, float eL)
        {
            // Any avatar that is neither the bot's nor the local player's is labelled "body".
            string who = _bot != null && _root.View.AvatarOf(_bot.MyId) == av ? "bot"
                : _root.View.AvatarOf(_root.Client.MyId) == av ? "self" : "body";
            // eR and eL are hand errors in metres, and a negative value means that hand wasn't
            // measured (printed "-"). If both are negative, worst is negative and never fails.
            float worst = Mathf.Max(eR, eL);
            _grabWorst = Mathf.Max(_grabWorst, worst);
            // The 3 cm limit, in metres.
            bool fail = worst > 0.03f;
            if (fail) _grabFails++;
            // gap and lean are read only for the log line.
            plan.Body(out _, out var gap, out var lean, out _);
            var line = $"{(fail ? "FAIL" : "ok")} {who} third person {plan.Motion} ({plan.Info.Hand}, {plan.Shape}): " +
                $"right {(eR < 0f ? "-" : $"{eR * 100f:0.0} cm")}, left {(eL < 0f ? "-" : $"{eL * 100f:0.0} cm")}; " +
                $"step {plan.Approach:0.00} m, knees {gap:0.00} m, lean {lean:0}°, grab at {plan.Grab:0.00} s";
            _grabs.Add(line);
            Log("grab " + line);
        }

        /// <summary>How close the head and chest came to the door and walls during a grab: a
        /// surface grab fails when either is nearer than `ClearLimit`.</summary>
        void OnClearance(PlayerAvatar av, InteractPlan plan, float head, float torso)
        {
            // No "self" label here, so the local player's own clearance is logged as "body".
            string who = _bot != null && _root.View.AvatarOf(_bot.MyId) == av ? "bot" : "body";
            // Only surface grabs are judged; for other motions the numbers are logged with a note
            // that they are not checked.
            bool over = plan.Surface
                && Mathf.Min(head, torso) < ClearLimit;
            // A clearance failure pushes `_grabWorst` to 1 m, so `icheck` shows 100.0 cm as its
            // worst even when every hand landed.
            if (over) _grabWorst = Mathf.Max(_grabWorst, 1);
            var line = $"{(over ? "FAIL" : "ok")} {who} clearance {plan.Motion}" +
                $"{(plan.Surface ? "" : " (not checked: leaning over is the motion)")}: head {head * 100f:0} cm, chest {torso * 100f:0} cm off the door and walls (limit {ClearLimit * 100f:0} cm)";
            _grabs.Add(line);
            Log(line);
        }

        /// <summary>A grab's first-person end, measured once the camera's update has run and not
        /// before.</summary>
        void OnFirstPersonGrab(InteractPlan plan)
        {
            // Measuring inside the event would read the camera before it updates, so the work is
            // deferred to a coroutine.
            StartCoroutine(FirstPersonGrabNext(plan));
        }

        IEnumerator FirstPersonGrabNext(InteractPlan plan)
        {
            // Waits until the frame's updates and rendering are done, so the camera and the
            // view-model arms are in their final pose.
            yield return new WaitForEndOfFrame();
            var arms = ViewModel.Main; var cam = _root.View.Cam;
            if (arms == null || cam == null) yield break;
            var fwd = cam.transform.forward;
            // Flattens the camera's forward onto the ground. Right is that forward turned 90°
            // clockwise seen from above: forward (0,0,1) gives right (1,0,0).
            fwd.y = 0f; fwd.Normalize();
            // The root is the camera 1.6 m down, the same eye height StandAt aims from.
            var fr = new BodyFrame
            {
                Root = cam.transform.position - Vector3.up * 1.6f,
                Fwd = fwd, Right = new Vector3(fwd.z, 0f, -fwd.x), Scale = 1f,
            };
            var tg = plan.ContactW(plan.UseRight, fr);
            // reach is the target's depth along the camera's forward axis.
            float reach = cam.transform.InverseTransformPoint(tg).z;
            var hand = arms.InteractScreenHand;
            var rig = arms.RealArms != null ? arms.RealArms.RigOf(!plan.UseRight) : null;
            // For a point contact, the screen hand is replaced by the index fingertip's viewport
            // position. That position is scaled about the screen centre by the view-model FOV
            // factor: vp.x 0.7 with fov 0.5 gives 0.6.
            if (plan.Shape == InteractPlan.Contact.Point && rig != null && rig.Valid)
            {
                float fov = Shader.GetGlobalFloat("_CinderViewModelFov");
                // A global that was never set reads 0, and that case is treated as 1, meaning no
                // scaling.
                if (fov < 0.01f) fov = 1f;
                // The index fingertip (finger 0, its last joint): what a pointing grab touches with.
                var vp = cam.WorldToViewportPoint(rig.B(HandRig.Id(0, 2)));
                hand = new Vector2((vp.x - 0.5f) * fov + 0.5f, (vp.y - 0.5f) * fov + 0.5f);
            }
            // Casts a ray through the hand's screen point and walks it out to the target's depth.
            // Dividing by the cosine to forward puts the point on that depth plane: reach 0.5 and
            // cosine 0.9 give 0.556 m along the ray. The 0.05 floor keeps near-sideways rays
            // finite. miss is the distance from that point to the target.
            var ray = cam.ViewportPointToRay(new Vector3(hand.x, hand.y, 0f));
            float miss = Vector3.Distance(cam.transform.position + ray.direction
                * (reach / Mathf.Max(0.05f, Vector3.Dot(ray.direction, cam.transform.forward))), tg);
            _grabWorst = Mathf.Max(_grabWorst, miss);
            // This path has the same 3 cm limit but doesn't count into `_grabFails`.
            bool fail = miss > 0.03f;
            // Without real arms the arm error prints as -1.0.
            var line = $"{(fail ? "FAIL" : "ok")} self first person {plan.Motion} ({plan.Info.Hand}): the hand {miss * 100f:0.0} cm off its grab point on the screen (at {reach:0.00} m), weight {arms.InteractWeight:0.00}, the arm {(arms.RealArms != null ? arms.RealArms.GripError(!plan.UseRight) * 100f : -1):0.0} cm short of where it was asked, hand {arms.InteractScreenHand} target {cam.WorldToViewportPoint(tg)}";
            _grabs.Add(line);
            Log("grab " + line);
        }

        /// <summary>
        /// Sorts by squared horizontal distance and skips `index` entries, so 0 is the nearest and
        /// 1 the second nearest. Returns null when there are no more than `index` structures of
        /// that kind.
        /// </summary>
        Structure NearestOf(StructureKind kind, Vector3 from, int index) =>
            _root.Client.Structures.All.Values
                .Where(s => s.Kind == kind).OrderBy(s => (s.X - from.x) * (s.X - from.x) + (s.Z - from.z) * (s.Z - from.z))
                .Skip(index).FirstOrDefault();

        /// <summary>
        /// Asking for the bot when none exists falls back to the local player.
        /// </summary>
        Vector3 ActorPos(bool bot) => bot && _bot != null
            ? new Vector3(_bot.RenderX, _bot.RenderY, _bot.RenderZ)
            : new Vector3(_root.Client.RenderX, _root.Client.RenderY, _root.Client.RenderZ);

        /// <summary>Teleport the actor `dist` off the grab point of the nearest structure of the
        /// given kind, on the named side, then look at that point.</summary>
        IEnumerator StandAt(string[] p)
        {
            // Arguments are: self or bot, kind, an optional index, side, dist, then an optional
            // along offset.
            bool bot = p[1] == "bot";
            if (bot && _bot == null) { Log("iat: no bot"); yield break; }
            var kind = (StructureKind)Enum.Parse(typeof(StructureKind), p[2]);
            int i = 3; int index = 0;
            // A whole-number p[3] is read as the index. A side given in whole degrees therefore
            // needs an explicit index before it, as in "0 90".
            if (int.TryParse(p[i], out var n)) { index = n; i++; }
            var side = p[i];
            float dist = float.Parse(p[i + 1], System.Globalization.CultureInfo.InvariantCulture);
            float along = p.Length > i + 2
                ? float.Parse(p[i + 2], System.Globalization.CultureInfo.InvariantCulture) : 0f;
            var mine = ActorPos(false);
            // The structure is the one nearest the local player, even when the bot is the one
            // being moved.
            var s = NearestOf(kind, mine, index);
            if (s == null) { Log($"iat: no {kind}"); yield break; }
            Vector3 grab, into, along1;
            if (StructureDefs.IsDoor(s.Kind))
            {
                // Measured off the panel's own plane, on the side the actor names.
                float amt = s.Open ? 1f : 0f;
                float sgn = side == "back" ? -1f : 1f;
                Interaction.DoorHandleLocal(s.Kind, out float hz, out float h, out float hx);
                Interaction.DoorPoint(s, amt, hz, h, sgn * hx, out float px, out float py, out float pz);
                Interaction.DoorFrame(s, amt, out _, out _, out float rot);
                Interaction.Dir(rot, out float fx, out float fz);
                grab = new Vector3(px, py, pz);
                into = new Vector3(fx, 0f, fz) * sgn;
                // along1 is the door's facing turned a quarter, taken from the unsigned facing, so
                // it keeps its direction on either side.
                along1 = new Vector3(fz, 0f, -fx);
            }
            else if (Wrecks.IsPart(s.Kind) && Interaction.PartHandleLocal(s, out var wpx, out var wpy, out var wpz))
            {
                // The hood is measured in its closed pose even when open; other wreck parts use
                // their open pose.
                Interaction.PartPoint(s, s.Open && s.Kind != StructureKind.WreckHood ? 1f : 0f, wpx, wpy, wpz,
                    out float px, out float py, out float pz);
                grab = new Vector3(px, py, pz);
                Interaction.PartBox(s, out _, out _, out _, out _, out _, out _, out bool walk);
                // The outward direction is ±x for wreck doors (set by the walk flag), +z for the
                // hood and -z otherwise, then turned by the structure's edge in quarter turns.
                var out0 = Wrecks.IsDoor(s.Kind) ? new Vector3(walk ? -1f : 1f, 0f, 0f)
                    : s.Kind == StructureKind.WreckHood ? Vector3.forward : Vector3.back;
                into = Quaternion.Euler(0f, (s.Edge & 3) * 90f, 0f) * out0;
                along1 = Vector3.Cross(Vector3.up, into);
            }
            else
            {
                var sol = s.Solid;
                // The centre is the top middle of the solid box, or 0.5 m above the structure's
                // position when it has none.
                var centre = sol != null
                    ? new Vector3((sol.X0 + sol.X1) * 0.5f, sol.Y1, (sol.Z0 + sol.Z1) * 0.5f)
                    : new Vector3(s.X, s.Y + 0.5f, s.Z);
                var from = ActorPos(bot) - centre; from.y = 0;
                // A numeric side is an angle relative to the structure's own edge rotation;
                // otherwise the actor's current direction from the centre is used.
                if (float.TryParse(side, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float deg))
                    from = Quaternion.Euler(0f, deg + (s.Edge & 3) * 90f, 0f) * Vector3.forward;
                into = from.sqrMagnitude > 0.0001f ? from.normalized : Vector3.forward;
                // Projects the box's half extents onto the direction. Example: half extents (1,
                // 0.5) and into (0.6,0,0.8) give 0.6+0.4 = 1.0 m; with no box the radius is 0.3 m.
                float footR = sol != null ? Mathf.Abs(Vector3.Dot(
                    new Vector3((sol.X1 - sol.X0) * 0.5f, 0f, (sol.Z1 - sol.Z0) * 0.5f),
                    new Vector3(Mathf.Abs(into.x), 0f, Mathf.Abs(into.z)))) : 0.3f;
                grab = centre + into * footR;
                along1 = Vector3.Cross(Vector3.up, into);
            }
            // Example: grab (10,1,5), into (1,0,0), dist 0.6, along 0 gives (10.6,1,5); only x and
            // z are sent.
            var stand = grab + into * dist + along1 * along;
            // Clearing the bot's goal stops its steering from walking it off the spot.
            if (bot) { _botGoal = null; _bot.SendAdminTeleport(stand.x, stand.z); }
            else _root.Client.SendAdminTeleport(stand.x, stand.z);
            // Wait for the snapshot to land rather than guessing how long that takes.
            for (int k = 0; k < 40; k++)
            {
                yield return new WaitForSeconds(0.05f);
                var at = ActorPos(bot);
                if (new Vector2(at.x - stand.x, at.z - stand.z).magnitude < 0.08f) break;
            }
            yield return new WaitForSeconds(0.4f);
            var eye = ActorPos(bot) + Vector3.up * 1.6f;
            var to = grab - eye;   // the eye the grips are measured from, not the body's centre
            // Yaw 0 faces +z. A target below the eye gives a positive pitch, so positive pitch
            // looks down.
            float yaw = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg;
            float pitch = -Mathf.Atan2(to.y, new Vector2(to.x, to.z).magnitude) * Mathf.Rad2Deg;
            if (bot) _botAim = new Vector2(yaw, pitch);
            else { _root.Controls.Yaw = yaw; _root.Controls.Pitch = pitch; _root.View.CameraOverride = false; }
            // And for the look to settle.
            yield return new WaitForSeconds(0.6f);
            var at2 = ActorPos(bot);
            // The distance is horizontal, because the actor's position is raised to the grab
            // point's height.
            Log($"iat {(bot ? "bot" : "self")} {kind} {s.Id} {side} {dist:0.00}: stands " +
                $"{Vector3.Distance(new Vector3(at2.x, grab.y, at2.z), grab):0.00} m from the grab point at {grab}, open {s.Open}");
        }

        IEnumerator Sequence(string name, int count, float interval)
        {
            for (int i = 0; i < count; i++)
            {
                // Captures at the end of the frame so the image shows the finished render.
                yield return new WaitForEndOfFrame();
                ScreenCapture.CaptureScreenshot(Path.Combine(_dir, $"{name}_{i:00}.png"));
                // The interval is in scaled game time and waited frame by frame.
                float until = Time.time + interval;
                while (Time.time < until) yield return null;
            }
            Log($"seq {name}: {count} frames {interval:0.00} s apart");
        }

        bool BotAimHeld(out float yaw, out float pitch)
        {
            // With no aim held it reports false and 0, 0.
            yaw = pitch = 0f;
            if (!_botAim.HasValue) return false;
            yaw = _botAim.Value.x; pitch = _botAim.Value.y;
            return true;
        }

        bool LegsCmd(string[] p, WorldView view, out IEnumerator wait)
        {
            float F(int c) => float.Parse(p[c], System.Globalization.CultureInfo.InvariantCulture);
            wait = null;
            switch (p[0])
            {
                case "move":
                    // "move off" stops moving; otherwise p[1] and p[2] form the move vector, and
                    // sprint is set only by a fourth token "sprint".
                    Move = p[1] == "off" ? null : new Vector2(F(1), F(2));
                    Sprinting = Move.HasValue && p.Length > 3 && p[3] == "sprint";
                    return true;
                case "legs":
                    wait = LegCheck(view, p[1], F(2), p.Length > 3 ? p[3] : "self");
                    return true;
                case "anim3":
                    // Sights toggles aim standing or crouched; the game's crouch key flips crouch itself.
                    Toggle(p[1], p[2] == "1");
                    return true;
                case "facesea":
                {
                    // View-only: turn toward the nearest truly deep cell (floor under -1.9 m over a
                    // solid bottom). Does not move the player; the body still stands on shelf shore.
                    var sea = DeepWater();
                    // DeepWater gives an x, z pair; the yaw uses the same atan2(x, z) convention
                    // as StandAt.
                    float ddx = sea.x - _root.Client.RenderX;
                    float ddz = sea.y - _root.Client.RenderZ;
                    _root.Controls.Yaw = Mathf.Atan2(ddx, ddz) * Mathf.Rad2Deg;
                    Log($"facing deep water {Mathf.Sqrt(ddx * ddx + ddz * ddz):0} m away");
                    return true;
                }
                case "waterline":
                    // With "bg" the waterline check runs alongside later commands; otherwise it is
                    // handed back through `wait`.
                    if (p.Length > 3 && p[3] == "bg") StartCoroutine(Waterline(view, p[1], F(2)));
                    else wait = Waterline(view, p[1], F(2));
                    return true;
                case "sweep":
                    StartCoroutine(Sweep(F(1), F(2), p.Length > 3 ? F(3) : 0f));
                    return true;
                case "spin":
                    StartCoroutine(Spin(F(1), F(2)));
                    return true;
                case "clearing":
                    // The spot is kept in `_clear` so `toclearing` can return to it later.
                    _clear = Clearing(p.Length > 1 ? F(1) : AnkleTwistLimit);
                    _root.Client.SendAdminTeleport(_clear.x, _clear.y);
                    return true;
                case "toclearing":
                    _root.Client.SendAdminTeleport(_clear.x, _clear.y);
                    return true;
                case "holdwatch":
                    // Every running HoldWatch shares `_watching`, so one "stop" ends them all, and
                    // each writes its report.
                    if (p[1] == "stop") _watching = false;
                    else { _watching = true; StartCoroutine(HoldWatch(view, p[1], p.Length > 2 ? p[2] : "self")); }
                    return true;
                case "mark":
                    // The mark labels the HoldWatch samples taken after it and keys its per-step
                    // table.
                    _mark = p[1];
                    return true;
                case "bottp":
                    // The bot lands 2 m off the player on both axes unless offsets are given.
                    if (_bot != null) _bot.SendAdminTeleport(_root.Client.RenderX + (p.Length > 1 ? F(1) : 2f),
                        _root.Client.RenderZ + (p.Length > 2 ? F(2) : 2f));
                    return true;
                case "remember":
                    _home = new Vector2(_root.Client.RenderX, _root.Client.RenderZ);
                    return true;
                case "goback":
                    // The default arrival radius is the current scenario's heal radius.
                    wait = GoTo(_home, p.Length > 1 ? F(1) : (float)GaldaLix.Shared.ScenarioDef.Current.Heal.Radius);
                    return true;
                case "nearsea":
                {
                    var sea = DeepWater();
                    var me = new Vector2(_root.Client.RenderX, _root.Client.RenderZ);
                    // Example: player at (0,0) and sea at (100,0) with the default 15 m gives a
                    // teleport to (85,0) facing yaw 90. A player already on the sea point gets a
                    // zero direction and lands on it.
                    var outward = (sea - me).normalized;
                    var near = sea - outward * (p.Length > 1 ? F(1) : 15f);
                    _root.Client.SendAdminTeleport(near.x, near.y);
                    _root.Controls.Yaw = Mathf.Atan2(outward.x, outward.y) * Mathf.Rad2Deg;
                    return true;
                }
            }
            return false;
        }

        /// <summary>Watch the chosen avatar's held item until `holdwatch stop`, then report the worst
        /// distance of the main hand off the grip, of the second hand off its hold, and of the item
        /// into the body and into walls. Each hold apply is judged once.</summary>
        IEnumerator HoldWatch(WorldView view, string name, string who)
        {
            // Each worst value is paired with the note of the frame it came from.
            float grip = 0f, sup = 0f, pen = 0f, wall = 0f;
            string gripAt = "", supAt = "", penAt = "", wallAt = "";
            int frames = 0, supFrames = 0, held = 0, lastPosed = -1;
            float slid = 0f, slidLimit = 0f; string slidAt = "";
            var marks = new Dictionary<string, float>();
            while (_watching)
            {
                yield return new WaitForEndOfFrame();
                // Asking for "bot" with no bot present watches the local player.
                int id = who == "bot" && _bot != null ? _bot.MyId : _root.Client.MyId;
                var av = view.AvatarOf(id);
                // frames counts only frames with an active avatar; held counts those with a held
                // item that isn't Unarmed.
                if (av == null || !av.isActiveAndEnabled) continue;
                frames++;
                var gear = av.Gear;
                var spec = gear.HeldSpec;
                var it = gear.HeldObject != null ? gear.HeldObject.transform : null;
                if (it == null || spec.Class == HoldClass.Unarmed) continue;
                held++;
                var hand = spec.LeftMain ? gear.LeftHand : gear.RightHand;
                var other = spec.LeftMain ? gear.RightHand : gear.LeftHand;
                // Only judge frames in which a hold applied (the avatar's apply count changing).
                int posed = av.PostPoses;
                if (posed == lastPosed) continue;
                lastPosed = posed;
                // The note says where the run was at, so a number from a particular place in it
                // is found again rather than averaged over the whole sweep.
                var note = $"{_mark} ({spec.Item}, t={Time.time:0.00}, {av.DebugState}, wall {av.HoldPose.WallBlock:0.00})";
                // Main-hand error is the hand frame's distance from the item's grip point in world
                // space.
                float g = Vector3.Distance(hand.Frame.position, it.TransformPoint(spec.Grip));
                if (g > grip) { grip = g; gripAt = note; }
                var hp = av.HoldPose;
                // The second hand is judged only when the avatar expects it and a holder exists.
                if (av.SupportExpected && hp.SupportHolder != null)
                {
                    supFrames++;
                    float s = Vector3.Distance(other.Frame.position, hp.SupportHolder.TransformPoint(hp.SupportLocal));
                    if (s > sup)
                    {
                        sup = s;
                        supAt = note + (hp.SupportUsed ? "" : " let go") +
                            $" stretch {hp.SupportStretch:0.00} speed {av.Velocity.magnitude:0.0} aim {av.AimAmount:0.00} hips {av.BodyYaw:0}; reach error {hp.SupportError * 100:0.0} cm, hand to target {Vector3.Distance(other.Frame.position, hp.SupportTarget) * 100:0.0} cm, target moved {Vector3.Distance(hp.SupportTarget, hp.SupportHolder.TransformPoint(hp.SupportLocal)) * 100:0.0} cm, frame {UnityEngine.Time.frameCount}";
                    }
                    // Keeps the worst second-hand error for each mark, giving the "by step" line
                    // of the report.
                    if (!marks.TryGetValue(_mark, out var mprev) || s > mprev) marks[_mark] = s;
                    // How far the hand slid back along the fore end from where the tube takes one.
                    float slid0 = Vector3.Distance(hp.SupportLocal, spec.SupportPoint);
                    // The slide limit is the item's SupportSlide plus 1 cm when that is set (0 or
                    // more); otherwise 0.3 m for the machine gun and 0.14 m for other long guns.
                    if (spec.Class == HoldClass.LongGun && slid0 > slid)
                    { slid = slid0; slidAt = note; slidLimit = spec.SupportSlide >= 0f
                        ? spec.SupportSlide + 0.01f
                        : spec.Item == ItemId.MachineGun ? 0.3f : 0.14f; }
                }
                var pts = AvatarBody.PointsOf(it, it.gameObject.GetInstanceID());
                float p = hp.Body.Deepest(it.position, it.rotation, pts,
                    spec.Support ? 3 : spec.LeftMain ? 1 : 2);
                if (p > pen) { pen = p; penAt = note; }
                var world = PlayerAvatar.World;
                if (world != null && pts != null && pts.Length > 0)
                {
                    // Casts from the midpoint of the two upper arms to the item point farthest
                    // from it; `behind` is how far that line runs past the wall it hits.
                    var aim = (other.Upper.position + hand.Upper.position) * 0.5f;
                    var sight = it.position;
                    float far = 0f;
                    foreach (var o in pts)
                    {
                        var w = it.TransformPoint(o);
                        float d = (w - aim).sqrMagnitude;
                        if (d > far) { far = d; sight = w; }
                    }
                    var vec = sight - aim;
                    float len = vec.magnitude;
                    // Lines shorter than 5 cm are skipped.
                    if (len > 0.05f && world.Raycast(aim.x, aim.y, aim.z,
                            vec.x / len, vec.y / len, vec.z / len, len, out var hit, false, true)
                        && hit.Solid != null)
                    {
                        // How far the farthest point of the straight sight line is past the wall it hit.
                        float behind = len - hit.Distance;
                        if (behind > wall) { wall = behind; wallAt = note; }
                    }
                }
            }
            var all = new StringBuilder();
            foreach (var kv in marks) all.Append($" {kv.Key} {kv.Value * 100:0.0}");
            var sb = new StringBuilder($"holdwatch {name} ({who}, {frames} frames, {held} holding, {supFrames} with the second hand due):\n");
            sb.AppendLine($"  grip: main fist worst {grip * 100:0.0} cm off the grip at {gripAt}");
            sb.AppendLine($"  second hand: worst {sup * 100:0.0} cm off its hold at {supAt}");
            sb.AppendLine($"  second hand by step (cm):{all}");
            sb.AppendLine($"  second hand on the fore end: slid back at most {slid * 100:0.0} cm at {slidAt}");
            // The slide failure is reported only once a limit was set, meaning a long gun was seen
            // with its second hand due.
            if (slidLimit > 0f && slid > slidLimit)
                sb.AppendLine($"  FAIL {name}: the second hand slid {slid * 100:0} cm back off the fore end (onto the magazine)");
            sb.AppendLine($"  body: the item worst {pen * 100:0.0} cm into it at {penAt}");
            // The grip, second-hand, body and wall checks each fail above 1 cm.
            if (grip > 0.01f) sb.AppendLine($"  FAIL {name}: the item off the main hand ({grip * 100:0.0} cm)");
            if (sup > 0.01f) sb.AppendLine($"  FAIL {name}: the second hand off its hold ({sup * 100:0.0} cm)");
            if (pen > 0.01f) sb.AppendLine($"  FAIL {name}: the item in the body ({pen * 100:0.0} cm)");
            sb.AppendLine($"  walls: the item worst {wall * 100:0.0} cm into one at {wallAt}");
            if (wall > 0.01f) sb.AppendLine($"  FAIL {name}: the item through a wall ({wall * 100:0.0} cm)");
            Log(sb.ToString());
        }

        /// <summary>Sway the gaze over `seconds` around its current aim: yaw by up to ±yawDeg,
        /// pitch by up to ±pitchDeg at twice the rate, then restore the aim.</summary>
        IEnumerator Sweep(float yawDeg, float seconds, float pitchDeg)
        {
            var controls = _root.Controls;
            float yaw0 = controls.Yaw, pitch0 = controls.Pitch;
            float t = 0f;
            while (t < seconds)
            {
                // Time still advances while an override holds the view, so the sweep ends on
                // schedule even if part of it was skipped.
                t += Time.deltaTime;
                // A hunt's aim (AimOverride) holds the view while it is set; the sweep waits it out.
                if (AimOverride) { yield return null; continue; }
                // Yaw follows one full sine cycle and pitch two, clamped to ±80°. At a quarter of
                // the run, yaw is at +yawDeg and pitch is back at its start.
                float a = Mathf.Sin(Mathf.Clamp01(t / seconds) * Mathf.PI * 2f);
                controls.Yaw = yaw0 + yawDeg * a;
                controls.Pitch = Mathf.Clamp(pitch0 + pitchDeg * Mathf.Sin(Mathf.Clamp01(t / seconds) * Mathf.PI * 4f), -80f, 80f);
                yield return null;
            }
            // The aim is not restored while an override holds the view.
            if (!AimOverride) { controls.Yaw = yaw0; controls.Pitch = pitch0; }
        }

        /// <summary>Turn the gaze at `rate` degrees a second for `seconds`.</summary>
        IEnumerator Spin(float rate, float seconds)
        {
            var controls = _root.Controls;
            for (float t = 0f; t < seconds; t += Time.deltaTime)
            {
                // Wraps yaw into 0 to 360; a negative rate turns the other way. Unlike Sweep, Spin
                // ignores AimOverride.
                controls.Yaw = Mathf.Repeat(controls.Yaw + rate * Time.deltaTime, 360f);
                yield return null;
            }
        }

    }
}
