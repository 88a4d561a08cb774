using GaldaLix.Shared;

namespace GaldaLix.Client
{
    // How a blow of each swing style lands on the first-person view: the camera's roll, the
    // hit-stop that freezes the swing at contact, and the kick back along the tool.
    public static class SwingPoses
    {
        public readonly struct Swing
        {
            public readonly float Roll, HitStop, Kick;
            public Swing(float roll, float hitStop, float kick) { Roll = roll; HitStop = hitStop; Kick = kick; }
        }

        // Heavier styles hold longer at contact and kick harder; a cut rolls the view with it.
        public static Swing For(SwingStyle style) => style switch
        {
            SwingStyle.Punch => new Swing(1.2f, 0.035f, 0.012f),
            SwingStyle.Bash => new Swing(1.8f, 0.06f, 0.02f),
            SwingStyle.Chop => new Swing(2.5f, 0.06f, 0.022f),
            SwingStyle.Pick => new Swing(1.5f, 0.07f, 0.028f),
            SwingStyle.Tap => new Swing(0.8f, 0.03f, 0.01f),
            SwingStyle.Slash => new Swing(3.5f, 0.035f, 0.012f),
            SwingStyle.Heavy => new Swing(3f, 0.075f, 0.025f),
            SwingStyle.Thrust => new Swing(0.4f, 0.045f, 0.03f),
            SwingStyle.Overhead => new Swing(1.2f, 0.08f, 0.03f),
            SwingStyle.Stab => new Swing(0.6f, 0.03f, 0.015f),
            SwingStyle.Saw => new Swing(0.3f, 0f, 0.006f),
            _ => new Swing(1.5f, 0.05f, 0.018f),
        };
    }
}
