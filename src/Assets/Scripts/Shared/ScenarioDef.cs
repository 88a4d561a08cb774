namespace GaldaLix.Shared
{
    // The settings a session's world is played under. There is one scenario so far, the
    // default one, so Current is simply that.
    public sealed class ScenarioDef
    {
        // Healing by a player's home: how near (in metres) counts as being back there.
        public sealed class HealRule
        {
            public double Radius = 10d;
        }

        public readonly HealRule Heal = new HealRule();

        public static ScenarioDef Current { get; } = new ScenarioDef();
    }
}
