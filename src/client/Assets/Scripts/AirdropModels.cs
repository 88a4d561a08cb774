/*
 * Builds the visual pieces of a supply drop (crate, crate lid, parachute and transport plane)
 * under a given parent transform. Spawn first looks up a per-kind Spec and tries to load its
 * prefab from Resources. SpawnReal or Bundle then strip that prefab, replace its materials,
 * measure it with BoundsIn, and scale and anchor it to the size of the matching procedural model.
 * When no prefab loads, or measuring finds nothing to draw, Spawn builds a vertex-coloured mesh
 * from MeshBuilder calls instead. Meshes and materials are cached in static dictionaries, so every
 * spawn of a kind shares them, and the first lit material passed in decides the look of later
 * placeholders.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace GaldaLix.Client
{
    // Art for the supply drop: the crate floating down, the chute opening
    // overhead and the aircraft that delivered it. Imported models under
    // Resources/Airdrop are used when present; otherwise every piece is a
    // procedural mesh built from boxes, beams and triangles with vertex colours.
    public static class AirdropModels
    {
        /// <summary>
        /// Full canopy diameter of the procedural chute: Chute uses radius 4, so 2 × 4 = 8, and the
        /// chute Spec scales imported models to the same 8 along X.
        /// </summary>
        public const float ChuteSpan = 8f;
        /// <summary>
        /// Height of the canopy skirt above the harness point at the chute's origin; the apex sits
        /// a further 2.6 higher, at 11.1.
        /// </summary>
        public const float ChuteLift = 8.5f;
        /// <summary>
        /// Wingspan of the procedural plane's wing box; the plane Spec scales imported models to
        /// the same 38 along X.
        /// </summary>
        public const float PlaneSpan = 38f;
        /// <summary>
        /// CrateLid has no entry in Specs, so it is always built procedurally.
        /// </summary>
        public enum Kind { Crate, Chute, Plane, CrateLid }

        /// <summary>
        /// Per-kind recipe for fitting an imported model: which Resources prefab to load, where its
        /// textures live, and how to orient, scale and anchor it.
        /// </summary>
        sealed class Spec
        {
            public string Resource;
            /// <summary>
            /// Texture path prefix. Its folder is where per-material textures are searched first,
            /// and the prefix itself is the fallback texture set.
            /// </summary>
            public string TexBase;
            /// <summary>
            /// Local rotation applied to the model before it is measured; no spec sets it, so it
            /// stays zero.
            /// </summary>
            public Vector3 Euler;
            /// <summary>
            /// Component index of the bounds size that the model is scaled against: 0 = X, 1 = Y, 2
            /// = Z.
            /// </summary>
            public int Axis;
            public float Size;
            /// <summary>
            /// 1 centres the model's bounds on the carrier origin; any other value centres X and Z
            /// but puts the bounds' bottom at Y = 0.
            /// </summary>
            public int Anchor;
        }

        /// <summary>
        /// One spec per kind that can load a prefab. Crate sizes against height 1.78, the chute
        /// against its 8 span and the plane against its 38 span, matching the procedural models.
        /// </summary>
        static readonly Dictionary<Kind, Spec> Specs = new Dictionary<Kind, Spec>
        {
            [Kind.Crate] = new Spec
            {
                Resource = "Airdrop/supply_crate/supply_crate",
                TexBase = "Airdrop/supply_crate/air_supplycrate",
                Axis = 1, Size = 1.78f, Anchor = 0
            },
            [Kind.Chute] = new Spec
            {
                Resource = "Airdrop/parachute/parachute",
                TexBase = "Airdrop/parachute/air_parachute",
                Axis = 0, Size = 8f, Anchor = 2
            },
            [Kind.Plane] = new Spec
            {
                Resource = "Airdrop/plane/transport_plane",
                TexBase = "Airdrop/plane/air_plane_main",
                Axis = 0, Size = 38f, Anchor = 1
            },
        };

        // Real-asset path. Until a pack is imported every lookup misses and the
        // procedural models below are used unchanged.
        public static bool UseReal = true;

        /// <summary>
        /// Used only for the pallet under the imported crate bundle.
        /// </summary>
        static readonly Color32 PalletWood = new Color32(150, 116, 78, 255);
        /// <summary>
        /// Materials built by RealMaterial, keyed by texture folder plus imported material name, so
        /// each texture set is built once and then shared.
        /// </summary>
        static readonly Dictionary<string, Material> RealMats = new Dictionary<string, Material>();
        /// <summary>
        /// Procedural meshes per kind, built on first request and shared by every later placeholder
        /// of that kind.
        /// </summary>
        static readonly Dictionary<Kind, Mesh> Meshes = new Dictionary<Kind, Mesh>();
        /// <summary>
        /// Placeholder materials per slot; whichever lit material is passed in first for a slot is
        /// the one all later spawns get.
        /// </summary>
        static readonly Dictionary<int, Material> Mats = new Dictionary<int, Material>();
        /// <summary>
        /// Vertex colours for the procedural parts.
        /// </summary>
        static readonly Color32 Olive = new Color32(78, 88, 54, 255);
        static readonly Color32 OliveDark = new Color32(56, 64, 40, 255);
        static readonly Color32 Steel = new Color32(92, 94, 96, 255);
        static readonly Color32 Strap = new Color32(40, 42, 36, 255);
        static readonly Color32 Stripe = new Color32(210, 150, 40, 255);
        static readonly Color32 Stencil = new Color32(205, 205, 190, 255);
        static readonly Color32 Grey = new Color32(118, 124, 120, 255);
        static readonly Color32 GreyDark = new Color32(80, 84, 82, 255);
        static readonly Color32 Glass = new Color32(30, 40, 48, 255);
        static readonly Color32 ChuteRed = new Color32(200, 54, 38, 255);
        static readonly Color32 ChuteWhite = new Color32(226, 222, 210, 255);
        static readonly Color32 Cord = new Color32(196, 190, 170, 255);
        static readonly Color32 Prop = new Color32(26, 26, 28, 255);

        /// <summary>
        /// True only when a spec exists for the kind and its prefab loads. Spawn can still fall
        /// back to the procedural model if the prefab has no usable renderers or has zero size.
        /// </summary>
        public static bool HasReal(Kind k)
        {
            return UseReal && Specs.TryGetValue(k, out var s) &&
                   Resources.Load<GameObject>(s.Resource) != null;
        }

        const bool TailAheadDefault = false;

        /// <summary>
        /// Returns the root transform of the new model under parent. The real path is tried first;
        /// a null from SpawnReal or Bundle drops through to the procedural mesh, so callers always
        /// get a transform back.
        /// </summary>
        public static Transform Spawn(Kind k, Transform parent, Material lit, bool shadows)
        {
            if (UseReal && Specs.TryGetValue(k, out var s))
            {
                var prefab = Resources.Load<GameObject>(s.Resource);
                if (prefab != null)
                {
                    var real = SpawnReal(prefab, s, parent, lit, shadows);
                    if (real != null) return real;
                }
            }
            var go = new GameObject(k + " (placeholder)");
            go.transform.SetParent(parent, false);
            var mesh = Placeholder(k);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            // One material per submesh: submesh i gets placeholder material i, so its smoothness,
            // metal and culling follow slot i.
            var mats = new Material[mesh.subMeshCount];
            for (int i = 0; i < mats.Length; i++) mats[i] = PlaceholderMat(lit, i);
            mr.sharedMaterials = mats;
            mr.shadowCastingMode = shadows ? ShadowCastingMode.On : ShadowCastingMode.Off;
            mr.lightProbeUsage = LightProbeUsage.Off;
            return go.transform;
        }

        /// <summary>
        /// Wraps the prefab in an empty carrier, so scale and offset go on the model while the
        /// carrier stays at the parent's origin with unit scale. The crate spec is matched by
        /// reference and handed to Bundle instead.
        /// </summary>
        static Transform SpawnReal(GameObject prefab, Spec spec,
                                   Transform parent, Material lit, bool shadows)
        {
            if (spec == Specs[Kind.Crate]) return Bundle(prefab, spec, parent, lit, shadows);
            var carrier = new GameObject(prefab.name + " (model)").transform;
            carrier.SetParent(parent, false);
            var model = Object.Instantiate(prefab, carrier, false);
            model.transform.localRotation = Quaternion.Euler(spec.Euler);
            // Prepare returns only the renderers still active. If none are left there is nothing
            // to measure, so the carrier is destroyed and null tells Spawn to use the procedural
            // model.
            var rs = Prepare(model, spec, lit, shadows);
            if (rs.Length == 0) { Kill(carrier.gameObject); return null; }
            // The flight direction is measured, never assumed: a model whose
            // tail sits at +Z is yawed 180 so it always presents nose +Z.
            if (spec == Specs[Kind.Plane] && TailAhead(rs))
            {
                model.transform.localRotation =
                    Quaternion.Euler(0, 180, 0) * model.transform.localRotation;
            }
            // Bounds are measured in carrier space after any 180 yaw, so the centre and bottom
            // below match the final heading.
            var b = BoundsIn(carrier, rs);
            // A zero extent along the scaling axis would make the scale infinite, so the model is
            // dropped and Spawn falls back.
            if (b.size[spec.Axis] < 0.0001f)
            {
                Kill(carrier.gameObject); return null;
            }
            // Example: a plane measuring 19 along X gets scale 38 / 19 = 2.
            float scale = spec.Size / b.size[spec.Axis];
            model.transform.localScale = model.transform.localScale * scale;
            // The measured centre and bottom are scaled by the same factor, so the offset below
            // matches the model's new size.
            var centre = b.center * scale;
            float bottom = (b.center.y - b.extents.y) * scale;
            // Anchor 1 (the plane) puts the bounds centre at the carrier origin; the chute's
            // anchor 2 takes the other branch, centring X and Z with the lowest point at Y = 0.
            model.transform.localPosition = spec.Anchor == 1
                ? -centre
                : new Vector3(-centre.x, -bottom, -centre.z);
            return carrier;
        }

        // Strips colliders and LOD groups (the kit is set dressing), keeps one
        // LOD level of the named _LODn renderers and swaps in the kit materials.
        static Renderer[] Prepare(GameObject go, Spec spec, Material lit, bool shadows, int lod = 0)
        {
            // Removal goes through Kill, which in play mode is deferred to the end of the frame.
            foreach (var col in go.GetComponentsInChildren<Collider>(true)) Kill(col);
            foreach (var group in go.GetComponentsInChildren<LODGroup>(true)) Kill(group);
            var kept = new List<Renderer>();
            var all = go.GetComponentsInChildren<Renderer>(true);
            // LOD1 is only chosen when some renderer actually carries that suffix; otherwise every
            // caller gets level 0.
            bool hasLod1 = false;
            foreach (var r in all)
            {
                if (r.name.EndsWith("_LOD1")) hasLod1 = true;
            }
            // Example: lod 1 on a kit with Box_LOD0 and Box_LOD1 keeps LOD1, while lod 1 on a kit
            // with only _LOD0 renderers keeps LOD0.
            int want = lod == 1 & hasLod1 ? 1 : 0;
            foreach (var r in all)
            {
                int level = LodLevel(r.name);
                // Renderers without a _LODn suffix (level -1) are always kept; only tagged
                // renderers of another level are hidden and left out of the result.
                if (level >= 0 && level != want)
                {
                    r.gameObject.SetActive(false);
                    continue;
                }
                // The array is read, edited and assigned back, because sharedMaterials hands out a
                // copy and writing to that copy alone would not reach the renderer.
                var mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++) mats[i] = RealMaterial(mats[i], spec, lit);
                r.sharedMaterials = mats;
                r.shadowCastingMode = shadows ? ShadowCastingMode.On : ShadowCastingMode.Off;
                r.lightProbeUsage = LightProbeUsage.Off;
                kept.Add(r);
            }
            return kept.ToArray();
        }

        /// <summary>
        /// Parses the integer after the last _LOD in a name. Hull_LOD2 gives 2, while a name
        /// without the marker, or with non-numeric text after it such as Hull_LOD or Hull_LODx,
        /// gives -1.
        /// </summary>
        static int LodLevel(string n)
        {
            int at = n.LastIndexOf("_LOD", System.StringComparison.Ordinal);
            if (at < 0 || !int.TryParse(n.Substring(at + 4), out var level)) return -1;
            return level;
        }

        /// <summary>
        /// Destroy waits until the end of the frame and is meant for play mode; outside play mode
        /// DestroyImmediate is used so spawns made in the editor still clean up.
        /// </summary>
        static void Kill(Object o)
        {
            if (Application.isPlaying) { Object.Destroy(o); return; }
            Object.DestroyImmediate(o);
        }

        // Mesh-bounds corners of every renderer, expressed in the space of
        // the given transform.
        static Bounds BoundsIn(Transform space, Renderer[] rs)
        {
            var toSpace = space.worldToLocalMatrix;
            var bounds = default(Bounds);
            // The first corner seeds the bounds, since encapsulating into default(Bounds) would
            // always pull in the origin. If no renderer has a mesh, the result stays a zero-size
            // box at the origin, which SpawnReal rejects.
            bool any = false;
            foreach (var r in rs)
            {
                var mf = r.GetComponent<MeshFilter>();
                // Skinned renderers carry their mesh directly rather than through a MeshFilter.
                var mesh = mf != null ? mf.sharedMesh : (r as SkinnedMeshRenderer)?.sharedMesh;
                if (mesh == null) continue;
                var mb = mesh.bounds;
                var m = toSpace * r.transform.localToWorldMatrix;
                // Bits 0, 1 and 2 of i pick the minus or plus side on X, Y and Z, covering all
                // eight corners; i = 5 (binary 101) is (+X, -Y, +Z). Transforming corners rather
                // than the box keeps the result correct for rotated parts.
                for (int i = 0; i < 8; i++)
                {
                    var corner = m.MultiplyPoint3x4(mb.center + Vector3.Scale(mb.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
                    if (!any)
                    {
                        bounds = new Bounds(corner, Vector3.zero);
                        any = true;
                    }
                    else bounds.Encapsulate(corner);
                }
            }
            return bounds;
        }

        // The top 15% of the model's height is the tail fin: if those vertices
        // sit on average at +Z, the tail points ahead.
        static bool TailAhead(Renderer[] rs)
        {
            // Works on every vertex in world space. Only MeshFilter meshes whose data is
            // CPU-readable count, so skinned or non-readable meshes are ignored.
            var points = new List<Vector3>();
            float top = float.MinValue;
            float low = float.MaxValue;
            foreach (var r in rs)
            {
                var mf = r.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null || !mf.sharedMesh.isReadable) continue;
                var m = r.transform.localToWorldMatrix;
                foreach (var v in mf.sharedMesh.vertices)
                {
                    var p = m.MultiplyPoint3x4(v);
                    points.Add(p);
                    top = Mathf.Max(top, p.y);
                    low = Mathf.Min(low, p.y);
                }
            }
            // With no readable vertices the model is left unflipped.
            if (points.Count == 0) return false;
            // Example: vertices spanning Y from 0 to 10 give cut = 8.5, so only points at 8.5 or
            // higher are averaged.
            float cut = low + (top - low) * 0.85f;
            float sumZ = 0f;
            int count = 0;
            foreach (var p in points)
            {
                if (p.y >= cut)
                {
                    sumZ += p.z;
                    count++;
                }
            }
            // A positive mean Z for the top band puts the fin toward +Z, and SpawnReal then yaws
            // the model 180.
            return count > 0 && sumZ / count > 0f;
        }

        // The crate kit is one small box: six of them are stacked three high
        // on a pallet and strapped together to fill the drop's footprint.
        static Transform Bundle(GameObject prefab, Spec spec, Transform parent, Material lit, bool shadows)
        {
            var bundle = new GameObject(prefab.name + " bundle (model)").transform;
            bundle.SetParent(parent, false);
            // Same 1.95 × 1.75 × 1.78 envelope as the procedural crate built by Crate.
            float width = 1.95f;
            float depth = 1.75f;
            float height = 1.78f;
            // A throwaway instance is prepared and measured once in bundle space to learn the size
            // of a single box; the six boxes below are fresh instances.
            var probe = Object.Instantiate(prefab, bundle, false);
            var rs = Prepare(probe, spec, lit, shadows);
            if (rs.Length == 0) { Kill(bundle.gameObject); return null; }
            var box = BoundsIn(bundle, rs);
            Object.DestroyImmediate(probe);
            // Uniform scale that fits one box across the full width, two boxes deep and three high
            // above the 0.13 pallet, each with 0.04 clearance. Example: a 1 × 1 × 1 box gives
            // min(1.91, 0.855, 0.537), so height decides and scale ≈ 0.537.
            float scale = Mathf.Min(
                (width - 0.04f) / box.size.x,
                (depth - 0.04f) / (2f * box.size.z),
                (height - 0.13f - 0.04f) / (3f * box.size.y));
            for (int tier = 0; tier < 3; tier++)
            {
                for (int row = 0; row < 2; row++)
                {
                    var crate = Object.Instantiate(prefab, bundle, false);
                    // The top tier uses full LOD0 detail; the two lower tiers ask for LOD1 where
                    // the kit has it.
                    Prepare(crate, spec, lit, shadows, tier == 2 ? 0 : 1);
                    // Names run from Box 00 to Box 21, tier digit then row digit.
                    crate.name = "Box " + tier + row;
                    crate.transform.localScale = crate.transform.localScale * scale;
                    // Fixed per-slot variation. Over tiers 0–2 and rows 0–1, X jitter runs -0.015,
                    // 0, 0.015, -0.015, 0, 0.015, and yaw runs -1.2, 1.2, 180, 178.8, 1.2, 0
                    // degrees.
                    float jitter = ((tier * 2 + row) % 3 - 1) * 0.015f;
                    float yaw = ((tier + row * 2) % 3 - 1) * 1.2f + (tier == 1 ? 180f : 0f);
                    var rot = Quaternion.Euler(0f, yaw, 0f);
                    // The box's measured centre, scaled and rotated like the box itself, is
                    // subtracted so that the centre, not the prefab pivot, lands on the target
                    // point.
                    var offset = rot * (box.center * scale);
                    crate.transform.localRotation = rot;
                    // Each box centre sits at Y = 0.13 + (tier + 0.5) × scaled box height, stacked
                    // from the pallet top, and at Z = ±half a box depth for the two rows.
                    crate.transform.localPosition = new Vector3(
                        jitter - offset.x,
                        0.13f + tier * box.size.y * scale + box.extents.y * scale - offset.y,
                        (row - 0.5f) * box.size.z * scale - offset.z);
                }
            }
            // Three runners spanning Y 0 to 0.091, with seven deck boards spanning 0.09 to 0.13 on
            // top, give the 0.13 pallet height the boxes stand on.
            var pallet = new MeshBuilder { Slot = 0 };
            for (int r = -1; r <= 1; r++)
                pallet.Box(new Vector3(0f, 0.0455f, r * (depth * 0.5f - 0.08f)),
                           new Vector3(width, 0.091f, 0.14f), PalletWood);
            for (int s = 0; s < 7; s++)
                pallet.Box(new Vector3(-width * 0.5f + 0.08f + s * (width - 0.16f) / 6f, 0.11f, 0f),
                           new Vector3(0.14f, 0.04f, depth), PalletWood);
            Part(bundle, "Pallet", pallet.ToMesh("airdrop pallet"), PlaceholderMat(lit, 0), shadows);

            // Two straps along Z at X = ±0.3 × width run over the top and down the front and back
            // faces. One strap along X runs over the top and down both sides, with a steel block
            // where they cross.
            var straps = new MeshBuilder { Slot = 0 };
            foreach (float x in new[] { -width * 0.3f, width * 0.3f })
            {
                straps.Box(new Vector3(x, height + 0.01f, 0f), new Vector3(0.07f, 0.02f, depth + 0.04f), Strap);
                // Vertical straps span from the pallet top at 0.13 to the crate top at 1.78:
                // centre 0.065 + 0.89 = 0.955, height 1.65.
                straps.Box(new Vector3(x, height * 0.5f + 0.065f, depth * 0.5f + 0.015f),
                           new Vector3(0.07f, height - 0.13f, 0.02f), Strap);
                straps.Box(new Vector3(x, height * 0.5f + 0.065f, -depth * 0.5f - 0.015f),
                           new Vector3(0.07f, height - 0.13f, 0.02f), Strap);
            }
            straps.Box(new Vector3(0f, height + 0.012f, 0f), new Vector3(width + 0.04f, 0.02f, 0.07f), Strap);
            straps.Box(new Vector3(width * 0.5f + 0.015f, height * 0.5f + 0.065f, 0f),
                       new Vector3(0.02f, height - 0.13f, 0.07f), Strap);
            straps.Box(new Vector3(-width * 0.5f - 0.015f, height * 0.5f + 0.065f, 0f),
                       new Vector3(0.02f, height - 0.13f, 0.07f), Strap);
            straps.Box(new Vector3(0f, height + 0.04f, 0f), new Vector3(0.14f, 0.05f, 0.14f), Steel);
            Part(bundle, "Straps", straps.ToMesh("airdrop straps"), PlaceholderMat(lit, 0), shadows);
            return bundle;
        }

        /// <summary>
        /// Adds one mesh child with a single material and the same shadow and light-probe settings
        /// as the other parts.
        /// </summary>
        static void Part(Transform parent, string name, Mesh mesh, Material mat, bool shadows)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = shadows ? ShadowCastingMode.On : ShadowCastingMode.Off;
            mr.lightProbeUsage = LightProbeUsage.Off;
        }

        // Builds (once per texture set) a lit material from the kit's
        // _albedo / _normal / _mask textures, falling back to the spec's
        // shared texture base and finally to the imported material itself.
        static Material RealMaterial(Material imported, Spec spec, Material lit)
        {
            // The (Instance) suffix is dropped so instanced and original materials share a cache
            // entry; a null imported material yields an empty name.
            string matName = imported != null ? imported.name.Replace(" (Instance)", "") : "";
            // Folder part of TexBase including the trailing slash: Airdrop/plane/air_plane_main
            // gives Airdrop/plane/.
            string folder = spec.TexBase.Substring(0, spec.TexBase.LastIndexOf('/') + 1);
            string key = folder + matName;
            // Fallback results are cached too, so a missing texture set is looked up only once per
            // key.
            if (RealMats.TryGetValue(key, out var cached)) return cached;
            var albedo = Resources.Load<Texture2D>(folder + matName + "_albedo");
            string texBase = folder + matName;
            // With no texture named after the material, the spec's shared set is used, and normal
            // and mask are then taken from that same prefix.
            if (albedo == null)
            {
                albedo = Resources.Load<Texture2D>(spec.TexBase + "_albedo");
                texBase = spec.TexBase;
            }
            // Without any albedo, the imported material is kept as it is, or the lit material is
            // used when there was none.
            if (albedo == null) return RealMats[key] = imported != null ? imported : lit;
            // A copy of the lit material with vertex colouring switched off where the shader has
            // that property, the opposite of the placeholder setting.
            var m = new Material(lit) { name = "airdrop " + matName, enableInstancing = true };
            m.SetColor("_BaseColor", Color.white);
            if (m.HasProperty("_VertexColor")) m.SetFloat("_VertexColor", 0f);
            m.SetTexture("_BaseMap", albedo);
            var normal = Resources.Load<Texture2D>(texBase + "_normal");
            var mask = Resources.Load<Texture2D>(texBase + "_mask");
            // With a mask texture, metallic and smoothness are set to 1; without one they get 0.2
            // and 0.35, and the mask slot gets a white texture.
            m.SetFloat("_Metallic", mask != null ? 1f : 0.2f);
            m.SetFloat("_Smoothness", mask != null ? 1f : 0.35f);
            if (m.HasProperty("_MaskMap")) m.SetTexture("_MaskMap", mask != null ? mask : Texture2D.whiteTexture);
            if (normal != null && m.HasProperty("_BumpMap"))
            {
                m.SetTexture("_BumpMap", normal);
                m.SetFloat("_BumpScale", 1f);
            }
            // Material names containing lower-case glass have smoothness overridden to 0.9, after
            // the mask-based value is set.
            if (matName.Contains("glass") && m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0.9f);
            return RealMats[key] = m;
        }

        // Slot 0: painted surfaces, slot 1: metal, slot 2: double-sided cloth.
        static Material PlaceholderMat(Material lit, int slot)
        {
            // Cached per slot, so the lit argument only matters on the first call for each slot.
            if (Mats.TryGetValue(slot, out var m)) return m;
            m = new Material(lit) { name = "airdrop placeholder " + slot };
            // Metal slot 1 gets 0.45 smoothness and 0.6 metallic; slots 0 and 2 stay matte and
            // non-metallic.
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", slot == 1 ? 0.45f : 0.2f);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", slot == 1 ? 0.6f : 0f);
            // Vertex colour is enabled where the shader supports it, since the procedural parts
            // carry their colours per vertex.
            if (m.HasProperty("_VertexColor")) m.SetFloat("_VertexColor", 1f);
            // Cull 0 turns backface culling off for slot 2, so canopy triangles also show from
            // inside and below.
            if (slot == 2 && m.HasProperty("_Cull")) m.SetFloat("_Cull", 0f);
            return Mats[slot] = m;
        }

        /// <summary>
        /// Built once per kind and shared, so the returned mesh must not be edited for one
        /// instance.
        /// </summary>
        static Mesh Placeholder(Kind k)
        {
            if (Meshes.TryGetValue(k, out var mesh)) return mesh;
            var b = new MeshBuilder();
            switch (k)
            {
                case Kind.Crate: Crate(b); break;
                case Kind.CrateLid: Lid(b); break;
                case Kind.Chute: Chute(b); break;
                case Kind.Plane: Plane(b); break;
            }
            return Meshes[k] = b.ToMesh("airdrop " + k);
        }

        /// <summary>
        /// Procedural crate body, 1.95 wide, 1.75 deep and 1.66 tall, leaving the top 0.12 to the
        /// lid thickness that Lid uses.
        /// </summary>
        static void Crate(MeshBuilder b)
        {
            float width = 1.95f;
            float depth = 1.75f;
            float height = 1.78f;
            float lid = 0.12f;
            b.Slot = 0;
            b.Box(new Vector3(0f, (height - lid) * 0.5f, 0f),
                  new Vector3(width - 0.04f, height - lid, depth - 0.04f), Olive);
            // Four dark bands at fifths of the body height: 0.332, 0.664, 0.996 and 1.328.
            for (int i = 1; i < 5; i++)
            {
                float y = (height - lid) * i / 5f;
                b.Box(new Vector3(0f, y, 0f), new Vector3(width - 0.02f, 0.02f, depth - 0.02f), OliveDark);
            }
            // Two crossed stripes at 62% height, each slightly wider than the body on one axis so
            // they show over the panels.
            b.Box(new Vector3(0f, height * 0.62f, 0f), new Vector3(width + 0.005f, 0.09f, depth * 0.4f), Stripe);
            b.Box(new Vector3(0f, height * 0.62f, 0f), new Vector3(width * 0.4f, 0.09f, depth + 0.005f), Stripe);
            // Light stencil panels on the front and back faces, each with a dark bar just in front
            // of it.
            b.Box(new Vector3(0f, height * 0.35f, depth * 0.5f), new Vector3(width * 0.42f, height * 0.18f, 0.012f), Stencil);
            b.Box(new Vector3(0f, height * 0.35f, -depth * 0.5f), new Vector3(width * 0.42f, height * 0.18f, 0.012f), Stencil);
            b.Box(new Vector3(0f, height * 0.35f, depth * 0.5f + 0.004f), new Vector3(width * 0.3f, height * 0.05f, 0.012f), OliveDark);
            b.Box(new Vector3(0f, height * 0.35f, -depth * 0.5f - 0.004f), new Vector3(width * 0.3f, height * 0.05f, 0.012f), OliveDark);
            // Metal parts from here on: four corner posts, bottom and top rings, and strap
            // details.
            b.Slot = 1;
            for (int x = -1; x <= 1; x += 2)
            {
                for (int z = -1; z <= 1; z += 2)
                {
                    // Posts sit 0.04 in from each corner and stand 0.02 taller than the body.
                    b.Box(new Vector3(x * (width * 0.5f - 0.04f), (height - lid) * 0.5f, z * (depth * 0.5f - 0.04f)),
                          new Vector3(0.11f, height - lid + 0.02f, 0.11f), Steel);
                }
            }
            foreach (float y in new[] { 0.06f, height - lid - 0.06f })
                b.Box(new Vector3(0f, y, 0f), new Vector3(width + 0.02f, 0.07f, depth + 0.02f), Steel);
            // Skids under the body run along Z at X = ±0.624, and small handle blocks sit on both
            // X sides at 45% height.
            for (int x = -1; x <= 1; x += 2)
                b.Box(new Vector3(x * width * 0.32f, 0.04f, 0f), new Vector3(0.12f, 0.08f, depth + 0.04f), Strap);
            for (int x = -1; x <= 1; x += 2)
                b.Box(new Vector3(x * (width * 0.5f + 0.03f), height * 0.45f, 0f), new Vector3(0.05f, 0.06f, depth * 0.3f), Strap);
        }

        /// <summary>
        /// Lid 0.12 thick and 0.02 wider and deeper than the crate, with its underside at Y = 0 of
        /// its own origin.
        /// </summary>
        static void Lid(MeshBuilder b)
        {
            float width = 1.95f;
            float depth = 1.75f;
            float thick = 0.12f;
            b.Slot = 0;
            b.Box(new Vector3(0f, thick * 0.5f, 0f), new Vector3(width + 0.02f, thick, depth + 0.02f), OliveDark);
            b.Box(new Vector3(0f, thick + 0.003f, 0f), new Vector3(width * 0.7f, 0.006f, 0.12f), Stencil);
            b.Box(new Vector3(0f, thick + 0.003f, 0f), new Vector3(0.12f, 0.006f, depth * 0.7f), Stencil);
            b.Slot = 1;
            for (int x = -1; x <= 1; x += 2)
            {
                for (int z = -1; z <= 1; z += 2)
                {
                    // Each corner gets a small latch block on top and a post through the lid's
                    // full thickness.
                    b.Box(new Vector3(x * (width * 0.5f - 0.05f), thick + 0.04f, z * (depth * 0.5f - 0.05f)),
                          new Vector3(0.1f, 0.08f, 0.04f), Steel);
                    b.Box(new Vector3(x * (width * 0.5f - 0.05f), thick * 0.5f, z * (depth * 0.5f - 0.05f)),
                          new Vector3(0.12f, thick + 0.02f, 0.12f), Steel);
                }
            }
        }

        // 16 alternating red/white gores over 5 rings, cords from the harness
        // point to every other skirt corner and four straps down to the crate.
        static void Chute(MeshBuilder b)
        {
            // Radius 4 gives the ChuteSpan of 8.
            float r = 4f;
            float lift = ChuteLift;
            float dome = 2.6f;
            // Point on the canopy. Ring 0 is the apex at (0, 11.1, 0) and ring 5 is the skirt,
            // radius 4 at Y = 8.5. Ring 3 sits at radius 4 × sin 54° ≈ 3.24 and Y ≈ 8.5 + 2.6 ×
            // cos 54° ≈ 10.03. Gore 16 wraps to the same angle as gore 0, which closes the ring.
            Vector3 P(int ring, int gore)
            {
                float t = ring / 5f;
                float angle = gore / 16f * Mathf.PI * 2f;
                float radius = r * Mathf.Sin(t * Mathf.PI * 0.5f) * (ring == 5 ? 1f : 1f);
                float y = lift + dome * Mathf.Cos(t * Mathf.PI * 0.5f);
                return new Vector3(Mathf.Sin(angle) * radius, y, Mathf.Cos(angle) * radius);
            }
            // The canopy goes in slot 2, which gets the double-sided material.
            b.Slot = 2;
            for (int gore = 0; gore < 16; gore++)
            {
                var col = gore % 2 == 0 ? ChuteRed : ChuteWhite;
                for (int ring = 0; ring < 5; ring++)
                {
                    var p00 = P(ring, gore);
                    var p01 = P(ring, gore + 1);
                    var p10 = P(ring + 1, gore);
                    var p11 = P(ring + 1, gore + 1);
                    // All ring-0 points collapse onto the apex, so the top band needs one triangle
                    // per gore instead of a quad.
                    if (ring == 0)
                    {
                        b.Tri(p00, p11, p10, col);
                    }
                    else
                    {
                        b.Tri(p00, p01, p11, col);
                        b.Tri(p00, p11, p10, col);
                    }
                }
            }
            b.Slot = 0;
            // Eight suspension cords from the harness point, one to every even gore corner on the
            // skirt.
            for (int gore = 0; gore < 16; gore += 2)
            {
                var skirt = P(5, gore);
                b.Beam(Vector3.zero, skirt, 0.025f, 0.025f, Cord);
            }
            // Four straps from the harness point down to 1.6 below, ending 0.05 inside the crate's
            // half-width 0.975 and half-depth 0.875.
            for (int x = -1; x <= 1; x += 2)
            {
                for (int z = -1; z <= 1; z += 2)
                {
                    b.Beam(Vector3.zero, new Vector3(x * 0.925f, -1.6f, z * 0.825f), 0.05f, 0.012f, Strap);
                }
            }
        }

        /// <summary>
        /// Procedural plane with its nose toward +Z and tail toward -Z, the heading SpawnReal
        /// enforces on imported planes.
        /// </summary>
        static void Plane(MeshBuilder b)
        {
            float length = 29f;
            float radius = 2.1f;
            float span = PlaneSpan;
            b.Slot = 0;
            // Fuselage box, 4.2 square and about 18 long, centred on the origin; the nose beams
            // continue forward to Z ≈ 15.1 and the tail beam rises back to Z = -14.5.
            b.Box(new Vector3(0f, 0f, 0f), new Vector3(radius * 2f, radius * 2f, length * 0.62f), Grey);
            b.Beam(new Vector3(0f, -0.2f, length * 0.31f), new Vector3(0f, -0.4f, length * 0.47f),
                   radius * 1.7f, radius * 1.5f, Grey);
            b.Beam(new Vector3(0f, -0.4f, length * 0.47f), new Vector3(0f, -0.5f, length * 0.52f),
                   radius * 0.9f, radius * 0.8f, GreyDark);
            // Cockpit glass on top near the nose.
            b.Box(new Vector3(0f, 0.55f, length * 0.44f), new Vector3(radius * 1.3f, 0.5f, 1.2f), Glass);
            b.Beam(new Vector3(0f, 0.3f, -length * 0.31f), new Vector3(0f, 1.4f, -length * 0.5f),
                   radius * 1.6f, radius * 1.1f, Grey);
            // Wing across the full 38 span, just above the fuselage top and slightly forward of
            // centre at Z = 2.32.
            b.Box(new Vector3(0f, radius + 0.25f, length * 0.08f), new Vector3(span, 0.45f, 4.2f), GreyDark);
            // Four engine nacelles under the wing, each with a cross-shaped propeller at its front
            // in the metal slot; Slot returns to 0 for the next nacelle.
            foreach (float x in new[] { -11f, -5.5f, 5.5f, 11f })
            {
                b.Beam(new Vector3(x, radius - 0.3f, length * 0.08f + 2.6f),
                       new Vector3(x, radius - 0.3f, length * 0.08f - 2.8f), 1.1f, 1.2f, Grey);
                b.Slot = 1;
                b.Box(new Vector3(x, radius - 0.3f, length * 0.08f + 2.75f), new Vector3(4.2f, 0.25f, 0.08f), Prop);
                b.Box(new Vector3(x, radius - 0.3f, length * 0.08f + 2.75f), new Vector3(0.25f, 4.2f, 0.08f), Prop);
                b.Slot = 0;
            }
            // Tall fin and a 13-wide tailplane at the rear put the top of the model toward -Z,
            // consistent with the tail-behind heading.
            b.Box(new Vector3(0f, radius + 3.2f, -length * 0.45f), new Vector3(0.35f, 6.2f, 4.5f), GreyDark);
            b.Box(new Vector3(0f, radius + 0.9f, -length * 0.47f), new Vector3(13f, 0.3f, 3.2f), GreyDark);
            for (int side = -1; side <= 1; side += 2)
            {
                // Fairings on both sides of the lower fuselage.
                b.Box(new Vector3(side * (radius + 0.35f), -radius + 0.4f, 0f), new Vector3(0.9f, 1.3f, 6f), Grey);
            }
            b.Slot = 1;
            // Dark strip on the rear underside of the fuselage, in the metal slot.
            b.Box(new Vector3(0f, -radius + 0.05f, -length * 0.28f), new Vector3(radius * 1.6f, 0.1f, 3.5f), Strap);
        }
    }
}
