/*
 * A value-type 3D float vector with component-wise operators, dot and cross products, length and
 * normalization, relying only on System so it works outside the engine.
 */
using System;

namespace GaldaLix.Shared
{
    /// <summary>
    /// Tiny vector type with no engine dependency.
    /// </summary>
    public struct Vec3
    {
        public float X;
        public float Y;
        public float Z;

        public static readonly Vec3 Zero = new Vec3(0f, 0f, 0f);
        public static readonly Vec3 Up = new Vec3(0f, 1f, 0f);
        public static readonly Vec3 Forward = new Vec3(0f, 0f, 1f);
        public static readonly Vec3 Right = new Vec3(1f, 0f, 0f);

        public Vec3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static Vec3 operator +(Vec3 a, Vec3 b) => new Vec3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vec3 operator -(Vec3 a, Vec3 b) => new Vec3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vec3 operator -(Vec3 a) => new Vec3(-a.X, -a.Y, -a.Z);
        public static Vec3 operator *(Vec3 a, float k) => new Vec3(a.X * k, a.Y * k, a.Z * k);
        public static Vec3 operator *(float k, Vec3 a) => new Vec3(a.X * k, a.Y * k, a.Z * k);
        /// <summary>
        /// Dividing by zero gives infinite or NaN components rather than throwing, and IsFinite
        /// below can detect that.
        /// </summary>
        public static Vec3 operator /(Vec3 a, float k) => new Vec3(a.X / k, a.Y / k, a.Z / k);

        public static float Dot(Vec3 a, Vec3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

        /// <summary>
        /// Component formula for the cross product; for example, Cross(Right, Up) = (0·0−0·1,
        /// 0·0−1·0, 1·1−0·0) = (0, 0, 1), which equals Forward.
        /// </summary>
        public static Vec3 Cross(Vec3 a, Vec3 b) => new Vec3(
            a.Y * b.Z - a.Z * b.Y,
            a.Z * b.X - a.X * b.Z,
            a.X * b.Y - a.Y * b.X);

        /// <summary>
        /// The squared length skips the square root, so it can be compared against a squared
        /// threshold.
        /// </summary>
        public float LengthSq => X * X + Y * Y + Z * Z;
        public float Length => MathF.Sqrt(X * X + Y * Y + Z * Z);

        public Vec3 Normalized
        {
            get
            {
                float len = Length;
                // Returns Zero below the 1e-6 threshold instead of dividing by a near-zero length,
                // which would give huge or NaN components.
                return len > 1e-6f ? this / len : Zero;
            }
        }

        public bool IsFinite => float.IsFinite(X) && float.IsFinite(Y) && float.IsFinite(Z);

        public override string ToString() => $"({X:0.00}, {Y:0.00}, {Z:0.00})";
    }
}
