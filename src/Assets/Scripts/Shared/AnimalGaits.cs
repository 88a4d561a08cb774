using System;

namespace GaldaLix.Shared
{
    public static class AnimalGaits
    {
        // Gait names are the animal clip keys: walk, walkslow, trot, run, sprint ascending.
        public static bool IsGait(string n)
            => n == "walk" || n == "walkslow" || n == "trot" || n == "run" || n == "sprint";

        // Picks the two gaits a speed blends between and the weight toward the second one.
        // At or below the slowest gait the clip just plays slower; past the top gait it holds there.
        // Rate is speed over the ground speed one cycle of the blend covers.
        public static void Pick(Gait[] gaits, bool hasTrot, float speed,
            out int a, out int b, out float blend, out float rate)
        {
            int n = gaits.Length;
            a = b = 0; blend = 0f;
            if (speed >= gaits[n - 1].Speed) { a = b = n - 1; }
            else if (speed > gaits[0].Speed)
            {
                int i = 0;
                while (i < n - 2 && speed >= gaits[i + 1].Speed) i++;
                a = i; b = i + 1;
                // walkslow to walk, and walk straight to run or sprint without a trot, are solved
                // for the exact ground speed; every other pair eases over the middle of the step.
                float f = MathF.Log(speed / gaits[a].Speed)
                        / MathF.Log(gaits[b].Speed / gaits[a].Speed);
                string na = gaits[a].Name, nb = gaits[b].Name;
                bool k = na == "walkslow" && nb == "walk",
                    t = !hasTrot && na == "walk" && (nb == "run" || nb == "sprint");
                blend = k | t ? Solve(gaits[a], gaits[b], speed) : Smooth(0.32f, 0.68f, f);
            }
            rate = speed / MathF.Max(0.01f, Covered(gaits[a], gaits[b], blend));
        }

        // Ground speed one cycle of a blend pair moves us.
        public static float Covered(Gait a, Gait b, float blend)
        {
            float cyc = Lerp(1f / a.Length, 1f / b.Length, blend);
            return Lerp(a.Speed * a.Length, b.Speed * b.Length, blend) * cyc;
        }

        // How fast a blend pair cycles at `rate` full clock speed.
        public static float CycleRate(Gait a, Gait b, float blend, float rate)
            => Lerp(1f / a.Length, 1f / b.Length, blend) * rate;

        // The weight that lands the pair on a speed.
        static float Solve(Gait a, Gait b, float speed)
        {
            float lo = 0, hi = 1;
            for (int i = 0; i < 24; i++)
            {
                float m = (lo + hi) * 0.5f;
                if (Covered(a, b, m) < speed) lo = m; else hi = m;
            }
            return (lo + hi) * 0.5f;
        }
        static float Lerp(float a, float b, float t) => a + (b - a) * t;
        // Smoothstep: zero rate of weight change at both ends of the window.
        static float Smooth(float e0, float e1, float v)
        {
            float t = Math.Clamp((v - e0) / (e1 - e0), 0, 1);
            return t * t * (3f - 2f * t);
        }

        /// <summary>A named gait and the ground speed its own cycle covers.</summary>
        public struct Gait
        {
            public string Name; public float Speed; public float Length;
            public Gait(string name, float speed, float length) { Name = name; Speed = speed; Length = length; }
        }
    }
}
