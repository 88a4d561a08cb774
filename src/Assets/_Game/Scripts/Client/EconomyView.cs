/*
 * Builds the client scenery for the ruins and ponds listed in a HeightField. For each ruin, Build
 * sorts its pieces by PropMat into one MeshBuilder per material, so every material becomes a
 * single mesh and renderer under a per-site object. Striped, sandbag and ordinary pieces each go
 * to their own generator, and all of them end in OrientedBox. MaterialOf resolves and caches
 * materials per PropMat, and its flat fallbacks copy the _lit material that Build stores first.
 * Pond discs are cached by radius, decor is cleared around sites and ponds, and PadRects reports
 * padded deck footprints separately.
 */
using System;
using System.Collections.Generic;
using GaldaLix.Shared;
using UnityEngine;
using UnityEngine.Rendering;

namespace GaldaLix.Client
{
    /// <summary>
    /// Two reads of the economy on the terrain: ponds as water discs, and ruins dressed as
    /// looted camp sites—decks, sandbag walls, containers, striped barriers—using the
    /// art library's graded materials. Both come from the replicated HeightField.
    /// </summary>
    public static class EconomyView
    {
        /// <summary>
        /// field must be non-null. A null art uses flat colors, a null water skips ponds, and a
        /// null decor skips clearing.
        /// </summary>
        public static void Build(Transform parent, HeightField field, ArtLibrary art, Material lit,
            Material water, Decor decor)
        {
            // This is stored before any MaterialOf call, because Plain copies _lit and the default
            // case returns it.
            _lit = lit;
            var group = new GameObject("Economy").transform;
            group.SetParent(parent, false);

            foreach (var ruin in field.Ruins)
            {
                var site = new GameObject("Site " + ruin.Id + " " + ruin.Name).transform;
                site.SetParent(group, false);
                // Pieces sharing a material merge into one builder, so a site gets one child
                // object per distinct PropMat rather than one per piece.
                var sub = new Dictionary<PropMat, MeshBuilder>();
                foreach (var p in ruin.Pieces)
                {
                    if (!sub.TryGetValue(p.Mat, out var b)) sub[p.Mat] = b = new MeshBuilder();
                    // Stripes pieces land in the Stripes builder with red and white vertex colors;
                    // other materials get plain white.
                    if (p.Mat == PropMat.Stripes) StripedBar(b, p);
                    else if (p.Mat == PropMat.Sandbag) Sandbags(b, p, ruin.Id);
                    else OrientedBox(b, p, ColorOf(p.Mat));
                }
                foreach (var kv in sub)
                {
                    var go = new GameObject(kv.Key.ToString());
                    go.transform.SetParent(site, false);
                    // The mesh name joins the ruin id and material name, so each site and material
                    // pair gets its own name.
                    go.AddComponent<MeshFilter>().sharedMesh = kv.Value.ToMesh("site" + ruin.Id + kv.Key);
                    var mr = go.AddComponent<MeshRenderer>();
                    mr.sharedMaterial = MaterialOf(kv.Key, art);
                    mr.lightProbeUsage = LightProbeUsage.Off;
                }
                // Clear decor from the site's footprint.
                decor?.Clear(new Vector3(ruin.X, ruin.Y, ruin.Z), ruin.Radius + 1.5f, true);
            }

            // Ponds: a calmer, greener copy of the water material.
            Material waterMat = null;
            if (water != null)
            {
                // The material is copied so the shared water material passed in keeps its
                // settings.
                waterMat = new Material(water);
                // Each HasProperty check lets a water shader without that property pass through
                // unchanged.
                if (waterMat.HasProperty("_WaveParams"))
                {
                    var w = waterMat.GetVector("_WaveParams");
                    waterMat.SetVector("_WaveParams", new Vector4(w.x * 0.6f, w.y * 0.6f, w.z * 0.5f, w.w * 0.35f));
                }
                if (waterMat.HasProperty("_ShallowColor")) waterMat.SetColor("_ShallowColor", new Color(0.20f, 0.30f, 0.24f, 1));
                if (waterMat.HasProperty("_DeepColor")) waterMat.SetColor("_DeepColor", new Color(0.04f, 0.10f, 0.09f, 1));
                if (waterMat.HasProperty("_FoamColor")) waterMat.SetColor("_FoamColor", new Color(0.24f, 0.30f, 0.22f, 1));
                if (waterMat.HasProperty("_Clarity")) waterMat.SetFloat("_Clarity", 1.4f);
            }
            if (waterMat != null)
            {
                // Every pond shares the single tinted copy, and each lake sits at the pond's water
                // level.
                foreach (var pond in field.Ponds)
                {
                    var go = new GameObject("Lake");
                    go.transform.SetParent(group, false);
                    go.transform.position = new Vector3(pond.X, pond.Level, pond.Z);
                    go.AddComponent<MeshFilter>().sharedMesh = Disc(pond.Radius);
                    var mr = go.AddComponent<MeshRenderer>();
                    mr.sharedMaterial = waterMat;
                    mr.shadowCastingMode = ShadowCastingMode.Off;
                    mr.receiveShadows = false;
                    mr.lightProbeUsage = LightProbeUsage.Off;
                    // Decor is cleared 5% beyond the pond radius, e.g. out to 10.5 m for a 10 m
                    // pond.
                    decor?.Clear(new Vector3(pond.X, pond.Level, pond.Z), pond.Radius * 1.05f, true);
                }
            }
        }

        /// <summary>
        /// These caches are static, so entries survive across Build calls and are reused by later
        /// builds.
        /// </summary>
        private static readonly Dictionary<PropMat, Material> _mats = new Dictionary<PropMat, Material>();
        private static readonly Dictionary<int, Mesh> _discs = new Dictionary<int, Mesh>();
        private static Material _lit;

        /// <summary>
        /// Footprints of the camp platform decks, padded by 0.2 m and axis-aligned to the
        /// nearest quarter turn.
        /// </summary>
        public static IEnumerable<Rect> PadRects(HeightField field)
        {
            foreach (var ruin in field.Ruins)
                foreach (var p in ruin.Pieces)
                    if (p.Platform && p.Mat == PropMat.Concrete)
                    {
                        // Yaw is rounded to whole quarter turns, and an odd count swaps the
                        // extents. For example, Yaw 85 gives 0.94, which rounds to 1 and swaps;
                        // with SX 4 and SZ 2 that gives hx 1.2 and hz 2.2. Yaw -90 also swaps,
                        // since -1 % 2 is -1.
                        bool swap = Mathf.RoundToInt(p.Yaw / 90f) % 2 != 0;
                        float hx = (swap ? p.SZ : p.SX) * 0.5f + 0.2f;
                        float hz = (swap ? p.SX : p.SZ) * 0.5f + 0.2f;
                        // The Rect lies in the XZ plane, with the minimum corner first and then
                        // the full width and depth.
                        yield return new Rect(p.X - hx, p.Z - hz, hx * 2, hz * 2);
                    }
        }

        /// <summary>
        /// Neutral white vertex color: the materials carry the color.
        /// </summary>
        private static Color32 ColorOf(PropMat m)
        {
            // The material argument is ignored, so every ordinary piece gets white.
            return new Color32(255, 255, 255, 255);
        }

        /// <summary>Graded art materials when the library has them, flat colors otherwise.</summary>
        private static Material MaterialOf(PropMat m, ArtLibrary art)
        {
            // The null check also catches a cached material that Unity has destroyed, which is
            // then rebuilt.
            if (_mats.TryGetValue(m, out var cached) && cached != null) return cached;
            // Both arrays need at least four entries because the cases below index up to 3.
            bool graded = art != null && art.GradeMain != null && art.GradeMain.Length >= 4 &&
                          art.GradeTrim != null && art.GradeTrim.Length >= 4;
            Material mat;
            switch (m)
            {
                // Tinted makes a fresh copy, while Planks, DarkPlanks, Corrugated and RustSheet
                // share the library materials directly; the cache keeps it to one material per
                // PropMat.
                case PropMat.Concrete: mat = graded ? Tinted(art.GradeMain[2], new Color(0.82f, 0.82f, 0.80f)) : Plain(new Color(0.55f, 0.55f, 0.53f)); break;
                case PropMat.Planks: mat = graded ? art.GradeMain[1] : Plain(new Color(0.5f, 0.4f, 0.3f)); break;
                case PropMat.DarkPlanks: mat = graded ? art.GradeTrim[1] : Plain(new Color(0.35f, 0.27f, 0.2f)); break;
                case PropMat.Corrugated: mat = graded ? art.GradeMain[3] : Plain(new Color(0.5f, 0.35f, 0.25f)); break;
                case PropMat.RustSheet: mat = graded ? art.GradeTrim[3] : Plain(new Color(0.45f, 0.3f, 0.22f)); break;
                // Containers: red, blue and green tints of the trim material.
                case PropMat.ContainerRed: mat = graded ? Tinted(art.GradeTrim[3], new Color(0.66f, 0.40f, 0.34f)) : Plain(new Color(0.6f, 0.2f, 0.15f)); break;
                case PropMat.ContainerBlue: mat = graded ? Tinted(art.GradeTrim[3], new Color(0.46f, 0.55f, 0.64f)) : Plain(new Color(0.2f, 0.32f, 0.5f)); break;
                case PropMat.ContainerGreen: mat = graded ? Tinted(art.GradeTrim[3], new Color(0.52f, 0.60f, 0.44f)) : Plain(new Color(0.25f, 0.40f, 0.22f)); break;
                // Tan burlap sacks—the canvas texture, warmed.
                case PropMat.Sandbag: mat = art != null && art.Canvas != null ? Tinted(art.Canvas, new Color(1.55f, 1.45f, 1.25f)) : Plain(new Color(0.55f, 0.5f, 0.38f)); break;
                // Any other material, Stripes included, gets _lit itself rather than a copy.
                default: mat = _lit; break;
            }
            _mats[m] = mat;
            return mat;
        }

        /// <summary>
        /// A copy of a graded art material with a multiplier on its base color, so the
        /// families separate.
        /// </summary>
        private static Material Tinted(Material src, Color tint)
        {
            var m = new Material(src);
            // Without _BaseColor the base is taken as white, so the result is just the tint. Alpha
            // is kept.
            var c = m.HasProperty("_BaseColor") ? m.GetColor("_BaseColor") : Color.white;
            m.SetColor("_BaseColor", new Color(c.r * tint.r, c.g * tint.g, c.b * tint.b, c.a));
            return m;
        }

        private static Material Plain(Color c)
        {
            // Only the copy is changed; _lit itself keeps its own settings.
            var m = new Material(_lit);
            m.SetColor("_BaseColor", c);
            m.SetFloat("_VertexColor", 0f);
            return m;
        }

        /// <summary>A cuboid at the piece's own pitch, yaw and roll.</summary>
        private static void OrientedBox(MeshBuilder b, in PropPiece p, Color32 color)
        {
            // Each corner scales the half extents, rotates them by the piece's Euler angles and
            // adds the centre. The six quads are the six faces.
            var q = Quaternion.Euler(p.Pitch, p.Yaw, p.Roll);
            var c = new Vector3(p.X, p.Y, p.Z);
            var h = new Vector3(p.SX, p.SY, p.SZ) * 0.5f;
            Vector3 P(float x, float y, float z) => c + q * new Vector3(x * h.x, y * h.y, z * h.z);
            b.Quad(P(-1, -1, -1), P(-1, 1, -1), P(1, 1, -1), P(1, -1, -1), color);
            b.Quad(P(1, -1, 1), P(1, 1, 1), P(-1, 1, 1), P(-1, -1, 1), color);
            b.Quad(P(-1, -1, 1), P(-1, 1, 1), P(-1, 1, -1), P(-1, -1, -1), color);
            b.Quad(P(1, -1, -1), P(1, 1, -1), P(1, 1, 1), P(1, -1, 1), color);
            b.Quad(P(-1, 1, -1), P(-1, 1, 1), P(1, 1, 1), P(1, 1, -1), color);
            b.Quad(P(-1, -1, 1), P(-1, -1, -1), P(1, -1, -1), P(1, -1, 1), color);
        }

        /// <summary>
        /// A sandbag wall: courses of about 0.16 m, bags 0.52 m long with alternate courses
        /// offset half a bag, each bag jittered a little in yaw and roll.
        /// </summary>
        private static void Sandbags(MeshBuilder b, PropPiece p, int seed)
        {
            // The seed mixes the ruin id with the truncated piece position, so a rebuild gives the
            // same jitter for the same wall.
            var rng = new System.Random(seed * 977 + (int)(p.X * 13) + (int)(p.Z * 7));
            // The wall runs along its longer footprint axis, and ties go to X.
            bool alongX = p.SX >= p.SZ;
            float len = alongX ? p.SX : p.SZ;
            float thick = alongX ? p.SZ : p.SX;
            var q = Quaternion.Euler(0, p.Yaw, 0);
            // For example, SY 0.5 gives 3.125, which rounds to 3 courses of about 0.167 m. SY 0.05
            // rounds to 0 and is raised to 1.
            int courses = Mathf.Max(1, Mathf.RoundToInt(p.SY / 0.16f));
            for (int c = 0; c < courses; c++)
            {
                float bond = (c & 1) == 0 ? 0f : 0.26f; // alternate courses half a bag off: bonded wall
                // Bags step by 0.52 from the left end, shifted 0.26 on odd courses, and each bag
                // is clipped to the wall ends. For len 1.3, even courses get 0.52, 0.52 and 0.26;
                // odd courses get 0.26, 0.52 and 0.52. Slivers under 0.12 are dropped.
                for (float a = -len * 0.5f - bond; a < len * 0.5f - 0.05f; a += 0.52f)
                {
                    float lo = Mathf.Max(a, -len * 0.5f);
                    float hi = Mathf.Min(a + 0.52f, len * 0.5f);
                    if (hi - lo < 0.12f) continue;
                    float mid = (lo + hi) * 0.5f;
                    var off = alongX ? new Vector3(mid, 0, 0) : new Vector3(0, 0, mid);
                    // The height runs from the piece's bottom face to the centre of course c. The
                    // offset along the wall is rotated by yaw only.
                    var pos = new Vector3(p.X, p.Y - p.SY * 0.5f + (c + 0.5f) * (p.SY / courses), p.Z) + q * off;
                    // One bag: a squashed full-footprint body plus a narrower crown at full
                    // height, so the bags read as packed canvas instead of cubes.
                    var bag = new PropPiece
                    {
                        X = pos.x,
                        Y = pos.y,
                        Z = pos.z,
                        Yaw = p.Yaw + ((float)rng.NextDouble() - 0.5f) * 8,
                        Roll = ((float)rng.NextDouble() - 0.5f) * 5,
                        Mat = p.Mat,
                        SX = alongX ? hi - lo - 0.03f : thick * 0.92f,
                        SY = p.SY / courses * 0.94f,
                        SZ = alongX ? thick * 0.92f : hi - lo - 0.03f,
                    };
                    var burlap = new Color32(255, 255, 255, 255);
                    // 1) body: the full footprint squashed to 80% height.
                    var belly = bag;
                    // The centre stays put, so the body shrinks equally from top and bottom.
                    belly.SY *= 0.8f;
                    OrientedBox(b, belly, burlap);
                    // 2) crown: the middle 72% of the length at full height, slightly wider.
                    var crown = bag;
                    // The crown shortens along the wall's long axis and widens 4% across it.
                    if (alongX)
                    {
                        crown.SX *= 0.72f;
                        crown.SZ *= 1.04f;
                    }
                    else
                    {
                        crown.SZ *= 0.72f;
                        crown.SX *= 1.04f;
                    }
                    OrientedBox(b, crown, burlap);
                }
            }
        }

        /// <summary>
        /// Red/white barrier striping: the bar is cut along its length into eight cells of
        /// alternating color.
        /// </summary>
        private static void StripedBar(MeshBuilder b, PropPiece p)
        {
            var q = Quaternion.Euler(p.Pitch, p.Yaw, p.Roll);
            var c = new Vector3(p.X, p.Y, p.Z);
            // Only SX is divided, so the stripes run along the bar's local X. For SX 2, the cells
            // are 0.25 wide and centred from -0.875 to 0.875.
            float step = p.SX / 8;
            for (int i = 0; i < 8; i++)
            {
                // The cell is a copy of the piece struct, so it keeps the rotation, SY and SZ
                // while p stays unchanged.
                var cell = p;
                var off = q * new Vector3(-p.SX * 0.5f + step * (i + 0.5f), 0, 0);
                cell.X = c.x + off.x;
                cell.Y = c.y + off.y;
                cell.Z = c.z + off.z;
                cell.SX = step;
                OrientedBox(b, cell, i % 2 == 0
                    ? new Color32(190, 40, 32, 255)    // warning red
                    : new Color32(225, 222, 210, 255)); // reflective white
            }
        }

        private static Mesh Disc(float radius)
        {
            // The key is the radius in tenths, so radii 2.96 and 3.04 both map to 30 and share
            // whichever disc was built first.
            var key = Mathf.RoundToInt(radius * 10);
            if (_discs.TryGetValue(key, out var existing)) return existing;
            var b = new MeshBuilder();
            var c = new Color32(255, 255, 255, 255);
            const int Seg = 48;
            // A 48-triangle fan around the local origin, flat in the XZ plane at y 0.
            for (int i = 0; i < Seg; i++)
            {
                float a0 = i * Mathf.PI * 2 / Seg;
                float a1 = (i + 1) * Mathf.PI * 2 / Seg;
                b.Tri(Vector3.zero, new Vector3(Mathf.Sin(a0), 0, Mathf.Cos(a0)) * radius,
                    new Vector3(Mathf.Sin(a1), 0, Mathf.Cos(a1)) * radius, c);
            }
            // Every disc mesh is named "lake" regardless of radius.
            return _discs[key] = b.ToMesh("lake");
        }
    }
}
