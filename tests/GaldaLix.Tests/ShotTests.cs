/*
 * Runs a whole scripted session the way the game runs with -shots. A roll file of commands is
 * written to a temporary directory, and GameRoot is started with command-line arguments pointing
 * at that file, that directory and a ServerThread's address. EngineHost.Run then drives frames
 * while the roll plays out. Afterwards the test reads shots_log.txt from the directory and checks
 * each command's line, the inventory before and after the craft, and the screenshot file.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using GaldaLix.Client;
using GaldaLix.GameServer;
using GaldaLix.Shared;
using UnityEngine;
using Xunit;

namespace GaldaLix.Tests
{
    public class ShotTests
    {
        // A roll run as the host runs the game with -shots: GameRoot starts the runner, the frame loop
        // runs until the roll's quit, and the log in the shot directory tells what happened.
        [Fact]
        public void ARollGivesCraftsShootsAndFinishes()
        {
            // The bandage recipe's first cost sets how much cloth the script gives.
            var bandage = Items.Recipes.First(r => r.Result == ItemId.Bandage && r.Tier <= 0);
            int cloth = bandage.Costs[0].Count;
            // A random name keeps separate runs from sharing a directory.
            string dir = Path.Combine(Path.GetTempPath(), "galdalix-shots-" + Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            string roll = Path.Combine(dir, "roll.txt");
            // The wait is the craft time plus 1 s, written with the invariant culture so the
            // decimal separator is a point whatever the machine's locale.
            File.WriteAllLines(roll, new[]
            {
                "# a few commands, one a line",
                $"give Cloth {cloth}",
                "inv",
                "equip Rock",
                "craft Bandage",
                "wait " + (bandage.Seconds + 1f).ToString(CultureInfo.InvariantCulture),
                "inv",
                "shot inv",
                "quit",
            });
            using var server = new ServerThread();
            try
            {
                GameRoot.CommandLine = new[] { "-shots", roll, "-shotdir", dir, "-connect", server.Address };
                new GameObject("GameRoot").AddComponent<GameRoot>();
                // 60 * 60 frames is the upper bound for the run.
                EngineHost.Run(60 * 60);
            }
            finally
            {
                // The static command line and HUD flag are reset even when the run fails, since
                // every test shares them.
                GameRoot.CommandLine = null;
                ShotRunner.HideHud = false;
            }
            string log = File.ReadAllText(Path.Combine(dir, "shots_log.txt"));
            Assert.Contains($"give Cloth: {cloth} in the inventory", log);
            // The two inventory lines, before and after the craft: the cloth went into the bandages.
            var inv = Regex.Matches(log, "inv: (.*)").Select(m => m.Groups[1].Value).ToArray();
            Assert.Equal(2, inv.Length);
            Assert.Contains($"Cloth x{cloth}", inv[0]);
            Assert.DoesNotContain("Cloth", inv[1]);
            // The bandage count after the craft must be the count before plus the recipe's
            // ResultCount.
            Assert.Equal(Bandages(inv[0]) + bandage.ResultCount, Bandages(inv[1]));
            Assert.Contains("shot inv files: inv.png", log);
            Assert.Contains("inv.txt", log);
            Assert.True(File.Exists(Path.Combine(dir, "inv.png")));
            Assert.Contains("script finished", log);
            // The directory is only deleted when every assert before it has passed.
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// \b stops a name that merely ends in Bandage from matching, and separate stacks are
        /// summed: "Bandage x3, Bandage x2" gives 5.
        /// </summary>
        static int Bandages(string inv) =>
            Regex.Matches(inv, @"\bBandage x(\d+)").Sum(m => int.Parse(m.Groups[1].Value));
    }
}
