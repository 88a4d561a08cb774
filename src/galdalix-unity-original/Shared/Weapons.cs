using System;

namespace GaldaLix.Shared
{
    // Every firearm and bow in one table. Durations are seconds, distances
    // metres, damage is what the server subtracts. The hit math lives here as
    // pure functions, so the server and the client compute the same shot.
    public sealed class WeaponStats
    {
        public ItemId Item;
        public FireMode Mode;

        // rounds per minute. The client predicts the refire rate with the same
        // number the server checks, so fast classes lose no shots to the
        // interval test's tolerance.
        public float Rpm = 300.0f;  // klassens avfyrningshastighet i rpm
        public int MagSize = 1;
        public float ReloadSeconds = 2.0f;

        // Hip-fire cone half-angle. ADS narrows it.
        public float HipSpread = 2.0f;
        public float AdsSpread = 0.3f;
        public int Pellets = 1;
        public float Velocity = 400.0f;
        public float FalloffStart = 20.0f;
        public float FalloffEnd = 80.0f;
        public float MinDamage = 0.5f;

        public float HeadshotMultiplier = 2.0f;

        public float RecoilUp = 1.0f;
        public float RecoilSide = 0.3f;
        public float AdsFov = 52.0f;

        public bool Projectile;

        public bool Flare;

        public bool Arrow;

        public float SplashRadius;
        public float SplashPlayerDamage;

        // A zero StructureSplashRadius falls back to SplashRadius.
        public float SplashStructureDamage;
        public float StructureSplashRadius;

        // One shot = 60 / rpm.
        public float Cooldown { get { return 60.0f / Rpm; } }
    }

    // A projectile at one sample.
    //
    // 33 B on the wire: the id, the shooter, the item that fired it, then
    // the six position and velocity floats.
    public struct ProjectileInfo
    {
        public int Id;
        public int Source;
        public ItemId Item;
        public float X, Y, Z;
        public float VX, VY, VZ;

        public void Write(LiteNetLib.Utils.NetDataWriter w)
        {
            w.Put(Id); w.Put(Source); w.Put((byte)Item);
            w.Put(X); w.Put(Y); w.Put(Z);
            w.Put(VX); w.Put(VY); w.Put(VZ);
        }

        public static ProjectileInfo Read(LiteNetLib.Utils.NetDataReader r)
        {
            return new ProjectileInfo
            {
                Id = r.GetInt(), Source = r.GetInt(), Item = (ItemId)r.GetByte(),
                X = r.GetFloat(), Y = r.GetFloat(), Z = r.GetFloat(),
                VX = r.GetFloat(), VY = r.GetFloat(), VZ = r.GetFloat()
            };
        }
    }

    public static class Weapons
    {
        public const float BulletGravity = 9.81f;

        public const float RocketGravity = 2.5f;

        public const float RocketLifetime = 5.0f;

        public const float FireTolerance = 0.1f;

        public const float MaxRewind = 0.5f;

        public const float HeadZone = 0.3f;

        public const float RaiseSeconds = 0.2f;

        public const float SprintFireGrace = 0.15f;

        public const float FireHoldsSprint = 0.35f;

        static readonly WeaponStats[] Table = new WeaponStats[102];
        public const float SpreadScale = 0.65f;
        public const float RecoilScale = 0.6f;

        // Sprinting means forward, moving, with sprint held; shift over S is a backward step.
        public static bool Sprints(in InputCmd c, bool crouched)
        {
            return c.Sprint && c.MoveZ > Weapons.FireTolerance && !c.Crouch && !crouched;
        }

        static Weapons()
        {
            // Pistol — single semi-auto, the rpm is the speed limit.
            Add(new WeaponStats { Item = ItemId.Pistol, Mode = FireMode.Semi,
                Rpm = 400.0f, MagSize = 17, ReloadSeconds = 1.9f, HipSpread = 1.6f, AdsSpread = 0.35f,
                Velocity = 360.0f, FalloffStart = 20.0f, FalloffEnd = 60.0f, MinDamage = 0.5f,
                RecoilUp = 1.6f, RecoilSide = 0.5f, AdsFov = 58.0f });

            // SMG — fast automatic fire at short range.
            Add(new WeaponStats { Item = ItemId.Smg, Mode = FireMode.Auto,
                Rpm = 800.0f, MagSize = 30, ReloadSeconds = 2.6f, HipSpread = 2.2f, AdsSpread = 0.45f,
                Velocity = 400.0f, FalloffStart = 25.0f, FalloffEnd = 70.0f, MinDamage = 0.45f,
                RecoilUp = 0.55f, RecoilSide = 0.35f, AdsFov = 55.0f });

            // Drum SMG — drum-fed sub machinegun: 50 rounds, slower cycle,
            // longer reload.
            Add(new WeaponStats { Item = ItemId.DrumSmg, Mode = FireMode.Auto,
                Rpm = 600.0f, MagSize = 50, ReloadSeconds = 3.6f, HipSpread = 2.6f, AdsSpread = 0.5f,
                Velocity = 400.0f, FalloffStart = 25.0f, FalloffEnd = 75.0f, MinDamage = 0.45f,
                RecoilUp = 0.8f, RecoilSide = 0.5f, AdsFov = 55.0f });

            // Heavy Pistol — semi-auto, slow, heavy recoil.
            Add(new WeaponStats { Item = ItemId.HeavyPistol, Mode = FireMode.Semi,
                Rpm = 150.0f, MagSize = 7, ReloadSeconds = 2.3f, HipSpread = 2.2f, AdsSpread = 0.3f,
                Velocity = 470.0f, FalloffStart = 30.0f, FalloffEnd = 90.0f, MinDamage = 0.55f,
                RecoilUp = 5.5f, RecoilSide = 1.4f, AdsFov = 57.0f });

            // Assault Rifle — the workhorse of PvP.
            Add(new WeaponStats { Item = ItemId.AssaultRifle, Mode = FireMode.Auto,
                Rpm = 600.0f, MagSize = 30, ReloadSeconds = 2.8f, HipSpread = 2.6f, AdsSpread = 0.25f,
                Velocity = 715.0f, FalloffStart = 60.0f, FalloffEnd = 220.0f, MinDamage = 0.6f,
                RecoilUp = 1.15f, RecoilSide = 0.55f, AdsFov = 50.0f });

            // LMG — 650 rpm, a 100-round magazine, slow reload.
            Add(new WeaponStats { Item = ItemId.MachineGun, Mode = FireMode.Auto,
                Rpm = 650.0f, MagSize = 100, ReloadSeconds = 6.5f, HipSpread = 4.5f, AdsSpread = 0.5f,
                Velocity = 825.0f, FalloffStart = 70.0f, FalloffEnd = 250.0f, MinDamage = 0.6f,
                RecoilUp = 0.42f, RecoilSide = 0.4f, AdsFov = 50.0f });

            // Bolt Rifle — the sniper.
            Add(new WeaponStats { Item = ItemId.Rifle, Mode = FireMode.Semi,
                Rpm = 66.0f, MagSize = 5, ReloadSeconds = 3.2f, HipSpread = 3.0f, AdsSpread = 0.1f,
                Velocity = 780.0f, FalloffStart = 100.0f, FalloffEnd = 300.0f, MinDamage = 0.7f,
                RecoilUp = 3.2f, RecoilSide = 0.6f, AdsFov = 44.0f });

            // Pipe Gun — one shell of eight pellets.
            Add(new WeaponStats { Item = ItemId.PipeGun, Mode = FireMode.Semi,
                Rpm = 60.0f, MagSize = 1, ReloadSeconds = 2.6f, HipSpread = 3.4f, AdsSpread = 2.6f,
                Pellets = 8, Velocity = 380.0f, FalloffStart = 6.0f,
                FalloffEnd = 30.0f, MinDamage = 0.15f, HeadshotMultiplier = 1.5f,
                RecoilUp = 6.0f, RecoilSide = 1.8f, AdsFov = 58.0f });

            // Pipe Shotgun — one shell of eight pellets, wider cone, steep falloff.
            Add(new WeaponStats { Item = ItemId.PipeShotgun, Mode = FireMode.Semi,
                Rpm = 60.0f, MagSize = 1, ReloadSeconds = 2.2f, HipSpread = 4.6f, AdsSpread = 3.6f,
                Pellets = 8, Velocity = 340.0f, FalloffStart = 4.0f,
                FalloffEnd = 20.0f, MinDamage = 0.12f, HeadshotMultiplier = 1.5f,
                RecoilUp = 7.0f, RecoilSide = 2.2f, AdsFov = 60.0f });

            // Signal Pistol — fires a flare.
            Add(new WeaponStats { Item = ItemId.FlareGun, Mode = FireMode.Semi,
                Rpm = 30.0f, MagSize = 1, ReloadSeconds = 2.4f, HipSpread = 1.2f, AdsSpread = 0.6f,
                Velocity = 48.0f, FalloffStart = 10.0f, FalloffEnd = 40.0f, MinDamage = 0.5f,
                RecoilUp = 5.0f, RecoilSide = 1.2f, AdsFov = 60.0f, Flare = true });

            // Rocket Launcher — not hitscan; its blast damages players and
            // structures with separate radii and damage.
            Add(new WeaponStats { Item = ItemId.RocketLauncher, Mode = FireMode.Semi,
                Rpm = 30.0f, MagSize = 1, ReloadSeconds = 4.5f, HipSpread = 1.2f, AdsSpread = 0.15f,
                Velocity = 70.0f, Projectile = true, HeadshotMultiplier = 1.0f, SplashRadius = 6.0f,
                StructureSplashRadius = 4.0f, SplashPlayerDamage = 85.0f, SplashStructureDamage = 260.0f,
                RecoilUp = 4.0f, RecoilSide = 0.8f, AdsFov = 50.0f });

            // Crossbow — fires arrows as projectiles.
            Add(new WeaponStats { Item = ItemId.Crossbow, Mode = FireMode.Semi,
                Rpm = 60.0f, MagSize = 1, ReloadSeconds = 2.4f, HipSpread = 1.1f, AdsSpread = 0.05f,
                Velocity = 100.0f, Projectile = true, Arrow = true, HeadshotMultiplier = 1.6f,
                RecoilUp = 1.4f, RecoilSide = 0.4f, AdsFov = 48.0f });
        }

        static void Add(WeaponStats s) { Table[(byte)s.Item] = s; }

        public static WeaponStats Get(ItemId id)
        {
            int i = (byte)id;
            return i > 0 && i < Table.Length ? Table[i] : null;
        }

        public static bool IsFirearm(ItemId id) { return Get(id) != null; }

        public static int MagSize(ItemId id) { WeaponStats w = Get(id); return w != null ? w.MagSize : 0; }

        // An empty magazine reloads by itself only once the shot cycle is
        // over, so an automatic weapon does not start reloading while the
        // trigger is still held.
        public static bool AutoReloadDue(int inMagazine, int carried, bool reloading, bool cycleOver)
        {
            return inMagazine <= 0 && carried > 0 && !reloading && cycleOver;
        }

        public static float Falloff(WeaponStats w, float distance)
        {
            if (distance <= w.FalloffStart) return 1.0f;
            if (distance >= w.FalloffEnd) return w.MinDamage;
            float f = (distance - w.FalloffStart) / Math.Max(0.01f, w.FalloffEnd - w.FalloffStart);
            return 1.0f + (w.MinDamage - 1.0f) * f;
        }

        // What one pellet or bullet takes off the target at that distance. A
        // pellet carries its share of the damage; the head multiplier is
        // applied when the hit was a head and not a body.
        public static float BulletDamage(ItemDef def, WeaponStats w, float distance, bool head)
        {
            float damage = def.PlayerDamage / Math.Max(1, w.Pellets) * Falloff(w, distance);
            return damage * (head ? w.HeadshotMultiplier : 1.0f);
        }

        // The shot cone in degrees. Moving widens it, crouching narrows it,
        // and aiming replaces the hip number entirely.
        public static float Spread(WeaponStats w, bool aiming, bool moving, bool crouched)
        {
            float s = (aiming ? w.AdsSpread : w.HipSpread) * SpreadScale;
            if (moving) s *= aiming ? 1.5f : 1.35f;
            if (crouched) s *= 0.8f;
            return s;
        }

        // Blast factor per build grade: weaker grades take more damage.
        public static float BlastGradeFactor(BuildGrade g)
        {
            switch (g)
            {
                case BuildGrade.Straw: return 1.6f;
                case BuildGrade.Wood: return 1.25f;
                case BuildGrade.Stone: return 1.0f;
                default: return 0.8f;
            }
        }

        // Blast damage on a structure: full at the centre, falling linearly
        // to 30% at the structure radius, nothing beyond it. Graded kinds are
        // scaled by their grade factor.
        public static float BlastStructureDamage(WeaponStats w, StructureKind kind, BuildGrade grade, float distance)
        {
            float radius = StructureRadius(w);
            if (distance >= radius) return 0.0f;
            float factor = 1.0f - 0.7f * Math.Max(0.0f, distance) / radius;
            return w.SplashStructureDamage * factor * (StructureDefs.IsGraded(kind) ? BlastGradeFactor(grade) : 1.0f);
        }

        public static float BlastPlayerDamage(WeaponStats w, float distance)
        {
            if (distance >= w.SplashRadius) return 0.0f;
            float factor = Math.Max(0.0f, distance - 1.0f) / Math.Max(0.01f, w.SplashRadius - 1.0f);
            return w.SplashPlayerDamage * (1.0f - 0.65f * factor);
        }

        public static float StructureRadius(WeaponStats w) { return w.StructureSplashRadius > 0f ? w.StructureSplashRadius : w.SplashRadius; }

        // A shot inside a cone of `spreadDeg` degrees in all directions, one
        // uniform cap-draw: r = tan(θ)·√u1, φ = 2π·u2. The server and a
        // verifying client must call this with the same two values to agree
        // on a pellet.
        public static void Scatter(float yaw, float pitch, float spreadDeg, double u1, double u2,
            out float dx, out float dy, out float dz)
        {
            Aim.Direction(yaw, pitch, out dx, out dy, out dz);
            if (spreadDeg <= 0.0f) return;

            float r = MathF.Tan(spreadDeg * 3.1415927f / 180.0f) * MathF.Sqrt((float)u1);
            float phi = (float)u2 * 3.1415927f * 2.0f;

            Aim.Direction(yaw + 90.0f, 0.0f, out float rx, out float ry, out float rz);
            float ux = dy * rz - dz * ry, uy = dz * rx - dx * rz, uz = dx * ry - dy * rx;
            if (uy < 0) { ux = -ux; uy = -uy; uz = -uz; }

            float c = MathF.Cos(phi) * r, s = MathF.Sin(phi) * r;
            dx += rx * c + ux * s; dy += ry * c + uy * s; dz += rz * c + uz * s;

            float len = MathF.Sqrt(dx * dx + dy * dy + dz * dz);
            dx /= len; dy /= len; dz /= len;
        }

        // Recoil, returned as the pitch and yaw increments applied to the
        // shooter's aim. Aiming steadies the gun, crouching steadies it
        // further, and the first four shots of a burst kick harder than the
        // rest. The side kick follows a sine over the burst plus noise.
        public static void RecoilKick(WeaponStats w, int shotInBurst, float noise,
            bool aiming, bool crouched, out float up, out float side)
        {
            float steady = (aiming ? 0.75f : 1.0f) * (crouched ? 0.8f : 1.0f) * Weapons.RecoilScale;
            float climb = shotInBurst < 4 ? 1.25f : 0.85f;

            up = w.RecoilUp * climb * steady;
            side = (System.MathF.Sin(shotInBurst * 0.55f + Weapons.RecoilScale) * 0.8f + 0.25f + noise * Weapons.RecoilScale) * w.RecoilSide * steady;
        }

        // The HUD number: loaded first, reserve after a slash.
        public static string AmmoText(int loaded, int reserve)
        {
            return loaded + " / " + reserve;
        }
    }

    public static class WearRules
    {
        public const float SafeLandingSpeed = 11.0f;
        public const float FallDamagePerSpeed = 9.0f;

        public static float FallReduction(ItemId feet)
        {
            switch (feet)
            {
                case ItemId.FootWraps: return 0.15f;
                case ItemId.LeatherBoots: return 0.30f;
                case ItemId.MilitaryBoots: return 0.45f;
                default: return 0.0f;
            }
        }

        public static float GatherBonus(ItemId hands)
        {
            switch (hands)
            {
                case ItemId.HandWraps: return 0.03f;
                case ItemId.LeatherGloves: return 0.05f;
                case ItemId.TacticalGloves: return 0.06f;
                default: return 0.0f;
            }
        }

        public static bool ProtectsFromSharpGround(ItemId feet)
        {
            return Items.Get(feet).Use == ItemUse.Armor && Items.Get(feet).Slot == ArmorSlot.Feet;
        }

        public static ItemId Worn(Inventory wear, ArmorSlot slot)
        {
            int index = (byte)slot;
            if (wear == null || index >= wear.Slots.Length || wear.Slots[index].IsEmpty) return ItemId.None;
            return wear.Slots[index].Item;
        }

        public static float FallDamage(float landingSpeed, ItemId feet)
        {
            float over = landingSpeed - SafeLandingSpeed;
            if (over <= 0.0f) return 0.0f;
            return over * FallDamagePerSpeed * (1.0f - FallReduction(feet));
        }

        public static int GatherYield(int count, float bonus, ref float carry)
        {
            if (count <= 0 || bonus <= 0.0f) return count;
            float exact = count * (1.0f + bonus) + carry;
            int whole = (int)Math.Floor(exact + 0.0001f);
            carry = Math.Max(0.0f, exact - whole);
            return whole;
        }

        public static string EffectText(ItemId id)
        {
            float fall = FallReduction(id);
            float gather = GatherBonus(id);
            if (fall > 0.0f) return ", урон от падения −" + (int)(fall * 100.0f + 0.5f) + "%";
            if (gather > 0.0f) return ", добыча +" + (int)(gather * 100.0f + 0.5f) + "%";
            return "";
        }
    }
}
