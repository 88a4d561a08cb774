/*
 * Wraps the shared ground-cover model for client rendering by exposing its height field, per-cell
 * cover layers and noise helpers. The constructor builds the cover once from the height field and
 * node spawns; every later call reads that state. Chunk turns a rectangle of grid cells into a
 * mesh. It stores four layers in vertex colour and two in UV. HeightTexture uploads the whole grid
 * as one texture.
 */
using System.Collections.Generic;
using UnityEngine;
using HeightField = GaldaLix.Shared.HeightField;
using NodeSpawn = GaldaLix.Shared.NodeSpawn;

namespace GaldaLix.Client
{
    // Client-side view of the shared ground model: turns the GroundCover cell grid into
    // terrain mesh chunks and a height texture.
    public sealed class GroundMap
    {
        public readonly HeightField Field;
        public readonly int Res;
        public readonly float[] Forest, Sand, Damp, Rock, Dirt, Macro;
        readonly GaldaLix.Shared.GroundCover _cover;

        public GroundMap(HeightField f, IEnumerable<NodeSpawn> nodes)
        {
            // The cover must exist before Res and the layer arrays can be read from it.
            _cover = new GaldaLix.Shared.GroundCover(f, nodes);
            Field = f; Res = _cover.Res;
            Forest = _cover.Forest; Sand = _cover.Sand; Damp = _cover.Damp; Rock = _cover.Rock; Dirt = _cover.Dirt;
            Macro = _cover.Macro;
        }

        public float Grass(int i) { return _cover.Grass(i); }
        public float Sample(float[] layer, float wx, float wz) { return _cover.Sample(layer, wx, wz); }
        public float SampleGrass(float wx, float wz) { return _cover.SampleGrass(wx, wz); }
        public static float Noise(float x, float z, int salt) { return GaldaLix.Shared.GroundCover.Noise(x, z, salt); }
        public static float Fbm(float x, float z, int octaves, int salt) { return GaldaLix.Shared.GroundCover.Fbm(x, z, octaves, salt); }
        public static float Hash01(int a, int b) { return GaldaLix.Shared.GroundCover.Hash01(a, b); }

        // One grid-aligned patch of the heightfield mesh, z0..z0+h-1 by x0..x0+w-1 cells.
        // Returns null when the whole patch lies under the land threshold.
        public Mesh Chunk(int x0, int z0, int w, int h)
        {
            var f = Field;
            // Vertices outnumber cells by one per axis: w=h=2 gives vw=3 and 9 vertices, with
            // 2*2*6=24 triangle indices.
            int vw = w + 1, vh = h + 1, vc = vw * vh;
            var verts = new Vector3[vc]; var nrms = new Vector3[vc]; var cols = new Color[vc]; var uvs = new Vector2[vc];
            var tris = new int[w * h * 6];
            bool hasLand = false;
            for (int j = 0; j <= h; j++)
                for (int i = 0; i <= w; i++)
                {
                    // Layer arrays are row-major by z, so the cell at gx=5, gz=2 with Res=100 is
                    // index 205; x0+w and z0+h must stay below Res.
                    int gx = x0 + i, gz = z0 + j, v = j * vw + i, cell = gz * Res + gx;
                    float hgt = f.AtGrid(gx, gz);
                    if (hgt > -3f) hasLand = true;
                    verts[v] = new Vector3(HeightField.GridToWorld(gx), hgt, HeightField.GridToWorld(gz));
                    // Central differences, clamped at the grid border so edge vertices use a
                    // one-sided difference.
                    float dx = f.AtGrid(Mathf.Min(gx + 1, Res - 1), gz) - f.AtGrid(Mathf.Max(gx - 1, 0), gz);
                    float dz = f.AtGrid(gx, Mathf.Min(gz + 1, Res - 1)) - f.AtGrid(gx, Mathf.Max(gz - 1, 0));
                    // The fixed vertical term means steeper height differences tilt the normal
                    // further from up.
                    nrms[v] = new Vector3(-dx, 4f, -dz).normalized;
                    // Four cover layers ride in RGBA, and two more in the UV channel below.
                    cols[v] = new Color(Forest[cell], Sand[cell], Rock[cell], Dirt[cell]);
                    uvs[v] = new Vector2(Damp[cell], Macro[cell]);
                }
            // All vertices are already filled, but nothing is built if none rose above -3.
            if (!hasLand) return null;
            int ti = 0;
            for (int j = 0; j < h; j++)
                for (int i = 0; i < w; i++)
                {
                    // Each cell splits into two triangles sharing the v1–v2 diagonal.
                    int v0 = j * vw + i, v1 = v0 + 1, v2 = v0 + vw, v3 = v2 + 1;
                    tris[ti++] = v0; tris[ti++] = v2; tris[ti++] = v1;
                    tris[ti++] = v1; tris[ti++] = v2; tris[ti++] = v3;
                }
            var m = new Mesh { name = "terrain", vertices = verts, normals = nrms, colors = cols, uv = uvs, triangles = tris };
            m.RecalculateBounds();
            return m;
        }

        // Heightfield as a single-channel half-float texture, one texel per grid point.
        public Texture2D HeightTexture()
        {
            var t = new Texture2D(Res, Res, TextureFormat.RHalf, false, true)
            {
                wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, name = "IslandHeights"
            };
            // Row j holds grid z, column i holds grid x, and the ushort count matches Res*Res
            // half-float texels exactly.
            var px = new ushort[Res * Res];
            for (int j = 0; j < Res; j++)
                for (int i = 0; i < Res; i++)
                    px[j * Res + i] = Mathf.FloatToHalf(Field.AtGrid(i, j));
            t.SetPixelData(px, 0, 0);
            // Uploads without mipmaps and drops the CPU-side copy, so the pixels can't be read
            // back later.
            t.Apply(false, true);
            return t;
        }
    }
}
