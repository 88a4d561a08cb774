// Stand-in for the game's server: the world it holds, made by the shared world code the same way
// GameClient.ReadWelcome rebuilds it, so both sides collide against the same solids.
using System;
using System.Collections.Generic;
using GaldaLix.Shared;
using LiteNetLib.Utils;

namespace GaldaLix.GameServer
{
    public sealed class Node
    {
        public NodeSpawn Spawn;
        public Solid Solid;
        public float Hp;
        public bool Alive = true;
        public double RespawnAt;
        // The weak spot shown on it, if any: its sequence number and surface point.
        public int SpotSeq;
        public float SpotAngle, SpotHeight;
    }

    public sealed class Animal
    {
        public int Id;
        public AnimalKind Kind;
        public float X, Y, Z, Yaw, Hp;
        public AnimalState State;
        public bool Male;
        public float ToX, ToZ, Wait;
        public double GoneAt;
        public int Harvests;
        public Solid[] Solids;
        public bool SolidsIn;
        // A flight: from where, since when. The player it has noticed, and when it may bite again.
        public float FromX, FromZ;
        public double FledAt;
        public int Noticed;
        public double NextBite;
        public bool Dead => State == AnimalState.Dead;
        public bool Fleeing(double now) => State == AnimalState.Flee && now < FledAt + World.FleeSeconds;
    }

    public sealed class World
    {
        public const int AnimalCount = 24;
        public const float AnimalHp = 100f;
        /// <summary>How long a flight lasts, the first part of it at a run and the rest at the
        /// tired pace; and within what a chase goes at a run rather than a trot.</summary>
        public const float FleeSeconds = 8f, SpentSeconds = 4f, ChargeRange = 12f;

        public readonly int Seed;
        public readonly HeightField Field;
        public readonly CollisionWorld Collision;
        public readonly StructureTable Structures;
        public readonly Dictionary<int, Node> Nodes = new Dictionary<int, Node>();
        public readonly List<MonumentLayout> Monuments = new List<MonumentLayout>();
        /// <summary>The stock of every structure that holds one, by structure id.</summary>
        public readonly Dictionary<int, Inventory> Stocks = new Dictionary<int, Inventory>();
        public readonly Dictionary<int, OvenState> Ovens = new Dictionary<int, OvenState>();
        public readonly Dictionary<int, Animal> Animals = new Dictionary<int, Animal>();
        /// <summary>A wreck's door or trunk, by id, and the box it hides.</summary>
        public readonly Dictionary<int, int> WreckBoxBehind = new Dictionary<int, int>();
        public readonly Random Rng;
        int _nextStructure = 1, _nextAnimal = 1;
        readonly List<(AnimalKind Kind, double At)> _unborn = new List<(AnimalKind, double)>();

        public World(int seed)
        {
            Seed = seed;
            Rng = new Random(seed);
            Field = new HeightField(seed);
            // The placement is found on the untouched field, then everything is built in the
            // order the client follows: ruins and scenery, nodes, structures, monuments.
            var place = Shared.Monuments.FindWarehouseSite(Field);
            var layout = Shared.Monuments.Build(in place);
            var showcase = Shared.Monuments.Build(ShowcaseLayout.FindSite(Field, new[] { layout }));
            var roadside = Wrecks.RoadsideSpots(Field);
            Collision = new CollisionWorld(Field);
            Ruins.AddSolids(Field, Collision);
            Scenery.AddSolids(Field, Collision);
            Structures = new StructureTable(Collision);
            foreach (var n in WorldGen.GenerateNodes(Field))
            {
                // Nodes under the monument's levelled ground would float or sink.
                if (layout.Contains(n.X, n.Z, Shared.Monuments.Blend + 4f) || showcase.Contains(n.X, n.Z, Shared.Monuments.Blend + 4f)) continue;
                var node = new Node { Spawn = n, Hp = WorldGen.NodeHp(n.Kind), Solid = Build.MakeNodeSolid(n) };
                Nodes[n.Id] = node;
                Collision.Add(node.Solid);
            }
            // As GameClient.ReadMonuments builds them, in the order they are sent.
            foreach (var m in new[] { layout, showcase })
            {
                Shared.Monuments.Flatten(Field, m);
                Ruins.RemoveUnder(Field, Collision, m);
                Scenery.RemoveUnder(Field, Collision, m);
                foreach (var solid in m.MakeSolids(-1 - Monuments.Count)) Collision.Add(solid);
                if (m.Place.Kind == MonumentKind.Showcase) ShowcaseLayout.AddFoliageSolids(in m.Place, Collision);
                Monuments.Add(m);
            }

            foreach (var p in LootSpots.Generate(Field))
                if (!layout.Contains(p.X, p.Z, 6f) && !showcase.Contains(p.X, p.Z, 6f)) AddLoot(p.Kind, p.X, p.Y, p.Z, p.Facing);
            foreach (var c in layout.Loot)
                AddLoot(c.Military ? StructureKind.MilitaryCrate : StructureKind.Crate, c.X, c.Y, c.Z, c.Facing);
            foreach (var p in layout.Pickups) AddLoot(p.Kind, p.X, p.Y, p.Z, p.Facing);
            foreach (var (x, z, facing) in roadside)
                if (!layout.Contains(x, z, 8f) && !showcase.Contains(x, z, 8f) && Field.Sample(x, z) > GameConfig.SeaLevel) AddWreck(x, z, facing);
            foreach (var s in layout.Smelters)
            {
                var st = Add(StructureKind.Smelter, s.X, s.Y, s.Z, s.Facing, 0);
                st.Variant = s.Profile;
                Stocks[st.Id] = new Inventory(SmelterRules.Slots);
            }
            for (int i = 0; i < AnimalCount; i++) SpawnAnimal((AnimalKind)(i % 4), null);
        }

        public Structure Add(StructureKind kind, float x, float y, float z, byte edge, int owner) =>
            Add(new Structure { Kind = kind, Cx = Build.CellOf(x), Cz = Build.CellOf(z), Edge = edge, X = x, Y = y, Z = z, Owner = owner });

        /// <summary>Adds a placed structure: a new id, full hit points, and a stock if it holds one.</summary>
        public Structure Add(Structure s)
        {
            s.Id = _nextStructure++;
            s.Hp = StructureDefs.MaxHp(s.Kind, s.Grade);
            Structures.Add(s);
            int slots = Crafting.ContainerSlots(s.Kind);
            if (slots > 0) Stocks[s.Id] = new Inventory(slots);
            if (Crafting.IsOven(s.Kind)) Ovens[s.Id] = new OvenState();
            return s;
        }

        void AddLoot(StructureKind kind, float x, float y, float z, byte facing)
        {
            var s = Add(kind, x, y, z, facing, 0);
            if (!Loot.IsWorldLoot(kind)) return;
            var stock = new Inventory(12);
            foreach (var stack in StockFor(kind)) stock.AddStack(stack);
            Stocks[s.Id] = stock;
        }

        /// <summary>A wreck as the shared wreck code lays it out: a car of the roadside set, each part
        /// at its pivot, the boxes behind their gates by their chances, loot rolled for what holds it.</summary>
        void AddWreck(float x, float z, byte facing)
        {
            byte variant = (byte)WreckSets.Pick(WreckSets.For("roadside"), WreckSize.Car, Rng.Next());
            float y = Field.Sample(x, z);
            var kinds = new List<(StructureKind, int)> { (StructureKind.WreckCar, 0) };
            foreach (var k in Wrecks.PartsOf(variant)) kinds.Add((k, 0));
            if (Rng.NextDouble() < Wrecks.TrunkBoxChance) kinds.Add((StructureKind.WreckTrunkBox, 0));
            if (Rng.NextDouble() < Wrecks.CabinBoxChance) kinds.Add((StructureKind.WreckCabinBox, 0));
            for (int i = 0; i < Wrecks.StashCount(variant); i++) kinds.Add((StructureKind.WreckStash, i));
            var parts = new Dictionary<StructureKind, int>();
            foreach (var (k, index) in kinds)
            {
                if (!Wrecks.Layout(variant, k, index, false, out float lx, out float ly, out float lz, out _, out _, out _, out _, out _, out _)) continue;
                Wrecks.Rotate(facing, lx, lz, out float ox, out float oz);
                var s = Add(new Structure { Kind = k, Variant = variant, Level = (byte)index, Edge = facing,
                    X = x + ox, Y = y + ly, Z = z + oz, Cx = Build.CellOf(x + ox), Cz = Build.CellOf(z + oz) });
                parts[k] = s.Id;
                if (Wrecks.HoldsLoot(k))
                {
                    var stock = new Inventory(12);
                    foreach (var stack in Wrecks.Roll(k, Rng)) stock.AddStack(stack);
                    Stocks[s.Id] = stock;
                }
                if (Wrecks.IsBox(k) && parts.TryGetValue(Wrecks.GateOf(variant, k), out int gate)) WreckBoxBehind[gate] = s.Id;
            }
        }

        /// <summary>No shared table holds barrel and crate loot: the plainest finds for each.</summary>
        List<ItemStack> StockFor(StructureKind kind)
        {
            if (kind == StructureKind.MilitaryCrate) return Airdrops.Table.Roll(Rng);
            if (kind == StructureKind.Crate) return MonumentLoot.Guard.Roll(Rng);
            // A recycler is a machine, not a find: it waits empty for what players bring.
            if (kind == StructureKind.Recycler) return new List<ItemStack>();
            var list = new List<ItemStack> { new ItemStack { Item = ItemId.Scrap, Count = Rng.Next(2, 6) } };
            if (kind == StructureKind.FuelBarrel) list.Add(new ItemStack { Item = ItemId.LowGradeFuel, Count = Rng.Next(5, 15) });
            else if (kind == StructureKind.FoodCrate) list.Add(new ItemStack { Item = ItemId.CannedFood, Count = Rng.Next(1, 3) });
            else list.Add(new ItemStack { Item = ItemId.MetalFragments, Count = Rng.Next(5, 20) });
            return list;
        }

        public List<Structure> Remove(int id)
        {
            var fell = Structures.Remove(id);
            Stocks.Remove(id);
            Ovens.Remove(id);
            return fell;
        }

        public float GroundAt(float x, float z) => Collision.GroundHeight(x, z, 500f);

        /// <summary>A dry spot with room to stand, away from the monument.</summary>
        public void FindSpawn(Random rng, out float x, out float y, out float z)
        {
            for (int i = 0; i < 4000; i++)
            {
                x = (float)(rng.NextDouble() * 2 - 1) * 250f;
                z = (float)(rng.NextDouble() * 2 - 1) * 250f;
                float h = Field.Sample(x, z);
                if (h < 2f || h > 25f || FreshWater.PondAt(Field.Ponds, x, z, 2f) >= 0) continue;
                float px = x, pz = z;
                if (Monuments.Exists(m => m.Contains(px, pz, 10f))) continue;
                y = GroundAt(x, z);
                if (y < 1.5f || !Collision.FitsPlayer(x, y, z)) continue;
                return;
            }
            x = 0f; z = 0f; y = GroundAt(0f, 0f);
        }

        public void WriteNodes(NetDataWriter w)
        {
            w.Put(Nodes.Count);
            foreach (var n in Nodes.Values)
            {
                w.Put(n.Spawn.Id);
                w.Put((byte)n.Spawn.Kind);
                w.Put(n.Spawn.X);
                w.Put(n.Spawn.Y);
                w.Put(n.Spawn.Z);
                w.Put(n.Alive);
            }
        }

        public void WriteStructures(NetDataWriter w, double now)
        {
            w.Put(Structures.All.Count);
            foreach (var s in Structures.All.Values) GameClient.WriteStructure(w, s, EditLeft(s, now));
        }

        public static float EditLeft(Structure s, double now) => (float)Math.Max(0, s.EditUntil - now);

        public void WriteMonuments(NetDataWriter w)
        {
            w.Put((byte)Monuments.Count);
            foreach (var m in Monuments) MonumentLayout.Write(w, in m.Place);
        }

        /// <summary>Rebuilds a node's solid for a new layer, as the client does.</summary>
        public void SetLayer(Node n, byte layer)
        {
            if (n.Spawn.Layer == layer) return;
            n.Spawn.Layer = layer;
            if (n.Alive) Collision.Remove(n.Solid);
            n.Solid = Build.MakeNodeSolid(n.Spawn);
            if (n.Alive) Collision.Add(n.Solid);
        }

        public void SetAlive(Node n, bool alive)
        {
            if (n.Alive == alive) return;
            n.Alive = alive;
            n.SpotSeq = 0;
            if (alive)
            {
                n.Hp = WorldGen.NodeHp(n.Spawn.Kind);
                n.Spawn.Layer = 0;
                n.Solid = Build.MakeNodeSolid(n.Spawn);
                Collision.Add(n.Solid);
            }
            else Collision.Remove(n.Solid);
        }

        public Animal SpawnAnimal(AnimalKind kind, Player near)
        {
            float x, z;
            if (near != null)
            {
                Aim.Direction(near.Yaw, 0f, out float dx, out _, out float dz);
                x = near.Motor.X + dx * 6f;
                z = near.Motor.Z + dz * 6f;
            }
            else FindSpawn(Rng, out x, out _, out z);
            return Born(kind, x, z);
        }

        Animal Born(AnimalKind kind, float x, float z)
        {
            float y = GroundAt(x, z);
            var a = new Animal
            {
                Id = _nextAnimal++, Kind = kind, X = x, Y = y, Z = z, ToX = x, ToZ = z,
                Yaw = (float)Rng.NextDouble() * 360f, Hp = AnimalHp, Male = Rng.Next(2) == 0,
                Solids = Shared.Animals.MakeSolids(kind, 0)
            };
            a.Solids = Shared.Animals.MakeSolids(kind, a.Id);
            Animals[a.Id] = a;
            return a;
        }

        /// <summary>Living animals keep to a flight, at a run until spent and then at their tired
        /// pace; chase what they are set on (a trot from afar, a run close in), face what they
        /// watch or bite, and otherwise wander between nearby points at a walk. The dead lie until
        /// harvested or left too long, and others are born to keep the count, out of the players'
        /// sight (Senses.InView).</summary>
        public void StepAnimals(float dt, double now, IEnumerable<Player> players)
        {
            List<int> gone = null;
            foreach (var a in Animals.Values)
            {
                if (a.Dead)
                {
                    if (now >= a.GoneAt) (gone ??= new List<int>()).Add(a.Id);
                    continue;
                }
                var def = Shared.Animals.Get(a.Kind);
                float dx = a.ToX - a.X, dz = a.ToZ - a.Z, d = MathF.Sqrt(dx * dx + dz * dz);
                switch (a.State)
                {
                    case AnimalState.Flee when a.Fleeing(now):
                    {
                        float ax = a.X - a.FromX, az = a.Z - a.FromZ, away = Math.Max(MathF.Sqrt(ax * ax + az * az), 0.01f);
                        Move(a, a.X + ax / away * 10f, a.Z + az / away * 10f, now - a.FledAt < SpentSeconds ? def.RunSpeed : def.TiredSpeed, dt);
                        continue;
                    }
                    case AnimalState.Flee:
                        a.State = AnimalState.Graze;
                        a.ToX = a.X;
                        a.ToZ = a.Z;
                        continue;
                    case AnimalState.Chase:
                        Move(a, a.ToX, a.ToZ, d > ChargeRange ? def.TrotSpeed : def.RunSpeed, dt);
                        continue;
                    case AnimalState.Alert:
                    case AnimalState.Attack:
                        if (d > 0.01f) a.Yaw = MathF.Atan2(dx, dz) * 180f / MathF.PI;
                        continue;
                }
                if (d < 0.5f)
                {
                    a.State = AnimalState.Graze;
                    a.Wait -= dt;
                    if (a.Wait > 0f) continue;
                    a.Wait = 3f + (float)Rng.NextDouble() * 6f;
                    float tx = a.X + (float)(Rng.NextDouble() * 2 - 1) * 15f, tz = a.Z + (float)(Rng.NextDouble() * 2 - 1) * 15f;
                    if (Field.Sample(tx, tz) > 1.5f && Math.Abs(tx) < 380f && Math.Abs(tz) < 380f) { a.ToX = tx; a.ToZ = tz; }
                    continue;
                }
                a.State = AnimalState.Wander;
                Move(a, a.ToX, a.ToZ, def.WalkSpeed, dt);
            }
            if (gone != null)
                foreach (var id in gone)
                {
                    var a = Animals[id];
                    Animals.Remove(id);
                    if (a.SolidsIn) Shared.Animals.RemoveSolids(Collision, a.Solids);
                    _unborn.Add((a.Kind, now));
                }
            for (int i = _unborn.Count - 1; i >= 0; i--)
            {
                if (now < _unborn[i].At) continue;
                FindSpawn(Rng, out float x, out _, out float z);
                bool seen = false;
                foreach (var p in players)
                    seen |= !p.Dead && Senses.InView(p.Yaw, p.Motor.X, p.Motor.Z, x, z);
                // A spot in someone's sight waits and is placed anew.
                if (seen) _unborn[i] = (_unborn[i].Kind, now + Senses.SpawnRetrySeconds);
                else
                {
                    Born(_unborn[i].Kind, x, z);
                    _unborn.RemoveAt(i);
                }
            }
        }

        /// <summary>A step toward a point at a pace, facing it; the sea stops it.</summary>
        void Move(Animal a, float tx, float tz, float speed, float dt)
        {
            float dx = tx - a.X, dz = tz - a.Z, d = MathF.Sqrt(dx * dx + dz * dz);
            if (d < 0.01f) return;
            a.Yaw = MathF.Atan2(dx, dz) * 180f / MathF.PI;
            float step = Math.Min(d, speed * dt), x = a.X + dx / d * step, z = a.Z + dz / d * step;
            if (Field.Sample(x, z) < GameConfig.SeaLevel + 0.5f || Math.Abs(x) > GameConfig.WorldHalfSize - 10f || Math.Abs(z) > GameConfig.WorldHalfSize - 10f) return;
            a.X = x;
            a.Z = z;
            a.Y = Field.Sample(a.X, a.Z);
            Shared.Animals.PlaceSolids(Collision, a.Solids, a.SolidsIn, a.Kind, a.X, a.Y, a.Z, a.Yaw);
            a.SolidsIn = true;
        }

        /// <summary>A hurt animal dies when its health is gone, and otherwise runs from where the
        /// harm came.</summary>
        public void Hurt(Animal a, float damage, float fromX, float fromZ, double now)
        {
            if (a.Dead || damage <= 0f) return;
            a.Hp -= damage;
            if (a.Hp <= 0f) Kill(a, now);
            else Scare(a, fromX, fromZ, now);
        }

        public void Scare(Animal a, float fromX, float fromZ, double now)
        {
            a.State = AnimalState.Flee;
            a.FromX = fromX;
            a.FromZ = fromZ;
            a.FledAt = now;
        }

        public void Kill(Animal a, double now)
        {
            a.State = AnimalState.Dead;
            a.Hp = 0f;
            a.GoneAt = now + 300;
            if (a.SolidsIn) Shared.Animals.RemoveSolids(Collision, a.Solids);
            a.SolidsIn = false;
        }

        /// <summary>The flags as one player receives them: Noticed when the animal has noticed them.</summary>
        public byte AnimalFlags(Animal a, Player to) => (byte)((a.Male ? Shared.AnimalFlags.Male : 0)
            | (a.Dead ? Shared.AnimalFlags.Dead : 0) | (a.Hp < AnimalHp && !a.Dead ? Shared.AnimalFlags.Hurt : 0)
            | (!a.Dead && a.Noticed == to.Id ? Shared.AnimalFlags.Noticed : 0));
    }
}
