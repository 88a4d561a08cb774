using System;
using System.Collections.Generic;

namespace GaldaLix.Shared
{
    // Data for one item kind.
    public sealed class ItemDef
    {
        public ItemId Id;
        public string Name;
        public string Desc = "";
        public ItemUse Use;
        public int Stack = 1;
        public float PlayerDamage;
        public float StructureDamage;
        public float Cooldown = 0.6f;
        public float Range = 2.5f;
        public int GatherWood;
        public int GatherOre;
        public float Restore;
        public ItemId Ammo; // ammo type used when firing
        public ArmorSlot Slot; // armor slot for wearables
        public float Protection; // for armor: share of damage absorbed
        public bool CoversFace;
        public float Water;
        public bool Component;
    }

    // One crafting requirement.
    public struct ItemCost
    {
        public ItemId Item;
        public int Count;

        public ItemCost(ItemId item, int count)
        {
            Item = item;
            Count = count;
        }
    }

    // A recipe: spend Costs, wait Seconds, get ResultCount of Result.
    public sealed class Recipe
    {
        public int Id;
        public ItemId Result;
        public int ResultCount = 1;
        public float Seconds;
        public ItemCost[] Costs;
        public int Tier;
        public CraftCategory Category;
        public bool Hidden;
    }
}
