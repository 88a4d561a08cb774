/*
 * Each frame Update picks the closest drop bag within reach and roughly in front of the player,
 * skipping graves, and asks the server to open it, at most once every 0.3 s. The claimed bag is
 * tracked in the client's StripBagId and released when it leaves the pick, or when the open
 * request gets no answer within a second. While the client reports the strip open, OnGUI draws up
 * to eight non-empty slots as tiles plus a take-all bar. With a mouse, holding Alt frees the
 * cursor and OnGUI handles the clicks itself; on touch screens, Layout moves pre-built Controls
 * buttons onto the same rects. Init must run before BuildButtons, which registers those buttons
 * with the root's Controls.
 */
using System.Collections.Generic;
using GaldaLix.Shared;
using UnityEngine;

namespace GaldaLix.Client
{
    // Quick loot: a nearby bag in front of you opens a small panel of its items.
    // Tap or click a tile to take that stack, or take everything at once.
    public sealed class LootStrip : MonoBehaviour
    {
        /// <summary>
        /// Horizontal reach in world units; Pick checks height separately with its own window.
        /// </summary>
        public const float Reach = 2f;
        /// <summary>
        /// Tiles sit two per row, so eight tiles make four rows; Slots stops collecting after this
        /// many non-empty slots.
        /// </summary>
        const int MaxTiles = 8;

        /// <summary>
        /// Off-screen, zero-size rect that parks buttons so they catch no touches.
        /// </summary>
        static readonly Rect Hidden = new Rect(-1000f, -1000f, 0f, 0f);

        GameRoot _root;
        readonly Controls.Button[] _tiles = new Controls.Button[MaxTiles];
        /// <summary>
        /// Maps tile index to container slot index. Slots refills it in both Layout and OnGUI, and
        /// -1 marks an unused tile.
        /// </summary>
        readonly int[] _tileSlot = new int[MaxTiles];
        Controls.Button _all;
        /// <summary>
        /// Every button this component added to the shared Controls list, so Layout can hide them
        /// all before showing some.
        /// </summary>
        readonly List<Controls.Button> _mine = new List<Controls.Button>();
        /// <summary>
        /// Unscaled time before which no new open request is sent; Update's answer timeout also
        /// counts from it.
        /// </summary>
        float _nextOpen;
        /// <summary>
        /// Screen scale with a 720-pixel short side as 1, recomputed by Geometry.
        /// </summary>
        float _u = 1f;
        GUIStyle _label, _count, _title, _hint;

        public void Init(GameRoot root) => _root = root;

        /// <summary>
        /// Creates the take-all button and one button per tile, all parked at Hidden, and adds them
        /// to the root's Controls. _root must already be set by Init.
        /// </summary>
        public void BuildButtons()
        {
            _mine.Clear();
            _all = new Controls.Button
            {
                Label = "Забрать всё",
                Rect = Hidden,
                OnPress = TakeAll,
            };
            _root.Controls.Buttons.Add(_all);
            _mine.Add(_all);
            for (int i = 0; i < MaxTiles; i++)
            {
                // Per-iteration copy so each lambda captures its own tile number.
                int tile = i;
                _tiles[i] = new Controls.Button
                {
                    Label = "",
                    Rect = Hidden,
                    OnPress = () => TakeTile(tile),
                };
                _root.Controls.Buttons.Add(_tiles[i]);
                _mine.Add(_tiles[i]);
            }
        }

        // Called by the take-all key; false when the strip is not open.
        public bool TakeAllKey()
        {
            if (!Open) return false;
            TakeAll();
            return true;
        }

        /// <summary>
        /// Unity's bool conversion on _root also treats a destroyed GameRoot as absent.
        /// </summary>
        bool Open => _root && _root.Client != null && _root.Client.StripOpen;

        // Holding Alt frees the mouse for clicking the strip's tiles.
        public bool WantsCursor =>
            !Settings.TouchMode && Open && (
                Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt));

        void TakeAll()
        {
            GameClient c = _root.Client;
            // Re-checked because a button or key can fire after the strip has already closed.
            if (c == null || !c.StripOpen) return;
            c.SendTakeAll(c.StripBagId);
        }

        void TakeTile(int tile)
        {
            GameClient c = _root.Client;
            if (c == null || !c.StripOpen || tile < 0 || tile >= MaxTiles) return;
            // The tile-to-slot map comes from the last Layout or OnGUI pass. The slot is checked
            // again against the current container because its contents may have changed since
            // then.
            int slot = _tileSlot[tile];
            if (slot < 0 || slot >= c.OpenContainer.Slots.Length || c.OpenContainer.Slots[slot].IsEmpty)
                return;
            c.SendMoveItem(c.StripBagId, slot, 0, -1);
        }

        // The nearest bag you are looking at, or null. Nothing you cannot reach.
        Structure Pick(GameClient c)
        {
            // Pitch is passed as zero, so (sx, cz) is a horizontal facing vector and looking up or
            // down does not change the pick.
            Aim.Direction(c.Yaw, 0f, out float sx, out _, out float cz);
            Structure best = null;
            float bestScore = float.MaxValue;
            foreach (Structure s in c.Structures.All.Values)
            {
                if (!Loot.IsDropBag(s.Kind)) continue;
                // Graves are opened on purpose, not in passing.
                if (s.Kind == StructureKind.Grave) continue;
                float dx = s.X - c.RenderX;
                float dz = s.Z - c.RenderZ;
                float dy = s.Y - c.RenderY;
                float d = Mathf.Sqrt(dx * dx + dz * dz);
                if (d > Reach) continue;
                // Not too far above or below you.
                if (dy > 1.4f || dy < -1.6f) continue;
                // Right next to you any direction will do; farther away the bag
                // has to be in front of you.
                float align = d < 0.05f ? 1f : (dx * sx + dz * cz) / d;
                // Within 0.9 any direction passes; farther out the bag must be within about 63
                // degrees of facing (cosine 0.45).
                if (d > 0.9f && align < 0.45f) continue;
                // Lower is better. A bag 1.0 away dead ahead scores 1.0 × 0.6 = 0.6, while one 0.5
                // away at right angles scores 0.5 × 1.6 = 0.8, so the bag you face wins.
                float score = d * (1.6f - align);
                if (score < bestScore) { bestScore = score; best = s; }
            }
            return best;
        }

        void Update()
        {
            GameClient c = _root ? _root.Client : null;
            if (c == null || !_root.InGame) return;
            // Nothing is picked while dead, driving, building, paused or in the inventory.
            bool blocked = c.Dead || c.InVehicle || _root.BuildMode || _root.Paused
                || _root.InventoryOpen;
            Structure bag = blocked ? null : Pick(c);
            // A nonzero id means a bag is already requested or open. While it stays the pick, no
            // new request is made.
            if (c.StripBagId != 0)
            {
                // still is true when the current pick is the same bag the strip holds.
                bool still = bag != null && bag.Id == c.StripBagId;
                // Our own container is open on this bag: close it ourselves.
                if (!still && c.OpenContainerId == c.StripBagId) c.SendCloseContainer();
                else if (!still) c.StripBagId = 0;
                // The open request got no answer in time: give up on it.
                else if (c.OpenContainerId != c.StripBagId && Time.unscaledTime > _nextOpen + 0.7f)
                    c.StripBagId = 0;
                else return;
            }

            // A new request goes out only when nothing is open or pending and the throttle has
            // passed.
            if (bag == null || c.OpenContainer != null || c.OpenContainerId != 0 ||
                Time.unscaledTime < _nextOpen)
            {
                return;
            }
            // Setting this before sending makes the timeout above fire 0.3 + 0.7 = 1.0 s after the
            // request.
            _nextOpen = Time.unscaledTime + 0.3f;
            c.SendOpenBag(bag.Id);
        }

        // The non-empty slots, as indices you can hand holder.Slots and the tile button at once.
        int Slots(GameClient c, int[] slots)
        {
            // Fills slots with the first MaxTiles non-empty slot indices in order, pads the rest
            // with -1 and returns the count. Example: only slots 0 and 3 filled gives [0, 3, -1,
            // …] and 2.
            int n = 0;
            Inventory inv = c.OpenContainer;
            for (int i = 0; i < inv.Slots.Length && n < MaxTiles; i++)
                if (!inv.Slots[i].IsEmpty) slots[n++] = i;
            for (int i = n; i < MaxTiles; i++) slots[i] = -1;
            return n;
        }

        public void Layout()
        {
            // Hiding everything first keeps unused tiles, and the whole strip when closed, from
            // catching touches.
            foreach (Controls.Button b in _mine) b.Rect = Hidden;
            GameClient c = _root.Client;
            if (c == null || !c.StripOpen) return;
            // Only touch screens tap the tiles as buttons.
            if (!Settings.TouchMode) return;

            float x, y, tile, gap;
            Geometry(out x, out y, out tile, out gap);
            int n = Slots(c, _tileSlot);
            for (int i = 0; i < n; i++) _tiles[i].Rect = TileRect(i, x, y, tile, gap);
            _all.Rect = AllRect(n, x, y, tile, gap);
        }

        void Geometry(out float x, out float y, out float tile, out float gap)
        {
            // Example: a 1920×1080 screen gives _u = 1.5, 96-pixel tiles and a 9-pixel gap.
            _u = Mathf.Min(Screen.width, Screen.height) / 720f;
            Rect sa = Screen.safeArea;
            tile = 64f * _u;
            gap = 6f * _u;
            // Right-aligned inside the safe area, two tiles wide plus a 22-unit margin.
            x = sa.xMax - (tile * 2f + gap) - 22f * _u;
            // safeArea is measured from the bottom, so the top inset is converted to GUI's
            // top-down y, then the panel moves 22% of the screen height further down.
            y = Screen.height - sa.yMax + Screen.height * 0.22f;
        }
        Rect TileRect(int i, float x, float y, float tile, float gap) =>
            new Rect(x + (i % 2) * (tile + gap), y + 34f * _u + (i / 2) * (tile + gap), tile, tile);
        Rect AllRect(int n, float x, float y, float tile, float gap) =>
            new Rect(x, y + 34f * _u + (n + 1) / 2 * (tile + gap) + 2f * _u, tile * 2f + gap, 50f * _u);

        void OnGUI()
        {
            GameClient c = _root ? _root.Client : null;
            if (c == null || !_root.InGame || !c.StripOpen || _root.Paused || _root.InventoryOpen)
                return;

            float x, y, tile, gap;
            Geometry(out x, out y, out tile, out gap);
            // Styles are rebuilt only when the scaled font size changes, such as after a
            // resolution change; GUI.skin is only available inside OnGUI.
            if (_label == null || _label.fontSize != Mathf.RoundToInt(18f * _u))
            {
                _label = new GUIStyle(GUI.skin.label)
                {
                    fontSize = Mathf.RoundToInt(18f * _u),
                    alignment = TextAnchor.MiddleCenter,
                    richText = true,
                };
                _label.normal.textColor = Color.white;
                _count = new GUIStyle(_label) { fontSize = Mathf.RoundToInt(15f * _u), alignment = TextAnchor.LowerRight, fontStyle = FontStyle.Bold };
                _title = new GUIStyle(_label) { alignment = TextAnchor.MiddleLeft, fontStyle = FontStyle.Bold };
                _hint = new GUIStyle(_label) { fontSize = Mathf.RoundToInt(14f * _u) };
            }

            int n = Slots(c, _tileSlot);
            bool keys = !Settings.TouchMode;
            bool fly = WantsCursor;
            Vector2 m = Event.current.mousePosition;
            Rect allR = AllRect(n, x, y, tile, gap);
            // The background reaches 34 units below the take-all bar for the hint line with a
            // keyboard, and 12 units on touch.
            Fill(new Rect(x - 8f * _u, y - 4f * _u, tile * 2f + gap + 16f * _u,
                          allR.yMax - y + ((keys ? 34 : 12) * _u)),
                 new Color(0.05f, 0.04f, 0.03f, 0.55f));
            // The title depends on the bag's kind. If the structure is not found, the second label
            // is used.
            c.Structures.All.TryGetValue(c.StripBagId, out Structure container);
            GUI.Label(new Rect(x, y, tile * 2f + gap, 30f * _u),
                      container != null && container.Kind == StructureKind.LootBag ? "Сумка" : "Мешок",
                      _title);

            for (int i = 0; i < n; i++)
            {
                Rect r = TileRect(i, x, y, tile, gap);
                ItemStack s = c.OpenContainer.Slots[_tileSlot[i]];
                // Hover highlight only shows while Alt has freed the cursor.
                bool over = fly && r.Contains(m);
                Fill(r, over ? new Color(0.55f, 0.45f, 0.28f, 0.75f) : new Color(0.22f, 0.19f, 0.15f, 0.7f));
                Icons.Draw(new Rect(r.x + 6f * _u, r.y + 6f * _u, r.width - 12f * _u, r.height - 12f * _u),
                           s.Item, 1f);
                if (s.Count > 1)
                    GUI.Label(new Rect(r.x, r.y, r.width - 4f * _u, r.height - 2f * _u),
                              $"×{s.Count}", _count);
                // Clicks on the strip are handled here and eaten, so they do not
                // reach the game underneath.
                if (fly && Event.current.type == EventType.MouseDown && r.Contains(m))
                {
                    TakeTile(i);
                    Event.current.Use();
                }
            }
            bool all = fly && allR.Contains(m);
            Fill(allR, all ? new Color(0.45f, 0.62f, 0.3f, 0.9f) : new Color(0.3f, 0.45f, 0.2f, 0.85f));
            // Show the key only when the Use key goes to the strip.
            bool useStrip = keys && _root.Hud != null && _root.Hud.UseGoesToStrip;
            GUI.Label(allR, useStrip
                ? $"<b>{KeyBinds.Name(KeyBinds.Key(KeyBinds.Act.Use))}</b>  Забрать всё"
                : "Забрать всё", _label);
            if (fly && Event.current.type == EventType.MouseDown && allR.Contains(m))
            {
                TakeAll();
                Event.current.Use();
            }
            // The hint changes depending on whether Alt is currently held.
            if (keys)
                GUI.Label(new Rect(x - 8f * _u, allR.yMax + 2f * _u, tile * 2f + gap + 16f * _u, 28f * _u),
                          fly ? "клик — взять предмет" : "<b>Alt</b> — выбрать предмет",
                          _hint);
        }

        static void Fill(Rect r, Color col)
        {
            // Saves GUI.color and restores it after drawing so the fill colour does not tint later
            // GUI drawing.
            Color was = GUI.color;
            GUI.color = col;
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = was;
        }
    }
}
