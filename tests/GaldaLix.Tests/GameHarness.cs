using System;
using System.Diagnostics;
using System.Threading;
using GaldaLix.Client;
using GaldaLix.GameServer;
using UnityEngine;
using Xunit;

namespace GaldaLix.Tests
{
    // The server stand-in on a free loopback port, pumped on its own thread while the test steps the game.
    public sealed class ServerThread : IDisposable
    {
        public readonly Server Server = new Server();
        readonly Thread _loop;
        volatile bool _stop;

        public ServerThread()
        {
            Assert.True(Server.Start(0));
            _loop = new Thread(() => { while (!_stop) { lock (Server) Server.Update(); Thread.Sleep(2); } });
            _loop.Start();
        }

        public string Address => "127.0.0.1:" + Server.Port;

        public void Dispose()
        {
            _stop = true;
            _loop.Join();
            Server.Dispose();
        }
    }

    // The game as the host starts it: GameRoot with its address chosen in the menu's server list.
    public static class Game
    {
        public static GameRoot Start(string address)
        {
            GameRoot.CommandLine = new string[0];
            ServerList.Selected = ServerList.Known.Length;
            ServerList.Custom = address;
            ServerList.Save();
            return new GameObject("GameRoot").AddComponent<GameRoot>();
        }

        // Started on the address and connected: in the world, with its view made.
        public static GameRoot Enter(string address)
        {
            var root = Start(address);
            root.Connect();
            Assert.True(RunUntil(() => root.InGame && root.View != null, 30), root.MenuMessage);
            return root;
        }

        // Frames run as fast as they go; the sockets get real time between them.
        public static bool RunUntil(Func<bool> done, double seconds, Action each = null)
        {
            var clock = Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < seconds)
            {
                each?.Invoke();
                EngineHost.Step();
                if (done()) return true;
                Thread.Sleep(5);
            }
            return false;
        }

        public static void End(GameRoot root)
        {
            UnityEngine.Object.Destroy(root.gameObject);
            EngineHost.Step();
        }
    }

    // GameRoot in the world of the server stand-in on its own thread, ended after each test.
    public abstract class GameHarness : IDisposable
    {
        protected readonly ServerThread _server = new ServerThread();
        protected readonly GameRoot _root;

        protected GameHarness() => _root = Game.Enter(_server.Address);

        public virtual void Dispose()
        {
            Game.End(_root);
            _server.Dispose();
        }
    }
}
