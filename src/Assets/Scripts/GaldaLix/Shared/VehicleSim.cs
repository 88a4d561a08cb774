using System;

namespace GaldaLix.Shared
{
    /// <summary>
    /// The rigid-body step every vehicle moves by, on the server and in the driver's prediction
    /// alike: gravity and the kind's own forces (wheels or rotor), the hull against the ground,
    /// then the hull's circles against solids and other vehicles, in a few substeps per tick.
    /// </summary>
    public static class VehicleSim
    {
        public const float Gravity = 11f;
        // Springs and tyres are stiff for a 20 Hz tick; four substeps keep them stable.
        const int Substeps = 4;

        [ThreadStatic] static Solid[] _near;

        /// <summary>Forces and torques (about the centre of mass) gathered over one substep.</summary>
        public struct Accum
        {
            public Vec3 F, T;

            public void AddAt(Vec3 force, Vec3 point, Vec3 centre)
            {
                F += force;
                T += Vec3.Cross(point - centre, force);
            }
        }

        /// <summary>What a step ran into: the hardest hit on fixed solids, and the body with mass
        ///    it met fastest, with the impulse that body gave us.</summary>
        public struct Contact
        {
            public float Crash;
            public Vec3 CrashPoint, CrashNormal;
            public Solid Other;
            public float Closing;
            public Vec3 Point, Impulse;
            public bool Resolved;
        }

        public static void Step(ref VehicleState s, VehicleKind kind, in VehicleInput input, bool driven, float dt,
            CollisionWorld world, int id)
            => Step(ref s, kind, in input, driven, dt, world, id, out _);

        /// <summary>One tick of a vehicle; id is its own, so its own solid is not run into.</summary>
        public static void Step(ref VehicleState s, VehicleKind kind, in VehicleInput input, bool driven, float dt,
            CollisionWorld world, int id, out Contact contact)
        {
            contact = default;
            var d = VehicleDefs.Get(kind);
            var car = kind == VehicleKind.Truck ? TruckSim.Tuning : kind == VehicleKind.Buggy ? BuggySim.Tuning : null;
            // A car that climbs rocks meets their domes only above its wheels' reach.
            var domeLift = car != null && car.ClimbsRocks ? CollisionWorld.DomeStep : 0f;
            var start = s;
            var h = dt / Substeps;
            for (var i = 0; i < Substeps; i++)
            {
                var acc = new Accum { F = new Vec3(0f, -Gravity * d.Mass, 0f) };
                if (car != null) BuggySim.Forces(ref s, car, in input, driven, h, world, ref acc);
                else
                {
                    CopterSim.Forces(ref s, in input, driven, h, world, ref acc);
                    CopterSim.RotorStrike(ref s, world, -id, h);
                }
                Hull(in s, d, world, ref acc);
                s.Vel += acc.F * (h / d.Mass);
                s.AngVel += InvInertia(in s, d, acc.T) * h;
                s.Pos += s.Vel * h;
                s.Rot = s.Rot.Integrate(s.AngVel, h);
                Collide(ref s, d, world, -id, domeLift, ref contact);
                s.Shock = MathF.Max(0f, s.Shock - VehicleImpacts.ShockDecay * h);
            }
            if (driven && input.Flip && Capsized(in s) && s.Speed < 3f)
            {
                // Back on its wheels: level at its heading, set down just over the ground.
                s.Rot = Quat.FromYaw(s.Rot.Yaw);
                s.Pos.Y = MathF.Max(s.Pos.Y, Ground(world, s.Pos.X, s.Pos.Z, s.Pos.Y + 2f) + d.RideHeight + 0.3f);
                s.Vel = s.AngVel = Vec3.Zero;
            }
            // Never left under the terrain, whatever a hard hit did.
            var terrain = world.Field.Sample(s.Pos.X, s.Pos.Z);
            if (s.Pos.Y < terrain - 1f)
            {
                s.Pos.Y = terrain + d.RideHeight;
                s.Vel.Y = MathF.Max(s.Vel.Y, 0f);
            }
            if (!s.IsFinite)
            {
                s = start;
                s.Vel = s.AngVel = Vec3.Zero;
            }
        }

        public static bool Capsized(in VehicleState s) => s.Rot.Up.Y < 0.3f;

        /// <summary>Height of the ground, platform or rock top under (x, z) for something at y.</summary>
        public static float Ground(CollisionWorld w, float x, float z, float y) => w.Ground(x, z, y, 0f, out _, out _);

        public static Vec3 GroundNormal(CollisionWorld w, float x, float z, float y)
        {
            w.Ground(x, z, y, 0f, out var gx, out var gz);
            return new Vec3(-gx, 1f, -gz).Normalized;
        }

        /// <summary>The spin a torque (or angular impulse) gives the body, in world axes.</summary>
        public static Vec3 InvInertia(in VehicleState s, VehicleDef d, Vec3 torque)
        {
            var l = s.Rot.Unrotate(torque);
            return s.Rot.Rotate(new Vec3(l.X / d.Inertia.X, l.Y / d.Inertia.Y, l.Z / d.Inertia.Z));
        }

        /// <summary>The hull's box in plan: centre, unit heading, half length and half width.</summary>
        public static void BoxOf(in VehicleState s, VehicleDef d, out float cx, out float cz, out float ax, out float az,
            out float halfLength, out float halfWidth)
        {
            var yaw = s.Rot.Yaw * MathF.PI / 180f;
            ax = MathF.Sin(yaw);
            az = MathF.Cos(yaw);
            var mid = (d.BoxFront + d.BoxBack) * 0.5f;
            cx = s.Pos.X + ax * mid;
            cz = s.Pos.Z + az * mid;
            halfLength = (d.BoxFront - d.BoxBack) * 0.5f;
            halfWidth = d.BoxHalfW;
        }

        // Hull corners against the ground, as the skids are: what a body on its side or roof rests on.
        static void Hull(in VehicleState s, VehicleDef d, CollisionWorld w, ref Accum acc)
        {
            foreach (var local in d.Hull)
            {
                var p = s.Pos + s.Rot.Rotate(local);
                var g = Ground(w, p.X, p.Z, p.Y + 0.4f);
                if (p.Y >= g) continue;
                var n = GroundNormal(w, p.X, p.Z, g);
                var v = s.Vel + Vec3.Cross(s.AngVel, p - s.Pos);
                var vn = Vec3.Dot(v, n);
                var support = d.Mass * (110f * MathF.Min(g - p.Y, 0.4f) - 9.6f * vn);
                if (support <= 0f) continue;
                var slide = v - n * vn;
                var speed = slide.Length;
                var force = n * support;
                if (speed > 1e-3f) force -= slide * (MathF.Min(0.6f * support, speed * d.Mass * 10f) / speed);
                acc.AddAt(force, p, s.Pos);
            }
        }

        // The hull's circles (capsules sampled along their length) out of everything in its band.
        static void Collide(ref VehicleState s, VehicleDef d, CollisionWorld w, int ignore, float domeLift, ref Contact c)
        {
            float y0 = s.Pos.Y + d.BandBottom, y1 = s.Pos.Y + d.BandTop;
            var near = _near ??= new Solid[8];
            var reach = VehicleDefs.Reach(d);
            var bodies = w.Bodies(s.Pos.X - reach, s.Pos.X + reach, s.Pos.Z - reach, s.Pos.Z + reach, y0, y1, ignore, near);
            foreach (var shape in d.Circles)
            {
                var n = shape.Capsule ? 1 + (int)MathF.Ceiling(MathF.Sqrt(
                    (shape.X2 - shape.X) * (shape.X2 - shape.X) + (shape.Z2 - shape.Z) * (shape.Z2 - shape.Z)) / shape.R) : 1;
                for (var k = 0; k < n; k++)
                {
                    var f = n == 1 ? 0f : (float)k / (n - 1);
                    var p = s.Pos + s.Rot.Rotate(new Vec3(shape.X + (shape.X2 - shape.X) * f, 0f, shape.Z + (shape.Z2 - shape.Z) * f));
                    float x = p.X, z = p.Z;
                    // Cars (boxed) and animals are left out here: cars are met by their boxes below.
                    if (w.PushCircle(ref x, ref z, y0, y1, shape.R, ignore, domeLift, out var nx, out var nz, out var movable, true))
                    {
                        var normal = new Vec3(nx, 0f, nz);
                        var depth = MathF.Sqrt((x - p.X) * (x - p.X) + (z - p.Z) * (z - p.Z));
                        if (movable != null) Body(ref s, d, movable, p - normal * shape.R, normal, depth, ref c);
                        else Wall(ref s, d, p - normal * shape.R, normal, depth, ref c);
                    }
                    for (var b = 0; b < bodies; b++)
                    {
                        var depth = BoxDepth(near[b], p.X, p.Z, shape.R, out var bx, out var bz);
                        if (depth <= 0f) continue;
                        var normal = new Vec3(bx, 0f, bz);
                        Body(ref s, d, near[b], p - normal * shape.R, normal, depth, ref c);
                    }
                }
            }
        }

        // A fixed solid: out of it, and the speed into it bounced back at the contact point,
        // with friction along the wall.
        static void Wall(ref VehicleState s, VehicleDef d, Vec3 at, Vec3 n, float depth, ref Contact c)
        {
            var r = at - s.Pos;
            s.Pos += n * depth;
            var v = s.Vel + Vec3.Cross(s.AngVel, r);
            var approach = -Vec3.Dot(v, n);
            if (approach <= 0f) return;
            var k = 1f / d.Mass + Vec3.Dot(n, Vec3.Cross(InvInertia(in s, d, Vec3.Cross(r, n)), r));
            var jn = (1f + VehicleImpacts.WallRestitution(approach)) * approach / k;
            var slide = v + n * approach;
            var sliding = slide.Length;
            var j = n * jn;
            if (sliding > 1e-3f) j -= slide * (MathF.Min(VehicleImpacts.WallFriction * jn, sliding / k) / sliding);
            s.Vel += j * (1f / d.Mass);
            s.AngVel += InvInertia(in s, d, Vec3.Cross(r, j));
            s.Shock = MathF.Max(s.Shock, VehicleImpacts.ShockFrom(approach));
            if (approach <= c.Crash) return;
            c.Crash = approach;
            c.CrashPoint = at;
            c.CrashNormal = n;
        }

        // A body with mass: it takes half the way out, and the closing speed is exchanged by the
        // car-to-car law, spin by the share a struck car takes.
        static void Body(ref VehicleState s, VehicleDef d, Solid o, Vec3 at, Vec3 n, float depth, ref Contact c)
        {
            s.Pos += n * (depth * 0.5f);
            var v = s.Vel + Vec3.Cross(s.AngVel, at - s.Pos);
            float rx = at.X - o.ComX, rz = at.Z - o.ComZ;
            var theirs = new Vec3(o.VelX + o.AngVelY * rz, 0f, o.VelZ - o.AngVelY * rx);
            var closing = Vec3.Dot(theirs - v, n);
            if (closing <= 0f) return;
            var j = n * ((1f + VehicleImpacts.CarRestitution(closing)) * closing * VehicleImpacts.Reduced(d.Mass, o.Mass));
            s.Vel += j * (1f / d.Mass);
            s.AngVel += InvInertia(in s, d, Vec3.Cross(at - s.Pos, j)) * VehicleImpacts.SpinShare;
            s.Shock = MathF.Max(s.Shock, VehicleImpacts.ShockFrom(j.Length / d.Mass));
            if (closing <= c.Closing) return;
            c.Other = o;
            c.Closing = closing;
            c.Point = at;
            c.Impulse = j;
            c.Resolved = true;
        }

        // How deep a circle reaches into a body's box (as BoxOf placed it), and the way out.
        static float BoxDepth(Solid o, float x, float z, float r, out float nx, out float nz)
        {
            float lx = x - o.BoxX, lz = z - o.BoxZ;
            float along = lx * o.BoxFX + lz * o.BoxFZ, across = lx * o.BoxFZ - lz * o.BoxFX;
            float ea = across - Math.Clamp(across, -o.BoxHW, o.BoxHW), el = along - Math.Clamp(along, -o.BoxHL, o.BoxHL);
            var dist = MathF.Sqrt(ea * ea + el * el);
            float nAcross, nAlong, depth;
            if (dist > 1e-4f) { nAcross = ea / dist; nAlong = el / dist; depth = r - dist; }
            else
            {
                float da = o.BoxHW - MathF.Abs(across), dl = o.BoxHL - MathF.Abs(along);
                if (da < dl) { nAcross = across >= 0f ? 1f : -1f; nAlong = 0f; depth = da + r; }
                else { nAcross = 0f; nAlong = along >= 0f ? 1f : -1f; depth = dl + r; }
            }
            nx = o.BoxFZ * nAcross + o.BoxFX * nAlong;
            nz = -o.BoxFX * nAcross + o.BoxFZ * nAlong;
            return depth;
        }
    }
}
