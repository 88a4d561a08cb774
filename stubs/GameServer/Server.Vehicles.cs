// Stand-in for the game's server: buggies, minicopters and trucks, driven by the shared simulation
// (VehicleSim, VehicleDefs, TruckSim, VehicleFuel) one step per input command, as the driver's own
// prediction steps them; seats, storage, the truck's fuel and repair, pushes and damage.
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
        public double DrivenAt;
        public VehicleDef Def => VehicleDefs.Get(Kind);
    }

    public sealed partial class Server
    {
        readonly Dictionary<int, Vehicle> _vehicles = new Dictionary<int, Vehicle>();
        int _nextVehicle = 1;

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
                Stock = new Inventory(VehicleFuel.ContainerSlots(kind))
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
            w.Put((short)VehicleFuel.InTank(v.Stock, v.Kind));
            w.Put((byte)Math.Clamp((int)(v.FuelLeft / TruckSim.FuelSecondsPerItem * 100f), 0, 100));
            w.Put((byte)v.Brought.Length);
            foreach (var b in v.Brought) w.Put((short)b);
            SendAll();
        }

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
            VehicleSim.Step(ref v.State, v.Kind, in input, true, GameConfig.TickDt, World.Collision, v.Id);
            GameClient.MoveSolid(World.Collision, v.Solid, v.Kind, in v.State);
            if (v.Kind == VehicleKind.Truck) BurnFuel(v, input.Throttle, GameConfig.TickDt);
            SeatFeet(p, v);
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

        /// <summary>A broken truck is mended by bringing it the parts of its repair list.</summary>
        void RepairVehicle(Player p, int id)
        {
            if (!_vehicles.TryGetValue(id, out var v)) return;
            if (v.Kind == VehicleKind.Truck && (v.Status & TruckSim.StatusBroken) != 0)
            {
                for (int i = 0; i < TruckSim.Repair.Length; i++)
                {
                    int give = Math.Min(TruckSim.Missing(i, v.Brought), p.Inv.CountOf(TruckSim.Repair[i].Item));
                    if (give <= 0) continue;
                    Take(p.Inv, TruckSim.Repair[i].Item, give);
                    v.Brought[i] += give;
                }
                if (TruckSim.Repaired(v.Brought)) v.Status = (byte)(v.Status & ~TruckSim.StatusBroken);
                p.InvDirty = true;
                SendVehicleStatus(v);
                return;
            }
            var cost = new[] { new ItemCost(ItemId.MetalFragments, 50) };
            if (v.Hp >= v.Def.MaxHp) { Toast(p, "Ремонт не нужен"); return; }
            if (!p.Inv.Has(cost)) { Toast(p, CostText(cost, p.Inv)); return; }
            Take(p.Inv, cost);
            p.InvDirty = true;
            v.Hp = v.Def.MaxHp;
        }
    }
}
