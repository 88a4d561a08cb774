using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using GaldaLix.Shared;
using UnityEngine;

namespace GaldaLix.Client
{
    // The roll's one entrance: Start() hands every line to RunOne, which takes the few commands of this
    // piece and gives the rest to Run(line), whose switch ends in the Cmd methods of the other pieces.
    public sealed partial class ShotRunner : MonoBehaviour
    {
        static readonly char[] Blanks = { ' ', '\t' };

        // The last numbers each finger probe saw, so a static hold that drifts between two probes is caught.
        readonly Dictionary<string, (Vector3 hand, float[] joints)> _fingerSeen = new();
        float _botDrawFrom = -1f;

        IEnumerator RunOne(string line)
        {
            var p = line.Split(Blanks, StringSplitOptions.RemoveEmptyEntries);
            if (p.Length == 0 || p[0].StartsWith("#")) yield break;
            // Stepped here rather than handed to the engine, so an error in a command reaches Start's report.
            var step = Own(p) ?? Run(line);
            while (step.MoveNext()) yield return step.Current;
            switch (p[0])
            {
                case "give" when p.Length > 1:
                {
                    var item = ItemArg(p[1]);
                    Log($"give {item}: {Count(_root.Client, item)} in the inventory");
                    break;
                }
                case "craft" when p.Length > 1:
                {
                    // The switch asks for the hand recipe (tier 0); what the server makes shows in the inventory.
                    var item = ItemArg(p[1]);
                    bool hand = Array.Exists(Items.Recipes, r => r.Tier <= 0 && r.Result == item);
                    Log($"craft {item}: {(hand ? "asked the server" : "no hand recipe")}");
                    break;
                }
                case "shot" when p.Length > 1:
                {
                    // The stand-in writes the picture and its GUI record at the frame's end, both already waited out.
                    var png = Path.Combine(_dir, p[1] + ".png");
                    var files = new[] { png, Path.ChangeExtension(png, ".txt") }.Where(File.Exists)
                        .Select(f => $"{Path.GetFileName(f)} ({new FileInfo(f).Length} bytes)");
                    Log($"shot {p[1]} files: {string.Join(", ", files)}");
                    break;
                }
            }
        }

        // The lines only this piece reads; null hands the line to Run's switch.
        IEnumerator Own(string[] p)
        {
            switch (p[0])
            {
                case "inv" when p.Length == 1: return Once(LogInventory);
                case "giveitem": return GiveItem(ItemArg(p[1]), p.Length > 2 ? int.Parse(p[2]) : 1);
                case "lookpiece": return LookAtStructure(p);   // "lookpiece <StructureKind> [tp]"
                case "airwait": return WaitAirdrop(p[1], p.Length > 2 ? Parse(p[2]) : 90f);
                case "console": return Once(() => Process(string.Join(" ", p, 1, p.Length - 1)));
            }
            return null;
        }

        static IEnumerator Once(Action a)
        {
            a();
            yield break;
        }

        void LogInventory()
        {
            var c = _root.Client;
            var stacks = c.Inv.Slots.Select((s, i) => (s, i)).Where(x => !x.s.IsEmpty)
                .Select(x => $"{x.i}:{x.s.Item} x{x.s.Count}");
            Log($"inv: {string.Join(", ", stacks)}");
        }

        static ItemId ItemArg(string s) => (ItemId)Enum.Parse(typeof(ItemId), s, true);

        static int Count(GameClient c, ItemId item) => c.Inv.Slots.Where(s => s.Item == item).Sum(s => s.Count);

        static int SlotOf(GameClient c, ItemId item) => Array.FindIndex(c.Inv.Slots, s => s.Item == item);

        static float Parse(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        // The argument at i as a number; a missing one names itself rather than throwing an index error.
        static float Num(int i, ref string[] p)
        {
            if (i >= p.Length) throw new FormatException($"'{p[0]}' wants a number at argument {i}");
            return Parse(p[i]);
        }

        static float Delta(float a, float b) => a - b;

        // Distance on the ground from the player, or with pivot from where the camera stands now, so that
        // a second "cam" order picks what is nearest the picture already framed.
        float Dist(float x, float z, bool pivot)
        {
            var c = _root.Client;
            var cam = _root.View != null ? _root.View.Cam : null;
            float fx = c.RenderX, fz = c.RenderZ;
            if (pivot && cam != null) { fx = cam.transform.position.x; fz = cam.transform.position.z; }
            return Mathf.Sqrt((x - fx) * (x - fx) + (z - fz) * (z - fz));
        }

        // The admin console's lines, as a roll or the panel types them: "give NAME ITEM [COUNT]" hands the
        // named player (this one or the script's bot) the item, "tp NAME X Z" moves it. The server acts.
        void Process(string command)
        {
            var p = command.Split(Blanks, StringSplitOptions.RemoveEmptyEntries);
            var who = p.Length > 1 ? Named(p[1]) : null;
            if (p.Length > 1 && who == null) { Log($"console: no player {p[1]}"); return; }
            switch (p.Length > 0 ? p[0] : "")
            {
                case "give" when p.Length > 2:
                {
                    var item = ItemArg(p[2]);
                    int count = p.Length > 3 ? int.Parse(p[3]) : 1;
                    who.SendAdminGive(item, count);
                    Log($"console: give {p[1]} {item} x{count}");
                    return;
                }
                case "tp" when p.Length > 3:
                    who.SendAdminTeleport(Parse(p[2]), Parse(p[3]));
                    Log($"console: tp {p[1]} {p[2]} {p[3]}");
                    return;
            }
            Log($"console: unknown '{command}'");
        }

        GameClient Named(string name)
        {
            if (_root.Client != null && string.Equals(_root.Client.Name, name, StringComparison.OrdinalIgnoreCase)) return _root.Client;
            if (_bot != null && string.Equals(_bot.Name, name, StringComparison.OrdinalIgnoreCase)) return _bot;
            return null;
        }

        // "social team|clan <op> [bot|id]", "social clan create <name> <tag>", "social chat <channel> <text>",
        // "social botchat <channel> <text>", "social log": the group and chat orders, as the menus send them.
        IEnumerator SocialCmd(string[] p)
        {
            var c = _root.Client;
            string Rest(int from) => string.Join(" ", p, from, p.Length - from);
            switch (p[1])
            {
                case "chat": c.SendChat(ChannelArg(p[2]), Rest(3)); break;
                case "botchat": _bot?.SendChat(ChannelArg(p[2]), Rest(3)); break;
                case "team":
                case "clan":
                {
                    bool clan = p[1] == "clan";
                    if (p[2] == "create" && clan) { c.SendCreateClan(p[3], p.Length > 4 ? p[4] : ""); break; }
                    var op = (GroupOp)Enum.Parse(typeof(GroupOp), (clan ? "Clan" : "Team") + char.ToUpperInvariant(p[2][0]) + p[2].Substring(1));
                    // The bot answers invites; the others name a player: the bot or an id.
                    var from = p.Length > 3 && p[3] == "bot" && (op == GroupOp.TeamAccept || op == GroupOp.ClanAccept
                        || op == GroupOp.TeamDecline || op == GroupOp.ClanDecline) ? _bot : c;
                    if (from == null) { Log("social: no bot"); yield break; }
                    int target = 0;
                    if (from != c) target = from.Invites.Where(i => i.Clan == clan).Select(i => i.Group).LastOrDefault();
                    else if (op == GroupOp.TeamAccept || op == GroupOp.ClanAccept || op == GroupOp.TeamDecline || op == GroupOp.ClanDecline)
                        target = c.Invites.Where(i => i.Clan == clan).Select(i => i.Group).LastOrDefault();
                    else if (p.Length > 3) target = p[3] == "bot" ? (_bot != null ? _bot.MyId : 0) : int.Parse(p[3]);
                    from.SendGroupOp(op, target);
                    break;
                }
                case "log":
                {
                    string G(GameClient.GroupView g) => g == null ? "none"
                        : $"{g.Name}[{g.Tag}] leader {g.Leader}: " + string.Join(", ", g.Members.Select(m => m.Name + (m.Online ? "" : " (off)")));
                    Log($"social: team {G(c.Team)}; clan {G(c.Clan)}; invites {c.Invites.Count}; chat "
                        + string.Join(" | ", c.ChatLog.Skip(Math.Max(0, c.ChatLog.Count - 5)).Select(l => $"{l.Channel} {l.Name}: {l.Text}")));
                    yield break;
                }
                default: Log("social: unknown " + p[1]); yield break;
            }
            yield return new WaitForSeconds(0.5f);
        }

        // "tech open [tier [node]]", "tech close", "tech pick <node>", "tech zoom <z> [node]", "tech fit",
        // "tech unlock <node | ItemId | StructureKind>", "tech log": the tech tree page and its unlocks.
        void Tech(string[] p)
        {
            var hud = _root.GetComponent<Hud>();
            var c = _root.Client;
            switch (p[1])
            {
                case "open": hud.OpenTechTree(p.Length > 2 ? int.Parse(p[2]) : 0, p.Length > 3 ? int.Parse(p[3]) : -1); break;
                case "close": hud.CloseTechTree(); break;
                case "pick": hud.PickTechNode(int.Parse(p[2])); break;
                case "zoom": hud.SetTechView(Parse(p[2]), p.Length > 3 ? int.Parse(p[3]) : -1); break;
                case "fit": hud.FitTechView(); break;
                case "unlock":
                {
                    var node = int.TryParse(p[2], out int id) ? TechTree.Get(id)
                        : Enum.TryParse(p[2], out StructureKind kind) ? TechTree.ForPiece(kind)
                        : TechTree.ForItem(ItemArg(p[2]));
                    if (node == null) { Log("tech: no node " + p[2]); break; }
                    c.SendTechUnlock(node.Id);
                    break;
                }
                case "log":
                    Log($"tech: unlocked {string.Join(" ", c.Blueprints.NodeIds())}, {c.Blueprints.LearnedCount} blueprints, scrap {Count(c, TechTree.Currency)}");
                    break;
                default: Log("tech: unknown " + p[1]); break;
            }
        }

        IEnumerator Bench(string[] p) => RunBench(p);

        IEnumerator DoUse(string[] p) => RunIdo(p);

        struct BenchFrames
        {
            public List<float> dts;  // sorted after the run
            public int frames;
        }

        // The frame time at quantile q of a finished bench, in milliseconds.
        static float Stat(float q, ref BenchFrames b)
        {
            if (b.dts.Count == 0) return 0f;
            return b.dts[Mathf.Clamp(Mathf.CeilToInt(q * b.dts.Count) - 1, 0, b.dts.Count - 1)] * 1000f;
        }

        static string Avg(double total, int n, string format) =>
            n > 0 ? (total / n).ToString(format, CultureInfo.InvariantCulture) : "n/a";

        struct AirdropWait
        {
            public string what;
            public GameClient c;
            public bool seen;  // "gone" counts only once the crate has been there
        }

        // plane, crate, chute, landed, open, flare, gone: whether the drop has reached that stage.
        static bool AirdropDone(ref AirdropWait w)
        {
            var c = w.c;
            var crate = c.Crates.Values.FirstOrDefault();
            switch (w.what)
            {
                case "plane": return c.Planes.Count > 0;
                case "crate": return crate != null;
                case "chute": return crate != null && crate.Chute;
                case "landed": return crate != null && crate.Landed;
                case "flare": return c.FlaresInAir.Count > 0;
                case "open": return c.Structures.All.Values.Any(s => s.Kind == StructureKind.SupplyCrate && s.Open);
                case "gone":
                    bool there = crate != null || c.Structures.All.Values.Any(s => s.Kind == StructureKind.SupplyCrate);
                    if (there) w.seen = true;
                    return w.seen && !there;
            }
            return true;
        }

        // Whether the straight line from the eye to the point is free of solids; a blocked one counts a frame
        // out of sight.
        static bool ClearShot(GameClient c, Vector3 eye, Vector3 at, ref int blocked)
        {
            var d = at - eye;
            float len = d.magnitude;
            if (len < 0.01f || c.World == null) return true;
            d /= len;
            if (c.World.Raycast(eye.x, eye.y, eye.z, d.x, d.y, d.z, len - 0.2f, out RayHit hit) && hit.Solid != null)
            {
                blocked++;
                return false;
            }
            return true;
        }

        // The placed piece of the kind named in p[1] nearest the player.
        static Structure NearestStructure(GameClient c, string[] p)
        {
            if (p.Length < 2 || !Enum.TryParse(p[1], true, out StructureKind kind)) return null;
            return c.Structures.All.Values.Where(s => s.Kind == kind)
                .OrderBy(s => (s.X - c.RenderX) * (s.X - c.RenderX) + (s.Z - c.RenderZ) * (s.Z - c.RenderZ)).FirstOrDefault();
        }

        // "bowcheck <name> <sec> [self|bot]", "hunt <AnimalKind> <head|body> <sec>" (shoot the held weapon),
        // "aimhunt <AnimalKind> <sec> [part]" (aim only), "botbow on [slot] | aim <pitch> [share] [yaw] | release | off".
        bool BowCmd(string[] p, WorldView view, out IEnumerator wait)
        {
            wait = null;
            switch (p[0])
            {
                case "bowcheck":
                    wait = BowCheck(view, p[1], Parse(p[2]), p.Length > 3 ? p[3] : "self");
                    return true;
                case "hunt":
                    wait = Hunt(p[1], p[2], Parse(p[3]), view);
                    return true;
                case "aimhunt":
                    wait = Hunt(view, p[1], Parse(p[2]), p.Length > 3 ? p[3] : "body");
                    return true;
                case "botbow":
                    if (_bot == null) { Log("botbow: no bot"); return true; }
                    switch (p[1])
                    {
                        case "on":
                            _botBow = true;
                            _botBowSlot = p.Length > 2 ? int.Parse(p[2]) : _botSlot;
                            _bot.SendEquip(_botBowSlot);
                            break;
                        case "aim":
                            _botBowAim = true;
                            _botPitch = Parse(p[2]);
                            _botBowFwd = p.Length > 3 ? Parse(p[3]) : -1f;
                            _botBowYaw = p.Length > 4 ? Parse(p[4]) : 0f;
                            break;
                        case "release": BotBowRelease(); break;
                        case "off": BotBowRelease(); _botBow = false; break;
                        default: Log("botbow: unknown " + p[1]); break;
                    }
                    return true;
            }
            Log("unknown command: " + string.Join(" ", p));
            return false;
        }

        // Called each frame after the bot's steering: under a bow order it faces the player at the ordered
        // elevation and, while told to aim, holds the string drawn.
        void BotBowInput()
        {
            if (!_botBow || _bot == null || _bot.State != ClientState.InWorld || _bot.Dead || _botBowSlot < 0) return;
            var c = _root.Client;
            float face = Mathf.Atan2(c.RenderX - _bot.RenderX, c.RenderZ - _bot.RenderZ) * Mathf.Rad2Deg;
            _bot.SetInput(0, 0, face + _botBowYaw, _botPitch, false, false, _botCrouch);
            _bot.AimInput = _botBowAim;
            if (_botBowAim && _botDrawFrom < 0f)
            {
                _botDrawFrom = Time.time;
                _bot.SendAction(_botBowSlot, (byte)(ActionFlags.DrawStart | ActionFlags.Aiming), 0);
            }
        }

        // The arrow goes with the ordered share of the pull, or the share the held time reached.
        void BotBowRelease()
        {
            if (_bot == null || _botDrawFrom < 0f) { _botBowAim = false; return; }
            var stats = Ranged.Get(_bot.Inv.Slots[_botBowSlot].Item);
            float share = _botBowFwd >= 0f ? Mathf.Clamp01(_botBowFwd)
                : stats != null ? Ranged.Draw(stats, Time.time - _botDrawFrom) : 1f;
            _bot.SendAction(_botBowSlot, ActionFlags.Aiming, (byte)Mathf.RoundToInt(share * 255f));
            _botDrawFrom = -1f;
            _botBowAim = false;
        }

        // "tpheld <name>": whether the own avatar draws what it holds in third person.
        bool TpHeldCmd(string[] p, WorldView view)
        {
            if (p[0] != "tpheld") return false;
            Log(TpHeldReport(view, p.Length > 1 ? p[1] : ""));
            return true;
        }

        // "studio <name> at <x> <y> <z> <yaw> <pitch> [size]": a camera of its own drawing into a texture;
        // "studio <name> save" writes what it drew beside the shots; "studio <name> off", "studio off".
        bool StudioCmd(string[] p, WorldView view, out IEnumerator wait)
        {
            wait = null;
            if (p[0] != "studio") return false;
            if (p[1] == "off")
            {
                foreach (var k in _studioCams.Keys.ToList()) DropStudio(k);
                return true;
            }
            string name = p[1];
            switch (p.Length > 2 ? p[2] : "")
            {
                case "at":
                {
                    DropStudio(name);
                    int size = p.Length > 8 ? int.Parse(p[8]) : 512;
                    var go = new GameObject("Studio " + name);
                    var cam = go.AddComponent<UnityEngine.Camera>();
                    go.transform.SetPositionAndRotation(new Vector3(Parse(p[3]), Parse(p[4]), Parse(p[5])),
                        Quaternion.Euler(Parse(p[7]), Parse(p[6]), 0f));
                    var tex = new RenderTexture(size, size, 24);
                    tex.Create();
                    cam.targetTexture = tex;
                    if (view.Cam != null) cam.cullingMask = view.Cam.cullingMask;
                    _studioCams[name] = (cam, tex);
                    return true;
                }
                case "save":
                    if (!_studioCams.TryGetValue(name, out var s)) { Log("studio: no camera " + name); return true; }
                    wait = SaveStudio(name, s.cam, s.tex);
                    return true;
                case "off": DropStudio(name); return true;
            }
            Log("studio: unknown " + string.Join(" ", p));
            return true;
        }

        IEnumerator SaveStudio(string name, UnityEngine.Camera cam, RenderTexture tex)
        {
            yield return new WaitForEndOfFrame();
            var was = RenderTexture.active;
            RenderTexture.active = tex;
            cam.Render();
            var pic = new Texture2D(tex.width, tex.height, TextureFormat.RGBA32, false);
            pic.ReadPixels(new Rect(0, 0, tex.width, tex.height), 0, 0);
            pic.Apply();
            RenderTexture.active = was;
            var path = Path.Combine(_dir, "studio_" + name + ".png");
            File.WriteAllBytes(path, pic.EncodeToPNG());
            Destroy(pic);
            Log($"studio {name}: {path}");
        }

        void DropStudio(string name)
        {
            if (!_studioCams.TryGetValue(name, out var s)) return;
            _studioCams.Remove(name);
            if (s.cam != null) Destroy(s.cam.gameObject);
            if (s.tex != null) { s.tex.Release(); Destroy(s.tex); }
        }

        // What the avatar is doing now, in one line.
        string Probe(WorldView view, string name)
        {
            var av = view.AvatarOf(_root.Client.MyId);
            if (av == null) return $"probe {name}: no avatar";
            var v = av.Velocity;
            return $"probe {name}: {av.Entry.Name} at {av.transform.position} holding {av.Gear.HeldItem} ({av.HoldClass}), "
                + $"aim {av.AimAmount:0.00}, hips {av.BodyYaw:0}°, speed {new Vector2(v.x, v.z).magnitude:0.0} m/s, "
                + $"swim {av.IsSwimming}, third person {view.ThirdPerson}, {av.DebugState}";
        }

        static readonly HumanBodyBones[] JitterBones =
        {
            HumanBodyBones.LeftLowerLeg, HumanBodyBones.RightLowerLeg, HumanBodyBones.LeftFoot, HumanBodyBones.RightFoot,
        };

        // Sway over a window standing still: how far the body drifts (mm) and how fast each knee and foot
        // turns against the hips at worst (deg/s). Standing idle the knee sways under half a degree.
        IEnumerator Jitter(WorldView view, string name, float seconds)
        {
            var av = view.AvatarOf(_root.Client.MyId);
            if (av == null) { Log("jitter " + name + ": no avatar"); yield break; }
            var an = av.Animator;
            var hips = an.GetBoneTransform(HumanBodyBones.Hips);
            var bones = JitterBones.Select(b => an.GetBoneTransform(b)).ToArray();
            var prev = new Quaternion[bones.Length];
            var worst = new float[bones.Length];
            Vector3 lo = Vector3.positiveInfinity, hi = Vector3.negativeInfinity;
            int frames = 0;
            float until = Time.time + seconds;
            while (Time.time < until)
            {
                yield return new WaitForEndOfFrame();
                if (av == null || hips == null) yield break;
                var at = av.transform.position;
                lo = Vector3.Min(lo, at);
                hi = Vector3.Max(hi, at);
                float dt = Mathf.Max(0.0001f, Time.deltaTime);
                for (int i = 0; i < bones.Length; i++)
                {
                    if (bones[i] == null) continue;
                    var rel = Quaternion.Inverse(hips.rotation) * bones[i].rotation;
                    if (frames > 0) worst[i] = Mathf.Max(worst[i], Quaternion.Angle(prev[i], rel) / dt);
                    prev[i] = rel;
                }
                frames++;
            }
            float drift = frames > 0 ? (hi - lo).magnitude * 1000f : 0f;
            float knee = Mathf.Max(worst[0], worst[1]), foot = Mathf.Max(worst[2], worst[3]);
            var b = new StringBuilder($"jitter {name} ({frames} frames): body drift {drift:0.0} mm, knees {worst[0]:0.0}/{worst[1]:0.0} °/s, feet {worst[2]:0.0}/{worst[3]:0.0} °/s\n");
            if (drift > JitterLimit) b.AppendLine($"  FAIL {name}: the body drifts {drift:0.0} mm standing (limit {JitterLimit})");
            if (knee > KneeLimit) b.AppendLine($"  FAIL {name}: a knee sways {knee:0.0} °/s (limit {KneeLimit})");
            if (foot > FootLimit) b.AppendLine($"  FAIL {name}: a foot sways {foot:0.0} °/s (limit {FootLimit})");
            Log(b.ToString().TrimEnd());
        }

        // The third-person body over a window: the jerk of its trunk and limbs, and how much of the trunk's
        // forward tilt the spine takes instead of the hips while crouched on the move.
        IEnumerator BodyCheck(WorldView view, string name, float seconds, string who)
        {
            int id = who == "bot" && _bot != null ? _bot.MyId : _root.Client.MyId;
            var av = view.AvatarOf(id);
            if (av == null) { Log("body " + name + ": no avatar for " + who); yield break; }
            var an = av.Animator;
            var meter = new JerkMeter(an, av.transform, HumanBodyBones.Hips, HumanBodyBones.Spine, HumanBodyBones.Chest,
                HumanBodyBones.Head, HumanBodyBones.LeftUpperArm, HumanBodyBones.RightUpperArm,
                HumanBodyBones.LeftUpperLeg, HumanBodyBones.RightUpperLeg);
            var hips = an.GetBoneTransform(HumanBodyBones.Hips);
            var chest = an.GetBoneTransform(HumanBodyBones.Chest) ?? an.GetBoneTransform(HumanBodyBones.Spine);
            float shareSum = 0f, shareWorst = 0f;
            int frames = 0, shareN = 0;
            float until = Time.time + seconds;
            while (Time.time < until)
            {
                yield return new WaitForEndOfFrame();
                if (av == null) yield break;
                meter.Add(Mathf.Max(0.0001f, Time.deltaTime));
                frames++;
                var v = av.Velocity;
                if (hips == null || chest == null || new Vector2(v.x, v.z).magnitude < 0.5f) continue;
                // Tilt of the hips against the body's upright, and of the chest against the hips.
                float hipTilt = Vector3.Angle(av.transform.up, hips.up);
                float spineTilt = Vector3.Angle(hips.up, chest.up);
                if (hipTilt + spineTilt < 3f) continue;
                float share = spineTilt / (hipTilt + spineTilt);
                shareSum += share;
                shareWorst = Mathf.Max(shareWorst, share);
                shareN++;
            }
            var b = new StringBuilder($"body {name} ({who}, {av.Entry.Name}, {frames} frames): jerk rms/peak{meter.Report(out float worstRms)}\n");
            b.AppendLine(shareN > 0 ? $"  spine share of the tilt on the move: {shareSum / shareN:0.00} mean, {shareWorst:0.00} worst over {shareN} frames"
                : "  spine share of the tilt: no tilted frame on the move");
            if (shareN > 0 && shareSum / shareN > SpineShareLimit)
                b.AppendLine($"  FAIL {name}: the spine takes {shareSum / shareN:0.00} of the tilt (limit {SpineShareLimit})");
            Log(b.ToString().TrimEnd());
        }

        // One hand's fingers, numbers only: each finger's three joints off the bind pose, the asked grip, the
        // palm off the asked point in the target's space, and how far the hand and the joints moved since
        // the last probe of the same name (a static hold must stay put).
        void Fingers(string label, HandRig rig, GripTarget target, GripRequest req, StringBuilder sb)
        {
            if (rig == null) { sb.AppendLine($"  {label}: no rig"); return; }
            var joints = new float[15];
            var line = new StringBuilder();
            for (int f = 0; f < 5; f++)
            {
                line.Append(f == 0 ? "" : " |");
                for (int j = 0; j < 3; j++)
                {
                    int k = f * 3 + j;
                    joints[k] = Quaternion.Angle(rig.Bone[k].localRotation, rig.Bind[k]);
                    line.Append($" {joints[k]:0}");
                }
            }
            sb.AppendLine($"  {label}: joints{line}; index {req.Index} thumb {req.Thumb} squeeze {req.Squeeze:0.00} fan {req.Fan:0.00}");
            var space = target != null ? target.Space : null;
            var hand = rig.Hand.position;
            if (space != null)
            {
                var palm = space.InverseTransformPoint(hand + rig.AlongW * rig.PalmLengthW * 0.7f + rig.PalmNormalW * rig.PalmLengthW * 0.3f);
                sb.AppendLine($"    palm {(palm - req.Point).magnitude * 100f:0.0} cm off the asked point {req.Point.ToString("F3")} in {space.name}");
                hand = space.InverseTransformPoint(hand);
            }
            if (_fingerSeen.TryGetValue(label, out var was))
            {
                float moved = (hand - was.hand).magnitude * 1000f, turned = 0f;
                for (int k = 0; k < joints.Length; k++) turned = Mathf.Max(turned, Mathf.Abs(joints[k] - was.joints[k]));
                sb.AppendLine($"    since the last probe: hand {moved:0.0} mm, a joint {turned:0.0}°");
                if (moved > HandJumpMm) sb.AppendLine($"  FAIL {label}: the hand moved {moved:0.0} mm in a static hold");
                if (turned > FingerJumpDeg) sb.AppendLine($"  FAIL {label}: a finger turned {turned:0.0}° in a static hold");
            }
            _fingerSeen[label] = (hand, joints);
        }
    }
}
