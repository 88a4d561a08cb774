using System;

namespace GaldaLix.Shared
{
    /// <summary>What one kind of animal is: its names, its size in metres and its gaits in m/s.</summary>
    public sealed class AnimalDef
    {
        public string Name, Corpse;
        public Temper Temper;
        public float Length, Width, Height;
        // Tired is the pace a run drops to once the animal is spent.
        public float WalkSpeed, TrotSpeed, RunSpeed, TiredSpeed;
    }

    public static class Animals
    {
        // In AnimalKind order.
        static readonly AnimalDef[] Defs =
        {
            new AnimalDef { Name = "Кабан", Corpse = "Туша кабана", Temper = Temper.Defensive,
                Length = 1.5f, Width = 0.62f, Height = 0.95f, WalkSpeed = 1.3f, TrotSpeed = 3.5f, RunSpeed = 7.5f, TiredSpeed = 4.5f },
            new AnimalDef { Name = "Олень", Corpse = "Туша оленя", Temper = Temper.Skittish,
                Length = 1.9f, Width = 0.45f, Height = 1.45f, WalkSpeed = 1.5f, TrotSpeed = 4f, RunSpeed = 10f, TiredSpeed = 5f },
            new AnimalDef { Name = "Волк", Corpse = "Туша волка", Temper = Temper.Predator,
                Length = 1.45f, Width = 0.38f, Height = 0.95f, WalkSpeed = 1.5f, TrotSpeed = 4.5f, RunSpeed = 9f, TiredSpeed = 5.5f },
            new AnimalDef { Name = "Медведь", Corpse = "Туша медведя", Temper = Temper.Predator,
                Length = 2.3f, Width = 0.9f, Height = 1.35f, WalkSpeed = 1.2f, TrotSpeed = 3.8f, RunSpeed = 8f, TiredSpeed = 4.5f },
        };

        public static bool IsValid(AnimalKind kind) => (int)kind < Defs.Length;
        public static AnimalDef Get(AnimalKind kind) => Defs[IsValid(kind) ? (int)kind : 0];

        // A quadruped fills about an eighth of its box, at about the density of water.
        public static float Mass(AnimalDef d) => 120f * d.Length * d.Width * d.Height;

        // The body as a solid: a capsule as wide as the animal along the trunk; head and
        // tail stick out past its ends.
        public static float SolidRadius(AnimalDef d) => d.Width * 0.5f;
        public static float SolidOffset(AnimalDef d) => MathF.Max(0f, d.Length * 0.4f - SolidRadius(d));

        // The sun is below the horizon for the first and last quarter of the day.
        public static bool IsNight(float dayTime)
        {
            var t = dayTime - MathF.Floor(dayTime);
            return t < 0.25f || t > 0.75f;
        }

        public static Solid[] MakeSolids(AnimalKind kind, int id)
        {
            return new[]
            {
                new Solid { Kind = SolidKind.Animal, EntityId = id, Round = true,
                    Circles = new float[CollisionWorld.CircleStride], Mass = Mass(Get(kind)) }
            };
        }

        /// <summary>Moves the solids to a body standing at (x, y, z) facing yaw degrees; placed
        ///    says they are in the world already and must leave their old cells first.</summary>
        public static void PlaceSolids(CollisionWorld world, Solid[] solids, bool placed, AnimalKind kind,
            float x, float y, float z, float yaw)
        {
            var d = Get(kind);
            float r = SolidRadius(d), o = SolidOffset(d), rad = yaw * MathF.PI / 180f;
            float ax = MathF.Sin(rad) * o, az = MathF.Cos(rad) * o;
            foreach (var s in solids)
            {
                if (placed) world.Remove(s);
                s.X0 = x - MathF.Abs(ax) - r;
                s.X1 = x + MathF.Abs(ax) + r;
                s.Z0 = z - MathF.Abs(az) - r;
                s.Z1 = z + MathF.Abs(az) + r;
                s.Y0 = y;
                s.Y1 = y + d.Height;
                s.Circles[0] = x - ax;
                s.Circles[1] = z - az;
                s.Circles[2] = x + ax;
                s.Circles[3] = z + az;
                s.Circles[4] = r;
                s.ComX = x;
                s.ComZ = z;
                world.Add(s);
            }
        }

        public static void RemoveSolids(CollisionWorld world, Solid[] solids)
        {
            if (solids == null) return;
            foreach (var s in solids) world.Remove(s);
        }
    }
}
