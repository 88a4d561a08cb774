using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using GaldaLix.Client;
using GaldaLix.GameServer;
using UnityEngine;
using Xunit;

// The tests share the engine stand-in's frame loop and the game's static settings.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GaldaLix.Tests
{
    public class StartTests
    {
        // The game as the host starts it, its own address chosen in the menu's server list.
        static GameRoot Start(string address)
        {
            ServerList.Selected = ServerList.Known.Length;
            ServerList.Custom = address;
            ServerList.Save();
            return new GameObject("GameRoot").AddComponent<GameRoot>();
        }

        // Frames run as fast as they go; the sockets get real time between them.
        static void RunUntil(Func<bool> done, double seconds)
        {
            var clock = Stopwatch.StartNew();
            while (!done() && clock.Elapsed.TotalSeconds < seconds)
            {
                EngineHost.Step();
                Thread.Sleep(5);
            }
        }

        static void End(GameRoot root)
        {
            UnityEngine.Object.Destroy(root.gameObject);
            EngineHost.Step();
        }

        [Fact]
        public void ConnectsToTheSavedAddressAndEntersTheWorld()
        {
            using var server = new Server();
            Assert.True(server.Start(0));
            bool stop = false;
            var loop = new Thread(() => { while (!Volatile.Read(ref stop)) { server.Update(); Thread.Sleep(2); } });
            loop.Start();
            try
            {
                var root = Start("127.0.0.1:" + server.Port);
                Assert.Equal("127.0.0.1:" + server.Port, root.Address);
                root.Connect();
                RunUntil(() => root.InGame || root.Client == null, 30);
                Assert.True(root.InGame, root.MenuMessage);
                Assert.Equal("", root.MenuMessage);
                End(root);
                Assert.Null(root.Client);
            }
            finally
            {
                Volatile.Write(ref stop, true);
                loop.Join();
            }
        }

        [Fact]
        public void AClosedPortEndsOnTheMenuWithItsMessage()
        {
            int port;
            using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                port = ((IPEndPoint)probe.Client.LocalEndPoint).Port;
            var root = Start("127.0.0.1:" + port);
            root.Connect();
            Assert.Equal("Подключение к 127.0.0.1:" + port + "…", root.MenuMessage);
            RunUntil(() => root.Client == null, 30);
            Assert.False(root.InGame);
            Assert.Equal("Нет связи с сервером", root.MenuMessage);
            End(root);
        }
    }
}
