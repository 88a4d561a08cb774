using System.Text.RegularExpressions;
using GaldaLix.Shared;
using UnityEngine;

namespace GaldaLix.Client
{
    /// <summary>
    /// The drawing vocabulary every page of the HUD shares: rounded fills and rings, panels and
    /// their headers, buttons, shadowed text, bars, counts, the glyphs and the item slot. Shapes are
    /// the engine's rounded textured quads, so there is nothing to ship but code.
    /// </summary>
    public sealed partial class Hud : MonoBehaviour
    {
        const int GlyphSize = 64;
        static readonly Regex ColorTags = new Regex("</?color[^>]*>");

        static bool Repaint => Event.current.type == EventType.Repaint;

        // The fill takes GUI.color too, so a fading page fades its shapes with its text.
        static void Round(Rect r, Color c, float radius)
        {
            if (!Repaint || r.width <= 0f || r.height <= 0f) return;
            GUI.DrawTexture(r, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, c * GUI.color, 0f,
                Mathf.Min(radius, Mathf.Min(r.width, r.height) * 0.5f));
        }

        static void Ring(Rect r, Color c, float width, float radius)
        {
            if (!Repaint || r.width <= 0f || r.height <= 0f) return;
            GUI.DrawTexture(r, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, c * GUI.color, width,
                Mathf.Min(radius, Mathf.Min(r.width, r.height) * 0.5f));
        }

        // Only the top corners rounded: the rect of a taller shape, clipped to this one.
        static void RoundTop(Rect r, Color c, float radius)
        {
            if (!Repaint) return;
            GUI.BeginGroup(r);
            Round(new Rect(0f, 0f, r.width, r.height + radius), c, radius);
            GUI.EndGroup();
        }

        void Panel(Rect r, float alpha = 1f)
        {
            float rad = 16f * _u;
            Round(new Rect(r.x, r.y + 3f * _u, r.width, r.height), new Color(0f, 0f, 0f, 0.28f * alpha), rad);
            Round(r, new Color(PanelCol.r, PanelCol.g, PanelCol.b, PanelCol.a * alpha), rad);
            RoundTop(new Rect(r.x, r.y, r.width, Mathf.Min(r.height, 40f * _u)), new Color(1f, 1f, 1f, 0.03f * alpha), rad);
            Ring(r, new Color(PanelEdge.r, PanelEdge.g, PanelEdge.b, PanelEdge.a * alpha), Mathf.Max(1f, _u), rad);
        }

        /// <summary>A panel's title (and a muted note beside it) over a rule; returns where its content starts.</summary>
        float PanelHeader(Rect panel, string title, string note, float h, float pad)
        {
            float y = panel.y + 4f * _u;
            float tw = TextW(_heading, title);
            Shadowed(new Rect(panel.x + pad, y, tw + 4f, h), title, _heading);
            if (!string.IsNullOrEmpty(note))
                GUI.Label(new Rect(panel.x + pad + tw + 14f * _u, y, panel.width - pad * 2f - tw - 14f * _u, h),
                    "<color=#8a8e94>" + note + "</color>", _smallL);
            HeaderRule(panel, y + h + 2f * _u, pad);
            return y + h + 2f * _u + pad;
        }

        void HeaderRule(Rect panel, float y, float pad) =>
            Round(new Rect(panel.x + pad, y, panel.width - pad * 2f, Mathf.Max(1f, _u)), new Color(1f, 1f, 1f, 0.08f), 0f);

        /// <summary>
        /// A button in the game's look: a rounded pill, accent-filled when active (the chosen or the main one), dimmed when it
        /// can't be pressed. The press itself is IMGUI's, on an invisible button over the pill.
        /// </summary>
        bool Btn(Rect r, string label, bool enabled = true, bool active = false, GUIStyle style = null, Color? color = null)
        {
            bool over = enabled && r.Contains(Event.current.mousePosition);
            float rad = Mathf.Min(12f * _u, r.height * 0.5f);
            Color fill = color ?? (active ? new Color(0.62f, 0.4f, 0.12f, 0.95f) : over ? ButtonHot : ButtonCol);
            if (color.HasValue && over) fill = Color.Lerp(fill, Color.white, 0.12f);
            if (!enabled) fill.a *= 0.45f;
            Round(r, fill, rad);
            RoundTop(new Rect(r.x, r.y, r.width, r.height * 0.5f), new Color(1f, 1f, 1f, enabled ? 0.05f : 0.02f), rad);
            Ring(r, active && enabled ? Accent : SlotEdge, active ? Mathf.Max(1.5f, 2f * _u) : Mathf.Max(1f, _u), rad);
            if (!string.IsNullOrEmpty(label))
            {
                GUIStyle s = style ?? _btnText;
                Color keep = s.normal.textColor;
                s.normal.textColor = enabled ? keep : new Color(keep.r, keep.g, keep.b, keep.a * 0.45f);
                GUI.Label(r, label, s);
                s.normal.textColor = keep;
            }
            return GUI.Button(r, GUIContent.none, GUIStyle.none) && enabled;
        }

        /// <summary>Text with a soft dark copy under it, so it reads over any part of the world.</summary>
        void Shadowed(Rect r, string text, GUIStyle style, float alpha = 1f)
        {
            if (string.IsNullOrEmpty(text)) return;
            Color keepGui = GUI.color, keepText = style.normal.textColor;
            GUI.color = new Color(keepGui.r, keepGui.g, keepGui.b, keepGui.a * alpha);
            float o = Mathf.Max(1f, 1.5f * _u);
            style.normal.textColor = new Color(0f, 0f, 0f, 0.55f * keepText.a);
            GUI.Label(new Rect(r.x + o * 0.6f, r.y + o, r.width, r.height), ShadowText(text), style);
            style.normal.textColor = keepText;
            GUI.Label(r, text, style);
            GUI.color = keepGui;
        }

        /// <summary>The text with its colour tags taken out, so the shadow copy stays dark; kept per string.</summary>
        static string ShadowText(string text)
        {
            if (text.IndexOf("<color", System.StringComparison.Ordinal) < 0) return text;
            if (Plain.TryGetValue(text, out string plain)) return plain;
            if (Plain.Count > 512) Plain.Clear();
            return Plain[text] = ColorTags.Replace(text, "");
        }

        void ProgressBar(Rect r, float k, Color fill, Color? back = null)
        {
            float rad = r.height * 0.5f;
            Round(r, back ?? new Color(0f, 0f, 0f, 0.45f), rad);
            k = Mathf.Clamp01(k);
            if (k > 0f) Round(new Rect(r.x, r.y, Mathf.Max(r.height, r.width * k), r.height), fill, rad);
        }

        // Counts up to a thousand come from a table, so a full hotbar makes no strings per frame.
        static string CountText(int n)
        {
            if (n >= 0 && n < SmallNumbers.Length) return SmallNumbers[n] ?? (SmallNumbers[n] = n.ToString());
            return n >= 10000 ? n / 1000 + "к" : n.ToString();
        }

        /// <summary>A key's name on a light cap, the way the prompt shows which key acts; returns its width.</summary>
        float KeyCap(float x, float y, float h, string key)
        {
            float w = Mathf.Max(h, TextW(_keyCap, key) + 14f * _u);
            var r = new Rect(x, y, w, h);
            Round(new Rect(x, y + 2f * _u, w, h), new Color(0f, 0f, 0f, 0.35f), 6f * _u);
            Round(r, new Color(0.92f, 0.93f, 0.95f, 0.96f), 6f * _u);
            GUI.Label(r, key, _keyCap);
            return w;
        }

        /// <summary>One vitals row: its glyph, a bar with the ghost of what was just lost, and the number.</summary>
        void DrawStat(int i, Glyph glyph, Color col, float x, float y, float w, float h)
        {
            StatAnim a = _stats[i];
            float shown = Mathf.Clamp01(a.Shown / 100f), ghost = Mathf.Clamp01(a.Ghost / 100f);
            DrawGlyph(new Rect(x, y + h * 0.12f, h * 0.76f, h * 0.76f), glyph, col);
            float num = 40f * _u, bx = x + h + 4f * _u;
            var track = new Rect(bx, y + h * 0.32f, w - (bx - x) - num - 4f * _u, h * 0.36f);
            float rad = track.height * 0.5f;
            Round(track, new Color(0f, 0f, 0f, 0.5f), rad);
            if (ghost > shown) Round(new Rect(track.x, track.y, Mathf.Max(track.height, track.width * ghost), track.height), new Color(1f, 1f, 1f, 0.35f), rad);
            if (shown > 0f)
                Round(new Rect(track.x, track.y, Mathf.Max(track.height, track.width * shown), track.height),
                    Color.Lerp(col, Color.white, a.GainFlash * 0.5f), rad);
            if (a.LossFlash > 0f) Ring(track, new Color(1f, 0.3f, 0.25f, a.LossFlash), Mathf.Max(1f, 1.5f * _u), rad);
            GUI.Label(new Rect(x + w - num, y, num, h), a.Shown < 0f ? "" : PercentText(a.Shown), _statNum);
        }

        /// <summary>A credits style: wrapped, centred, in its own colour.</summary>
        GUIStyle RollFont(int px, Color c, bool bold)
        {
            GUIStyle s = wt(GUI.skin.label, px, TextAnchor.UpperCenter, bold, true, true);
            s.normal.textColor = c;
            return s;
        }

        /// <summary>The name that fits under a build tile.</summary>
        static string ShortName(StructureKind k)
        {
            switch (k)
            {
                case StructureKind.TriFoundation: return "Треуг. фундамент";
                case StructureKind.StairsU: return "Разворот";
                case StructureKind.StairsL: return "Поворот";
                case StructureKind.Doorway: return "Проём";
                case StructureKind.WindowWall: return "С окном";
                case StructureKind.LowWall: return "Низкая";
                case StructureKind.RoofPitch: return "Скат";
                case StructureKind.RoofHip: return "Угол ската";
                case StructureKind.GarageFrame: return "Под ворота";
                case StructureKind.GarageDoor: return "Ворота";
                case StructureKind.DoubleDoorway: return "Двойной проём";
                case StructureKind.Door: return "Дверь";
                case StructureKind.MetalDoor: return "Железная";
                case StructureKind.ArmoredDoor: return "Бронедверь";
                case StructureKind.DoubleDoor: return "Двойная";
                case StructureKind.DoubleMetalDoor: return "Двойная жел.";
                case StructureKind.WindowBars: return "Решётка";
                case StructureKind.LargeBox: return "Большой ящик";
                case StructureKind.Turret: return "Турель";
                default: return StructureDefs.Name(k);
            }
        }

        // ---- the map's clipping and distances, as the map-people pass asks them ----

        static bool InMap(ref Vector2 p, bool keepOnRim, ref MapScope a)
        {
            if (!a.mini) return a.clip.Contains(p);
            Vector2 d = p - a.centre;
            if (d.magnitude <= a.rim) return true;
            if (!keepOnRim) return false;
            p = a.centre + d.normalized * a.rim;
            return true;
        }

        static string Label(float x, float z, ref MapScope a)
        {
            float dx = x - a.c.RenderX, dz = z - a.c.RenderZ;
            int metres = Mathf.RoundToInt(Mathf.Sqrt(dx * dx + dz * dz));
            return metres >= 1000 ? (metres / 1000f).ToString("0.0") + " км" : metres + " м";
        }

        // ---- glyphs: small signed-distance shapes, rasterized once each ----

        void DrawGlyph(Rect r, Glyph g, Color c)
        {
            if (!Repaint || g < 0 || g >= Glyph.Count) return;
            Color keep = GUI.color;
            GUI.color = c * keep;
            GUI.DrawTexture(r, GlyphTexture(g), ScaleMode.ScaleToFit, true);
            GUI.color = keep;
        }

        static Texture2D GlyphTexture(Glyph g)
        {
            _glyphs ??= new Texture2D[(int)Glyph.Count];
            if (_glyphs[(int)g] != null) return _glyphs[(int)g];
            var t = new Texture2D(GlyphSize, GlyphSize, TextureFormat.RGBA32, true)
            { name = "Glyph " + g, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear, hideFlags = HideFlags.DontSave };
            var px = new Color32[GlyphSize * GlyphSize];
            for (int y = 0; y < GlyphSize; y++)
                for (int x = 0; x < GlyphSize; x++)
                {
                    float d = GlyphDistance(g, (x + 0.5f) / GlyphSize * 2f - 1f, (y + 0.5f) / GlyphSize * 2f - 1f);
                    px[y * GlyphSize + x] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(0.5f - d * GlyphSize * 0.5f) * 255f));
                }
            t.SetPixels32(px);
            t.Apply(true, true);
            return _glyphs[(int)g] = t;
        }

        // Shapes in a -1..1 square, y up; below zero is ink. The cupboard's own glyphs are drawn there.
        static float GlyphDistance(Glyph g, float x, float y)
        {
            switch (g)
            {
                case Glyph.Heart:
                    return Mathf.Min(Mathf.Min(Circle(x, y, -0.32f, 0.22f, 0.38f), Circle(x, y, 0.32f, 0.22f, 0.38f)),
                        Mathf.Max(0.815f * Mathf.Abs(x) - 0.58f * (y + 0.82f), y - 0.22f));
                case Glyph.Food:
                    return Mathf.Min(Circle(x, y, 0f, -0.12f, 0.62f),
                        Mathf.Min(Capsule(x, y, 0f, 0.4f, 0.12f, 0.8f, 0.07f), Capsule(x, y, 0.12f, 0.62f, 0.42f, 0.7f, 0.09f)));
                case Glyph.Water:
                    return Mathf.Min(Circle(x, y, 0f, -0.3f, 0.52f), Mathf.Max(0.8f * Mathf.Abs(x) + 0.6f * (y - 0.88f), -(y + 0.3f)));
                case Glyph.Flame:
                    return Mathf.Min(Circle(x, y, 0f, -0.38f, 0.5f), Mathf.Max(0.86f * Mathf.Abs(x - 0.08f) + 0.5f * (y - 0.92f), -(y + 0.38f)));
                case Glyph.Head:
                    return Mathf.Min(Circle(x, y, 0f, 0.28f, 0.44f), BoxD(x, y, 0f, -0.66f, 0.62f, 0.24f, 0.2f));
                case Glyph.Body:
                    return Mathf.Min(BoxD(x, y, 0f, -0.05f, 0.46f, 0.72f, 0.18f),
                        Mathf.Min(Capsule(x, y, -0.5f, 0.5f, -0.78f, -0.45f, 0.14f), Capsule(x, y, 0.5f, 0.5f, 0.78f, -0.45f, 0.14f)));
                case Glyph.Legs:
                    return Mathf.Min(BoxD(x, y, 0f, 0.72f, 0.44f, 0.14f, 0.06f),
                        Mathf.Min(Capsule(x, y, -0.22f, 0.66f, -0.3f, -0.84f, 0.17f), Capsule(x, y, 0.22f, 0.66f, 0.3f, -0.84f, 0.17f)));
                case Glyph.Feet:
                    return Mathf.Min(BoxD(x, y, 0.08f, -0.6f, 0.66f, 0.24f, 0.14f), BoxD(x, y, -0.28f, 0.08f, 0.3f, 0.6f, 0.1f));
                case Glyph.Hands:
                {
                    float d = Circle(x, y, 0f, -0.36f, 0.44f);
                    for (int i = 0; i < 4; i++) d = Mathf.Min(d, Capsule(x, y, -0.3f + i * 0.2f, -0.1f, -0.36f + i * 0.24f, 0.66f - Mathf.Abs(i - 1.5f) * 0.12f, 0.09f));
                    return Mathf.Min(d, Capsule(x, y, -0.36f, -0.4f, -0.76f, 0.02f, 0.1f));
                }
                case Glyph.Bag:
                    return Mathf.Min(BoxD(x, y, 0f, -0.22f, 0.62f, 0.6f, 0.2f), Mathf.Max(Mathf.Abs(Circle(x, y, 0f, 0.4f, 0.3f)) - 0.08f, 0.4f - y));
                case Glyph.Box:
                    return Mathf.Max(BoxD(x, y, 0f, 0f, 0.72f, 0.6f, 0.06f), -BoxD(x, y, 0f, 0.26f, 0.8f, 0.035f, 0f));
                default:
                    return CupboardGlyphDistance(g, x, y);
            }
        }

        static float Circle(float x, float y, float cx, float cy, float r) =>
            Mathf.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy)) - r;

        // A box of half-size (hw, hh) with corners rounded by r.
        static float BoxD(float x, float y, float cx, float cy, float hw, float hh, float r)
        {
            float qx = Mathf.Abs(x - cx) - hw + r, qy = Mathf.Abs(y - cy) - hh + r;
            float ox = Mathf.Max(qx, 0f), oy = Mathf.Max(qy, 0f);
            return Mathf.Sqrt(ox * ox + oy * oy) + Mathf.Min(Mathf.Max(qx, qy), 0f) - r;
        }

        // A stroke from a to b, r thick on each side.
        static float Capsule(float x, float y, float ax, float ay, float bx, float by, float r)
        {
            float pax = x - ax, pay = y - ay, bax = bx - ax, bay = by - ay;
            float t = Mathf.Clamp01((pax * bax + pay * bay) / (bax * bax + bay * bay + 1e-9f));
            float dx = pax - bax * t, dy = pay - bay * t;
            return Mathf.Sqrt(dx * dx + dy * dy) - r;
        }

        // ---- the item slot ----

        /// <summary>One item cell: its frame in the look of its state, the icon (or the name), the count and the wear.</summary>
        void DrawSlot(Rect r, ItemStack st, SlotLook look, float alpha = 1f, int ownSlot = -1)
        {
            if (!Repaint) return;
            Color keep = GUI.color;
            GUI.color = new Color(keep.r, keep.g, keep.b, keep.a * alpha);
            float rad = 10f * _u;
            Round(r, st.IsEmpty ? SlotEmptyCol : SlotCol, rad);
            RoundTop(new Rect(r.x, r.y, r.width, r.height * 0.5f), new Color(1f, 1f, 1f, 0.035f), rad);
            switch (look)
            {
                case SlotLook.Selected:
                case SlotLook.Picked:
                    Round(r, new Color(Accent.r, Accent.g, Accent.b, 0.16f), rad);
                    Ring(r, Accent, Mathf.Max(2f, 2.5f * _u), rad);
                    break;
                case SlotLook.Target:
                case SlotLook.Near:
                    Ring(r, new Color(Accent.r, Accent.g, Accent.b, 0.6f), Mathf.Max(1.5f, 2f * _u), rad);
                    break;
                case SlotLook.Active:
                    Ring(r, GoodCol, Mathf.Max(1.5f, 2f * _u), rad);
                    break;
                default:
                    Ring(r, SlotEdge, Mathf.Max(1f, _u), rad);
                    break;
            }
            if (!st.IsEmpty)
            {
                float bg = r.width * 0.09f;
                if (!DrawItemIcon(new Rect(r.x + bg, r.y + bg * 0.8f, r.width - bg * 2f, r.height - bg * 2f), st, ownSlot, alpha))
                    GUI.Label(r, Items.Get(st.Item).Name, _slotName);
                if (st.Count > 1)
                    Shadowed(new Rect(r.x, r.yMax - r.height * 0.36f, r.width - 6f * _u, r.height * 0.34f), CountText(st.Count), _count, 1f);
                DrawItemState(r, st, ownSlot);
            }
            GUI.color = keep;
        }

        /// <summary>What a fitted optic adds to the card, or null when there is none.</summary>
        string SightLine(ItemStack st)
        {
            if (st.Mod == ItemId.None || !Attachments.Fits(st.Item, st.Mod)) return null;
            const float Fov = 60f;
            return "Прицел: " + Items.Get(st.Mod).Name.ToLowerInvariant() + ", увеличение ×"
                + (Fov / Attachments.AdsFov(st.Item, st.Mod, Fov)).ToString("0.#");
        }

        /// <summary>A right click moves a stack across in one go: bag to the open container or onto the
        /// body, anything else back to the bag.</summary>
        void RightClickSlot(Rect rect, int containerId, int slot, ItemStack st)
        {
            Event e = Event.current;
            if (e.type != EventType.MouseDown || e.button != 1 || st.IsEmpty || !rect.Contains(e.mousePosition)) return;
            GameClient c = _root.Client;
            int to = containerId != 0 ? 0
                : c.OpenContainer != null ? c.OpenContainerId
                : Items.Get(st.Item).Use == ItemUse.Armor ? -1 : int.MinValue;
            e.Use();
            if (to == int.MinValue) return;
            c.SendMoveItem(containerId, slot, to, -1);
            _selectedSlot = -1;
        }
    }
}
