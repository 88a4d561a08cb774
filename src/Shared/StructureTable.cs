/*
 * Keeps every placed piece by id, in exact cell or cell-and-edge indices, and in point indices
 * keyed by rounded world position. It also keeps a stability graph over those pieces. Add and
 * Remove keep the id map, the indices, the collision solids and the roof joins in step, then
 * update stability. Add lets the new piece raise its dependents through a bucket queue. Remove
 * collects the pieces that may have leaned on the removed one, recomputes them, and returns those
 * left at zero or below. Supports and Dependents define the graph edges that Evaluate, Propagate
 * and Invalidate walk.
 */
using System;
using System.Collections.Generic;

namespace GaldaLix.Shared
{
    // Placed parts, with an edge index for standing requests.
    public sealed class StructureTable
    {
        /// <summary>
        /// Point keys round world coordinates to 0.1 units, and Find allows 0.03 of drift either
        /// side when looking them up.
        /// </summary>
        private const float KeyStep = 0.1f;
        private const float KeyTolerance = 0.03f;

        /// <summary>
        /// Receives every solid built here; solids are added to it and removed from it as pieces
        /// change.
        /// </summary>
        private readonly CollisionWorld _world;

        /// <summary>
        /// Packs a rounded point and a level into one key: qx from bit 30, qz from bit 8, and the
        /// level in the low byte. Each coordinate is offset by 2^21 so that negatives pack as
        /// positive values. The level is masked to 8 bits, so levels 256 apart share keys.
        /// </summary>
        private static long PointKey(int qx, int qz, int level) =>
            ((long)(qx + (1 << 21)) << 30) | ((long)(qz + (1 << 21)) << 8) | (uint)(level & 0xFF);

        /// <summary>
        /// Rounds to the nearest 0.1 step, so 4.5 gives 45; MathF.Round sends exact halves to the
        /// even neighbour.
        /// </summary>
        private static int Q(float v) => (int)MathF.Round(v / KeyStep);

        private static Structure Find(Dictionary<long, Structure> d, float x, float z, int level)
        {
            if (d.Count == 0) return null;
            // Tries every rounded step the tolerance window touches. For x = 4.54 the window
            // 4.51..4.57 gives steps 45 and 46, so a piece stored at 4.5 (key 45) is still found.
            // The first hit in x-then-z order wins.
            int ax = Q(x - KeyTolerance), bx = Q(x + KeyTolerance);
            int az = Q(z - KeyTolerance), bz = Q(z + KeyTolerance);
            for (int qx = ax; qx <= bx; qx++)
                for (int qz = az; qz <= bz; qz++)
                    if (d.TryGetValue(PointKey(qx, qz, level), out Structure s)) return s;
            return null;
        }

        /// <summary>
        /// Point-keyed indices beside the cell-keyed ones: triangles, wall-like pieces and pieces
        /// in openings, each stored under its rounded X, Z and its level.
        /// </summary>
        private readonly Dictionary<long, Structure> _tris = new Dictionary<long, Structure>();
        private readonly Dictionary<long, Structure> _wallsAt = new Dictionary<long, Structure>();
        private readonly Dictionary<long, Structure> _doorsAt = new Dictionary<long, Structure>();

        /// <summary>
        /// The checks run in this order, so a kind matching more than one goes to the first; kinds
        /// matching none get no point index.
        /// </summary>
        private Dictionary<long, Structure> ExtraIndex(StructureKind k)
        {
            if (StructureDefs.IsTri(k)) return _tris;
            if (StructureDefs.IsWallLike(k)) return _wallsAt;
            if (StructureDefs.InOpening(k)) return _doorsAt;
            return null;
        }

        private void IndexExtra(Structure s, bool add)
        {
            Dictionary<long, Structure> d = ExtraIndex(s.Kind);
            if (d == null) return;
            long key = PointKey(Q(s.X), Q(s.Z), s.Level);
            // Adding overwrites any piece already at that point. Removing clears the entry only if
            // it still holds this piece, so removing an overwritten piece leaves the newer one
            // indexed.
            if (add) d[key] = s;
            else if (d.TryGetValue(key, out Structure o) && o == s) d.Remove(key);
        }

        public Structure TriDeck(float x, float z, int level) => Find(_tris, x, z, level);
        public Structure WallAt(float x, float z, int level) => Find(_wallsAt, x, z, level);
        public Structure DoorAt(float x, float z, int level) => Find(_doorsAt, x, z, level);
        public IEnumerable<Structure> TriDecks => _tris.Values;
        public IEnumerable<Structure> Walls => _wallsAt.Values;

        // A triangle counts as floor here.
        public static bool IsFloor(StructureKind k) => k == StructureKind.Floor || k == StructureKind.TriFloor;

        // Square and triangular roofs alike.
        public static bool IsRoof(StructureKind k) => k == StructureKind.Roof || k == StructureKind.TriRoof;

        // The deck meeting deck side i.
        public Structure DeckAcross(Structure d, int i, int level)
        {
            // DeckEdge gives side i's midpoint (mx, mz) and outward normal (nx, nz); d itself is
            // excluded so it is never found as its own neighbour.
            Build.DeckEdge(d.Kind, d.X, d.Z, d.Edge, i, out float mx, out float mz, out float nx, out float nz);
            return DeckBeside(mx, mz, nx, nz, level, except: d);
        }

        private static bool IsStandIn(StructureKind k) => IsFloor(k) || IsRoof(k);

        // The deck across the edge midpoint (mx, mz) along the normal (nx, nz):
        // a square centred 1.5 out, or a triangle with its edge there.
        public Structure DeckBeside(float mx, float mz, float nx, float nz, int level, Structure except = null)
        {
            // A square deck beside the edge has its centre 1.5 out along the normal. It is looked
            // up only when that point lies within tolerance of a cell centre (c + 0.5) * 3. For
            // example, midpoint x = 3 with normal +x gives 4.5, which is (1 + 0.5) * 3.
            float px = mx + nx * 3f / 2f, pz = mz + nz * 3f / 2f;
            int cx = Build.CellOf(px), cz = Build.CellOf(pz);
            if (MathF.Abs((cx + 0.5f) * 3f - px) < KeyTolerance && MathF.Abs((cz + 0.5f) * 3f - pz) < KeyTolerance)
            {
                Structure s = Deck(cx, cz, level);
                if (s != null && s != except) return s;
            }
            // Otherwise, or if that cell held nothing usable, this probes 0.8660254 (√3/2) out for
            // a triangle's indexed point. HasEdgeAt then requires that triangle to have a side at
            // the midpoint, so a triangle that is merely near is rejected.
            Structure t = TriDeck(mx + nx * 0.8660254f,
                                  mz + nz * 0.8660254f, level);
            return t != null && t != except && Build.HasEdgeAt(t, mx, mz) ? t : null;
        }

        // The walls on a deck's sides, tri or square alike: those carrying the
        // deck, or all of them.
        private void WallsOnSides(Structure d, int level, List<Structure> into, bool carrying)
        {
            // Checks the wall index at each side's midpoint on the given level; with carrying set,
            // only load-carrying walls are kept.
            int sides = Build.DeckSides(d.Kind);
            for (int i = 0; i < sides; ++i)
            {
                Build.DeckEdge(d.Kind, d.X, d.Z, d.Edge, i, out float x, out float z, out _, out _);
                Structure w = WallAt(x, z, level);
                if (carrying) AddCarrying(w, into); else AddIf(w, into);
            }
        }

        // Load-carrying walls on a deck's sides.
        public int FullWallsOnSides(StructureKind kind, float x, float z, byte edge, int level)
        {
            // Takes a kind and a position rather than a placed piece, so it can count the carrying
            // walls under a deck before that deck exists.
            int sides = Build.DeckSides(kind), n = 0;
            for (int i = 0; i < sides; ++i)
            {
                Build.DeckEdge(kind, x, z, edge, i, out float mx, out float mz, out _, out _);
                Structure w = WallAt(mx, mz, level);
                if (w != null && StructureDefs.Carries(w.Kind)) ++n;
            }
            return n;
        }

        /// <summary>
        /// Looks on d's own level; anything across a side that is not a floor is dropped by
        /// AddFloor.
        /// </summary>
        private void FloorsAcross(Structure d, List<Structure> into)
        {
            int sides = Build.DeckSides(d.Kind);
            for (int i = 0; i < sides; ++i) AddFloor(DeckAcross(d, i, d.Level), into);
        }

        // A wall's two decks on either side: standing on them if below, else
        // dependent on them.
        private void DecksBeside(Structure w, int level, List<Structure> into, bool standing)
        {
            // s = -1 and +1 flip the edge normal, so both faces of the wall are searched and up to
            // two decks are added.
            Build.EdgeNormal(w.Edge, out float nx, out float nz);
            for (int s = -1; s <= 1; s += 2)
            {
                Structure d = DeckBeside(w.X, w.Z, nx * s, nz * s, level, except: null);
                if (standing) AddStanding(d, into); else AddIf(d, into);
            }
        }

        // Which sides a roof meets another roof on, plus a corner bit for a
        // square roof wherever the roof at that corner differs from what its
        // two joined sides imply.
        public int RoofJoins(Structure s)
        {
            // Bit i is set for each side whose neighbour across is a roof at the same height.
            int sides = Build.DeckSides(s.Kind), join = 0;
            for (int i = 0; i < sides; ++i)
                if (SameRoof(s, DeckAcross(s, i, s.Level))) join |= 1 << i;
            // Only square roofs get corner bits; a triangular roof returns its side bits alone.
            if (s.Kind != StructureKind.Roof) return join;
            for (int k = 0; k < 4; ++k)
            {
                Build.RoofCorner(k, out int dx, out int dz);
                // A corner is expected to be filled when both sides meeting there are joined. The
                // corner bit marks a mismatch: either both sides are joined but the diagonal holds
                // no same roof, or the diagonal holds a same roof without both sides being joined.
                bool openCorner = (join & Build.RoofSideBit(dx, 0)) != 0
                               && (join & Build.RoofSideBit(0, dz)) != 0;
                Structure o = Deck(s.Cx + dx, s.Cz + dz, s.Level);
                bool sameCorner = o != null && o.Kind == StructureKind.Roof && SameRoof(s, o);
                if (openCorner ? !sameCorner : sameCorner) join |= Build.RoofCornerBit(k);
            }
            return join;
        }

        private static bool SameRoof(Structure s, Structure o)
        {
            // Heights within 0.05 count as the same roof, and the piece itself never matches.
            return o != null && o != s && IsRoof(o.Kind) && MathF.Abs(o.Y - s.Y) < 0.05f;
        }

        /// <summary>
        /// Roofs across each side and, for a square roof, on the four diagonals have join bits that
        /// depend on s, so each is recomputed.
        /// </summary>
        private void RefreshRoofsAround(Structure s)
        {
            int sides = Build.DeckSides(s.Kind);
            for (int i = 0; i < sides; ++i) RefreshRoof(DeckAcross(s, i, s.Level), s);
            if (s.Kind != StructureKind.Roof) return;
            for (int k = 0; k < 4; ++k)
            {
                Build.RoofCorner(k, out int dx, out int dz);
                RefreshRoof(Deck(s.Cx + dx, s.Cz + dz, s.Level), s);
            }
        }

        private void RefreshRoof(Structure o, Structure s)
        {
            // Skips non-roofs and pieces missing from All; solids are rebuilt only when the join
            // bits actually change.
            if (o == null || o == s || !IsRoof(o.Kind) || !All.ContainsKey(o.Id)) return;
            int join = RoofJoins(o);
            if (join == o.Join) return;
            o.Join = join;
            RemoveSolids(o);
            AddSolids(o);
        }

        // Whether a deck's footprint, shrunk by a margin, overlaps no square or
        // triangular deck on its level.
        public bool DeckSpaceFree(StructureKind kind, float x, float z, byte edge, int level)
        {
            // DeckPoly returns interleaved x,z pairs, shrunk by 0.06 so that decks which only
            // touch along a side do not overlap. The loop takes the bounding box of those pairs.
            var a = Build.DeckPoly(kind, x, z, edge, 0.06f);
            float ax0 = float.MaxValue, ax1 = float.MinValue, az0 = float.MaxValue, az1 = float.MinValue;
            for (int i = 0; i < a.Length; i += 2)
            {
                ax0 = MathF.Min(ax0, a[i]); ax1 = MathF.Max(ax1, a[i]);
                az0 = MathF.Min(az0, a[i + 1]); az1 = MathF.Max(az1, a[i + 1]);
            }
            // Every cell the box touches is checked through the cell index, which holds one deck
            // per cell key.
            for (int cx = Build.CellOf(ax0); cx <= Build.CellOf(ax1); ++cx)
            for (int cz = Build.CellOf(az0); cz <= Build.CellOf(az1); ++cz)
            {
                Structure s = Deck(cx, cz, level);
                if (s != null && Solid.PolysOverlap(a, Build.DeckPoly(s.Kind, s.X, s.Z, s.Edge)))
                    return false;
            }
            // Every triangle on the level is also tested through the point index, so this costs
            // time linear in the triangle count. Triangles whose point lies more than 3.6 away
            // skip the polygon test.
            foreach (Structure s in _tris.Values)
            {
                if (s.Level != level) continue;
                float dx = s.X - x, dz = s.Z - z;
                if (dx * dx + dz * dz > 3.6f * 3.6f) continue;
                if (Solid.PolysOverlap(a, Build.DeckPoly(s.Kind, s.X, s.Z, s.Edge)))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Every registered piece by id. RefreshRoof, Refresh and SetOpen use membership here to
        /// tell live pieces from unregistered ones.
        /// </summary>
        public readonly Dictionary<int, Structure> All = new Dictionary<int, Structure>();
        /// <summary>
        /// Exact-key indices: decks (triangular ones included) and stairs by cell and level; walls
        /// and doors by cell, edge and level.
        /// </summary>
        private readonly Dictionary<long, Structure> _decks = new Dictionary<long, Structure>();
        private readonly Dictionary<long, Structure> _edges = new Dictionary<long, Structure>();
        private readonly Dictionary<long, Structure> _doors = new Dictionary<long, Structure>();
        private readonly Dictionary<long, Structure> _stairs = new Dictionary<long, Structure>();
        /// <summary>
        /// Shared empty result that Remove returns when nothing fell, so callers must not add to
        /// it.
        /// </summary>
        private static readonly List<Structure> NoneFell = new List<Structure>();

        public StructureTable(CollisionWorld world)
        {
            _world = world;
        }

        public CollisionWorld World => _world;

        /// <summary>
        /// cx is offset by 32768 and placed from bit 32. cz is offset and masked to 16 bits from
        /// bit 16, and the level is masked to 12 bits in bits 4..15. That leaves bits 0..3 for the
        /// edge, so edges must stay below 16 to keep edge keys apart.
        /// </summary>
        private static long CellKey(int cx, int cz, int level) =>
            ((long)(cx + 32768) << 32) | ((long)((cz + 32768) & 0xFFFF) << 16) | (uint)((level & 0xFFF) << 4);

        // The edge sits in the low four bits the cell key leaves free.
        private static long EdgeKey(int cx, int cz, byte edge, int level) =>
            CellKey(cx, cz, level) | edge;

        // dict/edge, chosen by kind.
        private Dictionary<long, Structure> IndexOf(StructureKind k, out bool edge)
        {
            // Deck kinds are checked first, and InOpening before IsWallLike, so a piece in an
            // opening is filed with the doors. Kinds matching none get no exact index.
            edge = false;
            if (k == StructureKind.Foundation || k == StructureKind.Floor
                || k == StructureKind.TriFloor || k == StructureKind.Roof || k == StructureKind.TriRoof) return _decks;
            if (StructureDefs.InOpening(k)) { edge = true; return _doors; }
            if (StructureDefs.IsStairs(k)) return _stairs;
            if (StructureDefs.IsWallLike(k)) { edge = true; return _edges; }
            return null;
        }

        private static long KeyOf(Structure s, bool edge)
            => edge ? EdgeKey(s.Cx, s.Cz, s.Edge, s.Level) : CellKey(s.Cx, s.Cz, s.Level);

        /// <summary>
        /// Exact lookups with no tolerance; Deck returns whatever deck kind holds the cell, roofs
        /// included.
        /// </summary>
        public Structure Deck(int cx, int cz, int level)
            => _decks.TryGetValue(CellKey(cx, cz, level), out var s) ? s : null;
        public Structure Foundation(int cx, int cz) => Deck(cx, cz, 0);
        public Structure Edge(int cx, int cz, byte edge, int level = 0)
            => _edges.TryGetValue(EdgeKey(cx, cz, edge, level), out var s) ? s : null;
        public Structure Door(int cx, int cz, byte edge, int level)
            => _doors.TryGetValue(EdgeKey(cx, cz, edge, level), out var s) ? s : null;
        public Structure Stairs(int cx, int cz, int level)
            => _stairs.TryGetValue(CellKey(cx, cz, level), out var s) ? s : null;

        public void Add(Structure s)
        {
            All[s.Id] = s;
            Dictionary<long, Structure> index = IndexOf(s.Kind, out bool edge);
            // Pieces for which IsFreeEdge holds skip the exact index but still go into the point
            // index below.
            if (index != null && !Build.IsFreeEdge(s))
                index[KeyOf(s, edge)] = s;
            IndexExtra(s, true);
            // Join is set before AddSolids so it is current when the solids are built.
            // Neighbouring roofs are refreshed after this roof is indexed, so their RoofJoins can
            // see it.
            if (IsRoof(s.Kind)) s.Join = RoofJoins(s);
            AddSolids(s);
            if (IsRoof(s.Kind)) RefreshRoofsAround(s);
            if (!InGraph(s)) { s.Stability = 100; return; } // props never stand, take load or fall
            // Stability comes from the supports already present. A piece with none stays
            // registered at 0 and raises nothing. Otherwise it is queued at its value, and
            // Propagate lifts whatever it can hold higher across the whole graph.
            s.Stability = Evaluate(s);
            if (s.Stability <= 0) return;
            Push(s);
            Propagate(limit: null);
        }

        // Loose props can roll and come to rest mid-frame: move the solid along.
        public void MoveLoose(Structure s, float x, float y, float z)
        {
            // An unchanged position returns early; otherwise only the solids are rebuilt, at the
            // new position.
            if (s.X == x && s.Y == y && s.Z == z) return;
            RemoveSolids(s);
            s.X = x;
            s.Y = y;
            s.Z = z;
            AddSolids(s);
        }

        public List<Structure> Remove(int id)
        {
            // Unknown ids return the shared empty list.
            if (!All.TryGetValue(id, out Structure s)) return NoneFell;
            // The affected set is gathered first, while every stability still holds its
            // pre-removal value, because Invalidate compares against those values.
            List<Structure> affected = InGraph(s) ? Invalidate(s) : null;
            All.Remove(id);
            RemoveSolids(s);
            Dictionary<long, Structure> index = IndexOf(s.Kind, out bool edge);
            long key = KeyOf(s, edge);
            // The entry is removed only if it still holds this piece.
            if (index != null && index.TryGetValue(key, out Structure held) && held == s) index.Remove(key);
            IndexExtra(s, false);
            // Runs after the piece has left All and the indices, so neighbouring roofs recompute
            // their joins without it.
            if (IsRoof(s.Kind)) RefreshRoofsAround(s);
            if (affected == null || affected.Count == 0) return NoneFell;
            // Runs after removal, so Supports can no longer reach the gone piece.
            Restabilise(affected);
            affected.RemoveAll(a => a.Stability > 0); // standing again: nothing to announce
            return affected;
        }

        // Takes part in the stability graph: not a deployable.
        public static bool InGraph(Structure s)
            => s.Kind != StructureKind.WreckCar && !StructureDefs.IsDeployable(s.Kind);

        // --- stability -------------------------------------------------------

        // What holds a piece up. A door rests on the frame wall around it.
        public void Supports(Structure s, List<Structure> into)
        {
            int cx = s.Cx, cz = s.Cz, level = s.Level;
            // A piece in an opening is held only by a wall at its point whose kind is the frame
            // kind for this piece.
            if (StructureDefs.InOpening(s.Kind))
            {
                Structure w = WallAt(s.X, s.Z, level);
                if (w != null && w.Kind == StructureDefs.FrameOf(s.Kind)) into.Add(w);
                return;
            }
            switch (StructureDefs.Square(s.Kind))
            {
                case StructureKind.Foundation: break;
                case StructureKind.Floor: case StructureKind.Roof:
                    // Upper decks rest on carrying walls below their sides. Floors also rest on
                    // floors across a side, but roofs do not, so a level-0 floor relies only on
                    // floors across.
                    if (level >= 1) WallsOnSides(s, level - 1, into, carrying: true);
                    if (IsFloor(s.Kind)) FloorsAcross(s, into);
                    break;
                case StructureKind.Stairs: case StructureKind.StairsU:
                case StructureKind.StairsL: case StructureKind.StairsShort:
                    // Stairs stand on the non-roof deck in their own cell.
                    AddStanding(Deck(cx, cz, level), into); break;
                default:
                    if (!StructureDefs.IsWallLike(s.Kind)) break;
                    // A wall stands on non-roof decks on either side at its own level and, above
                    // ground, on a carrying wall directly beneath it.
                    DecksBeside(s, level, into, standing: true);
                    if (level >= 1) AddCarrying(WallAt(s.X, s.Z, level - 1), into);
                    break;
            }
        }

        /// <summary>
        /// The reverse of Supports: the pieces s can hold up, which Propagate and Invalidate walk.
        /// </summary>
        public void Dependents(Structure s, List<Structure> into)
        {
            int cx = s.Cx, cz = s.Cz, level = s.Level;
            StructureKind square = StructureDefs.Square(s.Kind);
            if (square == StructureKind.Foundation || square == StructureKind.Floor)
            {
                // Decks hold every wall on their sides, not only carrying ones. They also hold the
                // stairs in their cell unless the deck is triangular, and any floors across.
                WallsOnSides(s, level, into, carrying: false);
                if (!StructureDefs.IsTri(s.Kind)) AddIf(Stairs(cx, cz, level), into);
                if (IsFloor(s.Kind)) FloorsAcross(s, into);
                return;
            }
            if (!StructureDefs.IsWallLike(s.Kind)) return;
            // Frames hold the piece in their opening. Only carrying walls go on to hold the wall
            // above and the decks on either side one level up, roofs included.
            if (StructureDefs.IsFrame(s.Kind)) AddIf(DoorAt(s.X, s.Z, level), into);
            if (!StructureDefs.Carries(s.Kind)) return;
            AddIf(WallAt(s.X, s.Z, level + 1), into);
            DecksBeside(s, level + 1, into, standing: false);
        }

        private static void AddIf(Structure s, List<Structure> into) { if (s != null) into.Add(s); }
        // Only floors hold each other across a shared side.
        private static void AddFloor(Structure s, List<Structure> into)
        {
            if (s != null && IsFloor(s.Kind)) into.Add(s);
        }
        // Nothing stands on a roof.
        private static void AddStanding(Structure s, List<Structure> into)
        {
            if (s != null && !StructureDefs.IsAnyRoof(s.Kind)) into.Add(s);
        }

        // Only load-carrying walls count.
        private static void AddCarrying(Structure s, List<Structure> into)
        {
            if (s != null && StructureDefs.Carries(s.Kind)) into.Add(s);
        }

        // The single stability function: the best of the supports' stability
        // less the loss to this piece. Props and foundations are always 100.
        public int Evaluate(Structure s)
        {
            // Foundations anchor the graph at 100; every other piece starts from 0, so one with no
            // support evaluates to 0.
            if (!InGraph(s) || StructureDefs.Square(s.Kind) == StructureKind.Foundation) return 100;
            // _scratch is shared by every call, so Supports must not re-enter Evaluate.
            _scratch.Clear();
            Supports(s, _scratch);
            int best = 0;
            foreach (Structure sup in _scratch)
            {
                if (sup != s)
                {
                    // For example, a support at 100 with a loss of 10 gives 90. The highest value
                    // over all supports wins, and a negative value never beats 0.
                    int runout = sup.Stability - Build.StabilityLoss(sup.Kind, s.Kind);
                    if (runout > best) best = runout;
                }
            }
            _scratch.Clear();
            return best;
        }
        private readonly List<Structure> _scratch = new List<Structure>();
        private readonly List<Structure> _deps = new List<Structure>();

        // Pieces queued by stability, drained from the highest bucket down.
        private readonly List<Structure>[] _buckets = new List<Structure>[101];
        /// <summary>
        /// Counts entries pushed and not yet drained, stale ones included, and lets Propagate stop
        /// early. The 101 buckets index stability 0..100 directly, so only values in that range can
        /// be pushed.
        /// </summary>
        private int _queued;

        /// <summary>
        /// A piece can sit in several buckets at once; only the entry matching its stability when
        /// drained is acted on.
        /// </summary>
        private void Push(Structure s)
        {
            (_buckets[s.Stability] ?? (_buckets[s.Stability] = new List<Structure>())).Add(s);
            ++_queued;
        }

        // Walk down from the raised buckets, losing stability along every
        // dependency edge. `limit` is the subgraph to restrict to; null is the
        // whole graph.
        private void Propagate(HashSet<Structure> limit)
        {
            // Draining runs highest first, so a piece's first live entry carries its best value;
            // bucket 0 is never drained.
            for (int b = 100; b > 0 && _queued > 0; --b)
            {
                List<Structure> bucket = _buckets[b];
                if (bucket == null) continue;
                // bucket.Count is re-read on each pass, so a child pushed into the bucket being
                // drained (a zero loss) is still handled now.
                for (int i = 0; i < bucket.Count; ++i)
                {
                    var s = bucket[i];
                    --_queued;
                    if (s.Stability != b) continue; // superseded by a higher claim since push
                    _deps.Clear();
                    Dependents(s, _deps);
                    foreach (Structure child in _deps)
                    {
                        // With a limit, pieces outside it keep their stability and are never
                        // queued.
                        if (limit != null && !limit.Contains(child)) continue;
                        int runout = b - Build.StabilityLoss(s.Kind, child.Kind);
                        // Only a strictly higher value raises the child. For example, a parent at
                        // 90 with a loss of 10 lifts a child at 70 to 80 and requeues it under 80.
                        if (runout > child.Stability) { child.Stability = runout; Push(child); }
                    }
                }
                bucket.Clear();
            }
            _deps.Clear();
            // Reset so that counts from stale entries never carry into the next run.
            _queued = 0;
        }

        private readonly HashSet<Structure> _affected = new HashSet<Structure>();
        private readonly Queue<Structure> _bfs = new Queue<Structure>();

        // BFS from the removed piece along the dependency edges, collecting every
        // part whose support may now be gone: those whose stability came no
        // higher than the runout from this piece, or that had none at all (0).
        // Returns the set whose stability must be recomputed.
        private List<Structure> Invalidate(Structure gone)
        {
            // The list keeps discovery order for the caller. _affected gives quick membership
            // tests and later serves as Propagate's limit in Restabilise.
            var affected = new List<Structure>();
            _affected.Clear();
            _bfs.Clear();
            _bfs.Enqueue(gone);
            var dependents = new List<Structure>(8);
            while (_bfs.Count > 0)
            {
                var s = _bfs.Dequeue();
                dependents.Clear();
                Dependents(s, dependents);
                foreach (Structure d in dependents)
                {
                    if (d == gone || _affected.Contains(d)) continue;
                    // A dependent is collected when its stability is no higher than what this
                    // piece passes on. With a parent at 100 and a loss of 10, a child at 90 may
                    // owe its value to the parent and is collected; a child at 95 has another
                    // source and is left.
                    int runout = s.Stability
                        - Build.StabilityLoss(s.Kind, d.Kind);
                    if (d.Stability <= 0 || d.Stability <= runout)
                    {
                        _affected.Add(d);
                        affected.Add(d);
                        // Pieces already at 0 are collected but not expanded further.
                        if (d.Stability > 0) _bfs.Enqueue(d);
                    }
                }
            }
            return affected;
        }

        // Reset the affected subgraph, then re-derive from it: each member's best
        // from still-standing supports, lowered further by cascading what falls.
        private void Restabilise(List<Structure> affected)
        {
            // Zeroing first stops members from supporting each other with old values. Each member
            // then takes its best from its supports, and pieces outside the set keep their values.
            foreach (var o in affected) o.Stability = 0;
            foreach (var o in affected) { o.Stability = Evaluate(o); if (o.Stability > 0) Push(o); }
            // Propagation is confined to the affected set; _affected is shared state, so it is
            // cleared afterwards.
            Propagate(_affected);
            _affected.Clear();
        }

        // Rebuild a live piece's solids after its shape changed.
        public void Refresh(Structure s)
        {
            // Unregistered pieces are ignored.
            if (!All.ContainsKey(s.Id)) return;
            RemoveSolids(s);
            AddSolids(s);
        }

        // Breadth-first over neighbouring foundations from a cell, until one is
        // on land or `limit` cells have been seen.
        public bool ChainReachesLand(int cx, int cz, Func<int, int, bool> onLand, int limit = 4096)
        {
            // Searches level-0 foundations only, stepping to all eight neighbours. The start cell
            // is marked seen but is never passed to onLand, and it need not hold a foundation.
            var seen = new HashSet<long> { CellKey(cx, cz, 0) };
            var queue = new Queue<(int, int)>();
            void around(int x, int z)
            {
                for (int dx = -1; dx <= 1; ++dx)
                for (int dz = -1; dz <= 1; ++dz)
                {
                    if (dx == 0 && dz == 0) continue;
                    int nx = x + dx, nz = z + dz;
                    if (Foundation(nx, nz) == null || !seen.Add(CellKey(nx, nz, 0))) continue;
                    queue.Enqueue((nx, nz));
                }
            }
            around(cx, cz);
            // limit bounds the seen set, which includes cells still queued, so the search can stop
            // with cells waiting and report false.
            while (queue.Count > 0 && seen.Count < limit)
            {
                var (x, z) = queue.Dequeue();
                if (onLand(x, z)) return true;
                around(x, z);
            }
            return false;
        }

        private void AddSolids(Structure s)
        {
            // MakeSolids builds from the piece and the world's Field. The first solid becomes the
            // main Solid, so at least one must be returned.
            s.Solids = Build.MakeSolids(s, _world.Field);
            s.Solid = s.Solids[0];
            // A door's panels block while it is closed; a box's solid only
            // while it is open.
            if (StructureDefs.IsSingleDoor(s.Kind)) s.Solid.Enabled = !s.Open;
            else if (StructureDefs.IsDoor(s.Kind))
                for (int i = 0; i < s.Solids.Length; ++i)
                    s.Solids[i].Enabled = !s.Open || Build.DoorPartFixed(s.Kind, i, s.Solids.Length);
            if (Wrecks.IsBox(s.Kind)) s.Solid.Enabled = s.Open;
            // Enabled flags are set before the solids go into the world.
            foreach (var solid in s.Solids) _world.Add(solid);
        }

        private void RemoveSolids(Structure s)
        {
            // Nothing is removed before the first AddSolids.
            if (s.Solids == null) return;
            foreach (var solid in s.Solids) _world.Remove(solid);
        }

        public void SetOpen(Structure s, bool open)
        {
            if ((!StructureDefs.IsDoor(s.Kind) && !Wrecks.Toggles(s.Kind) && !Wrecks.IsBox(s.Kind))
                || s.Open == open || !All.ContainsKey(s.Id))
            { s.Open = open; return; } // unregistered table member: no solids to swap
            // The solids are rebuilt so that AddSolids reapplies their enabled flags from the new
            // Open value.
            RemoveSolids(s);
            s.Open = open;
            AddSolids(s);
        }
    }
}
