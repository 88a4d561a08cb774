using GaldaLix.Shared;

namespace GaldaLix.Client
{
    /// <summary>What the use key does to a kind of structure, as the server answers it: doors open,
    /// stocks open, world loot is searched or broken, the machines run, loose things are picked up.</summary>
    public static class Interactables
    {
        public static InteractKind Of(StructureKind k)
        {
            if (StructureDefs.IsDoor(k)) return InteractKind.Door;
            if (Wrecks.IsDoor(k)) return InteractKind.WreckDoor;
            if (Crafting.IsOven(k)) return InteractKind.Oven;
            if (Crafting.IsWorkbench(k)) return InteractKind.Workbench;
            switch (k)
            {
                case StructureKind.Cupboard: return InteractKind.Cupboard;
                case StructureKind.Recycler: return InteractKind.Recycler;
                case StructureKind.Smelter: return InteractKind.Smelter;
                case StructureKind.Strongbox: case StructureKind.BlueFuelCan: case StructureKind.ItemSack: return InteractKind.Pickup;
                case StructureKind.Box: case StructureKind.LargeBox: case StructureKind.LootBag: case StructureKind.Grave:
                case StructureKind.Turret: return InteractKind.Storage;
            }
            if (Loot.IsBarrel(k)) return InteractKind.Breakable;
            if (Loot.IsCrate(k) || k == StructureKind.SupplyCrate || Wrecks.IsPart(k) || Wrecks.IsBox(k) || k == StructureKind.WreckStash)
                return InteractKind.LootCrate;
            return InteractKind.None;
        }
    }
}
