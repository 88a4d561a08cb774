using System;

namespace GaldaLix.Shared
{
    // A flare round for the flare gun. Everything here is pure and engine-free: the round's
    // ballistic flight and the elevation a shot needs to count as a signal.
    public static class Flares
    {
        public const ItemId Gun = ItemId.FlareGun;
        public const ItemId Ammo = ItemId.Flare;

        // Muzzle speed, gravity, air drag, the cap on falling speed, how long the flare burns, and the
        // minimum elevation for a signal shot.
        public const float Speed = 48f;
        public const float Gravity = 9.81f;
        public const float Drag = 0.18f;
        public const float MaxFall = 7f;
        public const float BurnSeconds = 11f;
        public const float MinElevation = 40f;

        public const float SkyCheck = 40f;
        public const float MinClimb = 25f;

        // The wait after the signal before the plane is sent.
        public const float CallDelay = 4f;
        public const float HitDamage = 20f;

        // Rounds in flight per player, and the flare planes that may be out over the map at once.
        public const int MaxPerPlayer = 1;
        public const int MaxFlarePlanes = 3;

        // Degrees above level, from the camera pitch.
        public static float Elevation(float pitch) => -pitch;

        public static bool SignalPitch(float pitch) => Elevation(pitch) >= MinElevation;

        // One physics tick IN PLACE. v is meters per second. Drag scales the velocity linearly with
        // the tick, gravity pulls down, and the fall is capped at MaxFall.
        public static void Step(ref Vec3 p, ref Vec3 v, float dt)
        {
            float f = MathF.Max(0f, 1f - Drag * dt);
            v = new Vec3(v.X * f, v.Y * f - Gravity * dt, v.Z * f);
            if (v.Y < -MaxFall) v.Y = -MaxFall;
            p = p + v * dt;
        }

        // The highest point a round reaches, stepping from where it is now until it starts to fall.
        public static float ApexHeight(Vec3 p, Vec3 v)
        {
            float apex = p.Y;
            for (int i = 0; i < 400 && v.Y > -0.01f; ++i)
            {
                Step(ref p, ref v, 0.05f);
                if (p.Y > apex) apex = p.Y;
            }
            return apex;
        }
    }
}
