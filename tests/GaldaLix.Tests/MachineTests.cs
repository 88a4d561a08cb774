/*
 * Exercises the furnace, the recycler, salvage and wreck trunks through a GameClient on
 * ServerHarness, pumping until each server reply shows up in the client's state. Helpers give
 * items, point the client's view at a point, find a spot with a clear sight line to a structure,
 * and open its container by facing it and interacting. Furnace builds a furnace next to the player
 * and loads it with the two pieces of ore, so each furnace test only adds fuel or not. Every test
 * first enters the world under its own name.
 */
using System;
using System.Linq;
using GaldaLix.Shared;
using UnityEngine;
using Xunit;

namespace GaldaLix.Tests
{
    // Smelting, recycling, salvage and a wreck's loot, through GameClient and the server stand-in.
    public class MachineTests : ServerHarness
    {
        void Give(ItemId item, int count)
        {
            // Counted against the amount held before the give, so items already in the inventory
            // cannot end the wait early.
            int had = _client.Inv.CountOf(item);
            _client.SendAdminGive(item, count);
            Assert.True(Pump(() => _client.Inv.CountOf(item) >= had + count));
        }

        /// <summary>
        /// Searches the whole inventory, not only the hotbar, and returns -1 when the item is
        /// absent.
        /// </summary>
        int SlotOf(ItemId item) => Array.FindIndex(_client.Inv.Slots, s => s.Item == item);

        // The view from where the player stands to a point, sent as its input.
        void Face(float x, float y, float z)
        {
            // Yaw is atan2(dx, dz), so 0 looks along +z and 90 along +x. Pitch is the negated
            // elevation from the eye, so a point below the eye gives a positive pitch. For
            // example, a point 1 below the eye and 1 away on the ground gives pitch 45.
            float dx = x - _client.RenderX, dy = y - (_client.RenderY + _client.EyeHeight), dz = z - _client.RenderZ;
            _client.SetInput(0f, 0f, Mathf.Atan2(dx, dz) * Mathf.Rad2Deg, -Mathf.Atan2(dy, Mathf.Sqrt(dx * dx + dz * dz)) * Mathf.Rad2Deg, false, false);
            // A fixed 0.3 s wait lets the new view reach the server before anything that depends
            // on it, such as an interact.
            Pump(() => false, 0.3);
        }

        /// <summary>
        /// The centre of the structure's solid box, used as the aim point so the look ray meets the
        /// structure itself.
        /// </summary>
        static Vector3 Middle(Structure s) =>
            new Vector3((s.Solid.X0 + s.Solid.X1) / 2f, (s.Solid.Y0 + s.Solid.Y1) / 2f, (s.Solid.Z0 + s.Solid.Z1) / 2f);

        // Uses the structure in view until its stock is open.
        void Open(Structure s)
        {
            var m = Middle(s);
            Face(m.x, m.y, m.z);
            _client.SendInteract();
            Assert.True(Pump(() => _client.OpenContainerId == s.Id && _client.OpenContainer != null), s.Kind + " did not open");
        }

        // Moves the player beside the structure, where nothing stands between the eye and its middle.
        void StandBeside(Structure s)
        {
            var m = Middle(s);
            // Tries eight points on a circle of radius 2, spaced 45 degrees apart, with the eye
            // placed 1.6 above the ground. It takes the first point from which a 4-unit ray toward
            // the middle hits this structure's own solid, and skips any side where nothing or
            // another solid is hit first.
            for (int side = 0; side < 8; side++)
            {
                float a = side * Mathf.PI / 4f, x = m.x + Mathf.Sin(a) * 2f, z = m.z + Mathf.Cos(a) * 2f;
                float eye = _client.World.GroundHeight(x, z, 500f) + 1.6f;
                var to = (m - new Vector3(x, eye, z)).normalized;
                if (!_client.World.Raycast(x, eye, z, to.x, to.y, to.z, 4f, out var hit)
                    || hit.Solid == null || hit.Solid.EntityId != s.Id) continue;
                _client.SendAdminTeleport(x, z);
                // Waits only for x and z to come within 0.2; the height follows the ground.
                Assert.True(Pump(() => Mathf.Abs(_client.RenderX - x) < 0.2f && Mathf.Abs(_client.RenderZ - z) < 0.2f));
                return;
            }
            Assert.Fail("no clear view of the " + s.Kind);
        }

        Structure Furnace()
        {
            // Stone and wood are given before the build. The two pieces of ore go into the furnace
            // afterwards, and the first test later moves the remaining wood in as fuel.
            Give(ItemId.Stone, 150);
            Give(ItemId.Wood, 60);
            Give(ItemId.MetalOre, 2);
            float x = _client.RenderX + 2f, z = _client.RenderZ;
            // The furnace is placed two units along x, at the terrain height sampled from the
            // client's field.
            _client.SendBuild(StructureKind.Furnace, x, _client.Field.Sample(x, z), z);
            Structure furnace = null;
            Assert.True(Pump(() => (furnace = _client.Structures.All.Values.FirstOrDefault(s => s.Kind == StructureKind.Furnace)) != null), "the furnace was not built");
            Open(furnace);
            // Moves the ore slot into the furnace, with 0 as the source as in every move from the
            // player's own slots here and -1 as the target slot. The wait confirms that both
            // pieces arrived.
            _client.SendMoveItem(0, SlotOf(ItemId.MetalOre), furnace.Id, -1);
            Assert.True(Pump(() => _client.OpenContainer.CountOf(ItemId.MetalOre) == 2));
            return furnace;
        }

        [Fact]
        public void OreAndWoodInALitFurnaceComeOutAsMetal()
        {
            Enter(_client, "Плавильщик");
            var furnace = Furnace();
            _client.SendMoveItem(0, SlotOf(ItemId.Wood), furnace.Id, -1);
            Assert.True(Pump(() => _client.OpenContainer.CountOf(ItemId.Wood) > 0));
            // Lit with ore and wood inside, the furnace gets up to 6 s to produce at least one
            // metal fragment. Fewer than 2 ore left afterwards shows that ore was consumed.
            _client.SendToggleOven();
            Assert.True(Pump(() => _client.OpenContainer.CountOf(ItemId.MetalFragments) > 0, 6), "no metal came out");
            Assert.True(_client.OpenContainer.CountOf(ItemId.MetalOre) < 2);
        }

        [Fact]
        public void AFurnaceWithoutFuelIsNotLit()
        {
            Enter(_client, "Без дров");
            var furnace = Furnace();
            string toast = null;
            // The handler is attached before the toggle so the refusal's toast is caught.
            // furnace.Open must then still be false.
            _client.Toast += t => toast = t;
            _client.SendToggleOven();
            Assert.True(Pump(() => toast != null));
            Assert.StartsWith("Нет топлива", toast);
            Assert.False(furnace.Open);
        }

        [Fact]
        public void ARecyclerOpensEmptyAndGrindsAnItemIntoItsParts()
        {
            Enter(_client, "Переработчик");
            Give(ItemId.Hatchet, 1);
            // The expected parts come from the shared Recycling table before grinding, so the
            // check follows that table rather than fixed numbers.
            var parts = Recycling.Output(ItemId.Hatchet);
            // The recycler already stands in the world at entry; First fails the test if there is
            // none.
            var recycler = _client.Structures.All.Values.First(s => s.Kind == StructureKind.Recycler);
            StandBeside(recycler);
            Open(recycler);
            Assert.True(_client.OpenContainer.IsEmpty());
            _client.SendMoveItem(0, SlotOf(ItemId.Hatchet), recycler.Id, -1);
            Assert.True(Pump(() => _client.OpenContainer.CountOf(ItemId.Hatchet) == 1));
            _client.SendToggleOven();
            // Allows one recycling cycle plus 3 s for the hatchet to disappear. Each part's count
            // in the recycler must then match the table exactly.
            Assert.True(Pump(() => _client.OpenContainer.CountOf(ItemId.Hatchet) == 0, Recycling.CycleSeconds + 3), "the hatchet was not ground down");
            foreach (var part in parts) Assert.Equal(part.Count, _client.OpenContainer.CountOf(part.Item));
        }

        [Fact]
        public void ASalvageTurnsAnItemIntoScrap()
        {
            Enter(_client, "Разборщик");
            Give(ItemId.Gear, 1);
            int scrap = _client.Inv.CountOf(ItemId.Scrap);
            _client.SendSalvage(SlotOf(ItemId.Gear));
            // The expected scrap is the earlier count plus Salvage.HandScrap for a gear, and no
            // gear may be left.
            Assert.True(Pump(() => _client.Inv.CountOf(ItemId.Scrap) == scrap + Salvage.HandScrap(ItemId.Gear)));
            Assert.Equal(0, _client.Inv.CountOf(ItemId.Gear));
        }

        [Fact]
        public void AWrecksTrunkOpensOnTheBoxBehindIt()
        {
            Enter(_client, "Мародёр");
            var box = _client.Structures.All.Values.FirstOrDefault(s => s.Kind == StructureKind.WreckTrunkBox);
            Assert.NotNull(box);
            // The trunk belonging to the box shares its Variant and lies within 3 units on the
            // ground, checked as a squared distance under 9. Single fails the test if no trunk or
            // more than one matches.
            var trunk = _client.Structures.All.Values.Single(s => s.Kind == StructureKind.WreckTrunk && s.Variant == box.Variant
                && (s.X - box.X) * (s.X - box.X) + (s.Z - box.Z) * (s.Z - box.Z) < 9f);
            StandBeside(trunk);
            var m = Middle(trunk);
            Face(m.x, m.y, m.z);
            _client.SendInteract();
            // Interacting with the trunk must open both the trunk and the box behind it. Open(box)
            // then checks that the box's stock can be reached.
            Assert.True(Pump(() => trunk.Open && box.Open), "the trunk did not open on its box");
            Open(box);
        }
    }
}
