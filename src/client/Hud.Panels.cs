/*
 * Builds and places the build picker's controls and draws several HUD pages: an airdrop crate, a
 * vehicle's cargo and fuel tank, a gun's optic row, and the admin panel's action, item and map
 * tabs. The picker keeps a tab button per section and a tile per piece in one flat list, and
 * LayoutPicker reads tile i of _buildBar together with BuildKinds[i]. Every piece choice goes
 * through PickPiece, which sets _root.BuildKind and remembers the piece as its section's last pick
 * in _tabPick. The admin tabs share one scroll offset, _adminScroll, which each tab clamps to its
 * own content through AdminScroll. The drawing methods return the bottom edge or height they used,
 * so a caller can stack what comes next.
 */
using GaldaLix.Shared;
using UnityEngine;

namespace GaldaLix.Client
{
    /// <summary>
    /// The HUD pages drawn here: the build picker's buttons and layout, the airdrop and vehicle
    /// tank containers, the attachment row of the item card and the admin panel's three tabs.
    /// </summary>
    public sealed partial class Hud : MonoBehaviour
    {
        /// <summary>
        /// The amounts the item tab offers; the chosen one is sent with every give.
        /// </summary>
        static readonly int[] AdminAmounts = { 1, 10, 100, 1000 };
        /// <summary>
        /// Seconds between time-of-day sends while the slider moves, so at most four sends a
        /// second.
        /// </summary>
        const float AdminTimeEvery = 0.25f;

        // ---- build picker ----

        /// <summary>The picker's controls: a tab per section and a tile per piece, in BuildMenu's order.</summary>
        void BuildPickerButtons()
        {
            _buildTabs.Clear();
            _buildKeyNames.Clear();
            for (int t = 0; t < BuildMenu.Categories.Length; t++)
            {
                // A copy per pass, because the for loop's own variable is shared and every lambda
                // would see its final value.
                int tab = t;
                _buildTabs.Add(Add(BuildMenu.Categories[t].Name, () => SelectBuildTab(tab)));
            }
            foreach (BuildMenu.Category cat in BuildMenu.Categories)
                for (int i = 0; i < cat.Kinds.Length; i++)
                {
                    StructureKind kind = cat.Kinds[i];
                    _buildBar.Add(Add("", () => PickPiece(kind)));
                    // Key names restart at 1 in each section, matching PickBuildTile's index
                    // within the section in hand.
                    _buildKeyNames.Add((i + 1).ToString());
                }
        }

        /// <summary>Picks a section: its last chosen piece, or its first, goes in hand.</summary>
        public void SelectBuildTab(int tab)
        {
            if (tab < 0 || tab >= BuildMenu.Categories.Length) return;
            // None marks a section nothing was picked from yet, which falls back to its first
            // piece.
            StructureKind last = _tabPick[tab];
            PickPiece(last != StructureKind.None ? last : BuildMenu.Categories[tab].Kinds[0]);
        }

        /// <summary>The n-th piece of the section in hand.</summary>
        public void PickBuildTile(int n)
        {
            // A negative section index from CategoryOf falls back to section 0; an n past the
            // section's end does nothing.
            StructureKind[] kinds = BuildMenu.Categories[Mathf.Max(0, BuildMenu.CategoryOf(_root.BuildKind))].Kinds;
            if (n >= 0 && n < kinds.Length) PickPiece(kinds[n]);
        }

        /// <summary>The next or the previous piece of all, round the end.</summary>
        public void StepBuildPiece(int step)
        {
            // Wraps both ways: with 10 kinds, index 9 stepping +1 gives 10 % 10 = 0, and index 0
            // stepping -1 gives (-1 % 10 + 10) % 10 = 9, since C#'s % keeps the sign. A kind not
            // in the list (i = -1) starts at index 0 whatever the step.
            int n = BuildKinds.Length, i = System.Array.IndexOf(BuildKinds, _root.BuildKind);
            PickPiece(BuildKinds[((i < 0 ? 0 : i + step) % n + n) % n]);
        }

        void PickPiece(StructureKind kind)
        {
            int tab = BuildMenu.CategoryOf(kind);
            // A kind outside every section still goes in hand, but no section remembers it.
            if (tab >= 0) _tabPick[tab] = kind;
            _root.BuildKind = kind;
        }

        /// <summary>In build mode: the section tabs in a row, the current section's tiles under them,
        /// centred below the piece's name pill. Everything else is hidden.</summary>
        void LayoutPicker()
        {
            // Everything is hidden first, so outside build mode no stale tab or tile keeps a
            // clickable rect.
            foreach (Controls.Button b in _buildTabs) b.Rect = Hidden;
            foreach (Controls.Button b in _buildBar) b.Rect = Hidden;
            _pickerRect = Hidden;
            if (!_root.BuildMode || _buildBar.Count == 0) return;
            int cur = Mathf.Max(0, BuildMenu.CategoryOf(_root.BuildKind));
            float tile = PickTile * _u, gap = PickGap * _u, tabH = 36f * _u;
            int n = BuildMenu.Categories.Length;
            // Tabs are up to 120 units wide, narrowed so all n fit between the side margins with
            // 40 units to spare; e.g. at _u = 1, 6 tabs, 1000 px free and a gap of 8, (1000 - 40)
            // / 6 - 8 = 152, so 120 is kept.
            float tabW = Mathf.Min(120f * _u, (Screen.width - _left - _right - 40f * _u) / n - gap);
            // Under 96 units the labels shorten: a name over five characters becomes its first
            // four and a dot.
            _tabsShort = tabW < 96f * _u;
            float tabsW = n * (tabW + gap) - gap;
            float rowW = BuildMenu.Categories[cur].Kinds.Length * (tile + gap) - gap;
            float y = _top + 130f * _u;
            float x = (Screen.width - tabsW) / 2f;
            for (int t = 0; t < n; t++)
            {
                Controls.Button b = _buildTabs[t];
                b.Rect = new Rect(x + t * (tabW + gap), y, tabW, tabH);
                b.Highlight = t == cur;
                string name = BuildMenu.Categories[t].Name;
                b.Label = _tabsShort && name.Length > 5 ? name.Substring(0, 4) + "." : name;
            }
            // The tile row is centred on its own width, apart from the tab row's centring.
            float tx = (Screen.width - rowW) / 2f, ty = y + tabH + gap;
            int k = 0;
            for (int i = 0; i < _buildBar.Count; i++)
            {
                // Tiles of other sections are skipped; k counts only the tiles placed, so the
                // section packs from the row's left edge.
                if (BuildMenu.CategoryOf(BuildKinds[i]) != cur) continue;
                _buildBar[i].Rect = new Rect(tx + k++ * (tile + gap), ty, tile, tile);
                _buildBar[i].Highlight = BuildKinds[i] == _root.BuildKind;
            }
            // The picker's rect spans both rows, from the further-left start to the wider row's
            // width.
            float left = Mathf.Min(x, tx), width = Mathf.Max(tabsW, rowW);
            _pickerRect = new Rect(left, y, width, tabH + gap + tile);
        }

        // ---- containers with a page of their own ----

        static bool IsSupplyWindow(Structure st) => st != null && st.Kind == StructureKind.SupplyCrate;

        /// <summary>An airdrop's crate: a line on what it is, its cells, and a take-all.</summary>
        float DrawSupplyCrate(Structure crate, Inventory inv, int containerId, float x, float y, float w, float s, float g)
        {
            GUI.Label(new Rect(x, y, w, 30f * _u), "<color=#ffbc52><b>Груз с самолёта</b></color>  <color=#a8acb0>заберите, пока не пришли другие</color>", _note);
            y += 36f * _u;
            // As many cells per row as fit in w, held between 3 and 6; e.g. w = 500, s = 80, g =
            // 10 gives 510 / 90 = 5.67, so 5.
            int per = Mathf.Clamp(Mathf.FloorToInt((w + g) / (s + g)), 3, 6);
            DrawGrid(inv, containerId, x, y, s, g, per);
            // Moves down by whole rows: 14 slots at 5 per row take 3.
            y += (s + g) * Mathf.CeilToInt(inv.Slots.Length / (float)per);
            // The take-all button is dimmed and inert while the crate is empty.
            if (Btn(new Rect(x, y, Mathf.Min(w, 240f * _u), 52f * _u), "Забрать всё", !inv.IsEmpty(), true, _btnSmall))
                _root.Client.SendTakeAll(containerId);
            return y + 52f * _u;
        }

        static bool IsVehicleTankWindow(GameClient c, int containerId, out ClientVehicle v)
        {
            v = null;
            // True only for a vehicle container whose vehicle this client knows and whose kind has
            // a tank; v stays null if the first check fails or the lookup misses.
            return Protocol.IsVehicleContainer(containerId)
                && c.Vehicles.TryGetValue(Protocol.VehicleOfContainer(containerId), out v) && VehicleFuel.HasTank(v.Kind);
        }

        /// <summary>A vehicle's body and tank: the cargo cells, then the tank's cell with what is left in it.</summary>
        float DrawVehicleTank(ClientVehicle v, Inventory inv, int containerId, float x, float y, float w, float s, float g)
        {
            int cargo = VehicleDefs.SlotsOf(v.Kind), per = Mathf.Clamp(Mathf.FloorToInt((w + g) / (s + g)), 3, 6);
            // Only the cargo slots go in the grid, bounded by both the vehicle's slot count and
            // the inventory's length; the tank slot is drawn on its own below.
            for (int i = 0; i < cargo && i < inv.Slots.Length; i++)
                SlotCell(new Rect(x + (i % per) * (s + g), y + (i / per) * (s + g), s, s), inv, containerId, i);
            y += (s + g) * Mathf.CeilToInt(cargo / (float)per) + 6f * _u;
            int tank = VehicleFuel.TankSlot(v.Kind);
            GUI.Label(new Rect(x, y, w, 28f * _u), "<b>Бак</b>  <color=#a8acb0>" + Items.Get(VehicleFuel.Fuel).Name.ToLowerInvariant() + "</color>", _smallL);
            y += 30f * _u;
            // The tank cell is skipped when the kind's tank slot is negative or past the
            // inventory's end.
            if (tank >= 0 && tank < inv.Slots.Length) SlotCell(new Rect(x, y, s, s), inv, containerId, tank, "Топливо");
            float bx = x + s + 12f * _u;
            GUI.Label(new Rect(bx, y, w - s - 12f * _u, s * 0.5f), "В баке: " + v.FuelItems + " + " + v.Tank + "%", _smallL);
            // The bar reads Tank as a percentage, so 100 fills it.
            ProgressBar(new Rect(bx, y + s * 0.6f, Mathf.Min(w - s - 12f * _u, 220f * _u), 10f * _u), v.Tank / 100f, FoodCol);
            return y + s;
        }

        /// <summary>For a gun in the bag: the optics it can take from the bag, and taking the fitted one off.
        /// Drawn at the bottom of the card's text area; returns the height it took.</summary>
        float DrawAttachRow(Rect area, int containerId, int slot, ItemStack st)
        {
            // Only the player's own bag (container 0) and a gun with a rail get the row; otherwise
            // it takes no height.
            if (containerId != 0 || !Attachments.HasRail(st.Item)) return 0f;
            Inventory inv = _root.Client.Inv;
            float h = 40f * _u, x = area.x, y = area.yMax - h, gap = 6f * _u;
            bool any = false;
            foreach (ItemId mod in new[] { ItemId.HoloSight, ItemId.Scope })
            {
                // An optic is offered only if it is not the one fitted, fits this gun and at least
                // one is in the bag; buttons run left to right, each sized to its text.
                if (mod == st.Mod || !Attachments.Fits(st.Item, mod) || inv.CountOf(mod) <= 0) continue;
                string label = "Поставить: " + Items.Get(mod).Name.ToLowerInvariant();
                float bw = TextW(_btnSmall, label) + 24f * _u;
                if (Btn(new Rect(x, y, bw, h), label, true, false, _btnSmall)) _root.Client.SendAttach(slot, mod);
                x += bw + gap;
                any = true;
            }
            // Any fitted optic, whatever its kind, gets a button that sends None to take it off.
            if (st.Mod != ItemId.None)
            {
                if (Btn(new Rect(x, y, 150f * _u, h), "Снять прицел", true, false, _btnSmall)) _root.Client.SendAttach(slot, ItemId.None);
                any = true;
            }
            return any ? h + gap : 0f;
        }

        // ---- admin panel ----

        /// <summary>Buttons for the admin's orders, in rows by what they touch.</summary>
        void DrawAdminActions(GameClient client, Rect area)
        {
            float h = 54f * _u, gap = 8f * _u, labelW = 150f * _u;
            // Rows start above the area by the scroll offset, and every row advances y even when
            // it is not drawn.
            float y = area.y - _adminScroll, w = area.width - labelW;
            // Content height is six button rows plus 80 units for the time row.
            AdminScroll(area, 6 * (h + gap) + 80f * _u);
            AdminRow(area, ref y, labelW, "Игрок", new[] { "Вылечить", client.AdminGod ? "Бессмертие: вкл" : "Бессмертие: выкл", "Полёт", "Набор для проверки" },
                i => client.SendAdmin(i == 0 ? AdminOp.Heal : i == 1 ? AdminOp.ToggleGod : i == 2 ? AdminOp.ToggleFly : AdminOp.TestKit));
            AdminRow(area, ref y, labelW, "Вещи", new[] { "Очистить инвентарь", "Изучить всё", "Умереть" },
                i => client.SendAdmin(i == 0 ? AdminOp.ClearInventory : i == 1 ? AdminOp.LearnAll : AdminOp.Die));
            AdminRow(area, ref y, labelW, "Транспорт", new[] { "Багги", "Миникоптер", "Грузовик" },
                i => client.SendAdminVehicle((VehicleKind)(i + 1)));
            AdminRow(area, ref y, labelW, "Животные", new[] { "Кабан", "Олень", "Волк", "Медведь", "Убрать всех" },
                i => { if (i < 4) client.SendAdminAnimal((AnimalKind)i); else client.SendAdmin(AdminOp.KillAnimals); });
            AdminRow(area, ref y, labelW, "Телепорт", new[] { "Склад", "Ближайшие руины", "Берег", "Витрина" },
                i => client.SendAdminTeleport((AdminPlace)i));
            AdminRow(area, ref y, labelW, "Небо", new[] { "Сбросить груз сюда" },
                i => client.SendAdminAirdrop(client.RenderX, client.RenderZ));
            // Time of day: the slider sends as it moves, a few times a second at most.
            GUI.Label(new Rect(area.x, y, labelW, h), "<color=#a8acb0>Время " + TimeOfDay(_adminTime >= 0f ? _adminTime : client.DayTime) + "</color>", _label);
            // _adminTime is -1 when no change is pending; the slider then follows client.DayTime,
            // and only a real move stores a pending value.
            float t = Slider(new Rect(area.x + labelW, y, Mathf.Min(w, 520f * _u), h), _adminTime >= 0f ? _adminTime : client.DayTime, 0f, 1f);
            if (!Mathf.Approximately(t, _adminTime >= 0f ? _adminTime : client.DayTime)) _adminTime = t;
            // A pending value goes out once AdminTimeEvery has passed since the last send and is
            // then cleared, so the slider follows the server's time again; a quick drag keeps only
            // its latest value.
            if (_adminTime >= 0f && Time.unscaledTime - _adminTimeSent > AdminTimeEvery)
            {
                client.SendAdminTime(_adminTime);
                _adminTimeSent = Time.unscaledTime;
                _adminTime = -1f;
            }
        }

        void AdminRow(Rect area, ref float y, float labelW, string title, string[] labels, System.Action<int> press)
        {
            float h = 54f * _u, gap = 8f * _u;
            // Buttons share the width left after the label and gaps equally, each capped at 230
            // units.
            float bw = Mathf.Min(230f * _u, (area.width - labelW - gap * (labels.Length - 1)) / labels.Length);
            // A row is drawn only while it overlaps the area vertically; y still advances below so
            // later rows keep their places.
            if (y + h > area.y - 1f && y < area.yMax)
            {
                GUI.Label(new Rect(area.x, y, labelW, h), "<color=#a8acb0>" + title + "</color>", _label);
                for (int i = 0; i < labels.Length; i++)
                    if (Btn(new Rect(area.x + labelW + i * (bw + gap), y, bw, h), labels[i], true, false, _btnSmall)) press(i);
            }
            y += h + gap;
        }

        // The wheel scrolls a tab whose rows run past its area.
        void AdminScroll(Rect area, float contentH)
        {
            Event e = Event.current;
            if (e.type == EventType.ScrollWheel && area.Contains(e.mousePosition))
            {
                // Each wheel step scrolls 24 units; using the event keeps other controls from
                // taking it.
                _adminScroll += e.delta.y * 24f * _u;
                e.Use();
            }
            // The offset stays between 0 and how far the content overruns the area; content that
            // fits pins it at 0.
            _adminScroll = Mathf.Clamp(_adminScroll, 0f, Mathf.Max(0f, contentH - area.height));
        }

        /// <summary>Any item, found by name, given in the chosen amount.</summary>
        void DrawAdminItems(GameClient client, Rect area)
        {
            float row = 54f * _u, gap = 8f * _u;
            // The search field takes up to 30 characters; the amount buttons sit to its right.
            TextField(new Rect(area.x, area.y, Mathf.Min(420f * _u, area.width * 0.5f), row), ref _adminSearch, 30);
            float ax = area.x + Mathf.Min(420f * _u, area.width * 0.5f) + gap * 2f;
            foreach (int n in AdminAmounts)
            {
                if (Btn(new Rect(ax, area.y, 80f * _u, row), "×" + n, true, _adminAmount == n, _btnSmall)) _adminAmount = n;
                ax += 80f * _u + gap;
            }
            // The list is rebuilt only when the search text differs from the last filtered one,
            // and the scroll goes back to the top.
            if (_adminFiltered != _adminSearch)
            {
                _adminFiltered = _adminSearch;
                _adminItems.Clear();
                string q = _adminSearch.Trim().ToLowerInvariant();
                for (int i = 1; i < (int)ItemId.Count; i++)
                {
                    ItemDef d = Items.Get((ItemId)i);
                    // An id is kept only if its definition carries that same id back, and, when
                    // there is a query, its lower-cased name contains the trimmed, lower-cased
                    // search.
                    if (d.Id == (ItemId)i && (q == "" || d.Name.ToLowerInvariant().Contains(q))) _adminItems.Add((ItemId)i);
                }
                _adminScroll = 0f;
            }
            var grid = new Rect(area.x, area.y + row + gap * 2f, area.width, area.height - row - gap * 2f);
            float s = 84f * _u;
            // At least one cell per row, even in a grid narrower than a cell.
            int per = Mathf.Max(1, Mathf.FloorToInt((grid.width + gap) / (s + gap)));
            AdminScroll(grid, Mathf.CeilToInt(_adminItems.Count / (float)per) * (s + gap));
            for (int i = 0; i < _adminItems.Count; i++)
            {
                var r = new Rect(grid.x + (i % per) * (s + gap), grid.y + (i / per) * (s + gap) - _adminScroll, s, s);
                // Cells wholly outside the grid are skipped; cells cut by its edge are still
                // drawn.
                if (r.yMax < grid.y || r.y > grid.yMax) continue;
                DrawSlot(r, new ItemStack { Item = _adminItems[i], Count = 1 }, SlotLook.Normal);
                // An invisible button over the cell gives the item in the chosen amount.
                if (GUI.Button(r, GUIContent.none, GUIStyle.none)) client.SendAdminGive(_adminItems[i], _adminAmount);
            }
        }

        /// <summary>The island: a tap teleports there; the player's own spot is marked.</summary>
        void DrawAdminMap(GameClient client, Rect area)
        {
            PrepareMap();
            float side = Mathf.Min(area.width, area.height);
            var map = new Rect(area.x + (area.width - side) / 2f, area.y, side, side);
            // The map covers -400 to 400 on x and z, scaled to a square of side; z is flipped
            // because screen y grows downward, so RenderZ = 400 lands on the top edge and (0, 0)
            // in the centre.
            const float half = 400f;
            Round(map, MapSea, 12f * _u);
            if (_mapTex != null && Repaint) GUI.DrawTexture(map, _mapTex, ScaleMode.StretchToFill, false);
            Vector2 me = new Vector2(map.x + (client.RenderX + half) / (2f * half) * side, map.y + (half - client.RenderZ) / (2f * half) * side);
            Round(new Rect(me.x - 7f * _u, me.y - 7f * _u, 14f * _u, 14f * _u), MeCol, 7f * _u);
            Ring(map, PanelEdge, Mathf.Max(1f, _u), 12f * _u);
            GUI.Label(new Rect(area.x, map.yMax - 30f * _u, area.width, 30f * _u), "<color=#a8acb0>Нажмите на карту, чтобы перенестись туда</color>", _noteC);
            Event e = Event.current;
            if (e.type == EventType.MouseDown && map.Contains(e.mousePosition))
            {
                // The inverse of the marker's mapping: a click at the map's centre sends (0, 0),
                // at its top-left corner (-400, 400).
                float x = (e.mousePosition.x - map.x) / side * 2f * half - half, z = half - (e.mousePosition.y - map.y) / side * 2f * half;
                client.SendAdminTeleport(x, z);
                e.Use();
            }
        }
    }
}
