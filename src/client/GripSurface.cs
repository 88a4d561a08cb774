using System.Collections.Generic;
using GaldaLix.Shared;
using UnityEngine;

namespace GaldaLix.Client
{
    // A held model's shape as the hands feel it: its body mesh's triangles in model space, read
    // once per item. Queries are pure reads, so worker threads may share one surface.
    public sealed class GripSurface
    {
        static readonly Dictionary<ItemId, GripSurface> Cache = new Dictionary<ItemId, GripSurface>();
        readonly Vector3[] _a, _b, _c, _lo, _hi;

        GripSurface(Mesh mesh)
        {
            Vector3[] v = mesh.vertices;
            int[] t = mesh.triangles;
            int n = t.Length / 3;
            _a = new Vector3[n]; _b = new Vector3[n]; _c = new Vector3[n]; _lo = new Vector3[n]; _hi = new Vector3[n];
            for (int i = 0; i < n; i++)
            {
                _a[i] = v[t[i * 3]]; _b[i] = v[t[i * 3 + 1]]; _c[i] = v[t[i * 3 + 2]];
                _lo[i] = Vector3.Min(_a[i], Vector3.Min(_b[i], _c[i]));
                _hi[i] = Vector3.Max(_a[i], Vector3.Max(_b[i], _c[i]));
            }
        }

        // The triangles' count and their box in model space, for the probes that report on a grip.
        public int Triangles => _a.Length;
        public Bounds Bounds
        {
            get
            {
                if (_a.Length == 0) return new Bounds();
                Vector3 lo = _lo[0], hi = _hi[0];
                for (int i = 1; i < _lo.Length; i++) { lo = Vector3.Min(lo, _lo[i]); hi = Vector3.Max(hi, _hi[i]); }
                return new Bounds((lo + hi) * 0.5f, hi - lo);
            }
        }

        // The surface of an item's model, or null when it has no model mesh to hold against.
        public static GripSurface For(ItemId item)
        {
            if (Cache.TryGetValue(item, out var s)) return s;
            Mesh body = WeaponModels.Has(item) ? WeaponModels.Get(item)?.Body : null;
            s = body != null && body.vertexCount > 0 && body.isReadable ? new GripSurface(body) : null;
            return Cache[item] = s;
        }

        // The transform whose space the surface is in: the node under the holder that shows the
        // model's body, else the holder itself.
        public static Transform SpaceOf(Transform holder, ItemId item)
        {
            if (holder == null) return null;
            Mesh body = WeaponModels.Has(item) ? WeaponModels.Get(item)?.Body : null;
            if (body != null)
                foreach (var mf in holder.GetComponentsInChildren<MeshFilter>(true))
                    if (mf.sharedMesh == body) return mf.transform;
            return holder;
        }

        // Signed distance from p (model space) to the surface, negative inside; `max` when
        // nothing lies within max. The closest point and the face's outward normal come out.
        public float Distance(Vector3 p, float max, out Vector3 closest, out Vector3 normal)
        {
            closest = p; normal = Vector3.zero;
            float best = max * max;
            bool hit = false;
            for (int i = 0; i < _a.Length; i++)
            {
                Vector3 lo = _lo[i], hi = _hi[i];
                if (p.x < lo.x - max || p.x > hi.x + max || p.y < lo.y - max || p.y > hi.y + max
                    || p.z < lo.z - max || p.z > hi.z + max) continue;
                Vector3 q = OnTriangle(p, _a[i], _b[i], _c[i]);
                float d = (q - p).sqrMagnitude;
                if (d >= best) continue;
                best = d; closest = q; hit = true;
                normal = Vector3.Cross(_b[i] - _a[i], _c[i] - _a[i]).normalized;
            }
            if (!hit) return max;
            float dist = Mathf.Sqrt(best);
            Vector3 away = p - closest;
            // Inside when the point lies behind the nearest face.
            if (dist > 1e-7f && Vector3.Dot(away, normal) < 0f) return -dist;
            return dist;
        }

        // Closest point on a triangle (Ericson, Real-Time Collision Detection 5.1.5).
        static Vector3 OnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 ab = b - a, ac = c - a, ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0f && d2 <= 0f) return a;
            Vector3 bp = p - b;
            float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0f && d4 <= d3) return b;
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0f && d1 >= 0f && d3 <= 0f) return a + ab * (d1 / (d1 - d3));
            Vector3 cp = p - c;
            float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0f && d5 <= d6) return c;
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0f && d2 >= 0f && d6 <= 0f) return a + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4;
            if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f) return b + (c - b) * ((d4 - d3) / (d4 - d3 + d5 - d6));
            float den = 1f / (va + vb + vc);
            return a + ab * (vb * den) + ac * (vc * den);
        }
    }
}
