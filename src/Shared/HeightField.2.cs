/*
 * Places ponds from a seed on an uncarved height function, reshapes terrain into bowls around
 * them, and answers water queries. Place fixes each pond's centre, radius, rim and level. Carve
 * lowers one height sample at a time against that same list. PondAt, RayHit and FeetInFresh read
 * ponds from a HeightField's Ponds and ground from its Sample. A pond therefore counts as water
 * only where that field's ground lies below the pond level.
 */
using System;
using System.Collections.Generic;

namespace GaldaLix.Shared
{
    // Fresh water. A pond is a bowl carved into the terrain, with its banks
    // eased down toward the rim; its water is a plain level a little short of
    // that rim. Ponds are placed from the world seed on ground that is flat
    // enough to hold them.
    public static class FreshWater
    {
        public const int MaxPonds = 6;
        public const float BowlDepth = 2.4f;
        public const float Freeboard = 0.25f; // a basin fills to this short of its rim
        public const float BankWidth = 0.6f;

        /// <summary>
        /// Makes up to 900 seeded attempts inside 70% of a 400-unit half-extent and stops at
        /// MaxPonds, so the same seed and raw function give the same list. A site is rejected if
        /// its centre height is outside 5 to 28, or if it is too near an accepted pond. It is also
        /// rejected if heights sampled on 20 rays at 0.5, 1 and 1.6 radii span more than 3.2.
        /// </summary>
        public static List<Pond> Place(int seed, Func<float, float, float> raw)
        {
            Random rng = new Random(seed * 31 + 7);
            List<Pond> ponds = new List<Pond>();
            float half = 400f;
            for (int attempt = 0; attempt < 900 && ponds.Count < MaxPonds; attempt++)
            {
                float cx = (float)(rng.NextDouble() * 2.0 - 1.0) * half * 0.7f;
                float cz = (float)(rng.NextDouble() * 2.0 - 1.0) * half * 0.7f;
                float radius = 9f + (float)rng.NextDouble() * 7f;
                float centre = raw(cx, cz);
                if (centre < 5f || centre > 28f) continue;

                bool clear = true;
                foreach (Pond other in ponds)
                {
                    float ox = other.X - cx;
                    float oz = other.Z - cz;
                    // 12100 is 110 squared, so centres must be at least 110 units apart, compared
                    // without a square root.
                    if (ox * ox + oz * oz < 12100f)
                    {
                        clear = false;
                        break;
                    }
                }
                if (!clear) continue;

                float rim = float.MaxValue;
                float lowest = centre;
                float highest = centre;
                for (int i = 0; i < 20; i++)
                {
                    float angle = i * MathF.PI * 2f / 20f;
                    float sx = MathF.Sin(angle);
                    float sz = MathF.Cos(angle);
                    float edge = raw(cx + sx * radius, cz + sz * radius);
                    float outer = raw(cx + sx * radius * 1.6f, cz + sz * radius * 1.6f);
                    float inner = raw(cx + sx * radius * 0.5f, cz + sz * radius * 0.5f);
                    rim = MathF.Min(rim, edge);
                    lowest = MathF.Min(lowest, MathF.Min(edge, MathF.Min(outer, inner)));
                    highest = MathF.Max(highest, MathF.Max(edge, MathF.Max(outer, inner)));
                }
                if (highest - lowest > 3.2f) continue;

                // For example, a lowest edge sample of 12.0 gives a rim of 11.85 and a level of
                // 11.6.
                rim -= 0.15f;
                ponds.Add(new Pond { X = cx, Z = cz, Radius = radius, Rim = rim, Level = rim - Freeboard });
            }
            return ponds;
        }

        public static float Carve(List<Pond> ponds, float x, float z, float h)
        {
            foreach (Pond p in ponds)
            {
                float dx = x - p.X;
                float dz = z - p.Z;
                // d is distance in radii. Only d below 1.6, that is 1 plus BankWidth, is affected.
                float d = MathF.Sqrt(dx * dx + dz * dz) / p.Radius;
                if (d >= 1.6f) continue;
                if (d < 1f)
                {
                    // Paraboloid floor running from Rim minus 2.4 at the centre up to Rim at the
                    // edge. Min means carving only ever lowers ground.
                    float floor = p.Rim - BowlDepth * (1f - d * d);
                    h = MathF.Min(h, floor);
                }
                else if (h > p.Rim)
                {
                    float t = (d - 1f) / BankWidth;
                    t = t * t * (3f - 2f * t);
                    // Smoothstep easing of ground above the rim. At d = 1.3, t is 0.5 and
                    // smoothsteps to 0.5, so height lands halfway between rim and original.
                    h = p.Rim + (h - p.Rim) * t;
                }
            }
            return h;
        }

        /// <summary>
        /// Returns the first pond whose radius times margin contains the point, so overlaps resolve
        /// to the earlier pond, or -1 if none does.
        /// </summary>
        public static int PondAt(List<Pond> ponds, float x, float z, float margin = 1f)
        {
            for (int i = 0; i < ponds.Count; i++)
            {
                Pond p = ponds[i];
                float dx = x - p.X;
                float dz = z - p.Z;
                float r = p.Radius * margin;
                if (dx * dx + dz * dz < r * r)
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Only clearly downward rays can hit. Pond levels and the sea plane at height 0 are
        /// intersected, and the nearest valid hit wins. dist is in units of the direction vector's
        /// length.
        /// </summary>
        public static bool RayHit(HeightField f, float ox, float oy, float oz, float dx, float dy, float dz, float max, out float dist, out bool fresh)
        {
            dist = float.MaxValue;
            fresh = false;
            if (dy >= -0.01f) return false;

            foreach (Pond p in f.Ponds)
            {
                if (oy <= p.Level) continue;
                float t = (p.Level - oy) / dy;
                if (t > max || t >= dist) continue;
                float hx = ox + dx * t;
                float hz = oz + dz * t;
                float px = hx - p.X;
                float pz = hz - p.Z;
                if (px * px + pz * pz > p.Radius * p.Radius) continue;
                if (f.Sample(hx, hz) >= p.Level) continue;
                dist = t;
                fresh = true;
            }

            if (oy > 0f)
            {
                float t = (0f - oy) / dy;
                if (t <= max && t < dist && f.Sample(ox + dx * t, oz + dz * t) < 0f)
                {
                    dist = t;
                    fresh = false;
                }
            }

            if (dist == float.MaxValue) return false;

            // Marches from the origin in 0.25 steps. Any terrain sample above the ray before the
            // hit means the water is hidden.
            for (float s = 0f; s < dist; s += Freeboard)
            {
                if (oy + dy * s < f.Sample(ox + dx * s, oz + dz * s))
                    return false;
            }
            return true;
        }

        public static bool FeetInFresh(HeightField f, float x, float y, float z)
        {
            int index = PondAt(f.Ponds, x, z, 1f);
            // The 0.05 tolerance lets feet resting at the surface still count as in the water.
            return index >= 0 && y < f.Ponds[index].Level + 0.05f && f.Sample(x, z) < f.Ponds[index].Level;
        }
    }
}
