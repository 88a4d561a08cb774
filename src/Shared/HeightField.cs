using System;
using System.Collections.Generic;

namespace GaldaLix.Shared
{
    /// <summary>
    /// The island's heightfield. Generated from noise across the 800 m footprint and stored
    /// as a 401² grid, so the client can hand Unity its Terrain.SetHeights. Nothing in here
    /// touches Unity.
    /// </summary>
    public sealed class HeightField
    {
        /// <summary>One grid cell is exactly two metres, which keeps sampling branch-free.</summary>
        public const float Spacing = 2f;

        public readonly int Resolution;
        public readonly int Seed;

        /// <summary>Row-major, index = z * Resolution + x.</summary>
        private readonly float[] _h;

        /// <summary>
        /// Placed against the raw terrain before the grid is carved, so each pond's bed is
        /// cut to fit its level.
        /// </summary>
        public readonly List<Pond> Ponds;

        private List<Ruin> _ruins;
        private List<SceneryProp> _scenery;
        public List<Ruin> Ruins => _ruins ??= Shared.Ruins.Generate(this);

        /// <summary>Exactly reproducible from the seed, so neither side sends it.</summary>
        public List<SceneryProp> Scenery => _scenery ??= Shared.Scenery.Generate(this);

        /// <summary>Regions a hand has already flattened, so the next one leaves them alone.</summary>
        public readonly List<(float x0, float z0, float x1, float z1)> FlatZones = new();

        public HeightField(int seed)
        {
            Seed = seed;
            Resolution = 401;           // 2 m cells across 800 m, odd so the centre is a sample
            _h = new float[Resolution * Resolution];

            // Generated first and carved against the raw surface.
            Ponds = FreshWater.Place(seed, Generate);

            for (int z = 0; z < Resolution; z++)
                for (int x = 0; x < Resolution; x++)
                {
                    float wx = GridToWorld(x), wz = GridToWorld(z);
                    _h[z * Resolution + x] = FreshWater.Carve(Ponds, wx, wz, Generate(wx, wz));
                }
        }

        /// <summary>Height of the water surface at a point, or NaN where there is none.</summary>
        public float PondLevel(float x, float z)
        {
            int i = FreshWater.PondAt(Ponds, x, z, 1f);
            return i < 0 ? float.NaN : Ponds[i].Level;
        }

        /// <summary>World coordinate of a grid index. Grid spans -400..+400 inclusive.</summary>
        public static float GridToWorld(int i) => i * Spacing - 400f;

        /// <summary>
        /// Levels a rectangle to the given height, blending back into the surrounding terrain
        /// over blend metres, and records it as a flat zone.
        /// </summary>
        public void Flatten(float x0, float z0, float x1, float z1, float height, float blend)
        {
            FlatZones.Add((x0, z0, x1, z1));
            int gx0 = Math.Max(0, (int)MathF.Floor((x0 - blend + 400f) / Spacing));
            int gx1 = Math.Min(Resolution - 1, (int)MathF.Ceiling((x1 + blend + 400f) / Spacing));
            int gz0 = Math.Max(0, (int)MathF.Floor((z0 - blend + 400f) / Spacing));
            int gz1 = Math.Min(Resolution - 1, (int)MathF.Ceiling((z1 + blend + 400f) / Spacing));
            for (int z = gz0; z <= gz1; z++)
                for (int x = gx0; x <= gx1; x++)
                {
                    float wx = GridToWorld(x), wz = GridToWorld(z);
                    // Distance outside the rectangle, so the plateau edge is soft rather than a cliff.
                    float dx = MathF.Max(0, MathF.Max(x0 - wx, wx - x1));
                    float dz = MathF.Max(0, MathF.Max(z0 - wz, wz - z1));
                    float d = MathF.Sqrt(dx * dx + dz * dz);
                    if (d >= blend) continue;
                    float t = Smooth(0f, 1f, d / blend);
                    int i = z * Resolution + x;
                    _h[i] = height + (_h[i] - height) * t;
                }
        }

        /// <summary>True inside any hand-flattened region, widened by margin.</summary>
        public bool InFlatZone(float x, float z, float margin = 0f)
        {
            foreach (var (x0, z0, x1, z1) in FlatZones)
                if (x >= x0 - margin && x <= x1 + margin && z >= z0 - margin && z <= z1 + margin)
                    return true;
            return false;
        }

        /// <summary>Exact grid sample, for when the caller already has integer indices.</summary>
        public float AtGrid(int x, int z) => _h[z * Resolution + x];

        /// <summary>Minimum and maximum height over an axis-aligned rectangle.</summary>
        public void Range(float x0, float z0, float x1, float z1, out float min, out float max)
        {
            float lo = float.MaxValue, hi = float.MinValue;
            // Sampling is linear across each grid triangle, so the only points that can set
            // the extremes are the corners and each crossing of a grid line or diagonal.
            void At(float x, float z)
            {
                float h = Sample(x, z);
                if (h < lo) lo = h;
                if (h > hi) hi = h;
            }
            const float worldMin = -400f, world = Spacing;
            float fx0 = (x0 - worldMin) / world, fx1 = (x1 - worldMin) / world;
            float fz0 = (z0 - worldMin) / world, fz1 = (z1 - worldMin) / world;
            At(x0, z0); At(x1, z0); At(x0, z1); At(x1, z1);
            for (int gx = (int)MathF.Ceiling(fx0); gx <= fx1; gx++)
            {
                float wx = gx * world + worldMin;
                At(wx, z0); At(wx, z1);
                for (int gz = (int)MathF.Ceiling(fz0); gz <= fz1; gz++) At(wx, gz * world + worldMin);
            }
            for (int gz = (int)MathF.Ceiling(fz0); gz <= fz1; gz++)
            {
                At(x0, gz * world + worldMin);
                At(x1, gz * world + worldMin);
            }
            foreach (float fz in new[] { fz0, fz1 })
                for (int gx = (int)MathF.Ceiling(fx0 + fz); gx - fz <= fx1; gx++)
                    At((gx - fz) * world + worldMin, fz * world + worldMin);
            foreach (float fx in new[] { fx0, fx1 })
                for (int gz = (int)MathF.Ceiling(fz0 + fx); gz - fx <= fz1; gz++)
                    At(fx * world + worldMin, (gz - fx) * world + worldMin);
            min = lo; max = hi;
        }

        /// <summary>
        /// Height at a world point, interpolated over the grid. Used where heights are queried
        /// between cells, such as placing props.
        /// </summary>
        public float Sample(float wx, float wz)
        {
            float fx = (wx + 400f) / Spacing;
            float fz = (wz + 400f) / Spacing;
            fx = Math.Clamp(fx, 0, Resolution - 1.001f);
            fz = Math.Clamp(fz, 0, Resolution - 1.001f);
            int ix = (int)fx, iz = (int)fz;
            float tx = fx - ix, tz = fz - iz;

            float h00 = AtGrid(ix, iz), h10 = AtGrid(ix + 1, iz);
            float h01 = AtGrid(ix, iz + 1), h11 = AtGrid(ix + 1, iz + 1);
            // Subdivided into two triangles to match Unity's terrain collider.
            if (tx + tz <= 1f) return h00 + (h10 - h00) * tx + (h01 - h00) * tz;
            return h11 + (h01 - h11) * (1 - tx) + (h10 - h11) * (1 - tz);
        }

        /// <summary>Gradient of the same surface Sample reads, in rise per metre of ground.</summary>
        public void Gradient(float wx, float wz, out float gx, out float gz)
        {
            float fx = (wx + 400f) / Spacing;
            float fz = (wz + 400f) / Spacing;
            fx = Math.Clamp(fx, 0, Resolution - 1.001f);
            fz = Math.Clamp(fz, 0, Resolution - 1.001f);
            int ix = (int)fx, iz = (int)fz;
            float tx = fx - ix, tz = fz - iz;
            float h00 = AtGrid(ix, iz), h10 = AtGrid(ix + 1, iz);
            float h01 = AtGrid(ix, iz + 1), h11 = AtGrid(ix + 1, iz + 1);
            // Same split as Sample, divided by the 2 m cell size.
            if (tx + tz <= 1f) { gx = (h10 - h00) * 0.5f; gz = (h01 - h00) * 0.5f; }
            else               { gx = (h11 - h01) * 0.5f; gz = (h11 - h10) * 0.5f; }
        }

        // ----- generation -----

        private float Generate(float x, float z)
        {
            // Broad relief, squared below so low ground dominates.
            float broad = Fbm(x * 0.006f, z * 0.006f, 5);
            // Radial land mask, its edge roughened by a second noise.
            float dist = MathF.Sqrt(x * x + z * z) / 368f;
            float land = 1f - Smooth(0.55f, 1f, dist + (Fbm(x * 0.012f + 40, z * 0.012f - 17, 3) - 0.5f) * 0.25f);
            float ground = 4f + MathF.Pow(broad, 2f) * 55f;
            // The sea floor sits 6 m down where the land mask is zero.
            return ground * land - 6f * (1 - land);
        }

        private static float Smooth(float a, float b, float v)
        {
            float t = Math.Clamp((v - a) / (b - a), 0f, 1f);
            return t * t * (3f - 2f * t);
        }

        /// <summary>Fractal sum of Noise octaves at a point, normalised to [0,1].</summary>
        private float Fbm(float x, float z, int octaves)
        {
            float sum = 0f, amp = 0.5f, norm = 0f;
            for (int o = 0; o < octaves; o++)
            {
                sum += Noise(x, z, o) * amp;
                norm += amp;
                x *= 2.03f; z *= 2.03f; amp *= 0.5f;
            }
            return sum / norm;
        }

        /// <summary>
        /// Smooth lattice noise in [0,1]. Smoothstep-weighted rather than Unity's Perlin,
        /// so the result depends on nothing but integer hashing and stays the same on
        /// every runtime.
        /// </summary>
        private float Noise(float x, float z, int salt)
        {
            int ix = (int)MathF.Floor(x), iz = (int)MathF.Floor(z);
            float tx = x - ix, tz = z - iz;
            tx = tx * tx * (3f - 2f * tx);
            tz = tz * tz * (3f - 2f * tz);
            float h00 = Hash(ix, iz, salt), h10 = Hash(ix + 1, iz, salt);
            float h01 = Hash(ix, iz + 1, salt), h11 = Hash(ix + 1, iz + 1, salt);
            return h00 + (h10 - h00) * tx + (h01 - h00) * tz + (h00 - h10 - h01 + h11) * tx * tz;
        }

        private float Hash(int x, int z, int salt)
        {
            unchecked
            {
                uint h = (uint)(x * 374761393 + z * 668265263 + (Seed + salt * 101) * 2147483647);
                h = (h ^ (h >> 13)) * 1274126177u;
                h ^= h >> 16;
                return (h & 0xFFFFFF) / 16777215f;
            }
        }
    }
}
