/*
 * Places a held item and drives both arms to it each frame, working out a grip point and an item
 * rotation from a HoldState and the item's HoldSpec. Solve picks a base pose per HoldClass, then
 * adjusts it in order: stride sway, stowing, pulling back from walls, shoulder shrug, pushing out
 * of the body, reach limits, smoothing and a front-of-chest guard. It then reaches the grip arm,
 * puts the holder on that hand, and places the support hand or runs the bow hands. BowAfterPose
 * has to run after the arms have settled. It seats the string and arrow on the finished hand and
 * reads the string-in-fist offset that the next Solve uses. Look turns torso, neck and head toward
 * a direction within fixed limits.
 */
using System.Collections.Generic;
using GaldaLix.Shared;
using UnityEngine;

namespace GaldaLix.Client
{
    /// <summary>
    /// Moves a held item where the holder's hands are.
    /// </summary>
    public sealed class AvatarHold
    {
        /// <summary>
        /// Points on the bow sequence (0 to 1): below this the right hand reaches back for an
        /// arrow. The value is also used as a plain length and offset elsewhere.
        /// </summary>
        public const float BowReach = 0.22f;
        /// <summary>
        /// From BowReach up to this point of the sequence, the hand moves the arrow from passing to
        /// parked.
        /// </summary>
        public const float BowPull = 0.36f;

        /// <summary>
        /// From BowPull up to this point, the arrow travels to the string. At or past it the hand
        /// is on the string.
        /// </summary>
        public const float BowNockAt = 0.6f;
        /// <summary>
        /// Below this point DrawNow returns zero draw.
        /// </summary>
        public const float BowReady = 0.62f;
        /// <summary>
        /// At or below this point DrawOfSeq is zero, so between BowReady and here the string sits
        /// at RaisedDraw times the eased aim.
        /// </summary>
        public const float BowSet = 0.66f;

        /// <summary>
        /// Roll in degrees applied to the bow when it is drawn and aimed.
        /// </summary>
        private const float CantDrawn = -10f;
        /// <summary>
        /// Roll in degrees applied to the bow in the low carry.
        /// </summary>
        private const float CantLow = 32f;

        /// <summary>
        /// Downward pitch in degrees of the low bow carry and of a long gun's low ready. A magazine
        /// reload also uses it as a roll.
        /// </summary>
        private const float LowDown = 30f;

        /// <summary>
        /// Inward yaw in degrees of the low bow carry.
        /// </summary>
        private const float LowIn = -30f;
        /// <summary>
        /// Cache for BowRootOf: the holder last seen and the bow root found under it.
        /// </summary>
        private Transform _bowRoot, _bowOf;
        /// <summary>
        /// Finger point on the animator's right hand, used to seat the string and the held arrow.
        /// </summary>
        private BowParts.Fingers _bowFingers;

        /// <summary>
        /// Where the string sat in the right hand's frame, averaged over frames by BowAfterPose.
        /// BowHand subtracts it so the fingers, not the hand origin, land on the string.
        /// </summary>
        private Vector3 _stringInFist;

        /// <summary>
        /// Set by BowHand and read by BowAfterPose: the hand is fully weighted on the string, and
        /// the arrow is held in the fingers.
        /// </summary>
        private bool _stringInFistSet, _bowOnString, _bowArrowInHand;
        /// <summary>
        /// Direction the held arrow's tip points, set by BowHand while the arrow is fetched.
        /// </summary>
        private Vector3 _bowTipward;

        /// <summary>
        /// Aim direction from BowPose. Loosed and the arrow-angle check in BowAfterPose read it.
        /// </summary>
        private Vector3 _bowLook;

        public bool ArrowShown;

        /// <summary>
        /// Outputs of the bow pass. The two offsets are -1 whenever BowAfterPose could not measure
        /// them this frame.
        /// </summary>
        public float BowDraw, BowStringOff = -1f, BowArrowOff = -1f;
        public bool BowNocked;

        /// <summary>
        /// How far each arm still runs into the torso after the final pose, and where along the arm
        /// (0 at the upper-arm sample, 1 at the hand frame). An "At" value is -1 when no sample is
        /// inside.
        /// </summary>
        public float ArmInTorso, RightInTorso, LeftInTorso;
        public float RightInTorsoAt, LeftInTorsoAt;
        /// <summary>
        /// Last sequence and aim value BowHand saw. BowAfterPose needs the aim to be at least 0.99
        /// before it measures the arrow angle.
        /// </summary>
        public float LastBowSeq, LastBowAim;
        /// <summary>
        /// Fraction of draw held while aimed before the pull proper. The value is also used as an
        /// offset length and as the torso's share of a spread look.
        /// </summary>
        public const float RaisedDraw = 0.2f;

        /// <summary>
        /// Left-arm pole from BowPose, reused by BowHand when it pushes the bow arm clear.
        /// </summary>
        private Vector3 _bowPoleL = Vector3.left;

        private readonly AvatarEquipment _gear;
        private readonly Transform _head;
        /// <summary>
        /// The avatar's forward in the head bone's local frame at construction. Face rebuilds it
        /// through the current head rotation.
        /// </summary>
        private readonly Vector3 _faceLocal;
        /// <summary>
        /// Leftover errors returned by HandFrame.Reach for the grip arm and the other arm. Solve
        /// zeroes both at the start of each call.
        /// </summary>
        public float MainError, SupportError;
        public Vector3 MainTarget, SupportTarget;
        public bool SupportUsed;

        /// <summary>
        /// Smoothed item rotation in the torso's frame, used by the steady long-gun carry.
        /// </summary>
        private Quaternion _carryRot = Quaternion.identity;

        /// <summary>
        /// WallBlock is the smoothed wall amount from 0 to 1. SupportCurl copies the reload clip's
        /// finger curl, -1 when none. Pushed is how far Clear moved the grip this frame.
        /// </summary>
        public float WallBlock, SupportCurl = -1f, Pushed;
        /// <summary>
        /// Smoothed wall breach, and how much of it comes from a low obstacle (0 to 1). Both carry
        /// over between frames.
        /// </summary>
        private float _wall;
        private float _wallLow;
        /// <summary>
        /// Curl from the reload clip this frame. Solve resets it to -1 before the hand pass.
        /// </summary>
        private float _reloadCurl = -1f;

        /// <summary>
        /// Distance from the support shoulder to the support hand target, divided by the arm's
        /// length. Above 1 the arm cannot reach.
        /// </summary>
        public float SupportStretch;

        /// <summary>
        /// Holder and holder-space point the support hand was last aimed at.
        /// </summary>
        public Transform SupportHolder;

        public Vector3 SupportLocal;

        private readonly Transform _neck, _torso, _hips;
        public readonly AvatarBody Body;
        /// <summary>
        /// Chest forward and up, and head up, in bone-local frames captured at construction from
        /// the avatar root's axes.
        /// </summary>
        private readonly Vector3 _torsoFwdLocal, _torsoUpLocal, _headUpLocal;

        /// <summary>
        /// Limits in degrees for Look, measured off the chest frame.
        /// </summary>
        public const float LookYaw = 70f;
        public const float LookUp = 60f, LookDown = 55f;

        /// <summary>
        /// False until the steady carry has a first sample. Solve clears it whenever the carry does
        /// not apply, so the next start snaps with no lag.
        /// </summary>
        private bool _carrySet;

        private Vector3 _carryPos;
        /// <summary>
        /// Aim on the previous Solve. Its change per second stiffens the carry spring.
        /// </summary>
        private float _carryAim;
        /// <summary>
        /// Height in metres (times scale) of the lift at the middle of the bow raise. Also used as
        /// a sprint drop and as an offset.
        /// </summary>
        public const float SprintDrop = 0.06f;

        /// <summary>
        /// Clip-carry weight moving toward HoldState.ClipCarry at 4 per second.
        /// </summary>
        private float _clipCarry;

        public static bool WallAvoid = true;

        public static bool LowReady = true;

        public static bool FrontCarry = true;

        public static bool SteadyCarry = true;

        public static bool WristClearOn = true;

        /// <summary>
        /// Euler angles in degrees for the across-the-front long-gun carry, relative to the
        /// half-pitched body rotation.
        /// </summary>
        public static float FrontPitch = 27f, FrontYaw = -38f, FrontCant = -15f;

        /// <summary>
        /// Butt offset from the right shoulder for the front carry, in the half-pitched body frame,
        /// scaled by body scale.
        /// </summary>
        public static Vector3 FrontButt = new(-0.03f, -0.06f, 0.06f);

        /// <summary>
        /// Recorded right-hand rotation for the rifle idle, with the hand's Rot removed. While
        /// null, ClipCarryPose returns false and clip carry does not apply.
        /// </summary>
        public Quaternion? RifleIdleHand = null;

        /// <summary>
        /// Item pitch and yaw in degrees relative to the recorded idle hand, for the clip carry.
        /// </summary>
        public static float RifleIdlePitch = 18f, RifleIdleYaw = -8f;

        public static bool ClipHands;
        /// <summary>
        /// Minimum distance, times scale, that a grip must stay ahead of its shoulder along the
        /// chest's forward: firearms, then every other class. Negative values allow that much
        /// behind. Both are also used as offsets.
        /// </summary>
        public const float MinFrontOfChest = -0.06f;

        public const float MinFrontOfChestOther = -0.1f;

        /// <summary>
        /// Diagnostics from the last Solve: the signed facing yaw off the chest in degrees, and how
        /// far the front guard pushed the item.
        /// </summary>
        public float LastYawOffChest, LastFrontFix;

        private Transform _root;

        public static bool FrontGuard = true;

        /// <summary>
        /// Set to 0 or more, this replaces the wall raycasts with a fixed breach and counts it as
        /// straight ahead.
        /// </summary>
        public static float CheckWall = -1f;

        /// <summary>
        /// Margin kept from the body when pushing items out. Also the largest step the reach loops
        /// take.
        /// </summary>
        private const float ClearMargin = 0.02f;
        /// <summary>
        /// Largest facing yaw off the chest in degrees: fully aimed, and at low ready. The limit
        /// blends with aim.
        /// </summary>
        public static float MaxHoldYawOffChest = 70f, LowReadyYawOffChest = 50f;

        /// <summary>
        /// Cache for TwistRound: the part found, the holder it was found under, and its starting
        /// local rotation.
        /// </summary>
        private Transform _round, _roundOf;
        private Quaternion _roundBase;

        /// <summary>
        /// How far the string is drawn at this point of the bow sequence.
        /// </summary>
        private static float DrawOfSeq(float seq)
        {
            // Maps the pull section of the sequence onto 0 to 1. For example, seq 0.83 gives (0.83
            // - 0.66) / 0.34 = 0.5.
            return seq <= BowSet ? 0f : Mathf.Clamp01((seq - BowSet) / (1f - BowSet));
        }

        /// <summary>
        /// The <see cref="BowParts.RootOf"/> of the holder in hand — resolved once and
        /// cached, since every caller reads it per frame.
        /// </summary>
        private Transform BowRootOf(Transform holder)
        {
            // Resolves again when the holder changes, or when the cached root is gone while a
            // holder is present. It also forgets the learned string offset, because that offset
            // belonged to the old bow.
            if (_bowOf != holder || (_bowRoot == null && holder != null))
            {
                _bowOf = holder;
                _bowRoot = BowParts.RootOf(holder);
                _stringInFistSet = false;
            }

            return _bowRoot;
        }

        /// <summary>
        /// The chest's own frame, not the body root's: a run pitches the whole
        /// torso over, and a bow held to the chest has to go over with it.
        /// </summary>
        private void TorsoAxes(Quaternion yaw, out Vector3 f, out Vector3 u, out Vector3 r)
        {
            if (_torso == null)
            {
                // With no torso bone, falls back to the yaw's flat axes and world up.
                f = yaw * Vector3.forward;
                u = Vector3.up;
                r = yaw * Vector3.right;
                return;
            }

            f = _torso.rotation * _torsoFwdLocal;
            u = _torso.rotation * _torsoUpLocal;
            // Re-orthogonalises: right comes from up × forward, then up is rebuilt from forward ×
            // right, so the three axes are square even after the bone has drifted.
            r = Vector3.Cross(u, f).normalized;
            u = Vector3.Cross(f, r).normalized;
        }

        /// <summary>
        /// The head and neck capsules — kept apart from the torso containment.
        /// </summary>
        private bool IsHeadCap(in AvatarBody.Capsule c)
        {
            // A capsule counts as head when it starts on the head or neck bone, or ends on the
            // head.
            return c.BoneA == _head || c.BoneA == _neck || c.BoneB == _head;
        }

        /// <summary>
        /// How far a point has pushed into the torso's capsules, and which way
        /// is out.
        /// </summary>
        private float TorsoDepth(Vector3 p, out Vector3 normal)
        {
            // Depth with no margin: positive only when the point is inside a capsule.
            return TorsoDepth(p, 0f, out normal);
        }

        /// <summary>
        /// How far a point is from <paramref name="margin"/> clear of the body, and which
        /// way is out there: zero past that, the positive push back to it. The
        /// deepest capsule decides the push.
        /// </summary>
        private float TorsoDepth(Vector3 p, float margin, out Vector3 normal)
        {
            // Only capsules of part 0 count, and head capsules are skipped. With no body the
            // result is zero and the normal is a zero vector.
            float deepest = 0f;
            normal = Vector3.zero;
            if (Body == null)
            {
                return 0f;
            }

            foreach (AvatarBody.Capsule c in Body.Caps)
            {
                if (c.Part != 0 || IsHeadCap(in c))
                {
                    continue;
                }

                Vector3 a = c.BoneA.TransformPoint(c.LocalA);
                Vector3 d = c.BoneB.TransformPoint(c.LocalB) - a;
                // Projects the point onto the capsule's segment, clamped to its ends. A segment of
                // near-zero length is treated as its start point.
                float t = d.sqrMagnitude > 1e-08f
                    ? Mathf.Clamp01(Vector3.Dot(p - a, d) / d.sqrMagnitude)
                    : 0f;
                Vector3 push = p - (a + d * t);
                // Radius plus margin minus the distance to the axis. For example, radius 0.15,
                // margin 0.07 and a point 0.1 from the axis give a push of 0.12.
                float slack = c.Radius + margin - push.magnitude;
                if (slack > deepest)
                {
                    deepest = slack;
                    // A point on the axis has no outward direction, so up is used.
                    normal = push.sqrMagnitude > 1e-10f ? push.normalized : Vector3.up;
                }
            }

            return deepest;
        }

        /// <summary>
        /// Moves a point out of the head and neck capsules within a margin, in up to four passes,
        /// never along the kept direction. Each pass pushes by the deepest capsule's overlap.
        /// </summary>
        private Vector3 OutOfHead(Vector3 p, Vector3 keep, float margin)
        {
            if (Body == null)
            {
                return p;
            }

            AvatarBody.Capsule[] caps = Body.Caps;
            // Four passes at most, because each push can land the point inside another head
            // capsule.
            for (int pass = 0; pass < 4; pass++)
            {
                float worst = 0f;
                Vector3 way = Vector3.zero;
                for (int n = 0; n < caps.Length; n++)
                {
                    AvatarBody.Capsule c = caps[n];
                    // The opposite filter to TorsoDepth: only the head and neck capsules of part
                    // 0.
                    if (c.Part != 0 || !IsHeadCap(in c))
                    {
                        continue;
                    }

                    Vector3 a = c.BoneA.TransformPoint(c.LocalA);
                    Vector3 axis = c.BoneB.TransformPoint(c.LocalB) - a;
                    float t = axis.sqrMagnitude > 1e-08f
                        ? Mathf.Clamp01(Vector3.Dot(p - a, axis) / axis.sqrMagnitude)
                        : 0f;
                    Vector3 push = p - (a + axis * t);
                    float slack = c.Radius + margin - push.magnitude;
                    if (slack > worst)
                    {
                        worst = slack;

                        // Never along the kept direction.
                        way = Vector3.ProjectOnPlane(
                            push.sqrMagnitude > 1e-10f ? push : Vector3.right, keep);
                    }
                }

                // Stops once clear, or when the only way out runs along the kept direction.
                if (worst <= 0f || way.sqrMagnitude < 1e-10f)
                {
                    break;
                }

                p += way.normalized * worst;
            }

            return p;
        }

        /// <summary>
        /// Builds the bow's pose in the left hand. A low carry and a drawn pose at the face are
        /// each reach-limited, then blended by eased aim. Writes the grip, the rotation and the
        /// left-arm pole.
        /// </summary>
        private void BowPose(in HoldState st, in HoldSpec spec, Vector3 shL, Vector3 shR, Quaternion qa,
            ref Vector3 grip, ref Quaternion itemRot, ref Vector3 poleL)
        {
            float s = st.Scale;
            HandFrame left = _gear.LeftHand;
            // Current draw from DrawNow: zero while loosing or before BowReady.
            float draw = DrawNow(in st);

            // Arrow rest in the bow model's space. Span(d) is the distance from the rest to the
            // nock at draw d.
            Vector3 rest = WeaponModels.BowArrowRest;
            float Span(float d)
            {
                return (rest - WeaponModels.BowNock(d)).magnitude;
            }

            Quaternion Turn(Quaternion r0, Vector3 line)
            {
                // Turns r0 so that the bow's arrow line at the current draw lies along the given
                // line.
                return Quaternion.FromToRotation(r0 * WeaponModels.BowArrowDir(WeaponModels.BowNock(draw)), line) * r0;
            }

            Vector3 look = qa * Vector3.forward;

            // The string nocks in front of the face.
            Vector3 nock = _head != null ? _head.position : (shL + shR) * 0.5f + qa * (V(0f, RaisedDraw, 0.05f) * s);
            // The string anchor: a fixed offset from the nock point, pushed out of the head and
            // neck without moving along the look direction, with a 0.012 margin times scale.
            Vector3 anchor = OutOfHead(nock + qa * (V(0.035f, 0.03f, 0.075f) * s), look, 0.012f * s);
            Quaternion r0h = Turn(qa * Quaternion.Euler(0f, 0f, CantDrawn), look);
            // Puts the arrow rest one full-draw span ahead of the anchor, so a fully drawn string
            // would sit at the anchor.
            Vector3 targetHeld = anchor + look * Span(1f);

            // Backs the rest toward the face until the left arm can reach it.
            targetHeld = BowArmReach(left, shL, targetHeld, r0h, rest, -look);

            // The faster the feet go, the lower the bow is carried.
            float low = Mathf.Clamp01((st.Speed - 2.5f) / 3f);
            // Low runs 0 at speed 2.5 to 1 at 5.5, so the carry pitch eases from 30 down to 15
            // degrees as speed rises.
            float ready = Mathf.Lerp(LowDown, 15f, low);
            // Only 30% of the view pitch reaches the low carry, clamped between -8 and 12 degrees.
            Quaternion flat = st.Yaw * Quaternion.Euler(Mathf.Clamp(st.Pitch * 0.3f, -8f, 12f), 0f, 0f);
            Vector3 lowW = flat * Quaternion.Euler(ready, LowIn, 0f) * Vector3.forward;
            TorsoAxes(st.Yaw, out Vector3 fwd, out Vector3 up, out Vector3 right);

            // The low hand point sits below and ahead of the shoulder midpoint. It drops less (0.3
            // instead of 0.36) as speed rises.
            Vector3 hand = (shL + shR) * 0.5f +
                           (right * -0.01f - up * Mathf.Lerp(BowPull, 0.3f, low) + fwd * 0.28f) * s;

            // A bow over the body clears the whole torso.
            for (int pass = 0; pass < 4; pass++)
            {
                // Up to four horizontal pushes keep the low hand 0.07 times scale out of the torso
                // capsules.
                float depth = TorsoDepth(hand, 0.07f * s, out Vector3 way);
                if (depth <= 0f)
                {
                    break;
                }

                hand += Vector3.ProjectOnPlane(way, Vector3.up).normalized * depth;
            }

            Quaternion r0l = Turn(flat * Quaternion.Euler(ready, LowIn, CantLow), lowW);
            Vector3 handAt = hand + lowW * Span(0f);
            // This time the rest backs toward the left shoulder, not along the look, until the arm
            // can reach.
            handAt = BowArmReach(left, shL, handAt, r0l, rest, (shL - handAt).normalized);
            float e = Ease.InOutSine(Mathf.Clamp01(st.Aim));
            Vector3 wd = Vector3.Slerp(lowW, look, e).normalized;
            // The blend adds a lift that is zero at both ends and peaks at e = 0.5. With scale 1
            // that is 0.06 m up at mid-raise.
            Vector3 wp = Vector3.Lerp(handAt, targetHeld, e) + st.Yaw * Vector3.up * (SprintDrop * s * Mathf.Sin(e * Mathf.PI));
            Quaternion rotMax = Quaternion.Slerp(flat * Quaternion.Euler(ready, LowIn, CantLow),
                qa * Quaternion.Euler(0f, 0f, CantDrawn), e);
            itemRot = Turn(rotMax, wd);
            // The grip is placed so that the model's arrow rest lands on the blended point.
            grip = wp - itemRot * rest;
            _bowLook = look;
            // The left elbow's pole blends from the low body frame to the aim frame. It is kept
            // for BowHand.
            poleL = Quaternion.Slerp(flat, qa, e) * V(-0.75f, -0.6f, -0.15f);
            _bowPoleL = poleL;
        }

        /// <summary>
        /// Moves the goal back along <paramref name="back"/> until the arm can
        /// reach it, before the inverse kinematics runs.
        /// </summary>
        private Vector3 BowArmReach(HandFrame arm, Vector3 shoulder, Vector3 restAt, Quaternion rot,
            Vector3 restLocal, Vector3 back)
        {
            // With no arm, the point is returned as given.
            if (arm == null)
            {
                return restAt;
            }

            // Where the hand origin sits relative to a rest point, for a hand posed with the
            // Basis(up, forward) convention under rot.
            Vector3 handOffset = rot * HandFrame.Basis(Vector3.up, Vector3.forward) *
                                 Quaternion.Inverse(arm.Rot) * arm.Offset;
            // Aims for 97% of the full arm length, leaving slack for the IK.
            float reach = (arm.L1 + arm.L2) * 0.97f;
            // Steps of 1 cm along back, at most 40, so the point moves at most 0.4 m along a unit
            // direction.
            for (int i = 0; i < 40; i++)
            {
                Vector3 hand = restAt - rot * restLocal - handOffset;
                if (Vector3.Distance(shoulder, hand) <= reach)
                {
                    break;
                }

                restAt += back * 0.01f;
            }

            return restAt;
        }

        /// <summary>
        /// Drives the right hand through the bow sequence. First it pushes the bow arm out of the
        /// torso, then it places the hand by sequence phase, reaches, and pushes the bow arm out of
        /// the drawing arm's path. It leaves flags for BowAfterPose.
        /// </summary>
        private void BowHand(in HoldState st, HoldSpec spec, Transform holder, Vector3 shR, Quaternion qr,
            Quaternion qa, float s)
        {
            // The right hand works the string. The left one holds the bow.
            HandFrame main = _gear.RightHand;
            HandFrame support = _gear.LeftHand;

            // The left arm is cleared only when no action is running (Action below 0.5).
            if (support != null && st.Action < 0.5f)
            {
                ClearArm(support, support.Frame.position, support.Frame.rotation, _bowPoleL, 1f);
            }

            // Push the bow arm out of the torso, across the holder's forward axis.
            for (int pass = 0; support != null && st.Action < 0.5f && pass < 4; pass++)
            {
                // Pushes across the holder's forward, and adds each push to MainTarget so the
                // reported target follows. It gives up after four passes or when the only way out
                // runs along forward.
                float depth = ArmDepth(support, out Vector3 way);
                if (depth <= 0.004f)
                {
                    break;
                }

                Vector3 normal = holder.forward;
                Vector3 push = Vector3.ProjectOnPlane(way, normal);
                if (push.sqrMagnitude < 1e-06f)
                {
                    break;
                }

                push = push.normalized * (depth + 0.01f * s);
                support.Reach(support.Frame.position + push, support.Frame.rotation, _bowPoleL, 1f, 0f);
                MainTarget += push;
            }

            Transform root = BowRootOf(holder);
            Vector3 StringAt(float d)
            {
                // With no bow root found, the string is estimated behind the support point: 0.42 m
                // along the holder's back per full draw.
                return root != null ? root.TransformPoint(WeaponModels.BowNock(d)) : holder.TransformPoint(spec.SupportPoint) - holder.forward * (0.42f * d);
            }

            LastBowSeq = st.BowSeq;
            LastBowAim = st.Aim;
            float u = st.BowSeq;
            float draw = DrawNow(in st);
            Vector3 up = holder.up;

            // The arrow's world direction at the current draw, or the holder's forward with no bow
            // root.
            Vector3 forward = root != null
                ? root.TransformDirection(WeaponModels.BowArrowDir(WeaponModels.BowNock(draw)))
                : holder.forward;

            // The chest's frame, not the body root's.
            TorsoAxes(st.Yaw, out Vector3 fwd, out Vector3 up2, out Vector3 right);
            // The right hand's body frame takes 35% of the view pitch.
            Quaternion flat = st.Yaw * Quaternion.Euler(st.Pitch * 0.35f, 0f, 0f);
            // IK weight of the right arm. Zero leaves the hand where the animation put it.
            float lowR = 1f;
            // The right elbow's pole, blended from the body frame to the flat aim frame by aim.
            Vector3 @base = Vector3.Slerp(qr * V(0.9f, -0.5f, -0.4f), flat * V(1f, 0.05f, -0.6f), Mathf.Clamp01(st.Aim));
            bool onString = false, setback = false, inHand = false;
            Vector3 grip;
            Quaternion itemRot;

            if (u < 0f && st.BowLoose <= 0f)
            {
                // No sequence and no loose: target the hand's own pose at zero weight.
                grip = main.Frame.position;
                itemRot = main.Frame.rotation;
                lowR = 0f;
            }
            else if (st.BowLoose > 0f)
            {
                // Follow-through after the loose. g is 0 at BowLoose 1 and reaches 1 once BowLoose
                // is at or below 0.6.
                float g = Ease.OutQuad(Mathf.Clamp01((1f - st.BowLoose) * 2.5f));
                grip = Loosed(StringAt(1f), right, s, g);
                // While loosing, the hand is upright and faces the aim direction cached by
                // BowPose.
                itemRot = HandFrame.Basis(up, _bowLook);
                @base = flat * V(1f, 0.05f, -0.6f);
            }
            else if (u < BowNockAt)
            {
                // Fetch phase. Key points are taken relative to the right shoulder in chest axes,
                // scaled, and `nocked` is the follow-through spot after a loose.
                Vector3 bowAt = StringAt(0f);
                Vector3 nocked = Loosed(StringAt(1f), right, s, 1f);
                Vector3 sling = shR + (right * BowReach + up2 * 0f + fwd * 0.1f) * s;
                Vector3 raised = shR + (right * 0.14f + up2 * RaisedDraw - fwd * ClearMargin) * s;

                Vector3 passing = shR + (right * 0.07f + up2 * 0.13f - fwd * 0.13f) * s;
                Vector3 parked = passing + (up2 * 0.3f + right * 0.05f + fwd * SprintDrop) * s;
                Vector3 held = shR + (right * 0.16f + up2 * 0.18f + fwd * RaisedDraw) * s;
                // First part (sequence below 0.22): a spline from the loose spot, by the sling and
                // raised points, to the passing point.
                if (u < BowReach)
                {
                    float t = u / BowReach;
                    grip = Path(nocked, sling, raised, passing, t);
                    itemRot = HandFrame.Basis(Vector3.Slerp(up, up2, t),
                        Vector3.Slerp(forward, -fwd, t));
                    @base = Vector3.Slerp(@base, right * 0.8f - up2 * RaisedDraw - fwd * 0.5f, t);
                }
                else if (u < BowPull)
                {
                    // Second part: passing to parked, eased. The arrow counts as in hand past 15%
                    // of it.
                    float j = Ease.InOutSine((u - BowReach) / (BowPull - BowReach));
                    grip = Vector3.Lerp(passing, parked, j);
                    itemRot = HandFrame.Basis(up2, -fwd);
                    @base = right * 0.8f - up2 * RaisedDraw - fwd * 0.5f;
                    inHand = j > 0.15f;
                }
                else
                {
                    // Up and back along to the string.
                    float t = (u - BowPull) / (BowNockAt - BowPull);
                    // Last part: parked, up to held, then onto the resting string. The third key
                    // point sits 60% from held toward the string, shifted 5 cm times scale to the
                    // right.
                    grip = Path(parked, held, Vector3.Lerp(held, bowAt, BowNockAt) + right * (0.05f * s), bowAt, t);
                    itemRot = HandFrame.Basis(Vector3.Slerp(up2, up, t), Vector3.Slerp(-fwd, forward, t));
                    @base = Vector3.Slerp(right * 0.8f - up2 * RaisedDraw - fwd * 0.5f, @base, t);
                    inHand = true;
                }

                // While the arrow is held, its tip swings from up-and-forward toward the arrow
                // line as the hand nears the string.
                _bowTipward = inHand ? Vector3.Slerp((up2 * BowNockAt + fwd * 0.8f).normalized, forward, Mathf.Clamp01((u - BowPull) / (BowNockAt - BowPull))) : forward;
                // Up to three pushes keep the fetching hand 0.07 times scale outside the torso.
                // The pushes follow the capsule normal.
                for (int pass = 0; pass < 3; pass++)
                {
                    float depth = TorsoDepth(grip, 0.07f * s, out Vector3 way);
                    if (depth <= 0f)
                    {
                        break;
                    }

                    grip += way * depth;
                }
            }
            else
            {
                // On the string: the hand tracks the nock at the current draw. It turns from
                // outward toward the arrow line as aim rises.
                grip = StringAt(draw);
                Vector3 outward = Vector3.ProjectOnPlane(-right, up).normalized;
                itemRot = HandFrame.Basis(up, Vector3.Slerp(outward, forward, Ease.InOutSine(Mathf.Clamp01(st.Aim))));
                onString = true;
                setback = true;
            }

            // Once the string's place in the fist is known, the hand is offset so the fingers land
            // on the string.
            Vector3 handAt = onString && _stringInFistSet ? grip - itemRot * _stringInFist : grip;
            SupportTarget = grip;
            // On the bow, SupportTarget and SupportUsed describe the string hand. The error comes
            // from the right hand's reach.
            SupportUsed = onString && lowR > 0.99f;
            SupportError = main.Reach(handAt, itemRot, @base, lowR, 0f);

            // Arm clearing runs only when the right hand is weighted more than half.
            if (lowR > 0.5f)
            {
                ClearArm(main, handAt, itemRot, @base, lowR);
            }

            // While fully on the string, measures the right arm's depth in the torso and shifts
            // the left hand sideways to the arrow line by it. It then reads the string point again
            // and re-reaches the right hand, up to four times.
            for (int pass = 0; onString && lowR > 0.99f && pass < 4; pass++)
            {
                float depth = ArmDepth(main, out Vector3 way);
                if (depth <= 0.004f)
                {
                    break;
                }

                Vector3 push = Vector3.ProjectOnPlane(way, forward);
                if (push.sqrMagnitude < 1e-06f)
                {
                    break;
                }

                push = push.normalized * (depth + 0.01f * s);
                support.Reach(support.Frame.position + push, support.Frame.rotation, _bowPoleL, 1f, 0f);
                MainTarget += push;
                grip = StringAt(draw);
                handAt = _stringInFistSet ? grip - itemRot * _stringInFist : grip;
                SupportTarget = grip;
                SupportError = main.Reach(handAt, itemRot, @base, lowR, 0f);
                ClearArm(main, handAt, itemRot, @base, lowR);
            }

            _bowOnString = onString && lowR > 0.99f;
            _bowArrowInHand = inHand;
            BowDraw = draw;
            BowNocked = setback;
            ArrowShown = inHand;
        }

        private Vector3 Loosed(Vector3 fullDraw, Vector3 outward, float s, float k)
        {
            // Moves back against the aim by 5 cm and outward by 8 cm at full k, both times scale.
            return fullDraw - _bowLook * (0.05f * s * k) + outward * (0.08f * s * k);
        }

        private static float DrawNow(in HoldState st)
        {
            if (st.BowLoose > 0f)
            {
                return 0f;
            }

            // For example, seq 0.83 and aim 1 give Lerp(0.2, 1, 0.5) = 0.6. Between 0.62 and 0.66
            // the draw holds at 0.2 times eased aim.
            return st.BowSeq >= BowReady ? Mathf.Lerp(RaisedDraw * Ease.InOutSine(Mathf.Clamp01(st.Aim)), 1f, DrawOfSeq(st.BowSeq)) : 0f;
        }

        /// <summary>
        /// Catmull-Rom spline through a, b, c and e. The ends are mirrored so the curve starts at a
        /// and ends at e.
        /// </summary>
        private static Vector3 Path(Vector3 a, Vector3 b, Vector3 c, Vector3 e, float u)
        {
            // Splits 0 to 1 into three segments. For example, u = 0.5 becomes segment 1 at t =
            // 0.5, halfway between b and c. u = 1 gives segment 2 at t = 1, which is e.
            u = Mathf.Clamp01(u) * 3f;
            int seg = Mathf.Min(2, (int)u);
            float t = u - seg;
            Vector3[] p = { a - (b - a), a, b, c, e, e + (e - c) };
            Vector3 p0 = p[seg], p1 = p[seg + 1], p2 = p[seg + 2], p3 = p[seg + 3];
            float t2 = t * t, t3 = t2 * t;
            return 0.5f * (2f * p1 + (-p0 + p2) * t + (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2
                + (-p0 + 3f * p1 - 3f * p2 + p3) * t3);
        }

        // Bends the pole outward from the body until the arm no longer runs through it.
        private void ClearArm(HandFrame arm, Vector3 target, Quaternion rot, Vector3 pole, float w)
        {
            // Up to six tries. Each tips the pole toward the way out at 1.5 times weight and
            // reaches again. It stops once the arm's depth is 4 mm or less.
            for (int pass = 0; pass < 6; pass++)
            {
                if (ArmDepth(arm, out Vector3 way) <= 0.004f)
                {
                    return;
                }

                pole = (pole.normalized + way * 1.5f).normalized;
                arm.Reach(target, rot, pole, w, 0f);
            }
        }

        private float ArmDepth(HandFrame arm, out Vector3 way)
        {
            return ArmDepth(arm, out way, out _);
        }

        /// <summary>
        /// Right and left arm depth in the torso, with where along each arm the deepest sample
        /// sits.
        /// </summary>
        public void ArmsInTorso(out float right, out float rightAt, out float left, out float leftAt)
        {
            right = ArmDepth(_gear.RightHand, out _, out rightAt);
            left = ArmDepth(_gear.LeftHand, out _, out leftAt);
        }

        /// <summary>
        /// How far the arm's bones still run through the chest, and which way
        /// is out. Sampled along the arm's whole line, from the upper arm to
        /// the hand.
        /// </summary>
        private float ArmDepth(HandFrame arm, out Vector3 way, out float at)
        {
            // With no arm: depth zero, a zero direction and at = -1.
            float g = 0f;
            way = Vector3.zero;
            at = -1f;
            if (arm == null)
            {
                return 0f;
            }

            Vector3 shoulder = arm.Upper.position;
            Vector3 elbow = arm.Lower.position;
            Vector3 wrist = arm.Hand.position;
            Vector3 hand = arm.Frame.position;
            const int STEPS = 12;
            // Thirteen samples. The first 40% of t covers only the outer 60% of the upper arm,
            // leaving out the part near the shoulder. For example, t = 0.25 is 77.5% of the way to
            // the elbow. Then elbow to wrist, then wrist to hand frame.
            for (int k = 0; k <= STEPS; k++)
            {
                float t = (float)k / STEPS;
                Vector3 p = t < 0.4f
                    ? Vector3.Lerp(shoulder, elbow, 0.4f + t * 1.5f)
                    : t < 0.8f
                        ? Vector3.Lerp(elbow, wrist, (t - 0.4f) / 0.4f)
                        : Vector3.Lerp(wrist, hand, (t - 0.8f) / (1f - 0.8f));
                float depth = TorsoDepth(p, out Vector3 dir);
                if (depth > g)
                {
                    g = depth;
                    way = dir;
                    at = t;
                }
            }

            return g;
        }

        /// <summary>
        /// Runs last, once the arm has settled: seats the string and the held
        /// arrow on the finished hand, and measures what is left inside the torso.
        /// </summary>
        public void BowAfterPose()
        {
            // Both offsets start unmeasured on each call.
            BowStringOff = BowArrowOff = -1f;
            HandFrame right = _gear.RightHand;
            if (_bowRoot == null || right == null)
            {
                return;
            }

            // With the hand on the string, the bow is posed to the finger point with the nocked
            // state.
            if (_bowOnString && _bowFingers.Valid)
            {
                Vector3 fingers = _bowFingers.Point;
                BowParts.Pose(_bowRoot, fingers, BowNocked);

                // The finger point in the right hand's frame. It is averaged half-and-half with
                // the previous value, and taken as is on the first frame after a reset.
                Vector3 inFist = Quaternion.Inverse(right.Frame.rotation) * (fingers - right.Frame.position);
                _stringInFist = _stringInFistSet ? Vector3.Lerp(_stringInFist, inFist, 0.5f) : inFist;
                _stringInFistSet = true;
                if (WeaponModels.BowStringMiddle(_bowRoot, out Vector3 mid))
                {
                    BowStringOff = Vector3.Distance(mid, fingers);
                }

                // The arrow angle is measured only when nocked, fully aimed, and drawn at least
                // the bow's minimum draw.
                if (BowNocked && LastBowAim >= 0.99f && BowDraw >= Ranged.Get(ItemId.Bow).MinDraw &&
                    BowParts.ArrowWay(_bowRoot, out _, out Vector3 w))
                {
                    BowArrowOff = Vector3.Angle(w, _bowLook);
                }
            }
            else
            {
                // Off the string, the bow is posed with no finger point.
                BowParts.Pose(_bowRoot, null, false);

                // A held arrow sits at the fingers, tip along the hand's working line.
                Transform arrow = _bowRoot.Find("Part_Arrow");
                if (arrow != null && _bowArrowInHand && _bowFingers.Valid)
                {
                    // The arrow object is switched on only if it is off.
                    if (!arrow.gameObject.activeSelf)
                    {
                        arrow.gameObject.SetActive(true);
                    }

                    Vector3 tipward = _bowTipward.sqrMagnitude > 1e-06f ? _bowTipward.normalized : Vector3.up;
                    // The arrow's origin is set one arrow length from the fingers along the tip
                    // direction, facing that way.
                    arrow.SetPositionAndRotation(_bowFingers.Point + tipward * Ranged.Length(ItemId.Bow),
                        Quaternion.LookRotation(tipward, Vector3.up));
                }
            }

            // The final pose made this frame.
            RightInTorso = ArmDepth(right, out _, out RightInTorsoAt);
            LeftInTorso = ArmDepth(_gear.LeftHand, out _, out LeftInTorsoAt);
            ArmInTorso = Mathf.Max(RightInTorso, LeftInTorso);
        }

        public AvatarHold(PlayerAvatar avatar, AvatarEquipment gear)
        {
            _gear = gear;
            _head = avatar.Head;
            Animator animator = avatar.Animator;
            _neck = animator.GetBoneTransform(HumanBodyBones.Neck);
            _hips = animator.GetBoneTransform(HumanBodyBones.Hips);
            // Chest frame bone: upper chest, else chest, else spine.
            _torso = animator.GetBoneTransform(HumanBodyBones.UpperChest) ??
                     animator.GetBoneTransform(HumanBodyBones.Chest) ??
                     animator.GetBoneTransform(HumanBodyBones.Spine);
            Transform root = avatar.transform;
            if (_head != null)
            {
                // Root forward and up in the head's local frame at construction. Face and the roll
                // levelling in Look depend on these.
                _faceLocal = Quaternion.Inverse(_head.rotation) * root.forward;
                _headUpLocal = Quaternion.Inverse(_head.rotation) * root.up;
            }

            if (_torso != null)
            {
                // The same capture for the torso, read back by TorsoAxes and Look.
                _torsoFwdLocal = Quaternion.Inverse(_torso.rotation) * root.forward;
                _torsoUpLocal = Quaternion.Inverse(_torso.rotation) * root.up;
            }

            CharacterEntry entry = avatar.Entry;
            // Head radius defaults to 0.11 without an entry and is scaled by the root's vertical
            // world scale.
            Body = new AvatarBody(animator, entry != null ? entry.Prefab : null,
                (entry != null ? entry.HeadRadius : 0.11f) * root.lossyScale.y);
            foreach (HandFrame hand in new[] { gear.LeftHand, gear.RightHand })
            {
                if (hand != null)
                {
                    hand.Body = Body;
                    // The hands' body scale is the character's height over 1.8. It defaults to
                    // 1.8, which gives a scale of 1.
                    hand.BodyScale = (entry != null ? entry.Height : 1.8f) / 1.8f;
                }
            }

            // The finger point used by the bow is read from the animator once, here.
            _bowFingers = BowParts.Fingers.Of(animator, false);
            _root = root;
        }

        /// <summary>
        /// Which way the avatar's face points, read off the head bone.
        /// </summary>
        public Vector3 Face
        {
            // Falls back to world forward with no head bone.
            get { return _head != null ? _head.rotation * _faceLocal : Vector3.forward; }
        }

        /// <summary>
        /// Turns the head toward want, limited off the chest, and returns the limited direction.
        /// With spread, the torso and neck take a larger share of the turn and the roll.
        /// </summary>
        public Vector3 Look(Vector3 want, bool spread = false)
        {
            // A missing head or a near-zero direction returns the current face direction
            // unchanged.
            if (_head == null || want.sqrMagnitude < 1e-6f)
            {
                return Face;
            }

            want.Normalize();

            // Within the turn limits, measured off the chest.
            if (_torso != null)
            {
                // Works in the chest frame rebuilt square, the same way TorsoAxes does.
                Vector3 fwd = _torso.rotation * _torsoFwdLocal;
                Vector3 up = _torso.rotation * _torsoUpLocal;
                Vector3 rt = Vector3.Cross(up, fwd).normalized;
                up = Vector3.Cross(fwd, rt).normalized;
                float x = Vector3.Dot(want, rt);
                float y = Vector3.Dot(want, up);
                float z = Vector3.Dot(want, fwd);
                // Yaw and pitch of want in that frame. For example, a target straight to the right
                // has yaw 90, clamped to 70.
                float yaw = Mathf.Atan2(x, z) * Mathf.Rad2Deg;
                float pitch = Mathf.Atan2(y, new Vector2(x, z).magnitude) * Mathf.Rad2Deg;
                yaw = Mathf.Clamp(yaw, -LookYaw, LookYaw);
                pitch = Mathf.Clamp(pitch, -LookDown, LookUp);

                float cosPitch = Mathf.Cos(pitch * Mathf.Deg2Rad);
                // Rebuilds the direction from the clamped angles.
                want = (rt * (Mathf.Sin(yaw * Mathf.Deg2Rad) * cosPitch)
                        + up * Mathf.Sin(pitch * Mathf.Deg2Rad)
                        + fwd * (Mathf.Cos(yaw * Mathf.Deg2Rad) * cosPitch)).normalized;
            }

            if (spread && _torso != null)
            {
                // With spread, the torso turns 20% of the way from the current face direction to
                // the target.
                _torso.rotation = Quaternion.Slerp(Quaternion.identity,
                    Quaternion.FromToRotation(Face, want), RaisedDraw) * _torso.rotation;
            }

            if (_neck != null)
            {
                // The neck takes 50% (spread) or 45% of the remaining turn.
                _neck.rotation = Quaternion.Slerp(Quaternion.identity,
                    Quaternion.FromToRotation(Face, want), spread ? 0.5f : 0.45f) * _neck.rotation;
            }

            // The head then takes whatever turn is left, so Face ends on want.
            _head.rotation = Quaternion.FromToRotation(Face, want) * _head.rotation;

            // Level the horizon, within a limited roll.
            Vector3 up2 = _head.rotation * _headUpLocal;
            Vector3 world = Vector3.ProjectOnPlane(Vector3.up, want);
            // With want near vertical, world up has no part across it, so roll levelling is
            // skipped.
            if (world.sqrMagnitude > 1e-4f)
            {
                float roll = Vector3.SignedAngle(Vector3.ProjectOnPlane(up2, want), world, want);
                // Roll toward a level horizon, limited to 25 degrees either way.
                roll = Mathf.Clamp(roll, -25f, 25f);
                if (spread && _neck != null)
                {
                    // With spread, the neck takes half the roll. The head is then re-aimed and the
                    // remaining roll measured again.
                    _neck.rotation = Quaternion.AngleAxis(roll * 0.5f, want) * _neck.rotation;
                    _head.rotation = Quaternion.FromToRotation(Face, want) * _head.rotation;
                    up2 = _head.rotation * _headUpLocal;
                    roll = Mathf.Clamp(Vector3.SignedAngle(Vector3.ProjectOnPlane(up2, want), world, want), -25f, 25f);
                }

                _head.rotation = Quaternion.AngleAxis(roll, want) * _head.rotation;
            }

            return want;
        }

        private static Vector3 V(float x, float y, float z)
        {
            return new Vector3(x, y, z);
        }

        /// <summary>
        /// How far the hold has blended into a clip-carry right now, as left by
        /// the last <see cref="Solve"/>.
        /// </summary>
        public float ClipCarryWeight
        {
            get { return _clipCarry; }
        }

        /// <summary>
        /// The rifle placed on the animated main hand, using the recorded idle
        /// hand rotation, with its roll levelled to the body.
        /// </summary>
        private bool ClipCarryPose(in HoldSpec spec, Quaternion qr, out Vector3 grip, out Quaternion rot)
        {
            // Returns false with no hands or frames, or with no recorded idle hand.
            grip = default;
            rot = Quaternion.identity;
            HandFrame main = _gear.RightHand;
            HandFrame support = _gear.LeftHand;
            if (main == null || support == null || main.Frame == null || support.Frame == null)
            {
                return false;
            }

            if (!RifleIdleHand.HasValue || _root == null)
            {
                return false;
            }

            // The recorded idle hand rotation with the hand's Rot added back.
            Quaternion idle = RifleIdleHand.Value * main.Rot;
            Quaternion pitched = Quaternion.Euler(RifleIdlePitch, RifleIdleYaw, 0f);
            // The item's rotation relative to the idle hand. Applied to the live hand, it keeps
            // the item in the same place in the grip as the animation moves the hand.
            Quaternion relative = Quaternion.Inverse(idle) * pitched;
            rot = main.Frame.rotation * relative;

            // Level the roll on the barrel axis.
            Vector3 barrel = rot * Vector3.forward;
            // Rolls the item about its barrel until its up matches the body's up.
            Vector3 cur = Vector3.ProjectOnPlane(rot * Vector3.up, barrel);
            Vector3 want = Vector3.ProjectOnPlane(qr * Vector3.up, barrel);
            if (cur.sqrMagnitude > 1e-06f && want.sqrMagnitude > 1e-06f)
            {
                rot = Quaternion.AngleAxis(Vector3.SignedAngle(cur, want, barrel), barrel) * rot;
            }

            // Places the item so that its grip point lands on the hand frame.
            grip = main.Frame.position - rot * spec.Grip;
            return true;
        }

        /// <summary>
        /// The chest's flat forward, square to the line between the shoulders.
        /// </summary>
        private static Vector3 ChestForward(Vector3 shR, Vector3 shL, Quaternion fallback)
        {
            // Shoulder line flattened onto the ground. Up crossed by it gives forward.
            Vector3 across = shR - shL;
            across.y = 0f;
            if (across.sqrMagnitude < 1e-06f)
            {
                // With the shoulders stacked vertically, the fallback's flat forward is used.
                Vector3 fb = fallback * Vector3.forward;
                fb.y = 0f;
                return fb.normalized;
            }

            Vector3 right = across.normalized;
            return Vector3.Cross(right, Vector3.up).normalized;
        }

        /// <summary>
        /// Runs once per frame. It builds the hold pose from the state and drives the arms. It must
        /// run before BowAfterPose, which reads the bow flags set here.
        /// </summary>
        public void Solve(in HoldState stIn, bool dead)
        {
            // Outputs are cleared first, so an early return leaves them zeroed.
            SupportError = MainError = 0f;
            SupportUsed = false;
            LastFrontFix = LastYawOffChest = 0f;

            // The body moved this frame; every volume check below is against
            // where it is now.
            if (Body != null)
            {
                // Capsules are refreshed before the early return, so the body stays current even
                // when dead or without hands.
                Body.RefreshCapsules();
            }

            HandFrame main = _gear.RightHand;
            HandFrame support = _gear.LeftHand;
            // Dead, or missing a hand: no pose is applied this frame.
            if (dead || main == null || support == null)
            {
                return;
            }

            HoldSpec spec = _gear.HeldSpec;
            Transform holder = _gear.HeldObject != null ? _gear.HeldObject.transform : null;
            // Works on a local copy. The yaw clamp below does not change the caller's state.
            HoldState st = stIn;
            float s = st.Scale;
            Vector3 shR = main.Upper.position;
            Vector3 shL = support.Upper.position;
            Vector3 chestFwd = ChestForward(shR, shL, st.Yaw);

            // Keep the facing within a turn limit of the chest.
            Vector3 faceNow = st.Yaw * Vector3.forward;
            // Facing limit. For example, facing 80 degrees off the chest at aim 0 is clamped to 50
            // degrees off, on the same side.
            faceNow.y = 0f;
            if (faceNow.sqrMagnitude > 1e-06f)
            {
                float off = Vector3.SignedAngle(chestFwd, faceNow.normalized, Vector3.up);
                LastYawOffChest = off;
                if (FrontGuard)
                {
                    float maxOff = Mathf.Lerp(LowReadyYawOffChest, MaxHoldYawOffChest, Mathf.Clamp01(st.Aim));
                    float aOff = Mathf.Abs(off);
                    if (aOff > maxOff)
                    {
                        st.Yaw = Quaternion.AngleAxis(Mathf.Sign(off) * maxOff, Vector3.up) *
                                 Quaternion.LookRotation(chestFwd, Vector3.up);
                    }
                }
            }

            // qa carries the full view pitch and qr 45% of it. Most rest poses below use qr and
            // aimed poses use qa.
            Quaternion qa = st.Yaw * Quaternion.Euler(st.Pitch, 0f, 0f);
            Quaternion qr = st.Yaw * Quaternion.Euler(st.Pitch * 0.45f, 0f, 0f);

            Vector3 center = (shR + shL) * 0.5f;
            // Full arm length of the main arm, used for the handgun's extended reach.
            float l = main.L1 + main.L2;

            // compact: elbows in while running, two-handers only.
            float compact = Mathf.Clamp01((st.Speed - 3.5f) / 2.5f) * (1f - st.Aim);
            // Compact rises from 0 at speed 3.5 to 1 at speed 6 and fades with aim. For example,
            // speed 4.75 at aim 0 gives 0.5.
            Vector3 mainPole = qr * V(0.55f, -0.8f, -0.25f);
            Vector3 supportPole = qr * V(-0.55f, -0.8f, -0.25f);
            // A holder exists and the class is not unarmed. Every later adjustment checks this.
            bool holding = holder != null && spec.Class != HoldClass.Unarmed;
            Vector3 grip = Vector3.zero;
            Quaternion itemRot = Quaternion.identity;
            // Set only by a spear thrust. The reach pass uses them to shorten the jab.
            Vector3 thrustAnchor = Vector3.zero;
            Vector3 thrustDir = Vector3.zero;
            switch (spec.Class)
            {
                // Three low carries, chosen by the FrontCarry and LowReady switches. A rocket
                // launcher replaces any of them. The low pose blends into the aimed pose by eased
                // aim.
                case HoldClass.LongGun:
                {
                    bool frontLow = FrontCarry && LowReady && !(spec.Item == ItemId.RocketLauncher);
                    Quaternion lowRot;
                    Vector3 offs;
                    if (frontLow)
                    {
                        // Across the front of the torso.
                        lowRot = qr * Quaternion.Euler(FrontPitch + 4f * compact,
                            FrontYaw - 8f * compact, FrontCant - 14f * compact);
                        // Front carry: pitch, yaw and cant grow with compact, and the butt drops
                        // by up to 0.06 times scale.
                        offs = shR + qr * ((FrontButt + Vector3.down * (SprintDrop * compact)) * s);
                    }
                    else if (LowReady)
                    {
                        lowRot = qr * Quaternion.Euler(LowDown + 8f * compact, -44f - 4f * compact, -14f);
                        offs = shR + qr * (V(-0.005f, -0.13f, 0.03f) * s);
                    }
                    else
                    {
                        lowRot = qr * Quaternion.Euler(LowDown + 12f * compact,
                            -22f - 10f * compact, 0f);
                        offs = shR + qr * (V(-0.03f, -0.075f, 0.07f) * s);
                    }

                    if (spec.Item == ItemId.RocketLauncher)
                    {
                        lowRot = qr * Quaternion.Euler(14f + 8f * compact, -4f, 0f);
                        offs = shR + qr * (V(0.01f, 0.01f, 0.03f) * s);
                    }

                    float e = Ease.InOutSine(st.Aim);
                    Quaternion rot = Quaternion.Slerp(lowRot, qa, e);
                    // The aimed pose places the butt at a fixed offset from the right shoulder in
                    // the aim frame.
                    Vector3 hold = shR + qa * (V(-0.025f, -0.035f, 0.05f) * s) - qa * spec.Butt;
                    // Low grip: the butt goes at the low offset, except in the plain low ready,
                    // where the support point is placed near the left shoulder.
                    Vector3 lowSupport = frontLow
                        ? offs - lowRot * spec.Butt
                        : LowReady && spec.Item != ItemId.RocketLauncher
                            ? shL +
                              qr * (V(0.12f, -0.34f, BowReach) * s) -
                              lowRot * spec.SupportPoint
                            : offs - lowRot * spec.Butt;

                    // Live clip carry blends over the procedural low pose.
                    _clipCarry = st.Dt <= 0f ? st.ClipCarry : Mathf.MoveTowards(_clipCarry, st.ClipCarry, st.Dt * 4f);
                    // Clip carry only with a two-handed, right-handed, non-rocket item and a
                    // recorded idle hand. Its low pose replaces the procedural one in proportion
                    // to the eased weight.
                    if (_clipCarry > 0.001f && spec.Support && !spec.LeftMain &&
                        spec.Item != ItemId.RocketLauncher &&
                        ClipCarryPose(in spec, qr, out Vector3 clipGrip, out Quaternion clipRot))
                    {
                        float t = Ease.InOutSine(_clipCarry);
                        lowRot = Quaternion.Slerp(lowRot, clipRot, t);
                        lowSupport = Vector3.Lerp(lowSupport, clipGrip, t);
                        rot = Quaternion.Slerp(lowRot, qa, e);
                    }

                    // Grip position blends by the same eased aim as the rotation.
                    grip = Vector3.Lerp(lowSupport, hold, e);

                    if (st.Reload >= 0f && spec.Item == ItemId.Crossbow)
                    {
                        // Crossbow reload: the front tips up.
                        float reload = ReloadTilt(in st);
                        // Crossbow reload: up to 50 degrees of pitch and a drop toward the hip at
                        // full tilt.
                        rot *= Quaternion.Euler(50f * reload, -8f * reload, 0f);
                        grip += qr * (V(MinFrontOfChestOther, -0.26f, 0.18f) * (s * reload));
                    }
                    else if (st.Reload >= 0f)
                    {
                        // Magazine reload: a small tilt.
                        float reload = ReloadTilt(in st);
                        // Magazine reload: up to 18 degrees of pitch and 30 of roll, with a small
                        // offset.
                        rot *= Quaternion.Euler(18f * reload, 0f, LowDown * reload);
                        grip += qr * (V(0.03f, -0.08f, 0.08f) * (s * reload));
                    }

                    // The fire kick: the muzzle climbs, the weapon drives rearward.
                    rot *= Quaternion.Euler(-5f * st.Recoil, 0f, 0f);
                    // At full recoil, the muzzle rises 5 degrees and the item slides back 3 cm.
                    grip -= rot * Vector3.forward * (0.03f * st.Recoil);
                    itemRot = rot;
                    // Elbow poles: the right one blends toward the aim frame by aim, and the front
                    // carry sets the left one too.
                    mainPole = Quaternion.Slerp(qr, qa, st.Aim) * V(BowNockAt, -0.75f, -0.2f);
                    if (frontLow)
                    {
                        supportPole = Quaternion.Slerp(qr, qa, st.Aim) * V(-0.7f, -0.7f, MinFrontOfChestOther);
                    }

                    break;
                }
                case HoldClass.Handgun:
                {
                    // From a low point by the hip to 93% of arm length ahead of the shoulder
                    // midpoint, in the aim frame.
                    Vector3 lowHip = center + qr * (V(SprintDrop, -0.3f, 0.3f) * s);
                    Vector3 during = center + qa * V(0.01f * s, 0.1f * s, l * 0.93f);
                    grip = Vector3.Lerp(lowHip, during, st.Aim);
                    itemRot = Quaternion.Slerp(qr * Quaternion.Euler(40f, -8f, 0f), qa, st.Aim);
                    if (st.Reload >= 0f)
                    {
                        float reload = ReloadTilt(in st);
                        itemRot *= Quaternion.Euler(25f * reload, 0f, 20f * reload);
                        // Pulls toward a reload spot in proportion to the tilt, half as much at
                        // full aim.
                        grip = Vector3.Lerp(grip,
                            center + qr * (V(0.04f, -0.2f, 0.26f) * s),
                            reload * (1f - st.Aim * 0.5f));
                    }

                    itemRot *= Quaternion.Euler(-9f * st.Recoil, 0f, 0f);
                    grip -= itemRot * Vector3.forward * (0.02f * st.Recoil);
                    mainPole = Vector3.Slerp(qr * V(BowNockAt, -0.8f, MinFrontOfChestOther), qa * V(0.45f, -0.85f, MinFrontOfChestOther), st.Aim);
                    supportPole = Vector3.Slerp(qr * V(-0.6f, -0.8f, MinFrontOfChestOther), qa * V(-0.3f, -0.95f, -0.05f), st.Aim);
                    break;
                }
                case HoldClass.Bow:
                    // The bow pose also sets the left elbow's pole.
                    BowPose(in st, in spec, shL, shR, qa, ref grip, ref itemRot, ref supportPole);
                    break;
                case HoldClass.Spear:
                {
                    // Blends by aim from low at the side to raised near the shoulder.
                    Vector3 lowAt = shR + qr * (V(MinFrontOfChest, -0.33f, 0.14f) * s);
                    Vector3 ready = shR + qa * (V(0.04f, 0.1f, MinFrontOfChest) * s);
                    grip = Vector3.Lerp(lowAt, ready, st.Aim);
                    itemRot = Quaternion.Slerp(qr * Quaternion.Euler(-12f, -18f, 0f), qa * Quaternion.Euler(-4f, 0f, 0f), st.Aim);

                    // The jab: out along the spear and back. The anchor is kept
                    // so the reach checks below can shorten the jab alone.
                    if (st.Thrust > 0f)
                    {
                        // w follows 0.5 - 0.5 cos(2π th): zero at th 0 and 1, one at th 0.5. The
                        // jab reaches 0.42 m times scale at the midpoint.
                        float th = Mathf.Clamp01(st.Thrust);
                        float w = 0.5f - 0.5f * Mathf.Cos(th * Mathf.PI * 2f);
                        thrustAnchor = grip;
                        thrustDir = itemRot * Vector3.forward;
                        grip += thrustDir * (0.42f * s * w);
                    }

                    mainPole = Vector3.Slerp(qr * V(0.5f, -0.8f, -0.3f), qa * V(0.8f, 0.1f, -0.6f), st.Aim);
                    break;
                }
                case HoldClass.TwoHandTool:
                {
                    Vector3 c = shR + qr * (V(-0.14f, -0.34f, 0.3f) * s);
                    grip = c;
                    // The hold's own axes are set to fixed directions in the body frame.
                    itemRot = ItemRot(in spec, qr * V(0.3f, 0.85f, 0.3f), qr * Vector3.forward);
                    break;
                }
                case HoldClass.OneHand:
                {
                    Vector3 c = shR + qr * (V(0.05f, -0.42f, 0.24f) * s);
                    grip = c;

                    // Item axes for the one-hand carry: the hold axis mostly forward and up, the
                    // knuckle pointing down and forward.
                    Vector3 hip = qr * V(MinFrontOfChestOther, 0.55f, 0.83f);
                    itemRot = ItemRot(in spec, hip, qr * V(0f, -0.83f, 0.55f));
                    break;
                }
                case HoldClass.Throwable:
                    grip = shR + qr * (V(-0.04f, -0.28f, 0.3f) * s);

                    // Cock back for the throw.
                    if (st.Aim > 0.001f)
                    {
                        // Moves toward a point up and behind the shoulder as aim rises.
                        grip = Vector3.Lerp(grip,
                            shR + qa * (V(0.02f, 0.12f, -0.12f) * s), st.Aim);
                    }

                    // Throwables and plain items keep the rotation the animated hand already has.
                    // The fallback is used only without a hand.
                    itemRot = ClipTurn(in spec, qr);
                    break;
                case HoldClass.Item:

                    grip = shR + qr * (V(-0.04f, -0.27f, 0.28f) * s);

                    itemRot = ClipTurn(in spec, qr * Quaternion.Euler(-15f, 0f, 0f));
                    break;
            }

            // The stride carried up the arm: one-handed items swing with the
            // walk, handguns a little, two-handers not at all.
            if (holding && PlayerAvatar.Flex && Mathf.Abs(st.Stride) > 0.001f && st.Aim < 0.5f)
            {
                // Share 1 for hand-held items, 0.4 for handguns, 0 for the rest. It is mirrored
                // for a left-handed grip, and skipped once aim passes 0.5.
                float share = (spec.Class == HoldClass.OneHand || spec.Class == HoldClass.Throwable || spec.Class == HoldClass.Item)
                    ? 1f
                    : spec.Class == HoldClass.Handgun
                        ? 0.4f
                        : 0f;
                if (spec.LeftMain)
                {
                    share = -share;
                }

                if (share != 0f)
                {
                    float force = st.Stride * share;
                    // At a stride of 1: 9 cm forward, 1.5 cm up and 10 degrees of pitch, all
                    // scaled.
                    grip += qr * (V(0f, 0.015f * Mathf.Abs(force), 0.09f * force) * s);
                    itemRot = Quaternion.AngleAxis(-10f * force, qr * Vector3.right) * itemRot;
                }
            }

            // Stowing: long items go over the shoulder, short ones down the side.
            if (holding && st.Stow > 0.001f)
            {
                // Long items (long gun, tool, spear, bow) take the over-the-shoulder path despite
                // the variable's name.
                bool hip = spec.Class == HoldClass.LongGun || spec.Class == HoldClass.TwoHandTool || spec.Class == HoldClass.Spear || spec.Class == HoldClass.Bow;
                Vector3 handAt = spec.LeftMain ? shL : shR;
                Vector3 slung;
                Quaternion read;
                if (hip)
                {
                    slung = handAt + qr * (V(spec.LeftMain ? -0.02f : 0.02f, 0.12f, -0.08f) * s);
                    read = qr * Quaternion.Euler(-150f, 0f, spec.LeftMain ? 20f : -20f);
                }
                else
                {
                    // Down along the side, muzzle toward the ground.
                    slung = handAt + qr * (V(spec.LeftMain ? -0.1f : 0.1f, -0.52f, 0.02f) * s);
                    // Short items point 80 degrees down along the side.
                    read = qr * Quaternion.Euler(80f, 0f, 0f);
                }

                float shoulder = Ease.InOutSine(Mathf.Clamp01(st.Stow));
                Vector3 arm = hip
                    ? handAt + qr * (V(spec.LeftMain ? -0.22f : 0.22f, 0.3f, 0.12f) * s)
                    : handAt + qr * (V(spec.LeftMain ? -0.24f : 0.24f, -0.3f, 0.22f) * s);
                // Nested lerps give a quadratic Bézier from the grip, by the arm point, to the
                // slung spot, so the item arcs past the shoulder.
                grip = Vector3.Lerp(Vector3.Lerp(grip, arm, shoulder), Vector3.Lerp(arm, slung, shoulder), shoulder);
                itemRot = Quaternion.Slerp(itemRot, read, shoulder);
            }

            WallBlock = 0f;

            // Pulls the held item back from walls ahead, scaled by how far the
            // item would reach into them.
            if (holding && WallAvoid && (PlayerAvatar.World != null || CheckWall >= 0f) && st.Action < 0.5f &&
                st.Stow < 0.5f && (spec.Class == HoldClass.LongGun || spec.Class == HoldClass.Handgun ||
                                   spec.Class == HoldClass.Spear || spec.Class == HoldClass.TwoHandTool ||
                                   spec.Class == HoldClass.OneHand))
            {
                // Tools and one-hand items hang down at the side instead of lifting.
                bool oneHanded = spec.Class == HoldClass.TwoHandTool || spec.Class == HoldClass.OneHand;

                // What is held out, in world meters: past this, a wall shortens it.
                float hold = spec.Class == HoldClass.Handgun ? 0.75f * s :
                    spec.Class == HoldClass.Spear ? 1.5f * s :
                    oneHanded ? 0.75f * s : 1.05f * s;
                // Rays start at the shoulder midpoint. The look-ahead grows with speed, from 0.25
                // m to 0.89 m at speed 8 or more.
                Vector3 o = (shR + shL) * 0.5f;
                float speed = 0.25f + Mathf.Clamp(st.Speed, 0f, 8f) * 0.08f;
                float wall = 0f;
                float low = 0f;
                bool inline = false;
                Vector3 flatFwd = qr * Vector3.forward;
                flatFwd.y = 0f;
                flatFwd.Normalize();
                if (CheckWall >= 0f)
                {
                    wall = CheckWall;
                    inline = true;
                }
                else
                {
                    // Three rays: along the item, along the flat facing, and
                    // between the two.
                    for (int pass = 0; pass < 3; pass++)
                    {
                        // Pass 1 is the flat facing and is always cast. The other two are skipped
                        // when they point steeply down.
                        Vector3 dir = pass switch
                        {
                            0 => itemRot * Vector3.forward,
                            1 => flatFwd,
                            _ => (itemRot * Vector3.forward + flatFwd).normalized,
                        };

                        // An item pointing steeply down is not checked.
                        if (pass != 1 && dir.y < -0.5f)
                        {
                            continue;
                        }

                        // A miss, or a hit with no solid, adds nothing.
                        if (!PlayerAvatar.World.Raycast(o.x, o.y, o.z, dir.x, dir.y, dir.z,
                            hold + speed, out RayHit hit, false, true) ||
                            hit.Solid == null)
                        {
                            continue;
                        }

                        // Breach is the overlap past the ray's length, taken as a share of 55% of
                        // the hold length. For example, hold 1.05, look-ahead 0.25 and a hit at
                        // 1.0 give 0.30 / 0.5775 = 0.52.
                        float breach = Mathf.Clamp01((hold + speed - hit.Distance) / (hold * 0.55f));
                        wall = Mathf.Max(wall, breach);
                        if (pass == 1)
                        {
                            // A hit on the flat facing ray is treated as a wall straight ahead.
                            inline = true; // straight ahead of the body
                        }
                        else if (hit.Y < o.y - 0.5f * s)
                        {
                            // A hit more than half a scale below the shoulders counts as a low
                            // obstacle.
                            low = Mathf.Max(low, breach);
                        }
                    }
                }

                if (inline)
                {
                    // A wall straight ahead overrides the tip-up, so the item lifts aside.
                    low = 0f;
                }

                // The wall amount eases in at a rate of 18 per second and the low share at 8. A
                // step with no time snaps both.
                _wall = st.Dt <= 0f ? wall : Mathf.Lerp(_wall, wall, 1f - Mathf.Exp(-st.Dt * 18f));
                _wallLow = st.Dt <= 0f
                    ? wall > 0f ? low / wall : 0f
                    : Mathf.Lerp(_wallLow, wall > 0f ? low / wall : _wallLow, 1f - Mathf.Exp(-st.Dt * 8f));
                if (_wall > 0.001f)
                {
                    // Lift the item up and aside against a wall, or tip it up
                    // over a low obstacle.
                    Quaternion lift = Quaternion.Slerp(qr * Quaternion.Euler(LookYaw, -55f, CantDrawn),
                        qr * Quaternion.Euler(84f, -75f, CantDrawn),
                        Mathf.Clamp01((_wall - BowNockAt) / 0.4f));
                    // The lift pose moves from (70, -55) to (84, -75) degrees as the wall goes
                    // from 0.6 to 1. The tip-up pose blends in by the low share.
                    Quaternion read = qr * Quaternion.Euler(-65f, -25f, 0f);
                    Quaternion rot = Quaternion.Slerp(lift, read, _wallLow);
                    Vector3 pt = Vector3.Lerp(shR + qr * (V(MinFrontOfChest, -0.2f, 0.04f) * s),
                        shR + qr * (V(-0.12f, -0.14f, 0.12f) * s), _wallLow);

                    // Tools and one-hand items hang down at the side instead.
                    if (oneHanded)
                    {
                        // One-handed items hang straight down at the main side, half a metre times
                        // scale below the shoulder.
                        Vector3 sy = spec.LeftMain ? shL : shR;
                        rot = ItemRot(in spec, qr * Vector3.down, qr * (spec.LeftMain ? Vector3.left : Vector3.right));
                        pt = sy + qr * (V(spec.LeftMain ? -0.06f : 0.06f, -0.5f, 0f) * s);
                    }

                    // Both blend by the eased, smoothed wall amount.
                    itemRot = Quaternion.Slerp(itemRot, rot, Ease.InOutSine(_wall));
                    grip = Vector3.Lerp(grip, pt, Ease.InOutSine(_wall));
                }

                WallBlock = _wall;
            }
            else
            {
                // With no wall check this frame, the wall amount restarts from zero. The low share
                // keeps its last value.
                _wall = 0f;
            }

            Vector3 pRightUpper = main.Upper.position;
            Vector3 pLeftUpper = support.Upper.position;

            // The shoulders shrug toward the hands' targets; the item then
            // follows the shoulders.
            bool backStraight = holding && st.Action < 0.5f && spec.Class != HoldClass.Bow;
            // Shoulders are read before the shrug, so the item can follow them by how far they
            // moved.
            HandFrame gripHand = spec.LeftMain ? support : main;
            HandFrame offHand = spec.LeftMain ? main : support;
            // Each shoulder shrugs toward its grip point. A null lets it settle when not holding
            // steadily or with no support grip.
            gripHand.Shrug(backStraight ? grip + itemRot * spec.Grip : (Vector3?)null);
            offHand.Shrug(backStraight && spec.Support ? grip + itemRot * spec.SupportPoint : (Vector3?)null);
            if (backStraight)
            {
                Vector3 right = main.Upper.position - pRightUpper;
                Vector3 left = support.Upper.position - pLeftUpper;
                // Handguns move by the average of both shoulders. Other items move by their main
                // side.
                grip += spec.Class == HoldClass.Handgun ? (right + left) * 0.5f : spec.LeftMain ? left : right;
            }

            if (holding && Body != null && (st.Action < 0.5f || st.Stow > 0.001f))
            {
                AvatarBody.PointsOf(holder,
                    holder.gameObject.GetInstanceID());
                // The body is refreshed after the shrug, so the push-out checks the moved
                // shoulders.
                Body.Refresh();
                Vector3 before = grip;
                grip = Clear(in spec, holder, grip, itemRot, qr, st.Aim, true);
                Pushed = Vector3.Distance(before, grip);
            }

            // Reach and body clearance run only while no action is running, or while stowing.
            if (holding && (st.Action < 0.5f || st.Stow > 0.001f))
            {
                bool thrusting = spec.Class == HoldClass.Spear && st.Thrust > 0f && thrustDir != Vector3.zero &&
                                 WallBlock < 0.01f;
                float thrustOut = thrusting ? Vector3.Dot(grip - thrustAnchor, thrustDir) : 0f;
                if (thrusting)
                {
                    // The jab is removed first, so reach and clearance settle the anchor alone.
                    grip = thrustAnchor;
                }

                // Three passes of reach and two of clearance. The last pass ends on a reach check.
                for (int pass = 0; pass < 3; pass++)
                {
                    // Support reach only for two-handed non-bow items that are not reloading or
                    // stowing, and for spears only up to half aim.
                    bool levelOnSupportReach = spec.Support && spec.Class != HoldClass.Bow &&
                                               st.Reload < 0f && st.Stow < 0.05f &&
                                               (spec.Class != HoldClass.Spear || st.Aim <= 0.5f);

                    if (levelOnSupportReach)
                        grip = SupportWithinReach(in spec, grip, itemRot);

                    grip = WithinReach(in spec, grip, itemRot);
                    if (Body != null && pass < 2)
                    {
                        grip = Clear(in spec, holder, grip, itemRot, qr, st.Aim, false);
                    }
                }

                // The jab, never past the arm: shorten it until the pose is reachable.
                if (thrusting)
                {
                    // Bisection on the jab length, ten halvings. For example, a 0.42 m jab is
                    // settled to within about 0.4 mm of the longest reachable length.
                    Vector3 anchor = grip;
                    float extent = thrustOut;
                    Vector3 miss = WithinReach(in spec, anchor + thrustDir * extent, itemRot) - (anchor + thrustDir * extent);
                    if (miss.sqrMagnitude > 1e-06f)
                    {
                        float lo = 0f, hi = extent;
                        for (int i = 0; i < 10; i++)
                        {
                            float mid = (lo + hi) * 0.5f;
                            miss = WithinReach(in spec, anchor + thrustDir * mid, itemRot) - (anchor + thrustDir * mid);
                            if (miss.sqrMagnitude > 1e-06f)
                            {
                                hi = mid;
                            }
                            else
                            {
                                lo = mid;
                            }
                        }

                        extent = lo;
                    }

                    grip = anchor + thrustDir * extent;
                }
            }

            // A long gun is smoothed in the chest's frame so it doesn't jitter
            // with the walk.
            if (holding && SteadyCarry && _clipCarry < 0.001f && spec.Class == HoldClass.LongGun && st.Dt > 0f && st.Dt < 0.5f &&
                st.Action < 0.5f && st.Stow < 0.001f && st.Reload < 0f)
            {
                // Smooths the grip in the torso's frame. With no torso it uses the half-pitched
                // body frame at the right shoulder.
                Quaternion body = _torso != null ? _torso.rotation : qr;
                Vector3 bodyPos = _torso != null ? _torso.position : shR;
                Vector3 want = Quaternion.Inverse(body) * (grip - bodyPos);
                Quaternion wantR = Quaternion.Inverse(body) * itemRot;
                if (!_carrySet)
                {
                    _carryPos = want;
                    _carryRot = wantR;
                    _carrySet = true;
                }

                // The spring rate is 14, plus 3 per unit of aim change per second. At rest with a
                // step of 0.02 s, it moves 24% toward the target. An aim change of 0.1 in that
                // step raises this to 44%.
                float spring = 1f - Mathf.Exp(-st.Dt * (14f + 30f * Mathf.Abs(st.Aim - _carryAim) / st.Dt * 0.1f));
                _carryPos = Vector3.Lerp(_carryPos, want, spring);
                _carryRot = Quaternion.Slerp(_carryRot, wantR, spring);
                grip = bodyPos + body * _carryPos;
                itemRot = body * _carryRot;
            }
            else
            {
                _carrySet = false;
            }

            _carryAim = st.Aim;

            // Never let the grips run behind the chest's front plane.
            if (FrontGuard && holding && st.Stow < 0.001f && spec.Class != HoldClass.Unarmed)
            {
                // Along the chest's flat forward, both grip points must stay at least needFront
                // ahead of their shoulders.
                float needFront = (spec.Class == HoldClass.LongGun || spec.Class == HoldClass.Handgun
                    ? MinFrontOfChest
                    : MinFrontOfChestOther) * s;
                Vector3 mainHand = spec.LeftMain ? shL : shR;
                Vector3 supportHand = spec.LeftMain ? shR : shL;
                float front = Vector3.Dot(grip + itemRot * spec.Grip - mainHand, chestFwd);
                if (spec.Support && spec.Class != HoldClass.Bow)
                {
                    front = Mathf.Min(front,
                        Vector3.Dot(grip + itemRot * spec.SupportPoint - supportHand, chestFwd));
                }

                // Pushes the whole item forward by the shortfall. For example, a need of -0.06 and
                // a measured -0.1 push 0.04.
                if (front < needFront)
                {
                    grip += chestFwd * (needFront - front);
                    LastFrontFix = needFront - front;
                }
            }

            if (holding)
            {
                HandFrame gripArm = spec.LeftMain ? support : main;
                Quaternion pose = itemRot * HandFrame.Basis(spec.Axis, spec.Knuckle);
                Vector3 gripTarget = grip + itemRot * spec.Grip;
                MainTarget = gripTarget;
                // Grip weight fades with a running action, except while stowing.
                float w = st.Stow > 0.001f ? 1f : 1f - st.Action;
                MainError = gripArm.Reach(gripTarget, pose, spec.LeftMain ? supportPole : mainPole,
                    w, GripFree(spec.Class, false));

                // The item follows the hand that holds it.
                Quaternion inverse = Quaternion.AngleAxis(-gripArm.GripTurn, Vector3.up) * Quaternion.Inverse(HandFrame.Basis(spec.Axis, spec.Knuckle));
                // Sets the holder's local pose so that its grip point sits at the parent's origin,
                // with the hold basis and the hand's grip turn undone.
                holder.localRotation = inverse;
                holder.localPosition = -(inverse * spec.Grip);
                if (st.Reload >= 0f && spec.Item == ItemId.Crossbow && st.Clip != null &&
                    ClipHand(in st, spec, holder, spec.LeftMain ? st.Clip.Left : st.Clip.Right,
                        out Vector3 pos, out Quaternion rot, out float gate, out _))
                {
                    // The main hand follows the reload clip.
                    gripArm.Reach(pos, rot, spec.LeftMain ? supportPole : mainPole, gate, 0f);
                }

                // Wrist clearing is skipped for an aimed firearm, for the bow and during a spear
                // thrust.
                bool atChest = (spec.Class == HoldClass.LongGun || spec.Class == HoldClass.Handgun) &&
                               st.Aim > 0.5f ||
                               spec.Class == HoldClass.Bow;
                if (WristClearOn && Body != null && w > 0.5f && !atChest)
                {
                    if (spec.Class != HoldClass.Spear || !(st.Thrust > 0f))
                    {
                        // Part to skip in the body check: 3 with both hands on the item, else 1
                        // for left and 2 for right. Clear uses the same mapping.
                        WristClear(gripArm, holder, spec.Support ? 3 : spec.LeftMain ? 1 : 2);
                    }
                }

                HandFrame other = spec.LeftMain ? main : support;

                _reloadCurl = -1f;
                if (spec.Class == HoldClass.Bow)
                {
                    BowHand(in st, spec, holder, shR, qr, qa, s);
                }
                else if (spec.Support)
                {
                    // The support hand slides toward the grip until it can reach.
                    Vector3 supportAt = holder.TransformPoint(spec.SupportPoint);
                    // Support target on the item, before any slide toward the grip.
                    Quaternion supportRot = holder.rotation * HandFrame.Basis(spec.SupportAxis, spec.SupportKnuckle);
                    Vector3 toGrip = holder.TransformPoint(spec.Grip) - supportAt;
                    float arm = toGrip.magnitude;
                    if (arm > 0.1f)
                    {
                        Vector3 dir = toGrip / arm;
                        // The support hand's origin offset from the palm target, rotated into the
                        // target pose.
                        Vector3 at2 = supportRot * Quaternion.Inverse(other.Rot) * other.Offset;
                        float reach = (other.L1 + other.L2) * 0.985f;

                        float maxSlide = MaxSlide(in spec, arm);
                        float k = 0f;
                        // Steps 1 cm toward the grip until the shoulder can reach, up to maxSlide.
                        for (; k < maxSlide && Vector3.Distance(other.Upper.position, supportAt + dir * k - at2) > reach; k += 0.01f)
                        {
                        }

                        if (k > 0f && k < maxSlide)
                        {
                            // Bisects the last centimetre seven times, to about 0.08 mm, for the
                            // nearest reachable slide.
                            float lo = k - 0.01f, hi = k;
                            for (int i = 0; i < 7; i++)
                            {
                                float mid = (lo + hi) * 0.5f;
                                if (Vector3.Distance(other.Upper.position, supportAt + dir * mid - at2) > reach)
                                {
                                    lo = mid;
                                }
                                else
                                {
                                    hi = mid;
                                }
                            }

                            k = hi;
                        }

                        // The slide is capped at maxSlide, even when the hand still cannot reach
                        // there.
                        supportAt += dir * Mathf.Min(k, maxSlide);
                    }

                    if (st.Reload >= 0f)
                    {
                        if (spec.Class == HoldClass.LongGun || spec.Class == HoldClass.Handgun)
                        {
                            ReloadHand(in st, spec, holder, ref supportAt, ref supportRot);
                        }
                    }

                    Vector3 supportHand = supportAt - supportRot * Quaternion.Inverse(other.Rot) * other.Offset;
                    float stretch = Vector3.Distance(other.Upper.position, supportHand) /
                                    Mathf.Max(0.01f, other.L1 + other.L2);
                    SupportStretch = stretch;

                    // Full weight up to a stretch of 1.02, none at 1.15. For example, a stretch of
                    // 1.085 gives 0.5. Reloads always get full weight.
                    float supportWeight = st.Reload >= 0f
                        ? 1f
                        : Mathf.Clamp01((1.15f - stretch) / 0.13f);

                    if (spec.Class == HoldClass.Spear)
                    {
                        // A spear's support hand lets go as it aims.
                        supportWeight *= 1f - st.Aim;
                    }

                    // Stowing releases the support hand over the first third of the stow.
                    supportWeight *= Mathf.Clamp01(1f - st.Stow * 3f);
                    SupportTarget = supportAt;
                    SupportUsed = supportWeight > 0.99f;
                    SupportHolder = holder;
                    SupportLocal = holder.InverseTransformPoint(supportAt);
                    // During a reload the grip-freedom argument is -1.
                    SupportError = other.Reach(supportAt, supportRot,
                        spec.LeftMain ? mainPole : supportPole, supportWeight,
                        st.Reload >= 0f ? -1f : GripFree(spec.Class, true));
                }
            }

            // Curl from the reload clip, or -1 when the clip gave none this frame.
            SupportCurl = _reloadCurl;
        }

        /// <summary>
        /// Pushes the item out of the body. An aimed long gun is first tried
        /// sideways, kept if that leaves the support hand no worse off.
        /// </summary>
        private Vector3 Clear(in HoldSpec spec, Transform holder, Vector3 grip, Quaternion itemRot,
            Quaternion qr, float aim, bool lateral = true)
        {
            Vector3[] points = AvatarBody.PointsOf(holder,
                holder.gameObject.GetInstanceID());
            // Same part mapping as the wrist clearing.
            int part = spec.Support ? 3 : spec.LeftMain ? 1 : 2;

            if (spec.Class == HoldClass.LongGun && aim > 0.5f && lateral)
            {
                Vector3 swung = Body.PushAlong(grip, itemRot, points, part, qr * Vector3.right,
                    ClearMargin, false);

                // The sideways swing is kept when it leaves the support hand in reach, or no more
                // than 5 mm further out than before.
                float over = SupportOver(in spec, swung, itemRot);
                if (over <= 0f || over <= SupportOver(in spec, grip, itemRot) + 0.005f)
                {
                    return swung;
                }
            }

            // Otherwise the push follows the body's own way out.
            return Body.PushOut(grip, itemRot, points, part, ClearMargin, false);
        }

        /// <summary>
        /// How freely each hand may turn about the forearm's axis for a kind of hold.
        /// </summary>
        private static float GripFree(HoldClass c, bool support)
        {
            // Allowances passed to Reach. The support side of a long gun gets 45 and the firing
            // hand 12. Spears get 90 and the bow -1.
            switch (c)
            {
                case HoldClass.LongGun:
                {
                    const float OUTER = 12f;
                    const float INNER = 45f;
                    return support ? INNER : OUTER;
                }
                case HoldClass.Handgun:
                {
                    const float GRIP = 10f;
                    const float REST = 10f;
                    return support ? REST : GRIP;
                }
                case HoldClass.Spear:
                {
                    const float SHAFT = 90f;
                    return SHAFT;
                }
                case HoldClass.TwoHandTool:
                case HoldClass.OneHand:
                {
                    const float SHAFT = 45f;
                    return SHAFT;
                }
                case HoldClass.Bow:
                    return -1f;
                default:
                    return 0f;
            }
        }

        /// <summary>
        /// The item's rotation as the animated hand already holds it, so a
        /// clip-driven hand still holds the item square.
        /// </summary>
        private Quaternion ClipTurn(in HoldSpec spec, Quaternion fallback)
        {
            HandFrame arm = spec.LeftMain ? _gear.LeftHand : _gear.RightHand;
            if (arm == null || arm.Frame == null)
            {
                return fallback;
            }

            // Undoes the hold basis from the hand's current rotation.
            return arm.Frame.rotation * Quaternion.Inverse(HandFrame.Basis(spec.Axis, spec.Knuckle));
        }

        /// <summary>
        /// Moves a grip back until the main hand can reach it, before the
        /// inverse kinematics starts working against it.
        /// </summary>
        private Vector3 WithinReach(in HoldSpec spec, Vector3 grip, Quaternion itemRot)
        {
            HandFrame arm = spec.LeftMain ? _gear.LeftHand : _gear.RightHand;
            if (arm == null)
            {
                return grip;
            }

            // Hand-origin offset for the hold pose, as in BowArmReach.
            Vector3 offset = itemRot * HandFrame.Basis(spec.Axis, spec.Knuckle) *
                             Quaternion.Inverse(arm.Rot) * arm.Offset;
            // Aims for 98.5% of the arm's length.
            float reach = (arm.L1 + arm.L2) * 0.985f;
            Vector3 back = -(itemRot * Vector3.forward);
            Vector3 shoulder = arm.Upper.position;
            for (int i = 0; i < 40; i++)
            {
                Vector3 hand = grip + itemRot * spec.Grip - offset;
                float over = Vector3.Distance(shoulder, hand) - reach;
                if (over <= 0f)
                {
                    break;
                }

                // Back along the item where that helps, else straight at the shoulder.
                Vector3 pull = (shoulder - hand).normalized;
                // Moves back along the item when that points at least somewhat toward the shoulder
                // (dot above 0.35). Otherwise it moves straight at the shoulder.
                Vector3 way = Vector3.Dot(back, pull) > 0.35f ? back : pull;
                float step = Mathf.Max(0.35f, Vector3.Dot(way, pull));
                // The overshoot is divided by how much of each step shortens the distance, with a
                // floor of 0.35. The step is capped at 2 cm. For example, an overshoot of 0.05 at
                // a dot of 0.5 asks for 0.102 m but moves 0.02.
                grip += way * Mathf.Min(over / step + 0.002f, ClearMargin);
            }

            return grip;
        }

        /// <summary>
        /// How far the supporting hand may slide along the item.
        /// </summary>
        private static float MaxSlide(in HoldSpec spec, float span)
        {
            // Least of the span minus 8 cm, the spec's maximum slide, and the spec's slide when
            // that is set (0 or more). Never negative. For example, span 0.3 with a maximum of
            // 0.15 and no set slide gives 0.15.
            return Mathf.Max(0f, Mathf.Min(Mathf.Min(span - 0.08f, spec.SupportSlideMax),
                spec.SupportSlide >= 0f ? spec.SupportSlide : float.MaxValue));
        }

        /// <summary>
        /// How far past its reach the support hand's closest slide point sits:
        /// zero or less means the hand lands.
        /// </summary>
        private float SupportOver(in HoldSpec spec, Vector3 grip, Quaternion itemRot)
        {
            // Despite its name, this arm is the one opposite the main hand.
            HandFrame main = spec.LeftMain ? _gear.RightHand : _gear.LeftHand;
            if (main == null || !spec.Support)
            {
                return 0f;
            }

            Vector3 offset = itemRot * HandFrame.Basis(spec.SupportAxis, spec.SupportKnuckle) *
                             Quaternion.Inverse(main.Rot) * main.Offset;
            Vector3 shoulder = main.Upper.position;
            Vector3 spanVec = spec.Grip - spec.SupportPoint;
            float span = spanVec.magnitude;
            Vector3 step = itemRot * (span > 1e-4f ? spanVec / span : Vector3.zero);
            Vector3 at = grip + itemRot * spec.SupportPoint - offset;
            // The slide point along the item closest to the shoulder, within the allowed slide.
            float o = Mathf.Clamp(Vector3.Dot(shoulder - at, step), 0f, MaxSlide(in spec, span));

            // Distance left past 97% of the arm's length.
            return Vector3.Distance(shoulder, at + step * o) - (main.L1 + main.L2) * 0.97f;
        }

        /// <summary>
        /// Moves a grip until the support hand, sliding along the item, can
        /// reach it, before the inverse kinematics starts working against it.
        /// </summary>
        private Vector3 SupportWithinReach(in HoldSpec spec, Vector3 grip, Quaternion itemRot)
        {
            HandFrame main = spec.LeftMain ? _gear.RightHand : _gear.LeftHand;
            if (main == null)
            {
                return grip;
            }

            Vector3 offset = itemRot * HandFrame.Basis(spec.SupportAxis, spec.SupportKnuckle) *
                             Quaternion.Inverse(main.Rot) * main.Offset;
            float reach = (main.L1 + main.L2) * 0.97f;
            Vector3 shoulder = main.Upper.position;
            Vector3 supportPoint = spec.SupportPoint;
            Vector3 spanVec = spec.Grip - supportPoint; // in holder space
            float span = spanVec.magnitude;
            // Slide direction in holder space, from the support point toward the grip.
            Vector3 slideDir = span > 1e-4f ? spanVec / span : Vector3.zero;

            float maxSlide = MaxSlide(in spec, span);
            // Up to 30 steps of at most 2 cm each. Each step moves the whole item toward the
            // shoulder by the overshoot plus 2 mm.
            for (int i = 0; i < 30; i++)
            {
                Vector3 at = grip + itemRot * supportPoint - offset;
                Vector3 step = itemRot * slideDir;
                float o = Mathf.Clamp(Vector3.Dot(shoulder - at, step), 0f, maxSlide);
                Vector3 closest = at + step * o;
                float over = Vector3.Distance(shoulder, closest) - reach;
                if (over <= 0f)
                {
                    break;
                }

                grip += (shoulder - closest).normalized * Mathf.Min(over + 0.002f, ClearMargin);
            }

            return grip;
        }

        /// <summary>
        /// The reload's tilt: from the clip when it has one, else a sine.
        /// </summary>
        private static float ReloadTilt(in HoldState st)
        {
            float u = Mathf.Clamp01(st.Reload);
            // Without a tilt curve, a sine that peaks at 1 halfway through the reload.
            return st.Clip != null && !st.Clip.Tilt.Empty ? st.Clip.Tilt.At(u) : Mathf.Sin(u * Mathf.PI);
        }

        /// <summary>
        /// Moves the support hand during a firearm reload, from the clip's keys when there is a
        /// clip and model. Otherwise it uses a simple reach to the magazine.
        /// </summary>
        private void ReloadHand(in HoldState st, HoldSpec spec, Transform holder,
            ref Vector3 pt, ref Quaternion rot)
        {
            float u = Mathf.Clamp01(st.Reload);
            ReloadClip clip = st.Clip;
            WeaponModel weapon = WeaponModels.Has(spec.Item) ? WeaponModels.Get(spec.Item) : null;
            if (clip == null || weapon == null)
            {
                // Without a clip: one eased reach to the magazine and back.
                float w = Mathf.Sin(u * Mathf.PI);
                // The reach rises and falls with a sine, and is fully there whenever the sine is
                // 0.625 or more.
                pt = Vector3.Lerp(pt,
                    holder.TransformPoint(spec.Mag) + holder.up * (-0.08f * w),
                    Mathf.Clamp01(w * 1.6f));
                return;
            }

            WeaponRig rig = weapon.Rig;

            if (!ClipHand(in st, spec, holder, spec.LeftMain ? clip.Right : clip.Left,
                    out Vector3 clipPos, out Quaternion rot1, out float w1, out float curl))
            {
                return;
            }

            // The hand twists while the round goes in.
            if (rig.Style == ReloadStyle.Rocket && rig.TwistTurns > 0f && u > 0.6f && u < 0.8f)
            {
                // For rocket rigs with twist turns, between 60% and 80% of the reload the hand
                // rocks up to 38 degrees, three times over. The round part turns with it.
                float left = (u - 0.6f) / 0.2f;
                rot1 = Quaternion.AngleAxis(38f * Mathf.Sin(left * Mathf.PI * 6f), holder.forward) * rot1;
                TwistRound(holder, left);
            }

            // Blends toward the clip's hand pose by the key weight.
            pt = Vector3.Lerp(pt, clipPos, w1);
            rot = Quaternion.Slerp(rot, rot1, w1);
            _reloadCurl = curl;
        }

        /// <summary>
        /// A hand on a live reload clip, in that gun's rig frame. False with
        /// no clip, no model for the item, no keys, or no weight at this point
        /// of the reload.
        /// </summary>
        private bool ClipHand(in HoldState st, HoldSpec spec, Transform holder, List<ReloadClip.Key> keys,
            out Vector3 pos, out Quaternion rot, out float weight, out float curl)
        {
            pos = default;
            rot = Quaternion.identity;
            weight = 0f;
            curl = -1f;
            float u = Mathf.Clamp01(st.Reload);
            ReloadClip clip = st.Clip;
            WeaponModel weapon = WeaponModels.Has(spec.Item) ? WeaponModels.Get(spec.Item) : null;
            if (clip == null || weapon == null || keys == null)
            {
                return false;
            }

            WeaponRig rig = weapon.Rig;
            // A hip point for the pouch, offset from the hips bone in the yaw frame. Without hips,
            // 0.3 m below the holder.
            Vector3 hip = _hips != null
                ? _hips.position + st.Yaw * (V(-0.13f, -0.04f, 0.1f) * st.Scale)
                : holder.position - Vector3.up * 0.3f;
            // Keys live in the rig's frame, which is offset by rig.Grip from the holder. Anchors
            // add it here, and the sampled position takes it off again below.
            Vector3 pouch = holder.InverseTransformPoint(hip) + rig.Grip;
            // Slide travel from the clip's slide curve. Zero without one.
            float sled = clip.Slide.Empty ? 0f : clip.Slide.At(u);
            ReloadClip.AnchorOf anchor = who => who switch
            {
                ReloadClip.At.Mag => rig.Grip + spec.Mag,
                ReloadClip.At.Pouch => pouch,
                ReloadClip.At.Slide => (rig.SightRear != Vector3.zero ? rig.SightRear : rig.Eject) +
                                       rig.SlideTravel * sled,
                ReloadClip.At.Cover => rig.Hinge,
                ReloadClip.At.Port => rig.Eject,
                ReloadClip.At.Muzzle => rig.Muzzle,
                _ => rig.Support,
            };
            HandTarget target = ReloadClip.Sample(keys, u, anchor);
            // A key weight this low counts as no hand this frame.
            if (target.Weight <= 0.001f)
            {
                return false;
            }

            Vector3 forward = holder.rotation * (target.Rot * Vector3.forward);
            Vector3 up = holder.rotation * (target.Rot * Vector3.up);
            // The hand's basis is built from the key's forward and its flipped up.
            rot = HandFrame.Basis(forward, -up);
            pos = holder.TransformPoint(target.Pos - rig.Grip);
            weight = target.Weight;
            curl = target.Curl;
            return true;
        }

        /// <summary>
        /// Turns the item's round part through the reload, in three steps.
        /// </summary>
        private void TwistRound(Transform holder, float u)
        {
            // Looks up the part again only when the holder changes, and records its starting
            // rotation.
            if (_roundOf != holder)
            {
                _roundOf = holder;
                _round = Find(holder, "Part_Round");
                if (_round != null)
                {
                    _roundBase = _round.localRotation;
                }
            }

            if (_round == null)
            {
                return;
            }

            float k = 0f;
            for (int i = 0; i < 3; i++)
            {
                // Three 120-degree steps, each made in the first half of its own third of u. For
                // example, u = 0.5 gives k = 2, which is 240 degrees. It reaches 360 from u = 5/6.
                k += Mathf.Clamp01(u * 6f - i * 2f);
            }

            _round.localRotation = _roundBase * Quaternion.Euler(0f, 0f, 120f * k);
        }

        /// <summary>
        /// Depth-first search for the first transform of that name, the root included.
        /// </summary>
        private static Transform Find(Transform root, string name)
        {
            if (root == null)
            {
                return null;
            }

            if (root.name == name)
            {
                return root;
            }

            for (int i = 0; i < root.childCount; i++)
            {
                Transform hit = Find(root.GetChild(i), name);
                if (hit != null)
                {
                    return hit;
                }
            }

            return null;
        }

        /// <summary>
        /// Rolls the main wrist until no point of the item's model is left
        /// inside the body, up to fifty degrees in all.
        /// </summary>
        private void WristClear(HandFrame main, Transform holder, int skip)
        {
            // Nothing to check with no model points.
            Vector3[] points = AvatarBody.PointsOf(holder, holder.gameObject.GetInstanceID());
            if (points == null || points.Length == 0)
            {
                return;
            }

            // Against the bones as the hand left them.
            Body.Refresh();

            // Up to eight steps, and no more than 50 degrees in all.
            float turned = 0f;
            for (int step = 0; step < 8 && turned < 50f; step++)
            {
                float worst = 0f;

                Vector3 point = default;
                Vector3 swerve = default;
                Vector3 holderPos = holder.position;
                Quaternion holderRot = holder.rotation;
                for (int i = 0; i < points.Length; i++)
                {
                    Vector3 at = holderPos + holderRot * points[i];
                    // Finds the item point deepest in the body, skipping the holding hand's part.
                    float slack = Body.Depth(at, skip, out Vector3 far);
                    if (slack > worst)
                    {
                        worst = slack;
                        point = at;
                        swerve = far;
                    }
                }

                // Stops once the deepest point is within 4 mm.
                if (worst < 0.004f)
                {
                    return;
                }

                Vector3 hand = main.Hand.position;
                Vector3 ray = point - hand;
                // Stops when the point is under 5 cm from the hand. A turn would barely move it
                // there.
                if (ray.magnitude < 0.05f)
                {
                    return;
                }

                // Turns about the axis that swings the point toward the body's way out.
                Vector3 axis = Vector3.Cross(ray, swerve);
                if (axis.sqrMagnitude < 1e-8f)
                {
                    return;
                }

                // The angle is the overlap plus 6 mm, divided by the point's distance from the
                // hand. For example, a 2 cm overlap at 0.4 m gives about 3.7 degrees.
                float by = Mathf.Min(50f - turned, (worst + 0.006f) / ray.magnitude * Mathf.Rad2Deg);
                Quaternion q = Quaternion.AngleAxis(by, axis.normalized);
                main.Hand.rotation = q * main.Hand.rotation;
                turned += by;
            }
        }

        /// The item rotation that puts the hold's axes on the given ones.
        private static Quaternion ItemRot(in HoldSpec spec, Vector3 axis, Vector3 knuckle)
        {
            return HandFrame.Basis(axis, knuckle) * Quaternion.Inverse(HandFrame.Basis(spec.Axis, spec.Knuckle));
        }
    }
}
