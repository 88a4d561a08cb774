// Stand-in for the game's server: teams and clans (SocialRules' GroupSet), chat with its cleaning
// and rate limit, voice relayed to its channel, map marks (MapMarkBook) and teammates on the map.
using System;
using System.Collections.Generic;
using GaldaLix.Shared;
using LiteNetLib;
using LiteNetLib.Utils;

namespace GaldaLix.GameServer
{
    public sealed partial class Server
    {
        readonly GroupSet _teams = new GroupSet(SocialRules.MaxTeam, false);
        readonly GroupSet _clans = new GroupSet(SocialRules.MaxClan, true);
        readonly MapMarkBook _marks = new MapMarkBook();
        readonly Dictionary<int, string> _names = new Dictionary<int, string>();
        readonly List<MapMark> _visible = new List<MapMark>();

        void Group(Player p, GroupOp op, NetDataReader r)
        {
            bool clan = op >= GroupOp.ClanCreate;
            var set = clan ? _clans : _teams;
            _names[p.Id] = p.Name;
            GroupResult result;
            switch (op)
            {
                case GroupOp.TeamCreate: result = set.Create(p.Id, "", "", out _); break;
                case GroupOp.ClanCreate:
                    result = r.AvailableBytes > 0 ? set.Create(p.Id, r.GetString(64), r.GetString(16), out _) : GroupResult.BadName;
                    break;
                case GroupOp.TeamLeave:
                case GroupOp.ClanLeave: result = set.Leave(p.Id, out _); break;
                default:
                {
                    int target = r.GetInt();
                    switch (op)
                    {
                        case GroupOp.TeamInvite:
                        case GroupOp.ClanInvite:
                            result = _players.ContainsKey(target) ? set.Invite(p.Id, target, Time) : GroupResult.Offline;
                            break;
                        case GroupOp.TeamAccept:
                        case GroupOp.ClanAccept: result = set.Accept(p.Id, target, Time); break;
                        case GroupOp.TeamDecline:
                        case GroupOp.ClanDecline: result = set.Decline(p.Id, target); break;
                        case GroupOp.TeamKick:
                        case GroupOp.ClanKick: result = set.Kick(p.Id, target); break;
                        default: result = set.Promote(p.Id, target); break;
                    }
                    break;
                }
            }
            if (result != GroupResult.Ok) Toast(p, SocialRules.ResultText(result, clan));
            foreach (var o in _players.Values)
            {
                SendGroups(o);
                SendMarks(o);
            }
        }

        void SendGroups(Player p)
        {
            _teams.Expire(Time);
            _clans.Expire(Time);
            var w = Begin(S2C.Group);
            PutGroup(w, _teams.Of(p.Id));
            PutGroup(w, _clans.Of(p.Id));
            var invites = new List<(bool, GroupInvite)>();
            foreach (var i in _teams.InvitesOf(p.Id)) invites.Add((false, i));
            foreach (var i in _clans.InvitesOf(p.Id)) invites.Add((true, i));
            w.Put((byte)Math.Min(invites.Count, 255));
            foreach (var (clan, i) in invites)
            {
                var g = (clan ? _clans : _teams).Get(i.Group);
                w.Put(clan);
                w.Put(i.Group);
                w.Put(i.From);
                w.Put(NameOf(i.From));
                w.Put(clan && g != null ? g.Name + " [" + g.Tag + "]" : "");
                w.Put((float)Math.Max(0, i.Expires - Time));
            }
            Send(p);
        }

        void PutGroup(NetDataWriter w, GroupInfo g)
        {
            w.Put(g != null);
            if (g == null) return;
            w.Put(g.Id);
            w.Put(g.Name);
            w.Put(g.Tag);
            w.Put(g.Leader);
            w.Put((byte)g.Members.Count);
            foreach (var m in g.Members)
            {
                w.Put(m);
                w.Put(NameOf(m));
                w.Put(_players.ContainsKey(m));
            }
        }

        string NameOf(int id) => _players.TryGetValue(id, out var p) ? p.Name : _names.TryGetValue(id, out var n) ? n : "";

        bool SameGroup(GroupSet set, Player a, Player b)
        {
            var g = set.Of(a.Id);
            return g != null && g.Has(b.Id);
        }

        void Chat(Player p, ChatChannel channel, string raw)
        {
            string text = SocialText.Filter(SocialText.CleanChat(raw));
            if (text.Length == 0 || channel == ChatChannel.System) return;
            if (!p.ChatRate.Take(Time, SocialRules.ChatBurst, 1f / SocialRules.ChatRefillSeconds)) { Toast(p, "Не так часто"); return; }
            var set = channel == ChatChannel.Team ? _teams : channel == ChatChannel.Clan ? _clans : null;
            if (set != null && set.Of(p.Id) == null) { Toast(p, SocialRules.ResultText(GroupResult.NotMember, set == _clans)); return; }
            var w = Begin(S2C.Chat);
            w.Put((byte)channel);
            w.Put(p.Id);
            w.Put(p.Name);
            w.Put(_clans.Of(p.Id)?.Tag ?? "");
            w.Put(DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            w.Put(text);
            foreach (var o in _players.Values)
                if (set == null || SameGroup(set, p, o)) Send(o);
        }

        void Voice(Player p, VoiceChannel channel, ushort seq, byte[] frame)
        {
            if (frame.Length == 0 || frame.Length > VoiceRules.MaxPayload || p.Dead) return;
            // Each speaker within the shared per-peer budget; frames past it are dropped, as voice is unreliable anyway.
            if (!p.VoiceRate.Take(Time, VoiceRules.FramesBurst, VoiceRules.FramesPerSecond)) return;
            var w = Begin(S2C.Voice);
            w.Put(p.Id);
            w.Put((byte)channel);
            w.Put(seq);
            w.Put(frame, 0, frame.Length);
            foreach (var o in _players.Values)
            {
                if (o == p) continue;
                bool hears = channel == VoiceChannel.Team ? SameGroup(_teams, p, o)
                    : channel == VoiceChannel.Clan ? SameGroup(_clans, p, o)
                    : VoiceRules.InProximity(o.Motor.X - p.Motor.X, o.Motor.Y - p.Motor.Y, o.Motor.Z - p.Motor.Z);
                if (hears) Send(o, DeliveryMethod.Unreliable);
            }
        }

        void MapMark(Player p, NetDataReader r)
        {
            var op = (MapMarkOp)r.GetByte();
            if (!p.MarkRate.Take(Time, MapRules.MarkBurst, 1f / MapRules.MarkRefillSeconds)) return;
            bool changed = op == MapMarkOp.Set ? _marks.Set(p.Id, r.GetFloat(), r.GetFloat()) : _marks.Clear(p.Id);
            if (!changed) return;
            var team = _teams.Of(p.Id);
            foreach (var o in _players.Values)
                if (o == p || team != null && team.Has(o.Id)) SendMarks(o);
        }

        void SendMarks(Player p)
        {
            _marks.VisibleTo(p.Id, _teams.Of(p.Id), _visible);
            var w = Begin(S2C.MapMarks);
            w.Put((byte)_visible.Count);
            foreach (var m in _visible)
            {
                w.Put(m.Owner);
                w.Put(m.X);
                w.Put(m.Z);
            }
            Send(p);
        }

        /// <summary>Each team member's position and heading, for the others' maps.</summary>
        void SendMates()
        {
            foreach (var p in _players.Values)
            {
                var team = _teams.Of(p.Id);
                if (team == null) continue;
                var mates = new List<Player>();
                foreach (var id in team.Members)
                    if (id != p.Id && _players.TryGetValue(id, out var m)) mates.Add(m);
                var w = Begin(S2C.Mates);
                w.Put((byte)mates.Count);
                foreach (var m in mates)
                {
                    w.Put(m.Id);
                    w.Put(m.Motor.X);
                    w.Put(m.Motor.Y);
                    w.Put(m.Motor.Z);
                    w.Put(m.Dead);
                }
                foreach (var m in mates) w.Put(MapRules.PackYaw(m.Yaw));
                Send(p, DeliveryMethod.Unreliable);
            }
        }
    }
}
