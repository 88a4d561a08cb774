using System.Collections.Generic;
using LiteNetLib.Utils;

namespace GaldaLix.Shared
{
    /// <summary>
    /// One building, broken into the boxes the renderer draws and the solids collision
    /// uses, the places a guard post stands, and the nodes and edges of its walk graph.
    /// Coordinates are world metres.
    /// </summary>
    public sealed class MonumentLayout
    {
        public MonumentPlacement Place;
        public string Name;
        public float X0, X1, Z0, Z1;    // footprint bounds
        public float ApproachX, ApproachZ;
        public readonly List<MonBox> Boxes = new List<MonBox>();
        public readonly List<MonFeature> Features = new List<MonFeature>();
        public readonly List<NavNode> Nodes = new List<NavNode>();
        public readonly List<(int, int)> Edges = new List<(int, int)>();
        public readonly List<GuardPost> Posts = new List<GuardPost>();
        public readonly List<MonumentCrate> Loot = new List<MonumentCrate>();
        public readonly List<MonumentSmelter> Smelters = new List<MonumentSmelter>();
        public readonly List<MonumentPickup> Pickups = new List<MonumentPickup>();

        /// The building's footprint, grown by <paramref name="margin"/>.
        public bool Contains(float x, float z, float margin = 0f) => x >= X0 - margin && x <= X1 + margin && z >= Z0 - margin && z <= Z1 + margin;

        public int Node(string name)
        {
            for (int i = 0; i < Nodes.Count; i++) if (Nodes[i].Name == name) return i;
            throw new System.ArgumentException("No nav node " + name);
        }

        // Undirected adjacency, built from the edge list the first time paths are asked for.
        public List<int>[] Links
        {
            get
            {
                if (_links != null) return _links;
                _links = new List<int>[Nodes.Count];
                for (int i = 0; i < _links.Length; i++) _links[i] = new List<int>();
                foreach (var (a, b) in Edges) { _links[a].Add(b); _links[b].Add(a); }
                return _links;
            }
        }
        List<int>[] _links;

        /// <summary>Shortest route over the node graph, weighted by <see cref="Dist"/> so climbs
        /// count extra; null when the target cannot be reached.</summary>
        public List<int> Path(int from, int to)
        {
            if (from == to) return new List<int> { from };
            int n = Nodes.Count;
            var g = new float[n]; var came = new int[n];
            var done = new bool[n];
            for (int i = 0; i < n; i++) { g[i] = float.MaxValue; came[i] = -1; }
            g[from] = 0f;
            var links = Links;
            // The graphs are small, so a linear-scan Dijkstra is clearer than a heap.
            for (int n2 = 0; n2 < n; n2++)
            {
                int cur = -1; float best = float.MaxValue;
                for (int i = 0; i < n; i++) if (!done[i] && g[i] < best) { best = g[i]; cur = i; }
                if (cur < 0 || cur == to) break;
                done[cur] = true;
                foreach (int nb in links[cur])
                {
                    float d = best + Dist(cur, nb);
                    if (d < g[nb]) { g[nb] = d; came[nb] = cur; }
                }
            }
            if (came[to] < 0) return null;
            var path = new List<int>();
            for (int at = to; at >= 0; at = came[at]) path.Add(at);
            path.Reverse();
            return path;
        }

        public float Dist(int a, int b)
        {
            var na = Nodes[a]; var nb = Nodes[b];
            float dx = na.X - nb.X, dy = na.Y - nb.Y, dz = na.Z - nb.Z;
            return System.MathF.Sqrt(dx * dx + dy * dy * 4f + dz * dz);
        }

        /// <summary>The node nearest a point, with height difference counted triple.</summary>
        public int Nearest(float x, float y, float z)
        {
            int best = 0; float bd = float.MaxValue;
            for (int i = 0; i < Nodes.Count; i++)
            {
                var nd = Nodes[i];
                float dx = nd.X - x, dy = (nd.Y - y) * 3f, dz = nd.Z - z, d = dx * dx + dy * dy + dz * dz;
                if (d < bd) { bd = d; best = i; }
            }
            return best;
        }

        /// <summary>Collision solids for every box that is not visual only.</summary>
        public List<Solid> MakeSolids(int entityId)
        {
            var list = new List<Solid>();
            foreach (var b in Boxes)
            {
                if (b.Visual) continue;
                var s = Solid.Box(SolidKind.Monument, entityId, b.X0, b.X1, b.Y0, b.Y1, b.Z0, b.Z1);
                s.Platform = true;                 // feet may rest on top
                s.LowStep = b.LowStep || !b.Platform;
                s.SeeThrough = b.SeeThrough;
                s.Tag = (byte)b.Mat;

                list.Add(s);
            }
            return list;
        }

        public static void Write(NetDataWriter w, in MonumentPlacement p)
        {
            w.Put((byte)p.Kind); w.Put(p.X); w.Put(p.Y); w.Put(p.Z);
        }
        public static MonumentPlacement Read(NetDataReader r) =>
            new MonumentPlacement { Kind = (MonumentKind)r.GetByte(), X = r.GetFloat(), Y = r.GetFloat(), Z = r.GetFloat() };
    }
}
