namespace GaldaLix.Shared;

using System;
using System.Collections.Generic;

/// <summary>
/// Loot spawn points: every ruin's own loot, then scattered clusters — barrels on the
/// shore band and crates with barrels inland — on level ground, outside ponds and
/// ruins, and spaced apart from all earlier points.
/// </summary>
public static class LootSpots
{
    public const int ShoreClusters = 32;
    public const int InlandClusters = 18;

    public static List<LootPoint> Generate(HeightField f)
    {
        var pts = new List<LootPoint>();
        foreach (var r in f.Ruins) pts.AddRange(r.Loot);

        var rng = new Random(f.Seed ^ 0x6C6F6F74);
        float R = 400f;
        int shore = 0, inland = 0;
        for (var guard = 0; guard < 20000 && (shore < ShoreClusters || inland < InlandClusters); guard++)
        {
            float x = (float)(rng.NextDouble() * 2 - 1) * R;
            float z = (float)(rng.NextDouble() * 2 - 1) * R;
            float h = f.Sample(x, z);
            bool isShore = h is > 0.5f and < 2.0f;
            bool isInland = h is > 3f and < 26f;
            if (isShore ? shore >= ShoreClusters : (!isInland || inland >= InlandClusters)) continue;
            if (!isShore && !isInland) continue; // outside both elevation bands
            if (FreshWater.PondAt(f.Ponds, x, z, 1.3f) >= 0) continue; // no barrel in a pond
            if (Ruins.Covers(f.Ruins, x, z, 6)) continue; // nothing inside a ruin
            f.Range(x - 2.5f, z - 2.5f, x + 2.5f, z + 2.5f, out float lo, out float hi);
            if (hi - lo > 1.2f) continue;
            bool crowded = false;
            foreach (var p in pts)
            {
                float dx = p.X - x, dz = p.Z - z;
                if (dx * dx + dz * dz < 35f * 35f) { crowded = true; break; }
            }
            if (crowded) continue;

            if (isShore)
            {
                shore++; // 1–3 barrels, the third a fuel barrel
                int n = 1 + rng.Next(3);
                for (var k = 0; k < n; k++)
                    Add(pts, f, k == 2 ? StructureKind.FuelBarrel : StructureKind.Barrel,
                        x + Jit(rng, k), z + Jit(rng, k + 5), 0);
            }
            else
            {
                inland++;
                Add(pts, f, rng.NextDouble() < 0.25 ? StructureKind.FoodCrate : StructureKind.Crate,
                    x, z, (byte)rng.Next(4));
                int n = 1 + rng.Next(2); // 1–2 barrels beside the crate
                for (var k = 0; k < n; k++)
                    Add(pts, f, StructureKind.Barrel, x + 1.3f + k * 0.8f,
                        z + Jit(rng, k) * 0.6f, 0);
            }
        }
        return pts;
    }

    static float Jit(Random rng, int i) => (i == 0 ? 0f : 0.9f + (float)rng.NextDouble() * 0.6f)
        * (rng.Next(2) == 0 ? -1 : 1);

    static void Add(List<LootPoint> list, HeightField f, StructureKind kind, float x, float z, byte facing)
    {
        f.Range(x - 0.4f, z - 0.4f, x + 0.4f, z + 0.4f, out float lo, out float hi);
        list.Add(new LootPoint { Kind = kind, X = x, Y = lo + (hi - lo) * 0.5f, Z = z, Facing = facing });
    }
}
