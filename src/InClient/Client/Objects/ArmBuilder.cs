/*
 * Generates a procedural hand-and-forearm mesh into parallel vertex lists, plus a small
 * orthonormal frame type used to place it. Build clears the lists and appends a series of tubes:
 * the arm along a path from the palm into the forearm, four fingers and a thumb as Catmull-Rom
 * limbs wrapped around a grip of the given radius, and a sleeve over the forearm. It then mirrors
 * X for a left arm. Each tube fills the shared _rings list and the _path/_pathS scratch lists,
 * which Tube turns into vertices and quads. PlaceHand computes a world frame for the hand, and a
 * clamped forearm direction in that frame's local space, from a grip point, grip axis and elbow.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GaldaLix.Client
{
    /// <summary>A local orthonormal frame: local space -> world space.</summary>
    public struct Frame
    {
        /// <summary>
        /// O is the origin and X, Y, Z are the axes; Look makes them unit length and mutually
        /// perpendicular, which LocalPoint and LocalDir rely on to invert Point and Dir with plain
        /// dot products.
        /// </summary>
        public Vector3 O, X, Y, Z;

        /// <summary>
        /// Z is the normalized forward and X is perpendicular to both up and Z. For example,
        /// forward (0,0,1) with up (0,1,0) gives X = (1,0,0) and Y = (0,1,0), the identity frame.
        /// </summary>
        public static Frame Look(Vector3 origin, Vector3 forward, Vector3 up)
        {
            var f = new Frame { O = origin, Z = forward.normalized };
            f.X = Vector3.Cross(up, f.Z).normalized;
            // When up is parallel to forward, the cross product is zero and normalizes to zero, so
            // another up is used: world up, or world right if Z is within about 26 degrees of
            // vertical.
            if (f.X.sqrMagnitude < 0.5f)
                f.X = Vector3.Cross(Mathf.Abs(f.Z.y) < 0.9f ? Vector3.up : Vector3.right, f.Z).normalized;
            // Z and X are already perpendicular unit vectors, so their cross product is unit
            // length without normalizing.
            f.Y = Vector3.Cross(f.Z, f.X);
            return f;
        }
        public Vector3 Point(Vector3 p) => O + X * p.x + Y * p.y + Z * p.z;
        public Vector3 Dir(Vector3 d) => X * d.x + Y * d.y + Z * d.z;
        /// <summary>
        /// The inverse of Point: projects the offset from O onto each axis.
        /// </summary>
        public Vector3 LocalPoint(Vector3 p)
        {
            var d = p - O;
            return new Vector3(Vector3.Dot(d, X), Vector3.Dot(d, Y), Vector3.Dot(d, Z));
        }
        public Vector3 LocalDir(Vector3 d) => new Vector3(Vector3.Dot(d, X), Vector3.Dot(d, Y), Vector3.Dot(d, Z));

        /// <summary>
        /// Composes frames: a frame given in this frame's local space becomes a world frame.
        /// Child(identity) returns this frame.
        /// </summary>
        public Frame Child(Frame local) => new Frame
        {
            O = Point(local.O), X = Dir(local.X), Y = Dir(local.Y), Z = Dir(local.Z)
        };
    }

    /// <summary>
    /// Procedural viewpoint arm: hand, fingers, thumb and sleeve as tubes
    /// with per-vertex colour. The forearm runs toward -Z from the wrist.
    /// Authored for the RIGHT arm; Left mirrors X.
    /// </summary>
    public sealed class ArmBuilder
    {
        /// <summary>
        /// V, N, UV, C and W are parallel per-vertex lists, so index i refers to one vertex in each
        /// of them. Tri holds triangles as index triples into V. Every tube appends to these lists
        /// until Clear is called.
        /// </summary>
        public readonly List<Vector3> V = new List<Vector3>();
        public readonly List<Vector3> N = new List<Vector3>();
        public readonly List<Vector2> UV = new List<Vector2>();
        public readonly List<Color32> C = new List<Color32>();
        /// <summary>
        /// Per-vertex weight: 1 on the fingers and the hand part of the arm, fading to 0 along the
        /// arm between s = 0.084 and 0.134, and 0 on every sleeve vertex.
        /// </summary>
        public readonly List<float> W = new List<float>();
        public readonly List<int> Tri = new List<int>();

        static readonly Color SkinTone = new Color(0.60f, 0.35f, 0.235f);
        static readonly Color NailTone = new Color(0.72f, 0.50f, 0.44f);
        static readonly Color ClothTone = new Color(0.105f, 0.092f, 0.066f);

        // (s, half-width) and (s, half-thickness) key pairs along the arm
        // path, from the palm (s = 0) out to the end of the forearm
        static readonly float[] WidthKeys = {
            0f, 0.0365f, 0.03f, 0.0395f, 0.055f, 0.04f, 0.085f, 0.033f,
            0.105f, 0.0285f, 0.13f, 0.03f, 0.2f, 0.036f, 0.3f, 0.04f, 0.5f, 0.041f
        };
        static readonly float[] ThickKeys = {
            0f, 0.0105f, 0.03f, 0.0135f, 0.055f, 0.0152f, 0.085f, 0.0172f,
            0.105f, 0.0178f, 0.13f, 0.020f, 0.2f, 0.029f, 0.3f, 0.035f, 0.5f, 0.037f
        };

        /// <summary>
        /// One cross section of a tube: centre C, unit axes A and B, half-extents Ra and Rb along
        /// them, and the superellipse power Square. V is the arc-length coordinate, written to UV.y
        /// and passed to shape functions. W, Col and Alpha are copied to each vertex of the ring.
        /// </summary>
        struct Ring
        {
            public Vector3 C, A, B;
            public float Ra, Rb, Square, V, W;
            public Color Col;
            public byte Alpha;
        }

        public void Clear()
        {
            V.Clear(); N.Clear(); UV.Clear(); C.Clear(); W.Clear(); Tri.Clear();
        }

        public void Build(ArmSpec spec)
        {
            // Clearing first makes repeated Build calls replace the mesh instead of appending to
            // it.
            Clear();
            // A fist uses a fixed grip radius of 0.0115 and ignores spec.Grip.
            float grip = spec.Fist ? 0.0115f : spec.Grip;
            Arm(grip, spec.Forearm.normalized);
            Fingers(grip, spec);
            Sleeve(grip, spec.Forearm.normalized);
            // Mirror must run last because it flips every vertex accumulated by the three steps
            // above.
            if (spec.Left) Mirror();
        }

        static float Smooth(float a, float b, float t)
        {
            // Smoothstep: 0 at or below a, 1 at or above b, eased in between. For example,
            // Smooth(0, 1, 0.25) = 0.0625 * 2.5 = 0.15625.
            t = Mathf.Clamp01((t - a) / (b - a));
            return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// Keys alternate s and value. Below the first s it returns the first value and past the
        /// last s the last value; in between it eases from one key to the next. For example, s =
        /// 0.0425 lies halfway from 0.03 to 0.055 in WidthKeys, so the result is halfway from
        /// 0.0395 to 0.04, that is 0.03975.
        /// </summary>
        static float Profile(float s, float[] keys)
        {
            if (s <= keys[0]) return keys[1];
            for (int i = 0; i + 3 < keys.Length; i += 2)
                if (s <= keys[i + 2])
                    return Mathf.Lerp(keys[i + 1], keys[i + 3], Smooth(keys[i], keys[i + 2], s));
            return keys[keys.Length - 1];
        }

        readonly List<Ring> _rings = new List<Ring>();
        readonly List<Vector3> _path = new List<Vector3>();
        readonly List<float> _pathS = new List<float>();
        /// <summary>
        /// Tube writes ring count times sides positions here, so that product must not exceed
        /// 10240. _ctrl and _rad hold Limb's five control points and radii.
        /// </summary>
        readonly Vector3[] _grid = new Vector3[10240];
        readonly Vector3[] _ctrl = new Vector3[5];
        readonly float[] _rad = new float[5];

        // path begins in the palm, slightly behind it, and runs to the
        // wrist, bends into the forearm direction and follows it out
        void ArmPath(float r, Vector3 forearm, float step)
        {
            // Arm and Sleeve both call this with the same arguments, so they get identical paths
            // and their rings line up. r is the grip radius.
            var cPos = new Vector3(r + 0.0185f, 0f, -0.007f); // palm start
            var wrist = WristPoint(r);
            var exitTan = new Vector3(0f, 0f, -1f);           // leaves the wrist along -Z
            _path.Clear(); _pathS.Clear();
            // The s assigned here is the loop parameter, not measured length. With step 0.006 it
            // advances by 0.0036 from -0.008 and stops before WristS, giving 29 points; the wrist
            // point itself is added by the flare loop.
            for (float s = -0.008f; s < WristS; s += step * 0.6f) // straight run from the palm to the wrist
            {
                float t = (s + 0.008f) / (WristS + 0.008f);
                _path.Add(Vector3.Lerp(cPos + new Vector3(0f, 0f, 0.008f), wrist, t));
                _pathS.Add(s);
            }
            // wrist flare: quadratic Bezier turning from -Z into the
            // forearm direction
            var flareP0 = wrist; var flareP1 = wrist + exitTan * 0.030f;
            var flareP2 = flareP1 + forearm * 0.030f;
            float fLen = 0f; var fPrev = flareP0;
            const int flareSteps = 12;
            // All 13 samples add to fLen, so the flare's arc length is measured on the finer
            // polyline, but only the even samples are kept (7 points). The first of these is the
            // wrist at s = WristS.
            for (int i = 0; i <= flareSteps; i++)
            {
                float k = i / (float)flareSteps;
                var p = (1 - k) * (1 - k) * flareP0 + 2 * (1 - k) * k * flareP1 + k * k * flareP2;
                fLen += (p - fPrev).magnitude;
                fPrev = p;
                if (i % 2 == 0) { _path.Add(p); _pathS.Add(WristS + fLen); }
            }
            // forearm: straight along the forearm direction, the step
            // growing with the distance from the flare
            float sbase = WristS + fLen;
            // The step grows from step to 3 * step over the first 0.12 of forearm: 0.006 near the
            // flare, 0.018 beyond it. The path ends once total s would exceed 0.5.
            for (float s = step; sbase + s <= 0.5f; s += Mathf.Lerp(step, step * 3f, Mathf.Clamp01(s / 0.120f)))
            {
                _path.Add(flareP2 + forearm * s);
                _pathS.Add(sbase + s);
            }
        }

        void Arm(float r, Vector3 forearm)
        {
            ArmPath(r, forearm, 0.006f);
            _rings.Clear();
            var seed = new Vector3(0f, 1f, 0f);
            for (int i = 0; i < _path.Count; i++)
            {
                var t = Tangent(i);
                // Removes the tangent component from the previous ring's seed, a
                // parallel-transport step that keeps consecutive rings from twisting around the
                // path.
                seed = (seed - t * Vector3.Dot(seed, t)).normalized;
                var b = Vector3.Cross(t, seed);
                float s = _pathS[i];
                float w = Profile(s, WidthKeys), th = Profile(s, ThickKeys);
                if (s < 0f)
                {
                    // Rounds off the palm end for s < 0. At s = -0.008, arc = sqrt(1 - 0.941^2) =
                    // 0.338, so width is scaled by 0.70 and thickness by 0.338; at s = 0 both
                    // scales are 1.
                    float arc = Mathf.Sqrt(Mathf.Max(0f, 1f - (s / (-0.0085f)) * (s / (-0.0085f))));
                    w *= Mathf.Lerp(0.55f, 1f, arc);
                    th *= Mathf.Max(0.04f, arc);
                }
                // squarer cross section at the hand, rounder along the forearm
                float square = Mathf.Lerp(2.7f, 2.05f, Smooth(0.06f, 0.14f, s));
                float wv = 1f - Smooth(0.084f, 0.134f, s);
                _rings.Add(new Ring { C = _path[i], A = seed, B = b, Ra = w, Rb = th, Square = square, V = s, W = wv, Col = SkinTone, Alpha = 255 });
            }
            Tube(20, ArmShape, true);
        }

        /// <summary>
        /// Pushes each ring point along its radial by d. Cos and sin are the point's angle measured
        /// from the ring's A axis toward its B axis, and s is the ring's arc coordinate.
        /// </summary>
        static Vector3 ArmShape(Vector3 p, Vector3 radial, float cos, float sin, float s)
        {
            float back = Mathf.Max(0f, -sin);
            // back of the hand: a shallow ridge, faded in from the palm
            // and out toward the wrist
            float d = 0f;
            if (s < WristS)
                d += back * 0.0035f * Smooth(0.010f, 0.05f, s) * (1f - Smooth(0.070f, WristS, s));
            // wrist bone: a narrow bump on one quadrant around s = 0.112
            float bone = Mathf.Max(0f, -cos) * Mathf.Max(0f, sin);
            // Gaussian in s: at 0.011 from s = 0.112 the bump is exp(-0.000121 / 0.00012), about
            // 0.37 of its peak height of 0.004.
            d += bone * 0.004f * Mathf.Exp(-((s - 0.112f) * (s - 0.112f)) / 0.00012f);
            // forearm muscle swelling toward the elbow
            d += Mathf.Max(0f, cos * 0.7f + sin * 0.7f) * 0.004f * Smooth(0.14f, 0.28f, s);
            // Tendons only appear on the positive-sin half, before s = 0.104.
            if (s < 0.104f && sin > 0f) // tendon lines across the hand
            {
                // Scales the tendon angles from full spread at the palm to 0.45 at the wrist, so
                // the four ridges converge toward the wrist.
                float ea = Mathf.Lerp(1.0f, 0.45f, Smooth(0f, WristS, s));
                float v = 0f;
                for (int k = 0; k < 4; k++)
                {
                    float ang = TendonAt[k] * ea;
                    // Each tendon is a Gaussian in cos with width 0.09, centred on its scaled
                    // TendonAt value.
                    float g = (cos - ang) / 0.090f; v += Mathf.Exp(-g * g);
                }
                d += v * sin * 0.0011f * Smooth(0.000f, 0.020f, s) * (1f - Smooth(0.060f, WristS, s));
            }
            return p + radial * d;
        }

        static readonly float[] TendonAt = { 0.68f, 0.2f, -0.28f, -0.72f }; // angular centres of the 4 tendons (as cos)

        Vector3 Tangent(int i)
        {
            // Central difference, one-sided at the first and last point. This relies on the path
            // having at least two points.
            int a = Mathf.Max(0, i - 1), b = Mathf.Min(_path.Count - 1, i + 1);
            return (_path[b] - _path[a]).normalized;
        }

        // bend 0 deg = along the second component (local +Z);
        // 90 deg = along local -X
        static Vector2 Bend(float deg)
        {
            // The first component maps to local X and the second to local Z. For example, 180
            // degrees gives (0, -1), pointing back along -Z.
            float r = deg * Mathf.Deg2Rad;
            return new Vector2(-Mathf.Sin(r), Mathf.Cos(r));
        }

        // solve a segment of length `len` from p so that it wraps around
        // a grip of radius `d` about the origin
        internal static Vector2 Curl(Vector2 p, float len, float d, float sign)
        {
            // Picks a direction at angle theta from p such that the segment's midpoint lands at
            // distance d from the origin, then returns the segment's end point.
            float a = p.magnitude; float half = len * 0.5f;
            var dir = p / Mathf.Max(1e-5f, a);
            var perp = new Vector2(-dir.y, dir.x) * sign;
            // cos(theta) where theta is the segment's angle against p:
            // d^2 = a^2 + half^2 + 2*a*half*cos(theta)
            float cosTheta = (d * d - a * a - half * half) / (2f * a * half);
            // If even the midpoint cannot get that close, it retries so that the end point aims
            // for distance d instead.
            if (cosTheta < -1f)
                cosTheta = (d * d - a * a - len * len) / (2f * a * len);
            // The upper limit of 0.35 keeps each segment within about 70 degrees of pointing
            // straight outward, so the chain keeps turning around the grip. For example, a = 0.04,
            // len = 0.04 and d = 0.04 give cosTheta = -0.0004 / 0.0016 = -0.25.
            cosTheta = Mathf.Clamp(cosTheta, -1f, 0.35f);
            float sinTheta = Mathf.Sqrt(1f - cosTheta * cosTheta);
            // Perp is dir rotated 90 degrees counter-clockwise for sign 1 and clockwise for -1, so
            // the fingers (1) and the thumb (-1) wrap in opposite directions.
            var tangent = dir * cosTheta + perp * sinTheta;
            return p + tangent * len;
        }

        struct FingerDef
        {
            /// <summary>
            /// The knuckle is placed at (r + X, Y, Z). L1 to L3 are the phalanx lengths, and R0 to
            /// R3 are radii used for the curl clearance and the tube.
            /// </summary>
            public float Y, Z, X;
            public float L1, L2, L3;
            public float R0, R1, R2, R3;
        }

        static readonly FingerDef[] Defs =
        {
            new FingerDef { Y = 0.0265f, Z = -0.002f, X = 0.0195f, L1 = 0.044f, L2 = 0.026f, L3 = 0.021f, R0 = 0.0094f, R1 = 0.0086f, R2 = 0.0079f, R3 = 0.0071f }, // index
            new FingerDef { Y = 0.0075f, Z =  0.001f, X = 0.020f,  L1 = 0.048f, L2 = 0.030f, L3 = 0.023f, R0 = 0.0097f, R1 = 0.0089f, R2 = 0.0081f, R3 = 0.0073f }, // middle
            new FingerDef { Y = -0.0115f,Z = -0.003f, X = 0.0193f, L1 = 0.045f, L2 = 0.028f, L3 = 0.022f, R0 = 0.0091f, R1 = 0.0083f, R2 = 0.0076f, R3 = 0.0069f }, // ring
            new FingerDef { Y = -0.0285f,Z = -0.011f, X = 0.0175f, L1 = 0.035f, L2 = 0.021f, L3 = 0.019f, R0 = 0.0081f, R1 = 0.0074f, R2 = 0.0068f, R3 = 0.0062f }, // little
        };

        /// <summary>
        /// Builds one tube through five control points. Sampling gives 14 spline points and 6 cap
        /// points, 20 rings in total, with radii interpolated from ra to re. It writes vertices
        /// with Tube and then recolours only the vertices it just added.
        /// </summary>
        void Limb(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 e, float ra, float rb, float rc, float rd, float re, int sides, bool nail)
        {
            _ctrl[0] = a; _ctrl[1] = b; _ctrl[2] = c; _ctrl[3] = d; _ctrl[4] = e;
            _rad[0] = ra; _rad[1] = rb; _rad[2] = rc; _rad[3] = rd; _rad[4] = re;
            _path.Clear();
            _pathS.Clear();
            var cum = new List<float>(32);
            float total = 0; var prev = a;
            for (int i = 0; i < 4; i++)
            {
                var p0 = _ctrl[Mathf.Max(0, i - 1)]; var p1 = _ctrl[i];
                // The first span repeats a as its previous point, and the last span uses e
                // extended by (e - d) as its next point, so the curve still passes through the end
                // control points.
                var p2 = _ctrl[i + 1]; var p3 = i + 2 <= 4 ? _ctrl[i + 2] : _ctrl[4] + (_ctrl[4] - _ctrl[3]);
                // the first span gets fewer samples than the others
                int steps = i == 0 ? 2 : 4;
                for (int k = 0; k < steps; k++)
                {
                    float t = k / (float)steps;
                    var pt = CatmullRom(p0, p1, p2, p3, t);
                    total += (pt - prev).magnitude; prev = pt;
                    _path.Add(pt); _pathS.Add(total);
                    // Adds a 6 percent waist at mid-span (factor 0.94 at t = 0.5) between the
                    // control radii.
                    float rr = Mathf.Lerp(_rad[i], _rad[Mathf.Min(4, i + 1)], t) * (1f - 0.06f * Mathf.Sin(t * Mathf.PI));
                    cum.Add(rr);
                }
            }
            // rounded cap: a quarter circle past the last control point
            // along the last control direction
            var pEnd = _ctrl[4]; var d2 = (_ctrl[4] - _ctrl[3]).normalized;
            float tlen = re * 1.1f;
            // The cap advances 1.1 * re along the last direction while the radius shrinks as cos,
            // down to a minimum of 0.05 * re, so the tip is rounded rather than open.
            for (int k = 0; k <= 5; k++)
            {
                float f = k / 5f * Mathf.PI * 0.5f;
                var pt = pEnd + d2 * (Mathf.Sin(f) * tlen);
                total += (pt - prev).magnitude;
                prev = pt;
                _path.Add(pt); _pathS.Add(total);
                cum.Add(re * Mathf.Max(0.05f, Mathf.Cos(f)));
            }
            _rings.Clear();
            var seed = new Vector3(0f, 1f, 0f);
            float len = total;
            for (int i = 0; i < _path.Count; i++)
            {
                var t = Tangent(i);
                seed = seed - t * Vector3.Dot(seed, t);
                // Fallback used when the transported seed becomes parallel to the tangent and its
                // projection vanishes.
                if (seed.sqrMagnitude < 1e-6f) seed = Vector3.Cross(t, Vector3.right);
                seed.Normalize();
                var bi = Vector3.Cross(t, seed);
                var col = SkinTone;
                // Rb at 94 percent of Ra flattens the limb slightly. The colour set here is
                // replaced by the recolouring pass below.
                _rings.Add(new Ring { C = _path[i], A = seed, B = bi, Ra = cum[i], Rb = cum[i] * 0.94f, Square = 2.1f, V = _pathS[i], W = 1f, Col = col, Alpha = 255 });
            }
            int start = V.Count;
            Tube(sides, null, false);
            // recolour by the final normals against the horizontal radial:
            // nail near the tip, darker skin facing outward, lighter inward
            for (int vi = start; vi < V.Count; vi++)
            {
                var p = V[vi];
                var nrm = N[vi];
                // The horizontal direction away from the Y axis, the grip centre that the fingers
                // wrap around, so sign is positive on faces turned away from the grip.
                var radial = new Vector3(p.x, 0, p.z).normalized;
                float sign = Vector3.Dot(nrm, radial);
                float sV = UV[vi].y;
                var col = SkinTone;
                // The nail only covers the last 0.016 of arc length. Otherwise inward faces
                // lighten: at sign = -0.3, Smooth(0, -0.6, -0.3) = 0.5, giving a 0.2 blend toward
                // the lighter tone.
                if (nail && sV > len - 0.016f && sign > 0.45f) col = Color.Lerp(col, NailTone, Smooth(0.45f, 0.7f, sign));
                else if (sign > 0.30f) col = Color.Lerp(col, new Color(0.56f, 0.30f, 0.21f), 0.35f * Smooth(0.3f, 0.8f, sign));
                else col = Color.Lerp(col, new Color(0.66f, 0.40f, 0.29f), 0.40f * Smooth(0f, -0.6f, sign));
                C[vi] = ToC(col, 255);
            }
        }

        void Fingers(float r, ArmSpec spec)
        {
            bool fist = spec.Fist;

            for (int fi = 0; fi < Defs.Length; fi++)
            {
                var def = Defs[fi];
                // Fraction of each phalanx radius kept as distance from the grip surface in the
                // curl.
                float clearance = fist ? 0.62f : 0.92f;
                var mc = new Vector2(r + def.X, def.Z);
                if (fist) mc = new Vector2(r + def.X - 0.001f, def.Z - 0.004f);
                Vector2 pip, dip, tip;
                // For the index finger, IndexOut takes precedence over the fist pose.
                if (spec.IndexOut && fi == 0)
                {
                    // pointing index finger
                    pip = mc + new Vector2(-0.3f, 0.95f).normalized * def.L1;
                    dip = pip + new Vector2(-0.62f, 0.78f).normalized * def.L2;
                    tip = dip + new Vector2(-0.85f, 0.45f).normalized * def.L3;
                }
                else if (fist)
                {
                    // Fixed bends with a small per-finger increase: index 85/190/258 degrees,
                    // little finger 91/199/267.
                    pip = mc + Bend(85f + fi * 2f) * def.L1;
                    dip = pip + Bend(190f + fi * 3f) * def.L2;
                    tip = dip + Bend(258f + fi * 3f) * def.L3;
                }
                else
                {
                    // wrapped around the grip
                    pip = Curl(mc, def.L1, r + def.R0 * clearance, 1f);
                    dip = Curl(pip, def.L2, r + def.R1 * clearance, 1f);
                    tip = Curl(dip, def.L3, r + def.R2 * clearance, 1f);
                }
                // fingertips converge slightly toward the middle
                float tipY = Mathf.Lerp(def.Y, 0.004f, 0.12f);
                var p1 = new Vector3(mc.x, def.Y, mc.y);
                var p2 = new Vector3(pip.x, Mathf.Lerp(def.Y, tipY, 0.4f), pip.y);
                var p3 = new Vector3(dip.x, Mathf.Lerp(def.Y, tipY, 0.75f), dip.y);
                var p4 = new Vector3(tip.x, tipY, tip.y);
                // The lead-in point lies behind the knuckle inside the palm, so the first thin
                // spline span (0.7 * R0) blends the finger into the hand.
                var p0 = fist ? p1 + new Vector3(-0.007f, 0f, -0.012f) : p1 - (p2 - p1).normalized * 0.014f + new Vector3(-0.004f, 0f, -0.004f);
                Limb(p0, p1, p2, p3, p4, def.R0 * 0.7f, def.R0 * 1.14f, def.R1 * 1.07f, def.R2 * 1.04f, def.R3, 10, true);
            }

            // thumb: curls the other way around the grip
            float b = fist ? r + 0.024f : r + 0.0205f;
            var anchor = new Vector3(r + 0.013f, 0.019f, -0.074f);
            var d   = (fist ? -62f : -74f) * Mathf.Deg2Rad;
            // Thumb base on a circle of radius b + 0.003 at -74 degrees (-62 for a fist) in the XZ
            // plane.
            var eAN = new Vector2(Mathf.Cos(d), Mathf.Sin(d)) * (b + 0.003f);
            var first = Curl(eAN, 0.033f, b, -1f);
            var last  = Curl(first, 0.029f, b + 0.002f,   -1f);
            var knuckle = new Vector3(eAN.x, 0.031f, eAN.y);
            // The lead-in point sits 0.012 behind the anchor, opposite the knuckle. The thumb has
            // 12 sides and no nail.
            Limb(anchor - (knuckle - anchor).normalized * 0.012f, anchor, knuckle, new Vector3(first.x, fist ? 0.028f : 0.0345f, first.y), new Vector3(last.x, fist ? 0.019f : 0.0335f, last.y), 0.0165f, 0.0150f, 0.0112f, 0.0104f, 0.009f, 12, false);
        }

        void Sleeve(float r, Vector3 forearm)
        {
            ArmPath(r, forearm, 0.006f);
            _rings.Clear();
            var seed = new Vector3(0f, 1f, 0f);
            // First path index at or past CuffS, or the last index if none reaches it.
            int cuff = 0;
            while (cuff < _pathS.Count - 1 && _pathS[cuff] < CuffS) cuff++;
            var cuffTan = Tangent(cuff);
            var cuffPos = _path[cuff];
            for (int i = 0; i < _path.Count; i++)
            {
                var t = Tangent(i);
                seed = (seed - t * Vector3.Dot(seed, t)).normalized;
                // The seed is transported through the skipped rings before continuing, so the
                // sleeve's frames match the arm rings at the same s.
                if (i < cuff) continue;
                var b = Vector3.Cross(t, seed);
                float s = _pathS[i];
                // The sleeve is 16 percent wider than the skin plus 0.007 on each axis.
                float w = Profile(s, WidthKeys) * 1.16f + 0.007f, th = Profile(s, ThickKeys) * 1.16f + 0.007f;
                if (i == cuff)
                {
                    // rolled hem: four rings turning from the skin out to the cloth
                    float w0 = Profile(s, WidthKeys) + 0.0015f, th0 = Profile(s, ThickKeys) + 0.0015f;
                    for (int k = 0; k < 4; k++)
                    {
                        // For k = 0, the ring sits 0.002 back from the cuff at radius w0 (skin +
                        // 0.0015); for k = 3, it sits 0.003 forward at radius w + 0.003, with V
                        // rising by up to 0.005.
                        float a = k / 3f * Mathf.PI * 0.5f;
                        float rise = Mathf.Sin(a), fwd = 1f - Mathf.Cos(a);
                        _rings.Add(new Ring { C = cuffPos + cuffTan * (fwd * 0.005f - 0.002f), A = seed, B = b, Ra = Mathf.Lerp(w0, w + 0.003f, rise), Rb = Mathf.Lerp(th0, th + 0.003f, rise), Square = 2f, V = s + fwd * 0.005f, W = 0f, Col = ClothTone * 0.85f, Alpha = 0 });
                    }
                }
                else
                {
                    // slightly thicker band just behind the hem
                    float lip = 1f - Smooth(0.186f, 0.194f, s);
                    // Up to s = 0.186 the lip adds the same 0.003 as the last hem ring, so the
                    // radius continues unbroken past the hem before tapering out by s = 0.194.
                    w += lip * 0.003f; th += lip * 0.003f;
                    _rings.Add(new Ring { C = _path[i], A = seed, B = b, Ra = w, Rb = th, Square = 2f, V = s, W = 0f, Col = ClothTone, Alpha = 0 });
                }
            }
            // Every sleeve vertex gets alpha 0 and weight 0.
            Tube(20, SleeveShape, false);
        }

        static Vector3 SleeveShape(Vector3 p, Vector3 radial, float cos, float sin, float s)
        {
            // No displacement within 0.03 of the cuff; it fades in fully by 0.05.
            float ang = Mathf.Atan2(sin, cos);
            float u = s - CuffS;
            if (u < 0.03f) return p;
            float fade = Smooth(0.03f, 0.05f, u);
            // wrinkles: a few sines over the angle and the distance from the cuff
            float wrinkle = Mathf.Sin(u * 120f + ang * 2f + Mathf.Sin(ang * 3f) * 0.8f) * 0.0022f + Mathf.Sin(u * 52f - ang * 3f + 1.3f) * 0.0018f + Mathf.Sin(ang * 5f + u * 30f) * 0.0009f;
            // Extra outward sag on the negative-sin half, up to 0.0025.
            float sag = Mathf.Max(0f, -sin) * 0.0025f;
            return p + radial * ((wrinkle + sag) * fade);
        }

        // ---------------------------------------------------- generic tube

        delegate Vector3 Shape(Vector3 p, Vector3 radial, float cos, float sin, float s);

        /// <summary>
        /// Uniform Catmull-Rom: returns p1 at t = 0 and p2 at t = 1.
        /// </summary>
        static Vector3 CatmullRom(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t)
        {
            float t2 = t * t, t3 = t2 * t;
            return 0.5f * (2 * p1 + (-p0 + p2) * t +
                (2 * p0 - 5 * p1 + 4 * p2 - p3) * t2 +
                (-p0 + 3 * p1 - 3 * p2 + p3) * t3);
        }

        // superellipse offset: exponent 2 is circular, the arm's
        // square-like profile power is 2.05..2.7; this is what gives
        // the rectangular cross section with rounded corners
        static float SignPow(float x, float e) => Mathf.Sign(x) * Mathf.Pow(Mathf.Abs(x), e);

        /// <summary>
        /// Samples each ring into _grid, optionally reshaped, and fixes a normal orientation. It
        /// then appends sides + 1 vertices per ring and two triangles for each quad between
        /// consecutive rings. Fewer than two rings adds nothing.
        /// </summary>
        void Tube(int sides, Shape shape, bool unused)
        {
            var rings = _rings; int nr = rings.Count;
            if (nr < 2) return;
            for (int ri = 0; ri < nr; ri++)
            {
                var ring = rings[ri];
                // At Square = 2 the exponent is 1 and the ring is an ellipse. At Square = 2.7 it
                // is about 0.74, which pushes the 45-degree point from 0.707 to about 0.774 of the
                // radius.
                float eff = 2f / ring.Square;
                for (int s = 0; s < sides; s++)
                {
                    float ang = s / (float)sides * Mathf.PI * 2f;
                    float cos = Mathf.Cos(ang), sin = Mathf.Sin(ang);
                    var rad = ring.A * cos + ring.B * sin;
                    var p = ring.C + ring.A * (SignPow(cos, eff) * ring.Ra) + ring.B * (SignPow(sin, eff) * ring.Rb);
                    if (shape != null) p = shape(p, rad, cos, sin, ring.V);
                    _grid[ri * sides + s] = p;
                }
            }
            int vbase = V.Count;
            // If the surface normal at the middle ring points toward the ring centre, winding is
            // set to -1 so that every normal points outward.
            int mid = nr / 2;
            float winding = 1f;
            // orient normals outward: compare against the radial at the middle ring
            var cW0 = _grid[mid * sides + 1] - _grid[mid * sides + sides - 1];
            var cV0 = _grid[Mathf.Min(nr - 1, mid + 1) * sides] - _grid[Mathf.Max(0, mid - 1) * sides];
            if (Vector3.Dot(Vector3.Cross(cW0, cV0), _grid[mid * sides] - rings[mid].C) < 0) winding = -1f;

            for (int ri = 0; ri < nr; ri++)
            {
                var ring = rings[ri];
                int prev = Mathf.Max(0, ri - 1), next = Mathf.Min(nr - 1, ri + 1);
                // The seam vertex is emitted twice, at U = 0 and U = 0.2, so that U covers 0 to
                // 0.2 without wrapping.
                for (int s = 0; s <= sides; s++)
                {
                    int si = s % sides;
                    var p = _grid[ri * sides + si];
                    var cW = _grid[ri * sides + (si + 1) % sides] - _grid[ri * sides + (si + sides - 1) % sides];
                    var cV = _grid[next * sides + si] - _grid[prev * sides + si];
                    var nrm = Vector3.Cross(cW, cV) * winding;
                    // Degenerate cross products fall back to the radial offset from the ring
                    // centre.
                    if (nrm.sqrMagnitude < 1e-14f) nrm = p - ring.C;
                    // A collapsed ring uses the path direction: backward at the first ring,
                    // forward at the last.
                    if (cW.sqrMagnitude < 1e-10f) // collapsed ring: fall back to the path direction
                    {
                        var dv = rings[next].C - rings[prev].C;
                        nrm = ri == nr - 1 ? dv : -dv;
                    }
                    V.Add(p);
                    N.Add(nrm.normalized);
                    UV.Add(new Vector2(s / (float)sides * 0.2f, ring.V));
                    C.Add(ToC(ring.Col, ring.Alpha));
                    W.Add(ring.W);
                }
            }
            // winding check against the middle ring's first quad
            int a00 = vbase + mid * (sides + 1), a10 = vbase + (mid + 1) * (sides + 1), a01 = a00 + 1;
            // Compares the geometric normal of the middle ring's first quad with its stored normal
            // to choose triangle order, so the faces agree with the normals.
            bool flip = Vector3.Dot(Vector3.Cross(V[a10] - V[a00], V[a01] - V[a00]), N[a00]) < 0;
            for (int ri = 0; ri < nr - 1; ri++)
                for (int s = 0; s < sides; s++)
                {
                    // Rows are sides + 1 apart; each quad uses the duplicated seam vertex at s =
                    // sides - 1.
                    int i0 = vbase + ri * (sides + 1) + s, i1 = i0 + sides + 1;
                    int i2 = i0 + 1, i3 = i1 + 1;
                    if (!flip) { Tri.Add(i0); Tri.Add(i1); Tri.Add(i2); Tri.Add(i2); Tri.Add(i1); Tri.Add(i3); }
                    else       { Tri.Add(i0); Tri.Add(i2); Tri.Add(i1); Tri.Add(i2); Tri.Add(i3); Tri.Add(i1); }
                }
        }

        /// <summary>
        /// Channels are clamped to 0..255 and truncated. For example, ClothTone * 0.85 has red
        /// 0.089 * 255 = 22.8, stored as 22.
        /// </summary>
        static Color32 ToC(Color c, byte a) => new Color32((byte)Mathf.Clamp(c.r * 255, 0, 255), (byte)Mathf.Clamp(c.g * 255, 0, 255), (byte)Mathf.Clamp(c.b * 255, 0, 255), a);

        /// <summary>
        /// Negating X is a reflection, so two indices of every triangle are swapped to keep front
        /// faces facing out. UVs, colours and weights are unchanged.
        /// </summary>
        void Mirror()
        {
            for (int i = 0; i < V.Count; i++)
            {
                var v = V[i]; v.x = -v.x; V[i] = v;
                var n = N[i]; n.x = -n.x; N[i] = n;
            }
            for (int t = 0; t < Tri.Count; t += 3)
            {
                int tmp = Tri[t + 1]; Tri[t + 1] = Tri[t + 2]; Tri[t + 2] = tmp;
            }
        }

        // ---------------------------------------------------- placement

        public static Vector3 WristPoint(float grip) => new Vector3(grip + 0.021f, -0.001f, -0.094f);
        /// <summary>
        /// WristS equals the wrist's distance along -Z from the palm start. CuffS is where the
        /// sleeve begins, for both Sleeve and SleeveShape.
        /// </summary>
        const float WristS = 0.094f, ArmLength = 0.5f, CuffS = 0.164f;

        /// <summary>
        /// Hand frame at the grip point with Y along the grip axis and -Z
        /// toward the elbow, refined over three passes so the line from the
        /// wrist points at the elbow. Also returns the forearm direction in
        /// the hand's local space, with its yaw and pitch clamped.
        /// </summary>
        public static Frame PlaceHand(Vector3 grip, Vector3 axis, float radius, Vector3 elbow, bool left, out Vector3 forearm)
        {
            // Each pass projects the current guess onto the plane perpendicular to the grip axis,
            // takes the opposite of that as the frame's Z, then re-aims from the resulting wrist
            // point rather than the grip. The wrist's offset from the grip changes the direction,
            // and three passes refine it.
            axis = axis.normalized;
            Frame f = default;
            var guessFwd = (elbow - grip).normalized;
            for (int pass = 0; pass < 3; pass++)
            {
                var t = guessFwd - axis * Vector3.Dot(guessFwd, axis);
                // Fallback used when the elbow lies along the grip axis.
                if (t.sqrMagnitude < 1e-6f) t = Vector3.Cross(axis, Vector3.right);
                var bz = -t.normalized;
                f = Frame.Look(grip, bz, axis);
                var wr = WristPoint(radius); if (left) wr.x = -wr.x;
                guessFwd = (elbow - f.Point(wr)).normalized;
            }
            // For a left arm, local X is flipped so the clamps and the returned forearm are in the
            // right-arm space the mesh is authored in.
            var local = f.LocalDir(guessFwd); if (left) local.x = -local.x;
            // The depth has a floor of 0.2, so an elbow off to the side or ahead gives a bounded
            // angle instead of a swing past 90 degrees.
            float z = Mathf.Max(0.2f, -local.z);
            float yawS = Mathf.Clamp(Mathf.Atan2(local.y, z), -46f * Mathf.Deg2Rad, 30f * Mathf.Deg2Rad);
            float pitchS = Mathf.Clamp(Mathf.Atan2(local.x, z), -35f * Mathf.Deg2Rad, 35f * Mathf.Deg2Rad);
            // A straight-back local direction (0, 0, -1) gives forearm (0, 0, -1). An up-and-back
            // direction at 45 degrees is clamped to 30, giving (0, 0.577, -1), normalized to (0,
            // 0.5, -0.866).
            forearm = new Vector3(Mathf.Tan(pitchS), Mathf.Tan(yawS), -1f).normalized;
            return f;
        }
    }
}
