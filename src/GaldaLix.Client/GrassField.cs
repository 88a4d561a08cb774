/*
 * Scatters grass clumps over the ground in 8-unit square cells and draws them with instanced
 * rendering around a camera position. Render works out which cells fall inside the radius, builds
 * each missing cell's transform array with BuildCell, and caches it in a dictionary keyed by
 * packed cell coordinates. Once more than 600 cells are cached, cells beyond 1.6 times the radius
 * are evicted. Placements come from GroundMap.Hash01 of the cell coordinates and instance index,
 * filtered by grass density, blocked rectangles, height and pond level. SetBlocked empties the
 * cache so new footprints apply on the next Render.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace GaldaLix.Client
{
    /// <summary>GPU-instanced grass clumps, streamed in cells around the camera. The global
    /// _CinderGrassFade vector carries the fade start and end distances. One mesh (18 blades),
    /// no shadows, no probes, up to 110 instances per cell.</summary>
    public sealed class GrassField
    {
        /// <summary>
        /// Property ID resolved once and reused every frame in Render.
        /// </summary>
        static readonly int FadeId = Shader.PropertyToID("_CinderGrassFade");
        /// <summary>
        /// Cell edge in world units; cell cx spans x from cx*8 up to cx*8+8, and the same holds on
        /// z.
        /// </summary>
        const float Cell = 8f;

        readonly GroundMap _ground;
        readonly Material _mat;
        readonly Mesh _mesh;
        /// <summary>
        /// Cells that produced no instances keep an empty array, so they are not rebuilt every
        /// frame.
        /// </summary>
        readonly Dictionary<long, Matrix4x4[]> _cells = new Dictionary<long, Matrix4x4[]>();
        readonly float _radius;
        readonly int _perCell;
        /// <summary>
        /// Scratch list for eviction, because keys cannot be removed from _cells while enumerating
        /// it.
        /// </summary>
        readonly List<long> _drop = new List<long>();
        readonly List<Rect> _blocked = new List<Rect>();
        /// <summary>
        /// When false, Render still publishes the fade vector but draws nothing.
        /// </summary>
        public bool Enabled = true;

        /// <summary>World footprints to keep bare (docks, pads, yards) — cells rebuild lazily on next draw.</summary>
        public void SetBlocked(IEnumerable<Rect> rects) { _blocked.Clear(); _blocked.AddRange(rects); _cells.Clear(); }

        public GrassField(GroundMap ground, Material mat, bool hq)
        {
            _ground = ground; _mat = mat;
            // The hq flag doubles the draw radius and raises density from 45 to 110 candidates per
            // cell.
            _radius = hq ? 48f : 24f;
            _perCell = hq ? 110 : 45;
            _mesh = BuildClump();
        }

        /// <summary>
        /// x goes in the high 32 bits and z in the low 32; the uint cast stops a negative z from
        /// sign-extending over x. For example x=1, z=-1 packs to 0x00000001FFFFFFFF, and the
        /// eviction loop in Render unpacks it the same way.
        /// </summary>
        static long Key(int x, int z) { return ((long)x << 32) ^ (uint)z; }

        Matrix4x4[] BuildCell(int cx, int cz)
        {
            var list = new List<Matrix4x4>(_perCell);
            for (int i = 0; i < _perCell; i++)
            {
                // Two hashes pick the position inside the cell: cx=2 with h1=0.25 gives
                // x=(2+0.25)*8=18.
                float h1 = GroundMap.Hash01(cx * 131 + i, cz * 71 - i * 3);
                float h2 = GroundMap.Hash01(cx * 17 - i * 7, cz * 113 + i);
                float x = (cx + h1) * Cell, z = (cz + h2) * Cell;
                float keep = _ground.SampleGrass(x, z);
                // A candidate survives only if a third hash is at most keep²·1.15; keep 0.5 gives
                // a threshold of 0.2875, and keep of about 0.93 or more gives a threshold of at
                // least 1.
                if (GroundMap.Hash01(cx * 7 + i * 13, cz * 5 - i * 11) > keep * keep * 1.15f) continue;
                bool skip = false;
                // Every blocked rectangle is tested against every candidate point.
                foreach (var r in _blocked) { if (r.Contains(new Vector2(x, z))) { skip = true; break; } }
                if (skip) continue;
                float y = _ground.Field.Sample(x, z);
                if (y < 0.4f || y < _ground.Field.PondLevel(x, z) + 0.3f) continue; // wet / shore / bed bare
                float yaw = GroundMap.Hash01(cx + i * 3, cz - i) * 360f;
                // For hash values between 0 and 1, scale runs from 0.75 to 1.35 and stiffness from
                // 0.8 to 1.25, so denser grass grows taller.
                float scale = 0.75f + GroundMap.Hash01(cx - i, cz + i * 5) * 0.6f;
                float stiff = 0.8f + keep * 0.45f;
                // The root is lowered 0.03 below the sampled ground height.
                list.Add(Matrix4x4.TRS(new Vector3(x, y - 0.03f, z),
                    Quaternion.Euler(0f, yaw, 0f),
                    new Vector3(scale, scale * stiff, scale)));
            }
            return list.ToArray();
        }

        public void Render(Vector3 cam)
        {
            // Set before the Enabled check. Fade starts at 60% of the radius: 14.4 to 24 normally,
            // 28.8 to 48 with hq.
            Shader.SetGlobalVector(FadeId, new Vector4(_radius * 0.6f, _radius, 0f, 0f));
            if (!Enabled || _mat == null) return;
            // Square range of cells covering the radius; cam.x=10 with radius 24 gives
            // floor(-14/8)=-2 through floor(34/8)=4.
            int minX = Mathf.FloorToInt((cam.x - _radius) / Cell), maxX = Mathf.FloorToInt((cam.x + _radius) / Cell);
            int minZ = Mathf.FloorToInt((cam.z - _radius) / Cell), maxZ = Mathf.FloorToInt((cam.z + _radius) / Cell);
            var rp = new RenderParams(_mat) { shadowCastingMode = ShadowCastingMode.Off, receiveShadows = true,
                layer = 0, lightProbeUsage = LightProbeUsage.Off, reflectionProbeUsage = ReflectionProbeUsage.Off };
            // Cell centres are tested against radius plus one cell, so cells that only partly
            // overlap the radius are still drawn.
            float r2 = (_radius + Cell) * (_radius + Cell);
            for (int cz2 = minZ; cz2 <= maxZ; cz2++)
            for (int cx2 = minX; cx2 <= maxX; cx2++)
            {
                float dx = (cx2 + 0.5f) * Cell - cam.x, dz = (cz2 + 0.5f) * Cell - cam.z;
                if (dx * dx + dz * dz > r2) continue;
                long key = Key(cx2, cz2);
                // Cells are built lazily on first sight and reused from then on.
                if (!_cells.TryGetValue(key, out var m)) _cells[key] = m = BuildCell(cx2, cz2);
                if (m.Length == 0) continue;
                // Culling bounds are centred at ground height at the cell centre, 16 units tall
                // and padded 2 units beyond the cell.
                rp.worldBounds = new Bounds(new Vector3((cx2 + 0.5f) * Cell, _ground.Field.Sample((cx2 + 0.5f) * Cell, (cz2 + 0.5f) * Cell), (cz2 + 0.5f) * Cell), new Vector3(Cell + 2f, 16f, Cell + 2f));
                Graphics.RenderMeshInstanced(rp, _mesh, 0, m);
            }
            if (_cells.Count > 600)
            {
                _drop.Clear();
                // The eviction distance is 1.6 times the radius, beyond the draw limit of radius
                // plus one cell: 38.4 against 32 normally, 76.8 against 56 with hq.
                float far = _radius * 1.6f * (_radius * 1.6f);
                foreach (var k in _cells.Keys)
                {
                    // Reverses Key: the high word gives x, and the low word cast through uint
                    // gives z.
                    int x = (int)(k >> 32), z = (int)(uint)k;
                    float dx = (x + 0.5f) * Cell - cam.x, dz = (z + 0.5f) * Cell - cam.z;
                    if (dx * dx + dz * dz > far) _drop.Add(k);
                }
                // Removal happens after enumeration has finished.
                foreach (var k in _drop) _cells.Remove(k);
            }
        }

        // An 18-blade clump, 2 segments per blade, UVs sampled from a blade sheet, height ramp in vertex alpha.
        static Mesh BuildClump()
        {
            // Horizontal positions on the blade texture sheet; each blade picks one of them at
            // random as its UV centre.
            float[] sil = { 0.063f, 0.166f, 0.264f, 0.356f, 0.464f, 0.557f, 0.654f, 0.757f };
            var verts = new List<Vector3>();
            var uvs = new List<Vector2>();
            var cols = new List<Color>();
            var norms = new List<Vector3>();
            var tris = new List<int>();
            // A fixed seed makes the clump shape identical every time it is built.
            var rng = new System.Random(3);
            for (int b = 0; b < 18; b++)
            {
                float a = (float)rng.NextDouble() * Mathf.PI * 2f;
                // Taking the square root of a uniform value spreads roots evenly over a disc of
                // radius 0.32 instead of bunching them at the centre.
                float rad = Mathf.Sqrt((float)rng.NextDouble()) * 0.32f;
                Vector3 rootBase = new Vector3(Mathf.Cos(a) * rad, 0f, Mathf.Sin(a) * rad);
                float lean = (float)rng.NextDouble() * Mathf.PI * 2f;
                Vector3 dir = new Vector3(Mathf.Cos(lean), 0f, Mathf.Sin(lean));
                // The bend runs perpendicular to the blade's facing and is pushed slightly outward
                // from the clump centre. It is applied by t², so the tip bends most and the root
                // not at all.
                Vector3 sweep = new Vector3(-dir.z, 0f, dir.x) * (0.08f + (float)rng.NextDouble() * 0.18f) + rootBase.normalized * 0.06f;
                float height = 0.2f + (float)rng.NextDouble() * 0.24f; // metres; scaled per instance
                float width = height * 0.16f;
                float sv = sil[rng.Next(sil.Length)];
                float us = sv - 0.045f, ue = sv + 0.045f; // blade UV = sample of the sheet at the blade's sil_v
                // Index of this blade's first vertex, which the triangle loop below builds on.
                int i0 = verts.Count;
                const int segs = 2;
                for (int s = 0; s <= segs; s++)
                {
                    float t = s / (float)segs;
                    Vector3 c = rootBase + Vector3.up * (height * t) + sweep * (t * t);
                    // Each of the three rows adds a left and a right vertex along dir, giving 6
                    // vertices per blade and 108 for the clump.
                    verts.Add(c - dir * width * 0.5f);
                    verts.Add(c + dir * width * 0.5f);
                    float v = Mathf.Lerp(0.07f, 0.92f, t);
                    uvs.Add(new Vector2(us, v)); uvs.Add(new Vector2(ue, v));
                    cols.Add(new Color(1f, 1f, 1f, t)); cols.Add(new Color(1f, 1f, 1f, t)); // height ramp in vertex alpha
                    // Every normal points straight up rather than out of the blade face.
                    norms.Add(Vector3.up); norms.Add(Vector3.up);
                }
                for (int s = 0; s < segs; s++)
                {
                    // q is the left vertex of the lower row, and the two triangles join it to the
                    // row above, giving 4 triangles per blade and 72 in all.
                    int q = i0 + s * 2;
                    tris.Add(q); tris.Add(q + 2); tris.Add(q + 1);
                    tris.Add(q + 1); tris.Add(q + 2); tris.Add(q + 3);
                }
            }
            var m = new Mesh { name = "grass-clump" };
            m.SetVertices(verts);
            m.SetUVs(0, uvs);
            m.SetColors(cols);
            m.SetNormals(norms);
            m.SetTriangles(tris, 0);
            // Bounds come from the vertices after sweep, so bent tips are included.
            m.RecalculateBounds();
            return m;
        }
    }
}
