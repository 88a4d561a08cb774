/*
 * A body pose record of base motion, held-item posture and look, and a gun-pose input bundle of
 * hip and aim offsets, blend weights, bob, sway and kick terms. The alias maps Vector3 to
 * System.Numerics, while HitBody uses the separate Vec3 and Quat types.
 */
using Vector3 = System.Numerics.Vector3;

namespace GaldaLix.Shared
{
    public enum HitBase : byte
    {
        Stand, Crouch, Walk, Run, CrouchWalk, Swim, SwimStroke, Sit, Drive, Hurt, Knocked
    }

    public enum HitHold : byte
    {
        Unarmed, OneHand, TwoHand, LongGun, LongGunAim, Handgun, HandgunAim, Bow, BowAim
    }

    /// <summary>
    /// Player is 0, the zero default.
    /// </summary>
    public enum HitLook : byte { Player, Bot }

    public struct HitBody
    {
        public float X, Y, Z;
        public float Yaw, Pitch, FeetYaw;
        public HitBase Base;
        public HitHold Hold;
        public HitLook Look;
        public Vec3 Hip;
        public Quat SeatRot;
        public float Surface;
        public bool Underwater;
        public bool HasPhase;
        public float Phase;
    }

    public struct GunPoseInput
    {
        public Vector3 HipPos, HipEuler, AdsPos, AdsEuler, Pivot;
        public float Aim, Sprint, Crouch, Lower, Wall;
        public float BobX, BobY, BobRoll;
        public float SwayYaw, SwayPitch;
        public float Time;
        public float KickBack, KickPitch, KickYaw, KickRoll;
        public float Impulse;
        public float ReachPull;
        public float Strafe;
    }
}
