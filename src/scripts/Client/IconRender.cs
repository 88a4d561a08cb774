/*
 * Icon materials; Count comes last, so it equals 15, the number of materials.
 */
namespace GaldaLix.Client
{
    public enum IconMat
    {
        Matte, Satin, Gloss, Metal, Chrome, Glow,
        Bark, Planks, Stone, Cloth, Canvas, Iron, Leaf, OreVein, SulfurVein,
        Count
    }
}
