using System;

namespace GaldaLix.Shared
{
    /// <summary>The local half of a hit. The server says what it was and where; the client
    /// asks here what that looks like: dust, chips, sparks, splashes, blood and scars.</summary>
    public static class ImpactLooks
    {
        /// <summary>Scars kept alive at once (ring buffer, oldest overwritten).</summary>
        public const int MaxDecals = 64;

        /// <summary>Seconds before a scar starts fading, and the fade length.</summary>
        public const float DecalLife = 45f;

        public const float DecalFade = 6f;

        public static bool IsBullet(FxKind k) => k >= FxKind.BulletWood && k <= FxKind.BulletHead;

        public static SurfaceKind FromFx(FxKind k)
        {
            switch (k)
            {
                case FxKind.BulletWood: return SurfaceKind.Wood;
                case FxKind.BulletStone: return SurfaceKind.Stone;
                case FxKind.BulletMetal: return SurfaceKind.Metal;
                case FxKind.HitPlayer:
                case FxKind.HitAnimal:
                case FxKind.Harvest:
                case FxKind.BulletBody:
                case FxKind.BulletHead:
                    return SurfaceKind.Flesh;
                case FxKind.HitNode: return SurfaceKind.Wood;
                default: return SurfaceKind.Dirt;
            }
        }

        /// <summary>Strongest of the ground weights: this takes the strongest ground the hit
        /// touched.</summary>
        public static SurfaceKind Ground(float sand, float rock, float dirt, float grass)
        {
            if (sand >= rock && sand >= dirt && sand >= grass) return SurfaceKind.Sand;
            if (rock >= dirt && rock >= grass) return SurfaceKind.Stone;
            return dirt > grass ? SurfaceKind.Dirt : SurfaceKind.Grass;
        }

        /// <summary>From the coarse mark to what was actually hit on a client: a ground hit at
        /// or just above the water's level is water, metal beside a vehicle is the vehicle, and
        /// an unknown surface takes the ground's. Flesh stays flesh.</summary>
        public static SurfaceKind Refine(SurfaceKind s, float y, float waterY, bool vehicleNear,
            SurfaceKind ground)
        {
            if (s == SurfaceKind.Flesh) return s;
            if (!float.IsNaN(waterY) && y <= waterY + 0.08f
                && (s == SurfaceKind.Dirt || s == SurfaceKind.Sand || s == SurfaceKind.Grass))
                return SurfaceKind.Water;
            if (s == SurfaceKind.Metal && vehicleNear) return SurfaceKind.Vehicle;
            return s == SurfaceKind.Dirt ? ground : s;
        }

        /// <summary>Below the high tier counts are halved, rounding up, and never drop below
        /// one unless they were zero.</summary>
        public static int Scale(int n, FxTier tier)
        {
            return tier == FxTier.High || n == 0 ? n : Math.Max(1, (n + 1) / 2);
        }

        public static ImpactRecipe Get(SurfaceKind s, FxTier tier, bool melee = false)
        {
            var r = new ImpactRecipe();
            switch (s)
            {
                case SurfaceKind.Dirt:
                    Dust(ref r, 5, 0.32f, 1.6f, 0.47f, 0.38f, 0.27f, 0.7f, true);
                    Chips(ref r, 9, 0.035f, 0.30f, 0.23f, 0.16f, 4.5f);
                    Mark(ref r, DecalLook.Scuff, 0.22f);
                    break;
                case SurfaceKind.Grass:
                    Dust(ref r, 4, 0.28f, 1.3f, 0.45f, 0.40f, 0.28f, 0.6f, true);
                    Chips(ref r, 8, 0.030f, 0.27f, 0.33f, 0.14f, 4f);
                    Mark(ref r, DecalLook.Scuff, 0.18f);
                    break;
                case SurfaceKind.Sand:
                    Dust(ref r, 6, 0.36f, 1.4f, 0.80f, 0.72f, 0.55f, 0.65f, true);
                    Chips(ref r, 12, 0.018f, 0.78f, 0.69f, 0.50f, 5f);
                    Mark(ref r, DecalLook.Scuff, 0.20f);
                    break;
                case SurfaceKind.Wood:
                    Dust(ref r, 3, 0.22f, 1.1f, 0.62f, 0.50f, 0.36f, 0.55f, false);
                    Chips(ref r, 10, 0.030f, 0.66f, 0.50f, 0.31f, 4.5f);
                    r.Splinters = true;
                    Mark(ref r, DecalLook.WoodHole, 0.09f);
                    break;
                case SurfaceKind.Stone:
                    Dust(ref r, 4, 0.28f, 1.5f, 0.66f, 0.64f, 0.60f, 0.65f, false);
                    Chips(ref r, 9, 0.022f, 0.52f, 0.51f, 0.48f, 5.5f);
                    Mark(ref r, DecalLook.Hole, 0.10f);
                    break;
                case SurfaceKind.Metal:
                case SurfaceKind.Vehicle:
                    Dust(ref r, 2, 0.16f, 0.8f, 0.45f, 0.44f, 0.42f, 0.4f, false);
                    r.Sparks = 14;
                    r.Flash = true;
                    r.Ricochet = s == SurfaceKind.Metal ? 0.4f : 0.25f;
                    if (s == SurfaceKind.Metal) Mark(ref r, DecalLook.MetalHole, 0.07f);
                    break;
                case SurfaceKind.Water:
                    r.Splash = 14;
                    Dust(ref r, 2, 0.25f, 0.9f, 0.88f, 0.92f, 0.95f, 0.45f, true);
                    break;
                case SurfaceKind.Flesh:
                    r.Blood = 12;
                    Mark(ref r, DecalLook.Blood, 0.32f);
                    break;
            }
            if (melee)
            {
                r.Dust = Math.Max(r.Dust > 0 ? 1 : 0, r.Dust / 2);
                r.Ricochet = 0f;
                r.Flash = false;
                r.Sparks = s == SurfaceKind.Metal || s == SurfaceKind.Vehicle ? 8 : 0;
                if (r.Decal != DecalLook.Blood) r.Decal = DecalLook.None;
            }
            r.Dust = Scale(r.Dust, tier);
            r.Chips = Scale(r.Chips, tier);
            r.Sparks = Scale(r.Sparks, tier);
            r.Blood = Scale(r.Blood, tier);
            r.Splash = Scale(r.Splash, tier);
            return r;
        }

        private static void Dust(ref ImpactRecipe r, int n, float size, float life,
            float cr, float cg, float cb, float a, bool rises)
        {
            r.Dust = n; r.DustSize = size; r.DustLife = life;
            r.DustR = cr; r.DustG = cg; r.DustB = cb; r.DustA = a; r.DustRises = rises;
        }

        private static void Chips(ref ImpactRecipe r, int n, float size, float cr, float cg, float cb, float speed)
        {
            r.Chips = n; r.ChipSize = size;
            r.ChipR = cr; r.ChipG = cg; r.ChipB = cb; r.ChipSpeed = speed;
        }

        private static void Mark(ref ImpactRecipe r, DecalLook d, float size)
        {
            r.Decal = d; r.DecalSize = size;
        }

        /// <summary>Visual reach for a hit at range: up to 25 m reads as 1, 75 m and beyond
        /// as 3.</summary>
        public static float DistanceBoost(float distance) => Math.Min(3f, Math.Max(1f, distance / 25f));

        /// <summary>Alpha for a scar of a given age: full until the fade starts, then down to
        /// zero at the end of its life; zero before birth and after.</summary>
        public static float DecalAlpha(float age, float life = DecalLife, float fade = DecalFade)
        {
            if (age < 0f || age >= life) return 0f;
            float left = life - age;
            return left >= fade ? 1f : left / fade;
        }
    }
}
