/*
 * Checks that ServerList keeps an own address through Save and Load, and that a saved choice of a
 * known server beats the address handed to Load. The module initializer runs before any test and
 * points the data and prefs paths at a temp folder of this process.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using GaldaLix.Client;
using Xunit;

namespace GaldaLix.Tests
{
    public class ClientTests
    {
        // Keeps the tests' PlayerPrefs and data out of the user's own.
        [ModuleInitializer]
        internal static void OwnDataFolder()
        {
            // The process id keeps runs that overlap from sharing one folder.
            string dir = Path.Combine(Path.GetTempPath(), "galdalix-tests-" + Environment.ProcessId);
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable("GALDALIX_DATA", dir);
            Environment.SetEnvironmentVariable("GALDALIX_PREFS", Path.Combine(dir, "prefs.txt"));
        }

        [Fact]
        public void ServerListRemembersAnOwnAddress()
        {
            // One past the last known entry; after the Load below it counts as the own address.
            ServerList.Selected = ServerList.Known.Length;
            ServerList.Custom = "";
            ServerList.Save();
            ServerList.Load("10.1.2.3:7777");
            Assert.True(ServerList.IsCustom);
            Assert.Equal("10.1.2.3:7777", ServerList.Address);
            ServerList.Save();
            // Resets memory so that Load("") can only find the address in what was saved.
            ServerList.Selected = 0;
            ServerList.Custom = "";
            ServerList.Load("");
            Assert.Equal("10.1.2.3:7777", ServerList.Address);
            // A known server chosen once wins over the address passed in.
            ServerList.Selected = 1;
            ServerList.Save();
            ServerList.Load("10.9.9.9");
            Assert.Equal(ServerList.Known[1].Address, ServerList.Address);
        }
    }
}
