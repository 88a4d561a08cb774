/*
 * Bundles index and thumb modes, a point, two amounts, a version number and a corner flag.
 */
using UnityEngine;

namespace GaldaLix.Client
{
    public struct GripRequest
    {
        public IndexMode Index;
        public ThumbMode Thumb;
        public Vector3 Point;
        public float Fan;
        public float Squeeze;
        public int Version;
        public bool Corner;
    }
}
