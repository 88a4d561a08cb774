// Stand-in for the Unity engine (UnityEngine): renderer components; they keep their settings, bounds and
// visibility are computed for real, nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum SkinQuality
    {
        Auto = 0,
        Bone2 = 2
    }

    public enum LODFadeMode
    {
        None = 0,
        CrossFade = 1
    }

    public enum TextAlignment
    {
        Left = 0,
        Center = 1
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        Material[] _materials = new Material[0];
        MaterialPropertyBlock _block;

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public bool allowOcclusionWhenDynamic { get; set; } = true;

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set
            {
                // A fresh array: copies made by Instantiate may still share the old one.
                var m = _materials.Length == 0 ? new Material[1] : (Material[])_materials.Clone();
                m[0] = value;
                _materials = m;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set => _materials = value != null ? (Material[])value.Clone() : new Material[0];
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null || properties.IsEmptyInternal) { _block = null; return; }
            _block = new MaterialPropertyBlock();
            _block.CopyFrom(properties);
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) throw new ArgumentNullException(nameof(properties));
            properties.Clear();
            if (_block != null) properties.CopyFrom(_block);
        }

        public Bounds bounds => WorldBounds();

        internal virtual Bounds WorldBounds() => new Bounds(transform.position, Vector3.zero);

        // True when some active camera would draw this renderer now: enabled, on a layer the camera sees,
        // the current level of its LODGroup, and inside the camera's frustum.
        public bool isVisible
        {
            get
            {
                // Unity's isVisible reports whether the renderer was rendered in the last frame by
                // any camera, counting the editor's scene view and shadow passes. This stub
                // instead tests the frustum at the moment of the call, with no shadows and no
                // occlusion culling.
                if (!enabled || forceRenderingOff || !gameObject.activeInHierarchy) return false;
                Bounds b = WorldBounds();
                LODGroup group = GetComponentInParent<LODGroup>();
                foreach (Camera cam in Camera.AllLive())
                {
                    if (!cam.isActiveAndEnabled) continue;
                    if ((cam.cullingMask & (1 << gameObject.layer)) == 0) continue;
                    if (group != null && !group.Shows(this, cam)) continue;
                    if (cam.SeesBounds(b)) return true;
                }
                return false;
            }
        }

        internal static Bounds TransformBounds(Bounds local, Matrix4x4 m)
        {
            Vector3 c = m.MultiplyPoint3x4(local.center);
            Vector3 e = local.extents;
            // Extents of the transformed box: the absolute matrix applied to the extents.
            Vector3 we = new Vector3(
                Math.Abs(m.m00) * e.x + Math.Abs(m.m01) * e.y + Math.Abs(m.m02) * e.z,
                Math.Abs(m.m10) * e.x + Math.Abs(m.m11) * e.y + Math.Abs(m.m12) * e.z,
                Math.Abs(m.m20) * e.x + Math.Abs(m.m21) * e.y + Math.Abs(m.m22) * e.z);
            return new Bounds(c, we * 2f);
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds WorldBounds()
        {
            MeshFilter f = GetComponent<MeshFilter>();
            if (f == null || f.sharedMesh == null) return new Bounds(transform.position, Vector3.zero);
            return TransformBounds(f.sharedMesh.bounds, transform.localToWorldMatrix);
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        Mesh _mesh;
        Bounds _localBounds;
        bool _hasLocalBounds;
        float[] _blendWeights = new float[0];

        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public SkinQuality quality { get; set; } = SkinQuality.Auto;
        public bool updateWhenOffscreen { get; set; }
        public bool forceMatrixRecalculationPerRender { get; set; }

        public Mesh sharedMesh
        {
            get => _mesh;
            set
            {
                _mesh = value;
                if (value != null && !_hasLocalBounds) _localBounds = value.bounds;
            }
        }

        public Bounds localBounds
        {
            get => _hasLocalBounds || _mesh == null ? _localBounds : _mesh.bounds;
            set { _localBounds = value; _hasLocalBounds = true; }
        }

        /// <summary>
        /// The weights are only stored: Skin never reads them, so BakeMesh and the posed bounds
        /// here ignore blend shapes. Unity applies blend shape weights when it skins and bakes a
        /// mesh.
        /// </summary>
        public void SetBlendShapeWeight(int index, float value)
        {
            if (index < 0) return;
            var w = new float[Math.Max(_blendWeights.Length, index + 1)];
            Array.Copy(_blendWeights, w, _blendWeights.Length);
            w[index] = value;
            _blendWeights = w;
        }

        internal override Bounds WorldBounds()
        {
            if (_mesh == null) return new Bounds(transform.position, Vector3.zero);
            if (updateWhenOffscreen)
            {
                // Bounds of the posed shape, as the engine computes them every frame in this mode.
                Skin(out Vector3[] world, out _, out _);
                if (world.Length == 0) return new Bounds(transform.position, Vector3.zero);
                Vector3 min = world[0], max = world[0];
                for (int i = 1; i < world.Length; i++) { min = Vector3.Min(min, world[i]); max = Vector3.Max(max, world[i]); }
                return new Bounds((min + max) * 0.5f, max - min);
            }
            Transform root = rootBone != null ? rootBone : transform;
            return TransformBounds(localBounds, root.localToWorldMatrix);
        }

        public void BakeMesh(Mesh mesh, bool useScale = false)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            if (_mesh == null) { mesh.Clear(); return; }
            Skin(out Vector3[] v, out Vector3[] n, out Vector4[] t);
            // The baked shape is relative to this renderer: position and rotation, and scale too when asked.
            Matrix4x4 toLocal = useScale
                ? transform.worldToLocalMatrix
                : Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
            for (int i = 0; i < v.Length; i++)
            {
                v[i] = toLocal.MultiplyPoint3x4(v[i]);
                if (i < n.Length) n[i] = toLocal.MultiplyVector(n[i]).normalized;
                if (i < t.Length)
                {
                    Vector3 d = toLocal.MultiplyVector(new Vector3(t[i].x, t[i].y, t[i].z)).normalized;
                    t[i] = new Vector4(d.x, d.y, d.z, t[i].w);
                }
            }
            mesh.SetBaked(v, n, t, _mesh);
        }

        // World-space positions, normals and tangents of the mesh posed by the bones: each vertex is the
        // weighted sum of (bone to world * bind pose) applied to it; vertices without weights follow this renderer.
        void Skin(out Vector3[] pos, out Vector3[] nrm, out Vector4[] tan)
        {
            Vector3[] sv = _mesh.VerticesRaw, sn = _mesh.NormalsRaw;
            Vector4[] st = _mesh.TangentsRaw;
            byte[] counts = _mesh.BonesPerVertexRaw;
            BoneWeight1[] weights = _mesh.BoneWeightsRaw;
            Matrix4x4[] binds = _mesh.bindposes;
            Matrix4x4 self = transform.localToWorldMatrix;
            Transform[] bs = bones ?? new Transform[0];
            var skin = new Matrix4x4[bs.Length];
            for (int i = 0; i < bs.Length; i++)
                skin[i] = bs[i] != null && i < binds.Length ? bs[i].localToWorldMatrix * binds[i] : self;

            pos = new Vector3[sv.Length];
            nrm = new Vector3[sn.Length];
            tan = new Vector4[st.Length];
            int o = 0;
            for (int v = 0; v < sv.Length; v++)
            {
                int cnt = v < counts.Length ? counts[v] : 0;
                Vector3 p = Vector3.zero, nn = Vector3.zero, tt = Vector3.zero;
                float total = 0f;
                Vector3 n0 = v < sn.Length ? sn[v] : Vector3.zero;
                Vector3 t0 = v < st.Length ? new Vector3(st[v].x, st[v].y, st[v].z) : Vector3.zero;
                for (int k = 0; k < cnt; k++)
                {
                    BoneWeight1 w = weights[o + k];
                    if (w.weight <= 0f) continue;
                    Matrix4x4 m = w.boneIndex >= 0 && w.boneIndex < skin.Length ? skin[w.boneIndex] : self;
                    p = p + m.MultiplyPoint3x4(sv[v]) * w.weight;
                    nn = nn + m.MultiplyVector(n0) * w.weight;
                    tt = tt + m.MultiplyVector(t0) * w.weight;
                    total += w.weight;
                }
                o += cnt;
                if (total <= 0f)
                {
                    p = self.MultiplyPoint3x4(sv[v]);
                    nn = self.MultiplyVector(n0);
                    tt = self.MultiplyVector(t0);
                }
                else if (Math.Abs(total - 1f) > 1e-6f)
                {
                    p = p * (1f / total);
                }
                pos[v] = p;
                if (v < nrm.Length) nrm[v] = nn.normalized;
                if (v < tan.Length) { Vector3 d = tt.normalized; tan[v] = new Vector4(d.x, d.y, d.z, st[v].w); }
            }
        }
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;

        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
        }
    }

    public class LODGroup : Component
    {
        // Kept as plain arrays so that Instantiate maps the renderers to those of the copy.
        float[] _heights = new float[0];
        Renderer[][] _renderers = new Renderer[0][];
        int _forced = -1;
        Vector3 _localReference;
        float _size = 1f;

        public bool enabled { get; set; } = true;
        public LODFadeMode fadeMode { get; set; } = LODFadeMode.None;
        public bool animateCrossFading { get; set; }
        public int lodCount => _heights.Length;

        public LOD[] GetLODs()
        {
            var r = new LOD[_heights.Length];
            for (int i = 0; i < r.Length; i++)
                r[i] = new LOD(_heights[i], (Renderer[])_renderers[i].Clone());
            return r;
        }

        public void SetLODs(LOD[] lods)
        {
            if (lods == null) throw new ArgumentNullException(nameof(lods));
            _heights = new float[lods.Length];
            _renderers = new Renderer[lods.Length][];
            for (int i = 0; i < lods.Length; i++)
            {
                _heights[i] = lods[i].screenRelativeTransitionHeight;
                _renderers[i] = lods[i].renderers != null ? (Renderer[])lods[i].renderers.Clone() : new Renderer[0];
            }
        }

        public void ForceLOD(int index) => _forced = index;

        // Local reference point and size from the renderers of every level, as the engine's RecalculateBounds does.
        public void RecalculateBounds()
        {
            bool any = false;
            Bounds all = new Bounds(transform.position, Vector3.zero);
            foreach (var level in _renderers)
                foreach (var r in level)
                {
                    if (r == null) continue;
                    if (!any) { all = r.bounds; any = true; } else all.Encapsulate(r.bounds);
                }
            if (!any) { _localReference = Vector3.zero; _size = 1f; return; }
            _localReference = transform.InverseTransformPoint(all.center);
            Vector3 s = all.size, ls = transform.lossyScale;
            float scale = Math.Max(Math.Abs(ls.x), Math.Max(Math.Abs(ls.y), Math.Abs(ls.z)));
            _size = Math.Max(s.x, Math.Max(s.y, s.z)) / (scale > 0f ? scale : 1f);
        }

        // The level this group shows to a camera: the forced one, else the first whose transition height the
        // group's screen height still exceeds; -1 when it is culled.
        internal int CurrentLod(Camera cam)
        {
            if (_forced >= 0) return _forced < _heights.Length ? _forced : -1;
            if (_heights.Length == 0) return -1;
            Vector3 ls = transform.lossyScale;
            float scale = Math.Max(Math.Abs(ls.x), Math.Max(Math.Abs(ls.y), Math.Abs(ls.z)));
            Vector3 center = transform.TransformPoint(_localReference);
            float dist = Vector3.Distance(cam.transform.position, center);
            float halfTan = (float)Math.Tan(cam.fieldOfView * 0.5f * Math.PI / 180.0);
            float height = dist <= 1e-6f ? float.MaxValue : _size * scale / (2f * dist * halfTan) * QualitySettings.lodBias;
            for (int i = 0; i < _heights.Length; i++)
                if (height >= _heights[i]) return i;
            return -1;
        }

        internal bool Shows(Renderer r, Camera cam)
        {
            if (!enabled) return true;
            bool member = false;
            for (int i = 0; i < _renderers.Length; i++)
                if (Array.IndexOf(_renderers[i], r) >= 0) { member = true; break; }
            if (!member) return true;
            int cur = CurrentLod(cam);
            return cur >= 0 && Array.IndexOf(_renderers[cur], r) >= 0;
        }
    }

    public class Font : Object
    {
        Material _material;

        public Material material
        {
            get
            {
                if (_material == null) _material = new Material(Shader.Find("GUI/Text Shader")) { name = "Font Material" };
                return _material;
            }
            set => _material = value;
        }
    }

    public sealed class TextMesh : Component
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; } = FontStyle.Normal;
        public float characterSize { get; set; } = 1f;
        public TextAnchor anchor { get; set; } = TextAnchor.UpperLeft;
        public TextAlignment alignment { get; set; } = TextAlignment.Left;
        public Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
    }
}
