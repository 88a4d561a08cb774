// Stand-in for the game's server: the monument's guards, kept plain. Each walks its post's route
// (a sentry stands), turns on a player it sees or is hurt by and shoots in bursts with GuardRules'
// damage, falls when its health is gone, leaves MonumentLoot's bag and comes back after a while.
using System;
using System.Collections.Generic;
using GaldaLix.Shared;
using LiteNetLib;

namespace GaldaLix.GameServer
{
    public sealed class Guard
    {
        public int Id;
        public int[] Route;
        public int Leg, Step = 1;
        public float X, Y, Z, Yaw, Hp = GuardRules.MaxHp;
        public GuardState State;
        public Player Target;
        public double NextShot, BackAt;
        public int Burst;
    }

    public sealed partial class Server
    {
        List<Guard> _guards;

        void StepGuards(float dt)
        {
            var m = World.Monuments.Count > 0 ? World.Monuments[0] : null;
            if (m == null) return;
            if (_guards == null)
            {
                _guards = new List<Guard>();
                foreach (var post in m.Posts)
                {
                    if (post.Route == null || post.Route.Length == 0) continue;
                    var n = m.Nodes[post.Route[0]];
                    _guards.Add(new Guard
                    {
                        Id = _guards.Count + 1, Route = post.Sentry ? new[] { post.Route[0] } : post.Route, X = n.X, Y = n.Y, Z = n.Z
                    });
                }
            }
            bool night = Shared.Animals.IsNight(DayTime);
            foreach (var g in _guards)
            {
                if (g.State == GuardState.Dead)
                {
                    if (Time < g.BackAt) continue;
                    var home = m.Nodes[g.Route[0]];
                    g.X = home.X; g.Y = home.Y; g.Z = home.Z;
                    g.Hp = GuardRules.MaxHp;
                    g.State = GuardState.Patrol;
                    g.Target = null;
                }
                if (g.Target != null && (g.Target.Dead || !_players.ContainsKey(g.Target.Id) || !Sees(g, g.Target, GuardRules.Range)))
                {
                    g.Target = null;
                    g.State = GuardState.Return;
                }
                if (g.Target == null)
                    foreach (var p in _players.Values)
                        if (!p.Dead && Sees(g, p, GuardRules.Sight(night))) { g.Target = p; g.State = GuardState.Combat; g.NextShot = Time + GuardRules.Reaction; }
                if (g.Target != null) { Fire(g, g.Target); continue; }
                // Along the route and back, at the patrol pace.
                if (g.Route.Length < 2) { g.State = GuardState.Patrol; continue; }
                var to = m.Nodes[g.Route[g.Leg]];
                float dx = to.X - g.X, dz = to.Z - g.Z, d = MathF.Sqrt(dx * dx + dz * dz);
                if (d < 0.3f)
                {
                    if (g.Leg + g.Step < 0 || g.Leg + g.Step >= g.Route.Length) g.Step = -g.Step;
                    g.Leg += g.Step;
                    g.State = GuardState.Patrol;
                    continue;
                }
                float step = Math.Min(d, GameConfig.WalkSpeed * GuardRules.PatrolPace * dt);
                g.X += dx / d * step;
                g.Z += dz / d * step;
                g.Y += (to.Y - g.Y) * Math.Min(1f, step / d);
                g.Yaw = MathF.Atan2(dx, dz) * 180f / MathF.PI;
            }
        }

        bool Sees(Guard g, Player p, float range)
        {
            float dx = p.Motor.X - g.X, dy = p.Motor.Y - g.Y, dz = p.Motor.Z - g.Z;
            if (dx * dx + dy * dy + dz * dz > range * range) return false;
            return !World.Collision.SegmentBlocked(g.X, g.Y + GameConfig.EyeHeight, g.Z, p.Motor.X, p.EyeY, p.Motor.Z);
        }

        /// <summary>Bursts of a few shots with a pause between, each hitting at the spread's odds.</summary>
        void Fire(Guard g, Player p)
        {
            g.State = GuardState.Combat;
            float dx = p.Motor.X - g.X, dz = p.Motor.Z - g.Z, d = MathF.Sqrt(dx * dx + dz * dz);
            g.Yaw = MathF.Atan2(dx, dz) * 180f / MathF.PI;
            if (Time < g.NextShot) return;
            if (++g.Burst >= GuardRules.BurstMax)
            {
                g.Burst = 0;
                g.NextShot = Time + GuardRules.BurstPauseMin + World.Rng.NextDouble() * (GuardRules.BurstPauseMax - GuardRules.BurstPauseMin);
            }
            else g.NextShot = Time + GuardRules.ShotInterval;
            int source = GuardRules.FxSourceBase + g.Id;
            Fx(FxKind.Shot, g.X, g.Y + GameConfig.EyeHeight, g.Z, source);
            // The cone's share of a body two metres wide at that range.
            float cone = MathF.Tan(GuardRules.Spread(d, false, 1f) * MathF.PI / 180f) * Math.Max(d, 1f);
            if (World.Rng.NextDouble() > Math.Min(1f, 1f / Math.Max(cone, 1f))) return;
            Fx(FxKind.BulletBody, p.Motor.X, p.Motor.Y + 1.2f, p.Motor.Z, source);
            Hurt(p, GuardRules.BulletDamage(d, false) * (1f - Items.Protection(p.Wear)), "Вас застрелил " + GuardRules.Name.ToLowerInvariant());
        }

        /// <summary>A hit on a guard: its armour takes its share, and it turns on whoever hit it.</summary>
        void HurtGuard(Guard g, Player by, float damage, bool head, bool melee)
        {
            g.Hp -= GuardRules.Absorb(damage, head, melee);
            if (by != null && g.Target == null) { g.Target = by; g.NextShot = Time + GuardRules.Reaction; }
            if (g.Hp > 0f) return;
            g.State = GuardState.Dead;
            g.Target = null;
            g.BackAt = Time + GuardRules.RespawnSeconds;
            var bag = World.Add(StructureKind.LootBag, g.X, g.Y, g.Z, 0, 0);
            var stock = new Inventory(12);
            foreach (var s in MonumentLoot.Guard.Roll(World.Rng)) stock.AddStack(s);
            World.Stocks[bag.Id] = stock;
            AnnounceAdd(bag);
        }

        Guard GuardOnRay(float ox, float oy, float oz, float dx, float dy, float dz, ref float at, out bool head)
        {
            Guard best = null;
            head = false;
            if (_guards == null) return null;
            foreach (var g in _guards)
            {
                if (g.State == GuardState.Dead) continue;
                float d = RayCapsule(ox, oy, oz, dx, dy, dz, g.X, g.Y, g.Z, GameConfig.PlayerHeight, GameConfig.PlayerRadius + 0.1f);
                if (d < 0f || d > at) continue;
                at = d;
                best = g;
                head = oy + dy * d > g.Y + GameConfig.PlayerHeight - Weapons.HeadZone;
            }
            return best;
        }

        void SendGuards(Player p)
        {
            if (_guards == null || _guards.Count == 0 || !Near(p, _guards[0].X, _guards[0].Z, GameConfig.InterestRadius + 100f)) return;
            var w = Begin(S2C.Guards);
            w.Put(Time);
            w.Put((byte)Math.Min(_guards.Count, 255));
            foreach (var g in _guards)
            {
                byte flags = (byte)((g.State == GuardState.Dead ? GuardFlags.Dead : 0) | (g.Hp < GuardRules.MaxHp ? GuardFlags.Hurt : 0)
                    | (g.State == GuardState.Combat ? GuardFlags.Aiming : 0));
                GuardRules.Write(w, g.Id, g.X, g.Y, g.Z, g.Yaw, 0f, g.State, flags, Math.Max(0f, g.Hp) / GuardRules.MaxHp);
            }
            Send(p, DeliveryMethod.Unreliable);
        }
    }
}
