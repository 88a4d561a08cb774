// Stand-in for the Unity engine (UnityEngine): immediate-mode GUI that draws nothing and records the text it shows.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    internal static class GuiRecord
    {
        public static readonly List<string> Lines = new List<string>();

        public static void BeginFrame()
        {
            Lines.Clear();
            Event.current = new Event(EventType.Repaint);
            GUI.BeginFrame();
        }

        internal static void Add(string kind, string text)
        {
            Lines.Add(kind + ": " + (text ?? "").Replace("\r\n", "\\n").Replace("\n", "\\n").Replace("\r", "\\n"));
        }
    }

    public class GUI
    {
        static GUISkin _skin;
        static GUISkin _defaultSkin;

        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        /// <summary>
        /// The value is stored but nothing here reads it, whereas Unity uses GUI.depth to order the
        /// OnGUI calls of different scripts.
        /// </summary>
        public static int depth { get; set; }

        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        public static GUISkin skin
        {
            get
            {
                if (_defaultSkin == null) _defaultSkin = GUISkin.CreateDefault();
                return _skin ?? _defaultSkin;
            }
            set { _skin = value; }
        }

        // Groups and scroll views: each entry is the absolute screen origin of its contents.
        static readonly List<Vector2> _clips = new List<Vector2>();

        internal static Vector2 ClipOrigin => _clips.Count > 0 ? _clips[_clips.Count - 1] : Vector2.zero;

        // Control ids are handed out in call order each frame, so a stable layout keeps stable ids,
        // which is what lets a name given last frame still identify the focused control.
        static int _nextId;
        static string _nextName;
        static string _pendingFocus;
        static Dictionary<int, string> _names = new Dictionary<int, string>();
        static Dictionary<int, string> _lastNames = new Dictionary<int, string>();

        internal static void BeginFrame()
        {
            _clips.Clear();
            matrix = Matrix4x4.identity;
            _nextId = 0;
            _nextName = null;
            var t = _lastNames;
            _lastNames = _names;
            _names = t;
            _names.Clear();
        }

        static int NextControl()
        {
            int id = ++_nextId;
            if (_nextName != null)
            {
                _names[id] = _nextName;
                if (_pendingFocus == _nextName)
                {
                    GUIUtility.keyboardControl = id;
                    _pendingFocus = null;
                }
                _nextName = null;
            }
            return id;
        }

        static void Show(string kind, string text)
        {
            if (!string.IsNullOrEmpty(text)) GuiRecord.Add(kind, text);
        }

        public static void SetNextControlName(string name)
        {
            _nextName = name;
        }

        public static string GetNameOfFocusedControl()
        {
            int id = GUIUtility.keyboardControl;
            if (id == 0) return "";
            string name;
            if (_names.TryGetValue(id, out name) || _lastNames.TryGetValue(id, out name)) return name;
            return "";
        }

        public static void FocusControl(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                GUIUtility.keyboardControl = 0;
                _pendingFocus = null;
                return;
            }
            foreach (var map in new[] { _names, _lastNames })
                foreach (var kv in map)
                    if (kv.Value == name)
                    {
                        GUIUtility.keyboardControl = kv.Key;
                        _pendingFocus = null;
                        return;
                    }
            _pendingFocus = name;
        }

        public static void Label(Rect position, string text)
        {
            Label(position, text, skin.label);
        }

        public static void Label(Rect position, string text, GUIStyle style)
        {
            Show("label", text);
        }

        public static void Label(Rect position, GUIContent content)
        {
            Label(position, content, skin.label);
        }

        public static void Label(Rect position, GUIContent content, GUIStyle style)
        {
            Show("label", content?.text);
        }

        public static void Label(Rect position, Texture image)
        {
        }

        public static void Label(Rect position, Texture image, GUIStyle style)
        {
        }

        /// <summary>
        /// This always returns false because no input ever reaches the stub, whereas Unity returns
        /// true on the frame the button is clicked. The call still takes a control id, so later
        /// controls get the same ids they would get if the button were handled.
        /// </summary>
        public static bool Button(Rect position, string text, GUIStyle style)
        {
            NextControl();
            Show("button", text);
            return false;
        }

        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            NextControl();
            Show("button", content?.text);
            return false;
        }

        public static bool Toggle(Rect position, bool value, string text)
        {
            return Toggle(position, value, text, skin.toggle);
        }

        /// <summary>
        /// The value comes back unchanged, whereas Unity flips it when the toggle is clicked.
        /// </summary>
        public static bool Toggle(Rect position, bool value, string text, GUIStyle style)
        {
            NextControl();
            Show("toggle", text);
            return value;
        }

        public static bool Toggle(Rect position, bool value, GUIContent content)
        {
            return Toggle(position, value, content, skin.toggle);
        }

        public static bool Toggle(Rect position, bool value, GUIContent content, GUIStyle style)
        {
            NextControl();
            Show("toggle", content?.text);
            return value;
        }

        public static bool Toggle(Rect position, bool value, Texture image)
        {
            return Toggle(position, value, image, skin.toggle);
        }

        public static bool Toggle(Rect position, bool value, Texture image, GUIStyle style)
        {
            NextControl();
            return value;
        }

        public static bool Toggle(Rect position, int id, bool value, GUIContent content, GUIStyle style)
        {
            Show("toggle", content?.text);
            return value;
        }

        /// <summary>
        /// The text is returned as given because no typing reaches it, whereas Unity returns the
        /// edited string. Unlike labels and buttons, an empty or null field is still recorded as a
        /// line.
        /// </summary>
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            NextControl();
            GuiRecord.Add("textfield", text);
            return text;
        }

        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
        {
            return HorizontalSlider(position, value, leftValue, rightValue, skin.horizontalSlider, skin.horizontalSliderThumb);
        }

        /// <summary>
        /// The value comes back exactly as passed in, whereas Unity returns the value the user
        /// drags the thumb to.
        /// </summary>
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb)
        {
            NextControl();
            return value;
        }

        /// <summary>
        /// This DrawTexture overload and the others, and DrawTextureWithTexCoords, draw nothing and
        /// leave no line in GuiRecord.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image)
        {
        }

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode)
        {
        }

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend)
        {
        }

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect,
            Color color, float borderWidth, float borderRadius)
        {
        }

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend)
        {
        }

        public static void BeginGroup(Rect position)
        {
            Vector2 o = ClipOrigin;
            _clips.Add(new Vector2(o.x + position.x, o.y + position.y));
        }

        public static void EndGroup()
        {
            PopClip();
        }

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
            NextControl();
            // With no input the offset only changes by clamping to what the content allows.
            float maxX = Math.Max(0f, viewRect.width - position.width);
            float maxY = Math.Max(0f, viewRect.height - position.height);
            scrollPosition = new Vector2(Math.Min(Math.Max(scrollPosition.x, 0f), maxX), Math.Min(Math.Max(scrollPosition.y, 0f), maxY));
            Vector2 o = ClipOrigin;
            _clips.Add(new Vector2(o.x + position.x - scrollPosition.x - viewRect.x, o.y + position.y - scrollPosition.y - viewRect.y));
            return scrollPosition;
        }

        public static void EndScrollView()
        {
            PopClip();
        }

        static void PopClip()
        {
            if (_clips.Count == 0)
            {
                Debug.LogWarning("GUI: more groups or scroll views ended than begun");
                return;
            }
            _clips.RemoveAt(_clips.Count - 1);
        }
    }

    public class GUIUtility
    {
        public static int hotControl { get; set; }
        public static int keyboardControl { get; set; }

        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            Vector3 p = Absolute(pivotPoint);
            GUI.matrix = Matrix4x4.Translate(p) * Matrix4x4.Rotate(Quaternion.Euler(0f, 0f, angle))
                * Matrix4x4.Translate(new Vector3(-p.x, -p.y, 0f)) * GUI.matrix;
        }

        public static void ScaleAroundPivot(Vector2 scale, Vector2 pivotPoint)
        {
            Vector3 p = Absolute(pivotPoint);
            GUI.matrix = Matrix4x4.Translate(p) * Matrix4x4.Scale(new Vector3(scale.x, scale.y, 1f))
                * Matrix4x4.Translate(new Vector3(-p.x, -p.y, 0f)) * GUI.matrix;
        }

        // The pivot is given in the coordinates of the current group; the matrix works on the screen.
        static Vector3 Absolute(Vector2 pivot)
        {
            Vector2 o = GUI.ClipOrigin;
            return new Vector3(pivot.x + o.x, pivot.y + o.y, 0f);
        }
    }

    public class GUIContent
    {
        static readonly GUIContent _none = new GUIContent("");

        public static GUIContent none => _none;

        public string text { get; set; }

        public GUIContent()
        {
            text = "";
        }

        public GUIContent(string text)
        {
            this.text = text;
        }
    }

    public sealed class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.black;

        internal GUIStyleState Copy()
        {
            return new GUIStyleState { background = background, textColor = textColor };
        }
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; set; }
        public GUIStyle button { get; set; }
        public GUIStyle textField { get; set; }
        /// <summary>
        /// These three styles are public skin properties in Unity but internal here, so code
        /// outside this assembly can't read or replace them.
        /// </summary>
        internal GUIStyle toggle { get; set; }
        internal GUIStyle horizontalSlider { get; set; }
        internal GUIStyle horizontalSliderThumb { get; set; }

        // Numbers close to the engine's built-in skin, so layouts that size from them look right.
        internal static GUISkin CreateDefault()
        {
            var s = new GUISkin();
            var light = new Color(0.9f, 0.9f, 0.9f, 1f);
            s.label = new GUIStyle
            {
                wordWrap = true,
                padding = new RectOffset(2, 2, 1, 2),
                margin = new RectOffset(4, 4, 2, 2),
            };
            s.label.normal.textColor = light;
            s.button = new GUIStyle
            {
                alignment = TextAnchor.MiddleCenter,
                padding = new RectOffset(6, 6, 3, 3),
                margin = new RectOffset(4, 4, 3, 3),
            };
            s.button.normal.textColor = light;
            s.button.hover.textColor = Color.white;
            s.button.active.textColor = Color.white;
            s.textField = new GUIStyle
            {
                clipping = TextClipping.Clip,
                padding = new RectOffset(3, 3, 3, 3),
                margin = new RectOffset(4, 4, 2, 2),
            };
            s.textField.normal.textColor = light;
            s.textField.focused.textColor = Color.white;
            s.toggle = new GUIStyle
            {
                padding = new RectOffset(15, 0, 3, 0),
                margin = new RectOffset(4, 4, 2, 2),
            };
            s.toggle.normal.textColor = light;
            s.horizontalSlider = new GUIStyle { fixedHeight = 12f, margin = new RectOffset(4, 4, 4, 4) };
            s.horizontalSliderThumb = new GUIStyle { fixedWidth = 12f, fixedHeight = 12f };
            return s;
        }
    }

    public sealed class GUIStyle
    {
        // Average glyph advance and line spacing, as fractions of the font size.
        const float CharWidth = 0.55f;
        const float BoldCharWidth = 0.6f;
        const float LineSpacing = 1.2f;
        internal const int DefaultFontSize = 13;

        static GUIStyle _none;

        public static GUIStyle none => _none ?? (_none = new GUIStyle());

        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public RectOffset margin { get; set; } = new RectOffset(0, 0, 0, 0);
        public RectOffset padding { get; set; } = new RectOffset(0, 0, 0, 0);
        public TextAnchor alignment { get; set; } = TextAnchor.UpperLeft;
        public TextClipping clipping { get; set; } = TextClipping.Overflow;
        public FontStyle fontStyle { get; set; } = FontStyle.Normal;
        public int fontSize { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;

        public float lineHeight => (float)Math.Round(EffectiveFontSize * LineSpacing);

        /// <summary>
        /// Unity's parameterless GUIStyle constructor is public, but here it is internal, so
        /// outside code must build a style by copying one, for example new GUIStyle(GUIStyle.none).
        /// </summary>
        internal GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            normal = other.normal.Copy();
            hover = other.hover.Copy();
            active = other.active.Copy();
            focused = other.focused.Copy();
            margin = CopyOffset(other.margin);
            padding = CopyOffset(other.padding);
            alignment = other.alignment;
            clipping = other.clipping;
            fontStyle = other.fontStyle;
            fontSize = other.fontSize;
            fixedWidth = other.fixedWidth;
            fixedHeight = other.fixedHeight;
            wordWrap = other.wordWrap;
            richText = other.richText;
        }

        int EffectiveFontSize => fontSize > 0 ? fontSize : DefaultFontSize;

        float GlyphWidth => EffectiveFontSize * (fontStyle == FontStyle.Normal ? CharWidth : BoldCharWidth);

        /// <summary>
        /// Unity measures text with the style's font, but here the size is estimated from a fixed
        /// glyph width per character. For example, "Hello" at the default size 13 with normal
        /// weight and no padding gives ceil(5 × 7.15) = 36 wide and round(13 × 1.2) = 16 high.
        /// Sizes will therefore differ from the engine's, most of all for narrow or wide glyphs.
        /// </summary>
        public Vector2 CalcSize(GUIContent content)
        {
            string text = Visible(content?.text);
            float w = 0f;
            int lines = 0;
            foreach (string line in text.Split('\n'))
            {
                w = Math.Max(w, line.TrimEnd('\r').Length * GlyphWidth);
                lines++;
            }
            float width = fixedWidth > 0f ? fixedWidth : (float)Math.Ceiling(w) + Horizontal(padding);
            float height = fixedHeight > 0f ? fixedHeight : lines * lineHeight + Vertical(padding);
            return new Vector2(width, height);
        }

        public float CalcHeight(GUIContent content, float width)
        {
            if (fixedHeight > 0f) return fixedHeight;
            string text = Visible(content?.text);
            int lines = 0;
            float avail = width - Horizontal(padding);
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.TrimEnd('\r');
                lines += wordWrap ? WrappedLines(line, avail) : 1;
            }
            return lines * lineHeight + Vertical(padding);
        }

        // Greedy word wrap with the estimated glyph width; a word wider than the line is broken.
        int WrappedLines(string line, float avail)
        {
            float gw = GlyphWidth;
            int perLine = Math.Max(1, (int)Math.Floor(avail / gw));
            int lines = 1, used = 0;
            foreach (string word in line.Split(' '))
            {
                int len = word.Length;
                int need = used == 0 ? len : used + 1 + len;
                if (need <= perLine)
                {
                    used = need;
                    continue;
                }
                if (used > 0) lines++;
                while (len > perLine)
                {
                    len -= perLine;
                    lines++;
                }
                used = len;
            }
            return lines;
        }

        // Rich text tags take no room on screen.
        string Visible(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            if (!richText || text.IndexOf('<') < 0) return text;
            var sb = new System.Text.StringBuilder(text.Length);
            int i = 0;
            while (i < text.Length)
            {
                if (text[i] == '<')
                {
                    int end = text.IndexOf('>', i + 1);
                    if (end > i && IsTag(text.Substring(i + 1, end - i - 1)))
                    {
                        i = end + 1;
                        continue;
                    }
                }
                sb.Append(text[i]);
                i++;
            }
            return sb.ToString();
        }

        static bool IsTag(string body)
        {
            string t = body.StartsWith("/") ? body.Substring(1) : body;
            int eq = t.IndexOf('=');
            if (eq >= 0) t = t.Substring(0, eq);
            switch (t)
            {
                case "b": case "i": case "size": case "color": case "material": case "quad":
                    return true;
                default:
                    return false;
            }
        }

        static RectOffset CopyOffset(RectOffset r)
        {
            return r == null ? null : new RectOffset(r.left, r.right, r.top, r.bottom);
        }

        static float Horizontal(RectOffset r) => r == null ? 0f : r.left + r.right;

        static float Vertical(RectOffset r) => r == null ? 0f : r.top + r.bottom;
    }

    public enum TextAnchor
    {
        UpperLeft = 0,
        UpperCenter = 1,
        UpperRight = 2,
        MiddleLeft = 3,
        MiddleCenter = 4,
        MiddleRight = 5,
        LowerCenter = 7,
        LowerRight = 8,
    }

    public enum TextClipping
    {
        Overflow = 0,
        Clip = 1,
    }

    public enum FontStyle
    {
        Normal = 0,
        Bold = 1,
    }

    public enum ScaleMode
    {
        StretchToFill = 0,
        ScaleToFit = 2,
    }
}
