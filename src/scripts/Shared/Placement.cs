/*
 * Structure kinds in fixed numeric groups, build grades, a placed-piece record, cupboard-zone
 * codes with the build check, smelter steps, interaction kinds, hands and motions, and loot
 * points.
 */
namespace GaldaLix.Shared
{
    /// <summary>
    /// Members after an explicit value count up from it, so Shutters is 210, counting from
    /// RoofPitch = 200. The groups are not in numeric order (StairsU = 80 comes before Barrel =
    /// 60), so a member added to a group takes the next number and must not collide with another
    /// group's.
    /// </summary>
    public enum StructureKind : byte
    {
        None, Foundation, Wall, Door, Box, Bag, Cupboard, LootBag, Floor, Roof, Stairs, Doorway, WindowWall, LowWall,
        Furnace = 40, Campfire, Workbench1, Workbench2, Workbench3, LargeBox,
        StairsU = 80, StairsL, StairsShort,
        Barrel = 60, Crate, MilitaryCrate, Recycler, FuelBarrel, FoodCrate,
        ItemSack = 100, Pallet, ScrapDrum, CrateStack, TireStack, ScrapSheets,
        WreckCar = 110, WreckDoorL, WreckDoorR, WreckHood, WreckTrunk, WreckDoorRL, WreckDoorRR,
        WreckTrunkBox, WreckCabinBox, WreckStash,
        MetalDoor = 120, ArmoredDoor,
        TriFoundation = 140, TriFloor, TriRoof,
        Turret = 150,
        Grave = 160,
        RoofPitch = 200, RoofHip, GableWall, GarageFrame, GarageDoor, DoubleDoorway, DoubleDoor,
        DoubleMetalDoor, WindowBars, Embrasure, Shutters,
        Smelter = 170, Strongbox, BlueFuelCan,
        SupplyCrate = 190
    }

    public enum BuildGrade : byte { Straw, Wood, Stone, Metal, Steel }

    public struct Placement
    {
        public StructureKind Kind;
        public int Cx, Cz;
        public byte Edge;
        public byte Level;
        public float X, Y, Z;
        public int Stability;
        public byte Note;
        public byte Lock;
    }

    public static class Privilege
    {
        /// <summary>
        /// MayBuild refuses only ZoneForeign (2); ZoneNone, ZoneOwn and any other byte, such as 3,
        /// pass.
        /// </summary>
        public const byte ZoneNone = 0, ZoneOwn = 1, ZoneForeign = 2;
        /// <summary>
        /// These flags are single bits and combine with OR, e.g. FlagPlaced|FlagBuildBlocked is 6.
        /// </summary>
        public const byte FlagDecayNear = 1, FlagPlaced = 2, FlagBuildBlocked = 4;

        /// <summary>Who may build, and change a piece with the hammer: anyone but inside a
        /// cupboard's zone whose list doesn't hold them.</summary>
        public static bool MayBuild(byte zone) => zone != ZoneForeign;
    }

    public enum SmelterStep : byte { Idle, Heating, Aborted, Done }

    public enum InteractKind : byte
    {
        None, Door, Storage, Oven, Workbench, Cupboard, LootCrate, Breakable, Recycler, WreckDoor, Smelter, Pickup
    }

    public enum InteractHand : byte { Right, Left, Both }

    public enum InteractMotion : byte
    {
        None, PickUp, PickUpHeavy, DoorPush, DoorPull, DoorShutPush, DoorShutPull, DoorShove, DoorLocked,
        Keypad, LidOpen, Rummage, CarDoor, CarDoorShut, Hood, Trunk, TrunkShut, CabinSearch, Panel,
        TakeDown, SackNudge
    }

    public struct LootPoint
    {
        public StructureKind Kind;
        public float X, Y, Z;
        public byte Facing;
    }
}
