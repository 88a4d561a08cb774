using System;
using System.Collections.Generic;

namespace GaldaLix.Shared
{
    // The satchel charge and the blast charge. Both are thrown; their fuse starts when they're
    // thrown, then they beep faster and faster until they detonate. Damage away from the charge
    // comes from the `Blast` weapon stats through `Weapons`; a structure the charge is attached
    // to takes `Direct` instead.
    public sealed class ChargeStats
    {
        public ItemId Item;
        public float Fuse;                       // seconds, before the per-throw jitter
        public float FuseJitter;                 // ± this much, rolled per throw
        public float BeepSlow, BeepFast;         // seconds between beeps at the start / the end of the fuse
        public float Direct;                     // structure damage for the face the charge is attached on
        public WeaponStats Blast;                // the area effect around the detonation point
        public bool Sparks;                      // the loud flicker while burning — the satchel's
        public float Scale = 1f;                 // how big the model is drawn — the blast charge is a steel drum, not a pouch
    }

    public static class Explosives
    {
        public const float PlaceReach = 2.4f;    // attaching one to a wall reaches slightly past a swing, never a free shot
        public const float LedFlash = 0.08f;     // each LED beep's flash

        static readonly ChargeStats[] Table = new ChargeStats[102];

        static Explosives()
        {
            Add(new ChargeStats
            {
                Item = ItemId.Satchel, Fuse = 7.5f, FuseJitter = 1.5f, BeepSlow = 1.2f, BeepFast = 0.25f,
                Direct = 160, Sparks = true, Scale = 0.75f,
                Blast = new WeaponStats { Item = ItemId.Satchel, SplashRadius = 4f, SplashPlayerDamage = 70, StructureSplashRadius = 1.6f, SplashStructureDamage = 60 },
            });
            Add(new ChargeStats
            {
                Item = ItemId.BlastCharge, Fuse = 10, FuseJitter = 0, BeepSlow = 1f, BeepFast = 0.1f,
                Direct = 480, Scale = 1.5f,
                Blast = new WeaponStats { Item = ItemId.BlastCharge, SplashRadius = 6.5f, SplashPlayerDamage = 160, StructureSplashRadius = 2.8f, SplashStructureDamage = 200 },
            });
        }

        static void Add(ChargeStats s)
        {
            Table[(byte)s.Item] = s;
        }

        public static bool Is(ItemId id) => Get(id) != null;

        public static ChargeStats Get(ItemId id)
        {
            int i = (byte)id;
            return i > 0 && i < Table.Length ? Table[i] : null;
        }

        // The longest a thrown charge can take to go off.
        public static float MaxFuse => Math.Max(Get(ItemId.Satchel).Fuse + Get(ItemId.Satchel).FuseJitter,
                                                Get(ItemId.BlastCharge).Fuse + Get(ItemId.BlastCharge).FuseJitter);

        public static float FuseFor(ChargeStats s, double u) => s.Fuse + (float)(u * 2 - 1) * s.FuseJitter;

        // Seconds until the next beep: BeepSlow with the whole fuse left, easing down to BeepFast
        // at the end.
        public static float BeepInterval(ChargeStats s, float remaining, float fuse)
        {
            float f = Math.Clamp(remaining / Math.Max(0.01f, fuse), 0, 1);
            return s.BeepFast + (s.BeepSlow - s.BeepFast) * MathF.Pow(f, 1.4f);
        }

        // Every beep from the throw to the detonation, as seconds from the throw.
        public static List<float> Beeps(ChargeStats s, float fuse)
        {
            var times = new List<float>();
            float t = 0;
            while (t < fuse - 0.03f && times.Count < 1000)
            {
                times.Add(t);
                t += BeepInterval(s, fuse - t, fuse);
            }
            return times;
        }

        // Whether the LED is lit `elapsed` seconds in: each light only stays on while the beep it
        // announces is the newest one, and half an interval is all it gets.
        public static bool LedOn(List<float> beeps, float elapsed)
        {
            for (int i = beeps.Count - 1; i >= 0; i--)
                if (beeps[i] <= elapsed)
                {
                    float gap = i + 1 < beeps.Count ? beeps[i + 1] - beeps[i] : 0.16f;
                    return elapsed - beeps[i] < Math.Min(LedFlash, gap * 0.5f);
                }
            return false;
        }

        // One living body's share of the blast.
        public static float LivingDamage(ChargeStats s, float distance) => Weapons.BlastPlayerDamage(s.Blast, distance);

        // One structure's share: its normal falloff from the blast point, or `Direct` for the face
        // the charge was attached on.
        public static float StructureDamage(ChargeStats s, StructureKind kind, BuildGrade grade, float distance, bool attached)
        {
            if (!attached)
                return Weapons.BlastStructureDamage(s.Blast, kind, grade, distance);
            return s.Direct;
        }

        // The surface normal at the point the charge hit, for laying it flat against: the ground's
        // slope, or the face of the solid it struck. Never points along the throw direction.
        public static void SurfaceNormal(Solid s, HeightField field, float x, float y, float z,
                                         float dx, float dy, float dz, out float nx, out float ny, out float nz)
        {
            if (s == null)
            {
                // the slope of the ground at the point in x and z
                float sx = (field.Sample(x + 0.3f, z) - field.Sample(x - 0.3f, z)) / 0.6f;
                float sz = (field.Sample(x, z + 0.3f) - field.Sample(x, z - 0.3f)) / 0.6f;
                nx = -sx; ny = 1; nz = -sz;
            }
            else if (s.Poly != null)
            {
                // the polygonal solid: its sloped top, its flat bottom, or the side the ray crossed
                float topY = s.TopAt(x, z, out float tx, out float tz);
                if (MathF.Abs(y - topY) < 0.04f)
                { nx = -tx; ny = 1; nz = -tz; }
                else if (MathF.Abs(y - s.Y0) < 0.04f)
                { nx = 0; ny = -1; nz = 0; }
                else
                {
                    Solid.PolyDistance(s.Poly, x + dx * 0.01f, z + dz * 0.01f, out _, out _, out float cnx, out float cnz);
                    nx = cnx; ny = 0; nz = cnz;
                }
            }
            else if (s.Round || s.Circles != null)
            {
                // the round solid: its top, or away from the nearest point of its centre
                if (MathF.Abs(y - s.Y1) < 0.04f)
                { nx = 0; ny = 1; nz = 0; }
                else
                {
                    float vx = (s.X0 + s.X1) * 0.5f, vz = (s.Z0 + s.Z1) * 0.5f;
                    if (s.Round) s.Near(x, z, out vx, out vz);
                    nx = x - vx; ny = 0; nz = z - vz;
                }
            }
            else
            {
                float best = MathF.Abs(x - s.X0);
                nx = -1;
                ny = 0;
                nz = 0;
                Tie(MathF.Abs(x - s.X1), 1, 0, 0, ref best, ref nx, ref ny, ref nz);
                Tie(MathF.Abs(y - s.Y0), 0, -1, 0, ref best, ref nx, ref ny, ref nz);
                Tie(MathF.Abs(y - s.Y1), 0, 1, 0, ref best, ref nx, ref ny, ref nz);
                Tie(MathF.Abs(z - s.Z0), 0, 0, -1, ref best, ref nx, ref ny, ref nz);
                Tie(MathF.Abs(z - s.Z1), 0, 0, 1, ref best, ref nx, ref ny, ref nz);
            }
            float nl = MathF.Sqrt(nx * nx + ny * ny + nz * nz);
            if (nl < 0.00001f) { nx = -dx; ny = -dy; nz = -dz; nl = 1; }
            nx /= nl; ny /= nl; nz /= nl;
            if (nx * dx + ny * dy + nz * dz > 0.05f) { nx = -dx; ny = -dy; nz = -dz; }
        }

        internal static void Tie(float d, float ax, float ay, float az, ref float best, ref float bx, ref float by, ref float bz)
        {
            if (d >= best) return;
            best = d;
            bx = ax; by = ay; bz = az;
        }
    }

    // One burning charge as it's sent over the network: where its centre is, which way it's
    // leaning, which projectile it belongs to, who threw it, and how far into its fuse it is.
    public struct ChargeInfo
    {
        public int Id, Projectile, Owner;
        public ItemId Item;
        public float X, Y, Z;                    // the charge's centre
        public float NX, NY, NZ;                 // which way it's leaning, unit
        public float Spin;                       // its own rotation, radians
        public float Fuse, Elapsed;              // fuse length and how far in it is

        public void Write(LiteNetLib.Utils.NetDataWriter w)
        {
            w.Put(Id); w.Put(Projectile); w.Put(Owner); w.Put((byte)Item);
            w.Put(X); w.Put(Y); w.Put(Z);
            w.Put(NX); w.Put(NY); w.Put(NZ);
            w.Put(Spin);
            w.Put(Fuse); w.Put(Elapsed);
        }

        public static ChargeInfo Read(LiteNetLib.Utils.NetDataReader r) => new ChargeInfo
        {
            Id = r.GetInt(), Projectile = r.GetInt(), Owner = r.GetInt(), Item = (ItemId)r.GetByte(),
            X = r.GetFloat(), Y = r.GetFloat(), Z = r.GetFloat(),
            NX = r.GetFloat(), NY = r.GetFloat(), NZ = r.GetFloat(),
            Spin = r.GetFloat(),
            Fuse = r.GetFloat(), Elapsed = r.GetFloat(),
        };
    }
}
