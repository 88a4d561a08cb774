using System.Collections.Generic;
using UnityEngine;

namespace GaldaLix.Client
{
    // A fidget's move of the held item over its share 0..1: an offset and a turn (Euler degrees,
    // which may run past a full turn for a flip), eased between keys.
    public sealed class FidgetTrack
    {
        struct K { public float T; public Vector3 Pos, Euler; }
        readonly List<K> _keys = new List<K>();

        public FidgetTrack Key(float t, Vector3 pos, Vector3 euler)
        {
            _keys.Add(new K { T = t, Pos = pos, Euler = euler });
            _keys.Sort((a, b) => a.T.CompareTo(b.T));
            return this;
        }

        public void At(float s, out Vector3 pos, out Vector3 euler)
        {
            pos = euler = Vector3.zero;
            if (_keys.Count == 0) return;
            int i = 1;
            while (i < _keys.Count && _keys[i].T < s) i++;
            if (i >= _keys.Count || s <= _keys[0].T)
            {
                K k = s <= _keys[0].T ? _keys[0] : _keys[_keys.Count - 1];
                pos = k.Pos; euler = k.Euler; return;
            }
            K a = _keys[i - 1], b = _keys[i];
            float u = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(a.T, b.T, s));
            pos = Vector3.Lerp(a.Pos, b.Pos, u);
            euler = Vector3.Lerp(a.Euler, b.Euler, u);
        }

        // Each angle brought into -180..180, so whole turns read as none before a blend scales it.
        public static Vector3 Wrap(Vector3 e) => new Vector3(Mathf.DeltaAngle(0f, e.x), Mathf.DeltaAngle(0f, e.y), Mathf.DeltaAngle(0f, e.z));
    }

    // A free hand's track for an empty-handed fidget, in view space: where the hand is, which
    // way the palm faces and its up, the fingers' curl and the thumb's, and how firmly the hand
    // presses at that key (0 none, 1 a full squeeze).
    public sealed class HandTrack
    {
        public struct Frame { public float T; public Vector3 Pos, Palm, Up; public float Curl, Thumb, Press; }
        public readonly bool Left;
        public readonly List<Frame> Keys = new List<Frame>();

        public HandTrack(bool left) { Left = left; }

        public HandTrack Key(float t, Vector3 pos, Vector3 palm, Vector3 up, float curl, float thumb, float press = 0f)
        {
            Keys.Add(new Frame { T = t, Pos = pos, Palm = palm.normalized, Up = up.normalized, Curl = curl, Thumb = thumb, Press = press });
            Keys.Sort((a, b) => a.T.CompareTo(b.T));
            return this;
        }

        // The hand at share s, eased between its keys; the rotation looks along the palm.
        public Frame At(float s)
        {
            if (Keys.Count == 0) return default;
            if (s <= Keys[0].T) return Keys[0];
            for (int i = 1; i < Keys.Count; i++)
            {
                if (Keys[i].T < s) continue;
                Frame a = Keys[i - 1], b = Keys[i];
                float u = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(a.T, b.T, s));
                return new Frame
                {
                    T = s, Pos = Vector3.Lerp(a.Pos, b.Pos, u),
                    Palm = Vector3.Slerp(a.Palm, b.Palm, u).normalized, Up = Vector3.Slerp(a.Up, b.Up, u).normalized,
                    Curl = Mathf.Lerp(a.Curl, b.Curl, u), Thumb = Mathf.Lerp(a.Thumb, b.Thumb, u), Press = Mathf.Lerp(a.Press, b.Press, u),
                };
            }
            return Keys[Keys.Count - 1];
        }
    }
}
