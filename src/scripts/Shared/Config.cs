namespace GaldaLix.Shared
{
    /// Shared between client and server: protocol version, tick rate, port.
    public static class GameConfig
    {
        public const string ConnectKey = "galdalix";
        public const int ProtocolVersion = 39;
        public const int DefaultPort = 7777;
        public const int MaxPlayers = 64;
        public const int TickRate = 20;
        public const float TickDt = 1f / TickRate;
        /// Snapshot broadcast interval in ticks.
        public const int SnapshotEveryTicks = 2;
        /// Cull radius for snapshots (interest management).
        public const float InterestRadius = 200f;
        /// Shots play a 3D cue out to this range.
        public const float HearShotRadius = 420f;
        public const float WorldHalfSize = 400f; // covers 800 m.
        public const float SeaLevel = 0f;
        public const float DayLengthSeconds = 20f * 60f;
        // Player capsule and movement.
        public const float PlayerRadius = 0.35f;
        public const float PlayerHeight = 1.8f;
        public const float EyeHeight = 1.6f;
        public const float CrouchHeight = 1.15f;
        public const float CrouchEyeHeight = 1.0f;
        public const float CrouchSpeed = 2.2f;
        public const float StepUp = 0.8f;
        public const float WalkSpeed = 4.5f;
        public const float SprintSpeed = 7.0f;
        public const float JumpSpeed = 6.6f;
        public const float Gravity = -15f;
        public const float InteractRange = 3.0f;
        public const float ContainerRange = 4.0f;
        /// Aim agreement tolerance: the cursor direction must be within this many degrees.
        public const float MaxAimDeviationDegrees = 35f;
        public const float BuildReach = 8f;
        public const float CupboardRadius = 30f;
        public const float NodeRespawnSeconds = 180f;
        public const float LootBagLifetime = 300f;
        public const float BagRespawnCooldown = 30f;
        public const int MaxCraftQueue = 10;
        public const float HungerPerSecond = 100f / (30f * 60f);
        public const float StarveDamagePerSecond = 1f;
        public const float PlayerMaxHp = 100;
    }
}
