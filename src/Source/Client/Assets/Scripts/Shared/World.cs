using System;

namespace GaldaLix.Shared
{
    /// <summary>
    /// One axis-aligned obstacle, described once and read by everything that
    /// moves, flies or collides.
    /// </summary>
    public sealed class Solid
    {
        public SolidKind Kind;

        /// <summary>
        /// -1 for geometry the world scene owns. >= 0 when a host owns the solid
        /// as its body's shape, and the id is what makes a hit on it mean that host.
        /// </summary>
        public int EntityId;

        public float X0;
        public float X1;
        public float Y0;
        public float Y1;
        public float Z0;
        public float Z1;

        /// <summary>
        /// True when the solid is a disc in plan rather than a box: collides on the
        /// exact circle, while the box stays the broad phase.
        /// </summary>
        public bool Round;

        public bool Platform;

        /// <summary>A short ledge, climbed rather than blocked.</summary>
        public bool LowStep;

        /// <summary>Walked into rather than stepped onto, like leaves.</summary>
        public bool SeeThrough;

        /// <summary>Half a ball over its disc, curving from Y1 down to Y0 at its rim.</summary>
        public bool Dome;

        public byte Tag;

        public float[] Circles;

        public float Mass;

        public float VelX;
        public float VelZ;

        public bool Boxed;

        public bool Driven;

        public float BoxX;
        public float BoxZ;
        public float BoxFX;
        public float BoxFZ;
        public float BoxHL;
        public float BoxHW;

        public float ComX;
        public float ComZ;
        public float YawInertia;
        public float AngVelY;

        internal int Stamp;

        /// <summary>The unit direction of a ridge's segment in plan.</summary>
        public float AxisX;
        public float AxisZ;

        /// <summary>Half the length of a ridge's segment; 0 for anything else.</summary>
        public float HalfLen;

        /// <summary>The radius rolled along a ridge's segment.</summary>
        public float SegR;

        /// <summary>A convex footprint, counter-clockwise in plan: [x0, z0, x1, z1, ...].</summary>
        public float[] Poly;

        /// <summary>Top planes as triples [c, gx, gz]: height c + gx * x + gz * z.</summary>
        public float[] Planes;

        public bool BlocksMove = true;
        public bool Enabled = true;

        // ---- Shapes ----------------------------------------------------------------

        /// <summary>An axis-aligned box.</summary>
        public static Solid Box(SolidKind kind, int id,
            float x0, float x1, float y0, float y1, float z0, float z1)
        {
            return new Solid { Kind = kind, EntityId = id,
                X0 = x0, X1 = x1, Y0 = y0, Y1 = y1, Z0 = z0, Z1 = z1 };
        }

        /// <summary>A disc in plan that stands, from y0 to y1.</summary>
        public static Solid Cylinder(SolidKind kind, int id,
            float x, float z, float r, float y0, float y1)
        {
            return new Solid { Kind = kind, EntityId = id,
                X0 = x - r, X1 = x + r, Y0 = y0, Y1 = y1, Z0 = z - r, Z1 = z + r, Round = true };
        }

        /// <summary>A boulder: a dome over its disc.</summary>
        public static Solid Rock(SolidKind kind, int id,
            float x, float z, float r, float y0, float y1)
        {
            var s = Cylinder(kind, id, x, z, r, y0, y1);
            s.Dome = true;
            return s;
        }

        /// <summary>The radius of its plan disc, or a ridge's rolled radius.</summary>
        public float BaseR => HalfLen > 0f ? SegR : (X1 - X0) * 0.5f;

        /// <summary>
        /// A capsule lying flat along (ax, az): a disc rolled along a horizontal
        /// segment, domed over its cross-section.
        /// </summary>
        public static Solid Ridge(SolidKind kind, int id,
            float x, float z, float ax, float az, float halfLen, float r,
            float y0, float y1)
        {
            float n = MathF.Sqrt(ax * ax + az * az);
            ax /= n; az /= n;
            float ex = MathF.Abs(ax) * halfLen + r;
            float ez = MathF.Abs(az) * halfLen + r;
            return new Solid { Kind = kind, EntityId = id,
                X0 = x - ex, X1 = x + ex, Y0 = y0, Y1 = y1, Z0 = z - ez, Z1 = z + ez,
                Round = true, Dome = true, AxisX = ax, AxisZ = az, HalfLen = halfLen, SegR = r };
        }

        /// <summary>Its top at a plan point: the lowest of Y1 and its planes, with that plane's gradient.</summary>
        public float TopAt(float x, float z) => TopAt(x, z, out _, out _);
        public float TopAt(float x, float z, out float gx, out float gz)
        {
            gx = gz = 0f;
            if (Planes == null) return Y1;
            float best = Y1;
            for (int k = 0; k + 2 < Planes.Length; k += 3)
            {
                float v = Planes[k] + Planes[k + 1] * x + Planes[k + 2] * z;
                if (v >= best) continue;
                best = v; gx = Planes[k + 1]; gz = Planes[k + 2];
            }
            return best;
        }

        /// <summary>
        /// A convex hull: the AABB fields hold its footprint's own bounds, and the
        /// polygon is what collision reads instead — counter-clockwise.
        /// </summary>
        public static Solid Hull(SolidKind kind, int id, float[] poly, float y0, float y1,
            float[] planes = null)
        {
            int n = poly.Length / 2;
            float a = 0f, x0 = float.MaxValue, x1 = float.MinValue, z0 = float.MaxValue, z1 = float.MinValue;
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                a += poly[2 * i] * poly[2 * j + 1] - poly[2 * j] * poly[2 * i + 1];
                x0 = MathF.Min(x0, poly[2 * i]);     x1 = MathF.Max(x1, poly[2 * i]);
                z0 = MathF.Min(z0, poly[2 * i + 1]); z1 = MathF.Max(z1, poly[2 * i + 1]);
            }
            var p = poly;
            if (a < 0f) // flip to counter-clockwise, so every normal below points away
            {
                p = new float[poly.Length];
                for (int i = 0; i < n; i++) { p[2 * i] = poly[2 * (n - 1 - i)]; p[2 * i + 1] = poly[2 * (n - 1 - i) + 1]; }
            }
            return new Solid { Kind = kind, EntityId = id,
                X0 = x0, X1 = x1, Y0 = y0, Y1 = y1, Z0 = z0, Z1 = z1,
                Poly = p, Planes = planes };
        }

        // ---- Hull maths --------------------------------------------------------------

        /// <summary>
        /// Signed distance of (x, z) to a convex counter-clockwise polygon's surface —
        /// negative inside — and the nearest point on it, with the outward normal there.
        /// </summary>
        public static float PolyDistance(float[] p, float x, float z,
            out float cx, out float cz, out float nx, out float nz)
        {
            int n = p.Length / 2;
            bool inside = true;
            float most = float.MinValue;
            int most_i = 0;
            float dist = float.MaxValue;
            cx = x; cz = z;
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                float ax = p[2 * i], az = p[2 * i + 1];
                float ex = p[2 * j] - ax, ez = p[2 * j + 1] - az;
                float len = MathF.Sqrt(ex * ex + ez * ez);
                if (len < 1e-6f) continue;
                // Outward for counter-clockwise: the edge's right-hand normal.
                float fnx = ez / len, fnz = -ex / len;
                float d = (x - ax) * fnx + (z - az) * fnz;
                if (d > 0f) inside = false;
                if (d > most) { most = d; most_i = i; }
                float t = Math.Clamp(((x - ax) * ex + (z - az) * ez) / (len * len), 0f, 1f);
                float qx = ax + ex * t, qz = az + ez * t;
                float dd = (x - qx) * (x - qx) + (z - qz) * (z - qz);
                if (dd < dist) { dist = dd; cx = qx; cz = qz; }
            }
            if (inside)
            {
                int k = most_i, l = (k + 1) % n;
                float ex = p[2 * l] - p[2 * k], ez = p[2 * l + 1] - p[2 * k + 1];
                float len = MathF.Max(1e-6f, MathF.Sqrt(ex * ex + ez * ez));
                nx = ez / len; nz = -ex / len;
                cx = x - nx * most; cz = z - nz * most;
                return most;
            }
            float dd2 = MathF.Sqrt(dist);
            if (dd2 < 1e-6f) { nx = 1f; nz = 0f; return 0f; }
            nx = (x - cx) / dd2; nz = (z - cz) / dd2;
            return dd2;
        }


        /// <summary>
        /// Its footprint: the convex polygon when it has one, else its broad
        /// phase's own rectangle.
        /// </summary>
        public float[] Footprint() =>
            Poly ?? new[] { X0, Z0, X1, Z0, X1, Z1, X0, Z1 };

        /// <summary>
        /// Convex overlap by the separating axis: every edge normal of both polygons must
        /// fail to separate them. Counter-clockwise by the polygons' own construction,
        /// so each outward normal is the edge's right-hand side.
        /// </summary>
        public static bool PolysOverlap(float[] a, float[] b, float margin = 0f)
            => !Separated(a, b, margin) && !Separated(b, a, margin);

        static bool Separated(float[] a, float[] b, float margin)
        {
            int n = a.Length / 2, m = b.Length / 2;
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                float ex = a[2 * j + 1] - a[2 * i + 1], ez = -(a[2 * j] - a[2 * i]);
                float len = MathF.Sqrt(ex * ex + ez * ez);
                if (len < 1e-6f) continue;
                ex /= len; ez /= len; // the outward normal of counter-clockwise a
                float amin = float.MaxValue, amax = float.MinValue,
                      bmin = float.MaxValue, bmax = float.MinValue;
                for (int k = 0; k < n; k++)
                {
                    float v = a[2 * k] * ex + a[2 * k + 1] * ez;
                    amin = MathF.Min(amin, v); amax = MathF.Max(amax, v);
                }
                for (int k = 0; k < m; k++)
                {
                    float v = b[2 * k] * ex + b[2 * k + 1] * ez;
                    bmin = MathF.Min(bmin, v); bmax = MathF.Max(bmax, v);
                }
                if (amax - margin <= bmin || bmax - margin <= amin) return true;
            }
            return false;
        }

        public float CentreX => (X0 + X1) * 0.5f;
        public float CentreZ => (Z0 + Z1) * 0.5f;

        /// <summary>The nearest point of its spine to a point in plan: the centre, or for a ridge the clamped point on its segment.</summary>
        public void Near(float x, float z, out float cx, out float cz)
        {
            cx = (X0 + X1) * 0.5f; cz = (Z0 + Z1) * 0.5f;
            if (HalfLen <= 0f) return;
            float t = Math.Clamp((x - cx) * AxisX + (z - cz) * AxisZ, -HalfLen, HalfLen);
            cx += AxisX * t; cz += AxisZ * t;
        }
        /// <summary>Its radius at a height: the full radius unless domed, shrinking on the dome's curve above Y0; -1 at or past its top.</summary>
        public float RadiusAt(float y)
        {
            float R = BaseR;
            if (!Dome) return R;
            float u = (y - Y0) / (Y1 - Y0);
            if (u >= 1f) return -1f;
            if (u <= 0f) return R;
            return R * MathF.Sqrt(1f - u * u);
        }

        /// <summary>The dome's height at a plan distance from its spine, and its slope there.</summary>
        public float DomeSurface(float d, out float slope)
        {
            float R = BaseR;
            float u = d / R;
            slope = 0f;
            if (u >= 1f) return float.MinValue;
            float root = MathF.Sqrt(1f - u * u);
            slope = (Y1 - Y0) / R * u / MathF.Max(root, 0.05f);
            return Y0 + (Y1 - Y0) * root;
        }
    }
}
