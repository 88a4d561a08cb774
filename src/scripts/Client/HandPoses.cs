using System;
using System.Collections.Generic;
using System.IO;
using GaldaLix.Shared;
using UnityEngine;

namespace GaldaLix.Client
{
    // The hand pose editor's store: per item, where the item sits at the hip and aimed, and how
    // each hand holds it. Kept as JSON in HandPoses.json under the persistent folder (Branding
    // carries it over from the game's older names); read on first use.
    public static class HandPoses
    {
        [Serializable]
        public sealed class HandShape
        {
            public Vector3 pos, euler, elbow;
            // Curl per finger: 0..1 from open to a fist in the old format, -1..1 around the
            // fitted grip when `offsets` is set.
            public float thumb, index, middle, ring, pinky;
            public bool trigger, offsets;

            // Let the fingers fit the grip again, with no offsets on top.
            public void Refit()
            {
                offsets = true;
                thumb = index = middle = ring = pinky = 0f;
            }

            public HandShape Clone() => (HandShape)MemberwiseClone();
        }

        [Serializable]
        public sealed class ModePose
        {
            public Vector3 itemPos, itemEuler;
            public HandShape right = new HandShape(), left = new HandShape();
        }

        [Serializable]
        public sealed class Entry
        {
            public string item;
            public ModePose hip = new ModePose(), aim = new ModePose();

            public ModePose Mode(bool aimed) => aimed ? aim : hip;
            public Entry Clone() => JsonUtility.FromJson<Entry>(JsonUtility.ToJson(this));
        }

        [Serializable]
        sealed class Table { public List<Entry> entries = new List<Entry>(); }

        static readonly Dictionary<ItemId, Entry> Poses = new Dictionary<ItemId, Entry>();
        static bool _loaded;
        static string _file;

        // Where the table lives; a caller may point it elsewhere (it is read again from there).
        public static string FilePath
        {
            get => _file ??= Path.Combine(Application.persistentDataPath, "HandPoses.json");
            set { _file = value; _loaded = false; }
        }

        // The item whose pose is being measured from scratch: Get answers null for it.
        public static ItemId Suppress = ItemId.Count;

        public static Entry Get(ItemId id)
        {
            if (!_loaded) Load();
            return id != Suppress && Poses.TryGetValue(id, out var e) ? e : null;
        }

        public static bool Has(ItemId id)
        {
            if (!_loaded) Load();
            return Poses.ContainsKey(id);
        }

        public static void Set(ItemId id, Entry e)
        {
            if (!_loaded) Load();
            if (e == null) { Poses.Remove(id); return; }
            e.item = id.ToString();
            Poses[id] = e;
        }

        // Reads the table again from the file, dropping what was not saved.
        public static void Load()
        {
            _loaded = true;
            Poses.Clear();
            try
            {
                if (!File.Exists(FilePath)) return;
                var t = JsonUtility.FromJson<Table>(File.ReadAllText(FilePath));
                if (t?.entries == null) return;
                foreach (var e in t.entries)
                    if (e != null && Enum.TryParse(e.item, out ItemId id)) Poses[id] = e;
            }
            catch (Exception ex) { Debug.LogWarning("HandPoses: " + FilePath + ": " + ex.Message); }
        }

        static string Json()
        {
            var t = new Table();
            foreach (var kv in Poses) { kv.Value.item = kv.Key.ToString(); t.entries.Add(kv.Value); }
            return JsonUtility.ToJson(t);
        }

        public static string Save()
        {
            if (!_loaded) Load();
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllText(FilePath, Json());
                return "Сохранено поз: " + Poses.Count + " — " + FilePath;
            }
            catch (Exception ex) { return "Не удалось сохранить: " + ex.Message; }
        }

        // A dated copy of the whole table beside the file, to send on.
        public static string Export(out string path)
        {
            if (!_loaded) Load();
            path = Path.Combine(Path.GetDirectoryName(FilePath), "HandPoses-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".json");
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, Json());
                return "Экспортировано поз: " + Poses.Count + " — " + path;
            }
            catch (Exception ex) { return "Не удалось экспортировать: " + ex.Message; }
        }
    }
}
