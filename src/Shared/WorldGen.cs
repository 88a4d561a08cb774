using System;
using System.Collections.Generic;

namespace GaldaLix.Shared
{
    /// <summary>
    /// World content as pure data. Everything here is seeded by one integer.
    /// </summary>
    public static class WorldGen
    {
        /// <summary>
        /// Fraction of rocks that appear. The rest simply do not spawn; which ones is decided
        /// per node id by Thin.
        /// </summary>
        public const float RockKeep = .7f;

        /// <summary>
        /// Tries for the second tree pass, which runs after every other kind and reaches
        /// slightly higher ground.
        /// </summary>
        public const int ExtraTreeTries = 1300;

        public static List<NodeSpawn> GenerateNodes(HeightField f)
        {
            var rng = new Random(f.Seed);
            var list = new List<NodeSpawn>();
            const float half = 400f;
            int nextId = 1;

            void Scatter(NodeKind kind, int tries, float minH, float maxH)
            {
                for (int i = 0; i < tries; i++)
                {
                    float x = (float)(rng.NextDouble() * 2d - 1d) * half;
                    float z = (float)(rng.NextDouble() * 2d - 1d) * half;
                    float y = f.Sample(x, z);
                    if (y < minH || y > maxH) continue;

                    // Keep nodes off the banks of ponds.
                    if (FreshWater.PondAt(f.Ponds, x, z, 1.15f) >= 0) continue;

                    // Keep nodes off ruin floors too.
                    if (Ruins.Covers(f.Ruins, x, z, 2f)) continue;

                    int id = nextId++;
                    // Thinned after the id is taken, so ids stay the same whichever rocks
                    // are dropped.
                    if (IsRock(kind) && Thin(f.Seed, id) >= RockKeep) continue;

                    list.Add(new NodeSpawn { Id = id, Kind = kind, X = x, Y = y, Z = z });
                }
            }

            Scatter(NodeKind.Tree,  2200, 1.5f, 40f);
            Scatter(NodeKind.Stone, 500,  1f,   60f);
            Scatter(NodeKind.Metal, 280,  6f,   60f);
            Scatter(NodeKind.Bush,  700,  1f,   25f);
            Scatter(NodeKind.Sulfur,260,  6f,   60f);

            // A second tree pass last, reaching slightly higher ground.
            Scatter(NodeKind.Tree, ExtraTreeTries, 1.5f, 46f);

            return list;
        }

        public static bool IsRock(NodeKind k) => k == NodeKind.Stone || k == NodeKind.Metal || k == NodeKind.Sulfur;

        /// <summary>Deterministic per id. Uniform, which is what a keep-probability needs.</summary>
        private static float Thin(int seed, int id)
        {
            unchecked
            {
                uint h = (uint)(seed * -1640531535 ^ id * -2048144777 ^ 0x27D4EB2F);
                h = (h ^ (h >> 15)) * 0x2C1B3C6D;
                h = (h ^ (h >> 12)) * 0x297A2D39;
                return ((h ^ (h >> 15)) & 0xFFFFFF) / 16777216f;
            }
        }

        /// <summary>Hit points of a node: bushes take 30, everything else 400.</summary>
        public static float NodeHp(NodeKind k) => k == NodeKind.Bush ? 30 : 400;
    }
}
