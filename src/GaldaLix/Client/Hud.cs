/*
 * Draws the menus and the in-game HUD with Unity's immediate-mode GUI, and owns the on-screen
 * touch buttons. Init must run first because it stores the root that every later call
 * dereferences. BuildButtons registers each button in the root's Controls list and subscribes the
 * current client's item-gain event to a small pickup feed. UpdateLayout then places those buttons
 * from the screen's safe area and a scale factor taken from the shorter screen side. On each GUI
 * event, OnGUI draws one screen, chosen by a fixed priority order. Text styles are rebuilt only
 * when the rounded font size changes.
 */
using System.Collections.Generic;
using GaldaLix.Shared;
using UnityEngine;
using Items = GaldaLix.Shared.Items;

namespace GaldaLix.Client
{
    /// <summary>Everything on screen: buttons, bars, text.</summary>
    public sealed partial class Hud : MonoBehaviour
    {
        /// <summary>
        /// Set by Init. Measure, BuildButtons and OnGUI all dereference it, so Init must run before
        /// any of them.
        /// </summary>
        GameRoot _root;
        Controls.Button _attack;
        Controls.Button _jump;
        Controls.Button _use;
        Controls.Button _build;
        Controls.Button _bag;
        Controls.Button _rotate;
        Controls.Button _crouch;
        Controls.Button _menu;
        Controls.Button _demolish;
        Controls.Button _reload;
        Controls.Button _aimButton;
        Controls.Button _lockBtn;
        int _selectedContainer;
        CraftCategory _category;
        float _recipeScroll;
        const string CraftTitleBench = "Крафт  <color=#9fd08a>у верстака</color>";
        const string CraftTitleHand = "Крафт  <color=#8a8e94>руками</color>";
        /// <summary>
        /// Goes through the same merge path as a real pickup from the client, always without the
        /// bonus flash.
        /// </summary>
        public void PreviewGain(ItemId item, int count) { OnGained(item, count, false); }

        bool _creditsOpen;
        float _roll;
        float _rollEndTimer;
        float _rollManualUntil;
        float _rollOpened;
        bool _rollPress;
        bool _rollDragged;
        Vector2 _rollPressAt;
        List<Credits.Line> _rollLines = new List<Credits.Line>();
        float[] _rollY;
        float[] _rollH;
        float _rollTotal;
        float _rollLayoutW;
        float _rollLayoutU;
        GUIStyle _rollHead;
        GUIStyle _rollNote;
        GUIStyle _rollName;
        GUIStyle _rollCredit;
        GUIStyle _rollLicence;
        static Texture2D _radial;
        const float RollSpeed = 46f;
        const float RollFast = 7f;
        const float RollRest = 7f;
        GUIStyle _rollHint;
        static Texture2D _vignette;
        float _rollLogoH;

        /// <summary>
        /// Safe-area insets in pixels from each screen edge, written by Measure and used as margins
        /// by every layout step.
        /// </summary>
        float _left;
        float _right;
        float _top;
        float _bottom;
        GUIStyle _label;
        GUIStyle _center;
        GUIStyle _small;
        GUIStyle _field;
        GUIStyle _title;
        GUIStyle _rich;
        GUIStyle _richSmall;
        GUIStyle _smallRich;
        GUIStyle _btnText;
        GUIStyle _btnSmall;
        GUIStyle _slotName;
        GUIStyle _count;
        GUIStyle _keyCap;
        GUIStyle _statNum;
        GUIStyle _promptVerb;
        GUIStyle _promptName;
        GUIStyle _heading;
        GUIStyle _tileKey;
        GUIStyle _badge;
        GUIStyle _deathTitle;
        GUIStyle _pauseTitle;
        GUIStyle _smallL;
        GUIStyle _smallR;
        GUIStyle _note;
        GUIStyle _noteR;
        GUIStyle _noteC;
        GUIStyle _keyHint;
        /// <summary>
        /// Cache key for EnsureStyles: the base font size, 22 * _u rounded. The styles are rebuilt
        /// only when this value changes.
        /// </summary>
        int _styleSize;

        /// <summary>
        /// Static switch that makes OnGUI show the death screen even while the client is alive.
        /// </summary>
        public static bool PreviewDeath;
        /// <summary>
        /// At most FeedMax lines show at once. A line stays opaque for FeedHold seconds after its
        /// last gain, then fades over FeedFade, so it disappears 3.4 s after the last pickup.
        /// </summary>
        const int FeedMax = 5;
        const float FeedHold = 3f;
        const float FeedFade = 0.4f;
        const float FeedBump = 0.2f;
        const float FeedBonusFlash = 0.9f;
        GUIStyle _feedStyle;
        /// <summary>
        /// The client whose Gained event is currently hooked. BuildButtons keeps it so it can
        /// unhook the old client when the client changes.
        /// </summary>
        GameClient _feedClient;
        GUIStyle _sliderStyle;
        GUIStyle _thumbStyle;
        GUIStyle _ammoBig;
        GUIStyle _ammoSpare;

        int _adminTab;
        float _adminScroll;
        float _adminDragFrom;
        bool _adminDragged;
        float _adminTimeSent;
        Texture2D _adminMap;
        List<Ruin> _adminRuins;
        string _adminFiltered;

        const float TabH = 40f;
        const float PickTile = 70f;
        const float PickGap = 6f;
        bool _tabsShort;
        Rect _pickerRect;
        bool _hammerDoor;
        AvatarPreview _preview;
        Rect _previewRect;
        float _previewSpin;
        bool _previewDragging;
        Controls.Button _fire2;
        Controls.Button _sprintBtn;
        Controls.Button _footStick;
        Controls.Button _footPad;
        Rect _lockAnchor;
        GUIStyle _tiny;
        public static EditGroupKind EditGroup;

        PlaqueTone _bannerTone;
        Glyph _bannerGlyph;
        byte _lastZone;
        int _seenPlaced;
        int _seenBlocked;
        bool _plaqueInit;
        const float BannerSeconds = 4f;
        const float BannerFade = 0.35f;

        KeypadMode _kpMode;
        int _kpDoor;
        bool _kpMsgBad;
        float _kpLockoutUntil;
        bool _kpMouseHeld;
        GameClient _kpClient;

        int _ovenId;
        float _ovenLog;
        const float FlySeconds = 0.4f;
        const float PopSeconds = 0.35f;

        ItemId _cardItem;
        ItemId _cardHover;
        Rect _cardAnchor;
        Rect _cardHoverAnchor;
        Rect _cardRect;
        Rect _cardClose;
        bool _cardPinned;
        ItemId _cardClosedItem;
        GUIStyle _infoMark;
        GUIStyle _cardBody;
        GUIStyle _cardTitle;

        string _fadeKey;
        float _fadeAt;
        Color _fadeColor;
        Matrix4x4 _fadeMatrix;

        Target _target;
        Material _rimMat;
        MaterialPropertyBlock _rimProps;
        TargetKind _rimKind;
        GameObject _rimObject;
        float _rimFade;
        float _rimPulse;
        const float NearAngle = 14f;
        Controls.Button _promptBtn;

        int _hoverContainer;
        Rect _hoverRect;
        ItemStack _hoverStack;
        const float HoverCardDelay = 0.7f;
        int _dragContainer;
        Vector2 _dragFrom;
        bool _dragging;
        ItemStack _dragStack;
        bool _dropDone;
        const float DragStart = 10f;

        Texture2D _mapTex;
        GameClient _mapFor;
        Material _miniMat;
        bool _miniMatTried;
        Controls.Button _mapBtn;
        float _mapCx;
        float _mapCz;
        const float MapMaxZoom = 10f;
        const float MiniRadiusMetres = 80f;
        bool _mapDrag;
        bool _mapMoved;
        Vector2 _mapFrom;
        Vector2 _mapLast;
        bool _mapPinch;
        float _mapPinchDist;
        Vector2 _mapPinchMid;
        float _mapTapTime;
        GUIStyle _mapLabel;
        GUIStyle _mapGrid;
        GUIStyle _mapTitle;
        int _mapStyleSize;

        BenchTab _benchTab;
        float _researchScroll;
        bool _researchScrollTo;
        static Texture2D _lockTex;
        string _detailText;
        string _researchDetailText;
        string _researchTitle;
        static Texture2D _scopeTex;

        public bool SettingsOpen;
        int _setTab;
        int _ctlTab;
        GUIStyle _slotRounds;

        public VoiceChat Voice;
        public bool ChatPanelOpen;
        public bool SocialOpen;
        Controls.Button _chatBtn;
        Controls.Button _micBtn;
        Controls.Button _micChannelBtn;
        ChatChannel _chatChannel;
        int _chatScroll;
        int _memberScroll;
        int _socialTab;
        bool _focusChat;
        bool _voiceDirty;
        GUIStyle _chatStyle;
        int _chatStyleSize;
        const string ChatField = "cinder-chat";
        const string ClanNameField = "cinder-clan-name";
        const string ClanTagField = "cinder-clan-tag";
        const float ChatShowSeconds = 12f;
        const float ChatFadeSeconds = 2f;
        int _seenChat;
        GUIStyle _chatField;
        string[] _devices;

        const int StatHealth = 0;
        const int StatFood = 1;
        const int StatWater = 2;
        static Texture2D[] _glyphs;

        Rect _techArea;
        bool _techDrag;
        bool _techMoved;
        bool _techPinch;
        Vector2 _techFrom;
        Vector2 _techLast;
        Vector2 _techPinchMid;
        float _techPinchDist;
        float _techTapTime;
        string _techCardText;
        string _techTipText;
        static Material _techLineMat;
        static Texture2D _techLineTex;
        const float TechMinZoom = 0.4f;
        const float TechMaxZoom = 2.2f;

        const int ToastMax = 4;
        const float ToastHold = 3.4f;
        const float ToastFade = 0.45f;
        const float ToastIn = 0.18f;
        GUIStyle _toastText;
        GUIStyle _toastMark;

        public static StructureKind[] BuildKinds => BuildMenu.All;

        /// <summary>
        /// Buttons are null until BuildButtons runs, so each one is null-checked. Holding either
        /// fire button counts as attacking.
        /// </summary>
        public bool AttackHeld => (_attack != null && _attack.Held) || (_fire2 != null && _fire2.Held);

        /// <summary>
        /// Fills the pool with FeedMax reusable lines. OnGained only recycles these entries and
        /// never allocates new ones.
        /// </summary>
        public void Init(GameRoot root) {
            _root = root;
            for (int i = 0; i < FeedMax; i++) _feedPool[i] = new FeedLine();
        }

        /// <summary>
        /// Merges repeated pickups of one item into a single line. For example, 3 wood and then 2
        /// more wood one second later give one line reading "+5" that pulses. If the second gain
        /// comes 4 s later, the old wood line is dropped and a new one starts from zero.
        /// </summary>
        void OnGained(ItemId item, int count, bool bonus) {
            // Ignores non-positive counts, ItemId.None, and item ids whose byte value is 102 or
            // more.
            if (count <= 0 || item == ItemId.None || (byte)item >= 102) return;
            float now = Time.unscaledTime;
            FeedLine line = null;
            for (int i = 0; i < _feed.Count; i++) {
                // A line can be reused only while it is still inside its opaque hold window.
                if (_feed[i].Item == item && now - _feed[i].At < FeedHold) { line = _feed[i]; break; }
            }
            if (line == null) {
                // Removes any fading line for the same item, so each item has at most one line on
                // screen.
                for (int i = _feed.Count - 1; i >= 0; i--)
                    if (_feed[i].Item == item) _feed.RemoveAt(i);
                // Evicts the oldest line when the feed is full. _feed only ever receives pool
                // entries, so after this at most FeedMax-1 pool lines are in use and the search
                // below always finds a free one.
                if (_feed.Count >= FeedMax) _feed.RemoveAt(0);
                foreach (FeedLine free in _feedPool) {
                    if (!_feed.Contains(free)) { line = free; break; }
                }
                line.Item = item;
                line.Count = 0;
                // Timestamps far in the past keep a fresh line from popping or flashing, unless a
                // bonus sets them again below.
                line.BumpAt = -10f;
                line.BonusAt = -10f;
                _feed.Add(line);
            } else {
                // A merged gain restarts the scale pulse without moving the line in the list.
                line.BumpAt = now;
            }
            line.Count += count;
            // Refreshing At restarts the hold window, so steady pickups keep the line fully
            // visible.
            line.At = now;
            if (bonus) {
                line.BonusAt = now;
                line.BumpAt = now;
            }
            // The label string is built here, once per gain, so drawing does not build a string
            // every frame.
            line.Text = "+" + line.Count;
        }

        /// <summary>
        /// Prunes expired lines, then stacks the remaining lines downward from an anchor so the
        /// newest line sits at the bottom. Each line gets its own slide, fade, pulse and bonus tag.
        /// </summary>
        void DrawFeed() {
            float now = Time.unscaledTime;
            for (int i = _feed.Count - 1; i >= 0; i--)
                if (now - _feed[i].At >= FeedHold + FeedFade) _feed.RemoveAt(i);
            if (_feed.Count == 0) return;
            float h = 44f * _u, gap = 5f * _u, margin = 18f * _u;
            float right = Screen.width - _right - margin;
            // With touch controls and a visible build button, the stack ends 12 * _u above that
            // button. Otherwise it ends at 60% of the safe height. The total stack height is
            // subtracted first: three lines at _u = 1 start 3 * 49 = 147 px above the anchor.
            float y = (Settings.TouchMode && _build != null && _build.Rect.width > 0f ? _build.Rect.y - 12f * _u : (Screen.height - _bottom) * 0.6f) - _feed.Count * (h + gap);
            Color oldColor = GUI.color;
            Matrix4x4 oldMatrix = GUI.matrix;
            for (int i = 0; i < _feed.Count; i++, y += h + gap) {
                FeedLine line = _feed[i];
                float age = now - line.At;
                // Alpha stays at 1 through the hold, then falls linearly to 0 over FeedFade.
                float alpha = age < FeedHold ? 1f : 1f - (age - FeedHold) / FeedFade;
                // Slides in over 0.18 s from 40 * _u to the right, fading in at the same time.
                float slide = Mathf.Clamp01(age / 0.18f);
                float w = 150f * _u;
                Rect box = new Rect(right - w + (1f - slide) * 40f * _u, y, w, h);
                float sinceBump = now - line.BumpAt;
                if (sinceBump < FeedBump) {
                    // k runs from 1 down to 0 over the bump, and scale = 1 + 0.18k². At 0.1 s, k =
                    // 0.5 and scale is about 1.045. The pivot is the box's right-middle, so the
                    // box grows leftward and stays flush with the screen edge.
                    float k = 1f - sinceBump / FeedBump;
                    float scale = 1f + 0.18f * k * k;
                    GUIUtility.ScaleAroundPivot(new Vector2(scale, scale), new Vector2(box.xMax, box.center.y));
                }
                GUI.color = new Color(1f, 1f, 1f, alpha * slide);
                Round(box, new Color(0.05f, 0.06f, 0.07f, 0.62f), h * 0.5f);
                Rect icon = new Rect(box.x + 4f * _u, box.y + 1f * _u, h - 2f * _u, h - 2f * _u);
                // If no icon was drawn, the item name is added to the text so the line still
                // identifies the item.
                string text = Icons.Draw(icon, line.Item, 1f) ? line.Text : line.Text + " " + Items.Get(line.Item).Name;
                Shadowed(new Rect(icon.xMax + 6f * _u, box.y, box.width - icon.width - 14f * _u, h), text, _feedStyle, 1f);
                float sinceBonus = now - line.BonusAt;
                if (sinceBonus < FeedBonusFlash) {
                    GUI.color = new Color(1f, 0.72f, 0.25f, alpha * (1f - sinceBonus / FeedBonusFlash));
                    // The bonus tag sits just left of the box and fades from its gold tint over
                    // FeedBonusFlash.
                    GUI.Label(new Rect(box.x - 56f * _u, y, 52f * _u, h), BonusText, _feedStyle);
                }
                // Resets the matrix after every line, so one line's pulse scale never carries over
                // to the next.
                GUI.matrix = oldMatrix;
            }
            GUI.color = oldColor;
        }

        /// <summary>
        /// Creates a button, registers it in the root's Controls list (which handles its input) and
        /// returns it so the layout code can position it.
        /// </summary>
        Controls.Button Add(string label, System.Action onPress) {
            var button = new Controls.Button { Label = label, OnPress = onPress };
            _root.Controls.Buttons.Add(button);
            return button;
        }

        /// <summary>
        /// Recreates every button from scratch, since the Controls list and the hotbar and build
        /// lists are cleared first. The Gained subscription is swapped only when the client
        /// changes, so repeated calls do not subscribe twice.
        /// </summary>
        public void BuildButtons() {
            Controls c = _root.Controls;
            if (_feedClient != _root.Client) {
                if (_feedClient != null) _feedClient.Gained -= OnGained;
                _feedClient = _root.Client;
                _feedClient.Gained += OnGained;
                // Drops pickup lines that belonged to the previous client.
                _feed.Clear();
            }
            c.Buttons.Clear();
            _hotbar.Clear();
            _buildBar.Clear();
            _attack = Add("Удар", _root.Attack);
            _attack.Id = "attack";
            _attack.Icon = HudIcon.Strike;
            _attack.LookDrag = true;
            _jump = Add("Прыжок", () => c.JumpPressed = true);
            _jump.Id = "jump";
            _jump.Icon = HudIcon.Jump;
            c.JumpButton = _jump;
            _use = Add("Взять", _root.UseNow);
            _use.Id = "use";
            _use.Icon = HudIcon.Use;
            // Created without a press action here.
            _lockBtn = Add("Пароль", null);
            _lockBtn.Id = "lock";
            _lockBtn.Icon = HudIcon.Lock;
            WatchDoorLocks();
            _bag = Add("Вещи", () => { _root.InventoryOpen = true; _selectedSlot = -1; });
            _bag.Id = "bag";
            _bag.Icon = HudIcon.Bag;
            _build = Add("Строить", ToggleBuild);
            _build.Id = "build";
            _build.Icon = HudIcon.Build;
            _crouch = Add("Присесть", () => { c.CrouchToggled = !c.CrouchToggled; c.SprintLock.Cancel(); });
            _crouch.Id = "crouch";
            _crouch.Icon = HudIcon.Crouch;
            _menu = Add("Меню", () => _root.Paused = true);
            _menu.Id = "menu";
            _menu.Icon = HudIcon.Menu;
            BuildMoveButtons();
            // Six hotbar buttons. Each lambda captures its own copy of the index, because the loop
            // variable is shared across iterations. Picking a slot also leaves build selection by
            // clearing BuildKind.
            for (int i = 0; i < 6; i++) {
                int slot = i;
                _hotbar.Add(Add("", () => { _root.HotbarSlot = slot; _root.BuildKind = StructureKind.None; }));
            }
            BuildPickerButtons();
            _upgrade.Clear();
            foreach (BuildGrade grade in UpgradeGrades) {
                // Copied for the same capture reason, so each upgrade button requests its own
                // grade.
                BuildGrade g = grade;
                _upgrade.Add(Add(StructureDefs.GradeName(g), () => _root.HammerUpgrade(g)));
            }
            _rotate = Add("Повернуть", _root.HammerRotate);
            _rotate.Icon = HudIcon.YawRight;
            _demolish = Add("Снести", _root.HammerDemolish);
            _demolish.Icon = HudIcon.Demolish;
            _reload = Add("Зарядить", _root.ReloadGun);
            _reload.Id = "reload";
            _reload.Icon = HudIcon.Reload;
            _aimButton = Add("Прицел", () => { _root.AimToggled = !_root.AimToggled; c.SprintLock.Cancel(); });
            _aimButton.Id = "aim";
            _aimButton.Icon = HudIcon.Aim;
            _aimButton.LookDrag = true;
            BuildSocialButtons();
            BuildMapButton();
            _promptBtn = Add("", () => _root.UseNow());
        }

        void ToggleBuild() { _root.ToggleBuild(); }

        /// <summary>
        /// _u is the shorter screen side divided by 720; a 1920×1080 screen gives 1.5.
        /// Screen.safeArea measures y from the bottom while GUI y grows downward, so yMin gives the
        /// bottom inset and yMax gives the top inset.
        /// </summary>
        void Measure() {
            _u = Mathf.Min(Screen.width, Screen.height) / 720f;
            _root.Controls.UiScale = _u;
            Rect safe = Screen.safeArea;
            _left = safe.xMin;
            _right = Screen.width - safe.xMax;
            _bottom = safe.yMin;
            _top = Screen.height - safe.yMax;
        }

        /// <summary>
        /// Does nothing until BuildButtons has created the buttons. The main buttons form a cluster
        /// anchored to the safe bottom-right corner, raised 60 * _u above the bottom edge. At _u =
        /// 1 the attack button is a 150 px square at x = right-168, y = bottom-228.
        /// </summary>
        public void UpdateLayout() {
            if (_attack == null) return;
            Measure();
            float right = Screen.width - _right;
            float bottom = Screen.height - _bottom;
            float gap = 18f * _u;
            float big = 150f * _u;
            float mid = 92f * _u;
            bool ergo = HudErgo.On;
            if (ergo) {
                big = HudErgo.Big(_u);
                mid = HudErgo.Mid(_u);
            }
            _attack.Rect = new Rect(right - big - gap, bottom - big - gap - 60f * _u, big, big);
            _attack.Label = _root.BuildMode ? "Поставить" : _root.HoldingHammer ? "Чинить" : "Удар";
            _jump.Rect = new Rect(right - big - mid - gap * 2f, bottom - mid - gap - 60f * _u, mid, mid);
            _use.Rect = new Rect(right - big - mid - gap * 2f, bottom - mid * 2f - gap * 2f - 60f * _u, mid, mid);
            _use.Label = UseButtonLabel();
            _use.Highlight = _target.Aimed && _target.Kind != TargetKind.None && _target.Kind != TargetKind.Carcass;
            _bag.Rect = new Rect(right - mid - gap, bottom - big - mid - gap * 2f - 60f * _u, mid, mid);
            _build.Rect = new Rect(right - big - mid - gap * 2f, bottom - mid * 3f - gap * 3f - 60f * _u, mid, mid);
            _build.Label = _root.BuildMode ? "Отмена" : "Строить";
            _build.Highlight = _root.BuildMode;
            _crouch.Rect = new Rect(right - big - mid * 2f - gap * 3f, bottom - mid * 2f - gap * 2f - 60f * _u, mid, mid);
            _crouch.Highlight = _root.Controls.Crouch;
            _menu.Rect = new Rect(right - mid - gap, _top + 46f * _u, mid, 56f * _u);
            // Shown only while aiming at the player's own door outside build mode. The Hidden rect
            // takes it off screen.
            _lockBtn.Rect = _root.AimedOwnDoor && !_root.BuildMode ? new Rect(right - big - mid * 2f - gap * 3f, bottom - mid * 3f - gap * 3f - 60f * _u, mid, mid) : Hidden;
            if (ergo) LayoutErgo(right, bottom, big, mid);
            bool touch = Settings.TouchMode;
            // Runs after the ergo layout, so without touch controls these buttons stay hidden
            // whatever the ergo layout set.
            if (!touch) {
                _attack.Rect = _jump.Rect = _use.Rect = _bag.Rect = _build.Rect = _crouch.Rect = _menu.Rect = _lockBtn.Rect = Hidden;
            }
            LayoutSocial(right, gap, mid);
            LayoutMapButton(right, gap, mid);
            float size = 84f * _u;
            float spacing = 6f * _u;
            // The hotbar is centred on the full screen width, not the safe area. At _u = 1, six
            // slots span 6 * 84 + 5 * 6 = 534 px.
            float width = size * _hotbar.Count + spacing * (_hotbar.Count - 1);
            float x0 = (Screen.width - width) / 2f;
            for (int i = 0; i < _hotbar.Count; i++) {
                _hotbar[i].Rect = new Rect(x0 + i * (size + spacing), bottom - size - 8f * _u, size, size);
                _hotbar[i].Highlight = !_root.BuildMode && i == _root.HotbarSlot;
            }
            if (ergo) LayoutErgoHotbar(right, bottom, big, mid);
            LayoutPicker();
            // Aim appears for guns, bows and throwables; reload appears only for guns. Both need
            // touch controls and the player outside a vehicle.
            if ((_root.HoldingGun || _root.HoldingBow || _root.HoldingThrowable) && touch && !_root.Client.InVehicle) {
                _reload.Rect = _root.HoldingGun ? new Rect(right - big - mid * 2f - gap * 3f, bottom - mid * 3f - gap * 3f - 60f * _u, mid, mid) : Hidden;
                _aimButton.Rect = new Rect(right - big - mid * 2f - gap * 3f, bottom - mid - gap - 60f * _u, mid, mid);
                if (ergo) LayoutErgoGun(right, bottom, big, mid, _root.HoldingGun);
                _aimButton.Highlight = _root.AimToggled;
            } else {
                _reload.Rect = Hidden;
                _aimButton.Rect = Hidden;
            }
            LayoutMoveControls(right, bottom, gap, mid, big, touch);
            LayoutUseButtons();
            LayoutHammerPanel();
        }

        /// <summary>
        /// Everything scales with _u, and the cached size check makes most calls return at once.
        /// </summary>
        void EnsureStyles() {
            int size = Mathf.RoundToInt(22f * _u);
            if (_label != null && _styleSize == size) return;
            _styleSize = size;
            GUIStyle b = GUI.skin.label;
            _label = wt(b, 22, TextAnchor.MiddleLeft, false, false, true);
            _center = wt(b, 22, TextAnchor.MiddleCenter, false, true, true);
            _small = wt(b, 17, TextAnchor.MiddleCenter, false, true, true);
            // Same instance as _small, so any change to one also changes the other.
            _smallRich = _small;
            _rich = wt(b, 22, TextAnchor.UpperLeft, false, true, true);
            _richSmall = wt(b, 17, TextAnchor.UpperLeft, false, true, true);
            _title = wt(b, 60, TextAnchor.MiddleCenter, true, false, true);
            _heading = wt(b, 24, TextAnchor.MiddleLeft, true, false, true);
            _field = new GUIStyle(GUI.skin.textField) {
                fontSize = Mathf.RoundToInt(28f * _u),
                alignment = TextAnchor.MiddleLeft,
                padding = new RectOffset((int)(14f * _u), (int)(14f * _u), 0, 0)
            };
            // Transparent backgrounds make the field draw only text; TextField paints its own
            // rounded box underneath.
            _field.normal.background = _field.focused.background = _field.hover.background = _field.active.background = null;
            _field.normal.textColor = _field.focused.textColor = _field.hover.textColor = Color.white;
            _btnText = wt(b, 21, TextAnchor.MiddleCenter, true, true, true);
            _btnSmall = wt(b, 16, TextAnchor.MiddleCenter, true, true, true);
            _slotName = wt(b, 13, TextAnchor.MiddleCenter, false, true, true);
            _count = wt(b, 18, TextAnchor.LowerRight, true, false, true);
            _keyCap = wt(b, 17, TextAnchor.MiddleCenter, true, false, true);
            _keyCap.normal.textColor = new Color(0.12f, 0.12f, 0.12f);
            _statNum = wt(b, 18, TextAnchor.MiddleRight, true, false, true);
            _promptVerb = wt(b, 21, TextAnchor.MiddleLeft, true, false, true);
            _promptName = wt(b, 15, TextAnchor.MiddleLeft, false, false, true);
            _promptName.normal.textColor = new Color(0.75f, 0.77f, 0.8f);
            _tileKey = wt(b, 13, TextAnchor.UpperLeft, true, false, true);
            _tileKey.normal.textColor = new Color(1f, 1f, 1f, 0.65f);
            _badge = wt(b, 15, TextAnchor.LowerRight, true, false, true);
            _feedStyle = wt(b, 26, TextAnchor.MiddleLeft, true, false, true);
            _ammoBig = wt(b, 36, TextAnchor.MiddleRight, true, false, true);
            _ammoSpare = wt(b, 19, TextAnchor.MiddleLeft, false, false, true);
            _ammoSpare.normal.textColor = new Color(0.8f, 0.82f, 0.85f);
            _deathTitle = wt(b, 44, TextAnchor.MiddleCenter, true, false, true);
            _pauseTitle = wt(b, 36, TextAnchor.MiddleCenter, true, false, true);
            _smallL = wt(b, 17, TextAnchor.MiddleLeft, false, false, true);
            _smallR = wt(b, 17, TextAnchor.MiddleRight, false, false, true);
            _note = wt(b, 15, TextAnchor.MiddleLeft, false, true, true);
            _noteR = wt(b, 14, TextAnchor.MiddleRight, false, false, true);
            _noteC = wt(b, 15, TextAnchor.MiddleCenter, false, true, true);
            _keyHint = wt(b, 17, TextAnchor.MiddleCenter, false, false, true);
        }

        /// <summary>
        /// Tints the white texture to paint a solid rectangle, then restores GUI.color so later
        /// drawing is unaffected.
        /// </summary>
        static void Fill(Rect r, Color c) {
            Color old = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = old;
        }

        /// <summary>
        /// Unity can call this several times per frame, once per GUI event. Each call re-measures,
        /// then draws the first screen that applies and returns, so the screens never overlap.
        /// </summary>
        void OnGUI() {
            if (ShotRunner.HideHud) return;
            Measure();
            EnsureStyles();
            GameClient client = _root.Client;
            if (!_root.InGame) {
                if (HandPoseEditor.IsOpen) return;
                // Out of game but with a client present means a session is still loading.
                if (_root.Client != null) { DrawLoading(); return; }
                if (_creditsOpen) { DrawCredits(); return; }
                DrawMenu();
                return;
            }
            if (client.Dead || PreviewDeath) { DrawDeath(); return; }
            if (_root.Paused) {
                // Pausing ends any active HUD edit session.
                if (HudEditing) EndHudEdit(false);
                if (SettingsOpen) { DrawSettings(); return; }
                DrawPause();
                return;
            }
            // Settings are only shown while paused, so leaving pause closes them.
            if (SettingsOpen) CloseSettings();
            if (HudEditing) {
                // DrawHud runs only on Repaint events, so it paints the HUD behind the edit panel
                // without seeing layout or input events. The panel itself runs on every event.
                if (UnityEngine.Event.current.type == EventType.Repaint) DrawHud();
                DrawEditPanel();
                return;
            }
            if (MapOpen) { DrawMap(); return; }
            if (_root.AdminOpen) { DrawAdmin(); return; }
            if (KeypadOpen) { DrawKeypad(); return; }
            if (SocialOpen) { DrawSocial(); return; }
            if (ChatPanelOpen) { DrawChatPanel(); return; }
            if (TechTreeOpen) {
                // The tech tree stays open only beside the player's own inventory with no
                // container open; otherwise it is closed and the normal flow continues.
                if (_root.InventoryOpen && client.OpenContainer == null) { DrawTechTree(); return; }
                CloseTechTree();
            }
            // An open container brings up the inventory screen unless StripOpen is set.
            if ((client.OpenContainer != null && !client.StripOpen) || _root.InventoryOpen) {
                DrawInventory();
                return;
            }
            DrawChat();
            if (UnityEngine.Event.current.type == EventType.Repaint) DrawHud();
        }

        /// <summary>
        /// Paints the tint over the whole screen, then six stacked black bands at 3.5% alpha, 12%
        /// to 37% of the height. Their overlap darkens the top most: the top 12% gets all six
        /// layers.
        /// </summary>
        void Backdrop(Color c) {
            Fill(new Rect(0f, 0f, Screen.width, Screen.height), c);
            for (int i = 0; i < 6; i++)
                Fill(new Rect(0f, 0f, Screen.width, Screen.height * (0.12f + i * 0.05f)), new Color(0f, 0f, 0f, 0.035f));
        }

        /// <summary>
        /// Draws a rounded dark box with a ring that brightens under the mouse, then the
        /// transparent-styled text field on top, limited to max characters. The edited text comes
        /// back through value.
        /// </summary>
        void TextField(Rect r, ref string value, int max) {
            Round(r, new Color(0f, 0f, 0f, 0.45f), 10f * _u);
            bool over = r.Contains(UnityEngine.Event.current.mousePosition);
            Ring(r, over ? AccentDim : new Color(1f, 1f, 1f, 0.12f), Mathf.Max(1f, 1.5f * _u), 10f * _u);
            value = GUI.TextField(r, value, max, _field);
        }
    }
}
