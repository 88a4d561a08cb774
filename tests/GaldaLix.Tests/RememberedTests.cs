using GaldaLix.Client;
using GaldaLix.Shared;
using UnityEngine;
using Xunit;

namespace GaldaLix.Tests
{
    // What the game keeps for the next run (PlayerPrefs), and the settings as the game applies them.
    public class RememberedTests
    {
        [Fact]
        public void TheConnectAddressIsOnTheNextStartsMenu()
        {
            // A known server chosen before; this start is sent elsewhere.
            ServerList.Selected = 0;
            ServerList.Save();
            GameRoot.CommandLine = new[] { "-connect", "127.0.0.1:7821" };
            var root = new GameObject("GameRoot").AddComponent<GameRoot>();
            EngineHost.Step();
            Game.End(root);
            // The next start, without -connect: the list as the saved prefs give it.
            ServerList.Selected = 0;
            ServerList.Custom = "";
            GameRoot.CommandLine = new string[0];
            root = new GameObject("GameRoot").AddComponent<GameRoot>();
            EngineHost.Step();
            Assert.Contains(HudTests.Frame("menu"), l => l.EndsWith(": 127.0.0.1:7821"));
            Game.End(root);
        }

        [Fact]
        public void SettingsChangedInOneRunAreThereInTheNext()
        {
            float volume = Settings.MasterVolume;
            bool ads = Settings.Hud.AutoAds;
            var root = Game.Start("127.0.0.1:7822");
            try
            {
                // As the settings screen changes them: a slider's setter, a toggle edited in place.
                Settings.MasterVolume = 0.35f;
                Settings.Hud.AutoAds = !ads;
                Settings.Dirty = true;
                EngineHost.Step();
                Game.End(root);
                // The next run reads them back at its start.
                Settings.Load();
                Assert.Equal(0.35f, Settings.MasterVolume);
                Assert.Equal(!ads, Settings.Hud.AutoAds);
            }
            finally
            {
                Settings.MasterVolume = volume;
                Settings.Hud.AutoAds = ads;
                Settings.Save();
            }
        }

        [Fact]
        public void WithAimOnFireHoldingFireRaisesTheSights()
        {
            using var server = new ServerThread();
            bool ads = Settings.Hud.AutoAds;
            var root = Game.Enter(server.Address);
            try
            {
                ShotRunner.FireHeld = true;
                Settings.Hud.AutoAds = false;
                EngineHost.Step();
                Assert.False(root.Client.AimInput);
                Settings.Hud.AutoAds = true;
                EngineHost.Step();
                Assert.True(root.Client.AimInput);
            }
            finally
            {
                ShotRunner.FireHeld = false;
                Settings.Hud.AutoAds = ads;
                Game.End(root);
            }
        }
    }
}
