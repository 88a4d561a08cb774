/*
 * Water movement and breath for MotorState. SurfaceAt takes the local water level from the height
 * field's pond level and never returns less than 0. Step moves a swimming player, keeps the feet
 * no higher than FloatDepth under that level, and ends swimming where the water turns shallow.
 * Breathe drains or refills BreathUsed depending on whether the eyes are under water. PlayerMotor
 * calls Step and Breathe each tick.
 */
using System;

namespace GaldaLix.Shared
{
    public static class Swim
    {
        public const float StartDepth = 1.4f;
        public const float StopDepth = 1.25f;
        public const float FloatDepth = 1.3f;

        public const float Speed = 2.5f;
        public const float SprintSpeed = 3.6f;
        public const float VerticalSpeed = 2.4f;
        private const float VerticalAccel = 7f;
        private const float Buoyancy = 0.6f;

        public const float BreathSeconds = 30f;
        public const float RecoverSeconds = 6f;
        public const float DrownDamagePerSecond = 7f;

        private const float LevelPitch = 15f;

        public static float Surface => 0f;

        public static float SurfaceAt(HeightField f, float x, float z)
        {
            float pond = f.PondLevel(x, z);
            return float.IsNaN(pond) ? 0f : MathF.Max(pond, 0f);
        }

        public static bool HeadUnder(in MotorState s, HeightField f)
            => s.Y + PlayerMotor.EyeHeight(s) < SurfaceAt(f, s.X, s.Z) - 0.05f;

        public static bool HeadUnder(in MotorState s)
            => s.Y + PlayerMotor.EyeHeight(s) < Surface - 0.05f;

        /// <summary>
        /// Remaining breath runs from 1 (full) to 0; BreathUsed values outside 0..1 are clamped.
        /// </summary>
        public static float Breath(in MotorState s) => 1f - Math.Clamp(s.BreathUsed, 0f, 1f);

        public static bool CanUse(ItemId item)
        {
            if (item == ItemId.None)
            {
                return false;
            }
            var use = Items.Get(item).Use;
            return use == ItemUse.Food || use == ItemUse.Heal;
        }

        /// <summary>
        /// Returns 0 at or above the surface and 1 at 1.1 or more under it, rising linearly
        /// between.
        /// </summary>
        public static float Wade(float feetY, float surface) => Math.Clamp((surface - feetY) / 1.1f, 0f, 1f);

        internal static void Step(ref MotorState s, in InputCmd c, float wx, float wz, float mz, float dt,
                                  CollisionWorld world)
        {
            s.Crouched = false;
            s.Grounded = false;

            float speed = c.Sprint && mz > 0.1f ? SprintSpeed : Speed;
            float pitch = c.Pitch;
            // Pitch within 15 degrees of level swims flat, and depth control grows beyond that
            // until it is full at 75. At pitch 45 with full forward input, down is 0.5, so vy is
            // -1.25 at base speed and horizontal speed is scaled by take = 0.625.
            float down = Math.Clamp((MathF.Abs(pitch) - LevelPitch) / 60f, 0f, 1f) * MathF.Sign(pitch);
            float forward = Math.Max(mz, 0f);
            float take = 1f - MathF.Abs(down) * forward * 0.75f;
            float vy = -down * forward * speed;
            if (c.Up)
            {
                vy += VerticalSpeed;
            }
            if (c.Crouch)
            {
                vy -= VerticalSpeed;
            }

            // heldAt keeps the feet 1.3 under the water level. With the standing eye height of
            // 1.6, the eyes stay 0.3 above it, so a floating player recovers breath.
            float heldAt = SurfaceAt(world.Field, s.X, s.Z) - FloatDepth;
            if (vy == 0f && s.Y < heldAt - 0.02f)
            {
                vy = Buoyancy;
            }
            vy = Math.Clamp(vy, -3.1200001f, 3.1200001f);

            // Vertical speed moves toward the target by at most 7 per second, for example 0.14 per
            // tick at dt 0.02.
            float toward = vy - s.VelY;
            float cap = VerticalAccel * dt;
            s.VelY += Math.Clamp(toward, -cap, cap);

            s.X += wx * speed * take * dt;
            s.Z += wz * speed * take * dt;
            float edge = 399f;
            s.X = Math.Clamp(s.X, -edge, edge);
            s.Z = Math.Clamp(s.Z, -edge, edge);

            float fromY = s.Y;
            s.Y += s.VelY * dt;
            float height = PlayerMotor.Height(s);
            if (s.VelY > 0f && world.HeadBlocked(s.X, fromY, s.Y, s.Z, height))
            {
                s.Y = fromY;
                s.VelY = 0f;
            }
            if (s.Y > heldAt)
            {
                s.Y = heldAt;
                if (s.VelY > 0f)
                {
                    s.VelY = 0f;
                }
            }

            world.ResolveMove(ref s.X, ref s.Z, s.Y, height, 0.5f);
            float floor = world.Ground(s.X, s.Z, s.Y, 0.35f, out _, out _, 0.5f);
            if (s.Y <= floor)
            {
                s.Y = floor;
                if (s.VelY < 0f)
                {
                    s.VelY = 0f;
                }
            }
            // The player lands and is grounded only within 0.05 of the floor; otherwise the
            // walking code takes over next tick and applies gravity.
            if (SurfaceAt(world.Field, s.X, s.Z) - floor < StopDepth)
            {
                s.Swimming = false;
                if (s.Y - floor < 0.05f)
                {
                    s.Y = floor;
                    s.Grounded = true;
                    s.VelY = 0f;
                }
            }
        }

        internal static void Breathe(ref MotorState s, float dt, HeightField f)
        {
            if (HeadUnder(s, f))
            {
                // Breath fills in 30 seconds under water and empties in 6 above.
                s.BreathUsed = Math.Min(1f, s.BreathUsed + dt / BreathSeconds);
            }
            else
            {
                s.BreathUsed = Math.Max(0f, s.BreathUsed - dt / RecoverSeconds);
            }
        }
    }
}
