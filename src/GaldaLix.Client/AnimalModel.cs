using UnityEngine;

namespace GaldaLix.Client
{
    /// <summary>
    /// Segment meshes and pose parameters of a quadruped built from <see cref="LoftBuilder"/> lofts.
    /// </summary>
    public sealed class AnimalModel
    {
        public Mesh Torso, Neck, Head, Tail;
        public Mesh UpperFront, MidFront, LowerFront;
        public Mesh UpperHind, MidHind, LowerHind;

        /// <summary>Body-frame pivot points.</summary>
        public Vector3 NeckPivot, TailPivot, FrontHip, HindHip, HeadPivot;
        /// <summary>Per-segment pitches of the resting pose.</summary>
        public float FrontUpper, FrontMid, FrontLower, HindUpper, HindMid, HindLower;
        public float NeckPitch, HeadPitch, TailPitch, GrazePitch;
        /// <summary>Body lift at rest.</summary>
        public float Lift;
        public float BodyLength;

        public float Scale = 1f;
    }
}
