using System;
using LiteNetLib.Utils;

namespace GaldaLix.Shared
{
    public static class GuardRules
    {
        public const string Name = "Охранник склада";
        public const float MaxHp = 80f;

        // Armour: the share of each kind of hit the guard's gear takes off.
        public const float BodyArmor = 0.7f;
        public const float HeadArmor = 0.3f;
        public const float MeleeArmor = 0.5f;
        public const float BlastArmor = 0.3f;

        public const float SightDay = 16f;
        public const float SightNight = 8f;
        public const float WarySight = 1.35f;
        public const float FovHalfDegrees = 80f;
        public const float Proximity = 3f;
        public const float HearShots = 90f;
        public const float CallRadius = 55f;

        public const ItemId Weapon = ItemId.AssaultRifle;
        public const float Damage = 4.5f;
        public const float HeadMultiplier = 1.5f;
        public const float Range = 80f;
        public const float FalloffStart = 30f;
        public const float FalloffEnd = 90f;
        public const float MinDamage = 0.6f;
        public const float ShotInterval = 0.16f;
        public const float BurstPauseMin = 0.9f;
        public const float BurstPauseMax = 1.7f;
        public const int BurstMin = 3, BurstMax = 5;
        public const float Reaction = 0.55f;

        /// <summary>The gun's cone: a base circle, widened with range and against a target
        /// that is moving, and widened further while the target has only just been picked up.</summary>
        public const float SpreadBase = 3.6f;
        public const float SpreadPerMetre = 0.05f;
        public const float SpreadMoving = 2.2f;
        public const float SpreadFresh = 6.4f;
        public const float SettleSeconds = 2f;
        public const float PatrolPace = 0.42f;
        public const float CombatPace = 0.8f;

        public const float RespawnSeconds = 300f;
        public const float CorpseSeconds = 40f;

        /// <summary>Guards' bodies take ids above the ordinary ones so their sounds can never
        /// collide with a client's own.</summary>
        public const int FxSourceBase = 1 << 20;

        public const int EntryBytes = 2 + 3 * 4 + 2 + 1 + 1 + 1 + 1;

        public static float Sight(bool night) => night ? SightNight : SightDay;

        public static float Falloff(float distance)
        {
            if (distance <= FalloffStart) return 1f;
            if (distance >= FalloffEnd) return MinDamage;
            return 1f + (MinDamage - 1f) * ((distance - FalloffStart) / (FalloffEnd - FalloffStart));
        }

        public static float BulletDamage(float distance, bool head)
            => Damage * Falloff(distance) * (head ? HeadMultiplier : 1f);

        public static float Absorb(float amount, bool head, bool melee = false, bool blast = false)
        {
            float armor = blast ? BlastArmor : melee ? MeleeArmor : (head ? HeadArmor : BodyArmor);
            return amount * (1f - armor);
        }

        /// <summary>The fire cone's half-angle in degrees: a base circle that widens with range
        /// and against a target that is moving, narrows once the trail has aged.</summary>
        public static float Spread(float distance, bool targetMoving, float tracked)
        {
            float aging = Math.Clamp(1f - tracked / 2f, 0f, 1f);
            return SpreadBase + distance * SpreadPerMetre
                + (targetMoving ? SpreadMoving : 0f)
                + SpreadFresh * aging * aging;
        }

        public static void Write(NetDataWriter w, int id, float x, float y, float z,
            float yaw, float pitch, GuardState state, byte flags, float health)
        {
            w.Put((ushort)id);
            w.Put(x); w.Put(y); w.Put(z);
            float yawNorm = yaw % 360f;
            if (yawNorm < 0f) yawNorm += 360f;
            w.Put((ushort)(yawNorm / 360f * 65535f));
            w.Put((sbyte)Math.Clamp(pitch, -90f, 90f));
            w.Put((byte)state);
            w.Put(flags);
            w.Put((byte)Math.Clamp((int)(health * 255f + 0.5f), 0, 255));
        }
    }

    /// <summary>A client's picture of one guard. The host decides everything; this only holds
    /// what the last snapshot brought.</summary>
    public sealed class RemoteGuard
    {
        public int Id;
        public readonly RemotePlayer Body;
        public GuardState State;
        public float Health;
        public bool Hurt;
        public bool Aiming;

        public RemoteGuard(int id)
        {
            Id = id;
            Body = new RemotePlayer { Id = GuardRules.FxSourceBase + id, Name = GuardRules.Name, Held = GuardRules.Weapon };
        }
    }
}
