/*
 * Drives the running client from a script file named by -shots and writes text reports of what it
 * sees. TryStart attaches the component, points the game at the test server and stores the script
 * lines and output folder. Start runs Run() first and then steps through each script line via
 * RunOne. The helper coroutines here equip items, build foundations, walls, tri-bases and
 * cupboards, walk to points and steer a second bot client. They share _root, the _wall and
 * _cupboard targets, the bot fields and the output folder _dir.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using GaldaLix.Shared;
using UnityEngine;

namespace GaldaLix.Client
{
    /// <summary>Drives the client through scripted actions for review captures.
    /// Runs only when the game is started with -shots FILE.</summary>
    public sealed partial class ShotRunner : MonoBehaviour
    {
        /// <summary>
        /// Builds a text report on whether the local avatar's held object is really drawn. A
        /// renderer counts as drawn when it is enabled, active, not forced off, on a layer in the
        /// camera's culling mask, in front of the camera and inside the viewport with a 0.05
        /// margin, and larger than 0.02 across its bounds.
        /// </summary>
        string TpHeldReport(WorldView view, string name)
        {
            var b = new System.Text.StringBuilder();
            var client = _root.Client;
            var mine = view.AvatarOf(client.MyId);
            var cam = view.Cam;
            b.AppendLine($"tpheld {name}: third person {view.ThirdPerson}, first-person item {view.HeldShown}, avatar {(mine != null ? (mine.gameObject.activeInHierarchy ? "shown" : "hidden") : "none")}");
            // With no avatar, only the header line is returned and no ok/FAIL verdict is written.
            if (mine == null) return b.ToString();
            var obj = mine.Gear.HeldObject;
            b.AppendLine($"  avatar holds {mine.Gear.HeldItem} object {(obj == null ? "none" : (obj.activeInHierarchy ? "active" : "inactive"))}");
            int drawn = 0, total = 0;
            if (obj != null)
                foreach (var r in obj.GetComponentsInChildren<Renderer>(true))
                {
                    total++;
                    // Bit test on the layer: a renderer on layer 8 needs bit 1 << 8 = 256 set in
                    // cullingMask.
                    bool visibleLayer = (cam.cullingMask & (1 << r.gameObject.layer)) != 0;
                    var vp = cam.WorldToViewportPoint(r.bounds.center);
                    // vp.z > 0.05 keeps points just behind or at the camera out. With the 0.05
                    // margin, vp.x = 1.03 still counts as in frame, while 1.06 does not.
                    bool inFrame = vp.z > 0.05f && vp.x > -0.05f && vp.x < 1.05f && vp.y > -0.05f && vp.y < 1.05f;
                    // Distance from the renderer's bounds centre to the held object's origin; it
                    // is only logged and plays no part in the verdict.
                    float fromGrip = Vector3.Distance(r.bounds.center, obj.transform.position);
                    if (r.enabled && r.gameObject.activeInHierarchy && !r.forceRenderingOff && visibleLayer && inFrame && r.bounds.size.magnitude > 0.02f)
                        drawn++;
                    b.AppendLine($"  {r.name} en={r.enabled} act={r.gameObject.activeInHierarchy} off={r.forceRenderingOff} layer={r.gameObject.layer}{(visibleLayer ? "" : " CULLED")} vis={r.isVisible} vp=({vp.x:0.00},{vp.y:0.00},{vp.z:0.00}) size={r.bounds.size.magnitude:0.00} fromGrip={fromGrip:0.00} shadow={r.shadowCastingMode} lossy={r.transform.lossyScale.x:0.000}");
                }
            // ItemId.Count is treated like None here, as no held item to check. FAIL needs
            // third-person view and zero renderers counted as drawn.
            if (view.ThirdPerson && view.HeldShown != ItemId.None && view.HeldShown != ItemId.Count && drawn == 0)
                b.AppendLine($"  FAIL {name}: own third-person {view.HeldShown} not drawn ({total} renderers)");
            else
                b.AppendLine($"  ok {name}: {drawn}/{total} renderers drawn");
            return b.ToString();
        }
        /// <summary>
        /// p[1] is an optional radius, defaulting to 2.2. Each structure within that horizontal
        /// distance is looked at for 0.7 s, and the pitch the client then reports is recorded.
        /// Controls are restored after each one. All structures are then appended, so nearby ones
        /// appear twice in structs.txt.
        /// </summary>
        IEnumerator LookStruct(string[] p)
        {
            var client = _root.Client;
            float watchDist = p.Length > 1 ? Parse(p[1]) : 2.2f;
            // The horizontal distance is computed in double from the Delta of X and of Z between
            // structure and render position.
            var structs = client.Structures.All.Values.Where(x => System.Math.Sqrt(
                (double)Delta(x.X, client.RenderX) * Delta(x.X, client.RenderX)
                + (double)Delta(x.Z, client.RenderZ) * Delta(x.Z, client.RenderZ)) < watchDist).ToList();
            var structLines = new List<string>();
            float yaw0 = _root.Controls.Yaw, pitch0 = _root.Controls.Pitch;
            foreach (var x in structs)
            {
                float dpx = Delta(x.X, client.RenderX), dpz = Delta(x.Z, client.RenderZ);
                // Atan2(dx, dz) gives yaw measured from +Z. A structure at dx = 1, dz = 0 gives a
                // yaw of 90.
                _root.Controls.Yaw = Mathf.Atan2(dpx, dpz) * Mathf.Rad2Deg;
                // Aims from an eye 1.7 above RenderY at a point 1 m above the structure's base.
                // With equal heights and 2 m apart, atan2(-0.7, 2) ≈ -19.3, so the pitch is +19.3.
                // A positive pitch looks down.
                _root.Controls.Pitch = -Mathf.Atan2(x.Y + 1f - (client.RenderY + 1.7f),
                    (float)System.Math.Sqrt((double)dpx * dpx + (double)dpz * dpz)) * Mathf.Rad2Deg;
                yield return new WaitForSeconds(0.7f);
                // Records client.Pitch after the wait, not the value written to Controls.
                structLines.Add($"{x.Kind} at {x.X:0.0} {x.Y:0.0} {x.Z:0.0}: pitch {client.Pitch:0}");
                _root.Controls.Yaw = yaw0;
                _root.Controls.Pitch = pitch0;
            }
            Log($"structs {client.Structures.All.Count}");
            foreach (var x in client.Structures.All.Values)
                structLines.Add($"{x.Kind} at {x.X:0.0} {x.Y:0.0} {x.Z:0.0}");
            File.WriteAllLines(Path.Combine(_dir, "structs.txt"), structLines);
        }

        /// <summary>
        /// Does nothing unless -shots names an existing file. Arguments come from
        /// GameRoot.CommandLine when it is set, otherwise from the process.
        /// </summary>
        public static void TryStart(GameRoot root)
        {
            var args = GameRoot.CommandLine ?? Environment.GetCommandLineArgs();
            string Arg(string name)
            {
                // Returns the value after the first match. A flag given as the last argument has
                // no value and yields null.
                for (int i = 0; i + 1 < args.Length; i++)
                    if (args[i] == name) return args[i + 1];
                return null;
            }
            var path = Arg("-shots");
            if (path == null || !File.Exists(path)) return;
            var runner = root.gameObject.AddComponent<ShotRunner>();
            runner._root = root;
            runner._lines = File.ReadAllLines(path);
            // Output defaults to the folder holding the script file.
            runner._dir = Arg("-shotdir") ?? Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(runner._dir);
            root.Address = Arg("-connect") ?? "127.0.0.1";
            // -usbrelay overrides -connect with loopback on the port UsbRelay.Start returns.
            // int.Parse throws if its value is not a number.
            if (Arg("-usbrelay") != null)
                root.Address = "127.0.0.1:" + UsbRelay.Start(int.Parse(Arg("-usbrelay")));
            // A test server is never in the published list; isolate it in the browser's custom bucket.
            ServerList.Selected = ServerList.Known.Length;
            ServerList.Custom = root.Address;
            root.PlayerName = "Shots";
        }

        /// <summary>
        /// If Run() leaves the client out of game, the script is skipped and the application does
        /// not quit.
        /// </summary>
        IEnumerator Start()
        {
            yield return Run();
            if (!_root.InGame) yield break;
            // Waits one frame after joining before the first script line.
            yield return null;
            foreach (var raw in _lines)
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                // Each step is advanced by hand because C# cannot yield inside a try that has a
                // catch. An exception raised while advancing the step logs its stack and ends the
                // script without calling Application.Quit.
                var step = RunOne(line);
                while (true)
                {
                    object current;
                    try
                    {
                        if (!step.MoveNext()) break;
                        current = step.Current;
                    }
                    catch (Exception e)
                    {
                        Log($"script error at '{line}': {e.GetType().Name} {e.Message}\n{e.StackTrace}");
                        yield break;
                    }
                    yield return current;
                }
            }
            Log("script finished");
            Application.Quit();
        }

        /// <summary>
        /// Sends a give command for the client's own name through Process, then allows 0.4 s for
        /// the inventory to update.
        /// </summary>
        IEnumerator Give(ItemId item, int count)
        {
            Process($"give {_root.Client.Name} {item} {count}");
            yield return new WaitForSeconds(0.4f);
        }

        /// <summary>
        /// Slots 0 to 5 form the hotbar. ItemId.None asks for an empty hotbar slot; any other item
        /// takes the first slot holding it, anywhere in the inventory. HeldOverride is reset to
        /// Count and HideHeld cleared first.
        /// </summary>
        IEnumerator Equip(ItemId item)
        {
            var client = _root.Client;
            HeldOverride = ItemId.Count;
            _root.View.HideHeld = false;
            int slot = item == ItemId.None
                ? Array.FindIndex(client.Inv.Slots, 0, 6, s => s.IsEmpty)
                : Array.FindIndex(client.Inv.Slots, s => s.Item == item);
            // No empty hotbar slot? Move the last one's item into the backpack.
            if (slot < 0 && item == ItemId.None)
            {
                // The backpack is slot 6 onward. If an empty one exists, slot 5's item is moved
                // there, then the code polls up to 30 × 0.05 s = 1.5 s for slot 5 to empty.
                int from = Array.FindIndex(client.Inv.Slots, 6, client.Inv.Slots.Length - 6, s => s.IsEmpty);
                if (from >= 0)
                {
                    slot = 5;
                    client.SendMoveItem(0, slot, 0, from);
                    for (int i = 0; i < 30 && !client.Inv.Slots[slot].IsEmpty; i++)
                        yield return new WaitForSeconds(0.05f);
                }
            }
            // Also reached when no hotbar slot is free and the backpack is full.
            if (slot < 0) { Log($"no {item} in the inventory"); yield break; }
            // An item found in the backpack is moved into slot 0. Slot 0 is selected after at most
            // 1.5 s of polling, whether or not the move was confirmed.
            if (slot >= 6)
            {
                client.SendMoveItem(0, slot, 0, 0);
                for (int i = 0; i < 30 && client.Inv.Slots[0].Item != item; i++)
                    yield return new WaitForSeconds(0.05f);
                slot = 0;
            }
            _root.HotbarSlot = slot;
            yield return new WaitForSeconds(0.8f);  // let the swing settle
        }

        /// <summary>
        /// The foundation goes dist ahead along the current yaw at terrain height. Afterwards the
        /// foundation nearest that target point is used, even if it already stood there. The wall
        /// found nearest the same point becomes _wall for LookAtWall.
        /// </summary>
        IEnumerator BuildWall(float dist)
        {
            var client = _root.Client;
            Shared.Aim.Direction(client.Yaw, 0f, out float fx, out _, out float fz);
            float px = client.RenderX + fx * dist, pz = client.RenderZ + fz * dist;
            client.SendBuild(StructureKind.Foundation, px, client.Field.Sample(px, pz), pz);
            yield return new WaitForSeconds(0.6f);
            var foundation = client.Structures.All.Values
                .Where(s => s.Kind == StructureKind.Foundation)
                .OrderBy(s => (s.X - px) * (s.X - px) + (s.Z - pz) * (s.Z - pz)).FirstOrDefault();
            if (foundation == null) { Log("foundation not built"); yield break; }
            // Walls stand on a foundation and snap to its side facing the player.
            float wx = client.RenderX - foundation.X, wz = client.RenderZ - foundation.Z;
            // The offset follows the dominant axis toward the player. A player at foundation +
            // (-3, 1) gives wx = -1.4 and wz = 0. A tie goes to Z, and Mathf.Sign(0) is 1, so a
            // player on the centre gets wz = +1.4.
            if (Mathf.Abs(wx) > Mathf.Abs(wz)) { wx = Mathf.Sign(wx) * 1.4f; wz = 0f; }
            else { wz = Mathf.Sign(wz) * 1.4f; wx = 0f; }
            client.SendBuild(StructureKind.Wall, foundation.X + wx, foundation.Y, foundation.Z + wz);
            yield return new WaitForSeconds(0.6f);
            var wall = client.Structures.All.Values
                .Where(s => s.Kind == StructureKind.Wall)
                .OrderBy(s => (s.X - px) * (s.X - px) + (s.Z - pz) * (s.Z - pz)).FirstOrDefault();
            if (wall == null) { Log("wall not built"); yield break; }
            _wall = new Vector3(wall.X, wall.Y, wall.Z);
            Log("wall at " + _wall);
        }

        /// <summary>
        /// Admins first receive 5000 wood. The foundation is placed as in BuildWall. Triangles sit
        /// 0.7 beyond three of its edges along each edge's outward normal.
        /// </summary>
        IEnumerator TriBase(float dist)
        {
            var client = _root.Client;
            if (client.IsAdmin)
            {
                client.SendAdminGive(ItemId.Wood, 5000);
                yield return new WaitForSeconds(0.4f);
            }
            Shared.Aim.Direction(client.Yaw, 0f, out float fx, out _, out float fz);
            float px = client.RenderX + fx * dist, pz = client.RenderZ + fz * dist;
            client.SendBuild(StructureKind.Foundation, px, client.Field.Sample(px, pz), pz);
            yield return new WaitForSeconds(0.6f);
            var f = client.Structures.All.Values
                .Where(s => s.Kind == StructureKind.Foundation)
                .OrderBy(s => (s.X - px) * (s.X - px) + (s.Z - pz) * (s.Z - pz)).FirstOrDefault();
            if (f == null) { Log("foundation not built"); yield break; }
            // The side nearest the player keeps the doorway; the other three get triangles.
            int near = 0;
            float best = float.MaxValue;
            // Picks the side whose edge midpoint from DeckEdge has the smallest squared distance
            // to the player.
            for (int side = 0; side < 4; side++)
            {
                Build.DeckEdge(f.Kind, f.X, f.Z, f.Edge, side, out float ex, out float ez, out _, out _);
                float d2 = (ex - client.RenderX) * (ex - client.RenderX) + (ez - client.RenderZ) * (ez - client.RenderZ);
                if (d2 < best) { best = d2; near = side; }
            }
            for (int i = 0; i < 4; i++)
            {
                if (i == near) continue;
                Build.DeckEdge(f.Kind, f.X, f.Z, f.Edge, i, out float ex, out float ez, out float nx, out float nz);
                client.SendBuild(StructureKind.TriFoundation, ex + nx * 0.7f, f.Y, ez + nz * 0.7f);
                yield return new WaitForSeconds(0.5f);
            }
            var decks = client.Structures.All.Values
                .Where(s => (s == f || s.Kind == StructureKind.TriFoundation) && Mathf.Abs(s.X - f.X) < 4 && Mathf.Abs(s.Z - f.Z) < 4).ToList();
            Log("triangles: " + (decks.Count - 1));
            // Every open edge gets a wall: the doorway on the near side, one window wall on a triangle.
            bool window = false;
            foreach (var d in decks)
                for (int side = 0; side < Build.DeckSides(d.Kind); side++)
                {
                    // A deck found across this edge means the edge is shared, so it gets no wall.
                    if (client.Structures.DeckAcross(d, side, 0) != null) continue;
                    Build.DeckEdge(d.Kind, d.X, d.Z, d.Edge, side, out float ex, out float ez, out float nx, out float nz);
                    // Only the first open triangle edge gets a window wall; the flag turns all
                    // later ones into plain walls.
                    var kind = d == f && side == near ? StructureKind.Doorway
                        : (!window && d != f ? StructureKind.WindowWall : StructureKind.Wall);
                    if (kind == StructureKind.WindowWall) window = true;
                    // Walls go 0.3 inside the edge, against the normal, and 1 m above the
                    // foundation.
                    client.SendBuild(kind, ex - nx * 0.3f, f.Y + 1f, ez - nz * 0.3f);
                    yield return new WaitForSeconds(0.4f);
                }
            // Only admins are teleported onto the foundation before the roofs; others send roofs
            // from where they stand.
            if (client.IsAdmin) { client.SendAdminTeleport(f.X, f.Z); yield return new WaitForSeconds(1f); }
            foreach (var z in decks)
            {
                // Each deck gets a roof 3 m above the foundation at its centre: Roof on the
                // square, TriRoof on the triangles.
                client.SendBuild(z == f ? StructureKind.Roof : StructureKind.TriRoof, z.X, f.Y + 3f, z.Z);
                yield return new WaitForSeconds(0.5f);
            }
            _wall = new Vector3(f.X, f.Y, f.Z);
            // Counts graded structures within a 5 m box around the foundation.
            Log("tribase: " + client.Structures.All.Values.Count(s => Mathf.Abs(s.X - f.X) < 5 && Mathf.Abs(s.Z - f.Z) < 5 && StructureDefs.IsGraded(s.Kind))
                + " pieces at " + _wall);
        }

        /// <summary>
        /// p[1] selects place, open or fill; any other word does nothing, and a missing p[1]
        /// throws.
        /// </summary>
        IEnumerator CupboardCmd(string[] p)
        {
            var client = _root.Client;
            switch (p[1])
            {
                case "place":
                {
                    if (client.IsAdmin)
                    {
                        client.SendAdminGive(ItemId.Wood, 1000);
                        client.SendAdminGive(ItemId.Stone, 1000);
                        yield return new WaitForSeconds(0.4f);
                    }
                    // Invariant culture makes "2.5" parse the same under every locale.
                    float dist = p.Length > 2 ? float.Parse(p[2], CultureInfo.InvariantCulture) : 2f;
                    Shared.Aim.Direction(client.Yaw, 0f, out float fx, out _, out float fz);
                    float px = client.RenderX + fx * dist, pz = client.RenderZ + fz * dist;
                    float y = client.Field.Sample(px, pz);
                    // If a foundation lies within HitchLimit on both X and Z of the target, the
                    // cupboard takes the foundation's Y instead of the terrain height.
                    var foundation = client.Structures.All.Values.FirstOrDefault(
                        s => s.Kind == StructureKind.Foundation && Mathf.Abs(s.X - px) < HitchLimit && Mathf.Abs(s.Z - pz) < HitchLimit);
                    if (foundation != null) y = foundation.Y;
                    client.SendBuild(StructureKind.Cupboard, px, y, pz);
                    yield return new WaitForSeconds(0.6f);
                    var cup = client.Structures.All.Values
                        .Where(s => s.Kind == StructureKind.Cupboard)
                        .OrderBy(s => (s.X - px) * (s.X - px) + (s.Z - pz) * (s.Z - pz)).FirstOrDefault();
                    if (cup == null) { Log("cupboard not built"); yield break; }
                    _cupboard = new Vector3(cup.X, cup.Y, cup.Z);
                    Log("cupboard at " + _cupboard);
                    break;
                }
                case "open":
                {
                    // LookAtWall reads _wall, so it is swapped for the cupboard and restored,
                    // leaving later wall commands aimed as before.
                    var saved = _wall;
                    _wall = _cupboard;
                    LookAtWall(0.9f);
                    _wall = saved;
                    yield return new WaitForSeconds(0.3f);
                    client.SendInteract();
                    yield return new WaitForSeconds(0.5f);
                    break;
                }
                case "fill":
                {
                    // move the stone into the open cupboard
                    int stoneSlot = Array.FindIndex(client.Inv.Slots, s => s.Item == ItemId.Stone);
                    // Moves stone only if the inventory holds some and a container is open
                    // (OpenContainerId not 0), then waits 1.5 s either way.
                    if (stoneSlot >= 0 && client.OpenContainerId != 0)
                        client.SendMoveItem(0, stoneSlot, client.OpenContainerId, -1);
                    yield return new WaitForSeconds(1.5f);
                    break;
                }
            }
        }

        /// <summary>
        /// Sets yaw and pitch from the eye, at RenderY plus EyeHeight, toward the point height
        /// above _wall. It uses the same sign convention as LookStruct.
        /// </summary>
        void LookAtWall(float height)
        {
            var client = _root.Client;
            var eye = new Vector3(client.RenderX, client.RenderY + _root.View.EyeHeight, client.RenderZ);
            var dir = _wall + Vector3.up * height - eye;
            _root.Controls.Yaw = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
            _root.Controls.Pitch = -Mathf.Atan2(dir.y, new Vector2(dir.x, dir.z).magnitude) * Mathf.Rad2Deg;
        }

        void StartBot(float seconds)
        {
            _bot = new GameClient { IsBot = true };
            string host = (_root.Address ?? "127.0.0.1").Split(':')[0];
            int port = _root.Address != null && _root.Address.Contains(":")
                ? int.Parse(_root.Address.Split(':')[1]) : 7777;
            _bot.Connect(host, port, "shots-bot-token-0123456789", "Bot");
            _botUntil = Time.time + seconds;
        }

        /// <summary>Steers the script's bot each frame; in auto mode it respawns
        /// four seconds after dying.</summary>
        void UpdateBot()
        {
            if (_bot == null) return;
            var client = _root.Client;
            // The first dead frame stores the time. Any frame that is not dead, in world and in
            // auto mode clears it, so the wait restarts.
            if (_bot.State == ClientState.InWorld && _bot.Dead && _botAuto)
            {
                if (_botDeadAt < 0) _botDeadAt = Time.time;
                else if (Time.time - _botDeadAt > 4f)
                {
                    _bot.SendRespawn(false);
                    _botDeadAt = -1f;
                    Log("bot respawned");
                }
            }
            else _botDeadAt = -1f;
            if (_bot.State == ClientState.InWorld && client != null)
            {
                float dx = client.RenderX - _bot.RenderX, dz = client.RenderZ - _bot.RenderZ;
                float face = Mathf.Atan2(dx, dz) * Mathf.Rad2Deg;
                // 25 is 5 squared, so the bot walks to the player only when more than 5 m away,
                // before _botUntil, and while _botStay is off.
                bool walk = dx * dx + dz * dz > 25f && Time.time < _botUntil && !_botStay;
                // Priority: a held aim first, then a goal point, then seated, then following the
                // player.
                if (BotAimHeld(out float aimYaw, out float aimPitch))
                    _bot.SetInput(0, 0, aimYaw, aimPitch, false, false, _botCrouch);
                else if (_botGoal != null)
                {
                    var goal = _botGoal.Value;
                    float gx = goal.x - _bot.RenderX, gz = goal.z - _bot.RenderZ;
                    // Arrival latches through _botArrived. After that the yaw stops updating, and
                    // the bot keeps moving at 0.7 along the last yaw unless _botStay is set.
                    bool arrived = gx * gx + gz * gz < 1f || _botArrived;
                    _botArrived = arrived;
                    if (!arrived) _botGoalYaw = Mathf.Atan2(gx, gz) * Mathf.Rad2Deg;
                    _bot.SetInput(0, arrived ? (_botStay ? 0 : 0.7f) : 1f, _botGoalYaw, 0, false, false, _botCrouch);
                }
                else if (_botSeated)
                    _bot.SetInput(0, 0, face, 0, false, false, false);  // seated: aim is all it does
                else
                    _bot.SetInput(0, walk ? 1 : 0, walk ? face : face + _botFace, 0, false, walk && !_botCrouch, _botCrouch);
                BotBowInput();
            }
            // Update runs every frame, even before the bot is in the world.
            _bot.Update(Time.deltaTime);
        }

        void OnDestroy() { _bot?.Dispose(); }

        // Walks straight at the point until within 0.6 m or out of time.
        IEnumerator GoTo(Vector2 goal, float seconds)
        {
            var client = _root.Client;
            float t = 0;
            while (t < seconds)
            {
                float gx = goal.x - client.RenderX, gz = goal.y - client.RenderZ;
                if (gx * gx + gz * gz < 0.36f) break;
                // GoTo only sets WalkYaw and Walking. 0.36 is 0.6 squared, and the time limit sums
                // frame times.
                WalkYaw = Mathf.Atan2(gx, gz) * Mathf.Rad2Deg;
                Walking = true;
                yield return null;
                t += Time.deltaTime;
            }
            Walking = false;
            // Leaves the view facing the last walking direction.
            _root.Controls.Yaw = WalkYaw;
            yield return new WaitForSeconds(0.3f);
            LogPos("goto");
        }

        /// <summary>Nearest point whose ground lies below the given depth, searched along 72 rays.</summary>
        Vector2 DeepWater(float depth = 1.9f)
        {
            var client = _root.Client;
            var me = new Vector2(client.RenderX, client.RenderZ);
            Vector2 at = me;
            float nearest = float.MaxValue;
            // 72 rays, 5° apart, stepped every 2 m up to 400 m. A ray stops once it reaches the
            // nearest hit so far or leaves ±395 on either axis. If nothing is found, the own
            // position is returned and float.MaxValue is logged.
            for (int ring = 0; ring < 72; ring++)
            {
                float a = ring * (float)System.Math.PI * 2f / 72f;
                var dir = new Vector2(Mathf.Sin(a), Mathf.Cos(a));
                for (float dist = 2f; dist < 400f && dist < nearest; dist += 2f)
                {
                    var p = me + dir * dist;
                    if (Mathf.Abs(p.x) > 395f || Mathf.Abs(p.y) > 395f) break;
                    if (client.Field.Sample(p.x, p.y) < -depth) { at = p; nearest = dist; break; }
                }
            }
            Log($"deep water ({depth} m) at {at.x:0.0} {at.y:0.0}, {nearest:0} m away");
            return at;
        }

        IEnumerator GoToRock(int index, float dist)
        {
            var client = _root.Client;
            var me = new Vector2(client.RenderX, client.RenderZ);
            // Live stone nodes, nearest first; the index is clamped to the last one.
            var rocks = client.Nodes.Values.Where(n => n.Kind == NodeKind.Stone && client.IsNodeAlive(n.Id))
                .OrderBy(n => (n.X - me.x) * (n.X - me.x) + (n.Z - me.y) * (n.Z - me.y)).ToList();
            if (rocks.Count == 0) { Log("no rocks"); yield break; }
            var rock = rocks[Mathf.Min(index, rocks.Count - 1)];
            var approach = new Vector2(client.RenderX - rock.X, client.RenderZ - rock.Z).normalized;
            // Normalizing a zero vector gives zero, so a player standing on the rock centre
            // approaches from +Z instead.
            if (approach.sqrMagnitude < 0.5f) approach = Vector2.up;
            var goal = new Vector2(rock.X, rock.Z) + approach * dist;
            yield return GoTo(goal, 60f);
            _root.Controls.Yaw = Mathf.Atan2(rock.X - client.RenderX, rock.Z - client.RenderZ) * Mathf.Rad2Deg;
            NodeShape.Rock(in rock, out float brad, out float brh);
            Log($"rock {rock.Id} at {rock.X:0.0} {rock.Y:0.0} {rock.Z:0.0}, radius {brad:0.00}, top {brh:0.00}");
        }

        void LogPos(string name)
        {
            var client = _root.Client;
            var m = client.Motor;
            // The first line logs motor position, ground, swim state and breath; the second logs
            // control input, plus the bot's position when its id is among the players.
            Log($"pos {name}: {m.X:0.00} {m.Y:0.00} {m.Z:0.00} ground {client.World.GroundHeight(m.X, m.Z, m.Y):0.00} grounded {m.Grounded} swim {m.Swimming} breath {Swim.Breath(in m):0.00} hp {client.Hp:0}");
            var c = _root.Controls;
            string botInfo = "";
            if (_bot != null && client.Players.TryGetValue(_bot.MyId, out var bot))
                botInfo = $" bot {bot.X:0.0} {bot.Y:0.00} {bot.Z:0.0} swim {bot.Swimming} under {bot.Underwater}";
            Log($"   input {c.MoveX:0.0} {c.MoveZ:0.0} sprint {c.Sprint} crouch {c.Crouch} walking {Walking} yaw {c.Yaw:0} pitch {c.Pitch:0}" + botInfo);
        }
    }
}
