/*
 * Builds and caches procedural meshes and material arrays for held tools. Get maps an item to a
 * model id through alias fallbacks and first tries to combine a DIY weapon definition. Failing
 * that, it lofts a hatchet, pickaxe or hammer with a Builder into a mesh whose four submeshes
 * follow the steel, paint, handle and rubber slots. MaterialsFor calls Get first, because a
 * successful DIY combine records the per-submesh slot indices it needs. Built-in shapes share the
 * four materials from Materials().
 */
using System.Collections.Generic;
using GaldaLix.Shared;
using UnityEngine;

namespace GaldaLix.Client
{
    public static class ToolModels
    {
        /// <summary>
        /// Slot values are the submesh indices written by ToMesh and the positions in the array
        /// returned by Materials().
        /// </summary>
        public const int SlotSteel = 0, SlotPaint = 1, SlotHandle = 2, SlotRubber = 3, Slots = 4;
        /// <summary>
        /// These are vertex colors. Materials() sets a white base color with _VertexColor on, so
        /// these colors supply the visible hue.
        /// </summary>
        private static readonly Color Paint = new Color(0.170f, 0.018f, 0.014f), Worn = new Color(0.42f, 0.42f, 0.43f),
            Polished = new Color(0.78f, 0.78f, 0.80f), HandleCol = new Color(0.045f, 0.047f, 0.050f),
            RubberCol = new Color(0.018f, 0.018f, 0.020f), HoleCol = new Color(0.004f, 0.004f, 0.004f);
        /// <summary>
        /// Keyed by the resolved id, so every alias that resolves to the same model shares one
        /// mesh.
        /// </summary>
        private static readonly Dictionary<ItemId, Mesh> Cache = new Dictionary<ItemId, Mesh>();
        /// <summary>
        /// Filled only when a DIY combine succeeds. MaterialsFor uses the presence of an entry to
        /// choose DIY materials over the shared set.
        /// </summary>
        private static readonly Dictionary<ItemId, int[]> DiySlots = new Dictionary<ItemId, int[]>();
        private static readonly Dictionary<ItemId, Material[]> DiyMats = new Dictionary<ItemId, Material[]>();
        public static bool Has(ItemId item) => item == ItemId.Hatchet || item == ItemId.MetalHatchet || item == ItemId.Pickaxe || item == ItemId.MetalPickaxe || item == ItemId.Hammer || item == ItemId.HeavyAxe || item == ItemId.StoneCrusher || item == ItemId.Chainsaw;
        private static ItemId Resolve(ItemId item)
        {
            // Metal variants take exactly one fallback step, with no DIY or built-in check on the
            // result.
            if (item == ItemId.MetalHatchet || item == ItemId.MetalPickaxe) return ModelAlias.Fallback(item);
            // Other items step through fallbacks at most three times, stopping at a built-in shape
            // or at an item with a DIY definition. If none is reached, the item after three steps
            // is returned and Get builds the default hammer for it.
            for (int guard = 0; guard < 3 && item != ItemId.Hammer && item != ItemId.Hatchet && item != ItemId.Pickaxe && DiyWeapons.Get(item) == null; guard++) item = ModelAlias.Fallback(item);
            return item;
        }
        public static Mesh Get(ItemId item)
        {
            item = Resolve(item);
            if (Cache.TryGetValue(item, out Mesh m)) return m;
            // A hammer always uses the built-in shape, even when a DIY definition exists for it.
            var diy = item == ItemId.Hammer ? null : DiyWeapons.Get(item);
            if (diy != null)
            {
                var r = DiyWeapons.Combine(diy, null, Vector3.zero, "tool " + item, out var diySlot, false);
                // If the combine returns null, control falls through to the switch, which builds a
                // hammer unless the item is Hatchet or Pickaxe.
                if (r != null)
                {
                    DiySlots[item] = diySlot;
                    return Cache[item] = r;
                }
            }
            var b = new Builder();
            switch (item)
            {
                case ItemId.Hatchet: Hatchet(b); break;
                case ItemId.Pickaxe: Pickaxe(b); break;
                default: Hammer(b); break;
            }
            // No DiySlots entry is made here, so MaterialsFor hands built shapes the shared
            // four-material array.
            return Cache[item] = b.ToMesh("tool " + item);
        }
        public static Material[] MaterialsFor(ItemId item)
        {
            // Get is called only so that DiySlots is filled before the lookup below.
            item = Resolve(item); Get(item);
            if (!DiySlots.TryGetValue(item, out int[] slot)) return Materials();
            if (DiyMats.TryGetValue(item, out Material[] M)) return M;
            var lib = ArtLibrary.Instance;
            var owned = WeaponArt.Materials(lib != null && lib.VertexLit != null ? lib.VertexLit : new Material(Resources.Load<Shader>("CinderLit")), !Settings.IsMobile);
            M = new Material[slot.Length];
            // M[i] is the material for submesh i of the DIY mesh, picked from the WeaponArt set by
            // the recorded slot index.
            for (int i = 0; i < slot.Length; i++) M[i] = owned[slot[i]];
            return DiyMats[item] = M;
        }
        public static Material[] Materials()
        {
            // Built once and then returned as the same array to every caller, with instancing
            // enabled on each material.
            if (_mats != null) return _mats;
            var sh = Resources.Load<Shader>("CinderLit");
            Material M(string name, float metal, float smooth) { var m = new Material(sh) { name = name, enableInstancing = true }; m.SetColor("_BaseColor", Color.white); m.SetFloat("_VertexColor", 1f); m.SetFloat("_Metallic", metal); m.SetFloat("_Smoothness", smooth); return m; }
            var mats = new[] { M("Tool steel", 1, 0.78f), M("Tool paint", 0.25f, 0.5f), M("Tool handle", 0, 0.55f), M("Tool rubber", 0, 0.18f) };
            _mats = mats; return _mats;
        }
        private static Material[] _mats;

        /// <summary>
        /// One cross-section for Tube: center C, half-widths Rx along the side axis and Ry along
        /// the up axis, a vertex color and a submesh slot.
        /// </summary>
        private struct Ring
        {
            public Vector3 C, Axis; public float Rx, Ry; public Color Col; public int Slot; // 0 steel, 1 paint, 2 handle, 3 rubber
            public Ring(Vector3 c, float rx, float ry, Color col, int slot) { C = c; Rx = rx; Ry = ry; Col = col; Slot = slot; Axis = Vector3.forward; }
        }
        /// <summary>
        /// Accumulates shared vertex, normal, color and UV streams plus one triangle list per slot.
        /// Tube, the grid calls and Disc all append to the same buffers until ToMesh emits them.
        /// </summary>
        private sealed class Builder
        {
            private readonly List<Vector3> _v = new List<Vector3>(), _n = new List<Vector3>();
            private readonly List<Color> _c = new List<Color>();
            private readonly List<Vector2> _uv = new List<Vector2>();
            /// <summary>
            /// Any slot value passed to Tube, GridPoint or Disc must be 0 to 3, since it indexes
            /// this array.
            /// </summary>
            private readonly List<int>[] _t = { new List<int>(), new List<int>(), new List<int>(), new List<int>() };
            public readonly List<Ring> Rings = new List<Ring>(); private readonly List<int> _gSlot = new List<int>();
            /// <summary>
            /// Keeping the sign lets the superellipse reach all four quadrants when the exponent is
            /// fractional.
            /// </summary>
            private static float SignPow(float x, float e) => Mathf.Sign(x) * Mathf.Pow(Mathf.Abs(x), e);
            // A closed superellipse loft along Rings (tangent from the neighbors); square=2 is a plain ellipse.
            public void Tube(int sides, float square, Color? wear = null)
            {
                // Each ring stores sides + 1 vertices, duplicating the seam so the UV u coordinate
                // runs to its end without wrapping. baseY is the index of this tube's first
                // vertex.
                int R = Rings.Count, cols = sides + 1, baseY = _v.Count;
                var pos = new Vector3[R * sides]; var along = new Vector3[R];
                for (int i = 0; i < R; i++)
                {
                    // This is a central difference between neighboring ring centers, and a
                    // one-sided one at either end.
                    Vector3 tangent = (Rings[Mathf.Min(R - 1, i + 1)].C - Rings[Mathf.Max(0, i - 1)].C).normalized;
                    // World right, projected off the tangent, gives the side axis. For a tangent
                    // along +z, side is (1,0,0) and up is Cross(forward, right) = (0,1,0).
                    Vector3 side = Vector3.right - tangent * Vector3.Dot(Vector3.right, tangent);
                    if (side.sqrMagnitude < 1e-6f) side = Vector3.up;
                    side.Normalize();
                    Vector3 up = Vector3.Cross(tangent, side);
                    along[i] = up;
                    // The exponent is p = 2 / square. With square = 2, p = 1 and the ring is a
                    // plain ellipse. With square = 3.2, p = 0.625, which pushes the points toward
                    // the corners and makes the section boxier.
                    float p = 2f / square;
                    for (int s = 0; s < sides; s++)
                    {
                        float a = (float)s / sides * Mathf.PI * 2f;
                        pos[i * sides + s] = Rings[i].C + side * (SignPow(Mathf.Cos(a), p) * Rings[i].Rx) + up * (SignPow(Mathf.Sin(a), p) * Rings[i].Ry);
                    }
                }
                for (int i = 0; i < R; i++)
                {
                    int lo = Mathf.Max(0, i - 1), hi = Mathf.Min(R - 1, i + 1);
                    for (int s = 0; s <= sides; s++)
                    {
                        int S = s % sides;
                        Vector3 p = pos[i * sides + S];
                        // The tangent around the ring and the tangent along the tube, each taken
                        // from neighbors, are crossed to get the normal. The normal is then
                        // flipped to point away from the ring center.
                        Vector3 ringT = pos[i * sides + (S + 1) % sides] - pos[i * sides + (S + sides - 1) % sides];
                        Vector3 lengthT = pos[hi * sides + S] - pos[lo * sides + S];
                        Vector3 n = Vector3.Cross(ringT, lengthT);
                        Vector3 rad = p - Rings[i].C;
                        // When a ring has collapsed or its neighbors coincide, the normal falls
                        // back to the axis direction pointing out of that end of the tube.
                        if (ringT.sqrMagnitude < 1e-10f || n.sqrMagnitude < 1e-14f)
                            n = i == 0 ? Rings[0].C - Rings[1].C : Rings[R - 1].C - Rings[R - 2].C;
                        else if (Vector3.Dot(n, rad) < 0f) n = -n;
                        _v.Add(p); _n.Add(n.normalized);
                        var col = Rings[i].Col;
                        // bear equals |sin 2u|, which peaks at 1 on the 45-degree corners. The
                        // blend factor is (bear - 0.75) × 3, clamped, so a corner gets 0.75 of the
                        // wear color and sides with bear ≤ 0.75 get none.
                        if (wear != null && Rings[i].Slot == 1) // worn paint: heaviest on the corners
                        { float u = (float)S / sides * Mathf.PI * 2f; float bear = Mathf.Abs(Mathf.Cos(u) * Mathf.Sin(u)) * 2f; col = Color.Lerp(col, wear.Value, Mathf.Clamp01((bear - 0.75f) * 3f)); }
                        _c.Add(col); _uv.Add(new Vector2((float)s / sides * 0.1f, i * 0.01f));
                    }
                }
                for (int i = 0; i < R - 1; i++)
                {
                    // a strip between two materials takes the lower slot
                    int slot = Rings[i].Slot == Rings[i + 1].Slot ? Rings[i].Slot : Mathf.Min(Rings[i].Slot, Rings[i + 1].Slot);
                    for (int s = 0; s < sides; s++)
                    {
                        // Vertices are laid out with a stride of cols per ring, so v01 is the same
                        // column on the next ring. Since s stops at sides - 1, v10 reaches at most
                        // the duplicated seam vertex.
                        int v00 = baseY + i * cols + s, v01 = v00 + cols, v10 = v00 + 1, v11 = v01 + 1;
                        Quad(v00, v01, v11, v10, slot);
                    }
                }
            }
            /// <summary>
            /// After this call, GridPoint must run exactly nu × nv times, with iu as the outer loop
            /// and iv as the inner loop. EndGrid indexes by that order and ignores the iu and iv
            /// arguments.
            /// </summary>
            public void BeginGrid(int nu, int nv) { _gu = nu; _gv = nv; _gFirst = _v.Count; _gSlot.Clear(); }
            /// <summary>
            /// The normal is left at zero as a placeholder that EndGrid overwrites.
            /// </summary>
            public void GridPoint(int iu, int iv, Vector3 p, Color col, int slot) { _v.Add(p); _n.Add(Vector3.zero); _c.Add(col); _uv.Add(new Vector2(p.y, p.z)); _gSlot.Add(slot); }
            public void EndGrid(Vector3 outward)
            {
                int nu = _gu, nv = _gv, b = _gFirst;
                // Smooth normals from the grid differences, forced onto the outward hemisphere.
                for (int iu = 0; iu < nu; iu++) for (int iv = 0; iv < nv; iv++)
                    {
                        Vector3 du = _v[b + Mathf.Min(nu - 1, iu + 1) * nv + iv] - _v[b + Mathf.Max(0, iu - 1) * nv + iv];
                        Vector3 dv = _v[b + iu * nv + Mathf.Min(nv - 1, iv + 1)] - _v[b + iu * nv + Mathf.Max(0, iv - 1)];
                        Vector3 n = Vector3.Cross(du, dv);
                        if (Vector3.Dot(n, outward) < 0f) n = -n;
                        _n[b + iu * nv + iv] = n.sqrMagnitude > 1e-14f ? n.normalized : outward;
                    }
                for (int iu = 0; iu < nu - 1; iu++) for (int iv = 0; iv < nv - 1; iv++)
                    {
                        int v00 = b + iu * nv + iv, v01 = v00 + nv, v10 = v00 + 1, v11 = v01 + 1;
                        // A quad is steel if its own corner or the next corner along u is steel.
                        // Otherwise it takes its own corner's slot.
                        int slot = _gSlot[iu * nv + iv] == 0 || _gSlot[(iu + 1) * nv + iv] == 0 ? 0 : _gSlot[iu * nv + iv];
                        Quad(v00, v01, v11, v10, slot);
                    }
            }
            private int _gu, _gv, _gFirst;
            // A fan, flat-shaded (its own verts, one normal).
            public void Disc(Vector3 c, Vector3 normal, float r, Color col, int slot)
            {
                // The basis vector u is perpendicular to both the normal and forward. When the
                // normal lies along forward, the cross product is zero and up is used instead.
                Vector3 u = Vector3.Cross(normal, Vector3.forward).normalized;
                if (u.sqrMagnitude < 0.5f) u = Vector3.up;
                Vector3 v = Vector3.Cross(normal, u);
                int b = _v.Count; int rim = 10;
                // Every vertex is lifted 0.4 mm along the normal, so the disc sits just in front
                // of the surface it marks.
                _v.Add(c + normal * 0.0004f); _n.Add(normal); _c.Add(col); _uv.Add(Vector2.zero);
                for (int s = 0; s < rim; s++) { float a = s / (float)rim * Mathf.PI * 2f; _v.Add(c + normal * 0.0004f + (u * Mathf.Cos(a) + v * Mathf.Sin(a)) * r); _n.Add(normal); _c.Add(col); _uv.Add(Vector2.zero); }
                for (int s = 0; s < rim; s++) Tri(b, b + 1 + s, b + 1 + (s + 1) % rim, slot, normal);
            }
            private void Quad(int a, int b, int c, int d, int slot)
            {
                // Both triangles are wound against the summed corner normals, so a quad faces the
                // same way as its vertices.
                Vector3 n = _n[a] + _n[b] + _n[c] + _n[d];
                Tri(a, b, c, slot, n); Tri(a, c, d, slot, n);
            }
            private void Tri(int a, int b, int c, int slot, Vector3 n)
            {
                var list = _t[slot];
                // The winding is chosen so that the geometric face normal agrees with n.
                if (Vector3.Dot(Vector3.Cross(_v[b] - _v[a], _v[c] - _v[a]), n) >= 0) { list.Add(a); list.Add(b); list.Add(c); }
                else { list.Add(a); list.Add(c); list.Add(b); }
            }
            public Mesh ToMesh(string name)
            {
                var m = new Mesh { name = name };
                m.SetVertices(_v); m.SetNormals(_n); m.SetColors(_c); m.SetUVs(0, _uv);
                // All four submeshes are always present, even when a tool leaves some of them
                // empty.
                m.subMeshCount = 4;
                for (int i = 0; i < 4; i++) { var l = _t[i]; m.SetTriangles(l, i); }
                m.RecalculateTangents(); m.RecalculateBounds();
                return m;
            }
        }
        // Handle and collars, local z forward.
        private static void Handle(Builder b, float bottom, float top, float gripTop)
        {
            // This replaces the shared ring list and then calls Tube itself, so callers refill
            // Rings before lofting their head.
            var R = b.Rings; R.Clear();
            float len = top - bottom;
            // k runs from 0 to 4. At k = 0 the ring has 8% of full radius and sits 8 mm up the
            // axis. At k = 4 it is the full 20.5 × 24.5 mm section at the bottom.
            for (int k = 0; k <= 4; k++) { float t = k / 4f * Mathf.PI * 0.5f; R.Add(new Ring(new Vector3(0, 0, bottom + 0.008f * (1 - Mathf.Sin(t))), 0.0205f * Mathf.Max(0.08f, Mathf.Sin(t)), 0.0245f * Mathf.Max(0.08f, Mathf.Sin(t)), RubberCol, 3)); }
            for (float z = bottom + 0.008f; z <= top + 0.0001f; z += 0.006f)
            {
                float u = (z - bottom) / len;
                // This Gaussian bump peaks 10 mm above the bottom, where it adds 6 mm to the width
                // and 7 mm to the depth.
                float collar = Mathf.Exp(-(z - bottom - 0.010f) * (z - bottom - 0.010f) / 0.0003f);
                float grip = z < gripTop ? 1f : 0f;
                float base_ = 0.0122f + 0.0035f * grip + 0.006f * collar + 0.0012f * Mathf.Sin(u * Mathf.PI);
                float depth = 0.0158f + 0.004f * grip + 0.007f * collar + 0.0014f * Mathf.Sin(u * Mathf.PI);
                // Grip ridges start 22 mm above the bottom, with an 11 mm period and 0.7 mm
                // amplitude.
                if (z < gripTop && z > bottom + 0.022f)
                {
                    float corr = 0.0007f * Mathf.Cos((z - bottom) * Mathf.PI * 2f / 0.011f);
                    base_ += corr; depth += corr;
                }
                // The axis bows up by as much as 7 mm mid-length and drops 4 mm by the top.
                float y = 0.007f * Mathf.Sin(u * Mathf.PI) - 0.004f * u;
                R.Add(new Ring(new Vector3(0, y, z), base_, depth, z < gripTop ? RubberCol : HandleCol, z < gripTop ? 3 : 2));
            }
            b.Tube(18, 2.30f);
            // These are two dark 4.2 mm discs on the ±x faces, 12 mm above the bottom.
            for (int s = -1; s <= 1; s += 2) b.Disc(new Vector3(s * 0.0205f, 0f, bottom + 0.012f), new Vector3(s, 0, 0), 0.0042f, HoleCol, 3);
        }
        private static void Hatchet(Builder b)
        {
            Handle(b, -0.14f, 0.31599998f, 0.075f);
            float y0 = -0.028f, y1 = 0.108f;
            for (int s = -1; s <= 1; s += 2)
            {
                // Each blade face gets its own 26 × 16 grid, mirrored in x by s, with normals
                // forced toward ±x.
                b.BeginGrid(26, 16);
                for (int iu = 0; iu < 26; iu++)
                {
                    float u = iu / 25f;
                    float y = Mathf.Lerp(y0, y1, u);
                    float s2 = Mathf.Clamp01((y - 0.018f) / (y1 - 0.018f));
                    float zPos = 0.320f + 0.012f * Smooth(s2) + 0.002f, zRim = 0.248f - 0.058f * Mathf.Pow(Smooth(s2), 1.4f);
                    // The face half-thickness tapers from 17.5 mm near the handle to 1.6 mm at y1.
                    float xRim = s2 <= 0f ? 0.0175f : Mathf.Lerp(0.0175f, 0.0016f, Mathf.Pow(s2, 0.75f));
                    float lip = u < 0.12f ? Mathf.Sqrt(1f - Mathf.Pow(1f - u / 0.12f, 6f)) : 1f;
                    for (int iv = 0; iv < 16; iv++)
                    {
                        // spread falls to 0 at v = 0 and v = 1, so both mirrored faces meet at x =
                        // 0 along the rims.
                        float v = iv / 15f, spread = Mathf.Sqrt(Mathf.Max(0f, 1f - Mathf.Pow(Mathf.Abs(2f * v - 1f), 6f)));
                        float z = Mathf.Lerp(zRim, zPos, v);
                        Vector3 p = new Vector3(s * xRim * spread * lip, y, z);
                        // Above y = 0.088, points are steel in slot 0, blending from Worn at 0.088
                        // to Polished at 0.095. Below that line they are paint, shading toward
                        // Worn where spread or lip is small.
                        bool paint = y > 0.088f; float grime = Mathf.Clamp01((0.5f - spread) * 2f) + Mathf.Clamp01((0.25f - lip) * 4f);
                        Color col = paint ? Color.Lerp(Polished, Worn, Mathf.Clamp01((0.095f - y) / 0.007f))
                            : Color.Lerp(Paint, Worn, Mathf.Clamp01(grime));
                        b.GridPoint(iu, iv, p, col, paint ? 0 : 1);
                    }
                }
                b.EndGrid(new Vector3(s, 0, 0));
            }
        }
        /// <summary>
        /// Smoothstep on a clamped input: 3t² − 2t³.
        /// </summary>
        private static float Smooth(float t) { t = Mathf.Clamp01(t); return t * t * (3f - 2f * t); }
        private static void Pickaxe(Builder b)
        {
            Handle(b, -0.140f, 0.51799995f, 0.075f);
            var R = b.Rings; R.Clear();
            float len = 0.2f;
            // Head rings run along y from -0.2 to 0.215 in 7.5 mm steps. Their z follows a
            // parabola, so at y = 0.2 the center is 0.518 − 0.038 = 0.480.
            for (float z = -len, zt = 0.215f; z <= zt + 0.0001f; z += 0.0075f)
            {
                float cz = 0.51799995f - 0.038f * (z / len) * (z / len);
                float h, d; bool sharp;
                // The central 30 mm bulges. The +y arm tapers to a 1.2 mm point. The -y arm widens
                // h to 30 mm while d shrinks to 1.8 mm. The last 20% and 18% of the two arms are
                // steel.
                if (Mathf.Abs(z) < 0.030f) { float k = 1f - Mathf.Abs(z) / 0.030f; h = 0.016f + 0.004f * k; d = 0.022f + 0.008f * k; sharp = false; }
                else if (z > 0f) { float t = (z - 0.030f) / (zt - 0.030f); h = Mathf.Lerp(0.016f, 0.0012f, Mathf.Pow(t, 0.85f)); d = Mathf.Lerp(0.022f, 0.0012f, Mathf.Pow(t, 0.8f)); sharp = t > 0.8f; }
                else { float t = (-z - 0.030f) / (len - 0.030f); h = Mathf.Lerp(0.016f, 0.030f, Smooth(t)); d = Mathf.Lerp(0.022f, 0.0018f, Mathf.Pow(t, 0.7f)); sharp = t > 0.82f; }
                var col = sharp ? Polished : Paint; // the sharp tips catch the light; the body stays paint
                R.Add(new Ring(new Vector3(0f, z, cz), h, d, col, sharp ? 0 : 1) { Axis = Vector3.up });
            }
            // Because every ring here is built with Axis = up, the head is lofted along y,
            // crossing the handle.
            b.Tube(14, 3.20f, Worn);
        }
        private static void Hammer(Builder b)
        {
            Handle(b, -0.11f, 0.242f, 0.06f);
            var R = b.Rings; R.Clear();
            // Head rings run down y from 62 mm to -30 mm, in 4 mm steps, at z = 0.238.
            for (float z = -0.062f; z <= 0.0301f; z += 0.004f)
            {
                float r;
                // The radius gives a rounded face below -0.055, a flat 16.5 mm band to -0.040, a
                // neck narrowing to 12.5 mm at -0.020, then a flare to 17.5 mm by -0.008.
                if (z < -0.055f) r = 0.0155f * Mathf.Sqrt(Mathf.Max(0.02f, 1f - Mathf.Pow((-0.055f - z) / 0.0075f, 2f))) + 0.001f;
                else if (z < -0.040f) r = 0.0165f;
                else if (z < -0.020f) r = Mathf.Lerp(0.0165f, 0.0125f, (z + 0.040f) / 0.020f);
                else r = Mathf.Lerp(0.0125f, 0.0175f, Mathf.Clamp01((z + 0.020f) / 0.012f));
                bool paint = z < -0.050f;
                // Past -0.020 the side radius is capped at 14.5 mm, which flattens the flare in x.
                R.Add(new Ring(new Vector3(0, -z, 0.238f), Mathf.Min(r, z > -0.020f ? 0.0145f : r), r, paint ? Polished : Paint, paint ? 0 : 1) { Axis = Vector3.up });
            }
            b.Tube(16, 2.6f, Worn);
            // Two claw tubes, mirrored in x, run 12 to 95 mm down y and curve 45 mm back in z by
            // the tip. The last 15% of each claw is polished steel.
            for (int side = -1; side <= 1; side += 2)
            {
                R.Clear();
                for (float z = 0.012f; z <= 0.0951f; z += 0.005f)
                {
                    float u = (z - 0.012f) / 0.083f;
                    float y = 0.238f - 0.045f * u * u;
                    float shaft = Mathf.Lerp(0.0062f, 0.0018f, u);
                    float rim = Mathf.Lerp(0.0145f, 0.0025f, Mathf.Pow(u, 0.8f));
                    bool paint = u > 0.85f;
                    R.Add(new Ring(new Vector3(-side * Mathf.Lerp(0.0075f, 0.0085f, u), -z, y), paint ? shaft : shaft, paint ? rim : rim, paint ? Polished : Paint, paint ? 0 : 1) { Axis = Vector3.up });
                }
                b.Tube(10, 2.4f, Worn);
            }
        }
    }
}
