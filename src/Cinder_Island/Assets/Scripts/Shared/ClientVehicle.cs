using System.Collections.Generic;

namespace GaldaLix.Shared
{
    /// <summary>The client's copy of a flare in flight or burning on the ground.</summary>
    public sealed class ClientFlare
    {
        public int Id;
        public int Owner;
        public Vec3 Pos;
        public Vec3 Vel;
        public double Born;
        public float Burn;
        public bool Landed;
    }

    /// <summary>The client's copy of a supply plane on its path.</summary>
    public sealed class ClientPlane
    {
        public int Id;
        public AirdropCause Cause;
        public PlanePath Path;
        public double Start;
    }

    /// <summary>The client's copy of a dropped crate, under its chute or landed.</summary>
    public sealed class ClientCrate
    {
        public int Id;
        public Vec3 Pos;
        public bool Chute;
        public bool Landed;
        public double SmokeUntil;
        public double LastMove;
    }

    /// <summary>The bits a vehicle snapshot carries about how it is being driven.</summary>
    public static class VehicleFlags
    {
        public const byte Handbrake = 1;
        public const byte Brake = 2;
        public const byte Gas = 4;
        public const byte Driven = 8;

        /// <summary>The flags for this input. Braking is throttle against the way the vehicle is rolling.</summary>
        public static byte Of(in VehicleInput i, bool driven, float forwardSpeed)
        {
            bool braking = (i.Throttle < -0.05f && forwardSpeed > 1f) || (i.Throttle > 0.05f && forwardSpeed < -1f);
            return (byte)((i.Handbrake ? Handbrake : 0) | (driven ? Driven : 0) | (braking ? Brake : 0)
                | (System.MathF.Abs(i.Throttle) > 0.05f ? Gas : 0));
        }
    }

    /// <summary>The client's copy of a vehicle: just where it is, who sits where, and how it
    /// last drove. Interpolated between snapshots like any other creature, because the host
    /// remains the only simulator.</summary>
    public sealed class ClientVehicle
    {
        public int Id;
        public VehicleKind Kind;
        public int Owner;
        public float Hp;

        /// <summary>Seat index -> character id, with -1 for an empty seat.</summary>
        public int[] Seats;

        public VehicleState State;
        public byte Flags;
        public bool Visible;
        public double LastSeen;
        public Solid Solid;
        public byte Status;
        public int FuelItems;
        public int Tank;
        public readonly List<Sample> Samples = new List<Sample>(12);

        public int[] Brought;
        public bool Broken => Kind == VehicleKind.Truck && (Status & 1) != 0;
        public VehicleDef Def => VehicleDefs.Get(Kind);

        public int SeatOf(int playerId)
        {
            for (int i = 0; i < Seats.Length; i++)
                if (Seats[i] == playerId) return i;
            return -1;
        }

        public struct Sample { public double Time; public VehicleState S; public byte Flags; }
    }

    public sealed class RemotePlayer
    {
        public int Id;
        public bool Bot;
        public ItemId Held;
        public bool Visible;
        public double LastSeen;
        public string Name = "";

        public float X;
        public float Y;
        public float Z;
        public float Yaw;
        public float Pitch;
        public bool Crouched;
        public bool Dead;
        public bool Swimming;
        public bool Underwater;
        public bool Knocked;

        /// <summary>The direction the blow came from, as a horizontal unit vector.</summary>
        public float KnockDirX;
        public float KnockDirZ;
        public bool Aiming;

        /// <summary>Shot and alive, but still on his feet.</summary>
        public bool Wounded;

        /// <summary>The last gear version this client acted on.</summary>
        public int GearVersion;

        public readonly List<Sample> Samples = new List<Sample>(12);
        public readonly ItemId[] Wear = new ItemId[5];

        public struct Sample
        {
            public double Time;
            public float X;
            public float Y;
            public float Z;
            public float Yaw;
            public float Pitch;
            public byte Flags;
        }
    }
}
