/*
 * Draws the crafting panel: category tabs, a scrollable grid of recipe tiles, a detail card with
 * cost pills and craft buttons, and the craft queue strip along the bottom. DrawCrafting lays out
 * these regions and calls CategoryTabs, DrawRecipeDetail and DrawQueue in turn. The chosen
 * category, a per-category chosen recipe Id in _recipeChoice, and the grid scroll offset persist
 * in fields between frames. The rest builds the credits roll: OpenCredits clears _rollLines so
 * RollLayout rebuilds line positions and styles, and two lazily built static textures supply glow
 * and vignette overlays.
 */
using System.Collections.Generic;
using GaldaLix.Shared;
using UnityEngine;

namespace GaldaLix.Client;

public sealed partial class Hud : MonoBehaviour
{
    /// <summary>
    /// Lays the tabs out as a wrapping grid and returns the y just below it. Example with _u of 1,
    /// w 500 and six categories: cols = floor(506/118) = 4, rows = (6+3)/4 = 2, cw = (500-18)/4 =
    /// 120.5.
    /// </summary>
    private float CategoryTabs(float x, float y, float w)
    {
        float gap = 6 * _u, bh = RollSpeed * _u, ct = 112 * _u;
        // The clamp keeps at least one column, and never more columns than there are categories.
        int cols = Mathf.Clamp(Mathf.FloorToInt((w + gap) / (ct + gap)), 1, Categories.Length);
        int rows = (Categories.Length + cols - 1) / cols;
        float cw = (w - gap * (cols - 1)) / cols;
        for (int i = 0; i < Categories.Length; i++)
        {
            Rect r = new(x + (i % cols) * (cw + gap), y + (i / cols) * (bh + gap), cw, bh);
            // Switching category resets the grid scroll so the new list starts at its top.
            if (Btn(r, Items.CategoryName(Categories[i]), enabled: true, active: Categories[i] == _category, style: _btnSmall))
            { _category = Categories[i]; _recipeScroll = 0; }
        }
        return y + rows * (bh + gap) + gap;
    }

    private void DrawCrafting(float x, float y, float w, bool bench, float titleY, float headH, float bottom)
    {
        GameClient c = _root.Client;
        FitLabel(new Rect(x, titleY, w - CloseBtnW - 16 * _u, headH),
            bench ? CraftTitleBench : CraftTitleHand, _heading);

        float gap = 6 * _u;
        y = CategoryTabs(x, y, w);
        float queueH = 64 * _u;
        float gridH = bottom - y - queueH - gap * 2;
        float gridW = Mathf.Floor(w * 0.5f), detX = x + gridW + gap * 2, detW = w - gridW - gap * 2;
        // _shown is rebuilt every call from the current category, leaving out hidden recipes.
        _shown.Clear();
        foreach (Recipe r in Items.Recipes)
            if (r.Category == _category && !r.Hidden) _shown.Add(r);

        // _recipeChoice keeps one chosen recipe Id per category, indexed by the category's integer
        // value. When that Id is not in the visible list, the first shown recipe is chosen. An
        // empty list leaves the stored value untouched.
        int ci = (int)_category;
        bool kept = false;
        foreach (Recipe r in _shown) kept |= r.Id == _recipeChoice[ci];
        if (_shown.Count > 0 && !kept) _recipeChoice[ci] = _shown[0].Id;

        // Finds how many columns of the target size fit, then widens the tile to fill the width,
        // clamped to 60..96 units. Example with _u of 1, gridW 300 and three columns fitting:
        // floor(306/3) - 6 = 96.
        float tile = Mathf.Clamp(Mathf.Floor((gridW + gap) / Mathf.Max(1, Mathf.Floor((gridW + gap) / (MiniRadiusMetres * _u + gap)))) - gap, 60 * _u, 96 * _u);
        int cols = Mathf.Max(1, Mathf.FloorToInt((gridW + gap) / (tile + gap)));
        float contentH = ((_shown.Count + cols - 1) / cols) * (tile + gap);

        Rect grid = new(x, y, gridW, gridH);
        Event ev = Event.current;
        // Dragging moves the content with the pointer and the wheel scrolls 20 units per step.
        // Both events are consumed so nothing else handles them. The clamp afterwards keeps the
        // offset between 0 and the overflow height.
        if (ev.type == EventType.MouseDrag && grid.Contains(ev.mousePosition))
        { _recipeScroll -= ev.delta.y; ev.Use(); }
        if (ev.type == EventType.ScrollWheel && grid.Contains(ev.mousePosition))
        { _recipeScroll += ev.delta.y * 20 * _u; ev.Use(); }
        _recipeScroll = Mathf.Clamp(_recipeScroll, 0, Mathf.Max(0, contentH - gridH));

        // Inside the group, cell coordinates are relative to the grid rect and get clipped to it.
        GUI.BeginGroup(grid);
        for (int i = 0; i < _shown.Count; i++)
        {
            Recipe rc = _shown[i];
            Rect cell = new((i % cols) * (tile + gap), (i / cols) * (tile + gap) - _recipeScroll, tile, tile);
            // Cells lying fully above or below the visible area are skipped.
            if (cell.yMax < 0 || cell.y > gridH) continue;
            RecipeState s = StateOf(rc, bench);
            // A tile counts as craftable only if the recipe is neither locked nor waiting on a
            // bench, and the inventory holds its costs.
            bool ok = s != RecipeState.Locked && s != RecipeState.NeedsBench && c.Inv.Has(rc.Costs);
            RecipeTile(cell, rc, s, ok, rc.Id == _recipeChoice[ci], false, false);
            // An invisible button over the tile selects the recipe without changing how it looks.
            if (GUI.Button(cell, GUIContent.none, GUIStyle.none)) _recipeChoice[ci] = rc.Id;
        }
        GUI.EndGroup();

        if (contentH > gridH)
            ScrollBar(new Rect(x + gridW - 3 * _u, y, 3 * _u, gridH), _recipeScroll, contentH, gridH);

        // The chosen Id is used directly as an index into Items.Recipes.
        if (_recipeChoice[ci] >= 0)
            DrawRecipeDetail(Items.Recipes[_recipeChoice[ci]], bench, detX, y, detW, gridH);

        DrawQueue(x, bottom - queueH, w, queueH);
    }

    /// <summary>
    /// The thumb height is the visible fraction of the track, with a minimum of 20 units, and its
    /// offset is the scroll fraction. Example: track 300, view 300, content 600 gives a 150-high
    /// thumb, and scroll 150 of 300 puts it 75 down.
    /// </summary>
    private void ScrollBar(Rect r, float scroll, float content, float view)
    {
        Round(r, new Color(1f, 1f, 1f, 0.06f), r.width);
        float thumbH = Mathf.Max(20 * _u, r.height * view / content);
        float thumbY = r.y + (r.height - thumbH) * (scroll / Mathf.Max(1, content - view));
        Round(new Rect(r.x, thumbY, r.width, thumbH), new Color(1f, 1f, 1f, 0.3f), r.width);
    }

    /// <summary>
    /// Uses the regular button style when the text fits within the width minus 14 units of margin;
    /// otherwise falls back to the small style.
    /// </summary>
    private GUIStyle BtnStyleFor(string text, float width) =>
        TextW(_btnText, text) <= width - 14 * _u ? _btnText : _btnSmall;

    private void DrawRecipeDetail(Recipe r, bool bench, float x, float y, float w, float h)
    {
        GameClient c = _root.Client;
        Round(new Rect(x, y, w, h), new Color(1f, 1f, 1f, 0.04f), 10 * _u);
        RecipeState state = StateOf(r, bench);
        bool locked = state == RecipeState.Locked;
        float pad = 10 * _u;
        float btnH = Mathf.Clamp(h * 0.17f, 46 * _u, 60 * _u);
        float icon = Mathf.Clamp(w * 0.28f, 56 * _u, 96 * _u);
        float btnY = y + h - btnH - pad;
        // BeginScrollBox returns the vertical offset for the content. Everything up to
        // EndScrollBox is drawn in box-local coordinates, so it starts at pad rather than x + pad.
        float top = BeginScrollBox(_craftDetailBox, new Rect(x, y, w, Mathf.Max(0, btnY - y - 6 * _u)), r.Id);

        Round(new Rect(pad, top + pad, icon, icon), new Color(0f, 0f, 0f, 0.25f), 10 * _u);
        Icons.Draw(new Rect(pad, top + pad, icon, icon), Icons.Item(r.Result), locked ? 0.45f : 1f);
        if (locked)
            DrawLock(new Rect(pad + icon - 30 * _u, top + pad + 4 * _u, 26 * _u, 26 * _u), LockColor);

        float textX = pad * 2 + icon, textW = w - textX - pad, fullW = w - pad * 2;
        string text = RecipeDetailText(r, state);
        float cy;
        // Wide cards place the whole text beside the icon. cy then starts below whichever is
        // taller, the icon or the text.
        if (textW >= 210 * _u)
        {
            _tmp.text = text;
            float th = _richSmall.CalcHeight(_tmp, textW);
            GUI.Label(new Rect(textX, top + pad, textW, th), text, _richSmall);
            cy = top + pad + Mathf.Max(icon, th) + 8 * _u;
        }
        else
        {
            // Narrow card: first line beside the icon, the rest full width below it.
            int nl = text.IndexOf('\n');
            string first = nl >= 0 ? text.Substring(0, nl) : text;
            string rest = nl >= 0 ? text.Substring(nl + 1) : "";
            _tmp.text = first;
            float fh = _richSmall.CalcHeight(_tmp, textW);
            GUI.Label(new Rect(textX, top + pad, textW, fh), first, _richSmall);
            cy = top + pad + Mathf.Max(icon, fh) + 6 * _u;
            if (rest.Length > 0)
            {
                _tmp.text = rest;
                float rh = _richSmall.CalcHeight(_tmp, fullW);
                GUI.Label(new Rect(pad, cy, fullW, rh), rest, _richSmall);
                cy += rh + 8 * _u;
            }
        }

        float pillH = TabH * _u, px = pad;
        Inventory inv = c.Inv;
        foreach (ItemCost cost in r.Costs)
        {
            int have = inv.CountOf(cost.Item);
            bool enough = have >= cost.Count;
            string amount = CountText(have) + " / " + cost.Count;
            float pw = pillH + TextW(_badge, amount) + 14 * _u;
            // A pill moves to a new row when it would pass the right edge. The px > pad test stops
            // the first pill on a row from wrapping forever.
            if (px > pad && px + pw > w - pad) { px = pad; cy += pillH + 6 * _u; }
            Rect pill = new(px, cy, pw, pillH);
            Round(pill, enough ? new Color(0.1f, 0.2f, 0.1f, 0.7f) : new Color(0.25f, 0.08f, 0.06f, 0.75f), 8 * _u);
            Icons.Draw(new Rect(pill.x + 2 * _u, pill.y + 2 * _u, pillH - 4 * _u, pillH - 4 * _u), cost.Item, 1f);
            // _badge is a shared style, so its alignment and colour are changed just for this
            // label and restored right after.
            _badge.alignment = TextAnchor.MiddleLeft;
            _badge.normal.textColor = enough ? new Color(0.75f, 1f, 0.65f) : new Color(1f, 0.6f, 0.52f);
            GUI.Label(new Rect(pill.x + pillH, pill.y, pw - pillH, pillH), amount, _badge);
            _badge.alignment = TextAnchor.LowerRight;
            _badge.normal.textColor = Color.white;
            px += pw + 6 * _u;
        }

        // Adds the height of the last pill row only when the recipe has costs.
        float end = cy + (r.Costs.Length != 0 ? pillH + 8 * _u : 0);
        string desc = Items.Get(r.Result).Desc;
        if (!string.IsNullOrEmpty(desc))
        {
            string rich = "<color=#a8acb0>" + desc + "</color>";
            _tmp.text = rich;
            float dh = _richSmall.CalcHeight(_tmp, fullW);
            GUI.Label(new Rect(pad, end, fullW, dh), rich, _richSmall);
            end += dh;
        }
        // Passes the full content height so the box can size its scrolling range.
        EndScrollBox(_craftDetailBox, end + pad);

        // Rebuilt in screen space. The info badge is drawn only while the icon has not scrolled
        // above the card's top.
        Rect iconRect = new(x + pad, y + pad + top, icon, icon);
        if (iconRect.y >= y) InfoBadge(iconRect, r.Result);

        // Locked recipes get a single button, enabled only at a bench. It opens the tech tree at
        // the recipe's node, or the research view when no node is found. Returning early keeps the
        // craft buttons hidden.
        if (locked)
        {
            TechNode node = TechTree.ForRecipe(r.Id);
            string hint = bench ? "Открыть в дереве…" : "Изучите на верстаке";
            float bw = w - pad * 2;
            if (Btn(new Rect(x + pad, btnY, bw, btnH), hint, enabled: bench, active: bench, style: BtnStyleFor(hint, bw)))
            {
                if (node != null) OpenTechTree(0, node.Id);
                else ShowResearch(r.Id);
            }
            return;
        }

        bool reachable = state != RecipeState.NeedsBench;
        // A queue of 10 is the limit: one craft needs a free slot and a single set of costs, and
        // ×5 needs five free slots and five times the costs.
        bool one = reachable && c.CraftQueued < 10 && HasTimes(c.Inv, r.Costs, 1);
        bool five = reachable && c.CraftQueued + 5 <= 10 && HasTimes(c.Inv, r.Costs, 5);
        float mainW = Mathf.Floor((w - pad * 3) * 0.62f), fiveW = w - pad * 3 - mainW;
        if (Btn(new Rect(x + pad, btnY, mainW, btnH), "Создать", enabled: one, active: one, style: BtnStyleFor("Создать", mainW)))
        {
            c.SendCraft(r.Id);
            _craftFlash = Time.unscaledTime;
        }
        if (Btn(new Rect(x + pad * 2 + mainW, btnY, fiveW, btnH), "×5", enabled: five, active: false, style: BtnStyleFor("×5", fiveW)))
        {
            // ×5 sends five separate craft requests.
            for (int i = 0; i < 5; i++) c.SendCraft(r.Id);
            _craftFlash = Time.unscaledTime;
        }
    }

    private void DrawQueue(float x, float y, float w, float h)
    {
        GameClient c = _root.Client;
        List<int> queue = c.CraftQueue;
        // Flash is 1 at the moment of a craft and falls to 0 over half a second. It raises the
        // strip's alpha from 0.25 up to 0.5.
        float flash = Mathf.Clamp01(1f - (Time.unscaledTime - _craftFlash) * 2f);
        Round(new Rect(x, y, w, h), new Color(0f, 0f, 0f, 0.25f + 0.25f * flash), 10 * _u);
        if (queue.Count == 0)
        {
            GUI.Label(new Rect(x, y, w, h), "<color=#7a7e84>Очередь крафта пуста</color>", _small);
            return;
        }

        float gap = 6 * _u, pad = 5 * _u, slot = h - pad * 2;
        // Number of square slots that fit, at least one. When the queue is longer, the last
        // fitting slot shows how many entries remain. Example: fit 5 with 8 queued shows "+4" at
        // index 4.
        int fit = Mathf.Max(1, Mathf.FloorToInt((w - pad * 2 + gap) / (slot + gap)));
        for (int i = 0; i < queue.Count; i++)
        {
            // Ids outside the recipe table are skipped, but their slot position is still used.
            if (queue[i] < 0 || queue[i] >= Items.Recipes.Length) continue;
            Rect s = new(x + pad + i * (slot + gap), y + pad, slot, slot);
            if (i == fit - 1 && queue.Count > fit)
            {
                Round(s, SlotEmptyCol, 8 * _u);
                GUI.Label(s, "+" + (queue.Count - i), _btnText);
                return;
            }
            Recipe rc = Items.Recipes[queue[i]];
            Round(s, SlotCol, 8 * _u);
            Icons.Draw(new Rect(s.x + 3 * _u, s.y + 3 * _u, s.width - 6 * _u, s.height - 6 * _u), rc.Result, 1f);
            if (i == 0)
            {
                // Only the head of the queue shows progress, computed from the remaining time. The
                // 0.01 floor avoids dividing by zero for instant recipes.
                float done = 1f - c.CraftRemainingNow / Mathf.Max(rc.Seconds, 0.01f);
                ProgressBar(new Rect(s.x + 4 * _u, s.yMax - 7 * _u, s.width - 8 * _u, 4 * _u), done, new Color(0.4f, 0.78f, 1f));
            }
            Round(new Rect(s.xMax - 16 * _u, s.y + 2 * _u, 14 * _u, 14 * _u), new Color(0.5f, 0.12f, 0.1f, 0.9f), 7 * _u);
            GUI.Label(new Rect(s.xMax - 16 * _u, s.y + 1 * _u, 14 * _u, 14 * _u), "×", _btnSmall);
            // A click on any slot sends a cancel request for that queue index.
            if (GUI.Button(s, GUIContent.none, GUIStyle.none)) c.SendCancelCraft(i);
        }
    }

    public void OpenCredits(bool open, float seek = 0f)
    {
        _creditsOpen = open;
        // Clearing _rollLines forces RollLayout to rebuild on its next call. A positive seek moves
        // the opening time back by 10 seconds.
        _rollLines = null;
        _rollOpened = Time.unscaledTime - (seek > 0 ? 10f : 0f);
        _rollSeek = seek;
    }

    private static Texture2D Radial
    {
        get
        {
            // Built once and cached in a static field. DontSave keeps Unity from saving it with a
            // scene, and Clamp stops edge pixels from wrapping.
            if (_radial != null) return _radial;
            _radial = new Texture2D(128, 128, TextureFormat.RGBA32, false)
            { wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.DontSave };
            Color32[] px = new Color32[128 * 128];
            for (int py = 0; py < 128; py++)
                for (int pxi = 0; pxi < 128; pxi++)
                {
                    float dx = (pxi + 0.5f) / 128f * 2f - 1f, dy = (py + 0.5f) / 128f * 2f - 1f;
                    // White disc whose alpha falls off with a smoothstep from full at the centre
                    // to zero at radius 1. The corners stay fully transparent.
                    float t = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy));
                    px[py * 128 + pxi] = new Color32(255, 255, 255, (byte)(t * t * (3f - 2f * t) * 255f));
                }
            _radial.SetPixels32(px);
            _radial.Apply();
            return _radial;
        }
    }

    private static void Glow(Rect r, Color c)
    {
        // Draws only when Repaint is true. GUI.color tints the texture and is then restored for
        // the calls that follow.
        if (!Repaint) return;
        Color old = GUI.color;
        GUI.color = c;
        GUI.DrawTexture(r, Radial, ScaleMode.StretchToFill, true);
        GUI.color = old;
    }

    private static Texture2D Vignette
    {
        get
        {
            if (_vignette != null) return _vignette;
            _vignette = new Texture2D(128, 128, TextureFormat.RGBA32, false)
            { wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.DontSave };
            Color32[] px = new Color32[128 * 128];
            for (int py = 0; py < 128; py++)
                for (int pxi = 0; pxi < 128; pxi++)
                {
                    float dx = (pxi + 0.5f) / 128f * 2f - 1f, dy = (py + 0.5f) / 128f * 2f - 1f;
                    // Distance is divided by √2 so the corners reach 1. Alpha is zero inside 0.35,
                    // then rises by smoothstep to 235 at the corners. Example: an edge midpoint
                    // gives t = (0.707-0.35)/0.65 ≈ 0.55, so alpha ≈ 134.
                    float t = Mathf.Clamp01((Mathf.Sqrt(dx * dx + dy * dy) / 1.4142f - 0.35f) / 0.65f);
                    px[py * 128 + pxi] = new Color32(0, 0, 0, (byte)(t * t * (3f - 2f * t) * 235f));
                }
            _vignette.SetPixels32(px);
            _vignette.Apply();
            return _vignette;
        }
    }

    private void RollLayout(float w, float maxLogoH)
    {
        // The layout is reused unless the width, _u or the logo height limit has changed since the
        // last build.
        if (_rollLines != null && Mathf.Approximately(w, _rollLayoutW) && Mathf.Approximately(_u, _rollLayoutU)
            && Mathf.Approximately(maxLogoH, _rollLogoH))
            return;
        _rollLayoutW = w;
        _rollLayoutU = _u;
        _rollLogoH = maxLogoH;
        _rollHead = RollFont(30, Accent, true);
        _rollNote = RollFont(16, new Color(0.78f, 0.62f, 0.38f), false);
        _rollName = RollFont(26, Color.white, true);
        _rollCredit = RollFont(18, new Color(0.93f, 0.94f, 0.95f), false);
        _rollLicence = RollFont(15, new Color(0.58f, 0.61f, 0.65f), false);
        _rollHint = RollFont(14, new Color(0.55f, 0.57f, 0.6f), false);
        _rollHint.alignment = TextAnchor.MiddleRight;

        _rollLines = Credits.Roll();
        _rollY = new float[_rollLines.Count];
        _rollH = new float[_rollLines.Count];
        float at = 0;
        // Each line adds its gap before, records its y and height, then adds its height plus the
        // gap after. The final sum becomes _rollTotal.
        for (int i = 0; i < _rollLines.Count; i++)
        {
            Credits.Line line = _rollLines[i];
            Credits.Kind prev = i > 0 ? _rollLines[i - 1].Kind : Credits.Kind.Space;
            float before = 0, height, after;
            switch (line.Kind)
            {
                case Credits.Kind.Logo:
                    before = 30 * _u;
                    // Logo width is capped at 620 units and converted to a height through the
                    // aspect ratio, then limited to maxLogoH.
                    height = Mathf.Min(Mathf.Min(w, 620 * _u) / Branding.LogoAspect, maxLogoH);
                    after = 0;
                    break;
                case Credits.Kind.Header:
                    height = RollStyle(line.Kind).CalcHeight(new GUIContent(line.Text.ToUpperInvariant()), w);
                    after = 26 * _u;
                    break;
                case Credits.Kind.Space:
                    height = 0;
                    after = 96 * _u;
                    break;
                default:
                    // Extra space is added before a name that follows a licence line and before a
                    // licence that follows a credit line.
                    if (line.Kind == Credits.Kind.Name && prev == Credits.Kind.Licence) before = 14 * _u;
                    if (line.Kind == Credits.Kind.Licence && prev == Credits.Kind.Credit) before = 18 * _u;
                    height = RollStyle(line.Kind).CalcHeight(new GUIContent(line.Text), w);
                    after = line.Kind == Credits.Kind.Name ? 4 * _u
                        : line.Kind == Credits.Kind.Note ? 22 * _u
                        : 10 * _u;
                    break;
            }
            at += before;
            _rollY[i] = at;
            _rollH[i] = height;
            at += height + after;
        }
        _rollTotal = at;
    }

    /// <summary>
    /// Any kind without its own case, Licence included, falls back to the licence style.
    /// </summary>
    private GUIStyle RollStyle(Credits.Kind k) => k switch
    {
        Credits.Kind.Header => _rollHead,
        Credits.Kind.Note => _rollNote,
        Credits.Kind.Name => _rollName,
        Credits.Kind.Credit => _rollCredit,
        _ => _rollLicence,
    };
}
