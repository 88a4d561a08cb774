using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace GaldaLix.Shared
{
    /// <summary>How movement is controlled on a touch screen.</summary>
    public enum MoveScheme
    {
        /// <summary>A thumb stick gathered under the finger where the drag begins.</summary>
        FloatingStick = 0,
        /// <summary>A thumb stick that stays put, like the hotbar and ADS buttons.</summary>
        FixedStick = 1,
        /// <summary>Four direction buttons.</summary>
        Buttons = 2,
    }

    /// <summary>Microphone behaviour.</summary>
    public enum MicMode
    {
        /// <summary>A press transmits until release.</summary>
        PushToTalk = 0,
        Hold = PushToTalk,
        /// <summary>A touch turns it on or off.</summary>
        Toggle = 1,
        /// <summary>Always on.</summary>
        Open = 2,
        Off = 3,
    }

    /// <summary>
    /// One HUD control's customisation. X and Y are offsets from the code-computed slot in
    /// multiples of the touch controls' scaling unit, so a layout stays put when the screen
    /// changes size. Scale multiplies that slot's own size rather than replacing it.
    /// </summary>
    public sealed class HudButtonPref
    {
        public float X, Y;
        public float Scale = 1f;
        /// <summary>Per-button opacity. Negative means "use the shared one".</summary>
        public float Opacity = -1f;
        public bool IsDefault => X == 0 && Y == 0 && Math.Abs(Scale - 1f) < .001f && Opacity < 0;
    }

    /// <summary>
    /// Every control the player has changed. Kept as a dictionary of sparse records rather than
    /// per-field properties, so adding a control later does not change the file format, and
    /// Parse skips keys it does not know.
    /// </summary>
    public sealed class HudPrefs
    {
        /// <summary>Format version written by Serialize.</summary>
        public const int Version = 1;

        public const float MinScale = .6f, MaxScale = 1.6f, MinOpacity = .15f, MaxOpacity = 1f;
        public const float MaxOffset = 2000f;
        public const float DefaultOpacity = .85f;
        public const float DefaultHotbar = .55f;
        public const float DefaultMicThreshold = .35f;

        public MoveScheme Foot;
        /// <summary>Separate from Foot so driving can use its own scheme.</summary>
        public MoveScheme Car;
        public MoveScheme Copter;
        public MicMode Mic;
        public bool AutoAds = false;
        public GyroMode Gyro = GyroMode.Off;
        public bool GyroInvert = false;
        public bool InvertY = false;
        public bool SprintToggle = false;

        public float ButtonOpacity = .85f;
        /// <summary>The shared multiplier. Per-button scale composes with this.</summary>
        public float ButtonScale = 1f;
        public float HotbarOpacity = DefaultHotbar;
        public bool ButtonLabels = true;

        public float MicThreshold = DefaultMicThreshold;

        public bool FireStick = true;
        public bool FireTopLeft = true;

        public bool AimAssist = true;
        /// <summary>0 off up to 1 full.</summary>
        public float AssistStrength = .5f;

        /// <summary>Gyro sensitivity multipliers for yaw and pitch.</summary>
        public float GyroYaw = 1f, GyroPitch = 1f;
        /// <summary>Sensitivity multipliers while aiming down sights, for touch and mouse.</summary>
        public float AdsTouch = .6f, AdsMouse = .7f;

        public bool StickSprintLock = true;
        public bool DoubleTapForward = true;

        /// <summary>1 the older layout, 2 the latest.</summary>
        public int LayoutStyle = LatestLayout;
        public const int LatestLayout = 2;

        /// <summary>
        /// -1 unset, else a MiniMapMode. Unset works out to Off on a phone-sized screen and
        /// NorthUp otherwise (MiniMapFor).
        /// </summary>
        public int MiniMap = -1;
        public const float MinMiniMap = .7f, MaxMiniMap = 1.5f;
        /// <summary>Scales the panel rather than the whole HUD.</summary>
        public float MiniMapScale = 1f;

        public MiniMapMode MiniMapFor(bool phone)
            => MiniMap >= 0 ? (MiniMapMode)MiniMap : phone ? MiniMapMode.Off : MiniMapMode.NorthUp;

        /// <summary>Action names to Unity KeyCode enum values.</summary>
        public readonly Dictionary<string, int> Keys = new();

        public int KeyOr(string action, int fallback)
            => Keys.TryGetValue(action, out var k) ? k : fallback;

        public readonly Dictionary<string, HudButtonPref> Buttons = new(StringComparer.Ordinal);

        /// <summary>The record for an id, or null when the player never touched it.</summary>
        public HudButtonPref Find(string id)
            => id != null && Buttons.TryGetValue(id, out var r) ? r : null;

        /// <summary>Creates the record on demand, since editing is what makes one worth keeping.</summary>
        public HudButtonPref Edit(string id)
            => Buttons.TryGetValue(id, out var r) ? r : Buttons[id] = new HudButtonPref();

        public float OpacityOf(string id)
        {
            var r = Find(id); return r is { Opacity: >= 0 } ? r.Opacity : ButtonOpacity;
        }

        /// <summary>The shared scale times the button's own, clamped.</summary>
        public float ScaleOf(string id)
            => Clamp(ButtonScale * (Find(id)?.Scale ?? 1f), MinScale * MinScale, MaxScale * MaxScale);

        public void ResetButton(string id) => Buttons.Remove(id);

        public void ResetLayout()
        {
            Buttons.Clear();
            LayoutStyle = LatestLayout;
        }

        public MoveScheme SchemeFor(bool inVehicle, bool copter)
            => !inVehicle ? Foot : copter ? Copter : Car;

        /// <summary>
        /// Applies offset and scale to a rect the touch controls computed at their own default
        /// size and position, scaling about its centre so the control stays where the player
        /// sees it and grows around there rather than toward its top-left corner. Clamped so a
        /// dragged-off-screen control is recoverable.
        /// </summary>
        public void Apply(string id, ref float x, ref float y, ref float w, ref float h,
            float unit, float screenW, float screenH)
        {
            var r = Find(id);
            float scale = ScaleOf(id);
            float cx = x + w / 2 + (r != null ? r.X * unit : 0);
            float cy = y + h / 2 + (r != null ? r.Y * unit : 0);
            w *= scale; h *= scale;
            x = cx - w / 2;
            y = cy - h / 2;
            // Only clamped where the control fits on the screen.
            if (screenW > w) x = Clamp(x, 0, screenW - w);
            if (screenH > h) y = Clamp(y, 0, screenH - h);
        }

        private static string F(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);

        public string Serialize()
        {
            var sb = new StringBuilder();
            sb.Append("v=").Append(Version);
            sb.Append(";bo=").Append(F(ButtonOpacity));
            sb.Append(";bs=").Append(F(ButtonScale));
            sb.Append(";ho=").Append(F(HotbarOpacity));
            sb.Append(";bl=").Append(ButtonLabels ? 1 : 0);
            sb.Append(";foot=").Append((int)Foot);
            sb.Append(";car=").Append((int)Car);
            sb.Append(";copter=").Append((int)Copter);
            sb.Append(";mic=").Append((int)Mic);
            sb.Append(";mt=").Append(F(MicThreshold));
            sb.Append(";fs=").Append(FireStick ? 1 : 0);
            sb.Append(";ftl=").Append(FireTopLeft ? 1 : 0);
            sb.Append(";ads=").Append(AutoAds ? 1 : 0);
            sb.Append(";aa=").Append(AimAssist ? 1 : 0);
            sb.Append(";aas=").Append(F(AssistStrength));
            sb.Append(";gyro=").Append((int)Gyro);
            sb.Append(";gyx=").Append(F(GyroYaw));
            sb.Append(";gyy=").Append(F(GyroPitch));
            sb.Append(";gyi=").Append(GyroInvert ? 1 : 0);
            sb.Append(";adt=").Append(F(AdsTouch));
            sb.Append(";adm=").Append(F(AdsMouse));
            sb.Append(";iy=").Append(InvertY ? 1 : 0);
            sb.Append(";slk=").Append(StickSprintLock ? 1 : 0);
            sb.Append(";spt=").Append(SprintToggle ? 1 : 0);
            sb.Append(";dw=").Append(DoubleTapForward ? 1 : 0);
            sb.Append(";lay=").Append(LayoutStyle);
            if (MiniMap >= 0) sb.Append(";mm=").Append(MiniMap);
            if (Math.Abs(MiniMapScale - 1f) > .001f) sb.Append(";mms=").Append(F(MiniMapScale));

            var keys = new List<string>(Keys.Keys);
            keys.Sort(StringComparer.Ordinal);
            foreach (var k in keys) sb.Append(";k.").Append(k).Append('=').Append(Keys[k]);

            var ids = new List<string>(Buttons.Keys);
            ids.Sort(StringComparer.Ordinal);
            foreach (var id in ids)
            {
                var r = Buttons[id];
                if (r.IsDefault) continue;
                sb.Append(";b.").Append(id).Append('=')
                    .Append(F(r.X)).Append(',').Append(F(r.Y))
                    .Append(',').Append(F(r.Scale)).Append(',').Append(F(r.Opacity));
            }
            return sb.ToString();
        }

        public static HudPrefs Parse(string text)
        {
            var p = new HudPrefs();
            if (string.IsNullOrEmpty(text)) return p;
            int migratedLayout = -1;
            foreach (var part in text.Split(';'))
            {
                int eq = part.IndexOf('=');
                if (eq <= 0) continue;
                string key = part.Substring(0, eq).Trim(), val = part.Substring(eq + 1).Trim();
                switch (key)
                {
                    case "bo": p.ButtonOpacity = Clamp(Num(val, DefaultOpacity), MinOpacity, 1f); break;
                    case "bs": p.ButtonScale = Clamp(Num(val, 1f), MinScale, MaxScale); break;
                    case "ho": p.HotbarOpacity = Clamp(Num(val, DefaultHotbar), 0, 1); break;
                    case "bl": p.ButtonLabels = val != "0"; break;
                    case "foot": p.Foot = Scheme(val); break;
                    case "car": p.Car = Scheme(val); break;
                    case "copter": p.Copter = Scheme(val); break;
                    case "mic": p.Mic = (MicMode)(int.TryParse(val, NumberStyles.Integer, CultureInfo.InvariantCulture, out var m) && m >= 0 && m <= 2 ? m : 0); break;
                    case "mt": p.MicThreshold = Clamp(Num(val, DefaultMicThreshold), 0, 1); break;
                    case "fs": p.FireStick = val != "0"; break;
                    case "ftl": p.FireTopLeft = val != "0"; break;
                    case "ads": p.AutoAds = val == "1"; break;
                    case "aa": p.AimAssist = val != "0"; break;
                    case "aas": p.AssistStrength = Clamp(Num(val, .5f), 0, 1); break;
                    case "gyro": p.Gyro = (GyroMode)(int.TryParse(val, NumberStyles.Integer, CultureInfo.InvariantCulture, out var g) && g >= 0 && g <= 2 ? g : 0); break;
                    case "gyx": p.GyroYaw = Clamp(Num(val, 1f), MinGyro, MaxGyro); break;
                    case "gyy": p.GyroPitch = Clamp(Num(val, 1f), MinGyro, MaxGyro); break;
                    case "gyi": p.GyroInvert = val == "1"; break;
                    case "adt": p.AdsTouch = Clamp(Num(val, MinScale), MinAds, MaxAds); break;
                    case "adm": p.AdsMouse = Clamp(Num(val, MinMiniMap), MinAds, MaxAds); break;
                    case "iy": p.InvertY = val == "1"; break;
                    case "slk": p.StickSprintLock = val != "0"; break;
                    case "spt": p.SprintToggle = val == "1"; break;
                    case "dw": p.DoubleTapForward = val != "0"; break;
                    case "mm": p.MiniMap = int.TryParse(val, NumberStyles.Integer, CultureInfo.InvariantCulture, out var mm) && mm >= 0 && mm <= 2 ? mm : -1; break;
                    case "mms": p.MiniMapScale = Clamp(Num(val, 1f), MinMiniMap, MaxMiniMap); break;
                    case "lay": migratedLayout = int.TryParse(val, NumberStyles.Integer, CultureInfo.InvariantCulture, out var lay) ? Math.Max(1, Math.Min(2, lay)) : -1; break;
                    default:
                        if (key.StartsWith("k.", StringComparison.Ordinal) && key.Length > 2)
                        {
                            if (int.TryParse(val, NumberStyles.Integer, CultureInfo.InvariantCulture, out var kc) && kc > 0 && kc < 1000)
                                p.Keys[key.Substring(2)] = kc;
                        }
                        else if (key.StartsWith("b.", StringComparison.Ordinal) && key.Length > 2)
                        {
                            var f = val.Split(',');
                            if (f.Length >= 4)
                            {
                                var r = new HudButtonPref
                                {
                                    X = Clamp(Num(f[0], 0), -MaxOffset, MaxOffset),
                                    Y = Clamp(Num(f[1], 0), -MaxOffset, MaxOffset),
                                    Scale = Clamp(Num(f[2], 1f), MinScale, MaxScale),
                                };
                                float o = Num(f[3], -1);
                                r.Opacity = o < 0 ? -1 : Clamp(o, MinOpacity, 1f);
                                if (!r.IsDefault) p.Buttons[key.Substring(2)] = r;
                            }
                        }
                        break;
                }
            }
            p.LayoutStyle = migratedLayout > 0 ? migratedLayout : p.Buttons.Count > 0 ? 1 : LatestLayout;
            return p;
        }

        private static MoveScheme Scheme(string v)
            => int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) && n >= 0 && n <= 2 ? (MoveScheme)n : MoveScheme.FloatingStick;
        private static float Num(string s, float fallback)
            => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
                && !float.IsNaN(v) && !float.IsInfinity(v) ? v : fallback;
        private static float Clamp(float v, float a, float b) => v < a ? a : v > b ? b : v;

        public const float MinGyro = .1f, MaxGyro = 3f;
        public const float MinAds = .2f, MaxAds = 1.5f;

        public static string SchemeName(MoveScheme s) => s switch
        {
            MoveScheme.FixedStick => "Стик на месте",
            MoveScheme.FloatingStick => "Стик под пальцем",
            _ => "Кнопки",
        };

        public static string MicName(MicMode m) => m switch
        {
            MicMode.Toggle => "Вкл / выкл касанием",
            MicMode.PushToTalk => "Удерживать",
            _ => "Всегда включён",
        };
    }
}
