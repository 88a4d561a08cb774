/*
 * Draws the full-screen social window and the animated health, hunger and thirst bars of the HUD.
 * Every draw method is built on immediate-mode IMGUI: each call lays out its rectangles and checks
 * its buttons again on every GUI pass. Clicks either go straight to the server through the
 * client's group operations or change VoiceSettings and HUD settings, which are then saved.
 * DrawSocial picks the Team, Clan or Voice tab from _socialTab, and the team and clan tabs share
 * the member and invite lists. UpdateStats moves the shown bar values toward the live ones each
 * frame, and DrawStats and StatusRect draw from those shown values.
 */
using System;
using GaldaLix.Shared;
using UnityEngine;

namespace GaldaLix.Client
{
    public sealed partial class Hud : MonoBehaviour
    {
        // ==== Соцпанель: команда, клан, рация ================================

        private void DrawSocial()
        {
            var c = _root.Client;
            Backdrop(new Color(0.03f, 0.04f, 0.05f, 0.78f));

            // The panel is at most 980 units wide and at most the screen width minus the side
            // insets and a 32-unit margin, then centred horizontally. All sizes here are
            // multiplied by _u.
            float w = Mathf.Min(980f * _u, Screen.width - _left - _right - 32f * _u);
            float x = (Screen.width - w) / 2f;
            float y = _top + 16f * _u;
            float h = Mathf.Min(Screen.height - _top - _bottom - 32f * _u, 680f * _u);
            var panel = new Rect(x, y, w, h);
            Panel(panel, 1f);

            float pad = 18f * _u;
            float row = 50f * _u;
            float tab = 170f * _u;
            string[] names = { "Команда", "Клан", "Голос" };
            for (int i = 0; i < names.Length; i++)
            {
                // Tabs are placed left to right at 170 units each with an 8-unit gap. The third
                // argument is the enable flag, and the fourth highlights the selected tab.
                if (Btn(new Rect(x + pad + i * (tab + 8f * _u), y + pad, tab, row),
                        names[i], true, _socialTab == i))
                {
                    // Switching tabs resets the member scroll and clears keyboard focus, so a text
                    // field from the clan tab keeps no focus after it is gone.
                    _socialTab = i;
                    _memberScroll = 0;
                    GUIUtility.keyboardControl = 0;
                }
            }
            if (Btn(new Rect(panel.xMax - pad - 150f * _u, y + pad, 150f * _u, row),
                    "Закрыть", true, false, _btnSmall))
            {
                // Returning right away skips the rest of the window for this pass once it has been
                // closed.
                CloseSocial();
                return;
            }

            // Pending invites are stacked under the tab row, and the tab body starts below the
            // last one, so each invite pushes the body down by one row plus 8 units.
            float by = y + pad + row + 14f * _u;
            by = DrawInvites(c, x + pad, by, w - pad * 2f, row);

            var body = new Rect(x + pad, by, w - pad * 2f, panel.yMax - pad - by);
            if (_socialTab == 0) DrawTeamTab(c, body, row);
            else if (_socialTab == 1) DrawClanTab(c, body, row);
            else DrawVoiceTab(c, body, row);

            // Пока фокус в полях окна, клавиши рации заблокированы.
            string focused = GUI.GetNameOfFocusedControl();
            // The focus check runs after the tab body is drawn, because the clan tab names its two
            // text fields during that draw.
            SocialTextFocus = focused == ClanNameField || focused == ClanTagField;
            if (Voice != null) Voice.KeysBlocked = SocialTextFocus;
        }

        // Чужие приглашения и кнопки ответа на них.
        private float DrawInvites(GameClient c, float x, float y, float w, float row)
        {
            // Expired invites are removed from the client's own list here. The loop runs backwards
            // so that RemoveAt does not shift entries that are still to be checked.
            for (int i = c.Invites.Count - 1; i >= 0; i--)
                if (c.Invites[i].ExpiresAt <= c.ClientTime) c.Invites.RemoveAt(i);

            foreach (var inv in c.Invites)
            {
                var r = new Rect(x, y, w, row);
                Round(r, new Color(0.3f, 0.22f, 0.1f, 0.5f), 10f * _u);
                // For team invites the "Команда: " prefix is removed from the label so it does not
                // repeat the word the line already has.
                string kind = inv.Clan ? "в клан " + inv.Label
                    : "в команду (" + inv.Label.Replace("Команда: ", "") + ")";
                // The remaining time is rounded up: 3.2 seconds left shows as 4 s, so it reads 0
                // only after the invite has expired.
                GUI.Label(new Rect(r.x + 14f * _u, r.y, w - 380f * _u, row),
                    $"<b>{inv.FromName}</b> зовёт {kind}  " +
                    $"<color=#a8acb0>{Mathf.CeilToInt((float)(inv.ExpiresAt - c.ClientTime))} с</color>", _label);
                float bw = 170f * _u;
                // Both buttons only send the accept or decline op with the invite's group. The
                // invite stays in the list until it expires or the client's list is changed
                // elsewhere.
                if (Btn(new Rect(r.xMax - bw * 2f - 16f * _u, r.y + 4f * _u, bw, row - 8f * _u),
                        "Принять", true, true, _btnSmall))
                    c.SendGroupOp(inv.Clan ? GroupOp.ClanAccept : GroupOp.TeamAccept, inv.Group);
                if (Btn(new Rect(r.xMax - bw - 8f * _u, r.y + 4f * _u, bw, row - 8f * _u),
                        "Отклонить", true, false, _btnSmall))
                    c.SendGroupOp(inv.Clan ? GroupOp.ClanDecline : GroupOp.TeamDecline, inv.Group);
                y += row + 8f * _u;
            }
            // The returned y is the top of the free space below the invites, and DrawSocial uses
            // it as the top of the tab body.
            return y;
        }

        // Расстояние по горизонтали до товарища; -1, если его позиция неизвестна.
        private float DistanceTo(GameClient c, int id)
        {
            // Only X and Z are used, so height differences are ignored. The two discarded outputs
            // are not needed for a flat distance.
            if (!c.TryMatePosition(id, out float mx, out _, out float mz, out _)) return -1f;
            float dx = mx - c.RenderX, dz = mz - c.RenderZ;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        // Список участников с кнопками управления. У командира — выгнать и
        // передать права, рядом с кнопками — заглушить голос участника.
        private void DrawMembers(GameClient c, GameClient.GroupView g, bool clan, Rect area, float row)
        {
            bool meLeads = g.Leader == c.MyId;
            // Rows visible at once: the height left after the bottom button row and a 10-unit gap,
            // divided by row plus spacing, and at least 1. With height 400, row 50 and _u 1 this
            // is (400-50-10)/54 = 6.
            int per = Mathf.Max(1, (int)((area.height - row - 10f * _u) / (row + 4f * _u)));
            // The clamp also fixes the arrow steps from an earlier pass. With 10 members and 6 per
            // page, pressing ▼ at 0 sets 6, which is clamped here to 4, and ▲ at 4 gives -2, which
            // is clamped to 0.
            _memberScroll = Mathf.Clamp(_memberScroll, 0, Mathf.Max(0, g.Members.Count - per));

            float yy = area.y;
            float half = 120f * _u;
            for (int i = _memberScroll; i < g.Members.Count && i < _memberScroll + per; i++)
            {
                var m = g.Members[i];
                var r = new Rect(area.x, yy, area.width, row);
                Round(r, new Color(1f, 1f, 1f, 0.04f), 8f * _u);

                // Online dot: green when online, grey when offline.
                Round(new Rect(r.x + 12f * _u, r.center.y - 6f * _u, 12f * _u, 12f * _u),
                      m.Online ? GoodCol : new Color(0.4f, 0.42f, 0.45f), 6f * _u);

                bool me = m.Id == c.MyId;
                // Distance is only looked up for other members who are online. -1 hides the
                // distance text, for yourself and when the position is unknown.
                float dist = me || !m.Online ? -1f : DistanceTo(c, m.Id);
                bool muted = VoiceSettings.Muted.Contains(m.Name);
                // The label width leaves room for three 120-unit buttons on the right.
                GUI.Label(new Rect(r.x + 34f * _u, r.y, r.width - half * 3f, row),
                    $"<b>{m.Name}</b>" +
                    (m.Id == g.Leader ? "  <color=#ffc060>лидер</color>" : "") +
                    (me ? "  <color=#a8acb0>(вы)</color>" : "") +
                    (m.Online
                        ? (dist >= 0f ? $"  <color=#a8acb0>{Mathf.RoundToInt(dist)} м</color>" : "")
                        : "  <color=#8a8f94>не в сети</color>") +
                    ((Voice != null && Voice.IsSpeaking(m.Id, out _)) ? "  <color=#ffc060>говорит</color>" : ""),
                    _smallL);

                // Buttons are laid out from right to left: mute first, then kick and promote only
                // when you lead. Each step moves bx left by one button width plus 6.
                float bx = r.xMax - half - 6f * _u;
                if (!me)
                {
                    if (Btn(new Rect(bx, r.y + 4f * _u, half, row - 8f * _u),
                            muted ? "Включить" : "Заглушить", true, muted, _btnSmall))
                        ToggleMute(m.Name);
                    bx -= half + 6f * _u;
                    if (meLeads)
                    {
                        if (Btn(new Rect(bx, r.y + 4f * _u, half, row - 8f * _u),
                                "Выгнать", true, false, _btnSmall, new Color(0.35f, 0.12f, 0.1f, 0.9f)))
                            c.SendGroupOp(clan ? GroupOp.ClanKick : GroupOp.TeamKick, m.Id);
                        bx -= half + 6f * _u;
                        if (Btn(new Rect(bx, r.y + 4f * _u, half, row - 8f * _u),
                                "Лидер", true, false, _btnSmall))
                            c.SendGroupOp(clan ? GroupOp.ClanPromote : GroupOp.TeamPromote, m.Id);
                    }
                }
                yy += row + 4f * _u;
            }

            // Прокрутка и «покинуть» — внизу левой половины.
            float fy = area.yMax - row;
            // The scroll arrows only appear when there are more members than fit. Each arrow is
            // enabled only while a page exists in its direction.
            if (g.Members.Count > per)
            {
                if (Btn(new Rect(area.x, fy, 70f * _u, row), "▲", _memberScroll > 0, false, _btnSmall))
                    _memberScroll -= per;
                if (Btn(new Rect(area.x + 76f * _u, fy, 70f * _u, row), "▼",
                        _memberScroll + per < g.Members.Count, false, _btnSmall))
                    _memberScroll += per;
            }
            if (Btn(new Rect(area.xMax - 240f * _u, fy, 240f * _u, row),
                    clan ? "Покинуть клан" : "Покинуть команду", true, false, _btnSmall,
                    new Color(0.35f, 0.12f, 0.1f, 0.9f)))
                c.SendGroupOp(clan ? GroupOp.ClanLeave : GroupOp.TeamLeave, 0);
        }

        // Заглушка хранится по имени в общем списке.
        private static void ToggleMute(string name)
        {
            // Null or empty names are ignored, so they never get into the saved list.
            if (string.IsNullOrEmpty(name)) return;
            // A name that was muted is removed and one that was not is added, and the list is
            // saved after every toggle.
            if (!VoiceSettings.Muted.Remove(name)) VoiceSettings.Muted.Add(name);
            VoiceSettings.Save();
        }

        // Приглашение видимых игроков рядом, ещё не состоящих в своей группе.
        private void DrawInviteList(GameClient c, bool clan, Rect area, float row)
        {
            var mine = clan ? c.Clan : c.Team;
            int cap = clan ? 20 : 4;
            // Без своей команды приглашать можно: команда создаётся при первом
            // приглашении.
            bool canInvite = mine == null ? !clan : (mine.Leader == c.MyId && mine.Members.Count < cap);
            GUI.Label(new Rect(area.x, area.y, area.width, 30f * _u),
                "<color=#a8acb0>Пригласить игроков рядом</color>", _label);

            // _nearby is a reused list that is cleared and refilled on every call. It holds
            // visible players other than you who are not already in the group.
            _nearby.Clear();
            foreach (var p in c.Players.Values)
                if (p.Visible && p.Id != c.MyId && (mine == null || !mine.Has(p.Id)))
                    _nearby.Add(p);
            float mx = c.RenderX, mz = c.RenderZ;
            // Sorting uses squared distance because it gives the same order as the real distance
            // without a square root.
            _nearby.Sort((a, b) => ((a.X - mx) * (a.X - mx) + (a.Z - mz) * (a.Z - mz))
                .CompareTo((b.X - mx) * (b.X - mx) + (b.Z - mz) * (b.Z - mz)));

            float yy = area.y + 34f * _u;
            if (_nearby.Count == 0)
                GUI.Label(new Rect(area.x, yy, area.width, 60f * _u),
                    "<color=#8a8f94>Рядом никого нет " +
                    "(видны игроки в пределах 200 м)</color>", _note);
            float bw = 150f * _u;
            foreach (var p in _nearby)
            {
                // Players stop being listed once the next row would go past the bottom of the
                // area. The rest are cut off, and there is no scrolling.
                if (yy + row > area.yMax) break;
                float d = Mathf.Sqrt((p.X - mx) * (p.X - mx) + (p.Z - mz) * (p.Z - mz));
                GUI.Label(new Rect(area.x, yy, area.width - bw - 8f * _u, row),
                    $"{p.Name}  <color=#a8acb0>{Mathf.RoundToInt(d)} м</color>", _label);
                if (Btn(new Rect(area.xMax - bw, yy + 4f * _u, bw, row - 8f * _u),
                        "Пригласить", canInvite, false, _btnSmall))
                {
                    // Without a team, TeamCreate is sent before TeamInvite, both in the same
                    // click, so the create op goes first.
                    if (mine == null && !clan) c.SendGroupOp(GroupOp.TeamCreate, 0);
                    c.SendGroupOp(clan ? GroupOp.ClanInvite : GroupOp.TeamInvite, p.Id);
                }
                yy += row + 4f * _u;
            }
        }

        private void DrawTeamTab(GameClient c, Rect body, float row)
        {
            // The body is split 60/40: members on the left with a 16-unit gap, and the invite list
            // on the right.
            float left = body.width * 0.6f;
            var l = new Rect(body.x, body.y, left - 16f * _u, body.height);
            var r = new Rect(body.x + left, body.y, body.width - left, body.height);

            if (c.Team == null)
            {
                GUI.Label(new Rect(l.x, l.y, l.width, 120f * _u),
                    "Вы не в команде.\n<color=#a8acb0>Команда — до 4 игроков: имена " +
                    "друг друга видны сквозь стены, свой чат и рация. Пригласите игрока справа или " +
                    "создайте команду.</color>", _rich);
                // The third and fourth arguments are both true, so the button is enabled and
                // highlighted.
                if (Btn(new Rect(l.x, l.y + 130f * _u, 280f * _u, row), "Создать команду", true, true))
                    c.SendGroupOp(GroupOp.TeamCreate, 0);
            }
            else
            {
                GUI.Label(new Rect(l.x, l.y, l.width, 32f * _u),
                    $"<b>Команда</b>  <color=#a8acb0>{c.Team.Members.Count} / 4</color>", _heading);
                DrawMembers(c, c.Team, false, new Rect(l.x, l.y + 40f * _u, l.width, l.height - 40f * _u), row);
            }
            // The team tab always shows the invite list. DrawInviteList itself decides whether the
            // invite buttons are enabled.
            DrawInviteList(c, false, r, row);
        }

        private void DrawClanTab(GameClient c, Rect body, float row)
        {
            float left = body.width * 0.6f;
            var l = new Rect(body.x, body.y, left - 16f * _u, body.height);
            var r = new Rect(body.x + left, body.y, body.width - left, body.height);

            if (c.Clan == null)
            {
                GUI.Label(new Rect(l.x, l.y, l.width, 90f * _u),
                    "Вы не в клане.\n<color=#a8acb0>Клан — до 20 игроков с общим " +
                    "тегом, чатом и рацией. Вступить можно по приглашению лидера.</color>", _rich);
                float yy = l.y + 100f * _u;
                GUI.Label(new Rect(l.x, yy, l.width, 28f * _u), "<color=#a8acb0>Название (3–20)</color>", _smallL);
                // The control names set here are what DrawSocial compares with the focused
                // control, to block the voice keys while the user is typing.
                GUI.SetNextControlName(ClanNameField);
                // Text fields are limited to 20 characters for the name and 5 for the tag,
                // matching the upper limits in the hints above them.
                TextField(new Rect(l.x, yy + 30f * _u, l.width, 56f * _u), ref _clanName, 20);
                yy += 96f * _u;
                GUI.Label(new Rect(l.x, yy, l.width, 28f * _u), "<color=#a8acb0>Тег (2–5 букв или цифр)</color>", _smallL);
                GUI.SetNextControlName(ClanTagField);
                TextField(new Rect(l.x, yy + 30f * _u, 220f * _u, 56f * _u), ref _clanTag, 5);
                // Create is enabled and highlighted only when both SocialText cleaners return
                // non-null for the current text.
                bool ok = SocialText.CleanClanName(_clanName) != null &&
                          SocialText.CleanTag(_clanTag) != null;
                if (Btn(new Rect(l.x, yy + 100f * _u, 280f * _u, row), "Основать клан", ok, ok))
                {
                    c.SendCreateClan(_clanName, _clanTag);
                    // Clearing keyboard control drops the focus from the text fields after the
                    // request is sent.
                    GUIUtility.keyboardControl = 0;
                }
            }
            else
            {
                GUI.Label(new Rect(l.x, l.y, l.width, 32f * _u),
                    $"<color=#{Hex(ClanCol)}>[{c.Clan.Tag}]</color> <b>{c.Clan.Name}</b>  " +
                    $"<color=#a8acb0>{c.Clan.Members.Count} / 20</color>", _heading);
                DrawMembers(c, c.Clan, true, new Rect(l.x, l.y + 40f * _u, l.width, l.height - 40f * _u), row);
            }
            // The clan invite list is only drawn while in a clan, so without one the right side
            // stays empty.
            if (c.Clan != null) DrawInviteList(c, true, r, row);
        }

        private void DrawVoiceTab(GameClient c, Rect body, float row)
        {
            float x = body.x, y = body.y, w = body.width;
            float gap = 8f * _u;
            float label = 230f * _u;
            // Three equal cells share the width after the label column and three gaps.
            float cell = (w - label - gap * 3f) / 3f;

            // Канал, в который уходят слова.
            GUI.Label(new Rect(x, y, label, row), "Говорить в", _label);
            for (int i = 0; i < 3; i++)
            {
                // Indices 0..2 are cast to VoiceChannel. Proximity can always be chosen, while
                // Team and Clan need that group to exist.
                var ch = (VoiceChannel)i;
                bool ok = ch == VoiceChannel.Proximity ||
                          (ch == VoiceChannel.Team ? c.Team != null : c.Clan != null);
                string name = ch == VoiceChannel.Team ? "Рация команды"
                    : ch == VoiceChannel.Proximity ? "Рядом (40 м)"
                    : "Рация клана";
                if (Btn(new Rect(x + label + i * (cell + gap), y, cell, row), name, ok,
                        VoiceSettings.TalkChannel == ch, _btnSmall))
                {
                    VoiceSettings.TalkChannel = ch;
                    // _voiceDirty is set on each voice setting change made in this tab.
                    _voiceDirty = true;
                }
            }
            y += row + gap;

            // Какие каналы слышать.
            GUI.Label(new Rect(x, y, label, row), "Слышать", _label);
            if (Btn(new Rect(x + label, y, cell, row),
                    "Рядом: " + (VoiceSettings.HearProximity ? "вкл" : "выкл"),
                    true, VoiceSettings.HearProximity, _btnSmall))
            { VoiceSettings.HearProximity = !VoiceSettings.HearProximity; _voiceDirty = true; }
            if (Btn(new Rect(x + label + cell + gap, y, cell, row),
                    "Команда: " + (VoiceSettings.HearTeam ? "вкл" : "выкл"),
                    true, VoiceSettings.HearTeam, _btnSmall))
            { VoiceSettings.HearTeam = !VoiceSettings.HearTeam; _voiceDirty = true; }
            if (Btn(new Rect(x + label + (cell + gap) * 2f, y, cell, row),
                    "Клан: " + (VoiceSettings.HearClan ? "вкл" : "выкл"),
                    true, VoiceSettings.HearClan, _btnSmall))
            { VoiceSettings.HearClan = !VoiceSettings.HearClan; _voiceDirty = true; }
            y += row + gap;

            // Микрофон: режим, устройство, громкость.
            GUI.Label(new Rect(x, y, label, row), "Микрофон", _label);
            if (Btn(new Rect(x + label, y, cell, row), HudPrefs.MicName(Settings.Hud.Mic),
                    true, Settings.Hud.Mic != MicMode.Hold, _btnSmall))
            {
                // Cycles through three mic modes: the value after the last one wraps back to 0.
                // The HUD settings are saved on each click.
                Settings.Hud.Mic = (MicMode)(((int)Settings.Hud.Mic + 1) % 3);
                Settings.Save();
            }
            // The device list is refreshed at most every 2 seconds of unscaled time, not on every
            // GUI pass.
            if (Time.unscaledTime - _devicesAt > 2f)
            {
                _devices = VoiceChat.Devices;
                _devicesAt = Time.unscaledTime;
            }
            // The button shows the saved device only if it is still in the list, "по умолчанию"
            // otherwise, and "нет устройств" if the list is empty.
            string dev = _devices.Length == 0 ? "нет устройств"
                : Array.IndexOf(_devices, VoiceSettings.MicDevice) >= 0 ? VoiceSettings.MicDevice
                : "по умолчанию";
            // Names longer than 28 characters are cut to 27 plus an ellipsis, so the text stays at
            // 28 characters.
            if (dev.Length > 28) dev = dev.Substring(0, 27) + "…";
            if (Btn(new Rect(x + label + cell + gap, y, cell * 2f + gap, row),
                    "Устройство: " + dev, _devices.Length > 1, false, _btnSmall))
            {
                // IndexOf returns -1 for a device that is not in the list, so the next index is 0
                // and the first device is picked. The button is only enabled with more than one
                // device.
                int at = Array.IndexOf(_devices, VoiceSettings.MicDevice);
                VoiceSettings.MicDevice = _devices[(at + 1) % _devices.Length];
                _voiceDirty = true;
                // The mic is restarted so that the new device is used.
                Voice?.RestartMic();
            }
            y += row + gap * 2f;

            GUI.Label(new Rect(x, y, w, 30f * _u), $"Громкость микрофона  <color=#ffc060>×{VoiceSettings.MicGain:0.0}</color>", _label);
            y += 30f * _u;
            float mg = Slider(new Rect(x, y, w * 0.7f, 36f * _u), VoiceSettings.MicGain, 0f, 4f);
            // The 0.001 margin keeps tiny float differences from the slider from setting the dirty
            // flag on every pass.
            if (Mathf.Abs(mg - VoiceSettings.MicGain) > 0.001f) { VoiceSettings.MicGain = mg; _voiceDirty = true; }
            // The level bar uses BadCol while transmitting and GoodCol otherwise.
            ProgressBar(new Rect(x + w * 0.74f, y + 10f * _u, w * 0.26f, 16f * _u),
                Voice != null ? Voice.MicLevel : 0f, Voice != null && Voice.Transmitting ? BadCol : GoodCol);
            y += 46f * _u;

            // Voice volume is shown as a percentage of the 0..2 slider value, so 1.5 reads as
            // 150%.
            GUI.Label(new Rect(x, y, w, 30f * _u), $"Громкость голосов  <color=#ffc060>{Mathf.RoundToInt(VoiceSettings.VoiceVolume * 100f)}%</color>", _label);
            y += 30f * _u;
            float vv = Slider(new Rect(x, y, w * 0.7f, 36f * _u), VoiceSettings.VoiceVolume, 0f, 2f);
            if (Mathf.Abs(vv - VoiceSettings.VoiceVolume) > 0.001f) { VoiceSettings.VoiceVolume = vv; _voiceDirty = true; }
            y += 50f * _u;

            string talk = KeyBinds.Name(KeyBinds.Key(KeyBinds.Act.Talk));
            // The help text depends on the mic mode and on touch or keyboard play. The keyboard
            // variants use the key currently bound to Talk.
            string micState = Settings.Hud.Mic == MicMode.Hold
                ? Settings.TouchMode
                    ? "Удерживайте кнопку микрофона, чтобы говорить; кнопка рядом выбирает канал."
                    : $"Удерживайте {talk}, чтобы говорить. Enter — чат, P — это окно."
                : Settings.Hud.Mic == MicMode.Toggle
                    ? Settings.TouchMode
                        ? "Нажмите кнопку микрофона — включится, ещё раз — выключится."
                        : $"{talk} — включить / выключить микрофон."
                    : Settings.TouchMode
                        ? "Микрофон открыт: говорите, кнопка микрофона глушит его."
                        : $"Микрофон открыт: {talk} глушит его. Порог — в «Настройки → Звук».";
            // The note about the mic starting on the first press is added only when the mic is not
            // running and open mic is off.
            if (Voice != null && !Voice.MicRunning && !VoiceSettings.OpenMic)
                micState += " Микрофон включится при первом нажатии.";
            if (Voice != null && !string.IsNullOrEmpty(Voice.MicError))
                micState += "\n<color=#ff8a7a>" + Voice.MicError + "</color>";
            GUI.Label(new Rect(x, y, w, 56f * _u), $"<color=#a8acb0>{micState}</color>", _note);
            y += 62f * _u;

            // Заглушённые игроки: нажатие снимает заглушку.
            if (VoiceSettings.Muted.Count > 0 && y + row <= body.yMax)
            {
                GUI.Label(new Rect(x, y, label, row), "Заглушены", _label);
                float bx = x + label;
                float bw = 190f * _u;
                string drop = null;
                foreach (string name in VoiceSettings.Muted)
                {
                    // Muted names are shown as a single row of buttons, and names that do not fit
                    // in the width are not shown.
                    if (bx + bw > body.xMax) break;
                    if (Btn(new Rect(bx, y, bw, row), name + "  ×", true, false, _btnSmall))
                        drop = name;
                    bx += bw + gap;
                }
                // The name to unmute is stored and removed after the loop, because removing it
                // inside the foreach would change the collection while it is being enumerated.
                if (drop != null) ToggleMute(drop);
            }
        }

        // ==== Здоровье / голод / жажда с анимацией ===========================

        private static float ThirstOf(GameClient c)
        {
            // A non-negative ThirstOverride replaces the client value. -1 means no data and hides
            // the thirst bar.
            if (ThirstOverride >= 0f) return ThirstOverride;
            return c == null ? -1f : c.Thirst / 100f * 100f;
        }

        // Значение столбца 0..100; -1 — нет данных.
        private float StatValue(int i, GameClient c)
        {
            // Index 0 is health, 1 is hunger, and any other index is thirst. Of the three, only
            // the thirst path returns -1 on its own.
            switch (i)
            {
                case 0: return c.Hp / 100f * 100f;
                case 1: return c.Hunger;
                default: return ThirstOf(c);
            }
        }

        private void UpdateStats(float dt)
        {
            var c = _root != null ? _root.Client : null;
            if (c == null) return;
            for (int i = 0; i < _stats.Length; i++)
            {
                var a = _stats[i];
                float v = StatValue(i, c);
                // With no data the shown value is set to -1, which StatusRect and DrawStats read
                // as "do not draw this bar".
                if (v < 0f) { a.Shown = -1f; continue; }
                // The first value after missing data snaps both the bar and its ghost, so nothing
                // animates up from empty.
                if (a.Shown < 0f) { a.Shown = a.Ghost = v; continue; }

                // A change of more than 0.5 starts the gain or loss flash. A loss also holds the
                // ghost for 0.6 s.
                if (v > a.Shown + 0.5f) a.GainFlash = 1f;
                if (v < a.Shown - 0.5f)
                {
                    a.LossFlash = 1f;
                    a.GhostHold = 0.6f; // Пауза, и только потом остаток уходит.
                }
                // Exponential smoothing that does not depend on frame rate: at 60 fps,
                // 1-exp(-9/60) ≈ 0.14 of the gap is closed each frame. Within 0.05 the value snaps
                // to the target.
                a.Shown = Mathf.Lerp(a.Shown, v, 1f - Mathf.Exp(-dt * 9f));
                if (Mathf.Abs(a.Shown - v) < 0.05f) a.Shown = v;
                // The ghost follows a rising bar at once. After a drop it waits out GhostHold and
                // then falls toward the bar at 35 units per second.
                if (a.Ghost < a.Shown) a.Ghost = a.Shown;
                else if ((a.GhostHold -= dt) <= 0f) a.Ghost = Mathf.MoveTowards(a.Ghost, a.Shown, dt * 35f);
                // Flashes fade from 1 to 0 in 0.4 s for gains and about 0.33 s for losses.
                a.GainFlash = Mathf.Max(0f, a.GainFlash - dt * 2.5f);
                a.LossFlash = Mathf.Max(0f, a.LossFlash - dt * 3f);
            }
        }

        // Целое процентное значение без аллокации: строки 0..100 кэшируются.
        private static string PercentText(float v)
        {
            // The value is rounded up and then clamped, so 0.2 shows as 1 and 99.1 as 100. Strings
            // are built once for each index and reused after that.
            int n = Mathf.Clamp(Mathf.CeilToInt(v), 0, 100);
            return Percent[n] ?? (Percent[n] = n.ToString());
        }

        // Рамка столбцов: справа внизу, на сенсорном экране — слева вверху.
        private Rect StatusRect()
        {
            // The thirst row counts only while its shown value is non-negative.
            int rows = _stats[2].Shown >= 0f ? 3 : 2;
            float w = 236f * _u;
            float h = 30f * _u;
            float pad = 9f * _u;
            // With _u 1 this is 3·30 + 2·5 + 18 = 118 units for three rows or 83 for two. The
            // 5-unit gap has to match the spacing in DrawStats.
            float bh = rows * h + (rows - 1) * 5 * _u + pad * 2;
            if (!Settings.TouchMode)
                return new Rect(Screen.width - _right - 18f * _u - w,
                    Screen.height - _bottom - 14f * _u - bh, w, bh);
            // Touch mode puts the panel at the top left, inside the safe-area insets.
            return new Rect(_left + 14f * _u, _top + 12f * _u, w, bh);
        }

        // Столбцы здоровья, голода и, если есть данные, жажды.
        private void DrawStats()
        {
            // Rows are stacked at row height plus 5 units, the same layout StatusRect uses to size
            // the panel.
            var r = StatusRect();
            Panel(r, 0.85f);
            float pad = 9f * _u;
            float row = 30f * _u;
            float y = r.y + pad;
            DrawStat(0, Glyph.Heart, HealthCol, r.x + pad, y, r.width - pad * 2, row);
            y += row + 5f * _u;
            DrawStat(1, Glyph.Food, FoodCol, r.x + pad, y, r.width - pad * 2, row);
            y += row + 5f * _u;
            // Thirst is drawn only when there is data for it, the same condition StatusRect uses
            // when it counts rows.
            if (_stats[2].Shown >= 0f) DrawStat(2, Glyph.Water, WaterCol, r.x + pad, y, r.width - pad * 2, row);
        }
    }
}
