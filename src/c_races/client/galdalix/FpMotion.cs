/*
 * Holds a traced held-item animation, loaded from JSON text assets: per-frame hand poses, elbow,
 * shoulder and finger-curl samples, and named event times. Get loads a clip by name from the
 * FpClips resource folder, checks its size and caches the outcome, storing a failed load as null.
 * The sampling methods map a time to a pair of frames through Frame and interpolate linearly,
 * using Slerp for rotations.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GaldaLix.Client {
    [System.Serializable]
    public sealed class FpClip {
        [System.Serializable]
        public struct FpEvent {
            public string name;
            public float t;
        }

        public string name;
        public string source;
        public float length;
        public int frames;
        public float fps = 30f;
        /// <summary>
        /// Arrays are flat per frame: r and l hold seven floats (position xyz, rotation xyzw),
        /// er/el and sr/sl hold three, and cr/cl hold five curl values.
        /// </summary>
        public float[] r;
        public float[] l;
        public float[] er;
        public float[] el;
        public float[] sr;
        public float[] sl;
        public float[] cr;
        public float[] cl;
        public FpEvent[] events;

        private static readonly Dictionary<string, FpClip> Cache = new Dictionary<string, FpClip>();
        /// Kill switch
        public static bool Enabled = true;

        /// The authored trace for a held-item animation
        public static FpClip Get(string name) {
            // With the switch off, nothing is loaded or cached.
            if (!Enabled || string.IsNullOrEmpty(name)) {
                return null;
            }
            if (Cache.TryGetValue(name, out FpClip c)) {
                return c;
            }
            TextAsset a = Resources.Load<TextAsset>("FpClips/" + name);
            c = null;
            if (a != null) {
                try {
                    c = JsonUtility.FromJson<FpClip>(a.text);
                } catch (System.Exception e) {
                    Debug.LogWarning("FpClip " + name + ": " + e.Message);
                    c = null;
                }
                // A clip needs at least two frames and seven floats per frame in r, or it is
                // treated as absent.
                if (c is not null && (c.frames < 2 || c.r is null || c.r.Length < c.frames * 7)) {
                    c = null;
                }
            }
            // Absent or rejected clips are cached as null too, so a missing name is looked up in
            // Resources only once.
            Cache[name] = c;
            return c;
        }

        /// A named moment, or the fallback
        public float Event(string evt, float fallback = -1f) {
            if (events is not null) {
                foreach (FpEvent e in events) {
                    // The first event with a matching name wins.
                    if (e.name == evt) {
                        return e.t;
                    }
                }
            }
            return fallback;
        }

        public bool Has(string evt) {
            // Negative times count as absent, since the default fallback is -1.
            return Event(evt) >= 0f;
        }

        /// A moment as a 0..1 share of the authored clip
        public float Share(string evt, float fallback = -1f) {
            float t = Event(evt);
            // Example: an event at 0.5 s in a 2 s clip gives 0.25, while a missing event or a zero
            // length gives the fallback.
            return t >= 0f && length > 0f ? t / length : fallback;
        }

        // ---- sampling ------------------------------------------------

        private void Frame(float t, out int i, out float f) {
            // Time is clamped to the clip, and i is capped at frames - 2 so that i + 1 stays a
            // valid frame. Example: 10 frames at 30 fps with t at 0.3 gives x = 9, i = 8 and f =
            // 1, which lands exactly on the last frame.
            float x = Mathf.Clamp(t, 0f, length) * fps;
            i = Mathf.Min(frames - 2, Mathf.FloorToInt(x));
            f = Mathf.Clamp01(x - i);
        }

        private static Pose PoseAt(float[] a, int i) {
            int k = i * 7;
            return new Pose(new Vector3(a[k], a[k + 1], a[k + 2]),
                new Quaternion(a[k + 3], a[k + 4], a[k + 5], a[k + 6]));
        }

        private static Vector3 PointAt(float[] a, int i) {
            int k = i * 3;
            return new Vector3(a[k], a[k + 1], a[k + 2]);
        }

        /// One hand in the camera's own frame
        public Pose Hand(bool left, float t) {
            float[] arr = left ? l : r;
            Frame(t, out int i, out float f);
            Pose a = PoseAt(arr, i);
            Pose b = PoseAt(arr, i + 1);
            return new Pose(Vector3.Lerp(a.position, b.position, f),
                Quaternion.Slerp(a.rotation, b.rotation, f));
        }

        /// An elbow's traced point at a time
        public Vector3 Elbow(bool left, float t) {
            return Point(left ? el : er, t);
        }

        /// A shoulder's traced point at a time
        public Vector3 Shoulder(bool left, float t) {
            return Point(left ? sl : sr, t);
        }

        private Vector3 Point(float[] a, float t) {
            // Missing or short point traces read as the origin.
            if (a is null || a.Length < frames * 3) {
                return Vector3.zero;
            }
            Frame(t, out int i, out float f);
            return Vector3.Lerp(PointAt(a, i), PointAt(a, i + 1), f);
        }

        public float Curl(bool left, int finger, float t) {
            float[] a = left ? cl : cr;
            if (a is null || a.Length < frames * 5) {
                // Without curl data, each finger reads 0.8.
                return 0.8f;
            }
            Frame(t, out int i, out float f);
            return Mathf.Lerp(a[i * 5 + finger], a[(i + 1) * 5 + finger], f);
        }

        public float Curl(bool left, float t) {
            // Averages fingers 0 to 3 of the five stored per frame.
            return (Curl(left, 0, t) + Curl(left, 1, t) + Curl(left, 2, t) + Curl(left, 3, t)) * 0.25f;
        }

        /// The left hand in the right hand's frame
        public Pose LeftInRight(float t) {
            Pose r = Hand(false, t);
            Pose l = Hand(true, t);
            Quaternion inv = Quaternion.Inverse(r.rotation);
            // Gives the left hand's offset and rotation in the right hand's local frame at the
            // same time.
            return new Pose(inv * (l.position - r.position), inv * l.rotation);
        }

        /// How far one hand moves and turns between two times
        public void Delta(bool left, float from, float t, out Vector3 move, out Quaternion turn) {
            Pose a = Hand(left, from);
            Pose b = Hand(left, t);
            move = b.position - a.position;
            // turn is in the parent frame: applying it before a's rotation gives b's rotation.
            turn = b.rotation * Quaternion.Inverse(a.rotation);
        }

        /// Left/right mirror of a pose
        public static Pose Mirror(Pose p) {
            // Reflects across the YZ plane: the position's x is negated, and the rotation's y and
            // z components are negated.
            return new Pose(new Vector3(-p.position.x, p.position.y, p.position.z),
                new Quaternion(p.rotation.x, -p.rotation.y, -p.rotation.z, p.rotation.w));
        }
    }
}
