using System.Collections.Generic;
using UnityEngine;

namespace GaldaLix.Client
{
    // Builds the code-made weapon meshes out of boxes and tubes. Every face goes to the current material
    // slot (a WeaponArt slot), and ToMesh returns one sub-mesh per slot used, so a whole gun draws with
    // the shared weapon materials and no textures of its own. Faces are flat-shaded: hard edges read as
    // machined metal at the sizes a held gun is seen at.
    public sealed class GunMesh
    {
        readonly List<Vector3> _v = new List<Vector3>(), _n = new List<Vector3>();
        readonly List<Vector2> _uv = new List<Vector2>();
        readonly SortedDictionary<int, List<int>> _bySlot = new SortedDictionary<int, List<int>>();
        int _slot;

        public int Triangles { get; private set; }

        // Sets the material slot of what is added next.
        public GunMesh M(int slot) { _slot = slot; return this; }

        // An axis-aligned box, optionally turned about its centre.
        public GunMesh Box(Vector3 center, Vector3 size, Quaternion? turn = null)
        {
            Quaternion q = turn ?? Quaternion.identity;
            Vector3 h = size * 0.5f;
            Vector3 C(float x, float y, float z) => center + q * new Vector3(x * h.x, y * h.y, z * h.z);
            Quad(C(-1, -1, 1), C(1, -1, 1), C(1, 1, 1), C(-1, 1, 1));     // front
            Quad(C(1, -1, -1), C(-1, -1, -1), C(-1, 1, -1), C(1, 1, -1)); // back
            Quad(C(1, -1, 1), C(1, -1, -1), C(1, 1, -1), C(1, 1, 1));     // right
            Quad(C(-1, -1, -1), C(-1, -1, 1), C(-1, 1, 1), C(-1, 1, -1)); // left
            Quad(C(-1, 1, 1), C(1, 1, 1), C(1, 1, -1), C(-1, 1, -1));     // top
            Quad(C(-1, -1, -1), C(1, -1, -1), C(1, -1, 1), C(-1, -1, 1)); // bottom
            return this;
        }

        // A tapered tube from a to b. Caps close the ends; `hole` (a fraction of the end radius) opens
        // the b cap into a ring around a bore drawn in `holeSlot`, as at a muzzle or a case mouth.
        public GunMesh Tube(Vector3 a, Vector3 b, float ra, float rb, int sides, bool capA = true, bool capB = true,
            float hole = 0f, int holeSlot = WeaponArt.Bore)
        {
            Vector3 axis = b - a;
            if (axis.sqrMagnitude < 1e-12f) return this;
            Quaternion q = Quaternion.LookRotation(axis.normalized, Mathf.Abs(axis.normalized.y) > 0.99f ? Vector3.forward : Vector3.up);
            Vector3 R(int i, float r) { float t = i * Mathf.PI * 2f / sides; return q * new Vector3(Mathf.Cos(t) * r, Mathf.Sin(t) * r, 0f); }
            for (int i = 0; i < sides; i++)
                Quad(a + R(i, ra), a + R(i + 1, ra), b + R(i + 1, rb), b + R(i, rb));
            if (capA) Disc(a, i => R(sides - i, ra), sides);
            if (capB)
            {
                if (hole <= 0f) Disc(b, i => R(i, rb), sides);
                else
                {
                    for (int i = 0; i < sides; i++) Quad(b + R(i, rb), b + R(i + 1, rb), b + R(i + 1, rb * hole), b + R(i, rb * hole));
                    int keep = _slot;
                    _slot = holeSlot;
                    Disc(b - axis.normalized * rb * 0.5f, i => R(i, rb * hole), sides);
                    _slot = keep;
                }
            }
            return this;
        }

        // One flat quad, corners clockwise seen from the outside (the engine's front face).
        public GunMesh Quad(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3)
        {
            Vector3 n = Vector3.Cross(p1 - p0, p3 - p0).normalized;
            int o = _v.Count;
            _v.Add(p0); _v.Add(p1); _v.Add(p2); _v.Add(p3);
            for (int i = 0; i < 4; i++) _n.Add(n);
            _uv.Add(new Vector2(0, 0)); _uv.Add(new Vector2(1, 0)); _uv.Add(new Vector2(1, 1)); _uv.Add(new Vector2(0, 1));
            var t = Slot();
            t.Add(o); t.Add(o + 1); t.Add(o + 2);
            t.Add(o); t.Add(o + 2); t.Add(o + 3);
            Triangles += 2;
            return this;
        }

        void Disc(Vector3 c, System.Func<int, Vector3> rim, int sides)
        {
            Vector3 n = Vector3.Cross(rim(0), rim(1)).normalized;
            var t = Slot();
            for (int i = 0; i < sides; i++)
            {
                int o = _v.Count;
                _v.Add(c); _v.Add(c + rim(i)); _v.Add(c + rim(i + 1));
                _n.Add(n); _n.Add(n); _n.Add(n);
                _uv.Add(new Vector2(0.5f, 0.5f)); _uv.Add(Vector2.zero); _uv.Add(Vector2.right);
                t.Add(o); t.Add(o + 1); t.Add(o + 2);
                Triangles++;
            }
        }

        List<int> Slot()
        {
            if (!_bySlot.TryGetValue(_slot, out var t)) _bySlot[_slot] = t = new List<int>();
            return t;
        }

        public Mesh ToMesh(string name, out int[] slots)
        {
            var mesh = new Mesh { name = name };
            mesh.SetVertices(_v);
            mesh.SetNormals(_n);
            mesh.SetUVs(0, _uv);
            mesh.subMeshCount = _bySlot.Count;
            slots = new int[_bySlot.Count];
            int at = 0;
            foreach (var kv in _bySlot)
            {
                slots[at] = kv.Key;
                mesh.SetTriangles(kv.Value, at++, false);
            }
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
