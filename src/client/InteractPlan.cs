/*
 * Plans one hand interaction with a prop, door or wreck part. Create takes the interaction info,
 * the structure, its transform and the body's position and yaw. It picks grab points, a normal, an
 * across axis and a Contact shape, in either world space or the frame of the door, part or lid.
 * Times then sets the Grab, optional swing, Release and End seconds, and the caller reads
 * everything against the clock T, which Tick advances. SolveBody places the body once from the
 * world grab points, and Body, ContactW, LookPoint and LookWeight give per-moment results. Every
 * motion except PickUp, PickUpHeavy and SackNudge counts as Simple, which collapses its timeline
 * and zeroes its hand offset (Keypad excepted) and its body weight.
 */
using System;
using UnityEngine;
using GaldaLix.Shared;

namespace GaldaLix.Client
{
    /// What the hands meet during an interaction, where on the thing, and under what timing. The
    /// grab points, hand shape, timeline and body stance for one interaction.
    public sealed class InteractPlan
    {
        /// <summary>
        /// Seconds allowed after End before Done turns true; Body also spans its ease-out to End
        /// plus Settle, and the Point pre-grip pose passes the same value to FingerPose.Of.
        /// </summary>
        public const float Settle = 0.35f;
        /// <summary>
        /// Distance, multiplied by body scale, that SolveBody stands the body out from a surface
        /// along its horizontal normal.
        /// </summary>
        public const float StandOff = 0.52f;
        /// <summary>
        /// How far a palm sits off a face: the door face offset is pitch times this, a panel grab
        /// is pushed back along the normal by it, and SolveBody adds PalmDepth times scale squared
        /// under its reach square root.
        /// </summary>
        public const float PalmDepth = 0.03f;
        /// <summary>
        /// Chosen in Create; the Rot and Fingers switches, and the lever and hook branches of Act,
        /// key on it.
        /// </summary>
        public enum Contact { Hook, Bar, Palm, PalmUp, Pinch, Heavy, Point, Open, Lever }

        /// <summary>
        /// Copy of Create's info; Motion reads through it.
        /// </summary>
        public InteractInfo Info;
        public InteractMotion Motion => Info.Motion;
        /// <summary>
        /// Any Info.Hand other than Left enables the right hand, and any other than Right enables
        /// the left, so every other value uses both.
        /// </summary>
        public bool UseRight;
        public bool UseLeft;

        /// Grab points and normal. World space when Space is null; a door is tracked in its own
        /// frame so it can be animated without re-deciding anything.
        public Transform Space;
        /// <summary>
        /// Open amount the door or part starts from: 1 when open, 0 when shut.
        /// </summary>
        public float SwingFrom;
        public Contact Shape;
        /// <summary>
        /// PlanePoint, PlaneN and Surface are written only by SolveBody, and the plane fields only
        /// when Surface is true.
        /// </summary>
        public Vector3 PlanePoint;
        public Vector3 PlaneN;
        public bool Surface;
        /// <summary>
        /// When true, the grab points live in the lid's frame, and _boxR, _boxL and _boxN keep the
        /// world copies taken before that conversion.
        /// </summary>
        public bool HasLid;
        /// <summary>
        /// World grab points and normal at the box itself; LidOpen aims the hand into the box from
        /// them while the lid frame moves.
        /// </summary>
        Vector3 _boxR, _boxL, _boxN;
        /// <summary>
        /// Grab points in Space's local frame, or in world space when Space is null; PointW
        /// converts them on every read.
        /// </summary>
        Vector3 _pR, _pL;
        /// <summary>
        /// Normal pointing out from the thing toward the body, in the same space as the grab
        /// points.
        /// </summary>
        Vector3 _n;
        /// <summary>
        /// Direction across the contact, starting as the body's right; Keypad flips it to run along
        /// b.Right.
        /// </summary>
        Vector3 _axis;
        Vector3 _releaseR, _releaseL;
        bool _releasedR, _releasedL;
        /// <summary>
        /// Four decimal digits of this are keyed when there are no live presses, and seed modulo 7
        /// offsets the Rummage phase.
        /// </summary>
        int _seed;

        // Timeline seconds.
        public float Grab;
        /// <summary>
        /// A value of -1 means no swing; Swings tests for zero or more, and Times keeps that test
        /// meaningful after its overrides.
        /// </summary>
        public float SwingStart = -1f;
        public float SwingLen;
        public float Release;
        public float End;
        /// <summary>
        /// Seconds since the plan began; only Tick moves it, and nothing clamps it.
        /// </summary>
        public float T;
        /// <summary>
        /// For example, an unwalked PickUp has End 1.45, so Done turns true once T passes 1.8.
        /// </summary>
        public bool Done => T > End + Settle;
        public bool Swings => SwingStart >= 0f;

        // Body placement, solved by SolveBody.
        public Vector3 ApproachV;
        /// <summary>
        /// Distance stepped along StepDir, from zero to 0.8 times scale.
        /// </summary>
        public float Approach;
        /// <summary>
        /// Drop, Lean (in degrees) and BackShift come from SolveBody's grid search; Lean is the
        /// torso tilt and BackShift its forward shoulder term.
        /// </summary>
        public float Drop;
        public float Lean;
        public float BackShift;
        public Vector3 FaceDir;
        /// <summary>
        /// Points forward until SolveBody sets it toward the anchor.
        /// </summary>
        public Vector3 StepDir = Vector3.forward;
        /// <summary>
        /// Body reads only its sign, leaning back for negative and forward for positive.
        /// </summary>
        public float SwingStep;
        /// <summary>
        /// Simple covers every motion but these three, door, lid, keypad and panel motions
        /// included.
        /// </summary>
        public bool Simple => Motion != InteractMotion.PickUp && Motion != InteractMotion.PickUpHeavy && Motion != InteractMotion.SackNudge;

        /// <summary>
        /// Ramps from 0 to 1 over 0.38 s starting 0.02 s after Grab, then back to 0 over 0.3 s
        /// after End; at T equal to Grab plus 0.21 it is 0.5.
        /// </summary>
        public float LidOpenAmount => Mathf.Clamp01((T - Grab - 0.02f) / 0.38f) * (1f - Mathf.Clamp01((T - End) / 0.3f));

        /// Advances the plan's clock.
        public void Tick(float dt)
        {
            // A negative dt would run the clock back, since nothing guards it.
            T += dt;
        }

        /// A live keypad digit. The hand moves to the pressed key, and the release is pushed back
        /// so the press still lands.
        public void Press(int digit)
        {
            // The earlier digit counts only if a live press already happened; the first press
            // records -1, which Act's Key turns into the 5 key and gives a head start.
            _prevDigit = _live ? _liveDigit : -1;
            _live = true;
            // Digits outside 0 to 9 are clamped rather than rejected.
            _liveDigit = Mathf.Clamp(digit, 0, 9);
            _pressAt = T;
            // The press needs 0.55 s after the later of now and Grab. Release only ever moves
            // later: at T 1.3 with Grab 0.25 and Release 1.25, Release becomes 1.85 and End 2.27.
            float strike = Mathf.Max(T, Grab) + 0.55f;
            if (Release < strike)
            {
                Release = strike;
                End = Release + 0.42f;
            }
        }

        /// <summary>
        /// lid is used only for LidOpen, where it becomes Space so the grip rides the moving lid.
        /// seed drives the automatic keypad digits and the Rummage phase.
        /// </summary>
        public static InteractPlan Create(in InteractInfo info, Structure s, Transform go, Vector3 bodyPos, float bodyYaw, int seed, Transform lid = null)
        {
            var p = new InteractPlan { Info = info, _seed = seed };
            p.UseRight = info.Hand != InteractHand.Left;
            p.UseLeft = info.Hand != InteractHand.Right;

            Vector3 at = new(info.X, info.Y, info.Z);
            // Interaction.Dir gives the forward direction (fx, fz) for the yaw; right is (fz,
            // -fx), forward turned a quarter clockwise seen from above, so forward (0,0,1) gives
            // right (1,0,0).
            Interaction.Dir(bodyYaw, out float fx, out float fz);
            Vector3 fwd = new(fx, 0f, fz);
            Vector3 right = new(fz, 0f, -fx);
            Vector3 toMe = bodyPos - at; toMe.y = 0f;
            // If the body stands almost on the point, the flat direction is undefined, so the
            // reverse of forward stands in for it.
            Vector3 n = toMe.sqrMagnitude > 0.0001f ? toMe.normalized : -fwd;   // out from the thing, toward me
            p._n = n;
            p._axis = right;

            // Records whether any branch set Space; the generic branch may leave Space unset on
            // purpose.
            bool spaced = false;
            float hx, hy, hz;
            // Building doors, but only for door motions, Keypad and TakeDown; the handle, keypad
            // and plane are then expressed in the door's own frame.
            if (s != null && go != null && StructureDefs.IsDoor(s.Kind)
                && (Interaction.IsDoorMotion(info.Motion) || info.Motion == InteractMotion.Keypad || info.Motion == InteractMotion.TakeDown))
            {
                // Shutting motions start fully open, DoorLocked, Keypad and TakeDown start from
                // the door's current state, and opening motions start shut.
                float aOpen = info.Motion == InteractMotion.DoorShutPush || info.Motion == InteractMotion.DoorShutPull ? 1f
                            : info.Motion == InteractMotion.DoorLocked || info.Motion == InteractMotion.Keypad || info.Motion == InteractMotion.TakeDown ? (s.Open ? 1f : 0f) : 0f;
                // pitch becomes the local z of the normal and scales hz and PalmDepth, so its sign
                // picks which face of the panel is worked.
                float pitch = Interaction.DoorFace(s, aOpen, bodyPos.x, bodyPos.z);
                if (info.Motion == InteractMotion.Keypad) Interaction.KeypadLocal(out hx, out hy, out hz);
                else Interaction.DoorHandleLocal(s.Kind, out hx, out hy, out hz);
                p._n = new Vector3(0f, 0f, pitch);
                p._axis = Vector3.right;
                // Local z of a point PalmDepth off the panel's centre plane on the pitch side.
                float face = pitch * PalmDepth;
                // Two flat palms at a fixed height, 1.25 for a shove and 1.1 for a take-down. The
                // shove is centred 0.27 short of the handle's x, with the left hand 6 cm lower.
                if (info.Motion == InteractMotion.DoorShove || info.Motion == InteractMotion.TakeDown)
                {
                    float top = info.Motion == InteractMotion.TakeDown ? 1.1f : 1.25f;
                    float z = face;
                    float x = info.Motion == InteractMotion.TakeDown ? 0f : hx - 0.27f;
                    // HandSide keeps each hand on its own side. With the door's x along the body's
                    // right, the right hand goes to x plus 0.2 and the left to x minus 0.2.
                    p._pR = new Vector3(x + 0.2f * HandSide(go, right, true), top, z);
                    p._pL = new Vector3(x + 0.2f * HandSide(go, right, false), top - (info.Motion == InteractMotion.DoorShove ? 0.06f : 0f), z);
                }
                else
                {
                    // Both hands share the handle point, with its depth mirrored to the worked
                    // face.
                    p._pR = new Vector3(hx, hy, pitch * hz);
                    p._pL = new Vector3(hx, hy, pitch * hz);
                }
                // Keypad gives Point, shove and take-down give Palm, armored doors a Bar, metal
                // doors a Lever, and any other door a Hook.
                p.Shape = info.Motion == InteractMotion.Keypad ? Contact.Point
                        : info.Motion == InteractMotion.DoorShove || info.Motion == InteractMotion.TakeDown ? Contact.Palm
                        : s.Kind == StructureKind.ArmoredDoor ? Contact.Bar
                        : s.Kind == StructureKind.MetalDoor ? Contact.Lever : Contact.Hook;
                // Shoving a door shut that is not armored is a flat palm against the panel.
                if (info.Motion == InteractMotion.DoorShutPush && s.Kind != StructureKind.ArmoredDoor)
                {
                    p.Shape = Contact.Palm;
                    // The palm goes 5 cm toward local negative x and 8 cm above the handle, at the
                    // face depth.
                    p._pR = new Vector3(hx - 0.05f, hy + 0.08f, face);
                    p._pL = new Vector3(hx - 0.05f, hy + 0.08f, face);
                }
                spaced = true;
                p.SwingFrom = aOpen;
                p.Space = go;
            }
            else if (s != null && go != null && Wrecks.IsPart(s.Kind) && Interaction.PartHandleLocal(s, out hx, out hy, out hz) && info.Motion != InteractMotion.Rummage)
            {
                p.Space = go;
                spaced = true;
                // Only the box's vertical range and the flipped flag are used here.
                Interaction.PartBox(s, out float y0, out float y1, out _, out _, out _, out _, out bool flipped);
                if (Wrecks.IsDoor(s.Kind))
                {
                    // Both hands take the same point on the panel.
                    p._n = new Vector3(flipped ? -1f : 1f, 0f, 0f);
                    p._axis = Vector3.forward;
                    p._pR = new Vector3(hx, hy, hz);
                    p._pL = new Vector3(hx, hy, hz);
                    p.Shape = info.Motion == InteractMotion.CarDoorShut ? Contact.Palm : Contact.PalmUp;
                    if (info.Motion == InteractMotion.CarDoorShut)
                    {
                        // Shutting puts the palm 3 cm back against the normal and 6 cm higher than
                        // the handle.
                        p._pR = new Vector3(hx - p._n.x * 0.03f, hy + 0.06f, hz);
                        p._pL = new Vector3(hx - p._n.x * 0.03f, hy + 0.06f, hz);
                    }
                }
                else
                {
                    p._n = Vector3.up;
                    p._axis = Vector3.right;
                    // Hands spread by 32 percent of the box's height, capped at 0.32. A height of
                    // 0.5 gives 0.16, and 1.2 gives 0.384, which is capped to 0.32.
                    float off = Mathf.Min(0.32f, (y1 - y0) * 0.32f);
                    p._pR = new Vector3(hx + off * HandSide(go, right, true), hy, hz);
                    p._pL = new Vector3(hx + off * HandSide(go, right, false), hy, hz);
                    // A single hand takes the handle itself.
                    if (!p.UseRight || !p.UseLeft)
                    {
                        Vector3 lip = new(hx, hy, hz);
                        p._pL = lip; p._pR = lip;
                    }
                    p.Shape = info.Motion == InteractMotion.TrunkShut ? Contact.Palm : Contact.PalmUp;
                    // An upturned palm drops 3.5 cm and shifts 3.5 cm along local z toward the
                    // side of hz; a flat palm only drops 3 cm.
                    Vector3 lidStand = p.Shape == Contact.PalmUp ? new Vector3(0f, -0.035f, Mathf.Sign(hz) * 0.035f) : new Vector3(0f, -0.03f, 0f);
                    p._pR = p._pR + lidStand;
                    p._pL = p._pL + lidStand;
                }
                p.SwingFrom = s.Open ? 1f : 0f;
            }
            else
            {
                // Half the gap between hands, per motion; zero puts both hands on the one point.
                float spread = info.Motion == InteractMotion.Rummage || info.Motion == InteractMotion.CabinSearch ? 0.13f : info.Motion == InteractMotion.LidOpen ? 0.21f : info.Motion == InteractMotion.PickUpHeavy ? 0.17f : 0f;
                if (info.Motion == InteractMotion.PickUpHeavy && s != null && s.Solid != null)
                    spread = Mathf.Max(0.08f, Mathf.Abs(Vector3.Dot(new Vector3((s.Solid.X1 - s.Solid.X0) * 0.5f, 0f, (s.Solid.Z1 - s.Solid.Z0) * 0.5f), new Vector3(Mathf.Abs(right.x), 0f, Mathf.Abs(right.z)))) - 0.018f);
                // A single working hand takes the point itself.
                if (!p.UseRight || !p.UseLeft) spread = 0f;
                Vector3 gr = at + right * spread, gl = at - right * spread;
                if (info.Motion == InteractMotion.LidOpen && s != null && s.Solid != null)
                {
                    // A lid is gripped along its side facing out from the box's centre.
                    Solid sol = s.Solid;
                    // The centre is taken at the grab height, so up is the horizontal direction
                    // from the box's centre to the grab.
                    Vector3 center = new((sol.X0 + sol.X1) * 0.5f, at.y, (sol.Z0 + sol.Z1) * 0.5f);
                    Vector3 up = at - center; up.y = 0f;
                    Vector3 upN = up.sqrMagnitude > 0.0001f ? up.normalized : n;
                    Vector3 rightN = Vector3.Cross(Vector3.up, upN);
                    // The across direction is flipped to agree with the body's right, so the right
                    // hand stays on the right whatever side of the box is used.
                    if (Vector3.Dot(rightN, right) < 0f) rightN = -rightN;
                    // Each grip sits 1.5 cm out past the edge and 2.5 cm below it.
                    gr = at + rightN * spread + upN * 0.015f - Vector3.up * 0.025f;
                    gl = at - rightN * spread + upN * 0.015f - Vector3.up * 0.025f;
                    p._n = upN; p._axis = rightN;
                }
                else if (info.Motion == InteractMotion.Panel && s != null && s.Solid != null && at.y >= s.Solid.Y1 - 0.08f)
                    p._n = Vector3.up;
                if (info.Motion == InteractMotion.Panel)
                {
                    // The palm starts behind the plane so the contact reads as against the face.
                    gr -= p._n * PalmDepth; gl -= p._n * PalmDepth;
                }
                else if (info.Motion is InteractMotion.PickUp or InteractMotion.Rummage or InteractMotion.PickUpHeavy)
                    p._n = Vector3.up;
                p._pR = gr; p._pL = gl;
                p.Shape = info.Motion == InteractMotion.Panel ? Contact.Palm
                    : info.Motion == InteractMotion.LidOpen ? Contact.PalmUp
                    : info.Motion == InteractMotion.PickUpHeavy ? Contact.Heavy
                    : info.Motion == InteractMotion.PickUp ? Contact.Pinch : Contact.Open;
                // A heavy lift grips 5 cm lower than the hold point.
                if (info.Motion == InteractMotion.PickUpHeavy) { p._pR += Vector3.down * 0.05f; p._pL += Vector3.down * 0.05f; }
                if (info.Motion == InteractMotion.LidOpen && lid != null)
                {
                    p.HasLid = true;
                    // World copies are saved before conversion, because the lid-frame points move
                    // with the lid and Act needs fixed box positions.
                    p._boxR = p._pR; p._boxL = p._pL;
                    p._boxN = p._n;
                    p.Space = lid;
                    p._pR = lid.InverseTransformPoint(p._pR);
                    p._pL = lid.InverseTransformPoint(p._pL);
                    p._n = lid.InverseTransformDirection(p._n);
                    p._axis = lid.InverseTransformDirection(p._axis);
                    spaced = true;
                }
                else if (go != null && info.Motion != InteractMotion.PickUp && info.Motion != InteractMotion.PickUpHeavy && info.Motion != InteractMotion.SackNudge)
                {
                    p.Space = go;
                    p._pR = go.InverseTransformPoint(p._pR);
                    p._pL = go.InverseTransformPoint(p._pL);
                    p._n = go.InverseTransformDirection(p._n);
                    p._axis = go.InverseTransformDirection(p._axis);
                    spaced = true;
                }
            }
            // Any plan whose points were not converted reads them as world space.
            if (!spaced) p.Space = null;

            // Timeline clock comes from the flat distance to the grab point.
            p.Times(Vector3.Distance(Flat(bodyPos), Flat(p.PointW(p.UseRight))));
            return p;
        }

        /// <summary>
        /// Drops height so distances and directions stay horizontal.
        /// </summary>
        static Vector3 Flat(Vector3 v) { return new Vector3(v.x, 0f, v.z); }

        /// +1 or -1: which direction along the prop's local x the given hand works when the body
        /// faces it.
        static float HandSide(Transform go, Vector3 bodyRight, bool rightHand)
        {
            // Compares the prop's x with the body's right: +1 when they agree within 90 degrees,
            // else -1, and the left hand gets the opposite.
            float along = Vector3.Dot(go.right, bodyRight) >= 0f ? 1f : -1f;
            return rightHand ? along : -along;
        }

        /// <summary>
        /// Fills Grab, SwingStart, SwingLen, Release and End for the motion, then shifts them all
        /// by the walk delay.
        /// </summary>
        void Times(float dist)
        {
            // A farther thing takes a little longer to reach.
            float walk = Mathf.Clamp01((dist - 0.7f) / 1.2f) * 0.18f;
            switch (Motion)
            {
                case InteractMotion.PickUp: Grab = 0.55f; Release = 0.55f + 0.5f; End = Release + 0.4f; break;
                case InteractMotion.PickUpHeavy: Grab = 0.72f; Release = Grab + 1.05f; End = Release + 0.45f; break;
                // For swinging motions, Release falls partway through the swing. DoorPull releases
                // at 0.58 plus 0.72 times 0.62, about 1.026 s, and ends 0.45 s later.
                case InteractMotion.DoorPull: Grab = 0.42f; SwingStart = 0.58f; SwingLen = 0.62f; Release = SwingStart + SwingLen * 0.72f; End = Release + 0.45f; break;
                case InteractMotion.DoorPush: Grab = 0.42f; SwingStart = 0.58f; SwingLen = 0.55f; Release = SwingStart + SwingLen * 0.62f; End = Release + 0.45f; break;
                case InteractMotion.DoorShutPull: Grab = 0.42f; SwingStart = 0.48f; SwingLen = 0.55f; Release = SwingStart + SwingLen * 0.75f; End = Release + 0.42f; break;
                case InteractMotion.DoorShutPush: Grab = 0.42f; SwingStart = 0.47f; SwingLen = 0.5f; Release = SwingStart + SwingLen * 0.6f; End = Release + 0.42f; break;
                case InteractMotion.DoorShove: Grab = 0.46f; SwingStart = 0.56f; SwingLen = 0.78f; Release = SwingStart + SwingLen * 0.55f; End = Release + 0.45f; break;
                case InteractMotion.DoorLocked: Grab = 0.42f; Release = 1.04f; End = Release + 0.4f; break;
                case InteractMotion.Keypad: Grab = 0.45f; Release = Grab + 1.15f; End = Release + 0.42f; break;
                // LidOpen fixes End at 2.65, 0.42 s after its Release of 2.23.
                case InteractMotion.LidOpen: Grab = 0.48f; Release = Grab + 1.75f; End = 2.65f; break;
                case InteractMotion.Rummage: Grab = 0.5f; Release = Grab + 1.45f; End = Release + 0.42f; break;
                case InteractMotion.CarDoor: Grab = 0.45f; SwingStart = 0.59f; SwingLen = 0.72f; Release = SwingStart + SwingLen * 0.78f; End = Release + 0.42f; break;
                case InteractMotion.CarDoorShut: Grab = 0.42f; SwingStart = 0.46f; SwingLen = 0.42f; Release = SwingStart + SwingLen * 0.8f; End = Release + 0.42f; break;
                case InteractMotion.Hood: Grab = 0.55f; SwingStart = 0.65f; SwingLen = 0.85f; Release = SwingStart + SwingLen * 0.92f; End = Release + 0.5f; break;
                case InteractMotion.Trunk: Grab = 0.5f; SwingStart = 0.58f; SwingLen = 0.72f; Release = SwingStart + SwingLen * 0.85f; End = Release + 0.42f; break;
                // The trunk's swing begins before the hand arrives.
                case InteractMotion.TrunkShut: SwingStart = 0.12f; SwingLen = 1f; Grab = 0.65f; Release = SwingStart + SwingLen * 0.95f; End = Release + 0.42f; break;
                case InteractMotion.CabinSearch: Grab = 0.6f; Release = Grab + 1.5f; End = Release + 0.45f; break;
                case InteractMotion.Panel: Grab = 0.45f; Release = Grab + 0.38f; End = Release + 0.4f; break;
                case InteractMotion.TakeDown: Grab = 0.5f; Release = Grab + 0.5f; End = Release + 0.4f; break;
                case InteractMotion.SackNudge: Grab = 0.22f; Release = Grab + 0.1f; End = Release + 0.25f; break;
                default: Grab = 0.45f; Release = Grab + 0.4f; End = Release + 0.4f; break;
            }

            // For Simple motions the values above are replaced, and only whether SwingStart was
            // set survives. That turns the swing into 0.3 s starting at Grab.
            if (Simple)
            {
                // The simple moves use a short fixed timeline and no walk.
                walk = 0f;
                if (Motion == InteractMotion.Keypad)
                {
                    // Keypad keeps a full second of pressing: Grab 0.25, Release 1.25, End 1.5.
                    Grab = 0.25f; Release = Grab + 1f; End = Release + 0.25f;
                }
                else
                {
                    Grab = 0.2f; Release = 0.26f; End = 0.45f;
                }
                if (SwingStart >= 0f)
                {
                    SwingStart = Grab;
                    SwingLen = 0.3f;
                }
            }

            // The walk delay is added after the overrides, so only PickUp, PickUpHeavy and
            // SackNudge are ever shifted.
            Grab += walk; Release += walk; End += walk;
            if (SwingStart >= 0f) SwingStart += walk;
        }

        /// <summary>
        /// Converts through Space on every call, so a moving door or lid carries its grab points
        /// along.
        /// </summary>
        public Vector3 PointW(bool right)
        {
            Vector3 point = right ? _pR : _pL;
            return Space != null ? Space.TransformPoint(point) : point;
        }

        /// <summary>
        /// Renormalised because a scaled Space stretches the transformed direction.
        /// </summary>
        public Vector3 NormalW => (Space != null ? Space.TransformDirection(_n) : _n).normalized;

        public Vector3 AxisW => (Space != null ? Space.TransformDirection(_axis) : _axis).normalized;

        /// <summary>
        /// World grab point plus Act's offset at the current T, with NormalW as the normal.
        /// </summary>
        public Vector3 ContactW(bool right, in BodyFrame b)
        {
            Vector3 grab = PointW(right);
            return grab + Act(right, in b, grab, NormalW, T);
        }

        /// <summary>
        /// Needs the T from before the latest Tick, and is true only on the tick that crosses Grab.
        /// With Grab 0.2, a tick from 0.19 to 0.21 reports true and the next reports false.
        /// </summary>
        public bool AtGrab(float before)
        {
            return before < Grab && T >= Grab;
        }

      /// <summary>
      /// Live keypad state, written only by Press; _live switches Act from the seed's digits to the
      /// pressed keys.
      /// </summary>
      bool _live;
      int _liveDigit = -1, _prevDigit = -1;
      float _pressAt = -1f;

      /// The hand's offset from its grab point at time t.
      Vector3 Act(bool right, in BodyFrame b, Vector3 grab, Vector3 n, float t)
      {
        // g is the time since Grab; it is clamped to zero below for Keypad, which moves before the
        // grab.
        float g = t - Grab;
        // A keypad moves the hand before the grab too.
        if (g <= 0f && Motion != InteractMotion.Keypad) return Vector3.zero;
        g = Mathf.Max(0f, g);
        // Simple motions other than Keypad get no offset, so the hand rests on its grab point.
        if (Simple && Motion != InteractMotion.Keypad) return Vector3.zero;
        Vector3 up = Vector3.up;
        switch (Motion)
        {
          case InteractMotion.DoorPush:
          case InteractMotion.DoorPull:
            if (Shape == Contact.Lever) return -up * (0.03f * Bump(g, 0.12f, SwingStart - Grab + SwingLen * 0.4f, 0.1f));
            if (Shape == Contact.Hook) return up * (0.012f * Bump(g, 0.1f, 0.5f, 0.1f)) + n * (0.01f * Bump(g, 0.1f, 0.3f, 0.1f));
            return Vector3.zero;
          case InteractMotion.DoorLocked:
            float pull = Mathf.Max(0f, Mathf.Sin(g / 0.6f * Mathf.PI * 2f)) * Mathf.Clamp01(1f - g / 0.62f);
            return n * (0.022f * pull) - (Shape == Contact.Lever ? up * (0.025f * Bump(g, 0.08f, 0.5f, 0.08f)) : Vector3.zero);
          case InteractMotion.Keypad:
            // Key columns run along the side of the keypad that faces the body.
            Vector3 across = AxisW;
            if (Vector3.Dot(across, b.Right) < 0f) across = -across;
            // Phone layout: 1 to 9 in rows of three, with 0 under 8, spaced 2.6 cm across and 2.8
            // cm down. For example 7 is column 0 and row 2, so 2.6 cm left and 1.4 cm below
            // centre, while -1 maps to 5.
            Vector3 Key(int k)
            {
                if (k < 0) k = 5;
                int col = k == 0 ? 1 : (k - 1) % 3;
                int row = k == 0 ? 3 : (k - 1) / 3;
                return across * ((col - 1) * 0.026f) - up * ((row - 1.5f) * 0.028f);
            }
            Vector3 from, to;
            float u;
            if (_live)
            {
                // A live move takes 0.3 s from the later of the press and Grab, and the first
                // press starts 0.65 along. Before Grab, u is negative and the hand holds the
                // earlier key.
                u = (t - Mathf.Max(_pressAt, Grab)) / 0.3f;
                if (_prevDigit < 0) u += 0.65f;
                from = Key(_prevDigit);
                to = Key(_liveDigit);
                if (u < 0f) { u = 0f; to = from; }
            }
            else
            {
                // Four steps of 0.28 s with a 0.182 s head start, so step 0 at g 0 already has u
                // 0.65. Step k keys the k-th decimal digit of the seed from the right, moving from
                // the digit before it.
                float d = g + 0.182f;
                int step = Mathf.Clamp((int)(d / 0.28f), 0, 3);
                u = (d - step * 0.28f) / 0.28f;
                // Without live presses the hand walks the seed's digits, lowest first.
                int div = step == 0 ? 1 : step == 1 ? 10 : step == 2 ? 100 : 1000;
                to = Key(_seed / div % 10);
                from = step == 0 ? to : Key(_seed / (div / 10) % 10);
            }
            u = Mathf.Clamp01(u);
            // The slide fills the first 40 percent of u. The press is a sine pulse over u from 0.4
            // to 0.9: the hand hovers 2.2 cm off the face, and at the peak, u 0.65, it sits 0.4 cm
            // into it.
            Vector3 slide = Vector3.Lerp(from, to, Ease.InOutSine(Mathf.Clamp01(u / 0.4f)));
            float hover = Mathf.Sin(Mathf.Clamp01((u - 0.4f) / 0.5f) * Mathf.PI);
            float hovDrop = 0.022f * (1f - hover);
            return slide + n * hovDrop - n * (0.004f * hover);
          case InteractMotion.LidOpen:
            float lift = Ease.InOutSine(Mathf.Clamp01(g / 0.38f));
            float hold = Ease.InOutSine(Mathf.Clamp01((g - 0.42f) / 0.3f));
            if (HasLid)
            {
                // The hand lifts the lid and reaches into the box through the opening.
                Vector3 seatW = (right ? _boxR : _boxL) - _boxN * 0.16f + up * 0.03f;
                return Vector3.Lerp(grab, seatW, hold) - grab + Rummage(right, in b, g - 0.6f) * hold;
            }
            return up * (0.17f * lift) - n * (0.1f * lift) + (-n * 0.16f + up * 0.03f - (up * 0.17f - n * 0.1f)) * hold + Rummage(right, in b, g - 0.6f) * hold;
          case InteractMotion.Rummage:
          case InteractMotion.CabinSearch:
            return -n * (Motion == InteractMotion.CabinSearch ? 0.08f : 0.02f) + Rummage(right, in b, g);
          case InteractMotion.Panel:
            return -n * (0.018f * Bump(g, 0.1f, 0.18f, 0.1f));
          case InteractMotion.PickUp:
            // The hand eases from the grab point to a point beside the body given by b.At, from
            // 0.06 s after Grab until Release; for PickUp that window is 0.44 s.
            float sink = Ease.InOutSine(Mathf.Clamp01((g - 0.06f) / (Release - Grab - 0.06f)));
            BodyFrame bStub = b;
            Vector3 seat = bStub.At(right ? 0.2f : -0.2f, 0.98f, 0.14f);
            return (seat - grab) * sink;
          case InteractMotion.PickUpHeavy:
            float bend = Ease.InOutSine(Mathf.Clamp01((g - 0.12f) / 0.6f));
            float rise = Ease.InOutSine(Mathf.Clamp01((g - 0.72f) / 0.3f));
            // Above the grab at 0.95 times scale over the root, pulled 35 percent of the way
            // horizontally toward a point 0.3 times scale in front of the root. The hand bends
            // down to it, then rises to the chest point after 0.72 s.
            Vector3 floorSeat = new Vector3(grab.x, b.Root.y + 0.95f * b.Scale, grab.z) + (b.Root + b.Fwd * 0.3f * b.Scale - new Vector3(grab.x, b.Root.y, grab.z)) * 0.35f;
            BodyFrame bH = b;
            Vector3 chest = bH.At(right ? 0.16f : -0.16f, 1.22f, 0.3f);
            return Vector3.Lerp(Vector3.Lerp(grab, floorSeat, bend), chest, rise) - grab;
          case InteractMotion.TakeDown:
            float pullT = Ease.InOutSine(Mathf.Clamp01((g - 0.08f) / 0.42f));
            return up * (0.07f * pullT) + n * (0.16f * pullT);
          case InteractMotion.CarDoor:
            return n * (0.015f * Bump(g, 0.06f, 0.12f, 0.08f));
          default:
            return Vector3.zero;
        }
      }

      /// Search motion in the body's frame: side to side, back and forth, and up and down.
      Vector3 Rummage(bool right, in BodyFrame b, float g)
      {
        // Faded in at the start and out at the end.
        if (g <= 0f) return Vector3.zero;
        // The window fades in over 0.25 s and out over the 0.2 s before Release.
        float rummageWindow = Mathf.Clamp01(g / 0.25f) * Mathf.Clamp01((Release - Grab - g) / 0.2f);
        // The left hand runs 2.1 radians behind the right, and the seed offsets both.
        float phase = g * 7.4f + (right ? 0f : 2.1f) + (_seed % 7);
        Vector3 side = b.Right * (0.065f * Mathf.Sin(phase * 0.55f)) + b.Fwd * (0.05f * Mathf.Cos(phase * 0.8f));
        Vector3 depth = Vector3.up * (0.035f * Mathf.Sin(phase));
        return (side + depth) * rummageWindow;
      }

      /// <summary>
      /// Eases up over rise, holds at 1 for hold, then eases down over fall; with rise 0.1, hold
      /// 0.2 and fall 0.1, t of 0.05 gives the eased half, 0.25 gives 1, and 0.45 or more gives 0.
      /// </summary>
      static float Bump(float t, float rise, float hold, float fall)
      {
        if (t <= 0f) return 0f;
        if (t < rise) return Ease.InOutSine(t / rise);
        if (t < rise + hold) return 1f;
        return 1f - Ease.InOutSine(Mathf.Clamp01((t - rise - hold) / fall));
      }

      Quaternion Rot(bool right, in BodyFrame b, Vector3 n, float t)
      {
        Vector3 up = Vector3.up;
        Vector3 r = b.Right;
        Vector3 PalmDownY() { return right ? -r : r; }
        Vector3 flat = new(n.x, 0f, n.z);
        // into is the horizontal direction into the surface, the negated flat normal, or the
        // body's forward when the normal is near vertical.
        Vector3 into = flat.sqrMagnitude > 0.0001f ? -flat.normalized : b.Fwd;
        Vector3 g;
        switch (Shape)
        {
          case Contact.Hook:
          case Contact.Lever:
            g = (into * 0.75f - up * 0.62f).normalized;
            Quaternion rot = HandFrame.Basis(PalmDownY(), g);
            if (Shape == Contact.Lever && t > Grab)
              rot = Quaternion.AngleAxis((right ? 1f : -1f) * 28f * Bump(t - Grab, 0.12f, SwingStart - Grab + SwingLen * 0.4f, 0.1f), into) * rot;
            if (Motion == InteractMotion.DoorLocked && t > Grab)
              rot = Quaternion.AngleAxis((right ? 1f : -1f) * 22f * Mathf.Max(0f, Mathf.Sin((t - Grab) / 0.6f * Mathf.PI * 2f)), into) * rot;
            return rot;
          case Contact.Bar:
            g = (into + (right ? -r : r) * 0.35f).normalized;
            return HandFrame.Basis(up, g);
          case Contact.Palm:
            if (Vector3.Dot(n, up) > 0.7f) return HandFrame.Basis(PalmDownY(), (b.Fwd - up * 0.15f).normalized);
            g = (up * 0.9f + into * 0.25f).normalized;
            return HandFrame.Basis(Vector3.ProjectOnPlane(right ? -r : r, -into).normalized, g);
          case Contact.PalmUp:
            if (Vector3.Dot(n, up) > 0.7f)
            {
              Vector3 towardBody = b.Root - PointW(right); towardBody.y = 0f;
              Vector3 na = towardBody.sqrMagnitude > 0.0001f ? -towardBody.normalized : b.Fwd;
              return HandFrame.Basis(right ? r : -r, (na + up * 0.25f).normalized);
            }
            g = (into + up * 0.3f).normalized;
            return HandFrame.Basis(right ? r : -r, g);
          case Contact.Heavy:
            g = (-up + (right ? -r : r) * 0.35f).normalized;
            return HandFrame.Basis(b.Fwd, g);
          case Contact.Point:
            g = (into - up * 0.15f).normalized;
            return HandFrame.Basis(PalmDownY(), g);
          case Contact.Pinch:
            g = (b.Fwd * 0.45f - up * 0.9f).normalized;
            return HandFrame.Basis(PalmDownY(), g);
          default:
            g = (into * 0.6f - up * 0.8f).normalized;
            return HandFrame.Basis(PalmDownY(), g);
        }
      }

      FingerPose Fingers(float t, bool right)
      {
        FingerPose grip;
        switch (Shape)
        {
          case Contact.Hook: grip = FingerPose.Of(0.62f, 0.68f, 0.72f, 0.78f, 0.45f, 1f); break;
          case Contact.Lever: grip = FingerPose.Of(0.7f, 0.76f, 0.8f, 0.84f, 0.55f, 1f); break;
          case Contact.Bar: grip = FingerPose.Power; break;
          case Contact.Palm: grip = FingerPose.Of(0.06f, 0.05f, 0.07f, 0.1f, 0.12f, 1f); break;
          case Contact.PalmUp: grip = FingerPose.Of(0.42f, 0.46f, 0.5f, 0.55f, 0.3f, 1f); break;
          case Contact.Heavy: grip = FingerPose.Of(0.55f, 0.6f, 0.62f, 0.66f, 0.4f, 1f); break;
          case Contact.Point: grip = FingerPose.Of(0.02f, 0.9f, 0.94f, 0.96f, 0.62f, 1f); break;
          case Contact.Pinch: grip = FingerPose.Pinch; break;
          default: float u = 0.5f + 0.5f * Mathf.Sin(t * 6.3f + (right ? 0f : 1.7f)); grip = FingerPose.Lerp(FingerPose.Open, FingerPose.Of(0.55f, 0.6f, 0.62f, 0.66f, 0.45f, 1f), u); break;
        }
        FingerPose half = Shape == Contact.Point ? FingerPose.Of(0.1f, 0.55f, 0.6f, 0.65f, Settle, 1f) : FingerPose.Open;
        // Fingers close over 0.14 s starting 0.09 s before Grab, then relax over 0.15 s after
        // Release.
        float grabAt = Mathf.Clamp01((t - (Grab - 0.09f)) / 0.14f);
        float letGo = Mathf.Clamp01((t - Release) / 0.15f);
        var c = FingerPose.Lerp(half, grip, Ease.InOutSine(grabAt));
        c = FingerPose.Lerp(c, FingerPose.Relaxed, letGo);
        c.Weight = 1f;
        return c;
      }

      /// Solves where the body stands, how far it drops and how far it leans so the hands can
      /// reach the grab points, and which way it steps while a door or lid swings.
      public void SolveBody(in BodyFrame b, float hipH, float shoulderH, float armLen)
      {
        // The anchor is the midpoint of both grab points, or the working hand's point when only
        // one is used.
        Vector3 anchor = (PointW(true) + PointW(false)) * 0.5f;
        if (UseRight != UseLeft) anchor = PointW(UseRight);
        Vector3 toward = anchor - b.Root; toward.y = 0f;
        float distance = toward.magnitude;
        StepDir = distance > 0.001f ? toward / distance : b.Fwd;
        // The vertical span from hip to shoulder, floored at 0.2 as the torso length.
        float width = shoulderH - hipH;
        float height = anchor.y - b.Root.y;
        bool heavy = Motion == InteractMotion.PickUpHeavy;
        float s = b.Scale;
        float torso = Mathf.Max(0.2f, width);
        // Reach is 60 percent of the arm plus 8 cm times scale. With distance 1.2, an arm of 0.6
        // and scale 1, reach is 0.44 and the body steps 0.76.
        float reach = armLen * 0.6f + 0.08f * s;
        Approach = Motion == InteractMotion.SackNudge ? 0f : Mathf.Clamp(distance - reach, 0f, 0.8f * s);
        float move = distance - Approach;
        ApproachV = StepDir * Approach;

        // A surface is met from its own face: the body stands off the plane, facing it.
        Vector3 planeN = NormalW; planeN.y = 0f;
        // Surface needs a normal whose flat part has squared length over 0.25, that is, a
        // horizontal component above 0.5, and one of the listed motions.
        Surface = planeN.sqrMagnitude > 0.25f && (Interaction.IsDoorMotion(Motion)
                      || Motion == InteractMotion.Keypad || Motion == InteractMotion.Panel
                      || Motion == InteractMotion.TakeDown
                      || Motion == InteractMotion.CarDoor || Motion == InteractMotion.CarDoorShut);
        if (Surface)
        {
            planeN.Normalize();
            Vector3 face = -planeN;
            Vector3 sideN = Vector3.Cross(Vector3.up, face);
            float handSide = UseRight == UseLeft ? 0f : UseRight ? 1f : -1f;
            // The body stands StandOff out along the normal, shifted 17 cm times scale sideways so
            // a single working hand's anchor lands on that hand's side, with no shift for two
            // hands; the result is capped at 0.9 times scale.
            Vector3 stand = anchor + planeN * (StandOff * s) - sideN * (0.17f * s * handSide) - b.Root;
            stand.y = 0f;
            ApproachV = Vector3.ClampMagnitude(stand, 0.9f * s);
            FaceDir = face;
            PlanePoint = anchor;
            PlaneN = planeN;
            // The remaining flat distance is measured from the new stand point, replacing the
            // earlier estimate.
            Vector3 measured = anchor - (b.Root + ApproachV);
            measured.y = 0f;
            move = measured.magnitude;
        }

        // The deepest allowed drop is 40 percent of hip height, or 50 percent for a heavy lift.
        float hold = (heavy ? 0.5f : 0.4f) * hipH;
        float best = float.MaxValue;
        // Share of arm length that counts as easy reach before the overshoot penalty applies.
        float lean = heavy ? 0.8f : Shape == Contact.Pinch ? 0.93f : Surface ? 0.97f : 0.88f;
        // Tries 13 drops and 17 tilts. Tilt goes up to 72 degrees, but only 12 at a surface.
        for (int i = 0; i <= 12; i++)
          for (int j = 0; j <= 16; j++)
          {
            float drop = hold * i / 12f;
            float lowerMax = Surface ? 12f : 72f;
            float tilt = lowerMax * j / 16f;
            float rad = tilt * Mathf.Deg2Rad;
            float forward = 0.22f * torso * Mathf.Sin(rad);
            // The shoulder ends up 0.78 times torso times sin(tilt), plus 4 cm times scale, ahead
            // of the hip, and torso times cos(tilt) above the dropped hip.
            float along = -forward + torso * Mathf.Sin(rad) + 0.04f * s;
            float up = hipH - drop + torso * Mathf.Cos(rad);
            float d = move - along, dh = height - up;
            float reachDist = Mathf.Sqrt(d * d + dh * dh + PalmDepth * s * s);
            float over = Mathf.Max(0f, reachDist - armLen * lean);
            // Low targets demand a minimum drop. At scale 1 and height 0.05 it reaches the full
            // 0.55 of the allowed drop, or 0.95 for heavy, and it fades to nothing at height 0.5.
            float floor = Mathf.Clamp01((0.5f * s - height) / (0.45f * s)) * hold * (heavy ? 0.95f : 0.55f);
            // Crouching costs far more when the target is above 0.6 times scale.
            float top = (height > 0.6f * s ? 0.1f : 0.3f) * s;
            // Tilt is costed against 35 degrees and drop against top, with overshoot weighted 400
            // and a shortfall below the floor weighted 60; heavy lifts trade toward bending the
            // knees.
            float score = tilt / 35f * (tilt / 35f) * (heavy ? 3f : 1f) + drop / top * (drop / top) * (heavy ? 0.4f : 1.1f) + over * over * 400f + (drop < floor ? (floor - drop) * (floor - drop) * 60f : 0f);
            // Only a strictly lower score replaces the best, so ties keep the smaller drop, then
            // the smaller tilt.
            if (score < best) { best = score; Drop = drop; Lean = tilt; BackShift = forward; }
          }

        // Which way the body steps while the thing swings.
        switch (Motion)
        {
            case InteractMotion.DoorPull:
            case InteractMotion.DoorShutPull:
                SwingStep = -0.24f * s; break;
            case InteractMotion.DoorPush:
                SwingStep = 0.2f * s; break;
            case InteractMotion.DoorShove:
                SwingStep = 0.3f * s; break;
            case InteractMotion.DoorShutPush:
                SwingStep = 0.12f * s; break;
            case InteractMotion.CarDoor:
                SwingStep = -0.22f * s; break;
            case InteractMotion.Hood:
            case InteractMotion.Trunk:
                SwingStep = -0.06f * s; break;
            default: SwingStep = 0f; break;
        }
      }

      /// The body's offset, drop, lean and blend weight at the current time.
      public void Body(out Vector3 offset, out float drop, out float lean, out float weight)
      {
        // Simple motions give zero weight, so they never move the body.
        if (Simple) { offset = Vector3.zero; drop = 0f; lean = 0f; weight = 0f; return; }
        float body = T;
        // The body arrives over 90 percent of Grab and leaves from Release to End plus Settle,
        // each at least 0.1 s; the smaller of the two is the weight.
        float arrive = Ease.InOutSine(Mathf.Clamp01(body / Mathf.Max(0.1f, Grab * 0.9f)));
        float leave = 1f - Ease.InOutSine(Mathf.Clamp01((body - Release) / Mathf.Max(0.1f, End + Settle - Release)));
        weight = Mathf.Min(arrive, leave);
        offset = ApproachV + Follow();
        drop = Drop;
        lean = Lean;
        // Lifting something straightens the body back up.
        if (Motion == InteractMotion.PickUp)
        {
            // Drop eases out fully and lean by 85 percent over 0.5 s, starting 0.06 s after the
            // grab.
            float maskable = Ease.InOutSine(Mathf.Clamp01((body - Grab - 0.06f) / 0.5f));
            drop *= 1f - maskable;
            lean *= 1f - maskable * 0.85f;
        }
        if (Motion == InteractMotion.PickUpHeavy)
        {
            float lift = Ease.InOutSine(Mathf.Clamp01((body - Grab - 0.12f) / 0.65f));
            drop *= 1f - lift;
            lean *= 1f - lift;
        }
        if (Motion == InteractMotion.LidOpen)
        {
            float hold = Ease.InOutSine(Mathf.Clamp01((body - Grab - 0.42f) / 0.3f));
            lean += 10f * hold;
        }
        if (Motion == InteractMotion.CabinSearch || Motion == InteractMotion.Rummage)
        {
            lean += 6f * Mathf.Sin(body * 2.1f) * Mathf.Clamp01(body - Grab);
        }
        if (Swings)
        {
            float swing = Mathf.Sin(Mathf.Clamp01((body - SwingStart) / Mathf.Max(0.05f, SwingLen)) * Mathf.PI);
            lean += (SwingStep < 0f ? -7f : SwingStep > 0f ? 9f : 0f) * swing;
        }
        if (Motion == InteractMotion.SackNudge)
        {
            // A nudge keeps the weight but holds the body in place.
            drop = 0f;
            lean = 0f;
            offset = Vector3.zero;
        }
    }

      /// The point the body looks at: the one working hand's grab point, or the middle of both.
      public UnityEngine.Vector3 LookPoint { get { return (!UseRight || !UseLeft) ? PointW(UseRight) : (PointW(true) + PointW(false)) * 0.5f; } }
      /// Eases in from the start and out after the release.
      public float LookWeight { get { return UnityEngine.Mathf.Clamp01(T / 0.25f) * (1f - UnityEngine.Mathf.Clamp01((T - Release) / 0.4f)); } }

      /// <summary>
      /// Follow's latched state: the grab point and flat normal taken at its first call after
      /// SwingStart, and the last follow offset.
      /// </summary>
      Vector3 _anchor;
      Vector3 _follow;
      Vector3 _anchorN;
      bool _anchored;

      /// How far the body follows the grab point while the thing swings, measured from where the
      /// grab point was when the swing began.
      Vector3 Follow()
      {
        // The anchor is taken once, on the first call at or after SwingStart, and never reset.
        if (!Swings || T < SwingStart) return Vector3.zero;
        Vector3 now = PointW(UseRight);
        if (!_anchored)
        {
            _anchored = true;
            _anchor = now;
            _anchorN = NormalW;
            _anchorN.y = 0f;
        }
        // Until Release the follow tracks a share of the grab point's flat movement. After Release
        // it returns the last value computed, so the body stays where it ended.
        if (T <= Release)
        {
            float reach = Motion == InteractMotion.DoorPull || Motion == InteractMotion.DoorShutPull ? 0.62f : Motion == InteractMotion.CarDoor ? 0.5f : Motion == InteractMotion.Hood || Motion == InteractMotion.Trunk || Motion == InteractMotion.TrunkShut ? 0.15f : 0.4f;
            _follow = now - _anchor;
            _follow.y = 0f;
            _follow *= reach;
            if (Motion == InteractMotion.DoorPull || Motion == InteractMotion.CarDoor)
            {
                // A pull also backs the body along the starting normal by up to 25 cm between
                // SwingStart and Release.
                _follow += _anchorN.normalized * (0.25f * Ease.InOutSine(Mathf.Clamp01((T - SwingStart) / Mathf.Max(0.05f, Release - SwingStart))));
            }
        }
        return _follow;
    }
  }
}
