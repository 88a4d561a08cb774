/*
 * Holds one hand's target pose and blend values; None keeps identity rotation, everything else
 * zero.
 */
namespace GaldaLix.Client
{
    using UnityEngine;

    public struct HandTarget
    {
        public Vector3 Pos;
        public Quaternion Rot;
        public float Weight;
        public float Curl;
        public float Radius;

        public static readonly HandTarget None = new HandTarget { Rot = Quaternion.identity };
    }
}
