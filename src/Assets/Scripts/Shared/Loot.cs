using System;
using System.Collections.Generic;

namespace GaldaLix.Shared
{
    // What the world lays down by itself, as against what players build: loot points and the
    // props around them, wrecks, monument machines and airdrops; and the bags that deaths and
    // drops leave behind.
    public static class Loot
    {
        // Left by a death or a drop, and opened where it lies.
        public static bool IsDropBag(StructureKind k) =>
            k == StructureKind.LootBag || k == StructureKind.ItemSack || k == StructureKind.Grave;

        public static bool IsBarrel(StructureKind k) => k == StructureKind.Barrel || k == StructureKind.FuelBarrel;

        public static bool IsCrate(StructureKind k) =>
            k == StructureKind.Crate || k == StructureKind.MilitaryCrate || k == StructureKind.FoodCrate;

        // Props around loot points: nothing to take, nothing to break.
        public static bool IsDecor(StructureKind k) => k >= StructureKind.Pallet && k <= StructureKind.ScrapSheets;

        // Stands on the ground by itself, so it never joins a building's stability.
        public static bool IsWorldLoot(StructureKind k) =>
            IsBarrel(k) || IsCrate(k) || IsDecor(k) || k == StructureKind.Recycler || Wrecks.IsWreck(k)
            || SmelterRules.IsSmelterThing(k) || k == StructureKind.SupplyCrate;

        // Width (x), depth (z) and height of a piece, standing on its origin.
        public static void Size(StructureKind k, out float w, out float d, out float h)
        {
            switch (k)
            {
                case StructureKind.Barrel:
                case StructureKind.FuelBarrel:
                case StructureKind.ScrapDrum: w = d = 0.6f; h = 0.88f; break;
                case StructureKind.Crate: w = 0.9f; d = 0.6f; h = 0.6f; break;
                case StructureKind.MilitaryCrate: w = 1.2f; d = 0.55f; h = 0.5f; break;
                case StructureKind.FoodCrate: w = 0.8f; d = 0.55f; h = 0.5f; break;
                // Two crates side by side and a third on top.
                case StructureKind.CrateStack: w = 1.3f; d = 0.6f; h = 1f; break;
                // Wide enough to take any barrel or crate that stands on it.
                case StructureKind.Pallet: w = 1.2f; d = 1f; h = LootDecor.PalletHeight; break;
                case StructureKind.TireStack: w = d = ModelBounds.TireStackDiameter; h = ModelBounds.TireStackHeight; break;
                case StructureKind.ScrapSheets: w = 1.6f; d = 1f; h = 0.12f; break;
                case StructureKind.Recycler:
                    w = ModelBounds.RecyclerWidth; d = ModelBounds.RecyclerDepth; h = ModelBounds.RecyclerHeight; break;
                case StructureKind.Smelter:
                    w = ModelBounds.SmelterWidth; d = ModelBounds.SmelterDepth; h = ModelBounds.SmelterHeight; break;
                case StructureKind.Strongbox:
                    w = ModelBounds.StrongboxWidth; d = ModelBounds.StrongboxDepth; h = ModelBounds.StrongboxHeight; break;
                case StructureKind.BlueFuelCan:
                    w = ModelBounds.FuelCanWidth; d = ModelBounds.FuelCanDepth; h = ModelBounds.FuelCanHeight; break;
                case StructureKind.SupplyCrate:
                    w = Airdrops.CrateWidth; d = Airdrops.CrateDepth; h = Airdrops.CrateHeight; break;
                default:
                    if (Wrecks.IsWreck(k))
                    {
                        w = Wrecks.HalfWidth * 2f; d = Wrecks.HalfLength * 2f; h = Wrecks.RoofTop;
                    }
                    else
                    {
                        w = d = h = 0.8f;
                    }
                    break;
            }
        }
    }

    // One line of a loot table: an item, how many (Min..Max) and its weight in the pool.
    public readonly struct LootEntry
    {
        public readonly ItemId Item;
        public readonly int Min, Max;
        public readonly float Weight;

        public LootEntry(ItemId item, int min, int max, float weight)
        {
            Item = item;
            Min = min;
            Max = max;
            Weight = weight;
        }
    }

    // A container's contents: every Always entry, then RollsMin..RollsMax draws from Pool by weight.
    public sealed class LootTable
    {
        public LootEntry[] Always = Array.Empty<LootEntry>();
        public LootEntry[] Pool = Array.Empty<LootEntry>();
        public int RollsMin, RollsMax;

        // A flask found here holds 0..FlaskWaterMax sips.
        public int FlaskWaterMax;

        public List<ItemStack> Roll(Random rng)
        {
            var loot = new List<ItemStack>();
            foreach (var e in Always) loot.Add(StackOf(e, rng));
            // A drawn entry leaves the pool, so one container never holds the same find twice.
            var taken = new bool[Pool.Length];
            int rolls = rng.Next(RollsMin, Math.Max(RollsMin, RollsMax) + 1);
            for (int r = 0; r < rolls; r++)
            {
                float total = 0f;
                for (int i = 0; i < Pool.Length; i++)
                    if (!taken[i]) total += Pool[i].Weight;
                if (total <= 0f) break;
                float pick = (float)rng.NextDouble() * total;
                int at = -1;
                for (int i = 0; i < Pool.Length; i++)
                {
                    if (taken[i]) continue;
                    at = i;
                    pick -= Pool[i].Weight;
                    if (pick < 0f) break;
                }
                taken[at] = true;
                loot.Add(StackOf(Pool[at], rng));
            }
            return loot;
        }

        ItemStack StackOf(in LootEntry e, Random rng)
        {
            var s = new ItemStack { Item = e.Item, Count = rng.Next(e.Min, Math.Max(e.Min, e.Max) + 1) };
            if (e.Item == ItemId.WaterBottle)
                s.Ammo = Math.Min(rng.Next(FlaskWaterMax + 1), Items.ChargeCapacity(e.Item));
            return s;
        }
    }
}
