using GaldaLix.Shared;

namespace GaldaLix.Client
{
    /// <summary>
    /// How worn a tool, weapon or piece of clothing is: ItemStack.Worn counts the wear taken,
    /// against a budget set by what kind of item it is.
    /// </summary>
    public static class Durability
    {
        public static int Max(ItemId item)
        {
            ItemDef d = Items.Get(item);
            if (d.Id != item) return 0;
            switch (d.Use)
            {
                case ItemUse.Melee: return d.GatherWood > 0 || d.GatherOre > 0 ? 300 : 250;
                case ItemUse.Ranged: return Weapons.IsFirearm(item) ? 400 : Ranged.Throwable(item) ? 0 : 200;
                case ItemUse.Armor: return 300;
                case ItemUse.Hammer: return 500;
                default: return 0;
            }
        }

        public static bool Has(ItemId item) => Max(item) > 0;

        public static float Fraction(ItemStack st)
        {
            int max = Max(st.Item);
            return max <= 0 ? 1f : UnityEngine.Mathf.Clamp01(1f - (float)st.Worn / max);
        }

        public static string Text(ItemStack st) =>
            "Прочность " + UnityEngine.Mathf.CeilToInt(Fraction(st) * 100f) + "%" + (Fraction(st) <= 0f ? " — сломано" : "");
    }

    /// <summary>What a slot shows on its face besides the icon: the wear bar, the loaded rounds,
    /// the loaded look of a bow, and the mod line of the item card.</summary>
    public static class SlotBadges
    {
        public static bool ShowsBar(ItemId item) => Durability.Has(item);

        // Green while sound, amber past half, red near the end.
        public static void BarColor(float frac, out float r, out float g, out float b)
        {
            if (frac > 0.5f) { r = 0.56f; g = 0.84f; b = 0.42f; }
            else if (frac > 0.2f) { r = 1f; g = 0.71f; b = 0.26f; }
            else { r = 1f; g = 0.4f; b = 0.33f; }
        }

        // Never thinner than the bar is tall, so a nearly spent item still shows a dot.
        public static float BarFill(float frac, float width, float height) =>
            frac <= 0f ? 0f : UnityEngine.Mathf.Max(height, width * UnityEngine.Mathf.Clamp01(frac));

        public static bool ShowsRounds(ItemId item) => Weapons.IsFirearm(item) && Weapons.Get(item).MagSize > 1;

        public static string RoundsText(int rounds) => rounds.ToString();

        public static string SlotsText(ItemStack st)
        {
            if (!Attachments.HasRail(st.Item)) return "";
            return st.Mod != ItemId.None ? "Прицел: " + Items.Get(st.Mod).Name.ToLowerInvariant() : "Планка для прицела свободна";
        }

        // Bows and crossbows have a drawn-and-nocked look; guns read their magazine.
        public static bool ShowsLoadedIcon(ItemId item) => item == ItemId.Bow || item == ItemId.Crossbow;

        public static bool Loaded(ItemId item, int rounds, int arrows) =>
            Weapons.IsFirearm(item) ? rounds > 0 : arrows > 0;
    }
}
