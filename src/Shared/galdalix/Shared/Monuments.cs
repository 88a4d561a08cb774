using System;

namespace GaldaLix.Shared
{
    /// <summary>
    /// Where monuments go and what they are: the server decides once, sends the placement,
    /// and every peer builds the identical layout from it.
    /// </summary>
    public static class Monuments
    {
        public const float Blend = 14f;

        public static MonumentLayout Build(in MonumentPlacement p) =>
            p.Kind == MonumentKind.Showcase ? ShowcaseLayout.Build(in p) : WarehouseLayout.Build(in p);

        /// <summary>Levels the ground under the footprint and 3 m around it to just below the
        /// placement height. Deterministic from the placement alone, so every peer's height
        /// samples agree.</summary>
        public static void Flatten(HeightField f, MonumentLayout m)
        {
            f.Flatten(m.X0 - 3f, m.Z0 - 3f, m.X1 + 3f, m.Z1 + 3f, m.Place.Y - 0.05f, Blend);
        }

        /// <summary>
        /// Where the warehouse goes: ground between 3 and 30 m high, dry across the whole
        /// footprint, with a dry 70 m run south of it for the road. The flattest such spot wins,
        /// nearer the middle breaking ties. Deterministic for a given heightfield.
        /// </summary>
        public static MonumentPlacement FindWarehouseSite(HeightField f)
        {
            float halfX = 52f, halfZ = 44f;
            float best = float.MaxValue; float bx = 0, bz = 0, by = 4f;
            for (float cx = -300f; cx <= 300f; cx += 8f)
                for (float cz = -300f; cz <= 300f; cz += 8f)
                    if (f.Sample(cx, cz) is >= 3f and <= 30f)
                    {
                        // Range across the footprint, corners included.
                        float lo = float.MaxValue, hi = float.MinValue, sum = 0f; int n = 0; bool wet = false;
                        for (float dx = -halfX; dx <= halfX && !wet; dx += 6f)
                            for (float dz = -halfZ; dz <= halfZ; dz += 6f)
                            {
                                float s = f.Sample(cx + dx, cz + dz);
                                if (s < 2f) { wet = true; break; }
                                lo = System.MathF.Min(lo, s); hi = System.MathF.Max(hi, s); sum += s; n++;
                            }
                        if (wet) continue;
                        // The road run from the door must be free for its length.
                        bool road = true;
                        for (float s = halfZ; s <= halfZ + 70f; s += 10f)
                            if (f.Sample(cx, cz - s) < 1.5f) { road = false; break; }
                        if (!road) continue;

                        float span = hi - lo + System.MathF.Sqrt(cx * cx + cz * cz) * 0.004f; // flatter first, then toward the middle
                        if (span < best) { best = span; bx = cx; bz = cz; by = sum / n; }
                    }
            return new MonumentPlacement { Kind = MonumentKind.Warehouse, X = bx, Y = MathF.Round(by * 10) / 10f, Z = bz };
        }
    }
}
