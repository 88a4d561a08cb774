namespace GaldaLix.Shared;

/// <summary>Whether a carried item is something the player brings out.
/// </summary>
public static class HeldItems
{
    /// <summary>Item ids from this one on are not in the item table.</summary>
    private const int ItemKinds = 102;

    /// <summary>The items a player can hold, decided by what the item is used for.</summary>
    public static bool Holdable(ItemId id)
    {
        if (id == ItemId.None || (int)id >= ItemKinds)
        {
            return false;
        }
        ItemUse use = Items.Get(id).Use;
        return (use >= ItemUse.Melee && use <= ItemUse.Explosive)
            || use == ItemUse.Heal || use == ItemUse.Food || use == ItemUse.Hammer || use == ItemUse.Drink;
    }

    /// <summary>The item to show in hand for a stored selection — nothing when what
    /// is there cannot be held.</summary>
    public static ItemId Shown(ItemId id) => Holdable(id) ? id : ItemId.None;
}

/// <summary>One sound for a draw to play: its group, volume, delay and pitch.</summary>
public struct DrawCue
{
    public string Group;
    public float Volume;
    public float Delay;
    public float Pitch;

    public override string ToString() => $"{Group}@{Delay:0.00}s";
}
