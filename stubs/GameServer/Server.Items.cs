// Stand-in for the game's server: crafting, research, the tech tree, inventories and containers,
// ovens and recyclers, salvage. The rules are the shared ones (Crafting, Items.Recipes, Research,
// Blueprints, TechTree, Smelting, SmelterRules, Recycling, Salvage); where none exists the plainest.
using System;
using System.Collections.Generic;
using GaldaLix.Shared;

namespace GaldaLix.GameServer
{
    public sealed partial class Server
    {
        bool AtBench(Player p) => Crafting.NearWorkbench(World.Structures, p.Motor.X, p.Motor.Y, p.Motor.Z);

        // --- crafting: costs are taken when the order is queued, the item given when it is done ---

        void Craft(Player p, int id)
        {
            if (p.Dead || id < 0 || id >= Items.Recipes.Length) return;
            var r = Items.Recipes[id];
            if (!Crafting.CanCraftHere(r, p.Blueprints, AtBench(p)))
                Toast(p, p.Blueprints.Knows(r) ? "Нужен верстак" : "Сначала изучите чертёж");
            else if (p.CraftQueue.Count >= GameConfig.MaxCraftQueue)
                Toast(p, "Очередь крафта заполнена");
            else if (!p.Inv.Has(r.Costs))
                Toast(p, CostText(r.Costs, p.Inv));
            else
            {
                Take(p.Inv, r.Costs);
                p.InvDirty = true;
                if (p.CraftQueue.Count == 0) p.CraftLeft = r.Seconds;
                p.CraftQueue.Add(id);
                p.StatsDirty = true;
            }
        }

        void CancelCraft(Player p, int index)
        {
            if (index < 0 || index >= p.CraftQueue.Count) return;
            var r = Items.Recipes[p.CraftQueue[index]];
            p.CraftQueue.RemoveAt(index);
            foreach (var c in r.Costs) Give(p, c.Item, c.Count);
            if (index == 0 && p.CraftQueue.Count > 0) p.CraftLeft = Items.Recipes[p.CraftQueue[0]].Seconds;
            p.StatsDirty = true;
        }

        void StepCraft(Player p, float dt)
        {
            if (p.CraftQueue.Count == 0) return;
            p.CraftLeft -= dt;
            if (p.CraftLeft > 0f) return;
            var r = Items.Recipes[p.CraftQueue[0]];
            p.CraftQueue.RemoveAt(0);
            var made = new ItemStack { Item = r.Result, Count = r.ResultCount };
            // A new gun comes with an empty magazine, a new flask empty.
            Give(p, made);
            Gained(p, r.Result, r.ResultCount, false);
            if (p.CraftQueue.Count > 0) p.CraftLeft = Items.Recipes[p.CraftQueue[0]].Seconds;
            p.StatsDirty = true;
        }

        // --- research and the tech tree ---

        void Research(Player p, int id, ResearchMode mode)
        {
            if (p.Dead || id < 0 || id >= Items.Recipes.Length) return;
            var r = Items.Recipes[id];
            int cost = Shared.Research.Cost(r, mode);
            if (!Shared.Research.IsResearchable(r)) Toast(p, "Это нельзя изучить");
            else if (p.Blueprints.Knows(r)) Toast(p, "Чертёж уже изучен");
            else if (p.Research >= 0) Toast(p, "Изучение уже идёт");
            else if (!AtBench(p)) Toast(p, "Изучают у верстака");
            else if (mode == ResearchMode.Item && p.Inv.CountOf(r.Result) < 1) Toast(p, "Нужен сам предмет: " + Items.Get(r.Result).Name);
            else if (p.Inv.CountOf(Shared.Research.Currency) < cost) Toast(p, "Не хватает обломков: нужно " + cost);
            else
            {
                if (mode == ResearchMode.Item) Take(p.Inv, r.Result, 1);
                Take(p.Inv, Shared.Research.Currency, cost);
                p.InvDirty = true;
                p.Research = id;
                p.ResearchMode = mode;
                p.ResearchLeft = Shared.Research.Seconds(r);
                SendBlueprints(p);
            }
        }

        void CancelResearch(Player p)
        {
            if (p.Research < 0) return;
            var r = Items.Recipes[p.Research];
            Give(p, Shared.Research.Currency, Shared.Research.Cost(r, p.ResearchMode));
            if (p.ResearchMode == ResearchMode.Item) Give(p, r.Result, 1);
            p.Research = -1;
            SendBlueprints(p);
        }

        void StepResearch(Player p, float dt)
        {
            if (p.Research < 0) return;
            p.ResearchLeft -= dt;
            if (p.ResearchLeft > 0f) return;
            var r = Items.Recipes[p.Research];
            p.Blueprints.Learn(r.Id);
            p.Research = -1;
            Toast(p, "Изучено: " + Items.Get(r.Result).Name);
            SendBlueprints(p);
        }

        void TechUnlock(Player p, int id)
        {
            var n = TechTree.Get(id);
            var result = TechTree.Check(id, p.Blueprints, p.Inv.CountOf(TechTree.Currency), AtBench(p));
            if (result != TechResult.Ok) { Toast(p, TechTree.ResultText(result, n)); return; }
            Take(p.Inv, TechTree.Currency, n.Cost);
            p.InvDirty = true;
            p.Blueprints.Unlock(id);
            SendBlueprints(p);
        }

        // --- inventories and containers ---

        /// <summary>The inventory a container id names for this player: its own bag (0), what it
        /// wears (-1), a vehicle's storage, or the structure it has open.</summary>
        Inventory InventoryOf(Player p, int id)
        {
            if (id == Protocol.SelfContainer) return p.Inv;
            if (id == Protocol.WearContainer) return p.Wear;
            if (id != p.Container) return null;
            if (Protocol.IsVehicleContainer(id))
                return _vehicles.TryGetValue(Protocol.VehicleOfContainer(id), out var v) ? v.Stock : null;
            return World.Stocks.TryGetValue(id, out var inv) ? inv : null;
        }

        /// <summary>Which items a slot takes: clothes only in their own wear slot, an oven's and a
        /// smelter's slots by their rules.</summary>
        bool Accepts(int container, int slot, ItemId item)
        {
            if (item == ItemId.None) return true;
            if (container == Protocol.WearContainer) return Items.FitsWear(item, slot);
            if (Protocol.IsVehicleContainer(container))
                return !_vehicles.TryGetValue(Protocol.VehicleOfContainer(container), out var v) || VehicleFuel.Accepts(v.Kind, slot, item);
            if (container > 0 && World.Structures.All.TryGetValue(container, out var s))
            {
                if (Crafting.IsOven(s.Kind)) return Smelting.Accepts(slot, item);
                if (s.Kind == StructureKind.Smelter) return SmelterRules.Accepts(slot, item);
                if (s.Kind == StructureKind.Cupboard) return Upkeep.Accepts(item);
                if (s.Kind == StructureKind.Turret) return TurretRules.Accepts(item);
            }
            return true;
        }

        void MoveItem(Player p, int fromId, int fromSlot, int toId, int toSlot)
        {
            var from = InventoryOf(p, fromId);
            var to = InventoryOf(p, toId);
            if (p.Dead || from == null || to == null || fromSlot >= from.Slots.Length || toSlot >= to.Slots.Length) return;
            var stack = from.Slots[fromSlot];
            if (stack.IsEmpty) return;
            if (toSlot < 0)
            {
                // Anywhere it fits: clothes to their own slot, the rest topped up and spread.
                if (toId == Protocol.WearContainer)
                {
                    int slot = (int)Items.Get(stack.Item).Slot;
                    if (!Items.FitsWear(stack.Item, slot)) return;
                    (from.Slots[fromSlot], to.Slots[slot]) = (to.Slots[slot], stack);
                }
                else if (Crafting.IsOven(KindOf(toId)) || Free(toId))
                {
                    from.Slots[fromSlot] = default;
                    int left = Crafting.IsOven(KindOf(toId)) ? Smelting.AddRouted(to, stack) : to.AddStack(stack);
                    if (left > 0) { stack.Count = left; from.Slots[fromSlot] = stack; }
                }
                else
                {
                    // A container with rules for its slots: the first slot that takes it.
                    for (int i = 0; i < to.Slots.Length; i++)
                        if (Accepts(toId, i, stack.Item) && (to.Slots[i].IsEmpty || to.Slots[i].Item == stack.Item))
                        {
                            MoveItem(p, fromId, fromSlot, toId, i);
                            return;
                        }
                    Toast(p, RefusalOf(toId, 0, stack.Item));
                    return;
                }
            }
            else
            {
                if (from == to && fromSlot == toSlot) return;
                var there = to.Slots[toSlot];
                if (!Accepts(toId, toSlot, stack.Item)) { Toast(p, RefusalOf(toId, toSlot, stack.Item)); return; }
                int cap = Items.Get(stack.Item).Stack;
                if (!there.IsEmpty && there.Item == stack.Item && cap > 1)
                {
                    int put = Math.Min(stack.Count, cap - there.Count);
                    to.Slots[toSlot].Count += put;
                    from.Slots[fromSlot].Count -= put;
                    if (from.Slots[fromSlot].Count <= 0) from.Slots[fromSlot] = default;
                }
                else
                {
                    if (!Accepts(fromId, fromSlot, there.Item)) return;
                    from.Slots[fromSlot] = there;
                    to.Slots[toSlot] = stack;
                }
            }
            p.InvDirty = true;
            if (fromId == Protocol.WearContainer || toId == Protocol.WearContainer) SendGear(p, null);
            if (fromId != 0 && fromId != Protocol.WearContainer) ContainerChanged(fromId);
            if (toId != fromId && toId != 0 && toId != Protocol.WearContainer) ContainerChanged(toId);
        }

        /// <summary>Whether any item goes into any slot of a container.</summary>
        bool Free(int id) => id == Protocol.SelfContainer || !Protocol.IsVehicleContainer(id) && !Crafting.IsOven(KindOf(id))
            && KindOf(id) != StructureKind.Smelter && KindOf(id) != StructureKind.Cupboard && KindOf(id) != StructureKind.Turret;

        string RefusalOf(int container, int slot, ItemId item)
        {
            if (container == Protocol.WearContainer) return "Это не надеть в этот слот";
            if (container > 0 && KindOf(container) == StructureKind.Smelter) return SmelterRules.Refusal(slot, item);
            return "Сюда это не положить";
        }

        StructureKind KindOf(int id) => World.Structures.All.TryGetValue(id, out var s) ? s.Kind : StructureKind.None;

        void DropItem(Player p, int container, int slot)
        {
            var inv = InventoryOf(p, container);
            if (p.Dead || inv == null || slot >= inv.Slots.Length || inv.Slots[slot].IsEmpty) return;
            var stack = inv.Slots[slot];
            inv.Slots[slot] = default;
            DropSack(p, stack);
            p.InvDirty = true;
            if (container == Protocol.WearContainer) SendGear(p, null);
            else if (container != 0) ContainerChanged(container);
        }

        void OpenContainer(Player p, int id)
        {
            if (p.Dead) return;
            Inventory inv = null;
            if (Protocol.IsVehicleContainer(id))
            {
                if (_vehicles.TryGetValue(Protocol.VehicleOfContainer(id), out var v)
                    && VehicleDefs.MayOpenStorage(v.Owner, p.Id)) inv = v.Stock;
            }
            else if (World.Structures.All.TryGetValue(id, out var s) && World.Stocks.TryGetValue(id, out inv))
            {
                float dx = s.X - p.Motor.X, dz = s.Z - p.Motor.Z;
                if (dx * dx + dz * dz > 36f) inv = null;
            }
            if (inv == null) return;
            p.Container = id;
            // A box or crate opens by its lid, which shows to everyone.
            if (World.Structures.All.TryGetValue(id, out var lid) && !lid.Open && Interaction.MotionFor(lid.Kind) == InteractMotion.LidOpen)
            {
                World.Structures.SetOpen(lid, true);
                AnnounceUpdate(lid);
            }
            SendContainer(p, id, inv);
        }

        /// <summary>A player's box shuts its lid again once its last looter closes it; a crate,
        /// its straps cut, stays open.</summary>
        void CloseContainer(Player p)
        {
            int id = p.Container;
            p.Container = 0;
            if (!World.Structures.All.TryGetValue(id, out var s) || !s.Open || s.Kind != StructureKind.Box && s.Kind != StructureKind.LargeBox) return;
            foreach (var o in _players.Values) if (o.Container == id) return;
            World.Structures.SetOpen(s, false);
            AnnounceUpdate(s);
        }

        void SendContainer(Player p, int id, Inventory inv)
        {
            var w = Begin(S2C.Container);
            w.Put(id);
            inv.Write(w);
            Send(p);
        }

        /// <summary>Everyone with the container open sees it anew; an emptied sack or loot bag goes.</summary>
        void ContainerChanged(int id)
        {
            var inv = Protocol.IsVehicleContainer(id)
                ? (_vehicles.TryGetValue(Protocol.VehicleOfContainer(id), out var v) ? v.Stock : null)
                : World.Stocks.TryGetValue(id, out var st) ? st : null;
            if (inv == null) return;
            var kind = KindOf(id);
            if (inv.IsEmpty() && (kind == StructureKind.ItemSack || kind == StructureKind.LootBag))
            {
                RemoveStructure(id);
                return;
            }
            foreach (var o in _players.Values)
                if (o.Container == id) SendContainer(o, id, inv);
        }

        void TakeAll(Player p, int id)
        {
            var inv = InventoryOf(p, id);
            if (inv == null || inv == p.Inv || inv == p.Wear) return;
            for (int i = 0; i < inv.Slots.Length; i++)
            {
                if (inv.Slots[i].IsEmpty) continue;
                var left = p.Inv.AddStack(inv.Slots[i]);
                if (left > 0) inv.Slots[i].Count = left; else inv.Slots[i] = default;
            }
            p.InvDirty = true;
            ContainerChanged(id);
        }

        // --- ovens, smelters and recyclers ---

        void ToggleOven(Player p)
        {
            if (!World.Structures.All.TryGetValue(p.Container, out var s) || !World.Stocks.TryGetValue(s.Id, out var inv)) return;
            if (World.Ovens.TryGetValue(s.Id, out var oven))
            {
                bool on = !s.Open;
                if (on && !Smelting.HasFuel(inv, oven)) { Toast(p, "Нет топлива: положите дерево"); return; }
                World.Structures.SetOpen(s, on);
            }
            else if (s.Kind == StructureKind.Smelter)
            {
                if (!_smelters.TryGetValue(s.Id, out var st)) _smelters[s.Id] = st = new SmelterState();
                var profile = SmelterRules.Profile(s.Variant);
                string why = SmelterRules.CannotStart(inv, profile);
                if (why != null) { Toast(p, why); return; }
                SmelterRules.Start(inv, st, profile);
                World.Structures.SetOpen(s, true);
            }
            else if (s.Kind == StructureKind.Recycler)
            {
                if (!s.Open && !Recycling.HasWork(inv)) { Toast(p, "Нечего перерабатывать"); return; }
                World.Structures.SetOpen(s, !s.Open);
            }
            else return;
            AnnounceUpdate(s);
            ContainerChanged(s.Id);
        }

        readonly Dictionary<int, SmelterState> _smelters = new Dictionary<int, SmelterState>();
        readonly Dictionary<int, float> _recycleLeft = new Dictionary<int, float>();

        void StepMachines(float dt)
        {
            _running.Clear();
            foreach (var s in World.Structures.All.Values) if (s.Open && World.Stocks.ContainsKey(s.Id)) _running.Add(s);
            foreach (var s in _running)
            {
                var inv = World.Stocks[s.Id];
                bool changed = false, running = true;
                if (World.Ovens.TryGetValue(s.Id, out var oven))
                    running = Smelting.Step(s.Kind, inv, oven, dt, out changed);
                else if (s.Kind == StructureKind.Smelter && _smelters.TryGetValue(s.Id, out var st))
                {
                    var profile = SmelterRules.Profile(s.Variant);
                    var step = SmelterRules.Step(inv, st, profile, dt);
                    byte heat = SmelterRules.HeatByte(st, profile);
                    if (heat != s.Lock) { s.Lock = heat; AnnounceUpdate(s); }
                    if (step == SmelterStep.Done)
                    {
                        // The opened crate's loot waits in a strongbox beside the smelter.
                        SmelterRules.LootPoint(s, out float x, out float z);
                        var box = World.Add(StructureKind.Strongbox, x, World.GroundAt(x, z), z, s.Edge, 0);
                        var stock = new Inventory(12);
                        foreach (var stack in profile.Loot.Roll(World.Rng)) stock.AddStack(stack);
                        World.Stocks[box.Id] = stock;
                        AnnounceAdd(box);
                    }
                    changed = step == SmelterStep.Done || step == SmelterStep.Aborted;
                    running = step == SmelterStep.Heating;
                }
                else if (s.Kind == StructureKind.Recycler)
                {
                    _recycleLeft.TryGetValue(s.Id, out float left);
                    left -= dt;
                    if (left <= 0f)
                    {
                        left = Recycling.CycleSeconds;
                        changed = Recycling.RecycleOne(inv);
                        running = Recycling.HasWork(inv);
                    }
                    _recycleLeft[s.Id] = left;
                }
                if (!running) { World.Structures.SetOpen(s, false); AnnounceUpdate(s); }
                if (changed) ContainerChanged(s.Id);
            }
        }

        readonly List<Structure> _running = new List<Structure>();
        // --- salvage and attachments ---

        void SalvageSlot(Player p, int slot)
        {
            if (slot >= p.Inv.Slots.Length || p.Inv.Slots[slot].IsEmpty) return;
            var item = p.Inv.Slots[slot].Item;
            int scrap = Salvage.HandScrap(item);
            if (!Salvage.CanSalvage(item)) { Toast(p, "Это не разобрать"); return; }
            Take(p.Inv, item, 1);
            Give(p, ItemId.Scrap, scrap);
            Gained(p, ItemId.Scrap, scrap, false);
        }

        void Attach(Player p, int slot, ItemId mod)
        {
            if (slot >= p.Inv.Slots.Length || !Weapons.IsFirearm(p.Inv.Slots[slot].Item)) return;
            var old = p.Inv.Slots[slot].Mod;
            if (mod != ItemId.None && p.Inv.CountOf(mod) < 1) return;
            if (mod != ItemId.None && !Client.Attachments.Fits(p.Inv.Slots[slot].Item, mod))
            {
                Toast(p, Items.Get(mod).Name + " сюда не ставится. Подходит: " + Client.Attachments.FitsText(mod));
                return;
            }
            if (mod != ItemId.None) Take(p.Inv, mod, 1);
            p.Inv.Slots[slot].Mod = mod;
            if (old != ItemId.None) Give(p, old, 1);
            p.InvDirty = true;
        }
    }
}
