/*
 * Plain value struct holding a yaw rotation, a reload clip and fourteen float values for one hold.
 */
using UnityEngine;

namespace GaldaLix.Client
{
    public struct HoldState
    {
        /// <summary>
        /// A default-constructed struct leaves this as the all-zero quaternion, not identity.
        /// </summary>
        public Quaternion Yaw;
        public float Pitch;
        public float Aim;
        public float Action;
        public float Recoil;
        public float Reload;
        public float Speed;
        public float Thrust;
        public float Scale;
        public ReloadClip Clip;
        public float BowSeq;
        public float BowLoose;
        public float Stow;
        public float Dt;
        public float Stride;
        public float ClipCarry;
    }
}
