using UnityEngine;

namespace GaldaLix.Client {

/// Per-hand IK description: a grip frame parented to the hand, the arm's rest
/// lengths and hinge plane, and the solvers that place the arm and the wrist.
public sealed class HandFrame {
    public Transform Upper, Lower, Hand, Frame;
    public float L1, L2, Palm;   // rest segment and palm-depth lengths
    public Vector3 Offset;       // grip point offset from the hand
    public Quaternion Rot;       // grip basis vs hand
    public bool Left;              // left hand
    public Vector3 HingeUpper, HingeLower;  // limb plane in bone-local, rest pose
    public AvatarBody Body;     // torso model
    public float InTrunk;       // measured depth of this arm into the torso
    public Quaternion BindRel = Quaternion.identity; // hand rotation in lower-arm local space
    public float BodyScale = 1f;

    public float TrunkDepth(Vector3 fist) {
        return Body != null ? Body.ArmInTrunk(Upper.position, Lower.position,
            Hand.position, fist, BodyScale, out _, out _) : 0f;
    }

    public float Span => L1 + L2 + Palm*0.8f;

    public const float MaxRoll = 80f;
    public const float MaxBend = 70f;
    public const float JointLimit = 25f;
    public float RollBefore, RollAfter, BendAfter;
    public bool Twisted;          // roll was spread down the arm
    public const float SwivelMax = 60f;
    public static bool ArmsClear = true;
    public static bool MinRoll = true;
    public static float Dt = 1f/60;
    public static bool ShrugOn = true;
    public float Swivel;   // pole turn about the arm line
    public float GripTurn;  // rotation of the held object about its own axis
    public const float MaxShrug = 22f;   // clavicle swing cap, each side (deg)
    public Transform Clav;
    Quaternion _clavLocal = Quaternion.identity;

    /// Lift the shoulder toward a target held far out. Pivots the clavicle
    /// bone at its own position. Eased both ways.
    public void Shrug(Vector3? target) {
        if (Clav == null || Clav.parent == null) return;
        Quaternion want = Quaternion.identity;
        if (target != null && PlayerAvatar.Flex && ShrugOn) {
            Vector3 socket = Upper.position;
            float f = Mathf.Clamp01((Vector3.Distance(socket, target.Value) / Mathf.Max(0.05f, L1 + L2) - 0.6f) / 0.35f) * 0.4f;
            Vector3 d0 = socket - Clav.position, dt = target.Value - Clav.position;
            if (f > 0f && d0.sqrMagnitude > 1e-8f && dt.sqrMagnitude > 1e-8f) {
                Quaternion q = Quaternion.FromToRotation(d0, dt);
                q.ToAngleAxis(out float a, out Vector3 ax);
                if (a > 180f) a -= 360f;
                Quaternion half = Quaternion.AngleAxis(Mathf.Clamp(a*f, -MaxShrug, MaxShrug), ax);
                Quaternion pr = Clav.parent.rotation;
                want = Quaternion.Inverse(pr)*half*pr;
            }
        }
        // ease in the parent's space, then apply on top of the current pose
        _clavLocal = Quaternion.Slerp(_clavLocal, want, 1f - Mathf.Exp(-(Dt)*12f));
        if (Quaternion.Angle(_clavLocal, Quaternion.identity) < 0.01f) return;
        Quaternion pr2 = Clav.parent.rotation;
        Clav.rotation = pr2*_clavLocal*Quaternion.Inverse(pr2)*Clav.rotation;
    }

    public static Quaternion Basis(Vector3 axis, Vector3 knuckle) {
        axis = axis.sqrMagnitude > 1e-8f ? axis.normalized : Vector3.up;
        Vector3 kn = knuckle - axis*Vector3.Dot(knuckle, axis);
        if (kn.sqrMagnitude < 1e-6f)
            kn = Vector3.Cross(axis, Mathf.Abs(axis.x) < 0.9f ? Vector3.right : Vector3.forward);
        return Quaternion.LookRotation(kn.normalized, axis);
    }

    public static HandFrame Make(Animator anim, bool left) {
        var hand = anim.GetBoneTransform(left ? HumanBodyBones.LeftHand : HumanBodyBones.RightHand);
        var lower = anim.GetBoneTransform(left ? HumanBodyBones.LeftLowerArm : HumanBodyBones.RightLowerArm);
        var upper = anim.GetBoneTransform(left ? HumanBodyBones.LeftUpperArm : HumanBodyBones.RightUpperArm);
        if (hand == null || lower == null || upper == null) return null;

        var index = anim.GetBoneTransform(left ? HumanBodyBones.LeftIndexProximal : HumanBodyBones.RightIndexProximal);
        var mid = anim.GetBoneTransform(left ? HumanBodyBones.LeftMiddleProximal : HumanBodyBones.RightMiddleProximal);
        var outer = anim.GetBoneTransform(left ? HumanBodyBones.LeftLittleProximal : HumanBodyBones.RightLittleProximal)
                  ?? anim.GetBoneTransform(left ? HumanBodyBones.LeftRingProximal : HumanBodyBones.RightRingProximal);
        var thumb = anim.GetBoneTransform(left ? HumanBodyBones.LeftThumbProximal : HumanBodyBones.RightThumbProximal);
        var body = anim.transform;
        Vector3 axis, across, knuckle;
        float depth;
        if (index != null && mid != null && outer != null) {
            axis = mid.position - hand.position; depth = axis.magnitude; axis /= Mathf.Max(1e-5f, depth);
            across = (index.position - outer.position).normalized;
            knuckle = Vector3.Cross(axis, across).normalized;
            if (thumb != null && Vector3.Dot(knuckle, thumb.position - hand.position) < 0f) knuckle = -knuckle;
        } else {
            axis = (hand.position - lower.position).normalized; depth = 0.09f*body.lossyScale.y;
            across = body.forward; knuckle = -body.up;
        }

        var f = new HandFrame { Upper = upper, Lower = lower, Hand = hand, Left = left };
        f.Clav = anim.GetBoneTransform(left ? HumanBodyBones.LeftShoulder : HumanBodyBones.RightShoulder);
        f.L1 = Vector3.Distance(upper.position, lower.position);
        f.L2 = Vector3.Distance(lower.position, hand.position);
        // limb plane normal
        Vector3 side = Vector3.Cross((lower.position - upper.position).normalized, body.forward).normalized;
        f.HingeUpper = Quaternion.Inverse(upper.rotation) * side;
        f.HingeLower = Quaternion.Inverse(lower.rotation) * side;
        f.BindRel = Quaternion.Inverse(lower.rotation) * hand.rotation;
        Vector3 wrist = hand.position + axis*(depth*1.0f) + knuckle*(depth*0.42f);
        f.Palm = Vector3.Distance(wrist, hand.position);
        Quaternion basis = Basis(across, axis);
        f.Offset = Quaternion.Inverse(hand.rotation)*(wrist - hand.position);
        f.Rot = Quaternion.Inverse(hand.rotation)*basis;
        var frame = new GameObject(left ? "GripL" : "Grip").transform; frame.SetParent(hand, false);
        frame.SetPositionAndRotation(wrist, basis);
        frame.localScale = Vector3.one/Mathf.Max(1e-6f, hand.lossyScale.x);
        f.Frame = frame;
        return f;
    }

    /// Point the hand's grip frame at (pos, rot). Below full `weight` the
    /// pose is blended with the current hand and swivel and grip turn ease
    /// back to zero. At full weight returns how far the grip frame still is
    /// from `pos`, otherwise 0.
    public float Reach(Vector3 pos, Quaternion rot, Vector3 pole, float weight, float gripFree = 0f) {
        if (weight <= 0.001f) return 0f;
        Quaternion hq = rot*Quaternion.Inverse(Rot);
        Vector3 wrist = pos - hq*Offset;
        if (weight < 0.999f) {
            wrist = Vector3.Lerp(Hand.position, wrist, weight);
            hq = Quaternion.Slerp(Hand.rotation, hq, weight);
            Swivel = Mathf.Lerp(Swivel, 0, 1f-weight);
            GripTurn = Mathf.Lerp(GripTurn, 0, 1f-weight);
        }
        if (gripFree >= 0f && MinRoll && weight >= 0.999f)
            LeastRoll(pos, rot, ref wrist, ref hq, pole, gripFree);
        else
            Arm(wrist, pole);
        Hand.rotation = hq;
        return weight >= 0.999f ? Vector3.Distance(Frame.position, pos) : 0f;
    }

    /// Of the grip turns up to `gripFree` deg either way and the pole swivels
    /// about the arm line, take the one with the least cost: wrist roll,
    /// torso penetration, swivel, grip turn and the change from last frame.
    void LeastRoll(Vector3 pos, Quaternion rot, ref Vector3 wrist, ref Quaternion handRot,
                   Vector3 pole, float gripFree) {
        Vector3 sh = Upper.position;
        int steps = gripFree > 0.5f ? Mathf.Clamp(Mathf.CeilToInt(gripFree/15f), 1, 6) : 0;
        float span = (L1 + L2)*0.995f;
        float best = float.MaxValue, bestT = 0, bestSh = 0;
        for (int i = 0; i <= 2*steps; i++) {
            float dg = i == 0 ? 0 : (((i + 1)/2)*(gripFree/steps))*(i % 2 == 1 ? 1 : -1);
            Quaternion hq = rot*Quaternion.AngleAxis(dg, Vector3.up)*Quaternion.Inverse(Rot);
            Vector3 w = pos - hq*Offset;
            if (i > 0 && Vector3.Distance(w, sh) > span) continue; // never fully straight
            if (i > 0 && Dt < 0.5f && Mathf.Abs(dg - GripTurn) > SwivelMax) continue;
            Vector3 fwd = (w - sh).normalized;
            bool clear = ArmsClear && Body != null;
            float Pen() => clear ? 3000f*TrunkDepth(pos) : 0f;
            float maxYaw = clear ? 90f : SwivelMax;
            float yaw = 0, roll = RollWith(w, Turn(pole, fwd, 0), hq), pen = Pen();
            float score = Mathf.Abs(roll) + pen;
            for (float s = -maxYaw; s <= maxYaw + 0.1f; s += maxYaw/(clear ? 4f : 2f)) {
                if (Mathf.Abs(s) < 0.1f) continue;
                float r = RollWith(w, Turn(pole, fwd, s), hq), p = Pen();
                if (Mathf.Abs(r) + p + 0.12f*Mathf.Abs(s) < score + 0.12f*Mathf.Abs(yaw)) { score = Mathf.Abs(r) + p; yaw = s; roll = r; pen = p; }
            }
            for (float step = maxYaw/(clear ? 8f : 4f); step > 3; step *= 0.5f)
                for (int d = -1; d <= 1; d += 2) {
                    float s = yaw + d*step;
                    if (Mathf.Abs(s) > maxYaw) continue;
                    float r = RollWith(w, Turn(pole, fwd, s), hq), p = Pen();
                    if (Mathf.Abs(r) + p + 0.12f*Mathf.Abs(s) < Mathf.Abs(roll) + pen + 0.12f*Mathf.Abs(yaw))
                        { yaw = s; roll = r; pen = p; }
                }
            float score2 = Mathf.Abs(roll) + pen + 0.12f*Mathf.Abs(yaw) + 0.15f*Mathf.Abs(dg)
                           + 0.25f*Mathf.Abs(dg - GripTurn) + 0.06f*Mathf.Abs(yaw - Swivel);
            if (score2 < best) { best = score2; bestSh = yaw; bestT = dg; }
        }
        float k = 1f - Mathf.Exp(-(Dt)*10);
        Swivel = Mathf.Lerp(Swivel, bestSh, k);
        GripTurn = gripFree > 0.5f ? Mathf.Lerp(GripTurn, bestT, k) : 0;
        handRot = rot*Quaternion.AngleAxis(GripTurn, Vector3.up)*Quaternion.Inverse(Rot);
        wrist = pos - handRot*Offset;
        Arm(wrist, Turn(pole, (wrist - sh).normalized, Swivel));
        InTrunk = Body != null ? TrunkDepth(pos) : 0f;
    }

    static Vector3 Turn(Vector3 pole, Vector3 axis, float deg) => Quaternion.AngleAxis(deg, axis)*pole;

    /// Signed roll a hand would show for goal rot, with the arm placed for wrist and pole.
    float RollWith(Vector3 wrist, Vector3 pole, Quaternion handRot) {
        Arm(wrist, pole);
        Quaternion rel = Quaternion.Inverse(Lower.rotation)*handRot*Quaternion.Inverse(BindRel);
        Vector3 along = (Quaternion.Inverse(Lower.rotation)*(Hand.position - Lower.position)).normalized;
        SwingTwist(rel, along, out _, out Quaternion twist);
        return SignedAngle(twist, along);
    }

    /// Two-bone solve: the wrist ends at `wrist`, the elbow bends toward
    /// `pole`, and each bone is rolled so its hinge lies in the limb plane.
    void Arm(Vector3 wrist, Vector3 pole) {
        Vector3 sh = Upper.position;
        float a = (Lower.position - sh).magnitude;
        float b = (Hand.position - Lower.position).magnitude;
        Vector3 d = wrist - sh;
        float dist = d.magnitude;
        if (dist < 0.0001f || a < 0.0001f || b < 0.0001f) return;
        Vector3 dir = d/dist;
        dist = Mathf.Clamp(dist, Mathf.Abs(a - b) + 0.001f, (a + b)*0.999f);
        Vector3 bendDir = pole - dir*Vector3.Dot(pole, dir);
        if (bendDir.sqrMagnitude < 1e-6f) bendDir = Vector3.Cross(dir, Vector3.up);
        bendDir.Normalize();
        float cos = Mathf.Clamp((a*a + dist*dist - b*b)/(2f*a*dist), -1f, 1f);
        Vector3 elbow = sh + dir*(a*cos) + bendDir*(a*Mathf.Sqrt(1f - cos*cos));
        Vector3 end = sh + dir*dist;
        Vector3 upperDir = (elbow - sh).normalized;
        Vector3 fore = end - elbow;
        Vector3 perp = fore - upperDir*Vector3.Dot(fore, upperDir);
        if (perp.sqrMagnitude < 1e-6f) perp = -bendDir;
        Vector3 hinge = Vector3.Cross(upperDir, perp.normalized).normalized;
        Aim(Upper, Lower.position, elbow);
        Roll(Upper, upperDir, HingeUpper, hinge);
        Aim(Lower, Hand.position, end);
        Roll(Lower, (end - elbow).normalized, HingeLower, hinge);
    }

    static void Aim(Transform bone, Vector3 child, Vector3 towards) {
        Vector3 from = child - bone.position;
        Vector3 to = towards - bone.position;
        if (from.sqrMagnitude < 1e-8f || to.sqrMagnitude < 1e-8f) return;
        bone.rotation = Quaternion.FromToRotation(from, to)*bone.rotation;
    }

    static void Roll(Transform bone, Vector3 axis, Vector3 hingeLocal, Vector3 hinge) {
        Vector3 have = Vector3.ProjectOnPlane(bone.rotation*hingeLocal, axis);
        Vector3 want = Vector3.ProjectOnPlane(hinge, axis);
        if (have.sqrMagnitude < 1e-6f || want.sqrMagnitude < 1e-6f) return;
        bone.rotation = Quaternion.AngleAxis(Vector3.SignedAngle(have, want, axis), axis)*bone.rotation;
    }

    /// Signed roll (forearm vs hand) and flex (bend between them), reading the
    /// hand's current pose against the last arm placement.
    public void WristAngles(out float roll, out float bend) {
        Quaternion bonePose = Quaternion.Inverse(Lower.rotation)*Hand.rotation*Quaternion.Inverse(BindRel);
        Vector3 along = (Quaternion.Inverse(Lower.rotation)*(Hand.position - Lower.position)).normalized;
        SwingTwist(bonePose, along, out Quaternion swing, out Quaternion twist);
        roll = SignedAngle(twist, along);
        swing.ToAngleAxis(out bend, out _);
        if (bend > 180f) bend = 360f - bend;
    }

    static void SwingTwist(Quaternion q, Vector3 axis, out Quaternion swing, out Quaternion twist) {
        Vector3 p = Vector3.Dot(new Vector3(q.x, q.y, q.z), axis)*axis;
        twist = new Quaternion(p.x, p.y, p.z, q.w);
        float len = Mathf.Sqrt(twist.x*twist.x + twist.y*twist.y + twist.z*twist.z + twist.w*twist.w);
        twist = len < 1e-6f ? Quaternion.identity : new Quaternion(twist.x/len, twist.y/len, twist.z/len, twist.w/len);
        swing = q*Quaternion.Inverse(twist);
    }

    static float SignedAngle(Quaternion twist, Vector3 axis) {
        twist.ToAngleAxis(out float angle, out Vector3 ax);
        if (angle > 180f) angle -= 360f;
        return Vector3.Dot(ax, axis) < 0f ? -angle : angle;
    }

    /// Achieved roll after Wrist(), measured the same way WristAngles reads it.
    public float JointRoll => Twisted ? RollAfter/6f : RollAfter;

    /// Half of the wrist roll goes to the forearm (more if the rest would pass
    /// MaxRoll); with `clamp` the remaining roll and bend are limited.
    public void Wrist(bool clamp, bool bend = true) {
        if (Lower == null || Hand == null) return;
        Quaternion want = Hand.rotation;
        Quaternion rel = Quaternion.Inverse(Lower.rotation)*want*Quaternion.Inverse(BindRel);
        Vector3 along = (Quaternion.Inverse(Lower.rotation)*(Hand.position - Lower.position)).normalized;
        SwingTwist(rel, along, out Quaternion swing, out Quaternion twist);
        float roll = SignedAngle(twist, along);
        RollBefore = roll;
        float give = Twisted ? 0 : roll*0.5f;
        if (!Twisted && Mathf.Abs(roll - give) > MaxRoll) give = roll - Mathf.Sign(roll)*MaxRoll;
        give = Mathf.Clamp(give, -90f, 90f);
        Vector3 to = Hand.position - Lower.position;
        Vector3 axis = to.normalized;
        if (Mathf.Abs(give) > 0.01f) Lower.rotation = Quaternion.AngleAxis(give, axis)*Lower.rotation;
        Hand.rotation = want;

        if (clamp) {
            rel = Quaternion.Inverse(Lower.rotation)*Hand.rotation*Quaternion.Inverse(BindRel);
            SwingTwist(rel, along, out swing, out twist);
            float r2 = SignedAngle(twist, along);
            swing.ToAngleAxis(out float b2, out _);
            if (b2 > 180f) b2 = 360f - b2;
            if (Mathf.Abs(r2) > MaxRoll) twist = Quaternion.AngleAxis(Mathf.Sign(r2)*MaxRoll, along);
            if (!bend) b2 = 0;
            if (b2 > MaxBend) swing = Quaternion.Slerp(Quaternion.identity, swing, MaxBend/b2);
            if (Mathf.Abs(r2) > MaxRoll || b2 > MaxBend)
                Hand.rotation = Lower.rotation*swing*twist*BindRel;
        }
        WristAngles(out float r, out float b);
        RollAfter = r; BendAfter = b;
    }
}
}
