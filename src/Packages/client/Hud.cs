/*
 * Lays out and paints the on-screen controls of a partial Hud MonoBehaviour with immediate-mode
 * GUI, along with damage-direction arrows, the sprint and gyro chips, hotbar slots and recipe
 * tiles. BuildMoveButtons registers the extra foot controls in _root.Controls. LayoutMoveControls
 * then sets each control's rect, icon and label from Settings.Hud, vehicle state and edit mode,
 * hiding unused controls with Hidden. DrawControl sends each button to the press, stick or pad
 * painter. Any text drawing first calls EnsureTiny so the shared _tiny style exists. In edit mode,
 * drags are written back into Settings.Hud and mark Settings dirty.
 */
using System.Collections.Generic;
using GaldaLix.Shared;
using UnityEngine;

namespace GaldaLix.Client
{
    public sealed partial class Hud : MonoBehaviour
    {
        // World-space arrows around the crosshair for fresh hits,
        // re-picked against the live camera every frame.
        void DrawDamageDirections(float cx, float cy)
        {
            // Nothing is drawn without a view, without a camera, or while the client is dead.
            var w = _root.View; if (w == null || w.Cam == null || _root.Client.Dead) return;
            var fb = w.Weapons.Feedback;
            var tr = w.Cam.transform;
            // Ring radius is 16% of the smaller screen side; on a 1920x1080 screen it is 1080 ×
            // 0.16 = 172.8 px.
            float R = Mathf.Min(Screen.width, Screen.height) * 0.16f;
            // Dot size scales with _u but never drops below 3 px.
            float hs = Mathf.Max(3f, 7f * _u);
            for (int i = 0; i < 4; i++)
            {
                // Four feedback slots are polled. A slot for which Dir returns false is skipped,
                // and the alpha `a` it returns scales every dot of that arrow.
                if (!fb.Dir(i, out var point, out float a)) continue;
                // The stored world point is converted on every frame, so the arrow keeps pointing
                // at the hit as the camera turns afterwards.
                var lp = tr.InverseTransformDirection(point - tr.position);  // world → LIVE camera
                var flat = new Vector3(lp.x, 0f, lp.z);
                // Height is dropped. A hit almost straight above or below the camera has no usable
                // horizontal direction, so it is skipped when the flat length is under 0.01.
                if (flat.sqrMagnitude < 1e-4f) continue;
                // Atan2(x, z) is 0 straight ahead and positive to the right; because py subtracts
                // cos × R, straight ahead lands at the top of the ring.
                float ang = Mathf.Atan2(flat.x, flat.z);
                // Thirteen dots spread over ±6 × 0.045 = ±0.27 rad and form an arc centred on the
                // hit direction.
                for (int k = -6; k <= 6; k++)
                {
                    float an = ang + k * 0.045f;
                    // Fade is 1 at the centre dot and 1 − 6/7 ≈ 0.14 at the outermost dots, so the
                    // arc tapers at both ends.
                    float fade = 1f - Mathf.Abs(k) / 7f;
                    float px = cx + Mathf.Sin(an) * R, py = cy - Mathf.Cos(an) * R;
                    Fill(new Rect(px - hs / 2, py - hs / 2, hs, hs), new Color(0.95f, 0.12f, 0.08f, 0.85f * a * fade));
                }
                // Three dots step outward at R + 0.9hs, R + 1.8hs and R + 2.7hs and shrink to 78%,
                // 56% and 34% of hs, forming a point beyond the arc.
                for (int s = 1; s <= 3; s++)
                {
                    float rr = R + s * hs * 0.9f, sz = hs * (1f - s * 0.22f);
                    float px = cx + Mathf.Sin(ang) * rr, py = cy - Mathf.Cos(ang) * rr;
                    Fill(new Rect(px - sz / 2, py - sz / 2, sz, sz), new Color(0.95f, 0.12f, 0.08f, 0.85f * a));
                }
            }
        }

        /// <summary>
        /// Any selected edit group counts as editing. Drawing and layout both read this to switch
        /// behaviour.
        /// </summary>
        public bool HudEditing => EditGroup != EditGroupKind.None;

        /// <summary>
        /// Adds the second fire button, the sprint toggle and both foot-movement controls to the
        /// controls' button list, then hooks up the drag callback.
        /// </summary>
        void BuildMoveButtons()
        {
            var c = _root.Controls;
            _fire2 = Add("Огонь", () => _root.Attack());
            // The Id is the key passed to Settings.Hud.Edit and OpacityOf, so it must stay stable
            // for saved positions and opacities to match.
            _fire2.Id = "fire2"; _fire2.Icon = HudIcon.Fire;
            // The toggle just flips c.SprintToggled; LayoutMoveControls clears it whenever this
            // button is not shown.
            _sprintBtn = Add("Бег", () => c.SprintToggled = !c.SprintToggled);
            _sprintBtn.Id = "sprint"; _sprintBtn.Icon = HudIcon.Sprint;
            // Both schemes exist from boot; LayoutMoveControls decides
            // which one is shown.
            _footStick = Add("", null); _footStick.Id = "foot.stick"; _footStick.Kind = Controls.Kind.Stick;
            _footPad = Add("", null); _footPad.Id = "foot.pad"; _footPad.Kind = Controls.Kind.Pad;
            // Sticks sink BELOW the buttons: a press landing on
            // a button belongs to that button, never the stick
            // painted behind it.
            c.Buttons.Remove(_footStick); c.Buttons.Insert(0, _footStick);
            // The pad is moved to the front after the stick, so it ends at index 0 with the stick
            // at index 1, both ahead of every other button.
            c.Buttons.Remove(_footPad); c.Buttons.Insert(0, _footPad);
            // Dragging in edit mode updates the stored X/Y directly.
            c.Dragged = OnLayoutDragged;
        }

        /// <summary>
        /// d is a screen-space drag delta. Dividing it by _u before adding it to the stored X/Y
        /// means that with _u = 2, a 10 px drag moves X by 5.
        /// </summary>
        void OnLayoutDragged(Controls.Button b, Vector2 d)
        {
            // Buttons without an Id have no stored layout entry, so dragging them changes nothing.
            if (b.Id == null) return;
            var p = Settings.Hud.Edit(b.Id);
            // The 0.01 floor keeps a zero or tiny _u from producing a division by zero or a huge
            // jump.
            float u = Mathf.Max(0.01f, _u);          // layout scale undone
            p.X += d.x / u; p.Y += d.y / u;
            Settings.Dirty = true;
        }

        Rect MoveZone(float size, float H)
        {
            // Both branches give only a centre point. Without HudErgo, with _left = 0, _u = 1 and
            // H = 1080, the centre is (150, 915), and size 170 gives the rect (65, 830, 170, 170).
            var o = HudErgo.On ? HudErgo.StickCentre(_left, H, _u)
                               : new Vector2(_left + 150f * _u, H - 165f * _u);
            return new Rect(o.x - size / 2, o.y - size / 2, size, size);
        }

        /// <summary>
        /// Runs as a layout pass. Order matters: the attack ring's icon and label are set before
        /// _fire2 copies them, and hidden controls get the Hidden rect rather than being removed.
        /// </summary>
        void LayoutMoveControls(float W, float H, float m, float mid, float big, bool touch)
        {
            var c = _root.Controls;
            var h = Settings.Hud;
            var net = _root.Client;
            var veh = net.MyVehicle;
            // Vehicles (and the minicopter) have their own movement scheme.
            c.Scheme = h.SchemeFor(net.InVehicle, veh != null && veh.Kind == VehicleKind.Minicopter);
            bool hasRanged = _root.HoldingGun || _root.HoldingBow || _root.HoldingThrowable;
            // The attack ring wears a glyph for the current mode: place in
            // build mode, melee with the hammer, fire with a ranged weapon.
            _attack.Icon = _root.BuildMode
                ? HudIcon.Place
                : _root.HoldingHammer ? HudIcon.Melee
                : hasRanged ? HudIcon.Fire : HudIcon.Aim;
            // Ranged weapons label the attack ring as fire.
            if (hasRanged && !_root.BuildMode)
            {
                // The label is only assigned here. Outside this case it keeps whatever value it
                // last held, since nothing in this method resets it.
                _attack.Label = "Огонь";
            }
            _attack.LookDrag = h.FireStick && !_root.BuildMode;   // fire look-stick, not in build mode
            _aimButton.LookDrag = h.FireStick;                           // aim VARIANT of the fire look-stick
            _build.Icon = _root.BuildMode ? HudIcon.Destroy : HudIcon.Ladder;
            _crouch.Icon = HudIcon.Crouch;

            bool editing = HudEditing;
            // footGroup gates every foot control below: touch input, not in a vehicle, and either
            // not editing or editing the foot group itself.
            bool footGroup = touch && !net.InVehicle
                && (!editing || EditGroup == EditGroupKind.Foot);
            // Second fire button at the top left when that option is on;
            // it inherits the attack ring's glyph and label on foot.
            _fire2.Rect = footGroup && h.FireTopLeft && !_root.BuildMode
                ? new Rect(_left + 262f * _u, _top + ChatShowSeconds * _u,
                    mid * (HudErgo.On ? 1f : FeedBonusFlash), mid * (HudErgo.On ? 1f : FeedBonusFlash))
                : Hidden;
            // While editing, the fixed fire glyph and label make the button recognisable whatever
            // item is held. Otherwise it mirrors the attack ring computed just above.
            _fire2.Icon = editing ? HudIcon.Fire : _attack.Icon;
            _fire2.Label = editing ? "Огонь" : _attack.Label;
            var scheme = h.Foot;
            // Both zones share one centre, so the 200 px pad zone fully contains the 170 px stick
            // zone.
            var moveZone = MoveZone(170f * _u, H);
            var moveZone2 = MoveZone(200f * _u, H);
            // h.Foot picks at most one of the two. The floating-stick scheme shows neither, since
            // its sticks appear only while pressed.
            _footStick.Rect = footGroup && scheme == MoveScheme.FixedStick ? moveZone : Hidden;
            _footPad.Rect = footGroup && scheme == MoveScheme.Buttons ? moveZone2 : Hidden;
            // The sprint button sits 10·_u right of the pad zone and 10·_u above its top edge. It
            // is sized mid with HudErgo on, otherwise 0.8·mid.
            _sprintBtn.Rect = footGroup && scheme == MoveScheme.Buttons
                ? new Rect(moveZone2.xMax + 10f * _u, moveZone2.y - 10f * _u,
                    mid * (HudErgo.On ? 1f : 0.8f), mid * (HudErgo.On ? 1f : 0.8f))
                : Hidden;
            // The button is lit for either the manual toggle or an engaged sprint lock.
            _sprintBtn.Highlight = c.SprintToggled || c.SprintLock.Locked;
            // Clearing the toggle whenever the sprint button is hidden stops sprint from staying
            // on with no button left to turn it off.
            if (!footGroup || scheme != MoveScheme.Buttons)
                c.SprintToggled = false;
            // The sprint lock can only engage on foot with touch input, outside edit mode and
            // while alive.
            c.SprintLockAllowed = footGroup && !editing && !net.Dead;
            if (net.InVehicle || net.Dead)
                // No keyboard sprint in a vehicle or while dead.
                c.KeySprint.Cancel();
            // _lockAnchor follows the live stick circle while a stick is held. Once the lock is
            // engaged and the stick released, it keeps its last value, so the sprint chip that
            // DrawSprintLock places from it does not jump.
            if (c.StickActive)
            {
                float stickR = c.StickRadius;
                _lockAnchor = new Rect(c.StickOrigin.x - stickR, c.StickOrigin.y - stickR,
                    stickR * 2, stickR * 2);
            }
            else if (!c.SprintLock.Locked)
                _lockAnchor = MoveZone(120f * _u, H);

            // Outside edit mode the layout is complete; everything below only rearranges controls
            // for editing.
            if (!editing) return;
            // Edit mode: only the edited group's controls appear.
            if (EditGroup != EditGroupKind.Foot)
            {
                // Any button whose Id is null or lacks the "v." prefix is hidden. The early return
                // skips the foot-only placement that follows.
                foreach (var b in c.Buttons)  // vehicle group: only vehicle buttons
                    if (b.Id == null || !b.Id.StartsWith("v.")) b.Rect = Hidden;
                return;
            }
            // Foot group: reload and aim take fixed spots.
            _reload.Rect = new Rect(W - big - mid * 2 - m * 3, H - mid * 3 - m * 3 - 60f * _u, mid, mid);
            _aimButton.Rect = new Rect(W - big - mid * 2 - m * 3, H - mid - m - 60f * _u, mid, mid);
            // The ergonomic layout places the gun buttons itself.
            if (HudErgo.On) LayoutErgoGun(W, H, big, mid, true);
            // The lock, upgrade, rotate, demolish and build controls are hidden so that only
            // movable foot controls remain while editing.
            _lockBtn.Rect = Hidden;
            foreach (var b in _upgrade) b.Rect = Hidden;
            _rotate.Rect = _demolish.Rect = Hidden;
            foreach (var b in _buildBar) b.Rect = Hidden;
            foreach (var b in _buildTabs) b.Rect = Hidden;
        }
        void EnsureTiny()
        {
            // Font size is 13·_u times ButtonScale clamped to 0.8–1.3, rounded, with a minimum of
            // 8. With _u = 1 and a scale of 2 it is clamped to 1.3, giving 16.9, which rounds to
            // 17.
            int size = Mathf.Max(8, Mathf.RoundToInt(13f * _u * Mathf.Clamp(Settings.Hud.ButtonScale, 0.8f, 1.3f)));
            // The style is rebuilt only when the size changes, so the same instance is reused
            // across frames.
            if (_tiny != null && _tiny.fontSize == size) return;
            _tiny = new GUIStyle(GUI.skin.label) { fontSize = size, alignment = TextAnchor.MiddleCenter,
                fontStyle = FontStyle.Bold, wordWrap = false, richText = false,
                clipping = TextClipping.Overflow };
            _tiny.normal.textColor = Color.white;
            _tiny.padding = new RectOffset(0, 0, 0, 0);
            _tiny.margin = new RectOffset(0, 0, 0, 0);
        }

        void DrawControl(Controls.Button b)
        {
            // Painting happens only during repaint events, so layout and input events draw
            // nothing.
            if (!Repaint) return;
            EnsureTiny();
            var p = Settings.Hud;
            // Per-Id opacity wins; buttons without an Id use the global button opacity. Held
            // buttons are then raised to at least FeedBonusFlash, and every button is raised to at
            // least 0.35 while editing.
            float alpha = b.Id != null ? p.OpacityOf(b.Id) : p.ButtonOpacity;
            if (b.Held) alpha = Mathf.Max(alpha, FeedBonusFlash);    // held buttons RISE
            var c = _root.Controls;
            bool armed = HudEditing && c.Selected == b;
            if (HudEditing) alpha = Mathf.Max(alpha, 0.35f);   // never hunt a faded button
            var wasColor = GUI.color;
            // The alpha multiplies the existing GUI tint, and the restore just after the painters
            // keeps it from leaking into later controls.
            GUI.color = new Color(wasColor.r, wasColor.g, wasColor.b, wasColor.a * alpha);
            Rect r = b.Rect;
            if (b.Kind == Controls.Kind.Stick) DrawStickZone(b);
            else if (b.Kind == Controls.Kind.Pad) DrawPad(b);
            else DrawPressButton(b, r);
            // Restoring the colour before the outlines lets selection rings draw at full strength
            // even on a faded button.
            GUI.color = wasColor;
            if (armed)
            {
                // The ring rect grows by 5·_u on every side and its corner radius is half the
                // smaller side plus 5·_u, so a round button gets a concentric ring.
                float rr = Mathf.Min(r.width, r.height) * 0.5f + 5f * _u;
                Ring(new Rect(r.x - 5 * _u, r.y - 5 * _u, r.width + 10 * _u, r.height + 10 * _u), Accent,
                    Mathf.Max(2f, 3f * _u), rr);
            }
            else if (HudEditing && b.Id != null)
            {
                // Selection aid: what you can grab is outlined.
                float rr = Mathf.Min(r.width, r.height) * 0.5f + 3f * _u;
                Ring(new Rect(r.x - 3 * _u, r.y - 3 * _u, r.width + 6 * _u, r.height + 6 * _u),
                    new Color(1, 1, 1, 0.45f), Mathf.Max(1f, 1.5f * _u), rr);
            }
        }
        void DrawPressButton(Controls.Button b, Rect r)
        {
            // Background priority: held first, then the live mic, then highlight, then plain
            // glass.
            float rad = Mathf.Min(r.width, r.height) * 0.5f;
            bool mic = b == _micBtn && b.Highlight;
            Color bg = b.Held ? new Color(1, 1, 1, 0.30f)
                : mic ? OnAirCol
                : b.Highlight ? new Color(0.62f, 0.42f, 0.12f, 0.6f) : GlassCol;
            Round(r, bg, rad);
            // A faint wash over the top half gives the button a sheen.
            RoundTop(new Rect(r.x, r.y, r.width, r.height * 0.5f), new Color(1, 1, 1, 0.045f), rad);
            Ring(r, b.Highlight && !mic ? new Color(Accent.r, Accent.g, Accent.b, 0.95f)
                : new Color(1, 1, 1, b.Held ? 0.7f : 0.34f), Mathf.Max(1.2f, 1.6f * _u), rad);
            // When a target with a valid icon is aimed at, the use button shows that icon instead
            // of its glyph, with the label near the bottom. Edit mode skips this.
            if (b == _use && _target.Aimed && _target.Icon.Ok && !HudEditing)
            {
                // The use button shows what is under the crosshair.
                DrawUseButtonIcon(r);
                if (Settings.Hud.ButtonLabels)
                    Shadowed(new Rect(r.x - 10f * _u, r.yMax - r.height * 0.34f,
                        r.width + 20f * _u, r.height * 0.26f), b.Label, _tiny, 1f);
                return;
            }
            bool hasLabel = Settings.Hud.ButtonLabels && !string.IsNullOrEmpty(b.Label);
            float iminor = Mathf.Min(r.width, r.height);
            // Wide buttons: glyph up front, label after it.
            if (r.width > r.height * 1.35f && (!hasLabel ||
                iminor * 0.56f + 6f * _u + TextW(_tiny, b.Label) <= r.width - iminor * 0.30f))
            {
                float gs = iminor * 0.56f;
                float tw = hasLabel ? 6f * _u + TextW(_tiny, b.Label) : 0f;
                float cs = gs + tw;
                // x0 centres the whole glyph-plus-label group horizontally inside the button.
                float x0 = r.center.x - cs / 2f;
                HudIcons.Draw(new Rect(x0, r.center.y - gs / 2f, gs, gs), b.Icon,
                    Color.white, 0.5f);
                if (hasLabel)
                    Shadowed(new Rect(x0 + gs + 6f * _u, r.y, cs - gs, r.height),
                        b.Label, _tiny, 1f);
                return;
            }
            // With a label the glyph shrinks to 0.44 of the minor side and moves up to 43% of the
            // height, leaving room for the label band at 66–90%.
            float gh = iminor * (hasLabel ? 0.44f : 0.56f);
            var gc = new Vector2(r.center.x, hasLabel ? r.y + r.height * 0.43f : r.center.y);
            // Look-drag: while held the glyph rides with the drag delta
            // (Knob) inside its own circle.
            if (b.LookDrag && b.Held && b.Knob.sqrMagnitude > 1f)
            {
                float dr = iminor * 0.30f;
                var dc = r.center + b.Knob;
                Round(new Rect(dc.x - dr, dc.y - dr, dr * 2, dr * 2), new Color(1, 1, 1, 0.28f), dr);
                Ring(new Rect(dc.x - dr, dc.y - dr, dr * 2, dr * 2), new Color(1, 1, 1, 0.6f),
                    Mathf.Max(1f, 1.5f * _u), dr);
                // While dragging, the glyph moves to the knob circle, shrinks to 0.40 and drops
                // its label.
                gc = dc; hasLabel = false; gh = iminor * 0.40f;
            }
            // A button with no icon falls back to the Tap glyph.
            HudIcons.Draw(new Rect(gc.x - gh / 2f, gc.y - gh / 2f, gh, gh),
                b.Icon != HudIcon.None ? b.Icon : HudIcon.Tap,
                Color.white, 0.5f);
            if (hasLabel)
                Shadowed(new Rect(r.x - 14f * _u, r.y + r.height * 0.66f, r.width + 28f * _u,
                    r.height * 0.24f), b.Label, _tiny, 1f);
        }

        void DrawStickZone(Controls.Button b)
        {
            Rect r = b.Rect;
            // The radius comes from the width alone, so stick rects are expected to be square.
            float rad = r.width * 0.5f;
            var c = _root.Controls;
            Round(r, new Color(0.03f, 0.04f, 0.05f, 0.26f), rad);
            Ring(r, new Color(1, 1, 1, 0.30f), Mathf.Max(1.2f, 1.6f * _u), rad);
            // Direction glyphs around the ring.
            for (int d = 0; d < 4; d++)
            {
                var dir = d == 0 ? Vector2.up : d == 1 ? Vector2.down
                    : d == 2 ? Vector2.left : Vector2.right;
                HudIcon gi = d == 0 ? HudIcon.Up : d == 1 ? HudIcon.Down
                    : d == 2 ? HudIcon.Left : HudIcon.Right;
                // Glyphs sit on the ring.
                float s = rad * 0.22f;
                var p = r.center + dir * rad * 0.78f;
                HudIcons.Draw(new Rect(p.x - s / 2, p.y - s / 2, s, s), gi,
                    new Color(1, 1, 1, 0.55f), 0.3f);
            }
            Vector2 thumb = r.center;
            if (b.Held)
                thumb = r.center + Vector2.ClampMagnitude(
                    (b.Right ? c.RightPos : c.StickPos) - r.center, rad * 0.8f);
            float tr = rad * 0.4f;
            Round(new Rect(thumb.x - tr, thumb.y - tr, tr * 2, tr * 2),
                new Color(1, 1, 1, b.Held ? 0.55f : 0.32f), tr);
            Ring(new Rect(thumb.x - tr, thumb.y - tr, tr * 2, tr * 2),
                new Color(1, 1, 1, 0.6f), Mathf.Max(1f, 1.5f * _u), tr);
        }

        // D-PAD: two halves of one stadium (strafe) or a plus of four
        // rings.
        void DrawPad(Controls.Button b)
        {
            // Pads draw in one of two shapes: a horizontal pad is two capsules, and any other pad
            // is a plus of four cells on a backing ring.
            Rect r = b.Rect;
            float rad = Mathf.Min(r.width, r.height) * 0.5f;
            if (b.Horizontal)
            {
                // Each half is (width − gap)/2; a 200 px pad with _u = 1 gives two 96 px halves
                // separated by 8 px.
                float gap = 8f * _u, w2 = (r.width - gap) / 2;
                for (int side = 0; side < 2; side++)
                {
                    var h = new Rect(r.x + side * (w2 + gap), r.y, w2, r.height);
                    // The left half lights when PadX is −1 and the right half when it is 1.
                    bool down = b.PadX == (side == 0 ? -1 : 1);
                    Round(h, down ? new Color(1, 1, 1, 0.32f) : GlassCol, Mathf.Min(w2, r.height) * 0.5f);
                    Ring(h, new Color(1, 1, 1, down ? 0.75f : 0.34f),
                        Mathf.Max(1.2f, 1.6f * _u), Mathf.Min(w2, r.height) * 0.5f);
                    float s = Mathf.Min(w2, r.height) * 0.42f;
                    HudIcons.Draw(new Rect(h.center.x - s / 2, h.center.y - s / 2, s, s),
                        side == 0 ? HudIcon.Left : HudIcon.Right,
                        Color.white, 0.5f);
                }
                return;
            }
            Round(r, new Color(0.03f, 0.04f, 0.05f, 0.24f), rad);   // backing ring
            Ring(r, new Color(1, 1, 1, 0.26f), Mathf.Max(1.2f, 1.6f * _u), rad);
            // Heli shows rotate glyphs for left/right.
            bool heli = b.Id == "v.heli.lpad";
            for (int d = 0; d < 4; d++)
            {
                // d maps 0→up (dy 1), 1→down, 2→left (dx −1), 3→right. dy is negated when placing,
                // because GUI y grows downward.
                int dx = d == 3 ? 1 : d == 2 ? -1 : 0, dy = d == 0 ? 1 : d == 1 ? -1 : 0;
                // A diagonal press matches both axes, so two cells light at once.
                bool down = (dx != 0 && b.PadX == dx) || (dy != 0 && b.PadY == dy);
                var p = r.center + new Vector2(dx, -dy) * rad * 0.6f;
                float s = rad * 0.36f;
                var rc = new Rect(p.x - s, p.y - s, s * 2, s * 2);
                Round(rc, down ? new Color(1, 1, 1, 0.34f) : new Color(0.03f, 0.04f, 0.05f, 0.30f), s * 0.5f);
                Ring(rc, new Color(1, 1, 1, down ? 0.8f : 0.32f), Mathf.Max(1f, 1.4f * _u), s * 0.5f);
                HudIcon gi = d == 0 ? HudIcon.Up : d == 1 ? HudIcon.Down
                    : d == 2 ? (heli ? HudIcon.RotateLeft : HudIcon.Left)
                    : (heli ? HudIcon.RotateRight : HudIcon.Right);
                // The heli rotate glyphs are drawn at 1.3× the cell size, larger than the 1.05×
                // used for arrows.
                float size = s * (heli && d >= 2 ? 1.3f : 1.05f);
                HudIcons.Draw(new Rect(p.x - size / 2, p.y - size / 2, size, size), gi,
                    Color.white, 0.5f);
            }
        }

        // Floating mode: drag-sticks only exist while a press is active.
        void DrawFloatingSticks(Controls c)
        {
            float op = Settings.Hud.ButtonOpacity;
            var wasA = GUI.color;
            // The tint is replaced with white at the button opacity, never below 0.5, so a
            // transparent setting cannot hide an active stick.
            GUI.color = new Color(1, 1, 1, Mathf.Max(op, 0.5f));
            if (c.StickActive)
                FloatingStick(c.StickOrigin, c.StickPos, c.StickRadius);
            if (c.RightActive)
                FloatingStick(c.RightOrigin, c.RightPos, c.StickRadius);
            GUI.color = wasA;
        }

        void FloatingStick(Vector2 origin, Vector2 pos, float r)
        {
            var z = new Rect(origin.x - r, origin.y - r, r * 2, r * 2);
            Round(z, new Color(0.03f, 0.04f, 0.05f, 0.26f), r);
            Ring(z, new Color(1, 1, 1, 0.30f), Mathf.Max(1.5f, 2f * _u), r);
            // The knob is clamped to the zone radius, so dragging far away leaves it on the rim.
            var tip = Vector2.ClampMagnitude(pos - origin, r) + origin;
            // The knob radius is r/2.4; a 100 px zone radius gives about a 41.7 px knob.
            float tr = r / 2.4f;
            Round(new Rect(tip.x - tr, tip.y - tr, tr * 2, tr * 2),
                new Color(1, 1, 1, 0.5f), tr);
        }

        // Floating messages over the sticks: the sprint lock capsule
        // (held = charging) and the gyro chip.
        void DrawControlsOverlay()
        {
            // The sprint lock is always attempted first; it has its own early exits, independent
            // of the gyro check below.
            DrawSprintLock();
            if (!_root.Controls.GyroActive || !Settings.TouchMode) return;
            float w = 120f * _u, h = 24f * _u;
            // Both branches start at _top + RollSpeed·_u. Without HudErgo a further 56 + 10 + 100
            // = 166·_u is added; with it, two Mid heights plus 20·_u.
            float y = HudErgo.On ? _top + RollSpeed * _u + HudErgo.Mid(_u) * 2f + 20f * _u
                : _top + RollSpeed * _u + 56f * _u + 10f * _u + 100f * _u;
            // The chip is right-aligned, 18·_u inside the right margin.
            var r = new Rect(Screen.width - _right - 18f * _u - w, y, w, h);
            Round(r, new Color(0.05f, 0.06f, 0.07f, 0.5f), h / 2);
            EnsureTiny();
            GUI.Label(r, "гироскоп", _tiny);
        }
        void DrawSprintLock()
        {
            // There is no chip in a vehicle, while editing or outside repaint. A null client is
            // checked before InVehicle is read.
            if (!Repaint || _root.Client == null || _root.Client.InVehicle || HudEditing) return;
            var c = _root.Controls;
            EnsureTiny();
            if (Settings.TouchMode)
            {
                // The touch chip appears only once the lock is engaged or the charge is above
                // 0.05, so a brief touch shows nothing.
                if (c.SprintLock.Locked || c.SprintLock.Charge > 0.05f)
                {
                    bool on = c.SprintLock.Locked;
                    float h = 34f * _u, w = 104f * _u;
                    var scheme = Settings.Hud.Foot;
                    // The anchor follows the shown foot control; the floating scheme uses
                    // _lockAnchor kept by LayoutMoveControls.
                    var stick = scheme == MoveScheme.FixedStick ? _footStick.Rect
                        : scheme == MoveScheme.Buttons ? _footPad.Rect : _lockAnchor;
                    var r = new Rect(stick.center.x - w / 2, stick.y - h - 12f * _u, w, h);
                    // The chip sits 12·_u above the anchor, clamped inside the side margins and
                    // kept at least 6·_u below the top.
                    r.x = Mathf.Clamp(r.x, _left + 6 * _u, Screen.width - _right - w - 6 * _u);
                    r.y = Mathf.Max(r.y, _top + 6 * _u);
                    // A locked chip is fully opaque; while charging, its alpha grows from 0.35 by
                    // ToastFade × Charge.
                    float a = on ? 1f : 0.35f + ToastFade * c.SprintLock.Charge;
                    SprintChip(r, on ? "бег" : "бег…", on, a);
                    if (!on)
                        ProgressBar(new Rect(r.x + 14 * _u, r.yMax + 4 * _u, r.width - 28 * _u,
                            Mathf.Max(2f, 4 * _u)), c.SprintLock.Charge, Accent);
                    else if (!c.LeftActive && scheme == MoveScheme.FloatingStick)
                    {
                        // Arrow hint under the chip while no stick is held.
                        float ai = 22f * _u;
                        // Repeat produces a 0→1 sawtooth 1.6 times a second, so the arrow rises up
                        // to 6·_u and snaps back. Unscaled time keeps it moving under any time
                        // scale.
                        float off = Mathf.Repeat(Time.unscaledTime * 1.6f, 1f) * 6f * _u;
                        HudIcons.Draw(new Rect(r.center.x - ai / 2, r.yMax + 8f * _u - off, ai, ai),
                            HudIcon.Up, new Color(1, 1, 1, 0.8f), 0.3f);
                    }
                    return;
                }
            }
            // Touch mode ends here even without a chip, so keyboard sprint chips never show on
            // touch.
            if (Settings.TouchMode) return;
            var k = c.KeySprint;
            // Priority is autorun, then forward lock, then toggle; with none of these active
            // nothing is drawn.
            string text = k.AutoRun ? "автобег" : k.ForwardLock ? "бег (W)"
                : k.Toggled ? "бег" : null;
            if (text == null) return;
            float hh = 30f * _u, ww = 128f * _u;
            // The keyboard chip is centred horizontally, 150·_u above the bottom margin.
            SprintChip(new Rect((Screen.width - ww) / 2, Screen.height - _bottom - 150f * _u, ww, hh),
                text, true, FeedBonusFlash);
        }

        // Sprint lock chip: padlock and sprint glyphs followed by a label.
        void SprintChip(Rect r, string text, bool on, float alpha)
        {
            var wasA = GUI.color;
            GUI.color = new Color(wasA.r, wasA.g, wasA.b, wasA.a * alpha);
            Round(r, on ? new Color(0.62f, 0.42f, 0.12f, 0.72f) : GlassCol, r.height / 2);
            Ring(r, on ? new Color(Accent.r, Accent.g, Accent.b, 0.95f) : new Color(1, 1, 1, ToastFade), Mathf.Max(1.2f, 1.6f * _u), r.height / 2);
            // Padlock glyph snug against the sprint glyph.
            float gs = r.height * 0.56f, gap = 3f * _u;
            float tw = TextW(_tiny, text);
            float total = gs * 2 + gap * 2 + tw;
            float x = r.center.x - total / 2;
            float cy = r.center.y;
            var lockRect = new Rect(x, cy - gs / 2, gs, gs);
            HudIcons.Draw(lockRect, HudIcon.Lock, Color.white, 0.5f);
            var runRect = new Rect(x + gs + gap, cy - gs / 2, gs, gs);
            HudIcons.Draw(runRect, HudIcon.Sprint, Color.white, 0.5f);
            Shadowed(new Rect(x + gs * 2 + gap * 2, r.y, tw + 4f * _u, r.height), text, _tiny, 1f);
            GUI.color = wasA;
        }

        // Hotbar slot frame: icon (or name), stack count and item state.
        void DrawHotbarSlot(Rect r, ItemStack stack, bool active, int slot = -1)
        {
            if (!Repaint) return;
            // Hotbar opacity scales the backgrounds and ring but not the icon or the count.
            float op = Settings.Hud.HotbarOpacity;
            bool empty = stack.IsEmpty;
            float rr = ChatShowSeconds * _u;
            Round(r, new Color(0.05f, 0.06f, 0.07f, (empty ? 0.22f : 0.32f) * op), rr);
            RoundTop(new Rect(r.x, r.y, r.width, r.height * ToastFade), new Color(1, 1, 1, 0.06f * op), rr);
            if (active)
            {
                Round(r, new Color(Accent.r, Accent.g, Accent.b, 0.12f + 0.08f * op), rr);
                Ring(r, Accent, Mathf.Max(2f, 2.4f * _u), rr);
            }
            else
                Ring(r, new Color(1, 1, 1, 0.08f + 0.22f * op), Mathf.Max(1f, _u), rr);
            // Empty slots get only the frame.
            if (empty) return;

            float bg = r.width * 0.09f;
            // The inset is 9% of the width. The top inset is 0.8 of that and the bottom 1.2, so
            // the icon sits slightly high.
            var icon = new Rect(r.x + bg, r.y + bg * 0.8f, r.width - bg * 2, r.height - bg * 2);
            // If the icon cannot be drawn, the item's name is shown instead.
            if (!DrawItemIcon(icon, stack, slot))
                GUI.Label(r, Items.Get(stack.Item).Name, _slotName);
            int st = stack.Count;
            // A count appears only for stacks larger than 1.
            if (st > 1)
                Shadowed(new Rect(r.x, r.yMax - r.height * 0.36f, r.width - 6 * _u, r.height * 0.34f),
                    CountText(st), _count, 1f);
            DrawItemState(r, stack, slot);
        }

        /// <summary>
        /// Every cost must be covered times over: a cost of 3 with times = 4 needs 12 in the
        /// inventory. An empty cost list returns true.
        /// </summary>
        static bool HasTimes(Inventory inv, ItemCost[] costs, int times)
        {
            foreach (var c in costs)
                if (inv.CountOf(c.Item) < c.Count * times) return false;
            return true;
        }
        void RecipeTile(Rect r, Recipe recipe, RecipeState state, bool can, bool picked, bool learnedMark = false, bool busy = false)
        {
            if (!Repaint) return;
            float rad = 10f * _u;
            bool locked = state == RecipeState.Locked;
            // Background priority: picked first, then locked, then normal.
            Round(r, picked ? new Color(0.30f, 0.22f, 0.10f, 0.9f) : locked ? SlotEmptyCol : SlotCol, rad);
            // A green bar along the bottom marks a recipe that can be made and is not already
            // picked.
            if (can && !picked)
                Round(new Rect(r.x + 6 * _u, r.yMax - 5 * _u, r.width - 12 * _u, 3 * _u), GoodCol, 2 * _u);
            Ring(r, picked ? Accent : busy ? new Color(0.6f, 0.75f, 1f, 0.9f)
                : SlotEdge, picked || busy ? Mathf.Max(2f, 2.5f * _u) : Mathf.Max(1f, _u), rad);
            float bg = r.width * 0.1f;
            // The icon dims to 0.38 when locked and 0.6 when a bench is needed. If it fails to
            // draw, the result's name is shown instead.
            if (!Icons.Draw(new Rect(r.x + bg, r.y + bg * 0.8f, r.width - bg * 2, r.height - bg * 2),
                    Icons.Item(recipe.Result), locked ? 0.38f : state == RecipeState.NeedsBench ? 0.6f : 1f))
                GUI.Label(r, Items.Get(recipe.Result).Name, _slotName);
            if (recipe.ResultCount > 1)
                Shadowed(new Rect(r.x, r.y, r.width - 6 * _u, r.height - 4 * _u),
                    "×" + recipe.ResultCount, _badge, 1f);
            float f = r.width * 0.3f;
            // Locked tiles show a padlock in the top-right, tinted blue when busy; bench-needing
            // tiles show a red dot there instead.
            if (locked)
                DrawLock(new Rect(r.xMax - f - 4 * _u, r.y + 4 * _u, f, f), busy ? new Color(0.6f, 0.85f, 1f) : LockColor);
            else if (state == RecipeState.NeedsBench)
                Round(new Rect(r.xMax - 12 * _u, r.y + 6 * _u, 7 * _u, 7 * _u), BadCol, 4 * _u);
            // The learned dot uses the same rect as the bench dot and is painted after it, so it
            // covers the bench dot when both apply.
            if (learnedMark)
                Round(new Rect(r.xMax - 12 * _u, r.y + 6 * _u, 7 * _u, 7 * _u), GoodCol, 4 * _u);
        }
    }
}
