// Stand-in for the game's server: what happens without anyone asking — nodes grow back, animals
// wander, ovens burn, charges go off, arrows rot — plus airdrops and signal flares (Airdrops,
// Flares) and the admin panel's orders (Admin). Every player is an admin on the stand-in.
using System;
using System.Collections.Generic;
using GaldaLix.Shared;
using LiteNetLib;
using LiteNetLib.Utils;

namespace GaldaLix.GameServer
{
    public sealed partial class Server
    {
        sealed class Plane
        {
            public int Id;
            public PlanePath Path;
            public double Start;
            public AirdropCause Cause;
            public bool Dropped;
        }

        sealed class Crate
        {
            public Structure Box;
            public CrateFall Fall;
        }

        sealed class Flare
        {
            public int Id, Owner;
            public Vec3 Pos, Vel;
            public double OutAt;
            public bool Landed;
        }

        readonly List<Plane> _planes = new List<Plane>();
        readonly List<Crate> _falling = new List<Crate>();
        readonly List<Flare> _flares = new List<Flare>();
        readonly List<(double At, float X, float Z)> _calls = new List<(double, float, float)>();
        readonly AirdropConfig _airdrops = new AirdropConfig();
        double _nextRandomDrop = -1;
        int _nextPlane = 1;

        void StepWorld(float dt)
        {
            foreach (var n in World.Nodes.Values)
                if (!n.Alive && Time >= n.RespawnAt)
                {
                    World.SetAlive(n, true);
                    Begin(S2C.NodeState).Put(n.Spawn.Id);
                    _w.Put(true);
                    SendAll();
                }
            StepAnimalSenses();
            World.StepAnimals(dt, Time, _players.Values);
            StepGuards(dt);
            StepTurrets(dt);
            StepMachines(dt);
            StepFlights();
            StepCharges();
            StepVehicles(dt);
            StepAirdrops(dt);
            StepSacks(dt);
            if (_tick % 20 == 0)
            {
                var rot = new List<int>();
                foreach (var kv in _stuck) if (Time >= kv.Value.Until) rot.Add(kv.Key);
                foreach (var id in rot)
                {
                    _stuck.Remove(id);
                    Begin(S2C.StuckRemove).Put(id);
                    SendAll();
                }
                foreach (var p in _players.Values) if (_cupboards.Count > 0) SendPrivilege(p, 0);
            }
        }

        // --- airdrops and flares ---

        void CallAirdrop(float x, float z, AirdropCause cause)
        {
            float ground = World.GroundAt(x, z);
            var plane = new Plane
            {
                Id = _nextPlane++, Cause = cause, Start = Time,
                Path = Airdrops.Plan(x, z, ground, (float)World.Rng.NextDouble() * 360f)
            };
            _planes.Add(plane);
            var w = Begin(S2C.Airdrop);
            w.Put((byte)0);
            w.Put(plane.Id);
            w.Put((byte)cause);
            w.Put(0f);
            plane.Path.Write(w);
            SendAll();
        }

        void StepAirdrops(float dt)
        {
            if (_nextRandomDrop < 0) _nextRandomDrop = Time + Airdrops.NextRandomDelay(World.Rng, _airdrops);
            if (Time >= _nextRandomDrop && _players.Count >= _airdrops.MinPlayers)
            {
                _nextRandomDrop = Time + Airdrops.NextRandomDelay(World.Rng, _airdrops);
                if (Airdrops.RandomSpot(World.Field, World.Rng, out float rx, out float rz)) CallAirdrop(rx, rz, AirdropCause.Random);
            }
            for (int i = _calls.Count - 1; i >= 0; i--)
                if (Time >= _calls[i].At)
                {
                    Airdrops.NearSpot(World.Field, World.Rng, _calls[i].X, _calls[i].Z, out float tx, out float tz);
                    CallAirdrop(tx, tz, AirdropCause.Flare);
                    _calls.RemoveAt(i);
                }
            for (int i = _planes.Count - 1; i >= 0; i--)
            {
                var plane = _planes[i];
                float t = (float)(Time - plane.Start);
                if (!plane.Dropped && t >= plane.Path.DropAt)
                {
                    plane.Dropped = true;
                    var fall = Airdrops.Release(in plane.Path);
                    var box = World.Add(StructureKind.SupplyCrate, fall.Pos.X, fall.Pos.Y, fall.Pos.Z, 0, 0);
                    box.Lock = Airdrops.LockFalling;
                    var stock = new Inventory(Airdrops.CrateSlots);
                    foreach (var s in Airdrops.Roll(World.Rng)) stock.AddStack(s);
                    World.Stocks[box.Id] = stock;
                    AnnounceAdd(box);
                    _falling.Add(new Crate { Box = box, Fall = fall });
                }
                if (t < plane.Path.Duration) continue;
                _planes.RemoveAt(i);
                Begin(S2C.Airdrop).Put((byte)1);
                _w.Put(plane.Id);
                SendAll();
            }
            for (int i = _falling.Count - 1; i >= 0; i--)
            {
                var c = _falling[i];
                if (!World.Structures.All.ContainsKey(c.Box.Id)) { _falling.RemoveAt(i); continue; }
                Airdrops.StepCrate(ref c.Fall, dt);
                float ground = World.GroundAt(c.Fall.Pos.X, c.Fall.Pos.Z);
                bool landed = c.Fall.Pos.Y <= ground;
                if (landed) c.Fall.Pos = new Vec3(c.Fall.Pos.X, ground, c.Fall.Pos.Z);
                World.Structures.MoveLoose(c.Box, c.Fall.Pos.X, c.Fall.Pos.Y, c.Fall.Pos.Z);
                var w = Begin(S2C.Airdrop);
                w.Put((byte)2);
                w.Put(c.Box.Id);
                w.Put(c.Fall.Pos.X);
                w.Put(c.Fall.Pos.Y);
                w.Put(c.Fall.Pos.Z);
                w.Put((byte)((c.Fall.Chute ? 1 : 0) | (landed ? 2 : 0)));
                w.Put(landed ? Airdrops.SmokeSeconds : 0f);
                SendAll(landed ? DeliveryMethod.ReliableOrdered : DeliveryMethod.Unreliable);
                if (!landed) continue;
                c.Box.Lock = Airdrops.LockSmoke;
                AnnounceUpdate(c.Box);
                _falling.RemoveAt(i);
            }
            for (int i = _flares.Count - 1; i >= 0; i--)
            {
                var f = _flares[i];
                if (!f.Landed)
                {
                    var from = f.Pos;
                    Flares.Step(ref f.Pos, ref f.Vel, dt);
                    // A round that meets someone burns them and drops where it struck.
                    var step = f.Pos - from;
                    float len = step.Length;
                    float at = 0f;
                    bool struck = len > 1e-4f && _players.TryGetValue(f.Owner, out var by)
                        && HitBody(by, from.X, from.Y, from.Z, step.X / len, step.Y / len, step.Z / len, len, Flares.HitDamage, out at, 1f, true);
                    if (struck) f.Pos = from + step * (at / len);
                    float ground = World.GroundAt(f.Pos.X, f.Pos.Z);
                    if (struck || f.Pos.Y <= ground)
                    {
                        f.Landed = true;
                        f.Pos = new Vec3(f.Pos.X, ground, f.Pos.Z);
                        var w = Begin(S2C.Flare);
                        w.Put((byte)1);
                        w.Put(f.Id);
                        w.Put(f.Pos.X);
                        w.Put(f.Pos.Y);
                        w.Put(f.Pos.Z);
                        SendAll();
                    }
                }
                if (Time < f.OutAt) continue;
                _flares.RemoveAt(i);
                Begin(S2C.Flare).Put((byte)2);
                _w.Put(f.Id);
                SendAll();
            }
        }

        /// <summary>The player's rounds still in the air.</summary>
        int FlaresUp(Player p) => _flares.FindAll(f => f.Owner == p.Id && !f.Landed).Count;

        /// <summary>A flare fired high into open sky, climbing far enough, calls a plane to drop a
        /// crate near it.</summary>
        void LaunchFlare(Player p, float x, float y, float z, float dx, float dy, float dz)
        {
            var f = new Flare
            {
                Id = _nextShot++, Owner = p.Id, Pos = new Vec3(x, y, z),
                Vel = new Vec3(dx, dy, dz) * Flares.Speed, OutAt = Time + Flares.BurnSeconds
            };
            _flares.Add(f);
            var w = Begin(S2C.Flare);
            w.Put((byte)0);
            w.Put(f.Id);
            w.Put(f.Owner);
            w.Put(f.Pos.X);
            w.Put(f.Pos.Y);
            w.Put(f.Pos.Z);
            w.Put(f.Vel.X);
            w.Put(f.Vel.Y);
            w.Put(f.Vel.Z);
            w.Put(Flares.BurnSeconds);
            SendAll();
            bool open = !World.Collision.Raycast(x, y, z, 0f, 1f, 0f, Flares.SkyCheck, out _);
            if (Flares.SignalPitch(p.Pitch) && open && Flares.ApexHeight(f.Pos, f.Vel) - y >= Flares.MinClimb
                && _planes.Count < Flares.MaxFlarePlanes)
                _calls.Add((Time + Flares.CallDelay, p.Motor.X, p.Motor.Z));
        }

        // --- the admin panel ---

        void AdminOrder(Player p, AdminOp op, NetDataReader r)
        {
            switch (op)
            {
                case AdminOp.SpawnVehicle: SpawnVehicle(p, (VehicleKind)r.GetByte()); break;
                case AdminOp.GiveItem:
                {
                    var item = (ItemId)r.GetByte();
                    int count = Math.Clamp(r.GetInt(), 1, Admin.MaxGive);
                    if (!Items.IsValid(item) || item >= ItemId.Count) return;
                    var stack = new ItemStack { Item = item, Count = count, Ammo = Items.ChargeCapacity(item) };
                    Give(p, stack);
                    Gained(p, item, count, false);
                    break;
                }
                case AdminOp.TestKit:
                    foreach (var (item, count) in TestKit)
                        Give(p, new ItemStack { Item = item, Count = count, Ammo = Items.ChargeCapacity(item) });
                    break;
                case AdminOp.Heal:
                    p.Hp = GameConfig.PlayerMaxHp;
                    p.Hunger = p.Thirst = 100f;
                    p.StatsDirty = true;
                    break;
                case AdminOp.ToggleGod: p.God = !p.God; SendAdminFlags(p); break;
                case AdminOp.ToggleFly: p.Fly = !p.Fly; SendAdminFlags(p); break;
                case AdminOp.TeleportTo: Teleport(p, r.GetFloat(), r.GetFloat()); break;
                case AdminOp.TeleportPlace:
                {
                    var place = (AdminPlace)r.GetByte();
                    var m = World.Monuments.Count > 0 ? World.Monuments[0] : null;
                    if (place == AdminPlace.Warehouse && m != null) Teleport(p, m.ApproachX, m.ApproachZ);
                    else if (place == AdminPlace.NearestSite && World.Field.Ruins.Count > 0)
                    {
                        var best = World.Field.Ruins[0];
                        foreach (var ruin in World.Field.Ruins)
                            if (Dist2(ruin.X, ruin.Z, p) < Dist2(best.X, best.Z, p)) best = ruin;
                        Teleport(p, best.X + best.Radius + 2f, best.Z);
                    }
                    else if (place == AdminPlace.Spawn)
                    {
                        World.FindSpawn(World.Rng, out float x, out _, out float z);
                        Teleport(p, x, z);
                    }
                    else if (place == AdminPlace.Showcase && World.Monuments.Find(x => x.Place.Kind == MonumentKind.Showcase) is { } show)
                        Teleport(p, show.ApproachX, show.ApproachZ);
                    else Toast(p, "На этом сервере такого места нет");
                    break;
                }
                case AdminOp.SetTime: DayTime = Math.Clamp(r.GetFloat(), 0f, 1f) % 1f; break;
                case AdminOp.SpawnAnimal:
                {
                    var kind = (AnimalKind)r.GetByte();
                    if (Shared.Animals.IsValid(kind)) World.SpawnAnimal(kind, p);
                    break;
                }
                case AdminOp.KillAnimals:
                    foreach (var a in World.Animals.Values)
                        if (!a.Dead && Dist2(a.X, a.Z, p) <= Admin.KillRadius * Admin.KillRadius) World.Kill(a, Time);
                    break;
                case AdminOp.ClearInventory:
                    Array.Clear(p.Inv.Slots);
                    p.InvDirty = true;
                    break;
                case AdminOp.LearnAll:
                    p.Blueprints.LearnAll();
                    SendBlueprints(p);
                    break;
                case AdminOp.ToggleDonation:
                    r.GetByte();
                    Toast(p, "Пожертвования на этом сервере не ведутся");
                    break;
                case AdminOp.Die: Die(p, "Вы погибли"); break;
                case AdminOp.SetCondition:
                {
                    int slot = r.GetByte();
                    float health = Math.Clamp(r.GetFloat(), 0f, 1f);
                    if (slot < p.Inv.Slots.Length && !p.Inv.Slots[slot].IsEmpty)
                    {
                        p.Inv.Slots[slot].Worn = (int)MathF.Round((1f - health) * 100f);
                        p.InvDirty = true;
                    }
                    break;
                }
                case AdminOp.CallAirdrop: CallAirdrop(r.GetFloat(), r.GetFloat(), AirdropCause.Admin); break;
            }
        }

        static readonly (ItemId, int)[] TestKit =
        {
            (ItemId.Hatchet, 1), (ItemId.Pickaxe, 1), (ItemId.AssaultRifle, 1), (ItemId.RifleAmmo, 120),
            (ItemId.Bandage, 5), (ItemId.Wood, 1000), (ItemId.Stone, 1000), (ItemId.MetalFragments, 500),
            (ItemId.Cloth, 200), (ItemId.Scrap, 300)
        };

        static float Dist2(float x, float z, Player p) => (x - p.Motor.X) * (x - p.Motor.X) + (z - p.Motor.Z) * (z - p.Motor.Z);

        void Teleport(Player p, float x, float z)
        {
            if (!float.IsFinite(x) || !float.IsFinite(z)) return;
            LeaveVehicle(p, true);
            x = Math.Clamp(x, -399f, 399f);
            z = Math.Clamp(z, -399f, 399f);
            // The client snaps to a far correction on its next snapshot.
            p.Motor = new MotorState { X = x, Y = World.GroundAt(x, z), Z = z, Grounded = true, Fly = p.Fly };
        }
    }
}
