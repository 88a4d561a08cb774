global using ControlKind = GaldaLix.Client.Controls.Kind;

using System;
using System.Collections.Generic;
using GaldaLix.Shared;
using UnityEngine;

namespace GaldaLix.Client
{
    /// <summary>
    /// The player's input each frame: keys and mouse through KeyBinds, fingers on the on-screen
    /// controls (buttons, sticks, pads) and the gyroscope, turned into the look (Yaw, Pitch), the move
    /// axes, sprint, crouch and jump that GameRoot hands to the GameClient. The HUD owns where the
    /// buttons are and how they look; this class owns what fingers do with them.
    /// </summary>
    public sealed class Controls
    {
        public enum Kind { None, Stick, Pad }

        /// <summary>An on-screen control. Its owner lays Rect out at the default place each frame;
        /// Step moves it by the player's own layout (HudPrefs, by Id) before fingers and drawing see it.</summary>
        public sealed class Button
        {
            public string Id, Label;
            public HudIcon Icon;
            public Rect Rect;
            public Kind Kind;
            public Action OnPress;
            public bool Held, Highlight;
            /// <summary>Turns the view while held; Knob is the finger's offset from where it landed.</summary>
            public bool LookDrag;
            public Vector2 Knob;
            /// <summary>A pad's pressed way, -1, 0 or 1 (PadY 1 is up); a horizontal pad reads x alone.</summary>
            public int PadX, PadY;
            public bool Horizontal;
            /// <summary>A right-hand zone: it drives RightX/RightY instead of the move axes.</summary>
            public bool Right;
            internal Rect Laid, Shown;
        }

        /// <summary>One frame of the devices, as Step reads them from the engine.</summary>
        public struct Frame
        {
            public bool[] Held, Down;            // by KeyBinds.Act; null while the keys don't steer
            public Vector2 Mouse;                // mouse axes, while the cursor is locked to the view
            public IReadOnlyList<Touch> Touches; // screen space (y up), as the engine reports them
            public Vector3? Gyro;                // rad/s about the device's axes
            public bool LandscapeRight;
        }

        // Degrees of look per pixel of finger travel on a 720-pixel-high screen.
        const float LookPerPixel = 0.22f;
        const float FloatingRadius = 85f;
        const int MouseFinger = -1;

        public readonly List<Button> Buttons = new List<Button>();
        /// <summary>The button the layout editor works on.</summary>
        public Button Selected;
        /// <summary>The jump button: held in water, it rises.</summary>
        public Button JumpButton;
        /// <summary>Edit mode drags buttons instead of pressing them, and reports each drag here.</summary>
        public Action<Button, Vector2> Dragged;
        public bool EditMode;

        /// <summary>The layout editor's panel, set while it is drawn: touches there belong to it, and
        /// being drawn is what turns edit mode on (EndHudEdit turns it off).</summary>
        public Rect EditPanel { get => _editPanel; set { _editPanel = value; EditMode = true; } }

        public float Yaw, Pitch;
        public float MoveX, MoveZ, RightX, RightY;
        public bool Sprint { get; private set; }
        public bool Crouch => CrouchToggled || _crouchHeld;
        public bool Up { get; private set; }
        public bool CrouchToggled, JumpPressed, SprintToggled;
        /// <summary>The movement scheme on screen now; the HUD sets it by foot, car or copter.</summary>
        public MoveScheme Scheme;
        /// <summary>The minicopter on touch: the right half is the right stick, not the look.</summary>
        public bool RightStickMode;
        /// <summary>The HUD allows the stick's sprint lock only on foot, alive and outside the editor.</summary>
        public bool SprintLockAllowed = true;
        public readonly TouchSprintLock SprintLock = new TouchSprintLock();
        public readonly KeySprint KeySprint = new KeySprint();
        /// <summary>Aiming down sights, set by the owner: it slows the look and wakes an Aiming gyro.</summary>
        public bool Aiming;
        /// <summary>Aim assist's slowdown of the look near a target, 1 elsewhere.</summary>
        public float AssistScale = 1f;
        /// <summary>Seconds since the player last turned the view.</summary>
        public float LookIdle;
        /// <summary>The HUD's layout unit (1 on a 720-pixel-high screen).</summary>
        public float UiScale = 1f;

        // The floating sticks: where the thumb landed and where it is.
        public bool StickActive { get; private set; }
        public bool RightActive { get; private set; }
        public Vector2 StickOrigin, StickPos, RightOrigin, RightPos;
        public float StickRadius => FloatingRadius * UiScale * Settings.Hud.ScaleOf("foot.stick");
        /// <summary>A finger is on the move control, whichever kind it is.</summary>
        public bool LeftActive => Taken(Role.Move);

        /// <summary>A device rate (rad/s) that a scripted run pins in place of the gyroscope.</summary>
        public static Vector3? GyroSim;
        public static bool GyroAvailable => GyroSim.HasValue || SystemInfo.supportsGyroscope;
        public bool GyroActive
        {
            get
            {
                var mode = Settings.Hud.Gyro;
                return Settings.TouchMode && GyroAvailable
                    && (mode == GyroMode.Always || (mode == GyroMode.Aiming && Aiming));
            }
        }

        enum Role { None, Press, Move, Right, Look, Edit }

        sealed class Finger
        {
            public Role Role;
            public Button Button;
            public Vector2 From, Last;
        }

        readonly Dictionary<int, Finger> _fingers = new Dictionary<int, Finger>();
        readonly List<int> _gone = new List<int>();
        readonly HashSet<int> _seen = new HashSet<int>();
        readonly List<Touch> _touches = new List<Touch>();
        readonly bool[] _held = new bool[(int)KeyBinds.Act.Count], _down = new bool[(int)KeyBinds.Act.Count];
        readonly GyroFilter _gyro = new GyroFilter();
        Rect _editPanel;
        bool _crouchHeld, _wasEditing, _gyroOn;
        float _clock;

        /// <summary>One frame from the engine's devices. keys: the keyboard and mouse steer the player;
        /// playing: the player is in the world with no menu over it.</summary>
        public void Step(float dt, bool keys, bool playing) => Step(Read(keys), dt, playing);

        public void Step(in Frame f, float dt, bool playing)
        {
            _clock += dt;
            LookIdle += dt;
            _crouchHeld = false;
            Up = false;
            RightX = RightY = 0f;
            ApplyLayout();
            if (EditMode != _wasEditing) { ReleaseFingers(); _wasEditing = EditMode; }
            if (!playing)
            {
                ReleaseFingers();
                MoveX = MoveZ = 0f;
                Sprint = JumpPressed = false;
                return;
            }
            var hud = Settings.Hud;
            SprintLock.Blocked = !SprintLockAllowed || !hud.StickSprintLock;
            SprintLock.Step();
            float mx = 0f, mz = 0f;
            bool sprint = false;
            Touches(f.Touches, hud);
            Axes(dt, ref mx, ref mz, ref sprint);
            Keys(in f, hud, ref mx, ref mz, ref sprint);
            Look(in f, hud, dt);
            MoveX = Mathf.Clamp(mx, -1f, 1f);
            MoveZ = Mathf.Clamp(mz, -1f, 1f);
            Sprint = sprint;
            Up |= JumpButton != null && JumpButton.Held;
        }

        /// <summary>The jump of this frame, once.</summary>
        public bool TakeJump()
        {
            bool j = JumpPressed;
            JumpPressed = false;
            return j;
        }

        /// <summary>Lets go of everything: fingers, held buttons, sticks and the sprint lock.</summary>
        public void ReleaseAll()
        {
            ReleaseFingers();
            foreach (var b in Buttons) { b.Held = false; b.Knob = Vector2.zero; b.PadX = b.PadY = 0; }
            StickActive = RightActive = false;
            SprintLock.Cancel();
            MoveX = MoveZ = RightX = RightY = 0f;
            Sprint = false;
        }

        Frame Read(bool keys)
        {
            _touches.Clear();
            if (Settings.TouchMode)
            {
                for (int i = 0; i < Input.touchCount; i++) _touches.Add(Input.GetTouch(i));
                // A desktop showing the touch controls: the mouse is one more finger.
                if (!Settings.IsMobile && Input.GetMouseButton(0))
                {
                    var m = Input.mousePosition;
                    _touches.Add(new Touch { fingerId = MouseFinger, position = new Vector2(m.x, m.y), phase = TouchPhase.Moved });
                }
            }
            var f = new Frame { Touches = _touches, LandscapeRight = Screen.orientation == ScreenOrientation.LandscapeRight };
            if (keys)
            {
                for (int i = 0; i < _held.Length; i++)
                {
                    _held[i] = KeyBinds.Held((KeyBinds.Act)i);
                    _down[i] = KeyBinds.Down((KeyBinds.Act)i);
                }
                f.Held = _held;
                f.Down = _down;
                if (Cursor.lockState == CursorLockMode.Locked && !ThirdPersonView.Orbiting)
                    f.Mouse = new Vector2(Input.GetAxisRaw("Mouse X"), Input.GetAxisRaw("Mouse Y"));
            }
            if (GyroActive)
            {
                if (SystemInfo.supportsGyroscope) Input.gyro.enabled = true;
                f.Gyro = GyroSim ?? (SystemInfo.supportsGyroscope ? Input.gyro.rotationRateUnbiased : (Vector3?)null);
            }
            return f;
        }

        // Each frame the owners lay their buttons out afresh; a rect they left alone keeps its last
        // default, so an offset is never applied twice.
        void ApplyLayout()
        {
            var hud = Settings.Hud;
            foreach (var b in Buttons)
            {
                if (!b.Rect.Equals(b.Shown)) b.Laid = b.Rect;
                Rect r = b.Laid;
                if (b.Id != null && r.width > 0f)
                {
                    float x = r.x, y = r.y, w = r.width, h = r.height;
                    hud.Apply(b.Id, ref x, ref y, ref w, ref h, UiScale, Screen.width, Screen.height);
                    r = new Rect(x, y, w, h);
                }
                b.Rect = b.Shown = r;
            }
        }

        void Touches(IReadOnlyList<Touch> touches, HudPrefs hud)
        {
            _seen.Clear();
            if (touches != null)
                foreach (var t in touches)
                {
                    if (t.phase == TouchPhase.Ended || t.phase == TouchPhase.Canceled) continue;
                    // GUI space, as the HUD lays out: y grows down.
                    var p = new Vector2(t.position.x, Screen.height - t.position.y);
                    _seen.Add(t.fingerId);
                    if (_fingers.TryGetValue(t.fingerId, out var fg) && t.phase == TouchPhase.Began) { Lift(t.fingerId); fg = null; }
                    if (fg != null) Drag(fg, p, hud);
                    else Land(t.fingerId, p);
                }
            _gone.Clear();
            foreach (var kv in _fingers) if (!_seen.Contains(kv.Key)) _gone.Add(kv.Key);
            foreach (int id in _gone) Lift(id);
            // A held button whose owner took it off the screen lets go.
            _gone.Clear();
            foreach (var kv in _fingers)
                if (kv.Value.Role == Role.Press && kv.Value.Button.Rect.width <= 0f) _gone.Add(kv.Key);
            foreach (int id in _gone) Lift(id);
        }

        Button HitTest(Vector2 p)
        {
            // Drawn in order, so the last one is on top; sticks sit at the front of the list, below.
            for (int i = Buttons.Count - 1; i >= 0; i--)
            {
                var b = Buttons[i];
                if (b.Rect.width > 0f && b.Rect.Contains(p)) return b;
            }
            return null;
        }

        bool Taken(Role role)
        {
            foreach (var fg in _fingers.Values) if (fg.Role == role) return true;
            return false;
        }

        void Land(int id, Vector2 p)
        {
            var fg = new Finger { From = p, Last = p };
            Button b = HitTest(p);
            if (EditMode)
            {
                _fingers[id] = fg;
                if (_editPanel.Contains(p)) return;
                Selected = b != null && b.Id != null ? b : null;
                if (Selected != null) { fg.Role = Role.Edit; fg.Button = b; }
                return;
            }
            if (b != null && b.Kind != Kind.None)
            {
                var role = b.Right ? Role.Right : Role.Move;
                _fingers[id] = fg;
                if (Taken(role)) return;
                fg.Role = role;
                fg.Button = b;
                b.Held = true;
                if (b.Right) RightPos = p; else { StickPos = p; SprintLock.FingerDown(); }
                return;
            }
            _fingers[id] = fg;
            if (b != null)
            {
                fg.Role = Role.Press;
                fg.Button = b;
                b.Held = true;
                b.Knob = Vector2.zero;
                b.OnPress?.Invoke();
                return;
            }
            bool left = p.x < Screen.width * 0.5f;
            if (Scheme == MoveScheme.FloatingStick && (left || RightStickMode))
            {
                var role = left ? Role.Move : Role.Right;
                if (!Taken(role))
                {
                    fg.Role = role;
                    if (left) { StickActive = true; StickOrigin = StickPos = p; SprintLock.FingerDown(); }
                    else { RightActive = true; RightOrigin = RightPos = p; }
                    return;
                }
            }
            if (!(RightStickMode && !left) && !Taken(Role.Look)) fg.Role = Role.Look;
        }

        void Drag(Finger fg, Vector2 p, HudPrefs hud)
        {
            Vector2 d = p - fg.Last;
            fg.Last = p;
            switch (fg.Role)
            {
                case Role.Edit:
                    if (d.sqrMagnitude > 0f) Dragged?.Invoke(fg.Button, d);
                    break;
                case Role.Look:
                    Turn(d, hud);
                    break;
                case Role.Press:
                    if (!fg.Button.LookDrag) break;
                    fg.Button.Knob = Vector2.ClampMagnitude(p - fg.From, Mathf.Max(1f, fg.Button.Rect.width * 0.3f));
                    Turn(d, hud);
                    break;
                case Role.Move:
                    StickPos = p;
                    break;
                case Role.Right:
                    RightPos = p;
                    break;
            }
        }

        void Lift(int id)
        {
            if (!_fingers.TryGetValue(id, out var fg)) return;
            _fingers.Remove(id);
            var b = fg.Button;
            switch (fg.Role)
            {
                case Role.Move:
                case Role.Right:
                    if (b == null)
                    {
                        if (fg.Role == Role.Move) StickActive = false; else RightActive = false;
                    }
                    else { b.Held = false; b.PadX = b.PadY = 0; }
                    // Let go first: a lock that is on keeps running without the finger.
                    if (fg.Role == Role.Move) SprintLock.FingerUp();
                    break;
                case Role.Press:
                    b.Held = false;
                    b.Knob = Vector2.zero;
                    break;
            }
        }

        void ReleaseFingers()
        {
            _gone.Clear();
            _gone.AddRange(_fingers.Keys);
            foreach (int id in _gone) Lift(id);
        }

        // The sticks and pads under the fingers into the move axes and the right stick.
        void Axes(float dt, ref float mx, ref float mz, ref bool sprint)
        {
            foreach (var fg in _fingers.Values)
            {
                if (fg.Role != Role.Move && fg.Role != Role.Right) continue;
                var b = fg.Button;
                float x, z;
                bool push = false;
                if (b != null && b.Kind == Kind.Pad)
                {
                    Vector2 d = fg.Last - b.Rect.center;
                    float half = b.Horizontal ? b.Rect.width * 0.5f : Mathf.Min(b.Rect.width, b.Rect.height) * 0.5f;
                    TouchMap.Pad(d.x, d.y, half, b.Horizontal, out b.PadX, out b.PadY);
                    x = b.PadX;
                    z = b.PadY;
                    if (fg.Role == Role.Move) SprintLock.Pad(b.PadY, _clock);
                }
                else
                {
                    // A zone's thumb travels to 0.8 of its ring, as it is drawn; a floating one to its radius.
                    Vector2 origin = b != null ? b.Rect.center : fg.Role == Role.Move ? StickOrigin : RightOrigin;
                    float travel = b != null ? b.Rect.width * 0.4f : StickRadius;
                    Vector2 d = fg.Last - origin;
                    TouchMap.Stick(d.x, d.y, travel, out x, out z, out push);
                    if (fg.Role == Role.Move && travel > 0f) SprintLock.Stick(d.x / travel, -d.y / travel, dt);
                }
                if (fg.Role == Role.Right) { RightX = x; RightY = z; continue; }
                mx += x;
                mz += z;
                sprint |= push;
            }
            // A locked sprint runs on by itself once the thumb is off the stick.
            if (SprintLock.Locked && !SprintLock.Held && !Taken(Role.Move)) mz = 1f;
            sprint |= SprintLock.Locked || SprintToggled;
        }

        void Keys(in Frame f, HudPrefs hud, ref float mx, ref float mz, ref bool sprint)
        {
            if (f.Held == null) return;
            bool[] held = f.Held, down = f.Down;
            bool H(KeyBinds.Act a) => held[(int)a];
            bool D(KeyBinds.Act a) => down != null && down[(int)a];
            float x = (H(KeyBinds.Act.Right) ? 1f : 0f) - (H(KeyBinds.Act.Left) ? 1f : 0f);
            float z = (H(KeyBinds.Act.Forward) ? 1f : 0f) - (H(KeyBinds.Act.Back) ? 1f : 0f);
            if (D(KeyBinds.Act.Crouch)) CrouchToggled = !CrouchToggled;
            _crouchHeld = H(KeyBinds.Act.CrouchHold);
            KeySprint.ToggleMode = hud.SprintToggle;
            KeySprint.DoubleTapForward = hud.DoubleTapForward;
            KeySprint.Step(_clock, D(KeyBinds.Act.Forward), H(KeyBinds.Act.Forward), D(KeyBinds.Act.Back),
                D(KeyBinds.Act.Sprint), H(KeyBinds.Act.Sprint), D(KeyBinds.Act.AutoRun), x != 0f || z != 0f, Crouch,
                out bool forward, out bool run);
            if (forward && z == 0f) z = 1f;
            mx += x;
            mz += z;
            sprint |= run;
            if (D(KeyBinds.Act.Jump)) JumpPressed = true;
            Up |= H(KeyBinds.Act.Up);
        }

        void Look(in Frame f, HudPrefs hud, float dt)
        {
            float invert = hud.InvertY ? -1f : 1f;
            if (f.Mouse.sqrMagnitude > 0f)
            {
                float s = Settings.MouseSensitivity * (Aiming ? hud.AdsMouse : 1f) * AssistScale;
                Yaw += f.Mouse.x * s;
                Pitch -= f.Mouse.y * s * invert;
                LookIdle = 0f;
            }
            bool gyro = GyroActive && f.Gyro.HasValue;
            // A gyro that wakes takes the way the phone is held now as level.
            if (gyro && !_gyroOn) _gyro.Recenter();
            _gyroOn = gyro;
            if (gyro)
            {
                Vector3 g = f.Gyro.Value;
                _gyro.Step(g.x, g.y, f.LandscapeRight, dt, hud.GyroYaw, hud.GyroPitch, hud.GyroInvert,
                    out float dYaw, out float dPitch);
                Yaw += dYaw;
                Pitch += dPitch;
                if (dYaw != 0f || dPitch != 0f) LookIdle = 0f;
            }
            Yaw = Mathf.Repeat(Yaw, 360f);
            Pitch = Mathf.Clamp(Pitch, -89f, 89f);
        }

        // A finger's travel in pixels into the view's turn.
        void Turn(Vector2 d, HudPrefs hud)
        {
            if (d.sqrMagnitude <= 0f) return;
            float k = LookPerPixel / Mathf.Max(0.01f, UiScale) * Settings.TouchSensitivity
                * (Aiming ? hud.AdsTouch : 1f) * AssistScale;
            Yaw += d.x * k;
            Pitch += d.y * k * (hud.InvertY ? -1f : 1f);
            LookIdle = 0f;
        }
    }
}
