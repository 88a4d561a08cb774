/*
 * Lays out and draws the build and character parts of the HUD: the hammer panel for a targeted
 * structure, the block picker with its tooltip, the selected-block pill, the character window with
 * a rotatable avatar preview, and the hit marker. LayoutHammerPanel fills _hammerRows,
 * _hammerGrades, _hammerDoor and the button rects, and DrawHammerPanel reads them back, so layout
 * must run before drawing in a frame. PlaceClear finds free screen space around the other
 * controls, the picker, the _buildPill stored by DrawBuildInfo, and the reticle.
 * DrawCharacterPanel stamps _previewFrame and _previewRect each time it draws, and TickPreview
 * uses that stamp to keep the avatar preview alive or hide it.
 */
using System;
using UnityEngine;
using GaldaLix.Shared;

namespace GaldaLix.Client
{
    public sealed partial class Hud : MonoBehaviour
    {
        // —————————————————— своп: авто‑укладка панели сборщика ——————————————————
        void LayoutHammerPanel()
        {
            // The target counts only while the hammer is held; otherwise s is null and the panel
            // is hidden below.
            var s = _root.HoldingHammer ? _root.HammerTarget : null;
            // Everything is reset on every call, and all panel buttons are moved to Hidden, so any
            // button not laid out again below stays off-screen.
            _hammerRows.Clear();
            _hammerGrades.Clear();
            _hammerDoor = false;
            foreach (var b in _upgrade) b.Rect = Hidden;
            _rotate.Rect = Hidden; _demolish.Rect = Hidden;
            if (s == null) { _hammerPanel = Hidden; return; }

            // Укрепление двери — ОТДЕЛЬНЫЙ путь: каркас↔броня, другой рецепт, не за
            // грейдом.
            var door = StructureDefs.IsDoor(s.Kind) ? StructureDefs.DoorUpgrade(s.Kind) : StructureKind.None;
            // The door path adds exactly one row, reusing _upgrade[0], and records Wood as its
            // grade; DrawHammerPanel ignores that grade when _hammerDoor is set and asks
            // DoorUpgradeCost for the price instead.
            if (door != StructureKind.None)
            {
                _hammerDoor = true;
                _upgrade[0].Label = door == StructureKind.ArmoredDoor ? "Укреплённая" : "Железная";
                _hammerRows.Add(_upgrade[0]); _hammerGrades.Add(BuildGrade.Wood);
            }
            else
                foreach (var g in UpgradeRules.Targets(s.Kind, s.Grade))
                {
                    // Each target grade uses the button at its own index in UpgradeGrades, and
                    // grades missing from that array are skipped. Row order therefore follows the
                    // order of Targets, while the button used follows UpgradeGrades.
                    var i = Array.IndexOf(UpgradeGrades, g);
                    if (i < 0) continue;
                    _upgrade[i].Label = StructureDefs.GradeName(g);
                    _hammerRows.Add(_upgrade[i]); _hammerGrades.Add(g);
                }

            // Picking up and demolishing share one button; its label prefers "pick up" whenever
            // that is allowed.
            bool rotate   = _root.CanEditTarget  && StructureDefs.CanRotate(s.Kind);
            bool takeDown = _root.CanPickUpTarget || _root.CanDemolishTarget;
            _demolish.Label = _root.CanPickUpTarget ? "Забрать" : "Снести";
            // A non-null repair cost means the repair line is shown; DrawHammerPanel repeats the
            // same call to draw it.
            bool repair = StructureDefs.RepairCost(s.Kind, s.Grade, s.Hp) != null;

            // When no action is available, the panel is hidden even though a target exists.
            if (_hammerRows.Count == 0 && !rotate && !takeDown && !repair) { _hammerPanel = Hidden; return; }

            float panelW = 244f * _u, pad = 10f * _u, titleH = 50f * _u,
                  rowH = 46f * _u, gap = 5f * _u, btnH = 44f * _u, repairRowH = 30f * _u;
            // Example at _u = 1 with two upgrade rows, repair, and a button row: 10 + 50 +
            // 2·(46+5) + 30 + (44+5) + 10 = 251.
            float panelH = pad + titleH
                         + (_hammerRows.Count > 0 ? _hammerRows.Count * (rowH + gap) : 0f)
                         + (repair ? repairRowH : 0f)
                         + (rotate || takeDown ? btnH + gap : 0f) + pad;
            // Before this call every panel button was given the Hidden rect, and PlaceClear skips
            // those buttons, so the panel does not avoid its own contents.
            _hammerPanel = PlaceClear(panelW, panelH);

            // Rows stack downward from just below the title block, each one advancing by the row
            // height plus the gap.
            float y = _hammerPanel.y + pad + titleH;
            for (int i = 0; i < _hammerRows.Count; i++)
            {
                _hammerRows[i].Rect = new Rect(_hammerPanel.x + pad, y, panelW - pad * 2f, rowH);
                y += rowH + gap;
            }
            // This only reserves height. DrawHammerPanel draws the repair label and chips itself,
            // just below the last upgrade row.
            if (repair) y += repairRowH;   // ремонтная строка — НИЖЕ, не в кнопочный ряд
            if (rotate || takeDown)
            {
                // Two buttons share the inner width minus one gap. At _u = 1 that is (244 − 20 −
                // 5) / 2 = 109.5 each, while a single button spans 224.
                float bw = rotate && takeDown ? (panelW - pad * 2f - gap) / 2f : panelW - pad * 2f;
                float bx = _hammerPanel.x + pad;
                if (rotate)   { _rotate.Rect   = new Rect(bx, y, bw, btnH); bx += bw + gap; }
                if (takeDown) { _demolish.Rect = new Rect(bx, y, bw, btnH); }
            }
        }

        /// Первое свободное место справа от прицела, куда влезает прямоугольник: колонки
        /// идут от правого края к прицелу, в каждой — сверху вниз. Если места нет —
        /// у правого края под панелью выбора.
        Rect PlaceClear(float w, float h)
        {
            // The obstacle list is rebuilt on every call, from the current control positions.
            _obstacles.Clear();
            var pf = Settings.Hud;
            foreach (var b in _root.Controls.Buttons)
            {
                // Hidden buttons and the hammer panel's own buttons are skipped, so the panel
                // never tries to avoid itself.
                if (b.Rect.width <= 0f || _upgrade.Contains(b) || b == _rotate || b == _demolish) continue;
                float bx = b.Rect.x, by = b.Rect.y, bw = b.Rect.width, bh = b.Rect.height;
                // Apply takes the rect through ref parameters, so each obstacle is built from the
                // rect after the HUD settings have adjusted it.
                if (b.Id != null) pf.Apply(b.Id, ref bx, ref by, ref bw, ref bh, _u,
                    Screen.width, Screen.height);
                // Each button obstacle is padded by 6·_u on every side, to keep the panel from
                // touching it.
                _obstacles.Add(new Rect(bx - 6 * _u, by - 6 * _u, bw + 12 * _u, bh + 12 * _u));
            }
            if (_pickerRect.width > 0f)  _obstacles.Add(_pickerRect);
            if (_buildPill.width > 0f)   _obstacles.Add(_buildPill);
            float cx = Screen.width / 2f, cy = Screen.height / 2f;
            // The 380×300 zone around the screen centre blocks placement, and its right edge is
            // also where the column search stops.
            var reticle = new Rect(cx - 190f * _u, cy - 150f * _u, 380f * _u, 300f * _u);
            _obstacles.Add(reticle);
            if (!Settings.TouchMode) _obstacles.Add(StatusRect());

            float m = 18f * _u, step = 14f * _u;
            // right is the x at which a rect of width w ends m short of the right inset.
            float right = Screen.width - _right - m - w;
            float top   = _top + 46f * _u;
            // bottom is the lowest starting y at which the rect still ends 100·_u above the bottom
            // inset.
            float bottom = Screen.height - _bottom - 100f * _u - h;   // над плашкой оружия
            // Columns move left in steps of 42·_u and rows move down in steps of 14·_u. The first
            // clear spot wins, which favours the right side and the top. If right lies left of the
            // reticle, or top is below bottom, no candidate is tried at all.
            for (float x = right; x >= reticle.xMax - 1f; x -= step * 3f)
              for (float y = top; y <= bottom; y += step)
            {
                var r = new Rect(x, y, w, h);
                bool clear = true;
                foreach (var o in _obstacles) if (o.Overlaps(r)) { clear = false; break; }
                if (clear) return r;
            }
            // The fallback sits in the rightmost column, under the picker when the picker reaches
            // lower than top, and it may overlap other items.
            return new Rect(right, Mathf.Max(top, _pickerRect.yMax + 8f * _u), w, h);
        }

        // Панель выбора блока: вкладки разделов и плитки блоков с ценой, замком и клавишей.
        void DrawPicker()
        {
            // The picker is drawn only in build mode.
            if (!_root.BuildMode) return;
            var inv = _root.Client.Inv;
            for (int t = 0; t < _buildTabs.Count; t++)
            {
                var tab = _buildTabs[t];
                if (tab.Rect.width <= 0f) continue;
                var r = tab.Rect;
                float rad = r.height * 0.5f;
                // Fill colour priority runs highlighted, then held, then the plain glass colour.
                Round(r, tab.Highlight ? new Color(0.36f, 0.25f, 0.09f, 0.86f)
                       : tab.Held ? new Color(1f, 1f, 1f, 0.3f) : GlassCol, rad);
                // The faint top-half fill gives the tab a sheen.
                RoundTop(new Rect(r.x, r.y, r.width, r.height * 0.5f), new Color(1f, 1f, 1f, 0.045f), rad);
                Ring(r, tab.Highlight ? Accent : new Color(1f, 1f, 1f, 0.26f),
                     tab.Highlight ? Mathf.Max(1.5f, 2f * _u) : Mathf.Max(1f, 1.2f * _u), rad);
                Shadowed(r, tab.Label, _btnSmall, 1f);
            }
            for (int i = 0; i < _buildBar.Count; i++)
            {
                var b = _buildBar[i];
                if (b.Rect.width <= 0f) continue;
                // Tiles read BuildKinds and _buildKeyNames at the same index as _buildBar, so the
                // three lists must stay aligned.
                var kind = BuildKinds[i];
                // A locked piece is never shown as affordable; its cost is not checked at all.
                bool locked = !TechTree.PieceAllowed(kind, _root.Client.Blueprints);
                bool afford = !locked && inv.Has(StructureDefs.Cost(kind));
                var r = b.Rect;
                float rad = 12f * _u;
                Round(r, b.Highlight ? new Color(0.3f, 0.22f, 0.1f, 0.88f)
                       : b.Held ? ButtonDown : new Color(0.06f, 0.07f, 0.08f, 0.62f), rad);
                RoundTop(new Rect(r.x, r.y, r.width, r.height * 0.5f), new Color(1f, 1f, 1f, 0.04f), rad);
                Ring(r, b.Highlight ? Accent : afford ? SlotEdge : new Color(BadCol.r, BadCol.g, BadCol.b, 0.55f),
                     b.Highlight ? Mathf.Max(2f, 2.5f * _u) : Mathf.Max(1f, _u), rad);
                var icon = new Rect(r.x + r.width * 0.17f, r.y + r.height * 0.04f, r.width * 0.66f, r.height * 0.66f);
                // When Icons.Draw returns false, the full name is drawn in the icon area instead.
                // Tiles the player cannot afford are drawn at 0.4 opacity.
                if (!Icons.Draw(icon, Icons.Structure(kind), afford ? 1f : 0.4f))
                    GUI.Label(icon, StructureDefs.Name(kind), _slotName);
                if (locked)
                    DrawLock(new Rect(r.xMax - r.width * 0.36f, r.y + r.height * 0.06f, r.width * 0.3f, r.width * 0.3f), LockColor);
                // _slotName is a shared style. Its colour is changed for this label and set back
                // to white right after, or later labels would inherit the red.
                _slotName.normal.textColor = afford ? new Color(0.9f, 0.91f, 0.93f) : BadCol;
                GUI.Label(new Rect(r.x - 4f * _u, r.yMax - r.height * 0.32f, r.width + 8f * _u, r.height * 0.3f),
                          ShortName(kind), _slotName);
                _slotName.normal.textColor = Color.white;
                // Key hints are drawn only outside touch mode.
                if (!Settings.TouchMode)
                    GUI.Label(new Rect(r.x + 6f * _u, r.y + 3f * _u, r.width, 18f * _u), _buildKeyNames[i], _tileKey);
            }
            DrawPickerTooltip();
        }

        // Подсказка под плиткой, над которой стоит указатель: имя и цена.
        void DrawPickerTooltip()
        {
            // The code returns unless touch mode is on and no touches are active.
            if (!Settings.TouchMode || Input.touchCount > 0) return;
            // Input.mousePosition counts y from the bottom of the screen, while GUI counts it from
            // the top, so y is flipped.
            var mouse = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            for (int i = 0; i < _buildBar.Count; i++)
            {
                var b = _buildBar[i];
                if (b.Rect.width <= 0f || !b.Rect.Contains(mouse)) continue;
                var kind = BuildKinds[i];
                string name = StructureDefs.Name(kind);
                float chip = 34f * _u;
                float nameW = TextW(_small, name) + 20f * _u;
                var cost = StructureDefs.Cost(kind);
                float costW = 0f;
                if (cost != null)
                    foreach (var c in cost)
                        costW += chip + TextW(_badge, CountText(c.Count)) + 18f * _u;
                var r = new Rect(b.Rect.x, b.Rect.yMax + 6f * _u, nameW + costW + 12f * _u, chip + 8f * _u);
                // The clamp keeps the tooltip 4 px inside the left and right insets.
                r.x = Mathf.Clamp(r.x, _left + 4f, Screen.width - _right - r.width - 4f);
                Round(r, new Color(0.03f, 0.035f, 0.045f, 0.96f), 8f * _u);
                Ring(r, new Color(1f, 1f, 1f, 0.14f), Mathf.Max(1f, _u), 8f * _u);
                GUI.Label(new Rect(r.x + 10f * _u, r.y, nameW, r.height), name, _smallL);
                CostChips(r.x + nameW + 6f * _u, r.y + 4f * _u, chip, cost, false, 9999f);
                // Only the first hovered tile gets a tooltip.
                return;
            }
        }

        // Плашка выбранного блока: имя, цена, итог примерки и подсказка по клавишам.
        void DrawBuildInfo(float cx)
        {
            string name = StructureDefs.Name(_root.BuildKind);
            var cost = StructureDefs.Cost(_root.BuildKind);
            float chip = 40f * _u;
            float nameW = TextW(_heading, name);
            float costW = 0f;
            if (cost != null)
                foreach (var c in cost)
                    costW += chip + TextW(_badge, CountText(c.Count)) + 18f * _u;
            float w = nameW + costW + 40f * _u;
            // The pill is centred on cx at _top + 46·_u, the same y that PlaceClear starts its
            // search from.
            var pill = new Rect(cx - w / 2f, _top + 46f * _u, w, chip + 8f * _u);
            Panel(pill, 0.9f);
            Shadowed(new Rect(pill.x + 16f * _u, pill.y, nameW + 4f, pill.height), name, _heading, 1f);
            CostChips(pill.x + 26f * _u + nameW, pill.y + 4f * _u, chip, cost, false, 9999f);
            float y = pill.yMax + 4f * _u;
            string line = "";
            if (_root.HasGhost)
            {
                line = _root.GhostResult != BuildResult.Ok ? Build.ResultText(_root.GhostResult) : "";
                // Stability is appended only for pieces that are not deployable and not
                // foundations, and only for these four ghost results.
                if (!StructureDefs.IsDeployable(_root.BuildKind)
                    && _root.BuildKind != StructureKind.Foundation
                    && _root.BuildKind != StructureKind.TriFoundation
                    && (_root.GhostResult == BuildResult.Ok
                        || _root.GhostResult == BuildResult.Unstable
                        || _root.GhostResult == BuildResult.Blocked
                        || _root.GhostResult == BuildResult.TooFar))
                    line = (line == "" ? "" : line + "   ") + "Устойчивость " + _root.GhostStability + "%";
                if (_root.GhostNote != "")
                    line = (line == "" ? "" : line + "   ") + _root.GhostNote;
                if (!TechTree.PieceAllowed(_root.BuildKind, _root.Client.Blueprints))
                    line = "Закрыто: откройте в дереве технологий у верстака" + (line == "" ? "" : "   " + line);
                if (line != "")
                    Shadowed(new Rect(cx - 400f * _u, y, 800f * _u, 26f * _u), line, _small, 1f);
            }
            // The pill rect is kept so that PlaceClear treats it as an obstacle.
            _buildPill = pill;
            // The keyboard hint is drawn 6·_u below the picker, and only outside touch mode.
            if (!Settings.TouchMode)
                Shadowed(new Rect(cx - 450f * _u, _pickerRect.yMax + 6f * _u, 900f * _u, 26f * _u),
                    "<color=#c8ccd0>ЛКМ — поставить   1–9 — блок   Shift+1–6 — раздел   колесо — по всем   B — выйти</color>",
                    _small, 1f);
        }

        /// <summary>
        /// Colour of the small swatch on each upgrade row; any grade not listed here gets the gold
        /// default.
        /// </summary>
        static Color GradeSwatch(BuildGrade g)
        {
            switch (g)
            {
                case BuildGrade.Wood:  return new Color(0.62f, 0.44f, 0.26f);
                case BuildGrade.Stone: return new Color(0.62f, 0.62f, 0.6f);
                case BuildGrade.Metal: return new Color(0.5f, 0.55f, 0.6f);
                case BuildGrade.Steel: return new Color(0.78f, 0.82f, 0.88f);
                default:               return new Color(0.82f, 0.72f, 0.42f);
            }
        }

        // Панель молотка: имя, грейд/замок, прочность, строки улучшения и ремонт.
        void DrawHammerPanel()
        {
            var s = _root.HammerTarget;
            // A zero-width panel means LayoutHammerPanel hid it this frame.
            if (s == null || _hammerPanel.width <= 0f) return;
            var p = _hammerPanel;
            float pad = 10f * _u;
            Panel(p, 0.92f);
            string name = StructureDefs.Name(s.Kind);
            Shadowed(new Rect(p.x + pad, p.y + pad - 2f * _u, p.width - pad * 2f, 24f * _u), "<b>" + name + "</b>", _smallL, 1f);
            string grade = StructureDefs.IsGraded(s.Kind) ? StructureDefs.GradeName(s.Grade) : "";
            if (StructureDefs.IsDoor(s.Kind))
                grade = (s.Lock & 1) != 0 ? "<color=#ff8a70>заперта кодом</color>" : "<color=#8ee08e>разблокирована</color>";
            string hp = StructureDefs.Indestructible(s.Kind)
                ? "не ломается"
                : Mathf.CeilToInt(s.Hp) + " / " + (int)StructureDefs.MaxHp(s);
            var info = new Rect(p.x + pad, p.y + pad + 20f * _u, p.width - pad * 2f, 18f * _u);
            GUI.Label(info, "<color=#a8acb0>" + grade + "</color>", _note);
            // Both labels share one rect; the two styles put the grade on the left and the HP on
            // the right.
            GUI.Label(info, "<color=#a8acb0>" + hp + "</color>", _noteR);
            float maxHp = StructureDefs.MaxHp(s);
            // The bar is skipped when max HP is 1 or less. Its colour moves from BadCol to GoodCol
            // as the health fraction rises.
            if (!StructureDefs.Indestructible(s.Kind) && maxHp > 1f)
                ProgressBar(new Rect(p.x + pad, p.y + pad + 42f * _u, p.width - pad * 2f, 4f * _u),
                    Mathf.Clamp01(s.Hp / maxHp), Color.Lerp(BadCol, GoodCol, s.Hp / maxHp), null);
            float edit = _root.Client.EditSecondsLeft(s);
            // The demolish countdown shows only on the player's own structures; for example, 125
            // seconds left reads "2:05".
            if (edit > 0f && s.Owner == _root.Client.MyId)
                GUI.Label(new Rect(p.x + pad, p.y + pad, p.width - pad * 2f, 20f * _u),
                    string.Format("<color=#a8acb0>снос {0}:{1:00}</color>", (int)edit / 60, (int)edit % 60), _noteR);

            var inv = _root.Client.Inv;
            bool keys = !Settings.TouchMode;
            for (int i = 0; i < _hammerRows.Count; i++)
            {
                var row = _hammerRows[i];
                var r = row.Rect;
                var g = _hammerGrades[i];
                // Door rows always use the door upgrade cost and ignore g.
                var cost = _hammerDoor ? StructureDefs.DoorUpgradeCost(s.Kind) : UpgradeRules.Cost(s.Kind, g);
                bool afford = inv.Has(cost);
                float rad = 10f * _u;
                Round(r, row.Held ? new Color(1f, 1f, 1f, 0.26f)
                       : afford ? new Color(0.12f, 0.16f, 0.12f, 0.72f) : new Color(0.2f, 0.07f, 0.06f, 0.72f), rad);
                Ring(r, afford ? new Color(GoodCol.r, GoodCol.g, GoodCol.b, 0.45f) : new Color(BadCol.r, BadCol.g, BadCol.b, 0.5f),
                     Mathf.Max(1f, 1.2f * _u), rad);
                float sw = r.height * 0.42f;
                Round(new Rect(r.x + 9f * _u, r.center.y - sw / 2f, sw, sw),
                      _hammerDoor ? new Color(0.5f, 0.55f, 0.6f) : GradeSwatch(g), 4f * _u);
                float tx = r.x + 16f * _u + sw;
                // Touch mode shows no key. The door row and the first grade row show R, and the
                // other rows show Alt plus the grade's enum integer.
                string key = !keys ? "" : !_hammerDoor && i != 0 ? "Alt+" + (int)g : "R";
                // With a key hint, the label takes the upper half of the row; without one, it
                // takes the full height.
                Shadowed(new Rect(tx, r.y + 2f * _u, r.width, r.height * (key != "" ? 0.52f : 0.96f)),
                         "<b>" + row.Label + "</b>", _smallL, 1f);
                if (key != "")
                    GUI.Label(new Rect(tx, r.y + r.height * 0.5f, 80f * _u, r.height * 0.45f),
                              "<color=#9aa0a6>" + key + "</color>", _note);
                float ch = r.height * 0.62f;
                float cw = CostWidth(cost, ch);
                // Cost chips are right-aligned 7·_u inside the row, and their size is 62% of the
                // row height.
                CostChips(r.xMax - 7f * _u - cw, r.y + (r.height - ch) / 2f, ch, cost, false, 9999f);
            }

            var repair = StructureDefs.RepairCost(s.Kind, s.Grade, s.Hp);
            if (repair != null)
            {
                // The y here matches the layout: 5·_u below the last row, or pad plus 50·_u
                // (titleH) when there are no rows.
                float y = _hammerRows.Count > 0 ? _hammerRows[_hammerRows.Count - 1].Rect.yMax + 5f * _u : p.y + pad + 50f * _u;
                GUI.Label(new Rect(p.x + pad, y, 90f * _u, 26f * _u),
                          "<color=#c8ccd0>Ремонт" + (keys ? " (ЛКМ)" : "") + "</color>", _note);
                float ch = 24f * _u;
                float cw = CostWidth(repair, ch);
                CostChips(p.xMax - pad - cw, y + 1f * _u, ch, repair, false, 9999f);
            }
            // The hotkey hint sits just below the panel when either the rotate button or the
            // take-down button is visible.
            if (keys && (_rotate.Rect.width > 0f || _demolish.Rect.width > 0f))
                GUI.Label(new Rect(p.x, p.yMax + 2f * _u, p.width, 18f * _u),
                          "<color=#9aa0a6>T — повернуть · G — снести</color>", _noteC);
        }

        /// <summary>
        /// Sums the chip size, the count text and 12·_u for each cost, plus 6·_u between items. For
        /// two costs with h = 24, texts 10 and 14 wide, and _u = 1, that is 46 + 56 = 102.
        /// </summary>
        float CostWidth(ItemCost[] costs, float h)
        {
            if (costs == null) return 0f;
            float w = 0f;
            for (int i = 0; i < costs.Length; i++)
                w += h + TextW(_badge, CountText(costs[i].Count)) + 12f * _u + (i > 0 ? 6f * _u : 0f);
            return w;
        }

        // Модель в окошке персонажа живёт, пока панель рисуется (не дольше двух кадров без неё).
        void TickPreview(float dt)
        {
            // The preview stays visible only while DrawCharacterPanel has stamped _previewFrame
            // within the last two frames.
            bool visible = _root != null && _root.Client != null && _root.InGame
                           && Time.frameCount - _previewFrame <= 2;
            if (!visible)
            {
                if (_preview != null) _preview.Hide();
                return;
            }
            if (_preview == null) _preview = new AvatarPreview();
            var c = _root.Client;
            // After a drag, the spin keeps turning and decays by exp(−4·dt), to about 37% after
            // 0.25 s; updates stop once it falls to 0.5 or below.
            if (!_previewDragging && Mathf.Abs(_previewSpin) > 0.5f)
            {
                _preview.Yaw += _previewSpin * dt;
                _previewSpin *= Mathf.Exp(-dt * 4f);
            }
            // Show is called on every visible tick, with the panel's current size rounded to whole
            // pixels.
            _preview.Show(c.MyId, c.Wear, HeldForPreview(),
                Mathf.RoundToInt(_previewRect.width), Mathf.RoundToInt(_previewRect.height), dt);
        }

        /// <summary>
        /// Build mode, an out-of-range slot, or an empty slot all give ItemId.None, so nothing is
        /// drawn in the model's hand.
        /// </summary>
        ItemId HeldForPreview()
        {
            var inv = _root.Client.Inv;
            int slot = _root.HotbarSlot;
            if (_root.BuildMode || slot < 0 || slot >= inv.Slots.Length || inv.Slots[slot].IsEmpty)
                return ItemId.None;
            return inv.Slots[slot].Item;
        }

        /// <summary>
        /// Disposes the avatar preview when the HUD is destroyed, and clears the field.
        /// </summary>
        void OnDestroy()
        {
            if (_preview != null) _preview.Dispose();
            _preview = null;
        }

        /// <summary>
        /// Draws a rounded protection badge, green when protection is above zero and grey
        /// otherwise.
        /// </summary>
        void ProtectionChip(Rect chip, string text, int prot)
        {
            Round(chip, prot > 0 ? new Color(0.2f, 0.32f, 0.18f, 0.85f) : new Color(0.16f, 0.17f, 0.19f, 0.85f), chip.height / 2f);
            FitLabel(new Rect(chip.x + 11f * _u, chip.y, chip.width - 18f * _u, chip.height), text, _smallL, false, 0.75f);
        }

        // Окно персонажа: модель, броня слева, спина и вещь в руке справа, защита.
        void DrawCharacterPanel(Rect panel, float s, float g, float headH, float pad)
        {
            var c = _root.Client;
            Panel(panel, 1f);
            int prot = Mathf.RoundToInt(Items.Protection(c.Wear) * 100f);
            float top = PanelHeader(panel, "Персонаж", "", headH, pad);
            var view = new Rect(panel.x + pad, top, panel.width - pad * 2f, panel.yMax - pad - top);
            // The cell size is the smallest of s, a quarter of the view width, and the height
            // share for four slots plus the hint, then floored. With s = 64, a 300×400 view and _u
            // = 1: min(64, 75, 78.7) = 64.
            float cell = Mathf.Floor(Mathf.Min(s, view.width * 0.25f, (view.height - 30f * _u) / 4.7f));
            string protText = "Защита  <b>" + prot + "%</b>";
            float chipW = TextW(_smallL, protText) + 22f * _u;
            float chipH = 30f * _u;
            // The chip goes in the header when the title, a 14·_u gap, the chip and both pads fit
            // across the panel.
            bool inHeader = pad + TextW(_heading, "Персонаж") + 14f * _u + chipW + pad <= panel.width;
            float innerW = Mathf.Min(chipW, view.width - cell - 24f * _u);
            var chip = inHeader
                ? new Rect(panel.xMax - pad - chipW, panel.y + 4f * _u + (headH - chipH) / 2f, chipW, chipH)
                : new Rect(view.xMax - 6f * _u - innerW, view.y + 6f * _u, innerW, chipH);
            // The header chip is drawn before the view. The fallback chip is drawn after the view
            // background, so it stays on top.
            if (inHeader) ProtectionChip(chip, protText, prot);
            _previewRect = view;
            // These stamps keep TickPreview showing the model at this size.
            _previewFrame = Time.frameCount;

            // The backgrounds and the preview texture are drawn only during Repaint events.
            if (Repaint)
            {
                float rad = 12f * _u;
                Round(view, new Color(0.075f, 0.085f, 0.1f, 1f), rad);
                var tex = _preview != null ? _preview.Texture : null;
                if (tex != null)
                    GUI.DrawTexture(view, tex, ScaleMode.StretchToFill, false, 0f, Color.white, 0f, rad);
                else
                    DrawGlyph(new Rect(view.center.x - view.width * 0.25f, view.y + view.height * 0.2f,
                                       view.width * 0.5f, view.height * 0.5f), Glyph.Body, new Color(1f, 1f, 1f, 0.08f));
                // The darker strips on both sides sit behind the slot columns.
                Round(new Rect(view.x, view.y, cell + 14f * _u, view.height), new Color(0f, 0f, 0f, 0.18f), rad);
                Round(new Rect(view.xMax - cell - 14f * _u, view.y, cell + 14f * _u, view.height), new Color(0f, 0f, 0f, 0.18f), rad);
                Ring(view, new Color(1f, 1f, 1f, 0.06f), Mathf.Max(1f, _u), rad);
            }
            if (!inHeader) ProtectionChip(chip, protText, prot);

            float leftX = view.x + 6f * _u;
            float rightX = view.xMax - cell - 6f * _u;
            var armor = new[] { ArmorSlot.Head, ArmorSlot.Body, ArmorSlot.Legs, ArmorSlot.Feet };
            var rows = new[] { 0.04f, 0.27f, 0.51f, 0.75f };
            for (int i = 0; i < armor.Length; i++)
            {
                int slot = (int)armor[i];
                if (slot >= c.Wear.Slots.Length) continue;
                // Each armour row sits at its share of the height, but is capped so the rows below
                // it still fit above the 26·_u hint. Row i leaves (3 − i) more cells and gaps
                // beneath it.
                float y = view.y + Mathf.Min(view.height * rows[i],
                    view.height - cell - 26f * _u - (armor.Length - 1 - i) * (cell + g));
                SlotCell(new Rect(leftX, y, cell, cell), c.Wear, -1, slot, null, -1);
            }
            float backY = view.y + view.height * 0.3f;
            // Wear slot 4 is drawn in the right column, and only if the wear container has more
            // than four slots.
            if (c.Wear.Slots.Length > 4)
                SlotCell(new Rect(rightX, backY, cell, cell), c.Wear, -1, 4, null, -1);
            int held = _root.HotbarSlot;
            if (held >= 0 && held < c.Inv.Slots.Length)
            {
                float y = Mathf.Min(backY + cell + 30f * _u, view.yMax - cell - 26f * _u);
                GUI.Label(new Rect(rightX - 10f * _u, y - 20f * _u, cell + 20f * _u, 18f * _u),
                          "<color=#8c9298>В руке</color>", _slotName);
                // The held cell points straight at the hotbar slot in the inventory.
                SlotCell(new Rect(rightX, y, cell, cell), c.Inv, 0, held, null, -1);
            }

            var e = Event.current;
            float side = cell + 12f * _u;
            if (_preview != null) _preview.Shift = 0f;
            // The drag area leaves out both slot columns, so clicks on the slots still reach them.
            var drag = new Rect(view.x + side, view.y, view.width - side * 2f, view.height);
            if (e.type == EventType.MouseDown && drag.Contains(e.mousePosition))
            {
                _previewDragging = true;
                _previewSpin = 0f;
                e.Use();
            }
            else if (e.type == EventType.MouseDrag && _previewDragging)
            {
                float turn = -e.delta.x * 0.55f;
                if (_preview != null) _preview.Yaw += turn;
                // Spin speed is smoothed halfway toward turn/delta each drag event, and the delta
                // is floored at 0.005 s to limit spikes.
                _previewSpin = Mathf.Lerp(_previewSpin, turn / Mathf.Max(0.005f, Time.unscaledDeltaTime), 0.5f);
                e.Use();
            }
            else if (e.type == EventType.MouseUp && _previewDragging)
            {
                _previewDragging = false;
                e.Use();
            }
            // rawType still sees a mouse-up that has already been used, so the drag ends even when
            // it is released elsewhere.
            if (e.rawType == EventType.MouseUp) _previewDragging = false;
            GUI.Label(new Rect(view.x, view.yMax - 24f * _u, view.width, 20f * _u),
                "<color=#6c7278>" + (Settings.TouchMode ? "проведите, чтобы повернуть" : "потяните мышью, чтобы повернуть") + "</color>",
                _slotName);
        }

        // Маркер попадания: четыре пунктирных луча от прицела с тенью.
        void DrawHitMarker(float cx, float cy, WeaponView wv)
        {
            var fb = wv.Feedback;
            float a = fb.Marker;
            // The marker's alpha fades it out, and also drives the colour, the pop size and the
            // shadow.
            if (a <= 0f) return;
            bool kill = fb.Kill;
            var col = kill || fb.Head ? new Color(1f, 0.22f, 0.18f, a) : new Color(1f, 1f, 1f, a);
            // The pop scale is 1.35 at a = 1 and shrinks to 1 once a falls to 0.8.
            float pop = 1f + 0.35f * Mathf.Clamp01((a - 0.8f) / 0.2f);
            float inner = (kill ? 9f : 7f) * _u * pop;
            float outer = (kill ? 22f : 15f) * _u * pop;
            float dot = Mathf.Max(1.5f, (kill ? 3.4f : 2.4f) * _u);
            var shadow = new Color(0f, 0f, 0f, 0.45f * a);
            // The first pass draws the shadow offset by 1 px, and the second draws the coloured
            // dots over it.
            for (int pass = 0; pass < 2; pass++)
                for (int k = 0; k < 4; k++)
                {
                    // k walks the four diagonals: (1,1), (−1,1), (1,−1), (−1,−1).
                    float sx = k % 2 == 0 ? 1 : -1;
                    float sy = k < 2 ? 1 : -1;
                    float off = pass == 0 ? 1f : 0f;
                    // Dots run along each diagonal from inner to outer, 0.7 of a dot apart.
                    for (float o = inner; o < outer; o += dot * 0.7f)
                        Fill(new Rect(cx + sx * o - dot / 2f + off, cy + sy * o - dot / 2f + off, dot, dot),
                             pass == 0 ? shadow : col);
                }
        }
    }
}
