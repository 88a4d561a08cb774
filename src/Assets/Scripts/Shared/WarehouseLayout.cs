/*
 * Builds the layout of a fenced warehouse yard in the placement's local space: an asphalt lot, a
 * clad hall with three roller doors over a loading dock, an office with a deck above it, a gallery
 * along two walls, rack rows, a guard tower, yard props, a navigation graph with guard routes, and
 * loot spots. Build creates one MonumentLayout and hands it to the nested builder B, whose methods
 * add the placement's X, Y and Z to every local coordinate before appending boxes, features,
 * nodes, edges, posts and loot to that layout's lists. Nodes are declared before the Link and Post
 * calls that refer to them by name. Local helper functions inside Build pair a hidden Box with a
 * Feature of the same bounds for each prop.
 */
using System;

namespace GaldaLix.Shared
{
    /// <summary>
    /// Склад: облицованный корпус с тремя рулонными воротами над погрузочной рампой, конторой,
    /// антресолью-галереей и рядами стеллажей. Вокруг — огороженный двор с контейнерами,
    /// бетонными блоками, фонарями и сторожевой вышкой у южных ворот.
    /// </summary>
    public static class WarehouseLayout
    {
        /// <summary>
        /// Half-extents of the whole lot: Build sets the layout bounds to the place centre ±46 in X
        /// and ±38 in Z, so the lot is 92 by 76, and the approach point is measured from the south
        /// edge at -HalfZ.
        /// </summary>
        public const float HalfX = 46f, HalfZ = 38f;
        /// <summary>
        /// Height of the hall floor top, which is also the top of the loading dock and the west and
        /// fire-door landings; indoor props, nodes and crates are placed at this height.
        /// </summary>
        public const float FloorH = 1.2f;
        /// <summary>
        /// Reused by Gantry as the half-length of the truck footprint, giving a 7.2 long truck.
        /// </summary>
        public const float CatwalkH = 3.6f;
        /// <summary>
        /// Wall tops sit at EaveH; the roof slab starts here and its stepped slabs climb to RidgeH.
        /// </summary>
        public const float EaveH = 9f;
        public const float RidgeH = 11.6f;
        /// <summary>
        /// Number of nested roof slabs between the eave slab and the ridge.
        /// </summary>
        const int RoofSteps = 8;
        /// <summary>Корпус: X -30..14, Z 2..28.</summary>
        public const float BX0 = -30f, BX1 = 14f, BZ0 = 2f, BZ1 = 28f;
        /// <summary>
        /// Wall is used as the short half-width of the concrete blocks and as the tower roof
        /// overhang; DoorW and DoorH size each door gap, lintel and shutter; TowerTop is the tower
        /// platform height.
        /// </summary>
        public const float Wall = 0.3f, DoorW = 4f, DoorH = 4.5f, TowerTop = 6f;

        /// <summary>X-центры трёх рулонных ворот южного фасада.</summary>
        public static readonly float[] DoorX = { -22f, -10f, 2f };

        /// <summary>
        /// Builds the whole site in one pass; the order matters only in that Node calls come before
        /// the Link and Post calls that look nodes up by name, and ApproachX/Z are set last.
        /// </summary>
        public static MonumentLayout Build(in MonumentPlacement place)
        {
            var L = new MonumentLayout { Place = place, Name = "Склад" };
            // Bounds are in world space: the lot spans place.X-46..place.X+46 and
            // place.Z-38..place.Z+38.
            L.X0 = place.X - HalfX; L.X1 = place.X + HalfX;
            L.Z0 = place.Z - HalfZ; L.Z1 = place.Z + HalfZ;
            // Everything below passes local coordinates; B adds the placement offset, so the site
            // can be placed anywhere without touching these numbers.
            var b = new B(L);
            float F = FloorH;
            // Height of the office deck and gallery walking surface; the office walls stop at
            // deckY-0.2 where the 0.2 thick deck grate begins.
            float deckY = 4.8f;

            // ════ периметр: асфальт, изгороди с проездом на юге ════
            b.Box(-46, HalfX, -0.2f, -0.03f, -38, HalfZ, MonMat.Asphalt, visual: true);
            // The south fence is split into -46..-5 and 5..46, leaving a 10 wide drive opening
            // centred on x = 0 where the gate node sits.
            b.Fence(-46, -38, -5, -38, 1);
            b.Fence(5, -38, HalfX, -38, 2);
            b.Fence(-46, HalfZ, HalfX, HalfZ, 3);
            b.Fence(-46, -38, -46, HalfZ, 4);
            // The east fence stops at z 8 and resumes at z 11; the 3 wide gap is filled by the
            // Debris feature below and is reached through the eastBreach node.
            b.Fence(HalfX, -38, HalfX, 8, 5);
            b.Fence(HalfX, 11, HalfX, HalfZ, 6);
            /// мусор в проломе восточной изгороди
            b.Feature(MonFeatureKind.Debris, 44.5f, 48.5f, 0, 0.4f, 8, 11, 0, 7, MonMat.Steel);
            /// шлагбаум у южного проезда
            b.Box(5.3f, 14.5f, 0, 2.6f, -37.75f, -37.65f, MonMat.Steel, hidden: true, seeThrough: true);
            // The Gate feature takes the same bounds as the hidden see-through box above it, so
            // the visible barrier and its box stay aligned if either is moved.
            b.Feature(MonFeatureKind.Gate, 5.3f, 14.5f, 0, 2.6f, -37.75f, -37.65f, 0, 0, MonMat.Steel);
            /// стойки ворот
            b.Box(-5.4f, -4.9f, 0, 3.2f, -38.25f, -37.75f, MonMat.Concrete);
            b.Box(4.9f, 5.4f, 0, 3.2f, -38.25f, -37.75f, MonMat.Concrete);

            // ════ корпус ════
            float inW = -29.7f;
            float inE = 13.7f;
            float inS = 2.3f;
            float inN = 27.7f;
            // One slab from 0.4 below ground up to F forms the hull floor, so indoor surfaces are
            // 1.2 above the yard.
            b.Box(BX0, BX1, -0.4f, F, 2, BZ1, MonMat.Floor, platform: true);
            float frontZ0 = 2f;
            float frontZ1 = 2.3f;
            float rx0 = BX0;
            // rx0 walks east across the front: for the door at -22 the wall runs -30..-24 and the
            // lintel -24..-20 from F+DoorH = 5.7 up to 9, then rx0 becomes -20; the line after the
            // loop closes the last span 4..14.
            foreach (float dx in DoorX)
            {
                b.Box(rx0, dx - DoorW / 2, F, EaveH, frontZ0, frontZ1, MonMat.Cladding);
                b.Box(dx - DoorW / 2, dx + DoorW / 2, F + DoorH, EaveH, frontZ0, frontZ1, MonMat.Cladding); /// над проёмом ворот
                rx0 = dx + DoorW / 2;
            }
            b.Box(rx0, BX1, F, EaveH, frontZ0, frontZ1, MonMat.Cladding);
            /// створки ворот: насколько каждая поднята
            float[] openness = { 0f, 1f, 2f / 9f };
            for (int i = 0; i < DoorX.Length; i++)
            {
                float dx = DoorX[i];
                // Shutter bottom: door 0 (0) gives 1.2, a closed shutter; door 1 (1) gives 5.7,
                // fully open; door 2 (2/9) gives 1.2 + 4.5·2/9 = 2.2, leaving a 1 high gap under
                // it.
                float sy = F + DoorH * openness[i];
                // Skips the shutter box when the door is open to within 5 cm, which avoids a box
                // of zero or near-zero height for door 1.
                if (sy < F + DoorH - 0.05f)
                    b.Box(dx - DoorW / 2, dx + DoorW / 2, sy, F + DoorH, frontZ0 + 0.05f, frontZ0 + 0.17f, MonMat.Shutter, hidden: true);
                // The RollerDoor feature is added for every door whether or not a shutter box was
                // made, with the openness passed through as its A value.
                b.Feature(MonFeatureKind.RollerDoor, dx - DoorW / 2, dx + DoorW / 2, F, F + DoorH, frontZ0, frontZ1, 2, i, MonMat.Shutter, openness[i]);
            }
            /// северная стена с пожарной дверью
            b.Box(BX0, 6, F, EaveH, inN, BZ1, MonMat.Cladding);
            b.Box(7.2f, BX1, F, EaveH, inN, BZ1, MonMat.Cladding);
            b.Box(6, 7.2f, F + 2.2f, EaveH, inN, BZ1, MonMat.Cladding);
            /// западная стена с дверью в пристройку
            b.Box(BX0, inW, F, EaveH, inS, 8, MonMat.Cladding);
            b.Box(BX0, inW, F, EaveH, 9.2f, inN, MonMat.Cladding);
            b.Box(BX0, inW, F + 2.2f, EaveH, 8, 9.2f, MonMat.Cladding);
            /// восточная стена
            b.Box(inE, BX1, F, EaveH, inS, inN, MonMat.Cladding);
            /// окна на торцах
            b.Feature(MonFeatureKind.Window, 13.98f, 14.02f, deckY + 1.4f, deckY + 2.6f, 6, 25, 1, 0, MonMat.Steel);
            b.Feature(MonFeatureKind.Window, -30.02f, -29.98f, deckY + 1.4f, deckY + 2.6f, 12, 25, 3, 0, MonMat.Steel);
            /// двускатная крыша ступенями к коньку
            b.Box(-30.4f, 14.4f, EaveH, 9.3f, 1.6f, 28.4f, MonMat.Roof, hidden: true);
            for (int k = 1; k <= RoofSteps; k++)
            {
                // Each slab is inset by t from both eaves and rises higher: k = 1 gives t ≈ 0.84
                // and top 9.3 + 2.3/8 ≈ 9.59; k = 8 gives t ≈ 12.56, spanning z 14.16..15.84
                // around the ridge at z 15, with top 9.3 + 2.3 = 11.6 = RidgeH.
                float t = 13.4f * (k - 0.5f) / RoofSteps;
                b.Box(-30.4f, 14.4f, 9.3f, 9.3f + (RidgeH - EaveH - 0.3f) * k / RoofSteps, 1.6f + t, 28.4f - t, MonMat.Roof, platform: true, hidden: true);
            }
            b.Feature(MonFeatureKind.Roof, -30.4f, 14.4f, EaveH, RidgeH, 1.6f, 28.4f);
            for (int i = 0; i < 6; i++)       /// подвесные лампы вдоль конька
            {
                // Six lamps at x = -24, -16.8, -9.6, -2.4, 4.8 and 12 hang over the ridge line at
                // z 15.
                float x = -24f + i * 7.2f;
                b.Feature(MonFeatureKind.HangLamp, x - 0.4f, x + 0.4f, 7.4f, 8.8f, 14.6f, 15.4f, 0, i, MonMat.Steel);
            }

            // ════ погрузочная рампа ════
            b.Box(-27, 7, -0.4f, F, -2.5f, 2, MonMat.Concrete, platform: true);
            // Two short flights at the dock's west and east ends, climbing toward +Z from the yard
            // to the dock top.
            b.Stairs(-27, -25.6f, -4.3f, -2.5f, 0, F, 0);
            b.Stairs(5.6f, 7, -4.3f, -2.5f, 0, F, 0);
            /// отбойники по сторонам проёмов
            for (int i = 0; i < DoorX.Length; i++)
            {
                // A pair of bumpers 1.2..1.6 either side of each door centre, on the dock's south
                // face.
                b.Feature(MonFeatureKind.Bumper, DoorX[i] - 1.6f, DoorX[i] - 1.2f, 0.3f, 1, -2.75f, -2.5f, 0, 0, MonMat.Steel);
                b.Feature(MonFeatureKind.Bumper, DoorX[i] + 1.2f, DoorX[i] + 1.6f, 0.3f, 1, -2.75f, -2.5f, 0, 0, MonMat.Steel);
            }
            // Short rails along the dock edge next to each flight of stairs.
            b.Rail(-25.6f, -2.45f, -24, -2.45f, F);
            b.Rail(4, -2.45f, 5.6f, -2.45f, F);

            // ════ полуприцеп у рампы ════
            b.Box(-23.25f, -20.75f, 1, 3.9f, -14.8f, -2.7f, MonMat.ContainerGrey, platform: true, hidden: true, lowStep: true);
            b.Box(-23.1f, -20.9f, 0, 1, -6.6f, -3.4f, MonMat.Rubber, hidden: true);
            b.Feature(MonFeatureKind.Trailer, -23.25f, -20.75f, 0, 3.9f, -14.8f, -2.7f, 2, 3, MonMat.Steel);

            // ════ западная площадка у двери пристройки ════
            b.Box(-32.2f, BX0, -0.4f, F, 7.2f, 10, MonMat.Concrete, platform: true);
            b.Stairs(-34, -32.2f, 7.4f, 9.8f, 0, F, 1);
            b.Rail(-32.2f, 7.25f, BX0, 7.25f, F);

            // ════ площадка у пожарной двери ════
            b.Box(5.4f, 7.8f, -0.4f, F, BZ1, 29.4f, MonMat.Concrete, platform: true);
            // Direction 2 climbs toward -Z, so the lowest step is at z 31.2 and the top one meets
            // the landing at 29.4.
            b.Stairs(5.6f, 7.6f, 29.4f, 31.2f, 0, F, 2);

            // ════ контора в северо-западном углу, над ней антресоль ════
            float ox0 = inW, ox1 = -21f, oz0 = 21f, oz1 = inN;
            // South office wall in three parts leaving a door 1.2 wide (x -26..-24.8) and 2.2
            // high; the officeDoorOut and officeIn nodes at x -25.4 pass through it.
            b.Box(ox0, -26, F, deckY - 0.2f, oz0, oz0 + 0.15f, MonMat.Plaster);
            b.Box(-24.8f, ox1, F, deckY - 0.2f, oz0, oz0 + 0.15f, MonMat.Plaster);
            b.Box(-26, -24.8f, F + 2.2f, deckY - 0.2f, oz0, oz0 + 0.15f, MonMat.Plaster);
            // East office wall is built around a window from F+1 to F+2.1 and z 22.5..26.5: a
            // full-length strip below, one above, and two side pieces, with a thin glass box set
            // into the gap.
            b.Box(ox1 - 0.15f, ox1, F, F + 1, oz0, oz1, MonMat.Plaster);
            /// восточная стена с окном
            b.Box(ox1 - 0.15f, ox1, F + 2.1f, deckY - 0.2f, oz0, oz1, MonMat.Plaster);
            b.Box(ox1 - 0.15f, ox1, F + 1, F + 2.1f, oz0, 22.5f, MonMat.Plaster);
            b.Box(ox1 - 0.15f, ox1, F + 1, F + 2.1f, 26.5f, oz1, MonMat.Plaster);
            b.Box(ox1 - 0.1f, ox1 - 0.05f, F + 1, F + 2.1f, 22.5f, 26.5f, MonMat.Glass, seeThrough: true);
            b.Feature(MonFeatureKind.Window, ox1 - 0.12f, ox1 - 0.03f, F + 1, F + 2.1f, 22.5f, 26.5f, 1, 1, MonMat.Steel);
            /// настил антресоли над конторой
            b.Box(ox0, ox1, deckY - 0.2f, deckY, oz0, oz1, MonMat.Grate, platform: true);
            /// стол и шкафчики
            b.Feature(MonFeatureKind.Desk, -29.4f, -27.6f, F, F + 0.78f, 25.6f, 26.5f, 0, 1, MonMat.Steel);
            // Hidden box with the desk's exact bounds; the locker below gets the same pairing.
            b.Box(-29.4f, -27.6f, F, F + 0.78f, 25.6f, 26.5f, MonMat.Wood, platform: true, hidden: true, lowStep: true);
            b.Feature(MonFeatureKind.Locker, -24.5f, -21.4f, F, F + 1.9f, 27.1f, 27.6f, 2, 2, MonMat.Steel);
            b.Box(-24.5f, -21.4f, F, F + 1.9f, 27.1f, 27.6f, MonMat.Paint, hidden: true);

            // ════ галерея вдоль северной и восточной стен ════
            float cw = 1.6f;
            // Gallery pieces: a 1.6 wide strip along the north wall from x -21 east, a strip along
            // the east wall from z 6, and a short piece at x -21..-19.5 down to z 20.5 where the
            // west stairs arrive.
            b.Box(-21f, inE, deckY - 0.15f, deckY, inN - cw, inN, MonMat.Grate, platform: true);
            b.Box(inE - cw, inE, deckY - 0.15f, deckY, 6, inN - cw, MonMat.Grate, platform: true);
            b.Box(-21f, -19.5f, deckY - 0.15f, deckY, 20.5f, inN - cw, MonMat.Grate, platform: true);
            // Rise 3.6 at 0.24 per step is about 15 steps over 4.5 of run toward +Z, ending at z
            // 20.5 on the gallery piece above.
            b.Stairs(-20.9f, -19.5f, 16, 20.5f, F, deckY, 0);
            // Landing at z 6.6..8 links the east gallery strip with the top of the east stairs,
            // which climb toward -Z from z 12.5 to 8.
            b.Box(10.7f, inE - cw, deckY - 0.15f, deckY, 6.6f, 8, MonMat.Grate, platform: true);
            b.Stairs(10.7f, 12.1f, 8, 12.5f, F, deckY, 2);
            // Rails line the inner edges of the gallery, the landing and the stair side; the last
            // rail runs along the office deck's south edge.
            b.Rail(-19.5f, inN - cw, inE - cw, inN - cw, deckY);
            b.Rail(inE - cw, 8, inE - cw, inN - cw, deckY);
            b.Rail(10.7f, 6.6f, inE - cw, 6.6f, deckY);
            b.Rail(inE - cw, 6, inE, 6, deckY);
            b.Rail(10.7f, 6.6f, 10.7f, 8, deckY);
            b.Rail(-19.5f, 20.5f, -19.5f, inN - cw, deckY);
            b.Rail(ox0, oz0, -21, oz0, deckY);
            /// стойки под галереей
            for (float x = -16f; x < 13f; x += 6f)
                b.Box(x - 0.08f, x + 0.08f, F, deckY - 0.15f, inN - cw - 0.08f, inN - cw + 0.08f, MonMat.Steel);
            for (float z = 14f; z < 26f; z += 6f)
                b.Box(inE - cw - 0.08f, inE - cw + 0.08f, F, deckY - 0.15f, z - 0.08f, z + 0.08f, MonMat.Steel);

            // ════ стеллажи: три ряда по два пролёта ════
            float[] rackZ = { 8, 13.5f, 19 };
            for (int row = 0; row < rackZ.Length; row++)
            {
                float cz = rackZ[row];
                foreach (var (x0, x1) in new[] { (-17f, -5.5f), (-3.5f, 8f) })
                {
                    b.Box(x0, x1, F, F + 4.2f, cz - 1.1f, cz + 1.1f, MonMat.Steel, hidden: true);
                    // Seed 0..5: two per row, 0 for the western span (x0 = -17) and 1 for the
                    // eastern one.
                    b.Feature(MonFeatureKind.Rack, x0, x1, F, F + 4.2f, cz - 1.1f, cz + 1.1f, 0, row * 2 + (x0 < -10 ? 0 : 1), MonMat.Steel);
                }
            }
            /// поддоны в корпусе
            Cradle(-15.2f, 3, 1);
            Cradle(-13.8f, 3, 2, 0.9f);
            Cradle(-6.2f, 3, 3, 1.5f);
            Cradle(6.4f, 3, 4);
            Cradle(-27.5f, 4, 5, 1.6f);
            Cradle(-27.5f, 6.2f, 6, 0.6f);
            Cradle(-28.4f, 17, 8, 1.8f);
            Cradle(10.6f, 24, 9, 1.4f);
            Cradle(4, 23.6f, 10, 0.7f);
            Cradle(-10, 24.2f, 11, 1.6f);
            /// погрузчик, бочки и катушка в корпусе
            b.Box(-1.1f, 0.5f, F, F + 2.1f, 23.4f, 26, MonMat.Paint, hidden: true);
            b.Feature(MonFeatureKind.Forklift, -1.1f, 0.5f, F, F + 2.1f, 23.4f, 26, 2, 1, MonMat.Paint);
            b.Box(-29.5f, -28.5f, F, F + 0.9f, 10.5f, 11.5f, MonMat.Steel, platform: true, hidden: true, lowStep: true);
            b.Feature(MonFeatureKind.Barrels, -29.6f, -28.4f, F, F + 0.9f, 10.4f, 11.6f, 0, 2, MonMat.Steel, 0, 2);
            b.Box(-23.5f, -22.2f, F, F + 1.2f, 11, 12.3f, MonMat.Wood, platform: true, hidden: true, lowStep: true);
            b.Feature(MonFeatureKind.Spool, -23.5f, -22.2f, F, F + 1.2f, 11, 12.3f, 1, 3, MonMat.Steel);

            // ════ двор: контейнеры ════
            b.Container(-37, -20, 0, false, MonMat.ContainerRed, -1, 1);
            b.Container(-37, -20, 2.59f, false, MonMat.ContainerBlue, -1, 2);
            b.Container(-37, -11, 0, false, MonMat.ContainerGreen, 0, 3);
            // openDir 3 on an X-aligned container leaves its x0 end (x ≈ 26.97) open; the contE
            // node at x 25 stands in front of it and contEin at y 0.15 stands on its floor slab.
            b.Container(30, -18, 0, true, MonMat.ContainerBlue, 3, 4);
            b.Container(30, -12.6f, 0, true, MonMat.ContainerGrey, -1, 5);
            b.Container(31, -12.6f, 2.59f, true, MonMat.ContainerRed, -1, 6);
            b.Container(-14, 31.2f, 0, true, MonMat.ContainerGreen, -1, 7);
            b.Container(24, 20, 0, false, MonMat.ContainerGrey, -1, 8);
            b.Container(33, 20, 0, false, MonMat.ContainerRed, 2, 9);
            b.Container(-38, 22, 0, false, MonMat.ContainerBlue, -1, 10);
            /// бетонные блоки
            Jersey(-3, -26, true);
            Jersey(4, -21, true);
            Jersey(-6, -16, true);
            Jersey(14, -6, true);
            Jersey(-16, -18, true);
            Jersey(26, -24, false);
            Jersey(-12, -6, true);
            /// мешки с песком у въезда
            b.Box(-9.4f, -6.2f, 0, 1.1f, -31.4f, -30.6f, MonMat.Sandbag, platform: true, hidden: true, lowStep: true);
            b.Box(-9.4f, -8.6f, 0, 1.1f, -30.6f, -28.6f, MonMat.Sandbag, platform: true, hidden: true, lowStep: true);
            b.Feature(MonFeatureKind.Sandbags, -9.4f, -6.2f, 0, 1.1f, -31.4f, -28.6f, 2, 1, MonMat.Steel);
            /// хлам во дворе
            b.Box(8, 9.3f, 0, 1.2f, -10, -8.7f, MonMat.Wood, platform: true, hidden: true, lowStep: true);
            b.Feature(MonFeatureKind.Spool, 8, 9.3f, 0, 1.2f, -10, -8.7f, 0, 2, MonMat.Steel);
            b.Box(-33.5f, -32.3f, 0, 0.9f, -4, -2.8f, MonMat.Steel, platform: true, hidden: true, lowStep: true);
            b.Feature(MonFeatureKind.Barrels, -33.6f, -32.2f, 0, 0.9f, -4.1f, -2.7f, 0, 5, MonMat.Steel, 0, 3);
            b.Box(18, 19.2f, 0, 1, 3, 4.4f, MonMat.Rubber, platform: true, hidden: true, lowStep: true);
            b.Feature(MonFeatureKind.Tires, 18, 19.2f, 0, 1, 3, 4.4f, 0, 4, MonMat.Steel);
            b.Box(19, 20.2f, 0, 1.4f, -1, 0.2f, MonMat.Wood, platform: true, hidden: true, lowStep: true);
            b.Feature(MonFeatureKind.PalletStack, 19, 20.2f, 0, 1.4f, -1, 0.2f, 0, 21, MonMat.Steel);
            b.Box(-18.6f, -17.4f, 0, 1, -20, -19, MonMat.Wood, platform: true, hidden: true, lowStep: true);
            b.Feature(MonFeatureKind.PalletStack, -18.6f, -17.4f, 0, 1, -20, -19, 1, 22, MonMat.Steel);
            b.Box(35.4f, 36.6f, 0, 1.7f, 30, 31, MonMat.Wood, platform: true, hidden: true, lowStep: true);
            b.Feature(MonFeatureKind.BoxPile, 35.4f, 36.6f, 0, 1.7f, 30, 31, 0, 23, MonMat.Steel);
            // Tank adds a Car feature and Gantry a Truck feature; neither adds a Box.
            Tank(35, -5, true, MonMat.ContainerBlue, 31);
            Tank(18, 14, false, MonMat.ContainerRed, 32);
            Gantry(-33.2f, -27.5f, false, MonMat.Paint, 33);
            /// фонарные столбы по двору
            foreach (var (lx, lz, dir) in new[] { (-20f, -30f, 0), (20f, -30f, 0), (-44f, 0f, 1), (43.5f, 0f, 3), (-20f, 36.5f, 2), (24f, 36.5f, 2), (43.5f, -35.5f, 3), (-44f, 35.5f, 1) })
            {
                b.Box(lx - 0.12f, lx + 0.12f, 0, 8, lz - 0.12f, lz + 0.12f, MonMat.Steel, hidden: true);
                b.Feature(MonFeatureKind.Lamp, lx - 0.12f, lx + 0.12f, 0, 8, lz - 0.12f, lz + 0.12f, dir, (int)(lx + lz), MonMat.Steel);
            }
            /// уличный стеллаж у северной изгороди
            b.Box(-38, -27, 0, 4.2f, 35, 37.2f, MonMat.Steel, hidden: true);
            b.Feature(MonFeatureKind.Rack, -38, -27, 0, 4.2f, 35, 37.2f, 0, 7, MonMat.Steel);
            /// кучи вдоль изгородей
            Pile(MonFeatureKind.PalletStack, -24.6f, -23.4f, 1.3f, 35.6f, 36.6f, MonMat.Wood, 0, 41);
            Pile(MonFeatureKind.PalletStack, -23, -21.8f, 0.7f, 35.6f, 36.6f, MonMat.Wood, 1, 42);
            Pile(MonFeatureKind.Barrels, 8.4f, 9.6f, 0.9f, 35.4f, 36.6f, MonMat.Steel, 0, 43, count: 3);
            Pile(MonFeatureKind.Spool, 12, 13.3f, 1.2f, 35.3f, 36.6f, MonMat.Wood, 1, 44);
            b.Box(43, 44.6f, 0, 2.1f, 24, 26.6f, MonMat.Paint, hidden: true);
            b.Feature(MonFeatureKind.Forklift, 43, 44.6f, 0, 2.1f, 24, 26.6f, 2, 45, MonMat.Paint);
            Pile(MonFeatureKind.Barrels, 43.6f, 44.8f, 0.9f, -16, -14.8f, MonMat.Steel, 0, 46, count: 4);
            Pile(MonFeatureKind.Barrels, 43.8f, 44.6f, 0.9f, -13.6f, -12.8f, MonMat.Steel, 0, 47, count: 1);
            Pile(MonFeatureKind.Spool, 42.6f, 43.9f, 1.2f, 30, 31.3f, MonMat.Wood, 0, 48);
            Pile(MonFeatureKind.Spool, 42.8f, 44.1f, 1.2f, 32, 33.3f, MonMat.Wood, 1, 49);
            Pile(MonFeatureKind.BoxPile, 43.4f, 44.6f, 1.7f, 4, 5, MonMat.Wood, 0, 50);
            Pile(MonFeatureKind.PalletStack, 43.4f, 44.6f, 1, -26, -25, MonMat.Wood, 0, 51);
            Pile(MonFeatureKind.Barrels, -44.6f, -43.4f, 0.9f, 12, 13.2f, MonMat.Steel, 0, 52, count: 3);
            Pile(MonFeatureKind.Tires, -44.6f, -43.4f, 1, 28, 29.2f, MonMat.Rubber, 0, 53);
            Pile(MonFeatureKind.Spool, -44.4f, -43.1f, 1.2f, -20, -18.7f, MonMat.Wood, 1, 54);
            Pile(MonFeatureKind.PalletStack, -44.6f, -43.4f, 1.5f, -9, -8, MonMat.Wood, 1, 55);
            Pile(MonFeatureKind.PalletStack, -30.6f, -29.4f, 1.1f, -36.6f, -35.6f, MonMat.Wood, 0, 56);
            Pile(MonFeatureKind.Barrels, -27.6f, -26.4f, 0.9f, -36.7f, -35.5f, MonMat.Steel, 0, 57, count: 2);
            Pile(MonFeatureKind.PalletStack, 29.4f, 30.6f, 1.6f, -36.6f, -35.6f, MonMat.Wood, 1, 58);
            Pile(MonFeatureKind.Tires, 32.4f, 33.6f, 1, -36.7f, -35.5f, MonMat.Rubber, 0, 59);
            /// бочки в корпусе у пожарной двери
            Pile(MonFeatureKind.Barrels, 12, 13.2f, 0.9f, 22, 23.2f, MonMat.Steel, 0, 60, count: 2, y: F);
            /// настенные фонари: над воротами горят, внутри корпуса погашены
            foreach (float dx in DoorX)
                WallLamp(dx, F + DoorH + 0.9f, 2, 2, 1);
            WallLamp(14, 7, 10, 1, 0);
            WallLamp(14, 7, 22, 1, 0);
            WallLamp(-30, 7, 20, 3, 0);
            WallLamp(-10, 7, 28, 0, 0);
            WallLamp(6, 7, 28, 0, 0);

            // ════ сторожевая вышка у южных ворот ════
            float tx0 = 10.5f, tx1 = 13.5f, tz0 = -27.5f, tz1 = -24.5f, ty = TowerTop;
            b.Box(tx0, tx1, ty - 0.2f, ty, tz0, tz1, MonMat.Grate, platform: true);
            foreach (var (lx, lz) in new[] { (tx0, tz0), (tx1 - 0.2f, tz0), (tx0, tz1 - 0.2f), (tx1 - 0.2f, tz1 - 0.2f) })
                b.Box(lx, lx + 0.2f, 0, ty - 0.2f, lz, lz + 0.2f, MonMat.Steel);
            // Rise 6 at 0.24 per step is about 25 steps over 7.2 of run; direction 3 takes the
            // default branch, climbing toward -X, so the bottom step is at x 20.7 and the top step
            // meets the platform edge at x 13.5.
            b.Stairs(tx1, tx1 + 7.2f, -25.5f, -24.5f, 0, ty, 3);
            /// борта площадки с проходом к лестнице
            b.Box(tx0, tx1, ty, ty + 1.05f, tz0, tz0 + 0.05f, MonMat.Paint);
            b.Box(tx0, tx1, ty, ty + 1.05f, tz1 - 0.05f, tz1, MonMat.Paint);
            b.Box(tx0, tx0 + 0.05f, ty, ty + 1.05f, tz0, tz1, MonMat.Paint);
            // The east parapet stops at z -25.5, leaving the 1 wide strip z -25.5..-24.5 open
            // where the stairs arrive.
            b.Box(tx1 - 0.05f, tx1, ty, ty + 1.05f, tz0, -25.5f, MonMat.Paint);
            // Roof 2.4 above the platform, overhanging each side by Wall (0.3).
            b.Box(tx0 - Wall, tx1 + Wall, ty + 2.4f, ty + 2.55f, tz0 - Wall, tz1 + Wall, MonMat.Roof, platform: true, hidden: true);
            b.Feature(MonFeatureKind.Tower, tx0, tx1, 0, ty + 2.55f, tz0, tz1, 3, 0, MonMat.Steel);

            // ════ навигация ════
            b.Node("gate", 0, -30, 0);
            b.Node("gateW", -7.5f, -27.5f, 0, cover: true);
            b.Node("gateE", 7.5f, -28.0f, 0);
            b.Node("chicane", 0, -23.5f, 0, cover: true);
            b.Node("towerFoot", 21.6f, -25.0f, 0);
            b.Node("towerSouth", 21.6f, -28.4f, 0);
            b.Node("towerTop", 12.4f, -25.0f, ty, cover: false);
            b.Node("towerWest", 11.4f, -26.5f, ty, cover: true);
            b.Node("yardSW", -28, -27, 0, cover: false);
            b.Node("barrierW", -16, -16.4f, 0, cover: true);
            b.Node("contW", -33.5f, -15.5f, 0, cover: true);
            b.Node("contWopen", -37, -7.0f, 0, cover: false);
            b.Node("contWne", -34.2f, -7.0f, 0, cover: false);
            b.Node("contWin", -37f, -11.5f, 0.15f, cover: true);
            b.Node("westMid", -35, 0.5f, 0, cover: false);
            b.Node("westStepsFoot", -35, 8.6f, 0, cover: false);
            b.Node("westLanding", -31, 8.6f, F, cover: false);
            b.Node("westNorth", -36, 18, 0, cover: false);
            b.Node("backW", BX0, 29.1f, 0, cover: false);
            b.Node("backMid", -4, 29.1f, 0, cover: false);
            b.Node("fireFoot", 6.6f, 32.6f, 0, cover: false);
            b.Node("fireLanding", 6.6f, 28.7f, F, cover: false);
            b.Node("backE", 18, 31, 0, cover: false);
            b.Node("eastNorth", 28.5f, 25.5f, 0, cover: false);
            b.Node("eastBreach", 38, 9.5f, 0, cover: false);
            b.Node("eastMid", 28, 4, 0, cover: false);
            b.Node("contE", 25, -18, 0, cover: true);
            b.Node("contEin", 30.5f, -18, 0.15f, cover: true);
            b.Node("yardSE", 36, -28, 0, cover: false);
            b.Node("midE", 14, -9, 0, cover: true);
            b.Node("mid", 0, -12, 0);
            b.Node("midW", -12.0f, -9.5f, 0, cover: true);
            b.Node("trailer", -19.5f, -9, 0, cover: true);
            b.Node("trailerS", -22, -16.6f, 0, cover: false);
            b.Node("trailerSW", -25.2f, -16.6f, 0, cover: false);
            b.Node("dockWFoot", -26.3f, -5.2f, 0, cover: false);
            b.Node("dockW", -26.3f, -1.4f, F, cover: false);
            b.Node("dockA", -16, -0.6f, F, cover: false);
            b.Node("dockB", -10, -0.6f, F, cover: true);
            b.Node("dockC", -4, -0.6f, F, cover: false);
            b.Node("dockD", 2, -0.6f, F, cover: false);
            b.Node("dockEFoot", 6.3f, -5.2f, 0, cover: false);
            b.Node("dockE", 6.3f, -1.4f, F, cover: false);
            b.Node("doorB", -10, 4.3f, F, cover: false);
            b.Node("front0", -26, 4.3f, F, cover: false);
            b.Node("front1", -18.5f, 4.3f, F, cover: false);
            b.Node("front2", -4.5f, 4.3f, F, cover: true);
            b.Node("front3", 2, 4.3f, F, cover: false);
            b.Node("front4", 9.4f, 4.3f, F, cover: false);
            b.Node("aisleA0", -18.5f, 10.75f, F, cover: true);
            b.Node("aisleA1", -4.5f, 10.75f, F, cover: true);
            b.Node("aisleA2", 9.4f, 10.75f, F, cover: true);
            b.Node("aisleB0", -18.5f, 16.25f, F, cover: true);
            b.Node("aisleB1", -4.5f, 16.25f, F, cover: true);
            b.Node("aisleB2", 9.4f, 16.25f, F, cover: true);
            b.Node("back0", -18.5f, 22.8f, F, cover: false);
            b.Node("back1", -4.5f, 22.4f, F, cover: true);
            b.Node("back2", 6, 22.4f, F, cover: false);
            b.Node("back3", 9.4f, 26.6f, F, cover: false);
            b.Node("fireDoor", 6.6f, 26.7f, F, cover: false);
            b.Node("westDoor", -28.6f, 8.6f, F, cover: false); // западный вход из пристройки
            b.Node("westHall", -25.4f, 9.5f, F, cover: false);
            b.Node("westHall2", -25.4f, 15, F, cover: false);
            b.Node("officeDoorOut", -25.4f, 19.6f, F, cover: false);
            b.Node("officeIn", -25.4f, 22.6f, F, cover: false);
            b.Node("officeDesk", -26.6f, 24.8f, F, cover: true);
            b.Node("eastStairFoot", 11.4f, 13.6f, F, cover: false);
            b.Node("officeStairFoot", -20.2f, 14.9f, F, cover: false);
            b.Node("officeStairTop", -20.2f, 21.6f, deckY, cover: false);
            b.Node("landingN", -20.2f, 26.9f, deckY, cover: false);
            b.Node("mezz", -24.5f, 24.6f, deckY, cover: true);
            b.Node("catN0", -12, 26.9f, deckY, cover: false);
            b.Node("catN1", 1, 26.9f, deckY, cover: false);
            b.Node("catNE", 12.9f, 26.9f, deckY, cover: false);
            b.Node("catE1", 12.9f, 17, deckY, cover: false);
            b.Node("catE0", 12.9f, 7.3f, deckY, cover: false);
            b.Node("eastStairTop", 11.4f, 7.3f, deckY, cover: false);

            // Each Link call chains its names, adding one edge per neighbouring pair, so this call
            // adds five edges.
            b.Link("gate", "chicane", "mid", "midE", "eastMid", "eastBreach");
            b.Link("gate", "gateW", "yardSW", "barrierW", "trailer", "midW", "mid");
            b.Link("gate", "gateE", "towerSouth", "towerFoot", "midE");
            b.Link("towerFoot", "towerTop", "towerWest");
            b.Link("towerSouth", "yardSE", "contE", "midE");
            b.Link("contE", "contEin");
            b.Link("contE", "eastMid");
            b.Link("chicane", "gateW");
            b.Link("barrierW", "contW", "contWne", "contWopen", "westMid", "westStepsFoot", "westLanding", "westDoor", "westHall");
            b.Link("contWopen", "contWin");
            b.Link("westStepsFoot", "westNorth", "backW", "backMid", "fireFoot", "fireLanding", "fireDoor", "back2");
            b.Link("fireFoot", "backE", "eastNorth", "eastMid");
            b.Link("trailer", "trailerS", "trailerSW", "dockWFoot", "dockW", "dockA", "dockB", "dockC", "dockD", "dockE", "dockEFoot", "midE");
            b.Link("barrierW", "trailerSW");
            b.Link("mid", "dockEFoot");
            b.Link("dockB", "doorB", "front1");
            b.Link("doorB", "front2", "front3", "front4");
            b.Link("front1", "front0", "westHall");
            b.Link("front1", "aisleA0", "aisleB0", "back0");
            b.Link("front2", "aisleA1", "aisleB1", "back1");
            b.Link("front4", "aisleA2", "aisleB2", "back2", "back3", "fireDoor");
            b.Link("aisleA0", "aisleA1", "aisleA2");
            b.Link("aisleB0", "aisleB1", "aisleB2");
            b.Link("back0", "back1", "back2");
            b.Link("westHall", "westHall2", "officeDoorOut", "officeIn", "officeDesk");
            b.Link("westHall2", "officeStairFoot", "aisleB0");
            b.Link("officeStairFoot", "officeStairTop", "landingN", "catN0", "catN1", "catNE", "catE1", "catE0", "eastStairTop", "eastStairFoot", "aisleB2");
            b.Link("landingN", "mezz");
            b.Link("eastStairFoot", "aisleA2");

            /// часовые и патрульные маршруты
            b.Post(true, "gateW");
            b.Post(true, "towerWest", "towerTop");
            b.Post(false, "chicane", "midW", "trailer", "barrierW", "yardSW", "gateW", "gate", "gateE", "yardSE", "contE", "midE", "mid");
            b.Post(false, "dockA", "dockD", "dockB");
            b.Post(false, "front1", "aisleA0", "aisleA1", "aisleA2", "aisleB2", "aisleB1", "aisleB0", "back0", "back1", "back2", "front4", "front3", "front2");
            b.Post(false, "westHall", "officeDoorOut", "officeIn", "officeDesk", "officeIn", "westHall2", "front0");
            b.Post(false, "mezz", "catN0", "catN1", "catNE", "catE1", "catE0", "catE1", "catNE", "catN1");
            b.Post(false, "westNorth", "backW", "backMid", "fireFoot", "backE", "eastNorth", "eastMid", "eastBreach", "eastMid", "eastNorth", "backE", "backMid", "backW");

            // ════ добыча ════
            b.Crate(-28.9f, 22.6f, F, true, 1);
            b.Crate(-27.5f, 26.6f, deckY, true, 0);
            b.Crate(12.9f, 25.2f, deckY, true, 0);
            b.Crate(12.7f, -26.6f, ty, true, 1);
            b.Crate(-17.2f, 3, F, false, 0);
            b.Crate(4.7f, 3, F, false, 0);
            b.Crate(-4.5f, 25.2f, F, false, 0);
            b.Crate(9.6f, 20.8f, F, false, 2);
            b.Crate(31.6f, -18, 0.15f, false, 1);
            b.Crate(-37, -12.6f, 0.15f, false, 0);
            b.Crate(33, 21.6f, 0.15f, false, 0);
            b.Crate(-29, 13.6f, F, false, 1);
            b.Smelter(21.5f, -7.5f, 0, 2, 0);
            b.Pickup(StructureKind.Strongbox, -4.5f, 16.5f, F, 1);
            b.Pickup(StructureKind.BlueFuelCan, -31.6f, -3.4f, 0, 0);
            b.Pickup(StructureKind.BlueFuelCan, 9.9f, -9.4f, 0, 1);
            b.Pickup(StructureKind.BlueFuelCan, 29.2f, -19, 0.15f, 2);
            b.Pickup(StructureKind.BlueFuelCan, -20.5f, -0.3f, F, 3);
            b.Pickup(StructureKind.BlueFuelCan, 11, -27, ty, 0);

            // Approach point lies on the site's centre line, 70 beyond the south edge: place.Z -
            // 38 - 70 = place.Z - 108, in front of the south drive.
            L.ApproachX = place.X;
            L.ApproachZ = place.Z - HalfZ - 70f;
            return L;

            // Pallet stack 1.2 by 1.0 on the hall floor; h defaults to FloorH, giving 1.2 high
            // stacks where no height is given.
            void Cradle(float x, float z, int seed, float h = FloorH, int dir = 0) // штабель поддонов на полу корпуса
            {
                b.Box(x - 0.6f, x + 0.6f, F, F + h, z - 0.5f, z + 0.5f, MonMat.Wood, platform: true, hidden: true, lowStep: true);
                b.Feature(MonFeatureKind.PalletStack, x - 0.6f, x + 0.6f, F, F + h, z - 0.5f, z + 0.5f, dir, seed, MonMat.Steel);
            }

            void Jersey(float x, float z, bool alongX) // бетонный блок
            {
                // A block is 3 long and 2·Wall = 0.6 wide; alongX picks which axis gets the long
                // side and also sets the feature's facing (1 or 0).
                float xh = alongX ? 1.5f : Wall, zh = alongX ? Wall : 1.5f;
                b.Box(x - xh, x + xh, 0, 0.82f, z - zh, z + zh, MonMat.Barrier, platform: true, hidden: true, lowStep: true);
                // Seed (int)(x·7 + z): the block at -3,-26 gets -47.
                b.Feature(MonFeatureKind.Barrier, x - xh, x + xh, 0, 0.82f, z - zh, z + zh, alongX ? 1 : 0, (int)(x * 7 + z), MonMat.Steel);
            }

            /// <summary>Брошенная легковушка (грузовик — Gantry ниже).</summary>
            void Tank(float cx, float cz, bool alongX, MonMat paint, int seed)
            {
                // Footprint 4.4 by 1.76, the long side along X when alongX: Tank(35,-5,true) spans
                // x 32.8..37.2, z -5.88..-4.12.
                float h = 2.2f, r = 0.88f;
                float ax0 = cx - (alongX ? h : r), ax1 = cx + (alongX ? h : r);
                float az0 = cz - (alongX ? r : h), az1 = cz + (alongX ? r : h);
                b.Feature(MonFeatureKind.Car, ax0, ax1, 0, 1.42f, az0, az1, alongX ? 1 : 0, seed, paint);
            }

            void Gantry(float cx, float cz, bool alongX, MonMat paint, int seed)
            {
                // Same scheme as Tank with half-length 3.6 and half-width 1.25:
                // Gantry(-33.2,-27.5,false) spans x -34.45..-31.95, z -31.1..-23.9.
                float h = CatwalkH, r = 1.25f;
                float ax0 = cx - (alongX ? h : r), ax1 = cx + (alongX ? h : r);
                float az0 = cz - (alongX ? r : h), az1 = cz + (alongX ? r : h);
                b.Feature(MonFeatureKind.Truck, ax0, ax1, 0, 2.6f, az0, az1, alongX ? 1 : 0, seed, paint);
            }

            void Pile(MonFeatureKind k, float x0, float x1, float h, float z0, float z1, MonMat mat,
                int dir, int seed, int count = 0, bool low = true, float y = 0)
            {
                // low sets both the platform and lowStep flags of the box; y shifts the whole pile
                // up, as for the indoor barrels.
                b.Box(x0, x1, y, y + h, z0, z1, mat, platform: low, hidden: true, lowStep: low);
                b.Feature(k, x0, x1, y, y + h, z0, z1, dir, seed, mat, 0, count);
            }

            void WallLamp(float x, float y, float z, int dir, int lit) // фонарь на стене: коробка, выступающая в сторону dir
            {
                // Maps dir to an outward unit step: 0 → +Z, 1 → +X, 2 → -Z, any other value → -X.
                var (dx, dz) = dir switch { 2 => (0f, -1f), 1 => (1f, 0f), 0 => (0f, 1f), _ => (-1f, 0f) };
                // Box sticks 0.7 out from (x, z) along the chosen axis and spans ±0.25 across it:
                // dir 2 at x -22, z 2 gives x -22.25..-21.75, z 1.3..2, with a 0.4 high box
                // centred on y.
                float cx0 = x + MathF.Min(0, dx * 0.7f) - (dx == 0 ? 0.25f : 0);
                float cx1 = x + MathF.Max(0, dx * 0.7f) + (dx == 0 ? 0.25f : 0);
                float cz0 = z + MathF.Min(0, dz * 0.7f) - (dz == 0 ? 0.25f : 0);
                float cz1 = z + MathF.Max(0, dz * 0.7f) + (dz == 0 ? 0.25f : 0);
                b.Box(cx0, cx1, y - 0.2f, y + 0.2f, cz0, cz1, MonMat.Steel, hidden: true);
                // Seed 70 + (int)(x + z); lit is passed as the feature's count.
                b.Feature(MonFeatureKind.WallLamp, cx0, cx1, y - 0.2f, y + 0.2f, cz0, cz1, dir, 70 + (int)(x + z), MonMat.Steel, 0, lit);
            }
        }

        /// <summary>Построитель в локальных координатах монумента.</summary>
        sealed class B
        {
            /// <summary>
            /// Layout every builder call appends to; the placement offset is read once in the
            /// constructor.
            /// </summary>
            readonly MonumentLayout _m;
            readonly float _ox, _oy, _oz;

            public B(MonumentLayout m)
            {
                _m = m;
                _ox = m.Place.X;
                _oy = m.Place.Y;
                _oz = m.Place.Z;
            }

            /// <summary>
            /// Min/Max on each axis lets callers pass bounds in either order; all six coordinates
            /// are shifted by the placement offset.
            /// </summary>
            public void Box(float x0, float x1, float y0, float y1, float z0, float z1, MonMat mat,
                bool platform = false, bool visual = false, bool hidden = false, bool seeThrough = false, bool lowStep = false)
            {
                _m.Boxes.Add(new MonBox
                {
                    X0 = _ox + MathF.Min(x0, x1), X1 = _ox + MathF.Max(x0, x1),
                    Y0 = _oy + MathF.Min(y0, y1), Y1 = _oy + MathF.Max(y0, y1),
                    Z0 = _oz + MathF.Min(z0, z1), Z1 = _oz + MathF.Max(z0, z1),
                    Mat = mat, Platform = platform, Visual = visual, Hidden = hidden, SeeThrough = seeThrough, LowStep = lowStep
                });
            }

            /// <summary>
            /// X and Z bounds are sorted as in Box, but Y0 and Y1 are stored in the order given, so
            /// callers pass the lower height first.
            /// </summary>
            public void Feature(MonFeatureKind k, float x0, float x1, float y0, float y1, float z0, float z1,
                int dir = 0, int seed = 0, MonMat mat = MonMat.Steel, float a = 0f, int count = 0)
            {
                _m.Features.Add(new MonFeature
                {
                    Kind = k,
                    X0 = _ox + MathF.Min(x0, x1), X1 = _ox + MathF.Max(x0, x1),
                    Y0 = _oy + y0, Y1 = _oy + y1,
                    Z0 = _oz + MathF.Min(z0, z1), Z1 = _oz + MathF.Max(z0, z1),
                    Dir = dir, Seed = seed, Mat = mat, A = a, Count = count
                });
            }

            /// <summary>Лестница; dir: 0 — подъём к +Z, 2 — к -Z, 1 — к +X, иначе к -X.</summary>
            public void Stairs(float x0, float x1, float z0, float z1, float y0, float y1, int dir)
            {
                // Stairs fill the rectangle x0..x1 by z0..z1 with steps rising from y0 to y1
                // toward the side named by dir.
                float rise = y1 - y0;
                // Step count targets about 0.24 m per step, with at least 2: rise 1.2 gives 5
                // steps of 0.24.
                int steps = Math.Max(2, (int)MathF.Ceiling(rise / 0.24f));
                float stepH = rise / steps;
                // Run per step comes from the Z span for directions 0 and 2 and from the X span
                // otherwise.
                float run = (dir == 0 || dir == 2 ? z1 - z0 : x1 - x0) / steps;
                // Flights over 1.6 high are built in steel as thin treads; lower ones are concrete
                // blocks.
                bool tall = rise > 1.6f;
                MonMat mat = tall ? MonMat.Steel : MonMat.Concrete;
                for (int s = 0; s < steps; s++)
                {
                    float a0 = s * run;
                    float a1 = (s + 1) * run;
                    float top = y0 + (s + 1) * stepH;
                    // Low steps reach from 0.2 below the base up to their top; tall ones are slabs
                    // at most 0.45 thick, so a 3.6 flight's top tread spans 4.35..4.8 instead of
                    // reaching the floor.
                    float bottom = tall ? MathF.Max(y0 - 0.2f, top - 0.45f) : y0 - 0.2f;
                    // The first step (s = 0) is always the one at the low end: z0 for 0, z1 for 2,
                    // x0 for 1, x1 otherwise.
                    switch (dir)
                    {
                        case 0:
                            Box(x0, x1, bottom, top, z0 + a0, z0 + a1, mat, platform: true);
                            break;
                        case 2:
                            Box(x0, x1, bottom, top, z1 - a1, z1 - a0, mat, platform: true);
                            break;
                        case 1:
                            Box(x0 + a0, x0 + a1, bottom, top, z0, z1, mat, platform: true);
                            break;
                        default:
                            Box(x1 - a1, x1 - a0, bottom, top, z0, z1, mat, platform: true);
                            break;
                    }
                }
                // One Stairs feature covers the whole flight, with the step count as its seed.
                Feature(MonFeatureKind.Stairs, x0, x1, y0, y1, z0, z1, dir, steps);
            }

            public void Rail(float x0, float z0, float x1, float z1, float y)
            {
                // A rail whose z ends match within 1 cm runs along X; any other rail runs along Z
                // at x0, using only x0 for its position.
                if (MathF.Abs(z1 - z0) < 0.01f)
                    Box(x0, x1, y, y + 1.05f, z0 - 0.03f, z0 + 0.03f, MonMat.Rail, hidden: true, seeThrough: true);
                else
                    Box(x0 - 0.03f, x0 + 0.03f, y, y + 1.05f, z0, z1, MonMat.Rail, hidden: true, seeThrough: true);
                Feature(MonFeatureKind.Railing, x0, x1, y, y + 1.05f, z0, z1);
            }

            /// <summary>
            /// Same axis test as Rail; the fence box runs from 0.3 below ground to 2.8 and is 0.12
            /// thick, while the Fence feature starts at ground level.
            /// </summary>
            public void Fence(float x0, float z0, float x1, float z1, int seed)
            {
                if (MathF.Abs(z1 - z0) < 0.01f)
                    Box(x0, x1, -0.3f, 2.8f, z0 - 0.06f, z0 + 0.06f, MonMat.Fence, hidden: true);
                else
                    Box(x0 - 0.06f, x0 + 0.06f, -0.3f, 2.8f, z0, z1, MonMat.Fence, hidden: true);
                Feature(MonFeatureKind.Fence, x0, x1, 0, 2.8f, z0, z1, 0, seed, MonMat.Fence);
            }

            /// <summary>Морской контейнер; openDir &lt; 0 — закрытый, иначе открытый торец с распахнутыми створками.</summary>
            public void Container(float cx, float cz, float y, bool alongX, MonMat colour, int openDir = -1, int seed = 0)
            {
                // 6.06 long, 2.44 wide and 2.59 high; alongX chooses whether the length runs along
                // X or Z.
                float halfLen = 3.03f, halfWid = 1.22f, height = 2.59f;
                float x0 = cx - (alongX ? halfLen : halfWid);
                float x1 = cx + (alongX ? halfLen : halfWid);
                float z0 = cz - (alongX ? halfWid : halfLen);
                float z1 = cz + (alongX ? halfWid : halfLen);
                // A closed container is one solid box; an open one is built from a floor, a roof,
                // two side walls, an end wall and two door leaves.
                if (openDir < 0)
                {
                    Box(x0, x1, y, y + height, z0, z1, colour, platform: true, hidden: true, lowStep: true);
                }
                else
                {
                    // Floor slab 0.15 thick, which is why nodes and crates inside open containers
                    // use y 0.15.
                    Box(x0, x1, y, y + 0.15f, z0, z1, colour, platform: true, hidden: true);
                    Box(x0, x1, y + height - 0.1f, y + height, z0, z1, colour, platform: true, hidden: true);
                    if (alongX)
                    {
                        Box(x0, x1, y, y + height, z0, z0 + 0.08f, colour, hidden: true);
                        Box(x0, x1, y, y + height, z1 - 0.08f, z1, colour, hidden: true);
                        // For an X-aligned container, openDir 1 puts the end wall at x0 and leaves
                        // x1 open; any other non-negative value leaves x0 open.
                        if (openDir == 1)
                            Box(x0, x0 + 0.08f, y, y + height, z0, z1, colour, hidden: true);
                        else
                            Box(x1 - 0.08f, x1, y, y + height, z0, z1, colour, hidden: true);
                    }
                    else
                    {
                        Box(x0, x0 + 0.08f, y, y + height, z0, z1, colour, hidden: true);
                        Box(x1 - 0.08f, x1, y, y + height, z0, z1, colour, hidden: true);
                        // For a Z-aligned container, openDir 0 puts the end wall at z0 and leaves
                        // z1 open; other values leave z0 open.
                        if (openDir == 0)
                            Box(x0, x1, y, y + height, z0, z0 + 0.08f, colour, hidden: true);
                        else
                            Box(x0, x1, y, y + height, z1 - 0.08f, z1, colour, hidden: true);
                    }
                    /// распахнутые створки
                    if (alongX)
                    {
                        // Door leaves 1.2 long sit 0.16 outside each side wall at the open end,
                        // folded back along the sides.
                        float dx0 = openDir == 1 ? x1 - 1.2f : x0;
                        float dx1 = openDir == 1 ? x1 : x0 + 1.2f;
                        Box(dx0, dx1, y, y + height, z0 - 0.16f, z0, colour, hidden: true);
                        Box(dx0, dx1, y, y + height, z1, z1 + 0.16f, colour, hidden: true);
                    }
                    else
                    {
                        float dz0 = openDir == 0 ? z1 - 1.2f : z0;
                        float dz1 = openDir == 0 ? z1 : z0 + 1.2f;
                        Box(x0 - 0.16f, x0, y, y + height, dz0, dz1, colour, hidden: true);
                        Box(x1, x1 + 0.16f, y, y + height, dz0, dz1, colour, hidden: true);
                    }
                }
                // openDir is passed to the feature as its A value, so -1 marks a closed container.
                Feature(MonFeatureKind.Container, x0, x1, y, y + height, z0, z1, alongX ? 1 : 0, seed, colour, openDir);
            }

            /// <summary>
            /// Returns the new node's index, Count-1 right after the Add.
            /// </summary>
            public int Node(string name, float x, float z, float y = 0f, bool cover = false)
            {
                _m.Nodes.Add(new NavNode { Name = name, X = _ox + x, Y = _oy + y, Z = _oz + z, Cover = cover });
                return _m.Nodes.Count - 1;
            }

            /// <summary>
            /// Adds an edge between each pair of neighbouring names, resolving each name through
            /// the layout's Node lookup; fewer than two names add nothing.
            /// </summary>
            public void Link(params string[] chain)
            {
                for (int i = 0; i + 1 < chain.Length; i++)
                    _m.Edges.Add((_m.Node(chain[i]), _m.Node(chain[i + 1])));
            }

            /// <summary>
            /// Resolves every route name to an index in order, keeping repeated names, and stores
            /// the route with the sentry flag.
            /// </summary>
            public void Post(bool sentry, params string[] route)
            {
                int[] ids = new int[route.Length];
                for (int i = 0; i < ids.Length; i++)
                    ids[i] = _m.Node(route[i]);
                _m.Posts.Add(new GuardPost { Route = ids, Sentry = sentry });
            }

            public void Smelter(float x, float z, float y, int facing, int profile = 0)
            {
                // Facing and profile are cast to byte, so callers pass values in 0..255.
                _m.Smelters.Add(new MonumentSmelter { X = _ox + x, Y = _oy + y, Z = _oz + z, Facing = (byte)facing, Profile = (byte)profile });
            }

            public void Pickup(StructureKind kind, float x, float z, float y, int facing = 0)
            {
                _m.Pickups.Add(new MonumentPickup { Kind = kind, X = _ox + x, Y = _oy + y, Z = _oz + z, Facing = (byte)facing });
            }

            public void Crate(float x, float z, float y, bool military, int facing = 0)
            {
                _m.Loot.Add(new MonumentCrate { X = _ox + x, Y = _oy + y, Z = _oz + z, Military = military, Facing = (byte)facing });
            }
        }
    }
}
