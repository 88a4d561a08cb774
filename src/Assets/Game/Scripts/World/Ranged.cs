/*
 * Ballistics and tuning for launched and thrown items. LaunchStats rows sit in a static table
 * keyed by ItemId. Callers turn hold time into draw, draw into launch speed and spread, and impact
 * speed into damage; they also step projectiles under gravity and find the sight elevation for a
 * zeroing range. StuckInfo describes a lodged projectile, serialises it and measures how close a
 * view ray passes to its shaft.
 */
using System;

namespace GaldaLix.Shared
{
    public sealed class LaunchStats
    {
        public ItemId Item;
        public float MinSpeed;
        public float MaxSpeed;
        public float DrawSeconds;     
        public float MinDraw;         
        public float Damage;
        public float Spread;          
        public float Cooldown;
        public float ZeroRange;       
        public ItemId Returns;        
        public bool ThrowsSelf;
        public float LodgeChance;     
        public float StructureDamage; 
        /// <summary>
        /// Defaults to 9.81; the bow and crossbow rows use ArrowGravity, which is 1.
        /// </summary>
        public float Gravity = Ranged.Gravity; 
    }

    public static class Ranged
    {
        public const float Gravity = 9.81f;
        public const float ArrowGravity = 1.0f;
        public const float BowSpeed = 80f;        
        public const float CrossbowSpeed = 100f;  
        public const float CrossbowZero = 27f;

        public static readonly float[] CrossbowMarks = { 50f, CrossbowSpeed, 150f };
        public static readonly float[] BowMarks = { 50f, BowSpeed, 110f };
        public const float BowNockSeconds = 0.75f;
        public const float BowMinDrawSeconds = 0.5f;
        public const float MovingSpread = 0.7f;
        public const float HeadshotMultiplier = 1.6f;

        public const float StuckSeconds = 180f;
        public const int MaxStuck = 300;
        public const float PickupReach = 2.8f;
        public const float PickupAim = 0.35f;
        public const float FlightSeconds = 8f;
        public const float DrawGrace = 0.15f;

        public const float Embed = 0.06f;

        public const float MinDamageShare = 0.25f;

        /// <summary>
        /// Indexed by the item's byte value. Add overwrites any earlier row for the same item.
        /// </summary>
        private static readonly LaunchStats[] Table = new LaunchStats[102];

        static Ranged()
        {
            Add(new LaunchStats
            {
                Item = ItemId.Bow, MinSpeed = 36f, MaxSpeed = BowSpeed,
                DrawSeconds = 0.9f, MinDraw = 0.5555556f,
                Damage = 40f, Spread = 0.08f, Cooldown = BowNockSeconds, Gravity = ArrowGravity,
                Returns = ItemId.Arrow, LodgeChance = 0.5f, StructureDamage = 1f
            });
            Add(new LaunchStats
            {
                Item = ItemId.Crossbow, MinSpeed = CrossbowSpeed, MaxSpeed = CrossbowSpeed,
                DrawSeconds = 0f, Damage = 55f, ZeroRange = CrossbowZero,
                Spread = Embed, Cooldown = 1f, Gravity = ArrowGravity,
                Returns = ItemId.Arrow, LodgeChance = 0.5f, StructureDamage = 2f
            });
            Add(new LaunchStats
            {
                Item = ItemId.Spear, MinSpeed = 9f, MaxSpeed = 22f,
                DrawSeconds = MovingSpread, MinDraw = 0.2f, Damage = 45f, Spread = 0.6f,
                Cooldown = 0.6f, Returns = ItemId.Spear, ThrowsSelf = true, StructureDamage = 3f
            });
            Add(new LaunchStats
            {
                Item = ItemId.IronSpear, MinSpeed = 10f, MaxSpeed = 24f,
                DrawSeconds = BowNockSeconds, MinDraw = 0.2f, Damage = 62f, Spread = 0.5f,
                Cooldown = 0.6f, Returns = ItemId.IronSpear, ThrowsSelf = true, StructureDamage = 5f
            });
            Add(new LaunchStats
            {
                Item = ItemId.Satchel, MinSpeed = 4f, MaxSpeed = 11f,
                DrawSeconds = 0.6f, MinDraw = 0.1f, Damage = 4f, Spread = 1.2f, Cooldown = 1.2f,
                Returns = ItemId.Satchel, ThrowsSelf = true
            });
            Add(new LaunchStats
            {
                Item = ItemId.BlastCharge, MinSpeed = 4f, MaxSpeed = 12f,
                DrawSeconds = 0.6f, MinDraw = 0.1f, Damage = 4f, Spread = 1f,
                Cooldown = 1.5f, Returns = ItemId.BlastCharge, ThrowsSelf = true
            });
        }

        private static void Add(LaunchStats s) => Table[(byte)s.Item] = s;

        /// <summary>
        /// Returns null for byte value 0, for values of 102 or above, and for items with no row.
        /// </summary>
        public static LaunchStats Get(ItemId id)
        {
            int i = (byte)id;
            return i > 0 && i < Table.Length ? Table[i] : null;
        }

        public static bool IsBow(ItemId id) => id == ItemId.Bow;

        public static bool Throwable(ItemId id)
        {
            switch (id)
            {
                case ItemId.Spear:
                case ItemId.IronSpear:
                    return true;
            }
            return Explosives.Is(id);
        }

        public static bool IsArrow(ItemId launcher) => launcher == ItemId.Bow || launcher == ItemId.Crossbow;

        public static float Draw(LaunchStats s, float heldSeconds)
        {
            // Gives the fraction of full draw. A row with no draw time, such as the crossbow, is
            // always fully drawn. The bow's 0.9 s draw held for 0.45 s gives 0.5.
            return s.DrawSeconds <= 0f
                ? 1f
                : System.Math.Clamp(heldSeconds / s.DrawSeconds, 0f, 1f);
        }

        /// <summary>
        /// Caps a claimed draw by the hold time plus DrawGrace. A bow held 0.6 s allows Draw at
        /// 0.75 s, about 0.83, so a claim of 1 becomes 0.83.
        /// </summary>
        public static float AllowedDraw(LaunchStats s, float claimed, float heldSeconds)
            => System.Math.Clamp(System.Math.Min(claimed, Draw(s, heldSeconds + DrawGrace)), 0f, 1f);

        public static float LaunchSpeed(LaunchStats s, float draw)
        {
            float k = System.Math.Clamp(draw, 0f, 1f);
            return s.MinSpeed + (s.MaxSpeed - s.MinSpeed) * k;
        }

        public static float ImpactDamage(LaunchStats s, float speed, bool head)
        {
            // Speeds at 97 percent of maximum or more deal full damage, and the share never drops
            // below 0.25. A bow at draw 0.5 launches at 36 + 44 × 0.5 = 58, which gives 58 / 77.6
            // ≈ 0.75 of 40, about 29.9, or 47.8 to the head.
            float share = System.Math.Clamp(speed / System.Math.Max(1f, s.MaxSpeed * 0.97f),
                MinDamageShare, 1f);
            return s.Damage * share * (head ? HeadshotMultiplier : 1f);
        }

        public static float Spread(LaunchStats s, float draw, bool aiming, bool moving = false)
        {
            // Spread widens as draw drops. The bow gives 0.08 at full draw and 0.08 × 3.5 + 0.25 =
            // 0.53 at half draw. Aiming multiplies by 0.6 before the moving penalty of 0.7 is
            // added.
            float k = 1f - System.Math.Clamp(draw, 0f, 1f);
            return (s.Spread * (1f + 5f * k) + 0.5f * k) * (aiming ? 0.6f : 1f) + (moving ? MovingSpread : 0f);
        }

        /// <summary>
        /// Rounds draw to a byte from 0 to 255. For example, 0.5 becomes 128, which DrawOf reads
        /// back as about 0.502.
        /// </summary>
        public static byte DrawByte(float draw)
            => (byte)System.Math.Clamp((int)MathF.Round(draw * 255f), 0, 255);

        public static float DrawOf(byte b) => b / 255f;

        public static void Step(ref float x, ref float y, ref float z,
                                ref float vx, ref float vy, ref float vz, float gravity, float dt)
        {
            x += vx * dt;
            z += vz * dt;
            // Uses the exact constant-gravity displacement for the tick and only then updates
            // vertical speed, so these two lines must stay in this order.
            y += vy * dt - 0.5f * gravity * dt * dt;
            vy -= gravity * dt;
        }

        public static float ZeroDeg(LaunchStats s, float speed)
        {
            // Finds the elevation in degrees that lands a flat shot at ZeroRange, using range = v²
            // sin 2θ / g. The crossbow at 100 with gravity 1 and range 27 gives asin(0.0027) / 2 ≈
            // 0.00135 rad ≈ 0.077°. A ratio above 1 is clamped, which gives 45°. StuckSeconds
            // supplies the 180 in every degree conversion here.
            if (s == null || s.ZeroRange <= 0f || speed <= 1f)
            {
                return 0f;
            }
            float ratio = System.Math.Clamp(s.Gravity * s.ZeroRange / (speed * speed), 0f, 1f);
            return 0.5f * MathF.Asin(ratio) * StuckSeconds / MathF.PI;
        }

        public static float DropBelowAimDeg(LaunchStats s, float speed, float distance)
        {
            // Takes the height of a shot fired at the zero elevation after it travels the given
            // horizontal distance and turns it into an angle under the aim line. Positive means
            // below, and at ZeroRange the result is about 0.
            float elev = ZeroDeg(s, speed) * MathF.PI / StuckSeconds;
            float speedRange = speed * MathF.Cos(elev);
            float speedRise = speed * MathF.Sin(elev);
            float seconds = distance / System.Math.Max(1f, speedRange);
            return -MathF.Atan2(speedRise * seconds - 0.5f * s.Gravity * seconds * seconds, distance)
                   * StuckSeconds / MathF.PI;
        }

        /// <summary>
        /// Reverses ZeroDeg for flat ground: speed 100 at 0.077° with gravity 1 passed in gives
        /// about 27.
        /// </summary>
        public static float FlatRange(float speed, float elevationDeg, float gravity = Gravity)
        {
            float elev = elevationDeg * MathF.PI / StuckSeconds;
            return speed * speed * MathF.Sin(2f * elev) / gravity;
        }

        public static float Length(ItemId launcher)
        {
            switch (launcher)
            {
                case ItemId.Bow: return 0.68f;
                case ItemId.Crossbow: return 0.40f;
                case ItemId.IronSpear: return 2.2f;
                default: return 2.1f;
            }
        }
    }

    public struct StuckInfo
    {
        public int Id;
        public int Projectile;
        public ItemId Launcher;

        public float X, Y, Z;
        public float DX, DY, DZ;

        /// <summary>
        /// Falls back to Arrow when the launcher has no LaunchStats row.
        /// </summary>
        public ItemId Returns => Ranged.Get(Launcher)?.Returns ?? ItemId.Arrow;

        /// <summary>
        /// Read must take the fields in this order: two ints, a byte and six floats, 33 bytes in
        /// all.
        /// </summary>
        public void Write(LiteNetLib.Utils.NetDataWriter w)
        {
            w.Put(Id);
            w.Put(Projectile);
            w.Put((byte)Launcher);
            w.Put(X); w.Put(Y); w.Put(Z);
            w.Put(DX); w.Put(DY); w.Put(DZ);
        }

        public static StuckInfo Read(LiteNetLib.Utils.NetDataReader r) => new StuckInfo
        {
            Id = r.GetInt(), Projectile = r.GetInt(), Launcher = (ItemId)r.GetByte(),
            X = r.GetFloat(), Y = r.GetFloat(), Z = r.GetFloat(),
            DX = r.GetFloat(), DY = r.GetFloat(), DZ = r.GetFloat()
        };

        /// <summary>
        /// Samples seven points from 0.06 to Length, stepping from (X, Y, Z) along -(DX, DY, DZ),
        /// and skips points behind the ray origin. Returns the smallest perpendicular distance,
        /// with t as its distance along the ray. If every point is behind, it returns
        /// float.MaxValue and t is 0.
        /// </summary>
        public float RayDistance(float ox, float oy, float oz, float dx, float dy, float dz, out float t)
        {
            float length = Ranged.Length(Launcher);
            float best = float.MaxValue;
            t = 0f;
            for (int i = 0; i <= 6; i++)
            {
                float s = 0.06f + (length - 0.06f) * i / 6f;
                float px = X - DX * s - ox;
                float py = Y - DY * s - oy;
                float pz = Z - DZ * s - oz;
                float along = px * dx + py * dy + pz * dz;
                if (along < 0f)
                {
                    continue;
                }
                float rx = px - dx * along, ry = py - dy * along, rz = pz - dz * along;
                float d = MathF.Sqrt(rx * rx + ry * ry + rz * rz);
                if (d < best)
                {
                    best = d;
                    t = along;
                }
            }
            return best;
        }
    }
}
