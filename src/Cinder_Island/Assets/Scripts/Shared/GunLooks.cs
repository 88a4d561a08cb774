/*
 * Turns a firearm item into a muzzle class, and a class into a recipe for flash, light, smoke,
 * sparks, casing and tracers. ClassOf takes the listed guns from its switch and judges any other
 * item from its weapon stats. Get fills in the recipe for the class, then scales its smoke and
 * spark counts by the effects tier. Tracer reads the recipe's TracerEvery to decide, round by
 * round, whether a tracer is drawn.
 */
namespace GaldaLix.Shared
{
    /// <summary>The muzzle signature of each class of firearm, scaled by the effects tier.</summary>
    public static class GunLooks
    {
        /// <summary>The muzzle class of a firearm. Named guns are listed; anything else is
        /// judged from its weapon stats.</summary>
        public static MuzzleClass ClassOf(ItemId item)
        {
            // A listed gun takes its class from here, whatever its weapon stats would say.
            switch (item)
            {
                case ItemId.Pistol:
                case ItemId.HeavyPistol:
                case ItemId.FlareGun:
                    return MuzzleClass.Pistol;
                case ItemId.Rifle:
                case ItemId.Smg:
                case ItemId.AssaultRifle:
                case ItemId.MachineGun:
                case ItemId.DrumSmg:
                    return MuzzleClass.Rifle;
                case ItemId.PipeGun:
                case ItemId.PipeShotgun:
                    return MuzzleClass.Homemade;
                case ItemId.RocketLauncher: return MuzzleClass.Rocket;
                case ItemId.Crossbow: return MuzzleClass.Bow;
                default:
                    WeaponStats stats = Weapons.Get(item);
                    // An item with no weapon stats gets MuzzleClass.None, which Get answers with
                    // an empty recipe.
                    if (stats == null) return MuzzleClass.None;
                    if (stats.Arrow) return MuzzleClass.Bow;
                    if (stats.Projectile) return MuzzleClass.Rocket;
                    // A Pellets value of 0 or 1 counts as a rifle; a value of 8 gives Shotgun.
                    return stats.Pellets <= 1 ? MuzzleClass.Rifle : MuzzleClass.Shotgun;
            }
        }

        /// <summary>The recipe for one firing of this class. Smoke and sparks are scaled down on
        /// lower effect tiers; a bow and an unknown class show nothing.</summary>
        public static MuzzleRecipe Get(MuzzleClass c, FxTier tier = FxTier.High)
        {
            // Bow, None and any class without a case keep this zeroed default.
            MuzzleRecipe r = default(MuzzleRecipe);
            switch (c)
            {
                // With TracerEvery 0, Tracer never draws a tracer for a pistol.
                case MuzzleClass.Pistol:
                    r = new MuzzleRecipe
                    {
                        Flash = 1f, FlashLife = 0.045f, Petals = 0.5f,
                        Light = 3f, LightRange = 6f, LightLife = 0.05f,
                        Smoke = 2, SmokeSize = 0.18f, SmokeAlpha = 0.22f,
                        Sparks = 2, Casing = true, TracerEvery = 0, TracerBrightness = 0.7f
                    };
                    break;
                // With TracerEvery 1, round % 1 is always 0, so every round draws a tracer.
                case MuzzleClass.Rifle:
                    r = new MuzzleRecipe
                    {
                        Flash = 1.25f, FlashLife = 0.05f, Petals = 1f,
                        Light = 5f, LightRange = 9f, LightLife = 0.055f,
                        Smoke = 2, SmokeSize = 0.22f, SmokeAlpha = 0.22f,
                        Sparks = 3, Casing = true, TracerEvery = 1, TracerBrightness = 1f
                    };
                    break;
                case MuzzleClass.Shotgun:
                    r = new MuzzleRecipe
                    {
                        Flash = 1.5f, FlashLife = 0.06f, Petals = 0.3f,
                        Light = 6f, LightRange = 10f, LightLife = 0.07f,
                        Smoke = 4, SmokeSize = 0.3f, SmokeAlpha = 0.3f,
                        Sparks = 5, Casing = true, TracerEvery = 1, TracerBrightness = 0.45f
                    };
                    break;
                // Homemade guns eject no casing and put out the most smoke and sparks: 12 sparks,
                // against 2 to 5 for the other classes.
                case MuzzleClass.Homemade:
                    r = new MuzzleRecipe
                    {
                        Flash = 1.7f, FlashLife = 0.08f, Petals = 0f,
                        Light = 6.5f, LightRange = 10f, LightLife = 0.09f,
                        Smoke = 6, SmokeSize = 0.4f, SmokeAlpha = 0.38f,
                        Sparks = 12, Casing = false, TracerEvery = 1, TracerBrightness = 0.4f
                    };
                    break;
                // Fields not set here, such as Petals, Sparks and TracerEvery, stay zero.
                case MuzzleClass.Rocket:
                    r = new MuzzleRecipe
                    {
                        Flash = 1.6f, FlashLife = 0.08f,
                        Light = 6f, LightRange = 12f, LightLife = 0.12f,
                        Smoke = 0, Casing = false
                    };
                    break;
            }
            // Only the smoke and spark counts follow the tier; flash and light stay the same on
            // every tier.
            r.Smoke = ImpactLooks.Scale(r.Smoke, tier);
            r.Sparks = ImpactLooks.Scale(r.Sparks, tier);
            return r;
        }

        /// <summary>Whether this round of a burst draws a tracer.</summary>
        public static bool Tracer(in MuzzleRecipe r, int round)
            => r.TracerEvery > 0 && round % r.TracerEvery == 0;
    }
}
