// Stand-in for the game's server: the console program. `GameServer [PORT] [--usb TCPPORT] [--seed N]`
// listens on 127.0.0.1 (default port 7777) until Ctrl+C.
using System;
using System.Threading;
using GaldaLix.Shared;

namespace GaldaLix.GameServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = GameConfig.DefaultPort, usb = 0, seed = Server.DefaultSeed;
            for (int i = 0; i < args.Length; i++)
            {
                bool ok = args[i] switch
                {
                    "--usb" => i + 1 < args.Length && int.TryParse(args[++i], out usb),
                    "--seed" => i + 1 < args.Length && int.TryParse(args[++i], out seed),
                    _ => int.TryParse(args[i], out port)
                };
                if (!ok)
                {
                    Console.Error.WriteLine("usage: GameServer [PORT] [--usb TCPPORT] [--seed N]");
                    return 2;
                }
            }
            using var server = new Server(seed) { Log = Console.WriteLine };
            if (!server.Start(port))
            {
                Console.Error.WriteLine($"GameServer: port {port} is taken");
                return 1;
            }
            using var link = usb > 0 ? new UsbLink(usb, server.Port, Console.WriteLine) : null;
            Console.WriteLine($"GameServer (stand-in for the game's server): 127.0.0.1:{server.Port}, world seed {seed}"
                + (usb > 0 ? $", USB link on TCP {usb}" : ""));
            bool running = true;
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; running = false; };
            while (running)
            {
                server.Update();
                Thread.Sleep(1);
            }
            return 0;
        }
    }
}
