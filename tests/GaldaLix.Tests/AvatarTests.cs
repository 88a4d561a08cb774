using System;
using System.Diagnostics;
using System.Threading;
using GaldaLix.Client;
using GaldaLix.GameServer;
using GaldaLix.Shared;
using UnityEngine;
using Xunit;

namespace GaldaLix.Tests
{
    // The game as the host runs it (GameRoot, its world view) against the server stand-in on its own thread.
    public sealed class AvatarTests : GameHarness
    {

        [Fact]
        public void ARemotePlayersBodyFollowsItsInterpolatedSamples()
        {
            using var bot = new GameClient { IsBot = true };
            bot.Connect("127.0.0.1", _server.Server.Port, "", "Второй");
            void Walk() { bot.SetInput(0f, 1f, 90f, 0f, false, false); bot.Update(Time.deltaTime); }
            RemotePlayer seen = null;
            Assert.True(Game.RunUntil(() => bot.State == ClientState.InWorld && _root.Client.Players.TryGetValue(bot.MyId, out seen) && seen.Visible, 20, Walk));

            // Without a character library the stand-in shows the plain body; it stands where the samples put it.
            Transform body = null;
            Vector3 first = default;
            int frames = 0;
            Assert.True(Game.RunUntil(() =>
            {
                body ??= _root.View.transform.Find("Player");
                if (body == null || !body.gameObject.activeSelf) return false;
                var at = new Vector3(seen.X, seen.Y, seen.Z);
                Assert.True(Vector3.Distance(body.position, at) < 1e-3f, $"body {body.position} sample {at}");
                if (frames++ == 0) first = body.position;
                return frames > 60 && new Vector2(body.position.x - first.x, body.position.z - first.z).magnitude > 1f;
            }, 20, Walk), "the body never walked with its player");
        }

        [Fact]
        public void ABowInTheHotbarIsHeldAndItsDrawMovesTheStringWithTheFingers()
        {
            _root.Client.SendAdminGive(ItemId.Bow, 1);
            _root.Client.SendAdminGive(ItemId.Arrow, 10);
            int slot = -1;
            Assert.True(Game.RunUntil(() => (slot = Array.FindIndex(_root.Client.Inv.Slots, s => s.Item == ItemId.Bow)) is >= 0 and < 6
                && _root.Client.Inv.CountOf(ItemId.Arrow) > 0, 10));
            _root.HotbarSlot = slot;
            var vm = ViewModel.Main;
            Transform held = null;
            Assert.True(Game.RunUntil(() => (held = vm.Holder.Find("Held Bow")) != null && held.gameObject.activeSelf, 10), "the view model holds no bow");
            var root = BowParts.RootOf(held);
            Assert.NotNull(root);
            var nock = WeaponModels.FindPart(root, "StringNock");
            var rest = root.InverseTransformPoint(nock.position);

            // The pull, frame by frame as the view hands it over, up to full.
            for (int i = 1; i <= 30; i++)
            {
                vm.BowDraw = i / 30f;
                vm.Animate(1f / 60f, new ViewModel.Motion { SwingT = -1f });
                vm.PoseBowString(root);
                Assert.InRange(vm.BowStringOff, 0f, ShotRunner.StringLimit);
            }
            Assert.True(Vector3.Distance(root.InverseTransformPoint(nock.position), rest) > 0.2f, "the string stayed at rest");
            Assert.True(vm.RightFingers(out var fingers));
            Assert.True(Vector3.Distance(nock.position, fingers) < ShotRunner.StringLimit);
            // The own arms, built in code without a character library, reach both hands on the bow.
            foreach (string arm in new[] { "Arm R", "Arm L" })
                Assert.True(vm.transform.Find(arm) is { } t && t.gameObject.activeSelf && t.GetComponent<MeshFilter>().sharedMesh.vertexCount > 0, arm);
        }
    }
}
