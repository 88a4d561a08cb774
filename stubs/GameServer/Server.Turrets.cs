// Stand-in for the game's server: turrets at work, by TurretRules. A turret that is on and has
// rounds scans its cone for strangers (ShootsPlayer: hostile ones only in peaceful mode) and, if so
// set, for animals that are not shy (ShootsAnimal); it warns while it takes a new target, turns onto
// it at its rates (Traverse) and fires bursts of its machine gun, each round scattered by its spread,
// taking one round from its stock and the damage BulletDamageTaken gives. Without power or rounds it
// lets its target go and turns back to face its mount.
using System;
using System.Collections.Generic;
using GaldaLix.Shared;

namespace GaldaLix.GameServer
{
    public sealed partial class Server
    {
        sealed class Gunner
        {
            public float Yaw, Pitch;
            public Player Target;
            public Animal Beast;
            public double Since, SeenAt, NextScan, NextShot;
            public int BurstLeft;
            public float LastX, LastZ;
            public bool Moving;
            public bool Busy => Target != null || Beast != null;
        }

        readonly Dictionary<int, Gunner> _gunners = new Dictionary<int, Gunner>();

        void StepTurrets(float dt)
        {
            foreach (var (id, settings) in _turrets)
            {
                if (!World.Structures.All.TryGetValue(id, out var s)) continue;
                var g = GunnerOf(s);
                float facing = TurretRules.FacingYaw(s.Edge);
                var stock = World.Stocks.TryGetValue(id, out var inv) ? inv : null;
                if (!s.Open || stock == null || stock.CountOf(TurretRules.Ammo) <= 0 || g.Target?.Dead == true || g.Beast?.Dead == true)
                {
                    g.Target = null;
                    g.Beast = null;
                }
                else if (Time >= g.NextScan) Scan(s, g, settings, facing);
                if (!g.Busy)
                {
                    TurretRules.Traverse(ref g.Yaw, ref g.Pitch, facing, 0f, dt, TurretRules.IdleReturnRate, TurretRules.IdleReturnRate);
                    continue;
                }
                AimPoint(g, out float tx, out float ty, out float tz);
                TurretRules.Pivot(s, out float px, out float py, out float pz);
                TurretRules.AimAt(px, py, pz, tx, ty, tz, out float yaw, out float pitch);
                TurretRules.ClampToCone(facing, ref yaw, ref pitch);
                bool onIt = TurretRules.Traverse(ref g.Yaw, ref g.Pitch, yaw, pitch, dt);
                if (onIt && Time >= g.Since + TurretRules.AcquireSeconds && Time >= g.NextShot) TurretFire(s, g, stock);
            }
            if (_tick % GameConfig.SnapshotEveryTicks == 0) SendTurrets();
        }

        Gunner GunnerOf(Structure s)
        {
            if (!_gunners.TryGetValue(s.Id, out var g)) _gunners[s.Id] = g = new Gunner { Yaw = TurretRules.FacingYaw(s.Edge) };
            return g;
        }

        /// <summary>What a receiver sees: on, out of rounds, on a target, warning while it takes one.</summary>
        byte TurretFlags(Structure s, Gunner g)
        {
            bool ammo = World.Stocks.TryGetValue(s.Id, out var stock) && stock.CountOf(TurretRules.Ammo) > 0;
            return (byte)((s.Open ? TurretRules.NetOn : 0) | (ammo ? 0 : TurretRules.NetNoAmmo)
                | (g.Busy ? TurretRules.NetTarget : 0) | (g.Busy && Time < g.Since + TurretRules.AcquireSeconds ? TurretRules.NetWarn : 0));
        }

        /// <summary>Keeps the target while it is seen and lets it go once unseen for a while; without
        /// one, takes the nearest it may shoot, with a warning beep.</summary>
        void Scan(Structure s, Gunner g, byte settings, float facing)
        {
            g.NextScan = Time + TurretRules.ScanInterval;
            if (g.Busy)
            {
                bool alive = g.Target != null ? !g.Target.Dead && _players.ContainsKey(g.Target.Id) : !g.Beast.Dead;
                AimPoint(g, out float x, out float y, out float z);
                if (alive && Sees(s, facing, x, y, z)) g.SeenAt = Time;
                else if (!alive || Time - g.SeenAt > TurretRules.LoseSeconds) { g.Target = null; g.Beast = null; }
                if (g.Busy)
                {
                    // Moving is what the target did since the last scan.
                    g.Moving = (x - g.LastX) * (x - g.LastX) + (z - g.LastZ) * (z - g.LastZ) > 0.01f;
                    g.LastX = x;
                    g.LastZ = z;
                    return;
                }
            }
            float best = TurretRules.Range * TurretRules.Range;
            foreach (var p in _players.Values)
            {
                if (p.Dead || p.Vehicle != 0 || !TurretRules.ShootsPlayer(RelationOf(s, p), Time < p.HostileUntil, settings)) continue;
                float d = Dist2(s.X, s.Z, p);
                if (d < best && Sees(s, facing, p.Motor.X, p.Motor.Y + 1.2f, p.Motor.Z)) { best = d; g.Target = p; }
            }
            foreach (var a in World.Animals.Values)
            {
                if (!TurretRules.ShootsAnimal(a.Kind, a.Dead, settings)) continue;
                float d = (a.X - s.X) * (a.X - s.X) + (a.Z - s.Z) * (a.Z - s.Z);
                float y = a.Y + Shared.Animals.Get(a.Kind).Height * 0.6f;
                if (d < best && Sees(s, facing, a.X, y, a.Z)) { best = d; g.Beast = a; g.Target = null; }
            }
            if (!g.Busy) return;
            g.Since = g.SeenAt = Time;
            AimPoint(g, out g.LastX, out _, out g.LastZ);
            g.BurstLeft = World.Rng.Next(TurretRules.BurstMin, TurretRules.BurstMax + 1);
            TurretRules.Pivot(s, out float px, out float py, out float pz);
            Fx(FxKind.TurretAlert, px, py, pz, TurretRules.FxSourceBase + s.Id);
        }

        /// <summary>A point within range and the turret's cone, with a clear line from its muzzle.</summary>
        bool Sees(Structure s, float facing, float x, float y, float z)
        {
            TurretRules.Pivot(s, out float px, out float py, out float pz);
            float dx = x - px, dy = y - py, dz = z - pz;
            if (dx * dx + dy * dy + dz * dz > TurretRules.Range * TurretRules.Range) return false;
            TurretRules.AimAt(px, py, pz, x, y, z, out float yaw, out float pitch);
            if (!TurretRules.InCone(facing, yaw, pitch)) return false;
            TurretRules.Muzzle(s, yaw, pitch, out float mx, out float my, out float mz);
            return !World.Collision.SegmentBlocked(mx, my, mz, x, y, z);
        }

        /// <summary>Owner, on a cupboard that covers the turret, in the owner's team or clan, or a stranger.</summary>
        TurretRelation RelationOf(Structure s, Player p)
        {
            if (s.Owner == p.Id) return TurretRelation.Owner;
            if (ZoneOf(p, s.X, s.Z) == 1) return TurretRelation.Authorized;
            if (_teams.Of(s.Owner)?.Has(p.Id) == true || _clans.Of(s.Owner)?.Has(p.Id) == true) return TurretRelation.Group;
            return TurretRelation.Stranger;
        }

        void AimPoint(Gunner g, out float x, out float y, out float z)
        {
            if (g.Target != null)
            {
                x = g.Target.Motor.X; y = g.Target.Motor.Y + 1.2f; z = g.Target.Motor.Z;
                return;
            }
            x = g.Beast.X; y = g.Beast.Y + Shared.Animals.Get(g.Beast.Kind).Height * 0.6f; z = g.Beast.Z;
        }

        /// <summary>One round: from the stock, out of the muzzle along the aim scattered by the
        /// turret's spread, into the target's body or else the world; then the next one of the
        /// burst, or the pause after it.</summary>
        void TurretFire(Structure s, Gunner g, Inventory stock)
        {
            Take(stock, TurretRules.Ammo, 1);
            ContainerChanged(s.Id);
            int source = TurretRules.FxSourceBase + s.Id;
            TurretRules.Muzzle(s, g.Yaw, g.Pitch, out float mx, out float my, out float mz);
            Fx(FxKind.Shot, mx, my, mz, source);
            AimPoint(g, out float tx, out float ty, out float tz);
            float dist = MathF.Sqrt((tx - mx) * (tx - mx) + (ty - my) * (ty - my) + (tz - mz) * (tz - mz));
            Weapons.Scatter(g.Yaw, g.Pitch, TurretRules.Spread(dist, g.Moving, (float)(Time - g.Since)),
                World.Rng.NextDouble(), World.Rng.NextDouble(), out float dx, out float dy, out float dz);
            if (--g.BurstLeft <= 0)
            {
                g.BurstLeft = World.Rng.Next(TurretRules.BurstMin, TurretRules.BurstMax + 1);
                g.NextShot = Time + TurretRules.BurstPauseMin + World.Rng.NextDouble() * (TurretRules.BurstPauseMax - TurretRules.BurstPauseMin);
            }
            else g.NextShot = Time + TurretRules.ShotInterval;

            float at = -1f;
            bool head = false;
            if (g.Target != null)
            {
                var m = g.Target.Motor;
                float h = PlayerMotor.Height(in m);
                at = RayCapsule(mx, my, mz, dx, dy, dz, m.X, m.Y, m.Z, h, GameConfig.PlayerRadius + 0.1f);
                head = at >= 0f && my + dy * at > m.Y + h - Weapons.HeadZone;
            }
            else if (AnimalHits.RayOnGround(World.Field, g.Beast.Kind, g.Beast.Id, g.Beast.Male, AnimalHits.PoseOf(false, false, g.Beast.State),
                g.Beast.X, g.Beast.Y, g.Beast.Z, g.Beast.Yaw, mx, my, mz, dx, dy, dz, TurretRules.BulletRange, 0f, out float along, out var part))
            {
                at = along;
                head = part == AnimalHitPart.Head;
            }
            bool wall = World.Collision.Raycast(mx, my, mz, dx, dy, dz, TurretRules.BulletRange, out var hit, false, true);
            if (at < 0f || at > TurretRules.BulletRange || wall && hit.Distance < at)
            {
                if (wall) Fx(BulletOn(hit), hit.X, hit.Y, hit.Z, source);
                return;
            }
            var gun = Weapons.Get(TurretRules.Weapon);
            float damage = TurretRules.BulletDamageTaken(Items.Get(TurretRules.Weapon), gun, at);
            Fx(head ? FxKind.BulletHead : FxKind.BulletBody, mx + dx * at, my + dy * at, mz + dz * at, source);
            if (g.Target != null) Hurt(g.Target, damage * (1f - Items.Protection(g.Target.Wear)), "Вас застрелила " + TurretRules.Name.ToLowerInvariant());
            else World.Hurt(g.Beast, damage, s.X, s.Z, Time);
        }
    }
}
