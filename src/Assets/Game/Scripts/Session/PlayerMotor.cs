/*
 * Advances one player's MotorState by one tick of an InputCmd. Step picks one of three modes. Fly
 * moves freely without collision. Swimming hands off to Swim.Step. Walking handles crouch, speed,
 * slope sliding, jumping, gravity, stair stepping, horizontal collision through CollisionWorld and
 * ground snapping, and can switch the state into swimming. The walking and swimming paths both
 * finish with Swim.Breathe. IsSane is a separate range check on commands.
 */
using System;

namespace GaldaLix.Shared
{
    public static class PlayerMotor
    {
        /// <summary>
        /// Steep compares the length of Ground's (gx, gz) with this value, squaring both sides so
        /// no square root is needed.
        /// </summary>
        public const float MaxWalkSlope = 1.11f;
        public const float SlideSpeed = 5.5f;

        public static float Height(in MotorState s) => s.Crouched ? 1.15f : 1.8f;

        public static float EyeHeight(in MotorState s) => s.Crouched ? 1f : 1.6f;

        public static bool Steep(float gx, float gz) => gx * gx + gz * gz > MaxWalkSlope * MaxWalkSlope;

        /// <summary>
        /// Forward follows the yaw-and-pitch direction from Aim.Direction, and strafing follows the
        /// flat right vector (cos yaw, -sin yaw). Sprint raises speed from 9 to 28. Only the map
        /// edge and a Y range of -20 to 400 bound the move.
        /// </summary>
        private static void Fly(ref MotorState s, in InputCmd c, float dt)
        {
            float mx = c.MoveX;
            float mz = c.MoveZ;
            float len = MathF.Sqrt(mx * mx + mz * mz);
            if (len > 1f)
            {
                mx /= len;
                mz /= len;
            }
            Aim.Direction(c.Yaw, c.Pitch, out float fx, out float fy, out float fz);
            float yaw = c.Yaw * MathF.PI / 180f;
            float rx = MathF.Cos(yaw);
            float rz = -MathF.Sin(yaw);
            float speed = c.Sprint ? 28f : 9f;
            float rise = (c.Jump ? 1f : 0f) * 6f - (c.Crouch ? 1f : 0f);

            s.X += (fx * mz + rx * mx) * speed * dt;
            s.Y += fy * mz * speed * dt + rise * speed * dt;
            s.Z += (fz * mz + rz * mx) * speed * dt;

            float edge = 399f;
            s.X = Math.Clamp(s.X, -edge, edge);
            s.Z = Math.Clamp(s.Z, -edge, edge);
            s.Y = Math.Clamp(s.Y, -20f, 400f);
            // Because these are cleared, leaving fly mode starts a fall from rest.
            s.VelY = 0f;
            s.Grounded = false;
            s.Crouched = false;
        }

        public static void Step(ref MotorState s, in InputCmd c, float dt, CollisionWorld world)
        {
            if (s.Fly)
            {
                Fly(ref s, c, dt);
                return;
            }
            float mx = c.MoveX;
            float mz = c.MoveZ;
            // Inputs longer than 1 are cut to unit length, so (1, 1) becomes about (0.707, 0.707).
            float len = MathF.Sqrt(mx * mx + mz * mz);
            if (len > 1f)
            {
                mx /= len;
                mz /= len;
            }

            float yaw = c.Yaw * MathF.PI / 180f;
            float sinY = MathF.Sin(yaw);
            float cosY = MathF.Cos(yaw);
            float worldX = mx * cosY + mz * sinY;
            float worldZ = -mx * sinY + mz * cosY;

            if (s.Swimming)
            {
                Swim.Step(ref s, c, worldX, worldZ, mz, dt, world);
                Swim.Breathe(ref s, dt, world.Field);
                return;
            }

            // Crouch starts at once but ends only where CanStand allows.
            if (c.Crouch)
            {
                s.Crouched = true;
            }
            else if (s.Crouched && world.CanStand(s.X, s.Y, s.Z))
            {
                s.Crouched = false;
            }

            bool sprinting = c.Sprint && mz > 0.1f && !s.Crouched;
            float speed = s.Crouched ? 2.2f : sprinting ? 7f : 4.5f;
            // Feet 0.55 under the surface give Wade 0.5, so a walk of 4.5 drops to 4.5 × 0.775 ≈
            // 3.49.
            speed *= 1f - 0.45f * Swim.Wade(s.Y, Swim.SurfaceAt(world.Field, s.X, s.Z));
            const float probe = 0.35f;
            const float spring = 0.02f;

            float dx = worldX * speed * dt;
            float dz = worldZ * speed * dt;
            bool slide = false;

            if (s.Grounded)
            {
                world.Ground(s.X, s.Z, s.Y, probe, out float gx, out float gz, 0.5f);
                // On steep ground, the part of the step along (gx, gz) is removed and a push of
                // SlideSpeed against (gx, gz) is added. Setting slide also blocks the jump below.
                if (Steep(gx, gz))
                {
                    slide = true;
                    float gl = MathF.Sqrt(gx * gx + gz * gz);
                    float nx = gx / gl;
                    float nz = gz / gl;
                    float along = dx * nx + dz * nz;
                    if (along > 0f)
                    {
                        dx -= nx * along;
                        dz -= nz * along;
                    }
                    dx -= nx * SlideSpeed * dt;
                    dz -= nz * SlideSpeed * dt;
                }
                else if (world.Ground(s.X + dx, s.Z + dz, s.Y, probe, out float ax, out float az, 0.5f) > s.Y + spring
                         && Steep(ax, az))
                {
                    float al = MathF.Sqrt(ax * ax + az * az);
                    float nx = ax / al;
                    float nz = az / al;
                    float along = dx * nx + dz * nz;
                    if (along > 0f)
                    {
                        dx -= nx * along;
                        dz -= nz * along;
                    }
                }
            }

            s.X += dx;
            s.Z += dz;
            float wall = 399f;
            s.X = Math.Clamp(s.X, -wall, wall);
            s.Z = Math.Clamp(s.Z, -wall, wall);

            float height = Height(s);
            const float gravity = 15f;
            // With gravity 15, a jump speed of 6.6 rises about 6.6² / 30 ≈ 1.45.
            if (s.Grounded && c.Jump && !slide)
            {
                s.VelY = 6.6f;
                s.Grounded = false;
            }
            s.VelY += -gravity * dt;
            float fromY = s.Y;
            s.Y += s.VelY * dt;
            if (s.VelY > 0f && world.HeadBlocked(s.X, fromY, s.Y, s.Z, height))
            {
                s.Y = fromY;
                s.VelY = 0f;
            }

            float stairReach = s.Grounded ? 0.5f : 0.9f;
            float feetY = s.Y;
            // While the player is not rising, ground found from the old height within stairReach
            // lifts the feet height given to ResolveMove, but never above the old height.
            if (s.VelY <= 0f)
            {
                float raised = world.Ground(s.X, s.Z, fromY, probe, out _, out _, stairReach);
                if (raised > s.Y)
                {
                    feetY = MathF.Min(raised, fromY);
                }
            }
            world.ResolveMove(ref s.X, ref s.Z, feetY, height, stairReach);

            float floor = world.Ground(s.X, s.Z, s.Y, probe, out _, out _, stairReach);
            float reach = slide ? 0.4f + SlideSpeed * dt * 2f : 0.4f;
            // held keeps a grounded player on the floor over small drops. Sliding widens the
            // reach, for example 0.4 + 5.5 × (1/60) × 2 ≈ 0.58.
            bool held = s.Grounded && s.VelY <= 0f && s.Y - floor < reach;
            if (s.Y <= floor || held)
            {
                s.Y = floor;
                s.VelY = 0f;
                s.Grounded = true;
            }
            else
            {
                s.Grounded = false;
            }

            float surface = Swim.SurfaceAt(world.Field, s.X, s.Z);
            // Entering needs water deeper than StartDepth (1.4) over the floor, while Swim.Step
            // exits below StopDepth (1.25), so the mode does not flip back and forth at one depth.
            // Falling speed is cut to 30 percent and capped at 3, so -20 becomes -3.
            if (surface - floor > Swim.StartDepth && s.Y < surface - Swim.FloatDepth + 0.05f)
            {
                s.Swimming = true;
                s.Grounded = false;
                s.Crouched = false;
                s.VelY = Math.Max(s.VelY * 0.3f, -3f);
            }

            Swim.Breathe(ref s, dt, world.Field);
        }

        public static bool IsSane(in InputCmd c)
        {
            return float.IsFinite(c.MoveX) && float.IsFinite(c.MoveZ)
                                           && float.IsFinite(c.Yaw) && float.IsFinite(c.Pitch)
                                           && Math.Abs(c.Yaw) < 100000f && Math.Abs(c.Pitch) <= 90f;
        }
    }
}
