/*
 * Places and animates prop models for structures from the art library's model entries. Entry maps
 * a structure kind to its model. Has and Build both go through it, and Build scales the model with
 * Fit into a footprint and LOD set chosen per kind. Chests go through BuildChest instead, which
 * returns a hinge pivot that SetLid later rotates, so SetLid must use the same depths as
 * BuildChest. SetLit swaps a furnace's fire material for the ember material and back, keeping the
 * swapped-out material in one static field shared across calls.
 */
using System;
using GaldaLix.Shared;
using UnityEngine;
using UnityEngine.Rendering;

namespace GaldaLix.Client
{
    // Prop models for structures, fitted into the footprint the code already places.
    public static class PropModels
    {
        /// <summary>
        /// True only when Build would place a model. Every kind Entry maps has a case in Build, so
        /// the two agree. Kinds with no mapping, such as StructureKind.LargeBox, give false here
        /// and are built by BuildChest.
        /// </summary>
        public static bool Has(StructureKind kind, ArtLibrary art)
        {
            ModelEntry e = Entry(kind, art);
            return e != null && e.Valid;
        }

        private static ModelEntry Entry(StructureKind kind, ArtLibrary art)
        {
            if (art == null)
            {
                return null;
            }
            switch (kind)
            {
                case StructureKind.Recycler:  return art.Recycler;
                case StructureKind.TireStack: return art.Tire;
                case StructureKind.Cupboard:  return art.Cupboard;
                case StructureKind.Furnace:   return art.Furnace;
                case StructureKind.Bag:       return art.SleepingBag;
                // LootBag and ItemSack share the Sack model. Build tells them apart only by size
                // and yaw.
                case StructureKind.LootBag:
                case StructureKind.ItemSack:  return art.Sack;
                case StructureKind.Smelter:   return art.Smelter;
                case StructureKind.Strongbox: return art.Strongbox;
                case StructureKind.BlueFuelCan: return art.BlueFuel;
                default:                      return null;
            }
        }

        /// <summary>
        /// Returns false and places nothing when the art, or its entry, is missing or invalid. The
        /// numbers passed to Fit are width, height and depth in the structure's local units, then
        /// offset, yaw and LOD set.
        /// </summary>
        public static bool Build(Transform t, StructureKind kind, ArtLibrary art)
        {
            ModelEntry e = Entry(kind, art);
            if (e == null || !e.Valid)
            {
                return false;
            }
            ModelSpawn.Lods lods = ModelSpawn.PropLods;
            switch (kind)
            {
                case StructureKind.Recycler:
                    Fit(e, t, 1.64f, 1.71f, 1.10f, Vector3.zero, 0f, lods);
                    return true;
                case StructureKind.Cupboard:
                    Fit(e, t, 0.75f, 1.85f, 0.5f, Vector3.zero, 0f, lods);
                    return true;
                case StructureKind.Furnace:
                    Fit(e, t, 1.0f, 1.45f, 0.62f, Vector3.zero, 0f, lods);
                    return true;
                case StructureKind.Bag:
                    Fit(e, t, 0.8f, 0.160f, 1.95f, Vector3.zero, 0f, ModelSpawn.SmallLods);
                    return true;
                case StructureKind.TireStack:
                {
                    // Three tires stacked on the footprint, one mesh, slightly
                    // turned and shifted out of square the way a stack looks.
                    float width = 0.74f;
                    float depth = 0.160f;
                    // Worked: the three copies sit at heights 0, 0.16 and 0.32, so each rests on
                    // the one below. Their x offsets are -0.012, 0 and 0.012, z alternates -0.01,
                    // 0.01, -0.01, and yaw is 0, 47 and 94 degrees.
                    for (int i = 0; i < 3; i++)
                    {
                        Vector3 at = new Vector3((i - 1) * 0.012f, i * depth, (i % 2 == 0 ? -1 : 1) * 0.01f);
                        Fit(e, t, width, depth, width, at, i * 47f, lods);
                    }
                    return true;
                }
                case StructureKind.ItemSack:
                    Fit(e, t, 0.31f, 0.33f, 0.2852f, Vector3.zero, 30f, ModelSpawn.SmallLods);
                    return true;
                case StructureKind.LootBag:
                    Fit(e, t, 0.47f, 0.50f, 0.4324f, Vector3.zero, -20f, ModelSpawn.SmallLods);
                    return true;
                case StructureKind.Smelter:
                    Fit(e, t, 3.2f, 2.53f, 1.64f, Vector3.zero, 0f, ModelSpawn.RockLods);
                    return true;
                case StructureKind.Strongbox:
                    Fit(e, t, 0.62f, 0.34f, 0.42f, Vector3.zero, 0, ModelSpawn.SmallLods);
                    return true;
                case StructureKind.BlueFuelCan:
                    Fit(e, t, 0.30f, 0.42f, 0.15f, Vector3.zero, 0, ModelSpawn.SmallLods);
                    return true;
                default:
                    return false;
            }
        }

        // The chest build: the base, then the lid as a child of a hinge pivot
        // at its rear edge. Both parts need a valid mesh. They share one scale
        // and one offset, the lid's taken relative to the pivot.
        public static bool BuildChest(Transform t, StructureKind kind, ArtLibrary art, out Transform lidPivot)
        {
            lidPivot = null;
            if (art == null)
            {
                return false;
            }
            bool large = kind == StructureKind.LargeBox;
            ModelEntry chest = large ? art.SteelBox : art.WoodBox;
            ModelEntry lid = large ? art.SteelBoxLid : art.WoodBoxLid;
            if (chest == null || !chest.Valid || lid == null || !lid.Valid)
            {
                return false;
            }
            float width = large ? 1.5f : 0.9f;
            float depth = large ? 1.0f : 0.5f;
            float height = large ? 0.6f : 0.45f;
            float hinge = large ? 0.354f : 0.37f;
            Bounds cb = chest.Bounds;
            Bounds lb = lid.Bounds;
            // Height spans the union of both meshes' vertical extents, so base and closed lid
            // together fill exactly the given height. Width and depth use the larger of the two
            // sizes.
            float top = Mathf.Max(cb.max.y, lb.max.y);
            float bottom = Mathf.Min(cb.min.y, lb.min.y);
            Vector3 scale = new Vector3(
                width / Mathf.Max(0.01f, Mathf.Max(cb.size.x, lb.size.x)),
                height / Mathf.Max(0.01f, top - bottom),
                depth / Mathf.Max(0.01f, Mathf.Max(cb.size.z, lb.size.z)));
            // One offset for both meshes so the lid's cut meets the base.
            Vector3 shift = new Vector3(-cb.center.x * scale.x, -bottom * scale.y, -cb.center.z * scale.z);
            ModelSpawn.Lods lods = large ? ModelSpawn.PropLods : ModelSpawn.SmallLods;
            ModelSpawn.Place(chest, t, shift, Quaternion.identity, scale, lods, true);
            var hingeObj = new GameObject("LidHinge").transform;
            hingeObj.SetParent(t, false);
            // For the small chest this is (0, 0.37, -0.25): on the rear edge, 0.37 up.
            hingeObj.localPosition = new Vector3(0f, hinge, -depth / 2f);
            // Subtracting the hinge position cancels the pivot's offset. While the pivot is
            // unrotated, the lid lands exactly where it would as a direct child of t, and rotating
            // the pivot then swings it about the rear edge.
            ModelSpawn.Place(lid, hingeObj, shift - hingeObj.localPosition, Quaternion.identity, scale, lods, true);
            lidPivot = hingeObj;
            return true;
        }

        public static void SetLid(Transform pivot, StructureKind kind, float open)
        {
            if (pivot == null)
            {
                return;
            }
            float depth = kind == StructureKind.LargeBox ? 1f : 0.5f;
            // The lid opens only far enough to lift its front edge about 0.03 units, since depth
            // times the sine of the angle is 0.03. That is about 3.4 degrees for the 0.5-deep
            // chest and 1.7 for the 1.0-deep one. These depths must match BuildChest's, or the
            // lift changes.
            float maxAngle = Mathf.Asin(Mathf.Clamp01(0.03f / depth)) * Mathf.Rad2Deg;
            // A negative X rotation raises the +Z side, which is the front, because the pivot sits
            // at -depth/2. Values of open outside 0 to 1 are clamped.
            pivot.localRotation = Quaternion.Euler(-maxAngle * Mathf.Clamp01(open), 0, 0);
        }

        // Scale a model into the footprint the client already builds, sitting
        // on the prop's base, turned about its centre.
        private static void Fit(ModelEntry e, Transform t, float w, float h, float d,
            Vector3 at, float yaw, ModelSpawn.Lods lods)
        {
            Bounds b = e.Bounds;
            // Each axis scales on its own, so the model is stretched to the footprint rather than
            // kept in proportion. The 0.01 floor keeps a flat or empty bounds from dividing by
            // zero.
            Vector3 scale = new Vector3(w / Mathf.Max(0.01f, b.size.x), h / Mathf.Max(0.01f, b.size.y), d / Mathf.Max(0.01f, b.size.z));
            Quaternion rot = Quaternion.Euler(0, yaw, 0);
            // Worked: a mesh with bounds min.y -0.1 and size.y 0.5, fitted to h 1.0, gets scale.y
            // 2 and is raised by 0.2, so its base sits on t's origin; x and z centre it. The
            // offset is rotated with the yaw so the turn is about the footprint's centre.
            Vector3 local = new Vector3(-b.center.x * scale.x, -b.min.y * scale.y, -b.center.z * scale.z);
            ModelSpawn.Place(e, t, at + rot * local, rot, scale, lods, true);
        }

        /// <summary>
        /// Shared by every furnace. It holds the last fire material swapped out, and only a lit
        /// call sets it, so a cold call made before any lit one changes nothing.
        /// </summary>
        private static Material _fireIdle;
        // Furnace lit or cold on one artwork. Swaps the mesh's fire material
        // for the ember material, and back.
        public static void SetLit(GameObject models, bool lit, ArtLibrary art)
        {
            if (models == null || art == null || art.Ember == null)
            {
                return;
            }
            // Inactive renderers are included, so hidden parts are switched too.
            foreach (Renderer r in models.GetComponentsInChildren<Renderer>(true))
            {
                // The edited array takes effect only when assigned back, which happens just for
                // renderers where something changed.
                Material[] mats = r.sharedMaterials;
                bool changed = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    Material m = mats[i];
                    if (m == null)
                    {
                        continue;
                    }
                    if (lit && m.name.StartsWith("furnace_fire"))
                    {
                        _fireIdle = m;
                        mats[i] = art.Ember;
                        changed = true;
                    }
                    else if (!lit && m == art.Ember && _fireIdle != null)
                    {
                        mats[i] = _fireIdle;
                        changed = true;
                    }
                }
                if (changed)
                {
                    r.sharedMaterials = mats;
                }
            }
        }
    }
}
