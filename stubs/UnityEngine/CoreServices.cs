// Stand-in for the Unity engine (UnityEngine): Debug, Resources, JsonUtility, PlayerPrefs, the device facts and attributes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message) { Console.Error.WriteLine(Text(message)); }

        public static void LogWarning(object message) { Console.Error.WriteLine("Warning: " + Text(message)); }

        public static void LogWarning(object message, Object context) { LogWarning(message); }

        public static void LogException(Exception exception) { Console.Error.WriteLine("Exception: " + exception); }

        static string Text(object message) { return message == null ? "Null" : message.ToString(); }
    }

    public static class Resources
    {
        static readonly Dictionary<string, Object> Builtin = new Dictionary<string, Object>();

        // There are no asset files: every load finds nothing, except a shader, which the stand-in holds by
        // name for any name (as Shader.Find does), without its source.
        public static T Load<T>(string path) where T : Object { return typeof(T) == typeof(Shader) ? Shader.Find(path) as T : null; }

        public static T[] LoadAll<T>(string path) where T : Object { return new T[0]; }

        public static T[] FindObjectsOfTypeAll<T>() where T : Object { return Object.LiveOf<T>().ToArray(); }

        // A built-in resource is a plain object of that kind, made once per path.
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            string key = typeof(T).FullName + ":" + path;
            if (Builtin.TryGetValue(key, out var o) && o) return (T)o;
            T made;
            try { made = (T)Activator.CreateInstance(typeof(T), true); }
            catch (Exception) { return null; }
            made.name = Path.GetFileNameWithoutExtension(path);
            Builtin[key] = made;
            return made;
        }
    }

    // Unity's rules: public, writable fields only, no properties; engine object references are left out.
    public static class JsonUtility
    {
        static readonly JsonSerializerOptions Options = MakeOptions();

        static JsonSerializerOptions MakeOptions()
        {
            var resolver = new DefaultJsonTypeInfoResolver();
            resolver.Modifiers.Add(info =>
            {
                if (info.Kind != JsonTypeInfoKind.Object) return;
                for (int i = info.Properties.Count - 1; i >= 0; i--)
                    if (!(info.Properties[i].AttributeProvider is FieldInfo f) || !Serialized(f)) info.Properties.RemoveAt(i);
                if (info.CreateObject == null && !info.Type.IsAbstract && !info.Type.IsInterface)
                {
                    var type = info.Type;
                    info.CreateObject = () => Activator.CreateInstance(type, true);
                }
            });
            return new JsonSerializerOptions
            {
                IncludeFields = true,
                TypeInfoResolver = resolver,
                NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
            };
        }

        static bool Serialized(FieldInfo f)
        {
            // Private fields marked [SerializeField] are left out here, unlike Unity's
            // JsonUtility, which writes and reads them along with public fields.
            return f.IsPublic && !f.IsStatic && !f.IsInitOnly && !f.IsLiteral && !f.IsDefined(typeof(NonSerializedAttribute), false) && !typeof(Object).IsAssignableFrom(f.FieldType);
        }

        public static string ToJson(object obj)
        {
            if (obj == null) return "";
            return JsonSerializer.Serialize(obj, obj.GetType(), Options);
        }

        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrEmpty(json)) return default(T);
            object target = Activator.CreateInstance(typeof(T), true);
            FromJsonOverwrite(json, target);
            return (T)target;
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (objectToOverwrite == null) throw new ArgumentNullException(nameof(objectToOverwrite));
            if (string.IsNullOrEmpty(json)) return;
            using (var doc = JsonDocument.Parse(json))
            {
                if (doc.RootElement.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON must represent an object type.");
                var type = objectToOverwrite.GetType();
                foreach (var p in doc.RootElement.EnumerateObject())
                {
                    var f = FieldOf(type, p.Name);
                    if (f == null) continue;
                    f.SetValue(objectToOverwrite, p.Value.Deserialize(f.FieldType, Options));
                }
            }
        }

        static FieldInfo FieldOf(Type type, string name)
        {
            for (var t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                var f = t.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly);
                if (f != null && Serialized(f)) return f;
            }
            return null;
        }
    }

    // Kept in a text file, one "kind<TAB>key<TAB>value" entry a line, with \, tab and line breaks escaped.
    public static class PlayerPrefs
    {
        static readonly object Lock = new object();
        static Dictionary<string, KeyValuePair<char, string>> _values;
        static string _file;
        static bool _dirty;

        static Dictionary<string, KeyValuePair<char, string>> Values
        {
            get
            {
                if (_values != null) return _values;
                _values = new Dictionary<string, KeyValuePair<char, string>>();
                // Preferences live in a text file whose path the environment variable can
                // override, unlike Unity, which keeps them in a platform store such as the Windows
                // registry.
                string env = Environment.GetEnvironmentVariable("GALDALIX_PREFS");
                _file = !string.IsNullOrEmpty(env) ? env : Path.Combine(Application.persistentDataPath, "prefs.txt");
                if (File.Exists(_file))
                {
                    foreach (var line in File.ReadAllLines(_file, Encoding.UTF8))
                    {
                        var parts = line.Split('\t');
                        if (parts.Length != 3 || parts[0].Length != 1) continue;
                        _values[Unescape(parts[1])] = new KeyValuePair<char, string>(parts[0][0], Unescape(parts[2]));
                    }
                }
                AppDomain.CurrentDomain.ProcessExit += (s, e) => Save();
                return _values;
            }
        }

        static void Set(string key, char kind, string value)
        {
            lock (Lock)
            {
                Values[key] = new KeyValuePair<char, string>(kind, value);
                _dirty = true;
            }
        }

        static bool TryGet(string key, char kind, out string value)
        {
            lock (Lock)
            {
                if (key != null && Values.TryGetValue(key, out var v) && v.Key == kind) { value = v.Value; return true; }
            }
            value = null;
            return false;
        }

        public static void SetInt(string key, int value) { Set(key, 'i', value.ToString(CultureInfo.InvariantCulture)); }
        public static void SetFloat(string key, float value) { Set(key, 'f', value.ToString("R", CultureInfo.InvariantCulture)); }
        public static void SetString(string key, string value) { Set(key, 's', value ?? ""); }

        public static int GetInt(string key, int defaultValue)
        {
            return TryGet(key, 'i', out var s) && int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : defaultValue;
        }

        public static float GetFloat(string key, float defaultValue)
        {
            return TryGet(key, 'f', out var s) && float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : defaultValue;
        }

        public static string GetString(string key, string defaultValue)
        {
            return TryGet(key, 's', out var s) ? s : defaultValue;
        }

        public static bool HasKey(string key)
        {
            lock (Lock) return key != null && Values.ContainsKey(key);
        }

        public static void Save()
        {
            lock (Lock)
            {
                if (_values == null || !_dirty) return;
                var sb = new StringBuilder();
                foreach (var kv in _values)
                    sb.Append(kv.Value.Key).Append('\t').Append(Escape(kv.Key)).Append('\t').Append(Escape(kv.Value.Value)).Append('\n');
                try
                {
                    string dir = Path.GetDirectoryName(Path.GetFullPath(_file));
                    if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                    string tmp = _file + ".tmp";
                    File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
                    File.Move(tmp, _file, true);
                    _dirty = false;
                }
                catch (Exception e) { Debug.LogWarning("PlayerPrefs: could not write " + _file + ": " + e.Message); }
            }
        }

        static string Escape(string s)
        {
            return s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r");
        }

        static string Unescape(string s)
        {
            if (s.IndexOf('\\') < 0) return s;
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c != '\\' || i + 1 >= s.Length) { sb.Append(c); continue; }
                char n = s[++i];
                sb.Append(n == 't' ? '\t' : n == 'n' ? '\n' : n == 'r' ? '\r' : n);
            }
            return sb.ToString();
        }
    }

    public static class SystemInfo
    {
        // No graphics device: Unity reports this name when it runs without one.
        public static string graphicsDeviceName { get { return "Null Device"; } }
        public static bool supportsGyroscope { get { return false; } }

        public static string deviceModel
        {
            get
            {
                try
                {
                    const string dmi = "/sys/devices/virtual/dmi/id/product_name";
                    if (File.Exists(dmi))
                    {
                        string s = File.ReadAllText(dmi).Trim();
                        if (s.Length > 0) return s;
                    }
                }
                catch (Exception) { }
                return Environment.MachineName;
            }
        }

        public static int systemMemorySize
        {
            // This is the memory the .NET GC may use, which can be a container or heap limit
            // rather than physical RAM as Unity reports it; integer division to megabytes drops
            // the remainder.
            get { return (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024)); }
        }
    }

    public static class Screen
    {
        /// <summary>
        /// The screen is fixed at 1280 by 720 at 96 dpi, with the whole screen as the safe area,
        /// while Unity reports the real window or display.
        /// </summary>
        public static int width { get { return 1280; } }
        public static int height { get { return 720; } }
        public static float dpi { get { return 96f; } }
        public static Rect safeArea { get { return new Rect(0f, 0f, width, height); } }
        public static ScreenOrientation orientation { get { return ScreenOrientation.LandscapeLeft; } }
    }

    public enum ScreenOrientation
    {
        LandscapeLeft = 3,
        LandscapeRight = 4
    }

    public static class ScreenCapture
    {
        // Written at the end of the frame, as Unity does, with that frame's GUI record.
        public static void CaptureScreenshot(string filename) { EngineHost.QueueScreenshot(filename); }

        internal static void Write(string path)
        {
            string dir = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            int w = Screen.width, h = Screen.height;
            // The PNG is always all black at the fixed screen size rather than the rendered frame,
            // and a second file with the GUI record lines is written beside it, which Unity does
            // not do.
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            var black = new Color32[w * h];
            for (int i = 0; i < black.Length; i++) black[i] = new Color32(0, 0, 0, 255);
            tex.SetPixels32(black);
            File.WriteAllBytes(path, ImageConversion.EncodeToPNG(tex));
            Object.DestroyImmediate(tex);
            File.WriteAllLines(Path.ChangeExtension(path, ".txt"), GuiRecord.Lines);
        }
    }

    public enum CursorLockMode
    {
        None = 0,
        Locked = 1
    }

    public static class Cursor
    {
        /// <summary>
        /// The value is only stored and has no effect on any cursor, unlike Unity, which locks or
        /// hides it.
        /// </summary>
        public static CursorLockMode lockState { get; set; }
    }

    public enum RuntimeInitializeLoadType
    {
        AfterSceneLoad = 0,
        BeforeSceneLoad = 1
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        internal readonly RuntimeInitializeLoadType LoadType;

        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { LoadType = loadType; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        internal readonly int Order;

        public DefaultExecutionOrder(int order) { Order = order; }
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class HeaderAttribute : Attribute
    {
        internal readonly string Header;

        public HeaderAttribute(string header) { Header = header; }
    }
}
