using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace GaldaLix.Client
{
    /// <summary>
    /// The mounted turret: the real prefab from Resources when it is there, else a
    /// placeholder built from boxes. Both give a yaw / pitch rig with a muzzle and a lamp
    /// whose material switches with its state. `RestMesh()` combines the placeholder's three
    /// parts (`Part_Base`, `Part_Yaw`, `Part_Pitch`) in their rest pose into one mesh, so a
    /// turret at rest costs a single draw.
    /// </summary>
    public static class TurretModel
    {
        public sealed class Rig
        {
            public Transform Root;
            public Transform Yaw, Pitch, Muzzle;
            public Quaternion YawRest, PitchRest;
            public Vector3 PitchRestPos;
            public Renderer Lamp;
            public Material[] LampMats;
            public Vector3 YawAxis = Vector3.up, PitchAxis = Vector3.right;
            public int LampState = -1;

            /// <summary>The live recoil kick; it decays in `Apply`.</summary>
            public float Kick;
            /// <summary>True when the rig is the real prefab, not the placeholder.</summary>
            public bool Real;

            /// <summary>How far the pitch assembly recoils at full kick, metres.</summary>
            const float PitchKickMax = 0.035f;

            /// <summary>Turns the yaw and pitch parts and pushes the pitch back along the barrel by the kick.</summary>
            public void Apply(float localYaw, float pitch, float dt)
            {
                if (Yaw != null) Yaw.localRotation = Quaternion.AngleAxis(localYaw, YawAxis) * YawRest;
                if (Pitch != null)
                {
                    Pitch.localRotation = Quaternion.AngleAxis(pitch, PitchAxis) * PitchRest;
                    Kick = Mathf.Max(0f, Kick - dt * 14f);
                    Vector3 recoil = Vector3.zero;
                    if (Kick > 0f && Muzzle != null && Pitch.parent != null)
                    {
                        Vector3 barrel = Pitch.parent.InverseTransformDirection(Muzzle.position - Pitch.position);
                        if (barrel.sqrMagnitude > 1e-6f) recoil = -barrel.normalized * (PitchKickMax * Kick);
                    }
                    Pitch.localPosition = PitchRestPos + recoil;
                }
            }

            /// <summary>Switches the lamp to the material of a state.</summary>
            public void SetLamp(int state)
            {
                if (Lamp == null || LampMats == null || state == LampState) return;
                LampState = state;
                Lamp.sharedMaterial = LampMats[Mathf.Clamp(state, 0, LampMats.Length - 1)];
            }

            public Vector3 MuzzlePoint
            {
                get
                {
                    if (Muzzle != null) return Muzzle.position;
                    if (Pitch != null) return Pitch.position + Pitch.forward * 0.48f;
                    return Root.position + Vector3.up * 0.578f;
                }
            }

            public Vector3 Forward
            {
                get
                {
                    if (Muzzle != null && Pitch != null) return (Muzzle.position - Pitch.position).normalized;
                    if (Pitch != null) return Pitch.forward;
                    return Root.forward;
                }
            }
        }

        /// <summary>The turret prefab's path under Resources.</summary>
        public const string Resource = "RealWeapons/real_Turret";

        /// <summary>
        /// One material per lamp state, shared by every turret built here and cloned from
        /// the given material: dark, green, red and orange, the lit states emissive.
        /// </summary>
        static Material[] _lampMats;
        static Material[] LampMaterials(Material template)
        {
            if (_lampMats != null) return _lampMats;
            Color[] c = { new Color(0.08f, 0.08f, 0.08f), new Color(0.25f, 1f, 0.35f), new Color(1f, 0.15f, 0.1f), new Color(1f, 0.65f, 0.1f) };
            _lampMats = new Material[c.Length];
            for (int i = 0; i < c.Length; i++)
            {
                // The lamp's colour comes from _BaseColor alone, not from vertex colours.
                var m = new Material(template) { name = "Turret lamp " + i };
                if (m.HasProperty("_VertexColor")) m.SetFloat("_VertexColor", 0f);
                if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c[i]);
                if (m.HasProperty("_EmissionColor") && i > 0)
                {
                    m.EnableKeyword("_EMISSION");
                    m.SetColor("_EmissionColor", c[i] * 2.5f);
                }
                _lampMats[i] = m;
            }
            return _lampMats;
        }

        public static Rig Build(Transform parent, Material lit, bool hq, bool shadows = true)
        {
            // The shipped prefab first; the placeholder when it is missing or lacks its parts.
            GameObject prefab = Resources.Load<GameObject>(Resource);
            if (prefab != null)
            {
                Rig r = BuildReal(prefab, parent, lit, hq, shadows);
                if (r != null) return r;
            }
            return BuildPlaceholder(parent, lit, shadows);
        }
        /// <summary>Editor-safe destroy: `Destroy` in play, `DestroyImmediate` at edit time.</summary>
        static void Kill(UnityEngine.Object o)
        {
            if (Application.isPlaying) UnityEngine.Object.Destroy(o);
            else UnityEngine.Object.DestroyImmediate(o);
        }

        /// <summary>
        /// Instantiate the real turret. Returns null (with the instance destroyed) when the
        /// hierarchy is not there, so the placeholder takes over.
        /// </summary>
        static Rig BuildReal(GameObject prefab, Transform parent, Material lit, bool hq, bool shadows)
        {
            GameObject go = UnityEngine.Object.Instantiate(prefab, parent, false);
            go.name = "Turret model";
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;

            // The parts by name; the first of each name wins.
            var byName = new Dictionary<string, Transform>();
            foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
                if (!byName.ContainsKey(t.name)) byName[t.name] = t;
            Transform yaw, pitch, muzzle;
            byName.TryGetValue("Part_Yaw", out yaw);
            byName.TryGetValue("Part_Pitch", out pitch);
            byName.TryGetValue("Part_Muzzle", out muzzle);
            if (yaw == null || pitch == null)
            {
                Debug.LogWarning("TurretModel: " + Resource + " has no Part_Yaw / Part_Pitch (the placeholder is used)");
                // Drop the instance; the placeholder builds its own turret on `parent`.
                Kill(go);
                return null;
            }

            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                var mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++) mats[i] = MaterialFor(mats[i], lit, hq);
                r.sharedMaterials = mats;
                r.shadowCastingMode = shadows ? ShadowCastingMode.On : ShadowCastingMode.Off;
                r.receiveShadows = shadows;
                r.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            }
            // The visual copy keeps no colliders of its own.
            foreach (Collider c in go.GetComponentsInChildren<Collider>(true)) Kill(c);

            Transform modelRoot = go.transform;
            var rig = new Rig { Root = modelRoot, Yaw = yaw, Pitch = pitch, Muzzle = muzzle, Real = true };
            rig.YawRest = yaw.localRotation;
            rig.PitchRest = pitch.localRotation;
            rig.PitchRestPos = pitch.localPosition;
            // Spin axes are measured on the model's own frame, not hard-coded.
            rig.YawAxis = yaw.parent.InverseTransformDirection(modelRoot.up).normalized;
            rig.PitchAxis = pitch.parent.InverseTransformDirection(modelRoot.right).normalized;

            // Without a `Part_Muzzle`, a marker 0.48 m ahead of the pitch pivot stands in.
            if (muzzle == null)
            {
                var mt = new GameObject("Part_Muzzle").transform;
                mt.SetParent(pitch, false);
                mt.position = pitch.position + modelRoot.forward * 0.48f;
                rig.Muzzle = mt;
            }

            // The lamp: a small box on the pitch pivot, upright in the model's frame, its
            // scale undoing the pivot's.
            GameObject lamp = Part(pitch, "Lamp", LampMesh(), LampMaterials(lit)[0], false);
            lamp.transform.position = pitch.position + modelRoot.up * 0.11f - modelRoot.forward * 0.12f;
            lamp.transform.rotation = modelRoot.rotation;
            Vector3 ps = pitch.lossyScale;
            lamp.transform.localScale = new Vector3(
                1f / Mathf.Max(1e-4f, Mathf.Abs(ps.x)),
                1f / Mathf.Max(1e-4f, Mathf.Abs(ps.y)),
                1f / Mathf.Max(1e-4f, Mathf.Abs(ps.z)));
            rig.Lamp = lamp.GetComponent<Renderer>();
            rig.LampMats = LampMaterials(lit);
            return rig;
        }

        /// <summary>Per prefab material: the turret's own textured steel, a weapon-art slot
        /// material, else the imported one (or the template when there is none).</summary>
        static Material MaterialFor(Material imported, Material template, bool hq)
        {
            string n = imported != null ? imported.name : "";
            if (n.StartsWith("real_Turret"))
            {
                if (RealMats.TryGetValue("real_Turret", out Material shared)) return shared;
                // One material for every real turret, built once from its textures.
                Texture2D tex = Resources.Load<Texture2D>("RealWeapons/Tex/real_Turret_albedo");
                if (tex == null) return imported;
                var m = new Material(template) { name = "real_Turret", enableInstancing = true };
                Texture2D nrm = Resources.Load<Texture2D>("RealWeapons/Tex/real_Turret_normal");
                Texture2D mask = Resources.Load<Texture2D>("RealWeapons/Tex/real_Turret_mask");
                m.SetColor("_BaseColor", Color.white);
                if (m.HasProperty("_VertexColor")) m.SetFloat("_VertexColor", 1f);
                m.SetTexture("_BaseMap", tex);
                m.SetFloat("_Metallic", mask != null ? 1f : 0.3f);
                m.SetFloat("_Smoothness", mask != null ? 1f : 0.4f);
                if (m.HasProperty("_MaskMap")) m.SetTexture("_MaskMap", mask != null ? (Texture)mask : Texture2D.whiteTexture);
                if (nrm != null && m.HasProperty("_BumpMap"))
                {
                    m.SetTexture("_BumpMap", nrm);
                    m.SetFloat("_BumpScale", 1f);
                }
                return RealMats["real_Turret"] = m;
            }
            int diy = WeaponArt.DiySlot(n);
            if (diy >= 0)
            {
                Material[] set = WeaponArt.Materials(template, hq);
                if (diy < set.Length && set[diy] != null) return set[diy];
            }
            return imported != null ? imported : template;
        }

        /// <summary>
        /// The placeholder's base, head and gun combined into one mesh in the rest pose,
        /// each at the position the rig gives it (head at y 0.84, gun at y 0.578).
        /// </summary>
        public static Mesh RestMesh()
        {
            if (_rest != null) return _rest;
            PlaceholderMeshes();
            var combine = new CombineInstance[]
            {
                new CombineInstance { mesh = _base, transform = Matrix4x4.identity },
                new CombineInstance { mesh = _head, transform = Matrix4x4.Translate(new Vector3(0f, YawY, 0f)) },
                new CombineInstance { mesh = _gun, transform = Matrix4x4.Translate(new Vector3(0f, 0.578f, 0f)) },
            };
            _rest = new Mesh { name = "Turret (rest)" };
            _rest.CombineMeshes(combine, true, true);
            _rest.RecalculateBounds();
            return _rest;
        }

        /// <summary>Builds the placeholder's three part meshes, once.</summary>
        static void PlaceholderMeshes()
        {
            float pitchRestY = -0.262f;
            if (_base != null) return;
            {
                {
                    // Part_Base: the sleeve and three splayed legs with feet.
                    var b = new MeshBuilder();
                    Vector3 yaw = new Vector3(0f, 0.8f, 0f);
                    b.Cylinder(new Vector3(0f, 0.74f, 0f), 0.10f, 0.09f, 0.10f, 10, Gun);
                    b.Beam(yaw, new Vector3(0f, 0.02f, 0.40f), 0.05f, 0.05f, Olive);
                    b.Beam(yaw, new Vector3(-0.36f, 0.02f, -0.26f), 0.05f, 0.05f, Olive);
                    b.Beam(yaw, new Vector3(0.36f, 0.02f, -0.26f), 0.05f, 0.05f, Olive);
                    foreach (Vector3 leg in new[] { new Vector3(0f, 0f, 0.40f), new Vector3(-0.36f, 0f, -0.26f), new Vector3(0.36f, 0f, -0.26f) })
                        b.Box(leg + new Vector3(0f, 0.02f, 0f), new Vector3(0.10f, 0.04f, 0.10f), Dark);
                    _base = b.ToMesh("Turret base");
                }
                {
                    // Part_Yaw: the pedestal head and the two pitch arms.
                    var b = new MeshBuilder();
                    b.Cylinder(Vector3.zero, 0.08f, 0.08f, 0.05f, 10, Steel);
                    b.Box(new Vector3(-0.10f, pitchRestY * 0.5f + 0.03f, 0f), new Vector3(0.03f, pitchRestY + 0.06f, 0.14f), Gun);
                    b.Box(new Vector3(0.10f, pitchRestY * 0.5f + 0.03f, 0f), new Vector3(0.03f, pitchRestY + 0.06f, 0.14f), Gun);
                    _head = b.ToMesh("Turret head");
                }
                {
                    // Part_Pitch: receiver, barrel, muzzle, shield, magazine and grips.
                    var b = new MeshBuilder();
                    b.Box(new Vector3(0f, 0f, -0.02f), new Vector3(0.15f, 0.17f, 0.50f), Gun);
                    b.Beam(new Vector3(0f, 0.01f, 0.22f), new Vector3(0f, 0.01f, 0.86f), 0.12f, 0.12f, Steel);
                    b.Beam(new Vector3(0f, 0.01f, 0.86f), new Vector3(0f, 0.01f, 0.48f), 0.035f, 0.035f, Dark);
                    b.Box(new Vector3(0f, 0.03f, 0.26f), new Vector3(0.52f, 0.42f, 0.02f), Olive);
                    b.Box(new Vector3(0.13f, -0.05f, -0.02f), new Vector3(0.10f, 0.15f, 0.20f), Olive);
                    b.Beam(new Vector3(-0.05f, 0f, -0.27f), new Vector3(-0.05f, 0f, -0.38f), 0.03f, 0.03f, Wood);
                    b.Beam(new Vector3(0.05f, 0f, -0.27f), new Vector3(0.05f, 0f, -0.38f), 0.03f, 0.03f, Wood);
                    _gun = b.ToMesh("Turret gun");
                }
            }
        }

        /// <summary>The placeholder turret: base, yaw head, pitch gun, muzzle marker and lamp.</summary>
        static Rig BuildPlaceholder(Transform parent, Material lit, bool shadows)
        {
            float pitchRestY = -0.262f;
            PlaceholderMeshes();
            var root = new GameObject("Turret model").transform;
            root.SetParent(parent, false);
            Part(root, "Part_Base", _base, lit, shadows);
            Transform yaw = Part(root, "Part_Yaw", _head, lit, shadows).transform;
            yaw.localPosition = new Vector3(0f, YawY, 0f);
            Transform pitch = Part(yaw, "Part_Pitch", _gun, lit, shadows).transform;
            pitch.localPosition = new Vector3(0f, pitchRestY, 0f);
            Transform muzzle = Part(pitch, "Part_Muzzle", null, lit, false).transform;
            muzzle.localPosition = new Vector3(0f, 0.01f, 0.48f);
            GameObject lamp = Part(pitch, "Lamp", LampMesh(), LampMaterials(lit)[0], false);
            lamp.transform.localPosition = new Vector3(0f, 0.1f, -0.12f);
            return new Rig
            {
                Root = root,
                Yaw = yaw,
                Pitch = pitch,
                Muzzle = muzzle,
                YawRest = Quaternion.identity,
                PitchRest = Quaternion.identity,
                PitchRestPos = pitch.localPosition,
                Lamp = lamp.GetComponent<Renderer>(),
                LampMats = LampMaterials(lit),
            };
        }

        /// <summary>The lamp: a small steel box.</summary>
        static Mesh LampMesh()
        {
            if (_lampMesh != null) return _lampMesh;
            var b = new MeshBuilder();
            b.Box(Vector3.zero, new Vector3(0.035f, 0.025f, 0.035f), Steel);
            return _lampMesh = b.ToMesh("Turret lamp");
        }

        /// <summary>A named child, with a mesh and renderer when a mesh is given.</summary>
        static GameObject Part(Transform parent, string name, Mesh mesh, Material mat, bool shadows)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            if (mesh == null) return go;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = shadows ? ShadowCastingMode.On : ShadowCastingMode.Off;
            r.receiveShadows = shadows;
            r.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            return go;
        }

        static readonly Dictionary<string, Material> RealMats = new Dictionary<string, Material>();
        static Mesh _base, _head, _gun;
        static Mesh _lampMesh;
        static Mesh _rest;

        /// <summary>Height of the yaw pivot above the base.</summary>
        const float YawY = 0.84f;

        static readonly Color32 Gun = new Color32(52, 56, 50, 255);
        static readonly Color32 Olive = new Color32(78, 84, 56, 255);
        static readonly Color32 Steel = new Color32(96, 98, 102, 255);
        static readonly Color32 Wood = new Color32(110, 80, 52, 255);
        static readonly Color32 Dark = new Color32(30, 30, 32, 255);
    }
}
