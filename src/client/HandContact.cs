using UnityEngine;

namespace GaldaLix.Client
{
    // The grip solve: given a hand's pose copy and what it holds, how far each joint curls so
    // the fingers close on the shape and stop at its skin; and how far a palm sits off a shape.
    // Pure reads of a HandPose and a GripTarget snapshot, so it runs on worker threads.
    public static class HandContact
    {
        const float Reach = 0.05f;
        // How the three joints of a finger share a closing curl (the tip follows the middle
        // joint by about two thirds, as a real finger does), fingers then thumb.
        static readonly float[] Share = { 0.8f, 1f, 0.7f, 0.6f, 0.8f, 0.8f };

        public static void Solve(HandPose pose, GripTarget target, in GripRequest req, float[] flex, float[] side)
        {
            for (int f = 0; f < 5; f++)
            {
                // A fan spreads the finger roots apart; the thumb keeps its own line.
                float spread = f < 4 ? req.Fan * (0.5f - f / 3f) : 0f;
                for (int k = 0; k < 3; k++) side[HandRig.Id(f, k)] = k == 0 ? spread : 0f;
                if (f == 0 && req.Index != IndexMode.Wrap) Reach0(pose, target, req, flex, side);
                else Close(pose, target, f, req.Squeeze, f == 4 && req.Thumb == ThumbMode.Along ? 0.3f : 1f, flex, side);
            }
        }

        static float Curl(int i, float t) => HandRig.MaxOf(i) * t * Share[(i / 3 == 4 ? 3 : 0) + i % 3];

        static void Pose(HandPose pose, int f, float t, float[] flex, float[] side)
        {
            for (int k = 0; k < 3; k++)
            {
                int i = HandRig.Id(f, k);
                flex[i] = Curl(i, t);
                pose.Set(i, flex[i], side[i]);
            }
        }

        // How deep the finger's segments from joint `from` on reach into the target (positive in).
        static float Depth(HandPose pose, GripTarget target, int f, int from)
        {
            float worst = float.NegativeInfinity;
            for (int k = from; k < 3; k++)
            {
                int i = HandRig.Id(f, k);
                Vector3 a = pose.A(i), b = pose.B(i);
                float r = pose.GirthW(i);
                for (int s = 0; s <= 3; s++)
                    worst = Mathf.Max(worst, r - target.Distance(Vector3.Lerp(a, b, s / 3f), Reach));
            }
            return worst;
        }

        // Curl the whole finger until it touches, then each outer joint on its own until it does.
        static void Close(HandPose pose, GripTarget target, int f, float squeeze, float limit, float[] flex, float[] side)
        {
            float lo = 0f, hi = -1f;
            Pose(pose, f, 0f, flex, side);
            if (Depth(pose, target, f, 0) > squeeze) return;    // already against it: stay open
            for (float t = 0.04f; t <= limit + 1e-4f; t += 0.04f)
            {
                Pose(pose, f, t, flex, side);
                if (Depth(pose, target, f, 0) > squeeze) { hi = t; break; }
                lo = t;
            }
            if (hi < 0f) { Pose(pose, f, lo, flex, side); return; }   // nothing to close on
            for (int n = 0; n < 5; n++)
            {
                float mid = (lo + hi) * 0.5f;
                Pose(pose, f, mid, flex, side);
                if (Depth(pose, target, f, 0) > squeeze) hi = mid; else lo = mid;
            }
            Pose(pose, f, lo, flex, side);
            for (int k = 1; k < 3 && limit >= 1f; k++)
            {
                int i = HandRig.Id(f, k);
                float start = flex[i], a = start, b = HandRig.MaxOf(i);
                float tip = k == 1 ? flex[i + 1] : 0f;
                void At(float x)
                {
                    pose.Set(i, x, side[i]);
                    if (k == 1) pose.Set(i + 1, tip + (x - start) * 0.67f, side[i + 1]);
                }
                At(b);
                if (Depth(pose, target, f, k) <= squeeze) { a = b; }
                else for (int n = 0; n < 6; n++)
                {
                    float mid = (a + b) * 0.5f;
                    At(mid);
                    if (Depth(pose, target, f, k) > squeeze) b = mid; else a = mid;
                }
                At(a);
                flex[i] = a;
                if (k == 1) flex[i + 1] = tip + (a - start) * 0.67f;
            }
        }

        // The index on the trigger puts its tip pad on the point; at rest its middle segment lies
        // by the point, straight along the frame.
        static void Reach0(HandPose pose, GripTarget target, in GripRequest req, float[] flex, float[] side)
        {
            bool trigger = req.Index == IndexMode.Trigger;
            Vector3 point = req.Point;
            float best = float.MaxValue, bestT = 0f;
            float Miss(float t)
            {
                Pose(pose, 0, t, flex, side);
                Vector3 at = trigger ? pose.B(2) - pose.PadDir(2) * pose.Radius(2) * 0.5f
                    : Vector3.Lerp(pose.A(1), pose.B(1), 0.5f);
                return Vector3.Distance(at, point);
            }
            for (float t = 0f; t <= (trigger ? 1f : 0.5f) + 1e-4f; t += 0.05f)
            {
                float m = Miss(t);
                if (m < best) { best = m; bestT = t; }
            }
            for (float d = 0.025f; d > 0.002f; d *= 0.5f)
                foreach (float t in new[] { bestT - d, bestT + d })
                {
                    if (t < 0f || t > 1f) continue;
                    float m = Miss(t);
                    if (m < best) { best = m; bestT = t; }
                }
            Pose(pose, 0, bestT, flex, side);
        }

        // How far along -normal (after the -shift slide) the palm's skin points move so they just
        // touch the target: the first seat from `min` up to `max` at which none is inside.
        public static float SeatPoints(Vector3[] pts, GripTarget target, Vector3 normal, Vector3 shift,
            float step, float min, float max)
        {
            if (pts == null || pts.Length == 0 || target == null) return 0f;
            step = Mathf.Max(step, 1e-4f);
            float Gap(float s)
            {
                float g = float.MaxValue;
                for (int i = 0; i < pts.Length; i++)
                    g = Mathf.Min(g, target.Distance(pts[i] - shift - normal * s, Reach));
                return g;
            }
            // Coarse steps first, then the fine ones inside the coarse step that cleared.
            float coarse = step * 4f;
            for (float s = min; s <= max + 1e-6f; s += coarse)
            {
                if (Gap(s) >= 0f)
                {
                    for (float x = Mathf.Max(min, s - coarse + step); x < s; x += step)
                        if (Gap(x) >= 0f) return x;
                    return s;
                }
            }
            return max;
        }
    }
}
