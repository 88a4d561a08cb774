using System;

namespace GaldaLix.Shared
{
    /// <summary>Gyro-as-mouse aim: tilt the phone to look around, touch keeps firing and
    /// placing.
    ///
    /// Raw gyro shakes in your hands, and shake pointed at is crosshair shake, so every
    /// sample is exponentially smoothed before it becomes motion, and the dead zone swallows
    /// the last of the noise: holding still holds the aim.</summary>
    public sealed class GyroFilter
    {
        /// <summary>Noise floor, rad/s: below it the phone is at rest.</summary>
        public const float DeadZone = 0.030f;

        /// <summary>Smoothing time constant, seconds. Lower reacts quicker and catches more
        /// hand shake; higher is steadier but lags the wrist.</summary>
        public const float Smoothing = 0.045f;

        /// <summary>After a recenter the phone is settling into its new "level": those seconds
        /// report nothing.</summary>
        public const float SettleSeconds = 0.2f;

        private const float Rad2Deg = 57.29578f;

        private float _x;
        private float _y;
        private float _settle;

        /// <summary>Clears the smoothed rates and starts the settle window.</summary>
        public void Recenter()
        {
            _x = _y = 0f;
            _settle = SettleSeconds;
        }

        /// <summary>One sample: rad/s around the phone's x and y axes. In a landscape grip the
        /// signs depend on which way round the phone is held, so they are flipped to match.
        /// Output is this frame's view angles in degrees, already scaled and ready to add into
        /// yaw/pitch.</summary>
        public void Step(float rateX, float rateY, bool landscapeRight, float dt,
            float yawScale, float pitchScale, bool invert,
            out float dYaw, out float dPitch)
        {
            dYaw = dPitch = 0f;
            if (dt <= 0f) return;
            float nx, ny;
            if (landscapeRight)
            {
                nx = -rateX;
                ny = rateY;
            }
            else
            {
                nx = rateX;
                ny = -rateY;
            }
            nx = Dead(nx);
            ny = Dead(ny);
            float k = dt / (Smoothing + dt);
            _x += (nx - _x) * k;
            _y += (ny - _y) * k;
            if (_settle > 0f)
            {
                _settle -= dt;
                return;
            }
            float flip = invert ? -1f : 1f;
            dYaw = -_x * Rad2Deg * dt * yawScale * flip;
            dPitch = -_y * Rad2Deg * dt * pitchScale * flip;
        }

        private static float Dead(float v)
        {
            if (v > DeadZone) return v - DeadZone;
            if (v < -DeadZone) return v + DeadZone;
            return 0f;
        }
    }

    /// <summary>Stick aim assist: while a target stands near the aim, the stick slows a little
    /// and pulls gently toward it, weaker the farther off target and zero past a cone: it
    /// assists a near miss, it does not aim for you.</summary>
    public static class AimAssistMath
    {
        /// <summary>The slowest the stick gets on target, at full strength.</summary>
        public const float MaxSlow = 0.55f;

        /// <summary>Pull toward the target at full strength.</summary>
        public const float MaxPull = 0.35f;

        /// <summary>Cone half angle for a target at <paramref name="distance"/> (metres): wide
        /// up close, clamped so far targets still cost effort to land.</summary>
        public static float Cone(float distance, float radius = 0.6f)
        {
            if (distance <= 0.01f) return 9f;
            float a = (float)(Math.Atan2(radius * 2.2f, distance) * 180.0 / Math.PI);
            return Clamp(a, 2.5f, 9f);
        }

        /// <summary>This frame's speed multiplier from how far off target the aim is.</summary>
        public static float Slowdown(float offDeg, float cone, float strength)
        {
            if (strength <= 0f || cone <= 0f || offDeg >= cone) return 1f;
            float f = 1f - offDeg / cone;
            return 1f - MaxSlow * strength * f;
        }

        /// <summary>Extra rate (degrees/second) toward the target: grows with the offset,
        /// eased toward the cone's edge, and zero outside the cone or right on target.</summary>
        public static float PullRate(float offDeg, float cone, float strength)
        {
            if (strength <= 0f || offDeg >= cone || offDeg < 0.05f) return 0f;
            return offDeg * MaxPull * strength * 6f * (1f - offDeg / cone * 0.5f);
        }

        private static float Clamp(float v, float a, float b) => v < a ? a : v > b ? b : v;
    }
}
