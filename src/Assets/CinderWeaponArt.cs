/*
 * Builds and caches the weapon render materials: fixed procedural finishes, eight resource-backed
 * DIY slots and one slot per distinct real-weapon mesh group, plus three procedural effect
 * textures. Materials first generates the shared procedural textures through MakeTextures, then
 * fills an array whose first Count entries follow the constants below and whose tail follows
 * RealNames order. DiySlot maps a mesh material name to an index in that same array, so both must
 * agree on the ordering. ViewModelMaterials clones that array once for view models. Every result
 * is cached in a static field, so the template and hq flag of the first call hold for all later
 * calls.
 */
using System.Collections.Generic;
using GaldaLix.Shared;
using UnityEngine;

namespace GaldaLix.Client
{
    public static class WeaponArt
    {
        /// <summary>
        /// Slot indices into the Materials array. DiySteel..DiyBlade must stay in DiyNames order,
        /// because DiySlot and Materials both use DiySteel + i. Count is where the real-weapon
        /// slots begin.
        /// </summary>
        public const int Parkerized = 0, Blued = 1, Polymer = 2, WoodWorn = 3, WoodRaw = 4,
            Bright = 5, Rusty = 6, Olive = 7, Brass = 8, Wrap = 9, Glow = 10,
            Bore = 11, Copper = 12, Ivory = 13,
            DiySteel = 14, DiyRust = 15, DiyPaint = 16, DiyWood = 17,
            DiyRope = 18, DiyTape = 19, DiyDuct = 20, DiyBlade = 21, Count = 22;

        /// <summary>
        /// Filled lazily by RealNames and kept for the rest of the run.
        /// </summary>
        static string[] _realNames;
        /// <summary>
        /// _mats holds the main slots and _vm the view-model copies; both stay null until their
        /// first request.
        /// </summary>
        static Material[] _mats, _vm;
        public static readonly string[] DiyNames = { "diy_steel", "diy_rust", "diy_paint", "diy_wood", "diy_rope", "diy_tape", "diy_duct", "diy_blade" };
        // which material slot renders this mesh material? Unknown names → -1 (plain template material).
        public static int DiySlot(string materialName)
        {
            // Null or empty names get the plain template material.
            if (string.IsNullOrEmpty(materialName)) return -1;
            // Prefix match, so duplicate-suffixed names such as "diy_paint.001" still resolve: i =
            // 2 gives 14 + 2 = 16, which is DiyPaint.
            for (int i = 0; i < DiyNames.Length; i++) if (materialName.StartsWith(DiyNames[i])) return DiySteel + i;
            if (materialName.StartsWith("real_")) // real_<Model>.000 — '.' separates the glTF mesh-instance duplicate suffix
            {
                // Trims at the first space or dot, so "real_X.000" becomes "real_X"; with no
                // separator, IndexOfAny returns -1 and the whole name is kept.
                string m = materialName; int dot = m.IndexOfAny(new[] { ' ', '.' }); if (dot > 0) m = m.Substring(0, dot);
                // The trimmed name still carries "real_", so only Model values spelled with that
                // prefix can match.
                var names = RealNames;
                // Real slots follow the fixed ones: the third real name (i = 2) maps to 22 + 2 =
                // 24.
                for (int i = 0; i < names.Length; i++) if (m == names[i]) return Count + i;
            }
            return -1;
        }
        // distinct glTF mesh groups among aliased real weapons, in a fixed order (slot index stays stable)
        public static string[] RealNames { get
        {
            if (_realNames != null) return _realNames;
            var list = new List<string>();
            // Scans item ids 1 through 101 in ascending order, so a model's slot depends on the
            // first id that uses it.
            for (byte id = 1; id < 102; id++)
            {
                // Skips ids with no data, and ids whose data reports a different Item, which means
                // they resolve to another item's entry.
                var d = WeaponAnchors.GetReal((ItemId)id); if (d == null || (byte)d.Item != id) continue; // skip shared-handle aliases
                // Deduplicates while keeping first-seen order, so slot indices stay stable between
                // runs.
                if (!list.Contains(d.Model)) list.Add(d.Model);
            }
            // The assignment caches the array, and the same array is returned.
            return _realNames = list.ToArray();
        } }
        /// <summary>
        /// Materials sizes its array with this count, so every index DiySlot can return has an
        /// entry.
        /// </summary>
        public static int SlotCount => Count + RealNames.Length;

        // ---- view model materials: same slots, same params, optional view-model shader; cached ----
        public static Material[] ViewModelMaterials(Material template, bool hq)
        {
            // Once built, later calls return the cache and ignore template and hq.
            if (_vm != null) return _vm;
            var main = Materials(template, hq);
            // The shader is optional; if it fails to load, the copies keep the main material's
            // shader.
            var sh = Resources.Load<Shader>("CinderWeaponVM");
            _vm = new Material[main.Length];
            for (int i = 0; i < main.Length; i++)
            {
                // Each copy starts from the finished main material, so it carries the same
                // textures and parameters, with " (view)" appended to the name.
                _vm[i] = new Material(main[i]) { name = main[i].name + " (view)" };
                if (sh != null) _vm[i].shader = sh;
            }
            return _vm;
        }

        // Resources sheets: albedo, normal and mask per item.
        static Material MakeDiy(Material template, string name, bool hq, string folder = "DiyWeapons/Tex/")
        {
            // Each of the three sheets is loaded as folder + name + suffix, e.g.
            // "DiyWeapons/Tex/diy_rope_albedo", and any of them may be null.
            var mat = new Material(template) { name = name, enableInstancing = true };
            var albedo = Resources.Load<Texture2D>(folder + name + "_albedo");
            var normal = Resources.Load<Texture2D>(folder + name + "_normal");
            var mask = Resources.Load<Texture2D>(folder + name + "_mask");
            mat.SetColor("_BaseColor", Color.white);
            mat.SetFloat("_VertexColor", 1f);
            mat.SetTexture("_BaseMap", albedo != null ? albedo : Texture2D.whiteTexture);
            mat.SetTextureScale("_BaseMap", Vector2.one);
            mat.SetFloat("_Metallic", mask != null ? 1f : 0.3f);    // mask missing → fall back to the old metal look
            mat.SetFloat("_Smoothness", mask != null ? 1f : 0.4f);
            mat.SetFloat("_OcclusionStrength", 1f);
            // With a mask, metallic and smoothness are set to 1 and the mask is bound; without
            // one, the 0.3/0.4 constants are used with a white mask.
            mat.SetTexture("_MaskMap", mask != null ? mask : Texture2D.whiteTexture);
            mat.SetColor("_EmissionColor", Color.black);
            // lowest quality tier: no normal map (_BumpScale 0)
            if (normal != null && MobileQuality.Current != Settings.Low) { mat.SetTexture("_BumpMap", normal); mat.SetFloat("_BumpScale", 1f); }
            else { mat.SetTexture("_BumpMap", null); mat.SetFloat("_BumpScale", 0f); }
            // _Veins is set only when the template's shader declares it; the two keywords are
            // disabled in either case.
            if (mat.HasProperty("_Veins")) mat.SetFloat("_Veins", 0f);
            mat.DisableKeyword("_VEINS"); mat.DisableKeyword("_WIND");
            return mat;
        }

        /// <summary>
        /// Shared builder for the procedural finishes. It reads the static _mask, so MakeTextures
        /// must have run first, as Materials ensures.
        /// </summary>
        static Material Make(Material template, string name, Color color, float metallic, float smooth,
            Texture2D albedo, Texture2D normal, float tiling, float bump, Vector2? tile2 = null)
        {
            var m = new Material(template) { name = name, enableInstancing = true };
            m.SetColor("_BaseColor", color);
            m.SetFloat("_VertexColor", 1f);
            m.SetFloat("_Metallic", metallic);
            m.SetFloat("_Smoothness", smooth);
            m.SetFloat("_OcclusionStrength", 1f);
            m.SetColor("_EmissionColor", Color.black);
            m.SetTexture("_BaseMap", albedo != null ? albedo : Texture2D.whiteTexture);
            // A non-null tile2 overrides uniform tiling: tiling 7 gives (7, 7), while the wood
            // slots pass (3, 14).
            m.SetTextureScale("_BaseMap", tile2 ?? Vector2.one * tiling);
            m.SetTexture("_MaskMap", _mask);
            // Non-hq builds pass null normal textures, so those materials end up with a bump scale
            // of 0.
            if (normal != null) { m.SetTexture("_BumpMap", normal); m.SetFloat("_BumpScale", bump); }
            else m.SetFloat("_BumpScale", 0f);
            if (m.HasProperty("_Veins")) m.SetFloat("_Veins", 0f);
            m.DisableKeyword("_VEINS"); m.DisableKeyword("_WIND");
            return m;
        }

        // ---------------------------------------------------------------- textures
        const int N = 128;
        /// <summary>
        /// Created by MakeTextures as N-by-N RGBA textures; the hq-only normal textures stay null
        /// otherwise.
        /// </summary>
        static Texture2D _noise, _noiseN, _grain, _grainN, _stippleN, _rust, _mask, _wear;

        static float Hash(int x, int y, int seed)
        {
            unchecked
            {
                // Integer mixing hash. unchecked lets the multiplies wrap instead of throwing.
                int h = x * 374761393 + y * 668265263 + seed * 0x7fffffff;
                h = (h ^ (int)((uint)h >> 13)) * 1274126177;
                // Keeps the low 24 bits, 0..16777215, so the division gives a value in [0, 1].
                h = (h ^ (int)((uint)h >> 16)) & 0xFFFFFF;
                return h / (float)0xFFFFFF;
            }
        }
        // tileable value noise
        static float Value(float x, float y, int p, int seed)
        {
            int xi = Mathf.FloorToInt(x), yi = Mathf.FloorToInt(y);
            float tx = x - xi, ty = y - yi;
            // Smoothstep fade 3t² − 2t³ gives zero slope at lattice points, so cell borders show
            // no creases.
            tx = tx * tx * (3 - 2 * tx); ty = ty * ty * (3 - 2 * ty);
            // Lattice coordinates wrap modulo p, with the double modulo for negatives: xi = −1 and
            // p = 4 give 3. Noise at x and x + p is therefore equal, and Fbm's u * p scaling gives
            // a period of 1 in u.
            int x0 = ((xi % p) + p) % p, y0 = ((yi % p) + p) % p, x1 = (x0 + 1) % p, y1 = (y0 + 1) % p;
            float a = Hash(x0, y0, seed), b = Hash(x1, y0, seed), c = Hash(x0, y1, seed), d = Hash(x1, y1, seed);
            return Mathf.Lerp(Mathf.Lerp(a, b, tx), Mathf.Lerp(c, d, tx), ty);
        }
        static float Fbm(float u, float v, int baseP, int octaves, int seed)
        {
            // Each octave doubles the frequency and halves the weight. Dividing by the summed
            // weights keeps the result in [0, 1]; for 3 octaves, norm = 0.875.
            float sum = 0, amp = 0.5f, norm = 0; int p = baseP;
            for (int o = 0; o < octaves; o++)
            {
                // The seed offset gives each octave different hash values.
                sum += Value(u * p, v * p, p, seed + o * 17) * amp; norm += amp; amp *= 0.5f; p *= 2;
            }
            // octaves must be positive, since zero octaves gives 0/0. All callers here pass at
            // least 2.
            return sum / norm;
        }

        static Texture2D New(string name, bool linear)
        {
            // Mipmaps are on. The linear flag is true for the normal and mask data, and false for
            // the colour textures, which are sampled as sRGB.
            var t = new Texture2D(N, N, TextureFormat.RGBA32, true, linear) { name = name };
            // Repeat wrap relies on the generated patterns tiling at u, v = 1.
            t.wrapMode = TextureWrapMode.Repeat; t.filterMode = FilterMode.Trilinear; t.anisoLevel = 4;
            return t;
        }

        static Texture2D Gray(string name, System.Func<float, float, float> f)
        {
            var t = New(name, false);
            var px = new Color32[N * N];
            for (int y = 0; y < N; y++)
                for (int x = 0; x < N; x++)
                {
                    // Samples at x/N, so u stays in [0, 1), then clamps and scales: 0.95 becomes
                    // 242.
                    byte b = (byte)(Mathf.Clamp01(f(x / (float)N, y / (float)N)) * 255);
                    px[y * N + x] = new Color32(b, b, b, 255);
                }
            // Apply(true, true) builds the mipmaps and makes the texture non-readable, so its
            // pixels can't be read back afterwards.
            t.SetPixels32(px); t.Apply(true, true); return t;
        }

        static Texture2D Normal(string name, System.Func<float, float, float> h, float strength)
        {
            var t = New(name, true);
            var px = new Color32[N * N];
            var heights = new float[N * N];
            // Heights are computed once, so the four neighbour reads per pixel are array lookups.
            for (int y = 0; y < N; y++) for (int x = 0; x < N; x++) heights[y * N + x] = h(x / (float)N, y / (float)N);
            for (int y = 0; y < N; y++)
                for (int x = 0; x < N; x++)
                {
                    // Central differences wrap at the edges, so slopes on one border match the
                    // opposite border and tiling holds.
                    float dL = heights[y * N + (x + 1) % N] - heights[y * N + (x - 1 + N) % N];
                    float dU = heights[((y + 1) % N) * N + x] - heights[((y - 1 + N) % N) * N + x];
                    // strength scales the slope. A flat area gives (0, 0, 1), which encodes as
                    // (127, 127, 255).
                    var n = new Vector3(-dL * strength, -dU * strength, 1f).normalized;
                    byte r = (byte)((n.x * 0.5f + 0.5f) * 255), g = (byte)((n.y * 0.5f + 0.5f) * 255), bb = (byte)((n.z * 0.5f + 0.5f) * 255);
                    // The desktop packing moves X into alpha, keeps Y in green and forces red to
                    // 255.
                    px[y * N + x] = Settings.IsMobile ? new Color32(r, g, bb, 255) : new Color32(255, g, bb, r); // DXT5nm: R→alpha
                }
            t.SetPixels32(px); t.Apply(true, true); return t;
        }

        static void MakeTextures(bool hq)
        {
            // When hq is false, only the colour and mask textures are built and the normal maps
            // stay null.
            _noise = Gray("gun-noise", (u, v) => 0.9f + 0.1f * Fbm(u, v, 4, 4, 1));                 // faint grain for worn metal
            _wear = Gray("gun-wear", (u, v) => 0.92f + 0.08f * Fbm(u, v, 2, 3, 9));                // bluing / brass buff variation
            _noiseN = hq ? Normal("gun-noise-n", (u, v) => Fbm(u, v, 8, 3, 3), 2.5f) : null;
            _stippleN = hq ? Normal("gun-stipple-n", (u, v) => Value(u * 32, v * 32, 32, 5) * .7f + Value(u * 64, v * 64, 64, 6) * .3f, 3f) : null; // MQ: polymer stipple skipped

            // walnut grain — mostly HORIZONTAL: rings along v with a slow noise warp of the row coordinate,
            //   ~9 rings over v, with rare dark ticks stretched along u.
            _grain = New("gun-grain", false);
            // One buffer is reused for grain, rust and mask; each loop writes every entry before
            // upload.
            var gp = new Color32[N * N];
            for (int y = 0; y < N; y++)
                for (int x = 0; x < N; x++)
                {
                    float u = x / (float)N, v = y / (float)N;
                    float warp = Fbm(u, v, 2, 3, 21) * 2.2f;                         // grain wanders along u, stays horizontal overall
                    // |sin(πt)| has period 1 in t = 9v + warp, giving 9 crests over v. The warp
                    // comes from tileable noise, so v still wraps cleanly.
                    float rings = Mathf.Abs(Mathf.Sin((v * 9f + warp) * Mathf.PI));   // horizontal rings
                    // 1 − rings is near 1 only where the sine is near zero, and the sixth power
                    // narrows those crests into thin lines.
                    float gr = Mathf.Pow(1 - rings, 6f);                             // sharp crests → distinct horizontal rings
                    float tick = Value(u * 64, v * 16, 64, 23) > .86f ? .15f : 0f;   // rare dark blotches, long flat horizontal ticks
                    // Brightness factor: with no ring, no tick and noise 0.5, a = 1 − 0.06 = 0.94.
                    float a = 1 - gr * 0.45f - tick - .12f * Fbm(u, v, 4, 2, 25);
                    var col = new Color(0.33f, 0.14f, 0.065f) * a;
                    gp[y * N + x] = (Color32)new Color(col.r, col.g, col.b, 1);
                }
            _grain.SetPixels32(gp); _grain.Apply(true, true);
            // Uses the same ring formula and warp seed as the albedo, with power 4, so the bumps
            // line up with the painted rings.
            _grainN = hq ? Normal("gun-grain-n", (u, v) => Mathf.Pow(1 - Mathf.Abs(Mathf.Sin((v * 9f + Fbm(u, v, 2, 3, 21) * 2.2f) * Mathf.PI)), 4f), 1.2f) : null;

            // rusty pipe — patchy iron oxide with bare metal showing through
            _rust = New("gun-rust", false);
            for (int y = 0; y < N; y++)
                for (int x = 0; x < N; x++)
                {
                    float u = x / (float)N, v = y / (float)N;
                    // Noise below 0.56 shows bare metal, above 0.78 full oxide, and values between
                    // blend smoothly.
                    float patch = Mathf.SmoothStep(.56f, .78f, Fbm(u, v, 3, 4, 31));
                    var metal = new Color(0.42f, 0.42f, 0.41f) * (0.85f + 0.15f * Fbm(u, v, 8, 2, 33));
                    var oxide = new Color(0.36f, 0.17f, 0.07f) * (0.7f + 0.3f * Fbm(u, v, 16, 2, 35));
                    var c = Color.Lerp(metal, oxide, patch);
                    gp[y * N + x] = (Color32)new Color(c.r, c.g, c.b, 1);
                }
            _rust.SetPixels32(gp); _rust.Apply(true, true);

            // microtexture breakup mask used on every material
            _mask = New("gun-mask", true);
            for (int y = 0; y < N; y++)
                for (int x = 0; x < N; x++)
                {
                    // Only alpha varies, between 0.75 and 1; RGB stays white.
                    float m = .75f + .25f * Fbm(x / (float)N, y / (float)N, 4, 3, 41);
                    gp[y * N + x] = new Color32(255, 255, 255, (byte)(m * 255));
                }
            _mask.SetPixels32(gp); _mask.Apply(true, true);
        }

        public static Material[] Materials(Material template, bool hq)
        {
            // Cached after the first build, so hq affects only the first call.
            if (_mats != null) return _mats;
            // Must run before any Make call, because Make binds _mask.
            MakeTextures(hq);
            _mats = new Material[SlotCount];
            _mats[Parkerized] = Make(template, "Gun parkerized", new Color(.12f, .122f, .125f), 0.5f, 0.38f, _noise, _noiseN, 7f, 0.12f);
            _mats[Blued] = Make(template, "Gun blued", new Color(.075f, .08f, .095f), 0.9f, 0.68f, _wear, _noiseN, 4f, 0.15f);
            _mats[Polymer] = Make(template, "Gun polymer", new Color(.075f, .075f, .072f), 0.0f, 0.36f, _noise, _stippleN, 30f, 0.55f);
            _mats[WoodWorn] = Make(template, "Gun wood", new Color(1f, 1f, 1f), 0.0f, 0.62f, _grain, _grainN, 3f, 0.35f, new Vector2(3f, 14f));
            _mats[WoodRaw] = Make(template, "Raw wood", new Color(.92f, .88f, .82f), 0.0f, 0.22f, _grain, _grainN, 3f, 0.7f, new Vector2(2.5f, 11f));
            // Replaces the base colour passed to Make with one whose components exceed 1; the
            // grain albedo is multiplied by it.
            _mats[WoodRaw].SetColor("_BaseColor", new Color(1.85f, 2.8f, 3.9f));
            _mats[Bright] = Make(template, "Gun bright steel", new Color(.62f, .63f, .65f), 1.0f, 0.78f, _wear, _noiseN, 5f, 0.08f);
            _mats[Rusty] = Make(template, "Gun rusty pipe", Color.white, 0.45f, 0.3f, _rust, _noiseN, 4f, 0.6f);
            _mats[Olive] = Make(template, "Gun olive paint", new Color(.34f, .36f, .22f), 0.05f, 0.4f, _wear, _noiseN, 3f, 0.25f);
            _mats[Brass] = Make(template, "Brass", new Color(.78f, .58f, .3f), 1.0f, 0.72f, _wear, _noiseN, 6f, 0.05f);
            _mats[Wrap] = Make(template, "Grip wrap", new Color(.06f, .065f, .08f), 0f, 0.18f, _noise, _stippleN, 40f, 1f);

            // reticle dot shares the same models: emissive green
            _mats[Glow] = Make(template, "Sight dot", new Color(.85f, .95f, .6f), 0f, 0.6f, null, null, 1f, 0f);
            // The emission has a green component above 1; Make left every other material's
            // emission black.
            _mats[Glow].SetColor("_EmissionColor", new Color(.5f, 1.2f, .3f));

            // bore, copper jacket and ray-skin grip
            _mats[Bore] = Make(template, "Bore", new Color(.015f, .015f, .016f), 0.6f, 0.25f, null, null, 1f, 0f);
            // No normal map is passed, so the bump scale is 0.
            _mats[Copper] = Make(template, "Copper jacket", new Color(.8f, .45f, .3f), 1f, 0.65f, _wear, null, 6f, 0f);
            _mats[Ivory] = Make(template, "Ray skin", new Color(.78f, .75f, .68f), 0f, 0.3f, _noise, _stippleN, 60f, 0.8f);
            // 8 DIY material slots — Resources sheets (MakeDiy)
            for (int i = 0; i < DiyNames.Length; i++) _mats[DiySteel + i] = MakeDiy(template, DiyNames[i], hq);
            // mesh-imported real weapons
            for (int i = 0; i < RealNames.Length; i++) _mats[Count + i] = MakeDiy(template, RealNames[i], hq, "RealWeapons/Tex/");
            return _mats;
        }

        // ---- effect textures (procedural, no asset dependencies) ----
        static Texture2D _soft, _flash, _smoke;
        /// <summary>
        /// Radial soft-dot sprite, built on first access and cached.
        /// </summary>
        public static Texture2D Soft
        {
            get
            {
                if (_soft != null) return _soft;
                var t = _soft = new Texture2D(64, 64, TextureFormat.RGBA32, true) { name = "fx-soft" };
                t.wrapMode = TextureWrapMode.Clamp;
                var px = new Color32[64 * 64];
                for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++)
                    {
                        // Maps pixel centres to [−1, 1]; x = 0 gives 0.5/32 − 1 ≈ −0.984.
                        float dx = (x + .5f) / 32 - 1, dy = (y + .5f) / 32 - 1;
                        // Alpha is 1 at the centre and 0 at radius 1 and beyond, so the corners
                        // are transparent.
                        float r = Mathf.Clamp01(1 - Mathf.Sqrt(dx * dx + dy * dy));
                        r = r * r * (3 - 2 * r);
                        px[y * 64 + x] = new Color32(255, 255, 255, (byte)(r * 255));
                    }
                t.SetPixels32(px); t.Apply(true, true); return t;
            }
        }
        public static Texture2D Flash
        {
            get
            {
                if (_flash != null) return _flash;
                var t = _flash = new Texture2D(N, N, TextureFormat.RGBA32, true) { name = "fx-flash" };
                t.wrapMode = TextureWrapMode.Clamp;
                var px = new Color32[N * N];
                for (int y = 0; y < N; y++) for (int x = 0; x < N; x++)
                    {
                        // Divides by 64 so the 128-pixel texture spans [−1, 1].
                        float dx = (x + .5f) / 64 - 1, dy = (y + .5f) / 64 - 1;
                        float d = Mathf.Sqrt(dx * dx + dy * dy), ang = Mathf.Atan2(dy, dx);
                        // cos(2·angle) raised to the sixth power gives four narrow lobes, and the
                        // sin(7·angle) term varies their length.
                        float star = Mathf.Pow(Mathf.Abs(Mathf.Cos(ang * 2f + .3f)), 6f) * (.75f + .25f * Mathf.Sin(ang * 7f));
                        // The bright core fades to zero at d ≈ 0.385.
                        float core = Mathf.Clamp01(1 - d * 2.6f);
                        // Spike reach runs from 0.35 to 0.95 depending on star, roughened by noise
                        // over angle and distance.
                        float spike = Mathf.Clamp01(1 - d / (.35f + .6f * star)) * (.55f + .45f * Value(ang * 6 + 20, d * 8, 64, 51));
                        float a = Mathf.Clamp01(core * 1.2f + spike);
                        // Colour shifts from orange at the rim toward near-white in the core.
                        var warm = Color.Lerp(new Color(1, .45f, .1f), new Color(1, .95f, .75f), Mathf.Clamp01(core * 1.6f));
                        px[y * N + x] = (Color32)new Color(warm.r, warm.g, warm.b, a);
                    }
                t.SetPixels32(px); t.Apply(true, true); return t;
            }
        }
        public static Texture2D Smoke
        {
            get
            {
                if (_smoke != null) return _smoke;
                var t = _smoke = new Texture2D(64, 64, TextureFormat.RGBA32, true) { name = "fx-smoke" };
                t.wrapMode = TextureWrapMode.Clamp;
                var px = new Color32[64 * 64];
                for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++)
                    {
                        float u = (x + .5f) / 64, v = (y + .5f) / 64;
                        float dx = u * 2 - 1, dy = v * 2 - 1;
                        float r = Mathf.Sqrt(dx * dx + dy * dy);
                        float n = Fbm(u, v, 4, 4, 61);
                        // A soft disc perturbed by noise, clamped to [0, 1]. Squaring then fades
                        // the edges further: 0.5 becomes 0.25.
                        float a = Mathf.Clamp01((1 - r) * 1.6f - .25f + (n - .5f) * .9f);
                        a = a * a;
                        // Gray brightness follows the same noise, from 0.75 to 1.
                        float g = .75f + .25f * n;
                        px[y * 64 + x] = (Color32)new Color(g, g, g, a);
                    }
                t.SetPixels32(px); t.Apply(true, true); return t;
            }
        }
    }
}
