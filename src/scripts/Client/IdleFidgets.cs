/*
 * Holds a fixed catalog of idle fidgets: short, single-shot motions layered on the held item's
 * stance pose. The static constructor builds every entry once through Add, which files each entry
 * both in a flat list and in a list for its FidgetClass. ClassOf sorts an item into a class:
 * firearms by their rig's reload style and grip spacing, the bow and rock directly, and everything
 * else by its view pose's action. Find then searches only that class's list by name. Firearm
 * entries may also carry a Hands builder that makes a support-hand ReloadClip from the weapon's
 * rig and anchor points.
 */
using System;
using System.Collections.Generic;
using GaldaLix.Shared;
using UnityEngine;

namespace GaldaLix.Client
{
    // Creature fidgets for the idle arms — single-shot actions played over the stance's own pose.
    // One catalog, grouped by the class of item held: Find(name, item) looks a fidget up by name among
    // those that fit the item.
    public static class IdleFidgets
    {
        /// <summary>
        /// The action an entry performs. Several entries share Turn, and the three bare-hand
        /// entries all use Hands.
        /// </summary>
        public enum FidgetKind : byte
        {
            Turn,
            MagCheck,
            Chamber,
            Breech,
            Touch,
            Flip,
            Thumb,
            Toss,
            Hands,
            Pluck
        }

        /// <summary>
        /// The class of item held, which keys the catalog. ClassOf returns None for items that get
        /// no fidget, and the constructor files no entry under None, so For(None) yields the shared
        /// empty list.
        /// </summary>
        public enum FidgetClass : byte
        {
            None,
            Rifle,
            Pistol,
            Shotgun,
            Bow,
            Crossbow,
            Launcher,
            Melee,
            Unarmed,
            Rock,
            Held
        }

        /// <summary>
        /// One catalog entry. Most tracks and curves are keyed on a 0..1 timeline, with Length kept
        /// as a separate value. Entries set only the tracks they need; the rest stay empty.
        /// </summary>
        public sealed class Fidget
        {
            /// <summary>
            /// Find compares this with exact string equality. Within each class, every name in the
            /// catalog is distinct.
            /// </summary>
            public string Name;
            public FidgetClass Class;
            public FidgetKind Kind;

            /// <summary>
            /// Descriptive text about where the motion came from. The default applies to every
            /// entry that doesn't override it.
            /// </summary>
            public string Source = "hand-keyed";
            /// <summary>
            /// Every catalog entry overrides this default; the values run from 2.4 to 4.4.
            /// </summary>
            public float Length = 3f;
            /// <summary>
            /// Left at 1 unless overridden; the catalog uses 0.7, 0.8 and 1.2.
            /// </summary>
            public float Odds = 1f;
            /// <summary>
            /// The two flags are independent: saw_look sets OneHand false and TwoHand true, while
            /// tool_weigh sets TwoHand and keeps the default OneHand true, so both can be true at
            /// once.
            /// </summary>
            public bool OneHand = true;
            public bool TwoHand;
            /// <summary>
            /// The held item's offset over time. The first vector is a position and the second a
            /// rotation. Every entry that keys Move starts at zero and returns to zero position, so
            /// it leaves and rejoins the stance pose. pistol_flip ends its rotation at -360, one
            /// full turn, instead of 0.
            /// </summary>
            public readonly FidgetTrack Move = new FidgetTrack();
            /// <summary>
            /// A 0..1 weight for the left hand leaving the grip. pistol_inspect and pistol_flip key
            /// it, and both ramp back to 0 before the end.
            /// </summary>
            public readonly ReloadClip.Curve LeftAway = new ReloadClip.Curve();
            public readonly ReloadClip.Curve RightAway = new ReloadClip.Curve();
            /// <summary>
            /// A position that goes with LeftAway; no catalog entry overrides the default.
            /// </summary>
            public Vector3 LeftAwayAt = new Vector3(-0.16f, -0.46f, 0.22f);
            /// <summary>
            /// Keyed only by pistol_flip, from 0.25 to 0.60, inside the 0.25..0.63 window where its
            /// RightAway is up.
            /// </summary>
            public readonly FidgetTrack RightFree = new FidgetTrack();
            public float FreeCurl = 0.35f;
            /// <summary>
            /// Keyed only by rock_toss: it rises from 0.21 to 0.26 and falls from 0.53 to 0.58,
            /// around the Toss track's 0.20..0.53 span.
            /// </summary>
            public readonly ReloadClip.Curve Open = new ReloadClip.Curve();
            /// <summary>
            /// The rock's own motion during rock_toss, separate from the hand's Move.
            /// </summary>
            public readonly FidgetTrack Toss = new FidgetTrack();
            /// <summary>
            /// Face, Reach and Along are keyed only by tool_thumb.
            /// </summary>
            public readonly ReloadClip.Curve Face = new ReloadClip.Curve();
            public readonly ReloadClip.Curve Reach = new ReloadClip.Curve();
            public readonly ReloadClip.Curve Along = new ReloadClip.Curve();
            /// <summary>
            /// Set only on pistol_flip.
            /// </summary>
            public bool AboutMiddle;
            /// <summary>
            /// Keyed only by bow_pluck.
            /// </summary>
            public readonly ReloadClip.Curve Draw = new ReloadClip.Curve();

            // the free hands' tracks, set per fidget
            public HandTrack HandR;
            /// <summary>
            /// Only Unarmed entries assign hand tracks. hand_one sets only HandR, so its HandL
            /// stays null.
            /// </summary>
            public HandTrack HandL;

            // The fidget's own hand clip for the weapon it plays on, or null when it has none.
            // Set per fidget at table build.
            public Func<WeaponRig, GunAnchors, ReloadClip> Hands;
        }

        /// <summary>
        /// Points on a firearm that the hand builders use as targets. MagCheck reads Handgun, Mag,
        /// MagBase, Main and, through its anchor map, Muzzle, Port, Cover, Slide and Rest. Chamber
        /// reads Handgun and HasCover.
        /// </summary>
        public struct GunAnchors
        {
            public Vector3 Rest; // support hand on its grip
            public Vector3 Mag; // on the magazine
            /// <summary>
            /// MagCheck takes MagBase minus Mag as the offset from the Mag anchor to the seated
            /// magazine.
            /// </summary>
            public Vector3 MagBase; // seated magazine
            public Vector3 Slide;
            public Vector3 Cover; // belt or loading gate
            public Vector3 Port; // tube magazine port or chamber
            public Vector3 Muzzle;
            /// <summary>
            /// Passed as the main pose when MagCheck imports the rifle reload track.
            /// </summary>
            public Pose Main;
            public Pose Support;
            public bool Handgun;
            public bool HasMag;
            public bool HasSlide;
            public bool HasCover;
            public bool HasCylinder;
        }

        /// <summary>
        /// A small lateral spacing shared by three places. RubHand uses it as each hand's mirrored
        /// x, so the right hand sits at +0.032 and the left at -0.032. bow_inspect uses it as an x
        /// offset, and bow_pluck uses it as a y offset.
        /// </summary>
        public const float RubGap = 0.032f;

        /// <summary>
        /// Each class list keeps entries in Add order, which is the order the static constructor
        /// runs. Find returns the first name match in that order.
        /// </summary>
        private static readonly Dictionary<FidgetClass, List<Fidget>> ByClass = new Dictionary<FidgetClass, List<Fidget>>();
        private static readonly List<Fidget> All = new List<Fidget>();
        /// <summary>
        /// One shared empty list that For returns for any class with no entries.
        /// </summary>
        private static readonly List<Fidget> None = new List<Fidget>();
        /// <summary>
        /// All entries across every class, in Add order.
        /// </summary>
        public static IReadOnlyList<Fidget> List => All;
        /// <summary>
        /// Returns the class's own list, or the shared empty one when Add never created a list for
        /// that class.
        /// </summary>
        public static List<Fidget> For(FidgetClass c) => ByClass.TryGetValue(c, out var l) ? l : None;

        /// <summary>
        /// A linear search of only the item's class list. It returns null when the class has no
        /// entries or none matches the name. For example, Find("rifle_magcheck", pistol) returns
        /// null, because a pistol's class list holds "pistol_magcheck" instead.
        /// </summary>
        public static Fidget Find(string name, ItemId item)
        {
            foreach (var f in For(ClassOf(item))) if (f.Name == name) return f;
            return null;
        }

        /// <summary>
        /// The checks run in a fixed order: empty or sentinel item, firearm, bow, rock, then view
        /// pose. Firearms go by reload style. Rocket gives Launcher, Crossbow gives Crossbow, and
        /// Breech gives Pistol for handgun spacing or Shotgun otherwise. Any other style gives
        /// Pistol or Rifle, again by grip spacing.
        /// </summary>
        public static FidgetClass ClassOf(ItemId item)
        {
            // ItemId.None and ItemId.Count both count as bare hands.
            if (item == ItemId.None || item == ItemId.Count) return FidgetClass.Unarmed;
            if (Weapons.IsFirearm(item))
            {
                var rig = WeaponModels.Get(item)?.Rig;
                // A firearm with no model or no rig gets class None, and so no fidgets.
                if (rig == null) return FidgetClass.None;
                return rig.Style == ReloadStyle.Rocket ? FidgetClass.Launcher
                    : rig.Style == ReloadStyle.Crossbow ? FidgetClass.Crossbow
                    : rig.Style == ReloadStyle.Breech ? (IsHandgun(rig) ? FidgetClass.Pistol : FidgetClass.Shotgun)
                    : (IsHandgun(rig) ? FidgetClass.Pistol : FidgetClass.Rifle);
            }

            if (item == ItemId.Bow) return FidgetClass.Bow;
            if (item == ItemId.Rock) return FidgetClass.Rock;
            // Only items that aren't firearms, the bow or the rock reach this point.
            var p = ViewPoses.For(item);
            // Poses with NoHands get class None.
            if (p.NoHands) return FidgetClass.None;
            switch (p.Act)
            {
                case ViewPoses.Act.Stab:
                case ViewPoses.Act.Slash:
                case ViewPoses.Act.Chop:
                case ViewPoses.Act.Tap:
                    return FidgetClass.Melee;
                // A non-firearm pose that shoots gets class None. Any act not listed in this
                // switch falls to Held.
                case ViewPoses.Act.Shoot:
                    return FidgetClass.None;
                default:
                    return FidgetClass.Held;
            }
        }

        /// <summary>
        /// True when the support and grip points are within 0.06 units of each other, compared
        /// squared against 0.0036. For example, support at (0, 0.05, 0.03) from grip gives 0.0025 +
        /// 0.0009 = 0.0034, so it counts as a handgun. A null rig gives false.
        /// </summary>
        public static bool IsHandgun(WeaponRig rig) => rig != null && (rig.Support - rig.Grip).sqrMagnitude < 0.06f * 0.06f;

        /// <summary>
        /// A fixed list of eight item ids answer true; every other id, including new ones, answers
        /// false.
        /// </summary>
        public static bool HasEdge(ItemId id)
        {
            switch (id)
            {
                case ItemId.Hatchet:
                case ItemId.MetalHatchet:
                case ItemId.Machete:
                case ItemId.BoneKnife:
                case ItemId.Katana:
                case ItemId.Sword:
                case ItemId.StoneHatchet:
                case ItemId.HeavyAxe: return true;
                default: return false;
            }
        }

        // the catalog
        private static Fidget Add(Fidget f)
        {
            if (!ByClass.TryGetValue(f.Class, out var l)) ByClass[f.Class] = l = new List<Fidget>();
            l.Add(f);
            All.Add(f);
            return f;
        }

        /// <summary>
        /// A shorthand that keeps the key tables short.
        /// </summary>
        private static Vector3 V(float x, float y, float z) => new Vector3(x, y, z);

        /// <summary>
        /// Runs once, before IdleFidgets is first used. Lists are filled in source order, and the
        /// Hands delegates are assigned method groups of the builders further down.
        /// </summary>
        static IdleFidgets()
        {
            // ---------- rifles (and other long guns)
            var ri = Add(new Fidget { Name = "rifle_inspect", Class = FidgetClass.Rifle, Kind = FidgetKind.Turn, Length = 4.4f });
            // Each Key is (time, position offset, rotation). This entry tilts one way by 0.3,
            // holds, swings to the other side by 0.71, and settles to zero at 1.
            ri.Move.Key(0, V(0, 0, 0), V(0, 0, 0))
                .Key(0.14f, V(-0.045f, 0.045f, -0.010f), V(-5f, -9f, 28f))
                .Key(0.3f, V(-0.060f, 0.060f, -0.012f), V(-8f, -12f, 38f))
                .Key(0.42f, V(-0.056f, 0.057f, -0.012f), V(-7f, -11f, 35f))
                .Key(0.57f, V(-0.040f, 0.050f, 0.000f), V(-4f, -6f, -20f))
                .Key(0.71f, V(-0.036f, 0.046f, 0.000f), V(-5f, -5f, -27f))
                .Key(0.87f, V(-0.004f, 0.004f, 0), V(0, 0, 3))
                .Key(1.00f, V(0, 0, 0), V(0, 0, 0));
            // The timing mirrors the hand clip from MagCheck. The hold from 0.32 to 0.60 and the
            // small change at 0.63 line up with the long-gun clip's out, check, seat and catch
            // keys at 0.36 to 0.60.
            var ma = Add(new Fidget { Name = "rifle_magcheck", Class = FidgetClass.Rifle, Kind = FidgetKind.MagCheck, Length = 3.8f, Source = "Mixamo: Reloading Rifle While Standing (support hand to the magazine and back) + hand-keyed" });
            ma.Move.Key(0, V(0, 0, 0), V(0, 0, 0))
                .Key(0.2f, V(-0.05f, 0.06f, 0.015f), V(-7f, -10f, -22f))
                .Key(0.32f, V(-0.09f, 0.11f, 0.010f), V(-11f, -15f, -34f))
                .Key(0.50f, V(-0.088f, 0.108f, 0.010f), V(-10f, -14f, -32f))
                .Key(0.60f, V(-0.085f, 0.104f, 0.010f), V(-10f, -14f, -32f))
                .Key(0.63f, V(-0.083f, 0.098f, 0.010f), V(-8f, -13f, -31f))
                .Key(0.8f, V(-0.03f, 0.035f, 0.010f), V(-4f, -6f, -12f))
                .Key(1f, V(0, 0, 0), V(0, 0, 0));
            // rifle_magcheck and pistol_magcheck share this builder, which branches on
            // GunAnchors.Handgun.
            ma.Hands = MagCheck;
            // The hold from 0.2 to 0.6 covers the Chamber clip's slide motion, which runs from
            // 0.30 to 0.62.
            var ch = Add(new Fidget { Name = "rifle_chamber", Class = FidgetClass.Rifle, Kind = FidgetKind.Chamber, Length = 3.2f });
            ch.Move.Key(0, V(0, 0, 0), V(0, 0, 0))
                .Key(0.2f, V(-0.045f, 0.055f, 0), V(-6f, -10f, 30f))
                .Key(0.4f, V(-0.05f, 0.06f, 0), V(-7f, -11f, 34f))
                .Key(0.6f, V(-0.048f, 0.058f, 0), V(-6f, -10f, 32f))
                .Key(0.84f, V(-0.008f, 0.008f, 0), V(-1f, -1f, 4f))
                .Key(1f, V(0, 0, 0), V(0, 0, 0));
            // Shared with pistol_presscheck; Chamber chooses its motion from the anchors and the
            // rig style.
            ch.Hands = Chamber;

            // ---------- pistols and revolvers
            var pin = Add(new Fidget { Name = "pistol_inspect", Class = FidgetClass.Pistol, Kind = FidgetKind.Turn, Length = 3.6f });
            // the left hand leaves the grip for the inspect and comes back once the pistol is down
            pin.LeftAway.Add(0, 0).Add(0.12f, 1).Add(0.84f, 1).Add(0.98f, 0);
            // Rotation swings from +58 to -50 degrees about z, turning the pistol to show each
            // side before returning.
            pin.Move.Key(0, V(0, 0, 0), V(0, 0, 0))
                .Key(0.18f, V(-0.065f, 0.055f, -0.040f), V(-10f, -14f, 50f))
                .Key(0.38f, V(-0.068f, 0.060f, -0.040f), V(-12f, -14f, 58f))
                .Key(0.55f, V(-0.06f, 0.056f, -0.040f), V(-8f, -8f, -42f))
                .Key(0.72f, V(-0.058f, 0.052f, -0.040f), V(-10f, -10f, -50f))
                .Key(0.9f, V(-0.008f, 0.008f, -0.005f), V(-1f, -1f, 4f))
                .Key(1f, V(0, 0, 0), V(0, 0, 0));
            // The pistol variant holds from 0.18 to 0.60, matching the handgun branch of MagCheck,
            // where the magazine is out from 0.32 and reseated at 0.58 to 0.66.
            var pmc = Add(new Fidget { Name = "pistol_magcheck", Class = FidgetClass.Pistol, Kind = FidgetKind.MagCheck, Length = 3f });
            pmc.Move.Key(0, V(0, 0, 0), V(0, 0, 0))
                .Key(0.18f, V(-0.045f, 0.05f, -0.030f), V(-16f, -10f, -24f))
                .Key(0.50f, V(-0.048f, 0.052f, -0.030f), V(-18f, -11f, -26f))
                .Key(0.60f, V(-0.046f, 0.050f, -0.030f), V(-17f, -10f, -25f))
                .Key(0.63f, V(-0.044f, 0.044f, -0.030f), V(-15f, -10f, -24f))
                .Key(0.85f, V(-0.006f, 0.006f, -0.004f), V(-2f, -1f, -3f))
                .Key(1f, V(0, 0, 0), V(0, 0, 0));
            pmc.Hands = MagCheck;
            // The hold from 0.2 to 0.62 spans the handgun slide keys in Chamber, from 0.22 to
            // 0.62.
            var pch = Add(new Fidget { Name = "pistol_presscheck", Class = FidgetClass.Pistol, Kind = FidgetKind.Chamber, Length = 2.8f });
            pch.Move.Key(0, V(0, 0, 0), V(0, 0, 0))
                .Key(0.2f, V(-0.045f, 0.045f, -0.020f), V(-8f, -8f, 28f))
                .Key(0.62f, V(-0.048f, 0.048f, -0.020f), V(-9f, -9f, 31f))
                .Key(0.86f, V(-0.006f, 0.006f, -0.003f), V(-1f, -1f, 3f))
                .Key(1f, V(0, 0, 0), V(0, 0, 0));
            pch.Hands = Chamber;
            // Also flagged AboutMiddle, and given lower odds than the other pistol entries.
            var pfl = Add(new Fidget { Name = "pistol_flip", Class = FidgetClass.Pistol, Kind = FidgetKind.Flip, Length = 2.4f, AboutMiddle = true, Odds = 0.8f });
            pfl.LeftAway.Add(0, 0).Add(0.10f, 1).Add(0.80f, 1).Add(0.95f, 0);
            // The right hand lets go only from 0.29 to 0.58, while Move spins the gun from +10 to
            // -366 degrees between 0.25 and 0.67. The gun overshoots to -366, then settles at
            // -360, a full turn, so the end pose matches the start.
            pfl.RightAway.Add(0.25f, 0).Add(0.29f, 1).Add(0.58f, 1).Add(0.63f, 0);
            pfl.Move.Key(0, V(0, 0, 0), V(0, 0, 0))
                .Key(0.13f, V(-0.03f, -0.005f, -0.010f), V(4f, 0, 0))
                .Key(0.25f, V(-0.03f, -0.015f, -0.010f), V(10f, 0, 0))
                .Key(0.32f, V(-0.03f, 0.05f, 0.000f), V(-50f, 0, 0))
                .Key(0.44f, V(-0.03f, 0.12f, 0.000f), V(-190f, 0, -6))
                .Key(0.56f, V(-0.03f, 0.03f, -0.010f), V(-340f, 0, 0))
                .Key(0.61f, V(-0.03f, -0.002f, -0.010f), V(-360f, 0, 0))
                .Key(0.67f, V(-0.03f, -0.022f, -0.010f), V(-366f, 0, 0))
                .Key(0.84f, V(-0.004f, 0.0f, 0), V(-360f, 0, 0))
                .Key(1.00f, V(0, 0, 0), V(-360f, 0, 0));
            // It lifts the freed right hand 0.035 up at 0.32 and brings it back by 0.60.
            pfl.RightFree.Key(0.25f, V(0, 0, 0), V(0, 0, 0))
                .Key(0.32f, V(0, 0.035f, 0.010f), V(0, 0, 0))
                .Key(0.45f, V(0, 0.020f, 0.010f), V(0, 0, 0))
                .Key(0.60f, V(0, 0, 0), V(0, 0, 0));
            // Uses the same Breech builder as shotgun_breech.
            var pbr = Add(new Fidget { Name = "pistol_breech", Class = FidgetClass.Pistol, Kind = FidgetKind.Breech, Length = 3f });
            pbr.Move.Key(0, V(0, 0, 0), V(0, 0, 0))
                .Key(0.20f, V(-0.045f, 0.050f, -0.030f), V(-6f, -10f, -18f))
                .Key(0.60f, V(-0.047f, 0.052f, -0.030f), V(-7f, -11f, -20f))
                .Key(0.86f, V(-0.006f, 0.006f, -0.004f), V(-1f, -1f, -2f))
                .Key(1f, V(0, 0, 0), V(0, 0, 0));
            // Breech keeps the left hand on the slide anchor from 0.20 to 0.66, inside this
            // entry's Move hold from 0.20 to 0.60.
            pbr.Hands = Breech;

            // ---------- shotguns
            Add(new Fidget { Name = "shotgun_inspect", Class = FidgetClass.Shotgun, Kind = FidgetKind.Turn, Length = 4f }).Move
                .Key(0, V(0, 0, 0), V(0, 0, 0))
                .Key(0.18f, V(-0.045f, 0.055f, -0.010f), V(-9f, -11f, 30f))
                .Key(0.42f, V(-0.050f, 0.060f, -0.010f), V(-10f, -12f, 34f))
                .Key(0.58f, V(-0.040f, 0.050f, 0.000f), V(-6f, -6f, -22f))
                .Key(0.75f, V(-0.038f, 0.048f, 0.000f), V(-6f, -6f, -26f))
                .Key(0.9f, V(-0.005f, 0.005f, 0), V(0, 0, 3))
                .Key(1f, V(0, 0, 0), V(0, 0, 0));
            // A shotgun entry with Kind Breech. It holds a tilt from 0.22 to 0.55, which covers
            // the breech opening from 0.28 to 0.58.
            var sbr = Add(new Fidget { Name = "shotgun_breech", Class = FidgetClass.Shotgun, Kind = FidgetKind.Breech, Length = 3.4f });
            sbr.Move.Key(0, V(0, 0, 0), V(0, 0, 0))
                .Key(0.22f, V(-0.050f, 0.070f, -0.020f), V(8f, -12f, -20f))
                .Key(0.55f, V(-0.052f, 0.072f, -0.020f), V(9f, -13f, -22f))
                .Key(0.66f, V(-0.048f, 0.066f, -0.020f), V(7f, -12f, -20f))
                .Key(0.86f, V(-0.006f, 0.008f, 0), V(1f, -1f, -3f))
                .Key(1f, V(0, 0, 0), V(0, 0, 0));
            // The same builder as pistol_breech.
            sbr.Hands = Breech;
            // A Turn entry with no Hands builder, so only the gun moves. Its odds are the lowest
            // in the catalog, at 0.7.
            Add(new Fidget { Name = "shotgun_port", Class = FidgetClass.Shotgun, Kind = FidgetKind.Turn, Length = 3.6f, Odds = 0.7f }).Move
                .Key(0, V(0, 0, 0), V(0, 0, 0))
                .Key(0.25f, V(-0.020f, 0.080f, -0.060f), V(-20f, -8f, 10f))
                .Key(0.40f, V(-0.020f, 0.070f, -0.060f), V(-18f, -8f, 9f))
                .Key(0.60f, V(-0.022f, 0.082f, -0.060f), V(-21f, -8f, 8f))
                .Key(0.85f, V(-0.004f, 0.010f, -0.010f), V(-2f, -1f, 1f))
                .Key(1f, V(0, 0, 0), V(0, 0, 0));

            // ---------- crossbow
            Add(new Fidget { Name = "crossbow_inspect", Class = FidgetClass.Crossbow, Kind = FidgetKind.Turn, Length = 3.8f }).Move
                .Key(0, V(0, 0, 0), V(0, 0, 0))
                .Key(0.20f, V(-0.04f, 0.05f, -0.010f), V(-8f, -10f, 24f))
                .Key(0.42f, V(-0.045f, 0.055f, -0.010f), V(-9f, -11f, 27f))
                .Key(0.60f, V(-0.035f, 0.045f, 0.000f), V(-5f, -5f, -18f))
                .Key(0.78f, V(-0.032f, 0.042f, 0.000f), V(-5f, -5f, -21f))
                .Key(0.92f, V(-0.004f, 0.004f, 0), V(0, 0, 2))
                .Key(1f, V(0, 0, 0), V(0, 0, 0));
            // A crossbow entry whose support hand comes from Touch.
            var cbo = Add(new Fidget { Name = "crossbow_bolt", Class = FidgetClass.Crossbow, Kind = FidgetKind.Touch, Length = 3f });
            cbo.Move.Key(0, V(0, 0, 0), V(0, 0, 0))
                .Key(0.22f, V(-0.04f, 0.05f, -0.020f), V(-6f, -8f, -14f))
                .Key(0.62f, V(-0.042f, 0.052f, -0.020f), V(-7f, -9f, -15f))
                .Key(0.86f, V(-0.005f, 0.006f, 0), V(-1f, -1f, -2f))
                .Key(1f, V(0, 0, 0), V(0, 0, 0));
            // Touch reaches the left hand to a point offset from the Mag anchor and taps it there.
            cbo.Hands = Touch;

            // ---------- rocket launcher
            Add(new Fidget { Name = "launcher_heft", Class = FidgetClass.Launcher, Kind = FidgetKind.Turn, Length = 3.4f }).Move
                .Key(0, V(0, 0, 0), V(0, 0, 0))
                .Key(0.20f, V(-0.015f, 0.045f, -0.020f), V(-5f, -4f, 9f))
                .Key(0.32f, V(-0.015f, 0.022f, -0.020f), V(-3f, -4f, 11f))
                .Key(0.46f, V(-0.018f, 0.050f, -0.020f), V(-6f, -5f, 8f))
                .Key(0.66f, V(-0.016f, 0.042f, -0.020f), V(-5f, -5f, 9f))
                .Key(0.86f, V(-0.002f, 0.006f, 0), V(-1f, 0, 1))
                .Key(1f, V(0, 0, 0), V(0, 0, 0));
            // The second launcher entry; neither launcher entry has a Hands builder.
            Add(new Fidget { Name = "launcher_peek", Class = FidgetClass.Launcher, Kind = FidgetKind.Turn, Length = 3.4f }).Move
                .Key(0, V(0, 0, 0), V(0, 0, 0))
                .Key(0.25f, V(-0.025f, 0.015f, -0.010f), V(7f, -12f, -10f))
                .Key(0.6f, V(-0.027f, 0.017f, -0.010f), V(8f, -13f, -11f))
                .Key(0.85f, V(-0.004f, 0.002f, 0), V(1f, -2f, -2f))
                .Key(1f, V(0, 0, 0), V(0, 0, 0));

            // ---------- bow
            Add(new Fidget { Name = "bow_inspect", Class = FidgetClass.Bow, Kind = FidgetKind.Turn, Length = 3.6f }).Move
                .Key(0, V(0, 0, 0), V(0, 0, 0))
                .Key(0.20f, V(0.030f, 0.045f, -0.020f), V(0, 30f, 16f))
                .Key(0.45f, V(RubGap, 0.050f, -0.020f), V(-4f, 34f, 18f))
                .Key(0.62f, V(0.015f, 0.028f, 0), V(4f, -14f, -9f))
                .Key(0.8f, V(0, 0.008f, 0), V(0, -5f, -3f))
                .Key(1f, V(0, 0, 0), V(0, 0, 0));
            // A bow entry driven by its Draw curve.
            var plu = Add(new Fidget { Name = "bow_pluck", Class = FidgetClass.Bow, Kind = FidgetKind.Pluck, Length = 2.8f });
            // Two pulls: a draw to 0.22 from 0.18 to 0.34, held until 0.44 and released by 0.48,
            // then a smaller draw to 0.12 from 0.62 to 0.72, released by 0.80.
            plu.Draw.Add(0.18f, 0).Add(0.34f, 0.22f).Add(0.44f, 0.22f).Add(0.48f, 0)
                .Add(0.62f, 0).Add(0.72f, 0.12f).Add(0.76f, 0.12f).Add(0.80f, 0);
            plu.Move.Key(0, V(0, 0, 0), V(0, 0, 0))
                .Key(0.20f, V(0.010f, 0.030f, 0), V(0, 8f, 6))
                .Key(0.80f, V(0.012f, RubGap, 0), V(0, 9f, 7))
                .Key(1f, V(0, 0, 0), V(0, 0, 0));

            // ---------- melee tools
            Add(new Fidget { Name = "tool_turn", Class = FidgetClass.Melee, Kind = FidgetKind.Turn, Length = 3.6f }).Move
                .Key(0, V(0, 0, 0), V(0, 0, 0))
                .Key(0.20f, V(-0.07f, 0.06f, 0), V(0, 0, 36))
                .Key(0.42f, V(-0.074f, 0.064f, 0), V(-4f, 0, 42))
                .Key(0.58f, V(-0.06f, 0.055f, 0), V(0, 0, -30))
                .Key(0.76f, V(-0.058f, 0.05f, 0), V(3f, 0, -36))
                .Key(0.9f, V(-0.008f, 0.005f, 0), V(0, 0, 4))
                .Key(1f, V(0, 0, 0), V(0, 0, 0));
            // The longest melee entry, at 4.2, with the highest odds, at 1.2. Its Move only shifts
            // position; every rotation key is zero.
            var thu = Add(new Fidget { Name = "tool_thumb", Class = FidgetClass.Melee, Kind = FidgetKind.Thumb, Length = 4.2f, Odds = 1.2f });
            thu.Move.Key(0, V(0, 0, 0), V(0, 0, 0))
                .Key(0.18f, V(-0.085f, 0.075f, 0.010f), V(0, 0, 0))
                .Key(0.8f, V(-0.088f, 0.078f, 0.010f), V(0, 0, 0))
                .Key(0.95f, V(-0.01f, 0.008f, 0), V(0, 0, 0))
                .Key(1f, V(0, 0, 0), V(0, 0, 0));
            // Face follows Move's own rise and fall, from 0 to 0.18 and from 0.8 to 0.95.
            thu.Face.Add(0, 0).Add(0.18f, 1).Add(0.8f, 1).Add(0.95f, 0);
            // Reach starts at 0.16, slightly before Face is full, and is gone by 0.9, before Face
            // ends at 0.95.
            thu.Reach.Add(0.16f, 0).Add(0.34f, 1).Add(0.76f, 1).Add(0.9f, 0);
            // Along sweeps from -0.9 to 0.9 and back, in three strokes, while Reach holds at 1
            // between 0.34 and 0.76.
            thu.Along.Add(0.34f, -0.9f).Add(0.5f, 0.9f).Add(0.58f, 0.3f).Add(0.7f, 0.9f).Add(0.76f, 0.6f);
            // It bobs the tool down and up twice, at 0.28 and 0.56, with a small pitch at each
            // turn.
            var tow = Add(new Fidget { Name = "tool_weigh", Class = FidgetClass.Melee, Kind = FidgetKind.Turn, Length = 2.8f, TwoHand = true });
            tow.Move.Key(0, V(0, 0, 0), V(0, 0, 0))
                .Key(0.15f, V(-0.020f, 0.030f, 0), V(-8f, 0, 0))
                .Key(0.28f, V(-0.020f, -0.006f, 0), V(4f, 0, 0))
                .Key(0.42f, V(-0.025f, 0.035f, 0), V(-10f, 0, 5f))
                .Key(0.56f, V(-0.020f, 0.0f, 0), V(3f, 0, 2f))
                .Key(0.76f, V(-0.008f, 0.008f, 0), V(-2f, 0, 0))
                .Key(1f, V(0, 0, 0), V(0, 0, 0));

            // ---------- saw
            Add(new Fidget { Name = "saw_look", Class = FidgetClass.Melee, Kind = FidgetKind.Turn, Length = 3.4f, OneHand = false, TwoHand = true })
                .Move.Key(0, V(0, 0, 0), V(0, 0, 0))
                .Key(0.25f, V(-0.030f, 0.050f, -0.010f), V(-12f, -8f, 10f))
                .Key(0.60f, V(-0.032f, 0.052f, -0.010f), V(-13f, -9f, 12f))
                .Key(0.86f, V(-0.004f, 0.006f, 0), V(-1f, -1f, 1f))
                .Key(1f, V(0, 0, 0), V(0, 0, 0));

            // ---------- throwing rock
            var rt = Add(new Fidget { Name = "rock_toss", Class = FidgetClass.Rock, Kind = FidgetKind.Toss, Length = 2.6f });
            // A small dip at 0.12 before the throw at 0.20, and another at 0.62 after the rock is
            // back in hand at 0.53.
            rt.Move.Key(0, V(0, 0, 0), V(0, 0, 0))
                .Key(0.12f, V(-0.02f, -0.020f, 0), V(10f, 0, 0))
                .Key(0.20f, V(-0.02f, 0.030f, 0), V(-6f, 0, 0))
                .Key(0.32f, V(-0.02f, 0.012f, 0), V(0, 0, 0))
                .Key(0.56f, V(-0.02f, -0.002f, 0), V(0, 0, 0))
                .Key(0.62f, V(-0.02f, -0.030f, 0), V(8f, 0, 0))
                .Key(0.8f, V(-0.008f, 0.0f, 0), V(0, 0, 0))
                .Key(1f, V(0, 0, 0), V(0, 0, 0));
            // The rock rises to 0.165 at 0.38 and lands back at zero by 0.53. Its rotation ends at
            // (360, 0, 360), full turns about two axes, so it lands in its starting orientation.
            rt.Toss.Key(0.20f, V(0, 0, 0), V(0, 0, 0))
                   .Key(0.29f, V(0.004f, 0.120f, 0.010f), V(150, 20, 60))
                   .Key(0.38f, V(0.006f, 0.165f, 0.012f), V(260, 40, 110))
                   .Key(0.47f, V(0.004f, 0.120f, 0.010f), V(330, 60, 160))
                   .Key(0.53f, V(0, 0, 0), V(360, 0, 360));
            // The hand opens just after the rock leaves at 0.20 and closes shortly after it lands
            // at 0.53.
            rt.Open.Add(0.21f, 0).Add(0.26f, 1).Add(0.53f, 1).Add(0.58f, 0);
            Add(new Fidget { Name = "rock_turn", Class = FidgetClass.Rock, Kind = FidgetKind.Turn, Length = 2.8f }).Move
                .Key(0, V(0, 0, 0), V(0, 0, 0))
                .Key(0.25f, V(-0.040f, 0.050f, -0.020f), V(-18f, 0, -45f))
                .Key(0.55f, V(-0.042f, 0.052f, -0.020f), V(-22f, 8f, -55f))
                .Key(0.8f, V(-0.008f, 0.008f, 0), V(-3f, 1f, -6f))
                .Key(1f, V(0, 0, 0), V(0, 0, 0));

            // ---------- other held items
            Add(new Fidget { Name = "held_turn", Class = FidgetClass.Held, Kind = FidgetKind.Turn, Length = 2.8f }).Move
                .Key(0, V(0, 0, 0), V(0, 0, 0))
                .Key(0.25f, V(-0.040f, 0.045f, -0.020f), V(-14f, 0, -40f))
                .Key(0.55f, V(-0.042f, 0.048f, -0.020f), V(-18f, 6f, -48f))
                .Key(0.8f, V(-0.006f, 0.006f, 0), V(-2f, 1f, -5f))
                .Key(1f, V(0, 0, 0), V(0, 0, 0));

            // ---------- bare hands
            var bh = Add(new Fidget { Name = "hands_look", Class = FidgetClass.Unarmed, Kind = FidgetKind.Hands, Length = 4.2f });
            // The left hand uses lag 0.025, so it trails the right one. Only the keys from 0.20 to
            // 0.70 shift, so both hands still meet the 0.82 and 1 keys together. The shifted 0.70
            // key becomes 0.725, which stays before 0.82.
            bh.HandR = LookHand(left: false, lag: 0);
            bh.HandL = LookHand(left: true, lag: 0.025f);
            // Both hands come from one builder, mirrored.
            var brb = Add(new Fidget { Name = "hands_rub", Class = FidgetClass.Unarmed, Kind = FidgetKind.Hands, Length = 3.2f, Odds = 0.8f });
            brb.HandR = RubHand(left: false);
            brb.HandL = RubHand(left: true);
            // Only the right hand is keyed. Each HandTrack key takes a time, a position, two
            // direction vectors and two numbers. The keys at 0.48 and 0.66 carry higher values,
            // 0.92 and 0.85, than the rest, and the 0.48 key adds a trailing 1.
            Add(new Fidget { Name = "hand_one", Class = FidgetClass.Unarmed, Kind = FidgetKind.Hands, Length = 3f })
                .HandR = new HandTrack(false)
                    .Key(0, V(0.20f, -0.56f, 0.26f), V(-0.2f, 0.4f, -1f), V(0, 1f, 0.3f), 0.5f, 0.5f)
                    .Key(0.20f, V(0.090f, -0.080f, 0.330f), V(-0.3f, 0.15f, -1f), V(-0.15f, 1f, 0.2f), 0.12f, 0.2f)
                    .Key(0.36f, V(0.088f, -0.075f, 0.330f), V(-0.3f, 0.15f, -1f), V(-0.15f, 1f, 0.2f), 0.15f, 0.25f)
                    .Key(0.48f, V(0.090f, -0.080f, 0.330f), V(-0.3f, 0.15f, -1f), V(-0.15f, 1f, 0.2f), 0.92f, 0.85f, 1f)
                    .Key(0.66f, V(0.100f, -0.090f, 0.340f), V(0.25f, -0.1f, 1f), V(-0.2f, 1f, 0.15f), 0.92f, 0.85f)
                    .Key(0.80f, V(0.100f, -0.090f, 0.340f), V(0.25f, -0.1f, 1f), V(-0.2f, 1f, 0.15f), 0.15f, 0.2f)
                    .Key(1f, V(0.20f, -0.56f, 0.26f), V(0.2f, 0.2f, 1f), V(0, 1f, 0.3f), 0.5f, 0.5f);
        }

        /// <summary>
        /// Builds one hand of the bare-hand look. The hand comes up at 0.20, holds, reaches the key
        /// with the trailing 1 at 0.46, turns its direction vectors over by 0.70, and returns to
        /// the start pose at 1.
        /// </summary>
        private static HandTrack LookHand(bool left, float lag)
        {
            // s mirrors the x axis for the left hand; M applies it to the position and to both
            // direction vectors.
            float s = left ? -1f : 1f;

            Vector3 M(float x, float y, float z) => new Vector3(x * s, y, z);
            return new HandTrack(left)
                .Key(0, M(0.20f, -0.56f, 0.26f), M(-0.2f, 0.4f, -1f), M(0, 1f, 0.3f), 0.5f, 0.5f)
                .Key(0.20f + lag, M(0.120f, -0.090f, 0.340f), M(-0.25f, 0.15f, -1f), M(-0.1f, 1f, 0.25f), 0.12f, 0.2f)
                .Key(0.36f + lag, M(0.118f, -0.085f, 0.335f), M(-0.25f, 0.15f, -1f), M(-0.1f, 1f, 0.25f), 0.15f, 0.25f)
                .Key(0.46f + lag, M(0.120f, -0.090f, 0.340f), M(-0.25f, 0.15f, -1f), M(-0.1f, 1f, 0.25f), 0.8f, 0.6f, 1f)
                .Key(0.54f + lag, M(0.120f, -0.090f, 0.340f), M(-0.25f, 0.15f, -1f), M(-0.1f, 1f, 0.25f), 0.12f, 0.2f)
                .Key(0.70f + lag, M(0.13f, -0.10f, 0.36f), M(0.2f, -0.1f, 1f), M(-0.1f, 1f, 0.2f), 0.2f, 0.25f)
                .Key(0.82f, M(0.13f, -0.105f, 0.36f), M(0.2f, -0.1f, 1f), M(-0.1f, 1f, 0.2f), 0.2f, 0.25f)
                .Key(1f, M(0.20f, -0.56f, 0.26f), M(0.2f, 0.2f, 1f), M(0, 1f, 0.3f), 0.5f, 0.5f);
        }

        /// <summary>
        /// Builds one hand of the rub. The hand moves in to a fixed point at 0.20, makes five
        /// alternating strokes every 0.1 from 0.30 to 0.70, eases at 0.80, and returns at 1. The
        /// palm vector points toward the body's middle for either hand, so the two palms face each
        /// other across the RubGap spacing.
        /// </summary>
        private static HandTrack RubHand(bool left)
        {
            float s = left ? -1f : 1f;

            Vector3 M(float x, float y, float z) => new Vector3(x * s, y, z);
            Vector3 palm = M(-1f, 0f, 0f), up = M(0f, 0.65f, 1f);
            var rub = new HandTrack(left)
                .Key(0f, M(0.20f, -0.56f, 0.26f), M(-0.4f, 0.3f, -0.8f), M(0f, 1f, 0.4f), 0.5f, 0.5f)
                .Key(0.20f, M(RubGap, -0.20f, 0.33f), palm, up, 0.10f, 0.15f);
            float[] sw = { 0.30f, 0.40f, 0.50f, 0.60f, 0.70f };
            for (int i = 0; i < sw.Length; i++)
            {
                // d alternates sign each stroke and is also multiplied by s. Because M mirrors
                // only x, the two hands move opposite ways in y and z. For the right hand, i=0
                // gives d=0.025, which puts y at -0.185 and z at 0.355; i=1 gives y -0.215 and z
                // 0.305. The left hand gets the reverse at each step.
                float d = ((i & 1) == 0 ? 1f : -1f) * s * 0.025f;
                rub.Key(sw[i], M(RubGap, -0.200f + d * 0.6f, 0.33f + d), palm, up, 0.10f, 0.15f);
            }
            rub.Key(0.80f, M(RubGap, -0.20f, 0.33f), palm, up, 0.12f, 0.15f)
               .Key(1f, M(0.20f, -0.56f, 0.26f), M(-0.4f, 0.3f, -0.8f), M(0f, 1f, 0.4f), 0.5f, 0.5f);
            return rub;
        }
        // ===================== HAND TABLES =====================

        private static ReloadClip.Key K(float t, ReloadClip.At a, Vector3 off, Vector3 thumb, Vector3 elbow, float curl)
            => new ReloadClip.Key { T = t, A = a, Off = off, Thumb = thumb, Elbow = elbow, Curl = curl };
        /// <summary>
        /// A key back at the Rest anchor, with every other field left at its default.
        /// </summary>
        private static ReloadClip.Key Rest(float t) => new ReloadClip.Key { T = t, A = ReloadClip.At.Rest };
        /// <summary>
        /// Default elbow directions for the two arms, mirrors of each other in x.
        /// </summary>
        private static readonly Vector3 ElbowL = new Vector3(-0.6f, -0.7f, -0.4f),
                                        ElbowR = new Vector3(0.6f, -0.7f, -0.4f);

        /// <summary>Pull the magazine partway out, check it and seat it again.</summary>
        private static ReloadClip MagCheck(WeaponRig rig, GunAnchors a)
        {
            var c = new ReloadClip();
            // Falls back to straight down when MagOut is shorter than about 0.001 and can't be
            // normalized.
            Vector3 dir = rig.MagOut.sqrMagnitude > 1e-6f ? rig.MagOut.normalized : Vector3.down;
            Vector3 towardSeat = -dir;

            // For handguns, the keys are offsets from the Mag anchor. at is the seated position
            // pushed 0.004 out. From there the magazine comes 0.035 to 0.036 out, goes back to the
            // seat, goes 0.006 past it for the push, and returns.
            if (a.Handgun)
            {
                // the magazine leaves the well, is checked and goes back in with a small push at the end
                Vector3 at = a.MagBase - a.Mag + dir * 0.004f, back = new Vector3(-0.5f, -0.2f, -1f), guard = new Vector3(-1f, 0f, 0.15f);
                c.Left.Add(Rest(0));
                c.Left.Add(K(0.20f, ReloadClip.At.Mag, at, guard, back, 0.35f));
                c.Left.Add(K(0.32f, ReloadClip.At.Mag, at + dir * 0.035f, guard, back, 0.35f)); // out
                c.Left.Add(K(0.48f, ReloadClip.At.Mag, at + dir * 0.036f, guard, back, 0.35f)); // check
                c.Left.Add(K(0.58f, ReloadClip.At.Mag, at, guard, back, 0.35f));                // seat
                c.Left.Add(K(0.62f, ReloadClip.At.Mag, at - dir * 0.006f, guard, back, 0.35f)); // the catch
                c.Left.Add(K(0.66f, ReloadClip.At.Mag, at, guard, back, 0.35f));
                c.Left.Add(Rest(0.84f));
                // The carry window, 0.20 to 0.62, runs from the first Mag key through the push
                // past the seat.
                c.GrabT = 0.20f; c.Carry1From = 0.20f; c.Carry1To = 0.62f;
                return c;
            }

            // a long gun: the reach to the magazine is taken from the rifle reload clip
            var magFp = FpClip.Get("reload_rifle");
            var magMove = new List<ReloadClip.Key>();
            // Any exception while importing is logged as a warning, and the partial keys are
            // cleared, so the clip falls back to its direct keys.
            if (magFp != null) try
                {
                    // the reload's support-hand keys between 0.03 and 0.116 are remapped onto 0.03..0.22 of this clip
                    ReloadClip.AnchorOf where = at => at switch
                    {
                        ReloadClip.At.Muzzle => a.Muzzle,
                        ReloadClip.At.Port => a.Port,
                        ReloadClip.At.Cover => a.Cover,
                        ReloadClip.At.Slide => a.Slide,
                        ReloadClip.At.Mag => a.Mag,
                        ReloadClip.At.Rest => a.Rest,
                        _ => a.Rest
                    };
                    foreach (var k in ReloadClip.FromTrack(magFp, rig, false, false, where, a.Main, null).Left)
                    {
                        // Rest keys, and keys at or outside the open range 0.03 to 0.116, are
                        // dropped.
                        if (k.A == ReloadClip.At.Rest || k.T <= 0.03f || k.T >= 0.116f) continue;
                        var s = k;
                        // Stretches the kept keys over the start of this clip. For example, a key
                        // at 0.075 gives (0.045 / 0.09) = 0.5, which lands at 0.03 + 0.19 × 0.5 =
                        // 0.125.
                        s.T = Mathf.Lerp(0.03f, 0.22f, (k.T - 0.03f) / 0.089999996f);
                        magMove.Add(s);
                    }
                }
                catch (Exception e) { Debug.LogWarning("Idle magazine check: " + e.Message); magMove.Clear(); }

            Vector3 thumb = towardSeat, elbow = ElbowL;
            // The bridging keys at 0.23 and 0.64 take their thumb and elbow from the last imported
            // key, so the hand keeps its orientation. With no imported keys, the thumb points back
            // toward the seat and the elbow is ElbowL.
            if (magMove.Count > 0) { var last = magMove[magMove.Count - 1]; thumb = last.Thumb; elbow = last.Elbow; }

            Vector3 seat = a.MagBase - a.Mag + dir * 0.004f;
            Vector3 guardL = new Vector3(-1f, 0f, 0.15f), backL = new Vector3(-0.5f, -0.2f, -1f);
            c.Left.Add(Rest(0));
            foreach (var k in magMove) c.Left.Add(k);
            // A bridging point 0.02 out along the magazine direction and 0.02 to the left of the
            // seat. It joins the end of the imported reach to the magazine grip at 0.27.
            c.Left.Add(K(0.23f, ReloadClip.At.Mag, seat + dir * 0.02f + new Vector3(-0.02f, 0, 0), thumb, elbow, 0.5f));
            c.Left.Add(K(0.27f, ReloadClip.At.Mag, seat, guardL, backL, 0.4f));
            c.Left.Add(K(0.36f, ReloadClip.At.Mag, seat + dir * 0.035f, guardL, backL, 0.4f)); // out
            c.Left.Add(K(0.48f, ReloadClip.At.Mag, seat + dir * 0.036f, guardL, backL, 0.4f)); // check
            c.Left.Add(K(0.57f, ReloadClip.At.Mag, seat, guardL, backL, 0.4f));               // seat
            c.Left.Add(K(0.60f, ReloadClip.At.Mag, seat - dir * 0.006f, guardL, backL, 0.4f)); // the catch
            c.Left.Add(K(0.64f, ReloadClip.At.Mag, seat + dir * 0.02f + new Vector3(-0.02f, 0, 0), thumb, elbow, 0.5f));
            // the reach is played back in reverse to carry the hand back to the grip
            for (int i = magMove.Count - 1; i >= 0; i--)
            {
                var k = magMove[i];
                k.T = Mathf.Lerp(0.67f, 0.85f, (0.22f - magMove[i].T) / 0.19f);
                c.Left.Add(k);
            }
            c.Left.Add(Rest(0.90f));
            // The carry window runs from the magazine grip at 0.27 to the push past the seat at
            // 0.60.
            c.GrabT = 0.27f; c.Carry1From = 0.27f; c.Carry1To = 0.60f;
            return c;
        }

        /// <summary>Work the slide, the tube action or the belt cover.</summary>
        private static ReloadClip Chamber(WeaponRig rig, GunAnchors a)
        {
            var c = new ReloadClip();
            if (a.Handgun)
            {
                Vector3 back = new Vector3(0f, 0f, -1f), top = new Vector3(-0.7f, -0.3f, -0.5f);
                c.Left.Add(Rest(0));
                Vector3 sl = new Vector3(0f, 0.004f, 0.025f);
                c.Left.Add(K(0.14f, ReloadClip.At.Slide, sl + new Vector3(-0.05f, 0.03f, 0f), back, top, 0.4f));
                c.Left.Add(K(0.22f, ReloadClip.At.Slide, sl, back, top, 0.55f));
                c.Left.Add(K(0.30f, ReloadClip.At.Slide, sl, back, top, 0.55f));
                c.Left.Add(K(0.62f, ReloadClip.At.Slide, sl, back, top, 0.55f));
                c.Left.Add(K(0.70f, ReloadClip.At.Slide, sl + new Vector3(-0.05f, 0.03f, 0f), back, top, 0.4f));
                c.Left.Add(Rest(0.82f));
                // The slide moves back 0.28 and holds from 0.38 to 0.55, inside the left hand's
                // hold from 0.22 to 0.62.
                c.Slide.Add(0.30f, 0).Add(0.38f, 0.28f).Add(0.55f, 0.28f).Add(0.62f, 0);
                return c;
            }

            // Handguns have already returned, so this branch and the ones after it apply only to
            // long guns.
            if (rig.Style == ReloadStyle.Tube)
            {
                Vector3 up = new Vector3(0f, 0.3f, -1f), recoil = new Vector3(0.006f, 0.004f, 0f);
                c.Right.Add(Rest(0));
                // the right hand works the action while the gun is lifted
                c.Right.Add(K(0.20f, ReloadClip.At.Slide, recoil, up, ElbowR, 0.75f));
                c.Right.Add(K(0.70f, ReloadClip.At.Slide, recoil, up, ElbowR, 0.75f));
                c.Right.Add(Rest(0.86f));
                // The gun is lifted from 0.24 to 0.70. The slide travels 0.4 inside that lift,
                // while the right hand holds the action from 0.20 to 0.70.
                c.Lift.Add(0.24f, 0).Add(0.32f, 1).Add(0.62f, 1).Add(0.7f, 0);
                c.Slide.Add(0.34f, 0).Add(0.42f, 0.4f).Add(0.54f, 0.4f).Add(0.60f, 0);
                return c;
            }

            // A belt rig without a cover skips this branch and gets the last motion.
            if (rig.Style == ReloadStyle.Belt && a.HasCover)
            {
                Vector3 tap = new Vector3(0f, 0.2f, 1f);
                c.Left.Add(Rest(0));
                c.Left.Add(K(0.22f, ReloadClip.At.Cover, new Vector3(0f, 0.01f, 0f), tap, ElbowL, 0.6f));
                c.Left.Add(K(0.30f, ReloadClip.At.Cover, new Vector3(0f, 0.01f, 0f), tap, ElbowL, 0.6f));
                c.Left.Add(K(0.60f, ReloadClip.At.Cover, new Vector3(0f, 0.006f, 0f), tap, ElbowL, 0.4f));
                c.Left.Add(K(0.66f, ReloadClip.At.Cover, new Vector3(0f, 0.004f, 0f), tap, ElbowL, 0.3f));
                c.Left.Add(Rest(0.84f));
                // The cover opens to 0.35 while the left hand rests on it, and the hand's offset
                // and curl ease off as the cover closes by 0.64.
                c.Cover.Add(0.30f, 0).Add(0.40f, 0.35f).Add(0.56f, 0.35f).Add(0.64f, 0);
                return c;
            }

            // The fallback for every other long-gun style.
            Vector3 up2 = new Vector3(0f, 1f, -0.2f);
            c.Left.Add(Rest(0));
            Vector3 pump = new Vector3(-0.012f, 0.004f, 0f);
            c.Left.Add(K(0.13f, ReloadClip.At.Slide, pump + new Vector3(-0.06f, -0.03f, 0.02f), up2, ElbowL, 0.4f));
            c.Left.Add(K(0.22f, ReloadClip.At.Slide, pump, up2, ElbowL, 0.5f));
            c.Left.Add(K(0.30f, ReloadClip.At.Slide, pump, up2, ElbowL, 0.5f));
            c.Left.Add(K(0.62f, ReloadClip.At.Slide, pump, up2, ElbowL, 0.5f));
            c.Left.Add(K(0.70f, ReloadClip.At.Slide, pump + new Vector3(-0.06f, -0.03f, 0.02f), up2, ElbowL, 0.4f));
            c.Left.Add(Rest(0.82f));
            // The slide travels 0.35, inside the left hand's hold from 0.22 to 0.62.
            c.Slide.Add(0.30f, 0).Add(0.38f, 0.35f).Add(0.55f, 0.35f).Add(0.62f, 0);
            return c;
        }

        /// <summary>Break the gun open and close it again. Shotgun and handgun alike.</summary>
        private static ReloadClip Breech(WeaponRig rig, GunAnchors a)
        {
            var c = new ReloadClip { MagRidesSlide = true };
            Vector3 fwd = Vector3.forward;
            c.Left.Add(Rest(0));
            c.Left.Add(K(0.20f, ReloadClip.At.Slide, Vector3.zero, fwd, ElbowL, 0.55f));
            c.Left.Add(K(0.28f, ReloadClip.At.Slide, Vector3.zero, fwd, ElbowL, 0.55f));
            c.Left.Add(K(0.66f, ReloadClip.At.Slide, Vector3.zero, fwd, ElbowL, 0.55f));
            c.Left.Add(Rest(0.84f));
            c.Slide.Add(0.28f, 0).Add(0.38f, 0.4f).Add(0.58f, 0.4f).Add(0.66f, 0);
            return c;
        }

        /// <summary>Reach for the bolt and touch it.</summary>
        private static ReloadClip Touch(WeaponRig rig, GunAnchors a)
        {
            var c = new ReloadClip();
            Vector3 back = Vector3.forward, crank = new Vector3(-0.6f, -0.8f, -0.2f);
            Vector3 bolt = new Vector3(-0.006f, 0.024f, 0f);
            c.Left.Add(Rest(0));
            c.Left.Add(K(0.24f, ReloadClip.At.Mag, bolt + new Vector3(0, 0.01f, 0), back, crank, 0.35f));
            c.Left.Add(K(0.34f, ReloadClip.At.Mag, bolt, back, crank, 0.4f));
            c.Left.Add(K(0.42f, ReloadClip.At.Mag, bolt + new Vector3(0, 0, 0.006f), back, crank, 0.4f));
            c.Left.Add(K(0.50f, ReloadClip.At.Mag, bolt, back, crank, 0.4f));
            c.Left.Add(K(0.58f, ReloadClip.At.Mag, bolt + new Vector3(0, 0.012f, 0), back, crank, 0.35f));
            c.Left.Add(Rest(0.80f));
            return c;
        }
    }
}
