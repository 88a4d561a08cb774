using UnityEngine;

namespace GaldaLix.Client
{
    // One hand's fifteen finger bones (index, middle, ring, little, thumb; root to tip) with
    // what the grip solvers need of them, all read once off the bind pose: each joint's curl
    // and spread axes, its segment, its girth, and the palm's own frame. The solvers work on
    // copies (HandPose), so what is kept here is the rest data plus live world reads.
    public sealed class HandRig
    {
        public readonly Transform Hand;
        public readonly Transform[] Bone = new Transform[15];
        public readonly Quaternion[] Bind = new Quaternion[15];
        public readonly Vector3[] LocalPos = new Vector3[15], LocalScale = new Vector3[15];
        // Per bone, in its own space: the curl and spread axes, the segment's far end, the pad's side.
        public readonly Vector3[] Flex = new Vector3[15], Side = new Vector3[15], End = new Vector3[15], Pad = new Vector3[15];
        public readonly float[] Girth = new float[15], PadRadius = new float[15];
        // Hand space to each finger root's parent space: a finger root may hang off a metacarpal.
        public readonly Matrix4x4[] RootPre = new Matrix4x4[5];
        // Points on the palm's skin in hand space, for the seat probes.
        public Vector3[] PalmSkin = System.Array.Empty<Vector3>();
        public readonly bool Valid;
        Vector3 _along, _across, _normal;
        float _palmLen;

        // Joint ranges in degrees of curl, root to tip: fingers then thumb.
        static readonly float[] Min = { -20f, 0f, -5f, -10f, 0f, -10f };
        static readonly float[] Max = { 90f, 110f, 80f, 50f, 60f, 80f };

        public static int Id(int finger, int joint) => finger * 3 + joint;
        public static float MinOf(int i) => Min[(i / 3 == 4 ? 3 : 0) + i % 3];
        public static float MaxOf(int i) => Max[(i / 3 == 4 ? 3 : 0) + i % 3];

        public HandRig(Animator anim, bool left)
        {
            if (anim == null) return;
            Hand = anim.GetBoneTransform(left ? HumanBodyBones.LeftHand : HumanBodyBones.RightHand);
            int first = left ? (int)HumanBodyBones.LeftThumbProximal : (int)HumanBodyBones.RightThumbProximal;
            for (int f = 0; f < 5; f++)
                for (int k = 0; k < 3; k++)
                    Bone[Id(f, k)] = anim.GetBoneTransform((HumanBodyBones)(first + (f == 4 ? 0 : 3 + f * 3) + k));
            if (Hand == null) return;
            foreach (var b in Bone) if (b == null) return;

            // The palm's frame: along the middle finger, across from little to index, the normal
            // on the thumb's side (the side the fingers close over).
            Vector3 hp = Hand.position;
            Vector3 along = Bone[Id(1, 0)].position - hp;
            float palm = along.magnitude;
            if (palm < 1e-5f) return;
            along /= palm;
            Vector3 across = Vector3.ProjectOnPlane(Bone[Id(0, 0)].position - Bone[Id(3, 0)].position, along).normalized;
            Vector3 normal = Vector3.Cross(along, across).normalized;
            if (Vector3.Dot(normal, Bone[Id(4, 2)].position - hp) < 0f) normal = -normal;
            _along = Hand.InverseTransformDirection(along);
            _across = Hand.InverseTransformDirection(across);
            _normal = Hand.InverseTransformDirection(normal);
            _palmLen = palm / Mathf.Max(1e-6f, Hand.lossyScale.x);
            float width = Vector3.Distance(Bone[Id(0, 0)].position, Bone[Id(3, 0)].position);
            float girthW = Mathf.Clamp(width / 6f, 0.004f, 0.02f);

            for (int i = 0; i < 15; i++)
            {
                Transform b = Bone[i];
                Bind[i] = b.localRotation; LocalPos[i] = b.localPosition; LocalScale[i] = b.localScale;
                int f = i / 3, k = i % 3;
                if (k == 0) RootPre[f] = Hand.worldToLocalMatrix * b.parent.localToWorldMatrix;
                // The segment runs to the next joint; a tip runs on past its last joint by most of
                // the middle segment's length, unless a tip bone marks where it ends.
                Vector3 endW;
                if (k < 2) endW = Bone[i + 1].position;
                else if (b.childCount > 0) endW = b.GetChild(0).position;
                else endW = b.position + (b.position - Bone[i - 1].position) * 0.8f;
                Vector3 dir = endW - b.position;
                End[i] = b.InverseTransformPoint(endW);
                // Curl turns the segment toward the palm (the thumb toward the little finger).
                Vector3 toward = f == 4 ? (normal - across).normalized : normal;
                Vector3 axis = Vector3.Cross(dir, toward);
                if (axis.sqrMagnitude < 1e-12f) axis = f == 4 ? along : -across;
                axis.Normalize();
                if (Vector3.Dot(Quaternion.AngleAxis(20f, axis) * dir, toward) < Vector3.Dot(dir, toward)) axis = -axis;
                Flex[i] = b.InverseTransformDirection(axis);
                Side[i] = b.InverseTransformDirection(Vector3.Cross(axis, dir).normalized);
                Pad[i] = b.InverseTransformDirection(toward);
                float scale = Mathf.Max(1e-6f, b.lossyScale.x);
                Girth[i] = girthW * (f == 4 ? 1.15f : 1f) * (1f - 0.12f * k) / scale;
                PadRadius[i] = Girth[i] * 0.9f;
            }

            // A grid on the palm's face, a finger's girth off the bone line.
            var skin = new System.Collections.Generic.List<Vector3>();
            for (int u = 0; u < 5; u++)
                for (int v = 0; v < 4; v++)
                {
                    Vector3 w = hp + along * (palm * (0.3f + 0.175f * u)) + across * (width * (-0.5f + v / 3f))
                        + normal * girthW * 1.4f;
                    skin.Add(Hand.InverseTransformPoint(w));
                }
            PalmSkin = skin.ToArray();
            Valid = true;
        }

        public Vector3 AlongW => Hand.TransformDirection(_along);
        public Vector3 AcrossW => Hand.TransformDirection(_across);
        public Vector3 PalmNormalW => Hand.TransformDirection(_normal);
        public float PalmLengthW => _palmLen * Hand.lossyScale.x;

        public Vector3 A(int i) => Bone[i].position;
        public Vector3 B(int i) => Bone[i].TransformPoint(End[i]);
        public float GirthW(int i) => Girth[i] * Bone[i].lossyScale.x;

        // Pose joint i by curl and spread off its bind, in the order HandPose uses.
        public void Set(int i, float flex, float side)
        {
            Quaternion q = Bind[i];
            if (side != 0f) q *= HandPose.AngleAxis(side, Side[i]);
            if (flex != 0f) q *= HandPose.AngleAxis(flex, Flex[i]);
            Bone[i].localRotation = q;
        }
    }
}
