/*
 * Seats an avatar's main and support hands on the held item each frame and then drives their
 * finger grips. Update clears all seating state whenever the held item or its transform changes,
 * then picks a grip surface. It starts a palm-contact search for the main hand and finishes it on
 * a later call once the task completes, then applies finger requests whose weights ease toward 1.
 * The support hand seats the same way and reseats with a timed blend when its hold point drifts.
 * BeforeHold applies the seat share chosen by KeepOutOfBody and slides some two-hand tools along
 * their haft; every restore returns to the hand values captured at construction.
 */
using System;
using System.Threading.Tasks;
using GaldaLix.Shared;
using UnityEngine;

namespace GaldaLix.Client
{
    public sealed class AvatarGrip
    {
        /// <summary>
        /// When false, Update zeroes both weights and returns, and BeforeHold computes no haft
        /// slide.
        /// </summary>
        public static bool Enabled = true;
        /// <summary>
        /// Update skips grip work while State.Distance is above this.
        /// </summary>
        public const float Range = 15f;

        private readonly AvatarEquipment _gear;
        private readonly HandRig _rigL, _rigR;
        public readonly HandGrip GripL, GripR;
        /// <summary>
        /// Both targets get the same Surface and Space once a surface is found; only their Capsules
        /// differ.
        /// </summary>
        readonly GripTarget _main = new GripTarget(), _support = new GripTarget();
        /// <summary>
        /// Starts at ItemId.Count so the first Update with any other item runs the full reset.
        /// </summary>
        ItemId _item = ItemId.Count;
        /// <summary>
        /// Rest pose of each hand frame, captured once in the constructor; Restore, RestoreHand,
        /// KeepOutOfBody and ApplySeatShare all measure from or write back these values.
        /// </summary>
        Vector3 _defL, _defR, _defOffL, _defOffR;
        float _defPalmL, _defPalmR;
        Transform _holder;
        bool _mainSeated, _supSeated, _restSet;
        Vector3 _restModel;
        float _wMain, _wSup;
        public bool MainOn, SupportOn;
        public GripRequest MainReq, SupportReq;
        public float MainSeat, SupportSeat, Slide;
        Vector3 _supAt;
        float _supFarFor;
        /// <summary>
        /// ReseatDelay is how long, in dt units, the support point must stay moved before a reseat;
        /// ReseatEase is how long the blend to the new seat takes.
        /// </summary>
        public static float ReseatDelay = 0.25f, ReseatEase = 0.2f;
        /// <summary>
        /// Blend progress from 0 to 1; 1 means no reseat blend is running.
        /// </summary>
        float _supEase = 1f;
        Vector3 _supEaseFrom, _supEaseOffFrom, _supEaseTo, _supEaseOffTo;
        bool _reseating;
        float _supBasePalm;
        Vector3 _supBaseLocal, _supBaseOff;
        /// <summary>
        /// Fraction of palm length along the hand axis where the seat is centred, e.g. 0.88 for a
        /// handgun's support hand or 0.8 for a bow's main hand.
        /// </summary>
        public static float AlongFor(HoldClass c, bool support) => support
            ? c == HoldClass.Handgun ? 0.88f : c == HoldClass.LongGun ? 0.92f : 0.82f
            : c is HoldClass.OneHand or HoldClass.TwoHandTool or HoldClass.Spear ? 0.88f
            : c is HoldClass.Bow ? 0.8f : 0.82f;

        public GripTarget MainTarget => _main;
        public GripTarget SupportTarget => _support;
        public AvatarBody Body;
        Vector3 _seatLocal, _seatOff;
        /// <summary>
        /// _seatWant is the share of the main seat offset KeepOutOfBody asks for (1, 0.5 or 0);
        /// _seatK is the share last applied by ApplySeatShare.
        /// </summary>
        float _seatPalm, _seatWant = 1f, _seatK;
        bool _seatSet;
        Task<float> _mainJob, _supJob;
        /// <summary>
        /// Seat centre, shift and normal kept in hand-local space so FinishMainSeat can rebuild the
        /// world position after the hand has moved while the task ran.
        /// </summary>
        Vector3 _seatC, _seatS, _seatN, _supS, _supN;

        /// <summary>
        /// A hand frame that is null here keeps zero defaults.
        /// </summary>
        public AvatarGrip(Animator anim, AvatarEquipment gear)
        {
            _gear = gear;
            _rigL = new HandRig(anim, true);
            _rigR = new HandRig(anim, false);
            GripL = new HandGrip(_rigL);
            GripR = new HandGrip(_rigR);
            if (gear.LeftHand != null) { _defL = gear.LeftHand.Frame.localPosition; _defOffL = gear.LeftHand.Offset; _defPalmL = gear.LeftHand.Palm; }
            if (gear.RightHand != null) { _defR = gear.RightHand.Frame.localPosition; _defOffR = gear.RightHand.Offset; _defPalmR = gear.RightHand.Palm; }
        }

        public HandRig Rig(bool left) => left ? _rigL : _rigR;

        /// <summary>
        /// Distance the grip slides along the haft axis for these tools; every other item gets 0
        /// and never slides.
        /// </summary>
        public static float HaftSlide(ItemId item) => item switch
        {
            ItemId.Pickaxe or ItemId.MetalPickaxe => 0.035f,
            ItemId.HeavyAxe or ItemId.StoneCrusher => 0.05f,
            _ => 0f,
        };

        /// <summary>
        /// Runs before the hold pose is applied. It first applies any pending seat share, then
        /// slides the grip by full * clamp01(1 - 1.6 * action): a heavy axe with full = 0.05 at
        /// action 0.25 gets 0.05 * 0.6 = 0.03, and from action 0.625 up the slide is 0.
        /// </summary>
        public void BeforeHold(float action)
        {
            var h = _gear.HeldObject != null ? _gear.HeldObject.transform : null;
            if (h == null) { Slide = 0f; return; }
            // Seat share only applies to the holder that was seated; a new holder waits for
            // Update's reset.
            if (h == _holder) ApplySeatShare();
            var spec = _gear.HeldSpec;
            float full = Enabled && spec.Class == HoldClass.TwoHandTool ? HaftSlide(spec.Item) : 0f;
            float target = full * Mathf.Clamp01(1f - action * 1.6f);
            var inv = Quaternion.Inverse(HandFrame.Basis(spec.Axis, spec.Knuckle));
            if (full <= 0f) { Slide = 0f; return; }
            var g = HoldSpec.For(spec.Item).Grip + spec.Axis.normalized * target;
            _gear.SetHeldGrip(g);
            // Placing the holder at minus the rotated grip puts the grip point on the hand frame's
            // origin.
            h.localPosition = -(inv * g);
            Slide = target;
        }

        /// <summary>
        /// Any frame that is not the left hand by reference gets the right-hand defaults.
        /// </summary>
        void RestoreHand(HandFrame f)
        {
            if (f == null) return;
            bool left = f == _gear.LeftHand;
            f.Frame.localPosition = left ? _defL : _defR;
            f.Offset = left ? _defOffL : _defOffR;
            f.Palm = left ? _defPalmL : _defPalmR;
        }

        void Restore()
        {
            if (_gear.LeftHand != null) { _gear.LeftHand.Frame.localPosition = _defL; _gear.LeftHand.Offset = _defOffL; _gear.LeftHand.Palm = _defPalmL; }
            if (_gear.RightHand != null) { _gear.RightHand.Frame.localPosition = _defR; _gear.RightHand.Offset = _defOffR; _gear.RightHand.Palm = _defPalmR; }
        }

        /// <summary>
        /// Bows and the chainsaw skip the contact search; Update marks them seated with a seat
        /// distance of 0.
        /// </summary>
        public static bool Seats(ItemId item, HoldClass hold) =>
            hold != HoldClass.Bow && item != ItemId.Chainsaw;

        public static float FirmSqueeze(HoldClass c) =>
            c == HoldClass.OneHand || c == HoldClass.TwoHandTool || c == HoldClass.Spear ? 0.0015f : 0f;

        /// <summary>
        /// Needs a nonzero trigger point in the model rig, so a firearm without one is held with a
        /// plain wrap.
        /// </summary>
        public static bool IsTriggerGun(ItemId item) => WeaponModels.Has(item)
            && (Weapons.IsFirearm(item) || item == ItemId.Crossbow)
            && WeaponModels.Get(item).Rig.TriggerPoint != Vector3.zero;

        public struct State
        {
            public HoldClass Hold;
            public float Aim, Recoil, Stow, SupportCurl, Strike;
            public bool SupportUsed, Down;
            public Vector3 SupportAt;
            public float Distance;
        }

        /// <summary>
        /// Clears MainOn and SupportOn first, so they stay false on every early return.
        /// </summary>
        public void Update(in State st, float dt)
        {
            MainOn = SupportOn = false;
            Transform h = _gear.HeldObject != null ? _gear.HeldObject.transform : null;
            var item = _gear.HeldItem;
            // A new item or holder restores both hands and discards seats, pending tasks, weights
            // and targets, so nothing computed for the old item carries over.
            if (item != _item || h != _holder)
            {
                Restore();
                _item = item; _holder = h;
                GripL.Clear(); GripR.Clear();
                _mainSeated = _supSeated = _restSet = _seatSet = false;
                _mainJob = null; _supJob = null;
                _wMain = _wSup = 0f;
                _main.Surface = _support.Surface = null;
                _main.Space = _support.Space = null;
            }
            // The surface is looked up only while none is set, so once per item, and only within
            // Range.
            if (h != null && _main.Surface == null && Enabled && st.Distance <= Range && GripSurface.For(item) is { } sf)
            { _support.Surface = _main.Surface = sf; _support.Space = _main.Space = GripSurface.SpaceOf(h, item); }

            if (!Enabled || st.Down || h == null || st.Hold == HoldClass.Unarmed || _main.Surface == null || _main.Space == null ||
                st.Distance > Range)
            { _wMain = _wSup = 0f; return; }

            // Exponential smoothing rate: at dt = 1/60 the step is about 0.234; dt <= 0 jumps
            // straight to full weight.
            float step = dt <= 0f ? 1f : 1f - Mathf.Exp(-dt * 16f);
            var spec = _gear.HeldSpec;
            // LeftMain swaps which physical hand plays main and which plays support.
            var mainF = spec.LeftMain ? _gear.LeftHand : _gear.RightHand;
            var suppF = spec.LeftMain ? _gear.RightHand : _gear.LeftHand;
            var mainRig = spec.LeftMain ? _rigL : _rigR;
            var suppRig = spec.LeftMain ? _rigR : _rigL;
            var mainGrip = spec.LeftMain ? GripL : GripR;
            var suppGrip = spec.LeftMain ? GripR : GripL;

            if (mainF == null || !mainRig.Valid) return;

            _main.Capsules.Clear();
            // Items that do not seat skip the search and count as seated at once.
            if (!_mainSeated && !Seats(item, st.Hold)) { _mainSeated = true; MainSeat = 0f; }
            if (!_mainSeated)
            {
                if (_mainJob == null) StartMainSeat(mainF, mainRig, _main, AlongFor(st.Hold, false));
                // Nothing is applied while the search runs, so the hand does not grip an unseated
                // pose.
                if (!_mainJob.IsCompleted) { _wMain = _wSup = 0f; return; }
                FinishMainSeat(mainF);
                _mainSeated = true;
            }

            // Body clearance is only checked once a main seat has been recorded.
            if (_seatSet) KeepOutOfBody(mainF, h, spec);
            var main = new GripRequest { Index = IndexMode.Wrap, Thumb = ThumbMode.Wrap, Squeeze = FirmSqueeze(st.Hold) };
            if (IsTriggerGun(item))
            {
                var rig = WeaponModels.Get(item).Rig;
                // Aiming or recoil puts the index finger on the trigger; otherwise it rests on a
                // cached point near it.
                if (st.Aim > 0.5f || st.Recoil > 0.01f)
                { main.Index = IndexMode.Trigger; main.Point = _main.Space.TransformPoint(GripDefs.TriggerOf(item, rig)); }
                else
                { main.Index = IndexMode.Rest; main.Point = _main.Space.TransformPoint(RestPoint(rig)); }
                if (st.Hold == HoldClass.Handgun) main.Thumb = ThumbMode.Along;
            }
            // The 1e-4 floor keeps the weight climbing when dt is 0 or tiny.
            _wMain = Mathf.MoveTowards(_wMain, 1f, Mathf.Max(step, 1e-4f));
            MainReq = main;
            MainOn = mainGrip.Apply(_main, main, _wMain);
            // During a strike, fingers 0 to 3 tighten by the full angle scaled by Strike and
            // finger 4 by half.
            if (MainOn && st.Strike > 0.01f && FirmSqueeze(st.Hold) > 0f)
                for (int i = 0; i < 5; i++)
                    mainGrip.Offset(i, st.Strike * (i < 4 ? ViewArms.TightenDegrees : ViewArms.TightenDegrees * 0.5f));

            // The support hand grips only when the spec allows it, the item is not a bow, support
            // is in use, SupportCurl is negative and Stow is under 0.3.
            if (spec.Support && st.Hold != HoldClass.Bow && st.SupportUsed && st.SupportCurl < 0f && st.Stow < 0.3f &&
                suppF != null && suppRig.Valid)
            {
                _support.Capsules.Clear();
                // The main hand's 15 rig segments are copied into the support target's capsules
                // each frame.
                for (int i = 0; i < 15; i++)
                    _support.Capsules.Add((mainRig.A(i), mainRig.B(i), mainRig.GirthW(i)));
                var mLocal = h.InverseTransformPoint(st.SupportAt);
                // Movement is measured in holder space against the point recorded when the last
                // support search started; the threshold is 0.06, compared squared.
                bool moved = (mLocal - _supAt).sqrMagnitude > 0.06f * 0.06f;
                // The timer accumulates only while moved and drops to 0 as soon as the point comes
                // back.
                _supFarFor = moved ? _supFarFor + dt : 0f;
                // A reseat records the current pose as the blend start, then restores the hand so
                // the new search starts from rest.
                if (_supSeated && moved && _supFarFor > ReseatDelay)
                {
                    _supEaseFrom = suppF.Frame.localPosition;
                    _supEaseOffFrom = suppF.Offset;
                    _supEase = 0f;
                    RestoreHand(suppF);
                    _supSeated = false; _supJob = null; _supFarFor = 0f;
                    _reseating = true;
                }
                if (!_supSeated && !Seats(item, st.Hold)) { _supSeated = true; SupportSeat = 0f; }
                if (!_supSeated)
                {
                    // Records the hold point this search is based on; later movement is measured
                    // from it.
                    if (_supJob == null) _supAt = mLocal;
                    var holdRot = h.rotation * HandFrame.Basis(spec.SupportAxis, spec.SupportKnuckle);
                    if (_supJob == null)
                    {
                        StartSupportSeat(suppF, suppRig, _support, AlongFor(st.Hold, true),
                            st.SupportAt, holdRot, outOnly: st.Hold == HoldClass.LongGun);
                        // The pose the search was started from; the reseat branch below moves the
                        // frame back to the blend start meanwhile, so completion restores this
                        // pose before finishing the seat.
                        _supBaseLocal = suppF.Frame.localPosition;
                        _supBaseOff = suppF.Offset;
                        _supBasePalm = suppF.Palm;
                    }
                    if (_supJob.IsCompleted)
                    {
                        suppF.Frame.localPosition = _supBaseLocal;
                        suppF.Offset = _supBaseOff;
                        suppF.Palm = _supBasePalm;
                        FinishSupportSeat(suppF);
                        _supSeated = true;
                        _supEaseTo = suppF.Frame.localPosition;
                        _supEaseOffTo = suppF.Offset;
                    }
                    else if (_reseating)
                    {
                        suppF.Frame.localPosition = _supEaseFrom;
                        suppF.Offset = _supEaseOffFrom;
                    }
                }
                // A first seat still pending applies nothing; a reseat keeps gripping at the old
                // pose during the wait.
                if (!_supSeated && !_reseating) { _wSup = 0f; return; }
                if (_supSeated && _reseating)
                {
                    // With ReseatEase 0.2 and dt 0.05 the blend takes 4 frames, smoothed with
                    // SmoothStep.
                    _supEase = Mathf.Min(1f, _supEase + dt / ReseatEase);
                    float k = Mathf.SmoothStep(0f, 1f, _supEase);
                    suppF.Frame.localPosition = Vector3.Lerp(_supEaseFrom, _supEaseTo, k);
                    suppF.Offset = Vector3.Lerp(_supEaseOffFrom, _supEaseOffTo, k);
                    if (_supEase >= 1f) _reseating = false;
                }
                var sup = new GripRequest { Index = IndexMode.Wrap, Thumb = st.Hold == HoldClass.Handgun ? ThumbMode.Along : ThumbMode.Wrap, Squeeze = FirmSqueeze(st.Hold) };
                _wSup = Mathf.MoveTowards(_wSup, 1f, Mathf.Max(step, 1e-4f));
                SupportReq = sup;
                SupportOn = suppGrip.Apply(_support, sup, _wSup);
            }
            else _wSup = 0f;
        }

        /// <summary>
        /// Collects the palm skin points in world space and a shift that moves the frame to the
        /// `along` fraction of palm length, then runs the contact search on a snapshot of the
        /// target. For example, with palm length 0.1, along 0.88 and the frame already 0.05 along
        /// the axis, the shift is 0.038.
        /// </summary>
        void StartMainSeat(HandFrame f, HandRig h, GripTarget g, float along)
        {
            var hand = f.Frame.position;
            var along2 = h.AlongW;
            var normal = h.PalmNormalW;
            float palm = h.PalmLengthW;
            var shift = along2 * (palm * along - Vector3.Dot(hand - f.Hand.position, along2));
            int n = h.PalmSkin.Length; var pts = new Vector3[n];
            for (int i = 0; i < n; i++) pts[i] = h.Hand.TransformPoint(h.PalmSkin[i]);
            _seatC = f.Hand.InverseTransformPoint(hand);
            _seatS = f.Hand.InverseTransformVector(shift);
            _seatN = f.Hand.InverseTransformVector(normal);
            GripTarget t = g.Snapshot();
            _mainJob = Run(() => HandContact.SeatPoints(pts, t, normal, shift, 0.001f, -0.022f, 0.022f));
        }

        /// <summary>
        /// A task that did not run to completion gives a seat of 0. The centre is rebuilt from
        /// hand-local values, clamped by NoFurther, and recorded as the full seat with share 1.
        /// </summary>
        void FinishMainSeat(HandFrame f)
        {
            float seat = _mainJob.Status == TaskStatus.RanToCompletion ? _mainJob.Result : 0f;
            MainSeat = seat;
            var at = f.Hand.TransformPoint(_seatC + _seatS + _seatN * seat);
            at = NoFurther(f, at);
            f.Frame.position = at;
            f.Offset = Quaternion.Inverse(f.Hand.rotation) * (at - f.Hand.position);
            f.Palm = Vector3.Distance(at, f.Hand.position);
            _seatLocal = f.Frame.localPosition; _seatOff = f.Offset; _seatPalm = f.Palm;
            _seatK = _seatWant = 1f;
            _seatSet = true;
        }

        /// <summary>
        /// Tests holder placements at seat shares 0, 0.5 and 1 against the body capsules and keeps
        /// the largest share whose intrusion is no worse than at share 0, with that baseline
        /// floored at -0.08, plus 0.001.
        /// </summary>
        void KeepOutOfBody(HandFrame f, Transform holder, in HoldSpec spec)
        {
            if (Body == null || holder == null) return;
            var pts = AvatarBody.PointsOf(holder, holder.gameObject.GetInstanceID());
            if (pts == null || pts.Length == 0 || f.Frame.parent == null) return;
            var rest = f == _gear.LeftHand ? _defL : _defR;
            var full = _seatLocal - rest;
            var cur = f.Frame.localPosition - rest;
            var par = f.Frame.parent;
            // With a support hand every nonzero part is skipped; otherwise part 1 or 2 is skipped
            // depending on LeftMain.
            int skip = spec.Support ? 3 : spec.LeftMain ? 1 : 2;
            var o = holder.position; var q = holder.rotation;
            float At(float x) => Intrusion(o + par.TransformVector(full * x - cur), q, pts, skip);
            float allow = Mathf.Max(At(0f), -0.08f) + 0.001f;
            _seatWant = At(1f) <= allow ? 1f : At(0.5f) <= allow ? 0.5f : 0f;
        }

        /// <summary>
        /// Returns the deepest penetration over all tested capsules and points: radius minus
        /// distance to the capsule segment, positive inside. It returns negative infinity when no
        /// capsule is tested.
        /// </summary>
        float Intrusion(Vector3 origin, Quaternion rot, Vector3[] points, int skip)
        {
            float worst = float.NegativeInfinity;
            foreach (var c in Body.Caps)
            {
                // Part 0 is always tested.
                if (c.Part != 0 && (c.Part == skip || skip == 3)) continue;
                var w0 = c.BoneA.TransformPoint(c.LocalA);
                var seg = c.BoneB.TransformPoint(c.LocalB) - w0;
                float inv = Mathf.Max(1e-8f, seg.sqrMagnitude);
                for (int i = 0; i < points.Length; i++)
                {
                    var p = origin + rot * points[i];
                    float s = Mathf.Clamp01(Vector3.Dot(p - w0, seg) / inv);
                    float d = c.Radius - Vector3.Distance(p, w0 + seg * s);
                    if (d > worst) worst = d;
                }
            }
            return worst;
        }

        /// <summary>
        /// Only writes when the wanted share differs from the applied one, then lerps each value
        /// from rest to seat by that share.
        /// </summary>
        void ApplySeatShare()
        {
            if (!_seatSet || _seatWant == _seatK) return;
            var f = _gear.HeldSpec.LeftMain ? _gear.LeftHand : _gear.RightHand;
            if (f == null) return;
            bool left = f == _gear.LeftHand;
            var rest = left ? _defL : _defR;
            float k = _seatK = _seatWant;
            f.Frame.localPosition = rest + (_seatLocal - rest) * k;
            f.Offset = Vector3.Lerp(left ? _defOffL : _defOffR, _seatOff, k);
            f.Palm = Mathf.Lerp(left ? _defPalmL : _defPalmR, _seatPalm, k);
        }

        /// <summary>
        /// Keeps the frame no farther from the hand than the rest palm length: with a rest of 0.08
        /// and a gap of 0.1, it is pulled to 0.08 in the same direction.
        /// </summary>
        Vector3 NoFurther(HandFrame f, Vector3 centre)
        {
            float rest = f == _gear.LeftHand ? _defPalmL : _defPalmR;
            var gap = centre - f.Hand.position;
            return gap.magnitude > rest ? f.Hand.position + gap.normalized * rest : centre;
        }

        /// <summary>
        /// Runs on a worker only in play mode with HandGrip.Async set; otherwise it runs inline and
        /// returns a completed task, so Update finishes the seat on the same call.
        /// </summary>
        static Task<float> Run(Func<float> f)
            => Application.isPlaying && HandGrip.Async ? Task.Run(f) : Task.FromResult(f());

        /// <summary>
        /// Expresses the palm points relative to the hand frame, then places them at the support
        /// point with holdRot, so the search tests where the palm would sit there. With outOnly the
        /// shift is dropped and the lower bound becomes 0.
        /// </summary>
        void StartSupportSeat(HandFrame f, HandRig h, GripTarget g, float along,
            Vector3 holdPos, Quaternion holdRot, bool outOnly = false)
        {
            var inv = Quaternion.Inverse(f.Hand.rotation * f.Rot);
            var pivot = f.Frame.position;
            int n = h.PalmSkin.Length; var pts = new Vector3[n];
            for (int i = 0; i < n; i++) pts[i] = holdPos + holdRot * (inv * (h.Hand.TransformPoint(h.PalmSkin[i]) - pivot));
            var normal = inv * h.PalmNormalW;
            var along2 = inv * h.AlongW;
            var handLocal = inv * (f.Hand.position - pivot);
            float palm = h.PalmLengthW;
            var shift = along2 * (palm * along - Vector3.Dot(-handLocal, along2));
            _supS = shift; _supN = normal;
            GripTarget t = g.Snapshot();
            var nw = holdRot * normal;
            var sw = holdRot * shift;
            if (outOnly) { shift = Vector3.zero; _supS = shift; sw = Vector3.zero; }
            _supJob = Run(() => HandContact.SeatPoints(pts, t, nw, sw, 0.001f, outOnly ? 0f : -0.022f, 0.022f));
        }

        /// <summary>
        /// _supS and _supN are in frame-relative space, so they are rotated by the hand and frame
        /// rotation and added to the current frame position.
        /// </summary>
        void FinishSupportSeat(HandFrame f)
        {
            float seat = _supJob.Status == TaskStatus.RanToCompletion ? _supJob.Result : 0f;
            SupportSeat = seat;
            var rot = f.Hand.rotation * f.Rot;
            var at = f.Frame.position + rot * (_supS + _supN * seat);
            at = NoFurther(f, at);
            f.Frame.position = at;
            f.Offset = Quaternion.Inverse(f.Hand.rotation) * (at - f.Hand.position);
            f.Palm = Vector3.Distance(at, f.Hand.position);
        }

        /// <summary>
        /// Cached per item; the reset in Update clears _restSet.
        /// </summary>
        Vector3 RestPoint(WeaponRig rig)
        {
            if (_restSet) return _restModel;
            _restSet = true;
            _restModel = RestPointOf(_main.Surface, rig);
            return _restModel;
        }

        /// <summary>
        /// Tries a candidate offset from the trigger along the grip axis and takes the surface
        /// point returned when Distance reports under 0.099. Otherwise, or without a surface, it
        /// falls back to a fixed offset from the trigger.
        /// </summary>
        public static Vector3 RestPointOf(GripSurface surf, WeaponRig rig)
        {
            var t = rig.TriggerPoint;
            var up = rig.GripAxis.sqrMagnitude > 1e-6f ? rig.GripAxis.normalized : Vector3.up;
            var cand = t + up * 0.024f + Vector3.forward * 0.012f + Vector3.right * 0.06f;
            if (surf == null) return t + up * 0.024f + Vector3.right * 0.015f;
            return surf.Distance(cand, 0.1f, out var cp, out _) < 0.099f
                ? cp : t + up * 0.024f + Vector3.right * 0.015f;
        }
    }
}
