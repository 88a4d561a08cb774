/*
 * Draws several HUD screens and widgets with Unity's immediate-mode GUI: a scrolling credits roll
 * over an animated backdrop, short banners and a steady privilege plaque at the top of the screen,
 * the cupboard window with storage, upkeep and its authorization list, and keypad state for coded
 * doors. The draw methods read Event.current and keep member fields between calls, such as the
 * roll offset, banner timing and keypad mode. UpdatePlaque turns changes in GameClient counters
 * into banners through Banner, and DrawPrivilegePlaque shows those banners ahead of its steady
 * states. Door lock events reach the keypad through OnDoorLock only after WatchDoorLocks has
 * subscribed to the current client instance.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using GaldaLix.Shared;

namespace GaldaLix.Client
{
    public sealed partial class Hud : MonoBehaviour
    {

        /// <summary>
        /// Draws the whole credits screen and handles its input in one pass. The backdrop comes
        /// first, then the scrolling lines, then the fixed logo on top of them, then the hint, the
        /// progress bar and the back button. The roll position _roll is in pixels and is kept
        /// within 0 to rollEnd.
        /// </summary>
        void DrawCredits()
        {
            Event e = Event.current;
            float now = Time.unscaledTime;
            float W = Screen.width, H = Screen.height;
            // Global fade-in over 0.6 s from _rollOpened. For example, 0.3 s after opening, fade
            // is 0.5, and every alpha below is multiplied by it.
            float fade = Mathf.Clamp01((now - _rollOpened) / 0.6f);
            Fill(new Rect(0, 0, W, H), new Color(0.028f, 0.032f, 0.04f));
            // The glow rectangles are sized from the longer screen side, so they cover the screen
            // in both portrait and landscape.
            float bigR = Mathf.Max(W, H);
            // огонь далеко напротив логотипа
            Glow(new Rect(W * (0.5f + 0.12f * Mathf.Sin(now * 0.11f)) - bigR * 0.8f, H * 1.05f - bigR * 0.55f, bigR * 1.6f, bigR * 1.1f),
                 new Color(Accent.r, Accent.g * 0.8f, Accent.b * 0.6f, 0.11f + 0.025f * Mathf.Sin(now * 0.37f)));
            // A second glow that drifts slowly. Its offset and size use ToastFade and
            // FeedBonusFlash as they stand.
            Glow(new Rect(W * (0.28f + 0.1f * Mathf.Sin(now * 0.07f + 2f)) - bigR * ToastFade, H * 0.3f - bigR * ToastFade, bigR * FeedBonusFlash, bigR * FeedBonusFlash),
                 new Color(0.35f, ToastFade, 0.6f, 0.05f));
            // Искры.
            if (Repaint)
            for (int i = 0; i < 46; i++)
            {
                // The index times a fractional constant, wrapped to [0,1), gives each of the 46
                // sparks its own phase and speed with no random state, so the pattern is the same
                // every frame.
                float ph = Mathf.Repeat(i * 0.6180339f, 1f);
                float speed = Mathf.Repeat(i * 0.7548776f + 0.31f, 1f);
                float period = 18f + NearAngle * speed;
                // t is the spark's position in its rise cycle. A larger speed makes the period
                // longer, so that spark rises more slowly.
                float t = Mathf.Repeat(now / period + ph, 1f);
                float x = W * Mathf.Repeat(speed * 1.7f + 0.03f * Mathf.Sin(now * 0.5f + i), 1f)
                        + 30f * _u * Mathf.Sin(t * 9f + i);
                // When t is 0 the spark is at 1.08·H, just below the screen. When t is 1 it is at
                // -0.08·H, just above it, so sparks enter and leave off-screen.
                float y = H * (1.08f - 1.16f * t);
                float sz = (TechMaxZoom + 3.2f * ph) * _u;
                // sin(t·π) is zero at both ends of the cycle, so a spark fades in and out instead
                // of popping. The last factor adds a flicker for each spark.
                float a = Mathf.Sin(t * Mathf.PI) * (0.25f + 0.35f * ph) * (0.75f + 0.25f * Mathf.Sin(now * 3f + i * 1.7f));
                Glow(new Rect(x - sz * 3f, y - sz * 3f, sz * 6f, sz * 6f), new Color(1f, 0.62f, 0.25f, a * 0.5f));
                Round(new Rect(x - sz * 0.5f, y - sz * 0.5f, sz, sz), new Color(1f, 0.8f, 0.5f, a), sz);
            }
            // Виньетка картинкой.
            if (Repaint)
            {
                // Scales the vignette by up to ±4% around the screen centre. The rect origin
                // W·(1−pulse)/2 keeps the enlarged texture centred.
                float pulse = 1f + 0.04f * Mathf.Sin(now * ToastFade);
                Color keep = GUI.color;
                GUI.color = new Color(1f, 1f, 1f, FeedBonusFlash);
                GUI.DrawTexture(new Rect(W * (1f - pulse) / 2f, H * (1f - pulse) / 2f, W * pulse, H * pulse),
                                Vignette, ScaleMode.StretchToFill, true);
                GUI.color = keep;
            }

            // The content column is at most 900·_u wide and never wider than the space between the
            // _left and _right margins minus 48·_u. cx then centres it within that space.
            float cw = Mathf.Min(900f * _u, W - _left - _right - 48f * _u);
            float cx = _left + (W - _left - _right - cw) / 2f;

            // Логотип под вырез: по высоте — не шире экрана минус поля.
            float logoH = Mathf.Clamp(H * 0.11f, 44f * _u, 96f * _u);
            // Width follows the logo's aspect. If that is wider than the column, the logo is
            // shrunk to fit the column and its height is recomputed, so the aspect is kept.
            float logoW = logoH * Branding.LogoAspect;
            if (logoW > cw) { logoW = cw; logoH = cw / Branding.LogoAspect; }
            float logoY = _top + NearAngle * _u;
            float rollTop = logoY + logoH + 10f * _u;
            float rollW = cw;
            // btnY is the lower edge of the roll viewport, above the button row. rollTop, just
            // under the logo, is the upper edge.
            float btnY = H - _bottom - 60f * _u - 26f * _u;
            float viewH = Mathf.Max(MiniRadiusMetres * _u, btnY - rollTop);
            // RollLayout must fill _rollLines, _rollY and _rollH before the lookups below.
            // Indexing the last line needs at least one line.
            RollLayout(rollW, viewH * ToastFade);
            float fadePx = Mathf.Min(110f * _u, viewH * 0.22f);
            int li = _rollLines.Count - 1;
            // When _roll equals rollEnd, line i is drawn at rollTop + viewH − rollEnd + _rollY[i].
            // For the last line this places its centre at rollTop + viewH/2, the middle of the
            // viewport.
            float rollEnd = viewH * 0.5f + _rollY[li] + _rollH[li] * 0.5f; // центр последней строки → середине
            // At _roll 0 the first line starts at the bottom edge of the viewport. rollStart lifts
            // it 12% of the view height into view.
            float rollStart = viewH * 0.12f;

            if (_rollSeek >= 0f)
            {
                // A pending seek is any non-negative _rollSeek. Zero jumps to rollStart. A
                // positive value is converted with RollSpeed·_u and capped at rollEnd. Setting -1
                // afterwards makes the seek happen only once, and the end timer restarts.
                _roll = _rollSeek > 0f ? Mathf.Min(rollEnd, rollStart + _rollSeek * RollSpeed * _u) : rollStart;
                _rollSeek = -1f;
                _rollEndTimer = 0f;
            }
            // The back button's slot. Presses inside it are excluded from roll dragging, so
            // clicking the button never starts a drag.
            Rect hintSlot = new Rect(_left + 24f * _u, H - _bottom - 60f * _u - NearAngle * _u,
                                     Mathf.Min(240f * _u, rollW * 0.4f), 60f * _u);
            float wheelStep = 34f * _u;
            if (e.type == EventType.ScrollWheel)
            {
                _roll += e.delta.y * wheelStep;
                // Every manual scroll pauses auto-scroll for 2 s through _rollManualUntil.
                _rollManualUntil = now + 2f;
                e.Use();
            }
            else if (e.type == EventType.MouseDown && !hintSlot.Contains(e.mousePosition))
            {
                // A press only arms dragging. The roll moves once the pointer has travelled more
                // than ChatShowSeconds·_u from _rollPressAt. Until then a press counts as holding
                // to speed up.
                _rollPress = true;
                _rollDragged = false;
                _rollPressAt = e.mousePosition;
            }
            else if (e.type == EventType.MouseDrag && _rollPress)
            {
                if (!_rollDragged)
                {
                    Vector2 d = e.mousePosition - _rollPressAt;
                    if (d.magnitude > ChatShowSeconds * _u) _rollDragged = true;
                }
                if (_rollDragged)
                {
                    // Subtracting the mouse delta makes the text follow the pointer: dragging up
                    // scrolls forward.
                    _roll -= e.delta.y;
                    _rollManualUntil = now + 2f;
                    e.Use();
                }
            }
            else if (e.type == EventType.MouseUp || e.rawType == EventType.MouseUp) _rollPress = false;
            if (e.type == EventType.KeyDown && (e.keyCode == KeyCode.UpArrow || e.keyCode == KeyCode.PageUp))
            {
                // PageUp and PageDown step 80% of the viewport, so a little of the previous view
                // stays visible. The arrow keys step one wheel notch.
                _roll -= e.keyCode == KeyCode.PageUp ? viewH * 0.8f : wheelStep;
                _rollManualUntil = now + 2f;
            }
            if (e.type == EventType.KeyDown && (e.keyCode == KeyCode.DownArrow || e.keyCode == KeyCode.PageDown))
            {
                _roll += e.keyCode == KeyCode.PageDown ? viewH * 0.8f : wheelStep;
                _rollManualUntil = now + 2f;
            }
            if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Home) { _roll = rollStart; _rollManualUntil = now + 2f; }
            if (Repaint)
            {
                // Polling the real input state on repaint clears a press whose release event never
                // arrived.
                if (!Input.GetMouseButton(0) && Input.touchCount == 0) _rollPress = false;
                // Held means a press that has not become a drag, or any key other than mouse
                // button 0 and the four scroll keys. While held, the roll scrolls 7× faster and
                // the end pause passes 3× faster.
                bool held = _rollPress && !_rollDragged
                         || Input.anyKey && !Input.GetMouseButton(0)
                            && !Input.GetKey(KeyCode.UpArrow) && !Input.GetKey(KeyCode.DownArrow)
                            && !Input.GetKey(KeyCode.PageUp) && !Input.GetKey(KeyCode.PageDown);
                // dt is capped at 0.1 s, so a stalled frame cannot jump the roll forward.
                float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
                if (now >= _rollManualUntil && !_rollDragged)
                {
                    if (_roll < rollEnd)
                    {
                        _roll = Mathf.Min(rollEnd, _roll + RollSpeed * _u * dt * (held ? 7f : 1f));
                        _rollEndTimer = 0f;
                    }
                    else
                    {
                        _rollEndTimer += dt * (held ? 3f : 1f);
                        // After 7 s at the end, the roll restarts from 0. Resetting _rollOpened
                        // also replays the 0.6 s fade-in.
                        if (_rollEndTimer > 7f) { _roll = 0f; _rollEndTimer = 0f; _rollOpened = now; } // круг замкнулся
                    }
                }
            }
            // The final clamp covers all the wheel, drag and key changes above, which are not
            // range-checked on their own.
            _roll = Mathf.Clamp(_roll, 0f, rollEnd);

            Color keepC = GUI.color;
            for (int i = 0; i < _rollLines.Count; i++)
            {
                Credits.Line ln = _rollLines[i];
                float screenY = rollTop + viewH - _roll + _rollY[i];
                float lineH = _rollH[i];
                // Lines wholly outside the rollTop to btnY viewport are skipped. Space lines only
                // take up layout height.
                if (screenY > btnY || screenY + lineH < rollTop) continue;
                if (ln.Kind == Credits.Kind.Space) continue;
                float mid = screenY + lineH * 0.5f;
                // Two linear ramps, each fadePx tall, at the top and bottom of the viewport,
                // multiplied together.
                float fadeIn = Mathf.Clamp01((mid - rollTop) / fadePx) * Mathf.Clamp01((btnY - mid) / fadePx);
                // Smoothstep 3x²−2x³ eases the ramp. For example, 0.25 becomes 0.156 and 0.5 stays
                // 0.5.
                fadeIn = fadeIn * fadeIn * (3f - 2f * fadeIn);
                fadeIn *= fade;
                if (ln.Kind == Credits.Kind.Logo)
                {
                    // тихое свечение за огромным логотипом
                    float dw = lineH * Branding.LogoAspect;
                    // A glow behind the in-roll logo. Its width is 1.5× the logo's drawn width and
                    // its alpha follows the line fade.
                    Glow(new Rect(cx + rollW / 2f - dw * 0.75f, screenY - lineH * 0.6f, dw * 1.5f, lineH * TechMaxZoom),
                         new Color(Accent.r, Accent.g * 0.75f, Accent.b * 0.5f, 0.14f * fadeIn));
                    GUI.color = new Color(1, 1, 1, fadeIn);
                    Branding.DrawLogo(new Rect(cx + (rollW - dw) / 2f, screenY, dw, lineH),
                        r => Shadowed(r, "RAIDLAND", _title, fadeIn));
                    GUI.color = keepC;
                    continue;
                }
                Rect cell = new Rect(cx, screenY, rollW, lineH);
                if (ln.Kind == Credits.Kind.Header)
                {
                    Shadowed(cell, ln.Text.ToUpperInvariant(), _rollHead, fadeIn);
                    // The underline under a header is RollSpeed·_u wide and centred on the column.
                    // Its thickness is at least 1.5 pixels.
                    float uw = RollSpeed * _u, dotH = Mathf.Max(1.5f, 2 * _u);
                    Round(new Rect(cx + (rollW - uw) / 2f, screenY + lineH + 9f * _u, uw, dotH),
                          new Color(Accent.r, Accent.g, Accent.b, HoverCardDelay * fadeIn), dotH);
                }
                else if (ln.Kind == Credits.Kind.Name)
                {
                    Shadowed(cell, ln.Text, _rollName, fadeIn);
                }
                else
                {
                    GUI.color = new Color(1, 1, 1, fadeIn);
                    // Kinds other than Logo, Header and Name use the plain style from RollStyle,
                    // tinted with the line's fade.
                    GUI.Label(cell, ln.Text, RollStyle(ln.Kind));
                    GUI.color = keepC;
                }
            }

            // The fixed logo is drawn after the lines, so it sits over any text scrolling under
            // it. The dark strip behind it keeps it readable.
            GUI.color = new Color(1, 1, 1, fade);
            // Логотип в вырез, последним: над прокруткой и ниже вырезов. Полоса за ним —
            // поверх текста ролла: на светлом горизонте пишущиеся титры не читались под ним.
            float stripH = logoH * 1.8f;
            Glow(new Rect(W / 2f - logoW * 0.8f, logoY - logoH * 0.4f, logoW * 1.6f, stripH),
                 new Color(0f, 0f, 0f, 0.55f));
            Branding.DrawLogo(new Rect((W - logoW) / 2f, logoY, logoW, logoH),
                              r => Shadowed(r, "RAIDLAND", _title, 1f));
            GUI.color = keepC;

            string rollHint = Settings.TouchMode
                ? "Удерживайте палец — быстрее  ·  листайте — прокрутка"
                : "Удерживайте клавишу или кнопку мыши — быстрее  ·  колесо, перетаскивание — прокрутка  ·  Esc — назад";
            // The hint starts 20·_u right of the back button and runs to the right margin. Max(0,
            // …) stops the width going negative on narrow screens.
            float hintX = hintSlot.xMax + 20f * _u;
            GUI.color = new Color(1, 1, 1, 0.75f * fade);
            GUI.Label(new Rect(hintX, hintSlot.y, Mathf.Max(0f, W - _right - 24f * _u - hintX), hintSlot.height), rollHint, _rollHint);
            GUI.color = keepC;

            float barW = rollW * 0.5f, barH = Mathf.Max(1f, 1.5f * _u), barY = btnY + 8f * _u;
            Round(new Rect(cx + (rollW - barW) / 2f, barY, barW, barH), new Color(1, 1, 1, 0.06f * fade), barH);
            // The filled share is _roll / rollEnd. Max(1, rollEnd) guards against dividing by zero
            // when the roll is shorter than one pixel.
            Round(new Rect(cx + (rollW - barW) / 2f, barY, barW * Mathf.Clamp01(_roll / Mathf.Max(1f, rollEnd)), barH),
                  new Color(Accent.r, Accent.g, Accent.b, 0.55f * fade), barH);
            // The back button or Esc closes the screen. Dropping _rollLines and the press flag
            // means no press or layout carries over to the next opening.
            if (Btn(hintSlot, "Назад", true) || (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape))
            {
                if (e.type == EventType.KeyDown) e.Use();
                _creditsOpen = false; _rollLines = null; _rollPress = false;
            }
        }


        /// <summary>
        /// Maps a plaque tone to its colour. Warn and Good have their own colours, and any other
        /// value falls back to PlaqueBad.
        /// </summary>
        static Color ToneCol(PlaqueTone t)
        {
            switch (t)
            {
                case PlaqueTone.Warn: return PlaqueWarn;
                case PlaqueTone.Good: return PlaqueGood;
                default: return PlaqueBad;
            }
        }

        /// <summary>
        /// Баннер на несколько секунд: тон, иконка и короткая надпись.
        /// </summary>
        void Banner(string text, PlaqueTone tone, Glyph glyph, float seconds = 4f)
        {
            // Shows a banner by storing its text, tone, glyph and end time. DrawPrivilegePlaque
            // reads these fields each frame.
            float now = Time.unscaledTime;
            // Если баннер уже открыт — анимацию въезда не начинаем заново (остаётся неизменной).
            if (now >= _bannerUntil)
                _bannerStart = now;
            _bannerText = text; _bannerTone = tone; _bannerGlyph = glyph; _bannerUntil = now + seconds;
        }

        /// <summary>
        /// Что ты в своём здании, что здание не твоё, что право кончается.
        /// Срабатывает только на смене — при простое слово не мигает.
        /// </summary>
        void UpdatePlaque(GameClient client)
        {
            // The first call only records the current counters and zone as a baseline. Counts that
            // were already there at start-up therefore raise no banner.
            if (!_plaqueInit)
            {
                _plaqueInit = true;
                _seenPlaced = client.CupboardPlacedCount; _seenBlocked = client.BuildBlockedCount;
                _lastZone = client.PrivilegeZone;
                return;
            }
            // Only one banner per call, in this priority: cupboard placed, then building blocked,
            // then entering zone 1 from another zone.
            if (client.CupboardPlacedCount != _seenPlaced)
            {
                _seenPlaced = client.CupboardPlacedCount;
                Banner("Шкаф установлен: вы авторизованы", PlaqueTone.Good, Glyph.Lock, 5f);
            }
            else if (client.BuildBlockedCount != _seenBlocked)
            {
                _seenBlocked = client.BuildBlockedCount;
                Banner("Строительство запрещено", PlaqueTone.Bad, Glyph.NoBuild, 3f);
            }
            else if (client.PrivilegeZone != _lastZone && client.PrivilegeZone == 1)
            {
                double left = client.ZoneProtectedSeconds;
                // A negative time is handled separately and gets the plain zone banner. Zero means
                // no time left. A positive time is shown formatted.
                if (left < 0)
                    Banner("Зона вашего шкафа", PlaqueTone.Good, Glyph.House, 4f);
                else if (left <= 0)
                    Banner("Не защищено: положите ресурсы в шкаф", PlaqueTone.Warn, Glyph.Crack, 4f);
                else
                    Banner("Защищено " + Upkeep.FormatTime(left, false), PlaqueTone.Good, Glyph.House, 4f);
            }
            // Blocked count and zone are resynced every call, even when a higher-priority banner
            // won. A change hidden that way therefore does not raise a late banner on the next
            // call.
            _seenBlocked = client.BuildBlockedCount; _lastZone = client.PrivilegeZone;
        }

        /// <summary>
        /// Shows one plaque at the top, chosen in priority order: an active banner, then building
        /// decay, then blocked building in build mode, then the protection time of zone 1. Nothing
        /// is drawn while the player is in a vehicle.
        /// </summary>
        void DrawPrivilegePlaque(float cx)
        {
            GameClient client = _root.Client;
            if (client.InVehicle) return;
            float now = Time.unscaledTime;
            float y = _top + 8f * _u;
            if (now < _bannerUntil)
            {
                // Fade is the smaller of a 0.35 s ramp in and a 0.35 s ramp out. The offset slides
                // the banner down from 10·_u above. For example, 0.1 s after start, fade is about
                // 0.29 and the offset is about −7.1·_u.
                float fade = Mathf.Clamp01(Mathf.Min((now - _bannerStart) / 0.35f, (_bannerUntil - now) / 0.35f));
                float dy = (1f - Mathf.Clamp01((now - _bannerStart) / 0.35f)) * -10f * _u;
                Plaque(cx, y + dy, _bannerText, ToneCol(_bannerTone), _bannerGlyph, 36f * _u, fade, true);
                return;
            }
            if (client.DecayNear)
            {
                Plaque(cx, y, "Здание гниёт", PlaqueWarn, Glyph.Crack, 30f * _u, 1f, true);
                return;
            }
            if (_root.BuildMode && client.PrivilegeZone == 2)
            {
                Plaque(cx, y, "Строительство запрещено", PlaqueBad, Glyph.NoBuild, 30f * _u, 1f, true);
                return;
            }
            if (client.PrivilegeZone == 1)
            {
                double left = client.ZoneProtectedSeconds;
                // Green when time is unlimited (negative) or above 21600 s, which is six hours.
                // Amber when some time is left. Red at zero.
                Color c = left < 0 || left > 21600d ? PlaqueGood : left > 0 ? PlaqueWarn : PlaqueBad;
                string text = left < 0 ? "∞" : Upkeep.FormatTime(left, true);
                Plaque(cx, y, text, c, Glyph.Lock, 30f * _u, 1f, false);
            }
        }

        /// <summary>
        /// Draws a pill of height h. Its width is one h-wide square for the glyph, plus the
        /// measured text, plus 22·_u of padding. It is centred on cx.
        /// </summary>
        void Plaque(float cx, float y, string text, Color col, Glyph glyph, float h, float alpha, bool filled)
        {
            Color keep = GUI.color;
            GUI.color = new Color(1, 1, 1, alpha);
            float tw = TextW(_badge, text);
            float round = h;
            float pw = round + tw + 22f * _u;
            Rect cell = new Rect(cx - pw / 2f, y, pw, h);
            // тень
            Round(new Rect(cell.x - 1 * _u, cell.y + 2 * _u, cell.width + 2 * _u, cell.height),
                  new Color(0, 0, 0, 0.28f * alpha), h / 2f);
            // A filled plaque is tinted entirely with col. An outlined one has a dark body, only
            // the glyph square tinted, and a ring in col.
            if (filled)
            {
                Round(cell, new Color(col.r, col.g, col.b, col.a * alpha), h / 2f);
                Ring(cell, new Color(1, 1, 1, 0.22f * alpha), Mathf.Max(1f, 1.2f * _u), h / 2f);
            }
            else
            {
                Round(cell, new Color(0.05f, 0.06f, 0.07f, 0.72f * alpha), h / 2f);
                Round(new Rect(cell.x, cell.y, round, h), new Color(col.r, col.g, col.b, col.a * alpha), h / 2f);
                Ring(cell, new Color(col.r, col.g, col.b, 0.55f * alpha), Mathf.Max(1f, 1.2f * _u), h / 2f);
            }
            float inset = h * FeedBump;
            DrawGlyph(new Rect(cell.x + inset, cell.y + inset, round - inset * 2, h - inset * 2), glyph,
                      new Color(1, 1, 1, 0.95f * alpha));
            // _badge is a shared style. Its alignment is switched for this label and then
            // restored. Its text colour is left white.
            TextAnchor keepA = _badge.alignment; _badge.alignment = TextAnchor.MiddleLeft;
            _badge.normal.textColor = Color.white;
            GUI.Label(new Rect(cell.x + round + 6f * _u, cell.y, tw + ChatShowSeconds * _u, h), text, _badge);
            _badge.alignment = keepA;
            GUI.color = keep;
        }

        // Глиф: форма задана знаковым расстоянием (d<0 внутри), штрих — через |d| минус радиус.
        static float CupboardGlyphDistance(Glyph g, float x, float y)
        {
            switch (g)
            {
                case Glyph.Lock:
                {
                    // тело — боксом, скоба — дуга
                    float body = BoxD(x, y, 0, -0.28f, 0.62f, 0.5f, 0.12f);
                    float shackle = Mathf.Abs(Circle(x, y, 0, 0.3f, 0.38f)) - 0.11f;
                    // Max with −(y − FeedBump) cuts the shackle ring below that height, so only
                    // its upper arc stays above the body.
                    shackle = Mathf.Max(shackle, -(y - FeedBump)); // низ дуги уходит в тело
                    float keyHole = Mathf.Min(Circle(x, y, 0, -0.18f, 0.12f), BoxD(x, y, 0, -0.38f, 0.05f, ToastIn, 0.03f));
                    return Mathf.Max(Mathf.Min(body, shackle), -keyHole);
                }
                case Glyph.House:
                {
                    float baseBox = BoxD(x, y, 0, -0.38f, 0.6f, 0.46f, 0.06f);
                    float ax = Mathf.Abs(x);
                    // The roof is a triangle built from the intersection of two slanted edges
                    // mirrored by |x|, a floor at y = 0.02 and side limits at |x| = 0.92.
                    float roof = Mathf.Max(Mathf.Max(ax * 0.82f + y - 0.82f, -(y - 0.02f)), ax - 0.92f);
                    float door = BoxD(x, y, 0, -0.56f, 0.17f, 0.3f, 0.04f);
                    return Mathf.Max(Mathf.Min(baseBox, roof), -door);
                }
                case Glyph.Crack:
                {
                    // квадратный фон с вырезанной молнией
                    float box = BoxD(x, y, 0, 0, 0.78f, 0.78f, 0.12f);
                    float inside = Mathf.Min(Mathf.Min(Capsule(x, y, -0.1f, 0.85f, 0.14f, 0.32f, 0.09f),
                                                       Capsule(x, y, 0.14f, 0.32f, -0.16f, -0.18f, 0.09f)),
                                             Capsule(x, y, -0.16f, -0.18f, 0.1f, -0.85f, 0.09f));
                    return Mathf.Max(box, -inside);
                }
                case Glyph.NoBuild:
                {
                    float ring = Mathf.Abs(Circle(x, y, 0, 0, 0.82f)) - 0.1f;
                    float slash = Capsule(x, y, -0.58f, 0.58f, 0.58f, -0.58f, 0.1f);
                    float nub = BoxD(x, y, -0.05f, 0.3f, 0.36f, 0.15f, 0.04f);
                    float mark = Capsule(x, y, -0.05f, FeedBump, -0.05f, -0.5f, 0.07f);
                    return Mathf.Min(Mathf.Min(ring, slash), Mathf.Min(nub, mark));
                }
                default: return 1f;
            }
        }

        /// <summary>
        /// Null-safe check that a structure is a cupboard.
        /// </summary>
        static bool IsCupboardWindow(Structure st)
        {
            return st != null && st.Kind == StructureKind.Cupboard;
        }


        // Окно шкафа: хранение, содержание в сутки и список авторизованных.
        float DrawCupboard(Structure cup, Inventory inv, int containerId, float x, float y, float w, float bottom, float s, float g)
        {
            GameClient client = _root.Client;
            // Cupboard details are used only when the client's cupboard id matches this container.
            // Otherwise info is null and the rows show placeholders.
            GameClient.CupboardInfo info = client.Cupboard != null && client.Cupboard.Id == containerId ? client.Cupboard : null;
            double left = info != null ? client.CupboardProtectedNow(info) : -1;
            bool noBase = info == null || info.Pieces == 0;
            // Строка о защите.
            string protectedText = info == null ? "<color=#a8acb0>…</color>"
                : noBase ? "<color=#a8acb0>Рядом нет построек — содержать нечего</color>"
                : left <= 0 ? "<color=#ff7a60><b>Не защищено</b></color>  <color=#a8acb0>постройки гниют</color>"
                : "Защищено <b><color=" + (left > 21600d ? "#9be07a" : "#ffb04a") + ">" + Upkeep.FormatTime(left, false) + "</color></b>";
            float stripIcon = 34f * _u;
            DrawGlyph(new Rect(x, y + 3 * _u, stripIcon - 6 * _u, stripIcon - 6 * _u),
                      noBase || left > 0 ? Glyph.Lock : Glyph.Crack,
                      noBase ? MutedCol : left > 21600d ? GoodCol : left > 0 ? Accent : BadCol);
            GUI.Label(new Rect(x + stripIcon + 2f * _u, y, w - stripIcon, stripIcon), protectedText, _label);
            y += stripIcon + 6 * _u;
            // Number of columns that fit, counting a gap after each slot, clamped to 3–6. For
            // example, w 400, s 60 and g 8 give 408/68 = 6 columns, and 24 slots then need 4 rows.
            int cup_fit = Mathf.Clamp(Mathf.FloorToInt((w + g) / (s + g)), 3, 6);
            DrawGrid(inv, containerId, x, y, s, g, cup_fit);
            int cup_rows = Mathf.CeilToInt(inv.Slots.Length / (float)cup_fit);
            y += (s + g) * cup_rows + 4 * _u;

            // Содержание: спрос в сутки по каждому ресурсу.
            float pillH = 34 * _u;
            GUI.Label(new Rect(x, y, w, 26 * _u), "<b>Содержание в сутки</b>"
                + (info != null && info.Pieces > 0
                   ? "  <color=#8a8e94>" + info.Pieces + " " + Plural(info.Pieces, "постройка", "постройки", "построек") + "</color>" : ""), _note);
            y += 28 * _u;
            float px = x;
            bool any = false;
            for (int r = 0; r < Upkeep.Resources.Length; r++)
            {
                // Resources with no daily demand get no pill. If none are shown, any stays false
                // and a dash is drawn instead.
                if (info == null || info.Daily[r] <= 0) continue;
                any = true;
                ItemId res = Upkeep.Resources[r];
                int held = inv.CountOf(res);
                string digits = CountText(info.Daily[r]);
                float pw = pillH + TextW(_badge, digits) + NearAngle * _u;
                // A pill that would pass the right edge wraps to a new row at the left.
                if (px + pw > x + w) { px = x; y += pillH + 6 * _u; }
                Rect pill = new Rect(px, y, pw, pillH);
                // Green when the stock covers a day's demand, amber when there is some, red when
                // there is none.
                bool enough = held >= info.Daily[r];
                Round(pill, enough ? new Color(0.1f, FeedBump, 0.1f, HoverCardDelay)
                            : held > 0 ? new Color(0.28f, 0.17f, 0.05f, 0.75f)
                            : new Color(0.25f, 0.08f, 0.06f, 0.75f), 8 * _u);
                Icons.Draw(new Rect(pill.x + 2 * _u, pill.y + 2 * _u, pillH - 4 * _u, pillH - 4 * _u), res, 1f);
                _badge.normal.textColor = enough ? new Color(0.75f, 1f, 0.65f) : held > 0 ? new Color(1f, 0.8f, 0.5f) : new Color(1f, 0.6f, 0.52f);
                TextAnchor pillAlign = _badge.alignment; _badge.alignment = TextAnchor.MiddleLeft;
                GUI.Label(new Rect(pill.x + pillH, pill.y, pw - pillH, pillH), digits, _badge);
                _badge.alignment = pillAlign; _badge.normal.textColor = Color.white;
                px += pw + 6 * _u;
            }
            if (!any) GUI.Label(new Rect(x, y, w, pillH), "<color=#8a8e94>—</color>", _note);
            y += pillH + 6 * _u;
            GUI.Label(new Rect(x, y, w, 24 * _u), "<color=#8a8e94>Дерево, камень, металлолом и сталь — по материалам построек в радиусе " + 30 + " м</color>", _note);
            y += 30 * _u;

            bool authed = info != null && info.Authorized;
            float btnH = 54 * _u, btnW = Mathf.Min((w - 10 * _u) / 2f, 260 * _u);
            // The buttons sit at the bottom of the window. They move lower only when the content
            // above would overlap them.
            float btnTop = Mathf.Max(y, bottom - btnH);
            float ly = y, ey = btnTop - 8 * _u;
            int count = info != null ? info.Authed.Count : 0;
            GUI.Label(new Rect(x, ly, w, 26 * _u), "<b>Авторизованы</b>  <color=#8a8e94>" + count + "</color>", _note);
            ly += 28 * _u;
            float rowH = 26 * _u;
            if (info != null)
            {
                int rows = 0;
                foreach (KeyValuePair<int, string> who in info.Authed)
                {
                    // The list stops before a row would enter the 8·_u gap above the buttons, and
                    // shows how many entries are left out instead.
                    if (ly + rowH > ey)
                    {
                        GUI.Label(new Rect(x, ly - 4 * _u, w, rowH), "<color=#8a8e94>и ещё " + (count - rows) + "</color>", _note);
                        break;
                    }
                    bool me = who.Key == client.MyId;
                    Round(new Rect(x, ly + 3 * _u, 8 * _u, 8 * _u), me ? GoodCol : MutedCol, 4 * _u);
                    GUI.Label(new Rect(x + 16 * _u, ly - 6 * _u, w - 16 * _u, rowH),
                        me ? "<b>" + who.Value + "</b> <color=#8a8e94>(вы)</color>" : who.Value, _note);
                    // The check uses a full rowH but rows advance by only 0.8·rowH, which keeps
                    // the list tight.
                    ly += rowH * 0.8f;
                    rows++;
                }
                if (count == 0 && ly + rowH <= ey)
                    GUI.Label(new Rect(x, ly - 4 * _u, w, rowH), "<color=#8a8e94>Список пуст — строить здесь может любой</color>", _note);
            }

            if (info != null)
            {
                if (!authed)
                {
                    if (Btn(new Rect(x, btnTop, btnW, btnH), "Авторизоваться", true, false, null, new Color(0.22f, ToastFade, FeedBump, 0.95f)))
                        client.SendCupboardOp(containerId, CupboardOp.Authorize);
                }
                else
                {
                    if (Btn(new Rect(x, btnTop, btnW, btnH), "Выйти из списка"))
                        client.SendCupboardOp(containerId, CupboardOp.Deauthorize);
                }
                // Clearing is enabled only when the list has entries. Every button only sends a
                // request. The list changes when the server's update arrives in client.Cupboard.
                if (Btn(new Rect(x + btnW + 10 * _u, btnTop, btnW, btnH), "Очистить список", count > 0, false, null, new Color(ToastFade, 0.16f, 0.12f, 0.95f)))
                    client.SendCupboardOp(containerId, CupboardOp.ClearList);
            }
            return btnTop + btnH;
        }

        /// <summary>
        /// Russian plural form. Examples: 1 and 21 take one, 2–4 and 22 take few, and 5, 11–14 and
        /// 111 take many.
        /// </summary>
        static string Plural(int n, string one, string few, string many)
        {
            int mod10 = n % 10, mod100 = n % 100;
            if (mod10 == 1 && mod100 != 11) return one;
            if (mod10 >= 2 && mod10 <= 4 && (mod100 < 12 || mod100 > 14)) return few;
            return many;
        }

        public bool KeypadOpen { get { return _kpMode != KeypadMode.None; } }
        public int KeypadDoor { get { return _kpDoor; } }
        /// <summary>Удерживается ли «Разблокировать» на открытой панели ввода кода.</summary>
        public bool KeypadHoldHeld
        {
            get
            {
                return _kpMode == KeypadMode.Enter
                    && (_kpMouseHeld || (!Settings.TouchMode && Input.GetKey(KeyCode.E)));
            }
        }

        public bool UseHeld { get { return _use != null && _use.Held; } }
        public bool LockHeld { get { return _lockBtn != null && _lockBtn.Held; } }

        /// <summary>
        /// Opening the same mode for the same door again does nothing, which keeps the digits
        /// already typed. Any other call resets digits and flags and sets the prompt for that mode.
        /// </summary>
        public void OpenKeypad(int door, KeypadMode mode)
        {
            if (_kpMode == mode && _kpDoor == door) return;
            _kpMode = mode;
            _kpDoor = door;
            _kpDigits = "";
            _kpMouseHeld = false;
            _kpMsgBad = false;
            _kpMsg = mode == KeypadMode.Set ? "Задайте код из 4 цифр или закройте — дверь останется без кода"
                   : mode == KeypadMode.Manage ? "Новый код из 4 цифр или «Убрать код»"
                   : "Введите код и удерживайте «Разблокировать»";
        }

        public void CloseKeypad()
        {
            // The door hold is released only for the Enter panel, the one that has a hold to
            // release.
            if (_kpMode == KeypadMode.Enter) _root.DoorHoldRelease();
            _kpMode = KeypadMode.None;
            _kpDoor = 0;
            _kpDigits = "";
            _kpMouseHeld = false;
        }

        /// <summary>
        /// Subscribes OnDoorLock to the current client whenever the instance changes, and
        /// unsubscribes from the previous one first. The panel is closed by setting the mode
        /// directly, without CloseKeypad.
        /// </summary>
        void WatchDoorLocks()
        {
            GameClient client = _root.Client;
            if (ReferenceEquals(_kpClient, client)) return;
            if (_kpClient != null) _kpClient.DoorLock -= OnDoorLock;
            _kpClient = client;
            if (client != null) client.DoorLock += OnDoorLock;
            _kpMode = KeypadMode.None; // цифры другого уровня не годятся
        }

        /// <summary>
        /// A positive lockout sets the lockout end time. Zero clears it only for the door shown in
        /// the panel. Flag 2 opens Set, flag 32 closes the panel for that same door, and flag 4
        /// opens Enter. Flag 8 together with 4 shows a wrong-code message.
        /// </summary>
        void OnDoorLock(int door, byte flags, float lockout)
        {
            if (lockout > 0f)
                _kpLockoutUntil = Time.unscaledTime + lockout;
            else if (door == _kpDoor)
                _kpLockoutUntil = 0f;
            if ((flags & 2) != 0)
                OpenKeypad(door, KeypadMode.Set);
            else if ((flags & 32) != 0 && _kpDoor == door)
                CloseKeypad(); // код сняли — панель больше не к чему
            else if ((flags & 4) != 0)
            {
                OpenKeypad(door, KeypadMode.Enter);
                // This runs even when OpenKeypad returned early for the same door, so a failed
                // attempt always clears the digits.
                if ((flags & 8) != 0) { _kpMsg = "Неверный код"; _kpMsgBad = true; _kpDigits = ""; }
            }
        }

        void KeypadDigit(int d)
        {
            // Digits are stored only up to four. The press is still forwarded to the view, and the
            // sound plays on every press.
            if (_kpDigits.Length < 4) _kpDigits += (char)('0' + d);
            _root.View?.KeypadPress(_kpDoor, d);
            GameAudio.Keypad(0);
        }

        /// <summary>
        /// Returns −1 unless exactly four digits are entered. Leading zeros are lost in the number,
        /// so "0042" becomes 42.
        /// </summary>
        int KeypadCode { get { return _kpDigits.Length != 4 ? -1 : int.Parse(_kpDigits); } }
    }
}
