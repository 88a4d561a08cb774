using System.Collections.Generic;
using UnityEngine;
using GaldaLix.Shared;

namespace GaldaLix.Client
{
    /// <summary>
    /// Where a weapon is held, per weapon: a shift of the main hand, an optional
    /// re-aimed grip axis and an optional trigger point, plus the hip-carry turn
    /// and shift and the hand cup values. A weapon without an entry falls back to
    /// this file's base values.
    /// </summary>
    public static class GripDefs
    {
        public struct Def
        {
            // Zero fields leave the base values: no shift, the rig's own axis and trigger.
            public Vector3 MainShift;
            public Vector3 MainAxis;
            public Vector3 Trigger;
        }

        /// <summary>When set, every pistol takes the base cup values.</summary>
        public static bool PistolCupForAll;

        /// <summary>When set, every fist keeps the base fist values.</summary>
        public static bool FistForAll;

        /// <summary>Per-weapon overrides, checked before the built-in values.</summary>
        public static readonly Dictionary<ItemId, Def> Override = new Dictionary<ItemId, Def>();

        public static Vector3 PistolSupport = new Vector3(0f, -0.046f, -0.02f);
        public static Vector3 PistolSupportKnuckle = new Vector3(1f, 0f, 0f);
        public static float PistolSupportCant = 6f;
        public static float PistolCupYaw = -15f;
        public static float PistolCupAlong = 0.78f;
        public static float PistolCupDrop = -0.03f;

        public static readonly Dictionary<ItemId, Vector3> HipTurnOverride = new Dictionary<ItemId, Vector3>();
        public static readonly Dictionary<ItemId, Vector3> HipShiftOverride = new Dictionary<ItemId, Vector3>();

        public static float FistAlong = 0.82f;
        public static float FistDiagonal = 0f;
        public static float ForeEndDiagonal = 65f;
        public static float ForeEndPalmAngle = 215f;
        public static float ForeEndAlong = 0.6f;
        public static float ForeEndSearch = 0f;
        public static float LegacyForeEndDiagonal = -60f;
        public static Vector3 ForeEndKnuckle = new Vector3(0.85f, -0.55f, 0f);

        /// <summary>The grip definition for <paramref name="item"/>: an override if one
        /// is set, else the built-in one — most of which apply only to the real meshes.</summary>
        public static Def Of(ItemId item)
        {
            Def d;
            if (Override.TryGetValue(item, out d)) return d;

            bool real = WeaponAnchors.GetReal(item) != null && WeaponAnchors.UseReal;
            switch (item)
            {
                case ItemId.Rifle:
                    if (real) return new Def
                    {
                        MainShift = new Vector3(0f, -0.030f, +0.012f),
                        MainAxis  = new Vector3(0f, 0.42f, 0.91f),
                    };
                    break;
                case ItemId.Smg:
                    if (real) return new Def { MainShift = new Vector3(0f, 0.01f, -0.02f) };
                    break;
                case ItemId.MachineGun:
                    if (real) return new Def { MainShift = new Vector3(0f, 0.01f, -0.01f) };
                    break;
                case ItemId.DrumSmg:
                    if (real) return new Def
                    {
                        MainShift = new Vector3(0f, 0.02f, 0f),
                        Trigger   = new Vector3(0f, -0.042f, -0.09f),
                    };
                    break;
                case ItemId.PipeShotgun:
                    if (real) return new Def { MainShift = new Vector3(0f, 0.01f, 0.02f) };
                    break;
                case ItemId.Crossbow:
                    if (real) return new Def { MainShift = new Vector3(0f, 0.03f, -0.02f) };
                    break;
                case ItemId.RocketLauncher:
                    if (real) return new Def { MainShift = new Vector3(0f, -0.010f, -0.010f) };
                    break;
                case ItemId.HeavyPistol:
                    return new Def { MainShift = new Vector3(0f, 0f, 0.02f) };
                case ItemId.Pistol:
                    // The real pistol keeps the base hold; the procedural one is shifted.
                    if (real) return default(Def);
                    return new Def { MainShift = new Vector3(0f, 0.01f, 0.03f) };
                case ItemId.AssaultRifle:
                    if (real) return new Def { MainShift = new Vector3(0f, 0.01f, 0.015f) };
                    break;
                case ItemId.PipeGun:
                    if (real) return new Def { MainShift = new Vector3(0f, 0f, 0.01f) };
                    break;
            }
            return default(Def);
        }

        /// <summary>The main hand's point and grip axis for <paramref name="item"/>,
        /// starting from the rig's own grip and axis.</summary>
        public static void Main(ItemId item, Vector3 grip, Vector3 axis, out Vector3 point, out Vector3 gripAxis)
        {
            Def d = Of(item);
            point = grip + d.MainShift;
            gripAxis = d.MainAxis.sqrMagnitude > 1e-6f ? d.MainAxis.normalized : axis;
        }

        /// <summary>How far the support hand may slide along the weapon.</summary>
        public static float SupportSlide(ItemId item)
        {
            switch (item)
            {
                case ItemId.Rifle:      return 0.14f;
                case ItemId.MachineGun: return 0.16f;
                case ItemId.Crossbow:   return 0.10f;
                default:                return 0.11f;
            }
        }

        /// <summary>The left hand's rest point on a pistol; on the real pistol it sits
        /// a little lower.</summary>
        public static Vector3 PistolSupportOf(ItemId item)
        {
            if (item == ItemId.Pistol && RealWeapons.Has(ItemId.Pistol))
            {
                return PistolSupport + new Vector3(0f, -0.008f, 0f);
            }
            return PistolSupport;
        }

        /// <summary>The hip-carry turn, in degrees.</summary>
        public static Vector3 HipTurn(ItemId item)
        {
            Vector3 turn, shift;
            Hip(item, out turn, out shift);
            return turn;
        }

        /// <summary>The hip-carry shift.</summary>
        public static Vector3 HipShift(ItemId item)
        {
            Vector3 turn, shift;
            Hip(item, out turn, out shift);
            return shift;
        }

        private static void Hip(ItemId item, out Vector3 turn, out Vector3 shift)
        {
            turn = shift = Vector3.zero;
            switch (item)
            {
                case ItemId.Pistol:
                    turn = new Vector3(7.5f, 12f, 12f);
                    shift = new Vector3(-0.04f, 0.04f, 0f);
                    break;
                case ItemId.Crossbow:
                    turn = new Vector3(6f, 12f, 4.5f);
                    shift = new Vector3(-0.04f, 0.04f, 0f);
                    break;
                case ItemId.Rifle:
                    turn = new Vector3(3f, 0f, -7f);
                    shift = Vector3.zero;
                    break;
                case ItemId.Smg:
                    turn = new Vector3(6f, 12f, 7.5f);
                    shift = new Vector3(-0.04f, 0.04f, 0f);
                    break;
                case ItemId.HeavyPistol:
                    turn = new Vector3(7.5f, 12f, 12f);
                    shift = new Vector3(-0.04f, 0.04f, 0f);
                    break;
                case ItemId.FlareGun:
                    turn = new Vector3(6f, 13.5f, 10.5f);
                    shift = new Vector3(-0.04f, 0.04f, 0f);
                    break;
                case ItemId.AssaultRifle:
                    turn = new Vector3(4f, 5f, -2f);
                    shift = new Vector3(-0.01f, 0.01f, 0f);
                    break;
                case ItemId.MachineGun:
                    turn = new Vector3(6f, 9f, 10.5f);
                    shift = new Vector3(0.04f, 0.04f, 0f);
                    break;
                case ItemId.PipeGun:
                    turn = new Vector3(-9f, 0f, 12f);
                    shift = Vector3.zero;
                    break;
                case ItemId.RocketLauncher:
                    turn = new Vector3(9f, 6f, 3f);
                    shift = new Vector3(-0.04f, 0.04f, 0f);
                    break;
                case ItemId.DrumSmg:
                    turn = new Vector3(6f, 3f, 6f);
                    shift = new Vector3(0.02f, 0.02f, 0f);
                    break;
                case ItemId.PipeShotgun:
                    turn = new Vector3(6f, 12f, 3f);
                    shift = new Vector3(-0.025f, 0f, 0f);
                    break;
            }
            Vector3 t;
            if (HipTurnOverride.TryGetValue(item, out t)) turn = t;
            Vector3 s;
            if (HipShiftOverride.TryGetValue(item, out s)) shift = s;
        }

        /// <summary>How a fist closes on a tool's handle: the diagonal, in degrees, and
        /// how far along the handle it sits.</summary>
        public static void Fist(ItemId item, out float diagonal, out float along)
        {
            diagonal = FistDiagonal;
            along = FistAlong;
            if (FistForAll) return;

            switch (item)
            {
                case ItemId.Hatchet:
                    diagonal = 25f;
                    along = 0.82f;
                    break;
                case ItemId.StoneHatchet:
                    diagonal = 0f;
                    along = 0.82f;
                    break;
                case ItemId.Machete:
                case ItemId.Hammer:
                case ItemId.HeavyAxe:
                case ItemId.StoneCrusher:
                    diagonal = 0f;
                    along = 0.82f;
                    break;
                default:
                    diagonal = 0f;
                    along = 0.86f;
                    break;
            }
        }

        /// <summary>How the hand cups a pistol: yaw, position along the grip and drop.
        /// The heavy pistol and the real pistol have their own values.</summary>
        public static void PistolCup(ItemId item, out float yaw, out float along, out float drop)
        {
            if (item == ItemId.HeavyPistol && !PistolCupForAll)
            {
                yaw = 0f; along = 0.88f; drop = 0f;
                return;
            }
            if (item == ItemId.Pistol && !PistolCupForAll && RealWeapons.Has(ItemId.Pistol))
            {
                yaw = 15f;
                along = 0.74f;
                drop = -0.04f;
                return;
            }
            yaw = PistolCupYaw; along = PistolCupAlong; drop = PistolCupDrop;
        }

        /// <summary>Where the trigger finger goes: the weapon's own point if it has one,
        /// else the rig's <see cref="WeaponRig.TriggerPoint"/>.</summary>
        public static Vector3 TriggerOf(ItemId item, WeaponRig rig)
        {
            Def d = Of(item);
            return d.Trigger != Vector3.zero ? d.Trigger : rig.TriggerPoint;
        }

        public static Vector3 MainShift(ItemId item)
        {
            return Of(item).MainShift;
        }

        public static Vector3 MainAxis(ItemId item, Vector3 axis)
        {
            Def d = Of(item);
            return d.MainAxis.sqrMagnitude > 1e-6f ? d.MainAxis.normalized : axis;
        }
    }
}
