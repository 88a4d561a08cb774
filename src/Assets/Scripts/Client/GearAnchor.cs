/*
 * Names four attachment points for gear, with explicit values 0 to 3.
 */
namespace GaldaLix.Client
{
    public enum GearAnchor
    {
        Head = 0,
        Chest = 1,
        Hips = 2,
        Bone = 3,
    }
}
