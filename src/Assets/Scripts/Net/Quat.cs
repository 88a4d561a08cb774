/*
 * Quaternion rotations for the shared net code. It builds them from a yaw angle or an axis-angle,
 * composes them, rotates vectors into and out of a frame, reads a heading back and integrates an
 * angular velocity. Rotate, the axis getters and Yaw assume unit length, which Integrate keeps by
 * renormalizing after each step.
 */
using System;
namespace GaldaLix.Shared
{
  // кватернион поворота (X, Y, Z — вектор, W — скаляр)
  public struct Quat
  {
    public float X, Y, Z, W;
    public static readonly Quat Identity = new Quat( 0f, 0f, 0f, 1f );

    public Quat( float x, float y, float z, float w ) { X = x; Y = y; Z = z; W = w; }

    // поворот вокруг вертикали, угол в градусах
    public static Quat FromYaw( float degrees )
    {
      // A quaternion holds sin and cos of half the turn, so this is the half-angle in radians; 90°
      // gives π/4 and the result (0, 0.7071, 0, 0.7071).
      float half = degrees * 3.1415927f / 360f;
      return new Quat( 0f, MathF.Sin( half ), 0f, MathF.Cos( half ) );
    }

    /// <summary>
    /// The result is unit length only if axis is.
    /// </summary>
    public static Quat AxisAngle( Vec3 axis, float radians )
    {
      float s = MathF.Sin( radians * 0.5f );
      return new Quat( axis.X * s, axis.Y * s, axis.Z * s, MathF.Cos( radians * 0.5f ) );
    }

    public static Quat operator *( Quat a, Quat b ) => new Quat(
      a.W * b.X + a.X * b.W + a.Y * b.Z - a.Z * b.Y,
      a.W * b.Y + a.Y * b.W + a.Z * b.X - a.X * b.Z,
      a.W * b.Z + a.Z * b.W + a.X * b.Y - a.Y * b.X,
      a.W * b.W - a.X * b.X - a.Y * b.Y - a.Z * b.Z );

    public Quat Conjugate => new Quat( -X, -Y, -Z, W );

    public Quat Normalized
    {
      get
      {
        float len = MathF.Sqrt( X * X + Y * Y + Z * Z + W * W );
        // Writing the test negated also catches NaN, because every comparison with NaN is false.
        if ( !( len > 1e-08f ) ) return Identity;   // ноль или NaN — без поворота
        return new Quat( X / len, Y / len, Z / len, W / len );
      }
    }

    /// <summary>
    /// Computes t = 2·(xyz × v), then v + W·t + xyz × t, which for a unit quaternion equals q·v·q⁻¹
    /// without the two full products.
    /// </summary>
    public Vec3 Rotate( Vec3 v )
    {
      float tx = 2f * ( Y * v.Z - Z * v.Y );
      float ty = 2f * ( Z * v.X - X * v.Z );
      float tz = 2f * ( X * v.Y - Y * v.X );
      return new Vec3( v.X + W * tx + ( Y * tz - Z * ty ), v.Y + W * ty + ( Z * tx - X * tz ), v.Z + W * tz + ( X * ty - Y * tx ) );
    }

    public Vec3 Unrotate( Vec3 v ) => Conjugate.Rotate( v );

    public Vec3 Up => Rotate( Vec3.Up );
    public Vec3 Forward => Rotate( Vec3.Forward );
    public Vec3 Right => Rotate( Vec3.Right );

    // курс в градусах; если нос смотрит почти вертикально — по обратной стороне верха
    public float Yaw
    {
      get
      {
        Vec3 f = Forward;
        if ( f.X * f.X + f.Z * f.Z < 0.0001f )
        {
          Vec3 u = Up;
          f = new Vec3( -u.X, 0f, -u.Z );
        }
        // Atan2(X, Z) reads a forward along +Z as 0° and one along +X as 90°.
        return MathF.Atan2( f.X, f.Z ) * 180f / 3.1415927f;
      }
    }

    // шаг угловой скорости w (рад/с) за dt
    public Quat Integrate( Vec3 w, float dt )
    {
      // The angular velocity is a pure quaternion multiplied on the left, as in dq/dt = ½·w·q; the
      // Euler step moves off unit length, hence the Normalized at the end.
      Quat d = new Quat( w.X, w.Y, w.Z, 0f ) * this;
      float h = 0.5f * dt;
      return new Quat( X + d.X * h, Y + d.Y * h, Z + d.Z * h, W + d.W * h ).Normalized;
    }

    public bool IsFinite => float.IsFinite( X ) && float.IsFinite( Y ) && float.IsFinite( Z ) && float.IsFinite( W );
  }
}
