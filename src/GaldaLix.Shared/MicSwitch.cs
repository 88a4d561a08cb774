namespace GaldaLix.Shared
{
    /// <summary>The mic button: held to talk, toggled, or open with a press latching it shut.
    /// Platform-agnostic.</summary>
    public sealed class MicSwitch
    {
        public MicMode Mode;
        /// <summary>Toggle and Open state.</summary>
        public bool Latched;
        private bool _was;

        /// <summary>Feed once per frame with whether the button is pressed. Returns whether
        /// the radio is transmitting this frame.</summary>
        public bool Update(bool pressed)
        {
            bool edge = pressed && !_was;
            _was = pressed;
            switch (Mode)
            {
                case MicMode.Toggle:
                    if (edge) Latched = !Latched;
                    return Latched;
                case MicMode.Open:
                    if (edge) Latched = !Latched;
                    return !Latched;
                default:
                    Latched = false;
                    return pressed;
            }
        }

        /// <summary>True in Open mode: talking and background noise both ride the wire, so
        /// the voice path must gate.</summary>
        public bool NeedsVoiceGate => Mode == MicMode.Open;

        /// <summary>Switching modes clears any latch.</summary>
        public void SetMode(MicMode m)
        {
            if (m == Mode) return;
            Mode = m;
            Latched = false;
        }

        /// <summary>Where the Open gate sits for a threshold in 0..1: the minimum level runs
        /// from 0.003 up to 0.063 and the ratio from 1.8 up to 4.4. Continuous so the slider
        /// has no dead ranges, and never at 0.</summary>
        public static void GateFor(float threshold, out float minLevel, out float ratio)
        {
            threshold = threshold < 0f ? 0f : threshold > 1f ? 1f : threshold;
            minLevel = 0.003f + 0.06f * threshold * (float)System.Math.Sqrt(threshold);
            ratio = 1.8f + 2.6f * threshold;
        }
    }
}
