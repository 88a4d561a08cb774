using System;

namespace GaldaLix.Shared
{
    /// <summary>
    /// The map's coordinate grid: columns A.. west→east by <see cref="Cell"/> metres, rows 1..
    /// north→south, each naming a 100 m square.
    ///
    /// Client and server both use it, so a label always names the same square on the ground.
    /// </summary>
    public static class MapGrid
    {
        public const float Cell = 100f;

        public static int Cells => (int)Math.Round(800f / Cell);

        public static int Column(float x) => Math.Max(0, Math.Min(Cells - 1, (int)Math.Floor((x + 400f) / Cell)));
        public static int Row(float z) => Math.Max(0, Math.Min(Cells - 1, (int)Math.Floor((400f - z) / Cell)));

        // Letters past one lap on: a grid bigger than 26 must not start renaming squares.

        public static string ColumnName(int c) => c < 26 ? ((char)('A' + c)).ToString() : "A" + (char)('A' + c - 26);
        public static string RowName(int r) => (r + 1).ToString();
        public static string Label(int column, int row) => ColumnName(column) + RowName(row);
        public static string Label(float x, float z) => Label(Column(x), Row(z));
    }
}
