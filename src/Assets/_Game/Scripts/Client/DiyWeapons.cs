using System;
using System.Collections.Generic;
using GaldaLix.Shared;
using UnityEngine;
using UnityEngine.Rendering;

namespace GaldaLix.Client
{
    /// <summary>
    /// Weapon models authored with the DIY weapon workflow's Creator. They carry no scripts of our
    /// own—pivots, roles and hand positions come from the anchor sets—so Creator models can be
    /// dropped in verbatim under Resources. Parts with "_LOD1" twins become LOD0/LOD1 pairs.
    /// Weapons without a model keep the code-built implementation.
    /// </summary>
    public static class DiyWeapons
    {
        public static bool Enabled = true;
        private static readonly Dictionary<string, Model> Cache = new Dictionary<string, Model>();

        /// <summary>One Creator part: its mesh resource, role, and hierarchy pose.</summary>
        public sealed class PartMesh
        {
            public string Name, Role;
            public Mesh Mesh, Lod1;
            public int[] Slots, Lod1Slots;
            public Vector3 Pos;
            public Quaternion Rot = Quaternion.identity;
            public Vector3 Scale = Vector3.one;
            public Matrix4x4 Matrix => Matrix4x4.TRS(Pos, Rot, Scale);
        }

        public sealed class Model
        {
            public WeaponAnchors.Set Anchors;
            public readonly List<PartMesh> Parts = new List<PartMesh>();
            public int Triangles;

            public PartMesh Find(string name)
            {
                foreach (var m in Parts) if (m.Name == name) return m;
                return null;
            }

            public bool HasRole(string role)
            {
                foreach (var m in Parts) if (m.Role == role) return true;
                return false;
            }
        }

        public static Model Get(ItemId id)
        {
            if (!Enabled) return null;
            // Prefer the real anchor set; fall back to the DIY one.
            var set = WeaponAnchors.Get(id);
            var model = Load(set);
            if (model == null && set != null && set.IsReal)
            {
                var diy = WeaponAnchors.GetDiy(id);
                model = Load(diy);
            }
            return model;
        }

        /// <summary>The quiver, regardless of which weapon is held.</summary>
        public static Model Quiver => Load(WeaponAnchors.Quiver);

        /// <summary>Load by anchor set; a null set yields no model.</summary>
        private static Model Load(WeaponAnchors.Set set)
        {
            if (set == null) return null;
            if (Cache.TryGetValue(set.Model, out var cached)) return cached;

            Model model = null;
            var prefab = Resources.Load<GameObject>(set.Folder + "/" + set.Model);
            if (prefab != null)
            {
                model = new Model { Anchors = set, Triangles = set.Tris };
                var root = prefab.transform;
                var worldToRoot = root.worldToLocalMatrix;
                var byName = new Dictionary<string, Transform>();
                foreach (var t in root.GetComponentsInChildren<Transform>(true))
                    byName[t.name] = t;

                foreach (var part in set.Parts)
                {
                    if (!byName.TryGetValue(part.Name, out var tr)) continue;
                    var mf = tr.GetComponent<MeshFilter>();
                    var mr = tr.GetComponent<MeshRenderer>();
                    if (mf == null || mf.sharedMesh == null || mr == null) continue;
                    var m = worldToRoot * tr.localToWorldMatrix;

                    var pm = new PartMesh
                    {
                        Name = part.Name,
                        Role = part.Role,
                        Mesh = mf.sharedMesh,
                        Slots = SlotsOf(mr),
                        Pos = m.GetColumn(3),
                        Rot = m.rotation,
                        Scale = m.lossyScale,
                    };
                    // A transform named "<name>_LOD1" supplies this part's LOD1 mesh.
                    if (byName.TryGetValue(part.Name + "_LOD1", out var lodTr))
                    {
                        var lmf = lodTr.GetComponent<MeshFilter>();
                        if (lmf != null && lmf.sharedMesh != null)
                        {
                            pm.Lod1 = lmf.sharedMesh;
                            pm.Lod1Slots = SlotsOf(lodTr.GetComponent<MeshRenderer>());
                        }
                    }
                    model.Parts.Add(pm);
                }
                if (model.Parts.Count == 0) model = null;
            }
            if (model == null)
                Debug.LogWarning("DiyWeapons: no model " + set.Model + " (the code-built one is used)");
            return Cache[set.Model] = model;
        }

        /// <summary>
        /// DIY slot of each sub-mesh, from its material name. Unknown names fall to Detail.
        /// </summary>
        private static int[] SlotsOf(MeshRenderer r)
        {
            var mats = r != null ? r.sharedMaterials : new Material[0];
            var slots = new int[mats.Length];
            for (int i = 0; i < mats.Length; i++)
            {
                int s = WeaponArt.DiySlot(mats[i] != null ? mats[i].name : null);
                slots[i] = s >= 0 ? s : 14;
            }
            return slots;
        }

        /// <summary>
        /// Bakes the parts matching the given roles into one mesh in the weapon-root frame, for
        /// the first-person arms. <paramref name="origin"/> is subtracted in the same step.
        /// <paramref name="lod1"/> bakes the reduced meshes and their slots instead.
        /// </summary>
        public static Mesh Combine(Model model, string[] roles, Vector3 origin, string name, out int[] slots, bool lod1 = false)
        {
            slots = null;
            var v = new List<Vector3>();
            var n = new List<Vector3>();
            var u = new List<Vector2>();
            var c = new List<Color32>();
            var bySlot = new SortedDictionary<int, List<int>>();
            foreach (var part in model.Parts)
            {
                if (roles != null && Array.IndexOf(roles, part.Role) < 0) continue;
                var mesh = lod1 && part.Lod1 != null ? part.Lod1 : part.Mesh;
                var ms = lod1 && part.Lod1 != null ? part.Lod1Slots : part.Slots;
                if (!mesh.isReadable) { Debug.LogWarning("DiyWeapons: mesh not readable " + mesh.name); continue; }
                var m = Matrix4x4.Translate(-origin) * part.Matrix;
                int offset = v.Count;
                var mv = mesh.vertices; var mn = mesh.normals; var mu = mesh.uv; var mc = mesh.colors32;
                for (int i = 0; i < mv.Length; i++)
                {
                    v.Add(m.MultiplyPoint3x4(mv[i]));
                    n.Add(mn.Length == mv.Length ? m.MultiplyVector(mn[i]).normalized : Vector3.up);
                    u.Add(mu.Length == mv.Length ? mu[i] : Vector2.zero);
                    c.Add(mc.Length == mv.Length ? mc[i] : new Color32(255, 255, 255, 255));
                }
                for (int sm = 0; sm < mesh.subMeshCount; sm++)
                {
                    int slot = sm < ms.Length ? ms[sm] : 14;
                    if (!bySlot.TryGetValue(slot, out var list)) bySlot[slot] = list = new List<int>();
                    foreach (int idx in mesh.GetTriangles(sm)) list.Add(offset + idx);
                }
            }
            if (v.Count == 0) return null;
            var mesh2 = new Mesh { name = name };
            // Large models exceed 16-bit indices.
            if (v.Count > 65000) mesh2.indexFormat = IndexFormat.UInt32;
            mesh2.SetVertices(v);
            mesh2.SetNormals(n);
            mesh2.SetUVs(0, u);
            mesh2.SetColors(c);
            mesh2.subMeshCount = bySlot.Count;
            slots = new int[bySlot.Count];
            int at = 0;
            foreach (var kv in bySlot)
            {
                slots[at] = kv.Key;
                mesh2.SetTriangles(kv.Value, at, false);
                at++;
            }
            mesh2.RecalculateBounds();
            mesh2.RecalculateTangents();
            mesh2.UploadMeshData(false);
            return mesh2;
        }

        /// <summary>
        /// Recreates the part hierarchy under <paramref name="root"/>, parts grouped by role.
        /// The "Extra" group is placed at <paramref name="hinge"/>, and its parts subtract the
        /// hinge so they do not offset twice. Unless this is a viewmodel, each part with a LOD1
        /// mesh gets a twin and the set gets a two-level LODGroup.
        /// </summary>
        public static void Build(Model model, Transform root, Material[] mats, bool shadows, bool viewModel,
            Vector3 hinge, ICollection<string> skipRoles = null)
        {
            var groups = new Dictionary<string, Transform>();
            Transform Group(string role)
            {
                if (groups.TryGetValue(role, out var g)) return g;
                g = new GameObject(role).transform;
                g.SetParent(root, false);
                if (role == "Extra") g.localPosition = hinge;
                return groups[role] = g;
            }
            var lod0 = new List<Renderer>();
            var lod1 = new List<Renderer>();
            foreach (var part in model.Parts)
            {
                if (skipRoles != null && skipRoles.Contains(part.Role)) continue;
                var parent = Group(part.Role);
                var go = new GameObject(part.Name);
                go.transform.SetParent(parent, false);
                go.transform.localPosition = part.Pos - (part.Role == "Extra" ? hinge : Vector3.zero);
                go.transform.localRotation = part.Rot;
                go.transform.localScale = part.Scale;
                lod0.Add(Renderer(go, part.Mesh, part.Slots, mats, shadows));
                if (!viewModel && part.Lod1 != null)
                {
                    var twin = new GameObject(part.Name + "_LOD1");
                    twin.transform.SetParent(go.transform, false);
                    lod1.Add(Renderer(twin, part.Lod1, part.Lod1Slots, mats, false));
                }
            }
            if (!viewModel && lod1.Count > 0)
            {
                var lg = root.gameObject.AddComponent<LODGroup>();
                lg.fadeMode = LODFadeMode.None;
                lg.SetLODs(new[]
                {
                    new LOD(0.06f, lod0.ToArray()),
                    new LOD(0.004f, lod1.ToArray()),
                });
                lg.RecalculateBounds();
            }
        }

        private static MeshRenderer Renderer(GameObject go, Mesh mesh, int[] slots, Material[] mats, bool shadows)
        {
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            var sm = new Material[slots.Length];
            for (int i = 0; i < slots.Length; i++)
                sm[i] = mats[Mathf.Clamp(slots[i], 0, mats.Length - 1)];
            r.sharedMaterials = sm;
            r.shadowCastingMode = shadows ? ShadowCastingMode.On : ShadowCastingMode.Off;
            r.receiveShadows = shadows;
            r.lightProbeUsage = LightProbeUsage.Off;
            r.reflectionProbeUsage = ReflectionProbeUsage.BlendProbes;
            return r;
        }

        static Vector3 V(WeaponAnchors.Point p) { return new Vector3(p.X, p.Y, p.Z); }
        public static Vector3 ToVector(WeaponAnchors.Point p) { return V(p); }

        /// <summary>
        /// The quiver built under <paramref name="parent"/>, with an "ArrowDraw" child at the
        /// anchor set's arrow draw point.
        /// </summary>
        public static GameObject SpawnQuiver(Transform parent, Material template, bool hq, bool shadows)
        {
            var model = Quiver;
            if (model == null) return null;
            var go = new GameObject("Quiver");
            go.transform.SetParent(parent, false);
            Build(model, go.transform, WeaponArt.Materials(template, hq), shadows, false, Vector3.zero);
            var draw = new GameObject("ArrowDraw").transform;
            draw.SetParent(go.transform, false);
            draw.localPosition = V(model.Anchors.ArrowDraw);
            return go;
        }
    }
}
