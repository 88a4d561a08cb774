/*
 * Lists fifteen gear surface kinds numbered 0 to 14; the explicit values keep each number fixed if
 * members are reordered.
 */
namespace GaldaLix.Client
{
    public enum GearSurface
    {
        Planks = 0,
        Bark = 1,
        Rust = 2,
        Steel = 3,
        Leather = 4,
        Burlap = 5,
        Bone = 6,
        Hide = 7,
        Cloth = 8,
        Suit = 9,
        Carrier = 10,
        HelmetShell = 11,
        MaskRubber = 12,
        Visor = 13,
        Filter = 14,
    }
}
