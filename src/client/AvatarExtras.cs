/*
 * Drives procedural hand and eyelid animation on a humanoid Unity avatar. FingerPose holds a bend
 * fraction for each finger plus a blend weight, and offers named presets and interpolation between
 * poses. AvatarFingers measures each finger's bend axis from the rig once, in its constructor.
 * After that, each Apply call eases the current left and right poses toward the requested ones and
 * writes the bone rotations, so it must run after the animator has sampled that frame. AvatarFace
 * finds blink blend shapes once, then on each Update it either runs a timed blink envelope or
 * holds the eyes shut when dead.
 */
using UnityEngine;

namespace GaldaLix.Client;

/// <summary>Held-pose vocabulary. Each value is a fraction of the joint's maximum bend.</summary>
public struct FingerPose
{
    public float Index, Middle, Ring, Little, Thumb; // bend fractions
    public float Weight;                              // 0 = animator owns the hand, 1 = forced pose

    public static FingerPose Of(float index, float middle, float ring, float little, float thumb, float weight = 1f)
        => new() { Index = index, Middle = middle, Ring = ring, Little = little, Thumb = thumb, Weight = weight };

    /// <summary>
    /// Interpolates all six fields, Weight included, so Apply's smoothing also fades the override
    /// in and out.
    /// </summary>
    public static FingerPose Lerp(in FingerPose a, in FingerPose b, float t) => new()
    {
        Index = Mathf.Lerp(a.Index, b.Index, t), Middle = Mathf.Lerp(a.Middle, b.Middle, t),
        Ring = Mathf.Lerp(a.Ring, b.Ring, t), Little = Mathf.Lerp(a.Little, b.Little, t),
        Thumb = Mathf.Lerp(a.Thumb, b.Thumb, t), Weight = Mathf.Lerp(a.Weight, b.Weight, t),
    };

    public static readonly FingerPose Power  = Of(0.82f, 0.88f, 0.90f, 0.92f, 0.70f);
    public static readonly FingerPose Trigger = Of(0.32f, 0.90f, 0.92f, 0.94f, 0.65f);
    public static readonly FingerPose Cup    = Of(0.50f, 0.55f, 0.58f, 0.60f, 0.45f);
    public static readonly FingerPose Hook   = Of(0.55f, 0.62f, 0.60f, 0.90f, 0.80f);
    public static readonly FingerPose Fist   = Of(1f, 1f, 1f, 1f, 0.85f);
    /// <summary>
    /// Relaxed is the only preset with Weight below 1, so it pulls only halfway from the animator's
    /// hand pose.
    /// </summary>
    public static readonly FingerPose Relaxed = Of(0.18f, 0.24f, 0.28f, 0.34f, 0.15f, 0.5f);
    public static readonly FingerPose Open   = Of(0.12f, 0.12f, 0.14f, 0.16f, 0.08f);
    public static readonly FingerPose Pinch  = Of(0.55f, 0.60f, 0.70f, 0.75f, 0.60f);
}

/// <summary>
/// Overlays finger curl onto any humanoid avatar after the animator has sampled. Each
/// joint's bend axis is measured once from the rig's bind pose, so no hand side or
/// naming convention has to be hard-coded.
/// </summary>
public sealed class AvatarFingers
{
    /// <summary>
    /// Rig data for one finger, filled in by the constructor. The arrays are indexed by joint, and
    /// slots for a missing joint keep default values that Pose skips.
    /// </summary>
    private sealed class Finger
    {
        public Transform[] Bones;        // [0] proximal … [2] distal
        public Quaternion[] Bind;
        public Vector3[] Axis;           // local-space bend axis per joint
        public float[] Max;
        public bool Thumb;
    }

    /// <summary>
    /// A side stays null when its hand or key proximal bones are missing, and Pose then does
    /// nothing for it.
    /// </summary>
    private readonly Finger[][] _hands = new Finger[2][];   // 0 = left, 1 = right
    private FingerPose _curL, _curR;

    public AvatarFingers(Animator anim)
    {
        for (int side = 0; side < 2; side++)
        {
            bool left = side == 0;
            var hand = anim.GetBoneTransform(left ? HumanBodyBones.LeftHand : HumanBodyBones.RightHand);
            if (hand == null) continue;
            var index  = anim.GetBoneTransform(Bn("IndexProximal",  left));
            // Falls back to the ring proximal so the knuckle line can still be measured on rigs
            // without a little finger.
            var little = anim.GetBoneTransform(Bn("LittleProximal", left)) ?? anim.GetBoneTransform(Bn("RingProximal", left));
            var middle = anim.GetBoneTransform(Bn("MiddleProximal", left));
            if (index == null || little == null || middle == null) continue;

            // Palm axis: finger rows aim at the middle proximal; across is taken along the
            // knuckle line.
            var rows = ((middle.position - hand.position).normalized);
            var across = ((index.position - little.position).normalized);
            // palar is the palm normal. It is flipped so the thumb root lies on its positive side,
            // which orients both hands alike without knowing which side is which.
            var palar = Vector3.Cross(rows, across).normalized;
            var thumb = anim.GetBoneTransform(Bn("ThumbProximal", left));
            if (thumb != null && Vector3.Dot(palar, thumb.position - hand.position) < 0f) palar = -palar;
            var twist = Vector3.Cross(rows, palar).normalized;          // across finger rows

            var fingersL = new System.Collections.Generic.List<Finger>();
            var names = new[] { "Index", "Middle", "Ring", "Little", "Thumb" };
            foreach (var nm in names)
            {
                var bones = new[]
                {
                    anim.GetBoneTransform(Bn(nm + "Proximal",     left)),
                    anim.GetBoneTransform(Bn(nm + "Intermediate", left)),
                    anim.GetBoneTransform(Bn(nm + "Distal",       left)),
                };
                // A null entry keeps list positions aligned with the names order, which Pose
                // relies on to map slots 0 to 4 onto Index through Thumb.
                if (bones[0] == null) { fingersL.Add(null); continue; }
                bool isThumb = nm == "Thumb";
                var f = new Finger
                {
                    Bones = bones, Bind = new Quaternion[3], Axis = new Vector3[3], Thumb = isThumb,
                    Max = isThumb ? new[] { 25f, 40f, 45f } : new[] { 80f, 95f, 65f },
                };
                var thumbAxis = twist;
                // The thumb's hinge is taken perpendicular to its own proximal-to-intermediate
                // direction and to the palm normal, and its sign is set against the knuckle line.
                if (isThumb && bones[1] != null)
                {
                    var tipDir = (bones[1].position - bones[0].position).normalized;
                    thumbAxis = Vector3.Cross(tipDir, palar).normalized;
                    if (Vector3.Dot(Vector3.Cross(thumbAxis, tipDir), across) < 0f) thumbAxis = -thumbAxis;
                }
                for (int j = 0; j < 3; j++)
                {
                    if (bones[j] == null) continue;
                    f.Bind[j] = bones[j].localRotation;
                    // Stored in each bone's own frame because Pose applies the bend by
                    // right-multiplying the local bind rotation.
                    f.Axis[j] = Quaternion.Inverse(bones[j].rotation) * thumbAxis;      // world → local
                }
                // If the axis guess was wrong the bend drives the fingertip toward the
                // back of the hand; measure the sign once and keep it.
                var tip = bones[2] ?? bones[1] ?? bones[0];
                var tipChild = tip.childCount > 0 ? tip.GetChild(0) : null;
                // The probe point is the tip's first child or, without one, a point 30% of the
                // proximal-to-tip span beyond the tip.
                Vector3 probeRef = tipChild != null ? tipChild.position : tip.position + (tip.position - bones[0].position) * 0.3f;
                var save = bones[0].localRotation;
                // A trial 10 degree bend of the proximal joint, undone right after the
                // measurement.
                bones[0].localRotation = save * Quaternion.AngleAxis(10f, f.Axis[0]);
                var probeNow = tipChild != null ? tipChild.position : tip.position + (tip.position - bones[0].position) * 0.3f;
                bones[0].localRotation = save;
                // Bending must move the probe toward the palm side; if it moved against palar, all
                // three axes are negated together.
                if (Vector3.Dot(probeNow - probeRef, palar) < 0f)
                    for (int j = 0; j < 3; j++) f.Axis[j] = -f.Axis[j];
                fingersL.Add(f);
            }
            _hands[side] = fingersL.ToArray();
        }
        // A starting Weight of 0 makes the first Apply calls fade the override in rather than snap
        // to it.
        _curL = _curR = FingerPose.Relaxed;   // start relaxed
        _curL.Weight = _curR.Weight = 0f;
    }

    public void Apply(in FingerPose left, in FingerPose right, float dt)
    {
        // Frame-rate independent smoothing: at dt = 1/60, k = 1 - e^-0.233 ≈ 0.21, so about a
        // fifth of the gap closes per frame. A dt of zero or less snaps straight to the target.
        float k = dt <= 0f ? 1f : 1f - Mathf.Exp(-dt * 14f);
        _curL = FingerPose.Lerp(_curL, left, k);
        _curR = FingerPose.Lerp(_curR, right, k);
        Pose(_hands[0], _curL);
        Pose(_hands[1], _curR);
    }

    private static void Pose(Finger[] fingers, in FingerPose p)
    {
        // Near-zero weight leaves the animator's pose untouched.
        if (fingers == null || p.Weight <= 0.001f) return;
        for (int f = 0; f < fingers.Length; f++)
        {
            var fg = fingers[f];
            if (fg == null) continue;
            float v = f switch { 0 => p.Index, 1 => p.Middle, 2 => p.Ring, 3 => p.Little, _ => p.Thumb };
            for (int j = 0; j < 3; j++)
            {
                var b = fg.Bones[j];
                if (b == null) continue;
                // The angle is measured from the bind rotation, not the animated one. For example,
                // Power's index proximal gets 0.82 × 80 = 65.6 degrees.
                var bend = fg.Bind[j] * Quaternion.AngleAxis(v * fg.Max[j], fg.Axis[j]);
                // Below full weight the slerp starts from the rotation the animator wrote this
                // frame, so partial weights blend with the animation.
                b.localRotation = p.Weight >= 0.999f ? bend : Quaternion.Slerp(b.localRotation, bend, p.Weight);
            }
        }
    }

    /// <summary>
    /// Builds the enum member name from a side prefix and a suffix, e.g. Left + IndexProximal.
    /// Enum.Parse throws for a name not in HumanBodyBones.
    /// </summary>
    private static HumanBodyBones Bn(string n, bool left) => (HumanBodyBones)
        System.Enum.Parse(typeof(HumanBodyBones), (left ? "Left" : "Right") + n);
}

/// <summary>
/// Periodic eyelid blinks through any SkinnedMeshRenderer blend shape whose name carries a
/// blink/closed token. Sometimes blinks twice.
/// </summary>
public sealed class AvatarFace
{
    private readonly SkinnedMeshRenderer[] _r;
    /// <summary>
    /// Parallel to _r: a renderer appears once per matching shape, paired with that shape's index.
    /// </summary>
    private readonly int[] _shape;
    /// <summary>
    /// _next counts down to the next blink start. _t is the time into the current blink and is
    /// negative while idle.
    /// </summary>
    private float _next, _t = -1f;
    private bool _double;

    public bool HasBlink => _r.Length > 0;

    public AvatarFace(SkinnedMeshRenderer[] renderers, int seed)
    {
        var rs = new System.Collections.Generic.List<SkinnedMeshRenderer>();
        var ss = new System.Collections.Generic.List<int>();
        foreach (var r in renderers)
        {
            var m = r != null ? r.sharedMesh : null;
            if (m == null) continue;
            for (int i = 0; i < m.blendShapeCount; i++)
            {
                var n = m.GetBlendShapeName(i).ToLowerInvariant();
                if (n.Contains("blink") || n.Contains("eyesclosed") || n.Contains("eye_close") || n.Contains("eyeclose") || n.Contains("eyes_closed"))
                { rs.Add(r); ss.Add(i); }
            }
        }
        _r = rs.ToArray(); _shape = ss.ToArray();
        // The first blink is staggered by seed: seed 40 gives 40 % 37 = 3, so 1 + 3 × 0.08 = 1.24
        // seconds.
        _next = 1f + (seed % 37) * 0.08f;
    }

    public void Update(float dt, bool dead)
    {
        if (_r.Length == 0) return;
        float w;
        // The blink timer does not advance while dead.
        if (dead) { w = 100f; }   // eyes shut in death
        else
        {
            _next -= dt;
            // A blink starts only when idle. The next 2.2 to 6 second interval counts from the
            // blink's start, and 18% of blinks repeat.
            if (_t < 0f && _next <= 0f) { _t = 0f; _double = Random.value < 0.18f; _next = Random.Range(2.2f, 6f); }
            w = 0f;
            if (_t >= 0f)
            {
                _t += dt;
                const float close = 0.06f, open = 0.04f;
                float u = _t;
                // The envelope lasts 0.2 s: close over 0.06 s, hold for 0.04 s, open over 0.1 s.
                // At _t = 0.03, w = 0.5; at _t = 0.15, w = 1 - 0.05/0.1 = 0.5.
                w = u < close ? u / close : u < close + open ? 1f : u < close + open + 0.1f ? 1f - (u - close - open) / 0.1f : 0f;
                w *= 100f;
                if (_t > close + open + 0.1f)
                {
                    // The second blink restarts at once, with no open gap between.
                    if (_double) { _double = false; _t = 0f; }
                    else _t = -1f;
                }
            }
        }
        // Written on every call, including 0 while idle, so these shapes follow only this class.
        for (int i = 0; i < _r.Length; i++) _r[i].SetBlendShapeWeight(_shape[i], w);
    }
}
