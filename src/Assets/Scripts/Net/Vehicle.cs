/*
 * Shared vehicle data for the network layer. VehicleInput packs analog axes into signed bytes and
 * button bits of an InputCmd, and unpacks them. VehicleState writes and reads a full body snapshot
 * as sixteen floats. VehicleDef and the static VehicleDefs hold per-kind mass, seats, collision
 * circles and capsules, hull points and storage placement, with buggy and copter definitions built
 * once in the static constructor. Seat and storage positions come from rotating a def's local
 * offset by the snapshot rotation and adding its position.
 */
using System;
using LiteNetLib.Utils;
namespace GaldaLix.Shared
{
  // Транспорт: управление, снимок тела, описание формы и параметров (багги и «Стрекоза»).

  // управление транспортом; Y — локальная вверх
  public struct VehicleInput
  {
    public float Throttle, Steer, Roll, Lift;                                                // −1..1 (газ отрицательный — назад)
    public const byte ButtonHandbrake = 1, ButtonFlip = 2, ButtonDrift = 4;                  // биты кнопок
    /// <summary>
    /// From fills only Handbrake, Flip and Drift from the button bits; the other flags and Push
    /// keep their defaults there.
    /// </summary>
    public bool Handbrake, Flip, Coast, Pin, Parked, Drift;
    public Vec3 Push;

    // ось −1..1 → ±127; NaN/±∞ → 0
    public static sbyte Quantize( float v )
    {
      // Example: 0.5 becomes 63.5, which MathF.Round rounds to the even 64; 2 is clamped to 1 and
      // gives 127.
      float c = MathF.Max( -127f, MathF.Min( 127f, MathF.Round( MathF.Max( -1f, MathF.Min( 1f, float.IsFinite( v ) ? v : 0f ) ) * 127f ) ) ); // NaN/±∞ → Max/Min вернули бы NaN (IEEE), сырой (sbyte) дал бы мусор
      return (sbyte)c;
    }

    // ось/127, кнопка — по своему биту
    public static VehicleInput From( in InputCmd c ) => new VehicleInput
    {
      Throttle = MathF.Max( c.VThrottle, (sbyte)-127 ) / 127f,                               // −128 срезается до −127, иначе вышло бы за −1
      Steer = MathF.Max( c.VSteer, (sbyte)-127 ) / 127f,
      Roll = MathF.Max( c.VRoll, (sbyte)-127 ) / 127f,
      Lift = MathF.Max( c.VLift, (sbyte)-127 ) / 127f,
      Handbrake = ( c.VButtons & ButtonHandbrake ) != 0,
      Flip = ( c.VButtons & ButtonFlip ) != 0,
      Drift = ( c.VButtons & ButtonDrift ) != 0,
    };

    /// <summary>
    /// Five bytes in a fixed order: throttle, steer, roll, lift, buttons. Read must consume the
    /// same order and types.
    /// </summary>
    public static void Write( NetDataWriter w, in InputCmd c )
    {
      // оси — по байту со знаком, кнопки — битовая маска
      w.Put( c.VThrottle ); w.Put( c.VSteer ); w.Put( c.VRoll ); w.Put( c.VLift ); w.Put( c.VButtons );
    }

    public static void Read( NetDataReader r, ref InputCmd c )
    {
      c.VThrottle = r.GetSByte(); c.VSteer = r.GetSByte(); c.VRoll = r.GetSByte(); c.VLift = r.GetSByte(); c.VButtons = r.GetByte();
    }
  }

  // полный снимок тела
  public struct VehicleState
  {
    public Vec3 Pos, Vel, AngVel;
    public Quat Rot;
    /// <summary>
    /// Velocities, steer, rotor and shock stay zero; yaw is in degrees, via Quat.FromYaw.
    /// </summary>
    public static VehicleState At( float x, float y, float z, float yaw ) => new VehicleState { Pos = new Vec3( x, y, z ), Rot = Quat.FromYaw( yaw ) };
    public float Steer, Rotor, Shock;                                  // рулёжка / ротор / амортизация ходовой: в снимке, чтобы наблюдатель видел их без своей симуляции
    /// <summary>
    /// Sixteen 4-byte floats, 64 bytes: position, rotation X Y Z W, velocity, angular velocity,
    /// then steer, rotor, shock. Read mirrors this order.
    /// </summary>
    public void Write( NetDataWriter w )
    {
      w.Put( Pos.X ); w.Put( Pos.Y ); w.Put( Pos.Z );
      w.Put( Rot.X ); w.Put( Rot.Y ); w.Put( Rot.Z ); w.Put( Rot.W );
      w.Put( Vel.X ); w.Put( Vel.Y ); w.Put( Vel.Z );
      w.Put( AngVel.X ); w.Put( AngVel.Y ); w.Put( AngVel.Z );
      w.Put( Steer ); w.Put( Rotor ); w.Put( Shock );
    }
    /// <summary>
    /// Object initializers and constructor arguments evaluate left to right, so the GetFloat calls
    /// take the fields in the order Write put them.
    /// </summary>
    public static VehicleState Read( NetDataReader r ) => new VehicleState
    {
      Pos = new Vec3( r.GetFloat(), r.GetFloat(), r.GetFloat() ),
      Rot = new Quat( r.GetFloat(), r.GetFloat(), r.GetFloat(), r.GetFloat() ),
      Vel = new Vec3( r.GetFloat(), r.GetFloat(), r.GetFloat() ),
      AngVel = new Vec3( r.GetFloat(), r.GetFloat(), r.GetFloat() ),
      Steer = r.GetFloat(), Rotor = r.GetFloat(), Shock = r.GetFloat()
    };
    /// <summary>
    /// True only when all sixteen values are finite.
    /// </summary>
    public bool IsFinite => Pos.IsFinite && Vel.IsFinite && AngVel.IsFinite && Rot.IsFinite && float.IsFinite( Steer ) && float.IsFinite( Rotor ) && float.IsFinite( Shock );
    public float Speed => Vel.Length;
  }

  /// <summary>
  /// The three-argument constructor makes a circle and copies the centre into X2, Z2. The
  /// five-argument one makes a capsule of radius R around the segment (X, Z)–(X2, Z2). Code that
  /// reads both endpoints, like Reach, thus handles either form.
  /// </summary>
  public struct CircleShape
  { public float X, Z, R; public float X2, Z2; public bool Capsule; public CircleShape( float x, float z, float r ) { X = x; Z = z; R = r; X2 = x; Z2 = z; Capsule = false; }
    public CircleShape( float x, float z, float x2, float z2, float r ) { X = x; Z = z; R = r; X2 = x2; Z2 = z2; Capsule = true; } }

  // параметры транспорта
  public sealed class VehicleDef
  {
    public VehicleKind Kind;
    public string Name;
    public float Mass;
    public Vec3 Inertia;          // локальный тензор инерции (диагональ)
    /// <summary>
    /// Defaults to 5; neither definition built here overrides it.
    /// </summary>
    public int Slots = 5;
    public float MaxHp;
    public Vec3[] Seats;          // локальные смещения для посадки
    public float RideHeight;       // высота подвеса, м
    public CircleShape[] Circles;  // хитбокс, локально (X, Z), Circles[0] — ядро
    public float BandBottom, BandTop;    // диапазон контакта с миром (относит. Y), м
    public CircleShape[] Shape; // фюзеляж — локально; если не задан, берутся Circles
    public Vec3[] Hull;            // силуэт корпуса
    public float SolidRadius;
    public float SolidBottom, SolidTop;
    public float ImpactThreshold;
    public float ImpactDamage;
    public float BoxHalfW, BoxFront, BoxBack;
    /// <summary>
    /// Returns Shape when set, otherwise Circles; the buggy has no Shape, so its solid form is its
    /// Circles.
    /// </summary>
    public CircleShape[] SolidShape
    { get { return Shape ?? Circles; } }
    /// <summary>
    /// Only the buggy sets BoxHalfW, so the copter reports no box.
    /// </summary>
    public bool HasBox => BoxHalfW > 0;
    public Vec3 StorageLocal; // точка доступа к ящику
    public Vec3 StorageSize;  // внутренний размер кузова вокруг этой точки
  }

  public static class VehicleDefs
  {
    /// <summary>
    /// Both are assigned in the static constructor; the truck definition comes from TruckSim.Def
    /// instead.
    /// </summary>
    public static readonly VehicleDef Buggy, Minicopter;

    /// <summary>
    /// Any value other than Truck or Minicopter falls back to Buggy, including kinds that IsValid
    /// rejects, so Get alone cannot tell an unknown kind apart.
    /// </summary>
    public static VehicleDef Get( VehicleKind k )
      => k == VehicleKind.Truck ? TruckSim.Def : k == VehicleKind.Minicopter ? Minicopter : Buggy;
    public static bool IsValid( VehicleKind k ) => k == VehicleKind.Buggy || k == VehicleKind.Minicopter || k == VehicleKind.Truck;
    public static bool IsCar( VehicleKind k ) => k == VehicleKind.Buggy || k == VehicleKind.Truck;

    public const float SeatedHipHeight = 0.5f, StorageReach = 2.2f;
    public const int StorageSlots = 5;
    /// <summary>
    /// Reads Slots from whatever Get picks, so an unknown kind gets the buggy's value.
    /// </summary>
    public static int SlotsOf( VehicleKind k ) => Get( k ).Slots;

    // фюзеляж «Стрекозы» капсулами и кругами
    static CircleShape[] CopterShape()
    {
      // Every entry except the last three-argument one is a capsule; X runs sideways and Z along
      // the body, with the tail toward negative Z.
      return new []
      {
        new CircleShape( 0f, -0.35f, 0f, 0.75f, 0.5f ),                                            // кабина
        new CircleShape( -0.68f, -0.98f, -0.68f, 1.34f, 0.07f ), new CircleShape( 0.68f, -0.98f, 0.68f, 1.34f, 0.07f ), // полозья
        new CircleShape( 0f, -1f, 0f, -1.22f, 0.1f ),
        new CircleShape( 0f, -0.62f, 0f, -3.5f, 0.08f ),                                           // балка хвоста
        new CircleShape( -0.47f, -0.76f, 0f, -2.2f, 0.05f ), new CircleShape( 0.47f, -0.76f, 0f, -2.2f, 0.05f ),
        new CircleShape( -0.36f, -3f, 0.36f, -3f, 0.1f ), new CircleShape( 0f, -3.3f, 0f, -3.57f, 0.1f ), new CircleShape( 0.08f, -3.45f, 0.08f ), // хвостовое оперение и ротор
      };
    }

    // наибольший горизонтальный вылет формы от центра
    public static float Reach( VehicleDef d )
    {
      // Starting from SolidRadius means the result is never below it.
      float r = d.SolidRadius;
      foreach ( var c in d.SolidShape )
        r = MathF.Max( r, MathF.Max( MathF.Sqrt( c.X * c.X + c.Z * c.Z ), MathF.Sqrt( c.X2 * c.X2 + c.Z2 * c.Z2 ) ) + c.R );
      return r;
    }

    public static Vec3 SeatPos( in VehicleState s, VehicleKind k, int seat )
    {
      var d = Get( k );
      // Out-of-range indices are clamped: seat 5 on the two-seat buggy resolves to seat 1, and a
      // negative index to seat 0.
      int i = System.Math.Clamp( seat, 0, d.Seats.Length - 1 );
      var p = s.Pos; var q = s.Rot; return p + q.Rotate( d.Seats[i] );
    }

    public static Vec3 StoragePos( in VehicleState s, VehicleKind k )
    {
      var d = Get( k ); var p = s.Pos; var q = s.Rot; return p + q.Rotate( d.StorageLocal );
    }

    // ничей ящик открыт всем, иначе — только владельцу
    public static bool MayOpenStorage( int owner, int player ) => owner == 0 || owner == player;
    // то же, плюс допуск для союзника
    public static bool MayOpenStorage( int owner, int player, bool mate ) => MayOpenStorage( owner, player ) | mate;

    /// <summary>
    /// Runs once before any static member of VehicleDefs is used, so Buggy and Minicopter are set
    /// before Get, Reach or SeatPos read them.
    /// </summary>
    static VehicleDefs()
    {
      // The buggy has two radius-1 body circles, Circles[0] being the core, and four 0.44 circles
      // at the corners. Its box spans −1.66 to 1.72 along Z with half-width 1.05.
      Buggy = new VehicleDef {
        Kind = VehicleKind.Buggy, Name = "Багги", Mass = 760,
        Inertia = new Vec3( 800, 860, 470 ), MaxHp = 6000,
        Seats = new []{ new Vec3( -0.36f, -0.08f, -0.12f ), new Vec3( 0.36f, -0.08f, -0.12f ) },
        RideHeight = 0.72f,
        Circles = new []
        {
          new CircleShape( 0f, 0.82f, 1f ), new CircleShape( 0f, -0.78f, 1f ),
          new CircleShape( -0.84f, 1.2f, 0.44f ), new CircleShape( 0.84f, 1.2f, 0.44f ), new CircleShape( -0.84f, -1.12f, 0.44f ), new CircleShape( 0.84f, -1.12f, 0.44f ),
        },
        BandBottom = -0.32f, BandTop = 0.95f,
        Hull = new []{
          new Vec3( -0.75f, 0.95f, 0.65f ), new Vec3( 0.75f, 0.95f, 0.65f ), new Vec3( -0.75f, 0.95f, -0.9f ), new Vec3( 0.75f, 0.95f, -0.9f ), // кабина
          new Vec3( -0.85f, -0.3f, 1.65f ), new Vec3( 0.85f, -0.3f, 1.65f ), new Vec3( -0.85f, -0.3f, -1.6f ), new Vec3( 0.85f, -0.3f, -1.6f ), // шасси
          new Vec3( -1f, 0.3f, 0f ), new Vec3( 1f, 0.3f, 0f ), // борта
        },
        SolidRadius = 1.15f, SolidBottom = -0.55f, SolidTop = 1f,
        ImpactThreshold = 4.5f, ImpactDamage = 9f,
        BoxHalfW = 1.05f, BoxFront = 1.72f, BoxBack = -1.66f,
        StorageLocal = new Vec3( 0.18f, -0.15f, -1.5f ), // багажник
        StorageSize = new Vec3( 0.36f, 0.26f, 0.24f ),
      };

      // The copter sets Shape from CopterShape, so SolidShape and Reach use those capsules instead
      // of its three Circles. It leaves the box fields at zero.
      Minicopter = new VehicleDef {
        Kind = VehicleKind.Minicopter, Name = "Стрекоза", Mass = 540,
        Inertia = new Vec3( 520, 480, 300 ), MaxHp = 4500,
        Seats = new []{ new Vec3( -0.30f, -0.28f, 0.25f ), new Vec3( 0.30f, -0.28f, 0.25f ) }, RideHeight = 0.93f,
        Circles = new []
        {
          new CircleShape( 0f, 0.25f, 0.95f ),                                   // ядро
          new CircleShape( 0f, -1.6f, 0.45f ), new CircleShape( 0f, -3.1f, 0.45f ), // вдоль корпуса
        },
        BandBottom = -0.6f, BandTop = 1.1f,
        // силуэт корпуса: верх, кабина, носик, борта, хвост
        Hull = new []{
          new Vec3( 0f, 1.45f, 0f ),                                             // верх
          new Vec3( -0.7f, 0.85f, 0.4f ), new Vec3( 0.7f, 0.85f, 0.4f ),        // шапка кабины
          new Vec3( 0f, 0.2f, 1.25f ),                                           // носик
          new Vec3( -0.75f, -0.2f, -0.5f ), new Vec3( 0.75f, -0.2f, -0.5f ),   // борта
          new Vec3( 0f, 0.35f, -3.55f ), new Vec3( 0f, -0.1f, -2f ), new Vec3( 0f, 0.9f, -3.5f ), // хвост
        },
        Shape = CopterShape(),
        SolidRadius = 1.1f, SolidBottom = -0.92f, SolidTop = 1.38f,
        ImpactThreshold = 3.2f, ImpactDamage = 14f,
        StorageLocal = new Vec3( -0.36f, -0.415f, -0.5f ),
        StorageSize = new Vec3( 0.24f, 0.24f, 0.34f ),
      };
    }
  }

}
