using System;

namespace GaldaLix.Shared
{
    /// <summary>
    /// Tunable sense constants shared by the spawn fairness check, and the pure
    /// cone math they are stated in.
    /// </summary>
    public static class Senses
    {
        /// <summary>Width of the blind cone behind a heading, in degrees.</summary>
        public const float RearBlindDegrees = 100f;

        /// <summary>Spawns stay beyond this ground distance OR off the player's
        /// screen.</summary>
        public const float SpawnHiddenDistance = 80f;
        /// <summary>Half-angle of the screen cone used by the spawn check.</summary>
        public const float SpawnViewHalfDegrees = 70f;
        /// <summary>Wait this long after a fairness reject, then re-place.</summary>
        public const float SpawnRetrySeconds = 5f;

        /// <summary>cos of the blind threshold (the angle from forward where the
        /// rear blind cone begins).</summary>
        public static readonly float RearBlindCos = MathF.Cos((180f - RearBlindDegrees * 0.5f) * MathF.PI / 180f);

        /// <summary>Is the point behind a heading of YAW degrees (forward =
        /// (sin yaw, cos yaw))? Degenerate direction -> no.</summary>
        public static bool Behind(float yaw, float dx, float dz)
        {
            float len = MathF.Sqrt(dx * dx + dz * dz);
            if (len < 0.01f) return false;
            float sin = MathF.Sin(yaw * MathF.PI / 180f), cos = MathF.Cos(yaw * MathF.PI / 180f);
            return (sin * dx + cos * dz) / len < RearBlindCos;
        }

        /// <summary>Is (x, z) inside an eye's screen cone -- heading YAW, within
        /// SpawnViewHalfDegrees, inside 80 m? Closer than 2.5 m always counts;
        /// out of range -> no.</summary>
        public static bool InView(float yaw, float ex, float ez, float x, float z)
        {
            float dx = x - ex, dz = z - ez, d2 = dx * dx + dz * dz;
            if (d2 > 6400f) return false;
            if (d2 < 6.25f) return true;
            float len = MathF.Sqrt(d2);
            float sin = MathF.Sin(yaw * MathF.PI / 180f), cos = MathF.Cos(yaw * MathF.PI / 180f);
            return (sin * dx + cos * dz) / len >= MathF.Cos(SpawnViewHalfDegrees * MathF.PI / 180f);
        }
    }
}
