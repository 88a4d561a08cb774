/*
 * Builds the client-side scenery of monuments by turning each layout's boxes and features into
 * vertex, normal, UV and index lists kept per material and per 8 m ground cell, then turning each
 * non-empty list set into one mesh with its own renderer. The constructor runs Build for every
 * layout and calls Flush once at the end, so geometry from neighbouring monuments that shares a
 * material and a cell is merged. The geometry helpers Quad, Tri, Box, OBox, Bar and Cyl all append
 * through Get, which picks the accumulator from the material and a point. Lamps add Unity lights
 * recorded with a day and a night intensity, and Update blends those and the shared window
 * emission from a day fraction. Materials come from the art set when it supplies one, otherwise
 * from flat-coloured copies of the fallback material cached per kind.
 */
using System.Collections.Generic;
using GaldaLix.Shared;
using UnityEngine;
using UnityEngine.Rendering;

namespace GaldaLix.Client
{
    /// <summary>Client-side visuals for monuments: the layout's boxes and features are built into meshes
    /// batched by material and cell, with lamps whose intensity follows the time of day.</summary>
    public sealed class MonumentView
    {
        /// <summary>Size in metres of a batching chunk.</summary>
        const float Cell = 8;

        /// <summary>
        /// Parent of every mesh, light and wreck object created here; it is itself placed under the
        /// transform passed to the constructor.
        /// </summary>
        readonly Transform _root;
        /// <summary>
        /// Read once in the constructor and possibly null; every use checks it, directly or with
        /// `?.`, and falls back to the flat materials from Mat.
        /// </summary>
        readonly MonumentArt _art;
        /// <summary>
        /// Base material cloned for the flat per-kind materials and for fallback glow, and handed
        /// to the wreck materials.
        /// </summary>
        readonly Material _fallback;
        /// <summary>
        /// When set, AddLight refuses lights past a small count.
        /// </summary>
        readonly bool _mobile;
        /// <summary>
        /// Created by the first Window feature with seed 0. Update changes its emission, and Update
        /// skips that step while this is still null.
        /// </summary>
        Material _windowLit;
        /// <summary>
        /// Cloned from the steel material by Galvanised and then reused by stairs and railings.
        /// </summary>
        Material _galv;                       // made on first use
        /// <summary>
        /// Keyed by material and the packed cell key from Get; the lists fill during Build and the
        /// whole dictionary is emptied by Flush.
        /// </summary>
        readonly Dictionary<(Material, long), Acc> _acc = new();
        /// <summary>
        /// One flat material per kind, so every use of the same kind lands in the same batch key
        /// instead of making new materials.
        /// </summary>
        readonly Dictionary<MonMat, Material> _plain = new();
        /// <summary>
        /// Filled by AddLight; the mobile light caps count the entries in this list.
        /// </summary>
        readonly List<(Light, float, float)> _lights = new();        // light, day and night intensity
        readonly List<Material> _glow = new();
        /// <summary>
        /// Filled by CarPaint so each colour makes its tinted copy once.
        /// </summary>
        readonly Dictionary<MonMat, Material> _carPaint = new();   // tinted copies of the paint per colour

        /// <summary>
        /// The fields must be set and the root created before Build runs, because every geometry
        /// helper reads them. Flush comes only after all layouts, so meshes are built once for the
        /// whole set.
        /// </summary>
        public MonumentView(Transform parent, IReadOnlyList<MonumentLayout> monuments, Material fallback, bool mobile)
        {
            // May be null; each lookup below guards against that.
            _art = MonumentArt.Instance;
            _fallback = fallback;
            _mobile = mobile;
            // The root object that the Flush meshes, lights and wrecks are parented to.
            _root = new GameObject("Monuments").transform;
            // With worldPositionStays false the root keeps its identity local transform, so every
            // vertex coordinate is taken relative to the parent.
            _root.SetParent(parent, false);
            foreach (var m in monuments) Build(m);
            // A single Flush turns all accumulated geometry from every layout into meshes.
            Flush();
        }

        /// <summary>
        /// Blends every registered light and the window glass between day and night; expects to be
        /// called with the current fraction of the day.
        /// </summary>
        public void Update(float dayFraction)
        {
            // Animals.IsNight decides when the night intensity is used outright instead of a
            // blend.
            var night = Animals.IsNight(dayFraction);
            // Warmth peaks at midday and falls off either side. For example 0.5 gives 1.2 clamped
            // to 1, 0.3 gives 1 - 0.8 + 0.2 = 0.4, 0.25 gives 0.2, and 0.8 or 0.2 give 0.
            float warmth = Mathf.Clamp01(1 - Mathf.Abs(dayFraction - 0.5f) * 4 + 0.2f);
            foreach (var (l, day, nite) in _lights)
            {
                // By day the intensity moves from the night value towards the day value by warmth.
                // A hanging lamp (day 2.5, night 7) at warmth 0.4 gets 7 + (2.5 - 7) * 0.4 = 5.2,
                // and a mast lamp (day 0, night 6) is 0 at full warmth.
                float i = night ? nite : Mathf.Lerp(nite, day, warmth);
                // A light at or below 0.01 is disabled rather than left on at near zero, so
                // day-off lamps cost nothing by day.
                l.intensity = i; l.enabled = i > 0.01f;
            }
            // At night the glass emission drops to almost black; by day it scales with warmth,
            // from 0.15 times the base colour at warmth 0 to 0.5 times, (0.225, 0.25, 0.28), at
            // warmth 1.
            if (_windowLit != null)
                _windowLit.SetColor("_EmissionColor", night
                    ? new Color(0.02f, 0.02f, 0.025f)
                    : new Color(0.45f, 0.5f, 0.56f) * (0.15f + 0.35f * warmth));
        }

        /// <summary>
        /// Resolves a surface kind to a material in three steps: the art set's surface for that
        /// kind when the art set and that surface exist, otherwise the cached flat material,
        /// otherwise a new flat material that is then cached.
        /// </summary>
        Material Mat(MonMat m)
        {
            // A null result from the art set still falls through to the flat material.
            if (_art != null) { var a = _art.Surface(m); if (a != null) return a; }
            if (_plain.TryGetValue(m, out var p)) return p;
            // A copy of the fallback, named after the kind so meshes built from it can be told
            // apart in the hierarchy.
            p = new Material(_fallback) { name = "Mon " + m };
            // Vertex colour is switched off and the base colour set from the table below, so the
            // flat material shows one solid colour per kind.
            p.SetFloat("_VertexColor", 0);
            p.SetColor("_BaseColor", FallbackColor(m));
            // Stored before returning so later calls for the same kind get this exact instance and
            // batch together.
            return _plain[m] = p;
        }

        /// <summary>The given art material, or the flat material for `fallback` when there is none.</summary>
        Material Art(Material a, MonMat fallback) => a != null ? a : Mat(fallback);

        /// <summary>
        /// Flat colours for the fallback path. Kinds not listed, such as Steel, Glass, Paint or
        /// Roof, all get the same mid grey.
        /// </summary>
        static Color FallbackColor(MonMat m) => m switch
        {
            MonMat.Asphalt => new Color(0.20f, 0.20f, 0.21f),
            MonMat.Concrete or MonMat.Floor or MonMat.Plaster or MonMat.Barrier => new Color(0.55f, 0.55f, 0.53f),
            MonMat.Cladding => new Color(0.50f, 0.55f, 0.58f),
            MonMat.ContainerRed => new Color(0.5f, 0.14f, 0.10f),
            MonMat.ContainerBlue => new Color(0.12f, 0.25f, 0.42f),
            MonMat.ContainerGreen => new Color(0.20f, 0.33f, 0.20f),
            MonMat.Rail => new Color(0.78f, 0.60f, 0.10f),
            MonMat.Wood => new Color(0.45f, 0.35f, 0.24f),
            MonMat.Rubber => new Color(0.05f, 0.05f, 0.05f),
            _ => new Color(0.35f, 0.36f, 0.37f),
        };

        /// <summary>
        /// Finds or makes the accumulator for a material and the 8 m cell containing the given
        /// point; the height is ignored, so everything in a column of space shares a chunk.
        /// </summary>
        Acc Get(Material m, Vector3 at)
        {
            // The x cell index goes into the high 32 bits and the z cell index, cast to uint so a
            // negative value does not fill the high bits, into the low 32. For example (20, y, -3)
            // gives x cell 2 and z cell -1, so the key is 2 << 32 with all 32 low bits set.
            long key = (long)Mathf.FloorToInt(at.x / Cell) << 32 ^ (uint)Mathf.FloorToInt(at.z / Cell);
            // Accumulators are created on first use, so only cells that actually receive geometry
            // produce meshes.
            if (!_acc.TryGetValue((m, key), out var a)) _acc[(m, key)] = a = new Acc();
            return a;
        }

        /// <summary>One quad with explicit UVs. `cellAt` overrides the point that picks the batch chunk;
        /// by default it is the middle of the quad.</summary>
        void Quad(Material m, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector2 ua, Vector2 ub, Vector2 uc, Vector2 ud,
            Vector3? cellAt = null)
        {
            // The default chunk point is the middle of the diagonal a to c, which is the quad's
            // centre when the four points form a parallelogram.
            var acc = Get(m, cellAt ?? (a + c) * 0.5f);
            // One flat normal from the winding a, b, c is given to all four corners, so each quad
            // shades flat.
            var n = Vector3.Cross(b - a, c - a).normalized;
            // The current vertex count is the base index for this quad's two triangles.
            int v = acc.V.Count;
            acc.V.Add(a); acc.V.Add(b); acc.V.Add(c); acc.V.Add(d);
            for (int i = 0; i < 4; i++) acc.N.Add(n);
            acc.UV.Add(ua); acc.UV.Add(ub); acc.UV.Add(uc); acc.UV.Add(ud);
            // Two triangles, a-b-c and a-c-d, sharing the a to c diagonal; both keep the same
            // winding as the normal.
            acc.T.Add(v); acc.T.Add(v + 1); acc.T.Add(v + 2); acc.T.Add(v); acc.T.Add(v + 2); acc.T.Add(v + 3);
        }

        /// <summary>World-locked UV on the two axes a face spans, picked from its normal, so neighbouring
        /// faces line up wherever they meet.</summary>
        static Vector2 WorldUV(Vector3 p, Vector3 n)
        {
            // Projects a point onto the plane most facing the normal, with ties going to the
            // earlier test. A wall facing z, n = (0, 0, 1), gets (x, y); one facing x gets (z, y);
            // a floor gets (x, z). A wall at exactly 45 degrees between x and z uses (z, y).
            float ax = Mathf.Abs(n.x), ay = Mathf.Abs(n.y), az = Mathf.Abs(n.z);
            // The horizontal check wins on ties, so a face tilted exactly 45 degrees from vertical
            // still maps as a top.
            if (ay >= ax && ay >= az) return new Vector2(p.x, p.z);      // top and bottom
            // Walls facing mostly along z use x for U; the rest use z.
            if (ax < az) return new Vector2(p.x, p.y);
            return new Vector2(p.z, p.y);
        }

        /// <summary>A quad with world-locked UVs.</summary>
        void WQuad(Material m, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3? cellAt = null)
        {
            // The normal is computed the same way Quad computes it, so the chosen projection
            // matches the face's shading.
            var n = Vector3.Cross(b - a, c - a).normalized;
            Quad(m, a, b, c, d, WorldUV(a, n), WorldUV(b, n), WorldUV(c, n), WorldUV(d, n), cellAt);
        }

        /// <summary>
        /// An axis-aligned box from `lo` to `hi`. All six faces wind so their normals point
        /// outward, the top can use a separate material and the bottom is drawn only on request.
        /// </summary>
        void Box(Material m, Vector3 lo, Vector3 hi, Material top = null, bool bottom = false)
        {
            // Picks the low or high coordinate on each axis from 0 or 1 flags, so the faces below
            // read as corner codes.
            Vector3 P(int x, int y, int z) => new(x == 0 ? lo.x : hi.x, y == 0 ? lo.y : hi.y, z == 0 ? lo.z : hi.z);
            Vector3 c = (lo + hi) * 0.5f;      // batch by the middle of the box, not a corner of it
            // The four sides in the order -z, +z, -x, +x; for example the first gives a normal of
            // (0, 0, -1) from its corner order.
            WQuad(m, P(0, 0, 0), P(0, 1, 0), P(1, 1, 0), P(1, 0, 0), c);
            WQuad(m, P(1, 0, 1), P(1, 1, 1), P(0, 1, 1), P(0, 0, 1), c);
            WQuad(m, P(0, 0, 1), P(0, 1, 1), P(0, 1, 0), P(0, 0, 0), c);
            WQuad(m, P(1, 0, 0), P(1, 1, 0), P(1, 1, 1), P(1, 0, 1), c);
            // Platforms pass a floor or grate material here, so only the upper surface differs
            // from the sides.
            WQuad(top ?? m, P(0, 1, 0), P(0, 1, 1), P(1, 1, 1), P(1, 1, 0), c);
            // The underside is off by default because boxes resting on the ground never show it;
            // Build asks for it on raised slabs.
            if (bottom) WQuad(m, P(0, 0, 1), P(0, 0, 0), P(1, 0, 0), P(1, 0, 1), c);
        }

        /// <summary>
        /// Takes the corner coordinates in any order; Min and Max sort each pair, so Box(m, 2, 1,
        /// ...) spans x from 1 to 2. Callers that step by a negative sign, such as Window, rely on
        /// this.
        /// </summary>
        void Box(Material m, float x0, float x1, float y0, float y1, float z0, float z1, Material top = null, bool bottom = false)
            => Box(m, new Vector3(Mathf.Min(x0, x1), Mathf.Min(y0, y1), Mathf.Min(z0, z1)),
                      new Vector3(Mathf.Max(x0, x1), Mathf.Max(y0, y1), Mathf.Max(z0, z1)), top, bottom);

        /// <summary>A box of `size` centred on `c` and turned by `rot`, UVs in metres along each face.</summary>
        void OBox(Material m, Vector3 c, Quaternion rot, Vector3 size)
        {
            // Half size, so P can map unit-cube corners from -1 to 1 through the rotation around
            // the centre.
            var h = size * 0.5f;
            Vector3 P(float x, float y, float z) => c + rot * new Vector3(x * h.x, y * h.y, z * h.z);
            // Local sizes along x, y and z, used directly as UV extents so textures keep a scale
            // in metres.
            float su = size.x, sv = size.y, sw = size.z;
            // Each face gets UVs from (0, 0) to its own width and height, and every face is
            // batched at the box centre `c` so the box stays in one chunk.
            void F(Vector3 a, Vector3 b, Vector3 c2, Vector3 d, float su, float sv)
                => Quad(m, a, b, c2, d, new Vector2(0, 0), new Vector2(0, sv), new Vector2(su, sv), new Vector2(su, 0), c);
            // Faces on local z use width by height, faces on local x use depth by height and the
            // top and bottom use width by depth; a 0.36 by 0.16 by 0.7 box gets 0.36 by 0.16, 0.7
            // by 0.16 and 0.36 by 0.7 UV extents.
            F(P(-1, -1, -1), P(-1, 1, -1), P(1, 1, -1), P(1, -1, -1), su, sv);   // -z
            F(P(1, -1, 1), P(1, 1, 1), P(-1, 1, 1), P(-1, -1, 1), su, sv);       // +z
            F(P(-1, -1, 1), P(-1, 1, 1), P(-1, 1, -1), P(-1, -1, -1), sw, sv);   // -x
            F(P(1, -1, -1), P(1, 1, -1), P(1, 1, 1), P(1, -1, 1), sw, sv);       // +x
            F(P(-1, 1, -1), P(-1, 1, 1), P(1, 1, 1), P(1, 1, -1), su, sw);       // +y
            F(P(-1, -1, 1), P(-1, -1, -1), P(1, -1, -1), P(1, -1, 1), su, sw);   // -y
        }

        /// <summary>A bar between two points, `w` wide and `h` high (or `w` when `h` is negative).</summary>
        void Bar(Material m, Vector3 a, Vector3 b, float w, float h = -1)
        {
            // Builds the bar as an OBox whose local z runs from `a` to `b`.
            var d = b - a;
            // Bars shorter than 1 mm (squared length under 1e-6) are skipped, since LookRotation
            // needs a non-zero direction.
            if (d.sqrMagnitude < 1e-6f) return;
            // Within about 18 degrees of vertical (dot above 0.95) the up hint switches to
            // forward, so LookRotation never gets a direction nearly parallel to its up vector.
            var up = Mathf.Abs(Vector3.Dot(d.normalized, Vector3.up)) > 0.95f ? Vector3.forward : Vector3.up;
            // Width runs on local x and height on local y; Bar(m, a, b, 0.04f, 0.32f) gives a
            // strip 4 cm thick and 32 cm tall, while the default height of -1 makes a square
            // section.
            OBox(m, (a + b) * 0.5f, Quaternion.LookRotation(d, up), new Vector3(w, h < 0 ? w : h, d.magnitude));
        }

        /// <summary>A cylinder from `a` to `b` with optional caps; `r2` tapers the `b` end.</summary>
        void Cyl(Material m, Vector3 a, Vector3 b, float r, int sides, bool caps = true, float r2 = -1)
        {
            // A negative `r2` means no taper: both ends take radius `r`.
            if (r2 < 0) r2 = r;
            // Builds an orthonormal frame around the axis: u is perpendicular to it, using the
            // world right vector instead of up when the axis is within about 25 degrees of
            // vertical, and v completes the frame.
            var n = (b - a).normalized;
            var t = n;
            var u = Vector3.Cross(t, Mathf.Abs(t.y) > 0.9f ? Vector3.right : Vector3.up).normalized;
            var v = Vector3.Cross(n, u);
            // Axis length, used as the V coordinate so textures run in metres along the cylinder.
            float ln = (b - a).magnitude;
            // Circumference at radius `r`, used as the U range so textures wrap in metres around
            // the `a` end.
            float circ = Mathf.PI * 2 * r;
            // UVs are local to the cylinder, and the whole cylinder goes to the chunk of its middle.
            Vector3 cell = (a + b) * 0.5f;
            // One side quad per segment; with 12 sides each segment spans 30 degrees.
            for (int i = 0; i < sides; i++)
            {
                float t0 = i / (float)sides * Mathf.PI * 2, t1 = (i + 1) / (float)sides * Mathf.PI * 2;
                var n0 = u * Mathf.Cos(t0) + v * Mathf.Sin(t0);
                var n1 = u * Mathf.Cos(t1) + v * Mathf.Sin(t1);
                // Arc length at each edge; radius 0.3 with 12 sides gives about 1.885 m around and
                // about 0.157 m per segment.
                float u0 = i / (float)sides * circ, u1 = (i + 1) / (float)sides * circ;
                // Every segment uses the same chunk point, so the whole cylinder ends up in one
                // accumulator; the base index is read again because caps add vertices between
                // segments.
                var acc = Get(m, cell);
                int vert = acc.V.Count;
                acc.V.Add(a + n0 * r); acc.V.Add(b + n0 * r2); acc.V.Add(b + n1 * r2); acc.V.Add(a + n1 * r);
                // Each edge takes its radial direction as the normal, so adjacent segments shade
                // as a smooth round surface although they share no vertices.
                acc.N.Add(n0); acc.N.Add(n0); acc.N.Add(n1); acc.N.Add(n1);
                acc.UV.Add(new Vector2(u0, 0)); acc.UV.Add(new Vector2(u0, ln));
                acc.UV.Add(new Vector2(u1, ln)); acc.UV.Add(new Vector2(u1, 0));
                acc.T.Add(vert); acc.T.Add(vert + 1); acc.T.Add(vert + 2);
                acc.T.Add(vert); acc.T.Add(vert + 2); acc.T.Add(vert + 3);
                // Caps are built as a fan, one triangle per segment from the axis point to the
                // rim, at each end; the `b` end uses the tapered radius.
                if (caps)
                {
                    // The two caps list their rim points in opposite order so they face opposite
                    // ways along the axis.
                    Tri(m, b, b + n1 * r2, b + n0 * r2, cell);
                    Tri(m, a, a + n0 * r, a + n1 * r, cell);
                }
            }
        }

        /// <summary>
        /// A single flat-shaded triangle with world-locked UVs, placed in the chunk of the given
        /// point rather than its own centre.
        /// </summary>
        void Tri(Material m, Vector3 a, Vector3 b, Vector3 c, Vector3 cell)
        {
            var acc = Get(m, cell);
            var n = Vector3.Cross(b - a, c - a).normalized;
            int v = acc.V.Count;
            acc.V.Add(a); acc.V.Add(b); acc.V.Add(c);
            acc.N.Add(n); acc.N.Add(n); acc.N.Add(n);
            acc.UV.Add(WorldUV(a, n)); acc.UV.Add(WorldUV(b, n)); acc.UV.Add(WorldUV(c, n));
            acc.T.Add(v); acc.T.Add(v + 1); acc.T.Add(v + 2);
        }

        /// <summary>
        /// Index-aligned vertex, normal and UV lists, plus triangle indices into V three per
        /// triangle. Every helper appends the same number of entries to V, N and UV so the lists
        /// stay in step.
        /// </summary>
        sealed class Acc { public readonly List<Vector3> V = new(), N = new(); public readonly List<Vector2> UV = new(); public readonly List<int> T = new(); }

        /// <summary>
        /// Turns each accumulator into a mesh with its own GameObject and renderer, one per
        /// material and cell.
        /// </summary>
        void Flush()
        {
            foreach (var kv in _acc)
            {
                var a = kv.Value;
                // Skips any accumulator that never received vertices, so no empty mesh is made.
                if (a.V.Count == 0) continue;
                // 16-bit indices address at most 65535 vertices, so batches above 65000 switch to
                // 32-bit indices.
                var mesh = new Mesh { name = "Monument", indexFormat = a.V.Count > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16 };
                mesh.SetVertices(a.V); mesh.SetNormals(a.N); mesh.SetUVs(0, a.UV); mesh.SetTriangles(a.T, 0);
                // Tangents are derived for normal-mapped materials. UploadMeshData(true) releases
                // the CPU copy, so these meshes can no longer be read or edited from script
                // afterwards.
                mesh.RecalculateTangents(); mesh.RecalculateBounds(); mesh.UploadMeshData(true);
                // Named after its material so batches can be found in the hierarchy.
                var go = new GameObject("Mon " + kv.Key.Item1.name);
                go.transform.SetParent(_root, false);
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                var mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterial = kv.Key.Item1;
                mr.shadowCastingMode = ShadowCastingMode.On;
                mr.receiveShadows = true;
                // Light probes are off and reflection probes are blended for these static meshes.
                mr.lightProbeUsage = LightProbeUsage.Off;
                mr.reflectionProbeUsage = ReflectionProbeUsage.BlendProbes;
            }
            // Cleared so a second Flush would not rebuild the same meshes; geometry added later
            // starts in fresh accumulators.
            _acc.Clear();
        }

        /// <summary>A deterministic hash in 0..1 for a seed and salt, so clutter is the same on every client.</summary>
        static float H(int seed, int salt) => GroundMap.Hash01(seed * 131 + salt * 7, salt * 31 - seed);

        /// <summary>
        /// Draws one layout: its boxes first, then its features, then the painted markings. A
        /// raised box gets its underside only when its bottom sits above the monument's base height
        /// by a margin: 0.5 m for most boxes and 0.05 m for steel decks, so with a base at 10 a
        /// steel deck at 10.3 gets one and a concrete slab there does not.
        /// </summary>
        void Build(MonumentLayout m)
        {
            // Fetched once here and reused for every floor or concrete platform below.
            var floor = Mat(MonMat.Floor);
            var concrete = Mat(MonMat.Concrete);
            foreach (var b in m.Boxes)
            {
                // Hidden boxes produce no geometry apart from sandbag boxes, which are drawn as
                // piled bags instead of a plain block.
                if (b.Hidden)
                {
                    if (b.Mat == MonMat.Sandbag) Sandbags(b);
                    continue;
                }
                var mat = Mat(b.Mat);
                // Floor and concrete platforms get concrete sides and a floor top.
                if (b.Platform && (b.Mat == MonMat.Floor || b.Mat == MonMat.Concrete))
                {
                    Tiled(concrete, b, floor, b.Y0 > m.Place.Y + 0.5f);
                    continue;
                }
                // Steel decks get a grate top over steel sides.
                if (b.Platform && b.Mat == MonMat.Steel) { Tiled(mat, b, Mat(MonMat.Grate), b.Y0 > m.Place.Y + 0.05f); continue; }   // gantry decks read as grating
                // Glass boxes draw nothing here.
                if (b.Mat == MonMat.Glass) continue;
                // Every other visible box is drawn in its own material, split into cell-sized
                // pieces.
                Tiled(mat, b, null, b.Y0 > m.Place.Y + 0.5f);
            }
            // Features see the whole layout as well, because Roof places its gables from the
            // monument's origin.
            foreach (var f in m.Features) Feature(m, f);
            // Markings go last, on top of the floors just built.
            Markings(m);
        }

        /// <summary>The box split into equal pieces no larger than a batch cell, so large slabs spread over
        /// the chunks they cover.</summary>
        void Tiled(Material mat, MonBox b, Material top, bool bottom)
        {
            // Piece counts are the span over 8 m rounded up, at least 1. A 20 m by 5 m slab makes
            // 3 by 1 pieces, each 6.667 m by 5 m, and each piece's centre then chooses its own
            // chunk.
            int nx = Mathf.Max(1, Mathf.CeilToInt((b.X1 - b.X0) / Cell));
            int nz = Mathf.Max(1, Mathf.CeilToInt((b.Z1 - b.Z0) / Cell));
            // Pieces are equal in size so seams fall evenly; a zero-width side still gives one
            // piece.
            float sx = (b.X1 - b.X0) / nx, sz = (b.Z1 - b.Z0) / nz;
            for (int i = 0; i < nx; i++)
                for (int j = 0; j < nz; j++)
                    Box(mat, b.X0 + i * sx, b.X0 + (i + 1) * sx, b.Y0, b.Y1, b.Z0 + j * sz, b.Z0 + (j + 1) * sz, top, bottom);
        }

        /// <summary>
        /// Sends each feature to the builder for its kind; a kind with no case here draws nothing,
        /// and Bumper is drawn inline as a plain rubber box.
        /// </summary>
        void Feature(MonumentLayout m, MonFeature f)
        {
            switch (f.Kind)
            {
                case MonFeatureKind.Stairs: Stairs(f); break;
                case MonFeatureKind.Rack: Rack(f); break;
                case MonFeatureKind.Container: Container(f); break;
                case MonFeatureKind.Railing: Railing(f); break;
                case MonFeatureKind.Fence: Fence(f); break;
                case MonFeatureKind.Lamp: Lamp(f); break;
                case MonFeatureKind.Forklift: Forklift(f); break;
                case MonFeatureKind.PalletStack: PalletStack(f); break;
                case MonFeatureKind.Barrels: Barrels(f); break;
                case MonFeatureKind.Spool: Spool(f); break;
                case MonFeatureKind.Barrier: Barrier(f); break;
                case MonFeatureKind.Trailer: Trailer(f); break;
                case MonFeatureKind.Desk: Desk(f); break;
                case MonFeatureKind.Locker: Locker(f); break;
                case MonFeatureKind.Roof: Roof(m, f); break;
                case MonFeatureKind.RollerDoor: RollerDoor(f); break;
                case MonFeatureKind.Tower: Tower(f); break;
                case MonFeatureKind.Window: Window(f); break;
                case MonFeatureKind.HangLamp: HangLamp(f); break;
                case MonFeatureKind.Tires: Tires(f); break;
                case MonFeatureKind.Bumper: Box(Mat(MonMat.Rubber), f.X0, f.X1, f.Y0, f.Y1, f.Z0, f.Z1); break;
                case MonFeatureKind.Gate: Gate(f); break;
                case MonFeatureKind.Debris: Debris(f); break;
                case MonFeatureKind.BoxPile: BoxPile(f); break;
                case MonFeatureKind.WallLamp: WallLamp(f); break;
                case MonFeatureKind.Car: Car(f); break;
                case MonFeatureKind.Truck: Truck(f); break;
            }
        }

        static Vector3 Lo(MonFeature f) => new(f.X0, f.Y0, f.Z0);
        /// <summary>
        /// The centre in x and z but the base height in y, so builders measure heights from the
        /// ground.
        /// </summary>
        static Vector3 Centre(MonFeature f) => new((f.X0 + f.X1) * 0.5f, f.Y0, (f.Z0 + f.Z1) * 0.5f);
        /// <summary>
        /// Quarter turns about y: 0 faces +z, 1 faces +x, 2 faces -z and 3 faces -x.
        /// </summary>
        static Quaternion Facing(int dir) => Quaternion.Euler(0, dir * 90, 0);

        /// <summary>Treads climbing in direction `Dir` across the feature's box, with a stringer, handrail,
        /// mid rail and posts on each side.</summary>
        void Stairs(MonFeature f)
        {
            // Treads, stringers and posts use steel or galvanised steel; only the handrail uses
            // the rail colour.
            var m = Mat(MonMat.Steel);
            Mat(MonMat.Grate);
            var rail = Mat(MonMat.Rail);
            // At least two steps even when the feature's count is smaller.
            int n = Mathf.Max(2, f.Count);
            // Directions 0 and 2 climb along z; 1 and 3 climb along x.
            bool z = f.Dir == 0 || f.Dir == 2;
            // Horizontal run and rise are split evenly. A run of 4 m, a rise of 2.4 m and 8 steps
            // give 0.5 m per step and 0.3 m per rise.
            float run = z ? f.Z1 - f.Z0 : f.X1 - f.X0;
            float step = run / n;
            float dy = (f.Y1 - f.Y0) / n;
            // The climbing direction matches Facing: 0 is +z, 1 +x, 2 -z and 3 -x.
            var rise = f.Dir == 0 ? Vector3.forward : f.Dir == 1 ? Vector3.right : f.Dir == 2 ? Vector3.back : Vector3.left;
            var across = z ? Vector3.right : Vector3.forward;
            float width = z ? f.X1 - f.X0 : f.Z1 - f.Z0;
            // The middle of the box edge where the climb starts, at the base height.
            Vector3 lo = new(f.Dir == 1 ? f.X0 : f.Dir == 3 ? f.X1 : (f.X0 + f.X1) * 0.5f, f.Y0,
                f.Dir == 0 ? f.Z0 : f.Dir == 2 ? f.Z1 : (f.Z0 + f.Z1) * 0.5f);
            // Fetched once here for the mid rails and posts of both sides.
            var galv = Galvanised();
            for (int i = 0; i < n; i++)
            {
                // Tread i sits at (i + 1) times the rise, so the first is one rise above the base
                // and the last reaches the top; in the example above tread 7 is at 2.4 m.
                var bottom = lo + rise * (i * step) + Vector3.up * ((i + 1) * dy);
                // Each tread stops 5 cm short of either side, is 6 cm deep along the climb and 4
                // mm thick; Box sorts the corners whatever the direction.
                var a = bottom - across * (width * 0.5f - 0.05f) + Vector3.up * 0.002f;
                var b = bottom + across * (width * 0.5f - 0.05f) + rise * 0.06f + Vector3.up * 0.006f;
                Box(m, a.x, b.x, a.y, b.y, a.z, b.z);
            }
            // Stringer, handrail, mid rail and a post about every 1.1 m along the slope, on both sides.
            var top = lo + rise * run + Vector3.up * (f.Y1 - f.Y0);
            // Slope length; the 4 m by 2.4 m example gives about 4.66 m, so ceil(4.24) = 5
            // intervals and six posts per side.
            float handrailRun = Vector3.Distance(lo, top);
            int posts = Mathf.Max(2, Mathf.CeilToInt(handrailRun / 1.1f));
            // Everything below is mirrored on both sides of the stair.
            foreach (float side in new[] { -1f, 1f })
            {
                // The stringer sits 2.5 cm outside the tread ends, 4 cm thick and 32 cm tall.
                var o = across * (side * (width * 0.5f + 0.025f));
                Bar(m, lo + o + Vector3.up * 0.02f, top + o + Vector3.up * 0.02f, 0.04f, 0.32f);
                // Rails and posts sit 7 cm outside the treads so they clear the stringer.
                var ro = across * (side * (width * 0.5f + 0.07f));
                // Handrail 1 m above the line from bottom to top.
                Bar(rail, lo + ro + Vector3.up * 1f, top + ro + Vector3.up * 1f, 0.055f, -1f);
                // Mid rail at 0.52 m.
                Bar(galv, lo + ro + Vector3.up * 0.52f, top + ro + Vector3.up * 0.52f, 0.035f, -1f);
                // The loop includes both ends, so there is a post at the foot and the head.
                for (int p = 0; p <= posts; p++)
                {
                    var at = Vector3.Lerp(lo, top, (float)p / posts) + ro;
                    // Each post runs from 12 cm below the slope line to the handrail height.
                    Bar(galv, at - Vector3.up * 0.12f, at + Vector3.up * 1f, 0.05f, -1f);
                }
            }
        }

        /// <summary>A lighter, more metallic copy of the steel for rails and posts, made once and shared.</summary>
        Material Galvanised()
        {
            // Cloned from the steel surface, art or flat, on the first call and kept for all later
            // calls.
            if (_galv != null) return _galv;
            _galv = new Material(Mat(MonMat.Steel)) { name = "Mon galvanised" };
            // Each property is set only when the shader has it, because the art material's shader
            // may not.
            if (_galv.HasProperty("_BaseColor")) _galv.SetColor("_BaseColor", new Color(0.56f, 0.58f, 0.6f));
            if (_galv.HasProperty("_Metallic")) _galv.SetFloat("_Metallic", 0.55f);
            if (_galv.HasProperty("_Smoothness")) _galv.SetFloat("_Smoothness", 0.4f);
            return _galv;
        }

        /// <summary>Back-to-back pallet racking along x: braced frames, beams at three levels and loads
        /// scattered on the beams by the seed.</summary>
        void Rack(MonFeature f)
        {
            // Frames and beams use the art set's rack materials when present, otherwise steel and
            // the rail colour.
            var frames = Art(_art?.RackBlue, MonMat.Steel);
            var beams = Art(_art?.RackOrange, MonMat.Rail);
            float run = f.X1 - f.X0;
            // Bays of roughly 2.75 m, at least one. A run of 8 m gives round(2.909) = 3 bays of
            // 2.667 m.
            int bays = Mathf.Max(1, Mathf.RoundToInt(run / 2.75f));
            float step = run / bays;
            float z0 = f.Z0, z1 = f.Z1, zm = (z0 + z1) * 0.5f;
            // Two frames back to back: outer uprights 4 cm in from each face and inner uprights 12
            // cm either side of the middle.
            float[] uprights = { z0 + 0.04f, zm - 0.12f, zm + 0.12f, z1 - 0.04f };
            // Beam heights above the base; the two lower levels leave 1.36 m between beams.
            float[] levels = { 0.12f, 1.48f, 2.84f };
            float top = f.Y1;
            // One frame more than bays, so both ends are closed.
            for (int b = 0; b <= bays; b++)
            {
                float x = f.X0 + b * step;
                // Keeps the end frames 5 cm inside the feature's x range.
                x = Mathf.Clamp(x, f.X0 + 0.05f, f.X1 - 0.05f);        // the far upright sits inside its box
                foreach (float uz in uprights)
                    Box(frames, x - 0.045f, x + 0.045f, f.Y0, top, uz - 0.045f, uz + 0.045f);
                // Side 0 braces uprights 0 and 1, side 1 braces uprights 2 and 3.
                for (int side = 0; side < 2; side++)                    // bracing in both frames
                {
                    float za = uprights[side * 2], zb = uprights[side * 2 + 1];
                    // Four 1 m panels starting 0.2 m up, each with a diagonal and a horizontal, so
                    // bracing reaches 4.2 m above the base.
                    for (int l = 0; l < 4; l++)
                    {
                        float yb = f.Y0 + 0.2f + l * 1f;
                        float yu = yb + 1f;
                        Bar(frames, new Vector3(x, yb, za), new Vector3(x, yu, zb), 0.03f);
                        Bar(frames, new Vector3(x, yb, za), new Vector3(x, yb, zb), 0.03f);
                    }
                }
            }
            // Beams at each level and up to two loads per side on each of them.
            for (int b = 0; b < bays; b++)
            {
                // Each beam stops 5 cm short of the uprights at either end.
                float bx0 = f.X0 + b * step, bx1 = bx0 + step;
                foreach (float level in levels)
                {
                    float y = f.Y0 + level;
                    // One beam along each of the four upright lines, so four per level.
                    foreach (float uz in uprights)
                        Box(beams, bx0 + 0.05f, bx1 - 0.05f, y, y + 0.12f, uz - 0.05f, uz + 0.05f);
                    for (int side = 0; side < 2; side++)
                        for (int slot = 0; slot < 2; slot++)
                        {
                            // The seed depends on the feature, bay, level, side and slot, so each
                            // load is the same on every client; for example level 1.48 contributes
                            // (int)14.8 = 14 times 7.
                            int seed = f.Seed * 997 + b * 41 + (int)(level * 10f) * 7 + side * 3 + slot;
                            // A slot whose hash falls under 0.18 stays empty.
                            if (H(seed, 1) < 0.18f) continue;
                            // Two slots per bay, centred at the quarter and three-quarter points
                            // of the bay.
                            float x = bx0 + (slot + 0.5f) * step * 0.5f;
                            // Loads sit centred between the two uprights of their frame.
                            float z = side == 0 ? (uprights[0] + uprights[1]) * 0.5f : (uprights[2] + uprights[3]) * 0.5f;
                            // Loads on the two lower levels get at most 1.24 m (1.36 less the 0.12
                            // m beam); on the top level the limit is the distance to the top less
                            // 0.27 m.
                            float maxH = (level < 2f ? 1.36f : top - y - 0.15f) - 0.12f;
                            // Load width is half the bay less 0.1 m, capped at 1.1 m, so a 2.667 m
                            // bay gives 1.1 m; the load sits on top of the beam.
                            Load(new Vector3(x, y + 0.12f, z), Mathf.Min(1.1f, step * 0.5f - 0.1f), 0.95f, maxH, seed, false);
                        }
                }
            }
        }

        /// <summary>A pallet with a load picked by the seed: a wrapped stack, cardboard boxes, four drums or a
        /// crate. `exact` makes the load fill `maxH` instead of a random height below it.</summary>
        void Load(Vector3 at, float w, float d, float maxH, int seed, bool exact = false)
        {
            // The pallet is 0.14 m tall, so the load starts at that height.
            Pallet(at, w, d);
            var baseAt = at + Vector3.up * 0.14f;
            // With `exact` the load fills the rest of `maxH`; otherwise it is 0.5 m plus up to 0.8
            // m from the hash, capped by `maxH`. With `maxH` 1.24 and a hash of 0.5 that is
            // min(1.1, 0.9) = 0.9 m.
            float loadH = exact ? maxH - 0.14f : Mathf.Min(maxH - 0.14f, 0.5f + H(seed, 2) * 0.8f);
            // The hash picks the form: below 0.35 a wrapped stack, below 0.75 cardboard boxes,
            // below 0.9 drums when they fit, otherwise a wooden crate.
            float form = H(seed, 3);
            var card = Art(_art?.Cardboard, MonMat.Cardboard);
            if (form < 0.35f)
            {
                if (exact) loadH -= 0.02f;   // room for the card on top
                // The wrap uses the art set's wrap material, or flat glass when there is none.
                Box(Art(_art?.Wrap, MonMat.Glass), baseAt.x - w * 0.47f, baseAt.x + w * 0.47f,
                    baseAt.y, baseAt.y + loadH, baseAt.z - d * 0.47f, baseAt.z + d * 0.47f);
                Box(card, baseAt.x - w * 0.45f, baseAt.x + w * 0.45f, baseAt.y + loadH, baseAt.y + loadH + 0.02f,
                    baseAt.z - d * 0.45f, baseAt.z + d * 0.45f);
            }
            else if (form < 0.75f)
            {
                int cols = 2, rows = 2;
                // Exact stacks round the layer count, others round down, with at least one layer.
                // Exact 1.0 m gives round(3.125) = 3 layers of 0.333 m; a free 0.9 m load gives 2
                // layers of 0.32 m.
                int layers = Mathf.Max(1, exact ? Mathf.RoundToInt(loadH / 0.32f) : Mathf.FloorToInt(loadH / 0.32f));
                // Exact stacks stretch their layers to fill the height; others keep 0.32 m layers.
                float lh = exact ? loadH / layers : 0.32f;
                float cw = w / cols, rd = d / rows;
                for (int layer = 0; layer < layers; layer++)
                    for (int c = 0; c < cols; c++)
                        for (int r = 0; r < rows; r++)
                        {
                            // On free loads some boxes in the top layer are left out by the hash,
                            // so the pile looks uneven.
                            if (!exact && layer == layers - 1 && H(seed + c * 3 + r, 4 + layer) < 0.35f) continue;
                            float x = baseAt.x - w * 0.5f + (c + 0.5f) * cw;
                            float z = baseAt.z - d * 0.5f + (r + 0.5f) * rd;
                            // Each box is shifted by up to 1.5 cm along x from its hash.
                            float jitter = (H(seed + c + r * 5, 9 + layer) - 0.5f) * 0.03f;
                            // Boxes fill 94% of their grid cell and stop 2 cm below the next
                            // layer, except the top layer of an exact stack, which reaches the
                            // full height.
                            Box(card, x - cw * 0.47f + jitter, x + cw * 0.47f + jitter,
                                baseAt.y + layer * lh, baseAt.y + (layer + 1) * lh - 0.02f * (exact && layer == layers - 1 ? 0f : 1f),
                                z - rd * 0.47f, z + rd * 0.47f);
                        }
            }
            else if (form < 0.9f && (!exact || loadH <= 0.95f))
            {
                // Drums are painted or blue, half and half by the hash.
                var mat = Mat(H(seed, 5) < 0.5f ? MonMat.Paint : MonMat.ContainerBlue);
                // Free drums are capped at 0.88 m; exact drums take the full load height, which
                // the condition above keeps at or under 0.95 m.
                float drum = exact ? loadH : Mathf.Min(loadH, 0.88f);
                for (int i = 0; i < 2; i++)
                    for (int j = 0; j < 2; j++)
                    {
                        // Four drums on the quarter points of the pallet, each 0.23 of the shorter
                        // side in radius; 1.1 by 0.95 gives about 0.22 m.
                        var p = baseAt + new Vector3((i - 0.5f) * w * 0.5f, 0, (j - 0.5f) * d * 0.5f);
                        Cyl(mat, p, p + Vector3.up * drum, Mathf.Min(w, d) * 0.23f, 10);
                    }
            }
            else
                Box(Mat(MonMat.Wood), baseAt.x - w * 0.45f, baseAt.x + w * 0.45f, baseAt.y, baseAt.y + (exact ? loadH : Mathf.Min(loadH, 0.7f)),
                    baseAt.z - d * 0.42f, baseAt.z + d * 0.42f);
        }

        /// <summary>A pallet 0.14 m high: three runners along x underneath and five deck boards along z on top.</summary>
        void Pallet(Vector3 at, float w, float d)
        {
            // Three 0.1 m runners along x and five 4 cm deck boards along z on top of them.
            var m = Mat(MonMat.Wood);
            for (int n = 0; n < 3; n++)
            {
                // Runners sit 5 cm in from each z edge and in the middle; for depth 0.95 that is
                // at -0.425, 0 and +0.425.
                float z = at.z - d * 0.5f + 0.05f + n * (d - 0.1f) * 0.5f;
                Box(m, at.x - w * 0.5f, at.x + w * 0.5f, at.y, at.y + 0.1f, z - 0.05f, z + 0.05f);
            }
            for (int i = 0; i < 5; i++)
            {
                // Boards sit 6 cm in from each x edge with even spacing; width 1.1 gives centres
                // at -0.49, -0.245, 0, 0.245 and 0.49.
                float x = at.x - w * 0.5f + 0.06f + i * (w - 0.12f) * 0.25f;
                Box(m, x - 0.06f, x + 0.06f, at.y + 0.1f, at.y + 0.14f, at.z - d * 0.5f, at.z + d * 0.5f);
            }
        }

        /// <summary>Either a column of empty pallets, each nudged by the seed, or one loaded pallet filling
        /// the feature's height.</summary>
        void PalletStack(MonFeature f)
        {
            // Both variants use the feature's own x and z sizes for the pallets.
            var c = Centre(f);
            float w = f.X1 - f.X0, d = f.Z1 - f.Z0, h = f.Y1 - f.Y0;
            if (f.Dir == 1) (w, d) = (d, w);
            // The hash picks an empty pallet stack below 0.45, otherwise a loaded pallet.
            if (H(f.Seed, 1) < 0.45f)
            {
                // One pallet per 0.14 m of height, rounded, at least one.
                int layers = Mathf.Max(1, Mathf.RoundToInt(h / 0.14f));
                // Pitch spreads the pallets so the top one finishes at the full height; 1.0 m
                // gives 7 layers spaced (1 - 0.14) / 6 = 0.143 m.
                float pitch = (h - 0.14f) / Mathf.Max(1, layers - 1);
                for (int L = 0; L < layers; L++)
                {
                    // Each layer shifts by up to 3 cm, in +x and -z together.
                    float jx = (H(f.Seed + L, 2) - 0.5f) * 0.06f;
                    // Pallets are 4 cm smaller than the box in both directions.
                    Pallet(c + new Vector3(jx, L * pitch, -jx), f.X1 - f.X0 - 0.04f, f.Z1 - f.Z0 - 0.04f);
                }
            }
            else
                Load(c, f.X1 - f.X0, f.Z1 - f.Z0, h, f.Seed, true);
        }

        /// <summary>One loaded pallet filling the feature's box.</summary>
        void BoxPile(MonFeature f) => Load(Centre(f), f.X1 - f.X0, f.Z1 - f.Z0, f.Y1 - f.Y0, f.Seed * 7 + 1, true);

        /// <summary>A shipping container. With a negative `A` it is a closed box with locking bars on one end;
        /// otherwise an open frame on a wooden base, open at the end `A` names, with both doors swung out.</summary>
        void Container(MonFeature f)
        {
            // Corner posts, rails and side walls use the feature's own colour material; castings
            // and bars use steel.
            var mat = Mat(f.Mat);
            var steel = Mat(MonMat.Steel);
            // When Dir is 1 the side walls are the two z faces and the ends are on x; otherwise
            // the sides are on x and the ends on z.
            bool z = f.Dir == 1;
            // A is read as an end code: negative for a closed box, 0 to 3 naming the open end in
            // the same numbering as Facing.
            int ends = (int)f.A;
            float x0 = f.X0, x1 = f.X1, y0 = f.Y0, y1 = f.Y1, lz = f.Z0, lz2 = f.Z1;
            // A closed container is a single inset box, with an underside only when its base is
            // above 0.5 m in world height.
            if (ends < 0)
                Box(mat, x0 + 0.02f, x1 - 0.02f, y0 + 0.02f, y1 - 0.02f, lz + 0.02f, lz2 - 0.02f, null, y0 > 0.5f);
            else
            {
                var wood = Mat(MonMat.Wood);
                // A 15 cm wooden floor inset from the walls.
                if (z) Box(wood, x0 + 0.02f, x1 - 0.02f, y0, y0 + 0.15f, lz + 0.1f, lz2 - 0.1f, null);
                else Box(wood, x0 + 0.1f, x1 - 0.1f, y0, y0 + 0.15f, lz + 0.02f, lz2 - 0.02f, null);
                // Roof plate with its underside, since the inside of an open container is visible.
                Box(mat, x0, x1, y1 - 0.1f, y1, lz, lz2, null, true);
                // Both side walls and the closed end.
                if (z)
                {
                    // Dir 1 closes the x0 end when the code is 1, leaving x1 open; any other code
                    // closes x1 and leaves x0 open.
                    Box(mat, x0, x1, y0, y1, lz, lz + 0.08f); Box(mat, x0, x1, y0, y1, lz2 - 0.08f, lz2);
                    if (ends == 1) Box(mat, x0, x0 + 0.08f, y0, y1, lz, lz2); else Box(mat, x1 - 0.08f, x1, y0, y1, lz, lz2);
                }
                else
                {
                    // Otherwise code 0 closes the z0 end and leaves z1 open; any other code closes
                    // z1 and leaves z0 open.
                    Box(mat, x0, x0 + 0.08f, y0, y1, lz, lz2); Box(mat, x1 - 0.08f, x1, y0, y1, lz, lz2);
                    if (ends == 0) Box(mat, x0, x1, y0, y1, lz, lz + 0.08f); else Box(mat, x0, x1, y0, y1, lz2 - 0.08f, lz2);
                }
            }
            // Four corner posts of 18 cm, each with steel castings 12 cm tall at the top and
            // bottom.
            foreach (float x in new[] { x0 + 0.08f, x1 - 0.08f })
                foreach (float q in new[] { lz + 0.08f, lz2 - 0.08f })
                {
                    Box(mat, x - 0.09f, x + 0.09f, y0, y1, q - 0.09f, q + 0.09f);
                    Box(steel, x - 0.1f, x + 0.1f, y0, y0 + 0.12f, q - 0.1f, q + 0.1f);
                    Box(steel, x - 0.1f, x + 0.1f, y1 - 0.12f, y1, q - 0.1f, q + 0.1f);
                }
            // Bottom and top rails along both sides.
            foreach (float y in new[] { y0, y1 - 0.15f })
            {
                // Bottom and top rails 15 cm tall along both sides, standing 1 cm proud of the
                // walls.
                if (z) { Box(mat, x0, x1, y, y + 0.15f, lz - 0.01f, lz + 0.1f); Box(mat, x0, x1, y, y + 0.15f, lz2 - 0.1f, lz2 + 0.01f); }
                else { Box(mat, x0 - 0.01f, x0 + 0.1f, y, y + 0.15f, lz, lz2); Box(mat, x1 - 0.1f, x1 + 0.01f, y, y + 0.15f, lz, lz2); }
            }
            // The door end: the open end's code, or for a closed container x1 when Dir is 1 and z1
            // otherwise.
            int face = ends >= 0 ? ends : z ? 1 : 0;
            // Centre of that end face at ground level, matched to Facing: 0 is z1, 1 is x1, 2 is
            // z0 and 3 is x0.
            var end = (face == 0 ? new Vector3((x0 + x1) * 0.5f, y0, lz2) : face == 3 ? new Vector3(x0, y0, (lz + lz2) * 0.5f)
                     : face == 1 ? new Vector3(x1, y0, (lz + lz2) * 0.5f) : new Vector3((x0 + x1) * 0.5f, y0, lz));
            // Outward normal of the door end, with `o` running horizontally across it.
            var n = Facing(face) * Vector3.forward;
            var o = Vector3.Cross(Vector3.up, n);
            // Each door leaf is hinged 1.2 m from the centre, at the container's full height.
            float hw = 1.2f, ch = y1 - y0;
            if (ends < 0)
            {
                // Closed container: locking bars with handles and a centre seam on the door end.
                foreach (float q in new[] { -0.6f, -0.25f, 0.25f, 0.6f })
                {
                    // Four locking rods across the door end, at 0.25 and 0.6 m either side of the
                    // centre, 4 cm out from the face.
                    var pp = end + o * q + n * 0.04f;
                    // Each rod runs from 15 cm above the base to 15 cm below the top.
                    Cyl(steel, pp + Vector3.up * 0.15f, pp + Vector3.up * (ch - 0.15f), 0.025f, 6, false);
                    // A handle on each rod at 1.2 m.
                    OBox(steel, pp + Vector3.up * 1.2f + n * 0.03f, Quaternion.LookRotation(n),
                        new Vector3(0.06f, 0.18f, 0.05f));
                }
                // The centre seam between the two doors, then no open doors are drawn for a closed
                // container.
                OBox(steel, end + Vector3.up * (ch * 0.5f) + n * 0.03f, Quaternion.LookRotation(n), new Vector3(0.04f, ch - 0.3f, 0.03f));
                return;
            }
            foreach (float s in new[] { -1f, 1f })
            {
                // One door per side, hinged 4 cm beyond the door half-width and 4 cm out from the
                // end.
                var door = end + o * (s * (hw + 0.04f)) + n * 0.04f;    // hinge just off the corner post
                // The leaf swung back along the side wall.
                var leaf = (-n + o * s * 0.06f).normalized;
                var rot = Quaternion.LookRotation(leaf);
                // Leaf centre roughly halfway along its 1.16 m length, at mid-height.
                var c = door + leaf * 0.6f + Vector3.up * (ch * 0.5f);    // leaf center
                // Leaf 6 cm thick and 12 cm shorter than the container, offset 3 cm outward.
                OBox(mat, c + o * (s * 0.03f), rot, new Vector3(0.06f, ch - 0.12f, 1.16f));
                // Locking bars on the outside of the leaf, and top and bottom rails.
                Vector3 bs = o * (s * 0.07f);
                // Two locking rods at 30% and 75% along each leaf.
                foreach (float q in new[] { 0.3f, 0.75f })
                {
                    var bp = door + leaf * (q * 1.16f) + bs + o * (s * 0.03f);
                    Cyl(steel, bp + Vector3.up * 0.15f, bp + Vector3.up * (ch - 0.15f), 0.022f, 6, false);
                }
                // Rails along the leaf 10 cm from its top and bottom.
                foreach (float q in new[] { 0.1f, ch - 0.1f })
                    Bar(steel, door + Vector3.up * q + bs,
                        door + leaf * 1.16f + Vector3.up * q + bs, 0.05f);
            }
        }

        /// <summary>
        /// Runs from (X0, Z0) to (X1, Z1) at the base height; Y1 is not used.
        /// </summary>
        void Railing(MonFeature f)
        {
            var m = Mat(MonMat.Rail);
            var a = new Vector3(f.X0, f.Y0, f.Z0);
            var b = new Vector3(f.X1, f.Y0, f.Z1);
            float run = Vector3.Distance(a, b);
            // Posts and lower rails in galvanised steel, only the handrail in the rail colour.
            var bar = Galvanised();
            // Posts at most 1.2 m apart: a 5 m run gives ceil(4.17) = 5 intervals and six posts.
            int posts = Mathf.Max(1, Mathf.CeilToInt(run / 1.2f));
            // Inclusive loop, so both ends have a post.
            for (int k = 0; k <= posts; k++)
            {
                var p = Vector3.Lerp(a, b, k / (float)posts);
                // Posts are 1.03 m tall, just under the 1.05 m handrail.
                Bar(bar, p, p + Vector3.up * 1.03f, 0.055f);
            }
            // Handrail, mid rail and kick plate.
            Bar(m, a + Vector3.up * 1.05f, b + Vector3.up * 1.05f, 0.06f);
            // Mid rail at 0.55 m.
            Bar(bar, a + Vector3.up * 0.55f, b + Vector3.up * 0.55f, 0.04f);
            // Kick plate 1.5 cm thick and 13 cm tall, centred 7.5 cm up, so it spans roughly 1 cm
            // to 14 cm.
            Bar(bar, a + Vector3.up * 0.075f, b + Vector3.up * 0.075f, 0.015f, 0.13f);
        }

        void Fence(MonFeature f)
        {
            // Panels are mostly fence material and sometimes roof sheeting; posts, wire and rails
            // are steel.
            var wood = Mat(MonMat.Fence);
            var cladding = Mat(MonMat.Roof);          // some panels are sheeting
            var steel = Mat(MonMat.Steel);
            var a = new Vector3(f.X0, f.Y0, f.Z0);
            var b = new Vector3(f.X1, f.Y0, f.Z1);
            float run = Vector3.Distance(a, b);
            // Unit direction along the fence; the 0.01 floor keeps a zero-length fence from
            // dividing by zero.
            var along = (b - a) / Mathf.Max(0.01f, run);
            // Horizontal direction across the fence, used for the outriggers, wire and alternating
            // panel offsets.
            var across = Vector3.Cross(along, Vector3.up);
            // Panels at most 3 m wide: a 10 m run gives four panels of 2.5 m.
            int panels = Mathf.Max(1, Mathf.CeilToInt(run / 3f));
            float pw = run / panels;
            for (int k = 0; k < panels; k++)
            {
                var p = a + along * ((k + 0.5f) * pw);
                float h = 2.55f + (H(f.Seed * 37 + k, 1) - 0.5f) * 0.18f;    // panels go to different heights
                // About 70% of panels are fence material by the hash, the rest sheeting.
                var mat = H(f.Seed * 37 + k, 2) < 0.7f ? wood : cladding;
                // Each panel is 0.3 m taller than `h` and centred so it reaches 0.3 m below the
                // base and up to `h`; every other panel shifts 3 cm across, each leans up to 0.75
                // degrees, and each is 12 cm longer than its spacing so neighbours overlap.
                OBox(mat, p + Vector3.up * (h * 0.5f - 0.15f) + across * (k % 2 * 0.03f), Quaternion.LookRotation(along)
                    * Quaternion.Euler(0, 0, (H(f.Seed + k, 3) - 0.5f) * 1.5f), new Vector3(0.025f, h + 0.3f, pw + 0.12f));
            }
            // Posts with outriggers and three strands of wire along the top.
            for (int k = 0; k <= panels; k++)
            {
                // A post at each panel boundary, both ends included, from 0.3 m below the base to
                // 2.95 m.
                var pp = a + along * (k * pw);
                Bar(steel, pp + Vector3.down * 0.3f, pp + Vector3.up * 2.95f, 0.09f);
                // Each outrigger leans 0.28 m across the fence, up to 3.3 m.
                Bar(steel, pp + Vector3.up * 2.9f, pp + Vector3.up * 3.3f + across * 0.28f, 0.03f);
            }
            // Three strands, each 13 cm higher and 9 cm further out than the last, following the
            // outrigger.
            for (int t = 0; t < 3; t++)
            {
                var wshift = Vector3.up * (3f + t * 0.13f) + across * (0.07f + t * 0.09f);
                Bar(steel, a + wshift, b + wshift, 0.012f);
            }
            // Rails behind the panels.
            foreach (float top in new[] { 0.45f, 2.2f })
                Bar(steel, a + Vector3.up * top - across * 0.05f, b + Vector3.up * top - across * 0.05f, 0.05f, 0.08f);
        }

        void Lamp(MonFeature f)
        {
            var m = Mat(MonMat.Steel);
            // Centre of the feature at its base, where the mast stands.
            var c = new Vector3((f.X0 + f.X1) * 0.5f, f.Y0, (f.Z0 + f.Z1) * 0.5f);
            // The arm and head face the Dir direction.
            var rot = Facing(f.Dir);
            var face = rot * Vector3.forward;
            Cyl(m, c, c + Vector3.up * (f.Y1 - f.Y0), 0.11f, 8, true, 0.07f);         // mast, tapering at the top
            // A 0.6 m square concrete footing, 0.2 m below to 0.25 m above the base.
            Box(Mat(MonMat.Concrete), c.x - 0.3f, c.x + 0.3f, c.y - 0.2f, c.y + 0.25f, c.z - 0.3f, c.z + 0.3f);
            // Top of the mast, where the arm starts 0.2 m lower.
            var um = c + Vector3.up * (f.Y1 - f.Y0);
            // The head is 1.3 m out from the mast, 5 cm below the top.
            var head = um + face * 1.3f + Vector3.down * 0.05f;
            // Arm from the mast out to the head.
            Bar(m, um + Vector3.down * 0.2f, head, 0.06f);
            // The head housing is followed by its glow plate just under it, in the same
            // orientation.
            OBox(m, head, Quaternion.LookRotation(face), new Vector3(0.36f, 0.16f, 0.7f));
            Glow(head + Vector3.down * 0.085f, new Vector3(0.28f, 0.01f, 0.55f), Quaternion.LookRotation(face));
            // A spot with day intensity 0 and night intensity 6, so by day it fades out and Update
            // disables it; on mobile AddLight may refuse it.
            var spot = AddLight(head + Vector3.down * 0.2f, LightType.Spot, new Color(1, 0.74f, 0.45f), 32, 0.0f, 6);
            // Shaping and aiming only when the light was actually created.
            if (spot != null)
            {
                spot.spotAngle = 115; spot.innerSpotAngle = 60;
                // Pointed down and slightly outward along the facing.
                spot.transform.rotation = Quaternion.LookRotation(Vector3.down + face * 0.25f);
            }
        }

        /// <summary>
        /// A glowing box, using the art set's lamp glow when present; otherwise a bright copy of
        /// the fallback is made anew on this call, so fallback glow boxes do not share a batch.
        /// </summary>
        void Glow(Vector3 c, Vector3 size, Quaternion rot)
        {
            var glow = _art != null && _art.LampGlow != null ? _art.LampGlow : null;
            if (glow == null)
            {
                glow = new Material(_fallback) { name = "Mon glow" };
                glow.SetFloat("_VertexColor", 0);
                glow.SetColor("_BaseColor", new Color(1, 0.9f, 0.7f));
                // Emission values above 1 give the fallback glow its brightness.
                glow.SetColor("_EmissionColor", new Color(8, 6f, 3));
            }
            OBox(glow, c, rot, size);
        }

        /// <summary>
        /// Creates an unshadowed light under the root and registers it with its day and night
        /// intensities, or returns null when a mobile cap is reached; every caller checks for null
        /// before touching the result.
        /// </summary>
        Light AddLight(Vector3 at, LightType type, Color color, float range, float day, float night)
        {
            // On mobile a spot is refused once three lights of any type exist.
            if (_mobile && type == LightType.Spot && _lights.Count >= 3) return null;   // spots are the dear ones
            // On mobile no light of any type is added beyond six.
            if (_mobile && _lights.Count >= 6) return null;
            var g = new GameObject("Monument light");
            g.transform.SetParent(_root, false);
            // The position is set after parenting, so `at` is a world position.
            g.transform.position = at;
            var l = g.AddComponent<Light>();
            l.type = type;
            l.color = color;
            l.range = range;
            l.shadows = LightShadows.None;
            // Shadows are off and pixel lighting is forced for each of these lights.
            l.renderMode = LightRenderMode.ForcePixel;
            // Intensity is left at the component default here; the first Update sets it from this
            // entry.
            _lights.Add((l, day, night));
            return l;
        }

        void Forklift(MonFeature f)
        {
            // The body uses the art set's orange rack material, or the rail colour without it.
            var orange = Art(_art?.RackOrange, MonMat.Rail);
            var steel = Mat(MonMat.Steel);
            var rubber = Mat(MonMat.Rubber);
            var c = Centre(f);
            var rot = Facing(f.Dir);
            // Maps a local offset into the world around the feature's centre, so forks point along
            // the Dir facing (local +z).
            Vector3 P(float x, float y, float z) => c + rot * new Vector3(x, y, z);
            OBox(orange, P(0, 0.55f, -0.15f), rot, new Vector3(1.1f, 0.7f, 1.7f));     // body
            OBox(orange, P(0, 0.75f, -0.95f), rot, new Vector3(1.12f, 0.75f, 0.45f));  // counterweight
            OBox(rubber, P(0, 1.02f, -0.45f), rot, new Vector3(0.5f, 0.12f, 0.45f));   // seat
            // Seat back.
            OBox(rubber, P(0, 1.3f, -0.66f), rot, new Vector3(0.5f, 0.5f, 0.1f));
            // Dashboard and steering wheel.
            OBox(steel, P(0, 1.05f, 0.35f), rot * Quaternion.Euler(-20, 0, 0), new Vector3(0.4f, 0.35f, 0.25f));
            // The steering wheel is a short cylinder lying across the cab.
            Cyl(rubber, P(-0.2f, 1.35f, 0.3f), P(0.2f, 1.35f, 0.3f), 0.15f, 10);
            // Everything in this loop is mirrored left and right.
            foreach (float side in new[] { -0.5f, 0.5f })
            {
                // Rear post of the overhead guard.
                Bar(steel, P(side, 0.9f, -0.75f), P(side, 2.1f, -0.75f), 0.06f);
                // Front post, leaning back from 0.45 m to 0.25 m.
                Bar(steel, P(side, 0.9f, 0.45f), P(side, 2.1f, 0.25f), 0.06f);
                Bar(steel, P(side, 2.1f, -0.75f), P(side, 2.1f, 0.25f), 0.06f);     // overhead guard rail
                Bar(steel, P(side * 0.7f, 0.15f, 0.82f), P(side * 0.7f, 2.05f, 0.82f), 0.1f, 0.06f);   // mast
                OBox(steel, P(side * 0.3f, 0.06f, 1.45f), rot, new Vector3(0.12f, 0.05f, 1.1f));   // fork tine
                // Upright shank of each fork tine, standing on the carriage.
                OBox(steel, P(side * 0.3f, 0.35f, 0.92f), rot, new Vector3(0.12f, 0.6f, 0.05f));
                Cyl(rubber, P(side * 0.62f - 0.1f, 0.3f, 0.45f), P(side * 0.62f + 0.1f, 0.3f, 0.45f), 0.3f, 12);   // drive wheel
                Cyl(rubber, P(side * 0.6f - 0.09f, 0.24f, -0.85f), P(side * 0.6f + 0.09f, 0.24f, -0.85f), 0.24f, 12);    // steer wheel
            }
            // Four slats across the overhead guard, 0.33 m apart from the rear post.
            for (int i = 0; i < 4; i++)
                Bar(steel, P(-0.5f, 2.1f, -0.75f + i * 0.33f), P(0.5f, 2.1f, -0.75f + i * 0.33f), 0.04f);
            // Mast cross members, fork carriage and a pallet on the forks.
            Bar(steel, P(-0.7f, 0.5f, 0.86f), P(0.7f, 0.5f, 0.86f), 0.1f);
            // Upper mast cross member.
            Bar(steel, P(-0.7f, 1.6f, 0.86f), P(0.7f, 1.6f, 0.86f), 0.08f);
            // Fork carriage bar.
            Bar(steel, P(-0.55f, 0.65f, 0.95f), P(0.55f, 0.65f, 0.95f), 0.08f);
            // A bare pallet on the forks, 0.12 m up.
            Pallet(P(0, 0.12f, 1.5f), 1.1f, 0.95f);
        }

        void Barrels(MonFeature f)
        {
            // At least one barrel even when the count is zero or negative.
            int n = Mathf.Max(1, f.Count);
            float r = 0.29f, h = f.Y1 - f.Y0;
            for (int i = 0; i < n; i++)
            {
                // Barrels are evenly spaced around a circle, with the seed added in radians as a
                // rotation; three barrels sit 120 degrees apart.
                float ang = i / (float)n * Mathf.PI * 2 + f.Seed;
                // More than one barrel sit on a 0.3 m circle around the centre; a single barrel
                // stands at the centre.
                var ctr = Centre(f) + (n > 1 ? new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang)) * 0.3f : Vector3.zero);
                // Each barrel's colour comes from its own hash.
                var mat = Mat(H(f.Seed + i, 1) < 0.5f ? MonMat.Paint : MonMat.ContainerBlue);
                // Radius 0.29 m and the feature's full height.
                Cyl(mat, ctr, ctr + Vector3.up * h, r, 12);
                // Two steel hoops 2.5 cm tall at 0.3 m and 0.6 m, 8 mm proud of the barrel.
                foreach (float hoop in new[] { 0.3f, 0.6f })
                    Cyl(Mat(MonMat.Steel), ctr + Vector3.up * hoop, ctr + Vector3.up * (hoop + 0.025f), r + 0.008f, 12, false);
            }
        }

        void Spool(MonFeature f)
        {
            // Laid on its side, axis along x when `Dir` is 1, else along z.
            var wood = Mat(MonMat.Wood);
            // The drum between the flanges is rubber.
            var rubber = Mat(MonMat.Rubber);
            // Raised by the 0.6 m flange radius so the spool rests on the base.
            var c = Centre(f) + Vector3.up * 0.6f;
            // Axis along x when Dir is 1, otherwise along z.
            var ax = f.Dir == 1 ? Vector3.right : Vector3.forward;
            // Half the feature's size along the axis, so the flanges sit at its ends.
            float half = (f.Dir == 1 ? f.X1 - f.X0 : f.Z1 - f.Z0) * 0.5f;
            // Each flange is 6 cm thick at the outer end.
            Cyl(wood, c - ax * half, c - ax * (half - 0.06f), 0.6f, 16);
            Cyl(wood, c + ax * (half - 0.06f), c + ax * half, 0.6f, 16);
            // The drum sits between the flanges with a smaller radius and no caps.
            Cyl(rubber, c - ax * (half - 0.06f), c + ax * (half - 0.06f), 0.46f, 16, false);
        }

        void Barrier(MonFeature f)
        {
            // A jersey barrier profile: three sloped faces each side, a flat top and closed ends.
            var m = Mat(MonMat.Barrier);
            // When Dir is 1 the barrier runs along x, otherwise along z.
            bool z = f.Dir == 1;
            float run = z ? f.X1 - f.X0 : f.Z1 - f.Z0;
            var c = Centre(f);
            // `ax` runs along the barrier and `seam` across it.
            var ax = z ? Vector3.right : Vector3.forward;
            var seam = z ? Vector3.forward : Vector3.right;
            // Profile as half-width against height: 0.3 m at the base and at 8 cm, 0.2 m at 0.33 m
            // and 0.08 m at the 0.82 m top.
            float[] y = { 0, 0.08f, 0.33f, 0.82f };
            float[] o = { 0.3f, 0.3f, 0.2f, 0.08f };
            // Three faces on each side, one between each pair of profile points.
            for (int pair = 0; pair < 3; pair++)
                foreach (float side in new[] { -1f, 1f })
                {
                    // Each face runs from one profile point to the next, stretched over the full
                    // length.
                    var a = c + seam * (o[pair] * side) + Vector3.up * y[pair];
                    var b = c + seam * (o[pair + 1] * side) + Vector3.up * y[pair + 1];
                    var shift = ax * (run * 0.5f);
                    // The corner order is mirrored between the two sides.
                    if (side > 0)
                        WQuad(m, a - shift, b - shift, b + shift, a + shift);
                    else
                        WQuad(m, a + shift, b + shift, b - shift, a - shift);
                }
            // A 16 cm flat top strip across the top of the profile, over the full length.
            var top = c + Vector3.up * 0.82f;
            WQuad(m, top - seam * 0.08f - ax * run * 0.5f, top - seam * 0.08f + ax * run * 0.5f, top + seam * 0.08f + ax * run * 0.5f, top + seam * 0.08f - ax * run * 0.5f);
            // End caps.
            foreach (float a in new[] { -0.5f, 0.5f })
            {
                // One cap at each end, made of three quads that follow the profile.
                var p = c + ax * (run * a);
                for (int i = 0; i < 3; i++)
                {
                    var s = p - seam * o[i] + Vector3.up * y[i];
                    var t = p + seam * o[i] + Vector3.up * y[i];
                    var u = p + seam * o[i + 1] + Vector3.up * y[i + 1];
                    var v = p - seam * o[i + 1] + Vector3.up * y[i + 1];
                    // The corner order flips with the end and with Dir.
                    if ((a > 0) == z)
                        WQuad(m, s, v, u, t);
                    else
                        WQuad(m, s, t, u, v);
                }
            }
        }

        /// <summary>Staggered rows of sandbags filling the box, each turned a little by a hash.</summary>
        void Sandbags(MonBox b)
        {
            // Bags are laid along the longer horizontal side of the box.
            var m = Mat(MonMat.Sandbag);
            // True when the box is at least as long in x as in z; rows then run along x.
            bool z = b.X1 - b.X0 >= b.Z1 - b.Z0;
            float run = z ? b.X1 - b.X0 : b.Z1 - b.Z0;
            float wide = z ? b.Z1 - b.Z0 : b.X1 - b.X0;
            // Rows 0.18 m high, rounded, at least one: a 0.9 m box gives five rows.
            int rows = Mathf.Max(1, Mathf.RoundToInt((b.Y1 - b.Y0) / 0.18f));
            // The seed comes from the box position, truncated to an integer.
            int seed = (int)(b.X0 * 13 + b.Z0 * 7);
            // Odd rows start 0.3 m earlier for a staggered bond; bags are spaced 0.6 m along and
            // 0.4 m across.
            for (int row = 0; row < rows; row++)
                for (float u = -(row % 2 == 0 ? 0 : 0.3f); u < run - 0.1f; u += 0.6f)
                    for (float across = 0.2f; across < wide; across += 0.4f)
                    {
                        // Clamps keep the end bags inside the box. For a 3 m run, even rows place
                        // bags at 0.3 to 2.7 m and odd rows at 0.3, 0.6, 1.2, 1.8, 2.4 and 2.7 m.
                        float along = Mathf.Clamp(u + 0.3f, 0.3f, run - 0.3f);
                        // Each bag sits at the middle of its row's height.
                        var c = z ? new Vector3(b.X0 + along, b.Y0 + row * 0.18f + 0.09f, b.Z0 + across)
                                  : new Vector3(b.X0 + across, b.Y0 + row * 0.18f + 0.09f, b.Z0 + along);
                        // Yaw turned by up to 6 degrees either way from the hash; the quarter turn
                        // lays the bags along z runs.
                        var rot = Quaternion.Euler(0, (z ? 0 : 90f) + (H(seed + row * 17 + (int)(u * 10), (int)(across * 10)) - 0.5f) * 12f, 0);
                        // Bags are 0.58 by 0.19 by 0.38 m, a little larger than their spacing so
                        // neighbours touch.
                        OBox(m, c, rot, new Vector3(0.58f, 0.19f, 0.38f));
                    }
        }

        void Trailer(MonFeature f)
        {
            // Box body on a chassis, two axles of wheels, landing legs at the front and rear door bars.
            var body = Mat(MonMat.ContainerGrey);
            // Chassis, legs, hubs and door bars are steel.
            var metal = Mat(MonMat.Steel);
            var rubber = Mat(MonMat.Rubber);
            // The body starts 1.25 m up, with its underside drawn since it is visible from below.
            Box(body, f.X0, f.X1, f.Y0 + 1.25f, f.Y1, f.Z0, f.Z1, null, true);
            // Chassis frame from 1.0 m to 1.25 m, inset from the body.
            Box(metal, f.X0 + 0.15f, f.X1 - 0.15f, f.Y0 + 1f, f.Y0 + 1.25f, f.Z0 + 0.3f, f.Z1 - 0.1f, null, true);
            // The trailer is centred on x; its rear is at Z1 and front at Z0.
            var cx = (f.X0 + f.X1) * 0.5f;
            // Two axles, 1.6 m and 2.9 m in from the rear.
            foreach (float az in new[] { f.Z1 - 1.6f, f.Z1 - 2.9f })
                foreach (float side in new[] { -1f, 1f })
                {
                    // Each tyre runs 0.75 m to 1.18 m from the centre line, 0.5 m in radius.
                    var wheel = new Vector3(cx + side * 0.75f, f.Y0 + 0.5f, az);
                    var outer = new Vector3(cx + side * 1.18f, f.Y0 + 0.5f, az);
                    Cyl(rubber, wheel, outer, 0.5f, 14);
                    // A 2 cm steel hub disc on the tyre's outer face.
                    Cyl(metal, outer, outer + (outer - wheel).normalized * 0.02f, 0.3f, 10);
                }
            // Landing legs with their feet and a cross brace.
            foreach (float side in new[] { -1f, 1f })
            {
                // Landing legs 2.4 m from the front, 0.8 m either side, reaching the chassis, with
                // foot plates.
                Bar(metal, new(cx + side * 0.8f, f.Y0, f.Z0 + 2.4f), new(cx + side * 0.8f, f.Y0 + 1.05f, f.Z0 + 2.4f), 0.12f);
                Box(metal, cx + side * 0.8f - 0.15f, cx + side * 0.8f + 0.15f, f.Y0, f.Y0 + 0.04f, f.Z0 + 2.25f, f.Z0 + 2.55f);
            }
            // Cross brace between the legs at 0.6 m.
            Bar(metal, new(cx - 0.8f, f.Y0 + 0.6f, f.Z0 + 2.4f), new(cx + 0.8f, f.Y0 + 0.6f, f.Z0 + 2.4f), 0.06f);
            // Four door bars 3 cm behind the rear face, from the body's bottom to 15 cm below the
            // top.
            foreach (float ox in new[] { -0.8f, -0.3f, 0.3f, 0.8f })
                Cyl(metal, new(cx + ox, f.Y0 + 1.35f, f.Z1 + 0.03f), new(cx + ox, f.Y1 - 0.15f, f.Z1 + 0.03f), 0.025f, 6, false);
            // Rear bumper strip in the rail colour.
            Box(Mat(MonMat.Rail), f.X0, f.X1, f.Y0 + 1.05f, f.Y0 + 1.2f, f.Z1 - 0.02f, f.Z1 + 0.02f);
        }

        void Desk(MonFeature f)
        {
            // Top in wood, legs and pedestal in steel.
            var wood = Mat(MonMat.Wood);
            var steel = Mat(MonMat.Steel);
            // A 4 cm top at the feature's full height.
            Box(wood, f.X0, f.X1, f.Y1 - 0.04f, f.Y1, f.Z0, f.Z1);                     // top
            // Four legs 5 cm in from each corner.
            foreach (float x in new[] { f.X0 + 0.05f, f.X1 - 0.05f })
                foreach (float z in new[] { f.Z0 + 0.05f, f.Z1 - 0.05f })
                    Bar(steel, new(x, f.Y0, z), new(x, f.Y1 - 0.04f, z), 0.04f);
            // Drawer pedestal, a box and a monitor on its stand.
            Box(steel, f.X1 - 0.5f, f.X1 - 0.08f, f.Y0 + 0.1f, f.Y1 - 0.06f, f.Z0 + 0.06f, f.Z1 - 0.06f);
            // A cardboard box on the desk, using the art material when present.
            Box(Art(_art?.Cardboard, MonMat.Cardboard), f.X0 + 0.3f, f.X0 + 0.6f, f.Y1, f.Y1 + 0.04f, f.Z0 + 0.3f, f.Z0 + 0.52f);
            // Monitor screen 10 cm above the top.
            Box(Mat(MonMat.Rubber), f.X0 + 0.9f, f.X0 + 1.4f, f.Y1 + 0.1f, f.Y1 + 0.45f, f.Z1 - 0.2f, f.Z1 - 0.15f);
            // Monitor stand below the screen.
            Bar(Mat(MonMat.Rubber), new(f.X0 + 1.15f, f.Y1, f.Z1 - 0.2f), new(f.X0 + 1.15f, f.Y1 + 0.12f, f.Z1 - 0.2f), 0.04f);
        }

        void Locker(MonFeature f)
        {
            // The cabinet is paint; dividers and handles are steel.
            var paint = Mat(MonMat.Paint);
            var mat = Mat(MonMat.Steel);
            // One painted block for the whole bank, with its front at Z0.
            Box(paint, f.X0, f.X1, f.Y0, f.Y1, f.Z0, f.Z1);
            // Lockers about 0.5 m wide, rounded, at least one: 2.1 m gives 4 lockers of 0.525 m.
            int lockers = Mathf.Max(1, Mathf.RoundToInt((f.X1 - f.X0) / 0.5f));
            float w = (f.X1 - f.X0) / lockers;
            // Dividers between lockers only, so one fewer than the count, standing 1 cm proud of
            // the front.
            for (int i = 1; i < lockers; i++)
                Box(mat, f.X0 + i * w - 0.01f, f.X0 + i * w + 0.01f, f.Y0 + 0.05f, f.Y1 - 0.05f, f.Z0 - 0.01f, f.Z0);
            // A handle 80% across each locker, 0.9 m to 1.05 m up, 3 cm proud.
            for (int i = 0; i < lockers; i++)
                Box(mat, f.X0 + (i + 0.8f) * w - 0.02f, f.X0 + (i + 0.8f) * w + 0.02f, f.Y0 + 0.9f, f.Y0 + 1.05f, f.Z0 - 0.03f, f.Z0);
        }

        void Roof(MonumentLayout m, MonFeature f)
        {
            // A pitched roof along x with its ridge over the middle of z, trusses underneath and gable ends.
            var roof = Mat(MonMat.Roof);
            // Eave, ridge beams and trusses are steel; the gables are cladding.
            var beam = Mat(MonMat.Steel);
            var clad = Mat(MonMat.Cladding);
            // Ridge over the middle of z.
            float z = (f.Z0 + f.Z1) * 0.5f;
            // Eaves 0.3 m above the base, ridge at the top.
            float eave = f.Y0 + 0.3f, ridge = f.Y1;
            // U runs along x, V along the slope, so the corrugation stays square on both pitches.
            for (int side = 0; side < 2; side++)
            {
                // Side 0 slopes down to Z0, side 1 to Z1.
                float ez = side == 0 ? f.Z0 : f.Z1;
                var e0 = new Vector3(f.X0, eave, ez);
                var e2 = new Vector3(f.X1, eave, ez);
                var r = new Vector3(f.X1, ridge, z);
                var r0 = new Vector3(f.X0, ridge, z);
                // Slope length from eave to ridge, used to scale V.
                float slope = Vector3.Distance(e0, r0);
                // U is the x coordinate in metres and V the fraction up the slope times the slope
                // length.
                Vector2 U(float tx, float across) => new(tx, across * slope);
                // Outer face and a slightly lower inner face facing down.
                if (side == 0)
                {
                    // Outer face and a face 6 cm lower, in opposite order so it faces down. Both
                    // go into the chunk 8 m in from the X0 end, so each whole pitch lands in one
                    // chunk.
                    Quad(roof, e0, r0, r, e2, U(f.X0, 0), U(f.X0, 1), U(f.X1, 1), U(f.X1, 0), new Vector3(f.X0 + 8f, eave, ez));
                    Quad(roof, e0 + Vector3.down * 0.06f, e2 + Vector3.down * 0.06f, r + Vector3.down * 0.06f, r0 + Vector3.down * 0.06f, U(f.X0, 0), U(f.X1, 0), U(f.X1, 1), U(f.X0, 1), new Vector3(f.X0 + 8f, eave, ez));
                }
                else
                {
                    // The Z1 side is built from the X1 end and put into the chunk 8 m in from X1.
                    Quad(roof, e2, r, r0, e0, U(f.X1, 0), U(f.X1, 1), U(f.X0, 1), U(f.X0, 0), new Vector3(f.X1 - 8f, eave, ez));
                    Quad(roof, e2 + Vector3.down * 0.06f, e0 + Vector3.down * 0.06f, r0 + Vector3.down * 0.06f, r + Vector3.down * 0.06f, U(f.X1, 0), U(f.X0, 0), U(f.X0, 1), U(f.X1, 1), new Vector3(f.X1 - 8f, eave, ez));
                }
                // An eave beam along each edge, 17 cm deep, offset outward from the roof edge.
                Box(beam, f.X0, f.X1, eave - 0.15f, eave + 0.02f, ez - (side == 0 ? 0.18f : -0.02f), ez + (side == 0 ? 0.02f : 0.18f));
            }
            // Ridge beam 0.5 m wide.
            Box(beam, f.X0, f.X1, ridge - 0.05f, ridge + 0.12f, z - 0.25f, z + 0.25f);
            // Gable ends at fixed offsets from the monument's origin, two faces each.
            float zLo = -30 + m.Place.X, zHi = 14 + m.Place.X, yLo = 2 + m.Place.Z, yHi = 28 + m.Place.Z, y0 = f.Y0;
            // Two faces per gable, 0.32 m apart, the outer one 1 cm outside the gable line.
            foreach (float lx in new[] { zLo, zHi })
                foreach (float off in new[] { lx == zLo ? lx - 0.01f : lx + 0.01f, lx == zLo ? lx + 0.31f : lx - 0.31f })
                {
                    var a = new Vector3(off, y0, yLo);
                    var b = new Vector3(off, y0, yHi);
                    var apex = new Vector3(off, ridge - 0.1f, z);
                    // Two triangles in opposite order so each face shows from both sides; both are
                    // batched at the apex.
                    Tri(clad, a, b, apex, apex);
                    Tri(clad, a, apex, b, apex);
                }
            // Trusses every 7.2 m: tie beam, rafters, king post and verticals.
            for (float bx = zLo + 3.6f; bx < zHi - 1f; bx += 7.2f)
            {
                // Tie beam 0.35 m below the eave, 0.3 m in from the gable z limits. With the
                // offsets above, trusses fall at Place.X - 26.4, -19.2, -12, -4.8, 2.4 and 9.6,
                // six in all.
                var p = new Vector3(bx, eave - 0.35f, yLo + 0.3f);
                var q = new Vector3(bx, eave - 0.35f, yHi - 0.3f);
                var s = new Vector3(bx, ridge - 0.3f, z);
                Bar(beam, p, q, 0.14f, 0.2f);       // tie beam
                Bar(beam, p, s, 0.14f, 0.24f);      // rafter
                Bar(beam, q, s, 0.14f, 0.24f);      // rafter
                // King post from the tie beam up to the ridge point.
                Bar(beam, new(bx, eave - 0.35f, z), s, 0.1f);
                for (int i = 1; i < 4; i++)        // verticals either side of the ridge
                {
                    // Verticals at the quarter points towards the ridge, each rising to the rafter
                    // line at that point.
                    var f1 = Mathf.Lerp(yLo + 0.3f, z, i / 4f);
                    var e1 = Mathf.Lerp(eave - 0.35f, ridge - 0.3f, i / 4f);
                    Bar(beam, new(bx, eave - 0.35f, f1), new(bx, e1, f1), 0.06f);
                    var f2 = Mathf.Lerp(yHi - 0.3f, z, i / 4f);
                    Bar(beam, new(bx, eave - 0.35f, f2), new(bx, e1, f2), 0.06f);
                }
            }
            // Purlins along the roof under both pitches.
            for (int i = 1; i < 4; i++)
                foreach (int side in new[] { 0, 1 })
                {
                    // Purlins at the quarter points between the eave edge, 0.4 m in, and the
                    // ridge.
                    var az = Mathf.Lerp(side == 0 ? f.Z0 + 0.4f : f.Z1 - 0.4f, z, i / 4f);
                    // Each purlin sits 22 cm below the roof line at its point and runs between the
                    // gable lines.
                    var h = Mathf.Lerp(eave, ridge, i / 4f) - 0.22f;
                    Bar(beam, new(zLo + 0.3f, h, az), new(zHi - 0.3f, h, az), 0.08f, 0.14f);
                }
        }

        /// <summary>Shutter drawn from y0 + (y1-y0)·A up to y1; the head box, jambs and guides always show.</summary>
        void RollerDoor(MonFeature f)
        {
            // Shutter slats, steel frame and guides in the rail colour.
            var shutter = Mat(MonMat.Shutter);
            var steel = Mat(MonMat.Steel);
            var rail = Mat(MonMat.Rail);
            // A is the open fraction: 0 starts the shutter at the base and 1 at the top. Y0 0, Y1
            // 4 and A 0.25 give a shutter from 1 m to 4 m.
            float lift = f.Y0 + (f.Y1 - f.Y0) * f.A;
            // The door plane is at Z0.
            float opening = f.Z0;
            // The shutter is left out when within 5 cm of fully open.
            if (lift < f.Y1 - 0.05f)
            {
                var slatLo = new Vector3(f.X0, lift, opening + 0.05f);
                var slatHi = new Vector3(f.X1, f.Y1, opening + 0.05f);
                // Shutter 12 cm thick, 5 cm in front of the door plane.
                Box(shutter, slatLo.x, slatHi.x, slatLo.y, slatHi.y, opening + 0.05f, opening + 0.17f);
                Box(steel, f.X0 + 0.02f, f.X1 - 0.02f, lift, lift + 0.08f, opening + 0.03f, opening + 0.19f);   // leading edge bar
            }
            Box(steel, f.X0 - 0.2f, f.X1 + 0.2f, f.Y1, f.Y1 + 0.65f, opening - 0.55f, opening);               // head box
            // Jambs on each side, 13 cm wide, over the full height.
            foreach (float x in new[] { f.X0 - 0.12f, f.X1 - 0.01f })
                Box(steel, x, x + 0.13f, f.Y0, f.Y1, opening - 0.12f, opening + 0.02f);
            // Four guide blocks on each side, 0.28 m apart from 5 cm above the base.
            for (int t = 0; t < 4; t++)
            {
                float y = f.Y0 + 0.05f + t * 0.28f;
                foreach (float x in new[] { f.X0 - 0.13f, f.X1 + 0.01f })
                    Box(rail, x, x + 0.12f, y, y + 0.14f, opening - 0.15f, opening - 0.11f);
            }
        }

        void Tower(MonFeature f)
        {
            var mat = Mat(MonMat.Steel);
            var plat = Mat(MonMat.Roof);
            // The platform level is 6 m above the base; legs run from 1.05 m to 2.4 m above it.
            float g = 6 + f.Y0, x0 = f.X0, x1 = f.X1, z0 = f.Z0, z1 = f.Z1;
            foreach (float x in new[] { x0 + 0.05f, x1 - 0.05f })             // legs under the platform
                foreach (float z in new[] { z0 + 0.05f, z1 - 0.05f })
                    Bar(mat, new(x, g + 1.05f, z), new(x, g + 2.4f, z), 0.08f);
            // The platform slab overhangs the legs by 0.3 m, with its underside drawn.
            Box(plat, x0 - 0.3f, x1 + 0.3f, g + 2.4f, g + 2.55f, z0 - 0.3f, z1 + 0.3f, null, true);   // platform slab
            // Two 2.8 m storeys from 0.3 m above the base, so bracing reaches 5.9 m.
            for (int level = 0; level < 2; level++)                            // cross bracing in two storeys
            {
                float y = f.Y0 + 0.3f + level * 2.8f, y2 = y + 2.8f;
                foreach (float z in new[] { z0 + 0.1f, z1 - 0.1f })
                {
                    // An X on each z face.
                    Bar(mat, new(x0 + 0.1f, y, z), new(x1 - 0.1f, y2, z), 0.05f);
                    Bar(mat, new(x1 - 0.1f, y, z), new(x0 + 0.1f, y2, z), 0.05f);
                }
                foreach (float x in new[] { x0 + 0.1f, x1 - 0.1f })
                {
                    // An X on each x face.
                    Bar(mat, new(x, y, z0 + 0.1f), new(x, y2, z1 - 0.1f), 0.05f);
                    Bar(mat, new(x, y, z1 - 0.1f), new(x, y2, z0 + 0.1f), 0.05f);
                }
            }
            var lamp = new Vector3(x0 + 0.4f, g + 1.2f, z0 + 0.1f);           // spot on one corner
            // The lamp housing runs along z.
            Cyl(mat, lamp + Vector3.back * 0.2f, lamp + Vector3.forward * 0.15f, 0.2f, 12);
            // The glow faces -z at the front of the housing.
            Glow(lamp + Vector3.back * 0.21f, new Vector3(0.3f, 0.3f, 0.01f), Quaternion.identity);
            // Off by day (day 0), 3.2 at night with a 45 m range; on mobile AddLight may refuse
            // it.
            var spot = AddLight(lamp + Vector3.back * 0.3f, LightType.Spot, new Color(0.95f, 0.95f, 1f), 45, 0, 3.2f);
            if (spot != null)
            {
                spot.spotAngle = 38;
                spot.innerSpotAngle = 20;
                // Aimed down, back and towards -x.
                spot.transform.rotation = Quaternion.LookRotation(new Vector3(-0.45f, -0.35f, -1f));
            }
        }

        /// <summary>Glazing along z with a mullion about every 1.4 m, a head and a sill. Seed 1 draws only the
        /// frame on one face; otherwise glass and frame go on both faces. The first seed-0 window makes the
        /// shared glass whose emission follows the day.</summary>
        void Window(MonFeature f)
        {
            // Mullions, sill and head are steel.
            var bars = Mat(MonMat.Steel);
            if (_windowLit == null && f.Seed == 0)
            {
                // The base is the art set's window glass, or flat glass without it.
                var ml = _art != null && _art.WindowGlass != null ? _art.WindowGlass : Mat(MonMat.Glass);
                // A copy, so Update's emission changes affect only the windows built from this
                // material.
                _windowLit = new Material(ml) { name = "Mon windows" };
            }
            // Glazing always runs along z.
            float run = f.Z1 - f.Z0;
            // Panes about 1.4 m wide, rounded, at least one: 5 m gives 4 panes of 1.25 m and 5
            // mullions.
            int bars_ = Mathf.Max(1, Mathf.RoundToInt(run / 1.4f));
            float step = run / bars_;
            // Dir 1 and other values put the two faces on opposite x sides.
            bool along = f.Dir == 1;
            // The second face stands 0.3 m outside the box.
            float depth = 0.3f;
            // Seed 1 draws one face; any other seed draws two.
            foreach (float side in f.Seed == 1 ? new[] { 0f } : new[] { 0f, 1f })
            {
                // The x of each face: with Dir 1, X1 then X0 - 0.3; otherwise X0 then X1 + 0.3.
                float out_ = along ? (side == 0 ? f.X1 : f.X0 - depth) : (side == 0 ? f.X0 : f.X1 + depth);
                // The sign points from each face towards its frame depth, so the same offsets
                // below work on either face.
                float sgn = (along ? 1 : -1) * (side == 0 ? 1 : -1);
                // The sheet plane sits 2 cm in from the face.
                float sheet = out_ - 0.02f * sgn;
                // Seed 1 gets no glass. The glass is 1.5 cm thick and uses the lit material once
                // it exists, or plain glass before that.
                if (f.Seed != 1)
                    Box(_windowLit ?? Mat(MonMat.Glass), sheet + 0.025f * sgn, sheet + 0.04f * sgn,
                        f.Y0, f.Y1, f.Z0, f.Z1);
                // Mullions across the full height, one every window-step.
                for (int j = 0; j <= bars_; j++)
                {
                    // Mullions at each pane boundary, both ends included.
                    float z = f.Z0 + j * step;
                    // Each mullion is 8 cm wide along z and 9 cm deep.
                    Box(bars, sheet - 0.02f * sgn, sheet + 0.07f * sgn, f.Y0, f.Y1, z - 0.04f, z + 0.04f);
                }
                // Sill and head.
                Box(bars, sheet - 0.02f * sgn, sheet + 0.08f * sgn, f.Y0 - 0.06f, f.Y0 + 0.015f, f.Z0 - 0.02f, f.Z1 + 0.02f);
                // The head, mirroring the sill at the top.
                Box(bars, sheet - 0.02f * sgn, sheet + 0.08f * sgn, f.Y1 - 0.015f, f.Y1 + 0.06f, f.Z0 - 0.02f, f.Z1 + 0.02f);
            }
        }

        /// <summary>Wall sconce: back plate, arm out, tilted shade with guard wires and its glow underneath.</summary>
        void WallLamp(MonFeature f)
        {
            // Every part is steel apart from the glow.
            var m = Mat(MonMat.Steel);
            var rot = Facing(f.Dir);
            var face = rot * Vector3.forward;
            var c = Centre(f) + Vector3.up * ((f.Y1 - f.Y0) * 0.5f);
            // Half the feature's depth along its facing axis.
            float r = (f.Dir == 1 || f.Dir == 3 ? f.X1 - f.X0 : f.Z1 - f.Z0) * 0.5f;
            // The wall point is the back face of the feature's box, opposite the facing.
            var wall = c - face * r;
            // Back plate 0.3 by 0.36 m, 4 cm thick.
            OBox(m, wall + face * 0.02f, rot, new Vector3(0.3f, 0.36f, 0.04f));
            // Arm 0.42 m out from the wall, 8 cm above the centre.
            Bar(m, wall + face * 0.03f + Vector3.up * 0.08f, wall + face * 0.42f + Vector3.up * 0.08f, 0.05f);
            Bar(m, wall + face * 0.03f - Vector3.up * 0.1f, wall + face * 0.36f + Vector3.up * 0.06f, 0.035f); // bracket
            // The shade tips 35 degrees about its local x.
            var shade = rot * Quaternion.Euler(35, 0, 0);
            // The bulb sits 0.5 m out from the wall.
            var bulb = wall + face * 0.5f + Vector3.up * 0.02f;
            OBox(m, bulb, shade, new Vector3(0.46f, 0.14f, 0.34f));
            // Three wires, 0.14 m apart across the shade.
            for (int i = -1; i <= 1; i++)      // guard wires across the front
                OBox(m, bulb + shade * new Vector3(i * 0.14f, 0.09f, 0f), shade, new Vector3(0.02f, 0.05f, 0.3f));
            // Glow on the underside of the shade.
            Glow(bulb + shade * new Vector3(0, -0.075f, 0), new Vector3(0.38f, 0.01f, 0.27f), shade);
            if (f.Count > 0)    // a dead sconce gives no light
            {
                // Off by day, 4.5 at night with a 22 m range; on mobile AddLight may refuse it.
                var s = AddLight(bulb + shade * new Vector3(0, -0.2f, 0), LightType.Spot, new Color(1, 0.86f, 0.62f), 22, 0, 4.5f);
                if (s != null)
                {
                    s.spotAngle = 100; s.innerSpotAngle = 50;
                    // Aimed down and outward from the wall.
                    s.transform.rotation = Quaternion.LookRotation(Vector3.down + face * 0.7f);
                }
            }
        }

        /// <summary>Hanging lamp: cable, conical shade, socket and a glow disc, with a point light below.</summary>
        void HangLamp(MonFeature f)
        {
            // The same steel for the cable, shade and socket.
            var m = Mat(MonMat.Steel);
            // The bottom of the shade is at the base height.
            var c = new Vector3((f.X0 + f.X1) * 0.5f, f.Y0, (f.Z0 + f.Z1) * 0.5f);
            // The cable runs from 0.3 m above the shade to 1.2 m above the feature's top.
            Cyl(m, c + Vector3.up * 0.3f, c + Vector3.up * (f.Y1 - f.Y0 + 1.2f), 0.012f, 4, false);   // cable up to the hook
            Cyl(m, c, c + Vector3.up * 0.32f, 0.42f, 14, false, 0.09f);   // shallow cone shade, tapering up
            // Socket stem above the shade, with caps.
            Cyl(m, c + Vector3.up * 0.32f, c + Vector3.up * 0.5f, 0.1f, 8);  // socket stem
            // Emissive disc inside the shade.
            Glow(c + Vector3.up * 0.06f, new Vector3(0.5f, 0.02f, 0.5f), Quaternion.Euler(0, 45, 0));
            // A point light 0.4 m below with day intensity 2.5, so it stays lit by day; it is not
            // registered when a mobile cap is reached.
            AddLight(c + Vector3.down * 0.4f, LightType.Point, new Color(1, 0.93f, 0.8f), 24, 2.5f, 7);
        }

        /// <summary>A stack of four tyres, each nudged sideways by the seed.</summary>
        void Tires(MonFeature f)
        {
            // Each tyre is a tread band plus a thin top ring.
            var m = Mat(MonMat.Rubber);
            var c = Centre(f);
            // Four tyres stacked 0.24 m apart.
            for (int i = 0; i < 4; i++)
            {
                // Each tyre is shifted by up to 5 cm in x and z from its own pair of hashes.
                var p = c + Vector3.up * (i * 0.24f) + new Vector3((H(f.Seed, i) - 0.5f) * 0.1f, 0, (H(f.Seed, i + 4) - 0.5f) * 0.1f);
                // A 0.23 m tread band with no caps.
                Cyl(m, p, p + Vector3.up * 0.23f, 0.52f, 16, false);   // tread
                // A 5 mm ring at the top narrowing to 0.3 m, with caps that close the top of the
                // tyre.
                Cyl(m, p + Vector3.up * 0.23f, p + Vector3.up * 0.235f, 0.52f, 16, true, 0.3f);  // sidewall at the top
            }
        }

        /// <summary>A sliding gate across x: top, bottom and mid rails, vertical bars, a diagonal brace and wheels.</summary>
        void Gate(MonFeature f)
        {
            // All rails and bars are steel; wheels are rubber.
            var m = Mat(MonMat.Steel);
            // The gate stands in the middle of the feature's z range.
            float z = (f.Z0 + f.Z1) * 0.5f;
            Bar(m, new(f.X0, f.Y0 + 0.1f, z), new(f.X1, f.Y0 + 0.1f, z), 0.08f);   // bottom rail
            // Top rail at the feature's top.
            Bar(m, new(f.X0, f.Y1, z), new(f.X1, f.Y1, z), 0.08f);
            // The mid tie at 1.3 m.
            Bar(m, new(f.X0, f.Y0 + 1.3f, z), new(f.X1, f.Y0 + 1.3f, z), 0.05f);    // mid tie
            // Bars every 16 cm from X0; the 1 cm allowance keeps one at X1 despite float drift, so
            // a 4 m gate gets about 26 bars.
            for (float x = f.X0; x <= f.X1 + 0.01f; x += 0.16f)   // vertical bars
                Bar(m, new(x, f.Y0 + 0.1f, z), new(x, f.Y1, z), 0.025f);
            // Diagonal brace from the bottom of X0 to the top of X1.
            Bar(m, new(f.X0, f.Y0 + 0.1f, z), new(f.X1, f.Y1, z), 0.05f);
            // Two wheels, 0.4 m in from each end, lying in the gate's plane.
            foreach (float x in new[] { f.X0 + 0.4f, f.X1 - 0.4f })
                Cyl(Mat(MonMat.Rubber), new(x, f.Y0 + 0.12f, z - 0.05f), new(x, f.Y0 + 0.12f, z + 0.05f), 0.12f, 10);   // wheel in its track
        }

        /// <summary>A copy of the paint tinted towards the container colour it stands for, cached per colour.</summary>
        Material CarPaint(MonMat colour)
        {
            // Returns the cached copy when this colour has been seen.
            if (_carPaint.TryGetValue(colour, out var m)) return m;
            m = new Material(Mat(MonMat.Paint)) { name = "Mon car paint " + colour };
            // Multipliers per colour: blue and red shift the paint's base colour, and any other
            // colour gets white, an unchanged copy. A base of (0.5, 0.5, 0.5) with the blue
            // multiplier becomes (0.275, 0.35, 0.525).
            var b = colour == MonMat.ContainerBlue ? new Color(0.55f, 0.7f, 1.05f)
                  : colour == MonMat.ContainerRed ? new Color(1.15f, 0.55f, 0.45f)
                  :                                  new Color(1f, 1f, 1f);
            // Tinted only when the shader has _BaseColor.
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", m.GetColor("_BaseColor") * b);
            // Cached before returning so every car of this colour shares one material and one
            // batch.
            return _carPaint[colour] = m;
        }

        /// <summary>A wreck mesh from the art library, hashed from its position, when the library is loaded;
        /// otherwise the car built from boxes.</summary>
        void Car(MonFeature f)
        {
            // When the art library exists a wreck mesh is placed as its own object; without it the
            // box-built car is used.
            ArtLibrary a = ArtLibrary.Instance;
            if (a != null)
            {
                var c = Centre(f);
                // The hash depends only on the rounded x and z of the centre, so a car at the same
                // place gets the same mesh and materials on every client; int multiplication wraps
                // on overflow by default.
                int hash = Mathf.RoundToInt(c.x) * 73856093 ^ Mathf.RoundToInt(c.z) * 19349663;
                var go = new GameObject("Wreck car");
                go.transform.SetParent(_root, false);
                // Dir 1 turns the wreck a quarter turn about y.
                go.transform.SetPositionAndRotation(c, Quaternion.Euler(0f, f.Dir == 1 ? 90f : 0f, 0f));
                // Mesh and materials both come from WreckModels for the same hash, so they stay
                // matched.
                go.AddComponent<MeshFilter>().sharedMesh = WreckModels.Mesh(StructureKind.WreckCar, hash);
                var r = go.AddComponent<MeshRenderer>();
                r.sharedMaterials = WreckModels.Materials(a, hash, _fallback);
                r.lightProbeUsage = LightProbeUsage.Off;
                // The wreck is its own object outside the batches, so nothing is added to the
                // accumulators.
                return;
            }
            // The box-built car when no art library exists.
            OldCar(f);
        }

        /// <summary>A car from boxes and cylinders: body, sills, cabin, windows, bumpers, lights and wheels,
        /// painted in the feature's colour.</summary>
        void OldCar(MonFeature f)
        {
            // The body takes the tinted paint for the feature's colour.
            var paint = CarPaint(f.Mat);
            var blackMetal = Mat(MonMat.Steel);
            var rubber = Mat(MonMat.Rubber);
            var glass = Mat(MonMat.Glass);
            // Dir 1 turns the car a quarter turn; the car's length runs along local z.
            var rot = Quaternion.Euler(0, f.Dir == 1 ? 90f : 0f, 0);
            var c = Centre(f);
            Vector3 P(float x, float y, float z) => c + rot * new Vector3(x, y, z);
            // The body, 4.4 m long and 1.76 m wide, 0.25 to 0.95 m up.
            OBox(paint, P(0, 0.6f, 0), rot, new Vector3(1.76f, 0.7f, 4.4f));    // body
            OBox(blackMetal, P(0, 0.125f, 0), rot, new Vector3(1.68f, 0.25f, 4.3f));  // sills
            OBox(paint, P(0, 1.185f, 0.2f), rot, new Vector3(1.56f, 0.47f, 2.1f));    // cabin
            // Side glass: a glass box slightly wider than the cabin so it shows through both
            // sides.
            OBox(glass, P(0, 1.2f, 0.2f), rot, new Vector3(1.58f, 0.32f, 1.9f));
            // A second glass box, narrower but longer than the cabin, shows at the front and rear.
            OBox(glass, P(0, 1.2f, 0.2f), rot, new Vector3(1.44f, 0.32f, 2.12f));     // front and rear windows
            foreach (float side in new[] { -1f, 1f })
            {
                // A bumper at each end, 2.23 m from the centre.
                OBox(blackMetal, P(0, 0.42f, side * 2.23f), rot, new Vector3(1.72f, 0.16f, 0.08f));   // bumpers
                // Two lights per end; the +z end uses the concrete material and the -z end the
                // rail colour.
                foreach (float lx in new[] { -0.6f, 0.6f })
                    OBox(side > 0 ? Art(null, MonMat.Concrete) : Mat(MonMat.Rail), P(lx, 0.78f, side * 2.205f),
                        rot, new Vector3(0.28f, 0.12f, 0.02f));   // headlight / rear light
                // Wheels 1.35 m either side of the centre.
                foreach (float az in new[] { -1.35f, 1.35f })
                {
                    // Each tyre runs 0.68 m to 0.9 m from the centre line, 0.3 m in radius, with a
                    // 1 cm hub disc on its outer face.
                    var ax = P(side * 0.68f, 0.26f, az);
                    var mid = P(side * 0.9f, 0.26f, az);
                    Cyl(rubber, ax, mid, 0.3f, 12);        // tyre
                    Cyl(blackMetal, mid, mid + (mid - ax).normalized * 0.01f, 0.16f, 10);
                }
            }
        }

        /// <summary>A truck from boxes and cylinders: cab with windows, bumper and grille, a flat bed on its
        /// chassis, one front axle and a paired rear axle.</summary>
        void Truck(MonFeature f)
        {
            // Cab in the tinted paint for the feature's colour; bed in wood.
            var paint = CarPaint(f.Mat);
            var blackMetal = Mat(MonMat.Steel);
            var rubber = Mat(MonMat.Rubber);
            var glass = Mat(MonMat.Glass);
            var wood = Mat(MonMat.Wood);
            // Dir 1 turns the truck a quarter turn; the cab faces local +z.
            var rot = Quaternion.Euler(0, f.Dir == 1 ? 90f : 0f, 0);
            var c = Centre(f);
            Vector3 P(float x, float y, float z) => c + rot * new Vector3(x, y, z);
            // The cab centre is 2.5 m forward of the feature's centre.
            const float cabZ = 2.5f;
            OBox(paint, P(0, 1.55f, cabZ), rot, new Vector3(2.4f, 2.1f, 2.2f));          // cab
            OBox(blackMetal, P(0, 0.25f, cabZ), rot, new Vector3(2.36f, 0.5f, 2.18f));   // cab chassis
            // Side windows are a glass box slightly wider than the cab.
            OBox(glass, P(0, 2f, cabZ + 0.3f), rot, new Vector3(2.42f, 0.6f, 1.2f));     // side windows
            // Windshield is a glass box slightly longer than the cab.
            OBox(glass, P(0, 2f, cabZ), rot, new Vector3(2.1f, 0.6f, 2.22f));            // windshield
            OBox(blackMetal, P(0, 0.55f, cabZ + 1.14f), rot, new Vector3(2.5f, 0.3f, 0.08f));  // front bumper
            OBox(blackMetal, P(0, 1.1f, cabZ + 1.11f), rot, new Vector3(1.4f, 0.6f, 0.02f));   // grille
            // A 5 m bed centred 1.1 m behind the feature's centre, so it spans -3.6 m to 1.4 m.
            OBox(wood, P(0, 1.2f, -1.1f), rot, new Vector3(2.5f, 0.2f, 5f));             // bed
            OBox(blackMetal, P(0, 0.55f, -1.1f), rot, new Vector3(2.44f, 1.1f, 4.96f));  // chassis under the bed
            // Three axles on each side: one under the cab and a pair at -1.4 m and -2.6 m, six
            // wheels in all.
            foreach (float side in new[] { -1f, 1f })
                foreach (float az in new[] { cabZ, -1.4f, -2.6f })   // cab axle, then a paired rear axle
                {
                    // Each tyre spans 0.95 m to 1.28 m from the centre line, 0.5 m in radius, with
                    // a hub disc on its outer face.
                    var ax = P(side * 0.95f, 0.5f, az);
                    var mid = P(side * 1.28f, 0.5f, az);
                    Cyl(rubber, ax, mid, 0.5f, 14);
                    Cyl(blackMetal, mid, mid + (mid - ax).normalized * 0.01f, 0.28f, 10);
                }
        }

        /// <summary>A heap of two leaning panels and two steel beams.</summary>
        void Debris(MonFeature f)
        {
            // The heap has fixed offsets and angles, not seeded, so every debris feature looks the
            // same.
            var panel = Mat(MonMat.Fence);
            var steel = Mat(MonMat.Steel);
            // Centre of the feature at its base.
            var c = new Vector3((f.X0 + f.X1) * 0.5f, f.Y0, (f.Z0 + f.Z1) * 0.5f);
            // Two fence panels leaning at steep angles.
            OBox(panel, c + new Vector3(0.6f, 0.15f, 0.3f), Quaternion.Euler(8, 20, 82), new Vector3(0.03f, 2.6f, 2.9f));
            OBox(panel, c + new Vector3(-0.5f, 0.35f, -0.4f), Quaternion.Euler(-14, -10, 70), new Vector3(0.03f, 2.4f, 2.8f));
            Bar(steel, c + new Vector3(-1.5f, 0, -1.6f), c + new Vector3(-0.4f, 2.4f, -1.4f), 0.09f);   // beams
            // Two steel beams, one propped up steeply and one lying nearly flat.
            Bar(steel, c + new Vector3(1.4f, 0.05f, 1.7f), c + new Vector3(2.6f, 0.4f, 0.6f), 0.09f);
        }

        /// <summary>Painted lane lines at fixed positions relative to the monument's origin, laid as flat
        /// quads: lanes on the raised floor 1.2 m up and a grid of lines on the ground.</summary>
        void Markings(MonumentLayout m)
        {
            // Lines use the rail colour.
            var paint = Mat(MonMat.Rail);
            // All positions below are offsets from the monument's origin.
            float ox = m.Place.X, baseY = m.Place.Y, oz = m.Place.Z;

            // A line along x when both z values match, otherwise along z, `w` either side of its centre.
            void Line(float x0, float z0, float x1, float z1, float y, float w)
            {
                // A line along x when its z ends are within 1 cm of each other; otherwise it runs
                // along z from x0, and x1 is not used.
                if (Mathf.Abs(z1 - z0) < 0.01f)
                    WQuad(paint, new(ox + x0, y, oz + z0 - w), new(ox + x0, y, oz + z0 + w), new(ox + x1, y, oz + z0 + w), new(ox + x1, y, oz + z0 - w));
                else
                    WQuad(paint, new(ox + x0 - w, y, oz + z0), new(ox + x0 - w, y, oz + z1), new(ox + x0 + w, y, oz + z1), new(ox + x0 + w, y, oz + z0));
            }
            // Lane lines sit 4 mm above the 1.2 m raised floor so the paint lies just above its
            // surface.
            float lane = baseY + 1.2f + 0.004f;
            foreach (float x in new[] { 8f, 13.5f, 19f })
                foreach (float edge in new[] { -1.25f, 1.25f })
                {
                    // Each edge line is two stretches with a gap between -5.4 and -3.6.
                    Line(-17.1f, x + edge, -5.4f, x + edge, lane, 0.05f);
                    Line(-3.6f, x + edge, 8.1f, x + edge, lane, 0.05f);
                }
            // One long line along x at z -2.45, 6 cm either side of its centre.
            Line(-25.6f, -2.45f, 5.6f, -2.45f, baseY + 1.2f + 0.004f, 0.06f);

            // Ground grid.
            for (float x = 16f; x <= 32f; x += 4f)
                Line(x, -32f, x, -24f, baseY + 0.025f, 0.06f);
            // The ground grid is five lines along z at x 16 to 32, every 4 m, each from z -32 to
            // -24, and this closing line along z -24.
            Line(16f, -24f, 32f, -24f, baseY + 0.025f, 0.06f);
        }
    }
}
