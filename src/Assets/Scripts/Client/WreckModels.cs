using System.Collections.Generic;
using GaldaLix.Shared;
using UnityEngine;

namespace GaldaLix.Client
{
    /// <summary>
    /// Block meshes for the drivable wrecks: doors, hood, trunk and a car body in a few variants,
    /// built from boxes, beams and wheel cylinders in four colour slots. They come with faded paint
    /// materials and the open swing of each part.
    /// </summary>
    public static class WreckModels
    {
        private static int Slot(Color32 c)
        {
            if (c.Equals(Paint))
                return 0;
            if (c.Equals(Rust))
                return 1;
            if (c.Equals(Dark))
                return 2;
            return 3;
        }

        private static readonly Color32 Paint = new Color32(200, 200, 200, 255);
        private static readonly Color32 Rust = new Color32(150, 90, 50, 255);
        private static readonly Color32 Dark = new Color32(30, 28, 26, 255);
        private static readonly Color32 Bare = new Color32(160, 160, 165, 255);

        private static readonly Dictionary<string, Mesh> Cache = new Dictionary<string, Mesh>();
        private static readonly Dictionary<int, Material[]> Mats = new Dictionary<int, Material[]>();
        private static readonly Color[] Faded =
        {
            new Color(0.62f, 0.72f, 0.82f),
            new Color(0.86f, 0.55f, 0.45f),
            new Color(0.72f, 0.74f, 0.58f),
            new Color(0.9f, 0.88f, 0.8f),
        };

        /// <summary>The cached mesh of one wreck state, built once per key. Four submeshes, one per
        /// colour slot (paint, rust, dark, bare), matching the four materials of <see cref="Materials"/>.
        /// </summary>
        private static Mesh Cached(string key, System.Action<MeshBuilder> build)
        {
            Mesh hit;
            if (Cache.TryGetValue(key, out hit))
                return hit;
            MeshBuilder b = new MeshBuilder { SlotOf = Slot };
            b.Box(new Vector3(0f, -5f, 0f), Vector3.one * 0.001f, Paint); // pin the submeshes in slot order,
            b.Box(new Vector3(0f, -5f, 0f), Vector3.one * 0.001f, Rust); // tiny and out of sight
            b.Box(new Vector3(0f, -5f, 0f), Vector3.one * 0.001f, Dark);
            b.Box(new Vector3(0f, -5f, 0f), Vector3.one * 0.001f, Bare);
            build(b);
            Mesh m = b.ToMesh("wreck " + key);
            Cache[key] = m;
            return m;
        }

        /// <summary>An axis-aligned box given by its bounds.</summary>
        private static void Box(MeshBuilder b, float x0, float x1, float y0, float y1,
                                float z0, float z1, Color32 c)
        {
            b.Box(new Vector3((x0 + x1) * .5f, (y0 + y1) * .5f, (z0 + z1) * .5f),
                  new Vector3(x1 - x0, y1 - y0, z1 - z0), c);
        }

        /// <summary>A wheel: a cylinder along x with its hub at <c>c</c> and both end caps, its points
        /// kept no lower than <c>floorY</c>.</summary>
        private static void WheelCyl(MeshBuilder b, Vector3 c, float half, float r, int sides,
                                     float floorY, Color32 col)
        {
            Vector3 P(float a, float x)
            {
                Vector3 p = c + new Vector3(x, Mathf.Sin(a) * r, Mathf.Cos(a) * r);
                p.y = Mathf.Max(p.y, floorY);
                return p;
            }

            for (int i = 0; i < sides; i++)
            {
                float a = i * Mathf.PI * 2f / sides;
                float b2 = (i + 1) * Mathf.PI * 2f / sides;
                Vector3 ir = P(a, half);
                Vector3 il = P(b2, half);
                Vector3 or = P(a, -half);
                Vector3 ol = P(b2, -half);
                b.Quad(or, ol, il, ir, col);
                b.Tri(c + Vector3.right * half, ir, il, col);
                b.Tri(c - Vector3.right * half, ol, or, col);
            }
        }

        /// <summary>
        /// A hash of where the wreck stands, used to pick its paint.
        /// </summary>
        public static int Seed(Structure s)
        {
            // a wreck part is moved back by its layout offset first, so every part of one car
            // hashes the same spot and comes out in the same colour
            float x = s.X, z = s.Z;
            if (s.Kind != StructureKind.WreckCar && Wrecks.IsWreck(s.Kind))
            {
                float sx, sy, sz, hx, hy, hz, rx, ry, rz;
                Wrecks.Layout(s.Variant, s.Kind, s.Level, false,
                              out sx, out sy, out sz, out hx, out hy, out hz, out rx, out ry, out rz);
                float hcx, hcz;
                Wrecks.Rotate(s.Edge, sx, sz, out hcx, out hcz);
                x -= hcx;
                z -= hcz;
            }
            return Mathf.RoundToInt(x) * 73856093 ^ Mathf.RoundToInt(z) * 19349663;
        }

        /// <summary>The materials for a seed's paint: a faded paint, a rust, the library's soot and
        /// its steel, one per submesh. Cached per paint.</summary>
        public static Material[] Materials(ArtLibrary art, int seed, Material fallback)
        {
            int pick = ((seed % Faded.Length) + Faded.Length) % Faded.Length;
            Material[] hit;
            if (Mats.TryGetValue(pick, out hit))
                return hit;
            Material steel = art != null && art.Iron != null ? art.Iron : fallback;
            Material paint = new Material(steel) { name = "Wreck paint " + pick };
            if (paint.HasProperty("_BaseColor"))
                paint.SetColor("_BaseColor", Faded[pick]);
            if (paint.HasProperty("_Metallic"))
                paint.SetFloat("_Metallic", 0.35f);
            Material rust = new Material(steel) { name = "Wreck rust" };
            if (rust.HasProperty("_BaseColor"))
                rust.SetColor("_BaseColor", new Color(0.78f, 0.6f, 0.5f));
            Material soot = art != null && art.Soot != null ? art.Soot : fallback;
            Material metal = art != null && art.Steel != null ? art.Steel : fallback;
            Mats[pick] = new[] { paint, rust, soot, metal };
            return Mats[pick];
        }

        /// <summary>One wreck state's mesh: the door, hood and trunk panels, or for anything else a
        /// car body in the variant the seed picks.</summary>
        public static Mesh Mesh(StructureKind k, int seed)
        {
            switch (k)
            {
                case StructureKind.WreckDoorL:
                    return Cached("doorL", b => Door(b, -1));
                case StructureKind.WreckDoorR:
                    return Cached("doorR", b => Door(b, 1));
                case StructureKind.WreckHood:
                    return Cached("hood", b => Hood(b));
                case StructureKind.WreckTrunk:
                    return Cached("trunk", b => Trunk(b));
            }
            int variant = (seed >> 3) & 3;
            return Cached("body" + variant, b => Body(b, variant));
        }

        /// <summary>
        /// The block car body. Variant 1 has lost the tyre of one rear wheel, variant 2 the back of
        /// one front seat.
        /// </summary>
        private static void Body(MeshBuilder b, int variant)
        {
            const float slab = -0.85f;  // driver-side slab front
            const float shield = 1.25f; // passenger-side shield front
            const float top = 1.2f;     // the roof line
            const float dz = 0.12f;     // the divider

            // -- the slab: the body spanning the whole wheelbase under the deck --
            Box(b, -0.84f, 0.84f, 0.12f, 0.25f, -2.15f, 2.15f, Rust);
            Box(b, -0.82f, 0.82f, 0.25f, 0.36f, slab, shield, Dark);

            foreach (int side in new[] { -1, 1 })
            {
                float x = side * 0.855f;
                // -- the side planes --
                Box(b, x - 0.025f, x + 0.025f, 0.25f, 0.95f, shield, 2.16f, Paint);
                Box(b, x - 0.025f, x + 0.025f, 0.25f, 0.95f, -2.16f, dz, Paint);
                Box(b, x - 0.025f, x + 0.025f, 0.25f, 0.30f, dz, top, Rust);
                Box(b, x - 0.025f, x + 0.025f, 0.25f, 0.95f, top, shield, Paint);
                // -- rust patches and a seam on the outside of the side --
                Box(b, x + side * 0.05f / 2f, x + side * 0.029f, 0.32f, 0.50f, -1.6f, -1.2f, Rust);
                Box(b, x + side * 0.05f / 2f, x + side * 0.029f, 0.55f, 0.66f, -0.6f, -0.35f, Rust);
                Box(b, x + side * 0.05f / 2f, x + side * 0.028f, 0.32f, 0.91f, -0.86f, -0.84f, Dark);
                // -- window posts --
                b.Beam(new Vector3(side * 0.74f, 0.95f, shield - 0.02f), new Vector3(side * 0.68f, 1.39f, 0.72f), 0.07f, 0.07f, Paint);
                b.Beam(new Vector3(side * 0.74f, 0.95f, dz - 0.02f), new Vector3(side * 0.69f, 1.39f, dz - 0.02f), 0.08f, 0.07f, Paint);
                b.Beam(new Vector3(side * 0.74f, 0.95f, slab + 0.03f), new Vector3(side * 0.68f, 1.39f, -0.42f), 0.12f, 0.07f, Paint);

                // -- the wheels: a tyre and a bare hub at each axle --
                foreach (float zAxle in new[] { -1.35f, 1.35f })
                {
                    Vector3 hub = new Vector3(side * 0.78f, 0.24f, zAxle);
                    bool rustWheel = variant == 1 && side > 0 && zAxle < 0;
                    if (!rustWheel)
                        WheelCyl(b, hub, 0.11f, 0.31f, 12, 0f, Dark);
                    WheelCyl(b, hub + Vector3.right * (side * 0.02f), 0.09f, rustWheel ? 0.2f : 0.17f,
                             10, 0f, rustWheel ? Rust : Bare);
                }
                // -- wheel arches --
                foreach (float zAxle in new[] { -1.35f, 1.35f })
                    Box(b, x - 0.025f - 0.005f, x + 0.025f + 0.005f, 0.50f, 0.56f, zAxle - 0.42f, zAxle + 0.42f, Rust);

                // -- lamps at both ends --
                Box(b, side * 0.6f - 0.15f, side * 0.6f + 0.15f, 0.70f, 0.82f, 2.17f, 2.205f, Dark);
                Box(b, side * 0.6f - 0.14f, side * 0.6f + 0.14f, 0.72f, 0.82f, -2.205f, -2.17f, Dark);
            }

            // -- the end panels --
            Box(b, -0.83f, 0.83f, 0.25f, 0.95f, 2.15f, 2.19f, Paint);
            Box(b, -0.40f, 0.40f, 0.55f, 0.85f, 2.19f, 2.204f, Dark); // ventilation hatch
            Box(b, -0.83f, 0.83f, 0.25f, 0.95f, -2.19f, -2.15f, Paint);
            // bumper beams
            b.Beam(new Vector3(-0.86f, 0.28f, 2.26f), new Vector3(0.86f, 0.44f, 2.26f), 0.1f, 0.14f, Rust);
            Box(b, -0.86f, 0.86f, 0.36f, 0.50f, -2.28f, -2.20f, Rust);

            // -- the floor of the bay in front of the shield --
            Box(b, -0.83f, 0.83f, 0.25f, 0.42f, shield, 2.15f, Dark);

            // -- the debris in the bay, and the shield wall --
            Box(b, -0.42f, 0.42f, 0.42f, 0.82f, shield + 0.25f, shield + 0.75f, Rust);
            Box(b, -0.30f, 0.30f, 0.82f, 0.88f, shield + 0.30f, shield + 0.70f, Bare);
            Box(b, -0.60f, 0.60f, 0.42f, 0.86f, 2.08f, 2.14f, Rust);
            Box(b, 0.50f, 0.75f, 0.42f, 0.66f, shield + 0.10f, shield + 0.35f, Dark);
            Box(b, -0.83f, 0.83f, 0.25f, 0.95f, shield - 0.03f, shield, Rust);
            Box(b, -0.80f, 0.80f, 0.72f, 0.97f, shield - 0.30f, shield - 0.03f, Dark);

            // -- the driver's slab: floor and wall --
            Box(b, -0.83f, 0.83f, 0.25f, 0.45f, -2.15f, slab, Dark);
            Box(b, -0.83f, 0.83f, 0.45f, 0.95f, slab - 0.04f, slab, Rust);

            // -- front seats, one each side --
            foreach (int seat in new[] { -1, 1 })
            {
                float sx = seat * 0.42f;
                Box(b, sx - 0.25f, sx + 0.25f, 0.36f, 0.56f, 0.25f, 0.75f, Dark);
                if (variant == 2 && seat > 0)
                    Box(b, sx - 0.20f, sx + 0.20f, 0.56f, 0.60f, 0.28f, 0.72f, Bare); // the bared springs
                else
                    b.Beam(new Vector3(sx, 0.56f, 0.22f), new Vector3(sx, 1.12f, 0.08f), 0.48f, 0.12f, Dark);
            }

            // -- the rear bench behind the dividing plane --
            Box(b, -0.78f, 0.78f, 0.36f, 0.56f, -0.75f, -0.30f, Dark);
            b.Beam(new Vector3(-0.78f, 0.56f, -0.78f), new Vector3(0.78f, 0.56f, -0.78f), 0.12f, 0.12f, Dark);
            Box(b, -0.78f, 0.78f, 0.56f, 1.05f, -0.86f, -0.74f, Dark); // the bench back

            // -- a short rod behind the shield wall --
            b.Beam(new Vector3(-0.42f, 0.86f, shield - 0.32f), new Vector3(-0.42f, 0.96f, shield - 0.5f), 0.36f, 0.04f, Dark);

            // -- the hardtop: a bowed roof over the cabin on its posts --
            const float roofY = 1.42f; // over the 1.39 posts
            b.Beam(new Vector3(0f, roofY - 0.03f, 0.74f), new Vector3(0f, roofY - 0.08f, 0.15f), 1.4f, 0.03f, Paint);
            b.Beam(new Vector3(0f, roofY - 0.08f, 0.15f), new Vector3(0f, roofY - 0.03f, -0.44f), 1.4f, 0.03f, Paint);

            // -- debris: glass fragments, each written with both windings so it shows from both sides --
            b.Tri(new Vector3(-0.68f, 0.97f, shield - 0.04f), new Vector3(-0.10f, 0.97f, shield - 0.06f),
                  new Vector3(-0.64f, 1.17f, shield - 0.16f), Bare);
            b.Tri(new Vector3(-0.68f, 0.97f, shield - 0.04f), new Vector3(-0.64f, 1.17f, shield - 0.16f),
                  new Vector3(-0.10f, 0.97f, shield - 0.06f), Bare);
            b.Tri(new Vector3(0.25f, 0.97f, slab + 0.05f), new Vector3(0.55f, 1.1f, slab + 0.12f),
                  new Vector3(0.60f, 0.97f, slab + 0.05f), Bare);
            b.Tri(new Vector3(0.25f, 0.97f, slab + 0.05f), new Vector3(0.60f, 0.97f, slab + 0.05f),
                  new Vector3(0.55f, 1.1f, slab + 0.12f), Bare);
        }

        private static void Door(MeshBuilder b, int side)
        {
            const float span = 1.08f;  // along its own hinge
            const float rocker = 0.65f; // sill height
            Box(b, -0.025f, 0.025f, 0f, rocker, -span + 0.01f, -0.01f, Paint);
            // the inner panel
            float gap = -side * 0.037f;
            Box(b, Mathf.Min(gap, -side * 0.05f / 2f), Mathf.Max(gap, -side * 0.05f / 2f), 0.06f, rocker - 0.05f,
                -span + 0.06f, -0.06f, Dark);

            // -- the window frame above the sill --
            Vector3 a = new Vector3(0f, rocker, -span + 0.03f);
            Vector3 f = new Vector3(-side * 0.05f, rocker + 0.44f, -span + 0.05f);
            Vector3 hp = new Vector3(-side * 0.06f, rocker + 0.44f, -0.48f);
            Vector3 o = new Vector3(0f, rocker, -0.04f);
            b.Beam(a, f, 0.04f, 0.04f, Paint);
            b.Beam(f, hp, 0.04f, 0.04f, Paint);
            b.Beam(hp, o, 0.04f, 0.04f, Paint);

            // -- the handle, and a rust patch low on the outside --
            float lockBump = side * 0.031f;
            Box(b, Mathf.Min(lockBump, side * 0.05f / 2f), Mathf.Max(lockBump, side * 0.05f / 2f), rocker - 0.16f, rocker - 0.12f,
                -span + 0.12f, -span + 0.28f, Bare);
            Box(b, Mathf.Min(lockBump, side * 0.05f / 2f), Mathf.Max(lockBump, side * 0.05f / 2f), 0.02f, 0.20f, -span * 0.7f, -span * 0.3f, Rust);
        }

        private static void Hood(MeshBuilder b)
        {
            const float halfW = 0.82f; // a hair narrower than the 0.855 m side line
            const float aft = 0.9200001f;
            Box(b, -halfW, halfW, 0f, 0.035f, 0.02f, aft, Paint);
            Box(b, -halfW + 0.1f, halfW - 0.1f, -0.02f, 0f, 0.1f, aft - 0.08f, Rust);
            Box(b, -0.3f, 0.1f, 0.035f, 0.04f, aft * 0.4f, aft * 0.75f, Rust);
        }

        private static void Trunk(MeshBuilder b)
        {
            const float halfW = 0.82f;
            const float aft = 1.28f;
            Box(b, -halfW, halfW, 0f, 0.035f, -aft, -0.02f, Paint);
            Box(b, -halfW + 0.1f, halfW - 0.1f, -0.02f, 0f, -aft + 0.08f, -0.10f, Rust);
            Box(b, 0.15f, 0.45f, 0.035f, 0.04f, -aft * 0.7f, -aft * 0.4f, Rust);
        }

        /// <summary>
        /// How far a wreck part has swung open at <c>t</c> (0 shut, 1 open). A model-based wreck takes
        /// its shared open angle, about y for a door and about x otherwise; the rest fall back to the
        /// block parts' fixed angles.
        /// </summary>
        public static Quaternion OpenRotation(Structure s, float t)
        {
            if (!Wrecks.IsRealModel(s.Variant))
                return OpenRotation(s.Kind, t);
            float k = t * t * (3f - 2f * t);
            float ang = Wrecks.OpenAngle(s.Kind, Wrecks.LeftSide(s.Variant, s.Kind)) * k;
            if (!Wrecks.IsDoor(s.Kind))
                return Quaternion.Euler(ang, 0f, 0f);
            return Quaternion.Euler(0f, ang, 0f);
        }

        public static Quaternion OpenRotation(StructureKind k, float t)
        {
            float u = t * t * (3f - 2f * t); // smoothstep
            switch (k)
            {
                case StructureKind.WreckDoorL:
                    return Quaternion.Euler(0f, 62f * u, 0f);
                case StructureKind.WreckDoorR:
                    return Quaternion.Euler(0f, -62f * u, 0f);
                case StructureKind.WreckHood:
                    return Quaternion.Euler(-58f * u, 0f, 0f);
                case StructureKind.WreckTrunk:
                    return Quaternion.Euler(68f * u, 0f, 0f);
            }
            return Quaternion.identity;
        }
    }
}
