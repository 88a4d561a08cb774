/*
 * Drives the harness's client, and a bot guest where one is needed, against the server through
 * pumped waits. Admin gives fill the inventory, pieces are built at points worked out from the
 * client's rendered position and from earlier pieces, and keypad presses are held longer than the
 * server's minimum before they finish. Each helper blocks on GameClient state or the DoorLock
 * event, pumping any second client as well so both views stay current.
 */
using System;
using System.Linq;
using GaldaLix.Shared;
using UnityEngine;
using Xunit;

namespace GaldaLix.Tests
{
    // Building through GameClient and the server stand-in: pieces, an upgrade, and a code lock's answers
    // as the HUD reads them.
    public class BuildingTests : ServerHarness
    {
        /// <summary>
        /// FirstOrDefault gives null until the server's piece reaches the client's structure table,
        /// which is what the wait in BuildNear polls on.
        /// </summary>
        Structure Own(GameClient c, StructureKind k) =>
            c.Structures.All.Values.FirstOrDefault(s => s.Kind == k && s.Owner == c.MyId);

        // The clients to pump beside the harness's own.
        GameClient[] Others(GameClient c) => c == _client ? new GameClient[0] : new[] { c };

        /// <summary>
        /// Waits for the count to rise by the full amount, so items already held cannot satisfy the
        /// wait early.
        /// </summary>
        void Give(GameClient c, ItemId item, int count)
        {
            int had = c.Inv.CountOf(item);
            c.SendAdminGive(item, count);
            Assert.True(Pump(() => c.Inv.CountOf(item) >= had + count, 10, Others(c)));
        }

        /// <summary>
        /// Each test builds each kind once per client, so finding an own piece of kind k is enough
        /// to know it is the one just placed.
        /// </summary>
        Structure BuildNear(GameClient c, StructureKind k, float x, float y, float z)
        {
            c.SendBuild(k, x, y, z);
            Structure s = null;
            Assert.True(Pump(() => (s = Own(c, k)) != null, 10, Others(c)), k + " was not built");
            return s;
        }

        // A foundation ahead, a doorway on its far side and a door in it.
        (Structure deck, Structure door) DeckWithDoor(GameClient c)
        {
            Give(c, ItemId.Wood, Admin.MaxGive);
            Give(c, ItemId.MetalOre, 10);
            // 3 m along +X from the rendered position, at the player's own height.
            var deck = BuildNear(c, StructureKind.Foundation, c.RenderX + 3f, c.RenderY, c.RenderZ);
            // Measured from the deck as the server placed it, not from the point that was asked
            // for.
            var frame = BuildNear(c, StructureKind.Doorway, deck.X + 1.4f, deck.Y, deck.Z);
            return (deck, BuildNear(c, StructureKind.Door, frame.X, frame.Y, frame.Z));
        }

        // The answers of one held press on a keypad, each as the DoorLock event gives them.
        (byte flags, float lockout) Hold(GameClient c, int door, int code)
        {
            (byte, float)? got = null;
            // Only answers for this door are kept, and a later answer overwrites an earlier one.
            Action<int, byte, float> seen = (id, flags, lockout) => { if (id == door) got = (flags, lockout); };
            c.DoorLock += seen;
            c.SendDoorHold(door, DoorHoldPhase.Start, code);
            // Pump on a condition that is never true runs out the whole time, so the hold lasts
            // ServerMinHold plus a 0.15 s margin.
            Pump(() => false, DoorLocks.ServerMinHold + 0.15, Others(c));
            c.SendDoorHold(door, DoorHoldPhase.Finish, code);
            Assert.True(Pump(() => got != null, 5, Others(c)), "no answer to the code " + code);
            // Removed so a handler from this press cannot write into a later Hold's answer.
            c.DoorLock -= seen;
            return got.Value;
        }

        [Fact]
        public void PiecesArePlacedOneUpgradedAndTheCodeLockOpensOnlyForTheRightCode()
        {
            Enter(_client, "Строитель");
            int prompted = 0;
            // Placing a door should answer with FlagPromptSet; the door's id is remembered to
            // match it below.
            _client.DoorLock += (id, flags, _) => { if ((flags & DoorLocks.FlagPromptSet) != 0) prompted = id; };
            var (deck, door) = DeckWithDoor(_client);
            Assert.True(Pump(() => prompted == door.Id), "placing the door did not ask for its code");
            // Exactly the first cost entry's count for a stone foundation.
            Give(_client, ItemId.Stone, StructureDefs.UpgradeCost(deck.Kind, BuildGrade.Stone)[0].Count);
            // Standing on the deck, the hammer aims down at it.
            _client.SendAdminTeleport(deck.X - 1f, deck.Z);
            // The teleport has landed once X is within 0.3 of the target and the rendered height
            // is not below the deck top.
            Assert.True(Pump(() => Mathf.Abs(_client.RenderX - (deck.X - 1f)) < 0.3f && _client.RenderY > deck.Y - 0.3f));
            _client.SetInput(0f, 0f, 90f, 70f, false, false);
            // Gives the new aim time to reach the server before the hammer uses it.
            Pump(() => false, 0.3);
            _client.SendHammer(HammerOp.Upgrade, BuildGrade.Stone);
            // The client updates the deck object in place, so its Grade changes here.
            Assert.True(Pump(() => deck.Grade == BuildGrade.Stone), "the deck was not upgraded");

            // The owner's code, and no keypad opened again by setting it.
            byte? setAnswer = null;
            // Takes any door's answer; the check below wants the set answer to carry no prompt
            // bit.
            _client.DoorLock += (id, flags, _) => setAnswer = flags;
            _client.SendDoorCode(door.Id, 1234);
            Assert.True(Pump(() => (door.Lock & DoorLocks.HasCode) != 0 && setAnswer != null));
            Assert.Equal(0, setAnswer.Value & DoorLocks.FlagPromptSet);

            using var guest = new GameClient { IsBot = true };
            Enter(guest, "Гость");
            var (wrong, _) = Hold(guest, door.Id, 1111);
            // Masked, so other bits in the answer do not matter; both the enter prompt and the
            // wrong mark must be set.
            Assert.Equal(DoorLocks.FlagPromptEnter | DoorLocks.FlagWrong, wrong & (DoorLocks.FlagPromptEnter | DoorLocks.FlagWrong));
            Assert.False(guest.Structures.All[door.Id].Open);
            var (right, _) = Hold(guest, door.Id, 1234);
            Assert.NotEqual(0, right & DoorLocks.FlagOpened);
            Assert.True(Pump(() => guest.Structures.All[door.Id].Open, 5, guest), "the right code did not open the door");
        }

        [Fact]
        public void ThreeWrongCodesLockThePadForTheSharedWhileAndTheOwnerTakesTheCodeOff()
        {
            Enter(_client, "Хозяин");
            var (_, door) = DeckWithDoor(_client);
            _client.SendDoorCode(door.Id, 1234);
            Assert.True(Pump(() => (door.Lock & DoorLocks.HasCode) != 0));
            using var guest = new GameClient { IsBot = true };
            Enter(guest, "Взломщик");
            // The first two wrong codes bring no lockout; the third sets FlagLockedOut with the
            // full LockoutSeconds.
            Assert.Equal(0f, Hold(guest, door.Id, 1).lockout);
            Assert.Equal(0f, Hold(guest, door.Id, 2).lockout);
            var (flags, lockout) = Hold(guest, door.Id, 3);
            Assert.NotEqual(0, flags & DoorLocks.FlagLockedOut);
            Assert.Equal(DoorLocks.LockoutSeconds, lockout);

            // "Убрать код" sends -1: the door has no code, and the answer closes the pad.
            byte? answer = null;
            _client.DoorLock += (id, f, _) => answer = f;
            _client.SendDoorCode(door.Id, -1);
            Assert.True(Pump(() => answer != null && (door.Lock & DoorLocks.HasCode) == 0), "the code was not taken off");
            // Taking the code off is answered with FlagOpened.
            Assert.NotEqual(0, answer.Value & DoorLocks.FlagOpened);
        }
    }
}
