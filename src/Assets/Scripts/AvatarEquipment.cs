/*
 * Builds and swaps the visual gear on one humanoid avatar: small procedural meshes pinned to head,
 * chest, hips or bone anchors, prebaked "Shell" skinned meshes switched on, generated wrap shells
 * for hands and feet, a held prop, an optional quiver and a face mask. SetWorn maps item ids
 * through the static Defs table and SetDefs takes defs directly; both funnel into Apply. Apply
 * destroys the previous parts, rebuilds everything, pushes one combined hide bitmask to the body
 * renderers, then refreshes the face mask and the LOD group. SetHeld replaces the held prop,
 * updates the quiver and also ends in RebuildLods. Every renderer this class creates goes through
 * ApplyShadows, so SetShadows and RebuildLods can reach it later. Gear materials are cached
 * statically per surface and tint, so all avatars share them.
 */
using System.Collections.Generic;
using GaldaLix.Shared;
using UnityEngine;
using UnityEngine.Rendering;

namespace GaldaLix.Client
{
    /// <summary>
    /// Rebuilds a character's gear mesh parts whenever their worn-item list changes. One of these per
    /// avatar.
    /// </summary>
    public sealed class AvatarEquipment
    {
        /// <summary>Quiver position on the back: right shoulder, slightly lower.</summary>
        public static Vector3 QuiverOffset = new Vector3(0.07f, 0.01f, -0.17f);
        /// <summary>Local direction the quiver's opening points - up the back, so the arrows
        /// stand near-vertical.</summary>
        public static Vector3 QuiverUp = new Vector3(0.36f, 0.92f, -0.15f);
        /// <summary>
        /// Static, so one switch covers every avatar. It is read only inside UpdateQuiver, which
        /// runs from SetHeld, so changing it adds or removes nothing until the next SetHeld call.
        /// </summary>
        public static bool ShowQuiver = false; // normally off; draw mechanics untouched
        /// <summary>
        /// Quiver instance parented under the chest anchor, or null when none is mounted;
        /// DropQuiver is the only place that clears it.
        /// </summary>
        GameObject _quiver;

        // Body regions a worn def can hide through the _HideMask bits.
        public const int RHead = 1;
        /// <summary>
        /// Each region is a distinct power of two, so defs OR them together. Apply merges every
        /// applied def's Hide into one int for the body shader, e.g. a WoodChest alone gives RTops
        /// | RTorso = 2048 + 4 = 2052.
        /// </summary>
        public const int RNeck = 2;
        public const int RTorso = 4;
        public const int RHips = 8;
        public const int RUpperArm = 16;
        public const int RForeArm = 32;
        public const int RHand = 64;
        public const int RUpperLeg = 128;
        public const int RLowerLeg = 256;
        public const int RFoot = 512;
        public const int RBottoms = 1024;
        public const int RTops = 2048;
        public const int RShoes = 4096;
        public const int RHair = 8192;

        /// <summary>
        /// Static table shared by every avatar, keyed by item. Part Offset and Size are not metres:
        /// BuildPart multiplies them by the anchor's measure (head radius for Head and Bone parts,
        /// half-sizes for Chest and Hips). For example, the WoodHelmet dome's Offset.y of 0.34
        /// becomes 0.34 × HeadRadius above the head anchor. Euler angles are used unscaled, in
        /// degrees. Defs with a Wrap take the wrap path in Apply, and AddVisors edits the
        /// MetalHelmet entry once at runtime.
        /// </summary>
        public static readonly Dictionary<ItemId, GearDef> Defs = new Dictionary<ItemId, GearDef>
        {
            [ItemId.WoodHelmet] = new GearDef
            {
                Slot = ArmorSlot.Head,
                Hide = RHair,
                Parts = new[]
                {
                    new GearPart { Anchor = GearAnchor.Head, Shape = GearShape.Dome, Surface = GearSurface.Planks, Offset = new Vector3(0f, 0.34f, -0.05f), Size = new Vector3(1.18f, 0.98f, 1.22f) },
                    new GearPart { Anchor = GearAnchor.Head, Shape = GearShape.Ring, Surface = GearSurface.Leather, Offset = new Vector3(0f, 0.36f, -0.05f), Size = new Vector3(1.21f, 0.2f, 1.25f) },
                },
            },
            [ItemId.MetalHelmet] = new GearDef
            {
                Slot = ArmorSlot.Head,
                Hide = RHair,
                Parts = new[]
                {
                    new GearPart { Anchor = GearAnchor.Head, Shape = GearShape.Dome, Surface = GearSurface.Steel, Offset = new Vector3(0f, 0.32f, -0.05f), Size = new Vector3(1.17f, 1.05f, 1.21f) },
                    new GearPart { Anchor = GearAnchor.Head, Shape = GearShape.Ring, Surface = GearSurface.Rust, Offset = new Vector3(0f, 0.33f, -0.05f), Size = new Vector3(1.2f, 0.16f, 1.24f) },
                    new GearPart { Anchor = GearAnchor.Head, Shape = GearShape.Rivets, Surface = GearSurface.Steel, Offset = new Vector3(0f, 0.36f, -0.05f), Size = new Vector3(1.23f, 0.05f, 1.27f) },
                    new GearPart { Anchor = GearAnchor.Head, Shape = GearShape.Box, Surface = GearSurface.Steel, Offset = new Vector3(0f, -0.12f, 1.2f), Size = new Vector3(0.12f, 0.75f, 0.06f), Euler = new Vector3(-8f, 0f, 0f) },
                },
            },
            [ItemId.WoodChest] = new GearDef
            {
                Slot = ArmorSlot.Body,
                Hide = RTops | RTorso,
                Shell = "ShellTorso",
                ShellSurface = GearSurface.Burlap,
                ShellTint = new Color(1.35f, 1.2f, 0.95f),
                Parts = new[]
                {
                    new GearPart { Anchor = GearAnchor.Chest, Shape = GearShape.Box, Surface = GearSurface.Planks, Offset = new Vector3(-0.42f, -0.15f, 1.08f), Size = new Vector3(0.4f, 1.05f, 0.09f), Euler = new Vector3(-6f, 0f, 2f) },
                    new GearPart { Anchor = GearAnchor.Chest, Shape = GearShape.Box, Surface = GearSurface.Planks, Offset = new Vector3(0f, -0.12f, 1.12f), Size = new Vector3(0.42f, 1.1f, 0.09f), Euler = new Vector3(-6f, 0f, 0f) },
                    new GearPart { Anchor = GearAnchor.Chest, Shape = GearShape.Box, Surface = GearSurface.Planks, Offset = new Vector3(0.42f, -0.15f, 1.08f), Size = new Vector3(0.4f, 1.05f, 0.09f), Euler = new Vector3(-6f, 0f, -2f) },
                    new GearPart { Anchor = GearAnchor.Chest, Shape = GearShape.Box, Surface = GearSurface.Planks, Offset = new Vector3(-0.32f, -0.05f, -1.08f), Size = new Vector3(0.55f, 1.1f, 0.09f), Euler = new Vector3(4f, 0f, 0f) },
                    new GearPart { Anchor = GearAnchor.Chest, Shape = GearShape.Box, Surface = GearSurface.Planks, Offset = new Vector3(0.32f, -0.05f, -1.08f), Size = new Vector3(0.55f, 1.1f, 0.09f), Euler = new Vector3(4f, 0f, 0f) },
                    new GearPart { Anchor = GearAnchor.Chest, Shape = GearShape.Box, Surface = GearSurface.Leather, Offset = new Vector3(0f, -0.55f, 1.15f), Size = new Vector3(1.25f, 0.1f, 0.05f) },
                    new GearPart { Anchor = GearAnchor.Chest, Shape = GearShape.Box, Surface = GearSurface.Leather, Offset = new Vector3(0f, 0.35f, 1.17f), Size = new Vector3(1.2f, 0.1f, 0.05f) },
                    new GearPart { Anchor = GearAnchor.Chest, Shape = GearShape.Box, Surface = GearSurface.Leather, Offset = new Vector3(-0.55f, 0.95f, 0f), Size = new Vector3(0.14f, 0.06f, 2.25f) },
                    new GearPart { Anchor = GearAnchor.Chest, Shape = GearShape.Box, Surface = GearSurface.Leather, Offset = new Vector3(0.55f, 0.95f, 0f), Size = new Vector3(0.14f, 0.06f, 2.25f) },
                },
            },
            [ItemId.MetalChest] = new GearDef
            {
                Slot = ArmorSlot.Body,
                Hide = RTops | RTorso,
                Shell = "ShellTorso",
                ShellSurface = GearSurface.Steel,
                ShellTint = new Color(1.05f, 1.05f, 1.08f),
                Parts = new[]
                {
                    new GearPart { Anchor = GearAnchor.Chest, Shape = GearShape.Rivets, Surface = GearSurface.Steel, Offset = new Vector3(0f, 0.35f, 0f), Size = new Vector3(1.1f, 0.06f, 1.16f) },
                    new GearPart { Anchor = GearAnchor.Chest, Shape = GearShape.Rivets, Surface = GearSurface.Steel, Offset = new Vector3(0f, -0.3f, 0f), Size = new Vector3(1.1f, 0.06f, 1.16f) },
                    new GearPart { Anchor = GearAnchor.Chest, Shape = GearShape.Ring, Surface = GearSurface.Rust, Offset = new Vector3(0f, -0.8f, 0f), Size = new Vector3(1.08f, 0.16f, 1.14f) },
                    new GearPart { Anchor = GearAnchor.Bone, Bone = HumanBodyBones.LeftUpperArm, Shape = GearShape.Dome, Surface = GearSurface.Steel, Offset = new Vector3(0f, 0.12f, 0f), Size = new Vector3(0.55f, 0.4f, 0.55f) },
                    new GearPart { Anchor = GearAnchor.Bone, Bone = HumanBodyBones.RightUpperArm, Shape = GearShape.Dome, Surface = GearSurface.Steel, Offset = new Vector3(0f, 0.12f, 0f), Size = new Vector3(0.55f, 0.4f, 0.55f) },
                },
            },
            [ItemId.BoneHelmet] = new GearDef
            {
                Slot = ArmorSlot.Head,
                Hide = RHair,
                Parts = new[]
                {
                    new GearPart { Anchor = GearAnchor.Head, Shape = GearShape.Dome, Surface = GearSurface.Bone, Offset = new Vector3(0f, 0.3f, -0.08f), Size = new Vector3(1.16f, 1.1f, 1.26f) },
                    new GearPart { Anchor = GearAnchor.Head, Shape = GearShape.Ring, Surface = GearSurface.Hide, Offset = new Vector3(0f, 0.3f, -0.06f), Size = new Vector3(1.19f, 0.22f, 1.24f) },
                },
            },
            [ItemId.BoneChest] = new GearDef
            {
                Slot = ArmorSlot.Body,
                Hide = RTops | RTorso,
                Shell = "ShellTorso",
                ShellSurface = GearSurface.Hide,
                ShellTint = new Color(1.1f, 1f, 0.9f),
                Parts = new[]
                {
                    new GearPart { Anchor = GearAnchor.Chest, Shape = GearShape.Box, Surface = GearSurface.Bone, Offset = new Vector3(-0.4f, 0.25f, 1.08f), Size = new Vector3(0.6f, 0.38f, 0.08f), Euler = new Vector3(-8f, 0f, 4f) },
                    new GearPart { Anchor = GearAnchor.Chest, Shape = GearShape.Box, Surface = GearSurface.Bone, Offset = new Vector3(0.4f, 0.25f, 1.08f), Size = new Vector3(0.6f, 0.38f, 0.08f), Euler = new Vector3(-8f, 0f, -4f) },
                    new GearPart { Anchor = GearAnchor.Chest, Shape = GearShape.Box, Surface = GearSurface.Bone, Offset = new Vector3(0f, -0.25f, 1.1f), Size = new Vector3(0.9f, 0.3f, 0.08f) },
                    new GearPart { Anchor = GearAnchor.Chest, Shape = GearShape.Box, Surface = GearSurface.Bone, Offset = new Vector3(0f, -0.62f, 1.08f), Size = new Vector3(0.8f, 0.26f, 0.08f), Euler = new Vector3(6f, 0f, 0f) },
                    new GearPart { Anchor = GearAnchor.Chest, Shape = GearShape.Box, Surface = GearSurface.Bone, Offset = new Vector3(0f, 0f, -1.06f), Size = new Vector3(1.1f, 0.9f, 0.08f) },
                },
            },
            [ItemId.HideVest] = new GearDef
            {
                Slot = ArmorSlot.Body,
                Hide = RTops | RTorso,
                Shell = "ShellTorso",
                ShellSurface = GearSurface.Hide,
                ShellTint = new Color(1.25f, 1.1f, 0.95f),
                Parts = new[]
                {
                    new GearPart { Anchor = GearAnchor.Chest, Shape = GearShape.Ring, Surface = GearSurface.Leather, Offset = new Vector3(0f, -0.85f, 0f), Size = new Vector3(1.07f, 0.1f, 1.12f) },
                },
            },
            [ItemId.HidePants] = new GearDef
            {
                Slot = ArmorSlot.Legs,
                Hide = RBottoms | RLowerLeg | RUpperLeg | RHips,
                Shell = "ShellLegs",
                ShellSurface = GearSurface.Hide,
                ShellTint = new Color(1.05f, 0.95f, 0.85f),
                Parts = new[]
                {
                    new GearPart { Anchor = GearAnchor.Hips, Shape = GearShape.Ring, Surface = GearSurface.Leather, Offset = new Vector3(0f, 0.55f, 0f), Size = new Vector3(1.12f, 0.16f, 1.18f) },
                },
            },
            [ItemId.FiberPants] = new GearDef
            {
                Slot = ArmorSlot.Legs,
                Hide = RBottoms | RLowerLeg | RUpperLeg | RHips,
                Shell = "ShellLegs",
                ShellSurface = GearSurface.Burlap,
                ShellTint = new Color(1.45f, 1.3f, 1.02f),
                Parts = new[]
                {
                    new GearPart { Anchor = GearAnchor.Hips, Shape = GearShape.Ring, Surface = GearSurface.Leather, Offset = new Vector3(0f, 0.55f, 0f), Size = new Vector3(1.12f, 0.16f, 1.18f) },
                },
            },
            [ItemId.FootWraps] = new GearDef
            {
                Slot = ArmorSlot.Feet,
                ShellSurface = GearSurface.Burlap,
                ShellTint = new Color(1.3f, 1.18f, 0.95f),
                Wrap = new WearShell { Thick = 0.005f, TipThick = 0.005f, CuffThick = 0.007f, Cuff = 0.07f, Sole = 0.004f, Tile = 0.12f },
            },
            [ItemId.LeatherBoots] = new GearDef
            {
                Slot = ArmorSlot.Feet,
                Hide = RShoes | RFoot,
                ShellSurface = GearSurface.Leather,
                ShellTint = new Color(1.25f, 1.1f, 1f),
                Wrap = new WearShell { Thick = 0.006f, TipThick = 0.007f, CuffThick = 0.016f, Cuff = 0.17f, Sole = 0.018f, Tile = 0.25f },
            },
            [ItemId.MilitaryBoots] = new GearDef
            {
                Slot = ArmorSlot.Feet,
                Hide = RShoes | RFoot,
                ShellSurface = GearSurface.Cloth,
                ShellTint = new Color(0.24f, 0.23f, 0.21f),
                Wrap = new WearShell { Thick = 0.007f, TipThick = 0.009f, CuffThick = 0.017f, Cuff = 0.2f, Sole = 0.025f, Tile = 0.15f },
            },
            [ItemId.HandWraps] = new GearDef
            {
                Slot = ArmorSlot.Hands,
                ShellSurface = GearSurface.Burlap,
                ShellTint = new Color(1.4f, 1.3f, 1.08f),
                Wrap = new WearShell { Hands = true, Thick = 0.0025f, TipThick = 0.002f, CuffThick = 0.0045f, Cuff = 0.06f, OpenFingers = true, Tile = 0.08f },
            },
            [ItemId.LeatherGloves] = new GearDef
            {
                Slot = ArmorSlot.Hands,
                Hide = RHand,
                ShellSurface = GearSurface.Leather,
                ShellTint = new Color(1.1f, 0.95f, 0.85f),
                Wrap = new WearShell { Hands = true, Thick = 0.0022f, TipThick = 0.0016f, CuffThick = 0.0045f, Cuff = 0.035f, Tile = 0.15f },
            },
            [ItemId.TacticalGloves] = new GearDef
            {
                Slot = ArmorSlot.Hands,
                Hide = RHand,
                ShellSurface = GearSurface.Cloth,
                ShellTint = new Color(0.3f, 0.31f, 0.27f),
                Wrap = new WearShell { Hands = true, Thick = 0.0028f, TipThick = 0.0018f, CuffThick = 0.005f, Cuff = 0.05f, Tile = 0.1f },
            },
        };

        /// <summary>
        /// Called by SetHeld with the item and an empty "Held" root to fill with the prop's model.
        /// While it is null, SetHeld builds no prop at all.
        /// </summary>
        public static System.Func<ItemId, Transform, GameObject> HeldFactory;
        /// <summary>
        /// Read only in the constructor, when bone anchors are prebuilt. It must therefore be
        /// assigned before avatars are created for its Bone parts to get prebuilt anchors.
        /// </summary>
        public static IEnumerable<GearDef> ExtraBoneDefs;

        /// <summary>Quiver prop actually mounted, not merely configured.</summary>
        public GameObject QuiverObject => _quiver;

        /// <summary>
        /// Looks up a direct child named "ArrowDraw" under the quiver. It is null when no quiver is
        /// mounted or when that child does not exist.
        /// </summary>
        public Transform QuiverDraw => _quiver != null ? _quiver.transform.Find("ArrowDraw") : null;
        /// <summary>
        /// Mounts the quiver only while ShowQuiver is on and the item is Bow. Any other combination
        /// removes it. Once mounted, it persists until a call with a different item.
        /// </summary>
        void UpdateQuiver(ItemId item)
        {
            // Dropping first covers both a non-bow item and ShowQuiver being off.
            if (!(ShowQuiver && item == ItemId.Bow)) { DropQuiver(); return; }
            if (_quiver != null) return; // stays mounted while the bow swaps; built once
            // Without a live chest anchor, nothing is mounted and _quiver stays null, so the next
            // call simply tries again.
            if (!_anchors.TryGetValue(GearAnchor.Chest, out var anchor) || anchor == null) return;
            // Picks the material: the art library's VertexLit when available, otherwise a new
            // Material wrapping the "CinderLit" shader from Resources. If neither exists, the
            // result is null and no quiver is built.
            var art = ArtLibrary.Instance;
            var mat = art != null && art.VertexLit != null
                ? art.VertexLit : Resources.Load<Shader>("CinderLit") is Shader s
                    ? new Material(s) : null;
            if (mat == null) return;
            // The third argument is true everywhere except on mobile. Spawning can fail and return
            // null, which leaves the avatar without a quiver.
            _quiver = DiyWeapons.SpawnQuiver(anchor, mat, !Settings.IsMobile, true);
            if (_quiver == null) return;
            var qt = _quiver.transform;
            qt.localPosition = QuiverOffset;
            // LookRotation makes local forward the anchor's -Z. It then bends the requested up
            // vector to be perpendicular to that forward, so QuiverUp only needs to point roughly
            // along the back.
            qt.localRotation = Quaternion.LookRotation(Vector3.back, QuiverUp.normalized);
            // Registers the quiver's renderers so shadow mode changes and LOD rebuilds include
            // them.
            ApplyShadows(_quiver);
        }

        /// <summary>
        /// Object.Destroy runs only in play mode and is deferred to the end of the frame. In the
        /// editor, DestroyImmediate is required, which is why the branch on Application.isPlaying
        /// appears throughout this class.
        /// </summary>
        void DropQuiver()
        {
            if (_quiver == null) return;
            if (Application.isPlaying) Object.Destroy(_quiver);
            else Object.DestroyImmediate(_quiver);
            _quiver = null;
        }

        /// <summary>
        /// Produces the cache key and renderer name for an item's wrap shell, e.g. LeatherBoots
        /// gives "ShellWearLeatherBoots".
        /// </summary>
        public static string WrapName(ItemId item) => "ShellWear" + item;

        /// <summary>How far the feet come down: the highest sole among the worn foot wraps,
        /// so boots sit planted on the ground instead of clipping. Re-derived per Apply.</summary>
        public float SoleLift { get; private set; }

        /// <summary>The prop actually instantiated.</summary>
        public GameObject HeldObject => _heldObject;

        /// <summary>Live weapon's item, or None while held is empty.</summary>
        public ItemId HeldItem => _heldObject != null ? _heldItem : ItemId.None;

        /// <summary>
        /// Reads the current spec, replaces its grip and writes it back. The prop already in the
        /// hand keeps its old position, because SetHeld computes that position only when it builds
        /// the prop.
        /// </summary>
        public void SetHeldGrip(Vector3 grip)
        {
            var spec = HeldSpec;
            spec.Grip = grip;
            HeldSpec = spec;
        }

        /// <summary>
        /// Both hand frames are built in the constructor by HandFrame.Make. SetHeld still treats
        /// either one as possibly null and falls back to the avatar root.
        /// </summary>
        public HandFrame RightHand => _right;
        public HandFrame LeftHand => _left;

        /// <summary>
        /// Starts as the spec for no item. SetHeld replaces it on every call, even when no prop
        /// gets built.
        /// </summary>
        public HoldSpec HeldSpec { get; private set; } = HoldSpec.For(ItemId.None);

        /// <summary>
        /// Checked only when UpdateFaceMask runs, which happens during Apply. Changing it has no
        /// visible effect until the next SetWorn or SetDefs.
        /// </summary>
        public bool FaceMaskAllowed = true;
        public bool FaceMaskShown => _faceMask != null && _faceMask.activeSelf;
        /// <summary>
        /// Set true by SetWorn and false by SetDefs, so looks applied from raw defs never show the
        /// mask.
        /// </summary>
        bool _faceMaskWanted;
        /// <summary>
        /// Root of the mask hierarchy under the head anchor. It is hidden with SetActive rather
        /// than destroyed, except in Dispose.
        /// </summary>
        GameObject _faceMask;

        // Face mask and visor model, loaded once from Resources/FaceMask.
        static bool _maskLoaded;
        /// <summary>
        /// Static caches shared by every avatar. The matrices hold each mesh's placement relative
        /// to the prefab root.
        /// </summary>
        static Mesh _maskMesh, _visorMesh;
        static Matrix4x4 _maskMatrix = Matrix4x4.identity, _visorMatrix = Matrix4x4.identity;
        static Material _maskMaterial;
        static bool _visorAdded;
        /// <summary>
        /// Runs its body at most once per process. The flag is set before loading, so a missing
        /// prefab logs one warning and is never retried; the mask and visor meshes then stay null.
        /// </summary>
        static void LoadMaskModel()
        {
            if (_maskLoaded) return;
            _maskLoaded = true;
            var prefab = Resources.Load<GameObject>("FaceMask/face_mask");
            if (prefab == null) { Debug.LogWarning("FaceMask: no model in Resources/FaceMask"); return; }
            // Multiplying the root's world-to-local matrix by each child's local-to-world matrix
            // gives the child's transform relative to the root. This holds however the prefab
            // itself is placed.
            var toLocal = prefab.transform.worldToLocalMatrix;
            foreach (var f in prefab.GetComponentsInChildren<MeshFilter>(true))
            {
                var m = toLocal * f.transform.localToWorldMatrix;
                // Only children named exactly "FaceMask" or "Visor" are picked up. If several
                // share a name, the last one found wins.
                if (f.name == "FaceMask") { _maskMesh = f.sharedMesh; _maskMatrix = m; }
                else if (f.name == "Visor") { _visorMesh = f.sharedMesh; _visorMatrix = m; }
            }
        }

        /// <summary>
        /// Turns the baked visor placement into a Head part that carries its own mesh, so BuildPart
        /// skips procedural generation. BuildPart still multiplies Offset and Size by HeadRadius,
        /// so the prefab's units act as head-radius units. Returns null when the model has no
        /// visor.
        /// </summary>
        static GearPart VisorPart()
        {
            LoadMaskModel();
            if (_visorMesh == null) return null;
            return new GearPart
            {
                Anchor = GearAnchor.Head,
                Mesh = _visorMesh,
                Surface = GearSurface.Steel,
                Offset = _visorMatrix.GetColumn(3),
                Euler = _visorMatrix.rotation.eulerAngles,
                Size = _visorMatrix.lossyScale,
            };
        }

        // Swaps the helmet's baked nose box for the visor model, once.
        static void AddVisors()
        {
            // One-shot static flag. SetWorn calls this on every call, but the helmet edit happens
            // only once per process.
            if (_visorAdded) return;
            _visorAdded = true;
            // Without a MetalHelmet entry there is nothing to modify. The flag stays set, so this
            // is not retried.
            if (!Defs.TryGetValue(ItemId.MetalHelmet, out var vizor)) return;
            var part = VisorPart();
            // Returning before the parts array is rebuilt leaves the helmet's procedural parts
            // untouched.
            if (part == null) return; // model missing on this build: keep the baked head box
            var parts = new List<GearPart>();
            foreach (var p in vizor.Parts)
                if (p.Shape != GearShape.Box || p.Mesh != null || !(p.Offset.z > 1f)) parts.Add(p);
            parts.Add(part);
            // Assigns the filtered list plus the visor part back to the looked-up def.
            vizor.Parts = parts.ToArray();
        }

        /// <summary>
        /// Builds the face mask material once and returns that same instance on every later call.
        /// Cloning the Planks template inherits its shader; without it, the shader is looked up by
        /// name. Most property writes are guarded by HasProperty, so the same code works whichever
        /// shader is used.
        /// </summary>
        static Material MaskMaterial(ArtLibrary art)
        {
            if (_maskMaterial != null) return _maskMaterial;
            var templ = art != null && art.Planks != null ? art.Planks : null;
            var m = templ != null ? new Material(templ) : new Material(Shader.Find("GaldaLix/Lit") ?? Shader.Find("Universal Render Pipeline/Lit"));
            m.name = "FaceMask";
            m.enableInstancing = true;
            // Its own baked textures: albedo, normal and mask map.
            var albedo = Resources.Load<Texture2D>("FaceMask/Tex/mask_albedo");
            var normal = Resources.Load<Texture2D>("FaceMask/Tex/mask_normal");
            var mask = Resources.Load<Texture2D>("FaceMask/Tex/mask_mask");
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", Color.white);
            if (m.HasProperty("_VertexColor")) m.SetFloat("_VertexColor", 0f);
            // A missing albedo texture falls back to plain white, so the mask still renders with
            // its base colour.
            m.SetTexture("_BaseMap", albedo != null ? albedo : Texture2D.whiteTexture);
            m.SetTextureScale("_BaseMap", Vector2.one); m.SetTextureOffset("_BaseMap", Vector2.zero);
            // Metallic and smoothness go to full when the mask texture loaded, otherwise to 0 and
            // 0.2.
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", mask != null ? 1f : 0f);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", mask != null ? 1f : 0.2f);
            if (m.HasProperty("_OcclusionStrength")) m.SetFloat("_OcclusionStrength", 1f);
            // White is the fallback when the mask texture did not load.
            if (m.HasProperty("_MaskMap")) m.SetTexture("_MaskMap", mask != null ? mask : Texture2D.whiteTexture);
            if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.black);
            // Normal map only above low quality.
            if (normal != null && MobileQuality.Current != MobileQuality.Tier.Low)
            { m.SetTexture("_BumpMap", normal); m.SetFloat("_BumpScale", 1f); }
            else if (m.HasProperty("_BumpMap")) { m.SetTexture("_BumpMap", null); m.SetFloat("_BumpScale", 0f); }
            // Veins and wind are switched off so gear does not pick up the template's vegetation
            // effects.
            if (m.HasProperty("_Veins")) m.SetFloat("_Veins", 0f);
            m.DisableKeyword("_VEINS");
            m.DisableKeyword("_WIND");
            // Because the result is cached, the quality tier is checked only on first build. A
            // later tier change does not add or remove the normal map.
            return _maskMaterial = m;
        }

        /// <summary>
        /// The mask shows only when all three hold: requested by SetWorn, allowed by the avatar,
        /// and approved by FaceLayer for the current worn slots. It is built lazily the first time
        /// it is wanted, then only toggled.
        /// </summary>
        void UpdateFaceMask()
        {
            bool want = _faceMaskWanted && FaceMaskAllowed && FaceLayer.MaskShown(_wearing);
            if (want && _faceMask == null) BuildFaceMask();
            // Calling SetActive only on an actual change avoids redundant activation calls on
            // every Apply.
            if (_faceMask != null && _faceMask.activeSelf != want) _faceMask.SetActive(want);
        }

        /// <summary>
        /// Parents a scaled root under the head anchor so the baked mask matrix is read in
        /// head-radius units, the same convention VisorPart uses. Nothing is built when the mask
        /// mesh did not load.
        /// </summary>
        void BuildFaceMask()
        {
            LoadMaskModel();
            if (_maskMesh == null) return;
            var head = new GameObject("FaceMask").transform;
            // Uses the indexer directly; the constructor always creates the Head anchor.
            head.SetParent(_anchors[GearAnchor.Head], false);
            head.localScale = Vector3.one * _avatar.Entry.HeadRadius;
            var node = new GameObject("FaceMaskMesh");
            node.transform.SetParent(head, false);
            node.transform.localPosition = _maskMatrix.GetColumn(3);
            node.transform.localRotation = _maskMatrix.rotation;
            node.transform.localScale = _maskMatrix.lossyScale;
            node.AddComponent<MeshFilter>().sharedMesh = _maskMesh;
            node.AddComponent<MeshRenderer>().sharedMaterial = MaskMaterial(ArtLibrary.Instance);
            // Keeping the scaled root as _faceMask means SetActive and Destroy act on the whole
            // hierarchy.
            _faceMask = head.gameObject;
            ApplyShadows(_faceMask);
        }

        /// <summary>
        /// Safe to call repeatedly; after the first call the field is null and later calls return
        /// at once.
        /// </summary>
        void DestroyFaceMask()
        {
            if (_faceMask == null) return;
            if (Application.isPlaying) Object.Destroy(_faceMask); else Object.DestroyImmediate(_faceMask);
            _faceMask = null;
        }

        /// <summary>
        /// Order matters here. The old prop is destroyed and the spec and quiver are updated before
        /// the early exit, so an empty or unsupported item still clears the hand, refreshes the
        /// quiver and rebuilds LODs.
        /// </summary>
        public void SetHeld(ItemId item)
        {
            if (_heldObject != null)
            {
                if (Application.isPlaying) Object.Destroy(_heldObject);
                else Object.DestroyImmediate(_heldObject);
            }
            // _heldItem is not reset here. HeldItem checks _heldObject first, so it still reports
            // None whenever nothing is built.
            _heldObject = null;
            HeldSpec = HoldSpec.For(item);
            UpdateQuiver(item);
            // No prop is built for None, for ids at or above 102, or without a factory.
            // RebuildLods still runs so the LOD group stops listing the destroyed prop.
            if (item == ItemId.None || (int)item >= 102 || HeldFactory == null) { RebuildLods(); return; }
            var spec = HeldSpec;
            var root = new GameObject("Held").transform;
            // LeftMain selects the left hand frame; all other specs mount on the right.
            var parent = spec.LeftMain ? _left : _right;
            root.SetParent(parent != null ? parent.Frame : _avatar.transform, false);
            // The inverse of the hand basis undoes the spec's axis and knuckle orientation, so the
            // prop's own axes line up with the hand frame.
            var level = Quaternion.Inverse(HandFrame.Basis(spec.Axis, spec.Knuckle));
            root.localRotation = level;
            // A point at Grip in root space lands at localPosition + level × Grip = -(level ×
            // Grip) + level × Grip = 0. The grip point therefore sits exactly at the hand frame's
            // origin.
            root.localPosition = -(level * spec.Grip);
            HeldFactory(item, root);
            _heldObject = root.gameObject;
            _heldItem = item;
            // The factory's renderers are registered only after it returns, so shadow mode and
            // LODs cover whatever it built.
            ApplyShadows(_heldObject);
            RebuildLods();
        }

        /// <summary>
        /// Cached shader property id, so per-Apply writes avoid a string lookup.
        /// </summary>
        static readonly int HideMaskId = Shader.PropertyToID("_HideMask");
        readonly PlayerAvatar _avatar;
        /// <summary>
        /// Prebaked skinned meshes on the model whose names start with "Shell", keyed by renderer
        /// name. Defs refer to them through their Shell string.
        /// </summary>
        readonly Dictionary<string, SkinnedMeshRenderer> _shells = new Dictionary<string, SkinnedMeshRenderer>();
        /// <summary>
        /// Wrap shells created on demand by WrapShell and kept for the avatar's lifetime. Entries
        /// are null-checked wherever they are used.
        /// </summary>
        readonly Dictionary<string, SkinnedMeshRenderer> _wraps = new Dictionary<string, SkinnedMeshRenderer>();
        /// <summary>
        /// Every skinned renderer that is not a Shell. These receive the hide mask and OverrideBody
        /// materials.
        /// </summary>
        readonly SkinnedMeshRenderer[] _body;
        readonly Dictionary<GearAnchor, Transform> _anchors = new Dictionary<GearAnchor, Transform>();
        /// <summary>
        /// Part objects from the last Apply; the next Apply destroys them all.
        /// </summary>
        readonly List<GameObject> _worn = new List<GameObject>();
        /// <summary>
        /// Every renderer that went through ApplyShadows. Destroyed entries are pruned only in
        /// SetShadows and RebuildLods.
        /// </summary>
        readonly List<Renderer> _gearRenderers = new List<Renderer>();
        /// <summary>
        /// LOD levels captured at construction, before any gear exists. RebuildLods always starts
        /// from this copy, so gear is never appended on top of earlier gear. It is null when the
        /// model has no LODGroup, which disables LOD rebuilding.
        /// </summary>
        readonly LOD[] _baseLods;
        readonly MaterialPropertyBlock _mpb = new MaterialPropertyBlock();
        /// <summary>
        /// One entry per equipment slot. SetWorn copies up to five ids and fills missing slots with
        /// None.
        /// </summary>
        readonly ItemId[] _wearing = new ItemId[5];
        readonly HandFrame _right;
        readonly HandFrame _left;
        GameObject _heldObject;
        ItemId _heldItem = ItemId.None;
        /// <summary>
        /// Shadow mode applied to every new renderer. SetShadows changes it and re-applies it to
        /// everything tracked.
        /// </summary>
        ShadowCastingMode _shadows = ShadowCastingMode.On;
        /// <summary>Equipment version passed to the last SetWorn/SetDefs.</summary>
        public int Version { get; private set; } = -1;

        // Cache of anchors parented under bones that Bone-anchored parts target.
        readonly Dictionary<Transform, Transform> _boneAnchors = new Dictionary<Transform, Transform>();

        /// <summary>
        /// Must run before any other member is used, since it fills _shells, _body, the base LODs,
        /// the anchors and the hand frames. Everything after this reads those collections without
        /// rebuilding them.
        /// </summary>
        public AvatarEquipment(PlayerAvatar avatar)
        {
            _avatar = avatar;
            var model = avatar.transform;
            var body = new List<SkinnedMeshRenderer>();
            foreach (var smr in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // The "Shell" prefix is the only thing that separates toggleable gear meshes from
                // body meshes.
                if (smr.name.StartsWith("Shell")) _shells[smr.name] = smr;
                else body.Add(smr);
            }
            _body = body.ToArray();
            var lodGroup = model.GetComponent<LODGroup>();
            _baseLods = lodGroup != null ? lodGroup.GetLODs() : null;

            var animator = avatar.Animator;
            var entry = avatar.Entry;
            _anchors[GearAnchor.Head] = MakeAnchor(animator.GetBoneTransform(HumanBodyBones.Head), model, entry.HeadCenter);
            // Rigs without an UpperChest mapping get the Chest bone instead.
            var chestBone = animator.GetBoneTransform(HumanBodyBones.UpperChest)
                ?? animator.GetBoneTransform(HumanBodyBones.Chest);
            _anchors[GearAnchor.Chest] = MakeAnchor(chestBone, model, entry.ChestCenter);
            _anchors[GearAnchor.Hips] = MakeAnchor(animator.GetBoneTransform(HumanBodyBones.Hips), model, entry.HipsCenter);
            // Hand frames are built from the animator's hand bones.
            _right = HandFrame.Make(animator, left: false);
            _left = HandFrame.Make(animator, left: true);


            // Prebuild a cache anchor for every bone any Bone-anchored part targets, so a later Apply
            // can never allocate (GC spike for remote avatars).
            var defs = ExtraBoneDefs == null ? (IEnumerable<GearDef>)Defs.Values
                : System.Linq.Enumerable.Concat(Defs.Values, ExtraBoneDefs);
            // Each bone gets exactly one cached anchor no matter how many parts target it. Bones
            // missing from this rig are skipped, and BuildPart later skips their parts too.
            foreach (var def in defs)
                foreach (var part in def.Parts)
                {
                    if (part.Anchor != GearAnchor.Bone) continue;
                    var bone = animator.GetBoneTransform(part.Bone);
                    if (bone != null && !_boneAnchors.ContainsKey(bone)) { _boneAnchors[bone] = MakeAnchor(bone, model, Vector3.zero); }
                }
        }

        /// <summary>
        /// Builds an anchor that follows the bone but is laid out in model space. Its position is
        /// the bone plus the model-space centre converted to world units, and its starting rotation
        /// is the model's, not the joint's. The scale ratio makes one local unit equal one model
        /// unit. For example, a model at scale 1 with a bone at lossy scale 0.01 gives a local
        /// scale of 100, for a net scale of 1. Only the x components are used as the uniform
        /// factor, and Max guards against dividing by zero.
        /// </summary>
        static Transform MakeAnchor(Transform bone, Transform model, Vector3 center)
        {
            var a = new GameObject("Anchor").transform;
            a.SetParent(bone, false);
            // Metre not fraction: cancel the joint's own scale and take the model's world centre.
            a.position = bone.position + model.TransformVector(center);
            a.rotation = model.rotation;
            a.localScale = Vector3.one * (model.lossyScale.x / Mathf.Max(1e-6f, bone.lossyScale.x));
            return a;
        }

        /// <summary>
        /// Records the version even when nothing changes, and requests the face mask. It then
        /// rebuilds only if the worn ids differ or no parts exist.
        /// </summary>
        public void SetWorn(ItemId[] wear, int version)
        {
            Version = version;
            _faceMaskWanted = true; AddVisors();
            bool same = true;
            // Only slots present in both arrays are compared. A shorter incoming array counts as
            // unchanged in its missing slots.
            for (int i = 0; i < _wearing.Length; i++)
                if (i < wear.Length && wear[i] != _wearing[i]) { same = false; break; }
            // The skip needs at least one built part. A look with nothing worn, or only wraps, is
            // rebuilt on every call.
            if (same && _worn.Count > 0) return;
            for (int i = 0; i < _wearing.Length; i++) _wearing[i] = i < wear.Length ? wear[i] : ItemId.None;
            var defs = new List<GearDef>();
            // None entries and ids without a Defs entry are dropped. A repeated id adds its def
            // twice.
            foreach (var t in _wearing) if (t != ItemId.None && Defs.TryGetValue(t, out var g)) defs.Add(g);
            Apply(defs);
        }

        /// <summary>Applies a look straight from visual defs, without item ids.</summary>
        public void SetDefs(IList<GearDef> defs, int version)
        {
            // The version is stored before Apply, matching SetWorn.
            Version = version;
            // Clearing the request makes Apply's UpdateFaceMask hide any existing mask.
            _faceMaskWanted = false;
            Apply(defs);
        }

        /// <summary>
        /// Replaces every material slot on each body renderer with m, keeping the slot count.
        /// Shells, wraps and gear keep their materials, and Apply does not restore the old body
        /// materials.
        /// </summary>
        public void OverrideBody(Material m)
        {
            foreach (var smr in _body)
            {
                var mats = new Material[smr.sharedMaterials.Length];
                for (int i = 0; i < mats.Length; i++) mats[i] = m;
                smr.sharedMaterials = mats;
            }
        }

        /// <summary>
        /// Full rebuild from scratch. It clears old parts, disables all shells and wraps,
        /// re-enables only what these defs name, then sets the hide mask, face mask and LODs.
        /// </summary>
        void Apply(IList<GearDef> defs)
        {
            // Destruction is deferred to the end of the frame, but the list is cleared now, so the
            // objects are no longer tracked.
            foreach (var g in _worn) Object.Destroy(g);
            _worn.Clear();
            // Starting with every shell off means a shell stays visible only if some def in this
            // call names it.
            foreach (var shell in _shells.Values) shell.enabled = false;
            foreach (var w in _wraps.Values) if (w != null) w.enabled = false; // silence unused cache entries

            var hide = 0;
            var art = ArtLibrary.Instance;
            // Reset on every Apply, then set to the highest foot sole among the defs. For example,
            // FootWraps (0.004) worn with LeatherBoots (0.018) gives 0.018; hand wraps never
            // count.
            SoleLift = 0f;
            foreach (var def in defs)
            {
                if (def.Wrap != null)
                {
                    // Wrap path: a character-shaped shell built to the worn avatar's proportions.
                    var wear = WrapShell(def);
                    // This continue skips the rest of the def, so a wrap that fails to attach also
                    // contributes no Hide bits, shell or parts.
                    if (wear == null) continue;
                    wear.enabled = true;
                    // The surface material comes from the shared cache, then
                    // WearShells.CharacterMaterial derives the material the wrap actually uses.
                    wear.sharedMaterial = WearShells.CharacterMaterial(SurfaceMaterial(def.ShellSurface, def.ShellTint, art), false);
                    wear.shadowCastingMode = _shadows;
                    if (!def.Wrap.Hands) SoleLift = Mathf.Max(SoleLift, def.Wrap.Sole);
                }
                // Bits accumulate across defs, so a region hidden by any one def stays hidden.
                hide |= def.Hide;
                // A Shell name without a matching renderer is skipped silently. If two defs name
                // the same shell, the later def's material wins.
                if (def.Shell != null && _shells.TryGetValue(def.Shell, out var sm))
                {
                    sm.enabled = true;
                    sm.sharedMaterial = SurfaceMaterial(def.ShellSurface, def.ShellTint, art);
                    sm.shadowCastingMode = _shadows;
                }
                // Parts whose bone is missing return null and are left out of _worn.
                foreach (var part in def.Parts)
                {
                    var go = BuildPart(part, art);
                    if (go == null) continue;
                    _worn.Add(go);
                    ApplyShadows(go);
                }
            }
            // Clearing the block first means no values from an earlier Apply linger. The mask is
            // passed as a float, which holds every integer up to 2^24 exactly, so all fourteen
            // region bits survive. One block is applied to every body renderer.
            _mpb.Clear();
            _mpb.SetFloat(HideMaskId, hide);
            foreach (var smr in _body) smr.SetPropertyBlock(_mpb);
            // The face mask is updated before RebuildLods so a freshly built mask is included in
            // the LOD levels.
            UpdateFaceMask();
            RebuildLods();
        }

        /// <summary>
        /// Names the wrap by finding the def in Defs by equality. Defs that are not in the table,
        /// such as ones passed to SetDefs, fall back to "ShellWear" plus the def's hash code. Each
        /// name is attached at most once; later calls reuse the cached renderer.
        /// </summary>
        SkinnedMeshRenderer WrapShell(GearDef def)
        {
            string name = null;
            foreach (var kvp in Defs) if (kvp.Value == def) { name = WrapName(kvp.Key); break; }
            name = name ?? "ShellWear" + def.GetHashCode();
            if (_wraps.TryGetValue(name, out var existing)) return existing;
            var w = WearShells.Attach(_avatar.transform, _avatar.Animator, name, def.Wrap);
            // The result is cached even when it is null, so a failed attach is not retried under
            // the same name.
            _wraps[name] = w;
            return w;
        }

        /// <summary>
        /// Picks the anchor and its measure, scales the part's Offset and Size by that measure,
        /// then generates or reuses a mesh and assigns the cached material. With a HeadRadius of
        /// 0.12, for example, the WoodHelmet dome's Size (1.18, 0.98, 1.22) becomes a local scale
        /// of (0.1416, 0.1176, 0.1464).
        /// </summary>
        GameObject BuildPart(GearPart part, ArtLibrary art)
        {
            Transform anchor;
            Vector3 metres;
            var entry = _avatar.Entry;
            switch (part.Anchor)
            {
                case GearAnchor.Head: anchor = _anchors[GearAnchor.Head]; metres = Vector3.one * entry.HeadRadius; break;
                case GearAnchor.Chest: anchor = _anchors[GearAnchor.Chest]; metres = entry.ChestHalfSize; break;
                case GearAnchor.Hips: anchor = _anchors[GearAnchor.Hips]; metres = entry.HipsHalfSize; break;
                // Every anchor kind other than Head, Chest and Hips is treated as a bone anchor.
                default:
                    var bone = _avatar.Animator.GetBoneTransform(part.Bone);
                    if (bone == null) return null; // bone this model doesn't have: skip
                    anchor = BoneAnchor(bone);
                    // Bone parts use the head radius as their uniform measure.
                    metres = Vector3.one * entry.HeadRadius;
                    break;
            }
            var go = new GameObject("Gear");
            go.transform.SetParent(anchor, false);
            go.transform.localPosition = Vector3.Scale(part.Offset, metres);
            go.transform.localRotation = Quaternion.Euler(part.Euler);
            go.transform.localScale = Vector3.Scale(part.Size, metres);
            // The generated mesh receives the part's final world scale, which its UVs use to tile
            // in metres.
            var lossy = go.transform.lossyScale;
            // A part with its own mesh, such as the visor, skips procedural generation. Shape
            // builds a new mesh on every call.
            var mesh = part.Mesh != null ? part.Mesh : Shape(part.Shape, lossy);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            // Part tint feeds the shared material cache key, so each distinct tint gets its own
            // material.
            go.AddComponent<MeshRenderer>().sharedMaterial = SurfaceMaterial(part.Surface, part.Tint, art);
            return go;
        }

        /// <summary>
        /// Usually a cache hit, because the constructor prebuilt anchors for every Bone part it
        /// saw. The fallback creates one here; unlike MakeAnchor, it leaves position and rotation
        /// at the bone's own.
        /// </summary>
        Transform BoneAnchor(Transform bone)
        {
            if (_boneAnchors.TryGetValue(bone, out var a)) return a;
            a = new GameObject("Anchor").transform;
            a.SetParent(bone, false);
            a.localScale = Vector3.one * (_avatar.transform.lossyScale.x / Mathf.Max(1e-6f, bone.lossyScale.x));
            _boneAnchors[bone] = a;
            return a;
        }

        void ApplyShadows(GameObject go)
        {
            // Includes inactive children, so renderers turned on later still get the right mode
            // and are tracked.
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                r.shadowCastingMode = _shadows;
                _gearRenderers.Add(r);
            }
        }

        /// <summary>Sets the shadow casting mode on every tracked gear, shell and wrap renderer.</summary>
        public void SetShadows(ShadowCastingMode mode)
        {
            // Returns early when the mode is unchanged, so repeated calls cost nothing.
            if (mode == _shadows) return;
            _shadows = mode;
            // Renderers destroyed since they were registered are pruned before the loop
            // dereferences them.
            _gearRenderers.RemoveAll(r => r == null);
            foreach (var r in _gearRenderers) r.shadowCastingMode = mode;
            foreach (var s in _shells.Values) s.shadowCastingMode = mode;
            foreach (var w in _wraps.Values) if (w != null) w.shadowCastingMode = mode;
        }

        /// <summary>Worn gear is appended to every level of the avatar's LODGroup, so each level
        /// keeps showing whatever it was showing, gear included.</summary>
        void RebuildLods()
        {
            // Does nothing when the avatar has no LODGroup or none existed at construction.
            var lodGroup = _avatar.GetComponent<LODGroup>();
            if (lodGroup == null || _baseLods == null) return;
            _gearRenderers.RemoveAll(r => r == null);
            var gear = new List<Renderer>();
            foreach (var r in _gearRenderers)
            {
                // Renderers that sit under some other LODGroup are left to that group. Renderers
                // under this avatar's group, or under none, join every level.
                var owner = r.GetComponentInParent<LODGroup>();
                if (owner == null || owner == lodGroup) gear.Add(r);
            }
            foreach (var shell in _shells.Values) if (shell.enabled) gear.Add(shell);
            foreach (var wrap in _wraps.Values) if (wrap != null && wrap.enabled) gear.Add(wrap);
            // Each level keeps its base renderers and transition height, with all current gear
            // appended. Three base levels and five gear renderers, for example, give three levels
            // each listing its base set plus the same five.
            var levels = new LOD[_baseLods.Length];
            for (int i = 0; i < levels.Length; i++)
            {
                var renderers = new List<Renderer>(_baseLods[i].renderers);
                renderers.AddRange(gear);
                levels[i] = new LOD(_baseLods[i].screenRelativeTransitionHeight, renderers.ToArray());
            }
            lodGroup.SetLODs(levels);
        }

        /// <summary>
        /// Public entry point into the shared cache. It uses the current ArtLibrary instance.
        /// </summary>
        public static Material GearMaterial(GearSurface s, Color tint) => SurfaceMaterial(s, tint, ArtLibrary.Instance);

        /// <summary>
        /// Keyed by surface and exact Color value, so tints that differ by any float amount get
        /// separate materials.
        /// </summary>
        readonly static Dictionary<(GearSurface, Color), Material> _materials = new Dictionary<(GearSurface, Color), Material>();

        // Materials are cached per (surface, tint) and shared by every avatar.
        static Material SurfaceMaterial(GearSurface s, Color tint, ArtLibrary art)
        {
            // The null check rebuilds an entry whose cached material has been destroyed.
            if (_materials.TryGetValue((s, tint), out var cached) && cached != null) return cached;
            Material templ = null;
            // Without an ArtLibrary, the template stays null for these surfaces and the fallback
            // shader is used.
            if (art != null) switch (s)
            {
                case GearSurface.Planks: templ = art.Planks; break;
                case GearSurface.Bark: templ = art.Bark; break;
                case GearSurface.Rust: templ = art.Iron; break;
                case GearSurface.Steel: templ = art.Steel; break;
                case GearSurface.Leather: templ = art.Canvas; break;
                // Burlap prefers Wicker and falls back to Canvas when Wicker is missing.
                case GearSurface.Burlap: templ = art.Wicker != null ? art.Wicker : art.Canvas; break;
                case GearSurface.Bone: templ = art.Cloth; break;
                case GearSurface.Hide: templ = art.Canvas; break;
                case GearSurface.Cloth: templ = art.Cloth; break;
            }
            // Monument wear-set pieces take the shared monument materials.
            var monument = MonumentArt.Instance;
            // The monument surfaces get their template only from MonumentArt. The art library's
            // cases above never match them.
            if (monument != null) switch (s)
            {
                case GearSurface.Suit: templ = monument.Suit; break;
                case GearSurface.Carrier: templ = monument.Carrier; break;
                case GearSurface.HelmetShell: templ = monument.Helmet; break;
                case GearSurface.MaskRubber: templ = monument.MaskRubber; break;
                case GearSurface.Visor: templ = monument.Visor; break;
                case GearSurface.Filter: templ = monument.Filter; break;
            }
            // Cloning the template keeps its shader and textures without changing the shared
            // asset. Without a template, a lit shader is looked up by name.
            var m = templ != null ? new Material(templ) { name = "Gear " + s } : new Material(Shader.Find("GaldaLix/Lit") ?? Shader.Find("Universal Render Pipeline/Lit")) { name = "Gear " + s };
            // The fallback colour is grey for Steel and brown for everything else. Monument
            // surfaces get their own base colour below.
            if (templ == null) m.SetColor("_BaseColor", s == GearSurface.Steel ? new Color(0.55f, 0.56f, 0.60f) : new Color(0.45f, 0.35f, 0.25f));

            // Shaders without _BaseColor start from white. The final write below is also skipped
            // for them.
            Color baseTint = m.HasProperty("_BaseColor") ? m.GetColor("_BaseColor") : Color.white;
            // Leather and Bone share the cloth material, so each needs its own neutral base.
            if (s == GearSurface.Leather) baseTint = new Color(0.32f, 0.21f, 0.13f);
            if (s == GearSurface.Bone) baseTint = new Color(0.62f, 0.57f, 0.47f);
            // Monument fallbacks take their neutral tone from the surface.
            if (templ == null && s >= GearSurface.Suit)
                baseTint = s == GearSurface.Visor || s == GearSurface.MaskRubber
                    ? new Color(0.05f, 0.06f, 0.06f) : new Color(0.27f, 0.31f, 0.24f);
            // The final colour multiplies each channel. For example, the Leather base (0.32, 0.21,
            // 0.13) times the LeatherBoots tint (1.25, 1.1, 1) gives (0.4, 0.231, 0.13); tint
            // channels above 1 brighten.
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", baseTint * tint);
            // Worn gear is not wind-animated.
            if (m.HasProperty("_WindStrength")) m.SetFloat("_WindStrength", 0f);
            if (m.HasProperty("_VertexColor")) m.SetFloat("_VertexColor", 0f);
            // Finer weave on burlap: material tiling only, never mesh UVs.
            if (s == GearSurface.Burlap && m.HasProperty("_BaseMap"))
                m.SetTextureScale("_BaseMap", m.GetTextureScale("_BaseMap") * 5f);
            // Veins and wind are disabled as keywords too, not only as float properties.
            if (m.HasProperty("_Veins")) { m.SetFloat("_Veins", 0f); m.DisableKeyword("_VEINS"); }
            m.DisableKeyword("_WIND");
            // Stored under the exact key that was looked up, so the next request with this surface
            // and tint returns the same instance.
            _materials[(s, tint)] = m;
            return m;
        }

        /// <summary>
        /// Every shape is built at unit size and sized by the part's transform. metres only sets
        /// the UV tiling, and Rivets ignore it.
        /// </summary>
        static Mesh Shape(GearShape s, Vector3 metres)
        {
            switch (s)
            {
                case GearShape.Dome: return Dome(20, 8, metres);
                case GearShape.Ring: return Ring(24, metres);
                case GearShape.Rivets: return Rivets(16);
                case GearShape.Sphere: return Sphere(16, 10, metres);
                case GearShape.Cylinder: return Cylinder(14, metres);
                default: return Box(metres);
            }
        }

        /// <summary>
        /// Unit cube centred on the origin. Each face has its own four vertices and normal, which
        /// gives hard edges.
        /// </summary>
        static Mesh Box(Vector3 metres)
        {
            var verts = new List<Vector3>(); var normals = new List<Vector3>(); var uvs = new List<Vector2>(); var tris = new List<int>();
            void Face(Vector3 normal, Vector3 u, Vector3 w)
            {
                int b = verts.Count;
                Vector3 c = normal * 0.5f;
                verts.Add(c - u * 0.5f - w * 0.5f); verts.Add(c + u * 0.5f - w * 0.5f); verts.Add(c + u * 0.5f + w * 0.5f); verts.Add(c - u * 0.5f + w * 0.5f);
                for (int i = 0; i < 4; i++) normals.Add(normal);
                // The face's texture span is the part's size along its two edge axes. For the
                // forward face, u is left, so the span is |metres.x| by |metres.y|, and the
                // texture repeats once per metre.
                float au = Mathf.Abs(Vector3.Dot(u, metres)), av = Mathf.Abs(Vector3.Dot(w, metres));
                uvs.Add(new Vector2(0, 0)); uvs.Add(new Vector2(au, 0)); uvs.Add(new Vector2(au, av)); uvs.Add(new Vector2(0, av));
                // The winding does not need to be consistent here; Finish flips any triangle that
                // faces against its normals.
                tris.Add(b); tris.Add(b + 2); tris.Add(b + 1);
                tris.Add(b); tris.Add(b + 3); tris.Add(b + 2);
            }
            Face(Vector3.forward, Vector3.left, Vector3.up);
            Face(Vector3.back, Vector3.right, Vector3.up);
            Face(Vector3.right, Vector3.forward, Vector3.up);
            Face(Vector3.left, Vector3.back, Vector3.up);
            Face(Vector3.up, Vector3.right, Vector3.forward);
            Face(Vector3.down, Vector3.right, Vector3.back);
            return Finish("GearBox", verts, normals, uvs, tris);
        }

        /// <summary>
        /// Rows 0 to rings trace a quarter arc from the top (y 1) down to the equator (radius 1, y
        /// 0). One extra row forms a skirt at y −0.25 and radius 1.02, with horizontal normals.
        /// With 20 segments and 8 rings, that is 10 rows of 21 vertices (210 in all) and 9 bands of
        /// 40 triangles (360).
        /// </summary>
        static Mesh Dome(int seg, int rings, Vector3 metres)
        {
            var verts = new List<Vector3>(); var normals = new List<Vector3>(); var uvs = new List<Vector2>(); var tris = new List<int>();
            for (int r = 0; r <= rings + 1; r++)
            {
                // The skirt row reuses the equator angle, so its v coordinate carries on from the
                // arc without jumping.
                float t = r <= rings ? (float)r / rings * Mathf.PI * 0.5f : Mathf.PI * 0.5f;
                float y = Mathf.Cos(t), rr = Mathf.Sin(t);
                if (r == rings + 1) { y = -0.25f; rr = 1.02f; }
                // Each row repeats its first vertex at the end so the u coordinate can run the
                // full circle without wrapping back.
                for (int i = 0; i <= seg; i++)
                {
                    float u = (float)i / seg * Mathf.PI * 2f;
                    var p = new Vector3(Mathf.Sin(u) * rr, y, Mathf.Cos(u) * rr);
                    verts.Add(p);
                    normals.Add(r == rings + 1 ? new Vector3(p.x, 0, p.z).normalized : p.normalized);
                    // u spans π(x + z), the circumference of a circle whose radius is the average
                    // of the x and z sizes. v is the arc angle times the height, so the texture
                    // keeps a roughly metric scale.
                    uvs.Add(new Vector2((float)i / seg * Mathf.PI * (metres.x + metres.z), t * metres.y));
                }
            }
            for (int r = 0; r <= rings; r++) for (int i = 0; i < seg; i++)
            {
                int a = r * (seg + 1) + i, b = a + seg + 1;
                tris.Add(a); tris.Add(b); tris.Add(a + 1); tris.Add(a + 1); tris.Add(b); tris.Add(b + 1);
            }
            return Finish("GearDome", verts, normals, uvs, tris);
        }

        /// <summary>
        /// Unit sphere from pole to pole, with the seam column duplicated like the dome. The UVs
        /// follow the same circumference rule.
        /// </summary>
        static Mesh Sphere(int seg, int rings, Vector3 metres)
        {
            var verts = new List<Vector3>(); var normals = new List<Vector3>(); var uvs = new List<Vector2>(); var tris = new List<int>();
            for (int r = 0; r <= rings; r++)
            {
                float t = (float)r / rings * Mathf.PI;
                for (int i = 0; i <= seg; i++)
                {
                    float u = (float)i / seg * Mathf.PI * 2f;
                    var p = new Vector3(Mathf.Sin(t) * Mathf.Sin(u), Mathf.Cos(t), Mathf.Sin(t) * Mathf.Cos(u));
                    verts.Add(p); normals.Add(p); uvs.Add(new Vector2((float)i / seg * Mathf.PI * (metres.x + metres.z), t * metres.y));
                }
            }
            for (int r = 0; r < rings; r++) for (int i = 0; i < seg; i++)
            {
                int a = r * (seg + 1) + i, b = a + seg + 1;
                tris.Add(a); tris.Add(b); tris.Add(a + 1); tris.Add(a + 1); tris.Add(b); tris.Add(b + 1);
            }
            return Finish("GearSphere", verts, normals, uvs, tris);
        }

        /// <summary>
        /// Radius 1 with height 1, centred on the origin. The side has two vertices per column, and
        /// each end cap is a separate triangle fan, so cap and side normals stay sharp.
        /// </summary>
        static Mesh Cylinder(int seg, Vector3 metres)
        {
            var verts = new List<Vector3>(); var normals = new List<Vector3>(); var uvs = new List<Vector2>(); var tris = new List<int>();
            for (int i = 0; i <= seg; i++)
            {
                float u = (float)i / seg * Mathf.PI * 2f;
                var p = new Vector3(Mathf.Sin(u), 0, Mathf.Cos(u));
                verts.Add(p + Vector3.down * 0.5f); verts.Add(p + Vector3.up * 0.5f);
                normals.Add(p); normals.Add(p);
                float a = (float)i / seg * Mathf.PI * (metres.x + metres.z);
                uvs.Add(new Vector2(a, 0)); uvs.Add(new Vector2(a, metres.y));
            }
            // Each segment's quad uses the bottom and top vertices of two neighbouring columns.
            for (int i = 0; i < seg; i++)
            {
                int a = i * 2;
                tris.Add(a); tris.Add(a + 1); tris.Add(a + 2); tris.Add(a + 2); tris.Add(a + 1); tris.Add(a + 3);
            }
            // Caps.
            foreach (float y in new[] { -0.5f, 0.5f })
            {
                // Each cap has a centre vertex followed by seg + 1 rim vertices. Its fan triangles
                // join the centre to each adjacent pair of rim vertices.
                int start = verts.Count;
                verts.Add(new Vector3(0, y, 0)); normals.Add(new Vector3(0, Mathf.Sign(y), 0)); uvs.Add(Vector2.zero);
                for (int i = 0; i <= seg; i++)
                {
                    float u = (float)i / seg * Mathf.PI * 2f;
                    verts.Add(new Vector3(Mathf.Sin(u), y, Mathf.Cos(u))); normals.Add(new Vector3(0, Mathf.Sign(y), 0));
                    uvs.Add(new Vector2(Mathf.Sin(u) * metres.x, Mathf.Cos(u) * metres.z));
                }
                for (int i = 0; i < seg; i++) { tris.Add(start); tris.Add(start + 1 + i); tris.Add(start + 2 + i); }
            }
            return Finish("GearCylinder", verts, normals, uvs, tris);
        }

        // A rim band: the cylinder's side faces without caps - a cap disc reads as a visor from the front in third person.
        static Mesh Ring(int seg, Vector3 metres)
        {
            var verts = new List<Vector3>(); var normals = new List<Vector3>(); var uvs = new List<Vector2>(); var tris = new List<int>();
            for (int i = 0; i <= seg; i++)
            {
                float u = (float)i / seg * Mathf.PI * 2f;
                var p = new Vector3(Mathf.Sin(u), 0, Mathf.Cos(u));
                verts.Add(p + Vector3.down * 0.5f); verts.Add(p + Vector3.up * 0.5f);
                normals.Add(p); normals.Add(p);
                float a = (float)i / seg * Mathf.PI * (metres.x + metres.z);
                uvs.Add(new Vector2(a, 0)); uvs.Add(new Vector2(a, metres.y));
            }
            for (int i = 0; i < seg; i++)
            {
                int a = i * 2;
                tris.Add(a); tris.Add(a + 1); tris.Add(a + 2); tris.Add(a + 2); tris.Add(a + 1); tris.Add(a + 3);
            }
            return Finish("GearRing", verts, normals, uvs, tris);
        }

        // Rivet heads around the rim: small sticking-out cones.
        static Mesh Rivets(int count)
        {
            var verts = new List<Vector3>(); var normals = new List<Vector3>(); var uvs = new List<Vector2>(); var tris = new List<int>();
            for (int i = 0; i < count; i++)
            {
                float u = (float)i / count * Mathf.PI * 2f;
                var radial = new Vector3(Mathf.Sin(u), 0, Mathf.Cos(u));
                // The tangent runs around the ring and sets the base's width; up sets its height.
                var tang = Vector3.Cross(Vector3.up, radial);
                var centre = radial;
                int start = verts.Count;
                // cone: a triangle fan around the rivet axis plus a tip nudged outward
                var tip = centre + radial * 0.06f;
                var ring = new[] { centre + tang * 0.035f + Vector3.up * 0.6f, centre - tang * 0.035f + Vector3.up * 0.6f, centre - tang * 0.035f - Vector3.up * 0.6f, centre + tang * 0.035f - Vector3.up * 0.6f };
                for (int k = 0; k < 4; k++)
                {
                    verts.Add(ring[k]); verts.Add(ring[(k + 1) % 4]); verts.Add(tip);
                    // Each triangle gets a single face normal, giving the facets a hard look.
                    var n = Vector3.Cross(ring[(k + 1) % 4] - ring[k], tip - ring[k]).normalized;
                    normals.Add(n); normals.Add(n); normals.Add(n);
                    uvs.Add(Vector2.zero); uvs.Add(Vector2.right * 0.1f); uvs.Add(Vector2.up * 0.1f);
                    tris.Add(start + k * 3); tris.Add(start + k * 3 + 2); tris.Add(start + k * 3 + 1);
                }
            }
            return Finish("GearRivets", verts, normals, uvs, tris);
        }

        /// <summary>
        /// Uploads the mesh after checking every triangle against the sum of its three vertex
        /// normals, and swaps two indices of any triangle that faces away. Because of this, the
        /// builders above can emit either winding.
        /// </summary>
        static Mesh Finish(string name, List<Vector3> v, List<Vector3> n, List<Vector2> uv, List<int> t)
        {
            var m = new Mesh { name = name };
            for (int i = 0; i < t.Count; i += 3) // keep every triangle facing along its normals regardless of winding
                if (Vector3.Dot(Vector3.Cross(v[t[i + 1]] - v[t[i]], v[t[i + 2]] - v[t[i]]), n[t[i]] + n[t[i + 1]] + n[t[i + 2]]) < 0) { (t[i + 1], t[i + 2]) = (t[i + 2], t[i + 1]); }
            m.SetVertices(v); m.SetNormals(n); m.SetUVs(0, uv); m.SetTriangles(t, 0);
            m.RecalculateTangents();
            // Passing true to UploadMeshData discards the CPU-side copy, so the mesh's vertex data
            // can no longer be read from script afterwards.
            m.RecalculateBounds(); m.UploadMeshData(true);
            return m;
        }

        /// <summary>
        /// Removes the held prop, the worn parts, the face mask and the quiver. Shells, wrap
        /// shells, anchors and the shared static materials and meshes are left in place.
        /// </summary>
        public void Dispose()
        {
            if (_heldObject != null)
            {
                if (Application.isPlaying) Object.Destroy(_heldObject);
                else Object.DestroyImmediate(_heldObject);
            }
            // Entries already destroyed elsewhere are skipped by the null check.
            foreach (var g in _worn) if (g != null) Object.Destroy(g);
            DestroyFaceMask();
            DropQuiver();
        }
    }
}
