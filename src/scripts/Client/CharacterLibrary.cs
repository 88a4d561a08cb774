using System;
using UnityEngine;
using GaldaLix.Shared;

namespace GaldaLix.Client
{
    [Serializable]
    public sealed class CharacterEntry
    {
        public string Name;
        public GameObject Prefab;
        public bool Female;
        public bool Npc;                // NPC body; players get it only as a last fallback
        public float Height = 1.8f;
        public Vector3 HeadCenter;      // head sphere
        public float HeadRadius = 0.11f;
        public Vector3 ChestCenter;     // chest box
        public Vector3 ChestHalfSize = new Vector3(0.17f, 0.2f, 0.12f);
        public Vector3 HipsCenter;
        public Vector3 HipsHalfSize = new Vector3(0.17f, 0.12f, 0.11f);
    }

    public sealed class CharacterLibrary : ScriptableObject
    {
        public CharacterEntry[] Characters;
        public RuntimeAnimatorController Controller;

        static CharacterLibrary _instance;
        static bool _loaded;
        public static CharacterLibrary Instance
        {
            get { if (!_loaded) { _instance = Resources.Load<CharacterLibrary>("CharacterLibrary"); _loaded = true; } return _instance; }
        }

        public static bool Usable(CharacterEntry c) => c != null && c.Prefab != null;

        public bool Valid
        {
            get
            {
                if (Characters == null || Controller == null) return false;
                foreach (var c in Characters) if (Usable(c)) return true;
                return false;
            }
        }

        // The local player's chosen look, kept in PlayerPrefs; the default is stored as empty.
        public const string DefaultPlayerLook = "Own1";
        public static readonly string[] LookChoices = { "Own1", "Own2", "Own3", "Own4", "Own5", "Own6", "Slim" };
        public static readonly string[] LookLabels  = { "1", "2", "3", "4", "5", "6", "Прежний" };
        const string LookPref = "cinder.look";
        static string _look;
        static bool _lookLoaded;

        /// Bumped on every look change.
        public static int LookVersion { get; private set; }
        public static string PlayerLook
        {
            get
            {
                if (!_lookLoaded) { _lookLoaded = true; try { _look = PlayerPrefs.GetString(LookPref, ""); } catch { _look = ""; } }
                return string.IsNullOrEmpty(_look) ? DefaultPlayerLook : _look;
            }
            set
            {
                _lookLoaded = true;
                _look = value == DefaultPlayerLook ? "" : value;
                try { PlayerPrefs.SetString(LookPref, _look ?? ""); PlayerPrefs.Save(); } catch { }
                LookVersion++;
            }
        }
        /// Тело, выставленное принудительно для всех. null — по обычным правилам.
        public static string ForceName;

        public const string BotLook = "Swat";

        /// Same as setting ForceName, but bumps LookVersion so the change applies at once.
        public static void ForceNow(string name) { ForceName = name; LookVersion++; }

        public CharacterEntry Find(string name)
        {
            if (Characters == null || name == null) return null;
            foreach (var c in Characters) if (Usable(c) && c.Name == name) return c;
            return null;
        }

        /// Bots: the forced look, else BotLook, else the player fallback.
        public CharacterEntry ForBot(int playerId) => Valid ? (Find(ForceName) ?? Find(BotLook) ?? ForPlayer(playerId)) : null;

        public CharacterEntry ForPlayer(int playerId)
        {
            if (!Valid) return null;
            var look = Find(ForceName) ?? Find(PlayerLook) ?? Find(DefaultPlayerLook);
            if (look != null) return look;
            // No named look found: first usable non-NPC body, else any usable one.
            CharacterEntry fallback = null;
            foreach (var c in Characters)
            {
                if (!Usable(c)) continue;
                if (!c.Npc) return c;
                if (fallback == null) fallback = c;
            }
            return fallback;
        }
    }
}
