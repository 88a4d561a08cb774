using System.Collections.Generic;
using System.Diagnostics;
using GaldaLix.Shared;
using UnityEngine;

namespace GaldaLix.Client
{
    /// <summary>Immediate-mode hud drawn with IMGUI.</summary>
    public sealed partial class Hud : MonoBehaviour
    {
        // ---- map ----
        public bool MapOpen { get; private set; }

        // ---- loading screen ----
        void DrawLoading()
        {
            Backdrop(new Color(0.030f, 0.030f, 0.035f));

            float panelW = Screen.width - _left - _right;
            float panelH = Screen.height - _top - _bottom;

            float logoW = Mathf.Min(panelW * 0.62f, 760f * _u);
            float logoH = logoW / Branding.LogoAspect;

            if (logoH > panelH * 0.5f)
            {
                logoH = panelH * 0.5f;
                logoW = logoH * Branding.LogoAspect;
            }

            float cx = _left + panelW / 2f;
            float y = _top + (panelH - logoH) * 0.38f;

            Branding.DrawLogo(new Rect(cx - logoW / 2f, y, logoW, logoH), r => Shadowed(r, "RAIDLAND", _title, 1f));

            y += logoH + 34f * _u;

            GameClient c = _root.Client;
            string s = c != null && c.State == ClientState.Connecting && _root.MenuMessage != ""
                ? _root.MenuMessage : "Загрузка мира…";

            float w = Mathf.Min(520f * _u, panelW - TabH * _u);

            Shadowed(new Rect(cx - w / 2f, y, w, TabH * _u), s, _center, 1f);
            y += 50f * _u;

            Rect bar = new Rect(cx - w / 2f, y, w, 6f * _u);
            Fill(bar, new Color(1f, 1f, 1f, 0.08f));

            float t = Mathf.Repeat(Time.unscaledTime * 0.55f, 1.3f) - 0.3f;
            float barW = w * 0.3f;
            float filledStart = Mathf.Max(bar.x, bar.x + t * w);
            float filledEnd = Mathf.Min(bar.xMax, bar.x + t * w + barW);

            if (filledEnd > filledStart)
            {
                Fill(new Rect(filledStart, bar.y, filledEnd - filledStart, bar.height), new Color(0.86f, 0.12f, 0.10f, 0.95f));
            }

            y += TabH * _u;

            float bw = Mathf.Min(260f * _u, w);

            if (Btn(new Rect(cx - bw / 2f, y, bw, 60f * _u), "Отмена", true, false, _btnSmall))
            {
                _root.Disconnect();
            }
        }

        void DragSlot(Rect rect, int containerId, int slot, ItemStack stack)
        {
            Event e = Event.current;
            Vector2 m = e.mousePosition;

            switch (e.type)
            {
                case EventType.MouseDown:

                    if (e.button != 0 || stack.IsEmpty || !rect.Contains(m))
                    {
                        break;
                    }

                    _dragContainer = containerId;
                    _dragSlot = slot;
                    _dragFrom = m;
                    _dragging = false;
                    _dragStack = stack;
                    _dropDone = false;

                    break;
                case EventType.MouseDrag:
                    if (_dragSlot < 0 || _dragging || (m - _dragFrom).sqrMagnitude <= 100f * _u * _u) { break; }

                    _dragging = true;
                    _selectedSlot = -1;                          // a drag is not a pick
                    CloseCard();

                    break;

                case EventType.MouseUp:

                    if (_dragging && !_dropDone && rect.Contains(m))
                    {
                        _dropDone = true;

                        if (_dragContainer != containerId || _dragSlot != slot)
                        {
                            _root.Client.SendMoveItem(_dragContainer, _dragSlot, containerId, slot);
                            GameAudio.Click();
                        }

                        e.Use();
                    }

                    break;
            }
        }

        /// <summary>Dropping on a panel's empty padding still counts — lets you stash a stack.</summary>
        void DropOnPanel(Rect panel, int containerId)
        {
            Event e = Event.current;

            if (e.type != EventType.MouseUp || !_dragging || _dropDone || !panel.Contains(e.mousePosition))
            {
                return;
            }

            _dropDone = true;

            if (_dragContainer != containerId)
            {
                _root.Client.SendMoveItem(_dragContainer, _dragSlot, containerId, -1);
            }

            e.Use();
        }

        void FinishDrag()
        {
            Event e = Event.current;

            /* The stack follows the cursor. EventType.Repaint is dispatched last to
               every panel, so it draws on top of all of them. */
            if (_dragging && e.type == EventType.Repaint && !_dragStack.IsEmpty)
            {
                float s = 74f * _u;
                Rect r = new Rect(e.mousePosition.x - s / 2f, e.mousePosition.y - s * 0.75f, s, s);

                Color prev = GUI.color;
                GUI.color = new Color(1f, 1f, 1f, 0.9f);

                DrawSlot(r, _dragStack, SlotLook.Picked, 1f, -1);

                GUI.color = prev;
            }

            /* Cancel: released off the target, the cursor left the window, or focus was
               lost (alt-tab) — re-reading the mouse then would resurrect a stale drag. */
            if (e.rawType == EventType.MouseUp || (e.type == EventType.Repaint && _dragSlot >= 0 && !Input.GetMouseButton(0) && Input.touchCount == 0))
            {
                if (_dragging)
                {
                    GUIUtility.hotControl = 0;    // the press that began a drag never got its Use()
                }

                _dragging = false;
                _dragSlot = -1;
            }
        }

        static bool IsGraveWindow(Structure st, Inventory inv)
        {
            return st != null && st.Kind == StructureKind.Grave && inv != null && inv.Slots.Length >= 29;
        }

        /// <summary>Grave loot = full inventory menu + a right column with a «take» bar.</summary>
        void DrawGraveLoot(Structure grave)
        {
            GameClient c = _root.Client;
            Inventory graveInv = c.OpenContainer;
            int grid = c.OpenContainerId;
            Backdrop(new Color(0.030f, 0.035f, 0.045f, 0.86f));
            BeginScreenFade("grave");
            _hoverSlot = -1;
            BeginCardFrame();

            /* The panels' width and row height both derive from the screen: rows fill
               the height the headers leave over, the panels take what the rows plus
               their frames need — so grown slots use the screen, not a tiny panel. */
            float SlotGap = 6f * _u;
            float MaxSlot = 92f * _u;
            float WornCap = NearAngle * _u;
            float HeaderH = 44f * _u;
            float MinSlot = RollSpeed * _u;
            float PanelGap = NearAngle * _u;
            float PanelTopGap = _top + ChatShowSeconds * _u;
            float bottom = Screen.height - _bottom - PanelGap;
            float AvailW = Screen.width - _left - _right - PanelGap * 3f;
            float PanelH = bottom - PanelTopGap;
            float AvailH = PanelH - HeaderH - WornCap * 2f - 72f * _u - 30f * _u - 64f * _u;
            float slot = Mathf.Floor(Mathf.Clamp(Mathf.Min((AvailW / 2f - WornCap * 2f) / 6f - SlotGap, AvailH / 6f - SlotGap), MinSlot, MaxSlot));
            float StripW = (slot + SlotGap) * 6f - SlotGap;      // the 6-wide rows, slot size + the gaps between
            float PanelW = StripW + WornCap * 2f;
            float take = PanelW * 2f + PanelGap;
            float x0 = (Screen.width - take) / 2f;
            Rect mine = new Rect(x0, PanelTopGap, PanelW, PanelH);
            Rect loot = new Rect(x0 + PanelW + PanelGap, PanelTopGap, PanelW, PanelH);

            Panel(mine, 1f);
            float PanelText = PanelHeader(mine, "Мои вещи", "", HeaderH, WornCap);
            PanelText = GearBlock(mine.x + WornCap, PanelText, slot, SlotGap, c.Wear, -1, 0, "Надето");
            PanelText = GridBlock(mine.x + WornCap, PanelText, slot, SlotGap, c.Inv, 0, 0, 6, "Быстрый доступ");
            PanelText = GridBlock(mine.x + WornCap, PanelText, slot, SlotGap, c.Inv, 0, 6, 18, "Рюкзак");
            DropOnPanel(mine, 0);

            Panel(loot, 1f);

            float icon = HeaderH;
            bool graveIcon = Icons.Draw(new Rect(loot.x + WornCap, PanelTopGap + 4f * _u, icon, icon), Icons.Structure(StructureKind.Grave), 1f);

            if (graveIcon)
            {
                Shadowed(new Rect(loot.x + WornCap + icon + 8f * _u, PanelTopGap + 4f * _u, PanelW, HeaderH), "Надгробие", _heading, 1f);
            }
            else
            {
                Shadowed(new Rect(loot.x + WornCap, PanelTopGap + 4f * _u, PanelW, HeaderH), "Надгробие", _heading, 1f);
            }

            HeaderRule(loot, PanelTopGap + 4f * _u + HeaderH + 2f * _u, WornCap);

            float top = PanelTopGap + 4f * _u + HeaderH + 8f * _u;

            top = GearBlock(loot.x + WornCap, top, slot, SlotGap, graveInv, grid, 24, "Было надето");
            top = GridBlock(loot.x + WornCap, top, slot, SlotGap, graveInv, grid, 0, 6, "Быстрый доступ");
            top = GridBlock(loot.x + WornCap, top, slot, SlotGap, graveInv, grid, 6, 18, "Рюкзак");
            DropOnPanel(loot, grid);

            float btn = Mathf.Max(56f * _u, 44f);
            float bw = (PanelW - WornCap * 3f) / 2f;
            float by = loot.yMax - WornCap - btn;

            if (Btn(new Rect(loot.x + WornCap, by, bw, btn), "Забрать всё", !graveInv.IsEmpty(), true))
            {
                c.SendTakeAll(grid);
                _selectedSlot = -1;
            }

            if (Btn(new Rect(loot.x + WornCap * 2f + bw, by, bw, btn), "Закрыть", true, false))
            {
                c.SendCloseContainer();
                _root.InventoryOpen = false;
                _selectedSlot = -1;
                CloseCard();
            }

            float ah = mine.yMax - WornCap - btn;

            DrawLootPick(new Rect(mine.x + WornCap, ah, StripW, btn), grid);
            EndScreenFade();
            DrawToasts(Screen.width / 2f, Screen.height - _bottom - 64f * _u, true);   // lower (clear of the loot panels)
            DrawTooltip();
            DrawInfoCard();
            FinishDrag();
        }

        /// <summary>Equipment row: the 5 armour slots, one cell apiece.</summary>
        float GearBlock(float x, float y, float slot, float gap, Inventory inv, int containerId, int first, string label)
        {
            GUI.Label(new Rect(x, y, 300f * _u, 22f * _u), "<color=#a8acb0>" + label + "</color>", _smallL);
            y += 24f * _u;

            for (int i = 0; i < 5 && first + i < inv.Slots.Length; i++)
            {
                SlotCell(new Rect(x + i * (slot + gap), y, slot, slot), inv, containerId, first + i, Items.SlotName((ArmorSlot)i), i);
            }

            return y + slot + gap * 2f;
        }

        /// <summary>A labelled block of cells on a grid 6 wide.</summary>
        float GridBlock(float x, float y, float slot, float gap, Inventory inv, int containerId, int first, int count, string label)
        {
            GUI.Label(new Rect(x, y, 300f * _u, 22f * _u), "<color=#a8acb0>" + label + "</color>", _smallL);
            y += 24f * _u;

            for (int i = 0; i < count && first + i < inv.Slots.Length; i++)
            {
                SlotCell(new Rect(x + i % 6 * (slot + gap), y + i / 6 * (slot + gap), slot, slot), inv, containerId, first + i);
            }

            int perRow = (count + 5) / 6;

            return y + perRow * (slot + gap) + gap;
        }

        /// <summary>
        /// The loot-side pick panel: nothing selected → hint; a selection → the stack's name
        /// and a one-tap take / wear / put button. The item details card is the floating <see cref="DrawInfoCard"/>.
        /// </summary>
        void DrawLootPick(Rect r, int lootId)
        {
            Inventory selected = SelectedInventory();

            if (_selectedSlot < 0 || selected == null || _selectedSlot >= selected.Slots.Length || selected.Slots[_selectedSlot].IsEmpty)
            {
                GUI.Label(r, "<color=#8a8e94>" + (Settings.TouchMode ? "Перетащите вещь пальцем или нажмите на неё, затем на ячейку" : "Перетащите вещь мышью или нажмите на неё, затем на ячейку") + "</color>", _noteC);
                return;
            }

            ItemStack pick = selected.Slots[_selectedSlot];
            ItemDef pick_def = Items.Get(pick.Item);
            bool fromLoot = _selectedContainer == lootId;
            float btnW = Mathf.Min(170f * _u, r.width * 0.45f);

            GUI.Label(new Rect(r.x, r.y, r.width - btnW - 8f * _u, r.height), "<b>" + pick_def.Name + "</b>" + (pick.Count > 1 ? "  <color=#a8acb0>×" + pick.Count + "</color>" : ""), _smallL);

            string label = fromLoot
                ? pick_def.Use == ItemUse.Armor && _root.Client.Wear.Slots[(int)pick_def.Slot].IsEmpty ? "Надеть" : "Забрать"
                : "Положить";

            if (Btn(new Rect(r.xMax - btnW, r.y, btnW, r.height), label, true, true, _btnSmall))
            {
                if (label == "Надеть")
                {
                    _root.Client.SendMoveItem(_selectedContainer, _selectedSlot, -1, -1);
                }
                else
                {
                    _root.Client.SendMoveItem(_selectedContainer, _selectedSlot, fromLoot ? 0 : lootId, -1);
                }

                _selectedSlot = -1;
            }
        }

        public void PrepareMap()
        {
            GameClient c = _root.Client;
            WorldView view = _root.View;

            if (c == null || view == null || c.Field == null || view.GroundCover == null)
            {
                return;
            }

            if (_mapTex != null && _mapFor == c)
            {
                return;                                          // same world snapshot, nothing to do
            }

            if (_mapTex != null)
            {
                Destroy(_mapTex);
            }

            _mapFor = c;

            /* The island, monuments and ground layers baked by the shared MapBake.Render.
               2048² on desktop; on a phone 1024² is plenty. Mipmapped and trilinear so the
               whole-island zoom averages the texels instead of shimmering. */
            GroundMap m = view.GroundCover;
            int n = Settings.IsMobile ? 1024 : 2048;
            Stopwatch sw = Stopwatch.StartNew();
            byte[] rgba = MapBake.Render(c.Field, new MapBake.Layers
            {
                Res = m.Res, Forest = m.Forest, Sand = m.Sand, Damp = m.Damp, Rock = m.Rock, Dirt = m.Dirt
            }, c.Monuments, n);

            _mapTex = new Texture2D(n, n, TextureFormat.RGBA32, true) { name = "IslandMap" };
            _mapTex.wrapMode = TextureWrapMode.Clamp;
            _mapTex.filterMode = FilterMode.Trilinear;
            _mapTex.anisoLevel = 2;
            _mapTex.hideFlags = HideFlags.DontSave;
            _mapTex.SetPixelData(rgba, 0);
            _mapTex.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            UnityEngine.Debug.Log($"map: baked {n} px in {sw.ElapsedMilliseconds} ms");
            MapOpen = false;
            _mapZoom = 1f;
            _mapCx = _mapCz = 0f;                            // middle of the island
        }

        public void ToggleMap()
        {
            if (MapOpen)
            {
                CloseMap();
            }
            else
            {
                OpenMap();
            }
        }

        public void OpenMap()
        {
            PrepareMap();

            if (_mapTex == null)
            {
                return;
            }

            MapOpen = true;
            _mapDrag = false;
            _mapFinger = -1;
            _mapPinch = false;
            /* Open centred on the player — the usual “you are here” read — then free to
               roam and zoom. */
            GameClient gc = _root.Client;
            _mapCx = gc.RenderX;
            _mapCz = gc.RenderZ;
            ClampMapCentre();
        }

        public void CloseMap()
        {
            MapOpen = false;
            _mapDrag = false;
            _mapFinger = -1;
            _mapPinch = false;
        }

        /// <summary>Automation hook: centre and zoom the open map the way a pan/zoom would.</summary>
        public void SetMapView(float cx, float cz, float zoom)
        {
            _mapCx = cx;
            _mapCz = cz;
            _mapZoom = Mathf.Clamp(zoom, 1f, 10f);
            ClampMapCentre();
        }

        /// <summary>Touch top-bar button that toggles the map.</summary>
        void BuildMapButton()
        {
            _mapBtn = Add("Карта", ToggleMap);
            _mapBtn.Id = "map";
            _mapBtn.Icon = HudIcon.Map;
        }

        void LayoutMapButton(float W, float m, float mid)
        {
            if (_mapBtn == null)
            {
                return;
            }

            if (!Settings.TouchMode)
            {
                _mapBtn.Rect = Hidden;

                return;
            }

            float y = _top + 46f * _u;
            float GapSmall = 10f * _u;

            _mapBtn.Rect = HudErgo.On
                ? new Rect(W - mid * 4f - m - GapSmall * 3f, y, mid, mid)
                : new Rect(W - mid * 3f - m * 3f, y, mid, 56f * _u);
        }

        // ================= map =================

        /// Cached label styles (Hud.OnGUI runs up to twice per frame, so rebuilding a GUIStyle
        /// per panel, per label is measurable garbage on the constrained target).
        void EnsureMapStyles()
        {
            int size = Mathf.RoundToInt(16f * _u);

            if (_mapLabel != null && _mapStyleSize == size)
            {
                return;
            }

            _mapStyleSize = size;
            _mapLabel = new GUIStyle(GUI.skin.label) { fontSize = Mathf.Max(9, Mathf.RoundToInt(15f * _u)), alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, wordWrap = false, richText = true, clipping = TextClipping.Overflow };
            _mapLabel.normal.textColor = Color.white;
            _mapLabel.padding = new RectOffset();
            _mapGrid = new GUIStyle(_mapLabel) { fontSize = Mathf.Max(8, Mathf.RoundToInt(13f * _u)), alignment = TextAnchor.UpperLeft, fontStyle = FontStyle.Normal };
            _mapGrid.normal.textColor = new Color(1f, 1f, 1f, 0.75f);
            _mapTitle = new GUIStyle(_mapLabel) { fontSize = Mathf.Max(10, Mathf.RoundToInt(20f * _u)), alignment = TextAnchor.MiddleLeft };
        }

        /// The drawing area: inside the safe-area margins.
        Rect MapArea() => new Rect(_left, _top,
            Screen.width - _left - _right, Screen.height - _top - _bottom);

        const float MaxZoom = 10f;              // practical close view: roads, banners, labels

        /// Pixels per world metre at the current zoom: the 800 m island fits the shorter
        /// side of the area with a small margin.
        float MapPpm(Rect a) => Mathf.Min(a.width, a.height) / 800f * 0.94f * _mapZoom;

        /// The drawing area, centre and zoom as one (unrotated) projection.
        MapProj FullProj()
        {
            Rect a = MapArea();
            return new MapProj { C = a.center, Cx = _mapCx, Cz = _mapCz, Ppm = MapPpm(a), Cos = 1f, Sin = 0f };
        }

        /// Keep the view centre inside the island's 800 m square.
        void ClampMapCentre()
        {
            float half = 400f;
            _mapCx = Mathf.Clamp(_mapCx, -half, half);
            _mapCz = Mathf.Clamp(_mapCz, -half, half);
        }

        /// Zoom one step keeping the world point under <paramref name="screen"/> fixed (so the
        /// wheel zooms toward the cursor, a pinch between the fingers).
        void MapZoomAt(Vector2 screen, float factor)
        {
            Vector2 focus = FullProj().ToWorld(screen);
            _mapZoom = Mathf.Clamp(_mapZoom * factor, 1f, MaxZoom);
            MapProj nw = FullProj();
            _mapCx = focus.x - (screen.x - nw.C.x) / nw.Ppm;
            _mapCz = focus.y + (screen.y - nw.C.y) / nw.Ppm;
            ClampMapCentre();
        }

        void MapPan(Vector2 delta)
        {
            float ppm = MapPpm(MapArea());
            _mapCx -= delta.x / ppm;
            _mapCz += delta.y / ppm;
            ClampMapCentre();
        }

        /// <summary>
        /// True when the point lies on a panel drawn over the map this frame — the raw touch and
        /// MouseDown handlers don't know GUI widgets, so they skip presses there.
        /// </summary>
        bool InMapUi(Vector2 p)
        {
            for (int i = 0; i < _mapUi.Count; i++)
            {
                if (_mapUi[i].Contains(p))
                {
                    return true;
                }
            }

            return false;
        }

        void MapTap(Vector2 screen)
        {
            GameClient gc = _root.Client;
            MapProj p = FullProj();

            if (gc.TryOwnMark(out MapMark mine) && (p.ToScreen(mine.X, mine.Z) - screen).magnitude < 26f * _u)
            {
                gc.SendClearMapMark();
            }
            else
            {
                Vector2 w = p.ToWorld(screen);

                if (MapRules.ValidPoint(w.x, w.y))
                {
                    gc.SendMapMark(w.x, w.y);
                }
            }
        }

        void MapMouse(Event e)
        {
            Vector2 p = e.mousePosition;

            switch (e.type)
            {
                case EventType.ScrollWheel:
                    MapZoomAt(p, Mathf.Pow(1.18f, -e.delta.y / 3f));
                    e.Use();
                    break;

                case EventType.MouseDown:
                    if (InMapUi(p))
                    {
                        break;                                               // a button / panel owns this
                    }

                    if (e.button == 1)                                        // right click clears own mark
                    {
                        _root.Client.SendClearMapMark();
                        e.Use();
                    }
                    else if (e.button == 0)
                    {
                        _mapDrag = true;
                        _mapMoved = false;
                        _mapFrom = _mapLast = p;
                        e.Use();
                    }

                    break;

                case EventType.MouseDrag:
                    if (_mapDrag)
                    {
                        if ((p - _mapFrom).magnitude > 6f * _u) { _mapMoved = true; }

                        if (_mapMoved) { MapPan(p - _mapLast); }

                        _mapLast = p;
                        e.Use();
                    }

                    break;

                case EventType.MouseUp:
                    if (_mapDrag && e.button == 0)
                    {
                        _mapDrag = false;

                        if (!_mapMoved)
                        {
                            MapTap(p);
                        }

                        e.Use();
                    }

                    break;
            }
        }

        /// <summary>
        /// Touch: one finger pans (or, as a quick stationary tap, places a mark), two fingers
        /// pinch to zoom and pan. Raw <see cref="Input.GetTouch"/> records (not the OnGUI event loop).
        /// Runs once per frame — OnGUI can execute more than once a frame and must not consume
        /// the same samples twice.
        /// </summary>
        void MapTouches()
        {
            static Vector2 P(Touch t) => new Vector2(t.position.x, Screen.height - t.position.y);

            if (_mapTouchFrame == Time.frameCount)
            {
                return;
            }

            _mapTouchFrame = Time.frameCount;
            int n = Input.touchCount;

            if (n == 0)
            {
                _mapFinger = -1;
                _mapPinch = false;
                return;
            }

            if (n >= 2)
            {
                Vector2 a = P(Input.GetTouch(0)), b = P(Input.GetTouch(1));
                float spread = Mathf.Max(1f, (a - b).magnitude);
                Vector2 mid = (a + b) * 0.5f;

                if (!_mapPinch)
                {
                    _mapPinch = true;
                    _mapPinchDist = spread;
                    _mapPinchMid = mid;
                }
                else
                {
                    MapZoomAt(mid, spread / _mapPinchDist);
                    MapPan(mid - _mapPinchMid);
                    _mapPinchDist = spread;
                    _mapPinchMid = mid;
                }

                _mapFinger = -1;                        // never a tap during a pinch
                return;
            }

            Touch t = Input.GetTouch(0);
            Vector2 pt = P(t);

            if (_mapPinch)
            {
                /* one finger left while zoomed: hand straight over to panning with it —
                   no fake move of the view, no tap */
                _mapPinch = false;
                _mapFinger = t.fingerId;
                _mapLast = pt;
                _mapMoved = true;
                return;
            }

            if (t.phase == TouchPhase.Began)
            {
                if (InMapUi(pt))
                {
                    _mapFinger = -1;                    // back / clear / +/− own this press
                    return;
                }

                _mapFinger = t.fingerId;
                _mapFrom = _mapLast = pt;
                _mapMoved = false;
                _mapTapTime = Time.unscaledTime;
                return;
            }

            if (t.fingerId != _mapFinger)
            {
                return;
            }

            Vector2 move = pt - _mapFrom;

            if (move.magnitude > NearAngle * _u)
            {
                _mapMoved = true;
            }

            if (_mapMoved) { MapPan(pt - _mapLast); }

            _mapLast = pt;

            if (t.phase == TouchPhase.Ended)
            {
                if (!_mapMoved && Time.unscaledTime - _mapTapTime < ToastFade)
                {
                    MapTap(pt);
                }

                _mapFinger = -1;
            }
            else if (t.phase == TouchPhase.Canceled)
            {
                _mapFinger = -1;
            }
        }

        void DrawMap()
        {
            Event e = Event.current;
            GameClient c = _root.Client;

            EnsureMapStyles();

            if (_mapTex == null)
            {
                CloseMap();

                return;
            }

            if (Settings.IsMobile && e.type == EventType.Layout)
            {
                MapTouches();                        // raw touches: once per frame, pre-draw
            }

            Rect area = MapArea();
            MapProj view = FullProj();              // pan / zoom shared by map, places and people

            /* Drawing ONLY on Repaint: the map layers need not be painted again for every
               input event. Geometry is recomputed every pass (cheap rect maths), only the
               drawing is gated. */
            if (e.type == EventType.Repaint)
            {
                Fill(new Rect(0, 0, Screen.width, Screen.height), MapSea);   // any aspect: no ragged corners
                DrawMapPicture(view, area);
                DrawMapGrid(view, area);
                DrawMapPlaces(view, area, false);
                DrawMapPeople(view, area, false, 1f);
            }

            /* Every panel drawn in this pass: clicks (MouseDown / touch press) on them are someone
               else's and must not pan the map or drop a mark — the raw touch / MouseDown handlers
               don't know GUI widgets, so without this a button tap moved the map underneath it. */
            _mapUi.Clear();

            /* Title band with the buttons, inset from the safe area. */
            float bandInset = ChatShowSeconds * _u;
            float barH = 54f * _u;
            float PanelTop = _top + bandInset;
            Rect bar = new Rect(_left + bandInset, PanelTop, Screen.width - _left - _right - bandInset * 2f, barH);
            _mapUi.Add(bar);                               // top bar: title, buttons
            Round(bar, new Color(0.05f, 0.06f, 0.07f, 0.78f), 12f * _u);
            string title = "Карта  <color=#ffc060>" + MapGrid.Label(c.RenderX, c.RenderZ) + "</color>";

            Shadowed(new Rect(bar.x + 16f * _u, bar.y, 260f * _u, barH), title, _mapTitle, 1f);

            float bw = 118f * _u, bh = 54f * _u, gap = 8f * _u;
            float rx = bar.xMax - 6f * _u;
            bool desktop = !Settings.TouchMode;
            rx -= bw;

            if (Btn(new Rect(rx, PanelTop + 5f * _u, bw, barH - 10f * _u), desktop ? "Закрыть (" + KeyBinds.Name(KeyBinds.Key(KeyBinds.Act.Map)) + ")" : "Закрыть", true, true, _btnSmall)) { CloseMap(); return; }

            rx -= bw + gap;

            if (Btn(new Rect(rx, PanelTop + 5f * _u, bw, barH - 10f * _u), "Ко мне", true, false, _btnSmall))
            {
                _mapCx = c.RenderX;
                _mapCz = c.RenderZ;

                if (_mapZoom < 2.5f) { _mapZoom = 2.5f; }          // "here" reads at street level

                ClampMapCentre();
            }

            bool mine = c.TryOwnMark(out MapMark _);

            rx -= bw + gap;

            if (Btn(new Rect(rx, PanelTop + 5f * _u, bw, barH - 10f * _u), "Убрать метку", mine, false, _btnSmall))
            {
                c.SendClearMapMark();
            }

            rx -= bh + gap;

            if (Btn(new Rect(rx, PanelTop + 5f * _u, bh, barH - 10f * _u), "+", _mapZoom < MaxZoom, false, _btnText))
            {
                MapZoomAt(area.center, 1.5f);
            }

            rx -= bh + gap;

            if (Btn(new Rect(rx, PanelTop + 5f * _u, bh, barH - 10f * _u), "−", _mapZoom > 1f, false, _btnText))
            {
                MapZoomAt(area.center, 1f / 1.5f);
            }

            string note = desktop
                ? "ЛКМ — метка для команды (по ней же или ПКМ — убрать) · колесо — масштаб · тянуть — двигать"
                : "Касание — метка для команды (по ней же — убрать) · щипок — масштаб · тянуть — двигать";
            float hintH = 34f * _u;
            Rect hint = new Rect(_left + bandInset, Screen.height - _bottom - bandInset - hintH,
                Mathf.Min(Screen.width - _left - _right - bandInset * 3f - 170f * _u, TextW(_note, note) + 30f * _u), hintH);
            _mapUi.Add(hint);                              // hint strip under the map
            Round(hint, new Color(0.05f, 0.06f, 0.07f, HoverCardDelay), hintH / 2f);
            GUI.Label(new Rect(hint.x + 15f * _u, hint.y, hint.width - 30f * _u, hintH), "<color=#c8ccd0>" + note + "</color>", _note);

            DrawMapLegend(new Vector2(Screen.width - _right - bandInset, Screen.height - _bottom - bandInset));

            if (!Settings.IsMobile)
            {
                MapMouse(e);
            }
        }

        /// <summary>
        /// Bottom-right legend: only the symbols that are actually on the map right now — you, the team
        /// when there is one, the mark, plus a death-point / sleeping-bag line when present. The panel is
        /// drawn only on Repaint; its rect still swallows presses on every event.
        /// </summary>
        void DrawMapLegend(Vector2 corner)
        {
            GameClient c = _root.Client;
            List<(MapGlyph Glyph, Color Tint, string Label)> rows = new List<(MapGlyph Glyph, Color Tint, string Label)>();

            rows.Add((MapGlyph.Arrow, MeCol, "Вы"));

            if (c.Team != null && c.Team.Members.Count > 1)
            {
                rows.Add((MapGlyph.Arrow, MateCols[0], "Команда"));
            }

            rows.Add((MapGlyph.Pin, MeCol, "Метка"));

            if (c.HasDeathPoint)
            {
                rows.Add((MapGlyph.Grave, new Color(FeedBonusFlash, FeedBonusFlash, 0.92f), "Место гибели"));
            }

            if (_mapBags.Count > 0)
            {
                rows.Add((MapGlyph.Bag, new Color(0.55f, 0.75f, 1f), "Спальник"));
            }

            float rowH = 26f * _u, w = 170f * _u;
            float h = rows.Count * rowH + ChatShowSeconds * _u;
            Rect box = new Rect(corner.x - w, corner.y - h, w, h);
            _mapUi.Add(box);                               // legend panel: swallow presses

            if (Event.current.type != EventType.Repaint)
            {
                return;
            }

            Round(box, new Color(0.05f, 0.06f, 0.07f, 0.72f), 10f * _u);

            for (int i = 0; i < rows.Count; i++)
            {
                float y = box.y + 6f * _u + i * rowH;

                MapIcons.Draw(new Vector2(box.x + 20f * _u, y + rowH / 2f), 20f * _u, rows[i].Glyph, rows[i].Tint);
                GUI.Label(new Rect(box.x + 38f * _u, y, w - 44f * _u, rowH), rows[i].Label, _smallL);
            }
        }
    }
}
