/*
 * Describes car wrecks in wreck-local coordinates (+Z toward the front): a model id, solid hull
 * boxes and hinged parts such as doors, hood and trunk. Wrecks.Shape turns a variant byte into a
 * shape from WreckShapes, or into a built-in shape made once from constants. Layout derives each
 * part's, loot box's or stash's box from that shape; open doors and trunk are turned about their
 * hinge by Swing. Predicates classify StructureKind values, loot tables with Roll decide what the
 * hood, boxes and stashes hold, and RoadsideSpots places wreck points on a ring around each
 * generated ruin.
 */
namespace GaldaLix.Shared
{
    /// <summary>
    /// These values are the variant bytes that Wrecks.Shape receives; any byte without a
    /// WreckShapes entry, not only Code, ends up on the built-in shape.
    /// </summary>
    public enum WreckModel : byte
    {
        Jeep = 213,
        Armoured = 214,
        Ambulance = 215,
        Kung = 216,
        Sedan1 = 217,
        Sedan2 = 218,
        Crashed = 219,
        Zil = 230,
        Bus = 235,
        Van = 248,
        Fiat = 249,
        Burnt = 250,
        Police = 251,
        Code = 255,
    }

    /// <summary>Коробка в локальных координатах остова.</summary>
    public readonly struct WreckBox
    {
        /// <summary>
        /// Code here treats each pair as lower..upper: X across, Y up, Z along the length.
        /// </summary>
        public readonly float X0, X1, Y0, Y1, Z0, Z1;

        public WreckBox(float x0, float x1, float y0, float y1, float z0, float z1)
        {
            X0 = x0;
            X1 = x1;
            Y0 = y0;
            Y1 = y1;
            Z0 = z0;
            Z1 = z1;
        }
    }

    /// <summary>
    /// pivot — точка опоры детали, она же поворачивает ее коробку. Так двери и
    /// капот ложатся на свои петли, а не расходятся вокруг центра.
    /// </summary>
    public readonly struct WreckPartShape
    {
        public readonly StructureKind Kind;
        /// <summary>
        /// The pivot is stored beside a Box that is already wreck-local, not pivot-relative; Layout
        /// subtracts the pivot to get hinge-relative bounds.
        /// </summary>
        public readonly float Px, Py, Pz;
        public readonly WreckBox Box;

        public WreckPartShape(StructureKind kind, float px, float py, float pz, float x0, float x1, float y0, float y1, float z0, float z1)
        {
            Kind = kind;
            Px = px;
            Py = py;
            Pz = pz;
            Box = new WreckBox(x0, x1, y0, y1, z0, z1);
        }
    }

    /// <summary>Остов в локальной системе: +Z — передок.</summary>
    public sealed class WreckShape
    {
        /// <summary>0..254 — модель из комплекта, 255 — встроенный каркас.</summary>
        public WreckModel Model;
        /// <summary>Файл ассета. null — встроенный.</summary>
        public string Asset;

        /// <summary>
        /// Overall extents: BodyAt falls back to MinX/MaxX/Height where no box covers a z section,
        /// and MaxZ - MinZ is the length used by StashCount and WreckSets.SizeOf.
        /// </summary>
        public float MinX, MaxX;
        public float Height;
        public float MinZ, MaxZ;
        /// <summary>
        /// Solid hull boxes, read by BodyAt and by Layout to widen door and lid boxes against the
        /// body they overlap.
        /// </summary>
        public WreckBox[] Boxes;
        /// <summary>Открывающиеся детали остова.</summary>
        public WreckPartShape[] Parts;
    }

    public static class Wrecks
    {
        /// <summary>Габарит встроенного остова (модель 255).</summary>
        public const float HalfLength = 2.2f;
        public const float HalfWidth = 0.88f;
        public const float BodyTop = 0.95f;
        public const float RoofTop = 1.42f;
        public const float CabinBack = -0.85f;
        public const float CabinFront = 1.25f;
        public const float CabinInset = 0.1f;
        public const float DoorFront = 1.2f;
        public const float DoorBack = 0.12f;
        public const float DoorBottom = 0.3f;
        public const float DoorThickness = 0.06f;
        public const float RespawnSeconds = 540f;
        public const float EmptyChance = 0.3f;
        public const float TrunkBoxChance = 0.6f;
        public const float CabinBoxChance = 0.15f;

        /// <summary>Запас, на который коробка детали выступает за корпус.</summary>
        public const float PartProud = 0.03f;
        /// <summary>
        /// Magnitudes only: OpenAngle signs doors by side, gives the hood -58 and the trunk +68.
        /// </summary>
        public const float DoorOpenDeg = 72f;
        public const float HoodOpenDeg = 58f;
        public const float TrunkOpenDeg = 68f;

        /// <summary>
        /// Built-in shape, created on the first Shape call that finds no model and then reused.
        /// </summary>
        private static WreckShape _code;

        public static readonly LootTable CabinTable;
        public static readonly LootTable HoodTable;
        public static readonly LootTable TrunkTable;
        public static readonly LootTable StashTable;

        public static bool IsDoor(StructureKind k)
        {
            return k == StructureKind.WreckDoorL || k == StructureKind.WreckDoorR
                || k == StructureKind.WreckDoorRL || k == StructureKind.WreckDoorRR;
        }

        /// <summary>
        /// Parts are the hinged pieces kept in WreckShape.Parts: the four door kinds, hood and
        /// trunk.
        /// </summary>
        public static bool IsPart(StructureKind k)
        {
            return IsDoor(k) || k == StructureKind.WreckHood || k == StructureKind.WreckTrunk;
        }

        public static bool IsBox(StructureKind k)
        {
            return k == StructureKind.WreckTrunkBox || k == StructureKind.WreckCabinBox;
        }

        public static bool IsWreck(StructureKind k)
        {
            // Any kind that belongs to a wreck: the car body, its parts, its loot boxes or the
            // stash.
            return k == StructureKind.WreckCar || IsPart(k) || IsBox(k) || k == StructureKind.WreckStash;
        }

        /// <summary>Что само хранит добычу: капот, ящики, брошенная машина.</summary>
        public static bool HoldsLoot(StructureKind k)
        {
            // The hood holds loot but does not toggle, while the trunk toggles and leaves its loot
            // to WreckTrunkBox.
            return k == StructureKind.WreckHood || IsBox(k) || k == StructureKind.WreckStash;
        }

        /// <summary>Что открывается и закрывается: двери и багажник.</summary>
        public static bool Toggles(StructureKind k)
        {
            return IsDoor(k) || k == StructureKind.WreckTrunk;
        }

        /// <summary>Поворот x,z на facing четвертей оборота.</summary>
        public static void Rotate(byte facing, float lx, float lz, out float x, out float z)
        {
            // Only the two low bits count, so facing 5 acts as 1; each step is a quarter turn,
            // e.g. case 1 maps (1, 0) to (0, -1).
            switch (facing & 3)
            {
                case 1:
                    x = lz;
                    z = -lx;
                    return;
                case 2:
                    x = -lx;
                    z = -lz;
                    return;
                case 3:
                    x = -lz;
                    z = lx;
                    return;
                default:
                    x = lx;
                    z = lz;
                    return;
            }
        }

        public static WreckShape Shape(byte variant)
        {
            // Unknown variants and Code both resolve to the built-in shape, so this never returns
            // null.
            return WreckShapes.Get((WreckModel)variant) ?? _code ?? (_code = CodeShape());
        }

        public static bool IsRealModel(byte variant)
        {
            // False whenever Shape would fall back to the built-in shape.
            return WreckShapes.Get((WreckModel)variant) != null;
        }

        /// <summary>
        /// The built-in shape has a lower body box over the full length and a cabin box inset by
        /// CabinInset per side between CabinBack and CabinFront. Its parts are door L, door R, hood
        /// and trunk, stored in wreck-local coordinates by adding each hinge to CodePart's
        /// hinge-relative bounds.
        /// </summary>
        private static WreckShape CodeShape()
        {
            float half = HalfLength;
            float half2 = HalfWidth;
            float fx = CabinInset;
            var list = new System.Collections.Generic.List<WreckPartShape>();
            foreach (StructureKind k in new[] { StructureKind.WreckDoorL, StructureKind.WreckDoorR,
                                                StructureKind.WreckHood, StructureKind.WreckTrunk })
            {
                // CodePart's r and f outputs land in x0,x1 and z0,z1 here; the constructor takes
                // them back in x, y, z order.
                CodePart(k, out float px, out float py, out float pz,
                         out float x0, out float x1, out float z0, out float z1, out float y0, out float y1);
                list.Add(new WreckPartShape(k, px, py, pz, px + x0, px + x1, py + y0, py + y1, pz + z0, pz + z1));
            }
            return new WreckShape
            {
                Model = WreckModel.Code,
                Asset = null,
                MinX = -half2,
                MaxX = half2,
                Height = RoofTop,
                MinZ = -half,
                MaxZ = half,
                Boxes = new[]
                {
                    new WreckBox(-half2, half2, 0f, BodyTop, -half, half),
                    new WreckBox(-half2 + fx, half2 - fx, BodyTop, RoofTop, CabinBack, CabinFront),
                },
                Parts = list.ToArray(),
            };
        }

        /// <summary>lx,ly,lz — петля детали; r0,r1 / f0,f1 / y0,y1 — коробка от петли.</summary>
        private static void CodePart(StructureKind k, out float lx, out float ly, out float lz,
                                                      out float r0, out float r1, out float f0, out float f1,
                                                      out float y0, out float y1)
        {
            switch (k)
            {
                case StructureKind.WreckDoorL:
                    // Left hinge is 0.03 outside the side at DoorFront; the box runs 1.08 back, so
                    // the door spans z 0.12..1.2, and its top is 0.67 above the hinge (y 0.97).
                    lx = -HalfWidth - 0.03f;
                    ly = DoorBottom;
                    lz = DoorFront;
                    r0 = -0.05f;
                    r1 = 0.04f;
                    f0 = -1.08f;
                    f1 = 0f;
                    y0 = 0f;
                    y1 = BodyTop - DoorBottom + 0.02f;
                    break;
                case StructureKind.WreckDoorR:
                    // Mirror of the left door, with the thin 0.09 slab flipped across the hinge.
                    lx = HalfWidth + 0.03f;
                    ly = DoorBottom;
                    lz = DoorFront;
                    r0 = -0.04f;
                    r1 = 0.05f;
                    f0 = -1.08f;
                    f1 = 0f;
                    y0 = 0f;
                    y1 = BodyTop - DoorBottom + 0.02f;
                    break;
                case StructureKind.WreckHood:
                    lx = 0f;
                    // Hood hinge sits on the body top at the cabin front; the box runs from 0.02
                    // to 0.93 forward (z 1.27..2.18), inset 0.06 per side, 0.07 thick.
                    ly = BodyTop;
                    lz = CabinFront;
                    r0 = -HalfWidth + 0.06f;
                    r1 = HalfWidth - 0.06f;
                    f0 = 0.02f;
                    f1 = HalfLength - CabinFront - 0.02f;
                    y0 = -0.01f;
                    y1 = 0.06f;
                    break;
                default:
                    // Every other kind, in practice the trunk: hinge at z -0.87, 0.02 behind
                    // CabinBack; the lid runs back to z -2.15.
                    lx = 0f;
                    ly = BodyTop;
                    lz = -0.87f;
                    r0 = -HalfWidth + 0.06f;
                    r1 = HalfWidth - 0.06f;
                    f0 = -1.28f;
                    f1 = -0.02f;
                    y0 = -0.01f;
                    y1 = 0.06f;
                    break;
            }
        }

        public static bool TryPart(WreckShape sh, StructureKind k, out WreckPartShape part)
        {
            // Linear scan: the first part of that kind wins, and a miss gives false with a default
            // part.
            foreach (var p in sh.Parts)
            {
                if (p.Kind == k)
                {
                    part = p;
                    return true;
                }
            }
            part = default;
            return false;
        }

        /// <summary>Детали остова в порядке таблицы.</summary>
        public static System.Collections.Generic.IEnumerable<StructureKind> PartsOf(byte variant)
        {
            // The iterator is lazy, so Shape runs only when enumeration starts.
            foreach (var p in Shape(variant).Parts)
                yield return p.Kind;
        }

        /// <summary>Остов с деталями тайников не держит; без деталей — один, у длинного два.</summary>
        public static int StashCount(byte variant)
        {
            var sh = Shape(variant);
            // A shape with parts gets no stash; a partless one longer than 5.5 gets two (length
            // 7.0 gives 2, length 5.0 gives 1).
            if (sh.Parts.Length != 0)
            {
                return 0;
            }
            return sh.MaxZ - sh.MinZ > 5.5f ? 2 : 1;
        }

        /// <summary>Ширина и верх корпуса в сечении z; вне коробок — габарит остова.</summary>
        private static void BodyAt(WreckShape sh, float z, out float x0, out float x1, out float top)
        {
            x0 = 0f;
            x1 = 0f;
            top = 0f;
            bool found = false;
            // Unites every box whose Z range contains z, ends included: least X0, greatest X1,
            // highest top. Built-in at z = 0 hits both boxes: x -0.88..0.88, top 1.42.
            foreach (var b in sh.Boxes)
            {
                if (z < b.Z0 || z > b.Z1)
                {
                    continue;
                }
                if (!found)
                {
                    x0 = b.X0;
                    x1 = b.X1;
                    top = b.Y1;
                    found = true;
                }
                else
                {
                    x0 = System.MathF.Min(x0, b.X0);
                    x1 = System.MathF.Max(x1, b.X1);
                    top = System.MathF.Max(top, b.Y1);
                }
            }
            if (!found)
            {
                x0 = sh.MinX;
                x1 = sh.MaxX;
                top = sh.Height;
            }
        }

        /// <summary>Коробка детали в локальных координатах остова: lx,ly,lz — опора,
        /// r/f/y — границы относительно нее. open=false — закрытая поза.</summary>
        public static bool Layout(byte variant, StructureKind k, int index, bool open,
                                  out float lx, out float ly, out float lz,
                                  out float r0, out float r1, out float f0, out float f1,
                                  out float y0, out float y1)
        {
            var sh = Shape(variant);
            // All outputs are zeroed first, so WreckCar returns true with every bound at zero and
            // the false returns also leave zeros.
            ly = lz = 0f;
            y0 = y1 = 0f;
            f1 = f0 = 0f;
            r1 = r0 = 0f;
            lx = 0f;
            switch (k)
            {
                case StructureKind.WreckCar:
                    return true;

                case StructureKind.WreckStash:
                    // Stash 0 stands 30% of the length back from the front, hinged on the body's
                    // left edge at that section. It is a slab 0.18 across and 0.9 long, from 0.45
                    // up to the body top minus 0.05, kept within 0.8..1.35: top 1.2 gives 1.15,
                    // top 2.0 gives 1.35.
                    if (index == 0)
                    {
                        lz = sh.MaxZ - (sh.MaxZ - sh.MinZ) * 0.3f;
                        BodyAt(sh, lz, out float b0, out _, out float bt);
                        lx = b0;
                        ly = 0f;
                        r0 = -0.06f;
                        r1 = 0.12f;
                        f0 = -0.45f;
                        f1 = 0.45f;
                        y0 = 0.45f;
                        y1 = System.MathF.Min(1.35f, System.MathF.Max(bt - 0.05f, 0.8f));
                    }
                    else
                    {
                        // Any other index sits at the rear end, centred on the body width sampled
                        // 0.3 in from the rear: a panel 1.0 wide and 0.18 deep, from 0.4 up to a
                        // top clamped to 0.8..1.4.
                        lz = sh.MinZ;
                        BodyAt(sh, lz + 0.3f, out float b0, out float b1, out float bt);
                        lx = (b0 + b1) * 0.5f;
                        ly = 0f;
                        r0 = -0.5f;
                        r1 = 0.5f;
                        f0 = -0.06f;
                        f1 = 0.12f;
                        y0 = 0.4f;
                        y1 = System.MathF.Min(1.4f, System.MathF.Max(bt - 0.05f, 0.8f));
                    }
                    return true;

                case StructureKind.WreckTrunkBox:
                    // Without a trunk part the shape has no trunk box and Layout reports false.
                    if (!TryPart(sh, StructureKind.WreckTrunk, out var trunk))
                    {
                        return false;
                    }
                    var tb = trunk.Box;
                    lx = (tb.X0 + tb.X1) * 0.5f;
                    ly = tb.Y0;
                    lz = (tb.Z0 + tb.Z1) * 0.5f;
                    // Centred on the lid's footprint at the lid's bottom: each half extent is
                    // shrunk by 0.04 and widened by 0.09, so the box is 0.05 larger per side than
                    // the lid, running from 0.25 below the lid base to 0.3 above its top.
                    float tx = (tb.X1 - tb.X0) * 0.5f - 0.04f, tz = (tb.Z1 - tb.Z0) * 0.5f - 0.04f;
                    r0 = -tx - 0.09f;
                    r1 = tx + 0.09f;
                    f0 = -tz - 0.09f;
                    f1 = tz + 0.09f;
                    y0 = -0.25f;
                    y1 = tb.Y1 - tb.Y0 + 0.3f;
                    // Closed, it collapses to Hidden's tiny box.
                    if (!open)
                    {
                        Hidden(out r0, out r1, out f0, out f1, out y0, out y1);
                    }
                    return true;

                case StructureKind.WreckCabinBox:
                {
                    if (!TryPart(sh, CabinDoor(variant), out var cabinDoor))
                    {
                        return false;
                    }
                    var cb = cabinDoor.Box;
                    // The side comes from the door box centre; the anchor is the door's outer
                    // face, and the box reaches 0.3 inward and 0.2 outward. It is 0.03 shorter per
                    // end than the door and spans 25%..70% of the door's height.
                    bool leftCabin = cb.X0 + cb.X1 < 0f;
                    lx = leftCabin ? cb.X0 : cb.X1;
                    ly = cb.Y0;
                    lz = (cb.Z0 + cb.Z1) * 0.5f;
                    float hz = (cb.Z1 - cb.Z0) * 0.5f - 0.08f;
                    float ch = cb.Y1 - cb.Y0;
                    if (leftCabin)
                    {
                        r0 = -0.2f;
                        r1 = 0.3f;
                    }
                    else
                    {
                        r0 = -0.3f;
                        r1 = 0.2f;
                    }
                    f0 = -hz - 0.05f;
                    f1 = hz + 0.05f;
                    y0 = ch * 0.25f;
                    y1 = ch * 0.7f;
                    if (!open)
                    {
                        Hidden(out r0, out r1, out f0, out f1, out y0, out y1);
                    }
                    return true;
                }

                default:
                {
                    // двери, капот, багажник — из таблицы деталей
                    if (!TryPart(sh, k, out var part))
                    {
                        return false;
                    }
                    lx = part.Px;
                    ly = part.Py;
                    lz = part.Pz;
                    var pb = part.Box;
                    float x0 = pb.X0 - part.Px, x1 = pb.X1 - part.Px;
                    float py0 = pb.Y0 - part.Py, py1 = pb.Y1 - part.Py;
                    float z0 = pb.Z0 - part.Pz, z1 = pb.Z1 - part.Pz;
                    // A part counts as left when its box centre has negative X.
                    bool left = pb.X0 + pb.X1 < 0f;
                    if (IsDoor(k))
                    {
                        // внутренний край двери дотягивается до корпуса, перекрытого ею
                        float inner = left ? pb.X0 : pb.X1;
                        // The door's outer-side bound (X0 on the left, X1 on the right) becomes
                        // the outermost of its own and every hull box overlapping it in Z and Y,
                        // then grows by PartProud. Built-in left door: min(-0.96, -0.88) = -0.96,
                        // minus 0.03 gives -0.99, i.e. -0.08 from the hinge at -0.91.
                        foreach (var b in sh.Boxes)
                        {
                            if (b.Z0 >= pb.Z1 || b.Z1 <= pb.Z0 || b.Y0 >= pb.Y1 || b.Y1 <= pb.Y0)
                            {
                                continue;
                            }
                            inner = left ? System.MathF.Min(inner, b.X0) : System.MathF.Max(inner, b.X1);
                        }
                        if (left)
                        {
                            x0 = inner - PartProud - part.Px;
                        }
                        else
                        {
                            x1 = inner + PartProud - part.Px;
                        }
                    }
                    else
                    {
                        // For the hood and trunk, the top rises to the highest hull box that
                        // overlaps in Z and X and starts below the lid top, capped at 0.25 over
                        // the lid. PartProud is then added. Built-in hood: the cabin box ends at z
                        // 1.25, before the hood starts at 1.27, so the top stays 1.01 and y1
                        // becomes 0.09.
                        float top = pb.Y1;
                        foreach (var b in sh.Boxes)
                        {
                            if (b.Z0 >= pb.Z1 || b.Z1 <= pb.Z0 || b.X0 >= pb.X1 || b.X1 <= pb.X0)
                            {
                                continue;
                            }
                            if (b.Y0 >= pb.Y1)
                            {
                                continue;
                            }
                            top = System.MathF.Max(top, System.MathF.Min(b.Y1, pb.Y1 + 0.25f));
                        }
                        py1 = top + PartProud - part.Py;
                    }
                    // The hood keeps its closed box even when open, so only doors and the trunk
                    // get the swung box.
                    if (!open || k == StructureKind.WreckHood)
                    {
                        r0 = x0;
                        r1 = x1;
                        f0 = z0;
                        f1 = z1;
                        y0 = py0;
                        y1 = py1;
                    }
                    else
                    {
                        SwungFarHalf(k, left, x0, x1, py0, py1, z0, z1, out r0, out r1, out y0, out y1, out f0, out f1);
                    }
                    return true;
                }
            }
        }

        /// <summary>
        /// A 0.02 by 0.02 by 0.01 box 0.3 below the anchor, used for loot boxes whose gate is
        /// closed.
        /// </summary>
        private static void Hidden(out float r0, out float r1, out float f0, out float f1, out float y0, out float y1)
        {
            r0 = f0 = -0.01f;
            r1 = f1 = 0.01f;
            y0 = -0.30f;
            y1 = -0.29f;
        }

        /// <summary>Дверь, к которой привязан ящик салона: первая найденная в таблице деталей.</summary>
        public static StructureKind CabinDoor(byte variant)
        {
            // Doors are tried in the fixed order L, R, RL, RR, not the order of Parts; with no
            // door it returns None, so Layout returns false for the cabin box.
            var sh = Shape(variant);
            foreach (StructureKind k in new[] { StructureKind.WreckDoorL, StructureKind.WreckDoorR, StructureKind.WreckDoorRL, StructureKind.WreckDoorRR })
            {
                if (TryPart(sh, k, out _))
                {
                    return k;
                }
            }
            return StructureKind.None;
        }

        /// <summary>Деталь, закрывающая ящик. None — без привязки.</summary>
        public static StructureKind GateOf(byte variant, StructureKind box)
        {
            // The trunk box is tied to WreckTrunk even when the shape has no trunk.
            switch (box)
            {
                case StructureKind.WreckCabinBox:
                    return CabinDoor(variant);
                case StructureKind.WreckTrunkBox:
                    return StructureKind.WreckTrunk;
            }
            return StructureKind.None;
        }

        /// <summary>Левая сторона остова — отрицательный X.</summary>
        public static bool LeftSide(byte variant, StructureKind k)
        {
            // When the shape lacks the part, the side comes from the kind: L and RL count as left.
            return TryPart(Shape(variant), k, out var p) ? p.Box.X0 + p.Box.X1 < 0f : k == StructureKind.WreckDoorL || k == StructureKind.WreckDoorRL;
        }

        public static float OpenAngle(StructureKind k, bool leftSide)
        {
            if (IsDoor(k))
            {
                // The sign makes each door swing outward: Swing moves a left door's tail at (0,
                // -1) to x ≈ -0.95 at +72. The hood at -58 and the trunk at +68 both lift their
                // free ends.
                return leftSide ? DoorOpenDeg : -DoorOpenDeg;
            }
            return k == StructureKind.WreckHood ? -HoodOpenDeg : TrunkOpenDeg;
        }

        /// <summary>Поворот точки вокруг петли: вокруг оси Y для двери,
        /// вокруг X для капота и багажника.</summary>
        public static void Swing(StructureKind k, bool leftSide, float t, ref float x, ref float y, ref float z)
        {
            // t scales the full angle, 0 closed to 1 open, before conversion to radians.
            float q = OpenAngle(k, leftSide) * t * System.MathF.PI / 180f;
            float c = System.MathF.Cos(q), s = System.MathF.Sin(q);
            if (IsDoor(k))
            {
                // Doors turn about the vertical axis through the hinge, which is the origin of x
                // and z here.
                float nx = x * c + z * s;
                float nz = -x * s + z * c;
                x = nx;
                z = nz;
                return;
            }
            // Lids turn about the X axis: a hood point 0.9 forward at -58 rises to y ≈ 0.76.
            float ny = y * c - z * s;
            float nz2 = y * s + z * c;
            y = ny;
            z = nz2;
        }

        /// <summary>Коробка открытой детали: углы ближней к петле половины,
        /// повернутые на полный угол.</summary>
        private static void SwungFarHalf(StructureKind k, bool left, float bx0, float bx1, float by0, float by1, float bz0, float bz1,
                                         out float r0, out float r1, out float y0, out float y1, out float f0, out float f1)
        {
            // Corners take z from bz0 and the midpoint, so only the half between bz0 and mid is
            // swept; bits 0, 1 and 2 of i pick the x, y and z end.
            float mid = (bz0 + bz1) * 0.5f;
            // Bounds start at opposite extremes so the first corner sets every bound.
            r0 = y0 = f0 = float.MaxValue;
            r1 = y1 = f1 = float.MinValue;
            for (int i = 0; i < 8; i++)
            {
                float x = (i & 1) == 0 ? bx0 : bx1;
                float y = (i & 2) == 0 ? by0 : by1;
                float z = (i & 4) == 0 ? bz0 : mid;
                Swing(k, left, 1f, ref x, ref y, ref z);
                r0 = System.MathF.Min(r0, x);
                r1 = System.MathF.Max(r1, x);
                y0 = System.MathF.Min(y0, y);
                y1 = System.MathF.Max(y1, y);
                f0 = System.MathF.Min(f0, z);
                f1 = System.MathF.Max(f1, z);
            }
        }

        public static string PartName(StructureKind k)
        {
            switch (k)
            {
                case StructureKind.WreckDoorL:
                case StructureKind.WreckDoorR:
                case StructureKind.WreckDoorRL:
                case StructureKind.WreckDoorRR:
                    return "Дверь машины";
                case StructureKind.WreckHood:
                    return "Капот";
                case StructureKind.WreckTrunk:
                    return "Багажник";
                case StructureKind.WreckTrunkBox:
                    return "Ящик в багажнике";
                case StructureKind.WreckCabinBox:
                    return "Ящик в салоне";
                case StructureKind.WreckStash:
                    return "Брошенная машина";
                default:
                    return "Остов машины";
            }
        }

        private static LootEntry E(ItemId item, int min, int max, float w)
        {
            return new LootEntry(item, min, max, w);
        }

        public static LootTable TableOf(StructureKind k)
        {
            switch (k)
            {
                case StructureKind.WreckStash:
                    return StashTable;
                case StructureKind.WreckTrunkBox:
                    return TrunkTable;
                case StructureKind.WreckHood:
                    return HoodTable;
                case StructureKind.WreckCabinBox:
                    return CabinTable;
                default:
                    // Kinds without loot get null, which Roll turns into an empty list.
                    return null;
            }
        }

        /// <summary>С вероятностью EmptyChance — пусто.</summary>
        public static System.Collections.Generic.List<ItemStack> Roll(StructureKind k, System.Random rng)
        {
            var table = TableOf(k);
            // rng is drawn from only when a table exists; a kind without one always yields an
            // empty list.
            return table != null && rng.NextDouble() >= EmptyChance ? table.Roll(rng) : new System.Collections.Generic.List<ItemStack>();
        }

        /// <summary>Точки при руинах: кольцо шире круга руины, угол и сторона
        /// детерминированы зерном.</summary>
        public static System.Collections.Generic.List<(float, float, byte)> RoadsideSpots(HeightField f)
        {
            var spots = new System.Collections.Generic.List<(float, float, byte)>();
            // A fixed seed gives fixed spots: one angle and one facing draw per ruin, in
            // Ruins.Generate order, so a change in that order shifts every later spot.
            var rng = new System.Random(f.Seed ^ 0x77726563);
            foreach (var r in Ruins.Generate(f))
            {
                double a = rng.NextDouble() * System.Math.PI * 2d;
                // The ring lies 4.5 beyond each ruin's radius; the facing 0..3 is the quarter-turn
                // count Rotate expects.
                float rr = r.Radius + 4.5f;
                float px = r.X + (float)System.Math.Cos(a) * rr;
                float pz = r.Z + (float)System.Math.Sin(a) * rr;
                spots.Add((px, pz, (byte)rng.Next(4)));
            }
            return spots;
        }

        /// <summary>
        /// Fills the four tables once, before Wrecks is first used; every table rolls between 1 and
        /// 2 times from a weighted pool.
        /// </summary>
        static Wrecks()
        {
            CabinTable = new LootTable
            {
                RollsMin = 1,
                RollsMax = 2,
                FlaskWaterMax = 2,
                Pool = new[]
                {
                    E(ItemId.Scrap, 2, 5, 10f),
                    E(ItemId.Cloth, 5, 12, 6f),
                    E(ItemId.Bandage, 1, 2, 5f),
                    E(ItemId.Rope, 1, 1, 3f),
                    E(ItemId.SewingKit, 1, 1, 3f),
                    E(ItemId.CannedFood, 1, 2, 4f),
                    E(ItemId.WaterBottle, 1, 1, 2f),
                    E(ItemId.Ammo, 4, 8, 3f),
                    E(ItemId.Electronics, 1, 1, 1.2f),
                },
            };
            HoodTable = new LootTable
            {
                RollsMin = 1,
                RollsMax = 2,
                Pool = new[]
                {
                    E(ItemId.Gear, 1, 1, 8f),
                    E(ItemId.Spring, 1, 1, 7f),
                    E(ItemId.Pipe, 1, 1, 6f),
                    E(ItemId.MetalFragments, 8, 20, 8f),
                    E(ItemId.SheetMetal, 1, 1, 3f),
                    E(ItemId.Electronics, 1, 1, 1f),
                    E(ItemId.Scrap, 2, 4, 6f),
                    E(ItemId.EnginePart, 1, 1, 1.6f),
                    E(ItemId.CarBattery, 1, 1, 1.1f),
                },
            };
            TrunkTable = new LootTable
            {
                RollsMin = 1,
                RollsMax = 2,
                Pool = new[]
                {
                    E(ItemId.LowGradeFuel, 4, 12, 9f),
                    E(ItemId.Tarp, 1, 1, 5f),
                    E(ItemId.Rope, 1, 2, 5f),
                    E(ItemId.Scrap, 2, 5, 7f),
                    E(ItemId.MetalFragments, 10, 25, 6f),
                    E(ItemId.Pipe, 1, 1, 3f),
                    E(ItemId.Gear, 1, 1, 2f),
                    E(ItemId.WheelSet, 1, 1, 1.3f),
                },
            };
            StashTable = new LootTable
            {
                RollsMin = 1,
                RollsMax = 2,
                Pool = new[]
                {
                    E(ItemId.Scrap, 2, 6, 10f),
                    E(ItemId.MetalFragments, 10, 25, 7f),
                    E(ItemId.LowGradeFuel, 3, 10, 6f),
                    E(ItemId.Gear, 1, 1, 4f),
                    E(ItemId.Spring, 1, 1, 3f),
                    E(ItemId.Pipe, 1, 1, 3f),
                    E(ItemId.Tarp, 1, 1, 3f),
                    E(ItemId.Rope, 1, 1, 3f),
                    E(ItemId.Cloth, 5, 10, 4f),
                    E(ItemId.EnginePart, 1, 1, 1.2f),
                    E(ItemId.CarBattery, 1, 1, 0.7f),
                    E(ItemId.WheelSet, 1, 1, 0.7f),
                },
            };
        }
    }
}
