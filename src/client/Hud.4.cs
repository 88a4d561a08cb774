/*
 * Draws the map layers shared by the full map and the round corner mini map, and runs the
 * workbench side of the inventory: recipe states, tab switching, the research grid and cached
 * text. Map drawing goes through a MapProj that turns world x/z into screen points and back, over
 * a world square 800 m across, centred on the origin, whose picture coordinates are (x + 400) /
 * 800. The mini map draws only on Repaint, builds a projection centred on the player, then layers
 * picture, places and people on it. Workbench state sits in fields that the public Pick and Open
 * methods set and the Draw methods read on later GUI passes, and derived text is cached under
 * integer keys.
 */
using System;
using UnityEngine;
using GaldaLix.Shared;

namespace GaldaLix.Client
{
    public sealed partial class Hud : MonoBehaviour
    {
        /// <summary>What the map-people pass shares with its clipping and labelling helpers.</summary>
        struct MapScope
        {
            public bool mini;
            public Rect clip;
            public GameClient c;
            public Vector2 centre;
            /// <summary>
            /// Clip radius minus 9*_u, set in DrawMapPeople next to centre; both are filled from
            /// clip before any InMap or Label call reads them.
            /// </summary>
            public float rim;
        }

        /// <summary>The island picture, drawn only over the part of the map area it covers.</summary>
        void DrawMapPicture(MapProj pr, Rect area)
        {
            // Half the side of the world square; a world x or z of -400 maps to picture coordinate
            // 0 and +400 to 1.
            const float half = 400f;
            // The area's top-left corner gives the larger world z and the bottom-right the
            // smaller, since screen y grows downward while z grows upward; hence z0 comes from
            // hi.y and z1 from lo.y on the next line.
            Vector2 lo = pr.ToWorld(new Vector2(area.xMin, area.yMin)), hi = pr.ToWorld(new Vector2(area.xMax, area.yMax));
            float x0 = Mathf.Max(-half, lo.x), x1 = Mathf.Min(half, hi.x), z0 = Mathf.Max(-half, hi.y), z1 = Mathf.Min(half, lo.y);
            // The area lies wholly off the world square, so there is nothing to draw.
            if (x1 <= x0 || z1 <= z0) return;
            Vector2 a = pr.ToScreen(x0, z1), b = pr.ToScreen(x1, z0);
            // Picture coordinates of the visible piece, e.g. x0 = -400 and x1 = 0 give u from 0
            // with a width of 0.5. v starts at z0 because picture coordinates count from the
            // bottom.
            var brp = new Rect((x0 + half) / (2f * half), (z0 + half) / (2f * half), (x1 - x0) / (2f * half), (z1 - z0) / (2f * half));
            GUI.DrawTextureWithTexCoords(new Rect(a.x, a.y, b.x - a.x, b.y - a.y), _mapTex, brp, false);
        }

        /// <summary>The map grid: a line every 100 m, and each visible cell labelled once.</summary>
        void DrawMapGrid(MapProj pr, Rect area)
        {
            const float half = 400f;
            // Ppm is pixels per metre, so at Ppm = 2 one cell is 200 px wide.
            float cell = 100f * pr.Ppm;                  // a 100 m square
            Color line = new Color(0f, 0f, 0f, 0.28f);
            float lw = Mathf.Max(1f, _u);
            Vector2 tl = pr.ToScreen(-half, half), br = pr.ToScreen(half, -half);
            // Cells + 1 lines each way, so both outer edges of the grid get a line.
            for (int i = 0; i <= MapGrid.Cells; i++)
            {
                float sx = tl.x + i * cell, sz = tl.y + i * cell;
                // The 2 px slack keeps a line lying exactly on the area edge. Each line's length
                // is cut to both the area and the world square.
                if (sx >= area.xMin - 2f && sx <= area.xMax + 2f)
                    Fill(new Rect(sx - lw * 0.5f, Mathf.Max(area.yMin, tl.y), lw, Mathf.Min(area.yMax, br.y) - Mathf.Max(area.yMin, tl.y)), line);
                if (sz >= area.yMin - 2f && sz <= area.yMax + 2f)
                    Fill(new Rect(Mathf.Max(area.xMin, tl.x), sz - lw * 0.5f, Mathf.Min(area.xMax, br.x) - Mathf.Max(area.xMin, tl.x), lw), line);
            }
            for (int gx = 0; gx < MapGrid.Cells; gx++)
            for (int gz = 0; gz < MapGrid.Cells; gz++)
            {
                float sx = tl.x + gx * cell, sz = tl.y + gz * cell;
                // Skips cells that lie wholly outside the area, so only visible cells get a label.
                if (sx + cell < area.xMin || sx > area.xMax || sz + cell < area.yMin || sz > area.yMax) continue;
                // Labels sit inset from the cell's top-left corner, with gz counting down the
                // screen from the top.
                Shadowed(new Rect(sx + 4f * _u, sz + 2f * _u, 60f * _u, 20f * _u), MapGrid.Label(gx, gz), _mapGrid, 0.85f);
            }
        }

        /// <summary>Landmarks and ruins. The mini style keeps to what's inside the disc and drops the names.</summary>
        void DrawMapPlaces(MapProj pr, Rect clip, bool mini)
        {
            GameClient c = _root.Client;
            float size = (mini ? 22f : 30f) * _u;
            foreach (MonumentLayout m in c.Monuments)
            {
                Vector2 s = pr.ToScreen(m.Place.X, m.Place.Z);
                // On the mini map a place shows only within the disc, inset by 8*_u from the rim;
                // on the full map it only needs to be inside the clip rectangle.
                if (mini ? (s - clip.center).magnitude > clip.width * 0.5f - 8f * _u : !clip.Contains(s)) continue;
                // Only the Warehouse kind has its own glyph; every other kind uses the museum
                // glyph.
                MapGlyph glyph = m.Place.Kind == MonumentKind.Warehouse ? MapGlyph.Warehouse : MapGlyph.Museum;
                // A dark round backing 1.4 times the icon size, so the glyph reads over any part
                // of the picture.
                Round(new Rect(s.x - size * 0.5f * 1.4f, s.y - size * 0.5f * 1.4f, size * 1.4f, size * 1.4f), new Color(0.08f, 0.09f, 0.1f, 0.72f), size * 0.5f * 1.4f);
                MapIcons.Draw(s, size, glyph, new Color(1f, 0.86f, 0.55f));
                if (!mini) Shadowed(new Rect(s.x - 80f * _u, s.y + size * 0.5f * 1.5f, 160f * _u, 22f * _u), m.Name, _mapLabel, 1f);
            }
            float cell = 100f * pr.Ppm;
            foreach (Ruin r in c.Field.Ruins)
            {
                Vector2 s = pr.ToScreen(r.X, r.Z);
                if (mini ? (s - clip.center).magnitude > clip.width * 0.5f - 8f * _u : !clip.Contains(s)) continue;
                MapIcons.Draw(s, (mini ? 15f : 20f) * _u, MapGlyph.Ruin, new Color(0.86f, 0.8f, 0.7f));
                // Ruin names show on the full map only once a 100 m cell is wider than 260*_u px;
                // at _u = 1 and Ppm = 3 a cell is 300 px, so names appear.
                if (!mini && cell > 260f * _u) Shadowed(new Rect(s.x - 90f * _u, s.y + 12f * _u, 180f * _u, 20f * _u), r.Name, _mapLabel, FeedBonusFlash);
            }
        }

        /// <summary>
        /// Gives a mate a colour from its place in team order, counting only members before it who
        /// aren't the local player. For members [A, me, B], A gets slot 0 and B slot 1. Without a
        /// team the first colour is used.
        /// </summary>
        Color MateColor(int id)
        {
            GameClient.GroupView g = _root.Client.Team;
            if (g == null) return MateCols[0];
            int slot = 0;
            // The player's own entry is never counted, so mates keep the same colours whatever the
            // player's own position in the list.
            foreach (GameClient.GroupMember m in g.Members) { if (m.Id == id) break; if (m.Id != _root.Client.MyId) slot++; }
            return MateCols[slot % MateCols.Length];
        }

        /// <summary>Own bags, the death point, map marks of self and mates, the online mates, then self.</summary>
        void DrawMapPeople(MapProj pr, Rect clip, bool mini, float iconScale)
        {
            // One scope value is built per call and passed by ref to InMap and Label, so they read
            // the mode, clip, client and disc geometry without extra parameters.
            MapScope a = new MapScope();
            a.mini = mini;
            a.clip = clip;
            a.c = _root.Client;
            float t = Time.unscaledTime;
            // The list of own bags is refilled at most once a second of unscaled time, so it keeps
            // updating while the game is paused and isn't rebuilt every GUI event.
            if (t - _mapBagsAt > 1f) { _mapBagsAt = t; a.c.OwnBags(_mapBags); }
            // iconScale lets the mini map shrink icons (it passes 0.8) while labels keep the plain
            // _u scale.
            float s = iconScale * _u;
            a.centre = a.clip.center;
            a.rim = a.clip.width * 0.5f - 9f * _u;
            foreach (Structure b in _mapBags)
            {
                Vector2 p = pr.ToScreen(b.X, b.Z);
                // InMap takes the point by ref, so p may change inside it; a false result skips
                // the item. Bags and the death point pass false as the second argument, marks and
                // people pass true.
                if (!InMap(ref p, false, ref a)) continue;
                MapIcons.Draw(p, 24f * s, MapGlyph.Bag, new Color(0.55f, 0.75f, 1f));
                if (!a.mini) Shadowed(new Rect(p.x - 70f * _u, p.y + 12f * _u, 140f * _u, 20f * _u), "Спальник", _mapLabel, FeedBonusFlash);
            }

            if (a.c.HasDeathPoint) {
                Vector2 g = pr.ToScreen(a.c.DeathX, a.c.DeathZ);
                if (InMap(ref g, false, ref a)) {
                    MapIcons.Draw(g, 26f * s, MapGlyph.Grave, new Color(0.92f, 0.92f, 0.94f));
                    if (!a.mini) Shadowed(new Rect(g.x - 80f * _u, g.y + 14f * _u, 160f * _u, 20f * _u), "Место гибели · " + Label(a.c.DeathX, a.c.DeathZ, ref a), _mapLabel, FeedBonusFlash);
                }
            }
            foreach (MapMark m in a.c.MapMarks.Values)
            {
                bool mine = m.Owner == a.c.MyId;
                // Only the player's own marks and those of teammates are shown.
                if (!mine && !a.c.IsTeammate(m.Owner)) continue;
                Color col = mine ? MeCol : MateColor(m.Owner);
                Vector2 p = pr.ToScreen(m.X, m.Z);
                if (!InMap(ref p, true, ref a)) continue;
                float sz = 32f * s;
                // The pin is drawn 38% of its size above the mark's point.
                MapIcons.Draw(new Vector2(p.x, p.y - sz * 0.38f), sz, MapGlyph.Pin, col);
                // The mini map shows only the pin; the owner, grid cell and Label text are left
                // off.
                if (a.mini) continue;
                string who = mine ? "Ваша метка" : a.c.MemberName(m.Owner);
                Shadowed(new Rect(p.x - 100f * _u, p.y + 4f * _u, 200f * _u, 20f * _u), who + " · " + MapGrid.Label(m.X, m.Z) + " · " + Label(m.X, m.Z, ref a), _mapLabel, 0.95f);
            }

            // Mates: a grave where one lies dead, else an arrow when the heading is known, else a dot.
            if (a.c.Team != null) foreach (GameClient.GroupMember m in a.c.Team.Members)
            {
                // The player and offline members are skipped; the player is drawn on its own at
                // the end.
                if (m.Id == a.c.MyId || !m.Online) continue;
                // With no known position for a mate, nothing is drawn for it.
                if (!a.c.TryMatePosition(m.Id, out float mx, out _, out float mz, out bool dead)) continue;
                Vector2 p = pr.ToScreen(mx, mz);
                if (!InMap(ref p, true, ref a)) continue;
                Color col = MateColor(m.Id);
                // A dead mate's grave uses its colour darkened to 70%, so it stands apart from
                // living mates.
                if (dead) MapIcons.Draw(p, 22f * s, MapGlyph.Grave, new Color(col.r * 0.7f, col.g * 0.7f, col.b * 0.7f));
                else if (a.c.TryMateHeading(m.Id, out float mh)) MapIcons.Draw(p, 26f * s, MapGlyph.Arrow, col, pr.Angle(mh));
                else MapIcons.Draw(p, 18f * s, MapGlyph.Dot, col);
                string nick = a.c.MemberName(m.Id);
                // Falls back to the team list's name when the client has no name for this member.
                if (string.IsNullOrEmpty(nick)) nick = m.Name;
                // The name is wrapped in a rich-text colour tag made from the mate's colour; the
                // mini map uses a smaller box and the grid style.
                if (!a.mini) Shadowed(new Rect(p.x - 90f * _u, p.y - 36f * _u, 180f * _u, 20f * _u), "<color=#" + Hex(col) + ">" + nick + "</color>", _mapLabel, 1f);
                else Shadowed(new Rect(p.x - 60f * _u, p.y - 26f * _u, 120f * _u, 16f * _u), "<color=#" + Hex(col) + ">" + nick + "</color>", _mapGrid, FeedBonusFlash);
            }

            // Self last, so on the mini map it sits in front of everyone.
            Vector2 me = pr.ToScreen(a.c.RenderX, a.c.RenderZ);
            // The player's arrow turns with the camera yaw through the projection, so in rotating
            // mode it keeps pointing up the screen.
            if (InMap(ref me, true, ref a)) MapIcons.Draw(me, 30f * s, MapGlyph.Arrow, MeCol, pr.Angle(_root.Controls.Yaw));
        }

        /// <summary>The round corner mini map: picture, landmarks and people, clipped to the disc.</summary>
        void DrawMiniMap()
        {
            // Every layer below is drawn only on Repaint events, after the lazy map setup.
            GameClient c = _root.Client;
            MiniMapMode mode = Settings.Hud.MiniMapFor(Settings.IsMobile);
            // The strip uses this corner, so the mini map stays hidden while it's open.
            if (mode == MiniMapMode.Off || c.StripOpen) return;
            // The picture is built on first need; if it still can't be made, the mini map draws
            // nothing.
            if (_mapTex == null) PrepareMap();
            // Layout and input events return here, so the mini map does not react to clicks.
            if (_mapTex == null || Event.current.type != EventType.Repaint) return;
            EnsureMapStyles();
            Rect rect = MiniMapRect();
            float d = rect.width, rad = d * 0.5f;
            float yaw = _root.Controls.Yaw;
            // Ppm = rad / MiniRadiusMetres puts the disc edge exactly MiniRadiusMetres from the
            // player. The cosine and sine of the yaw are worked out once here for every point the
            // projection turns.
            var p = new MapProj { C = rect.center, Cx = c.RenderX, Cz = c.RenderZ, Ppm = rad / MiniRadiusMetres, Rot = mode == MiniMapMode.Rotating, Heading = yaw, Cos = Mathf.Cos(yaw * Mathf.Deg2Rad), Sin = Mathf.Sin(yaw * Mathf.Deg2Rad) };
            // A dark backing 3*_u larger on each side, drawn first so it shows as a rim around the
            // disc.
            Round(new Rect(rect.x - 3f * _u, rect.y - 3f * _u, d + 6f * _u, d + 6f * _u), new Color(0.03f, 0.04f, 0.05f, 0.6f), rad + 3f * _u);
            if (!DrawMiniDisc(p, rect)) {
                const float half = 400f;
                const float miniHalfSide = MiniRadiusMetres;
                // Fallback without the disc shader: a square of the picture MiniRadiusMetres to
                // each side of the player, in picture coordinates. At RenderX = 0, u starts at
                // (400 - MiniRadiusMetres) / 800.
                var br = new Rect((c.RenderX - miniHalfSide + half) / (2f * half), (c.RenderZ - miniHalfSide + half) / (2f * half), 2f * miniHalfSide / (2f * half), 2f * miniHalfSide / (2f * half));
                GUI.DrawTextureWithTexCoords(rect, _mapTex, br, false);
                // That picture is unrotated, so the projection stops rotating too; places, people
                // and the north mark below then line up with it.
                p.Rot = false;
            }
            Ring(rect, new Color(1f, 1f, 1f, 0.22f), Mathf.Max(1.5f, 2f * _u), rad);
            DrawMapPlaces(p, rect, true);
            DrawMapPeople(p, rect, true, 0.8f);
            // North: "up the map" rotates with the camera, so the N is what stays true.
            Vector2 nDir = p.Rot ? p.C + new Vector2(-p.Sin, -p.Cos) * (rad - 10f * _u) : p.C + new Vector2(0f, -(rad - 10f * _u));
            Round(new Rect(nDir.x - 10f * _u, nDir.y - 10f * _u, 20f * _u, 20f * _u), new Color(0.05f, 0.06f, 0.07f, 0.85f), 10f * _u);
            Shadowed(new Rect(nDir.x - 10f * _u, nDir.y - 10f * _u, 20f * _u, 20f * _u), "<color=#ffc060>С</color>", _mapLabel, 1f);
            // The grid cell under the player, written just below the disc.
            Shadowed(new Rect(rect.x, rect.yMax + 2f * _u, d, 22f * _u), MapGrid.Label(c.RenderX, c.RenderZ), _mapLabel, FeedBonusFlash);
        }

        /// <summary>
        /// Places the mini map relative to the screen's right inset and top inset. Without touch at
        /// _u = 1, scale 1, a 1920 px screen and _right = 0, the disc is 190 px across at x = 1920
        /// - 18 - 190 = 1712.
        /// </summary>
        Rect MiniMapRect()
        {
            // The scale setting is held between HoverCardDelay and 1.5.
            float scale = Mathf.Clamp(Settings.Hud.MiniMapScale, HoverCardDelay, 1.5f), g = 18f * _u;
            float edge = Screen.width - _right;
            if (!Settings.TouchMode)
            {
                float dHp = 190f * _u * scale;
                return new Rect(edge - g - dHp, _top + 48f * _u, dHp, dHp);
            }
            // In touch mode the disc is smaller and sits to the left of the right-hand controls.
            float d = 150f * _u * scale, gap = 10f * _u;
            float colTop = _top + RollSpeed * _u;
            // With the ergonomic layout it sits below the middle of the right column.
            if (HudErgo.On)
            {
                float mid = HudErgo.Mid(_u);
                // Left of two middle-width columns and their gaps, one gap below the first of
                // them.
                return new Rect(edge - g - mid * 2f - gap * 2f - d, colTop + mid + gap, d, d);
            }
            float h = 92f * _u;
            // Without the ergonomic layout it clears two 92*_u wide columns.
            return new Rect(edge - h * 2f - g * 2f - gap - d, colTop + 56f * _u + 10f * _u, d, d);
        }

        /// <summary>Draws the disc as a triangle fan through a UI/Default material, so the picture can turn
        /// with the map. Returns false only when the shader is unavailable.</summary>
        bool DrawMiniDisc(MapProj pr, Rect rect)
        {
            // _miniMatTried makes Shader.Find run only once, so a missing shader isn't looked up
            // again each frame.
            if (!_miniMat && !_miniMatTried) {
                _miniMatTried = true;
                Shader shader = Shader.Find("UI/Default");
                // DontSave keeps this runtime material out of saved scenes.
                if (shader) _miniMat = new Material(shader) { hideFlags = HideFlags.DontSave };
            }
            if (!_miniMat) return false;
            _miniMat.mainTexture = _mapTex;
            const float half = 400f;
            float r = rect.width * 0.5f;
            GL.PushMatrix();
            _miniMat.SetPass(0);
            // A pixel matrix with top at 0 gives y growing downward, matching the GUI coordinates
            // of rect and pr.C.
            GL.LoadPixelMatrix(0, Screen.width, Screen.height, 0);
            // 56 triangles around the centre; each has the centre and two neighbouring rim points.
            const int seg = 56;
            GL.Begin(GL.TRIANGLES);
            GL.Color(Color.white);
            // Each vertex takes its picture coordinates from the world point under it, found
            // through the projection, so a rotating projection turns the picture. A world point
            // (200, -400) gives (0.75, 0).
            Vector2 centreW = pr.ToWorld(pr.C);
            for (int i = 0; i < seg; i++) {
                float a0 = i * Mathf.PI * 2f / seg, a1 = (i + 1) * Mathf.PI * 2f / seg;
                var v0 = pr.C + new Vector2(Mathf.Cos(a0), Mathf.Sin(a0)) * r;
                var v1 = pr.C + new Vector2(Mathf.Cos(a1), Mathf.Sin(a1)) * r;
                Vector2 w0 = pr.ToWorld(v0), w1 = pr.ToWorld(v1);
                GL.TexCoord2((centreW.x + half) / (2f * half), (centreW.y + half) / (2f * half));
                GL.Vertex3(pr.C.x, pr.C.y, 0f);
                GL.TexCoord2((w0.x + half) / (2f * half), (w0.y + half) / (2f * half));
                GL.Vertex3(v0.x, v0.y, 0f);
                GL.TexCoord2((w1.x + half) / (2f * half), (w1.y + half) / (2f * half));
                GL.Vertex3(v1.x, v1.y, 0f);
            }
            GL.End();
            GL.PopMatrix();
            return true;
        }

        /// <summary>
        /// Tier 0 or less counts as a hand recipe whatever the blueprints or bench. Otherwise an
        /// unknown blueprint gives Locked before the bench is checked, so a locked recipe never
        /// shows NeedsBench.
        /// </summary>
        RecipeState StateOf(Recipe r, bool bench)
        {
            if (r.Tier <= 0) return RecipeState.Hand;
            if (!_root.Client.Blueprints.Knows(r)) return RecipeState.Locked;
            if (!bench) return RecipeState.NeedsBench;
            return RecipeState.Ready;
        }

        bool AtBench()
        {
            GameClient c = _root.Client;
            MotorState m = c.Motor;
            // Without a structure list the player is never at a bench.
            return c.Structures != null && Crafting.NearWorkbench(c.Structures, m.X, m.Y, m.Z);
        }

        /// <summary>Opens the inventory with the workbench panel on the crafting or the research page.</summary>
        public void OpenWorkbench(bool research)
        {
            _root.InventoryOpen = true;
            // Opening the bench clears the bag selection.
            _selectedSlot = -1;
            _benchTab = research ? BenchTab.Research : BenchTab.Craft;
        }

        /// <summary>Switch the workbench panel to research and scroll onto a recipe.</summary>
        public void PickResearch(int recipeId) => ShowResearch(recipeId);

        /// <summary>Switch the workbench panel to crafting with a recipe selected.</summary>
        public void PickCraft(int recipeId)
        {
            // Ids out of range of Items.Recipes are ignored; the recipe is looked up by using the
            // id as an index.
            if (recipeId < 0 || recipeId >= Items.Recipes.Length) return;
            ShowCraft(Items.Recipes[recipeId]);
        }

        /// <summary>Slot clicked in the bag grid: select it for actions.</summary>
        public void PickSlot(int container, int slot)
        {
            _selectedContainer = container;
            _selectedSlot = slot;
        }

        /// <summary>
        /// _researchScrollTo asks the next DrawResearch to scroll the chosen recipe's row to the
        /// middle of the drawer.
        /// </summary>
        void ShowResearch(int recipeId) { _benchTab = BenchTab.Research; _researchChoice = recipeId; _researchScrollTo = true; _researchScroll = 0; }
        /// <summary>
        /// The choice is kept per category, indexed by the category's byte value, so each category
        /// remembers its own recipe.
        /// </summary>
        void ShowCraft(Recipe r) { _benchTab = BenchTab.Craft; _category = r.Category; _recipeChoice[(byte)r.Category] = r.Id; _recipeScroll = 0; }

        /// <summary>Drop an item onto the research page: focus the recipe that produces it. Only on the
        /// research page, with no container open and a bench in reach.</summary>
        void PutInResearchSlot(ItemId item)
        {
            // Does nothing unless the research page is showing, no container is open and a bench
            // is in reach.
            if (_benchTab != BenchTab.Research || _root.Client.OpenContainer != null || !AtBench()) return;
            Recipe r = Research.ForItem(item);
            // Items with no research recipe leave the page as it is.
            if (r != null) ShowResearch(r.Id);
        }

        static void DrawLock(Rect r, Color tint)
        {
            // Draws only on Repaint; the lock texture is made on the first draw.
            if (Event.current.type != EventType.Repaint) return;
            if (!_lockTex) _lockTex = MakeLock();   // built on first use
            // The tint goes through GUI.color, and the old colour is put back so later GUI draws
            // aren't tinted.
            Color prev = GUI.color;
            GUI.color = tint;
            GUI.DrawTexture(r, _lockTex, ScaleMode.ScaleToFit);
            GUI.color = prev;
        }

        /// <summary>A 32x32 white padlock: a body with rounded corners and a keyhole, under an open shackle.</summary>
        static Texture2D MakeLock()
        {
            const int n = 32;
            var tex = new Texture2D(n, n, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.DontSave };
            var px = new Color32[n * n];
            // Horizontal centre of the picture and the row at which the shackle's arc is centred.
            const float CX = 15.5f, shachkle = 18f;
            for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                bool on = false;
                // Texture rows count from the bottom, so the body fills the lower part and the
                // shackle rises above it.
                if (x >= 5 && x <= 26 && y >= 2 && y <= 17)   // body, with a keyhole punched out
                {
                    // Two-pixel squares cut from each corner give the body its rounded look.
                    bool corner = (x < 7 || x > 24) && (y < 4 || y > 15);
                    // The keyhole is a slot x 14..17, y 6..12, plus a round top within radius
                    // sqrt(6.5) of (15.5, 12).
                    bool hole = x >= 14 && x <= 17 && y >= 6 && y <= 12 || ((x - CX) * (x - CX) + (y - 12f) * (y - 12f)) <= 6.5f;
                    on = !corner && !hole;
                }
                float dx = x - CX, dy = y - shachkle, d = Mathf.Sqrt(dx * dx + dy * dy);
                // A ring 6.5 to 10 px from (15.5, 18), kept only from row 17 up, so just its upper
                // arc shows.
                if (y >= 17 && d >= 6.5f && d <= 10f) on = true;                  // open shachkle
                if (y >= 14 && y < 18 && (x >= 6 && x <= 9 || x >= 22 && x <= 25)) on = true;  // its legs
                // Pixels outside the shape stay white but fully transparent, so the tint colours
                // only the lock.
                px[y * n + x] = on ? new Color32(255, 255, 255, 255) : new Color32(255, 255, 255, 0);
            }
            tex.SetPixels32(px);
            // Passing true for the second argument frees the CPU copy of the pixels; the texture
            // can't be read back afterwards.
            tex.Apply(false, true);
            return tex;
        }

        /// <summary>
        /// Folds the seed and the held count of each cost item into one int, e.g. seed 5 with
        /// counts 2 and 3 gives (5*31 + 2)*31 + 3 = 4870. In C#'s default unchecked context large
        /// values wrap.
        /// </summary>
        int CostKey(int seed, ItemCost[] costs)
        {
            int k = seed;
            foreach (ItemCost c in costs) k = k * 31 + _root.Client.Inv.CountOf(c.Item);
            return k;
        }

        /// <summary>Recipe details text, cached until the recipe, its state or the counts of its
        /// ingredients in the inventory change.</summary>
        string RecipeDetailText(Recipe r, RecipeState state)
        {
            // The recipe id and state make the seed, so a change of recipe, state or any
            // ingredient count usually gives a new key.
            int key = CostKey(r.Id * 8 + (int)state, r.Costs);
            // The cached text is reused while the key holds.
            if (key == _detailKey && _detailText != null) return _detailText;
            _detailKey = key;
            ItemDef def = Items.Get(r.Result);
            // _sb is a shared builder, reset here before use.
            var sb = _sb;
            sb.Length = 0;
            sb.Append("<b>").Append(def.Name);
            if (r.ResultCount > 1) sb.Append(" ×").Append(r.ResultCount);
            sb.Append("</b>\n");
            string stats = Items.StatsText(def);
            if (stats != "") sb.Append("<color=#c8d8a0>").Append(stats).Append("</color>\n");
            // Seconds are written with at most one decimal: 2.5 stays 2.5 and 3 shows as 3.
            sb.Append("<color=#a8acb0>").Append(r.Seconds.ToString("0.#")).Append(" с · </color>");
            switch (state)
            {
                case RecipeState.Hand:
                    sb.Append("<color=#a8acb0>где угодно</color>");
                    break;
                case RecipeState.Ready:
                    sb.Append("<color=#9fd08a>изучено, верстак рядом</color>");
                    break;
                case RecipeState.NeedsBench:
                    sb.Append("<color=#ff7a6a>только у верстака</color>");
                    break;
                default:  // Locked
                    TechNode node = TechTree.ForRecipe(r.Id);
                    // The tech tree cost is shown only when the recipe has a node; the research
                    // cost always follows.
                    sb.Append("<color=#ffb060>не изучено: дерево технологий").Append(node != null ? " (" + node.Cost + " обломков)" : "")
                        .Append(" или предмет + ").Append(Research.BaseCost(r)).Append(" обломков</color>");
                    break;
            }
            return _detailText = sb.ToString();
        }

        /// <summary>The workbench panel: tabs for crafting, the tech tree and research. Away from a bench
        /// the tabs don't draw and the page is crafting.</summary>
        void DrawWorkbenchPanel(float x, float y, float w, float titleY, float headH, float bottom)
        {
            // Away from a bench the tab is forced back to crafting and the crafting page is told
            // there is no bench.
            if (!AtBench()) { _benchTab = BenchTab.Craft; DrawCrafting(x, y, w, false, titleY, headH, bottom); return; }
            float gap = 6f * _u, tabH = 52f * _u;
            // Three equal tabs with two gaps; at w = 300 and a 6 px gap each is (300 - 12) / 3 =
            // 96 px.
            float half = (w - gap * 2f) / 3f;
            if (Btn(new Rect(x, y, half, tabH), "Крафт", true, _benchTab == BenchTab.Craft, BtnStyleFor("Крафт", half)))
                _benchTab = BenchTab.Craft;
            // The middle tab never shows as selected; it opens the tech tree rather than switching
            // _benchTab.
            if (Btn(new Rect(x + half + gap, y, half, tabH), "Технологии", true, false, BtnStyleFor("Технологии", half), new Color(0.30f, 0.21f, 0.08f, 0.92f)))
                OpenTechTree();
            if (Btn(new Rect(x + (half + gap) * 2f, y, half, tabH), "Изучение", true, _benchTab == BenchTab.Research, BtnStyleFor("Изучение", half)))
                _benchTab = BenchTab.Research;
            // The page starts below the tabs and a double gap.
            y += tabH + gap * 2f;
            if (_benchTab == BenchTab.Research) DrawResearch(x, y, w, titleY, headH, bottom);
            else DrawCrafting(x, y, w, true, titleY, headH, bottom);
        }

        /// <summary>The research page: a scrollable grid of every researchable recipe on the left, locked
        /// or learned, and the selected recipe's details on the right.</summary>
        void DrawResearch(float x, float y, float w, float titleY, float headH, float bottom)
        {
            GameClient client = _root.Client;
            Blueprints known = client.Blueprints;
            int scrap = client.Inv.CountOf(ItemId.Scrap);
            float sgw = headH;
            Icons.Draw(new Rect(x, titleY, sgw, sgw), ItemId.Scrap, 1f);
            // The title width leaves room for the close button and the scrap icon.
            FitLabel(new Rect(x + sgw + 6f * _u, titleY, w - CloseBtnW - 16f * _u - sgw - 6f * _u, headH), ResearchTitle(scrap, known), _heading, true, 0.75f);
            float gap = 6f * _u;
            float drawerH = bottom - y;
            float leftW = Mathf.Floor(w * 0.5f);
            float rightX = x + leftW + gap * 2f;
            float rightW = w - leftW - gap * 2f;
            var recipes = Research.List;
            // The title is drawn even with an empty list; the grid and details are not.
            if (recipes.Length == 0) return;
            bool current = false;
            foreach (Recipe r in recipes) current |= r.Id == _researchChoice;
            // A choice that is not in the list is replaced with the first recipe not yet learned,
            // or the first recipe if all are learned.
            if (!current)
            {
                _researchChoice = recipes[0].Id;
                foreach (Recipe r in recipes) if (!known.Knows(r)) { _researchChoice = r.Id; break; }
            }
            // Finds how many 80*_u tiles fit in a row and stretches them across the drawer, within
            // 60..96*_u. At _u = 1, leftW = 400, gap 6: 406 / 86 gives 4, then 406 / 4 floored is
            // 101, minus 6 is 95.
            float tiles = Mathf.Clamp(Mathf.Floor((leftW + gap) / Mathf.Max(1f, Mathf.Floor((leftW + gap) / (80f * _u + gap)))) - gap, 60f * _u, 96f * _u);
            int perColumn = Mathf.Max(1, Mathf.FloorToInt((leftW + gap) / (tiles + gap)));
            // Rows rounded up times row height; 10 recipes at 4 a row make 3 rows, 3 * 101 = 303.
            float laneH = (recipes.Length + perColumn - 1) / perColumn * (tiles + gap);
            var drawer = new Rect(x, y, leftW, drawerH);
            var ev = Event.current;
            if (ev.type == EventType.MouseDrag && drawer.Contains(ev.mousePosition))
            {
                // Dragging subtracts the movement, so the content follows the pointer.
                _researchScroll -= ev.delta.y;
                ev.Use();
            }
            if (ev.type == EventType.ScrollWheel && drawer.Contains(ev.mousePosition))
            {
                _researchScroll += ev.delta.y * 20f * _u;
                ev.Use();
            }
            if (_researchScrollTo)
            {
                _researchScrollTo = false;
                int index = Array.FindIndex(recipes, rc => rc.Id == _researchChoice);
                // Scrolls so the chosen recipe's row sits in the middle of the drawer; the clamp
                // below keeps it in range.
                if (index >= 0) _researchScroll = index / perColumn * (tiles + gap) - (drawerH - tiles) * 0.5f;
            }
            // Scroll stays between 0 and the overflow height, and is 0 when everything fits.
            _researchScroll = Mathf.Clamp(_researchScroll, 0f, Mathf.Max(0f, laneH - drawerH));
            // The group clips tiles to the drawer and makes cell positions relative to its
            // top-left.
            GUI.BeginGroup(drawer);
            for (int i = 0; i < recipes.Length; i++)
            {
                Recipe r = recipes[i];
                var cell = new Rect(i % perColumn * (tiles + gap), i / perColumn * (tiles + gap) - _researchScroll, tiles, tiles);
                // Tiles wholly above or below the drawer are skipped.
                if (cell.yMax < 0 || cell.y > drawerH) continue;
                bool learnt = known.Knows(r);
                bool building = _root.Client.ResearchRecipe == r.Id;
                RecipeTile(cell, r, learnt ? RecipeState.Ready : RecipeState.Locked, false, r.Id == _researchChoice, learnt, building);
                // An invisible button over each tile makes the whole tile clickable to choose it.
                if (GUI.Button(cell, GUIContent.none, GUIStyle.none)) _researchChoice = r.Id;
            }
            GUI.EndGroup();
            if (laneH > drawerH) ScrollBar(new Rect(x + leftW - 3f * _u, y, 3f * _u, drawerH), _researchScroll, laneH, drawerH);
            // The choice is used as an index into Items.Recipes, so it is range-checked first.
            if (_researchChoice >= 0 && _researchChoice < Items.Recipes.Length) DrawResearchDetail(Items.Recipes[_researchChoice], scrap, rightX, y, rightW, drawerH);
        }

        /// <summary>The research page's heading, cached until the scrap count or the learned blueprints change.</summary>
        string ResearchTitle(int scrap, Blueprints known)
        {
            // The key changes when the scrap count or the blueprint version changes, and the title
            // is rebuilt then.
            int key = scrap * 7919 + known.Version;
            if (key == _researchTitleKey && _researchTitle != null) return _researchTitle;
            _researchTitleKey = key;
            return _researchTitle = "<color=#c8d8a0>" + scrap + "</color>  Изучение  <color=#8a8e94>" + known.LearnedCount + "/" + Research.List.Length + "</color>";
        }
    }
}
