namespace GaldaLix.Shared;

/// <summary>What sits in front of the player — the crafting bench and the structures
/// that hold a stock. Any bench in the build table counts.
/// </summary>
public static class Crafting
{
    /// <summary>How far a crafting bench reaches.</summary>
    public const float WorkbenchRange = 3.5f;

    /// <summary>A large wooden box's slot count.</summary>
    public const int LargeBoxSlots = 36;

    /// <summary>Whether a structure is one of the crafting benches.</summary>
    public static bool IsWorkbench(StructureKind k) =>
        k is StructureKind.Workbench1 or StructureKind.Workbench2 or StructureKind.Workbench3;

    /// <summary>The benching tier a structure is worth — zero if it is not one.</summary>
    public static int WorkbenchTier(StructureKind k) => IsWorkbench(k) ? 1 : 0;

    /// <summary>Whether a crafting bench stands within <see cref="WorkbenchRange"/> of
    /// the position.</summary>
    public static bool NearWorkbench(StructureTable table, float x, float y, float z)
    {
        foreach (var s in table.All.Values)
        {
            if (!IsWorkbench(s.Kind))
            {
                continue;
            }
            float dx = s.X - x;
            float dy = s.Y - y;
            float dz = s.Z - z;
            if (dx * dx + dy * dy + dz * dz <= WorkbenchRange * WorkbenchRange)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>The benching tier at a position — one when a bench is in reach, zero
    /// otherwise.</summary>
    public static int TierAt(StructureTable table, float x, float y, float z) =>
        NearWorkbench(table, x, y, z) ? 1 : 0;

    /// <summary>What one player may make right now. A recipe without a tier can be made
    /// anywhere; a bench recipe needs the bench and its blueprint.</summary>
    public static bool CanCraftHere(Recipe r, Blueprints known, bool atBench) =>
        r.Tier <= 0 || (atBench && known != null && known.Knows(r));

    /// <summary>Whether a structure is a furnace or a campfire.</summary>
    public static bool IsOven(StructureKind k) => k is StructureKind.Furnace or StructureKind.Campfire;

    /// <summary>Whether a structure is one that holds a stock — a box, a drop bag, or a
    /// fire.</summary>
    public static bool IsContainer(StructureKind k) =>
        k is StructureKind.Box or StructureKind.LargeBox
            || Loot.IsDropBag(k) || IsOven(k);

    /// <summary>How many slots a structure's stock has.</summary>
    public static int ContainerSlots(StructureKind k) => k switch
    {
        StructureKind.Box => 18,
        StructureKind.Cupboard => 12,
        StructureKind.LargeBox => LargeBoxSlots,
        StructureKind.Furnace or StructureKind.Campfire => Smelting.Slots,
        StructureKind.Turret => 6,
        _ => 0,
    };
}
