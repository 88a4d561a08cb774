/*
 * Builds small procedural meshes on the CPU by adding vertices to parallel position, normal, color
 * and UV lists and baking them into one Unity Mesh. Callers set placement with At and a material
 * slot with Use, then add shapes. Every shape sends its vertices through Vert, which applies the
 * current matrix, and its indices through Tri, which files them under the current material.
 * Cylinder, Tube caps, Box and Rock are built from the lower-level Lathe, Disc and FlatTri calls.
 * At and Use only affect shapes added after them, and ToMesh makes one submesh for each material
 * list that has triangles.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace GaldaLix.Client
{
    // Builds icon geometry on the CPU. Every primitive is transformed by the
    // current matrix X, and its triangles are grouped by the current material,
    // so one IconMesh bakes into a single Mesh with one submesh per material.
    public sealed class IconMesh
    {
        /// <summary>
        /// Tri reads this for every triangle. Its int value indexes _t, so it must lie in 0..14 or
        /// indexing throws.
        /// </summary>
        public IconMat  Mat;
        /// <summary>
        /// Applied to each vertex as it is added, so changing X later never moves geometry that is
        /// already stored.
        /// </summary>
        public Matrix4x4 X = Matrix4x4.identity;

        /// <summary>
        /// Index i in _v, _n, _c and _uv describes the same vertex. Vert is the only writer and
        /// keeps the four lists the same length.
        /// </summary>
        private readonly List<Vector3> _v = new List<Vector3>();
        private readonly List<Vector3> _n = new List<Vector3>();
        private readonly List<Color> _c = new List<Color>();
        private readonly List<Vector2> _uv = new List<Vector2>();
        /// <summary>
        /// One triangle list per material value, created lazily by Tris. A null slot means that
        /// material has no triangles yet.
        /// </summary>
        private readonly List<int>[] _t = new List<int>[15];

        public IconMesh At(Vector3 pos, Vector3 euler, Vector3 scale)
        {
            // Replaces X rather than composing with it, so each At starts from the given pose
            // alone. Quaternion.Euler takes degrees.
            X = Matrix4x4.TRS(pos, Quaternion.Euler(euler), scale);
            return this;
        }

        public IconMesh At(Vector3 pos, Vector3 euler)
        {
            return At(pos, euler, Vector3.one);
        }

        public IconMesh At(Vector3 pos)
        {
            return At(pos, Vector3.zero, Vector3.one);
        }

        public IconMesh Use(IconMat m)
        {
            Mat = m;
            return this;
        }

        public static Color C(string hex)
        {
            Color col;
            // Adds a leading "#" when it is missing, so "ff8800" and "#ff8800" parse the same. The
            // parse result is ignored.
            ColorUtility.TryParseHtmlString(hex.StartsWith("#") ? hex : "#" + hex, out col);
            // Converts the parsed gamma-space color to linear space before returning it.
            return col.linear;
        }

        public static Color Mix(Color a, Color b, float t)
        {
            // Color.Lerp clamps t to 0..1, so t = 1.5 gives b.
            return Color.Lerp(a, b, t);
        }

        private int Vert(Vector3 p, Vector3 n, Color c, Vector2 uv)
        {
            // MultiplyPoint3x4 includes translation. MultiplyVector leaves it out, and the result
            // is renormalized because any scale in X changes the normal's length.
            _v.Add(X.MultiplyPoint3x4(p));
            _n.Add(X.MultiplyVector(n).normalized);
            _c.Add(c);
            _uv.Add(uv);
            // Returns the absolute index across the whole builder, which Tri and the grid index
            // math in Lathe, Tube and Blob rely on.
            return _v.Count - 1;
        }

        private List<int> Tris
        {
            get { return _t[(int)Mat] ?? (_t[(int)Mat] = new List<int>()); }
        }

        private void Tri(int a, int b, int c)
        {
            List<int> tris = Tris;
            tris.Add(a);
            tris.Add(b);
            tris.Add(c);
        }

        public void FlatTri(Vector3 a, Vector3 b, Vector3 c, Color col)
        {
            // The normal comes from the winding order a→b→c. Each FlatTri adds three unshared
            // vertices, so faces shade flat.
            Vector3 n = Vector3.Cross(b - a, c - a).normalized;
            // Planar UV projection along the dominant axis of the face.
            Vector2 P(Vector3 p)
            {
                // Example: a floor face with n = (0,1,0) maps to (x,z). n = (1,0,0) maps to (z,y).
                // n = (0,0,1) maps to (x,y). Points are projected before X is applied.
                if (Mathf.Abs(n.y) > 0.6f) return new Vector2(p.x, p.z);
                if (Mathf.Abs(n.x) > Mathf.Abs(n.z)) return new Vector2(p.z, p.y);
                return new Vector2(p.x, p.y);
            }
            int ia = Vert(a, n, col, P(a));
            int ib = Vert(b, n, col, P(b));
            int ic = Vert(c, n, col, P(c));
            Tri(ia, ib, ic);
        }

        public void FlatQuad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Color col)
        {
            // Splits along the a–c diagonal, so a, b, c, d must go in order around the quad.
            FlatTri(a, b, c, col);
            FlatTri(a, c, d, col);
        }

        public IconMesh Box(Vector3 center, Vector3 size, Color col, Color? top = null)
        {
            Vector3 h = size * 0.5f;
            Vector3 P(float x, float y, float z)
            {
                // Maps sign triples to corners. For example, P(1,1,1) = center + half the size.
                return center + new Vector3(x * h.x, y * h.y, z * h.z);
            }
            // Only the +Y face uses top. The other five faces use col.
            Color topCol = top ?? col;
            FlatQuad(P(-1f, -1f, -1f), P(-1f, 1f, -1f), P(1f, 1f, -1f), P(1f, -1f, -1f), col);
            FlatQuad(P(1f, -1f, 1f), P(1f, 1f, 1f), P(-1f, 1f, 1f), P(-1f, -1f, 1f), col);
            FlatQuad(P(-1f, -1f, 1f), P(-1f, 1f, 1f), P(-1f, 1f, -1f), P(-1f, -1f, -1f), col);
            FlatQuad(P(1f, -1f, -1f), P(1f, 1f, -1f), P(1f, 1f, 1f), P(1f, -1f, 1f), col);
            FlatQuad(P(-1f, 1f, -1f), P(-1f, 1f, 1f), P(1f, 1f, 1f), P(1f, 1f, -1f), topCol);
            FlatQuad(P(-1f, -1f, 1f), P(-1f, -1f, -1f), P(1f, -1f, -1f), P(1f, -1f, 1f), col);
            return this;
        }

        // Revolves a (radius, height) profile around the Y axis.
        public IconMesh Lathe(IList<Vector2> profile, int sides, Func<int, Color> colorAt, float squashZ = 1f, bool flat = false)
        {
            Vector3 P(int ri, float a)
            {
                // Angle 0 points along +Z. squashZ scales z, which makes the cross-section
                // elliptical.
                return new Vector3(Mathf.Sin(a) * profile[ri].x, profile[ri].y, Mathf.Cos(a) * profile[ri].x * squashZ);
            }
            int rows = profile.Count;
            if (flat)
            {
                // Flat mode draws two FlatTris for each band segment and colors them by the lower
                // row.
                for (int ri = 0; ri + 1 < rows; ri++)
                {
                    for (int si = 0; si < sides; si++)
                    {
                        float a0 = si * Mathf.PI * 2f / sides;
                        float a1 = (si + 1) * Mathf.PI * 2f / sides;
                        Color col = colorAt(ri);
                        // Skips a triangle when the ring it uses twice has near-zero radius,
                        // because its two points coincide on the axis and the triangle collapses.
                        if (profile[ri].x > 1e-05f)
                            FlatTri(P(ri, a0), P(ri, a1), P(ri + 1, a0), col);
                        if (profile[ri + 1].x > 1e-05f)
                            FlatTri(P(ri, a1), P(ri + 1, a1), P(ri + 1, a0), col);
                    }
                }
                return this;
            }

            // Smooth mode takes the profile tangent by central difference, one-sided at the ends,
            // and rotates it by −90°. Example: an upward tangent (0,1) gives the radial normal
            // (1,0).
            Vector2[] normals = new Vector2[rows];
            for (int ri = 0; ri < rows; ri++)
            {
                Vector2 prev = profile[Mathf.Max(0, ri - 1)];
                Vector2 dir = profile[Mathf.Min(rows - 1, ri + 1)] - prev;
                if (dir.sqrMagnitude < 1e-10f)
                    dir = Vector2.up;
                normals[ri] = new Vector2(dir.y, -dir.x).normalized;
            }

            // Records the first vertex index so the index pass can address rows relative to it.
            int start = _v.Count;
            float dist = 0f;
            for (int ri = 0; ri < rows; ri++)
            {
                if (ri > 0)
                    dist += (profile[ri] - profile[ri - 1]).magnitude;
                // Each ring gets sides+1 vertices: the seam vertex at 2π is duplicated so U runs
                // continuously without wrapping back to 0.
                for (int si = 0; si <= sides; si++)
                {
                    float ang = si * Mathf.PI * 2f / sides;
                    float s = Mathf.Sin(ang);
                    float c = Mathf.Cos(ang);
                    Vector3 pos = new Vector3(s * profile[ri].x, profile[ri].y, c * profile[ri].x * squashZ);
                    // Scaling z by squashZ scales the normal's z by its inverse. The 0.2 floor
                    // caps that division, and Vert renormalizes the result.
                    Vector3 nrm = new Vector3(s * normals[ri].x, normals[ri].y, c * normals[ri].x / Mathf.Max(0.2f, squashZ));
                    Vert(pos, nrm, colorAt(ri), new Vector2(ang * 0.12f, dist));
                }
            }

            int stride = sides + 1;
            for (int ri = 0; ri + 1 < rows; ri++)
            {
                for (int si = 0; si < sides; si++)
                {
                    // Example with sides = 8 (stride 9): for ri = 1 and si = 2, v0 = start+11, v1
                    // = start+12, v2 = start+20 and v3 = start+21.
                    int v0 = start + ri * stride + si;
                    int v1 = v0 + 1;
                    int v2 = v0 + stride;
                    int v3 = v2 + 1;
                    Tri(v0, v1, v2);
                    Tri(v1, v3, v2);
                }
            }
            return this;
        }

        public IconMesh Lathe(IList<Vector2> profile, int sides, Color col, float squashZ = 1f, bool flat = false)
        {
            return Lathe(profile, sides, _ => col, squashZ, flat);
        }

        public IconMesh Cylinder(float r, float h, int sides, Color side, Color cap, float r1 = -1f)
        {
            // A negative r1 means the same radius at both ends. Any other value makes a cone
            // frustum.
            if (r1 < 0f)
                r1 = r;
            Lathe(new[] { new Vector2(r, 0f), new Vector2(r1, h) }, sides, side, 1f, false);
            // Caps sit at y = 0 facing down and at y = h facing up. Each one is a single-ring
            // Disc.
            Disc(Vector3.zero, Vector3.down, r, sides, cap, null, 1);
            Disc(new Vector3(0f, h, 0f), Vector3.up, r1, sides, cap, null, 1);
            return this;
        }

        public IconMesh Disc(Vector3 center, Vector3 normal, float r, int sides, Color col, Func<float, Color> ring = null, int rings = 1)
        {
            // The disc is built in the local XZ plane, and q turns local +Y onto the normal.
            Quaternion q = Quaternion.FromToRotation(Vector3.up, normal);
            Vector3 P(float rr, float a)
            {
                return center + q * new Vector3(Mathf.Sin(a) * rr, 0f, Mathf.Cos(a) * rr);
            }
            for (int ri = 0; ri < rings; ri++)
            {
                // Concentric bands. Example: r = 2 with rings = 4 gives band 2 spanning radius 1.0
                // to 1.5, colored by ring(0.5).
                float inner = r * ri / rings;
                float outer = r * (ri + 1) / rings;
                Color ringCol = ring != null ? ring((float)ri / rings) : col;
                for (int si = 0; si < sides; si++)
                {
                    float a0 = si * Mathf.PI * 2f / sides;
                    float a1 = (si + 1) * Mathf.PI * 2f / sides;
                    // The innermost band is a fan from the center. Outer bands are quads between
                    // the inner and outer radius.
                    if (ri == 0)
                        FlatTri(center, P(outer, a0), P(outer, a1), ringCol);
                    else
                        FlatQuad(P(inner, a0), P(outer, a0), P(outer, a1), P(inner, a1), ringCol);
                }
            }
            return this;
        }

        // Sweeps a circle along a path using parallel-transported frames.
        public IconMesh Tube(IList<Vector3> path, Func<int, float> radius, int sides, Func<int, Color> colorAt, bool caps = true, float squash = 1f)
        {
            int count = path.Count;
            // Paths with fewer than two points add nothing.
            if (count < 2)
                return this;

            int start = _v.Count;
            Vector3 prevSide = Vector3.zero;
            float dist = 0f;
            var frames = new (Vector3 fwd, Vector3 side, Vector3 binormal)[count];
            for (int i = 0; i < count; i++)
            {
                // The forward direction is a central difference, one-sided at each end of the
                // path.
                Vector3 fwd = (path[Mathf.Min(count - 1, i + 1)] - path[Mathf.Max(0, i - 1)]).normalized;
                Vector3 side;
                if (i == 0)
                    side = Vector3.Cross(fwd, Mathf.Abs(fwd.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
                else
                    side = (prevSide - Vector3.Dot(prevSide, fwd) * fwd).normalized;
                prevSide = side;
                frames[i] = (fwd, side, Vector3.Cross(side, fwd).normalized);
            }

            for (int i = 0; i < count; i++)
            {
                if (i > 0)
                    dist += (path[i] - path[i - 1]).magnitude;
                float rad = radius(i);
                var frame = frames[i];
                for (int si = 0; si <= sides; si++)
                {
                    float ang = si * Mathf.PI * 2f / sides;
                    // squash scales only the binormal part of the offset. The normal divides by it
                    // instead, floored at 0.2, to match the flattened cross-section.
                    Vector3 offset = frame.side * Mathf.Cos(ang) + frame.binormal * Mathf.Sin(ang) * squash;
                    Vector3 nrm = (frame.side * Mathf.Cos(ang) + frame.binormal * Mathf.Sin(ang) / Mathf.Max(0.2f, squash)).normalized;
                    // U is the arc length along the path, and V is angle times radius, which
                    // approximates the distance around the tube.
                    Vert(path[i] + offset * rad, nrm, colorAt(i), new Vector2(dist, ang * rad));
                }
            }

            int stride = sides + 1;
            for (int i = 0; i + 1 < count; i++)
            {
                for (int si = 0; si < sides; si++)
                {
                    int v0 = start + i * stride + si;
                    int v1 = v0 + 1;
                    int v2 = v0 + stride;
                    int v3 = v2 + 1;
                    // The indices are listed in the opposite order from Lathe's grid, for the same
                    // cell layout.
                    Tri(v0, v2, v1);
                    Tri(v1, v2, v3);
                }
            }

            if (caps)
            {
                // The start cap faces backward along the first tangent, and the end cap faces
                // forward along the last tangent.
                Disc(path[0], -frames[0].fwd, radius(0), sides, colorAt(0), null, 1);
                Disc(path[count - 1], frames[count - 1].fwd, radius(count - 1), sides, colorAt(count - 1), null, 1);
            }
            return this;
        }

        public IconMesh Tube(IList<Vector3> path, float radius, int sides, Color col, bool caps = true, float squash = 1f)
        {
            return Tube(path, _ => radius, sides, _ => col, caps, squash);
        }

        private static float Hash(int a, int b)
        {
            // Integer multiply-and-xorshift hash. Overflow wraps under the default unchecked
            // arithmetic.
            int h = a * 374761393 + b * 668265263;
            h = (h ^ (int)((uint)h >> 13)) * 1274126177;
            // Masks the hash to 24 bits and divides by 2^24−1, giving a value in [0,1]. Example:
            // Hash(0,0) gives h = 0, which returns 0.
            return ((h ^ (int)((uint)h >> 16)) & 0xFFFFFF) / 16777215f;
        }

        private static float Noise3(Vector3 p, int seed)
        {
            float s = seed * 1.37f;
            // Deterministic sum of sine products whose phases are shifted by seed. Its magnitude
            // is at most 1.5.
            return Mathf.Sin(p.x * 3.1f + s) * Mathf.Sin(p.y * 2.7f + s * 1.9f) * Mathf.Sin(p.z * 3.7f + s * 0.7f)
                 + 0.5f * Mathf.Sin(p.x * 6.3f - s) * Mathf.Sin(p.y * 5.9f + s * 2.3f) * Mathf.Sin(p.z * 7.1f + s * 1.3f);
        }

        public IconMesh Blob(Vector3 center, Vector3 radii, int seed, float bumps, Func<Vector3, Vector3, Color> colorAt, int seg = 18)
        {
            int start = _v.Count;
            int rows = seg;
            int cols = seg * 2;
            int stride = cols + 1;
            // A latitude/longitude grid. With seg = 18 there are 19 rows of 37 points, and theta
            // runs from +Y (0) to −Y (π).
            Vector3[] pts = new Vector3[(rows + 1) * stride];

            for (int ri = 0; ri <= rows; ri++)
            {
                float theta = (float)ri / rows * Mathf.PI;
                for (int ci = 0; ci <= cols; ci++)
                {
                    // ci % cols gives the last column phi = 0, so the seam column lands exactly on
                    // column 0.
                    float phi = (float)(ci % cols) / cols * Mathf.PI * 2f;
                    Vector3 dir = new Vector3(Mathf.Sin(theta) * Mathf.Cos(phi), Mathf.Cos(theta), Mathf.Sin(theta) * Mathf.Sin(phi));
                    // The radial factor k lies within 1 ± 1.5·bumps, because Noise3 is bounded by
                    // 1.5.
                    float k = 1f + bumps * Noise3(dir * 1.3f, seed);
                    pts[ri * stride + ci] = center + Vector3.Scale(dir, radii) * k;
                }
            }

            for (int ri = 0; ri <= rows; ri++)
            {
                for (int ci = 0; ci <= cols; ci++)
                {
                    Vector3 pos = pts[ri * stride + ci];
                    // The row tangent comes from neighbours wrapped modulo stride. At the seam
                    // columns one neighbour is the duplicate seam point, so the difference is
                    // one-sided there.
                    Vector3 along = pts[ri * stride + (ci + 1) % stride] - pts[ri * stride + (ci + cols) % stride];
                    Vector3 nrm = Vector3.Cross(pts[Mathf.Min(rows, ri + 1) * stride + ci] - pts[Mathf.Max(0, ri - 1) * stride + ci], along).normalized;
                    // Pole rows collapse to a single point, so their normals are set to straight
                    // up and straight down.
                    if (ri == 0)
                        nrm = Vector3.up;
                    else if (ri == rows)
                        nrm = Vector3.down;
                    // Flips any normal that points toward the center, so normals face outward
                    // whatever order the cross product used.
                    if (Vector3.Dot(nrm, pos - center) < 0f)
                        nrm = -nrm;
                    // colorAt receives the offset from center and the normal. The UVs are scaled
                    // by radii.
                    Vert(pos, nrm, colorAt(pos - center, nrm), new Vector2((float)ci / cols * radii.x * 6f, (float)ri / rows * radii.y * 3f));
                }
            }

            for (int ri = 0; ri < rows; ri++)
            {
                for (int ci = 0; ci < cols; ci++)
                {
                    int v0 = start + ri * stride + ci;
                    int v1 = v0 + 1;
                    int v2 = v0 + stride;
                    int v3 = v2 + 1;
                    Tri(v0, v1, v2);
                    Tri(v1, v3, v2);
                }
            }
            return this;
        }

        public IconMesh Blob(Vector3 center, Vector3 radii, int seed, float bumps, Color col, int seg = 18)
        {
            return Blob(center, radii, seed, bumps, (p, n) => col, seg);
        }

        // Subdivided icosahedron, roughened by noise and cut by a few random planes.
        public IconMesh Rock(Vector3 center, Vector3 size, int seed, Func<int, Color> faceColor, float rough = 0.22f, int subdiv = 1)
        {
            List<Vector3> verts = new List<Vector3>();
            List<int[]> faces = new List<int[]>();
            // The golden ratio gives the 12 icosahedron corners. Normalizing them puts the corners
            // on the unit sphere.
            float phi = (1f + Mathf.Sqrt(5f)) / 2f;

            foreach (Vector3 corner in new[]
            {
                new Vector3(-1f, phi, 0f), new Vector3(1f, phi, 0f), new Vector3(-1f, -phi, 0f), new Vector3(1f, -phi, 0f),
                new Vector3(0f, -1f, phi), new Vector3(0f, 1f, phi), new Vector3(0f, -1f, -phi), new Vector3(0f, 1f, -phi),
                new Vector3(phi, 0f, -1f), new Vector3(phi, 0f, 1f), new Vector3(-phi, 0f, -1f), new Vector3(-phi, 0f, 1f)
            })
            {
                verts.Add(corner.normalized);
            }

            int[,] ico =
            {
                {0, 11, 5}, {0, 5, 1}, {0, 1, 7}, {0, 7, 10}, {0, 10, 11},
                {1, 5, 9}, {5, 11, 4}, {11, 10, 2}, {10, 7, 6}, {7, 1, 8},
                {3, 9, 4}, {3, 4, 2}, {3, 2, 6}, {3, 6, 8}, {3, 8, 9},
                {4, 9, 5}, {2, 4, 11}, {6, 2, 10}, {8, 6, 7}, {9, 8, 1}
            };
            for (int i = 0; i < 20; i++)
                faces.Add(new[] { ico[i, 0], ico[i, 1], ico[i, 2] });

            for (int level = 0; level < subdiv; level++)
            {
                // Mid caches edge midpoints under a packed, order-independent key, so an edge
                // shared by two faces gets a single new vertex. That vertex is pushed back onto
                // the unit sphere.
                Dictionary<long, int> mid = new Dictionary<long, int>();
                int Mid(int i0, int i1)
                {
                    long key = i0 < i1 ? (long)i0 << 32 | (uint)i1 : (long)i1 << 32 | (uint)i0;
                    int found;
                    if (mid.TryGetValue(key, out found))
                        return found;
                    verts.Add(((verts[i0] + verts[i1]) * 0.5f).normalized);
                    return mid[key] = verts.Count - 1;
                }

                List<int[]> next = new List<int[]>();
                // Each level quadruples the face count. With subdiv = 1 there are 80 faces and 42
                // vertices (12 corners plus 30 edge midpoints).
                foreach (int[] f in faces)
                {
                    int m01 = Mid(f[0], f[1]);
                    int m12 = Mid(f[1], f[2]);
                    int m20 = Mid(f[2], f[0]);
                    next.Add(new[] { f[0], m01, m20 });
                    next.Add(new[] { f[1], m12, m01 });
                    next.Add(new[] { f[2], m20, m12 });
                    next.Add(new[] { m01, m12, m20 });
                }
                faces = next;
            }

            List<(Vector3 normal, float offset)> cuts = new List<(Vector3, float)>();
            for (int i = 0; i < 6; i++)
            {
                Vector3 n = new Vector3(Hash(seed, i * 3) - 0.5f, Hash(seed, i * 3 + 1) - 0.5f, Hash(seed, i * 3 + 2) - 0.5f).normalized;
                // Six planes with hashed normals. Each offset is 0.62 + 0.3·Hash, so it lies in
                // [0.62, 0.92].
                cuts.Add((n, 0.62f + 0.3f * Hash(seed, 40 + i)));
            }

            for (int i = 0; i < verts.Count; i++)
            {
                Vector3 v = verts[i];
                // The radial displacement combines smooth noise with a per-vertex hashed jitter
                // that is 0.4 times as strong.
                float k = 1f + rough * Noise3(v * 1.7f, seed) + rough * 0.4f * (Hash(seed + i, 7) - 0.5f);
                Vector3 p = v * k;
                foreach (var cut in cuts)
                {
                    float over = Vector3.Dot(p, cut.normal) - cut.offset;
                    // Points beyond a plane are projected back onto it, which flattens facets. The
                    // cuts apply one after another, each to the point the previous cuts produced.
                    if (over > 0f)
                        p -= cut.normal * over;
                }
                // The vertices are shared between faces, so the displaced faces stay connected
                // before each FlatTri splits them.
                verts[i] = center + Vector3.Scale(p, size);
            }

            for (int i = 0; i < faces.Count; i++)
            {
                int[] f = faces[i];
                FlatTri(verts[f[0]], verts[f[1]], verts[f[2]], faceColor(i));
            }
            return this;
        }

        public IconMesh Rock(Vector3 center, Vector3 size, int seed, Color col, float rough = 0.22f, int subdiv = 1, float jitter = 0.08f)
        {
            return Rock(center, size, seed, i =>
            {
                // Per-face brightness in [1−jitter, 1+jitter]. Example: with jitter 0.08 and a
                // hash of 0.75, k = 1.04. Alpha is forced to 1.
                float k = 1f + (Hash(seed * 31 + i, 11) - 0.5f) * 2f * jitter;
                return new Color(col.r * k, col.g * k, col.b * k, 1f);
            }, rough, subdiv);
        }

        public IconMesh Sheet(float w, float d, int nx, int nz, Func<float, float, float> lift, Func<float, float, Color> colorAt, float thickness = 0.01f)
        {
            // An nx-by-nz cell grid in XZ, centered on the origin. Height comes from lift(u,v)
            // with u and v in [0,1], and side ±1 offsets the surface by half the thickness.
            Vector3 P(int i, int j, float side)
            {
                float u = (float)i / nx;
                float v = (float)j / nz;
                return new Vector3((u - 0.5f) * w, lift(u, v) + side * thickness * 0.5f, (v - 0.5f) * d);
            }
            for (int i = 0; i < nx; i++)
            {
                for (int j = 0; j < nz; j++)
                {
                    // Color is sampled at the cell center. Example: with nx = 4, cell i = 1
                    // samples u = 0.375.
                    Color col = colorAt((i + 0.5f) / nx, (j + 0.5f) / nz);
                    FlatQuad(P(i, j, 1f), P(i, j + 1, 1f), P(i + 1, j + 1, 1f), P(i + 1, j, 1f), col);
                    // The bottom quad lists its corners in reverse so it faces the other way.
                    // Multiplying by 0.8 darkens the RGB and also scales alpha.
                    FlatQuad(P(i, j, -1f), P(i + 1, j, -1f), P(i + 1, j + 1, -1f), P(i, j + 1, -1f), col * 0.8f);
                }
            }
            return this;
        }

        public bool Empty
        {
            // True until the first shape adds a vertex.
            get { return _v.Count == 0; }
        }

        public Mesh ToMesh(string name, out IconMat[] mats)
        {
            Mesh mesh = new Mesh { name = name };
            // Switches to 32-bit indices because the default 16-bit format cannot address more
            // than 65535 vertices.
            if (_v.Count > 65000)
                mesh.indexFormat = IndexFormat.UInt32;
            mesh.SetVertices(_v);
            mesh.SetNormals(_n);
            mesh.SetColors(_c);
            mesh.SetUVs(0, _uv);

            List<IconMat> used = new List<IconMat>();
            // Non-empty lists become submeshes in ascending material order, and mats[i] names the
            // material for submesh i.
            for (int i = 0; i < _t.Length; i++)
            {
                if (_t[i] != null && _t[i].Count > 0)
                    used.Add((IconMat)i);
            }

            mesh.subMeshCount = used.Count;
            for (int i = 0; i < used.Count; i++)
                mesh.SetTriangles(_t[(int)used[i]], i);

            // Tangents are derived from the normals and UV channel 0, so both must be set before
            // this call. The builder is not cleared, so a second ToMesh bakes the same data again.
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            mats = used.ToArray();
            return mesh;
        }
    }
}
