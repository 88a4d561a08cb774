/*
 * Builds white, alpha-only icon textures from signed-distance functions and draws them tinted in
 * IMGUI. Get validates the icon, checks a lazily allocated per-icon cache and, on a miss, samples
 * Distance at every pixel centre of a 128×128 grid, turning each distance into a one-pixel
 * anti-aliased alpha ramp and generating mipmaps. Distance picks a shape per icon and combines the
 * stroke primitives with Min (union) and Max with a negated term (cut-out). Icon space runs from
 * -1 to 1 on both axes with +y up, because Texture2D rows start at the bottom. Draw fetches
 * through Get and tints via GUI.color, so all icon colour comes from the caller.
 */
using UnityEngine;

namespace GaldaLix.Client
{
    /// <summary>
    /// Procedurally rasterizes the icon set the HUD draws for its buttons — built once per icon,
    /// lazily. Signed-distance rasterized at 128px with anti-aliasing built into the edge and
    /// mipmapped, so every icon scales freely at any DPI/`u` with no per-size asset.
    /// </summary>
    public static class HudIcons
    {
        /// <summary>
        /// Texture side in pixels; also sets the pixel-to-distance ratio in Get.
        /// </summary>
        const int N = 128;
        /// <summary>
        /// Stroke width in icon units: 0.125 of the 2-unit span is 8 px at N = 128.
        /// </summary>
        const float Wd = 0.125f;
        /// <summary>
        /// Cache indexed by the HudIcon value; allocated on first Get and filled one icon at a
        /// time.
        /// </summary>
        static Texture2D[] _tex;

        /// <summary>
        /// Returns null for None, _Count or anything outside that range; otherwise the cached
        /// texture, built on first request.
        /// </summary>
        public static Texture2D Get(HudIcon icon)
        {
            if (icon <= HudIcon.None || icon >= HudIcon._Count) return null;
            if (_tex == null) _tex = new Texture2D[(int)HudIcon._Count];
            var t = _tex[(int)icon];
            // Unity's bool conversion also treats a destroyed texture as missing, so it is rebuilt
            // instead of returned.
            if (t) return t;
            t = new Texture2D(N, N, TextureFormat.RGBA32, true) { name = "HudIcon " + icon, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear, anisoLevel = 0, hideFlags = HideFlags.DontSave };
            var px = new Color32[N * N];
            // One pixel covers 2/N = 1/64 icon units, so multiplying a distance by N/2 gives it in
            // pixels.
            float aa = N / 2f;
            for (int y = 0; y < N; y++)
            for (int x = 0; x < N; x++)
            {
                // Maps each pixel centre into [-1, 1]: pixel 0 lands at -0.9921875, pixel 127 at
                // +0.9921875.
                float fx = (x + 0.5f) / N * 2f - 1f, fy = (y + 0.5f) / N * 2f - 1f;
                float e = Distance(icon, fx, fy);
                // Alpha is 0.5 on the shape edge and ramps over one pixel: e = -0.5/64 gives 1, e
                // = +0.5/64 gives 0.
                float a = Mathf.Clamp01(0.5f - e * aa);
                // Colour stays white so GUI.color alone tints the icon; only alpha carries the
                // shape.
                px[y * N + x] = new Color32(255, 255, 255, (byte)(a * 255));
            }
            t.SetPixels32(px);
            // Builds the mip chain from the full-size pixels, then drops the CPU copy, so the
            // texture can't be read or rewritten afterwards.
            t.Apply(true, true);
            _tex[(int)icon] = t;
            return t;
        }

        /// <summary>Draws <paramref name="icon"/> into HUD space <paramref name="r"/> — only draws during a Repaint pass.</summary>
        public static void Draw(Rect r, HudIcon icon, Color color, float shadow = 0.5f)
        {
            // Layout and input passes draw nothing; only a Repaint event puts pixels on screen.
            if (Event.current.type != EventType.Repaint) return;
            var t = Get(icon);
            if (!t) return;
            var prev = GUI.color;
            // Shadow offset grows with the rect but is at least one pixel: a 64-px rect gives
            // 2.24, shifted 1.344 right and 2.24 down.
            float so = Mathf.Max(1f, r.width * 0.035f);
            // Shadow alpha multiplies the shadow strength, the tint's alpha and the incoming GUI
            // alpha, so fading a whole HUD fades shadows too.
            if (shadow > 0f) { GUI.color = new Color(0, 0, 0, shadow * color.a * prev.a); GUI.DrawTexture(new Rect(r.x + so * 0.6f, r.y + so, r.width, r.height), t, ScaleMode.ScaleToFit, true); }
            GUI.color = new Color(color.r, color.g, color.b, color.a * prev.a);
            GUI.DrawTexture(r, t, ScaleMode.ScaleToFit, true);
            // Restores the caller's GUI.color so later IMGUI drawing isn't tinted.
            GUI.color = prev;
        }

        // ---------- stroke primitives (all return a signed distance: negative = inside the ink) ----------

        static float S(float d) => d - Wd * 0.5f;

        /// <summary>
        /// Distance from (x, y) to segment a–b; the projection is clamped to the segment's ends,
        /// and the 1e-9 term makes a zero-length segment measure to point a.
        /// </summary>
        static float Seg(float x, float y, float ax, float ay, float bx, float by)
        {
            float pax = x - ax, pay = y - ay, bax = bx - ax, bay = by - ay;
            float t = Mathf.Clamp01((pax * bax + pay * bay) / (bax * bax + bay * bay + 1e-9f));
            float dx = pax - bax * t, dy = pay - bay * t;
            return Mathf.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Seg turned into a stroke of width Wd with round caps.
        /// </summary>
        static float Line(float x, float y, float ax, float ay, float bx, float by) => S(Seg(x, y, ax, ay, bx, by));

        /// <summary>
        /// Open polyline through consecutive (x, y) pairs; a closed outline must repeat its first
        /// point, and fewer than four values leave d at 1e9, so nothing is inked.
        /// </summary>
        static float Poly(float x, float y, params float[] p)
        {
            float d = 1e9f;
            for (int i = 0; i + 3 < p.Length; i += 2) d = Mathf.Min(d, Seg(x, y, p[i], p[i + 1], p[i + 2], p[i + 3]));
            return S(d);
        }

        static float Len(float x, float y) => Mathf.Sqrt(x * x + y * y);

        /// <summary>
        /// Outline circle: distance to the circle of radius r, stroked.
        /// </summary>
        static float Ring(float x, float y, float cx, float cy, float r) => S(Mathf.Abs(Len(x - cx, y - cy) - r));

        /// <summary>
        /// Filled disc, not stroked: negative inside radius r.
        /// </summary>
        static float Dot(float x, float y, float cx, float cy, float r) => Len(x - cx, y - cy) - r;

        // Arc with rounded ends, sweeping from a0 to a1 degrees.
        static float Arc(float x, float y, float cx, float cy, float r, float a0, float a1)
        {
            // Angles here are in degrees and count counter-clockwise in y-up icon space.
            float dx = x - cx, dy = y - cy;
            float deg = Mathf.Atan2(dy, dx) * Mathf.Rad2Deg;
            // Sweep length wrapped into [0, 360); for 110→400 the span is 290.
            float span = Mathf.Repeat(a1 - a0, 360f);
            // Equal start and end angles mean a full circle, not an empty arc.
            if (span == 0f) span = 360f;
            // Inside the angular wedge the stroke is the ring distance.
            if (Mathf.Repeat(deg - a0, 360f) <= span) return S(Mathf.Abs(Len(dx, dy) - r));
            // Outside the wedge the distance is to the nearer endpoint, which rounds both ends.
            float sx = cx + r * Mathf.Cos(a0 * Mathf.Deg2Rad), sy = cy + r * Mathf.Sin(a0 * Mathf.Deg2Rad);
            float ex = cx + r * Mathf.Cos(a1 * Mathf.Deg2Rad), ey = cy + r * Mathf.Sin(a1 * Mathf.Deg2Rad);
            return S(Mathf.Min(Len(x - sx, y - sy), Len(x - ex, y - ey)));
        }

        /// <summary>
        /// Two strokes of length size running back from the tip at 45 degrees either side of the
        /// reversed direction (dx, dy); the direction is normalized first.
        /// </summary>
        static float Head(float x, float y, float tx, float ty, float dx, float dy, float size = 0.30f)
        {
            float l = Len(dx, dy);
            dx /= l; dy /= l;
            const float s = 0.7071f;
            float b1x = -dx * s - dy * s, b1y = -dy * s + dx * s, b2x = -dx * s + dy * s, b2y = -dy * s - dx * s;
            return Mathf.Min(Line(x, y, tx, ty, tx + b1x * size, ty + b1y * size), Line(x, y, tx, ty, tx + b2x * size, ty + b2y * size));
        }

        // An arc with an arrowhead at its a1 end, pointing along the direction of travel.
        static float ArcArrow(float x, float y, float cx, float cy, float r, float a0, float a1, bool ccw)
        {
            // Tip point on the circle at angle a1.
            float t = a1 * Mathf.Deg2Rad;
            float cx1 = cx + r * Mathf.Cos(t), cy1 = cy + r * Mathf.Sin(t);
            // Tangent at a1: the direction of increasing angle when ccw, the reverse otherwise.
            float nx = ccw ? -Mathf.Sin(t) : Mathf.Sin(t), ny = ccw ? Mathf.Cos(t) : -Mathf.Cos(t);
            // A clockwise arc is drawn as the counter-clockwise sweep from a1 to a0, which covers
            // the same points; the head sits 0.04 past the arc end along the tangent.
            return Mathf.Min(ccw ? Arc(x, y, cx, cy, r, a0, a1) : Arc(x, y, cx, cy, r, a1, a0), Head(x, y, cx1 + nx * 0.04f, cy1 + ny * 0.04f, nx, ny));
        }

        /// <summary>
        /// Rounded-rectangle outline: half extents hw × hh, corner radius r; the absolute value
        /// turns the filled box's signed distance into a stroke.
        /// </summary>
        static float BoxOutline(float x, float y, float cx, float cy, float hw, float hh, float r)
        {
            float dx = Mathf.Abs(x - cx) - hw + r, dy = Mathf.Abs(y - cy) - hh + r;
            return S(Mathf.Abs(Len(Mathf.Max(dx, 0), Mathf.Max(dy, 0)) + Mathf.Min(Mathf.Max(dx, dy), 0) - r));
        }

        /// <summary>
        /// Shaft from a to b with a head at b pointing away from a.
        /// </summary>
        static float Arrow(float x, float y, float ax, float ay, float bx, float by, float head = 0.34f)
            => Mathf.Min(Line(x, y, ax, ay, bx, by), Head(x, y, bx, by, bx - ax, by - ay, head));

        /// <summary>
        /// Filled triangle pointing along the unit vector (dx, dy).
        /// </summary>
        static float Tri(float x, float y, float dx, float dy)
        {
            const float px = 0.62f, hwid = 0.5f, back = -0.32f;
            // Rotates the point so nny runs along (dx, dy) and nnx across it; for (1, 0), nny = x
            // and nnx = -y.
            float nnx = x * dy - y * dx, nny = x * dx + y * dy;
            // The slanted edges meet at 0.5 along the direction and reach half-width 0.62 at the
            // base, which sits at -0.32; subtracting 0.06 grows the triangle and rounds its
            // corners.
            return Mathf.Max((Mathf.Abs(nnx) * (hwid - back) + (nny - hwid) * px) / Mathf.Sqrt((hwid - back) * (hwid - back) + px * px), back - nny) - 0.06f;
        }

        static float Mic(float x, float y)
        {
            // Capsule outline from y 0.18 to 0.5 with radius 0.26.
            float cap = S(Mathf.Abs(Seg(x, y, 0, 0.18f, 0, 0.5f) - 0.26f));
            // Span wraps to 150 degrees, so the sweep runs 195→345 across the bottom, cupping the
            // capsule.
            float bow = Arc(x, y, 0, 0.22f, 0.5f, 195f, -15f);
            float stem = Line(x, y, 0, -0.29f, 0, -0.66f);
            float bar = Line(x, y, -0.3f, -0.68f, 0.3f, -0.68f);
            return Mathf.Min(Mathf.Min(cap, bow), Mathf.Min(stem, bar));
        }

        /// <summary>
        /// Each case returns a signed distance in icon space; Min unions parts and Max with a
        /// negated term cuts a gap.
        /// </summary>
        static float Distance(HudIcon icon, float x, float y)
        {
            switch (icon)
            {
                case HudIcon.Fire:
                    // Outlined circle with a centre dot and four ticks from 0.62 to 0.92 on the
                    // axes.
                    return Mathf.Min(Mathf.Min(Mathf.Min(Ring(x, y, 0, 0, 0.50f), Dot(x, y, 0, 0, 0.13f)), Mathf.Min(Line(x, y, 0, 0.62f, 0, 0.92f), Line(x, y, 0, -0.62f, 0, -0.92f))), Mathf.Min(Line(x, y, 0.62f, 0, 0.92f, 0), Line(x, y, -0.62f, 0, -0.92f, 0)));
                case HudIcon.Strike:
                {
                    float d = Ring(x, y, 0, 0, 0.20f);
                    for (int i = 0; i < 8; i++)
                    {
                        float a = i * 45f * Mathf.Deg2Rad;
                        // Even rays reach 0.9 and odd rays 0.7, giving alternating long and short
                        // spikes.
                        float inner = 0.45f, outer = i % 2 == 0 ? 0.9f : 0.7f;
                        d = Mathf.Min(d, Line(x, y, Mathf.Cos(a) * inner, Mathf.Sin(a) * inner, Mathf.Cos(a) * outer, Mathf.Sin(a) * outer));
                    }
                    return d;
                }
                case HudIcon.Aim:
                    return Mathf.Min(Mathf.Min(Mathf.Min(Ring(x, y, 0, 0, 0.66f), Mathf.Min(Line(x, y, 0, 0.22f, 0, 0.9f), Line(x, y, 0, -0.22f, 0, -0.9f))), Mathf.Min(Line(x, y, 0.22f, 0, 0.9f, 0), Line(x, y, -0.22f, 0, -0.9f, 0))), Dot(x, y, 0, 0, 0.07f));
                case HudIcon.Reload:
                    // Span 290 degrees from 110; the head lands at 400, i.e. 40 degrees.
                    return ArcArrow(x, y, 0, 0, 0.62f, 110f, 400f, true);
                case HudIcon.Flip:
                    return Mathf.Min(ArcArrow(x, y, 0, 0, 0.62f, 20f, 150f, true), ArcArrow(x, y, 0, 0, 0.62f, 200f, 330f, true));
                case HudIcon.Jump:
                    // Jump and Crouch share the ground line at y = -0.7 and differ only in arrow
                    // direction.
                    return Mathf.Min(Arrow(x, y, 0, -0.30f, 0, 0.72f, 0.38f), Line(x, y, -0.62f, -0.7f, 0.62f, -0.7f));
                case HudIcon.Crouch:
                    return Mathf.Min(Arrow(x, y, 0, 0.72f, 0, -0.28f, 0.38f), Line(x, y, -0.62f, -0.7f, 0.62f, -0.7f));
                case HudIcon.Sprint:
                    return Mathf.Min(Poly(x, y, -0.62f, 0.52f, -0.12f, 0, -0.62f, -0.52f), Poly(x, y, 0.06f, 0.52f, 0.56f, 0, 0.06f, -0.52f));
                case HudIcon.Use:
                {
                    // Ticks at 45, 135, 225 and 315 degrees run outside the 0.44 ring.
                    float d = Mathf.Min(Dot(x, y, 0, 0, 0.16f), Ring(x, y, 0, 0, 0.44f));
                    for (int i = 0; i < 4; i++)
                    {
                        float a = (45f + i * 90f) * Mathf.Deg2Rad;
                        d = Mathf.Min(d, Line(x, y, Mathf.Cos(a) * 0.66f, Mathf.Sin(a) * 0.66f, Mathf.Cos(a) * 0.90f, Mathf.Sin(a) * 0.90f));
                    }
                    return d;
                }
                case HudIcon.Bag:
                {
                    // A rounded satchel body, a strap arc, and a little front clasp.
                    float body = BoxOutline(x, y, 0, -0.14f, 0.56f, 0.62f, 0.22f);
                    // Upper half circle only: 0 to 180 degrees sweeps over the top.
                    float strap = Arc(x, y, 0, 0.48f, 0.22f, 0f, 180f);
                    float clasp = BoxOutline(x, y, 0, -0.42f, 0.30f, 0.20f, 0.08f);
                    return Mathf.Min(body, Mathf.Min(strap, clasp));
                }
                case HudIcon.Map:
                    // The outline polyline repeats its first point to close; the two lines are the
                    // folds.
                    return Mathf.Min(Poly(x, y, -0.80f, 0.55f, -0.27f, 0.75f, 0.27f, 0.55f, 0.80f, 0.75f, 0.80f, -0.55f, 0.27f, -0.75f, -0.27f, -0.55f, -0.80f, -0.75f, -0.80f, 0.55f), Mathf.Min(Line(x, y, -0.27f, 0.75f, -0.27f, -0.55f), Line(x, y, 0.27f, 0.55f, 0.27f, -0.75f)));
                case HudIcon.Build:
                {
                    float roof = Poly(x, y, -0.82f, -0.02f, 0, 0.74f, 0.82f, -0.02f);
                    // Walls stop at y = 0.2, under the roof, and leave the top open.
                    float wall = Poly(x, y, -0.56f, 0.2f, -0.56f, -0.74f, 0.56f, -0.74f, 0.56f, 0.2f);
                    float door = Poly(x, y, -0.16f, -0.74f, -0.16f, -0.3f, 0.16f, -0.3f, 0.16f, -0.74f);
                    return Mathf.Min(roof, Mathf.Min(wall, door));
                }
                case HudIcon.Place:
                    // A downward arrow into an open-top tray.
                    return Mathf.Min(Arrow(x, y, 0, 0.8f, 0, -0.22f, 0.34f), Poly(x, y, -0.7f, -0.28f, -0.7f, -0.74f, 0.7f, -0.74f, 0.7f, -0.28f));
                case HudIcon.Repair:
                {
                    // Wrench — a diagonal handle with a jaw, rotated 45 degrees, at its tip.
                    float handle = Line(x, y, -0.66f, -0.66f, 0.18f, 0.18f);
                    // Point rotated about (0.30, 0.30) so rx runs along the handle's diagonal and
                    // ry across it.
                    float rx = (x - 0.30f) * 0.7071f + (y - 0.30f) * 0.7071f, ry = -(x - 0.30f) * 0.7071f + (y - 0.30f) * 0.7071f;
                    // Passing ry as the x coordinate puts the long 0.48 extent across the handle.
                    float jaw = BoxOutline(ry, rx, 0, 0, 0.48f, 0.16f, 0.06f);
                    return Mathf.Min(handle, jaw);
                }
                case HudIcon.Cancel:
                    return Mathf.Min(Line(x, y, -0.55f, -0.55f, 0.55f, 0.55f), Line(x, y, -0.55f, 0.55f, 0.55f, -0.55f));
                case HudIcon.Check:
                    return Poly(x, y, -0.62f, 0.02f, -0.18f, -0.44f, 0.66f, 0.46f);
                case HudIcon.Chat:
                {
                    // The bubble's bottom edge sits at 0.14 - 0.52 = -0.38.
                    float bubble = BoxOutline(x, y, 0, 0.14f, 0.78f, 0.52f, 0.26f);
                    float tail = Poly(x, y, -0.4f, -0.38f, -0.56f, -0.78f, -0.06f, -0.38f);
                    float dots = Mathf.Min(Dot(x, y, -0.36f, 0.14f, 0.085f), Mathf.Min(Dot(x, y, 0, 0.14f, 0.085f), Dot(x, y, 0.36f, 0.14f, 0.085f)));
                    // The cut box spans x -0.40 to -0.06 at y = -0.38, opening the bubble's bottom
                    // edge exactly where the tail's endpoints meet it.
                    return Mathf.Min(Mathf.Max(bubble, -Mathf.Max(Mathf.Abs(x + 0.23f) - 0.17f, Mathf.Abs(y + 0.38f) - 0.05f)), Mathf.Min(tail, dots));
                }
                case HudIcon.Mic:
                    return Mic(x, y);
                case HudIcon.MicOff:
                {
                    // Raw centreline distance, used both to carve and to draw the slash.
                    float slash = Seg(x, y, -0.72f, 0.78f, 0.72f, -0.78f);
                    // Removes the mic within 0.2125 of the slash, then inks a 0.0625 half-width
                    // slash, leaving a 0.15 gap on each side.
                    return Mathf.Min(Mathf.Max(Mic(x, y), -(slash - Wd * 1.7f)), S(slash));
                }
                case HudIcon.Channel:
                    // Centre dot with two nested pairs of arcs opening left and right.
                    return Mathf.Min(Mathf.Min(Dot(x, y, 0, 0, 0.13f), Mathf.Min(Arc(x, y, 0, 0, 0.42f, -45f, 45f), Arc(x, y, 0, 0, 0.42f, 135f, 225f))), Mathf.Min(Arc(x, y, 0, 0, 0.74f, -42f, 42f), Arc(x, y, 0, 0, 0.74f, 138f, 222f)));
                case HudIcon.Enter:
                    // Bracket opens to the left; the arrow enters it and stops at x = 0.36.
                    return Mathf.Min(Poly(x, y, 0.1f, 0.8f, 0.76f, 0.8f, 0.76f, -0.8f, 0.1f, -0.8f), Arrow(x, y, -0.82f, 0, 0.36f, 0));
                case HudIcon.Exit:
                    // Mirrored bracket on the left, with the arrow leaving it to the right.
                    return Mathf.Min(Poly(x, y, -0.1f, 0.8f, -0.76f, 0.8f, -0.76f, -0.8f, -0.1f, -0.8f), Arrow(x, y, -0.34f, 0, 0.84f, 0));
                case HudIcon.Drift:
                    // Clockwise: drawn as Arc 380→200, a 180-degree span from 20 degrees, with the
                    // head at 20 degrees; the two dashes sit below.
                    return Mathf.Min(ArcArrow(x, y, 0.05f, 0.05f, 0.55f, 200f, 380f, false), Mathf.Min(Line(x, y, -0.72f, -0.72f, -0.32f, -0.72f), Line(x, y, -0.1f, -0.72f, 0.30f, -0.72f)));
                case HudIcon.Horn:
                {
                    // Closed outline: the last pair repeats the first.
                    float speaker = Poly(x, y, -0.76f, 0.24f, -0.42f, 0.24f, 0.04f, 0.6f, 0.04f, -0.6f, -0.42f, -0.24f, -0.76f, -0.24f, -0.76f, 0.24f);
                    float w1 = Arc(x, y, 0.06f, 0, 0.36f, -42f, 42f), w2 = Arc(x, y, 0.06f, 0, 0.66f, -42f, 42f);
                    return Mathf.Min(speaker, Mathf.Min(w1, w2));
                }
                // Triangles are filled rather than stroked.
                case HudIcon.Up: return Tri(x, y, 0, 1);
                case HudIcon.Down: return Tri(x, y, 0, -1);
                case HudIcon.Left: return Tri(x, y, -1, 0);
                case HudIcon.Right: return Tri(x, y, 1, 0);
                case HudIcon.YawLeft:
                    // Span 220 degrees around the top; the head ends at 200 degrees.
                    return ArcArrow(x, y, 0, -0.05f, 0.6f, -20f, 200f, true);
                case HudIcon.YawRight:
                    // Negating x mirrors YawLeft, flipping its turning direction.
                    return ArcArrow(-x, y, 0, -0.05f, 0.6f, -20f, 200f, true);
                case HudIcon.Menu:
                    return Mathf.Min(Line(x, y, -0.62f, 0.46f, 0.62f, 0.46f), Mathf.Min(Line(x, y, -0.62f, 0, 0.62f, 0), Line(x, y, -0.62f, -0.46f, 0.62f, -0.46f)));
                case HudIcon.Gas:
                {
                    // A tank arc with a nozzle line and a dot at its centre.
                    float tank = Arc(x, y, 0, -0.1f, 0.7f, -25f, 205f);
                    // Line from the centre out to the upper right.
                    float spray = Line(x, y, 0f, -0.1f, 0.4f, 0.32f);
                    float nozzle = Dot(x, y, 0f, -0.1f, 0.12f);
                    return Mathf.Min(Mathf.Min(tank, spray), nozzle);
                }
                case HudIcon.Brake:
                {
                    // Arcs at 132–228 and -48–48 flank the wheel left and right.
                    float wheel = Ring(x, y, 0, 0, 0.42f), caliper = Arc(x, y, 0, 0, 0.74f, 132f, 228f), arrow = Arc(x, y, 0, 0, 0.74f, -48f, 48f);
                    return Mathf.Min(wheel, Mathf.Min(caliper, arrow));
                }
                case HudIcon.Handbrake:
                {
                    // A wheel with its side arcs (the same skeleton as Brake) plus a P inside.
                    float wheel = Ring(x, y, 0, 0, 0.48f), caliper = Arc(x, y, 0, 0, 0.78f, 132f, 228f), arrow = Arc(x, y, 0, 0, 0.78f, -48f, 48f);
                    // The P: a stem at x = -0.14 and a right-half bowl reaching from y -0.04 to
                    // 0.30.
                    float h = Mathf.Min(Line(x, y, -0.14f, -0.32f, -0.14f, 0.30f), Arc(x, y, -0.02f, 0.13f, 0.17f, -90f, 90f));
                    // Horizontal strokes join the stem to the bowl's top and bottom.
                    h = Mathf.Min(h, Mathf.Min(Line(x, y, -0.14f, 0.30f, -0.02f, 0.30f), Line(x, y, -0.14f, -0.04f, -0.02f, -0.04f)));
                    return Mathf.Min(Mathf.Min(wheel, h), Mathf.Min(caliper, arrow));
                }
                case HudIcon.View:
                    // Each lid is an arc of radius 1 centred 0.62 off the axis, so the lids reach
                    // y = ±0.38; the ring and dot form the iris and pupil.
                    return Mathf.Min(Mathf.Min(Arc(x, y, 0, -0.62f, 1f, 38f, 142f), Arc(x, y, 0, 0.62f, 1f, 218f, 322f)), Mathf.Min(Ring(x, y, 0, 0, 0.24f), Dot(x, y, 0, 0, 0.07f)));
                case HudIcon.Demolish:
                {
                    // Lid line with a small handle above it.
                    float lid = Line(x, y, -0.66f, 0.48f, 0.66f, 0.48f), handle = Poly(x, y, -0.2f, 0.5f, -0.2f, 0.7f, 0.2f, 0.7f, 0.2f, 0.5f);
                    // Open-topped can tapering from half-width 0.5 to 0.4.
                    float can = Poly(x, y, -0.5f, 0.48f, -0.4f, -0.76f, 0.4f, -0.76f, 0.5f, 0.48f);
                    float ribs = Mathf.Min(Line(x, y, -0.15f, 0.22f, -0.13f, -0.50f), Line(x, y, 0.15f, 0.22f, 0.13f, -0.50f));
                    return Mathf.Min(Mathf.Min(lid, handle), Mathf.Min(can, ribs));
                }
                case HudIcon.Lock:
                {
                    // Shackle is the upper half circle plus two short legs from 0.30 down to 0.18
                    // toward the body.
                    float body = BoxOutline(x, y, 0, -0.28f, 0.56f, 0.46f, 0.12f), shackle = Mathf.Min(Arc(x, y, 0, 0.30f, 0.32f, 0f, 180f), Mathf.Min(Line(x, y, -0.32f, 0.30f, -0.32f, 0.18f), Line(x, y, 0.32f, 0.30f, 0.32f, 0.18f)));
                    // Keyhole dot inside the body.
                    return Mathf.Min(Mathf.Min(body, shackle), Dot(x, y, 0, -0.26f, 0.11f));
                }
                case HudIcon.Push:
                    // An arrow driving toward a vertical bar.
                    return Mathf.Min(Arrow(x, y, -0.84f, 0, 0.30f, 0), Mathf.Min(Line(x, y, 0.66f, 0.78f, 0.66f, -0.78f), Line(x, y, 0.66f, 0.78f, 0.66f, -0.78f)));
                // Latch outline reused below.
                case HudIcon.Crate:
                {
                    // A box with a lid line and a small latch cut into it.
                    float body = BoxOutline(x, y, 0, -0.12f, 0.72f, 0.58f, 0.08f), lid = Line(x, y, -0.72f, 0.18f, 0.72f, 0.18f), pop = BoxOutline(x, y, 0, 0.12f, 0.16f, 0.14f, 0.05f);
                    // Adding Wd/2 undoes S, so the negated term removes body and lid ink within
                    // 0.09 of the latch outline before the latch is drawn.
                    return Mathf.Min(Mathf.Max(Mathf.Min(body, lid), -(BoxOutline(x, y, 0, 0.12f, 0.16f, 0.14f, 0.05f) + Wd * 0.5f - 0.09f)), pop);
                }
                case HudIcon.Settings:
                {
                    // cos(8θ) gives eight teeth; clamp and SmoothStep flatten them, so tooth is 1
                    // where cos ≥ 0.273 and 0 where cos ≤ -0.18.
                    float pr = Mathf.Atan2(y, x), pk = Len(x, y), tooth = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(Mathf.Cos(pr * 8f) * 2.2f + 0.4f));
                    // Radius swings between 0.6 and 0.77; scaling by 0.85 widens the stroke to
                    // about 0.0735 half-width.
                    return Mathf.Min(S(Mathf.Abs(pk - (0.6f + 0.17f * tooth)) * 0.85f), Ring(x, y, 0, 0, 0.24f));
                }
                case HudIcon.Move:
                    // Four arrows from the centre to ±0.84 on each axis.
                    return Mathf.Min(Mathf.Min(Arrow(x, y, 0, 0, 0, 0.84f, 0.26f), Arrow(x, y, 0, 0, 0, -0.84f, 0.26f)), Mathf.Min(Arrow(x, y, 0, 0, 0.84f, 0, 0.26f), Arrow(x, y, 0, 0, -0.84f, 0, 0.26f)));
                case HudIcon.Reset:
                    // Span 270 degrees from 120; the mirror on x makes it turn clockwise.
                    return ArcArrow(-x, y, 0, 0, 0.62f, 120f, 390f, true);
                case HudIcon.Melee:
                {
                    // A hammer: a handle and a head across its top.
                    float handle = Line(x, y, -0.5f, -0.78f, 0.22f, 0.22f);
                    // Point rotated about (0.3, 0.3) so rx runs along the (1, -1) diagonal, across
                    // the handle.
                    float rx = (x - 0.3f) * 0.7071f - (y - 0.3f) * 0.7071f, ry = (x - 0.3f) * 0.7071f + (y - 0.3f) * 0.7071f;
                    return Mathf.Min(handle, BoxOutline(rx, ry, 0, 0, 0.5f, 0.2f, 0.06f));
                }
                case HudIcon.Destroy:
                    // The build house, struck through: leave build mode.
                    return Mathf.Min(Distance(HudIcon.Build, x * 1.15f, y * 1.15f), Line(x, y, -0.8f, 0.8f, 0.8f, -0.8f));
                case HudIcon.Ladder:
                {
                    float rails = Mathf.Min(Line(x, y, -0.42f, -0.86f, -0.42f, 0.86f), Line(x, y, 0.42f, -0.86f, 0.42f, 0.86f));
                    // Rungs at y = -0.6, -0.2, 0.2 and 0.6.
                    for (int i = 0; i < 4; i++) rails = Mathf.Min(rails, Line(x, y, -0.42f, -0.6f + i * 0.4f, 0.42f, -0.6f + i * 0.4f));
                    return rails;
                }
                case HudIcon.Tap:
                    return Mathf.Min(Dot(x, y, 0, 0, 0.2f), Ring(x, y, 0, 0, 0.56f));
                case HudIcon.RotateLeft:
                    // Arc over the top from 20 to 160 degrees, centred below the middle.
                    return ArcArrow(x, y, 0, -0.2f, 0.66f, 20f, 160f, true);
                case HudIcon.RotateRight:
                    // Mirror of RotateLeft.
                    return ArcArrow(-x, y, 0, -0.2f, 0.66f, 20f, 160f, true);
            }
            // Any icon without a case is outside every shape, so its texture comes out fully
            // transparent.
            return 1f;
        }
    }
}
