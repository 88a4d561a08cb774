// Stand-in for the game's server: LiteNetLib on the loopback, the players, their input and the
// snapshots. It speaks the protocol exactly as GameClient reads and writes it; the outcome of each
// order is left to the shared rules in src/ (see the other Server.*.cs files).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using GaldaLix.Shared;
using LiteNetLib;
using LiteNetLib.Utils;

namespace GaldaLix.GameServer
{
    public sealed partial class Server : IDisposable
    {
        public const int DefaultSeed = 20240;
        public const float StartDayTime = 0.35f;

        readonly NetManager _net;
        readonly EventBasedNetListener _listener = new EventBasedNetListener();
        readonly NetDataWriter _w = new NetDataWriter();
        readonly Stopwatch _clock = new Stopwatch();
        readonly Dictionary<int, Player> _players = new Dictionary<int, Player>();
        readonly List<(NetPeer Peer, double At)> _closing = new List<(NetPeer, double)>();
        int _nextPlayer = 1;
        double _acc;
        long _tick;

        public readonly World World;
        public double Time { get; private set; }
        public float DayTime = StartDayTime;
        public int Port => _net.LocalPort;
        public IReadOnlyDictionary<int, Player> Players => _players;
        /// <summary>Lines about what happens, for the console.</summary>
        public Action<string> Log = _ => { };

        public Server(int seed = DefaultSeed)
        {
            World = new World(seed);
            _net = new NetManager(_listener) { AutoRecycle = true, IPv6Enabled = false, DisconnectTimeout = 10000 };
            _listener.ConnectionRequestEvent += req =>
            {
                if (_net.ConnectedPeersCount >= GameConfig.MaxPlayers) req.Reject();
                else req.AcceptIfKey(GameConfig.ConnectKey);
            };
            _listener.NetworkReceiveEvent += OnReceive;
            _listener.PeerDisconnectedEvent += (peer, _) => Leave(peer);
        }

        /// <summary>Listens on 127.0.0.1; port 0 takes a free one (see Port).</summary>
        public bool Start(int port)
        {
            _clock.Start();
            return _net.Start(IPAddress.Loopback, IPAddress.IPv6None, port);
        }

        public void Dispose() => _net.Stop();

        /// <summary>Takes in what arrived and runs the ticks that are due, at TickRate.</summary>
        public void Update()
        {
            _net.PollEvents();
            double now = _clock.Elapsed.TotalSeconds;
            _acc += now - Time;
            Time = now;
            for (int n = 0; _acc >= GameConfig.TickDt && n < 5; n++)
            {
                _acc -= GameConfig.TickDt;
                Tick(GameConfig.TickDt);
            }
            if (_acc > GameConfig.TickDt) _acc = 0;
            for (int i = _closing.Count - 1; i >= 0; i--)
                if (Time >= _closing[i].At) { _closing[i].Peer.Disconnect(); _closing.RemoveAt(i); }
            _net.TriggerUpdate();
        }

        void Tick(float dt)
        {
            _tick++;
            DayTime = (DayTime + dt / GameConfig.DayLengthSeconds) % 1f;
            foreach (var p in _players.Values) StepPlayer(p, dt);
            StepWorld(dt);
            if (_tick % GameConfig.SnapshotEveryTicks != 0) return;
            foreach (var p in _players.Values)
            {
                SendSnapshot(p);
                SendAnimals(p);
                SendGuards(p);
            }
            SendVehicleSnapshots();
            if (_tick % 10 == 0) SendMates();
        }

        // --- wire helpers ---

        NetDataWriter Begin(S2C type)
        {
            _w.Reset();
            _w.Put((byte)type);
            return _w;
        }

        void Send(Player p, DeliveryMethod how = DeliveryMethod.ReliableOrdered) => p.Peer?.Send(_w, how);

        void SendAll(DeliveryMethod how = DeliveryMethod.ReliableOrdered)
        {
            foreach (var p in _players.Values) Send(p, how);
        }

        void SendOthers(Player except)
        {
            foreach (var p in _players.Values) if (p != except) Send(p);
        }

        public void Toast(Player p, string text)
        {
            Begin(S2C.Toast).Put(text);
            Send(p);
        }

        void SendInventory(Player p)
        {
            p.InvDirty = false;
            Begin(S2C.Inventory);
            p.Inv.Write(_w);
            p.Wear.Write(_w);
            Send(p);
        }

        void SendStats(Player p)
        {
            p.StatsDirty = false;
            p.StatsAt = Time;
            var w = Begin(S2C.Stats);
            w.Put(p.Hp);
            w.Put(p.Hunger);
            w.Put((byte)p.CraftQueue.Count);
            w.Put((sbyte)(p.CraftQueue.Count > 0 ? p.CraftQueue[0] : -1));
            w.Put(p.CraftQueue.Count > 0 ? p.CraftLeft : 0f);
            w.Put(BagOf(p) != null);
            foreach (var r in p.CraftQueue) w.Put((byte)r);
            w.Put(p.Thirst);
            Send(p);
        }

        void SendBlueprints(Player p)
        {
            var w = Begin(S2C.Blueprints);
            p.Blueprints.Write(w);
            w.Put((short)p.Research);
            w.Put(p.Research >= 0 ? p.ResearchLeft : 0f);
            w.Put((byte)p.ResearchMode);
            Send(p);
        }

        void SendAdminFlags(Player p)
        {
            // The stand-in makes everyone an admin: it is a local test server.
            Begin(S2C.Admin).Put((byte)(Admin.FlagAdmin | (p.God ? Admin.FlagGod : 0) | (p.Fly ? Admin.FlagFly : 0)));
            Send(p);
        }

        void SendGear(Player p, Player to)
        {
            var w = Begin(S2C.Gear);
            w.Put((ushort)p.Id);
            foreach (var s in p.Wear.Slots) w.Put((byte)(s.IsEmpty ? ItemId.None : s.Item));
            if (to != null) Send(to); else SendAll();
        }

        void Fx(FxKind kind, float x, float y, float z, int subject)
        {
            var w = Begin(S2C.Fx);
            w.Put((byte)kind);
            w.Put(x);
            w.Put(y);
            w.Put(z);
            w.Put(subject);
            SendAll();
        }

        void Gained(Player p, ItemId item, int count, bool bonus)
        {
            var w = Begin(S2C.Gained);
            w.Put((byte)item);
            w.Put(count);
            w.Put(bonus);
            Send(p);
        }

        // --- joining and leaving ---

        void OnReceive(NetPeer peer, NetPacketReader r, byte channel, DeliveryMethod method)
        {
            if (r.AvailableBytes < 1) return;
            var type = (C2S)r.GetByte();
            if (type == C2S.Hello) { Hello(peer, r); return; }
            if (!(peer.Tag is Player p)) return;
            try { Handle(p, type, r); }
            catch (Exception e)
            {
                // A short or malformed message is dropped; the stand-in keeps serving the others.
                Log($"player {p.Id}: {type} dropped: {e.GetType().Name}: {e.Message}");
            }
        }

        void Reject(NetPeer peer, string why)
        {
            Begin(S2C.Rejected).Put(why);
            peer.Send(_w, DeliveryMethod.ReliableOrdered);
            _closing.Add((peer, Time + 1.0));
        }

        void Hello(NetPeer peer, NetDataReader r)
        {
            if (peer.Tag != null) return;
            int version = r.GetInt();
            r.GetString(Protocol.MaxTokenLength);
            string name = (r.GetString() ?? "").Trim();
            bool bot = r.AvailableBytes > 0 && r.GetBool();
            if (version != GameConfig.ProtocolVersion) { Reject(peer, "Версия игры не совпадает с сервером"); return; }
            if (name.Length == 0) { Reject(peer, "Введите имя"); return; }
            if (name.Length > Protocol.MaxNameLength) name = name.Substring(0, Protocol.MaxNameLength);

            var p = new Player { Id = _nextPlayer++, Peer = peer, Name = name, Bot = bot };
            peer.Tag = p;
            Spawn(p);
            StartingKit(p);

            var w = Begin(S2C.Welcome);
            w.Put(p.Id);
            w.Put(World.Seed);
            w.Put(DayTime);
            w.Put(p.Motor.X);
            w.Put(p.Motor.Y);
            w.Put(p.Motor.Z);
            w.Put(p.LastSeq);
            w.Put(p.Dead);
            World.WriteNodes(w);
            World.WriteStructures(w, Time);
            w.Put(_players.Count);
            foreach (var o in _players.Values)
            {
                w.Put(o.Id);
                w.Put(o.Name);
                w.Put(o.Bot);
            }
            World.WriteMonuments(w);
            Send(p);

            Begin(S2C.PlayerJoin).Put(p.Id);
            _w.Put(p.Name);
            _w.Put(p.Bot);
            SendAll();
            _players[p.Id] = p;
            Log($"player {p.Id} \"{p.Name}\" joined");

            SendInventory(p);
            SendStats(p);
            SendBlueprints(p);
            SendAdminFlags(p);
            foreach (var o in _players.Values) if (o != p) SendGear(o, p);
            SendGear(p, null);
            foreach (var v in _vehicles.Values) SendVehicleAdd(v, p);
            SendGroups(p);
            SendMarks(p);
        }

        void Leave(NetPeer peer)
        {
            if (!(peer.Tag is Player p) || !_players.Remove(p.Id)) return;
            peer.Tag = null;
            LeaveVehicle(p, false);
            Begin(S2C.PlayerLeave).Put(p.Id);
            SendAll();
            _marks.Clear(p.Id);
            foreach (var o in _players.Values) SendGroups(o);
            Log($"player {p.Id} left");
        }

        /// <summary>What a new character carries: a rock to gather with and a few bandages.</summary>
        static void StartingKit(Player p)
        {
            p.Inv.Add(ItemId.Rock, 1);
            p.Inv.Add(ItemId.Bandage, 2);
            p.HeldSlot = 0;
        }

        /// <summary>A fresh body at a random dry spot; a bot (ShotRunner's second character) comes
        /// to life a few steps in front of the first player, so they see each other.</summary>
        void Spawn(Player p)
        {
            World.FindSpawn(World.Rng, out float x, out float y, out float z);
            foreach (var o in _players.Values)
            {
                if (o.Bot || o.Dead || !p.Bot) continue;
                Aim.Direction(o.Yaw, 0f, out float dx, out _, out float dz);
                float bx = o.Motor.X + dx * 6f, bz = o.Motor.Z + dz * 6f, by = World.GroundAt(bx, bz);
                if (World.Collision.FitsPlayer(bx, by, bz)) { x = bx; y = by; z = bz; }
                break;
            }
            p.Motor = new MotorState { X = x, Y = y, Z = z, Grounded = true, Fly = p.Fly };
            p.Hp = GameConfig.PlayerMaxHp;
            p.Hunger = p.Thirst = 100f;
            p.Dead = false;
        }

        // --- the messages ---

        void Handle(Player p, C2S type, NetPacketReader r)
        {
            switch (type)
            {
                case C2S.Input: Input(p, r); break;
                case C2S.Action: Action(p, r); break;
                case C2S.Interact: p.Yaw = r.GetFloat(); p.Pitch = r.GetFloat(); Interact(p); break;
                case C2S.Craft: Craft(p, r.GetByte()); break;
                case C2S.CancelCraft: CancelCraft(p, r.GetByte()); break;
                case C2S.Build: BuildPiece(p, (StructureKind)r.GetByte(), r.GetFloat(), r.GetFloat(), r.GetFloat(), r.GetByte()); break;
                case C2S.MoveItem: MoveItem(p, r.GetInt(), r.GetByte(), r.GetInt(), r.GetShort()); break;
                case C2S.CloseContainer: CloseContainer(p); break;
                case C2S.Respawn: Respawn(p, r.GetBool()); break;
                case C2S.ToggleOven: ToggleOven(p); break;
                case C2S.Hammer: Hammer(p, (HammerOp)r.GetByte(), (BuildGrade)r.GetByte(), r.GetFloat(), r.GetFloat()); break;
                case C2S.Research: Research(p, r.GetByte(), (ResearchMode)r.GetByte()); break;
                case C2S.CancelResearch: CancelResearch(p); break;
                case C2S.Reload: Reload(p, r.GetByte()); break;
                case C2S.Equip: p.HeldSlot = r.GetByte(); break;
                case C2S.VehicleEnter: EnterVehicle(p, r.GetInt(), r.GetSByte()); break;
                case C2S.VehicleExit: LeaveVehicle(p, true); break;
                case C2S.VehicleSpawn: SpawnVehicle(p, (VehicleKind)r.GetByte()); break;
                case C2S.Admin: AdminOrder(p, (AdminOp)r.GetByte(), r); break;
                case C2S.DropItem: DropItem(p, r.GetInt(), r.GetByte()); break;
                case C2S.PushVehicle: PushVehicle(p, r.GetInt()); break;
                case C2S.TakeAll: TakeAll(p, r.GetInt()); break;
                case C2S.OpenBag: OpenContainer(p, r.GetInt()); break;
                case C2S.DoorHold: DoorHold(p, r.GetInt(), (DoorHoldPhase)r.GetByte(), r.GetShort()); break;
                case C2S.DoorCode: DoorCode(p, r.GetInt(), r.GetShort()); break;
                case C2S.CupboardOp: CupboardOrder(p, r.GetInt(), (CupboardOp)r.GetByte()); break;
                case C2S.OpenVehicleStorage: OpenContainer(p, Protocol.VehicleContainer(r.GetInt())); break;
                case C2S.Group: Group(p, (GroupOp)r.GetByte(), r); break;
                case C2S.Chat: Chat(p, (ChatChannel)r.GetByte(), r.GetString(SocialRules.MaxChatLength * 4)); break;
                case C2S.Voice: Voice(p, (VoiceChannel)r.GetByte(), r.GetUShort(), r.GetRemainingBytes()); break;
                case C2S.PickupStuck: PickupStuck(p, r.GetInt()); break;
                case C2S.Attach: Attach(p, r.GetByte(), (ItemId)r.GetByte()); break;
                case C2S.VehicleRepair: RepairVehicle(p, r.GetInt()); break;
                case C2S.TurretOp: TurretOrder(p, r.GetInt(), (TurretOp)r.GetByte(), r.GetBool()); break;
                case C2S.MapMark: MapMark(p, r); break;
                case C2S.TechUnlock: TechUnlock(p, r.GetUShort()); break;
                case C2S.Salvage: SalvageSlot(p, r.GetByte()); break;
            }
            if (p.InvDirty) SendInventory(p);
            if (p.StatsDirty) SendStats(p);
        }

        /// <summary>Each command is stepped with the shared motor once, in order; the newest
        /// sequence is what the snapshots acknowledge.</summary>
        void Input(Player p, NetDataReader r)
        {
            int n = Math.Min((int)r.GetByte(), Protocol.MaxCmdsPerPacket);
            for (int i = 0; i < n; i++)
            {
                var c = new InputCmd { Seq = r.GetUInt(), MoveX = r.GetFloat(), MoveZ = r.GetFloat(), Yaw = r.GetFloat(), Pitch = r.GetFloat() };
                byte flags = r.GetByte();
                c.UnpackFlags(flags);
                if ((flags & InputCmd.FlagVehicle) != 0) VehicleInput.Read(r, ref c);
                if (c.Seq <= p.LastSeq || !PlayerMotor.IsSane(in c)) continue;
                p.LastSeq = c.Seq;
                p.Yaw = c.Yaw;
                p.Pitch = c.Pitch;
                p.Aiming = c.Aim;
                if (p.Dead) continue;
                if (p.Vehicle != 0) { DriveInput(p, in c); continue; }
                p.Motor.Fly = p.Fly;
                PlayerMotor.Step(ref p.Motor, in c, GameConfig.TickDt, World.Collision);
            }
        }

        // --- snapshots ---

        void SendSnapshot(Player p)
        {
            var w = Begin(S2C.Snapshot);
            w.Put(DayTime);
            w.Put(Time);
            w.Put(p.LastSeq);
            var m = p.Motor;
            w.Put(m.X);
            w.Put(m.Y);
            w.Put(m.Z);
            w.Put(m.VelY);
            w.Put(m.Grounded);
            w.Put(m.Crouched);
            w.Put(m.Swimming);
            w.Put(m.BreathUsed);
            int countAt = w.Length;
            w.Put((byte)0);
            byte count = 0;
            foreach (var o in _players.Values)
            {
                if (o == p || !Near(p, o.Motor.X, o.Motor.Z, GameConfig.InterestRadius)) continue;
                w.Put((ushort)o.Id);
                NetQuant.PutPos(w, o.Motor.X, o.Motor.Y, o.Motor.Z);
                w.Put(MapRules.PackYaw(o.Yaw));
                w.Put((sbyte)Math.Clamp(MathF.Round(o.Pitch), -89f, 89f));
                w.Put((byte)o.Held);
                w.Put(SnapFlagsOf(o));
                if (++count == 255) break;
            }
            w.Data[countAt] = count;
            Send(p, DeliveryMethod.Unreliable);
        }

        byte SnapFlagsOf(Player o)
        {
            var m = o.Motor;
            bool under = m.Swimming && o.EyeY < Swim.SurfaceAt(World.Field, m.X, m.Z);
            return (byte)((m.Crouched ? SnapFlags.Crouched : 0) | (o.Dead ? SnapFlags.Dead : 0)
                | (m.Swimming ? SnapFlags.Swimming : 0) | (under ? SnapFlags.Underwater : 0)
                | (o.Aiming ? SnapFlags.Aiming : 0) | (!o.Dead && o.Hp < SnapFlags.WoundedHp ? SnapFlags.Wounded : 0));
        }

        void SendAnimals(Player p)
        {
            var w = Begin(S2C.Animals);
            w.Put(Time);
            int countAt = w.Length;
            w.Put((byte)0);
            byte count = 0;
            foreach (var a in World.Animals.Values)
            {
                if (!Near(p, a.X, a.Z, GameConfig.InterestRadius)) continue;
                GameClient.WriteAnimal(w, a.Id, a.Kind, a.X, a.Y, a.Z, a.Yaw, a.State, World.AnimalFlags(a, p), a.Hp / World.AnimalHp);
                if (++count == 255) break;
            }
            w.Data[countAt] = count;
            Send(p, DeliveryMethod.Unreliable);
        }

        static bool Near(Player p, float x, float z, float radius)
        {
            float dx = x - p.Motor.X, dz = z - p.Motor.Z;
            return dx * dx + dz * dz <= radius * radius;
        }

        // --- time passing ---

        void StepPlayer(Player p, float dt)
        {
            if (p.Dead) return;
            StepCraft(p, dt);
            StepResearch(p, dt);
            p.Hunger = Math.Max(0f, p.Hunger - GameConfig.HungerPerSecond * dt);
            p.Thirst = Math.Max(0f, p.Thirst - GameConfig.HungerPerSecond * dt);
            if (p.Hunger <= 0f || p.Thirst <= 0f) Hurt(p, GameConfig.StarveDamagePerSecond * dt, "Вы умерли от голода");
            if (p.Motor.BreathUsed >= Swim.BreathSeconds) Hurt(p, Swim.DrownDamagePerSecond * dt, "Вы утонули");
            if (p.StatsDirty || Time - p.StatsAt > 1.0) SendStats(p);
            if (p.InvDirty) SendInventory(p);
        }

        public void Hurt(Player p, float damage, string death)
        {
            if (p.Dead || p.God || damage <= 0f) return;
            p.Hp = Math.Max(0f, p.Hp - damage);
            p.StatsDirty = true;
            if (p.Hp <= 0f) Die(p, death);
        }

        void Die(Player p, string message)
        {
            LeaveVehicle(p, false);
            p.Dead = true;
            p.Hp = 0f;
            p.CraftQueue.Clear();
            p.Container = 0;
            // What was carried stays where the body fell, in a loot bag.
            if (!p.Inv.IsEmpty() || !p.Wear.IsEmpty())
            {
                var bag = World.Add(StructureKind.LootBag, p.Motor.X, p.Motor.Y, p.Motor.Z, 0, p.Id);
                var stock = new Inventory(p.Inv.Slots.Length + p.Wear.Slots.Length);
                foreach (var s in p.Inv.Slots) stock.AddStack(s);
                foreach (var s in p.Wear.Slots) stock.AddStack(s);
                World.Stocks[bag.Id] = stock;
                Array.Clear(p.Inv.Slots);
                Array.Clear(p.Wear.Slots);
                AnnounceAdd(bag);
                SendGear(p, null);
            }
            Begin(S2C.Died).Put(message);
            Send(p);
            SendInventory(p);
            SendStats(p);
        }

        void Respawn(Player p, bool atBag)
        {
            if (!p.Dead) return;
            Spawn(p);
            var bag = atBag ? BagOf(p) : null;
            if (bag != null) p.Motor = new MotorState { X = bag.X, Y = bag.Y + 0.2f, Z = bag.Z, Grounded = true };
            StartingKit(p);
            var w = Begin(S2C.Respawned);
            w.Put(p.Motor.X);
            w.Put(p.Motor.Y);
            w.Put(p.Motor.Z);
            w.Put(p.LastSeq);
            Send(p);
            SendInventory(p);
            SendStats(p);
        }

        Structure BagOf(Player p)
        {
            foreach (var s in World.Structures.All.Values)
                if (s.Kind == StructureKind.Bag && s.Owner == p.Id) return s;
            return null;
        }

        // --- helpers on inventories ---

        public static void Take(Inventory inv, ItemId item, int count)
        {
            for (int i = inv.Slots.Length - 1; i >= 0 && count > 0; i--)
            {
                ref var s = ref inv.Slots[i];
                if (s.IsEmpty || s.Item != item) continue;
                int took = Math.Min(count, s.Count);
                s.Count -= took;
                count -= took;
                if (s.Count <= 0) s = default;
            }
        }

        public static void Take(Inventory inv, ItemCost[] costs)
        {
            foreach (var c in costs) Take(inv, c.Item, c.Count);
        }

        /// <summary>Puts a stack into the bag; what does not fit falls to the ground in a sack.</summary>
        void Give(Player p, ItemStack stack)
        {
            stack.Count = p.Inv.AddStack(stack);
            p.InvDirty = true;
            if (stack.Count > 0) DropSack(p, stack);
        }

        void Give(Player p, ItemId item, int count) => Give(p, new ItemStack { Item = item, Count = count });

        static string CostText(ItemCost[] costs, Inventory inv)
        {
            var parts = new List<string>();
            foreach (var c in costs)
            {
                int lack = c.Count - inv.CountOf(c.Item);
                if (lack > 0) parts.Add(Items.Get(c.Item).Name + " ×" + lack);
            }
            return "Не хватает: " + string.Join(", ", parts);
        }
    }
}
