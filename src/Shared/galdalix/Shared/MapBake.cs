/*
 * Render works in two passes: it first walks the height grid and stores a lit ground colour and a
 * pond index for each grid point, then walks the size by size output and maps each pixel onto the
 * 800 m world, sampling those arrays to pick water or land. DrawRuin and DrawMonument then stamp
 * footprints into the same buffer, so later stamps cover earlier ones. Rect and DrawRuin share
 * ToPx to turn world metres into pixel indices. Put clamps each channel and writes the four bytes
 * with opaque alpha.
 */
using System;
using System.Collections.Generic;

namespace GaldaLix.Shared
{
    /// <summary>
    /// The overview map, drawn on the CPU as RGBA bytes. Painted ground layers are blended per grid
    /// point and lit by one fixed sun. Water comes from the ponds and the sea, and contour lines
    /// are drawn over dry land. Ruins and monuments go on top. The same inputs always give the same
    /// picture, so every peer draws the same map.
    /// </summary>
    public static class MapBake
    {
        /// <summary>
        /// Returns size*size*4 bytes in rows of size pixels, where row pz runs along x. The grid
        /// needs at least two points per side, because the second pass reads the points at x0+1 and
        /// z0+1.
        /// </summary>
        public static byte[] Render(HeightField f, Layers g, IList<MonumentLayout> monuments, int size)
        {
            int res = f.Resolution;
            var cells = new C3[res * res];
            var pondAt = new sbyte[res * res];
            for (int gz = 0; gz < res; gz++)
                for (int gx = 0; gx < res; gx++)
                {
                    int k = gz * res + gx;
                    float wh = f.AtGrid(gx, gz);
                    var b = Grass;
                    // Painted layers are used only when present and at the heightfield's own
                    // resolution; otherwise every point starts as plain Grass.
                    if (g.Forest != null && g.Res == res)
                    {
                        float we = g.Forest[k], sa = g.Sand[k], da = g.Damp[k], ro = g.Rock[k], di = g.Dirt[k];
                        // Grass takes whatever weight the layers leave. When the layers sum past
                        // one, dividing by s rescales them: forest 0.6 and sand 0.6 give rest 0
                        // and s 1.2, so each ends at half. The floor keeps the divide finite.
                        float rest = Math.Max(0f, 1f - we - sa - da - ro - di), s = Math.Max(0.0001f, rest + we + sa + da + ro + di);
                        b = new C3((Grass.R * rest + Forest.R * we + Sand.R * sa + Damp.R * da + Rock.R * ro + Dirt.R * di) / s,
                                   (Grass.G * rest + Forest.G * we + Sand.G * sa + Damp.G * da + Rock.G * ro + Dirt.G * di) / s,
                                   (Grass.B * rest + Forest.B * we + Sand.B * sa + Damp.B * da + Rock.B * ro + Dirt.B * di) / s);
                    }
                    // Altitude lightens it slightly up top (dry rock reads paler) before relief.
                    float alt = Clamp01(wh / 70f);
                    // At 0 m alt is 0 and from 70 m up it is 1, so colour moves at most 28% toward
                    // the pale tone; 35 m gives 14%.
                    b = C3.Lerp(b, new C3(0.82f, 0.80f, 0.72f), alt * 0.28f);
                    // A central difference over two grid steps, divided by 4, twice the 2 m
                    // spacing the second pass assumes, so dx is rise per metre. At the border one
                    // neighbour clamps to the point itself, which halves the measured slope there.
                    float dx = (f.AtGrid(Math.Min(gx + 1, res - 1), gz) - f.AtGrid(Math.Max(gx - 1, 0), gz)) / 4f;
                    float dz = (f.AtGrid(gx, Math.Min(gz + 1, res - 1)) - f.AtGrid(gx, Math.Max(gz - 1, 0))) / 4f;
                    // len is the length of the surface normal (-dx, 1, -dz). The sun direction
                    // below is (-0.5, 0.7071, 0.5), which is already unit length.
                    float len = (float)Math.Sqrt(dx * dx + 1f + dz * dz);
                    // Ambient plus N·L from one fixed sun.
                    float sun = (-dx * -0.5f + 0.7071f - dz * 0.5f) / len;
                    // Flat ground gives sun 0.7071 and shade about 0.98. Slopes facing away can
                    // push shade below zero, and Put clamps that to black.
                    float shade = 0.5f + 0.68f * sun;
                    cells[k] = new C3(b.R * shade, b.G * shade, b.B * shade);
                    pondAt[k] = (sbyte)FreshWater.PondAt(f.Ponds, HeightField.GridToWorld(gx), HeightField.GridToWorld(gz), 0f);
                }
            var px = new byte[size * size * 4];
            // texel is world metres per output pixel. At size 400 it is 2 m, one pixel per grid
            // cell.
            float texel = 800f / size, cellMetres = 2f;
            for (int pz = 0; pz < size; pz++)
            {
                // The -400 and +400 cancel: the pixel centre in world metres is shifted back to
                // the grid origin and divided into grid units. With size 400 and pz 10, vz is
                // 10.5, so z0 is 10 and tz is 0.5.
                float vz = (-400f + (pz + 0.5f) * texel + 400f) / cellMetres;
                // Capping z0 at res-2 keeps z0+1 inside the grid. Clamping tz makes pixels past
                // the last cell repeat the edge value.
                int z0 = Math.Max(0, Math.Min(res - 2, (int)Math.Floor(vz))); float tz = Clamp01(vz - z0);
                for (int qx = 0; qx < size; qx++)
                {
                    float vx = (-400f + (qx + 0.5f) * texel + 400f) / cellMetres;
                    int x0 = Math.Max(0, Math.Min(res - 2, (int)Math.Floor(vx))); float tx = Clamp01(vx - x0);
                    int o = z0 * res + x0, o1 = o + 1, o2 = o + res, o3 = o2 + 1;
                    float wh = Bi(f.AtGrid(x0, z0), f.AtGrid(x0 + 1, z0), f.AtGrid(x0, z0 + 1), f.AtGrid(x0 + 1, z0 + 1), tx, tz);
                    // Water takes the nearest of the four corner points instead of a blend, so
                    // pond edges stay hard. A tx of exactly 0.5 goes to the x0+1 side.
                    int w = tx < 0.5f ? (tz < 0.5f ? o : o2) : (tz < 0.5f ? o1 : o3);
                    int polyIndex = pondAt[w];
                    C3 rgb;
                    // dep is water depth: the pond's level, or 0 for the sea when there is no
                    // pond, minus the interpolated ground height.
                    float dep = (polyIndex >= 0 && polyIndex < f.Ponds.Count ? f.Ponds[polyIndex].Level : 0f) - wh;
                    // Standing water: a pond if the nearest grid point belongs to one, else the sea.
                    if (dep > 0f)
                    {
                        // Ponds darken over 6 m and stop halfway to SeaDeep. The sea uses a square
                        // root, so the shallows change fast: 3.5 m is already halfway.
                        rgb = polyIndex >= 0
                              ? C3.Lerp(Lake, SeaDeep, Clamp01(dep / 6f) * 0.5f)
                              : C3.Lerp(SeaShallow, SeaDeep, Clamp01((float)Math.Sqrt(dep / 14f)));
                        // Water shallower than 0.35 m is blended toward Foam, 55% at the shoreline
                        // and fading to none at 0.35 m.
                        if (dep < 0.35f) rgb = C3.Lerp(rgb, Foam, 0.55f * (1f - dep / 0.35f));
                    }
                    else
                    {
                        // Land is the bilinear blend of the four shaded grid colours around the
                        // pixel.
                        rgb = new C3(Bi(cells[o].R, cells[o1].R, cells[o2].R, cells[o3].R, tx, tz),
                                     Bi(cells[o].G, cells[o1].G, cells[o2].G, cells[o3].G, tx, tz),
                                     Bi(cells[o].B, cells[o1].B, cells[o2].B, cells[o3].B, tx, tz));
                        // Contour lines every ten metres, darker near each fifty; the band is sized
                        // to the height change across one pixel so steep ground keeps a solid line.
                        float slope = (Math.Abs(f.AtGrid(x0 + 1, z0) - f.AtGrid(x0, z0)) + Math.Abs(f.AtGrid(x0, z0 + 1) - f.AtGrid(x0, z0))) / cellMetres;
                        // wAa is the half-width of the band as a fraction of the 10 m interval,
                        // and faa is the pixel's place within that interval. At a slope of 0.5 m/m
                        // with 2 m pixels, wAa is 0.06, so heights within 0.6 m of a multiple of
                        // ten are darkened.
                        float wAa = Math.Max(0.004f, slope * texel / 10f * 0.6f); float faa = wh / 10f - (float)Math.Floor(wh / 10f);
                        // Ground at or below 1 m gets no line. A line within 5.5 m of a multiple
                        // of fifty dims to 0.78: 100 m gives 0.78 and 30 m gives 0.88.
                        if (wh > 1f && (faa < wAa || faa > 1f - wAa)) { float dimm = Math.Abs(wh / 50f - Math.Round(wh / 50f)) < 0.11f ? 0.78f : 0.88f; rgb = new C3(rgb.R * dimm, rgb.G * dimm, rgb.B * dimm); }
                    }
                    Put(px, (pz * size + qx) * 4, rgb);
                }
            }
            // Ruins are drawn before monuments, so monuments cover ruins where they overlap.
            foreach (var r in f.Ruins) DrawRuin(px, size, r);
            if (monuments != null) foreach (var m in monuments) DrawMonument(px, size, m);
            return px;
        }

        static readonly C3 Grass = new C3(0.44f, 0.53f, 0.29f), Forest = new C3(0.25f, 0.37f, 0.20f),
                           Sand = new C3(0.84f, 0.77f, 0.57f), Damp = new C3(0.64f, 0.58f, 0.44f),
                           Rock = new C3(0.55f, 0.53f, 0.50f), Dirt = new C3(0.57f, 0.47f, 0.33f),
                           SeaShallow = new C3(0.38f, 0.63f, 0.66f), SeaDeep = new C3(0.11f, 0.25f, 0.38f),
                           Lake = new C3(0.30f, 0.56f, 0.63f),
                           Foam = new C3(0.86f, 0.90f, 0.86f);

        /// <summary>
        /// Channels are floats meant for 0..1. Lerp does not clamp, so a t outside 0..1
        /// extrapolates, and only Put clamps.
        /// </summary>
        private struct C3
        {
            public float R, G, B;
            public C3(float r, float g, float b) { R = r; G = g; B = b; }
            public static C3 Lerp(C3 a, C3 b, float t) => new C3(a.R + (b.R - a.R) * t, a.G + (b.G - a.G) * t, a.B + (b.B - a.B) * t);
        }

        /// <summary>Painted ground layer weights, one per grid point.</summary>
        public struct Layers
        {
            /// <summary>
            /// Res must equal the heightfield's resolution or Render ignores every layer. Each
            /// array is indexed gz*Res+gx.
            /// </summary>
            public int Res;
            public float[] Forest, Sand, Damp, Rock, Dirt;
        }

        // Bilinear across the screen.
        static float Bi(float a, float b, float c, float d, float tx, float tz) => (a + (b - a) * tx) * (1 - tz) + (c + (d - c) * tx) * tz;

        static float Clamp01(float v) => v < 0f ? 0f : v > 1f ? 1f : v;

        /// <summary>
        /// Adding .5 before the cast rounds to nearest, so 0.5 becomes 128.
        /// </summary>
        static void Put(byte[] px, int o, C3 c) { px[o] = (byte)(Clamp01(c.R) * 255f + .5f); px[o + 1] = (byte)(Clamp01(c.G) * 255f + .5f); px[o + 2] = (byte)(Clamp01(c.B) * 255f + .5f); px[o + 3] = 255; }

        /// <summary>
        /// x = -400 maps to 0 and +400 maps to size, one past the last pixel, so callers clamp to
        /// size-1. At size 512, x = 0 maps to 256.
        /// </summary>
        static int ToPx(float w, int size) => (int)Math.Floor((w + 400f) / 800f * size);

        static void Rect(byte[] px, int size, float x0, float x1, float z0, float z1, C3 c, float edge)
        {
            // Sorting each pair of bounds lets reversed corners work, and the result is clipped to
            // the image.
            int ax = Math.Max(0, ToPx(Math.Min(x0, x1), size)), bx = Math.Min(size - 1, ToPx(Math.Max(x0, x1), size));
            int az = Math.Max(0, ToPx(Math.Min(z0, z1), size)), bz = Math.Min(size - 1, ToPx(Math.Max(z0, z1), size));
            // The rim is the fill scaled by edge. The outline appears only when the rectangle
            // spans at least four pixels each way, so small pads stay solid.
            var rim = new C3(c.R * edge, c.G * edge, c.B * edge);
            for (int pz = az; pz <= bz; pz++) for (int qx = ax; qx <= bx; qx++)
            {
                // A one-pixel outline so a pad still reads as a building.
                bool e = edge < 1f && (qx == ax || qx == bx || pz == az || pz == bz) && bx - ax > 2 && bz - az > 2;
                Put(px, (pz * size + qx) * 4, e ? rim : c);
            }
        }

        static C3 MonColor(MonMat m)
        {
            switch (m)
            {
                case MonMat.Roof: return new C3(0.36f, 0.37f, 0.4f);
                case MonMat.Cladding: return new C3(0.5f, 0.53f, 0.55f);
                case MonMat.Shutter: case MonMat.Steel: return new C3(0.46f, 0.47f, 0.48f);
                case MonMat.Floor: case MonMat.Asphalt: case MonMat.Rubber: return new C3(0.34f, 0.34f, 0.35f);
                case MonMat.ContainerRed: return new C3(0.62f, 0.22f, 0.17f);
                case MonMat.ContainerBlue: return new C3(0.2f, 0.36f, 0.58f);
                case MonMat.ContainerGreen: return new C3(0.25f, 0.46f, 0.27f);
                case MonMat.ContainerGrey: return new C3(0.5f, 0.5f, 0.5f);
                case MonMat.Wood: case MonMat.Cardboard: return new C3(0.56f, 0.43f, 0.28f);
                case MonMat.Sandbag: return new C3(0.62f, 0.56f, 0.4f);
                case MonMat.Paint: case MonMat.Barrier: return new C3(0.78f, 0.66f, 0.26f);
                // Any material not listed gets this light grey.
                default: return new C3(0.64f, 0.63f, 0.6f);
            }
        }
        // Painted in bottom-up order so the roof over a doorway covers the frame and not the other way around.
        static void DrawMonument(byte[] px, int size, MonumentLayout m)
        {
            // Compound surface laid down first.
            if (m.X1 > m.X0 && m.Z1 > m.Z0) Rect(px, size, m.X0, m.X1, m.Z0, m.Z1, new C3(0.47f, 0.47f, 0.46f), 0.8f);

            var drawn = new List<MonBox>();
            foreach (var b in m.Boxes)
                if (!b.Hidden && b.Mat != MonMat.Glass && b.Mat != MonMat.Fence && b.Mat != MonMat.Rail && b.Mat != MonMat.Grate && !(b.Y1 - m.Place.Y < 0.5f)) drawn.Add(b);
            // Boxes are drawn in ascending order of top height, so taller boxes are painted last
            // and cover lower ones.
            drawn.Sort((a, b) => a.Y1.CompareTo(b.Y1));
            foreach (var b in drawn) Rect(px, size, b.X0, b.X1, b.Z0, b.Z1, MonColor(b.Mat), 0.82f);

            // Props last, in their own colours, so they read above the steel they sit on.
            foreach (var q in m.Features) switch (q.Kind)
                {
                    // Only these six feature kinds are drawn; other kinds leave no mark. Roof
                    // features always take the roof colour, whatever their Mat.
                    case MonFeatureKind.Container: case MonFeatureKind.Trailer: case MonFeatureKind.Roof:
                    case MonFeatureKind.Tower: case MonFeatureKind.Car: case MonFeatureKind.Truck:
                        Rect(px, size, q.X0, q.X1, q.Z0, q.Z1, q.Kind == MonFeatureKind.Roof ? MonColor(MonMat.Roof) : MonColor(q.Mat), 0.8f); break;
                }
        }

        static C3 PropColor(PropMat m)
        {
            switch (m)
            {
                case PropMat.Planks: return new C3(0.58f, 0.45f, 0.30f);
                case PropMat.DarkPlanks: case PropMat.Log: return new C3(0.42f, 0.32f, 0.22f);
                case PropMat.Corrugated: return new C3(0.52f, 0.54f, 0.55f);
                case PropMat.RustSheet: return new C3(0.55f, 0.35f, 0.22f);
                case PropMat.ContainerRed: return new C3(0.62f, 0.22f, 0.17f);
                case PropMat.ContainerBlue: return new C3(0.2f, 0.36f, 0.58f);
                case PropMat.ContainerGreen: return new C3(0.25f, 0.46f, 0.27f);
                case PropMat.Sandbag: return new C3(0.62f, 0.56f, 0.4f);
                case PropMat.Stripes: return new C3(0.8f, 0.68f, 0.30f);
                case PropMat.Rock: return new C3(0.50f, 0.49f, 0.47f);
                // Any material not listed gets this light grey.
                default: return new C3(0.64f, 0.63f, 0.6f);
            }
        }

        // Each piece's rotated footprint, filled pixel by pixel.
        static void DrawRuin(byte[] px, int size, Ruin r)
        {
            foreach (var p in r.Pieces)
            {
                if (p.SY < 0.25f && !p.Platform) continue; // a rail is no footprint
                float yaw = p.Yaw * (float)Math.PI / 180f, cs = (float)Math.Cos(yaw), sn = (float)Math.Sin(yaw);
                float hxh = p.SX * 0.5f, hzh = p.SZ * 0.5f;
                // These are the half extents of the rotated rectangle along the world axes. A 4 by
                // 2 piece at 90° gives exx 1 and ezz 2.
                float exx = Math.Abs(hxh * cs) + Math.Abs(hzh * sn), ezz = Math.Abs(hxh * sn) + Math.Abs(hzh * cs);
                int ax = Math.Max(0, ToPx(p.X - exx, size)), bx = Math.Min(size - 1, ToPx(p.X + exx, size));
                int az = Math.Max(0, ToPx(p.Z - ezz, size)), bz = Math.Min(size - 1, ToPx(p.Z + ezz, size));
                float texel = 800f / size; var c = PropColor(p.Mat);
                for (int pz = az; pz <= bz; pz++) for (int qx = ax; qx <= bx; qx++)
                    {
                        // The pixel centre in world metres, measured from the piece's centre.
                        float wx = -400f + (qx + 0.5f) * texel - p.X, wz = -400f + (pz + 0.5f) * texel - p.Z;
                        float lx = wx * cs - wz * sn, lz = wx * sn + wz * cs; // into the piece's own frame
                        // The half-texel allowance means a thin piece still covers at least one
                        // pixel.
                        if (Math.Abs(lx) <= hxh + texel * 0.5f && Math.Abs(lz) <= hzh + texel * 0.5f) Put(px, (pz * size + qx) * 4, c);
                    }
            }
        }
    }
}
