namespace GaldaLix.Client
{
    using System.Collections.Generic;
    using UnityEngine;

    /// <summary>The body carrying a plateau, as collidable triangles. A resting point is a downward ray against these
    /// meshes rather than against a physics collider.</summary>
    public static class RockSurface
    {
        private static readonly Dictionary<Mesh, MeshData> Cache = new();
        private static readonly List<MeshFilter> Scratch = new();

        private sealed class MeshData
        {
            public Vector3[] V;
            public int[] T;
            public Bounds B;
        }

        /// <summary>Most-detailed renderers of the plateau. Only meshes the client may read, LOD1+ ignored.</summary>
        public static MeshFilter[] Lod0(Transform root)
        {
            Scratch.Clear();
            var group = root.GetComponentInChildren<LODGroup>(true);
            if (group != null && group.lodCount > 0)
                foreach (var r in group.GetLODs()[0].renderers)
                    if (r != null && r.TryGetComponent(out MeshFilter f) && Usable(f)) Scratch.Add(f);

            if (Scratch.Count == 0)
                foreach (var f in root.GetComponentsInChildren<MeshFilter>(true))
                    if (Usable(f) && !f.name.Contains("LOD1") && !f.name.Contains("LOD2") && !f.name.Contains("LOD3")) Scratch.Add(f);

            return Scratch.ToArray();
        }

        private static bool Usable(MeshFilter f) => f.sharedMesh != null && f.sharedMesh.isReadable;

        private static MeshData Data(Mesh m)
        {
            if (Cache.TryGetValue(m, out var d)) return d;
            d = new MeshData { V = m.vertices, T = m.triangles, B = m.bounds };
            Cache[m] = d;
            return d;
        }

        /// <summary>Pierces the filters' meshes between origin and origin+dir*max. Nearest wins, with its world normal
        /// facing against the ray. A mesh whose bounds the ray misses, or reaches only beyond the best hit, is skipped.</summary>
        public static bool Raycast(MeshFilter[] filters, Vector3 origin, Vector3 dir, float max, out Vector3 point, out Vector3 normal)
        {
            point = normal = default; if (filters == null) return false;
            float best = max; bool hit = false; dir.Normalize();
            foreach (var f in filters)
            {
                if (f == null || !f.gameObject.activeInHierarchy || f.sharedMesh == null) continue;
                var tr = f.transform; var inv = tr.worldToLocalMatrix;
                Vector3 o = inv.MultiplyPoint3x4(origin), d = inv.MultiplyVector(dir);
                var md = Data(f.sharedMesh);
                if (!md.B.Contains(o) && (!md.B.IntersectRay(new Ray(o, d), out var t) || t / Mathf.Max(1e-6f, d.magnitude) > best)) continue;
                var v = md.V; var tr3 = md.T; int hi = -1; float bl = best;
                for (int i = 0; i + 2 < tr3.Length; i += 3)
                {
                    Vector3 a = v[tr3[i]], b = v[tr3[i + 1]], c = v[tr3[i + 2]]; Vector3 e1 = b - a, e2 = c - a, p = Vector3.Cross(d, e2); float det = Vector3.Dot(e1, p);
                    if (det > -1e-9f && det < 1e-9f) continue; float inv2 = 1f / det; Vector3 tv = o - a;
                    float u = Vector3.Dot(tv, p) * inv2; if (u < 0 || u > 1) continue;
                    Vector3 q = Vector3.Cross(tv, e1); float w = Vector3.Dot(d, q) * inv2; if (w < 0 || u + w > 1) continue;
                    float tt = Vector3.Dot(e2, q) * inv2; if (tt <= 0 || tt >= bl) continue; bl = tt; hi = i;
                }
                if (hi >= 0)
                {
                    best = bl; hit = true; point = origin + dir * bl;
                    var q0 = tr.TransformPoint(v[tr3[hi]]); var q1 = tr.TransformPoint(v[tr3[hi + 1]]); var q2 = tr.TransformPoint(v[tr3[hi + 2]]);
                    normal = Vector3.Cross(q1 - q0, q2 - q0).normalized;
                    if (Vector3.Dot(normal, dir) > 0) normal = -normal;
                }
            }
            return hit;
        }

        /// <summary>Casts from just outside the stored point back along the outward direction and takes the mesh's own
        /// surface point; a miss falls back to the stored point and direction.</summary>
        public static bool Snap(MeshFilter[] filters, Vector3 domePoint, Vector3 outward, out Vector3 point, out Vector3 normal)
        {
            outward = outward.sqrMagnitude > 1e-6f ? outward.normalized : Vector3.up;
            if (Raycast(filters, domePoint + outward * 0.6f, -outward, 1.3f, out point, out normal)) return true;
            point = domePoint; normal = outward; return false;
        }
    }
}
