using GaldaLix.Shared;

namespace GaldaLix.Client
{
    // Switch for the real weapon models; when off, weapons keep the procedural drawing.
    public static class RealWeapons
    {
        public static bool Enabled
        {
            get { return WeaponAnchors.UseReal; }
            set { WeaponAnchors.UseReal = value; }
        }

        // True when the switch is on and the item has a real model.
        public static bool Has(ItemId id)
        {
            return Enabled && WeaponAnchors.GetReal(id) != null;
        }
    }
}
