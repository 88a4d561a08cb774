/*
 * Keeps teams or clans as groups, each with a leader and an ordered member list, alongside a
 * player-to-group index and per-invitee invitation lists. Every change goes through GroupSet
 * methods so these three stay consistent. A typical flow is Create, then Invite from the leader,
 * then Accept or Decline by the target, with Leave, Kick and Promote afterwards. Invite and Accept
 * first drop invitations that have expired by the caller's clock, and Restore rebuilds groups from
 * saved data. SocialRules turns results into player text, RateLimiter meters actions as a token
 * bucket, and SocialText cleans chat, clan names and tags and masks profanity.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace GaldaLix.Shared
{
    public sealed class GroupInfo
    {
        public int Id;
        public string Name = "";       // у кланов; у команд всегда пусто
        public string Tag = "";        // тот же случай
        public int Leader;
        /// <summary>
        /// Join order is kept: Members[0] becomes leader when the leader leaves, so order matters.
        /// </summary>
        public readonly List<int> Members = new List<int>();
        public bool Has(int player) => Members.Contains(player);
    }

    /// <summary>
    /// One pending invitation, stored in the invitee's list; Expires is an absolute time on the
    /// same clock as the `now` passed to GroupSet.
    /// </summary>
    public sealed class GroupInvite
    {
        public int Group;
        public int From;
        public double Expires;
    }

    // Реестр команд или кланов. `named` — только кланы: уникальные название и тег. Никакой очереди
    // заявок: тот, кого пригласили, сам решает; приглашения живут две минуты.
    // НЕ задуман потокобезопасным.
    public sealed class GroupSet
    {
        public const double InviteSeconds = 2 * 60;
        /// <summary>
        /// Counts invitations held by one invitee; checked in Invite.
        /// </summary>
        public const int MaxInvitesPerPlayer = 8;

        /// <summary>
        /// Cap used by Invite, Accept and Restore.
        /// </summary>
        public readonly int MaxMembers;
        public readonly bool Named;
        public readonly Dictionary<int, GroupInfo> All = new Dictionary<int, GroupInfo>();
        /// <summary>
        /// Reverse index from player to group id, mirrored from Members by Create, Accept, Remove
        /// and Restore; Of reads it, so editing Members directly would leave it stale.
        /// </summary>
        private readonly Dictionary<int, int> _of = new Dictionary<int, int>();
        /// <summary>
        /// Keyed by the invited player, not by the group.
        /// </summary>
        public readonly Dictionary<int, List<GroupInvite>> Invites = new Dictionary<int, List<GroupInvite>>();
        /// <summary>
        /// Restore raises it above every restored id, so Create never reuses one.
        /// </summary>
        public int NextId = 1;

        public GroupSet(int maxMembers, bool named) { MaxMembers = maxMembers; Named = named; }

        public GroupInfo Of(int player) => _of.TryGetValue(player, out var id) && All.TryGetValue(id, out var g) ? g : null;
        public GroupInfo Get(int id) => All.TryGetValue(id, out var g) ? g : null;
        /// <summary>
        /// Returns the live list, or an empty array when the player has none.
        /// </summary>
        public IReadOnlyList<GroupInvite> InvitesOf(int player) => Invites.TryGetValue(player, out var l) ? l : Array.Empty<GroupInvite>();

        /// <summary>
        /// For named sets the cleaned name and tag are what get stored, and they are compared with
        /// existing clans ignoring case. Example: tag " ab " cleans to "AB" and gives TagTaken if
        /// any clan already has "ab".
        /// </summary>
        public GroupResult Create(int player, string name, string tag, out GroupInfo g)
        {
            g = null;
            if (Of(player) != null) return GroupResult.AlreadyMember;
            if (Named)
            {
                name = SocialText.CleanClanName(name);
                tag = SocialText.CleanTag(tag);
                if (name == null) return GroupResult.BadName;
                if (tag == null) return GroupResult.BadTag;
                foreach (var c in All.Values)
                {
                    if (string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)) return GroupResult.NameTaken;
                    if (string.Equals(c.Tag, tag, StringComparison.OrdinalIgnoreCase)) return GroupResult.TagTaken;
                }
            }
            g = new GroupInfo { Id = NextId++, Leader = player, Name = Named ? name : "", Tag = Named ? tag : "" };
            g.Members.Add(player);
            All[g.Id] = g;
            _of[player] = g.Id;
            // The creator's pending invitations are dropped, since Accept would refuse them with
            // AlreadyMember anyway.
            Invites.Remove(player);
            return GroupResult.Ok;
        }

        /// <summary>
        /// Checks run in order: inviter leads a group, target is not self, target is in no group,
        /// group has room. A full group returns Full before anything is stored.
        /// </summary>
        public GroupResult Invite(int from, int to, double now)
        {
            var g = Of(from);
            if (g == null) return GroupResult.NotMember;
            if (g.Leader != from) return GroupResult.NotLeader;
            if (from == to) return GroupResult.Self;
            if (Of(to) != null) return GroupResult.TargetInGroup;
            if (g.Members.Count >= MaxMembers) return GroupResult.Full;
            // Expiring first means a lapsed invite neither blocks a fresh one as AlreadyInvited
            // nor counts toward the limit.
            Expire(now);
            if (!Invites.TryGetValue(to, out var list)) Invites[to] = list = new List<GroupInvite>();
            foreach (var i in list) if (i.Group == g.Id) return GroupResult.AlreadyInvited;
            // Лимит — на ВХОДЯЩИЕ приглашения игрока, а не на отправку.
            if (list.Count >= MaxInvitesPerPlayer) return GroupResult.TooManyInvites;
            list.Add(new GroupInvite { Group = g.Id, From = from, Expires = now + InviteSeconds });
            return GroupResult.Ok;
        }

        public GroupResult Accept(int player, int group, double now)
        {
            Expire(now);
            if (Of(player) != null) return GroupResult.AlreadyMember;
            // Only an invite from that very group lets the player join.
            if (!Invites.TryGetValue(player, out var list) || list.FindIndex(i => i.Group == group) < 0)
                return GroupResult.NoInvite;
            var g = Get(group);
            // The group was disbanded after inviting; its stale invite is removed so it stops
            // showing.
            if (g == null) { list.RemoveAll(i => i.Group == group); return GroupResult.NotFound; }
            // A full group leaves the invite in place, so the player can retry if a slot frees
            // before it expires.
            if (g.Members.Count >= MaxMembers) return GroupResult.Full;
            g.Members.Add(player);
            _of[player] = g.Id;
            // Joining clears all of the player's other invitations at once.
            Invites.Remove(player);
            return GroupResult.Ok;
        }

        // Отказ от приглашения.
        public GroupResult Decline(int player, int group)
        {
            // Removes every invite from that group; an emptied list is deleted so Invites keeps no
            // empty entries.
            if (!Invites.TryGetValue(player, out var list) || list.RemoveAll(i => i.Group == group) == 0)
                return GroupResult.NoInvite;
            if (list.Count == 0) Invites.Remove(player);
            return GroupResult.Ok;
        }

        public GroupResult Leave(int player, out GroupInfo g)
        {
            // g is still returned after removal, so the caller knows which group was left, even if
            // it was disbanded.
            g = Of(player);
            if (g == null) return GroupResult.NotMember;
            Remove(g, player);
            return GroupResult.Ok;
        }

        public GroupResult Kick(int leader, int target)
        {
            // Only the leader can kick, never themselves; a target outside the leader's group
            // gives NotFound.
            var g = Of(leader);
            if (g == null) return GroupResult.NotMember;
            if (g.Leader != leader) return GroupResult.NotLeader;
            if (leader == target) return GroupResult.Self;
            if (!g.Has(target)) return GroupResult.NotFound;
            Remove(g, target);
            return GroupResult.Ok;
        }

        public GroupResult Promote(int leader, int target)
        {
            // Same checks as Kick; the old leader stays a member.
            var g = Of(leader);
            if (g == null) return GroupResult.NotMember;
            if (g.Leader != leader) return GroupResult.NotLeader;
            if (leader == target) return GroupResult.Self;
            if (!g.Has(target)) return GroupResult.NotFound;
            g.Leader = target;
            return GroupResult.Ok;
        }

        // Выбыл игрок. Пустая группа распускается целиком — с её приглашениями вместе; без
        // лидера назначают старшего по составу.
        private void Remove(GroupInfo g, int player)
        {
            // Example: members [A, B, C] with leader A; A leaves, Members becomes [B, C] and B
            // leads. When the last member leaves, the group and every invite pointing to it go
            // away.
            g.Members.Remove(player);
            _of.Remove(player);
            if (g.Members.Count == 0)
            {
                All.Remove(g.Id);
                // Lists emptied here stay in Invites until the next Expire removes empty ones.
                foreach (var list in Invites.Values) list.RemoveAll(i => i.Group == g.Id);
            }
            else if (g.Leader == player) g.Leader = g.Members[0];
        }

        // Просроченные — вон. Пустые списки тоже чистим, иначе словарь пухнет. true — менялись.
        public bool Expire(double now)
        {
            // Uses `Expires <= now`, so an invite sent at t=100 is gone at exactly t=220.
            bool changed = false;
            List<int> empty = null;
            foreach (var kv in Invites)
            {
                if (kv.Value.RemoveAll(i => i.Expires <= now) > 0) changed = true;
                // Keys are collected and removed after the loop rather than while enumerating
                // Invites.
                if (kv.Value.Count == 0) (empty ??= new List<int>()).Add(kv.Key);
            }
            if (empty != null) foreach (var k in empty) Invites.Remove(k);
            // Reports only removed invites, not removed empty lists.
            return changed;
        }

        // Из сохранения. Состав режет не только по размеру группы: игроком можно быть лишь в
        // одной, а лидер — только если он сам попал в состав, иначе первый по составу.
        public void Restore(int id, string name, string tag, int leader, IEnumerable<int> members)
        {
            // Example with MaxMembers 4 and members [7, 8, 9, 10, 11] where 8 is already in an
            // earlier restored group: 7, 9, 10 and 11 are kept, and if the saved leader was 8,
            // player 7 leads. A group with no surviving members is not added and does not advance
            // NextId.
            var g = new GroupInfo { Id = id, Name = name ?? "", Tag = tag ?? "" };
            foreach (var m in members)
                if (!_of.ContainsKey(m) && g.Members.Count < MaxMembers) { g.Members.Add(m); _of[m] = id; }
            if (g.Members.Count == 0) return;
            g.Leader = g.Members.Contains(leader) ? leader : g.Members[0];
            All[id] = g;
            NextId = Math.Max(NextId, id + 1);
        }
    }

    public static class SocialRules
    {
        public const int MaxTeam = 4;
        public const int MaxClan = 20;
        public const int MinClanName = 3, MaxClanName = 20;
        public const int MinTag = 2, MaxTag = 5;
        public const int MaxChatLength = 160;
        public const float ChatBurst = 4f, ChatRefillSeconds = 1.5f;
        public const int ChatHistory = 30;
        public const double MatesInterval = 0.5;

        /// <summary>
        /// Ok maps to an empty string; results without a case of their own fall back to a generic
        /// failure line. Full quotes MaxClan or MaxTeam, not a GroupSet's MaxMembers.
        /// </summary>
        public static string ResultText(GroupResult r, bool clan)
        {
            var unit = clan ? "клан" : "команду";
            var inUnit = clan ? "клане" : "команде";
            switch (r)
            {
                case GroupResult.Ok: return "";
                case GroupResult.NotFound: return clan ? "Такого клана или игрока в нём нет" : "Такой команды или игрока в ней нет";
                case GroupResult.AlreadyMember: return "Вы уже состоите в " + inUnit;
                case GroupResult.NotMember: return "Вы не состоите в " + inUnit;
                case GroupResult.NotLeader: return "Это может только лидер";
                case GroupResult.Full: return "В " + inUnit + " нет мест (" + (clan ? MaxClan : MaxTeam) + ")";
                case GroupResult.NoInvite: return "Приглашение уже недействительно";
                case GroupResult.Self: return "Нельзя выбрать себя";
                case GroupResult.Offline: return "Игрок не в сети";
                case GroupResult.AlreadyInvited: return "Приглашение уже отправлено";
                case GroupResult.TargetInGroup: return "Игрок уже состоит в " + (clan ? "другом клане" : "другой команде");
                case GroupResult.BadName: return "Название клана: " + MinClanName + "–" + MaxClanName + " букв или цифр";
                case GroupResult.BadTag: return "Тег клана: " + MinTag + "–" + MaxTag + " букв или цифр";
                case GroupResult.NameTaken: return "Клан с таким названием уже есть";
                case GroupResult.TagTaken: return "Такой тег уже занят";
                case GroupResult.TooManyInvites: return "У игрока слишком много приглашений";
            }
            return "Не получилось вступить в " + unit;
        }
    }

    // Токен-бакет на целые действия.
    public struct RateLimiter
    {
        private float _tokens;
        private double _last;
        private bool _started;

        /// <summary>
        /// The first call starts the bucket full. Example with burst 4 and perSecond 0.5: four
        /// calls at t=0 succeed and a fifth fails; at t=2 one token has refilled and one more
        /// succeeds. Tokens never exceed burst, so long idle time buys at most burst actions. Being
        /// a struct, it must be kept in a field and called there; a copy has its own tokens.
        /// </summary>
        public bool Take(double now, float burst, float perSecond)
        {
            if (!_started) { _started = true; _tokens = burst; _last = now; }
            _tokens = Math.Min(burst, _tokens + (float)(now - _last) * perSecond);
            _last = now;
            if (_tokens < 1f) return false;
            _tokens -= 1f;
            return true;
        }
    }

    public static class SocialText
    {
        // Чистка строки чата — одной функцией.
        public static string CleanChat(string raw)
        {
            // Null and empty both give "", so callers never get null.
            if (string.IsNullOrEmpty(raw)) return "";
            var sb = new StringBuilder(Math.Min(raw.Length, 160));
            bool gap = false;
            foreach (var c in raw)
            {
                // Whitespace runs become one space, and leading or trailing whitespace vanishes
                // because a space is only written before a following kept character: "  hi \t
                // there " becomes "hi there".
                if (char.IsWhiteSpace(c)) { if (sb.Length > 0) gap = true; continue; }
                if (char.IsControl(c) || char.IsSurrogate(c)) continue;
                if (c == '\uFFFD') continue;
                // `<b>…</b>` станет жирной посреди чата, ` `-вставка — разрывом ссылки,
                // двунаправленные метки переворачивают порядок слов целиком.
                if ((c >= '\u200B' && c <= '\u200F') || (c >= '\u202A' && c <= '\u202E')) continue;
                // Angle brackets become lookalike quotes so rich-text tags cannot be parsed.
                char folded = c == '<' ? '‹' : c == '>' ? '›' : c;
                if (gap) { sb.Append(' '); gap = false; }
                // Output stops at MaxChatLength characters; the rest of the input is dropped.
                if (sb.Length >= SocialRules.MaxChatLength) break;
                sb.Append(folded);
            }
            return sb.ToString();
        }

        // Только буквы, цифры, пробел, «-» и «_»: иначе rich-text в названии ломает вёрстку.
        public static string CleanClanName(string raw)
        {
            // Any rejection returns null, which Create maps to BadName.
            if (raw == null) return null;
            // Length is checked after space runs collapse: "  Red   Fox  " becomes "Red Fox", 7
            // characters.
            var s = Collapse(raw.Trim());
            if (s.Length < SocialRules.MinClanName || s.Length > SocialRules.MaxClanName) return null;
            foreach (var c in s)
                if (!char.IsLetterOrDigit(c) && c != ' ' && c != '-' && c != '_') return null;
            return s;
        }

        // Тег — только буквы и цифры, заглавными.
        public static string CleanTag(string raw)
        {
            if (raw == null) return null;
            // Example: " ab1 " becomes "AB1"; "a-b" is rejected.
            var s = raw.Trim().ToUpperInvariant();
            if (s.Length < SocialRules.MinTag || s.Length > SocialRules.MaxTag) return null;
            foreach (var c in s) if (!char.IsLetterOrDigit(c)) return null;
            return s;
        }

        /// <summary>
        /// Only ASCII spaces are collapsed; a tab inside a name survives here and then fails the
        /// character check.
        /// </summary>
        private static string Collapse(string s)
        {
            var sb = new StringBuilder(s.Length);
            foreach (var c in s)
            {
                if (c == ' ' && (sb.Length == 0 || sb[sb.Length - 1] == ' ')) continue;
                sb.Append(c);
            }
            return sb.ToString();
        }

        // ===== Фильтр мата.

        // Эти ловятся только в начале слова.
        private static readonly string[] WordStart =
        {
            "хуй", "хуе", "хуё", "хуя", "хуи", "еба", "ёба", "ебл", "ебу", "ебн", "ебё", "ебе",
            "бля", "пидор", "пидр", "муда", "fuck", "shit", "cunt",
        };

        /// <summary>
        /// Stems matched at any position, even inside a word.
        /// </summary>
        private static readonly string[] Anywhere = { "пизд", "fuck" };

        public static string Filter(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            // Латинские двойники приводятся к кириллице: иначе «хyй» уходит мимо списков.
            var low = text.ToLowerInvariant()
                .Replace('e', 'е').Replace('a', 'а').Replace('o', 'о')
                .Replace('y', 'у').Replace('x', 'х').Replace('p', 'р');
            // Lowercasing and the char-for-char Replace calls keep the length, so positions found
            // in low are starred at the same positions in text, whose other letters keep their
            // original case.
            char[] chars = null;
            for (int i = 0; i < low.Length; i++)
            {
                int len = 0;
                // A word start is the string start or any non-letter before it, so digits and
                // punctuation also begin a word.
                bool starts = i == 0 || !char.IsLetter(low[i - 1]);
                if (starts)
                    foreach (var w in WordStart)
                        if (Matches(low, i, w)) { len = w.Length; break; }
                // The anywhere list is tried only when the word-start list found nothing.
                if (len == 0)
                    foreach (var w in Anywhere)
                        if (Matches(low, i, w)) { len = w.Length; break; }
                if (len == 0) continue;
                // The rest of the word is masked too: a three-letter stem at the start of a
                // six-letter word stars all six letters.
                int e = i + len;
                while (e < low.Length && char.IsLetter(low[e])) e++;      // окончания: «ебут», «хуями»
                chars ??= text.ToCharArray();
                for (int k = i; k < e; k++) chars[k] = '*';
                // Scanning resumes after the masked word, so it is never matched twice.
                i = e - 1;
            }
            // The original string comes back untouched when nothing matched.
            return chars != null ? new string(chars) : text;
        }

        // Латинское слово списка сходится и с буквами, уже приведёнными к кириллице. Редкое ложное
        // попадание выбираем осознанно: лучше лишняя звёздочка.
        private static bool Matches(string s, int at, string w)
        {
            // A list word running past the end of the string never matches.
            if (at + w.Length > s.Length) return false;
            for (int k = 0; k < w.Length; k++)
            {
                char a = s[at + k], b = w[k];
                // Cyrillic list letters must match exactly; a Latin list letter also accepts the
                // Cyrillic letter that FoldBack maps to it, undoing the folding done in Filter.
                if (a != b && (b < 'a' || b > 'z' || FoldBack(a) != b)) return false;
            }
            return true;
        }

        /// <summary>
        /// Inverse of the Replace chain in Filter for those six letters; any other character is
        /// returned unchanged.
        /// </summary>
        private static char FoldBack(char c) => c switch { 'е' => 'e', 'х' => 'x', 'у' => 'y', 'о' => 'o', 'а' => 'a', 'р' => 'p', _ => c };
    }
}
