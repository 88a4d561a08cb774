using System;

namespace GaldaLix.Shared
{
    /// <summary>
    /// Cars on four sprung wheels, the buggy by its own tuning and the truck by TruckSim's:
    /// suspension, drive, brakes, steering and tyre grip as forces on the body. Wheel 0 and 1
    /// are the front pair (they steer), 2 and 3 the rear; even ones on the left.
    /// </summary>
    public static class BuggySim
    {
        // Radians per second the front wheels turn toward the stick.
        const float SteerRate = 3f;

        /// <summary>One wheel as it stands: Length runs from its mount down the suspension to
        ///    the ground, the wheel's radius included.</summary>
        public struct Wheel
        {
            public bool Contact;
            public float Length;
            public Vec3 Point, Normal;
            // How fast the tyre slides sideways over the ground.
            public float SlipSpeed;
        }

        public static readonly CarTuning Tuning = new CarTuning
        {
            Mass = VehicleDefs.Buggy.Mass,
            WheelRadius = 0.42f,
            // Springs sag 8 cm under its weight (mass * gravity / 4 springs): 0.68 m mount to ground at rest.
            Rest = 0.34f, Travel = 0.28f, Spring = 26125f,
            Wheels = new[]
            {
                new Vec3(-0.84f, -0.04f, 1.2f), new Vec3(0.84f, -0.04f, 1.2f),
                new Vec3(-0.84f, -0.04f, -1.12f), new Vec3(0.84f, -0.04f, -1.12f),
            },
            Damper = 2200f, BumpStop = 120000f, AntiRoll = 5000f,
            MaxSpeed = 19.5f, EngineForce = 4300f, ReverseForce = 3200f, ReverseMax = 6f, BrakeForce = 9500f,
            FrontDrive = 0.3f, RollingResistance = 12f, AirDrag = 0.9f,
            GripLat = 1f, GripLong = 1.05f, SteerLow = 0.6f, SteerHigh = 0.2f, YawDamping = 320f,
            BandBottom = -0.32f, ClimbsRocks = true,
            DriftRearGrip = 0.45f, DriftYawRate = 2.2f, DriftTorque = 5500f, DriftDrive = 0.6f,
        };

        public static readonly Vec3[] Wheels = Tuning.Wheels;

        public static void Wheels4(in VehicleState s, CollisionWorld w, Wheel[] into) => Wheels4(in s, Tuning, w, into);

        public static void Wheels4(in VehicleState s, CarTuning t, CollisionWorld w, Wheel[] into)
        {
            for (var i = 0; i < 4; i++) into[i] = Probe(in s, t, i, w, out _);
        }

        // The wheel down its suspension to the ground; reach is that distance unclamped, shorter
        // than the bump stop allows when the body has sunk onto it.
        static Wheel Probe(in VehicleState s, CarTuning t, int i, CollisionWorld w, out float reach)
        {
            var top = s.Pos + s.Rot.Rotate(t.Wheels[i]);
            var down = -s.Rot.Up;
            var full = t.Rest + t.WheelRadius;
            reach = full;
            var wheel = new Wheel { Length = full, Point = top + down * full, Normal = Vec3.Up };
            // On its side or roof the wheels hang in the air.
            if (down.Y > -0.3f) return wheel;
            var ground = VehicleSim.Ground(w, top.X, top.Z, top.Y);
            var at = top + down * ((top.Y - ground) / -down.Y);
            // Once more under where a tilted leg actually reaches.
            ground = VehicleSim.Ground(w, at.X, at.Z, top.Y);
            var length = (top.Y - ground) / -down.Y;
            if (length > full) return wheel;
            reach = length;
            wheel.Contact = true;
            wheel.Length = MathF.Max(length, t.Rest - t.Travel + t.WheelRadius);
            wheel.Point = top + down * length;
            wheel.Normal = VehicleSim.GroundNormal(w, wheel.Point.X, wheel.Point.Z, ground);
            var v = s.Vel + Vec3.Cross(s.AngVel, wheel.Point - s.Pos);
            wheel.SlipSpeed = MathF.Abs(Vec3.Dot(v, Axis(in s, i, out _)));
            return wheel;
        }

        // The wheel's axle (sideways) and rolling direction, the front pair turned by the steer.
        static Vec3 Axis(in VehicleState s, int i, out Vec3 rolling)
        {
            var steer = i < 2 ? s.Steer : 0f;
            float sin = MathF.Sin(steer), cos = MathF.Cos(steer);
            rolling = s.Rot.Rotate(new Vec3(sin, 0f, cos));
            return s.Rot.Rotate(new Vec3(cos, 0f, -sin));
        }

        /// <summary>One substep of a car's own forces into acc; moves the steer.</summary>
        public static void Forces(ref VehicleState s, CarTuning t, in VehicleInput inp, bool driven, float h,
            CollisionWorld w, ref VehicleSim.Accum acc)
        {
            var forward = Vec3.Dot(s.Vel, s.Rot.Forward);
            if (driven)
            {
                // Less lock the faster it goes.
                var lockAt = t.SteerLow + (t.SteerHigh - t.SteerLow) * Math.Clamp(MathF.Abs(forward) / t.MaxSpeed, 0f, 1f);
                s.Steer += Math.Clamp(inp.Steer * lockAt - s.Steer, -SteerRate * h, SteerRate * h);
            }
            Span<Wheel> wheels = stackalloc Wheel[4];
            Span<float> squeeze = stackalloc float[4];
            var full = t.Rest + t.WheelRadius;
            for (var i = 0; i < 4; i++)
            {
                wheels[i] = Probe(in s, t, i, w, out var reach);
                squeeze[i] = wheels[i].Contact ? full - reach : 0f;
            }

            var throttle = driven ? inp.Throttle : 0f;
            var drift = driven && inp.Drift;
            // Throttle against the way it rolls brakes; otherwise it drives, fading out toward top speed.
            var braking = throttle < -0.05f && forward > 1f || throttle > 0.05f && forward < -1f;
            var drive = drift ? t.EngineForce * t.DriftDrive
                : braking ? 0f
                : throttle > 0f ? t.EngineForce * throttle * Math.Clamp(1f - forward / t.MaxSpeed, 0f, 1f)
                : t.ReverseForce * throttle * Math.Clamp(1f + forward / t.ReverseMax, 0f, 1f);
            var brake = braking ? t.BrakeForce * MathF.Abs(throttle) : 0f;
            // Left alone, or idling at a crawl, a car stands on its brakes unless it was set to roll.
            var locked = inp.Parked || (driven ? MathF.Abs(throttle) < 0.05f && !drift && MathF.Abs(forward) < 1f : !inp.Coast);
            var grip = 1f - s.Shock * VehicleImpacts.ShockGrip;
            // The force that would stop an eighth of the car within this substep: tyres are that stiff
            // until they slide.
            var stiff = t.Mass * 0.125f / h;
            var up = s.Rot.Up;
            var grounded = false;
            for (var i = 0; i < 4; i++)
            {
                if (!wheels[i].Contact) continue;
                grounded = true;
                var p = wheels[i].Point;
                var n = wheels[i].Normal;
                var v = s.Vel + Vec3.Cross(s.AngVel, p - s.Pos);
                var x = squeeze[i];
                var load = t.Spring * x - t.Damper * Vec3.Dot(v, up) + t.AntiRoll * (x - squeeze[i ^ 1])
                    + t.BumpStop * MathF.Max(0f, x - t.Travel);
                if (load <= 0f) continue;
                acc.AddAt(up * load, p, s.Pos);

                if (inp.Pin) v -= inp.Push;
                var side = Axis(in s, i, out var roll);
                roll = (roll - n * Vec3.Dot(roll, n)).Normalized;
                side = (side - n * Vec3.Dot(side, n)).Normalized;
                float along = Vec3.Dot(v, roll), across = Vec3.Dot(v, side);
                var rear = i >= 2;
                var stuck = locked || rear && inp.Handbrake;
                var mu = grip * load * (drift && rear ? t.DriftRearGrip : 1f) * (stuck ? 0.7f : 1f);
                var lat = Math.Clamp(-across * stiff, -t.GripLat * mu, t.GripLat * mu);
                var lon = stuck ? -along * stiff
                    : drive * (rear ? 1f - t.FrontDrive : t.FrontDrive) * 0.5f
                      - MathF.Sign(along) * MathF.Min(brake * 0.25f, MathF.Abs(along) * stiff)
                      - along * t.RollingResistance * 0.25f;
                lon = Math.Clamp(lon, -t.GripLong * mu, t.GripLong * mu);
                acc.AddAt(roll * lon + side * lat, p, s.Pos);
            }
            acc.F -= s.Vel * (s.Vel.Length * t.AirDrag);
            if (!grounded) return;
            // Tyres on the ground damp a spin; a drift holds the yaw rate the stick asks for.
            var yawRate = Vec3.Dot(s.AngVel, up);
            acc.T -= up * (yawRate * t.YawDamping);
            if (drift) acc.T += up * (t.DriftTorque * Math.Clamp(inp.Steer * t.DriftYawRate - yawRate, -1f, 1f));
        }
    }
}
