/*
 * Lists nine ways of holding something, from unarmed to item, numbered 0 to 8.
 */
namespace GaldaLix.Client
{
    public enum HoldClass
    {
        Unarmed = 0,
        LongGun = 1,
        Handgun = 2,
        Bow = 3,
        Spear = 4,
        TwoHandTool = 5,
        OneHand = 6,
        Throwable = 7,
        Item = 8,
    }
}
