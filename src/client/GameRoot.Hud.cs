using GaldaLix.Shared;
using UnityEngine;

namespace GaldaLix.Client
{
    /// <summary>
    /// GameRoot's side of the HUD: the on-screen parts live on the scene object beside it (the HUD,
    /// the vehicle HUD, the loot strip, voice); the HUD's controls
    /// are built for each world entered and laid out every frame before the input reads them; and the
    /// few lines the HUD asks of the game's state (aim and reach hints, the code lock's manage hold).
    /// </summary>
    public sealed partial class GameRoot
    {
        // A held press on the lock button of an own door opens its keypad to change the code.
        const float ManageHoldSeconds = 0.6f;

        public Hud Hud { get; private set; }
        public VehicleHud VehicleHud { get; private set; }

        /// <summary>Under the crosshair, when no prompt is shown: why the hammer can't touch what it aims at.</summary>
        public string AimHint { get; private set; } = "";
        /// <summary>Under the crosshair: the aimed thing can be used, but only from closer.</summary>
        public string ReachHint { get; private set; } = "";

        public bool ManageHolding => _manageFrom >= 0f;
        public float ManageHoldProgress => ManageHolding ? Mathf.Clamp01((Time.unscaledTime - _manageFrom) / ManageHoldSeconds) : 0f;

        float _manageFrom = -1f;
        GameClient _hudFor;
        LootStrip _strip;

        partial void JoinHud()
        {
            Hud = gameObject.AddComponent<Hud>();
            Hud.Init(this);
            VehicleHud = gameObject.AddComponent<VehicleHud>();
            VehicleHud.Init(this);
            (_strip = gameObject.AddComponent<LootStrip>()).Init(this);
            Hud.Voice = gameObject.AddComponent<VoiceChat>();
            Hud.Voice.Init(this);
        }

        partial void StepHud()
        {
            if (_hudFor != Client)
            {
                // A new world: new controls, wired to this connection.
                _hudFor = Client;
                Hud.BuildButtons();
                _strip.BuildButtons();
                VehicleHud.BuildButtons();
            }
            Hud.UpdateLayout();
            _strip.Layout();
            VehicleHud.Layout();
            Keys();
            Hints();
            ManageHold();
        }

        // The HUD's own pages on their keys, unless a text field has the keyboard.
        void Keys()
        {
            if (Settings.TouchMode || Hud.SocialTextFocus || Hud.ChatTyping || Paused || Client.Dead) return;
            if (KeyBinds.Down(KeyBinds.Act.Map)) Hud.ToggleMap();
            if (KeyBinds.Down(KeyBinds.Act.Social)) Hud.SocialOpen = !Hud.SocialOpen;
            if (!BuildMode || InventoryOpen || AdminOpen) return;
            // The picker's keys: a digit picks a piece of the section, with Shift a section; the wheel runs through all.
            bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            for (int i = 0; i < 9; i++)
                if (Input.GetKeyDown(KeyCode.Alpha1 + i))
                {
                    if (shift) Hud.SelectBuildTab(i);
                    else Hud.PickBuildTile(i);
                }
            float wheel = Input.mouseScrollDelta.y;
            if (wheel != 0f) Hud.StepBuildPiece(wheel < 0f ? 1 : -1);
        }

        // The use key goes to the loot strip's take-all when the HUD chose the strip for it.
        bool TakeAllKey() => Hud.UseGoesToStrip && _strip.TakeAllKey();

        /// <summary>Opens the inventory on the workbench's crafting or research page.</summary>
        public void OpenWorkbench(bool research) => Hud?.OpenWorkbench(research);

        void Hints()
        {
            AimHint = HoldingHammer && _aimed != null && !MayChange ? "Чужая постройка: молоток её не меняет" : "";
            bool far = _aimed != null && ViewRay(GameConfig.BuildReach, out RayHit hit) && hit.Distance > GameConfig.InteractRange;
            ReachHint = far && !BuildMode && Interactables.Of(_aimed.Kind) != InteractKind.None ? "Подойдите ближе" : "";
        }

        void ManageHold()
        {
            bool held = Hud.LockHeld || (!Settings.TouchMode && KeyBinds.Held(KeyBinds.Act.Lock));
            if (!held || !AimedOwnDoor || Hud.KeypadOpen) { _manageFrom = -1f; return; }
            if (_manageFrom < 0f) _manageFrom = Time.unscaledTime;
            if (ManageHoldProgress < 1f) return;
            _manageFrom = -1f;
            Hud.OpenKeypad(_aimed.Id, Hud.KeypadMode.Manage);
        }
    }
}
