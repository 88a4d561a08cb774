/*
 * Surface and material kinds, prop and monument box records, monument feature kinds, a ray-hit
 * result and a movement state. Each record is a struct of public fields, so it copies by value and
 * defaults to zeros and false.
 */
namespace GaldaLix.Shared
{
    public enum SurfaceKind : byte
    {
        Dirt, Grass, Sand, Wood, Stone, Metal, Water, Flesh, Vehicle
    }

    /// <summary>
    /// PropMat and MonMat share names such as ContainerRed but are separate enums with different
    /// values: ContainerRed is 5 here and 10 in MonMat.
    /// </summary>
    public enum PropMat : byte
    {
        Concrete, Planks, DarkPlanks, Corrugated, RustSheet,
        ContainerRed, ContainerBlue, ContainerGreen,
        Sandbag, Stripes, Rock, Log
    }

    public struct PropPiece
    {
        public float X, Y, Z;
        public float SX, SY, SZ;
        public float Yaw, Pitch, Roll;
        public PropMat Mat;
        public bool Solid;
        public bool Platform;
    }

    public enum MonMat : byte
    {
        Concrete, Floor, Asphalt, Cladding, Roof, Shutter, Steel, Grate, Rail, Fence,
        ContainerRed, ContainerBlue, ContainerGreen, ContainerGrey,
        Wood, Cardboard, Rubber, Glass, Plaster, Sandbag, Paint, Barrier
    }

    public enum MonFeatureKind : byte
    {
        Stairs, Rack, Container, Railing, Fence, Lamp, Forklift, PalletStack, Barrels, Spool,
        Barrier, Sandbags, Trailer, Desk, Locker, Roof, RollerDoor, Tower, Window, HangLamp, Tires, Bumper,
        Gate, Debris, BoxPile, Car, Truck, WallLamp
    }

    public struct MonBox
    {
        public float X0, X1, Y0, Y1, Z0, Z1;
        public MonMat Mat;
        public bool Visual;
        public bool Platform;
        public bool LowStep;
        public bool Hidden;
        public bool SeeThrough;
    }

    public struct MonFeature
    {
        public MonFeatureKind Kind;
        public float X0, X1, Y0, Y1, Z0, Z1;
        public int Dir;
        public int Seed;
        public int Count;
        public MonMat Mat;
        public float A;
    }

    public enum SolidKind : byte { Node, Structure, Vehicle, Animal, Prop, Monument }

    public struct RayHit
    {
        public Solid Solid;
        public float Distance;
        public float X, Y, Z;
    }

    /// <summary>
    /// As a struct, a MotorState passed by value is a copy; changes reach the caller only through
    /// ref or a return value.
    /// </summary>
    public struct MotorState
    {
        public float X, Y, Z;
        public float VelY;
        public bool Grounded;
        public bool Crouched;
        public bool Swimming;
        public float BreathUsed;
        public bool Fly;
    }
}
