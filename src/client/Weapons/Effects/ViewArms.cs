/*
 * Builds a first-person copy of a player's character and poses only its arms so each hand holds a
 * weapon grip. Create instantiates the prefab, and Setup freezes the animator, hides everything
 * but the arms and records each side's bind pose in an Arm. Each frame a caller may set one-shot
 * fit requests through SetFit or SetMeshFit, then calls SetHands or SetHandsShaped. Those run
 * Solve, then SolveArm, then IK and IKOnce, and finally MeshFit, FitFingers or a plain curl.
 * Smoothed values for elbow plane, shoulder shift, wrist turn and seat depth stay on each Arm
 * between frames, and the public static tuning fields are shared by every instance.
 */
using GaldaLix.Shared;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Rendering;

namespace GaldaLix.Client
{
    // The hands on the view-model camera: a copy of the player's body, drawn with only
    // its arms, whose hands are solved onto the held weapon's grips.
    public sealed class ViewArms : MonoBehaviour
    {
        // Body parts this copy keeps visible (the rest is hidden by the shader's mask).
        const int Shown = 112;
        /// <summary>
        /// Both arms are built by Setup, which Create runs before returning the component, so the
        /// solve methods can use them without null checks.
        /// </summary>
        Arm _right, _left;
        Animator _anim;
        /// <summary>
        /// A 0-to-1 blend used only for a mesh-fitted hand whose first request is a corner. It
        /// moves the elbow lean from 0.22 toward SupportElbowIn and the wrist-neutral weight from
        /// WristNeutral toward SupportAimNeutral.
        /// </summary>
        public float Aim;
        /// <summary>
        /// Extra closing for the right hand's fingers after a successful mesh fit: Tighten ×
        /// TightenDegrees on fingers 0–3 and half that on the thumb. For example, 1 gives 7° and
        /// 3.5°.
        /// </summary>
        public float Tighten;

        /// <summary>
        /// Scale for the per-finger offsets, which are clamped to [-1, 1]. FitFingers applies the
        /// full amount and MeshFit half, so an offset of 0.5 bends a finger 20° or 10°.
        /// </summary>
        const float OffsetDegrees = 40f;

        /// <summary>
        /// The item SetGloves last applied. SetGloves returns at once when asked for the same item
        /// again.
        /// </summary>
        ItemId _gloves;

        // The glove shells already built for this copy, one per item.
        readonly Dictionary<ItemId, SkinnedMeshRenderer> _gloveShells = new();

        /// <summary>
        /// Returns null when the character library is missing or invalid, or has no entry for this
        /// player. The prefab is placed under `parent` in local space, so it keeps its own local
        /// pose relative to the holder.
        /// </summary>
        public static ViewArms Create(int playerId, Transform parent, int layer)
        {
            var lib = CharacterLibrary.Instance;
            if (lib == null || !lib.Valid) return null;
            var e = lib.ForPlayer(playerId);
            if (e == null) return null;

            var go = Instantiate(e.Prefab, parent, false);
            go.name = "ViewArms " + e.Name;
            var v = go.AddComponent<ViewArms>();
            v.Setup(layer);
            return v;
        }

        /// <summary>
        /// The animator is disabled so the bone rotations written by the solver are not
        /// overwritten. The LOD group is disabled so only renderers named with LOD0 draw. The arms
        /// are measured last, from the pose the instance has when it is created.
        /// </summary>
        void Setup(int layer)
        {
            _anim = GetComponent<Animator>();
            _anim.enabled = false;
            var lod = GetComponent<LODGroup>();
            if (lod != null) lod.enabled = false;
            var block = new MaterialPropertyBlock();
            // The hide mask is the bitwise complement of Shown, kept within 16383, so every part
            // Shown does not list is masked out.
            block.SetFloat("_HideMask", ~Shown & 16383);
            foreach (var r in GetComponentsInChildren<Renderer>(true))
            {
                r.gameObject.layer = layer;
                bool show = r.name.EndsWith("LOD0");
                r.enabled = show;
                r.shadowCastingMode = ShadowCastingMode.Off;
                r.receiveShadows = false;
                if (r is SkinnedMeshRenderer skinned)
                {
                    // Bounds are updated from the bones because the solver moves arms far from
                    // their bind pose, and stale bounds could cull them.
                    skinned.updateWhenOffscreen = true;
                    skinned.SetPropertyBlock(block);
                }
            }
            gameObject.layer = layer;
            _right = MakeArm(true);
            _left = MakeArm(false);
        }

        /// <summary>
        /// Reads everything one side needs from the current (bind) pose: the arm bones, their bind
        /// rotations and lengths, a grip frame in hand space, and, for each finger joint, a bind
        /// rotation, a bend axis in bone space and a tip point. It must run before any solve
        /// changes the bones.
        /// </summary>
        Arm MakeArm(bool right)
        {
            HumanBodyBones B(HumanBodyBones r, HumanBodyBones l) { return right ? r : l; }

            var a = new Arm
            {
                Upper = _anim.GetBoneTransform(B(HumanBodyBones.RightUpperArm, HumanBodyBones.LeftUpperArm)),
                Lower = _anim.GetBoneTransform(B(HumanBodyBones.RightLowerArm, HumanBodyBones.LeftLowerArm)),
                Hand = _anim.GetBoneTransform(B(HumanBodyBones.RightHand, HumanBodyBones.LeftHand))
            };
            // The hand rig is built with the opposite of `right`, and the contact solver steps it
            // by 3 mm and 0.03 per iteration.
            a.Rig = new HandRig(_anim, !right);
            a.Contact = new HandGrip(a.Rig) { PosStep = 0.003f, RotStep = 0.03f };
            a.UpperBind = a.Upper.localRotation;
            a.UpperPos = a.Upper.localPosition;
            a.LowerBind = a.Lower.localRotation;
            // The elbow-to-wrist direction expressed in the hand's own frame. Split and IKOnce use
            // it to know where the forearm would point if the wrist were at its bind angle.
            a.ForeRest = Quaternion.Inverse(a.Hand.rotation) * (a.Hand.position - a.Lower.position).normalized;
            // The hand's bind rotation relative to the forearm, which Roll uses as zero twist.
            a.HandRel = Quaternion.Inverse(a.Lower.rotation) * a.Hand.rotation;
            a.UpperLen = Vector3.Distance(a.Upper.position, a.Lower.position);
            a.LowerLen = Vector3.Distance(a.Lower.position, a.Hand.position);

            var index = _anim.GetBoneTransform(B(HumanBodyBones.RightIndexProximal, HumanBodyBones.LeftIndexProximal));
            var middle = _anim.GetBoneTransform(B(HumanBodyBones.RightMiddleProximal, HumanBodyBones.LeftMiddleProximal));
            var little = _anim.GetBoneTransform(B(HumanBodyBones.RightLittleProximal, HumanBodyBones.LeftLittleProximal));
            var thumb = _anim.GetBoneTransform(B(HumanBodyBones.RightThumbProximal, HumanBodyBones.LeftThumbProximal));

            // The palm's own frame: along the middle finger, across from little to index
            // finger, and the palm normal turned toward the thumb.
            var along = middle.position - a.Hand.position;
            // The palm length is measured from the wrist to the middle finger's first joint.
            // Dividing by it leaves `along` as a unit vector.
            float palmLen = along.magnitude;
            along /= palmLen;
            var across = (index.position - little.position).normalized;
            var palm = Vector3.Cross(along, across).normalized;
            // The cross product's sign depends on the hand's side, so the normal is flipped to
            // point toward the thumb. Without a thumb bone it keeps whatever sign the cross
            // product gives.
            if (thumb != null && Vector3.Dot(palm, thumb.position - a.Hand.position) < 0f) palm = -palm;

            // The grip point sits 1.02 palm lengths toward the fingers and 0.38 palm lengths off
            // the palm. With a 0.1 m palm that is 0.102 m along and 0.038 m out. The grip's
            // forward runs from the little finger to the index finger (the handle axis), and its
            // up points back toward the wrist.
            var gripPoint = a.Hand.position + along * (palmLen * 1.02f) + palm * (palmLen * 0.38f);
            var gripRot = Quaternion.LookRotation(across, -along);
            // The grip point and rotation are kept in hand space so they follow the hand. IK later
            // inverts GripRot to find the hand rotation that puts this frame on a target.
            a.GripPos = a.Hand.InverseTransformPoint(gripPoint);
            a.GripRot = Quaternion.Inverse(a.Hand.rotation) * gripRot;
            // The palm normal in the grip's frame. Seating and the radius offset push the grip
            // point back along it.
            a.PalmInGrip = Quaternion.Inverse(gripRot) * palm;
            a.PalmLen = palmLen;

            // Index, middle, ring, little, thumb; proximal to distal.
            var bones = right
                ? new[]
                {
                    new[] { HumanBodyBones.RightIndexProximal, HumanBodyBones.RightIndexIntermediate, HumanBodyBones.RightIndexDistal },
                    new[] { HumanBodyBones.RightMiddleProximal, HumanBodyBones.RightMiddleIntermediate, HumanBodyBones.RightMiddleDistal },
                    new[] { HumanBodyBones.RightRingProximal, HumanBodyBones.RightRingIntermediate, HumanBodyBones.RightRingDistal },
                    new[] { HumanBodyBones.RightLittleProximal, HumanBodyBones.RightLittleIntermediate, HumanBodyBones.RightLittleDistal },
                    new[] { HumanBodyBones.RightThumbProximal, HumanBodyBones.RightThumbIntermediate, HumanBodyBones.RightThumbDistal }
                }
                : new[]
                {
                    new[] { HumanBodyBones.LeftIndexProximal, HumanBodyBones.LeftIndexIntermediate, HumanBodyBones.LeftIndexDistal },
                    new[] { HumanBodyBones.LeftMiddleProximal, HumanBodyBones.LeftMiddleIntermediate, HumanBodyBones.LeftMiddleDistal },
                    new[] { HumanBodyBones.LeftRingProximal, HumanBodyBones.LeftRingIntermediate, HumanBodyBones.LeftRingDistal },
                    new[] { HumanBodyBones.LeftLittleProximal, HumanBodyBones.LeftLittleIntermediate, HumanBodyBones.LeftLittleDistal },
                    new[] { HumanBodyBones.LeftThumbProximal, HumanBodyBones.LeftThumbIntermediate, HumanBodyBones.LeftThumbDistal }
                };

            a.Fingers = new Transform[bones.Length][];
            a.Bind = new Quaternion[bones.Length][];
            a.Axis = new Vector3[bones.Length][];
            // Every finger bends about this axis, which is perpendicular to both the finger
            // direction and the palm normal. It is stored in each bone's local space so that Bind
            // × AngleAxis(angle, axis) bends the joint from its bind pose.
            var curlAxis = Vector3.Cross(along, palm).normalized;
            for (int f = 0; f < bones.Length; f++)
            {
                a.Fingers[f] = new Transform[3];
                a.Bind[f] = new Quaternion[3];
                a.Axis[f] = new Vector3[3];
                for (int k = 0; k < 3; k++)
                {
                    var bone = _anim.GetBoneTransform(bones[f][k]);
                    a.Fingers[f][k] = bone;
                    // A missing bone leaves its entry null. Its bind and axis stay at their
                    // defaults, and every later loop skips it.
                    if (bone == null) continue;
                    a.Bind[f][k] = bone.localRotation;
                    var axis = curlAxis;
                    if (f == 4)
                    {
                        // The thumb bends across its own segment, not across the palm.
                        var next = k < 2 ? _anim.GetBoneTransform(bones[f][k + 1]) : null;
                        // A thumb segment runs toward the next thumb joint, and the last one runs
                        // from its parent.
                        var seg = next != null ? next.position - bone.position : bone.position - bone.parent.position;
                        axis = Vector3.Cross(seg.normalized, palm).normalized;
                        // When the segment is nearly parallel to the palm normal, the normalized
                        // cross product is zero, and the palm's curl axis is used instead.
                        if (axis.sqrMagnitude < 0.5f) axis = curlAxis;
                    }
                    a.Axis[f][k] = bone.InverseTransformDirection(axis);
                }
            }

            a.Tip = new Vector3[bones.Length];
            for (int f = 0; f < bones.Length; f++)
            {
                var last = a.Fingers[f][2];
                var mid = a.Fingers[f][1];
                if (last == null || mid == null) continue;
                // The tip is the last bone's first child if there is one. Otherwise it is extended
                // 0.85 of the previous segment past the last joint: with the middle joint at 0 and
                // the last at 0.03, the tip lands at 0.0555. It is stored in the last bone's
                // space.
                var tip = last.childCount > 0 ? last.GetChild(0).position : last.position + (last.position - mid.position) * 0.85f;
                a.Tip[f] = last.InverseTransformPoint(tip);
            }
            return a;
        }

        // Shoulder, elbow and wrist, in the holder's space.
        public bool Joints(bool left, out Vector3 shoulder, out Vector3 elbow, out Vector3 wrist)
        {
            // Gives zeros and false when the arm is missing or the copy has no parent holder.
            var a = left ? _left : _right;
            var holder = transform.parent;
            if (a == null || holder == null)
            { shoulder = elbow = wrist = Vector3.zero; return false; }
            shoulder = holder.InverseTransformPoint(a.Upper.position);
            elbow    = holder.InverseTransformPoint(a.Lower.position);
            wrist    = holder.InverseTransformPoint(a.Hand.position);
            return true;
        }

        // How far this hand's grip point moves for a grip of this radius and slide.
        public Vector3 GripOffset(bool left, float radius, float slide)
        {
            var a = left ? _left : _right;
            if (a == null) return Vector3.zero;
            // This applies in the grip's own frame the offset SolveArm uses when it is not
            // auto-seating. A radius beyond 0.016 moves the grip point back along the palm normal,
            // so 0.02 moves it 4 mm. The slide moves it along the grip's down axis by slide × palm
            // length.
            return -a.PalmInGrip * Mathf.Max(0f, radius - 0.016f)
                 + Vector3.down * (slide * a.PalmLen);
        }

        /// <summary>
        /// Gives the grip rotation the last solve ended with, including any wrist-alignment turn.
        /// It returns true only when that solve fitted against a valid shape.
        /// </summary>
        public bool LastSolved(bool left, out Quaternion rot)
        {
            var a = left ? _left : _right;
            rot = a != null ? a.Solved : Quaternion.identity;
            return a != null && a.Fitted;
        }

        public Vector3 PalmOf(bool left)
        {
            var a = left ? _left : _right;
            // The hand's grip point in world space, as posed by the last solve.
            return a == null ? Vector3.zero : a.Hand.TransformPoint(a.GripPos);
        }

        // Where this hand puts a point, thumb along `thumbAxis`, `elbow` the incoming
        // arm's — the shape every caller of SetHands builds.
        public static Pose GripPose(Vector3 point, Vector3 thumbAxis, Vector3 elbow)
        {
            // Forward is the thumb axis. Up is the direction toward the elbow with its thumb-axis
            // component removed, which matches MakeArm's grip frame, whose up points to the wrist.
            var thumb = thumbAxis.normalized;
            var toward = elbow - point;
            var into = (toward - thumb * Vector3.Dot(toward, thumb)).normalized;
            return new Pose(point, Quaternion.LookRotation(thumb, into));
        }

        // The finger curl for a grip of this radius.
        public static float CurlFor(float radius, bool fist)
        {
            // A fist always gives full curl. Otherwise curl falls 20 per metre of radius from 1.3
            // and is clamped to [0, 1]. A radius of 0.016 gives 0.98, 0.04 gives 0.5, and 0.065 or
            // more gives 0.
            if (fist) return 1f;
            return Mathf.Clamp01(1.3f - radius * 20f);
        }

        // Grips are in the holder's space; null = the idle drape.
        public void SetHands(Pose? right, Pose? left,
            float curlRight = 1f, float curlLeft = 1f, bool triggerRight = false,
            float radiusRight = 0.016f, float radiusLeft = 0.016f,
            float slideLeft = 0f)
        {
            // The right hand's slide is always zero here, and both elbow hints are cleared so the
            // elbows drape. A trigger hand keeps its index finger at 0.35 curl.
            _right.Radius = radiusRight; _left.Radius = radiusLeft;
            _right.Slide = 0f; _left.Slide = slideLeft;
            Uniform(_right, curlRight, triggerRight); _right.HasPole = false;
            Uniform(_left, curlLeft, false); _left.HasPole = false;
            // Side is +1 for the right and -1 for the left; it mirrors the idle pose and the elbow
            // lean. The right hand is posed before the left, whose mesh fit can read the right
            // hand's rig when it wraps it.
            Solve(_right, right, 1f);
            Solve(_left, left, -1f);
        }

        // As SetHands, with each finger's curl and an elbow hint given per hand.
        public void SetHandsShaped(Pose? right, Pose? left, float[] curlsRight, float[] curlsLeft,
            Vector3? elbowRight, Vector3? elbowLeft,
            float radiusRight = 0.016f, float radiusLeft = 0.016f,
            float slideRight = 0f, float slideLeft = 0f)
        {
            // Unlike SetHands, both slides and per-finger curls are given, and an elbow hint is
            // used when provided.
            _right.Radius = radiusRight; _left.Radius = radiusLeft;
            _right.Slide = slideRight; _left.Slide = slideLeft;
            Shape(_right, curlsRight, elbowRight);
            Shape(_left, curlsLeft, elbowLeft);
            Solve(_right, right, 1f);
            Solve(_left, left, -1f);
        }

        static void Uniform(Arm a, float curl, bool trigger)
        {
            for (int f = 0; f < 5; f++) a.Curl[f] = curl;
            if (trigger) a.Curl[0] = 0.35f;
        }

        // Finger `f` curls by `curls[f]` (missing = fully curled), and if `elbow` is
        // given the elbow aims there.
        static void Shape(Arm a, float[] curls, Vector3? elbow)
        {
            // A null or short array leaves the remaining fingers fully curled, and every given
            // value is clamped to [0, 1].
            for (int f = 0; f < 5; f++)
                a.Curl[f] = curls != null && f < curls.Length ? Mathf.Clamp01(curls[f]) : 1f;
            a.HasPole = elbow.HasValue;
            if (elbow.HasValue) a.Pole = elbow.Value;
        }

        /// <summary>
        /// Keeps the smoothing continuous when one frame solves more than once. On the first solve
        /// of a frame, the elbow plane and shoulder shift are reset to what the previous frame's
        /// last solve committed, so repeated solves all start from the same values. In the editor
        /// the frame is -1, so this runs on every call. StepFrame starts at -2, so the first call
        /// always takes this branch.
        /// </summary>
        void Solve(Arm a, Pose? grip, float side)
        {
            if (a == null) return;
            // Once per frame, start from the values the last solve kept.
            int f = Application.isPlaying ? Time.frameCount : -1;
            if (f != a.StepFrame || f < 0)
            {
                a.StepFrame = f;
                if (a.Kept)
                {
                    a.PoleWas = a.PoleKept; a.PoleSet = true;
                    a.ShoulderOff = a.ShoulderKept;
                }
            }
            SolveArm(a, grip, side);
            Commit(a);
        }

        static void Commit(Arm a)
        {
            // Whatever the last IKOnce produced becomes the value the next frame starts from.
            a.PoleKept = a.PoleNext;
            a.ShoulderKept = a.ShoulderNext;
            a.Kept = true;
            // Editor: no continuity across frames.
            if (!Application.isPlaying)
            {
                a.PoleWas = a.PoleNext; a.PoleSet = true; a.ShoulderOff = a.ShoulderNext;
            }
        }

        /// <summary>
        /// The upper and lower arm are reset to bind first, so every solve starts from the same
        /// pose. This is needed because IKOnce aims them from their current rotations.
        /// </summary>
        void SolveArm(Arm a, Pose? grip, float side)
        {
            a.Upper.localRotation = a.UpperBind;
            a.Lower.localRotation = a.LowerBind;
            // With no grip the hand drops to a fixed idle point beside and well below the
            // shoulder, in holder space, with 0.3 curl and no fit. The recursive call always takes
            // the grip path.
            if (!grip.HasValue) { Uniform(a, 0.3f, false); a.HasPole = false; a.Fit = false; SolveArm(a, new Pose(new Vector3(0.25f * side, -1.2f, 0.1f), Quaternion.identity), side); return; }

            var holder = transform.parent;
            a.Want = grip.Value.position;
            // The grip arrives in holder space and is solved in world space. Want keeps the asked
            // point for GripError and Report.
            var gp = holder.TransformPoint(grip.Value.position);
            var gr = holder.rotation * grip.Value.rotation;

            // A fit applies only if SetFit was called since the last solve with a valid shape,
            // because every exit of this method clears Fit. A second turn is run only when wrist
            // alignment is asked for.
            bool pass = a.Fit && a.Shape.Valid;
            int turns = pass && a.AlignWrist > 0f ? 2 : 1;
            Vector3 seated = gp;
            for (int t = 0; t < turns; t++)
            {
                if (t == 1)
                {
                    // Turn the grip about its axis toward the forearm, then solve again.
                    var along = gr * Vector3.forward;
                    // The forearm direction and the grip's up are both projected onto the plane
                    // across the handle. The grip then turns about the handle by their signed
                    // angle scaled by AlignWrist; 40° with 0.5 turns it 20°.
                    var a2 = a.Lower.position - a.Hand.position;
                    var up = gr * Vector3.up;
                    a2 -= along * Vector3.Dot(a2, along);
                    up -= along * Vector3.Dot(up, along);
                    if (a2.sqrMagnitude > 1e-6f && up.sqrMagnitude > 1e-6f)
                        gr = Quaternion.AngleAxis(Vector3.SignedAngle(up, a2, along) * a.AlignWrist, along) * gr;
                    a.Upper.localRotation = a.UpperBind;
                    a.Lower.localRotation = a.LowerBind;
                }
                var start = gp;
                // With auto-seat the grip point backs off by Seat's depth along the palm normal.
                // Otherwise it backs off by the radius beyond 0.016, so a 0.03 radius moves it 14
                // mm.
                if (pass && a.AutoSeat)
                    start -= gr * a.PalmInGrip * Seat(a, gp, gr * a.PalmInGrip);
                else
                    start -= gr * a.PalmInGrip * Mathf.Max(0f, a.Radius - 0.016f);
                // The slide shifts the target along the grip's down axis, which is the palm's
                // finger direction, by slide × palm length.
                start += gr * Vector3.down * (a.Slide * a.PalmLen);
                IK(a, start, gr, side, holder);
                seated = start;
            }
            a.Solved = gr;
            a.Fitted = pass;
            a.MeshFitted = false;
            // The mesh pass needs both a valid shape fit and a mesh request. When it fits, the
            // fingers are left as it set them; when it fails, FitFingers runs against the shape
            // instead.
            if (pass && a.Mesh && a.Target.Valid && a.Rig != null && a.Rig.Valid)
            {
                MeshFit(a, seated, gr, side, holder);
                a.Mesh = false; a.Fit = false;
                if (a.MeshFitted) return;
            }
            a.Mesh = false;
            if (pass) { FitFingers(a); a.Fit = false; return; }
            a.Fit = false;
            // No shape to fit against: curl every joint by the asked amount.
            for (int f = 0; f < a.Fingers.Length; f++)
            {
                float curl = a.Curl[f];
                for (int k = 0; k < 3; k++)
                {
                    var bone = a.Fingers[f][k];
                    if (bone == null) continue;
                    float full;
                    if (f != 4)
                        full = k == 0 ? 70f + 18f * curl : k == 1 ? 90f + 10f * curl : 55f + 12f * curl;
                    else
                        full = k == 0 ? 18f : k == 1 ? 32f : 30f;
                    bone.localRotation = a.Bind[f][k] * Quaternion.AngleAxis(full * curl, a.Axis[f][k]);
                }
            }
        }

        static Vector3 AlongOf(Arm a)
        {
            // The wrist-to-middle-finger direction in hand space, or zero when that finger's first
            // bone is missing.
            var fp = a.Fingers != null && a.Fingers.Length > 1 && a.Fingers[1] != null ? a.Fingers[1][0] : null;
            if (fp == null) return Vector3.zero;
            var along = Quaternion.Inverse(a.Hand.rotation) * (fp.position - a.Hand.position);
            return along.sqrMagnitude > 1e-10f ? along.normalized : Vector3.zero;
        }

        // How far this hand's wrist sits from its forearm bind pose: the angle between
        // forearm and hand, and its flexion/deviation split.
        public float WristBend(bool left, out float flexion, out float deviation)
        {
            var a = left ? _left : _right;
            flexion = deviation = 0f;
            if (a == null || a.Hand == null || a.Lower == null) return 0f;
            var along = AlongOf(a);
            if (along.sqrMagnitude < 1e-6f) return 0f;
            var fore = (a.Hand.position - a.Lower.position).normalized;
            var h = a.Hand.rotation * along;
            var foreFinger = a.Fingers[0][0].position;
            // `across` runs from the index finger's first joint to the little finger's, or to the
            // ring finger's when the little finger is missing.
            var ringTip = (a.Fingers[3][0] ?? a.Fingers[2][0]).position;
            var across = (foreFinger - ringTip).normalized;
            var palm = Vector3.Cross(h, across).normalized;
            Split(a, fore, h, across, palm, out flexion, out deviation);
            return Vector3.Angle(fore, h);
        }

        /// <summary>
        /// `off` is the hand rotation that places the bind grip frame on `gr`. After the first
        /// IKOnce, each later step changes only the hand rotation and re-runs IKOnce with the same
        /// grip point, so the grip stays put while the wrist relaxes, rolls and is smoothed.
        /// ShareRoll runs last.
        /// </summary>
        void IK(Arm a, Vector3 gp, Quaternion gr, float side, Transform parent)
        {
            var off = gr * Quaternion.Inverse(a.GripRot);
            a.Upper.localRotation = a.UpperBind;
            a.Lower.localRotation = a.LowerBind;
            IKOnce(a, gp, off, side, parent);

            // Now turn the wrist on the spot back toward its bind pose, within limits.
            float accTurn = 0f, accDev = 0f;
            // The wrist may turn up to 30° back toward bind. For a mesh grip whose second request
            // is a trigger, the limit blends from GripTurnMax (18°) to TriggerTurnMax (0°). A left
            // hand wrapping the other hand gets no turn, and it may open only SupportFlexMax on a
            // corner request.
            float cap = a.Mesh && a.ReqB.Index == IndexMode.Trigger
                ? Mathf.Lerp(GripTurnMax, TriggerTurnMax, a.Blend) : WristTurnMax;
            bool wrap = a.Mesh && a == _left && a.WrapOther;
            if (wrap) cap = 0f;
            float flexCap = wrap ? (a.ReqA.Corner ? SupportFlexMax : 0f) : cap;
            float turnCap = a.Mesh && a.ReqA.Squeeze > 0f ? Mathf.Min(cap, FistTurnMax) : cap;
            Vector3 axis; Vector3 across;
            float flex, dev;
            // Up to four passes. The running turn and opening are clamped to their caps and only
            // the change from the previous pass is applied. The loop ends once the wrist is within
            // 2° of bind or both changes fall under 0.5°. For example, a 10° deviation with a 6°
            // cap turns 6° on the first pass and 0° after that.
            for (int t = 0; t < 4; t++)
            {
                if (!WristTurn(a, out axis, out across, out flex, out dev)) break;
                float turn = Mathf.Clamp(accTurn + dev, -turnCap, turnCap);
                float openTo = Mathf.Clamp(accDev - flex, -flexCap, flexCap);
                float turned = turn - accTurn, opened = openTo - accDev;
                if (Mathf.Abs(turned) < 0.5f && Mathf.Abs(opened) < 0.5f) break;
                accTurn = turn; accDev = openTo;
                var turn0 = Quaternion.AngleAxis(turned, axis);
                var open = Quaternion.AngleAxis(opened, across);
                IKOnce(a, gp, (turn0 * open) * a.Hand.rotation, side, parent);
            }

            // Handle roll last: the wrist alone turns about the handle axis until its
            // roll off the forearm is within RollTarget.
            var fist = gr * Vector3.forward;                  // the fist's forward = the handle
            // The roll correction is skipped for a mesh grip with an index request and for a left
            // hand wrapping the other.
            if (!a.Mesh || a.ReqA.Index == default(IndexMode))
            {
                if (!a.Mesh || a != _left || !a.WrapOther)
                {
                    var rollBase = Roll(a);
                    if (Mathf.Abs(rollBase) > RollTarget)
                    {
                        var handleMid = (a.Hand.position - a.Lower.position).normalized;
                        var remaining = Mathf.Abs(Vector3.Dot(fist.normalized, handleMid));
                        if (remaining > 0.25f)                            // or the roll cannot do it
                        {
                            // Only the roll beyond RollTarget is undone, divided by how closely
                            // the handle lies along the forearm, and clamped to ±HandleRollMax. A
                            // 35° roll with 0.8 alignment asks for 20 / 0.8 = 25° the other way.
                            var roll = Mathf.Clamp(
                                -(rollBase - Mathf.Sign(rollBase) * RollTarget) / remaining
                                * Mathf.Sign(Vector3.Dot(fist, handleMid)),
                                -HandleRollMax, HandleRollMax);
                            IKOnce(a, gp, Quaternion.AngleAxis(roll, fist) * a.Hand.rotation, side, parent);
                        }
                    }
                }
            }

            // Smooth the wrist's turn relative to the grip, once per frame.
            if (Application.isPlaying && SmoothTurn)
            {
                // The hand's turn relative to the grip is eased once per frame, with a 0.05 s time
                // constant and a cap of TurnSpeed degrees per second. The first time, it snaps to
                // the target. Later solves in the same frame reuse the eased value.
                var joined = Quaternion.Inverse(off) * a.Hand.rotation;
                if (a.TurnFrame != Time.frameCount)
                {
                    a.TurnShown = a.TurnSet
                        ? Quaternion.RotateTowards(a.TurnShown,
                            Quaternion.Slerp(a.TurnShown, joined, 1f - Mathf.Exp(-Time.deltaTime / 0.05f)),
                            TurnSpeed * Time.deltaTime)
                        : joined;
                    a.TurnSet = true;
                    a.TurnFrame = Time.frameCount;
                }
                IKOnce(a, gp, off * a.TurnShown, side, parent);
            }

            ShareRoll(a);
        }

        // The wrist's twist relative to its forearm bind pose, about the forearm axis
        // (signed degrees).
        static float Roll(Arm a)
        {
            // This is a swing-twist split. The relative rotation's vector part is projected on the
            // forearm axis, giving twist = 2·atan2(p, w), wrapped to ±180°. A pure 30° twist has p
            // = sin 15° and w = cos 15°, which gives 30.
            var rel = Quaternion.Inverse(a.Lower.rotation) * a.Hand.rotation * Quaternion.Inverse(a.HandRel);
            var f = (Quaternion.Inverse(a.Lower.rotation) * (a.Hand.position - a.Lower.position)).normalized;
            var p = Vector3.Dot(new Vector3(rel.x, rel.y, rel.z), f);
            var ang = 2f * Mathf.Atan2(p, rel.w) * Mathf.Rad2Deg;
            return Mathf.DeltaAngle(0f, ang);
        }

        // Move most of the wrist roll into the forearm's own twist, hand untouched.
        void ShareRoll(Arm a)
        {
            // ForeShare of the roll, capped at ±150°, turns the forearm about its own axis, and
            // then the hand's world rotation is put back. A 40° roll moves 34° onto the forearm,
            // and the rest is measured again into RollWrist.
            var share = ForeShare;
            float total = Roll(a);
            a.RollTotal = total;
            var keep = a.Hand.rotation;
            var axis = (a.Hand.position - a.Lower.position).normalized;
            float apply = Mathf.Clamp(total * share, -150f, 150f);
            if (Mathf.Abs(apply) > 0.01f)
                a.Lower.rotation = Quaternion.AngleAxis(apply, axis) * a.Lower.rotation;
            a.Hand.rotation = keep;                                      // wrist untouched
            a.RollWrist = Roll(a);                                       // measured, not assumed
        }

        // ShareRoll's split: the whole roll, and what was left on the wrist.
        public void Rolls(bool left, out float total, out float wrist) {
            var a = left ? _left : _right;
            total = a != null ? a.RollTotal : 0f;
            wrist = a != null ? a.RollWrist : 0f;
        }

        // Whether this hand's wrist sits more than two degrees off its forearm bind
        // pose, and the axes to turn it about.
        bool WristTurn(Arm a, out Vector3 palmN, out Vector3 across, out float flexion, out float deviation)
        {
            across = palmN = Vector3.zero;
            flexion = deviation = 0f;
            // The finger direction and palm normal are measured from the current bones, so the
            // result changes after every IKOnce.
            var along = AlongOf(a);
            if (along.sqrMagnitude < 1e-6f || a.Fingers == null) return false;
            var fore = (a.Hand.position - a.Lower.position).normalized;
            var h = a.Hand.rotation * along;
            var foreFinger = a.Fingers[0][0].position;
            var ringTip = (a.Fingers[3][0] ?? a.Fingers[2][0]).position;
            across = (foreFinger - ringTip).normalized;
            palmN = Vector3.Cross(h, across);
            palmN = palmN.normalized;
            Split(a, fore, h, across, palmN, out flexion, out deviation);
            return Mathf.Abs(flexion) > 2f || Mathf.Abs(deviation) > 2f;
        }

        // The wrist's excursion from rest: flexion toward the palm normal, deviation
        // toward the across axis.
        static void Split(Arm a, Vector3 fore, Vector3 hand, Vector3 across, Vector3 palm,
                          out float flexion, out float deviation)
        {
            // Each helper gives a direction's angle in a plane through the finger direction:
            // toward the palm normal for flexion and toward `across` for deviation. Both
            // excursions are the wrapped difference between the current forearm and the bind
            // forearm, so both are 0 at bind.
            float Angle(Vector3 v) { return Mathf.Atan2(Vector3.Dot(v, palm), Vector3.Dot(v, hand)) * Mathf.Rad2Deg; }
            float DevAngle(Vector3 v) { return Mathf.Atan2(Vector3.Dot(v, across), Vector3.Dot(v, hand)) * Mathf.Rad2Deg; }
            var rest = a.Hand.rotation * a.ForeRest;
            flexion = Mathf.DeltaAngle(Angle(rest), Angle(fore));
            deviation = Mathf.DeltaAngle(DevAngle(rest), DevAngle(fore));
        }

        void IKOnce(Arm a, Vector3 gp, Quaternion handRot, float side, Transform parent)
        {
            // The wrist target is the grip point minus the hand-space grip offset, scaled by the
            // hand's world scale and rotated by the wanted hand rotation.
            var wantWrist = gp - handRot * Vector3.Scale(a.GripPos, a.Hand.lossyScale);

            // shoulder: a small, smoothed offset toward where the wrist is asked to sit.
            a.Upper.localPosition = a.UpperPos;
            // The shoulder is reset to bind and then moved by a capped fraction of the reach
            // vector in holder space. It takes 6% sideways, 5% of downward reach only and 7% of
            // forward reach only, capped at 3 cm, and eased at 10 per second. A reach of (0.2,
            // -0.3, 0.4) gives (0.012, -0.015, 0.028), which is clamped to 0.03.
            float toward = Application.isPlaying ? 1f - Mathf.Exp(-Time.deltaTime * 10f) : 1f;
            var dFlat = parent.InverseTransformVector(wantWrist - a.Upper.position);
            var target = Vector3.ClampMagnitude(new Vector3(
                dFlat.x * 0.06f, Mathf.Min(0f, dFlat.y) * 0.05f, Mathf.Max(0f, dFlat.z) * 0.07f),
                0.03f);
            var newShoulderOff = Vector3.Lerp(a.ShoulderOff, target, toward);
            a.ShoulderNext = newShoulderOff;
            a.Upper.position += parent.TransformVector(newShoulderOff);
            // a grip out of reach pulls the shoulder toward it, up to a limit.
            float maxReach = (a.UpperLen + a.LowerLen) * 0.97f;
            float gap = Vector3.Distance(wantWrist, a.Upper.position) - maxReach;
            if (gap > 0f) a.Upper.position += (wantWrist - a.Upper.position).normalized
                * Mathf.Min(gap, 0.16f);

            var sp = a.Upper.position;
            var toW = wantWrist - sp;
            // The solve distance is kept just under full extension. Short records how far the
            // wrist target still lies beyond it.
            float d = Mathf.Clamp(toW.magnitude, 0.01f, (a.UpperLen + a.LowerLen) * 0.999f);
            a.Short = toW.magnitude - d;
            var axis = toW.normalized;

            // This is the law of cosines for the shoulder angle. With a 0.3 upper arm, a 0.25
            // forearm and d = 0.4, cos = (0.09 + 0.16 − 0.0625) / 0.24 ≈ 0.78.
            float cos = (a.UpperLen * a.UpperLen + d * d - a.LowerLen * a.LowerLen) / (2f * a.UpperLen * d);
            float sin = Mathf.Sqrt(Mathf.Max(0f, 1f - cos * cos));

            // where the elbow leans without a hint: out to the side and down.
            var gunAiming = a.Mesh && a.ReqB.Index == IndexMode.Trigger;
            float elbowOut = gunAiming ? GunElbowOut
                : (a.Mesh && a.ReqA.Corner)
                    ? Mathf.Lerp(0.22f, -SupportElbowIn, Aim)
                    : 0.22f;
            // The drape direction is in holder space, mirrored by `side`. If a hint lies on the
            // shoulder-to-wrist line, the drape is used instead.
            Vector3 drape = (parent.rotation * new Vector3(elbowOut * side, -1f, -0.08f)).normalized;
            Vector3 want = a.HasPole ? (parent.TransformPoint(a.Pole) - sp) : drape;
            want -= axis * Vector3.Dot(want, axis);
            if (want.sqrMagnitude < 1e-6f) want = drape - axis * Vector3.Dot(drape, axis);
            want.Normalize();

            // Lean the bend plane toward where the forearm would point with the wrist
            // at its bind pose.
            Vector3 af = AlongOf(a);
            if (af.sqrMagnitude > 1e-6f && sin > 1e-3f)
            {
                // This leans the elbow toward the point the elbow would occupy if the wrist were
                // at its bind angle. The weight is ElbowHintNeutral when a hint is given and it is
                // non-negative, otherwise the gun, support or plain wrist-neutral value.
                var openFore = wantWrist - handRot * a.ForeRest * a.LowerLen;
                var opened = sp + axis * (a.UpperLen * cos);
                var open = openFore - opened;
                open -= axis * Vector3.Dot(open, axis);
                float hint = a.HasPole && ElbowHintNeutral >= 0f
                    ? ElbowHintNeutral
                    : gunAiming ? GunWristNeutral
                    : (a.Mesh && a.ReqA.Corner)
                        ? Mathf.Lerp(WristNeutral, SupportAimNeutral, Aim)
                        : WristNeutral;
                if (open.sqrMagnitude > 1e-8f)
                    want = Vector3.Slerp(want, open.normalized, hint).normalized;
            }

            // Smooth the bend plane in the holder's space.
            Vector3 poleL = parent.InverseTransformDirection(want);
            if (a.PoleSet)
                poleL = Vector3.Slerp(a.PoleWas, poleL,
                    Application.isPlaying ? 1f - Mathf.Exp(-Time.deltaTime * 12f) : 1f).normalized;
            a.PoleNext = poleL;
            want = parent.TransformDirection(poleL);

            want -= axis * Vector3.Dot(want, axis);
            want = want.sqrMagnitude > 1e-8f ? want.normalized : (drape - axis * Vector3.Dot(drape, axis)).normalized;

            // The elbow lies on the shoulder-to-wrist line at UpperLen·cos and UpperLen·sin out
            // toward the chosen plane. The upper arm is aimed first, then the forearm, and the
            // hand rotation is set last, because turning its parents moved it.
            var elbowPosition = sp + axis * (a.UpperLen * cos) + want * (a.UpperLen * sin);
            AimBone(a.Upper, a.Lower.position, elbowPosition);
            AimBone(a.Lower, a.Hand.position, sp + axis * d);
            a.Hand.rotation = handRot;
        }

        // The grip shape this hand fits its fingers against on its next solve.
        public void SetFit(bool left, in GripShape shape, bool seat, Vector3? trigger, float pull, float[] offsets, bool thumbFlat, float alignWrist)
        {
            var a = left ? _left : _right;
            if (a == null) return;
            a.Fit = shape.Valid; a.Shape = shape; a.AutoSeat = seat;
            a.HasTrigger = trigger.HasValue; if (trigger.HasValue) a.TriggerW = trigger.Value;
            a.Pull = Mathf.Clamp01(pull);
            for (int f = 0; f < 5; f++) a.Offsets[f] = offsets != null && f < offsets.Length ? Mathf.Clamp(offsets[f], -1f, 1f) : 0f;
            a.ThumbFlat = thumbFlat; a.AlignWrist = Mathf.Clamp01(alignWrist);
        }

        // The weapon surface this hand fits against on its next solve, with the two
        // grip requests blended by `blend`.
        public void SetMeshFit(bool left, GripSurface surface, Transform space, in GripRequest a, in GripRequest b,
            float blend, bool wrapOther, float along = 0f, float seatMax = 0.03f)
        {
            // A mesh fit is requested only when there is a surface and a space and MeshContact is
            // on. SolveArm still runs it only if a valid SetFit came before the same solve.
            var s = left ? _left : _right;
            if (s == null) return;
            s.Mesh = surface != null && space != null && MeshContact;
            s.Target.Surface = surface;
            s.Target.Space = space;
            s.ReqA = a; s.ReqB = b; s.Blend = Mathf.Clamp01(blend); s.WrapOther = wrapOther; s.Along = along; s.SeatMax = seatMax;
        }
        // Whether the last mesh pass fitted this hand.
        public bool MeshFitted(bool left) { var a = left ? _left : _right; return a != null && a.MeshFitted; }
        // The curls the mesh fit settled on.
        public float[] FlexOf(bool left) { var a = left ? _left : _right; return a != null && a.Contact != null ? a.Contact.Flex : null; }
        public HandRig RigOf(bool left) { var a = left ? _left : _right; return a != null ? a.Rig : null; }
        public GripTarget TargetOf(bool left) { var a = left ? _left : _right; return a != null ? a.Target : null; }
        // The request on the side the blend leans to.
        public GripRequest RequestOf(bool left, out float blend)
        { var a = left ? _left : _right; blend = a != null ? a.Blend : 0f; return a != null ? (a.Blend > 0.5f ? a.ReqB : a.ReqA) : default(GripRequest); }

        /// <summary>
        /// Seats the palm on the weapon surface, then lets the contact solver curl the fingers. The
        /// seat depth is cached per quantized grip. It may be computed on a worker thread, and
        /// until a result arrives the last eased depth stands in.
        /// </summary>
        void MeshFit(Arm a, Vector3 gp, Quaternion gr, float side, Transform parent)
        {
            var target = a.Target;
            // The right hand's capsules join the target when this hand wraps it.
            target.Capsules.Clear();
            // For a wrapping hand other than the right one, the right hand's 15 capsules are added
            // to the target before it refreshes.
            bool onwrap = (a.WrapOther && _right?.Rig != null && _right.Rig.Valid && a != _right);
            if (onwrap)
                for (int p = 0; p < 15; p++) target.Capsules.Add((_right.Rig.A(p), _right.Rig.B(p), _right.Rig.GirthW(p)));
            target.Refresh();
            var space = target.Space;
            var lp = space.InverseTransformPoint(gp) * space.lossyScale.x;
            var lr = Quaternion.Inverse(space.rotation) * gr;
            // The seat cache's key: the grip point and rotation in the surface's space,
            // quantized.
            long key = 23;
            // The cache key folds in the grip position at 1 mm, the forward axis and two
            // components of the up axis at 0.01, the wrap flag, and Along in hundredths.
            Q(lp.x, 0.001f, ref key); Q(lp.y, 0.001f, ref key); Q(lp.z, 0.001f, ref key);
            var fwd = lr * Vector3.forward; var up = lr * Vector3.up;
            Q(fwd.x, 0.01f, ref key); Q(fwd.y, 0.01f, ref key); Q(fwd.z, 0.01f, ref key);
            Q(up.x, 0.01f, ref key); Q(up.y, 0.01f, ref key);
            key = key * 31 + (a.WrapOther ? 1 : 0);
            key = key * 31 + Mathf.RoundToInt(a.Along * 100f);
            var slip = AlongShift(a);
            if (!a.Seats.TryGetValue(key, out var seated))
            {
                // A finished job is stored under the key it was started with, which may differ
                // from this frame's key. The cache is cleared when it grows past 64 entries.
                if (a.SeatJob != null && a.SeatJob.IsCompleted)
                {
                    if (a.SeatJob.Status == TaskStatus.RanToCompletion)
                    {
                        if (a.Seats.Count > 64) a.Seats.Clear();
                        a.Seats[a.SeatKey] = a.SeatJob.Result;
                    }
                    a.SeatJob = null;
                }
                if (!a.Seats.TryGetValue(key, out seated))
                {
                // Until the probe answers, the last eased depth is used, or zero when seat
                // smoothing is off.
                seated = SmoothSeat ? a.SeatShown : 0f;
                if (a.SeatJob == null)
                {
                    // The palm's skin points at the grip, for the seat probe.
                    var n = a.Rig.PalmSkin.Length;
                    var pts = new Vector3[n];
                    var hr = a.Hand.rotation; var hs = a.Hand.lossyScale;
                    // The palm skin points are placed in world space using the wrist implied by
                    // the grip point and the current hand rotation.
                    var gpc = gp - hr * Vector3.Scale(a.GripPos, hs);
                    for (int i = 0; i < n; i++) pts[i] = gpc + hr * Vector3.Scale(a.Rig.PalmSkin[i], hs);
                    // The probe sees the target without the capsules, which are restored after.
                    var capsules = new List<(Vector3 a, Vector3 b, float w)>(target.Capsules);
                    target.Capsules.Clear();
                    // The snapshot is taken with the capsules cleared, so a worker thread reads
                    // only the snapshot while the live target gets its capsules back.
                    var snap = target.Snapshot();
                    var normal = a.Rig.PalmNormalW;
                    var seatAlong = slip;
                    var seatMax = a.SeatMax;
                    const float seatStep = 0.001f, seatFloor = -0.03f;
                    target.Capsules.AddRange(capsules);
                    a.SeatKey = key;
                    Func<float> probe = () => HandContact.SeatPoints(pts, snap, normal,
                        seatAlong, seatStep, seatFloor, seatMax);
                    // In play mode with async on, the probe runs on the thread pool. Otherwise it
                    // runs now and its result is used in this same solve.
                    a.SeatJob = Application.isPlaying && HandGrip.Async
                        ? Task.Run(probe) : Task.FromResult(probe());
                    if (a.SeatJob.IsCompleted) { a.Seats[key] = seated = a.SeatJob.Result; a.SeatJob = null; }
                }
                }
            }
            if (Application.isPlaying && SmoothSeat)
            {
                // The shown depth eases toward the seat with a 0.04 s time constant and moves at
                // most SeatSpeed metres per second.
                a.SeatShown += Mathf.Clamp((seated - a.SeatShown) * (1f - Mathf.Exp(-Time.deltaTime / 0.04f)),
                    -SeatSpeed * Time.deltaTime, SeatSpeed * Time.deltaTime);
                seated = a.SeatShown;
            }
            else a.SeatShown = seated;
            // Seated along the palm normal.
                if (Mathf.Abs(seated) > 0.0002f || slip.sqrMagnitude > 1e-8f)
            {
                var normal = a.Rig.PalmNormalW;
                a.Upper.localRotation = a.UpperBind;
                a.Lower.localRotation = a.LowerBind;
                // Solves the arm again with the grip point sunk along the palm normal by the seat
                // depth and shifted along the palm.
                IK(a, gp - normal * seated - slip, gr, side, parent);
            }
            // A successful fit gets the per-finger offsets at half of OffsetDegrees, plus Tighten
            // on the right hand only.
            a.MeshFitted = a.Contact.ApplyBlend(target, in a.ReqA, in a.ReqB, a.Blend, 1f);
            if (a.MeshFitted)
                for (int f = 0; f < 5; f++)
                    a.Contact.Offset(f, a.Offsets[f] * OffsetDegrees * 0.5f
                        + (a == _right ? Tighten * (f < 4 ? TightenDegrees : TightenDegrees * 0.5f) : 0f));
        }

        static void Q(float v, float step, ref long key)
        {
            // Each value is folded in by multiply-and-add after rounding to its step: 0.0123 at a
            // 1 mm step adds 12.
            key = key * 1000003L + Mathf.RoundToInt(v / step);
        }

        // The shift along the palm for this hand's slide; zero when Along is not set.
        static Vector3 AlongShift(Arm a)
        {
            // Along is measured in palm lengths, and 1.02 is where MakeArm put the grip point.
            // Along 0.8 shifts the grip 0.22 palm lengths back toward the wrist.
            return a.Along <= 0f ? Vector3.zero
                : (a.Rig.AlongW * (a.Rig.PalmLengthW * (a.Along - 1.02f)));
        }

        // How far along the palm normal the grip point moves to sit the palm on the
        // shape: a bisection for where the shape ends, less the palm's thickness.
        static float Seat(Arm a, Vector3 gp, Vector3 palm)
        {
            // R is the grip point's offset from the palm, less 12 mm. A grip point already outside
            // the shape falls back to the radius offset. Otherwise, 12 bisection steps over 0–10
            // cm find where the point backed along the palm leaves the shape. With a 0.1 m palm
            // and the edge at 0.05, the result is 0.05 − 0.026 + 0.002 = 0.026, clamped to
            // [-0.012, 0.045].
            float R = a.PalmLen * 0.38f - 0.012f;
            if (a.Shape.Distance(gp) >= 0f) return Mathf.Max(0f, a.Radius - 0.016f);
            float lo = 0f, hi = 0.1f;
            for (int k = 0; k < 12; k++)
            {
                float mid = (lo + hi) * 0.5f;
                if (a.Shape.Distance(gp - palm * mid) < 0f) lo = mid; else hi = mid;
            }
            return Mathf.Clamp(hi - R + 0.002f, -0.012f, 0.045f);
        }

        // Each finger closes until it touches the shape.
        void FitFingers(Arm a)
        {
            // The finger thickness is 9% of the palm length. Joints are fitted proximal first, so
            // each later joint is scanned with the earlier ones already bent. Fingers missing any
            // bone are left alone.
            float fingerR = a.PalmLen * 0.09f;
            for (int f = 0; f < a.Fingers.Length; f++)
            {
                var bones = a.Fingers[f];
                if (bones[0] == null || bones[1] == null || bones[2] == null) continue;
                for (int k = 0; k < 3; k++) bones[k].localRotation = a.Bind[f][k];
                float off = a.Offsets[f] * OffsetDegrees;
                if (f == 0 && a.HasTrigger)
                    FitTrigger(a, off);
                else if (f == 4 && a.ThumbFlat)
                {
                    SetJoint(a, f, 0, 14f + off);
                    SetJoint(a, f, 1, 6f + off * 0.5f);
                    SetJoint(a, f, 2, 4f + off * 0.5f);
                }
                else
                {
                    var max = f == 4 ? ThumbMax : FingerMax;
                    for (int k = 0; k < 3; k++)
                    {
                        // The thumb's first joint is fixed at 20°. Every result, offset included,
                        // is clamped between -12° and 15° past the joint's limit.
                        float angle = f == 4 && k == 0 ? 20f : ContactAngle(a, f, k, max[k], fingerR);
                        SetJoint(a, f, k, Mathf.Clamp(angle + off, -12f, max[k] + 15f));
                    }
                }
            }
        }

        void SetJoint(Arm a, int f, int k, float angle)
        {
            a.Fingers[f][k].localRotation = a.Bind[f][k] * Quaternion.AngleAxis(angle, a.Axis[f][k]);
        }

        // Per-joint bend limits, proximal to distal.
        static readonly float[] FingerMax = { 92f, 105f, 80f };
        static readonly float[] ThumbMax = { 30f, 55f, 60f };
        // The trigger's rest pose: the finger already on it.
        static readonly float[] TriggerRest = { 6f, 4f, 2f };
        /// <summary>
        /// When this is 0 or more, it replaces the wrist-neutral weight for any hand given an elbow
        /// hint.
        /// </summary>
        public float ElbowHintNeutral = -1f;  // -1 = unset
        /// <summary>
        /// Holds the trigger finger's best angles during a search. It is shared by both hands and
        /// reset at the start of each search.
        /// </summary>
        readonly float[] _trigBest = new float[3];
        /// <summary>
        /// The material copies made by UseViewModelProjection, destroyed with this component.
        /// </summary>
        readonly List<Material> _ownMaterials = new();

        // A joint's end: a phalanx runs into the next joint, the last one to its tip.
        Vector3 SegEnd(Arm a, int f, int k)
        {
            return k < 2 ? a.Fingers[f][k + 1].position : a.Fingers[f][2].TransformPoint(a.Tip[f]);
        }

        // Whether bending joint `k` this far reaches the weapon.
        bool Touches(Arm a, int f, int k, float angle, float fingerR)
        {
            // Leaves the joint at the tested angle. A hit is the segment's points at 60% and 80%
            // within the finger radius, or its end within 80% of it.
            SetJoint(a, f, k, angle);
            var p0 = a.Fingers[f][k].position;
            var p1 = SegEnd(a, f, k);
            return a.Shape.Distance(Vector3.Lerp(p0, p1, 0.6f)) < fingerR
                || a.Shape.Distance(Vector3.Lerp(p0, p1, 0.8f)) < fingerR
                || a.Shape.Distance(p1) < fingerR * 0.8f;
        }

        // The largest bend of joint `k` that does not yet touch: a coarse scan in
        // eighths, then a bisection.
        float ContactAngle(Arm a, int f, int k, float max, float fingerR)
        {
            // Zero is returned if the finger already touches. Otherwise, after scanning in
            // eighths, four bisections narrow the gap to max/128; with max 80 and a first hit at
            // 50, the interval 40–50 ends 0.625° wide. If nothing touches, the limit is returned.
            if (Touches(a, f, k, 0f, fingerR)) return 0f;
            float free = 0f, hit = -1f;
            for (int s = 1; s <= 8; s++)
            {
                float angle = max * s / 8f;
                if (Touches(a, f, k, angle, fingerR)) { hit = angle; break; }
                free = angle;
            }
            if (hit < 0f) return max;
            for (int i = 0; i < 4; i++)
            {
                float mid = (free + hit) * 0.5f;
                if (Touches(a, f, k, mid, fingerR)) hit = mid; else free = mid;
            }
            return free;
        }

        // The trigger finger: from its rest pose toward the pose that puts its last
        // phalanx on the trigger, by how far it is pulled.
        void FitTrigger(Arm a, float off)
        {
            // Coordinate descent over the three joints. It brings the middle of the last phalanx
            // to the trigger point, first with 11 samples from -5° to the joint limit, then with 7
            // samples within ±12° of the best. Below 0.01 pull the search is skipped and only the
            // rest pose is used.
            if (a.Pull > 0.01f)
            {
                for (int k = 0; k < 3; k++)
                {
                    _trigBest[k] = 25f;
                    SetJoint(a, 0, k, 25f);
                }
                for (int pass = 0; pass < 2; pass++)
                {
                    for (int k = 0; k < 3; k++)
                    {
                        float from = pass == 0 ? -5f : _trigBest[k] - 12f;
                        float to = pass == 0 ? FingerMax[k] : _trigBest[k] + 12f;
                        int steps = pass == 0 ? 10 : 6;
                        float bestDist = float.MaxValue;
                        float best = _trigBest[k];
                        for (int s = 0; s <= steps; s++)
                        {
                            float angle = Mathf.Lerp(from, to, (float)s / steps);
                            SetJoint(a, 0, k, angle);
                            float dist = (Vector3.Lerp(a.Fingers[0][2].position, SegEnd(a, 0, 2), 0.5f) - a.TriggerW).sqrMagnitude;
                            if (dist < bestDist) { bestDist = dist; best = angle; }
                        }
                        _trigBest[k] = best;
                        SetJoint(a, 0, k, best);
                    }
                }
            }
            for (int k = 0; k < 3; k++)
            {
                // Blends each joint from rest to the found pose by the pull; a pull of 0.5 on
                // joint 0 lands halfway between 6° and its best.
                float angle = a.Pull > 0.01f ? Mathf.Lerp(TriggerRest[k], _trigBest[k], a.Pull) : TriggerRest[k];
                SetJoint(a, 0, k, angle + off);
            }
        }

        // How far a grip lies beyond this arm's reach (negative = within it).
        public float OverReach(bool left, Vector3 gripWorld)
        {
            // Positive means beyond reach; 0 is also returned when the arm is missing.
            if (!Reach(left, out var shoulder, out var reach)) return 0f;
            return Vector3.Distance(shoulder, gripWorld) - reach;
        }

        public bool Reach(bool left, out Vector3 shoulderWorld, out float reach)
        {
            var a = left ? _left : _right;
            if (a == null || a.Upper == null)
            {
                shoulderWorld = default(Vector3);
                reach = 0f;
                return false;
            }
            // The shoulder is taken at its bind spot, without any shoulder shift. Reach adds
            // slack: 0.95 of the arm plus 1.1 palms plus 0.1. An arm of 0.3 + 0.25 with a 0.1 palm
            // reaches 0.7325.
            shoulderWorld = a.Upper.parent.TransformPoint(a.UpperPos);
            reach = (a.UpperLen + a.LowerLen) * 0.95f + a.PalmLen * 1.1f + 0.1f;
            return true;
        }

        // Distance between where the grip point ended up and where it was asked to go.
        public float GripError(bool left)
        {
            var a = left ? _left : _right;
            if (a == null || transform.parent == null) return 0f;
            // Compared with Want, the point asked before any seat, radius or slide shift, so it is
            // non-zero whenever those moved the grip.
            return (transform.parent.InverseTransformPoint(a.Hand.TransformPoint(a.GripPos)) - a.Want).magnitude;
        }

        public string Diag(bool left)
        {
            var a = left ? _left : _right;
            if (a == null) return "-";
            float turn = Quaternion.Angle(Quaternion.identity, a.TurnShown);
            // Lengths are printed in millimetres and the eased wrist turn in degrees.
            return string.Format("short {0:0.0} seat {1:0.0} turn {2:0.0} err {3:0.0} shoulder {4:0}",
                a.Short * 1000f, a.SeatShown * 1000f, turn, GripError(left) * 1000f, a.ShoulderOff.magnitude * 1000f);
        }

        public void Measure(out float upper, out float lower, out float palm)
        {
            // Only the right arm's lengths are reported.
            upper = _right.UpperLen;
            lower = _right.LowerLen;
            palm = _right.PalmLen;
        }

        public string Report()
        {
            // Both arms are printed in the holder's space, with reach as the full arm length
            // without slack.
            string One(Arm a, string n)
            {
                var holder = transform.parent;
                var grip = holder.InverseTransformPoint(a.Hand.TransformPoint(a.GripPos));
                var shoulder = holder.InverseTransformPoint(a.Upper.position);
                return string.Format("{0}: grip {1:0.000},{2:0.000},{3:0.000} want {4:0.000},{5:0.000},{6:0.000} ",
                        n, grip.x, grip.y, grip.z, a.Want.x, a.Want.y, a.Want.z)
                    + string.Format("err {0:0.000} shoulder {1:0.00},{2:0.00},{3:0.00} reach {4:0.000}",
                        (grip - a.Want).magnitude, shoulder.x, shoulder.y, shoulder.z, a.UpperLen + a.LowerLen);
            }
            return One(_right, "R") + " | " + One(_left, "L");
        }

        // Gives every renderer a view-model copy of its materials, without depth,
        // depth-normals or shadow passes.
        public void UseViewModelProjection()
        {
            // One copy per distinct material, so renderers that shared a material share its copy.
            // Smoothness is cut to a quarter, capped at 0.18.
            var copies = new Dictionary<Material, Material>();
            foreach (var r in GetComponentsInChildren<Renderer>(true))
            {
                var mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    var m = mats[i];
                    if (m == null) continue;
                    if (!copies.TryGetValue(m, out var copy))
                    {
                        copy = new Material(m) { name = m.name + " (view)" };
                        copy.SetFloat("_ViewModel", 1f);
                        if (m.HasProperty("_Smoothness"))
                            copy.SetFloat("_Smoothness", Mathf.Min(0.18f, m.GetFloat("_Smoothness") * 0.25f));
                        copy.SetShaderPassEnabled("DepthOnly", false);
                        copy.SetShaderPassEnabled("DepthNormals", false);
                        copy.SetShaderPassEnabled("ShadowCaster", false);
                        copies[m] = copy;
                        _ownMaterials.Add(copy);
                    }
                    mats[i] = copy;
                }
                r.sharedMaterials = mats;
                var block = new MaterialPropertyBlock();
                // The existing block is read first, so values such as the hide mask are kept when
                // the view-model flag is added.
                r.GetPropertyBlock(block);
                block.SetFloat("_ViewModel", 1f);
                r.SetPropertyBlock(block);
                r.lightProbeUsage = LightProbeUsage.Off;
                r.reflectionProbeUsage = ReflectionProbeUsage.Off;
            }
        }

        void OnDestroy()
        {
            foreach (var m in _ownMaterials)
                if (m != null) Destroy(m);
        }

        public ItemId Gloves => _gloves;

        // Shows the glove shell for this item (built once) and hides what it covers.
        public void SetGloves(ItemId item)
        {
            // Every shell is hidden before the new one is shown, so at most one shows. A null
            // result is cached too, so a failed attach is not retried for that item.
            if (item == _gloves) return;
            _gloves = item;
            foreach (var shell in _gloveShells.Values)
                if (shell != null) shell.enabled = false;

            AvatarEquipment.Defs.TryGetValue(item, out var def);
            bool hideHands = false;
            if (def != null && def.Wrap != null && def.Wrap.Hands)
            {
                if (!_gloveShells.TryGetValue(item, out var shell))
                {
                    shell = WearShells.Attach(transform, _anim, AvatarEquipment.WrapName(item), def.Wrap);
                    if (shell != null)
                    {
                        shell.gameObject.layer = gameObject.layer;
                        shell.updateWhenOffscreen = true;
                        shell.shadowCastingMode = ShadowCastingMode.Off;
                        shell.receiveShadows = false;
                        shell.lightProbeUsage = LightProbeUsage.Off;
                        shell.reflectionProbeUsage = ReflectionProbeUsage.Off;
                        shell.sharedMaterial = WearShells.CharacterMaterial(AvatarEquipment.GearMaterial(def.ShellSurface, def.ShellTint), true);
                        var block = new MaterialPropertyBlock();
                        block.SetFloat("_ViewModel", 1f);
                        shell.SetPropertyBlock(block);
                    }
                    _gloveShells[item] = shell;
                }
                if (shell != null)
                {
                    shell.enabled = true;
                    // The hand parts are hidden only when a shell was actually built and its
                    // item's hide flags ask for it.
                    hideHands = (def.Hide & 64) != 0;
                }
            }

            int shown = hideHands ? 48 : Shown;
            foreach (var r in GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // Renderers named with a Shell prefix keep their own blocks. All others get the
                // new mask, with the existing block read first so its other values stay.
                if (r.name.StartsWith("Shell")) continue;
                var block = new MaterialPropertyBlock();
                r.GetPropertyBlock(block);
                block.SetFloat("_HideMask", ~shown & 16383);
                r.SetPropertyBlock(block);
            }
        }

        // Moves this copy so its shoulders centre on `shoulderCentre` (holder's space).
        public void FitShoulders(Vector3 shoulderCentre)
        {
            // Rotation is reset first so the midpoint is measured in the holder's orientation. The
            // midpoint uses the upper-arm bones' current positions, which include any shoulder
            // shift from the last solve.
            transform.localRotation = Quaternion.identity;
            var mid = (_right.Upper.position + _left.Upper.position) * 0.5f;
            transform.position += transform.parent.TransformPoint(shoulderCentre) - mid;
        }

        // Turns `bone` so that the point at `from` moves toward `to`.
        static void AimBone(Transform bone, Vector3 from, Vector3 to)
        {
            // Rotates the bone by the shortest turn that carries `from` onto the direction of
            // `to`. It does nothing when either point is at the bone.
            var a = from - bone.position;
            var b = to - bone.position;
            if (a.sqrMagnitude < 1e-8f || b.sqrMagnitude < 1e-8f) return;
            bone.rotation = Quaternion.FromToRotation(a, b) * bone.rotation;
        }

        /// <summary>
        /// Tuning shared by every instance: angles in degrees, speeds per second, lean and neutral
        /// values as blend weights.
        /// </summary>
        public static float WristNeutral = 0.9f;
        public static float GunElbowOut = 0.12f;
        public static float GunWristNeutral = 1f;
        public static float SupportElbowIn = -0.22f;
        public static float SupportAimNeutral = 0.9f;
        public static bool SmoothTurn = true;
        public static float TurnSpeed = 60f;
        public static float RollTarget = 15f;
        public static float HandleRollMax = 25f;
        public static float ForeShare = 0.85f;
        public static float WristTurnMax = 30f;
        public static float TriggerTurnMax = 0f;
        public static float FistTurnMax = 6f;
        public static float SupportFlexMax = 12f;
        public static float GripTurnMax = 18f;
        public static float TightenDegrees = 7f;
        public static bool MeshContact = true;
        public static bool SmoothSeat = true;
        public static float SeatSpeed = 0.04f;

        /// <summary>
        /// Per-side state of three kinds: bind data written once by MakeArm, requests written by
        /// the public setters and cleared by SolveArm, and eased values carried across frames.
        /// </summary>
        sealed class Arm
        {
            public Transform Upper;
            public Transform Lower;
            public Transform Hand;
            public Vector3 GripPos;
            public Quaternion GripRot;
            public Transform[][] Fingers;
            public Quaternion[][] Bind;
            public Vector3[][] Axis;
            public float UpperLen;
            public float LowerLen;
            public Quaternion UpperBind;
            public Quaternion LowerBind;
            public Vector3 Want;
            public Vector3 UpperPos;
            public Vector3 PalmInGrip;
            public float Radius;
            public float Slide;
            public float PalmLen;
            public bool HasPole;
            /// <summary>
            /// The elbow plane in holder space that this frame eases from; PoleNext is the latest
            /// result and PoleKept the value committed for the next frame.
            /// </summary>
            public Vector3 PoleWas;
            public bool PoleSet;
            public Vector3 ShoulderOff;
            public Vector3 PoleNext;
            public Vector3 ShoulderNext;
            public Vector3 PoleKept;
            public Vector3 ShoulderKept;
            public bool Kept;
            public Vector3 ForeRest;
            public float SeatShown;
            public bool TurnSet;
            public float RollTotal;
            public float RollWrist;
            public Vector3 HandleW;
            public Vector3 Pole;
            public float Short;
            public Vector3[] Tip;
            public bool Fit;
            public bool AutoSeat;
            public bool HasTrigger;
            public bool ThumbFlat;
            public GripShape Shape;
            public Vector3 TriggerW;
            public float Pull;
            public float AlignWrist;
            public bool Fitted;
            public HandRig Rig;
            public HandGrip Contact;
            public bool Mesh;
            public bool WrapOther;
            public bool MeshFitted;
            public float Along;
            /// <summary>
            /// The running seat probe, if any; SeatKey is the cache key its result belongs to.
            /// </summary>
            public Task<float> SeatJob;
            public long SeatKey;
            public GripRequest ReqA;
            public GripRequest ReqB;
            public float Blend;
            public readonly float[] Curl = new float[5];
            /// <summary>
            /// Starts at -2 so the first Solve always takes its per-frame branch, including in the
            /// editor, where the frame is -1.
            /// </summary>
            public int StepFrame = -2;
            public Quaternion TurnShown = Quaternion.identity;
            public int TurnFrame = -1;
            public Quaternion HandRel = Quaternion.identity;
            public readonly float[] Offsets = new float[5];
            public Quaternion Solved = Quaternion.identity;
            public readonly GripTarget Target = new GripTarget();
            public float SeatMax = 0.03f;
            public readonly Dictionary<long, float> Seats = new Dictionary<long, float>();
        }
    }
}
