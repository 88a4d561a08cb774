/*
 * Starts the game through Game.Start with an address and follows the connect flow as the menu
 * shows it: against a running ServerThread it enters the world, and against a closed port it
 * returns to the menu with a failure message. The assembly attribute runs tests one at a time.
 */
using System;
using System.Net;
using System.Net.Sockets;
using GaldaLix.Client;
using Xunit;

// The tests share the engine stand-in's frame loop and the game's static settings.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GaldaLix.Tests
{
    public class StartTests
    {
        [Fact]
        public void ConnectsToTheSavedAddressAndEntersTheWorld()
        {
            using var server = new ServerThread();
            var root = Game.Start(server.Address);
            Assert.Equal(server.Address, root.Address);
            root.Connect();
            // Stops when the player is in the game or the client is gone.
            Game.RunUntil(() => root.InGame || root.Client == null, 30);
            Assert.True(root.InGame, root.MenuMessage);
            Assert.Equal("", root.MenuMessage);
            Game.End(root);
            // Ending the game releases the client.
            Assert.Null(root.Client);
        }

        [Fact]
        public void AClosedPortEndsOnTheMenuWithItsMessage()
        {
            int port;
            // A UDP socket bound to port 0 picks a free port, and the port is released when the
            // block ends, so nothing listens on it.
            using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                port = ((IPEndPoint)probe.Client.LocalEndPoint).Port;
            var root = Game.Start("127.0.0.1:" + port);
            root.Connect();
            // The waiting message is set as soon as Connect is called, before any frame runs.
            Assert.Equal("Подключение к 127.0.0.1:" + port + "…", root.MenuMessage);
            Game.RunUntil(() => root.Client == null, 30);
            Assert.False(root.InGame);
            Assert.Equal("Нет связи с сервером", root.MenuMessage);
            Game.End(root);
        }
    }
}
