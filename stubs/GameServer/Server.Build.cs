// Stand-in for the game's server: building, the hammer, doors and code locks, cupboards and
// turrets, and the use key on what is in front (bushes and fresh water too). Costs, grades, hit
// points, upkeep and stability are the shared rules' (StructureDefs, StructureTable, Upkeep,
// TechTree, DoorLocks, TurretRules); the spot checks are the plainest.
using System;
using System.Collections.Generic;
using GaldaLix.Shared;

namespace GaldaLix.GameServer
{
    public sealed partial class Server
    {
        /// <summary>How long a new piece may still be rotated or taken down by its owner.</summary>
        public const float EditSeconds = 300f;

        readonly Dictionary<int, int> _codes = new Dictionary<int, int>();
        readonly Dictionary<int, HashSet<int>> _doorAuth = new Dictionary<int, HashSet<int>>();
        readonly Dictionary<(int, int), double> _holds = new Dictionary<(int, int), double>();
        readonly Dictionary<(int, int), int> _wrongTries = new Dictionary<(int, int), int>();
        readonly Dictionary<(int, int), double> _lockedOut = new Dictionary<(int, int), double>();
        readonly Dictionary<int, List<int>> _cupboards = new Dictionary<int, List<int>>();
        readonly Dictionary<int, byte> _turrets = new Dictionary<int, byte>();

        // --- announcing structures ---

        void AnnounceAdd(Structure s)
        {
            GameClient.WriteStructure(Begin(S2C.StructureAdd), s, World.EditLeft(s, Time));
            SendAll();
        }

        void AnnounceUpdate(Structure s)
        {
            GameClient.WriteStructureUpdate(Begin(S2C.StructureUpdate), s, World.EditLeft(s, Time));
            SendAll();
        }

        /// <summary>Takes a structure away, and with it whatever no longer stands without it.</summary>
        void RemoveStructure(int id)
        {
            var gone = new Queue<int>();
            gone.Enqueue(id);
            while (gone.Count > 0)
            {
                int next = gone.Dequeue();
                if (!World.Structures.All.ContainsKey(next)) continue;
                foreach (var fell in World.Remove(next)) gone.Enqueue(fell.Id);
                _codes.Remove(next);
                _doorAuth.Remove(next);
                _cupboards.Remove(next);
                _turrets.Remove(next);
                Begin(S2C.StructureRemove).Put(next);
                SendAll();
                foreach (var p in _players.Values) if (p.Container == next) p.Container = 0;
            }
        }

        void DamageStructure(Structure s, float damage)
        {
            if (damage <= 0f || StructureDefs.Indestructible(s.Kind)) return;
            s.Hp -= damage;
            if (s.Hp <= 0f)
            {
                Fx(FxKind.HitStructure, s.X, s.Y, s.Z, 0);
                RemoveStructure(s.Id);
            }
            else AnnounceUpdate(s);
        }

        /// <summary>The structure the eye looks at within reach, or null.</summary>
        Structure Aimed(Player p, float yaw, float pitch, float reach)
        {
            Aim.Direction(yaw, pitch, out float dx, out float dy, out float dz);
            if (!World.Collision.Raycast(p.Motor.X, p.EyeY, p.Motor.Z, dx, dy, dz, reach, out var hit, true)
                || hit.Solid == null || hit.Solid.Kind != SolidKind.Structure) return null;
            return World.Structures.All.TryGetValue(hit.Solid.EntityId, out var s) ? s : null;
        }

        // --- building ---

        void BuildPiece(Player p, StructureKind kind, float x, float y, float z, byte facing)
        {
            var cost = StructureDefs.Cost(kind);
            if (p.Dead || cost == null || !float.IsFinite(x) || !float.IsFinite(y) || !float.IsFinite(z)) return;
            var result = Place(p, kind, x, y, z, facing, out var s);
            if (result != BuildResult.Ok) { Toast(p, Build.ResultText(result)); return; }
            if (!TechTree.PieceAllowed(kind, p.Blueprints)) { Toast(p, "Сначала откройте это в дереве технологий"); return; }
            if (!Privilege.MayBuild(ZoneOf(p, s.X, s.Z)))
            {
                SendPrivilege(p, 4);
                return;
            }
            if (!p.Inv.Has(cost)) { Toast(p, CostText(cost, p.Inv)); return; }
            s.Owner = p.Id;
            s.EditUntil = Time + EditSeconds;
            var built = World.Add(s);
            if (built.Stability <= 0)
            {
                World.Remove(built.Id);
                Toast(p, Build.ResultText(BuildResult.Unstable));
                return;
            }
            Take(p.Inv, cost);
            p.InvDirty = true;
            AnnounceAdd(built);
            Fx(FxKind.Build, built.X, built.Y, built.Z, p.Id);
            // A door that takes a code opens the owner's keypad in its Set mode.
            if (StructureDefs.HasLock(kind)) SendDoorLock(p, built.Id, DoorLocks.FlagPromptSet, 0f);
            if (kind == StructureKind.Cupboard)
            {
                _cupboards[built.Id] = new List<int> { p.Id };
                SendPrivilege(p, 2);
            }
            if (kind == StructureKind.Turret) { _turrets[built.Id] = built.Lock = TurretRules.DefaultSettings; AnnounceUpdate(built); }
        }

        // Where a piece goes: the shared rule, once the point is within the player's reach.
        BuildResult Place(Player p, StructureKind kind, float x, float y, float z, byte facing, out Structure s)
        {
            s = new Structure { Kind = kind, X = x, Y = y, Z = z, Edge = (byte)(facing & 3), Cx = Build.CellOf(x), Cz = Build.CellOf(z) };
            float ex = x - p.Motor.X, ey = y - p.EyeY, ez = z - p.Motor.Z;
            if (ex * ex + ey * ey + ez * ez > (GameConfig.BuildReach + 1f) * (GameConfig.BuildReach + 1f)) return BuildResult.TooFar;
            return Build.Fit(World.Structures, World.Field, s, facing, out _);
        }

        // --- the hammer ---

        void Hammer(Player p, HammerOp op, BuildGrade grade, float yaw, float pitch)
        {
            var s = p.Dead ? null : Aimed(p, yaw, pitch, GameConfig.InteractRange + 1f);
            if (s == null) return;
            // The hammer changes a piece by the same rule that lets a piece be built there.
            if (!Privilege.MayBuild(ZoneOf(p, s.X, s.Z))) { SendPrivilege(p, Privilege.FlagBuildBlocked); return; }
            bool mine = s.Owner == p.Id;
            bool editable = mine && s.EditUntil > Time;
            switch (op)
            {
                case HammerOp.Repair:
                {
                    var cost = StructureDefs.RepairCost(s.Kind, s.Grade, s.Hp);
                    if (cost == null) { Toast(p, "Ремонт не нужен"); return; }
                    if (!p.Inv.Has(cost)) { Toast(p, CostText(cost, p.Inv)); return; }
                    Take(p.Inv, cost);
                    s.Hp = StructureDefs.MaxHp(s);
                    break;
                }
                case HammerOp.Upgrade:
                {
                    bool door = StructureDefs.IsDoor(s.Kind);
                    var cost = door ? StructureDefs.DoorUpgradeCost(s.Kind)
                        : StructureDefs.CanUpgrade(s.Kind) && grade > s.Grade ? StructureDefs.UpgradeCost(s.Kind, grade) : null;
                    if (cost == null) { Toast(p, "Улучшать некуда"); return; }
                    if (!p.Inv.Has(cost)) { Toast(p, CostText(cost, p.Inv)); return; }
                    Take(p.Inv, cost);
                    if (door) s.Kind = StructureDefs.DoorUpgrade(s.Kind);
                    else s.Grade = grade;
                    s.Hp = StructureDefs.MaxHp(s);
                    World.Structures.Refresh(s);
                    Fx(FxKind.Upgrade, s.X, s.Y, s.Z, p.Id);
                    break;
                }
                case HammerOp.Rotate:
                    if (!editable || !StructureDefs.CanRotate(s.Kind)) return;
                    s.Edge = StructureDefs.IsPitched(s.Kind) || StructureDefs.IsStairs(s.Kind) || s.Kind == StructureKind.GableWall
                        ? (byte)((s.Edge + 3) % 12) : (byte)((s.Edge + 1) & 3);
                    World.Structures.Refresh(s);
                    break;
                case HammerOp.Demolish:
                    if (!editable) { Toast(p, "Снести можно только свою новую постройку"); return; }
                    RemoveStructure(s.Id);
                    return;
                case HammerOp.PickUp:
                {
                    if (!mine || !StructureDefs.IsDeployable(s.Kind)) return;
                    if (World.Stocks.TryGetValue(s.Id, out var stock) && !stock.IsEmpty()) { Toast(p, "Сначала освободите"); return; }
                    var cost = StructureDefs.Cost(s.Kind);
                    RemoveStructure(s.Id);
                    if (cost != null) foreach (var c in cost) Give(p, c.Item, c.Count);
                    return;
                }
            }
            p.InvDirty = true;
            AnnounceUpdate(s);
        }

        // --- using what is in front: doors, containers, seats, bushes, fresh water ---

        void Interact(Player p)
        {
            if (p.Dead) return;
            Aim.Direction(p.Yaw, p.Pitch, out float dx, out float dy, out float dz);
            float reach = GameConfig.InteractRange + 0.5f;
            bool solid = World.Collision.Raycast(p.Motor.X, p.EyeY, p.Motor.Z, dx, dy, dz, reach, out var hit, true) && hit.Solid != null;
            // Water nearer than anything solid, as the HUD finds it.
            if (FreshWater.RayHit(World.Field, p.Motor.X, p.EyeY, p.Motor.Z, dx, dy, dz, reach, out float water, out bool fresh)
                && (!solid || water < hit.Distance))
            {
                if (fresh) DrinkOrFill(p);
                return;
            }
            if (!solid) return;
            if (hit.Solid.Kind == SolidKind.Vehicle) { EnterVehicle(p, -hit.Solid.EntityId, -1); return; }
            // A bush is picked by hand: the bare hand's bite on it, as a swing would take.
            if (hit.Solid.Kind == SolidKind.Node && World.Nodes.TryGetValue(hit.Solid.EntityId, out var bush) && bush.Spawn.Kind == NodeKind.Bush)
            {
                Gather(p, ItemId.None, Items.Get(ItemId.None), bush, p.Motor.X, p.EyeY, p.Motor.Z, dx, dy, dz, reach, hit);
                return;
            }
            if (hit.Solid.Kind != SolidKind.Structure || !World.Structures.All.TryGetValue(hit.Solid.EntityId, out var s)) return;
            if (StructureDefs.IsDoor(s.Kind))
            {
                if (!MayPass(p, s))
                {
                    SendDoorLock(p, s.Id, DoorLocks.FlagPromptEnter, 0f);
                    return;
                }
                World.Structures.SetOpen(s, !s.Open);
                AnnounceUpdate(s);
                Fx(FxKind.Interact, s.X, s.Y, s.Z, p.Id);
                return;
            }
            if (Wrecks.IsPart(s.Kind) && UseWreckPart(p, s)) return;
            if (s.Kind == StructureKind.Cupboard) SendCupboard(p, s);
            if (World.Stocks.ContainsKey(s.Id)) OpenContainer(p, s.Id);
        }

        /// <summary>At fresh water: a bottle in hand that is not full is filled to its capacity; otherwise the
        /// player drinks a bottle's gulp from it.</summary>
        void DrinkOrFill(Player p)
        {
            int full = Items.ChargeCapacity(ItemId.WaterBottle);
            if (p.Held == ItemId.WaterBottle && p.Inv.Slots[p.HeldSlot].Ammo < full)
            {
                p.Inv.Slots[p.HeldSlot].Ammo = full;
                p.InvDirty = true;
            }
            else
            {
                p.Thirst = Math.Min(100f, p.Thirst + Items.Get(ItemId.WaterBottle).Water);
                p.StatsDirty = true;
            }
            Fx(FxKind.Drink, p.Motor.X, p.Motor.Y, p.Motor.Z, p.Id);
        }

        bool MayPass(Player p, Structure door) =>
            door.Owner == p.Id || (door.Lock & DoorLocks.HasCode) == 0
            || _doorAuth.TryGetValue(door.Id, out var who) && who.Contains(p.Id);

        /// <summary>A wreck's doors and trunk swing open and shut, showing the box behind them; its
        /// hood is opened first and searched after. False when the use goes on to the part's stock.</summary>
        bool UseWreckPart(Player p, Structure s)
        {
            if (s.Kind == StructureKind.WreckHood && s.Open) return false;
            World.Structures.SetOpen(s, Wrecks.Toggles(s.Kind) ? !s.Open : true);
            AnnounceUpdate(s);
            if (World.WreckBoxBehind.TryGetValue(s.Id, out int id) && World.Structures.All.TryGetValue(id, out var box))
            {
                World.Structures.SetOpen(box, s.Open);
                AnnounceUpdate(box);
            }
            Fx(FxKind.Interact, s.X, s.Y, s.Z, p.Id);
            return true;
        }

        void SendDoorLock(Player p, int door, byte flags, float holdLeft)
        {
            bool authed = _doorAuth.TryGetValue(door, out var who) && who.Contains(p.Id)
                || World.Structures.All.TryGetValue(door, out var s) && s.Owner == p.Id;
            var w = Begin(S2C.DoorLock);
            w.Put(door);
            w.Put((byte)(flags | (authed ? DoorLocks.FlagAuthorized : 0)));
            w.Put(holdLeft);
            Send(p);
        }

        /// <summary>A code lock is set by its owner and opened by anyone with the code, each after
        /// a held press; too many wrong codes lock the player out for a while.</summary>
        void DoorHold(Player p, int door, DoorHoldPhase phase, int code)
        {
            if (!World.Structures.All.TryGetValue(door, out var s) || !StructureDefs.HasLock(s.Kind)) return;
            var key = (door, p.Id);
            if (phase == DoorHoldPhase.Cancel) { _holds.Remove(key); return; }
            if (_lockedOut.TryGetValue(key, out double until) && Time < until)
            {
                SendDoorLock(p, door, DoorLocks.FlagLockedOut, (float)(until - Time));
                return;
            }
            if (phase == DoorHoldPhase.Start) { _holds[key] = Time; return; }
            if (!_holds.Remove(key, out double from) || Time - from < DoorLocks.ServerMinHold) return;
            if ((s.Lock & DoorLocks.HasCode) == 0)
            {
                if (s.Owner != p.Id || code < 0 || code > DoorLocks.MaxCode) return;
                SetCode(s, p, code);
                SendDoorLock(p, door, 0, 0f);
                return;
            }
            if (_codes.TryGetValue(door, out int right) && right == code)
            {
                Authorize(door, p.Id);
                _wrongTries.Remove(key);
                World.Structures.SetOpen(s, true);
                AnnounceUpdate(s);
                SendDoorLock(p, door, DoorLocks.FlagOpened, 0f);
                return;
            }
            _wrongTries.TryGetValue(key, out int tries);
            if (++tries >= DoorLocks.MaxTries)
            {
                _lockedOut[key] = Time + DoorLocks.LockoutSeconds;
                tries = 0;
            }
            _wrongTries[key] = tries;
            // The pad stays open on a wrong code; the third one locks it for the shared while.
            SendDoorLock(p, door, (byte)(DoorLocks.FlagPromptEnter | DoorLocks.FlagWrong | (tries == 0 ? DoorLocks.FlagLockedOut : 0)),
                tries == 0 ? DoorLocks.LockoutSeconds : 0f);
        }

        void DoorCode(Player p, int door, int code)
        {
            if (!World.Structures.All.TryGetValue(door, out var s) || !StructureDefs.HasLock(s.Kind)) return;
            if (code < -1 || code > DoorLocks.MaxCode || !(s.Owner == p.Id || MayPass(p, s))) return;
            // Code -1 is the pad's "Убрать код": the door goes back to no code, and the pad closes.
            if (code < 0)
            {
                _codes.Remove(door);
                _doorAuth.Remove(door);
                s.Lock = (byte)(s.Lock & ~DoorLocks.HasCode);
                AnnounceUpdate(s);
                SendDoorLock(p, door, DoorLocks.FlagOpened, 0f);
                return;
            }
            SetCode(s, p, code);
            SendDoorLock(p, door, 0, 0f);
        }

        void SetCode(Structure s, Player p, int code)
        {
            _codes[s.Id] = code;
            // A new code leaves only its setter authorized.
            _doorAuth[s.Id] = new HashSet<int> { p.Id };
            s.Lock = (byte)(s.Lock | DoorLocks.HasCode);
            AnnounceUpdate(s);
        }

        void Authorize(int door, int player)
        {
            if (!_doorAuth.TryGetValue(door, out var who)) _doorAuth[door] = who = new HashSet<int>();
            who.Add(player);
        }

        // --- cupboards and the building privilege ---

        /// <summary>0 outside every cupboard's reach, 1 inside one the player is on, 2 inside a
        /// foreign one.</summary>
        byte ZoneOf(Player p, float x, float z)
        {
            byte zone = 0;
            foreach (var kv in _cupboards)
            {
                if (!World.Structures.All.TryGetValue(kv.Key, out var c)) continue;
                float dx = c.X - x, dz = c.Z - z;
                if (dx * dx + dz * dz > GameConfig.CupboardRadius * GameConfig.CupboardRadius) continue;
                if (kv.Value.Contains(p.Id)) return 1;
                zone = 2;
            }
            return zone;
        }

        List<Structure> PiecesNear(Structure cupboard)
        {
            var list = new List<Structure>();
            foreach (var s in World.Structures.All.Values)
            {
                float dx = s.X - cupboard.X, dz = s.Z - cupboard.Z;
                if (Upkeep.Counts(s.Kind) && dx * dx + dz * dz <= GameConfig.CupboardRadius * GameConfig.CupboardRadius) list.Add(s);
            }
            return list;
        }

        double Protection(Structure cupboard, out int[] daily, out int pieces)
        {
            var near = PiecesNear(cupboard);
            pieces = near.Count;
            daily = Upkeep.DailyCost(near);
            return World.Stocks.TryGetValue(cupboard.Id, out var stock) ? Upkeep.ProtectedSeconds(daily, Upkeep.Stored(stock)) : 0;
        }

        void SendPrivilege(Player p, byte flags)
        {
            byte zone = ZoneOf(p, p.Motor.X, p.Motor.Z);
            double left = -1;
            foreach (var id in _cupboards.Keys)
                if (zone == 1 && World.Structures.All.TryGetValue(id, out var c)) { left = Protection(c, out _, out _); break; }
            var w = Begin(S2C.Privilege);
            w.Put(zone);
            w.Put((int)Math.Min(left, int.MaxValue));
            w.Put(flags);
            Send(p);
        }

        void SendCupboard(Player p, Structure s)
        {
            if (!_cupboards.TryGetValue(s.Id, out var authed)) _cupboards[s.Id] = authed = new List<int>();
            double left = Protection(s, out var daily, out int pieces);
            var w = Begin(S2C.Cupboard);
            w.Put(s.Id);
            w.Put(authed.Contains(p.Id));
            w.Put((int)Math.Min(left, int.MaxValue));
            w.Put((ushort)Math.Min(pieces, ushort.MaxValue));
            for (int i = 0; i < Upkeep.Resources.Length; i++) w.Put(i < daily.Length ? daily[i] : 0);
            w.Put((byte)Math.Min(authed.Count, 255));
            foreach (var id in authed)
            {
                w.Put(id);
                w.Put(_players.TryGetValue(id, out var o) ? o.Name : "");
            }
            Send(p);
        }

        void CupboardOrder(Player p, int id, CupboardOp op)
        {
            if (!World.Structures.All.TryGetValue(id, out var s) || s.Kind != StructureKind.Cupboard) return;
            if (!_cupboards.TryGetValue(id, out var authed)) _cupboards[id] = authed = new List<int>();
            switch (op)
            {
                case CupboardOp.Authorize: if (!authed.Contains(p.Id)) authed.Add(p.Id); break;
                case CupboardOp.Deauthorize: authed.Remove(p.Id); break;
                case CupboardOp.ClearList: if (authed.Contains(p.Id)) authed.Clear(); break;
            }
            SendCupboard(p, s);
            SendPrivilege(p, 0);
        }

        // --- turrets: the owner's switches, shown to all with their aim (Server.Turrets.cs) ---

        void TurretOrder(Player p, int id, TurretOp op, bool on)
        {
            if (!World.Structures.All.TryGetValue(id, out var s) || s.Kind != StructureKind.Turret || s.Owner != p.Id) return;
            _turrets.TryGetValue(id, out byte settings);
            byte bit = op == TurretOp.Animals ? TurretRules.FlagAnimals : op == TurretOp.Peaceful ? TurretRules.FlagPeaceful : (byte)0;
            if (op == TurretOp.Power) World.Structures.SetOpen(s, on);
            else settings = (byte)(on ? settings | bit : settings & ~bit);
            // The settings ride on the turret's lock byte, where its window reads them.
            _turrets[id] = s.Lock = settings;
            AnnounceUpdate(s);
            SendTurrets();
        }

        void SendTurrets()
        {
            if (_turrets.Count == 0) return;
            var w = Begin(S2C.Turrets);
            int n = 0;
            int countAt = w.Length;
            w.Put((byte)0);
            foreach (var id in _turrets.Keys)
            {
                if (!World.Structures.All.TryGetValue(id, out var s) || n == 255) continue;
                var g = GunnerOf(s);
                TurretRules.Write(w, id, g.Yaw, g.Pitch, TurretFlags(s, g));
                n++;
            }
            w.Data[countAt] = (byte)n;
            SendAll();
        }
    }
}
