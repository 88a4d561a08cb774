/*
 * Guard states, bit flags, patrol posts and named navigation nodes.
 */
namespace GaldaLix.Shared
{
    public enum GuardState : byte { Patrol, Alert, Combat, Search, Return, Dead }

    public static class GuardFlags
    {
        public const byte Crouched = 1, Dead = 2, Hurt = 4, Aiming = 8;
    }

    public struct GuardPost
    {
        /// <summary>
        /// Route is an array reference, so a default GuardPost holds null here.
        /// </summary>
        public int[] Route;
        public bool Sentry;
    }

    public struct NavNode
    {
        public string Name;
        public float X, Y, Z;
        public bool Cover;
    }
}
