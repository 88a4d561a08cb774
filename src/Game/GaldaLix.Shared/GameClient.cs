/*
 * Keeps a game client's copy of a server-run world over LiteNetLib, predicting the local player
 * and any car they drive, and drawing everyone else slightly in the past. Connect starts the
 * network, and OnConnected sends the join message; OnReceive then dispatches each server message
 * by its leading S2C byte to a reader that updates the mirrored tables and raises events.
 * ReadWelcome builds the terrain, collision world, nodes and structures, and only then sets State
 * to InWorld, which most readers and Update check first. Each frame, Update advances the client
 * clock _time and runs fixed 0.05 s prediction ticks that queue inputs in _pending and send them;
 * snapshots acknowledge a sequence number, the acknowledged inputs leave _pending, and the rest
 * are replayed on the server's state. All outgoing messages share the one writer _w, so each must
 * be started with Begin and sent before the next Begin.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using LiteNetLib;
using LiteNetLib.Utils;

namespace GaldaLix.Shared
{
    /// <summary>
    /// Connecting is set by Connect, InWorld only by ReadWelcome, and Failed by Fail, which stays
    /// until Connect is called again; Idle is the starting state and the state after Dispose.
    /// </summary>
    public enum ClientState
    {
        Idle,
        Connecting,
        InWorld,
        Failed
    }

    /// <summary>The network side of the game: sends input and crafting orders, and
    ///    reconciles predicted movement against server snapshots while holding the
    ///    simulated world that gameplay code reads from (terrain, nodes, inventory).</summary>
    public sealed class GameClient : IDisposable
    {
        // A crash is a contact this hard, at most one per gap; the server tells everyone of the same ones.
        public const float CrashMin = 1.4f;
        public const float CrashGap = 0.18f;
        /// <summary>
        /// In ReconcileVehicle, a position error above 4 m (16 when squared) makes the drawn car
        /// warp instead of sliding over to the server's state.
        /// </summary>
        const float VehicleSnapDistance = 4f;
        /// <summary>
        /// Remote players, animals, guards and vehicles are drawn at _time minus this, so two
        /// received samples usually bracket the drawn moment; the same lag feeds the view times
        /// sent with each action.
        /// </summary>
        public const double InterpolationDelay = 0.15;
        /// <summary>
        /// UpdateRemotes carries a player at most 0.12 s past their newest sample when the next one
        /// is late.
        /// </summary>
        const double MaxExtrapolation = 0.12;
        public const int AnimalEntryBytes = 14;

        /// <summary>
        /// Created with AutoRecycle, so each packet reader is only valid during the OnReceive call
        /// that got it.
        /// </summary>
        readonly NetManager _net;
        NetPeer _peer;
        readonly EventBasedNetListener _listener = new EventBasedNetListener();
        /// <summary>
        /// The one outgoing writer: Begin resets it, so any message still being built when another
        /// Begin runs is lost.
        /// </summary>
        readonly NetDataWriter _w = new NetDataWriter();
        string _token;
        string _name;
        /// <summary>
        /// Sent in the join message that OnConnected builds, so it must be set before the
        /// connection completes.
        /// </summary>
        public bool IsBot;
        /// <summary>
        /// Counts the whole message, type byte included, for every message received.
        /// </summary>
        public long BytesIn;

        /// <summary>
        /// _motor is the predicted state after the newest tick and _prevMotor the state before it;
        /// Update blends the two by how far the frame is into the next tick.
        /// </summary>
        MotorState _motor;
        MotorState _prevMotor;
        /// <summary>
        /// Offset left over from reconciliation, added to the drawn position and decayed every
        /// frame by exp(-10·dt), so a small correction slides instead of jumping.
        /// </summary>
        float _smoothX, _smoothY, _smoothZ;
        /// <summary>
        /// Raw movement and look input from SetInput, copied into a command on each prediction
        /// tick.
        /// </summary>
        float _moveX, _moveZ;
        float _yaw, _pitch;
        /// <summary>
        /// _jump is latched with OR and cleared after the first tick that uses it, so a press in a
        /// frame with no tick is not lost; the others just hold the latest value.
        /// </summary>
        bool _jump, _sprint, _crouch, _up;
        /// <summary>
        /// The client time when the last Stats message arrived, used to count CraftRemaining down
        /// locally.
        /// </summary>
        double _craftStamp;

        /// <summary>
        /// Set only by Connect, ReadWelcome, Fail and Dispose.
        /// </summary>
        public ClientState State { get; private set; }
        public string Error { get; private set; } = "";
        // The name this client joined with.
        public string Name => _name ?? "";
        /// <summary>
        /// Our own player id from the Welcome message; it is 0 before that, and the id tests for
        /// our own player, mates and ownership compare against it.
        /// </summary>
        public int MyId { get; private set; }
        /// <summary>
        /// 0 while there is no peer.
        /// </summary>
        public int PingMs => _peer?.Ping ?? 0;

        // Simulated world, populated from the Welcome packet.
        public HeightField Field { get; private set; }
        /// <summary>
        /// Replaced as a whole on each Welcome; vehicle, node, animal and monument solids are all
        /// placed in it.
        /// </summary>
        public CollisionWorld World { get; private set; }
        public StructureTable Structures { get; private set; }
        /// <summary>
        /// Every node from the Welcome message stays here, with the layer changes applied, whether
        /// it is standing or not.
        /// </summary>
        public readonly Dictionary<int, NodeSpawn> Nodes = new();
        public readonly Dictionary<int, RemotePlayer> Players = new();
        public readonly Dictionary<int, RemoteAnimal> Animals = new();
        readonly List<int> _goneAnimals = new();
        /// <summary>
        /// Each known node keeps its solid here; the solid is in World only while the node id is
        /// not in _deadNodes.
        /// </summary>
        readonly Dictionary<int, Solid> _nodeSolids = new();
        readonly HashSet<int> _deadNodes = new();
        /// <summary>
        /// 24 and 5 empty slots until the server's first Inventory message replaces both.
        /// </summary>
        public Inventory Inv { get; private set; } = new(24);
        public Inventory Wear { get; private set; } = new(5);

        public float Hp { get; private set; } = 100f;
        public float Hunger { get; private set; } = 100f;
        public float Thirst { get; private set; } = 100f;

        /// <summary>The recipe being crafted, or -1 if idle.</summary>
        public int CraftRecipe { get; private set; } = -1;
        /// <summary>How many recipes are queued or in progress.</summary>
        public int CraftQueued { get; private set; }
        /// <summary>Recipe ids queued or in progress, front first.</summary>
        public readonly List<int> CraftQueue = new();
        /// <summary>
        /// Seconds left on the front craft job, as of the last Stats message.
        /// </summary>
        public float CraftRemaining { get; private set; }
        /// <summary>CraftRemaining, ticking down on our own clock between updates.</summary>
        public float CraftRemainingNow => CraftQueued <= 0 ? 0f : Math.Max(0f, CraftRemaining - (float)(_time - _craftStamp));
        public readonly Blueprints Blueprints = new();
        public int ResearchRecipe { get; private set; } = -1;
        /// <summary>
        /// Same local countdown as crafting: _researchLeft minus the seconds since the Blueprints
        /// message, clamped at 0, and 0 whenever ResearchRecipe is negative.
        /// </summary>
        public float ResearchRemainingNow =>
            ResearchRecipe < 0 ? 0f : Math.Max(0f, _researchLeft - (float)(_time - _researchStamp));
        public bool BagAvailable { get; private set; }
        public ResearchMode ResearchMode { get; private set; }
        /// <summary>Anything that reads the player's blueprints should redraw when this fires.</summary>
        public event Action BlueprintsChanged;
        /// <summary>
        /// Set by Died and by a Welcome that says so, cleared by Respawned; while it is true Update
        /// runs no prediction ticks and snapshots do no reconciling.
        /// </summary>
        public bool Dead { get; private set; }
        public string DeathMessage { get; private set; } = "";
        /// <summary>
        /// Refreshed from the Welcome message and from every player snapshot.
        /// </summary>
        public float DayTime { get; private set; }

        /// <summary>
        /// 0 and null when nothing is open; closing, death, and removal of the container's
        /// structure or vehicle all clear the pair together.
        /// </summary>
        public int OpenContainerId { get; private set; }
        public Inventory OpenContainer { get; private set; }

        public float Yaw => _yaw;
        public float Pitch => _pitch;
        public MotorState Motor => _motor;
        /// <summary>
        /// The drawn position: the blended motor plus the smoothing offset on foot, and the seat
        /// position of the drawn vehicle while seated.
        /// </summary>
        public float RenderX { get; private set; }
        public float RenderY { get; private set; }
        public float RenderZ { get; private set; }
        /// <summary>
        /// Counts reconciliations whose error was beyond SnapDistance, where the drawn player
        /// jumped instead of sliding.
        /// </summary>
        public int SnapCorrections { get; private set; }

        /// <summary>Fires once when a world has been received and simulated state is ready.</summary>
        public event Action WorldReady;
        public event Action<Structure> StructureAdded;
        public event Action<int> StructureRemoved;
        public event Action<Structure> StructureChanged;
        /// <summary>A loose structure moved, with the byte the server sent along.</summary>
        public event Action<Structure, byte> SackMoved;
        public event Action<int, bool> NodeChanged;
        /// <summary>Everything seen happening, with where it happened.</summary>
        public event Action<FxKind, float, float, float, int> Fx;
        public event Action<string> Toast;
        public event Action<ItemId, int, bool> Gained;
        public event Action<int> NodeSpotChanged;
        public event Action<int, byte> NodeLayerChanged;
        public event Action<RemotePlayer> PlayerGone;
        public event Action<ProjectileInfo> Projectile;
        public event Action<StuckInfo> StuckAdded;
        public event Action<int> StuckRemoved;
        public event Action<int, float, float, float> ProjectileEnded;

        public bool IsAdmin { get; private set; }
        public bool AdminGod { get; private set; }
        public bool AdminFly { get; private set; }

        /// <summary>
        /// Bit 1 marks an admin, bit 2 god mode and bit 4 fly; AdminFly is copied into the motor on
        /// every foot tick and on each replay.
        /// </summary>
        void ReadAdmin(NetDataReader r)
        {
            var flags = r.GetByte();
            IsAdmin = (flags & 1) != 0;
            AdminGod = (flags & 2) != 0;
            AdminFly = (flags & 4) != 0;
        }

        /// <summary>
        /// Starts a C2S.Admin message with the op byte and returns the shared writer, so callers
        /// append their arguments and then call SendReliable.
        /// </summary>
        NetDataWriter BeginAdmin(AdminOp op)
        {
            var w = Begin(C2S.Admin);
            w.Put((byte)op);
            return w;
        }

        public void SendAdmin(AdminOp op)
        {
            BeginAdmin(op);
            SendReliable();
        }

        public void SendAdminVehicle(VehicleKind kind)
        {
            BeginAdmin(AdminOp.SpawnVehicle).Put((byte)kind);
            SendReliable();
        }

        public void SendAdminDonation(VehicleKind kind)
        {
            BeginAdmin(AdminOp.ToggleDonation).Put((byte)kind);
            SendReliable();
        }

        /// <summary>
        /// The item id is narrowed to a byte and the count is sent as a full int.
        /// </summary>
        public void SendAdminGive(ItemId item, int count)
        {
            var w = BeginAdmin(AdminOp.GiveItem);
            w.Put((byte)item);
            w.Put(count);
            SendReliable();
        }

        public void SendAdminTeleport(float x, float z)
        {
            var w = BeginAdmin(AdminOp.TeleportTo);
            w.Put(x);
            w.Put(z);
            SendReliable();
        }

        public void SendAdminTeleport(AdminPlace place)
        {
            BeginAdmin(AdminOp.TeleportPlace).Put((byte)place);
            SendReliable();
        }

        public void SendAdminTime(float dayFraction)
        {
            BeginAdmin(AdminOp.SetTime).Put(dayFraction);
            SendReliable();
        }

        public void SendAdminAnimal(AnimalKind kind)
        {
            BeginAdmin(AdminOp.SpawnAnimal).Put((byte)kind);
            SendReliable();
        }

        /// <summary>
        /// The slot is sent as one byte, so only slots 0 to 255 can be addressed.
        /// </summary>
        public void SendAdminCondition(int slot, float health)
        {
            var w = BeginAdmin(AdminOp.SetCondition);
            w.Put((byte)slot);
            w.Put(health);
            SendReliable();
        }

        public void SendAdminAirdrop(float x, float z)
        {
            var w = BeginAdmin(AdminOp.CallAirdrop);
            w.Put(x);
            w.Put(z);
            SendReliable();
        }

        /// <summary>Signal flares: launched, landed and burnt out.</summary>
        public event Action<ClientFlare> FlareLaunched;
        public event Action<ClientFlare> FlareLanded;
        public event Action<ClientFlare> FlareOut;
        /// <summary>Supply planes entering and leaving view.</summary>
        public event Action<ClientPlane> PlaneArrived;
        public event Action<ClientPlane> PlaneGone;
        /// <summary>A crate's new place; the flag is true the first time it is seen landed.</summary>
        public event Action<ClientCrate, bool> CrateMoved;
        public readonly Dictionary<int, ClientFlare> FlaresInAir = new();
        public readonly Dictionary<int, ClientPlane> Planes = new();
        public readonly Dictionary<int, ClientCrate> Crates = new();

        /// <summary>
        /// The client clock; it is the same value as ClientTime.
        /// </summary>
        public double Clock => _time;

        /// <summary>A plane's position now, along its path.</summary>
        public Vec3 PlaneAt(ClientPlane p) => p.Path.At((float)(_time - p.Start));

        /// <summary>A flare's position now. In the air, flown from the last state with the
        ///    time since arrival, so it glides rather than stepping; landed, where it sits.</summary>
        public Vec3 FlareAt(ClientFlare f)
        {
            // A landed flare has a zero velocity and sits where the landing message put it.
            if (f.Landed) return f.Pos;
            var pos = f.Pos;
            var vel = f.Vel;
            // Time is counted from when the launch message arrived on our clock (Born), not from
            // the launch on the server; a negative gap counts as 0.
            var elapsed = (float)Math.Max(0, _time - f.Born);
            // Whole 0.05 s steps first, at most 2000 of them (100 s of flight), then one short
            // step for the remainder; for example, 0.13 s gives two full steps and one step of
            // 0.03 s.
            var whole = Math.Min(2000, (int)(elapsed / 0.05f));
            for (var i = 0; i < whole; i++) Flares.Step(ref pos, ref vel, 0.05f);
            var rest = elapsed - whole * 0.05f;
            if (rest > 0) Flares.Step(ref pos, ref vel, rest);
            return pos;
        }

        /// <summary>Seconds of smoke left on a landed crate; 0 when it is not landed
        ///    or no longer smoking.</summary>
        public float SmokeLeft(int crateId)
        {
            if (!Crates.TryGetValue(crateId, out var crate) || !crate.Landed) return 0f;
            return (float)Math.Max(0, crate.SmokeUntil - _time);
        }

        void ReadFlare(NetDataReader r)
        {
            // Kind 0 is a launch, kind 1 a landing, and any other kind means the flare is out;
            // every kind starts with the flare id.
            var kind = r.GetByte();
            var id = r.GetInt();
            if (kind == 0)
            {
                var f = new ClientFlare
                {
                    Id = id, Owner = r.GetInt(),
                    Pos = new(r.GetFloat(), r.GetFloat(), r.GetFloat()),
                    Vel = new(r.GetFloat(), r.GetFloat(), r.GetFloat()),
                    Burn = Math.Clamp(r.GetFloat(), 0f, 30f),
                    Born = _time
                };
                // A launch with a non-finite position or velocity is dropped, so FlareAt never
                // steps NaN values.
                if (!f.Pos.IsFinite || !f.Vel.IsFinite) return;
                // A repeat launch for an id already flying replaces the entry and raises
                // FlareLaunched again.
                FlaresInAir[id] = f;
                FlareLaunched?.Invoke(f);
            }
            else if (kind == 1)
            {
                var pos = new Vec3(r.GetFloat(), r.GetFloat(), r.GetFloat());
                // A landing for an unknown id, or with a non-finite position, changes nothing.
                if (!FlaresInAir.TryGetValue(id, out var f) || !pos.IsFinite) return;
                f.Pos = pos;
                f.Vel = Vec3.Zero;
                f.Landed = true;
                FlareLanded?.Invoke(f);
            }
            else if (FlaresInAir.TryGetValue(id, out var f))
            {
                FlaresInAir.Remove(id);
                FlareOut?.Invoke(f);
            }
        }

        void ReadAirdrop(NetDataReader r)
        {
            // Kind 0 gives a plane's path, kind 1 says the plane is gone, and kind 2 gives a
            // crate's position, flags and seconds of smoke.
            var kind = r.GetByte();
            var id = r.GetInt();
            switch (kind)
            {
                case 0:
                    var cause = (AirdropCause)r.GetByte();
                    var age = r.GetFloat();
                    var path = PlanePath.Read(r);
                    // The age and the path's start and speed must be finite, or nothing about the
                    // plane is stored.
                    if (!float.IsFinite(age) || !float.IsFinite(path.X0) || !float.IsFinite(path.Speed)) break;
                    // Start puts the path's origin on our clock: an age of 2.5 received at _time
                    // 40 gives a Start of 37.5, so PlaneAt samples the path at 3.5 s when _time is
                    // 41.
                    var plane = new ClientPlane { Id = id, Cause = cause, Path = path, Start = _time - age };
                    // A repeat message for a known plane only refreshes its path; PlaneArrived
                    // fires once per id.
                    var came = !Planes.ContainsKey(id);
                    Planes[id] = plane;
                    if (came) PlaneArrived?.Invoke(plane);
                    break;
                case 1:
                    if (Planes.TryGetValue(id, out var gone))
                    {
                        Planes.Remove(id);
                        PlaneGone?.Invoke(gone);
                    }
                    break;
                case 2:
                    var pos = new Vec3(r.GetFloat(), r.GetFloat(), r.GetFloat());
                    var flags = r.GetByte();
                    var left = r.GetFloat();
                    if (!pos.IsFinite) break;
                    // A crate is created the first time its position arrives.
                    if (!Crates.TryGetValue(id, out var crate)) Crates[id] = crate = new ClientCrate { Id = id };
                    // The opened flag handed to CrateMoved is true only when flag bit 2 arrives
                    // while the crate is not yet marked landed.
                    var opened = (flags & 2) != 0 && !crate.Landed;
                    crate.Pos = pos;
                    crate.Chute = (flags & 1) != 0;
                    crate.LastMove = _time;
                    // Flag bit 2 or any positive smoke time marks the crate landed and restarts
                    // its smoke timer, which is clamped to 0 to 3600 s from now; bit 1 is the
                    // parachute.
                    if ((flags & 2) != 0 || left > 0)
                    {
                        crate.Landed = true;
                        crate.SmokeUntil = _time + Math.Clamp(left, 0f, 3600f);
                    }
                    // The crate's structure follows the place, and a crate no longer
                    // falling counts as landed.
                    if (Structures.All.TryGetValue(id, out var st))
                    {
                        Structures.MoveLoose(st, pos.X, pos.Y, pos.Z);
                        // The crate's structure is moved even if the crate has not landed, and a
                        // crate whose structure Airdrops.Falling reports as not falling is marked
                        // landed from then on.
                        if (!crate.Landed && !Airdrops.Falling(st)) crate.Landed = true;
                    }
                    CrateMoved?.Invoke(crate, opened);
                    break;
            }
        }

        /// <summary>A removed crate stops being tracked.</summary>
        void ForgetCrate(int id)
        {
            // Called for every removed structure, so an id that was never a crate is simply absent
            // here.
            Crates.Remove(id);
        }

        /// <summary>A charge, with when it was laid so its fuse is read right away.</summary>
        public event Action<ChargeInfo> ChargeAdded;
        /// <summary>The id with whether the charge went off.</summary>
        public event Action<int, bool> ChargeRemoved;
        /// <summary>
        /// Keyed by charge id; ReceivedAt is the client time when the charge arrived, which
        /// ChargeElapsed counts from.
        /// </summary>
        public readonly Dictionary<int, ChargeState> Charges = new();
        public sealed class ChargeState
        {
            public ChargeInfo Info;
            /// <summary>
            /// For example, a fuse 2 s into its run when received reads 3.5 s when 1.5 s of client
            /// time have passed.
            /// </summary>
            public double ReceivedAt;
        }
        /// <summary>How far a charge's fuse has run, on our own clock after the receipt.</summary>
        public float ChargeElapsed(ChargeState c) => c.Info.Elapsed + (float)(_time - c.ReceivedAt);

        void ReadChargeAdd(NetDataReader r)
        {
            var info = ChargeInfo.Read(r);
            // A repeat add for the same id replaces the entry and restarts the receipt time.
            Charges[info.Id] = new ChargeState { Info = info, ReceivedAt = _time };
            ChargeAdded?.Invoke(info);
        }

        void ReadChargeRemove(NetDataReader r)
        {
            var id = r.GetInt();
            // A zero byte gives true, and that value is handed to ChargeRemoved as its flag.
            var done = r.GetByte() == 0;
            // The event fires only for a charge we were tracking.
            if (Charges.Remove(id)) ChargeRemoved?.Invoke(id, done);
        }

        // Crashes and knockdowns.
        double _knockedUntil;
        /// <summary>
        /// _knockedUntil and _knockSeconds hold the local knockdown from ReadKnockdown; _lastCrash
        /// starts 10 s in the past so the first predicted crash is never held back by CrashGap.
        /// </summary>
        float _knockSeconds;
        double _lastCrash = -10d;

        public event Action<VehicleCrash> VehicleCrashed;
        public event Action<bool, int, float, float, float> KnockedDown;
        public event Action<int, float, float, float, float, float> AnimalKnocked;

        public bool Knocked => _time < _knockedUntil && !Dead;
        /// <summary>
        /// Runs from 0 at the start of a knockdown to 1 at its end, and reads 1 when not knocked or
        /// when the length is 0; for example, with 2 s total and 0.5 s left it reads 0.75.
        /// </summary>
        public float KnockProgress =>
            !Knocked || !(_knockSeconds > 0f) ? 1f : (float)Math.Clamp(1d - (_knockedUntil - _time) / _knockSeconds, 0d, 1d);
        public float KnockDirX { get; private set; }
        public float KnockDirZ { get; private set; }

        /// <summary>A knocked-down player cannot move, jump or change stance.</summary>
        void KnockedInput(ref InputCmd c)
        {
            // Only movement, jumping and stance are cleared; the look angles, the Aim flag and the
            // sequence number stay, so the command is still queued and sent.
            if (!Knocked) return;
            c.MoveX = 0f;
            c.MoveZ = 0f;
            c.Jump = false;
            c.Sprint = false;
            c.Crouch = false;
            c.Up = false;
        }

        void ReadCrash(NetDataReader r)
        {
            // The fields are read before any check, so the whole message is consumed even when it
            // is then ignored.
            var crash = new VehicleCrash
            {
                VehicleId = r.GetInt(),
                Point = new Vec3(r.GetFloat(), r.GetFloat(), r.GetFloat()),
                Normal = new Vec3(r.GetFloat(), 0f, r.GetFloat()),
                Strength = r.GetFloat(),
                IntoVehicle = r.GetByte() == 1
            };
            // Our own driving predicts its crashes already.
            if (State != ClientState.InWorld || Driving && crash.VehicleId == MyVehicleId) return;
            // A crash with any non-finite number is ignored, so listeners never get NaN positions.
            if (!crash.Point.IsFinite || !crash.Normal.IsFinite || !float.IsFinite(crash.Strength)) return;
            VehicleCrashed?.Invoke(crash);
        }

        void ReadKnockdown(NetDataReader r)
        {
            // The first byte tells an animal (1) from a player; the durations are clamped to 0 to
            // 6, 0 to 6 and 0 to 12 s as they are read.
            var animal = r.GetByte() == 1;
            var id = r.GetInt();
            var dirX = r.GetFloat();
            var dirZ = r.GetFloat();
            var seconds = Math.Clamp(r.GetFloat(), 0f, 6f);
            var stun = Math.Clamp(r.GetFloat(), 0f, 6f);
            var recover = Math.Clamp(r.GetFloat(), 0f, 12f);
            // The message is read in full before this check and then ignored outside the world.
            if (State != ClientState.InWorld) return;
            // A non-finite direction is replaced with the +Z unit direction.
            if (!float.IsFinite(dirX) || !float.IsFinite(dirZ))
            {
                dirX = 0f;
                dirZ = 1f;
            }
            // Our own id starts the local knockdown timer that Knocked and KnockedInput read;
            // another player only gets its direction stored, and an animal id only raises the
            // events.
            if (!animal && id == MyId)
            {
                _knockedUntil = _time + seconds;
                _knockSeconds = seconds;
                KnockDirX = dirX;
                KnockDirZ = dirZ;
            }
            else if (!animal && Players.TryGetValue(id, out var p))
            {
                p.KnockDirX = dirX;
                p.KnockDirZ = dirZ;
            }
            // Fires for every knockdown, including ids we do not track; animals also get
            // AnimalKnocked, where a non-finite stun or recover time falls back to 1.5 and 3 s.
            KnockedDown?.Invoke(animal, id, dirX, dirZ, seconds);
            if (animal)
                AnimalKnocked?.Invoke(id, dirX, dirZ, seconds,
                    float.IsFinite(stun) ? stun : 1.5f, float.IsFinite(recover) ? recover : 3f);
        }

        /// <summary>A crash from our own driving prediction, at most one per CrashGap.</summary>
        void OnPredictedCrash(ClientVehicle v, in VehicleSim.Contact c)
        {
            // The contact's crash value is used unless the other solid is a vehicle and the
            // closing speed is higher; then the closing speed, the contact point and the flattened
            // impulse direction describe a hit into that vehicle.
            var strength = c.Crash;
            var point = c.CrashPoint;
            var normal = c.CrashNormal;
            var intoVehicle = false;
            if (c.Other != null && c.Other.Kind == SolidKind.Vehicle && c.Closing > strength)
            {
                strength = c.Closing;
                point = c.Point;
                intoVehicle = true;
                normal = new Vec3(c.Impulse.X, 0f, c.Impulse.Z).Normalized;
            }
            // For example, a strength of 2 at _time 10.1 after a crash at 10.0 is dropped because
            // 0.1 s is under CrashGap, and it does not move _lastCrash.
            if (strength < CrashMin || _time - _lastCrash < CrashGap) return;
            _lastCrash = _time;
            VehicleCrashed?.Invoke(new VehicleCrash
            {
                VehicleId = v.Id, Point = point, Normal = normal, Strength = strength,
                IntoVehicle = intoVehicle, Mine = true
            });
        }

        public readonly Dictionary<int, StuckInfo> Stuck = new();

        void ReadStuckAdd(NetDataReader r)
        {
            var s = StuckInfo.Read(r);
            // A repeat id replaces the entry, and StuckAdded fires again.
            Stuck[s.Id] = s;
            StuckAdded?.Invoke(s);
        }

        void ReadStuckRemove(NetDataReader r)
        {
            var id = r.GetInt();
            // The event fires only when the id was known.
            if (Stuck.Remove(id)) StuckRemoved?.Invoke(id);
        }

        void ReadProjectileEnd(NetDataReader r)
        {
            var projectile = r.GetInt();
            var x = r.GetFloat();
            var y = r.GetFloat();
            var z = r.GetFloat();
            ProjectileEnded?.Invoke(projectile, x, y, z);
        }

        public void SendPickupStuck(int id)
        {
            // Sends only the id; Stuck changes only when the server later removes the entry.
            Begin(C2S.PickupStuck).Put(id);
            SendReliable();
        }

        /// <summary>Attaches a mod item to the weapon in a slot.</summary>
        public void SendAttach(int slot, ItemId mod)
        {
            var w = Begin(C2S.Attach);
            w.Put((byte)slot);
            w.Put((byte)mod);
            SendReliable();
        }

        /// <summary>The stuck projectile the crosshair is on; 0 when nothing's near
        ///    enough for a pull to be possible.</summary>
        public int StuckUnderAim(out float distance)
        {
            // The ray starts at the drawn position plus eye height, so the pick matches what the
            // camera shows rather than the newest predicted tick.
            distance = 0f;
            // Returns 0 with a distance of 0 when there is nothing stuck or we are dead.
            if (Stuck.Count == 0 || Dead) return 0;
            Aim.Direction(_yaw, _pitch, out var dx, out var dy, out var dz);
            var ox = RenderX;
            var oy = RenderY + PlayerMotor.EyeHeight(in _motor);
            var oz = RenderZ;
            return StuckOnRay(Stuck.Values, World, ox, oy, oz, dx, dy, dz, out distance);
        }

        /// <summary>Which stuck projectile a ray picks, if any.</summary>
        public static int StuckOnRay(IEnumerable<StuckInfo> all, CollisionWorld world,
            float ox, float oy, float oz, float dx, float dy, float dz, out float distance)
        {
            // Each candidate must be within 2.8 m plus its launcher's length of the origin, must
            // have an along value of 0.35 or less and an across value of 2.8 or less, and must not
            // be behind a wall; the lowest along + 0.05·across wins.
            var best = 0;
            var score = float.MaxValue;
            distance = 0f;
            foreach (var s in all)
            {
                var ex = s.X - ox; var ey = s.Y - oy; var ez = s.Z - oz;
                // Squared distances are compared, so no square root is taken for the many far-off
                // entries.
                if (ex * ex + ey * ey + ez * ez > (2.8f + Ranged.Length(s.Launcher)) * (2.8f + Ranged.Length(s.Launcher))) continue;
                var along = s.RayDistance(ox, oy, oz, dx, dy, dz, out var across);
                if (along > 0.35f || across > 2.8f) continue;
                // The server's own line of sight: no pull through a wall in the way.
                if (world != null && world.Raycast(ox, oy, oz, dx, dy, dz, across, out var hit, false, true)
                    && hit.Distance < across - 0.35f) continue;
                // For example, along 0.1 with across 2.0 scores 0.2 and beats along 0.2 with
                // across 0.4, which scores 0.22; the reported distance is the winner's across
                // value.
                var value = along + across * 0.05f;
                if (value < score) { score = value; best = s.Id; distance = across; }
            }
            return best;
        }

        /// <summary>Drops the item in a container slot.</summary>
        public void SendDropItem(int container, int slot)
        {
            // The container is sent as an int and the slot as a byte.
            var w = Begin(C2S.DropItem);
            w.Put(container);
            w.Put((byte)slot);
            SendReliable();
        }

        public void SendPushVehicle(int vehicleId)
        {
            Begin(C2S.PushVehicle).Put(vehicleId);
            SendReliable();
        }

        /// <summary>
        /// Set by SendOpenBag and cleared by SendCloseContainer; StripOpen is true only once the
        /// server's open container matches it.
        /// </summary>
        public int StripBagId;
        public bool StripOpen => StripBagId != 0 && OpenContainerId == StripBagId && OpenContainer != null;

        public void SendOpenBag(int container)
        {
            StripBagId = container;
            Begin(C2S.OpenBag).Put(container);
            SendReliable();
        }

        public void SendTakeAll(int container)
        {
            Begin(C2S.TakeAll).Put(container);
            SendReliable();
        }

        public event Action<int, VoiceChannel, ushort, byte[]> VoiceReceived;
        /// <summary>Recent chat lines, oldest first.</summary>
        public readonly List<ChatLine> ChatLog = new();
        /// <summary>
        /// ReadChat drops the entry with the earliest Unix time once the log grows past this size.
        /// </summary>
        public const int ChatLogMax = 120;
        public event Action<ChatLine> ChatReceived;

        /// <summary>The client clock.</summary>
        public double ClientTime => _time;

        /// <summary>
        /// Team and Clan are null when we belong to none; GroupVersion goes up on every group
        /// message, and _mateIds is a reusable id buffer for up to four teammates.
        /// </summary>
        public GroupView Team { get; private set; }
        public GroupView Clan { get; private set; }
        public int GroupVersion { get; private set; }
        public readonly List<InviteView> Invites = new();
        public readonly Dictionary<int, MatePos> Mates = new();
        readonly int[] _mateIds = new int[4];

        public sealed class GroupView
        {
            public int Id;
            public string Name = "";
            public string Tag = "";
            public int Leader;
            public readonly List<GroupMember> Members = new();
            /// <summary>
            /// A linear search over the members, which is enough for small groups.
            /// </summary>
            public bool Has(int id)
            {
                foreach (var m in Members) if (m.Id == id) return true;
                return false;
            }
        }
        public sealed class GroupMember
        {
            public int Id;
            public string Name = "";
            public bool Online;
        }
        public sealed class InviteView
        {
            public bool Clan;
            public int Group;
            public int From;
            public string FromName = "";
            public string Label = "";
            public double ExpiresAt;
        }
        public sealed class ChatLine
        {
            public ChatChannel Channel;
            public int Sender;
            public string Name = "";
            public string Tag = "";
            public long Unix;
            public string Text = "";
            public double Arrived;
        }
        /// <summary>
        /// A struct, so any change has to be written back into Mates, as ReadMates does for yaw.
        /// </summary>
        public struct MatePos
        {
            public float X;
            public float Y;
            public float Z;
            public bool Dead;
            public double Stamp;
            public float Yaw;
            public bool HasYaw;
        }

        /// <summary>
        /// Our own id never counts as a teammate or clanmate.
        /// </summary>
        public bool IsTeammate(int id) => id != MyId && Team != null && Team.Has(id);
        public bool IsClanmate(int id) => id != MyId && Clan != null && Clan.Has(id);
        public bool TeamLeader => Team != null && Team.Leader == MyId;
        public bool ClanLeader => Clan != null && Clan.Leader == MyId;

        /// <summary>
        /// The team create and leave, clan leave and clan create ops go out with only the op byte;
        /// every other op appends the target id as an int.
        /// </summary>
        public void SendGroupOp(GroupOp op, int target = 0)
        {
            var w = Begin(C2S.Group);
            w.Put((byte)op);
            if (op == GroupOp.TeamCreate || op == GroupOp.TeamLeave || op == GroupOp.ClanLeave) { SendReliable(); return; }
            if (op == GroupOp.ClanCreate) { SendReliable(); return; }
            w.Put(target);
            SendReliable();
        }

        /// <summary>Founding a clan takes a tag, which GroupOp alone cannot carry.</summary>
        public void SendCreateClan(string name, string tag)
        {
            // A null name or tag is sent as an empty string.
            var w = Begin(C2S.Group);
            w.Put((byte)GroupOp.ClanCreate);
            w.Put(name ?? "");
            w.Put(tag ?? "");
            SendReliable();
        }

        public void SendChat(ChatChannel channel, string text)
        {
            var w = Begin(C2S.Chat);
            w.Put((byte)channel);
            w.Put(text ?? "");
            SendReliable();
        }

        /// <summary>
        /// Voice is sent unreliably: a lost frame is skipped, and the sequence number lets the
        /// receiver order or spot gaps; only the first length bytes of the frame are written.
        /// </summary>
        public void SendVoice(VoiceChannel channel, ushort seq, byte[] frame, int length)
        {
            if (_peer == null || State != ClientState.InWorld) return;
            var w = Begin(C2S.Voice);
            w.Put((byte)channel);
            w.Put(seq);
            w.Put(frame, 0, length);
            _peer.Send(w, DeliveryMethod.Unreliable);
        }

        static GroupView ReadGroupView(NetDataReader r)
        {
            // A leading false bool means no group, and nothing more is read for it.
            if (!r.GetBool()) return null;
            var g = new GroupView
            {
                Id = r.GetInt(), Name = r.GetString(), Tag = r.GetString(), Leader = r.GetInt()
            };
            // The member count is one byte, so at most 255 members are read.
            var n = r.GetByte();
            for (var i = 0; i < n; i++)
                g.Members.Add(new GroupMember { Id = r.GetInt(), Name = r.GetString(), Online = r.GetBool() });
            return g;
        }

        /// <summary>
        /// The team and clan views and the invite list are replaced in full each time.
        /// </summary>
        void ReadGroups(NetDataReader r)
        {
            Team = ReadGroupView(r);
            Clan = ReadGroupView(r);
            Invites.Clear();
            var n = r.GetByte();
            for (var i = 0; i < n; i++)
                Invites.Add(new InviteView
                {
                    Clan = r.GetBool(), Group = r.GetInt(), From = r.GetInt(),
                    FromName = r.GetString(), Label = r.GetString(),
                    ExpiresAt = _time + r.GetFloat()
                });
            // "on map" follows team truth: a kicked or left member's entry is gone too.
            if (Team == null)
                Mates.Clear();
            else
                foreach (var id in new List<int>(Mates.Keys))
                    if (!Team.Has(id)) Mates.Remove(id);
            // Listeners can compare this counter with the value they saw last to see that group
            // data changed.
            GroupVersion++;
        }

        void ReadChat(NetDataReader r)
        {
            var line = new ChatLine
            {
                Channel = (ChatChannel)r.GetByte(),
                Sender = r.GetInt(),
                Name = r.GetString(),
                Tag = r.GetString(),
                Unix = r.GetLong(),
                Text = r.GetString(),
                Arrived = _time
            };
            // Insert by when it was said.
            var at = ChatLog.Count;
            while (at > 0 && ChatLog[at - 1].Unix > line.Unix) at--;
            // The loop walks back from the end past lines with a later Unix time, so equal times
            // keep arrival order; for example, a log of [5, 9] with a new 7 becomes [5, 7, 9].
            ChatLog.Insert(at, line);
            // Removes the entry with the earliest Unix time, which is not always the oldest
            // arrival.
            if (ChatLog.Count > ChatLogMax) ChatLog.RemoveAt(0);
            ChatReceived?.Invoke(line);
        }

        void ReadVoice(NetDataReader r)
        {
            var sender = r.GetInt();
            var channel = (VoiceChannel)r.GetByte();
            // Whatever bytes remain after the header are handed over as the voice frame.
            var seq = r.GetUShort();
            // The rest is the frame.
            VoiceReceived?.Invoke(sender, channel, seq, r.GetRemainingBytes());
        }

        // Teammates' map positions, owner-tagged and rebuilt per snapshot: a member
        // out of interest or kicked simply stops being tagged.
        void ReadMates(NetDataReader r)
        {
            // Up to four ids reuse the buffer; a bigger team gets a new array for this message
            // only.
            var n = r.GetByte();
            var ids = n <= _mateIds.Length ? _mateIds : new int[n];
            for (var i = 0; i < n; i++)
            {
                var id = r.GetInt();
                ids[i] = id;
                // Each entry is stamped with the client time, so TryMatePosition and
                // TryMateHeading stop trusting it 3 s later.
                Mates[id] = new MatePos { X = r.GetFloat(), Y = r.GetFloat(), Z = r.GetFloat(),
                    Dead = r.GetBool(), Stamp = _time };
            }
            // Headings after positions, and only when the server sent them.
            if (r.AvailableBytes < n * 2) return;
            for (var i = 0; i < n; i++)
            {
                // Each id in the list was just written into Mates by the loop above, so this
                // lookup finds it.
                var m = Mates[ids[i]];
                m.Yaw = MapRules.UnpackYaw(r.GetUShort());
                m.HasYaw = true;
                Mates[ids[i]] = m;
            }
        }

        /// <summary>A member's last-known position, from being close enough to be
        ///    snapshotted or from their map share. False when we have never seen them.</summary>
        public bool TryMatePosition(int id, out float x, out float y, out float z, out bool dead)
        {
            // A visible player entry is preferred because it is newer and drawn; a mate entry is
            // used only if it is younger than 3 s.
            if (Players.TryGetValue(id, out var p) && p.Visible)
            { x = p.X; y = p.Y; z = p.Z; dead = p.Dead; return true; }
            if (Mates.TryGetValue(id, out var m) && _time - m.Stamp < 3.0)
            { x = m.X; y = m.Y; z = m.Z; dead = m.Dead; return true; }
            x = y = z = 0f; dead = false;
            return false;
        }

        /// <summary>Which way a member is facing: their own model when we have it, the
        ///    shared yaw otherwise, false when we know neither.</summary>
        public bool TryMateHeading(int id, out float yaw)
        {
            // Same order as TryMatePosition: the drawn player first, then a shared heading no
            // older than 3 s.
            if (Players.TryGetValue(id, out var p) && p.Visible) { yaw = p.Yaw; return true; }
            if (Mates.TryGetValue(id, out var m) && m.HasYaw && _time - m.Stamp < 3.0)
            { yaw = m.Yaw; return true; }
            yaw = 0f;
            return false;
        }

        /// <summary>Readable name for any member id we know, living or dead.</summary>
        public string MemberName(int id)
        {
            // Names are looked up among players, then team members, then clan members; an empty
            // string means the id is unknown.
            if (Players.TryGetValue(id, out var p) && p.Name != "") return p.Name;
            if (Team != null) foreach (var m in Team.Members) if (m.Id == id) return m.Name;
            if (Clan != null) foreach (var m in Clan.Members) if (m.Id == id) return m.Name;
            return "";
        }

        public event Action<ClientVehicle> VehicleAdded;
        public event Action<int> VehicleRemoved;
        public readonly Dictionary<int, ClientVehicle> Vehicles = new();

        /// <summary>0 when on foot.</summary>
        public int MyVehicleId { get; private set; }
        /// <summary>
        /// Seat 0 is the driver's seat; -1 means no seat, and it always goes with a MyVehicleId of
        /// 0.
        /// </summary>
        public int MySeat { get; private set; } = -1;
        public bool InVehicle => MyVehicleId != 0;
        public bool Driving => MyVehicleId != 0 && MySeat == 0;
        /// <summary>
        /// Null when we are on foot or when our vehicle's id is no longer in Vehicles.
        /// </summary>
        public ClientVehicle MyVehicle => MyVehicleId != 0 && Vehicles.TryGetValue(MyVehicleId, out var v) ? v : null;

        /// <summary>On-foot prediction stays off while seated; the seat is projected every
        ///    frame instead, from the vehicle's own prediction while driving.</summary>
        VehicleState _veh, _prevVeh;
        /// <summary>
        /// _veh is the predicted state of our car after the newest tick and _prevVeh the one before
        /// it; _vehErr and _vehErrRot are correction offsets that UpdateVehicles decays; _vehAck is
        /// the last ack applied to the car.
        /// </summary>
        Vec3 _vehErr;
        Quat _vehErrRot = Quat.Identity;
        uint _vehAck;
        /// <summary>
        /// Raw inputs from SetVehicleInput; they are quantized into each tick's command, and only
        /// while driving.
        /// </summary>
        float _vThrottle, _vSteer, _vRoll, _vLift;
        bool _vHandbrake, _vFlip, _vDrift;
        readonly List<int> _gone = new List<int>();

        /// <summary>How long a predicted shove takes to fade, in seconds.</summary>
        const float ShoveFade = 0.8f;

        /// <summary>
        /// Holds up to 12 recent shoves of one vehicle: each shove's velocity change, yaw spin and
        /// client time, with Last as the time of the newest.
        /// </summary>
        sealed class Shoved
        {
            public const int Max = 12;
            public readonly Vec3[] Dv = new Vec3[Max];
            public readonly float[] SpinY = new float[Max];
            public readonly double[] At = new double[Max];
            public int N;
            public double Last;
        }

        readonly Dictionary<int, Shoved> _shoved = new Dictionary<int, Shoved>();
        readonly List<int> _shovedGone = new List<int>();

        /// <summary>The part of each recent shove's displacement and velocity that the
        ///    interpolated stream has not shown yet, fading over ShoveFade.</summary>
        void ShovedOffset(Shoved sh, out Vec3 off, out float yaw, out Vec3 vel, out float spin)
        {
            // The delay is the interpolation lag plus a ping term and 0.03 s; for example, a 50 ms
            // ping gives 0.28 s.
            var delay = 0.15f + PingMs * 0.002f + 0.03f;
            off = vel = Vec3.Zero;
            yaw = spin = 0f;
            for (var i = 0; i < sh.N; i++)
            {
                var age = (float)(_time - sh.At[i]);
                var past = Math.Max(0f, age - delay);
                // Each shove is treated as a velocity dv fading with a time constant of ShoveFade,
                // so its distance so far is F·(1−e^(−t/F)); the offset is that distance minus the
                // part the delayed stream already shows. At an age of 0.28 s with a delay of 0.28
                // s, the offset is 0.8·(1−e^(−0.35)) ≈ 0.236·dv.
                var total = ShoveFade * (1f - MathF.Exp(-age / ShoveFade));
                var atDelay = ShoveFade * (1f - MathF.Exp(-past / ShoveFade));
                var velTotal = MathF.Exp(-age / ShoveFade);
                // The stream's share of the velocity is 0 until the shove is older than the delay,
                // so early on the whole fading velocity is added.
                var velDelay = age > delay ? MathF.Exp(-past / ShoveFade) : 0f;
                off += sh.Dv[i] * (total - atDelay);
                yaw += sh.SpinY[i] * (total - atDelay);
                vel += sh.Dv[i] * (velTotal - velDelay);
                spin += sh.SpinY[i] * (velTotal - velDelay);
            }
        }

        /// <summary>A car our own driving pushes is shoved at once, before the server
        ///    confirms it.</summary>
        void PredictShove(ClientVehicle v, in VehicleSim.Contact c)
        {
            // The shove is predicted only when the option is on, the contact was resolved against
            // another vehicle, and the impulse's squared length is at least 1.
            if (!PredictShoves || c.Other == null || !c.Resolved ||
                c.Other.Kind != SolidKind.Vehicle || c.Impulse.LengthSq < 1) return;
            // Vehicle solids carry the negated vehicle id (see MakeSolid), hence the minus sign;
            // our own car and any vehicle flagged Driven are left to the server.
            if (!Vehicles.TryGetValue(-c.Other.EntityId, out var other) || other.Id == v.Id ||
                (other.Flags & (int)VehicleFlags.Driven) != 0) return;
            // The other car takes the opposite of our impulse, flattened to the ground plane.
            VehicleImpacts.Struck(other.State, other.Def, new Vec3(-c.Impulse.X, 0, -c.Impulse.Z),
                c.Point, out var dv, out var spin);
            if (!_shoved.TryGetValue(other.Id, out var place)) _shoved[other.Id] = place = new Shoved();
            // While the slots are not full, k is the next slot; once all 12 are used, the arrays
            // shift left by one, dropping the oldest, and the new shove goes into the last slot.
            var k = place.N < Shoved.Max ? place.N++ : 0;
            if (k == 0 && place.N == Shoved.Max)
            {
                Array.Copy(place.Dv, 1, place.Dv, 0, Shoved.Max - 1);
                Array.Copy(place.SpinY, 1, place.SpinY, 0, Shoved.Max - 1);
                Array.Copy(place.At, 1, place.At, 0, Shoved.Max - 1);
                k = Shoved.Max - 1;
            }
            place.Dv[k] = new Vec3(dv.X, 0, dv.Z);
            place.SpinY[k] = spin.Y;
            place.At[k] = _time;
            place.Last = _time;
            // The other car's solid picks up the shove at once.
            if (other.Solid != null)
            {
                // The other car's solid takes the shove at once, so collisions later in this tick
                // see it moving.
                other.Solid.VelX += dv.X;
                other.Solid.VelZ += dv.Z;
                other.Solid.AngVelY += spin.Y;
            }
        }

        /// <summary>Bodies our own car runs into, predicted so the hit is felt as we
        ///    move through them rather than when the server's result comes back.</summary>
        readonly HashSet<int> _seated = new HashSet<int>();
        /// <summary>
        /// _seated is scratch space rebuilt on each call; _hitReady and _animalHitReady hold, per
        /// body id, the first input sequence at which that body may be hit again.
        /// </summary>
        readonly Dictionary<int, uint> _hitReady = new Dictionary<int, uint>();
        readonly Dictionary<int, uint> _animalHitReady = new Dictionary<int, uint>();

        /// <summary>
        /// Runs once per driving tick after the car has stepped, and uses the new predicted state
        /// _veh.
        /// </summary>
        void PredictPersonHits(ClientVehicle v, uint seq)
        {
            // Cars only, and someone seated is no struck body.
            if (!VehicleDefs.IsCar(v.Kind)) return;
            var state = _veh;
            // Below 0.8 m/s of horizontal speed (0.64 when squared) no hit is predicted.
            if (state.Vel.X * state.Vel.X + state.Vel.Z * state.Vel.Z < 0.8f * 0.8f) return;
            _seated.Clear();
            foreach (var other in Vehicles.Values)
                foreach (var seat in other.Seats)
                    if (seat != 0) _seated.Add(seat);
            var def = v.Def;
            var reach = VehicleDefs.Reach(def) + 1f;
            foreach (var p in Players.Values)
            {
                // Dead, hidden and seated players, and we ourselves, cannot be struck.
                if (p.Dead || !p.Visible || p.Id == MyId || _seated.Contains(p.Id)) continue;
                var gx = p.X - state.Pos.X;
                var gz = p.Z - state.Pos.Z;
                if (gx * gx + gz * gz > reach * reach) continue;
                // A player is a body of radius 0.35 m and height 1.8 m, or 1.15 m when crouched.
                if (!VehicleImpacts.PersonContact(in state, def, p.X, p.Y, p.Z, 0.35f, p.Crouched ? 1.15f : 1.8f, 0f, 0f, ShoveFade,
                    out _, out _, out var meet, out var bodyAlong, out var bodyMass))
                    continue;
                if (_hitReady.TryGetValue(p.Id, out var again) && seq < again) continue;
                // Ten sequence numbers of cooldown, which is 0.5 s at 20 ticks a second; for
                // example, a hit at sequence 100 blocks that player until sequence 110.
                _hitReady[p.Id] = seq + (uint)MathF.Round(10);
                // The log holds at most 32 entries, and the oldest goes first.
                if (_impactLog.Count >= 32) _impactLog.RemoveAt(0);
                _impactLog.Add(new LoggedImpact { Seq = seq,
                    Dv = VehicleImpacts.PersonRecoilDv(def.Mass, bodyMass, meet, bodyAlong) });
                PredictedBodyHit?.Invoke(false);
            }
            // Player hits are predicted whatever PredictShoves says; animal hits only when it is
            // on.
            if (!PredictShoves) return;
            foreach (var a in Animals.Values)
            {
                if (a.Dead || !a.Visible) continue;
                var gx = a.X - state.Pos.X;
                var gz = a.Z - state.Pos.Z;
                // Animals are searched 2 m further out than players.
                var horizonReach = reach + 2f;
                if (gx * gx + gz * gz > horizonReach * horizonReach) continue;
                var animalDef = GaldaLix.Shared.Animals.Get(a.Kind);
                if (!VehicleImpacts.PersonContact(in state, def, a.X, a.Y, a.Z, VehicleImpacts.AnimalReach(animalDef), animalDef.Height, 0f, 0f,
                    ShoveFade, out _, out _, out var meet1, out var bodyAlong1, out var bodyMass1))
                    continue;
                if (_animalHitReady.TryGetValue(a.Id, out var againAnimal) && seq < againAnimal) continue;
                _animalHitReady[a.Id] = seq + (uint)MathF.Round(10);
                if (_impactLog.Count >= 32) _impactLog.RemoveAt(0);
                _impactLog.Add(new LoggedImpact { Seq = seq,
                    Dv = VehicleImpacts.RecoilDv(def.Mass, GaldaLix.Shared.Animals.Mass(animalDef), bodyMass1, meet1, bodyAlong1) });
                PredictedBodyHit?.Invoke(true);
            }
        }

        /// <summary>Fires when our own driving hits a body: true for an animal, false
        ///    for a player.</summary>
        public event Action<bool> PredictedBodyHit;

        /// <summary>Recoil from predicted hits, spread over the three ticks after each hit.</summary>
        readonly List<LoggedImpact> _impactLog = new List<LoggedImpact>();
        /// <summary>
        /// Each logged recoil is spread evenly over the three ticks after the hit's sequence, and
        /// pruned once the server has acknowledged all three.
        /// </summary>
        struct LoggedImpact
        {
            public uint Seq;
            public Vec3 Dv;
        }

        /// <summary>
        /// A hit logged at sequence 50 with Dv (3, 0, 0) adds (1, 0, 0) to the velocity and bumps
        /// the state on ticks 51, 52 and 53; replays in ReconcileVehicle call this too, so a replay
        /// and the original prediction agree.
        /// </summary>
        void ApplyLoggedImpacts(ref VehicleState s, uint seq)
        {
            for (var i = 0; i < _impactLog.Count; i++)
            {
                var l = _impactLog[i];
                if (seq <= l.Seq || seq > l.Seq + 3) continue;
                var step = l.Dv * (1f / 3f);
                s.Vel += step;
                VehicleImpacts.Bump(ref s, step);
            }
        }

        /// <summary>Feet at the seat, from the predicted state while driving.</summary>
        Vec3 SeatFeet()
        {
            // On foot, the feet are the motor's position; the driver's seat follows the predicted
            // _veh and a passenger's the drawn State, 0.5 m below the seat point, the same drop
            // UpdateVehicles uses.
            var v = MyVehicle;
            if (v == null) return new Vec3(_motor.X, _motor.Y, _motor.Z);
            var state = Driving ? _veh : v.State;
            return VehicleDefs.SeatPos(state, v.Kind, MySeat) - new Vec3(0, 0.5f, 0);
        }

        public int VehicleCorrections { get; private set; }
        public float LastVehicleError { get; private set; }
        public VehicleState PredictedVehicle => _veh;

        /// <summary>
        /// Only stores the values; they reach the car at the next prediction tick, and while
        /// driving only.
        /// </summary>
        public void SetVehicleInput(float throttle, float steer, float roll, float lift, bool handbrake, bool flip, bool drift = false)
        {
            _vThrottle = throttle;
            _vSteer = steer;
            _vRoll = roll;
            _vLift = lift;
            _vHandbrake = handbrake;
            _vFlip = flip;
            _vDrift = drift;
        }

        public void SendEnterVehicle(int vehicleId, int seat = -1)
        {
            var w = Begin(C2S.VehicleEnter);
            w.Put(vehicleId);
            // The seat goes out as a signed byte, with -1 by default.
            w.Put((sbyte)seat);
            SendReliable();
        }

        public void SendExitVehicle()
        {
            Begin(C2S.VehicleExit);
            SendReliable();
        }

        public void SendOpenVehicleStorage(int vehicleId)
        {
            Begin(C2S.OpenVehicleStorage).Put(vehicleId);
            SendReliable();
        }

        public void SendSpawnVehicle(VehicleKind kind)
        {
            Begin(C2S.VehicleSpawn).Put((byte)kind);
            SendReliable();
        }

        public void SendRepairVehicle(int vehicleId)
        {
            Begin(C2S.VehicleRepair).Put(vehicleId);
            SendReliable();
        }

        public event Action<ClientVehicle> VehicleStatusChanged;

        void ReadVehicleStatus(NetDataReader r)
        {
            // The whole message is read before the lookup, so a status for an unknown vehicle is
            // consumed and then ignored.
            var id = r.GetInt();
            var status = r.GetByte();
            var items = r.GetShort();
            var tank = r.GetByte();
            var n = r.GetByte();
            var brought = new int[n];
            for (var k = 0; k < n; k++) brought[k] = r.GetShort();
            if (!Vehicles.TryGetValue(id, out var v)) return;
            v.Status = status; v.FuelItems = items; v.Tank = tank; v.Brought = brought;
            VehicleStatusChanged?.Invoke(v);
        }

        /// <summary>Drops every vehicle and its solid, and leaves the seat.</summary>
        void ResetVehicles()
        {
            // Solids are taken out only when a world exists; seat and id are reset whatever
            // happens.
            foreach (var v in Vehicles.Values)
                if (v.Solid != null && World != null) World.Remove(v.Solid);
            Vehicles.Clear();
            MyVehicleId = 0;
            MySeat = -1;
        }

        /// <summary>The part of the per-tick prediction that replaces ground movement
        ///    while seated: the steering commands out, and vehicle and seat forward one
        ///    tick in lockstep with the server.</summary>
        void PredictSeated(ref InputCmd cmd)
        {
            // Only the driver sends steering, and the steering is quantized so the prediction runs
            // on the same values the server receives.
            if (Driving)
            {
                cmd.VThrottle = VehicleInput.Quantize(_vThrottle);
                cmd.VSteer = VehicleInput.Quantize(_vSteer);
                cmd.VRoll = VehicleInput.Quantize(_vRoll);
                cmd.VLift = VehicleInput.Quantize(_vLift);
                // Bit 1 is the handbrake, bit 2 flip and bit 4 drift.
                cmd.VButtons = (byte)((_vHandbrake ? 1 : 0) | (_vFlip ? 2 : 0) | (_vDrift ? 4 : 0));
                var own = MyVehicle;
                // A truck whose engine is not running gets no throttle and no drift bit.
                if (own != null && own.Kind == VehicleKind.Truck && !TruckSim.EngineRuns(own.Status))
                { cmd.VThrottle = 0; cmd.VButtons = (byte)(cmd.VButtons & ~4); }
                if (own != null)
                {
                    // The order matters: the logged recoil first, then the step, as
                    // ReconcileVehicle does in its replay; crash, shove and body-hit prediction
                    // then read this tick's contact and the new state.
                    _prevVeh = _veh;
                    ApplyLoggedImpacts(ref _veh, cmd.Seq);
                    var input = VehicleInput.From(in cmd);
                    VehicleSim.Step(ref _veh, own.Kind, in input, true, 0.05f, World, own.Id, out var contact);
                    OnPredictedCrash(own, in contact);
                    PredictShove(own, in contact);
                    PredictPersonHits(own, cmd.Seq);
                    input = VehicleInput.From(in cmd);
                    own.Flags = VehicleFlags.Of(in input, true, Vec3.Dot(_veh.Vel, _veh.Rot.Forward));
                }
            }
            // Both driver and passenger have their motor placed at the seat's feet each tick, so
            // foot prediction has a valid state to return to.
            var feet = SeatFeet();
            _motor = new MotorState { X = feet.X, Y = feet.Y, Z = feet.Z, Grounded = true };
        }

        /// <summary>Acknowledged inputs leave the pending list.</summary>
        void DropAcked(uint ack)
        {
            // _pending is in rising sequence order because StepPrediction appends increasing
            // numbers, so only the front needs checking; for example, with 41 to 45 pending and an
            // ack of 43, only 44 and 45 remain.
            _lastAck = ack;
            var dropped = 0;
            while (dropped < _pending.Count && _pending[dropped].Seq <= ack) dropped++;
            if (dropped > 0) _pending.RemoveRange(0, dropped);
        }

        void ReadVehicleAdd(NetDataReader r)
        {
            var v = new ClientVehicle
            {
                Id = r.GetInt(), Kind = (VehicleKind)r.GetByte(), Owner = r.GetInt(), Hp = r.GetFloat()
            };
            // The first received state also becomes the first interpolation sample, so the vehicle
            // can be drawn at once.
            v.State = VehicleState.Read(r);
            v.Seats = new int[v.Def.Seats.Length];
            v.LastSeen = _time;
            v.Visible = true;
            v.Samples.Add(new ClientVehicle.Sample { Time = _time, S = v.State });
            // A repeat add for a known id takes the old solid out before the new one goes in, so
            // the id never has two solids in the world.
            if (Vehicles.TryGetValue(v.Id, out var old) && old.Solid != null) World.Remove(old.Solid);
            v.Solid = MakeSolid(v.Kind, v.Id, in v.State);
            World.Add(v.Solid);
            Vehicles[v.Id] = v;
            VehicleAdded?.Invoke(v);
        }

        void RemoveVehicle(int id)
        {
            if (!Vehicles.TryGetValue(id, out var v)) return;
            if (v.Solid != null) World.Remove(v.Solid);
            Vehicles.Remove(id);
            // If we were in the removed vehicle we are back on foot, and its storage is closed
            // when that was the open container.
            if (MyVehicleId == id)
            {
                MyVehicleId = 0;
                MySeat = -1;
            }
            if (OpenContainerId == Protocol.VehicleContainer(id))
            {
                OpenContainerId = 0;
                OpenContainer = null;
            }
            VehicleRemoved?.Invoke(id);
        }

        /// <summary>The collision solid of a vehicle: a cylinder around its reach, with
        ///    the hull's circles (and box, if it has one) placed by its state.</summary>
        public static Solid MakeSolid(VehicleKind kind, int id, in VehicleState s)
        {
            // The solid's id is the negated vehicle id, which PredictShove turns back; its height
            // runs from SolidBottom to SolidTop above the position.
            var def = VehicleDefs.Get(kind);
            var reach = VehicleDefs.Reach(def);
            var solid = Solid.Cylinder(SolidKind.Vehicle, -id, s.Pos.X, s.Pos.Z, reach,
                s.Pos.Y + def.SolidBottom, s.Pos.Y + def.SolidTop);
            // Five floats per shape entry: two end points (x, z) and a radius.
            solid.Circles = new float[def.SolidShape.Length * 5];
            solid.Mass = def.Mass;
            solid.Boxed = def.HasBox;
            solid.YawInertia = def.Inertia.Y;
            PlaceCircles(solid, def, in s);
            return solid;
        }

        static void PlaceCircles(Solid solid, VehicleDef d, in VehicleState s)
        {
            var shape = d.SolidShape;
            for (var i = 0; i < shape.Length; i++)
            {
                var c = shape[i];
                var a = s.Pos + s.Rot.Rotate(new Vec3(c.X, 0f, c.Z));
                var b = c.Capsule ? s.Pos + s.Rot.Rotate(new Vec3(c.X2, 0f, c.Z2)) : a;
                // An entry that is not a capsule repeats its first point as the second, making a
                // circle; each point is rotated into the world by the state's rotation.
                var at = i * 5;
                solid.Circles[at] = a.X;
                solid.Circles[at + 1] = a.Z;
                solid.Circles[at + 2] = b.X;
                solid.Circles[at + 3] = b.Z;
                solid.Circles[at + 4] = c.R;
            }
            solid.ComX = s.Pos.X;
            solid.ComZ = s.Pos.Z;
            solid.AngVelY = s.AngVel.Y;
            // Vehicles with a box also get its centre, forward direction and half extents from
            // VehicleSim.BoxOf.
            if (d.HasBox)
                VehicleSim.BoxOf(in s, d, out solid.BoxX, out solid.BoxZ, out solid.BoxFX, out solid.BoxFZ,
                    out solid.BoxHL, out solid.BoxHW);
        }

        /// <summary>Moves a vehicle's solid to a state, re-inserting it in the world only
        ///    when its bounds actually moved.</summary>
        public static void MoveSolid(CollisionWorld world, Solid solid, VehicleKind kind, in VehicleState s)
        {
            // The circles and velocity are updated on every call; the bounds move only when the
            // position has changed by 0.01 m or more on some axis.
            var def = VehicleDefs.Get(kind);
            var reach = VehicleDefs.Reach(def);
            if (solid.Circles != null) PlaceCircles(solid, def, in s);
            solid.VelX = s.Vel.X;
            solid.VelZ = s.Vel.Z;
            if (MathF.Abs(solid.X0 + reach - s.Pos.X) < 0.01f && MathF.Abs(solid.Z0 + reach - s.Pos.Z) < 0.01f
                && MathF.Abs(solid.Y0 - def.SolidBottom - s.Pos.Y) < 0.01f) return;
            // The solid is removed and added again rather than edited in place, so the world can
            // file it under its new bounds.
            world.Remove(solid);
            solid.X0 = s.Pos.X - reach;
            solid.X1 = s.Pos.X + reach;
            solid.Z0 = s.Pos.Z - reach;
            solid.Z1 = s.Pos.Z + reach;
            solid.Y0 = s.Pos.Y + def.SolidBottom;
            solid.Y1 = s.Pos.Y + def.SolidTop;
            world.Add(solid);
        }

        public static void WriteVehicleEntry(NetDataWriter w, int id, float hp, in VehicleState s, byte flags, int[] seats)
        {
            // The id is narrowed to an unsigned short, and the field order must match
            // ReadVehicleSnapshot exactly.
            w.Put((ushort)id);
            w.Put(s.Pos.X);
            w.Put(s.Pos.Y);
            w.Put(s.Pos.Z);
            // W is rebuilt from the other three, so it is always sent positive.
            var rot = s.Rot.W < 0f ? new Quat(-s.Rot.X, -s.Rot.Y, -s.Rot.Z, -s.Rot.W) : s.Rot;
            // The rotation is sent as three shorts; the reader rebuilds W as the square root of 1
            // − x² − y² − z², which is why a negative W is flipped first (q and −q are the same
            // rotation).
            w.Put(Q(rot.X));
            w.Put(Q(rot.Y));
            w.Put(Q(rot.Z));
            // Velocities are scaled by 100 and angular velocities by 1000 into shorts; for
            // example, 12.345 is sent as 1235 and read as 12.35, and the range is ±327.67.
            w.Put(V(s.Vel.X, 100f));
            w.Put(V(s.Vel.Y, 100f));
            w.Put(V(s.Vel.Z, 100f));
            w.Put(V(s.AngVel.X, 1000f));
            w.Put(V(s.AngVel.Y, 1000f));
            w.Put(V(s.AngVel.Z, 1000f));
            // Steer is scaled by 180 and limited to ±127, and rotor by 255 into a byte; hp is
            // rounded up and capped at 65535.
            w.Put((sbyte)Math.Clamp(MathF.Round(s.Steer * 180f), -127f, 127f));
            w.Put((byte)Math.Clamp(MathF.Round(s.Rotor * 255f), 0f, 255f));
            w.Put((ushort)Math.Clamp(MathF.Ceiling(hp), 0f, 65535f));
            w.Put(flags);
            w.Put((byte)seats.Length);
            for (var i = 0; i < seats.Length; i++) w.Put((ushort)seats[i]);
        }

        /// <summary>
        /// Maps −1 to 1 onto ±32767, with rounding.
        /// </summary>
        static short Q(float v) => (short)Math.Clamp(MathF.Round(v * 32767f), -32767f, 32767f);

        /// <summary>
        /// Scales by k and rounds, clamping at ±32767 so large values saturate instead of wrapping.
        /// </summary>
        static short V(float v, float k) => (short)Math.Clamp(MathF.Round(v * k), -32767f, 32767f);

        void ReadVehicleSnapshot(NetDataReader r)
        {
            if (State != ClientState.InWorld) return;
            var ack = r.GetUInt();
            var mine = r.GetInt();
            var hasMine = mine != 0;
            // When the header names our vehicle, its full state comes first; an id of 0 means it
            // is absent.
            var server = hasMine ? VehicleState.Read(r) : default;
            var n = r.GetByte();
            for (var i = 0; i < n; i++)
            {
                var id = r.GetUShort();
                var s = new VehicleState { Pos = new Vec3(r.GetFloat(), r.GetFloat(), r.GetFloat()) };
                var qx = r.GetShort() / 32767f;
                var qy = r.GetShort() / 32767f;
                var qz = r.GetShort() / 32767f;
                // Dividing by 32767 undoes Q; the square root rebuilds a non-negative W, and the
                // result is normalized to remove rounding error.
                s.Rot = new Quat(qx, qy, qz, MathF.Sqrt(MathF.Max(0f, 1f - qx * qx - qy * qy - qz * qz))).Normalized;
                s.Vel = new Vec3(r.GetShort() / 100f, r.GetShort() / 100f, r.GetShort() / 100f);
                s.AngVel = new Vec3(r.GetShort() / 1000f, r.GetShort() / 1000f, r.GetShort() / 1000f);
                s.Steer = r.GetSByte() / 180f;
                s.Rotor = r.GetByte() / 255f;
                float hp = r.GetUShort();
                var flags = r.GetByte();
                var seats = r.GetByte();
                // Seat ids of unknown vehicles are still read, so the next entry in the same
                // message starts at the right byte.
                if (!Vehicles.TryGetValue(id, out var v))
                {
                    for (var k = 0; k < seats; k++) r.GetUShort();
                    continue;
                }
                for (var k = 0; k < seats; k++)
                {
                    var occupant = r.GetUShort();
                    // Only as many occupants as the vehicle has seats are stored.
                    if (k < v.Seats.Length) v.Seats[k] = occupant;
                }
                v.Hp = hp;
                v.LastSeen = _time;
                // At most 10 samples are kept; UpdateVehicles trims them further as render time
                // moves on.
                if (v.Samples.Count >= 10) v.Samples.RemoveAt(0);
                v.Samples.Add(new ClientVehicle.Sample { Time = _time, S = s, Flags = flags });
            }
            // Our car is reconciled only while we drive it, while alive, and only for an ack no
            // older than both the foot and the car acks, so a late snapshot cannot roll the
            // prediction back.
            if (hasMine && Driving && mine == MyVehicleId && ack >= _lastAck && ack >= _vehAck && !Dead)
                ReconcileVehicle(ack, in server);
        }

        /// <summary>Replays the unacknowledged inputs on the server's state of our own
        ///    vehicle; small differences are smoothed out in rendering, large ones warp.</summary>
        void ReconcileVehicle(uint ack, in VehicleState server)
        {
            // Acknowledged inputs and recoil that can no longer be replayed are dropped first;
            // then every remaining input is replayed with its logged recoil on the server's state.
            var me = MyVehicle;
            if (me == null) return;
            _vehAck = ack;
            DropAcked(ack);
            for (var i = _impactLog.Count - 1; i >= 0; i--)
                if (_impactLog[i].Seq + 3 <= ack) _impactLog.RemoveAt(i);
            var simulated = server;
            for (var i = 0; i < _pending.Count; i++)
            {
                ApplyLoggedImpacts(ref simulated, _pending[i].Seq);
                VehicleSim.Step(ref simulated, me.Kind, VehicleInput.From(_pending[i]), true, 0.05f, World, me.Id);
            }
            var err = _veh.Pos - simulated.Pos;
            LastVehicleError = err.Length;
            // A match within 1e-4 m and in W just adopts the replay and leaves the offsets alone.
            if (err.LengthSq < 1e-8f && MathF.Abs(_veh.Rot.W - simulated.Rot.W) < 1e-6f)
            {
                _veh = simulated;
                return;
            }
            // A warp clears the offsets and sets _prevVeh to the replayed state, so the next
            // frames blend from there.
            if (err.LengthSq > VehicleSnapDistance * VehicleSnapDistance) // far beyond any tick's worth: warp, as the player does
            {
                VehicleCorrections++;
                _vehErr = Vec3.Zero;
                _vehErrRot = Quat.Identity;
                _prevVeh = simulated;
            }
            else
            {
                // A smaller error goes into the offset so the drawn car stays put; for example,
                // predicted x 10.3 against a replay of 10.0 adds 0.3, which then decays by about
                // 12% per frame at 60 Hz.
                _vehErr += err;
                // The rotation offset, applied to the new state, gives back the old drawn
                // orientation and then eases toward identity.
                _vehErrRot = (_vehErrRot * _veh.Rot * simulated.Rot.Conjugate).Normalized;
                _prevVeh.Pos -= err;
            }
            _veh = simulated;
        }

        void ReadSeat(NetDataReader r)
        {
            var id = r.GetInt();
            var seat = r.GetSByte();
            var ack = r.GetUInt();
            var motor = new Vec3(r.GetFloat(), r.GetFloat(), r.GetFloat());
            // The car's full state follows only when we were put in a vehicle's driver seat.
            var state = id != 0 && seat == 0 ? VehicleState.Read(r) : default;
            // Input history, recoil and hit cooldowns belong to the mode we are leaving, so they
            // are dropped, and both acks restart from the server's value.
            _pending.Clear();
            _impactLog.Clear();
            _hitReady.Clear();
            _animalHitReady.Clear();
            _lastAck = ack;
            _vehAck = ack;
            _smoothX = _smoothY = _smoothZ = 0f;
            // A vehicle id we do not know is treated as on foot.
            MyVehicleId = id != 0 && Vehicles.ContainsKey(id) ? id : 0;
            MySeat = MyVehicleId != 0 ? seat : -1;
            // A new driver takes the server's car state as both current and previous, so there is
            // nothing to blend or correct, and the steering inputs start at rest.
            if (Driving)
            {
                _prevVeh = _veh = state;
                _vehErr = Vec3.Zero;
                _vehErrRot = Quat.Identity;
                SetVehicleInput(0, 0, 0, 0, false, false);
            }
            // The motor, previous motor and drawn position all jump to the server's point, so the
            // move in or out of a seat is not smoothed.
            _motor = new MotorState { X = motor.X, Y = motor.Y, Z = motor.Z, Grounded = true };
            _prevMotor = _motor;
            RenderX = motor.X;
            RenderY = motor.Y;
            RenderZ = motor.Z;
        }

        /// <summary>Drawn states for every vehicle: our own prediction plus render
        ///    smoothing while seated, interpolation between snapshots for the rest.</summary>
        void UpdateVehicles(float dt, float alpha)
        {
            // Runs once per frame after the foot update; alpha is the same fraction into the next
            // tick that the player blend uses.
            var renderTime = _time - InterpolationDelay;
            _gone.Clear();
            foreach (var v in Vehicles.Values)
            {
                // Our own car is drawn from prediction: a blend of the last two ticks plus the
                // correction offsets, which decay by exp(-8·dt).
                if (v.Id == MyVehicleId && Driving)
                {
                    var decay = MathF.Exp(-dt * 8f);
                    _vehErr *= decay;
                    _vehErrRot = Nlerp(Quat.Identity, _vehErrRot, decay);
                    var drawn = Lerp(_prevVeh, _veh, alpha);
                    drawn.Pos += _vehErr;
                    drawn.Rot = (_vehErrRot * drawn.Rot).Normalized;
                    v.State = drawn;
                    v.Visible = true;
                    v.LastSeen = _time;
                    // The stream is not read while driving, and would leak until remount.
                    if (v.Samples.Count > 0) v.Samples.RemoveRange(0, Math.Max(0, v.Samples.Count - 1));
                }
                else
                {
                    var s = v.Samples;
                    // Other vehicles stay visible for 1.5 s after their last sample; with no
                    // samples they keep their last state.
                    v.Visible = _time - v.LastSeen < 1.5 && s.Count > 0;
                    if (s.Count == 0) continue;
                    while (s.Count > 2 && s[1].Time <= renderTime) s.RemoveAt(0);
                    // Only samples up to the first one at or after render time are kept; for
                    // example, with samples at 9.9, 10.0 and 10.1 and a render time of 10.02, the
                    // first is dropped and k is 0.2.
                    if (s.Count == 1 || renderTime <= s[0].Time)
                    {
                        v.State = s[0].S;
                        v.Flags = s[0].Flags;
                    }
                    else
                    {
                        var older = s[0];
                        var newer = s[1];
                        var k = (float)Math.Clamp((renderTime - older.Time)
                                                  / Math.Max(newer.Time - older.Time, 0.001), 0, 1);
                        v.State = Lerp(older.S, newer.S, k);
                        // Flags cannot be blended, so they switch from the older to the newer
                        // sample halfway through the span.
                        v.Flags = k < 0.5f ? older.Flags : newer.Flags;
                    }
                }
                // Shoves ride on top of whatever the stream gave.
                if (_shoved.Count > 0 && v.Id != MyVehicleId && _shoved.TryGetValue(v.Id, out var sh))
                {
                    // Predicted shoves are added on top of what the stream shows for every vehicle
                    // except our own.
                    ShovedOffset(sh, out var shifted, out var spun, out var velShifted, out var spin);
                    var state = v.State;
                    state.Pos += shifted;
                    state.Vel += velShifted;
                    state.AngVel.Y += spin;
                    state.Rot = (Quat.AxisAngle(Vec3.Up, spun) * state.Rot).Normalized;
                    v.State = state;
                }
                if (v.Solid != null)
                    MoveSolid(World, v.Solid, v.Kind, in v.State);
            }

            // A vehicle's shove record is dropped about 5.95 s after its last shove, or as soon as
            // the vehicle is gone.
            if (_shoved.Count > 0)
            {
                _shovedGone.Clear();
                foreach (var kv in _shoved)
                    if (_time - kv.Value.Last > 5.9500002f || !Vehicles.ContainsKey(kv.Key))
                        _shovedGone.Add(kv.Key);
                foreach (var g in _shovedGone) _shoved.Remove(g);
            }

            // The seat is placed after all vehicles have moved, so it follows the car as drawn
            // this frame.
            if (MyVehicleId != 0)
            {
                var v = MyVehicle;
                // Our vehicle has vanished from the table, so we are treated as on foot.
                if (v == null) { MyVehicleId = 0; MySeat = -1; return; }
                // Our seat rides the drawn vehicle.
                var m = VehicleDefs.SeatPos(v.State, v.Kind, MySeat);
                RenderX = m.X;
                // Same 0.5 m drop as SeatFeet.
                RenderY = m.Y - 0.5f;
                RenderZ = m.Z;
                // A passenger's motor simply follows the drawn seat, since passengers predict no
                // movement.
                if (!Driving)
                    _motor = new MotorState { X = RenderX, Y = RenderY, Z = RenderZ, Grounded = true };
            }
        }

        /// <summary>
        /// Every field is blended linearly except rotation, which uses Nlerp; flags are not part of
        /// the state.
        /// </summary>
        public static VehicleState Lerp(in VehicleState a, in VehicleState b, float k)
        {
            return new VehicleState
            {
                Pos = a.Pos + (b.Pos - a.Pos) * k,
                Vel = a.Vel + (b.Vel - a.Vel) * k,
                AngVel = a.AngVel + (b.AngVel - a.AngVel) * k,
                Rot = Nlerp(a.Rot, b.Rot, k),
                Steer = a.Steer + (b.Steer - a.Steer) * k,
                Rotor = a.Rotor + (b.Rotor - a.Rotor) * k
            };
        }

        public static Quat Nlerp(Quat a, Quat b, float k)
        {
            // q and −q are the same rotation; flipping b into a's half makes the blend take the
            // shorter way round, for example blending identity with (0, 0, 0, −1) gives identity
            // instead of passing through zero.
            if (a.X * b.X + a.Y * b.Y + a.Z * b.Z + a.W * b.W < 0) b = new Quat(-b.X, -b.Y, -b.Z, -b.W);
            return new Quat(a.X + (b.X - a.X) * k, a.Y + (b.Y - a.Y) * k, a.Z + (b.Z - a.Z) * k, a.W + (b.W - a.W) * k)
                .Normalized;
        }

        /// <summary>
        /// Static, so it is shared by every client in the process; it switches off predicted shoves
        /// and predicted animal hits.
        /// </summary>
        public static bool PredictShoves = true;

        /// <summary>A tool cupboard as the server sent it: whether we are authorized,
        ///    how long it stays protected, upkeep per resource and who is authorized.</summary>
        public sealed class CupboardInfo
        {
            /// <summary>
            /// Stamp is the receipt time, so CupboardProtectedNow can count the protection down
            /// locally.
            /// </summary>
            public int Id;
            public bool Authorized;
            public double ProtectedSeconds;
            public int Pieces;
            /// <summary>
            /// One daily upkeep amount per upkeep resource, in the order of Upkeep.Resources.
            /// </summary>
            public readonly int[] Daily = new int[Upkeep.Resources.Length];
            public readonly List<KeyValuePair<int, string>> Authed = new();
            internal double Stamp;
        }

        public void SendCupboardOp(int cupboard, CupboardOp op)
        {
            var w = Begin(C2S.CupboardOp);
            w.Put(cupboard);
            w.Put((byte)op);
            SendReliable();
        }

        void ReadCupboard(NetDataReader r)
        {
            var info = new CupboardInfo { Id = r.GetInt(), Authorized = r.GetBool() };
            // Sent as whole seconds; a negative value reads as -1 in CupboardProtectedNow.
            info.ProtectedSeconds = r.GetInt();
            info.Pieces = r.GetUShort();
            for (var i = 0; i < info.Daily.Length; i++) info.Daily[i] = r.GetInt();
            var n = r.GetByte();
            for (var i = 0; i < n; i++)
            {
                var id = r.GetInt();
                info.Authed.Add(new KeyValuePair<int, string>(id, r.GetString()));
            }
            info.Stamp = _time;
            // Each message replaces the shown cupboard as a whole.
            Cupboard = info;
        }

        public CupboardInfo Cupboard { get; private set; }

        /// <summary>The building privilege zone around us and how long its protection
        ///    lasts, counted down on our own clock.</summary>
        public byte PrivilegeZone { get; private set; } // PrivilegeZones bits
        /// <summary>
        /// -1 until the first Privilege message; it then holds the server's whole seconds, counted
        /// down from _zoneStamp.
        /// </summary>
        double _zoneProtected = -1;
        double _zoneStamp;
        /// <summary>
        /// For example, 600 received at _time 50 reads as 570 at _time 80, never below 0, and -1
        /// while unknown.
        /// </summary>
        public double ZoneProtectedSeconds =>
            _zoneProtected < 0 ? -1 : Math.Max(0, _zoneProtected - (_time - _zoneStamp));
        public bool DecayNear { get; private set; }
        public int CupboardPlacedCount { get; private set; }
        public int BuildBlockedCount { get; private set; }

        /// <summary>
        /// Same countdown for a cupboard's own protection, from its receipt stamp.
        /// </summary>
        public double CupboardProtectedNow(CupboardInfo c) =>
            c.ProtectedSeconds < 0 ? -1 : Math.Max(0, c.ProtectedSeconds - (_time - c.Stamp));

        void ReadPrivilege(NetDataReader r)
        {
            PrivilegeZone = r.GetByte();
            _zoneProtected = r.GetInt();
            _zoneStamp = _time;
            var flags = r.GetByte();
            DecayNear = (flags & 1) != 0;
            // Bit 1 means decay is near; bits 2 and 4 raise counters instead of flags, so a
            // listener can tell that a new placement or blocked build happened by comparing
            // counts.
            if ((flags & 2) != 0) CupboardPlacedCount++;
            if ((flags & 4) != 0) BuildBlockedCount++;
        }

        /// <summary>
        /// One mark per owner id, replaced in full on each MapMarks message; MapMarksVersion goes
        /// up every time.
        /// </summary>
        public readonly Dictionary<int, MapMark> MapMarks = new();
        /// <summary>Bumped whenever the map marks are replaced.</summary>
        public int MapMarksVersion { get; private set; }
        public bool HasDeathPoint { get; private set; }
        public float DeathX { get; private set; }
        public float DeathZ { get; private set; }

        /// <summary>Our own map mark, if we have one.</summary>
        public bool TryOwnMark(out MapMark m) => MapMarks.TryGetValue(MyId, out m);

        public void SendMapMark(float x, float z)
        {
            if (State != ClientState.InWorld) return;
            var w = Begin(C2S.MapMark);
            // A 0 byte sets a mark at x, z, and a 1 byte (SendClearMapMark) clears it.
            w.Put((byte)0);
            w.Put(x);
            w.Put(z);
            SendReliable();
        }

        public void SendClearMapMark()
        {
            if (State != ClientState.InWorld) return;
            Begin(C2S.MapMark).Put((byte)1);
            SendReliable();
        }

        void ReadMapMarks(NetDataReader r)
        {
            MapMarks.Clear();
            var n = r.GetByte();
            for (var i = 0; i < n; i++)
            {
                var m = new MapMark { Owner = r.GetInt(), X = r.GetFloat(), Z = r.GetFloat() };
                MapMarks[m.Owner] = m;
            }
            MapMarksVersion++;
        }

        void RememberDeath()
        {
            // Respawn fires right behind Died; the pin keeps the death itself.
            HasDeathPoint = true;
            // Uses the last predicted position; only x and z are kept, for the map.
            DeathX = _motor.X;
            DeathZ = _motor.Z;
        }

        /// <summary>Sleeping bags we own, from the current structure table.</summary>
        public void OwnBags(List<Structure> into)
        {
            // The list is always cleared first, and stays empty until a world exists.
            into.Clear();
            if (Structures == null) return;
            foreach (var s in Structures.All.Values)
                if (s.Kind == StructureKind.Bag && s.Owner == MyId) into.Add(s);
        }

        /// <summary>A door's lock flags and how long a hold on it has left.</summary>
        public event Action<int, byte, float> DoorLock;
        /// <summary>
        /// Kept by ReadDoorLock: bit 1 of a door's flags adds the door to the set and a clear bit
        /// removes it.
        /// </summary>
        public readonly HashSet<int> DoorAuth = new();

        /// <summary>Whether our own movement may pass a door: ours, unlocked, or one we
        ///    are authorized on.</summary>
        public bool MayPassDoor(Structure s) =>
            s.Owner == MyId || (s.Lock & 1) == 0 || DoorAuth.Contains(s.Id);

        /// <summary>
        /// The code goes out as a short, with -1 by default.
        /// </summary>
        public void SendDoorHold(int door, DoorHoldPhase phase, int code = -1)
        {
            var w = Begin(C2S.DoorHold);
            w.Put(door);
            w.Put((byte)phase);
            w.Put((short)code);
            SendReliable();
        }

        public void SendDoorCode(int door, int code)
        {
            var w = Begin(C2S.DoorCode);
            w.Put(door);
            w.Put((short)code);
            SendReliable();
        }

        void ReadDoorLock(NetDataReader r)
        {
            var door = r.GetInt();
            var flags = r.GetByte();
            var holdLeft = r.GetFloat();
            // Bit 1 of the flags decides whether MayPassDoor lets us through this door even while
            // it is locked.
            if ((flags & 1) != 0) DoorAuth.Add(door); else DoorAuth.Remove(door);
            DoorLock?.Invoke(door, flags, holdLeft);
        }

        /// <summary>
        /// The field order must match WriteStructure; the edit time arrives as seconds left and is
        /// turned into an absolute time on our clock.
        /// </summary>
        Structure ReadStructure(NetDataReader r)
        {
            var s = new Structure
            {
                Id = r.GetInt(),
                Kind = (StructureKind)r.GetByte(),
                Cx = r.GetInt(),
                Cz = r.GetInt(),
                Edge = r.GetByte(),
                Level = r.GetByte(),
                Grade = (BuildGrade)r.GetByte(),
                X = r.GetFloat(),
                Y = r.GetFloat(),
                Z = r.GetFloat(),
                Hp = r.GetFloat(),
                Owner = r.GetInt(),
                Open = r.GetBool(),
                EditUntil = _time + r.GetFloat(),
                Lock = r.GetByte(),
                Variant = r.GetByte()
            };
            return s;
        }

        /// <summary>
        /// Writes the full record that ReadStructure reads, field for field.
        /// </summary>
        public static void WriteStructure(NetDataWriter w, Structure s, float editLeft)
        {
            w.Put(s.Id);
            w.Put((byte)s.Kind);
            w.Put(s.Cx);
            w.Put(s.Cz);
            w.Put(s.Edge);
            w.Put(s.Level);
            w.Put((byte)s.Grade);
            w.Put(s.X);
            w.Put(s.Y);
            w.Put(s.Z);
            w.Put(s.Hp);
            w.Put(s.Owner);
            w.Put(s.Open);
            w.Put(editLeft);
            w.Put(s.Lock);
            w.Put(s.Variant);
        }

        /// <summary>
        /// Writes the short record the StructureUpdate case in OnReceive reads, in the same order.
        /// </summary>
        public static void WriteStructureUpdate(NetDataWriter w, Structure s, float editLeft)
        {
            w.Put(s.Id);
            w.Put(s.Hp);
            w.Put(s.Open);
            w.Put((byte)s.Grade);
            w.Put(s.Edge);
            w.Put(editLeft);
            w.Put(s.Lock);
            w.Put((byte)s.Kind);
        }

        /// <summary>Whether a node is standing.</summary>
        public bool IsNodeAlive(int id) => !_deadNodes.Contains(id);

        /// <summary>Where a node's weak spot is, now, and the angle it is at: false
        ///    (and all 0) for a node without one, or one that is down.</summary>
        public bool WeakSpotOf(int id, out float x, out float y, out float z, out float angle)
        {
            // All outputs are 0 whenever it returns false.
            x = y = z = angle = 0f;
            if (!Nodes.TryGetValue(id, out var n) || !WeakSpot.Has(n.Kind) || _deadNodes.Contains(id)) return false;
            // A node whose kind has weak spots still gives false until a NodeSpot message has
            // placed one.
            if (!NodeSpots.TryGetValue(id, out var spot)) return false;
            angle = spot.Angle; var h = spot.Height;
            WeakSpot.Position(in n, angle, h, out x, out y, out z);
            return true;
        }

        /// <summary>
        /// Ignored for nodes we have no solid for, and when the node is already in the asked state.
        /// </summary>
        void SetNode(int id, bool alive, bool notify)
        {
            if (!_nodeSolids.TryGetValue(id, out var solid)) return;
            if (alive == !_deadNodes.Contains(id)) return;
            if (alive)
            {
                _deadNodes.Remove(id);
                // Born again at zero: the layer resets for a node that grows back.
                if (Nodes.TryGetValue(id, out var spawn) && spawn.Layer != 0)
                {
                    // A node coming back starts again at layer 0, so its solid is rebuilt from the
                    // reset spawn before it goes into the world.
                    spawn.Layer = 0;
                    Nodes[id] = spawn;
                    _nodeSolids[id] = solid = Build.MakeNodeSolid(spawn);
                }
                World.Add(solid);
            }
            else
            {
                _deadNodes.Add(id);
                World.Remove(solid);
            }
            // The weak spot is dropped whichever way the node changes; NodeSpotChanged fires only
            // when there was one.
            if (NodeSpots.Remove(id) && notify) NodeSpotChanged?.Invoke(id);
            if (notify) NodeChanged?.Invoke(id, alive);
        }

        /// <summary>Rebuilds one node's solid at a new layer and swaps it in the
        ///    world, keeping a broken one out of the world.</summary>
        void SetNodeLayer(int id, byte layer, bool notify)
        {
            // Nothing happens when the layer is unchanged or the node is unknown.
            if (!Nodes.TryGetValue(id, out var spawn) || spawn.Layer == layer) return;
            if (!_nodeSolids.TryGetValue(id, out var old)) return;
            spawn.Layer = layer;
            Nodes[id] = spawn;
            var inWorld = !_deadNodes.Contains(id);
            var solid = Build.MakeNodeSolid(spawn);
            // A node that is down gets its new solid stored but not placed, so the new layer
            // applies when it comes back.
            if (inWorld) { World.Remove(old); World.Add(solid); }
            _nodeSolids[id] = solid;
            if (notify) NodeLayerChanged?.Invoke(id, layer);
        }

        // Reconciliation: server states carry the input sequence they are based on,
        // so replaying the unacknowledged inputs on top of the authoritative state
        // reproduces the present exactly.
        const float SnapDistance = 3f;
        /// <summary>
        /// Up to 80 unacknowledged inputs, 4 s at 20 ticks a second, are kept; past that, the
        /// oldest is dropped.
        /// </summary>
        const int MaxPending = 80;

        readonly List<InputCmd> _pending = new List<InputCmd>(MaxPending);
        /// <summary>
        /// Sequence numbers start after the server's value in the Welcome message and only go up;
        /// _lastAck is the newest sequence the server has acknowledged.
        /// </summary>
        uint _nextSeq = 1;
        uint _lastAck;

        /// <summary>Asked for a remote target in the aim cone (guard or player, by id);
        ///    a negative answer leaves it out.</summary>
        public Func<bool, int, float> DrawnGait;

        /// <summary>Half-angle of the aim cone, in degrees.</summary>
        public const float GaitAimCone = 15f;
        /// <summary>
        /// At most this many aim targets are written into each action.
        /// </summary>
        public const int MaxGaits = 4;

        /// <summary>
        /// The cone check measures from the eye at the predicted motor toward a point 1 m above
        /// each target's feet; targets nearer than 0.3 m or farther than 400 m are skipped.
        /// </summary>
        void PutGaits(NetDataWriter w)
        {
            _gaits.Clear();
            if (DrawnGait != null)
            {
                Aim.Direction(_yaw, _pitch, out var dx, out var dy, out var dz);
                var ox = _motor.X;
                var oy = _motor.Y + PlayerMotor.EyeHeight(in _motor);
                var oz = _motor.Z;
                // cos 15° ≈ 0.966; a target is in the cone when the cosine between the aim and the
                // direction to it is at least that.
                var cone = MathF.Cos(GaitAimCone * MathF.PI / 180f);
                void Try(bool guard, int id, float x, float y, float z)
                {
                    var ex = x - ox; var ey = y + 1f - oy; var ez = z - oz;
                    var d = MathF.Sqrt(ex * ex + ey * ey + ez * ez);
                    if (d < 0.3f || d > 400f) return;
                    var along = (ex * dx + ey * dy + ez * dz) / d;
                    if (along < cone) return;
                    var v = DrawnGait(guard, id);
                    if (v < 0f) return;
                    // The sort key 1 − cosine is smallest for the target nearest the crosshair.
                    _gaits.Add((1f - along, guard, id, v));
                }
                foreach (var p in Players.Values)
                    if (p.Id != MyId && p.Visible && !p.Dead) Try(false, p.Id, p.X, p.Y, p.Z);
                foreach (var g in Guards.Values)
                    if (g.Body.Visible) Try(true, g.Id, g.Body.X, g.Body.Y, g.Body.Z);
                _gaits.Sort((a, b) => a.Item1.CompareTo(b.Item1));
            }
            // The count byte is written even when no callback is set, and is then 0.
            var n = Math.Min(MaxGaits, _gaits.Count);
            w.Put((byte)n);
            for (var i = 0; i < n; i++)
            {
                w.Put((byte)(_gaits[i].Item2 ? 1 : 0));
                w.Put((ushort)_gaits[i].Item3);
                // The callback's value is sent as value·256 clamped to a byte; for example, 0.5
                // gives 128 and 1.0 gives 255.
                w.Put((byte)Math.Clamp((int)(_gaits[i].Item4 * 256f), 0, 255));
            }
        }
        /// <summary>
        /// Reused between actions to avoid a new list each time.
        /// </summary>
        readonly List<(float, bool, int, float)> _gaits = new List<(float, bool, int, float)>();

        // Accumulates frame time; steps run at exactly 20 Hz up to a safety cap.
        float _acc;
        /// <summary>
        /// A ring of the last 16 pairs of local receive time and server stamp from animal messages,
        /// read by AnimalViewTime.
        /// </summary>
        readonly double[] _animalAt = new double[16];
        readonly double[] _animalServer = new double[16];
        int _animalClockN;
        int _animalClockNext;
        /// <summary>
        /// Starts at negative infinity so the first player snapshot always resyncs SnapshotTime.
        /// </summary>
        double _snapClock = double.NegativeInfinity;

        /// <summary>Bytes received per message type.</summary>
        public readonly long[] BytesInByType = new long[256];

        /// <summary>Pairs of local receive time and server send time, the last 16.</summary>
        sealed class ViewClock
        {
            /// <summary>
            /// A ring of 16; _next is the slot to write next and _n how many slots hold data.
            /// </summary>
            readonly double[] _at = new double[16], _server = new double[16];
            int _n, _next;

            public void Add(double stamp, double server)
            {
                _at[_next] = stamp;
                _server[_next] = server;
                _next = (_next + 1) % 16;
                if (_n < 16) _n++;
            }

            /// <summary>
            /// Only the count is reset; old slots are ignored until they are written over.
            /// </summary>
            public void Clear() => _n = 0;

            /// <summary>The server time under local time `t`: interpolated between the
            ///    pairs around it, carried on at real speed past either end.</summary>
            public double At(double t)
            {
                // Returns 0 before any pair exists.
                if (_n == 0) return 0;
                var last = (_next - 1 + 16) % 16;
                double bt = double.NegativeInfinity, bs = 0, at = double.PositiveInfinity, asv = 0;
                for (var k = 0; k < _n; k++)
                {
                    var i = (_next - 1 - k + 32) % 16;
                    var r = _at[i];
                    if (r <= t && r > bt) { bt = r; bs = _server[i]; }
                    if (r > t && r < at) { at = r; asv = _server[i]; }
                }
                // With no pair at or before t, it counts back from the newest pair at real speed;
                // with none after t, it runs forward from the newest pair before t; between two
                // pairs, it blends linearly. For example, pairs (10.0, 500.0) and (10.1, 500.1)
                // give 500.05 at t = 10.05.
                if (double.IsNegativeInfinity(bt)) return _server[last] - (_at[last] - t);
                if (double.IsPositiveInfinity(at)) return bs + (t - bt);
                return bs + (asv - bs) * (t - bt) / Math.Max(1e-6, at - bt);
            }
        }

        /// <summary>
        /// Players are paired with the smoothed snapshot time and guards with the raw receive time.
        /// </summary>
        readonly ViewClock _playerClock = new ViewClock();
        readonly ViewClock _guardClock = new ViewClock();

        /// <summary>The server times of what we are drawing now, sent with actions so
        ///    the server judges hits against the same view.</summary>
        public double PlayerViewTime() => _playerClock.At(_time - InterpolationDelay);
        public double GuardViewTime() => _guardClock.At(_time - InterpolationDelay);

        /// <summary>
        /// The same rule as ViewClock.At, applied to the animal ring.
        /// </summary>
        public double AnimalViewTime()
        {
            if (_animalClockN == 0) return 0;
            var t = _time - InterpolationDelay;
            var newest = (_animalClockNext - 1 + 16) % 16;
            double below = double.NegativeInfinity, belowServer = 0;
            double above = double.PositiveInfinity, aboveServer = 0;
            for (var k = 0; k < _animalClockN; k++)
            {
                var i = (_animalClockNext - 1 - k + 32) % 16;
                var r = _animalAt[i];
                if (r <= t && r > below) { below = r; belowServer = _animalServer[i]; }
                if (r > t && r < above) { above = r; aboveServer = _animalServer[i]; }
            }
            if (double.IsNegativeInfinity(below))
                return _animalServer[newest] - (_animalAt[newest] - t);
            if (double.IsPositiveInfinity(above))
                return belowServer + (t - below);
            return belowServer + (aboveServer - belowServer) * (t - below) / Math.Max(1e-6, above - below);
        }

        public static void WriteAnimal(NetDataWriter w, int id, AnimalKind kind, float x, float y, float z,
            float yaw, AnimalState state, byte flags, float health)
        {
            w.Put((ushort)id);
            w.Put((byte)kind);
            NetQuant.PutPos(w, x, y, z);
            // The yaw is wrapped into 0 to 360 before it is packed; for example, −90 becomes 270
            // and is sent as 49151.
            var wrapped = yaw % 360f;
            if (wrapped < 0f) wrapped += 360f;
            w.Put((ushort)(wrapped / 360f * 65535f));
            w.Put((byte)state);
            w.Put(flags);
            // Health is scaled to a byte with rounding and clamped to 0 to 255.
            w.Put((byte)Math.Clamp((int)(health * 255f + 0.5f), 0, 255));
        }

        /// <summary>
        /// Outside the world the whole message is ignored, stamp included.
        /// </summary>
        void ReadAnimals(NetDataReader r)
        {
            if (State != ClientState.InWorld) return;
            var stamp = r.GetDouble();
            // The stamp is added to the animal clock before the entries are read.
            _animalAt[_animalClockNext] = _time;
            _animalServer[_animalClockNext] = stamp;
            _animalClockNext = (_animalClockNext + 1) % 16;
            if (_animalClockN < 16) _animalClockN++;
            var n = r.GetByte();
            for (var i = 0; i < n; i++)
            {
                var id = r.GetUShort();
                var kind = (AnimalKind)r.GetByte();
                NetQuant.GetPos(r, out var x, out var y, out var z);
                var yaw = r.GetUShort() / 65535f * 360f;
                var state = (AnimalState)r.GetByte();
                var flags = r.GetByte();
                var health = r.GetByte() / 255f;
                // An entry with an unknown kind is read in full and then skipped.
                if (!GaldaLix.Shared.Animals.IsValid(kind)) continue;
                // A new id, or an id whose kind has changed, gets a fresh RemoteAnimal; the old
                // one's solids are removed first.
                if (!Animals.TryGetValue(id, out var a) || a.Kind != kind)
                {
                    if (a != null) DropAnimalSolids(a);
                    Animals[id] = a = new RemoteAnimal { Id = id, Kind = kind };
                }
                a.LastSeen = _time;
                a.Health = health;
                if (a.Samples.Count >= 10) a.Samples.RemoveAt(0);
                a.Samples.Add(new RemoteAnimal.Sample { Time = _time, X = x, Y = y, Z = z,
                    Yaw = yaw, State = state, Flags = flags });
            }
        }

        /// <summary>Same interpolation as players, one animal each; vanished ids drop.</summary>
        void UpdateAnimals()
        {
            var renderTime = _time - InterpolationDelay;
            _goneAnimals.Clear();
            foreach (var a in Animals.Values)
            {
                // An animal with no sample for 1 s is hidden and loses its solids and samples;
                // after 10 s it is removed from the table.
                a.Visible = _time - a.LastSeen < 1.0 && a.Samples.Count > 0;
                if (!a.Visible)
                {
                    DropAnimalSolids(a);
                    a.Samples.Clear();
                    if (_time - a.LastSeen > 10.0) _goneAnimals.Add(a.Id);
                    continue;
                }
                var s = a.Samples;
                while (s.Count > 2 && s[1].Time <= renderTime) s.RemoveAt(0);
                // No extrapolation here: k stays within 0 to 1, and with a single sample both ends
                // are the same sample.
                var older = s[0];
                var newer = s.Count > 1 && renderTime > s[0].Time ? s[1] : s[0];
                var span = Math.Max(newer.Time - older.Time, 0.001);
                var k = (float)Math.Clamp((renderTime - older.Time) / span, 0, 1);
                a.X = older.X + (newer.X - older.X) * k;
                a.Y = older.Y + (newer.Y - older.Y) * k;
                a.Z = older.Z + (newer.Z - older.Z) * k;
                // The yaw turns the short way; for example, from 350 to 10 the turn is ((10 − 350
                // + 540) mod 360) − 180 = 20.
                a.Yaw = older.Yaw + ((newer.Yaw - older.Yaw + 540f) % 360f - 180f) * k;
                // State and flags come from the newest sample, not from the drawn point.
                var last = s[s.Count - 1];
                a.State = last.State;
                a.Flags = last.Flags;
                // A living animal carries solids where it last stood; a dead one drops them.
                if (!a.Dead)
                {
                    // The solids are created once per animal and placed at the newest sample, not
                    // at the drawn position.
                    a.Solids ??= GaldaLix.Shared.Animals.MakeSolids(a.Kind, a.Id);
                    GaldaLix.Shared.Animals.PlaceSolids(World, a.Solids, a.SolidsIn, a.Kind, last.X, last.Y, last.Z, last.Yaw);
                    a.SolidsIn = true;
                }
                else DropAnimalSolids(a);
            }
            foreach (var id in _goneAnimals) Animals.Remove(id);
        }

        void DropAnimalSolids(RemoteAnimal a)
        {
            // Does nothing when the solids are not in the world, so calling it twice is harmless.
            if (!a.SolidsIn) return;
            GaldaLix.Shared.Animals.RemoveSolids(World, a.Solids);
            a.SolidsIn = false;
        }

        /// <summary>Visible remote animal under a ray, nearest first, with the distance.</summary>
        public RemoteAnimal RaycastAnimal(float ox, float oy, float oz, float dx, float dy, float dz,
            float max, out float dist)
        {
            // The same ray with no padding, discarding the hit part.
            return RaycastAnimal(ox, oy, oz, dx, dy, dz, max, 0f, out dist, out _);
        }

        /// <summary>Which animal the ray meets and which part of it, using the same poses
        ///    the server judges damage with. max is along the unit ray.</summary>
        public RemoteAnimal RaycastAnimal(float ox, float oy, float oz, float dx, float dy, float dz,
            float max, float pad, out float dist, out AnimalHitPart part)
        {
            // dist starts at max and shrinks with every hit, so each test only has to beat the
            // nearest so far; the part is None when nothing is hit.
            RemoteAnimal best = null;
            dist = max;
            part = AnimalHitPart.None;
            foreach (var a in Animals.Values)
            {
                if (!a.Visible) continue;
                var pose = AnimalHits.PoseOf(a.Dead, a.Knocked, a.State);
                if (!AnimalHits.RayOnGround(Field, a.Kind, a.Id, a.Male, pose,
                    a.X, a.Y, a.Z, a.Yaw,
                    ox, oy, oz, dx, dy, dz, dist, pad, out var along, out var hit)) continue;
                // A later animal that is no nearer is skipped.
                if (along > dist) continue;
                dist = along;
                best = a;
                part = hit;
            }
            return best;
        }

        /// <summary>
        /// Monuments and guards are reset on every Welcome; turrets are added from Turrets messages
        /// and removed with their structure.
        /// </summary>
        public readonly List<MonumentLayout> Monuments = new();
        public readonly Dictionary<int, RemoteGuard> Guards = new();
        readonly List<int> _goneGuards = new();
        public readonly Dictionary<int, RemoteTurret> Turrets = new();

        /// <summary>
        /// The reading order must match the server's Welcome exactly; State turns InWorld only at
        /// the end, so messages that check it are ignored until the world is complete.
        /// </summary>
        void ReadWelcome(NetDataReader r)
        {
            MyId = r.GetInt();
            var seed = r.GetInt();
            DayTime = r.GetFloat();
            _motor = new MotorState { X = r.GetFloat(), Y = r.GetFloat(), Z = r.GetFloat() };
            _prevMotor = _motor;
            // The server gives the last sequence it has seen; numbering continues after it, and
            // that value counts as already acknowledged.
            _nextSeq = r.GetUInt() + 1;
            _lastAck = _nextSeq - 1;
            RenderX = _motor.X;
            RenderY = _motor.Y;
            RenderZ = _motor.Z;
            Dead = r.GetBool();
            // A player who arrives dead gets a fixed death message.
            DeathMessage = Dead ? "Вы погибли" : "";

            // Terrain and collisions are rebuilt from the seed alone, then ruins and scenery are
            // added before any node or structure.
            Field = new HeightField(seed);
            World = new CollisionWorld(Field);
            Ruins.AddSolids(Field, World);
            Scenery.AddSolids(Field, World);
            Structures = new StructureTable(World);
            Nodes.Clear();
            _nodeSolids.Clear();
            _deadNodes.Clear();
            Players.Clear();
            _pending.Clear();
            Animals.Clear();
            // The tables of the old world are emptied so no stale id or solid carries over.
            ResetVehicles();

            var nodeCount = r.GetInt();
            for (var i = 0; i < nodeCount; i++)
            {
                var spawn = new NodeSpawn
                {
                    Id = r.GetInt(),
                    Kind = (NodeKind)r.GetByte(),
                    X = r.GetFloat(),
                    Y = r.GetFloat(),
                    Z = r.GetFloat()
                };
                var alive = r.GetBool();
                Nodes[spawn.Id] = spawn;
                var solid = Build.MakeNodeSolid(spawn);
                _nodeSolids[spawn.Id] = solid;
                // Nodes that are down keep their solid in the table but out of the world.
                if (alive) World.Add(solid);
                else _deadNodes.Add(spawn.Id);
            }

            var structureCount = r.GetInt();
            for (var i = 0; i < structureCount; i++)
                Structures.Add(ReadStructure(r));

            // Only names and bot flags come here; positions arrive with the snapshots.
            var playerCount = r.GetInt();
            for (var i = 0; i < playerCount; i++)
            {
                var id = r.GetInt();
                var p = GetPlayer(id);
                p.Name = r.GetString();
                p.Bot = r.GetBool();
            }
            // Monuments come last because they flatten the terrain and remove ruins and scenery
            // that were already placed.
            ReadMonuments(r);
            // From here on, snapshots and Update run the world.
            State = ClientState.InWorld;
            WorldReady?.Invoke();
        }

        /// <summary>Monuments shape the terrain and clear the ruins and scenery under them.</summary>
        void ReadMonuments(NetDataReader r)
        {
            // The monument block may be missing, in which case there are simply no monuments.
            Monuments.Clear();
            Guards.Clear();
            if (r.AvailableBytes < 1) return;
            var n = r.GetByte();
            for (var i = 0; i < n; i++)
            {
                var placement = MonumentLayout.Read(r);
                var layout = GaldaLix.Shared.Monuments.Build(in placement);
                GaldaLix.Shared.Monuments.Flatten(Field, layout);
                Ruins.RemoveUnder(Field, World, layout);
                Scenery.RemoveUnder(Field, World, layout);
                // Each monument's solids get the id −1 − i (−1, −2, and so on), which keeps them
                // apart from positive ids.
                foreach (var solid in layout.MakeSolids(-1 - i)) World.Add(solid);
                if (layout.Place.Kind == MonumentKind.Showcase)
                    ShowcaseLayout.AddFoliageSolids(in layout.Place, World);
                Monuments.Add(layout);
            }
        }

        /// <summary>
        /// Own state first, then one entry per visible player; the acknowledged sequence drives
        /// reconciliation at the end.
        /// </summary>
        void ReadSnapshot(NetDataReader r)
        {
            if (State != ClientState.InWorld) return;
            DayTime = r.GetFloat();
            var stamp = r.GetDouble();
            var ackSeq = r.GetUInt();
            var server = new MotorState
            {
                X = r.GetFloat(),
                Y = r.GetFloat(),
                Z = r.GetFloat(),
                VelY = r.GetFloat(),
                Grounded = r.GetBool(),
                Crouched = r.GetBool(),
                Swimming = r.GetBool(),
                BreathUsed = r.GetFloat()
            };
            var count = r.GetByte();
            // Player samples are stamped with a smoothed time on a steady 0.1 s beat, not the raw
            // receive time, which evens out network jitter.
            var renderTime = SnapshotTime();
            _playerClock.Add(renderTime, stamp);
            for (var i = 0; i < count; i++)
            {
                var p = GetPlayer(r.GetUShort());
                NetQuant.GetPos(r, out var x, out var y, out var z);
                float yaw = r.GetUShort() / 65535f * 360f;
                var pitch = r.GetSByte();
                p.Held = (ItemId)r.GetByte();
                var flags = r.GetByte();
                p.LastSeen = _time;
                if (p.Samples.Count >= 10) p.Samples.RemoveAt(0);
                // If the smoothed time has not moved past the last sample (after a resync), that
                // player's history is cleared, so sample times always rise.
                if (p.Samples.Count > 0 && p.Samples[p.Samples.Count - 1].Time >= renderTime) p.Samples.Clear();
                p.Samples.Add(new RemotePlayer.Sample
                {
                    Time = renderTime, X = x, Y = y, Z = z, Yaw = yaw, Pitch = pitch, Flags = flags
                });
            }

            // An older ack or being dead leaves the prediction alone.
            if (ackSeq < _lastAck || Dead) return;
            if (MyVehicleId == 0) Reconcile(ackSeq, server);
            // A passenger's inputs are acknowledged here; the driver's come with the
            // vehicle snapshot.
            else if (MySeat != 0) DropAcked(ackSeq);
        }

        /// <summary>Receive time of player snapshots, kept on an even 0.1 s beat and
        ///    resynced when it drifts more than a quarter second.</summary>
        double SnapshotTime()
        {
            // Within ±0.25 s of the beat, the clock moves 10% of the way toward the real time and
            // never past it; for example, the last 20.0 and now 20.13 give 20.103, while now 20.5
            // resyncs to 20.5 and clears the player clock.
            var expected = _snapClock + 0.1;
            var drift = _time - expected;
            if (double.IsInfinity(_snapClock) || drift > 0.25 || drift < -0.25)
            {
                _snapClock = _time;
                _playerClock.Clear();
            }
            else _snapClock = Math.Min(_time, expected + drift * 0.1);
            return _snapClock;
        }

        /// <summary>
        /// Drops the acknowledged inputs, replays the rest on the server state with the current fly
        /// setting, and compares the result with the present prediction.
        /// </summary>
        void Reconcile(uint ack, in MotorState server)
        {
            _lastAck = ack;
            var dropped = 0;
            while (dropped < _pending.Count && _pending[dropped].Seq <= ack) dropped++;
            if (dropped > 0) _pending.RemoveRange(0, dropped);

            var simulated = server;
            // The replay runs with the same fly flag as foot prediction, so an admin in fly mode
            // does not seem to diverge.
            simulated.Fly = AdminFly && MyVehicleId == 0;
            for (var i = 0; i < _pending.Count; i++)
                PlayerMotor.Step(ref simulated, _pending[i], 0.05f, World);

            var errX = _motor.X - simulated.X;
            var errY = _motor.Y - simulated.Y;
            var errZ = _motor.Z - simulated.Z;
            var err = errX * errX + errY * errY + errZ * errZ;
            // Matches server + replayed input only up to float error; anything above this
            // epsilon is a real divergence (teleport path, server ground fix) and must
            // surface in SnapCorrections rather than decay silently.
            if (err < 1e-6f) return;
            // Over 3 m (9 when squared) the drawn player jumps: the offset is cleared and the
            // previous state becomes the replayed one.
            if (err > SnapDistance * SnapDistance)
            {
                SnapCorrections++;
                _smoothX = _smoothY = _smoothZ = 0f;
                _prevMotor = simulated;
            }
            else
            {
                // A smaller error moves into the smoothing offset and shifts the previous state,
                // so the drawn position stays put; for example, predicted x 5.2 against a replay
                // of 5.0 adds 0.2, which then decays.
                _smoothX += errX;
                _smoothY += errY;
                _smoothZ += errZ;
                _prevMotor.X -= errX;
                _prevMotor.Y -= errY;
                _prevMotor.Z -= errZ;
            }
            _motor = simulated;
        }

        /// <summary>What a received effect's interaction tail said, set only while Fx fires.</summary>
        public InteractInfo FxInteract;

        /// <summary>Weak spots shown on nodes, by node id.</summary>
        public readonly Dictionary<int, NodeSpotInfo> NodeSpots = new();
        /// <summary>
        /// Seq, angle and height as the server sent them; WeakSpotOf turns angle and height into a
        /// world position.
        /// </summary>
        public struct NodeSpotInfo
        {
            public int Seq;
            public float Angle;
            public float Height;
        }

        /// <summary>
        /// The research time left as of the Blueprints message, and the client time it arrived.
        /// </summary>
        float _researchLeft;
        double _researchStamp;

        void OnReceive(NetPeer peer, NetPacketReader r, byte channel, DeliveryMethod method)
        {
            // The type byte is only peeked for the byte counts, then read for the switch; unknown
            // types fall through without effect.
            BytesIn += r.AvailableBytes;
            BytesInByType[r.PeekByte()] += r.AvailableBytes;
            switch ((S2C)r.GetByte())
            {
                case S2C.Welcome:
                    ReadWelcome(r);
                    break;
                case S2C.Rejected:
                    Fail(r.GetString());
                    break;
                case S2C.Snapshot:
                    ReadSnapshot(r);
                    break;
                case S2C.PlayerJoin:
                {
                    var id = r.GetInt();
                    var p = GetPlayer(id);
                    p.Name = r.GetString();
                    p.Bot = r.GetBool();
                    break;
                }
                case S2C.PlayerLeave:
                {
                    var id = r.GetInt();
                    if (Players.TryGetValue(id, out var p))
                    {
                        Players.Remove(id);
                        PlayerGone?.Invoke(p);
                    }
                    break;
                }
                case S2C.Inventory:
                    // The worn items follow only when bytes remain; otherwise Wear keeps its old
                    // value.
                    Inv = Inventory.Read(r);
                    if (r.AvailableBytes > 0) Wear = Inventory.Read(r);
                    break;
                case S2C.Stats:
                    Hp = r.GetFloat();
                    Hunger = r.GetFloat();
                    // The queued count is one byte and the recipe a signed byte, where -1 means
                    // idle.
                    CraftQueued = r.GetByte();
                    CraftRecipe = r.GetSByte();
                    CraftRemaining = r.GetFloat();
                    BagAvailable = r.GetBool();
                    _craftStamp = _time;
                    CraftQueue.Clear();
                    // The queue ids are read only when at least one byte per queued job remains,
                    // and thirst only when four more bytes remain.
                    if (r.AvailableBytes >= CraftQueued)
                        for (var i = 0; i < CraftQueued; i++) CraftQueue.Add(r.GetByte());
                    if (r.AvailableBytes >= 4) Thirst = r.GetFloat();
                    break;
                case S2C.NodeState:
                {
                    var id = r.GetInt();
                    SetNode(id, r.GetBool(), notify: true);
                    break;
                }
                case S2C.StructureAdd:
                {
                    var s = ReadStructure(r);
                    Structures.Add(s);
                    StructureAdded?.Invoke(s);
                    break;
                }
                // Removal also forgets any turret or crate with that id and closes the container
                // if it was open.
                case S2C.StructureRemove:
                {
                    var id = r.GetInt();
                    Structures.Remove(id);
                    Turrets.Remove(id);
                    ForgetCrate(id);
                    if (OpenContainerId == id)
                    {
                        OpenContainerId = 0;
                        OpenContainer = null;
                    }
                    StructureRemoved?.Invoke(id);
                    break;
                }
                case S2C.SackMove:
                {
                    var id = r.GetInt();
                    var x = r.GetFloat();
                    var y = r.GetFloat();
                    var z = r.GetFloat();
                    // The byte is passed on to SackMoved unread.
                    var end = r.GetByte();
                    if (Structures.All.TryGetValue(id, out var s))
                    {
                        Structures.MoveLoose(s, x, y, z);
                        SackMoved?.Invoke(s, end);
                    }
                    break;
                }
                case S2C.StructureUpdate:
                {
                    var id = r.GetInt();
                    var hp = r.GetFloat();
                    var open = r.GetBool();
                    var grade = (BuildGrade)r.GetByte();
                    var edge = r.GetByte();
                    var editLeft = r.GetFloat();
                    var lockFlags = r.GetByte();
                    var kind = (StructureKind)r.GetByte();
                    // All fields are read first; an update for an unknown structure is then
                    // ignored.
                    if (!Structures.All.TryGetValue(id, out var s)) break;
                    s.Hp = hp;
                    // A lock change only rebuilds gable walls, a grade change only foundations,
                    // and a kind change is accepted only between two door kinds.
                    var lockChanged = s.Kind == StructureKind.GableWall && s.Lock != lockFlags;
                    s.Lock = lockFlags;
                    s.EditUntil = _time + editLeft;
                    Structures.SetOpen(s, open);
                    var regraded = s.Grade != grade &&
                        (s.Kind == StructureKind.Foundation || s.Kind == StructureKind.TriFoundation);
                    s.Grade = grade;
                    var doorSwapped = s.Kind != kind && StructureDefs.IsDoor(s.Kind) && StructureDefs.IsDoor(kind);
                    if (doorSwapped) s.Kind = kind;
                    // Refresh runs only when shape-related data changed; hp, open state, lock and
                    // edit time are updated in place.
                    if (s.Edge != edge || regraded || doorSwapped || lockChanged)
                    {
                        s.Edge = edge;
                        Structures.Refresh(s);
                    }
                    StructureChanged?.Invoke(s);
                    break;
                }
                case S2C.Container:
                    // An id of 0 closes the container, and no inventory follows it.
                    OpenContainerId = r.GetInt();
                    OpenContainer = OpenContainerId != 0 ? Inventory.Read(r) : null;
                    break;
                case S2C.Fx:
                {
                    var kind = (FxKind)r.GetByte();
                    var x = r.GetFloat();
                    var y = r.GetFloat();
                    var z = r.GetFloat();
                    var subject = r.GetInt();
                    // A missing or unreadable tail leaves FxInteract at its default.
                    if (!Interaction.ReadTail(r, x, y, z, out FxInteract)) FxInteract = default;
                    Fx?.Invoke(kind, x, y, z, subject);
                    // FxInteract is meaningful only inside Fx handlers and is reset right after
                    // them.
                    FxInteract = default;
                    break;
                }
                case S2C.Died:
                    Dead = true;
                    DeathMessage = r.GetString();
                    Hp = 0f;
                    // The death point comes from the last predicted position, before any respawn
                    // moves it.
                    RememberDeath();
                    OpenContainerId = 0;
                    OpenContainer = null;
                    break;
                case S2C.Respawned:
                    Dead = false;
                    DeathMessage = "";
                    _motor = new MotorState { X = r.GetFloat(), Y = r.GetFloat(), Z = r.GetFloat() };
                    _prevMotor = _motor;
                    _pending.Clear();
                    // Queued inputs are dropped and the server's ack taken as is; _nextSeq keeps
                    // counting, so new inputs stay above the ack.
                    _lastAck = r.GetUInt();
                    _smoothX = _smoothY = _smoothZ = 0f;
                    break;
                case S2C.Toast:
                    Toast?.Invoke(r.GetString());
                    break;
                case S2C.Gear:
                {
                    var p = GetPlayer(r.GetUShort());
                    // Reads up to five worn item ids, stopping early if the message is shorter.
                    for (var i = 0; i < 5 && r.AvailableBytes > 0; i++)
                        p.Wear[i] = (ItemId)r.GetByte();
                    p.GearVersion++;
                    break;
                }
                case S2C.Gained:
                {
                    var item = (ItemId)r.GetByte();
                    var qty = r.GetInt();
                    Gained?.Invoke(item, qty, r.GetBool());
                    break;
                }
                case S2C.NodeSpot:
                {
                    var node = r.GetInt();
                    NodeSpots[node] = new NodeSpotInfo {
                        Seq = r.GetInt(), Angle = r.GetFloat(), Height = r.GetFloat() };
                    NodeSpotChanged?.Invoke(node);
                    break;
                }
                case S2C.NodeLayer:
                {
                    var node = r.GetInt();
                    SetNodeLayer(node, r.GetByte(), notify: true);
                    break;
                }
                case S2C.Blueprints:
                    // The blueprint table and the research running.
                    Blueprints.Read(r);
                    // A negative recipe means no research; the time left is counted down locally
                    // from now.
                    ResearchRecipe = r.GetShort();
                    _researchLeft = r.GetFloat();
                    ResearchMode = (ResearchMode)r.GetByte();
                    _researchStamp = _time;
                    BlueprintsChanged?.Invoke();
                    break;
                case S2C.Animals:
                    ReadAnimals(r);
                    break;
                case S2C.Projectile:
                    Projectile?.Invoke(ProjectileInfo.Read(r));
                    break;
                case S2C.VehicleAdd:
                    ReadVehicleAdd(r);
                    break;
                case S2C.VehicleRemove:
                    RemoveVehicle(r.GetInt());
                    break;
                case S2C.VehicleSnapshot:
                    ReadVehicleSnapshot(r);
                    break;
                case S2C.Seat:
                    ReadSeat(r);
                    break;
                case S2C.Guards:
                    ReadGuards(r);
                    break;
                case S2C.Admin:
                    ReadAdmin(r);
                    break;
                case S2C.DoorLock:
                    ReadDoorLock(r);
                    break;
                case S2C.Cupboard:
                    ReadCupboard(r);
                    break;
                case S2C.Privilege:
                    ReadPrivilege(r);
                    break;
                case S2C.Group:
                    ReadGroups(r);
                    break;
                case S2C.Chat:
                    ReadChat(r);
                    break;
                case S2C.Voice:
                    ReadVoice(r);
                    break;
                case S2C.Mates:
                    ReadMates(r);
                    break;
                case S2C.StuckAdd:
                    ReadStuckAdd(r);
                    break;
                case S2C.StuckRemove:
                    ReadStuckRemove(r);
                    break;
                case S2C.ProjectileEnd:
                    ReadProjectileEnd(r);
                    break;
                case S2C.Crash:
                    ReadCrash(r);
                    break;
                case S2C.Knockdown:
                    ReadKnockdown(r);
                    break;
                case S2C.VehicleStatus:
                    ReadVehicleStatus(r);
                    break;
                case S2C.Turrets:
                    ReadTurrets(r);
                    break;
                case S2C.MapMarks:
                    ReadMapMarks(r);
                    break;
                case S2C.ChargeAdd:
                    ReadChargeAdd(r);
                    break;
                case S2C.ChargeRemove:
                    ReadChargeRemove(r);
                    break;
                case S2C.Flare:
                    ReadFlare(r);
                    break;
                case S2C.Airdrop:
                    ReadAirdrop(r);
                    break;
            }
        }

        /// <summary>
        /// Creates an entry for any unknown id, so snapshots, gear and join messages all add
        /// players on first sight.
        /// </summary>
        RemotePlayer GetPlayer(int id)
        {
            if (!Players.TryGetValue(id, out var p)) Players[id] = p = new RemotePlayer { Id = id };
            return p;
        }

        void ReadGuards(NetDataReader r)
        {
            if (State != ClientState.InWorld) return;
            var stamp = r.GetDouble();
            // Guard samples use the raw receive time, unlike the smoothed player beat.
            _guardClock.Add(_time, stamp);
            var n = r.GetByte();
            for (var i = 0; i < n; i++)
            {
                var id = r.GetUShort();
                var x = r.GetFloat();
                var y = r.GetFloat();
                var z = r.GetFloat();
                var yaw = r.GetUShort() / 65535f * 360f;
                float pitch = r.GetSByte();
                var state = (GuardState)r.GetByte();
                var flags = r.GetByte();
                var health = r.GetByte() / 255f;
                if (!Guards.TryGetValue(id, out var g)) Guards[id] = g = new RemoteGuard(id);
                g.State = state;
                g.Health = health;
                // Flag bits 4 and 8 mark hurt and aiming; bits 1 and 2 are passed on in the body
                // flags, which Apply reads as crouched and dead.
                g.Hurt = (flags & 4) != 0;
                g.Aiming = (flags & 8) != 0;
                var body = g.Body;
                body.LastSeen = _time;
                var bodyFlags = (byte)(((flags & 1) != 0 ? 1 : 0) | ((flags & 2) != 0 ? 2 : 0));
                if (body.Samples.Count >= 10) body.Samples.RemoveAt(0);
                body.Samples.Add(new RemotePlayer.Sample
                {
                    Time = _time, X = x, Y = y, Z = z, Yaw = yaw, Pitch = pitch, Flags = bodyFlags
                });
            }
        }

        void UpdateGuards()
        {
            var renderTime = _time - InterpolationDelay;
            _goneGuards.Clear();
            foreach (var g in Guards.Values)
            {
                var body = g.Body;
                // Guards use the same visibility and removal times as animals: hidden after 1 s
                // and removed after 10 s without samples.
                body.Visible = _time - body.LastSeen < 1.0 && body.Samples.Count > 0;
                if (!body.Visible)
                {
                    body.Samples.Clear();
                    if (_time - body.LastSeen > 10.0) _goneGuards.Add(g.Id);
                    continue;
                }
                var s = body.Samples;
                while (s.Count > 2 && s[1].Time <= renderTime) s.RemoveAt(0);
                // Guards are blended without extrapolation, unlike players.
                if (s.Count == 1 || renderTime <= s[0].Time)
                {
                    Apply(body, s[0], s[0], 0f);
                }
                else
                {
                    var older = s[0];
                    var newer = s[1];
                    var k = (float)Math.Clamp((renderTime - older.Time) / Math.Max(newer.Time - older.Time, 0.001), 0, 1);
                    Apply(body, older, newer, k);
                }
            }
            foreach (var id in _goneGuards) Guards.Remove(id);
        }

        public void SendTurretOp(int turret, TurretOp op, bool on)
        {
            var w = Begin(C2S.TurretOp);
            w.Put(turret);
            w.Put((byte)op);
            w.Put(on);
            SendReliable();
        }

        /// <summary>Turret aims, each eased from where it is drawn now to the new aim
        ///    over 0.1 s.</summary>
        void ReadTurrets(NetDataReader r)
        {
            // Each entry takes 9 bytes (int, unsigned short, short, byte); the loop stops early if
            // fewer remain.
            if (State != ClientState.InWorld) return;
            var n = r.GetByte();
            for (var i = 0; i < n && r.AvailableBytes >= 9; i++)
            {
                var id = r.GetInt();
                var yaw = r.GetUShort() / 65535f * 360f;
                var pitch = r.GetShort() / 100f;
                var flags = r.GetByte();
                // A new turret shows its aim at once, with nothing to ease.
                if (!Turrets.TryGetValue(id, out var t))
                {
                    Turrets[id] = t = new RemoteTurret
                    {
                        Id = id, Yaw = yaw, Pitch = pitch, Yaw0 = yaw, Pitch0 = pitch, T0 = _time
                    };
                    t.Yaw1 = yaw;
                    t.Pitch1 = pitch;
                    t.T1 = _time;
                }
                else
                {
                    // An update eases from wherever the turret is drawn right now, so a message
                    // arriving mid-ease does not make it jump.
                    TurretAim(t);
                    t.Yaw0 = t.Yaw;
                    t.Pitch0 = t.Pitch;
                    t.T0 = _time;
                    t.Yaw1 = yaw;
                    t.Pitch1 = pitch;
                    t.T1 = _time + 0.1f;
                }
                t.Flags = flags;
                t.LastSeen = _time;
            }
        }

        public void TurretAim(RemoteTurret t)
        {
            var span = t.T1 - t.T0;
            // A span of 0.1 ms or less means the aim is already complete.
            var k = span <= 0.0001 ? 1f : (float)Math.Clamp((_time - t.T0) / span, 0, 1);
            // The yaw uses TurretRules.DeltaAngle and Wrap for the angle math; pitch is blended
            // directly.
            t.Yaw = TurretRules.Wrap(t.Yaw0 + TurretRules.DeltaAngle(t.Yaw0, t.Yaw1) * k);
            t.Pitch = t.Pitch0 + (t.Pitch1 - t.Pitch0) * k;
        }

        /// <summary>
        /// A turret not heard from for 2 s counts as stale.
        /// </summary>
        public bool TurretFresh(RemoteTurret t) => _time - t.LastSeen < 2.0;

        public GameClient()
        {
            // Readers are recycled after each receive call, IPv6 is off, and a peer silent for 10
            // s is disconnected.
            _net = new NetManager(_listener)
            {
                AutoRecycle = true,
                IPv6Enabled = false,
                DisconnectTimeout = 10000
            };
            _listener.PeerConnectedEvent += OnConnected;
            _listener.PeerDisconnectedEvent += OnDisconnected;
            _listener.NetworkReceiveEvent += OnReceive;
        }

        /// <summary>
        /// Token and name are stored for OnConnected; the manager is started only once and reused
        /// on reconnect.
        /// </summary>
        public void Connect(string host, int port, string token, string name)
        {
            _token = token;
            _name = name;
            State = ClientState.Connecting;
            Error = "";
            try
            {
                if (!_net.IsRunning) _net.Start();
                _peer = _net.Connect(host, port, "galdalix");
            }
            catch (Exception e) when (e is SocketException || e is ArgumentException || e is FormatException)
            {
                // Only these three exception kinds become a failure message; any other exception
                // propagates to the caller.
                Fail("Не удалось найти сервер: " + host);
            }
        }

        public void Dispose()
        {
            _net.Stop();
            State = ClientState.Idle;
        }

        /// <summary>The first failure's message is kept.</summary>
        void Fail(string message)
        {
            // A second failure keeps the first message but sets the state again.
            if (State != ClientState.Failed) Error = message;
            State = ClientState.Failed;
        }

        void OnConnected(NetPeer peer)
        {
            // The join message: a 1 byte, the int 39, token, name and bot flag, sent reliably and
            // in order.
            _w.Reset();
            _w.Put((byte)1);
            _w.Put(39);
            _w.Put(_token);
            _w.Put(_name);
            _w.Put(IsBot);
            peer.Send(_w, DeliveryMethod.ReliableOrdered);
        }

        void OnDisconnected(NetPeer peer, DisconnectInfo info)
        {
            // After a failure, a disconnect changes nothing, so the first message stays.
            if (State == ClientState.Failed) return;
            // Failed connections and timeouts share one message; any other reason is appended to a
            // generic one.
            Fail(info.Reason == DisconnectReason.ConnectionFailed || info.Reason == DisconnectReason.Timeout
                ? "Нет связи с сервером"
                : "Соединение закрыто: " + info.Reason);
        }

        public void SetInput(float moveX, float moveZ, float yaw, float pitch, bool jump, bool sprint,
            bool crouch = false, bool up = false)
        {
            _moveX = moveX;
            _moveZ = moveZ;
            _yaw = yaw;
            // Pitch is limited to ±89°, so the aim never points straight up or down.
            _pitch = Math.Clamp(pitch, -89f, 89f);
            // Jump is ORed in and cleared only by a prediction tick, so a press between ticks is
            // kept.
            _jump |= jump;
            _sprint = sprint;
            _crouch = crouch;
            _up = up;
        }

        /// <summary>
        /// Based on the predicted motor state, not the drawn position.
        /// </summary>
        public float EyeHeight => PlayerMotor.EyeHeight(in _motor);

        NetDataWriter Begin(C2S type)
        {
            _w.Reset();
            _w.Put((byte)type);
            return _w;
        }

        /// <summary>
        /// Sends whatever is in _w; when not InWorld or without a peer the message is silently
        /// dropped.
        /// </summary>
        void SendReliable()
        {
            if (_peer != null && State == ClientState.InWorld)
                _peer.Send(_w, DeliveryMethod.ReliableOrdered);
        }

        /// <summary>Uses the item in a slot, with the aim and the view times the server
        ///    judges hits against.</summary>
        public void SendAction(int slot, byte flags = 0, byte draw = 255)
        {
            // The layout is slot, yaw, pitch, flags, draw, the three view times in animal, player
            // and guard order, then the aim targets.
            var w = Begin(C2S.Action);
            w.Put((byte)slot);
            w.Put(_yaw);
            w.Put(_pitch);
            w.Put(flags);
            w.Put(draw);
            w.Put(AnimalViewTime());
            w.Put(PlayerViewTime());
            w.Put(GuardViewTime());
            PutGaits(w);
            SendReliable();
        }

        public void SendReload(int slot)
        {
            Begin(C2S.Reload).Put((byte)slot);
            SendReliable();
        }

        public void SendEquip(int slot)
        {
            Begin(C2S.Equip).Put((byte)slot);
            SendReliable();
        }

        public void SendInteract()
        {
            var w = Begin(C2S.Interact);
            w.Put(_yaw);
            w.Put(_pitch);
            SendReliable();
        }

        public void SendCraft(int recipe)
        {
            Begin(C2S.Craft).Put((byte)recipe);
            SendReliable();
        }

        public void SendBuild(StructureKind k, float x, float y, float z, int facing = -1)
        {
            var w = Begin(C2S.Build);
            w.Put((byte)k);
            w.Put(x);
            w.Put(y);
            w.Put(z);
            // -1 picks the facing from the current yaw; any other value keeps only its low two
            // bits.
            w.Put(facing < 0 ? Build.FacingOf(_yaw) : (byte)(facing & 3));
            SendReliable();
        }

        public void SendHammer(HammerOp op, BuildGrade grade = BuildGrade.Straw)
        {
            var w = Begin(C2S.Hammer);
            w.Put((byte)op);
            w.Put((byte)grade);
            w.Put(_yaw);
            w.Put(_pitch);
            SendReliable();
        }

        /// <summary>
        /// Never negative.
        /// </summary>
        public float EditSecondsLeft(Structure s) => (float)Math.Max(0, s.EditUntil - _time);

        public void SendCloseContainer()
        {
            Begin(C2S.CloseContainer);
            SendReliable();
            // The local view is closed right away, even when the message could not be sent.
            OpenContainer = null;
            OpenContainerId = 0;
            StripBagId = 0;
        }

        public void SendRespawn(bool atBag)
        {
            Begin(C2S.Respawn).Put(atBag);
            SendReliable();
        }

        public void SendToggleOven()
        {
            Begin(C2S.ToggleOven);
            SendReliable();
        }

        public void SendCancelCraft(int queueIndex)
        {
            Begin(C2S.CancelCraft).Put((byte)queueIndex);
            SendReliable();
        }

        public void SendResearch(int recipe, ResearchMode mode)
        {
            var w = Begin(C2S.Research);
            w.Put((byte)recipe);
            w.Put((byte)mode);
            SendReliable();
        }

        public void SendCancelResearch()
        {
            Begin(C2S.CancelResearch);
            SendReliable();
        }

        public void SendTechUnlock(int node)
        {
            Begin(C2S.TechUnlock).Put((ushort)node);
            SendReliable();
        }

        public void SendSalvage(int slot)
        {
            Begin(C2S.Salvage).Put((byte)slot);
            SendReliable();
        }

        public void SendMoveItem(int fromContainer, int fromSlot, int toContainer, int toSlot)
        {
            var w = Begin(C2S.MoveItem);
            w.Put(fromContainer);
            w.Put((byte)fromSlot);
            w.Put(toContainer);
            // The target slot is a short, while source slots are bytes.
            w.Put((short)toSlot);
            SendReliable();
        }

        // Client clock, accumulated per frame; animation and interpolation run on it,
        // not on the tick-step counter, so they stay smooth at any frame rate.
        double _time;

        /// <summary>
        /// Call once per frame with the frame's seconds; all receive handlers run inside
        /// PollEvents, during this call.
        /// </summary>
        public void Update(float dt)
        {
            _time += dt;
            _net.PollEvents();
            // Before the world is ready, only network traffic is handled and flushed.
            if (State != ClientState.InWorld)
            {
                _net.TriggerUpdate();
                return;
            }

            _acc += dt;
            var ticks = 0;
            // At most five ticks (0.25 s) run per frame; for example, a dt of 0.12 runs two ticks
            // and leaves 0.02, so alpha is 0.4.
            while (_acc >= 0.05f && ticks++ < 5)
            {
                _acc -= 0.05f;
                // While dead, no ticks run, so no inputs are made or sent.
                if (!Dead) StepPrediction();
            }
            if (_acc > 0.05f) _acc = 0; // fell far behind; resync rather than spiral

            // Decay any residual correction offset; reconciliation adds to it.
            var decay = MathF.Exp(-dt * 10f);
            // Foot smoothing decays by exp(-10·dt), about 15% per frame at 60 Hz.
            _smoothX *= decay;
            _smoothY *= decay;
            _smoothZ *= decay;

            // Framerate-independent: interpolate between the last two authoritative
            // states by how far into the next tick this frame is, so the camera never
            // moves in a fixed step regardless of display refresh rate.
            var alpha = Math.Clamp(_acc / 0.05f, 0f, 1f);
            // Seated, UpdateVehicles overwrites these with the seat position later in the same
            // frame.
            RenderX = _prevMotor.X + (_motor.X - _prevMotor.X) * alpha + _smoothX;
            RenderY = _prevMotor.Y + (_motor.Y - _prevMotor.Y) * alpha + _smoothY;
            RenderZ = _prevMotor.Z + (_motor.Z - _prevMotor.Z) * alpha + _smoothZ;
            UpdateRemotes();
            UpdateAnimals();
            UpdateGuards();
            UpdateVehicles(dt, alpha);
            _net.TriggerUpdate();
        }

        /// <summary>
        /// Copied into each tick's command as its Aim flag.
        /// </summary>
        public bool AimInput;

        void StepPrediction()
        {
            var cmd = new InputCmd
            {
                Seq = _nextSeq++,
                MoveX = _moveX,
                MoveZ = _moveZ,
                Yaw = _yaw,
                Pitch = _pitch,
                Jump = _jump,
                Sprint = _sprint,
                Crouch = _crouch,
                Up = _up,
                Aim = AimInput
            };
            // The jump is used by this tick only; later ticks in the same frame see false.
            _jump = false; // consumed by the first tick of the frame; never repeated
            // The previous state is saved before stepping, so rendering can blend from it.
            _prevMotor = _motor;
            KnockedInput(ref cmd);
            // Seated, the vehicle prediction takes the place of foot movement; on foot, the motor
            // steps 0.05 s with the current fly flag.
            if (MyVehicleId != 0) PredictSeated(ref cmd);
            else
            {
                _motor.Fly = AdminFly;
                PlayerMotor.Step(ref _motor, cmd, 0.05f, World);
            }

            // When full, the oldest unacknowledged input is dropped and will not be replayed.
            if (_pending.Count >= MaxPending) _pending.RemoveAt(0);
            _pending.Add(cmd);

            // Several recent inputs ride along so a single lost datagram does
            // not deprive the server of movement for a whole tick interval.
            var n = Math.Min(_pending.Count, 4);
            // Up to the four newest commands are sent together, so the server can fill in a lost
            // datagram from the next one.
            _w.Reset();
            _w.Put((byte)C2S.Input);
            _w.Put((byte)n);
            for (var i = _pending.Count - n; i < _pending.Count; i++)
            {
                var c = _pending[i];
                _w.Put(c.Seq);
                _w.Put(c.MoveX);
                _w.Put(c.MoveZ);
                _w.Put(c.Yaw);
                _w.Put(c.Pitch);
                // Steering rides only while nonzero; the receiving side defaults to rest.
                var driving = c.VButtons != 0 || c.VThrottle != 0 || c.VSteer != 0 || c.VRoll != 0 || c.VLift != 0;
                // Bit 128 of the flags byte says vehicle inputs follow; without it the command
                // ends here.
                _w.Put((byte)(c.PackFlags() | (driving ? 128 : 0)));
                if (driving) VehicleInput.Write(_w, c);
            }
            // Sent unreliably; if a datagram is lost, the commands repeated in the next one cover
            // it.
            _peer.Send(_w, DeliveryMethod.Unreliable);
        }

        /// <summary>Other players drawn between their last two snapshots, carried a
        ///    little past the newer one when the next is late.</summary>
        void UpdateRemotes()
        {
            // Players hidden for over 1 s lose their samples but stay in the table until
            // PlayerLeave.
            var renderTime = _time - InterpolationDelay;
            foreach (var p in Players.Values)
            {
                if (p.Id == MyId) continue;
                p.Visible = _time - p.LastSeen < 1.0 && p.Samples.Count > 0;
                if (!p.Visible)
                {
                    p.Samples.Clear();
                    continue;
                }
                var s = p.Samples;
                while (s.Count > 2 && s[1].Time <= renderTime) s.RemoveAt(0);
                // With one sample, or render time before the first, the player is shown at the
                // first sample.
                if (s.Count == 1 || renderTime <= s[0].Time)
                {
                    Apply(p, s[0], s[0], 0f);
                }
                else
                {
                    var older = s[0];
                    var newer = s[1];
                    var span = Math.Max(newer.Time - older.Time, 0.001);
                    // k may go past 1 by up to 0.12 s of extrapolation; for example, samples at
                    // 10.0 and 10.1 with render time 10.15 give k = 1.5.
                    var ahead = Math.Min(renderTime - newer.Time, MaxExtrapolation);
                    // When render time is 10.3, the limit is 1 + 0.12/0.1 = 2.2, so the player is
                    // carried 0.12 s past the newer sample, not 0.2 s.
                    var k = (float)Math.Clamp((renderTime - older.Time) / span, 0d, 1d + Math.Max(0d, ahead) / span);
                    // No carrying on across a long gap.
                    if (span > 0.45) k = Math.Min(k, 1f);
                    Apply(p, older, newer, k);
                }
            }
        }

        /// <summary>
        /// Blends position, yaw and pitch by k, which may be above 1 when extrapolating; the state
        /// flags come from whichever sample k is nearer.
        /// </summary>
        static void Apply(RemotePlayer p, in RemotePlayer.Sample a, in RemotePlayer.Sample b, float k)
        {
            p.X = a.X + (b.X - a.X) * k;
            p.Y = a.Y + (b.Y - a.Y) * k;
            p.Z = a.Z + (b.Z - a.Z) * k;
            // The yaw turns the short way, within −180 to 180, as in UpdateAnimals.
            var turn = (b.Yaw - a.Yaw + 540f) % 360f - 180f;
            p.Yaw = a.Yaw + turn * k;
            p.Pitch = a.Pitch + (b.Pitch - a.Pitch) * k;
            // Bits 1 to 64 are crouched, dead, swimming, underwater, knocked, aiming and wounded.
            var flags = k < 0.5f ? a.Flags : b.Flags;
            p.Crouched = (flags & 1) != 0;
            p.Dead = (flags & 2) != 0;
            p.Swimming = (flags & 4) != 0;
            p.Underwater = (flags & 8) != 0;
            p.Knocked = (flags & 16) != 0;
            p.Aiming = (flags & 32) != 0;
            p.Wounded = (flags & 64) != 0;
        }
    }
}
