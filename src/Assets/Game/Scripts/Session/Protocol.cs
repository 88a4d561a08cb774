/*
 * Shared protocol limits and container-id rules. Ids 0 and -1 are fixed containers, and vehicle n
 * maps to -1000 - n, so vehicle 5 is -1005. Only ids below -1000 count as vehicle containers.
 */
using LiteNetLib.Utils;

namespace GaldaLix.Shared
{
    
    public static class Protocol
    {
        public const int MaxCmdsPerPacket = 4;
        public const int MaxNameLength = 16;
        public const int MaxTokenLength = 64;
        public const int SelfContainer = 0;
        public const int WearContainer = -1;
        public const int VehicleContainerBase = -1000;

        public static int VehicleContainer(int vehicleId) => VehicleContainerBase - vehicleId;

        public static bool IsVehicleContainer(int id) => id < VehicleContainerBase;

        public static int VehicleOfContainer(int id) => VehicleContainerBase - id;
    }
}
