/*
 * Gives each loot structure a visual under the transform passed in, sized from Loot.Size. Build
 * places the art library's prefab for barrels, crates, crate stacks and food crates, scaled to
 * that size with its base at the local origin. Barrels and crates without a usable prefab return
 * false and get nothing. Every other case falls through to Code, which attaches a procedural mesh
 * that Make builds once per kind. Make draws boxes, cylinders and rocks into a MeshBuilder,
 * setting Slot by hand and supplying SlotOf, which sorts the palette colours into slots 0, 1 and
 * 2.
 */
using UnityEngine;
using UnityEngine.Rendering;
using GaldaLix.Shared;

namespace GaldaLix.Client
{
    /// <summary>Map loot models: imported prefabs for barrels and crates when the art library has them,
    /// code-built meshes otherwise. Barrel and Crate report false when no art is available; FoodCrate
    /// adds its code-built markings on top of the imported body.</summary>
    public static class LootModels
    {
        /// <summary>
        /// SlotOf matches palette entries by RGB only, so adding a colour here does not give it a
        /// submesh unless SlotOf lists it.
        /// </summary>
        static readonly Color32 Olive = new Color32(84, 96, 58, 255), OliveDark = new Color32(60, 70, 42, 255);
        static readonly Color32 Stencil = new Color32(214, 206, 170, 255), Black = new Color32(28, 28, 26, 255);
        static readonly Color32 DrumRed = new Color32(150, 42, 30, 255), DrumDark = new Color32(90, 30, 24, 255);
        static readonly Color32 Hazard = new Color32(222, 170, 40, 255), Cross = new Color32(200, 40, 36, 255);
        static readonly Color32 White = new Color32(230, 228, 220, 255);
        static readonly Color32 MachineGreen = new Color32(70, 92, 78, 255);
        static readonly Color32 MachineDark = new Color32(46, 56, 50, 255);
        static readonly Color32 Iron = new Color32(80, 80, 82, 255);

        /// <summary>
        /// Static caches shared by every call; nothing here ever removes or destroys the meshes or
        /// materials.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<StructureKind, Mesh> _meshes = new System.Collections.Generic.Dictionary<StructureKind, Mesh>();
        /// <summary>
        /// Each entry holds a tinted copy of the grade trim material, the lit material, or the
        /// planks material for pallets.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<StructureKind, Material> _paint = new System.Collections.Generic.Dictionary<StructureKind, Material>();

        public static bool Build(Transform t, StructureKind kind, ArtLibrary art, Material lit)
        {
            // w is the x extent, d the z extent and h the height.
            Loot.Size(kind, out float w, out float d, out float h);
            var lods = ModelSpawn.PropLods;
            switch (kind)
            {
                case StructureKind.Barrel:
                {
                    var e = art.Barrel;
                    if (e != null && e.Valid)
                    {
                        var b = e.Bounds.size;
                        // Height is fitted on its own, while x and z share one scale fitted to the
                        // wider footprint axis, so the barrel stays round and d is ignored. Bounds
                        // of 0.6×1.0×0.6 with w=0.8 and h=1.2 give sy=1.2 and r≈1.33.
                        float sy = h / Mathf.Max(0.01f, b.y);
                        float r = w / Mathf.Max(0.01f, Mathf.Max(b.x, b.z));
                        // Subtracting the scaled bounds centre on x and z, and the scaled minimum
                        // y, puts the model's base centre on the parent origin.
                        ModelSpawn.Place(e, t, new Vector3(-e.Bounds.center.x * r, -e.Bounds.min.y * sy, -e.Bounds.center.z * r),
                            Quaternion.identity, new Vector3(r, sy, r), lods);
                        return true;
                    }
                    break;
                }
                case StructureKind.Crate:
                {
                    var e = art.Crate;
                    if (e != null && e.Valid)
                    {
                        var b = e.Bounds.size;
                        // A crate is stretched on each axis separately to fill exactly w by h by
                        // d.
                        var s = new Vector3(w / b.x, h / b.y, d / b.z);
                        ModelSpawn.Place(e, t, new Vector3(-e.Bounds.center.x * s.x, -e.Bounds.min.y * s.y, -e.Bounds.center.z * s.z),
                            Quaternion.identity, s, lods);
                        return true;
                    }
                    break;
                }
                case StructureKind.CrateStack:
                {
                    var e = art.Crate;
                    if (e != null && e.Valid)
                    {
                        var b = e.Bounds.size; const int n = 3;
                        // Each stacked crate is half width, half height and full depth.
                        var s = new Vector3((w * 0.5f) / b.x, (h * 0.5f) / b.y, d / b.z);
                        for (int i = 0; i < n; i++)
                        {
                            // Crates 0 and 1 sit side by side at x=-0.25w and +0.25w; crate 2
                            // rests on them at height h/2, shifted 0.1w.
                            var off = i < 2 ? new Vector3((i - 0.5f) * w * 0.5f, 0f, 0f) : new Vector3(w * 0.1f, h * 0.5f, 0f);
                            var rot = Quaternion.Euler(0f, i == 2 ? 9f : (i == 0 ? -2f : 3f), 0f);
                            // The centring offset is rotated along with the crate, so each crate
                            // turns about its own centre rather than the shared origin.
                            ModelSpawn.Place(e, t, off + rot * new Vector3(-e.Bounds.center.x * s.x, -e.Bounds.min.y * s.y, -e.Bounds.center.z * s.z),
                                rot, s, lods);
                        }
                        return true;
                    }
                    break;
                }
                case StructureKind.FoodCrate:
                {
                    // Uses the large crate when it is valid, otherwise the ordinary crate.
                    var e = art.CrateLarge != null && art.CrateLarge.Valid ? art.CrateLarge : art.Crate;
                    if (e != null && e.Valid)
                    {
                        var b = e.Bounds.size;
                        var s = new Vector3(w / b.x, h / b.y, d / b.z);
                        ModelSpawn.Place(e, t, new Vector3(-e.Bounds.center.x * s.x, -e.Bounds.min.y * s.y, -e.Bounds.center.z * s.z),
                            Quaternion.identity, s, lods); Code(t, kind, lit, art);
                        return true;
                    }
                    break;
                }
            }
            // Only barrels and crates report false; a crate stack or food crate without art falls
            // back to the code mesh.
            if (kind == StructureKind.Barrel || kind == StructureKind.Crate) return false;
            Code(t, kind, lit, art);
            return true;
        }

        // One mesh per kind, built once; one paint material per kind, tinted from the grade trim material.
        // Submesh 0 takes the paint, submesh 1 iron, the rest the lit material.
        static void Code(Transform t, StructureKind kind, Material lit, ArtLibrary art)
        {
            // Built on the first request for each kind and reused after that.
            if (!_meshes.TryGetValue(kind, out var mesh)) _meshes[kind] = mesh = Make(kind);
            var go = new GameObject("Loot model");
            // Passing false keeps the child at the parent's origin with no extra offset.
            go.transform.SetParent(t, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            // Falls back to the lit material when the library has no iron material.
            var iron = art != null && art.Iron != null ? art.Iron : lit;
            if (!_paint.TryGetValue(kind, out var m))
            {
                // Uses entry 3 of GradeTrim, but only when the array has at least four entries.
                Material shared = art != null && art.GradeTrim != null && art.GradeTrim.Length >= 4
                    && art.GradeTrim[3] != null ? art.GradeTrim[3] : null;
                // Tint per kind; any kind not listed gets the green-grey default.
                var grade = kind == StructureKind.FuelBarrel ? new Color(0.95f, 0.36f, 0.28f)
                    : kind == StructureKind.ScrapSheets ? new Color(0.72f, 0.5f, 0.36f)
                    : kind == StructureKind.ScrapDrum ? new Color(0.45f, 0.55f, 0.66f)
                    : kind == StructureKind.MilitaryCrate ? new Color(0.56f, 0.64f, 0.42f)
                    : new Color(0.55f, 0.7f, 0.6f);
                if (shared != null)
                {
                    // The tint goes on a copy, so the grade trim material itself keeps its colour.
                    m = new Material(shared);
                    m.SetColor("_BaseColor", grade);
                }
                else
                {
                    m = lit;
                }
                // Pallets take the planks material even when a tinted copy was just made, and that
                // choice is what gets cached.
                if (kind == StructureKind.Pallet && art != null && art.Planks != null) m = art.Planks;
                _paint[kind] = m;
            }
            // Allocates at least one material, even for a mesh that reports zero submeshes.
            var mats = new Material[Mathf.Max(1, mesh.subMeshCount)];
            for (int i = 0; i < mats.Length; i++) mats[i] = i == 0 ? m : (i == 1 ? iron : lit);
            mr.sharedMaterials = mats;
            mr.lightProbeUsage = LightProbeUsage.Off;
        }

        /// <summary>
        /// Alpha is ignored, so every palette colour matches on RGB alone.
        /// </summary>
        static bool Eq(Color32 a, Color32 b) { return a.r == b.r && a.g == b.g && a.b == b.b; }

        static int SlotOf(Color32 c)
        {
            // Main body colours go to slot 0 and dark trim or iron to slot 1; anything else, such
            // as Black, Stencil or Hazard, goes to slot 2.
            return Eq(c, Olive) || Eq(c, DrumRed) || Eq(c, MachineGreen) ? 0
                 : Eq(c, Iron) || Eq(c, OliveDark) || Eq(c, DrumDark) || Eq(c, MachineDark) ? 1 : 2;
        }

        static Mesh Make(StructureKind kind)
        {
            var b = new MeshBuilder { SlotOf = SlotOf };
            Loot.Size(kind, out float w, out float d, out float h);
            switch (kind)
            {
                case StructureKind.Pallet:
                {
                    b.Slot = 0;
                    float rail = 0.14f;
                    // Three runners spread across x run the full depth; w=1.2 puts them at
                    // x=-0.55, 0 and 0.55.
                    for (int z = -1; z <= 1; z++) b.Box(new Vector3(z * (w * 0.5f - 0.05f), rail * 0.35f, 0f), new Vector3(0.09f, rail * 0.7f, d), Olive);
                    // Seven deck boards are spaced evenly between 0.055 in from each edge; d=1.0
                    // gives a spacing of about 0.148, from z=-0.445 to 0.445.
                    for (int i = 0; i < 7; i++) b.Box(new Vector3(0f, rail - 0.012f, -d * 0.5f + 0.055f + i * ((d - 0.11f) / 6f)), new Vector3(w, 0.024f, 0.10f), Olive);
                    break;
                }
                case StructureKind.ScrapDrum:
                {
                    float r = w * 0.47f;
                    // The body radius is 0.47w, and the hoops below are 0.012 wider so they stand
                    // out from the body.
                    b.Slot = 0; b.Cylinder(new Vector3(0f, 0.02f, 0f), r, r, h - 0.04f, 18, DrumRed);
                    b.Slot = 1;
                    foreach (float y in new[] { 0.02f, h * 0.33f, h * 0.66f - 0.03f, h - 0.04f })
                        b.Cylinder(new Vector3(0f, y, 0f), r + 0.012f, r + 0.012f, 0.025f, 18, DrumDark);
                    b.Cylinder(new Vector3(-r * 0.4f, h - 0.02f, 0.08f), 0.035f, 0.035f, 0.025f, 8, Iron);
                    break;
                }
                case StructureKind.TireStack:
                {
                    b.Slot = 2;
                    float r = w * 0.5f;
                    for (int i = 0; i < 3; i++)
                    {
                        // Tires are 0.15 tall and stacked 0.16 apart, leaving a 0.01 gap, and each
                        // is nudged a little on x and z.
                        b.Cylinder(new Vector3((i - 1) * 0.02f, i * 0.16f, (i % 2) * 0.03f), r, r, 0.15f, 16, Black);
                        // A thin near-black disc sits on top of each tire, at 0.55 of its radius.
                        b.Cylinder(new Vector3((i - 1) * 0.02f, i * 0.16f + 0.15f, (i % 2) * 0.03f), r * 0.55f, r * 0.55f, 0.004f, 12, new Color32(16, 16, 16, 255));
                    }
                    break;
                }
                case StructureKind.ScrapSheets:
                {
                    b.Slot = 0;
                    // The three sheets stack upward, each narrower in w than the one below it.
                    for (int i = 0; i < 3; i++) b.Box(new Vector3((i - 1) * 0.06f, 0.015f + i * 0.03f, (i - 1) * 0.05f),
                        new Vector3(w - 0.12f * i, 0.02f, d - 0.08f * (2 - i)), DrumRed);
                    b.Slot = 1; b.Box(new Vector3(w * 0.3f, 0.1f, -d * 0.20f), new Vector3(0.5f, 0.04f, 0.04f), Iron);
                    break;
                }
                case StructureKind.FuelBarrel:
                {
                    float r = w * 0.47f;
                    b.Slot = 0; b.Cylinder(new Vector3(0f, 0.02f, 0f), r, r, h - 0.04f, 18, DrumRed);
                    b.Cylinder(new Vector3(0f, h * 0.62f, 0f), r + 0.004f, r + 0.004f, 0.09f, 18, Hazard); // hazard band
                    foreach (float y in new[] { 0.02f, h * 0.33f, h * 0.66f - 0.07f, h - 0.04f })
                        b.Cylinder(new Vector3(0f, y, 0f), r + 0.012f, r + 0.012f, 0.025f, 18, DrumDark);
                    b.Slot = 1;
                    b.Cylinder(new Vector3(r * 0.45f, h - 0.02f, 0.05f), 0.040f, 0.040f, 0.025f, 8, Iron); // rim bung
                    b.Cylinder(new Vector3(-r * 0.5f, h - 0.02f, -0.10f), 0.025f, 0.025f, 0.020f, 8, Iron);
                    break;
                }
                case StructureKind.MilitaryCrate:
                {
                    b.Slot = 0;
                    b.Box(new Vector3(0f, h * 0.4f, 0f), new Vector3(w, h * 0.8f, d), Olive);
                    // The lid covers the top fifth and overhangs the body by 0.01 on each side.
                    b.Box(new Vector3(0f, h * 0.9f, 0f), new Vector3(w + 0.02f, h * 0.2f, d + 0.02f), OliveDark); // lid
                    // Stencil plates stand 0.004 proud of the front face, so they do not coincide
                    // with the body surface.
                    b.Box(new Vector3(-w * 0.28f, h * 0.45f, d * 0.5f + 0.004f), new Vector3(w * 0.22f, h * 0.18f, 0.010f), Stencil);
                    b.Box(new Vector3(w * 0.12f, h * 0.45f, d * 0.5f + 0.004f), new Vector3(w * 0.35f, h * 0.06f, 0.010f), Stencil);
                    b.Box(new Vector3(w * 0.12f, h * 0.33f, d * 0.5f + 0.004f), new Vector3(w * 0.25f, h * 0.05f, 0.010f), Stencil);
                    b.Slot = 1;
                    // Four corner posts, each 0.03 in from both faces.
                    for (int sx = -1; sx <= 1; sx += 2) for (int sz = -1; sz <= 1; sz += 2)
                        b.Box(new Vector3(sx * (w * 0.5f - 0.03f), h * 0.5f, sz * (d * 0.5f - 0.03f)), new Vector3(0.07f, h + 0.01f, 0.07f), Iron);
                    for (int sx = -1; sx <= 1; sx += 2)
                    {
                        b.Box(new Vector3(sx * (w * 0.5f + 0.015f), h * 0.55f, 0f), new Vector3(0.03f, 0.04f, d * 0.35f), Iron); // carry grips
                        b.Box(new Vector3(sx * (w * 0.25f), h * 0.82f, d * 0.5f + 0.015f), new Vector3(0.08f, 0.1f, 0.025f), Iron); // clip
                    }
                    break;
                }
                case StructureKind.FoodCrate:
                {
                    b.Slot = 0;
                    // The markings start just above h because they sit on top of the imported
                    // crate body placed in Build.
                    b.Box(new Vector3(0f, h + 0.004f, 0f), new Vector3(0.24f, 0.008f, 0.24f), White);
                    b.Box(new Vector3(0f, h + 0.009f, 0f), new Vector3(0.18f, 0.006f, 0.05f), Cross);
                    b.Box(new Vector3(0f, h + 0.009f, 0f), new Vector3(0.05f, 0.006f, 0.18f), Cross);
                    b.Rock(new Vector3(w * 0.28f, h + 0.1f, -d * 0.15f), new Vector3(0.16f, 0.10f, 0.13f), 5, new Color32(120, 104, 78, 255)); // can
                    break;
                }
                case StructureKind.Recycler:
                {
                    float hw = w * 0.5f, hd = d * 0.5f;
                    b.Slot = 0;
                    b.Box(new Vector3(0f, 0.10f, 0f), new Vector3(w, 0.2f, d), MachineDark);
                    b.Box(new Vector3(0f, 0.75f, 0f), new Vector3(w * 0.94f, 1.1f, d * 0.9f), MachineGreen);
                    // Eight stripes across the upper front, alternating hazard yellow and black,
                    // spaced 0.126w apart.
                    for (int i = 0; i < 8; i++)
                        b.Box(new Vector3(-w * 0.44f + i * w * 0.126f, 1.33f, d * 0.455f), new Vector3(w * 0.063f, 0.060f, 0.012f),
                            i % 2 == 0 ? Hazard : Black);
                    b.Cylinder(new Vector3(-w * 0.18f, 1.30f, -0.05f), 0.22f, 0.42f, 0.42f, 4, MachineDark);
                    b.Box(new Vector3(w * 0.22f, 0.50f, hd + 0.08f), new Vector3(0.5f, 0.06f, 0.20f), MachineDark);
                    b.Box(new Vector3(w * 0.22f, 0.62f, hd + 0.02f), new Vector3(0.5f, 0.30f, 0.04f), Black);
                    b.Slot = 1;
                    b.Cylinder(new Vector3(w * 0.3f, 1.30f, -0.15f), 0.17f, 0.17f, 0.3f, 12, Iron);
                    b.Box(new Vector3(-w * 0.49f, 1.0f, hd * 0.4f), new Vector3(0.04f, 0.4f, 0.04f), Iron);
                    b.Box(new Vector3(-w * 0.49f, 1.22f, hd * 0.4f), new Vector3(0.08f, 0.08f, 0.08f), Iron);
                    // Four feet under the base.
                    for (int sx = -1; sx <= 1; sx += 2) for (int sz = -1; sz <= 1; sz += 2)
                        b.Box(new Vector3(sx * hw * 0.9f, 0.25f, sz * d * 0.43f), new Vector3(0.08f, 0.10f, 0.08f), Iron);
                    break;
                }
                default:
                    // Any other kind is a plain olive box of the full loot size.
                    b.Box(new Vector3(0f, h * 0.5f, 0f), new Vector3(w, h, d), Olive);
                    break;
            }
            return b.ToMesh("loot " + kind);
        }
    }
}
