namespace GaldaLix.Shared
{
    public static class Gathering
    {
        public const float TopLayerShare = 0.5f;
        /// <summary>What a tool does on one class of natural object. Planted bushes answer any
        /// hand with a trickle; dedicated tools are Proper on their own kind and None on the
        /// wrong one; a free-for-all class (weapon, club, knife) beats a natural object for
        /// less, and the bare hand still does a little.</summary>
        public static ToolFit Fit(ItemId tool, NodeKind kind)
        {
            if (kind == NodeKind.Bush) return ToolFit.Weak;
            bool tree = kind == NodeKind.Tree;
            switch (tool)
            {
                case ItemId.Hatchet:
                case ItemId.MetalHatchet:
                case ItemId.Machete:
                case ItemId.Katana:
                case ItemId.Sword:
                case ItemId.StoneHatchet:
                case ItemId.HeavyAxe:
                    return tree ? ToolFit.Proper : ToolFit.None;
                case ItemId.Pickaxe:
                case ItemId.MetalPickaxe:
                case ItemId.StoneCrusher:
                    return tree ? ToolFit.None : ToolFit.Proper;
                case ItemId.Chainsaw: return tree ? ToolFit.Proper : ToolFit.Weak;
                case ItemId.Rock: return tree ? ToolFit.Weak : ToolFit.Proper;
                case ItemId.Club:
                case ItemId.BoneClub: return ToolFit.Weak;
                case ItemId.Spear:
                case ItemId.BoneKnife:
                case ItemId.IronSpear: return tree ? ToolFit.Weak : ToolFit.None;
                case ItemId.None: return ToolFit.Weak;
                default: return ToolFit.None;
            }
        }

        /// <summary>Whether this tool counts as the proper one on that natural object. Bushes
        /// never do.</summary>
        public static bool Spots(ItemId tool, NodeKind kind)
            => kind != NodeKind.Bush && Fit(tool, kind) == ToolFit.Proper;

        /// <summary>Wood or stone one swing is worth. A bush gives its kindling without counting
        /// as a tree.</summary>
        public static int Bite(ItemDef def, ItemId tool, NodeKind kind)
        {
            if (Fit(tool, kind) == ToolFit.None) return 0;
            if (kind == NodeKind.Bush) return 10;
            return kind == NodeKind.Tree ? def.GatherWood : def.GatherOre;
        }
        /// <summary>How far a swing with this tool carries.</summary>
        public static float Reach(ItemId tool)
        {
            switch (tool)
            {
                case ItemId.None: return 1.8f;
                case ItemId.BoneKnife: return 1.8f;
                case ItemId.Rock: return 2f;
                case ItemId.Hatchet:
                case ItemId.MetalHatchet:
                case ItemId.StoneHatchet: return 2f;
                case ItemId.HeavyAxe:
                case ItemId.StoneCrusher: return 2.15f;
                case ItemId.Chainsaw: return 2f;
                case ItemId.Pickaxe:
                case ItemId.MetalPickaxe: return 2.1f;
                case ItemId.Club:
                case ItemId.Machete:
                case ItemId.BoneClub: return 2f;
                case ItemId.Katana:
                case ItemId.Sword: return 2.2f;
                case ItemId.Spear:
                case ItemId.IronSpear: return 2.2f;
                default: return 2f;
            }
        }

        /// <summary>The swing's reach against the world, never further than the item's own range.</summary>
        public static float WorldReach(ItemId tool, float itemRange)
            => System.MathF.Min(Reach(tool), itemRange);

        /// <summary>What a tool that does nothing here still says: names the class of tool the
        /// object needs, not a particular tool.</summary>
        public static string WrongToolHint(NodeKind kind)
        {
            return kind == NodeKind.Tree ? "Дерево рубят топором или клинком" : "Камень и руду добывают киркой или булыжником";
        }

        /// <summary>Which layer of a chipping surface a swing falls into, given the life it had
        /// before it and its starting maximum: 1 once a rock is at or below half its life,
        /// 0 otherwise. Trees and bushes never chip in layers.</summary>
        public static byte LayerAt(NodeKind kind, float hp, float maxHp)
            => NodeShape.IsRock(kind) && hp > 0f && hp <= maxHp / 2 ? (byte)1 : (byte)0;
    }

    /// <summary>
    /// Ground cover for the vertex-lit terrain: forest, sand, damp, rock and dirt weights per
    /// grid point, blended into one continuous material, plus a macro tone layer that breaks
    /// up repetition. Computed once from the height field and the tree and bush spawns.
    /// </summary>
    public sealed class GroundCover
    {
        public readonly HeightField Field;
        public readonly int Res;
        public readonly float[] Forest;
        public readonly float[] Sand;
        public readonly float[] Damp;
        public readonly float[] Rock;
        public readonly float[] Dirt;
        public readonly float[] Macro;

        public GroundCover(HeightField f, System.Collections.Generic.IEnumerable<NodeSpawn> nodes)
        {
            Field = f;
            int res = Res = f.Resolution;
            int count = res * res;
            Forest = new float[count];
            Sand = new float[count];
            Damp = new float[count];
            Rock = new float[count];
            Dirt = new float[count];
            Macro = new float[count];
            float[] density = new float[count];

            // Tree and bush groves breed forest cover.
            foreach (var n in nodes)
            {
                if (n.Kind != NodeKind.Tree && n.Kind != NodeKind.Bush) continue;
                float weight = n.Kind == NodeKind.Tree ? 0.55f : 0.2f;
                int gx = RoundToInt((n.X + 400f) / 2f), gz = RoundToInt((n.Z + 400f) / 2f);
                for (int dz = -5; dz <= 5; dz++)
                {
                    for (int dx = -5; dx <= 5; dx++)
                    {
                        int x = gx + dx, z = gz + dz;
                        if (x < 0 || z < 0 || x >= res || z >= res) continue;
                        float dist = (float)System.Math.Sqrt(dx * dx + dz * dz) * 2f;
                        float falloff = Clamp01(1f - dist / 10f);
                        density[z * res + x] += falloff * weight;
                    }
                }
            }

            for (int gz = 0; gz < res; gz++)
            {
                for (int gx = 0; gx < res; gx++)
                {
                    int i = gz * res + gx;
                    float x = HeightField.GridToWorld(gx), z = HeightField.GridToWorld(gz);
                    float h = f.AtGrid(gx, gz);
                    // Ground steepness from finite differences on the grid.
                    float dhdx = f.AtGrid(System.Math.Min(gx + 1, res - 1), gz) - f.AtGrid(System.Math.Max(gx - 1, 0), gz);
                    float dhdz = f.AtGrid(gx, System.Math.Min(gz + 1, res - 1)) - f.AtGrid(gx, System.Math.Max(gz - 1, 0));
                    float dy = 4f;
                    float len = (float)System.Math.Sqrt(dhdx * dhdx + dy * dy + dhdz * dhdz);
                    float up = dy / len;                            // vertical component of surface normal

                    float noiseA = Fbm(x / 23f, z / 23f, 3, 11);    // bushy break-up for the grass
                    float noiseB = Fbm(x / 9f, z / 9f, 2, 29);      // fine ground dither

                    // Ponds wet and sand a narrow band at their own level; elsewhere a wider
                    // beach runs up from zero.
                    int pondIx = FreshWater.PondAt(f.Ponds, x, z, 1.5f);
                    float levelAtT = pondIx >= 0 ? f.Ponds[pondIx].Level : 0f;
                    float band = pondIx >= 0 ? 0.35f : 2.1f;
                    float damp = Clamp01((levelAtT + 0.55f + (noiseB - 0.5f) * 0.3f - h) / 0.45f);
                    float sand = Clamp01((levelAtT + band + (noiseA - 0.5f) * (pondIx >= 0 ? 0.4f : 1.6f) - h) / 0.9f) * (1f - damp);

                    // Rock: exposed on steep faces and high ground.
                    float steep = Clamp01((0.84f + (noiseB - 0.5f) * 0.08f - up) / 0.1f);
                    float high = Clamp01((h - 36f - (noiseA - 0.5f) * 10f) / 8f) * 0.85f;
                    float rockCov = System.Math.Max(steep, high) * (1f - damp);

                    // Vegetation: where groves stand, clipped out of the bare patches, with a
                    // dry dirt variant where the noise and the sand call for it.
                    // What is left of the ground after the bare ones: rock, sand and wet take
                    // theirs first.
                    float left = System.Math.Max(0f, 1f - damp - sand - rockCov);
                    float vegetation = Clamp01((density[i] - 0.35f) * 1.4f + (noiseB - 0.5f) * 0.7f + (noiseA - 0.55f) * 0.6f) * left;
                    float dead = Clamp01((Fbm(x / 31f + 7f, z / 31f - 3f, 3, 47) - 0.52f) * 3f + (sand > 0.05f ? sand * 0.3f : 0f)) * (left - vegetation);

                    Damp[i] = damp;
                    Sand[i] = sand;
                    Rock[i] = rockCov;
                    Forest[i] = vegetation;
                    Dirt[i] = System.Math.Max(0f, dead);

                    // Flat zones are bare dirt, clear of any other cover.
                    if (f.InFlatZone(x, z, 3f))
                    {
                        Damp[i] = Sand[i] = Rock[i] = Forest[i] = 0f;
                        Dirt[i] = 1f;
                    }

                    // Macro tonal variation breaks up repetition across large areas.
                    Macro[i] = Fbm(x / 90f, z / 90f, 3, 5);
                }
            }
        }

        /// <summary>The grass weight at one grid point: what the coverage layers leave.</summary>
        public float Grass(int i) => System.Math.Max(0f, 1f - Forest[i] - Sand[i] - Damp[i] - Rock[i] - Dirt[i]);

        /// <summary>One layer's value at a world position, interpolated across the grid.</summary>
        public float Sample(float[] layer, float wx, float wz)
        {
            float gx = (wx + 400f) / 2f, gz = (wz + 400f) / 2f;
            int x0 = System.Math.Clamp((int)gx, 0, Res - 2), z0 = System.Math.Clamp((int)gz, 0, Res - 2);
            float tx = Clamp01(gx - x0), tz = Clamp01(gz - z0);
            int i = z0 * Res + x0;
            return Lerp(Lerp(layer[i], layer[i + 1], tx), Lerp(layer[i + Res], layer[i + Res + 1], tx), tz);
        }

        /// <summary>What is left of the ground after the other layers take their share.</summary>
        public float SampleGrass(float wx, float wz)
            => Clamp01(1f - Sample(Forest, wx, wz) - Sample(Sand, wx, wz) - Sample(Damp, wx, wz) - Sample(Rock, wx, wz) - Sample(Dirt, wx, wz));

        private static float Hash(int x, int z, int salt)
        {
            unchecked
            {
                int h = x * 374761393 + z * 668265263 + salt * 982451653;
                h = (h ^ (int)((uint)h >> 13)) * 1274126177;
                return ((uint)((h ^ (int)((uint)h >> 16)) & 0xffffff)) / 16777215f;
            }
        }

        /// <summary>Value noise in [0,1] with bilinear interpolation.</summary>
        public static float Noise(float x, float z, int salt)
        {
            int x0 = (int)System.Math.Floor(x), z0 = (int)System.Math.Floor(z);
            float fx = x - x0, fz = z - z0;
            // Smoothstep each axis so the noise has no lattice edges across the map.
            fx = fx * fx * (3f - 2f * fx);
            fz = fz * fz * (3f - 2f * fz);
            float a = Hash(x0, z0, salt), b = Hash(x0 + 1, z0, salt);
            float c = Hash(x0, z0 + 1, salt), d = Hash(x0 + 1, z0 + 1, salt);
            return a + (b - a) * fx + (c - a) * fz + (a - b - c + d) * fx * fz;
        }

        /// <summary>Fractal sum of value noise in [0,1].</summary>
        public static float Fbm(float x, float z, int octaves, int salt)
        {
            float sum = 0f, amp = 0.5f, norm = 0f;
            for (int o = 0; o < octaves; o++)
            {
                sum += Noise(x, z, salt + o) * amp;
                norm += amp;
                x *= 2.03f; z *= 2.03f; amp *= 0.5f;
            }
            return sum / norm;
        }

        /// <summary>A stable random value in [0,1] for an integer cell coordinate.</summary>
        public static float Hash01(int a, int b) => Hash(a, b, 7919);

        /// <summary>Saturating clamp into [0,1].</summary>
        public static float Clamp01(float v) => v < 0f ? 0f : (v > 1f ? 1f : v);

        private static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);

        /// <summary>Rounds to the nearest integer.</summary>
        public static int RoundToInt(float v) => (int)System.Math.Round(v);
    }
}
