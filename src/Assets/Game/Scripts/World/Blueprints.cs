/*
 * Tracks which crafting recipes and tech-tree nodes one owner has unlocked, plus an Open switch
 * that makes everything count as unlocked, and serialises that state with LiteNetLib. Every change
 * bumps Version, so anyone holding an older Version can tell the state has changed. Recipe-kind
 * tech nodes store nothing of their own and defer to the recipe flags. Research holds scrap costs,
 * research times and a sorted list of researchable recipes.
 */
using System;
using System.Collections.Generic;
using LiteNetLib.Utils;

namespace GaldaLix.Shared
{
    public sealed class Blueprints
    {
        /// <summary>
        /// Indexed by recipe id. The array sizes come from Items.Recipes and TechTree.IdCount at
        /// construction.
        /// </summary>
        private readonly bool[] _known = new bool[Items.Recipes.Length];
        private readonly bool[] _nodes = new bool[TechTree.IdCount];
        private bool _open;

        public int Version { get; private set; }

        public bool Open
        {
            get => _open;
            set { if (_open != value) { _open = value; Version++; } }
        }

        /// <summary>
        /// Tier 0 and below are always known; out-of-range ids count as unknown.
        /// </summary>
        public bool Knows(Recipe r)
            => r.Tier <= 0 || _open || (r.Id >= 0 && r.Id < _known.Length && _known[r.Id]);

        public bool Unlocked(TechNode n)
        {
            if (n == null)
            {
                return false;
            }
            return n.Kind == TechKind.Recipe ? Knows(n.Recipe) : n.AlwaysOpen || _open || (n.Id < _nodes.Length && _nodes[n.Id]);
        }

        public bool Unlocked(int nodeId) => Unlocked(TechTree.Get(nodeId));

        /// <summary>
        /// Returns false for unknown ids and for nodes already unlocked by any route, including
        /// Open and AlwaysOpen.
        /// </summary>
        public bool Unlock(int nodeId)
        {
            TechNode n = TechTree.Get(nodeId);
            if (n == null || Unlocked(n))
            {
                return false;
            }
            if (n.Kind == TechKind.Recipe)
            {
                return Learn(n.Recipe);
            }
            _nodes[n.Id] = true;
            Version++;
            return true;
        }

        /// <summary>
        /// Lists only node flags that were set explicitly, not nodes open through AlwaysOpen, Open
        /// or recipes.
        /// </summary>
        public List<int> NodeIds()
        {
            var ids = new List<int>();
            for (int i = 0; i < _nodes.Length; i++)
            {
                if (_nodes[i])
                {
                    ids.Add(i);
                }
            }
            return ids;
        }

        /// <summary>
        /// Sets a node flag without checking Unlocked and bumps Version even if the flag was
        /// already set. Recipe-kind and unknown ids are ignored.
        /// </summary>
        public void RestoreNode(int nodeId)
        {
            TechNode n = TechTree.Get(nodeId);
            if (n == null || n.Kind == TechKind.Recipe)
            {
                return;
            }
            _nodes[n.Id] = true;
            Version++;
        }

        /// <summary>
        /// Copies set flags one way into other; Open is not copied. If this knows recipes 2 and 5
        /// and other knows 5, it returns 1 and bumps other.Version once.
        /// </summary>
        public int ShareInto(Blueprints other)
        {
            int shared = 0;
            for (int i = 0; i < _known.Length; i++)
            {
                if (_known[i] && !other._known[i])
                {
                    other._known[i] = true;
                    shared++;
                }
            }
            for (int i = 0; i < _nodes.Length; i++)
            {
                if (_nodes[i] && !other._nodes[i])
                {
                    other._nodes[i] = true;
                    shared++;
                }
            }
            if (shared > 0)
            {
                other.Version++;
            }
            return shared;
        }

        public bool Knows(int recipeId) => recipeId >= 0 && recipeId < Items.Recipes.Length
                                                         && Knows(Items.Recipes[recipeId]);

        /// <summary>
        /// Also returns false when Knows is already true through tier 0 or Open, so learning while
        /// Open stores nothing.
        /// </summary>
        public bool Learn(int recipeId)
        {
            if (recipeId < 0 || recipeId >= _known.Length || Knows(recipeId))
            {
                return false;
            }
            _known[recipeId] = true;
            Version++;
            return true;
        }

        /// <summary>
        /// Sets every recipe flag and every non-recipe node, then bumps Version once.
        /// </summary>
        public void LearnAll()
        {
            for (int i = 0; i < _known.Length; i++)
            {
                _known[i] = true;
            }
            foreach (TechNode n in TechTree.All)
            {
                if (n.Kind != TechKind.Recipe)
                {
                    _nodes[n.Id] = true;
                }
            }
            Version++;
        }

        /// <summary>
        /// Clears the learned flags but leaves Open unchanged.
        /// </summary>
        public void Clear()
        {
            Array.Clear(_known, 0, _known.Length);
            Array.Clear(_nodes, 0, _nodes.Length);
            Version++;
        }

        /// <summary>
        /// Counts researchable recipes that Knows accepts, so Open makes it count all of them.
        /// LearnedIds differs because it reads only stored flags.
        /// </summary>
        public int LearnedCount
        {
            get
            {
                int n = 0;
                foreach (Recipe r in Items.Recipes)
                {
                    if (Research.IsResearchable(r) && Knows(r))
                    {
                        n++;
                    }
                }
                return n;
            }
        }

        public List<int> LearnedIds()
        {
            var ids = new List<int>();
            foreach (Recipe r in Items.Recipes)
            {
                if (Research.IsResearchable(r) && _known[r.Id])
                {
                    ids.Add(r.Id);
                }
            }
            return ids;
        }

        public void Write(NetDataWriter w)
        {
            
            // The layout is a ushort count, then one byte per eight entries, with entry 8k + b in
            // bit b of byte k. Recipes come first, then nodes, then Open. Ten recipes take two
            // bytes, with entry 9 in bit 1 of the second byte.
            w.Put((ushort)_known.Length);
            for (int i = 0; i < _known.Length; i += 8)
            {
                byte bits = 0;
                for (int b = 0; b < 8 && i + b < _known.Length; b++)
                {
                    if (_known[i + b])
                    {
                        bits |= (byte)(1 << b);
                    }
                }
                w.Put(bits);
            }
            w.Put((ushort)_nodes.Length);
            for (int i = 0; i < _nodes.Length; i += 8)
            {
                byte bits = 0;
                for (int b = 0; b < 8 && i + b < _nodes.Length; b++)
                {
                    if (_nodes[i + b])
                    {
                        bits |= (byte)(1 << b);
                    }
                }
                w.Put(bits);
            }
            w.Put(_open);
        }

        public void Read(NetDataReader r)
        {
            // Must read in Write's order. Counts come from the stream, so bits beyond the local
            // arrays are read and dropped, and entries missing from the stream stay false.
            int count = r.GetUShort();
            Array.Clear(_known, 0, _known.Length);
            for (int i = 0; i < count; i += 8)
            {
                byte bits = r.GetByte();
                for (int b = 0; b < 8 && i + b < count; b++)
                {
                    if ((bits & (1 << b)) != 0 && i + b < _known.Length)
                    {
                        _known[i + b] = true;
                    }
                }
            }
            Array.Clear(_nodes, 0, _nodes.Length);
            int nodes = r.GetUShort();
            for (int i = 0; i < nodes; i += 8)
            {
                byte bits = r.GetByte();
                for (int b = 0; b < 8 && i + b < nodes; b++)
                {
                    if ((bits & (1 << b)) != 0 && i + b < _nodes.Length)
                    {
                        _nodes[i + b] = true;
                    }
                }
            }
            // Sets the field directly and bumps Version once for the whole read.
            _open = r.GetBool();
            Version++;
        }
    }

    public static class Research
    {
        public const ItemId Currency = ItemId.Scrap;
        public const int SchemeMultiplier = 2;
        public const float ScrapChancePerHit = 0.15f;
        public const int ScrapPerHit = 1;
        public const int ScrapOnBreak = 3;

        public static bool IsResearchable(Recipe r) => r.Tier >= 1 && !r.Hidden;

        /// <summary>
        /// Tier 1 costs 10, tier 2 costs 30, and tier 3 or above costs 75. Scheme mode doubles the
        /// cost, so tier 2 costs 60.
        /// </summary>
        public static int BaseCost(Recipe r)
        {
            if (r.Tier <= 0)
            {
                return 0;
            }
            if (r.Tier == 1)
            {
                return 10;
            }

            return r.Tier == 2 ? 30 : 75;
        }

        public static int Cost(Recipe r, ResearchMode mode)
            => BaseCost(r) * (mode == ResearchMode.Scheme ? SchemeMultiplier : 1);

        /// <summary>
        /// Tier is clamped to 1..3, giving 5, 7 or 9 seconds; tier 0 takes 5.
        /// </summary>
        public static float Seconds(Recipe r) => 3f + 2f * Math.Min(Math.Max(r.Tier, 1), 3);

        private static Recipe[] _byItem;
        public static Recipe ForItem(ItemId item)
        {
            // Built once on the first call and indexed by the result item's byte value. The first
            // researchable recipe per item in Items.Recipes order wins. Byte values of 102 or
            // above give null.
            if (_byItem == null)
            {
                var map = new Recipe[102];
                foreach (Recipe r in Items.Recipes)
                {
                    if (IsResearchable(r) && (byte)r.Result < map.Length && map[(byte)r.Result] == null)
                    {
                        map[(byte)r.Result] = r;  
                    }
                }
                _byItem = map;
            }
            int i = (byte)item;
            return i >= 0 && i < _byItem.Length ? _byItem[i] : null;
        }

        private static Recipe[] BuildList()
        {
            var list = new List<Recipe>();
            foreach (Recipe r in Items.Recipes)
            {
                if (IsResearchable(r))
                {
                    list.Add(r);
                }
            }
            list.Sort((a, b) => a.Tier != b.Tier ? a.Tier.CompareTo(b.Tier)
                : a.Category != b.Category ? a.Category.CompareTo(b.Category)
                : a.Id.CompareTo(b.Id));
            return list.ToArray();
        }

        /// <summary>
        /// Built when the type initialises, from Items.Recipes, ordered by tier, then category,
        /// then id.
        /// </summary>
        public static readonly Recipe[] List = BuildList();
    }
}
