using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace GaldaLix.Shared
{
    /// <summary>
    /// The procedural world's ground-scatter pass: ferns, standing saplings,
    /// fallen logs, stumps and boulders, walked out over the whole field on a
    /// jittered lattice and thinned where the ground says there would be none.
    ///
    /// Pure: every prop is a function of the heightfield and its hash, so server
    /// and client derive the identical layout from the same seed.
    /// </summary>
    public static class Scenery
    {
        /// <summary>Cell of the scatter lattice.</summary>
        public const float Step = 3f;

        public static List<SceneryProp> Generate(HeightField f)
            => Generate(f, WorldGen.GenerateNodes(f));

        /// <summary>Scatter props with a node exclusion ring, so no ground clutter
        /// is ever placed under a resource node.</summary>
        public static List<SceneryProp> Generate(HeightField f, IEnumerable<NodeSpawn> nodes)
        {
            var props = new List<SceneryProp>();
            var cover = new GroundCover(f, nodes);
            var occupied = new HashSet<long>();
            bool Free(float px, float pz) => !occupied.Contains(Key(
                (int)MathF.Floor(px / 2f),
                (int)MathF.Floor(pz / 2f)));
            // Reserve the node points' cells first (trees and bushes only their own
            // cell, every other node a ring of one around it).
            foreach (var sp in nodes)
            {
                int ring = sp.Kind == NodeKind.Tree || sp.Kind == NodeKind.Bush
                    ? 0 : 1;
                int nx = (int)MathF.Floor(sp.X / 2f);
                int nz = (int)MathF.Floor(sp.Z / 2f);
                for (int dz = -ring; dz <= ring; dz++)
                for (int dx = -ring; dx <= ring; dx++)
                    occupied.Add(Key(nx + dx, nz + dz));
            }
            float reach = 400f;
            for (float gz = -reach; gz < reach; gz += Step)
            for (float gx = -reach; gx < reach; gx += Step)
            {
                // Cell coordinates are rounded, so the integer cell ordinals fed to
                // the hash are the same on every side.
                int ix = GroundCover.RoundToInt(gx / Step);
                int iz = GroundCover.RoundToInt(gz / Step);
                float x = gx + (GroundCover.Hash01(ix, iz) - 0.5f) * Step;
                float z = gz + (GroundCover.Hash01(iz + 91, ix - 17) - 0.5f) * Step;
                float y = f.Sample(x, z);
                if (y < 0.2f) continue;                                 // tide and river line
                if (y < f.PondLevel(x, z) + 0.25f) continue;            // pond bed below the water face
                float pick  = GroundCover.Hash01(ix * 3 + 7, iz * 5 - 3);
                float size  = GroundCover.Hash01(ix - 29, iz + 41);
                if (pick > 0.5f) continue;
                float forest = cover.Sample(cover.Forest, x, z);
                float rock   = cover.Sample(cover.Rock, x, z);
                float wet    = cover.Sample(cover.Sand, x, z) + cover.Sample(cover.Damp, x, z);
                float grass  = cover.SampleGrass(x, z);
                if (!Free(x, z)) continue;                              // never under a node
                if (f.InFlatZone(x, z, Step)) continue;                 // never on a level build area
                var prop = new SceneryProp { X = x, Y = y, Z = z, Yaw = size * 360f, Scale = 1f };
                // Fern / sapling prefer the forest mask; open grass may still hold a
                // fern, far rarer.
                if (forest > 0.45f && pick < 0.16f)
                {
                    prop.Kind = SceneryKind.Fern;
                    prop.Model = Pick(Ferns.Length, ix * 7 + iz);
                    prop.Scale = 0.9f + size * 0.7f;
                }
                else if (forest > 0.3f && pick < 0.2f)
                {
                    prop.Kind = SceneryKind.Sapling;
                    prop.Model = Pick(Saplings.Length, ix + iz * 3);
                    prop.Scale = 0.8f + size * 0.9f;
                }
                else if (grass > 0.6f && pick < 0.035f)
                {
                    prop.Kind = SceneryKind.Fern;
                    prop.Model = Pick(Ferns.Length, ix + iz * 11);
                    prop.Scale = 0.7f + size * 0.5f;
                }
                else if (forest > 0.5f && pick > 0.495f && pick < 0.5f)
                {
                    prop.Kind = SceneryKind.DeadTrunk;
                    prop.Model = Pick(DeadTrunks.Length, ix * 5 + iz);
                    prop.Scale = 0.9f + size * 0.4f;
                    prop.Y -= 0.12f;                                    // bury the solid base line into the ground
                    prop.Roll = (size - 0.5f) * 4f;                     // a couple of degrees off level, not a 45-degree tilt
                }
                else if (forest > 0.4f && pick > 0.485f && pick < 0.49f)
                {
                    prop.Kind = SceneryKind.Stump;
                    prop.Scale = 0.5f + size * 0.3f;
                }
                else if (rock > 0.4f && pick < 0.08f)
                {
                    prop.Kind = SceneryKind.Boulder;
                    prop.Model = Pick(Boulders.Length, ix + iz);
                    prop.Scale = 0.35f + size * 0.9f;
                    prop.Y -= 0.1f * prop.Scale;                        // sink the base into the ground
                }
                else if (wet > 0.6f && pick < 0.0025f)
                {
                    prop.Kind = SceneryKind.ShoreTrunk;
                    prop.Model = Pick(DeadTrunks.Length, ix);
                    prop.Y -= 0.1f;
                }
                else continue;
                // Inside a ruin's bounds nothing is scattered.
                if (Ruins.Covers(f.Ruins, x, z, 1.5f)) continue;
                bool inPond = false;
                foreach (var pond in f.Ponds)
                {
                    float dx = x - pond.X, dz = z - pond.Z;
                    float r = pond.Radius * 1.05f;
                    if (dx * dx + dz * dz < r * r) { inPond = true; break; }
                }
                if (inPond) continue;
                props.Add(prop);
            }
            return props;
        }

        static byte Pick(int count, int seed)
            => count <= 0 ? (byte)0 : (byte)(((uint)(seed * unchecked((int)2654435761u))) % (uint)count);

        static long Key(int x, int z) => ((long)x << 32) ^ (uint)z;

        // ---- the model boxes: shared by the hit volumes and (client) the meshes -------------

        public static ModelBox BoxOf(SceneryKind k, int model)
        {
            ModelBox[] table = k switch
            {
                SceneryKind.Boulder => Boulders,
                SceneryKind.Stump   => new[] { Stump },
                SceneryKind.Sapling => Saplings,
                SceneryKind.Fern    => Ferns,
                _                   => DeadTrunks,
            };
            return table[Math.Clamp(model, 0, table.Length - 1)];
        }

        /// <summary>The solid part of one prop: a rail rotated about the vertical axis
        /// like the mesh, or a round rock where the rail would be too thin.</summary>
        public static List<Solid> Solids(SceneryProp p)
        {
            var list = new List<Solid>();
            if (!p.Solid) return list;
            var box = BoxOf(p.Kind, p.Model);
            float s = p.Scale;
            float ry = p.Yaw * MathF.PI / 180f;
            float c = MathF.Cos(ry), sn = MathF.Sin(ry);
            float y0 = p.Y + (box.CY - box.EY) * s;                     // the box's floor
            float h = 2f * box.EY * s;
            bool log = p.Kind == SceneryKind.DeadTrunk || p.Kind == SceneryKind.ShoreTrunk;
            var mat = log || p.Kind == SceneryKind.Stump ? PropMat.Log : PropMat.Rock;

            bool alongX = log || box.EX >= box.EZ;              // the trunk's own span is its length axis
            float outerX = alongX ? box.EX : box.EZ;
            float outerZ = alongX ? box.EZ : box.EX;

            Local(box.CX, box.CZ, out float wx, out float wz);  // base rail: the model's wide end, exactly
            Solid solid;
            if ((outerX - outerZ) * s < 0.035f)
                solid = Solid.Rock(SolidKind.Prop, 0, wx, wz, outerX * s, y0, y0 + h);
            else
            {
                float along = alongX ? c : sn, across = alongX ? -sn : c;
                solid = Solid.Ridge(SolidKind.Prop, 0, wx, wz, along, across,
                    (outerX - outerZ) * s, outerZ * s, y0, y0 + h);
            }
            solid.Tag = (byte)mat;
            list.Add(solid);
            return list;

            void Local(float lx, float lz, out float wx, out float wz)
            {
                wx = p.X + (lx * c + lz * sn) * s;
                wz = p.Z + (-lx * sn + lz * c) * s;
            }
        }

        /// <summary>Add every solid prop's solids into the world's collision and record
        /// them on the prop.</summary>
        public static void AddSolids(HeightField f, CollisionWorld world)
        {
            foreach (var p in f.Scenery)
            {
                if (!p.Solid) continue;
                foreach (var s in Solids(p))
                {
                    world.Add(s);
                    p.Added.Add(s);
                }
            }
        }

        /// <summary>Remove every scatter prop near the monument's region: its solids are
        /// evicted from the world and the prop dropped from the field. Returns the count
        /// removed.</summary>
        public static int RemoveUnder(HeightField f, CollisionWorld world, MonumentLayout m)
        {
            // 16 m covers a trunk length plus a prop's own cell offset.
            float reach = 16f;
            int removed = 0;
            var all = f.Scenery;
            for (int i = all.Count - 1; i >= 0; i--)
            {
                var p = all[i];
                if (p.X < m.X0 - reach || p.X > m.X1 + reach
                    || p.Z < m.Z0 - reach || p.Z > m.Z1 + reach) continue;
                foreach (var s in p.Added) world?.Remove(s);
                all.RemoveAt(i);
                removed++;
            }
            return removed;
        }

        /// <summary>Axis envelope of a solid set.</summary>
        public static void Bounds(List<Solid> solids, out float x0, out float x1,
                                  out float y0, out float y1, out float z0, out float z1)
        {
            x0 = y0 = z0 = float.MaxValue; x1 = y1 = z1 = float.MinValue;
            foreach (var s in solids)
            {
                x0 = MathF.Min(x0, s.X0); x1 = MathF.Max(x1, s.X1);
                y0 = MathF.Min(y0, s.Y0); y1 = MathF.Max(y1, s.Y1);
                z0 = MathF.Min(z0, s.Z0); z1 = MathF.Max(z1, s.Z1);
            }
        }

        // ---- boulders ----

        public static readonly ModelBox[] Boulders =
        {
            new(0.0020f, 0.5023f, -0.0015f, 0.6404f, 0.4979f, 0.9153f), new(-0.0024f, 0.7378f, 0.0044f, 1.1177f, 0.7339f, 1.6808f), new(-0.0007f, 0.6294f, -0.0009f, 1.3270f, 0.6312f, 1.6326f), new(-0.0007f, 0.5490f, -0.0016f, 1.0536f, 0.5495f, 1.0372f),
            new(-0.0009f, 0.8841f, -0.0002f, 1.0637f, 0.8852f, 0.9828f), new(-0.0001f, 0.6036f, 0.0029f, 0.9092f, 0.6040f, 1.5012f), new(0.0015f, 0.6325f, -0.0012f, 1.0634f, 0.6275f, 1.3781f), new(0.0002f, 0.3727f, -0.0010f, 0.8462f, 0.3720f, 0.6077f),
            new(-0.0006f, 0.2629f, 0.0003f, 0.6021f, 0.2631f, 0.4918f), new(-0.0010f, 0.3050f, 0.0000f, 0.8132f, 0.3043f, 0.5074f), new(-0.0013f, 0.3823f, -0.0004f, 1.1010f, 0.3831f, 0.7772f), new(0.0011f, 0.6522f, 0.0016f, 0.9771f, 0.6522f, 0.7636f),
            new(0.0001f, 0.3701f, -0.0006f, 0.7878f, 0.3670f, 0.7221f), new(0.0018f, 0.6297f, 0.0007f, 1.0440f, 0.6267f, 0.5710f),
        };

        // ---- stumps ----

        public static readonly ModelBox Stump = new(0.0000f, 0.2865f, 0.0002f, 0.7119f, 0.2861f, 0.7956f);

        // ---- dead trunks (fallen) ----

        public static readonly ModelBox[] DeadTrunks =
        {
            new(-0.0009f, 0.1445f, 0.0002f, 1.5235f, 0.1450f, 0.1382f), new(-0.0019f, 0.5268f, 0.0008f, 2.0278f, 0.5276f, 0.5275f),
        };

        // ---- ferns ----

        public static readonly ModelBox[] Ferns =
        {
            new(0.0000f, 0.1434f, 0.0000f, 0.2760f, 0.1434f, 0.3067f), new(0.0000f, 0.2138f, 0.0000f, 0.4949f, 0.2138f, 0.4468f), new(0.0000f, 0.1745f, 0.0000f, 0.4372f, 0.1745f, 0.3826f), new(0.0000f, 0.1065f, 0.0000f, 0.2864f, 0.1065f, 0.2966f),
        };

        // ---- young conifers ----

        public static readonly ModelBox[] Saplings =
        {
            new(0.0145f, 0.7232f, -0.0144f, 0.5464f, 0.7232f, 0.5289f), new(0.0228f, 0.5263f, -0.0079f, 0.4700f, 0.5263f, 0.5424f), new(0.0285f, 0.4125f, 0.0065f, 0.4484f, 0.4125f, 0.4485f), new(-0.0336f, 0.7317f, -0.0219f, 0.5245f, 0.7317f, 0.4792f),
            new(-0.0003f, 0.5808f, 0.0272f, 0.4062f, 0.5808f, 0.5010f), new(-0.0338f, 0.5447f, -0.0587f, 0.3978f, 0.5447f, 0.4178f),
        };
    }
}
