using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;
using System.Runtime.InteropServices;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using GaldaLix.Shared;
using Directory = System.IO.Directory;
using File = System.IO.File;
using Path = System.IO.Path;
using Sprite = UnityEngine.Sprite;
using Random = System.Random;

namespace GaldaLix.Client
{
    public sealed partial class ShotRunner : MonoBehaviour
    {
        static IEnumerator WaitSeconds(float s) { yield return new WaitForSeconds(s); }

        /// <summary>Watches the player's own arms while its model draws a bow. Third person, where the bow is the avatar's own, reads the two off the avatar: the hand on the string has to track the nock point, and the drawn arrow's straight sight line has to be the body's aim. First person reads them off the bow view instead. Every frame is judged, because the damage a string out of the hand does reads as a glitch that passes
        /// </summary>
        IEnumerator BowCheck(WorldView view, string name, float seconds, string who)
        {
            int id = who == "bot" && _bot != null ? _bot.MyId : _root.Client.MyId;
            PlayerAvatar av = view.AvatarOf(id);
            ViewModel vm = who == "self" && !ThirdPersonView.On ? view.ViewModelArms : null;
            if (av == null && vm == null) { Log("bowcheck " + name + ": no avatar for " + who); yield break; }
            int frames = 0, strN = 0, strBad = 0, arrN = 0, arrBad = 0, torsoBad = 0, gripN = 0;
            string torsoWhere = ""; // the pose the torso was worst in, kept whole: the fix depends on which limb and where on its chain it crossed
            float strSum = 0, strWorst = 0, arrSum = 0, arrWorst = 0, torsoWorst = 0, drawMax = 0f, gripWorst = 0f;
            int clearN = 0;
            float clearMin = 180f, tipR = 0f, tipU = 0f;
            int vStrN = 0, vArrN = 0;
            float vStrWorst = 0f, vArrWorst = 0f, vStrSum = 0f, vArrSum = 0f;
            float until = Time.time + seconds;
            while (Time.time < until)
            {
                yield return new WaitForEndOfFrame();
                frames++;
                AvatarHold h = av != null ? av.HoldPose : null;
                if (h != null && av.HoldClass == HoldClass.Bow && av.gameObject.activeInHierarchy)
                {
                    drawMax = Mathf.Max(drawMax, h.BowDraw);
                    if (h.BowStringOff >= 0f) { strN++; strSum += h.BowStringOff; strWorst = Mathf.Max(strWorst, h.BowStringOff); if (h.BowStringOff > 0.010f) strBad++; }
                    if (h.BowArrowOff >= 0f) { arrN++; arrSum += h.BowArrowOff; arrWorst = Mathf.Max(arrWorst, h.BowArrowOff); if (h.BowArrowOff > 1f) arrBad++; }
                    if (h.ArmInTorso > torsoWorst)
                    {
                        torsoWorst = h.ArmInTorso;
                        bool right = h.RightInTorso >= h.LeftInTorso;
                        torsoWhere = $"{(right ? "right" : "left")} arm at {(right ? h.RightInTorsoAt : h.LeftInTorsoAt):0.00} (0 shoulder, 0.4 elbow, 0.8 wrist, 1 fist), bow seq {h.LastBowSeq:0.00}, aim {h.LastBowAim:0.00}, draw {h.BowDraw:0.00}, {av.DebugState}";
                    }
                    if (h.ArmInTorso > 0.010f) torsoBad++;
                }
                if (vm != null)
                {
                    if (vm.BowStringOff >= 0f) { vStrN++; vStrSum += vm.BowStringOff; vStrWorst = Mathf.Max(vStrWorst, vm.BowStringOff); }
                    if (vm.BowArrowOff >= 0f) { vArrN++; vArrSum += vm.BowArrowOff; vArrWorst = Mathf.Max(vArrWorst, vm.BowArrowOff); }
                    if (vm.BowGripOff >= 0f) { gripN++; gripWorst = Mathf.Max(gripWorst, vm.BowGripOff); }
                    if (vm.BowCrosshairClear >= 0f && vm.BowArrowOff >= 0f)
                    {
                        clearN++;
                        clearMin = Mathf.Min(clearMin, vm.BowCrosshairClear);
                        tipR += vm.BowTipRight; tipU += vm.BowTipUp;
                    }
                }
            }
            System.Text.StringBuilder b = new System.Text.StringBuilder($"bowcheck {name} ({who}, {frames} frames");
            if (av != null) b.Append($", {av.Entry.Name}, hold {av.HoldClass}, draw up to {drawMax:0.00}");
            b.AppendLine("):");
            if (av != null)
            {
                b.AppendLine(strN > 0 ? $"  third person string: {strSum / strN * 100f:0.00} cm mean, {strWorst * 100f:0.00} cm worst off the fingers over {strN} frames ({strBad} over {0.01f * 100f:0} cm)" : "  third person string: hand never on it");
                b.AppendLine(arrN > 0 ? $"  third person arrow: {arrSum / arrN:0.00}° mean, {arrWorst:0.00}° worst off the look over {arrN} drawn frames ({arrBad} over {1f:0}°)" : "  third person arrow: never drawn");
                b.AppendLine($"  arms in the torso: {torsoWorst * 100f:0.0} cm worst ({torsoBad}/{frames} frames over {0.01f * 100f:0} cm)");
                if (torsoWorst > 0f) b.AppendLine("    worst: " + torsoWhere);
                if (strBad > 0) b.AppendLine($"  FAIL {name}: the string left the fingers ({strWorst * 100f:0.0} cm)");
                if (arrBad > 0) b.AppendLine($"  FAIL {name}: the drawn arrow points off the look ({arrWorst:0.0}°)");
                if (torsoBad > 0) b.AppendLine($"  FAIL {name}: an arm goes through the torso ({torsoWorst * 100f:0.0} cm)");
            }
            if (vm != null)
            {
                b.AppendLine(vStrN > 0 ? $"  first person string: {vStrSum / vStrN * 100f:0.00} cm mean, {vStrWorst * 100f:0.00} cm worst off the fingers over {vStrN} frames" : "  first person string: hand never on it");
                b.AppendLine(vArrN > 0 ? $"  first person arrow: {vArrSum / vArrN:0.00}° mean, {vArrWorst:0.00}° worst off the aim point over {vArrN} drawn frames" : "  first person arrow: never drawn");
                b.AppendLine(gripN > 0 ? $"  first person bow hand: {gripWorst * 100f:0.0} cm worst off the bow's grip" : "  first person bow hand: not shown");
                if (clearN > 0) b.AppendLine($"  first person drawn: crosshair clear of the bow by {clearMin:0.0}° at least, arrow point {tipR / clearN:0.0}° right {tipU / clearN:0.0}° up of it");
                if (vStrWorst > 0.010f) b.AppendLine($"  FAIL {name}: first person string off the fingers ({vStrWorst * 100f:0.0} cm)");
                if (vArrWorst > 1f) b.AppendLine($"  FAIL {name}: first person arrow off the aim ({vArrWorst:0.0}°)");
            }
            Log(b.ToString().TrimEnd());
        }

        bool ChargeCmd(string[] p, WorldView view)
        {
            float F(int at) { return float.Parse(p[at], CultureInfo.InvariantCulture); }
            switch (p[0])
            {
                case "chargelog":
                {
                    GameRoot g = _root;
                    Log($"throw state: holding {g.Client.Inv.Slots[g.HotbarSlot].Item} slot {g.HotbarSlot} throwable {g.HoldingThrowable} raise {g.ThrowRaise:0.00} aimHeld {g.AimHeld} aimOverride {g.AimOverride} build {g.BuildMode} swim {g.Swimming} inv {g.InventoryOpen} paused {g.Paused} admin {g.AdminOpen} dead {g.Client.Dead} container {g.Client.OpenContainer != null} vehicle {g.Client.InVehicle}");
                    // the charges the server has on its list and where the first one shows
                    ChargeView cv = view.Charges;
                    Vector3 tip = default, n = default;
                    bool lit = false;
                    bool any = cv != null && cv.First(out tip, out n, out lit);
                    Log($"charges {(p.Length > 1 ? p[1] : "")}: stuck {cv?.StuckCount ?? 0} flying {cv?.FlyingCount ?? 0} server-list {_root.Client.Charges.Count}" + (any ? $" first at {tip} normal {n} led {(lit ? "lit" : "dark")}" : ""));
                    return true;
                }
                case "chargecam":
                    if (view.Charges == null || !view.Charges.First(out Vector3 show, out Vector3 normal, out bool flying))
                    { Log("chargecam: no charge"); return true; }
                    Vector3 side = Vector3.Cross(normal, Vector3.up);
                    if (side.sqrMagnitude < 0.001f) side = Vector3.right;
                    side.Normalize();
                    // out along the wall's normal, then up, then along the wall off toward one side so the charge is seen whole rather than edge on
                    Vector3 from = show + normal * F(1) + Vector3.up * F(2) + side * F(3);
                    Aim(view, from, Quaternion.LookRotation(show - from));
                    return true;
            }
            return false;
        }

        bool CrashCmd(string[] p, WorldView view, out IEnumerator wait)
        {
            float F(int at) { return float.Parse(p[at], CultureInfo.InvariantCulture); }
            wait = null;
            GameClient c = _root.Client;
            switch (p[0])
            {
                case "hitch":
                    // Brackets a stretch with the probe so the report carries the exact numbers instead of something taken off a screenshot by eye:
                    // hitch begin    - start measuring (creates the probe on the first use)
                    // hitch end <tag> - print the probe's report
                    if (p[1] == "begin") { if (_probe == null) { _probe = gameObject.AddComponent<CrashProbe>(); _probe.Init(c); } _probe.Begin(); }
                    else if (_probe != null) Log(_probe.Report(p.Length > 2 ? p[2] : ""));
                    return true;
                case "ram":
                    // ram vehicle|animal|rock|tree speed seconds
                    wait = Ram(p[1], p.Length > 2 ? F(2) : AnkleTwistLimit, p.Length > 3 ? F(3) : AnkleTwistLimit);
                    return true;
                case "vsync":
                    // vsync 0|1 with the frame rate uncapped; fpscap n caps it with vsync off
                    QualitySettings.vSyncCount = p[1] == "1" ? 1 : 0;
                    Application.targetFrameRate = -1;
                    return true;
                case "fpscap":
                    QualitySettings.vSyncCount = 0;
                    Application.targetFrameRate = int.Parse(p[1]);
                    return true;
                case "openground":
                    {
                        // Scans the terrain around the player and keeps the closest point on land that is level over the given radius
                        // and clear of live nodes and structures, then teleports there.
                        float clear = p.Length > 1 ? F(1) : 30f;
                        var field = c.Field;
                        float bestX = c.RenderX, bestZ = c.RenderZ;
                        float bestD = float.MaxValue;
                        for (float dx = -900f; dx <= 900f; dx += 12f)
                        for (float dz = -900f; dz <= 900f; dz += 12f)
                        {
                            float x = c.RenderX + dx, z = c.RenderZ + dz;
                            float yh = field.Sample(x, z);
                            if (yh < 0.6f) continue; // sea
                            float d = dx * dx + dz * dz;
                            if (d >= bestD) continue;
                            bool clearRing = true;
                            for (float a = 0f; a < 6.28f && clearRing; a += 0.785f)
                                clearRing = Mathf.Abs(field.Sample(x + Mathf.Sin(a) * clear, z + Mathf.Cos(a) * clear) - yh) < clear * 0.15f;
                            if (!clearRing) continue;
                            foreach (var nd in c.Nodes.Values) if ((nd.X - x) * (nd.X - x) + (nd.Z - z) * (nd.Z - z) < clear * clear && c.IsNodeAlive(nd.Id)) { clearRing = false; break; }
                            if (!clearRing) continue;
                            foreach (var s in c.Structures.All.Values) if ((s.X - x) * (s.X - x) + (s.Z - z) * (s.Z - z) < clear * clear) { clearRing = false; break; }
                            if (!clearRing) continue;
                            bestD = d; bestX = x; bestZ = z;
                        }
                        Log($"openground {clear}: {(bestD < float.MaxValue ? $"({bestX:0}, {bestZ:0}), {Mathf.Sqrt(bestD):0} m away" : "none found")}");
                        if (bestD < float.MaxValue) { c.SendAdminTeleport(bestX, bestZ); wait = WaitSeconds(HitchLimit); }
                        return true;
                    }
                case "crashfx":
                {
                    // crashfx sparks|body|sound|light 0|1: each part of the crash feedback separately killable so a screenshot can isolate one effect from the rest
                    if (p[1] == "sparks") WorldView.FxSparks = p[2] == "1";
                    else if (p[1] == "body") WorldView.FxBody = p[2] == "1";
                    else if (p[1] == "sound") WorldView.FxSound = p[2] == "1";
                    else if (p[1] == "light") WeaponFx.CrashLight = p[2] == "1";
                    return true;
                }
                case "faceahead":
                    // Points the view along the vehicle's heading.
                    if (c.MyVehicle != null) _root.Controls.Yaw = c.MyVehicle.State.Rot.Yaw;
                    return true;
                case "spawnv":
                    c.SendAdminVehicle(p[1] == "truck" ? VehicleKind.Truck : p[1] == "copter" ? VehicleKind.Minicopter : VehicleKind.Buggy);
                    return true;
                case "spawna":
                    c.SendAdminAnimal((AnimalKind)Enum.Parse(typeof(AnimalKind), p[1], true));
                    return true;
            }
            return false;
        }

        /// <summary>The nearest thing of a kind a vehicle drives at for a ram: nothing already dead, not the vehicle itself</summary>
        bool RamTarget(string what, Vector3 me, int mine, out Vector3 at)
        {
            GameClient c = _root.Client;
            at = default;
            float bestD = float.MaxValue;
            if (what == "vehicle")
            {
                foreach (var v in c.Vehicles.Values)
                    if (v.Id != mine && v.Visible)
                    {
                        Vector3 p = new Vector3(v.State.Pos.X, v.State.Pos.Y, v.State.Pos.Z);
                        float d = (p - me).sqrMagnitude;
                        if (d < bestD) { bestD = d; at = p; }
                    }
            }
            else if (what == "animal")
            {
                foreach (var a in c.Animals.Values)
                    if (!a.Dead && a.Visible)
                    {
                        Vector3 p = new Vector3(a.X, a.Y, a.Z);
                        float d = (p - me).sqrMagnitude;
                        if (d < bestD) { bestD = d; at = p; }
                    }
            }
            else
            {
                NodeKind kind = what == "rock" ? NodeKind.Stone : NodeKind.Tree;
                foreach (var n in c.Nodes.Values)
                    if (n.Kind == kind && c.IsNodeAlive(n.Id))
                    {
                        Vector3 p = new Vector3(n.X, n.Y, n.Z);
                        float d = (p - me).sqrMagnitude;
                        if (d < bestD) { bestD = d; at = p; }
                    }
            }
            return bestD < float.MaxValue;
        }

        /// <summary>Runs the car straight at the nearest thing of a kind until it crashes or knocks something down, or the time runs out, and logs whether it hit and how close it came</summary>
        IEnumerator Ram(string what, float speed, float seconds)
        {
            GameClient c = _root.Client;
            if (!c.Driving || c.MyVehicle == null) { Log("ram: not driving"); yield break; }

            bool hit = false;
            Action<VehicleCrash> crash = e => { if (e.Mine) hit = true; };
            Action<bool, int, float, float, float> knock = (animal, id, dx, dz, s) => hit = true;
            c.VehicleCrashed += crash;
            c.KnockedDown += knock;
            VehicleHud.Scripted = true;
            VehicleHud.ScriptRoll = VehicleHud.ScriptLift = 0f;
            VehicleHud.ScriptHandbrake = VehicleHud.ScriptDrift = false;

            float t = 0f, after = 0f, minDist = float.MaxValue;
            float stuck = 0f, backing = 0f;
            while (t < seconds)
            {
                var v = c.MyVehicle;
                if (v == null) break;
                var s = v.State;
                var pos = new Vector3(s.Pos.X, s.Pos.Y, s.Pos.Z);
                if (!hit && RamTarget(what, pos, v.Id, out Vector3 target))
                {
                    Vector3 to = target - pos; to.y = 0f;
                    minDist = Mathf.Min(minDist, to.magnitude);
                    float bearing = Vector3.SignedAngle(new Vector3(s.Rot.Forward.X, 0f, s.Rot.Forward.Z), to, Vector3.up);
                    float speedFwd = Vec3.Dot(s.Vel, s.Rot.Forward);
                    VehicleHud.ScriptSteer = Mathf.Clamp(bearing / 25f, -1f, 1f);
                    VehicleHud.ScriptThrottle = speedFwd < speed ? 1f : 0.15f;
                    // A ram has to work from a standstill: held against something the truck makes no headway and would just spin its wheels.
                    // After a moment short of speed it backs off, steering the other way, then drives in again.
                    stuck = Mathf.Abs(speedFwd) < 0.6f ? stuck + Time.deltaTime : 0f;
                    if (backing > 0f)
                    {
                        backing -= Time.deltaTime;
                        VehicleHud.ScriptThrottle = -1f;
                        VehicleHud.ScriptSteer = -Mathf.Sign(bearing);
                    }
                    else if (stuck > 0.8f) { backing = 1.1f; stuck = 0f; }
                }
                if (hit)
                {
                    // Once hit, the truck is held and braked, and the run ends a short while later.
                    VehicleHud.ScriptThrottle = 0f; VehicleHud.ScriptSteer = 0f; VehicleHud.ScriptHandbrake = true;
                    after += Time.deltaTime;
                    if (after > KneeWobble) break;
                }
                t += Time.deltaTime;
                yield return null;
            }
            VehicleHud.ScriptThrottle = 0f; VehicleHud.ScriptSteer = 0f; VehicleHud.ScriptHandbrake = true;
            yield return new WaitForSeconds(0.3f);
            VehicleHud.Scripted = false;
            c.VehicleCrashed -= crash;
            c.KnockedDown -= knock;
            Log($"ram {what}: {(hit ? "hit" : "missed")} after {t:0.0} s, closest {minDist:0.0} m, {VehicleLine()}");
        }
        bool DrawCmd(string[] p)
        {
            GameClient c = _root.Client;
            switch (p[0])
            {
                case "drawitem":
                {
                    // Drops any pinned held item and switches the hotbar to the slot holding the named item, to watch a weapon's draw from one to the next
                    ItemId want = (ItemId)Enum.Parse(typeof(ItemId), p[1]);
                    HeldOverride = ItemId.Count;
                    for (int i = 0; i < 6; i++) if (c.Inv.Slots[i].Item == want) { _root.HotbarSlot = i; return true; }
                    Log("drawitem: no " + want + " on the hotbar");
                    return true;
                }
                case "drawlog":
                {
                    WeaponView wv = _root.View?.Weapons;
                    ItemId it = c.Inv.Slots[_root.HotbarSlot].Item;
                    Log($"drawlog {(p.Length > 1 ? p[1] : "")}: slot {_root.HotbarSlot} {it}, hands {HeldItems.Shown(it)}, shown {_root.View?.HeldShown}" + $", rack {(wv != null && wv.Racking ? "on " + wv.RackProgress.ToString("0.00") : "off")}");
                    return true;
                }
            }
            return false;
        }

        /// <summary>Sets a first person viewmodel tuning scale by name, live, for settling a value without a rebuild
        /// </summary>
        void FpTune(string name, float v)
        {
            switch (name)
            {
                case "gunmove": ReloadClip.GunMoveScale = v; break;
                case "gunturn": ReloadClip.GunTurnScale = v; break;
                case "tilt": ReloadClip.BakedTiltScale = v; break;
                case "clip": ViewModel.ClipScale = v; break;
                case "use": ViewModel.UseScale = v; break;
                case "draw": ViewModel.DrawScale = v; break;
                case "drawlower": ViewModel.DrawLowerShare = v; WeaponView.DrawLowerShare = v; break;
                case "drawmove": WeaponView.DrawMoveScale = v; break;
                case "drawturn": WeaponView.DrawTurnScale = v; break;
                case "elbow": ViewModel.ClipElbowNeutral = v; break;
                default: Log("fptune: unknown " + name); break;
            }
        }

        bool HitboxCmd(string[] p, WorldView view)
        {
            switch (p[0])
            {
                case "hitboxes":
                    if (p.Length >= 2) AnimalHitDebug.On = p[1] == "1";
                    else AnimalHitDebug.On = true;
                    return true;
                case "spawnanimal":
                    _root.Client.SendAdminAnimal((AnimalKind)Enum.Parse(typeof(AnimalKind), p[1]));
                    return true;
                case "aimanimal":
                    // Aims the camera at the nearest animal, at a named part of it.
                    AimAnimal(view, p.Length > 1 ? p[1] : "any", p.Length > 2 ? p[2] : "body");
                    return true;
                case "aclip":
                    // Holds one animal clip on every animal until set off, for the shots that need it
                    AnimalView.ForceClip = p.Length < 2 || p[1] == "off" ? null : p[1];
                    Log("aclip " + AnimalView.ForceClip);
                    return true;
            }
            return false;
        }

        void AimAnimal(WorldView view, string kind, string part)
        {
            GameClient c = _root.Client;
            Vector3 eye = new Vector3(c.RenderX, c.RenderY + view.EyeHeight, c.RenderZ);
            RemoteAnimal pick = null;
            float best = float.MaxValue;
            foreach (var a in c.Animals.Values)
            {
                if (!a.Visible || a.Dead) continue;
                if (kind != "any" && a.Kind.ToString() != kind) continue;
                float dist = (new Vector3(a.X, a.Y, a.Z) - eye).sqrMagnitude;
                if (dist < best) { best = dist; pick = a; }
            }
            if (pick == null) { Log("aimanimal: no animal"); return; }
            AnimalHitPart pp = part == "head" ? AnimalHitPart.Head : part == "leg" ? AnimalHitPart.Leg : AnimalHitPart.Body;
            System.Numerics.Vector3 local = AnimalHits.PartCentre(pick.Kind, pick.Id, pick.Male, AnimalHits.PoseOf(pick.Dead, pick.Knocked, pick.State), pp);
            AnimalHits.ToWorldOnGround(c.Field, pick.Kind, pick.Id, pick.Male, AnimalHits.PoseOf(pick.Dead, pick.Knocked, pick.State), local, pick.X, pick.Y, pick.Z, pick.Yaw, out float tx, out float ty, out float tz);
            Vector3 d = new Vector3(tx, ty, tz) - eye;
            // yaw from +Z towards +X, pitch positive looking down
            _root.Controls.Yaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
            _root.Controls.Pitch = -Mathf.Atan2(d.y, new Vector2(d.x, d.z).magnitude) * Mathf.Rad2Deg;
            Log($"aimanimal {pick.Kind} {pick.Id} {part} at {d.magnitude:0.0} m, hp {pick.Health:0.00}");
        }

        bool HudCmd(string[] p)
        {
            float F(int at) { return float.Parse(p[at], CultureInfo.InvariantCulture); }
            var hud = _root.GetComponent<Hud>();
            switch (p[0])
            {
                case "hudpref":
                    Settings.Hud = HudPrefs.Parse(Settings.Hud.Serialize() + ";" + string.Join(" ", p, 1, p.Length - 1));
                    return true;
                case "hudreset": Settings.Hud = new HudPrefs(); return true;
                case "settings":
                {
                    // Opens the settings screen on a given tab (and entry), for screenshotting it deterministically:
                    if (p[1] == "off") { _root.Paused = false; hud.SettingsOpen = false; }
                    else hud.ShowSettings(int.Parse(p[1]), p.Length > 2 ? int.Parse(p[2]) : 0);
                    return true;
                }
                case "hudedit":
                {
                    if (p[1] == "off") { hud.EndHudEdit(false); return true; }
                    Hud.EditGroup = p[1] == "car" ? Hud.EditGroupKind.Car : p[1] == "copter" ? Hud.EditGroupKind.Copter : Hud.EditGroupKind.Foot;
                    _root.Paused = false; hud.SettingsOpen = false;
                    _root.Controls.Selected = null;
                    if (p.Length > 2) foreach (var b in _root.Controls.Buttons) if (b.Id == p[2]) _root.Controls.Selected = b;
                    return true;
                }
                case "sprintlock":
                {
                    // sprintlock 0 | auto | charge <share> | tap: drives the touch sprint lock so a shot can pin each of its states
                    //   0       - cancels the lock and the sprint key
                    //   auto    - steps the sprint key once
                    //   charge  - a drag short of the trigger, held at the given share
                    //   tap     - a full drag and a release
                    var lk = _root.Controls.SprintLock;
                    lk.Blocked = false;
                    if (p[1] == "0") { lk.Cancel(); _root.Controls.KeySprint.Cancel(); return true; }
                    if (p[1] == "auto") { _root.Controls.KeySprint.Step(Time.unscaledTime, false, false, false, false, false, true, false, false, out _, out _); return true; }
                    lk.FingerDown();
                    float hold = p[1] == "charge" && p.Length > 2 ? Mathf.Clamp(F(2), 0.05f, 0.95f) : 1.5f;
                    lk.Stick(0f, 2f, 0.4f * hold);
                    if (hold > 1f) lk.FingerUp();
                    return true;
                }
                case "micon":
                    // Latches the microphone on or off, for screenshots of the button's two states
                    if (hud.Voice != null) hud.Voice.ForceLatch(p[1] == "1");
                    return true;
                case "gyrosim":
                    // gyrosim off | x y z: pins the simulated device tilt, or clears it
                    if (p[1] == "off") Controls.GyroSim = null;
                    else Controls.GyroSim = new UnityEngine.Vector3(F(1), F(2), F(3));
                    return true;
                case "hold":
                {
                    // Shows a named on-screen button held, with its knob pushed by an optional offset, for screenshots
                    if (_heldShow != null) { _heldShow.Held = false; _heldShow.Knob = Vector2.zero; _heldShow = null; }
                    if (p[1] == "off") return true;
                    foreach (var b in _root.Controls.Buttons)
                        if (b.Id == p[1])
                        {
                            _heldShow = b; b.Held = true;
                            // layout units of a 720 pixel short side, scaled to the screen
                            float s = Mathf.Min(Screen.width, Screen.height) / 720f;
                            if (p.Length > 3) b.Knob = Vector2.ClampMagnitude(new Vector2(F(2), F(3)) * s, Mathf.Max(1f, b.Rect.width * 0.3f));
                        }
                    return true;
                }
            }
            return false;
        }
        IEnumerator Hunt(WorldView view, string kind, float seconds, string part)
        {
            AimOverride = true;
            // Poll every frame rather than aiming once: if nothing is spawned yet, wait for one to come within reach.
            float until = Time.time + seconds;
            while (Time.time < until)
            {
                AimAnimal(view, kind, part);
                yield return null;
            }
            AimOverride = false;
        }

        /// <summary>Controls the idle fidget: off stops and clears it, auto lets it play in shots, list logs every fidget, and any other name forces that one, optionally frozen at a share</summary>
        void Fidget(string[] p)
        {
            if (p.Length < 2) return;
            switch (p[1])
            {
                case "off": IdleFidget.Force = null; IdleFidget.FreezeShare = -1f; IdleFidget.Stop(); break;
                case "auto": IdleFidget.AllowInShots = p.Length > 2 && p[2] == "1"; break;
                case "list":
                    foreach (var f in IdleFidgets.List)
                        Log($"fidget {f.Name}: {f.Class} {f.Kind} {f.Length:0.0} s ({f.Source})");
                    break;
                default: IdleFidget.Force = p[1]; IdleFidget.FreezeShare = p.Length > 2 ? float.Parse(p[2], CultureInfo.InvariantCulture) : -1f; break;
            }
        }
    }
}
