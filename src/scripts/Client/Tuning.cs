/*
 * Reload styles, numbered 0 to 5 in declaration order.
 */
namespace GaldaLix.Client
{
    public enum ReloadStyle { Magazine, Belt, Breech, Tube, Rocket, Crossbow }
}
