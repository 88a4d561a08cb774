/*
 * Shared animal data: kind, AI state, pose, hit part and temper enums, a byte of bit flags, and
 * spawn-zone and hit-capsule records. The alias makes Vector3 mean the System.Numerics type.
 */
using Vector3 = System.Numerics.Vector3;

namespace GaldaLix.Shared
{
    public enum AnimalKind : byte { Boar, Deer, Wolf, Bear }

    public enum AnimalState : byte { Idle, Graze, Wander, Alert, Flee, Chase, Attack, Return, Dead }

    public enum AnimalPose : byte { Standing, Grazing, Fighting, Lying }

    public enum AnimalHitPart : byte { None, Body, Head, Leg }

    public static class AnimalFlags
    {
        /// <summary>
        /// Each flag is its own bit, so flags combine with OR, e.g. Male|Hurt is 5.
        /// </summary>
        public const byte Male = 1, Dead = 2, Hurt = 4, OnYou = 8, Knocked = 16, Limping = 32, Noticed = 64;
    }

    public struct AnimalZone
    {
        public int Index;
        public AnimalKind Kind;
        public float X, Z;
        public float Radius;
        public int Count;
        public bool Forest;
    }

    public enum Temper : byte { Skittish, Defensive, Predator }

    /// <summary>
    /// None is last here, at 5, so a zeroed NoticeCause reads as Smell.
    /// </summary>
    public enum NoticeCause : byte { Smell, Sight, Hearing, Hurt, Shot, None }

    public struct HitCapsule
    {
        public AnimalHitPart Part;
        public Vector3 A, B, U;
        public float R;
        public float K;
    }
}
