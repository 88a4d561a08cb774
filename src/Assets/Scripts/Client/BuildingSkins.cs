/*
 * Bakes procedural wood textures for logs, planks, shingles and a beam, and builds cached material
 * sets from them: one set for the straw grade and one for every other grade. Get creates each set
 * lazily through Make. The first Make call bakes all four texture triples into shared static
 * fields, so both sets use the same textures and differ only in tint. Each triple comes from Bake,
 * which samples a per-texel function over a wrapping n×n grid, derives normals from height, and
 * packs albedo, normal and mask textures. Hash, Noise and Grain give deterministic, tileable
 * patterns, and ArtLibrary photo materials replace logs, planks and beam where present.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;
using GaldaLix.Shared;

namespace GaldaLix.Client
{
    /// Материалы срубов: брёвна, доски, дранка и балка запекаются процедурно в текстуры
    /// (альбедо, нормали, маска) один раз на сессию. Если есть фотоматериалы из ArtLibrary,
    /// они перекрывают брёвна, доски и балку; дранка остаётся процедурной.
    public static class BuildingSkins
    {
        /// <summary>
        /// Only BuildSkin.Auto makes IsCabin true; any other value turns cabins off for every
        /// grade.
        /// </summary>
        public static BuildSkin Default;

        public sealed class Set
        {
            public Material Logs, Planks, Shingles, Beam;
        }
        /// <summary>
        /// Cached for the process lifetime; once a set exists, the template passed to later Get
        /// calls is ignored.
        /// </summary>
        static Set _wood, _straw;
        /// <summary>
        /// Albedo, normal and mask triples, shared by both sets after the first bake.
        /// </summary>
        static (Texture2D a, Texture2D n, Texture2D m) _logs, _planks, _shingles, _beam;
        static bool _baked;

        /// <summary>
        /// Any grade other than Straw or Wood is never a cabin, even with Auto.
        /// </summary>
        public static bool IsCabin(BuildGrade g) => Default == BuildSkin.Auto && (g == BuildGrade.Straw || g == BuildGrade.Wood);

        public static Set Get(BuildGrade g, Material template)
        {
            // Straw gets its own set, and every other grade, not only Wood, gets the wood set.
            if (g == BuildGrade.Straw) return _straw ??= Make(template, true);
            return _wood ??= Make(template, false);
        }
        /// Есть ли фотоматериалы домов.
        public static bool Photo => ArtLibrary.Instance != null && ArtLibrary.Instance.BldWoodOut != null;
        static Material Or(Material a, Material b) => a != null ? a : b;

        static Set Make(Material template, bool straw)
        {
            // Bump strengths below scale by n/512, so relief looks similar at 256 and 512. Only
            // the first call's size matters, because later calls skip baking.
            int n = Settings.IsMobile ? 256 : 512;
            if (!_baked)
            {
                _baked = true;
                _logs = LogsTex(n, false);
                _planks = PlanksTex(n, new Color(0.84f, 0.68f, 0.47f), 3);
                _shingles = ShinglesTex(n);
                // The beam reuses the plank generator with a darker colour and four boards instead
                // of three.
                _beam = PlanksTex(n, new Color(0.56f, 0.39f, 0.22f), 4);
            }
            // Соломенный сорт — чуть светлее; деревянный — без подкраски.
            Color ext = straw ? new Color(1.10f, 1.08f, 1.02f) : Color.white;
            // Each set gets its own Material instances, but they point at the same baked textures.
            var s = new Set
            {
                Logs    = Mat(template, "Cabin logs"    + (straw ? " straw" : ""), _logs,    ext, 0.85f),
                Planks  = Mat(template, "Cabin planks"  + (straw ? " straw" : ""), _planks,  ext, 0.9f),
                Shingles= Mat(template, "Cabin shingles"+ (straw ? " straw" : ""), _shingles,ext, 0.8f),
                Beam    = Mat(template, "Cabin beam"    + (straw ? " straw" : ""), _beam,    ext, 0.85f),
            };
            // Фотоматериалы, если есть, перекрывают процедурные (дранка остаётся).
            if (Photo)
            {
                ArtLibrary a = ArtLibrary.Instance;
                // Or keeps the procedural material whenever a photo slot is null. Photo checks
                // only BldWoodOut, so missing straw slots fall back too.
                s.Logs = Or(straw ? a.BldStrawOut : a.BldWoodOut, s.Logs);
                s.Planks = Or(straw ? a.BldStrawIn : a.BldWoodIn, s.Planks);
                s.Beam = Or(straw ? a.BldStrawBeam : a.BldBeam, s.Beam);
            }
            return s;
        }

        internal static Material Mat(Material template, string name, (Texture2D a, Texture2D n, Texture2D m) t,
                            Color tint, float smooth, float metallic = 0f)
        {
            // Copying the template carries over its shader and other properties; without one, the
            // shader is looked up by name.
            var m = template != null ? new Material(template) : new Material(Shader.Find("GaldaLix/Lit"));
            m.name = name;
            m.SetTexture("_BaseMap", t.a);
            m.SetTexture("_BumpMap", t.n);
            m.SetTexture("_MaskMap", t.m);
            // Scale and offset are reset because a copied template may carry its own.
            m.SetTextureScale("_BaseMap", Vector2.one);
            m.SetTextureOffset("_BaseMap", Vector2.zero);
            m.SetColor("_BaseColor", tint);
            m.SetFloat("_Metallic", metallic);
            m.SetFloat("_Smoothness", smooth);
            m.SetFloat("_BumpScale", 1f);
            m.SetFloat("_OcclusionStrength", 1f);
            // The flag is touched only when the shader declares it.
            if (m.HasProperty("_VertexColor")) m.SetFloat("_VertexColor", 0f);
            return m;
        }

        // ---------------------------------------------------------------- bake helpers
        static (Texture2D a, Texture2D n, Texture2D m) Bake(int n, Func<float, float, (Color a, float h, float ao, float sm)> f, float bump)
            => Bake(n, (u, v) => { var r = f(u, v); return (r.a, r.h, r.ao, r.sm, 0f); }, bump);

        // f: (u,v) → альбедо, высота, AO, гладкость, R-канал маски (0..1).
        internal static (Texture2D a, Texture2D n, Texture2D m) Bake(int n, Func<float, float, (Color a, float h, float ao, float sm, float em)> f, float bump)
        {
            // All arrays are row-major, indexed y*n+x.
            var hgt = new float[n * n];
            var alb = new Color32[n * n];
            var msk = new Color32[n * n];
            // Rows run in parallel and each writes only its own indices, so f must be callable
            // from several threads; the lambdas here only compute from their inputs.
            Parallel.For(0, n, y =>
            {
                for (int x = 0; x < n; x++)
                {
                    // Samples texel centres; for n=512 and x=0, u is 0.5/512, about 0.001.
                    var r = f((x + 0.5f) / n, (y + 0.5f) / n);
                    int i = y * n + x;
                    hgt[i] = r.h;
                    alb[i] = r.a;
                    // Mask channels: R = the em value, G = AO, B = 0, A = smoothness, each clamped
                    // to 0..1 before scaling to a byte.
                    msk[i] = new Color32((byte)(Mathf.Clamp01(r.em) * 255), (byte)(Mathf.Clamp01(r.ao) * 255), 0,
                        (byte)(Mathf.Clamp01(r.sm) * 255)); // G=AO, A=smoothness
                }
            });
            // normal from height
            var norm = new Color32[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    // Central differences wrap around the edges, so at x=0 the left neighbour is
                    // x=n-1 and the normal map tiles seamlessly.
                    float hR = hgt[y * n + ((x + 1) % n)] - hgt[y * n + ((x + n - 1) % n)];
                    float hU = hgt[((y + 1) % n) * n + x] - hgt[((y + n - 1) % n) * n + x];
                    // bump multiplies the slope; with hR=0.1 and bump=14, x is -1.4 before
                    // normalising.
                    Vector3 nrm = new Vector3(-hR * bump, -hU * bump, 1f).normalized;
                    // Maps each component from -1..1 to 0..255.
                    norm[y * n + x] = new Color32((byte)((nrm.x * .5f + .5f) * 255), (byte)((nrm.y * .5f + .5f) * 255), (byte)((nrm.z * .5f + .5f) * 255), 255);
                }
            // Albedo is stored as sRGB (linear false); normal and mask data are linear.
            return (Pack(alb, false, "albedo"), Pack(norm, true, "normal"), Pack(msk, true, "mask"));
        }

        static Texture2D Pack(Color32[] px, bool linear, string name)
        {
            // Assumes a square pixel array and recovers the side length from its count.
            int n = (int)Mathf.Sqrt(px.Length);
            var t = new Texture2D(n, n, TextureFormat.RGBA32, true, linear) { name = name };
            t.wrapMode = TextureWrapMode.Repeat;
            t.filterMode = FilterMode.Trilinear;
            t.anisoLevel = 4;
            // Builds mipmaps and then drops the CPU-side copy, so the pixels can't be read back
            // afterwards.
            t.SetPixels32(px); t.Apply(true, true);
            return t;
        }

        static (Texture2D, Texture2D, Texture2D) LogsTex(int n, bool straw)
        {
            // Три бревна по высоте: круглый профиль, волокно вдоль, щепа и чинк между брёвнами.
            Color baseCol = straw ? new Color(0.52f, 0.36f, 0.22f) : new Color(0.37f, 0.21f, 0.11f);
            Color chipCol = new Color(0.74f, 0.55f, 0.34f);
            Color chink = new Color(0.20f, 0.17f, 0.13f);
            return Bake(n, (u, v) =>
            {
                // v is split into three logs: k is the log index 0..2, fc the position within the
                // log, and s runs -1..1 across it.
                float col3 = v * 3f;
                int k = Mathf.FloorToInt(col3);
                float fc = col3 - k;
                float s = fc * 2f - 1f;
                // The 1.02 factor makes the round profile reach zero just before the log edges
                // (|s| about 0.99), leaving a flat gap that becomes chinking.
                float cap = Mathf.Sqrt(Mathf.Max(0f, 1f - s * s * 1.02f));
                // Per-log colour and grain phase come from Hash on the log index, so each log
                // looks different but repeatable.
                float vary = Hash(k, 17) - 0.5f;
                float phase = Hash(k, 31) - 0.5f;
                float fil = Grain(u + phase, v, k);
                Color c = baseCol * (1f + vary * 0.18f);
                c = Color.Lerp(c, c * 0.72f, Mathf.SmoothStep(0.45f, 0.8f, fil));
                // Сучок: тёмный круг.
                if (Noise(u * 12f + k * 5, fc * 3f, 12, 3) > 0.78f && Mathf.Abs(s) < 0.5f)
                { c *= 0.6f; cap -= 0.08f; }
                // Тёмное пятно в случайном месте бревна.
                float off0 = Hash(k, 5), off1 = 0.35f + Hash(k, 9) * 0.30f;
                // du is wrapped into -0.5..0.5, so a spot near u=0 or u=1 continues across the
                // tile seam.
                float du = Mathf.Repeat(u - off0 + 0.5f, 1f) - 0.5f;
                float dv = (fc - off1) * 0.25f / 3f * 3f;
                float rc = Mathf.Sqrt(du * du * 16f + dv * dv * 60f);
                // The spot darkens to 45% at its centre and fades out at rc=0.12.
                if (rc < 0.12f) c = Color.Lerp(c * 0.45f, c, rc / 0.12f);
                // Щепа: светлые участки, заметнее к краям бревна.
                float chip = Noise(u * 40f + k * 9, fc * 6f + k, 40, 6) * 0.7f + Noise(u * 90f + k * 3, fc * 12f, 90, 12) * 0.3f;
                // edge rises from 0.55 at the log centre to 1 at its rims, so chips show more near
                // the edges.
                float edge = 0.55f + 0.45f * Mathf.Abs(s);
                if (chip * edge > 0.60f)
                { c = Color.Lerp(c, chipCol * (0.85f + vary * 0.3f), Mathf.SmoothStep(0.60f, 0.68f, chip * edge)); cap -= 0.02f; }
                // Shades each log from 0.78 at its lower edge (fc=0) up to 1.08 at its upper edge.
                c *= 0.78f + 0.30f * Mathf.Clamp01(fc);
                // Чинк у стыка брёвен.
                float h = 0.45f + 0.55f * cap;
                // Where cap falls below 0.28, colour blends toward chink, reaching pure chink
                // where cap is 0.
                if (cap < 0.28f) c = Color.Lerp(chink, c, cap / 0.28f);
                c.a = 1f;
                // The height is mostly the profile plus a trace of grain; AO (h) spans 0.45..1.
                return (c, cap * 0.9f + fil * 0.03f, h, 0.22f + 0.10f * cap);
            }, 14f * n / 512f);

        }
        static (Texture2D, Texture2D, Texture2D) PlanksTex(int n, Color baseCol, int boards)
        {
            // Доски рядами, со стыками и гвоздями.
            return Bake(n, (u, v) =>
            {
                // Splits v into board rows; off, taken from Hash, places each row's joint at a
                // different u.
                float vv = v * boards;
                int k = Mathf.FloorToInt(vv);
                float fc = vv - k;
                float off = Hash(k, 3);
                // du is the distance in u from this row's joint, wrapped so joints near the seam
                // still work.
                float du = Mathf.Abs(Mathf.Repeat(u - off + 0.5f, 1f) - 0.5f);
                // half gives the boards on either side of a joint separate grain seeds and tones.
                int half = Mathf.Repeat(u - off, 1f) < 0.5f ? 0 : 1;            // 0 = начало доски, 1 = конец
                float vary = Hash(k * 2 + half, 11) - 0.5f;
                float phase = Hash(k, 7);
                float fil = Grain(u + phase, v, k * 2 + half);
                Color c = baseCol * (1f + vary * 0.14f);
                c = Color.Lerp(c, c * 0.80f, Mathf.SmoothStep(0.40f, 0.85f, fil)); // тональная полоса
                // d is the distance to the nearest row edge in UV; for boards=3 and fc=0.01, d is
                // about 0.0033, which falls in the gap band.
                float d = Mathf.Min(fc, 1f - fc) * (1f / boards);
                float h = 1f;
                // Rows with a hash under 0.3 also draw a dark line at the joint where du<0.002.
                bool rFrayed = Hash(k, 5) < 0.3f && du < 0.002f;
                if (d < 0.004f || rFrayed) { c *= 0.35f; h = 0.2f; }      // щель между досками или стык
                else if (d < 0.010f) { h = 0.75f; c *= 0.85f; }     // скос у края доски
                // Гвозди: по две пары у каждого стыка
                foreach (float cx in new[] { 0.03f, -0.03f })
                {
                    // Nails sit 0.03 either side of the joint, at a quarter and three quarters of
                    // the row height, with a radius of 0.004 in UV.
                    float ndx = Mathf.Repeat(u - off - cx + 0.5f, 1f) - 0.5f;
                    foreach (float cy in new[] { 0.25f, 0.75f })
                        if (Mathf.Sqrt(ndx * ndx + (fc - cy) / boards * ((fc - cy) / boards)) < 0.004f)
                        { c = new Color(0.25f, 0.24f, 0.23f); h = 1.05f; }
                }
                c.a = 1f;
                return (c, h + fil * 0.02f, 0.7f + 0.3f * h, 0.3f);
            }, 3f * n / 512f);
        }

        static (Texture2D, Texture2D, Texture2D) ShinglesTex(int n)
        {
            // Перекрывающая дранка: горизонтальные полосы, каждая режется вертикальными зазорами.
            Color baseCol = new Color(0.46f, 0.36f, 0.26f);
            return Bake(n, (u, v) =>
            {
                // Four shingle rows; within a row, u*5 gives five shingles, and odd rows are
                // offset by half a shingle.
                float row = v * 4f;
                int rk = Mathf.FloorToInt(row);
                float rf = row - rk;
                float shift = (Hash(Mathf.FloorToInt(u * 5f + (rk % 2) * 0.5f), rk) - 0.5f) * 0.35f; // ряды вразнобой
                float uu = u * 5f + (rk % 2) * 0.5f + shift;
                int sk = Mathf.FloorToInt(uu);
                float sf = uu - sk;
                float vary = Hash(sk, rk * 7 + 1) - 0.5f;
                float fil = Grain(u, v + rk * 0.13f, sk + rk * 13);
                Color c = baseCol * (1f + vary * 0.25f);
                c = Color.Lerp(c, new Color(0.52f, 0.50f, 0.46f), 0.25f + Hash(sk, rk) * 0.2f); // вылинявшие пятна
                c = Color.Lerp(c, c * 0.75f, Mathf.SmoothStep(0.40f, 0.85f, fil));
                float h = 1f - rf * 0.6f;                 // верх ряда приподнят
                c *= 0.70f + 0.30f * (1f - rf * 0.5f);   // тень под нижней гранью — без этого белый лист
                if (rf > 0.94f) c *= 0.6f;                // тень-щель в нижней грани
                if (sf < 0.03f || sf > 0.97f) { c *= 0.45f; h -= 0.3f; } // зазоры между шинглами
                c.a = 1f;
                return (c, h, 0.6f + 0.4f * h, 0.2f);
            }, 4f * n / 512f);
        }

        // ---------------------------------------------------------------- texture utils
        internal static float Hash(int x, int y)
        {
            // Integer hash whose low 24 bits are divided by 2^24−1, giving 0..1. The same inputs
            // always give the same value, so bakes repeat.
            uint h = (uint)(x * 374761393 + y * 668265263);
            h = (h ^ (h >> 13)) * 1274126177u;
            return ((h ^ (h >> 16)) & 0xFFFFFFu) / 16777215f;
        }

        // Сглаженный шум значений, периодичный с периодом px × py.
        internal static float Noise(float x, float y, int px, int py)
        {
            // Wraps indices into 0..p-1 even for negatives; for example, v=-1 with p=6 gives 5.
            int Wx(int v) => (v % px + px) % px;
            int Wy(int v) => (v % py + py) % py;
            int x0 = Mathf.FloorToInt(x);
            int y0 = Mathf.FloorToInt(y);
            float fx = x - x0;
            float fy = y - y0;
            // Smoothstep fade, so the value changes smoothly across cell borders.
            fx = fx * fx * (3f - 2f * fx);
            fy = fy * fy * (3f - 2f * fy);
            float h00 = Hash(Wx(x0), Wy(y0));
            float h10 = Hash(Wx(x0 + 1), Wy(y0));
            float h01 = Hash(Wx(x0), Wy(y0 + 1));
            float h11 = Hash(Wx(x0 + 1), Wy(y0 + 1));
            // Tiles across u and v in 0..1 only when the coordinate scale equals the period, as in
            // Grain's 6/6, 24/24, 90/90 and 260/260.
            return Mathf.Lerp(Mathf.Lerp(h00, h10, fx), Mathf.Lerp(h01, h11, fx), fy);
        }

        // Волокно дерева: шум, вытянутый вдоль u.
        internal static float Grain(float u, float v, int seed)
            => Noise(u * 6f + seed * 7, v * 90f, 6, 90) * 0.6f + Noise(u * 24f + seed * 3, v * 260f, 24, 260) * 0.4f;
    }
}
