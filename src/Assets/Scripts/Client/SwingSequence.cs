using System.Collections.Generic;

namespace GaldaLix.Client
{
    // Each player's run of swings: a swing that starts soon after the last one ended carries on
    // the combo (forehand, backhand, forehand...), a later one starts it again. Counted from the
    // swings' start times and lengths alone, so the own view and the own puppet agree even when
    // the puppet's echo of a swing comes after the next swing began.
    public static class SwingSequence
    {
        public const double Gap = 0.45;
        struct Run { public double Start, End; public int Index; }
        static readonly Dictionary<int, List<Run>> Runs = new Dictionary<int, List<Run>>();

        // The swing's place in its player's combo; the same swing begun twice answers the same.
        public static int Begin(int player, double startAt, float length)
        {
            if (!Runs.TryGetValue(player, out var runs)) Runs[player] = runs = new List<Run>();
            Run before = default;
            bool has = false;
            foreach (var r in runs)
            {
                if (System.Math.Abs(r.Start - startAt) < 1e-3) return r.Index;
                if (r.Start < startAt && (!has || r.Start > before.Start)) { before = r; has = true; }
            }
            int index = has && startAt - before.End <= Gap ? before.Index + 1 : 0;
            runs.Add(new Run { Start = startAt, End = startAt + length, Index = index });
            if (runs.Count > 4) runs.RemoveAt(0);
            return index;
        }

        public static bool Backhand(int index) => (index & 1) == 1;

        public static void Forget(int player) => Runs.Remove(player);
    }
}
