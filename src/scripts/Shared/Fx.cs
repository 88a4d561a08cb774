/*
 * Effect kinds and tiers, and two plain recipe structs that hold particle, light and decal
 * settings for an impact or a muzzle flash. The fields have no initial values, so a new recipe
 * starts with every field at zero or false.
 */
namespace GaldaLix.Shared
{
    /// <summary>
    /// This enum is byte-backed and holds 29 kinds; inserting one mid-list renumbers every later
    /// kind.
    /// </summary>
    public enum FxKind : byte
    {
        Swing, Shot, HitNode, HitStructure, HitPlayer, Explosion, Heal, Upgrade, AnimalAttack, HitAnimal,
        Harvest, Tracer, BulletWood, BulletStone, BulletMetal, BulletDirt, BulletBody, BulletHead, Reload, Drink,
        BowShot, ArrowStick, Eat, Loot, PickUp, Build, Interact, TurretAlert, HeavyExplosion
    }

    public enum FxTier : byte { Low, High }

    /// <summary>
    /// None is 0, so a zeroed recipe's Decal is None.
    /// </summary>
    public enum DecalLook : byte { None, Hole, WoodHole, MetalHole, Blood, Scuff }

    public struct ImpactRecipe
    {
        public int Dust;
        public float DustSize, DustLife, DustR, DustG, DustB, DustA;
        public bool DustRises;
        public int Chips;
        public float ChipSize, ChipR, ChipG, ChipB, ChipSpeed;
        public bool Splinters;
        public int Sparks;
        public bool Flash;
        public float Ricochet;
        public int Blood;
        public int Splash;
        public DecalLook Decal;
        public float DecalSize;
    }

    public struct MuzzleRecipe
    {
        public float Flash, FlashLife, Petals, Light, LightRange, LightLife;
        public int Smoke;
        public float SmokeSize, SmokeAlpha;
        public int Sparks;
        public bool Casing;
        public int TracerEvery;
        public float TracerBrightness;
    }
}
