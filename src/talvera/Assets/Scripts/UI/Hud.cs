/*
 * Holds part of an IMGUI heads-up display: the nested value types it lays out with, its palettes
 * and label tables, and per-frame state for the hotbar, crafting, tech, oven, map and admin views.
 * PickUse decides where the use action goes. It gathers candidates from the aimed target, an open
 * loot bag and nearby vehicles or their crates into _useCands, lets UsePick.Choose pick one, and
 * then rewrites _target to match. The wt and TextStyle helpers build styles whose font size scales
 * with _u. FormLabel and FormChoice lay out settings rows by moving a FormRow passed by ref, while
 * OnMap and DistanceText read a MapView that describes the map being drawn.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using GaldaLix.Shared;
using Controls = GaldaLix.Client.Controls;
using Icons = GaldaLix.Client.Icons;

namespace GaldaLix.Client
{
    /// <summary>
    /// The on-screen HUD, drawn straight with IMGUI.
    /// </summary>
    public sealed partial class Hud : MonoBehaviour
    {
        /// <summary>
        /// Whatever the player aims at.
        /// </summary>
        struct Target
        {
            public TargetKind Kind;
            public int Id;
            public bool Aimed;
            public string Verb;
            public string Name;
            public string Key;
            public Icons.Icon Icon;
            public float Hp01;
            public float Dist;
            /// <summary>
            /// Equality looks only at Kind and Id, so two snapshots of the same object match even
            /// when Dist, Hp01 or the label fields differ between frames.
            /// </summary>
            public bool Equals(in Target o) => Kind == o.Kind && Id == o.Id;
        }

        /// <summary>
        /// The world to map-screen mapping for one frame, passed by value.
        /// </summary>
        struct MapProj
        {
            public Vector2 C;          // the centre of the map on the screen
            public float Cx;             // and the world point it is aimed at
            public float Cz;
            public float Ppm;          // pixels per metre
            /// <summary>
            /// Cos and Sin form the rotation that ToScreen and ToWorld apply; they are read only
            /// when Rot is set.
            /// </summary>
            public float Cos;
            public float Sin;
            public float Heading;      // the direction a rotated world is SHOWN turned by
            public bool Rot;          // and whether it is shown turned at all

            public Vector2 ToScreen(float x, float z)
            {
                // Screen y grows downward, so the z offset is subtracted. With C=(100,100),
                // Cx=Cz=0 and Ppm=2, world (10,5) lands at (120,90) unrotated. With Rot, Cos=0 and
                // Sin=1, the offset turns to (-5,10) first and lands at (90,80).
                float dx = x - Cx, dz = z - Cz;
                if (!Rot) return new Vector2(C.x + dx * Ppm, C.y - dz * Ppm);
                return new Vector2(C.x + (dx * Cos - dz * Sin) * Ppm, C.y - (dx * Sin + dz * Cos) * Ppm);
            }
            /// <summary>The inverse of <see cref="ToScreen"/>.</summary>
            public Vector2 ToWorld(Vector2 s)
            {
                // Divides out Ppm and undoes the y flip, then applies the transposed rotation,
                // which reverses ToScreen's turn whenever Cos² + Sin² is 1.
                float sx = (s.x - C.x) / Ppm, sz = (C.y - s.y) / Ppm;
                if (!Rot) return new Vector2(Cx + sx, Cz + sz);
                return new Vector2(Cx + sx * Cos + sz * Sin, Cz - sx * Sin + sz * Cos);
            }
            /// <summary>The angle to draw a rotated object at: plain yaw on a north-up map, yaw minus the map's own heading on a rotated one.</summary>
            public float Angle(float yaw) => Rot ? yaw - Heading : yaw;
        }

        /// <summary>The layout state of one settings form row.</summary>
        struct FormRow
        {
            /// <summary>
            /// Labels start at Area.x and controls at X. Y is the current row top, and W is the
            /// width that a row's controls share.
            /// </summary>
            public Rect Area;
            public float Y;
            public float LabelW;
            public float RowH;
            public float W;
            public float Gap;
            public float X;
        }

        /// <summary>The map being drawn: the minimap's round rim or the full map's clip rect.</summary>
        struct MapView
        {
            /// <summary>
            /// Mini picks the test OnMap uses: the circle of radius Rim around Centre when set, the
            /// Clip rectangle otherwise. Client supplies the player position that DistanceText
            /// measures from.
            /// </summary>
            public bool Mini;
            public Rect Clip;
            public Vector2 Centre;
            public float Rim;
            public GameClient Client;
        }

        readonly List<Controls.Button> _upgrade = new List<Controls.Button>();
        /// <summary>
        /// Scale factor for font sizes in wt and TextStyle; 1 leaves pixel sizes as given.
        /// </summary>
        float _u = 1f;
        static readonly BuildGrade[] UpgradeGrades = { BuildGrade.Wood, BuildGrade.Stone, BuildGrade.Metal, BuildGrade.Steel };

        readonly List<Controls.Button> _hotbar = new List<Controls.Button>();
        readonly List<Controls.Button> _buildBar = new List<Controls.Button>();
        readonly List<string> _buildKeyNames = new List<string>();
        int _selectedSlot = -1;

        static readonly CraftCategory[] Categories =
        {
            CraftCategory.Tools, CraftCategory.Weapons, CraftCategory.Ammo, CraftCategory.Resources,
            CraftCategory.Medical, CraftCategory.Clothing, CraftCategory.Explosives,
        };
        readonly int[] _recipeChoice = { -1, -1, -1, -1, -1, -1, -1, -1 };
        readonly List<Recipe> _shown = new List<Recipe>();

        /// <summary>
        /// Far off-screen with zero size. _hammerPanel and _buildPill start at this value, and
        /// _promptRect starts at the same rectangle.
        /// </summary>
        static readonly Rect Hidden = new Rect(-1000f, -1000f, 0f, 0f);
        readonly FeedLine[] _feedPool = new FeedLine[5];
        /// <summary>
        /// The pool and the live list are both sized for five lines.
        /// </summary>
        readonly List<FeedLine> _feed = new List<FeedLine>(5);
        /// <summary>
        /// Concatenated once when the class is initialised, giving "x2".
        /// </summary>
        static readonly string BonusText = "x" + 2;

        string _clockText = "";
        int _clockKey = -1;

        static readonly Color CrossCol = new Color(1f, 1f, 1f, 0.8f);
        static readonly Color HealthCol = new Color(0.86f, 0.25f, 0.22f);
        static readonly Color FoodCol = new Color(0.93f, 0.62f, 0.22f);
        static readonly Color WaterCol = new Color(0.30f, 0.66f, 0.96f);

        public static float ThirstOverride = -1f;

        static readonly UnityEngine.Color TeamCol = new UnityEngine.Color(0.6f, 0.9f, 0.48f);
        /// <summary>
        /// Sized for indices 0 through 1000 inclusive.
        /// </summary>
        static readonly string[] SmallNumbers = new string[1001];
        static readonly UnityEngine.Color ClanCol = new UnityEngine.Color(0.56f, 0.78f, 1f);
        static readonly string[] AdminTabs = { "Действия", "Предметы", "Карта" };
        string _adminSearch = "";
        int _adminAmount = 1;
        float _adminDragY = -1f, _adminTime = -1f;
        readonly List<ItemId> _adminItems = new List<ItemId>();

        static readonly Color GlassCol = new Color(0.03f, 0.04f, 0.05f, 0.36f);
        static readonly Color OnAirCol = new Color(0.78f, 0.16f, 0.12f, 0.62f);
        static readonly Color PlaqueGood = new Color(0.3f, 0.62f, 0.26f, 0.92f);
        static readonly Color PlaqueWarn = new Color(0.86f, 0.48f, 0.12f, 0.94f);
        static readonly Color PlaqueBad = new Color(0.72f, 0.16f, 0.13f, 0.94f);
        static readonly Color CardHead = new Color(1f, 0.74f, 0.32f);
        static readonly Color MeCol = new Color(1f, 0.74f, 0.3f);
        static readonly Color[] MateCols =
        {
            new Color(0.56f, 0.92f, 0.45f), new Color(0.42f, 0.84f, 1f),
            new Color(1f, 0.52f, 0.76f), new Color(0.76f, 0.62f, 1f),
        };
        static readonly Color MapSea = new Color(0.11f, 0.25f, 0.38f);
        static readonly Color LockColor = new Color(1f, 0.75f, 0.4f);
        static readonly Color ReticleCol = new Color(1f, 1f, 1f, 0.85f);
        static readonly Color ReticleShade = new Color(0f, 0f, 0f, 0.35f);
        static readonly string[] SetTabs = { "Управление", "HUD", "Звук", "Графика" };
        static readonly string[] CtlTabs = { "Движение", "Стрельба", "Обзор", "Клавиши ПК" };
        static readonly string[] SchemeNames = { "Стик под пальцем", "Стик на месте", "Кнопки" };
        static readonly string[] MicNames = { "Удерживать", "Касание: вкл / выкл", "Всегда включён" };
        static readonly string[] GyroNames = { "Выключен", "Всегда", "Только в прицеле" };
        static readonly string[] SprintNames = { "Удерживать", "Переключать" };
        static readonly string[] MiniMapNames = { "Выкл", "Север вверху", "По взгляду" };
        /// <summary>
        /// Sized for indices 0 through 100 inclusive, one per whole percent.
        /// </summary>
        static readonly string[] Percent = new string[101];
        static readonly Color PanelCol = new Color(0.05f, 0.058f, 0.072f, 0.9f);
        static readonly Color PanelEdge = new Color(1f, 1f, 1f, 0.075f);
        static readonly Color SlotCol = new Color(0.15f, 0.165f, 0.185f, 0.86f);
        static readonly Color SlotEmptyCol = new Color(0.11f, 0.12f, 0.137f, 0.66f);
        static readonly Color SlotEdge = new Color(1f, 1f, 1f, 0.09f);
        static readonly Color Accent = new Color(1f, 0.71f, 0.26f);
        static readonly Color AccentDim = new Color(1f, 0.71f, 0.26f, 0.32f);
        static readonly Color GoodCol = new Color(0.56f, 0.84f, 0.42f);
        static readonly Color BadCol = new Color(1f, 0.45f, 0.38f);
        static readonly Color MutedCol = new Color(0.62f, 0.65f, 0.68f);
        static readonly Color ButtonCol = new Color(0.2f, 0.22f, 0.24f, 0.9f);
        static readonly Color ButtonHot = new Color(0.27f, 0.29f, 0.31f, 0.95f);
        static readonly Color ButtonDown = new Color(0.36f, 0.38f, 0.4f, 0.98f);
        static readonly Color TechOpenFill = new Color(0.1f, 0.19f, 0.1f, 0.94f);
        static readonly Color TechAvailFill = new Color(0.22f, 0.15f, 0.06f, 0.94f);
        static readonly Color TechLockFill = new Color(0.075f, 0.082f, 0.095f, 0.9f);
        static readonly Color TechEdgeOff = new Color(1f, 1f, 1f, 0.13f);
        /// <summary>
        /// Entries are stems and fragments rather than whole words, and a few carry a trailing
        /// space or colon that is part of the string.
        /// </summary>
        static readonly string[] BadWords =
        {
            "нельзя", "не ", "нет ", "нет:", "заполнен", "запрещ", "недостат", "нужн", "занят", "слишком",
            "мешает", "далеко", "сломан", "ошибк", "неверн", "закрыт", "чужой", "чужая", "чужое", "гниёт", "не хватает",
        };
        static readonly string[] GoodWords =
        {
            "изучен", "готов", "создан", "получен", "сохран", "улучшен", "построен", "установлен", "открыт",
            "добавлен", "починен", "код задан",
        };

        readonly Dictionary<GameClient.ChatLine, string> _chatText2 = new Dictionary<GameClient.ChatLine, string>();
        string _chatText = "", _clanName = "", _clanTag = "";
        readonly List<KeyValuePair<int, VoiceChannel>> _radioNow = new List<KeyValuePair<int, VoiceChannel>>();

        readonly Dictionary<int, float> _occludedUntil = new Dictionary<int, float>();
        readonly Dictionary<int, float> _occlusionCheck = new Dictionary<int, float>();
        readonly List<RemotePlayer> _nearby = new List<RemotePlayer>();
        float _devicesAt = -10f;
        readonly StatAnim[] _stats = { new StatAnim(), new StatAnim(), new StatAnim() };
        enum TechLook { Open, Avail, Locked }

        readonly List<ToastCard> _toastCards = new List<ToastCard>();
        int _techTier = 1, _techPick = -1, _techHover = -1;
        public int TechForceHover = -1;
        /// <summary>One camera per page, so stepping up a tier does not drag
        /// the player's read of the crown.</summary>
        readonly Vector2[] _techPan = new Vector2[4];
        /// <summary>
        /// The zoom values and fitted flags share the four-page indexing of _techPan.
        /// </summary>
        readonly float[] _techZoom = new float[4];
        readonly bool[] _techFitted = new bool[4];
        float _techOpenedAt = -10f, _techTierAt = -10f;

        readonly List<Rect> _techUi = new List<Rect>();
        /// <summary>
        /// These three arrays are sized by TechTree.IdCount, so a tech id indexes them directly.
        /// </summary>
        readonly float[] _techOpenAt = new float[TechTree.IdCount];
        readonly bool[] _techWasOpen = new bool[TechTree.IdCount];
        readonly float[] _techHoverK = new float[TechTree.IdCount];
        int _techFinger = -1, _techTouchFrame = -1;

        int _techSeenVersion = int.MinValue, _techCardKey = int.MinValue, _techTipKey = int.MinValue;

        readonly string[] _techTabText = new string[4];
        int _techTabKey = int.MinValue;
        readonly List<UseCandidate> _useCands = new List<UseCandidate>();
        /// <summary>
        /// True only while the latest PickUse choice is the open loot bag.
        /// </summary>
        public bool UseGoesToStrip => UseChoice == UseSource.Strip;
        /// <summary>
        /// A vehicle's storage crate counts as the vehicle here.
        /// </summary>
        public bool UseGoesToVehicle => UseChoice == UseSource.Vehicle || UseChoice == UseSource.VehicleCrate;

        readonly List<Rect> _obstacles = new List<Rect>();
        float[] _costWidths = new float[8];

        int _rebind = -1;
        string _rebindNote = "";

        readonly List<Controls.Button> _buildTabs = new List<Controls.Button>();
        /// <summary>
        /// One stored pick for each BuildMenu category.
        /// </summary>
        readonly StructureKind[] _tabPick = new StructureKind[BuildMenu.Categories.Length];
        Rect _hammerPanel = Hidden, _buildPill = Hidden;
        readonly List<Controls.Button> _hammerRows = new List<Controls.Button>();
        readonly List<BuildGrade> _hammerGrades = new List<BuildGrade>();
        int _previewFrame = -10;

        string _kpDigits = "", _kpMsg = "";

        readonly ItemStack[] _ovenLast = new ItemStack[7];
        readonly float[] _ovenCook = new float[3];
        readonly float[] _ovenPop = new float[7];
        float _ovenFuelDrop = -10f;
        readonly Rect[] _ovenRects = new Rect[7];
        readonly List<OvenFly> _ovenFlies = new List<OvenFly>();

        int _cardClosedFrame = -1;
        readonly Dictionary<ItemId, string> _cardText = new Dictionary<ItemId, string>();
        float _fadeSeen = -10f;
        readonly List<(Mesh, Transform, int)> _rimParts = new List<(Mesh, Transform, int)>();
        int _rimId = int.MinValue;
        Rect _promptRect = new Rect(-1000f, -1000f, 0f, 0f);
        int _hoverSlot = -1;
        readonly GUIContent _tmp = new GUIContent();

        int _hoverKey = -1;
        int _dragSlot = -1;

        float _hoverSince = -1f;
        float _mapZoom = 1f;
        int _mapFinger = -1, _mapTouchFrame = -1;
        readonly List<Rect> _mapUi = new List<Rect>();
        readonly List<Structure> _mapBags = new List<Structure>();
        float _mapBagsAt = -10f;
        int _researchChoice = -1;
        sealed class ScrollBox
        {
            public Rect View;
            public float ContentH, Scroll;
            public int Key = int.MinValue;
        }
        readonly ScrollBox _craftDetailBox = new ScrollBox(), _researchDetailBox = new ScrollBox();
        float _craftFlash = -10f, _rollSeek = -1f;
        string _bannerText = "";
        float _bannerUntil = -10f, _bannerStart = -10f;
        int _detailKey = int.MinValue, _researchDetailKey = int.MinValue, _researchTitleKey = int.MinValue;

        readonly StringBuilder _sb = new StringBuilder(512);

        static readonly Dictionary<string, string> Plain = new Dictionary<string, string>();

        struct Fitted { public string Text; public int Size; }
        /// <summary>
        /// Stores a Fitted text and font size for each combination of a string and three integers.
        /// </summary>
        readonly Dictionary<(string, int, int, int), Fitted> _fitCache = new Dictionary<(string, int, int, int), Fitted>();
        readonly StringBuilder _fitSb = new StringBuilder();

        /// <summary>Chooses what the use action goes to: the aimed object, the open loot bag, or a nearby vehicle or its crate.</summary>
        void PickUse()
        {
            // Reset on every call, so each early return below leaves no choice and no stale id.
            UseChoice = UseSource.None;
            UseChoiceId = 0;
            var c = _root.Client;
            _useCands.Clear();
            // No choice is made without a client and a view, or while dead, seated in a vehicle or
            // with the inventory open.
            if (c == null || c.Dead || c.InVehicle || _root.View == null || _root.InventoryOpen)
                return;

            // The aim ray starts at eye height above the interpolated render position; every angle
            // below is measured from it.
            Aim.Direction(c.Yaw, c.Pitch, out var dx, out var dy, out var dz);
            float ex = c.RenderX, ey = c.RenderY + _root.View.EyeHeight, ez = c.RenderZ;
            // The aimed target competes only when PromptRules reports a use button for its kind.
            if (_target.Aimed && PromptRules.UseButton(UseKind(in _target), true, true))
                _useCands.Add(UseCandidate.Ray(UseSource.Aimed, _target.Dist, _target.Id));

            Structure bag = null;
            if (c.StripOpen && c.Structures.All.TryGetValue(c.StripBagId, out bag))
            {
                // Aiming straight at the open bag drops the generic aimed candidate, so the bag is
                // listed once and carries the ray hit and distance itself.
                var onBag = _target.Kind == TargetKind.Structure && _target.Id == bag.Id && _target.Aimed;
                if (onBag)
                    _useCands.Clear();
                // Distance to the bag is flat in x and z, while its angle is measured to a point
                // 0.25 above its base.
                float bx = bag.X - c.RenderX, bz = bag.Z - c.RenderZ;
                _useCands.Add(new UseCandidate
                {
                    Source = UseSource.Strip,
                    Id = bag.Id,
                    Proximity = true,
                    RayHit = onBag,
                    RayDistance = onBag ? _target.Dist : 0f,
                    AngleDeg = UsePick.AngleTo(ex, ey, ez, dx, dy, dz, bag.X, bag.Y + 0.25f, bag.Z),
                    Distance = Mathf.Sqrt(bx * bx + bz * bz),
                });
            }

            var vehicles = _root.VehicleHud;
            if (vehicles != null)
            {
                ClientVehicle hit = null;
                var hitDist = 0f;
                // A 4 m ray along the aim looks for a vehicle solid; anything else leaves hit
                // null.
                if (c.World.Raycast(ex, ey, ez, dx, dy, dz, 4f, out RayHit ray, false, false)
                    && ray.Solid != null && ray.Solid.Kind == SolidKind.Vehicle)
                {
                    // Vehicles are looked up under the negated EntityId of the struck solid; a
                    // miss leaves hit null.
                    c.Vehicles.TryGetValue(-ray.Solid.EntityId, out hit);
                    hitDist = ray.Distance;
                }

                var crate = vehicles.CrateTarget();
                if (crate != null)
                {
                    var store = VehicleDefs.StoragePos(in crate.State, crate.Kind);
                    // The crate's RayHit needs the ray to strike that same vehicle and the storage
                    // point to lie within 20 degrees of the aim. Distance here is
                    // three-dimensional, from a point 1 above the render position.
                    var angle = UsePick.AngleTo(ex, ey, ez, dx, dy, dz, store.X, store.Y, store.Z);
                    _useCands.Add(new UseCandidate
                    {
                        Source = UseSource.VehicleCrate,
                        Id = crate.Id,
                        Proximity = true,
                        RayHit = ReferenceEquals(hit, crate) && angle <= 20f,
                        RayDistance = hitDist,
                        AngleDeg = angle,
                        Distance = (new Vector3(store.X, store.Y, store.Z) - new Vector3(c.RenderX, c.RenderY + 1f, c.RenderZ)).magnitude,
                    });
                }

                var car = vehicles.Target();
                // Skipped when the target vehicle is the crate's own vehicle, so one vehicle never
                // gives both a crate and a vehicle candidate.
                if (car != null && !ReferenceEquals(car, crate))
                {
                    // Angle goes to a point 0.8 above the vehicle's position, and distance is
                    // measured from the player's render position without any height offset.
                    var pos = car.State.Pos;
                    _useCands.Add(new UseCandidate
                    {
                        Source = UseSource.Vehicle,
                        Id = car.Id,
                        Proximity = true,
                        RayHit = ReferenceEquals(hit, car),
                        RayDistance = hitDist,
                        AngleDeg = UsePick.AngleTo(ex, ey, ez, dx, dy, dz, pos.X, pos.Y + 0.8f, pos.Z),
                        Distance = (new Vector3(pos.X, pos.Y, pos.Z) - new Vector3(c.RenderX, c.RenderY, c.RenderZ)).magnitude,
                    });
                }
            }

            // Choose returns an index into _useCands, or a negative value when nothing qualifies,
            // which keeps the cleared choice.
            var pick = UsePick.Choose(_useCands, ChatShowSeconds);
            if (pick < 0)
                return;
            UseChoice = _useCands[pick].Source;
            UseChoiceId = _useCands[pick].Id;
            var choice = UseChoice;
            // bag is set here, because a Strip candidate is only added after the bag lookup
            // succeeds.
            if (choice == UseSource.Strip)
            {
                // The key label is empty in touch mode; otherwise it is the name of the key bound
                // to Use.
                var t = new Target
                {
                    Kind = TargetKind.Structure,
                    Id = bag.Id,
                    Aimed = true,
                    Key = Settings.TouchMode ? "" : KeyBinds.Name(KeyBinds.Key(KeyBinds.Act.Use)),
                    Hp01 = -1f,
                };
                Describe(bag, ref t);
                // Verb and Hp01 are assigned after Describe, so these values replace whatever
                // Describe wrote into t.
                t.Verb = "Забрать всё";
                t.Hp01 = -1f;
                _target = t;
                return;
            }
            // An Aimed pick leaves the existing _target unchanged.
            if (choice != UseSource.Vehicle && choice != UseSource.VehicleCrate)
                return;
            // A vehicle or crate pick replaces the target with an unaimed Vehicle entry; its verb,
            // name and key stay null here.
            _target = new Target { Kind = TargetKind.Vehicle, Id = UseChoiceId, Aimed = false, Hp01 = -1f };
        }

        GUIStyle wt(GUIStyle from, int px, TextAnchor anchor, bool bold = false, bool wrap = false, bool rich = true)
        {
            // Copies from and overrides size, alignment, wrapping, rich text, weight, white text,
            // zero padding and margin, and overflow clipping. Size is px times _u, rounded, with a
            // floor of 8: px 14 at _u 1.5 gives 21, and px 10 at _u 0.5 gives 5, which is raised
            // to 8. A new GUIStyle is built on every call.
            return new GUIStyle(from)
            {
                fontSize = Mathf.Max(8, Mathf.RoundToInt(px * _u)),
                alignment = anchor,
                wordWrap = wrap,
                richText = rich,
                fontStyle = bold ? FontStyle.Bold : FontStyle.Normal,
                normal = { textColor = Color.white },
                padding = new RectOffset(0, 0, 0, 0),
                margin = new RectOffset(0, 0, 0, 0),
                clipping = TextClipping.Overflow,
            };
        }

        /// <summary>A wrapped, upper-centred plain text style in the given colour.</summary>
        GUIStyle TextStyle(int px, Color c, bool bold = false)
        {
            // Uses the same size rule as wt but builds on _label. Rich text is off, so any markup
            // in the text is drawn literally.
            return new GUIStyle(_label)
            {
                fontSize = Mathf.Max(8, Mathf.RoundToInt(px * _u)),
                alignment = TextAnchor.UpperCenter,
                wordWrap = true,
                richText = false,
                fontStyle = bold ? FontStyle.Bold : FontStyle.Normal,
                normal = { textColor = c },
            };
        }

        void FormLabel(string label, ref FormRow row)
        {
            // The label box is 8 scaled pixels narrower than LabelW, which leaves a gap before the
            // controls; the text is wrapped in a grey colour tag.
            GUI.Label(new Rect(row.Area.x, row.Y, row.LabelW - 8f * _u, row.RowH), "<color=#a8acb0>" + label + "</color>", _rich);
        }

        /// <summary>A labelled row of choice buttons; returns the index clicked, or -1.</summary>
        int FormChoice(string label, string[] names, bool[] picked, ref FormRow row)
        {
            FormLabel(label, ref row);
            var clicked = -1;
            // Buttons split W evenly after the gaps. W 300, Gap 10 and three names give (300 - 20)
            // / 3 ≈ 93.3 each, placed at X, X+103.3 and X+206.7.
            var w = (row.W - row.Gap * (names.Length - 1)) / names.Length;
            for (var i = 0; i < names.Length; i++)
            {
                // A button is highlighted where picked holds true; a null picked highlights none.
                // If several buttons report a click, the last index wins.
                if (Btn(new Rect(row.X + i * (w + row.Gap), row.Y, w, row.RowH), names[i], true, picked != null && picked[i], _btnSmall, default(Color?)))
                    clicked = i;
            }
            // Moves the row down by its height plus the gap, so the next helper on the same
            // FormRow draws below this one.
            row.Y += row.RowH + row.Gap;
            return clicked;
        }

        /// <summary>Whether a point is on the map; on the minimap it may be pulled onto the rim instead.</summary>
        static bool OnMap(ref Vector2 p, bool keepOnRim, ref MapView m)
        {
            // On the full map p is only tested against Clip and is never moved.
            if (!m.Mini)
                return m.Clip.Contains(p);
            var d = p - m.Centre;
            if (d.magnitude <= m.Rim)
                return true;
            if (!keepOnRim)
                return false;
            // Outside the rim with keepOnRim set, p slides along its direction onto the circle:
            // with centre (0,0) and Rim 50, point (60,80) at distance 100 becomes (30,40).
            p = m.Centre + d.normalized * m.Rim;
            return true;
        }

        /// <summary>The flat distance from the player to a world point, in metres or kilometres.</summary>
        static string DistanceText(float x, float z, ref MapView m)
        {
            float dx = x - m.Client.RenderX, dz = z - m.Client.RenderZ;
            // Rounded to whole metres before choosing units, so 999.6 becomes 1000 and prints "1.0
            // км", while 2340 prints "2.3 км". The kilometre format follows the current culture,
            // so its decimal separator can be a comma.
            var metres = Mathf.RoundToInt(Mathf.Sqrt(dx * dx + dz * dz));
            if (metres >= 1000)
                return (metres / 1000f).ToString("0.0") + " км";
            return metres + " м";
        }

        sealed class FeedLine
        {
            public ItemId Item;
            public int Count;
            public float At;
            public float BumpAt = -10f;
            public float BonusAt = -10f;
            public string Text = "";
        }

        sealed class StatAnim
        {
            public float GhostHold;
            public float GainFlash;
            public float LossFlash;
            public float Shown = -1f;
            public float Ghost = -1f;
        }

        struct OvenFly
        {
            public ItemId Item;
            public Rect From;
            public Rect To;
            public float Start;
        }

        enum BenchTab { Craft, Research }

        public enum EditGroupKind { None, Foot, Car, Copter }

        /// <summary>
        /// Count comes after the fifteen glyphs, so its value is 15, the number of glyphs before
        /// it.
        /// </summary>
        enum Glyph { Heart, Food, Water, Head, Body, Legs, Flame, Lock, House, Crack, NoBuild, Feet, Hands, Bag, Box, Count }

        public enum KeypadMode { None, Set, Enter, Manage }

        enum PlaqueTone { Good, Warn, Bad }

        enum RecipeState { Hand, Ready, NeedsBench, Locked }

        enum Reticle { Dot, Fists, Blade, Tool, Spear, Bow, Crossbow, Pistol, Rifle, Shotgun, Rocket }

        enum SlotLook { Normal, Picked, Active, Target, Near, Selected }

        /// <summary>
        /// None is the zero value, so a default Target has this kind.
        /// </summary>
        enum TargetKind { None, Structure, Vehicle, Carcass, Bush, Water, Stuck }
    }
}
