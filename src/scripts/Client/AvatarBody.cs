/*
 * Builds capsules along an Animator's humanoid bones, sized as fractions of shoulder width, and
 * can refit those radii from skinned mesh vertices measured once per prefab and reused by every
 * instance. The world ends of all capsules are cached in _a and _b; RefreshCapsules reads them
 * all, Refresh rereads only the arms, and any query made before the first read triggers a full
 * read. Depth, Deepest, PushOut, PushAlong and ArmInTrunk all test points against those cached
 * ends. PointsOf samples a held item's meshes into a point cloud, cached in a static table by item
 * id, that these queries take as input.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GaldaLix.Client
{
    // The avatar's body as capsules on its bones, for keeping held items and arms out of it:
    // trunk, neck and head, legs (part 0), the left arm (part 1) and the right arm (part 2).
    // Radii come from the skinned mesh where it can be read (UseSkin), else from proportions.
    public sealed class AvatarBody
    {
        /// <summary>
        /// One capsule is the segment from LocalA on BoneA to LocalB on BoneB, with Radius in world
        /// units; Part 0 is body, 1 left arm, 2 right arm.
        /// </summary>
        public struct Capsule
        {
            public Transform BoneA, BoneB;
            public Vector3 LocalA, LocalB;
            public int Part;
            public float Radius;
        }

        /// <summary>
        /// Read only in the constructor, so changing it affects bodies built afterwards.
        /// </summary>
        public static bool UseSkin = true;
        // Radius per capsule over shoulder width, measured once per character prefab.
        static readonly Dictionary<GameObject, float[]> Measured = new Dictionary<GameObject, float[]>();
        /// <summary>
        /// Sampled item points keyed by item id; the whole table is dropped once it holds more than
        /// 256 entries.
        /// </summary>
        static readonly Dictionary<int, Vector3[]> Points = new Dictionary<int, Vector3[]>();

        public readonly Capsule[] Caps;
        /// <summary>
        /// Parallel to Caps: _trunk marks hips-to-upper-chest capsules, _head marks capsules ending
        /// at or on the head.
        /// </summary>
        readonly bool[] _trunk, _head;
        readonly Vector3[] _a, _b;
        /// <summary>
        /// Stays false until the first full read, so a query never runs on unset ends.
        /// </summary>
        bool _read;

        public AvatarBody(Animator anim, GameObject prefab, float headRadius)
        {
            var caps = new List<Capsule>();
            var trunk = new List<bool>();
            var headCaps = new List<bool>();
            Transform B(HumanBodyBones b) => anim != null ? anim.GetBoneTransform(b) : null;
            Transform la = B(HumanBodyBones.LeftUpperArm), ra = B(HumanBodyBones.RightUpperArm);
            // Shoulder width scales every radius. With upper arms 0.4 apart the hips-spine capsule
            // gets 0.42 × 0.4 = 0.168; a missing arm bone falls back to 0.34, and widths below 0.1
            // are raised to 0.1.
            float sw = la != null && ra != null ? Mathf.Max(0.1f, Vector3.Distance(la.position, ra.position)) : 0.34f;
            Transform hips = B(HumanBodyBones.Hips), spine = B(HumanBodyBones.Spine), chest = B(HumanBodyBones.Chest);
            Transform upper = B(HumanBodyBones.UpperChest), neck = B(HumanBodyBones.Neck), head = B(HumanBodyBones.Head);
            void Add(Transform a, Transform b, int part, float ratio, bool isTrunk)
            {
                // A missing bone, or both ends on one bone, adds nothing, so the arrays only hold
                // capsules that exist.
                if (a == null || b == null || a == b) return;
                caps.Add(new Capsule { BoneA = a, BoneB = b, LocalA = Vector3.zero, LocalB = Vector3.zero, Part = part, Radius = sw * ratio });
                trunk.Add(isTrunk);
                headCaps.Add(b == head);
            }
            Add(hips, spine, 0, 0.42f, true);
            // Without Chest or UpperChest the trunk runs on to the neck, so the torso keeps a
            // capsule even on sparse rigs.
            Add(spine, chest != null ? chest : neck, 0, 0.4f, true);
            Add(chest, upper != null ? upper : neck, 0, 0.42f, true);
            Add(upper, neck, 0, 0.38f, true);
            // This capsule ends at the head bone, so it is flagged as head and dropped when
            // headToo is false.
            Add(neck, head, 0, 0.15f, false);
            if (head != null)
            {
                // The skull sits above the head bone's pivot.
                Vector3 up = anim.transform.up * headRadius;
                caps.Add(new Capsule { BoneA = head, BoneB = head, Part = 0, Radius = headRadius,
                    LocalA = head.InverseTransformPoint(head.position + up * 0.5f),
                    LocalB = head.InverseTransformPoint(head.position + up * 0.9f) });
                trunk.Add(false);
                headCaps.Add(true);
            }
            Add(B(HumanBodyBones.LeftUpperLeg), B(HumanBodyBones.LeftLowerLeg), 0, 0.22f, false);
            Add(B(HumanBodyBones.RightUpperLeg), B(HumanBodyBones.RightLowerLeg), 0, 0.22f, false);
            Add(la, B(HumanBodyBones.LeftLowerArm), 1, 0.13f, false);
            Add(B(HumanBodyBones.LeftLowerArm), B(HumanBodyBones.LeftHand), 1, 0.1f, false);
            Add(ra, B(HumanBodyBones.RightLowerArm), 2, 0.13f, false);
            Add(B(HumanBodyBones.RightLowerArm), B(HumanBodyBones.RightHand), 2, 0.1f, false);
            Caps = caps.ToArray();
            _trunk = trunk.ToArray();
            _head = headCaps.ToArray();
            _a = new Vector3[Caps.Length];
            _b = new Vector3[Caps.Length];
            // The prefab is the cache key so every instance of one character shares a single
            // measurement.
            if (UseSkin && anim != null) FitToSkin(anim, prefab != null ? prefab : anim.gameObject, sw);
        }

        // Each capsule's radius from the vertices its first bone carries: the distance most of
        // them keep from the bone line.
        void FitToSkin(Animator anim, GameObject key, float sw)
        {
            // A stored null means no readable skin was found, and the proportion radii stay.
            if (!Measured.TryGetValue(key, out float[] ratio))
            {
                ratio = null;
                foreach (var skin in anim.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    Mesh m = skin.sharedMesh;
                    // Unreadable meshes, or meshes without one weight per vertex, cannot be
                    // sampled.
                    if (m == null || !m.isReadable || m.boneWeights.Length != m.vertexCount) continue;
                    var mats = SkinMath.Matrices(skin);
                    Transform[] bones = skin.bones;
                    Vector3[] v = m.vertices;
                    BoneWeight[] w = m.boneWeights;
                    var dists = new List<float>[Caps.Length];
                    for (int i = 0; i < v.Length; i++)
                    {
                        // Only the vertex's first bone index is used; the vertex counts for every
                        // capsule whose BoneA is that bone.
                        int bi = w[i].boneIndex0;
                        if (bi < 0 || bi >= bones.Length || bones[bi] == null) continue;
                        for (int c = 0; c < Caps.Length; c++)
                        {
                            if (Caps[c].BoneA != bones[bi]) continue;
                            Vector3 a = Caps[c].BoneA.TransformPoint(Caps[c].LocalA), b = Caps[c].BoneB.TransformPoint(Caps[c].LocalB);
                            (dists[c] ??= new List<float>()).Add(SegDistance(SkinMath.Point(mats, w[i], v[i]), a, b));
                        }
                    }
                    ratio = new float[Caps.Length];
                    for (int c = 0; c < Caps.Length; c++)
                    {
                        // Fewer than 8 samples keep the proportion ratio.
                        if (dists[c] == null || dists[c].Count < 8) { ratio[c] = Caps[c].Radius / sw; continue; }
                        dists[c].Sort();
                        // The 70th percentile of the sorted distances: from 100 samples the value
                        // at index 70, stored relative to shoulder width.
                        ratio[c] = dists[c][(int)(dists[c].Count * 0.7f)] / sw;
                    }
                    // Only the first usable skinned mesh is measured.
                    break;
                }
                Measured[key] = ratio;
            }
            if (ratio == null) return;
            // Ratios times this instance's shoulder width, so a scaled copy of the prefab gets
            // scaled radii.
            for (int c = 0; c < Caps.Length; c++) Caps[c].Radius = ratio[c] * sw;
        }

        // The body moved: read every capsule's ends again.
        public void RefreshCapsules()
        {
            for (int c = 0; c < Caps.Length; c++) Read(c);
            _read = true;
        }

        // The hands moved: read the arms again (everything, the first time).
        public void Refresh()
        {
            if (!_read) { RefreshCapsules(); return; }
            // Body capsules keep the ends from the last full read; only Part 1 and 2 are read
            // again.
            for (int c = 0; c < Caps.Length; c++) if (Caps[c].Part != 0) Read(c);
        }

        void Read(int c)
        {
            _a[c] = Caps[c].BoneA.TransformPoint(Caps[c].LocalA);
            _b[c] = Caps[c].BoneB.TransformPoint(Caps[c].LocalB);
        }

        static Vector3 OnSeg(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 d = b - a;
            // The projection is clamped to the segment ends; a zero-length segment yields a.
            float t = d.sqrMagnitude > 1e-10f ? Mathf.Clamp01(Vector3.Dot(p - a, d) / d.sqrMagnitude) : 0f;
            return a + d * t;
        }

        static float SegDistance(Vector3 p, Vector3 a, Vector3 b) => Vector3.Distance(p, OnSeg(p, a, b));

        // `skip` leaves out the arms that hold: 1 left, 2 right, 3 both.
        static bool Skipped(in Capsule c, int skip) => c.Part != 0 && (c.Part == skip || skip == 3);

        // How deep p is inside the body (negative: how far clear), and the way out.
        public float Depth(Vector3 p, int skip, out Vector3 far)
        {
            if (!_read) RefreshCapsules();
            float worst = float.NegativeInfinity;
            far = Vector3.up;
            for (int c = 0; c < Caps.Length; c++)
            {
                if (Skipped(in Caps[c], skip)) continue;
                Vector3 on = OnSeg(p, _a[c], _b[c]), out1 = p - on;
                // Positive when p is inside the capsule; on ties the earlier capsule is kept,
                // since only a strictly deeper one wins.
                float d = Caps[c].Radius - out1.magnitude;
                if (d <= worst) continue;
                worst = d;
                far = out1.sqrMagnitude > 1e-10f ? out1.normalized : Vector3.up;
            }
            // With no capsules at all this is 0; if every capsule is skipped it stays negative
            // infinity.
            return Caps.Length == 0 ? 0f : worst;
        }

        // The deepest any of an item's points reaches into the body, with the item at pos, rot.
        public float Deepest(Vector3 pos, Quaternion rot, Vector3[] points, int skip)
        {
            float worst = float.NegativeInfinity;
            if (points != null)
                foreach (Vector3 p in points) worst = Mathf.Max(worst, Depth(pos + rot * p, skip, out _));
            // A null or empty point set reads as 0.
            return points == null || points.Length == 0 ? 0f : worst;
        }

        /// <summary>
        /// Does not read capsule ends itself; both callers read them first.
        /// </summary>
        float Worst(Vector3 pos, Quaternion rot, Vector3[] points, int skip, bool headToo, out Vector3 way)
        {
            float worst = float.NegativeInfinity;
            way = Vector3.zero;
            for (int i = 0; i < points.Length; i++)
            {
                Vector3 p = pos + rot * points[i];
                for (int c = 0; c < Caps.Length; c++)
                {
                    // With headToo false the neck-head and skull capsules are ignored.
                    if (Skipped(in Caps[c], skip) || !headToo && _head[c]) continue;
                    Vector3 out1 = p - OnSeg(p, _a[c], _b[c]);
                    float d = Caps[c].Radius - out1.magnitude;
                    if (d > worst) { worst = d; way = out1.sqrMagnitude > 1e-10f ? out1.normalized : Vector3.up; }
                }
            }
            return worst;
        }

        // Moves the item (origin at pos) out of the body by margin, the deepest point first.
        public Vector3 PushOut(Vector3 pos, Quaternion rot, Vector3[] points, int skip, float margin, bool headToo)
        {
            if (points == null || points.Length == 0) return pos;
            if (!_read) RefreshCapsules();
            // Each pass moves by the deepest point's depth plus margin: 0.02 deep with margin 0.01
            // moves 0.03. The next pass rechecks, since another point may now be deepest; at most
            // 6 passes.
            for (int pass = 0; pass < 6; pass++)
            {
                float d = Worst(pos, rot, points, skip, headToo, out Vector3 way) + margin;
                if (d <= 1e-4f) break;
                pos += way * d;
            }
            return pos;
        }

        // Moves the item only along ±dir, the shorter way that clears; the plain push when none does.
        public Vector3 PushAlong(Vector3 pos, Quaternion rot, Vector3[] points, int skip, Vector3 dir, float margin, bool headToo)
        {
            if (points == null || points.Length == 0 || dir.sqrMagnitude < 1e-10f) return pos;
            if (!_read) RefreshCapsules();
            dir.Normalize();
            // Already clear by margin: the position is returned unchanged.
            if (Worst(pos, rot, points, skip, headToo, out _) + margin <= 0f) return pos;
            // Steps of 1 cm out to 40 cm, +dir before -dir at each step, so the nearer clearing
            // offset wins and ties go to +dir.
            for (float s = 0.01f; s <= 0.4f; s += 0.01f)
                foreach (float sign in new[] { 1f, -1f })
                    if (Worst(pos + dir * (s * sign), rot, points, skip, headToo, out _) + margin <= 0f)
                        return pos + dir * (s * sign);
            // No offset along dir clears, so the free push is used instead.
            return PushOut(pos, rot, points, skip, margin, headToo);
        }

        // How deep the arm (shoulder, elbow, wrist, fist, its thickness grown by scale) reaches
        // into the trunk; where, and the way out.
        public float ArmInTrunk(Vector3 upper, Vector3 lower, Vector3 hand, Vector3 fist, float scale,
            out Vector3 at, out Vector3 way)
        {
            if (!_read) RefreshCapsules();
            // Starting at 0 reports only real overlap; with none, at is the hand and way is zero.
            float worst = 0f;
            at = hand; way = Vector3.zero;
            Vector3[] joints = { upper, lower, hand, fist };
            // Added thickness per segment (upper arm, forearm, hand to fist), multiplied by scale.
            float[] thick = { 0.045f, 0.04f, 0.035f };
            for (int s = 0; s < 3; s++)
                for (int k = 1; k <= 6; k++)
                {
                    // Samples k/6 for k 1..6, so each segment's start is skipped; the shoulder
                    // itself is never tested.
                    Vector3 p = Vector3.Lerp(joints[s], joints[s + 1], k / 6f);
                    for (int c = 0; c < Caps.Length; c++)
                    {
                        // Only trunk capsules count; the arm's own capsules and the head are
                        // ignored.
                        if (!_trunk[c]) continue;
                        Vector3 out1 = p - OnSeg(p, _a[c], _b[c]);
                        float d = Caps[c].Radius + thick[s] * scale - out1.magnitude;
                        if (d > worst) { worst = d; at = p; way = out1.sqrMagnitude > 1e-10f ? out1.normalized : Vector3.up; }
                    }
                }
            return worst;
        }

        // Points over a held item's meshes in its holder's rotated frame (holder position plus
        // holder rotation times a point is where it is), kept per holder.
        public static Vector3[] PointsOf(Transform holder, int id)
        {
            // A missing holder gives no points.
            if (holder == null) return null;
            lock (Points)
            {
                // A hit returns the cached points for this id whatever holder is passed.
                if (Points.TryGetValue(id, out var cached)) return cached;
                var pts = new List<Vector3>();
                // Points are stored relative to the holder's position in its rotated frame, so pos
                // + rot * point places them again.
                Quaternion inv = Quaternion.Inverse(holder.rotation);
                foreach (var mf in holder.GetComponentsInChildren<MeshFilter>(false))
                {
                    Mesh m = mf.sharedMesh;
                    if (m == null) continue;
                    Vector3 Put(Vector3 v) => inv * (mf.transform.TransformPoint(v) - holder.position);
                    Bounds b = m.bounds;
                    // Bits of i choose each corner's sign: i = 5 gives +x, -y, +z.
                    for (int i = 0; i < 8; i++)
                        pts.Add(Put(b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                    // Unreadable meshes add only their eight bounds corners.
                    if (!m.isReadable) continue;
                    Vector3[] v = m.vertices;
                    // About 48 vertices per mesh: 500 vertices give stride 10 and 50 points.
                    int stride = Mathf.Max(1, v.Length / 48);
                    for (int i = 0; i < v.Length; i += stride) pts.Add(Put(v[i]));
                }
                if (Points.Count > 256) Points.Clear();
                return Points[id] = pts.ToArray();
            }
        }
    }
}
