/*
 * Drives a scripted camera and player view for capturing shots, from commands split into a string
 * array where p[1] picks a sub-mode and the later entries are its numeric arguments. Camera finds
 * a target in the client world (site, lake, bot, resource node, structure, vehicle, base centroid
 * or animal) and hands it to Frame, which places an orbit camera by distance, terrain-relative
 * height and yaw; Aim then writes that camera override into the WorldView. Look instead turns the
 * player's own Yaw and Pitch controls toward a point. Update keeps re-framing a followed animal
 * while _follow holds its id, and Log echoes every message to the console and to a file under
 * _dir.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using GaldaLix.Shared;
using UnityEngine;
using UnityEngine.Profiling;

namespace GaldaLix.Client {
public sealed partial class ShotRunner : MonoBehaviour {
    /// <summary>
    /// ItemId.Count means no held-item override; Aim hides the held item only while this still
    /// equals Count.
    /// </summary>
    public static ItemId HeldOverride = ItemId.Count;
    readonly List<Renderer> _plainHidden = new();
    int _botBowSlot = -1;
    readonly List<string> _grabs = new();
    readonly Dictionary<string, float> _marks = new();
    string _mark = "";
    float _botFace = 100f;
    float _botDeadAt = -1f;
    bool _botAuto = true;
    /// <summary>
    /// Animal id that Update keeps framing, or -1 for none; Camera clears it on entry, so only the
    /// "animal" mode leaves it set.
    /// </summary>
    int _follow = -1;
    /// <summary>
    /// Numbers are parsed with the invariant culture, so "1.5" reads the same in any locale; a
    /// missing argument or a malformed number throws.
    /// </summary>
    void Camera(string[] p, WorldView view) { _follow = -1; var c = _root.Client; var me = new Vector3(c.RenderX, c.RenderY, c.RenderZ); float arg(int i) => float.Parse(p[i], CultureInfo.InvariantCulture); switch (p[1]) {
            case "self": view.CameraOverride = false; view.HideHeld = false; break;
            case "lake": case "site": {
                    var at = int.Parse(p[2]);
                    Vector3 a;
                    if (p[1] == "site") {
                        var sites = c.Field.Ruins;
                        if (sites.Count == 0) {
                            Log("no sites");
                            break;
                        }
                        // The index is clamped, so asking for 7 with three sites frames the last
                        // one and -2 frames the first.
                        var s = sites[Mathf.Clamp(at, 0, sites.Count - 1)];
                        // Sites are framed one unit above their point, while lakes are framed at
                        // the water level.
                        a = new Vector3(s.X, s.Y + 1f, s.Z);
                        Log($"site {s.Id} {s.Name} at {s.X:0},{s.Z:0}");
                    } else {
                        if (c.Field.Ponds.Count == 0) {
                            Log("no lakes");
                            break;
                        }
                        var pd = c.Field.Ponds[Mathf.Clamp(at, 0, c.Field.Ponds.Count - 1)];
                        a = new Vector3(pd.X, pd.Level, pd.Z);
                        Log($"lake at {pd.X:0},{pd.Z:0} level {pd.Level:0.0}");
                    }
                    // Arguments 3, 4 and 5 are the distance, height and yaw that Frame takes.
                    Frame(view, a, arg(3), arg(4), arg(5));
                    break;
                }
            // Works only while the bot's player is known and visible; the yaw argument is added to
            // the bot's own yaw, so the shot turns with the bot.
            case "bot": { if (_bot == null || !c.Players.TryGetValue(_bot.MyId, out var bt) || !bt.Visible) { Log("bot not in view"); break; } Frame(view, new Vector3(bt.X, bt.Y + 1.2f, bt.Z), arg(2), arg(3), bt.Yaw + arg(4)); break; }
            // Position comes from arguments 2 to 4, then arg 5 is the yaw and arg 6 the pitch.
            case "abs": Aim(view, new Vector3(arg(2), arg(3), arg(4)), Quaternion.Euler(arg(6), arg(5), 0f)); break;
            case "over": {
                    // inward points from the player toward the world origin; the camera backs off
                    // 20 units from the player along it, rises by arg 2 and looks inward and down.
                    var inward = -me;
                    inward.Normalize();
                    inward.y = 0;
                    var at = me - inward * 20f + Vector3.up * arg(2);
                    Aim(view, at, Quaternion.LookRotation(inward * 120f - Vector3.up * arg(2) * 0.8f));
                    break;
                }
            case "node": {
                    var kind = (NodeKind)Enum.Parse(typeof(NodeKind), p[2]);
                    var n = int.Parse(p[3]);
                    // Nodes within 3 units of the player are skipped, the rest are sorted nearest
                    // first, and n is capped at the farthest.
                    var nodes = c.Nodes.Values.Where(x => x.Kind == kind && Dist(x.X, x.Z, pivot: false) > 3f).OrderBy(x => Dist(x.X, x.Z, pivot: false)).ToList();
                    if (nodes.Count == 0) {
                        Log("no node " + kind);
                        break;
                    }
                    var nd = nodes[Mathf.Min(n, nodes.Count - 1)];
                    // Trees are framed 3.5 units up, every other node kind 0.8.
                    var up = kind == NodeKind.Tree ? 3.5f : 0.8f;
                    Frame(view, new Vector3(nd.X, nd.Y + up, nd.Z), arg(4), arg(5), arg(6));
                    break;
                }
            // The yaw adds 180 degrees plus a quarter turn per value of the low two Edge bits, so
            // the shot keeps the same side of the bench; Edge 6 gives 6 & 3 = 2, which adds 180 +
            // 180.
            case "bench": { var w = c.Structures.All.Values.Where(s => Crafting.IsWorkbench(s.Kind)).OrderBy(s => Dist(s.X, s.Z, pivot: true)).FirstOrDefault(); if (w == null) { Log("no workbench"); break; } Frame(view, new Vector3(w.X, w.Y + 0.9f, w.Z), arg(2), arg(3), arg(4) + 180f + (w.Edge & 3) * 90f); break; }
            case "struct":
                var skind = (StructureKind)Enum.Parse(typeof(StructureKind), p[2]);
                // Wrecked cars are ranked with pivot off, every other kind with pivot on.
                var ss = c.Structures.All.Values.Where(s => s.Kind == skind).OrderBy(s => Dist(s.X, s.Z, pivot: s.Kind != StructureKind.WreckCar)).ToList();
                if (ss.Count == 0) {
                    Log("no structure " + skind);
                    break;
                }
                var sp = ss[Mathf.Min(int.Parse(p[3]), ss.Count - 1)];
                // An optional arg 7 sets how far above the structure to aim, with 0.5 as the
                // default.
                var sh = p.Length > 7 ? arg(7) : 0.5f;
                Frame(view, new Vector3(sp.X, sp.Y + sh, sp.Z), arg(4), arg(5), arg(6) + 180f + (sp.Edge & 3) * 90f);
                break;
            // The bot's vehicle is whichever one lists the bot's seat among its seats.
            case "botveh": { var bv = _bot == null ? null : c.Vehicles.Values.FirstOrDefault(v => v.Seats.Contains(_bot.MySeat)); if (bv == null) { Log("bot not in a vehicle"); break; } Frame(view, new Vector3(bv.State.Pos.X, bv.State.Pos.Y + 0.3f, bv.State.Pos.Z), arg(2), arg(3), bv.State.Rot.Yaw + arg(4)); break; }
            // Any kind word other than "copter" means a buggy, and since p[2] holds that word the
            // framing arguments start at 3.
            case "vehicle": { var kind = p[2] == "copter" ? VehicleKind.Minicopter : VehicleKind.Buggy; var v0 = c.Vehicles.Values.Where(x => x.Kind == kind).OrderBy(x => Dist(x.State.Pos.X, x.State.Pos.Z, pivot: true)).FirstOrDefault(); if (v0 == null) { Log("no vehicle " + kind); break; } var yw = v0.State.Rot.Yaw; Frame(view, new Vector3(v0.State.Pos.X, v0.State.Pos.Y + 0.3f, v0.State.Pos.Z), arg(3), arg(4), yw + arg(5)); break; }
            case "tribase": Frame(view, _wall + Vector3.up * 1.5f, arg(2), arg(3), arg(4)); break;
            case "base":
                var all = c.Structures.All.Values.ToList();
                if (all.Count == 0) {
                    Log("no structures");
                    break;
                }
                // Frames the mean position of all known structures, lifted 1.5 units.
                var pivot = new Vector3(all.Average(s => s.X), all.Average(s => s.Y), all.Average(s => s.Z));
                Frame(view, pivot + Vector3.up * 1.5f, arg(2), arg(3), arg(4));
                break;
            case "animal":
                var ak = (AnimalKind)Enum.Parse(typeof(AnimalKind), p[2]);
                var want = int.Parse(p[3]);
                // Only visible animals are ranked; the framing arguments are stored so Follow can
                // reuse them on every later frame.
                var hits = c.Animals.Values.Where(a => a.Kind == ak && a.Visible).OrderBy(a => Dist(a.X, a.Z, pivot: false)).ToList();
                if (hits.Count == 0) {
                    Log("no animal " + ak);
                    _follow = -1;
                    break;
                }
                var a0 = hits[Mathf.Min(want, hits.Count - 1)];
                _follow = a0.Id;
                _followDist = arg(4);
                _followHeight = arg(5);
                _followAngle = arg(6);
                _followYaw = a0.Yaw;
                Log($"follow {ak} {a0.Id} state {a0.State}");
                // A dt of zero makes Follow take the animal's yaw at once, with no smoothing.
                Follow(view, 0f);
                break; } }
    readonly Dictionary<string, (UnityEngine.Camera cam, RenderTexture tex)> _studioCams = new();
    /// <summary>
    /// Turns the player's own view rather than overriding the camera; "centre" faces the world
    /// origin, and a bare pair of numbers sets yaw and pitch directly.
    /// </summary>
    void Look(string[] p) { var c = _root.Client; float arg(int i) => float.Parse(p[i], CultureInfo.InvariantCulture); switch (p[1]) { case "abs": _root.Controls.Yaw = arg(2); _root.Controls.Pitch = arg(3); break; case "centre": _root.Controls.Yaw = Mathf.Atan2(-c.RenderX, -c.RenderZ) * Mathf.Rad2Deg; _root.Controls.Pitch = arg(2); break;
            case "node":
                var kind = (NodeKind)Enum.Parse(typeof(NodeKind), p[2]);
                var me = new Vector3(c.RenderX, c.RenderY, c.RenderZ);
                // Skip picks the nth nearest node beyond 3 units; when none is left FirstOrDefault
                // gives the default value, which the zero-id test treats as absent.
                var ns = c.Nodes.Values.Where(x => x.Kind == kind && Dist(x.X, x.Z, pivot: false) > 3f).OrderBy(x => Dist(x.X, x.Z, pivot: false)).Skip(int.Parse(p[3])).FirstOrDefault();
                if (ns.Id == 0) {
                    Log("no node " + kind);
                    break;
                }
                float nx, ny, nz;
                // "trunk" aims at the node position plus a height (arg 5, default 1.1); otherwise
                // the point comes from WeakSpotOf, and a failed lookup stops here.
                if (p.Length > 4 && p[4] == "trunk") {
                    nx = ns.X;
                    nz = ns.Z;
                    ny = ns.Y + (p.Length > 5 ? arg(5) : 1.1f);
                } else if (!c.WeakSpotOf(ns.Id, out nx, out ny, out nz, out _)) {
                    Log("no weak spot");
                    break;
                }
                // "plain" moves the aim 0.6 down when the point sits more than 1.2 above the node
                // base, and 0.6 up otherwise.
                if (p.Length > 4 && p[4] == "plain") ny += (ny - ns.Y > 1.2f ? -0.6f : 0.6f);
                var wx = nx - me.x;
                // The eye is taken as 1.6 units above the player's render position.
                var wy = ny - (me.y + 1.6f);
                var wz = nz - me.z;
                _root.Controls.Yaw = Mathf.Atan2(wx, wz) * Mathf.Rad2Deg;
                // Pitch is the negated elevation: a point 3 up and 4 away gives atan2(3, 4) of
                // about 36.9 degrees, so pitch is -36.9.
                _root.Controls.Pitch = -Mathf.Atan2(wy, Mathf.Sqrt(wx * wx + wz * wz)) * Mathf.Rad2Deg;
                // Drops any camera override so the player's own view shows the new aim.
                _root.View.CameraOverride = false;
                _follow = -1;
                break;
            default: _root.Controls.Yaw = arg(1); _root.Controls.Pitch = arg(2); break; } }
    void Update() {
        // Unscaled delta keeps the follow smoothing running when time scale is changed.
        if (_follow >= 0 && _root.View != null) Follow(_root.View, Time.unscaledDeltaTime);
        AirdropFollow();
        UpdateBot(); }
    void Vehicle(string[] p) { var c = _root.Client; switch (p[1]) { case "spawn": c.SendSpawnVehicle(p[2] == "copter" ? VehicleKind.Minicopter : VehicleKind.Buggy); break; case "exit": c.SendExitVehicle(); break;
            case "enter":
                var me = new Vector3(c.RenderX, c.RenderY, c.RenderZ);
                // Nearest is judged by squared horizontal distance; without p[2] every vehicle
                // kind can be chosen.
                var vs = c.Vehicles.Values.Where(v => p.Length < 3 || v.Kind == (p[2] == "copter" ? VehicleKind.Minicopter : VehicleKind.Buggy)).OrderBy(v => (v.State.Pos.X - me.x) * (v.State.Pos.X - me.x) + (v.State.Pos.Z - me.z) * (v.State.Pos.Z - me.z)).ToList();
                if (vs.Count == 0) {
                    Log("no vehicle to enter");
                    break;
                }
                c.SendEnterVehicle(vs[0].Id); break; } }
    /// <summary>
    /// Slip is atan2 of sideways over forward speed, with the forward part floored at 0.1 so a car
    /// at rest gives no blow-up; sideways 1 and forward 10 gives about 5.7 degrees, and speed times
    /// 3.6 converts to km/h.
    /// </summary>
    string VehicleLine() { var c = _root.Client; var m = c.MyVehicle; if (m == null) return "on foot, " + c.Vehicles.Count + " vehicles known"; var s = m.State; var fwd = Vec3.Dot(s.Vel, s.Rot.Forward); var slip = Mathf.Atan2(Vec3.Dot(s.Vel, s.Rot.Right), Mathf.Max(0.1f, Mathf.Abs(fwd))) * Mathf.Rad2Deg; return $"{m.Kind} seat {c.MySeat} speed {s.Vel.Length * 3.6f:0} km/h slip {slip:0} deg yawrate {Vec3.Dot(s.AngVel, s.Rot.Up) * Mathf.Rad2Deg:0} deg/s " + $"seats {string.Join(",", m.Seats)} pos {s.Pos} up {s.Rot.Up.Y:0.00} rotor {s.Rotor:0.00} hp {m.Hp:0} predErr {c.LastVehicleError:0.000} corrections {c.VehicleCorrections}"; }
    /// <summary>
    /// Counts every loaded asset of each type, divides the memory figures by 1048576 for MB, and
    /// takes fps from smoothDeltaTime floored so the division stays finite.
    /// </summary>
    string ResourceStats() { var structures = _root.Client != null ? _root.Client.Structures.All.Count : 0; return $"meshes {Resources.FindObjectsOfTypeAll<Mesh>().Length}, materials {Resources.FindObjectsOfTypeAll<Material>().Length}, " + $"textures {Resources.FindObjectsOfTypeAll<Texture>().Length}, gameobjects {Resources.FindObjectsOfTypeAll<GameObject>().Length}, " + $"structures {structures}, mono {Profiler.GetMonoUsedSizeLong() / 1048576} MB, " + $"unity {Profiler.GetTotalAllocatedMemoryLong() / 1048576} MB, fps {1f / Mathf.Max(0.0001f, Time.smoothDeltaTime):0}"; }
    /// <summary>
    /// Every call appends one line with a local time stamp, opening the file each time.
    /// </summary>
    void Log(string s) { Debug.Log("[shots] " + s); File.AppendAllText(Path.Combine(_dir, "shots_log.txt"), DateTime.Now.ToString("HH:mm:ss ") + s + "\n"); }
    void Follow(WorldView view, float dt) {
        var c = _root.Client;
        // Returns quietly while the animal is gone or hidden but keeps _follow, so framing resumes
        // when it shows again.
        if (c == null || !c.Animals.TryGetValue(_follow, out var a) || !a.Visible) return;
        // The blend factor 1 - exp(-2 dt) eases the yaw toward the animal's heading; at dt 0.016
        // it moves about 3% of the gap per frame.
        _followYaw = dt > 0f ? Mathf.LerpAngle(_followYaw, a.Yaw, 1f - Mathf.Exp(-dt * 2f)) : a.Yaw;
        var def = Animals.Get(a.Kind);
        // Dead animals are aimed at 0.6 of their width above their position, living ones at 0.55
        // of their height.
        var target = new Vector3(a.X, a.Y + (a.Dead ? def.Width * 0.6f : def.Height * 0.55f), a.Z);
        Frame(view, target, _followDist, _followHeight, _followYaw + _followAngle);
    }
    void LookLoot(string kind) {
        var c = _root.Client;
        var eye = new Vector3(c.RenderX, c.RenderY + _root.View.EyeHeight, c.RenderZ);
        // A null kind accepts any world loot; the nearest is chosen by horizontal distance from
        // the eye.
        var loot = c.Structures.All.Values.Where(x => Loot.IsWorldLoot(x.Kind) && (kind == null || x.Kind.ToString() == kind)).OrderBy(x => (x.X - eye.x) * (x.X - eye.x) + (x.Z - eye.z) * (x.Z - eye.z)).FirstOrDefault();
        if (loot == null) {
            Log("no loot near");
            return;
        }
        Loot.Size(loot.Kind, out _, out _, out var height);
        // Aims at 60% of the loot's height.
        var d = new Vector3(loot.X, loot.Y + height * 0.6f, loot.Z) - eye;
        _root.Controls.Yaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
        _root.Controls.Pitch = -Mathf.Atan2(d.y, new Vector2(d.x, d.z).magnitude) * Mathf.Rad2Deg;
        Log($"look at {loot.Kind} {d.magnitude:0.0} m");
    }
    void Frame(WorldView view, Vector3 target, float dist, float height, float angle) {
        var c = _root.Client;
        var fwd = Quaternion.Euler(0f, angle, 0f) * Vector3.forward;
        // The camera sits dist behind the target along the yaw direction: angle 90 gives forward
        // +X, so dist 5 puts it 5 units on the target's -X side.
        var pos = target - fwd * dist;
        // Height ignores the target: it is the terrain sample under the camera, floored at 0, plus
        // height.
        pos.y = Mathf.Max(c.Field.Sample(pos.x, pos.z), 0f) + height;
        Aim(view, pos, Quaternion.LookRotation(target - pos));
    }
    void Aim(WorldView view, Vector3 pos, Quaternion rot) { view.CameraOverride = true; view.HideHeld = HeldOverride == ItemId.Count; view.CameraPos = pos; view.CameraRot = rot; }
}
}
