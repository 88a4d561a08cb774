using System;
using GaldaLix.Shared;
using UnityEngine;
using UnityEngine.Rendering;

namespace GaldaLix.Client
{
    /// <summary>
    /// One player's body: the character prefab under its animator, with the worn gear and the held item.
    /// Drive feeds it a snapshot each frame; after the animator has posed the skeleton, LateUpdate lays
    /// the held item into the hands (AvatarHold), seats the fingers on it (AvatarGrip), and turns the
    /// head, hips, fingers, face and forearms from what the player is doing.
    /// </summary>
    public sealed class PlayerAvatar : MonoBehaviour
    {
        // Each fix a scripted run can switch off to see what it is worth.
        public static bool AimHead = true, Stance = true, Flex = true, FootPitchFix = true, HipsToMove = true,
            SwimAtLine = true, LegAlign = true, WristFix = true, SwimSurface = true, ExactEvalCheck;
        // The world the holds test for walls; the view sets it every frame.
        public static CollisionWorld World;
        // A third-person grab landing: the hands' distances (m) off their grab points, -1 for a hand not used.
        public static event Action<PlayerAvatar, InteractPlan, float, float> GrabMeasured;
        // The nearest the head and the chest came (m) to the door and walls during a surface grab.
        public static event Action<PlayerAvatar, InteractPlan, float, float> ClearanceMeasured;

        const float HipsLagMax = 35f, TurnRate = 240f, StrideLength = 1.35f;
        const float ActionSeconds = 0.55f, ShotSeconds = 0.18f, ReloadSeconds = 2.2f, UseSeconds = 1.4f, HitSeconds = 0.45f;

        public CharacterEntry Entry { get; private set; }
        public Animator Animator { get; private set; }
        public AvatarEquipment Gear { get; private set; }
        public AvatarHold HoldPose { get; private set; }
        public AvatarGrip Grip { get; private set; }
        public Transform Head { get; private set; }
        public ItemId HeldItem => Gear.HeldItem;
        public HoldClass HoldClass => Gear.HeldSpec.Class;

        /// <summary>The hips' turn off the aim, degrees: they follow the walk, not the look.</summary>
        public float BodyYaw { get; private set; }
        public Vector3 Velocity { get; private set; }
        public float AimAmount { get; private set; }
        /// <summary>The step clock in cycles: two steps per unit, for the footstep sounds.</summary>
        public float GaitPhase { get; private set; }
        public bool IsSwimming { get; private set; }
        /// <summary>Counts the frames whose hold was applied, so a checker judges only posed frames.</summary>
        public int PostPoses { get; private set; }
        public bool SupportExpected => !_dead && Gear.HeldSpec.Support && Gear.HeldObject != null && _stow < 0.5f
            && _action <= 0f && _reload <= 0f && _plan == null;
        public string DebugState =>
            $"{(IsSwimming ? "swim" : _crouch > 0.5f ? "crouch" : "stand")} speed {Velocity.magnitude:0.0} aim {AimAmount:0.00} action {_action:0.00} reload {_reload:0.00} hips {BodyYaw:0}";

        /// <summary>Where the name tag floats: over the head as it is drawn.</summary>
        public Vector3 LabelPoint => Head != null
            ? Head.position + Vector3.up * (Entry.HeadRadius * 2f + 0.28f)
            : transform.position + Vector3.up * (Entry.Height * (1f - 0.25f * _crouch) + 0.25f);

        int _id;
        AvatarFingers _fingers;
        AvatarFace _face;
        ArmTwist _twist;
        Transform _hips, _chest, _footL, _footR;
        Quaternion _footBindL, _footBindR;
        bool _visible = true, _dead, _hasPos, _seated;
        Vector3 _lastPos;
        float _aimYaw, _pitch, _crouch, _stow, _action, _shot, _reload, _launch, _use, _hit, _hitHeavy, _bowSeq, _bowLoose;
        bool _hitHead;
        Vector3 _hitFrom;
        InteractPlan _plan;
        float _planWas;
        float _clearHead = float.MaxValue, _clearChest = float.MaxValue;
        RemotePlayer _last;
        ItemId _heldWant = ItemId.None;
        Vector3 _eye;

        public static PlayerAvatar Create(CharacterEntry entry, RuntimeAnimatorController controller, Transform parent, int playerId)
        {
            var go = Instantiate(entry.Prefab, parent, false);
            go.name = "Avatar " + entry.Name;
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            var av = go.AddComponent<PlayerAvatar>();
            av.Setup(entry, controller, playerId);
            return av;
        }

        void Setup(CharacterEntry entry, RuntimeAnimatorController controller, int playerId)
        {
            Entry = entry;
            _id = playerId;
            var animator = GetComponent<Animator>();
            Animator = animator != null ? animator : gameObject.AddComponent<Animator>();
            Animator.runtimeAnimatorController = controller;
            Animator.applyRootMotion = false;
            Head = Animator.GetBoneTransform(HumanBodyBones.Head);
            _hips = Animator.GetBoneTransform(HumanBodyBones.Hips);
            _chest = Animator.GetBoneTransform(HumanBodyBones.UpperChest) ?? Animator.GetBoneTransform(HumanBodyBones.Chest);
            _footL = Animator.GetBoneTransform(HumanBodyBones.LeftFoot);
            _footR = Animator.GetBoneTransform(HumanBodyBones.RightFoot);
            // The feet's rest against the root: a foot's pitch is measured from there.
            if (_footL != null) _footBindL = Quaternion.Inverse(transform.rotation) * _footL.rotation;
            if (_footR != null) _footBindR = Quaternion.Inverse(transform.rotation) * _footR.rotation;
            var skins = GetComponentsInChildren<SkinnedMeshRenderer>(true);
            Gear = new AvatarEquipment(this);
            HoldPose = new AvatarHold(this, Gear);
            if (AvatarGrip.Enabled) Grip = new AvatarGrip(Animator, Gear) { Body = HoldPose.Body };
            _fingers = new AvatarFingers(Animator);
            _face = new AvatarFace(skins, playerId);
            // Rigs that carry their own forearm twist bones turn those; the others get twist segments.
            if (ForearmTwist.HasTwistBones(transform)) gameObject.AddComponent<ForearmTwist>();
            else _twist = new ArmTwist(Animator, skins);
        }

        public void SetVisible(bool on)
        {
            if (on == _visible) return;
            _visible = on;
            if (Animator != null) Animator.enabled = on;
            // A hidden body moves nowhere while hidden: its pace starts again when it shows.
            if (!on) _hasPos = false;
        }

        /// <summary>One frame of a standing (walking, swimming, dead) body from its snapshot. The caller has
        /// already placed the parent at <paramref name="pos"/> facing the player's yaw.</summary>
        public void Drive(RemotePlayer p, Vector3 pos, float dt, Vector3 eye, bool mobile)
        {
            _seated = false;
            Common(p, dt, eye, mobile, false);
            dt = Mathf.Max(dt, 1e-4f);
            var v = _hasPos ? (pos - _lastPos) / dt : Vector3.zero;
            // A teleport or a respawn is no velocity.
            if (v.sqrMagnitude > 30f * 30f) v = Vector3.zero;
            Velocity = Vector3.Lerp(Velocity, v, 1f - Mathf.Exp(-dt * 10f));
            _lastPos = pos; _hasPos = true;
            var flat = new Vector3(Velocity.x, 0f, Velocity.z);
            float speed = flat.magnitude;

            // The hips turn toward the way the body moves (a strafe runs sideways from the hips, the aim
            // stays on the chest), within a lag the upper body can twist back.
            float want = 0f;
            if (HipsToMove && speed > 0.6f && !IsSwimming && !_dead && AimAmount < 0.5f)
            {
                float rel = Mathf.DeltaAngle(_aimYaw, Mathf.Atan2(flat.x, flat.z) * Mathf.Rad2Deg);
                // Walking backwards keeps the hips square: the legs step back instead.
                if (Mathf.Abs(rel) > 100f) rel = Mathf.DeltaAngle(0f, rel + 180f);
                want = Mathf.Clamp(rel, -HipsLagMax, HipsLagMax);
            }
            BodyYaw = Mathf.MoveTowardsAngle(BodyYaw, want, TurnRate * dt);
            transform.localRotation = Quaternion.Euler(0f, BodyYaw, 0f);

            // A swimmer at the surface floats with the chest at the waterline, bobbing, whatever depth the
            // motor keeps the feet at; a diver goes where the motor puts it.
            Vector3 local = Vector3.zero;
            if (IsSwimming && SwimAtLine && !p.Underwater)
                local.y = (SwimSurface ? Swim.Surface - pos.y - Entry.Height * 0.72f : 0f) + SwimBob(Time.time, _id, Mathf.Clamp01(speed / 2.5f));
            transform.localPosition = local;

            // The stride's clock: a cycle is two steps, one stride long each.
            float scale = Entry.Height / 1.8f;
            if (speed > 0.15f && !IsSwimming && !_dead) GaitPhase += dt * speed / (StrideLength * scale) * 0.5f;
            else GaitPhase = Mathf.MoveTowards(GaitPhase, Mathf.Round(GaitPhase * 2f) * 0.5f, dt);
            if (GaitPhase > 1000f) GaitPhase -= 1000f;

            Animate(speed, flat, dt);
        }

        /// <summary>A body on a vehicle seat: it sits on the seat, holds no stride and drives nothing.</summary>
        public void DriveSeated(RemotePlayer p, Transform seat, int seatIndex, float dt, Vector3 eye, bool mobile)
        {
            _seated = true;
            // The driver's hands are on the wheel, not on an item; passengers keep theirs.
            Common(p, dt, eye, mobile, seatIndex == 0);
            var root = transform.parent;
            if (root != null && seat != null) root.SetPositionAndRotation(seat.position, seat.rotation);
            transform.localPosition = Vector3.zero;
            transform.localRotation = Quaternion.identity;
            BodyYaw = 0f;
            Velocity = Vector3.zero;
            _hasPos = false;
            Animate(0f, Vector3.zero, dt);
        }

        void Common(RemotePlayer p, float dt, Vector3 eye, bool mobile, bool handsBusy)
        {
            _last = p;
            _eye = eye;
            _aimYaw = p.Yaw;
            _pitch = p.Pitch;
            _dead = p.Dead;
            IsSwimming = p.Swimming;
            if (p.GearVersion != Gear.Version) Gear.SetWorn(p.Wear, p.GearVersion);
            // Swimmers and the dead carry nothing in hand. Asked once per change: an item without a model
            // leaves the hand empty, and is not rebuilt every frame.
            var held = handsBusy || p.Dead || p.Knocked || (p.Swimming && !Swim.CanUse(p.Held)) ? ItemId.None : p.Held;
            if (held != _heldWant) { _heldWant = held; Gear.SetHeld(held); }
            // Phones draw far bodies without shadows: the gear keeps in step.
            Gear.SetShadows(mobile && (transform.position - eye).sqrMagnitude > 25f * 25f ? ShadowCastingMode.Off : ShadowCastingMode.On);

            AimAmount = Mathf.MoveTowards(AimAmount, p.Aiming && !p.Dead ? 1f : 0f, dt * 5f);
            _crouch = Mathf.MoveTowards(_crouch, p.Crouched && !IsSwimming ? 1f : 0f, dt * 6f);
            _stow = Mathf.MoveTowards(_stow, IsSwimming || p.Knocked ? 1f : 0f, dt * 3f);
            _action = Mathf.Max(0f, _action - dt / ActionSeconds);
            _shot = Mathf.Max(0f, _shot - dt / ShotSeconds);
            _reload = Mathf.Max(0f, _reload - dt / ReloadSeconds);
            _launch = Mathf.Max(0f, _launch - dt / ActionSeconds);
            _use = Mathf.Max(0f, _use - dt / UseSeconds);
            _hit = Mathf.Max(0f, _hit - dt / HitSeconds);
            // A bow's draw: raised while aimed, loosed by the launch, then drawn again.
            _bowSeq = Gear.HeldSpec.Class == HoldClass.Bow
                ? Mathf.MoveTowards(_bowSeq, _launch > 0f ? 0f : AimAmount, dt * 1.6f) : 0f;
            _bowLoose = _launch;
            if (_plan != null)
            {
                _planWas = _plan.T;
                _plan.Tick(dt);
                if (_plan.Done || _dead) { ReportClearance(); _plan = null; }
            }
        }

        // The animator's inputs, in the body's own frame; the controller's blend trees read them.
        void Animate(float speed, Vector3 flat, float dt)
        {
            if (Animator == null || !_visible) return;
            var local = Quaternion.Inverse(Quaternion.Euler(0f, _aimYaw + BodyYaw, 0f)) * flat;
            Animator.SetFloat("Speed", speed);
            Animator.SetFloat("Forward", local.z);
            Animator.SetFloat("Strafe", local.x);
            Animator.SetFloat("Crouch", Stance ? _crouch : 0f);
            Animator.SetFloat("Aim", AimAmount);
            Animator.SetFloat("Pitch", _pitch);
            Animator.SetFloat("Hold", (float)HoldClass);
            Animator.SetBool("Swim", IsSwimming);
            Animator.SetBool("Dead", _dead);
            Animator.SetBool("Seated", _seated);
            Animator.SetBool("Wounded", _last != null && _last.Wounded);
        }

        void LateUpdate()
        {
            if (Gear == null || _last == null || !_visible) return;
            float dt = Time.deltaTime;
            float scale = Entry.Height / 1.8f;
            var yaw = Quaternion.Euler(0f, _aimYaw, 0f);
            Grip?.BeforeHold(_action);

            var st = new HoldState
            {
                Yaw = yaw, Pitch = _pitch, Aim = AimAmount, Action = Mathf.Max(_action, _use),
                Recoil = _shot, Reload = _reload > 0f ? 1f - _reload : 0f, Speed = Velocity.magnitude,
                Thrust = Gear.HeldSpec.Class == HoldClass.Spear ? _action : 0f, Scale = scale,
                BowSeq = _bowSeq, BowLoose = _bowLoose, Stow = _stow, Dt = dt,
                Stride = Mathf.Sin(GaitPhase * Mathf.PI * 2f) * Mathf.Clamp01(Velocity.magnitude / 4f),
            };
            HoldPose.Solve(in st, _dead);

            if (AimHead && Head != null && !_dead)
            {
                // The head looks where the player looks, within the neck's reach.
                var look = yaw * Quaternion.Euler(_pitch, 0f, 0f) * Vector3.forward;
                if (_plan != null && _plan.LookWeight > 0f)
                    look = Vector3.Slerp(look, (_plan.LookPoint - Head.position).normalized, _plan.LookWeight);
                HoldPose.Look(look, HoldClass == HoldClass.Bow && AimAmount > 0.5f);
            }
            Flinch();
            Interact();

            if (Grip != null)
            {
                var g = new AvatarGrip.State
                {
                    Hold = HoldClass, Aim = AimAmount, Recoil = _shot, Stow = _stow, SupportCurl = HoldPose.SupportCurl,
                    Strike = _action, SupportUsed = HoldPose.SupportUsed, Down = _dead,
                    SupportAt = HoldPose.SupportTarget, Distance = Vector3.Distance(transform.position, _eye),
                };
                Grip.Update(in g, dt);
            }
            // Hands on an item close on it; empty hands hang relaxed; the dead let go.
            var held = Gear.HeldObject != null && !_dead;
            var main = held ? (AvatarGrip.IsTriggerGun(HeldItem) ? FingerPose.Trigger : FingerPose.Power) : FingerPose.Relaxed;
            var support = held && HoldPose.SupportUsed ? FingerPose.Power : FingerPose.Relaxed;
            if (Grip != null && Grip.MainOn) main.Weight = 0f;
            if (Grip != null && Grip.SupportOn) support.Weight = 0f;
            if (_plan != null) main = support = FingerPose.Lerp(main, FingerPose.Pinch, _plan.LookWeight);
            bool leftMain = Gear.HeldSpec.LeftMain;
            _fingers.Apply(leftMain ? main : support, leftMain ? support : main, dt);
            _face.Update(dt, _dead);
            if (_twist != null && ArmTwist.Enabled) _twist.Apply();
            if (FootPitchFix && !IsSwimming && !_dead) LevelFeet();
            // Last, on the settled arm: the string and the arrow onto the fingers, and the torso measured.
            HoldPose.BowAfterPose();
            PostPoses++;
        }

        // A blow rocks the chest away from where it came from; a head shot snaps the head too.
        void Flinch()
        {
            if (_hit <= 0f || _chest == null) return;
            float k = Ease.Kick(1f - _hit) * (_hitHeavy > 0f ? 2f : 1f);
            var away = _chest.position - _hitFrom; away.y = 0f;
            if (away.sqrMagnitude < 1e-4f) away = -transform.forward;
            var axis = Vector3.Cross(Vector3.up, away.normalized);
            _chest.rotation = Quaternion.AngleAxis(12f * k, axis) * _chest.rotation;
            if (_hitHead && Head != null) Head.rotation = Quaternion.AngleAxis(18f * k, axis) * Head.rotation;
        }

        // An interaction reaches the working hands to the plan's contact points and reports the landing.
        void Interact()
        {
            if (_plan == null) return;
            var fwd = transform.forward; fwd.y = 0f; fwd.Normalize();
            var frame = new BodyFrame { Root = transform.position, Fwd = fwd, Right = new Vector3(fwd.z, 0f, -fwd.x), Scale = Entry.Height / 1.8f };
            float w = _plan.LookWeight;
            float eR = -1f, eL = -1f;
            foreach (bool right in new[] { true, false })
            {
                if (right ? !_plan.UseRight : !_plan.UseLeft) continue;
                var hand = right ? Gear.RightHand : Gear.LeftHand;
                if (hand == null) continue;
                var at = _plan.ContactW(right, frame);
                var rot = Quaternion.LookRotation(-_plan.NormalW, Vector3.up);
                var pole = hand.Upper.position + frame.Right * (right ? 0.3f : -0.3f) - Vector3.up * 0.3f;
                hand.Reach(at, rot, pole, w);
                float e = Vector3.Distance(hand.Frame.position, at);
                if (right) eR = e; else eL = e;
            }
            if (Head != null && _plan.Surface)
            {
                var n = _plan.NormalW;
                _clearHead = Mathf.Min(_clearHead, Vector3.Dot(Head.position - _plan.PlanePoint, _plan.PlaneN.sqrMagnitude > 0f ? _plan.PlaneN : n));
                if (_chest != null) _clearChest = Mathf.Min(_clearChest, Vector3.Dot(_chest.position - _plan.PlanePoint, _plan.PlaneN.sqrMagnitude > 0f ? _plan.PlaneN : n));
            }
            if (_plan.AtGrab(_planWas)) GrabMeasured?.Invoke(this, _plan, eR, eL);
        }

        void ReportClearance()
        {
            if (_plan != null && _clearHead < float.MaxValue) ClearanceMeasured?.Invoke(this, _plan, Mathf.Abs(_clearHead), Mathf.Abs(_clearChest));
            _clearHead = _clearChest = float.MaxValue;
        }

        // A planted foot lies flat on the ground instead of keeping the clip's toe-down.
        void LevelFeet()
        {
            foreach (bool left in new[] { true, false })
            {
                var foot = left ? _footL : _footR;
                if (foot == null) continue;
                float pitch = FootPitch(left, out float urgency);
                if (urgency > 0.03f || Mathf.Abs(pitch) < 0.5f) continue;
                foot.rotation = Quaternion.AngleAxis(-pitch, transform.right) * foot.rotation;
            }
        }

        /// <summary>How far the foot's toe points down from its rest (degrees), and how fast it moves
        /// (m/s: a planted foot is near zero).</summary>
        public float FootPitch(bool left, out float urgency)
        {
            var foot = left ? _footL : _footR;
            urgency = 1f;
            if (foot == null) return 0f;
            var rest = transform.rotation * (left ? _footBindL : _footBindR);
            var delta = foot.rotation * Quaternion.Inverse(rest);
            var fwd = delta * transform.forward;
            float pitch = -Mathf.Asin(Mathf.Clamp(Vector3.Dot(fwd, Vector3.up), -1f, 1f)) * Mathf.Rad2Deg;
            // The foot moves with the stride; a planted one stands still against the ground.
            float swing = Mathf.Abs(Mathf.Sin((GaitPhase + (left ? 0f : 0.5f)) * Mathf.PI * 2f));
            urgency = Velocity.magnitude * swing;
            return pitch;
        }

        /// <summary>A swimmer's float up and down (m), its phase by player so a group does not bob in step.</summary>
        public static float SwimBob(float time, int id, float moving)
        {
            float phase = (id * 0.6180339f) % 1f * Mathf.PI * 2f;
            return Mathf.Sin(time * Mathf.Lerp(1.6f, 3.2f, moving) + phase) * Mathf.Lerp(0.035f, 0.02f, moving);
        }

        public void OnAttack(int sequence = -1)
        {
            _action = 1f;
            // The swing's sequence number picks its variant (forehand or backhand), the same on every machine.
            if (Animator != null && sequence >= 0) Animator.SetInteger("Swing", sequence);
            Trigger(HoldClass == HoldClass.Spear ? "Thrust" : "Attack");
        }

        public void OnShot() { _shot = 1f; Trigger("Shot"); }
        public void OnReload() { _reload = 1f; Trigger("Reload"); }
        public void OnLaunch() { _launch = 1f; Trigger("Launch"); }
        public void OnStrikeContact() { _action = Mathf.Min(_action, 0.5f); }

        public void OnUse(FxKind kind)
        {
            _use = 1f;
            Trigger(kind == FxKind.Heal ? "Heal" : "Eat");
        }

        public void OnHit(Vector3 from = default, bool head = false, bool heavy = false)
        {
            _hit = 1f; _hitHead = head; _hitHeavy = heavy ? 1f : 0f;
            _hitFrom = from == default ? transform.position + transform.forward : from;
            Trigger("Hit");
        }

        public void OnInteract(InteractPlan plan)
        {
            if (_plan != null) ReportClearance();
            _plan = plan;
            _planWas = plan != null ? plan.T : 0f;
            if (plan != null) Trigger("Interact");
        }

        void Trigger(string name)
        {
            if (Animator != null && _visible) Animator.SetTrigger(name);
        }

        void OnDestroy() => Gear?.Dispose();
    }
}
