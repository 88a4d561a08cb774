// Stand-in for the game's server: dropped stacks in sacks (ItemSacks). A sack spills where the shared
// rule puts it, ahead of whoever drops it at hand height, falls to the ground with SackMove telling the
// clients each step of the fall, and goes when its lifetime is over.
using System;
using System.Collections.Generic;
using GaldaLix.Shared;

namespace GaldaLix.GameServer
{
    public sealed partial class Server
    {
        // SackMove's last byte, as the world view's SackMotion reads it: the fall's end hits and rests.
        const byte SackImpact = 1, SackRest = 2;

        sealed class Sack
        {
            public Structure Box;
            public float Ground, Fall;
            public double GoneAt;
        }

        readonly Dictionary<int, Sack> _sacks = new Dictionary<int, Sack>();

        /// <summary>A new sack of ItemSacks.Slots slots with the stack in it, where ItemSacks.Spill puts a
        /// lone sack, its Z taken as the player's forward.</summary>
        void DropSack(Player p, ItemStack stack)
        {
            ItemSacks.Spill(0f, 0f, 0, 1, World.Rng.Next(360), out float side, out float ahead);
            Aim.Direction(p.Yaw, 0f, out float fx, out _, out float fz);
            float x = p.Motor.X + fx * ahead + fz * side, z = p.Motor.Z + fz * ahead - fx * side, y = p.Motor.Y + 1f;
            float ground = World.Collision.GroundHeight(x, z, y);
            var box = World.Add(StructureKind.ItemSack, x, y, z, 0, p.Id);
            World.Stocks[box.Id] = new Inventory(ItemSacks.Slots);
            World.Stocks[box.Id].Slots[0] = stack;
            _sacks[box.Id] = new Sack { Box = box, Ground = ground, GoneAt = Time + ItemSacks.Lifetime };
            AnnounceAdd(box);
        }

        void StepSacks(float dt)
        {
            List<int> gone = null;
            foreach (var sack in _sacks.Values)
            {
                var s = sack.Box;
                if (!World.Structures.All.ContainsKey(s.Id) || Time >= sack.GoneAt) { (gone ??= new List<int>()).Add(s.Id); continue; }
                if (s.Y <= sack.Ground) continue;
                sack.Fall -= GameConfig.Gravity * dt;
                float y = Math.Max(sack.Ground, s.Y - sack.Fall * dt);
                World.Structures.MoveLoose(s, s.X, y, s.Z);
                var w = Begin(S2C.SackMove);
                w.Put(s.Id);
                w.Put(s.X);
                w.Put(y);
                w.Put(s.Z);
                w.Put(y <= sack.Ground ? (byte)(SackImpact | SackRest) : (byte)0);
                SendAll();
            }
            if (gone == null) return;
            foreach (int id in gone)
            {
                _sacks.Remove(id);
                RemoveStructure(id);
            }
        }
    }
}
