/*
 * Part of the HUD behaviour: it animates the furnace window from slot changes, runs the item info
 * card (badge, hover, pin, cached text and placement), fades whole screens in, and each LateUpdate
 * picks what the player is aiming at and draws a pulsing highlight over it. The card works across
 * frames. BeginCardFrame clears the hover and handles clicks, using the rectangles DrawInfoCard
 * stored on the previous frame. InfoBadge and HoverCard then set this frame's hover or pin.
 * FindTarget fills _target before DrawRim reads it, and CollectRim gathers meshes only when the
 * target changes.
 */
using System.Collections.Generic;
using GaldaLix.Shared;
using UnityEngine;

namespace GaldaLix.Client
{
    public sealed partial class Hud : MonoBehaviour
    {
        /// <summary>Длительность появления экрана, с.</summary>
        private const float BookFade = 0.16f;

        /// <summary>
        /// Sums a slow and a fast Perlin sample, weighted 0.75 and 0.35, so the raw value can reach
        /// 1.1 before clamping; the seed moves to another noise row, so different seeds give
        /// independent curves.
        /// </summary>
        private static float Flicker(float t, int seed) => Mathf.Clamp01(Mathf.PerlinNoise(t * 7.3f, seed * 3.1f) * 0.75f + Mathf.PerlinNoise(t * 17f, seed + 9.7f) * 0.35f);

        /// <summary>
        /// Следит за печью по смене её слотов: прогресс плавки во входных слотах, остаток горения полена
        /// и перелёт готовых вещей в выходные слоты.
        /// </summary>
        private void TrackFurnace(Structure oven, Inventory inv, bool lit, float now) {
            // The frame time is capped, so a 2 s hitch advances cook and log timers by only 0.1 s.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            int cook = -1;
            // Input slots are 0–2. A new item or a smaller count resets that slot's progress.
            // Unchanged slots accumulate progress while lit, capped at 97% of the item's cook
            // time.
            for (int i = 0; i < 3; i++) {
                ItemStack prev = _ovenLast[i], now2 = inv.Slots[i];
                if (now2.Item != prev.Item || now2.Count < prev.Count) {
                    _ovenCook[i] = 0f;
                    // A slot that lost items but kept its item (e.g. ore 5→4), or that emptied, is
                    // taken as the source of an output flight; the first such slot wins, and -1
                    // means none.
                    if (now2.Item == prev.Item || now2.IsEmpty) cook = cook < 0 ? i : cook;
                }
                else if (lit && Smelting.CanCook(inv, i)) _ovenCook[i] = Mathf.Min(_ovenCook[i] + dt, Smelting.CookSeconds(now2.Item) * 0.97f);
            }
            // Slot 3 is fuel; a log counts as burnt only if the previous frame held wood, the
            // furnace is lit and the stack emptied or dropped by exactly one.
            ItemStack fuel = inv.Slots[3], prevFuel = _ovenLast[3];
            bool burnt = prevFuel.Item == ItemId.Wood && lit && (fuel.IsEmpty || fuel.Count == prevFuel.Count - 1);
            // A burnt log restarts the per-log countdown and stamps the drop time; otherwise the
            // countdown runs only while lit and stops at zero.
            if (burnt) { _ovenLog = Smelting.SecondsPerLog(oven.Kind); _ovenFuelDrop = now; }
            else if (lit) _ovenLog = Mathf.Max(0f, _ovenLog - dt);
            // Output slots are 4–6; only a slot that was empty or whose same item grew gets a pop
            // and possibly a flight.
            for (int i = 4; i < 7; i++) {
                ItemStack prev = _ovenLast[i], now2 = inv.Slots[i];
                if (now2.IsEmpty || !(prev.IsEmpty || (now2.Item == prev.Item && now2.Count > prev.Count))) continue;
                if (!lit) continue;
                _ovenPop[i] = now;
                // Charcoal appearing in the frame a log burnt flies from the fuel slot; anything
                // else flies from the input slot found above, and with no source only the pop is
                // recorded.
                int from = now2.Item == ItemId.Charcoal && burnt ? 3 : cook;
                // Flights are capped at 8 at once; _ovenRects is indexed by slot number for both
                // ends.
                if (from >= 0 && _ovenFlies.Count < 8)
                    _ovenFlies.Add(new OvenFly { Item = now2.Item, From = _ovenRects[from], To = _ovenRects[i], Start = now });
            }
            // The snapshot is taken after both loops, because they compare against the previous
            // frame's slots.
            for (int i = 0; i < 7; i++) _ovenLast[i] = inv.Slots[i];
        }

        /// <summary>Видна ли карточка вещи: по наведению или закреплённая.</summary>
        private bool CardShowing => _cardHover != ItemId.None || (_cardPinned && _cardItem != ItemId.None);

        /// <summary>Закреплена ли карточка именно этой вещи.</summary>
        private bool CardPinnedFor(ItemId id) => _cardPinned && _cardItem == id;

        /// <summary>Стили «¡»-отметки и карточки; пересоздаются при смене масштаба интерфейса.</summary>
        private void EnsureInfoStyles() {
            // Mark size is 15×_u rounded, never below 8; with _u = 0.4 it gives 6 and is raised to
            // 8.
            int mark = Mathf.Max(8, Mathf.RoundToInt(15f * _u));
            // Only the mark size is compared, so all three styles are rebuilt together when it
            // changes.
            if (_infoMark != null && _infoMark.fontSize == mark) return;
            _infoMark = new GUIStyle(_label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, fontSize = mark };
            _cardBody = new GUIStyle(_richSmall) { fontSize = Mathf.Max(8, Mathf.RoundToInt(16f * _u)), wordWrap = true, richText = true };
            _cardTitle = new GUIStyle(_heading) { fontSize = Mathf.Max(8, Mathf.RoundToInt(22f * _u)) };
        }

        /// <summary>
        /// Начало кадра карточки: стили, сброс наведения; клик вне закреплённой карточки или по крестику закрывает её.
        /// </summary>
        private void BeginCardFrame() {
            EnsureInfoStyles();
            // Hover is cleared every frame, so a hover card survives only if HoverCard is called
            // again during this frame's drawing.
            _cardHover = ItemId.None;
            Event e = Event.current;
            if (e.type != EventType.MouseDown || !_cardPinned) return;
            // _cardRect and _cardClose come from the previous frame's DrawInfoCard. A click inside
            // the pinned card, off the ×, is consumed so widgets below never see it.
            if (!_cardClose.Contains(e.mousePosition) && _cardRect.Contains(e.mousePosition)) e.Use();
            else { _cardClosedFrame = Time.frameCount; _cardClosedItem = _cardItem; _cardPinned = false;
                if (_cardClose.Contains(e.mousePosition)) e.Use(); }
        }

        /// <summary>Закрыть карточку.</summary>
        private void CloseCard() { _cardPinned = false; _cardItem = ItemId.None; }

        /// <summary>
        /// Закрепляет карточку вещи посреди экрана; None закрывает карточку.
        /// </summary>
        /// <param name="id">вещь, о которой нужна карточка, или None.</param>
        public void PinCard(ItemId id) {
            // PinCard leaves _cardItem as None here, so the card, hover aside, disappears.
            if (id == ItemId.None) { CloseCard(); return; }
            _cardItem = id;
            _cardPinned = true;
            // The anchor is set near mid-screen; DrawInfoCard places the card beside whatever
            // anchor is set.
            _cardAnchor = new Rect(Screen.width * 0.5f - TabH, Screen.height * 0.3f, MiniRadiusMetres, MiniRadiusMetres);
        }

        /// <summary>Клик по отметке: закрепляет карточку вещи или снимает её, если она уже закреплена.</summary>
        private void ToggleCard(ItemId id, Rect anchor) {
            // This swallows the badge click that BeginCardFrame has just used to close this item's
            // card.
            if (_cardClosedFrame == Time.frameCount && _cardClosedItem == id) return;
            if (CardPinnedFor(id)) { CloseCard(); return; }
            // Pinning a different item replaces the current one without closing first.
            _cardItem = id;
            _cardAnchor = anchor;
            _cardPinned = true;
        }

        /// <summary>Показывает карточку по наведению, пока никакая не закреплена.</summary>
        private void HoverCard(ItemId id, Rect anchor) {
            // Hover is ignored in touch mode and while any card is pinned, so a pinned card is
            // never covered by a hover card.
            if (Settings.TouchMode || _cardPinned) return;
            _cardHover = id;
            _cardHoverAnchor = anchor;
        }

        /// <summary>
        /// «¡»-отметка на ячейке вещи: наведение показывает карточку, клик закрепляет её.
        /// Возвращает true, если по отметке кликнули.
        /// </summary>
        /// <param name="tile">Ячейка, которую подписывают (пиксели GUI).</param>
        /// <param name="item">Вещь плитки.</param>
        private bool InfoBadge(Rect tile, ItemId item) {
            EnsureInfoStyles();
            // Badge side is 27% of tile width, clamped to 15–24 ×_u; a 64 px tile at _u = 1 gets
            // 17.28 px.
            float bx = Mathf.Clamp(tile.width * 0.27f, 15f * _u, 24f * _u);
            Rect badge = new Rect(tile.x + 3f * _u, tile.y + 3f * _u, bx, bx);
            // Touch input never counts as hovering.
            bool hovered = !Settings.TouchMode && badge.Contains(Event.current.mousePosition);
            if (Repaint) {
                // Armed means the visible card is for this item: the pinned item while pinned,
                // otherwise the hovered one.
                bool armed = CardShowing && (_cardPinned ? _cardItem == item : _cardHover == item);
                // Radius is half the side, so the plate is a circle. It is accent-coloured when
                // hovered or armed, otherwise a dim dark plate.
                Round(badge, (hovered || armed) ? new Color(Accent.r, Accent.g, Accent.b, 0.95f) : new Color(0f, 0f, 0f, 0.38f), bx * 0.5f);
                Color prev = GUI.color;
                GUI.color = (hovered || armed) ? new Color(0.1f, 0.08f, 0.04f, prev.a) : new Color(1f, 0.86f, 0.6f, 0.8f * prev.a);
                GUI.Label(badge, "¡", _infoMark);
                GUI.color = prev;
            }
            // The whole tile, not the badge, becomes the hover anchor, so the card sits beside the
            // tile.
            if (hovered) HoverCard(item, tile);
            // While a slot is selected no button is made, so the badge cannot take the click.
            if (_selectedSlot >= 0) return false;
            // In touch mode the invisible button covers the tile's top-left 42%, a larger target
            // than the badge.
            if (GUI.Button(Settings.TouchMode ? new Rect(tile.x, tile.y, tile.width * 0.42f, tile.height * 0.42f) : badge, GUIContent.none, GUIStyle.none)) { ToggleCard(item, tile); return true; }
            return false;
        }

        /// <summary>
        /// Рисует «¡» без плашки.
        /// </summary>
        private void DrawInfoGlyph(Rect r, float alpha) {
            if (!Repaint) return;
            EnsureInfoStyles();
            int fs = _infoMark.fontSize;
            _infoMark.fontSize = Mathf.RoundToInt(r.height * 0.55f);
            Color prev = GUI.color;
            GUI.color = new Color(1f, 0.86f, 0.6f, alpha * prev.a);
            GUI.Label(r, "¡", _infoMark);
            GUI.color = prev;
            _infoMark.fontSize = fs;
        }

        /// <summary>Текст карточки вещи (кэшируется — собирается раз на вещь за запуск).</summary>
        private string CardText(ItemId id) {
            // Text is built once per item and served from _cardText afterwards.
            if (_cardText.TryGetValue(id, out string cached)) return cached;
            ItemDef def = Items.Get(id);
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // Writes a bold heading and one bullet line per entry; an empty list adds nothing, not
            // even the heading.
            void Section(string title, List<LoreLine> lines) {
                if (lines.Count == 0) return;
                sb.Append("\n<b><color=#ffbc52>").Append(title).Append("</color></b>\n");
                foreach (LoreLine l in lines) sb.Append("<color=#e8c89a>•</color> <b><color=#f0e6d8>")
                    .Append(l.Head).Append("</color></b>  <color=#c0c4c8>").Append(l.Text).Append("</color>\n");
            }
            // Description and stats lines are each optional; an item with neither starts straight
            // with its sections.
            if (!string.IsNullOrEmpty(def.Desc)) sb.Append("<color=#c8ccd0>").Append(def.Desc).Append("</color>\n");
            string stats = Items.StatsText(def);
            if (stats != "") sb.Append("<color=#a8c890>").Append(stats).Append("</color>\n");
            Section("ГДЕ ДОБЫТЬ", ItemLore.Sources(id));
            Section("ДЛЯ ЧЕГО", ItemLore.Uses(id));
            // Trailing newlines are trimmed before caching, so the label does not end on a blank
            // line.
            return _cardText[id] = sb.ToString().TrimEnd('\n');
        }

        /// <summary>
        /// Карточка вещи: иконка, название, вид, описание, где добыть и для чего. Ставится правее ячейки,
        /// а если не влезает — левее или по центру над ней.
        /// </summary>
        private void DrawInfoCard() {
            // A hover card takes precedence over the pinned one.
            ItemId item = _cardHover != ItemId.None ? _cardHover : (_cardPinned ? _cardItem : ItemId.None);
            // Invalid items clear both rectangles, so the next BeginCardFrame has no stale card or
            // × to hit-test.
            if (item == ItemId.None || item >= ItemId.Count) { _cardRect = _cardClose = new Rect(); return; }
            Rect anchor = _cardHover != ItemId.None ? _cardHoverAnchor : _cardAnchor;
            EnsureInfoStyles();
            // Width is 460×_u at most, shrunk to fit between the side margins with 24×_u to spare.
            float w = Mathf.Min(460f * _u, Screen.width - _left - _right - 24f * _u);
            float pad = 16f * _u, hh = 64f * _u, head = hh + pad;
            string text = CardText(item);
            _tmp.text = text;
            // Body height is measured with the wrapped width inside padding; _tmp is a reused
            // content object.
            float bh = _cardBody.CalcHeight(_tmp, w - pad * 2f);
            // Height is header plus body plus 1.5 padding, capped by the screen minus top and
            // bottom margins.
            float h = Mathf.Min(head + bh + pad * 1.5f, Screen.height - _top - _bottom - 24f * _u);
            float x = anchor.xMax + 10f * _u;
            // Placement runs right, then left, then centred. Example: _u = 1, screen 1920, no
            // margins, anchor x 1636–1700: right side gives 1710, whose right edge 2170 passes
            // 1912, so x becomes 1636−470 = 1166.
            if (x + w > Screen.width - _right - 8f * _u) x = anchor.x - w - 10f * _u;
            // If the left side also falls past the left margin, the card is centred on the anchor
            // and clamped inside both margins.
            if (x < _left + 8f * _u) x = Mathf.Clamp(anchor.center.x - w * 0.5f, _left + 8f * _u, Screen.width - _right - w - 8f * _u);
            // The card top sits 20×_u above the anchor, clamped so the whole card stays within the
            // vertical margins.
            float y = Mathf.Clamp(anchor.y - 20f * _u, _top + 8f * _u, Screen.height - _bottom - h - 8f * _u);
            Rect r = new Rect(x, y, w, h);
            // The rectangle is stored on every event, not just Repaint, because BeginCardFrame
            // hit-tests it on the next frame.
            _cardRect = r;
            if (Repaint) {
                // A larger dark rectangle shifted down acts as a drop shadow under the card.
                Round(new Rect(r.x - 4f * _u, r.y + 3f * _u, r.width + 8f * _u, r.height + 9f * _u), new Color(0f, 0f, 0f, 0.4f), 18f * _u);
                Round(r, new Color(0.04f, 0.047f, 0.058f, 0.97f), NearAngle * _u);
                RoundTop(new Rect(r.x, r.y, r.width, head), new Color(1f, 0.74f, 0.32f, 0.07f), NearAngle * _u);
                Ring(r, new Color(CardHead.r, CardHead.g, CardHead.b, 0.35f), Mathf.Max(1f, 1.4f * _u), NearAngle * _u);
                Rect ir = new Rect(r.x + pad, r.y + pad * 0.6f, hh, hh);
                Round(ir, new Color(0f, 0f, 0f, 0.3f), 10f * _u);
                Icons.Draw(ir, item, 1f);
                ItemDef def = Items.Get(item);
                // Title width leaves out TabH×_u, the same offset the × button uses from the
                // card's right edge.
                Shadowed(new Rect(ir.xMax + ChatShowSeconds * _u, r.y + pad * 0.6f, w - hh - pad * 2f - TabH * _u, hh * 0.55f), def.Name, _cardTitle, 1f);
                GUI.Label(new Rect(ir.xMax + ChatShowSeconds * _u, r.y + pad * 0.6f + hh * 0.52f, w - hh - pad * 2f, hh * 0.42f), "<color=#e0a850>" + ItemLore.Kind(item) + "</color>", _smallL);
                GUI.Label(new Rect(r.x + pad, r.y + head, w - pad * 2f, h - head - pad * 0.5f), text, _cardBody);
            }
            // Крестик закрытия — только у закреплённой карточки.
            if (_cardPinned && _cardHover == ItemId.None) {
                // Only a pinned card with no hover gets a ×; otherwise the rectangle is emptied,
                // so no click is treated as closing.
                _cardClose = new Rect(r.xMax - TabH * _u, r.y + 8f * _u, 32f * _u, 32f * _u);
                if (Repaint) { Round(_cardClose, new Color(1f, 1f, 1f, 0.08f), 16f * _u); GUI.Label(_cardClose, "×", _infoMark); }
            } else _cardClose = new Rect();
        }

        /// <summary>
        /// Плавное появление экрана: первый кадр после перерыва — прозрачный, затем за 160 мс проявляется
        /// с небольшим сдвигом снизу.
        /// </summary>
        /// <param name="key">Ключ экрана — пока он тот же, появление не перезапускается каждый кадр.</param>
        private void BeginScreenFade(string key) {
            float now = Time.unscaledTime;
            // Switching screens, or a gap of more than 0.25 s since the last call, restarts the
            // fade; calling every frame with the same key keeps it running only once.
            if (_fadeKey != key || now - _fadeSeen > 0.25f) {
                _fadeKey = key;
                _fadeAt = now;
            }
            _fadeSeen = now;
            // Colour and matrix are saved even when no fade applies, so EndScreenFade, which must
            // follow every call, always restores the caller's state.
            _fadeColor = GUI.color;
            _fadeMatrix = GUI.matrix;
            // Progress runs over BookFade (0.16 s); at t ≥ 1 GUI state is left untouched.
            float t = Mathf.Clamp01((now - _fadeAt) / BookFade);
            if (t >= 1f) return;
            // Quadratic ease-out: 0.5 of the time gives 0.75 of the effect.
            t = 1f - (1f - t) * (1f - t);
            GUI.color = new Color(_fadeColor.r, _fadeColor.g, _fadeColor.b, _fadeColor.a * t);
            // The screen starts NearAngle×_u lower and slides up as t approaches 1, on top of the
            // saved matrix.
            GUI.matrix = Matrix4x4.Translate(new Vector3(0f, (1f - t) * NearAngle * _u, 0f)) * _fadeMatrix;
        }

        private void EndScreenFade() { GUI.color = _fadeColor; GUI.matrix = _fadeMatrix; }
        // --- Входная точка ------------------------------------------------

        private void LateUpdate() {
            // The same 0.1 s cap as the furnace timers.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            // Icons and preview keep running outside the game; once out of game the target is
            // cleared and nothing else runs.
            Icons.Pump();
            TickPreview(dt);
            if (_root == null || _root.Client == null || !_root.InGame) { _target = default; return; }
            UpdateStats(dt);
            // DrawRim reads _target, so it must follow FindTarget.
            _target = FindTarget();
            PickUse();
            DrawRim(dt);
        }

        // --- Цель под прицелом --------------------------------------------

        private static bool Usable(StructureKind k) => Interactables.Of(k) != InteractKind.None;

        /// <summary>
        /// Заполняет для цели-постройки название, действие и долю прочности.
        /// </summary>
        private void Describe(Structure s, ref Target t) {
            t.Name = StructureDefs.Name(s.Kind);
            t.Icon = Icons.Structure(s.Kind);
            switch (s.Kind) {
                case StructureKind.Door: case StructureKind.MetalDoor: case StructureKind.ArmoredDoor: case StructureKind.GarageDoor:
                case StructureKind.DoubleDoor: case StructureKind.DoubleMetalDoor: case StructureKind.Shutters: {
                    // Bit 0 of Lock marks a coded door.
                    bool locked = (s.Lock & 1) != 0;
                    t.Name += locked ? " · с кодом" : " · разблокирована";
                    // A door the client may pass offers open or close by its state; otherwise it
                    // asks for the code.
                    t.Verb = _root.Client.MayPassDoor(s) ? (s.Open ? "Закрыть" : "Открыть") : "Ввести код";
                    break;
                }
                case StructureKind.LootBag: case StructureKind.Grave: t.Verb = "Обыскать"; break;
                case StructureKind.ItemSack: t.Verb = "Подобрать"; break;
                case StructureKind.Furnace: case StructureKind.Campfire: t.Verb = s.Open ? "Открыть (горит)" : "Открыть"; break;
                case StructureKind.Cupboard: t.Verb = "Открыть"; break;
                case StructureKind.Workbench1: case StructureKind.Workbench2: case StructureKind.Workbench3: t.Verb = "Крафт и изучение"; break;
                default:
                    switch (Interactables.Of(s.Kind)) {
                        // Closed wreck parts read "open"; other crates, and open wreck parts, read
                        // "search".
                        case InteractKind.LootCrate: t.Verb = (Wrecks.IsPart(s.Kind) && !s.Open) ? "Открыть" : "Обыскать"; break;
                        // Breakables use the attack button, shown as a mouse label, or no key in
                        // touch mode.
                        case InteractKind.Breakable: t.Verb = "Разбить"; t.Key = Settings.TouchMode ? "" : "ЛКМ"; break;
                        case InteractKind.Recycler: t.Verb = s.Open ? "Переработчик (работает)" : "Переработать"; break;
                        // Heat is truncated to a whole percent: 0.456 shows 45%.
                        case InteractKind.Smelter: t.Verb = s.Open ? "Греется: " + (int)(SmelterRules.Heat01(s) * 100) + "%" : "Открыть"; break;
                        case InteractKind.Pickup: t.Verb = "Подобрать"; break;
                        default: t.Verb = "Открыть"; break;
                    }
                    break;
            }
            float maxHp = StructureDefs.MaxHp(s);
            // -1, the same value FindTarget starts with, is kept for drop bags and structures
            // whose max HP is at most 1.
            t.Hp01 = (Loot.IsDropBag(s.Kind) || maxHp <= 1f) ? -1f : Mathf.Clamp01(s.Hp / maxHp);
        }

        /// <summary>
        /// Что под прицелом и на какой дистанции: воткнутый предмет, туша, постройка, куст, вода, транспорт
        /// или ближайшая постройка в узком конусе взгляда.
        /// </summary>
        private Target FindTarget() {
            GameClient c = _root.Client;
            // Every early return hands back this template: the Use key name (empty in touch mode),
            // Kind left at its default and Hp01 -1.
            Target none = new Target { Key = Settings.TouchMode ? "" : KeyBinds.Name(KeyBinds.Key(KeyBinds.Act.Use)), Hp01 = -1f };
            if (c.Dead || c.InVehicle) return none;
            if (_root.View == null) return none;
            // Nothing is targeted while the inventory is open, or while a container is open
            // without the strip view.
            if (_root.InventoryOpen || (c.OpenContainer != null && !c.StripOpen)) return none;
            ClientVehicle boat = _root.VehicleHud != null ? _root.VehicleHud.Target() : null;
            Aim.Direction(c.Yaw, c.Pitch, out float dx, out float dy, out float dz);
            float eyeX = c.RenderX, eyeY = c.RenderY + _root.View.EyeHeight, eyeZ = c.RenderZ;
            const float Reach = 3f;
            // With the hammer held, stuck items, carcasses, bushes, water and the cone search are
            // all skipped; structures count only if their use is allowed in build mode.
            bool carry = _root.HoldingHammer;
            // An item stuck under the aim beats everything else, with distance 0.
            int stuckId = carry ? 0 : c.StuckUnderAim(out _);
            if (stuckId != 0 && c.Stuck.TryGetValue(stuckId, out GaldaLix.Shared.StuckInfo landed)) {
                none.Kind = TargetKind.Stuck; none.Id = stuckId; none.Aimed = true; none.Verb = "Подобрать"; none.Dist = 0f;
                none.Name = GaldaLix.Shared.Items.Get(landed.Returns).Name; none.Icon = Icons.Item(landed.Returns); return none;
            }
            GaldaLix.Shared.RemoteAnimal animal = c.RaycastAnimal(eyeX, eyeY, eyeZ, dx, dy, dz, Reach, out float animalDist);
            if (animal != null) {
                // Only dead animals are used, and only when the world ray hits nothing more than
                // 0.05 closer than the animal. A living animal falls through to the checks below.
                if (animal.Dead && !carry && !(c.World.Raycast(eyeX, eyeY, eyeZ, dx, dy, dz, animalDist, out RayHit corpse, false, false) && corpse.Distance < animalDist - 0.05f)) {
                    none.Kind = TargetKind.Carcass; none.Id = animal.Id; none.Aimed = true;
                    none.Key = Settings.TouchMode ? "" : "ЛКМ"; none.Verb = "Разделать";
                    none.Name = Animals.Get(animal.Kind).Corpse; none.Icon = Icons.Item(ItemId.RawMeat); none.Hp01 = Mathf.Clamp01(animal.Health);
                    return none;
                }
            }
            // Aimed structures must have an interaction; bushes are the only node kind taken.
            if (c.World.Raycast(eyeX, eyeY, eyeZ, dx, dy, dz, Reach, out RayHit hit, true, false) && hit.Solid != null) {
                if (hit.Solid.Kind == SolidKind.Structure && c.Structures.All.TryGetValue(hit.Solid.EntityId, out Structure hs) && Usable(hs.Kind)
                    && (!carry || PromptRules.AllowedInBuildMode(UseOf(hs.Kind)))) {
                    none.Kind = TargetKind.Structure; none.Id = hs.Id; none.Aimed = true; none.Dist = hit.Distance;
                    Describe(hs, ref none);
                    return none;
                }
                if (!carry && hit.Solid.Kind == SolidKind.Node && c.Nodes.TryGetValue(hit.Solid.EntityId, out NodeSpawn ns) && ns.Kind == NodeKind.Bush) {
                    none.Kind = TargetKind.Bush; none.Id = ns.Id; none.Aimed = true; none.Dist = hit.Distance;
                    none.Verb = "Собрать"; none.Name = "Куст"; none.Icon = Icons.Item(ItemId.Berries); return none;
                }
            }
            if (carry) return none;
            // The water ray reaches 0.2 further than the others, and the hit is dropped when a
            // solid lies more than 0.05 in front of the surface.
            if (!carry
                && FreshWater.RayHit(c.Field, eyeX, eyeY, eyeZ, dx, dy, dz, Reach + 0.2f, out float waterDist, out bool fresh)
                && !(c.World.Raycast(eyeX, eyeY, eyeZ, dx, dy, dz, waterDist, out RayHit beneath, true, false)
                    && beneath.Solid != null && beneath.Distance < waterDist - 0.05f)) {
                ItemStack held = c.Inv.Slots[_root.HotbarSlot];
                bool bottle = held.Item == ItemId.WaterBottle;
                none.Kind = TargetKind.Water; none.Id = 0; none.Aimed = true; none.Dist = waterDist;
                none.Icon = Icons.Item(ItemId.WaterBottle);
                // Sea water clears the key, so the prompt shows no action.
                if (!fresh) { none.Key = ""; none.Verb = "Морская вода"; none.Name = "солёная, пить нельзя"; }
                else if (bottle) {
                    // Bottle fill is read from Ammo, out of 5: at 3 it offers to fill and reads
                    // "3/5"; at 5 it offers to drink.
                    none.Verb = held.Ammo < 5 ? "Наполнить флягу" : "Попить";
                    none.Name = "Пресная вода · фляга " + held.Ammo + "/" + 5;
                }
                else { none.Verb = "Попить"; none.Name = "Пресная вода"; }
                return none;
            }
            // The vehicle comes from the vehicle HUD, not from this ray, and counts as not
            // directly aimed.
            if (boat != null) { none.Kind = TargetKind.Vehicle; none.Id = boat.Id; none.Aimed = false; return none; }
            if (carry) return none;
            const float Cone = 14f * Mathf.Deg2Rad;
            const float Radius = Reach + 1f;
            // The threshold starts at cos 14° ≈ 0.970, and each accepted structure raises it to
            // its own cosine, so the most centred structure wins.
            float nearest = Mathf.Cos(Cone);
            Structure soft = null;
            Vector3 eye = new Vector3(eyeX, eyeY, eyeZ), dir = new Vector3(dx, dy, dz);
            foreach (Structure s in c.Structures.All.Values) {
                if (!Usable(s.Kind)) continue;
                float hx = s.X - eyeX, hz = s.Z - eyeZ;
                // A cheap horizontal check within 4 m runs before the 3D distance test, which
                // allows up to 3.6 m.
                if (hx * hx + hz * hz > Radius * Radius) continue;
                // Doors are aimed at 1.1 above their base; other structures use ToastFade as the
                // height.
                Vector3 to = new Vector3(s.X, s.Y + (StructureDefs.IsDoor(s.Kind) ? 1.1f : ToastFade), s.Z) - eye;
                float len = to.magnitude;
                if (len > Reach + 0.6f || len < 0.01f) continue;
                float cos = Vector3.Dot(to / len, dir);
                if (cos < nearest) continue;
                Vector3 n = to / len;
                // A structure is skipped when a solid that is not the structure itself is hit more
                // than 0.5 before reaching it.
                if (c.World.Raycast(eyeX, eyeY, eyeZ, n.x, n.y, n.z, len, out RayHit wall, true, false)
                    && wall.Distance < len - 0.5f
                    && (wall.Solid == null || wall.Solid.EntityId != s.Id)) continue;
                nearest = cos;
                soft = s;
            }
            if (soft != null) {
                // Cone picks are not aimed, so DrawRim draws them at 0.38 strength instead of 1.
                none.Kind = TargetKind.Structure; none.Id = soft.Id; none.Aimed = false;
                Describe(soft, ref none);
            }
            return none;
        }

        /// <summary>
        /// Подсвечивает цель пульсирующим контуром отдельным шейдером поверх её мешей; у туши свой цвет.
        /// Цель, взятая не прямым попаданием, подсвечивается слабее.
        /// </summary>
        /// <param name="dt">Время кадра, с.</param>
        private void DrawRim(float dt) {
            WorldView view = _root.View;
            // Only structures, vehicles and carcasses are highlighted, and only when a view
            // exists.
            bool want = _target.Kind is TargetKind.Structure or TargetKind.Vehicle or TargetKind.Carcass && view != null;
            // Meshes are collected again on a new target, or when the object is gone. While the
            // object cannot be found, _rimObject stays null, so collection retries every frame.
            if (want && (_rimKind != _target.Kind || _rimId != _target.Id || _rimObject == null)) CollectRim();
            if (!want) {
                // The highlight fades out at 6 per second, and collected parts are dropped once it
                // reaches zero.
                _rimFade = Mathf.MoveTowards(_rimFade, 0f, dt * 6f);
                if (_rimFade <= 0f) { _rimParts.Clear(); _rimObject = null; _rimKind = TargetKind.None; }
            } else _rimFade = Mathf.MoveTowards(_rimFade, _target.Aimed ? 1f : 0.38f, dt * 5f);
            if (_rimFade <= 0.001f || _rimParts.Count == 0 || view.Cam == null) return;
            if (_rimMat == null) {
                // A shader from Resources is preferred, with a lookup by name as fallback; with
                // neither, nothing is drawn and loading is tried again next frame.
                Shader shader = Resources.Load<Shader>("CinderHighlight") ?? Shader.Find("GaldaLix/Highlight");
                if (shader == null) return;
                _rimMat = new Material(shader) { name = "Highlight", hideFlags = HideFlags.DontSave };
                _rimProps = new MaterialPropertyBlock();
            }
            _rimPulse += dt;
            // A pulse swings strength between 0.7 and 1.0 of the fade level.
            float fade = _rimFade * (0.85f + 0.15f * Mathf.Sin(_rimPulse * 4f));
            _rimProps.SetFloat("_Strength", fade);
            _rimProps.SetColor("_Color", _target.Kind == TargetKind.Carcass ? new Color(1f, 0.55f, 0.4f) : new Color(1f, 0.82f, 0.92f));
            RenderParams rp = new RenderParams(_rimMat) { matProps = _rimProps, camera = view.Cam, layer = 0,
                shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off, receiveShadows = false };
            // Each collected submesh is drawn again with its transform's current matrix, skipping
            // destroyed or inactive ones.
            foreach ((Mesh mesh, Transform tr, int sub) in _rimParts)
                if (mesh != null && tr != null && tr.gameObject.activeInHierarchy)
                    Graphics.RenderMesh(in rp, mesh, sub, tr.localToWorldMatrix);
        }

        /// <summary>
        /// Собирает меши цели для подсветки: постройки, транспорта или туши, без дальних уровней LOD
        /// и прозрачных материалов; не больше сотни частей.
        /// </summary>
        private void CollectRim() {
            _rimParts.Clear();
            // Kind and id are stored before the lookup, so DrawRim compares against them even if
            // no object is found.
            _rimKind = _target.Kind;
            _rimId = _target.Id;
            WorldView view = _root.View;
            _rimObject = _target.Kind switch {
                TargetKind.Structure => view.StructureObject(_target.Id),
                TargetKind.Vehicle => view.Vehicles != null ? view.Vehicles.RootOf(_target.Id) : null,
                TargetKind.Carcass => view.Animals != null ? view.Animals.RootOf(_target.Id) : null,
                _ => null,
            };
            if (_rimObject == null) return;
            HashSet<Renderer> detail = new HashSet<Renderer>();
            // Renderers of LOD levels 1 and up are gathered so that only the most detailed level
            // is outlined.
            foreach (LODGroup lod in _rimObject.GetComponentsInChildren<LODGroup>(true)) {
                LOD[] lods = lod.GetLODs();
                for (int i = 1; i < lods.Length; i++)
                    foreach (Renderer r in lods[i].renderers) if (r != null) detail.Add(r);
            }
            foreach (MeshRenderer r in _rimObject.GetComponentsInChildren<MeshRenderer>(true)) {
                // Disabled renderers are skipped unless StructureBatcher.Merged lists them.
                if (!r.enabled && !StructureBatcher.Merged.Contains(r)) continue;
                if (detail.Contains(r)) continue;
                MeshFilter mf = r.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) continue;
                Material[] mats = r.sharedMaterials;
                for (int sub = 0; sub < mf.sharedMesh.subMeshCount; sub++) {
                    Material m = sub < mats.Length ? mats[sub] : null;
                    // Submeshes whose material is in render queue 3000 or above are skipped; a
                    // submesh with no material is still added.
                    if (m != null && m.renderQueue >= 3000) continue;
                        _rimParts.Add((mf.sharedMesh, r.transform, sub));
                }
                // The limit is checked after each renderer, so the list can pass 96 by one
                // renderer's submeshes.
                if (_rimParts.Count > 96) break;
            }
        }

        /// <summary>Назначение Use для вида постройки.</summary>
        private static UseTarget UseOf(StructureKind k) {
            // Breakables map to None just like non-interactive kinds; every other interactive kind
            // except doors is plain Usable.
            switch (Interactables.Of(k)) {
                case InteractKind.None:                       return UseTarget.None;
                case InteractKind.Door:                       return UseTarget.Door;
                case InteractKind.Breakable:                  return UseTarget.None;
                default:                                      return UseTarget.Usable;
            }
        }
    }
}
