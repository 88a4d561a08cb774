/*
 * Starts GameRoot with its own ServerThread in each test and checks three end-to-end paths. First,
 * a craft the player cannot pay for shows a toast that also appears as a label in the recorded
 * frame. Second, a bot firing a pistol nearby is counted as a remote round and marked once as a
 * shot sound. Third, a start with the -usbrelay argument reaches the world through a UsbLink
 * connected to the server's port.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using GaldaLix.Client;
using GaldaLix.GameServer;
using GaldaLix.Shared;
using UnityEngine;
using Xunit;

namespace GaldaLix.Tests
{
    // The game from its start on the server stand-in: what it shows and plays, and the USB relay's way in.
    public class MessagesTests
    {
        [Fact]
        public void ARefusedCraftShowsItsToastInTheWorldFrame()
        {
            using var server = new ServerThread();
            var root = Game.Enter(server.Address);
            // Asks for the first spear recipe of tier 0 or lower. The refusal toast is expected to
            // start with the not-enough text.
            root.Client.SendCraft(Items.Recipes.First(r => r.Result == ItemId.Spear && r.Tier <= 0).Id);
            Assert.True(Game.RunUntil(() => root.CurrentToast != "", 10));
            Assert.StartsWith("Не хватает", root.CurrentToast);
            Assert.Contains(HudTests.Frame("toast"), l => l == "label: " + root.CurrentToast);
            Game.End(root);
        }

        [Fact]
        public void AShotNearbyIsHeardAndMarked()
        {
            using var server = new ServerThread();
            using var bot = new GameClient { IsBot = true };
            var root = Game.Enter(server.Address);
            // A second character beside the player fires a pistol once.
            bot.Connect("127.0.0.1", server.Server.Port, "", "Стрелок");
            Assert.True(Game.RunUntil(() => bot.State == ClientState.InWorld, 20, () => bot.Update(1f / 60f)), bot.Error);
            bot.SendAdminGive(ItemId.Pistol, 1);
            int slot = -1;
            // Nothing else drives the bot, so it is updated on every wait frame. It equips the
            // pistol's slot and then acts with that slot.
            Assert.True(Game.RunUntil(() => (slot = System.Array.FindIndex(bot.Inv.Slots, s => s.Item == ItemId.Pistol)) >= 0, 5, () => bot.Update(1f / 60f)));
            bot.SendEquip(slot);
            bot.SendAction(slot);
            Assert.True(Game.RunUntil(() => GameAudio.I != null && GameAudio.I.RemoteRounds > 0, 5, () => bot.Update(1f / 60f)));
            Assert.Equal(1, GameAudio.I.Marks.SoundCount(SoundCat.Shot));
            Game.End(root);
        }

        [Fact]
        public void AStartWithTheUsbRelayEntersTheWorldThroughTheLink()
        {
            using var server = new ServerThread();
            int tcp;
            // Starting and stopping a listener on port 0 takes a free TCP port from the system,
            // which the link then listens on.
            using (var probe = new TcpListener(IPAddress.Loopback, 0))
            {
                probe.Start();
                tcp = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            using var link = new UsbLink(tcp, server.Server.Port, _ => { });
            GameRoot.CommandLine = new[] { "-usbrelay", tcp.ToString() };
            var root = new GameObject("GameRoot").AddComponent<GameRoot>();
            try
            {
                Assert.True(Game.RunUntil(() => root.InGame, 30), root.MenuMessage);
            }
            finally
            {
                // CommandLine is cleared in finally so any GameRoot started later does not see the
                // relay argument.
                GameRoot.CommandLine = null;
                Game.End(root);
            }
        }
    }
}
