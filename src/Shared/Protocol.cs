/*
 * Declares byte-backed enums and one plain struct, shared by both sides, labelling turret
 * relations, use sources and targets, vehicle kinds, wreck sizes, voice channels and vehicle
 * crashes.
 */
using LiteNetLib.Utils;

namespace GaldaLix.Shared
{
    /// <summary>
    /// Members number from zero in declaration order, so reordering any of these enums changes
    /// their byte values.
    /// </summary>
    public enum TurretRelation : byte { Owner, Authorized, Group, Stranger }

    public enum UseSource : byte { None, Aimed, Strip, Vehicle, VehicleCrate }

    public enum UseTarget : byte
    {
        None, Usable, Door, Carcass, Vehicle, Water, SeaWater, Stuck, Bush
    }

    public struct VehicleCrash
    {
        public int VehicleId;
        public Vec3 Point;
        public Vec3 Normal;
        public float Strength;
        public bool IntoVehicle;
        public bool Mine;
    }

    public enum VehicleKind : byte { None, Buggy, Minicopter, Truck }

    public enum WreckSize : byte { Car, Lorry, Bus }

    public enum VoiceChannel : byte { Proximity, Team, Clan }
}
