/*
 * Map glyph kinds; Count comes last, so it equals 10, the number of glyphs.
 */
namespace GaldaLix.Client
{
    public enum MapGlyph
    {
        Arrow, Pin, Grave, Bag, Warehouse, Ruin, Museum, Dot, Monument, Tower,
        Count
    }
}
