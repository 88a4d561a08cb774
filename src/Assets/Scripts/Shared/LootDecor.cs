using System.Collections.Generic;

namespace GaldaLix.Shared
{
    /// <summary>
    /// Декоративная россыпь у точек лута: поддон под бочками и ящиками и,
    /// иногда, одна декорация рядом (бочка, ящики, покрышки или листы железа).
    /// </summary>
    public static class LootDecor
    {
        public const float PalletHeight = 0.14f;

        public const float PropChance = 0.65f; // доля точек с декорацией рядом
        public const float PropMinDistance = 1.5f;
        public const float PropMaxDistance = 2.4f;

        public static bool OnPallet(StructureKind k) =>
            Loot.IsBarrel(k) || Loot.IsCrate(k);

        /// <summary>Декорации у точки лута. Детерминированно от позиции и соли:
        /// у всех клиентов одна и та же россыпь.</summary>
        public static List<Piece> Around(in LootPoint pt, int salt)
        {
            var list = new List<Piece>(2);
            if (OnPallet(pt.Kind))
                list.Add(new Piece
                {
                    Kind = StructureKind.Pallet, X = pt.X, Z = pt.Z, Facing = pt.Facing
                });

            if (Hash01(in pt, salt, 1) < PropChance)
            {
                float a = Hash01(in pt, salt, 2) * System.MathF.PI * 2f;
                float r = PropMinDistance + Hash01(in pt, salt, 3) * (PropMaxDistance - PropMinDistance);
                float h = Hash01(in pt, salt, 4);
                StructureKind prop = h < 0.4f ? StructureKind.ScrapDrum : h < PropChance ? StructureKind.CrateStack : h < 0.85f ? StructureKind.TireStack : StructureKind.ScrapSheets;
                list.Add(new Piece
                {
                    Kind = prop, X = pt.X + System.MathF.Sin(a) * r,
                    Z = pt.Z + System.MathF.Cos(a) * r, Facing = (byte)(Hash01(in pt, salt, 5) * 4f)
                });
            }
            return list;
        }

        private static float Hash01(in LootPoint pt, int salt, int n)
        {
            // Позиция округляется до дециметра.
            int h = ((int)System.MathF.Round(pt.X * 10f) * unchecked((int)2654435761))
                  ^ ((int)System.MathF.Round(pt.Z * 10f) * unchecked((int)2246822519))
                  ^ (salt * unchecked((int)3266489917)) ^ (n * 668265263);
            h = (h ^ (int)((uint)h >> 15)) * unchecked((int)0x2C1B3C6D); h = (h ^ (int)((uint)h >> 12)) * unchecked((int)0x297A2D39);
            return ((h ^ (int)((uint)h >> 15)) & 0xFFFFFF) / 16777216f;
        }

        public struct Piece
        {
            public StructureKind Kind;
            public float X, Z;
            public byte Facing;
        }
    }
}
