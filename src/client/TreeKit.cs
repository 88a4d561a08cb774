/*
 * Builds four birch tree templates at runtime and hands them out through Entry. Each template is
 * an inactive GameObject whose LODGroup switches between three meshes made from one seeded random
 * stream. Init must run first: it makes the bark and leaf materials from the given templates, or
 * from the fallback, with procedurally painted textures, then builds every variant and its LOD
 * meshes. Conifer later wraps a supplied entry in a copy that gains a generated trunk sleeve, and
 * caches that copy per source entry. Every generated material, texture and mesh passes through
 * Own, so OnDestroy can destroy them with this component.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GaldaLix.Client
{
    // A procedural tree. Everything it needs (bark sheet, bark normal, leaf
    // cards) is generated at runtime, so no binary asset is committed by this path.
    //
    // The bark is a height field: a pale, faintly varying surface cut by short
    // horizontal dashes, a few larger scars and thin vertical streaks. The
    // colour and the normal map are both derived from it, so the marks read as
    // depressions rather than paint. Leaves are green pointed ovals on cards.
    //
    // One tree is one object holding three LOD children behind an LODGroup:
    // full, then fewer sides and cards, then no limbs and a thinned canopy.
    public sealed class TreeKit : MonoBehaviour
    {
        /// <summary>
        /// Variant v is 8.5 + 1.6·v metres tall, so heights run 8.5, 10.1, 11.7 and 13.3.
        /// </summary>
        public const int Variants = 4;

        /// <summary>
        /// Filled by Init, one slot per variant.
        /// </summary>
        readonly ModelEntry[] _entries = new ModelEntry[Variants];
        /// <summary>
        /// Holds each generated asset registered through Own, for OnDestroy. Built-in textures such
        /// as Texture2D.whiteTexture are assigned without being added here.
        /// </summary>
        readonly List<Object> _owned = new List<Object>();
        Material _bark, _leaves;

        /// <summary>
        /// Wraps any integer, negative ones included, into 0..Variants-1: Entry(-1) gives ((-1 % 4)
        /// + 4) % 4 = 3, and Entry(9) gives 1.
        /// </summary>
        public ModelEntry Entry(int variant) => _entries[((variant % Variants) + Variants) % Variants];

        /// <summary>
        /// The materials are built before the meshes because every LOD renderer below shares them.
        /// A null template falls back to the given fallback material. The pine bark template is
        /// only stored here; Conifer uses it later.
        /// </summary>
        public void Init(Material barkTemplate, Material leafTemplate, Material fallback, Material pineBark = null)
        {
            _pineBarkTemplate = pineBark;

            // Inactive holder: the templates are copied, never drawn themselves.
            var hold = new GameObject("Birch templates").transform;
            // Passing false keeps the holder at identity under this object, so template
            // coordinates match this object's local space.
            hold.SetParent(transform, false);
            hold.gameObject.SetActive(false);

            _bark = Own(new Material(barkTemplate != null ? barkTemplate : fallback) { name = "Birch bark" });
            // One height field feeds both the colour texture and the normal map, so marks in the
            // albedo line up exactly with dents in the normal.
            var shade = BarkShade();
            _bark.SetTexture("_BaseMap", Own(BarkTexture(shade)));
            _bark.SetTexture("_BumpMap", Own(NormalFromHeight(shade, BarkW, BarkH, 3f, "Birch bark normal")));
            _bark.SetFloat("_BumpScale", 1f);
            _bark.SetTexture("_MaskMap", Texture2D.whiteTexture);
            _bark.SetColor("_BaseColor", Color.white);
            _bark.SetFloat("_VertexColor", 1f);
            _bark.SetFloat("_Smoothness", .35f);
            // In Unity's CullMode enum 0 is Off, so a shader that reads _Cull this way draws both
            // faces.
            _bark.SetFloat("_Cull", 0f);

            _leaves = Own(new Material(leafTemplate != null ? leafTemplate : fallback) { name = "Birch leaves" });
            _leaves.SetTexture("_BaseMap", Own(LeafTexture()));
            _leaves.SetTexture("_BumpMap", Texture2D.normalTexture);
            _leaves.SetTexture("_MaskMap", Texture2D.whiteTexture);
            _leaves.SetColor("_BaseColor", Color.white);
            _leaves.SetFloat("_VertexColor", 1f);
            _leaves.SetFloat("_Smoothness", .25f);
            _leaves.SetFloat("_Cull", 0f);

            for (int v = 0; v < Variants; v++)
            {
                float height = 8.5f + v * 1.6f;
                var root = new GameObject("Birch " + v);
                root.transform.SetParent(hold, false);
                // Bounds are taken from the LOD0 mesh only. They are in mesh space, which is the
                // root's space because each LOD child keeps an identity transform.
                var levels = new LOD[3];
                Bounds bounds = default;
                for (int lod = 0; lod < 3; lod++)
                {
                    // Each call restarts the same per-variant random stream, so the three LODs
                    // share one trunk and limb layout and differ only in detail.
                    var mesh = Own(MakeMesh(v, height, lod));
                    if (lod == 0) bounds = mesh.bounds;
                    var go = new GameObject("Birch " + v + "_LOD" + lod);
                    go.transform.SetParent(root.transform, false);
                    go.AddComponent<MeshFilter>().sharedMesh = mesh;
                    var mr = go.AddComponent<MeshRenderer>();
                    // Material order matches submesh order in MakeMesh: 0 is bark, 1 is leaves.
                    mr.sharedMaterials = new[] { _bark, _leaves };
                    // These are screen-relative heights. LOD0 is used above 30% of screen height,
                    // LOD1 down to 10% and LOD2 down to 1%. Below that the LODGroup culls the
                    // tree.
                    levels[lod] = new LOD(lod == 0 ? .30f : lod == 1 ? .10f : .01f, new[] { mr });
                }
                var group = root.AddComponent<LODGroup>();
                group.SetLODs(levels);
                group.RecalculateBounds();
                // 0.2 equals Radius at chest height, where the flare term cancels and no taper
                // applies.
                _entries[v] = new ModelEntry { Prefab = root, Bounds = bounds, TrunkRadius = 0.2f };
            }
        }

        // ---- Shape ---------------------------------------------------------

        const float Chest = 1.3f;

        /// <summary>
        /// Gives the trunk radius in metres at height y, for a shaft ending at top. The flare bulge
        /// is offset so that it is exactly 0 at Chest. At y=0 the factor is about 1.215, giving
        /// 0.243 m; at Chest it is 1, giving 0.2 m. Above chest height the taper eases toward 16%,
        /// so the top ring is about 0.032 m.
        /// </summary>
        static float Radius(float y, float top)
        {
            // Butt flare near the ground, otherwise a cone tapering above chest height.
            float flare = 1f + 0.22f * Mathf.Exp(-y / 0.35f) - 0.22f * Mathf.Exp(-Chest / 0.35f);
            float taper = y <= Chest ? 1f : Mathf.Lerp(1f, 0.16f, Mathf.Pow((y - Chest) / (top - Chest), 0.85f));
            return 0.2f * flare * taper;
        }

        /// <summary>
        /// Gives the horizontal offset of the centreline. It is zero up to chest height, then grows
        /// with the square of the fraction of the way to top, reaching the full bend at top.
        /// Example: with a 0.4 m bend, halfway between chest and top gives 0.1 m.
        /// </summary>
        static Vector3 Axis(float y, float top, Vector3 bend)
        {
            float t = Mathf.Max(0f, y - Chest) / (top - Chest);
            return bend * (t * t);
        }

        /// <summary>
        /// Builds one LOD of one variant in this order: shaft rings, butt cap and bud, limbs, then
        /// leaf cards. Every random draw before the card loop is made whatever the LOD, so bend,
        /// limbs and cluster seeds are the same across LODs; only the card draws differ.
        /// </summary>
        static Mesh MakeMesh(int variant, float height, int lod)
        {
            var rng = new System.Random(4021 + variant * 7919);
            float R() => (float)rng.NextDouble();

            var b = new Builder();
            float top = height * 0.9f;                  // where the shaft ends
            float ang = R() * Mathf.PI * 2f;
            // The bend points along a random azimuth. Its length, 0.25 to 0.6 m, is the centreline
            // offset reached at top.
            var bend = new Vector3(Mathf.Sin(ang), 0f, Mathf.Cos(ang)) * (0.25f + R() * 0.35f);

            // Resolution by LOD: 10 / 6 / 4 sides.
            int sides = lod == 0 ? 10 : lod == 1 ? 6 : 4;
            // LOD2 keeps only two stepped rings. For variant 0 (top 7.65) the step is 2.55, giving
            // rings at 3.85 and 6.4 before the closing ring at top.
            float ringEvery = lod == 0 ? 0.55f : lod == 1 ? 1.2f : top / 3f;

            // Fixed rings at 0, 0.35 m and chest height carry the butt flare, which changes
            // fastest there.
            var rings = new List<float> { 0f, 0.35f, Chest };
            for (float y = Chest + ringEvery; y < top; y += ringEvery) rings.Add(y);
            rings.Add(top);

            // --- Shaft ---
            int ringSize = sides + 1;
            // Each ring has sides + 1 vertices. The last one repeats the first position with U = 2
            // instead of 0, so the texture, which wraps twice around, has no seam smear.
            for (int i = 0; i < rings.Count; i++)
            {
                float y = rings[i];
                float r = Radius(y, top);
                var c = Axis(y, top, bend);
                // low is 1 at the ground and 0 from 1.1 m up.
                float low = Mathf.Clamp01(1f - y / 1.1f);
                for (int s = 0; s <= sides; s++)
                {
                    float th = s * Mathf.PI * 2f / sides;
                    var out_ = new Vector3(Mathf.Sin(th), 0f, Mathf.Cos(th));
                    b.V.Add(c + out_ * r + Vector3.up * y);
                    b.N.Add(out_);
                    // V advances one texture height for every 1.6 m of trunk.
                    b.UV.Add(new Vector2(s / (float)sides * 2f, y / 1.6f));
                    // Example: at y=0 the grey is 255 - 150 = 105, or 85 on LOD2, whose whole
                    // trunk is 20 darker. From 1.1 m up it is 255 (235 on LOD2). Blue is scaled by
                    // 0.97 for a slight warm cast.
                    byte dark = (byte)(255f - low * 150f - (lod == 2 ? 20 : 0));
                    b.C.Add(new Color32(dark, dark, (byte)(dark * 0.97f), 255));
                }
                if (i == 0) continue;
                // The shaft is the first geometry in the builder, so ring i starts at index i ×
                // ringSize.
                int a = (i - 1) * ringSize, c2 = i * ringSize;
                for (int s = 0; s < sides; s++)
                {
                    b.Bark.Add(a + s); b.Bark.Add(c2 + s + 1); b.Bark.Add(c2 + s);
                    b.Bark.Add(a + s); b.Bark.Add(a + s + 1); b.Bark.Add(c2 + s + 1);
                }
            }

            // Butt cap.
            int cap0 = b.V.Count;
            // The cap centre is at the origin because ring 0 is centred there: Axis is zero below
            // chest height.
            b.V.Add(Vector3.zero); b.N.Add(Vector3.down);
            b.UV.Add(new Vector2(.5f, 0f)); b.C.Add(new Color32(150, 120, 80, 255));
            // Fan indices s and s+1 point at ring-0 vertices. This is valid only because the shaft
            // was added first, starting at index 0.
            for (int s = 0; s < sides; s++) { b.Bark.Add(cap0); b.Bark.Add(s); b.Bark.Add(s + 1); }
            // Apical bud.
            Vector3 tip = Axis(top, top, bend) + Vector3.up * (height * 0.97f);
            // The bud climbs from the last ring at 0.9·height to 0.97·height, about 0.6 m for the
            // 8.5 m variant. last is the first vertex of that last ring.
            int last = (rings.Count - 1) * ringSize, tipI = b.V.Count;
            b.V.Add(tip); b.N.Add(Vector3.up);
            b.UV.Add(new Vector2(.5f, tip.y / 1.6f)); b.C.Add(new Color32(235, 235, 228, 255));
            for (int s = 0; s < sides; s++) { b.Bark.Add(last + s); b.Bark.Add(tipI); b.Bark.Add(last + s + 1); }

            // --- Limbs & canopy seeds ---
            Vector3 primaryTop = Axis(height * .72f, top, bend) + Vector3.up * (height * .72f);
            // Collects the centres of leaf clusters; the cards below are placed on them.
            var seeds = new List<Vector3>();

            const int primaries = 7;
            for (int i = 0; i < primaries; i++)
            {
                // Limbs spread from 42% to 84% of the height with up to ±0.25 m of jitter: about
                // 3.6 m to 7.1 m on the 8.5 m variant.
                float y = height * (.42f + 0.42f * i / (primaries - 1)) + (R() - .5f) * .5f;
                // Each limb turns about 137.5° from the previous one, plus up to 0.6 rad of
                // jitter.
                float az = i * 2.39996f + R() * .6f;                 // golden-angle set
                // Limbs climb 35° to 60° above horizontal.
                float lift = (35f + R() * 25f) * Mathf.Deg2Rad;
                // Length falls linearly from 2.6 m on the lowest limb to 1.2 m on the highest,
                // then is scaled by 0.8 to 1.2.
                float length = Mathf.Lerp(2.6f, 1.2f, i / (float)(primaries - 1)) * (0.8f + R() * .4f);
                Vector3 org = Axis(y, top, bend) + Vector3.up * y;
                Vector3 dir = new Vector3(Mathf.Sin(az) * Mathf.Cos(lift), Mathf.Sin(lift), Mathf.Cos(az) * Mathf.Cos(lift));
                Vector3 end = org + dir * length;
                // LOD2 gets no limb geometry but keeps the seeds, so its canopy keeps the same
                // outline. The limb base radius is 35% of the trunk radius, and never below 0.035
                // m.
                if (lod < 2) Limb(b, org, end, Mathf.Max(.035f, Radius(y, top) * 0.35f), lod == 0 ? 5 : 3);
                // The tip cluster sits 0.3 m under the limb end. LOD0 also adds a cluster 55% of
                // the way along.
                seeds.Add(end + Vector3.down * .3f);
                if (lod == 0) seeds.Add(org + dir * (length * .55f));
            }
            // Smaller upper sprays.
            for (int i = 0; i < 6; i++)
            {
                // Six sprays sit 0.5 m off the axis, between 60% and 97.5% of the height, each
                // drawing one random value.
                float y = height * (.6f + .075f * i);
                float az = i * 2.1f + R();
                seeds.Add(Axis(y, top, bend) + new Vector3(Mathf.Sin(az) * .5f, y, Mathf.Cos(az) * .5f));
            }
            seeds.Add(tip + Vector3.down * .5f);

            // Cards.
            int cardEvery = lod == 0 ? 1 : lod == 1 ? 2 : 4;        // full set, half, quarter
            int crossings = lod == 0 ? 3 : 2;                        // three planes / two for the lower levels
            // There are 21 seeds on LOD0 (7 tips, 7 midpoints, 6 sprays and the top) and 14 on the
            // other LODs. LOD0 gets 63 cards. LOD1 uses seeds 0, 2, ..., 12 for 14 cards, and LOD2
            // uses seeds 0, 4, 8 and 12 for 8 cards.
            for (int i = 0; i < seeds.Count; i += cardEvery)
            {
                float size = (lod == 2 ? 3.4f : lod == 1 ? 2.5f : 1.9f) * (0.8f + R() * .4f);
                for (int p = 0; p < crossings; p++)
                {
                    // Yaw spreads the planes 60° or 90° apart, plus up to 40°. Pitch varies by up
                    // to ±25° and roll by up to ±15°.
                    var rot = Quaternion.Euler((R() - .5f) * 50f, p * 180f / crossings + R() * 40f, (R() - .5f) * 30f);
                    // primaryTop, the axis point at 72% of the height, is the crown that card
                    // normals point away from.
                    Card(b, seeds[i], rot, size, primaryTop, R());
                }
            }

            var mesh = new Mesh { name = "Birch " + variant + " LOD" + lod };
            mesh.SetVertices(b.V);
            mesh.SetNormals(b.N);
            mesh.SetUVs(0, b.UV);
            mesh.SetColors(b.C);
            mesh.subMeshCount = 2;
            mesh.SetTriangles(b.Bark, 0);
            mesh.SetTriangles(b.Leaves, 1);
            // The bark normal map needs tangents, and they are derived from the UVs, so this must
            // follow SetUVs.
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            // Passing true drops the CPU copy, so vertices can no longer be read back. The bounds
            // computed above stay available, and Init reads them.
            mesh.UploadMeshData(true);
            return mesh;
        }

        /// <summary>
        /// Builds a tapered open tube from a to c. The end ring has a quarter of the base radius,
        /// neither end is capped, and the normals stay radial.
        /// </summary>
        static void Limb(Builder b, Vector3 a, Vector3 c, float r0, int sides)
        {
            var axis = (c - a).normalized;
            // Picks a helper vector that is not parallel to the axis, so the cross product cannot
            // vanish. The limbs built here climb at most 60°, so axis.y stays below 0.87 and
            // Vector3.up is used.
            var u = Vector3.Cross(axis, Mathf.Abs(axis.y) > .9f ? Vector3.right : Vector3.up).normalized;
            var v = Vector3.Cross(u, axis);
            int i0 = b.V.Count;
            for (int e = 0; e < 2; e++)
            {
                var o = e == 0 ? a : c;
                float r = e == 0 ? r0 : r0 * .25f;
                for (int s = 0; s <= sides; s++)
                {
                    float th = s * Mathf.PI * 2f / sides;
                    var ofs = u * Mathf.Cos(th) + v * Mathf.Sin(th);
                    b.V.Add(o + ofs * r);
                    b.N.Add(ofs);
                    // Around the limb, U covers only 0..0.3 of the bark texture; along it, V
                    // covers 0..0.9.
                    b.UV.Add(new Vector2(s / (float)sides * .3f, e * .9f));
                    b.C.Add(new Color32(200, 196, 188, 255));
                }
            }
            // hh is the ring size, so i0+hh+s is the vertex opposite i0+s on the end ring.
            int hh = sides + 1;
            for (int s = 0; s < sides; s++)
            {
                b.Bark.Add(i0 + s); b.Bark.Add(i0 + hh + s); b.Bark.Add(i0 + hh + s + 1);
                b.Bark.Add(i0 + s); b.Bark.Add(i0 + hh + s + 1); b.Bark.Add(i0 + s + 1);
            }
        }

        // A leaf card: a quad with normals pointing away from the crown and
        // bent upward, so the foliage shades as a single ball under one key light.
        static void Card(Builder b, Vector3 centre, Quaternion rot, float size, Vector3 crown, float tint)
        {
            // Corners lie in the card's local XY plane and are rotated by rot about centre. A card
            // above the crown gets an upward normal; one beside the crown faces outward and tilts
            // up by the 0.35 bias.
            int i0 = b.V.Count;
            float h = size * .5f;
            Vector3[] p = { new Vector3(-h, -h, 0), new Vector3(h, -h, 0), new Vector3(h, h, 0), new Vector3(-h, h, 0) };
            Vector2[] uv = { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) };
            // tint in 0..1 sets red from 205 to 254 and green from 225 to 254, with blue fixed at
            // 200.
            byte green = (byte)(225 + tint * 30), warm = (byte)(205 + tint * 50);
            for (int k = 0; k < 4; k++)
            {
                var w = centre + rot * p[k];
                var n = ((w - crown).normalized + Vector3.up * .35f).normalized;
                b.V.Add(w); b.N.Add(n); b.UV.Add(uv[k]);
                b.C.Add(new Color32(warm, green, 200, 255));
            }
            b.Leaves.Add(i0); b.Leaves.Add(i0 + 2); b.Leaves.Add(i0 + 1);
            b.Leaves.Add(i0); b.Leaves.Add(i0 + 3); b.Leaves.Add(i0 + 2);
        }

        /// <summary>
        /// Holds parallel vertex streams: V, N, UV and C must stay the same length, one entry per
        /// vertex. Bark and Leaves hold triangle indices into them, one list per submesh.
        /// </summary>
        sealed class Builder
        {
            public readonly List<Vector3> V = new List<Vector3>(), N = new List<Vector3>();
            public readonly List<Vector2> UV = new List<Vector2>();
            public readonly List<Color32> C = new List<Color32>();
            public readonly List<int> Bark = new List<int>(), Leaves = new List<int>();
        }

        // ---- Maps ----------------------------------------------------------

        const int BarkW = 256, BarkH = 512;

        /// <summary>
        /// Deterministic hash of a cell and a seed. It runs in unchecked arithmetic so overflow
        /// wraps, and scales the low 16 bits of the mixed value to 0..1 inclusive.
        /// </summary>
        static float Hash(int x, int y, int s)
        {
            unchecked
            {
                int h = x * 374761393 + y * 668265263 + s * 982451653;
                h = (h ^ (int)((uint)h >> 13)) * 1274126177;
                return ((h ^ (h >> 16)) & 0xffff) / 65535f;
            }
        }
        /// <summary>
        /// Smoothed value noise that tiles: a w×h image maps onto cellsX × cellsY cells. Example:
        /// BarkShade uses 2×40 cells over 256×512, giving cells 128 px wide and 12.8 px tall.
        /// </summary>
        static float TileNoise(int x, int y, int w, int h, int cellsX, int cellsY, int seed)
        {
            // The double modulo wraps cell indices, so ix+1 = cellsX reads cell 0 and the right
            // edge blends back into the left.
            float H(int a, int i) => Hash(((a % cellsX) + cellsX) % cellsX, ((i % cellsY) + cellsY) % cellsY, seed);
            float fx = x * cellsX / (float)w, fy = y * cellsY / (float)h;
            int ix = Mathf.FloorToInt(fx), iy = Mathf.FloorToInt(fy);
            float tx = fx - ix, ty = fy - iy;
            // Smoothstep weights 3t²−2t³ flatten the blend at cell corners, which hides the grid.
            tx = tx * tx * (3f - 2f * tx); ty = ty * ty * (3f - 2f * ty);
            return Mathf.Lerp(Mathf.Lerp(H(ix, iy), H(ix + 1, iy), tx), Mathf.Lerp(H(ix, iy + 1), H(ix + 1, iy + 1), tx), ty);
        }

        // Height a conifer template is scaled to.
        public const float ConiferHeight = 9.6f;

        // Conifer versions are built once per source entry and cached with their scale.
        readonly Dictionary<ModelEntry, ModelEntry> _conifers = new Dictionary<ModelEntry, ModelEntry>();
        /// <summary>
        /// Keyed by the returned conifer entry, so a cache hit can return the scale computed when
        /// that entry was built.
        /// </summary>
        readonly Dictionary<ModelEntry, float> _coniferScale = new Dictionary<ModelEntry, float>();

        /// <summary>
        /// Inactive parent for every conifer copy, created on the first Conifer call together with
        /// _pineBark.
        /// </summary>
        Transform _coniferRoot;
        Material _pineBark;
        Material _pineBarkTemplate;

        /// <summary>
        /// On a first request for src, copies its prefab, adds a trunk sleeve and caches the copy.
        /// Later requests for the same src return the cached copy and its scale. baseScale brings
        /// the source bounds height to ConiferHeight.
        /// </summary>
        public ModelEntry Conifer(ModelEntry src, out float baseScale)
        {
            if (_conifers.TryGetValue(src, out var dst)) { baseScale = _coniferScale[dst]; return dst; }

            // The else branch copies _bark, so without a pine template Init must run before the
            // first Conifer call.
            if (_coniferRoot == null)
            {
                _coniferRoot = new GameObject("Conifer templates").transform;
                _coniferRoot.SetParent(transform, false);
                _coniferRoot.gameObject.SetActive(false);
                if (_pineBarkTemplate != null)
                {
                    _pineBark = Own(new Material(_pineBarkTemplate) { name = "Pine bark" });
                    _pineBark.SetFloat("_VertexColor", 1f);
                }
                else
                {
                    // Without a supplied template the birch bark material is copied
                    // and given a generated pine texture.
                    _pineBark = Own(new Material(_bark) { name = "Pine bark" });
                    _pineBark.SetTexture("_BaseMap", Own(PineBarkTexture()));
                    _pineBark.SetTexture("_BumpMap", Texture2D.normalTexture);
                    _pineBark.SetFloat("_VertexColor", 0f);
                    _pineBark.SetFloat("_Smoothness", .2f);
                }
            }

            // Example: a source 4.8 m tall gets baseScale 9.6 / 4.8 = 2. The Max keeps a
            // zero-height bounds from dividing by zero.
            baseScale = ConiferHeight / Mathf.Max(0.01f, src.Bounds.size.y);
            // Instantiated under the inactive root, so the copy stays hidden like the birch
            // templates.
            var prefab = Object.Instantiate(src.Prefab, _coniferRoot, false);
            prefab.name = src.Prefab.name + " + trunk";
            var sleeve = new GameObject("Trunk sleeve");
            sleeve.transform.SetParent(prefab.transform, false);
            // The sleeve stands at the source's lowest point, at the horizontal trunk position;
            // TrunkAxis supplies x and z.
            sleeve.transform.localPosition = new Vector3(src.TrunkAxis.x, src.Bounds.min.y, src.TrunkAxis.y);
            // The current cache count gives each new conifer its own lobe phase: 0 for the first,
            // then 1, 2 and so on.
            sleeve.AddComponent<MeshFilter>().sharedMesh = Own(SleeveMesh(baseScale, _conifers.Count));
            var smr = sleeve.AddComponent<MeshRenderer>();
            smr.sharedMaterial = _pineBark;

            // The sleeve joins the first two LODs as one more renderer.
            var group = prefab.GetComponent<LODGroup>();
            // Without an LODGroup, the sleeve stays a plain renderer drawn at every distance.
            if (group != null)
            {
                var levels = group.GetLODs();
                // Only the first two levels get the sleeve, so it disappears from LOD2 on.
                for (int i = 0; i < levels.Length && i < 2; i++)
                {
                    // GetLODs returns a copy, so the edited array only takes effect once it is
                    // written back with SetLODs below.
                    var list = new List<Renderer>(levels[i].renderers); list.Add(smr);
                    levels[i].renderers = list.ToArray();
                }
                group.SetLODs(levels);
            }

            dst = new ModelEntry
            {
                Prefab = prefab,
                Bounds = src.Bounds,
                TrunkAxis = src.TrunkAxis,
                TrunkRadius = 0.2f / baseScale,            // spacing reads in metres, not base-scale multiples
            };
            _conifers[src] = dst;
            _coniferScale[dst] = baseScale;
            return dst;
        }

        // A trunk sleeve under a conifer template: a flared, lobed column built in
        // metres and divided by the template's base scale, so it lands at the
        // right size once the tree is scaled.
        static Mesh SleeveMesh(float scale, int seed)
        {
            // The sleeve rises to 70% of ConiferHeight, 6.72 m.
            const float top = ConiferHeight * 0.7f;
            // Each variant gets its own lobe phase, so copies of the sleeve do
            // not all swell the same way.
            float lobePhase = seed * 1.7f;
            // Gives the radius at height y and angle a. It starts from the birch profile for a
            // 10.08 m shaft and narrows further, to 55% by top. Near the ground it widens with
            // five main lobes and three weaker ones. At y=0 the flare term is about 0.987, so the
            // 0.243 m base grows by a factor of at most about 1.25 to 2.14, depending on angle.
            float R(float y, float a)
            {
                // Below ground, the profile at y=0 is reused.
                float t = Mathf.Max(0f, y);
                float baseR = Radius(t, ConiferHeight * 1.05f) * (t > Chest ? Mathf.Lerp(1f, 0.55f, (t - Chest) / (top - Chest)) : 1f);
                // A lobed buttress flare near the ground, fading out by chest height.
                float flare = Mathf.Exp(-t / 0.3f) - Mathf.Exp(-Chest / 0.3f);
                float join = baseR * (1f + Mathf.Max(0f, flare) * (0.7f + 0.3f * Mathf.Cos(5f * a + lobePhase) + 0.15f * Mathf.Cos(3f * a - lobePhase * 0.7f)));
                // Example: at y=-0.35 the radius is 1 + 0.35·0.6 = 1.21 times that at ground
                // level.
                return join * (y < 0f ? 1f + (-y) * 0.6f : 1f);       // widening below ground so the base sinks in
            }
            var b = new Builder();
            // Rings are dense below chest height, where flare and lobes change fastest. The first
            // ring lies 0.35 m underground so the sleeve sinks in.
            var rings = new List<float> { -0.35f, -0.05f, 0.08f, 0.2f, 0.36f, 0.56f, 0.82f, Chest };
            // Above 1.3 m, rings fall every 0.8 m: 2.1, 2.9, ... 6.1, then the closing ring at
            // 6.72.
            for (float y = 2.1f; y < top; y += 0.8f) rings.Add(y);
            rings.Add(top);
            const int sides = 14;
            for (int i = 0; i < rings.Count; i++)
            {
                float y = rings[i];
                for (int s = 0; s <= sides; s++)
                {
                    float th = s * Mathf.PI * 2f / sides;
                    var dir = new Vector3(Mathf.Sin(th), 0f, Mathf.Cos(th));
                    float r = R(y, th);
                    // This is a central difference taken 5 cm either side. Tilting the outward
                    // direction by minus this slope gives the profile normal, so a narrowing
                    // section faces partly upward.
                    float slope = (R(y + .05f, th) - R(y - .05f, th)) / .1f;
                    // Dividing by scale puts the sleeve back in metres once the prefab is scaled
                    // by baseScale. Normals need no change under a uniform scale.
                    b.V.Add((dir * r + Vector3.up * y) / scale);
                    b.N.Add((dir - Vector3.up * slope).normalized);
                    b.UV.Add(new Vector2(s / (float)sides, y / 1.25f));
                    // Example: 200 at and below ground, 227 at 0.25 m, and a full 255 from 0.5 m
                    // up.
                    byte g = (byte)(y < .5f ? 200f + Mathf.Clamp01(y / .5f) * 55f : 255f);   // occlusion weighting
                    b.C.Add(new Color32(g, g, g, 255));
                }
                if (i == 0) continue;
                // 15 is the ring size (sides + 1) and 14 the side count.
                int a = (i - 1) * 15, c = i * 15;
                for (int s = 0; s < 14; s++)
                {
                    b.Bark.Add(a + s); b.Bark.Add(c + s + 1); b.Bark.Add(c + s);
                    b.Bark.Add(a + s); b.Bark.Add(a + s + 1); b.Bark.Add(c + s + 1);
                }
            }
            var m = new Mesh { name = "Conifer trunk" };
            m.SetVertices(b.V); m.SetNormals(b.N); m.SetUVs(0, b.UV); m.SetColors(b.C);
            m.SetTriangles(b.Bark, 0);
            m.RecalculateTangents(); m.RecalculateBounds();
            m.UploadMeshData(true);
            return m;
        }

        static Texture2D PineBarkTexture()
        {
            const int w = 256, h = 512;
            var px = new Color32[w * h];
            for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                // Plates 32 px wide and 80 px tall; each plate darkens toward its
                // edges, faster at top and bottom, so it reads as a board.
                int g = (x / 32 & 1) * 40;                           // alternate columns offset by half a plate
                // Example: x=40 lies in column 1, so y=0 reads as v=40, the middle of a plate,
                // while column 0 starts a plate there.
                int v = ((y + g) % 80);                               // courses of 80 px along the trunk
                // across and along run from 0 at the plate centre to 1 at its rim.
                float across = Mathf.Abs(x % 32 - 15.5f) / 15.5f;
                float along  = Mathf.Abs(v - 39.5f) / 39.5f;
                // The higher power along the trunk keeps a plate flat longer before the drop.
                float bead = 1f - Mathf.Max(Mathf.Pow(across, 4f), Mathf.Pow(along, 6f));
                float grain = Hash(x, y, 3) * 0.25f + Hash(x / 3, y / 5, 8) * 0.2f;  // vertical split grain
                // Shade spans 0.25 at plate rims to 1 in the middle, times 0.75 to 1.2 from the
                // grain. The brightest pixel is therefore 0.552, 0.36, 0.24.
                float shade = Mathf.Lerp(0.25f, 1f, bead) * (0.75f + grain);
                px[y * w + x] = new Color(0.46f * shade, 0.3f * shade, 0.2f * shade, 1f);
            }
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, true) { name = "Pine bark" };
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.anisoLevel = 4;
            tex.SetPixels32(px);
            // Builds mipmaps and releases the CPU pixel copy, so the texture can't be read or
            // edited afterwards.
            tex.Apply(true, true);
            return tex;
        }

        // Single-channel height field, around 0.9 to 1.0 on clean bark, with
        // dashes, scars and thin streaks cut into it from one seeded stream.
        static float[] BarkShade()
        {
            // The fixed seed gives the same pattern on every run. Marks only lower heights through
            // Mathf.Min, so where marks overlap the deepest value wins, and clean bark is never
            // raised.
            var rng = new System.Random(77);
            var f = new float[BarkW * BarkH];
            for (int y = 0; y < BarkH; y++)
            for (int x = 0; x < BarkW; x++)
            {
                // Gentle regional variation: two cells around, forty up.
                float region = TileNoise(x, y, BarkW, BarkH, 2, 40, 11);
                // The base height is 0.9 to 1.0: up to 0.06 of per-pixel grain plus up to 0.04 of
                // regional drift.
                f[y * BarkW + x] = 0.9f + 0.06f * Hash(x, y, 1) + 0.04f * region;
            }
            // Cuts 320 horizontal dashes, each 6 to 35 px long and 1 to 3 rows thick, with a depth
            // of 0.12 to 0.42 at the middle.
            for (int i = 0; i < 320; i++)
            {
                int cx = rng.Next(BarkW), cy = rng.Next(BarkH);
                int len = 6 + rng.Next(30), slots = 1 + rng.Next(3);
                float depth = 0.12f + (float)rng.NextDouble() * .3f;
                for (int t = -len / 2; t <= len / 2; t++)
                    for (int s = 0; s < slots; s++)
                    {
                        int x = ((cx + t) % BarkW + BarkW) % BarkW, y = (cy + s) % BarkH;
                        // edge is near 1 at the centre and near 0 at the ends, where the dash is
                        // only half as deep. Example: with len 20, t=±10 gives edge ≈ 0.09, so the
                        // value is lerp(1, depth, 0.545).
                        float edge = 1f - Mathf.Abs(t) / (len * .5f + 1f);
                        f[y * BarkW + x] = Mathf.Min(f[y * BarkW + x], Mathf.Lerp(1f, depth, .5f + edge * .5f));
                    }
            }
            // Cuts seven scars, each 10 to 27 px half-length and 3 to 9 px width.
            for (int s = 0; s < 7; s++)
            {
                int x0 = rng.Next(BarkW), y0 = rng.Next(BarkH);
                int len = 10 + rng.Next(18), width = 3 + rng.Next(7);
                for (int i = -len; i <= len; i++)
                    for (int j = -width * 2; j <= width; j++)
                    {
                        // Shifting j by 0.45·|i| bends the ellipse into a chevron. The j range
                        // reaches -2·width so the bent rows still fit inside the loop.
                        float w2 = j + Mathf.Abs(i) * .45f;
                        float e = i * i / (float)(len * len) + w2 * w2 / (width * width);
                        if (e > 1f) continue;
                        int x = ((x0 + i) % BarkW + BarkW) % BarkW, y = ((y0 + j) % BarkH + BarkH) % BarkH;
                        // Depth is 0.08 at the centre and up to 0.43 at the rim, plus up to 0.12
                        // of noise.
                        f[y * BarkW + x] = Mathf.Min(f[y * BarkW + x], 0.08f + e * .35f + .12f * Hash(x, y, 5));
                    }
            }
            // Cuts fourteen thin vertical streaks, 20 to 59 px long and 2 px wide, wobbling up to
            // 2 px sideways.
            for (int d = 0; d < 14; d++)
            {
                int cx = rng.Next(BarkW), y0 = rng.Next(BarkH);
                int n = 20 + rng.Next(40);
                float p = (float)rng.NextDouble() * 6f;
                for (int i = 0; i < n; i++)
                {
                    int x = ((cx + (int)(Mathf.Sin(i * .2f + p) * 2f)) % BarkW + BarkW) % BarkW;
                    int y = (y0 + i) % BarkH;
                    // Half-sine taper: deepest (height 0.4) halfway along, fading at both ends.
                    float taper = Mathf.Sin(i / (float)n * Mathf.PI);
                    for (int k = 0; k < 2; k++)
                        f[y * BarkW + ((x + k) % BarkW)] = Mathf.Min(f[y * BarkW + ((x + k) % BarkW)], 1f - .6f * taper);
                }
            }
            return f;
        }

        // shade is the height field from BarkShade; the colour follows it.
        static Texture2D BarkTexture(float[] shade)
        {
            // Clean bark stays paper-tinted, and low heights turn dark brown.
            var px = new Color32[BarkW * BarkH];
            for (int y = 0; y < BarkH; y++)
                for (int x = 0; x < BarkW; x++)
                {
                    float w = shade[y * BarkW + x];

                    // Cream paper, drifting between two tints.
                    float band = TileNoise(x, y, BarkW, BarkH, 3, 6, 23);
                    var paper = Color.Lerp(new Color(0.86f, 0.86f, .84f), new Color(.94f, .91f, .84f), band);

                    // Low heights blend toward dark brown: the dashes, scars and streaks.
                    float scar = Mathf.Clamp01((w - 0.08f) / 0.86f);
                    px[y * BarkW + x] = Color.Lerp(new Color(0.12f, 0.10f, 0.08f), paper, scar);
                }
            var tex = new Texture2D(BarkW, BarkH, TextureFormat.RGBA32, true) { name = "Birch bark" };
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.anisoLevel = 4;
            tex.SetPixels32(px);
            tex.Apply(true, true);
            return tex;
        }

        /// <summary>
        /// Makes a tangent-space normal map by central differences that wrap, so it tiles like the
        /// height field. Example: a 0.7 drop between left and right neighbours with strength 3
        /// gives x = 2.1, about 0.90 after normalising.
        /// </summary>
        static Texture2D NormalFromHeight(float[] h, int w, int hgt, float strength, string name)
        {
            var px = new Color32[w * hgt];
            for (int y = 0; y < hgt; y++)
            for (int x = 0; x < w; x++)
            {
                float l = h[y * w + (x + w - 1) % w], r = h[y * w + (x + 1) % w];
                float dn = h[((y + hgt - 1) % hgt) * w + x], dp = h[((y + 1) % hgt) * w + x];
                // Maps each component from -1..1 to 0..1, so a flat area encodes as (0.5, 0.5, 1).
                var nrm = new Vector3((l - r) * strength, (dn - dp) * strength, 1f).normalized;
                px[y * w + x] = new Color(nrm.x * .5f + .5f, nrm.y * .5f + .5f, nrm.z * .5f + .5f, 1f);
            }
            // The fifth argument marks the texture linear, so the stored vectors skip sRGB
            // conversion.
            var tex = new Texture2D(w, hgt, TextureFormat.RGBA32, true, true) { name = name };
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.anisoLevel = 4;
            tex.SetPixels32(px);
            tex.Apply(true, true);
            return tex;
        }

        // Leaf albedo: green pointed ovals with a midrib on a transparent
        // sheet, drawn over a few brown twig strokes.
        static Texture2D LeafTexture()
        {
            // The array starts as transparent black, so unpainted texels keep alpha 0.
            const int w = 128;
            var px = new Color[w * w];
            // Brown twig strokes fanning up from the bottom centre.
            var bark = new System.Random(19);
            // Draws five twig strokes from about (64, 10), at angles of roughly -1.2 to 1.5 rad
            // from the texture's y axis, each as 250 point samples. Samples outside the sheet are
            // skipped.
            for (int col = 0; col < 5; col++)
            {
                float x = -1.2f + col * .6f + (float)bark.NextDouble() * .3f;
                for (float t = 0f; t < 1f; t += .004f)
                {
                    int px_ = (int)(64 + Mathf.Sin(x) * t * 128f * .48f);
                    int py_ = (int)(w * .08f + Mathf.Cos(x) * t * 128f * .85f);
                    if (px_ < 0 || px_ >= w || py_ < 0 || py_ >= w) continue;
                    px[py_ * w + px_] = new Color(.32f, .24f, .16f, 1f);
                }
            }
            // Seventy leaves are drawn after the twigs, from the same stream, so they cover twigs
            // where they overlap.
            for (int i = 0; i < 70; i++)
            {
                float cx = 8 + (float)bark.NextDouble() * 112, cy = 10 + (float)bark.NextDouble() * 110;
                float ang = (float)bark.NextDouble() * Mathf.PI * 2f;
                // A half-length of 7 to 12 px fits the ±12 px loop below; the half-width is 62% of
                // it.
                float rx = 7f + (float)bark.NextDouble() * 5f;
                float ry = rx * .62f;
                float dark = (float)bark.NextDouble();
                var col = Color.Lerp(new Color(.42f, .62f, .18f), new Color(.62f, .74f, .24f), dark);
                float ca = Mathf.Cos(ang), sa = Mathf.Sin(ang);
                for (int dy = -12; dy <= 12; dy++)
                    for (int dx = -12; dx <= 12; dx++)
                    {
                        // u and v are the pixel's coordinates along and across the rotated leaf,
                        // scaled so the tips sit at u = ±1.
                        float u = (dx * ca + dy * sa) / rx, v = (-dx * sa + dy * ca) / ry;
                        // e is 0 at both tips and widest slightly toward negative u, giving one
                        // blunter end. A pixel is inside when v² ≤ e²/2.
                        float e = (1f - u * u) * (1f - .35f * u);        // pointed ends, wider middle
                        if (u < -1f || u > 1f || v * v > e * e * .5f) continue;
                        int x = (int)cx + dx, y = (int)cy + dy;
                        if (x < 0 || x >= w || y < 0 || y >= w) continue;
                        // A band of |v| < 0.06 is 15% darker, forming the midrib.
                        float vein = Mathf.Abs(v) < .06f ? .85f : 1f;
                        // Red and green rise from 0.7 at one tip to 1 at the other; blue is not
                        // shaded.
                        float shade = .85f + .15f * u;
                        px[y * w + x] = new Color(col.r * vein * shade, col.g * vein * shade, col.b * vein, 1f);
                    }
            }
            var tex = new Texture2D(w, w, TextureFormat.RGBA32, true) { name = "Birch leaves" };
            // Clamp stops opposite edges from bleeding into each other at card borders under
            // filtering.
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.anisoLevel = 2;
            tex.SetPixels(px);
            tex.Apply(true, true);
            return tex;
        }

        /// <summary>
        /// Registers a generated asset for OnDestroy and returns it, so creation and registration
        /// fit in one expression.
        /// </summary>
        T Own<T>(T o) where T : Object { _owned.Add(o); return o; }
        /// <summary>
        /// Destroys only the registered assets; the template objects are children of this object
        /// and go with it. The null check skips assets already destroyed.
        /// </summary>
        void OnDestroy() { foreach (var o in _owned) if (o != null) Destroy(o); _owned.Clear(); }
    }
}
