/*
 * Builds an item card's text from the shared rule tables. Kind gives one category line, Sources
 * lists ways to obtain the item and Uses lists what it goes into, each as head-and-text lines in a
 * fixed order. The item scans run ids from 1 up to ItemId.Count, so id 0 is never listed. Has,
 * CostText and Names format the pieces, and Names caps long lists.
 */
using System.Collections.Generic;
using GaldaLix.Shared;

namespace GaldaLix.Client
{
    /// <summary>One line of an item card's "where to get" or "what for" section.</summary>
    public struct LoreLine
    {
        public string Head, Text;
        public LoreLine(string head, string text) { Head = head; Text = text; }
    }

    /// <summary>
    /// What an item is, where it comes from and what it goes into. Read from the shared tables
    /// (recipes, building costs, ovens, the recycler, loot tables) so a card never tells another
    /// story than the rules do.
    /// </summary>
    public static class ItemLore
    {
        /// <summary>
        /// With nine names, Names prints the first six followed by "и ещё 3".
        /// </summary>
        const int MaxNames = 6;

        public static string Kind(ItemId id)
        {
            ItemDef d = Items.Get(id);
            // Tested before Use, so an attachment is a weapon module whatever its Use is.
            if (Attachments.IsAttachment(id)) return "Модуль оружия";
            switch (d.Use)
            {
                // A melee item that gathers wood or ore is called a tool; otherwise it is a melee
                // weapon.
                case ItemUse.Melee: return d.GatherWood > 0 || d.GatherOre > 0 ? "Инструмент" : "Холодное оружие";
                case ItemUse.Ranged: return Weapons.IsFirearm(id) ? "Огнестрельное оружие" : "Метательное оружие";
                case ItemUse.Food: return "Еда";
                case ItemUse.Drink: return "Питьё";
                case ItemUse.Heal: return "Лечение";
                case ItemUse.Explosive: return "Взрывчатка";
                case ItemUse.Armor: return "Одежда · " + Items.SlotName(d.Slot).ToLowerInvariant();
                case ItemUse.Hammer: return "Инструмент строителя";
            }
            // Reached only when Use matched no case above: an item that some other item names as
            // its Ammo is ammunition.
            for (int i = 1; i < (int)ItemId.Count; i++)
                if (Items.Get((ItemId)i).Ammo == id && (ItemId)i != id) return "Боеприпасы";
            // Only when nothing else matched does the Component flag choose between component and
            // resource.
            return d.Component ? "Компонент" : "Ресурс";
        }

        public static List<LoreLine> Sources(ItemId id)
        {
            var lines = new List<LoreLine>();
            // Hidden recipes are skipped; every visible recipe adds its own line, so two recipes
            // for one result give two lines.
            foreach (Recipe r in Items.Recipes)
                if (!r.Hidden && r.Result == id)
                    lines.Add(new LoreLine(r.Tier > 0 ? "Крафт у верстака " + r.Tier : "Крафт", CostText(r.Costs)));
            switch (id)
            {
                case ItemId.Wood: lines.Add(new LoreLine("Деревья", "рубить топором, камнем — медленнее")); break;
                case ItemId.Stone: case ItemId.MetalOre: case ItemId.SulfurOre:
                    lines.Add(new LoreLine("Камни и жилы", "добывать киркой или камнем")); break;
                case ItemId.Cloth: lines.Add(new LoreLine("Кусты", "собирать руками")); break;
                case ItemId.RawMeat: case ItemId.Bone: case ItemId.Hide: case ItemId.AnimalFat:
                    lines.Add(new LoreLine("Охота", "разделать тушу животного")); break;
            }
            var from = new List<string>();
            for (int i = 1; i < (int)ItemId.Count; i++)
                if (Smelting.Output(StructureKind.Furnace, (ItemId)i) == id) from.Add(Items.Get((ItemId)i).Name);
            if (from.Count > 0) lines.Add(new LoreLine("Печь", "из: " + Names(from)));
            from.Clear();
            for (int i = 1; i < (int)ItemId.Count; i++)
            {
                ItemCost[] parts = Recycling.Output((ItemId)i);
                // An item is listed only when the definition Get returns carries that same id.
                if (parts != null && Has(parts, id) && Items.Get((ItemId)i).Id == (ItemId)i) from.Add(Items.Get((ItemId)i).Name);
            }
            if (from.Count > 0) lines.Add(new LoreLine("Переработчик", "из: " + Names(from)));
            // The loot tables are checked in this order, which is the order their lines appear on
            // the card.
            Loot(lines, id, Airdrops.Table, "Груз с самолёта");
            Loot(lines, id, Airdrops.Guns, "Оружейный груз с самолёта");
            Loot(lines, id, MonumentLoot.Guard, "Ящики у охраны руин");
            Loot(lines, id, Wrecks.TrunkTable, "Брошенные машины");
            Loot(lines, id, SmelterRules.StrongboxTable, "Запертый ящик из плавильни");
            return lines;
        }

        public static List<LoreLine> Uses(ItemId id)
        {
            var lines = new List<LoreLine>();
            var names = new List<string>();
            foreach (Recipe r in Items.Recipes)
                if (!r.Hidden && Has(r.Costs, id) && !names.Contains(Items.Get(r.Result).Name)) names.Add(Items.Get(r.Result).Name);
            if (names.Count > 0) lines.Add(new LoreLine("Крафт", Names(names)));
            names.Clear();
            foreach (StructureKind k in BuildMenu.All)
                if (Has(StructureDefs.Cost(k), id)) names.Add(StructureDefs.Name(k));
            if (names.Count > 0) lines.Add(new LoreLine("Постройки", Names(names)));
            names.Clear();
            for (int i = 1; i < (int)ItemId.Count; i++)
                if (Items.Get((ItemId)i).Ammo == id && (ItemId)i != id && Items.Get((ItemId)i).Id == (ItemId)i) names.Add(Items.Get((ItemId)i).Name);
            if (names.Count > 0) lines.Add(new LoreLine("Заряжается в", Names(names)));
            // Only the furnace is asked what this item becomes.
            ItemId cooked = Smelting.Output(StructureKind.Furnace, id);
            if (cooked != ItemId.None) lines.Add(new LoreLine("Печь", "→ " + Items.Get(cooked).Name));
            ItemCost[] parts = Recycling.Output(id);
            // Null and empty recycler outputs both add no line.
            if (parts != null && parts.Length > 0) lines.Add(new LoreLine("Переработчик", "→ " + CostText(parts)));
            if (id == VehicleFuel.Fuel) lines.Add(new LoreLine("Топливо", "бак грузовика"));
            if (Attachments.IsAttachment(id)) lines.Add(new LoreLine("Ставится на", Attachments.FitsText(id)));
            return lines;
        }

        static void Loot(List<LoreLine> lines, ItemId id, LootTable table, string where)
        {
            if (table == null) return;
            // A match in Always wins over Pool, and each table adds at most one line.
            foreach (LootEntry e in table.Always) if (e.Item == id) { lines.Add(new LoreLine(where, "всегда")); return; }
            foreach (LootEntry e in table.Pool) if (e.Item == id) { lines.Add(new LoreLine(where, "иногда")); return; }
        }

        static bool Has(ItemCost[] costs, ItemId id)
        {
            // A null cost array counts as containing nothing.
            if (costs == null) return false;
            foreach (ItemCost c in costs) if (c.Item == id) return true;
            return false;
        }

        static string CostText(ItemCost[] costs)
        {
            var parts = new List<string>();
            if (costs != null) foreach (ItemCost c in costs) parts.Add(Items.Get(c.Item).Name.ToLowerInvariant() + " ×" + c.Count);
            // Null or empty costs read "без затрат"; otherwise each cost becomes the item's
            // lowercased name, " ×" and its count, joined by commas.
            return parts.Count > 0 ? string.Join(", ", parts) : "без затрат";
        }

        static string Names(List<string> names) =>
            names.Count <= MaxNames ? string.Join(", ", names)
            : string.Join(", ", names.GetRange(0, MaxNames)) + " и ещё " + (names.Count - MaxNames);
    }
}
