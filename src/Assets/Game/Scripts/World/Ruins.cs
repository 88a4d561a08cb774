/*
 * Ruin is one placed ruin layout: its position, rotation byte and radius, a name looked up from
 * Layout, and lists of pieces, loot points and added solids.
 */
using System.Collections.Generic;

namespace GaldaLix.Shared
{
    public sealed class Ruin
    {
        public int Id;
        public byte Layout;
        public string Name => Ruins.LayoutName(Layout);
        public float X, Y, Z;
        public byte Rot;
        public float Radius;

        public readonly List<PropPiece> Pieces = new List<PropPiece>();
        public readonly List<LootPoint> Loot = new List<LootPoint>();
        public readonly List<Solid> Added = new List<Solid>();
    }
}
