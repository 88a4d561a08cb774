/*
 * One tick of player input: movement axes, absolute aim angles, action toggles and signed-byte
 * vehicle axes. PackFlags and UnpackFlags turn the five action bools into one byte and back, and
 * each reverses the other for those bools.
 */
namespace GaldaLix.Shared
{
    public struct InputCmd
    {
        public uint Seq;
        public float MoveX;      // -1..1 right
        public float MoveZ;      // -1..1 forward
        public float Yaw;        // degrees, absolute
        public float Pitch;      // degrees
        public bool Jump;
        public bool Sprint;
        public bool Crouch;      // hold: crouch on ground, sink in water
        public bool Up;          // hold in water: rise
        public bool Aim;
        public sbyte VThrottle;
        public sbyte VSteer;
        public sbyte VRoll;
        public sbyte VLift;
        public byte VButtons;

        public const byte FlagJump = 1 << 0;
        public const byte FlagSprint = 1 << 1;
        public const byte FlagCrouch = 1 << 2;
        public const byte FlagAim = 1 << 3;
        public const byte FlagUp = 1 << 6;
        public const byte FlagVehicle = 1 << 7;

        /// <summary>
        /// Jump and Up together give 1 | 64 = 65. FlagVehicle and VButtons are not part of this
        /// byte.
        /// </summary>
        public byte PackFlags()
        {
            return (byte)((Jump ? FlagJump : 0) | (Sprint ? FlagSprint : 0) |
                          (Crouch ? FlagCrouch : 0) | (Up ? FlagUp : 0) | (Aim ? FlagAim : 0));
        }

        /// <summary>
        /// All five bools are overwritten, so a clear bit resets its bool to false.
        /// </summary>
        public void UnpackFlags(byte flags)
        {
            Jump = (flags & FlagJump) != 0;
            Sprint = (flags & FlagSprint) != 0;
            Crouch = (flags & FlagCrouch) != 0;
            Up = (flags & FlagUp) != 0;
            Aim = (flags & FlagAim) != 0;
        }
    }
}
