using System;

namespace GaldaLix.Shared
{
    public static class WeakSpot
    {
        public const float Radius = .25f;
        public const float ServerSlack = .12f;
        public const int Multiplier = 2;
        /// <summary>50 degrees either side of the swing's bearing.</summary>
        private const float Spread = 0.87266463f;

        /// <summary>
        /// Distance band, in metres, that a mark picked by PickNear should keep from the
        /// mark it grows from.
        /// </summary>
        public const float NearMin = .25f, NearMax = .45f;

        /// <summary>How far a mark may stray from the swing's bearing.</summary>
        public const float Facing = MathF.PI / 3f;

        /// <summary>The narrower allowance used for trees.</summary>
        public const float TreeFacing = MathF.PI / 6f;

        /// <summary>Default allowance for FacesPoint: a half circle.</summary>
        public const float Hemisphere = MathF.PI / 2f;

        /// <summary>Every kind except bushes has weak spots.</summary>
        public static bool Has(NodeKind k) => k != NodeKind.Bush;

        public static float SurfaceRadius(NodeKind k) => k == NodeKind.Tree ? 0.2f : 1.1999999f;

        /// <summary>
        /// The surface point for one mark. angle is absolute atan2(x - node.X, z - node.Z) and
        /// height rises from node.Y. Up to eight seeded tries are made within Spread of toward;
        /// a tree takes the first, any other kind the first that lands on a usable face of its
        /// shape. If none does, the last try stands.
        /// </summary>
        public static void Pick(in NodeSpawn n, int seq, float toward, out float angle, out float height)
        {
            angle = toward;
            height = 0.5f;
            for (int step = 0; step < 8; step++)
            {
                angle = toward + (Hash01(n.Id, seq * 2 + 1 + step * 97) * 2f - 1f) * Spread;
                float level = Hash01(n.Id, seq * 2 + 2 + step * 97);
                if (n.Kind == NodeKind.Tree) { height = 0.6f + level * 1.2f; return; }
                height = NodeShapes.Top(in n) * (0.19f + level * 0.375f);
                if (NodeShapes.Radius(in n, angle, height) >= .3f && NodeShapes.Radius(in n, angle, height + .2f) > 0f)
                {
                    // Skip faces that point too far down or too far up.
                    NodeShapes.Normal(in n, angle, height, out _, out float ny, out _);
                    if (ny > -.35f && ny < .85f) return;
                }
            }
        }

        /// <summary>How far a mark may stray from the swing's bearing; narrower for trees.</summary>
        public static float FacingOf(NodeKind k) => k == NodeKind.Tree ? TreeFacing : Facing;

        /// <summary>
        /// The height band PickNear keeps marks in. Trees use a fixed band; other kinds
        /// follow their shape's base and top.
        /// </summary>
        public static void Band(in NodeSpawn n, out float lo, out float hi)
        {
            if (n.Kind == NodeKind.Tree) { lo = 0.5f; hi = 1.75f; return; }
            float top = NodeShapes.Top(in n);
            lo = MathF.Max(ServerSlack, NodeShape.Base(in n) + .1f);
            hi = MathF.Min(1.6f, top - .18f);
            if (hi < lo) lo = hi = (lo + hi) * .5f;
        }

        /// <summary>
        /// True when angle lies within the given allowance of the bearing from the node to
        /// (x, z).
        /// </summary>
        public static bool FacesPoint(in NodeSpawn n, float angle, float x, float z,
            float within = Hemisphere)
            => MathF.Abs(Wrap(angle - Toward(in n, x, z))) <= within + 1e-4f;

        public static float Wrap(float a) => MathF.IEEERemainder(a, MathF.PI * 2f);

        /// <summary>
        /// A mark near an earlier one. The earlier mark is clamped into the swing's cone and
        /// this node's height band, then 32 seeded probes are tried around it. Each probe is
        /// penalised for leaving the cone or band, for a surface that is missing or faces
        /// badly, and for a distance from the clamped mark outside NearMin..NearMax. The first
        /// probe without penalty wins, otherwise the one with the lowest penalty.
        /// </summary>
        public static void PickNear(in NodeSpawn n, int seq, float fromAngle, float fromHeight,
            float toward, out float angle, out float height)
        {
            Band(in n, out float lo, out float hi);
            float reach = n.Kind == NodeKind.Tree ? TreeFacing : Facing;
            float clamped = toward + Math.Clamp(MathF.IEEERemainder(fromAngle - toward, MathF.PI * 2f), -reach, reach);
            float clampedHeight = Math.Clamp(fromHeight, lo, hi);
            // A point off the shape falls back to the bottom of the band.
            if (n.Kind != NodeKind.Tree && NodeShapes.Radius(in n, clamped, clampedHeight) <= 0f)
                clampedHeight = lo;
            Position(in n, clamped, clampedHeight, out float cx, out float cy, out float cz);
            float fromRadius = MathF.Max(.15f, NodeShapes.Radius(in n, clamped, clampedHeight));
            float bestAngle = clamped, bestHeight = clampedHeight, best = float.MaxValue;
            for (int probe = 0; probe < 32; probe++)
            {
                float direction = Hash01(n.Id, seq * 131 + probe * 7 + 3) * MathF.PI * 2f;
                float length = .27f + Hash01(n.Id, seq * 131 + probe * 7 + 5) * .16f;
                float a = clamped + length * MathF.Cos(direction) / fromRadius;
                float h = clampedHeight + length * MathF.Sin(direction);
                float penalty = 0f;
                float off = MathF.Abs(Wrap(a - toward));
                if (off > reach) penalty += (off - reach) * 4f;
                if (h < lo) penalty += (lo - h) * 4f;
                else if (h > hi) penalty += (h - hi) * 4f;
                // Pulled back onto the cone and band rather than discarded.
                if (penalty > 0f)
                {
                    a = toward + Math.Clamp(Wrap(a - toward), -reach, reach);
                    h = Math.Clamp(h, lo, hi);
                }
                if (n.Kind != NodeKind.Tree)
                {
                    if (NodeShapes.Radius(in n, a, h) < Radius || NodeShapes.Radius(in n, a, h + .15f) <= 0f)
                        penalty += 2f;
                    NodeShapes.Normal(in n, a, h, out _, out float ny, out _);
                    if (ny < -.35f || ny > .85f) penalty += 1f;
                }
                Position(in n, a, h, out float px, out float py, out float pz);
                float miss = MathF.Sqrt((px - cx) * (px - cx) + (py - cy) * (py - cy) + (pz - cz) * (pz - cz));
                if (miss < Radius) penalty += (Radius - miss) * 6f;
                else if (miss > NearMax) penalty += (miss - NearMax) * 6f;
                if (penalty <= 0f) { angle = a; height = h; return; }
                if (penalty < best) { best = penalty; bestAngle = a; bestHeight = h; }
            }
            angle = bestAngle;
            height = bestHeight;
        }

        /// <summary>
        /// Turns a world point into the surface coordinates Pick and PickNear work in —
        /// angle measured from node.X/node.Z like Toward, height above node.Y.
        /// </summary>
        public static void ToSurface(in NodeSpawn n, float x, float y, float z, out float angle, out float height)
        {
            angle = MathF.Atan2(x - n.X, z - n.Z);
            height = y - n.Y;
        }

        /// <summary>Horizontal bearing from the node to a point.</summary>
        public static float Toward(in NodeSpawn n, float x, float z) => MathF.Atan2(x - n.X, z - n.Z);

        /// <summary>The world position of a surface point, for the client's badge.</summary>
        public static void Position(in NodeSpawn n, float angle, float height, out float x,
            out float y, out float z) => NodeShapes.Point(in n, angle, height, out x, out y, out z);

        /// <summary>
        /// True when a reported point lies within Radius + slack of the mark's surface point.
        /// </summary>
        public static bool IsHitAt(in NodeSpawn n, float angle, float height,
            float hx, float hy, float hz, float slack)
        {
            Position(in n, angle, height, out float x, out float y, out float z);
            float dx = hx - x, dy = hy - y, dz = hz - z;
            float reach = Radius + slack;
            return dx * dx + dy * dy + dz * dz <= reach * reach;
        }

        /// <summary>
        /// True when a ray from the origin along the given direction passes within
        /// Radius + slack of the mark, no further along it than reach + Radius + slack.
        /// </summary>
        public static bool IsHit(in NodeSpawn n, float angle, float height,
            float ox, float oy, float oz, float dx, float dy, float dz,
            float reach, float slack)
        {
            Position(in n, angle, height, out float nx, out float ny, out float nz);
            float tx = nx - ox, ty = ny - oy, tz = nz - oz;
            float along = tx * dx + ty * dy + tz * dz;
            if (along < 0f || along > reach + Radius + slack) return false;
            float px = tx - dx * along, py = ty - dy * along, pz = tz - dz * along;
            float r = Radius + slack;
            return px * px + py * py + pz * pz <= r * r;
        }

        // Deterministic hash of two ints to [0,1).
        private static float Hash01(int a, int b)
        {
            unchecked
            {
                uint h = (uint)(a * -1640531535 ^ b * -2048144777);
                h = (h ^ (h >> 15)) * 0x2C1B3C6D;
                h = (h ^ (h >> 12)) * 0x297A2D39;
                return ((h ^ (h >> 15)) & 0xFFFFFF) / 16777216f;
            }
        }
    }
}
