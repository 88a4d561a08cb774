/*
 * Supplies icon textures for items and structures by string key, first from an atlas texture and
 * its text layout loaded from Resources, and otherwise by rendering the key at runtime through
 * IconStudio. Get loads the atlas on first use and returns the mapped cell, or queues the key once
 * and returns an empty Icon. Pump must be called repeatedly to drain that queue one key at a time,
 * storing each result in the same map so later Get calls find it. Keys whose render fails are not
 * queued again.
 */
using System;
using System.Collections.Generic;
using GaldaLix.Shared;
using UnityEngine;

namespace GaldaLix.Client
{
    /// <summary>
    /// Icons come from a prebuilt atlas when one is present; any key the atlas
    /// lacks is rendered at runtime, one per interval.
    /// </summary>
    public static class Icons
    {
        public const string AtlasResource = "Icons/ItemIcons";
        public const string Header = "cinder-icons";

        /// <summary>
        /// Stays null until Load runs, then holds both atlas cells and runtime-rendered icons.
        /// </summary>
        private static Dictionary<string, Icon> _map;
        private static readonly Queue<string> Pending = new Queue<string>();
        /// <summary>
        /// Mirrors Pending so a key requested many times enters the queue only once.
        /// </summary>
        private static readonly HashSet<string> Queued = new HashSet<string>();
        private static readonly HashSet<string> Failed = new HashSet<string>();
        private static readonly List<Texture2D> Runtime = new List<Texture2D>();
        private static float _nextRender;

        // Rendering many icons in one frame stalls the game, so they are spaced out.
        private const float RenderInterval = 0.05f;

        private static int RuntimeSize => Settings.IsMobile ? 128 : 192;

        public static bool IgnoreAtlas;

        public struct Icon
        {
            public Texture Tex;
            public Rect Uv;

            // Comparing Unity objects to null is not ordinary null.
            public bool Ok => Tex != null;
        }

        public static Icon Item(ItemId id)
        {
            return id == ItemId.None ? default : Get(IconModels.Key(id));
        }

        /// <summary>
        /// Icon for an item in its loaded or unloaded state; the key for each
        /// state is built once and cached.
        /// </summary>
        public static Icon Item(ItemId id, bool loaded)
        {
            // Each id gets two slots, e.g. id 5 maps to 10 unloaded and 11 loaded; the 204-entry
            // array covers ids 0 to 101, and anything outside returns an empty icon.
            int key = (int)id * 2 + (loaded ? 1 : 0);
            if (id == ItemId.None || key < 0 || key >= LoadedKeys.Length) return default;
            return Get(LoadedKeys[key] ??= IconModels.Key(id, loaded));
        }

        private static readonly string[] LoadedKeys = new string[204];

        public static Icon Structure(StructureKind k)
        {
            return k == StructureKind.None ? default : Get(IconModels.Key(k));
        }

        // Atlas cell when present; otherwise the key is queued for runtime rendering.
        public static Icon Get(string key)
        {
            Load();
            if (_map.TryGetValue(key, out var icon)) return icon;
            // Queued.Add returns false when the key is already waiting, so it is not enqueued
            // twice.
            if (!Failed.Contains(key) && Queued.Add(key)) Pending.Enqueue(key);
            return default;
        }

        // Reads the atlas texture and its layout file once.
        private static void Load()
        {
            if (_map != null) return;
            _map = new Dictionary<string, Icon>();
            // Returning here leaves an empty but non-null map, so the atlas is not retried and
            // every key goes to runtime rendering.
            if (IgnoreAtlas || Array.IndexOf(Environment.GetCommandLineArgs(),
                "-icons-runtime") >= 0) return;
            var tex = Resources.Load<Texture2D>(AtlasResource);
            var txt = Resources.Load<TextAsset>(AtlasResource);
            if (tex == null || txt == null) return;
            if (!ParseLayout(txt.text, out var cols, out var rows, out var cells)) return;
            foreach (var e in cells)
            {
                // Cells are numbered row by row from the top; with 8 columns and 4 rows, cell 11
                // is column 3, row 1, so its UV y is 1 - 2/4 = 0.5 because texture coordinates
                // start at the bottom.
                int c = e.Value % cols, r = e.Value / cols;
                _map[e.Key] = new Icon {
                    Tex = tex,
                    Uv = new Rect((float)c / cols, 1f - (float)(r + 1) / rows, 1f / cols, 1f / rows),
                };
            }
        }
        public static bool ParseLayout(string text, out int cols, out int rows,
                                       out Dictionary<string, int> cells)
        {
            cols = rows = 0; cells = new Dictionary<string, int>();
            var lines = text.Split('\n');
            if (lines.Length == 0) return false;
            // The header's first token must equal Header and tokens 3 and 4 give columns and rows;
            // tokens 1 and 2 are not read.
            var head = lines[0].Trim().Split(' ');
            if (head.Length < 5 || head[0] != Header ||
                !int.TryParse(head[3], out cols) || !int.TryParse(head[4], out rows) ||
                cols <= 0 || rows <= 0) return false;
            for (int i = 1; i < lines.Length; i++)
            {
                var p = lines[i].Trim().Split(' ');
                // Lines without a numeric index are skipped, and a repeated key keeps its last
                // index.
                if (p.Length >= 2 && int.TryParse(p[1], out int c)) cells[p[0]] = c;
            }
            return true;
        }

        // Renders at most one queued icon per call, spaced by RenderInterval.
        public static void Pump()
        {
            if (Pending.Count == 0 || Time.unscaledTime < _nextRender) return;
            var key = Pending.Dequeue();
            Queued.Remove(key);
            // The key may already have been mapped after it was queued.
            if (_map.ContainsKey(key)) return;
            Color32[] px = null;
            try { px = IconStudio.Render(key, RuntimeSize); }
            catch (Exception e) { Debug.LogWarning("Icon " + key + ": " + e.Message); }
            // A null result or an exception marks the key as failed without starting the interval,
            // so the next key can render at once.
            if (px == null) { Failed.Add(key); return; }
            var t = new Texture2D(RuntimeSize, RuntimeSize, TextureFormat.RGBA32, true);
            t.name = "Icon " + key;
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Trilinear;
            t.hideFlags = HideFlags.DontSave;
            var tex = t;
            tex.SetPixels32(px);
            // Mipmaps are built, then the CPU copy is dropped, so the pixels cannot be read back.
            tex.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            Runtime.Add(tex);
            _map[key] = new Icon { Tex = tex, Uv = new Rect(0, 0, 1, 1) };
            _nextRender = Time.unscaledTime + RenderInterval;
        }

        public static int PendingCount => Pending.Count;

        public static bool Draw(Rect r, Icon icon, float alpha = 1f)
        {
            if (!icon.Ok) return false;
            // Outside repaint events it still returns true, so callers see the icon as present.
            if (Event.current.type != EventType.Repaint) return true;
            float s = Mathf.Min(r.width, r.height);
            // Fits a centred square, e.g. a 100x60 rect gives a 60x60 box offset 20 from the left.
            var box = new Rect(r.center.x - s / 2f, r.center.y - s / 2f, s, s);
            var prev = GUI.color;
            GUI.color = new Color(prev.r, prev.g, prev.b, prev.a * alpha);
            GUI.DrawTextureWithTexCoords(box, icon.Tex, icon.Uv, alphaBlend: true);
            GUI.color = prev;
            return true;
        }

        public static bool Draw(Rect r, ItemId id, float alpha = 1f)
        {
            return Draw(r, Item(id), alpha);
        }
    }
}
