// Stand-in for the Unity engine (UnityEngine): Camera and Light keep their settings; the camera's projections
// are computed for real from its transform, field of view, aspect and clip planes; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum CameraClearFlags
    {
        Skybox = 1,
        SolidColor = 2
    }

    public enum LightType
    {
        Spot = 0,
        Directional = 1,
        Point = 2
    }

    public enum LightShadows
    {
        None = 0,
        Hard = 1,
        Soft = 2
    }

    public enum LightRenderMode
    {
        Auto = 0,
        ForcePixel = 1
    }

    public sealed class Camera : Behaviour
    {
        public enum MonoOrStereoscopicEye
        {
            Left = 0,
            Right = 1,
            Mono = 2
        }

        static readonly List<Camera> All = new List<Camera>();

        float _aspect = -1f;
        float[] _layerCullDistances = new float[32];

        public Camera()
        {
            lock (All) All.Add(this);
        }

        // Every camera still alive, in the order they were made.
        internal static List<Camera> AllLive()
        {
            lock (All)
            {
                All.RemoveAll(c => c == null);
                return new List<Camera>(All);
            }
        }

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool useOcclusionCulling { get; set; } = true;
        public bool layerCullSpherical { get; set; }
        public RenderTexture targetTexture { get; set; }

        // Draws nothing, as no camera of the stand-in does.
        public void Render() { }

        public float[] layerCullDistances
        {
            get => (float[])_layerCullDistances.Clone();
            set
            {
                if (value == null || value.Length != 32) throw new ArgumentException("Array needs to contain exactly 32 floats for layerCullDistances.");
                _layerCullDistances = (float[])value.Clone();
            }
        }

        // Pixel size of what the camera renders into: its target texture, else the screen.
        int PixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        int PixelHeight => targetTexture != null ? targetTexture.height : Screen.height;

        public float aspect
        {
            get => _aspect > 0f ? _aspect : (PixelHeight > 0 ? (float)PixelWidth / PixelHeight : 1f);
            set => _aspect = value;
        }

        public void ResetAspect() => _aspect = -1f;

        float TanHalfFov => (float)Math.Tan(fieldOfView * 0.5 * Math.PI / 180.0);

        // Viewport: (0,0) bottom left, (1,1) top right; z is the distance in front of the camera.
        public Vector3 WorldToViewportPoint(Vector3 position) => WorldToViewportPoint(position, MonoOrStereoscopicEye.Mono);

        public Vector3 WorldToViewportPoint(Vector3 position, MonoOrStereoscopicEye eye)
        {
            Vector3 p = transform.worldToLocalMatrix.MultiplyPoint3x4(position);
            float t = TanHalfFov;
            float x = p.x / (p.z * t * aspect);
            float y = p.y / (p.z * t);
            return new Vector3(0.5f + 0.5f * x, 0.5f + 0.5f * y, p.z);
        }

        /// <summary>
        /// Here the screen always spans the whole render target. A Unity camera maps viewport
        /// points to pixels through its viewport rect, which this stub lacks, so results match
        /// Unity only for a camera left at the default full rect.
        /// </summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            return new Vector3(v.x * PixelWidth, v.y * PixelHeight, v.z);
        }

        // A ray from the near plane through the viewport point, away from the camera.
        public Ray ViewportPointToRay(Vector3 pos)
        {
            float t = TanHalfFov, n = nearClipPlane;
            Vector3 local = new Vector3((pos.x * 2f - 1f) * t * aspect * n, (pos.y * 2f - 1f) * t * n, n);
            Matrix4x4 toWorld = transform.localToWorldMatrix;
            Vector3 origin = toWorld.MultiplyPoint3x4(local);
            Vector3 dir = (origin - transform.position).normalized;
            return new Ray(origin, dir);
        }

        // Whether a world box reaches into the view frustum (a box outside any one plane is out).
        internal bool SeesBounds(Bounds b)
        {
            Matrix4x4 m = transform.worldToLocalMatrix;
            Vector3 mn = b.min, mx = b.max;
            float t = TanHalfFov, a = aspect, near = nearClipPlane, far = farClipPlane;
            var c = new Vector3[8];
            for (int i = 0; i < 8; i++)
                c[i] = m.MultiplyPoint3x4(new Vector3((i & 1) != 0 ? mx.x : mn.x, (i & 2) != 0 ? mx.y : mn.y, (i & 4) != 0 ? mx.z : mn.z));
            bool Out(Func<Vector3, bool> outside)
            {
                foreach (var p in c) if (!outside(p)) return false;
                return true;
            }
            if (Out(p => p.z < near) || Out(p => p.z > far)) return false;
            if (Out(p => p.x > p.z * t * a) || Out(p => p.x < -p.z * t * a)) return false;
            if (Out(p => p.y > p.z * t) || Out(p => p.y < -p.z * t)) return false;
            return true;
        }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float innerSpotAngle { get; set; } = 21.80208f;
        public LightShadows shadows { get; set; } = LightShadows.None;
        public float shadowStrength { get; set; } = 1f;
        public float shadowBias { get; set; } = 0.05f;
        public float shadowNormalBias { get; set; } = 0.4f;
        public int cullingMask { get; set; } = -1;
        public LightRenderMode renderMode { get; set; } = LightRenderMode.Auto;
    }
}
