namespace GaldaLix.Shared;

using System;
using System.Collections.Generic;

/// <summary>
/// Abandoned outposts: designed map sites with loot, placed on level ground away from
/// ponds and from each other.
///
/// Pieces span a rectangle around their centre. Rotations are quarter-turns only; the
/// foundation is dug down to the lowest ground under the footprint.
///
/// Shared: server and client derive the same set from the seed; solid pieces become
/// collision boxes through <see cref="Solids"/>.
/// </summary>
public static class Ruins
{
    public const int LayoutCount = 3;

    /// <summary>The generator's target, not a guarantee.</summary>
    public const int Target = 9;

    public static string LayoutName(byte layout) => layout switch
    {
        0 => "Брошенная хижина",
        1 => "Контейнерный двор",
        _ => "Старый блокпост",
    };

    /// <summary>Footprint half-extents per layout, before rotation.</summary>
    static void PadOf(int layout, out float hx, out float hz)
    {
        switch (layout)
        {
            case 0: hx = 4.6f; hz = 4.6f; break;   // hut
            case 1: hx = 6.8f; hz = 5.8f; break;   // container yard
            default: hx = 6.2f; hz = 5.2f; break;  // checkpoint
        }
    }

    public static List<Ruin> Generate(HeightField f)
    {
        var ruins = new List<Ruin>();
        var rng = new Random(f.Seed ^ 0x4C4F4F54);
        float R = 400f;

        // One attempt pass, then a second with a looser flatness limit.
        for (var pass = 0; pass < 2 && ruins.Count < Target; pass++)
        {
            float maxGap = pass == 0 ? 0.7f : 1.1f;
            for (var attempt = 0; attempt < 2500 && ruins.Count < Target; attempt++)
            {
                float x = (float)(rng.NextDouble() * 2 - 1) * R * 0.78f;
                float z = (float)(rng.NextDouble() * 2 - 1) * R * 0.78f;
                int layout = ruins.Count % LayoutCount;
                byte rot = (byte)rng.Next(4);
                PadOf(layout, out float hx, out float hz);
                float reach = MathF.Sqrt(hx * hx + hz * hz);
                float h = f.Sample(x, z);
                if (h < 2.5f || h > 30f) continue;
                if (FreshWater.PondAt(f.Ponds, x, z, 1.6f) >= 0) continue;
                bool reach_pond = false;
                foreach (var pd in f.Ponds)
                {
                    float dx = pd.X - x, dz = pd.Z - z;
                    float m = pd.Radius * 1.6f + reach + 4;
                    if (dx * dx + dz * dz < m * m) { reach_pond = true; break; }
                }
                if (reach_pond) continue;
                bool near = false;
                foreach (var g in ruins)
                {
                    float dx = g.X - x, dz = g.Z - z;
                    if (dx * dx + dz * dz < 80f * 80f) { near = true; break; }
                }
                if (near) continue;
                f.Range(x - reach, z - reach, x + reach, z + reach, out float lo, out float hi);
                if (hi - lo > maxGap) continue;
                var site = new Ruin { Id = ruins.Count + 1, Layout = (byte)layout,
                    X = x, Y = hi + 0.08f, Z = z, Rot = rot, Radius = reach };
                Build(site, lo);
                ruins.Add(site);
            }
        }
        return ruins;
    }

    public static bool Covers(List<Ruin> ruins, float x, float z, float margin)
    {
        foreach (var g in ruins)
        {
            float dx = g.X - x, dz = g.Z - z;
            float m = g.Radius + margin;
            if (dx * dx + dz * dz < m * m) return true;
        }
        return false;
    }

    /// Collision boxes for the solid pieces of one ruin.
    public static IEnumerable<Solid> Solids(Ruin r)
    {
        foreach (var p in r.Pieces)
        {
            if (!p.Solid) continue;
            bool quarter = MathF.Round(p.Yaw / 90) % 2 != 0;
            float ex = (quarter ? p.SZ : p.SX) * 0.5f, ez = (quarter ? p.SX : p.SZ) * 0.5f;
            var s = Solid.Box(SolidKind.Prop, r.Id, p.X - ex, p.X + ex, p.Y - p.SY * 0.5f, p.Y + p.SY * 0.5f, p.Z - ez, p.Z + ez);
            s.Platform = true;
            s.LowStep = !p.Platform;
            s.Tag = (byte)p.Mat;
            yield return s;
        }
    }

    public static void AddSolids(HeightField f, CollisionWorld world)
    {
        foreach (var r in f.Ruins)
            foreach (var s in Solids(r))
            {
                world.Add(s);
                r.Added.Add(s);
            }
    }

    /// <summary>
    /// Removes every ruin whose centre lies within its own radius of a monument's
    /// footprint expanded by a standoff, taking its solids out of the collision world.
    /// Returns the removed ruins.
    /// </summary>
    public static List<Ruin> RemoveUnder(HeightField f, CollisionWorld world,
        MonumentLayout m)
    {
        const float standoff = 14f;
        var removed = new List<Ruin>();
        for (int i = f.Ruins.Count - 1; i >= 0; i--)
        {
            var r = f.Ruins[i];
            float cx = Math.Clamp(r.X, m.X0 - standoff, m.X1 + standoff) - r.X;
            float cz = Math.Clamp(r.Z, m.Z0 - standoff, m.Z1 + standoff) - r.Z;
            if (cx * cx + cz * cz > r.Radius * r.Radius)
                continue;
            foreach (var s in r.Added) world?.Remove(s);
            f.Ruins.RemoveAt(i);
            removed.Add(r);
        }
        return removed;
    }

    static void Build(Ruin r, float lowest)
    {
        var k = new Kit(r);
        PadOf(r.Layout, out float hx, out float hz);
        // one foundation spans the whole pad, down to the lowest ground under it
        float foot = lowest - r.Y - 0.4f;
        k.Box(-hx, hx, foot, 0, -hz, hz, PropMat.Concrete, platform: true);
        switch (r.Layout)
        {
            case 0: Shack(k); break;
            case 1: Yard(k); break;
            default: Checkpoint(k); break;
        }
    }

    static void Shack(Kit k) // a corrugated hut with a scrap shelf and a workbench
    {
        k.Box(-2.2f, 2.2f, 0, 2.4f, 2.18f, 2.3f, PropMat.Corrugated); // one side wall
        k.Box(-2.2f, -(2.2f - 0.12f), 0, 2.4f, -1.3f, 2.18f, PropMat.Corrugated); // west
        k.Box(2.2f - 0.12f, 2.2f, 0, 1.15f, -1.3f, 2.18f, PropMat.Corrugated); // east
        k.Box(-(2.2f - 0.12f), -0.55f, 0, 2.4f, -1.3f, -1.18f, PropMat.Corrugated); // north, gap -0.55..0.55
        k.Box(0.55f, 2.2f - 0.12f, 0, 2.4f, -1.3f, -1.18f, PropMat.Corrugated);
        k.Box(-0.55f, 0.55f, 2.05f, 2.4f, -1.3f, -1.18f, PropMat.Corrugated); // lintel over the gap
        k.Box(-2.35f, 2.35f, 2.4f, 2.48f, 0.5f, 2.45f, PropMat.RustSheet); // roof
        k.Box(-2.3f, -2.1f, 0, 2.45f, 2.2f, 2.4f, PropMat.DarkPlanks);
        k.Box(-2.3f, -2.1f, 0, 2.45f, -1.4f, -1.2f, PropMat.DarkPlanks);
        k.Loose(2.75f, 0.12f, 0.6f, 0.08f, 1.25f, 3.3f, 0, 0, 78, PropMat.Corrugated); // a sheet propped by the wall
        k.Loose(-0.2f, 1.55f, -0.35f, 4.2f, 0.07f, 1.9f, 0, 32, 4, PropMat.RustSheet); // roof fell in
        for (int i = 0; i < 4; i++) // the scrap shelf
            k.Box(-4.05f, -3.9f, 0, 1.1f, -3.4f + i * 1.45f, -3.25f + i * 1.45f, PropMat.DarkPlanks);
        k.Box(-4.0f, -3.95f, 0.35f, 0.5f, -3.4f, 1.0f, PropMat.Planks);
        k.Box(-4.0f, -3.95f, 0.8f, 0.95f, -3.4f, -0.5f, PropMat.Planks);
        k.Loose(-3.6f, 0.15f, 1.6f, 0.12f, 0.12f, 1.6f, 25, 0, 8, PropMat.Planks); // a fallen plank
        for (int i = 0; i < 4; i++) // the workbench planks
            k.Loose(2.9f + i * 0.05f, 0.06f + i * 0.09f, -3f, 2.2f, 0.06f, 0.22f, 12f + i * 9f, 0, i * 2, PropMat.Planks);
        k.Loot(StructureKind.Crate, -1.2f, 1.75f, facing: 2);
        k.Loot(StructureKind.Barrel, 1.45f, 1.7f, facing: 0);
        k.Loot(StructureKind.FoodCrate, -1.45f, -0.4f, facing: 1);
        k.Loot(StructureKind.Barrel, 3.3f, -2.6f, facing: 0);
        k.Loot(StructureKind.Barrel, -3.1f, 3.4f, facing: 0);
    }

    /// <summary>
    /// A shipping container: one solid shell, or — with <paramref name="openFront"/> —
    /// side, back and roof walls, a floor and two loose doors at the -z end.
    /// </summary>
    static void Container(Kit k, float x0, float x1, float y0, float z0, float z1,
        PropMat mat, bool openFront)
    {
        ContainerTrim(k, x0, x1, y0, 2.6f, z0, z1, mat);
        if (!openFront)
        {
            k.Box(x0, x1, y0, y0 + 2.6f, z0, z1, mat); // one solid shell
            return;
        }
        k.Box(x0, x0 + 0.1f, y0, y0 + 2.6f, z0, z1, mat); // west
        k.Box(x1 - 0.1f, x1, y0, y0 + 2.6f, z0, z1, mat); // east
        k.Box(x0, x1, y0, y0 + 2.6f, z1 - 0.1f, z1, mat); // north
        k.Box(x0, x1, y0 + 2.6f - 0.1f, y0 + 2.6f, z0, z1, mat); // roof
        k.Box(x0 + 0.1f, x1 - 0.1f, y0, y0 + 0.12f, z0, z1 - 0.1f, PropMat.DarkPlanks, platform: true); // floor
        k.Loose(x0 - 0.55f, y0 + 1.3f, z0 - 0.5f, 0.06f, 2.5f, 1.15f, 50, 0, 0, mat); // the open front door, ajar
        k.Loose(x1 + 0.45f, y0 + 0.05f, z0 - 1f, 1.15f, 0.06f, 2.5f, 20, 0, 2, mat); // the other one, leaned flat
    }

    /// Seam strips about every 0.32 m along the long walls, corner posts, and top and
    /// bottom rails.
    static void ContainerTrim(Kit k, float x0, float x1, float y0, float h,
        float z0, float z1, PropMat mat)
    {
        bool ns = z1 - z0 > x1 - x0; // the long walls run along this axis
        float L = ns ? z1 - z0 : x1 - x0;
        int seams = (int)(L / 0.32f);
        for (int s = 1; s < seams; s++)
        {
            float t = (ns ? z0 : x0) + s * L / seams;
            if (ns)
            {
                k.Loose(x0 - 0.015f, y0 + h * 0.5f, t, 0.04f, h - 0.3f, 0.11f, 0, 0, 0, mat); // west face
                k.Loose(x1 + 0.015f, y0 + h * 0.5f, t, 0.04f, h - 0.3f, 0.11f, 0, 0, 0, mat); // east face
            }
            else
            {
                k.Loose(t, y0 + h * 0.5f, z0 - 0.015f, 0.11f, h - 0.3f, 0.04f, 0, 0, 0, mat); // south face
                k.Loose(t, y0 + h * 0.5f, z1 + 0.015f, 0.11f, h - 0.3f, 0.04f, 0, 0, 0, mat); // north face
            }
        }
        foreach (float cx in new[] { x0 + 0.08f - 0.03f, x1 - 0.08f + 0.03f })
            foreach (float cz in new[] { z0 + 0.08f - 0.03f, z1 - 0.08f + 0.03f })
                k.Loose(cx, y0 + h * 0.5f, cz, 0.16f, h + 0.02f, 0.16f, 0, 0, 0, PropMat.RustSheet);
        foreach (var yy in new[] { y0 + 0.08f, y0 + h - 0.06f }) // bottom + top rails
        {
            if (ns)
                foreach (float fx in new[] { x0 - 0.01f, x1 + 0.01f })
                    k.Loose(fx, yy, (z0 + z1) * 0.5f, 0.10f, 0.14f, L, 0, 0, 0, PropMat.RustSheet);
            else
                foreach (float fz in new[] { z0 - 0.01f, z1 + 0.01f })
                    k.Loose((x0 + x1) * 0.5f, yy, fz, L, 0.14f, 0.10f, 0, 0, 0, PropMat.RustSheet);
        }
    }

    static void Yard(Kit k) // containers, a catwalk, concrete slabs and a dead recycler
    {
        Container(k, -5.6f, -3.1f, 0, -2.6f, 3.5f, PropMat.ContainerRed, openFront: true);
        Container(k, 0.4f, 6.5f, 0, 2.9f, 5.4f, PropMat.ContainerBlue, openFront: false);
        Container(k, 0.2f, 6.3f, 2.6f, 2.95f, 5.45f, PropMat.ContainerGreen, openFront: false); // stacked on top
        k.Box(-1.7f, -0.5f, 0, 0.15f, -4.7f, -3.7f, PropMat.Planks, platform: true); // catwalk
        k.Box(-1.65f, -0.55f, 0.15f, 0.3f, -4.65f, -3.75f, PropMat.Planks, platform: true);
        k.Box(4.9f, 6.6f, 0, 0.85f, -5.3f, -4.7f, PropMat.Concrete);
        k.Box(-6.5f, -4.8f, 0, 0.85f, -5.3f, -4.7f, PropMat.Concrete);
        k.Loose(-0.3f, 0.07f, 0.4f, 1.2f, 0.14f, 1.0f, 33, 0, 6, PropMat.Planks); // a loose plank
        k.Loot(StructureKind.Recycler, 2.9f, -1.1f, facing: 2); // the yard's centrepiece: a recycler the player works
        k.Loot(StructureKind.Crate, -4.35f, 2.6f, facing: 0);
        k.Loot(StructureKind.Crate, -1.1f, -4.2f, facing: 0);
        k.Loot(StructureKind.Barrel, -2.4f, -4.4f, facing: 0);
        k.Loot(StructureKind.Barrel, -0.6f, 2.0f, facing: 0);
        k.Loot(StructureKind.FuelBarrel, 5.6f, -3.3f, facing: 0);
        k.Loot(StructureKind.FuelBarrel, 6.1f, -2.5f, facing: 0);
    }

    static void Checkpoint(Kit k) // a plank shed, concrete blocks, a sandbag ring and a lowered gate
    {
        // shed
        k.Box(2.5f, 5.0f, 0, 2.3f, 3.4f, 3.5f, PropMat.Planks);
        k.Box(2.5f, 2.6f, 0, 2.3f, 1f, 3.4f, PropMat.Planks);
        k.Box(4.9f, 5.0f, 0, 2.3f, 1f, 3.4f, PropMat.Planks);
        k.Box(2.6f, 3.2f, 0, 2.3f, 1f, 1.1f, PropMat.Planks);
        k.Box(4.3f, 4.9f, 0, 2.3f, 1f, 1.1f, PropMat.Planks);
        k.Box(3.2f, 4.3f, 2.0f, 2.3f, 1f, 1.1f, PropMat.Planks); // lintel over the door
        k.Box(2.35f, 5.15f, 2.3f, 2.3f + 0.08f, 0.85f, 3.65f, PropMat.RustSheet); // roof
        // concrete blocks
        k.Box(-5.6f, -3.6f, 0, 0.85f, -0.3f, 0.3f, PropMat.Concrete);
        k.Box(-2.6f, -0.6f, 0, 0.85f, -0.3f, 0.3f, PropMat.Concrete);
        k.Box(-6.0f, -5.4f, 0, 0.85f, 1.5f, 3.5f, PropMat.Concrete);
        // sandbag ring
        k.Box(-4.7f, -1.4f, 0, 0.8f, -4.7f, -4.1f, PropMat.Sandbag);
        k.Box(-4.7f, -4.1f, 0, 0.8f, -4.1f, -1.9f, PropMat.Sandbag);
        k.Box(-2f, -1.4f, 0, 0.8f, -4.1f, -2.7f, PropMat.Sandbag);
        k.Box(0.4f, 0.7f, 0, 1.1f, -0.15f, 0.15f, PropMat.Concrete); // gate post
        k.Loose(1.9f, 0.6f, -0.9f, 3.2f, 0.12f, 0.12f, -20, 0, 18, PropMat.Stripes); // the gate is down
        k.Loot(StructureKind.MilitaryCrate, 3.75f, 2.95f, facing: 2);
        k.Loot(StructureKind.Crate, -3f, -3.2f, facing: 0);
        k.Loot(StructureKind.FoodCrate, 1.5f, 3.2f, facing: 3);
        k.Loot(StructureKind.Barrel, 0.6f, -3.6f, facing: 0);
        k.Loot(StructureKind.Barrel, -4.5f, 2.6f, facing: 0);
    }

    /// Places pieces and loot given in the ruin's local frame, turned by its quarter-turns.
    sealed class Kit
    {
        readonly Ruin _r;
        readonly float _c, _s;

        public Kit(Ruin r) { _r = r; var a = r.Rot * MathF.PI / 2; _c = MathF.Cos(a); _s = MathF.Sin(a); }

        void ToWorld(float lx, float lz, out float x, out float z)
        {
            x = _r.X + lx * _c + lz * _s;
            z = _r.Z - lx * _s + lz * _c;
        }

        public void Box(float x0, float x1, float y0, float y1, float z0, float z1,
            PropMat mat, bool solid = true, bool platform = false)
        {
            ToWorld((x0 + x1) * 0.5f, (z0 + z1) * 0.5f, out float cx, out float cz);
            _r.Pieces.Add(new PropPiece { X = cx, Y = _r.Y + (y0 + y1) * 0.5f, Z = cz,
                SX = x1 - x0, SY = y1 - y0, SZ = z1 - z0,
                Yaw = _r.Rot * 90, Mat = mat, Solid = solid, Platform = platform });
        }

        /// <summary>A decorative piece, never solid, with its own yaw, pitch and roll.</summary>
        public void Loose(float cx, float cy, float cz, float sx, float sy, float sz,
            float yaw, float pitch, float roll, PropMat mat)
        {
            ToWorld(cx, cz, out float wx, out float wz);
            _r.Pieces.Add(new PropPiece { X = wx, Y = _r.Y + cy, Z = wz, SX = sx, SY = sy, SZ = sz,
                Yaw = _r.Rot * 90 + yaw, Pitch = pitch, Roll = roll, Mat = mat });
        }

        /// <summary>A loot spawn point; its facing turns with the ruin.</summary>
        public void Loot(StructureKind kind, float lx, float lz, int facing)
        {
            ToWorld(lx, lz, out float wx, out float wz);
            _r.Loot.Add(new LootPoint { Kind = kind, X = wx, Y = _r.Y, Z = wz,
                Facing = (byte)((facing + _r.Rot) & 3) });
        }
    }
}
