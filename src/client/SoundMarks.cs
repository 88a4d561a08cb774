using System;
using System.Collections.Generic;
using GaldaLix.Shared;
using UnityEngine;
using UnityEngine.Rendering;

namespace GaldaLix.Client {
    // Screen-edge markers for sounds the player hears. Each marker points toward where the
    // sound came from and is coloured by how close it was. The class also marks animal
    // threats (claws and paw tracks) that ThreatMarks reports.
    public sealed class SoundMarks : MonoBehaviour {
        GameClient _c;
        WorldView _v;
        GameRoot _root;
        ThreatMarks _threat;
        // How long a claw stays on screen, and how long a pawprint lingers after the animal
        // that left it was last reported. Past MaxPaws live prints, the oldest goes.
        public const float ClawSeconds = 1.8f;
        public const float PawSeconds  = 2.4f;
        public const int   MaxPaws     = 2;
        const int MaxMarks = 24;

        class Mark { public Vector3 Pos; public SoundCat Cat; public float Close, At, Life; public int Key; }

        class Threat {
            public ThreatMarks.Kind Kind; public int Animal;
            public Vector3 Pos; public float At;
        }
        readonly List<Mark>   _marks  = new(MaxMarks);
        readonly Stack<Mark>  _spare  = new(MaxMarks);
        readonly List<Threat> _threats  = new(8);
        readonly List<ThreatMarks.Mark> _taken = new(8);

        // Keep at most `keep` live paws, dropping the oldest one at a time.
        void DropOldPaws(int keep) {
            while (true) {
                int count = 0;
                int oldest = -1;
                for (int i = 0; i < _threats.Count; i++) {
                    Threat t = _threats[i];
                    if (t.Kind == ThreatMarks.Kind.Paw && !(Time.time - t.At > PawSeconds)) {
                        count++;
                        if (oldest < 0 || t.At < _threats[oldest].At) oldest = i;
                    }
                }
                if (count <= keep) return;
                _threats.RemoveAt(oldest);
            }
        }

        public void Init(GameClient c, WorldView v, GameRoot root) {
            _c = c; _v = v; _root = root;
            _threat = new ThreatMarks(c);
        }

        void OnDestroy() { _threat?.Dispose(); }

        // Add a sound at a point, heard at distance d out of a hearing range of range. Turning
        // a mark up when the same sound comes from the same place again is the tracking:
        // nobody hears 60 distinct sounds, they hear one thing getting closer.
        public void Add(Vector3 pos, SoundCat cat, float d, float range, int key = 0) {
            if (!Settings.SoundMarks || cat == SoundCat.None) return;
            float close = 1f - Mathf.Clamp01(d / Mathf.Max(1f, range));
            float now = Time.time;
            // A step fades quickly and a vehicle faster still; the other sounds last longer.
            float life = cat == SoundCat.Step ? 0.9f : cat == SoundCat.Vehicle ? 0.5f : 1.6f;
            foreach (Mark m in _marks) {
                if (m.Cat == cat && (key != 0 ? m.Key == key : (m.Pos - pos).sqrMagnitude < 9f && now - m.At < life)) {
                    m.Pos = pos; m.At = now; m.Close = Mathf.Max(close, m.Close * 0.5f + close * 0.5f); m.Life = life; return;
                }
            }
            if (_marks.Count >= MaxMarks) {
                int oldest = 0;
                for (int i = 1; i < _marks.Count; i++)
                    if (_marks[i].At < _marks[oldest].At) oldest = i;
                _spare.Push(_marks[oldest]);
                _marks.RemoveAt(oldest);
            }
            var mk = _spare.Count > 0 ? _spare.Pop() : new Mark();
            mk.Pos = pos; mk.Cat = cat; mk.Close = close; mk.At = now; mk.Life = life; mk.Key = key;
            _marks.Add(mk);
        }


        public int ThreatCount(ThreatMarks.Kind kind) {
            int n = 0;
            foreach (Threat t in _threats)
                if (t.Kind == kind && Time.time - t.At < (kind == ThreatMarks.Kind.Claw ? ClawSeconds : PawSeconds)) n++;
            return n;
        }

        public int SoundCount(SoundCat cat) {
            int n = 0;
            foreach (Mark m in _marks)
                if (m.Cat == cat && Time.time - m.At < m.Life) n++;
            return n;
        }

        void Update() {
            if (_threat == null || _c == null || _c.State != ClientState.InWorld) return;
            _threat.Update(Time.timeAsDouble);

            _taken.Clear();
            _threat.Take(_taken);
            float now = Time.time;
            foreach (ThreatMarks.Mark m in _taken) {
                if (m.Kind == ThreatMarks.Kind.Paw && !Settings.SoundMarks) continue;
                // Same animal and kind: refresh, so a paw walking past tracks it instead of
                // drawing a line of prints where it was born.
                Threat found = null;
                foreach (Threat t in _threats)
                    if (t.Kind == m.Kind && t.Animal == m.Animal) { found = t; break; }
                if (found == null) {
                    if (_threats.Count >= 8) _threats.RemoveAt(0);
                    if (m.Kind == ThreatMarks.Kind.Paw) DropOldPaws(MaxPaws - 1);
                    found = new Threat { Kind = m.Kind, Animal = m.Animal };
                    _threats.Add(found);
                }
                found.Pos = new Vector3(m.X, m.Y, m.Z); found.At = now;
            }
            for (int i = _threats.Count - 1; i >= 0; i--) {
                Threat t = _threats[i];
                if (now - t.At > (t.Kind == ThreatMarks.Kind.Claw ? ClawSeconds : PawSeconds)) { _threats.RemoveAt(i); continue; }
                RemoteAnimal r;
                if (_c.Animals.TryGetValue(t.Animal, out r) && r.Visible) t.Pos = new Vector3(r.X, r.Y + 0.6f, r.Z);
            }
        }

        void OnGUI() {
            if (Event.current.type != EventType.Repaint) return;
            if (_c == null || _v == null || _v.Cam == null || _root == null || !_root.InGame) return;
            if (_root.Paused || _root.InventoryOpen || _c.Dead || _root.AdminOpen) return;
            Ensure();

            GUI.depth = 10;
            Camera cam = _v.Cam;
            float u = Mathf.Max(0.85f, Mathf.Min(Screen.width, Screen.height) / 900f);
            float now = Time.time;
            if (Settings.SoundMarks)
                for (int i = _marks.Count - 1; i >= 0; i--) {
                    Mark m = _marks[i];
                float age = now - m.At;
                if (age > m.Life) { _marks.RemoveAt(i); _spare.Push(m); continue; }
                // Near the middle of the view and close by: it can be seen, so no mark.
                float d = Vector3.Distance(m.Pos, cam.transform.position);
                Vector3 vp = cam.WorldToViewportPoint(m.Pos);
                if (vp.z > 0f && vp.x > 0.08f && vp.x < 0.92f && vp.y > 0.08f && vp.y < 0.92f && d < 22f) continue;
                    float fade = Mathf.Clamp01(1f - age / m.Life) * (m.Cat == SoundCat.Step ? 0.85f : 1f);
                    DrawAt(m.Pos, Icon(m.Cat), ColorOf(m.Cat, m.Close), fade, (40f + 14f * m.Close) * u, u);
                }

            foreach (Threat t in _threats) {
                float age = now - t.At;
                if (t.Kind == ThreatMarks.Kind.Paw) {
                    float pa = Fade(age, PawSeconds);
                    if (pa > 0f) DrawAt(t.Pos, _paw, Color.white, pa, 46f * u, u);
                } else {
                    float a = Fade(age, ClawSeconds);
                    if (a > 0f) DrawClaw(t.Pos, a, u);
                }
            }
        }

        // A mark rises quickly, holds until 35% of its life, then eases out over the rest.
        static float Fade(float age, float life) {
            if (age < 0f || age > life) return 0f;
            float rise = Mathf.Clamp01(age / 0.08f);
            float t = 1f - Mathf.Clamp01((age - life * 0.35f) / (life * 0.65f));
            return rise * t * t * (3f - 2f * t);
        }

        // Angle to the point on the ground plane, in radians: 0 dead ahead, positive to the right.
        float AngleTo(Vector3 world) {
            Transform t = _v.Cam.transform;
            Vector3 dp = world - t.position;
            Vector3 f = t.forward; f.y = 0f; if (f.sqrMagnitude < 1e-4f) f = t.up; f.Normalize();
            Vector3 r = new Vector3(f.z, 0f, -f.x);
            return Mathf.Atan2(Vector3.Dot(dp, r), Vector3.Dot(dp, f));
        }

        // The claw: drawn around the middle of the screen, 15% of the screen's smaller side
        // out, on the side facing the animal and turned toward it.
        void DrawClaw(Vector3 world, float alpha, float u) {
            float a = AngleTo(world);
            float rad = Mathf.Min(Screen.width, Screen.height) * 0.15f;
            Vector2 c = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f)
                +       new Vector2(Mathf.Sin(a), -Mathf.Cos(a)) * rad;
            float size = 70f * u * (0.9f + 0.1f * alpha);
            Color prev = GUI.color;
            Matrix4x4 prevM = GUI.matrix;
            GUIUtility.RotateAroundPivot(a * Mathf.Rad2Deg, c);
            GUI.color = new Color(1f, 1f, 1f, alpha);
            GUI.DrawTexture(new Rect(c.x - size * 0.5f, c.y - size * 0.5f, size, size), _claw);
            GUI.matrix = prevM;
            GUI.color = prev;
        }

        // One mark on an ellipse around the screen centre, on the side the sound came from,
        // with a small arrow beyond it pointing that way. It is kept above the hotbar so it
        // is never hidden behind it.
        void DrawAt(Vector3 world, Texture2D icon, Color c, float alpha, float size, float u) {
            float a = AngleTo(world);
            float rx = (Screen.width * 0.5f - size * 1.1f - 12f * u) * 0.86f;
            float ry = (Screen.height * 0.5f - size * 1.1f - 12f * u) * 0.82f;
            Vector2 p = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f)
                      + new Vector2(Mathf.Sin(a) * rx, -Mathf.Cos(a) * ry);
            float hb = Screen.height - 92f * Mathf.Min(Screen.width, Screen.height) / 720f;
            p.y = Mathf.Min(p.y, hb - size * 0.75f - 6f * u);

            Color prev = GUI.color;
            Matrix4x4 prevM = GUI.matrix;
            GUI.color = new Color(c.r, c.g, c.b, alpha);
            GUI.DrawTexture(new Rect(p.x - size * 0.5f, p.y - size * 0.5f, size, size), icon);
            Vector2 outward = new Vector2(Mathf.Sin(a), -Mathf.Cos(a));
            Vector2 tip = p + outward * size * 0.8f;
            float as_ = size * 0.4f;
            GUIUtility.RotateAroundPivot(a * Mathf.Rad2Deg, tip);
            GUI.DrawTexture(new Rect(tip.x - as_ * 0.5f, tip.y - as_ * 0.5f, as_, as_), _arrow);
            GUI.matrix = prevM;
            GUI.color = prev;
        }

        static Color ColorOf(SoundCat cat, float close)
            => cat switch {
                SoundCat.Step    => Color.Lerp(new Color(0.62f, 0.64f, 0.67f), Color.white, close),
                SoundCat.Shot    => Color.Lerp(new Color(1.0f, 0.93f, 0.3f), new Color(1.0f, 0.45f, 0.08f), close),
                SoundCat.Gather  => Color.Lerp(new Color(0.75f, 0.62f, 0.42f), new Color(0.95f, 0.8f, 0.55f), close),
                SoundCat.Build   => Color.Lerp(new Color(0.55f, 0.7f, 0.9f), new Color(0.75f, 0.88f, 1f), close),
                SoundCat.Vehicle => Color.Lerp(new Color(0.45f, 0.8f, 0.85f), new Color(0.6f, 1f, 1f), close),
                _                => Color.white };

        static Texture2D Icon(SoundCat cat)
            => cat switch {
                SoundCat.Step    => _step,  SoundCat.Shot  => _shot, SoundCat.Gather => _gather,
                SoundCat.Build   => _build, SoundCat.Vehicle => _vehicle,
                SoundCat.Animal  => _paw, SoundCat.Predator => _paw, _ => _shot };

        // ---- icons, drawn at runtime ----

        static Texture2D _step, _shot, _gather, _build, _vehicle, _paw, _claw, _arrow;

        static void Ensure() {
            if (_step != null) return;
            _step = Make(96, (x, y) => Mathf.Min(
                Mathf.Min(Ellipse(x, y, -0.30f, 0.12f, 0.19f, 0.34f), Circle(x, y, -0.30f, -0.40f, 0.15f)),
                Mathf.Min(Ellipse(x, y, 0.28f, -0.16f, 0.19f, 0.34f), Circle(x, y, 0.28f, 0.45f, 0.15f))));
            _shot = Make(96, (x, y) => {
                float d = Circle(x, y, 0f, 0f, 0.28f);
                for (int i = 0; i < 8; i++) {
                    float a = i * Mathf.PI / 4f; float r0 = 0.40f; float r1 = i % 2 == 0 ? 0.86f : 0.66f;
                    d = Mathf.Min(d, Segment(x, y, Mathf.Cos(a) * r0, Mathf.Sin(a) * r0, Mathf.Cos(a) * r1, Mathf.Sin(a) * r1, 0.07f));
                }
                return d; });
            _gather = Make(96, (x, y) => Mathf.Min(
                Mathf.Min(Segment(x, y, -0.56f, 0.66f, 0.50f, -0.56f, 0.075f), Box(x, y, -0.58f, -0.45f, 0.20f, 0.15f)),
                Mathf.Min(Segment(x, y, 0.56f, 0.66f, -0.42f, -0.47f, 0.075f), Arc(x, y, -0.33f, -0.38f, 0.47f, 0.065f))));
            _build = Make(96, (x, y) => {
                float d = 9f;
                for (int r = 0; r < 3; r++) {
                    float cy = -0.46f + r * 0.46f; float off = r % 2 == 0 ? 0f : 0.39f;
                    for (int c = -2; c <= 2; c++) d = Mathf.Min(d, Box(x, y, c * 0.78f + off - 0.39f, cy, 0.33f, 0.17f));
                }
                return Mathf.Max(d, Mathf.Abs(x) - 0.84f); });
            _vehicle = Make(96, (x, y) => {
                float d = Mathf.Abs(Mathf.Sqrt(x * x + y * y) - 0.66f) - 0.11f;
                d = Mathf.Min(d, Circle(x, y, 0f, 0f, 0.16f));
                for (int i = 0; i < 4; i++) {
                    float a = i * Mathf.PI / 2f + 0.4f;
                    d = Mathf.Min(d, Segment(x, y, 0f, 0f, Mathf.Cos(a) * 0.60f, Mathf.Sin(a) * 0.60f, 0.055f));
                }
                return d; });
            _paw = Make(128, (x, y) => {
                float pad = Mathf.Min(Ellipse(x, y, 0f, 0.30f, 0.36f, 0.27f),
                                      Mathf.Min(Ellipse(x, y, -0.20f, 0.38f, 0.20f, 0.20f), Ellipse(x, y, 0.20f, 0.38f, 0.20f, 0.20f)));
                float toes = Mathf.Min(Mathf.Min(Ellipse(x, y, -0.56f, -0.12f, 0.13f, 0.17f), Ellipse(x, y, -0.21f, -0.46f, 0.14f, 0.19f)),
                                       Mathf.Min(Ellipse(x, y, 0.21f, -0.46f, 0.14f, 0.19f), Ellipse(x, y, 0.56f, -0.12f, 0.13f, 0.17f)));
                return Mathf.Min(pad, toes); });
            _claw = Make(128, (x, y) => {   // three tapered bars for the claw mark
                return Mathf.Min(
                    Taper(x, y, -0.50f, -0.62f, -0.30f, 0.66f, 0.030f, 0.10f),
                    Mathf.Min(
                        Taper(x, y, -0.06f, -0.80f, 0.10f, 0.80f, 0.035f, 0.115f),
                        Taper(x, y, 0.40f, -0.62f, 0.54f, 0.66f, 0.030f, 0.10f))); });
            _arrow = Make(48, (x, y) => Mathf.Max(Mathf.Max(-y - 0.62f, y - 0.36f), Mathf.Abs(x) * 1.25f - y - 0.32f)); // a small ▲
        }

        // SDF: negative inside. Antialiased at the edge, with a soft dark halo around it, so
        // a sound mark has no hard edges.
        delegate float Sdf(float x, float y);
        static Texture2D Make(int n, Sdf f) {
            var tex = new Texture2D(n, n, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear };
            var px = new Color32[n * n];
            float px1 = 2.2f / n, mip = Mathf.Max(0.07f, 6f / n);
            for (int j = 0; j < n; j++)
                for (int i = 0; i < n; i++) {
                    float x = (i + 0.5f) / n * 2f - 1f, y = 1f - (j + 0.5f) / n * 2f;
                    float d = f(x, y);
                    float cover = Mathf.Clamp01(0.5f - d / px1);
                    float a = Mathf.Max(cover, Mathf.Clamp01(0.5f - (d - mip) / (px1 * 2.5f)) * 0.6f);
                    byte cb = (byte)(Mathf.Clamp01(a > 0 ? cover / a : 0f) * 255f);
                    px[j * n + i] = new Color32(cb, cb, cb, (byte)(a * 255f));
                }
            tex.SetPixels32(px); tex.Apply(true, true);
            return tex;
        }
        static float Circle(float x, float y, float cx, float cy, float r)
            => Mathf.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy)) - r;
        static float Ellipse(float x, float y, float cx, float cy, float rx, float ry) {
            float nx = (x - cx) / rx, ny = (y - cy) / ry;
            return (Mathf.Sqrt(nx * nx + ny * ny) - 1f) * Mathf.Min(rx, ry);
        }
        static float Box(float x, float y, float cx, float cy, float hx, float hy) {
            float dx = Mathf.Abs(x - cx) - hx, dy = Mathf.Abs(y - cy) - hy;
            return new Vector2(Mathf.Max(dx, 0f), Mathf.Max(dy, 0f)).magnitude + Mathf.Min(Mathf.Max(dx, dy), 0f);
        }
        static float Segment(float x, float y, float ax, float ay, float bx, float by, float r) {
            float px = x - ax, py = y - ay, ex = bx - ax, ey = by - ay;
            float t = Mathf.Clamp01((px * ex + py * ey) / (ex * ex + ey * ey));
            float dx = px - ex * t, dy = py - ey * t;
            return Mathf.Sqrt(dx * dx + dy * dy) - r;
        }
        // One bar of the claw: rounder at its middle and thinner at the ends, so the three
        // bars read as claws and not as a hash.
        static float Taper(float x, float y, float ax, float ay, float bx, float by, float r0, float r1) {
            float px = x - ax, py = y - ay, ex = bx - ax, ey = by - ay;
            float t = Mathf.Clamp01((px * ex + py * ey) / (ex * ex + ey * ey));
            float dx = px - ex * t, dy = py - ey * t;
            float r = Mathf.Lerp(r0, r1, 1f - Mathf.Abs(t * 2f - 1f));
            return Mathf.Sqrt(dx * dx + dy * dy) - r;
        }
        static float Arc(float x, float y, float cx, float cy, float r, float w) {
            float dx = x - cx, dy = y - cy;
            return Mathf.Max(Mathf.Abs(Mathf.Sqrt(dx * dx + dy * dy) - r) - w, -(dx + dy) * 0.7f - 0.05f);
        }
    }
}
