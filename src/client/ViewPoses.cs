/*
 * Holds fixed first-person poses for items in hand and picks one for each item. For maps each
 * ItemId to one of the shared static HoldPose instances. None and Count get Bare, and any unlisted
 * item gets SmallThing. Each pose says where the item sits in view, whether it aims, and gives a
 * Grip per hand built through G. The poses are built once by static field initializers in textual
 * order, and ChainsawPose reads WeaponAnchors at that moment.
 */
using UnityEngine;
using GaldaLix.Shared;

namespace GaldaLix.Client
{
    /// <summary>
    /// Где что стоит в кадре: точка, ось и толщина ручки, локти — для каждого предмета в руках.
    /// </summary>
    public static class ViewPoses
    {
        /// <summary>Ручка, которую рука держит в кадре (метры кадра: вправо, вверх, вперёд):
        /// <c>Point</c> — где она, <c>Axis</c> — вдоль чего идёт, <c>Radius</c> — насколько
        /// толстая, <c>Elbow</c> — где у этой руки локоть, <c>Fist</c> — кулак вместо ладони,
        /// <c>IndexOut</c> — указательный палец на курке.</summary>
        public sealed class Grip
        {
            public Vector3 Point, Elbow; public bool Fist, IndexOut;
            /// <summary>
            /// Axis and Radius defaults apply only to a Grip built without G; G always overwrites
            /// both and normalizes the axis.
            /// </summary>
            public Vector3 Axis = Vector3.forward;
            public float Radius = 0.017f;
        }

        /// <summary>Как предмет стоит в кадре: точка хвата и ориентация, то же при прицеливании,
        /// хваты правой и левой руки, вид удара и точка, вокруг которой идёт взмах.</summary>
        public sealed class HoldPose
        {
            public Vector3 Grip;
            /// <summary>
            /// AimGrip, AimFwd and AimUp are set only by the four poses with CanAim true (pistol,
            /// rifle, crossbow, bow); the others keep the defaults.
            /// </summary>
            public bool CanAim;
            public Vector3 AimGrip;
            /// <summary>
            /// Every pose below sets Right, but Left is a class field that stays null where a pose
            /// leaves it out, e.g. Hatchet, Pick, RockPose and SmallThing.
            /// </summary>
            public ViewPoses.Grip Right, Left;
            /// <summary>
            /// Only Bare sets this true; the other poses that fill Left leave it false.
            /// </summary>
            public bool LeftFree;
            public Act Act;
            public bool NoHands;
            /// <summary>
            /// Fwd and Up are stored unnormalized and not forced perpendicular, e.g. Bare's Fwd is
            /// (-0.15, 0.05, 1); only grip axes pass through normalization in G.
            /// </summary>
            public Vector3 Fwd = Vector3.forward;
            public Vector3 Up = Vector3.up;
            public Vector3 AimFwd = Vector3.forward;
            public Vector3 AimUp = Vector3.up;
            public Vector3 Pivot = new(0.3f, -0.5f, 0.1f);
            /// <summary>
            /// Left at 1 except in RockPose (0.40), SmallThing (0.62) and Charge (0.6).
            /// </summary>
            public float Scale = 1f;
        }

        /// <summary>Вид движения предмета при действии.</summary>
        public enum Act
        {
            /// <summary>
            /// Every member has an explicit number, so reordering the list keeps the values.
            /// </summary>
            Chop = 0,
            Tap = 1,
            Stab = 2,
            Slash = 3,
            Punch = 4,
            Shoot = 5,
            Throw = 6,
            Use = 7,
            Hold = 8
        }

        /// <summary>
        /// Normalizes the axis so poses can pass raw directions like (-0.85, 0.45, 0.25); Unity
        /// returns a zero vector for a zero input.
        /// </summary>
        static Grip G(Vector3 point, Vector3 axis, float radius, Vector3 elbow, bool fist = false, bool trigger = false) =>
            new Grip { Point = point, Axis = axis.normalized, Radius = radius, Elbow = elbow, Fist = fist, IndexOut = trigger };

        /// <summary>Где левая рука держит переднюю ручку бензопилы относительно хвата — по
        /// <see cref="WeaponAnchors"/>; если опоры нет — запасная точка.</summary>
        static Vector3 SawFront()
        {
            // Subtracts the anchor's grip from its support point, giving the front handle as an
            // offset from the rear grip: support (0.1, 0.2, 0.3) with grip (0.1, 0.06, 0.17) gives
            // (0, 0.14, 0.13). No anchor or a zero support falls back to the fixed offset. It runs
            // while ChainsawPose is initialized, so later anchor changes don't reach the pose.
            var a = WeaponAnchors.Get(ItemId.Chainsaw);
            return a == null || a.Support.IsZero ? new Vector3(0f, 0.14f, 0.125f)
                : new Vector3(a.Support.X - a.Grip.X, a.Support.Y - a.Grip.Y, a.Support.Z - a.Grip.Z);
        }
        static Vector3 SawFrontAxis()
        {
            // Copied without normalizing; G normalizes it when the chainsaw's left grip is built.
            // With no anchor or a zero axis it falls back to Vector3.right.
            var a = WeaponAnchors.Get(ItemId.Chainsaw);
            return a == null || a.SupportAxis.IsZero ? Vector3.right
                : new Vector3(a.SupportAxis.X, a.SupportAxis.Y, a.SupportAxis.Z);
        }

        /// <summary>
        /// Several items share one object, e.g. all four hatchets return Hatchet, and the result is
        /// that shared static instance, so changing its fields changes the pose for every item
        /// mapped to it.
        /// </summary>
        public static HoldPose For(ItemId item) => item switch
        {
            ItemId.None or ItemId.Count => Bare,
            ItemId.Hatchet or ItemId.MetalHatchet or ItemId.StoneHatchet or ItemId.HeavyAxe => Hatchet,
            ItemId.Chainsaw => ChainsawPose,
            ItemId.Pickaxe or ItemId.MetalPickaxe or ItemId.StoneCrusher => Pick,
            ItemId.Hammer => HammerPose,
            ItemId.Sword => Blade,
            ItemId.Machete or ItemId.BoneKnife or ItemId.Katana => BladeEdgeDown,
            ItemId.Club or ItemId.BoneClub => ClubPose,
            ItemId.Rock => RockPose,
            ItemId.Spear or ItemId.IronSpear => SpearPose,
            ItemId.Pistol => PistolPose,
            ItemId.Rifle => RiflePose,
            ItemId.Crossbow => CrossbowPose,
            ItemId.Bow => BowPose,
            ItemId.Satchel or ItemId.BlastCharge => Charge,
            _ => SmallThing                          // прочее — мелочь в ладони
        };

        /// <summary>Где у <c>Right</c>-руки локоть: внизу за плечом, немного к телу.</summary>
        static readonly Vector3 ElbowR = new(0.24f, -0.5f, 0.08f);
        /// <summary>
        /// ElbowR and ElbowL sit above every pose that uses them; static initializers run in
        /// textual order, so moving them below a pose would leave that pose with zero elbows.
        /// </summary>
        static readonly Vector3 ElbowL = new(-0.21f, -0.5f, 0.10f);

        /// <summary>Пустые руки: два кулака.</summary>
        public static readonly HoldPose Bare = new()
        {
            Grip = new Vector3(0.17f, -0.125f, 0.40f),
            Fwd = new Vector3(-0.15f, 0.05f, 1f), Up = Vector3.up,
            Right = G(new Vector3(0f, 0f, 0f), new Vector3(-0.85f, 0.45f, 0.25f), 0.012f, new(0.30f, -0.5f, 0.05f), fist: true),
            Left = G(new Vector3(-0.17f, -0.13f, 0.405f), new Vector3(0.85f, 0.45f, 0.25f), 0.012f, new(-0.30f, -0.5f, 0.05f), fist: true),
            LeftFree = true, Act = Act.Punch, Pivot = new(0.25f, -0.45f, 0.05f)
        };

        /// <summary>Топор в правой руке; левой не видно.</summary>
        static readonly HoldPose Hatchet = new()
        {
            Grip = new Vector3(0.21f, -0.215f, 0.42f),
            Fwd = new Vector3(-0.42f, 0.82f, 0.40f), Up = new Vector3(-0.22f, -0.42f, 0.88f),
            Right = G(new Vector3(0f, 0f, 0f), Vector3.forward, 0.014f, ElbowR),
            Act = Act.Chop, Pivot = new(0.3f, -0.5f, 0.12f), NoHands = false
        };
        /// <summary>
        /// Same grip as Hatchet, but the handle radius is 0.020 instead of 0.014 and the act is Tap
        /// rather than Chop.
        /// </summary>
        static readonly HoldPose HammerPose = new()
        {
            Grip = new Vector3(0.21f, -0.215f, 0.42f),
            Fwd = new Vector3(-0.40f, 0.82f, 0.42f), Up = new Vector3(-0.5f, -0.4f, 0.75f),
            Right = G(new Vector3(0f, 0f, 0f), Vector3.forward, 0.020f, ElbowR),  // толстая ручка, свой тихий взмах
            Act = Act.Tap, Pivot = new(0.3f, -0.5f, 0.12f), NoHands = false
        };
        static readonly HoldPose Blade = new()
        {
            Grip = new Vector3(0.21f, -0.21f, 0.42f),
            Fwd = new Vector3(-0.40f, 0.78f, 0.48f), Up = new Vector3(-0.5f, -0.4f, 0.75f),
            Right = G(new Vector3(0f, 0f, -0.010f), Vector3.forward, 0.016f, ElbowR),
            Act = Act.Slash, Pivot = new(0.3f, -0.5f, 0.12f), NoHands = false
        };
        /// <summary>Мачете, костяной нож, катана: как меч, но лезвием вниз.</summary>
        static readonly HoldPose BladeEdgeDown = new()
        {
            Grip = new Vector3(0.21f, -0.21f, 0.42f),
            Fwd = new Vector3(-0.40f, 0.78f, 0.48f), Up = -new Vector3(-0.5f, -0.4f, 0.75f),
            Right = G(new Vector3(0f, 0f, -0.010f), Vector3.forward, 0.016f, ElbowR),
            Act = Act.Slash, Pivot = new(0.3f, -0.5f, 0.12f), NoHands = false
        };
        /// <summary>Толстая ручка, короткая рукоять — та же позиция в кадре: видно, что это другой предмет.</summary>
        static readonly HoldPose ClubPose = new()
        {
            Grip = new Vector3(0.21f, -0.22f, 0.42f),
            Fwd = new Vector3(-0.40f, 0.82f, 0.42f), Up = new Vector3(0f, 0.30f, 1f),
            Right = G(new Vector3(0f, 0f, 0.02f), Vector3.forward, 0.033f, ElbowR),
            Act = Act.Chop, Pivot = new(0.3f, -0.5f, 0.12f), NoHands = false
        };
        /// <summary>Кирка: хват чуть дальше, чем у топора, и отведена сильнее.</summary>
        static readonly HoldPose Pick = new()
        {
            Grip = new Vector3(0.21f, -0.215f, 0.44f),
            Fwd = new Vector3(-0.45f, 0.80f, 0.40f), Up = new Vector3(-0.3f, -0.5f, 0.8f),
            Right = G(new Vector3(0f, 0f, 0.020f), Vector3.forward, 0.0175f, ElbowR),
            Act = Act.Chop, Pivot = new(0.25f, -0.50f, 0.12f), NoHands = false
        };
        /// <summary>
        /// Points nearly straight ahead with Act.Stab, and its pivot has zero depth, unlike the
        /// swinging poses.
        /// </summary>
        static readonly HoldPose SpearPose = new()
        {
            Grip = new Vector3(0.19f, -0.21f, 0.32f),                 // чуть ближе к телу
            Fwd = new Vector3(-0.16f, 0.20f, 1f), Up = Vector3.up,
            Right = G(new Vector3(0f, 0f, 0f), Vector3.forward, 0.0175f, ElbowR),
            Act = Act.Stab, Pivot = new(0.2f, -0.45f, 0f), NoHands = false
        };
        /// <summary>Бензопила на двух руках: правая на задней ручке, левая на передней.</summary>
        static readonly HoldPose ChainsawPose = new()
        {
            Grip = new Vector3(0.20f, -0.33f, 0.36f),
            Fwd = new Vector3(-0.30f, -0.08f, 1f), Up = new Vector3(0f, 1f, 0.08f),
            Right = G(new Vector3(0f, 0f, 0f), Vector3.forward, 0.016f, ElbowR),
            Left = G(SawFront(), SawFrontAxis(), 0.014f, ElbowL),
            Act = Act.Chop, Pivot = new(0.25f, -0.5f, 0.10f), NoHands = false
        };

        /// <summary>
        /// The grip axis (-0.6, 0.8, 0) is already unit length, so G leaves it unchanged.
        /// </summary>
        static readonly HoldPose RockPose = new()
        {
            Grip = new Vector3(0.17f, -0.15f, 0.38f),
            Fwd = new Vector3(-0.30f, 0.30f, 1f), Up = Vector3.up, Scale = 0.40f,
            Right = G(new Vector3(0f, 0f, 0f), new Vector3(-0.6f, 0.8f, 0.0f), 0.023f, ElbowR),
            Act = Act.Chop, Pivot = new(0.28f, -0.48f, 0.08f)
        };
        /// <summary>
        /// Fallback for every unmatched item in For; G turns its axis (-0.3, 1, 0) into about
        /// (-0.29, 0.96, 0).
        /// </summary>
        static readonly HoldPose SmallThing = new()
        {
            Grip = new Vector3(0.17f, -0.15f, 0.37f),
            Fwd = new Vector3(-0.35f, 0.15f, 1f), Up = Vector3.up, Scale = 0.62f,
            Right = G(new Vector3(0f, 0f, 0f), new Vector3(-0.3f, 1f, 0f), 0.029f, ElbowR),  // сжимает кулак: толстее
            Act = Act.Punch, Pivot = new(0.28f, -0.48f, 0.08f)
        };
        /// <summary>Заряд взрывчатки в ладони — для броска.</summary>
        static readonly HoldPose Charge = new()
        {
            Grip = new Vector3(0.17f, -0.15f, 0.39f),
            Fwd = new Vector3(-0.35f, 0.15f, 1f), Up = Vector3.up, Scale = 0.6f,
            Right = G(new Vector3(0f, -0.01f, 0f), Vector3.forward, 0.034f, ElbowR),
            Act = Act.Throw, Pivot = new(0.28f, -0.48f, 0.08f)
        };

        /// <summary>
        /// The right hand takes the trigger (IndexOut) 0.070 below the grip point and the left
        /// wraps under it at -0.128; AimGrip is centred at x = 0.
        /// </summary>
        static readonly HoldPose PistolPose = new()
        {
            Grip = new Vector3(0.15f, -0.17f, 0.40f),                 // рукоять чуть в сторону правого глаза
            Fwd = new Vector3(-0.07f, 0.03f, 1f), Up = Vector3.up,
            CanAim = true, AimGrip = new Vector3(0f, -0.128f, 0.36f), AimFwd = Vector3.forward, AimUp = Vector3.up,
            Right = G(new Vector3(0f, -0.070f, 0.020f), new Vector3(0f, 1f, 0.22f), 0.021f, new(0.22f, -0.48f, 0.06f), trigger: true),
            Left = G(new Vector3(0f, -0.128f, 0.030f), new Vector3(0f, 1f, 0.22f), 0.026f, new(-0.18f, -0.48f, 0.10f)),
            Act = Act.Shoot, Pivot = new(0.2f, -0.45f, 0.06f)
        };
        /// <summary>
        /// The left hand sits 0.360 ahead of the grip with a forward axis, while the right takes
        /// the trigger.
        /// </summary>
        static readonly HoldPose RiflePose = new()
        {
            Grip = new Vector3(0.17f, -0.19f, 0.36f),
            Fwd = new Vector3(-0.06f, 0.03f, 1f), Up = Vector3.up,
            CanAim = true, AimGrip = new Vector3(0f, -0.098f, 0.27f), AimFwd = Vector3.forward, AimUp = Vector3.up,
            Right = G(new Vector3(0f, -0.050f, -0.010f), new Vector3(0f, 1f, 0.35f), 0.024f, new(0.22f, -0.48f, 0.06f), trigger: true),
            Left = G(new Vector3(0f, 0.012f, 0.360f), Vector3.forward, 0.024f, new(-0.19f, -0.48f, 0.15f)),  // ручка цевья, не ствола
            Act = Act.Shoot, Pivot = new(0.2f, -0.45f, 0f)
        };
        /// <summary>
        /// Same hip grip as RiflePose; the left hand is nearer (0.240), and AimGrip sits lower and
        /// farther than the rifle's.
        /// </summary>
        static readonly HoldPose CrossbowPose = new()
        {
            Grip = new Vector3(0.17f, -0.19f, 0.36f),
            Fwd = new Vector3(-0.06f, 0.03f, 1f), Up = Vector3.up,
            CanAim = true, AimGrip = new Vector3(0f, -0.118f, 0.30f), AimFwd = Vector3.forward, AimUp = Vector3.up,
            Right = G(new Vector3(0f, -0.010f, 0f), new Vector3(0f, 1f, 0.35f), 0.026f, new(0.22f, -0.48f, 0.06f), trigger: true),
            Left = G(new Vector3(0f, 0f, 0.240f), Vector3.forward, 0.026f, new(-0.19f, -0.48f, 0.15f)),
            Act = Act.Shoot, Pivot = new(0.2f, -0.45f, 0f)
        };
        /// <summary>Лук: держит левая рука, правая — у тетивы.</summary>
        static readonly HoldPose BowPose = new()
        {
            Grip = new Vector3(-0.07f, -0.25f, 0.43f),
            Fwd = new Vector3(-0.30f, 0.12f, 1f), Up = new Vector3(-0.6f, 1f, 0),
            CanAim = true, AimGrip = new Vector3(0.02f, -0.11f, 0.36f),
            AimFwd = new Vector3(0.05f, 0.02f, 1f), AimUp = new Vector3(0.2f, 1f, 0),
            Right = G(new Vector3(0f, 0f, -0.210f), Vector3.up, 0.008f, new(0.33f, -0.38f, 0f)),
            Left = G(Vector3.zero, Vector3.up, 0.021f, new(-0.22f, -0.46f, 0.18f)),
            Act = Act.Shoot, Pivot = new(0.1f, -0.45f, 0f)
        };
    }
}
