using System.Text;
using UnityEngine;

namespace GaldaLix.Client
{
    /// <summary>
    /// Limits a hand pose is checked against, and the checks that report where a pose breaks them.
    /// </summary>
    public static class HandAnatomy
    {
        /// <summary>
        /// Share of a bone's girth used as its solid core in the collision tests.
        /// </summary>
        public const float Core = 0.8f;

        /// <summary>
        /// How far a joint may run past the ends of its range before the test calls it a fault.
        /// </summary>
        public const float RangeSlack = 3f;

        /// <summary>
        /// How far a middle or tip joint may bend sideways off its flexion axis, in degrees.
        /// </summary>
        public const float SideOuter = 6f;

        /// <summary>
        /// and the same for a finger's root.
        /// </summary>
        public const float SideRoot = 12f;

        /// <summary>
        /// and no more twist than this about a bone's own axis, in degrees.
        /// </summary>
        public const float Twist = 10f;

        /// <summary>
        /// How far a tip joint may stray from two thirds of its middle joint's bend, in degrees.
        /// </summary>
        public const float Coupling = 22f;

        /// <summary>
        /// How far the thumb's root may swing off its flexion axis, in degrees.
        /// </summary>
        public const float ThumbCone = 45f;

        /// <summary>
        /// Decomposes the rotation of bone <paramref name="i"/> of <paramref name="rig"/> relative
        /// to its bind pose into flexion about its flexion axis, sideways bend off that axis, and
        /// twist about the bone's own direction, all in degrees.
        /// </summary>
        public static void Angles(HandRig rig, int i, out float flex, out float side, out float twist)
        {
            Quaternion delta = Quaternion.Inverse(rig.Bind[i]) * rig.Bone[i].localRotation;
            Vector3 local = rig.End[i].normalized;
            Vector3 ax = rig.Flex[i].normalized;
            Vector3 v = new Vector3(delta.x, delta.y, delta.z);
            Vector3 axial = local * Vector3.Dot(v, local);
            Quaternion tw = new Quaternion(axial.x, axial.y, axial.z, delta.w);
            float tn = Mathf.Sqrt(tw.x * tw.x + tw.y * tw.y + tw.z * tw.z + tw.w * tw.w);
            twist = tn < 1e-6f ? 0f : 2f * Mathf.Acos(Mathf.Clamp01(Mathf.Abs(tw.w / tn))) * Mathf.Rad2Deg;
            Vector3 dir = delta * local;
            side = Mathf.Asin(Mathf.Clamp(Vector3.Dot(dir, ax), -1f, 1f)) * Mathf.Rad2Deg;
            Vector3 on = (dir - ax * Vector3.Dot(dir, ax)).normalized;
            flex = Vector3.SignedAngle(local, on, ax);
        }

        /// <summary>
        /// How many of <paramref name="rig"/>'s joints leave their range, bend sideways, twist, or
        /// have a tip that does not follow its middle joint; each fault is written on
        /// <paramref name="sb"/> under <paramref name="tag"/>.
        /// </summary>
        public static int CheckJoints(HandRig rig, StringBuilder sb, string tag)
        {
            if (rig == null || !rig.Valid) return 0;
            int errors = 0;
            float[] flex = new float[15];
            for (int i = 0; i < 15; i++)
            {
                Angles(rig, i, out float f, out float side, out float twist);
                flex[i] = f;
                int finger = i / 3;
                int k = i % 3;
                string name = Name(i);
                bool thumb = finger == 4;
                if (f < HandRig.MinOf(i) - RangeSlack || f > HandRig.MaxOf(i) + RangeSlack)
                {
                    errors++;
                    sb?.AppendLine($"FAIL {tag}: {name} bent {f:0}° (range {HandRig.MinOf(i):0}..{HandRig.MaxOf(i):0}°)");
                }
                if (thumb && k == 0)
                {
                    if (Mathf.Abs(side) > ThumbCone)
                    {
                        errors++;
                        sb?.AppendLine($"FAIL {tag}: thumb root swung {side:0}° out of its cone");
                    }
                }
                else if (Mathf.Abs(side) > (k == 0 ? SideRoot : SideOuter))
                {
                    errors++;
                    sb?.AppendLine($"FAIL {tag}: {name} bent sideways {side:0}°");
                }
                if (twist > Twist && !(thumb && k == 0))
                {
                    errors++;
                    sb?.AppendLine($"FAIL {tag}: {name} twisted {twist:0}°");
                }
            }
            for (int finger = 0; finger < 4; finger++)
            {
                float mid = flex[HandRig.Id(finger, 1)];
                float tip = flex[HandRig.Id(finger, 2)];
                if (mid <= 20f || Mathf.Abs(tip - mid * 0.67f) <= Coupling) continue;
                errors++;
                sb?.AppendLine($"FAIL {tag}: {Name(HandRig.Id(finger, 2))} {tip:0}° against the middle joint's {mid:0}° (should follow it, about two thirds)");
            }
            return errors;
        }

        public static int CheckCollisions(HandRig rig, HandRig other, StringBuilder sb, string tag)
        {
            if (rig == null || !rig.Valid) return 0;
            int errors = 0;
            for (int a = 0; a < 15; a++)
            for (int b = a + 1; b < 15; b++)
            {
                int fe = a / 3;
                int fo = b / 3;
                if (fe == fo) continue;
                bool thumb = fe == 4 || fo == 4;
                bool neighbour = !thumb && Mathf.Abs(fe - fo) == 1;
                // finger roots are not tested against each other, nor the thumb's root against anything
                if (!thumb && (a % 3 == 0 || b % 3 == 0)) continue;
                if (thumb && (a == HandRig.Id(4, 0) || b == HandRig.Id(4, 0))) continue;
                float limit = thumb
                    ? 0.004f
                    : neighbour
                        ? 0.0045f
                        : 0.003f;
                float overlap = Overlap(rig.A(a), rig.B(a), rig.GirthW(a) * Core,
                                        rig.A(b), rig.B(b), rig.GirthW(b) * Core);
                if (overlap <= limit) continue;
                errors++;
                sb?.AppendLine($"FAIL {tag}: {Name(a)} through {Name(b)} ({overlap * 1000f:0.0} mm)");
            }
            if (other != null && other.Valid)
            {
                for (int a = 0; a < 15; a++)
                {
                    for (int b = 0; b < 15; b++)
                    {
                        float overlap = Overlap(rig.A(a), rig.B(a), rig.GirthW(a) * Core,
                                                other.A(b), other.B(b), other.GirthW(b) * Core);
                        if (overlap <= 0.003f) continue;
                        errors++;
                        sb?.AppendLine($"FAIL {tag}: {Name(a)} through the other hand's {Name(b)} ({overlap * 1000f:0.0} mm)");
                    }
                    PalmOf(other, out Vector3 b0, out Vector3 b1, out float br);
                    float palm = Overlap(rig.A(a), rig.B(a), rig.GirthW(a) * Core, b0, b1, br);
                    if (palm > 0.003f)
                    {
                        errors++;
                        sb?.AppendLine($"FAIL {tag}: {Name(a)} through the other hand's palm ({palm * 1000f:0.0} mm)");
                    }
                }
            }
            return errors;
        }

        /// <summary>
        /// The palm as a capsule running from near the wrist toward the middle finger's root.
        /// </summary>
        public static void PalmOf(HandRig h, out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 knuckle = h.A(HandRig.Id(1, 0));
            a = Vector3.Lerp(h.Hand.position, knuckle, 0.25f);
            b = Vector3.Lerp(h.Hand.position, knuckle, 0.85f);
            r = h.GirthW(HandRig.Id(1, 0)) * 1.1f;
        }

        /// <summary>
        /// Depth two capsules reach into each other; negative when they are apart.
        /// </summary>
        public static float Overlap(Vector3 a0, Vector3 a1, float ra, Vector3 b0, Vector3 b1, float rb)
        {
            SegSeg(a0, a1, b0, b1, out Vector3 c1, out Vector3 c2);
            return ra + rb - Vector3.Distance(c1, c2);
        }

        private static void SegSeg(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2,
            out Vector3 c1, out Vector3 c2)
        {
            Vector3 d1 = q1 - p1;
            Vector3 d2 = q2 - p2;
            Vector3 r = p1 - p2;
            float a = Vector3.Dot(d1, d1);
            float e = Vector3.Dot(d2, d2);
            float f = Vector3.Dot(d2, r);
            if (a <= 1e-10f && e <= 1e-10f) { c1 = p1; c2 = p2; return; }
            float s, t;
            if (a <= 1e-10f)
            {
                s = 0f;
                t = Mathf.Clamp01(f / e);
            }
            else
            {
                float c = Vector3.Dot(d1, r);
                if (e <= 1e-10f)
                {
                    t = 0f;
                    s = Mathf.Clamp01(-c / a);
                }
                else
                {
                    float b = Vector3.Dot(d1, d2);
                    float denom = a * e - b * b;
                    s = denom > 1e-10f ? Mathf.Clamp01((b * f - c * e) / denom) : 0f;
                    t = (b * s + f) / e;
                    if (t < 0f)
                    {
                        t = 0f;
                        s = Mathf.Clamp01(-c / a);
                    }
                    else if (t > 1f)
                    {
                        t = 1f;
                        s = Mathf.Clamp01((b - c) / a);
                    }
                }
            }
            c1 = p1 + d1 * s;
            c2 = p2 + d2 * t;
        }

        private static readonly string[] Fingers = { "index", "middle", "ring", "little", "thumb" };

        private static readonly string[] JointNames = { "root", "middle", "tip" };

        public static string Name(int i) => Fingers[i / 3] + " " + JointNames[i % 3];
    }
}
