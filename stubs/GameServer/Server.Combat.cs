// Stand-in for the game's server: using what is in hand. Swings gather from nodes (Gathering,
// WeakSpot) and hurt what they meet, guns shoot along the aim (Weapons), bows, spears, thrown
// charges and rockets fly (Ranged, Server.Ranged.cs), food and medicine are taken, charges are laid
// and go off (Explosives), arrows stick and are picked up.
// No lag compensation: a bullet lands at once, the plainest way.
using System;
using System.Collections.Generic;
using GaldaLix.Shared;
using LiteNetLib.Utils;

namespace GaldaLix.GameServer
{
    public sealed partial class Server
    {
        sealed class Charge
        {
            public ChargeInfo Info;
            public double BlowsAt;
        }

        readonly Dictionary<int, Charge> _charges = new Dictionary<int, Charge>();
        readonly Dictionary<int, (StuckInfo Info, double Until)> _stuck = new Dictionary<int, (StuckInfo, double)>();
        int _nextShot = 1;

        void Action(Player p, NetDataReader r)
        {
            int slot = r.GetByte();
            p.Yaw = r.GetFloat();
            p.Pitch = Math.Clamp(r.GetFloat(), -89f, 89f);
            byte flags = r.GetByte();
            byte draw = r.GetByte();
            // The view times and aimed gaits are for lag compensation, which the stand-in does not do.
            if (p.Dead || p.Vehicle != 0 || (flags & ActionFlags.DrawStart) != 0) return;
            p.HeldSlot = slot;
            var item = slot < p.Inv.Slots.Length ? p.Inv.Slots[slot].Item : ItemId.None;
            if (slot < p.Inv.Slots.Length && p.Inv.Slots[slot].IsEmpty) item = ItemId.None;
            var def = Items.Get(item);
            // A little slack on the item's pace, for the network's jitter.
            if (Time < p.NextUse - 0.1) return;
            p.NextUse = Time + def.Cooldown;
            Aim.Direction(p.Yaw, p.Pitch, out float dx, out float dy, out float dz);
            switch (def.Use)
            {
                case ItemUse.Food:
                case ItemUse.Heal:
                case ItemUse.Drink:
                    Consume(p, slot, def);
                    break;
                case ItemUse.Explosive:
                    if ((flags & ActionFlags.Throw) != 0) Shoot(p, slot, item, def, dx, dy, dz, Ranged.DrawOf(draw));
                    else LayCharge(p, slot, item, dx, dy, dz);
                    break;
                case ItemUse.Ranged:
                    Shoot(p, slot, item, def, dx, dy, dz, Ranged.DrawOf(draw));
                    break;
                case ItemUse.Hammer:
                    break;
                default:
                    if (Ranged.Throwable(item) && (flags & ActionFlags.Throw) != 0) Shoot(p, slot, item, def, dx, dy, dz, Ranged.DrawOf(draw));
                    else Swing(p, item, def, dx, dy, dz);
                    break;
            }
        }

        void Consume(Player p, int slot, ItemDef def)
        {
            ref var s = ref p.Inv.Slots[slot];
            if (def.Use == ItemUse.Drink || def.Id == ItemId.WaterBottle)
            {
                if (s.Ammo <= 0) { Toast(p, "Фляга пуста"); return; }
                s.Ammo--;
                p.Thirst = Math.Min(100f, p.Thirst + Math.Max(def.Water, def.Restore));
                Fx(FxKind.Drink, p.Motor.X, p.Motor.Y, p.Motor.Z, p.Id);
            }
            else
            {
                if (def.Use == ItemUse.Heal) p.Hp = Math.Min(GameConfig.PlayerMaxHp, p.Hp + def.Restore);
                else p.Hunger = Math.Min(100f, p.Hunger + def.Restore);
                if (def.Water > 0f) p.Thirst = Math.Min(100f, p.Thirst + def.Water);
                if (--s.Count <= 0) s = default;
                Fx(def.Use == ItemUse.Heal ? FxKind.Heal : FxKind.Eat, p.Motor.X, p.Motor.Y, p.Motor.Z, p.Id);
            }
            p.InvDirty = p.StatsDirty = true;
        }

        // --- swings ---

        void Swing(Player p, ItemId item, ItemDef def, float dx, float dy, float dz)
        {
            if (!BurnFuel(p, item)) return;
            float reach = item == ItemId.None ? Gathering.Reach(item) : Gathering.WorldReach(item, def.Range);
            float ox = p.Motor.X, oy = p.EyeY, oz = p.Motor.Z;
            Fx(FxKind.Swing, ox, oy, oz, p.Id);
            float damage = item == ItemId.None ? 5f : def.PlayerDamage;
            if (HitBody(p, ox, oy, oz, dx, dy, dz, reach, damage, out _)) return;
            if (!World.Collision.Raycast(ox, oy, oz, dx, dy, dz, reach, out var hit) || hit.Solid == null) return;
            if (hit.Solid.Kind == SolidKind.Node && World.Nodes.TryGetValue(hit.Solid.EntityId, out var node))
                Gather(p, item, def, node, ox, oy, oz, dx, dy, dz, reach, hit);
            else if (hit.Solid.Kind == SolidKind.Structure && World.Structures.All.TryGetValue(hit.Solid.EntityId, out var s))
            {
                Fx(FxKind.HitStructure, hit.X, hit.Y, hit.Z, p.Id);
                BreakOrDamage(p, s, item == ItemId.None ? 1f : def.StructureDamage);
            }
            else if (hit.Solid.Kind == SolidKind.Vehicle && _vehicles.TryGetValue(-hit.Solid.EntityId, out var v))
                DamageVehicle(v, def.StructureDamage);
        }

        /// <summary>A tool that runs on fuel (Melee.FuelOf) burns one item of it from the bag for every
        /// Melee.FuelTicks swings; without any it does not start.</summary>
        bool BurnFuel(Player p, ItemId tool)
        {
            var fuel = Melee.FuelOf(tool);
            if (fuel == ItemId.None) return true;
            if (p.FuelTicks <= 0)
            {
                if (p.Inv.CountOf(fuel) <= 0) { Toast(p, Items.Get(tool).Name + " не заводится: нет горючего"); return false; }
                Take(p.Inv, fuel, 1);
                p.InvDirty = true;
                p.FuelTicks = Melee.FuelTicks;
            }
            p.FuelTicks--;
            return true;
        }

        /// <summary>A world barrel breaks open into the hitter's bag; the rest just take damage.</summary>
        void BreakOrDamage(Player p, Structure s, float damage)
        {
            if (Loot.IsBarrel(s.Kind) && s.Hp - damage <= 0f && World.Stocks.TryGetValue(s.Id, out var stock))
                foreach (var stack in stock.Slots) if (!stack.IsEmpty) { Give(p, stack); Gained(p, stack.Item, stack.Count, false); }
            DamageStructure(s, damage);
        }

        /// <summary>One swing's yield: the tool's bite, doubled on the weak spot, until the node falls.</summary>
        void Gather(Player p, ItemId tool, ItemDef def, Node node, float ox, float oy, float oz,
            float dx, float dy, float dz, float reach, RayHit hit)
        {
            var n = node.Spawn;
            int bite = Gathering.Bite(def, tool, n.Kind);
            Fx(FxKind.HitNode, hit.X, hit.Y, hit.Z, p.Id);
            if (bite <= 0) { Toast(p, Gathering.WrongToolHint(n.Kind)); return; }
            bool bonus = false;
            if (Gathering.Spots(tool, n.Kind) && WeakSpot.Has(n.Kind))
            {
                float toward = WeakSpot.Toward(in n, ox, oz);
                if (node.SpotSeq > 0 && WeakSpot.IsHit(in n, node.SpotAngle, node.SpotHeight, ox, oy, oz, dx, dy, dz, reach, WeakSpot.ServerSlack))
                {
                    bonus = true;
                    bite *= WeakSpot.Multiplier;
                    node.SpotSeq++;
                    WeakSpot.PickNear(in n, node.SpotSeq, node.SpotAngle, node.SpotHeight, toward, out node.SpotAngle, out node.SpotHeight);
                }
                else if (node.SpotSeq == 0)
                {
                    node.SpotSeq = 1;
                    WeakSpot.Pick(in n, node.SpotSeq, toward, out node.SpotAngle, out node.SpotHeight);
                }
                var w = Begin(S2C.NodeSpot);
                w.Put(n.Id);
                w.Put(node.SpotSeq);
                w.Put(node.SpotAngle);
                w.Put(node.SpotHeight);
                SendAll();
            }
            float maxHp = WorldGen.NodeHp(n.Kind);
            bite = (int)Math.Min(bite, Math.Ceiling(node.Hp));
            node.Hp -= bite;
            foreach (var (item, count) in Yield(n.Kind, bite))
            {
                Give(p, item, count);
                Gained(p, item, count, bonus);
            }
            if (node.Hp <= 0f)
            {
                World.SetAlive(node, false);
                node.RespawnAt = Time + GameConfig.NodeRespawnSeconds;
                Begin(S2C.NodeState).Put(n.Id);
                _w.Put(false);
                SendAll();
                if (n.Kind != NodeKind.Bush && n.Kind != NodeKind.Tree && World.Rng.NextDouble() < 0.5)
                    Give(p, Shared.Research.Currency, Shared.Research.ScrapOnBreak);
                return;
            }
            byte layer = Gathering.LayerAt(n.Kind, node.Hp, maxHp);
            if (layer != n.Layer)
            {
                World.SetLayer(node, layer);
                Begin(S2C.NodeLayer).Put(n.Id);
                _w.Put(layer);
                SendAll();
            }
        }

        /// <summary>What a bite of each kind of node gives. Ore veins give their ore with the
        /// stone around it; bushes give fibre.</summary>
        static IEnumerable<(ItemId, int)> Yield(NodeKind kind, int bite)
        {
            switch (kind)
            {
                case NodeKind.Tree: yield return (ItemId.Wood, bite); break;
                case NodeKind.Stone: yield return (ItemId.Stone, bite); break;
                case NodeKind.Metal: yield return (ItemId.MetalOre, Math.Max(1, bite / 2)); yield return (ItemId.Stone, bite / 2); break;
                case NodeKind.Sulfur: yield return (ItemId.SulfurOre, Math.Max(1, bite / 2)); yield return (ItemId.Stone, bite / 2); break;
                case NodeKind.Bush: yield return (ItemId.Cloth, bite); break;
            }
        }

        /// <summary>The nearest living player or animal along a ray takes the damage, a head
        /// headTimes as much; a dead animal is harvested instead. A shot's hit on flesh is told as
        /// a bullet's on the body or the head, a blow's as a hit.</summary>
        bool HitBody(Player by, float ox, float oy, float oz, float dx, float dy, float dz, float max, float damage, out float at,
            float headTimes = 2f, bool shot = false)
        {
            at = max;
            Player victim = null;
            bool head = false;
            foreach (var o in _players.Values)
            {
                if (o == by || o.Dead || o.Vehicle != 0) continue;
                float h = PlayerMotor.Height(in o.Motor);
                float d = RayCapsule(ox, oy, oz, dx, dy, dz, o.Motor.X, o.Motor.Y, o.Motor.Z, h, GameConfig.PlayerRadius + 0.1f);
                if (d < 0f || d > at) continue;
                at = d;
                victim = o;
                head = oy + dy * d > o.Motor.Y + h - Weapons.HeadZone;
            }
            Animal beast = null;
            foreach (var a in World.Animals.Values)
            {
                var pose = AnimalHits.PoseOf(a.Dead, false, a.State);
                if (!AnimalHits.RayOnGround(World.Field, a.Kind, a.Id, a.Male, pose, a.X, a.Y, a.Z, a.Yaw,
                    ox, oy, oz, dx, dy, dz, at, 0f, out float along, out var part) || along > at) continue;
                at = along;
                beast = a;
                victim = null;
                head = part == AnimalHitPart.Head;
            }
            var guard = GuardOnRay(ox, oy, oz, dx, dy, dz, ref at, out bool guardHead);
            if (guard != null) { victim = null; beast = null; head = guardHead; }
            // Nothing solid in between.
            if ((victim != null || beast != null || guard != null) && World.Collision.Raycast(ox, oy, oz, dx, dy, dz, at, out var wall, false, true)
                && wall.Distance < at - 0.05f) return false;
            float hx = ox + dx * at, hy = oy + dy * at, hz = oz + dz * at;
            if (guard != null)
            {
                Fx(Flesh(shot, head, FxKind.HitPlayer), hx, hy, hz, by.Id);
                HurtGuard(guard, by, damage, head, Items.Get(by.Held).Use == ItemUse.Melee);
                return true;
            }
            if (victim != null)
            {
                Fx(Flesh(shot, head, FxKind.HitPlayer), hx, hy, hz, by.Id);
                Hurt(victim, damage * (head ? headTimes : 1f) * (1f - Items.Protection(victim.Wear)), "Вас убил " + by.Name);
                return true;
            }
            if (beast == null) return false;
            if (beast.Dead) { Harvest(by, beast, hx, hy, hz); return true; }
            Fx(Flesh(shot, head, FxKind.HitAnimal), hx, hy, hz, by.Id);
            World.Hurt(beast, damage * (head ? headTimes : 1f), ox, oz, Time);
            return true;
        }

        static FxKind Flesh(bool shot, bool head, FxKind blow) => !shot ? blow : head ? FxKind.BulletHead : FxKind.BulletBody;

        /// <summary>A bullet's mark on what it struck in the world.</summary>
        static FxKind BulletOn(RayHit hit) => hit.Solid == null ? FxKind.BulletDirt
            : hit.Solid.Kind == SolidKind.Node ? FxKind.BulletWood
            : hit.Solid.Kind == SolidKind.Vehicle ? FxKind.BulletMetal : FxKind.BulletStone;

        void Harvest(Player p, Animal a, float x, float y, float z)
        {
            Fx(FxKind.Harvest, x, y, z, p.Id);
            var knife = p.Held == ItemId.BoneKnife;
            Give(p, ItemId.RawMeat, knife ? 3 : 2);
            Give(p, ItemId.Bone, 5);
            Give(p, a.Harvests % 2 == 0 ? ItemId.Hide : ItemId.AnimalFat, knife ? 2 : 1);
            Gained(p, ItemId.RawMeat, knife ? 3 : 2, false);
            if (++a.Harvests >= 5) a.GoneAt = Time;
        }

        /// <summary>Distance along a unit ray to an upright capsule standing on (x, y, z), or -1.</summary>
        static float RayCapsule(float ox, float oy, float oz, float dx, float dy, float dz,
            float x, float y, float z, float height, float radius)
        {
            // Closest approach in the horizontal plane, then the height band there.
            float fx = x - ox, fz = z - oz;
            float flat = dx * dx + dz * dz;
            float t = flat > 1e-6f ? (fx * dx + fz * dz) / flat : 0f;
            if (t < 0f) return -1f;
            float cx = ox + dx * t - x, cz = oz + dz * t - z;
            float miss = cx * cx + cz * cz;
            if (miss > radius * radius) return -1f;
            t -= MathF.Sqrt((radius * radius - miss) / Math.Max(flat, 1e-6f));
            t = Math.Max(t, 0f);
            float hy = oy + dy * t;
            return hy >= y && hy <= y + height ? t : -1f;
        }

        // --- shots ---

        void Shoot(Player p, int slot, ItemId item, ItemDef def, float dx, float dy, float dz, float draw)
        {
            ref var s = ref p.Inv.Slots[slot];
            var gun = Weapons.Get(item);
            var launch = Ranged.Get(item);
            if (gun != null)
            {
                if (s.Ammo <= 0) { Toast(p, "Нужно перезарядить"); return; }
                if (gun.Flare && FlaresUp(p) >= Flares.MaxPerPlayer) { Toast(p, "Ваша ракета ещё в воздухе"); return; }
                s.Ammo--;
            }
            else if (launch != null && launch.ThrowsSelf)
            {
                if (--s.Count <= 0) s = default;
            }
            else if (def.Ammo != ItemId.None)
            {
                if (p.Inv.CountOf(def.Ammo) < 1) { Toast(p, "Нет боеприпасов: " + Items.Get(def.Ammo).Name); return; }
                Take(p.Inv, def.Ammo, 1);
            }
            p.InvDirty = true;
            p.HostileUntil = Time + TurretRules.HostileSeconds;
            float ox = p.Motor.X, oy = p.EyeY, oz = p.Motor.Z;
            Fx(Ranged.IsArrow(item) ? FxKind.BowShot : FxKind.Shot, ox, oy, oz, p.Id);
            if (gun != null && gun.Flare) { LaunchFlare(p, ox, oy, oz, dx, dy, dz); return; }
            if (launch != null || gun != null && gun.Projectile) { Launch(p, item, gun, launch, draw); return; }
            int pellets = gun != null ? Math.Max(1, gun.Pellets) : 1;
            float range = Math.Max(def.Range, 10f);
            for (int i = 0; i < pellets; i++)
            {
                float sx = dx, sy = dy, sz = dz;
                if (gun != null)
                    Weapons.Scatter(p.Yaw, p.Pitch, Weapons.Spread(gun, p.Aiming, false, p.Motor.Crouched),
                        World.Rng.NextDouble(), World.Rng.NextDouble(), out sx, out sy, out sz);
                float damage = gun != null ? Weapons.BulletDamage(def, gun, 10f, false) : def.PlayerDamage;
                ShotLine(p, item, gun, ox, oy, oz, sx, sy, sz, range, damage);
            }
        }

        void ShotLine(Player p, ItemId item, WeaponStats gun, float ox, float oy, float oz,
            float dx, float dy, float dz, float range, float damage)
        {
            if (HitBody(p, ox, oy, oz, dx, dy, dz, range, damage, out _, gun?.HeadshotMultiplier ?? 2f, true)) return;
            if (!World.Collision.Raycast(ox, oy, oz, dx, dy, dz, range, out var hit)) return;
            Fx(BulletOn(hit), hit.X, hit.Y, hit.Z, p.Id);
            Struck(p, hit, Items.Get(item).StructureDamage, damage);
        }

        /// <summary>What a round does to the structure or vehicle it struck.</summary>
        void Struck(Player p, RayHit hit, float structureDamage, float damage)
        {
            if (hit.Solid != null && hit.Solid.Kind == SolidKind.Structure && World.Structures.All.TryGetValue(hit.Solid.EntityId, out var s))
                BreakOrDamage(p, s, structureDamage);
            else if (hit.Solid != null && hit.Solid.Kind == SolidKind.Vehicle && _vehicles.TryGetValue(-hit.Solid.EntityId, out var v))
                DamageVehicle(v, damage * 0.5f);
        }

        void PickupStuck(Player p, int id)
        {
            if (!_stuck.TryGetValue(id, out var s)) return;
            float ex = s.Info.X - p.Motor.X, ez = s.Info.Z - p.Motor.Z;
            if (ex * ex + ez * ez > (Ranged.PickupReach + 2f) * (Ranged.PickupReach + 2f)) return;
            _stuck.Remove(id);
            Begin(S2C.StuckRemove).Put(id);
            SendAll();
            Give(p, s.Info.Returns, 1);
            Gained(p, s.Info.Returns, 1, false);
        }

        void Reload(Player p, int slot)
        {
            if (slot >= p.Inv.Slots.Length) return;
            ref var s = ref p.Inv.Slots[slot];
            var def = Items.Get(s.Item);
            int room = Weapons.MagSize(s.Item) - s.Ammo;
            if (s.IsEmpty || room <= 0 || def.Ammo == ItemId.None) return;
            int took = Math.Min(room, p.Inv.CountOf(def.Ammo));
            if (took <= 0) { Toast(p, "Нет патронов: " + Items.Get(def.Ammo).Name); return; }
            s.Ammo += took;
            Take(p.Inv, def.Ammo, took);
            p.InvDirty = true;
            Fx(FxKind.Reload, p.Motor.X, p.Motor.Y, p.Motor.Z, p.Id);
        }

        // --- charges and blasts ---

        void LayCharge(Player p, int slot, ItemId item, float dx, float dy, float dz)
        {
            if (Explosives.Get(item) == null) return;
            if (slot >= 0)
            {
                ref var s = ref p.Inv.Slots[slot];
                if (--s.Count <= 0) s = default;
                p.InvDirty = true;
            }
            float ox = p.Motor.X, oy = p.EyeY, oz = p.Motor.Z, reach = Explosives.PlaceReach + 4f;
            float x = ox + dx * reach, y = oy + dy * reach, z = oz + dz * reach;
            float nx = 0f, ny = 1f, nz = 0f;
            if (World.Collision.Raycast(ox, oy, oz, dx, dy, dz, reach, out var hit))
            {
                x = hit.X; y = hit.Y; z = hit.Z;
                Explosives.SurfaceNormal(hit.Solid, World.Field, x, y, z, dx, dy, dz, out nx, out ny, out nz);
            }
            else y = World.GroundAt(x, z);
            PutCharge(p, item, x, y, z, nx, ny, nz, 0);
        }

        /// <summary>A charge lying at a point with its fuse burning; projectile names the flight
        /// it came down from, if it was thrown.</summary>
        void PutCharge(Player p, ItemId item, float x, float y, float z, float nx, float ny, float nz, int projectile)
        {
            var info = new ChargeInfo
            {
                Id = _nextShot++, Owner = p.Id, Item = item, X = x, Y = y, Z = z, NX = nx, NY = ny, NZ = nz,
                Fuse = Explosives.FuseFor(Explosives.Get(item), World.Rng.NextDouble())
            };
            info.Projectile = projectile != 0 ? projectile : info.Id;
            _charges[info.Id] = new Charge { Info = info, BlowsAt = Time + info.Fuse };
            info.Write(Begin(S2C.ChargeAdd));
            SendAll();
        }

        void StepCharges()
        {
            List<Charge> due = null;
            foreach (var c in _charges.Values) if (Time >= c.BlowsAt) (due ??= new List<Charge>()).Add(c);
            if (due == null) return;
            foreach (var c in due)
            {
                _charges.Remove(c.Info.Id);
                var w = Begin(S2C.ChargeRemove);
                w.Put(c.Info.Id);
                w.Put((byte)0);
                SendAll();
                var stats = Explosives.Get(c.Info.Item);
                _players.TryGetValue(c.Info.Owner, out var owner);
                Fx(c.Info.Item == ItemId.BlastCharge ? FxKind.HeavyExplosion : FxKind.Explosion, c.Info.X, c.Info.Y, c.Info.Z, c.Info.Owner);
                Blast(owner, stats.Blast, c.Info.X, c.Info.Y, c.Info.Z, stats);
            }
        }

        /// <summary>Blast damage by distance on structures, players and animals around a point.</summary>
        void Blast(Player by, WeaponStats w, float x, float y, float z, ChargeStats charge = null)
        {
            if (charge == null) Fx(FxKind.Explosion, x, y, z, by?.Id ?? 0);
            var hits = new List<(Structure, float)>();
            Structure nearest = null;
            float nearestD = float.MaxValue;
            foreach (var s in World.Structures.All.Values)
            {
                float d = MathF.Sqrt((s.X - x) * (s.X - x) + (s.Y - y) * (s.Y - y) + (s.Z - z) * (s.Z - z));
                if (d >= Weapons.StructureRadius(w) + 1.5f) continue;
                if (d < nearestD) { nearestD = d; nearest = s; }
                hits.Add((s, d));
            }
            foreach (var (s, d) in hits)
            {
                float damage = charge != null ? Explosives.StructureDamage(charge, s.Kind, s.Grade, d, s == nearest && d < 2f)
                    : Weapons.BlastStructureDamage(w, s.Kind, s.Grade, d);
                if (World.Structures.All.ContainsKey(s.Id)) DamageStructure(s, damage);
            }
            foreach (var p in new List<Player>(_players.Values))
            {
                float d = MathF.Sqrt((p.Motor.X - x) * (p.Motor.X - x) + (p.Motor.Y + 1f - y) * (p.Motor.Y + 1f - y) + (p.Motor.Z - z) * (p.Motor.Z - z));
                Hurt(p, Weapons.BlastPlayerDamage(w, d), by != null ? "Вас подорвал " + by.Name : "Вы погибли от взрыва");
            }
            foreach (var a in World.Animals.Values)
            {
                float d = MathF.Sqrt((a.X - x) * (a.X - x) + (a.Z - z) * (a.Z - z));
                if (a.Dead || d >= w.SplashRadius) continue;
                World.Hurt(a, Weapons.BlastPlayerDamage(w, d), x, z, Time);
            }
        }
    }
}
