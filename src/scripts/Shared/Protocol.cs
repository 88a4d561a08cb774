/*
 * Message ids for each direction, with sub-operation and result codes, admin, group and chat
 * enums, door-lock and snapshot constants, and small records such as map marks and crate falls.
 * The message ids carry explicit numbers, so each name keeps its value if the list is reordered.
 * Most other enums number implicitly from 0, so inserting a member shifts every later value.
 * ModelBounds holds only float size constants.
 */
namespace GaldaLix.Shared
{
    /// <summary>
    /// Ids run from 1 to 38 with no gaps, so no message has id 0 and the next free id is 39.
    /// </summary>
    public enum C2S : byte
    {
        Hello = 1,
        Input = 2,
        Action = 3,
        Interact = 4,
        Craft = 5,
        Build = 6,
        MoveItem = 7,
        CloseContainer = 8,
        Respawn = 9,
        ToggleOven = 10,
        CancelCraft = 11,
        Hammer = 12,
        Research = 13,
        CancelResearch = 14,
        Reload = 15,
        Equip = 16,
        VehicleEnter = 17,
        VehicleExit = 18,
        VehicleSpawn = 19,
        Admin = 20,
        DropItem = 21,
        PushVehicle = 22,
        TakeAll = 23,
        OpenBag = 24,
        DoorHold = 25,
        DoorCode = 26,
        CupboardOp = 27,
        OpenVehicleStorage = 28,
        Group = 29,
        Chat = 30,
        Voice = 31,
        PickupStuck = 32,
        Attach = 33,
        VehicleRepair = 34,
        TurretOp = 35,
        MapMark = 36,
        TechUnlock = 37,
        Salvage = 38
    }

    /// <summary>
    /// Implicit numbers: SpawnVehicle is 0 and CallAirdrop is 16; adding ops at the end keeps
    /// earlier values where they are.
    /// </summary>
    public enum AdminOp : byte
    {
        SpawnVehicle, GiveItem, TestKit,
        Heal, ToggleGod, ToggleFly, TeleportTo, TeleportPlace, SetTime,
        SpawnAnimal, KillAnimals, ClearInventory, LearnAll, ToggleDonation, Die, SetCondition, CallAirdrop
    }

    public enum AdminPlace : byte
    {
        Warehouse,
        NearestSite,
        Spawn,
        Showcase
    }

    public enum AirdropCause : byte { Flare, Random, Admin }

    public enum ChatChannel : byte { Global, Clan, Team, System }

    /// <summary>
    /// Team ops run from 0 to 6 and clan ops from 7 to 13 in the same order, so each clan op is its
    /// team op plus 7.
    /// </summary>
    public enum GroupOp : byte
    {
        TeamCreate, TeamInvite, TeamAccept, TeamDecline, TeamLeave, TeamKick, TeamPromote,
        ClanCreate, ClanInvite, ClanAccept, ClanDecline, ClanLeave, ClanKick, ClanPromote
    }

    /// <summary>
    /// Ok is 0, so a zeroed BuildResult reads as Ok; GroupResult and TechResult follow the same
    /// pattern.
    /// </summary>
    public enum BuildResult : byte
    {
        Ok, NoFoundation, Occupied, BadGround, NoSupport, NoDoorway, TooFar, Blocked, Overlap,
        TooHigh, Unstable, TooSteep, TooDeep, NeedShore, GroundHigh, NoWindow, NoWallBelow
    }

    public enum BuildSample : byte
    {
        Foundation, Wall, Doorway, Door, WindowWall, LowWall,
        Floor, Roof, Stairs, StairsU, StairsL, StairsShort
    }

    public enum HammerOp : byte { Repair, Upgrade, Rotate, Demolish, PickUp }

    public enum CupboardOp : byte { Authorize, Deauthorize, ClearList }

    public enum GroupResult : byte
    {
        Ok, NotFound, AlreadyMember, NotMember, NotLeader, Full, NoInvite, Self, Offline,
        AlreadyInvited, TargetInGroup, BadName, BadTag, NameTaken, TagTaken, TooManyInvites
    }

    public enum DoorHoldPhase : byte { Start, Finish, Cancel }

    /// <summary>
    /// GyroMode has no byte base, so it is int-sized, unlike the enums around it.
    /// </summary>
    public enum GyroMode { Off, Always, Aiming }

    public enum ResearchMode : byte { Item, Scheme }

    public enum MapMarkOp : byte { Set, Clear }

    public enum TechResult : byte { Ok, Unknown, AlreadyOpen, ParentLocked, NoScrap, NoBench }

    public enum TurretOp : byte { Power, Animals, Peaceful }

    /// <summary>
    /// A mark has an int owner and only X and Z, with no height.
    /// </summary>
    public struct MapMark
    {
        public int Owner;
        public float X, Z;
    }

    /// <summary>
    /// Pos and Vel use Vec3, not the System.Numerics vector.
    /// </summary>
    public struct CrateFall
    {
        public Vec3 Pos;
        public Vec3 Vel;
        public float T;
        public bool Chute;
    }

    /// <summary>
    /// MaxCode 9999 is 10^4 − 1, the largest value that fits in Digits = 4 decimal places.
    /// </summary>
    public static class DoorLocks
    {
        // --- Door locks ---

        public const int Digits = 4, MaxCode = 9999;
        /// Client FELT hold; the server START→FINISH uptime floor is shorter, so client pad/network/
        /// frame timing bias can never make the authoritative clock flunk a genuine hold.
        public const float HoldSeconds = 0.6f;
        /// <summary>
        /// With HoldSeconds at 0.6, this 0.5 floor leaves 0.1 s of slack.
        /// </summary>
        public const float ServerMinHold = 0.5f;
        public const int MaxTries = 3;
        public const float LockoutSeconds = 30f;
        // Snapshot lock byte: low bit = type (0 none / 1 code), bit 1 = flashing this frame.
        public const byte HasCode = 1, Blinking = 2;
        // Prompt flags byte.
        public const byte FlagAuthorized = 1, FlagPromptSet = 2, FlagPromptEnter = 4,
            FlagWrong = 8, FlagLockedOut = 16, FlagOpened = 32;
    }

    public static class SnapFlags
    {
        /// <summary>
        /// These are seven single bits; a player who is both crouched and aiming carries 1|32 = 33.
        /// </summary>
        public const byte Crouched = 1, Dead = 2, Swimming = 4, Underwater = 8, Knocked = 16, Aiming = 32, Wounded = 64;
        /// <summary>
        /// 25 is a quarter of GameConfig.PlayerMaxHp, which is 100.
        /// </summary>
        public const float WoundedHp = 25f;
    }

    /// <summary>
    /// Ids run from 1 to 49 without gaps and are separate from C2S, so 3 means Snapshot here but
    /// Action in a client message.
    /// </summary>
    public enum S2C : byte
    {
        Welcome = 1,
        Rejected = 2,
        Snapshot = 3,
        PlayerJoin = 4,
        PlayerLeave = 5,
        Inventory = 6,
        Stats = 7,
        NodeState = 8,
        StructureAdd = 9,
        StructureRemove = 10,
        StructureUpdate = 11,
        Container = 12,
        Fx = 13,
        Died = 14,
        Respawned = 15,
        Toast = 16,
        Gained = 17,
        NodeSpot = 18,
        Blueprints = 19,
        Animals = 20,
        Projectile = 21,
        VehicleAdd = 22,
        VehicleRemove = 23,
        VehicleSnapshot = 24,
        Seat = 25,
        Gear = 26,
        Guards = 27,
        Admin = 28,
        SackMove = 29,
        DoorLock = 30,
        Cupboard = 31,
        Privilege = 32,
        NodeLayer = 33,
        Group = 34,
        Chat = 35,
        Voice = 36,
        Mates = 37,
        StuckAdd = 38,
        StuckRemove = 39,
        ProjectileEnd = 40,
        Crash = 41,
        Knockdown = 42,
        VehicleStatus = 43,
        Turrets = 44,
        MapMarks = 45,
        ChargeAdd = 46,
        ChargeRemove = 47,
        Flare = 48,
        Airdrop = 49
    }

    /// <summary>
    /// Each lid seam sits below its body's full height, e.g. BoxLidSeam 0.37 against BoxHeight
    /// 0.45.
    /// </summary>
    public static class ModelBounds
    {
        public const float CupboardWidth = 0.75f, CupboardDepth = 0.5f, CupboardHeight = 1.85f;
        public const float FurnaceWidth = 1f, FurnaceDepth = 0.62f, FurnaceHeight = 1.45f, FurnaceBodyHeight = 0.83f;
        public const float BoxWidth = 0.9f, BoxDepth = 0.5f, BoxHeight = 0.45f, BoxLidSeam = 0.37f;
        public const float LargeBoxWidth = 1.5f, LargeBoxDepth = 1f, LargeBoxHeight = 0.6f,
            LargeBoxLidSeam = 0.354f;
        public const float LidCrack = 0.03f;
        public const float SmelterWidth = 3.2f, SmelterDepth = 1.64f, SmelterHeight = 2.53f, SmelterBodyHeight = 1.9f;
        public const float StrongboxWidth = 0.62f, StrongboxDepth = 0.42f, StrongboxHeight = 0.34f;
        public const float FuelCanWidth = 0.3f, FuelCanDepth = 0.15f, FuelCanHeight = 0.42f;
        /// <summary>
        /// Each recycler body measure is within its outer one, e.g. width 1.54 inside 1.64.
        /// </summary>
        public const float RecyclerWidth = 1.64f, RecyclerDepth = 1.1f, RecyclerHeight = 1.71f,
            RecyclerBodyWidth = 1.54f, RecyclerBodyDepth = 0.84f, RecyclerBodyHeight = 1.19f;
        public const float SleepingBagWidth = 0.8f, SleepingBagLength = 1.95f, SleepingBagHeight = 0.16f;
        public const float TireStackDiameter = 0.74f, TireStackHeight = 0.48f;
        public const float ItemSackHeight = 0.33f, ItemSackWidth = 0.31f;
        public const float LootBagHeight = 0.5f, LootBagWidth = 0.47f;
    }
}
