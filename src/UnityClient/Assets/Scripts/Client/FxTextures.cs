/*
 * Builds small grayscale particle and decal textures in code. Each texture is generated on first
 * property access and cached in a static field. All shapes come from one integer hash, which feeds
 * bilinear value noise, which feeds a four-octave fractal sum. Each texture samples these with
 * fixed seeds, so every run produces the same pixels. The Decals getter and DecalTile share
 * row-major, bottom-left tile placement, so the UV rect for a tile index matches where Tile
 * painted it.
 */
using UnityEngine;

namespace GaldaLix.Client
{
    /// <summary>
    /// Procedural sprites for the prop-break debris (#232), including the decal-atlas contents.
    /// </summary>
    public static class FxTextures
    {
        static Texture2D _shard, _drop, _ring, _decals;
        /// <summary>
        /// Atlas grid size shared by DecalTile and the Decals getter; the tile loop and the switch
        /// in Tile both assume eight tiles.
        /// </summary>
        public const int DecalCols = 4, DecalRows = 2;

        // --- deterministic noise ------------------------------------------------------------------------------
        static float Hash(int x, int y, int s)
        {
            unchecked
            {
                // Wrapping multiplication inside unchecked scrambles the coordinate and seed bits
                // instead of throwing on overflow.
                int h = x * 374761393 + y * 668265263 + s * 2147483647;
                h = (h ^ (h >> 13)) * 1274126177;
                h ^= h >> 16;
                // Keeps the low 16 bits and divides by 65535, giving a value from 0 to 1
                // inclusive.
                return (h & 0xffff) / 65535f;
            }
        }

        static float Value(float x, float y, int s)
        {
            // Hashed values sit on the integer lattice and are blended across each cell; x = 2.5
            // gives lattice column 2 and fraction 0.5.
            int xi = Mathf.FloorToInt(x), yi = Mathf.FloorToInt(y);
            float xf = x - xi, yf = y - yi;
            // Smoothstep fade (3t² − 2t³) makes the blend continuous across cell borders; t = 0.5
            // stays 0.5.
            xf = xf * xf * (3 - 2 * xf); yf = yf * yf * (3 - 2 * yf);
            float a = Hash(xi, yi, s), b = Hash(xi + 1, yi, s), c = Hash(xi, yi + 1, s), d = Hash(xi + 1, yi + 1, s);
            return Mathf.Lerp(Mathf.Lerp(a, b, xf), Mathf.Lerp(c, d, xf), yf);
        }

        static float Fbm(float x, float y, int s)
        {
            float v = 0, a = 0.5f, n = 0;
            // Amplitudes 0.5, 0.25, 0.125 and 0.0625 sum to 0.9375, and dividing by that sum keeps
            // the result in 0..1. Each octave multiplies frequency by 2.03 and shifts the seed by
            // 31, so the layers do not line up.
            for (int o = 0; o < 4; o++) { v += Value(x, y, s + o * 31) * a; n += a; x *= 2.03f; y *= 2.03f; a *= 0.5f; }
            return v / n;
        }

        static Texture2D New(string name, int w, int h)
        {
            // With clamp wrapping, bilinear filtering does not pull the opposite edge into the
            // transparent border.
            var t = new Texture2D(w, h, TextureFormat.RGBA32, true) { name = name };
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            return t;
        }

        // --- shards: jagged low-poly rock polygons ------------------------------------------------------------
        public static Texture2D Shard
        {
            get
            {
                if (_shard != null) return _shard;
                const int n = 32;
                var t = New("fx-shard", n, n);
                var px = new Color[n * n];
                for (int y = 0; y < n; y++)
                    for (int x = 0; x < n; x++)
                    {
                        // Pixel centres are mapped to -1..1 so the texture centre is the origin.
                        float u = (x + 0.5f) / n * 2f - 1f, v = (y + 0.5f) / n * 2f - 1f;
                        float ang = Mathf.Atan2(v, u), rad = Mathf.Sqrt(u * u + v * v);
                        // hexagon-ish silhouette with per-edge noise so 3-4 shards of one prop read as a set
                        int sector = Mathf.FloorToInt(ang / (Mathf.PI * 2f) * 6f);
                        // Atan2 spans -π..π, so pixel sectors run from -3 to 2. Offsetting by 6
                        // keeps the hash inputs positive and gives each of the six wedges its own
                        // radius, from 0.72 to 0.92.
                        float bulge = Hash(sector + 6, 0, 5);
                        float edge = Mathf.Repeat(ang / (Mathf.PI * 2f) * 6f, 1f);
                        // edge is the position within the wedge; the radius dips by up to 0.06 at
                        // each wedge boundary and not at its middle.
                        float round = 0.12f * Mathf.Abs(edge - 0.5f);
                        // Scaling the distance to the outline by 12 gives an antialiased edge
                        // about 0.08 wide.
                        float alpha = Mathf.Clamp01((0.72f + 0.2f * bulge - round - rad) * 12f);
                        // flat shading: brighter on the top-left facet, dark on the bottom-right, plus grain
                        float light = 0.7f + 0.3f * Mathf.Clamp01(-u * 0.5f + v * 0.6f + 0.4f);
                        // Adds ±0.125 of low-frequency noise on top of light levels between 0.7
                        // and 1.0.
                        float grain = (Value(x * 0.4f, y * 0.4f, 9) - 0.5f) * 0.25f;
                        float c = light + grain;
                        px[y * n + x] = new Color(c, c, c, alpha);
                    }
                t.SetPixels(px); t.Apply(true, true);
                return _shard = t;
            }
        }

        // --- fragment drops: domed chips with a specular dimple (reads at very small scale) -------------------
        public static Texture2D Drop
        {
            get
            {
                if (_drop != null) return _drop;
                const int n = 32;
                var t = New("fx-drop", n, n);
                var px = new Color[n * n];
                for (int y = 0; y < n; y++)
                    for (int x = 0; x < n; x++)
                    {
                        float u = (x + 0.5f) / n * 2f - 1f, v = (y + 0.5f) / n * 2f - 1f;
                        float rad = Mathf.Sqrt(u * u + v * v);
                        // Opaque disc out to radius 0.85, fading over 1/8.
                        float alpha = Mathf.Clamp01((0.85f - rad) * 8f);
                        // The highlight centres at (-0.3, 0.35) and reaches zero about 0.29 away.
                        // Brightness can exceed 1 there: at that centre rad ≈ 0.46, so c ≈ 0.75 +
                        // 0.135 + 0.9 = 1.79.
                        float spec = Mathf.Clamp01(1f - Vector2.Distance(new Vector2(u, v), new Vector2(-0.3f, 0.35f)) * 3.5f);
                        float c = 0.75f + 0.25f * (1f - rad) + spec * 0.9f;
                        px[y * n + x] = new Color(c, c, c, alpha);
                    }
                t.SetPixels(px); t.Apply(true, true);
                return _drop = t;
            }
        }

        // --- impact ring: noisy crack ring --------------------------------------------------------------------
        public static Texture2D Ring
        {
            get
            {
                if (_ring != null) return _ring;
                const int n = 64;
                var t = New("fx-ring", n, n);
                var px = new Color[n * n];
                for (int y = 0; y < n; y++)
                    for (int x = 0; x < n; x++)
                    {
                        float u = (x + 0.5f) / n * 2f - 1f, v = (y + 0.5f) / n * 2f - 1f;
                        float rad = Mathf.Sqrt(u * u + v * v);
                        // Peaks at radius 0.82 and falls to zero 0.1 either side.
                        float ring = Mathf.Clamp01(1f - Mathf.Abs(rad - 0.82f) / 0.1f);
                        // Faint fill inside the ring is zero below radius 0.3 and ramps in until
                        // about 0.63. It is then weighted by (1 − rad) × 0.25.
                        float spokes = Mathf.Clamp01(1f - rad) * 0.25f * Mathf.Clamp01((rad - 0.3f) * 3f);
                        // Noise sampled along the angle scales the band between 0.75 and 1 of full
                        // strength around the circle.
                        float a = Mathf.Clamp01(ring * (0.75f + 0.25f * Value(Mathf.Atan2(v, u) * 5f, 0, 3)) + spokes);
                        // Zeroing alpha beyond radius 1 clears the corners.
                        px[y * n + x] = new Color(1f, 1f, 1f, a * (rad < 1f ? 1f : 0f));
                    }
                t.SetPixels(px); t.Apply(true, true);
                return _ring = t;
            }
        }

        // --- decal atlas: 4x2 grid of 128 px tiles -------------------------------------------------------------
        // 0: moss (rock), 1: footprint (sand/dust), 2: oil spot (tar), 3: scorch (wood), 5: scrape (metal), 6: frost, 4/7: grit
        public static Rect DecalTile(int tile) // UV rect in the atlas (row-major, bottom-left origin)
        {
            // Tile 5 is column 1, row 1, giving Rect(0.25, 0.5, 0.25, 0.5). Only indices 0 to 7
            // land inside the atlas.
            const float w = 1f / DecalCols, h = 1f / DecalRows;
            return new Rect((tile % DecalCols) * w, (tile / DecalCols) * h, w, h);
        }

        public static Texture2D Decals
        {
            get
            {
                if (_decals != null) return _decals;
                const int tw = 128;
                // A 512 × 256 atlas filled as one flat array.
                var t = New("fx-decals", DecalCols * tw, DecalRows * tw);
                var px = new Color[DecalCols * tw * DecalRows * tw];
                for (int tile = 0; tile < 8; tile++)
                {
                    // Uses the same column and row math as DecalTile, so each tile is painted
                    // where its UV rect points.
                    int ox = (tile % DecalCols) * tw, oy = (tile / DecalCols) * tw;
                    for (int y = 0; y < tw; y++)
                        for (int x = 0; x < tw; x++)
                        {
                            float u = (x + 0.5f) / tw, v = (y + 0.5f) / tw;
                            // u and v run 0..1 for noise sampling, while dx and dy are centred in
                            // -1..1. The radius r and angle ang are derived from dx and dy and
                            // passed to Tile.
                            float dx = u * 2 - 1, dy = v * 2 - 1, r = Mathf.Sqrt(dx * dx + dy * dy), ang = Mathf.Atan2(dy, dx);
                            Color c = Tile(tile, dx, dy, r, ang, u, v);
                            // pixels outside the tile's footprint are fully transparent (tiles are per-sprite uv, no bleed)
                            px[(oy + y) * DecalCols * tw + ox + x] = c * (r < 0.97f ? 1f : 0f);
                        }
                }
                t.SetPixels(px); t.Apply(true, true);
                return _decals = t;
            }
        }

        static Color Tile(int tile, float dx, float dy, float r, float a, float u, float v)
        {
            // Each case's alpha defines the decal shape; the Decals getter then zeroes everything
            // at r ≥ 0.97.
            switch (tile)
            {
                case 0: case 6: // moss (0) / frost (6): wobbly blob, alpha noise, glint rim
                {
                    // Fbm is sampled on a radius-2 circle around (5, 5), so the wobble depends
                    // only on angle and joins up where the angle wraps. It ranges ±0.175; moss and
                    // frost differ only by seed.
                    float wob = (Fbm(Mathf.Cos(a) * 2f + 5f, Mathf.Sin(a) * 2f + 5f, tile == 0 ? 11 : 23) - 0.5f) * 0.35f;
                    float body = Mathf.Clamp01((0.16f + wob * 0.4f - r) * 18f);
                    float core = Mathf.Clamp01((0.5f + wob - r) * 6f);
                    float rim = Mathf.Clamp01((0.92f + wob - r) * 2.5f) * 0.35f * Fbm(u * 9f, v * 9f, (tile == 0 ? 11 : 23) + 3);
                    // Raising |sin| to the 40th power leaves only narrow radial streaks, faded out
                    // toward radius 0.85.
                    float glint = Mathf.Pow(Mathf.Abs(Mathf.Sin(a * 3.5f + wob * 6f)), 40f) * Mathf.Clamp01(0.85f - r) * 0.8f;
                    float alpha = Mathf.Max(body, glint);
                    // Gray darkens from 0.55 to 0.06 as body or glint alpha rises; core and rim
                    // raise alpha without changing the gray.
                    float g = Mathf.Lerp(0.55f, 0.06f, alpha);
                    return new Color(g, g, g, Mathf.Clamp01(Mathf.Max(new[] { alpha, core * 0.55f, rim })));
                }
                case 1: // footprint: heel oval + toe dot, crisp so the grain reads on the sand prop
                {
                    // Elliptic distance makes a small oval of radius about 0.15 with a 1/16 ramp.
                    float oval = Mathf.Clamp01((0.15f - Mathf.Sqrt(dx * dx * 1.2f + dy * dy * 0.7f)) * 16f);
                    // The toe band spans |dx| < 0.31 and |dy| < 0.85. Noise stretched along x
                    // breaks it up: full strength where the noise exceeds 0.55, 0.2 elsewhere.
                    float toe = Mathf.Clamp01(1f - Mathf.Abs(dx) * 3.2f) * Mathf.Clamp01((0.85f - Mathf.Abs(dy)) * 3f) * (Value(dx * 30f, dy * 3f, 41) > 0.55f ? 1f : 0.2f);
                    float c = Mathf.Lerp(0.95f, 0.08f, oval);
                    // Green and blue are scaled down for a warm tint, darkening toward 0.08 inside
                    // the oval.
                    return new Color(c, c * 0.92f, c * 0.8f, Mathf.Clamp01(oval + toe * 0.6f));
                }
                case 2: // oil spot: dark core, shiny rim, soft blurred ground-halo (lifts off the road)
                {
                    float core = Mathf.Clamp01((0.13f - r) * 22f);
                    float sheen = Mathf.Clamp01(1f - Mathf.Abs(r - 0.22f) / 0.07f); // bright thin rim
                    float halo = Mathf.Clamp01((0.55f - r) * 2.5f) * 0.45f;
                    // Precedence picks the gray: core above 0.5, then sheen above 0.2, else 0.15
                    // for the halo. At r = 0.22, core is 0 and sheen is 1, so c = 1.
                    float c = core > 0.5f ? 0.05f : sheen > 0.2f ? Mathf.Lerp(0.3f, 1f, sheen) : 0.15f;
                    return new Color(c, c, c, Mathf.Clamp01(Mathf.Max(new[] { core, sheen * 0.9f, halo })));
                }
                case 3: // scorch (wood): soft charred blob, uneven alpha
                case 5: // scrape (metal): same blob with its own seed
                {
                    int s = tile == 3 ? 61 : 77;
                    float blob = Fbm(u * 5f, v * 5f, s);
                    // The edge radius wanders 0.45 ± 0.15 with the fbm value, ramping over 1/7.
                    float mass = Mathf.Clamp01((0.45f + (blob - 0.5f) * 0.6f - r) * 7f);
                    // Sparse specks appear where higher-frequency noise tops 0.78, kept inside
                    // radius 0.9.
                    float burr = Value(u * 14f, v * 14f, s + 5) > 0.78f && r < 0.9f ? 1f : 0f;
                    float c = 0.75f + 0.25f * blob;
                    return new Color(c, c, c, Mathf.Clamp01(mass * 0.95f + burr * 0.8f));
                }
                default: // grit (4, 7)
                {
                    // Tile 4 uses seed 91; tile 7 and any other index reaching here use 97.
                    int s = tile == 4 ? 91 : 97;
                    float n = Fbm(u * 6f, v * 6f, s);
                    // Soft blob of radius 0.6 ± 0.175 with a wide 1/3 ramp; the next line adds a
                    // denser spot inside radius 0.12.
                    float blob = Mathf.Clamp01((0.6f + (n - 0.5f) * 0.7f - r) * 3f);
                    float drop = Mathf.Clamp01((0.12f - r) * 10f);
                    return new Color(0.35f, 0.35f, 0.35f, Mathf.Clamp01(blob * 0.6f + drop * 0.4f));
                }
            }
        }
    }
}
