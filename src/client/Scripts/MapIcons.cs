/*
 * Get bakes one 64×64 mipmapped texture per glyph on first request and caches it in an eight-entry
 * array. Each texel is set from signed distances that Shape builds by taking the minimum (union)
 * of circles, boxes and polygons. RGB holds the body with its detail shapes cut out, and alpha
 * holds the body grown by Outline. When Draw tints and optionally rotates the texture during
 * Repaint, the grown band around the body draws black, giving a dark rim around the tinted figure.
 */
using UnityEngine;

namespace GaldaLix.Client
{
    // The map's own glyphs, baked once from signed distance functions into small
    // textures and drawn as a single tinted quad each.

    public static class MapIcons
    {
        const int N = 64;
        const float Outline = 0.16f;
        static Texture2D[] _tex;

        public static Texture2D Get(MapGlyph g)
        {
            // Only values 0–7 get a texture; anything else returns null, and Draw then draws
            // nothing.
            if ((int)g < 0 || (int)g >= 8) return null;
            _tex ??= new Texture2D[8];
            // A ref into the cache, so assigning the new texture below also stores it.
            ref Texture2D slot = ref _tex[(int)g];
            if (slot != null) return slot;

            slot = new Texture2D(N, N, TextureFormat.RGBA32, true)
            {
                name = "MapIcon " + g,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Trilinear,
                hideFlags = HideFlags.DontSave,
            };
            var px = new Color32[N * N];
            float soft = 1f / N * 2f;                       // two texels of edge blur
            for (int y = 0; y < N; y++)
                for (int x = 0; x < N; x++)
                {
                    // Texel centres are mapped into [-1, 1]. Unity stores row 0 at the bottom, so
                    // +y in these functions is up in the image.
                    float fx = ((x + 0.5f) / N) * 2f - 1f;  // [-1, 1], up
                    float fy = ((y + 0.5f) / N) * 2f - 1f;
                    Shape(g, fx, fy, out float body, out float detail);
                    // Outline coverage ramps across a band of width soft and is 0.5 exactly at
                    // distance Outline (0.16) outside the body.
                    float o = Mathf.Clamp01(0.5f - (body - Outline) / soft);
                    // Fill is inside the body and outside the detail, because detail is negative
                    // inside its shapes. The default detail of 1 cuts nothing.
                    float f = Mathf.Clamp01(0.5f - body / soft) * Mathf.Clamp01(0.5f + detail / soft);
                    // RGB is the shape itself, A the outline's coverage.
                    byte shade = (byte)(f * 255f);
                    px[y * N + x] = new Color32(shade, shade, shade, (byte)(o * 255f));
                }
            slot.SetPixels32(px);
            // Regenerates mipmaps and then drops the CPU-side copy, so this texture cannot be
            // written again.
            slot.Apply(true, true);
            return slot;
        }

        // Draws the glyph centred on c, optionally rotated by angle degrees.
        public static void Draw(Vector2 c, float size, MapGlyph g, Color tint, float angle = 0f)
        {
            // Skips layout and input events, which draw nothing.
            if (Event.current.type != EventType.Repaint) return;
            Texture2D t = Get(g);
            if (t == null) return;
            Color was = GUI.color;
            Matrix4x4 save = GUI.matrix;
            // Rotation works by changing GUI.matrix, which is restored after drawing.
            if (angle != 0f) UnityEngine.GUIUtility.RotateAroundPivot(angle, c);
            // Multiplies in the current GUI alpha so fades applied by the caller also reach the
            // glyph.
            GUI.color = new Color(tint.r, tint.g, tint.b, tint.a * was.a);
            GUI.DrawTexture(new Rect(c.x - size * 0.5f, c.y - size * 0.5f, size, size), t,
                            ScaleMode.StretchToFill, true);
            GUI.matrix = save;
            GUI.color = was;
        }

        // --- Signed distances, +y up, ~[-1, 1] ---

        static float Len(float x, float y) => Mathf.Sqrt(x * x + y * y);
        static float Circle(float x, float y, float cx, float cy, float r) =>
            Len(x - cx, y - cy) - r;
        static float Box(float x, float y, float cx, float cy, float hw, float hh, float r = 0f)
        {
            // Rounded box: half-extents shrink by r, then corners are rounded by r. Distance is
            // negative inside.
            float dx = Mathf.Abs(x - cx) - hw + r;
            float dy = Mathf.Abs(y - cy) - hh + r;
            return Len(Mathf.Max(dx, 0), Mathf.Max(dy, 0))
                 + Mathf.Min(Mathf.Max(dx, dy), 0f) - r;
        }
        // Polygon: exact distance, sign by the even-odd crossing count.
        // `p` is x,y pairs.
        static float Poly(float x, float y, params float[] p)
        {
            int n = p.Length / 2;
            float d = float.MaxValue, s = 1f;
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                float ax = p[i * 2], ay = p[i * 2 + 1], bx = p[j * 2], by = p[j * 2 + 1];
                float ex = bx - ax, ey = by - ay, wx = x - ax, wy = y - ay;
                // Projects onto the edge clamped to its ends; 1e-9 keeps repeated vertices from
                // dividing by zero.
                float u = Mathf.Clamp01((wx * ex + wy * ey) / (ex * ex + ey * ey + 1e-9f));
                d = Mathf.Min(d, Len(wx - ex * u, wy - ey * u));
                bool c1 = y >= ay, c2 = y < by, c3 = ex * wy > ey * wx;
                // Flips the sign each time a ray from the point crosses an edge, so an odd count
                // leaves it negative (inside).
                if ((c1 && c2 && c3) || (!c1 && !c2 && !c3)) s = -s;
            }
            return s * d;
        }
        // Segment distance at half-width r (a capsule).
        static float Seg(float x, float y, float ax, float ay, float bx, float by, float r)
        {
            float ex = x - ax, ey = y - ay, wx = bx - ax, wy = by - ay;
            float u = Mathf.Clamp01((ex * wx + ey * wy) / (wx * wx + wy * wy + 1e-9f));
            return Len(ex - wx * u, ey - wy * u) - r;
        }

        static void Shape(MapGlyph g, float x, float y, out float body, out float detail)
        {
            detail = 1f;
            switch (g)
            {
                case MapGlyph.Arrow:
                    // Arrowhead pointing up, notched at the back.
                    body = Poly(x, y, 0f, 0.82f, 0.6f, -0.66f, 0f, -0.32f, -0.6f, -0.66f);
                    break;
                case MapGlyph.Pin:
                    // Round head joined to a downward triangle, with a smaller circle as the hole.
                    body = Mathf.Min(Circle(x, y, 0f, 0.28f, 0.52f),
                                     Poly(x, y, -0.42f, 0f, 0.42f, 0f, 0f, -0.84f));
                    detail = Circle(x, y, 0f, 0.28f, 0.2f);
                    break;
                case MapGlyph.Grave:
                    // Headstone made of a box and a round top, with a cross carved as detail, then
                    // a wide base slab joined on.
                    body = Mathf.Min(Box(x, y, 0f, -0.25f, 0.5f, 0.5f), Circle(x, y, 0f, 0.22f, 0.5f));
                    detail = Mathf.Min(Box(x, y, 0f, 0.05f, 0.07f, 0.42f), Box(x, y, 0f, 0.18f, 0.27f, 0.07f));
                    body = Mathf.Min(body, Box(x, y, 0f, -0.78f, 0.72f, 0.08f));
                    break;
                case MapGlyph.Bag:
                    // Rounded box with a thin vertical slit near its left end.
                    body = Box(x, y, 0f, 0f, 0.82f, 0.42f, 0.2f);
                    detail = Box(x, y, -0.5f, 0f, 0.07f, 0.3f);
                    break;
                case MapGlyph.Warehouse:
                    // A box joined to a three-peak sawtooth roof, with a door cut at the bottom.
                    body = Mathf.Min(Box(x, y, 0f, -0.32f, 0.8f, 0.46f),
                                     Poly(x, y, -0.8f, 0.14f, -0.8f, 0.5f, -0.27f, 0.14f,
                                                -0.27f, 0.5f, 0.27f, 0.14f, 0.27f, 0.5f, 0.8f, 0.14f));
                    detail = Box(x, y, 0f, -0.52f, 0.22f, 0.26f);
                    break;
                case MapGlyph.Ruin:
                    body = Poly(x, y, -0.8f, -0.7f, 0.8f, -0.7f, 0.8f, 0.1f,
                                0.45f, 0.45f, 0.3f, 0f, 0f, 0.6f, -0.3f, 0.15f, -0.8f, 0.4f);
                    // Jagged broken-wall outline, with an opening whose half-width reuses Outline.
                    detail = Box(x, y, -0.3f, -0.35f, Outline, 0.2f);
                    break;
                case MapGlyph.Museum:
                    body = Mathf.Min(Poly(x, y, -0.85f, 0.28f, 0f, 0.8f, 0.85f, 0.28f),
                                     Box(x, y, 0f, -0.3f, 0.75f, 0.5f));
                    detail = Mathf.Min(Box(x, y, -0.4f, -0.3f, 0.08f, 0.34f),
                              Mathf.Min(Box(x, y, 0f, -0.3f, 0.08f, 0.34f),
                                        Box(x, y, 0.4f, -0.3f, 0.08f, 0.34f)));
                    break;
                default:
                    // Glyph values in range without their own case fall back to a plain disc.
                    body = Circle(x, y, 0f, 0f, 0.62f);
                    break;
            }
        }
    }
}
