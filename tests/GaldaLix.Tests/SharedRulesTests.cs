/*
 * Checks rules shared by client and server with no network involved: inventory stacking and its
 * round trip through LiteNetLib's NetDataWriter and NetDataReader, airdrop loot rolls, building
 * placement on the grid, and the buggy's simulation on a height field. Each test builds the shared
 * objects directly, and loops wherever the result depends on chance or time.
 */
using System;
using GaldaLix.Shared;
using LiteNetLib.Utils;
using Xunit;

namespace GaldaLix.Tests
{
    public class SharedRulesTests
    {
        [Fact]
        public void InventoryFillsStacksThenSlotsAndReportsOverflow()
        {
            // Wood's stack size decides how additions are split across slots.
            int max = Items.Get(ItemId.Wood).Stack;
            var inv = new Inventory(2);
            // Add returns the amount that did not fit: max + 10 fills slot 0 to max and puts 10 in
            // slot 1, leaving 0 over.
            Assert.Equal(0, inv.Add(ItemId.Wood, max + 10));
            Assert.Equal(max, inv.Slots[0].Count);
            Assert.Equal(10, inv.Slots[1].Count);
            // Only max - 10 room is left in two slots, so adding max leaves 10 over.
            Assert.Equal(10, inv.Add(ItemId.Wood, max));
            Assert.Equal(2 * max, inv.CountOf(ItemId.Wood));
            // Both slots hold Wood, so a single Stone has no room and 1 comes back.
            Assert.Equal(1, inv.Add(ItemId.Stone, 1));
            var w = new NetDataWriter();
            inv.Write(w);
            // The counts must survive a write and read round trip.
            var back = Inventory.Read(new NetDataReader(w.CopyData()));
            Assert.Equal(2 * max, back.CountOf(ItemId.Wood));
            // Has holds at exactly the amount held and fails one past it.
            Assert.True(back.Has(new[] { new ItemCost(ItemId.Wood, 2 * max) }));
            Assert.False(back.Has(new[] { new ItemCost(ItemId.Wood, 2 * max + 1) }));
        }

        [Fact]
        public void LootRollsStayInsideTheirTable()
        {
            var table = Airdrops.Table;
            // A fixed seed makes the 200 rolls the same on every run.
            var rng = new Random(5);
            for (int n = 0; n < 200; n++)
            {
                var loot = table.Roll(rng);
                // The rolled stacks must number the Always entries plus between RollsMin and
                // RollsMax more.
                Assert.InRange(loot.Count, table.Always.Length + table.RollsMin, table.Always.Length + table.RollsMax);
                foreach (var s in loot)
                {
                    var e = Array.Find(table.Pool, p => p.Item == s.Item);
                    // Array.Find returns a default entry when nothing matches, and that entry's
                    // Item is taken to be None, so a miss in the pool falls back to the Always
                    // list.
                    if (e.Item == ItemId.None) e = Array.Find(table.Always, p => p.Item == s.Item);
                    Assert.Equal(s.Item, e.Item);
                    // Math.Max keeps the range valid when an entry's Max is below its Min; such an
                    // entry must give exactly Min.
                    Assert.InRange(s.Count, e.Min, Math.Max(e.Min, e.Max));
                }
            }
        }

        [Fact]
        public void PiecesSnapToTheGridAndATakenPlaceIsRefused()
        {
            var field = new HeightField(1234);
            // Flattens the area around the origin to height 10, which the aims at y 10 and the
            // buggy's start rely on.
            field.Flatten(-20f, -20f, 20f, 20f, 10f, 4f);
            var table = new StructureTable(new CollisionWorld(field));
            // Aim fills the cell indices from the aimed point before Fit sees it.
            Structure Aim(StructureKind k, float x, float y, float z) => new Structure { Kind = k, X = x, Y = y, Z = z, Cx = Build.CellOf(x), Cz = Build.CellOf(z) };

            var deck = Aim(StructureKind.Foundation, 1f, 10f, 1f);
            // Fit snaps the piece in place, changing the deck's X and Z.
            Assert.Equal(BuildResult.Ok, Build.Fit(table, field, deck, 0, out var under));
            Assert.Null(under);
            // The snapped spot is the centre of the deck's cell: if Cell were 3 and Cx 0, X would
            // become 1.5.
            Assert.Equal(((deck.Cx + 0.5f) * Build.Cell, (deck.Cz + 0.5f) * Build.Cell), (deck.X, deck.Z));
            // The test sets an id by hand before adding the deck, so later fits find it in the
            // table.
            deck.Id = 1;
            table.Add(deck);
            // Aiming at the deck's own centre is refused as Occupied.
            Assert.Equal(BuildResult.Occupied, Build.Fit(table, field, Aim(StructureKind.Foundation, deck.X, 10f, deck.Z), 0, out _));

            // A wall aimed near the deck's +X side stands on that side, held by the deck; a second one there is refused.
            var wall = Aim(StructureKind.Wall, deck.X + Build.Half * 0.8f, deck.Y + 1f, deck.Z);
            // Fit reports the deck through under as the piece holding the wall.
            Assert.Equal(BuildResult.Ok, Build.Fit(table, field, wall, 0, out under));
            Assert.Same(deck, under);
            // The wall ends up exactly Half from the deck's centre, to 3 decimal places, wherever
            // between the centre and the edge it was aimed.
            Assert.Equal(deck.X + Build.Half, wall.X, 3);
            wall.Id = 2;
            table.Add(wall);
            Assert.Equal(BuildResult.Occupied, Build.Fit(table, field, Aim(StructureKind.Wall, deck.X + Build.Half * 0.8f, deck.Y + 1f, deck.Z), 0, out _));
            // Nine units out along X there is no foundation to hold a wall.
            Assert.Equal(BuildResult.NoFoundation, Build.Fit(table, field, Aim(StructureKind.Wall, deck.X + 9f, deck.Y, deck.Z), 0, out _));
        }

        [Fact]
        public void BuggyDrivesOnFlatGroundAndRollsDownASlope()
        {
            var field = new HeightField(1234);
            field.Flatten(-20f, -20f, 20f, 20f, 10f, 4f);
            var world = new CollisionWorld(field);
            // The buggy starts one unit above the flattened height of 10.
            var s = VehicleState.At(0f, 11f, 0f, 0f);
            var gas = new VehicleInput { Throttle = 1f };
            // 60 fixed ticks of GameConfig.TickDt at full throttle.
            for (int i = 0; i < 60; i++) VehicleSim.Step(ref s, VehicleKind.Buggy, gas, true, GameConfig.TickDt, world, 1);
            Assert.True(s.Pos.Z > 3f, "a buggy at full throttle moves forward");
            // It must stay on the ground, between the flat height and 1.5 above it.
            Assert.InRange(s.Pos.Y - 10f, 0f, 1.5f);
            Assert.False(VehicleSim.Capsized(s));

            // The steepest of a few points: a coasting car left there runs downhill.
            float bx = 0, bz = 0, best = 0;
            // Samples a 25-unit grid over -300 to 300 on both axes, 625 points in all.
            for (float x = -300; x <= 300; x += 25)
                for (float z = -300; z <= 300; z += 25)
                {
                    field.Gradient(x, z, out float gx, out float gz);
                    float g = gx * gx + gz * gz;
                    // Keeps the steepest point whose squared gradient is under 0.25, a slope under
                    // 0.5, and whose height is above 2.
                    if (g > best && g < 0.25f && field.Sample(x, z) > 2f) { best = g; bx = x; bz = z; }
                }
            var c = VehicleState.At(bx, field.Sample(bx, bz) + 1f, bz, 0f);
            float y0 = c.Pos.Y;
            var coast = new VehicleInput { Coast = true };
            for (int i = 0; i < 60; i++) VehicleSim.Step(ref c, VehicleKind.Buggy, coast, false, GameConfig.TickDt, world, 1);
            // The coasting buggy must drop at least half a unit in 60 ticks.
            Assert.True(c.Pos.Y < y0 - 0.5f, "a coasting buggy rolls down the slope");
        }
    }
}
