using System;
using GaldaLix.Client;
using GaldaLix.Shared;
using UnityEngine;
using Xunit;

namespace GaldaLix.Tests
{
    // The own weapon in the view, as the game runs it from the start (GameRoot and its world view) against
    // the server stand-in: what Attack and the draw's release show before the server answers.
    public sealed class FightTests : GameHarness
    {
        public override void Dispose()
        {
            ShotRunner.FireHeld = false;
            base.Dispose();
        }

        // Gives the item and puts it in hand; false when it never reached the hotbar.
        bool Hold(ItemId item, ItemId extra, int count)
        {
            _root.Client.SendAdminGive(item, 1);
            if (extra != ItemId.None) _root.Client.SendAdminGive(extra, count);
            int slot = -1;
            if (!Game.RunUntil(() => (slot = Array.FindIndex(_root.Client.Inv.Slots, s => s.Item == item)) is >= 0 and < 6
                && (extra == ItemId.None || _root.Client.Inv.CountOf(extra) >= count), 10)) return false;
            _root.HotbarSlot = slot;
            // Looking up at the sky: nothing to use or strike in the way.
            _root.Controls.Pitch = -40f;
            return Game.RunUntil(() => _root.View.HeldShown == item, 5);
        }

        [Fact]
        public void AShotSpendsARoundAndKicksTheAimAndFiringOnAnEmptyMagazineReloads()
        {
            Assert.True(Hold(ItemId.PipeGun, ItemId.Shell, 4), "no pipe gun in hand");
            WeaponView gun = _root.View.Weapons;
            Assert.True(Game.RunUntil(() => gun.Active && gun.Item == ItemId.PipeGun, 5));
            int slot = _root.HotbarSlot;
            Assert.Equal(1, gun.Mag(slot));
            float pitch = _root.Controls.Pitch;

            _root.Attack();
            Assert.Equal(0, gun.Mag(slot));
            // It is heard as the own round.
            Assert.Equal(1, GameAudio.I.OwnRounds);
            // The recoil climbs the aim itself over the next frames (up is a smaller pitch).
            Game.RunUntil(() => false, 0.4);
            Assert.True(_root.Controls.Pitch < pitch - 1f, $"aim {pitch} -> {_root.Controls.Pitch}");
            Assert.False(gun.Reloading);

            // The trigger held on the empty magazine: once the shot's cycle is over it reloads, and the server fills it.
            Assert.True(Game.RunUntil(() => gun.Reloading, 3, _root.Attack), "no reload on an empty trigger");
            Assert.True(Game.RunUntil(() => _root.Client.Inv.Slots[slot].Ammo == 1, 5));
            Assert.Equal(3, _root.Client.Inv.CountOf(ItemId.Shell));
        }

        [Fact]
        public void ASwingPlaysInHandAndABowsReleaseShowsTheOwnArrowLeaving()
        {
            Assert.True(Hold(ItemId.Rock, ItemId.None, 0), "no rock in hand");
            var vm = ViewModel.Main;
            Assert.True(Game.RunUntil(() => !vm.IdleBusy, 5));
            _root.Attack();
            Game.RunUntil(() => false, 0.1);
            Assert.True(vm.IdleBusy, "the rock never swung");

            Assert.True(Hold(ItemId.Bow, ItemId.Arrow, 5), "no bow in hand");
            Transform arrows = _root.View.transform.Find("Arrows");
            int Own() { int n = 0; foreach (Transform t in arrows) if (t.name == "Arrow (ours)") n++; return n; }
            Assert.Equal(0, Own());
            // Once the rock's pace has run out, the pull held as a scripted run holds fire, then let go.
            Game.RunUntil(() => false, 0.4);
            ShotRunner.FireHeld = true;
            Game.RunUntil(() => false, 0.6);
            Assert.True(_root.Drawing);
            ShotRunner.FireHeld = false;
            Assert.True(Game.RunUntil(() => Own() == 1, 1), "no own arrow left the bow");
        }
    }

    public sealed class HeldItemTests
    {
        // The hammer and the water bottle are brought out like any tool, not left as empty hands.
        [Fact]
        public void TheHammerAndTheFlaskAreHeld()
        {
            Assert.Equal(ItemId.Hammer, HeldItems.Shown(ItemId.Hammer));
            Assert.Equal(ItemId.WaterBottle, HeldItems.Shown(ItemId.WaterBottle));
            Assert.Equal(ItemId.None, HeldItems.Shown(ItemId.Wood));
        }
    }
}
