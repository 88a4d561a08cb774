namespace GaldaLix.Shared
{
    public static class Melee
    {
        public static SwingStyle StyleOf(ItemId item)
        {
            switch (item)
            {
                case ItemId.Rock: return SwingStyle.Bash;
                case ItemId.Hatchet: case ItemId.MetalHatchet: case ItemId.StoneHatchet: case ItemId.HeavyAxe: return SwingStyle.Chop;
                case ItemId.Chainsaw: return SwingStyle.Saw;
                case ItemId.Pickaxe: case ItemId.MetalPickaxe: case ItemId.StoneCrusher: return SwingStyle.Pick;
                case ItemId.Hammer: return SwingStyle.Tap;
                case ItemId.Machete: return SwingStyle.Slash;
                case ItemId.Katana: case ItemId.Sword: return SwingStyle.Heavy;
                case ItemId.Spear: case ItemId.IronSpear: return SwingStyle.Thrust;
                case ItemId.Club: case ItemId.BoneClub: return SwingStyle.Overhead;
                case ItemId.BoneKnife: return SwingStyle.Stab;
                default: return SwingStyle.Punch;
            }
        }

        /// <summary>The wind-up before a swing lands: a heavier tool takes longer to bring back.</summary>
        public static float Windup(ItemId item)
        {
            switch (item)
            {
                case ItemId.Rock: return 0.24f;
                case ItemId.Hatchet: case ItemId.MetalHatchet: return 0.24f;
                case ItemId.StoneHatchet: return 0.28f;
                case ItemId.Pickaxe: case ItemId.MetalPickaxe: return 0.30f;
                case ItemId.HeavyAxe: return 0.36f;
                case ItemId.Chainsaw: return 0.06f;        // a beat to start the engine, not a wind-up
                case ItemId.StoneCrusher: return 0.42f;
                case ItemId.Hammer: return 0.16f;
                case ItemId.Machete: return 0.16f;        // light
                case ItemId.Katana: return 0.28f;
                case ItemId.Sword: return 0.36f;
                case ItemId.Spear: return 0.24f;
                case ItemId.IronSpear: return 0.27f;
                case ItemId.Club: return 0.34f;
                case ItemId.BoneClub: return 0.32f;
                case ItemId.BoneKnife: return 0.10f;
                default: return 0.15f;               // fists
            }
        }

        /// <summary>Whether the held thing swings to strike: melee weapons and the hammer.</summary>
        public static bool Strikes(ItemUse use) => use == ItemUse.Melee || use == ItemUse.Hammer;

        /// <summary>A chainsaw cuts while it is held rather than by single swings.</summary>
        public static bool Continuous(ItemId item) => item == ItemId.Chainsaw;

        /// <summary>The fuel a tool burns, or None.</summary>
        public static ItemId FuelOf(ItemId item) => item == ItemId.Chainsaw ? ItemId.LowGradeFuel : ItemId.None;

        /// <summary>One item of fuel is this many ticks of cutting.</summary>
        public const int FuelTicks = 6;
    }
}
