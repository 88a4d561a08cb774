/*
 * Draws the game's screens with Unity's immediate-mode GUI: the main menu, the death screen, the
 * pause menu, the in-game HUD and the admin panel, plus the small widgets they share. Each Draw
 * method runs on every GUI pass, so it lays out and paints its rects and handles clicks in the
 * same call. Layout moves a running vertical cursor (cy or y) down the screen, and every size is
 * scaled by the shared factor _u and kept inside the inset fields _left, _right, _top and _bottom.
 * A click changes state on _root or calls a method on the client straight away. Paint order sets
 * the layering, because whatever is drawn later covers what was drawn earlier. A few fields cache
 * work between passes: the clock text with its key, the cost-chip width buffer and the slider
 * styles.
 */
using System.Collections.Generic;
using GaldaLix.Shared;
using UnityEngine;

namespace GaldaLix.Client
{
    /// <summary>
    /// All of the game's UI, drawn straight onto the screen: the main menu, the
    /// death screen, the in-game HUD, the paused menu and the admin panel. No
    /// Canvas at all.
    /// </summary>
    public sealed partial class Hud : MonoBehaviour
    {
        /// <summary>
        /// Lays the menu out as one centred column, or, when the usable width is wide enough, puts
        /// the logo in the left half and the form in the right half.
        /// </summary>
        private void DrawMenu()
        {
            Backdrop(new Color(0.06f, 0.07f, 0.08f));

            // Caps the form at 620 scaled units, but shrinks it to fit inside the horizontal
            // insets on narrow screens.
            float width = Mathf.Min(620f * _u, Screen.width - _left - _right - TabH * _u);
            float x = (Screen.width - width) / 2f;

            float cy = _top + TabH * _u;
            float half = (Screen.width - _left - _right) * 0.5f;

            // For example, with _u = 1, a 1920-pixel-wide screen and no insets, half is 960, which
            // is more than 560, so the split layout is used. Width stays min(620, 912) = 620 and x
            // becomes 960 + (960 − 620) / 2 = 1130.
            bool doubleOverlay = half > 560f * _u;
            if (doubleOverlay)
            {
                width = Mathf.Min(width, half - 48f * _u);
                x = _left + half + (half - width) / 2f;
                float titleW = Mathf.Min(half - 80f * _u, 640f * _u);
                // Derives the logo height from Branding.LogoAspect so the logo is not stretched,
                // and centres it vertically in the left half.
                float titleH = titleW / Branding.LogoAspect;
                Branding.DrawLogo(new Rect(_left + (half - titleW) / 2f, (Screen.height - titleH) / 2f, titleW, titleH), r => Shadowed(r, "RAIDLAND", _title));
                // The logo is no longer above the form, so the form starts near the top.
                cy = _top + 30f * _u;
            }
            else
            {
                Branding.DrawLogo(new Rect(x, cy, width, 90f * _u), r => Shadowed(r, "RAIDLAND", _title));
                cy += 100f * _u;
            }

            // The extra tile, drawn last, is for typing a custom address.
            int serverCount = ServerList.Known.Length + 1; // + "Свой адрес…"
            int serverColumns = Mathf.Min(3, serverCount);
            // Rounds the division up so a partly filled row still counts. For example, 4 tiles in
            // 3 columns need 2 rows. With 1 known server there are 2 tiles, 2 columns and 1 row.
            int serverRows = (serverCount + serverColumns - 1) / serverColumns;
            float serverHeight = 60f * _u;
            float serverGap = 8f * _u;

            // The panel is a fixed 500 scaled units tall, plus room for each row of server tiles.
            Rect panel = new Rect(
                x - 24f * _u,
                cy,
                width + 48f * _u,
                500f * _u + serverRows * (serverHeight + serverGap));
            Panel(panel);

            cy += 22f * _u;

            GUI.Label(new Rect(x, cy, width, 32f * _u), "<color=#a8acb0>Имя</color>", _label);
            cy += 34f * _u;
            // Edits _root.PlayerName in place through ref.
            TextField(new Rect(x, cy, width, 64f * _u), ref _root.PlayerName, 16);
            cy += 80f * _u;

            GUI.Label(new Rect(x, cy, width, 32f * _u), "<color=#a8acb0>Сервер</color>", _label);
            cy += 34f * _u;
            // A non-null client means a connection already exists or is being made. Every button
            // below is then disabled, and the Play button shows the connecting label.
            bool busy = _root.Client != null;
            float tileW = (width - serverGap * (serverColumns - 1)) / serverColumns;
            for (int i = 0; i < serverCount; i++)
            {
                // i % serverColumns gives the column and i / serverColumns gives the row. For
                // example, i = 4 with 3 columns is column 1, row 1.
                Rect tile = new Rect(x + (i % serverColumns) * (tileW + serverGap), cy + (i / serverColumns) * (serverHeight + serverGap), tileW, serverHeight);
                string label = i < ServerList.Known.Length ? ServerList.Known[i].Name : "Свой адрес…";
                bool chosen = ServerList.Selected == i;
                if (Btn(tile, label, !busy, chosen, _btnSmall))
                {
                    // Also copies the resolved address into _root.Address, so the address follows
                    // the tile that was clicked.
                    ServerList.Selected = i;
                    _root.Address = ServerList.Address;
                }
            }
            cy += serverRows * (serverHeight + serverGap);

            if (ServerList.IsCustom)
            {
                // The typed text is copied into _root.Address on every pass, so the address keeps
                // up with each keystroke.
                TextField(new Rect(x, cy, width, 64f * _u), ref ServerList.Custom, 80);
                _root.Address = ServerList.Custom;
            }
            else
            {
                // For a known server the address is only shown, not editable.
                GUI.Label(new Rect(x, cy, width, 64f * _u), ServerList.Address, _center);
            }
            cy += 86f * _u;

            // Play is enabled and highlighted only while no client exists.
            if (Btn(new Rect(x, cy, width, 84f * _u), busy ? "Подключение…" : "Играть", !busy, !busy))
                _root.Connect();
            cy += 96f * _u;

            // The two lower buttons split the width equally, with the same gap as the server tiles
            // between them.
            float halfW = (width - serverGap) / 2f;
            if (Btn(new Rect(x, cy, halfW, 64f * _u), "Редактор рук", !busy, false))
                HandPoseEditor.Open(ItemId.Pistol);
            if (Btn(new Rect(x + halfW + serverGap, cy, halfW, 64f * _u), "Титры", !busy, false))
                OpenCredits(true);
            cy += 76f * _u;

            string status = _root.MenuMessage;
            // Puts the status line at the cursor, but never lower than 10 scaled units under the
            // panel's bottom edge.
            GUI.Label(new Rect(x, Mathf.Min(cy, panel.yMax + 10f * _u), width, 60f * _u), status, _center);
        }

        // ------------------------------------------------------------ death --

        private void DrawDeath()
        {
            // A red-tinted backdrop that lets the scene show through.
            Backdrop(new Color(0.16f, 0.02f, 0.02f, 0.84f));
            GameClient client = _root.Client;
            float width = Mathf.Min(560f * _u, Screen.width - TabH * _u);
            float x = (Screen.width - width) / 2f;
            float cy = Screen.height * ToastIn;

            // Falls back to a generic "you died" title when the client's DeathMessage is empty.
            Shadowed(new Rect(x, cy, width, 70f * _u),
                client.DeathMessage != "" ? client.DeathMessage : "Вы погибли", _deathTitle);
            cy += 86f * _u;

            Rect dpanel = new Rect(x - 20f * _u, cy, width + TabH * _u, 330f * _u);
            Panel(dpanel);

            Icons.Icon grave = Icons.Structure(StructureKind.Grave);
            float tile = 70f * _u;
            // The note about belongings left under the grave is drawn only when the grave icon
            // itself was drawn.
            if (Icons.Draw(new Rect(x, cy + 14f * _u, tile, tile), grave))
                GUI.Label(new Rect(x + tile + 12f * _u, cy + 14f * _u, width - tile - 12f * _u, tile),
                    "Вещи остались под надгробием на месте гибели — успейте вернуться за ними.",
                    _richSmall);
            cy += tile + 32f * _u;

            // SendRespawn(false) respawns on the shore. The sleeping-bag button below passes true,
            // and it is disabled and relabelled while client.BagAvailable is false.
            if (Btn(new Rect(x, cy, width, 84f * _u), "Возродиться на берегу", true, true))
                client.SendRespawn(false);
            cy += 96f * _u;
            if (Btn(new Rect(x, cy, width, 84f * _u), client.BagAvailable ? "Возродиться в спальнике" : "Спальника нет", client.BagAvailable, false))
                client.SendRespawn(true);
            cy += 110f * _u;

            // The toast line is shown only when there is a toast.
            if (_root.CurrentToast != "")
                GUI.Label(new Rect(x, cy, width, 50f * _u), _root.CurrentToast, _center);
        }

        // --------------------------------------------------------- controls --

        /// <summary>
        /// A horizontal slider: a UI Slider is a scene component and there is
        /// no Canvas, so this draws an accent-coloured bar with a round white
        /// thumb, in the same language as Btn. The styles only size the
        /// draggable area; the visuals are drawn separately.
        /// </summary>
        private float Slider(Rect r, float value, float min, float max)
        {
            // Rebuilds the styles on first use and again whenever the rounded height for the
            // current _u changes, so a change of scale also resizes the draggable area.
            if (_sliderStyle == null || _sliderStyle.fixedHeight != Mathf.Round(36f * _u))
            {
                _sliderStyle = new GUIStyle(GUIStyle.none) { fixedHeight = Mathf.Round(36f * _u) };
                _thumbStyle = new GUIStyle(GUIStyle.none)
                { fixedHeight = Mathf.Round(36f * _u), fixedWidth = Mathf.Round(36f * _u) };
            }
            // InverseLerp clamps the result to 0..1. For example, a value of 25 in 0..100 gives k
            // = 0.25, which puts the thumb's left edge a quarter of (r.width − knob) in from the
            // left.
            float k = Mathf.InverseLerp(min, max, value);
            Rect track = new Rect(r.x, r.center.y - 4f * _u,
                                  r.width, 8f * _u);
            ProgressBar(track, k, Accent);
            float knob = 30f * _u;
            Round(new Rect(r.x + (r.width - knob) * k, r.center.y - knob / 2f, knob, knob), Color.white, knob / 2f);
            // The invisible styles take the input while the bar and thumb are painted above. The
            // caller has to store the returned value, or the drag is lost.
            return GUI.HorizontalSlider(r, value, min, max, _sliderStyle, _thumbStyle);
        }

        // ------------------------------------------------------------ pause ---

        /// <summary>
        /// The pause menu — same panel as the death and main menus, so the
        /// build looks like one thing and not a debug window.
        /// </summary>
        private void DrawPause()
        {
            Backdrop(new Color(0.03f, 0.04f, 0.05f, 0.8f));
            float w = Mathf.Min(580f * _u, Screen.width - TabH * _u);
            float x = (Screen.width - w) / 2f;
            float h = 66f * _u;
            // On mobile the panel is shorter and the keyboard help text is left out.
            bool wide = !Settings.IsMobile;
            float panelHeight = wide ? 560f * _u : 440f * _u;
            // Centres the panel vertically, but never lets it start higher than 26 scaled units
            // below the top inset.
            float cy = Mathf.Max(_top + 26f * _u, (Screen.height - panelHeight) * 0.5f);
            Panel(new Rect(x - 22f * _u, cy, w + 44f * _u, panelHeight));
            cy += 12f * _u;

            Shadowed(new Rect(x, cy, w, 54f * _u), "RAIDLAND · Пауза", _pauseTitle);
            cy += 62f * _u;
            if (Btn(new Rect(x, cy, w, h), "Продолжить", true, true))
                _root.Paused = false;
            cy += h + 12f * _u;

            if (Btn(new Rect(x, cy, w, h), "Настройки", true, false))
                OpenSettings();
            cy += h + 12f * _u;

            // On desktop the label shows the name of the key currently bound to the social action.
            if (Btn(new Rect(x, cy, w, h), wide ? "Команда, клан и голос  (" + KeyBinds.Name(KeyBinds.Key(KeyBinds.Act.Social)) + ")" : "Команда, клан и голос", true, false))
            {
                _root.Paused = false;
                SocialOpen = true;
                // Returns at once after closing the pause, so the rest of the pause menu is not
                // drawn or clicked in this pass.
                return;
            }
            cy += h + 18f * _u;

            float half = (w - 10f * _u) / 2f;
            // Only admins get the admin button. Without it, the exit button takes the whole width.
            bool admin = _root.Client.IsAdmin;
            if (admin && Btn(new Rect(x, cy, half, h), "Админ-панель", true, false, null, new Color(0.2f, 0.3f, 0.45f, 0.95f)))
            {
                _root.Paused = false;
                _root.AdminOpen = true;
                return;
            }
            if (Btn(new Rect(admin ? x + half + 10f * _u : x, cy, admin ? half : w, h), "Выйти в меню", true, false, null,
                new Color(0.35f, 0.12f, 0.1f, 0.9f)))
            {
                // Returns right after Disconnect, so nothing below runs against the client that
                // was just dropped.
                _root.Disconnect();
                return;
            }

            cy += h + 14f * _u;
            if (wide)
                GUI.Label(new Rect(x - 10f * _u, cy, w + 20f * _u, 110f * _u),
                    "<color=#a8acb0>WASD — ходьба, Shift — бег, Пробел — прыжок, C / Ctrl — присесть\n"
                    + "ЛКМ — удар, ПКМ — прицел, R — перезарядка, E — взять, Tab — вещи, B — строить, 1–6 / колесо — хотбар\n"
                    + "Enter — чат, V — говорить, P — команда, клан и голос  ·  клавиши меняются в «Настройки → Управление»</color>",
                    _noteC);
        }

        // -------------------------------------------------------------- hud --

        private void DrawGunHud(float cx, float cy)
        {
            // There may be no View. The hit marker is drawn even when no gun is held.
            WeaponView weapons = _root.View != null ? _root.View.Weapons : null;
            if (weapons == null) return;
            DrawHitMarker(cx, cy, weapons);

            // The ammo card is drawn only while the weapon view is active and a gun is in hand.
            if (!weapons.Active || !_root.HoldingGun) return;

            GameClient client = _root.Client;
            // The held item is the stack in the selected hotbar slot. Loaded rounds are tracked
            // per slot by the weapon view, and spare rounds are the inventory's count of the gun's
            // ammo item.
            ItemStack held = client.Inv.Slots[_root.HotbarSlot];
            ItemDef def = Items.Get(held.Item);
            int loaded = weapons.Mag(_root.HotbarSlot);
            int spare = client.Inv.CountOf(def.Ammo);

            // Anchored off the hotbar or the status panel so it reads as part
            // of the HUD.
            float cw = 236f * _u, ch = 64f * _u;
            float x, y;
            // In touch mode the card sits above the last hotbar button. Its right edge is pulled
            // left of the aim button whenever that button has a width.
            if (Settings.TouchMode)
            {
                Rect ref_ = _hotbar[_hotbar.Count - 1].Rect;
                x = (_aimButton.Rect.width > 0f ? Mathf.Min(ref_.xMax, _aimButton.Rect.x - 10f * _u) : ref_.xMax) - cw;
                y = ref_.y - ch - 10f * _u;
            }
            else
            {
                // On desktop the card is right-aligned above the status panel.
                Rect sp = StatusRect();
                x = sp.xMax - cw;
                y = sp.y - ch - 10f * _u;
            }
            Rect card = new Rect(x, y, cw, ch);
            Panel(card, 0.85f);

            // Tints the card red after a dry fire, with an opacity that follows DryFireFlash.
            if (weapons.DryFireFlash > 0f)
                Round(card, new Color(0.85f, 0.12f, 0.08f, 0.45f * weapons.DryFireFlash), 14f * _u);

            Icons.Draw(new Rect(x + 6f * _u, y + 6f * _u, ch - 12f * _u, ch - 12f * _u), def.Ammo);
            // Sets the shared style's colour on every call, so an empty magazine shows reddish
            // text and any other count shows white.
            _ammoBig.normal.textColor = loaded == 0 ? new Color(1f, 0.42f, 0.32f) : Color.white;
            Shadowed(new Rect(x + ch, y, cw * 0.42f, ch), loaded.ToString(), _ammoBig);
            GUI.Label(new Rect(x + ch + cw * 0.42f + 8f * _u, y, cw * 0.4f, ch), "/ " + spare, _ammoSpare);

            int capacity = Weapons.Get(held.Item).MagSize;
            // While reloading, shows reload progress. Otherwise it shows how full the magazine is,
            // for example 12 of 30 gives 0.4. The capacity > 0 check keeps the division from
            // dividing by zero.
            if (weapons.Reloading)
            {
                ProgressBar(new Rect(x + 10f * _u, card.yMax - 9f * _u, cw - 20f * _u, 5f * _u),
                    weapons.ReloadProgress, new Color(0.95f, 0.75f, 0.3f));
            }
            else if (capacity > 0)
            {
                ProgressBar(new Rect(x + 10f * _u, card.yMax - 9f * _u, cw - 20f * _u, 4f * _u),
                    (float)loaded / capacity, new Color(1f, 1f, 1f, 0.6f), new Color(0f, 0f, 0f, 0.35f));
            }

            // one muted line under the crosshair, only when it has news: out
            // of ammo offers the reload, out of reserve says so — otherwise
            // a dry trigger is just silence
            if (!weapons.Reloading && loaded == 0)
            {
                // With rounds left in reserve, points to the reload control for the current input
                // mode. With none left, says there is no ammo.
                string msg = spare > 0 ? "Огонь или " + (Settings.TouchMode ? "«Зарядить»" : "R") + " — перезарядка" : "Нет патронов";
                Shadowed(new Rect(cx - 220f * _u, cy + 110f * _u, 440f * _u, 30f * _u), msg, _small);
            }
        }

        /// <summary>
        /// How much air there is left, and that it's gone once the number hits
        /// zero. Only shown while breath is being used, so diving with a full
        /// lung shows nothing at all.
        /// </summary>
        private void DrawBreath(GaldaLix.Shared.GameClient client, float cx, float cy)
        {
            var motor = client.Motor;
            // Hidden while dead, while in a vehicle, or while almost no breath has been used.
            if (client.Dead || client.InVehicle || motor.BreathUsed <= 0.001f) return;

            float breath = Swim.Breath(in motor);
            float w = 220f * _u;
            float h = 16f * _u;
            // Breath at or below a quarter turns red.
            Color color = breath > 0.25f
                ? new Color(0.45f, 0.75f, 0.95f) : new Color(0.95f, 0.35f, 0.3f);
            // The sine pulse moves the alpha between 0.2 and 1.0.
            if (breath <= 0f)
                // out of air: pulsing is what makes "out" read as different
                // from merely low
                color.a = 0.6f + 0.4f * Mathf.Sin(Time.unscaledTime * 9f);
            // The seconds label is the breath fraction times 30, rounded up. For example, 0.5
            // shows 15 s.
            Bar(cx - w / 2f, cy + 120f * _u, w, h, breath, color,
                breath > 0f ? "Воздух " + Mathf.CeilToInt(breath * 30f) + " с" : "Нечем дышать!");
        }

        // ------------------------------------------------------------- hud --

        private void DrawHud()
        {
            // The calls below run in paint order, so each one draws over the ones before it.
            GameClient client = _root.Client;
            Controls controls = _root.Controls;

            DrawDoorHoldHint();

            float cx = Screen.width / 2f;
            float cy = Screen.height / 2f;

            // A translucent teal wash over the whole screen while the view is underwater and the
            // player is alive.
            if (_root.View != null && _root.View.Underwater && !client.Dead)
                Fill(new Rect(0f, 0f, Screen.width, Screen.height), new Color(0.04f, 0.22f, 0.26f, 0.22f));

            if (_root.DamageFlash > 0f)
                DrawDamageVignette(_root.DamageFlash);
            DrawDamageDirections(cx, cy);

            // Counts as aiming only with a real target that is not a vehicle.
            bool aiming = _target.Aimed && _target.Kind != TargetKind.None && _target.Kind != TargetKind.Vehicle;

            DrawReticle(cx, cy, aiming);

            if (!client.InVehicle) DrawGunHud(cx, cy);

            DrawStats();
            DrawClock();
            DrawMiniMap();
            UpdatePlaque(client);
            DrawPrivilegePlaque(cx);
            DrawProgressChips();
            DrawBreath(client, cx, cy);
            DrawNameTags(client);
            DrawFeed();
            // DrawPrompt reports whether it drew a prompt. The aim hint is skipped when it did,
            // and also in build mode.
            bool showingPrompt = DrawPrompt(cx, cy);
            if (!showingPrompt && !_root.BuildMode && _root.AimHint != "")
                Shadowed(new Rect(cx - 300f * _u, cy + 26f * _u, 600f * _u, 34f * _u), _root.AimHint, _center);
            string reachHint = _root.ReachHint;
            if (reachHint != "")
                Shadowed(new Rect(cx - 200f * _u, cy + (showingPrompt ? 100 : (_root.AimHint != "" ? 60 : 26)) * _u, 400f * _u, 30f * _u), reachHint, _small);
            // Toasts go below the centre in build mode and above it otherwise.
            DrawToasts(cx, _root.BuildMode ? cy + 110f * _u : cy - 140f * _u, !_root.BuildMode);
            if (_root.BuildMode) DrawBuildInfo(cx);
            if (_root.HoldingHammer) DrawHammerPanel();
            DrawButtons(controls);
            DrawFloatingSticks(controls);
            DrawControlsOverlay();
        }

        /// <summary>
        /// Screen edges go red the moment damage is taken. Eight stacked bands per
        /// edge rather than a vignette shader — it keeps the drawing in the one
        /// place (HUD, on top of the scene).
        /// </summary>
        private void DrawDamageVignette(float k)
        {
            // k scales every alpha below, so a flash of 0 draws nothing visible.
            float base_ = 0.42f * k;
            float w = Screen.width, h = Screen.height;
            const int bands = 8;
            for (int i = 0; i < bands; i++)
            {
                // Each band reaches depth h * FeedBump * (1 − t). Band 0 (t = 0.125) is the
                // deepest and band 7 (t = 1) has zero depth. All bands share one alpha of 0.084·k,
                // so where they overlap near the edges the red builds up.
                float t = (i + 1) / (float)bands;
                float depth = Mathf.Lerp(h * FeedBump, 0f, t);
                Color c = new Color(0.75f, 0.04f, 0.03f, base_ / bands * 1.6f);
                Fill(new Rect(0f, 0f, w, depth), c);
                Fill(new Rect(0f, h - depth, w, depth), c);
                Fill(new Rect(0f, 0f, depth, h), c);
                Fill(new Rect(w - depth, 0f, depth, h), c);
            }
            // Ends with a faint red wash over the whole screen, also scaled by k.
            Fill(new Rect(0f, 0f, w, h), new Color(0.8f, 0.05f, 0.05f, 0.08f * k));
        }

        // ---------------------------------------- chat + toasts ---
        private void Toast(float cx, float y, string text)
        {
            // The pill fits the text plus 44 scaled units of padding, capped so it stays inside
            // the screen.
            Vector2 size = new Vector2(TextW(_center, text), 0f);
            float w = Mathf.Min(Screen.width - TabH * _u, size.x + 44f * _u), h = 44f * _u;
            Rect r = new Rect(cx - w / 2f, y, w, h);
            Round(r, new Color(0.05f, 0.06f, 0.07f, 0.8f), h / 2f);
            // The radius of h / 2 makes a full pill. The ring is at least one pixel thick so it
            // does not vanish at small scales.
            Ring(r, AccentDim, Mathf.Max(1f, 1.5f * _u), h / 2f);
            Shadowed(r, text, _center);
        }

        // ------------------------------------------------------ status pills ---
        private void DrawClock()
        {
            GameClient client = _root.Client;
            // DayTime is a fraction of a day. For example, 0.75 gives 1080 minutes, which is
            // 18:00.
            int minutes = (int)(client.DayTime * 24 * 60);
            // Minutes and ping folded into one key, so the text is only
            // rebuilt when either of them changes
            int clockKey = minutes * 10000 + Mathf.Min(9999, client.PingMs);
            if (clockKey != _clockKey)
            {
                _clockKey = clockKey;
                _clockText = string.Format("{0:00}:{1:00}   <color=#c4c8cc>{2} мс</color>",
                    minutes / 60, minutes % 60, client.PingMs);
            }
            float w = 190f * _u, h = 30f * _u;
            // Right-aligned inside the right inset.
            float px = Screen.width - _right - 18f * _u - w;
            Rect plaque = new Rect(px, _top + 10f * _u, w, h);
            Round(plaque, new Color(0.05f, 0.06f, 0.07f, 0.55f), h / 2f);
            // the time of day plus the ping.
            GUI.Label(plaque, _clockText, _keyHint);
        }

        /// <summary>
        /// What the client is in the middle of: crafting a recipe or
        /// researching one, each with its progress.
        /// </summary>
        private void DrawProgressChips()
        {
            GameClient client = _root.Client;
            // Chips start under the status panel in touch mode and near the top-left otherwise.
            float x = _left + 14f * _u, y = Settings.TouchMode ? StatusRect().yMax + 8f * _u : _top + 12f * _u;
            float w = 236f * _u, h = 44f * _u;
            // The recipe index is range-checked before use, so a stale or negative index draws
            // nothing.
            if (client.CraftQueued > 0 && client.CraftRecipe >= 0 && client.CraftRecipe < Items.Recipes.Length)
            {
                Recipe recipe = Items.Recipes[client.CraftRecipe];
                float remaining = client.CraftRemainingNow;
                // Progress is 1 − remaining / duration. For example, a 10 s recipe with 4 s left
                // gives 0.6. Max keeps a zero duration from dividing by zero. The "+N" suffix
                // counts queued crafts beyond the current one.
                ProgressChip(new Rect(x, y, w, h), recipe.Result, 1f - remaining / Mathf.Max(recipe.Seconds, 0.01f),
                    new Color(0.4f, 0.75f, 1f), Mathf.CeilToInt(remaining) + " с" + (client.CraftQueued > 1 ? "  <color=#a8acb0>+" + (client.CraftQueued - 1) + "</color>" : ""));
                // A research chip, if there is one, stacks below the craft chip.
                y += h + 6f * _u;
            }
            if (client.ResearchRecipe >= 0 && client.ResearchRecipe < Items.Recipes.Length)
            {
                Recipe study = Items.Recipes[client.ResearchRecipe];
                ProgressChip(new Rect(x, y, w, h), study.Result,
                    1f - client.ResearchRemainingNow / Mathf.Max(Research.Seconds(study), 0.01f),
                    new Color(0.65f, 0.55f, 1f), "изучение " + Mathf.CeilToInt(client.ResearchRemainingNow) + " с");
            }
        }

        /// <summary>
        /// The icon is a square sized from the chip height. The label fills the upper part and the
        /// progress bar sits along the bottom.
        /// </summary>
        private void ProgressChip(Rect r, ItemId item, float k, Color col, string text)
        {
            Round(r, new Color(0.05f, 0.06f, 0.07f, 0.7f), 10f * _u);
            Rect icon = new Rect(r.x + 3f * _u, r.y + 2f * _u, r.height - 4f * _u, r.height - 4f * _u);
            Icons.Draw(icon, item);
            float lx = icon.xMax + 6f * _u;
            GUI.Label(new Rect(lx, r.y + 2f * _u, r.xMax - lx - 8f * _u, r.height * 0.55f), text, _smallL);
            ProgressBar(new Rect(lx, r.yMax - 12f * _u, r.xMax - lx - 10f * _u, 6f * _u), k, col);
        }

        /// <summary>
        /// Returns the total width so callers can place things after the chips. It works in two
        /// passes, measuring and then drawing, so a centred row can first move left by half its
        /// width.
        /// </summary>
        private float CostChips(float x, float y, float h, ItemCost[] costs, bool centred = false, float maxW = 9999f)
        {
            // A null cost list draws nothing and reports zero width.
            if (costs == null) return 0f;
            Inventory inv = _root.Client.Inv;
            float total = 0f;
            // Reuses the shared width buffer and only allocates a new one when it is too short.
            // Entries past costs.Length are left over and not read.
            float[] widths = _costWidths.Length >= costs.Length
                ? _costWidths : (_costWidths = new float[costs.Length]);
            for (int i = 0; i < costs.Length; i++)
            {
                // For example, with h = 40, a count text 20 wide and _u = 1, a chip is 72 wide,
                // and two chips total 72 + 72 + 6 = 150.
                widths[i] = h + TextW(_badge, CountText(costs[i].Count)) + 12f * _u;
                total += widths[i] + (i > 0 ? 6f * _u : 0f);
            }
            if (centred) x -= total / 2f;
            for (int i = 0; i < costs.Length; i++)
            {
                ItemCost cost = costs[i];
                // Green when the inventory holds enough of the item, red otherwise.
                bool enough = inv.CountOf(cost.Item) >= cost.Count;
                Rect card = new Rect(x, y, widths[i], h);
                Round(card, enough ? new Color(0.1f, 0.2f, 0.1f, 0.7f) : new Color(0.25f, 0.08f, 0.06f, 0.75f), 8f * _u);
                // No icon: the item's name instead of a blank card.
                if (!Icons.Draw(new Rect(card.x + 2f * _u, card.y + 2f * _u, h - 4f * _u, h - 4f * _u), cost.Item))
                    GUI.Label(new Rect(card.x, card.y, h, h), Items.Get(cost.Item).Name, _slotName);
                // _badge is shared. Its colour and alignment are changed for the count and then
                // set back to white and LowerRight after the label.
                _badge.normal.textColor = enough ? new Color(0.75f, 1f, 0.65f) : new Color(1f, 0.6f, 0.52f);
                _badge.alignment = TextAnchor.MiddleLeft;
                GUI.Label(new Rect(card.x + h, card.y, widths[i] - h, h), CountText(cost.Count), _badge);
                _badge.normal.textColor = Color.white;
                _badge.alignment = TextAnchor.LowerRight;
                x += widths[i] + 6f * _u;
            }
            return total;
        }

        // ----------------------------------------------------------- controls --

        private void DrawButtons(Controls c)
        {
            // Hotbar button i shows inventory slot i.
            Inventory inv = _root.Client.Inv;

            for (int i = 0; i < _hotbar.Count; i++)
            {
                Controls.Button button = _hotbar[i];
                // A button with zero width is hidden and skipped.
                if (button.Rect.width <= 0f) continue;

                Rect slotRect = button.Rect;
                // A held slot shrinks by 2 scaled units on each side so it looks pressed.
                if (button.Held) slotRect = new Rect(slotRect.x + 2f * _u, slotRect.y + 2f * _u,
                                                     slotRect.width - 4f * _u, slotRect.height - 4f * _u);
                DrawHotbarSlot(slotRect, inv.Slots[i], button.Highlight, i);
                // Slot number in the top corner, desktop only.
                if (!Settings.TouchMode)
                    GUI.Label(new Rect(slotRect.x + 7f * _u, slotRect.y + 4f * _u,
                                       20f * _u, 20f * _u), (i + 1).ToString(), _tileKey);
            }

            DrawPicker();
            foreach (Controls.Button button in c.Buttons)
            {
                if (button.Rect.width <= 0f) continue;
                // The hotbar was painted above. Build bar, build tab, upgrade and prompt buttons
                // are not painted in this loop.
                if (_hotbar.Contains(button) || _buildBar.Contains(button) || _buildTabs.Contains(button) || _upgrade.Contains(button) || button == _promptBtn) continue;

                Rect r = button.Rect;
                // Buttons with an icon, a control kind or an id are painted
                // by DrawControl, not the generic labelled pill.
                if (button.Icon != default || button.Kind != ControlKind.None || button.Id != null)
                {
                    DrawControl(button);
                    continue;
                }
                // The attack and jump buttons are round, and every other button gets a rounded
                // rectangle.
                float radius = (button == _attack || button == _jump) ? r.width / 2f : 18f * _u;
                // Colour by state: white while held, amber while highlighted, dark otherwise.
                Color panel = button.Held
                    ? new Color(1f, 1f, 1f, 0.42f)
                    : (button.Highlight ? new Color(0.55f, 0.38f, 0.12f, 0.72f) : new Color(0.05f, 0.06f, 0.07f, 0.48f));
                Round(r, panel, radius);
                Ring(r, button.Highlight ? new Color(Accent.r, Accent.g, Accent.b, 0.9f) : new Color(1f, 1f, 1f, button.Held ? 0.6f : 0.2f),
                    Mathf.Max(1.5f, 2f * _u), radius);

                // Label last, so it sits on top of the shape drawn above.
                if (button == _use && _target.Aimed && _target.Icon.Ok)
                {
                    DrawUseButtonIcon(r);
                    GUI.Label(new Rect(r.x, r.yMax - r.height * 0.36f, r.width, r.height * 0.3f),
                        button.Label, _btnSmall);
                }
                else
                {
                    // Uses the small text style for buttons under 100 wide or 60 high.
                    GUI.Label(r, button.Label, r.width < 100f * _u || r.height < 60f * _u ? _btnSmall : _btnText);
                }
            }
        }

        // ----------------------------------------------------------- helpers --

        private void Bar(float x, float y, float w, float h, float value, Color color, string text)
        {
            ProgressBar(new Rect(x, y, w, h), value, color);
            Shadowed(new Rect(x, y, w, h), text, _small);
        }

        private static string TimeOfDay(float t)
        {
            // Same conversion as the clock. For example, 0.5 gives 720 minutes, which is 12:00.
            int minutes = (int)(t * 24 * 60);
            return string.Format("{0:00}:{1:00}", minutes / 60, minutes % 60);
        }

        private static string CostText(ItemCost[] costs)
        {
            // Builds "name count" pairs joined by commas, in array order.
            var parts = new List<string>();
            foreach (ItemCost cost in costs)
                parts.Add(Items.Get(cost.Item).Name + " " + cost.Count);
            return string.Join(", ", parts);
        }

        // ------------------------------------------------------------ admin --

        private void DrawAdmin()
        {
            GameClient client = _root.Client;
            Backdrop(new Color(0.03f, 0.04f, 0.05f, 0.82f));
            // Paired with EndScreenFade after the tab content, so everything drawn between the two
            // calls belongs to the fade.
            BeginScreenFade("admin");
            float pad = 16f * _u;
            // The panel fills the area inside the insets, less the padding on each side.
            Rect panel = new Rect(_left + pad, _top + pad, Screen.width - _left - _right - pad * 2f,
                                  Screen.height - _top - _bottom - pad * 2f);
            Panel(panel);

            float inner = 14f * _u;
            float x = panel.x + inner, y = panel.y + inner;
            float width = panel.width - inner * 2f;

            float tabH = 54f * _u;
            Shadowed(new Rect(x, y, 300f * _u, tabH), "Админ-панель", _heading);

            const float closeW = 150f;
            // The three tabs share the width left over after the 300-unit title, the close button
            // and a 20-unit gap, capped at 170 each.
            float tabW = Mathf.Min(170f * _u, (width - 300f * _u - closeW * _u - 20f * _u) / 3f);
            float firstTabX = x + width - closeW * _u - 10f * _u - tabW * 3f;
            // When the tabs would start within 220 units of the left edge, they wrap to their own
            // row under the title and the cursor moves down one row.
            if (firstTabX < x + 220f * _u) { firstTabX = x; y += tabH + 6f * _u; }
            for (int i = 0; i < 3; i++)
            {
                // The tab row's y is worked out again from the same wrap test, firstTabX == x.
                if (Btn(new Rect(firstTabX + i * tabW, panel.y + inner + (firstTabX == x ? tabH + 6f * _u : 0f), tabW - 6f * _u, tabH),
                    AdminTabs[i], true, _adminTab == i, _btnSmall))
                {
                    _adminTab = i;
                    // Switching tabs resets the scroll position so the new tab opens at its top.
                    _adminScroll = 0f;
                }
            }
            if (Btn(new Rect(x + width - closeW * _u, panel.y + inner, closeW * _u, tabH), "Закрыть", true, false, _btnSmall))
                _root.AdminOpen = false;
            y += tabH + 12f * _u;

            Rect content = new Rect(x, y, width, panel.yMax - inner - y);
            switch (_adminTab)
            {
                // Tab 0 shows actions, tab 1 shows items, and any other value shows the map.
                case 0: DrawAdminActions(client, content); break;
                case 1: DrawAdminItems(client, content); break;
                default: DrawAdminMap(client, content); break;
            }
            EndScreenFade();

            // Toasts on top of the panel, so the result of an action isn't
            // hidden behind the admin window.
            DrawToasts(Screen.width / 2f, Screen.height - _bottom - 64f * _u, true);
        }
    }
}
