/*
 * Keeps voice chat preferences in static fields, reads them from PlayerPrefs once on the first
 * Load and writes all of them back on Save, each under a key built from Prefix.
 */
using System.Collections.Generic;
using GaldaLix.Shared;
using UnityEngine;

namespace GaldaLix.Client
{
    /// <summary>Локальные настройки голосовой связи: по какому каналу говорить, что слышать, кого
    /// глушить (по нику), какой микрофон и с какой громкостью. Лежат в PlayerPrefs.</summary>
    public static class VoiceSettings
    {
        /// <summary>Пределы усиления микрофона и громкости голоса.</summary>
        public const float MaxMicGain = 4f, MaxVoiceVolume = 2f;
        const string Prefix = "cinder.voice.";
        /// <summary>
        /// Set by the first Load; later calls return at once, so PlayerPrefs changes made after
        /// that are not reread.
        /// </summary>
        static bool _loaded;
        public static VoiceChannel TalkChannel = VoiceChannel.Proximity;
        public static bool HearProximity = true, HearTeam = true, HearClan = true;
        public static string MicDevice = "";          // "" — устройство по умолчанию
        public static float MicGain = 1f, VoiceVolume = 1f;
        public static readonly HashSet<string> Muted = new();

        public static bool OpenMic => Settings.Hud.Mic == MicMode.Open;

        public static void Load()
        {
            if (_loaded) return;
            _loaded = true;
            // The stored number is clamped before the cast, e.g. 7 loads as 2 and -1 as 0.
            TalkChannel = (VoiceChannel)(byte)Mathf.Clamp(PlayerPrefs.GetInt(Prefix + "talk", 0), 0, 2);
            HearProximity = PlayerPrefs.GetInt(Prefix + "hearNear", 1) != 0;
            HearTeam = PlayerPrefs.GetInt(Prefix + "hearTeam", 1) != 0;
            HearClan = PlayerPrefs.GetInt(Prefix + "hearClan", 1) != 0;
            MicDevice = PlayerPrefs.GetString(Prefix + "device", "");
            // Out-of-range stored values are clamped, e.g. a gain of 9 loads as 4 and a negative
            // volume as 0.
            MicGain = Mathf.Clamp(PlayerPrefs.GetFloat(Prefix + "micGain", 1f), 0f, MaxMicGain);
            VoiceVolume = Mathf.Clamp(PlayerPrefs.GetFloat(Prefix + "volume", 1f), 0f, MaxVoiceVolume);
            Muted.Clear();
            // Names are kept as one '|'-joined string; empty pieces, such as the single piece from
            // an empty string, are skipped.
            foreach (var n in PlayerPrefs.GetString(Prefix + "muted", "").Split('|'))
                if (n.Length > 0) Muted.Add(n);
        }

        public static void Save()
        {
            PlayerPrefs.SetInt(Prefix + "talk", (byte)TalkChannel);
            PlayerPrefs.SetInt(Prefix + "hearNear", HearProximity ? 1 : 0);
            PlayerPrefs.SetInt(Prefix + "hearTeam", HearTeam ? 1 : 0);
            PlayerPrefs.SetInt(Prefix + "hearClan", HearClan ? 1 : 0);
            // A null MicDevice is written as the empty string, which Load reads back as the
            // default device.
            PlayerPrefs.SetString(Prefix + "device", MicDevice ?? "");
            PlayerPrefs.SetFloat(Prefix + "micGain", MicGain);
            PlayerPrefs.SetFloat(Prefix + "volume", VoiceVolume);
            PlayerPrefs.SetString(Prefix + "muted", string.Join("|", Muted));
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Team and Proximity map to their own flags; any other channel value falls through to
        /// HearClan, just as ChannelName falls through to the clan name.
        /// </summary>
        public static bool Hears(VoiceChannel ch) => ch == VoiceChannel.Team ? HearTeam
            : ch == VoiceChannel.Proximity ? HearProximity : HearClan;

        public static string ChannelName(VoiceChannel ch) => ch switch
        {
            VoiceChannel.Team => "рация команды",
            VoiceChannel.Proximity => "рядом",
            _ => "рация клана"
        };
    }
}
