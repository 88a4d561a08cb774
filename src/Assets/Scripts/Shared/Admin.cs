namespace GaldaLix.Shared
{
    // Developer posture + god tools: switches and fixed give-buttons for the admin panel.
    public static class Admin
    {
        // The kill tool's reach around the admin.
        public const float KillRadius = 60f;

        // Give buttons never hand over more than this.
        public const int MaxGive = 1000;

        // Vehicle spawn cap, so the spawn button cannot cover the island in vehicles.
        public const int MaxVehicles = 20;

        // Noclip speeds: normal and sprinting.
        public const float FlySpeed = 9f;
        public const float FlySprintSpeed = 28f;

        // The amounts the give buttons fire. Fixed numbers rather than a text box.
        public static readonly int[] GiveAmounts = { 1, 10, 100, 1000 };

        // Player flag bits.
        public const byte FlagAdmin = 1;
        public const byte FlagGod = 2;
        public const byte FlagFly = 4;
    }
}
