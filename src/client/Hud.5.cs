/*
 * Draws the settings screen with its tabs and the on-screen button layout editor in Unity's
 * immediate-mode GUI, and holds helpers that work out what a hotbar slot shows. Every widget gets
 * the current value from Settings or Settings.Hud, and its return value is written straight back
 * on each pass, so a change takes effect the moment it is made. Row positions run down each column
 * through ref y and ref ry, and the right column starts at the same height as the left. The fields
 * _setTab, _ctlTab, _rebind, _rebindNote and EditGroup persist across passes. StartHudEdit and
 * EndHudEdit hand control back and forth between this screen and the layout editor.
 */
using GaldaLix.Shared;
using UnityEngine;

namespace GaldaLix.Client
{
    public sealed partial class Hud : MonoBehaviour
    {
        // ─── Настройки: затемнение + вкладки ─────────────────────────────────

        void DrawSettings()
        {
            // If the layout editor is still active when settings are drawn, it is closed without
            // reopening settings. That close also saves settings, so the editor and the settings
            // panel are never live at the same time.
            if (HudEditing) EndHudEdit(false);
            Backdrop(new Color(0.03f, 0.04f, 0.05f, 0.86f));

            // The panel is capped at 1220 scaled units and is never wider than the space between
            // the side insets minus a 24-unit margin. For example, with _u = 1, a screen 1920 wide
            // and zero insets, w = min(1220, 1896) = 1220, so x = (1920 − 1220) / 2 = 350 and the
            // panel is centred.
            float w = Mathf.Min(1220f * _u, Screen.width - _left - _right - 24f * _u);
            float h = Screen.height - _top - _bottom - 20f * _u;
            float x = _left + (Screen.width - _left - _right - w) / 2f;
            float y = _top + 10f * _u;
            Rect panel = new Rect(x, y, w, h);
            Panel(panel, 1f);

            float pad = 18f * _u;
            Shadowed(new Rect(x + pad, y + 8f * _u, 300f * _u, 44f * _u), "Настройки",
                     _heading, 1f);
            float cw = 170f * _u;
            if (Btn(new Rect(panel.xMax - pad - cw, y + 8f * _u, cw, 44f * _u),
                    "Готово", true, true, _btnSmall))
            {
                // Return straight away so nothing more of the panel is drawn in the pass that
                // closed it.
                CloseSettings();
                return;
            }
            // Each tab is at most 190 units wide. Otherwise the tabs share what is left after the
            // padding, the Done button and 320 units for the title. For example, at w = 1220 and
            // _u = 1, that leaves 1220 − 36 − 170 − 320 = 694, so four tabs would get 173.5 each.
            float tabW = Mathf.Min(190f * _u, (w - pad * 2f - cw - 320f * _u) / SetTabs.Length);
            float tabX = x + pad + 200f * _u;
            for (int i = 0; i < SetTabs.Length; i++)
            {
                // Switching tabs also cancels any pending key capture, so a rebind can't carry
                // over into a tab where its row isn't shown.
                if (Btn(new Rect(tabX + i * (tabW + 6f * _u), y + 8f * _u, tabW, 44f * _u),
                        SetTabs[i], true, _setTab == i, _btnSmall))
                { _setTab = i; _rebind = -1; }
            }
            HeaderRule(panel, y + 60f * _u, pad);
            Rect body = new Rect(x + pad, y + 72f * _u, w - pad * 2f, h - 84f * _u);
            // Indexes 0 to 2 choose their own tabs, and any other value falls through to the video
            // tab.
            switch (_setTab)
            {
                case 0: DrawControlsTab(body); break;
                case 1: DrawHudTab(body); break;
                case 2: DrawSoundTab(body); break;
                default: DrawVideoTab(body); break;
            }
        }

        void DrawControlsTab(Rect body)
        {
            // The width is sized so that four sub-tabs with three 6-unit gaps fit the body, capped
            // at 170 units.
            float tabW = Mathf.Min(170f * _u, (body.width - 6f * _u * 3f) / 4f);
            for (int i = 0; i < CtlTabs.Length; i++)
            {
                // On mobile, sub-tabs from index 3 onward are drawn disabled. Only the first three
                // can be chosen there.
                bool enabled = i < 3 || !Settings.IsMobile;
                if (Btn(new Rect(body.x + i * (tabW + 6f * _u), body.y, tabW, TabH * _u),
                        CtlTabs[i], enabled, _ctlTab == i, _btnSmall))
                { _ctlTab = i; _rebind = -1; }
            }
            // The content area starts 52 units lower to clear the sub-tab row.
            Rect r = new Rect(body.x, body.y + 52f * _u,
                              body.width, body.height - 52f * _u);
            HudPrefs cfg = Settings.Hud;
            float x = r.x, y = r.y, rw = r.width;
            switch (_ctlTab)
            {
                case 0:
                    // The enum is passed to Choice as an index into SchemeNames and cast back, so
                    // the MoveScheme order must match the order of SchemeNames.
                    cfg.Foot = (MoveScheme)Choice(x, ref y, rw, "Пешком", SchemeNames, (int)cfg.Foot);
                    cfg.Car = (MoveScheme)Choice(x, ref y, rw, "Багги и пикап", SchemeNames, (int)cfg.Car);
                    cfg.Copter = (MoveScheme)Choice(x, ref y, rw, "Вертолёт", SchemeNames, (int)cfg.Copter);
                    GUI.Label(new Rect(x, y, rw, PickTile * _u),
                              "<color=#9aa0a6>«Стик под пальцем» появляется там, где вы коснулись левой половины экрана. " +
                              "«Стик на месте» стоит в углу. «Кнопки» — стрелки: пешком крестовина (палец можно вести), " +
                              "в машине ◀ ▶ для руля, в вертолёте две крестовины: слева подъём и поворот, справа наклон.</color>",
                              _note);
                    // GUI.Label does not move y, so the space taken by the explanation above is
                    // added by hand.
                    y += 76f * _u;
                    // Two columns with a 30-unit gutter: the left one advances y, and the right
                    // one advances ry from the same starting height.
                    float colW = (rw - 30f * _u) / 2f;
                    float rx = x + colW + 30f * _u;
                    float ry = y;
                    cfg.StickSprintLock = Toggle(x, ref y, colW, "Бег на замке", cfg.StickSprintLock,
                        "стик вверх за кольцо и держать");
                    GUI.Label(new Rect(x, y, colW, 50f * _u),
                              "<color=#9aa0a6>На крестовине — дважды вверх. Персонаж бежит сам, палец можно убрать; " +
                              "отмена — коснуться стика, присесть или прицелиться.</color>", _note);
                    y += 58f * _u;
                    // The sprint and keyboard options exist only on desktop; on mobile the right
                    // column stays empty.
                    if (!Settings.IsMobile)
                    {
                        // Key names are read from KeyBinds on each pass, so the labels follow any
                        // rebinding.
                        string sprintKey = KeyBinds.Name(KeyBinds.Key(KeyBinds.Act.Sprint));
                        string fwdKey = KeyBinds.Name(KeyBinds.Key(KeyBinds.Act.Forward));
                        // The bool is shown as choice 0 or 1 in SprintNames, and index 1 stores
                        // true.
                        cfg.SprintToggle = Choice(rx, ref ry, colW, "Спринт (" + sprintKey + ")", SprintNames,
                            cfg.SprintToggle ? 1 : 0, 170f * _u) == 1;
                        cfg.DoubleTapForward = Toggle(rx, ref ry, colW, "Двойное " + fwdKey + " — бег", cfg.DoubleTapForward,
                            "без " + sprintKey + ", пока " + fwdKey + " зажата");
                        GUI.Label(new Rect(rx, ry, colW, 50f * _u),
                                  "<color=#9aa0a6>«Переключать»: " + sprintKey + " включает бег, остановка или присед " +
                                  "выключает. Автобег (клавиша " + KeyBinds.Name(KeyBinds.Key(KeyBinds.Act.AutoRun)) +
                                  ") бежит вперёд, пока не нажмёте " + fwdKey + " или " +
                                  KeyBinds.Name(KeyBinds.Key(KeyBinds.Act.Back)) + "; клавиши — в «Клавиши ПК».</color>", _note);
                        // The rows below start under whichever column ends lower. The right
                        // column's height is ry plus the 58 units of its note.
                        y = Mathf.Max(y, ry + 58f * _u);

                        bool tb = Toggle(x, ref y, rw, "Экранные кнопки на ПК", Settings.ShowTouchButtons,
                            "мышь работает как палец — так можно проверить телефонное управление");
                        // Only a real change is stored. ReleaseAll then makes sure no touch
                        // control stays held while the on-screen buttons appear or disappear.
                        if (tb != Settings.ShowTouchButtons)
                        {
                            Settings.ShowTouchButtons = tb;
                            _root.Controls.ReleaseAll();
                        }
                    }
                    break;
                case 1:
                    {
                        // colW, rx and ry are declared in case 0 but are in scope for the whole
                        // switch. Case 0's assignments don't run when this case is chosen, so they
                        // are set again here.
                        colW = (rw - 30f * _u) / 2f;
                        rx = x + colW + 30f * _u;
                        ry = y;
                        cfg.FireStick = Toggle(x, ref y, colW, "Кнопка огня — джойстик", cfg.FireStick,
                            "держите огонь и ведите палец, чтобы поворачиваться (и прицел тоже)");
                        cfg.FireTopLeft = Toggle(x, ref y, colW, "Доп. кнопка огня слева вверху", cfg.FireTopLeft,
                            "для игры тремя пальцами");
                        cfg.AutoAds = Toggle(x, ref y, colW, "Прицел при стрельбе", cfg.AutoAds,
                            "огонь сам поднимает прицел, пока кнопка нажата");
                        cfg.AimAssist = Toggle(rx, ref ry, colW, "Помощь в прицеливании", cfg.AimAssist,
                            "только сенсор: замедление и лёгкое притяжение у цели");
                        // The last argument locks the strength slider while aim assist is off, and
                        // the stored value is kept.
                        cfg.AssistStrength = SliderRow(rx, ref ry, colW, "Сила помощи", Pct(cfg.AssistStrength),
                                                       cfg.AssistStrength, 0f, 1f, cfg.AimAssist);
                        break;
                    }
                case 2:
                    {
                        colW = (rw - 30f * _u) / 2f;
                        rx = x + colW + 30f * _u;
                        ry = y;
                        // Touch and mouse look speeds live on Settings itself and have their own
                        // ranges, 0.15–2 and 0.2–8. The ADS multipliers live in the HUD prefs.
                        Settings.TouchSensitivity = SliderRow(x, ref y, colW, "Обзор пальцем",
                            Settings.TouchSensitivity.ToString("0.00"), Settings.TouchSensitivity, 0.15f, 2f);
                        cfg.AdsTouch = SliderRow(x, ref y, colW, "Пальцем в прицеле", X(cfg.AdsTouch),
                                                 cfg.AdsTouch, 0.2f, 1.5f);
                        Settings.MouseSensitivity = SliderRow(x, ref y, colW, "Мышь",
                            Settings.MouseSensitivity.ToString("0.0"), Settings.MouseSensitivity, 0.2f, 8f);
                        cfg.AdsMouse = SliderRow(x, ref y, colW, "Мышь в прицеле", X(cfg.AdsMouse),
                                                 cfg.AdsMouse, 0.2f, 1.5f);
                        cfg.InvertY = Toggle(x, ref y, colW, "Инверсия по вертикали", cfg.InvertY);
                        // The gyro options are drawn only when the device reports a gyroscope;
                        // otherwise the right column shows a short notice.
                        if (Controls.GyroAvailable)
                        {
                            cfg.Gyro = (GyroMode)Choice(rx, ref ry, colW, "Гироскоп", GyroNames,
                                                        (int)cfg.Gyro, 130f * _u);
                            // While the gyro mode is Off, the yaw and pitch sliders are still
                            // shown but locked.
                            bool on = cfg.Gyro != GyroMode.Off;
                            cfg.GyroYaw = SliderRow(rx, ref ry, colW, "Гироскоп: поворот", X(cfg.GyroYaw),
                                                    cfg.GyroYaw, 0.1f, 3f, on);
                            cfg.GyroPitch = SliderRow(rx, ref ry, colW, "Гироскоп: вверх-вниз", X(cfg.GyroPitch),
                                                      cfg.GyroPitch, 0.1f, 3f, on);
                            cfg.GyroInvert = Toggle(rx, ref ry, colW, "Инверсия гироскопа", cfg.GyroInvert);
                            GUI.Label(new Rect(rx, ry, colW, 50f * _u),
                                      "<color=#9aa0a6>Наклоняйте телефон, чтобы доводить прицел; палец и огонь-джойстик работают вместе с ним.</color>", _note);
                        }
                        else
                            GUI.Label(new Rect(rx, ry, colW, 60f * _u),
                                      "<color=#9aa0a6>Гироскоп: на этом устройстве его нет.</color>", _note);
                        break;
                    }
                default:
                    // The key list gets the whole content area below the sub-tabs.
                    DrawKeysTab(r);
                    break;
            }
        }

        void DrawKeysTab(Rect r)
        {
            int n = KeyBinds.All.Length;
            // The keys are laid out in two columns with rows = ceil(n / 2). For example, with n =
            // 15 there are 8 rows: i = 0..7 fill the left column (i / rows = 0) and i = 8..14 fill
            // the right.
            int rows = (n + 1) / 2;
            float gap = 24f * _u;
            float colW = (r.width - gap) / 2f;
            // Rows are at most 40 units high and shrink so that all of them fit, keeping 60 units
            // free for the reset row.
            float lineH = Mathf.Min(40f * _u, (r.height - 60f * _u) / rows);
            Event e = Event.current;
            // While a row waits for a key, the current event is checked before any button is
            // drawn. The next key press, or mouse button 0 to 4, becomes the new binding.
            if (_rebind >= 0)
            {
                KeyCode picked = 0;
                // KeyDown events that carry no key code (Unity sends these for typed characters)
                // are ignored.
                if (e.type == EventType.KeyDown && e.keyCode != 0) picked = e.keyCode;
                else if (e.type == EventType.MouseDown && e.button >= 0 && e.button <= 4)
                    picked = (KeyCode)(KeyCode.Mouse0 + e.button);
                if (picked != 0)
                {
                    // Escape cancels and leaves the binding as it was. Any other key goes to
                    // Rebind, and the text it returns is shown in orange in the status line.
                    _rebindNote = picked == KeyCode.Escape
                        ? "" : KeyBinds.Rebind((KeyBinds.Act)_rebind, picked);
                    _rebind = -1;
                    // Consuming the event stops controls drawn later in this pass from reacting to
                    // the same key or click.
                    e.Use();
                }
            }
            // Clashes are computed after any rebind in this pass, so the red marks already reflect
            // the new key. The array is indexed the same way as KeyBinds.All.
            bool[] clash = KeyBinds.Clashing();
            for (int i = 0; i < n; i++)
            {
                int col = i / rows, row = i % rows;
                float cx = r.x + col * (colW + gap);
                float cy = r.y + row * lineH;
                // This relies on the action enum values matching the positions in KeyBinds.All.
                KeyBinds.Act act = (KeyBinds.Act)i;
                // The previous content colour is put back right after the label, so only a
                // clashing row's name is tinted.
                Color oldCol = GUI.contentColor;
                if (clash[i]) GUI.contentColor = new Color(1f, 0.45f, 0.38f);
                GUI.Label(new Rect(cx, cy, colW * 0.62f, lineH),
                    clash[i] ? KeyBinds.All[i].Name + "  (повтор!)" : KeyBinds.All[i].Name,
                    _smallL);
                GUI.contentColor = oldCol;
                string keyName = _rebind == i ? "нажмите…" : KeyBinds.Name(KeyBinds.Key(act));
                // The key button is highlighted while it waits for a key or when the action is not
                // on its default binding.
                if (Btn(new Rect(cx + colW * 0.62f, cy + 3f * _u, colW * 0.38f, lineH - 6f * _u),
                        keyName, true, _rebind == i || !KeyBinds.IsDefault(act), _btnSmall))
                { _rebind = i; _rebindNote = ""; }
            }
            // The reset row sits 10 units under the last row of the taller column.
            float rowsBottom = r.y + rows * lineH;
            float resetY = rowsBottom + 10f * _u;
            if (Btn(new Rect(r.x, resetY, 260f * _u, 44f * _u), "Сбросить клавиши",
                    true, false, _btnSmall))
            { KeyBinds.ResetAll(); _rebind = -1; _rebindNote = ""; }
            // A note from the last rebind, if any, replaces the usage hint.
            string status = _rebindNote != ""
                ? "<color=#ffb46b>" + _rebindNote + "</color>"
                : "<color=#9aa0a6>Нажмите на клавишу действия, затем новую клавишу или кнопку мыши. " +
                  "Esc — отмена. Занятая клавиша меняется местами.</color>";
            GUI.Label(new Rect(r.x + 280f * _u, resetY, r.width - 280f * _u, 44f * _u), status, _note);
        }

        void DrawHudTab(Rect r)
        {
            HudPrefs cfg = Settings.Hud;
            float colW = (r.width - 30f * _u) / 2f;
            float x = r.x, y = r.y;
            float rx = x + colW + 30f * _u;
            float ry = y;
            cfg.ButtonOpacity = SliderRow(x, ref y, colW, "Видимость кнопок", Pct(cfg.ButtonOpacity), cfg.ButtonOpacity, 0.15f, 1f);
            cfg.ButtonScale = SliderRow(x, ref y, colW, "Размер кнопок", Pct(cfg.ButtonScale), cfg.ButtonScale, 0.6f, 1.6f);
            cfg.HotbarOpacity = SliderRow(x, ref y, colW, "Фон быстрых слотов", Pct(cfg.HotbarOpacity), cfg.HotbarOpacity, 0f, 1f);
            cfg.ButtonLabels = Toggle(x, ref y, colW, "Подписи под значками", cfg.ButtonLabels);
            // The sound-marks setting is assigned only when the toggle actually flips.
            bool mk = Toggle(x, ref y, colW, "Метки звуков у края экрана", Settings.SoundMarks);
            if (mk != Settings.SoundMarks) Settings.SoundMarks = mk;
            // The shown mode comes from MiniMapFor for the current platform. cfg.MiniMap is
            // written only when the choice changes, so just opening the tab stores nothing.
            int mm = (int)cfg.MiniMapFor(Settings.IsMobile);
            int mmNew = Choice(x, ref y, colW, "Миникарта", MiniMapNames, mm, 150f * _u);
            if (mmNew != mm) cfg.MiniMap = mmNew;
            // The size slider is hidden while choice 0 is selected.
            if (mmNew != 0)
                cfg.MiniMapScale = SliderRow(x, ref y, colW, "Размер миникарты",
                    Pct(cfg.MiniMapScale), cfg.MiniMapScale, 0.7f, 1.5f);

            // Sample
            Rect preview = new Rect(rx, ry, colW, 120f * _u);
            // This is a live sample of the settings: two buttons sized by ButtonScale, plus the
            // current and next hotbar slots.
            Round(preview, new Color(0.35f, 0.42f, 0.36f, 0.5f), 12f * _u);
            float ds = 84f * _u * cfg.ButtonScale;
            var pJump = new Controls.Button { Rect = new Rect(preview.x + 16f * _u, preview.center.y - ds / 2f, ds, ds),
                                          Icon = HudIcon.Jump, Label = "Прыжок", Id = "preview" };
            var pTail = new Controls.Button { Rect = new Rect(pJump.Rect.xMax + 14f * _u, preview.center.y - ds / 2f, ds, ds),
                                          Icon = HudIcon.Mic, Label = "Голос", Id = "preview" };
            DrawControl(pJump);
            DrawControl(pTail);
            // Две ячейки справа кнопок: текущий и следующий слоты быстрого подбора.
            float hotS = 84f * _u;
            Rect hotA = new Rect(preview.xMax - hotS * 2f - 26f * _u, preview.center.y - hotS / 2f,
                                 hotS, hotS);
            // With no client, both slots are drawn as default stacks with slot −1, so they show no
            // weapon-view ammo or arrows.
            var invHud = _root.Client != null ? _root.Client.Inv : null;
            DrawHotbarSlot(hotA, invHud != null ? invHud.Slots[_root.HotbarSlot] : default,
                           false, invHud != null ? _root.HotbarSlot : -1);
            Rect hotB = new Rect(hotA.xMax + 10f * _u, hotA.y, hotS, hotS);
            // The next slot wraps around six slots, so slot 5 is followed by slot 0.
            DrawHotbarSlot(hotB, invHud != null ? invHud.Slots[(_root.HotbarSlot + 1) % 6] : default,
                           true, invHud != null ? (_root.HotbarSlot + 1) % 6 : -1);
            ry += 132f * _u;
            // The layout editor can be opened only in touch mode, and its button is highlighted
            // then.
            bool edgit = Settings.TouchMode;
            if (Btn(new Rect(rx, ry, colW, 60f * _u), "Изменить расположение кнопок",
                    edgit, edgit))
                StartHudEdit(EditGroupKind.Foot);
            ry += PickTile * _u;
            if (Btn(new Rect(rx, ry, colW, 50f * _u), "Сбросить расположение и размеры",
                    true, false, _btnSmall))
            {
                cfg.ResetLayout();
                // Marking settings dirty makes sure the reset layout gets saved.
                Settings.Dirty = true;
            }
            ry += 60f * _u;
            GUI.Label(new Rect(rx, ry, colW, 80f * _u),
                      edgit ? "<color=#9aa0a6>В редакторе перетаскивайте кнопки пальцем; выбранной кнопке " +
                             "можно задать свой размер и прозрачность. Отдельно для «Пешком», «Машина» и «Вертолёт».</color>"
                            : "<color=#9aa0a6>Расположение кнопок меняется на телефоне (или с включёнными " +
                              "экранными кнопками: «Управление → Движение»).</color>", _note);
        }

        void DrawSoundTab(Rect r)
        {
            HudPrefs cfg = Settings.Hud;
            float colW = (r.width - 30f * _u) / 2f;
            float x = r.x, y = r.y;
            float rx = x + colW + 30f * _u;
            float ry = y;
            Settings.MasterVolume = SliderRow(x, ref y, colW, "Громкость", Pct(Settings.MasterVolume), Settings.MasterVolume, 0f, 1f);
            Settings.EffectsVolume = SliderRow(x, ref y, colW, "Эффекты", Pct(Settings.EffectsVolume), Settings.EffectsVolume, 0f, 1f);
            // Player voice volume goes up to 2 and mic gain up to 4. The gain is shown with X
            // rather than as a percentage.
            VoiceSettings.VoiceVolume = SliderRow(x, ref y, colW, "Голоса игроков", Pct(VoiceSettings.VoiceVolume), VoiceSettings.VoiceVolume, 0f, 2f);
            VoiceSettings.MicGain = SliderRow(x, ref y, colW, "Громкость микрофона", X(VoiceSettings.MicGain), VoiceSettings.MicGain, 0f, 4f);
            RowLabel(new Rect(rx, ry, colW, 28f * _u), "Микрофон");
            ry += 32f * _u;
            // Three equal mic-mode buttons with two 8-unit gaps fill the column.
            float segW = (colW - 8f * _u * 2f) / 3f;
            for (int i = 0; i < 3; i++)
            {
                // The button index is cast straight to MicMode, so the enum order must match
                // MicNames.
                if (Btn(new Rect(rx + i * (segW + 8f * _u), ry, segW, 46f * _u), MicNames[i], true,
                        (int)cfg.Mic == i, _btnSmall))
                { cfg.Mic = (MicMode)i; Settings.Dirty = true; }
            }
            ry += 56f * _u;
            // Open-mic sensitivity is meaningless anywhere else, so the slider is
            // shown but locked outside that mode.
            bool openMic = cfg.Mic == MicMode.Open;
            cfg.MicThreshold = SliderRow(rx, ref ry, colW * 0.72f, "Порог открытого микрофона",
                                         Pct(cfg.MicThreshold), cfg.MicThreshold, 0f, 1f, openMic);
            // The level meter sits beside the threshold slider, which takes 72% of the column. It
            // starts at 76% and is moved up 30 units, because SliderRow has already advanced ry.
            Rect meter = new Rect(rx + colW * 0.76f, ry - 30f * _u, colW * 0.24f, 14f * _u);
            // With no voice component the meter shows 0. It uses BadCol while Voice reports that
            // it is transmitting, and GoodCol otherwise.
            ProgressBar(meter, Voice != null ? Voice.MicLevel : 0f,
                        Voice != null && Voice.Transmitting ? BadCol : GoodCol);
            MicSwitch.GateFor(cfg.MicThreshold, out float lo, out float hi);
            // The white mark is placed at lo × 4 across the meter, clamped: lo = 0.1 puts it 40%
            // along, and any lo ≥ 0.25 pins it to the right end.
            float markX = Mathf.Clamp01(lo * 4f);
            Round(new Rect(meter.x + meter.width * markX - 1.5f * _u, meter.y - 4f * _u, 3f * _u,
                           meter.height + 8f * _u), Color.white, 1.5f * _u);
            string bind = KeyBinds.Name(KeyBinds.Key(KeyBinds.Act.Talk));
            // The help text follows the mode: Hold, Toggle, or the open-mic text for any other
            // value.
            string help = cfg.Mic == MicMode.Hold
                ? "Говорите, пока держите кнопку микрофона (на ПК — " + bind + ")."
                : cfg.Mic == MicMode.Toggle
                    ? "Одно касание кнопки микрофона (" + bind + ") включает его, второе выключает. " +
                      "Кнопка горит красным, пока он включён."
                    : "Микрофон слушает всё время и передаёт речь громче порога. Касание кнопки (" + bind + ") глушит и включает его.";
            // A microphone error reported by Voice is appended in red below the help.
            if (Voice != null && !string.IsNullOrEmpty(Voice.MicError)) help += "\n<color=#ff8a7a>" + Voice.MicError + "</color>";
            GUI.Label(new Rect(rx, ry, colW, 90f * _u), "<color=#9aa0a6>" + help + "</color>", _note);
            ry += 96f * _u;
            if (Btn(new Rect(rx, ry, colW, 46f * _u), "Каналы и заглушённые: «Команда, клан и голос»",
                    true, false, _btnSmall))
            {
                // Settings close, the game is unpaused, and the social panel opens on its tab 2.
                CloseSettings();
                _root.Paused = false;
                SocialOpen = true;
                ShowSocialTab(2);
            }
        }

        void DrawVideoTab(Rect r)
        {
            float colW = (r.width - 30f * _u) / 2f;
            float x = r.x, y = r.y;
            bool grass = Toggle(x, ref y, colW, "Трава", Settings.Grass,
                "травинки вокруг игрока; на слабых телефонах лучше выключить");
            // Each video setting is assigned only when its toggle flips. VSync is also applied
            // right away through ApplyVideo.
            if (grass != Settings.Grass) Settings.Grass = grass;
            if (!Settings.IsMobile)
            {
                bool vsync = Toggle(x, ref y, colW, "Вертикальная синхронизация", Settings.VSync,
                    "без разрывов кадра при быстрых поворотах");
                if (vsync != Settings.VSync) { Settings.VSync = vsync; Settings.ApplyVideo(); }
            }
            else
            {
                GUI.Label(new Rect(x, y, colW, 50f * _u),
                          "<color=#9aa0a6>Телефон держит до 60 кадров в секунду, чтобы беречь батарею.</color>", _note);
            }
        }

        // ─── Редактор расположения кнопок ────────────────────────────────────

        void StartHudEdit(EditGroupKind group)
        {
            // Held controls are released and the selection is cleared, so the editor starts with
            // nothing pressed. Unpausing lets the game view with its buttons show.
            EditGroup = group;
            _root.Controls.ReleaseAll();
            _root.Controls.Selected = null;
            _root.Paused = false;
        }

        // backToSettings поднимается при выходе кнопкой «Готово»: тогда настройки
        // снова открываются на вкладке HUD.
        public void EndHudEdit(bool backToSettings)
        {
            // Edit state is cleared and anything held is released before settings are saved, so
            // the saved layout is the final one.
            EditGroup = EditGroupKind.None;
            _root.Controls.EditMode = false;
            _root.Controls.Selected = null;
            _root.Controls.ReleaseAll();
            Settings.Save();
            if (backToSettings)
            {
                // Reopening settings pauses the game again and lands on tab 1, the HUD tab.
                _root.Paused = true;
                SettingsOpen = true;
                _setTab = 1;
            }
        }

        static string ButtonName(Controls.Button b)
        {
            // A button's own label is preferred. Built-in stick and pad ids get fixed names, and
            // any other id is shown as it is.
            if (!string.IsNullOrEmpty(b.Label)) return b.Label;
            switch (b.Id)
            {
                case "foot.stick": case "v.car.stick": return "Стик";
                case "foot.pad": return "Крестовина";
                case "v.car.pad": return "Руль ◀ ▶";
                case "v.heli.l": return "Левый стик";
                case "v.heli.r": return "Правый стик";
                case "v.heli.lpad": return "Подъём и поворот";
                case "v.heli.rpad": return "Наклон";
                default: return b.Id;
            }
        }

        void DrawEditPanel()
        {
            Controls c = _root.Controls;
            HudPrefs cfg = Settings.Hud;
            float w = Mathf.Min(740f * _u, Screen.width - 40f * _u);
            float h = 206f * _u;
            // The panel is centred on 36% of the screen width and clamped between the left inset
            // plus 10 units and 10 units from the right edge. For example, at 1920 wide and _u =
            // 1, x = 691.2 − 370 = 321.2.
            float x = Mathf.Clamp(Screen.width * 0.36f - w / 2f, _left + 10f * _u, Screen.width - w - 10f * _u);
            // Vertically, its top sits at mid-screen minus 62% of its height, so the panel sits a
            // little above centre.
            Rect p = new Rect(x, Screen.height * 0.50f - h * 0.62f, w, h);
            // The panel rect is recorded on Controls on every pass, so it always matches what is
            // drawn.
            c.EditPanel = p;
            Panel(p, 0.94f);
            float pad = 14f * _u;
            float cx = p.x + pad, y = p.y + pad;
            float fw = w - pad * 2f;
            // Нужную кнопку можно взять сразу, не закрывая редактор.
            string[] labels = { "Пешком", "Машина", "Вертолёт" };
            float tw = (fw - 170f * _u - 24f * _u) / 3f;
            for (int i = 0; i < 3; i++)
                if (Btn(new Rect(cx + i * (tw + 8f * _u), y, tw, 42f * _u), labels[i],
                        true, (int)EditGroup == i + 1, _btnSmall))
                {
                    // Group tab i selects EditGroup i + 1. The selection is cleared so a button
                    // from the previous group does not stay selected.
                    EditGroup = (EditGroupKind)(i + 1);
                    c.Selected = null;
                }
            if (Btn(new Rect(p.xMax - pad - 160f * _u, y, 160f * _u, 42f * _u), "Готово",
                    true, true, _btnSmall))
            { EndHudEdit(true); return; }
            y += 52f * _u;
            Controls.Button sel = c.Selected;
            if (sel != null && sel.Id != null)
            {
                // Edit returns the per-button preferences for the selected id, which are changed
                // in place.
                HudButtonPref pref = cfg.Edit(sel.Id);
                float half = (fw - 150f * _u - 20f * _u) / 2f;
                RowLabel(new Rect(cx, y, half, 26f * _u), ButtonName(sel) + ": размер", Pct(pref.Scale));
                RowLabel(new Rect(cx + half + 10f * _u, y, half, 26f * _u), "видимость",
                         pref.Opacity < 0 ? "общая" : Pct(pref.Opacity));
                float nv = Slider(new Rect(cx, y + 28f * _u, half, 34f * _u), pref.Scale, 0.6f, 1.6f);
                // The 0.0001 margin means a value is stored and settings are marked dirty only
                // when the slider really moved, not on every pass.
                if (Mathf.Abs(nv - pref.Scale) > 0.0001f) { pref.Scale = nv; Settings.Dirty = true; }
                // Without an override the slider starts at the shared opacity. Moving it stores a
                // per-button override.
                float cur = pref.Opacity < 0 ? cfg.ButtonOpacity : pref.Opacity;
                float nv2 = Slider(new Rect(cx + half + 10f * _u, y + 28f * _u, half, 34f * _u), cur, 0.15f, 1f);
                if (Mathf.Abs(nv2 - cur) > 0.0001f) { pref.Opacity = nv2; Settings.Dirty = true; }
                if (Btn(new Rect(p.xMax - pad - 150f * _u, y + 6f * _u, 150f * _u, 50f * _u),
                        "Сброс кнопки", true, false, _btnSmall))
                { cfg.ResetButton(sel.Id); Settings.Dirty = true; }
            }
            else
            {
                GUI.Label(new Rect(cx, y, fw, 62f * _u),
                    "<color=#c8ccd0>Перетащите кнопку пальцем. Коснитесь кнопки, чтобы задать ей " +
                    "размер и прозрачность.</color>", _noteC);
            }
            y += 76f * _u;
            if (Btn(new Rect(cx, y, 260f * _u, 44f * _u), "Сбросить всё",
                    true, false, _btnSmall, new Color(0.35f, 0.12f, 0.1f, FeedBonusFlash)))
            { cfg.ResetLayout(); c.Selected = null; Settings.Dirty = true; }
            GUI.Label(new Rect(cx + 276f * _u, y, fw - 276f * _u, 44f * _u),
                      "<color=#9aa0a6>Общие размер и прозрачность — в «Настройки → HUD».</color>", _note);
        }

        // Патроны в быстром слоте берутся из WeaponView, пока в слоте лежит то же
        // оружие; иначе — из самого стека.
        int ShownRounds(ItemStack stack, int ownSlot)
        {
            // Each link may be null. In that case there is no weapon view and the stack's own ammo
            // is used.
            WeaponView weapons = _root != null && _root.View != null ? _root.View.Weapons : null;
            // Live magazine counts are used only for a real slot in the range 0 to 5 whose
            // inventory item matches this stack. A preview slot of −1 always falls back to
            // stack.Ammo.
            if (weapons != null && ownSlot >= 0 && ownSlot < 6
                && _root.Client != null && _root.Client.Inv.Slots[ownSlot].Item == stack.Item)
                return weapons.Mag(ownSlot);
            return stack.Ammo;
        }

        bool ShownLoaded(ItemStack stack, int ownSlot)
        {
            // Arrows are counted from the inventory only for a real slot with a client; otherwise
            // the count is 0.
            int arrows = ownSlot >= 0 && _root != null && _root.Client != null
                ? _root.Client.Inv.CountOf(ItemId.Arrow) : 0;
            // Only firearms pass a round count; every other item passes 0 rounds.
            return SlotBadges.Loaded(stack.Item,
                Weapons.IsFirearm(stack.Item) ? ShownRounds(stack, ownSlot) : 0, arrows);
        }

        // Иконка слота: заряженный вариант, если он есть, иначе обычная.
        bool DrawItemIcon(Rect ir, ItemStack stack, int ownSlot, float alpha = 1f)
        {
            // The loaded or unloaded variant is tried only for items that have one. If drawing it
            // fails, the plain item icon is drawn, and its result is returned.
            if (SlotBadges.ShowsLoadedIcon(stack.Item)
                && Icons.Draw(ir, Icons.Item(stack.Item, ShownLoaded(stack, ownSlot)), alpha))
                return true;
            return Icons.Draw(ir, stack.Item, alpha);
        }
    }
}
