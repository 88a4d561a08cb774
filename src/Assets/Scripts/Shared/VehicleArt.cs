/*
 * Builds vehicle meshes from primitives and the shared materials they are drawn with. VMesh
 * gathers vertex positions, normals and UVs in one pool and triangle indices in one list per Slot,
 * so callers set Slot before each primitive and then call ToMesh to get a Unity Mesh with one
 * submesh per slot. Every primitive returns the builder itself, so calls can be chained.
 * VehicleArt.Get builds a single static set of materials on its first call. It prefers materials
 * from the ArtLibrary and otherwise falls back to lit materials whose textures are drawn here from
 * tiling hash noise.
 */
using UnityEngine;
using System.Collections.Generic;

namespace GaldaLix.Client
{
    /// Procedural geometry builder. Normals are baked per-vertex.
    public sealed class VMesh
    {
        /// <summary>
        /// _v, _n and _uv are parallel lists, so index i in each describes the same vertex. V,
        /// Lathe and Ellipsoid always append to all three together, which keeps their counts equal
        /// for ToMesh.
        /// </summary>
        private readonly List<Vector3> _v = new(), _n = new();
        private readonly List<Vector2> _uv = new();
        /// Submesh per slot, so rubber and paint and glass can each be their own material.
        private readonly List<List<int>> _t = new();
        /// <summary>
        /// Submesh index for every triangle added from now on. All slots share one vertex pool;
        /// only the index lists are split between them.
        /// </summary>
        public int Slot;

        /// <summary>
        /// Grows the slot list on demand. For example, setting Slot = 2 on an empty builder adds
        /// three lists and leaves slots 0 and 1 empty, and ToMesh still emits those as empty
        /// submeshes.
        /// </summary>
        private List<int> Tris { get { while (_t.Count <= Slot) _t.Add(new()); return _t[Slot]; } }
        /// <summary>
        /// Returns the index of the vertex just appended, which is the count minus one.
        /// </summary>
        private int V(Vector3 p, Vector3 n, Vector2 uv) { _v.Add(p); _n.Add(n); _uv.Add(uv); return _v.Count - 1; }
        private void Tri(int a, int b, int c)
        {
            // Cross product of the two edges from a. Its sign against the summed vertex normals
            // decides whether b and c are swapped, so a triangle always ends up stored in the
            // order whose cross product agrees with its normals. A zero-area triangle gives a dot
            // of 0 and is kept as passed.
            var fn = Vector3.Cross(_v[b] - _v[a], _v[c] - _v[a]);
            var t = Tris;
            // Wind so the face matches its averaged normal, whatever the caller passed.
            if (Vector3.Dot(fn, _n[a] + _n[b] + _n[c]) >= 0) { t.Add(a); t.Add(b); t.Add(c); }
            else                                              { t.Add(a); t.Add(c); t.Add(b); }
        }
        /// <summary>
        /// Splits along the a–c diagonal. Because Tri fixes the winding, callers only need a, b, c
        /// and d to run around the quad in order, in either direction.
        /// </summary>
        private void Quad(int a, int b, int c, int d) { Tri(a, b, c); Tri(a, c, d); }

        /// <summary>
        /// Picks two unit vectors perpendicular to dir. It crosses with up unless dir is within
        /// about 25° of vertical, where up would be nearly parallel. For dir = up, u comes out as
        /// (0,0,-1) and w as (-1,0,0).
        /// </summary>
        private static void Basis(Vector3 dir, out Vector3 u, out Vector3 w)
        {
            u = Vector3.Cross(dir, Mathf.Abs(dir.y) < .9f ? Vector3.up : Vector3.right).normalized;
            w = Vector3.Cross(dir, u).normalized;
        }

        public VMesh Tube(Vector3 a, Vector3 b, float r, int sides = 10, bool capped = true)
        {
            var axis = b - a;
            float len = axis.magnitude;
            // Guards the division on the next line; a near-zero-length tube adds nothing.
            if (len < 1e-4f) return this;
            var ax = axis / len;
            Basis(ax, out var u, out var w);
            int i0 = _v.Count;
            // Runs sides + 1 steps, so the last pair of vertices repeats the first position with u
            // = 2πr. The seam then has its own vertices, and the texture does not run backwards
            // across the final quad.
            for (int i = 0; i <= sides; i++)
            {
                float ang = i * Mathf.PI * 2f / sides;
                Vector3 n = u * Mathf.Cos(ang) + w * Mathf.Sin(ang);
                // UV wraps around the circumference.
                float t = ang * r;
                V(a + n * r, n, new Vector2(t, 0));
                V(b + n * r, n, new Vector2(t, len));
            }
            for (int i = 0; i < sides; i++)
            {
                // Each step adds a pair: the start ring vertex at i0 + 2i and the end ring vertex
                // right after it. The quad joins this pair with the next one.
                int p = i0 + i * 2;
                Quad(p, p + 1, p + 3, p + 2);
            }
            // Caps are separate discs with flat normals along the axis, so the rim gets a hard
            // edge instead of sharing the tube's side normals.
            if (capped) { Disc(a, -ax, r, sides); Disc(b, ax, r, sides); }
            return this;
        }

        /// A thin wire bent at joint points — hydraulic lines, coolant hoses.
        public VMesh Bent(float r, int sides, params Vector3[] pts)
        {
            // Only the two ends are capped; the inner corners are blended with a small ball.
            for (int i = 0; i + 1 < pts.Length; i++) Tube(pts[i], pts[i + 1], r, sides, i == 0 || i == pts.Length - 2);
            // Puts a sphere of the wire's radius at each inner joint to hide the gap between
            // straight tubes. With three points this makes two tubes and one ball at pts[1]; with
            // fewer than two points it adds nothing.
            for (int i = 1; i + 1 < pts.Length; i++) Ball(pts[i], r, sides);
            return this;
        }

        public VMesh Ball(Vector3 c, float r, int sides = 8)
        {
            // A ball is an ellipsoid with equal radii, half as many rings as segments and at least
            // 4 rings. For example, sides = 8 gives 4 rings and 8 segments.
            return Ellipsoid(c, Vector3.one * r, Mathf.Max(4, sides / 2), sides, null);
        }

        public VMesh Disc(Vector3 c, Vector3 normal, float r, int sides)
        {
            Basis(normal, out var u, out var w);
            // A fan: one centre vertex plus sides + 1 rim vertices, all with the same normal, so
            // the disc shades flat.
            int centre = V(c, normal, Vector2.zero);
            int i0 = _v.Count;
            for (int i = 0; i <= sides; i++)
            {
                float ang = i * Mathf.PI * 2f / sides;
                Vector3 n = u * Mathf.Cos(ang) + w * Mathf.Sin(ang);
                // UVs come from the x and z parts of the rim direction, scaled by r, with the
                // centre at 0. The normal is stored as passed, not normalised.
                V(c + n * r, normal, new Vector2(n.x, n.z) * r);
            }
            // Each fan triangle is centre, rim i, rim i + 1. Tri then turns it to face the given
            // normal.
            for (int i = 0; i < sides; i++) Tri(centre, i0 + i, i0 + i + 1);
            return this;
        }

        /// Faceted box, for everything that does not benefit from rounding.
        public VMesh Box(Vector3 c, Vector3 size, Quaternion rot)
        {
            var h = size * .5f;
            // Maps corner signs (±1) to a world point: scaled by half the size, rotated, then
            // moved to c.
            Vector3 P(float x, float y, float z) => c + rot * new Vector3(x * h.x, y * h.y, z * h.z);
            void Face(Vector3 n, Vector3 a, Vector3 b, Vector3 cc, Vector3 d, Vector2 sz)
            {
                // Each face gets four vertices of its own with the rotated face normal, giving 24
                // vertices and sharp edges.
                Vector3 wn = rot * n;
                int i0 = V(a, wn, new Vector2(0, 0)), i1 = V(b, wn, new Vector2(sz.x, 0)),
                    i2 = V(cc, wn, new Vector2(sz.x, sz.y)), i3 = V(d, wn, new Vector2(0, sz.y));
                Quad(i0, i1, i2, i3);
            }
            // UV extents are the face's world size, so texture scale matches on every face. For
            // size (2,1,.5), the front face runs to (2,1) and the sides to (.5,1).
            Face(Vector3.forward,  P(-1,-1, 1), P(1,-1, 1), P(1,1, 1), P(-1,1, 1), new Vector2(size.x, size.y));
            Face(Vector3.back,     P( 1,-1,-1), P(-1,-1,-1), P(-1,1,-1), P(1,1,-1), new Vector2(size.x, size.y));
            Face(Vector3.right,    P( 1,-1, 1), P(1,-1,-1),  P(1,1,-1),  P(1,1, 1), new Vector2(size.z, size.y));
            Face(Vector3.left,     P(-1,-1,-1), P(-1,-1,1),  P(-1,1,1),  P(-1,1,-1), new Vector2(size.z, size.y));
            Face(Vector3.up,       P(-1,1, 1),  P(1,1, 1),   P(1,1,-1),  P(-1,1,-1), new Vector2(size.x, size.z));
            Face(Vector3.down,     P(-1,-1,-1), P(1,-1,-1),  P(1,-1,1),  P(-1,-1,1), new Vector2(size.x, size.z));
            return this;
        }
        public VMesh Box(Vector3 c, Vector3 size) => Box(c, size, Quaternion.identity);

        /// Revolve a 2D silhouette about an axis. The silhouette is (distance along axis,
        /// radius from axis), spun around `axis`.
        public VMesh Lathe(Vector3 c, Vector3 axis, IList<Vector2> profile, int sides)
        {
            // The axis is normalised before use, because profile.x is used directly as a distance
            // along it.
            axis = axis.normalized;
            Basis(axis, out var u, out var w);
            int rows = profile.Count;
            // Outward normal of the silhouette, by the profile's own slope.
            var slope = new Vector2[rows];
            for (int i = 0; i < rows; i++)
            {
                // Central difference, clamped at both ends to a one-sided difference. Turning d by
                // 90° gives the silhouette normal: a run of equal radius with rising x gives d =
                // (dx,0) and slope (0,1), a purely radial normal.
                var prev = profile[Mathf.Max(0, i - 1)];
                var next = profile[Mathf.Min(rows - 1, i + 1)];
                var d = next - prev;
                slope[i] = new Vector2(-d.y, d.x).normalized;
            }
            // Arc length along the profile, for texture flow.
            var along = new float[rows];
            // Running arc length of the silhouette, used as v so the texture follows the surface
            // rather than the axis.
            for (int i = 1; i < rows; i++) along[i] = along[i - 1] + (profile[i] - profile[i - 1]).magnitude;

            int i0 = _v.Count;
            // Columns of vertices: column s holds every profile row, at index i0 + s·rows + i. The
            // extra column at s = sides repeats the first one with a different u for the seam.
            for (int s = 0; s <= sides; s++)
            {
                float ang = s * Mathf.PI * 2f / sides;
                Vector3 radial = u * Mathf.Cos(ang) + w * Mathf.Sin(ang);
                for (int i = 0; i < rows; i++)
                {
                    var p = profile[i];
                    _v.Add(c + axis * p.x + radial * p.y);
                    // Lathe normals follow the silhouette's slope, not the radial line, so
                    // rounded tops and chamfered rims shade properly.
                    var n = axis * slope[i].x + radial * slope[i].y;
                    _n.Add(n.normalized);
                    // u grows with angle at a fixed rate of .4, not with radius, so wide rows
                    // stretch the texture more than narrow ones.
                    _uv.Add(new Vector2(ang * .4f, along[i]));
                }
            }
            for (int s = 0; s < sides; s++)
            for (int i = 0; i + 1 < rows; i++)
            {
                int a = i0 + s * rows + i, b = i0 + (s + 1) * rows + i;
                // Joins row i to row i + 1 between neighbouring columns.
                Quad(a, a + 1, b + 1, b);
            }
            return this;
        }

        /// UV sphere, optionally with faces removed where `keep` rejects their centre direction.
        public VMesh Ellipsoid(Vector3 c, Vector3 r, int rings, int segs,
            System.Func<Vector3, bool> keep, bool inward = false)
        {
            int i0 = _v.Count;
            for (int i = 0; i <= rings; i++)
            {
                // Latitude runs from -π/2 to π/2. At both poles cos(lat) is 0, so the first and
                // last rows collapse to one point, and one triangle of each pole quad has zero
                // area.
                float lat = Mathf.PI * i / rings - Mathf.PI * .5f;
                for (int j = 0; j <= segs; j++)
                {
                    float lon = Mathf.PI * 2f * j / segs;
                    var dir = new Vector3(Mathf.Cos(lat) * Mathf.Sin(lon), Mathf.Sin(lat), Mathf.Cos(lat) * Mathf.Cos(lon));
                    // Dividing dir by the radii gives the surface gradient of the ellipsoid. This
                    // is the true normal when the radii differ, not just the scaled direction.
                    var n = new Vector3(dir.x / r.x, dir.y / r.y, dir.z / r.z).normalized;
                    _v.Add(c + Vector3.Scale(dir, r));
                    _n.Add(inward ? -n : n);
                    // UVs are scaled by the radii so texel size roughly follows the ellipsoid's
                    // size.
                    _uv.Add(new Vector2(lon * r.x, lat * r.y));
                }
            }
            for (int i = 0; i < rings; i++)
            for (int j = 0; j < segs; j++)
            {
                // Rows hold segs + 1 vertices, so b is the vertex straight above a.
                int a = i0 + i * (segs + 1) + j, b = a + segs + 1;
                if (keep != null)
                {
                    // keep receives the cell-centre direction on the unit sphere, not scaled by r,
                    // so filters are written as if the radii were 1.
                    var mid = new Vector3(
                        Mathf.Cos(Mathf.PI * (i + .5f) / rings - Mathf.PI * .5f) * Mathf.Sin(Mathf.PI * 2 * (j + .5f) / segs),
                        Mathf.Sin(Mathf.PI * (i + .5f) / rings - Mathf.PI * .5f),
                        Mathf.Cos(Mathf.PI * (i + .5f) / rings - Mathf.PI * .5f) * Mathf.Cos(Mathf.PI * 2 * (j + .5f) / segs));
                    if (!keep(mid)) continue;
                }
                // With inward set, the flipped normals make Tri reverse the winding, so the
                // surface is seen from inside.
                Quad(a, b, b + 1, a + 1);
            }
            return this;
        }

        /// A tapering flat plate from root to tip, built as two boxes.
        public VMesh Blade(Vector3 root, Vector3 tip, Vector3 side, float rootWidth, float tipWidth, float thickness)
        {
            var z = (tip - root).normalized;
            // Removes the part of side along the blade and keeps the rest, so side only needs to
            // be roughly across the blade. It must not be parallel to it.
            side = (side - z * Vector3.Dot(side, z)).normalized;
            var y = Vector3.Cross(side, z).normalized;
            float len = (tip - root).magnitude;
            // Turns box-local x into the width direction, y into thickness and z into the
            // root-to-tip direction.
            var rot = Quaternion.LookRotation(z, y);
            // Two boxes, each half the length, centred at one quarter and three quarters along.
            // The outer box uses the mean width and 80% of the thickness; for example, widths .4
            // and .2 give .3.
            Box(root + z * (len * .25f), new Vector3(rootWidth, thickness, len * .5f), rot);
            Box(root + z * (len * .75f), new Vector3((rootWidth + tipWidth) * .5f, thickness * .8f, len * .5f), rot);
            return this;
        }

        public Mesh ToMesh(string name)
        {
            var m = new Mesh { name = name };
            // 16-bit indices stop at 65535, so larger meshes switch to 32-bit indices.
            if (_v.Count > 65000) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            m.SetVertices(_v);
            m.SetNormals(_n);
            m.SetUVs(0, _uv);
            // At least one submesh, so a builder with no triangles still makes a valid mesh.
            m.subMeshCount = Mathf.Max(1, _t.Count);
            for (int i = 0; i < _t.Count; i++) m.SetTriangles(_t[i], i);
            // Tangents are derived from the normals and UVs already set, so they must come after
            // SetUVs.
            m.RecalculateTangents();
            m.RecalculateBounds();
            return m;
        }
    }

    /// Builds the vehicle materials and their procedural textures lazily, once, and
    /// shares them with every vehicle in the scene.
    public sealed class VehicleArt
    {
        /// <summary>
        /// Only the first Get call builds anything. Later calls return this instance and ignore
        /// their art argument.
        /// </summary>
        private static VehicleArt _instance;

        public Material Pipe, RustSheet, Corrugated, Planks, RoughWood, Rubber, RubberOld, Engine, Rope, Steel,
            FadedPaint, Lamp, BrakeLamp, Blur, Skid, Puff, Cloth, Skin;
        public ModelEntry Jerrycan;

        /// <summary>
        /// Returns null when the list is missing or too short, so the ?? chains below fall through
        /// to the next choice.
        /// </summary>
        private static Material Pick(Material[] list, int i) => list != null && i < list.Length ? list[i] : null;
        private static Material Tinted(Material m, Color tint, float smoothness = -1f)
        {
            // Works on a copy, so the library material is left untouched. The colour is
            // multiplied, not replaced, and a negative smoothness leaves smoothness alone.
            var c = new Material(m);
            if (c.HasProperty("_BaseColor")) c.SetColor("_BaseColor", c.GetColor("_BaseColor") * tint);
            if (smoothness >= 0f && c.HasProperty("_Smoothness")) c.SetFloat("_Smoothness", smoothness);
            return c;
        }

        public static VehicleArt Get(ArtLibrary art)
        {
            if (_instance != null) return _instance;
            var lit = Resources.Load<Shader>("CinderLit");
            var glass = Resources.Load<Shader>("CinderTransparent");
            var v = new VehicleArt();

            // One paint texture and mask pair backs both the rust-brown fallback m and FadedPaint;
            // only tint, gloss and tiling differ.
            var paint = PaintTexture(256, 23, out var paintMask);
            var m = Pbr(lit, paint, paintMask, new Color(.5f, .3f, .2f), .6f, .4f, 1.6f);

            // Grey values from .7 to 1, used as the albedo for the Engine, Steel and Rope
            // fallbacks.
            var sheetMask = NoiseTexture(128, 7, .7f, 1f);
            var rust = Pbr(lit, NoiseTexture(128, 31, .6f, 1f), null, new Color(.45f, .36f, .26f), 0f, .2f, 1.5f);

            var iron = art != null ? art.Iron : null;
            v.Pipe        = iron != null ? Tinted(iron, new Color(.62f, .48f, .38f), .3f) : m;
            // Each slot tries library materials in turn, then a procedural one. Corrugated falls
            // back to whatever RustSheet became.
            v.RustSheet   = Pick(art?.GradeTrim, 3) ?? iron ?? m;
            v.Corrugated  = Pick(art?.GradeMain, 3) ?? v.RustSheet;
            v.Planks      = Pick(art?.GradeMain, 1) ?? (art != null ? art.Planks : null) ?? rust;
            v.RoughWood   = Pick(art?.GradeTrim, 1) ?? (art != null ? art.Bark : null) ?? rust;

            v.Engine      = iron != null ? Tinted(iron, new Color(.42f, .40f, .38f), .35f)
                                         : Pbr(lit, sheetMask, null, new Color(.2f, .19f, .18f), .7f, .35f, .6f);
            v.Steel       = art != null && art.Steel != null ? Tinted(art.Steel, new Color(.8f, .78f, .74f), .4f)
                                                             : Pbr(lit, sheetMask, null, new Color(.5f, .5f, .5f), .9f, .4f, .6f);
            v.Rope        = art != null && art.Canvas != null ? Tinted(art.Canvas, new Color(1.5f, 1.35f, 1.1f), -1f)
                                                              : Pbr(lit, sheetMask, null, new Color(.55f, .47f, .33f), 0f, .15f, 2f);
            v.FadedPaint  = Pbr(lit, paint, paintMask, new Color(.45f, .5f, .42f), .6f, .35f, 1.3f);
            var rubberBase = RubberTexture(128, 5);
            v.Rubber      = Pbr(lit, rubberBase, null, Color.white, 0f, .28f, .5f);
            // Shares the rubber texture but brightens it above 1 and lowers smoothness, giving a
            // dusty, worn look.
            v.RubberOld   = Pbr(lit, rubberBase, null, new Color(1.7f, 1.6f, 1.5f), 0f, .15f, .7f);
            v.Lamp        = Pbr(lit, null, null, new Color(.75f, .72f, .60f), 0f, .8f, 1f);
            v.Lamp.SetColor("_EmissionColor", new Color(.5f, .45f, .3f));
            v.BrakeLamp   = Pbr(lit, null, null, new Color(.45f, .06f, .04f), 0f, .7f, 1f);

            // Unity's transparent queue starts at 3000, so Blur draws after ordinary transparents
            // and Skid (2990) before them.
            v.Blur = new Material(glass) { renderQueue = 3010 };
            v.Blur.SetColor("_Color", new Color(.12f, .12f, .12f, .25f));
            v.Skid = new Material(glass) { renderQueue = 2990 };
            v.Skid.SetColor("_Color", new Color(.035f, .03f, .025f, .55f));
            v.Skid.SetFloat("_Emissive", 1f);
            v.Puff = new Material(glass);
            v.Puff.SetFloat("_Soft", 1f);

            v.Cloth       = art != null && art.Cloth != null ? Tinted(art.Cloth, new Color(.42f, .40f, .32f), -1f) : Pbr(lit, null, null, new Color(.4f, .33f, .26f), 0f, .2f, 1f);
            v.Skin        = art != null && art.Skin != null ? art.Skin : Pbr(lit, null, null, new Color(.8f, .64f, .5f), 0f, .3f, 1f);
            v.Jerrycan    = art != null && art.Jerrycan != null && art.Jerrycan.Valid ? art.Jerrycan : null;
            return _instance = v;
        }

        /// <summary>
        /// Tiling scales both texture axes equally. A null albedo or mask leaves that slot unset,
        /// so the tint alone sets the colour.
        /// </summary>
        private static Material Pbr(Shader lit, Texture2D albedo, Texture2D mask, Color tint, float metallic, float smoothness, float tiling)
        {
            var m = new Material(lit) { enableInstancing = true };
            if (albedo != null) { m.SetTexture("_BaseMap", albedo); m.SetTextureScale("_BaseMap", Vector2.one * tiling); }
            if (mask != null) m.SetTexture("_MaskMap", mask);
            m.SetColor("_BaseColor", tint);
            m.SetFloat("_Metallic", metallic);
            m.SetFloat("_Smoothness", smoothness);
            m.SetFloat("_VertexColor", 0f);
            return m;
        }

        // ---------------------------------------------------------------- textures

        /// Deterministic integer hash in [0, 1], so every texture comes out the same each run.
        private static float Hash(int x, int y, int seed)
        {
            unchecked
            {
                // Overflow wraps inside unchecked, which the multiply-and-xor-shift mixing depends
                // on. The low 24 bits over 2^24 − 1 map into [0,1].
                int h = x * 374761393 + y * 668265263 + seed * int.MaxValue;
                h = (h ^ (int)((uint)h >> 13)) * 1274126177;
                return ((h ^ (int)((uint)h >> 16)) & 0xffffff) / 16777215f;
            }
        }

        private static float Noise(float x, float y, int period, int seed)
        {
            int xi = Mathf.FloorToInt(x), yi = Mathf.FloorToInt(y);
            float xf = x - xi, yf = y - yi;
            // Smoothstep fade, so value noise has no visible creases at lattice lines.
            float u = xf * xf * (3 - 2 * xf), v = yf * yf * (3 - 2 * yf);
            // Wraps lattice indices into [0, period) for negative inputs too, making the noise
            // tile. For example, x = -0.5 with period 4 gives xi = -1 and x0 = 3.
            int x0 = ((xi % period) + period) % period;
            int y0 = ((yi % period) + period) % period;
            int x1 = (x0 + 1) % period, y1 = (y0 + 1) % period;
            float a = Hash(x0, y0, seed), b = Hash(x1, y0, seed);
            float c = Hash(x0, y1, seed), d = Hash(x1, y1, seed);
            return Mathf.Lerp(Mathf.Lerp(a, b, u), Mathf.Lerp(c, d, u), v);
        }

        private static float Fbm(float u, float v, int basePeriod, int octaves, int seed)
        {
            float sum = 0, amp = .5f, norm = 0;
            int period = basePeriod;
            for (int o = 0; o < octaves; o++)
            {
                // u and v run from 0 to 1, so scaling by the period makes every octave tile
                // exactly once across the texture. Each octave doubles the frequency and halves
                // the amplitude, with its own seed.
                sum += Noise(u * period, v * period, period, seed + o * 31) * amp;
                norm += amp;
                amp *= .5f;
                period *= 2;
            }
            // Dividing by the summed amplitudes keeps the result in [0,1]. For example, four
            // octaves sum to .9375.
            return sum / norm;
        }

        private static Texture2D NewTex(int size, bool linear)
        {
            // Textures have mipmaps and repeat wrapping, to match the tiling noise. linear = true
            // marks data maps such as masks, so colour conversion is not applied to them.
            var t = new Texture2D(size, size, TextureFormat.RGBA32, true, linear)
            {
                wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Trilinear, anisoLevel = 4
            };
            return t;
        }

        /// Faded paint: a low-frequency noise blended with a finer one, thresholded into
        /// flat painted zones, then rust-tinted inside them where a further noise goes hot.
        /// The mask holds paint coverage, gloss and, in the alpha channel, exposure.
        private static Texture2D PaintTexture(int size, int seed, out Texture2D mask)
        {
            var tex = NewTex(size, false);
            mask = NewTex(size, true);
            var cols = new Color32[size * size];
            var masks = new Color32[size * size];
            for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                float u = (float)x / size, v = (float)y / size;
                float detail = Fbm(u, v, 4, 4, seed);
                float macro = Fbm(u, v, 8, 4, seed + 5);
                float heat = Fbm(u, v * .25f, 32, 2, seed + 9);
                float composite = macro * .75f + detail * .25f;
                // A narrow .69–.71 band turns the blended noise into hard-edged painted patches,
                // where ff is 1. Bare metal is where ff is 0.
                float ff = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(.69f, .71f, composite));
                float rust = ff * Mathf.SmoothStep(0, 1, Mathf.InverseLerp(.45f, .65f, Fbm(u, v, 16, 3, seed + 13)));

                // Bare-metal brightness comes from the detail noise and is darkened by up to .18
                // where heat rises above .55.
                float notch = .86f + .14f * detail - .18f * Mathf.Clamp01((heat - .55f) * 4);
                var c = new Color(notch, notch, notch);
                c = Color.Lerp(c, new Color(.62f, .62f, .62f), ff);
                c = Color.Lerp(c, new Color(.42f, .24f, .14f), rust);
                cols[y * size + x] = c;

                // Exposure is highest on bare metal, lower on paint (.55) and lowest on rust
                // (.12).
                float expo = Mathf.Lerp(.72f + .2f * detail, .55f, ff);
                expo = Mathf.Lerp(expo, .12f, rust);
                float paint = ff * (1 - rust);
                // Mask channels: R is paint left after rust, G is gloss lowered where heat exceeds
                // .5, B is unused at 0, and A is exposure.
                masks[y * size + x] = new Color(
                    paint, /* gloss */ 1f - .25f * Mathf.Clamp01((heat - .5f) * 3), 0f, expo);
            }
            tex.SetPixels32(cols); tex.Apply(true);
            mask.SetPixels32(masks); mask.Apply(true);
            return tex;
        }

        /// Rubber: near-black with fine variation, worn lighter in the grooves.
        private static Texture2D RubberTexture(int size, int seed)
        {
            var tex = NewTex(size, false);
            var cols = new Color32[size * size];
            for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                float u = (float)x / size, v = (float)y / size;
                float micro = Fbm(u, v, 8, 3, seed);
                // Only noise above .55 counts as a groove, stretched by 3. For example, .75 gives
                // .6, which blends the colour 30% toward brown.
                float groove = Mathf.Clamp01((Fbm(u, v, 4, 3, seed + 3) - .55f) * 3);
                var c = Color.Lerp(new Color(.055f, .055f, .058f) * (.8f + .4f * micro),
                                   new Color(.32f, .27f, .21f), groove * .5f);
                cols[y * size + x] = c;
            }
            tex.SetPixels32(cols); tex.Apply(true);
            return tex;
        }

        private static Texture2D NoiseTexture(int size, int seed, float lo, float hi)
        {
            var tex = NewTex(size, false);
            var cols = new Color32[size * size];
            for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                // Remaps the fbm value from lo to hi and writes it as grey.
                float v = Mathf.Lerp(lo, hi, Fbm((float)x / size, (float)y / size, 8, 4, seed));
                cols[y * size + x] = new Color(v, v, v);
            }
            tex.SetPixels32(cols); tex.Apply(true);
            return tex;
        }
    }
}
