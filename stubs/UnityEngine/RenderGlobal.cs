// Stand-in for the Unity engine (UnityEngine): global render state, kept; immediate drawing that draws nothing;
// quality levels; frame timings measured on the CPU clock (there is no GPU).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum FogMode
    {
        ExponentialSquared = 3
    }

    public enum SkinWeights
    {
        FourBones = 4
    }

    public static class GL
    {
        public const int TRIANGLES = 4;
        public const int QUADS = 7;

        // Immediate-mode drawing with no device: nothing is drawn.
        public static void PushMatrix() { }

        public static void PopMatrix() { }

        public static void LoadPixelMatrix(float left, float right, float bottom, float top) { }

        public static void Begin(int mode) { }

        public static void End() { }

        public static void Color(Color c) { }

        public static void TexCoord2(float x, float y) { }

        public static void Vertex3(float x, float y, float z) { }
    }

    public struct RenderParams
    {
        internal Material material;
        public Camera camera;
        public int layer;
        public MaterialPropertyBlock matProps;
        public ShadowCastingMode shadowCastingMode;
        public bool receiveShadows;
        public LightProbeUsage lightProbeUsage;
        public ReflectionProbeUsage reflectionProbeUsage;
        public Bounds worldBounds;

        public RenderParams(Material mat)
        {
            material = mat;
            camera = null;
            layer = 0;
            matProps = null;
            shadowCastingMode = ShadowCastingMode.Off;
            receiveShadows = false;
            lightProbeUsage = LightProbeUsage.Off;
            reflectionProbeUsage = ReflectionProbeUsage.Off;
            worldBounds = new Bounds(Vector3.zero, Vector3.zero);
        }
    }

    public static class Graphics
    {
        /// <summary>
        /// Only checks the mesh for null; nothing is queued, unlike Unity, where the mesh is drawn
        /// in the next camera render.
        /// </summary>
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
        }

        public static void RenderMesh(in RenderParams rparams, Mesh mesh, int submeshIndex, Matrix4x4 objectToWorld, Matrix4x4? prevObjectToWorld = null)
        {
            Check(rparams, mesh, submeshIndex);
        }

        /// <summary>
        /// Only checks the arguments, and instanceCount and startInstance are ignored; Unity would
        /// draw that range of instances.
        /// </summary>
        public static void RenderMeshInstanced<T>(in RenderParams rparams, Mesh mesh, int submeshIndex, T[] instanceData, int instanceCount = -1, int startInstance = 0) where T : unmanaged
        {
            Check(rparams, mesh, submeshIndex);
            if (instanceData == null) throw new ArgumentNullException(nameof(instanceData));
        }

        static void Check(in RenderParams rparams, Mesh mesh, int submeshIndex)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            if (rparams.material == null) throw new ArgumentNullException("material");
            if (submeshIndex < 0 || submeshIndex >= mesh.subMeshCount) throw new ArgumentOutOfRangeException(nameof(submeshIndex));
        }
    }

    public static class RenderSettings
    {
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
        public static Color ambientSkyColor { get; set; } = new Color(0.212f, 0.227f, 0.259f, 1f);
        public static Color ambientEquatorColor { get; set; } = new Color(0.114f, 0.125f, 0.133f, 1f);
        public static Color ambientGroundColor { get; set; } = new Color(0.047f, 0.043f, 0.035f, 1f);
        public static float ambientIntensity { get; set; } = 1f;
        public static SphericalHarmonicsL2 ambientProbe { get; set; }
        public static DefaultReflectionMode defaultReflectionMode { get; set; } = DefaultReflectionMode.Skybox;
        public static Texture customReflectionTexture { get; set; }
        public static int reflectionBounces { get; set; } = 1;
        public static float reflectionIntensity { get; set; } = 1f;
        public static bool fog { get; set; }
        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f, 1f);
        public static float fogDensity { get; set; } = 0.01f;
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static Material skybox { get; set; }
        public static Light sun { get; set; }
    }

    public static class QualitySettings
    {
        // The levels of a Universal Render Pipeline project, highest by default.
        static readonly string[] Names = { "Performant", "Balanced", "High Fidelity" };
        static int _level = Names.Length - 1;

        public static string[] names => (string[])Names.Clone();
        public static float lodBias { get; set; } = 1f;
        public static int vSyncCount { get; set; } = 1;
        public static SkinWeights skinWeights { get; set; } = SkinWeights.FourBones;

        public static int GetQualityLevel() => _level;

        /// <summary>
        /// Only the index is stored, and applyExpensiveChanges is ignored. lodBias, vSyncCount and
        /// skinWeights keep their values, unlike Unity, where switching level loads that level's
        /// settings.
        /// </summary>
        public static void SetQualityLevel(int index, bool applyExpensiveChanges = true)
        {
            if (index < 0 || index >= Names.Length) return;
            _level = index;
        }
    }

    public struct FrameTiming
    {
        public double cpuMainThreadFrameTime;
        public double cpuRenderThreadFrameTime;
        public double gpuFrameTime;
    }

    public static class FrameTimingManager
    {
        // Each capture records the wall-clock time since the previous one as the main thread's frame time;
        // nothing renders on another thread or a GPU here, so those times are zero.
        static readonly Stopwatch Clock = Stopwatch.StartNew();
        static readonly List<FrameTiming> Captured = new List<FrameTiming>();
        static double _last = -1;

        public static void CaptureFrameTimings()
        {
            double now = Clock.Elapsed.TotalMilliseconds;
            if (_last >= 0)
            {
                double ms = now - _last;
                Captured.Insert(0, new FrameTiming { cpuMainThreadFrameTime = ms });
                if (Captured.Count > 64) Captured.RemoveAt(Captured.Count - 1);
            }
            _last = now;
        }

        public static uint GetLatestTimings(uint numFrames, FrameTiming[] timings)
        {
            if (timings == null) throw new ArgumentNullException(nameof(timings));
            int n = (int)Math.Min(Math.Min(numFrames, (uint)timings.Length), (uint)Captured.Count);
            for (int i = 0; i < n; i++) timings[i] = Captured[i];
            return (uint)n;
        }
    }
}
