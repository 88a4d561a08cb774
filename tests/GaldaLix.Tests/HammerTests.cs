/*
 * Tests the hammer through GameRoot against a server running on its own ServerThread. The helpers
 * give items with admin commands and wait for the inventory to grow, build a foundation beside a
 * client, and then teleport the player onto it, looking down with a chosen hotbar item. One test
 * damages the deck with the rock and then swings the hammer until the deck's Hp is back at its
 * maximum. The other test has a bot client build the deck and a cupboard. It then checks two
 * things: the player's hammer finds no target and shows a foreign-zone hint, and an upgrade sent
 * anyway is refused without changing the grade or taking wood.
 */
using System;
using System.Linq;
using GaldaLix.Client;
using GaldaLix.Shared;
using UnityEngine;
using Xunit;

namespace GaldaLix.Tests
{
    // The hammer in GameRoot's hands: its swing repairs, and the building rule says what it may touch.
    public sealed class HammerTests : GameHarness
    {
        /// <summary>
        /// The wait compares against the count before the give, not an absolute number, so items
        /// already held cannot end it early. The each action is passed through to RunUntil so that
        /// a second client keeps being updated while the wait runs.
        /// </summary>
        void Give(GameClient c, ItemId item, int count, Action each = null)
        {
            int had = c.Inv.CountOf(item);
            c.SendAdminGive(item, count);
            Assert.True(Game.RunUntil(() => c.Inv.CountOf(item) >= had + count, 10, each));
        }

        /// <summary>
        /// Gives Admin.MaxGive wood and asks for a foundation 3 units along x from the client's
        /// rendered position. It then returns the first Foundation in that client's own structure
        /// table. The builder's client is passed in, so the bot's deck is found in the bot's table.
        /// </summary>
        Structure Deck(GameClient c, Action each = null)
        {
            Give(c, ItemId.Wood, Admin.MaxGive, each);
            c.SendBuild(StructureKind.Foundation, c.RenderX + 3f, c.RenderY, c.RenderZ);
            Structure deck = null;
            Assert.True(Game.RunUntil(() => (deck = c.Structures.All.Values.FirstOrDefault(s => s.Kind == StructureKind.Foundation)) != null, 10, each),
                "the foundation was not built");
            return deck;
        }

        // On the deck, looking down at it, with the item in hand.
        void StandOnAndHold(Structure deck, ItemId item)
        {
            var c = _root.Client;
            // Teleports one unit short of the deck's centre on x. The wait ends once the rendered
            // x is within 0.3 of that spot and the height is no more than 0.3 below the deck's Y,
            // which means the player is standing on the deck rather than beside it.
            c.SendAdminTeleport(deck.X - 1f, deck.Z);
            Assert.True(Game.RunUntil(() => Mathf.Abs(c.RenderX - (deck.X - 1f)) < 0.3f && c.RenderY > deck.Y - 0.3f, 10));
            // Yaw 90 faces along +x toward the deck's centre, and pitch 70 looks down, since
            // positive pitch points below the horizon. Together they put the deck under the swing.
            _root.Controls.Yaw = 90f;
            _root.Controls.Pitch = 70f;
            // Searches only the first six slots, the hotbar. If the item is found only further
            // into the inventory, the result is -1 and the assert fails.
            _root.HotbarSlot = Array.FindIndex(c.Inv.Slots, 0, 6, s => s.Item == item);
            Assert.True(_root.HotbarSlot >= 0, item + " is not on the hotbar");
        }

        [Fact]
        public void AHammersSwingRepairsADamagedPiece()
        {
            var c = _root.Client;
            var deck = Deck(c);
            Give(c, ItemId.Hammer, 1);
            // The rock is the one already in the player's inventory; only the hammer is given
            // here. It is swung every frame until the deck's Hp falls below MaxHp, so the hammer
            // has damage to repair.
            StandOnAndHold(deck, ItemId.Rock);
            float max = StructureDefs.MaxHp(deck);
            Assert.True(Game.RunUntil(() => deck.Hp < max, 10, _root.Attack), "the rock did not damage the deck");
            StandOnAndHold(deck, ItemId.Hammer);
            Assert.True(Game.RunUntil(() => deck.Hp >= max, 10, _root.Attack), $"the hammer left the deck at {deck.Hp} / {max}");
        }

        [Fact]
        public void InsideAForeignCupboardsZoneTheHammerChangesNothing()
        {
            // A separate bot client owns the deck and the cupboard, which places the player inside
            // a zone where it holds no privilege.
            using var owner = new GameClient { IsBot = true };
            // This action is passed as each to every wait, including the player's own gives, so
            // the bot keeps processing messages while GameRoot runs frames.
            Action pump = () => owner.Update(Time.deltaTime);
            owner.Connect("127.0.0.1", _server.Server.Port, "", "Хозяин");
            Assert.True(Game.RunUntil(() => owner.State == ClientState.InWorld, 20, pump), owner.Error);
            var deck = Deck(owner, pump);
            Give(owner, ItemId.Stone, 100, pump);
            // The cupboard goes two units on the other side of the bot from the deck, at the
            // terrain height sampled from the bot's field at that spot.
            owner.SendBuild(StructureKind.Cupboard, owner.RenderX - 2f, owner.Field.Sample(owner.RenderX - 2f, owner.RenderZ), owner.RenderZ);
            Assert.True(Game.RunUntil(() => owner.Structures.All.Values.Any(s => s.Kind == StructureKind.Cupboard), 10, pump), "the cupboard was not built");

            var c = _root.Client;
            Give(c, ItemId.Hammer, 1, pump);
            Give(c, ItemId.Wood, 500, pump);
            StandOnAndHold(deck, ItemId.Hammer);
            // The client's side of the rule: no target, and the hint says why.
            Assert.True(Game.RunUntil(() => c.PrivilegeZone == Privilege.ZoneForeign && _root.AimHint != "", 10, pump), "no foreign zone hint");
            Assert.Null(_root.HammerTarget);
            // The server's side, for an order sent all the same: refused as building there is.
            int blocked = c.BuildBlockedCount, wood = c.Inv.CountOf(ItemId.Wood);
            c.SendHammer(HammerOp.Upgrade, BuildGrade.Wood);
            Assert.True(Game.RunUntil(() => c.BuildBlockedCount > blocked, 10, pump), "the upgrade was not refused");
            // A short extra wait lets any late change reach the bot before the checks. After it,
            // the deck must still be at Straw grade and the player's wood unchanged.
            Game.RunUntil(() => false, 0.3, pump);
            Assert.Equal(BuildGrade.Straw, owner.Structures.All[deck.Id].Grade);
            Assert.Equal(wood, c.Inv.CountOf(ItemId.Wood));
        }
    }
}
