/*
 * Holds one static loot table for monument guards, built once when the class first loads and
 * shared by every caller.
 */
namespace GaldaLix.Shared
{
    /// <summary>
    /// Loot for a monument guard: always some rifle ammo and scrap, then one to three rolls
    /// from the weighted pool.
    /// </summary>
    public static class MonumentLoot
    {
        /// <summary>
        /// E only shortens the LootEntry constructor, so each entry reads item, minimum count,
        /// maximum count, weight.
        /// </summary>
        static LootEntry E(ItemId item, int min, int max, float w) => new LootEntry(item, min, max, w);

        /// <summary>
        /// Pool weights total 50.2. The Bandage at 9 outweighs the Scope at 0.3 thirty to one.
        /// </summary>
        public static readonly LootTable Guard = new LootTable
        {
            Always = new[]
            {
                E(ItemId.RifleAmmo, 8, 20, 1f), E(ItemId.Scrap, 4, 10, 1f)
            },
            RollsMin = 1, RollsMax = 3,
            Pool = new[]
            {
                E(ItemId.Bandage, 1, 2, 9f), E(ItemId.MedKit, 1, 1, 3f),
                E(ItemId.Ammo, 10, 20, 6f), E(ItemId.Gunpowder, 8, 16, 4f), E(ItemId.Spring, 1, 2, 6f),
                E(ItemId.Pipe, 1, 1, 5f), E(ItemId.Gear, 1, 2, 5f), E(ItemId.Electronics, 1, 1, 3f),
                E(ItemId.SmgFrame, 1, 1, 1.5f), E(ItemId.RifleFrame, 1, 1, 0.8f), E(ItemId.Tarp, 1, 1, 3f),
                E(ItemId.Smg, 1, 1, 0.8f), E(ItemId.AssaultRifle, 1, 1, 0.4f), E(ItemId.MetalHelmet, 1, 1, 0.8f),
                E(ItemId.MilitaryBoots, 1, 1, 0.8f), E(ItemId.TacticalGloves, 1, 1, 0.8f),
                E(ItemId.Scope, 1, 1, 0.3f)
            },
        };
    }
}
