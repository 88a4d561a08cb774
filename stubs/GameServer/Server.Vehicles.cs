// Stand-in for the game's server: buggies, minicopters and trucks, driven by the shared simulation
// (VehicleSim, VehicleDefs, TruckSim, VehicleFuel) one step per input command, as the driver's own
// prediction steps them; seats, storage, the truck's fuel and repair, pushes, crashes and damage.
using System;
using System.Collections.Generic;
using GaldaLix.Shared;
using LiteNetLib;

namespace GaldaLix.GameServer
{
    public sealed class Vehicle
    {
        public int Id, Owner;
        public VehicleKind Kind;
        public float Hp;
        public VehicleState State;
        public int[] Seats;
        public Solid Solid;
        public Inventory Stock;
        public VehicleInput Input;
        public uint Ack;
        public byte Status;
        public float FuelLeft;
        public int[] Brought = new int[TruckSim.Repair.Length];
        public double DrivenAt, CrashAt = -10;
        // The fuel the last VehicleStatus showed: in the tank, and the share of the item burning.
        public int ShownItems, ShownTank;
        // Recoil from the bodies it ran into, spread over the next driven ticks.
        public VehicleImpacts.Feed Feed;
        public VehicleDef Def => VehicleDefs.Get(Kind);
    }

    public sealed partial class Server
    {
        readonly Dictionary<int, Vehicle> _vehicles = new Dictionary<int, Vehicle>();
        int _nextVehicle = 1;
        // When each person (false) or animal (true) was last struck by a car.
        readonly Dictionary<(bool, int), double> _struckAt = new Dictionary<(bool, int), double>();

        void SpawnVehicle(Player p, VehicleKind kind)
        {
            if (!VehicleDefs.IsValid(kind) || p.Dead) return;
            if (_vehicles.Count >= Admin.MaxVehicles) { Toast(p, "Слишком много машин"); return; }
            Aim.Direction(p.Yaw, 0f, out float dx, out _, out float dz);
            float x = p.Motor.X + dx * 5f, z = p.Motor.Z + dz * 5f;
            var v = new Vehicle
            {
                Id = _nextVehicle++, Kind = kind, Owner = 0, Hp = VehicleDefs.Get(kind).MaxHp,
                State = VehicleState.At(x, World.GroundAt(x, z) + VehicleDefs.Get(kind).RideHeight + 0.3f, z, p.Yaw),
                Stock = new Inventory(VehicleFuel.ContainerSlots(kind)),
                // The truck is a rusty wreck until the parts of its repair list are brought to it.
                Status = kind == VehicleKind.Truck ? TruckSim.StatusBroken : (byte)0
            };
            v.Seats = new int[v.Def.Seats.Length];
            v.Solid = GameClient.MakeSolid(kind, v.Id, in v.State);
            World.Collision.Add(v.Solid);
            _vehicles[v.Id] = v;
            SendVehicleAdd(v, null);
            SendVehicleStatus(v);
        }

        void SendVehicleAdd(Vehicle v, Player to)
        {
            var w = Begin(S2C.VehicleAdd);
            w.Put(v.Id);
            w.Put((byte)v.Kind);
            w.Put(v.Owner);
            w.Put(v.Hp);
            v.State.Write(w);
            if (to != null) Send(to); else SendAll();
        }

        void SendVehicleStatus(Vehicle v)
        {
            var w = Begin(S2C.VehicleStatus);
            w.Put(v.Id);
            w.Put(v.Status);
            v.ShownItems = VehicleFuel.InTank(v.Stock, v.Kind);
            v.ShownTank = TankShare(v);
            w.Put((short)v.ShownItems);
            w.Put((byte)v.ShownTank);
            w.Put((byte)v.Brought.Length);
            foreach (var b in v.Brought) w.Put((short)b);
            SendAll();
        }

        static int TankShare(Vehicle v) => Math.Clamp((int)(v.FuelLeft / TruckSim.FuelSecondsPerItem * 100f), 0, 100);

        void RemoveVehicle(Vehicle v)
        {
            foreach (var id in v.Seats) if (_players.TryGetValue(id, out var p)) LeaveVehicle(p, true);
            World.Collision.Remove(v.Solid);
            _vehicles.Remove(v.Id);
            Begin(S2C.VehicleRemove).Put(v.Id);
            SendAll();
        }

        void DamageVehicle(Vehicle v, float damage)
        {
            if (damage <= 0f) return;
            v.Hp -= damage;
            if (v.Hp <= 0f)
            {
                Fx(FxKind.Explosion, v.State.Pos.X, v.State.Pos.Y, v.State.Pos.Z, 0);
                RemoveVehicle(v);
            }
        }

        void EnterVehicle(Player p, int id, int seat)
        {
            if (p.Dead || p.Vehicle != 0 || !_vehicles.TryGetValue(id, out var v)) return;
            var at = v.State.Pos;
            float dx = at.X - p.Motor.X, dz = at.Z - p.Motor.Z;
            if (dx * dx + dz * dz > 8f * 8f) return;
            if (seat < 0) seat = Array.IndexOf(v.Seats, 0);
            if (seat < 0 || seat >= v.Seats.Length || v.Seats[seat] != 0) { Toast(p, "Мест нет"); return; }
            v.Seats[seat] = p.Id;
            p.Vehicle = v.Id;
            p.Seat = seat;
            if (seat == 0) { v.Ack = p.LastSeq; v.Input = default; }
            SendSeat(p, v);
        }

        void LeaveVehicle(Player p, bool tell)
        {
            if (p.Vehicle == 0) return;
            if (_vehicles.TryGetValue(p.Vehicle, out var v))
            {
                if (p.Seat >= 0 && p.Seat < v.Seats.Length) v.Seats[p.Seat] = 0;
                // Out beside the vehicle, on its left.
                var side = v.State.Pos + v.State.Rot.Rotate(new Vec3(-2f, 0f, 0f));
                p.Motor = new MotorState { X = side.X, Y = World.GroundAt(side.X, side.Z), Z = side.Z, Grounded = true };
                if (p.Seat == 0) v.Input = default;
            }
            p.Vehicle = 0;
            p.Seat = -1;
            if (tell) SendSeat(p, null);
        }

        void SendSeat(Player p, Vehicle v)
        {
            var w = Begin(S2C.Seat);
            w.Put(v?.Id ?? 0);
            w.Put((sbyte)(v != null ? p.Seat : -1));
            w.Put(p.LastSeq);
            var feet = v != null ? VehicleDefs.SeatPos(v.State, v.Kind, p.Seat) - new Vec3(0f, VehicleDefs.SeatedHipHeight, 0f)
                : new Vec3(p.Motor.X, p.Motor.Y, p.Motor.Z);
            w.Put(feet.X);
            w.Put(feet.Y);
            w.Put(feet.Z);
            if (v != null && p.Seat == 0) v.State.Write(w);
            Send(p);
        }

        /// <summary>One driver command, one step of the vehicle, as the driver predicted it.</summary>
        void DriveInput(Player p, in InputCmd c)
        {
            if (!_vehicles.TryGetValue(p.Vehicle, out var v)) return;
            if (p.Seat != 0) { SeatFeet(p, v); return; }
            var input = VehicleInput.From(in c);
            if (v.Kind == VehicleKind.Truck && !TruckSim.EngineRuns(v.Status)) input.Throttle = 0f;
            v.Input = input;
            v.Ack = c.Seq;
            v.DrivenAt = Time;
            v.Feed.Apply(ref v.State);
            VehicleSim.Step(ref v.State, v.Kind, in input, true, GameConfig.TickDt, World.Collision, v.Id, out var contact);
            GameClient.MoveSolid(World.Collision, v.Solid, v.Kind, in v.State);
            // A broken engine doesn't run (TruckSim.EngineRuns), so it burns nothing.
            if (v.Kind == VehicleKind.Truck && (v.Status & TruckSim.StatusBroken) == 0) BurnFuel(v, input.Throttle, GameConfig.TickDt);
            SeatFeet(p, v);
            RunDown(p, v);
            Crash(v, in contact);
        }

        /// <summary>The step's hardest contact, as the driver's client judges its own: an undriven car run into
        /// takes the blow, and a crash of CrashMin and more (once per CrashGap) is told to everyone and
        /// damages what met.</summary>
        void Crash(Vehicle v, in VehicleSim.Contact c)
        {
            float strength = c.Crash;
            var point = c.CrashPoint;
            var normal = c.CrashNormal;
            Vehicle other = null;
            if (c.Other != null && c.Other.Kind == SolidKind.Vehicle && _vehicles.TryGetValue(-c.Other.EntityId, out other))
            {
                if (c.Resolved && c.Impulse.LengthSq >= 1f && other.Seats[0] == 0)
                {
                    VehicleImpacts.Struck(in other.State, other.Def, new Vec3(-c.Impulse.X, 0f, -c.Impulse.Z), c.Point, out var dv, out var dw);
                    other.State.Vel += dv;
                    other.State.AngVel += dw;
                }
                if (c.Closing > strength)
                {
                    strength = c.Closing;
                    point = c.Point;
                    normal = new Vec3(c.Impulse.X, 0f, c.Impulse.Z).Normalized;
                }
                else other = null;
            }
            if (strength < GameClient.CrashMin || Time - v.CrashAt < GameClient.CrashGap) return;
            v.CrashAt = Time;
            var w = Begin(S2C.Crash);
            w.Put(v.Id);
            w.Put(point.X);
            w.Put(point.Y);
            w.Put(point.Z);
            w.Put(normal.X);
            w.Put(normal.Z);
            w.Put(strength);
            w.Put((byte)(other != null ? 1 : 0));
            SendAll();
            if (other != null) DamageVehicle(other, VehicleImpacts.VehicleDamage(strength));
            DamageVehicle(v, VehicleImpacts.VehicleDamage(strength));
        }

        /// <summary>People and animals a driven car meets, by the shared contact law: each pushes back into the car
        /// over the next ticks (as the driver's client predicts), is hurt by the closing speed and, past its floor,
        /// knocked down; a body is struck once per the law's cooldown.</summary>
        void RunDown(Player driver, Vehicle v)
        {
            if (!VehicleDefs.IsCar(v.Kind)) return;
            var d = v.Def;
            foreach (var o in _players.Values)
            {
                float height = o.Motor.Crouched ? GameConfig.CrouchHeight : GameConfig.PlayerHeight;
                if (o.Dead || o.Vehicle != 0 || !Strikes(false, o.Id, v, o.Motor.X, o.Motor.Y, o.Motor.Z, GameConfig.PlayerRadius, height,
                        out float dx, out float dz, out float nx, out float nz, out float closing)) continue;
                v.Feed.Add(VehicleImpacts.PersonRecoilDv(d.Mass, closing, nx, nz));
                if (closing >= VehicleImpacts.KnockdownSpeed) SendKnockdown(false, o.Id, dx, dz, VehicleImpacts.KnockdownSeconds(closing), 0f, 0f);
                Hurt(o, VehicleImpacts.PersonDamage(closing), "Вас сбил " + driver.Name);
            }
            foreach (var a in World.Animals.Values)
            {
                var ad = Shared.Animals.Get(a.Kind);
                if (a.Dead || !Strikes(true, a.Id, v, a.X, a.Y, a.Z, VehicleImpacts.AnimalReach(ad), ad.Height,
                        out float dx, out float dz, out float nx, out float nz, out float closing)) continue;
                float mass = Shared.Animals.Mass(ad);
                v.Feed.Add(VehicleImpacts.RecoilDv(d.Mass, mass, closing, nx, nz));
                if (closing >= VehicleImpacts.AnimalKnockdownSpeed(mass))
                    SendKnockdown(true, a.Id, dx, dz, VehicleImpacts.AnimalKnockdownSeconds(closing),
                        VehicleImpacts.AnimalGetUpSeconds(closing), VehicleImpacts.AnimalLimpSeconds(closing));
                a.Hp -= VehicleImpacts.AnimalDamage(closing);
                if (a.Hp <= 0f) World.Kill(a, Time);
            }
        }

        bool Strikes(bool animal, int id, Vehicle v, float x, float y, float z, float r, float height,
            out float dx, out float dz, out float nx, out float nz, out float closing)
        {
            dx = dz = nx = nz = closing = 0f;
            if (_struckAt.TryGetValue((animal, id), out var at) && Time - at < VehicleImpacts.Cooldown) return false;
            if (!VehicleImpacts.PersonContact(in v.State, v.Def, x, y, z, r, height, 0f, 0f, VehicleImpacts.MinClosing,
                    out dx, out dz, out nx, out nz, out closing)) return false;
            _struckAt[(animal, id)] = Time;
            return true;
        }

        void SendKnockdown(bool animal, int id, float dx, float dz, float seconds, float stun, float recover)
        {
            var w = Begin(S2C.Knockdown);
            w.Put((byte)(animal ? 1 : 0));
            w.Put(id);
            w.Put(dx);
            w.Put(dz);
            w.Put(seconds);
            w.Put(stun);
            w.Put(recover);
            SendAll();
        }

        void SeatFeet(Player p, Vehicle v)
        {
            var feet = VehicleDefs.SeatPos(v.State, v.Kind, p.Seat);
            p.Motor = new MotorState { X = feet.X, Y = feet.Y - VehicleDefs.SeatedHipHeight, Z = feet.Z, Grounded = true };
        }

        void BurnFuel(Vehicle v, float throttle, float dt)
        {
            byte was = v.Status;
            v.FuelLeft -= TruckSim.Burn(throttle, dt);
            if (v.FuelLeft <= 0f)
            {
                if (VehicleFuel.TakeOne(v.Stock, v.Kind)) { v.FuelLeft += TruckSim.FuelSecondsPerItem; ContainerChanged(Protocol.VehicleContainer(v.Id)); }
                else v.FuelLeft = 0f;
            }
            v.Status = (byte)((v.Status & TruckSim.StatusBroken) | (v.FuelLeft <= 0f && VehicleFuel.InTank(v.Stock, v.Kind) == 0 ? TruckSim.StatusNoFuel : 0));
            if (v.Status != was) SendVehicleStatus(v);
        }

        /// <summary>Vehicles nobody drives settle under the same simulation, with no input.</summary>
        void StepVehicles(float dt)
        {
            foreach (var v in _vehicles.Values)
            {
                // The tank's line on the HUD follows its fuel, however it came or went.
                if (VehicleFuel.HasTank(v.Kind) && (VehicleFuel.InTank(v.Stock, v.Kind) != v.ShownItems || TankShare(v) != v.ShownTank))
                    SendVehicleStatus(v);
                bool driven = v.Seats.Length > 0 && v.Seats[0] != 0 && Time - v.DrivenAt < 0.5;
                if (driven) continue;
                var rest = new VehicleInput { Parked = v.Seats.Length == 0 || v.Seats[0] == 0, Handbrake = true };
                VehicleSim.Step(ref v.State, v.Kind, in rest, false, dt, World.Collision, v.Id);
                GameClient.MoveSolid(World.Collision, v.Solid, v.Kind, in v.State);
                for (int i = 1; i < v.Seats.Length; i++)
                    if (_players.TryGetValue(v.Seats[i], out var rider)) SeatFeet(rider, v);
            }
            if (_fuelCheck++ % 20 == 0)
                foreach (var v in _vehicles.Values)
                    if (v.Kind == VehicleKind.Truck && (v.Status & TruckSim.StatusNoFuel) != 0 && VehicleFuel.InTank(v.Stock, v.Kind) > 0)
                        BurnFuel(v, 0f, 0f);
        }

        int _fuelCheck;

        void SendVehicleSnapshots()
        {
            if (_vehicles.Count == 0) return;
            foreach (var p in _players.Values)
            {
                var w = Begin(S2C.VehicleSnapshot);
                bool driving = p.Vehicle != 0 && p.Seat == 0 && _vehicles.ContainsKey(p.Vehicle);
                w.Put(driving ? _vehicles[p.Vehicle].Ack : p.LastSeq);
                w.Put(driving ? p.Vehicle : 0);
                if (driving) _vehicles[p.Vehicle].State.Write(w);
                int countAt = w.Length;
                w.Put((byte)0);
                byte n = 0;
                foreach (var v in _vehicles.Values)
                {
                    if (!Near(p, v.State.Pos.X, v.State.Pos.Z, GameConfig.InterestRadius) || n == 255) continue;
                    float forward = Vec3.Dot(v.State.Vel, v.State.Rot.Forward);
                    bool driven = v.Seats.Length > 0 && v.Seats[0] != 0;
                    GameClient.WriteVehicleEntry(w, v.Id, v.Hp, in v.State, VehicleFlags.Of(in v.Input, driven, forward), v.Seats);
                    n++;
                }
                w.Data[countAt] = n;
                Send(p, DeliveryMethod.Unreliable);
            }
        }

        void PushVehicle(Player p, int id)
        {
            if (!_vehicles.TryGetValue(id, out var v) || v.Seats.Length > 0 && v.Seats[0] != 0) return;
            var to = v.State.Pos - new Vec3(p.Motor.X, v.State.Pos.Y, p.Motor.Z);
            if (to.LengthSq > 6f * 6f || to.LengthSq < 1e-4f) return;
            v.State.Vel += to.Normalized * 2.5f;
            // Tipped over, a push also rights it.
            if (VehicleSim.Capsized(in v.State)) v.State.Rot = Quat.FromYaw(v.State.Rot.Yaw);
        }

        /// <summary>A broken truck is mended by bringing it the parts of its repair list, and then runs whole.
        /// Only the truck breaks (TruckSim.StatusBroken); nothing else has a repair by the shared rules.</summary>
        void RepairVehicle(Player p, int id)
        {
            if (!_vehicles.TryGetValue(id, out var v)) return;
            if (v.Kind != VehicleKind.Truck || (v.Status & TruckSim.StatusBroken) == 0) { Toast(p, "Ремонт не нужен"); return; }
            for (int i = 0; i < TruckSim.Repair.Length; i++)
            {
                int give = Math.Min(TruckSim.Missing(i, v.Brought), p.Inv.CountOf(TruckSim.Repair[i].Item));
                if (give <= 0) continue;
                Take(p.Inv, TruckSim.Repair[i].Item, give);
                v.Brought[i] += give;
            }
            if (TruckSim.Repaired(v.Brought)) { v.Status = (byte)(v.Status & ~TruckSim.StatusBroken); v.Hp = v.Def.MaxHp; }
            p.InvDirty = true;
            SendVehicleStatus(v);
        }
    }
}
