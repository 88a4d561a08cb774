/*
 * Draws the aim prompt, the HUD Use button's label and icon, and the full inventory screen with
 * immediate-mode GUI calls. UseKind sorts the current _target into a use action. LayoutUseButtons
 * and DrawPrompt both check that action against PromptRules, and LayoutUseButtons places
 * _promptBtn over the _promptRect that DrawPrompt last wrote. DrawInventory lays out a character
 * column, a bag column with item details, and a container or workbench column. Each cell goes
 * through SlotCell, which records hover state for DrawTooltip and passes clicks to ClickSlot.
 * ClickSlot keeps a pending pick in _selectedSlot/_selectedContainer until a second click sends
 * the move to the server.
 */
using GaldaLix.Shared;
using UnityEngine;

namespace GaldaLix.Client
{
    /// <summary>World UI drawn with IMGUI. No assets to ship: just code drawing.</summary>
    public sealed partial class Hud : MonoBehaviour
    {
        /// <summary>Which action Use would do, mirroring ActUse/ActOpen server-side.</summary>
        UseTarget UseKind(in Target t)
        {
            // Only structures need a lookup, because their action depends on the structure's own
            // kind. Every other target kind maps straight to a fixed action.
            switch (t.Kind)
            {
                case TargetKind.Structure:
                    // A structure id the client does not hold in Structures.All gives None, so a
                    // target the client can't resolve never offers an action.
                    if (!_root.Client.Structures.All.TryGetValue(t.Id, out var s)) return UseTarget.None;
                    return UseOf(s.Kind);
                case TargetKind.Vehicle: return UseTarget.Vehicle;
                case TargetKind.Carcass: return UseTarget.Carcass;
                case TargetKind.Bush: return UseTarget.Bush;
                case TargetKind.Stuck: return UseTarget.Stuck;
                // Both water kinds share one target kind, so the verb is compared with a fixed
                // label to choose the sea-water action.
                case TargetKind.Water: return t.Verb == "Морская вода" ? UseTarget.SeaWater : UseTarget.Water;
                default: return UseTarget.None;
            }
        }

        /// <summary>Show or hide the HUD Use button without changing its meaning.</summary>
        void LayoutUseButtons()
        {
            // With no prompt button there is no tap area to place, and the Use button is left
            // alone too.
            if (_promptBtn == null) return;
            var kind = UseKind(_target);
            // This line can only hide the Use button, never show it. While HudEditing is set it is
            // not hidden, even when PromptRules offers no button.
            if (!PromptRules.UseButton(kind, _target.Aimed, true) && !HudEditing) _use.Rect = Hidden;
            // The prompt's tap area is live only outside edit mode and outside vehicles, only when
            // the rules allow a tap in the current input mode, and only when the rectangle
            // DrawPrompt stored has positive width.
            bool showPrompt = !HudEditing && !_root.Client.InVehicle
                              && PromptRules.PromptTappable(kind, _target.Aimed, Settings.TouchMode) && _promptRect.width > 0f;
            _promptBtn.Rect = showPrompt ? _promptRect : Hidden;
        }

        /// <summary>The on-screen control and tap gesture use this same test.</summary>
        /// <returns>True when the prompt was drawn; its tap area is written to <see cref="_promptRect"/>.</returns>
        bool DrawPrompt(float cx, float cy)
        {
            var t = _target;
            // Vehicles and missing or unaimed targets get no card. _promptRect is reset so the tap
            // area from an earlier frame cannot stay active.
            if (!t.Aimed || t.Kind == TargetKind.None || t.Kind == TargetKind.Vehicle) { _promptRect = Hidden; return false; }
            // The larger, tappable card style is used only in touch mode and only for actions
            // PromptRules treats as tappable.
            bool tap = Settings.TouchMode &&
                       PromptRules.PromptTappable(UseKind(in t), aimed: true, pointerAvailable: true);
            // All sizes scale with _u. At _u = 1 a tappable card is 60 tall with a 52 icon;
            // otherwise it is 50 tall with a 46 icon.
            float cap = (tap ? 60 : 50) * _u, ico = (tap ? 52 : 46) * _u, gap = 8 * _u, keyW = 30 * _u;
            var verb = new Vector2(TextW(_promptVerb, t.Verb), 0);
            var name = new Vector2(TextW(_promptName, t.Name ?? ""), 0);
            float textW = Mathf.Max(verb.x, name.x);
            // The key cap is at least keyW wide, or the key text plus 14 units of padding, plus
            // one gap. With no key it takes no room at all.
            float key = string.IsNullOrEmpty(t.Key) ? 0 : Mathf.Max(keyW, TextW(_keyCap, t.Key) + 14 * _u) + gap;
            float button = tap ? cap * 0.62f + gap : 0f;
            // Width is built from left to right. At _u = 1, with an icon, no key, 100 of text and
            // no tap button: 8 + 54 + 0 + 100 + 12 + 0 = 174.
            float w = gap + (t.Icon.Ok ? ico + gap : 0) + key + textW + gap * 1.5f + button;
            // The card is centred on cx and sits 34 units below cy. Six extra units of height are
            // kept for the health bar only when Hp01 is zero or more.
            var r = new Rect(cx - w / 2, cy + 34 * _u, w, cap + (t.Hp01 >= 0f ? 6 * _u : 0));
            // Bounds must match the actionable target. The HUD below forwards a
            // tap here only while this requested rectangle contains the finger.
            _promptRect = tap ? new Rect(r.x - 6 * _u, r.y - 6 * _u, r.width + 12 * _u, r.height + 12 * _u) : Hidden;
            bool held = tap && _promptBtn != null && _promptBtn.Held;
            // While held, the card is drawn 2 units smaller on each side to look pressed. Only the
            // drawn rectangle r changes.
            if (held) r = new Rect(r.x + 2 * _u, r.y + 2 * _u, r.width - 4 * _u, r.height - 4 * _u);
            Panel(r, 0.9f);
            if (tap)
            {
                // A faint white fill is added only while pressed. The accent ring below also
                // becomes more opaque when held (0.95 instead of 0.6).
                if (held) Round(r, new Color(1f, 1f, 1f, 0.16f), 16 * _u);
                Ring(r, new Color(Accent.r, Accent.g, Accent.b, held ? 0.95f : 0.6f),
                     Mathf.Max(1.5f, 2 * _u), 16 * _u);
            }

            // x is a cursor that moves right past the icon and the key cap, so the text starts
            // after whatever is present.
            float x = r.x + gap;
            if (t.Icon.Ok) { Icons.Draw(new Rect(x, r.y + (cap - ico) / 2 + 1, ico, ico), t.Icon); x += ico + gap; }
            // The cursor advances by the width KeyCap returns plus one gap.
            if (key > 0f) x += KeyCap(x, r.y + (cap - keyW) / 2, keyW, t.Key) + gap;
            // The verb fills the upper 55% of the card height and the name starts at 52%, so the
            // two lines overlap slightly.
            Shadowed(new Rect(x, r.y + 4 * _u, textW + 4, cap * 0.55f), t.Verb, _promptVerb);
            GUI.Label(new Rect(x, r.y + cap * 0.52f, textW + 4, cap * 0.42f), t.Name, _promptName);
            if (tap)
            {
                // The round button is 0.62 of the card height, the same size reserved in w above.
                // It is right-aligned one gap from the edge and centred vertically.
                float b = cap * 0.62f;
                var br = new Rect(r.xMax - gap - b, r.y + (cap - b) / 2, b, b);
                Round(br, new Color(Accent.r, Accent.g, Accent.b, held ? 0.95f : 0.75f), b / 2);
                // Same Using glyph as the on-screen button.
                HudIcons.Draw(new Rect(br.x + b * 0.2f, br.y + b * 0.2f, b * 0.6f, b * 0.6f),
                              HudIcon.Use, new Color(0.10f, 0.08f, 0.05f), 0.5f);
            }
            // The bar sits in the 6 extra units added to the height. Its colour moves from BadCol
            // at 0 to GoodCol at 1.
            if (t.Hp01 >= 0f)
                ProgressBar(new Rect(r.x + 10 * _u, r.yMax - 8 * _u, r.width - 20 * _u, 4 * _u), t.Hp01, Color.Lerp(BadCol, GoodCol, t.Hp01));
            return true;
        }

        /// <summary>Target icon inside the HUD Use button.</summary>
        void DrawUseButtonIcon(Rect r)
        {
            var t = _target;
            // No icon is drawn when nothing is aimed at or the target has no valid icon, so the
            // button shows only its text.
            if (!t.Aimed || !t.Icon.Ok) return;
            // The icon is 56% of the button width, centred horizontally and placed 10% of the
            // height down from the top.
            float s = r.width * 0.56f;
            Icons.Draw(new Rect(r.center.x - s / 2, r.y + r.height * 0.1f, s, s), t.Icon);
        }

        /// <summary>Short HUD button label; full verb also appears on the prompt card.</summary>
        string UseButtonLabel()
        {
            var t = _target;
            // Missing targets, carcasses and vehicles always get the generic label, whatever their
            // verb says.
            if (!t.Aimed || t.Kind == TargetKind.None || t.Kind == TargetKind.Carcass || t.Kind == TargetKind.Vehicle) return "Взять";
            // Verbs of up to 9 characters are shown as they are; longer ones fall back to the
            // generic label, and the full verb stays on the prompt card.
            return t.Verb.Length <= 9 ? t.Verb : "Взять";
        }

        /// <summary>
        /// This overwrites the text of the shared _tmp content, so nothing should rely on _tmp
        /// keeping its earlier text after a measurement.
        /// </summary>
        float TextW(GUIStyle s, string text) { _tmp.text = text; return s.CalcSize(_tmp).x; }

        float CloseBtnW => 132f * _u;

        /// <summary>Side length of an inventory cell; <paramref name="gap"/> is the space between cells.</summary>
        float InventorySlot(out float gap)
        {
            // The fit uses the usable area inside the four screen margins.
            float h = Screen.height - _top - _bottom;
            float w = Screen.width - _left - _right;
            gap = 6 * _u;
            // The workbench column sits under the info row; reserve its height before fitting.
            float wb = 150 * _u;
            // The height that remains after the pick tile, the workbench column and the tabs is
            // split over 5 rows, minus one gap per row.
            float byHeight = (h - PickTile * _u - wb - TabH * _u) / 5f - gap;
            // 47% of the width beside the character panel is split over 6 columns. At _u = 1 on a
            // 1920-wide screen with no margins and a 384 panel: 1536 × 0.47 / 6 − 6 ≈ 114.
            float byWidth = (w - CharacterPanelWidth()) * 0.47f / 6 - gap;
            // The smaller fit wins and is clamped to 50–88 units, then floored to whole pixels. In
            // the example above, 114 is capped at 88 unless the height fit is smaller.
            return Mathf.Floor(Mathf.Clamp(Mathf.Min(byHeight, byWidth), 50 * _u, 88 * _u));
        }

        float CharacterPanelWidth()
        {
            float h = Screen.height - _top - _bottom;
            float w = Screen.width - _left - _right;
            // The width is the smaller of 44% of the usable height and 20% of the usable width,
            // clamped to 190–420 units and floored. On a 1920×1080 screen at _u = 1 that is
            // min(475.2, 384) = 384.
            return Mathf.Floor(Mathf.Clamp(Mathf.Min(h * 0.44f, w * 0.2f), 190 * _u, 420 * _u));
        }

        void DrawInventory()
        {
            var c = _root.Client;
            // An open grave gets its own loot window, and the rest of the layout is skipped.
            if (c.OpenContainer != null && c.Structures.All.TryGetValue(c.OpenContainerId, out var grave) && IsGraveWindow(grave, c.OpenContainer))
            {
                DrawGraveLoot(grave);
                return;
            }
            Backdrop(new Color(0.03f, 0.035f, 0.045f, 0.86f));
            BeginScreenFade("inventory");
            float pad = 14 * _u;
            // g is the space between cells, returned by InventorySlot. It is separate from gap,
            // the padding between panels.
            float slot = InventorySlot(out float g);
            float gap = 14 * _u;   // space between panels
            float top = _top + 12 * _u, bottom = Screen.height - _bottom - pad;
            float tabH = 44 * _u;   // section banners and row buttons
            // Width of the six-column bag grid. With slot 88 and g 6: 94 × 6 − 6 = 558.
            float bagW = (slot + g) * 6 - g;
            // Hover is cleared before any cells are drawn, so only a cell hovered in this frame
            // can set it before DrawTooltip reads it at the end.
            _hoverSlot = -1;
            BeginCardFrame();

            // 1st panel: what the player wears and holds. Fills the window's height.
            float panelW = CharacterPanelWidth();
            var leftPanel = new Rect(_left + pad, top, panelW, bottom - top);
            DrawCharacterPanel(leftPanel, slot, g, tabH, gap);

            // The bag panel is the grid width plus one gap of padding on each side.
            var bagPanel = new Rect(leftPanel.xMax + pad, top, bagW + gap * 2, bottom - top);
            Panel(bagPanel);
            // PanelHeader returns the y where content starts. The container grids on the right
            // reuse this bagHead, so both columns start their grids at the same height.
            float bagHead = PanelHeader(bagPanel, "Рюкзак", "верхний ряд — быстрый доступ", tabH, gap);
            DrawGrid(c.Inv, 0, bagPanel.x + gap, bagHead, slot, g, 6);

            // A thin divider halfway down the gap under the first bag row sets that row apart from
            // the rest.
            var bar = new Rect(bagPanel.x + gap, bagHead + slot + g * 0.5f - 1 * _u, bagW, Mathf.Max(1f, 2 * _u));
            Round(bar, AccentDim, _u);

            // Item details start under the last bag row. For example, 30 slots give ceil(30 / 6) =
            // 5 rows.
            float infoY = bagHead + (slot + g) * Mathf.CeilToInt(_root.Client.Inv.Slots.Length / 6f) + g;
            DrawItemInfo(bagPanel.x + gap, infoY, bagW, bagPanel.yMax - gap - infoY);

            // 3rd panel: the open container, else the workbench.
            float p2 = bagPanel.xMax + pad;
            // The right panel takes all remaining width up to the right margin.
            var rightPanel = new Rect(p2, top, Screen.width - _right - pad - p2, bottom - top);
            Panel(rightPanel);
            float x2 = rightPanel.x + gap, w2 = rightPanel.width - gap * 2;

            Rect close;
            if (c.OpenContainer != null)
            {
                // st stays null when the open container is not a structure, and the title then
                // starts empty.
                c.Structures.All.TryGetValue(c.OpenContainerId, out var st);
                string title = st != null ? StructureDefs.Name(st.Kind) : "";
                // For vehicle containers the title comes from the vehicle: one label for vehicles
                // with a fuel tank, and the vehicle's name otherwise.
                if (Protocol.IsVehicleContainer(c.OpenContainerId) && c.Vehicles.TryGetValue(Protocol.VehicleOfContainer(c.OpenContainerId), out var vw))
                    title = VehicleFuel.HasTank(vw.Kind) ? "Кузов и бак" : "Ящик: " + vw.Def.Name;
                float bannerH = tabH;
                // The title moves right only when Icons.Draw reports that it drew an icon.
                if (st != null && Icons.Draw(new Rect(x2, top + 4 * _u, bannerH, bannerH), Icons.Structure(st.Kind)))
                    x2 += bannerH + 8 * _u;
                // The title's width stops short of the close button and a 10-unit margin.
                FitLabel(new Rect(x2, top + 4 * _u, rightPanel.xMax - gap - CloseBtnW - 10 * _u - x2, tabH),
                         title, _heading, true, 0.75f);
                HeaderRule(rightPanel, top + 4 * _u + tabH + 2 * _u, gap);
                // x2 goes back to the panel's inner edge after the title offset, so the contents
                // below line up with the panel and not with the title.
                x2 = rightPanel.x + gap;
                // As many columns as fit the panel, with at least 3. With w2 500, slot 88 and g 6:
                // 506 / 94 = 5.38, giving 5.
                int cols = Mathf.Max(3, Mathf.FloorToInt((w2 + g) / (slot + g)));  // match inventory grid width
                float panelY;
                // The first matching window type wins. Each specialised drawer returns the y below
                // its contents, and the oven controls are placed under that y.
                if (IsCupboardWindow(st))
                    panelY = DrawCupboard(st, c.OpenContainer, c.OpenContainerId, x2, bagHead, w2, rightPanel.yMax - gap, slot, g);
                else if (IsFurnaceWindow(st, c.OpenContainer))
                    panelY = DrawFurnace(st, c.OpenContainer, c.OpenContainerId, x2, bagHead, w2, slot, g);
                else if (IsTurretWindow(st))
                    panelY = DrawTurret(st, c.OpenContainer, c.OpenContainerId, x2, bagHead, w2, slot, g);
                else if (IsSupplyWindow(st))
                    panelY = DrawSupplyCrate(st, c.OpenContainer, c.OpenContainerId, x2, bagHead, w2, slot, g);
                else if (IsVehicleTankWindow(c, c.OpenContainerId, out var tv))
                    panelY = DrawVehicleTank(tv, c.OpenContainer, c.OpenContainerId, x2, bagHead, w2, slot, g);
                else
                {
                    DrawGrid(c.OpenContainer, c.OpenContainerId, x2, bagHead, slot, g, cols);
                    // Bottom of the plain grid is rows × (slot + g) − g. For example, 12 slots in
                    // 5 columns make 3 rows.
                    panelY = bagHead + (slot + g) * Mathf.CeilToInt((float)c.OpenContainer.Slots.Length / cols) - g;
                }
                // Ovens, recyclers and smelters get their controls 16 units below whatever the
                // chosen window drew.
                if (st != null && (Crafting.IsOven(st.Kind) ||
                                   st.Kind == StructureKind.Recycler || st.Kind == StructureKind.Smelter))
                    DrawOvenControls(st, x2, panelY + 16 * _u, w2);
                close = new Rect(rightPanel.xMax - gap - CloseBtnW, top + 6 * _u, CloseBtnW, tabH - 4 * _u);
            }
            else
            {
                DrawWorkbenchPanel(x2, bagHead, w2, top + 4 * _u, tabH, rightPanel.yMax - gap);
                HeaderRule(rightPanel, top + 4 * _u + tabH + 2 * _u, gap);
                close = new Rect(rightPanel.xMax - gap - CloseBtnW, top + 6 * _u, CloseBtnW, tabH - 4 * _u);
            }

            // Closing tells the server only when a container is open, then closes the screen and
            // clears the selection and the info card.
            if (Btn(close, "Закрыть", true, false, _btnSmall))
            {
                if (c.OpenContainer != null) c.SendCloseContainer();
                _root.InventoryOpen = false;
                _selectedSlot = -1;
                CloseCard();
            }
            // Toasts, the tooltip and the info card are drawn after EndScreenFade, on top of the
            // panels.
            EndScreenFade();
            DrawToasts(Screen.width / 2f, Screen.height - _bottom - 64 * _u, true);
            DrawTooltip();
            DrawInfoCard();
            // Called last, after every SlotCell has run DragSlot for this frame.
            FinishDrag();
        }

        /// <summary>Light/start button and hint rows for ovens and recyclers.</summary>
        void DrawOvenControls(Structure oven, float x, float y, float w)
        {
            // The structure's Open flag means lit for an oven and running for a recycler.
            bool lit = oven.Open;
            bool recycler = oven.Kind == StructureKind.Recycler;
            // The button is at most 45% of the column or 240 units, whichever is smaller.
            float bw = Mathf.Min(w * 0.45f, 240 * _u), bh = 60 * _u;
            // Smelters have their own controls and return before any oven or recycler label is
            // built.
            if (oven.Kind == StructureKind.Smelter) { DrawSmelterControls(oven, x, y, w, bw, bh); return; }
            string label = recycler ? (lit ? "Остановить" : "Запустить")
                         : (lit ? "Потушить" : "Зажечь");
            // While lit, the button takes an orange fill; otherwise it passes null for the colour.
            if (Btn(new Rect(x, y, bw, bh), label, true, lit,
                    color: lit ? new Color(0.55f, 0.28f, 0.08f, 0.95f) : null))
                _root.Client.SendToggleOven();
            string status = recycler
                ? (lit ? "<color=#ffa040>● Работает</color>" : "<color=#9a9a9a>○ Стоит</color>")
                : (lit ? "<color=#ffa040>● Горит</color>" : "<color=#9a9a9a>○ Не горит</color>");
            GUI.Label(new Rect(x + bw + 14 * _u, y, w - bw - 14 * _u, bh), status, _label);
            float y2 = y + bh + 12 * _u;
            float h = TabH * _u;
            // Recyclers show two hint rows; ovens show three rows of icon pairs with their
            // recipes.
            if (recycler)
            {
                Icons.Draw(new Rect(x, y2, h, h), ItemId.Gear);
                Icons.Draw(new Rect(x + h, y2, h, h), ItemId.Scrap);
                GUI.Label(new Rect(x + h * 2 + 6 * _u, y2, w, h), "Компоненты → обломки и металлолом", _note);
                y2 += h + 6 * _u;
                GUI.Label(new Rect(x, y2, w, h), "Инструменты, оружие и броня — половина рецепта", _note);
            }
            else
            {
                Icons.Draw(new Rect(x, y2, h, h), ItemId.MetalOre);
                Icons.Draw(new Rect(x + h, y2, h, h), ItemId.Scrap);
                GUI.Label(new Rect(x + h * 2 + 6 * _u, y2, w, h), "Руда → металлолом, серная руда → сера", _note);
                y2 += h + 6 * _u;
                Icons.Draw(new Rect(x, y2, h, h), ItemId.Scrap);
                Icons.Draw(new Rect(x + h, y2, h, h), ItemId.Steel);
                GUI.Label(new Rect(x + h * 2 + 6 * _u, y2, w, h), "4 металлолома + уголь → сталь (медленно)", _note);
                y2 += h + 6 * _u;
                Icons.Draw(new Rect(x, y2, h, h), ItemId.CookedMeat);
                Icons.Draw(new Rect(x + h, y2, h, h), ItemId.BakedTuber);
                GUI.Label(new Rect(x + h * 2 + 6 * _u, y2, w, h), "Мясо и клубни готовятся здесь же", _note);
            }
        }

        /// <summary>Smelter column: light button, heat bar and hint rows. Pulled out of
        /// <see cref="DrawOvenControls"/> so each structure branch stays under the complexity cap.</summary>
        void DrawSmelterControls(Structure sm, float x, float y, float w, float bw, float bh)
        {
            bool lit = sm.Open;
            // This profile supplies the fuel count and heat time shown in the hint rows.
            var p = SmelterRules.Profile(0);
            // The button is enabled only while the smelter is cold, so from here it can start a
            // run but not stop one.
            if (Btn(new Rect(x, y, bw, bh), lit ? "Греется…" : "Разжечь", !lit, lit, color:
                    lit ? new Color(0.12f, 0.30f, 0.60f, 0.95f) : null))
                _root.Client.SendToggleOven();
            // The heat fraction is shown as a truncated percentage: 0.456 reads as 45%.
            float h01 = SmelterRules.Heat01(sm);
            string status = lit ? "<color=#7fb8ff>● Нагрев " + (int)(h01 * 100f) + "%</color>"
                                : "<color=#9a9a9a>○ Холодная</color>";
            GUI.Label(new Rect(x + bw + 14 * _u, y, w - bw - 14 * _u, bh), status, _label);
            float y2 = y + bh + 10 * _u;
            // Heat is why the button reads "Греется…": show how far along it is.
            ProgressBar(new Rect(x, y2, w, Mathf.Max(6, 10 * _u)),
                        lit ? h01 : 0f, Color.Lerp(new Color(0.30f, 0.60f, 1.00f), Color.white, h01 * h01), new Color(0, 0, 0, 0.6f));
            y2 += 22 * _u;
            float h = TabH * _u;
            Icons.Draw(new Rect(x, y2, h, h), ItemId.LockedCrate);
            Icons.Draw(new Rect(x + h, y2, h, h), ItemId.BlueFuel);
            GUI.Label(new Rect(x + h * 2 + 6 * _u, y2, w - h * 2, h),
                      "Запертый ящик — слева, " + p.FuelPerRun + " канистры синего топлива — справа", _note);
            y2 += h + 6 * _u;
            // The heat time is truncated to whole seconds in the text.
            GUI.Label(new Rect(x, y2, w, h * 1.6f), (int)p.HeatSeconds + " с нагрева, потом ящик вскроется и добыча выпадет перед плавильней. Любой может вынуть ящик и сорвать плавку.", _note);
        }

        /// <summary>Storage grid of <paramref name="inv"/>; slot = x + y * cols.</summary>
        void DrawGrid(Inventory inv, int containerId, float x0, float y0, float s, float g, int cols)
        {
            for (int i = 0; i < inv.Slots.Length; i++)
            {
                // Cells are laid out row by row. With 6 columns, index 7 is column 1 of row 1.
                var rect = new Rect(x0 + (i % cols) * (s + g), y0 + (i / cols) * (s + g), s, s);
                SlotCell(rect, inv, containerId, i);
            }
        }

        /// <param name="wearAs">The equipment slot this cell stands for, or -1. Empty equipment
        /// cells draw a dim silhouette and the slot's name.</param>
        void SlotCell(Rect rect, Inventory inv, int containerId, int i, string emptyLabel = null, int wearAs = -1)
        {
            // Container -1 is the worn equipment, so the slot index itself is used as the
            // equipment slot.
            if (containerId == -1) wearAs = i;
            bool wearCell = wearAs >= 0;
            bool pickingItem = _selectedSlot >= 0;
            Vector2 mouse = Event.current.mousePosition;
            var st = inv.Slots[i];
            float cell = rect.width;
            bool selected = _selectedSlot == i && _selectedContainer == containerId;
            bool hover = rect.Contains(mouse);
            // Selected wins over target. The target look shows only while an item is picked and
            // the cursor is over this cell.
            SlotLook look = selected ? SlotLook.Selected : ((pickingItem && hover) ? SlotLook.Target : SlotLook.Normal);
            // The slot index is passed only for the bag (container 0); every other container gets
            // -1.
            DrawSlot(rect, st, look, 1f, containerId == 0 ? i : -1);
            // The empty-slot silhouette and label are drawn only during the repaint pass, and only
            // for empty equipment cells.
            if (wearCell && st.IsEmpty && Repaint)
            {
                // Slots 0, 1, 3 and 4 have their own glyph; any other slot gets the box glyph.
                Glyph slotIcon = wearAs switch { 0 => Glyph.Head, 1 => Glyph.Body, 3 => Glyph.Legs, 4 => Glyph.Bag, _ => Glyph.Box };
                DrawGlyph(new Rect(rect.x + cell * 0.26f, rect.y + cell * 0.16f, cell * 0.48f, cell * 0.48f), slotIcon,
                          new Color(1f, 1f, 1f, 0.16f));
                // GUI.color is tinted for the slot name and then restored, so later drawing is not
                // tinted.
                Color old = GUI.color;
                GUI.color = new Color(0.48f, 0.494f, 0.518f, old.a);
                // A caller's emptyLabel is used first; otherwise the name comes from the armour
                // slot matching wearAs.
                string label = emptyLabel ?? Items.SlotName((ArmorSlot)wearAs);
                FitLabel(new Rect(rect.x + 3 * _u, rect.yMax - cell * 0.30f, cell - 6 * _u, cell * 0.26f), label, _slotName, false, HoverCardDelay);
                GUI.color = old;
            }
            // Only non-empty cells record hover, and DrawTooltip reads this state after all grids
            // are drawn.
            if (hover && !st.IsEmpty) { _hoverContainer = containerId; _hoverSlot = i; _hoverRect = rect; _hoverStack = st; }
            RightClickSlot(rect, containerId, i, st);
            DragSlot(rect, containerId, i, st);
            // One target per slot: the badge, when there is one, stands in for the invisible button.
            if (!st.IsEmpty && InfoBadge(rect, st.Item)) return;
            // The invisible full-cell button closes any open card before the click is handled.
            if (GUI.Button(rect, GUIContent.none, GUIStyle.none)) { CloseCard(); ClickSlot(containerId, i, st); }
        }

        /// <summary>Short name tip for the hovered slot; once it has waited out
        /// <see cref="HoverCardDelay"/> the full hover card takes over.</summary>
        void DrawTooltip()
        {
            // Touch mode has no hover. Leaving the hover state also resets the timer, so the next
            // hover starts counting from zero.
            if (Settings.TouchMode || _hoverSlot < 0 || _hoverStack.IsEmpty) { _hoverSince = -1f; _hoverKey = -1; return; }
            // the held item is already named below the rows; don't say it twice
            if (_hoverSlot == _selectedSlot && _hoverContainer == _selectedContainer) return;
            // Container and slot are packed into one key; container 2, slot 5 gives 2005. When the
            // key changes, the hover timer restarts.
            if (_hoverKey != _hoverContainer * 1000 + _hoverSlot) { _hoverKey = _hoverContainer * 1000 + _hoverSlot; _hoverSince = Time.unscaledTime; }
            // Once the delay has passed, the full hover card replaces the short tip.
            if (Time.unscaledTime - _hoverSince > HoverCardDelay) { HoverCard(_hoverStack.Item, _hoverRect); return; }
            // While a card is showing, the short tip is not drawn.
            if (CardShowing) return;
            var def = Items.Get(_hoverStack.Item);
            var tip = "<b>" + def.Name + "</b>" + (_hoverStack.Count > 1 ? "  <color=#a8acb0>×" + _hoverStack.Count + "</color>" : "")
                      + "  <color=#7f858c>" + ItemLore.Kind(_hoverStack.Item).ToLowerInvariant() + "</color>";
            float w = TextW(_small, tip) + 24 * _u, hgt = 34 * _u;
            var r = new Rect(_hoverRect.center.x - w / 2, _hoverRect.y - hgt - 4 * _u, w, hgt);
            // When the tip would rise above the top margin, it flips below the hovered cell.
            if (r.y < _top) r.y = _hoverRect.yMax + 4 * _u;
            // The tip is clamped horizontally so it stays inside the side margins.
            r.x = Mathf.Clamp(r.x, _left + 4, Screen.width - _right - w - 4);
            Round(new Rect(r.x, r.y + 2 * _u, r.width, r.height), new Color(0f, 0f, 0f, 0.3f), 8 * _u);
            Round(r, new Color(0.03f, 0.035f, 0.045f, 0.96f), 8 * _u);
            Ring(r, new Color(1f, 1f, 1f, 0.14f), Mathf.Max(1f, _u), 8 * _u);
            GUI.Label(r, tip, _small);
        }

        void ClickSlot(int containerId, int slot, ItemStack stack)
        {
            // The first click picks a non-empty item. Nothing moves until a second click picks the
            // destination.
            if (_selectedSlot < 0)
            {
                if (stack.IsEmpty) return;   // empty: nothing to pick up
                _selectedContainer = containerId;
                _selectedSlot = slot;
                // The picked item is also passed to PutInResearchSlot.
                PutInResearchSlot(stack.Item);
                return;
            }
            // A second click on a different cell asks the server to move the item. Clicking the
            // same cell again only cancels the pick.
            if (_selectedContainer != containerId || _selectedSlot != slot)
                _root.Client.SendMoveItem(_selectedContainer, _selectedSlot, containerId, slot);
            // The selection clears either way. The move itself is only sent to the server; the
            // local inventory is not changed here.
            _selectedSlot = -1;
        }

        Inventory SelectedInventory()
        {
            var c = _root.Client;
            // Container 0 is the bag and -1 is the worn equipment.
            if (_selectedContainer == 0) return c.Inv;
            if (_selectedContainer == -1) return c.Wear;
            // Any other id counts only while that container is still the open one. Otherwise null
            // is returned, and DrawItemInfo falls back to its hint text.
            if (_selectedContainer != c.OpenContainerId) return null;
            return c.OpenContainer;
        }

        /// <summary>The selected item under the bag: icon, name, stats and its action buttons.</summary>
        void DrawItemInfo(float x, float y, float w, float h)
        {
            // The details box is skipped when there is less than one tab height of room.
            if (h < TabH * _u) return;
            var inv = SelectedInventory();
            var box = new Rect(x, y, w, h);
            Round(box, new Color(1f, 1f, 1f, 0.035f), 12 * _u);
            Ring(box, new Color(1f, 1f, 1f, 0.05f), Mathf.Max(1f, _u), 12 * _u);
            // This also catches a selected index beyond the inventory's length and a slot emptied
            // since it was picked.
            if (_selectedSlot < 0 || inv == null || _selectedSlot >= inv.Slots.Length || inv.Slots[_selectedSlot].IsEmpty)
            {
                GUI.Label(new Rect(x + 16 * _u, y, w - 32 * _u, h), Settings.TouchMode
                    ? "<color=#8a8e94>Нажмите на вещь, чтобы узнать о ней, затем на другую ячейку, чтобы переложить. «¡» — где добыть и для чего.</color>"
                    : "<color=#8a8e94>Нажмите на вещь, затем на другую ячейку, чтобы переложить. Наведите на «¡» — где добыть и для чего.</color>", _noteC);
                return;
            }
            var st = inv.Slots[_selectedSlot];
            var def = Items.Get(st.Item);
            float pad = 12 * _u;
            // The icon is a square that fits the box height minus padding, capped at 104 units.
            float ico = Mathf.Min(h - pad * 2, 104 * _u);
            var icoRect = new Rect(x + pad, y + pad, ico, ico);
            Round(icoRect, new Color(0f, 0f, 0f, 0.28f), 10 * _u);
            Icons.Draw(icoRect, st.Item);
            float tx = x + pad * 2 + ico;
            float tw = w - (tx - x) - pad;
            float bh = Mathf.Max(TabH * _u, 34f);
            float bw = 116 * _u;
            // Buttons are placed from the right edge leftward. bx moves left by each button's
            // width plus 6 units of spacing.
            float bx = x + w - pad;
            float by = y + h - pad - bh;
            // The drop button is offered only for the bag and the worn equipment, not for open
            // containers.
            if (_selectedContainer == 0 || _selectedContainer == -1)
            {
                bx -= bw;
                if (Btn(new Rect(bx, by, bw, bh), "Выбросить", true, false, _btnSmall))
                {
                    _root.Client.SendDropItem(_selectedContainer, _selectedSlot);
                    _selectedSlot = -1;
                    return;
                }
                bx -= 6 * _u;
            }
            // Salvage is offered only for items in the bag.
            int scrap = _selectedContainer == 0 ? Salvage.HandScrap(st.Item) : 0;
            if (scrap > 0)
            {
                float sw = bw + 24 * _u;
                bx -= sw;
                if (Btn(new Rect(bx, by, sw, bh), "Разобрать +" + scrap, true, false, _btnSmall,
                        new Color(0.28f, 0.2f, 0.07f, 0.92f)))
                {
                    _root.Client.SendSalvage(_selectedSlot);
                    // The selection is kept while more than one item remains in the stack, so it
                    // still points at the rest.
                    if (st.Count <= 1) _selectedSlot = -1;
                    return;
                }
                bx -= 6 * _u;
            }
            // For armour the button takes the item off when it is in the worn equipment, and puts
            // it on when it is anywhere else.
            if (def.Use == ItemUse.Armor)
            {
                bool worn = _selectedContainer == -1;
                bx -= bw;
                if (Btn(new Rect(bx, by, bw, bh), worn ? "Снять" : "Надеть", true, true, _btnSmall))
                {
                    if (worn) _root.Client.SendMoveItem(-1, _selectedSlot, 0, -1);
                    else _root.Client.SendMoveItem(_selectedContainer, _selectedSlot, -1, -1);
                    _selectedSlot = -1;
                }
                bx -= 6 * _u;
            }
            // The info button is a square placed to the left of the other buttons. It toggles the
            // item card, anchored at the icon.
            var infoBtn = new Rect(bx - bh, by, bh, bh);
            if (Btn(infoBtn, "", true, CardPinnedFor(st.Item), _btnSmall)) ToggleCard(st.Item, icoRect);
            DrawInfoGlyph(infoBtn, 0.95f);
            Shadowed(new Rect(tx, y + pad - 2 * _u, tw, 28 * _u),
                     "<b>" + def.Name + "</b>" + (st.Count > 1 ? "  <color=#a8acb0>×" + st.Count + "</color>" : ""), _label);
            GUI.Label(new Rect(tx, y + pad + 24 * _u, tw, 20 * _u), "<color=#e0a850>" + ItemLore.Kind(st.Item) + "</color>", _smallL);
            string stats = Items.StatsText(def);
            float textY = y + pad + 48 * _u;
            // Each extra stat line is joined with a newline only when earlier text exists, so the
            // block never starts with a blank line.
            if (Weapons.IsFirearm(st.Item))
                stats = (stats != "" ? stats + "\n" : "") + "В магазине " + st.Ammo + " / " + Weapons.Get(st.Item).MagSize
                        + ", патроны: " + Items.Get(def.Ammo).Name.ToLowerInvariant();
            if (Durability.Has(st.Item))
                stats = (stats != "" ? stats + "\n" : "") + Durability.Text(st);
            string slots = SlotBadges.SlotsText(st);
            if (slots != "") stats = (stats != "" ? stats + "\n" : "") + slots;
            string sight = SightLine(st);
            if (sight != null) stats = stats + "\n" + sight;
            if (Attachments.IsAttachment(st.Item))
                stats = (stats != "" ? stats + "\n" : "") + "Подходит: " + Attachments.FitsText(st.Item);
            string text = (stats != "" ? "<color=#c8d8a0>" + stats + "</color>\n" : "") + "<color=#c8ccd0>" + def.Desc + "</color>";
            // DrawAttachRow returns the height it used at the bottom of the text area, and the
            // description label shrinks by that much.
            float attach = DrawAttachRow(new Rect(tx, textY, tw, by - textY - 4 * _u), _selectedContainer, _selectedSlot, st);
            GUI.Label(new Rect(tx, textY, tw, by - textY - 4 * _u - attach), text, _richSmall);
        }
    }
}
