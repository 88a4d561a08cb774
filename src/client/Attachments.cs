using GaldaLix.Shared;

namespace GaldaLix.Client
{
    /// <summary>
    /// Weapon attachments: which optic fits which gun (the items' own descriptions name them),
    /// where it sits, the sight line it gives and how far it zooms. A gun has one mod slot
    /// (ItemStack.Mod), the sight rail.
    /// </summary>
    public static class Attachments
    {
        /// <summary>A point on the gun, in its own frame (metres, +forward, +up).</summary>
        public struct Mount { public float X, Y, Z; }

        // How high the optic's eye line sits over the rail, and how much nearer the eye it wants.
        const float HoloHeight = 0.035f, ScopeHeight = 0.05f, ScopeRelief = 0.1f;
        // The scope is a four-power optic; the holo sight barely narrows the view.
        const float ScopeZoom = 4f, HoloZoom = 1.15f;

        public static bool IsAttachment(ItemId item) => item == ItemId.HoloSight || item == ItemId.Scope;

        public static bool Fits(ItemId gun, ItemId mod)
        {
            switch (mod)
            {
                case ItemId.HoloSight:
                    return gun == ItemId.Smg || gun == ItemId.AssaultRifle || gun == ItemId.MachineGun
                        || gun == ItemId.Rifle || gun == ItemId.Crossbow;
                case ItemId.Scope:
                    return gun == ItemId.AssaultRifle || gun == ItemId.Rifle || gun == ItemId.Crossbow;
                default: return false;
            }
        }

        /// <summary>Whether anything at all fits the gun, i.e. it has a rail.</summary>
        public static bool HasRail(ItemId gun) => Fits(gun, ItemId.HoloSight) || Fits(gun, ItemId.Scope);

        public static string FitsText(ItemId mod)
        {
            var names = new System.Collections.Generic.List<string>();
            for (int i = 1; i < (int)ItemId.Count; i++)
                if (Fits((ItemId)i, mod)) names.Add(Items.Get((ItemId)i).Name.ToLowerInvariant());
            return string.Join(", ", names);
        }

        /// <summary>The rail: over the rear sight of the gun's own sight line.</summary>
        public static Mount MountOf(ItemId gun)
        {
            SightLine s = GunSights.Get(gun);
            return new Mount { X = s.X, Y = s.RearY, Z = s.RearZ };
        }

        /// <summary>The sight line through a fitted optic: raised over the rail, the eye brought in for a scope.</summary>
        public static SightLine Line(ItemId gun, ItemId mod)
        {
            SightLine s = GunSights.Get(gun);
            float up = mod == ItemId.Scope ? ScopeHeight : HoloHeight;
            float relief = mod == ItemId.Scope ? s.EyeRelief - ScopeRelief : s.EyeRelief;
            return new SightLine(s.X, s.RearY + up, s.RearZ, s.FrontY + up, s.FrontZ, relief);
        }

        public static float AdsFov(ItemId gun, ItemId mod, float fov) =>
            !Fits(gun, mod) ? fov : fov / (mod == ItemId.Scope ? ScopeZoom : HoloZoom);
    }

    /// <summary>The attachment pips a slot shows: one per rail, filled while a mod sits on it.</summary>
    public static class AttachSlots
    {
        public static int Count(ItemId gun) => Attachments.HasRail(gun) ? 1 : 0;

        public static bool Filled(ItemStack stack, int slot) => slot == 0 && stack.Mod != ItemId.None;
    }
}
