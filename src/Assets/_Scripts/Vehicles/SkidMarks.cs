/*
 * Collects tire skid quads in one dynamic mesh with room for 700, and overwrites the oldest quad
 * once it is full. Add writes four vertices and normals into CPU-side arrays and marks them dirty.
 * Flush copies the arrays to the mesh only when something changed, so many Adds between Flush
 * calls cost one upload. Quads that were never written keep all four vertices at the origin, which
 * makes them zero-area.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace GaldaLix.Client
{
    internal sealed class SkidMarks
    {
        private const int MaxQuads = 700;
        private readonly Mesh _mesh;
        private int _next;
        private bool _dirty;
        /// <summary>
        /// Each quad owns four consecutive vertices: quad q uses slots 4q to 4q+3.
        /// </summary>
        private readonly Vector3[] _v = new Vector3[MaxQuads * 4];
        private readonly Vector3[] _n = new Vector3[MaxQuads * 4];

        public SkidMarks(Transform parent, Material mat)
        {
            _mesh = new Mesh { name = "skid-marks" };
            _mesh.MarkDynamic();
            var tris = new int[MaxQuads * 6];
            // The index buffer is fixed here, so Add only has to move vertices.
            for (int q = 0; q < MaxQuads; q++)
            {
                int v = q * 4, t = q * 6;
                tris[t] = v; tris[t + 1] = v + 1; tris[t + 2] = v + 2; tris[t + 3] = v;
                tris[t + 4] = v + 2; tris[t + 5] = v + 3;
            }
            for (int i = 0; i < _n.Length; i++) _n[i] = Vector3.up;
            _mesh.vertices = _v;
            _mesh.normals = _n;
            _mesh.triangles = tris;
            // The bounds are set to a 900-unit cube around the local origin, not computed from the
            // vertices.
            _mesh.bounds = new Bounds(Vector3.zero, Vector3.one * 900f);
            var go = new GameObject("SkidMarks");
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = _mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
        }

        public void Add(Vector3 a, Vector3 b, Vector3 normal, float halfWidth)
        {
            // Side is perpendicular to both the normal and the segment. If a equals b, it becomes
            // zero and the quad has no width.
            var side = Vector3.Cross(normal, b - a).normalized * halfWidth;
            // Lift places the mark 0.03 units off the surface along the normal.
            var lift = normal * 0.03f;
            int v = _next * 4;
            _v[v] = a - side + lift;
            _v[v + 1] = b - side + lift;
            _v[v + 2] = b + side + lift;
            _v[v + 3] = a + side + lift;
            // If the first triangle's face points against the normal, swapping corners 1 and 3
            // flips the winding of both triangles so they face along it.
            if (Vector3.Dot(Vector3.Cross(_v[v + 1] - _v[v], _v[v + 2] - _v[v]), normal) < 0f)
            {
                var swap = _v[v + 1];
                _v[v + 1] = _v[v + 3];
                _v[v + 3] = swap;
            }
            for (int i = 0; i < 4; i++) _n[v + i] = normal;
            // Ring buffer: the 701st Add replaces quad 0.
            _next = (_next + 1) % MaxQuads;
            _dirty = true;
        }

        public void Flush()
        {
            if (!_dirty) return;
            _dirty = false;
            _mesh.vertices = _v;
            _mesh.normals = _n;
        }
    }
}
