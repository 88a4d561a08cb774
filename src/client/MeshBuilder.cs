using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace GaldaLix.Client
{
    // The procedural mesh builder every model file draws with: flat-shaded boxes, beams, quads
    // and rocks, smooth cylinders, vertex colours, UVs in metres, one submesh per slot.
    // Winding is the engine's: a face is seen from the side where its corners run clockwise,
    // so its normal is Cross(b - a, c - a).
    public sealed class MeshBuilder
    {
        private readonly List<Vector3> _v = new List<Vector3>(), _n = new List<Vector3>();
        private readonly List<Color32> _c = new List<Color32>();
        private readonly List<Vector2> _uv = new List<Vector2>();
        private readonly List<List<int>> _t = new List<List<int>>();

        // The slot of what is added next; SlotOf (by colour) or SlotOfFace (by colour and
        // face normal) decide instead when set, so one colour can land in two materials.
        public int Slot { get; set; }
        public System.Func<Color32, int> SlotOf { get; set; }
        public System.Func<Color32, Vector3, int> SlotOfFace { get; set; }

        private int SlotFor(Color32 c, Vector3 n)
            => SlotOfFace != null ? SlotOfFace(c, n) : SlotOf != null ? SlotOf(c) : Slot;

        private List<int> Tris(int slot)
        {
            while (_t.Count <= slot) _t.Add(new List<int>());
            return _t[slot];
        }

        private int Vert(Vector3 p, Vector3 n, Color32 c, Vector2 uv)
        {
            _v.Add(p); _n.Add(n); _c.Add(c); _uv.Add(uv);
            return _v.Count - 1;
        }

        // Metres on the two axes a face spans, so textures keep their scale on every part.
        private static Vector2 WorldUv(Vector3 p, Vector3 n)
        {
            float ax = Mathf.Abs(n.x), ay = Mathf.Abs(n.y), az = Mathf.Abs(n.z);
            if (ay >= ax && ay >= az) return new Vector2(p.x, p.z);
            return ax < az ? new Vector2(p.x, p.y) : new Vector2(p.z, p.y);
        }

        public void Tri(Vector3 a, Vector3 b, Vector3 c, Color32 col)
        {
            var n = Vector3.Cross(b - a, c - a).normalized;
            Tri(a, b, c, col, WorldUv(a, n), WorldUv(b, n), WorldUv(c, n));
        }

        public void Tri(Vector3 a, Vector3 b, Vector3 c, Color32 col, Vector2 ua, Vector2 ub, Vector2 uc)
        {
            var n = Vector3.Cross(b - a, c - a).normalized;
            var t = Tris(SlotFor(col, n));
            t.Add(Vert(a, n, col, ua)); t.Add(Vert(b, n, col, ub)); t.Add(Vert(c, n, col, uc));
        }

        public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Color32 col)
        {
            var n = Vector3.Cross(b - a, c - a) + Vector3.Cross(c - a, d - a);
            Quad(a, b, c, d, col, n.normalized, WorldUv(a, n), WorldUv(b, n), WorldUv(c, n), WorldUv(d, n));
        }

        private void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Color32 col, Vector3 n,
            Vector2 ua, Vector2 ub, Vector2 uc, Vector2 ud)
        {
            var t = Tris(SlotFor(col, n));
            int i = Vert(a, n, col, ua); Vert(b, n, col, ub); Vert(c, n, col, uc); Vert(d, n, col, ud);
            t.Add(i); t.Add(i + 1); t.Add(i + 2); t.Add(i); t.Add(i + 2); t.Add(i + 3);
        }

        // An axis-aligned box of `size` centred on `center`.
        public void Box(Vector3 center, Vector3 size, Color32 col)
            => Cuboid(center, Vector3.right * size.x / 2, Vector3.up * size.y / 2, Vector3.forward * size.z / 2, col, false);

        // A box whose texture is stretched once over each face (a door leaf shows one whole door).
        public void FittedBox(Vector3 center, Vector3 size, Color32 col)
            => Cuboid(center, Vector3.right * size.x / 2, Vector3.up * size.y / 2, Vector3.forward * size.z / 2, col, true);

        // A box from a to b, `width` across (level) and `height` at right angles to both.
        public void Beam(Vector3 a, Vector3 b, float width, float height, Color32 col)
        {
            var dir = b - a;
            if (dir.sqrMagnitude < 1e-12f) return;
            var side = Vector3.Cross(Vector3.up, dir);
            if (side.sqrMagnitude < 1e-8f * dir.sqrMagnitude) side = Vector3.right; // upright: width along x
            side.Normalize();
            var up = Vector3.Cross(dir, side).normalized;
            Cuboid((a + b) / 2, side * width / 2, up * height / 2, dir / 2, col, false);
        }

        // Six faces around `c`, with half-extent axes x, y, z (in any handedness).
        private void Cuboid(Vector3 c, Vector3 x, Vector3 y, Vector3 z, Color32 col, bool fitted)
        {
            Face(c, x, z, y, col, fitted); Face(c, -x, z, y, col, fitted);
            Face(c, y, x, z, col, fitted); Face(c, -y, x, z, col, fitted);
            Face(c, z, x, y, col, fitted); Face(c, -z, x, y, col, fitted);
        }

        private void Face(Vector3 c, Vector3 o, Vector3 u, Vector3 v, Color32 col, bool fitted)
        {
            var n = o.normalized;
            if (Vector3.Dot(Vector3.Cross(v, u), o) < 0f) u = -u; // corners clockwise seen from outside
            Vector3 p0 = c + o - u - v, p1 = c + o - u + v, p2 = c + o + u + v, p3 = c + o + u - v;
            if (fitted)
                Quad(p0, p1, p2, p3, col, n, new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0));
            else
                Quad(p0, p1, p2, p3, col, n, WorldUv(p0, n), WorldUv(p1, n), WorldUv(p2, n), WorldUv(p3, n));
        }

        // A frustum standing on `bottom` along +y, radius r0 below and r1 above (0 makes a cone),
        // smooth round its side, closed at each end that has a radius.
        public void Cylinder(Vector3 bottom, float r0, float r1, float height, int sides, Color32 col)
        {
            sides = Mathf.Max(3, sides);
            var top = bottom + Vector3.up * height;
            float slope = height > 1e-6f ? (r0 - r1) / height : 0f;
            for (int i = 0; i < sides; i++)
            {
                float a0 = i * Mathf.PI * 2 / sides, a1 = (i + 1) * Mathf.PI * 2 / sides;
                Vector3 d0 = new Vector3(Mathf.Sin(a0), 0, Mathf.Cos(a0)), d1 = new Vector3(Mathf.Sin(a1), 0, Mathf.Cos(a1));
                Vector3 n0 = (d0 + Vector3.up * slope).normalized, n1 = (d1 + Vector3.up * slope).normalized;
                float u0 = a0 * Mathf.Max(r0, r1), u1 = a1 * Mathf.Max(r0, r1);
                var t = Tris(SlotFor(col, ((d0 + d1) / 2 + Vector3.up * slope).normalized));
                int b0 = Vert(bottom + d0 * r0, n0, col, new Vector2(u0, 0)), b1 = Vert(bottom + d1 * r0, n1, col, new Vector2(u1, 0));
                int t0 = Vert(top + d0 * r1, n0, col, new Vector2(u0, height)), t1 = Vert(top + d1 * r1, n1, col, new Vector2(u1, height));
                // Sin/Cos run clockwise seen from above: b0, b1, t0 is clockwise seen from outside.
                if (r0 > 0f) { t.Add(b0); t.Add(b1); t.Add(t0); }
                if (r1 > 0f) { t.Add(b1); t.Add(t1); t.Add(t0); }
                if (r0 > 0f) Tri(bottom, bottom + d1 * r0, bottom + d0 * r0, col);
                if (r1 > 0f) Tri(top, top + d0 * r1, top + d1 * r1, col);
            }
        }

        // A faceted boulder filling `size` around `center`, its lumps fixed by `seed`.
        public void Rock(Vector3 center, Vector3 size, int seed, Color32 col)
        {
            const int rings = 5, seg = 7;
            var rnd = new System.Random(seed);
            var half = size / 2;
            Vector3 Jit(Vector3 d) => Vector3.Scale(d * (0.78f + 0.22f * (float)rnd.NextDouble()), half);
            var top = center + Jit(Vector3.up);
            var bottom = center + Jit(Vector3.down);
            var p = new Vector3[rings - 1, seg];
            for (int r = 1; r < rings; r++)
                for (int s = 0; s < seg; s++)
                {
                    float lat = Mathf.PI * r / rings, lon = Mathf.PI * 2 * (s + (r % 2) * 0.5f) / seg;
                    p[r - 1, s] = center + Jit(new Vector3(Mathf.Sin(lat) * Mathf.Sin(lon), Mathf.Cos(lat), Mathf.Sin(lat) * Mathf.Cos(lon)));
                }
            void Out(Vector3 a, Vector3 b, Vector3 c)
            {
                if (Vector3.Dot(Vector3.Cross(b - a, c - a), a + b + c - 3 * center) < 0f) (b, c) = (c, b);
                Tri(a, b, c, col);
            }
            for (int s = 0; s < seg; s++)
            {
                int s1 = (s + 1) % seg;
                Out(top, p[0, s], p[0, s1]);
                Out(bottom, p[rings - 2, s], p[rings - 2, s1]);
                for (int r = 0; r < rings - 2; r++)
                {
                    Out(p[r, s], p[r + 1, s], p[r, s1]);
                    Out(p[r, s1], p[r + 1, s], p[r + 1, s1]);
                }
            }
        }

        // One submesh per slot up to the highest used, so slot i always meets material i.
        public Mesh ToMesh(string name)
        {
            var m = new Mesh { name = name };
            if (_v.Count > 65000) m.indexFormat = IndexFormat.UInt32;
            m.SetVertices(_v); m.SetNormals(_n); m.SetColors(_c); m.SetUVs(0, _uv);
            m.subMeshCount = Mathf.Max(1, _t.Count);
            for (int i = 0; i < _t.Count; i++) m.SetTriangles(_t[i], i);
            m.RecalculateBounds();
            return m;
        }
    }
}
