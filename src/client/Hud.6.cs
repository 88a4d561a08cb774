/*
 * Runs the tech tree overlay of the HUD: opening and closing it, mapping node grid positions to
 * screen points through a per-tier zoom and pan, and turning mouse and touch input into zoom, pan
 * and selection. DrawTechTree is the per-event entry point; it lays out the panels, records their
 * rects in _techUi so chart input ignores them, handles input, then draws background, links and
 * nodes. Timestamps tie the animations together: _techOpenedAt drives the open ease, _techTierAt
 * the tier reveal sweep, and _techOpenAt per node the unlock pop, burst and link growth.
 * TrackTechChanges sets _techOpenAt whenever the blueprint version changes.
 */
using UnityEngine;
using GaldaLix.Shared;

namespace GaldaLix.Client
{
    public sealed partial class Hud : MonoBehaviour
    {
        /// <summary>
        /// Draws a horizontal line at least one pixel tall in faint white across the given width,
        /// using Round with no corner radius.
        /// </summary>
        void HeaderRuleAt(float x, float y, float w) =>
            Round(new Rect(x, y, w, Mathf.Max(1f, _u)),
                new Color(1f, 1f, 1f, 0.08f), 0f);

        /// <summary>Whether the tech tree overlay is open.</summary>
        public bool TechTreeOpen { get; private set; }

        /// <summary>
        /// Opens the tech tree. A node id jumps to that node's tier and centres
        /// on it; otherwise `tier` (falling back to the first tier with unclaimed
        /// nodes) picks the column strip.
        /// </summary>
        public void OpenTechTree(int tier = 0, int node = -1)
        {
            // Opening the tree also sets the root's inventory flag; CloseTechTree leaves that flag
            // as it is.
            _root.InventoryOpen = true;
            // The open time is stamped only on a closed-to-open change, so calling this again
            // while open does not replay the TechOpenK ease.
            if (!TechTreeOpen) _techOpenedAt = Time.unscaledTime;
            TechTreeOpen = true;

            // A valid node id overrides the tier argument; e.g. OpenTechTree(1, id of a tier-2
            // node) shows tier 2.
            var pickNode = TechTree.Get(node);
            if (pickNode != null) tier = pickNode.Tier;
            // Out-of-range tiers, including the default 0, fall back to the first tier that still
            // has unclaimed nodes.
            if (tier < 1 || tier > 3) tier = FirstTierWithWork();
            // SetTechTier runs before the pick is set because it clears any pick that is not on
            // the new tier.
            SetTechTier(tier);
            if (pickNode != null)
            {
                _techPick = pickNode.Id;
                CentreOn(pickNode);
            }
        }

        /// <summary>
        /// Resets all drag, touch and pinch state and the forced hover, so a reopened tree starts
        /// with no gesture in progress.
        /// </summary>
        public void CloseTechTree() { TechTreeOpen = false; _techDrag = false; _techFinger = -1; _techPinch = false; TechForceHover = -1; }

        /// <summary>
        /// Returns the lowest tier whose unlocked count is below its node count, or 3 when every
        /// tier is complete.
        /// </summary>
        private int FirstTierWithWork()
        {
            var bp = _root.Client.Blueprints;
            for (int t = 1; t <= 3; t++)
                if (TechTree.OpenOn(t, bp) < TechTree.CountOn(t)) return t;
            return 3;
        }

        private void SetTechTier(int tier)
        {
            tier = Mathf.Clamp(tier, 1, 3);
            // The reveal clock restarts on a tier change, or on the same tier if more than a
            // second has passed since the last restart; repeated calls within a second on the same
            // tier leave a running sweep alone.
            if (tier != _techTier || Time.unscaledTime - _techTierAt > 1f) _techTierAt = Time.unscaledTime;
            _techTier = tier;
            var p = TechTree.Get(_techPick);
            // A selection survives only on its own tier; an unknown pick id also clears to -1.
            if (p == null || p.Tier != tier) _techPick = -1;
        }

        /// <summary>Sets the zoom of the current tier, optionally centring on a node of that tier.</summary>
        public void SetTechView(float zoom, int node = -1)
        {
            // The lazy fit must run first, otherwise a later first fit of this tier would
            // overwrite the zoom set here.
            EnsureTechFit(_techTier);
            _techZoom[_techTier] = Mathf.Clamp(zoom, 0.4f, TechMaxZoom);
            var p = TechTree.Get(node);
            if (p != null && p.Tier == _techTier) CentreOn(p);
        }

        /// <summary>
        /// Forces a refit of the current tier and marks it fitted, so EnsureTechFit will not repeat
        /// it.
        /// </summary>
        public void FitTechView() { _techFitted[_techTier] = true; FitTech(_techTier); }

        /// <summary>Selects a node, switching to its tier.</summary>
        public void PickTechNode(int node) { var p = TechTree.Get(node); if (p == null) return; SetTechTier(p.Tier); _techPick = p.Id; }

        /// <summary>
        /// Pan holds the grid point shown at the chart centre, so setting it to the node's X,Y
        /// centres that node; the fit runs first so it cannot later replace this pan.
        /// </summary>
        private void CentreOn(TechNode n) { EnsureTechFit(n.Tier); _techPan[n.Tier] = new Vector2(n.X, n.Y); }

        /// <summary>
        /// Column width, row height and node size in pixels all scale with _u and the tier's zoom;
        /// at zoom 1 and _u 1 they are 196, 158 and 78.
        /// </summary>
        private float TechColW(int tier) => 196f * _u * _techZoom[tier];
        private float TechRowH(int tier) => 158f * _u * _techZoom[tier];
        private float TechNodeSize(int tier) => 78f * _u * _techZoom[tier];

        private Vector2 TechToScreen(TechNode n) => TechToScreen(n.Tier, new Vector2(n.X, n.Y));

        private Vector2 TechToScreen(int tier, Vector2 g)
        {
            var c = _techArea.center;
            float k = TechOpenK();
            float o = 0.94f + 0.06f * k;
            // Grid point minus pan is scaled by column width and row height and offset from the
            // chart centre; the offset is multiplied by a factor growing from 0.94 to 1 as the
            // pane opens. Example: pan (2,1), g (3,1), column width 196 lands 196 px right of
            // centre once open.
            return c + new Vector2((g.x - _techPan[tier].x) * TechColW(tier), (g.y - _techPan[tier].y) * TechRowH(tier)) * o;
        }

        /// <summary>0..1 ease of the pane's open (nodes and links grow out from the screen center).</summary>
        private float TechOpenK()
        {
            // Cubic ease-out over 0.24 s of unscaled time: at 0.12 s t is 0.5 and the result is 1
            // − 0.125 = 0.875.
            float t = Mathf.Clamp01((Time.unscaledTime - _techOpenedAt) / 0.24f);
            return 1f - (1f - t) * (1f - t) * (1f - t);
        }

        /// <summary>
        /// Each tier is fitted only once, on first need, so zoom and pan chosen per tier persist
        /// across tier switches.
        /// </summary>
        private void EnsureTechFit(int tier) { if (_techFitted[tier]) return; _techFitted[tier] = true; FitTech(tier); }

        /// <summary>Height of the button strip under the chart.</summary>
        private float TechBottomStrip() => 56f * _u + NearAngle * _u * 2f;

        /// <summary>Fits the whole tier into the chart area and centres it horizontally.</summary>
        private void FitTech(int tier)
        {
            // The width gets 1.1 extra columns of room beyond the page width, and the height gets
            // 0.6 extra rows plus a fixed header allowance.
            float colCount = TechTree.PageWidth[tier] + 1.1f;
            float rowCount = TechTree.PageHeight[tier];
            // While the chart area has not been laid out yet (10 px wide or less), 70% of screen
            // width and 80% of screen height are used.
            var view = _techArea.width > 10f ? _techArea : new Rect(0f, 0f, Screen.width * 0.7f, Screen.height * 0.8f);
            // Space kept free at the bottom for the button strip, capped at 30% of the view
            // height.
            float bottom = 34f * _u + Mathf.Min(TechBottomStrip(), view.height * 0.3f);
            float fitW = colCount * 196f * _u;
            float fitH = (rowCount + 0.6f) * 158f * _u + 43.68f * _u;
            // The smaller of the width and height ratios wins so the whole page fits; e.g. ratios
            // 1.2 and 0.9 give zoom 0.9, which is then clamped to 0.4..1.25.
            float z = Mathf.Min(view.width / fitW, (view.height - bottom) / fitH);
            z = Mathf.Clamp(z, 0.4f, 1.25f);
            _techZoom[tier] = z;

            // Leftover vertical space at that zoom; half of it goes above the tree, centring the
            // block in the space above the bottom strip.
            float rise = Mathf.Max(0f, view.height - bottom - fitH * z);
            float headRowLift = 158f * _u * z;
            float headScreen = view.y + rise * 0.5f + 0.6f * headRowLift;
            // Pan x centres the page horizontally; pan y converts the pixel gap between the view
            // centre and the head row (0.6 rows below the top of the centred block) into rows.
            _techPan[tier] = new Vector2(TechTree.PageWidth[tier] * 0.5f, (view.center.y - headScreen) / headRowLift);
        }

        private void TechZoomAt(Vector2 screen, float factor)
        {
            int t = _techTier;
            float before = _techZoom[t];
            float z = Mathf.Clamp(before * factor, 0.4f, TechMaxZoom);
            // Does nothing when the clamp leaves zoom unchanged, e.g. at a limit, so pan is not
            // nudged.
            if (Mathf.Approximately(before, z)) return;
            var c = _techArea.center;
            // Keeps the grid point under the screen point fixed: the point is turned into grid
            // units at the old zoom, then pan is solved so it maps back to the same pixel.
            // Example: pan x 2, cursor 196 px right of centre at column width 196 gives anchor 3;
            // doubling zoom gives width 392 and pan 3 − 0.5 = 2.5.
            var anchor = new Vector2(_techPan[t].x + (screen.x - c.x) / TechColW(t), _techPan[t].y + (screen.y - c.y) / TechRowH(t));
            _techZoom[t] = z;
            _techPan[t] = new Vector2(anchor.x - (screen.x - c.x) / TechColW(t), anchor.y - (screen.y - c.y) / TechRowH(t));
            ClampTechPan();
        }

        private void TechPanBy(Vector2 delta)
        {
            int t = _techTier;
            // A pixel delta divided by cell size gives grid units; subtracting it makes the
            // content follow the pointer.
            _techPan[t] -= new Vector2(delta.x / TechColW(t), delta.y / TechRowH(t));
            ClampTechPan();
        }

        private void ClampTechPan()
        {
            int t = _techTier;
            // Pan is held within half a cell outside the page on each axis.
            _techPan[t] = new Vector2(
                Mathf.Clamp(_techPan[t].x, -0.5f, TechTree.PageWidth[t] + 0.5f),
                Mathf.Clamp(_techPan[t].y, -0.5f, TechTree.PageHeight[t] + 0.5f));
        }

        /// <summary>Nearest node to a screen point, within finger range.</summary>
        private int TechNodeAt(Vector2 p)
        {
            // Hit range is 62% of node size plus a 6-unit margin, measured as the larger of the x
            // and y distances, so the hit area is a square; among nodes in range the closest wins.
            float range = TechNodeSize(_techTier) * 0.62f + 6f * _u;
            int best = -1; float bestD = float.MaxValue;
            foreach (var n in TechTree.All)
            {
                if (n.Tier != _techTier) continue;
                var q = TechToScreen(n);
                float d = Mathf.Max(Mathf.Abs(p.x - q.x), Mathf.Abs(p.y - q.y));
                if (d < range && d < bestD) { bestD = d; best = n.Id; }
            }
            return best;
        }

        /// <summary>
        /// True when the point lies in any panel rect collected this pass, so chart input ignores
        /// the bar, card, zoom strip and entry label.
        /// </summary>
        private bool InTechUi(Vector2 p) { foreach (var r in _techUi) if (r.Contains(p)) return true; return false; }

        /// <summary>
        /// Selects the node under the point; a tap on nothing clears the selection.
        /// </summary>
        private void TechTap(Vector2 p)
        {
            int n = TechNodeAt(p);
            if (n >= 0)
            {
                _techPick = n;
                GameAudio.Click();
                return;
            }

            // A tap on empty chart clears the selection silently; only a hit plays the click.
            _techPick = -1;
        }

        /// <summary>Mouse input on the chart: wheel zooms toward the cursor, left/right drag pans, a still left click taps.</summary>
        private void TechMouse(Event e)
        {
            var mouse = e.mousePosition;
            switch (e.type)
            {
                case EventType.ScrollWheel:
                    if (_techArea.Contains(mouse) && !InTechUi(mouse))
                    {
                        // A wheel delta of 3 changes zoom by a factor of 1.15; positive y zooms
                        // out, e.g. 3 gives 1/1.15.
                        TechZoomAt(mouse, Mathf.Pow(1.15f, -e.delta.y / 3f));
                        e.Use();
                    }
                    break;
                case EventType.MouseDown:
                    // Left and right buttons both start a drag; only a left release without
                    // movement counts as a tap.
                    if (_techArea.Contains(mouse) &&
                        !InTechUi(mouse) &&
                        (e.button == 0 || e.button == 1))
                    {
                        _techDrag = true;
                        _techMoved = false;
                        _techFrom = _techLast = mouse;
                        e.Use();
                    }
                    break;
                case EventType.MouseDrag:
                    if (_techDrag)
                    {
                        // Movement is measured from the press point, so panning starts only after
                        // the pointer leaves a 6-unit radius.
                        if ((mouse - _techFrom).magnitude > 6f * _u)
                            _techMoved = true;
                        if (_techMoved)
                            TechPanBy(mouse - _techLast);
                        _techLast = mouse;
                        e.Use();
                    }
                    break;
                case EventType.MouseUp:
                    if (_techDrag)
                    {
                        _techDrag = false;
                        if (!_techMoved && e.button == 0)
                            TechTap(mouse);
                        e.Use();
                    }
                    break;
            }
        }

        // ---------------- Touch (mobile) --------------------------------------

        private void TechTouches()
        {
            // Touch positions count y from the bottom of the screen; flipping makes them match GUI
            // coordinates.
            Vector2 P(Touch t) => new Vector2(t.position.x, Screen.height - t.position.y);
            // Runs at most once per frame even if several Layout events arrive, so pinch and pan
            // deltas are not applied twice.
            if (_techTouchFrame == Time.frameCount) return;
            _techTouchFrame = Time.frameCount;

            int n = Input.touchCount;
            if (n == 0) { _techFinger = -1; _techPinch = false; return; }

            // A pinch starts only when the midpoint of the first two touches lies on the chart.
            if (n >= 2)
            {
                var a = P(Input.GetTouch(0));
                var b = P(Input.GetTouch(1));
                if (!_techArea.Contains((a + b) * 0.5f) && !_techPinch) // a pinch already running continues even past the edge
                    return;
                // Distance is floored at 1 so the zoom ratio never divides by zero.
                float dist = Mathf.Max(1f, (a - b).magnitude);
                var mid = (a + b) * 0.5f;
                // The first two-finger frame only records baseline distance and midpoint; later
                // frames zoom about the midpoint by the ratio to the previous distance, pan by the
                // midpoint's motion, then rebase. Example: fingers going from 200 to 240 px apart
                // zoom by 1.2.
                if (!_techPinch)
                {
                    _techPinch = true;
                    _techPinchDist = dist;
                    _techPinchMid = mid;
                }
                else
                {
                    TechZoomAt(mid, dist / _techPinchDist);
                    TechPanBy(mid - _techPinchMid);
                    _techPinchDist = dist;
                    _techPinchMid = mid;
                }
                // Clearing the tracked finger means no finger counts as a single-finger touch
                // until one is adopted again below.
                _techFinger = -1;
                return;
            }

            var tk = Input.GetTouch(0);
            var p = P(tk);
            // _techMoved is set so the remaining finger pans straight away but its release can
            // never count as a tap.
            if (_techPinch) // lifted back down to a single finger
            {
                _techPinch = false;
                _techFinger = tk.fingerId;
                _techLast = p;
                _techMoved = true;
                return;
            }
            if (tk.phase == TouchPhase.Began)
            {
                // Touches starting outside the chart or on a panel are ignored by clearing the
                // tracked finger.
                if (!_techArea.Contains(p) || InTechUi(p)) { _techFinger = -1; return; }
                _techFinger = tk.fingerId;
                _techFrom = _techLast = p;
                _techMoved = false;
                _techTapTime = Time.unscaledTime;
                return;
            }
            // Only the finger that began on the chart, or survived a pinch, drives panning.
            if (tk.fingerId != _techFinger) return;

            var d = p - _techFrom;
            // The touch move threshold is NearAngle times _u rather than the mouse's 6 units.
            if (d.magnitude > NearAngle * _u) _techMoved = true;
            if (_techMoved) TechPanBy(p - _techLast);
            _techLast = p;

            // A tap also needs the touch to end within ToastFade seconds of its start; a cancelled
            // touch just drops tracking.
            if (tk.phase == TouchPhase.Ended)
            {
                // A quick, still touch counts as a tap.
                if (!_techMoved && Time.unscaledTime - _techTapTime < ToastFade)
                    TechTap(p);
                _techFinger = -1;
            }
            else if (tk.phase == TouchPhase.Canceled)
            {
                _techFinger = -1;
            }
        }

        /// <summary>
        /// Stamps the time each node became unlocked (for its burst animation)
        /// and plays the craft sound when the tree is open. The first sync only
        /// records state.
        /// </summary>
        private void TrackTechChanges()
        {
            var bp = _root.Client.Blueprints;
            // Work happens only when the blueprint version changes.
            if (bp.Version == _techSeenVersion) return;
            // int.MinValue marks that no sync has happened yet; that pass records states without
            // stamping, so nodes already owned do not all burst when first seen.
            bool first = _techSeenVersion == int.MinValue;
            _techSeenVersion = bp.Version;
            var now = Time.unscaledTime;
            bool fired = false;
            foreach (var n in TechTree.All)
            {
                bool open = bp.Unlocked(n);
                // A stamp needs a locked-to-unlocked change outside the first sync with bp.Open
                // false; the time feeds link growth in DrawTechEdges and the pop and burst in
                // DrawTechNodes.
                if (open && !_techWasOpen[n.Id] && !first && !bp.Open) { _techOpenAt[n.Id] = now; fired = true; }
                _techWasOpen[n.Id] = open;
            }
            // The craft sound plays once per sync however many nodes unlocked, and only while the
            // tree is shown.
            if (fired && TechTreeOpen) GameAudio.Craft();
        }

        /// <summary>Draws the whole tech tree overlay: tab bar, chart, card, zoom buttons, legend and tooltip.</summary>
        private void DrawTechTree()
        {
            var c = _root.Client;
            var bp = c.Blueprints;
            var ev = Event.current;
            // Unlock tracking runs before drawing, so animations start on the pass the change is
            // seen.
            TrackTechChanges();
            int scrap = c.Inv.CountOf(ItemId.Scrap);
            bool atBench = AtBench();
            float k = TechOpenK();
            var faded = GUI.color;
            // Everything drawn through GUI in the overlay fades with the open ease; the saved
            // colour is restored before toasts, so they are not faded.
            GUI.color = new Color(faded.r, faded.g, faded.b, faded.a * k);

            // Layout: tab bar along the top, card pinned to the right edge, chart fills the rest.
            float margin = NearAngle * _u;
            float barH = 64f * _u;
            float topY = _top + margin;
            float rightX = Screen.width - _right;
            float botY = Screen.height - _bottom;
            // The card takes 30% of the usable width, kept between 300 and 430 units and floored
            // to whole pixels.
            float rightW = Mathf.Floor(Mathf.Clamp((rightX - _left) * 0.3f, 300f * _u, 430f * _u));
            Rect tr = new Rect(_left + margin, topY, rightX - _left - margin * 2f, barH);
            Rect rr = new Rect(rightX - margin - rightW, tr.yMax + margin, rightW, botY - margin - tr.yMax - margin);
            // The chart spans from the left inset to just left of the card, and from under the tab
            // bar to the bottom inset.
            _techArea = new Rect(_left, tr.yMax, rr.x - _left - margin * 0.5f, botY - tr.yMax);
            // The fit runs after _techArea is set, so a first fit uses the real chart size.
            EnsureTechFit(_techTier);
            Rect fr = new Rect(_techArea.x + margin, botY - margin - 56f * _u, 168f * _u + 12f * _u, 56f * _u);

            // Panel rects are rebuilt before input handling on every call, so clicks on them in
            // this same pass are not taken by the chart.
            _techUi.Clear();
            _techUi.Add(tr);
            _techUi.Add(rr);
            _techUi.Add(fr);
            TechNode stripHead = TechTree.RootOf(_techTier);
            // The entry is the parent of the tier's head node and may be on another tier; its
            // label sits above the head node and its rect is also excluded from chart input.
            TechNode entry = TechTree.Get(stripHead.Parent);
            Rect entryRect = default(Rect);
            if (entry != null)
            {
                var headAt = TechToScreen(stripHead);
                float entryH = 44f * _u * Mathf.Clamp(_techZoom[_techTier], 0.7f, 1.2f);
                float entryW = entryH + TextW(_smallL, entry.Name + " · " + TechTree.TierName(entry.Tier)) + 30f * _u;
                // The label's width covers a square the height of the label, the name and tier
                // text and padding; its height follows zoom within 0.7..1.2.
                entryRect = new Rect(headAt.x - entryW / 2f, headAt.y - TechNodeSize(_techTier) * 0.72f - TabH * _u - entryH, entryW, entryH);
                _techUi.Add(entryRect);
            }

            // Touch is polled only on mobile and only on Layout events; TechMouse sees every
            // event.
            if (Settings.IsMobile && ev.type == EventType.Layout) TechTouches();
            TechMouse(ev);
            _techHover = -1;
            // A forced hover wins; otherwise hover comes from the pointer only on desktop, when
            // not dragging and not over a panel.
            if (TechForceHover >= 0) _techHover = TechForceHover;
            else if (!Settings.IsMobile && !_techDrag && _techArea.Contains(ev.mousePosition) && !InTechUi(ev.mousePosition))
                _techHover = TechNodeAt(ev.mousePosition);

            // The backdrop and links use immediate-mode GL, so they are drawn only during repaint.
            if (Repaint)
            {
                DrawTechBackground(k);
                DrawTechEdges(bp, k);
            }

            // The entry label appears once the head node is more than half revealed.
            if (entry != null && TechReveal(stripHead) > 0.5f)
            {
                DrawTechEntry(entryRect, entry, stripHead, bp);
            }

            DrawTechNodes(bp, scrap, k);
            DrawTechBar(tr, bp, scrap);
            DrawTechCard(rr, bp, scrap, atBench);
            DrawTechZoom(fr);
            DrawTechLegend(new Rect(fr.xMax + 16f * _u, fr.y, Mathf.Max(0f, _techArea.xMax - fr.xMax - 30f * _u), fr.height), bp);

            if (_techHover >= 0)
            {
                DrawTechTooltip(TechTree.Get(_techHover), bp, scrap);
            }

            GUI.color = faded;
            // Toasts are centred on the chart, 110 units above its bottom.
            DrawToasts(_techArea.center.x, botY - 110f * _u, true);
        }

        /// <summary>
        /// Dark backdrop across the screen, a rounded chart panel and a faint grid that moves with the pan.
        /// </summary>
        private void DrawTechBackground(float k)
        {
            // A full-screen darkening fades in with k, then a rounded panel is drawn inset from
            // the chart edges.
            Fill(new Rect(0f, 0f, Screen.width, Screen.height), new Color(0.025f, 0.03f, 0.04f, 0.94f * k));
            Rect r = _techArea;
            Round(new Rect(r.x + 8f * _u, r.y + 8f * _u, r.width - 8f * _u, r.height - 16f * _u), new Color(0.06f, 0.075f, 0.1f, 0.55f * k), 18f * _u);
            int t = _techTier;
            float step = TechRowH(t) * 0.5f;
            // Grid spacing is half a row; when that falls under 18 units it doubles to keep lines
            // apart.
            if (step < 18f * _u) step *= 2f;
            var origin = TechToScreen(t, Vector2.zero);
            // Wrapping the screen position of grid origin into one step makes the lines move with
            // pan and zoom; e.g. origin x 250 with step 79 starts lines at 13.
            float x0 = Mathf.Repeat(origin.x, step);
            float y0 = Mathf.Repeat(origin.y, step);
            var grid = new Color(0.45f, 0.62f, 0.9f, 0.045f * k);
            float line = Mathf.Max(1f, _u);
            for (float x = x0; x < r.xMax; x += step)
                if (x > r.x + 10f * _u) Fill(new Rect(x, r.y + 10f * _u, line, r.height - 20f * _u), grid);
            for (float y = y0; y < r.yMax; y += step)
                if (y > r.y + 10f * _u) Fill(new Rect(r.x + 10f * _u, y, r.width - 12f * _u, line), grid);
        }

        /// <summary>0..1 reveal of a node after a tier switch, sweeping outward from the tier's root column.</summary>
        private float TechReveal(TechNode n)
        {
            // Each node starts 0.1 s later per column away from the root column and takes about
            // 0.22 s to finish; e.g. two columns away starts at 0.2 s and reaches 1 near 0.42 s.
            // The result is eased with smoothstep.
            float t = Mathf.Clamp01((Time.unscaledTime - _techTierAt) * 4.5f - Mathf.Abs(n.X - TechTree.RootX(n.Tier)) * 0.45f);
            return t * t * (3f - 2f * t);
        }

        private TechLook LookOf(TechNode n, Blueprints known)
        {
            // Unlocked takes precedence over available; anything else is locked.
            if (known.Unlocked(n))              return TechLook.Open;
            if (TechTree.Available(n, known))   return TechLook.Avail;
            return TechLook.Locked;
        }

        /// <summary>
        /// Links from each node to its parent: green once unlocked, pulsing accent when
        /// the parent is owned, dim otherwise. A freshly unlocked link grows in, and
        /// available links carry travelling dots.
        /// </summary>
        private void DrawTechEdges(Blueprints known, float alpha)
        {
            // Without the line material, when the shader is not found, no links are drawn.
            if (!EnsureLineMat()) return;
            int t = _techTier;
            float now = Time.unscaledTime;
            // Width grows with the square root of zoom and never falls below 2 px.
            float width = Mathf.Max(2f, 3.4f * _u * Mathf.Sqrt(_techZoom[t]));
            GL.PushMatrix();
            _techLineMat.SetPass(0);
            // A pixel matrix with top at 0 matches GUI coordinates, so TechToScreen points are
            // used directly.
            GL.LoadPixelMatrix(0f, Screen.width, Screen.height, 0f);
            GL.Begin(GL.QUADS);
            float half = TechNodeSize(t) * 0.5f;
            foreach (var n in TechTree.All)
            {
                // Only links whose child and parent are both on the current tier are drawn.
                if (n.Tier != t || n.Parent < 0) continue;
                var p = TechTree.Get(n.Parent);
                if (p == null || p.Tier != t) continue;

                float reveal = TechReveal(n);
                if (reveal <= 0.01f) continue;

                // The link leaves the parent's side facing the child and enters the child's near
                // side; parents whose Kind is 0 get a 15% larger offset.
                float sx = n.X >= p.X ? 1f : -1f;
                var a = TechToScreen(p) + new Vector2(sx * half * ((byte)p.Kind == 0 ? 1.15f : 1f), 0f);
                var b = TechToScreen(n) - new Vector2(sx * half, 0f);
                // Links lying wholly left or right of the chart are culled.
                if (Mathf.Max(a.x, b.x) < _techArea.x || Mathf.Min(a.x, b.x) > _techArea.xMax) continue;

                var look = LookOf(n, known);
                bool bought = known.Unlocked(p);
                Color c = look == TechLook.Open ? new Color(GoodCol.r, GoodCol.g, GoodCol.b, 0.85f)
                    : bought ? new Color(Accent.r, Accent.g, Accent.b, 0.55f + 0.15f * Mathf.Sin(now * 3f))
                    : TechEdgeOff;
                c.a *= alpha;

                float fs = now - _techOpenAt[n.Id];
                // For 0.5 s after an unlock stamp, an accent underlay is drawn up to the reveal
                // and the final colour grows along it; a stamp of 0 means never stamped.
                if (look == TechLook.Open && fs >= 0f && fs < 0.5f && _techOpenAt[n.Id] > 0f)
                {
                    float grow = fs / 0.5f;
                    Curve(a, b, width, new Color(Accent.r, Accent.g, Accent.b, 0.55f * alpha), 0f, reveal);
                    Curve(a, b, width * 1.15f, c, 0f, Mathf.Min(reveal, grow));
                }
                else
                {
                    // Locked links are drawn at three quarters width.
                    Curve(a, b, look == TechLook.Locked ? width * 0.75f : width, c, 0f, reveal);
                }

                if (look == TechLook.Avail && reveal >= 1f)
                {
                    // Three dots a third of the curve apart travel at 0.45 curve lengths per
                    // second; size and alpha follow sin(πu), so they vanish at both ends.
                    for (int s = 0; s < 3; s++)
                    {
                        float u = Mathf.Repeat(now * 0.45f + s / 3f, 1f);
                        var at = Bez(a, b, u);
                        float size = width * 1.25f * Mathf.Sin(u * Mathf.PI);
                        Dot(at, size, new Color(1f, 0.85f, 0.5f, 0.9f * alpha * Mathf.Sin(u * Mathf.PI)));
                    }
                }
            }
            GL.End();
            GL.PopMatrix();
        }

        // Curve helpers: a horizontal-tangent cubic bezier, a thick strip along it, and a small quad.
        private static Vector2 Bez(Vector2 a, Vector2 b, float t)
        {
            // Control points sit 55% of the horizontal span inward at each endpoint's height, so
            // the curve leaves and enters horizontally.
            float ctrl = (b.x - a.x) * 0.55f;
            var ctrl1 = new Vector2(a.x + ctrl, a.y);
            var ctrl2 = new Vector2(b.x - ctrl, b.y);
            float s = 1f - t;
            return s * s * s * a + 3f * s * s * t * ctrl1 + 3f * s * t * t * ctrl2 + t * t * t * b;
        }

        private static void Curve(Vector2 a, Vector2 b, float width, Color c, float t0, float t1)
        {
            // An empty or reversed range draws nothing, e.g. a reveal of 0.
            if (t1 <= t0) return;
            GL.Color(c);
            var prev = Bez(a, b, t0);
            var prevN = Vector2.zero;
            // The span t0..t1 is cut into 22 segments, each drawn as a quad across the curve.
            for (int i = 1; i <= 22; i++)
            {
                float t = Mathf.Lerp(t0, t1, i / 22f);
                var cur = Bez(a, b, t);
                var dir = cur - prev;
                // Near-zero segments are skipped so a zero direction never yields an undefined
                // normal.
                if (dir.sqrMagnitude < 0.0001f) continue;
                var nrm = new Vector2(-dir.y, dir.x).normalized * (width * 0.5f);
                // The start edge averages this and the previous normal to close gaps at bends; the
                // first segment has no previous normal and uses its own.
                var start = prevN == Vector2.zero ? nrm : (prevN + nrm) * 0.5f;
                // The v coordinate runs 0 to 1 across the width, sampling the soft-edged profile
                // texture.
                GL.TexCoord2(0f, 0f);
                GL.Vertex3(prev.x - start.x, prev.y - start.y, 0f);
                GL.TexCoord2(0f, 1f);
                GL.Vertex3(prev.x + start.x, prev.y + start.y, 0f);
                GL.TexCoord2(1f, 1f);
                GL.Vertex3(cur.x + nrm.x, cur.y + nrm.y, 0f);
                GL.TexCoord2(1f, 0f);
                GL.Vertex3(cur.x - nrm.x, cur.y - nrm.y, 0f);
                prev = cur;
                prevN = nrm;
            }
        }

        private static void Dot(Vector2 p, float s, Color c)
        {
            // Dots with a half-width of 0.2 px or less are skipped; the quad is 2s wide and s
            // tall.
            if (s <= 0.2f) return;
            GL.Color(c);
            GL.TexCoord2(0f, 0f);
            GL.Vertex3(p.x - s, p.y - s * 0.5f, 0f);
            GL.TexCoord2(0f, 1f);
            GL.Vertex3(p.x - s, p.y + s * 0.5f, 0f);
            GL.TexCoord2(1f, 1f);
            GL.Vertex3(p.x + s, p.y + s * 0.5f, 0f);
            GL.TexCoord2(1f, 0f);
            GL.Vertex3(p.x + s, p.y - s * 0.5f, 0f);
        }

        private static bool EnsureLineMat()
        {
            // Material and texture are created once and cached in static fields.
            if (_techLineMat != null) return true;
            var sh = Shader.Find("UI/Default");
            // Returns false when the shader is missing, and DrawTechEdges then skips drawing.
            if (sh == null) return false;
            if (_techLineTex == null)
            {
                // Vertical profile: soft at the edges, full alpha down the middle.
                var tex = new Texture2D(1, 16, TextureFormat.RGBA32, false);
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.filterMode = FilterMode.Bilinear;
                tex.hideFlags = HideFlags.DontSave;
                _techLineTex = tex;
                var px = new Color32[16];
                for (int i = 0; i < 16; i++)
                {
                    // d is each texel centre's distance from the middle, 0..1, and alpha is (1 −
                    // d) × 2.6 clamped; the edge texel, d 0.9375, gets about 0.16, and texels with
                    // d up to about 0.62 are opaque.
                    float d = Mathf.Abs((i + 0.5f) / 16f * 2f - 1f);
                    float a = Mathf.Clamp01((1f - d) * 2.6f);
                    px[i] = new Color32(255, 255, 255, (byte)(a * 255f));
                }
                _techLineTex.SetPixels32(px);
                // Uploads without mipmaps and releases the CPU-side copy.
                _techLineTex.Apply(false, true);
            }
            _techLineMat = new Material(sh) { hideFlags = HideFlags.DontSave, mainTexture = _techLineTex };
            return true;
        }

        /// <summary>
        /// Nodes of the current tier: grow in with the reveal, swell on hover or
        /// selection, pop and burst when freshly unlocked, and show names once
        /// zoomed in far enough.
        /// </summary>
        private void DrawTechNodes(Blueprints known, int scrap, float alpha)
        {
            int t = _techTier;
            float now = Time.unscaledTime;
            float size = TechNodeSize(t);
            bool inTier = _techZoom[t] >= 0.38f;
            Rect valid = _techArea;
            foreach (var n in TechTree.All)
            {
                if (n.Tier != t) continue;
                var s = TechToScreen(n);
                // Nodes more than a tile outside the chart are culled, with only 0.4 of a tile
                // allowed past the right edge.
                if (s.x < valid.x - size || s.x > valid.xMax + size * 0.4f || s.y < valid.y - size || s.y > valid.yMax + size) continue;
                float reveal = TechReveal(n);
                if (reveal <= 0.01f) continue;
                if (Repaint)
                {
                    // Highlight eases toward 1 for hovered or picked nodes and toward 0 otherwise
                    // at 8 per second (0.125 s for a full swing), advanced only on repaint so
                    // extra events per frame do not speed it.
                    _techHoverK[n.Id] = Mathf.MoveTowards(_techHoverK[n.Id], n.Id == _techHover || n.Id == _techPick ? 1f : 0f,
                        Time.unscaledDeltaTime * 8f);
                }
                float hot = _techHoverK[n.Id];
                var look = LookOf(n, known);
                float tAppear = now - _techOpenAt[n.Id];
                // An unlock animation runs for 0.9 s after the stamp; its first 0.35 s adds a sine
                // pop of up to 20% size.
                bool appear = _techOpenAt[n.Id] > 0f && tAppear >= 0f && tAppear < 0.9f;
                float pop = appear && tAppear < 0.35f ? Mathf.Sin(tAppear / 0.35f * Mathf.PI) * 0.2f : 0f;
                // Tile grows from 60% to 100% of node size with the reveal, plus up to 7% for
                // highlight and the pop; e.g. reveal 1, hot 1, no pop gives 1.07 × size.
                float tile = size * (0.6f + 0.4f * reveal) * (1f + 0.07f * hot + pop);
                var faded = GUI.color;
                // Each node fades with its own reveal; the colour is restored after it so fades do
                // not compound across nodes.
                GUI.color = new Color(faded.r, faded.g, faded.b, faded.a * reveal);
                // Kind 0 nodes use the root drawing, all others the regular tile.
                if ((byte)n.Kind == 0) DrawTechRoot(n, s, tile, look, hot);
                else DrawTechTile(n, s, tile, look, scrap, hot);
                if (appear)
                {
                    DrawTechBurst(s, tile, tAppear);
                }

                // Names are drawn when the tier's zoom is at least 0.38.
                if (inTier) DrawTechName(n, s, tile, look);
                GUI.color = faded;
            }
        }
    }
}
