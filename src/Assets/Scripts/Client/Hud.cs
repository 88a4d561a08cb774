/*
 * Draws several parts of the in-game HUD: a door keypad overlay, hold-progress rings, the touch
 * ("ergo") button layout, text-fitting helpers and a seven-slot furnace window. The keypad reads
 * and edits the shared _kp* fields each GUI pass, sends codes through GameClient, and starts door
 * holds on _root. FitOneLine and WrapWords measure text with LineW and store their results in
 * _fitCache; FitLabel and WrappedLabel draw those results. BeginScrollBox and EndScrollBox must be
 * called as a pair around content drawn in a GUI group. DrawFurnace keeps per-container animation
 * state in the _oven* fields and resets it whenever the container id changes.
 */
using System;
using System.Collections.Generic;
using LiteNetLib;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using GaldaLix.Shared;

namespace GaldaLix.Client
{
    public sealed partial class Hud : MonoBehaviour
    {
        /// <summary>
        /// Runs on every GUI event while the keypad is open. It handles keys first, then draws and
        /// handles clicks, and returns right after closing so nothing else is drawn or used for a
        /// closed keypad.
        /// </summary>
        private void DrawKeypad()
        {
            GameClient c = _root.Client;
            // If the door id no longer maps to a structure, or that structure is not a door, the
            // keypad closes instead of acting on a stale id.
            if (!c.Structures.All.TryGetValue(_kpDoor, out var st) || !StructureDefs.IsDoor(st.Kind)) { CloseKeypad(); return; }
            Event e = Event.current;
            // rawType ignores GUI event filtering, so a mouse release still clears the held flag
            // even when another control took the event.
            if (e.rawType == EventType.MouseUp) _kpMouseHeld = false;
            if (e.type == EventType.KeyDown)
            {
                KeyCode k = e.keyCode;
                // Subtracting the base key code gives the digit; for example, Alpha7 minus Alpha0
                // is 7. e.Use() stops other controls from also reacting to the key.
                if (k >= KeyCode.Alpha0 && k <= KeyCode.Alpha9) { KeypadDigit(k - KeyCode.Alpha0); e.Use(); }
                else if (k >= KeyCode.Keypad0 && k <= KeyCode.Keypad9) { KeypadDigit(k - KeyCode.Keypad0); e.Use(); }
                else if (k == KeyCode.Backspace && _kpDigits.Length > 0) { _kpDigits = _kpDigits.Substring(0, _kpDigits.Length - 1); e.Use(); }
                else if ((k == KeyCode.Return || k == KeyCode.KeypadEnter) && _kpMode != KeypadMode.Enter && KeypadCode >= 0)
                { c.SendDoorCode(_kpDoor, KeypadCode); CloseKeypad(); e.Use(); return; }
                else if (k == KeyCode.E && _kpMode == KeypadMode.Enter && !_root.DoorHolding && KeypadCode >= 0 && !LockedOut)
                { _root.DoorHoldStart(_kpDoor, KeypadCode, true); e.Use(); }
            }
            // Dims the whole screen behind the keypad panel.
            Backdrop(new Color(0.02f, 0.03f, 0.04f, 0.55f));
            // The panel is 430 scaled units wide, or narrower on small screens so a margin of TabH
            // stays free.
            float kw = Mathf.Min(430f * _u, Screen.width - TabH * _u);
            float kx = (Screen.width - kw) / 2f;
            float gap = 10f * _u;
            float pad = 20f * _u;
            // Three tile columns share the width, with two gaps between them.
            float tileW = (kw - gap * 2f) / 3f;
            // Tile height is capped so that four rows still fit once about 380 scaled units of
            // other content are taken out of the screen height.
            float tileH = Mathf.Min(PickTile * _u, (Screen.height - 380f * _u) / 4f);
            // ky0 is the total content height: the header, message and digit rows, four tile rows
            // with their gaps, and the action button area.
            float ky0 = 150f * _u + 4f * (tileH + gap) + 100f * _u;
            // Centres the panel vertically, but never above the top inset.
            float ky = Mathf.Max(_top + 10f * _u, (Screen.height - ky0) / 2f);
            Panel(new Rect(kx - pad, ky - ChatShowSeconds * _u, kw + TabH * _u, ky0 + ChatShowSeconds * _u), 1f);

            // Bit 1 of Lock marks the lock as the player's own. When bit 2 is set, the status dot
            // blinks: Repeat(t*3, 1) < 0.5 holds for half of every third of a second.
            bool mine = (st.Lock & 1) != 0;
            Color dot = (st.Lock & 2) != 0
                ? (Mathf.Repeat(Time.unscaledTime * 3f, 1f) < 0.5f ? BadCol : new Color(0.3f, 0.1f, 0.08f))
                : mine ? new Color(1f, 0.25f, FeedBump) : new Color(0.3f, 1f, 0.4f);
            float dot0 = 18f * _u;
            Round(new Rect(kx, ky + ChatShowSeconds * _u, dot0, dot0), dot, dot0 / 2f);
            Shadowed(new Rect(kx + dot0 + 10f * _u, ky, kw - dot0 - 60f * _u, 42f * _u),
                StructureDefs.Name(st.Kind), _label, 1f);
            // The close button returns at once, so a closed keypad draws nothing more this pass.
            if (Btn(new Rect(kx + kw - 44f * _u, ky, 44f * _u, TabH * _u), "×")) { CloseKeypad(); return; }
            ky += 44f * _u;

            Color bi = GUI.color;
            // During a lockout the message shows the remaining seconds rounded up; for example,
            // 4.2 s left shows 5.
            if (LockedOut) { _kpMsg = "Замок заблокирован: " + Mathf.CeilToInt(_kpLockoutUntil - Time.unscaledTime) + " с"; _kpMsgBad = true; }
            GUI.color = _kpMsgBad ? BadCol : MutedCol;
            GUI.Label(new Rect(kx, ky, kw, 36f * _u), _kpMsg, _small);
            GUI.color = bi;
            ky += 38f * _u;

            // Four digit boxes are centred as a group that is 4*dw + 3*dg wide.
            float dw = 58f * _u, dg = ChatShowSeconds * _u;
            float ds0 = kx + (kw - (4f * dw + 3f * dg)) / 2f;
            for (int j = 0; j < 4; j++)
            {
                Rect d = new Rect(ds0 + j * (dw + dg), ky, dw, 56f * _u);
                Round(d, new Color(0f, 0f, 0f, ToastFade), 8f * _u);
                // Highlights the box where the next digit goes. Once four digits are entered, no
                // box matches and none is highlighted.
                Ring(d, j == _kpDigits.Length ? AccentDim : new Color(1f, 1f, 1f, 0.10f), Mathf.Max(1f, 1.5f * _u), 8f * _u);
                // Enter mode shows asterisks instead of the digits.
                if (j < _kpDigits.Length) GUI.Label(d, _kpMode == KeypadMode.Enter ? "*" : _kpDigits[j].ToString(), _center);
            }
            ky += 68f * _u;

            // Tiles are laid out as a 3×4 grid by index: 0–8 are digits 1–9, 9 clears all, 10 is
            // 0, and 11 erases one digit.
            string[] tiles = { "1","2","3","4","5","6","7","8","9","Сброс","0","Стереть" };
            for (int j = 0; j < tiles.Length; j++)
            {
                int col = j % 3, row = j / 3;
                Rect r = new Rect(kx + col * (tileW + gap), ky + row * (tileH + gap), tileW, tileH);
                // Tiles are disabled only during a lockout in Enter mode; Set and Manage modes
                // keep them enabled.
                if (Btn(r, tiles[j], !LockedOut || _kpMode != KeypadMode.Enter))
                {
                    // The branches go in index order. The last else covers index 11 and erases one
                    // digit only when at least one is entered.
                    if (j < 9) KeypadDigit(j + 1);
                    else if (j == 10) KeypadDigit(0);
                    else if (j == 9) _kpDigits = "";
                    else if (_kpDigits.Length > 0) _kpDigits = _kpDigits.Substring(0, _kpDigits.Length - 1);
                }
            }
            ky += 4f * (tileH + gap) + 4f * _u;
            // by is the height of the action buttons shared by all three modes.
            float by = 72f * _u;
            switch (_kpMode)
            {
                // In Set mode, "no code" closes without sending anything. Save is enabled only
                // while KeypadCode is non-negative.
                case KeypadMode.Set:
                {
                    float bw = (kw - 10f * _u) / 2f;
                    if (Btn(new Rect(kx, ky, bw, by), "Без кода")) { CloseKeypad(); return; }
                    if (Btn(new Rect(kx + bw + 10f * _u, ky, bw, by), "Сохранить код", KeypadCode >= 0, true))
                    { c.SendDoorCode(_kpDoor, KeypadCode); CloseKeypad(); return; }
                    break;
                }
                case KeypadMode.Manage:
                {
                    float bw = (kw - 10f * _u) / 2f;
                    // Removing the code sends -1 and is allowed only when Lock bit 1 marks the
                    // lock as the player's.
                    if (Btn(new Rect(kx, ky, bw, by), "Убрать код", mine)) { c.SendDoorCode(_kpDoor, -1); CloseKeypad(); return; }
                    if (Btn(new Rect(kx + bw + 10f * _u, ky, bw, by), "Сменить код", KeypadCode >= 0, true))
                    { c.SendDoorCode(_kpDoor, KeypadCode); CloseKeypad(); return; }
                    break;
                }
                case KeypadMode.Enter:
                {
                    Rect br = new Rect(kx, ky, kw, by);
                    // Unlocking needs a valid code and no active lockout. The same test gates the
                    // E key in the key handling above.
                    bool ready = KeypadCode >= 0 && !LockedOut;
                    float k = _root.DoorHolding ? _root.DoorHoldProgress : 0f;
                    Round(br, ready ? new Color(0.32f, FeedBump, 0.08f, 0.95f) : new Color(FeedBump, 0.22f, 0.24f, ToastFade), 10f * _u);
                    // Once progress starts, the fill is at least 20 scaled units wide so it stays
                    // visible.
                    if (k > 0f) Round(new Rect(br.x, br.y, Mathf.Max(20f * _u, br.width * k), br.height), new Color(Accent.r, Accent.g, Accent.b, 0.5f), 10f * _u);
                    Ring(br, ready ? Accent : new Color(1f, 1f, 1f, 0.08f), Mathf.Max(1.5f, 2f * _u), 10f * _u);
                    float badge0 = by * HoverCardDelay;
                    HoldRing(new Rect(br.x + NearAngle * _u, br.center.y - badge0 / 2f, badge0, badge0), k, ready);
                    GUI.Label(new Rect(br.x + badge0 + 20f * _u, br.y, br.width - badge0 - 30f * _u, br.height),
                        (Settings.TouchMode ? "Удерживайте: " : "Удерживайте (E): ") + "Разблокировать", _btnText);
                    // A press on the bar starts the hold and sets _kpMouseHeld. The MouseUp check
                    // at the top of this method clears that flag again.
                    if (e.type == EventType.MouseDown && br.Contains(e.mousePosition) && ready && !_root.DoorHolding)
                    {
                        _kpMouseHeld = true;
                        _root.DoorHoldStart(_kpDoor, KeypadCode, true);
                        e.Use();
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// True until the unscaled clock passes _kpLockoutUntil. Scaled time would stop when the
        /// game is paused, so the unscaled clock is used.
        /// </summary>
        private bool LockedOut => Time.unscaledTime < _kpLockoutUntil;

        /// <summary>
        /// Draws 20 dots clockwise from twelve o'clock. Dot j is lit when its midpoint (j+0.5)/20 ≤
        /// k; with k = 0.5, dots 0–9 are lit (9.5/20 = 0.475) and dot 10 is not (0.525).
        /// </summary>
        private void HoldRing(Rect r, float k, bool active)
        {
            float rad = r.width / 2f;
            float dot = Mathf.Max(3f, r.width * 0.11f);
            for (int j = 0; j < 20; j++)
            {
                float ang = j / 20f * Mathf.PI * 2f;
                bool done = (j + 0.5f) / 20f <= k;
                Color col = done ? Accent : new Color(1f, 1f, 1f, active ? 0.28f : 0.10f);
                // The radius is reduced by half a dot so every dot stays inside r.
                float x = r.center.x + Mathf.Sin(ang) * (rad - dot / 2f);
                float y = r.center.y - Mathf.Cos(ang) * (rad - dot / 2f);
                Round(new Rect(x - dot / 2f, y - dot / 2f, dot, dot), col, dot / 2f);
            }
        }

        /// <summary>
        /// Shows a 64-unit ring at the screen centre while the keypad is closed. A door hold takes
        /// priority over a manage hold, and only the manage hold shows a caption.
        /// </summary>
        private void DrawDoorHoldHint()
        {
            if (KeypadOpen) return;
            float d = 64f * _u;
            Rect r = new Rect(Screen.width / 2f - d / 2f, Screen.height / 2f - d / 2f, d, d);
            if (_root.DoorHolding) HoldRing(r, _root.DoorHoldProgress, true);
            else if (_root.ManageHolding)
            {
                HoldRing(r, _root.ManageHoldProgress, true);
                Shadowed(new Rect(Screen.width / 2f - 200f * _u, r.yMax + 6f * _u, 400f * _u, 30f * _u), "Сменить пароль", _center);
            }
        }

        /// <summary>
        /// Centres the attack button on HudErgo.FireCentre and places the other buttons on arcs
        /// around it, chosen by ring number and angle. The lock button is moved only while its
        /// width is non-zero.
        /// </summary>
        private void LayoutErgo(float W, float H, float big, float mid)
        {
            Vector2 c = HudErgo.FireCentre(W, H, _u, big);
            _attack.Rect = new Rect(c.x - big / 2f, c.y - big / 2f, big, big);
            _crouch.Rect = HudErgo.Arc(c, _u, big, mid, 1, 200f, mid, mid);
            _jump.Rect = HudErgo.Arc(c, _u, big, mid, 1, 65f, mid, mid);
            _use.Rect = HudErgo.Arc(c, _u, big, mid, 2, 160f, mid, mid);
            _build.Rect = HudErgo.Arc(c, _u, big, mid, 2, 130f, mid, mid);
            if (_lockBtn.Rect.width > 0f) _lockBtn.Rect = HudErgo.Arc(c, _u, big, mid, 2, 190f, mid, mid);
            float m = 18f * _u;
            // The menu and bag buttons share one top-right row below the top inset.
            float row = _top + RollSpeed * _u;
            _menu.Rect = new Rect(W - mid - m, row, mid, mid);
            _bag.Rect = new Rect(W - mid * 2f - m - 10f * _u, row, mid, mid);
        }

        private void LayoutErgoGun(float W, float H, float big, float mid, bool reload)
        {
            Vector2 c = HudErgo.FireCentre(W, H, _u, big);
            // When no reload is needed, the reload button is given the Hidden rect.
            _reload.Rect = reload ? HudErgo.Arc(c, _u, big, mid, 1, 110f, mid, mid) : Hidden;
            _aimButton.Rect = HudErgo.Arc(c, _u, big, mid, 1, 155f, mid, mid);
        }

        /// <summary>
        /// Fits the hotbar between the left stick and the fire cluster. For example, with avail =
        /// 500, n = 6 and slot = 100, the row needs 630, so slot shrinks to max(60, (500 − 30)/6) ≈
        /// 78.3.
        /// </summary>
        private void LayoutErgoHotbar(float W, float H, float big, float mid)
        {
            int n = _hotbar.Count;
            float slot = HudErgo.Slot(_u);
            float gap = 6f * _u;
            float edge = 8f * _u;
            float safe = ChatShowSeconds * _u;
            float l = HudErgo.StickCentre(_left, H, _u).x + 85f * _u + safe;
            float r = HudErgo.ClusterLeft(HudErgo.FireCentre(W, H, _u, big), _u, big, mid) - safe;
            float avail = r - l;
            if (slot * n + gap * (n - 1) > avail) slot = Mathf.Max(60f * _u, (avail - gap * (n - 1)) / n);
            float width = slot * n + gap * (n - 1);
            // The upper bound Max(l, r − width) keeps the clamp's range valid. A row wider than
            // the space is pinned to the left edge l.
            float x = Mathf.Clamp((Screen.width - width) / 2f, l, Mathf.Max(l, r - width));
            for (int j = 0; j < n; j++)
            {
                _hotbar[j].Rect = new Rect(x + j * (slot + gap), H - edge - slot, slot, slot);
                // No slot is highlighted while in build mode.
                _hotbar[j].Highlight = !_root.BuildMode && j == _root.HotbarSlot;
            }
        }

        /// <summary>
        /// Chat sits third from the right on the top row. The mic and mic-channel buttons go on a
        /// second row just below it.
        /// </summary>
        private void LayoutErgoSocial(float W, float mid)
        {
            float m = 18f * _u;
            float row = _top + RollSpeed * _u;
            float gap = 10f * _u;
            _chatBtn.Rect = new Rect(W - mid * 3f - m - gap * 2f, row, mid, mid);
            _micBtn.Rect = new Rect(W - mid - m, row + mid + gap, mid, mid);
            _micChannelBtn.Rect = new Rect(W - mid * 2f - m - gap, row + mid + gap, mid, mid);
        }

        /// <summary>
        /// Measures the single-line width of text at a given font size. It changes the style for
        /// the measurement and then restores it, so callers can share styles. _tmp is a reused
        /// GUIContent.
        /// </summary>
        private float LineW(GUIStyle s, string text, int size)
        {
            int oldSize = s.fontSize;
            bool wrap = s.wordWrap;
            s.fontSize = size;
            s.wordWrap = false;
            _tmp.text = text;
            float w = s.CalcSize(_tmp).x;
            s.fontSize = oldSize;
            s.wordWrap = wrap;
            return w;
        }

        /// <summary>
        /// Once the cache holds more than 600 entries it is cleared entirely before the new entry
        /// is stored.
        /// </summary>
        private Fitted Remember((string, int, int, int) key, Fitted f)
        {
            if (_fitCache.Count > 600) _fitCache.Clear();
            _fitCache[key] = f;
            return f;
        }

        /// <summary>
        /// Keys use the floored width and the scale in hundredths. The +100000 sets these keys
        /// apart from WrapWords keys while maxLines is below 100.
        /// </summary>
        private Fitted FitOneLine(GUIStyle s, string text, float w, float minScale)
        {
            var key = (text, s.fontSize, Mathf.FloorToInt(w), Mathf.RoundToInt(minScale * 100f) + 100000);
            if (_fitCache.TryGetValue(key, out var hit)) return hit;
            int oldSize = s.fontSize;
            // The smallest size tried is minScale of the current size, but never below 8; for
            // example, size 20 at 0.8 tries 20 down to 16.
            int floor = Mathf.Max(8, Mathf.FloorToInt(oldSize * minScale));
            for (int size = oldSize; size >= floor; size--)
                if (LineW(s, text, size) <= w) return Remember(key, new Fitted { Text = text, Size = size });
            // If no size fits, the text goes through ShadowText and loses its bold tags before
            // being shortened.
            string plain = ShadowText(text).Replace("<b>", "").Replace("</b>", "");
            string cut = Ellipsize(s, plain, w, floor);
            return Remember(key, new Fitted { Text = cut, Size = floor });
        }

        /// <summary>
        /// Binary-searches for the longest prefix that still fits once trimmed and given "…".
        /// Because mid rounds up, lo = mid always moves forward; for example, length 10 tests
        /// prefix 5 first.
        /// </summary>
        private string Ellipsize(GUIStyle s, string plain, float w, int size)
        {
            if (LineW(s, plain, size) <= w) return plain;
            int lo = 0, hi = plain.Length;
            while (lo < hi)
            {
                int mid = (lo + hi + 1) / 2;
                string cand = plain.Substring(0, mid).TrimEnd() + "…";
                if (LineW(s, cand, size) <= w) lo = mid; else hi = mid - 1;
            }
            // If not even one character fits, only "…" is returned, even if that is wider than w.
            return lo == 0 ? "…" : plain.Substring(0, lo).TrimEnd() + "…";
        }

        /// <summary>
        /// Draws the cached fitted text at its chosen size without wrapping, then restores the
        /// style's size and wrap setting.
        /// </summary>
        private void FitLabel(Rect r, string text, GUIStyle s, bool shadow = false, float minScale = 0.8f)
        {
            if (string.IsNullOrEmpty(text) || r.width <= 1f) return;
            Fitted f = FitOneLine(s, text, r.width, minScale);
            int oldSize = s.fontSize;
            bool wrap = s.wordWrap;
            s.fontSize = f.Size;
            s.wordWrap = false;
            if (shadow) Shadowed(r, f.Text, s);
            else GUI.Label(r, f.Text, s);
            s.fontSize = oldSize;
            s.wordWrap = wrap;
        }

        /// <summary>
        /// Tries each size from the current one down to the floor (never below 7). If no size fits,
        /// a forced break is made at the floor size.
        /// </summary>
        private Fitted WrapWords(GUIStyle s, string text, float w, int maxLines, float minScale)
        {
            var key = (text, s.fontSize, Mathf.FloorToInt(w), maxLines * 1000 + Mathf.RoundToInt(minScale * 100f));
            if (_fitCache.TryGetValue(key, out var hit)) return hit;
            int oldSize = s.fontSize;
            int floor = Mathf.Max(7, Mathf.FloorToInt(oldSize * minScale));
            for (int size = oldSize; size >= floor; size--)
            {
                string candidate = Break(s, text, w, size, maxLines, false);
                if (candidate != null) return Remember(key, new Fitted { Text = candidate, Size = size });
            }
            return Remember(key, new Fitted { Text = Break(s, text, w, floor, maxLines, true), Size = floor });
        }

        /// <summary>
        /// Splits text after each space, and after a hyphen that is inside a word and not followed
        /// by a space; each separator stays with the word before it. Lines are then filled
        /// greedily.
        /// </summary>
        private string Break(GUIStyle s, string text, float w, int size, int maxLines, bool force)
        {
            var words = new List<string>();
            int start = 0;
            for (int j = 0; j < text.Length; j++)
            {
                if (text[j] == ' ' || (text[j] == '-' && j > start && j + 1 < text.Length && text[j + 1] != ' '))
                {
                    words.Add(text.Substring(start, j + 1 - start));
                    start = j + 1;
                }
            }
            if (start < text.Length) words.Add(text.Substring(start));

            var lines = new List<string>();
            string cur = "";
            foreach (string word in words)
            {
                string trial = cur + word;
                // An empty line always takes the next word, so a word wider than w still gets a
                // line of its own instead of looping.
                if (cur.Length == 0 || LineW(s, trial.TrimEnd(), size) <= w) cur = trial;
                else { lines.Add(cur.TrimEnd()); cur = word; }
            }
            if (cur.Length > 0) lines.Add(cur.TrimEnd());

            // Returns null when there are too many lines or any line is too wide, so that
            // WrapWords tries a smaller size. Only a forced call goes on to truncate.
            bool fits = lines.Count <= maxLines;
            foreach (string ln in lines) fits &= LineW(s, ln, size) <= w;
            if (fits) return string.Join("\n", lines);
            if (!force) return null;

            // Extra lines are merged into the last allowed line. For example, with maxLines 2,
            // lines [a, b, c] become [a, "b c"]; every line is then ellipsized.
            if (lines.Count > maxLines)
            {
                string keep = string.Join(" ", lines.GetRange(maxLines - 1, lines.Count - maxLines + 1));
                lines.RemoveRange(maxLines - 1, lines.Count - maxLines + 1);
                lines.Add(keep);
            }
            // Reuses _fitSb to build the result instead of making a new builder each call.
            _fitSb.Length = 0;
            for (int j = 0; j < lines.Count; j++)
            {
                if (j > 0) _fitSb.Append('\n');
                _fitSb.Append(Ellipsize(s, lines[j], w, size));
            }
            return _fitSb.ToString();
        }

        /// <summary>
        /// Resetting the scroll when the key changes makes new content start at the top. Dragging
        /// moves the content with the pointer, the wheel moves 20 scaled units per step, and the
        /// returned value is the y offset for content.
        /// </summary>
        private float BeginScrollBox(ScrollBox b, Rect view, int key)
        {
            if (b.Key != key) { b.Key = key; b.Scroll = 0f; }
            b.View = view;
            Event ev = Event.current;
            // The scroll range uses ContentH from the last Repaint, because the current content
            // height is only known at EndScrollBox.
            float over = Mathf.Max(0f, b.ContentH - view.height);
            if (over > 0f && view.Contains(ev.mousePosition))
            {
                if (ev.type == EventType.MouseDrag) { b.Scroll -= ev.delta.y; ev.Use(); }
                else if (ev.type == EventType.ScrollWheel) { b.Scroll += ev.delta.y * 20f * _u; ev.Use(); }
            }
            b.Scroll = Mathf.Clamp(b.Scroll, 0f, over);
            GUI.BeginGroup(view);
            return -b.Scroll;
        }

        /// <summary>
        /// Closes the group opened by BeginScrollBox. On Repaint, bottom was measured with the
        /// scroll offset applied, so adding Scroll gives the true height; scroll 50 with bottom 250
        /// means ContentH 300.
        /// </summary>
        private void EndScrollBox(ScrollBox b, float bottom)
        {
            GUI.EndGroup();
            if (Repaint) b.ContentH = bottom + b.Scroll;
            // The scroll bar appears only when the content is more than one unit taller than the
            // view.
            if (b.ContentH > b.View.height + 1f)
                ScrollBar(new Rect(b.View.xMax - 5f * _u, b.View.y + 6f * _u, 3f * _u, b.View.height - ChatShowSeconds * _u),
                    b.Scroll, b.ContentH, b.View.height);
        }

        /// <summary>
        /// Like FitLabel but wraps onto up to maxLines lines, and always draws with a shadow.
        /// </summary>
        private void WrappedLabel(Rect r, string text, GUIStyle s, int maxLines, float minScale = 0.72f)
        {
            if (string.IsNullOrEmpty(text) || r.width <= 1f) return;
            Fitted f = WrapWords(s, text, r.width, maxLines, minScale);
            int oldSize = s.fontSize;
            bool wrap = s.wordWrap;
            s.fontSize = f.Size;
            s.wordWrap = false;
            Shadowed(r, f.Text, s);
            s.fontSize = oldSize;
            s.wordWrap = wrap;
        }

        /// <summary>
        /// A furnace window is an oven structure whose inventory has exactly seven slots.
        /// </summary>
        private static bool IsFurnaceWindow(Structure st, Inventory inv)
        {
            return st != null && Crafting.IsOven(st.Kind) && inv != null && inv.Slots.Length == 7;
        }

        /// <summary>
        /// Lays out slots 0–2 as the input row, slot 3 (fuel) centred below them, and slots 4–6 as
        /// the output row. Returns the bottom of the output row.
        /// </summary>
        private float DrawFurnace(Structure oven, Inventory inv, int containerId, float x, float y, float w, float s, float g)
        {
            // The burning state comes from the oven's Open flag.
            bool burning = oven.Open;
            float now = Time.unscaledTime;

            if (_ovenId != containerId)
            {
                _ovenId = containerId;
                for (int i = 0; i < 7; i++) { _ovenLast[i] = inv.Slots[i]; _ovenPop[i] = -10f; }
                for (int i = 0; i < 3; i++) _ovenCook[i] = 0f;
                // When the window opens on an oven that is already burning, the log bar starts at
                // half of SecondsPerLog instead of empty.
                _ovenLog = burning ? Smelting.SecondsPerLog(oven.Kind) * 0.5f : 0f;
                _ovenFlies.Clear();
            }

            float midGap = g * 3.5f;
            float leftPane = 128f * _u;
            float boxesW = s * 3f + g * 2f;
            // The slot boxes are centred, but never start inside the label pane on the left.
            float ox = x + Mathf.Max(leftPane, (w - boxesW) / 2f);

            for (int i = 0; i < 3; i++) _ovenRects[i] = new Rect(ox + i * (s + g), y, s, s);
            _ovenRects[3] = new Rect(ox + s + g, y + s + midGap, s, s);
            for (int i = 0; i < 3; i++) _ovenRects[4 + i] = new Rect(ox + i * (s + g), y + (s + midGap) * 2f, s, s);

            // Called only for Repaint, which happens once per drawn frame, instead of for every
            // GUI event.
            if (Repaint) TrackFurnace(oven, inv, burning, now);

            GUI.Label(new Rect(x, y, leftPane - 8f * _u, s),
                "<b>Сырьё</b>\n<color=#8a8e94>руда, мясо</color>", _note);
            GUI.Label(new Rect(x, _ovenRects[3].y, leftPane - 8f * _u, s),
                "<b>Топливо</b>\n<color=#8a8e94>дерево</color>", _note);
            GUI.Label(new Rect(x, _ovenRects[4].y, leftPane - 8f * _u, s),
                "<b>Готово</b>\n<color=#8a8e94>и уголь</color>", _note);

            Color link = burning ? new Color(1f, 0.6f, FeedBump, 0.55f) : new Color(1f, 1f, 1f, 0.12f);
            // The outer columns get a line running from the input row down to the output row. The
            // middle column's line only spans the gap down to the fuel slot.
            for (int i = 0; i < 3; i++)
            {
                float cx = _ovenRects[i].center.x;
                if (i != 1) Round(new Rect(cx - 1.5f * _u, y + s + 4f * _u, 3f * _u, (s + midGap) * 2f - s - 8f * _u), link, 1.5f * _u);
                else Round(new Rect(cx - 1.5f * _u, y + s + 4f * _u, 3f * _u, midGap - 8f * _u), link, 1.5f * _u);
            }

            bool holding = _selectedSlot >= 0;
            Vector2 mouse = Event.current.mousePosition;
            for (int i = 0; i < 7; i++)
            {
                Rect rr = _ovenRects[i];
                ItemStack st = inv.Slots[i];
                // A slot counts as picked only when both the slot index and the container id
                // match.
                bool picked = _selectedSlot == i && _selectedContainer == containerId;
                bool near = rr.Contains(mouse);
                SlotLook look = picked ? SlotLook.Picked : (holding && near ? SlotLook.Near : SlotLook.Normal);
                float age = now - _ovenPop[i];
                Rect anim = rr;
                // k falls from 1 to 0 over 0.35 s, and sin(kπ) peaks halfway. At age 0.175, the
                // slot grows by 12% of its width, then shrinks back.
                if (age >= 0f && age < 0.35f)
                {
                    float k = 1f - age / 0.35f;
                    float grow = rr.width * 0.12f * Mathf.Sin(k * Mathf.PI);
                    anim = new Rect(rr.x - grow / 2f, rr.y - grow / 2f, rr.width + grow, rr.height + grow);
                }
                DrawSlot(anim, st, look);
                if (age >= 0f && age < 0.35f && Repaint)
                    Ring(anim, new Color(1f, 0.72f, 0.30f, 1f - age / 0.35f), Mathf.Max(2f, 3f * _u), 10f * _u);
                if (st.IsEmpty && Repaint)
                {
                    // Empty input slots and the fuel slot show a faint role label; output slots
                    // show nothing.
                    string role = Smelting.IsInput(i) ? "сырьё" : i == 3 ? "дерево" : "";
                    if (role != "")
                        GUI.Label(new Rect(rr.x, rr.yMax - s * 0.3f, s, s * 0.26f), "<color=#6a6e74>" + role + "</color>", _slotName);
                }

                bool isIn = Smelting.IsInput(i);
                if (isIn && burning && Smelting.CanCook(inv, i) && Repaint)
                {
                    float need = Smelting.CookSeconds(st.Item);
                    Rect pr = new Rect(rr.x + 7f * _u, rr.yMax - 9f * _u, rr.width - NearAngle * _u, Mathf.Max(3f, 5f * _u));
                    // When need is 0, the bar shows empty instead of dividing by zero.
                    ProgressBar(pr, need > 0 ? _ovenCook[i] / need : 0f, new Color(1f, 0.58f, ToastIn), new Color(0f, 0f, 0f, 0.6f));
                    float fs0 = s * 0.3f;
                    float k = Flicker(now, i);
                    DrawGlyph(new Rect(rr.xMax - fs0 - 3f * _u, rr.y + 3f * _u, fs0, fs0 * (FeedBonusFlash + 0.15f * k)),
                        Hud.Glyph.Flame, new Color(1f, 0.55f + 0.25f * k, 0.15f, 0.75f + 0.25f * k));
                }

                if (near && !st.IsEmpty) { _hoverContainer = containerId; _hoverSlot = i; _hoverRect = rr; _hoverStack = st; }
                // The invisible slot button handles a click only when the slot is empty or
                // InfoBadge returns false.
                if ((st.IsEmpty || !InfoBadge(rr, st.Item)) && GUI.Button(rr, GUIContent.none, GUIStyle.none))
                    { CloseCard(); ClickSlot(containerId, i, st); }
            }

            Rect fr = _ovenRects[3];
            float fs = s * FeedBonusFlash;
            Rect flame = new Rect(fr.xMax + g * 2f, fr.y + (s - fs) / 2f, fs * 0.8f, fs);
            if (Repaint)
            {
                if (burning)
                {
                    float k = Flicker(now, 7);
                    float f2 = Flicker(now * 1.3f, 11);
                    Round(new Rect(flame.x - fs * 0.15f, flame.y + fs * FeedBump, flame.width + fs * 0.3f, fs * FeedBonusFlash), new Color(1f, ToastFade, 0.1f, 0.1f + 0.08f * k), fs * ToastFade);
                    float fh = fs * (0.82f + ToastIn * k);
                    float fw = flame.width * (FeedBonusFlash + 0.1f * f2);
                    DrawGlyph(new Rect(flame.center.x - fw / 2f, flame.yMax - fh, fw, fh), Hud.Glyph.Flame, new Color(1f, 0.42f + FeedBump * f2, 0.08f, 0.95f));
                    float ih = fh * 0.55f;
                    float iw = fw * 0.5f;
                    DrawGlyph(new Rect(flame.center.x - iw / 2f + (f2 - 0.5f) * 2f * _u, flame.yMax - ih, iw, ih), Hud.Glyph.Flame, new Color(1f, 0.86f, ToastFade, FeedBonusFlash));
                    float f = Mathf.Clamp01(_ovenLog / Smelting.SecondsPerLog(oven.Kind));
                    ProgressBar(new Rect(fr.x + 7f * _u, fr.yMax - 9f * _u, fr.width - NearAngle * _u, Mathf.Max(3f, 5f * _u)), f, new Color(1f, 0.75f, 0.3f), new Color(0f, 0f, 0f, 0.6f));
                }
                else DrawGlyph(flame, Hud.Glyph.Flame, new Color(1f, 1f, 1f, 0.1f));

                // A "−1" rises about 0.4 of a slot over 0.8 s after the fuel drop time, fading out
                // through the alpha from Alpha.
                float drop = now - _ovenFuelDrop;
                if (drop >= 0f && drop < 0.8f)
                {
                    float k = drop / 0.8f;
                    GUI.Label(new Rect(fr.x, fr.y - k * s * 0.4f - 4f * _u, fr.width, 26f * _u),
                        "<color=#ffb060" + Alpha(1f - k) + "><b>−1</b></color>", _noteC);
                }
            }

            GUI.Label(new Rect(flame.xMax + g, fr.y, Mathf.Max(0f, x + w - flame.xMax - g), s), burning
                ? "<color=#ffa040>Горит</color>\n<color=#8a8e94>полено на " + Smelting.SecondsPerLog(oven.Kind).ToString("0") + " с → уголь</color>"
                : "<color=#9a9a9a>Не горит</color>", _note);

            // Goes backwards so that RemoveAt does not skip entries. Each flying item moves over
            // 0.4 s with smoothstep easing k²(3−2k), rising along a sine arc and shrinking
            // slightly mid-flight.
            if (Repaint)
                for (int i = _ovenFlies.Count - 1; i >= 0; i--)
                {
                    OvenFly fl = _ovenFlies[i];
                    float k = (now - fl.Start) / 0.4f;
                    if (k >= 1f) { _ovenFlies.RemoveAt(i); continue; }
                    float eased = k * k * (3f - 2f * k);
                    Vector2 at = Vector2.Lerp(fl.From.center, fl.To.center, eased) + Vector2.up * (-Mathf.Sin(k * Mathf.PI) * s * 0.35f);
                    float sz0 = s * (HoverCardDelay - 0.15f * Mathf.Sin(k * Mathf.PI));
                    Icons.Draw(new Rect(at.x - sz0 / 2f, at.y - sz0 / 2f, sz0, sz0), fl.Item, 1f - k * 0.3f);
                }

            return _ovenRects[4].yMax;
        }

        /// <summary>
        /// Turns an alpha into two hex digits for a rich-text colour; 0.5 gives 127, written "7f".
        /// Values outside 0–1 are clamped first.
        /// </summary>
        private static string Alpha(float a) { return ((int)(Mathf.Clamp01(a) * 255f)).ToString("x2"); }
    }
}
