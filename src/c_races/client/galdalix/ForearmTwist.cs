/*
 * Spreads a humanoid's wrist roll along the forearm twist bones after animation has posed the
 * skeleton. On first use it looks, for each arm, for direct children of the lower arm whose names
 * end in Twist1 or Twist2. It reads their bind-pose rotations from the skinned meshes' bindposes
 * and derives a forearm axis and a neutral roll sign. Each LateUpdate either resets the twist
 * bones to bind pose or measures the hand's twist about that axis and gives one third and two
 * thirds of it to the twist bones, optionally moving the elbow's twist into the wrist first. The
 * measured angles stay readable through Roll and ElbowRoll.
 */
using System;
using UnityEngine;

namespace GaldaLix.Client {
    /// <summary>
    /// The high execution order runs this LateUpdate after scripts with lower orders, so the twist
    /// is laid on top of their final pose.
    /// </summary>
    [DefaultExecutionOrder(ExecutionOrder)]
    public sealed class ForearmTwist : MonoBehaviour {
        public const int ExecutionOrder = 32000;
        public const float Fraction1 = 1f / 3f;
        public const float Fraction2 = 2f / 3f;
        /// <summary>
        /// Static switches shared by every instance: Enabled chooses between Apply and Rest each
        /// frame, and UntwistElbow turns the elbow transfer on.
        /// </summary>
        public static bool Enabled = true;
        public static bool UntwistElbow = true;
        private Arm _left;
        private Arm _right;
        private bool _ready;
        /// <summary>
        /// Renderers are collected on the first bind lookup and reused for every later bone.
        /// </summary>
        private SkinnedMeshRenderer[] _skins;

        /// The twist angle for hand pose
        public float Roll(bool left) {
            Arm a = left ? _left : _right;
            // Before Init has built the arms, or for an arm without twist bones, this reads 0.
            return a is null ? 0f : a.Roll;
        }

        /// How much twist the elbow soaked up
        public float ElbowRoll(bool left) {
            Arm a = left ? _left : _right;
            return a is null ? 0f : a.ElbowRoll;
        }

        public bool Valid {
            get {
                // Reading Valid runs Init, so the first read also builds the arms.
                return Init() && (_left is not null || _right is not null);
            }
        }

        public static bool HasTwistBones(Transform root) {
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true)) {
                // Searches the whole hierarchy, inactive objects included, for a name ending in
                // ForeArmTwist1, while Make accepts any direct child of the lower arm ending in
                // Twist1.
                if (t.name.EndsWith("ForeArmTwist1")) {
                    return true;
                }
            }
            return false;
        }

        private bool Init() {
            if (_ready) {
                return true;
            }
            Animator anim = GetComponent<Animator>();
            if (anim == null || anim.avatar == null || !anim.isHuman) {
                return false;
            }
            // Set before the arms are built, so a rig where neither arm qualifies is not searched
            // again; the component disables itself instead.
            _ready = true;
            _left = Make(anim, HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftLowerArm, HumanBodyBones.LeftHand);
            _right = Make(anim, HumanBodyBones.RightUpperArm, HumanBodyBones.RightLowerArm, HumanBodyBones.RightHand);
            if (_left is null && _right is null) {
                enabled = false;
            }
            return true;
        }

        private Arm Make(Animator anim, HumanBodyBones upper, HumanBodyBones lower, HumanBodyBones hand) {
            Transform upperBone = anim.GetBoneTransform(upper);
            Transform lowerBone = anim.GetBoneTransform(lower);
            Transform handBone = anim.GetBoneTransform(hand);
            if (upperBone == null || lowerBone == null || handBone == null) {
                return null;
            }
            Transform t1 = null;
            Transform t2 = null;
            for (int i = 0; i < lowerBone.childCount; i++) {
                Transform c = lowerBone.GetChild(i);
                // If several children share a suffix, the last one in child order wins.
                if (c.name.EndsWith("Twist1")) {
                    t1 = c;
                } else if (c.name.EndsWith("Twist2")) {
                    t2 = c;
                }
            }
            if (t1 == null && t2 == null) {
                return null;
            }
            Arm a = new Arm { Lower = lowerBone, Hand = handBone, T1 = t1, T2 = t2 };
            a.LowerBind = BindLocal(lowerBone, out _);
            a.HandBind = BindLocal(handBone, out Vector3 handPos);
            if (t1 != null) {
                a.T1Bind = BindLocal(t1, out _);
            }
            if (t2 != null) {
                a.T2Bind = BindLocal(t2, out _);
            }
            // The forearm axis is the hand's bind offset in the lower arm's frame; a near-zero
            // offset falls back to local up.
            a.AxisLower = handPos.sqrMagnitude > 1e-10f ? handPos.normalized : Vector3.up;
            // The same axis rotated into the upper arm's frame, which is the frame the lower arm's
            // local rotation is expressed in.
            a.AxisUpper = a.LowerBind * a.AxisLower;
            // Default neutral sign: -1 for the left arm and +1 for the right, kept when the mesh
            // check below cannot decide.
            float sign = hand == HumanBodyBones.LeftHand ? -1f : 1f;
            Transform finger = anim.GetBoneTransform(hand == HumanBodyBones.LeftHand
                ? HumanBodyBones.LeftMiddleProximal : HumanBodyBones.RightMiddleProximal);
            if (finger != null && BindMesh(handBone, out Matrix4x4 wristBind)
                               && BindMesh(finger, out Matrix4x4 root)
                               && BindMesh(lowerBone, out Matrix4x4 forearmBind)) {
                // From bind positions in mesh space, along is the forearm direction and dir is the
                // wrist-to-middle-finger offset with its along part removed; (along × dir)·up
                // gives the side the finger lies on, and only a result above 1e-5 replaces the
                // default sign.
                Vector3 along = ((Vector3)wristBind.GetColumn(3) - (Vector3)forearmBind.GetColumn(3)).normalized;
                Vector3 dir = Vector3.ProjectOnPlane((Vector3)root.GetColumn(3) - (Vector3)wristBind.GetColumn(3), along);
                float side = Vector3.Dot(Vector3.Cross(along, dir), Vector3.up);
                if (Mathf.Abs(side) > 1e-5f) {
                    sign = Mathf.Sign(side);
                }
            }
            // Neutral is ±90 degrees and centres the window that Apply wraps the roll into.
            a.Neutral = 90f * sign;
            return a;
        }

        private Quaternion BindLocal(Transform bone, out Vector3 pos) {
            if (_skins is null) {
                _skins = GetComponentsInChildren<SkinnedMeshRenderer>(true);
            }
            foreach (SkinnedMeshRenderer r in _skins) {
                Transform[] bones = r.bones;
                Mesh mesh = r.sharedMesh;
                if (bones is null || mesh == null) {
                    continue;
                }
                Matrix4x4[] binds = mesh.bindposes;
                int i = Array.IndexOf(bones, bone);
                int p = Array.IndexOf(bones, bone.parent);
                if (i >= 0 && p >= 0 && i < binds.Length && p < binds.Length) {
                    // A bindpose maps mesh space to bone space, so the parent's bindpose times the
                    // child's inverse gives the child in its parent's frame; column 3 is its
                    // offset, and columns 2 and 1 are its forward and up, rebuilt into a rotation.
                    Matrix4x4 local = binds[p] * binds[i].inverse;
                    pos = local.GetColumn(3);
                    return Quaternion.LookRotation(local.GetColumn(2), local.GetColumn(1));
                }
            }
            // When no renderer skins both the bone and its parent, the current local pose stands
            // in for the bind pose.
            pos = bone.localPosition;
            return bone.localRotation;
        }

        /// The bone's bind pose in mesh space
        private bool BindMesh(Transform bone, out Matrix4x4 m) {
            if (_skins is null) {
                _skins = GetComponentsInChildren<SkinnedMeshRenderer>(true);
            }
            foreach (SkinnedMeshRenderer r in _skins) {
                Transform[] bones = r.bones;
                Mesh mesh = r.sharedMesh;
                if (bones is null || mesh == null) {
                    continue;
                }
                Matrix4x4[] binds = mesh.bindposes;
                int i = Array.IndexOf(bones, bone);
                if (i >= 0 && i < binds.Length) {
                    // The inverse bindpose is the bone-to-mesh matrix, whose column 3 is the
                    // bone's bind position in mesh space.
                    m = binds[i].inverse;
                    return true;
                }
            }
            m = Matrix4x4.identity;
            return false;
        }

        /// Sign of the neutral wrist twist
        public float SupinationSign(bool left) {
            Arm a = left ? _left : _right;
            // A missing arm reports +1.
            float roll = a is null ? 1f : a.Neutral;
            return Mathf.Sign(roll);
        }

        private void LateUpdate() {
            if (Enabled) {
                Apply();
            } else {
                // With the switch off, the twist bones are reset every frame rather than left at
                // their last twisted pose.
                Rest();
            }
        }

        /// Puts the twist bones back to their bind pose
        public void Rest() {
            if (!Init()) {
                return;
            }
            foreach (Arm a in new[] { _left, _right }) {
                if (a is null) {
                    continue;
                }
                if (a.T1 != null) {
                    a.T1.localRotation = a.T1Bind;
                }
                if (a.T2 != null) {
                    a.T2.localRotation = a.T2Bind;
                }
                // Only the twist bones are reset, and the readings are zeroed so callers see no
                // twist.
                a.Roll = a.ElbowRoll = 0f;
            }
        }

        /// Spreads the wrist's roll over the twist bones
        public void Apply() {
            if (!Init()) {
                return;
            }
            if (_left is not null) {
                Apply(_left);
            }
            if (_right is not null) {
                Apply(_right);
            }
        }

        private static void Apply(Arm arm) {
            if (UntwistElbow) {
                // The rotation is taken relative to bind, so a lower arm at bind pose measures
                // zero twist.
                Quaternion poseLower = arm.Lower.localRotation * Quaternion.Inverse(arm.LowerBind);
                float elbow = TwistAngle(poseLower, arm.AxisUpper);
                arm.ElbowRoll = elbow;
                if (Mathf.Abs(elbow) > 0.01f) {
                    Quaternion world = arm.Hand.rotation;
                    // Removes the elbow's twist about the forearm axis, then restores the hand's
                    // world rotation, so the removed twist moves into the hand's local rotation
                    // and is measured below as wrist roll; twists under 0.01 degrees are left
                    // alone.
                    arm.Lower.localRotation = poseLower * Quaternion.AngleAxis(-elbow, arm.AxisUpper) * arm.LowerBind;
                    arm.Hand.rotation = world;
                }
            } else {
                arm.ElbowRoll = 0f;
            }
            Quaternion pose = arm.Hand.localRotation * Quaternion.Inverse(arm.HandBind);
            float roll = TwistAngle(pose, arm.AxisLower);
            // TwistAngle returns -180..180, and this shifts it into the 360-degree window centred
            // on Neutral. Example with Neutral 90: -120 is at or below -90, so it becomes 240, and
            // the twist bones get 80 and 160.
            if (roll > arm.Neutral + 180f) {
                roll -= 360f;
            } else if (roll <= arm.Neutral - 180f) {
                roll += 360f;
            }
            arm.Roll = roll;
            if (arm.T1 != null) {
                arm.T1.localRotation = Quaternion.AngleAxis(roll * Fraction1, arm.AxisLower) * arm.T1Bind;
            }
            if (arm.T2 != null) {
                arm.T2.localRotation = Quaternion.AngleAxis(roll * Fraction2, arm.AxisLower) * arm.T2Bind;
            }
        }

        /// Signed twist of a rotation around a unit axis in degrees
        public static float TwistAngle(Quaternion q, Vector3 axis) {
            // Swing-twist split: p is the quaternion's vector part projected on the axis, and w is
            // its scalar part.
            float p = q.x * axis.x + q.y * axis.y + q.z * axis.z;
            float w = q.w;
            // q and -q are the same rotation; forcing w to be non-negative keeps the result within
            // -180..180.
            if (w < 0f) {
                w = -w;
                p = -p;
            }
            // A half turn about an axis perpendicular to this one has no twist component, so 0 is
            // returned.
            if (p * p + w * w < 1e-12f) {
                return 0f;
            }
            // Example: a 90-degree turn about the axis gives p = w ≈ 0.707, so 2·atan2 gives 90.
            return 2f * Mathf.Atan2(p, w) * Mathf.Rad2Deg;
        }

        /// <summary>
        /// Holds each arm's bones, bind rotations, axes and latest measured angles; Make builds it
        /// once, and Apply and Rest change it each frame.
        /// </summary>
        private sealed class Arm {
            public Transform Lower;
            public Transform Hand;
            public Transform T1;
            public Transform T2;
            public Quaternion LowerBind;
            public Quaternion HandBind;
            public Quaternion T1Bind;
            public Quaternion T2Bind;
            public Vector3 AxisLower;
            public Vector3 AxisUpper;
            public float Neutral;
            public float Roll;
            public float ElbowRoll;
        }
    }
}
