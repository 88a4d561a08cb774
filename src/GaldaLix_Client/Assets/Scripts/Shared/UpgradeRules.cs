using System.Collections.Generic;

namespace GaldaLix.Shared
{
    /// <summary>Pure decision logic for structure grade-upgrades, kept Unity-free so the
    /// same checks can run on both sides of the connection.</summary>
    public static class UpgradeRules
    {
        /// <summary>The single grade step a structure of this kind can move to from its
        /// current grade. Empty if the kind isn't upgradable or is already at the top grade.</summary>
        public static List<BuildGrade> Targets(StructureKind k, BuildGrade current)
        {
            var list = new List<BuildGrade>();
            if (!StructureDefs.CanUpgrade(k)) return list;
            if ((byte)current < 4) list.Add((BuildGrade)((byte)current + 1));
            return list;
        }

        /// <summary>Re-validates one requested step: must be exactly one grade above
        /// current, the kind must be upgradable, and target can't run past the top grade.
        /// Any other target (same grade, downgrade, or skipping a tier) is refused.</summary>
        public static bool Allowed(StructureKind k, BuildGrade current, BuildGrade target)
            => StructureDefs.CanUpgrade(k)
            && (byte)target == (byte)((byte)current + 1)
            && (byte)target <= 4;

        /// <summary>Materials owed for the step into the given target grade (delegates to
        /// StructureDefs so build cost and upgrade cost stay defined in one place).</summary>
        public static ItemCost[] Cost(StructureKind k, BuildGrade target)
            => StructureDefs.UpgradeCost(k, target);
    }

    /// <summary>Rules for an aimed interactable: which kinds get the USE button.</summary>
    public static class PromptRules
    {
        public static bool UseButton(UseTarget t, bool aimed, bool inReach = true)
        {
            if (!aimed || !inReach) return false;
            switch (t)
            {
                case UseTarget.Usable:
                case UseTarget.Door:
                case UseTarget.Water:
                case UseTarget.Stuck:
                case UseTarget.Bush:
                    return true;
                default:
                    return false;
            }
        }
        public static bool PromptTappable(UseTarget t, bool aimed, bool pointerAvailable)
            => pointerAvailable && UseButton(t, aimed);

        public static bool AllowedInBuildMode(UseTarget t)
            => t == UseTarget.Door || t == UseTarget.Usable;
    }
}
