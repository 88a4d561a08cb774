using GaldaLix.Shared;
using UnityEngine;

namespace GaldaLix.Client
{
    /// <summary>
    /// The own first-person arms and the held item, under the camera. The item stands where its ViewPoses
    /// hold puts it (or the hand pose editor's saved override), moved by the frame's Motion: raise, bob,
    /// sprint, swings, kicks, the bow's draw. The hands sit on the item's grips; with a character library
    /// the real arms (ViewArms) are solved onto them, otherwise the grips are bare points.
    /// </summary>
    public sealed class ViewModel : MonoBehaviour
    {
        public static ViewModel Main { get; private set; }

        // Tuning a scripted run sets: which axes of a baked clip's motion first person keeps, how much of each
        // motion plays, and the elbow's hint for the clip-carried hands.
        public static Vector3 ClipAxes = Vector3.one;
        public static float ClipScale = 1f, UseScale = 1f, DrawScale = 1f, DrawLowerShare = 0.45f;
        public static float ClipElbowNeutral = -1f, UseFreeze = -1f;
        public static bool ClipElbows, ToolHands = true;

        const float BowPull = 0.5f, ArmReach = 0.64f, UseSeconds = 1.1f, ShotSeconds = 0.16f;
        static readonly Vector3 ShoulderR = new(0.19f, -0.24f, -0.06f), ShoulderL = new(-0.19f, -0.24f, -0.06f);

        /// <summary>What the view's frame asks of the arms, from the view's own timers.</summary>
        public struct Motion
        {
            public float Lower, Raise, SwingT, Windup, SwingLength, Kick, Jump, Land, Sprint, Aim, Crouch;
            public float BobPhase, BobAmount, Wall, Yaw, Pitch, Swim, SwimPhase;
            public bool Raising, Connected, Backhand;
            public SwingStyle Style;
        }

        public Transform Holder { get; private set; }
        public ViewArms RealArms { get; private set; }
        /// <summary>Empty hands stay up as two fists (the pose editor), instead of resting out of the frame.</summary>
        public bool BareHandsShown;
        public float TriggerPull, ThrowRaise;
        public InteractPlan Interact;
        public Vector2 InteractScreenHand { get; private set; } = new Vector2(0.5f, 0.5f);
        public float InteractWeight { get; private set; }
        /// <summary>How far (m) the gun's support grip lies beyond the arm's reach; the gun pulls back by it.</summary>
        public float GunOverReach { get; private set; }

        // The bow as the view draws it, set by the view every frame.
        public float BowDraw, BowNock = 1f;
        public bool BowNocked, BowNoArrows, HasBowAimPoint;
        public Vector3 BowAimPoint;
        // What PoseBowString measured: the string's distance off the fingers (m), the arrow's angle off the aim
        // and the riser's off the crosshair (degrees), the grip's distance off the bow hand (m); -1 = not drawn.
        public float BowStringOff { get; private set; } = -1f;
        public float BowArrowOff { get; private set; } = -1f;
        public float BowGripOff { get; private set; } = -1f;
        public float BowCrosshairClear { get; private set; } = -1f;
        public float BowTipRight { get; private set; }
        public float BowTipUp { get; private set; }

        Camera _cam;
        Transform _rig, _gripR, _gripL;
        ItemId _item = ItemId.Count;
        ViewPoses.HoldPose _pose = ViewPoses.Bare;
        Transform _gun, _bowRoot;
        WeaponRig _gunRig;
        HandTarget _gunLeft = HandTarget.None, _gunRight = HandTarget.None;
        bool _visible = true;
        int _character = -1, _look = -1;
        float _swingT = -1f, _useT = -1f, _shotT, _swayX, _swayY, _lastYaw, _lastPitch, _aim;
        bool _hasLast;
        readonly ArmBuilder _arms = new ArmBuilder();
        readonly GameObject[] _codeArms = new GameObject[2];
        readonly ArmSpec[] _armSpecs = new ArmSpec[2];
        Material _skin;

        public static ViewModel Create(Camera cam)
        {
            var go = new GameObject("ViewModel");
            go.transform.SetParent(cam.transform, false);
            var vm = go.AddComponent<ViewModel>();
            vm._cam = cam;
            vm._rig = go.transform;
            vm.Holder = new GameObject("Held").transform;
            vm.Holder.SetParent(vm._rig, false);
            vm._gripR = new GameObject("GripR").transform;
            vm._gripL = new GameObject("GripL").transform;
            vm._gripR.SetParent(vm.Holder, false);
            vm._gripL.SetParent(vm.Holder, false);
            Main = vm;
            return vm;
        }

        void OnDestroy() { if (Main == this) Main = null; }

        /// <summary>The held item's hold, from the next frame on; the grips move to its handles.</summary>
        public void SetItem(ItemId item)
        {
            if (item == _item) return;
            _item = item;
            _pose = ViewPoses.For(item);
            _bowRoot = null;
            _swingT = _useT = -1f;
        }

        /// <summary>A firearm WeaponView draws: the hands go onto its grips instead of the item's.</summary>
        public void SetGun(Transform root, WeaponRig rig) { _gun = root; _gunRig = root != null ? rig : null; }

        /// <summary>The gun's own hand targets (a reload, a fidget) in the gun's space; None leaves a hand on its grip.</summary>
        public void SetGunHands(HandTarget left, HandTarget right) { _gunLeft = left; _gunRight = right; }

        public void SetVisible(bool on)
        {
            if (on == _visible) return;
            _visible = on;
            Holder.gameObject.SetActive(on);
            if (RealArms != null) RealArms.gameObject.SetActive(on);
        }

        /// <summary>An object shown in first person: no shadows (it would shade the world from the camera).</summary>
        public void Adopt(GameObject go)
        {
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
                r.gameObject.layer = gameObject.layer;
            }
        }

        /// <summary>The player's own body's arms, once the character library can make them.</summary>
        public void UseCharacter(int playerId)
        {
            if (playerId == _character && CharacterLibrary.LookVersion == _look) return;
            _character = playerId; _look = CharacterLibrary.LookVersion;
            if (RealArms != null) Destroy(RealArms.gameObject);
            RealArms = ViewArms.Create(playerId, _rig, gameObject.layer);
            if (RealArms != null) RealArms.gameObject.SetActive(_visible);
        }

        public void UseGloves(ItemId item) { if (RealArms != null) RealArms.SetGloves(item); }

        public void Use() => _useT = 0f;
        public void Shot() => _shotT = 1f;
        public void SwingStarted() => _swingT = 0f;

        /// <summary>A swing, a use or a shot is under way: an idle fidget waits for it.</summary>
        public bool IdleBusy => _swingT >= 0f || _useT >= 0f || _shotT > 0f || BowDraw > IdleBowDraw(_item) || ThrowRaise > 0f || Interact != null;

        /// <summary>An idle fidget made for what is in hand, and for as many hands as hold it.</summary>
        public bool IdleFits(IdleFidgets.Fidget f) =>
            f != null && f.Class == IdleFidgets.ClassOf(_item) && (_pose.Left == null || _pose.LeftFree ? f.OneHand : f.TwoHand);

        /// <summary>The bow's draw at rest: a nocked arrow is held a little back, ready.</summary>
        public static float IdleBowDraw(ItemId item) => item == ItemId.Bow ? 0.04f : 0f;

        public Transform GripOf(bool left) => left ? (_pose.Left != null ? _gripL : null) : (_pose.Right != null ? _gripR : null);

        /// <summary>Where the swing turns the item about, in the world.</summary>
        public Vector3 ItemPivot => _rig.TransformPoint(_pose.Pivot);

        public bool LeftFingers(out Vector3 at) => Fingers(true, out at);
        public bool RightFingers(out Vector3 at) => Fingers(false, out at);

        bool Fingers(bool left, out Vector3 at)
        {
            var f = RealArms != null ? BowParts.Fingers.Of(RealArms.GetComponent<Animator>(), left) : default;
            at = f.Valid ? f.Point : (left ? _gripL : _gripR).position;
            return _visible && (left ? _pose.Left != null || _gun != null : _pose.Right != null || _gun != null);
        }

        /// <summary>The hands' own rest grips on the gun, in the gun's space.</summary>
        public bool GunRestGrip(bool support, out Pose grip)
        {
            grip = default;
            if (_gun == null || _gunRig == null) return false;
            var at = support ? _gunRig.Support : _gunRig.Grip;
            var axis = support ? _gunRig.SupportAxis : _gunRig.GripAxis;
            grip = new Pose(at, Quaternion.LookRotation(axis.sqrMagnitude > 1e-6f ? axis.normalized : Vector3.forward, Vector3.up));
            return true;
        }

        /// <summary>How far (m) a gun placed at <paramref name="pos"/>, <paramref name="rot"/> in the view must come
        /// back for the support hand to reach its grip.</summary>
        public float ReachPull(Vector3 pos, Quaternion rot)
        {
            if (_gunRig == null) return 0f;
            var support = pos + rot * _gunRig.Support;
            return Mathf.Max(0f, Vector3.Distance(support, ShoulderL) - ArmReach);
        }

        /// <summary>The hand's current shape in the item's frame, for the pose editor to save.</summary>
        public HandPoses.HandShape CaptureHand(bool left)
        {
            var grip = GripOf(left);
            if (grip == null) return null;
            var g = left ? _pose.Left : _pose.Right;
            float curl = ViewArms.CurlFor(g.Radius, g.Fist);
            return new HandPoses.HandShape
            {
                pos = grip.localPosition, euler = grip.localRotation.eulerAngles, elbow = g.Elbow, trigger = g.IndexOut,
                thumb = curl, index = g.IndexOut ? 0.3f : curl, middle = curl, ring = curl, pinky = curl,
            };
        }

        public void Animate(float dt, in Motion m)
        {
            if (_item == ItemId.Count) SetItem(ItemId.None);
            var entry = HandPoses.Get(_item);
            _aim = Mathf.MoveTowards(_aim, Mathf.Max(m.Aim, _item == ItemId.Bow ? Mathf.Clamp01(BowDraw * 1.5f) : 0f), dt * 6f);
            bool aim = _pose.CanAim && _aim > 0.5f;
            var mode = entry?.Mode(aim);

            // The hold: the hip pose, blended to the aimed one.
            Vector3 pos = Vector3.Lerp(_pose.Grip, _pose.CanAim ? _pose.AimGrip : _pose.Grip, _pose.CanAim ? _aim : 0f);
            var rot = Quaternion.Slerp(Quaternion.LookRotation(_pose.Fwd, _pose.Up),
                Quaternion.LookRotation(_pose.AimFwd, _pose.AimUp), _pose.CanAim ? _aim : 0f);
            if (mode != null) { pos = mode.itemPos; rot = Quaternion.Euler(mode.itemEuler); }

            // Sway: the item lags the turn of the view a little, and springs back.
            if (_hasLast)
            {
                _swayX = Mathf.Clamp(_swayX + Mathf.DeltaAngle(_lastYaw, m.Yaw) * 0.08f, -4f, 4f);
                _swayY = Mathf.Clamp(_swayY + Mathf.DeltaAngle(_lastPitch, m.Pitch) * 0.08f, -4f, 4f);
            }
            _lastYaw = m.Yaw; _lastPitch = m.Pitch; _hasLast = true;
            float back = 1f - Mathf.Exp(-dt * 9f);
            _swayX -= _swayX * back; _swayY -= _swayY * back;
            float steady = 1f - 0.8f * _aim;
            rot = Quaternion.Euler(-_swayY * steady, -_swayX * steady, 0f) * rot;

            float bob = m.BobAmount * steady;
            pos += new Vector3(Mathf.Sin(m.BobPhase) * 0.012f, -Mathf.Abs(Mathf.Cos(m.BobPhase)) * 0.01f, 0f) * bob;
            pos += new Vector3(0.03f, -0.05f, -0.03f) * m.Sprint * (1f - _aim);
            rot = Quaternion.Euler(18f * m.Sprint * (1f - _aim), -22f * m.Sprint * (1f - _aim), 0f) * rot;
            pos += Vector3.up * (m.Land * -0.03f - m.Jump * 0.02f - m.Crouch * 0.01f);
            pos += new Vector3(0f, -0.08f, -0.12f) * m.Wall;
            pos += new Vector3(Mathf.Sin(m.SwimPhase) * 0.02f, -0.3f, -0.05f) * m.Swim;
            // Raising or putting away: down out of the frame and tipped forward.
            pos += Vector3.down * (0.35f * m.Lower);
            rot = Quaternion.Euler(40f * m.Lower, 0f, 0f) * rot;
            // Empty hands rest below the frame unless they have something to do.
            bool handsUp = _item != ItemId.None || BareHandsShown || _swingT >= 0f || m.SwingT >= 0f || Interact != null;
            if (!handsUp) pos += Vector3.down * 0.3f;

            // The shot's kick: back and up, settling.
            _shotT = Mathf.Max(0f, _shotT - dt / ShotSeconds);
            float kick = Mathf.Max(m.Kick, Ease.Kick(1f - _shotT) * (_shotT > 0f ? 1f : 0f));
            pos += Vector3.back * (0.045f * kick);
            rot = Quaternion.Euler(-7f * kick, 0f, 0f) * rot;

            Swing(m, ref pos, ref rot);
            UseMotion(dt, ref pos, ref rot);
            // A throw's wind-up: back over the shoulder.
            pos += new Vector3(0.04f, 0.1f, -0.16f) * ThrowRaise;
            rot = Quaternion.Euler(-55f * ThrowRaise, 0f, 0f) * rot;
            // A bow comes up from low as it is drawn; undrawn and unaimed it rests lowered.
            if (_item == ItemId.Bow)
            {
                float lowered = (1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(BowDraw / Mathf.Max(0.01f, DrawLowerShare)))) * (1f - _aim);
                pos += Vector3.down * (0.06f * lowered);
                rot = Quaternion.Euler(8f * lowered, 0f, 0f) * rot;
            }

            Holder.localPosition = pos;
            Holder.localRotation = rot;
            Holder.localScale = Vector3.one * _pose.Scale;
            PlaceGrips(mode);
            Hands(dt);
        }

        // A swing about the item's pivot: back through the windup, through the strike, and home. A connected
        // blow stops where it lands; a backhand swings the other way.
        void Swing(in Motion m, ref Vector3 pos, ref Quaternion rot)
        {
            float t = m.SwingT >= 0f ? m.SwingT : _swingT;
            if (m.SwingT < 0f) _swingT = -1f;
            if (t < 0f) return;
            float windup = Mathf.Max(0.05f, m.Windup), length = Mathf.Max(windup + 0.1f, m.SwingLength);
            float w = t < windup ? Ease.OutQuad(t / windup) : 1f - Ease.InOutSine(Mathf.Clamp01((t - windup) / (length - windup)));
            float strike = t < windup ? 0f : Mathf.Sin(Mathf.Clamp01((t - windup) / ((length - windup) * 0.45f)) * Mathf.PI * 0.5f)
                * (1f - Mathf.Clamp01((t - windup - (length - windup) * 0.45f) / ((length - windup) * 0.55f)));
            if (m.Connected) strike = Mathf.Min(strike, 0.6f);
            w *= ClipScale; strike *= ClipScale;
            float side = m.Backhand ? -1f : 1f;
            Quaternion turn;
            switch (m.Style)
            {
                case SwingStyle.Thrust: case SwingStyle.Stab:
                    pos += Vector3.forward * (0.22f * strike) + Vector3.back * (0.08f * w);
                    return;
                case SwingStyle.Slash: case SwingStyle.Saw:
                    turn = Quaternion.Euler(-10f * w + 15f * strike, side * (45f * w - 80f * strike), side * -20f * strike);
                    break;
                case SwingStyle.Punch:
                    pos += new Vector3(-0.08f, 0.04f, 0.25f) * strike + Vector3.back * (0.05f * w);
                    return;
                default:
                    turn = Quaternion.Euler(-55f * w + 85f * strike, side * (10f * w - 15f * strike), 0f);
                    break;
            }
            pos = _pose.Pivot + turn * (pos - _pose.Pivot);
            rot = turn * rot;
        }

        // Eating, healing, drinking: the item to the mouth and back. UseFreeze holds it at a share for a shot.
        void UseMotion(float dt, ref Vector3 pos, ref Quaternion rot)
        {
            if (_useT < 0f) return;
            _useT += dt / UseSeconds;
            if (_useT >= 1f) { _useT = -1f; return; }
            float s = UseFreeze >= 0f ? UseFreeze : _useT;
            float k = Mathf.Sin(Mathf.Clamp01(s) * Mathf.PI) * UseScale;
            pos = Vector3.Lerp(pos, new Vector3(0.02f, -0.12f, 0.22f), k);
            rot = Quaternion.Slerp(rot, Quaternion.Euler(-30f, -40f, 0f) * rot, k);
        }

        void PlaceGrips(HandPoses.ModePose mode)
        {
            if (_pose.Right != null)
            {
                var p = mode != null ? mode.right.pos : _pose.Right.Point;
                // The string hand holds the nock where this draw puts it: straight back along the arrow.
                if (_item == ItemId.Bow)
                {
                    float draw = Mathf.Clamp01(BowDraw * DrawScale);
                    p = _bowRoot != null ? Holder.InverseTransformPoint(_bowRoot.TransformPoint(WeaponModels.BowNock(draw)))
                        : p + Vector3.back * (BowPull * draw);
                }
                _gripR.localPosition = p;
                _gripR.localRotation = mode != null ? Quaternion.Euler(mode.right.euler) : Facing(_pose.Right.Axis);
            }
            if (_pose.Left != null)
            {
                _gripL.localPosition = mode != null ? mode.left.pos : _pose.Left.Point;
                _gripL.localRotation = mode != null ? Quaternion.Euler(mode.left.euler) : Facing(_pose.Left.Axis);
            }
        }

        // The hands onto the grips (a gun's, the item's, or an interaction's contact) and the real arms onto the hands.
        void Hands(float dt)
        {
            Pose? right = null, left = null;
            if (_gun != null && _gunRig != null)
            {
                GunRestGrip(false, out var r); GunRestGrip(true, out var l);
                right = InRig(_gun, _gunRight.Weight > 0f ? new Pose(Vector3.Lerp(r.position, _gunRight.Pos, _gunRight.Weight), _gunRight.Rot) : r);
                left = InRig(_gun, _gunLeft.Weight > 0f ? new Pose(Vector3.Lerp(l.position, _gunLeft.Pos, _gunLeft.Weight), _gunLeft.Rot) : l);
                GunOverReach = Mathf.Max(0f, Vector3.Distance(left.Value.position, ShoulderL) - ArmReach);
            }
            else
            {
                GunOverReach = 0f;
                if (_pose.Right != null && (ToolHands || _item == ItemId.None)) right = new Pose(_rig.InverseTransformPoint(_gripR.position), Quaternion.Inverse(_rig.rotation) * _gripR.rotation);
                if (_pose.Left != null) left = new Pose(_rig.InverseTransformPoint(_gripL.position), Quaternion.Inverse(_rig.rotation) * _gripL.rotation);
            }

            InteractWeight = 0f;
            if (Interact != null && _cam != null)
            {
                var cam = _cam.transform;
                var fwd = cam.forward; fwd.y = 0f; fwd.Normalize();
                var frame = new BodyFrame { Root = cam.position - Vector3.up * 1.6f, Fwd = fwd, Right = new Vector3(fwd.z, 0f, -fwd.x), Scale = 1f };
                bool useRight = Interact.UseRight;
                var at = Interact.ContactW(useRight, frame);
                InteractWeight = Interact.LookWeight;
                var hand = useRight ? right : left;
                var rest = hand ?? new Pose(useRight ? ShoulderR + new Vector3(0f, -0.3f, 0.3f) : ShoulderL + new Vector3(0f, -0.3f, 0.3f), Quaternion.identity);
                var want = new Pose(Vector3.Lerp(rest.position, _rig.InverseTransformPoint(at), InteractWeight), rest.rotation);
                if (useRight) right = want; else left = want;
                var vp = _cam.WorldToViewportPoint(_rig.TransformPoint(want.position));
                InteractScreenHand = new Vector2(vp.x, vp.y);
            }
            var gr = _pose.Right; var gl = _pose.Left;
            // Without a character library the arms are built in code (ArmBuilder) onto the hands.
            CodeArm(0, RealArms == null && _visible ? right : null, gr, ShoulderR);
            CodeArm(1, RealArms == null && _visible ? left : null, gl, ShoulderL);
            if (RealArms == null || !_visible) return;
            RealArms.Aim = _aim;
            // A scripted run may pin the elbows' neutral hint to compare clip-carried holds.
            RealArms.ElbowHintNeutral = ClipElbows ? ClipElbowNeutral : -1f;
            RealArms.SetHands(
                right.HasValue ? ViewArms.GripPose(right.Value.position, right.Value.rotation * Vector3.up, gr != null ? gr.Elbow : ShoulderR + Vector3.down * 0.3f) : null,
                left.HasValue ? ViewArms.GripPose(left.Value.position, left.Value.rotation * Vector3.up, gl != null ? gl.Elbow : ShoulderL + Vector3.down * 0.3f) : null,
                ViewArms.CurlFor(gr != null ? gr.Radius : 0.016f, gr != null && gr.Fist), ViewArms.CurlFor(gl != null ? gl.Radius : 0.016f, gl != null && gl.Fist),
                gr != null && gr.IndexOut && TriggerPull < 0.5f,
                gr != null ? gr.Radius : 0.016f, gl != null ? gl.Radius : 0.016f);
        }

        // One code-built arm on a hand (in the rig's space): the mesh is rebuilt only when its grip or the
        // forearm's direction (in 5-degree steps) changes. The builder's grip runs along its Y, a Facing along Z.
        void CodeArm(int side, Pose? hand, ViewPoses.Grip g, Vector3 shoulder)
        {
            var go = _codeArms[side];
            if (hand == null) { if (go != null) go.SetActive(false); return; }
            var h = hand.Value;
            var rot = h.rotation * Quaternion.Euler(-90f, 0f, 0f);
            var forearm = Quaternion.Inverse(rot) * ((g != null ? g.Elbow : shoulder + Vector3.down * 0.3f) - h.position);
            var spec = new ArmSpec
            {
                Grip = g != null ? g.Radius : 0.017f, Left = side == 1, Fist = g == null || g.Fist,
                IndexOut = side == 0 && g != null && g.IndexOut && TriggerPull < 0.5f,
            };
            var e = Quaternion.LookRotation(forearm).eulerAngles;
            spec.Forearm = Quaternion.Euler(Mathf.Round(e.x / 5f) * 5f, Mathf.Round(e.y / 5f) * 5f, 0f) * Vector3.forward;
            if (go == null)
            {
                go = _codeArms[side] = new GameObject(side == 0 ? "Arm R" : "Arm L");
                go.transform.SetParent(_rig, false);
                go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = go.name };
                go.AddComponent<MeshRenderer>().sharedMaterial = _skin ??= new Material(Shader.Find("GaldaLix/Character")) { name = "Arms" };
                Adopt(go);
            }
            go.SetActive(true);
            go.transform.localPosition = h.position;
            go.transform.localRotation = rot;
            if (_armSpecs[side].Equals(spec)) return;
            _armSpecs[side] = spec;
            _arms.Build(spec);
            var mesh = go.GetComponent<MeshFilter>().sharedMesh;
            mesh.Clear();
            mesh.SetVertices(_arms.V);
            mesh.SetNormals(_arms.N);
            mesh.SetUVs(0, _arms.UV);
            mesh.SetColors(_arms.C);
            mesh.SetTriangles(_arms.Tri, 0);
            mesh.RecalculateBounds();
        }

        static Quaternion Facing(Vector3 axis) => Quaternion.LookRotation(axis, Mathf.Abs(axis.normalized.y) > 0.9f ? Vector3.forward : Vector3.up);

        Pose InRig(Transform space, Pose p) =>
            new Pose(_rig.InverseTransformPoint(space.TransformPoint(p.position)), Quaternion.Inverse(_rig.rotation) * space.rotation * p.rotation);

        /// <summary>
        /// Bends the shown bow to the string hand's fingers and measures the draw: the string's nock against the
        /// fingers, the arrow against the aim, and the riser and the arrow's tip against the crosshair.
        /// </summary>
        public void PoseBowString(Transform root)
        {
            BowStringOff = BowArrowOff = BowGripOff = BowCrosshairClear = -1f;
            if (root == null || _item != ItemId.Bow) return;
            _bowRoot = root.IsChildOf(Holder) ? root : null;
            RightFingers(out var fingers);
            bool onString = BowDraw > 0f && !BowNoArrows;
            BowParts.Pose(root, onString ? fingers : (Vector3?)null, BowNocked && BowNock >= 1f);
            var nock = WeaponModels.FindPart(root, "StringNock");
            if (onString && nock != null) BowStringOff = Vector3.Distance(nock.position, fingers);
            LeftFingers(out var bowHand);
            BowGripOff = Vector3.Distance(bowHand, Holder.position);
            if (_cam == null || !BowParts.ArrowWay(root, out var tail, out var way)) return;
            var cam = _cam.transform;
            var aimAt = HasBowAimPoint ? BowAimPoint : cam.position + cam.forward * 50f;
            BowArrowOff = Vector3.Angle(way, aimAt - tail);
            BowCrosshairClear = Vector3.Angle(cam.forward, root.position - cam.position);
            var tip = cam.InverseTransformPoint(tail + way * Ranged.Length(ItemId.Bow));
            BowTipRight = Mathf.Atan2(tip.x, tip.z) * Mathf.Rad2Deg;
            BowTipUp = Mathf.Atan2(tip.y, tip.z) * Mathf.Rad2Deg;
        }
    }
}
