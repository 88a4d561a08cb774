/*
 * Gun sound classes, shot layers and views, plus action bits that combine with OR, e.g.
 * Aiming|Throw is 0x05.
 */
namespace GaldaLix.Shared
{
    public enum MuzzleClass : byte { None, Pistol, Rifle, Shotgun, Homemade, Rocket, Bow }

    public enum ShotLayer : byte { Report, Far, Mech, Bolt, Casing }

    public enum ShotView : byte { FirstPerson, OwnThird, Remote }

    public static class ActionFlags
    {
        public const byte Aiming = 0x01, DrawStart = 0x02, Throw = 0x04;
    }
}
