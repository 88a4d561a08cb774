/*
 * Checks the HUD by reading the text record the engine host writes alongside a screenshot. Frame
 * asks for a capture, steps one frame, reads the .txt file with the same name, and deletes both
 * files. Each test starts GameRoot itself instead of using GameHarness, with its own ServerThread
 * where one is needed, and ends it with Game.End. The record's lines are matched by their endings
 * or as exact "label: " lines to check three things: the menu's server list, the on-air mark
 * driven by a generated WAV file, and the hotbar's labels in drawing order.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using GaldaLix.Client;
using GaldaLix.GameServer;
using GaldaLix.Shared;
using UnityEngine;
using Xunit;

namespace GaldaLix.Tests
{
    // The HUD as GameRoot draws it, read back from the stand-in's GUI record of a frame.
    public class HudTests
    {
        // One frame, with its GUI record written beside a blank shot.
        internal static string[] Frame(string name)
        {
            // The GUID keeps repeated or parallel captures from sharing a file, while the name
            // only tags it.
            string path = Path.Combine(Path.GetTempPath(), "galdalix-hud-" + Guid.NewGuid().ToString("N") + "-" + name + ".png");
            ScreenCapture.CaptureScreenshot(path);
            // The record is read only after this step, which draws the frame the capture asked
            // for.
            EngineHost.Step();
            string record = Path.ChangeExtension(path, ".txt");
            string[] lines = File.ReadAllLines(record);
            File.Delete(path);
            File.Delete(record);
            return lines;
        }

        [Fact]
        public void TheMenuListsTheKnownServersAndTheOwnAddress()
        {
            // No server listens on this port, and Connect is never called. The game stays in the
            // menu, where the custom address saved through ServerList is drawn.
            var root = Game.Start("127.0.0.1:7811");
            EngineHost.Step();
            string[] gui = Frame("menu");
            // Each known server, the custom entry and the typed address must appear as a line
            // ending in ": " followed by the text, whatever prefix the record puts before it.
            foreach (ServerList.Entry known in ServerList.Known)
                Assert.Contains(gui, l => l.EndsWith(": " + known.Name));
            Assert.Contains(gui, l => l.EndsWith(": " + ServerList.CustomName));
            Assert.Contains(gui, l => l.EndsWith(": 127.0.0.1:7811"));
            Assert.Contains(gui, l => l.EndsWith(": Играть"));
            Game.End(root);
        }

        [Fact]
        public void AnOpenMicHearingSpeechShowsTheOwnOnAirMark()
        {
            // Two seconds of a loud tone as the microphone's sound.
            string wav = Path.Combine(Path.GetTempPath(), "galdalix-mic-" + Guid.NewGuid().ToString("N") + ".wav");
            using (var w = new BinaryWriter(File.Create(wav)))
            {
                // The header follows the standard PCM WAVE layout: one channel, 16000 samples a
                // second, 16 bits per sample, giving 32000 bytes a second and a block of 2 bytes.
                // With n = 32000 samples, the sound lasts two seconds, and the RIFF size 36 + n*2
                // counts everything after the first 8 bytes.
                int n = 32000;
                w.Write("RIFF"u8.ToArray()); w.Write(36 + n * 2); w.Write("WAVEfmt "u8.ToArray());
                w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(16000); w.Write(32000); w.Write((short)2); w.Write((short)16);
                w.Write("data"u8.ToArray()); w.Write(n * 2);
                // A 300 Hz sine at amplitude 16000, roughly half of the 16-bit range, is what the
                // open microphone must pick up as speech.
                for (int i = 0; i < n; i++) w.Write((short)(16000 * Math.Sin(2 * Math.PI * 300 * i / 16000.0)));
            }
            // The microphone's sound is taken from this variable. The variable and
            // Settings.Hud.Mic are both restored in finally so later tests see the earlier
            // settings.
            Environment.SetEnvironmentVariable("GALDALIX_MIC_WAV", wav);
            MicMode was = Settings.Hud.Mic;
            Settings.Hud.Mic = MicMode.Open;
            using var server = new ServerThread();
            try
            {
                var root = Game.Start(server.Address);
                root.Connect();
                var clock = Stopwatch.StartNew();
                bool onAir = false;
                // A frame is captured on every pass, for up to 30 seconds, until one contains the
                // on-air label. Connecting and picking up the voice both happen within these
                // frames.
                while (!onAir && clock.Elapsed.TotalSeconds < 30)
                {
                    onAir = Frame("voice").Any(l => l.Contains("В эфире"));
                    Thread.Sleep(5);
                }
                Assert.True(onAir, root.MenuMessage);
                Game.End(root);
            }
            finally
            {
                Settings.Hud.Mic = was;
                Environment.SetEnvironmentVariable("GALDALIX_MIC_WAV", null);
                File.Delete(wav);
            }
        }

        [Fact]
        public void AnInWorldFrameShowsTheHotbarWithTheInventorysItemsAndCounts()
        {
            using var server = new ServerThread();
            var root = Game.Start(server.Address);
            root.Connect();
            // The frame read is the first with the starting kit in the hotbar: every frame is recorded until then.
            string[] gui = null;
            ItemStack[] bar = { };
            var clock = Stopwatch.StartNew();
            // Checking root.Client for null guards the inventory read. bar stays empty until the
            // game is in the world, and that keeps the loop running.
            while (bar.Length == 0 && root.Client != null && clock.Elapsed.TotalSeconds < 30)
            {
                gui = Frame("world");
                if (root.InGame) bar = root.Client.Inv.Slots.Take(6).Where(s => !s.IsEmpty).ToArray();
                Thread.Sleep(5);
            }
            Assert.True(root.InGame, root.MenuMessage);
            Assert.NotEmpty(bar);
            // Slot by slot, in the order they are drawn: the item's name while its icon is not rendered
            // yet (an icon is no text), the count of a stack, the slot's number on a desktop.
            var want = new System.Collections.Generic.List<string>();
            // Builds the expected labels slot by slot in drawing order: the item's name only when
            // its icon is not ready, the count only for stacks above 1, and the number 1 to 6 only
            // outside touch mode. For example, index 1 holding 3 of an item without an icon adds
            // its name, then "3", then "2".
            for (int i = 0; i < 6; i++)
            {
                ItemStack s = root.Client.Inv.Slots[i];
                if (!s.IsEmpty && !Icons.Item(s.Item).Ok) want.Add(Items.Get(s.Item).Name);
                if (s.Count > 1) want.Add(s.Count.ToString());
                if (!Settings.TouchMode) want.Add((i + 1).ToString());
            }
            // The expected labels must appear as an ordered subsequence of the record, so other
            // lines may sit between them. On failure, the message names the first label not found
            // and prints the whole frame.
            int seen = 0;
            foreach (string line in gui)
                if (seen < want.Count && line == "label: " + want[seen]) seen++;
            Assert.True(seen == want.Count, "the hotbar misses \"" + (seen < want.Count ? want[seen] : "") + "\":\n" + string.Join("\n", gui));
            Game.End(root);
        }
    }
}
