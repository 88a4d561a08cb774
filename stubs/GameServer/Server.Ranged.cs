// Stand-in for the game's server: what flies. Arrows, spears, thrown charges and rockets leave the
// eye by the shared launch rules (Ranged for what is drawn or thrown, Weapons for the rocket), are
// told to every client at launch (S2C.Projectile) and stepped with Ranged.Step until they meet a body
// or the world or their time is up, which is told too (S2C.ProjectileEnd): then an arrow or a spear
// sticks, a charge lies down with its fuse burning, a rocket bursts.
using System;
using System.Collections.Generic;
using GaldaLix.Shared;

namespace GaldaLix.GameServer
{
    public sealed partial class Server
    {
        sealed class Flight
        {
            // Where it is now and how fast it goes, as the clients were told it at launch.
            public ProjectileInfo Info;
            public Player By;
            public WeaponStats Gun;
            public LaunchStats Launch;
            public float Gravity, Life, Age;
            public double Start;
        }

        readonly List<Flight> _flights = new List<Flight>();

        /// <summary>Sends the held launcher's projectile off along the aim: a drawn or thrown one at
        /// the speed of its draw, scattered by its spread and raised by its zero; a rocket at its
        /// gun's speed and spread.</summary>
        void Launch(Player p, ItemId item, WeaponStats gun, LaunchStats launch, float draw)
        {
            float speed, spread, pitch = p.Pitch;
            if (launch != null)
            {
                float pull = launch.DrawSeconds <= 0f ? 1f : Math.Max(draw, launch.MinDraw);
                speed = Ranged.LaunchSpeed(launch, pull);
                spread = Ranged.Spread(launch, pull, p.Aiming);
                pitch -= Ranged.ZeroDeg(launch, speed);
            }
            else
            {
                speed = gun.Velocity;
                spread = Weapons.Spread(gun, p.Aiming, false, p.Motor.Crouched);
            }
            Weapons.Scatter(p.Yaw, pitch, spread, World.Rng.NextDouble(), World.Rng.NextDouble(), out float dx, out float dy, out float dz);
            var f = new Flight
            {
                Info = new ProjectileInfo
                {
                    Id = _nextShot++, Source = p.Id, Item = item, X = p.Motor.X, Y = p.EyeY, Z = p.Motor.Z,
                    VX = dx * speed, VY = dy * speed, VZ = dz * speed
                },
                By = p, Gun = gun, Launch = launch, Start = Time,
                Gravity = launch != null ? launch.Gravity : Weapons.RocketGravity,
                Life = launch != null ? Ranged.FlightSeconds : Weapons.RocketLifetime
            };
            _flights.Add(f);
            f.Info.Write(Begin(S2C.Projectile));
            SendAll();
        }

        void StepFlights()
        {
            for (int i = _flights.Count - 1; i >= 0; i--)
            {
                var f = _flights[i];
                // Stepped up to the time since launch, so no end is told before the clients'
                // copies of the flight can have got there.
                float dt = Math.Min((float)(Time - f.Start) - f.Age, 0.25f);
                if (dt <= 0f) continue;
                f.Age += dt;
                ref var n = ref f.Info;
                float ox = n.X, oy = n.Y, oz = n.Z;
                Ranged.Step(ref n.X, ref n.Y, ref n.Z, ref n.VX, ref n.VY, ref n.VZ, f.Gravity, dt);
                float sx = n.X - ox, sy = n.Y - oy, sz = n.Z - oz, len = MathF.Sqrt(sx * sx + sy * sy + sz * sz);
                if (len > 1e-4f && Meets(f, ox, oy, oz, sx / len, sy / len, sz / len, len) || f.Age >= f.Life)
                {
                    if (f.Age >= f.Life) End(f, n.X, n.Y, n.Z);
                    _flights.RemoveAt(i);
                }
            }
        }

        /// <summary>Whether the step from (ox, oy, oz) meets a body or the world, and what that does.</summary>
        bool Meets(Flight f, float ox, float oy, float oz, float dx, float dy, float dz, float len)
        {
            var n = f.Info;
            float speed = MathF.Sqrt(n.VX * n.VX + n.VY * n.VY + n.VZ * n.VZ);
            var def = Items.Get(n.Item);
            float damage = f.Launch != null ? Ranged.ImpactDamage(f.Launch, speed, false) : Weapons.BulletDamage(def, f.Gun, 10f, false);
            float headTimes = f.Launch != null ? Ranged.HeadshotMultiplier : f.Gun.HeadshotMultiplier;
            float x, y, z;
            if (HitBody(f.By, ox, oy, oz, dx, dy, dz, len, damage, out float at, headTimes, true))
            {
                x = ox + dx * at; y = oy + dy * at; z = oz + dz * at;
                End(f, x, y, z);
                // A charge that struck someone drops at their feet.
                if (Explosives.Is(n.Item)) PutCharge(f.By, n.Item, x, World.GroundAt(x, z), z, 0f, 1f, 0f, n.Id);
                else if (f.Gun != null && f.Gun.SplashRadius > 0f) Blast(f.By, f.Gun, x, y, z);
                return true;
            }
            if (!World.Collision.Raycast(ox, oy, oz, dx, dy, dz, len, out var hit)) return false;
            End(f, hit.X, hit.Y, hit.Z);
            if (Explosives.Is(n.Item))
            {
                Explosives.SurfaceNormal(hit.Solid, World.Field, hit.X, hit.Y, hit.Z, dx, dy, dz, out float nx, out float ny, out float nz);
                PutCharge(f.By, n.Item, hit.X, hit.Y, hit.Z, nx, ny, nz, n.Id);
                return true;
            }
            if (f.Launch == null)
            {
                if (f.Gun.SplashRadius > 0f) Blast(f.By, f.Gun, hit.X, hit.Y, hit.Z);
                return true;
            }
            Fx(FxKind.ArrowStick, hit.X, hit.Y, hit.Z, n.Source);
            Struck(f.By, hit, f.Launch.StructureDamage, damage);
            // Arrows lodge where they struck at their odds, a thrown spear always, to be picked up again.
            if (f.Launch.Returns != ItemId.None && _stuck.Count < Ranged.MaxStuck
                && (f.Launch.ThrowsSelf || World.Rng.NextDouble() < f.Launch.LodgeChance))
            {
                var info = new StuckInfo
                {
                    Id = _nextShot++, Projectile = n.Id, Launcher = n.Item,
                    X = hit.X - dx * Ranged.Embed, Y = hit.Y - dy * Ranged.Embed, Z = hit.Z - dz * Ranged.Embed, DX = dx, DY = dy, DZ = dz
                };
                _stuck[info.Id] = (info, Time + Ranged.StuckSeconds);
                info.Write(Begin(S2C.StuckAdd));
                SendAll();
            }
            return true;
        }

        void End(Flight f, float x, float y, float z)
        {
            var w = Begin(S2C.ProjectileEnd);
            w.Put(f.Info.Id);
            w.Put(x);
            w.Put(y);
            w.Put(z);
            SendAll();
        }
    }
}
