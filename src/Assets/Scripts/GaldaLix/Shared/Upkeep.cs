using System.Collections.Generic;

namespace GaldaLix.Shared
{
    /// <summary>
    /// Universal upkeep. Each resource pools cupboard-claimed storage; the daily cost
    /// is the build cost of the claimed pieces (same tables) taxed by piece count.
    /// Also the decay timing of neglected pieces and the time readout.
    /// </summary>
    public static class Upkeep
    {
        public const int Slots = 12;
        public const float PeriodSeconds = 60f;
        public const float DaySeconds = 60f * 60f * 24f;
        public const float GraceSeconds = 600f;   // 10 minutes buffer
        public const float DecayNoticeRange = 6f;

        public static readonly ItemId[] Resources =
            { ItemId.Wood, ItemId.Stone, ItemId.MetalFragments, ItemId.Steel };

        // Pieces up to 15/50/125/beyond are taxed at 10/15/20/33%.
        public static readonly int[] BracketUpTo = { 15, 50, 125, int.MaxValue };
        public static readonly float[] BracketRate = { 0.10f, 0.15f, 0.20f, 0.333f };

        public static int ResourceIndex(ItemId item)
        {
            for (int i = 0; i < Resources.Length; i++)
                if (Resources[i] == item) return i;
            return -1;
        }

        public static bool Accepts(ItemId item) => ResourceIndex(item) >= 0;

        // Counts toward tax: graded structures plus openings.
        public static bool Counts(StructureKind k) => StructureDefs.IsGraded(k) || StructureDefs.InOpening(k);

        public static float TaxRate(int pieces)
        {
            if (pieces <= 0) return 0f;
            double raw = 0;
            int prev = 0;
            for (int i = 0; i < BracketUpTo.Length && prev < pieces; i++)
            {
                int upTo = System.Math.Min(pieces, BracketUpTo[i]);
                raw += (double)(upTo - prev) * BracketRate[i];
                prev = upTo;
            }
            return (float)(raw / pieces);
        }

        /// <summary>Add a build-table cost into a resource accumulator, optionally scaled.</summary>
        public static void AddBaseCost(StructureKind k, BuildGrade g, float[] into, float scale = 1f)
        {
            var cost = StructureDefs.IsGraded(k) ? StructureDefs.UpgradeCost(k, g) : StructureDefs.Cost(k);
            if (cost == null)
                return;
            foreach (ItemCost c in cost)
            {
                int i = ResourceIndex(c.Item);
                if (i >= 0) into[i] += c.Count * scale;
            }
        }

        /// <summary>
        /// Which resource covers a build — the priciest resource in its base cost.
        /// None when the piece has no resource cost.
        /// </summary>
        public static ItemId Needs(StructureKind k, BuildGrade g)
        {
            var acc = new float[Resources.Length];
            AddBaseCost(k, g, acc, 1f);
            int pick = -1;
            for (int i = 0; i < acc.Length; i++)
            {
                if (acc[i] <= 0f)
                    continue;
                if (pick < 0 || i > pick) pick = i; // Resources are ladder-ordered: later = pricier
            }
            return pick >= 0 ? Resources[pick] : ItemId.None;
        }

        /// <summary>Daily pool charge when these pieces are claimed.</summary>
        public static int[] DailyCost(IReadOnlyList<Structure> pieces)
        {
            var acc = new float[Resources.Length];
            int count = 0;
            foreach (Structure s in pieces)
                if (Counts(s.Kind))
                    count++;
            float rate = TaxRate(count);
            foreach (Structure s in pieces)
                if (Counts(s.Kind))
                    AddBaseCost(s.Kind, s.Grade, acc, rate);
            var charge = new int[Resources.Length];
            for (int i = 0; i < charge.Length; i++)
                charge[i] = (int)System.Math.Ceiling(acc[i] - 0.0001f);
            return charge;
        }

        /// <summary>Sum a cupboard's storage by resource.</summary>
        public static int[] Stored(Inventory storage)
        {
            var stored = new int[Resources.Length];
            if (storage == null)
                return stored;
            for (int i = 0; i < stored.Length; i++)
                stored[i] = storage.CountOf(Resources[i]);
            return stored;
        }

        /// <summary>
        /// Seconds until the first resource runs out at this daily rate, or -1 when
        /// there's no cost at all (unlimited).
        /// </summary>
        public static double ProtectedSeconds(int[] daily, int[] stored)
        {
            double most = double.MaxValue;
            bool any = false;
            for (int i = 0; i < daily.Length; i++)
            {
                if (daily[i] <= 0)
                    continue;
                any = true;
                most = System.Math.Min(most, (double)stored[i] / daily[i] * DaySeconds);
            }
            return any ? most : -1d;
        }

        /// <summary>
        /// Rot window in hours once upkeep is neglected: openings by their own kind,
        /// everything else by grade (wood 6h / stone 10h / metal 16h / steel 24h).
        /// </summary>
        public static float DecayHours(StructureKind k, BuildGrade g)
        {
            switch (k)
            {
                case StructureKind.Door:
                    return 6f;
                case StructureKind.MetalDoor:
                    return 16f;
                case StructureKind.ArmoredDoor:
                    return 24f;
                case StructureKind.DoubleDoor:
                case StructureKind.Shutters:
                    return 6f;
                case StructureKind.DoubleMetalDoor:
                case StructureKind.WindowBars:
                case StructureKind.Embrasure:
                    return 16f;
                case StructureKind.GarageDoor:
                    return 24f;
                default:
                    return g switch
                    {
                        BuildGrade.Wood => 6f,
                        BuildGrade.Stone => 10f,
                        BuildGrade.Metal => 16f,
                        BuildGrade.Steel => 24f,
                        _ => 2f
                    };
            }
        }

        /// <summary>Decay damage over a real-time window.</summary>
        public static float DecayDamage(StructureKind k, BuildGrade g, float seconds)
            => StructureDefs.MaxHp(k, g) * seconds / (DecayHours(k, g) * 3600f);

        public static string FormatTime(double seconds, bool compact = false)
        {
            if (seconds < 0d)
                return "∞";
            long tm = (long)(seconds / 60d);
            long days = tm / 1440;
            long hours = (tm / 60) % 24;
            long mins = tm % 60;
            if (compact)
            {
                if (tm < 600)
                {
                    if (tm < 60)
                        return System.Math.Max(mins, (long)(seconds > 0d ? 1 : 0)) + "м";
                    return (tm / 60) + "ч " + mins + "м";
                }
                return (tm / 60) + "ч";
            }
            if (days > 0)
                return days + "д " + hours + "ч";
            if (hours > 0)
                return hours + "ч " + mins + "м";
            return System.Math.Max(mins, (long)(seconds > 0d ? 1 : 0)) + "м";
        }
    }
}
