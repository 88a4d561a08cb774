/*
 * Turns the player's nearness to vehicles and their key, touch and scripted input into vehicle
 * requests on the client, and draws the matching prompts, speed panel and repair window.
 * BuildButtons registers this HUD's buttons and touch zones once in the shared control list, each
 * starting off-screen. Each frame OnFoot or Seated reads input and sets the hint, Layout then
 * gives rects only to the buttons that apply now, and OnGUI draws from the state those calls left.
 * The on-foot choice of vehicle to enter, push or open is made by Target, PushTarget and
 * CrateTarget. TryEnter opens the repair window for a broken vehicle by setting RepairId, and
 * RepairId is cleared again from DrawRepair.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using GaldaLix.Shared;

namespace GaldaLix.Client
{
    /// <summary>
    /// Vehicle controls: on foot -> Enter / Push / Crate prompts and touch buttons;
    /// seated -> Exit, View and drive controls, plus the speed panel and the repair window.
    /// Touch: sticks + gas/brake/handbrake/drift; keyboard: W/A/S/D, Space = handbrake, R = flip.
    /// </summary>
    public sealed class VehicleHud : MonoBehaviour
    {
        GameRoot _root;
        /// <summary>
        /// Buttons with a null press action (push, gas, brake, handbrake, drift, flip) are read
        /// through their Held state each frame rather than acting on a press.
        /// </summary>
        Controls.Button _enter, _push, _crate, _exit, _gas, _brake, _hand, _drift, _flip, _view, _menu;
        Controls.Button _carStick, _carPad, _heliL, _heliR, _heliLPad, _heliRPad;
        /// <summary>
        /// Every button this HUD added to the shared list, so Layout can hide all of them at once
        /// and can tell them apart from other HUDs' buttons.
        /// </summary>
        readonly System.Collections.Generic.List<Controls.Button> _mine = new System.Collections.Generic.List<Controls.Button>();
        /// <summary>
        /// UI scale: the shorter screen side divided by 720, e.g. 1920x1080 gives 1.5.
        /// </summary>
        float _u = 1f;
        /// <summary>
        /// Prompt drawn under the screen centre on foot; it is rebuilt from scratch on every OnFoot
        /// and Seated call.
        /// </summary>
        string _hint = "";

        /// <summary>
        /// Seconds the Use key must stay held before a press counts as pushing instead of a tap.
        /// </summary>
        const float PushHoldDelay = 0.35f;
        /// <summary>
        /// Minimum unscaled seconds between two push requests.
        /// </summary>
        const float PushRepeat = 0.2f;
        /// <summary>
        /// State of the tap-or-hold detector for the Use key: armed by EDown, advanced and resolved
        /// in OnFoot.
        /// </summary>
        bool _eDown;
        float _eHeld;
        float _nextPush;
        bool _eCrate;
        /// <summary>
        /// True while the one-time setup on entering a seat has run and LeftVehicle has not yet
        /// undone it.
        /// </summary>
        bool _wasSeated;
        GUIStyle _label, _small;
        GUIStyle _panelTitle, _row, _btn;

        /// <summary>
        /// While Scripted is set, Seated sends the Script* values in place of player input; flip
        /// still comes from the player.
        /// </summary>
        public static bool Scripted;
        public static float ScriptThrottle;
        public static float ScriptSteer;
        public static float ScriptRoll;
        public static float ScriptLift;
        public static bool ScriptHandbrake;
        public static bool ScriptDrift;

        /// <summary>
        /// Id of the vehicle whose repair window is open; 0 means the window is closed.
        /// </summary>
        public int RepairId;

        /// <summary>
        /// Off-screen, zero-size rect used as "hidden"; Layout tests for width &gt; 0 to see
        /// whether a button was placed this frame.
        /// </summary>
        static readonly Rect Hidden = new Rect(-1000f, -1000f, 0f, 0f);

        public void Init(GameRoot root) { _root = root; }

        Controls.Button Add(string label, Action press, string id = null, HudIcon icon = HudIcon.None)
        {
            // Every button starts hidden and only becomes visible once Layout gives it a rect.
            var b = new Controls.Button { Label = label, OnPress = press, Rect = Hidden, Id = id, Icon = icon };
            _root.Controls.Buttons.Add(b);
            _mine.Add(b);
            return b;
        }

        public void BuildButtons()
        {
            // Only the local list is reset; the buttons are appended to the shared list again on
            // each call.
            _mine.Clear();
            _enter = Add("Сесть", () => TryEnter(), "enter", HudIcon.Enter);
            _push = Add("Толкать", null, "push", HudIcon.Push);
            _crate = Add("Ящик", () => TryOpenCrate(), "crate", HudIcon.Crate);
            _exit = Add("Выйти", () => _root.Client.SendExitVehicle(), "v.exit", HudIcon.Exit);
            _gas = Add("Газ", null, "v.gas", HudIcon.Gas);
            _brake = Add("Тормоз", null, "v.brake", HudIcon.Brake);
            _hand = Add("Ручник", null, "v.hand", HudIcon.Handbrake);
            _drift = Add("Дрифт", null, "v.drift", HudIcon.Drift);
            _flip = Add("Перевернуть", null, "v.flip", HudIcon.Flip);
            _view = Add("Вид", ToggleView, "v.view", HudIcon.View);
            _menu = Add("Меню", () => _root.Paused = true, "v.menu", HudIcon.Menu);
            // The stick and pad zones carry no label or action; the player's touch input on them
            // is read back through the controls, not through a press handler.
            _carStick = Zone("v.car.stick", Controls.Kind.Stick, false);
            _carPad = Zone("v.car.pad", Controls.Kind.Pad, false);
            _carPad.Horizontal = true;
            _heliL = Zone("v.heli.l", Controls.Kind.Stick, false);
            _heliR = Zone("v.heli.r", Controls.Kind.Stick, true);
            _heliLPad = Zone("v.heli.lpad", Controls.Kind.Pad, false);
            _heliRPad = Zone("v.heli.rpad", Controls.Kind.Pad, true);
        }

        Controls.Button Zone(string id, Controls.Kind kind, bool right)
        {
            // Add appends at the end, so the zone is then moved to index 0, putting every zone
            // ahead of all other buttons in the shared list.
            var b = Add("", null, id, HudIcon.None);
            b.Kind = kind;
            b.Right = right;
            _root.Controls.Buttons.Remove(b);
            _root.Controls.Buttons.Insert(0, b);
            return b;
        }
        void ToggleView() { var v = _root.View?.Vehicles; if (v != null) v.FirstPerson = !v.FirstPerson; }

        /// <summary>Vehicle with the nearest seat within reach; the one under the cursor is preferred.</summary>
        public ClientVehicle Target()
        {
            var cl = _root.Client;
            // No enter target while seated, dead, or before the view exists.
            if (cl == null || cl.InVehicle || cl.Dead || _root.View == null) return null;
            var eye = new Vector3(cl.RenderX, cl.RenderY + 1f, cl.RenderZ);
            Aim.Direction(cl.Yaw, cl.Pitch, out float dx, out float dy, out float dz);
            float eh = _root.View.EyeHeight;   // what the camera actually uses
            ClientVehicle aimed = null, nearest = null;
            // The aim ray starts at the camera height and reaches 4 units; a vehicle solid stores
            // its vehicle id negated, so it is negated back for the lookup.
            if (cl.World.Raycast(cl.RenderX, cl.RenderY + eh, cl.RenderZ, dx, dy, dz,
                    4f, out var hit, false, false)
                && hit.Solid != null && hit.Solid.Kind == SolidKind.Vehicle)
                cl.Vehicles.TryGetValue(-hit.Solid.EntityId, out aimed);
            // Proximity: the nearest seat of any visible vehicle decides.
            float best = float.MaxValue;
            foreach (var v in cl.Vehicles.Values)
            {
                if (!v.Visible) continue;
                for (int s = 0; s < v.Seats.Length; s++)
                {
                    var p = VehicleDefs.SeatPos(in v.State, v.Kind, s);
                    float d = (new Vector3(p.X, p.Y, p.Z) - eye).magnitude;
                    // The aimed vehicle gets 0.5 off each seat distance: an aimed seat at 3.3
                    // counts as 2.8 and passes the 3-unit limit, and it also beats another
                    // vehicle's seat at 2.9.
                    if (v == aimed) d -= 0.5f;   // preference for the one under the cursor
                    if (d < best) { best = d; nearest = v; }
                }
            }
            // best stays at MaxValue when no vehicle is visible, which fails this test and returns
            // null.
            return best <= 3f ? nearest : null;
        }

        public bool TryEnter()
        {
            var v = Target();
            if (v == null) return false;
            // A broken vehicle cannot be entered; a press opens its repair window instead and
            // still counts as handled.
            if (v.Broken)
            {
                RepairId = v.Id;
                return true;
            }
            // -1 leaves the choice of seat to the receiving side.
            _root.Client.SendEnterVehicle(v.Id, -1);
            return true;
        }

        /// <summary>
        /// Closed means RepairId is 0, so an id of 0 can never keep the window open.
        /// </summary>
        public bool RepairOpen => RepairId != 0;

        /// <summary>
        /// Vehicle name in the grammatical form used after "ящик"; any kind other than truck or
        /// minicopter gets the buggy form.
        /// </summary>
        static string Of(VehicleKind k)
        {
            switch (k)
            {
                case VehicleKind.Truck: return "пикапа";
                case VehicleKind.Minicopter: return "«Стрекозы»";
            }
            return "багги";
        }

        /// <summary>Vehicle whose storage the player looks at, within reach and allowed to open.</summary>
        public ClientVehicle CrateTarget()
        {
            var cl = _root.Client;
            if (cl == null || cl.InVehicle || cl.Dead || _root.View == null) return null;
            Aim.Direction(cl.Yaw, cl.Pitch, out float dx, out float dy, out float dz);
            var eye = new Vector3(cl.RenderX, cl.RenderY + _root.View.EyeHeight, cl.RenderZ);
            var dir = new Vector3(dx, dy, dz);
            ClientVehicle best = null;
            // Starting at 0.88 means a vehicle is chosen only when the direction to its storage is
            // within roughly 28 degrees of the view direction, and the one most directly ahead
            // wins.
            float bestDot = 0.88f;
            foreach (var v in cl.Vehicles.Values)
            {
                // Broken vehicles are skipped here; their interaction goes through the repair
                // window.
                if (!v.Visible || v.Broken) continue;
                // Storage access is decided from the owner, the local player id and whether the
                // owner is a teammate or clanmate.
                if (!VehicleDefs.MayOpenStorage(v.Owner, cl.MyId, cl.IsTeammate(v.Owner) || cl.IsClanmate(v.Owner))) continue;
                var s = VehicleDefs.StoragePos(in v.State, v.Kind);
                var p = new Vector3(s.X, s.Y, s.Z);
                // Reach is measured from the body point 1 unit up (limit 2.2), while aim is
                // measured from the camera, so both must pass.
                if ((p - new Vector3(cl.RenderX, cl.RenderY + 1f, cl.RenderZ)).magnitude > 2.2f) continue;
                float dot = Vector3.Dot((p - eye).normalized, dir);
                if (dot > bestDot) { bestDot = dot; best = v; }
            }
            return best;
        }

        public bool TryOpenCrate()
        {
            var v = CrateTarget();
            if (v == null) return false;
            _root.Client.SendOpenVehicleStorage(v.Id);
            return true;
        }

        string EnterHint(ClientVehicle v)
        {
            var cl = _root.Client;
            string into = v.Kind == VehicleKind.Minicopter ? "в «Стрекозу»" : v.Kind == VehicleKind.Truck ? "в пикап" : "в багги";
            // On touch the prompt drops the key name, because the player uses an on-screen button
            // instead.
            string key = Settings.TouchMode ? "" : KeyBinds.Name(KeyBinds.Key(KeyBinds.Act.Use)) + " — ";
            if (v.Broken) return key + "осмотреть ржавый пикап: ремонт";
            // A vehicle moving faster than 3 units per second gets a plain warning with no key,
            // after the broken check but before any seat check.
            if (v.State.Vel.Length > 3f) return "Транспорт движется";
            // The driver seat counts as free only when it is empty and the vehicle has no owner or
            // belongs to the local player; the passenger seats ignore ownership.
            bool driverFree = v.Seats[0] == 0 && (v.Owner == 0 || v.Owner == cl.MyId);
            bool passengerFree = false;
            for (int s = 1; s < v.Seats.Length; s++)
                if (v.Seats[s] == 0) passengerFree = true;
            if (driverFree)
                return key + (v.Kind == VehicleKind.Minicopter ? "сесть за штурвал «Стрекозы»" : v.Kind == VehicleKind.Truck ? "сесть за руль пикапа" : "сесть за руль багги");
            if (passengerFree)
                return key + "сесть " + into + " пассажиром";
            // Reached when the driver seat is taken or owned by someone else and every passenger
            // seat is occupied.
            return "Мест нет";
        }

        public void OnFoot()
        {
            var enter = Target();
            var crate = CrateTarget();
            string key = Settings.TouchMode ? "" : KeyBinds.Name(KeyBinds.Key(KeyBinds.Act.Use)) + " — ";
            // Hud.UseChoice decides whether the Use prompt is about the crate or about entering;
            // with no Hud the enter prompt is shown.
            var use = _root.Hud != null ? _root.Hud.UseChoice : UseSource.Vehicle;
            _hint = "";
            if (use == UseSource.VehicleCrate && crate != null)
                _hint = key + (crate.Kind == VehicleKind.Truck ? "открыть кузов и бак пикапа" : "открыть ящик " + Of(crate.Kind));
            else if (use == UseSource.Vehicle && enter != null)
                _hint = EnterHint(enter);

            bool pushing = false;
            // Tap-or-hold for Use: while held, time accumulates and after PushHoldDelay the press
            // turns into pushing; on release, a press shorter than that is a tap.
            if (_eDown)
            {
                if (KeyBinds.Held(KeyBinds.Act.Use))
                {
                    _eHeld += Time.deltaTime;
                    pushing = _eHeld >= PushHoldDelay;
                }
                else
                {
                    // On a tap armed for the crate, the crate is tried first and entering is only
                    // the fallback when no crate opens; a hold of 0.35 s or more does neither.
                    if (_eHeld < PushHoldDelay && (!_eCrate || !TryOpenCrate()))
                        TryEnter();
                    _eDown = false;
                }
            }
            // On touch the push button drives pushing directly while held, without the hold delay.
            if (_push != null && _push.Held) pushing = true;

            var push = PushTarget();
            // Requests are paced on unscaled time: a hold of 0.7 s sends about two, at 0.35 s and
            // again 0.2 s later, even though the hold itself is timed with scaled deltaTime.
            if (pushing && push != null)
            {
                _hint = "Толкаете " + (push.Kind == VehicleKind.Minicopter ? "«Стрекозу»" : push.Kind == VehicleKind.Truck ? "пикап" : "багги");
                if (Time.unscaledTime >= _nextPush)
                {
                    _nextPush = Time.unscaledTime + PushRepeat;
                    _root.Client.SendPushVehicle(push.Id);
                }
            }
            else if (push != null && enter != null && use == UseSource.Vehicle && !Settings.TouchMode && push.Seats[0] == 0)
            {
                _hint += "   ·   держать " + KeyBinds.Name(KeyBinds.Key(KeyBinds.Act.Use)) + " — толкать";
            }
        }

        public bool EDown(bool crate = false)
        {
            // Returns false without arming when nothing is in reach, so no tap or hold is tracked
            // for that press.
            if (Target() == null && PushTarget() == null && CrateTarget() == null) return false;
            _eDown = true;
            _eHeld = 0f;
            _eCrate = crate;
            return true;
        }

        /// <summary>Nearest empty-driver vehicle whose footprint is within pushing distance.</summary>
        public GaldaLix.Shared.ClientVehicle PushTarget()
        {
            var cl = _root.Client;
            if (cl == null || cl.InVehicle || cl.Dead) return null;
            ClientVehicle best = null;
            float bestGap = 1.3f;
            foreach (var v in cl.Vehicles.Values)
            {
                // Only vehicles with an empty driver seat can be pushed.
                if (!v.Visible || v.Seats[0] != 0) continue;
                // The player's height must be within 2 units of the bottom of the vehicle's body
                // band, so a player on a roof or far below does not count.
                if (Mathf.Abs(cl.RenderY - (v.State.Pos.Y + v.Def.BandBottom)) > 2f) continue;
                foreach (var c in v.Def.Circles)
                {
                    // Each footprint circle's offset is rotated by the vehicle's orientation and
                    // added to its position; only horizontal distance is used.
                    var w = v.State.Pos + v.State.Rot.Rotate(new Vec3(c.X, 0, c.Z));
                    float gx = cl.RenderX - w.X, gz = cl.RenderZ - w.Z;
                    // Gap is the distance to the circle's edge: radius 1 with its centre 2 units
                    // away gives 1.0, under the 1.3 limit; inside a circle the gap is negative and
                    // wins.
                    float d = Mathf.Sqrt(gx * gx + gz * gz) - c.R;
                    if (d < bestGap) { bestGap = d; best = v; }
                }
            }
            return best;
        }

        public void Seated(float dt)
        {
            var cl = _root.Client;
            var ctl = _root.Controls;
            _hint = "";
            // Runs once per entry: clears the building selection and the crouch toggle left over
            // from walking.
            if (!_wasSeated)
            {
                _root.BuildKind = StructureKind.None;
                ctl.CrouchToggled = false;
                _wasSeated = true;
            }
            if (!Settings.TouchMode)
            {
                // On keyboard the Use key exits, so the same key enters and leaves.
                if (KeyBinds.Down(KeyBinds.Act.Use)) cl.SendExitVehicle();
                if (KeyBinds.Down(KeyBinds.Act.View)) ToggleView();
            }
            var v = cl.MyVehicle;
            // Right-stick mode is on only for a touch player driving the minicopter, which needs
            // both sticks.
            ctl.RightStickMode = Settings.TouchMode && cl.Driving && v != null && v.Kind == VehicleKind.Minicopter;
            // Passengers, or a missing vehicle, send all-zero input each frame so no earlier drive
            // input stays applied.
            if (!cl.Driving || v == null)
            {
                cl.SetVehicleInput(0f, 0f, 0f, 0f, false, false, false);
                return;
            }
            bool touch = Settings.TouchMode;
            float throttle, steer;
            float roll = 0f, lift = 0f;
            bool handbrake;
            bool drift = false;
            // Flip is read for both vehicle kinds and is never replaced by the scripted values.
            bool flip = (!touch && KeyBinds.Held(KeyBinds.Act.Reload)) || _flip.Held;
            // Arrow keys give -1, 0 or 1 on each axis and are added to the movement axes below.
            float arrowX = (Input.GetKey(KeyCode.RightArrow) ? 1 : 0) - (Input.GetKey(KeyCode.LeftArrow) ? 1 : 0);
            float arrowZ = (Input.GetKey(KeyCode.UpArrow) ? 1 : 0) - (Input.GetKey(KeyCode.DownArrow) ? 1 : 0);
            if (VehicleDefs.IsCar(v.Kind))
            {
                if (touch)
                {
                    // Touch: the movement axes plus the gas and brake buttons are turned into
                    // throttle and steering by TouchMap.
                    TouchMap.Car(ctl.MoveX + arrowX, ctl.MoveZ + arrowZ, _gas.Held, _brake.Held, false, out throttle, out steer, out _);
                }
                else
                {
                    // Keyboard: adding arrows can reach 2 when W and Up are both held, so the sum
                    // is clamped to -1..1.
                    throttle = Mathf.Clamp(ctl.MoveZ + arrowZ, -1f, 1f);
                    steer = Mathf.Clamp(ctl.MoveX + arrowX, -1f, 1f);
                }
                handbrake = KeyBinds.Held(KeyBinds.Act.Jump) || _hand.Held;
                bool fwd = !touch && (KeyBinds.Held(KeyBinds.Act.Forward) || Input.GetKey(KeyCode.UpArrow));
                bool back = !touch && (KeyBinds.Held(KeyBinds.Act.Back) || Input.GetKey(KeyCode.DownArrow));
                // Drift is requested by holding forward and back together on keyboard, gas and
                // brake together on touch, or the drift button, and it always forces full
                // throttle.
                drift = (fwd && back) || (_gas.Held && _brake.Held) || _drift.Held;
                if (drift) throttle = 1f;
            }
            else
            {
                handbrake = false;
                if (touch)
                {
                    // Touch copter: both sticks are turned into lift, yaw, pitch and roll by
                    // TouchMap; arrow keys are ignored here.
                    TouchMap.Copter(ctl.MoveX, ctl.MoveZ, ctl.RightX, ctl.RightY, out lift, out steer, out throttle, out roll);
                }
                else
                {
                    throttle = Mathf.Clamp(ctl.MoveZ + arrowZ, -1f, 1f);
                    // On keyboard the left/right arrows roll the copter instead of steering it,
                    // and lift is +1, 0 or -1 from the Up/Jump and Down keys.
                    steer = ctl.MoveX;
                    roll = arrowX;
                    bool up = KeyBinds.Held(KeyBinds.Act.Up) || KeyBinds.Held(KeyBinds.Act.Jump);
                    bool down = KeyBinds.Held(KeyBinds.Act.Down);
                    lift = (up ? 1 : 0) - (down ? 1 : 0);
                }
            }
            if (Scripted)
            {
                throttle = ScriptThrottle;
                steer = ScriptSteer;
                roll = ScriptRoll;
                lift = ScriptLift;
                handbrake = ScriptHandbrake;
                drift = ScriptDrift;
            }
            cl.SetVehicleInput(throttle, steer, roll, lift, handbrake, flip, drift);
        }

        public void LeftVehicle()
        {
            // Guarded by _wasSeated so repeated calls after leaving do nothing.
            if (!_wasSeated) return;
            _wasSeated = false;
            _root.Controls.RightStickMode = false;
            _root.Controls.CrouchToggled = false;
        }

        public void Layout()
        {
            var cl = _root.Client;
            if (_enter == null || cl == null) return;
            // H is the bottom edge of the safe area in GUI coordinates, which grow downward while
            // Screen.safeArea grows upward; top is the inset at the screen top, e.g. a height of
            // 1080 with safe yMin 40 and yMax 1040 gives H = 1040 and top = 40.
            _u = Mathf.Min(Screen.width, Screen.height) / 720f;
            Rect safe = Screen.safeArea;
            float W = safe.xMax;
            float H = Screen.height - safe.yMin;
            float top = Screen.height - safe.yMax;
            float m = 18f * _u;
            float big = 150f * _u;
            float mid = 96f * _u;
            // Everything this HUD owns is hidden first, so only the buttons placed below appear
            // this frame.
            foreach (var b in _mine) b.Rect = Hidden;
            bool touch = Settings.TouchMode;
            var group = Hud.EditGroup;
            if (!cl.InVehicle && (group == Hud.EditGroupKind.None || group == Hud.EditGroupKind.Foot))
            {
                bool edit = group == Hud.EditGroupKind.Foot;
                // When a gun is held or the foot group is being edited, the on-foot buttons move
                // left by one button width plus a margin.
                float shift = (_root.HoldingGun || edit) ? mid * 1.2f + m : 0f;
                // In the foot edit mode the buttons are shown even with no target, so they can be
                // positioned.
                if (touch && (edit || Target() != null))
                    _enter.Rect = new Rect(W - big - mid * 2f - m * 3f - shift, H - mid * 3f - m * 3f - 60f * _u, mid * 1.2f, mid);
                if (touch && (edit || PushTarget() != null))
                    _push.Rect = new Rect(W - big - mid * 2f - m * 3f - shift, H - mid * 4f - m * 4f - 60f * _u, mid * 1.2f, mid);
                if (touch && (edit || CrateTarget() != null))
                    _crate.Rect = new Rect(W - big - mid * 3.2f - m * 4f - shift, H - mid * 3f - m * 3f - 60f * _u, mid * 1.2f, mid);
                if (HudErgo.On)
                {
                    float eBig = HudErgo.Big(_u);
                    float eMid = HudErgo.Mid(_u);
                    Vector2 fire = HudErgo.FireCentre(W, H, _u, eBig);
                    // With the ergonomic layout on, only the buttons already made visible above
                    // are moved onto arcs around the fire button centre.
                    if (_enter.Rect.width > 0f) _enter.Rect = HudErgo.Arc(fire, _u, eBig, eMid, 2, 190f, eMid * 1.2f, eMid);
                    if (_push.Rect.width > 0f) _push.Rect = HudErgo.Arc(fire, _u, eBig, eMid, 2, 90f, eMid * 1.2f, eMid);
                    if (_crate.Rect.width > 0f) _crate.Rect = HudErgo.Arc(fire, _u, eBig, eMid, 3, 145f, eMid * 1.2f, eMid);
                }
                return;
            }
            // Seated or editing a vehicle group, every button owned by other HUDs is hidden,
            // leaving only this HUD's vehicle controls.
            foreach (var b in _root.Controls.Buttons)
                if (!_mine.Contains(b)) b.Rect = Hidden;
            // On keyboard the seated controls stay hidden.
            if (!touch) return;
            var v = cl.MyVehicle;
            if (group != Hud.EditGroupKind.None)
            {
                // Edit preview: any group other than Copter shows the buggy layout, with driving
                // and capsized forced on so every control, flip included, is laid out.
                LayoutSeated(group == Hud.EditGroupKind.Copter ? VehicleKind.Minicopter : VehicleKind.Buggy, true, true, W, H, top, m, big, mid);
                return;
            }
            if (v == null) return;
            LayoutSeated(v.Kind, cl.Driving, VehicleSim.Capsized(in v.State), W, H, top, m, big, mid);
        }

        void LayoutSeated(VehicleKind kind, bool driving, bool capsized, float W, float H, float top, float m, float big, float mid)
        {
            HudPrefs prefs = Settings.Hud;
            if (HudErgo.On)
            {
                LayoutSeatedErgo(kind, driving, capsized, W, H, top, m);
                return;
            }
            // Menu, exit and view are shown to passengers as well; everything after the driving
            // check is driver-only.
            _menu.Rect = new Rect(W - mid - m, top + 46f * _u, mid, 56f * _u);
            _exit.Rect = new Rect(W - mid - m, top + 46f * _u + 56f * _u + m, mid, 70f * _u);
            _view.Rect = new Rect(W - mid * 2f - m * 2f, top + 46f * _u + 56f * _u + m, mid, 70f * _u);
            if (!driving) return;
            if (capsized)
                _flip.Rect = new Rect(W * 0.5f - mid * 0.6f, top + 140f * _u, mid * 1.2f, mid * 0.8f);
            float left = Screen.safeArea.xMin;
            // 170-unit square centred 150 units in from the safe left edge and 165 units above H,
            // shared by the car stick and the copter's left controls.
            var leftStick = new Rect(left + 150f * _u - 85f * _u, H - 165f * _u - 85f * _u, 170f * _u, 170f * _u);
            if (VehicleDefs.IsCar(kind))
            {
                // The car's movement zone follows the player's scheme setting; any other scheme
                // leaves both car zones hidden.
                if (prefs.Car == MoveScheme.FixedStick) _carStick.Rect = leftStick;
                if (prefs.Car == MoveScheme.Buttons)
                    _carPad.Rect = new Rect(left + 30f * _u, H - 60f * _u - 130f * _u, 300f * _u, 130f * _u);
                // Gas is the large button at the bottom right; brake sits to its left, handbrake
                // above brake, and drift above gas, centred on it.
                _gas.Rect = new Rect(W - big - m, H - big - m - 30f * _u, big, big);
                _brake.Rect = new Rect(W - big - mid - m * 2f, H - mid - m - 30f * _u, mid, mid);
                _hand.Rect = new Rect(W - big - mid - m * 2f, H - mid * 2f - m * 2f - 30f * _u, mid, mid);
                _drift.Rect = new Rect(W - big - m + (big - mid) * 0.5f, H - big - mid - m * 2f - 30f * _u, mid, mid);
                // Highlight mirrors Held so the held gas and drift buttons are drawn lit.
                _drift.Highlight = _drift.Held;
                _gas.Highlight = _gas.Held;
                return;
            }
            var rightStick = new Rect(W - 150f * _u - 85f * _u, H - 165f * _u - 85f * _u, 170f * _u, 170f * _u);
            if (prefs.Copter == MoveScheme.FixedStick)
            {
                _heliL.Rect = leftStick;
                _heliR.Rect = rightStick;
            }
            if (prefs.Copter == MoveScheme.Buttons)
            {
                // Pads are 210-unit squares centred on the same points as the sticks.
                _heliLPad.Rect = new Rect(leftStick.center.x - 105f * _u, leftStick.center.y - 105f * _u, 210f * _u, 210f * _u);
                _heliRPad.Rect = new Rect(rightStick.center.x - 105f * _u, rightStick.center.y - 105f * _u, 210f * _u, 210f * _u);
            }
        }

        void LayoutSeatedErgo(VehicleKind kind, bool driving, bool capsized, float W, float H, float top, float m)
        {
            HudPrefs prefs = Settings.Hud;
            float big = HudErgo.Big(_u);
            float mid = HudErgo.Mid(_u);
            // Square menu, exit and view buttons separated by a fixed 10-unit gap instead of the
            // margin.
            float gap = 10f * _u;
            float y = top + 46f * _u;
            _menu.Rect = new Rect(W - mid - m, y, mid, mid);
            _exit.Rect = new Rect(W - mid - m, y + mid + gap, mid, mid);
            _view.Rect = new Rect(W - mid * 2f - m - gap, y + mid + gap, mid, mid);
            if (!driving) return;
            if (capsized)
                _flip.Rect = new Rect(W * 0.5f - mid * 0.6f, top + 140f * _u, mid * 1.2f, mid * 0.8f);
            Vector2 leftCentre = HudErgo.StickCentre(Screen.safeArea.xMin, H, _u);
            var leftStick = new Rect(leftCentre.x - 85f * _u, leftCentre.y - 85f * _u, 170f * _u, 170f * _u);
            if (VehicleDefs.IsCar(kind))
            {
                if (prefs.Car == MoveScheme.FixedStick) _carStick.Rect = leftStick;
                if (prefs.Car == MoveScheme.Buttons)
                    _carPad.Rect = new Rect(leftCentre.x - 160f * _u, H - 40f * _u - 140f * _u, 320f * _u, 140f * _u);
                Vector2 fire = HudErgo.FireCentre(W, H, _u, big);
                // Gas is centred on the fire centre given by HudErgo, and brake, handbrake and
                // drift go on its arc, each with its own angle value.
                _gas.Rect = new Rect(fire.x - big / 2f, fire.y - big / 2f, big, big);
                _brake.Rect = HudErgo.Arc(fire, _u, big, mid, 1, 200f, mid, mid);
                _hand.Rect = HudErgo.Arc(fire, _u, big, mid, 1, 155f, mid, mid);
                _drift.Rect = HudErgo.Arc(fire, _u, big, mid, 1, 90f, mid, mid);
                _drift.Highlight = _drift.Held;
                _gas.Highlight = _gas.Held;
                return;
            }
            Vector2 rightCentre = HudErgo.RightStickCentre(W, H, _u);
            var rightStick = new Rect(rightCentre.x - 85f * _u, rightCentre.y - 85f * _u, 170f * _u, 170f * _u);
            if (prefs.Copter == MoveScheme.FixedStick)
            {
                _heliL.Rect = leftStick;
                _heliR.Rect = rightStick;
            }
            if (prefs.Copter == MoveScheme.Buttons)
            {
                // Both pads are centred on the ergonomic stick centres used for the sticks.
                _heliLPad.Rect = new Rect(leftCentre.x - 105f * _u, leftCentre.y - 105f * _u, 210f * _u, 210f * _u);
                _heliRPad.Rect = new Rect(rightCentre.x - 105f * _u, rightCentre.y - 105f * _u, 210f * _u, 210f * _u);
            }
        }

        void OnGUI()
        {
            if (ShotRunner.HideHud) return;
            var cl = _root != null ? _root.Client : null;
            // The repair window replaces the whole HUD and runs for every GUI event, since its
            // buttons need input events; the rest of OnGUI only draws.
            if (RepairOpen)
            {
                DrawRepair();
                return;
            }
            // No vehicle HUD while paused, in the inventory, or with a container open, unless the
            // strip flag is set.
            if (cl == null || !_root.InGame || cl.Dead || _root.Paused || _root.InventoryOpen
                || (cl.OpenContainer != null && !cl.StripOpen))
                return;
            if (Event.current.type != EventType.Repaint) return;

            _u = Mathf.Min(Screen.width, Screen.height) / 720f;
            int fontSize = Mathf.RoundToInt(22f * _u);
            // Styles are rebuilt only when the scaled font size changes, such as after a
            // resolution change.
            if (_label == null || _label.fontSize != fontSize)
            {
                _label = new GUIStyle(GUI.skin.label) { fontSize = fontSize, alignment = TextAnchor.MiddleCenter, richText = true };
                _label.normal.textColor = Color.white;
                _small = new GUIStyle(_label) { fontSize = Mathf.RoundToInt(16f * _u) };
            }
            float cx = Screen.width * 0.5f;
            float sh = Screen.height;
            if (!cl.InVehicle)
            {
                if (_hint != "")
                    GUI.Label(new Rect(cx - 300f * _u, Screen.height * 0.5f + 60f * _u, 600f * _u, 32f * _u), _hint, _label);
                return;
            }
            var v = cl.MyVehicle;
            if (v == null) return;
            var st = v.State;
            // Speed is the velocity component along the vehicle's forward axis times 3.6,
            // converting per-second units to per-hour thousandths: 10 forward gives 36; the
            // absolute value shows reversing as positive too.
            float kmh = Vec3.Dot(st.Vel, st.Rot.Forward) * 3.6f;
            string line = string.Format("<b>{0}</b>   {1:0} км/ч", v.Def.Name, Mathf.Abs(kmh));
            if (v.Kind == VehicleKind.Minicopter)
            {
                float alt = CopterSim.HeightAboveGround(in st, cl.World);
                // Altitude is clamped so it never shows negative, and the rotor value is shown as
                // a percentage.
                line += string.Format("   высота {0:0} м   ротор {1:0}%", Mathf.Max(0f, alt), st.Rotor * 100f);
            }
            if (v.Kind == VehicleKind.Truck)
            {
                // Bit value 2 in Status switches the truck line from the fuel readout to the
                // empty-tank warning.
                line += (v.Status & 2) != 0
                    ? "   <color=#ff8a6a>бак пуст: залейте горючее (окно кузова, ячейка «Бак»)</color>"
                    : string.Format("   бак: {0} горючего + {1}%", v.FuelItems, v.Tank);
            }
            if (!cl.Driving) line += "   (пассажир)";

            float w = 560f * _u;
            float h = 40f * _u;
            float y = sh - h - 70f * _u;
            // Background strip is 14 units taller than the text row to hold the health bar below
            // it.
            Fill(new Rect(cx - w / 2f, y, w, h + 14f * _u), new Color(0f, 0f, 0f, 0.42f));
            GUI.Label(new Rect(cx - w / 2f, y, w, h), line, _label);
            // Health ratio is clamped to 0..1 and fades the bar from red at 0 to green at 1.
            float hp = Mathf.Clamp01(v.Hp / v.Def.MaxHp);
            Fill(new Rect(cx - w / 2f + 10f * _u, y + h + 2f * _u, w - 20f * _u, 8f * _u), new Color(0f, 0f, 0f, 0.5f));
            Fill(new Rect(cx - w / 2f + 10f * _u, y + h + 2f * _u, (w - 20f * _u) * hp, 8f * _u),
                Color.Lerp(new Color(0.85f, 0.2f, 0.15f), new Color(0.35f, 0.8f, 0.3f), hp));

            string keys = KeyBinds.Name(KeyBinds.Key(KeyBinds.Act.View)) + " — вид   " + KeyBinds.Name(KeyBinds.Key(KeyBinds.Act.Use)) + " — выйти";
            string help;
            // Control help is for keyboard only; passengers get only look, view and exit keys.
            if (Settings.TouchMode)
                help = "";
            else if (!cl.Driving)
                help = "Мышь — обзор   " + keys;
            else if (VehicleDefs.IsCar(v.Kind))
                help = "W/S — газ/тормоз   W+S + руль — дрифт   A/D — руль   Пробел — ручник   R — перевернуть   " + keys;
            else
                help = "W/S — наклон вперёд/назад   A/D — поворот   ←/→ — крен   Shift/Ctrl — вверх/вниз   " + keys;
            if (help != "")
                GUI.Label(new Rect(cx - 500f * _u, sh - 36f * _u, 1000f * _u, 30f * _u), help, _small);
            // The capsize prompt names the R key, so it is shown only to a keyboard driver.
            if (cl.Driving && VehicleSim.Capsized(in st) && !Settings.TouchMode)
                GUI.Label(new Rect(cx - 300f * _u, sh * 0.3f, 600f * _u, 34f * _u), "Перевернулись: R — поставить на колёса", _label);
        }

        void DrawRepair()
        {
            var cl = _root.Client;
            // The window closes by itself when the player dies, enters a vehicle, the vehicle
            // leaves the client's list, or its horizontal distance exceeds 7 units.
            if (cl == null || !_root.InGame || cl.Dead || cl.InVehicle || !cl.Vehicles.TryGetValue(RepairId, out var v)
                || new Vector3(v.State.Pos.X - cl.RenderX, 0f, v.State.Pos.Z - cl.RenderZ).magnitude > 7f)
            {
                RepairId = 0;
                return;
            }
            _u = Mathf.Min(Screen.width, Screen.height) / 720f;
            // Styles are cached and rebuilt only when the scaled title size changes.
            if (_panelTitle == null || _panelTitle.fontSize != Mathf.RoundToInt(24f * _u))
            {
                _panelTitle = new GUIStyle(GUI.skin.label) { fontSize = Mathf.RoundToInt(24f * _u), fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, richText = true };
                _panelTitle.normal.textColor = Color.white;
                _row = new GUIStyle(_panelTitle) { fontSize = Mathf.RoundToInt(18f * _u), fontStyle = FontStyle.Normal };
                _btn = new GUIStyle(GUI.skin.button) { fontSize = Mathf.RoundToInt(20f * _u) };
            }
            ItemCost[] parts = TruckSim.Repair;
            float pw = 560f * _u;
            float rowH = 46f * _u;
            float pad = 16f * _u;
            // Panel height sums the padding, title row, subtitle row, one row per repair part and
            // the button row, so it grows with the part list.
            float ph = pad * 2f + 44f * _u + 30f * _u + parts.Length * rowH + 64f * _u;
            var panel = new Rect(Screen.width * 0.5f - pw / 2f, Screen.height * 0.5f - ph / 2f, pw, ph);
            Fill(panel, new Color(0.06f, 0.07f, 0.08f, 0.92f));
            float x = panel.x + pad;
            float y = panel.y + pad;
            GUI.Label(new Rect(x, y, pw - pad * 2f, 40f * _u), "Ржавый пикап · ремонт", _panelTitle);
            y += 44f * _u;
            GUI.Label(new Rect(x, y, pw - pad * 2f, 26f * _u),
                v.Broken ? "Принесите детали: они есть в брошенных машинах и военных ящиках" : "<color=#9fe08a>Пикап на ходу.</color> Горючее кладите в кузов", _row);
            y += 30f * _u;
            bool canInstall = false;
            for (int n = 0; n < parts.Length; n++)
            {
                int need = parts[n].Count;
                // Brought counts are matched to parts by index; a missing or short array counts as
                // 0, and extra parts count only up to the need, so 5 brought against a need of 3
                // shows as ready.
                int have = v.Brought != null && n < v.Brought.Length ? Mathf.Min(v.Brought[n], need) : 0;
                int inBag = cl.Inv.CountOf(parts[n].Item);
                // Install becomes possible once any part still lacking is present in the
                // inventory, even if others are still missing.
                if (have < need && inBag > 0) canInstall = true;
                var r = new Rect(x, y, pw - pad * 2f, rowH - 6f * _u);
                Fill(r, new Color(1f, 1f, 1f, 0.06f));
                Icons.Draw(new Rect(r.x + 4f * _u, r.y + 3f * _u, r.height - 6f * _u, r.height - 6f * _u), parts[n].Item, 1f);
                float textX = r.x + r.height + 6f * _u;
                float barW = 170f * _u;
                GUI.Label(new Rect(textX, r.y, 240f * _u, r.height), Items.Get(parts[n].Item).Name, _row);
                float barX = r.xMax - barW - 8f * _u;
                Fill(new Rect(barX, r.y + r.height * 0.3f, barW, r.height * 0.4f), new Color(0f, 0f, 0f, 0.5f));
                // Max(1, need) keeps a part with a zero count from dividing by zero.
                Fill(new Rect(barX, r.y + r.height * 0.3f, barW * have / Mathf.Max(1, need), r.height * 0.4f),
                    have >= need ? new Color(0.35f, 0.75f, 0.3f) : new Color(0.85f, 0.6f, 0.2f));
                string count = have >= need ? "готово" : string.Format("{0}/{1}", have, need) + (inBag > 0 ? string.Format("  (у вас {0})", inBag) : "");
                GUI.Label(new Rect(barX - 150f * _u, r.y, 145f * _u, r.height), count, new GUIStyle(_row) { alignment = TextAnchor.MiddleRight });
                y += rowH;
            }
            y += 10f * _u;
            float bw = (pw - pad * 3f) / 2f;
            // GUI.enabled is reset to true right after the install button so the close button
            // always stays usable.
            GUI.enabled = v.Broken && canInstall;
            if (GUI.Button(new Rect(x, y, bw, 46f * _u), "Установить детали", _btn))
                cl.SendRepairVehicle(v.Id);
            GUI.enabled = true;
            if (GUI.Button(new Rect(x + bw + pad, y, bw, 46f * _u), "Закрыть", _btn))
                RepairId = 0;
        }

        /// <summary>
        /// Tints the built-in white texture with the colour, then restores GUI.color so later
        /// drawing is not tinted.
        /// </summary>
        static void Fill(Rect r, Color col)
        {
            var prev = GUI.color;
            GUI.color = col;
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = prev;
        }
    }
}
