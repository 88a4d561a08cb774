/*
 * Item identities and the labels an item can carry: use, armour and attachment slot, craft
 * category, draw and swing kind, tool fit, rack action, tech node kind and fire mode. ItemId is
 * byte-backed, so every item number fits in one byte.
 */
namespace GaldaLix.Shared
{
    /// <summary>
    /// Values count up by one from None = 0, e.g. Pistol is 10 and Flare is 100; inserting a name
    /// shifts every later number.
    /// </summary>
    public enum ItemId : byte
    {
        None, Wood, Stone, MetalOre, Cloth, Berries, Rock, Hatchet, Pickaxe, Spear,
        Pistol, Ammo, Bandage, Satchel, MetalFragments, SulfurOre, Sulfur, Charcoal, Resin, LowGradeFuel,
        Gunpowder, Tuber, BakedTuber, MetalHatchet, MetalPickaxe, Club, Machete, Bow, Arrow, Crossbow,
        Rifle, RifleAmmo, MedKit, WoodHelmet, WoodChest, FiberPants, MetalHelmet, MetalChest, BlastCharge, Hammer,
        Scrap, RawMeat, CookedMeat, AnimalFat, Bone, Hide, BoneKnife, BoneClub, BoneHelmet, BoneChest,
        HideVest, HidePants, Smg, HeavyPistol, AssaultRifle, MachineGun, PipeGun, RocketLauncher, Katana, IronSpear,
        Ammo50, Shell, Rocket, Gear, Spring, Pipe, Rope, Tarp, SewingKit, SheetMetal,
        Blade, PistolFrame, SmgFrame, RifleFrame, Electronics, WaterBottle, CannedFood, Sword, StoneHatchet, Steel,
        HoloSight, Scope, HeavyAxe, StoneCrusher, DrumSmg, PipeShotgun, Chainsaw, WheelSet, EnginePart, CarBattery,
        /// <summary>
        /// ItemId.Turret is 90 while StructureKind.Turret is 150, so a cast between the two enums
        /// does not keep the name.
        /// </summary>
        Turret, FootWraps, LeatherBoots, MilitaryBoots, HandWraps, LeatherGloves, TacticalGloves, BlueFuel, LockedCrate, FlareGun,
        Flare, GarageDoor,
        // Gear that only the recycler's table names: it breaks down to parts.
        SteelKnife, SteelDagger, ForestBow, RopeBow, Revolver, TornCoat, BanditMask, RaiderCloak, MetalMask, MetalVest, Cuirass, IronHammer,
        /// <summary>
        /// Count is 114, the number of names before it including None; the byte type lets Count
        /// reach 255.
        /// </summary>
        Count
    }

    public enum ItemUse : byte { Resource, Melee, Ranged, Food, Heal, Explosive, Armor, Hammer, Drink }

    public enum ArmorSlot : byte { Head, Body, Legs, Feet, Hands }

    public enum AttachSlot : byte { Sight, Muzzle, Under }

    public enum CraftCategory : byte { Tools, Weapons, Ammo, Resources, Medical, Clothing, Explosives }

    public enum DrawKind : byte { None, Gun, Blade, Heavy, Wood, Bow, Saw, Light }

    public enum SwingStyle : byte { Punch, Bash, Chop, Pick, Tap, Slash, Heavy, Thrust, Overhead, Stab, Saw }

    public enum ToolFit : byte { None, Weak, Proper }

    public enum RackAction : byte { None, Slide, Handle, CoverHandle, Bolt, Cylinder, Breech, Inspect }

    public enum TechKind : byte { Root, Recipe, Piece }

    public enum FireMode : byte { Semi, Auto }
}
