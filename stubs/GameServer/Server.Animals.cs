// Stand-in for the game's server: what the animals make of the players. Each senses the nearest
// living player about it: one it can see, out of its blind rear cone (Senses.Behind) with nothing in
// between, or one close enough to hear or smell. By its temper (AnimalDef) a skittish one runs, a
// defensive one stands and watches, and a predator chases and bites once its head reaches the
// player (AnimalHits). One in flight keeps to it (World.StepAnimals).
using System;
using GaldaLix.Shared;

namespace GaldaLix.GameServer
{
    public sealed partial class Server
    {
        /// <summary>How far an animal senses a player it sees, and one it only hears or smells; no
        /// shared rule holds these, so they are the plainest.</summary>
        public const float SenseRange = 30f, NearSenseRange = 8f;
        /// <summary>A bite: its damage, the pause after it, and how near the head must come.</summary>
        public const float BiteDamage = 10f, BiteSeconds = 1.2f, BiteReach = GameConfig.PlayerRadius + 0.5f;

        void StepAnimalSenses()
        {
            foreach (var a in World.Animals.Values)
            {
                if (a.Dead || a.Fleeing(Time)) continue;
                var p = Sensed(a);
                a.Noticed = p?.Id ?? 0;
                if (p == null)
                {
                    // What it watched or chased has gone: back to grazing where it stands.
                    if (a.State == AnimalState.Alert || a.State == AnimalState.Chase || a.State == AnimalState.Attack)
                    {
                        a.State = AnimalState.Graze;
                        a.ToX = a.X;
                        a.ToZ = a.Z;
                    }
                    continue;
                }
                a.ToX = p.Motor.X;
                a.ToZ = p.Motor.Z;
                switch (Shared.Animals.Get(a.Kind).Temper)
                {
                    case Temper.Skittish: World.Scare(a, p.Motor.X, p.Motor.Z, Time); break;
                    case Temper.Defensive: a.State = AnimalState.Alert; break;
                    default:
                        if (!Reaches(a, p)) { a.State = AnimalState.Chase; break; }
                        a.State = AnimalState.Attack;
                        if (Time >= a.NextBite) Bite(a, p);
                        break;
                }
            }
        }

        Player Sensed(Animal a)
        {
            Player best = null;
            float bestD = SenseRange * SenseRange;
            float eye = a.Y + Shared.Animals.Get(a.Kind).Height;
            foreach (var p in _players.Values)
            {
                if (p.Dead || p.Vehicle != 0) continue;
                float dx = p.Motor.X - a.X, dz = p.Motor.Z - a.Z, d = dx * dx + dz * dz;
                if (d > bestD) continue;
                if (d > NearSenseRange * NearSenseRange
                    && (Senses.Behind(a.Yaw, dx, dz) || World.Collision.SegmentBlocked(a.X, eye, a.Z, p.Motor.X, p.EyeY, p.Motor.Z))) continue;
                best = p;
                bestD = d;
            }
            return best;
        }

        /// <summary>Whether the animal's head, as it stands to fight, is within a bite of the player.</summary>
        bool Reaches(Animal a, Player p)
        {
            var head = AnimalHits.PartCentre(a.Kind, a.Id, a.Male, AnimalPose.Fighting, AnimalHitPart.Head);
            AnimalHits.ToWorldOnGround(World.Field, a.Kind, a.Id, a.Male, AnimalPose.Fighting, head, a.X, a.Y, a.Z, a.Yaw,
                out float hx, out _, out float hz);
            float dx = p.Motor.X - hx, dz = p.Motor.Z - hz;
            return dx * dx + dz * dz <= BiteReach * BiteReach;
        }

        /// <summary>The lunge from the animal, then the blow on the player's body (a hit with no
        /// player behind it, as the client marks an animal's).</summary>
        void Bite(Animal a, Player p)
        {
            a.NextBite = Time + BiteSeconds;
            Fx(FxKind.AnimalAttack, a.X, a.Y + Shared.Animals.Get(a.Kind).Height * 0.5f, a.Z, a.Id);
            Fx(FxKind.HitPlayer, p.Motor.X, p.Motor.Y + 1f, p.Motor.Z, 0);
            Hurt(p, BiteDamage * (1f - Items.Protection(p.Wear)), "Вас загрыз " + Shared.Animals.Get(a.Kind).Name.ToLowerInvariant());
        }
    }
}
