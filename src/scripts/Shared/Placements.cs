/*
 * Monument layout records for crates, pickups and smelters, plus resource-node spawns, ponds, and
 * foliage, scenery and exhibit kinds. Each record is a struct of public fields holding a position.
 */
namespace GaldaLix.Shared
{
    public enum MonumentKind : byte { Warehouse, Showcase }

    public struct MonumentPlacement
    {
        public MonumentKind Kind;
        public float X, Y, Z;
    }

    public struct MonumentCrate
    {
        public float X, Y, Z;
        public bool Military;
        public byte Facing;
    }

    public struct MonumentPickup
    {
        public StructureKind Kind;
        public float X, Y, Z;
        public byte Facing;
    }

    public struct MonumentSmelter
    {
        public float X, Y, Z;
        public byte Facing;
        public byte Profile;
    }

    public enum NodeKind : byte { Tree, Stone, Metal, Bush, Sulfur }

    public struct NodeSpawn
    {
        public int Id;
        public NodeKind Kind;
        public float X, Y, Z;
        public byte Layer;
    }

    public struct Pond
    {
        public float X, Z;
        public float Radius;
        public float Level;
        public float Rim;
    }

    /// <summary>
    /// FoliageProp and SceneryKind list the same names in different orders, so Stump is 1 here and
    /// 3 in SceneryKind, and a cast between them does not keep the name.
    /// </summary>
    public enum FoliageProp : byte { Fern, Stump, Boulder, DeadTrunk, Sapling }

    public enum SceneryKind : byte { Fern, Sapling, DeadTrunk, Stump, Boulder, ShoreTrunk }

    public enum ExhibitType : byte
    {
        Node, Structure, Building, Vehicle, Animal, Guard, Character, Item, Foliage, Wreck
    }
}
