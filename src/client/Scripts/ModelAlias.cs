using GaldaLix.Shared;

namespace GaldaLix.Client;

/// <summary>
/// Model fallback for items without a model of their own: maps an item to
/// the closest item whose model can stand in for it. Items without an alias
/// map to themselves.
/// </summary>
public static class ModelAlias
{
    public static ItemId Fallback(ItemId id) => id switch
    {
        ItemId.MetalHatchet => ItemId.Hatchet,
        ItemId.HeavyAxe     => ItemId.Hatchet,     // a heavy axe is an axe
        ItemId.MetalPickaxe => ItemId.Pickaxe,
        ItemId.StoneCrusher => ItemId.Pickaxe,
        ItemId.DrumSmg      => ItemId.Smg,
        ItemId.PipeShotgun  => ItemId.HeavyPistol,
        ItemId.Chainsaw     => ItemId.HeavyAxe,
        _                   => id,
    };
}
