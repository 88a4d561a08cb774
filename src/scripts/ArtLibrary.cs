/*
 * Defines serializable asset records and a ScriptableObject holding model, material, sky and
 * camera references, loaded once from Resources. A ModelEntry pairs a prefab with its bounds,
 * trunk data and a 16 by 4 radial profile that is sampled with bilinear interpolation. Static
 * helpers filter entry lists, cached by array reference, and pick one entry deterministically from
 * a seed. Ore materials map from a base material to its metal or sulfur variant by matching array
 * positions.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GaldaLix.Client
{
    [Serializable]
    public sealed class ModelEntry
    {
        public GameObject Prefab;
        public Bounds Bounds;
        public float TrunkRadius;
        public Vector2 TrunkAxis;

        /// <summary>Radial profile: ProfileBands height bands of ProfileAngles samples each.</summary>
        public float[] Profile;
        public const int ProfileAngles = 16, ProfileBands = 4;

        public float ProfileRadius(float angle, float y)
        {
            // -1 marks a profile that is missing or has the wrong length.
            if (Profile == null || Profile.Length != ProfileAngles * ProfileBands) return -1;
            // The angle in radians wraps onto 0..16 samples, and the height maps onto band
            // centers; y at mid-bounds gives band 1.5, halfway between bands 1 and 2, clamped to
            // 0..3 at the ends.
            float a = Mathf.Repeat(angle / (2 * Mathf.PI), 1f) * ProfileAngles, band = Mathf.Clamp((y - Bounds.min.y) / Mathf.Max(0.001f, Bounds.size.y) * ProfileBands - 0.5f, 0, ProfileBands - 1);
            int a0 = (int)a % ProfileAngles, a1 = (a0 + 1) % ProfileAngles, b0 = (int)band, b1 = Mathf.Min(b0 + 1, ProfileBands - 1);
            float f = a - Mathf.Floor(a), g = band - b0;
            return Mathf.Lerp(Mathf.Lerp(Profile[b0 * ProfileAngles + a0], Profile[b0 * ProfileAngles + a1], f), Mathf.Lerp(Profile[b1 * ProfileAngles + a0], Profile[b1 * ProfileAngles + a1], f), g);
        }

        public bool Valid => Prefab != null;
    }

    [Serializable]
    public sealed class SkyEntry
    {
        public Cubemap Cube;
        /// <summary>Sun azimuth around yaw axis, degrees.</summary>
        public float SunYaw;
        public Color Horizon, Zenith;
        public float Brightness = 1f;
    }

    /// <summary>
    /// Holds the asset references for the art pipeline.
    /// </summary>
    public sealed class ArtLibrary : ScriptableObject
    {
        [Header("Resources")]
        public ModelEntry[] Trees;
        public ModelEntry[] Saplings, Rocks, MetalRocks, SulfurRocks, Boulders, Bushes, Ferns;
        public ModelEntry Stump;
        public ModelEntry[] DeadTrunks;

        [Header("Props")]
        public ModelEntry Crate, CrateLarge, FirePit, Workbench, WorkbenchSmall, Barrel, Jerrycan, Axe, Hammer;
        public ModelEntry Recycler, Tire, Cupboard, Furnace, SleepingBag, Sack;
        public ModelEntry WoodBox, WoodBoxLid, SteelBox, SteelBoxLid, Smelter, Strongbox, BlueFuel;
        public ModelEntry[] Vehicles;
        [Header("Surfaces")]
        public Material Terrain;
        public Material Water, Grass, Sky, Ghost, VertexLit;
        public Material Cloth, Skin, Bark, Planks, Stone, Iron, Steel, Leaf, Berry, Fire, Ember, Canvas, Soot, PineBark;
        public Material[] GradeMain, GradeTrim, GradeRoof;
        public Material FoundationBase, DoorWood, DoorMetal, BldWoodOut, BldStrawOut, BldWoodIn, BldStrawIn, BldBeam, BldStrawBeam,
            BldScrapOut, BldScrapIn, BldScrapFloor, BldScrapDoor, Wicker;
        public Material[] VeinBase, VeinMetal, VeinSulfur;

        public static ArtLibrary Instance
        {
            // The _loaded flag means Resources.Load runs once, so a missing asset stays null
            // without another attempt.
            get { if (!_loaded) { _instance = Resources.Load<ArtLibrary>("ArtLibrary"); _loaded = true; } return _instance; }
        }

        static ArtLibrary _instance; static bool _loaded;

        [Header("Sky")]
        public SkyEntry Day, Dusk, Night;

        [Header("Camera")]
        public GameObject CameraRig;

        Dictionary<Material, Material> _metal, _sulfur;

        public Material OreVariant(Material m, bool sulfur)
        {
            // Both maps are built on the first call, pairing entries by index, so later changes to
            // the vein arrays are not picked up.
            if (_metal == null)
            {
                _metal = new Dictionary<Material, Material>(); _sulfur = new Dictionary<Material, Material>();
                for (int i = 0; VeinBase != null && i < VeinBase.Length; i++)
                {
                    if (VeinBase[i] == null) continue;
                    if (VeinMetal != null && i < VeinMetal.Length) _metal[VeinBase[i]] = VeinMetal[i];
                    if (VeinSulfur != null && i < VeinSulfur.Length) _sulfur[VeinBase[i]] = VeinSulfur[i];
                }
            }
            var map = sulfur ? _sulfur : _metal;
            // Returns the given material when no variant is mapped.
            return m != null && map.TryGetValue(m, out var v) && v != null ? v : m;
        }

        /// <summary>Closed models only, cached per list.</summary>
        static readonly Dictionary<ModelEntry[], ModelEntry[]> _closed = new Dictionary<ModelEntry[], ModelEntry[]>();

        public static ModelEntry[] Closed(ModelEntry[] list)
        {
            if (list == null) return Array.Empty<ModelEntry>();
            // The cache uses array reference equality, so changes to an array's contents after its
            // first call are not seen.
            if (_closed.TryGetValue(list, out var c)) return c;
            var l = new List<ModelEntry>();
            foreach (var e in list)
                if (e != null && e.Valid && !e.Prefab.name.StartsWith("rock_face")) l.Add(e);
            _closed[list] = c = l.ToArray();
            return c;
        }

        /// <summary>
        /// Deterministic variant pick from a seed; the same seed always yields the same model.
        /// </summary>
        public static ModelEntry Pick(ModelEntry[] list, int seed)
        {
            if (list == null || list.Length == 0) return null;
            // Unsigned multiplicative hash; seed 1 with three entries gives 2654435761 % 3 = 1. A
            // null or invalid entry at the chosen index yields null instead of another pick.
            int i = (int)((uint)(seed * 2654435761u) % (uint)list.Length);
            return list[i] != null && list[i].Valid ? list[i] : null;
        }
    }
}
