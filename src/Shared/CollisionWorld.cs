/*
 * Keeps a uniform grid of 6 m cells over the world's solids and answers collision, ground, overlap
 * and ray queries against them and a height field. Add and Remove file a solid under every cell
 * its X/Z bounds touch, and queries then walk only the cells under their footprint, segment or
 * ray. A solid can be listed in several cells, so queries that walk several cells increment the
 * shared _stamp and write it into every solid they visit, skipping any solid that already carries
 * the current value. ResolveMove and PushCircle both move bodies through PushOut, BandBlocked and
 * HeadBlocked test with FootprintOverlaps, and Raycast and SegmentBlocked rely on RaySolid's
 * per-shape ray math.
 */
using System;
using System.Collections.Generic;

namespace GaldaLix.Shared;

public sealed class CollisionWorld
{
    // Side length of one grid cell, in metres.
    private const float CellSize = 6f;

    /// <summary>
    /// Terrain behind Ground and Raycast: solids can only raise Ground's answer, and Raycast's
    /// terrain march can replace a solid hit.
    /// </summary>
    public readonly HeightField Field;
    /// <summary>
    /// Maps a cell key to the solids filed there; a list is created on the first Add into its cell
    /// and stays in the map even after Remove empties it.
    /// </summary>
    private readonly Dictionary<long, List<Solid>> _cells = new();
    /// <summary>
    /// Visit counter shared across queries: incrementing it makes every solid's old Stamp stale, so
    /// one walk tests each solid once however many cells list it.
    /// </summary>
    private int _stamp;

    public CollisionWorld(HeightField field) { Field = field; }

    /// <summary>
    /// Puts x in the high 32 bits and z, reinterpreted as unsigned, in the low 32, so every (x, z)
    /// pair gets a distinct key; x = -1, z = 2 gives 0xFFFFFFFF00000002.
    /// </summary>
    private static long Key(int x, int z) => ((long)x << 32) ^ (uint)z;
    /// <summary>
    /// Floors rather than truncates, so negative coordinates land in the correct cell: -0.5 maps to
    /// -1, 5.9 to 0 and 6.0 to 1.
    /// </summary>
    private static int CellOf(float v) => (int)MathF.Floor(v / CellSize);

    public void Add(Solid s)
    {
        // Files the solid under every cell from its minimum to its maximum bound on both axes; a
        // solid spanning x = 5 to x = 13 lands in cells 0, 1 and 2 along x.
        for (int cx = CellOf(s.X0); cx <= CellOf(s.X1); cx++)
            for (int cz = CellOf(s.Z0); cz <= CellOf(s.Z1); cz++)
            {
                long k = Key(cx, cz);
                // A new cell list starts with room for four solids.
                if (!_cells.TryGetValue(k, out List<Solid> list))
                    _cells[k] = list = new List<Solid>(4);
                list.Add(s);
            }
    }

    public void Remove(Solid s)
    {
        // Walks the cells of the solid's current bounds, so those bounds must match the ones it
        // had at Add; any cell they no longer cover keeps its entry.
        for (int cx = CellOf(s.X0); cx <= CellOf(s.X1); cx++)
            for (int cz = CellOf(s.Z0); cz <= CellOf(s.Z1); cz++)
                if (_cells.TryGetValue(Key(cx, cz), out var list))
                    list.Remove(s);
    }

    // -- Horizontal resolution ----------------------------------------

    // Capsule data is stored as (x0, z0, x1, z1, radius) per segment.
    public const int CircleStride = 5;

    /// <summary>
    /// Climb height onto rock domes: the default rockStep for ResolveMove and Ground, and the
    /// height Clearance returns for domes.
    /// </summary>
    public const float DomeStep = 0.5f;
    /// <summary>
    /// Larger value that callers can pass as rockStep in place of DomeStep.
    /// </summary>
    public const float DomeJumpStep = 0.9f;

    /// <summary>
    /// In Ground, a dome whose scaled slope exceeds this and whose surface is more than 0.05 above
    /// the feet is not taken as ground.
    /// </summary>
    public const float SteepSlope = 1.11f;
    public const float RockSteepSlope = 1.4f;

    /// <summary>
    /// Pushes a body with feet at <paramref name="y"/> out of every blocking
    /// solid it overlaps. Anything the body can step onto is left alone.
    /// </summary>
    public void ResolveMove(ref float x, ref float z, float y, float height = 1.8f, float rockStep = DomeStep)
    {
        // Body radius. The loop runs twice because pushing out of one solid can move the body into
        // another; the second pass gets a fresh stamp and rechecks every solid from the new spot.
        float r = 0.35f;
        for (int iter = 0; iter < 2; iter++)
        {
            // Searches only the cells under the body's 2r square, recomputed each pass after the
            // body moves.
            int c0 = CellOf(x - r), c1 = CellOf(x + r), d0 = CellOf(z - r), d1 = CellOf(z + r);
            _stamp++;
            for (int cx = c0; cx <= c1; cx++)
                for (int cz = d0; cz <= d1; cz++)
                    if (_cells.TryGetValue(Key(cx, cz), out var list))
                        foreach (var s in list)
                        {
                            if (s.Stamp == _stamp) continue;
                            s.Stamp = _stamp;
                            if (!s.BlocksMove || !s.Enabled) continue;
                            // Height the body may step over: the caller's rockStep for domes,
                            // otherwise Clearance (0.8 or 0.35 for platforms, 0.01 for everything
                            // else).
                            float step = s.Dome ? rockStep : Clearance(s);
                            // Skips a solid whose top is at or below feet + step, because the body
                            // can step onto it, or whose base is at or above the head; with y = 1,
                            // a platform of clearance 0.8 and top 1.7 is skipped.
                            if (y + step >= s.Y1 || y + height <= s.Y0) continue;
                            // For a sloped solid, the surface height at the body's contact point
                            // decides instead of the bounding top, so its lower parts can be
                            // stepped onto while higher parts still block.
                            if (s.Planes != null && y + step >= ContactTop(s, x, z)) continue;
                            // Round solids are pushed by their radius at feet + step, the height
                            // where the body meets them.
                            PushOut(s, ref x, ref z, r, s.RadiusAt(y + step));
                        }
        }
    }

    public float Ground(float x, float z, float y, float footR, out float gx, out float gz,
        float rockStep = DomeStep)
    {
        // Starts from the terrain height and gradient; platforms and domes below can only raise
        // the result.
        float h = Field.Sample(x, z);
        Field.Gradient(x, z, out gx, out gz);

        // Platforms are searched only in the cell holding (x, z), which needs no stamp: Add files
        // each solid under every cell its bounds cover, so this cell lists all solids whose bounds
        // contain the point.
        if (_cells.TryGetValue(Key(CellOf(x), CellOf(z)), out var list))
            foreach (var s in list)
            {
                if (!s.Platform || !s.Enabled) continue;
                // Exact point-in-bounds test, because the cell also lists solids that cover other
                // parts of it.
                if (x < s.X0 || x > s.X1 || z < s.Z0 || z > s.Z1) continue;
                if (s.Poly != null)
                {
                    // A polygon solid counts only when the point is inside or on its outline
                    // (distance not above zero).
                    if (Solid.PolyDistance(s.Poly, x, z, out _, out _, out _, out _) > 0)
                        continue;
                    float top = s.TopAt(x, z, out float tnx, out float tnz);
                    // Takes a surface no higher than feet plus clearance and higher than anything
                    // found so far; with feet at 1.0 on a low-step platform (0.35), a top at 1.3
                    // is taken and a top at 1.4 is not.
                    if (top <= y + Clearance(s) && top > h)
                    {
                        h = top;
                        gx = tnx; gz = tnz;
                    }
                }
                else if (s.Y1 <= y + Clearance(s) && s.Y1 > h)
                {
                    // A flat platform uses its bounding top, with zero gradient.
                    h = s.Y1;
                    gx = gz = 0;
                }
            }

        // Rock domes under the foot can be stepped onto, up to rockStep.
        if (footR >= 0)
        {
            // Domes are searched over every cell the foot circle touches; GroundHeight passes a
            // negative footR, which skips this pass.
            int c0 = CellOf(x - footR), c1 = CellOf(x + footR), d0 = CellOf(z - footR), d1 = CellOf(z + footR);
            _stamp++;
            for (int cx = c0; cx <= c1; cx++)
                for (int cz = d0; cz <= d1; cz++)
                    if (_cells.TryGetValue(Key(cx, cz), out var rlist))
                        foreach (var s in rlist)
                        {
                            if (s.Stamp == _stamp) continue;
                            s.Stamp = _stamp;
                            if (!s.Dome || !s.Enabled || !s.BlocksMove) continue;
                            s.Near(x, z, out float nx, out float nz);
                            float ddx = x - nx, ddz = z - nz;
                            float d = MathF.Sqrt(ddx * ddx + ddz * ddz);
                            // Horizontal gap from the foot circle's edge to the dome's nearest
                            // axis point, clamped at zero, so the dome is sampled at the foot's
                            // closest edge rather than its centre.
                            float r = MathF.Max(d - footR, 0);
                            float surf = s.DomeSurface(r, out float sl);
                            // Scales the slope before it is compared with SteepSlope and used for
                            // the gradient.
                            sl *= 0.79285717f;
                            // Rejects a dome no higher than the current ground or more than
                            // rockStep + 0.1 above the feet; with y = 1 and rockStep 0.5, surfaces
                            // up to 1.6 count.
                            if (surf <= h || surf > y + rockStep + 0.1f) continue;
                            // A steep flank above the feet is not ground.
                            if (sl > SteepSlope && surf > y + 0.05f) continue;
                            h = surf;
                            // Gradient points from the foot toward the dome's nearest axis point,
                            // with length equal to the scaled slope; it is zero when the foot
                            // reaches the axis or its centre sits on it.
                            if (r > 0f && d >= 1e-4f)
                            {
                                gx = -ddx / d * sl; gz = -ddz / d * sl;
                            }
                            else gx = gz = 0;
                        }
        }
        // Highest accepted surface among terrain, platforms and domes; gx and gz come from
        // whichever source supplied it.
        return h;
    }

    /// <summary>
    /// Top of the highest rock dome within <paramref name="footR"/> of (x,z)
    /// that is not above <paramref name="maxY"/>, and its downhill slope
    /// direction (<paramref name="hx"/>,<paramref name="hz"/> — zero at the crown).
    /// Returns float.MinValue if there is none.
    /// </summary>
    public float RockUnder(float x, float z, float footR, float maxY,
        out float hx, out float hz)
    {
        hx = hz = 0;
        // float.MinValue marks that no dome was found, and any real surface beats it.
        float best = float.MinValue;
        int c0 = CellOf(x - footR), c1 = CellOf(x + footR), d0 = CellOf(z - footR), d1 = CellOf(z + footR);
        _stamp++;
        for (int cx = c0; cx <= c1; cx++)
            for (int cz = d0; cz <= d1; cz++)
                if (_cells.TryGetValue(Key(cx, cz), out var list))
                    foreach (var s in list)
                    {
                        if (s.Stamp == _stamp) continue;
                        s.Stamp = _stamp;
                        if (!s.Dome || !s.Enabled || !s.BlocksMove) continue;
                        s.Near(x, z, out float nx, out float nz);
                        float ddx = x - nx, ddz = z - nz;
                        float d = MathF.Sqrt(ddx * ddx + ddz * ddz);
                        // Sampled at the foot circle's nearest edge as in Ground, but without
                        // Ground's slope scaling or steep-flank rule.
                        float r = MathF.Max(d - footR, 0);
                        float surf = s.DomeSurface(r, out float sl);
                        // Keeps the highest surface not above maxY; on equal heights the dome met
                        // first is kept.
                        if (surf <= best || surf > maxY) continue;
                        best = surf;
                        // At the crown the direction is reset to zero, so it never carries over
                        // from a lower dome accepted earlier.
                        if (r <= 0f || d < 1e-4f) { hx = hz = 0; continue; }
                        // Caps the slope at 3, so the returned direction never has length above 3.
                        sl = MathF.Min(sl, 3.0f);
                        hx = -ddx / d * sl; hz = -ddz / d * sl;
                    }
        return best;
    }

    /// <summary>
    /// Step-over height by solid type: 0.5 (DomeStep) for domes, 0.35 for low-step platforms, 0.8
    /// for other platforms and 0.01 for everything else.
    /// </summary>
    private static float Clearance(Solid s) =>
        s.Dome ? DomeStep
        : s.Platform ? s.LowStep ? 0.35f : 0.8f
        : 0.01f;

    /// <summary>
    /// Generic overlap query for probes: does any other solid accepted by
    /// <paramref name="filter"/> overlap the probe right now?
    /// </summary>
    public bool AnyOverlap(Solid probe, Func<Solid, bool> filter)
    {
        // Walks every cell the probe's bounds touch and skips the probe itself, which may be filed
        // in the same cells.
        _stamp++;
        for (int cx = CellOf(probe.X0); cx <= CellOf(probe.X1); cx++)
            for (int cz = CellOf(probe.Z0); cz <= CellOf(probe.Z1); cz++)
                if (_cells.TryGetValue(Key(cx, cz), out var list))
                    foreach (var s in list)
                    {
                        if (s.Stamp == _stamp || ReferenceEquals(s, probe)) continue;
                        s.Stamp = _stamp;
                        if (!filter(s)) continue;
                        // Bounds shrink by 0.01 on each axis, so solids that only touch faces do
                        // not count; a probe ending at 5.005 next to a solid starting at 5.0 is
                        // rejected.
                        if (probe.X1 - 0.01f <= s.X0 || probe.X0 + 0.01f >= s.X1) continue;
                        if (probe.Y1 - 0.01f <= s.Y0 || probe.Y0 + 0.01f >= s.Y1) continue;
                        if (probe.Z1 - 0.01f <= s.Z0 || probe.Z0 + 0.01f >= s.Z1) continue;
                        // If neither side has a polygon, the box overlap decides; otherwise the
                        // two footprints are compared with the same 0.01 tolerance.
                        if ((probe.Poly == null && s.Poly == null
                             || Solid.PolysOverlap(probe.Footprint(), s.Footprint(), 0.01f))) return true;
                    }
        return false;
    }

    /// <summary>
    /// True if the straight line between two points passes through a blocking
    /// solid (animals excluded) before it comes within <paramref name="margin"/>
    /// of the target.
    /// </summary>
    public bool SegmentBlocked(float ox, float oy, float oz,
        float tx, float ty, float tz, float margin = 0.2f)
    {
        float dx = tx - ox, dy = ty - oy, dz = tz - oz;
        float dist = MathF.Sqrt(dx * dx + dy * dy + dz * dz);
        // The direction is normalised so RaySolid's distances share units with dist; a target
        // closer than 1e-3, or no farther than margin, is never blocked.
        if (dist < 1e-3f) return false;
        dx /= dist; dy /= dist; dz /= dist;
        // Hits count only before this point: with dist 10 and margin 0.2, only hits strictly
        // between 0.01 and 9.8 block.
        float end = dist - margin;
        if (end <= 0) return false;

        _stamp++;
        long last = long.MinValue;
        // Samples the horizontal path every 0.5 to find cells; t runs half a step past dist and is
        // clamped, so the target's own cell is always visited.
        for (float t = 0; t <= dist + 0.5f; t += 0.5f)
        {
            float tt = MathF.Min(t, dist);
            long key = Key(CellOf(ox + dx * tt), CellOf(oz + dz * tt));
            // Consecutive samples in the same cell are skipped, and the stamp stops a solid from
            // being tested again in a later cell.
            if (key == last) continue;
            last = key;
            if (!_cells.TryGetValue(key, out var list)) continue;
            foreach (var s in list)
            {
                if (s.Stamp == _stamp) continue;
                s.Stamp = _stamp;
                if (!s.Enabled || !s.BlocksMove || s.Kind == SolidKind.Animal) continue;
                if (!RaySolid(s, ox, oy, oz, dx, dy, dz, out float d)) continue;
                // Hits at 0.01 or less are ignored, which includes the zero distance the ray tests
                // report when the origin is inside a solid.
                if (d > 0.01f && d < end) return true;
            }
        }
        return false;
    }

    /// <summary>How many solids lie within reach of the segment from
    /// (ox,oz) to (tx,tz), each grown by <paramref name="pad"/> (a negative
    /// pad skips the solid). Each solid is counted at most once.</summary>
    public int CountAlong(float ox, float oz, float tx, float tz, Func<Solid, float> pad, float maxPad = 2f)
    {
        float vx = tx - ox, vz = tz - oz;
        float l2 = vx * vx + vz * vz;
        // One sample per 3 m, plus the end point: a 10 m segment gives steps = 4 and samples at f
        // = 0, 0.25, 0.5, 0.75 and 1.
        int steps = (int)(MathF.Sqrt(l2) / 3f) + 1;
        int count = 0;
        // One stamp covers the whole walk, so each solid is tested against the full segment once,
        // even when several samples reach its cells.
        _stamp++;
        for (int i = 0; i <= steps; i++)
        {
            float f = (float)i / steps;
            float px = ox + vx * f, pz = oz + vz * f;
            // Each sample searches cells within maxPad of it; a solid is found only if one of its
            // cells falls in that range for some sample.
            for (int cx = CellOf(px - maxPad); cx <= CellOf(px + maxPad); cx++)
                for (int cz = CellOf(pz - maxPad); cz <= CellOf(pz + maxPad); cz++)
                    if (_cells.TryGetValue(Key(cx, cz), out var list))
                        foreach (var s in list)
                        {
                            if (s.Stamp == _stamp) continue;
                            s.Stamp = _stamp;
                            float pad2 = pad(s);
                            if (pad2 < 0) continue;
                            float sx = (s.X0 + s.X1) * 0.5f, sz = (s.Z0 + s.Z1) * 0.5f;
                            // Treats each solid as a circle at its bounds' centre, with radius
                            // BaseR + HalfLen + pad.
                            float r = s.BaseR + s.HalfLen + pad2;
                            // Projects the centre onto the segment, clamped to its ends; a
                            // zero-length segment uses the start point.
                            float t = l2 > 1e-6f ? Math.Clamp(((sx - ox) * vx + (sz - oz) * vz) / l2, 0f, 1f) : 0f;
                            float dxp = ox + vx * t - sx, dzp = oz + vz * t - sz;
                            // Counts the solid when the closest point on the segment lies strictly
                            // inside that circle.
                            if (dxp * dxp + dzp * dzp < r * r) count++;
                        }
        }
        return count;
    }

    /// <summary>Would a body standing with feet at (x,y,z) overlap the probe?</summary>
    public bool Overlaps(Solid probe, float x, float y, float z)
    {
        // Body radius 0.35 and height 1.8, the same sizes ResolveMove uses by default; the height
        // band test is strict at both ends.
        float r = 0.35f;
        if (probe.Poly != null)
            return y + 1.8f > probe.Y0 && y < probe.Y1
                && Solid.PolyDistance(probe.Poly, x, z, out _, out _, out _, out _) < r;
        // A box probe is grown by the radius along each axis, so its corners are tested as squares
        // rather than rounded.
        return x + r > probe.X0 && x - r < probe.X1 && z + r > probe.Z0 && z - r < probe.Z1
            && y + 1.8f > probe.Y0 && y < probe.Y1;
    }

    // -- Queries shared by visibility/weapon/line-of-sight ------------

    /// <summary>Can a body stand with feet at y at this spot?</summary>
    public bool FitsPlayer(float x, float y, float z)
        => !BandBlocked(x, z, y + 0.05f, y + 1.8f);

    /// <summary>
    /// True if an enabled blocking solid overlaps the body's footprint at
    /// (x,z) within the height band [y0, y1).
    /// </summary>
    private bool BandBlocked(float x, float z, float y0, float y1)
    {
        // Footprint 0.02 narrower than the 0.35 radius PushOut uses, so a body just pushed out to
        // 0.35 from a solid does not read as blocked by it.
        float rad = 0.35f - 0.02f;
        int c0 = CellOf(x - rad), c1 = CellOf(x + rad), d0 = CellOf(z - rad), d1 = CellOf(z + rad);
        _stamp++;
        for (int cx = c0; cx <= c1; cx++)
            for (int cz = d0; cz <= d1; cz++)
                if (_cells.TryGetValue(Key(cx, cz), out var list))
                    foreach (var s in list)
                    {
                        if (s.Stamp == _stamp) continue;
                        s.Stamp = _stamp;
                        if (!s.BlocksMove || !s.Enabled) continue;
                        // The band is half-open: a solid whose top equals y0 or whose base equals
                        // y1 does not count.
                        if (s.Y1 <= y0 || s.Y0 >= y1) continue;
                        // A sloped solid is judged by its surface height at
                        // this spot, not by its bounding band.
                        if (s.Planes != null && ContactTop(s, x, z) <= y0) continue;
                        // Round solids are measured by their cross-section at the bottom of the
                        // band.
                        if (!FootprintOverlaps(s, x, z, rad, s.RadiusAt(y0))) continue;
                        return true;
                    }
        return false;
    }

    /// <summary>
    /// Same push with no dome lift and no body skipping; the movable result is discarded.
    /// </summary>
    public bool PushCircle(ref float x, ref float z, float y0, float y1, float r, int ignoreEntity,
        out float nx, out float nz)
        => PushCircle(ref x, ref z, y0, y1, r, ignoreEntity, 0f, out nx, out nz, out _);

    /// <summary>
    /// Pushes a circle of radius <paramref name="r"/> out of every blocking
    /// solid in the band [y0, y1) and returns the push direction.
    /// <paramref name="movable"/> is the heaviest body with mass that
    /// displaced the circle, or null if a fixed solid (no mass) displaced it.
    /// </summary>
    public bool PushCircle(ref float x, ref float z, float y0, float y1, float r, int ignoreEntity,
        float domeLift, out float nx, out float nz, out Solid movable, bool skipBodies = false)
    {
        // Keeps the start position so the total displacement can be reported as the push
        // direction.
        float ox = x, oz = z;
        movable = null;
        bool clearedAMover = false;
        for (int iter = 0; iter < 2; iter++)
        {
            // Two passes as in ResolveMove, each over the cells under the circle's current
            // position with a fresh stamp.
            int c0 = CellOf(x - r), c1 = CellOf(x + r), d0 = CellOf(z - r), d1 = CellOf(z + r);
            _stamp++;
            for (int cx = c0; cx <= c1; cx++)
                for (int cz = d0; cz <= d1; cz++)
                    if (_cells.TryGetValue(Key(cx, cz), out var list))
                        foreach (var s in list)
                        {
                            if (s.Stamp == _stamp) continue;
                            s.Stamp = _stamp;
                            if (!s.BlocksMove || !s.Enabled) continue;
                            // ignoreEntity exempts only vehicles here; a solid of another kind
                            // with the same id still pushes.
                            if (s.Kind == SolidKind.Vehicle && s.EntityId == ignoreEntity) continue;
                            if (skipBodies && (s.Boxed || s.Kind == SolidKind.Animal)) continue;
                            // Domes are judged from y0 + domeLift, so a positive lift lets the
                            // circle pass over domes whose tops are below that height.
                            float solidBase = s.Dome ? y0 + domeLift : y0;
                            if (s.Y1 <= solidBase || s.Y0 >= y1) continue;
                            if (s.Planes != null && ContactTop(s, x, z) <= solidBase) continue;

                            float px = x, pz = z;
                            PushOut(s, ref x, ref z, r, s.RadiusAt(solidBase));
                            // Only solids that actually moved the circle take part in choosing
                            // between fixed and movable.
                            if (px == x && pz == z) continue;
                            // A fixed solid wins outright; among bodies, the
                            // heaviest one is reported.
                            if (s.Mass <= 0)
                            {
                                // A mass of zero or less counts as fixed; one such push in either
                                // pass sets movable to null at the end.
                                clearedAMover = true;
                            }
                            else if (movable == null || s.Mass > movable.Mass)
                            {
                                // Only a strictly heavier body replaces the current one, so on
                                // equal mass the first body met is kept.
                                movable = s;
                            }
                        }
        }
        if (clearedAMover) movable = null;
        nx = x - ox; nz = z - oz;
        float d = MathF.Sqrt(nx * nx + nz * nz);
        // A displacement below 1e-5 counts as no push: the normal is zero and the method returns
        // false.
        if (d < 1e-5f) { nx = nz = 0; return false; }
        // Normalised, so nx and nz give the net push direction, not its length.
        nx /= d; nz /= d;
        return true;
    }

    /// <summary>
    /// Enabled boxed bodies whose bounds touch (x0,x1)x(z0,z1) and whose band
    /// overlaps [y0,y1), written into <paramref name="into"/>; returns the count.
    /// </summary>
    public int Bodies(float x0, float x1, float z0, float z1, float y0, float y1, int ignoreEntity, Solid[] into)
    {
        int n = 0;
        int c0 = CellOf(x0), c1 = CellOf(x1), d0 = CellOf(z0), d1 = CellOf(z1);
        _stamp++;
        for (int cx = c0; cx <= c1; cx++)
            for (int cz = d0; cz <= d1; cz++)
                if (_cells.TryGetValue(Key(cx, cz), out var list))
                    foreach (var s in list)
                    {
                        if (s.Stamp == _stamp) continue;
                        s.Stamp = _stamp;
                        if (!s.Boxed || !s.Enabled) continue;
                        // ignoreEntity is matched on any kind of solid here, not only vehicles.
                        if (s.EntityId == ignoreEntity) continue;
                        // Edges that exactly touch the rectangle count, while the Y band below
                        // excludes solids that only touch it.
                        if (s.X1 < x0 || s.X0 > x1 || s.Z1 < z0 || s.Z0 > z1) continue;
                        if (s.Y1 <= y0 || s.Y0 >= y1) continue;
                        // Stops storing once into is full, and the count stops with it, so the
                        // result never exceeds into.Length; any further bodies are dropped.
                        if (n < into.Length) into[n++] = s;
                    }
        return n;
    }

    /// <summary>Move a circle OUT of one solid by the shape's own algebra.</summary>
    private static void PushOut(Solid s, ref float x, ref float z, float r, float roundR)
    {
        // PolyDistance is negative inside the outline. A circle outside but within r is placed at
        // distance r along the normal from the nearest point; one inside moves r - d along the
        // normal, so d = -0.2 with r = 0.35 moves it 0.55.
        if (s.Poly != null)
        {
            float d = Solid.PolyDistance(s.Poly, x, z, out float qx, out float qz, out float nx, out float nz);
            if (d >= r) return;
            if (d > 1e-5f) { x = qx + nx * r; z = qz + nz * r; }
            else { x += nx * (r - d); z += nz * (r - d); }
            return;
        }
        if (s.Circles != null)
        {
            // Capsules (CircleStride floats each) are resolved one after another on the updated
            // position, so each later capsule sees where the earlier ones pushed the circle.
            for (int i = 0; i + 4 < s.Circles.Length; i += 5)
            {
                NearOnCapsule(s.Circles, i, x, z, out float nx2, out float nz2);
                float reach = s.Circles[i + 4] + r, dxc = x - nx2, dzc = z - nz2;
                float d2 = dxc * dxc + dzc * dzc;
                if (d2 >= reach * reach) continue;
                float d3 = MathF.Sqrt(d2);
                // A centre exactly on the axis has no direction to push along, so it is pushed
                // along +x.
                if (d3 < 1e-4f) { x = nx2 + reach; continue; }
                x = nx2 + dxc / d3 * reach; z = nz2 + dzc / d3 * reach;
            }
            return;
        }
        if (s.Round)
        {
            // A negative roundR leaves the position unchanged.
            if (roundR < 0) return;
            s.Near(x, z, out float nx, out float nz);
            float reach = roundR + r, dx = x - nx, dz = z - nz;
            float d2 = dx * dx + dz * dz;
            if (d2 >= reach * reach) return;
            float d = MathF.Sqrt(d2);
            if (d < 1e-4f) { x = nx + reach; return; }
            x = nx + dx / d * reach; z = nz + dz / d * reach;
            return;
        }

        // Nearest point of the box to the centre; a centre outside the box but within r is pushed
        // to exactly r from that point.
        float px = Math.Clamp(x, s.X0, s.X1), pz = Math.Clamp(z, s.Z0, s.Z1);
        float dx2 = x - px, dz2 = z - pz;
        float dist2 = dx2 * dx2 + dz2 * dz2;
        if (dist2 >= r * r) return;                       // no overlap
        if (dist2 > 1e-6f)
        {
            float dist = MathF.Sqrt(dist2);
            x = px + dx2 / dist * r; z = pz + dz2 / dist * r;
            return;
        }
        // A centre inside the box leaves through the nearest face, with ties going to -x, then +x,
        // -z and +z; in a 0..4 box at (1, 3), dxl and dzp are both 1, so x becomes -0.35.
        float dxl = x - s.X0, dxr = s.X1 - x, dzn = z - s.Z0, dzp = s.Z1 - z;
        float m = MathF.Min(MathF.Min(dxl, dxr), MathF.Min(dzn, dzp));
        if (m == dxl) x = s.X0 - r;
        else if (m == dxr) x = s.X1 + r;
        else if (m == dzn) z = s.Z0 - r;
        else z = s.Z1 + r;
    }

    private static float ContactTop(Solid s, float x, float z)
    {
        // Inside the outline the surface is read at (x, z); outside, it is read at the nearest
        // outline point, so a body beside a sloped solid meets the height of the closest edge.
        bool inside = Solid.PolyDistance(s.Poly, x, z, out float nx, out float nz, out _, out _) <= 0;
        return inside ? s.TopAt(x, z) : s.TopAt(nx, nz);
    }

    /// <summary>
    /// Nearest point to (x,z) on the capsule segment starting at index
    /// <paramref name="i"/> of <paramref name="c"/>.
    /// </summary>
    public static void NearOnCapsule(float[] c, int i, float x, float z, out float px, out float pz)
    {
        float ax = c[i], az = c[i + 1];
        float dx = c[i + 2] - ax, dz = c[i + 3] - az;
        float l2 = dx * dx + dz * dz;
        // The projection parameter is clamped to [0, 1]; a segment shorter than 1e-4 returns its
        // start point.
        float t = l2 > 1e-8f ? Math.Clamp(((x - ax) * dx + (z - az) * dz) / l2, 0f, 1f) : 0f;
        px = ax + dx * t; pz = az + dz * t;
    }

    private static bool FootprintOverlaps(Solid s, float x, float z, float r, float roundR)
    {
        // Follows PushOut's shape order but only tests and moves nothing; every comparison is
        // strict, so touching is not overlap.
        if (s.Poly != null)
            return Solid.PolyDistance(s.Poly, x, z, out _, out _, out _, out _) < r;
        if (s.Circles != null)
        {
            for (int i = 0; i + 4 < s.Circles.Length; i += 5)
            {
                NearOnCapsule(s.Circles, i, x, z, out float nx, out float nz);
                if ((x - nx) * (x - nx) + (z - nz) * (z - nz)
                    < (s.Circles[i + 4] + r) * (s.Circles[i + 4] + r)) return true;
            }
            return false;
        }
        if (s.Round)
        {
            if (roundR < 0) return false;
            s.Near(x, z, out float nx, out float nz);
            return (x - nx) * (x - nx) + (z - nz) * (z - nz) < (roundR + r) * (roundR + r);
        }
        float px = Math.Clamp(x, s.X0, s.X1), pz = Math.Clamp(z, s.Z0, s.Z1);
        return (x - px) * (x - px) + (z - pz) * (z - pz) < r * r;
    }

    /// <summary>Is there headroom for a body standing at (x,y,z)?</summary>
    public bool CanStand(float x, float y, float z)
        => !BandBlocked(x, z, y + 0.8f, y + 1.8f);

    /// <summary>
    /// Would a body whose head is at newY+height hit something that wasn't
    /// already touching its head before the move?
    /// </summary>
    public bool HeadBlocked(float x, float oldY, float newY, float z, float height)
    {
        float rad = 0.35f - 0.02f;
        // Uses the same narrowed footprint as BandBlocked; oldHeadMin reaches 0.01 below the old
        // head top.
        float oldHeadMin = oldY + height - 0.01f;
        float newHeadMax = newY + height;
        int c0 = CellOf(x - rad), c1 = CellOf(x + rad), d0 = CellOf(z - rad), d1 = CellOf(z + rad);
        _stamp++;
        for (int cx = c0; cx <= c1; cx++)
            for (int cz = d0; cz <= d1; cz++)
                if (_cells.TryGetValue(Key(cx, cz), out var list))
                    foreach (var s in list)
                    {
                        if (s.Stamp == _stamp) continue;
                        s.Stamp = _stamp;
                        if (!s.BlocksMove || !s.Enabled) continue;
                        // Only bases in [old head - 0.01, new head) count: with oldY 0, newY 0.3
                        // and height 1.8 that range is 1.79 to 2.1, so solids whose base is
                        // already below the old head are ignored.
                        if (s.Y0 < oldHeadMin || s.Y0 >= newHeadMax) continue;
                        // Probe the solid's underside at body radius
                        if (!FootprintOverlaps(s, x, z, rad, s.RadiusAt(s.Y0))) continue;
                        return true;
                    }
        return false;
    }

    /// <summary>Height of the ground or platform a body at this height stands on.</summary>
    public float GroundHeight(float x, float z, float y)
        => Ground(x, z, y, -1f, out _, out _);

    /// <summary>Ray test against the grid's solids and the height field.</summary>
    public bool Raycast(float ox, float oy, float oz, float dx, float dy, float dz,
        float max, out RayHit hit, bool touchOpenDoors = false, bool blockersOnly = false)
    {
        // Distance starts at MaxValue, the no-hit mark checked after both passes.
        hit = new RayHit { Distance = float.MaxValue };
        _stamp++;

        int cx = CellOf(ox), cz = CellOf(oz);
        int stepX = dx > 0 ? 1 : -1;
        int stepZ = dz > 0 ? 1 : -1;
        float adx = MathF.Abs(dx), adz = MathF.Abs(dz);
        // Grid walk: tDelta is the ray distance needed to cross one cell on each axis, and next is
        // the distance to the first boundary; from x = 1 (cell 0) with dx = 0.6, nextX = (6 - 1) /
        // 0.6 ≈ 8.33 and tDeltaX = 10.
        float tDeltaX = adx > 1e-6f ? CellSize / adx : float.PositiveInfinity;
        float tDeltaZ = adz > 1e-6f ? CellSize / adz : float.PositiveInfinity;
        float nextX = adx > 1e-6f ? ((cx + (dx > 0 ? 1 : 0)) * CellSize - ox) / dx : float.PositiveInfinity;
        float nextZ = adz > 1e-6f ? ((cz + (dz > 0 ? 1 : 0)) * CellSize - oz) / dz : float.PositiveInfinity;

        float tCell = 0f;

        // Stops after 256 cells, past max, or once the next cell starts beyond the nearest hit;
        // until then, a solid first met in a later cell can still give a closer hit.
        for (int step = 0; step < 256 && tCell <= max && tCell < hit.Distance; step++)
        {
            if (_cells.TryGetValue(Key(cx, cz), out var list))
            {
                foreach (var s in list)
                {
                    if (s.Stamp == _stamp) continue;
                    s.Stamp = _stamp;
                    // Disabled solids can be hit only when touchOpenDoors is set.
                    if (!s.Enabled && !touchOpenDoors) continue;
                    // Animals never stop a ray.
                    if (s.Kind == SolidKind.Animal) continue;
                    // Sight queries only count enabled, opaque blockers.
                    if (blockersOnly && (!s.BlocksMove || !s.Enabled || s.SeeThrough)) continue;
                    // A solid containing the origin is skipped, so a ray starting inside it finds
                    // the next surface instead.
                    if (Contains(s, ox, oy, oz)) continue;
                    if (RaySolid(s, ox, oy, oz, dx, dy, dz, out float d) && d <= max && d < hit.Distance)
                    {
                        hit.Distance = d; hit.Solid = s;
                    }
                }
            }
            if (nextX < nextZ) { tCell = nextX; nextX += tDeltaX; cx += stepX; }
            else { tCell = nextZ; nextZ += tDeltaZ; cz += stepZ; }
        }

        // March the terrain in 0.5m steps up to the nearest solid hit.
        float lim = MathF.Min(max, hit.Distance);
        // Samples the terrain every 0.5 up to the nearest solid hit or max; the first sample below
        // the height field replaces the hit at that sample's distance and clears Solid.
        for (float t = 0; t <= lim; t += 0.5f)
        {
            if (oy + dy * t < Field.Sample(ox + dx * t, oz + dz * t))
            {
                hit.Distance = t; hit.Solid = null; break;
            }
        }

        // Neither a solid nor the terrain was hit.
        if (hit.Distance == float.MaxValue) return false;
        // The hit point assumes Distance was measured along this same direction; LineOfSight
        // passes a unit vector, so there Distance is in metres.
        hit.X = ox + dx * hit.Distance;
        hit.Y = oy + dy * hit.Distance;
        hit.Z = oz + dz * hit.Distance;
        return true;
    }

    private static bool Contains(Solid s, float x, float y, float z)
    {
        if (y <= s.Y0 || y >= s.Y1) return false;
        if (s.Poly != null)
        {
            float d = Solid.PolyDistance(s.Poly, x, z, out _, out _, out _, out _);
            return y < s.TopAt(x, z) && d < 0;
        }
        if (s.Round)
        {
            s.Near(x, z, out float cx, out float cz);
            float r = s.RadiusAt(y);
            return (x - cx) * (x - cx) + (z - cz) * (z - cz) < r * r;
        }
        return x > s.X0 && x < s.X1 && z > s.Z0 && z < s.Z1;
    }

    /// <summary>
    /// True if an eye at (ox,oy,oz) can see a point at (tx,ty,tz): the ray hits
    /// nothing before it reaches the point, or hits the target itself.
    /// </summary>
    public bool LineOfSight(float ox, float oy, float oz, float tx, float ty, float tz, Solid target)
    {
        float dx = tx - ox, dy = ty - oy, dz = tz - oz;
        float dist = MathF.Sqrt(dx * dx + dy * dy + dz * dz);
        // A point closer than 0.001 counts as visible.
        if (dist < 0.001f) return true;
        dx /= dist; dy /= dist; dz /= dist;

        // blockersOnly ignores disabled, non-blocking and see-through solids; if nothing is hit,
        // the point is visible.
        if (!Raycast(ox, oy, oz, dx, dy, dz, dist, out RayHit hit, false, true)) return true;
        // Also visible when the first hit is the target itself or lies within 0.05 of the point.
        return hit.Solid == target || hit.Distance >= dist - 0.05f;
    }

    // -- Ray casting ---------------------------------------------------

    public static bool RayBox(Solid s, float ox, float oy, float oz,
        float dx, float dy, float dz, out float dist)
        => RayAabb(s.X0, s.X1, s.Y0, s.Y1, s.Z0, s.Z1, ox, oy, oz, dx, dy, dz, out dist);

    /// <summary>
    /// Picks the ray test by shape, in this order: capsules, polygon hull, plain box for non-domes,
    /// then domes.
    /// </summary>
    public static bool RaySolid(Solid s, float ox, float oy, float oz,
        float dx, float dy, float dz, out float dist)
    {
        if (s.Circles != null)
            return RayCircles(s, ox, oy, oz, dx, dy, dz, out dist);
        if (s.Poly != null)
            return RayHull(s, ox, oy, oz, dx, dy, dz, out dist);
        if (!s.Dome) return RayBox(s, ox, oy, oz, dx, dy, dz, out dist);

        // Elongated domes are sampled as a row of domes along their axis.
        if (s.HalfLen > 0f)
        {
            float r = s.SegR, cx = s.CentreX, cz = s.CentreZ;
            // Keeps the dome spacing at DomeStep times the radius: HalfLen 2 and r 1 give n = 9
            // domes, 0.5 apart, and never fewer than two.
            int n = Math.Max(2, (int)MathF.Ceiling(2f * s.HalfLen / (DomeStep * r)) + 1);
            dist = float.MaxValue;
            for (int i = 0; i < n; i++)
            {
                // Offsets run from -HalfLen to +HalfLen along the axis, with both ends included.
                float o = -s.HalfLen + 2f * s.HalfLen * i / (n - 1);
                if (NodeShape.RayDome(cx + s.AxisX * o, cz + s.AxisZ * o, r, s.Y0, s.Y1,
                        ox, oy, oz, dx, dy, dz, out float d2) && d2 < dist) dist = d2;
            }
            return dist < float.MaxValue;
        }
        // A plain dome uses half its X width as its radius.
        return NodeShape.RayDome(s.CentreX, s.CentreZ, (s.X1 - s.X0) * 0.5f, s.Y0, s.Y1,
            ox, oy, oz, dx, dy, dz, out dist);
    }

    /// <summary>
    /// Ray vs the union of vertical capsules: each segment is sampled as a
    /// row of circles, clipped to the solid's height band.
    /// </summary>
    private static bool RayCircles(Solid s, float ox, float oy, float oz,
        float dx, float dy, float dz, out float dist)
    {
        dist = float.MaxValue;
        // a2 is the squared horizontal part of the direction; the circle tests below work in the
        // x-z plane only.
        float a2 = (dx * dx + dz * dz);
        for (int i = 0; i + 4 < s.Circles.Length; i += 5)
        {
            float x0 = s.Circles[i], z0 = s.Circles[i + 1];
            float x1 = s.Circles[i + 2], z1 = s.Circles[i + 3], r = s.Circles[i + 4];
            float seg = MathF.Sqrt((x1 - x0) * (x1 - x0) + (z1 - z0) * (z1 - z0));
            // Circles along each capsule are spaced at most r apart, with r floored at 0.05: a 3 m
            // segment with r 0.5 gives 7 circles.
            int n = seg < 1e-4f ? 1 : (int)MathF.Ceiling(seg / MathF.Max(0.05f, r)) + 1;
            for (int j = 0; j < n; j++)
            {
                float f = n == 1 ? 0f : (float)j / (n - 1);
                float mx = x0 + (x1 - x0) * f, mz = z0 + (z1 - z0) * f;
                float rx = ox - mx, rz = oz - mz;
                float cq = rx * rx + rz * rz - r * r;
                float d;
                // An origin already inside the circle horizontally gives distance 0.
                if (cq <= 0) d = 0;
                else
                {
                    // A vertical ray that starts outside the circle never enters it horizontally.
                    if (a2 < 1e-9f) continue;
                    float b = rx * dx + rz * dz;
                    float disc = b * b - a2 * cq;
                    // b ≥ 0 means the ray is moving away from or past the centre; otherwise the
                    // smaller root is the entry distance.
                    if (b >= 0 || disc < 0) continue;
                    d = (-b - MathF.Sqrt(disc)) / a2;
                }
                float hy = oy + dy * d;                 // clip to the band near the caps
                if (hy < s.Y0 || hy > s.Y1)
                {
                    if (MathF.Abs(dy) < 1e-6f) continue;
                    // If the side hit falls outside the height band, the ray's crossing of the
                    // nearer cap plane is used instead, provided it comes no earlier than the side
                    // hit and lies inside the circle.
                    float tb = ((hy > s.Y1 ? s.Y1 : s.Y0) - oy) / dy;
                    if (tb < d) continue;
                    float px = rx + dx * tb, pz = rz + dz * tb;
                    if (px * px + pz * pz > r * r) continue;
                    d = tb;
                }
                if (d < dist) dist = d;
            }
        }
        // On a miss, returns false with dist set to 0.
        if (dist == float.MaxValue) { dist = 0; return false; }
        return true;
    }

    private static bool RayHull(Solid s, float ox, float oy, float oz,
        float dx, float dy, float dz, out float dist)
    {
        float tmin = 0f, tmax = float.MaxValue;
        // Clip keeps the part of the ray where f0 + fd·t ≤ 0, narrowing [tmin, tmax]; a ray
        // parallel to the plane passes only if its origin already satisfies the condition.
        bool Clip(float f0, float fd)
        {
            if (MathF.Abs(fd) < 1e-9f) return f0 <= 0f;
            float t = -f0 / fd;
            if (fd > 0f) { if (t < tmax) tmax = t; }
            else { if (t > tmin) tmin = t; }
            return tmin <= tmax;
        }
        dist = 0f;
        // The first two half-spaces keep y between Y0 and Y1.
        if (!Clip(s.Y0 - oy, -dy) || !Clip(oy - s.Y1, dy)) return false;
        var p = s.Poly;
        int n = p.Length / 2;
        for (int i = 0; i < n; i++)
        {
            int j = (i + 1) % n;
            float ex = p[2 * i], ez = p[2 * i + 1];
            // The edge normal (Δz, -Δx) faces outward when the outline winds counter-clockwise in
            // the (x, z) plane, which this test depends on; the ray must stay inside every edge.
            float nx = p[2 * j + 1] - ez, nz = -(p[2 * j] - ex);
            if (!Clip((ox - ex) * nx + (oz - ez) * nz, dx * nx + dz * nz)) return false;
        }
        if (s.Planes != null)
            for (int i = 0; i + 2 < s.Planes.Length; i += 3)
            {
                float nx = s.Planes[i], ny = s.Planes[i + 1], d = s.Planes[i + 2];
                // Each triple a, b, c adds a surface y = a + b·x + c·z that the ray must stay at
                // or below.
                if (!Clip(oy - nx - ny * ox - d * oz, dy - ny * dx - d * dz)) return false;
            }
        // Entry distance, which is 0 when the origin is already inside.
        dist = tmin;
        return true;
    }

    /// <summary>Slab method. Returns the distance to the nearest face it enters.</summary>
    public static bool RayAabb(float x0, float x1, float y0, float y1, float z0, float z1,
        float ox, float oy, float oz, float dx, float dy, float dz, out float dist)
    {
        float tmin = 0f, tmax = float.MaxValue;
        dist = 0;
        // Intersects the three axis slabs; tmin starts at 0, so a box behind the origin misses and
        // an origin inside returns 0.
        if (!Slab(x0, x1, ox, dx, ref tmin, ref tmax)) return false;
        if (!Slab(y0, y1, oy, dy, ref tmin, ref tmax)) return false;
        if (!Slab(z0, z1, oz, dz, ref tmin, ref tmax)) return false;
        return Result(tmin, out dist);
    }

    private static bool Result(float tmin, out float dist) { dist = tmin; return true; }

    private static bool Slab(float min, float max, float o, float d, ref float tmin, ref float tmax)
    {
        // A ray parallel to the slab hits only if its origin lies between the two faces.
        if (MathF.Abs(d) < 1e-6f) return o >= min && o <= max;
        float t1 = (min - o) / d, t2 = (max - o) / d;
        // Orders the two crossings so t1 is the entry, whatever the sign of d.
        if (t1 > t2) (t1, t2) = (t2, t1);
        if (t1 > tmin) tmin = t1;
        if (t2 < tmax) tmax = t2;
        return tmin <= tmax;
    }
}
