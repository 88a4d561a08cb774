using System.Collections.Generic;
using GaldaLix.Shared;
using UnityEngine;
using UnityEngine.Rendering;

namespace GaldaLix.Client {
    /// <summary>
    /// Marks on the resource nodes: a weak spot drawn as a camera-facing star with a twinkle,
    /// scars where hits land (stone scuffs tinted for metal and sulfur, bark gouges on trees)
    /// and small cracks.
    ///
    /// Everything is made in code: textures drawn from an integer hash, one shared quad mesh,
    /// instanced materials from <c>Resources/CinderMarker</c> and <c>CinderGlint</c>, driven
    /// by a <see cref="MaterialPropertyBlock"/>.
    /// </summary>
    public sealed class NodeMarks : MonoBehaviour {
        /// <summary>
        /// The weak-spot slot array holds twice this many entries, and each entry owns a star quad
        /// and a twinkle quad.
        /// </summary>
        public const int MaxSpots = 4;

        /// <summary>
        /// This one property ID is used both for the base colour of each material and for the
        /// per-renderer alpha set through the shared property block.
        /// </summary>
        static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");

        /// <summary>
        /// Per-node cap: once a node has this many scars, its oldest one is released before a new
        /// one is placed.
        /// </summary>
        const int ScarsPerNode = 6;
        /// <summary>
        /// Scar quads are shared by all nodes, so six full nodes use 36 of the 48, and further hits
        /// steal the oldest quad anywhere.
        /// </summary>
        const int ScarPool = 48;
        /// <summary>
        /// Crack quads are used as a ring, so the 25th crack reuses the slot of the first whatever
        /// node it was on.
        /// </summary>
        const int CrackPool = 24;
        /// <summary>
        /// World-space radius around a shown weak spot where scars are refused or removed; the star
        /// texture also uses it as the peak alpha of its clear disc.
        /// </summary>
        const float SpotClear = 0.32f;

        /// <summary>
        /// A pooled renderer: Node of -1 marks it as free, and Born records when it was last
        /// placed, which Scar uses to pick the oldest quad to steal.
        /// </summary>
        sealed class Quad {
            public Transform T;
            public MeshRenderer R;
            public int Node = -1;
            public float Born;
        }

        /// <summary>
        /// Items holds the node's scars oldest first, in slots 0 to Count-1; appending and the
        /// shifting in Release keep that order.
        /// </summary>
        sealed class ScarSet {
            public readonly Quad[] Items = new Quad[ScarsPerNode];
            public int Count;
        }

        /// <summary>
        /// A weak-spot slot: Used marks it as claimed during the current BeginSpots/EndSpots pass,
        /// and Shown is the time its pop-in started.
        /// </summary>
        sealed class Spot {
            public int Node = -1;
            public int Seq = -1;
            public float Shown;
            public bool Used;
            public Vector3 World;  // where it was last placed: used to keep scars off a weak spot
            public Quad Q;
            public Quad Spark;
        }

        Camera _cam;
        /// <summary>
        /// Mesh, materials and textures made in code are listed here so that OnDestroy can destroy
        /// them; the quad GameObjects are not in this list.
        /// </summary>
        readonly List<Object> _owned = new List<Object>();
        Transform _pool;
        Mesh _quad;
        Material _star, _twinkle, _gouge, _scuff, _scuffMetal, _scuffSulfur, _crack;
        readonly Spot[] _spots = new Spot[MaxSpots * 2];
        readonly Quad[] _scars = new Quad[ScarPool];
        readonly Quad[] _cracks = new Quad[CrackPool];
        readonly Dictionary<int, ScarSet> _byNode = new Dictionary<int, ScarSet>();
        /// <summary>
        /// Index of the next crack quad to reuse; it wraps back to zero after the last one.
        /// </summary>
        int _crackCursor;
        /// <summary>
        /// One block is reused for every renderer, so each colour is set immediately before the
        /// SetPropertyBlock call it belongs to.
        /// </summary>
        MaterialPropertyBlock _mpb;

        const int TexSize = 64;

        /// <summary>
        /// Must run before any other public method, because it builds the shared mesh, all
        /// materials and all 88 quads (8 stars, 8 twinkles, 48 scars, 24 cracks) up front.
        /// </summary>
        public void Init(Camera cam) {
            _cam = cam;
            _mpb = new MaterialPropertyBlock();
            _pool = new GameObject("Node marks").transform;
            _pool.SetParent(transform, false);

            _quad = Own(MakeQuad());
            var marker = Resources.Load<Shader>("CinderMarker");
            var glint = Resources.Load<Shader>("CinderGlint");
            _star = MakeGlint(glint, marker, StarTexture(false));
            _twinkle = MakeGlint(glint, marker, StarTexture(true));
            _gouge = MakeMaterial(marker, ScarTexture(true), 0.18f, 0f, Color.white);
            // The three stone scuff materials share one texture and differ only in their base
            // colour tint.
            var scuff = ScarTexture(false);
            _scuff = MakeMaterial(marker, scuff, 0.035f, 0f, Color.white);
            // dust keeps some of its own colour instead of going grey
            _scuffMetal = MakeMaterial(marker, scuff, 0.035f, 0f, new Color(0.85f, 0.75f, 0.68f));
            _scuffSulfur = MakeMaterial(marker, scuff, 0.035f, 0f, new Color(1f, 0.92f, 0.55f));
            _crack = MakeMaterial(marker, CrackTexture(), 0.035f, 0f, Color.white);

            for (int i = 0; i < _spots.Length; i++)
                _spots[i] = new Spot { Q = NewQuad("Weak spot star", _star), Spark = NewQuad("Weak spot twinkle", _twinkle) };
            // Every scar quad starts with the gouge material; Scar picks the right material for
            // the node kind each time a quad is placed.
            for (int i = 0; i < _scars.Length; i++)
                _scars[i] = NewQuad("Scar", _gouge);
            for (int i = 0; i < _cracks.Length; i++)
                _cracks[i] = NewQuad("Crack", _crack);
        }

        /// <summary>
        /// The null check skips assets that have already been destroyed, since destroyed Unity
        /// objects compare equal to null.
        /// </summary>
        void OnDestroy() {
            foreach (var o in _owned)
                if (o != null) Destroy(o);
            _owned.Clear();
        }

        /// <summary>
        /// Registers an asset for destruction in OnDestroy and returns it, so creation and
        /// registration fit in one expression.
        /// </summary>
        T Own<T>(T o) where T : Object { _owned.Add(o); return o; }

        /// <summary>Instanced: one shared mesh and one MaterialPropertyBlock per renderer,
        /// never a per-mark material copy.</summary>
        Material MakeMaterial(Shader shader, Texture2D tex, float bias, float emissive, Color color) {
            // If the marker shader failed to load, the URP Unlit shader is used instead, with the
            // same texture and property settings.
            var m = Own(shader != null ? new Material(shader) : new Material(Shader.Find("Universal Render Pipeline/Unlit")));
            m.SetTexture("_BaseMap", tex);
            m.SetColor(BaseColorId, color);
            m.SetFloat("_Bias", bias);
            m.SetFloat("_Emissive", emissive);
            // A higher render queue draws later, so these marks draw at 3010 and the glint
            // material at 3020 draws after them.
            m.renderQueue = 3010;
            m.enableInstancing = true;
            return m;
        }

        /// <summary>Material from the CinderGlint shader. <paramref name="fallback"/> gives the
        /// plain marker material with the same texture, used where that shader is missing or
        /// unsupported.</summary>
        Material MakeGlint(Shader glint, Shader fallback, Texture2D tex) {
            // When the fallback applies, the star becomes a plain marker material with emissive
            // set to 1, so it still stands out.
            if (glint == null || !glint.isSupported)
                return MakeMaterial(fallback, tex, 0.3f, 1f, Color.white);
            var m = Own(new Material(glint));
            m.SetTexture("_BaseMap", tex);
            m.SetColor(BaseColorId, Color.white);
            m.SetFloat("_Bias", 2.2f);
            m.SetFloat("_BiasShare", 0.8f);
            m.renderQueue = 3020;
            m.enableInstancing = true;
            return m;
        }

        /// <summary>
        /// All quads share the single code-built mesh and cast and receive no shadows; each starts
        /// inactive and free, with Node -1 by default.
        /// </summary>
        Quad NewQuad(string name, Material mat) {
            var go = new GameObject(name);
            go.transform.SetParent(_pool, false);
            go.AddComponent<MeshFilter>().sharedMesh = _quad;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            go.SetActive(false);
            return new Quad { T = go.transform, R = r };
        }

        // ---- weak spot ---------------------------------------------------------

        public void BeginSpots() {
            // Opens a pass: call BeginSpots, then ShowSpot once for each spot to show, then
            // EndSpots, which hides any slot that no ShowSpot call claimed in this pass.
            for (int i = 0; i < _spots.Length; i++) _spots[i].Used = false;
        }

        /// <summary>
        /// A slot is chosen in three steps: the unclaimed slot already showing this node, so its
        /// pop-in timing carries on; then a free slot; then any unclaimed slot. Once all eight are
        /// claimed, further calls in the pass do nothing.
        /// </summary>
        public void ShowSpot(int node, int seq, NodeKind kind, Transform root, Vector3 local, Vector3 localNormal) {
            Spot s = null;
            for (int i = 0; i < _spots.Length && s == null; i++)
                if (!_spots[i].Used && _spots[i].Node == node) s = _spots[i];
            for (int i = 0; i < _spots.Length && s == null; i++)
                if (!_spots[i].Used && _spots[i].Node < 0) s = _spots[i];
            for (int i = 0; i < _spots.Length && s == null; i++)
                if (!_spots[i].Used) s = _spots[i];
            if (s == null) return;
            s.Used = true;

            float t = Time.time;
            Vector3 world = root.TransformPoint(local);
            Vector3 normal = root.TransformDirection(localNormal);
            // A zero-length normal falls back to forward so the dot product and offsets below stay
            // defined.
            normal = normal.sqrMagnitude > 1e-8f ? normal.normalized : Vector3.forward;

            // a new node or a new spot position: restart the fade-in and clear scars under it
            if (s.Node != node || s.Seq != seq) {
                // A change of Seq on the same node counts as a new spot, so the pop-in restarts at
                // the new place and scars within SpotClear of it are removed.
                s.Node = node; s.Seq = seq; s.Shown = t;
                ClearScarsNear(node, world);
            }
            s.World = world;

            // Without a camera the view direction becomes the normal itself, so the dot product is
            // 1 and the spot shows at full strength.
            var cam = _cam != null ? _cam.transform : null;
            var to = cam != null ? cam.position - world : normal;
            float dist = to.magnitude;
            to = dist > 1e-4f ? to / dist : normal;

            // fades out as the surface turns away from the camera
            float side = Smooth(-0.10f, 0.30f, Vector3.Dot(normal, to));
            var qRoot = s.Q.T;
            var sRoot = s.Spark.T;
            // A hidden spot keeps its slot claimed and its Shown time, so turning back towards the
            // camera does not replay the pop-in.
            if (side <= 0.002f) {
                if (qRoot.gameObject.activeSelf) qRoot.gameObject.SetActive(false);
                if (sRoot.gameObject.activeSelf) sRoot.gameObject.SetActive(false);
                return;
            }
            if (!qRoot.gameObject.activeSelf) qRoot.gameObject.SetActive(true);
            if (!sRoot.gameObject.activeSelf) sRoot.gameObject.SetActive(true);

            // pops in over 0.3 s
            float age = t - s.Shown;
            float seen = Ease.OutBack(Mathf.Clamp01(age / 0.3f));
            // arriving: a short flash as it comes in
            float flash = 1f - Mathf.Clamp01(age / 0.6f);
            // The phase is offset per node and per sequence, so several spots do not breathe and
            // twinkle in step.
            float phase = node * 0.37f + seq * 1.7f;
            // a slow breath on the disc and a sharp twinkle
            float breathe = 0.5f + 0.5f * Mathf.Sin(t * 3f + phase);
            // Raising |sin| to the 8th power keeps the value near 0 most of the time, with short
            // peaks at 1.
            float twinkle = Mathf.Pow(Mathf.Abs(Mathf.Sin(t * 2.85f + phase * 2f)), 8f);
            // grows with distance past 1.5 m, up to 6 m further
            float falloff = 1f + 0.18f * Mathf.Clamp(dist - 1.5f, 0f, 6f);
            float scale = (0.30f + 0.05f * breathe + 0.07f * twinkle + 0.12f * flash) * seen * falloff;
            Vector3 up = cam != null ? cam.up : Vector3.up;
            // The rotation faces the quad's forward axis away from the camera; the mesh normals
            // point along -Z, so the quad faces the viewer.
            var look = Quaternion.LookRotation(-to, up);
            // The centre is lifted 0.03 along the normal so it sits off the surface.
            var centre = world + normal * 0.03f;
            // slowly turning, with a wobble
            float spin = t * 9f + 7f * Mathf.Sin(t * 0.9f + phase) + node * 23f;

            qRoot.SetPositionAndRotation(centre, look * Quaternion.Euler(0f, 0f, spin));
            qRoot.localScale = new Vector3(scale, scale, scale);
            // Alpha can exceed 1 here: with breathe, twinkle and flash all at their peak the
            // factor is 1.92 times side.
            float alpha = side * (0.9f + 0.12f * breathe + 0.3f * twinkle + 0.6f * flash);
            _mpb.SetColor(BaseColorId, new Color(1f, 1f, 1f, alpha));
            s.Q.R.SetPropertyBlock(_mpb);
            float sparkScale = scale * (0.45f + 0.4f * twinkle + 0.3f * flash);
            // Turning the twinkle 45° from the star puts its arms between the star's arms.
            sRoot.SetPositionAndRotation(centre, look * Quaternion.Euler(0f, 0f, spin + 45f));
            sRoot.localScale = new Vector3(sparkScale, sparkScale, sparkScale);
            _mpb.SetColor(BaseColorId, new Color(1f, 1f, 1f, side * (0.2f + 0.8f * twinkle + 0.5f * flash)));
            s.Spark.R.SetPropertyBlock(_mpb);
        }

        /// <summary>
        /// Slots left unclaimed in this pass are hidden and their Node is reset to -1, so the next
        /// time they appear the pop-in replays and nearby scars are cleared.
        /// </summary>
        public void EndSpots() {
            foreach (var s in _spots)
                if (!s.Used && (s.Q.T.gameObject.activeSelf || s.Spark.T.gameObject.activeSelf || s.Node >= 0)) {
                    s.Q.T.gameObject.SetActive(false);
                    s.Spark.T.gameObject.SetActive(false);
                    s.Node = -1;
                }
        }

        /// <summary>
        /// Only spots claimed in the current pass and on the same node count, measured from the
        /// position where each was last placed.
        /// </summary>
        bool NearSpot(int node, Vector3 at) {
            foreach (var s in _spots)
                if (s.Node == node && s.Used && (s.World - at).sqrMagnitude < SpotClear * SpotClear)
                    return true;
            return false;
        }

        // ---- scars -------------------------------------------------------------

        public void Scar(int node, NodeKind kind, Transform root, Vector3 hit, Vector3 normal) {
            if (kind == NodeKind.Bush) return;   // a bush has no surface worth marking
            if (kind != NodeKind.Tree && NearSpot(node, hit)) return;   // no scars on top of a weak spot

            if (!_byNode.TryGetValue(node, out var set)) {
                set = new ScarSet();
                _byNode[node] = set;
            }
            // Index 0 is the oldest scar, because new scars are always appended at the end of the
            // set.
            if (set.Count == ScarsPerNode) Release(set, 0);
            // an unused quad, or the oldest one anywhere in the pool
            Quad q = null;
            for (int i = 0; i < _scars.Length; i++) {
                var c = _scars[i];
                if (c.Node < 0) { q = c; break; }
                if (q == null || c.Born < q.Born) q = c;
            }
            // A stolen quad is first removed from the set that held it, so that set's Count and
            // fading stay correct, even when that set is this node's own set.
            if (q.Node >= 0 && _byNode.TryGetValue(q.Node, out var old))
                for (int i = 0; i < old.Count; i++)
                    if (ReferenceEquals(old.Items[i], q)) { Release(old, i); break; }

            normal = normal.sqrMagnitude > 1e-6f ? normal.normalized : Vector3.forward;
            q.R.sharedMaterial = kind == NodeKind.Sulfur ? _scuffSulfur : kind == NodeKind.Metal ? _scuffMetal : kind == NodeKind.Tree ? _gouge : _scuff;
            q.Node = node;
            q.Born = Time.time;
            q.T.SetParent(root, false);
            // The quad is lifted 0.008 off the surface along the normal; near-vertical normals use
            // forward as the up hint, because LookRotation has no stable roll when up is parallel
            // to the view direction. A random roll of ±25° varies each mark.
            q.T.SetPositionAndRotation(hit + normal * 0.008f,
                Quaternion.LookRotation(-normal, Mathf.Abs(normal.y) > 0.9f ? Vector3.forward : Vector3.up)
                * Quaternion.Euler(0f, 0f, Random.Range(-25f, 25f)));
            // world size, independent of the node's own scale
            var jitter = Random.Range(0.85f, 1.2f);
            var target = kind == NodeKind.Tree ? new Vector3(0.20f * jitter, 0.13f * jitter, 1f) : new Vector3(0.24f * jitter, 0.20f * jitter, 1f);
            var rs = root.lossyScale;
            // Dividing by the root's lossy scale keeps the mark at its world size: a 0.24 m target
            // on a root of scale 2 gets a local scale of 0.12. The 0.01 floor guards against zero
            // scale.
            q.T.localScale = new Vector3(target.x / Mathf.Max(0.01f, rs.x), target.y / Mathf.Max(0.01f, rs.y), 1f);
            q.T.gameObject.SetActive(true);
            set.Items[set.Count++] = q;
            // Re-fading makes the new scar fully opaque and dims each older scar one step.
            Fade(set);
        }

        /// <summary>Takes a node's scars near a point off again; used when a new weak spot
        /// appears there.</summary>
        void ClearScarsNear(int node, Vector3 at) {
            // The loop runs backwards because Release shifts later items down, and a forward loop
            // would skip the item moved into the freed index.
            if (!_byNode.TryGetValue(node, out var set)) return;
            for (int i = set.Count - 1; i >= 0; i--)
                if ((set.Items[i].T.position - at).sqrMagnitude < SpotClear * SpotClear)
                    Release(set, i);
        }

        // ---- cracks ------------------------------------------------------------

        public void Crack(int node, Transform root, Vector3 at, Vector3 normal, float size) {
            // Cracks are not tracked per node: the cursor simply overwrites the oldest slot, and
            // size is a world size that is divided by the root's scale below.
            var q = _cracks[_crackCursor];
            _crackCursor = (_crackCursor + 1) % _cracks.Length;
            normal = normal.sqrMagnitude > 1e-6f ? normal.normalized : Vector3.up;
            q.Node = node;
            q.Born = Time.time;
            q.T.SetParent(root, false);
            q.T.SetPositionAndRotation(at + normal * 0.01f,
                Quaternion.LookRotation(-normal, Mathf.Abs(normal.y) > 0.9f ? Vector3.forward : Vector3.up)
                * Quaternion.Euler(0f, 0f, Random.Range(0f, 360f)));
            var rs = root.lossyScale;
            q.T.localScale = new Vector3(size / Mathf.Max(0.01f, rs.x), size / Mathf.Max(0.01f, rs.y), 1f);
            q.T.gameObject.SetActive(true);
        }

        /// <summary>
        /// Releasing from the end avoids any shifting; the node's set stays in the dictionary with
        /// a count of zero.
        /// </summary>
        public void Clear(int node) {
            if (_byNode.TryGetValue(node, out var set))
                while (set.Count > 0) Release(set, set.Count - 1);
            ClearCracks(node);
        }

        /// <summary>
        /// Matching cracks return to the pool and are marked free, but the cursor does not move, so
        /// reuse still follows ring order.
        /// </summary>
        public void ClearCracks(int node) {
            foreach (var q in _cracks)
                if (q.Node == node) {
                    q.Node = -1;
                    q.T.gameObject.SetActive(false);
                    q.T.SetParent(_pool, false);
                }
        }

        /// <summary>
        /// Later items shift down one place to keep the oldest-first order; the quad goes back
        /// under the pool and the remaining scars are faded again.
        /// </summary>
        void Release(ScarSet set, int index) {
            var q = set.Items[index];
            for (int i = index; i < set.Count - 1; i++) set.Items[i] = set.Items[i + 1];
            set.Items[--set.Count] = null;
            q.Node = -1;
            q.T.gameObject.SetActive(false);
            q.T.SetParent(_pool, false);
            Fade(set);
        }

        /// <summary>
        /// The newest scar has alpha 1 and each older one loses 0.14, so with six scars the oldest,
        /// five steps back, shows at 0.30.
        /// </summary>
        void Fade(ScarSet set) {
            for (int i = 0; i < set.Count; i++) {
                int age = set.Count - 1 - i;
                _mpb.SetColor(BaseColorId, new Color(1f, 1f, 1f, 1f - 0.14f * age));
                set.Items[i].R.SetPropertyBlock(_mpb);
            }
        }

        // ---- geometry and textures ----------------------------------------------

        static Mesh MakeQuad() {
            // A unit quad centred on the origin in the XY plane, so a transform's scale equals its
            // size in local units.
            var m = new Mesh { name = "Mark quad" };
            m.vertices = new[] { new Vector3(-0.5f, -0.5f, 0), new Vector3(0.5f, -0.5f, 0), new Vector3(0.5f, 0.5f, 0), new Vector3(-0.5f, 0.5f, 0) };
            m.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) };
            m.normals = new[] { Vector3.back, Vector3.back, Vector3.back, Vector3.back };
            m.triangles = new[] { 0, 2, 1, 0, 3, 2 };
            m.bounds = new Bounds(Vector3.zero, new Vector3(1f, 1f, 0.6f));
            // Passing true makes the mesh non-readable from scripts after upload.
            m.UploadMeshData(true);   // release the CPU copy of the mesh
            return m;
        }

        /// <summary>
        /// Textures are mipmapped and clamped so the transparent border does not wrap around;
        /// Apply(true, true) builds the mip levels and makes the texture non-readable.
        /// </summary>
        Texture2D NewTexture(string name, Color32[] px, int size = TexSize) {
            var t = Own(new Texture2D(size, size, TextureFormat.RGBA32, true) { name = name });
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Trilinear;
            t.anisoLevel = 2;
            t.SetPixels32(px);
            t.Apply(true, true);   // baked once: the CPU copy is freed
            return t;
        }

        // integer hash noise in 0..1
        static float Noise(int x, int y, int seed) {
            unchecked {
                // Inside unchecked, multiplication overflow wraps instead of throwing, and the
                // uint casts make the right shifts logical rather than arithmetic.
                int v = x * 374761393 + y * 668265263 + seed * 0x7FFFFFFF;
                int w = (v ^ ((int)((uint)v >> 13))) * 1274126177;
                // The low 16 bits are divided by 65535, so the result covers 0 to 1 inclusive.
                return (((w ^ ((int)((uint)w >> 16))) & 0xFFFF)) / 65535f;
            }
        }

        /// <summary>
        /// Smoothstep, for example Smooth(0.9, 1, 0.95): t = 0.5, giving 0.5. The caller must pass
        /// e0 different from e1.
        /// </summary>
        static float Smooth(float e0, float e1, float x) {
            float t = Mathf.Clamp01((x - e0) / (e1 - e0));
            return t * t * (3f - 2f * t);
        }

        /// <summary>A point of light with arms: what reads as a glint off a polished surface.
        /// Two profiles stack on each arm: a wide plateau and a thin taper out to the tip.</summary>
        Texture2D StarTexture(bool twinkle) {
            // This texture uses 128 px instead of TexSize. Arms along both axes form a four-armed
            // cross; the twinkle layer is shorter and thinner, with a tighter core.
            const int size = 128;
            var px = new Color32[size * size];
            float length = twinkle ? 0.80f : 1.00f;
            float w0 = twinkle ? 0.04f : 0.07f;
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++) {
                    float nx = (x + 0.5f) / size * 2f - 1f;
                    float ny = (y + 0.5f) / size * 2f - 1f;
                    float ax = Mathf.Abs(nx), ay = Mathf.Abs(ny);
                    float r = Mathf.Sqrt(nx * nx + ny * ny);
                    float arms = Mathf.Max(Ray(ax, ay, length, w0), Ray(ay, ax, length, w0));
                    float arms2 = Mathf.Max(Ray(ax, ay, length, w0 * 2.6f), Ray(ay, ax, length, w0 * 2.6f));
                    // A Gaussian core: on the main layer, at r = 0.09 it has fallen to e^-1, about
                    // 0.37.
                    float core = Mathf.Exp(-(r / (twinkle ? 0.06f : 0.09f)) * (r / (twinkle ? 0.06f : 0.09f)));
                    // a soft clear disc under the star, only on the main layer
                    float clear = twinkle ? 0f : SpotClear * Mathf.Exp(-(r / 0.30f) * (r / 0.30f));
                    float a = Mathf.Clamp01(arms + core + clear);
                    a *= 1f - Smooth(0.9f, 1f, Mathf.Max(ax, ay));   // fades out before the quad edge: no square outline
                    // Alpha is kept separate from brightness: the main layer adds a faint halo
                    // from arms 2.6 times wider plus a broad glow, and every pixel keeps at least
                    // 0.55 of its brightness as alpha.
                    float mask = Mathf.Max(twinkle ? 0f : Mathf.Clamp01(0.30f * arms2 + 0.28f * Mathf.Exp(-(r / 0.24f) * (r / 0.24f))) * (1f - Smooth(0.9f, 1f, Mathf.Max(ax, ay))), a * 0.55f);
                    px[y * size + x] = new Color(a, a, a, mask);
                }
            return NewTexture(twinkle ? "Weak spot twinkle" : "Weak spot star", px, size);
        }

        /// <summary>
        /// Worked example: along 0.5, len 1, w0 0.07 gives t = 0.5 and width 0.07 × 0.5^1.7 + 0.003
        /// ≈ 0.025; on the axis the value is 0.5^0.8 ≈ 0.57. The value is 0 at and beyond the tip.
        /// </summary>
        static float Ray(float along, float across, float len, float w0) {
            float t = along / len;
            if (t >= 1f) return 0f;
            float w = w0 * Mathf.Pow(1f - t, 1.7f) + 0.003f;
            float q = across / w;
            return Mathf.Exp(-q * q) * Mathf.Pow(1f - t, 0.8f);
        }

        /// <summary>Five jagged fracture lines from the centre, each with a short fork.</summary>
        Texture2D CrackTexture() {
            const int size = TexSize;
            var px = new Color32[size * size];
            const float length = 1f;
            const float half = 0.05f;
            var angles = new[] { 0.3f, 1.5f, 2.6f, 3.9f, 5.1f };
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++) {
                    float u = (x + 0.5f) / size * 2f - 1f;
                    float v = (y + 0.5f) / size * 2f - 1f;
                    float mask = 0f;
                    for (int i = 0; i < angles.Length; i++) {
                        float a = angles[i];
                        float along = u * Mathf.Cos(a) + v * Mathf.Sin(a);
                        if (along < 0f) continue;
                        float across = -u * Mathf.Sin(a) + v * Mathf.Cos(a);
                        across -= 0.08f * Mathf.Sin(along * 8f + i * 2f) * along;   // never ruler straight
                        // The half-width tapers from 0.058 near the centre to 0.008 from along
                        // 0.95 outwards.
                        float hw = half * (1f - Smooth(0.2f, 0.95f, along)) + 0.008f;
                        mask = Mathf.Max(mask, (1f - Smooth(hw * 0.4f, hw, Mathf.Abs(across))) * (1f - Smooth(0.8f, 0.97f, along)));
                        // a short fork off the middle of the line
                        float side = a + (i % 2 == 0 ? 0.6f : -0.6f);
                        // The fork starts 0.45 along the main line, turns 0.6 rad to alternating
                        // sides, is 0.35 long and fades linearly to its tip.
                        float p = u - Mathf.Cos(a) * length * 0.45f;
                        float q = v - Mathf.Sin(a) * length * 0.45f;
                        float a2 = p * Mathf.Cos(side) + q * Mathf.Sin(side);
                        float c2 = -p * Mathf.Sin(side) + q * Mathf.Cos(side);
                        if (a2 > 0f && a2 < length * 0.35f)
                            mask = Mathf.Max(mask, (1f - Smooth(0.006f, 0.02f, Mathf.Abs(c2))) * (1f - a2 / (length * 0.35f)));
                    }
                    float shade = 0.8f + 0.2f * Noise(x, y, 13);
                    px[y * size + x] = new Color(0.12f * shade, 0.11f * shade, 0.10f * shade, mask * 0.9f);
                }
            return NewTexture("Rock crack", px, size);
        }

        /// <summary>A scuff or a gouge: a disc whose edge is eaten away, never a bare square.</summary>
        Texture2D ScarTexture(bool wood) {
            const int size = TexSize;
            var px = new Color32[size * size];
            var bright = wood ? new Color(0.86f, 0.72f, 0.50f) : new Color(0.80f, 0.79f, 0.76f);
            var dark = wood ? new Color(0.24f, 0.15f, 0.08f) : new Color(0.42f, 0.41f, 0.39f);
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++) {
                    float u = (x + 0.5f) / size * 2f - 1f;
                    float v = (y + 0.5f) / size * 2f - 1f;
                    float ang = Mathf.Atan2(v, u);
                    // The edge radius wobbles with 3-lobe and 7-lobe sines plus noise, between
                    // about 0.49 and 0.95, so the outline is never a plain circle.
                    float reach = 0.72f
                        + 0.12f * Mathf.Sin(ang * 3f + 1.3f)
                        + 0.08f * Mathf.Sin(ang * 7f + 0.4f)
                        + 0.06f * (Noise(x, y, wood ? 5 : 9) - 0.5f);
                    float r = Mathf.Sqrt(u * u + v * v);
                    // Alpha fades over the outer 0.1 of the edge radius, then is scaled to at most
                    // 0.95.
                    float mask = 1f - Smooth(reach - 0.1f, reach, r);
                    float body = Smooth(reach * 0.5f, reach - 0.08f, r);   // darker towards the edge
                    var c = Color.Lerp(bright, dark, body);
                    if (wood)
                        c *= 0.85f + 0.15f * Mathf.Sin(v * 40f + Noise(0, y, 2) * 3f);   // grain across a gouge
                    else
                        c *= 0.8f + 0.2f * Noise(x / 3, y / 3, 11);   // fine grain so dust is not flat
                    px[y * size + x] = new Color(c.r, c.g, c.b, mask * 0.95f);
                }
            return NewTexture(wood ? "Bark gouge" : "Stone scuff", px, size);
        }
    }
}
