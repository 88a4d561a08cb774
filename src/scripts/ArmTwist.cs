/*
 * Spreads wrist roll down each forearm by adding six helper bones per arm, moving skin weights
 * onto them and rotating them each frame. The constructor finds the lower arm and hand through the
 * Animator and places ForearmTwist children evenly along the elbow-to-wrist offset. It then
 * rebinds every renderer: a copied mesh gets extra bindposes and rewritten weights, and the
 * renderer's bone array gets the twelve new transforms appended in the same order. Apply must then
 * run each frame after posing, giving twist bone i the fraction (i+1)/6 of the measured roll.
 */
using System.Collections.Generic;
using UnityEngine;
using Unity.Collections;

namespace GaldaLix.Client
{
    /// <summary>
    /// Splits each forearm skin along the bone line so the wrist roll spreads down the forearm.
    ///
    /// Each vertex influenced by a lower arm bone is projected on the elbow-to-wrist span and its
    /// influence is rewritten to ForearmTwist1..6 along that span.
    /// </summary>
    public sealed class ArmTwist
    {
        /// <summary>
        /// Bone i sits at (i+1)/Segments of the forearm and takes that fraction of the roll, so
        /// with 6 the last bone sits at the wrist with the full roll.
        /// </summary>
        public const int Segments = 6;

        /// <summary>
        /// Shared by all instances; when false, Apply writes zero roll, so the twist bones stay
        /// unrotated and the skin follows the plain forearm.
        /// </summary>
        public static bool Enabled = true;

        public bool Active { get; private set; }

        /// <summary>
        /// Keyed by source mesh and the left and right forearm indices in the renderer's bone
        /// array, so renderers that share these reuse one built copy; being static, it outlives any
        /// single instance.
        /// </summary>
        static readonly Dictionary<(Mesh, int, int), Mesh> _meshes = new Dictionary<(Mesh, int, int), Mesh>();

        /// <summary>
        /// Index 0 is the left arm and 1 the right; an entry stays null if the constructor stopped
        /// before reaching that side.
        /// </summary>
        private readonly Side[] _sides = new Side[2];

        sealed class Side
        {
            public Transform Lower, Hand;
            public Vector3 AxisLocal;       // elbow->wrist span, forearm local space
            public Quaternion BindRel;       // wrist relative to forearm at bind
            public float Roll;
            public Transform[] Twist = new Transform[Segments];
        }

        public ArmTwist(Animator anim, SkinnedMeshRenderer[] renderers)
        {
            for (int s = 0; s < 2; s++)
            {
                var lower = anim.GetBoneTransform(s == 0 ? HumanBodyBones.LeftLowerArm : HumanBodyBones.RightLowerArm);
                var hand = anim.GetBoneTransform(s == 0 ? HumanBodyBones.LeftHand : HumanBodyBones.RightHand);
                // The hand must be a direct child of the lower arm because its localPosition is
                // used as the forearm axis; if either side fails, no renderer is rebound and
                // Active stays false.
                if (lower == null || hand == null || hand.parent != lower) return;

                var side = new Side
                {
                    Lower = lower,
                    Hand = hand,
                    AxisLocal = hand.localPosition,
                    BindRel = Quaternion.Inverse(lower.rotation) * hand.rotation,
                };
                for (int i = 0; i < Segments; i++)
                {
                    var t = new GameObject("ForearmTwist" + (i + 1)).transform;
                    t.SetParent(lower, false);
                    // Evenly spaced up to the full offset; with a 0.25 forearm the bones sit at
                    // about 0.042, 0.083 and so on up to 0.25, where the last one meets the wrist.
                    t.localPosition = side.AxisLocal * ((i + 1) / (float)Segments);
                    // Identity rotation here makes the twist bindposes in Build line up with the
                    // forearm's, so the rebound mesh looks unchanged until Apply turns the bones.
                    t.localRotation = Quaternion.identity;
                    t.localScale = Vector3.one;
                    side.Twist[i] = t;
                }
                _sides[s] = side;
            }

            foreach (var r in renderers) Rebind(r);
            Active = true;
        }

        void Rebind(SkinnedMeshRenderer r)
        {
            var src = r.sharedMesh;
            // Weights cannot be read from a mesh without CPU-side data, so such renderers keep
            // their original skin.
            if (src == null || !src.isReadable) return;
            var bones = r.bones;
            int li = System.Array.IndexOf(bones, _sides[0].Lower), ri = System.Array.IndexOf(bones, _sides[1].Lower);
            if (li < 0 && ri < 0) return;

            var key = (src, li, ri);
            if (!_meshes.TryGetValue(key, out var mesh)) { mesh = Build(src, bones, li, ri); _meshes[key] = mesh; }

            // The twist bones go after the original bones, left six and then right six, which
            // matches the bindpose order in Build only if the mesh has one bindpose per renderer
            // bone.
            var nb = new Transform[bones.Length + 2 * Segments];
            System.Array.Copy(bones, nb, bones.Length);
            for (int s = 0; s < 2; s++)
                for (int i = 0; i < Segments; i++)
                    nb[bones.Length + s * Segments + i] = _sides[s].Twist[i];
            r.bones = nb;
            r.sharedMesh = mesh;
        }

        /// <summary>Copy verts with arm influence rebound into twist bones. Runs once per mesh.</summary>
        Mesh Build(Mesh src, Transform[] bones, int li, int ri)
        {
            var dst = Object.Instantiate(src);
            dst.name = src.name + " twist";

            var binds = src.bindposes;
            int n0 = binds.Length;
            var nb = new Matrix4x4[n0 + 2 * Segments];
            System.Array.Copy(binds, nb, n0);
            for (int s = 0; s < 2; s++)
            {
                int b = s == 0 ? li : ri;
                for (int i = 0; i < Segments; i++)
                {
                    var w = b >= 0 ? binds[b] : Matrix4x4.identity;
                    // A twist bone is the forearm shifted by its local offset with no rotation at
                    // bind, so its bindpose is the inverse of that offset applied after the
                    // forearm's bindpose.
                    nb[n0 + s * Segments + i] = Matrix4x4.TRS(_sides[s].Twist[i].localPosition,
                        Quaternion.identity, Vector3.one).inverse * w;
                }
            }

            var verts = src.vertices;
            var bpv = src.GetBonesPerVertex();
            var all = src.GetAllBoneWeights();
            var counts = new NativeArray<byte>(bpv.Length, Allocator.Temp, NativeArrayOptions.ClearMemory);
            var outW = new List<BoneWeight1>(all.Length + bpv.Length);
            var tmp = new List<BoneWeight1>(8);

            int o = 0;
            for (int v = 0; v < bpv.Length; v++)
            {
                int cnt = bpv[v];
                tmp.Clear();

                for (int k = 0; k < cnt; k++)
                {
                    var bw = all[o + k];
                    int side = bw.boneIndex == li ? 0 : (bw.boneIndex == ri ? 1 : -1);
                    // Segment 0 maps back to the original forearm bone; segment k from 1 to 6 maps
                    // to this side's twist bone k-1, which sits at k/6 along the span.
                    int SegBone(int seg) => seg == 0 ? bw.boneIndex : n0 + side * Segments + seg - 1;

                    if (side < 0 || bw.weight <= 0f)
                    {
                        tmp.Add(bw);
                        continue;
                    }

                    // Arm-line skinned range, elbow=0 to wrist=1.
                    var axis = _sides[side].AxisLocal;
                    var local = binds[bw.boneIndex].MultiplyPoint3x4(verts[v]);
                    // Projection ratio on the span: 0 at the elbow and 1 at the wrist; the 1e-8
                    // floor avoids dividing by zero.
                    float dist = Vector3.Dot(local, axis) / Mathf.Max(1e-8f, axis.sqrMagnitude);
                    float p = Mathf.Clamp01(dist) * Segments;
                    // For example, dist 0.4 gives p 2.4, seg 2 and blend 0.4, so 60% of the weight
                    // goes to the bone at 2/6 and 40% to the bone at 3/6. At or past the wrist, p
                    // is 6 and all the weight goes to the last twist bone.
                    int seg = Mathf.Min(Segments, Mathf.FloorToInt(p));
                    float blend = Mathf.Clamp01(p - seg);
                    if (seg >= Segments) { seg = Segments; blend = 0f; }

                    Add(tmp, SegBone(seg), bw.weight * (1f - blend));
                    if (blend > 0f && seg + 1 <= Segments) Add(tmp, SegBone(seg + 1), bw.weight * blend);
                }
                o += cnt;

                // Sorting by weight means the cut to four keeps the strongest influences; the kept
                // weights are then renormalized to sum to 1, or set to 0 if they were all zero.
                tmp.Sort((a, b) => b.weight.CompareTo(a.weight));
                if (tmp.Count > 4) tmp.RemoveRange(4, tmp.Count - 4);
                float sum = 0; foreach (var bw in tmp) sum += bw.weight;
                for (int k = 0; k < tmp.Count; k++)
                {
                    var bw = tmp[k];
                    bw.weight = sum > 0 ? bw.weight / sum : 0f;
                    outW.Add(bw);
                }
                counts[v] = (byte)tmp.Count;
            }

            var weights = new NativeArray<BoneWeight1>(outW.ToArray(), Allocator.Temp);
            dst.bindposes = nb;
            dst.SetBoneWeights(counts, weights);
            counts.Dispose();
            weights.Dispose();
            return dst;
        }

        static void Add(List<BoneWeight1> l, int bone, float w)
        {
            if (w <= 1e-5f) return;
            for (int i = 0; i < l.Count; i++)
            {
                var b = l[i];
                // A split weight that lands on a bone the vertex already uses is merged, keeping
                // one entry per bone.
                if (b.boneIndex == bone) { b.weight += w; l[i] = b; return; }
            }
            l.Add(new BoneWeight1 { boneIndex = bone, weight = w });
        }

        /// <summary>Wrist roll about its own axis (signed, degrees). 0 at bind.</summary>
        public static float RollOf(Transform lower, Transform hand, Quaternion bindRel)
        {
            // Hand rotation relative to the forearm with the bind rotation removed, so q is
            // identity at bind.
            var q = Quaternion.Inverse(lower.rotation) * hand.rotation * Quaternion.Inverse(bindRel);
            Vector3 axis = (Quaternion.Inverse(lower.rotation) * (hand.position - lower.position)).normalized;
            // Swing-twist split: keeping only the part of q's vector along the current forearm
            // axis, together with w, leaves the rotation about that axis alone.
            Vector3 proj = Vector3.Dot(new Vector3(q.x, q.y, q.z), axis) * axis;
            var twist = new Quaternion(proj.x, proj.y, proj.z, q.w);
            // A degenerate twist quaternion means no roll.
            float m = Mathf.Sqrt(twist.x * twist.x + twist.y * twist.y + twist.z * twist.z + twist.w * twist.w);
            if (m < 1e-6f) return 0f;
            twist = new Quaternion(twist.x / m, twist.y / m, twist.z / m, twist.w / m);
            twist.ToAngleAxis(out float a, out Vector3 ax);
            // Wraps the angle to -180..180 and flips the sign when the returned axis points
            // backward, so a 30 degree roll the other way reads -30.
            if (a > 180f) a -= 360f;
            return Vector3.Dot(ax, axis) < 0 ? -a : a;
        }

        /// <summary>Write twist rotations. Call after the controller/IK pose, before render.</summary>
        public void Apply()
        {
            for (int s = 0; s < 2; s++)
            {
                var sd = _sides[s];
                if (sd == null) continue;
                // For example, a roll of 90 gives the twist bones 15, 30, 45, 60, 75 and 90
                // degrees.
                float roll = Enabled ? RollOf(sd.Lower, sd.Hand, sd.BindRel) : 0f;
                sd.Roll = roll;
                Vector3 axis = sd.AxisLocal.normalized;
                for (int i = 0; i < Segments; i++)
                    sd.Twist[i].localRotation = Quaternion.AngleAxis(roll * (i + 1) / Segments, axis);
            }
        }

        /// <summary>
        /// The value last written by Apply, or 0 before the first Apply or for a side that was
        /// never set up.
        /// </summary>
        public float Roll(bool left) => _sides[left ? 0 : 1] == null ? 0f : _sides[left ? 0 : 1].Roll;
    }
}
