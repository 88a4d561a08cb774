using System;
using System.Collections.Generic;
using System.Text;

namespace GaldaLix.Shared
{
    // Gear can be ground down for its materials. An item with an entry in Parts gives back exactly
    // those components. Any other melee, ranged, armor or hammer item falls back to its visible
    // blueprint at half the price. Everything else can't be recycled at all.
    public static class Recycling
    {
        public const float CycleSeconds = 2f;

        static readonly Dictionary<ItemId, ItemCost[]> Parts = new Dictionary<ItemId, ItemCost[]>
        {
            { ItemId.SteelKnife, new[] { new ItemCost(ItemId.Scrap, 10), new ItemCost(ItemId.MetalFragments, 13) } },
            { ItemId.SteelDagger, new[] { new ItemCost(ItemId.Scrap, 10), new ItemCost(ItemId.MetalFragments, 20) } },
            { ItemId.ForestBow, new[] { new ItemCost(ItemId.Scrap, 5), new ItemCost(ItemId.MetalFragments, 15) } },
            { ItemId.RopeBow, new[] { new ItemCost(ItemId.Scrap, 2), new ItemCost(ItemId.MetalFragments, 15) } },
            { ItemId.Revolver, new[] { new ItemCost(ItemId.Scrap, 8), new ItemCost(ItemId.MetalFragments, 50) } },
            // Cloth gear breaks back down to cloth.
            { ItemId.TornCoat, new[] { new ItemCost(ItemId.Cloth, 12) } },
            { ItemId.BanditMask, new[] { new ItemCost(ItemId.Cloth, 8), new ItemCost(ItemId.Rope, 1) } },
            { ItemId.RaiderCloak, new[] { new ItemCost(ItemId.Cloth, 35) } },
            { ItemId.MetalMask, new[] { new ItemCost(ItemId.Scrap, 15), new ItemCost(ItemId.MetalFragments, 40) } },
            { ItemId.MetalVest, new[] { new ItemCost(ItemId.Scrap, 15), new ItemCost(ItemId.MetalFragments, 60) } },
            { ItemId.Cuirass, new[] { new ItemCost(ItemId.Scrap, 25), new ItemCost(ItemId.MetalFragments, 75) } },
            { ItemId.IronHammer, new[] { new ItemCost(ItemId.Scrap, 20), new ItemCost(ItemId.MetalFragments, 5) } },
        };

        // The components an item grinds down to: its Parts entry as given, or for gear the first
        // visible blueprint's costs halved, where a cost too small to halve is turned into scrap by
        // ComponentScrap instead. Null when there's nothing to grind down; callers must check for it.
        public static ItemCost[] Output(ItemId item)
        {
            if (Parts.TryGetValue(item, out var parts))
                return parts;
            if (Items.Get(item).Use != ItemUse.Melee && Items.Get(item).Use != ItemUse.Ranged
                && Items.Get(item).Use != ItemUse.Armor && Items.Get(item).Use != ItemUse.Hammer)
                return null;
            foreach (var r in Items.Recipes)
            {
                if (r.Hidden || r.Result != item) continue;
                var halved = new List<ItemCost>();
                int scrapFromComponents = 0;
                foreach (var c in r.Costs)
                {
                    int kept = c.Count / 2;
                    if (kept > 0)
                        halved.Add(new ItemCost(c.Item, kept));
                    else if (ComponentScrap(c.Item) > 0)
                        scrapFromComponents += ComponentScrap(c.Item) * c.Count / 2;
                }
                if (scrapFromComponents > 0)
                {
                    int scrapIdx = halved.FindIndex(c => c.Item == ItemId.Scrap);
                    if (scrapIdx >= 0)
                        halved[scrapIdx] = new ItemCost(ItemId.Scrap, halved[scrapIdx].Count + scrapFromComponents);
                    else
                        halved.Add(new ItemCost(ItemId.Scrap, scrapFromComponents));
                }
                return halved.Count > 0 ? halved.ToArray() : null;
            }
            return null;
        }

        // How much scrap one unit of `item` grinds down to: -1 when it has no Parts entry, 0 when
        // its parts hold no scrap.
        public static int ComponentScrap(ItemId item)
        {
            if (!Parts.TryGetValue(item, out var parts))
                return -1;
            foreach (var p in parts)
                if (p.Item == ItemId.Scrap)
                    return p.Count;
            return 0;
        }

        // Printable text for one output list — e.g. "steel 23, scrap 25".
        public static string OutputText(ItemId item)
        {
            var outs = Output(item);
            if (outs == null)
                return "не перерабатывается";
            var sb = new StringBuilder();
            foreach (var o in outs)
            {
                if (sb.Length > 0) sb.Append(", ");
                sb.Append(Items.Get(o.Item).Name.ToLowerInvariant()).Append(' ').Append(o.Count);
            }
            return sb.ToString();
        }

        public static bool HasWork(Inventory inv)
        {
            foreach (var s in inv.Slots)
                if (!s.IsEmpty && Output(s.Item) != null)
                    return true;
            return false;
        }

        public static bool RecycleOne(Inventory inv)
        {
            for (int i = 0; i < inv.Slots.Length; i++)
            {
                var s = inv.Slots[i];
                if (s.IsEmpty)
                    continue;
                var outs = Output(s.Item);
                if (outs == null)
                    continue;
                // Check the outputs fit before touching anything.
                var trial = new Inventory(inv.Slots.Length);
                Array.Copy(inv.Slots, trial.Slots, inv.Slots.Length);
                trial.Slots[i].Count--;
                if (trial.Slots[i].Count <= 0)
                    trial.Slots[i] = default;
                bool ok = true;
                foreach (var o in outs)
                    if (trial.Add(o.Item, o.Count) > 0) { ok = false; break; }
                if (ok)
                {
                    Array.Copy(trial.Slots, inv.Slots, inv.Slots.Length);
                    return true;
                }
            }
            return false;
        }
    }
}
