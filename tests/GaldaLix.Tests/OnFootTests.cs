/*
 * Covers gathering with a GameClient on ServerHarness, and the loot strip with GameRoot on
 * GameHarness. FaceATree finds a tree with level ground one step south and no other node within 4
 * units, teleports there and tilts the view toward a point 1 above the tree's base. The gathering
 * tests then send actions with given tools and watch the inventory, the Gained event and the
 * toasts. The loot strip test drops the rock, follows the sack to the ground, walks back through
 * ShotRunner.Move, switches to third person and back, and takes the sack's contents with the use
 * key.
 */
using System;
using System.Linq;
using GaldaLix.Client;
using GaldaLix.Shared;
using UnityEngine;
using Xunit;

namespace GaldaLix.Tests
{
    // Gathering through GameClient and the server stand-in: tools on a tree, by the shared rules.
    public class GatheringTests : ServerHarness
    {
        string _toast;

        /// <summary>
        /// Waits only for a count above zero, then returns the item's slot index for SendAction.
        /// </summary>
        int Give(ItemId item)
        {
            _client.SendAdminGive(item, 1);
            Assert.True(Pump(() => _client.Inv.CountOf(item) > 0));
            return Array.FindIndex(_client.Inv.Slots, s => s.Item == item);
        }

        // A step south of a tree that stands alone on level ground, facing its trunk.
        void FaceATree()
        {
            const float Step = 1.2f;
            var nodes = _server.World.Nodes.Values.Select(n => n.Spawn).ToList();
            // Requires the ground one step south to be within 0.3 of the tree's base height. It
            // also requires that no other node lies within 4 units, checked as a squared distance
            // under 16, so only this trunk is in reach.
            var tree = nodes.First(t => t.Kind == NodeKind.Tree
                && Math.Abs(_server.World.GroundAt(t.X, t.Z - Step) - t.Y) < 0.3f
                && !nodes.Any(o => o.Id != t.Id && (o.X - t.X) * (o.X - t.X) + (o.Z - t.Z) * (o.Z - t.Z) < 16f));
            _client.SendAdminTeleport(tree.X, tree.Z - Step);
            Assert.True(Pump(() => Math.Abs(_client.RenderX - tree.X) < 0.05f && Math.Abs(_client.RenderZ - (tree.Z - Step)) < 0.05f));
            // drop is the eye's height above a point 1 over the tree's base, and atan2(drop, Step)
            // turns it into a downward pitch in degrees. For example, drop 1.6 gives about 53. Yaw
            // 0 faces +z, toward the tree.
            float drop = _client.RenderY + _client.EyeHeight - (tree.Y + 1f);
            _client.SetInput(0f, 0f, 0f, MathF.Atan2(drop, Step) * 180f / MathF.PI, false, false);
            // Records the most recent toast. The tests compare it against expected text or reset
            // it to null.
            _client.Toast += t => _toast = t;
        }

        [Fact]
        public void AToolGainsFromItsNodeAndTheWrongToolGainsNothing()
        {
            Enter(_client, "Лесоруб");
            int hatchet = Give(ItemId.Hatchet), pickaxe = Give(ItemId.Pickaxe);
            FaceATree();
            _client.SendAction(hatchet);
            Assert.True(Pump(() => _client.Inv.CountOf(ItemId.Wood) > 0));
            int wood = _client.Inv.CountOf(ItemId.Wood);
            // Waits out the hatchet's cooldown, so the pickaxe's action is judged on the tool
            // alone.
            Pump(() => false, Items.Get(ItemId.Hatchet).Cooldown);
            _client.SendAction(pickaxe);
            Assert.True(Pump(() => _toast != null));
            Assert.Equal(Gathering.WrongToolHint(NodeKind.Tree), _toast);
            Assert.Equal(wood, _client.Inv.CountOf(ItemId.Wood));
        }

        [Fact]
        public void AChainsawCutsFuelTicksTimesOnAnItemOfFuelAndDoesNotStartWithout()
        {
            Enter(_client, "Пильщик");
            int saw = Give(ItemId.Chainsaw);
            FaceATree();
            int cuts = 0;
            // Counts Gained events for wood, one per successful cut, however much wood each cut
            // gives.
            _client.Gained += (item, n, bonus) => { if (item == ItemId.Wood) cuts++; };
            float pace = Items.Get(ItemId.Chainsaw).Cooldown;
            // Without fuel, the first action must bring a toast. Then one fuel item is given and
            // the toast cleared, so a later refusal can be told apart.
            _client.SendAction(saw);
            Assert.True(Pump(() => _toast != null));
            Give(ItemId.LowGradeFuel);
            _toast = null;
            // Each cut waits one cooldown first and must raise the count by exactly one. After
            // Melee.FuelTicks cuts, the single fuel item must be gone, so the next action is
            // refused again and the cut count stays at FuelTicks.
            for (int i = 0; i < Melee.FuelTicks; i++)
            {
                Pump(() => false, pace);
                _client.SendAction(saw);
                Assert.True(Pump(() => cuts == i + 1));
            }
            Assert.True(Pump(() => _client.Inv.CountOf(ItemId.LowGradeFuel) == 0));
            Pump(() => false, pace);
            _client.SendAction(saw);
            Assert.True(Pump(() => _toast != null));
            Assert.Equal(Melee.FuelTicks, cuts);
        }
    }

    // The loot strip from the start: a dropped stack's sack opens it, the player still walks, the use key takes all.
    public sealed class LootStripTests : GameHarness
    {
        [Fact]
        public void WithTheStripOpenThePlayerWalksSwitchesToThirdPersonAndTheUseKeyTakesTheSackBack()
        {
            var root = _root;
            // Waits for the rock to be in the inventory before dropping it.
            Assert.True(Game.RunUntil(() => root.Client.Inv.CountOf(ItemId.Rock) == 1, 30));
            var c = root.Client;
            // Drops the rock's slot, using 0 as the source. The server answers with an ItemSack,
            // and the strip opens on it with ItemSacks.Slots slots.
            c.SendDropItem(0, Array.FindIndex(c.Inv.Slots, s => s.Item == ItemId.Rock));
            Assert.True(Game.RunUntil(() => c.StripOpen, 10), "the strip did not open on the dropped sack");
            var sack = c.Structures.All[c.StripBagId];
            Assert.Equal(StructureKind.ItemSack, sack.Kind);
            Assert.Equal(ItemSacks.Slots, c.OpenContainer.Slots.Length);
            // It falls from the hand to the ground, and the world view moves its object along.
            var body = root.View.StructureObject(sack.Id).transform;
            // The sack is at rest once its Y is within 0.05 of the terrain and its view object
            // lies within 0.01 of the sack's position, checked as a squared distance under 1e-4.
            Assert.True(Game.RunUntil(() => Mathf.Abs(sack.Y - c.Field.Sample(sack.X, sack.Z)) < 0.05f
                && (body.position - new Vector3(sack.X, sack.Y, sack.Z)).sqrMagnitude < 1e-4f, 5), "the sack did not come to rest on the ground");
            // A step back from the sack, as the stick or the keys walk.
            float x = c.RenderX, z = c.RenderZ;
            // Pushes the stick backward until the player has moved more than 0.3 units, checked as
            // a squared distance over 0.09. Move is reset in finally so the movement does not
            // carry into later code.
            ShotRunner.Move = new Vector2(0f, -1f);
            try { Assert.True(Game.RunUntil(() => (c.RenderX - x) * (c.RenderX - x) + (c.RenderZ - z) * (c.RenderZ - z) > 0.09f, 5)); }
            finally { ShotRunner.Move = null; }
            Assert.True(c.StripOpen);
            // The View key's press on foot: third person and back.
            root.SwitchView();
            Assert.True(ThirdPersonView.On);
            root.SwitchView();
            Assert.False(ThirdPersonView.On);
            // With the strip open, the use key takes the sack's contents. The test passes once the
            // rock is back and no ItemSack is left.
            root.UseNow();
            Assert.True(Game.RunUntil(() => c.Inv.CountOf(ItemId.Rock) == 1 && !c.Structures.All.Values.Any(s => s.Kind == StructureKind.ItemSack), 10));
        }
    }
}
