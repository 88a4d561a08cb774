using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using GaldaLix.GameServer;
using GaldaLix.Shared;
using Xunit;

namespace GaldaLix.Tests
{
    // The project's own GameClient against the stand-in for the game's server, both pumped here.
    public abstract class ServerHarness : IDisposable
    {
        protected readonly Server _server = new Server();
        protected readonly GameClient _client = new GameClient();
        /// <summary>
        /// _clock and _last are shared by every Pump call, so each client's delta is the time since
        /// the last step of any Pump, not since the current call began.
        /// </summary>
        readonly Stopwatch _clock = Stopwatch.StartNew();
        double _last;

        /// <summary>
        /// Port 0 lets the server take a free port, read back later through Port; a false Start
        /// fails the test at construction.
        /// </summary>
        protected ServerHarness() => Assert.True(_server.Start(0));

        public virtual void Dispose()
        {
            _client.Dispose();
            _server.Dispose();
        }

        /// <summary>
        /// Each pass updates the server, then _client, then the extras with the same delta, checks
        /// done, and sleeps 5 ms; it returns false once seconds of real time have passed, for
        /// example after about 10 s with the default.
        /// </summary>
        protected bool Pump(Func<bool> done, double seconds = 10, params GameClient[] more)
        {
            var until = _clock.Elapsed.TotalSeconds + seconds;
            while (_clock.Elapsed.TotalSeconds < until)
            {
                _server.Update();
                double now = _clock.Elapsed.TotalSeconds;
                _client.Update((float)(now - _last));
                // Only the clients listed in more are updated here, so a second client that is
                // left out gets no updates while Pump runs.
                foreach (var c in more) c.Update((float)(now - _last));
                _last = now;
                if (done()) return true;
                Thread.Sleep(5);
            }
            return false;
        }

        protected void Enter(GameClient c, string name)
        {
            c.Connect("127.0.0.1", _server.Port, "", name);
            // Entry counts as done only when the client is in the world and holds exactly one
            // Rock; c.Error becomes the failure message.
            Assert.True(Pump(() => c.State == ClientState.InWorld && c.Inv.CountOf(ItemId.Rock) == 1, 20, c), c.Error);
        }
    }

    public class ServerTests : ServerHarness
    {

        /// <summary>
        /// Takes the first recipe with Tier 0 or lower for the item, and throws if there is none.
        /// </summary>
        static Recipe RecipeFor(ItemId item) => Items.Recipes.First(r => r.Result == item && r.Tier <= 0);

        [Fact]
        public void EntersAWorldWithAnInventoryAndSeesOthers()
        {
            Enter(_client, "Первый");
            Assert.NotEmpty(_client.Nodes);
            // The world must hold exactly a Warehouse and a Showcase, in that order.
            Assert.Equal(new[] { MonumentKind.Warehouse, MonumentKind.Showcase }, _client.Monuments.Select(m => m.Place.Kind));
            // Compares the client's height field with the server's at one point, so both sides
            // must build the same terrain.
            Assert.Equal(_server.World.Field.Sample(10f, 20f), _client.Field.Sample(10f, 20f));
            // A bot, as ShotRunner connects its second character, comes to life near the first player.
            using var second = new GameClient { IsBot = true };
            Enter(second, "Второй");
            // Within 5 s the bot must see the first player as visible and under the right name.
            Assert.True(Pump(() => second.Players.TryGetValue(_client.MyId, out var p) && p.Visible && p.Name == "Первый", 5, second));
        }

        [Fact]
        public void AnEmptyNameIsRejected()
        {
            // A name made only of a space is expected to be refused.
            _client.Connect("127.0.0.1", _server.Port, "", " ");
            Assert.True(Pump(() => _client.State == ClientState.Failed));
            Assert.Equal("Введите имя", _client.Error);
        }

        [Fact]
        public void ACraftOrderEndsWithTheItemAndItsCostsGone()
        {
            Enter(_client, "Мастер");
            var bandage = RecipeFor(ItemId.Bandage);
            // Gives exactly the count of the recipe's first cost as Cloth, so none should be left
            // after one craft.
            _client.SendAdminGive(ItemId.Cloth, bandage.Costs[0].Count);
            Assert.True(Pump(() => _client.Inv.CountOf(ItemId.Cloth) == bandage.Costs[0].Count));
            int before = _client.Inv.CountOf(ItemId.Bandage);
            _client.SendCraft(bandage.Id);
            // Allows the craft's own Seconds plus 5 s of slack.
            Assert.True(Pump(() => _client.Inv.CountOf(ItemId.Bandage) == before + bandage.ResultCount, bandage.Seconds + 5));
            Assert.Equal(0, _client.Inv.CountOf(ItemId.Cloth));
        }

        [Fact]
        public void ACraftWithoutItsCostsLeavesTheInventoryAndShowsAToast()
        {
            Enter(_client, "Бедняк");
            // A copy of the slots, compared entry by entry after the refused craft.
            var was = _client.Inv.Slots.ToArray();
            string toast = null;
            _client.Toast += t => toast = t;
            _client.SendCraft(RecipeFor(ItemId.Spear).Id);
            Assert.True(Pump(() => toast != null));
            Assert.StartsWith("Не хватает", toast);
            // An extra 0.3 s of pumping gives a late inventory change time to show before the
            // comparison.
            Pump(() => false, 0.3);
            Assert.Equal(was, _client.Inv.Slots);
            Assert.Equal(0, _client.CraftQueued);
        }
    }
}
