using UnityEngine;
namespace GaldaLix.Client
{
    /// <summary>
    /// Common scale/offset for rock models. Width is uniform; height is clamped relative to
    /// the width scale so tall models keep a moderate proportion. Offset sinks the rock's
    /// base Sink units below the ground.
    /// </summary>
    public static class RockFit
    {
        public const float Width = 2.5f, Height = 1.75f;
        public const float Sink = 0.15f;
        public const float TopHeight = 1.6f;

        public static void Fit(ModelEntry e, out Vector3 scale, out Vector3 offset)
        {
            var s = e.Bounds.size;
            float xz = Width / Mathf.Max(0.01f, Mathf.Max(s.x, s.z));
            float h = Mathf.Clamp(Height / Mathf.Max(0.01f, s.y), xz * 0.55f, xz * TopHeight);
            scale = new Vector3(xz, h, xz);
            offset = new Vector3(0f, -Sink - e.Bounds.min.y * h, 0f);
        }

        public static float VisualTop(ModelEntry e)
        {
            Fit(e, out var scale, out var off);
            return off.y + e.Bounds.max.y * scale.y;
        }
    }
}
