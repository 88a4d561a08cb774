/*
 * Lists six primitive gear shapes, with explicit values 0 through 5.
 */
namespace GaldaLix.Client
{
    public enum GearShape
    {
        Dome = 0,
        Box = 1,
        Ring = 2,
        Rivets = 3,
        Sphere = 4,
        Cylinder = 5,
    }
}
