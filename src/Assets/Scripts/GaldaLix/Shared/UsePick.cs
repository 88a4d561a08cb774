using System.Collections.Generic;

namespace GaldaLix.Shared
{
    /// <summary>
    /// One thing the "use" action could act on this frame. All sources are
    /// collapsed into one list so the winner is a single rule.
    /// </summary>
    public struct UseCandidate
    {
        public UseSource Source;
        // The two questions a target can answer — where it IS, and whether a ray
        // from the crosshair happens to cross it.
        public bool RayHit;
        public float RayDistance;
        public float AngleDeg;       // off the view, 0 = dead centre
        public float Distance;       // metres from the eyes
        // True when the target is within the range a player may use it from,
        // whether or not the centre line shows it.
        public bool Proximity;
        public int Id;

        public static UseCandidate Ray(UseSource src, float dist, int id = 0) => new UseCandidate
        {
            Source = src, RayHit = true, RayDistance = dist, AngleDeg = 0f, Distance = dist, Id = id,
        };
    }

    /// <summary>
    /// The ONE rule for which target a use resolves to.
    /// </summary>
    public static class UsePick
    {
        public const float AimCone = 12f;   // degrees off the view axis

        /// <summary>
        /// Crosshair first — the nearest ray hit wins. Then targets in reach inside
        /// the aim cone, most centred first (closer wins a tie). Then targets in
        /// reach alone, nearest first. -1 when nothing qualifies.
        /// </summary>
        public static int Choose(IReadOnlyList<UseCandidate> c, float cone = AimCone)
        {
            int best = -1;
            for (int i = 0; i < c.Count; i++)
            {
                if (!c[i].RayHit || c[i].Source == UseSource.None)
                    continue;
                if (best < 0 || c[i].RayDistance < c[best].RayDistance)
                    best = i;
            }
            if (best >= 0)
                return best;

            for (int i = 0; i < c.Count; i++)
            {
                if (!c[i].Proximity || c[i].Source == UseSource.None)
                    continue;
                if (c[i].AngleDeg > cone)
                    continue;
                if (best < 0 || c[i].AngleDeg < c[best].AngleDeg - 0.001f
                             || (System.MathF.Abs(c[i].AngleDeg - c[best].AngleDeg) <= 0.001f
                                 && c[i].Distance < c[best].Distance))
                    best = i;
            }
            if (best >= 0)
                return best;

            for (int i = 0; i < c.Count; i++)
            {
                if (!c[i].Proximity || c[i].Source == UseSource.None)
                    continue;
                if (best < 0 || c[i].Distance < c[best].Distance)
                    best = i;
            }
            return best;
        }

        /// <summary>Angle off the view axis from an origin to a point, in degrees.</summary>
        public static float AngleTo(float ox, float oy, float oz, float dx, float dy, float dz,
                                    float px, float py, float pz)
        {
            float tx = px - ox, ty = py - oy, tz = pz - oz;
            float len = System.MathF.Sqrt(tx * tx + ty * ty + tz * tz);
            if (len < 1e-4f)
                return 0f;
            float d = (tx * dx + ty * dy + tz * dz) / len;
            return System.MathF.Acos(System.Math.Clamp(d, -1f, 1f)) * 180f / System.MathF.PI;
        }
    }
}
