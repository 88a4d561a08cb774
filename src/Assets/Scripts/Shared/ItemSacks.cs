using System;

namespace GaldaLix.Shared
{
    /// <summary>
    /// Мешочки с выпавшими предметами: время жизни, число слотов и раскладка
    /// вокруг точки выпадения.
    /// </summary>
    public static class ItemSacks
    {
        /// <summary>Время жизни мешочка, секунды (10 минут).</summary>
        public const float Lifetime = 600f;

        /// <summary>Число слотов в мешочке.</summary>
        public const int Slots = 6;

        /// <summary>Точка для i-го из n мешочков: одиночный — в 0.95 м по Z,
        /// остальные — по кольцу радиусом 0.95 или 1.1 м (через один),
        /// с поворотом кольца от seed.</summary>
        public static void Spill(float x, float z, int i, int n, int seed,
            out float sx, out float sz)
        {
            if (n <= 1 && i == 0) { sx = x; sz = z + 0.95f; return; }
            float a = (float)i / Math.Max(1, n) * MathF.PI * 2f
                + (seed % 360) * MathF.PI / 180f;
            float r = 0.95f + 0.15f * (i % 2);
            sx = x + MathF.Sin(a) * r;
            sz = z + MathF.Cos(a) * r;
        }
    }
}
