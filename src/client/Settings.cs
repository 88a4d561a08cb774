using System.Collections.Generic;
using GaldaLix.Shared;
using UnityEngine;

namespace GaldaLix.Client
{
    /// <summary>
    /// The player's own settings, kept in PlayerPrefs under "cinder." like the rest of the game's, so
    /// Branding's one-shot migration from the earlier names carries them over. They load on first use,
    /// which is after the engine has run that migration at start. A setter that changes a value marks
    /// the settings dirty; the screens that edit HudPrefs fields in place mark it themselves.
    /// </summary>
    public static class Settings
    {
        const string Prefix = "cinder.";

        // The lowest graphics tier: the art that checks against it keeps to its cheapest maps there.
        public const MobileQuality.Tier Low = MobileQuality.Tier.Low;

        /// <summary>A phone or a tablet: the platform says so.</summary>
        public static bool IsMobile => Application.isMobilePlatform;

        /// <summary>The on-screen controls are in use: on a phone, or on a desktop that shows them
        /// (the mouse then acts as a finger).</summary>
        public static bool TouchMode => IsMobile || ShowTouchButtons;

        /// <summary>Unsaved changes; GameRoot saves them.</summary>
        public static bool Dirty;

        static HudPrefs _hud = new HudPrefs();
        static bool _showTouch, _vsync = true, _grass = true, _soundMarks = true;
        static float _mouse = 2f, _touch = 1f, _master = 1f, _effects = 1f;

        static Settings() => Load();

        /// <summary>Controls, HUD layout, key binds and the microphone mode, serialised as one line.</summary>
        public static HudPrefs Hud { get => _hud; set { _hud = value ?? new HudPrefs(); Dirty = true; } }
        public static bool ShowTouchButtons { get => _showTouch; set => Set(ref _showTouch, value); }
        public static bool VSync { get => _vsync; set => Set(ref _vsync, value); }
        public static bool Grass { get => _grass; set => Set(ref _grass, value); }
        public static bool SoundMarks { get => _soundMarks; set => Set(ref _soundMarks, value); }
        /// <summary>Degrees of look per unit of the engine's mouse axis.</summary>
        public static float MouseSensitivity { get => _mouse; set => Set(ref _mouse, Mathf.Clamp(value, 0.2f, 8f)); }
        /// <summary>Multiplier of the finger's look rate.</summary>
        public static float TouchSensitivity { get => _touch; set => Set(ref _touch, Mathf.Clamp(value, 0.15f, 2f)); }
        public static float MasterVolume { get => _master; set => Set(ref _master, Mathf.Clamp01(value)); }
        public static float EffectsVolume { get => _effects; set => Set(ref _effects, Mathf.Clamp01(value)); }

        static void Set<T>(ref T field, T value)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            Dirty = true;
        }

        /// <summary>Reads every setting back; a value never saved keeps its default. HudPrefs.Parse
        /// brings an older line up to date (the layout style of a save from before the latest layout).</summary>
        public static void Load()
        {
            _hud = HudPrefs.Parse(PlayerPrefs.GetString(Prefix + "hud", ""));
            _showTouch = PlayerPrefs.GetInt(Prefix + "touchButtons", 0) != 0;
            _vsync = PlayerPrefs.GetInt(Prefix + "vsync", 1) != 0;
            _grass = PlayerPrefs.GetInt(Prefix + "grass", 1) != 0;
            _soundMarks = PlayerPrefs.GetInt(Prefix + "soundMarks", 1) != 0;
            _mouse = Mathf.Clamp(Num("mouse", 2f), 0.2f, 8f);
            _touch = Mathf.Clamp(Num("touch", 1f), 0.15f, 2f);
            _master = Mathf.Clamp01(Num("volume", 1f));
            _effects = Mathf.Clamp01(Num("effects", 1f));
            Dirty = false;
            ApplyVideo();
        }

        static float Num(string key, float fallback)
        {
            float v = PlayerPrefs.GetFloat(Prefix + key, fallback);
            return float.IsNaN(v) || float.IsInfinity(v) ? fallback : v;
        }

        public static void Save()
        {
            PlayerPrefs.SetString(Prefix + "hud", _hud.Serialize());
            PlayerPrefs.SetInt(Prefix + "touchButtons", _showTouch ? 1 : 0);
            PlayerPrefs.SetInt(Prefix + "vsync", _vsync ? 1 : 0);
            PlayerPrefs.SetInt(Prefix + "grass", _grass ? 1 : 0);
            PlayerPrefs.SetInt(Prefix + "soundMarks", _soundMarks ? 1 : 0);
            PlayerPrefs.SetFloat(Prefix + "mouse", _mouse);
            PlayerPrefs.SetFloat(Prefix + "touch", _touch);
            PlayerPrefs.SetFloat(Prefix + "volume", _master);
            PlayerPrefs.SetFloat(Prefix + "effects", _effects);
            PlayerPrefs.Save();
            Dirty = false;
        }

        /// <summary>The display side of the settings: vertical sync on a desktop; a phone keeps to
        /// 60 frames a second to spare its battery.</summary>
        public static void ApplyVideo()
        {
            QualitySettings.vSyncCount = _vsync && !IsMobile ? 1 : 0;
            if (IsMobile) Application.targetFrameRate = 60;
        }
    }
}
