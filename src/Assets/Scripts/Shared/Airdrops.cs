using System;
using System.Collections.Generic;

namespace GaldaLix.Shared
{
    // Server settings for random airdrops.
    public sealed class AirdropConfig
    {
        public bool RandomDrops = true;
        public float RandomMinMinutes = 40f;
        public float RandomMaxMinutes = 75f;
        public int MinPlayers = 1;
        public int MaxPlanes = 4;
    }

    // One cargo plane's straight flight across the map.
    public struct PlanePath
    {
        public float X0, Z0;         // start of the flight
        public float DirX, DirZ;     // unit heading
        public float Altitude;
        public float Speed;
        public float DropAt;         // seconds into the flight when the crate is released
        public float Duration;       // seconds the whole flight lasts

        public Vec3 At(float t) => new Vec3(X0 + DirX * Speed * t, Altitude, Z0 + DirZ * Speed * t);
        public Vec3 Velocity => new Vec3(DirX * Speed, 0, DirZ * Speed);
        public float Yaw => MathF.Atan2(DirX, DirZ) * 180f / MathF.PI; // +Z at yaw 0

        public void Write(LiteNetLib.Utils.NetDataWriter w)
        {
            w.Put(X0); w.Put(Z0); w.Put(DirX); w.Put(DirZ);
            w.Put(Altitude); w.Put(Speed); w.Put(DropAt); w.Put(Duration);
        }

        public static PlanePath Read(LiteNetLib.Utils.NetDataReader r) => new PlanePath
        {
            X0 = r.GetFloat(), Z0 = r.GetFloat(), DirX = r.GetFloat(), DirZ = r.GetFloat(),
            Altitude = r.GetFloat(), Speed = r.GetFloat(), DropAt = r.GetFloat(), Duration = r.GetFloat(),
        };
    }

    // Airdrops: a cargo plane crosses the map and drops a crate that falls, opens its chute and
    // lands near the target. This class holds the pure rules: the flight plan, the crate's fall,
    // the loot inside, and where crates may land.
    public static class Airdrops
    {
        public const float PlaneSpeed = 62f;
        public const float Altitude = 165f;
        public const float Approach = 20f;       // seconds from the start of the flight to the drop
        public const float Departure = 20f;      // seconds from the drop to the end of the flight
        public const float RampDrop = 3f;        // the crate leaves this far below the plane
        public const float Carry = 0.45f;        // share of the plane's speed the crate keeps
        public const float ChuteDelay = 1.4f;
        public const float ChuteSpeed = 5.5f;
        public const float ChuteBrake = 1.6f;
        public const float DragFree = 0.25f;
        public const float DragChute = 1.4f;
        public const float Scatter = 18f;
        public const float SmokeSeconds = 240f;
        public const float CrateLifetime = 1200f;
        public const float UnlatchSeconds = 1.5f;
        public const int CrateSlots = 12;

        // Lock bits on the crate structure.
        public const byte LockFalling = 1;
        public const byte LockSmoke = 2;

        public const float CrateWidth = 1.95f;
        public const float CrateDepth = 1.75f;
        public const float CrateHeight = 1.78f;

        // One weapon per crate.
        public static readonly LootTable Guns = new LootTable
        {
            RollsMin = 1,
            RollsMax = 1,
            Pool = new[]
            {
                E(ItemId.AssaultRifle, 1, 1, 6f),
                E(ItemId.Smg, 1, 1, 5f),
                E(ItemId.Rifle, 1, 1, 4f),
                E(ItemId.HeavyPistol, 1, 1, 4f),
                E(ItemId.DrumSmg, 1, 1, 3f),
                E(ItemId.MachineGun, 1, 1, 1.2f),
                E(ItemId.RocketLauncher, 1, 1, 0.8f),
            },
        };

        // The rest of the crate: scrap and medkits always, then a handful of rolls.
        public static readonly LootTable Table = new LootTable
        {
            Always = new[]
            {
                E(ItemId.Scrap, 30, 50, 1f),
                E(ItemId.MedKit, 1, 2, 1f),
            },
            RollsMin = 4,
            RollsMax = 6,
            FlaskWaterMax = 5,
            Pool = new[]
            {
                E(ItemId.RifleAmmo, 40, 80, 7f),
                E(ItemId.Ammo, 48, 96, 7f),
                E(ItemId.Ammo50, 8, 16, 3f),
                E(ItemId.Shell, 10, 20, 3f),
                E(ItemId.Rocket, 1, 2, 1.2f),
                E(ItemId.MetalHelmet, 1, 1, 4f),
                E(ItemId.MetalChest, 1, 1, 3.5f),
                E(ItemId.MilitaryBoots, 1, 1, 3f),
                E(ItemId.TacticalGloves, 1, 1, 3f),
                E(ItemId.HoloSight, 1, 1, 3f),
                E(ItemId.Scope, 1, 1, 1.5f),
                E(ItemId.BlastCharge, 1, 1, 1f),
                E(ItemId.Satchel, 1, 2, 2f),
                E(ItemId.Electronics, 2, 3, 4f),
                E(ItemId.RifleFrame, 1, 1, 3f),
                E(ItemId.SmgFrame, 1, 1, 3f),
                E(ItemId.Spring, 2, 4, 3f),
                E(ItemId.Steel, 10, 20, 3f),
                E(ItemId.Gunpowder, 40, 80, 4f),
                E(ItemId.CannedFood, 2, 3, 3f),
                E(ItemId.WaterBottle, 1, 1, 2f),
                E(ItemId.Flare, 1, 2, 2.5f),
            },
        };

        public static bool Falling(Structure s) => (s.Lock & LockFalling) != 0;

        public static bool Smoking(Structure s) => (s.Lock & LockSmoke) != 0;

        // One tick of a falling crate IN PLACE: free fall first, then the chute opens after
        // ChuteDelay and eases the sink towards ChuteSpeed.
        public static void StepCrate(ref CrateFall f, float dt)
        {
            f.T += dt;
            if (!f.Chute && f.T >= ChuteDelay) f.Chute = true;
            float drag = MathF.Exp(-(f.Chute ? DragChute : DragFree) * dt);
            float vy = f.Vel.Y;
            if (!f.Chute) vy -= 9.81f * dt;
            else vy += (-ChuteSpeed - vy) * (1f - MathF.Exp(-ChuteBrake * dt));
            f.Vel = new Vec3(f.Vel.X * drag, vy, f.Vel.Z * drag);
            f.Pos = f.Pos + f.Vel * dt;
        }

        // How far forward a crate travels while falling `height` metres, and how long that takes.
        public static float Drift(float planeSpeed, float height, out float seconds)
        {
            CrateFall f = new CrateFall { Pos = Vec3.Zero, Vel = new Vec3(0f, 0f, planeSpeed * Carry) };
            int steps = 0;
            while (f.Pos.Y > -height && steps < 20000)
            {
                StepCrate(ref f, 0.05f);
                steps++;
            }
            seconds = steps * 0.05f;
            return f.Pos.Z;
        }

        // A flight on the given heading whose crate lands on (tx, tz).
        public static PlanePath Plan(float tx, float tz, float groundY, float headingDeg)
        {
            float h = headingDeg * MathF.PI / 180f;
            float dx = MathF.Sin(h), dz = MathF.Cos(h);
            float fall = MathF.Max(10f, Altitude - RampDrop - groundY);
            float drift = Drift(PlaneSpeed, fall, out _);
            float dropX = tx - dx * drift, dropZ = tz - dz * drift;
            float lead = PlaneSpeed * Approach;
            return new PlanePath
            {
                X0 = dropX - dx * lead, Z0 = dropZ - dz * lead,
                DirX = dx, DirZ = dz,
                Altitude = Altitude, Speed = PlaneSpeed,
                DropAt = Approach, Duration = Approach + Departure,
            };
        }

        // The crate as it leaves the plane.
        public static CrateFall Release(in PlanePath p)
        {
            Vec3 at = p.At(p.DropAt);
            CrateFall f = default;
            f.Pos = new Vec3(at.X, at.Y - RampDrop, at.Z);
            f.Vel = p.Velocity * Carry;
            return f;
        }

        // Seconds from a flare signal until the crate is on the ground.
        public static float FlareToLanding(float groundY)
        {
            Drift(PlaneSpeed, Altitude - RampDrop - groundY, out float seconds);
            return Flares.CallDelay + Approach + seconds;
        }

        // Seconds until the next random drop.
        public static float NextRandomDelay(Random rng, AirdropConfig c)
        {
            float min = MathF.Max(1f, c.RandomMinMinutes);
            float max = MathF.Max(min, c.RandomMaxMinutes);
            return (min + (float)rng.NextDouble() * (max - min)) * 60f;
        }

        // Inside the map, above the water line and not too steep.
        public static bool GoodSpot(HeightField f, float x, float z)
        {
            if (MathF.Abs(x) > 380f || MathF.Abs(z) > 380f) return false;
            if (f.Sample(x, z) < 0.8f) return false;
            f.Gradient(x, z, out float gx, out float gz);
            return gx * gx + gz * gz < 0.36f;
        }

        // A good spot near (x, z): first within Scatter, then further out; the point itself if none.
        public static void NearSpot(HeightField f, Random rng, float x, float z, out float tx, out float tz)
        {
            for (int i = 0; i < 40; i++)
            {
                float r = i < 20 ? Scatter * MathF.Sqrt((float)rng.NextDouble()) : 20f + 60f * (i - 20) / 20f;
                float ang = (float)rng.NextDouble() * MathF.PI * 2f;
                float cx = x + MathF.Sin(ang) * r;
                float cz = z + MathF.Cos(ang) * r;
                if (GoodSpot(f, cx, cz))
                {
                    tx = cx;
                    tz = cz;
                    return;
                }
            }
            tx = x;
            tz = z;
        }

        public static bool RandomSpot(HeightField f, Random rng, out float tx, out float tz)
        {
            float range = 320f;
            for (int i = 0; i < 200; i++)
            {
                tx = ((float)rng.NextDouble() * 2f - 1f) * range;
                tz = ((float)rng.NextDouble() * 2f - 1f) * range;
                if (GoodSpot(f, tx, tz)) return true;
            }
            tx = tz = 0f;
            return false;
        }

        static LootEntry E(ItemId item, int min, int max, float w) => new LootEntry(item, min, max, w);

        // A crate's contents: a weapon with ammo for it, then the rest of the table.
        public static List<ItemStack> Roll(Random rng)
        {
            List<ItemStack> loot = Guns.Roll(rng);
            foreach (ItemStack s in loot.ToArray())
            {
                ItemId ammo = Items.Get(s.Item).Ammo;
                int mag = Math.Max(1, Weapons.MagSize(s.Item));
                if (ammo != default(ItemId))
                    loot.Add(new ItemStack { Item = ammo, Count = Math.Min(Items.Get(ammo).Stack, mag * rng.Next(1, 3)) });
            }
            loot.AddRange(Table.Roll(rng));
            return loot;
        }
    }
}
