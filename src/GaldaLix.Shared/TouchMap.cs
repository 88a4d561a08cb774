using System;

namespace GaldaLix.Shared
{
    /// <summary>Touch geometry: a thumb on glass is a stick either way, only the pixels under
    /// it are platform business.</summary>
    public static class TouchMap
    {
        /// <summary>Push magnitude past which a pushed-forward stick sprints, 0..1 like every
        /// move axis.</summary>
        public const float SprintPush = 0.92f;

        /// <summary>Forward share of the push needed to sprint: a stick straight up, not up and
        /// aside.</summary>
        public const float SprintForward = 0.6f;

        /// <summary>Joystick deadzone: a thumb drifting off center does nothing.</summary>
        public const float PadDeadZone = 0.22f;

        /// <summary>Stick: <paramref name="dx"/>/<paramref name="dy"/> from the knob's center in
        /// pixels, <paramref name="radius"/> the travel in pixels. Touch screen y grows down,
        /// the engine z grows forward, so pushing up is +z.
        ///
        /// The direction passes through with its own magnitude, capped at full travel: half
        /// travel walks half, a near-full push straight ahead sprints.</summary>
        public static void Stick(float dx, float dy, float radius, out float x, out float z,
            out bool sprint)
        {
            x = z = 0f;
            sprint = false;
            if (radius <= 0f) return;
            float nx = dx / radius, ny = dy / radius;
            float m = (float)Math.Sqrt(nx * nx + ny * ny);
            if (m < 0.0001f) return;
            float mag = Math.Min(m, 1f);
            x = nx / m * mag;
            z = -ny / m * mag;
            sprint = mag > SprintPush && z > SprintForward;
        }

        /// <summary>Nudge pads: outside a radial dead center the push snaps to one of eight
        /// ways, each at full strength, so a diagonal moves as fast as the poles. A
        /// horizontal-only pad reads x alone.</summary>
        public static void Pad(float dx, float dy, float halfSize, bool horizontalOnly,
            out int x, out int z)
        {
            x = z = 0;
            if (halfSize <= 0f) return;
            float nx = dx / halfSize;
            float ny = -dy / halfSize;
            if (horizontalOnly)
            {
                if (Math.Abs(nx) > 0.11f) x = nx > 0f ? 1 : -1;
                return;
            }
            if (nx * nx + ny * ny < PadDeadZone * PadDeadZone) return;
            int oct = (int)Math.Floor((Math.Atan2(ny, nx) * 180.0 / Math.PI + 360.0 + 22.5) % 360.0 / 45.0);
            switch (oct)
            {
                case 0: x = 1; break;
                case 1: x = 1; z = 1; break;
                case 2: z = 1; break;
                case 3: x = -1; z = 1; break;
                case 4: x = -1; break;
                case 5: x = -1; z = -1; break;
                case 6: z = -1; break;
                default: x = 1; z = -1; break;
            }
        }

        /// <summary>Driving on a touch screen: stick forward is gas, back is brake, stick
        /// sideways steers. The buttons add full gas or brake (touch has no analog triggers),
        /// and gas+brake together, or the drift button, is the slide at full throttle.</summary>
        public static void Car(float stickX, float stickZ, bool gas, bool brake,
            bool driftButton, out float throttle, out float steer, out bool drift)
        {
            throttle = Clamp1(stickZ + (gas ? 1 : 0) - (brake ? 1 : 0));
            if (Math.Abs(stickZ) < SprintForward && !gas && !brake) throttle = 0f;
            steer = Clamp1(stickX);
            drift = (gas && brake) || driftButton;
            if (drift) throttle = 1f;
        }

        /// <summary>Mini copter: left stick is yaw and lift, right stick is roll and
        /// pitch.</summary>
        public static void Copter(float leftX, float leftZ, float rightX, float rightZ,
            out float lift, out float yaw, out float pitch, out float roll)
        {
            yaw = Clamp1(leftX);
            lift = Clamp1(leftZ);
            roll = Clamp1(rightX);
            pitch = Clamp1(rightZ);
        }

        private static float Clamp1(float v) => v < -1f ? -1f : v > 1f ? 1f : v;
    }
}
