/*
 * Builds the client's meshes in code, including resource nodes, building pieces, doors,
 * foundations, roofs, held items, body parts and effects. It does this by feeding MeshBuilder
 * primitives with fixed colours, and it stores each result in one static dictionary keyed by a
 * string. Most entry points build a key from every input that changes the shape, such as kind,
 * grade, variant, join bits or rounded leg heights. On a hit they return the stored mesh; on a
 * miss they run a build lambda together with a slot function that maps each colour, or each colour
 * and face normal, to a material slot index. Because slots are chosen by colour, the colour
 * constants also act as material tags: two parts share a slot only when their red, green and blue
 * match. Roofs, gables, stairs and triangle pieces sample outline, height and corner functions on
 * Build, so these meshes line up with the shapes those functions describe.
 */
using System.Collections.Generic;
using UnityEngine;
using GaldaLix.Shared;

namespace GaldaLix.Client
{
    // Author models procedurally in code — no asset files needed. Shapes are
    // cached per kind/variant so thousands of instances share one mesh.
    public static class Models
    {
        /// <summary>
        /// SlotInner is the slot that main-coloured faces get when they point toward -z (walls) or
        /// downward (floors). SlotStone and SlotWetTrim reuse the value 3, because slot numbers
        /// only mean something inside one mesh's own scheme.
        /// </summary>
        public const int SlotInner = 3;
        /// <summary>
        /// Generic per-mesh slot indices for building pieces: the grade's main colour, its trim
        /// colour, and any other colour.
        /// </summary>
        public const int SlotMain = 0, SlotTrim = 1, SlotExtra = 2;
        /// <summary>
        /// Slot indices returned by HeldSlot, which groups held-item colours by material.
        /// </summary>
        public const int SlotWood = 0, SlotMetal = 1, SlotOther = 2, SlotStone = 3;
        /// <summary>
        /// Bit flags for the sides of a square roof that meet a neighbour; they combine with OR.
        /// For example, joined = 5 marks +x and +z as joined, so only -x and -z get overhang and
        /// fascia.
        /// </summary>
        public const int RoofJoinPX = 1, RoofJoinNX = 2, RoofJoinPZ = 4, RoofJoinNZ = 8;
        /// <summary>
        /// RoofOverhang is both the eave overhang and the cell size of the grid that roof sheets
        /// are built on.
        /// </summary>
        const float RoofEave = 0.15f, RoofTop = 1.15f, RoofOverhang = 0.375f;
        /// <summary>
        /// Gap between a roof's top sheet and its underside, which is also the depth of the fascia
        /// boards. WoodenStairs reuses the same value as an inset and a beam size.
        /// </summary>
        const float RoofSheet = 0.07f;
        /// <summary>
        /// Foundation slots for the two wet colours, so parts below the sea line can take their own
        /// material.
        /// </summary>
        public const int SlotWetTrim = 3, SlotWetExtra = 4;
        /// <summary>
        /// Workbench slot indices returned by BenchSlot.
        /// </summary>
        public const int BenchWood = 0, BenchIron = 1, BenchSteel = 2;

        /// <summary>
        /// Palette colours double as material tags: slot functions compare against them with Same.
        /// Changing one of these values moves every part drawn in that colour to whatever slot the
        /// new value matches.
        /// </summary>
        static readonly Color32 Bark = new Color32(92, 66, 44, 255);
        static readonly Color32 Pine = new Color32(52, 92, 58, 255);
        static readonly Color32 PineDark = new Color32(40, 76, 52, 255);
        static readonly Color32 StoneGrey = new Color32(124, 124, 120, 255);
        static readonly Color32 Ore = new Color32(158, 96, 62, 255);
        static readonly Color32 Leaf = new Color32(70, 120, 60, 255);
        static readonly Color32 Berry = new Color32(170, 40, 70, 255);
        static readonly Color32 Plank = new Color32(146, 110, 74, 255);
        static readonly Color32 PlankDark = new Color32(104, 76, 52, 255);
        static readonly Color32 Iron = new Color32(70, 72, 78, 255);
        static readonly Color32 SulfurYellow = new Color32(206, 182, 64, 255);
        static readonly Color32 Soot = new Color32(46, 44, 42, 255);
        static readonly Color32 Ember = new Color32(255, 128, 36, 255);

        /// <summary>
        /// Process-wide mesh store. The key is looked up before anything is built, so it must carry
        /// every input that changes geometry or slot mapping. A later call with the same key
        /// returns the first mesh and ignores its own build and slot functions.
        /// </summary>
        static readonly Dictionary<string, Mesh> Cache = new();
        /// <summary>
        /// Builds once per key: a fresh MeshBuilder receives the colour-to-slot function (null when
        /// none is given), the caller's build fills it, and the ToMesh result is stored under the
        /// key and returned.
        /// </summary>
        static Mesh Cached(string key, System.Action<MeshBuilder> build,
            System.Func<Color32, int> slotOf = null)
        {
            if (Cache.TryGetValue(key, out var m)) return m;
            var b = new MeshBuilder { SlotOf = slotOf };
            build(b);
            return Cache[key] = b.ToMesh(key);
        }

        /// <summary>
        /// Keypad is also the colour of many bolts, hinges and rivets, so DoorSlot puts those into
        /// SlotExtra together with the card reader.
        /// </summary>
        static readonly Color32 Keypad = new Color32(30, 32, 35, 255);
        static readonly Color32 SheetMetal = new Color32(118, 112, 104, 255);
        static readonly Color32 HeavySteel = new Color32(92, 98, 104, 255);
        /// <summary>
        /// Card reader and status light positions used by DoorModel and exposed publicly. Both sit
        /// at x 0.48, which is 0.16 in from the lock edge at 0.64 of the 1.28-wide leaf.
        /// </summary>
        public static readonly Vector3 DoorKeypad = new Vector3(0.48f, 1.42f, 0f);
        public static readonly Vector3 DoorLockLight = new Vector3(0.48f, 1.29f, 0f);
        /// <summary>
        /// WetRaster swaps these in below the sea line. The stone variant keeps wet stone apart
        /// from wet trim, so they map to SlotWetExtra and SlotWetTrim respectively.
        /// </summary>
        static readonly Color32 WetMark = new Color32(31, 29, 27, 255);
        static readonly Color32 WetMarkStone = new Color32(33, 33, 32, 255);
        /// <summary>
        /// HeldSlot repeats this same RGB as a literal, so steel-coloured held parts land in
        /// SlotMetal alongside Iron.
        /// </summary>
        static readonly Color32 Steel = new Color32(150, 154, 160, 255);
        static readonly Color32 Slat = new Color32(126, 130, 134, 255);
        static readonly Color32 SlatDark = new Color32(96, 100, 104, 255);
        static readonly Color32 Shutter = new Color32(120, 90, 60, 255);

        // Slots chosen per face, so one colour can land in two slots by its normal.
        static Mesh CachedFaces(string key, System.Action<MeshBuilder> build,
            System.Func<Color32, Vector3, int> slotOfFace)
        {
            if (Cache.TryGetValue(key, out var m)) return m;
            var b = new MeshBuilder { SlotOfFace = slotOfFace };
            build(b);
            return Cache[key] = b.ToMesh(key);
        }

        /// <summary>
        /// Resource node meshes, one per kind and per variant. The modulo folds larger variants
        /// onto 0 to 2, so 4 becomes 1. A negative variant keeps its sign under C# %, so -1
        /// produces its own key "tree-1".
        /// </summary>
        public static Mesh Node(NodeKind kind, int variant)
        {
            variant %= 3;
            switch (kind)
            {
                case NodeKind.Tree:
                    return Cached($"tree{variant}", b =>
                    {
                        // trunkH is 5.5, 6.3 or 7.1. For variant 0 the trunk call receives 0.6·5.5
                        // + 0.5 = 3.8 from a base of -0.5, and the three foliage layers start at
                        // 1.65, 2.75 and 3.85, so they stack and overlap.
                        float trunkH = 5.5f + variant * 0.8f;
                        b.Cylinder(new Vector3(0, -0.5f, 0), 0.40f, 0.22f,
                            trunkH * 0.6f + 0.5f, 6, Bark);
                        b.Cylinder(new Vector3(0, trunkH * 0.30f, 0),
                            1.9f, 0, trunkH * 0.45f, 7, PineDark);
                        b.Cylinder(new Vector3(0, trunkH * 0.50f, 0),
                            1.5f, 0, trunkH * 0.40f, 7, Pine);
                        b.Cylinder(new Vector3(0, trunkH * 0.70f, 0),
                            1.0f, 0, trunkH * 0.38f, 7, Pine);
                    });
                case NodeKind.Stone:
                    // The integer passed to Rock differs by kind, by lump and by variant (11–13
                    // here, 31–33 and up for metal, 81–83 and up for sulfur, 61–63 for bushes). As
                    // a result, no two node meshes hand Rock the same integer.
                    return Cached($"stone{variant}", b =>
                        b.Rock(new Vector3(0, 0.45f, 0), new Vector3(1.2f, 0.95f, 1.2f),
                            11 + variant, StoneGrey));
                case NodeKind.Metal:
                    return Cached($"metal{variant}", b =>
                    {
                        b.Rock(new Vector3(0, 0.45f, 0), new Vector3(1.2f, 0.95f, 1.2f),
                            31 + variant, StoneGrey);
                        b.Rock(new Vector3(0.3f, 1.0f, 0.2f), new Vector3(0.45f, 0.4f, 0.45f),
                            41 + variant, Ore);
                        b.Rock(new Vector3(-0.5f, 0.7f, -0.3f), new Vector3(0.4f, 0.35f, 0.4f),
                            51 + variant, Ore);
                    });
                case NodeKind.Sulfur:
                    return Cached($"sulfur{variant}", b =>
                    {
                        b.Rock(new Vector3(0, 0.45f, 0), new Vector3(1.2f, 0.95f, 1.2f),
                            81 + variant, StoneGrey);
                        b.Rock(new Vector3(-0.2f, 1.0f, 0.3f), new Vector3(0.45f, 0.4f, 0.45f),
                            91 + variant, SulfurYellow);
                        b.Rock(new Vector3(0.5f, 0.7f, -0.2f), new Vector3(0.4f, 0.35f, 0.4f),
                            101 + variant, SulfurYellow);
                    });
                // Any kind not matched above ends up here, so a NodeKind without its own case is
                // drawn as the berry bush.
                default: // berry bush
                    return Cached($"bush{variant}", b =>
                    {
                        b.Rock(new Vector3(0, 0.45f, 0), new Vector3(0.7f, 0.5f, 0.7f),
                            61 + variant, Leaf);
                        b.Box(new Vector3(0.35f, 0.75f, 0.1f), Vector3.one * 0.12f, Berry);
                        b.Box(new Vector3(-0.3f, 0.65f, 0.3f), Vector3.one * 0.12f, Berry);
                        b.Box(new Vector3(0.05f, 0.85f, -0.3f), Vector3.one * 0.12f, Berry);
                    });
            }
        }

        /// <summary>
        /// Every arm assigns both outputs. Straw has no case, so Structure's Straw default takes
        /// the default arm. Metal and Steel both use Iron as trim, which the door and bench slot
        /// rules also test for.
        /// </summary>
        static void GradeColors(BuildGrade g, out Color32 main, out Color32 trim)
        {
            switch (g)
            {
                case BuildGrade.Wood:
                    main = Plank; trim = PlankDark; return;
                case BuildGrade.Stone:
                    main = new Color32(146, 144, 136, 255);
                    trim = new Color32(108, 106, 100, 255); return;
                case BuildGrade.Metal:
                    main = new Color32(112, 118, 126, 255);
                    trim = Iron; return;
                case BuildGrade.Steel:
                    main = new Color32(150, 158, 168, 255);
                    trim = Iron; return;
                default:
                    main = new Color32(198, 172, 98, 255);
                    trim = new Color32(146, 118, 60, 255); return;
            }
        }

        // Round log ends sticking out past both wall ends, one every half metre.
        static void LogEnds(MeshBuilder b, float half, float h, float t, Color32 trim)
        {
            // With t = 0.2 the radius is 0.094. y runs 0.125, 0.625, … while below h - 0.05,
            // giving six rows on a 2.98 wall (2.625 is the last) and three on the 1.45 low wall
            // (0.125, 0.625, 1.125).
            float r = t / 2 - 0.006f;
            const float step = 0.5f;
            for (float y = step * 0.25f; y < h - 0.05f; y += step)
                foreach (int side in new[] { -1, 1 })
                {
                    // Each log runs from x ±1.46, just inside the wall end, out to ±1.77 when half
                    // is 1.5, so it sticks out 0.27 past the wall.
                    float x = side * (half - 0.04f);
                    float s = side * (half + 0.27f);
                    const int n = 8;
                    for (int i = 0; i < n; i++)
                    {
                        // Angles start half a segment in (π/8), so no vertex lands exactly at the
                        // top or bottom of the log.
                        float a0 = (i + 0.5f) * Mathf.PI * 2 / n;
                        float a1 = (i + 1.5f) * Mathf.PI * 2 / n;
                        float y0 = y + Mathf.Sin(a0) * r, z0 = Mathf.Cos(a0) * r;
                        float y1 = y + Mathf.Sin(a1) * r, z1 = Mathf.Cos(a1) * r;
                        var p00 = new Vector3(x, y0, z0);
                        var p10 = new Vector3(x, y1, z1);
                        var p01 = new Vector3(s, y0, z0);
                        var p11 = new Vector3(s, y1, z1);
                        // The two ends use opposite vertex orders, which mirrors the winding along
                        // with the geometry for both the barrel quads and the end-cap fan.
                        if (side < 0)
                        {
                            b.Quad(p00, p10, p11, p01, trim);
                            b.Tri(new Vector3(s, y, 0), p01, p11, trim);   // end cap
                        }
                        else
                        {
                            b.Quad(p00, p01, p11, p10, trim);
                            b.Tri(new Vector3(s, y, 0), p11, p01, trim);   // end cap
                        }
                    }
                }
        }

        /// <summary>
        /// Compares only red, green and blue, ignoring alpha. Colours that differ only in alpha
        /// therefore fall into the same slot.
        /// </summary>
        static bool Same(Color32 a, Color32 b)
            => a.r == b.r && a.g == b.g && a.b == b.b;

        /// <summary>
        /// Plank, PlankDark and Bark count as wood; Iron and the Steel RGB count as metal;
        /// StoneGrey counts as stone. Cloth, Berry, Ember and every other colour fall to SlotOther.
        /// </summary>
        static int HeldSlot(Color32 c)
        {
            if (Same(c, Plank) || Same(c, PlankDark) || Same(c, Bark)) return SlotWood;
            if (Same(c, Iron) || Same(c, new Color32(150, 154, 160, 255))) return SlotMetal;
            if (Same(c, StoneGrey)) return SlotStone;
            return SlotOther;
        }

        /// <summary>
        /// IsPart kinds go straight to PartMesh. The other kinds first pick a colour-to-slot rule,
        /// then build under the key kind/grade, with /cabin added when IsCabin holds. Several arms
        /// override that key: doors use the kind name and boxes and benches use plain strings, so
        /// those meshes are shared by every grade. Roof, TriRoof and TriFoundation build their own
        /// keys.
        /// </summary>
        public static Mesh Structure(StructureKind kind, BuildGrade grade = BuildGrade.Straw)
        {
            if (IsPart(kind)) return PartMesh(kind, grade);
            // cell is the 3 m grid size, wh the wall height just under a cell, and t the wall
            // thickness. Boxes below are placed by centre and size, so the wall box centred at
            // wh/2 with height wh stands on y 0.
            const float cell = 3f, wh = 2.98f, t = 0.2f;
            float half = cell / 2f;
            GradeColors(grade, out var main, out var trim);
            bool cabin = BuildingSkins.IsCabin(grade);
            string k = kind + "/" + grade + (cabin ? "/cabin" : "");
            System.Func<Color32, int> slots;
            switch (kind)
            {
                case StructureKind.Stairs:
                case StructureKind.StairsU:
                case StructureKind.StairsL:
                case StructureKind.StairsShort:
                    // Only the exact trim colour goes to SlotTrim. The 30% trim-tinted blocks of
                    // the shaped stairs are a different colour, so they stay in SlotMain.
                    slots = c => Same(c, trim) ? SlotTrim : SlotMain;
                    break;
                case StructureKind.Door:
                case StructureKind.MetalDoor:
                case StructureKind.ArmoredDoor:
                    slots = DoorSlot;
                    break;
                case StructureKind.Cupboard:
                    // The cupboard's iron strip goes to trim and its PlankDark body to main.
                    slots = c => Same(c, Iron) ? SlotTrim : SlotMain;
                    break;
                case StructureKind.Grave:
                    // Grave colours come from GraveModel: its concrete goes to main, its dark
                    // colour to trim, and anything else to SlotOther.
                    slots = c => Same(c, GraveModel.Concrete) ? SlotMain
                        : Same(c, GraveModel.Dark) ? SlotTrim : SlotOther;
                    break;
                case StructureKind.Workbench1:
                case StructureKind.Workbench2:
                case StructureKind.Workbench3:
                    slots = BenchSlot;
                    break;
                default:
                    // Any colour that matches neither the grade's main nor its trim lands in
                    // SlotExtra.
                    slots = c => Same(c, main) ? SlotMain : Same(c, trim) ? SlotTrim : SlotExtra;
                    break;
            }
            // Plain maps by colour alone, through the slots rule picked above. Faced instead uses
            // the wall rule, which sends main-coloured faces whose normal has z below -0.5 to
            // SlotInner.
            Mesh Plain(string key, System.Action<MeshBuilder> build) => Cached(key, build, slots);
            // Walls: the main colour facing -z gets its own slot.
            Mesh Faced(string key, System.Action<MeshBuilder> build) => CachedFaces(key, build,
                (c, n) => Same(c, main) ? (n.z < -0.5f ? SlotInner : SlotMain)
                    : Same(c, trim) ? SlotTrim : SlotExtra);
            switch (kind)
            {
                case StructureKind.Foundation:
                    return Plain(k, b =>
                    {
                        // A trim block from y -3 to 0 under a main deck spanning -0.09 to 0.01,
                        // with two trim strips at x ±0.75 on top.
                        b.Box(new Vector3(0, -1.5f, 0), new Vector3(cell, 3f, cell), trim);
                        b.Box(new Vector3(0, -0.04f, 0), new Vector3(cell - 0.1f, 0.1f, cell - 0.1f), main);
                        for (int s = -1; s <= 1; s += 2)
                            b.Box(new Vector3(s * 0.75f, 0.005f, 0),
                                new Vector3(0.06f, 0.02f, cell - 0.2f), trim);
                    });
                case StructureKind.Wall:
                    return Faced(k, b =>
                    {
                        b.Box(new Vector3(0, wh / 2, 0), new Vector3(cell, wh, t), main);
                        // Cabin walls get log ends instead of studs unless Photo is set. The
                        // return ends the build lambda, so a cabin wall never also gets studs.
                        if (cabin && !BuildingSkins.Photo)
                        {
                            LogEnds(b, half, wh, t, trim);
                            return;
                        }
                        // Metal walls have no studs. Studs puts three uprights on this 3 m span,
                        // at x -1.2, 0 and 1.2.
                        if (grade != BuildGrade.Metal)
                            Studs(b, -half, half, 0, wh, t, trim);
                    });
                case StructureKind.LowWall:
                    return Faced(k, b =>
                    {
                        const float lh = 1.45f;
                        b.Box(new Vector3(0, lh / 2, 0), new Vector3(cell, lh, t), main);
                        // The cap is 0.06 deeper than the wall and its top sits at 1.455, just
                        // above the 1.45 wall.
                        b.Box(new Vector3(0, lh - 0.045f, 0), new Vector3(cell, 0.1f, t + 0.06f), trim);
                        if (cabin && !BuildingSkins.Photo)
                        {
                            LogEnds(b, half, lh, t, trim);
                            return;
                        }
                        if (grade != BuildGrade.Metal)
                            Studs(b, -half, half, 0, lh, t, trim);
                    });
                case StructureKind.Doorway:
                    // The opening has half-width 0.65 and height 2.25, and it includes stop
                    // mouldings for the door.
                    return Faced(k, b => OpeningWall(b, 0.65f, 2.25f, main, trim, cabin, true));
                case StructureKind.WindowWall:
                    return Faced(k, b =>
                    {
                        // The opening is 1.1 wide (half-width ow 0.55) between y 1 and 2. jw =
                        // 0.95 is the width of each side piece, so the boxes centred at ±1.025
                        // fill x 0.55 to 1.5 on each side. The sill and head trims are 2·ow + 0.2
                        // = 1.3 wide.
                        const float ow = 0.55f, y0 = 1f, y1 = 2f;
                        float jw = half - ow;
                        b.Box(new Vector3(0, y0 / 2, 0), new Vector3(cell, y0, t), main);
                        b.Box(new Vector3(0, (y1 + wh) / 2, 0), new Vector3(cell, wh - y1, t), main);
                        b.Box(new Vector3(-(half + ow) / 2, (y0 + y1) / 2, 0), new Vector3(jw, y1 - y0, t), main);
                        b.Box(new Vector3((half + ow) / 2, (y0 + y1) / 2, 0), new Vector3(jw, y1 - y0, t), main);
                        b.Box(new Vector3(0, y0 - 0.035f, 0), new Vector3(ow * 2 + 0.2f, 0.09f, t + 0.1f), trim);
                        b.Box(new Vector3(0, y1 + 0.035f, 0), new Vector3(ow * 2 + 0.2f, 0.09f, t + 0.06f), trim);
                        // Metal, and any grade placed after it in the enum, adds three vertical
                        // bars at x -0.275, 0 and 0.275.
                        if (grade >= BuildGrade.Metal)
                            for (int i = -1; i <= 1; i++)
                                b.Box(new Vector3(i * ow * 0.5f, (y0 + y1) / 2, 0),
                                    new Vector3(0.04f, y1 - y0, 0.04f), trim);
                        // Unlike Wall, there is no return here, because window walls have no studs
                        // to skip.
                        if (cabin && !BuildingSkins.Photo)
                            LogEnds(b, half, wh, t, trim);
                    });
                case StructureKind.Floor:
                    // Uses its own face rule: the slab's main-coloured underside (n.y below -0.5)
                    // goes to SlotInner. The top is at y 0, the slab is 0.2 thick, and a trim
                    // joist hangs centred at -0.26.
                    return CachedFaces(k, b =>
                    {
                        const float th = 0.2f;
                        b.Box(new Vector3(0, -th / 2, 0), new Vector3(cell, th, cell), main);
                        b.Box(new Vector3(0, -th - 0.06f, 0), new Vector3(0.18f, 0.12f, cell), trim);
                    }, (c, n) => Same(c, main) ? (n.y < -0.5f ? SlotInner : SlotMain)
                        : Same(c, trim) ? SlotTrim : SlotExtra);
                case StructureKind.Roof:
                    // These arms ignore k and call the public builders with no joins and deckY 0.
                    return Roof(grade, 0);
                case StructureKind.TriRoof:
                    return TriRoof(grade, 0);
                case StructureKind.TriFloor:
                    return TriFloorMesh(k, main, trim);
                case StructureKind.TriFoundation:
                    // TriFoundation's solid path reads Solid and GroundMin. GroundMin -0.7 becomes
                    // gmin -0.7, so the skirt starts at -1.0.
                    var legs = default(FoundationLegs);
                    legs.Solid = true;
                    legs.Bottom = -0.4f;
                    legs.GroundMin = -0.7f;
                    return TriFoundation(grade, in legs, 0f);
                case StructureKind.Stairs:
                    return Plain(k, b => WoodenStairs(b, main, trim));
                case StructureKind.StairsU:
                case StructureKind.StairsL:
                case StructureKind.StairsShort:
                    return Plain(k, b =>
                    {
                        // Each block is filled from the ground up to its Top, spanning R0..R1 on x
                        // and F0..F1 on z. Even blocks use main and odd blocks a colour 30% of the
                        // way toward trim, so neighbouring steps alternate in shade.
                        StairBox[] boxes = Build.StairShape(kind);
                        for (int i = 0; i < boxes.Length; i++)
                        {
                            StairBox s = boxes[i];
                            float top = s.Top;
                            float cx = (s.R0 + s.R1) / 2, cz = (s.F0 + s.F1) / 2;
                            float sw = s.R1 - s.R0, sd = s.F1 - s.F0;
                            b.Box(new Vector3(cx, top / 2, cz), new Vector3(sw, top, sd),
                                i % 2 == 0 ? main : Color32.Lerp(main, trim, 0.3f));
                            // A nosing on the edge facing the previous step.
                            StairBox prev = i > 0 ? boxes[i - 1] : boxes.Length > 1 ? boxes[1] : s;
                            // For the first block the neighbour is block 1 and the direction is
                            // negated, as if a step came before it. A lone block compares with
                            // itself: dx and dz are both 0, the z branch wins, and the nosing goes
                            // at F0. Example: block 0 centred at z 0.5 and block 1 at z 1.5 give
                            // dz = 1 for block 1, so its nosing sits 0.06 inside F0, toward block
                            // 0.
                            float dx = cx - (prev.R0 + prev.R1) / 2, dz = cz - (prev.F0 + prev.F1) / 2;
                            if (i == 0) { dx = -dx; dz = -dz; }
                            if (Mathf.Abs(dz) >= Mathf.Abs(dx))
                            {
                                float nz = dz >= 0 ? s.F0 + 0.06f : s.F1 - 0.06f;
                                b.Box(new Vector3(cx, top + 0.01f, nz), new Vector3(sw, 0.02f, 0.12f), trim);
                            }
                            else
                            {
                                float nx = dx >= 0 ? s.R0 + 0.06f : s.R1 - 0.06f;
                                b.Box(new Vector3(nx, top + 0.01f, cz), new Vector3(0.12f, 0.02f, sd), trim);
                            }
                        }
                    });
                case StructureKind.Door:
                case StructureKind.MetalDoor:
                case StructureKind.ArmoredDoor:
                    // The key is the kind name alone and DoorModel uses fixed colours, so every
                    // grade shares one door mesh.
                    return Plain(kind.ToString(), b => DoorModel(b, kind));
                case StructureKind.Box:
                    return Plain("box", b =>
                    {
                        b.Box(new Vector3(0, 0.35f, 0), new Vector3(0.9f, 0.7f, 0.9f), Plank);
                        b.Box(new Vector3(0, 0.55f, 0), new Vector3(0.94f, 0.08f, 0.94f), Iron);
                    });
                case StructureKind.Bag:
                    return Plain("bag", b =>
                        b.Box(new Vector3(0, 0.1f, 0), new Vector3(0.8f, 0.2f, 1.9f), new Color32(70, 100, 130, 255)));
                // The private cupboard — locker proportions with an iron door strip.
                case StructureKind.Cupboard:
                    return Plain("cupboard", b =>
                    {
                        // A 0.75 × 1.85 × 0.5 box with an iron strip on its +z face at z 0.26,
                        // running nearly the full height.
                        float cw = 0.75f, ch = 1.85f, cd = 0.5f;
                        b.Box(new Vector3(0, ch / 2, 0), new Vector3(cw, ch, cd), PlankDark);
                        b.Box(new Vector3(0, ch / 2, cd / 2 + 0.01f),
                            new Vector3(0.05f, ch - 0.1f, 0.02f), Iron);
                    });
                case StructureKind.ItemSack:
                    // SackModel builds both sacks; each gets its own size, colours and final
                    // integer under its own key.
                    return Plain("itemsack", b =>
                        SackModel.Add(b, 0.22f, 0.38f,
                            new Color32(184, 150, 104, 255),
                            new Color32(104, 78, 48, 255), 3));
                case StructureKind.Grave:
                    return Plain("grave", GraveModel.Add);
                case StructureKind.LootBag:
                    return Plain("lootbag", b => SackModel.Add(b, 0.3f, 0.5f,
                        new Color32(140, 112, 76, 255),
                        new Color32(80, 60, 38, 255), 7));
                case StructureKind.Furnace:
                case StructureKind.Campfire:
                    // The unlit mesh; calling Oven with true gives the lit version.
                    return Oven(kind, false);
                case StructureKind.Workbench1:       // all stages share one mesh
                case StructureKind.Workbench2:
                case StructureKind.Workbench3:
                    return Plain("workbench", b =>
                    {
                        b.Box(new Vector3(0, 0.84f, 0), new Vector3(1.6f, 0.12f, 0.9f), Plank);
                        for (int sx = -1; sx <= 1; sx += 2)
                            for (int sz = -1; sz <= 1; sz += 2)
                                b.Box(new Vector3(sx * 0.7f, 0.39f, sz * 0.36f),
                                    new Vector3(0.1f, 0.78f, 0.1f), PlankDark);
                        // Lower shelf
                        b.Box(new Vector3(0, 0.2f, 0), new Vector3(1.4f, 0.04f, 0.72f), PlankDark);
                        // The fittings go into the same builder, so the placed bench includes the
                        // vice and tool board that WorkbenchFittings also returns separately.
                        // BenchSlot puts Plank and PlankDark into BenchWood.
                        BenchFittings(b);
                    });
                case StructureKind.LargeBox:
                    return Plain("largebox", b =>
                    {
                        b.Box(new Vector3(0, 0.4f, 0), new Vector3(1.6f, 0.8f, 0.9f), Plank);
                        b.Box(new Vector3(0, 0.66f, 0), new Vector3(1.64f, 0.08f, 0.94f), Iron);
                        b.Box(new Vector3(0, 0.4f, 0.46f), new Vector3(0.16f, 0.16f, 0.04f), Iron);
                    });
                case StructureKind.Turret:
                    // Comes from TurretModel rather than from this dictionary.
                    return TurretModel.RestMesh();
                // Every kind not matched above, the spike trap among them, gets a 0.2 m
                // Berry-coloured cube under the shared key "none".
                default: // spike trap
                    return Plain("none", b =>
                        b.Box(Vector3.zero, Vector3.one * 0.2f, Berry));
            }
        }

        // Height of the roof surface, sampling the same function the collider uses.
        static float RoofHeight(int joined, float x, float z)
            => Build.RoofHeight(StructureKind.Roof, 0, joined, x, z);

        // A sheet with a top and an underside, trimmed to the roof outline,
        // with fascia boards on every edge that is not joined to a neighbour.
        public static Mesh Roof(BuildGrade grade, int joined)
        {
            // Each of the 16 join combinations is built once per grade and skin. Under the sheet,
            // a trim block spans y -0.2 to 0.04 across the cell. The main sheet colour maps to
            // SlotExtra and everything else to SlotTrim.
            GradeColors(grade, out var mainC, out var trimC);
            bool cabin = BuildingSkins.IsCabin(grade);
            string key = "roof/" + grade + "/" + joined + (cabin ? "/cabin" : "");
            return Cached(key, b =>
            {
                const float cell = 3f, eave = RoofOverhang;
                float half = cell / 2f;
                b.Box(new Vector3(0, -0.08f, 0), new Vector3(cell, 0.24f, cell), trimC);
                float[] outline = Build.RoofOutline(StructureKind.Roof, 0, joined);
                // A joined side stops at the cell edge ±1.5; an open side extends 0.375 further.
                float rx0 = (joined & RoofJoinNX) != 0 ? -half : -half - eave;
                float rx1 = (joined & RoofJoinPX) != 0 ? half : half + eave;
                float rz0 = (joined & RoofJoinNZ) != 0 ? -half : -half - eave;
                float rz1 = (joined & RoofJoinPZ) != 0 ? half : half + eave;
                // Cells are one overhang wide. Both sides open gives 3.75 / 0.375 = 10 columns,
                // one side joined gives 9, and both joined gives 8.
                int cn = Mathf.RoundToInt((rx1 - rx0) / eave);
                int cnz = Mathf.RoundToInt((rz1 - rz0) / eave);
                for (int ci = 0; ci < cn; ci++)
                    for (int cj = 0; cj < cnz; cj++)
                    {
                        float qx0 = rx0 + ci * eave, qx1 = qx0 + eave;
                        float qz0 = rz0 + cj * eave, qz1 = qz0 + eave;
                        float mx = (qx0 + qx1) / 2, mz = (qz0 + qz1) / 2;
                        // Each cell is a fan of four triangles around its midpoint, so the sheet
                        // can bend inside a cell. The top uses main colour; the underside,
                        // RoofSheet lower, uses trim and has its winding reversed inside Tri.
                        foreach (bool top in new[] { true, false })
                        {
                            float dy = top ? 0 : -RoofSheet;
                            Color32 col = top ? mainC : trimC;
                            Vector3 cq0 = V(qx0, qz0, dy), cq1 = V(qx1, qz0, dy),
                                    cq2 = V(qx1, qz1, dy), cq3 = V(qx0, qz1, dy),
                                    cmid = V(mx, mz, dy);
                            Tri(cmid, cq1, cq0, col, top); Tri(cmid, cq2, cq1, col, top);
                            Tri(cmid, cq3, cq2, col, top); Tri(cmid, cq0, cq3, col, top);
                        }
                    }
                // A fascia board is added only where the segment's midpoint passes InOutline, so
                // segments that fall outside the trimmed outline get none.
                void Edge(Vector3 p, Vector3 q)
                {
                    if (!InOutline(outline, (p.x + q.x) / 2, (p.z + q.z) / 2)) return;
                    b.Quad(p + Vector3.down * RoofSheet, p, q, q + Vector3.down * RoofSheet, trimC);
                }
                // Opposite sides walk their segments in opposite directions (q0→q1 on -z, q1→q0 on
                // +z), so the fascia winding mirrors from side to side.
                for (int ci = 0; ci < cn; ci++)
                {
                    float q0 = rx0 + ci * eave, q1 = q0 + eave;
                    if ((joined & RoofJoinNZ) == 0) Edge(V(q0, rz0, 0), V(q1, rz0, 0));
                    if ((joined & RoofJoinPZ) == 0) Edge(V(q1, rz1, 0), V(q0, rz1, 0));
                }
                for (int cj = 0; cj < cnz; cj++)
                {
                    float q0 = rz0 + cj * eave, q1 = q0 + eave;
                    if ((joined & RoofJoinNX) == 0) Edge(V(rx0, q1, 0), V(rx0, q0, 0));
                    if ((joined & RoofJoinPX) == 0) Edge(V(rx1, q0, 0), V(rx1, q1, 0));
                }
                // The local functions declared after this return are still in scope throughout the
                // lambda, which is how the loops above can call V and Tri.
                return;
                // Each vertex takes its height from RoofHeight with the same join bits; dy lowers
                // the underside.
                Vector3 V(float x, float z, float dy) => new(x, RoofHeight(joined, x, z) + dy, z);
                // A triangle whose centroid fails InOutline is dropped, which trims the square
                // grid to the outline. Underside triangles swap two vertices to flip their face,
                // and UvOf projects UVs from the resulting normal.
                void Tri(Vector3 a, Vector3 c, Vector3 d, Color32 col, bool up)
                {
                    if (!InOutline(outline, (a.x + c.x + d.x) / 3, (a.z + c.z + d.z) / 3)) return;
                    if (!up) (c, d) = (d, c);
                    var n = Vector3.Cross(c - a, d - a).normalized;
                    b.Tri(a, c, d, col, UvOf(a, n), UvOf(c, n), UvOf(d, n));
                }
            }, c => Same(c, mainC) ? SlotExtra : SlotTrim);
        }

        // A straight wooden run with stringers, balusters and a handrail.
        static void WoodenStairs(MeshBuilder b, Color32 board, Color32 beam)
        {
            // Eight steps rise 0.375 over a 3 m run, so tread i has its top at 0.375·(i+1),
            // reaching 3.0 on the last. Treads start at z -1.5 + 0.375·i. w = 1.25 is the tread
            // half-width.
            const float half = 1.5f, h = 3f, wide = 1.3f;
            const int steps = 8;
            float rise = h / steps, go = 3f / steps;
            float w = wide - 0.05f;
            for (int i = 0; i < steps; i++)
            {
                float y = rise * (i + 1);
                float z = -half + i * go;
                b.Box(new Vector3(0, y - 0.025f, z + go * 0.5f),
                    new Vector3(2 * w - 0.04f, 0.05f, go - 0.03f), board);
                // A small bearer sits under each end of every tread at x ±1.18, which is RoofSheet
                // in from the stringer line at ±1.25.
                foreach (float s in new[] { -1f, 1f })
                    b.Box(new Vector3(s * (w - RoofSheet), y - 0.08f, z + go * 0.5f),
                        new Vector3(0.06f, 0.06f, go - 0.06f), beam);
            }
            foreach (float s in new[] { -1f, 1f })
            {
                // String carriers along the run, foot to landing.
                b.Beam(new Vector3(s * w, 0.13f, -half + 0.02f),
                    new Vector3(s * w, h - 0.17f, half), RoofSheet, 0.3f, beam);
                // Balusters following the pitch up to the handrail.
                foreach (float q in new[] { 0.08f, 0.5f, 0.92f })
                {
                    // Balusters stand at 8%, 50% and 92% of the run: z -1.26, 0 and 1.26. yTop = z
                    // + 1.5 follows the pitch, giving 0.24, 1.5 and 2.76. Each box spans yTop -
                    // 0.1 to yTop + 0.95.
                    float z = -half + go * steps * q;
                    float yTop = (z + half) / 3f * h;
                    b.Box(new Vector3(s * (w + 0.02f), yTop + 0.475f - 0.05f, z),
                        new Vector3(0.05f, 1.05f, 0.05f), beam);
                }
                // The rail ends meet the outer balusters: at z -1.26 the height is -1.26 + 1.5 +
                // 0.95 = 1.19, the top of the first baluster, and at z 1.26 it is 3.71.
                float z0 = -half + 0.24f, z1 = -half + 2.76f;
                b.Beam(new Vector3(s * (w + 0.02f), z0 / 3f * h + h / 2f + 0.95f, z0),
                    new Vector3(s * (w + 0.02f), z1 / 3f * h + h / 2f + 0.95f, z1),
                    0.06f, RoofSheet, beam);
            }
        }

        // Centred on its floor portal. Every single door carries the keypad.
        static void DoorModel(MeshBuilder b, StructureKind kind)
        {
            // The leaf is 1.28 wide, 2.24 tall and 0.12 thick, centred on x with its bottom at y
            // 0. x0 and x1 are the hinge and lock edges at ∓0.64.
            const float w = 1.28f, h = 2.24f, t = 0.12f;
            const float x0 = -w / 2f, x1 = w / 2f;
            switch (kind)
            {
                case StructureKind.MetalDoor:
                    // The sheet panel is inset 0.02 on every side, and the Iron frame pieces are
                    // 0.02 deeper than the leaf, so they stand proud of both faces.
                    b.FittedBox(new Vector3(0, (h - 0.01f) / 2, 0),
                        new Vector3(w - 0.02f, h + 0.01f, t - 0.02f), SheetMetal);
                    const float fr = 0.06f, fz = t + 0.02f;
                    b.Box(new Vector3(0, h - fr / 2, 0), new Vector3(w, fr, fz), Iron);            // header
                    b.Box(new Vector3(0, fr / 2, 0), new Vector3(w, fr, fz), Iron);                // sill
                    b.Box(new Vector3(x0 + fr / 2, h / 2, 0), new Vector3(fr, h, fz), Iron);       // hinge jamb
                    b.Box(new Vector3(x1 - fr / 2, h / 2, 0), new Vector3(fr, h, fz), Iron);       // lock jamb
                    b.Box(new Vector3(0, h * 0.5f, 0), new Vector3(w, 0.05f, fz), Iron);           // cross rail
                    // Nine rivets per jamb, from y 0.16 to 2.08 in 0.24 steps. The next loop adds
                    // six rivets at x -0.5 to 0.5 on each of the three rails, 18 in all.
                    for (int i = 0; i < 9; i++)                  // jamb rivets
                    {
                        float yy = 0.16f + i * (h - 0.32f) / 8;
                        b.Box(new Vector3(x0 + fr / 2, yy, 0), new Vector3(0.025f, 0.025f, fz + 0.02f), Iron);
                        b.Box(new Vector3(x1 - fr / 2, yy, 0), new Vector3(0.025f, 0.025f, fz + 0.02f), Iron);
                    }
                    for (int i = 0; i < 6; i++)                  // rail rivets
                    {
                        float xx = x0 + 0.14f + i * (w - 0.28f) / 5;
                        foreach (float y in new[] { fr / 2, h * 0.5f, h - fr / 2 })
                            b.Box(new Vector3(xx, y, 0), new Vector3(0.025f, 0.025f, fz + 0.02f), Iron);
                    }
                    // Hinge straps sit on the hinge edge at y 0.3, 1.12 and 1.94, spaced (h - 0.6)
                    // / 2 = 0.82 apart.
                    for (int i = 0; i < 3; i++)                  // slab hinges
                        b.Box(new Vector3(x0 + 0.02f, 0.3f + i * (h - 0.6f) / 2, 0),
                            new Vector3(0.05f, 0.2f, fz + 0.03f), Iron);
                    b.Box(new Vector3(x1 - 0.16f, 1.05f, 0), new Vector3(0.05f, 0.05f, t + 0.14f), Iron);   // handle post
                    b.Box(new Vector3(x1 - 0.24f, 1.05f, 0), new Vector3(0.16f, 0.035f, t + 0.14f), Iron);  // handle
                    break;
                case StructureKind.ArmoredDoor:
                    // A solid HeavySteel slab with Iron stiles and rails 0.05 proud of it. The
                    // bolts and hinges are Keypad-coloured, so DoorSlot puts them in SlotExtra
                    // with the reader instead of in the Iron trim slot.
                    b.Box(new Vector3(0, (h - 0.01f) / 2, 0),
                        new Vector3(w, h + 0.01f, t), HeavySteel);
                    const float az = t + 0.05f;
                    b.Box(new Vector3(x0 + 0.09f, h / 2, 0), new Vector3(0.16f, h, az), Iron);   // hinge stile
                    b.Box(new Vector3(x1 - 0.09f, h / 2, 0), new Vector3(0.16f, h, az), Iron);   // lock stile
                    foreach (float y in new[] { 0.12f, h * 0.5f, h - 0.12f })                    // rails
                        b.Box(new Vector3(0, y, 0), new Vector3(w, 0.16f, az), Iron);
                    foreach (float y in new[] { h * 0.27f, h * 0.75f })
                        b.Box(new Vector3(0, y, 0), new Vector3(w, 0.1f, az - 0.02f), Iron);
                    // Eleven bolts per stile from y 0.12 to 2.12, 0.2 apart. The rail loop adds
                    // three per rail at x -0.275, 0 and 0.275, nine in all.
                    for (int i = 0; i < 11; i++)                  // bolts along the stiles
                    {
                        float yy = 0.12f + i * (h - 0.24f) / 10;
                        b.Box(new Vector3(x0 + 0.09f, yy, 0), new Vector3(0.05f, 0.05f, az + 0.03f), Keypad);
                        b.Box(new Vector3(x1 - 0.09f, yy, 0), new Vector3(0.05f, 0.05f, az + 0.03f), Keypad);
                    }
                    for (int j = 1; j < 4; j++)                   // bolts along the rails
                        foreach (float y in new[] { 0.12f, h * 0.5f, h - 0.12f })
                            b.Box(new Vector3(x0 + 0.09f + j * (w - 0.18f) / 4, y, 0),
                                new Vector3(0.05f, 0.05f, az + 0.03f), Keypad);
                    for (int k = 0; k < 3; k++)                   // slab hinges
                        b.Box(new Vector3(x0 + 0.03f, 0.35f + k * (h - 0.7f) / 2, 0),
                            new Vector3(0.08f, 0.26f, az + 0.04f), Keypad);
                    b.Box(new Vector3(x1 - 0.2f, 0.98f, 0), new Vector3(0.05f, 0.34f, t + 0.2f), Iron);  // pull bar
                    break;
                default: // wooden single door
                    // Iron straps at 20% and 80% of the height, each running from the hinge edge
                    // to two thirds of the width. Each has a strap end, a hinge knuckle at the
                    // edge and three Keypad-coloured nail heads.
                    b.FittedBox(new Vector3(0, (h - 0.01f) / 2, 0),
                        new Vector3(w, h + 0.01f, t), PlankDark);
                    foreach (float y in new[] { h * 0.2f, h * 0.8f })
                    {
                        b.Box(new Vector3(x0 + w * 0.33f, y, 0),
                            new Vector3(w * 0.66f, 0.07f, t + 0.02f), Iron);
                        b.Box(new Vector3(x0 + w * 0.66f, y, 0),
                            new Vector3(0.06f, 0.1f, t + 0.02f), Iron);
                        b.Box(new Vector3(x0 + 0.02f, y, 0),
                            new Vector3(0.06f, 0.16f, t + 0.05f), Iron);
                        for (int i2 = 0; i2 < 3; i2++)
                            b.Box(new Vector3(x0 + 0.14f + i2 * w * 0.2f, y, 0),
                                new Vector3(0.025f, 0.025f, t + 0.04f), Keypad);
                    }
                    b.Box(new Vector3(x1 - 0.16f, 1.05f, 0),          // knob on the edge
                        new Vector3(0.08f, 0.12f, t + 0.02f), Iron);
                    b.Box(new Vector3(x1 - 0.16f, 0.99f, 0),
                        new Vector3(0.1f, 0.025f, t + 0.1f), Iron);
                    break;
            }
            // Drawn after the switch, so every single-door kind gets the reader at DoorKeypad and
            // the light at DoorLockLight.
            b.Box(DoorKeypad,                                               // card reader
                new Vector3(0.11f, 0.15f, t + 0.06f), Keypad);
            b.Box(DoorLockLight,                                            // status light
                new Vector3(0.06f, 0.05f, t + 0.05f), Keypad);
        }

        // A square foundation: deck, slab, and four legs down to the ground, darkened below the sea.
        public static Mesh Foundation(BuildGrade grade, in FoundationLegs legs, float deckY)
        {
            // Heights are taken relative to the deck by subtracting deckY, then rounded by Q to
            // 0.05 steps, so nearby leg lengths share one stored mesh. The sea sits at 0 in the
            // frame of deckY and the feet, which is -deckY relative to the deck.
            const float cell = 3f, slab = 0.4f;
            float o = cell / 2 - 0.3f, sea = -deckY;
            float f0 = Q(legs.Foot0 - deckY), f1 = Q(legs.Foot1 - deckY),
                  f2 = Q(legs.Foot2 - deckY), f3 = Q(legs.Foot3 - deckY),
                  gmin = Q(legs.GroundMin - deckY);
            // A sea level at or under the lowest foot means nothing is wet.
            float rsea = Q(sea);
            // Example: deckY 2 with feet at -1 gives f = -3 and rsea = -2. That is above the
            // lowest foot, so leg parts below -2 are wet. deckY 5 with feet at 1 gives f = -4 and
            // rsea = -5, which is not above it, so rsea becomes -99 and every dry foundation
            // shares the "/-99" key suffix.
            float lowest = legs.Solid ? gmin - 0.3f
                : Mathf.Min(Mathf.Min(f0, f1), Mathf.Min(f2, f3));
            if (rsea <= lowest) rsea = -99;
            sea = rsea;
            // Solid foundations key on gmin alone, legged ones on all four feet. Both add grade
            // and the rounded sea, which together cover everything the build below reads.
            string k = "fnd/" + grade
                + (legs.Solid
                    ? "/solid/" + gmin
                    : "/" + f0 + "/" + f1 + "/" + f2 + "/" + f3)
                + "/" + rsea;
            GradeColors(grade, out var mainC, out var trimC);
            bool solidLegs = legs.Solid;
            // The stone grade draws its slab frame in StoneGrey instead of its own trim, so below
            // the sea WetRaster turns it into WetMarkStone.
            var frame = grade == BuildGrade.Stone ? StoneGrey : trimC;
            // WetMark goes to slot 3 and WetMarkStone to slot 4. StoneGrey and the other fixed
            // colours fall to SlotOther.
            System.Func<Color32, int> cls = c => Same(c, mainC) ? SlotMain
                : Same(c, trimC) ? SlotTrim
                : Same(c, WetMark) ? SlotWetTrim
                : Same(c, WetMarkStone) ? SlotWetExtra : SlotOther;
            return Cached(k, b =>
            {
                b.Box(new Vector3(0, -0.04f, 0), new Vector3(cell - 0.1f, 0.1f, cell - 0.1f), mainC);
                for (int s = -1; s <= 1; s += 2)
                    b.Box(new Vector3(s * 0.75f, 0.005f, 0),
                        new Vector3(0.06f, 0.02f, cell - 0.2f), trimC);
                // A frame block runs from -0.09 down to -0.4 (centre -0.245, height 0.31) under
                // the deck. Boards 0.1 thick follow on all four sides over the full slab depth;
                // the pair facing z is 3.2 long so it covers the corners.
                b.Box(new Vector3(0, -0.09f - (slab - 0.09f) / 2, 0), new Vector3(cell, slab - 0.09f, cell), frame);
                const float bt = 0.1f;
                for (int s = -1; s <= 1; s += 2)
                {
                    b.Box(new Vector3(0, -slab / 2, s * (cell + bt) / 2),
                        new Vector3(cell + 2 * bt, slab, bt), frame);
                    b.Box(new Vector3(s * (cell + bt) / 2, -slab / 2, 0),
                        new Vector3(bt, slab, cell), frame);
                }
                float yb = -slab;
                // Solid: one skirt block down into the ground.
                if (solidLegs)
                {
                    // The skirt runs from 0.3 below the lowest ground point up to the slab
                    // underside at -0.4. Waterline splits it at the sea so the lower part can take
                    // the wet colour. Returning here skips legs, rim and bracing.
                    Waterline(sea, gmin - 0.3f, yb,
                        (y0, y1, w) => b.Box(new Vector3(0, (y0 + y1) / 2, 0),
                            new Vector3(cell - 0.04f, y1 - y0, cell - 0.04f),
                            WetRaster(frame, w)));
                    return;
                }
                float[] fs = { f0, f1, f2, f3 };
                // Bit 0 of i picks the x side and i < 2 picks the -z side: 0 is (-o,-o), 1 is
                // (o,-o), 2 is (-o,o) and 3 is (o,o), with o = 1.2. Foot0 to Foot3 follow the same
                // order.
                Vector3 LegAt(int i) => new Vector3((i & 1) == 0 ? -o : o, 0, i < 2 ? -o : o);
                for (int i = 0; i < 4; i++)
                {
                    var p = LegAt(i);
                    Leg(b, grade, p.x, p.z, fs[i], yb, sea, trimC);
                }
                // Stone foundations stop at their columns and get no rim or bracing.
                if (grade == BuildGrade.Stone) return;
                // A rim under the slab around all four sides.
                for (int i = 0; i < 4; i++)
                {
                    // Rims 0 and 1 run along x at z -o and +o; rims 2 and 3 run along z at x -o
                    // and +o. Each is 2·o + 0.2 = 2.6 long and hangs just below the slab.
                    bool alongX = i < 2;
                    float side = i % 2 == 0 ? -o : o;
                    var rp = alongX ? new Vector3(0, yb - 0.1f, side)
                                    : new Vector3(side, yb - 0.1f, 0);
                    b.Box(rp, alongX ? new Vector3(2 * o + 0.2f, 0.2f, 0.18f)
                                     : new Vector3(0.18f, 0.2f, 2 * o + 0.2f), trimC);
                }
                // Cross bracing between neighbouring legs, set just outside each side.
                int[,] pairs = { { 0, 1 }, { 2, 3 }, { 0, 2 }, { 1, 3 } };
                // The wood grade braces in its main plank colour; every other grade braces in
                // trim.
                Color32 beam = grade == BuildGrade.Wood ? mainC : trimC;
                bool metal = grade >= BuildGrade.Metal;
                for (int p = 0; p < 4; p++)
                {
                    // Pairs 0–1 and 2–3 are the -z and +z sides, and pairs 0–2 and 1–3 are the -x
                    // and +x sides. dir points outward from each side, so the braces sit just
                    // outside the legs.
                    int a = pairs[p, 0], c = pairs[p, 1];
                    float f = fs[a], g = fs[c];
                    // top is 0.25 under the slab (-0.65). stub is 0.45 above the higher foot, but
                    // never more than 2.4 below top. Feet -2.0 and -2.5 give stub -1.55, a 0.9
                    // span, so the pair is braced. Feet -5 and -6 hit the cap at -3.05. If the
                    // higher foot is above -1.7, the span is under 0.6 and the pair is skipped.
                    float top = yb - 0.25f, stub = Mathf.Max(Mathf.Max(f, g) + 0.45f, top - 2.4f);
                    if (top - stub < 0.6f) continue;  // legs too short to brace
                    var pa = LegAt(a);
                    var pc = LegAt(c);
                    Vector3 dir = p == 0 ? Vector3.back : p == 1 ? Vector3.forward
                        : p == 2 ? Vector3.left : Vector3.right;
                    var off = dir * (metal ? 0.16f : 0.19f);
                    Vector3 At(Vector3 q, float y) => new Vector3(q.x, y, q.z) + off;
                    if (metal)
                    {
                        b.Beam(At(pa, top), At(pc, stub), 0.04f, 0.05f, trimC);
                        b.Beam(At(pc, top), At(pa, stub), 0.04f, 0.05f, trimC);
                    }
                    else
                    {
                        b.Beam(At(pa, top), At(pc, stub), 0.06f, 0.16f, beam);
                        // The second board is pushed a further 0.06 outward, so the two diagonals
                        // of the X lie in separate planes.
                        b.Beam(At(pc, top) + dir * 0.06f, At(pa, stub) + dir * 0.06f, 0.06f, 0.16f, beam);
                    }
                    // A low tie where the legs are long.
                    if (top - Mathf.Max(f, g) > 2.8f)
                    {
                        // Example: feet -5 and -6 put top 4.35 above the higher foot, which is
                        // over 2.8, so a horizontal tie runs between the two legs at -4.5.
                        float back = Mathf.Max(f, g) + 0.5f;
                        b.Beam(At(pa, back), At(pc, back), 0.07f, metal ? 0.08f : 0.16f, metal ? trimC : beam);
                    }
                }
            }, cls);
        }

        /// <summary>
        /// Rounds to the nearest 0.05. Example: -1.23 gives round(-24.6) / 20 = -1.25. This puts
        /// foundation keys and sea levels on a coarse grid.
        /// </summary>
        static float Q(float v) => Mathf.Round(v * 20) / 20;

        // Splits a vertical span at the sea level; the part below is drawn wet.
        static void Waterline(float sea, float y0, float y1, System.Action<float, float, bool> part)
        {
            // Calls part up to twice. The wet piece runs from y0 to min(sea, y1), unless the sea
            // is no more than 0.02 above y0. The dry piece runs from max(sea, y0) to y1 when y1 is
            // above the sea. Example: sea -2 on the span -3..-0.4 gives wet -3..-2 and dry
            // -2..-0.4. Sea -99 gives one dry piece, and an empty or inverted span draws nothing.
            if (y1 <= y0) return;
            if (sea > y0 + 0.02f) part(y0, Mathf.Min(sea, y1), true);
            if (y1 > sea) part(Mathf.Max(sea, y0), y1, false);
        }

        // One foundation leg from its foot up to the slab underside.
        static void Leg(MeshBuilder b, BuildGrade grade, float px, float pz, float foot, float yb,
            float sea, Color32 trim)
        {
            // Stone legs have a 0.48-square column from the foot to the slab and a 0.62 plinth up
            // to 0.6 above the foot, never past yb. Each is split and coloured through WetRaster,
            // and a cap block sits just under the slab.
            switch (grade)
            {
                case BuildGrade.Stone:
                    Waterline(sea, foot, yb, (y0, y1, w) =>
                        b.Box(new Vector3(px, (y0 + y1) / 2, pz),
                            new Vector3(0.48f, y1 - y0, 0.48f), WetRaster(StoneGrey, w)));
                    Waterline(sea, foot, Mathf.Min(foot + 0.6f, yb), (y0, y1, w) =>
                        b.Box(new Vector3(px, (y0 + y1) / 2, pz),
                            new Vector3(0.62f, y1 - y0, 0.62f), WetRaster(StoneGrey, w)));
                    b.Box(new Vector3(px, yb - 0.08f, pz), new Vector3(0.6f, 0.16f, 0.6f), StoneGrey);
                    break;
                case BuildGrade.Metal:
                case BuildGrade.Steel:   // I-beam leg on a foot plate
                    Waterline(sea, foot, yb, (y0, y1, w) =>
                    {
                        // The web and the two flanges at ±0.12 all take the wet or dry colour of
                        // the span being drawn.
                        var c4 = WetRaster(trim, w);
                        float cen = (y0 + y1) / 2, hh = y1 - y0;
                        b.Box(new Vector3(px, cen, pz), new Vector3(0.04f, hh, 0.24f), c4);
                        b.Box(new Vector3(px - 0.12f, cen, pz), new Vector3(0.03f, hh, 0.28f), c4);
                        b.Box(new Vector3(px + 0.12f, cen, pz), new Vector3(0.03f, hh, 0.28f), c4);
                    });
                    // The foot plate sits 0.32 above the foot and turns wet only when the sea is
                    // above that height.
                    b.Box(new Vector3(px, foot + 0.32f, pz),
                        new Vector3(0.4f, 0.04f, 0.4f), WetRaster(trim, sea > foot + 0.32f));
                    break;
                default:            // timber post
                    Waterline(sea, foot, yb, (y0, y1, w) =>
                        b.Box(new Vector3(px, (y0 + y1) / 2, pz),
                            new Vector3(0.3f, y1 - y0, 0.3f), WetRaster(trim, w)));
                    break;
            }
        }

        public static Mesh Oven(StructureKind kind, bool lit)
        {
            // The lit flag swaps Soot for Ember and is part of the key ("campfireTrue",
            // "campfireFalse", "furnaceTrue", …), so both states stay stored.
            Color32 fire = lit ? Ember : Soot;
            if (kind == StructureKind.Campfire)
                return Cached("campfire" + lit, b =>
                {
                    // Six stones at 60° steps on a 0.45 ring, each given its own Rock integer, 111
                    // to 116.
                    for (int i = 0; i < 6; i++)
                    {
                        float a = i * Mathf.PI / 3;
                        b.Rock(new Vector3(Mathf.Sin(a) * 0.45f, 0.08f, Mathf.Cos(a) * 0.45f),
                            Vector3.one * 0.13f, 111 + i, StoneGrey);
                    }
                    b.Box(new Vector3(0, 0.1f, 0), new Vector3(0.7f, 0.08f, 0.1f), Bark);
                    b.Box(new Vector3(0, 0.1f, 0), new Vector3(0.1f, 0.08f, 0.7f), Bark);
                    // A lit fire adds a flame cylinder and returns. An unlit one gets a low plate
                    // in the soot colour instead. Either fire colour is neither StoneGrey nor
                    // Bark, so it lands in SlotExtra.
                    if (lit)
                    {
                        b.Cylinder(new Vector3(0, 0.1f, 0), 0.22f, 0, 0.55f, 5, fire);
                        return;
                    }
                    b.Box(new Vector3(0, 0.05f, 0), new Vector3(0.3f, 0.04f, 0.3f), fire);
                }, c => Same(c, StoneGrey) ? SlotMain : Same(c, Bark) ? SlotTrim : SlotExtra);
            return Cached("furnace" + lit, b =>
            {
                // A stone body 1.1 high with an Iron flue on top and a fire-coloured opening on
                // the +z side. StoneGrey maps to SlotMain, Iron to SlotTrim and the opening to
                // SlotExtra.
                b.Cylinder(new Vector3(0, 0, 0), 0.5f, 0.38f, 1.1f, 7, StoneGrey);
                b.Cylinder(new Vector3(0, 1.1f, 0), 0.2f, 0.16f, 0.3f, 6, Iron);
                b.Box(new Vector3(0, 0.32f, 0.42f), new Vector3(0.36f, 0.28f, 0.12f), fire);
            }, c => Same(c, StoneGrey) ? SlotMain : Same(c, Iron) ? SlotTrim : SlotExtra);
        }

        // Upright timbers across a wall face.
        static void Studs(MeshBuilder b, float x0, float x1, float y0, float y1, float t, Color32 trim)
        {
            // Uprights are placed every 1.2 starting at x0 + 0.3, while below x1 - 0.2. On
            // -1.5..1.5 that gives -1.2, 0 and 1.2. Each is 0.05 deeper than the wall, so it shows
            // on both faces.
            float h = y1 - y0;
            for (float x = x0 + 0.3f; x < x1 - 0.2f; x += 1.2f)
                b.Box(new Vector3(x, y0 + h / 2, 0), new Vector3(0.12f, h - 0.01f, t + 0.05f), trim);
        }

        /// <summary>
        /// One combined figure with no slot function, so the builder's SlotOf is null. The legs
        /// stand on y 0 and the head reaches 1.75.
        /// </summary>
        public static Mesh PlayerBody() => Cached("player", b =>
        {
            var skin = new Color32(214, 170, 130, 255);
            var shirt = new Color32(120, 96, 70, 255);
            var pants = new Color32(62, 66, 70, 255);
            b.Box(new Vector3(-0.13f, 0.42f, 0), new Vector3(0.2f, 0.84f, 0.24f), pants);
            b.Box(new Vector3(0.13f, 0.42f, 0), new Vector3(0.2f, 0.84f, 0.24f), pants);
            b.Box(new Vector3(0, 1.14f, 0), new Vector3(0.5f, 0.6f, 0.28f), shirt);
            b.Box(new Vector3(-0.33f, 1.14f, 0), new Vector3(0.14f, 0.6f, 0.16f), shirt);
            b.Box(new Vector3(0.33f, 1.14f, 0), new Vector3(0.14f, 0.6f, 0.16f), shirt);
            b.Box(new Vector3(0, 1.6f, 0), new Vector3(0.3f, 0.3f, 0.3f), skin);
        });

        public enum BodyPart { Leg = 0, Torso = 1, Head = 2, Arm = 3 }

        // Separate limbs, each pivoting at its joint at the origin.
        public static Mesh PlayerPart(BodyPart part)
        {
            var skin = new Color32(214, 170, 130, 255);
            var shirt = new Color32(120, 96, 70, 255);
            var pants = new Color32(62, 66, 70, 255);
            // Skin maps to slot 1 and every other colour to 0. The torso maps everything to 0.
            System.Func<Color32, int> skinSlot = c => Same(c, skin) ? 1 : 0;
            switch (part)
            {
                case BodyPart.Leg:
                    return Cached("part-leg", b =>
                    {
                        // Leg and arm geometry lies below y 0, while torso and head geometry lies
                        // above it.
                        b.Box(new Vector3(0, -0.42f, 0), new Vector3(0.2f, 0.84f, 0.24f), pants);
                        b.Box(new Vector3(0, -0.8f, 0.05f), new Vector3(0.21f, 0.08f, 0.32f), new Color32(48, 40, 34, 255));
                    }, skinSlot);
                case BodyPart.Torso:
                    return Cached("part-torso", b =>
                        b.Box(new Vector3(0, 0.3f, 0), new Vector3(0.5f, 0.6f, 0.28f), shirt), c => 0);
                case BodyPart.Head:
                    return Cached("part-head", b =>
                    {
                        b.Box(new Vector3(0, 0.16f, 0), new Vector3(0.3f, 0.3f, 0.3f), skin);
                        b.Box(new Vector3(0, 0.2f, 0.15f), new Vector3(0.2f, 0.05f, 0.02f), new Color32(40, 34, 30, 255));
                    }, skinSlot);
                default:
                    return Cached("part-arm", b =>
                    {
                        b.Box(new Vector3(0, -0.27f, 0), new Vector3(0.14f, 0.58f, 0.16f), shirt);
                        b.Box(new Vector3(0, -0.6f, 0), new Vector3(0.12f, 0.1f, 0.12f), skin);
                    }, skinSlot);
            }
        }

        public static Mesh Stump() => Cached("stump", b =>
        {
            // A bark stump with a thin pale disc laid on top at y 0.42 as its cut face; no slot
            // function.
            b.Cylinder(new Vector3(0, -0.3f, 0), 0.42f, 0.36f, 0.72f, 6, Bark);
            b.Cylinder(new Vector3(0, 0.42f, 0), 0.34f, 0.3f, 0.02f, 6, new Color32(196, 160, 112, 255));
        });

        public static Mesh Rubble(bool stone)
        {
            // Two fixed keys, one for wood debris and one for stone debris.
            if (!stone)
                return Cached("rubble-wood", b =>
                {
                    b.Box(Vector3.zero, new Vector3(0.6f, 0.1f, 0.22f), Plank);
                    b.Box(new Vector3(0.12f, 0.06f, 0), new Vector3(0.12f, 0.04f, 0.24f), PlankDark);
                });
            return Cached("rubble-stone", b =>
                b.Rock(Vector3.zero, new Vector3(0.22f, 0.16f, 0.2f), 23, StoneGrey));
        }

        public static Mesh Chip(NodeKind kind)
        {
            // A small fragment per node kind; any kind without a case gets the leaf chip.
            switch (kind)
            {
                case NodeKind.Tree:
                    return Cached("chip-wood", b => b.Box(Vector3.zero, new Vector3(0.09f, 0.05f, 0.14f), Plank));
                case NodeKind.Stone:
                    return Cached("chip-stone", b => b.Rock(Vector3.zero, Vector3.one * 0.06f, 13, StoneGrey));
                case NodeKind.Metal:
                    return Cached("chip-ore", b => b.Rock(Vector3.zero, Vector3.one * 0.06f, 17, Ore));
                case NodeKind.Sulfur:
                    return Cached("chip-sulfur", b => b.Rock(Vector3.zero, Vector3.one * 0.06f, 19, SulfurYellow));
                default:
                    return Cached("chip-leaf", b => b.Box(Vector3.zero, new Vector3(0.1f, 0.02f, 0.08f), Leaf));
            }
        }

        // Items as held in the hand.
        public static Mesh Held(ItemId item) => Cached("held" + item, b =>
        {
            // Keyed "held" plus the item name, with HeldSlot grouping colours. Shapes extend along
            // +z from the origin; the hatchet handle, for example, spans z -0.125 to 0.425 with
            // its head at 0.38. Items without a case get a skin-coloured box.
            Color32 wood = Plank, steel = Steel;
            var cloth = new Color32(230, 226, 214, 255);
            switch (item)
            {
                case ItemId.Rock:
                    b.Rock(Vector3.zero, Vector3.one * 0.11f, 5, StoneGrey);
                    return;
                case ItemId.Hatchet:
                    b.Box(new Vector3(0, 0, 0.15f), new Vector3(0.04f, 0.04f, 0.55f), wood);
                    b.Box(new Vector3(0, 0.07f, 0.38f), new Vector3(0.03f, 0.2f, 0.14f), steel);
                    return;
                case ItemId.Pickaxe:
                    b.Box(new Vector3(0, 0, 0.15f), new Vector3(0.04f, 0.04f, 0.55f), wood);
                    b.Box(new Vector3(0, 0, 0.42f), new Vector3(0.03f, 0.42f, 0.05f), steel);
                    return;
                case ItemId.Spear:
                    b.Box(new Vector3(0, 0, 0.3f), new Vector3(0.035f, 0.035f, 1.1f), wood);
                    b.Box(new Vector3(0, 0, 0.9f), new Vector3(0.05f, 0.05f, 0.18f), steel);
                    return;
                case ItemId.Pistol:
                    b.Box(new Vector3(0, 0.03f, 0.12f), new Vector3(0.045f, 0.06f, 0.28f), Iron);
                    b.Box(new Vector3(0, -0.07f, 0.02f), new Vector3(0.04f, 0.14f, 0.06f), wood);
                    return;
                case ItemId.Bandage:
                    b.Box(Vector3.zero, new Vector3(0.1f, 0.08f, 0.1f), cloth);
                    return;
                case ItemId.Berries:
                    b.Rock(Vector3.zero, Vector3.one * 0.07f, 9, Berry);
                    return;
                case ItemId.Hammer:
                    b.Box(new Vector3(0, 0, 0.14f), new Vector3(0.035f, 0.035f, 0.42f), wood);
                    b.Box(new Vector3(0, 0, 0.36f), new Vector3(0.06f, 0.16f, 0.06f), steel);
                    return;
                case ItemId.Satchel:
                    b.Box(Vector3.zero, new Vector3(0.2f, 0.12f, 0.14f), new Color32(120, 60, 40, 255));
                    return;
                case ItemId.BlastCharge:
                    b.Box(Vector3.zero, new Vector3(0.22f, 0.14f, 0.16f), Iron);
                    b.Box(new Vector3(0, 0.08f, 0), new Vector3(0.06f, 0.04f, 0.06f), Ember);
                    return;
                case ItemId.MetalHatchet:
                    b.Box(new Vector3(0, 0, 0.15f), new Vector3(0.04f, 0.04f, 0.6f), PlankDark);
                    b.Box(new Vector3(0, 0.08f, 0.4f), new Vector3(0.03f, 0.24f, 0.16f), steel);
                    return;
                case ItemId.MetalPickaxe:
                    b.Box(new Vector3(0, 0, 0.15f), new Vector3(0.04f, 0.04f, 0.6f), PlankDark);
                    b.Box(new Vector3(0, 0, 0.45f), new Vector3(0.035f, 0.5f, 0.05f), steel);
                    return;
                case ItemId.Club:
                    b.Cylinder(new Vector3(0, 0, -0.1f), 0.03f, 0.07f, 0.6f, 6, wood);
                    return;
                case ItemId.Machete:
                    b.Box(new Vector3(0, 0, 0), new Vector3(0.035f, 0.035f, 0.14f), PlankDark);
                    b.Box(new Vector3(0, 0.02f, 0.3f), new Vector3(0.01f, 0.07f, 0.46f), steel);
                    return;
                case ItemId.Bow:
                    b.Box(new Vector3(0, 0, 0.2f), new Vector3(0.03f, 0.7f, 0.03f), wood);
                    b.Box(new Vector3(0, 0, 0.16f), new Vector3(0.005f, 0.68f, 0.005f), cloth);
                    return;
                case ItemId.Crossbow:
                    b.Box(new Vector3(0, 0, 0.15f), new Vector3(0.05f, 0.05f, 0.45f), wood);
                    b.Box(new Vector3(0, 0, 0.36f), new Vector3(0.5f, 0.03f, 0.04f), steel);
                    return;
                case ItemId.Rifle:
                    b.Box(new Vector3(0, 0.02f, 0.3f), new Vector3(0.04f, 0.05f, 0.75f), Iron);
                    b.Box(new Vector3(0, -0.03f, 0.02f), new Vector3(0.05f, 0.1f, 0.28f), wood);
                    return;
                case ItemId.MedKit:
                    b.Box(Vector3.zero, new Vector3(0.16f, 0.1f, 0.12f), cloth);
                    b.Box(new Vector3(0, 0.051f, 0), new Vector3(0.1f, 0.01f, 0.03f), new Color32(200, 40, 40, 255));
                    return;
                case ItemId.Tuber:
                case ItemId.BakedTuber:
                    b.Rock(Vector3.zero, new Vector3(0.08f, 0.06f, 0.1f), 13,
                        item == ItemId.Tuber ? new Color32(150, 120, 80, 255) : new Color32(120, 70, 30, 255));
                    return;
                case ItemId.WaterBottle:
                    b.Cylinder(new Vector3(0, -0.09f, 0), 0.062f, 0.058f, 0.17f, 12, new Color32(78, 92, 64, 255));
                    b.Cylinder(new Vector3(0, -0.03f, 0), 0.065f, 0.065f, 0.025f, 12, new Color32(58, 70, 48, 255));
                    b.Cylinder(new Vector3(0, 0.08f, 0), 0.024f, 0.022f, 0.04f, 8, steel);
                    return;
                case ItemId.CannedFood:
                    b.Cylinder(new Vector3(0, -0.05f, 0), 0.045f, 0.045f, 0.1f, 12, steel);
                    b.Cylinder(new Vector3(0, -0.035f, 0), 0.0465f, 0.0465f, 0.07f, 12, new Color32(180, 60, 40, 255));
                    return;
                case ItemId.Pipe:
                    b.Cylinder(new Vector3(0, -0.15f, 0), 0.025f, 0.025f, 0.32f, 8, Iron);
                    return;
                case ItemId.Gear:
                    b.Cylinder(new Vector3(0, -0.012f, 0), 0.06f, 0.06f, 0.024f, 12, steel);
                    // Ten teeth at 36° steps on a 0.07 ring around the 0.06 disc.
                    for (int i = 0; i < 10; i++)
                    {
                        float a = i * Mathf.PI / 5;
                        b.Box(new Vector3(Mathf.Sin(a) * 0.07f, 0, Mathf.Cos(a) * 0.07f),
                            new Vector3(0.018f, 0.024f, 0.018f), steel);
                    }
                    return;
                case ItemId.Spring:
                    for (int i = 0; i < 6; i++)
                        b.Cylinder(new Vector3(0, -0.06f + i * 0.022f, 0), 0.03f, 0.03f, 0.008f, 10, steel);
                    return;
                case ItemId.Rope:
                    b.Rock(Vector3.zero, new Vector3(0.09f, 0.04f, 0.09f), 21, new Color32(160, 132, 88, 255));
                    return;
                case ItemId.Blade:
                    b.Box(new Vector3(0, 0, 0.12f), new Vector3(0.01f, 0.05f, 0.36f), steel);
                    return;
                case ItemId.SheetMetal:
                    b.Box(Vector3.zero, new Vector3(0.22f, 0.012f, 0.16f), Iron);
                    return;
                case ItemId.PistolFrame:
                case ItemId.SmgFrame:
                case ItemId.RifleFrame:
                    b.Box(new Vector3(0, 0.02f, 0.08f),
                        new Vector3(0.04f, 0.05f, item == ItemId.RifleFrame ? 0.3f : 0.2f), Iron);
                    b.Box(new Vector3(0, -0.04f, 0), new Vector3(0.035f, 0.08f, 0.04f), Iron);
                    return;
                case ItemId.Electronics:
                    b.Box(Vector3.zero, new Vector3(0.12f, 0.012f, 0.09f), new Color32(40, 110, 60, 255));
                    b.Box(new Vector3(0.02f, 0.012f, 0), new Vector3(0.03f, 0.012f, 0.03f), Iron);
                    return;
                default:
                    b.Box(new Vector3(0, -0.02f, 0), new Vector3(0.09f, 0.09f, 0.14f), new Color32(214, 170, 130, 255));
                    return;
            }
        }, HeldSlot);

        /// <summary>
        /// A plain white lump under the key "blob".
        /// </summary>
        public static Mesh Blob() => Cached("blob", b =>
            b.Rock(Vector3.zero, Vector3.one * 0.5f, 3, new Color32(255, 255, 255, 255)));

        public static Mesh Berries(int variant) => Cached("berries" + (variant % 3), b =>
        {
            // Five lumps scattered within ±0.03 by a System.Random seeded from the folded variant,
            // so the offsets are fixed for each key.
            var rng = new System.Random(500 + variant % 3);
            for (int i = 0; i < 5; i++)
            {
                var p = new Vector3((float)rng.NextDouble() - 0.5f, (float)rng.NextDouble() - 0.5f,
                    (float)rng.NextDouble() - 0.5f) * 0.06f;
                b.Rock(p, Vector3.one * 0.014f, 600 + i + variant * 7, Berry);
            }
        });

        // Three logs leaning together into a cone.
        public static Mesh CampfireLogs() => Cached("campfire-logs", b =>
        {
            // Three logs 120° apart, each running from a foot on a 0.32 ring at y 0.05 to a shared
            // tip at (0, 0.32, 0).
            for (int i = 0; i < 3; i++)
            {
                float a = i * Mathf.PI * 2 / 3;
                var foot = new Vector3(Mathf.Sin(a), 0, Mathf.Cos(a)) * 0.32f + Vector3.up * 0.05f;
                var tip = Vector3.up * 0.32f;
                var axis = (tip - foot).normalized;
                // u and v are perpendicular to the log axis and to each other, with length 0.05.
                // The six side quads taper to 80% at the tip, and no end caps are drawn.
                var u = Vector3.Cross(axis, Vector3.up).normalized * 0.05f;
                var v = Vector3.Cross(u, axis).normalized * 0.05f;
                for (int j = 0; j < 6; j++)
                {
                    float a0 = j * Mathf.PI / 3, a1 = (j + 1) * Mathf.PI / 3;
                    var r0 = u * Mathf.Cos(a0) + v * Mathf.Sin(a0);
                    var r1 = u * Mathf.Cos(a1) + v * Mathf.Sin(a1);
                    b.Quad(foot + r0, tip + r0 * 0.8f, tip + r1 * 0.8f, foot + r1, Bark);
                }
            }
        });

        public static Mesh Plate() => Cached("plate", b =>
            b.Box(new Vector3(0, 0.012f, 0), new Vector3(0.9f, 0.024f, 0.6f), Iron));

        /// <summary>
        /// Iron maps to BenchIron and Steel to BenchSteel; Plank, PlankDark and any other colour
        /// map to BenchWood.
        /// </summary>
        static int BenchSlot(Color32 c)
        {
            if (Same(c, Iron)) return BenchIron;
            if (Same(c, Steel)) return BenchSteel;
            return BenchWood;
        }

        // Tools and fittings on the workbench: vice, tool board, shelf.
        static void BenchFittings(MeshBuilder b)
        {
            // A steel top plate covers the right part of the bench top at y 0.908, with a steel
            // lip on its front edge and an iron edge strip along the whole front.
            b.Box(new Vector3(0.3f, 0.908f, 0.04f), new Vector3(0.92f, 0.016f, 0.74f), Steel);
            b.Box(new Vector3(0.3f, 0.87f, 0.415f), new Vector3(0.92f, 0.07f, 0.012f), Steel);
            b.Box(new Vector3(0, 0.85f, 0.455f), new Vector3(1.62f, 0.035f, 0.012f), Iron);
            for (int s = -1; s <= 1; s += 2)
                b.Box(new Vector3(s * 0.79f, 0.81f, 0.4f), new Vector3(0.012f, 0.1f, 0.1f), Iron);
            // Vice
            const float vx = -0.52f, vz = 0.36f;
            b.Box(new Vector3(vx, 0.93f, vz - 0.04f), new Vector3(0.2f, 0.06f, 0.2f), Iron);
            b.Box(new Vector3(vx, 1f, vz + 0.04f), new Vector3(0.22f, 0.11f, 0.06f), Iron);
            b.Box(new Vector3(vx, 1f, vz + 0.17f), new Vector3(0.22f, 0.11f, 0.06f), Iron);
            b.Box(new Vector3(vx, 1.04f, vz + 0.075f), new Vector3(0.2f, 0.03f, 0.012f), Steel);
            b.Box(new Vector3(vx, 1.04f, vz + 0.135f), new Vector3(0.2f, 0.03f, 0.012f), Steel);
            b.Box(new Vector3(vx, 0.96f, vz + 0.105f), new Vector3(0.06f, 0.03f, 0.08f), Iron);
            b.Box(new Vector3(vx, 0.985f, vz + 0.27f), new Vector3(0.024f, 0.024f, 0.14f), Steel);
            b.Box(new Vector3(vx, 0.985f, vz + 0.345f), new Vector3(0.26f, 0.018f, 0.018f), Steel);
            for (int s = -1; s <= 1; s += 2)
                b.Box(new Vector3(vx + s * 0.135f, 0.985f, vz + 0.345f), new Vector3(0.03f, 0.03f, 0.03f), Iron);
            // Tool board at the back
            for (int s = -1; s <= 1; s += 2)
                b.Box(new Vector3(s * 0.76f, 1.32f, -0.41f), new Vector3(0.06f, 0.84f, 0.06f), PlankDark);
            // The back board is Plank and sits between the PlankDark posts, with a shelf at 1.7
            // and a rail at 1.02.
            b.Box(new Vector3(0, 1.35f, -0.425f), new Vector3(1.46f, 0.66f, 0.025f), Plank);
            b.Box(new Vector3(0, 1.7f, -0.37f), new Vector3(1.58f, 0.03f, 0.15f), PlankDark);
            b.Box(new Vector3(0, 1.02f, -0.41f), new Vector3(1.46f, 0.04f, 0.04f), PlankDark);
            for (int i = 0; i < 6; i++)
                b.Box(new Vector3(-0.6f + i * 0.24f, 1.56f, -0.4f), new Vector3(0.015f, 0.015f, 0.04f), Iron);
            b.Box(new Vector3(0.38f, 1.4f, -0.405f), new Vector3(0.42f, 0.13f, 0.006f), Steel);
            b.Box(new Vector3(0.64f, 1.43f, -0.4f), new Vector3(0.11f, 0.09f, 0.025f), PlankDark);
            b.Box(new Vector3(0.12f, 1.4f, -0.405f), new Vector3(0.035f, 0.26f, 0.012f), Steel);
            b.Box(new Vector3(0.12f, 1.545f, -0.405f), new Vector3(0.07f, 0.04f, 0.012f), Steel);
            for (int i = 0; i < 2; i++)
            {
                float x = -0.08f - i * 0.08f;
                b.Box(new Vector3(x, 1.46f, -0.405f), new Vector3(0.03f, 0.1f, 0.03f), Iron);
                b.Box(new Vector3(x, 1.35f, -0.405f), new Vector3(0.008f, 0.13f, 0.008f), Steel);
            }
            // Shelf items and loose tools on the top
            b.Cylinder(new Vector3(-0.5f, 1.715f, -0.37f), 0.05f, 0.05f, 0.1f, 10, Iron);
            b.Cylinder(new Vector3(-0.36f, 1.715f, -0.37f), 0.04f, 0.04f, 0.13f, 10, Steel);
            b.Box(new Vector3(0.45f, 1.765f, -0.37f), new Vector3(0.24f, 0.1f, 0.11f), Iron);
            b.Cylinder(new Vector3(0.62f, 0.916f, -0.22f), 0.055f, 0.05f, 0.12f, 10, Iron);
            b.Box(new Vector3(0.18f, 0.924f, 0.12f), new Vector3(0.3f, 0.012f, 0.025f), Steel);
            b.Box(new Vector3(0.38f, 0.928f, 0.12f), new Vector3(0.1f, 0.02f, 0.03f), PlankDark);
            b.Box(new Vector3(0.3f, 0.924f, 0.24f), new Vector3(0.024f, 0.012f, 0.2f), Steel);
        }

        /// <summary>
        /// The fittings alone, under their own key, with the same BenchSlot mapping as the full
        /// bench.
        /// </summary>
        public static Mesh WorkbenchFittings() => Cached("benchfittings", BenchFittings, BenchSlot);

        // Three crossed double-sided flame sheets.
        public static Mesh Flame() => Cached("flame", b =>
        {
            // Sheets at 0°, 60° and 120°. Each quad and tip triangle is added with both windings,
            // so every sheet shows from either side.
            for (int i = 0; i < 3; i++)
            {
                var rot = Quaternion.Euler(0, i * 60f, 0);
                var l0 = rot * new Vector3(-0.2f, 0, 0);
                var r0 = rot * new Vector3(0.2f, 0, 0);
                var l1 = rot * new Vector3(-0.12f, 0.25f, 0.02f);
                var r1 = rot * new Vector3(0.1f, 0.28f, -0.02f);
                var tip = rot * new Vector3(0.02f, 0.62f, 0);
                b.Quad(l0, l1, r1, r0, Ember);
                b.Quad(r0, r1, l1, l0, Ember);
                b.Tri(l1, tip, r1, Ember);
                b.Tri(r1, tip, l1, Ember);
            }
        });

        /// <summary>
        /// A 2400 m square at y 0 in white.
        /// </summary>
        public static Mesh SeaQuad() => Cached("sea", b =>
            b.Quad(new Vector3(-1200, 0, -1200), new Vector3(-1200, 0, 1200),
                new Vector3(1200, 0, 1200), new Vector3(1200, 0, -1200), new Color32(255, 255, 255, 255)));

        /// <summary>
        /// Kinds that Structure hands to PartMesh instead of drawing through its own switch.
        /// </summary>
        public static bool IsPart(StructureKind k)
            => StructureDefs.IsPitched(k) || k == StructureKind.GableWall || k == StructureKind.GarageFrame
                || k == StructureKind.DoubleDoorway || k == StructureKind.GarageDoor
                || k == StructureKind.DoubleDoor || k == StructureKind.DoubleMetalDoor
                || k == StructureKind.Shutters || StructureDefs.IsWindowInsert(k);

        /// <summary>
        /// True for a door kind that IsSingleDoor rejects.
        /// </summary>
        public static bool IsPartDoor(StructureKind k)
            => StructureDefs.IsDoor(k) && !StructureDefs.IsSingleDoor(k);

        public static Mesh PartMesh(StructureKind kind, BuildGrade grade)
        {
            // Keyed part/kind/grade, plus /cabin. Only the listed kinds build anything; any other
            // kind returns null, including pitched or window-insert kinds that IsPart accepts
            // without a case here.
            GradeColors(grade, out var main, out var trim);
            bool cabin = BuildingSkins.IsCabin(grade);
            string key = "part/" + kind + "/" + grade + (cabin ? "/cabin" : "");
            const float cell = 3f, t = 0.2f;
            float half = cell / 2f;
            Mesh Faced(System.Action<MeshBuilder> build) => CachedFaces(key, build,
                (c, n) => Same(c, main) ? (n.z < -0.5f ? SlotInner : SlotMain)
                    : Same(c, trim) ? SlotTrim : SlotExtra);
            switch (kind)
            {
                case StructureKind.RoofPitch:
                case StructureKind.RoofHip:
                    // The roof cover colour maps to SlotExtra and everything else to SlotTrim, as
                    // in Roof.
                    return Cached(key, b => PitchedRoof(b, kind, main, trim),
                        c => Same(c, main) ? SlotExtra : SlotTrim);
                case StructureKind.GableWall:
                    return Faced(b =>
                    {
                        // y0 is -0.02, just below the wall base. The wall is built as eight
                        // vertical strips across the 3 m width. Each strip has a front face at z
                        // -0.1 (which Faced sends to SlotInner), a back face at +0.1, a trim top
                        // following GableTop and a trim bottom. Only the two outer strips get end
                        // faces.
                        const float y0 = 2.98f - 3f;
                        float hz = t / 2f;
                        for (int i = 0; i < 8; i++)
                        {
                            float xa = -half + cell * i / 8f, xb = -half + cell * (i + 1) / 8f;
                            float ya = Build.GableTop(false, xa), yb = Build.GableTop(false, xb);
                            var fa0 = new Vector3(xa, y0, -hz); var fa1 = new Vector3(xa, ya, -hz);
                            var fb1 = new Vector3(xb, yb, -hz); var fb0 = new Vector3(xb, y0, -hz);
                            var ba0 = new Vector3(xa, y0, hz); var ba1 = new Vector3(xa, ya, hz);
                            var bb1 = new Vector3(xb, yb, hz); var bb0 = new Vector3(xb, y0, hz);
                            b.Quad(fa0, fa1, fb1, fb0, main);
                            b.Quad(bb0, bb1, ba1, ba0, main);
                            b.Quad(fa1, ba1, bb1, fb1, trim);   // top edge
                            b.Quad(fa0, fb0, bb0, ba0, trim);   // bottom edge
                            if (i == 0) b.Quad(ba0, ba1, fa1, fa0, trim);
                            if (i == 7) b.Quad(fb0, fb1, bb1, bb0, trim);
                        }
                        // A trim band under the sloping top on both faces.
                        const float band = 0.12f;
                        // A 0.12 trim band under the slope on each face, set 0.012 off the
                        // surface; the winding flips with the side so both bands face outward from
                        // the wall.
                        for (int i = 0; i < 8; i++)
                        {
                            float xa = -half + cell * i / 8f, xb = -half + cell * (i + 1) / 8f;
                            float ya = Build.GableTop(false, xa), yb = Build.GableTop(false, xb);
                            foreach (float side in new[] { -1f, 1f })
                            {
                                float z = side * (hz + 0.012f);
                                var loA = new Vector3(xa, ya - band, z);
                                var loB = new Vector3(xb, yb - band, z);
                                var hiA = new Vector3(xa, ya - 0.005f, z);
                                var hiB = new Vector3(xb, yb - 0.005f, z);
                                if (side > 0) b.Quad(loA, loB, hiB, hiA, trim);
                                else b.Quad(loA, hiA, hiB, loB, trim);
                            }
                        }
                    });
                case StructureKind.GarageFrame:
                    // The opening is 2.6 wide and 2.5 high, with no stops. jw is 0.2, so each side
                    // piece is 0.19 wide.
                    return Faced(b => OpeningWall(b, 1.3f, 2.5f, main, trim, cabin, false));
                case StructureKind.DoubleDoorway:
                    return Faced(b => OpeningWall(b, 1.25f, 2.25f, main, trim, cabin, true));
                case StructureKind.DoubleDoor:
                case StructureKind.DoubleMetalDoor:
                    return Cached(key, b =>
                    {
                        // The closed-state mesh: both leaves built with shut true, so they sit
                        // side by side in the doorway.
                        DoubleLeaf(b, kind, -1, true);
                        DoubleLeaf(b, kind, 1, true);
                    }, DoorSlot);
                case StructureKind.GarageDoor:
                    return Cached(key, b =>
                    {
                        GarageFixed(b);
                        // A full curtain of 25 slats, 0.1 each, reaches 2.5, which is where the
                        // head panel of GarageFixed begins.
                        GarageCurtain(b, 25);
                    }, DoorSlot);
                case StructureKind.Shutters:
                    return Cached(key, b =>
                    {
                        ShutterLeaf(b, -1, true);
                        ShutterLeaf(b, 1, true);
                    }, DoorSlot);
                case StructureKind.WindowBars:
                    return Cached(key, WindowBars, DoorSlot);
                case StructureKind.Embrasure:
                    return Cached(key, EmbrasurePlate, DoorSlot);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Iron maps to SlotTrim and Keypad to SlotExtra. Every other colour, such as PlankDark,
        /// SheetMetal, HeavySteel, Slat or Shutter, maps to SlotMain.
        /// </summary>
        static int DoorSlot(Color32 c) => Same(c, Iron) ? SlotTrim : Same(c, Keypad) ? SlotExtra : SlotMain;

        // A moving piece of a multi-part door; null where the kind has none.
        public static Mesh DoorPart(StructureKind kind, int part)
        {
            // For leaves, part 0 selects side -1 and any other value selects side 1. For the
            // garage door, part is the curtain's slat count and each count has its own key; part 0
            // or below returns null.
            switch (kind)
            {
                case StructureKind.DoubleDoor:
                case StructureKind.DoubleMetalDoor:
                    return Cached("leaf/" + kind + "/" + part,
                        b => DoubleLeaf(b, kind, part == 0 ? -1 : 1, false), DoorSlot);
                case StructureKind.Shutters:
                    return Cached("shutter/" + part,
                        b => ShutterLeaf(b, part == 0 ? -1 : 1, false), DoorSlot);
                case StructureKind.GarageDoor:
                    if (part > 0)
                        return Cached("curtain/" + part, b => GarageCurtain(b, part), DoorSlot);
                    return null;
                default:
                    return null;
            }
        }

        public static Mesh DoorFixed(StructureKind kind)
        {
            // Only the garage door has a fixed piece; every other kind gets null.
            if (kind != StructureKind.GarageDoor) return null;
            return Cached("garage/fixed", GarageFixed, DoorSlot);
        }

        public static Vector3 LockLightAt(StructureKind kind)
        {
            // The light sits 0.13 below the keypad position reported by Interaction.KeypadLocal.
            // Double doors also shift x by 1.24 and z by 0.06, the same shut offset and half leaf
            // thickness that Local works with.
            Interaction.KeypadLocal(kind, out var px, out var py, out _);
            return kind == StructureKind.DoubleDoor || kind == StructureKind.DoubleMetalDoor
                ? new Vector3(px - 1.24f, py - 0.13f, -0.06f)
                : new Vector3(px, py - 0.13f, 0);
        }

        /// <summary>
        /// Arguments for Local and Part on a double-door leaf: open or shut, side -1 or 1, h the
        /// shut offset of the hinge edge, s the x mirror (-side), dt the leaf thickness, and the
        /// builder to write to.
        /// </summary>
        struct Live
        {
            public bool shut;
            public int side;
            public float h, s, dt;
            public MeshBuilder b;
        }

        /// <summary>
        /// The same arguments for a shutter leaf, where hw is the shut offset and st the leaf
        /// thickness.
        /// </summary>
        struct SFrame
        {
            public bool shut;
            public int side;
            public float hw, s, st;
            public MeshBuilder b;
        }

        // One leaf of a double door. Open leaves hinge at their own origin;
        // shut ones are placed side by side in the doorway.
        static void DoubleLeaf(MeshBuilder b, StructureKind kind, int side, bool shut)
        {
            // Geometry is written in leaf coordinates, from x 0 at the hinge edge to w = 1.235 at
            // the meeting edge, and Local maps it into place. Shut on side -1, x 0 goes to -1.24
            // and x w to -0.005; side 1 mirrors this, leaving a 0.01 gap at the centre.
            const float w = 1.235f, h = 2.24f;
            var lv = new Live { shut = shut, side = side, b = b, h = 1.24f, s = -side, dt = 0.12f };
            if (kind == StructureKind.DoubleMetalDoor)
            {
                b.FittedBox(Local(w / 2, (h - 0.01f) / 2, 0, lv),
                    new Vector3(w - 0.02f, h + 0.01f, lv.dt - 0.02f), SheetMetal);
                const float fr = 0.06f;
                float fz = lv.dt + 0.02f;
                // Header, sill, hinge stile and meeting stile as Iron strips, followed by a mid
                // rail at half height.
                Part(0, w, h - fr, h, fz, Iron, lv); Part(0, w, 0, fr, fz, Iron, lv); Part(0, fr, 0, h, fz, Iron, lv); Part(w - fr, w, 0, h, fz, Iron, lv);
                Part(0, w, h * 0.5f - 0.025f, h * 0.5f + 0.025f, fz, Iron, lv);
                // Nine rivets down each stile from y 0.16 to 2.08, matching the single metal door.
                for (int i = 0; i < 9; i++) { float yy = 0.16f + i * (h - 0.32f) / 8; Part(fr / 2 - .0125f, fr / 2 + .0125f, yy - .0125f, yy + .0125f, fz + 0.02f, Iron, lv); Part(w - fr / 2 - .0125f, w - fr / 2 + .0125f, yy - .0125f, yy + .0125f, fz + 0.02f, Iron, lv); }
                // Hinge straps span y 0.2–0.4, 1.02–1.22 and 1.84–2.04, hanging slightly past the
                // hinge edge.
                for (int i = 0; i < 3; i++) Part(-0.005f, 0.045f, 0.2f + i * (h - 0.6f) / 2, 0.4f + i * (h - 0.6f) / 2, fz + .03f, Iron, lv);
            }
            else
            {
                b.FittedBox(Local(w / 2, (h - 0.01f) / 2, 0, lv), new Vector3(w, h + 0.01f, lv.dt), PlankDark);
                // Plank ledges at 18% and 82% of the height, each with an Iron strap running from
                // the hinge edge to 60% across.
                foreach (float y in new[] { h * 0.18f, h * 0.82f })
                { Part(0.04f, w - 0.04f, y - 0.06f, y + 0.06f, lv.dt + 0.03f, Plank, lv); Part(-0.01f, w * 0.6f, y - .035f, y + .035f, lv.dt + .05f, Iron, lv); }
                // Diagonal brace on both faces.
                var lo = Local(0.12f, h * 0.2f, 0, lv);
                var hi = Local(w - 0.12f, h * 0.8f, 0, lv);
                // The brace is drawn on both faces, dt/2 + 0.012 out from the centre plane.
                foreach (float q in new[] { -1f, 1f })
                {
                    var dz = new Vector3(0, 0, q * (lv.dt / 2 + 0.012f));
                    b.Beam(lo + dz, hi + dz, 0.11f, 0.025f, Plank);
                }
            }
            // Only the side 1 leaf carries the handle, reader and light, near its meeting edge
            // (leaf x about 1.1 and 0.94). The side -1 leaf instead gets a low bolt strip along
            // its meeting edge.
            if (lv.side > 0) { float hy = lv.h - 0.14f, ky = lv.h - 0.3f; Part(hy - .03f, hy + .03f, 1.0f, 1.1f, lv.dt + .12f, Iron, lv); Part(ky - .055f, ky + .055f, 1.345f, 1.495f, lv.dt + .06f, Keypad, lv); Part(ky - .03f, ky + .03f, 1.265f, 1.315f, lv.dt + .05f, Keypad, lv); }
            else Part(w - 0.1f, w - 0.07f, 0.05f, 0.5f, lv.dt + .05f, Iron, lv);
        }

        static void ShutterLeaf(MeshBuilder b, int side, bool shut)
        {
            // Each leaf is 0.542 wide, 0.98 tall from the sill at y 1.01, and 0.05 thick. Shut
            // leaves sit at side·0.55 and mirror inward, ending 0.008 from the centre.
            const float w = 0.542f, h = 0.98f, st = 0.05f;
            var lv = new SFrame { shut = shut, side = side, b = b, hw = 0.55f, s = -side, st = st };
            const float y0 = 1.01f;
            // Four vertical boards with 0.008 gaps between them, alternating Shutter and
            // PlankDark.
            for (int i = 0; i < 4; i++)
            { float xa = i * w / 4 + .004f, xb = (i + 1) * w / 4 - .004f; Fp(xa, xb, y0, y0 + h, lv.st, i % 2 == 0 ? Shutter : PlankDark, lv); }
            Fp(0.02f, w - 0.02f, y0 + 0.12f, y0 + 0.2f, lv.st + .03f, Plank, lv);
            Fp(0.02f, w - 0.02f, y0 + h - 0.2f, y0 + h - 0.12f, lv.st + .03f, Plank, lv);
            // Iron hinge straps start just past the hinge edge and run 0.18 in.
            Fp(-0.01f, 0.18f, y0 + 0.13f, y0 + 0.19f, lv.st + .04f, Iron, lv);
            Fp(-0.01f, 0.18f, y0 + h - 0.19f, y0 + h - 0.13f, lv.st + .04f, Iron, lv);
            // Only the side 1 leaf gets a latch near its free edge.
            if (lv.side > 0) Fp(w - 0.08f, w - 0.04f, y0 + h / 2f - 0.05f, y0 + h / 2f + 0.05f, lv.st + 0.08f, Iron, lv);
        }

        // The garage door's head panel, guide rails and keypad.
        static void GarageFixed(MeshBuilder b)
        {
            // The head panel fills y 2.5 to 2.97, 2.8 wide and 0.34 deep, with Iron end caps and a
            // lower lip. Guide rails stand at x ±1.32 from 0 to 2.5. The reader and light sit at x
            // 1.4 with 0.26 depth, so they show on both faces.
            const float hw = 1.4f, hd = 0.17f, yTop = 2.5f, yHead = 2.97f;
            b.Box(new Vector3(0, (yTop + yHead) / 2, 0), new Vector3(hw * 2, yHead - yTop, hd * 2), SlatDark);
            foreach (float s in new[] { -1f, 1f })
                b.Box(new Vector3(s * (hw - .02f), (yTop + yHead) / 2, 0), new Vector3(.05f, yHead - yTop + .02f, hd * 2 + .02f), Iron);
            b.Box(new Vector3(0, yTop + .02f, 0), new Vector3(hw * 2 - .1f, .04f, hd * 2 + .01f), Iron);
            const float rail = 1.3f;
            foreach (float s in new[] { -1f, 1f }) b.Box(new Vector3(s * (rail + .02f), 1.25f, 0), new Vector3(.05f, 2.5f, .11f), Iron);
            float hx = 1.4f, hz = .26f;
            b.Box(new Vector3(hx, 1.2f, 0), new Vector3(.1f, .12f, hz), Iron);
            b.Box(new Vector3(hx, 1.42f, 0), new Vector3(.11f, 0.15f, hz), Keypad);
            b.Box(new Vector3(hx, 1.32f, 0), new Vector3(.06f, .05f, hz - .01f), Keypad);
        }

        static void GarageCurtain(MeshBuilder b, int slats)
        {
            float hh = 1.3f, s = .1f, ht = .07f;        // half-width, slat height, depth
            // Slat i fills y 0.1·i to 0.1·(i+1) with an Iron seam on its top, and the shades
            // alternate. The bottom bar and handle are always at the base, so fewer slats give a
            // shorter curtain whose bottom stays at y 0.
            for (int i = 0; i < slats; i++)
            {
                float ys = i * s;
                b.Box(new Vector3(0, ys + s / 2, 0), new Vector3(2 * hh - 0.01f, s - .008f, ht - .02f), i % 2 == 0 ? Slat : SlatDark);
                b.Box(new Vector3(0, ys + s - .004f, 0), new Vector3(2 * hh - 0.01f, .014f, ht), Iron);
            }
            b.Box(new Vector3(0, .03f, 0), new Vector3(2 * hh - 0.01f, .06f, ht + .02f), Iron);
            b.Box(new Vector3(0, .25f, 0), new Vector3(.3f, .04f, ht + .08f), Iron);
        }

        static void WindowBars(MeshBuilder b)
        {
            // Rails at the sill, head and middle of the 1.1 × 1 opening that WindowWall leaves,
            // plus seven bars from x -0.51 to 0.51, 0.17 apart.
            float ow = 0.55f, y0 = 1f, y1 = 2f, yc = (y0 + y1) / 2;
            b.Box(new Vector3(0, y0 + 0.025f, 0), new Vector3(ow * 2, 0.05f, 0.06f), Iron);
            b.Box(new Vector3(0, y1 - 0.025f, 0), new Vector3(ow * 2, 0.05f, 0.06f), Iron);
            b.Box(new Vector3(0, yc, 0), new Vector3(ow * 2, 0.04f, 0.05f), Iron);
            for (int i = 0; i < 7; i++)
            {
                float x = -ow + 0.04f + i * (ow * 2 - 0.08f) / 6;
                b.Box(new Vector3(x, yc, 0), new Vector3(.028f, y1 - y0, .028f), SheetMetal);
            }
        }

        static void EmbrasurePlate(MeshBuilder b)
        {
            // Covers the same opening but leaves a slot 0.72 wide between y 1.42 and 1.58. The
            // side pieces are 0.19 wide at x ±0.455.
            float ow = 0.55f, y0 = 1f, y1 = 2f, zt = 0.06f, yHead = 1.42f, ySill = 1.58f, jx = 0.36f;
            b.Box(new Vector3(0, (y0 + yHead) / 2, 0), new Vector3(ow * 2, yHead - y0, zt), HeavySteel);
            b.Box(new Vector3(0, (ySill + y1) / 2, 0), new Vector3(ow * 2, y1 - ySill, zt), HeavySteel);
            b.Box(new Vector3(-(ow + jx) / 2, (yHead + ySill) / 2, 0), new Vector3(ow - jx, ySill - yHead, zt), HeavySteel);
            b.Box(new Vector3((ow + jx) / 2, (yHead + ySill) / 2, 0), new Vector3(ow - jx, ySill - yHead, zt), HeavySteel);
            b.Box(new Vector3(0, yHead - 0.02f, 0), new Vector3(jx * 2 + 0.08f, 0.04f, zt + 0.04f), Iron);
            b.Box(new Vector3(0, ySill + 0.02f, 0), new Vector3(jx * 2 + 0.08f, 0.04f, zt + 0.04f), Iron);
            // Five Keypad-coloured rivets along the top and five along the bottom, from x -0.49 in
            // steps of 0.245.
            for (int i = 0; i < 5; i++)
            {
                float x = -ow + 0.06f + i * (ow * 2 - 0.12f) / 4;
                b.Box(new Vector3(x, y0 + 0.06f, 0), new Vector3(0.04f, 0.04f, zt + 0.03f), Keypad);
                b.Box(new Vector3(x, y1 - 0.06f, 0), new Vector3(0.04f, 0.04f, zt + 0.03f), Keypad);
            }
        }

        // A wall with a centred opening of half-width ow and height oh, framed in trim.
        static void OpeningWall(MeshBuilder b, float ow, float oh,
            Color32 main, Color32 trim, bool cabin, bool stops)
        {
            // jw is the solid width left on each side. The side pieces are 0.01 narrower, leaving
            // a 0.01 gap at the opening. For the doorway, ow 0.65 gives jw 0.85, so the side
            // pieces are centred at ±1.08 and span 0.66 to 1.5. The header starts 0.01 above oh.
            float half = 3f / 2, wh = 2.98f,
                  t = 0.2f, jw = half - ow;
            b.Box(new Vector3(-(half + ow + 0.01f) / 2, wh / 2, 0), new Vector3(jw - 0.01f, wh, t), main);
            b.Box(new Vector3((half + ow + 0.01f) / 2, wh / 2, 0), new Vector3(jw - 0.01f, wh, t), main);
            b.Box(new Vector3(0, (oh + 0.01f + wh) / 2, 0), new Vector3(ow * 2 + 0.02f, wh - oh - 0.01f, t), main);
            const float cap = 0.1f;
            // The trim casing is 0.1 wide unless the side piece is too narrow for it. The garage's
            // ow 1.3 leaves jw 0.2, and min(0.1, 0.18) still gives 0.1.
            float ex = Mathf.Min(cap, jw - 0.02f);
            b.Box(new Vector3(-ow - ex / 2, oh / 2, 0), new Vector3(ex, oh, t + 0.06f), trim);
            b.Box(new Vector3(ow + ex / 2, oh / 2, 0), new Vector3(ex, oh, t + 0.06f), trim);
            b.Box(new Vector3(0, oh + 0.05f, 0), new Vector3(ow * 2 + ex * 2, 0.1f, t + 0.06f), trim);
            // A door's stop moulding, inset inside the jambs and head.
            if (stops)
            {
                // With t 0.2, the stop is 0.04 deep and centred at z -0.08, spanning -0.1 to
                // -0.06. It lines the -z half of the opening and sits flush with that face.
                float sp = 0.06f, smz = -(t / 2 + sp) / 2, szt = t / 2 - sp;
                const float swir = 0.035f;
                b.Box(new Vector3(-ow + swir / 2, oh / 2, smz),
                    new Vector3(swir, oh, szt), trim);          // inner hinge jamb
                b.Box(new Vector3(ow - swir / 2, oh / 2, smz),
                    new Vector3(swir, oh, szt), trim);          // inner lock jamb
                b.Box(new Vector3(0, oh - swir / 2, smz),
                    new Vector3(ow * 2 - swir * 2, swir, szt), trim);  // inner head
            }
            // Cabin openings get log ends just like plain walls; opening walls never have studs.
            if (cabin && !BuildingSkins.Photo)
                LogEnds(b, half, wh, t, trim);
        }

        // A pitched or hipped roof sampled from the shared pitch function:
        // top and underside sheets, fascia on the eaves, and a ridge board or hip rafter.
        static void PitchedRoof(MeshBuilder b, StructureKind kind, Color32 cover, Color32 trim)
        {
            // Projects onto the axis plane that the normal leans toward most, scaling the
            // coordinate along the slope by 1.12. Unlike UvOf, it has no separate case for flat
            // faces.
            static Vector2 Uv(Vector3 p, Vector3 n)
            {
                if (Mathf.Abs(n.x) > Mathf.Abs(n.z)) return new Vector2(p.z, -p.x * Mathf.Sign(n.x) * 1.12f);
                return new Vector2(p.x, -p.z * Mathf.Sign(n.z) * 1.12f);
            }
            const float cell = 3f, half = cell / 2, sheet = RoofSheet;
            // Cover height sampled from Build.PitchCover for this kind at the origin.
            float H(float px, float pz) => Build.PitchCover(kind, 0, px, pz);
            Vector3 P(float px, float pz, float dy)
                => new Vector3(px, H(px, pz) + dy, pz);
            // For the underside, two vertices are swapped so the face turns downward before its
            // normal and UVs are taken.
            void Face(Vector3 a, Vector3 bb, Vector3 ccc, Color32 col, bool up)
            {
                if (!up) (bb, ccc) = (ccc, bb);
                Vector3 n = Vector3.Cross(bb - a, ccc - a).normalized;
                b.Tri(a, bb, ccc, col, Uv(a, n), Uv(bb, n), Uv(ccc, n));
            }
            // Fascia: a quad RoofSheet deep hanging below the top edge from a to bb.
            void Edge(Vector3 a, Vector3 bb)
                => b.Quad(a + Vector3.down * sheet, a, bb, bb + Vector3.down * sheet, trim);
            // Closes the gap from an underside edge straight down to yLow.
            void Strip(Vector3 a, Vector3 bb, float yLow)
            {
                var la = new Vector3(a.x, yLow, a.z);
                var lb = new Vector3(bb.x, yLow, bb.z);
                b.Quad(la, a, bb, lb, trim);
            }
            const float e = RoofOverhang;
            Build.PitchExtent(kind, out float px0, out float px1, out float pz0, out float pz1);
            b.Box(new Vector3(0, -0.08f, 0), new Vector3(cell, 0.24f, cell), trim);
            // Uses the same one-overhang grid as Roof, but over the extent from PitchExtent and
            // without any outline test, so every cell is drawn.
            int nx = Mathf.RoundToInt((px1 - px0) / e), nz = Mathf.RoundToInt((pz1 - pz0) / e);
            for (int i = 0; i < nx; i++)
                for (int j = 0; j < nz; j++)
                {
                    float ax = px0 + i * e, bx = ax + e, az = pz0 + j * e, bz = az + e;
                    float mx = (ax + bx) / 2, mz = (az + bz) / 2;
                    foreach (bool top in new[] { true, false })
                    {
                        float dy = top ? 0 : -sheet;
                        var col = top ? cover : trim;
                        var va = P(ax, az, dy); var vb = P(bx, az, dy);
                        var vc = P(bx, bz, dy); var vd = P(ax, bz, dy);
                        var mid = P(mx, mz, dy);
                        Face(mid, vb, va, col, top); Face(mid, vc, vb, col, top);
                        Face(mid, vd, vc, col, top); Face(mid, va, vd, col, top);
                    }
                }
            for (int i = 0; i < nx; i++)                 // fascia along the eaves
            {
                float ax = px0 + i * e, bx = ax + e;
                Edge(P(ax, pz0, 0), P(bx, pz0, 0));
                Edge(P(bx, pz1, 0), P(ax, pz1, 0));
            }
            for (int j = 0; j < nz; j++)
            {
                float az = pz0 + j * e, bz = az + e;
                Edge(P(px0, bz, 0), P(px0, az, 0));
                Edge(P(px1, az, 0), P(px1, bz, 0));
            }
            bool hip = kind == StructureKind.RoofHip;
            for (int i = 0; i < 8; i++)                  // boards down to the wall tops
            {
                float a = -half + cell * i / 8, bx = -half + cell * (i + 1) / 8;
                // Closing strips along the four wall lines at ±1.5, running from the underside
                // down to 0.04. Each line is split into eight segments so the strip follows the
                // slope.
                Strip(P(a, -half, -sheet), P(bx, -half, -sheet), 0.04f);
                Strip(P(-half, bx, -sheet), P(-half, a, -sheet), 0.04f);
                Strip(P(half, a, -sheet), P(half, bx, -sheet), 0.04f);
                Strip(P(bx, half, -sheet), P(a, half, -sheet), 0.04f);
            }
            if (!hip)
            {
                // The ridge board sits at the cover height at x 0 on the +z edge, 0.09 in from
                // that edge.
                float rh = H(0, half);               // the ridge board
                b.Box(new Vector3(0, rh + 0.02f, half - 0.09f),
                    new Vector3(cell, 0.05f, 0.18f), trim);
            }
            else
            {
                // A diagonal from just inside the -x/-z overhang corner up to (1.45, 1.45), lifted
                // 0.02 above the cover.
                b.Beam(P(-half - e + 0.02f, -half - e + 0.02f, 0.02f),
                    P(half - 0.05f, half - 0.05f, 0.02f),
                    0.14f, 0.05f, trim);             // the hip rafter up the slope
            }
        }

        static Vector3[] TriCorners(float r, float y)
        {
            // Corner i comes from Build.TriCorner at the origin with size r, and every corner is
            // placed at height y. The sizes used here (1.632 and 1.732 for deck and frame, 1.692
            // for the skirt, 1.132 for legs) nest the pieces inside one another.
            var corners = new Vector3[3];
            for (int i = 0; i < 3; i++)
            {
                Build.TriCorner(0f, 0f, 0, i, r, out float x, out float z);
                corners[i] = new Vector3(x, y, z);
            }
            return corners;
        }

        // Extrudes a polygon between y0 and y1: top, sides, and optionally the bottom.
        static void Prism(MeshBuilder b, IList<Vector3> poly, float y0, float y1,
            Color32 top, Color32 side, Color32 bottom, bool closeBottom = true)
        {
            // The caps are fans from vertex 0, which cover a convex polygon exactly, and top and
            // bottom use opposite windings. The sides are one quad per edge, including the closing
            // edge from the last vertex back to the first. closeBottom false leaves the base open,
            // which Waterline's stacked skirt pieces rely on.
            Vector3 At(int i, float y) => new Vector3(poly[i].x, y, poly[i].z);
            int n = poly.Count;
            for (int i = 1; i + 1 < n; i++)
            {
                b.Tri(At(0, y1), At(i + 1, y1), At(i, y1), top);
                if (closeBottom) b.Tri(At(0, y0), At(i, y0), At(i + 1, y0), bottom);
            }
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                b.Quad(At(i, y0), At(i, y1), At(j, y1), At(j, y0), side);
            }
        }

        static Mesh TriFloorMesh(string key, Color32 main, Color32 trim)
            => CachedFaces(key, b =>
            {
                const float th = 0.2f;
                // A slab from -0.2 to 0, with every face in main colour; the face rule then moves
                // the underside to SlotInner. A trim joist runs along z beneath it.
                Prism(b, TriCorners(1.7320508f, 0f), -th, 0f, main, main, main, true);
                b.Box(new Vector3(0, -th - 0.06f, 0.2f), new Vector3(0.18f, 0.12f, 2.2f), trim);
            }, (c, n) => Same(c, main) ? (n.y < -0.5f ? SlotInner : SlotMain)
                : Same(c, trim) ? SlotTrim : SlotExtra);

        // A triangular foundation with three legs; otherwise as Foundation.
        public static Mesh TriFoundation(BuildGrade grade, in FoundationLegs legs, float deckY)
        {
            // Works like Foundation with three feet: heights are taken relative to the deck and
            // rounded by Q, the sea becomes -99 when it is at or under the lowest foot, and the
            // key holds everything the build reads.
            const float slab = 0.4f, o = 1.1320508f;
            float sea = -deckY;
            float f0 = Q(legs.Foot0 - deckY), f1 = Q(legs.Foot1 - deckY),
                  f2 = Q(legs.Foot2 - deckY), gmin = Q(legs.GroundMin - deckY);
            float rsea = Q(sea);
            float lowest = legs.Solid ? gmin - 0.3f : Mathf.Min(f0, Mathf.Min(f1, f2));
            if (rsea <= lowest) rsea = -99;
            sea = rsea;
            string k = "trifnd/" + grade
                + (legs.Solid ? "/solid/" + gmin : "/" + f0 + "/" + f1 + "/" + f2)
                + "/" + rsea;
            GradeColors(grade, out var mainC, out var trimC);
            var frame = grade == BuildGrade.Stone ? StoneGrey : trimC;
            bool solidLegs = legs.Solid;
            System.Func<Color32, int> cls = c => Same(c, mainC) ? SlotMain
                : Same(c, trimC) ? SlotTrim
                : Same(c, WetMark) ? SlotWetTrim
                : Same(c, WetMarkStone) ? SlotWetExtra : SlotOther;
            return Cached(k, b =>
            {
                // The deck prism spans -0.09 to 0.01 and sits on a slightly larger frame prism
                // from -0.4 to -0.09.
                Prism(b, TriCorners(1.6320508f, 0f), -0.09f, 0.01f, mainC, mainC, mainC, true);
                Prism(b, TriCorners(1.7320508f, 0f), -slab, -0.09f, frame, frame, frame, true);
                float yb = -slab;
                if (solidLegs)
                {
                    // The solid skirt uses a prism slightly inside the frame and leaves its bottom
                    // open, split at the sea like the square skirt.
                    var foot = TriCorners(1.6920508f, 0f);
                    Waterline(sea, gmin - 0.3f, yb, (y0, y1, w) =>
                        Prism(b, foot, y0, y1, WetRaster(frame, w), WetRaster(frame, w), WetRaster(frame, w), false));
                    return;
                }
                var corners = TriCorners(o, 0f);
                float[] fs = { f0, f1, f2 };
                for (int i = 0; i < 3; i++)
                    Leg(b, grade, corners[i].x, corners[i].z, fs[i], yb, sea, trimC);
                // Stone triangular foundations stop at their columns.
                if (grade == BuildGrade.Stone) return;
                Color32 beam = grade == BuildGrade.Wood ? mainC : trimC;
                bool metal = grade >= BuildGrade.Metal;
                for (int i = 0; i < 3; i++)
                {
                    int j = (i + 1) % 3;
                    Vector3 p = corners[i], q = corners[j];
                    // A rim beam runs along each edge between neighbouring legs, 0.1 under the
                    // slab.
                    b.Beam(new Vector3(p.x, yb - 0.1f, p.z), new Vector3(q.x, yb - 0.1f, q.z), 0.18f, 0.2f, trimC);
                    float fp = fs[i], fq = fs[j];
                    // Same bracing rule as the square foundation: top is -0.65, stub is capped 2.4
                    // below it, and spans under 0.6 are skipped.
                    float top = yb - 0.25f, stub = Mathf.Max(Mathf.Max(fp, fq) + 0.45f, top - 2.4f);
                    if (top - stub < 0.6f) continue;
                    var mid = (p + q) * 0.5f;
                    // The corners are centred on the origin, so the direction of the edge midpoint
                    // in x,z points outward and sets the brace offset.
                    var off = new Vector3(mid.x, 0, mid.z).normalized * (metal ? 0.16f : 0.19f);
                    Vector3 At(Vector3 v, float y) => new Vector3(v.x, y, v.z) + off;
                    if (metal)
                    {
                        b.Beam(At(p, top), At(q, stub), 0.04f, 0.05f, trimC);
                        b.Beam(At(q, top), At(p, stub), 0.04f, 0.05f, trimC);
                    }
                    else
                    {
                        b.Beam(At(p, top), At(q, stub), 0.06f, 0.16f, beam);
                        // The second wooden board goes 30% of the offset further out, so the two
                        // diagonals lie in separate planes.
                        b.Beam(At(q, top) + off * 0.3f, At(p, stub) + off * 0.3f, 0.06f, 0.16f, beam);
                    }
                }
            }, cls);
        }

        // Clips a polygon to the half-plane nx*x + nz*z <= d.
        static List<Vector2> ClipHalf(List<Vector2> poly, float nx, float nz, float d)
        {
            // One clipping pass. It keeps each vertex on or inside the line and inserts a crossing
            // point on each edge whose ends lie strictly on opposite sides, at t = dp / (dp - dq).
            // Example: dp -1 and dq 3 give t 0.25. An empty polygon gives an empty result.
            var result = new List<Vector2>(poly.Count + 2);
            for (int i = 0; i < poly.Count; i++)
            {
                Vector2 p = poly[i], q = poly[(i + 1) % poly.Count];
                float dp = nx * p.x + nz * p.y - d, dq = nx * q.x + nz * q.y - d;
                if (dp <= 0f) result.Add(p);
                if (dp < 0f && dq > 0f || dp > 0f && dq < 0f) result.Add(Vector2.Lerp(p, q, dp / (dp - dq)));
            }
            return result;
        }

        // A triangular roof: one slope region per open edge, flat when all edges are joined.
        public static Mesh TriRoof(BuildGrade grade, int joined)
        {
            GradeColors(grade, out var mainC, out var trimC);
            bool cabin = BuildingSkins.IsCabin(grade);
            // Keyed per grade, join bits and skin, with the same SlotExtra/SlotTrim split as the
            // square roof.
            string key = "triroof/" + grade + "/" + joined + (cabin ? "/cabin" : "");
            return Cached(key, b =>
            {
                // A trim base prism from -0.2 to 0.1 under the roof surface.
                Prism(b, TriCorners(1.7320508f, 0f), -0.2f, 0.1f, trimC, trimC, trimC, true);
                float[] raw = Build.RoofOutline(StructureKind.TriRoof, 0, joined);
                var outline = new List<Vector2>();
                // The outline array holds x,z pairs, which are turned into 2D points.
                for (int i = 0; i < raw.Length; i += 2)
                    outline.Add(new Vector2(raw[i], raw[i + 1]));
                var nx = new float[3];
                var nz = new float[3];
                for (int i = 0; i < 3; i++)
                    Build.DeckEdge(StructureKind.TriRoof, 0f, 0f, 0, i, out _, out _, out nx[i], out nz[i]);
                bool open = false;
                for (int i = 0; i < 3; i++)
                {
                    // If bit i is set, edge i is joined and gets no slope region of its own.
                    if ((joined >> i & 1) != 0) continue;
                    open = true;
                    var region = outline;
                    for (int j = 0; j < 3; j++)
                        if (j != i && (joined >> j & 1) == 0)
                            region = ClipHalf(region, nx[j] - nx[i], nz[j] - nz[i], 0f);
                    // Then keeps only the points where n_i·p is at least -2.1339746.
                    region = ClipHalf(region, -nx[i], -nz[i], 2.1339746f);
                    // UVs for the slope use (-nz, nx) along the edge and (-nx, -nz) opposite its
                    // normal.
                    Slope(region, -nz[i], nx[i], -nx[i], -nz[i]);
                }
                // With all three edges joined, the whole outline gets one region with plain x,z
                // UVs.
                if (!open) Slope(outline, 1f, 0f, 0f, 1f);
                // Fascia on every outline edge not shared with a joined neighbour.
                for (int i = 0; i < outline.Count; i++)
                {
                    Vector2 p = outline[i], q = outline[(i + 1) % outline.Count];
                    Vector2 mid = (p + q) * 0.5f;
                    bool shared = false;
                    // An outline edge counts as shared when its midpoint lies within 0.02 of the
                    // line n_j·p = 0.8660254 for some joined edge j; shared edges get no fascia.
                    for (int j = 0; j < 3; j++)
                        if ((joined >> j & 1) != 0 && Mathf.Abs(mid.x * nx[j] + mid.y * nz[j] - 0.8660254f) < 0.02f)
                            shared = true;
                    if (shared) continue;
                    var tp = new Vector3(p.x, Height(p), p.y);
                    var tq = new Vector3(q.x, Height(q), q.y);
                    var down = Vector3.down * RoofSheet;
                    b.Quad(tp + down, tp, tq, tq + down, trimC);
                }
                // Every vertex height comes from RoofHeight for the triangular roof with the same
                // join bits.
                float Height(Vector2 p) => Build.RoofHeight(StructureKind.TriRoof, 0, joined, p.x, p.y);
                void Slope(List<Vector2> region, float ux, float uz, float vx, float vz)
                {
                    // Regions clipped down to fewer than three points draw nothing.
                    if (region.Count < 3) return;
                    Vector2 Uv(Vector2 p) => new Vector2(p.x * ux + p.y * uz, (p.x * vx + p.y * vz) * 1.05f);
                    // Fans from the first point. The top triangle is main-coloured; the underside,
                    // RoofSheet lower, is trim with the opposite winding and matching UVs.
                    for (int i = 1; i + 1 < region.Count; i++)
                    {
                        Vector2 d = region[0], e = region[i], f = region[i + 1];
                        var g = new Vector3(d.x, Height(d), d.y);
                        var h = new Vector3(e.x, Height(e), e.y);
                        var k = new Vector3(f.x, Height(f), f.y);
                        b.Tri(g, k, h, mainC, Uv(d), Uv(f), Uv(e));
                        var down = Vector3.down * RoofSheet;
                        b.Tri(g + down, h + down, k + down, trimC, Uv(d), Uv(e), Uv(f));
                    }
                }
            }, c => Same(c, mainC) ? SlotExtra : SlotTrim);
        }

        /// <summary>
        /// A point counts as inside when PolyDistance reports under 0.01 for the flat outline
        /// array; its four outputs are discarded.
        /// </summary>
        static bool InOutline(float[] outline, float x, float z)
            => Solid.PolyDistance(outline, x, z, out _, out _, out _, out _) < 0.01f;

        /// <summary>
        /// A face whose normal is almost vertical maps straight to x,z. A sloped face projects onto
        /// the axis plane its normal leans toward most, with the coordinate along the slope signed
        /// by the normal and scaled by 1.05.
        /// </summary>
        static Vector2 UvOf(Vector3 p, Vector3 n)
        {
            if (Mathf.Abs(n.x) < 0.02f && Mathf.Abs(n.z) < 0.02f) return new Vector2(p.x, p.z);
            if (Mathf.Abs(n.x) > Mathf.Abs(n.z)) return new Vector2(p.z, -p.x * Mathf.Sign(n.x) * 1.05f);
            return new Vector2(p.x, -p.z * Mathf.Sign(n.z) * 1.05f);
        }
        /// <summary>
        /// Dry keeps the colour. Wet becomes WetMarkStone for StoneGrey and WetMark for any other
        /// colour, and the foundation slot rules route those to slots 4 and 3.
        /// </summary>
        static Color32 WetRaster(Color32 c, bool wet) => wet ? (Same(c, StoneGrey) ? WetMarkStone : WetMark) : c;
        static Vector3 Local(float x, float y, float z, Live d)
        {
            // Open leaves mirror x by s about a hinge at the origin and shift z by -dt/2. Shut
            // leaves move the hinge edge to side·h. Example, shut on side 1: x 0 goes to 1.24 and
            // x 1.235 to 0.005.
            if (!d.shut) return new Vector3(d.s * x, y, z - d.dt / 2);
            return new Vector3(d.side * d.h + d.s * x, y, z);
        }
        static void Part(float x0, float x1, float y0, float y1, float zt,
            Color32 c, Live d)
        {
            // Boxes a leaf-space rectangle x0..x1, y0..y1 with depth zt. Both corners go through
            // Local, and the size uses absolute differences because mirroring can swap their
            // order.
            Vector3 pa = Local(x0, y0, 0, d), pb = Local(x1, y1, 0, d);
            d.b.Box((pa + pb) * 0.5f,
                new Vector3(Mathf.Abs(pb.x - pa.x), Mathf.Abs(pb.y - pa.y), zt), c);
        }
        static Vector3 Fr(float x, float y, float z, SFrame d)
        {
            // Open shutters mirror x about the hinge, drop y by 1 and shift z by -st/2. Shut ones
            // move the hinge edge to side·hw.
            if (!d.shut) return new Vector3(d.s * x, y - 1, z - d.st / 2);
            return new Vector3(d.side * d.hw + d.s * x, y, z);
        }
        static void Fp(float x0, float x1, float ya, float yb, float zt,
            Color32 c, SFrame d)
        {
            // Boxes a shutter-space rectangle through Fr, the same way Part does for door leaves.
            Vector3 pa = Fr(x0, ya, 0, d), pb = Fr(x1, yb, 0, d);
            d.b.Box((pa + pb) * 0.5f,
                new Vector3(Mathf.Abs(pb.x - pa.x), Mathf.Abs(pb.y - pa.y), zt), c);
        }
    }
}
