using System;

namespace GaldaLix.Shared
{
    /// <summary>
    /// Contact law for vehicles: impulse exchange with cars, walls, people and animals,
    /// knockdown clocks, damage curves and the chassis footprint tests.
    /// </summary>
    public static class VehicleImpacts
    {
        public const float PersonMass = 80f;
        public const float Restitution = 0.05f;
        public const float Friction = 0.3f;
        public const float Softness = 0.5f;
        public const float NudgeSpeed = 2f;
        public const float HurtSpeed = 6f;

        // Impulse is spread over a short window; every new impulse refreshes the
        // queue to that window. The impulse stays exact (it is spread, not amplified).
        public const int FeedTicks = 3;

        public const float PersonGive = 0.45f;
        public const float AnimalGive = 0.6f;
        public const float PersonKnockMax = 5.5f;
        public const float AnimalKnockMax = 8f;

        public const float PitchPerDv = 0.35f;
        public const float RollPerDv = 0.2f;
        public const float SquatPerDv = 0.06f;
        public const float ShockGrip = 0.45f;   // how much impact weakens tyre grip
        public const float ShockDecay = 2.2f;

        // Yaw contribution of a car struck off one side.
        public const float SpinShare = 0.45f;
        // Spin contribution of a STRUCTURE contact. A wall is immovable, so the whole
        // relative momentum goes into the vehicle's rotation.
        public const float WallSpinShare = 1f;
        public const float MaxSpinKick = 1.2f;

        public const float CarSoftness = 0.6f;
        public const float WallFriction = 0.32f;
        public const float WallBump = 0.3f;

        public const float TipPerDv = 0.42f;
        public const float KnockdownSpeed = 4f;   // person's floor
        public const float KnockSlideDecay = 3.2f;
        public const float MinClosing = 0.8f;
        public const float Cooldown = 0.5f;

        public static float CarRestitution(float closing) =>
            0.12f - 0.08f * Math.Clamp((closing - 3f) / 12f, 0f, 1f);

        /// <summary>Grip shock 0..1 from a velocity change.</summary>
        public static float ShockFrom(float dv) =>
            Math.Clamp((dv - 2.5f) / 6.5f, 0f, 1f);

        public static float WallRestitution(float approach) =>
            0.14f - 0.09f * Math.Clamp((approach - 3f) / 12f, 0f, 1f);

        /// <summary>
        /// The one way a vehicle takes a blow (impulse j at a point): linear dv on the
        /// ground plane, a capped yaw from the lever arm, and roll from the sideways push.
        /// </summary>
        public static void Struck(in VehicleState s, VehicleDef d, Vec3 j, Vec3 point, out Vec3 dv, out Vec3 dw)
        {
            // A contact never lifts the chassis.
            j.Y = 0f;
            dv = j * (1f / d.Mass);
            Vec3 lever = point - s.Pos;
            lever.Y = 0f;
            dw = VehicleSim.InvInertia(in s, d, Vec3.Cross(lever, j)) * SpinShare;
            dw.Y = Math.Clamp(dw.Y, -1.2f, MaxSpinKick);
            Vec3 fwd = s.Rot.Forward, right = s.Rot.Right;
            float side = Math.Clamp(dv.X * right.X + dv.Z * right.Z, -9f, 9f);   // sideways component
            dw = dw + fwd * (-side * 0.62f);
        }

        /// <summary>
        /// Knockdown window by strength: 1.35 s for a bump, up to 0.45 s more for hard hits.
        /// </summary>
        public static float KnockdownSeconds(float closing)
        {
            return 1.35f + Math.Clamp((closing - 4f) * 0.03f, 0f, 0.45f);
        }

        // Knockdown speed of an animal scales with its mass.
        public static float AnimalKnockdownSpeed(float mass)
            => KnockdownSpeed * MathF.Sqrt(MathF.Max(mass, 30f) / 90f);

        public static float AnimalKnockdownSeconds(float closing)
        {
            return 1.9f + Math.Clamp((closing - 4f) * 0.13f, 0f, 1.6f);
        }
        public static float AnimalGetUpSeconds(float closing)
        {
            return 1.5f + Math.Clamp((closing - 4f) * 0.09f, 0f, 1.1f);
        }
        /// <summary>Limping duration by impact strength.</summary>
        public static float AnimalLimpSeconds(float closing)
        {
            return 3.5f + Math.Clamp((closing - 4f) * PitchPerDv, 0f, 3.5f);
        }
        /// <summary>
        /// Visual limp pace over progress 0..1: slow start rising to full speed.
        /// </summary>
        public static float LimpPace(float progress)
        {
            return 0.3f + 0.7f * MathF.Pow(Math.Clamp(progress, 0f, 1f), 1.5f);
        }

        /// <summary>
        /// Severity 0..1 across the closing band.
        /// </summary>
        public static float KnockSeverity(float closing)
        {
            return Math.Clamp((closing - 4f) / 12f, 0f, 1f);
        }

        /// <summary>
        /// Reduced mass of the vehicle and a body.
        /// </summary>
        public static float Reduced(float m1, float m2) => m1 * m2 / (m1 + m2);

        /// <summary>
        /// One contact law for all bodies: restitution-1.05 impulse exchange between
        /// the vehicle and a body of any mass.
        /// </summary>
        public static float Exchange(float vehicleMass, float bodyMass, float closing)
        {
            float e = 1.05f * MathF.Max(0f, closing);
            return e * Reduced(vehicleMass, bodyMass);
        }

        public static float PersonKnock(float vehicleMass, float closing)
        {
            if (closing <= 0f)
                return 0f;
            if (closing < KnockdownSpeed / 2f)
                return closing * 0.6f;   // a brush
            float dvPerson = Exchange(vehicleMass, PersonMass, closing) / PersonMass;
            return MathF.Min(MathF.Max(MaxSpinKick, dvPerson * SpinShare), PersonKnockMax);
        }
        public static float PersonRecoil(float vehicleMass, float closing)
        {
            float dv = Exchange(vehicleMass, PersonMass, closing) / vehicleMass;
            return closing < KnockdownSpeed / 2f ? dv * 0.3f : dv;
        }
        /// <summary>Recoil put into the vehicle by a standing person, against normal (nx, nz).</summary>
        public static Vec3 PersonRecoilDv(float vehicleMass, float closing, float nx, float nz)
            => RecoilDv(vehicleMass, PersonMass, closing, nx, nz);

        /// <summary>
        /// Recoil put into the vehicle by a body of any mass; a brush gives 30% of it.
        /// </summary>
        public static Vec3 RecoilDv(float vehicleMass, float bodyMass, float closing, float nx, float nz)
        {
            float dv = Exchange(vehicleMass, bodyMass, closing) / vehicleMass;
            if (closing < KnockdownSpeed / 2f)
                dv *= 0.3f;
            return new Vec3(-nx * dv, 0f, -nz * dv);
        }

        public static float AnimalKnock(float vehicleMass, float bodyMass, float closing)
        {
            if (closing < KnockdownSpeed / 2f)
                return closing * 0.6f;
            return MathF.Min(Exchange(vehicleMass, bodyMass, closing) / bodyMass * 0.6f, AnimalKnockMax);
        }

        /// <summary>Reach of an animal body: its solid radius plus part of its offset.</summary>
        public static float AnimalReach(AnimalDef d) =>
            Animals.SolidRadius(d) + Animals.SolidOffset(d) * 0.6f;

        // No damage until 6 m/s, then a rising ramp.
        public static float PersonDamage(float closing)
        {
            float u = closing - 6f;
            return u <= 0f ? 0f : u * 2.5f + u * u * 0.25f;
        }

        public static float AnimalDamage(float closing)
        {
            float u = closing - 6f;
            return u <= 0f ? 0f : u * 3f + u * u * 0.4f;
        }

        public static float VehicleDamage(float closing)
        {
            return closing <= 6f ? 0f : (closing - 6f) * 10f;
        }

        /// <summary>
        /// Person vs chassis contact, shared by client and server: height band, footprint
        /// distance and closing speed; outputs the shove direction and contact normal.
        /// </summary>
        public static bool PersonContact(in VehicleState s, VehicleDef d, float x, float y, float z,
                                         float r, float height, float awayX, float awayZ, float minClosing,
                                         out float dx, out float dz, out float nx, out float nz, out float closing)
        {
            dx = dz = nx = nz = closing = 0f;
            if (y + height < s.Pos.Y + d.BandBottom - RollPerDv || y > s.Pos.Y + d.BandTop + RollPerDv)
                return false;
            if (EdgeDistance(s, d, x, z) > r + 0.3f)
                return false;
            float ox = x - s.Pos.X, oz = z - s.Pos.Z, m = MathF.Sqrt(ox * ox + oz * oz);
            if (m < 0.01f) { ox = 0f; oz = 1f; m = 1f; }   // chassis ON the centre: shove it straight back
            ox /= m; oz /= m;
            float rvx = s.Vel.X - awayX, rvz = s.Vel.Z - awayZ;
            closing = rvx * ox + rvz * oz;   // speed INTO the chassis, net of the person's own flight
            if (closing < minClosing)
                return false;
            nx = ox; nz = oz;
            Deflect(in s, ox, oz, out dx, out dz);
            return true;
        }

        /// <summary>
        /// Shove direction: 55% along the vehicle's heading, 45% to the side the body is
        /// on, plus a little of the outward direction; normalised.
        /// </summary>
        public static void Deflect(in VehicleState s, float ox, float oz, out float dx, out float dz)
        {
            float vx = s.Vel.X, vz = s.Vel.Z;
            float vm = MathF.Sqrt(vx * vx + vz * vz);
            if (vm < 0.01f) { dx = ox; dz = oz; return; }   // no heading
            vx /= vm; vz /= vm;
            float side = ox * -vz + oz * vx;
            if (MathF.Abs(side) < 1e-4f) side = 1f;
            float px = -vz * (side >= 0f ? 1f : -1f);
            float pz = vx * (side >= 0f ? 1f : -1f);
            dx = vx * 0.55f + px * 0.45f + ox * RollPerDv;
            dz = vz * 0.55f + pz * 0.45f + oz * RollPerDv;
            float cm = MathF.Sqrt(dx * dx + dz * dz);
            dx /= cm; dz /= cm;
        }

        /// <summary>
        /// Push an animal body out of the chassis: probe its centre and both ends, move
        /// along the deepest normal, up to three passes. Kills only the velocity into
        /// the chassis. Returns the distance actually moved.
        /// </summary>
        public static float PushAnimalOut(in VehicleState s, VehicleDef d, AnimalDef a, float yawDeg, bool lying, ref float x, ref float z, ref float vx, ref float vz)
        {
            float sr = Animals.SolidRadius(a), so = Animals.SolidOffset(a);
            if (lying)
            {
                sr = MathF.Max(sr, a.Height * 0.4f);
                so = MathF.Max(so, a.Length * 0.5f - sr);
            }
            float yr = yawDeg * MathF.PI / 180f;
            float ax = MathF.Sin(yr) * so, az = MathF.Cos(yr) * so;   // offset to the body's ends
            float cleared = 0f;
            for (int pass = 0; pass < 3; pass++)
            {
                float depth = 0f, nx = 0f, nz = 0f;
                for (int j = 0; j < 3; j++)
                {
                    float skew = j == 0 ? 0f : (j == 1 ? 1f : -1f);
                    float probe = Inside(in s, d, x + ax * skew, z + az * skew, sr, out float dnx, out float dnz);
                    if (probe > depth) { depth = probe; nx = dnx; nz = dnz; }
                }
                if (depth <= 0.005f)
                    break;
                float step = depth + 0.02f;   // hair past exit
                x += nx * step; z += nz * step;
                cleared += step;
                float inward = vx * nx + vz * nz;
                if (inward < 0f) { vx -= nx * inward; vz -= nz * inward; }   // kill only the push INTO it
            }
            return cleared;
        }

        /// <summary>
        /// Penetration depth of a circle of radius r inside the chassis footprint,
        /// outward normal in (nx, nz).
        /// </summary>
        public static float Inside(in VehicleState s, VehicleDef d, float x, float z, float r, out float nx, out float nz)
        {
            nx = 0f; nz = 1f;
            if (d.HasBox)
            {
                // Box-plus-radius: clamp the body centre into the hull rectangle; a centre
                // outside it pushes along the gap normal, one inside exits toward the
                // nearest face.
                VehicleSim.BoxOf(s, d, out float cx, out float cz, out float ax, out float az, out float hx, out float hz);
                float lx = x - cx, lz = z - cz;
                float along = lx * ax + lz * az;    // along the box axis (half extent hx)
                float across = lx * az - lz * ax;   // across it (half extent hz)
                float pa = Math.Clamp(across, -hz, hz);
                float pl = Math.Clamp(along, -hx, hx);
                float ea = across - pa, el = along - pl;
                float dist = MathF.Sqrt(ea * ea + el * el);
                float nAcross, nAlong, depth;
                if (dist > 1e-4f) { nAcross = ea / dist; nAlong = el / dist; depth = r - dist; }
                else
                {
                    float da = hz - MathF.Abs(across), dl = hx - MathF.Abs(along);
                    if (da < dl) { nAcross = across >= 0f ? 1f : -1f; nAlong = 0f; depth = da + r; }
                    else { nAcross = 0f; nAlong = along >= 0f ? 1f : -1f; depth = dl + r; }
                }
                nx = az * nAcross + ax * nAlong;
                nz = -ax * nAcross + az * nAlong;
                return depth;
            }
            float best = float.MinValue;
            foreach (CircleShape c in d.SolidShape)
            {
                Vec3 wc = s.Pos + s.Rot.Rotate(new Vec3(c.X, 0f, c.Z));
                Vec3 a = wc;
                Vec3 b = c.Capsule ? s.Pos + s.Rot.Rotate(new Vec3(c.X2, 0f, c.Z2)) : wc;
                float seX = b.X - a.X, seZ = b.Z - a.Z;
                float seLen = seX * seX + seZ * seZ;
                float t = seLen <= 1e-8f ? 0f : Math.Clamp(((x - a.X) * seX + (z - a.Z) * seZ) / seLen, 0f, 1f);
                float cx = a.X + seX * t, cz = a.Z + seZ * t;
                float ex = x - cx, ez = z - cz;
                float dist = MathF.Sqrt(ex * ex + ez * ez);
                if (c.R + r - dist <= best) continue;
                best = c.R + r - dist;
                if (dist > 1e-4f) { nx = ex / dist; nz = ez / dist; }
                else
                {
                    float fxx = x - s.Pos.X, fzz = z - s.Pos.Z;
                    float fm = MathF.Sqrt(fxx * fxx + fzz * fzz);
                    if (fm > 1e-4f) { nx = fxx / fm; nz = fzz / fm; }
                }
            }
            return best;
        }

        public static bool AnimalLevel(in VehicleState s, VehicleDef d, float y, float height)
        {
            return y + height > s.Pos.Y + d.BandBottom - 0.15f && y < s.Pos.Y + d.BandTop;
        }

        /// <summary>Distance to the footprint (≤0 means its centre is inside).</summary>
        public static float EdgeDistance(in VehicleState s, VehicleDef d, float x, float z)
        {
            float best = float.MaxValue;
            foreach (CircleShape c in d.Circles)
            {
                Vec3 wc = s.Pos + s.Rot.Rotate(new Vec3(c.X, 0f, c.Z));
                float ex = x - wc.X, ez = z - wc.Z;
                best = MathF.Min(best, MathF.Sqrt(ex * ex + ez * ez) - c.R);
            }
            return best;
        }

        /// <summary>
        /// Roll from the shear component (right of heading), pitch from the push
        /// component (ahead of heading), plus a small squat.
        /// </summary>
        public static void Bump(ref VehicleState s, Vec3 dv)
        {
            Vec3 fwd = s.Rot.Forward, right = s.Rot.Right;
            float along = dv.X * fwd.X + dv.Z * fwd.Z;
            float across = dv.X * right.X + dv.Z * right.Z;
            s.AngVel += right * (-along * PitchPerDv) + fwd * (across * RollPerDv);
            s.Vel.Y -= MathF.Sqrt(dv.X * dv.X + dv.Z * dv.Z) * SquatPerDv;
        }

        /// <summary>
        /// Shared impact feed: linear and spin impulses spread over FeedTicks ticks.
        /// A new impulse adds to what is still queued and restarts the window.
        /// </summary>
        public struct Feed
        {
            public Vec3 PerTick;
            public Vec3 SpinPerTick;
            public int Ticks;

            public void Add(Vec3 dv) => Add(dv, Vec3.Zero);
            public void Add(Vec3 dv, Vec3 dw)
            {
                Vec3 remainingLinear = PerTick * (float)Ticks + dv;
                Vec3 remainingSpin = SpinPerTick * (float)Ticks + dw;
                Ticks = FeedTicks;
                PerTick = remainingLinear * (1f / FeedTicks);
                SpinPerTick = remainingSpin * (1f / FeedTicks);
            }

            public void Apply(ref VehicleState s)
            {
                if (Ticks <= 0)
                    return;
                s.Vel += PerTick;
                s.AngVel += SpinPerTick;
                Bump(ref s, PerTick);
                float lin = MathF.Sqrt(PerTick.X * PerTick.X + PerTick.Z * PerTick.Z) * FeedTicks;
                s.Shock = MathF.Max(s.Shock, ShockFrom(lin));
                if (--Ticks == 0)
                    PerTick = SpinPerTick = Vec3.Zero;
            }
        }
    }
}
