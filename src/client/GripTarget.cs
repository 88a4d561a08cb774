using System.Collections.Generic;
using UnityEngine;

namespace GaldaLix.Client
{
    // What a hand closes on: a held model's surface placed by its Space, plus capsules in world
    // space (the other hand's fingers, when this hand wraps over them). Refresh reads the
    // transform on the main thread; a Snapshot is a frozen copy a worker thread may query.
    public sealed class GripTarget
    {
        public GripSurface Surface;
        public Transform Space;
        public readonly List<(Vector3 a, Vector3 b, float w)> Capsules = new List<(Vector3 a, Vector3 b, float w)>();
        Matrix4x4 _toLocal = Matrix4x4.identity;
        float _scale = 1f;
        bool _frozen;

        public bool Valid => _frozen ? Surface != null || Capsules.Count > 0
            : Surface != null && Space != null || Surface == null && Capsules.Count > 0;

        public void Refresh()
        {
            if (_frozen || Space == null) return;
            _toLocal = Space.worldToLocalMatrix;
            _scale = Mathf.Max(1e-6f, Space.lossyScale.x);
        }

        public GripTarget Snapshot()
        {
            Refresh();
            var s = new GripTarget { Surface = Surface, Space = Space, _toLocal = _toLocal, _scale = _scale, _frozen = true };
            s.Capsules.AddRange(Capsules);
            return s;
        }

        // Signed world distance from p to the nearest of the surface and the capsules, negative
        // inside; `max` when nothing is that near.
        public float Distance(Vector3 p, float max)
        {
            float best = max;
            if (Surface != null)
                best = Mathf.Min(best, Surface.Distance(_toLocal.MultiplyPoint3x4(p), max / _scale, out _, out _) * _scale);
            foreach (var c in Capsules)
            {
                Vector3 d = c.b - c.a;
                float t = d.sqrMagnitude > 1e-10f ? Mathf.Clamp01(Vector3.Dot(p - c.a, d) / d.sqrMagnitude) : 0f;
                best = Mathf.Min(best, Vector3.Distance(p, c.a + d * t) - c.w);
            }
            return best;
        }
    }
}
