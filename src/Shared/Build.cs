using System;
using System.Collections.Generic;

namespace GaldaLix.Shared
{
    // The geometry of building, shared by the server's checks, the colliders and the meshes:
    // the 3 m grid, deck sides, walls at 30 degree steps, roofs and stairs, and the solids of
    // every placed piece.
    //
    // Edges: a wall or opening's Edge is its outward face's yaw in 30 degree steps (0 faces +Z,
    // 3 faces +X), so walls on a square's sides use 0, 3, 6, 9 and walls on triangle sides the
    // rest. A triangle's Edge is the yaw it extends toward: edge 0 has its base side facing -Z
    // and its apex at +Z. Square decks ignore Edge; their sides are +X, -X, +Z, -Z in that order.
    public static class Build
    {
        public const float Cell = 3f, Half = Cell / 2f;
        public const float TriIn = 0.8660254f, TriOut = 1.7320508f;
        public const float WallHeight = 2.98f, WallThick = 0.2f;
        public const float Slab = 0.4f;
        public const float RoofEave = 0.15f, RoofTop = 1.15f, Overhang = 0.375f, Sheet = 0.07f;
        public const float Slope = (RoofTop - RoofEave) / Half;

        // A foundation whose slab is this close to the ground gets a solid skirt instead of legs.
        const float SkirtGap = 1.2f;
        const float LegInset = Half - 0.3f, TriLegRadius = 1.1320508f;

        public static int CellOf(float v) => (int)MathF.Floor(v / Cell);

        public static float EdgeYaw(byte edge) => edge % 12 * 30f;

        public static float TriYaw(byte edge) => edge % 12 * 30f;

        public static void EdgeNormal(byte edge, out float nx, out float nz) => Dir(EdgeYaw(edge), out nx, out nz);

        // The quarter turn a deployable faces for a view yaw.
        public static byte FacingOf(float yaw) => (byte)(((int)MathF.Round(yaw / 90f) % 4 + 4) % 4);

        public static int DeckSides(StructureKind kind) => StructureDefs.IsTri(kind) ? 3 : 4;

        // Midpoint of deck side i and its outward normal.
        public static void DeckEdge(StructureKind kind, float x, float z, byte edge, int side,
            out float mx, out float mz, out float nx, out float nz)
        {
            if (StructureDefs.IsTri(kind))
            {
                Dir(TriYaw(edge) + 180f - 120f * side, out nx, out nz);
                mx = x + nx * TriIn;
                mz = z + nz * TriIn;
                return;
            }
            nx = side == 0 ? 1f : side == 1 ? -1f : 0f;
            nz = side == 2 ? 1f : side == 3 ? -1f : 0f;
            mx = x + nx * Half;
            mz = z + nz * Half;
        }

        // Corner i of a triangle, counter-clockwise, at distance r from its centre; side i runs
        // from corner i to corner i + 1.
        public static void TriCorner(float x, float z, byte edge, int i, float r, out float cx, out float cz)
        {
            Dir(TriYaw(edge) + 240f - 120f * i, out float dx, out float dz);
            cx = x + dx * r;
            cz = z + dz * r;
        }

        // A deck's footprint, counter-clockwise, shrunk inward by a margin.
        public static float[] DeckPoly(StructureKind kind, float x, float z, byte edge, float shrink = 0f)
        {
            if (StructureDefs.IsTri(kind))
            {
                var p = new float[6];
                for (int i = 0; i < 3; i++) TriCorner(x, z, edge, i, TriOut - 2f * shrink, out p[2 * i], out p[2 * i + 1]);
                return p;
            }
            float h = Half - shrink;
            return new[] { x - h, z - h, x + h, z - h, x + h, z + h, x - h, z + h };
        }

        public static bool HasEdgeAt(Structure t, float mx, float mz)
        {
            for (int i = 0; i < DeckSides(t.Kind); i++)
            {
                DeckEdge(t.Kind, t.X, t.Z, t.Edge, i, out float x, out float z, out _, out _);
                if (MathF.Abs(x - mx) < 0.05f && MathF.Abs(z - mz) < 0.05f) return true;
            }
            return false;
        }

        // Off the square grid, so kept only in the position indexes: triangles, and walls or
        // openings not on their cell's side.
        public static bool IsFreeEdge(Structure s)
        {
            if (StructureDefs.IsTri(s.Kind)) return true;
            if (!StructureDefs.IsWallLike(s.Kind) && !StructureDefs.InOpening(s.Kind)) return false;
            if (s.Edge % 3 != 0) return true;
            EdgeNormal(s.Edge, out float nx, out float nz);
            return MathF.Abs((s.Cx + 0.5f) * Cell + nx * Half - s.X) > 0.05f
                || MathF.Abs((s.Cz + 0.5f) * Cell + nz * Half - s.Z) > 0.05f;
        }

        // How much stability a piece loses to the one holding it up.
        public static int StabilityLoss(StructureKind from, StructureKind to)
        {
            if (StructureDefs.InOpening(to)) return 0;
            if (StructureDefs.IsStairs(to)) return 5;
            // A floor held only by the floor beside it hangs out: two in a row at most.
            if (StructureTable.IsFloor(from) && StructureTable.IsFloor(to)) return 40;
            return 10;
        }

        // --- roofs: bits 1, 2, 4, 8 are the joined sides +X, -X, +Z, -Z; 16 << k the corners ---

        public static void RoofCorner(int k, out int dx, out int dz)
        {
            dx = k == 0 || k == 3 ? 1 : -1;
            dz = k < 2 ? 1 : -1;
        }

        public static int RoofSideBit(int dx, int dz) => dx > 0 ? 1 : dx < 0 ? 2 : dz > 0 ? 4 : dz < 0 ? 8 : 0;

        public static int RoofCornerBit(int k) => 16 << k;

        // A roof rises from its eaves on every open side, up to RoofTop; where two joined sides
        // meet a missing roof at the corner, a valley runs down into that corner.
        static List<float> RoofPlanes(StructureKind kind, byte edge, int joined)
        {
            var planes = new List<float>(15);
            float inner = StructureDefs.IsTri(kind) ? TriIn : Half;
            for (int i = 0; i < DeckSides(kind); i++)
            {
                if ((joined & 1 << i) != 0) continue;
                DeckEdge(kind, 0f, 0f, edge, i, out _, out _, out float nx, out float nz);
                planes.Add(RoofEave + Slope * inner); planes.Add(-Slope * nx); planes.Add(-Slope * nz);
            }
            if (kind != StructureKind.Roof) return planes;
            for (int k = 0; k < 4; k++)
            {
                RoofCorner(k, out int dx, out int dz);
                bool open = (joined & RoofSideBit(dx, 0)) != 0 && (joined & RoofSideBit(0, dz)) != 0;
                if (!open || (joined & RoofCornerBit(k)) == 0) continue;
                planes.Add(RoofEave + Slope * Cell); planes.Add(-Slope * dx); planes.Add(-Slope * dz);
            }
            return planes;
        }

        // Height of a roof's top at an offset from its centre.
        public static float RoofHeight(StructureKind kind, byte edge, int joined, float x, float z)
        {
            var p = RoofPlanes(kind, edge, joined);
            float h = RoofTop;
            for (int i = 0; i < p.Count; i += 3) h = MathF.Min(h, p[i] + p[i + 1] * x + p[i + 2] * z);
            return h;
        }

        // A roof's sheet in plan, counter-clockwise: the deck, overhanging every open side.
        public static float[] RoofOutline(StructureKind kind, byte edge, int joined)
        {
            if (!StructureDefs.IsTri(kind))
            {
                float x0 = (joined & 2) != 0 ? -Half : -Half - Overhang, x1 = (joined & 1) != 0 ? Half : Half + Overhang;
                float z0 = (joined & 8) != 0 ? -Half : -Half - Overhang, z1 = (joined & 4) != 0 ? Half : Half + Overhang;
                return new[] { x0, z0, x1, z0, x1, z1, x0, z1 };
            }
            var n = new float[6];
            var d = new float[3];
            for (int i = 0; i < 3; i++)
            {
                DeckEdge(kind, 0f, 0f, edge, i, out _, out _, out n[2 * i], out n[2 * i + 1]);
                d[i] = TriIn + ((joined & 1 << i) != 0 ? 0f : Overhang);
            }
            // Corner i is where side i - 1 meets side i.
            var poly = new float[6];
            for (int i = 0; i < 3; i++)
            {
                int a = (i + 2) % 3;
                float ax = n[2 * a], az = n[2 * a + 1], bx = n[2 * i], bz = n[2 * i + 1];
                float det = ax * bz - az * bx;
                poly[2 * i] = (d[a] * bz - az * d[i]) / det;
                poly[2 * i + 1] = (ax * d[i] - d[a] * bx) / det;
            }
            return poly;
        }

        // --- pitched roofs: a slope rising from the -Z eave to a ridge on the +Z side; the hip
        // also falls away to -X, toward the end of the ridge ---

        public static void PitchExtent(StructureKind kind, out float px0, out float px1, out float pz0, out float pz1)
        {
            px0 = -Half - Overhang;
            px1 = kind == StructureKind.RoofHip ? Half : Half + Overhang;
            pz0 = -Half - Overhang;
            pz1 = Half;
        }

        public static float PitchCover(StructureKind kind, byte edge, float px, float pz)
        {
            Unrot((edge & 3) * 90f, px, pz, out float lx, out float lz);
            float h = RoofEave + Slope * (lz + Half);
            return kind == StructureKind.RoofHip ? MathF.Min(h, RoofEave + Slope * (lx + Half)) : h;
        }

        // The top of a gable wall, just under the pitched roof it closes, along the wall's width.
        public static float GableTop(bool flipped, float x) => RoofEave - Sheet + Slope * ((flipped ? -x : x) + Half);

        // --- stairs: steps as boxes, R across x and F along z, rising 0.375 m each ---

        public static StairBox[] StairShape(StructureKind kind)
        {
            const float rise = Cell / 8f, go = 0.5f;
            var steps = new List<StairBox>(8);
            switch (kind)
            {
                case StructureKind.StairsU:
                case StructureKind.StairsL:
                    for (int k = 1; k <= 3; k++) steps.Add(new StairBox(-Half, 0f, -Half + go * (k - 1), -Half + go * k, rise * k));
                    bool u = kind == StructureKind.StairsU;
                    steps.Add(new StairBox(-Half, u ? Half : 0f, 0f, Half, rise * 4));
                    for (int k = 5; k <= 7; k++)
                        steps.Add(u ? new StairBox(0f, Half, -go * (k - 4), -go * (k - 5), rise * k)
                                    : new StairBox(go * (k - 5), go * (k - 4), 0f, Half, rise * k));
                    break;
                default:
                    int n = kind == StructureKind.StairsShort ? 4 : 8;
                    for (int i = 0; i < n; i++) steps.Add(new StairBox(-1.25f, 1.25f, -Half + rise * i, -Half + rise * (i + 1), rise * (i + 1)));
                    break;
            }
            return steps.ToArray();
        }

        // --- foundations' legs ---

        public static FoundationLegs Legs(float x, float y, float z, HeightField field)
        {
            var legs = new FoundationLegs
            {
                Foot0 = field.Sample(x - LegInset, z - LegInset), Foot1 = field.Sample(x + LegInset, z - LegInset),
                Foot2 = field.Sample(x - LegInset, z + LegInset), Foot3 = field.Sample(x + LegInset, z + LegInset),
            };
            field.Range(x - Half, z - Half, x + Half, z + Half, out float min, out _);
            return Finish(legs, MathF.Min(min, MathF.Min(MathF.Min(legs.Foot0, legs.Foot1), MathF.Min(legs.Foot2, legs.Foot3))), y);
        }

        public static FoundationLegs TriLegs(float x, float y, float z, byte edge, HeightField field)
        {
            var feet = new float[3];
            float min = field.Sample(x, z);
            for (int i = 0; i < 3; i++)
            {
                TriCorner(x, z, edge, i, TriLegRadius, out float fx, out float fz);
                feet[i] = field.Sample(fx, fz);
                TriCorner(x, z, edge, i, TriOut, out float cx, out float cz);
                min = MathF.Min(min, MathF.Min(feet[i], field.Sample(cx, cz)));
            }
            var legs = new FoundationLegs { Foot0 = feet[0], Foot1 = feet[1], Foot2 = feet[2], Foot3 = feet[0] };
            return Finish(legs, min, y);
        }

        static FoundationLegs Finish(FoundationLegs legs, float groundMin, float y)
        {
            legs.GroundMin = groundMin;
            legs.Solid = y - Slab - groundMin <= SkirtGap;
            legs.Bottom = legs.Solid ? groundMin - 0.3f
                : MathF.Min(MathF.Min(legs.Foot0, legs.Foot1), MathF.Min(legs.Foot2, legs.Foot3));
            return legs;
        }

        // --- solids ---

        // Which parts of a multi-part door stay put when it opens: the garage door's head.
        public static bool DoorPartFixed(StructureKind kind, int part, int parts) =>
            kind == StructureKind.GarageDoor && part == 0 && parts > 1;

        public static Solid MakeNodeSolid(in NodeSpawn n)
        {
            switch (n.Kind)
            {
                case NodeKind.Tree:
                    return Solid.Cylinder(SolidKind.Node, n.Id, n.X, n.Z, 0.2f, n.Y - 1f, n.Y + NodeShapes.Top(in n));
                case NodeKind.Bush:
                    var bush = Solid.Cylinder(SolidKind.Node, n.Id, n.X, n.Z, 0.6f, n.Y, n.Y + NodeShapes.Top(in n));
                    bush.SeeThrough = true;
                    bush.BlocksMove = false;
                    return bush;
                default:
                    NodeShape.Rock(in n, out float r, out float top);
                    return Solid.Rock(SolidKind.Node, n.Id, n.X, n.Z, r, n.Y + NodeShape.Base(in n), n.Y + top);
            }
        }

        public static Solid[] MakeSolids(Structure s, HeightField field)
        {
            var list = new List<Solid>(4);
            StructureKind k = s.Kind;
            float quarter = (s.Edge & 3) * 90f;
            if (k == StructureKind.Foundation || k == StructureKind.TriFoundation)
            {
                var legs = k == StructureKind.Foundation ? Legs(s.X, s.Y, s.Z, field) : TriLegs(s.X, s.Y, s.Z, s.Edge, field);
                list.Add(Deck(s, MathF.Min(legs.Bottom, s.Y - Slab), s.Y));
            }
            else if (StructureTable.IsFloor(k))
            {
                list.Add(Deck(s, s.Y - 0.2f, s.Y));
            }
            else if (StructureTable.IsRoof(k))
            {
                list.Add(Roofed(s, RoofOutline(k, s.Edge, s.Join), RoofPlanes(k, s.Edge, s.Join), RoofTop));
            }
            else if (StructureDefs.IsPitched(k))
            {
                PitchExtent(k, out float x0, out float x1, out float z0, out float z1);
                float rad = quarter * MathF.PI / 180f, sin = MathF.Sin(rad), cos = MathF.Cos(rad);
                var planes = new List<float> { RoofEave + Slope * Half, Slope * sin, Slope * cos };
                if (k == StructureKind.RoofHip) planes.AddRange(new[] { RoofEave + Slope * Half, Slope * cos, -Slope * sin });
                list.Add(Roofed(s, Rect(x0, x1, z0, z1, quarter), planes, RoofEave + Slope * Cell));
            }
            else if (StructureDefs.IsStairs(k))
            {
                foreach (var b in StairShape(k))
                {
                    var step = Piece(s, b.R0, b.R1, 0f, b.Top, b.F0, b.F1, quarter);
                    step.Platform = true;
                    list.Add(step);
                }
            }
            else if (k == StructureKind.GableWall)
            {
                list.Add(Gable(s));
            }
            else if (StructureDefs.IsWallLike(k))
            {
                float yaw = EdgeYaw(s.Edge), t = WallThick / 2f;
                OpeningOf(k, out float ow, out float y0, out float y1);
                if (ow <= 0f)
                {
                    list.Add(Piece(s, -Half, Half, 0f, k == StructureKind.LowWall ? 1.45f : WallHeight, -t, t, yaw));
                }
                else
                {
                    list.Add(Piece(s, -Half, -ow, 0f, WallHeight, -t, t, yaw));
                    list.Add(Piece(s, ow, Half, 0f, WallHeight, -t, t, yaw));
                    list.Add(Piece(s, -ow, ow, y1, WallHeight, -t, t, yaw));
                    if (y0 > 0f) list.Add(Piece(s, -ow, ow, 0f, y0, -t, t, yaw));
                }
            }
            else if (StructureDefs.InOpening(k))
            {
                Leaves(s, list);
            }
            else if (Wrecks.IsWreck(k))
            {
                Wreck(s, list);
            }
            else
            {
                Footprint(k, out float w, out float d, out float h, out bool blocks);
                var body = Piece(s, -w / 2f, w / 2f, 0f, h, -d / 2f, d / 2f, quarter);
                body.BlocksMove = blocks;
                list.Add(body);
            }
            return list.ToArray();
        }

        // The opening in a framed wall: half its width and its span in height (0 wide: none).
        static void OpeningOf(StructureKind k, out float halfWidth, out float y0, out float y1)
        {
            y0 = 0f;
            switch (k)
            {
                case StructureKind.Doorway: halfWidth = 0.65f; y1 = 2.25f; break;
                case StructureKind.DoubleDoorway: halfWidth = 1.25f; y1 = 2.25f; break;
                case StructureKind.GarageFrame: halfWidth = 1.3f; y1 = 2.5f; break;
                case StructureKind.WindowWall: halfWidth = 0.55f; y0 = 1f; y1 = 2f; break;
                default: halfWidth = 0f; y1 = 0f; break;
            }
        }

        // Doors and window inserts, centred in their frame's opening.
        static void Leaves(Structure s, List<Solid> list)
        {
            float yaw = EdgeYaw(s.Edge);
            switch (s.Kind)
            {
                case StructureKind.DoubleDoor:
                case StructureKind.DoubleMetalDoor:
                    list.Add(Piece(s, -1.24f, 0f, 0f, 2.24f, -0.06f, 0.06f, yaw));
                    list.Add(Piece(s, 0f, 1.24f, 0f, 2.24f, -0.06f, 0.06f, yaw));
                    break;
                case StructureKind.Shutters:
                    list.Add(Piece(s, -0.55f, 0f, 1.01f, 1.99f, -0.025f, 0.025f, yaw));
                    list.Add(Piece(s, 0f, 0.55f, 1.01f, 1.99f, -0.025f, 0.025f, yaw));
                    break;
                case StructureKind.GarageDoor:
                    list.Add(Piece(s, -1.4f, 1.4f, 2.5f, 2.97f, -0.17f, 0.17f, yaw));
                    list.Add(Piece(s, -1.3f, 1.3f, 0f, 2.5f, -0.035f, 0.035f, yaw));
                    break;
                case StructureKind.WindowBars:
                case StructureKind.Embrasure:
                    list.Add(Piece(s, -0.55f, 0.55f, 1f, 2f, -0.03f, 0.03f, yaw));
                    break;
                default:
                    list.Add(Piece(s, -0.64f, 0.64f, 0f, 2.24f, -0.06f, 0.06f, yaw));
                    break;
            }
        }

        static void Wreck(Structure s, List<Solid> list)
        {
            if (s.Kind == StructureKind.WreckCar)
            {
                foreach (var b in Wrecks.Shape(s.Variant).Boxes)
                    list.Add(Piece(s, b.X0, b.X1, b.Y0, b.Y1, b.Z0, b.Z1, (s.Edge & 3) * 90f));
                if (list.Count == 0) list.Add(Piece(s, -Wrecks.HalfWidth, Wrecks.HalfWidth, 0f, Wrecks.RoofTop,
                    -Wrecks.HalfLength, Wrecks.HalfLength, (s.Edge & 3) * 90f));
                return;
            }
            // A part sits at its pivot; its box is laid out from there, shut or swung open.
            if (!Wrecks.Layout(s.Variant, s.Kind, s.Level, s.Open, out _, out _, out _,
                    out float r0, out float r1, out float f0, out float f1, out float y0, out float y1))
                r0 = r1 = f0 = f1 = y0 = y1 = 0f;
            list.Add(Piece(s, r0, r1, y0, MathF.Max(y1, y0 + 0.01f), f0, f1, (s.Edge & 3) * 90f));
        }

        // Size of a deployable or a world prop, and whether it stops a walker.
        static void Footprint(StructureKind k, out float w, out float d, out float h, out bool blocks)
        {
            blocks = true;
            switch (k)
            {
                case StructureKind.Box: w = ModelBounds.BoxWidth; d = ModelBounds.BoxDepth; h = ModelBounds.BoxHeight; return;
                case StructureKind.LargeBox: w = ModelBounds.LargeBoxWidth; d = ModelBounds.LargeBoxDepth; h = ModelBounds.LargeBoxHeight; return;
                case StructureKind.Cupboard: w = ModelBounds.CupboardWidth; d = ModelBounds.CupboardDepth; h = ModelBounds.CupboardHeight; return;
                case StructureKind.Furnace: w = ModelBounds.FurnaceWidth; d = ModelBounds.FurnaceDepth; h = ModelBounds.FurnaceHeight; return;
                case StructureKind.Campfire: w = d = 1f; h = 0.4f; return;
                case StructureKind.Workbench1:
                case StructureKind.Workbench2:
                case StructureKind.Workbench3: w = 1.6f; d = 0.9f; h = 0.9f; return;
                case StructureKind.Turret: w = d = TurretRules.HalfSize * 2f; h = TurretRules.Height; return;
                case StructureKind.Grave: w = 0.66f; d = 0.26f; h = 0.86f; return;
                case StructureKind.Bag:
                    w = ModelBounds.SleepingBagWidth; d = ModelBounds.SleepingBagLength; h = ModelBounds.SleepingBagHeight; blocks = false; return;
                case StructureKind.LootBag: w = d = ModelBounds.LootBagWidth; h = ModelBounds.LootBagHeight; blocks = false; return;
                case StructureKind.ItemSack: w = d = ModelBounds.ItemSackWidth; h = ModelBounds.ItemSackHeight; blocks = false; return;
                default:
                    Loot.Size(k, out w, out d, out h);
                    blocks = k != StructureKind.Pallet && k != StructureKind.ScrapSheets;
                    return;
            }
        }

        // --- solid shapes ---

        // A box in a piece's own frame, turned by a yaw about its origin: axis-aligned on
        // quarter turns, a hull otherwise.
        static Solid Piece(Structure s, float x0, float x1, float y0, float y1, float z0, float z1, float yaw)
        {
            if (MathF.Abs(yaw / 90f - MathF.Round(yaw / 90f)) < 1e-3f)
            {
                var p = Rect(x0, x1, z0, z1, yaw);
                float ax = MathF.Min(p[0], p[4]), bx = MathF.Max(p[0], p[4]);
                float az = MathF.Min(p[1], p[5]), bz = MathF.Max(p[1], p[5]);
                return Solid.Box(SolidKind.Structure, s.Id, s.X + ax, s.X + bx, s.Y + y0, s.Y + y1, s.Z + az, s.Z + bz);
            }
            return Solid.Hull(SolidKind.Structure, s.Id, Offset(Rect(x0, x1, z0, z1, yaw), s.X, s.Z), s.Y + y0, s.Y + y1);
        }

        static Solid Deck(Structure s, float y0, float y1)
        {
            Solid d = StructureDefs.IsTri(s.Kind)
                ? Solid.Hull(SolidKind.Structure, s.Id, DeckPoly(s.Kind, s.X, s.Z, s.Edge), y0, y1)
                : Solid.Box(SolidKind.Structure, s.Id, s.X - Half, s.X + Half, y0, y1, s.Z - Half, s.Z + Half);
            d.Platform = true;
            return d;
        }

        // A sloped top over a footprint: local planes moved to the piece's place.
        static Solid Roofed(Structure s, float[] outline, List<float> planes, float top)
        {
            var world = new float[planes.Count];
            for (int i = 0; i < planes.Count; i += 3)
            {
                world[i] = s.Y + planes[i] - planes[i + 1] * s.X - planes[i + 2] * s.Z;
                world[i + 1] = planes[i + 1];
                world[i + 2] = planes[i + 2];
            }
            var roof = Solid.Hull(SolidKind.Structure, s.Id, Offset(outline, s.X, s.Z), s.Y - 0.2f, s.Y + top, world);
            roof.Platform = true;
            return roof;
        }

        // A gable wall: its top follows the roof's slope along its width; the lock bit turns it round.
        static Solid Gable(Structure s)
        {
            float yaw = EdgeYaw(s.Edge) + ((s.Lock & 1) != 0 ? 180f : 0f), t = WallThick / 2f;
            float rad = yaw * MathF.PI / 180f, b = Slope, a = GableTop(false, 0f);
            float gx = b * MathF.Cos(rad), gz = -b * MathF.Sin(rad);
            var planes = new[] { s.Y + a - gx * s.X - gz * s.Z, gx, gz };
            return Solid.Hull(SolidKind.Structure, s.Id, Offset(Rect(-Half, Half, -t, t, yaw), s.X, s.Z),
                s.Y + WallHeight - Cell, s.Y + GableTop(false, Half), planes);
        }

        // A rectangle turned by a yaw, counter-clockwise.
        static float[] Rect(float x0, float x1, float z0, float z1, float yaw)
        {
            var p = new[] { x0, z0, x1, z0, x1, z1, x0, z1 };
            for (int i = 0; i < 8; i += 2) Rot(yaw, p[i], p[i + 1], out p[i], out p[i + 1]);
            return p;
        }

        static float[] Offset(float[] p, float x, float z)
        {
            var q = new float[p.Length];
            for (int i = 0; i < p.Length; i += 2) { q[i] = p[i] + x; q[i + 1] = p[i + 1] + z; }
            return q;
        }

        // The yaw convention of the scene: yaw 0 faces +Z, 90 faces +X.
        static void Dir(float yawDeg, out float x, out float z)
        {
            float a = yawDeg * MathF.PI / 180f;
            x = MathF.Sin(a);
            z = MathF.Cos(a);
        }

        static void Rot(float yawDeg, float lx, float lz, out float x, out float z)
        {
            float a = yawDeg * MathF.PI / 180f, c = MathF.Cos(a), s = MathF.Sin(a);
            x = lx * c + lz * s;
            z = -lx * s + lz * c;
        }

        static void Unrot(float yawDeg, float x, float z, out float lx, out float lz) => Rot(-yawDeg, x, z, out lx, out lz);

        public const int MaxLevel = 8;

        /// <summary>Where a piece goes for the point it is aimed at (s holds its kind, the point, its cell and
        /// facing): decks snap to the grid, walls to the nearest side of the deck under the point, doors into
        /// the nearest frame, the rest stands where it is put. The piece is fitted first and checked after, so a
        /// ghost shows where a refused piece would go. Support is what holds it up (null on the ground).</summary>
        public static BuildResult Fit(StructureTable table, HeightField field, Structure s, byte facing, out Structure support)
        {
            var kind = s.Kind;
            float x = s.X, y = s.Y, z = s.Z;
            float cx = (s.Cx + 0.5f) * Cell, cz = (s.Cz + 0.5f) * Cell;
            support = null;
            if (kind == StructureKind.Foundation || kind == StructureKind.TriFoundation)
            {
                field.Range(cx - Half, cz - Half, cx + Half, cz + Half, out float lo, out float hi);
                s.X = cx;
                s.Z = cz;
                s.Y = hi + 0.2f;
                // Beside another foundation the deck continues at its height.
                for (int i = 0; i < 4; i++)
                {
                    var n = table.Deck(s.Cx + (i == 0 ? 1 : i == 1 ? -1 : 0), s.Cz + (i == 2 ? 1 : i == 3 ? -1 : 0), 0);
                    if (n != null && Math.Abs(n.Y - s.Y) < 1.5f) { s.Y = n.Y; break; }
                }
                if (kind == StructureKind.TriFoundation) s.Edge = (byte)((facing & 3) * 3);
                return table.Deck(s.Cx, s.Cz, 0) != null ? BuildResult.Occupied
                    : lo < GameConfig.SeaLevel + 0.2f ? BuildResult.TooDeep
                    : hi - lo > 2.5f ? BuildResult.TooSteep : BuildResult.Ok;
            }
            if (StructureDefs.IsDeck(kind))
            {
                // A floor or a roof goes one storey above the highest deck of its cell.
                for (int level = 0; level < MaxLevel; level++) support = table.Deck(s.Cx, s.Cz, level) ?? support;
                if (support == null) return BuildResult.NoSupport;
                if (support.Level + 1 >= MaxLevel) return BuildResult.TooHigh;
                s.Level = (byte)(support.Level + 1);
                s.X = cx;
                s.Z = cz;
                s.Y = support.Y + WallHeight;
                if (StructureDefs.IsTri(kind) || StructureDefs.IsPitched(kind)) s.Edge = (byte)((facing & 3) * 3);
                return BuildResult.Ok;
            }
            if (StructureDefs.InOpening(kind))
            {
                var frameKind = StructureDefs.FrameOf(kind);
                float near = 2.5f * 2.5f;
                foreach (var f in table.All.Values)
                {
                    if (f.Kind != frameKind) continue;
                    float dx = f.X - x, dz = f.Z - z, d = dx * dx + dz * dz;
                    if (d < near && Math.Abs(f.Y - y) < WallHeight) { near = d; support = f; }
                }
                if (support == null) return StructureDefs.IsDoor(kind) ? BuildResult.NoDoorway : BuildResult.NoWindow;
                s.Cx = support.Cx;
                s.Cz = support.Cz;
                s.Edge = support.Edge;
                s.Level = support.Level;
                s.X = support.X;
                s.Y = support.Y;
                s.Z = support.Z;
                return table.Door(support.Cx, support.Cz, support.Edge, support.Level) != null ? BuildResult.Occupied : BuildResult.Ok;
            }
            support = DeckUnder(table, s.Cx, s.Cz, y);
            if (StructureDefs.IsWallLike(kind))
            {
                if (support == null) return BuildResult.NoFoundation;
                byte edge = (byte)((facing & 3) * 3);
                float best = 0.2f;
                for (byte e = 0; e < 12; e += 3)
                {
                    EdgeNormal(e, out float nx, out float nz);
                    float along = (x - cx) * nx + (z - cz) * nz;
                    if (along > best) { best = along; edge = e; }
                }
                EdgeNormal(edge, out float wx, out float wz);
                s.Edge = edge;
                s.Level = support.Level;
                s.X = cx + wx * Half;
                s.Z = cz + wz * Half;
                s.Y = support.Y;
                return table.Edge(s.Cx, s.Cz, edge, support.Level) != null
                    || table.Edge(s.Cx + (int)MathF.Round(wx), s.Cz + (int)MathF.Round(wz), (byte)((edge + 6) % 12), support.Level) != null
                    ? BuildResult.Occupied : BuildResult.Ok;
            }
            if (StructureDefs.IsStairs(kind))
            {
                if (support == null) return BuildResult.NoFoundation;
                s.Level = support.Level;
                s.X = cx;
                s.Z = cz;
                s.Y = support.Y;
                return table.Stairs(s.Cx, s.Cz, support.Level) != null ? BuildResult.Occupied : BuildResult.Ok;
            }
            // A deployable stands where it is put, on clear ground or a deck.
            if (support != null) s.Level = support.Level;
            return BuildResult.Ok;
        }

        /// <summary>The deck of a cell whose top is nearest below a height.</summary>
        public static Structure DeckUnder(StructureTable table, int cx, int cz, float y)
        {
            Structure best = null;
            for (int level = 0; level < MaxLevel; level++)
            {
                var d = table.Deck(cx, cz, level);
                if (d != null && d.Y <= y + 0.6f && (best == null || d.Y > best.Y)) best = d;
            }
            return best;
        }

        public static string ResultText(BuildResult r)
        {
            switch (r)
            {
                case BuildResult.Ok: return "";
                case BuildResult.NoFoundation: return "Нужен фундамент";
                case BuildResult.Occupied: return "Место занято";
                case BuildResult.BadGround: return "Здесь нельзя строить";
                case BuildResult.NoSupport: return "Нет опоры";
                case BuildResult.NoDoorway: return "Нужен дверной проём";
                case BuildResult.TooFar: return "Слишком далеко";
                case BuildResult.Blocked: return "Мешает препятствие";
                case BuildResult.Overlap: return "Пересекается с постройкой";
                case BuildResult.TooHigh: return "Слишком высоко";
                case BuildResult.Unstable: return "Не устоит";
                case BuildResult.TooSteep: return "Слишком крутой склон";
                case BuildResult.TooDeep: return "Слишком глубоко";
                case BuildResult.NeedShore: return "Нужна опора на берегу";
                case BuildResult.GroundHigh: return "Земля выше фундамента";
                case BuildResult.NoWindow: return "Нужен оконный проём";
                case BuildResult.NoWallBelow: return "Нет стены внизу";
                default: return r.ToString();
            }
        }
    }
}
