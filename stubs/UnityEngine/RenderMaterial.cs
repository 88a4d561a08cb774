// Stand-in for the Unity engine (UnityEngine): Shader, Material and MaterialPropertyBlock keep their values by
// property name; nothing is compiled or drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    // Values by property id, shared by Material, MaterialPropertyBlock and the global shader state.
    // Colours and vectors share one store, as in the engine (SetColor can be read back with GetVector).
    internal sealed class PropertyStore
    {
        public readonly Dictionary<int, float> Floats = new Dictionary<int, float>();
        public readonly Dictionary<int, Vector4> Vectors = new Dictionary<int, Vector4>();
        public readonly Dictionary<int, Texture> Textures = new Dictionary<int, Texture>();
        public readonly Dictionary<int, Vector4[]> VectorArrays = new Dictionary<int, Vector4[]>();

        public bool Has(int id) => Floats.ContainsKey(id) || Vectors.ContainsKey(id) || Textures.ContainsKey(id) || VectorArrays.ContainsKey(id);

        public bool Empty => Floats.Count == 0 && Vectors.Count == 0 && Textures.Count == 0 && VectorArrays.Count == 0;

        public void Clear()
        {
            Floats.Clear(); Vectors.Clear(); Textures.Clear(); VectorArrays.Clear();
        }

        public void CopyFrom(PropertyStore o)
        {
            foreach (var kv in o.Floats) Floats[kv.Key] = kv.Value;
            foreach (var kv in o.Vectors) Vectors[kv.Key] = kv.Value;
            foreach (var kv in o.Textures) Textures[kv.Key] = kv.Value;
            foreach (var kv in o.VectorArrays) VectorArrays[kv.Key] = (Vector4[])kv.Value.Clone();
        }

        public static Vector4 FromColor(Color c) => new Vector4(c.r, c.g, c.b, c.a);

        public static Color ToColor(Vector4 v) => new Color(v.x, v.y, v.z, v.w);
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        static readonly Dictionary<string, Shader> Found = new Dictionary<string, Shader>();
        static readonly HashSet<string> GlobalKeywords = new HashSet<string>();
        static readonly PropertyStore Globals = new PropertyStore();

        // What the shader declares: property id -> its default. The engine's built-in pipeline shaders declare
        // the usual URP surface inputs; other shaders are the game's own, whose sources the stand-in does not
        // have, so they declare nothing and a material answers for the properties it was given.
        internal readonly PropertyStore Declared = new PropertyStore();
        internal int RenderQueue = 2000;
        internal int PassCount = 1;

        /// <summary>
        /// The render queue is guessed from the shader name: UI, GUI, sprite, particle and
        /// transparent shaders get 3000, and all others get 2000. Unity instead reads the queue
        /// from the shader's own tags.
        /// </summary>
        Shader(string shaderName)
        {
            name = shaderName;
            if (shaderName.StartsWith("UI/", StringComparison.Ordinal) || shaderName.StartsWith("GUI/", StringComparison.Ordinal)
                || shaderName.StartsWith("Sprites/", StringComparison.Ordinal) || shaderName.Contains("Particles") || shaderName.Contains("Transparent"))
                RenderQueue = 3000;
            if (shaderName.StartsWith("Universal Render Pipeline/", StringComparison.Ordinal)) DeclareUrp();
            else if (shaderName.StartsWith("UI/", StringComparison.Ordinal) || shaderName.StartsWith("GUI/", StringComparison.Ordinal))
            {
                Declared.Textures[PropertyToID("_MainTex")] = null;
                Declared.Vectors[PropertyToID("_Color")] = new Vector4(1f, 1f, 1f, 1f);
            }
        }

        void DeclareUrp()
        {
            var white = new Vector4(1f, 1f, 1f, 1f);
            foreach (string t in new[] { "_BaseMap", "_MainTex", "_BumpMap", "_EmissionMap", "_MetallicGlossMap", "_SpecGlossMap", "_OcclusionMap", "_ParallaxMap", "_DetailMask", "_DetailAlbedoMap", "_DetailNormalMap" })
                Declared.Textures[PropertyToID(t)] = null;
            Declared.Vectors[PropertyToID("_BaseColor")] = white;
            Declared.Vectors[PropertyToID("_Color")] = white;
            Declared.Vectors[PropertyToID("_SpecColor")] = new Vector4(0.2f, 0.2f, 0.2f, 1f);
            Declared.Vectors[PropertyToID("_EmissionColor")] = new Vector4(0f, 0f, 0f, 1f);
            var floats = new Dictionary<string, float>
            {
                { "_Cutoff", 0.5f }, { "_Smoothness", 0.5f }, { "_Glossiness", 0.5f }, { "_GlossMapScale", 0f },
                { "_Metallic", 0f }, { "_BumpScale", 1f }, { "_Parallax", 0.005f }, { "_OcclusionStrength", 1f },
                { "_Surface", 0f }, { "_Blend", 0f }, { "_Cull", 2f }, { "_AlphaClip", 0f }, { "_SrcBlend", 1f },
                { "_DstBlend", 0f }, { "_ZWrite", 1f }, { "_ReceiveShadows", 1f }, { "_QueueOffset", 0f },
                { "_EnvironmentReflections", 1f }, { "_SpecularHighlights", 1f }, { "_WorkflowMode", 1f },
                { "_AlphaToMask", 0f }, { "_DetailAlbedoMapScale", 1f }, { "_DetailNormalMapScale", 1f }
            };
            foreach (var kv in floats) Declared.Floats[PropertyToID(kv.Key)] = kv.Value;
            PassCount = 6;
        }

        /// <summary>
        /// Fixed at true in this stub, unlike Unity, which gives false when the shader cannot run
        /// on the current platform.
        /// </summary>
        public bool isSupported => true;

        /// <summary>
        /// Any non-null name gives a shader here, created on first request and then cached under
        /// that name. Unity instead gives null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name)
        {
            if (name == null) return null;
            lock (Found)
            {
                if (Found.TryGetValue(name, out Shader s) && !ReferenceEquals(s, null) && s != null) return s;
                s = new Shader(name);
                Found[name] = s;
                return s;
            }
        }

        public static int PropertyToID(string name)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            lock (Ids)
            {
                if (!Ids.TryGetValue(name, out int id)) { id = Ids.Count + 1; Ids[name] = id; }
                return id;
            }
        }

        public static void EnableKeyword(string keyword) => GlobalKeywords.Add(keyword);
        public static void DisableKeyword(string keyword) => GlobalKeywords.Remove(keyword);
        internal static bool IsGlobalKeyword(string keyword) => GlobalKeywords.Contains(keyword);

        public static void SetGlobalFloat(int nameID, float value) => Globals.Floats[nameID] = value;
        public static float GetGlobalFloat(string name) => Globals.Floats.TryGetValue(PropertyToID(name), out float f) ? f : 0f;
        public static void SetGlobalColor(int nameID, Color value) => Globals.Vectors[nameID] = PropertyStore.FromColor(value);
        public static void SetGlobalVector(int nameID, Vector4 value) => Globals.Vectors[nameID] = value;
        public static void SetGlobalTexture(string name, Texture value) => Globals.Textures[PropertyToID(name)] = value;

        public static void SetGlobalVectorArray(int nameID, Vector4[] values)
        {
            if (values == null) throw new ArgumentNullException(nameof(values));
            Globals.VectorArrays[nameID] = (Vector4[])values.Clone();
        }
    }

    public class Material : Object
    {
        readonly PropertyStore _props = new PropertyStore();
        readonly Dictionary<int, Vector4> _st = new Dictionary<int, Vector4>();
        readonly HashSet<string> _keywords = new HashSet<string>();
        readonly Dictionary<string, bool> _passes = new Dictionary<string, bool>();
        Shader _shader;
        int _renderQueue = -1;

        public Material(Shader shader)
        {
            if (ReferenceEquals(shader, null)) throw new ArgumentNullException(nameof(shader));
            _shader = shader;
        }

        public Material(Material source)
        {
            if (ReferenceEquals(source, null)) throw new ArgumentNullException(nameof(source));
            CopyFrom(source);
        }

        void CopyFrom(Material source)
        {
            name = source.name;
            _shader = source._shader;
            _props.CopyFrom(source._props);
            foreach (var kv in source._st) _st[kv.Key] = kv.Value;
            foreach (string k in source._keywords) _keywords.Add(k);
            foreach (var kv in source._passes) _passes[kv.Key] = kv.Value;
            _renderQueue = source._renderQueue;
            enableInstancing = source.enableInstancing;
        }

        internal override Object CloneObject()
        {
            var m = new Material(this);
            return m;
        }

        public Shader shader
        {
            get => _shader;
            set { if (!ReferenceEquals(value, null)) _shader = value; }
        }

        public bool enableInstancing { get; set; }

        public int renderQueue
        {
            get => _renderQueue >= 0 ? _renderQueue : (_shader != null ? _shader.RenderQueue : 2000);
            set => _renderQueue = value;
        }

        // The texture marked as main: URP shaders call it _BaseMap, the others _MainTex.
        string MainTexName => _shader != null && _shader.name.StartsWith("Universal Render Pipeline/", StringComparison.Ordinal) ? "_BaseMap" : "_MainTex";

        public Texture mainTexture
        {
            get => GetTexture(MainTexName);
            set => SetTexture(MainTexName, value);
        }

        public bool HasProperty(string name)
        {
            int id = Shader.PropertyToID(name);
            return _props.Has(id) || (_shader != null && _shader.Declared.Has(id));
        }

        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);

        /// <summary>
        /// The flag is only recorded in this stub; in Unity a disabled pass is skipped when the
        /// material renders.
        /// </summary>
        public void SetShaderPassEnabled(string passName, bool enabled) => _passes[passName] = enabled;

        /// <summary>
        /// Only checks that the pass index is within the shader's pass count; unlike Unity, no pass
        /// is activated for drawing.
        /// </summary>
        public bool SetPass(int pass) => pass >= 0 && pass < (_shader != null ? _shader.PassCount : 0);

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => _props.Vectors[nameID] = PropertyStore.FromColor(value);
        public Color GetColor(string name) => PropertyStore.ToColor(GetVector(name));

        public void SetVector(string name, Vector4 value) => _props.Vectors[Shader.PropertyToID(name)] = value;

        public Vector4 GetVector(string name)
        {
            int id = Shader.PropertyToID(name);
            if (_props.Vectors.TryGetValue(id, out Vector4 v)) return v;
            if (_shader != null && _shader.Declared.Vectors.TryGetValue(id, out v)) return v;
            return new Vector4(0f, 0f, 0f, 0f);
        }

        public void SetFloat(string name, float value) => _props.Floats[Shader.PropertyToID(name)] = value;

        public float GetFloat(string name)
        {
            int id = Shader.PropertyToID(name);
            if (_props.Floats.TryGetValue(id, out float f)) return f;
            if (_shader != null && _shader.Declared.Floats.TryGetValue(id, out f)) return f;
            return 0f;
        }

        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => _props.Textures[nameID] = value;

        public Texture GetTexture(string name)
        {
            return _props.Textures.TryGetValue(Shader.PropertyToID(name), out Texture t) ? t : null;
        }

        public void SetTextureScale(string name, Vector2 value)
        {
            Vector4 st = ST(name);
            _st[Shader.PropertyToID(name)] = new Vector4(value.x, value.y, st.z, st.w);
        }

        public void SetTextureOffset(string name, Vector2 value)
        {
            Vector4 st = ST(name);
            _st[Shader.PropertyToID(name)] = new Vector4(st.x, st.y, value.x, value.y);
        }

        public Vector2 GetTextureScale(string name)
        {
            Vector4 st = ST(name);
            return new Vector2(st.x, st.y);
        }

        Vector4 ST(string name) => _st.TryGetValue(Shader.PropertyToID(name), out Vector4 v) ? v : new Vector4(1f, 1f, 0f, 0f);
    }

    public sealed class MaterialPropertyBlock
    {
        readonly PropertyStore _props = new PropertyStore();

        internal bool IsEmptyInternal => _props.Empty;

        internal void CopyFrom(MaterialPropertyBlock other) => _props.CopyFrom(other._props);

        public void Clear() => _props.Clear();

        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => _props.Floats[nameID] = value;
        public float GetFloat(string name) => _props.Floats.TryGetValue(Shader.PropertyToID(name), out float f) ? f : 0f;

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => _props.Vectors[nameID] = PropertyStore.FromColor(value);
    }
}
