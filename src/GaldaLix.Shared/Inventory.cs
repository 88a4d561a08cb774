namespace GaldaLix.Shared
{
    /// <summary>One slot. No item means Item None or a count of 0.</summary>
    public struct ItemStack
    {
        public ItemId Item;
        public int Count;

        /// <summary>Loaded rounds in a weapon's magazine.</summary>
        public int Ammo;

        /// <summary>Attachment in a weapon's single mod slot, None when bare.</summary>
        public ItemId Mod;

        /// <summary>Wear taken so far.</summary>
        public int Worn;

        public bool IsEmpty => Item == ItemId.None || Count <= 0;
    }
}
