using System; using System.Numerics;

/* Pure-math core of the first-person model's weapon language: a damped per-axis spring (landing hit, look sway), the walk-cycle gait and the hipfire/ADS/strafe/sprint/wall composition. No Unity types; depends only on System.Numerics */
namespace GaldaLix.Shared {
    /* Analytic damped spring for under-damped zeta; zeta >= 0.9999 uses the coincident-pole form, where the damped formula is 0/0. omega sets how fast the axis settles (~11 landing, ~16 sway); zeta = 1 never overshoots */
    public struct ViewSpring {
        public float X, V;
        public void Step(float target, float omega, float zeta, float dt) {
            if (dt <= 0) return;
            float x = X - target, v = V;
            if (zeta >= .9999f) { float e = MathF.Exp(-omega * dt), c = v + omega * x; X = target + (x + c * dt) * e; V = (v - c * omega * dt) * e; return; }
            float alpha = zeta * omega, freq = omega * MathF.Sqrt(1 - zeta * zeta);
            float exp = MathF.Exp(-alpha * dt), cos = MathF.Cos(freq * dt), sin = MathF.Sin(freq * dt), t = (v + alpha * x) / freq;
            X = target + exp * (x * cos + t * sin); V = exp * (v * cos - (alpha * t + x * freq) * sin);
        }
        public void Reset(float x = 0) { X = x; V = 0; }
    }

    /* Turns look RATE (not raw angle) into a kick soft-clamped near 3 degrees. Jumps of more than 90 degrees in one step would spike the finite difference, so they count as zero rate */
    public struct LookSway {
        public ViewSpring Yaw, Pitch;
        float _lastYaw, _lastPitch; bool _has;
        public const float Gain = .012f, Max = 3.2f, Omega = 16;
        public void Step(float yaw, float pitch, float dt, float scale = 1f) { if (!_has || dt <= 0) { _lastYaw = yaw; _lastPitch = pitch; _has = true; if (dt <= 0) return; } var yawRate = DeltaAngle(_lastYaw, yaw); var pitchRate = pitch - _lastPitch; _lastYaw = yaw; _lastPitch = pitch; if (MathF.Abs(yawRate) > 90 || MathF.Abs(pitchRate) > 90) { yawRate = 0; pitchRate = 0; } float limit = Max * scale; Yaw.Step(ViewMotion.SoftClamp(-yawRate / dt * Gain * scale, limit), Omega, 1, dt); Pitch.Step(ViewMotion.SoftClamp(pitchRate / dt * Gain * scale, limit), Omega, 1, dt); }
        public void Reset() { _has = false; Yaw.Reset(); Pitch.Reset(); }
        static float DeltaAngle(float a, float b) { float d = (b - a) % 360; if (d > 180) d -= 360; if (d < -180) d += 360; return d; }
    }

    public static class ViewMotion {
        /* Frame-rate-independent exponential approach toward target (rate per second) */
        public static float Damp(float current, float target, float rate, float dt) => target + (current - target) * MathF.Exp(-rate * dt);

        /* Blend weight equivalent of Damp: the fraction of the way toward target covered in one step */
        public static float DampWeight(float rate, float dt) => 1f - MathF.Exp(-rate * dt);

        /* Stride length for a movement speed, clamped to 0.8..1.9 */
        public static float Stride(float speed) => Math.Clamp(.6f + speed * .16f, .8f, 1.9f);

        /* Smooth tanh clamp of a spring's target to ±max; zero when max is not positive */
        public static float SoftClamp(float v, float max) => max <= 0 ? 0 : max * MathF.Tanh(v / max);

        /* Euler angles in degrees, composed as yaw (Y) * pitch (X) * roll (Z) */
        public static Quaternion Euler(float x, float y, float z) => Quaternion.CreateFromAxisAngle(Vector3.UnitY, y * ToRad) * Quaternion.CreateFromAxisAngle(Vector3.UnitX, x * ToRad) * Quaternion.CreateFromAxisAngle(Vector3.UnitZ, z * ToRad);
        public static Quaternion Euler(Vector3 e) => Euler(e.X, e.Y, e.Z);
        const float ToRad = MathF.PI / 180;

        /* Rotation angle between orientations, degrees */
        public static float Angle(Quaternion a, Quaternion b) { float d = MathF.Min(1, MathF.Abs(Quaternion.Dot(Quaternion.Normalize(a), Quaternion.Normalize(b)))); return 2 * MathF.Acos(d) * (180 / MathF.PI); }

        /* Larger angle of the rear and front sight points off the forward (Z) axis, degrees */
        public static float SightError(in SightLine s, Vector3 origin, Quaternion rot) {
            static float Off(Vector3 p) => MathF.Atan2(MathF.Sqrt(p.X * p.X + p.Y * p.Y), p.Z) * (180 / MathF.PI);
            var rear = origin + Vector3.Transform(new Vector3(s.X, s.RearY, s.RearZ), rot);
            var front = origin + Vector3.Transform(new Vector3(s.X, s.FrontY, s.FrontZ), rot);
            return MathF.Max(Off(rear), Off(front));
        }

        /* How far to pull a point back along Z so it lies within reach of the shoulder; zero when it already does */
        public static float ReachPull(Vector3 fromShoulder, float reach) {
            var q = fromShoulder; float r2 = reach * reach;
            if (q.LengthSquared() <= r2) return 0;
            float c = q.Z * q.Z - q.LengthSquared() + r2;
            return c < 0 ? MathF.Max(0, q.Z) : MathF.Max(0, q.Z - MathF.Sqrt(c));
        }

        /* Model offset that puts the rear sight on the view axis, eyeRelief in front of the eye */
        public static Vector3 AdsOrigin(in SightLine s, float eyeRelief) => new Vector3(-s.X, -s.RearY, eyeRelief - s.RearZ);
    }
}
