namespace GaldaLix.Shared;

using System;

/// <summary>
/// What an item makes back when salvaged by hand. Its scrap content is the recycler's
/// component value, or for crafted items the sum over their recipe's costs; by hand,
/// components give half of it and other items a quarter.
/// </summary>
public static class Salvage
{
    public const int ComponentDivisor = 2;
    public const int GearDivisor = 4;
    public static int ScrapContent(ItemId item) => Content(item, 0);

    static int Content(ItemId item, int depth)
    {
        if (item == ItemId.Scrap) return 1;
        int Components = Recycling.ComponentScrap(item);
        if (Components >= 0) return Components;
        if (depth > 4) return 0;
        foreach (var r in Items.Recipes)
            if (!r.Hidden && r.Result == item)
            {
                int t = 0;
                foreach (var c in r.Costs) t += Content(c.Item, depth + 1) * c.Count;
                return t / Math.Max(1, r.ResultCount);
            }
        return 0; // no recipe and no value: junk stays junk
    }

    public static int HandScrap(ItemId item)
    {
        if (item == ItemId.Scrap || !Items.IsValid(item)) return 0;
        int full = ScrapContent(item);
        return Recycling.ComponentScrap(item) < 0 ? full / GearDivisor : full / ComponentDivisor;
    }
    public static bool CanSalvage(ItemId item) => HandScrap(item) > 0;
}
