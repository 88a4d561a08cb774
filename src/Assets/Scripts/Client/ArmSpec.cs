/*
 * Plain value struct for one arm: a grip amount, a forearm vector, three flags.
 */
using UnityEngine;

namespace GaldaLix.Client
{
    public struct ArmSpec
    {
        public float Grip;
        public Vector3 Forearm;
        public bool Left;
        public bool Fist;
        public bool IndexOut;
    }
}
