using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace GaldaLix.Client
{
    /// <summary>
    /// Elliptical-loft mesh builder: rounded parts are cross-section sweeps along a spline.
    /// </summary>
    public sealed class LoftBuilder
    {
        private readonly List<Vector3> _v = new List<Vector3>();
        private readonly List<Vector2> _uv = new List<Vector2>();
        private readonly List<Color32> _c = new List<Color32>();
        private readonly List<int>[] _t = { new List<int>(), new List<int>() };
        // first and last vertex of each ring; their smooth normals are averaged
        private readonly List<(int, int)> _seams = new List<(int, int)>();

        public struct Ring
        {
            /// <summary>Cross-section center.</summary>
            public Vector3 C;
            /// <summary>Half-extent across the spine's lateral axis.</summary>
            public float W;
            /// <summary>Half-extent across the spine's vertical axis.</summary>
            public float H;
            /// <summary>How low the bottom half hangs (1 = flat ellipse, 1.35 = heavy gut sag).</summary>
            public float Belly;
            public Ring(float x, float y, float z, float w, float h, float belly = 1f)
            { C = new Vector3(x, y, z); W = w; H = h; Belly = belly; }
            public Ring(Vector3 c, float w, float h, float belly = 1f)
            { C = c; W = w; H = h; Belly = belly; }
        }

        /// <summary>Colour for a vertex.</summary>
        public delegate Color Paint(int ring, float along, float angle, Vector3 p);

        private static Color32 Lin(Color c)
        {
            // Author colours are sRGB; vertex colours are stored linear.
            Color l = c.linear;
            return new Color32((byte)(l.r * 255f + 0.5f), (byte)(l.g * 255f + 0.5f), (byte)(l.b * 255f + 0.5f), 255);
        }

        /// <summary>Replaces a near-zero end ring at either end of a ring stack with a
        /// quarter-circle cap of four rings.</summary>
        public static List<Ring> Rounded(IList<Ring> rings)
        {
            List<Ring> r = new List<Ring>(rings);
            if (r.Count >= 3 && Mathf.Min(r[0].W, r[0].H) < 0.02f)
            {
                Ring end = r[1];
                Vector3 outward = (r[1].C - r[2].C).normalized;
                // Pole distance = the end ring's cross-section radius; centre-chord length stays the floor.
                float axial = Mathf.Max(Vector3.Distance(r[0].C, r[1].C), 0.75f * Mathf.Min(end.W, end.H));
                r.RemoveAt(0);
                for (int s = 1; s <= 4; s++)
                {
                    float a = s / 4f * Mathf.PI * 0.5f;
                    r.Insert(0, new Ring(end.C + outward * (Mathf.Sin(a) * axial),
                        Mathf.Max(0.002f, end.W * Mathf.Cos(a)), Mathf.Max(0.002f, end.H * Mathf.Cos(a)), end.Belly));
                }
            }
            int n = r.Count;
            if (n >= 3 && Mathf.Min(r[n - 1].W, r[n - 1].H) < 0.02f)
            {
                Ring end = r[n - 2];
                Vector3 outward = (r[n - 2].C - r[n - 3].C).normalized;
                // Pole distance = the end ring's cross-section radius (mirrors the front pole).
                float axial = Mathf.Max(Vector3.Distance(r[n - 1].C, r[n - 2].C), 0.75f * Mathf.Min(end.W, end.H));
                r.RemoveAt(n - 1);
                for (int s = 1; s <= 4; s++)
                {
                    float a = s / 4f * Mathf.PI * 0.5f;
                    r.Add(new Ring(end.C + outward * (Mathf.Sin(a) * axial),
                        Mathf.Max(0.002f, end.W * Mathf.Cos(a)), Mathf.Max(0.002f, end.H * Mathf.Cos(a)), end.Belly));
                }
            }
            return r;
        }

        /// <param name="paint">(ring, along 0..1, angle, vertex) → colour.</param>
        // z: texture repeats per metre along the tube, y: around it; loop: round off near-zero end rings.
        public void Tube(IList<Ring> rings, int seg, Paint paint, int sub = 0, float z = 2.5f, float y = 1f, bool loop = false)
        {
            if (loop) rings = Rounded(rings);
            int n = rings.Count;
            int v0 = _v.Count;
            float run = 0f;
            Vector3 prevN = Vector3.right;
            for (int r = 0; r < n; r++)
            {
                Ring ring = rings[r];
                Vector3 t = (rings[Mathf.Min(r + 1, n - 1)].C - rings[Mathf.Max(r - 1, 0)].C).normalized;
                if (t.sqrMagnitude < 1e-6f) t = Vector3.forward;
                // Right axis: continue the previous ring's so the banded textures don't twist.
                Vector3 up = Mathf.Abs(Vector3.Dot(t, Vector3.up)) > 0.92f
                    ? (Vector3.Dot(t, Vector3.up) > 0f ? Vector3.back : Vector3.forward)
                    : Vector3.up;
                Vector3 right = Vector3.Cross(up, t).normalized;
                if (r > 0 && Vector3.Dot(right, prevN) < 0f) right = -right;
                prevN = right;
                Vector3 nUp = Vector3.Cross(t, right).normalized;
                if (r > 0) run += Vector3.Distance(ring.C, rings[r - 1].C);
                for (int s = 0; s <= seg; s++)
                {
                    float a = -Mathf.PI / 2f + s / (float)seg * Mathf.PI * 2f;
                    float ca = Mathf.Cos(a), sa = Mathf.Sin(a);
                    Vector3 p = ring.C + right * (ca * ring.W) + nUp * (sa * ring.H * (sa < 0f ? ring.Belly : 1f));
                    _v.Add(p);
                    _uv.Add(new Vector2(s / (float)seg * y, run * z));
                    _c.Add(Lin(paint(r, n > 1 ? r / (float)(n - 1) : 0f, a, p)));
                }
                _seams.Add((v0 + r * (seg + 1), v0 + r * (seg + 1) + seg));
            }
            // winding follows the ring orientation: the first non-degenerate quad's cross
            // product vs the outward ring direction decides it for the whole tube.
            bool flip = false;
            for (int r = 0; r < n - 1 && r < 3; r++)
            {
                int a0 = v0 + r * (seg + 1) + seg / 4;
                int a1 = a0 + seg + 1, se = a0 + 1;
                Vector3 cross = Vector3.Cross(_v[a1] - _v[a0], _v[se] - _v[a0]);
                Vector3 outward = _v[a0] - rings[r].C;
                if (cross.sqrMagnitude > 1e-10f && outward.sqrMagnitude > 1e-8f)
                {
                    flip = Vector3.Dot(cross, outward) < 0f;
                    break;
                }
            }
            var T = _t[sub];
            for (int r = 0; r < n - 1; r++)
                for (int s = 0; s < seg; s++)
                {
                    int i0 = v0 + r * (seg + 1) + s, i1 = i0 + seg + 1, i2 = i0 + 1, i3 = i1 + 1;
                    if (!flip) { T.Add(i0); T.Add(i1); T.Add(i2); T.Add(i2); T.Add(i1); T.Add(i3); }
                    else { T.Add(i0); T.Add(i2); T.Add(i1); T.Add(i2); T.Add(i3); T.Add(i1); }
                }
        }

        /// <summary>Tapered tube along the points, closed with a pointed tip.</summary>
        public void Horn(IList<Vector3> pts, float r0, float r1, int seg, Color color, int sub = 1)
        {
            List<Ring> rings = new List<Ring>();
            for (int i = 0; i < pts.Count; i++)
            {
                float k = pts.Count > 1 ? i / (float)(pts.Count - 1) : 0f;
                float rr = Mathf.Lerp(r0, r1, k);
                rings.Add(new Ring(pts[i], rr, rr, 1f));
            }
            rings.Add(new Ring(pts[pts.Count - 1] + (pts[pts.Count - 1] - pts[pts.Count - 2]).normalized * r1, 0.001f, 0.001f, 1f));
            Tube(rings, seg, (i, a, g, p) => color, sub, 4f);
        }

        public void Sphere(Vector3 c, Vector3 r, int seg, Color color, int sub = 1)
        {
            List<Ring> rings = new List<Ring>();
            int n = Mathf.Max(3, seg / 2 + 1);
            for (int i = 0; i < n; i++)
            {
                float a = i / (float)(n - 1) * Mathf.PI;
                float e = Mathf.Max(0.001f, Mathf.Sin(a));
                rings.Add(new Ring(c + new Vector3(0, 0, -Mathf.Cos(a) * r.z), r.x * e, r.y * e));
            }
            Tube(rings, seg, (i, a, g, p) => color, sub, 2.5f);
        }

        public Mesh ToMesh(string name)
        {
            Mesh m = new Mesh { name = name };
            if (_v.Count > 65000) m.indexFormat = IndexFormat.UInt32;
            m.SetVertices(_v); m.SetUVs(0, _uv); m.SetColors(_c);
            m.subMeshCount = 2; m.SetTriangles(_t[0], 0); m.SetTriangles(_t[1], 1);
            m.RecalculateNormals();
            List<Vector3> vn = new List<Vector3>();
            m.GetNormals(vn);
            foreach (var (a, b) in _seams) { Vector3 q = (vn[a] + vn[b]).normalized; vn[a] = q; vn[b] = q; }
            m.SetNormals(vn);
            m.RecalculateTangents();
            m.RecalculateBounds();
            return m;
        }
    }
}
