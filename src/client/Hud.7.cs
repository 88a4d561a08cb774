/*
 * Draws several heads-up display panels: the tech tree's detail card and hover tooltip, a stack of
 * toast notifications, and a turret control page. The tech card and tooltip build their text with
 * the same helpers (AppendTechState, NextOf) and the shared StringBuilder _sb. Each caches its
 * finished string in its own key and text fields, keyed on the node id, known.Version and scrap.
 * Buttons do not change state here; they ask the server through the client (SendTechUnlock,
 * SendTurretOp). PushToast adds or merges toast cards, and DrawToasts prunes expired cards and
 * draws the rest, newest first.
 */
using System;
using System.Collections.Generic;
using System.Text;
using GaldaLix.Shared;
using UnityEngine;

namespace GaldaLix.Client
{
    public sealed partial class Hud : MonoBehaviour
    {
        // Detail card for the tech node that was tapped; with nothing picked it shows the
        // tier's overview: progress, total cost and how the branch is reached.
        void DrawTechCard(Rect card, Blueprints known, int scrap, bool bench)
        {
            Round(card, new Color(0.03f, 0.035f, 0.045f, 0.96f), 16f * _u);
            Panel(card, 1f);
            float pad = 16f * _u;
            float x = card.x + pad;
            float w = card.width - pad * 2f;
            float y = card.y + pad;
            // A null result from Get for the picked id is what selects the tier overview branch
            // below.
            TechNode node = TechTree.Get(_techPick);
            if (node == null)
            {
                TechNode root = TechTree.RootOf(_techTier);
                Shadowed(new Rect(x, y, w, 34f * _u), "Верстак " + TechTree.TierName(_techTier) + " · " + root.Title, _heading);
                y += 42f * _u;
                int open = TechTree.OpenOn(_techTier, known);
                int total = TechTree.CountOn(_techTier);
                // Max(1, total) keeps a tier with no nodes from dividing by zero; with 3 of 12
                // open the bar fills to 0.25.
                ProgressBar(new Rect(x, y, w, 10f * _u), (float)open / Mathf.Max(1, total), GoodCol);
                y += 18f * _u;
                GUI.Label(new Rect(x, y, w, 26f * _u), "<color=#b8bcc2>Открыто " + open + " из " + total + " · всё стоит " + TechTree.TotalCost(_techTier) + " обломков</color>", _smallL);
                y += 40f * _u;
                // The help text takes all remaining height down to the card's bottom padding.
                GUI.Label(new Rect(x, y, w, card.yMax - pad - y), TechPageHelp(_techTier, known), _richSmall);
                return;
            }

            // The look picks the fill, the ring and the lock overlay: green for open, accent for
            // available, neutral for locked.
            TechLook look = LookOf(node, known);
            // The icon is 108 scaled units but never more than 36% of the content width, so a
            // narrow card keeps room for text beside it.
            float icon = Mathf.Min(108f * _u, w * 0.36f);
            Rect iconRect = new Rect(x, y, icon, icon);
            Round(iconRect, look == TechLook.Open ? TechOpenFill : look == TechLook.Avail ? TechAvailFill : TechLockFill, 14f * _u);
            Ring(iconRect, look == TechLook.Open ? GoodCol : look == TechLook.Avail ? Accent : new Color(1f, 1f, 1f, 0.14f), Mathf.Max(1.5f, 2f * _u), 14f * _u);
            // Root nodes show the first workbench, piece nodes show their structure, and recipe
            // nodes show the crafted item.
            Icons.Icon ic = node.Kind == TechKind.Root ? Icons.Structure(StructureKind.Workbench1)
                : node.Kind == TechKind.Piece ? Icons.Structure(node.Piece)
                : Icons.Item(Items.Recipes[node.Recipe].Result);
            // Locked nodes pass 0.4 instead of 1 as the last draw argument.
            Icons.Draw(new Rect(iconRect.x + 8f * _u, iconRect.y + 8f * _u, icon - 16f * _u, icon - 16f * _u), ic, look == TechLook.Locked ? 0.4f : 1f);
            if (look == TechLook.Locked)
                DrawLock(new Rect(iconRect.xMax - 30f * _u, iconRect.y + 6f * _u, 24f * _u, 24f * _u), LockColor);
            if (node.Kind == TechKind.Recipe)
                InfoBadge(iconRect, Items.Recipes[node.Recipe].Result);

            float textX = iconRect.xMax + 12f * _u;
            float textW = x + w - textX;
            string text = TechCardText(node, known, scrap);
            // _tmp is reused only to measure how tall the wrapped text is at textW, so the label
            // gets its exact height.
            _tmp.text = text;
            float textH = _richSmall.CalcHeight(_tmp, textW);
            GUI.Label(new Rect(textX, y, textW, textH), text, _richSmall);
            // The next section starts under whichever is taller, the icon or the text block.
            y += Mathf.Max(icon, textH) + 14f * _u;

            if (node.Kind == TechKind.Recipe)
            {
                GUI.Label(new Rect(x, y, w, 22f * _u), "<color=#8c9298>Крафт у верстака:</color>", _smallL);
                y += 26f * _u;
                float chipH = 36f * _u;
                // WrapChips returns the y just under its last chip row; 12 units of gap are added
                // after that.
                y = WrapChips(x, y, w, chipH, Items.Recipes[node.Recipe].Costs) + 12f * _u;
            }
            else if (node.Kind == TechKind.Piece)
            {
                GUI.Label(new Rect(x, y, w, 22f * _u), "<color=#8c9298>Постройка:</color>", _smallL);
                y += 26f * _u;
                float chipH = 36f * _u;
                y = WrapChips(x, y, w, chipH, StructureDefs.Cost(node.Piece)) + 12f * _u;
            }

            // bottom reserves 60 scaled units at the card's foot for the action button, and every
            // section above stops before it.
            float bottom = card.yMax - pad - 60f * _u;
            List<TechNode> next = NextOf(node);
            // The follow-on list is drawn only when more than 70 units remain above the button
            // reserve.
            if (next.Count > 0 && bottom - y > 70f * _u)
            {
                GUI.Label(new Rect(x, y, w, 22f * _u), "<color=#8c9298>Открывает дальше:</color>", _smallL);
                y += 26f * _u;
                float tileH = 44f * _u;
                float tileX = x;
                foreach (TechNode nx in next)
                {
                    // A tile is a square icon area as wide as the tile is tall, plus the name's
                    // width and 16 units of padding.
                    float tileW = tileH + TextW(_smallL, nx.Name) + 16f * _u;
                    if (tileX + tileW > x + w)
                    {
                        tileX = x;
                        y += tileH + 6f * _u;
                    }
                    // Once a row would reach into the button reserve, the loop stops, and any
                    // remaining nodes are not shown.
                    if (y + tileH > bottom - 6f * _u) break;
                    Rect tile = new Rect(tileX, y, tileW, tileH);
                    TechLook nl = LookOf(nx, known);
                    // The button has an empty label because the icon and name are drawn over it. A
                    // click switches tier first when the node lives on another tier (branch roots
                    // do), then picks it and centres the view on it.
                    if (Btn(tile, "", true, false, _btnSmall, new Color(0.12f, 0.13f, 0.15f, 0.9f)))
                    {
                        if (nx.Tier != _techTier) SetTechTier(nx.Tier);
                        _techPick = nx.Id;
                        CentreOn(nx);
                    }
                    Icons.Icon ni = nx.Kind == TechKind.Root ? Icons.Structure(StructureKind.Workbench1)
                        : nx.Kind == TechKind.Piece ? Icons.Structure(nx.Piece)
                        : Icons.Item(Items.Recipes[nx.Recipe].Result);
                    Icons.Draw(new Rect(tile.x + 4f * _u, tile.y + 4f * _u, tileH - 8f * _u, tileH - 8f * _u), ni, nl == TechLook.Locked ? 0.45f : 1f);
                    // The name colour follows the node's state, using the same green, amber and
                    // grey scheme as the card.
                    string col = nl == TechLook.Open ? "<color=#a8e090>" : nl == TechLook.Avail ? "<color=#ffd590>" : "<color=#9aa0a6>";
                    GUI.Label(new Rect(tile.x + tileH + 4f * _u, tile.y, tileW - tileH, tileH), col + nx.Name + "</color>", _smallL);
                    tileX += tileW + 6f * _u;
                }
                y += tileH + 10f * _u;
            }

            // Recipes use the result item's description, pieces use PieceNote, and roots get an
            // empty string, which hides the block.
            string desc = node.Kind == TechKind.Recipe ? Items.Get(Items.Recipes[node.Recipe].Result).Desc
                : node.Kind == TechKind.Piece ? PieceNote(node.Piece) : "";
            if (desc != "" && bottom - y > 40f * _u)
                GUI.Label(new Rect(x, y, w, bottom - y - 6f * _u), "<color=#a8acb0>" + desc + "</color>", _richSmall);

            Rect btn = new Rect(x, bottom, w, 60f * _u);
            // The check result is only read for nodes that are not open yet.
            TechResult res = TechTree.Check(node.Id, known, scrap, bench);
            // For open nodes, only recipe nodes get an active button, which closes the tree and
            // opens crafting. Root and piece buttons are drawn disabled, as a status line.
            if (look == TechLook.Open)
            {
                if (node.Kind == TechKind.Recipe)
                {
                    if (Btn(btn, "Открыто  ·  к крафту", true, true))
                    {
                        CloseTechTree();
                        ShowCraft(Items.Recipes[node.Recipe]);
                    }
                }
                else if (node.Kind == TechKind.Root)
                    Btn(btn, "Ветка открыта", false, true);
                else
                    Btn(btn, "Открыто: в меню строительства", false, true);
                return;
            }
            // Ok and NoScrap both show the price, so the cost is visible even when the player is
            // short. ParentLocked names the parent; the null-conditional yields an empty name if
            // the parent lookup fails.
            string label = res == TechResult.Ok || res == TechResult.NoScrap ? "Открыть за " + node.Cost + " обломков"
                : res == TechResult.NoBench ? "Подойдите к верстаку"
                : res == TechResult.ParentLocked ? "Сначала: " + TechTree.Get(node.Parent)?.Name
                : "Недоступно";
            // The button is enabled and highlighted only on Ok, and then the unlock request goes
            // to the server.
            if (Btn(btn, label, res == TechResult.Ok, res == TechResult.Ok))
                _root.Client.SendTechUnlock(node.Id);
        }

        // Lays a cost list out as chips, green when enough is carried and red otherwise.
        // Every chip that fits in `w` goes on this row, then wraps; returns the y just under
        // the last row.
        float WrapChips(float x, float y, float w, float ch, ItemCost[] costs)
        {
            // A null cost list draws nothing and returns y unchanged, without adding a row height.
            if (costs == null) return y;
            Inventory inv = _root.Client.Inv;
            const float gap = 6f;
            float cx = x;
            foreach (ItemCost cost in costs)
            {
                ItemCost cc = cost;
                int have = inv.CountOf(cc.Item);
                bool ok = have >= cc.Count;
                string text = CountText(have) + " / " + cc.Count;
                // A chip's width is a square icon of height ch, plus the text width, plus
                // NearAngle scaled units.
                float w2 = ch + TextW(_badge, text) + NearAngle * _u;
                // The cx > x test wraps only when the row already holds a chip, so a chip wider
                // than w sits alone on its row instead of producing empty rows.
                if (cx + w2 > x + w && cx > x)
                {
                    cx = x;
                    y += ch + 6f * _u;
                }
                Rect cell = new Rect(cx, y, w2, ch);
                Round(cell, ok ? new Color(0.10f, 0.20f, 0.10f, 0.70f) : new Color(0.25f, 0.08f, 0.06f, 0.75f), 8f * _u);
                Icons.Draw(new Rect(cell.x + 2f * _u, cell.y + 2f * _u, ch - 4f * _u, ch - 4f * _u), cc.Item);
                // _badge is a shared style, so its alignment and colour are set for this label and
                // then put back to LowerRight and white.
                _badge.alignment = TextAnchor.MiddleLeft;
                _badge.normal.textColor = ok ? new Color(0.75f, 1f, 0.65f) : new Color(1f, 0.6f, 0.52f);
                GUI.Label(new Rect(cell.x + ch, cell.y, w2 - ch, ch), text, _badge);
                _badge.alignment = TextAnchor.LowerRight;
                _badge.normal.textColor = Color.white;
                cx += w2 + gap * _u;
            }
            // Returns the bottom of the last row; three chips on one row starting at y 100 with ch
            // 36 return 136.
            return y + ch;
        }

        // Children of a node plus the branch roots that hang off it.
        static List<TechNode> NextOf(TechNode n)
        {
            // Direct children come first, by id. A full scan of All then adds Root nodes whose
            // Parent is n, because branch roots are linked to their parent only through that
            // field.
            var list = new List<TechNode>();
            foreach (int id in n.Children)
                list.Add(TechTree.Get(id));
            foreach (TechNode t in TechTree.All)
                if (t.Kind == TechKind.Root && t.Parent == n.Id)
                    list.Add(t);
            return list;
        }

        /// <summary>
        /// Returns the same note for every structure kind; k is not read.
        /// </summary>
        static string PieceNote(StructureKind k)
        {
            return "Меню строительства → «Двери». Без этого узла её нельзя ни поставить, ни получить улучшением двери молотком.";
        }

        /// <summary>
        /// Returns the overview help for a tier. A root without a parent gets no branch status
        /// line. Otherwise it says the branch is open, or names the parent, its bench tier and the
        /// root's cost. This text is rebuilt on every call.
        /// </summary>
        string TechPageHelp(int tier, Blueprints known)
        {
            TechNode root = TechTree.RootOf(tier);
            TechNode parent = TechTree.Get(root.Parent);
            string s = "<color=#c8ccd0>Нажмите на узел, чтобы увидеть, что он даёт и сколько стоит. Узел открывается, когда открыт тот, что ведёт к нему.</color>\n\n";
            if (parent != null)
                s += (known.Unlocked(root)
                    ? "<color=#a8e090>Ветка открыта</color>"
                    : "<color=#ffb070>Ветка закрыта: откройте «" + parent.Name + "» (верстак " + TechTree.TierName(parent.Tier) + "), затем корень за " + root.Cost + " обломков</color>") + "\n\n";
            s += "<color=#8c9298>Обломки — из бочек и ящиков, переработчика, рудных жил и разборки снаряжения. Предмет на руках можно изучить дешевле во вкладке «Изучение».</color>";
            return s;
        }

        // Card body text, rebuilt only when the node, the known set, the scrap count or the
        // bench state changes.
        string TechCardText(TechNode n, Blueprints known, int scrap)
        {
            // The key packs the node id, the blueprint version, the scrap count and the bench flag
            // as its lowest bit. For example, id 5, version 2, scrap 40 at a bench gives
            // ((5*31+2)*31+40)*2+1 = 9815.
            int key = ((n.Id * 31 + known.Version) * 31 + scrap) * 2 + (AtBench() ? 1 : 0);
            // A null _techCardText forces the first build even if the key happens to match.
            if (key == _techCardKey && _techCardText != null) return _techCardText;
            _techCardKey = key;
            // _sb is also used by the tooltip; each builder clears it and converts it to a string
            // before returning.
            StringBuilder sb = _sb;
            sb.Length = 0;
            sb.Append("<b>").Append(n.Name).Append("</b>\n");
            sb.Append("<color=#e0a850>").Append(n.Kind == TechKind.Root ? "Ветка верстака " + TechTree.TierName(n.Tier)
                : n.Kind == TechKind.Piece ? "Постройка"
                : "Рецепт · " + Items.CategoryName(Items.Recipes[n.Recipe].Category)).Append("</color>\n");
            AppendTechState(sb, n, known, scrap);
            if (n.Kind == TechKind.Recipe)
            {
                string stats = Items.StatsText(Items.Get(Items.Recipes[n.Recipe].Result));
                // Stats are appended only when the item has any.
                if (stats != "") sb.Append("\n<color=#c8d8a0>").Append(stats).Append("</color>");
            }
            // Assigning and returning in one step both fills the cache and returns the text.
            return _techCardText = sb.ToString();
        }

        void AppendTechState(StringBuilder sb, TechNode n, Blueprints known, int scrap)
        {
            // Open nodes show only that they are open, with no cost or requirement lines.
            if (LookOf(n, known) == TechLook.Open)
            {
                sb.Append("<color=#9fd08a>Открыто</color>");
                return;
            }
            // The cost line is green when scrap covers the cost, red otherwise, and shows how much
            // the player has.
            sb.Append(scrap >= n.Cost ? "<color=#9fd08a>" : "<color=#ff9a8a>")
              .Append("Цена: ").Append(n.Cost).Append(" обломков (у вас ").Append(scrap).Append(")</color>");
            // A parentless node gets no requirement line. Otherwise the line is green once the
            // parent is unlocked, and names the parent's bench only when it differs from this
            // node's tier.
            TechNode parent = TechTree.Get(n.Parent);
            if (parent != null)
                sb.Append('\n').Append(known.Unlocked(parent) ? "<color=#9fd08a>" : "<color=#ffb070>")
                  .Append("Требует: ").Append(parent.Name)
                  .Append(parent.Tier != n.Tier ? " (верстак " + TechTree.TierName(parent.Tier) + ")" : "")
                  .Append("</color>");
        }

        // Hover tip beside a tree node, flipped to the left when it would leave the viewport.
        void DrawTechTooltip(TechNode n, Blueprints known, int scrap)
        {
            if (n == null) return;
            // The tooltip has its own key and text fields, so it and the card never overwrite each
            // other's cache.
            int key = (n.Id * 31 + known.Version) * 31 + scrap;
            if (key != _techTipKey || _techTipText == null)
            {
                _techTipKey = key;
                StringBuilder sb = _sb;
                sb.Length = 0;
                sb.Append("<b>").Append(n.Name).Append("</b>\n");
                AppendTechState(sb, n, known, scrap);
                List<TechNode> next = NextOf(n);
                // Nodes that lead further list their followers; leaf nodes instead name the recipe
                // or structure they grant.
                if (next.Count > 0)
                {
                    sb.Append("\n<color=#8c9298>Открывает: ");
                    for (int i = 0; i < next.Count; i++)
                    {
                        if (i > 0) sb.Append(", ");
                        sb.Append(next[i].Name);
                    }
                    sb.Append("</color>");
                }
                else if (n.Kind == TechKind.Recipe)
                    sb.Append("\n<color=#8c9298>Даёт рецепт: ").Append(Items.Get(Items.Recipes[n.Recipe].Result).Name.ToLowerInvariant()).Append("</color>");
                else if (n.Kind == TechKind.Piece)
                    sb.Append("\n<color=#8c9298>Даёт постройку: ").Append(n.Name.ToLowerInvariant()).Append("</color>");
                _techTipText = sb.ToString();
            }

            float tipW = 330f * _u;
            _tmp.text = _techTipText;
            // Height is measured at the inner width (24 units of side padding), then 22 units of
            // vertical padding are added.
            float tipH = _richSmall.CalcHeight(_tmp, tipW - 24f * _u) + 22f * _u;
            Vector2 at = TechToScreen(n);
            float size = TechNodeSize(n.Tier);
            // The tip sits right of the node at 0.7 of the node size, vertically centred on it.
            Rect r = new Rect(at.x + size * 0.7f, at.y - tipH * 0.5f, tipW, tipH);
            // If the right edge would pass 8 units inside the tree area, the tip moves to the
            // node's left side, the same distance away.
            if (r.xMax > _techArea.xMax - 8f * _u) r.x = at.x - size * 0.7f - tipW;
            // The tip is then kept vertically inside the tree area with an 8-unit margin.
            r.y = Mathf.Clamp(r.y, _techArea.y + 8f * _u, _techArea.yMax - tipH - 8f * _u);
            // Drop shadow: slightly larger than the tip and shifted down 3 units.
            Round(new Rect(r.x - 2f * _u, r.y + 3f * _u, r.width + 4f * _u, r.height + 4f * _u), new Color(0f, 0f, 0f, 0.35f), 10f * _u);
            Round(r, new Color(0.03f, 0.035f, 0.045f, 0.97f), 10f * _u);
            Ring(r, new Color(Accent.r, Accent.g, Accent.b, 0.35f), Mathf.Max(1f, _u), 10f * _u);
            GUI.Label(new Rect(r.x + 12f * _u, r.y + 11f * _u, tipW - 24f * _u, tipH - 22f * _u), _techTipText, _richSmall);
        }

        // -------------------------------------------------------------------------------------
        // Toasts: short cards with a tone dot, the text and a "×N" badge when the same text
        // lands several times in a row. Each stays about three and a half seconds; older cards
        // stack behind the newest and fade.

        enum ToastTone { Info, Good, Bad }

        /// <summary>
        /// At is when the card was last shown and drives hold and fade. BumpAt is when it last
        /// repeated and drives the pulse. Times is how many times the same text arrived.
        /// </summary>
        sealed class ToastCard
        {
            public string Text;
            public ToastTone Tone;
            public float At, BumpAt;
            public int Times;
        }

        /// <summary>
        /// Adds a toast, or refreshes a matching card still on screen.
        /// </summary>
        public void PushToast(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            float now = Time.unscaledTime;
            for (int i = 0; i < _toastCards.Count; i++)
            {
                var c = _toastCards[i];
                // A match counts only while the card has not fully faded (hold plus fade). Its
                // timer is reset, it pulses, its count rises, and it moves to the end of the list.
                if (c.Text == text && now - c.At < ToastHold + ToastFade)
                {
                    c.At = now;
                    c.BumpAt = now;
                    c.Times++;
                    _toastCards.RemoveAt(i); _toastCards.Add(c); // repeats roll to the newest seat
                    return;
                }
            }
            // BumpAt starts at -10, so a new card has no recent repeat to pulse for.
            _toastCards.Add(new ToastCard { Text = text, Tone = ToneOf(text), At = now, BumpAt = -10f, Times = 1 });
            while (_toastCards.Count > 4) _toastCards.RemoveAt(0);
        }
        static ToastTone ToneOf(string text)
        {
            string t = text.ToLowerInvariant();
            // Bad words are checked first, so text matching both lists counts as bad. A bad word
            // matches as a prefix with trailing spaces trimmed, or anywhere as written.
            foreach (string w in BadWords) if (t.StartsWith(w.TrimEnd()) || t.Contains(w)) return ToastTone.Bad;
            foreach (string w in GoodWords) if (t.Contains(w)) return ToastTone.Good;
            return ToastTone.Info;
        }
        void EnsureToastStyles()
        {
            // Font size is 19 scaled units, at least 8. Both styles are rebuilt only on first use
            // or when the scale changes that size.
            int sf = Mathf.Max(8, Mathf.RoundToInt(19f * _u));
            if (_toastText != null && _toastText.fontSize == sf) return;
            _toastText = new GUIStyle(_label) { fontSize = sf, alignment = TextAnchor.MiddleLeft, wordWrap = false, richText = true };
            _toastMark = new GUIStyle(_label) { fontSize = Mathf.Max(8, Mathf.RoundToInt(17f * _u)), alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
        }
        // Stacks the live toasts from `y`, growing upward when `up` is set, otherwise downward.
        void DrawToasts(float cx, float y, bool up)
        {
            float now = Time.unscaledTime;
            // Expired cards are pruned on every call, including events that do not repaint.
            for (int i = _toastCards.Count - 1; i >= 0; i--)
                if (now - _toastCards[i].At > ToastHold + ToastFade) _toastCards.RemoveAt(i);
            if (_toastCards.Count == 0 || !Repaint) return;
            EnsureToastStyles();

            float ch = 42f * _u, gap = 6f * _u, mark = 26f * _u;
            Color save = GUI.color;
            Matrix4x4 ident = GUI.matrix;
            float o = y;
            for (int i = _toastCards.Count - 1; i >= 0; i--)
            {
                var c = _toastCards[i];
                float age = now - c.At;
                // Alpha stays 1 through the hold, then falls linearly; halfway through the fade it
                // is 0.5.
                float a = age < ToastHold ? 1f : 1f - (age - ToastHold) / ToastFade;
                float slide = Mathf.Clamp01(age / ToastIn);
                // Ease-out of the slide-in: 1-(1-t)^2, so t 0.5 gives 0.75.
                slide = 1f - (1f - slide) * (1f - slide);
                int depth = _toastCards.Count - 1 - i; // 0 = newest
                // Each step older lowers alpha by 14%; the fourth card down is at 1-3*0.14 = 0.58.
                a *= 1f - depth * 0.14f;
                string body = c.Times > 1 ? c.Text + "  <color=#9aa0a6>×" + c.Times + "</color>" : c.Text;
                float w = TextW(_toastText, body);
                // Width fits the text, badge and padding, but is capped at the screen width minus
                // both side insets and TabH.
                float boxW = Mathf.Min(Screen.width - _left - _right - TabH * _u, w + mark + 46f * _u);
                // During slide-in the card starts 16 scaled units behind its seat (below when
                // stacking up, above when stacking down) and eases into place.
                Rect r = new Rect(cx - boxW / 2f, o + (1f - slide) * (up ? 16f : -16f) * _u, boxW, ch);
                float bump = now - c.BumpAt;
                if (bump < FeedBump)
                {
                    // k falls from 1 to 0 over FeedBump, so the scale starts 6% larger; at k 0.5
                    // it is 1.015.
                    float k = 1f - bump / FeedBump, s = 1f + 0.06f * k * k; // quick over-settle
                    GUIUtility.ScaleAroundPivot(new Vector2(s, s), r.center);
                }
                // Card alpha combines the fade, the slide-in and the caller's GUI.color alpha.
                GUI.color = new Color(1f, 1f, 1f, a * slide * save.a);
                Color tone = c.Tone == ToastTone.Bad ? BadCol : c.Tone == ToastTone.Good ? GoodCol : Accent;
                Round(new Rect(r.x - 2f * _u, r.y + 2f * _u, r.width + 4f * _u, r.height + 4f * _u), new Color(0f, 0f, 0f, 0.25f), ch / 2f + 2f * _u);
                Round(r, new Color(0.045f, 0.052f, 0.064f, 0.92f), ch / 2f);
                Ring(r, new Color(tone.r, tone.g, tone.b, 0.45f), Mathf.Max(1f, 1.3f * _u), ch / 2f);
                Rect badge = new Rect(r.x + (ch - mark) / 2f, r.y + (ch - mark) / 2f, mark, mark);
                Round(badge, new Color(tone.r, tone.g, tone.b, 0.95f), mark / 2f);
                // A dark colour, with the same alpha, is used for the glyph on the tinted badge.
                GUI.color = new Color(0.08f, 0.07f, 0.05f, a * slide * save.a);
                if (c.Tone == ToastTone.Good) CheckMark(badge, GUI.color);
                else GUI.Label(badge, c.Tone == ToastTone.Bad ? "!" : "i", _toastMark);
                GUI.color = new Color(1f, 1f, 1f, a * slide * save.a);
                Shadowed(new Rect(badge.xMax + 10f * _u, r.y, r.width - mark - 24f * _u, ch), body, _toastText);
                // The matrix is restored after the possible pulse scale, so the scale does not
                // carry to the next card.
                GUI.matrix = ident;
                o += up ? -(ch + gap) : ch + gap;
            }
            // The caller's GUI colour is restored after the loop.
            GUI.color = save;
        }
        // Check mark drawn from two rotated strokes.
        void CheckMark(Rect r, Color c)
        {
            Matrix4x4 m = GUI.matrix;
            // Stroke thickness is 13% of the width, at least 2. Both strokes turn about a pivot at
            // 42% across and 68% down.
            float t = Mathf.Max(2f, r.width * 0.13f);
            var piv = new Vector2(r.x + r.width * 0.42f, r.y + r.height * 0.68f);
            GUIUtility.RotateAroundPivot(45f, piv);
            Round(new Rect(piv.x - r.width * 0.2f, piv.y - t / 2f, r.width * 0.22f, t), c, t / 2f);
            // Restoring the matrix between strokes keeps the -50° turn from stacking on the 45°
            // one, and leaves the caller's matrix unchanged at the end.
            GUI.matrix = m;
            GUIUtility.RotateAroundPivot(-50f, piv);
            Round(new Rect(piv.x - t / 2f, piv.y - t / 2f, r.width * 0.42f, t), c, t / 2f);
            GUI.matrix = m;
        }

        /// <summary>
        /// True only for a non-null structure of the Turret kind.
        /// </summary>
        static bool IsTurretWindow(Structure st) => st != null && st.Kind == StructureKind.Turret;
        // Turret page: status line, ammo cells, then power, animal and peaceful-mode toggles
        // and a help note.
        float DrawTurret(Structure tur, Inventory inv, int containerId, float x, float y, float w, float s, float g)
        {
            GameClient client = _root.Client;
            // tur.Open holds the power state, and the animal and peaceful flags are read from
            // tur.Lock through TurretRules.
            bool on = tur.Open;
            bool animals = TurretRules.Animals(tur.Lock), peaceful = TurretRules.Peaceful(tur.Lock);
            int ammo = inv.CountOf(ItemId.RifleAmmo);
            // rt stays null when the client has no entry for this turret, and the status then
            // cannot show a target.
            client.Turrets.TryGetValue(tur.Id, out RemoteTurret rt);
            // Status precedence: off, then out of ammo, then tracking a target, then guarding with
            // its mode.
            string status = !on ? "<color=#a8acb0><b>Выключена</b></color>"
                : ammo <= 0 ? "<color=#ffb04a><b>Нет патронов</b></color>  <color=#a8acb0>не стреляет</color>"
                : rt != null && rt.HasTarget
                    ? "<color=#ff7a60><b>Ведёт цель</b></color>"
                    : "<color=#9be07a><b>Охраняет</b></color>  <color=#a8acb0>" + (peaceful ? "мирный режим" : "стреляет по чужим") + "</color>";
            const float statusH = 34f;
            // The dot colour follows the same precedence as the status text.
            Round(new Rect(x, y + 10f * _u, 14f * _u, 14f * _u), !on ? MutedCol : ammo <= 0 ? Accent
                : rt != null && rt.HasTarget ? BadCol : GoodCol, 7f * _u);
            GUI.Label(new Rect(x + 24f * _u, y, w - 24f * _u, statusH * _u), status, _label);
            y += (statusH + 6f) * _u;

            // Ammo cells, as many per row as fit (three to six).
            int per = Mathf.Clamp(Mathf.FloorToInt((w + g) / (s + g)), 3, 6);
            // For example, w 400, s 80, g 8 gives 408/88 = 4.6, so 4 cells per row.
            DrawGrid(inv, containerId, x, y, s, g, per);
            // Row count is the slot count divided by cells per row, rounded up; 6 slots at 4 per
            // row make 2 rows.
            int rowsN = Mathf.CeilToInt(inv.Slots.Length / (float)per);
            y += (s + g) * rowsN + 2f * _u;
            GUI.Label(new Rect(x, y, w, 26f * _u), "<color=#8a8e94>Патроны 7.62: </color><b>" + ammo + "</b><color=#8a8e94>  · один на выстрел</color>", _note);
            y += 34f * _u;

            float btnH = 54f * _u, bw = Mathf.Min(w, 420f * _u);
            // Each toggle sends the opposite of the current state. The power button is tinted
            // green while on and uses the default colour otherwise.
            if (Btn(new Rect(x, y, bw, btnH), on ? "Включена — выключить" : "Выключена — включить", true, on,
                    null, on ? new Color(0.22f, 0.45f, 0.2f, 0.95f) : (Color?)null))
                client.SendTurretOp(containerId, TurretOp.Power, !on);
            y += btnH + 8f * _u;
            if (Btn(new Rect(x, y, bw, btnH), animals ? "Звери: стрелять" : "Звери: не трогать", true, animals))
                client.SendTurretOp(containerId, TurretOp.Animals, !animals);
            y += btnH + 8f * _u;
            if (Btn(new Rect(x, y, bw, btnH), peaceful ? "Мирный режим: вкл" : "Мирный режим: выкл", true, peaceful))
                client.SendTurretOp(containerId, TurretOp.Peaceful, !peaceful);
            y += btnH + 10f * _u;
            string help = "Сектор ±" + 60 + "° перед собой, " + 30 + " м. "
                        + "Своих не трогает: хозяин, авторизованные в шкафу, команда и клан хозяина.";
            // The peaceful and warning sentences are exclusive; the animal sentence is added on
            // top of either.
            help += peaceful ? " Мирный режим: стреляет только в тех, кто за последнюю минуту напал на своих, на турель или на постройки рядом."
                             : " Перед стрельбой пищит и даёт " + 0.6f.ToString("0.0") + " с.";
            if (animals) help += " Волки, медведи и кабаны — тоже цели; олени — нет.";
            GUI.Label(new Rect(x, y, w, 90f * _u), "<color=#8a8e94>" + help + "</color>", _note);
            // Returns the y below the 90-unit help block, so the caller can continue its layout
            // from there.
            return y + 90f * _u;
        }

        /// <summary>
        /// Settable only inside this class; other code can only read it.
        /// </summary>
        public UseSource UseChoice { get; private set; }
        public int UseChoiceId { get; private set; }
    }
}
