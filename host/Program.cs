// The start: what the engine's player does when the game opens, on the engine stand-in.
using System;
using GaldaLix.Client;
using UnityEngine;

namespace GaldaLix.Host
{
    public static class Program
    {
        // The game reads its own arguments (-connect, -shots ...) through Environment.GetCommandLineArgs;
        // only -frames, the length of the run, is the host's.
        public static void Main(string[] args)
        {
            int at = Array.IndexOf(args, "-frames");
            int frames = at >= 0 && at + 1 < args.Length ? int.Parse(args[at + 1]) : 0;
            EngineHost.RunInitializers(typeof(GameRoot).Assembly);
            new GameObject("GameRoot").AddComponent<GameRoot>();
            EngineHost.Run(frames);
        }
    }
}
