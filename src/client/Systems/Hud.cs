/*
 * The tech tree screen's drawing code, part of the partial Hud class. DrawTechTile, DrawTechRoot
 * and DrawTechBurst paint tiles, tier-root orbs and the purchase effect, and they exit early
 * unless the current event is Repaint. DrawTechName, DrawTechEntry, DrawTechBar, DrawTechZoom and
 * DrawTechLegend run on any OnGUI event, because their buttons and labels must also see input
 * events. Sizes and stroke widths scale by _u and by the current tier's zoom, read as
 * _techZoom[_techTier]. The shared GUIStyles _badge and _slotName are changed for a single label
 * and then reset, so later code that uses them sees their usual settings.
 */
using GaldaLix.Shared;
using UnityEngine;

namespace GaldaLix.Client
{
    /// <summary>The game's UI, drawn with the Unity OnGUI pass.</summary>
    public sealed partial class Hud : MonoBehaviour
    {
        // ---------- Tech tree drawing ----------

        /// <summary>Draw one tech tile centred at a UI point: body, ring, icon and an opened
        /// tick, lock or cost tag. Draws only on Repaint.</summary>
        void DrawTechTile(TechNode n, Vector2 c, float s, TechLook look, int scrap, float hk)
        {
            if (!Repaint) return;
            // The tile rect is centred on c with side s, and the corner radius rr is s times
            // ToastIn, so rounding grows in step with the tile.
            var r = new Rect(c.x - s / 2f, c.y - s / 2f, s, s);
            float rr = s * ToastIn;
            float t = Time.unscaledTime;
            bool sel = n.Id == _techPick;

            // drop shadow under the tile
            Round(new Rect(r.x - s * 0.04f, r.y + s * 0.05f, r.width + s * 0.08f, r.height + s * 0.06f),
                new Color(0, 0, 0, 0.35f), rr * 1.2f);

            // available tiles get a soft pulsing halo
            if (look == TechLook.Avail)
            {
                // pul swings between 0 and 1. Adding n.Id to the phase puts neighbouring tiles out
                // of step. For s = 60 the halo grows from 6 to 9.6 px and its alpha moves between
                // 0.1 and 0.2.
                float pul = 0.5f + 0.5f * Mathf.Sin(t * 3f + n.Id);
                float halo = s * (0.1f + 0.06f * pul);
                Round(new Rect(r.x - halo, r.y - halo, r.width + halo * 2, r.height + halo * 2),
                    new Color(Accent.r, Accent.g, Accent.b, 0.1f + 0.1f * pul), rr + halo);
            }
            if (look == TechLook.Open) // gentle green aura marks the opened-up region
            {
                // Opened tiles get a fixed, non-pulsing margin of 0.07·s in GoodCol at alpha 0.1.
                float cHalo = s * 0.07f;
                Round(new Rect(r.x - cHalo, r.y - cHalo, r.width + cHalo * 2, r.height + cHalo * 2),
                    new Color(GoodCol.r, GoodCol.g, GoodCol.b, 0.1f), rr + cHalo);
            }

            // tile body + gloss
            Round(r, look == TechLook.Open ? TechOpenFill : look == TechLook.Avail ? TechAvailFill : TechLockFill, rr);
            // The gloss covers the top ToastFade fraction of the tile, and it is fainter on locked
            // tiles.
            RoundTop(new Rect(r.x, r.y, r.width, r.height * ToastFade),
                new Color(1, 1, 1, look == TechLook.Locked ? 0.025f : 0.055f), rr);
            // ring + selection halo
            var ring = look == TechLook.Open ? GoodCol : look == TechLook.Avail ? Accent : new Color(1, 1, 1, 0.14f);
            // The stroke width grows with the square root of the zoom, so it thickens less than
            // the tile does. At _u = 1 and zoom 2.25 an open tile gets 2.4·1.5 = 3.6 px, and width
            // never drops below 1.5 px.
            Ring(r, ring, Mathf.Max(1.5f, (look == TechLook.Locked ? 1.2f : 2.4f) * _u * Mathf.Sqrt(_techZoom[_techTier])), rr);
            // A selected tile shows an alpha of at least 0.85. A hovered tile that is not selected
            // fades with hk, so hk = 0.5 gives 0.4·0.5 = 0.2, and the ring is skipped once hk is
            // 0.01 or less.
            if (sel || hk > 0.01f)
            {
                float h = s * 0.09f;
                Ring(new Rect(r.x - h, r.y - h, r.width + h * 2, r.height + h * 2),
                    new Color(1f, 0.95f, 0.85f, (sel ? 0.85f : 0.4f) * Mathf.Max(hk, sel ? 1f : 0f)), Mathf.Max(1.5f, 2f * _u), rr + h);
            }

            // content: the item/structure icon
            var content = new Rect(r.x + s * 0.12f, r.y + s * 0.1f, s * 0.76f, s * 0.76f);
            // Recipe nodes show the icon of the recipe's result item, and every other kind shows
            // its structure icon.
            var why = n.Kind == TechKind.Piece ? Icons.Structure(n.Piece) : Icons.Item(Items.Recipes[n.Recipe].Result);
            // If the icon cannot be drawn, the node name is written in the content box instead.
            if (!Icons.Draw(content, why, look == TechLook.Locked ? 0.3f : 1f))
                GUI.Label(content, n.Name, _slotName);

            // badges: opened tick or cost tag over the top edge, lock at the bottom-right
            float ts = s * 0.3f;
            if (look == TechLook.Open)
            {
                // The tick badge sits on the top-right corner and rises above the tile's top edge
                // by ts·FeedBump.
                var b = new Rect(r.xMax - ts * 0.8f, r.y - ts * FeedBump, ts, ts);
                Round(b, new Color(0.18f, 0.42f, 0.16f, 1f), ts * 0.5f);
                Ring(b, new Color(0.7f, 1f, 0.6f, 0.8f), Mathf.Max(1f, _u), ts * 0.5f);
                CheckMark(new Rect(b.x + ts * 0.18f, b.y + ts * 0.16f, ts * 0.64f, ts * 0.64f), Color.white);
            }
            else if (look == TechLook.Locked)
                DrawLock(new Rect(r.xMax - ts * 0.95f, r.yMax - ts * 0.95f, ts * 0.8f, ts * 0.8f), new Color(1, 1, 1, ToastFade));
            else // Avail — cost tag, coloured by whether you can afford it
            {
                // The tag turns red when the scrap held is below the node cost, so the player can
                // see the shortfall before clicking.
                bool afford = scrap >= n.Cost;
                string t2 = n.Cost.ToString();
                float h = Mathf.Max(16f, s * 0.3f);
                // The tag is as wide as the icon square, plus the text scaled by the zoom clamped
                // to 0.6–1.2, plus 0.35·h padding. h is at least 16 px, so for s = 40 h stays 16
                // rather than 12.
                float w = h + TextW(_badge, t2) * Mathf.Clamp(_techZoom[_techTier], 0.6f, 1.2f) + h * 0.35f;
                var tag = new Rect(c.x - w / 2f, r.y - h * 0.62f, w, h);
                Round(tag, afford ? new Color(0.13f, 0.24f, 0.11f, 0.97f) : new Color(0.3f, 0.1f, 0.07f, 0.97f), h * 0.5f);
                Ring(tag, afford ? new Color(GoodCol.r, GoodCol.g, GoodCol.b, 0.7f) : new Color(BadCol.r, BadCol.g, BadCol.b, 0.6f),
                    Mathf.Max(1f, _u), h * 0.5f);
                Icons.Draw(new Rect(tag.x + h * 0.1f, tag.y, h, h), ItemId.Bone, 1f);
                // _badge is shared, so its alignment and colour are set only for this label and
                // then put back to LowerRight and white.
                _badge.alignment = TextAnchor.MiddleLeft;
                _badge.normal.textColor = afford ? new Color(0.8f, 1f, 0.7f) : new Color(1f, 0.7f, 0.6f);
                GUI.Label(new Rect(tag.x + h * 1.1f, tag.y, w - h, h), t2, _badge);
                _badge.alignment = TextAnchor.LowerRight;
                _badge.normal.textColor = Color.white;
            }
        }

        /// <summary>A tier root — a bigger orb with the workbench icon, the tree's entry point.</summary>
        void DrawTechRoot(TechNode n, Vector2 c, float s, TechLook look, float hk)
        {
            if (!Repaint) return;
            // The root orb is 18% larger than a normal tile of size s, and d doubles as the corner
            // radius, which makes it a circle.
            float d = s * 1.18f;
            var r = new Rect(c.x - d / 2f, c.y - d / 2f, d, d);
            float t = Time.unscaledTime;
            bool open = look == TechLook.Open;

            // soft drop shadow
            Round(new Rect(r.x - d * 0.05f, r.y + d * 0.06f, d * 1.1f, d * 1.06f), new Color(0, 0, 0, 0.4f), d);
            // pulsing aura of three tinted halos
            float pul = 0.5f + 0.5f * Mathf.Sin(t * 1.6f);
            // Open and available roots both glow in Accent, and locked roots glow in
            // half-transparent white.
            Color glow = open ? Accent : (look == TechLook.Avail ? Accent : new Color(1, 1, 1, 0.5f));
            // Halos are drawn outermost first. Alpha is base·(4−i)·0.5, so for an open root the
            // ring at i = 3 gets 0.03 and the innermost ring, drawn last, gets 0.09.
            for (int i = 3; i >= 1; i--)
            {
                float halo = d * (0.07f * i + 0.04f * pul);
                Round(new Rect(r.x - halo, r.y - halo, d + halo * 2, d + halo * 2),
                    new Color(glow.r, glow.g, glow.b, (open ? 0.06f : 0.025f) * (4 - i) * 0.5f), d);
            }
            Round(r, open ? new Color(0.26f, 0.18f, 0.07f, 0.97f) : look == TechLook.Avail ? TechAvailFill : TechLockFill, d);
            RoundTop(new Rect(r.x, r.y, d, d * 0.5f), new Color(1, 1, 1, 0.05f), d * 0.5f);
            Ring(r, open ? Accent : look == TechLook.Avail ? Accent : new Color(1, 1, 1, 0.16f),
                Mathf.Max(2f, 3f * _u * Mathf.Sqrt(_techZoom[_techTier])), d);
            Ring(new Rect(r.x + d * 0.08f, r.y + d * 0.08f, d * 0.84f, d * 0.84f), new Color(1, 1, 1, 0.08f), Mathf.Max(1f, _u), d);
            // Selection alone gives a fixed 0.85 alpha, while hover alone scales 0.4 by hk.
            if (n.Id == _techPick || hk > 0.01f)
            {
                float h = d * 0.08f;
                Ring(new Rect(r.x - h, r.y - h, d + h * 2, d + h * 2),
                    new Color(1f, 0.95f, 0.85f, (n.Id == _techPick ? 0.85f : 0.4f * hk)), Mathf.Max(1.5f, 2f * _u), d);
            }

            // The workbench icon is dimmed to 0.35 until the root is open.
            Icons.Draw(new Rect(c.x - d * 0.34f, c.y - d * 0.36f, d * 0.68f, d * 0.68f), Icons.Structure(StructureKind.Workbench1), open ? 1f : 0.35f);

            // tier badge chip under the orb
            float bw = d * 0.46f;
            float bht = d * 0.26f;
            // The tier chip overlaps the orb's bottom edge by three quarters of its own height.
            var badge = new Rect(c.x - bw / 2f, r.yMax - bht * 0.75f, bw, bht);
            Round(badge, open ? new Color(0.62f, 0.42f, 0.14f, 1f) : new Color(0.2f, 0.21f, 0.23f, 1f), bht * 0.4f);
            _badge.alignment = TextAnchor.MiddleCenter;
            GUI.Label(badge, TechTree.TierName(n.Tier), _badge);
            _badge.alignment = TextAnchor.LowerRight;
            if (!open)
                DrawLock(new Rect(r.xMax - d * 0.3f, r.y + d * 0.02f, d * 0.26f, d * 0.26f), LockColor);
        }

        /// <summary>One-shot celebration over a tile when it is bought: expanding green and gold
        /// rings + a little burst of sparks. s = tile size in tree px, since = seconds since the buy.</summary>
        void DrawTechBurst(Vector2 c, float s, float since)
        {
            if (!Repaint) return;
            // kRing is the elapsed time divided by FeedBonusFlash, and every fade and growth below
            // is driven by it.
            float kRing = since / FeedBonusFlash; // 0→1 over the burst's life
            // expanding sonar ring — leaf green
            float r = s * (0.55f + FeedBonusFlash * kRing);
            Ring(new Rect(c.x - r, c.y - r, r * 2, r * 2),
                new Color(GoodCol.r, GoodCol.g, GoodCol.b, (1f - kRing) * FeedBonusFlash), Mathf.Max(1.5f, 3f * _u * (1f - kRing)), r);
            // a second, gold ring
            float r2 = s * (0.5f + 0.5f * kRing);
            Ring(new Rect(c.x - r2, c.y - r2, r2 * 2, r2 * 2),
                new Color(1f, 0.95f, 0.75f, (1f - kRing) * 0.6f), Mathf.Max(1f, 1.5f * _u), r2);
            // ten little dots radiating outward and fading
            for (int i = 0; i < 10; i++)
            {
                // Ten sparks are spaced 36° apart, with the first one turned by 0.3 rad.
                float ang = i * Mathf.PI * 2f / 10f + 0.3f;
                // The square root makes the sparks move fast at first and then slow as kRing
                // rises.
                float dist = s * (ToastFade + 1.1f * Mathf.Sqrt(kRing));
                // Sparks shrink as kRing rises, but never below 2 px.
                float sz = Mathf.Max(2f, s * 0.07f * (1f - kRing));
                Vector2 p = c + new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * dist;
                // Even-numbered sparks take their green channel from FeedBonusFlash and
                // odd-numbered ones use 0.75, which gives alternating tints.
                Round(new Rect(p.x - sz / 2f, p.y - sz / 2f, sz, sz),
                    new Color(1f, i % 2 == 0 ? FeedBonusFlash : 0.75f, ToastFade, 1f - kRing), sz * 0.5f);
            }
        }

        /// <summary>
        /// Writes a node's name under its tile or root orb, coloured by look and wrapped to at most
        /// two lines.
        /// </summary>
        void DrawTechName(TechNode n, Vector2 c, float s, TechLook look)
        {
            float w = TechColW(_techTier) * 0.92f, ht = 30f * _u * Mathf.Clamp(_techZoom[_techTier], 0.8f, 1.3f);
            // The offsets clear the shape above the name: a tile's half height is 0.5·s and a root
            // orb's is 0.59·s, so the names start at 0.56·s and 0.66·s.
            float y = c.y + s * (n.Kind == TechKind.Root ? 0.66f : 0.56f);
            _slotName.normal.textColor = look == TechLook.Open ? new Color(0.78f, 0.95f, 0.7f) :
                look == TechLook.Avail ? new Color(1f, 0.9f, 0.72f) : new Color(0.62f, 0.65f, 0.7f);
            // The font size is saved here and written back at the end. Roots get bold text.
            int f = _slotName.fontSize; bool bold = n.Kind == TechKind.Root;
            if (bold) _slotName.fontStyle = FontStyle.Bold;
            var ta = _slotName.alignment;
            _slotName.alignment = TextAnchor.UpperCenter;
            // The label box is ht tall, where ht is 30·_u scaled by the zoom clamped to 0.8–1.3. A
            // single line of text is centred vertically inside it.
            WrappedLabel(new Rect(c.x - w / 2f, y + Mathf.Max(0f, (ht - _slotName.lineHeight) * 0.5f), w, ht), n.Name, _slotName, 2, 0.72f);
            _slotName.alignment = ta;
            // The style is reset to normal weight and white text, because other labels share
            // _slotName.
            _slotName.fontStyle = FontStyle.Normal; _slotName.fontSize = f; _slotName.normal.textColor = Color.white;
        }

        /// <summary>
        /// One row in the list of entry points. It shows a node that leads into a root, draws a
        /// dashed ribbon down to that root, and on click switches to the node's tier, selects the
        /// node and centres the view on it.
        /// </summary>
        void DrawTechEntry(Rect r, TechNode from, TechNode root, Blueprints known)
        {
            bool open = known.Unlocked(from);
            // knowledge-flow ribbon: a moving dashed walkway from here into the root
            var col = open ? GoodCol : new Color(1, 1, 1, 0.3f);
            float cx = r.center.x;
            float y0 = r.yMax + 4f * _u;
            // The ribbon stops 0.66 node sizes above the root's centre, which is just above the
            // orb.
            float y1 = TechToScreen(root).y - TechNodeSize(root.Tier) * 0.66f;
            float seg = 8f * _u, gap = 6f * _u, w = Mathf.Max(2f, 2.5f * _u);
            // phase repeats every seg + gap (14 px at _u = 1) and advances 18·_u px per second, so
            // the dashes appear to flow downward.
            float phase = Mathf.Repeat(Time.unscaledTime * 18f * _u, seg + gap);
            // Starting one dash length above y0 lets a dash slide in from the top. With phase 5
            // and _u = 1, the first dash spans y0−3 to y0+5.
            for (float y = y0 - seg + phase; y < y1; y += seg + gap)
            {
                // Each dash is clipped to the range y0 to y1, and a dash that clips to zero length
                // is skipped.
                float a = Mathf.Max(y, y0), b = Mathf.Min(y + seg, y1);
                if (b > a) Round(new Rect(cx - w / 2f, a, w, b - a), new Color(col.r, col.g, col.b, open ? 0.75f : 0.25f), w / 2f);
            }
            // The button has an empty caption, and the icon and rich-text label are drawn over it
            // afterwards.
            if (Btn(r, "", true, false, _btnSmall, open ? new Color(0.1f, 0.19f, 0.1f, 0.92f) : new Color(0.1f, 0.11f, 0.13f, 0.92f)))
            {
                SetTechTier(from.Tier);
                _techPick = from.Id;
                CentreOn(from);
            }
            float h = r.height;
            var why = from.Kind == TechKind.Recipe ? Icons.Item(Items.Recipes[from.Recipe].Result) :
                from.Kind == TechKind.Piece ? Icons.Structure(from.Piece) : Icons.Structure(StructureKind.Workbench1);
            Icons.Draw(new Rect(r.x + 4f * _u, r.y + 3f * _u, h - 6f * _u, h - 6f * _u), why, open ? 1f : ToastFade);
            // The node name is green when unlocked and grey otherwise, followed by the tier name
            // in a dimmer colour.
            GUI.Label(new Rect(r.x + h + 2f * _u, r.y, r.width - h, r.height),
                (open ? "<color=#a8e090>" : "<color=#b0b4ba>") + from.Name + "</color> <color=#7d838a>· " + TechTree.TierName(from.Tier) + "</color>", _smallL);
        }

        /// <summary>The fixed header: a dark band above the tree with title, tier tabs (lock
        /// icon for tiers you can't enter and a progress bar), scrap pill and Back.</summary>
        void DrawTechBar(Rect bar, Blueprints known, int scrap)
        {
            // A dark band covers the full screen width from the top down to 4·_u below the bar, so
            // tree content cannot show above the header.
            Round(new Rect(0f, 0f, Screen.width, bar.yMax + 4f * _u), new Color(0.025f, 0.03f, 0.04f, 0.97f), 0f);
            Panel(bar, 1f);

            // title block
            float pad = 14f * _u;
            Icons.Draw(new Rect(bar.x + pad, bar.y + 8f * _u, bar.height - 16f * _u, bar.height - 16f * _u),
                Icons.Structure(StructureKind.Workbench1), 1f);
            float tx = bar.x + pad + bar.height - 4f * _u;
            Shadowed(new Rect(tx, bar.y, 300f * _u, bar.height * 0.62f), "Дерево технологий", _heading, 1f);
            GUI.Label(new Rect(tx, bar.y + bar.height * 0.5f, 320f * _u, bar.height * 0.46f),
                known.Open ? "<color=#ffc060>Тестовый остров: открыто всё</color>" : "<color=#8c9298>узлы открываются за обломки у верстака</color>", _note);

            // back + cost pill on the right
            float bh = bar.height - 16f * _u;
            float x = bar.xMax - pad;
            float bw = 132f * _u;
            // The right side is laid out from right to left: Back at the edge, then the scrap pill
            // to its left. x ends at the pill's left edge, which the tabs use as their limit.
            x -= bw;
            if (Btn(new Rect(x, bar.y + 8f * _u, bw, bh), "Назад", true, false, _btnSmall))
                CloseTechTree();
            string costStr = CountText(scrap);
            float pillW = bh + TextW(_label, costStr) + 26f * _u;
            x -= pillW + 10f * _u;
            var pill = new Rect(x, bar.y + 8f * _u, pillW, bh);
            Round(pill, new Color(0.17f, 0.13f, 0.05f, 0.9f), bh * 0.5f);
            Ring(pill, new Color(Accent.r, Accent.g, Accent.b, 0.5f), Mathf.Max(1f, _u), bh * 0.5f);
            Icons.Draw(new Rect(pill.x + 4f * _u, pill.y, bh, bh), ItemId.Bone, 1f);
            Shadowed(new Rect(pill.x + bh + 10f * _u, pill.y, pillW - bh, bh), "<b>" + costStr + "</b>", _label, 1f);

            // tier tabs with a per-tier progress bar
            int key = known.Version * 31 + (known.Open ? 1 : 0);
            // The tab strings are rebuilt only when the blueprint version or the open-all flag
            // changes, not on every OnGUI event. The key mixes the two values as Version·31 plus 0
            // or 1.
            if (key != _techTabKey)
            {
                _techTabKey = key;
                for (int tier = 1; tier <= 3; tier++)
                    _techTabText[tier] = "Верстак " + TechTree.TierName(tier) + " · " + TechTree.RootOf(tier).Title +
                        "  <color=#d8cbb0>" + TechTree.OpenOn(tier, known) + "/" + TechTree.CountOn(tier) + "</color>";
            }
            float legendStart = tx + 300f * _u;
            float rightRef = x - 12f * _u; // right edge of the tab zone
            float gap = 6f * _u;
            // The three tabs share the space between legendStart and rightRef, at most 250·_u
            // each, and are centred in it. At _u = 1, legendStart 500 and rightRef 1100 give tabW
            // = (600−12)/3 = 196 and tabX = 500.
            float tabW = Mathf.Min(250f * _u, (rightRef - legendStart - gap * 2) / 3f);
            float tabX = legendStart + (rightRef - (tabW * 3 + gap * 2) - legendStart) * 0.5f;
            // When the tabs would be narrower than 120·_u, they start earlier at tx + 200·_u
            // instead. With tx = 200 and rightRef = 800, tabW becomes (800−400−12)/3 ≈ 129.
            if (tabW < 120f * _u) { tabW = (rightRef - (tx + 200f * _u) - gap * 2) / 3f; tabX = tx + 200f * _u; }
            for (int tier = 1; tier <= 3; tier++)
            {
                var tr = new Rect(tabX + (tier - 1) * (tabW + gap), bar.y + 8f * _u, tabW, bh);
                bool can = known.Unlocked(TechTree.RootOf(tier));
                if (Btn(tr, "", true, tier == _techTier, _btnSmall))
                    SetTechTier(tier);
                // A tier that cannot be entered gets a lock icon half the button height wide, and
                // its label shifts right by that width.
                float iconW = can ? 0f : bh * 0.5f;
                if (!can)
                    DrawLock(new Rect(tr.x + 10f * _u, tr.y + bh * 0.25f, iconW, iconW), LockColor);
                GUI.Label(new Rect(tr.x + iconW, tr.y, tr.width - iconW, tr.height), _techTabText[tier], _btnSmall);
                // Mathf.Max(1, …) keeps an empty tier from dividing by zero. The bar is skipped
                // while nothing on the tier is open.
                float frac = (float)TechTree.OpenOn(tier, known) / Mathf.Max(1, TechTree.CountOn(tier));
                if (frac > 0f)
                    Round(new Rect(tr.x + 10f * _u, tr.yMax - 5f * _u, (tr.width - 20f * _u) * frac, 3f * _u),
                        new Color(GoodCol.r, GoodCol.g, GoodCol.b, 0.8f), 2f * _u);
            }
        }

        void DrawTechZoom(Rect box)
        {
            // zoom buttons: [−][+][fit]
            float h = box.height, gap = 6f * _u;
            // Each step zooms by a factor of 1.3 around the centre of the tree area. "−" is
            // disabled at zoom 0.41 or below and "+" at 2.19 or above.
            if (Btn(new Rect(box.x, box.y, h, h), "−", _techZoom[_techTier] > 0.41f, false, _btnText))
                TechZoomAt(_techArea.center, 1f / 1.3f);
            if (Btn(new Rect(box.x + h + gap, box.y, h, h), "+", _techZoom[_techTier] < 2.19f, false, _btnText))
                TechZoomAt(_techArea.center, 1.3f);
            // The fit button has no caption, and its glyph is drawn on top.
            if (Btn(new Rect(box.x + (h + gap) * 2, box.y, h, h), "", true, false, _btnSmall))
                FitTech(_techTier);
            // four-corner "fit" glyph
            var o = new Rect(box.x + (h + gap) * 2 + h * 0.3f, box.y + h * 0.3f, h * 0.4f, h * 0.4f);
            float t = Mathf.Max(2f, 2.4f * _u), seg = o.width * 0.38f;
            var g = new Color(1f, 1f, 1f, 0.85f);
            // Eight bars, two per corner, form L-shaped brackets with arms of length 0.38 of the
            // glyph width and thickness t.
            Round(new Rect(o.x, o.y, seg, t), g, t); Round(new Rect(o.x, o.y, t, seg), g, t);
            Round(new Rect(o.xMax - seg, o.y, seg, t), g, t); Round(new Rect(o.xMax - t, o.y, t, seg), g, t);
            Round(new Rect(o.x, o.yMax - t, seg, t), g, t); Round(new Rect(o.x, o.yMax - seg, t, seg), g, t);
            Round(new Rect(o.xMax - seg, o.yMax - t, seg, t), g, t); Round(new Rect(o.xMax - t, o.yMax - seg, t, seg), g, t);
        }

        void DrawTechLegend(Rect r, Blueprints known)
        {
            // The legend is dropped entirely when its area is narrower than 200·_u.
            if (r.width < 200f * _u) return;
            float size = NearAngle * _u;
            float x = r.x, y = r.center.y - size / 2f;
            // Entry captures x and moves it past the swatch, the text and a 22·_u gap, so each
            // call places its item after the previous one.
            void Entry(Color fill, Color ring, string text)
            {
                var sw = new Rect(x, y, size, size);
                Round(sw, fill, 4f * _u);
                Ring(sw, ring, Mathf.Max(1.5f, 2f * _u), 4f * _u);
                float tw = TextW(_smallL, text);
                GUI.Label(new Rect(x + size + 8f * _u, r.y, tw + 4f, r.height), "<color=#b8bcc2>" + text + "</color>", _smallL);
                x += size + 8f * _u + tw + 22f * _u;
            }
            Entry(TechOpenFill, GoodCol, "открыто");
            Entry(TechAvailFill, Accent, "можно открыть");
            Entry(TechLockFill, new Color(1, 1, 1, FeedBump), "закрыто");
            // The mouse hint is shown only outside touch mode, and only when at least 280·_u of
            // width remains after the swatches.
            if (!Settings.TouchMode && x + 280f * _u < r.xMax)
                GUI.Label(new Rect(x, r.y, r.xMax - x, r.height), "<color=#6f757c>колесо — масштаб, перетаскивание — сдвиг</color>", _smallL);
        }
    }
}
