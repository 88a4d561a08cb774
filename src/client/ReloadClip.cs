/*
 * Builds and plays keyed reload and rack motions in normalized 0..1 time: left- and right-hand
 * keys tied to named weapon anchors, scalar curves for the slide, lift, cover, tilt and spin, and
 * an optional track of weapon offsets. Hand-authored clips come from `For`, `Rack` and
 * `BoltCycle`, whose builders append keys through `L`, `R`, `LRest` and `RRest`. `FromTrack`
 * instead fits a baked clip onto fixed event times and pins the support hand to the weapon at each
 * contact. At play time `Sample` turns a key list into a hand target through an `AnchorOf`
 * delegate, `Curve.At` evaluates the curves and `GunAt` the weapon offset. Keys and curve points
 * must be in ascending time, because every evaluator scans for the first key at or after `t`.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using GaldaLix.Shared;

namespace GaldaLix.Client
{
    /// Keyed hand motion for reloads and rack actions: both hands' keys and the weapon's curves over normalized time.
    public sealed class ReloadClip
    {
        /// <summary>
        /// Named points a key is attached to; `Rest` means the hand has no target, so `Sample`
        /// fades it out or returns `HandTarget.None`.
        /// </summary>
        public enum At { Rest, Mag, Pouch, Slide, Cover, Port, Muzzle }
        /// <summary>
        /// Resolves an anchor to a position in the space where key offsets are expressed; `Sample`
        /// and `FromTrack` both call it.
        /// </summary>
        public delegate Vector3 AnchorOf(At a);

        /// <summary>
        /// One hand key: `Off` is added to the anchor's position, `Thumb` becomes the hand's
        /// forward axis and `Elbow` its up hint, made orthogonal to `Thumb` in `Pose`.
        /// </summary>
        public struct Key
        {
            public float T;
            public At A;
            public Vector3 Off;
            public Vector3 Thumb;
            public Vector3 Elbow;
            public float Curl;
        }

        /// <summary>
        /// A correction at clip time `T`: `D` is added to the mapped hand position and `Q` is
        /// applied before its rotation, blended between neighbours by `FixAt`.
        /// </summary>
        struct Fix
        {
            public float T;
            public Vector3 D;
            public Quaternion Q;
        }

        /// <summary>
        /// Parallel lists sharing one index; `FromTrack` fills them with ascending times from 0 to
        /// 1, and hand-authored clips leave them empty.
        /// </summary>
        public readonly List<float> GunT = new List<float>();
        public readonly List<Vector3> GunMove = new List<Vector3>();
        public readonly List<Quaternion> GunTurn = new List<Quaternion>();

        /// <summary>
        /// Only `RackCylinder` fills this curve; it reaches 360 at 0.72.
        /// </summary>
        public readonly Curve Spin = new Curve();

        /// <summary>
        /// In `FromTrack`, `GunMoveScale` multiplies the recorded weapon-hand displacement and
        /// `GunTurnScale` is the slerp fraction of its rotation.
        /// </summary>
        public static float GunMoveScale = 0.25f, GunTurnScale = 0.35f;
        /// <summary>
        /// Plateau height of `Tilt` in clips built by `FromTrack`.
        /// </summary>
        public static float BakedTiltScale = 0.85f;

        /// <summary>
        /// Source clip of a `FromTrack` build; the hand-authored builders never set it.
        /// </summary>
        public FpClip Baked;
        /// <summary>
        /// `IsRack` is set only by `Rack`; `DropFree` by `DropFreeAt`, `Pistol` and `Breech`;
        /// `MagRidesSlide` by `RackBreech` and `Breech`.
        /// </summary>
        public bool IsRack, DropFree, MagRidesSlide;
        /// Away from the grip contacts the support hand follows the recorded hand, ramped in from `AwayNear` over `AwayRamp`.
        public static float AwayNear = 0.1f, AwayRamp = 0.25f;
        /// <summary>
        /// Per-axis scale applied to the recorded support-hand displacement while the hand is away
        /// from the grip contacts.
        /// </summary>
        public static Vector3 PouchAxes = new Vector3(0.9f, 1f, 0.6f);
        /// <summary>
        /// `StringSpanAt` ends the `Slide` curve in `RackHandle`; `StringHookAt` is a key time in
        /// `Crossbow`, `RackBolt` and `RackBreech`.
        /// </summary>
        public const float StringSpanAt = 0.47f, StringHookAt = 0.18f;

        /// <summary>
        /// Interpolates the weapon offset track at reload time `t`; returns false with a zero
        /// offset when the track has fewer than two samples, which is the case for every
        /// hand-authored clip. Example: times {0, 0.5, 1} and t = 0.25 give i = 1 and u = 0.5, so
        /// half of the second sample's move.
        /// </summary>
        public bool GunAt(float t, out Vector3 move, out Quaternion turn)
        {
            move = Vector3.zero; turn = Quaternion.identity;
            int n = GunT.Count; if (n < 2) return false;
            // At or beyond either end the offset stays zero and identity, matching the zero
            // samples `FromTrack` puts at 0 and 1.
            if (t <= GunT[0] || t >= GunT[n - 1]) return true;
            // Linear scan for the first sample at or after `t`; the end test above guarantees one
            // exists before `n - 1`.
            int i = 1; while (i < n - 1 && GunT[i] < t) i++;
            float u = Mathf.InverseLerp(GunT[i - 1], GunT[i], t);
            move = Vector3.Lerp(GunMove[i - 1], GunMove[i], u);
            turn = Quaternion.Slerp(GunTurn[i - 1], GunTurn[i], u);
            return true;
        }

        /// <summary>
        /// Left holds the support-hand keys and Right the right-hand keys; both must be in
        /// ascending `T` for `Sample`.
        /// </summary>
        public readonly List<Key> Left = new List<Key>();
        public readonly List<Key> Right = new List<Key>();

        /// <summary>
        /// Event times in reload time, where -1 means unset; a builder may leave some unset, as
        /// `Pistol` does with the first carry window.
        /// </summary>
        public float GrabT = -1f;
        public float Carry1From = -1f, Carry1To = -1f, Carry2From = -1f, Carry2To = -1f;
        public float DropAt = -1f, HideFrom = -1f, HideTo = -1f;

        /// <summary>
        /// Curves each builder fills as needed; an empty curve evaluates to 0.
        /// </summary>
        public readonly Curve Slide = new Curve();
        public readonly Curve Lift = new Curve();
        public readonly Curve Cover = new Curve();
        public readonly Curve Tilt = new Curve();

        static readonly Vector3 Up = Vector3.up;
        static readonly Vector3 Fwd = Vector3.forward;
        /// <summary>
        /// Default elbow hints for the left and right hands, mirrored in x.
        /// </summary>
        static readonly Vector3 ElbowL = new Vector3(-0.6f, -0.7f, -0.4f);
        static readonly Vector3 ElbowR = new Vector3(0.6f, -0.7f, -0.4f);

        /// The baked track for a magazine weapon; other reload styles have none.
        public static string TrackFor(WeaponRig rig, bool handgun)
        {
            // Any style other than `Magazine` gets null, so the caller falls back to a
            // hand-authored clip.
            if (rig.Style != ReloadStyle.Magazine) return null;
            return handgun ? "reload_pistol" : "reload_rifle";
        }

        /// Builds a reload from a baked clip: its events are mapped onto fixed points of the reload's own 0..1 time,
        /// and the support hand is pinned to the weapon at each contact.
        public static ReloadClip FromTrack(FpClip c, WeaponRig rig, bool handgun, bool fromEmpty, AnchorOf anchor, Pose mainGrip,
            Func<ReloadClip, float, Pose> gunInCam = null)
        {
            // `FromTrack` returns null when the clip is missing or its events cannot be fitted.
            if (c == null) return null;
            // `rifle` and `pistol` give, per entry of `evt`, the reload time each event is mapped
            // to; for a pistol both grab and drop land on 0.08.
            string[] evt = { "leave", "grab", "drop", "pouch", "insert", "seat", "rack", "rackend", "back" };
            float[] rifle    = { 0.03f, 0.12f, 0.28f, 0.40f, 0.56f, 0.61f, 0.79f, 0.87f, 0.96f };
            float[] pistol   = { 0.03f, 0.08f, 0.08f, 0.30f, 0.55f, 0.61f, 0.79f, 0.87f, 0.96f };
            var exp = handgun ? pistol : rifle;

            var src = new List<float>(); var dst = new List<float>(); var names = new List<string>();
            for (int i = 0; i < evt.Length; i++)
            {
                // Without an empty magazine the rack events are skipped and `back` is mapped to
                // 0.88 instead of 0.96, so the load finishes sooner.
                if (!fromEmpty && (evt[i] == "rack" || evt[i] == "rackend")) continue;  /// only an empty magazine closes the action
                // -1 is passed as the fallback, and any negative result drops the event.
                float s = c.Event(evt[i], -1f);
                if (s < 0) continue;
                // An event at or within 0.001 of the previous kept one is dropped, keeping `src`
                // strictly increasing so `ClipTime` stays monotone.
                if (src.Count > 0 && s <= src[src.Count - 1] + 0.001f) continue;           /// events must come in order
                src.Add(s); names.Add(evt[i]); dst.Add(!fromEmpty && evt[i] == "back" ? 0.88f : exp[i]);
            }
            // At least three events are needed, and `back` must be among them, because it becomes
            // the final fix and `loadMain`.
            if (src.Count < 3 || !names.Contains("back")) return null;

            var r = new ReloadClip { Baked = c };
            var magRest = anchor(At.Mag);
            var slideRest = anchor(At.Slide);
            // `restIn` and `magIn` are the Rest and Mag anchors expressed in the main grip's local
            // frame, the same frame as `LeftInRight`.
            var toGrip = Quaternion.Inverse(mainGrip.rotation);
            var restIn = toGrip * (anchor(At.Rest) - mainGrip.position);
            var magIn = toGrip * (magRest - mainGrip.position);
            // Falls back to `insert` when there is no grab; with neither, -1 is clamped to clip
            // time 0 on the next line but one.
            float grabT = ClipAt("grab") >= 0 ? ClipAt("grab") : ClipAt("insert");
            var a0 = c.LeftInRight(src[0]).position;
            var a1 = c.LeftInRight(Mathf.Max(0f, grabT)).position;
            var align = Quaternion.identity; var scale = 1f;
            // When both the recorded path (a0 to a1) and the target path (rest to mag) bend more
            // than 25 degrees, the whole plane is aligned and the length scaled; otherwise only a0
            // is turned onto restIn, with scale 1.
            bool curve = Vector3.Angle(a0, a1) > 25f && Vector3.Angle(restIn, magIn) > 25f;
            if (!curve && a0.sqrMagnitude > 1e-4f && restIn.sqrMagnitude > 1e-4f)
                align = Quaternion.FromToRotation(a0, restIn);
            if (curve && a0.sqrMagnitude > 1e-4f && restIn.sqrMagnitude > 1e-4f)
            {
                // The 25-degree test keeps a0 and a1 apart, so the cross product used as the up
                // axis is not zero.
                var from = Quaternion.LookRotation(a0, Vector3.Cross(a0, a1));
                var to = Quaternion.LookRotation(restIn, Vector3.Cross(restIn, magIn));
                align = to * Quaternion.Inverse(from);
                // Example: restIn 0.3 and magIn 0.4 long with a0 + a1 = 0.5 give 0.7 / 0.5 = 1.4,
                // inside the 0.6 to 1.6 clamp.
                scale = Mathf.Clamp((restIn.magnitude + magIn.magnitude) /
                                    Mathf.Max(0.05f, a0.magnitude + a1.magnitude), 0.6f, 1.6f);
            }
            // Magazine exit direction, falling back to straight down when the rig gives none.
            var outDir = rig.MagOut.sqrMagnitude > 1e-6f ? rig.MagOut.normalized : Vector3.down;
            // The first fix puts the mapped hand exactly on the Rest anchor at the first event.
            var fixes = new List<Fix> { new Fix {
                T = src[0], D = anchor(At.Rest) - ToMain(src[0]).position,
                Q = Quaternion.identity } };
            // Insert and seat get this rotation, so the hand keeps its grab orientation while
            // placing the magazine.
            var gripRot = ToMain(ClipAt("grab") >= 0 ? ClipAt("grab") : ClipAt("insert")).rotation;
            // Only rifles pin the grab onto the magazine; `default` of `Quaternion?` is null,
            // which `SetAt` turns into an identity correction.
            if (!handgun) SetAt("grab", magRest, default);
            // This offset is zero by construction, so earlier corrections fade back to none by the
            // pouch; when there is no pouch event `SetAt` adds nothing.
            SetAt("pouch", ToMain(Mathf.Max(0, ClipAt("pouch"))).position, default);
            // Insert sits 0.03 out along the exit direction and seat 0.006 past the rest point
            // into the weapon.
            SetAt("insert", magRest + outDir * 0.03f, gripRot);
            SetAt("seat",   magRest - outDir * 0.006f, gripRot);
            if (fromEmpty)
            {
                SetAt("rack", slideRest, default);
                SetAt("rackend", slideRest, default);
            }
            var back = src[src.Count - 1];
            fixes.Add(new Fix { T = back, D = anchor(At.Rest) - ToMain(back).position,
                                Q = Quaternion.identity });
            // `FixAt` assumes fixes in ascending time.
            fixes.Sort((a, b) => a.T.CompareTo(b.T));
            float startMain = dst[0], loadMain = dst[dst.Count - 1];
            float slideFrom = MainAt("rack"), slideTo = MainAt("rackend");
            // Half the recorded frames across the event span, clamped to 12..90. Example: events
            // at 1.0 and 3.4 at 30 fps give 2.4 * 30 / 2 = 36.
            int samples = Mathf.Clamp(Mathf.RoundToInt((src[src.Count - 1] - src[0]) * c.fps / 2f), 12, 90);
            float gFrom = MainAt("grab"), gTo = MainAt("drop");
            float pFrom = MainAt("pouch");
            float seatAt = MainAt("seat");
            // The weapon track starts and ends at zero offset, so the reload joins the idle pose
            // at both ends.
            r.GunT.Add(0f); r.GunMove.Add(Vector3.zero); r.GunTurn.Add(Quaternion.identity);
            var p0 = c.Hand(false, src[0]);
            /// The gun follows the recorded weapon hand, eased in and out at both ends of the reload.
            for (int k = 1; k < samples; k++)
            {
                // Samples are spread evenly between the first and last mapped times, with both
                // endpoints left out.
                float s = Mathf.Lerp(startMain, loadMain, (float)k / samples);
                var p = c.Hand(false, ClipTime(s));
                // Both ramps span 0.1 of reload time. Example: startMain 0.03 and s = 0.08 give
                // InverseLerp 0.5, so SmoothStep 0.5 on that side.
                float inOut = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(startMain, startMain + 0.1f, s)) *
                              Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(loadMain, loadMain - 0.1f, s));
                r.GunT.Add(s);
                // Motion is taken relative to the weapon hand's pose at the first event, `p0`.
                r.GunMove.Add((p.position - p0.position) * (GunMoveScale * inOut));
                r.GunTurn.Add(Quaternion.Slerp(Quaternion.identity, p.rotation * Quaternion.Inverse(p0.rotation),
                                               GunTurnScale * inOut));
            }
            r.GunT.Add(1f); r.GunMove.Add(Vector3.zero); r.GunTurn.Add(Quaternion.identity);
            // Full tilt is reached at the grab, or else at 0.4 of the pouch time but no earlier
            // than 0.08; a missing pouch (-1) gives -0.4, so 0.08.
            float pitch = gFrom >= 0f ? gFrom : Mathf.Max(0.08f, pFrom * 0.4f);
            r.Tilt.Add(0f, 0f).Add(pitch, BakedTiltScale).Add(loadMain - 0.06f, BakedTiltScale).Add(1f, 0f);
            // Clip times of every grip contact present; `Away` measures distance from these.
            var contacts = new List<float>();
            foreach (var e in new[] { "grab", "insert", "seat", "rack", "rackend" })
                if (ClipAt(e) >= 0) contacts.Add(ClipAt(e));
            // Weapon pose in camera space at reload time 0; without `gunInCam`, `away` stays 0 and
            // these values go unused.
            var g0 = gunInCam != null ? gunInCam(r, 0f) : default;
            // The Rest anchor carried into camera space; the recorded hand displacement is laid
            // out from this fixed point.
            var pivotFixed = g0.position + g0.rotation * anchor(At.Rest);
            var gunNow = g0.rotation * ToMain(src[0]).rotation;
            var hand0 = c.Hand(true, src[0]);
            r.LRest(0f);
            for (int k = 1; k < samples; k++)
            {
                float s = Mathf.Lerp(startMain, loadMain, (float)k / samples);
                // Inside the rack window the two `Slide` keys added below hold the hand, so no
                // samples are taken there.
                if (fromEmpty && slideFrom >= 0 && s > slideFrom && s < slideTo) continue;  /// the load's slide belongs there
                // For a non-empty load, sampling ends just after the seat, and the final rest key
                // lets `Sample` fade the hand out.
                if (!fromEmpty && s > seatAt + 0.01f) break;                                 /// a load's arms hang after
                var o = ClipTime(s);
                var magNow = ToMain(o);
                var fixD = default(Vector3); var fixQ = default(Quaternion);
                FixAt(o, out fixD, out fixQ);
                var tp = magNow.position + fixD;
                var tr = fixQ * magNow.rotation;
                // 0 at a contact, rising to 1 far from every contact.
                float away = gunInCam != null ? Away(o) : 0;
                if (away > 0f)
                {
                    var gk = gunInCam(r, s);
                    var h = c.Hand(true, o);
                    // Camera-space target that follows the recorded hand from its start pose,
                    // scaled per axis by `PouchAxes`.
                    var backAt = pivotFixed + Vector3.Scale(h.position - hand0.position, PouchAxes);
                    var rotBack = h.rotation * Quaternion.Inverse(hand0.rotation) * gunNow;
                    // The inverse weapon rotation brings the camera-space target into the weapon's
                    // frame, where `tp` and `tr` live.
                    var gInG = Quaternion.Inverse(gk.rotation);
                    tp = Vector3.Lerp(tp, gInG * (backAt - gk.position), away);
                    tr = Quaternion.Slerp(tr, gInG * rotBack, away);
                }
                /// The hand closes on the magazine while it carries one.
                float curl = Mathf.Clamp01(0.25f + c.Curl(true, o) * 1.1f);
                // Carry windows: a rifle holding the old magazine from grab to drop, and any
                // reload holding the new one from pouch to seat.
                bool hold = (!handgun && s >= gFrom && s < gTo) || (s >= pFrom && s < seatAt);
                if (hold) curl = Mathf.Max(curl, 0.88f);
                // `Off` is relative to the Mag anchor, which `Pose` adds back; `Thumb` and `Elbow`
                // are the forward and up axes of `tr`, from which `Pose` rebuilds the rotation
                // with `LookRotation`.
                r.Left.Add(new Key { T = s, A = At.Mag, Off = tp - magRest, Thumb = tr * Vector3.forward,
                                     Elbow = tr * Vector3.up, Curl = curl });
                // True only for the last sample before the rack starts, so the two `Slide` keys
                // are added once.
                if (fromEmpty && slideFrom >= 0 && s <= slideFrom &&
                    Mathf.Lerp(startMain, loadMain, (float)(k + 1) / samples) > slideFrom)
                {
                    r.Left.Add(new Key { T = slideFrom, A = At.Slide, Off = Vector3.zero, Thumb = tr * Vector3.forward,
                                         Elbow = tr * Vector3.up, Curl = 0.7f });
                    r.Left.Add(new Key { T = slideTo, A = At.Slide, Off = Vector3.zero, Thumb = tr * Vector3.forward,
                                         Elbow = tr * Vector3.up, Curl = 0.7f });
                }
            }
            // A non-empty load rests 0.02 after `loadMain`, capped at 1. Example: 0.88 gives 0.90.
            r.LRest(fromEmpty ? 1f : Mathf.Min(1f, loadMain + 0.02f));
            // Sorting keeps the ordered scan in `Sample` valid after the rest and slide keys are
            // added.
            r.Left.Sort((a, b) => a.T.CompareTo(b.T));
            // A handgun drops its magazine free, at the drop event or at 0.08, and its grab time
            // is the seat; a rifle is grabbed, carried and dropped by hand.
            if (handgun) { DropFreeAt(r, gTo >= 0f ? gTo : 0.08f); r.GrabT = seatAt; }
            else { r.GrabT = gFrom; r.Carry1From = gFrom; r.Carry1To = gTo; r.DropAt = gTo; }
            // This must follow the line above, because `DropAt` for a handgun is set there by
            // `DropFreeAt`; the magazine stays hidden from the drop until the pouch.
            r.HideFrom = r.DropAt; r.HideTo = pFrom;
            r.Carry2From = pFrom; r.Carry2To = seatAt;
            if (fromEmpty && slideFrom >= 0)
            {
                // A handgun's slide is held at 1 from the start and released 62% of the way
                // through the rack window; a rifle's goes 0, 1 at half, held to 62%, then 0.
                // Example: 0.79 to 0.87 puts the 62% point at 0.8396.
                if (handgun) { r.Slide.Add(0f, 1f).Add(slideFrom + (slideTo - slideFrom) * 0.62f, 1f)
                                     .Add(slideTo, 0f); }
                else { r.Slide.Add(slideFrom, 0f).Add(slideFrom + (slideTo - slideFrom) * 0.5f, 1f)
                             .Add(slideFrom + (slideTo - slideFrom) * 0.62f, 1f).Add(slideTo, 0f); }
            }

            return r;

            /// Clip time for a point of the reload's own time.
            float ClipTime(float s)
            {
                // Inverse of the event mapping, piecewise linear. Example: with grab 0.12 and drop
                // 0.28 at clip times 1.0 and 2.0, s = 0.20 gives 1.5. For a pistol, grab and drop
                // share 0.08, so the result jumps from the grab's clip time to the drop's there;
                // the 1e-4 floor prevents division by zero.
                if (s <= dst[0]) return src[0];
                for (int i = 1; i < dst.Count; i++)
                    if (s <= dst[i])
                        return Mathf.Lerp(src[i - 1], src[i], (s - dst[i - 1]) / Mathf.Max(1e-4f, dst[i] - dst[i - 1]));
                return src[src.Count - 1];
            }

            // Reload time of a kept event, or -1 if it was dropped.
            float MainAt(string ev)
            {
                int i = names.IndexOf(ev);
                return i >= 0 ? dst[i] : -1f;
            }

            // Clip time of a kept event, or -1 if it was dropped.
            float ClipAt(string ev)
            {
                int i = names.IndexOf(ev);
                return i >= 0 ? src[i] : -1f;
            }

            // Places the recorded left-in-right pose in anchor space: rotated by `align`, position
            // scaled by `scale`, then moved into the main grip's frame.
            Pose ToMain(float t)
            {
                var post = c.LeftInRight(t);
                return new Pose(mainGrip.position + mainGrip.rotation * (align * post.position * scale),
                                mainGrip.rotation * align * post.rotation);
            }

            // Records a fix so that, at the event's clip time, the mapped hand lands on `at` and,
            // when given, on `rot`; a missing event adds nothing.
            void SetAt(string ev, Vector3 at, Quaternion? rot)
            {
                float t = ClipAt(ev); if (t < 0) return;
                var pose = ToMain(t);
                fixes.Add(new Fix { T = t, D = at - pose.position,
                                    Q = rot.HasValue ? rot.Value * Quaternion.Inverse(pose.rotation) : Quaternion.identity });
            }

            // Uses the first fix at or after `t`, or the last pair when `t` is past them all, and
            // blends from the previous fix with a smoothstep; before the first fix the clamped
            // blend gives that fix.
            void FixAt(float t, out Vector3 d, out Quaternion q)
            {
                d = Vector3.zero; q = Quaternion.identity;
                for (int i = 1; i < fixes.Count; i++)
                {
                    if (t > fixes[i].T && i < fixes.Count - 1) continue;
                    var a = fixes[i - 1]; var b = fixes[i];
                    float u = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(a.T, b.T, t));
                    d = Vector3.Lerp(a.D, b.D, u);
                    q = Quaternion.Slerp(a.Q, b.Q, u);
                    return;
                }
            }

            // Example: a nearest contact 0.2 away in clip time gives InverseLerp(0.1, 0.35, 0.2) =
            // 0.4 and a smoothstep of 0.352; with no contacts the result is 1.
            float Away(float t)
            {
                float near = float.MaxValue;
                foreach (var x in contacts) near = Mathf.Min(near, Mathf.Abs(t - x));
                return Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(AwayNear, AwayNear + AwayRamp, near));
            }
        }
        static void DropFreeAt(ReloadClip r, float t) { r.DropAt = t; r.DropFree = true; }

        /// --- Rack actions --------------------------------------------------------

        public static ReloadClip Rack(WeaponRig rig, ItemId item)
        {
            // Any action not listed gets `RackInspect`, which adds only a tilt and no hand keys.
            var c = new ReloadClip { IsRack = true };
            switch (DrawRack.ActionOf(item))
            {
                case RackAction.Slide:       c.RackSlide(); break;
                case RackAction.Handle:      c.RackHandle(); break;
                case RackAction.CoverHandle: c.RackCover(); break;
                case RackAction.Bolt:        c.RackBolt(); break;
                case RackAction.Cylinder:    c.RackCylinder(); break;
                case RackAction.Breech:      c.RackBreech(); break;
                default:                     c.RackInspect(item); break;
            }
            return c;
        }

        /// <summary>
        /// The hand holds the slide anchor from 0.22 to 0.44 while the slide goes back from 0.30 to
        /// 0.42 and returns by 0.49; the hand moves off at 0.54 and rests at 0.88.
        /// </summary>
        void RackSlide()       // slide: the support hand pulls it back
        {
            var rear = new Vector3(0f, 0f, -1f);
            var downR = new Vector3(-0.7f, -0.3f, -0.5f);
            LRest(0f);
            L(0.22f, At.Slide, Vector3.zero, rear, downR, 0.75f);
            L(0.30f, At.Slide, Vector3.zero, rear, downR, 0.80f);
            L(0.44f, At.Slide, Vector3.zero, rear, downR, 0.80f);
            L(0.54f, At.Slide, new Vector3(-0.025f, 0.02f, -0.03f), rear, downR, 0.55f);
            LRest(0.88f);
            Slide.Add(0.30f, 0).Add(0.42f, 1).Add(0.45f, 1).Add(0.49f, 0);
            Tilt.Add(0f, 0f).Add(0.20f, 0.6f).Add(0.60f, 0.6f).Add(1f, 0f);
        }

        /// <summary>
        /// Slide travel lies between the hand's grip at 0.30 and its release offset at 0.52.
        /// </summary>
        void RackHandle()      // rifle charging handle; the left hand brings it back
        {
            var upR = new Vector3(0f, 1f, -0.2f);
            LRest(0f);
            L(0.22f, At.Slide, Vector3.zero, upR, ElbowL, 0.7f);
            L(0.30f, At.Slide, Vector3.zero, upR, ElbowL, 0.75f);
            L(0.42f, At.Slide, Vector3.zero, upR, ElbowL, 0.75f);
            L(0.52f, At.Slide, new Vector3(0f, 0.01f, -0.025f), upR, ElbowL, 0.55f);
            LRest(0.88f);
            Slide.Add(0.30f, 0).Add(0.40f, 1).Add(0.43f, 1).Add(StringSpanAt, 0);
            Tilt.Add(0f, 0f).Add(0.20f, 0.6f).Add(0.65f, 0.6f).Add(1f, 0f);
        }

        /// <summary>
        /// The hand taps the cover from 0.10 to 0.24, then holds the slide anchor from 0.42, and
        /// the slide travels from 0.48 to 0.65.
        /// </summary>
        void RackCover()       // cover first, then the handle is brought back
        {
            var left = new Vector3(0f, 0.2f, 1f);
            var top = new Vector3(0f, 1f, -0.2f);
            LRest(0f);
            L(0.10f, At.Cover, new Vector3(0f, 0.035f, 0f), left, ElbowL, 0.3f);
            L(0.16f, At.Cover, new Vector3(0f, 0.005f, 0f), left, ElbowL, 0.25f);
            L(0.24f, At.Cover, new Vector3(0f, 0.03f, 0f), left, ElbowL, 0.30f);
            L(0.42f, At.Slide, Vector3.zero, top, ElbowL, 0.7f);
            L(0.48f, At.Slide, Vector3.zero, top, ElbowL, 0.75f);
            L(0.60f, At.Slide, Vector3.zero, top, ElbowL, 0.75f);
            L(0.68f, At.Slide, new Vector3(0f, 0.01f, -0.025f), top, ElbowL, 0.55f);
            LRest(0.92f);
            Slide.Add(0.48f, 0).Add(0.58f, 1).Add(0.61f, 1).Add(0.65f, 0);
            Tilt.Add(0f, 0f).Add(0.12f, 0.55f).Add(0.16f, 0.62f).Add(0.20f, 0.55f).Add(0.75f, 0.55f).Add(1f, 0f);
        }

        /// <summary>
        /// Only the right hand moves; `Lift` rises before `Slide` moves and falls after it returns,
        /// so the handle is up for the whole travel.
        /// </summary>
        void RackBolt()        // bolt action: the right hand works the bolt
        {
            var top = new Vector3(0f, 0.3f, -1f);
            RRest(0f);
            R(StringHookAt, At.Slide, new Vector3(0.006f, 0.004f, 0f), top, ElbowR, 0.75f);
            R(0.76f, At.Slide, new Vector3(0.006f, 0.004f, 0f), top, ElbowR, 0.75f);
            RRest(1f);
            Lift.Add(0.20f, 0).Add(0.30f, 1).Add(0.64f, 1).Add(0.74f, 0);
            Slide.Add(0.30f, 0).Add(0.42f, 1).Add(0.50f, 1).Add(0.64f, 0);
            Tilt.Add(0f, 0f).Add(0.20f, 0.5f).Add(0.75f, 0.5f).Add(1f, 0f);
        }

        /// <summary>
        /// The support hand holds the Mag anchor while `Spin` runs from 0.25 to 0.72.
        /// </summary>
        void RackCylinder()    // the support hand holds the cylinder while it spins
        {
            var fwd = Fwd;
            LRest(0f);
            L(0.15f, At.Mag, new Vector3(-0.035f, 0.005f, 0f), fwd, ElbowL, 0.5f);
            L(0.25f, At.Mag, new Vector3(-0.024f, 0.012f, 0f), fwd, ElbowL, 0.55f);
            L(0.60f, At.Mag, new Vector3(-0.024f, -0.012f, 0f), fwd, ElbowL, 0.55f);
            LRest(0.88f);
            Spin.Add(0.25f, 0).Add(0.45f, 210).Add(0.72f, 360);
            Tilt.Add(0f, 0f).Add(0.15f, 0.7f).Add(0.72f, 0.7f).Add(1f, 0f);
        }

        /// <summary>
        /// Opens to 0.7 rather than 1, and `MagRidesSlide` carries the loaded round with it.
        /// </summary>
        void RackBreech()    // break-open
        {
            var fwd = Fwd;
            LRest(0f);
            L(0.15f, At.Slide, Vector3.zero, fwd, ElbowL, 0.8f);
            L(0.22f, At.Slide, Vector3.zero, fwd, ElbowL, 0.85f);
            L(0.70f, At.Slide, Vector3.zero, fwd, ElbowL, 0.85f);
            LRest(0.92f);
            Slide.Add(0.22f, 0).Add(0.38f, 0.7f).Add(0.55f, 0.7f).Add(0.68f, 0);
            MagRidesSlide = true;
            Tilt.Add(0f, 0f).Add(StringHookAt, 0.7f).Add(0.75f, 0.7f).Add(1f, 0f);
        }

        void RackInspect(ItemId item)
        {
            // The crossbow gets a smaller tilt than other weapons.
            float tilt = item == ItemId.Crossbow ? 0.35f : 0.55f;
            Tilt.Add(0f, 0f).Add(0.30f, tilt).Add(0.62f, tilt).Add(1f, 0f);
        }

        Key K(float t, At a, Vector3 off, Vector3 thumb, Vector3 elbow, float curl)
        { return new Key { T = t, A = a, Off = off, Thumb = thumb, Elbow = elbow, Curl = curl }; }
        void L(float t, At a, Vector3 off, Vector3 thumb, Vector3 elbow, float curl = 0.85f) { Left.Add(K(t, a, off, thumb, elbow, curl)); }
        void R(float t, At a, Vector3 off, Vector3 thumb, Vector3 elbow, float curl = 0.85f) { Right.Add(K(t, a, off, thumb, elbow, curl)); }
        /// <summary>
        /// Rest keys leave offset, axes and curl at default, since `Sample` never reads them.
        /// </summary>
        void LRest(float t) { Left.Add(new Key { T = t, A = At.Rest }); }
        void RRest(float t) { Right.Add(new Key { T = t, A = At.Rest }); }

        /// <summary>
        /// Tube loads clamp the round count to 1..5; a style with no case gets an empty clip.
        /// </summary>
        public static ReloadClip For(WeaponRig rig, bool handgun, bool fromEmpty, int rounds)
        {
            var c = new ReloadClip();
            switch (rig.Style)
            {
                case ReloadStyle.Magazine: if (handgun) c.Pistol(rig, fromEmpty); else c.Rifle(rig, fromEmpty); break;
                case ReloadStyle.Belt:     c.Belt(rig); break;
                case ReloadStyle.Breech:   c.Breech(rig); break;
                case ReloadStyle.Tube:     c.Bolt(rig, Mathf.Clamp(rounds, 1, 5)); break;
                case ReloadStyle.Rocket:   c.Rocket(rig); break;
                case ReloadStyle.Crossbow: c.Crossbow(rig); break;
            }
            return c;
        }

        /// One bolt-action cycle: lift, back, forward, down.
        public static ReloadClip BoltCycle()
        {
            // The same shape as `RackBolt`, with the lift and travel moved slightly later and a
            // smaller tilt.
            var r = new ReloadClip();
            var top = new Vector3(0f, 0.3f, -1f);
            r.RRest(0f);
            r.R(0.22f, At.Slide, new Vector3(0.006f, 0.004f, 0f), top, ElbowR, 0.75f);
            r.R(0.78f, At.Slide, new Vector3(0.006f, 0.004f, 0f), top, ElbowR, 0.75f);
            r.RRest(1f);
            r.Lift.Add(0.25f, 0).Add(0.35f, 1).Add(0.70f, 1).Add(0.78f, 0);
            r.Slide.Add(0.35f, 0).Add(0.48f, 1).Add(0.56f, 1).Add(0.70f, 0);
            r.Tilt.Add(0f, 0f).Add(0.25f, 0.35f).Add(0.75f, 0.35f).Add(1f, 0f);
            return r;
        }

        // --- Magazine rifles -------------------------------------------------------

        void Rifle(WeaponRig rig, bool fromEmpty)
        {
            // The old magazine is grabbed at 0.14, pulled out and dropped at 0.30, hidden until
            // the pouch at 0.42, carried in and seated by 0.68.
            var inV = -rig.MagOut.normalized;      /// into the weapon
            var away = rig.MagOut.normalized * 0.12f;
            LRest(0f);
            L(0.14f, At.Mag, Vector3.zero, inV, ElbowL, 0.85f);
            GrabT = 0.14f; Carry1From = 0.14f; Carry1To = 0.30f;
            L(0.30f, At.Mag, away + new Vector3(-0.04f, -0.02f, -0.03f), inV + new Vector3(-0.3f, 0, 0), ElbowL, 0.85f);
            DropAt = 0.30f; HideFrom = 0.30f; HideTo = 0.42f;
            L(0.42f, At.Pouch, Vector3.zero, inV, ElbowL, 0.85f);
            Carry2From = 0.42f; Carry2To = 0.64f;
            L(0.56f, At.Mag, away * 0.9f, inV, ElbowL, 0.85f);
            L(0.64f, At.Mag, Vector3.zero, inV, ElbowL, 0.85f);
            // The seat key sits 0.006 past the rest point, inward along the exit direction.
            L(0.68f, At.Mag, -rig.MagOut.normalized * 0.006f, inV, ElbowL, 0.85f);   /// a seat, so the catch registers
            if (fromEmpty)
            {
                var top = new Vector3(0f, 1f, -0.2f);
                L(0.76f, At.Slide, Vector3.zero, top, ElbowL, 0.70f);
                L(0.80f, At.Slide, Vector3.zero, top, ElbowL, 0.70f);
                L(0.86f, At.Slide, new Vector3(0, 0, -0.02f), top, ElbowL, 0.70f);
                LRest(1f);
                // Slide travel falls between the 0.80 and 0.86 slide keys.
                Slide.Add(0.80f, 0).Add(0.85f, 1).Add(0.865f, 1).Add(0.885f, 0);
                Tilt.Add(0f, 0f).Add(0.12f, 1f).Add(0.7f, 1f).Add(0.76f, 0.6f).Add(0.9f, 0.6f).Add(1f, 0f);
            }
            else
            {
                LRest(0.90f);
                Tilt.Add(0f, 0f).Add(0.12f, 1f).Add(0.72f, 1f).Add(0.95f, 0f);
            }
        }

        void Pistol(WeaponRig rig, bool fromEmpty)
        {
            var inV = -rig.MagOut.normalized;
            LRest(0f);
            // The old magazine falls free at 0.10 with no hand key; the hand goes straight to the
            // pouch.
            DropAt = 0.10f; DropFree = true; HideFrom = 0.10f; HideTo = 0.36f;
            L(0.30f, At.Pouch, Vector3.zero, inV, ElbowL, 0.85f);
            L(0.36f, At.Pouch, Vector3.zero, inV, ElbowL, 0.85f);
            GrabT = 0.60f; Carry2From = 0.36f; Carry2To = 0.60f;
            L(0.52f, At.Mag, rig.MagOut.normalized * 0.09f, inV, ElbowL, 0.85f);
            L(0.60f, At.Mag, Vector3.zero, inV, ElbowL, 0.85f);
            if (fromEmpty)
            {
                var rear = new Vector3(0f, 0f, -1f);
                L(0.70f, At.Slide, Vector3.zero, rear, new Vector3(-0.7f, -0.3f, -0.5f), 0.75f);
                L(0.73f, At.Slide, Vector3.zero, rear, new Vector3(-0.7f, -0.3f, -0.5f), 0.75f);
                L(0.80f, At.Slide, new Vector3(-0.03f, 0.02f, -0.03f), rear, new Vector3(-0.7f, -0.3f, -0.5f), 0.6f);
                LRest(0.95f);
                // The slide is held at 1 from the start until 0.77 and is back at 0 by 0.79.
                Slide.Add(0, 1).Add(0.73f, 1).Add(0.77f, 1).Add(0.79f, 0);
                Tilt.Add(0f, 0f).Add(0.12f, 1f).Add(0.66f, 1f).Add(0.72f, 0.5f).Add(0.82f, 0.5f).Add(1f, 0f);
            }
            else
            {
                LRest(0.85f);
                Tilt.Add(0f, 0f).Add(0.12f, 1f).Add(0.66f, 1f).Add(0.92f, 0f);
            }
        }

        // --- Belt ------------------------------------------------------------------

        void Belt(WeaponRig rig)
        {
            // The cover opens from 0.10 to 0.20 and closes from 0.72 to 0.80, around the belt swap
            // between 0.28 and 0.64.
            var slot = new Vector3(0.3f, 1f, 0f);
            var cover = new Vector3(0f, 0.2f, 1f);
            LRest(0f);
            L(0.10f, At.Cover, new Vector3(0f, 0.01f, 0f), cover, ElbowL, 0.6f);
            L(0.20f, At.Cover, new Vector3(0f, 0.01f, 0f), cover, ElbowL, 0.6f);
            Cover.Add(0.10f, 0).Add(0.20f, 1).Add(0.72f, 1).Add(0.80f, 0);

            L(0.28f, At.Mag, Vector3.zero, slot, ElbowL, 0.85f);
            GrabT = 0.28f; Carry1From = 0.28f; Carry1To = 0.38f;
            L(0.38f, At.Mag, new Vector3(-0.08f, -0.12f, -0.02f), slot, ElbowL, 0.85f);
            DropAt = 0.38f; HideFrom = 0.38f; HideTo = 0.48f;
            L(0.48f, At.Pouch, Vector3.zero, slot, ElbowL, 0.85f);
            Carry2From = 0.48f; Carry2To = 0.64f;
            L(0.60f, At.Mag, new Vector3(-0.03f, -0.05f, 0f), slot, ElbowL, 0.85f);
            L(0.64f, At.Mag, Vector3.zero, slot, ElbowL, 0.85f);

            L(0.72f, At.Cover, new Vector3(0f, 0.01f, 0f), cover, ElbowL, 0.4f);
            L(0.80f, At.Cover, new Vector3(0f, 0.004f, 0f), cover, ElbowL, 0.3f);
            var top = new Vector3(0f, 1f, -0.2f);
            L(0.86f, At.Slide, Vector3.zero, top, ElbowL, 0.7f);
            L(0.90f, At.Slide, new Vector3(0, 0, -0.01f), top, ElbowL, 0.7f);
            LRest(1f);
            Slide.Add(0.86f, 0).Add(0.90f, 1).Add(0.91f, 1).Add(0.93f, 0);
            Tilt.Add(0f, 0f).Add(0.10f, 1f).Add(0.84f, 1f).Add(1f, 0f);
        }

        // --- Breech ----------------------------------------------------------------

        void Breech(WeaponRig rig)
        {
            var fwd = Fwd;
            LRest(0f);
            L(0.10f, At.Slide, Vector3.zero, fwd, ElbowL, 0.8f);
            L(0.22f, At.Slide, Vector3.zero, fwd, ElbowL, 0.8f);
            // The breech opens from 0.10 to 0.22 and stays open until 0.74 while the shell is
            // swapped.
            Slide.Add(0.10f, 0).Add(0.22f, 1).Add(0.74f, 1).Add(0.80f, 0);
            /// Rigid assembly on the breech: the shell rides out with the barrel.
            MagRidesSlide = true;
            // The spent shell drops free at 0.26 and stays hidden until the pouch at 0.44.
            DropAt = 0.26f; DropFree = true; HideFrom = 0.26f; HideTo = 0.44f;
            L(0.40f, At.Pouch, Vector3.zero, fwd, ElbowL, 0.85f);
            L(0.44f, At.Pouch, Vector3.zero, fwd, ElbowL, 0.85f);
            GrabT = 0.66f; Carry2From = 0.44f; Carry2To = 0.66f;
            L(0.58f, At.Mag, new Vector3(-0.02f, 0.04f, -0.07f), fwd, ElbowL, 0.85f);
            L(0.66f, At.Mag, Vector3.zero, fwd, ElbowL, 0.85f);
            L(0.72f, At.Slide, Vector3.zero, fwd, ElbowL, 0.8f);
            L(0.80f, At.Slide, Vector3.zero, fwd, ElbowL, 0.8f);
            LRest(0.95f);
            Tilt.Add(0f, 0f).Add(0.12f, 1f).Add(0.84f, 1f).Add(1f, 0f);
        }

        // --- Tube rifle ------------------------------------------------------------

        void Bolt(WeaponRig rig, int rounds)
        {
            var top = new Vector3(0f, 0.3f, -1f);
            RRest(0f);
            // `Lift` goes up from 0.12 to 0.17, then `Slide` goes back from 0.17 to 0.23; both
            // hold until 0.80 and 0.86.
            R(0.10f, At.Slide, new Vector3(0.006f, 0.004f, 0f), top, ElbowR, 0.75f);
            Lift.Add(0.12f, 0).Add(0.17f, 1).Add(0.86f, 1).Add(0.90f, 0);
            Slide.Add(0.17f, 0).Add(0.23f, 1).Add(0.80f, 1).Add(0.86f, 0);
            R(0.24f, At.Slide, new Vector3(0.006f, 0.004f, 0f), top, ElbowR, 0.75f);
            // Rounds share the span from 0.26 to 0.78. Example: 4 rounds give step 0.13, so the
            // first round's keys are at 0.299, 0.3445 and 0.3705; the last key stays below the
            // 0.80 slide key for any count from 1 to 5.
            float s = 0.26f, e = 0.78f, step = (e - s) / rounds;
            var feed = new Vector3(0f, -0.4f, -1f);
            for (int i = 0; i < rounds; i++)
            {
                float t0 = s + i * step;
                R(t0 + step * 0.30f, At.Pouch, new Vector3(0.06f, 0f, 0f), feed, ElbowR, 0.9f);
                R(t0 + step * 0.65f, At.Port, new Vector3(0.006f, 0.02f, 0f), feed, ElbowR, 0.6f);
                R(t0 + step * 0.85f, At.Port, new Vector3(0.002f, 0.004f, 0f), feed, ElbowR, 0.6f);
            }
            R(0.80f, At.Slide, new Vector3(0.006f, 0.004f, 0f), top, ElbowR, 0.75f);
            R(0.90f, At.Slide, new Vector3(0.006f, 0.004f, 0f), top, ElbowR, 0.75f);
            RRest(1f);
            Tilt.Add(0f, 0f).Add(0.10f, 1f).Add(0.90f, 1f).Add(1f, 0f);
        }

        // --- Rocket tubes ----------------------------------------------------------

        void Rocket(WeaponRig rig)
        {
            // A rocket with no twist turns uses `RocketPush` instead.
            if (rig.TwistTurns <= 0f) { RocketPush(rig); return; }   /// the push-in tube has its own line
            var fwd = Fwd;
            // `ElbowL` turned 65 degrees about forward; the elbow hint alternates between it and
            // `ElbowL` while the round is seated.
            var twist = Quaternion.AngleAxis(65f, Fwd) * ElbowL;
            LRest(0f);
            // Hidden from the start until the pouch at 0.36.
            HideFrom = 0f; HideTo = 0.36f;
            L(0.30f, At.Pouch, Vector3.zero, fwd, ElbowL, 0.85f);
            L(0.36f, At.Pouch, Vector3.zero, fwd, ElbowL, 0.85f);
            GrabT = 0.70f; Carry2From = 0.36f; Carry2To = 0.77f;
            L(0.52f, At.Mag, new Vector3(-0.06f, -0.12f, 0.30f), fwd, ElbowL, 0.85f);
            L(0.60f, At.Mag, new Vector3(0f, 0f, 0.24f), fwd, ElbowL, 0.85f);
            L(0.70f, At.Mag, new Vector3(0f, 0f, 0.02f), fwd, ElbowL, 0.85f);
            L(0.77f, At.Mag, new Vector3(0f, 0f, 0.008f), fwd, twist, 0.95f);
            L(0.82f, At.Mag, new Vector3(0f, 0f, 0.004f), fwd, ElbowL, 0.6f);
            L(0.89f, At.Mag, Vector3.zero, fwd, twist, 0.95f);
            LRest(0.97f);
            Tilt.Add(0f, 0f).Add(0.14f, 1f).Add(0.88f, 1f).Add(1f, 0f);
        }

        void RocketPush(WeaponRig rig)
        {
            var push = Fwd;
            var from = new Vector3(-0.5f, -0.75f, 0.45f);
            LRest(0f);
            HideFrom = 0f; HideTo = 0.34f;
            L(0.28f, At.Pouch, Vector3.zero, push, ElbowL, 0.6f);
            L(0.34f, At.Pouch, Vector3.zero, push, ElbowL, 0.92f);
            GrabT = 0.80f; Carry2From = 0.34f; Carry2To = 0.80f;
            L(0.50f, At.Mag, new Vector3(-0.08f, -0.06f, 0.42f), push, ElbowL, 0.92f);
            L(0.60f, At.Mag, new Vector3(0f, 0.004f, 0.26f), push, ElbowL, 0.92f);
            L(0.72f, At.Mag, new Vector3(0f, 0f, 0.03f), push, ElbowL, 0.92f);
            L(0.80f, At.Mag, Vector3.zero, push, from, 0.7f);
            L(0.84f, At.Mag, new Vector3(0, 0.01f, 0.03f), push, from, 0.5f);
            LRest(0.97f);
            // The tilt overshoots to 1.06 at 0.81, right after the grab at 0.80.
            Tilt.Add(0f, 0f).Add(0.16f, 1f).Add(0.79f, 1f).Add(0.81f, 1.06f).Add(0.86f, 1f).Add(1f, 0f);
        }

        // --- Crossbow --------------------------------------------------------------

        void Crossbow(WeaponRig rig)
        {
            Vector3 Pull(Vector3 hook, float u) =>
                Vector3.Lerp(hook, new Vector3(hook.x * 0.7f, 0.012f, 0f), u);   /// into the catch along the string, not across it
            var e = rig.Eject;
            // Without rig string tips, the tips are placed at x = ±0.29 and z = 0.30, at the
            // height of `Eject`.
            var tipL = rig.StringTipL != Vector3.zero ? rig.StringTipL : new Vector3(-0.29f, e.y, 0.30f);
            var tipR = rig.StringTipR != Vector3.zero ? rig.StringTipR : new Vector3(0.29f, e.y, 0.30f);
            /// A point on the string between its middle and the tip on the side of `x`.
            Vector3 OnSlack(float x)
            {
                var tip = x < 0 ? tipL : tipR; var mid = (tipL + tipR) * 0.5f;
                // Example: tips at ±0.29 and x = -0.05 give f = 0.05 / 0.29, about 0.17, of the
                // way from the middle to the left tip.
                float f = Mathf.Abs(x) / Mathf.Max(0.01f, Mathf.Abs(tip.x - mid.x));
                return Vector3.Lerp(mid, tip, f);
            }
            float gap = 0.05f;
            // The two grip points, 0.05 either side of the middle, taken relative to `rig.Eject`.
            Vector3 gL = OnSlack(-gap) - e, gR = OnSlack(gap) - e;
            Vector3 thumbL = new Vector3(1f, 0.15f, 0.10f), thumbR = new Vector3(-1f, 0.15f, 0.10f);
            Vector3 elbowL = new Vector3(-0.5f, -0.4f, -0.8f), elbowR = new Vector3(0.5f, -0.4f, -0.8f);

            LRest(0f);
            // The right hand rests until 0.05, so it reaches the string just after the left.
            RRest(0.05f);
            L(0.11f, At.Port, gL + new Vector3(0f, 0.035f, 0.025f), thumbL, elbowL, 0.5f);
            R(0.12f, At.Port, gR + new Vector3(0f, 0.035f, 0.025f), thumbR, elbowR, 0.5f);
            L(StringHookAt, At.Port, gL, thumbL, elbowL, 0.95f);   /// the hand meets the string where it hangs
            R(StringHookAt, At.Port, gR, thumbR, elbowR, 0.95f);
            L(0.25f, At.Port, Pull(gL, 0.12f), thumbL, elbowL, 0.97f);
            R(0.25f, At.Port, Pull(gR, 0.12f), thumbR, elbowR, 0.97f);
            L(0.37f, At.Port, Pull(gL, 0.78f), thumbL, elbowL, 0.97f);
            R(0.37f, At.Port, Pull(gR, 0.78f), thumbR, elbowR, 0.97f);
            L(0.46f, At.Port, Pull(gL, 1f), thumbL, elbowL, 0.97f);   /// caught
            R(0.46f, At.Port, Pull(gR, 1f), thumbR, elbowR, 0.97f);
            L(0.52f, At.Port, Pull(gL, 1f) + new Vector3(-0.01f, 0.04f, 0.01f), thumbL, elbowL, 0.4f);
            R(0.52f, At.Port, Pull(gR, 1f) + new Vector3(0.01f, 0.04f, 0.01f), thumbR, elbowR, 0.4f);
            // The right hand lets go at 0.6 while the left goes on to fetch the bolt.
            RRest(0.6f);

            // The bolt stays hidden until the pouch at 0.64 and is carried to the weapon by 0.88.
            HideFrom = 0f;
            HideTo = 0.64f;
            L(0.60f, At.Pouch, new Vector3(0f, 0.03f, 0f), Fwd, ElbowL, 0.6f);
            L(0.64f, At.Pouch, Vector3.zero, Fwd, ElbowL, 0.9f);
            GrabT = 0.88f; Carry2From = 0.64f; Carry2To = 0.88f;
            L(0.75f, At.Mag, new Vector3(-0.01f, 0.07f, 0.07f), Fwd, ElbowL, 0.9f);
            L(0.82f, At.Mag, new Vector3(0f, 0.01f, 0.045f), Fwd, ElbowL, 0.9f);
            L(0.88f, At.Mag, Vector3.zero, Fwd, ElbowL, 0.9f);
            LRest(1f);
            // A short overshoot to 1.08 follows the catch at 0.46, then the tilt drops to 0.35 for
            // loading.
            Tilt.Add(0f, 0f).Add(0.15f, 1f).Add(0.46f, 1f).Add(0.485f, 1.08f).Add(0.53f, 1f)
                .Add(0.66f, 0.35f).Add(0.88f, 0.30f).Add(1f, 0f);
        }

        /// --- Evaluation ------------------------------------------------------------

        public static HandTarget Sample(List<Key> keys, float t, AnchorOf anchor)
        {
            // Before the first key the target is that key's pose at weight 0, or None when it is a
            // rest.
            if (keys.Count == 0) return HandTarget.None;
            if (t <= keys[0].T) return Pose(keys[0], anchor, 0);
            for (int i = 1; i < keys.Count; i++)
            {
                if (t > keys[i].T) continue;
                var a = keys[i - 1]; var b = keys[i];
                // Keys with equal times give w = 1, which jumps straight to the later key.
                float w = Ease.InOutSine(b.T > a.T ? (t - a.T) / (b.T - a.T) : 1f);
                // Between two rests there is no target; next to one rest the other key's pose
                // fades in or out by weight alone, with position fixed on that key.
                if (a.A == At.Rest && b.A == At.Rest) return HandTarget.None;
                if (a.A == At.Rest) return Pose(b, anchor, w);
                if (b.A == At.Rest) return Pose(a, anchor, 1f - w);
                // Between two targets, position, rotation and curl blend at full weight.
                var pa = Pose(a, anchor, 1f); var pb = Pose(b, anchor, 1f);
                return new HandTarget {
                    Pos = Vector3.Lerp(pa.Pos, pb.Pos, w),
                    Rot = Quaternion.Slerp(pa.Rot, pb.Rot, w),
                    Curl = Mathf.Lerp(pa.Curl, pb.Curl, w),
                    Radius = 0.018f,
                    Weight = 1f,
                };
            }
            // After the last key the hand holds it, unless that key is a rest.
            var last = keys[keys.Count - 1];
            return last.A == At.Rest ? HandTarget.None : Pose(last, anchor, 1f);
        }

        static HandTarget Pose(Key k, AnchorOf anchor, float weight)
        {
            if (k.A == At.Rest) return HandTarget.None;
            var pos = anchor(k.A) + k.Off;
            var fwd = k.Thumb.normalized;
            // Removes from `Elbow` its part along the forward axis; when they are parallel, the
            // cross product with world right supplies the up axis instead.
            var up = k.Elbow - fwd * Vector3.Dot(k.Elbow, fwd);
            if (up.sqrMagnitude < 1e-6f) up = Vector3.Cross(fwd, Vector3.right);
            return new HandTarget {
                Pos = pos,
                Rot = Quaternion.LookRotation(fwd, up.normalized),
                Curl = k.Curl,
                Radius = 0.018f,
                Weight = weight,
            };
        }

        /// <summary>
        /// Time and value pairs kept in insertion order, so points must be added in ascending time.
        /// With no points `At` gives 0; before the first point it gives the first value and after
        /// the last the last value; equal times jump to the later value.
        /// </summary>
        public sealed class Curve
        {
            readonly List<Vector2> _k = new List<Vector2>();
            public Curve Add(float t, float v) { _k.Add(new Vector2(t, v)); return this; }
            public bool Empty => _k.Count == 0;
            public float At(float t)
            {
                if (_k.Count == 0) return 0;
                if (t <= _k[0].x) return _k[0].y;
                for (int i = 1; i < _k.Count; i++)
                    if (t <= _k[i].x) { var a = _k[i - 1]; var b = _k[i];
                        float u = b.x > a.x ? (t - a.x) / (b.x - a.x) : 1f;
                        return Mathf.Lerp(a.y, b.y, Ease.InOutSine(u)); }
                return _k[_k.Count - 1].y;
            }
        }
    }
}
