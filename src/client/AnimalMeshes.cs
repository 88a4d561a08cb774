/*
 * Builds simple animal models entirely in code and hands out a shared pair of fur textures. Get is
 * the entry point: it turns a kind and sex into a cache key and, on a miss, calls one of four
 * builders. Each builder fills an AnimalModel with separate torso, neck, head, tail and six leg
 * meshes, plus the pivots, pitches and segment lengths that go with them. Every mesh comes from a
 * LoftBuilder, mostly by lofting rings into tubes and colouring vertices through Paint callbacks
 * built from Mix, Top, Under and Smooth. FurTextures does not depend on the builders: on first use
 * it makes a tileable height field with Noise, derives albedo and normal maps from it, and keeps
 * both in static fields.
 */
using System.Collections.Generic;
using UnityEngine;
using GaldaLix.Shared;

namespace GaldaLix.Client
{
    /// <summary>
    /// Procedural wild animals: deer, wolves, boars and bears. Each body is built in
    /// code from lofted tubes and ellipsoids and cached per kind and sex.
    /// </summary>
    public static class AnimalMeshes
    {
        /// <summary>
        /// Radial segment count for the main body tubes (torso, neck, head and most tails). Ears,
        /// feet, ridges and smaller parts pass their own lower counts.
        /// </summary>
        private const int Seg = 20;

        /// <summary>
        /// Holds one model per key, and nothing in this class removes entries. After the first call
        /// for a key, every later call returns the same instance and the same meshes.
        /// </summary>
        private static readonly Dictionary<int, AnimalModel> Cache = new Dictionary<int, AnimalModel>();

        // Shared fur material: albedo plus normal map, generated once.
        private static Texture2D _furAlbedo;
        /// <summary>
        /// Both fields are set in the same block on the first FurTextures call. Only _furAlbedo is
        /// tested there, so they must always be assigned together.
        /// </summary>
        private static Texture2D _furNormal;

        /// <summary>
        /// Returns the cached model for a kind and sex, and builds it on the first request.
        /// </summary>
        public static AnimalModel Get(AnimalKind kind, bool male)
        {
            // Each kind gets two slots, with the sex adding 0 or 1. A kind value of 3 gives keys 6
            // (female) and 7 (male), so no two kinds share a slot. Only Deer reads the sex. The
            // other builders ignore it, so their two keys hold separately built models of the same
            // shape.
            int key = (int)kind * 2 + (male ? 1 : 0);
            if (Cache.TryGetValue(key, out AnimalModel m)) return m;
            // Any kind not named in an arm falls through to Boar.
            m = kind switch
            {
                AnimalKind.Deer => Deer(male),
                AnimalKind.Wolf => Wolf(),
                AnimalKind.Bear => Bear(),
                _ => Boar(),
            };
            // The assignment expression stores the new model and returns it in one step.
            return Cache[key] = m;
        }

        // ---------------------------------------------------------------- colour

        private static Color C(int r, int g, int b) => new Color(r / 255f, g / 255f, b / 255f);

        /// <summary>
        /// Clamps t before lerping, so paint code can pass raw expressions such as Top(a) * 1.3f -
        /// 0.2f. Values below 0 or above 1 then saturate at a or b instead of extrapolating.
        /// </summary>
        private static Color Mix(Color a, Color b, float t) => Color.Lerp(a, b, Mathf.Clamp01(t));

        /// <summary>
        /// Underside weight for a ring angle: -sin clamped to 0..1. It is 1 where sin is -1 and 0
        /// across the whole half where sin is positive. Top mirrors it, so Top and Under are never
        /// both above zero at the same angle.
        /// </summary>
        private static float Under(float angle) => Mathf.Clamp01(-Mathf.Sin(angle));
        private static float Top(float angle) => Mathf.Clamp01(Mathf.Sin(angle));

        /// <summary>
        /// Smoothstep of v from a to b. Passing a greater than b reverses the ramp: Smooth(-0.50f,
        /// -0.66f, -0.58f) gives t = -0.08 / -0.16 = 0.5 and returns 0.5, rising to 1 as v falls to
        /// -0.66. Every call in this file passes different a and b, so the division never sees
        /// zero.
        /// </summary>
        private static float Smooth(float a, float b, float v)
        {
            float t = Mathf.Clamp01((v - a) / (b - a));
            // Eases t with 3t² − 2t³, which has zero slope at both ends. For example, t = 0.25
            // gives 0.15625.
            return t * t * (3 - 2 * t);
        }

        // ---------------------------------------------------------------- parts

        /// <summary>
        /// A leg segment lofted from its joint downwards. Lower segments end in a
        /// cloven hoof (foot 0) or a pad (any other foot) with their own colouring.
        /// </summary>
        private static Mesh Leg(string name, float l, float w0, float w1, float d0, float d1,
                                LoftBuilder.Paint paint, bool lower, int foot, Color footColor, float footSize)
        {
            // Each call uses a fresh builder, so it returns an independent mesh whose local origin
            // is the joint at the top of the segment.
            LoftBuilder b = new LoftBuilder();
            var rings = new List<LoftBuilder.Ring>();
            // The first ring sits above the joint origin (0.12 for upper segments, 0.03 for lower
            // ones) at 60% of the joint's width and depth. This rounds off the top of the segment.
            rings.Add(new LoftBuilder.Ring(0, lower ? 0.03f : 0.12f, 0, w0 * 0.6f, d0 * 0.6f, 1.0f));
            rings.Add(new LoftBuilder.Ring(0, 0, 0, w0, d0, 1.0f));
            // The middle rings interpolate from the joint size (w0, d0) towards the end size (w1,
            // d1) at roughly 30–35% and 80% of the length. Upper segments also shift the 30% ring
            // back by a tenth of d0.
            rings.Add(new LoftBuilder.Ring(0, -l * 0.3f, lower ? 0f : -d0 * 0.1f, Mathf.Lerp(w0, w1, 0.35f), Mathf.Lerp(d0, d1, 0.3f), 1.0f));
            rings.Add(new LoftBuilder.Ring(0, -l * 0.7f, 0f, Mathf.Lerp(w0, w1, 0.8f), Mathf.Lerp(d0, d1, 0.8f), 1.0f));
            rings.Add(new LoftBuilder.Ring(0, -l, 0f, w1, d1, 1.0f));
            // On a lower segment this ring repeats the end ring at -l at full size and the tube is
            // left open for the foot. On an upper segment it narrows to 70% at 0.05 below the end.
            rings.Add(new LoftBuilder.Ring(0, -l - (lower ? 0f : 0.05f), 0f, w1 * (lower ? 1f : 0.7f), d1 * (lower ? 1f : 0.7f), 1.0f));
            // Only upper segments get this near-zero ring, 0.08 below the end, which closes the
            // tube to a point.
            if (!lower) rings.Add(new LoftBuilder.Ring(0, -l - 0.08f, 0f, 0.005f, 0.005f, 1.0f));
            b.Tube(rings, 14, paint, 0, 3f, 1f, false);

            if (lower)
            {
                // Feet are added only when lower is true, which is why callers pass a footSize of
                // 0 for upper and middle segments. Foot 0 adds two mirrored toes; any other value
                // adds a single pad.
                if (foot == 0)
                {
                    // side takes -1 and then +1, mirroring each toe across the leg's centre line
                    // in x.
                    for (int side = -1; side <= 1; side += 2)
                    {
                        // Each toe drops a full footSize below the leg end and reaches 0.45
                        // footSize forward in z, painted solid footColor. With the deer's 0.07,
                        // the toes start centred about ±0.0196 in x and end 0.07 below and 0.0315
                        // ahead of the leg end.
                        b.Tube(new[] {
                            new LoftBuilder.Ring(side * footSize * 0.28f, -l + 0.01f, -0.005f, footSize * 0.3f, footSize * 0.45f, 1f),
                            new LoftBuilder.Ring(side * footSize * 0.3f, -l - footSize * 0.5f, footSize * 0.15f, footSize * 0.33f, footSize * 0.55f, 1f),
                            new LoftBuilder.Ring(side * footSize * 0.25f, -l - footSize * 0.95f, footSize * 0.35f, footSize * 0.25f, footSize * 0.35f, 1f),
                            new LoftBuilder.Ring(side * footSize * 0.2f, -l - footSize, footSize * 0.45f, 0.004f, 0.004f, 1f)},
                            10, (i, a, g, p) => footColor, 1, loop: false);
                    }
                }
                else
                {
                    // The pad starts as a point behind the leg at z −0.4 footSize, swells beneath
                    // it and ends as a point 0.85 footSize ahead. For the bear's front 0.17 that
                    // is 0.1445 forward and 0.0646 below the leg end. Its paint samples the leg
                    // paint at along 1, the bottom colour, and blends towards footColor by
                    // Under(a) × 1.2, adding 0.4 when i is 3 or more. Mix clamps the total, so the
                    // underside turns fully to footColor.
                    b.Tube(new[] {
                        new LoftBuilder.Ring(0, -l + 0.02f, -footSize * 0.4f, 0.004f, 0.004f, 1f),
                        new LoftBuilder.Ring(0, -l - footSize * 0.2f, -footSize * 0.3f, footSize * 0.45f, footSize * 0.4f, 1f),
                        new LoftBuilder.Ring(0, -l - footSize * 0.35f, footSize * 0.2f, footSize * 0.55f, footSize * 0.32f, 0.6f),
                        new LoftBuilder.Ring(0, -l - footSize * 0.38f, footSize * 0.65f, footSize * 0.45f, footSize * 0.2f, 0.5f),
                        new LoftBuilder.Ring(0, -l - footSize * 0.38f, footSize * 0.85f, 0.004f, 0.004f, 1f)},
                        12, (i, a, g, p) => Mix(paint(0, 1f, a, p), footColor, Under(a) * 1.2f + (i >= 3 ? 0.4f : 0f)), 0, loop: false);
                }
            }
            // Gathers everything added to b, the main tube plus any toes or pad, into one named
            // mesh.
            return b.ToMesh(name);
        }

        /// <summary>
        /// Adds two near-black spheres of radius r to an existing builder, so the eyes become part
        /// of that builder's mesh. Only at.y and at.z are read; the eyes sit at ±spacing in x,
        /// symmetric about the centre line.
        /// </summary>
        private static void Eyes(LoftBuilder b, Vector3 at, float r, float spacing)
        {
            for (int side = -1; side <= 1; side += 2)
                b.Sphere(new Vector3(side * spacing, at.y, at.z), new Vector3(r, r, r), 10, C(18, 14, 12), 1);
        }

        // ------------------------------------------------------------------ deer

        private static AnimalModel Deer(bool male)
        {
            // The deer palette. Each part's paint callback blends among these colours by ring
            // angle, position along the part, or local position.
            Color back = C(86, 63, 45), flank = C(110, 81, 57), belly = C(186, 172, 150);
            Color dark = C(52, 39, 29), rump = C(220, 214, 200), nose = C(24, 20, 18);
            Color hoof = C(30, 26, 23);

            // Each later part except the torso is built in local coordinates around a pivot field,
            // which is set just before that part.
            var m = new AnimalModel { BodyLength = 1.7f, Lift = 0.14f };

            // Torso: barrel-chested rear, tucked belly, back rising into the shoulder.
            LoftBuilder t = new LoftBuilder();
            // The rings run from z −0.72 to 0.56. The first and last are only 0.01 across, so the
            // tube closes to points at both ends. Width and depth peak around the chest, at 0.21
            // by 0.27 up to 0.20 by 0.30.
            t.Tube(new[] {
                new LoftBuilder.Ring(0, 1.00f, -0.72f, 0.01f, 0.01f, 1.0f),
                new LoftBuilder.Ring(0, 1.00f, -0.64f, 0.150f, 0.190f, 1.10f),
                new LoftBuilder.Ring(0, 1.00f, -0.48f, 0.185f, 0.235f, 1.10f),
                new LoftBuilder.Ring(0, 0.98f, -0.24f, 0.200f, 0.250f, 1.00f),
                new LoftBuilder.Ring(0, 0.97f, 0.02f, 0.210f, 0.270f, 1.02f),
                new LoftBuilder.Ring(0, 0.99f, 0.24f, 0.200f, 0.300f, 1.08f),
                new LoftBuilder.Ring(0, 1.03f, 0.40f, 0.170f, 0.280f, 1.05f),
                new LoftBuilder.Ring(0, 1.08f, 0.50f, 0.120f, 0.200f, 1.00f),
                new LoftBuilder.Ring(0, 1.10f, 0.56f, 0.010f, 0.010f, 1.0f)}, Seg, (i, along, a, p) =>
            {
                // The flank-to-back blend only starts once Top(a) passes about 0.154, where
                // 1.3·Top − 0.2 crosses zero. It reaches full back colour at about Top 0.923.
                Color c = Mix(flank, back, Top(a) * 1.3f - 0.2f);
                // The belly colour fades in over the lower half, as Under(a) goes from 0.45 to
                // 0.90.
                c = Mix(c, belly, Smooth(0.45f, 0.90f, Under(a)));
                // Adds a narrow dark stripe only where Top(a) exceeds 0.94, at no more than 60%
                // strength.
                c = Mix(c, dark, Smooth(0.94f, 0.995f, Top(a)) * 0.6f);
                // The rump patch appears only behind z −0.5. At z −0.66 on the underside (Top 0)
                // its weight is 1 × 1, giving full rump colour. On the very top (Top 1) it is
                // capped at 15%.
                if (p.z < -0.5f)
                    c = Mix(c, rump, Smooth(-0.50f, -0.66f, p.z) * (1f - Top(a) * 0.85f));
                return c;
            });
            m.Torso = t.ToMesh("deer-torso");

            // Neck: rises to a low-carried head; paler throat on the doe.
            m.NeckPivot = new Vector3(0, 1.10f, 0.38f);
            // (0, 0.8, 0.6) already has length 1, so normalising leaves it unchanged. The neck
            // rings are spaced along this direction from the pivot.
            Vector3 nd = new Vector3(0, 0.80f, 0.6f).normalized;
            // This length sets the neck's extent and, further down, the head pivot.
            float nlen = 0.50f;
            LoftBuilder n = new LoftBuilder();
            // The first ring sits 0.16 behind the pivot, and a tiny ring at nlen + 0.06 closes the
            // tip. The belly tint on the throat is scaled by 0.5 for the stag and 0.8 for the doe.
            n.Tube(new[] {
                new LoftBuilder.Ring(-nd * 0.16f, 0.140f, 0.220f, 1.0f),
                new LoftBuilder.Ring(Vector3.zero, 0.135f, 0.210f, 1.10f),
                new LoftBuilder.Ring(nd * nlen * 0.40f, 0.100f, 0.150f, 1.10f),
                new LoftBuilder.Ring(nd * nlen * 0.80f, 0.085f, 0.110f, 1.00f),
                new LoftBuilder.Ring(nd * nlen + new Vector3(0, 0.01f, 0.01f), 0.078f, 0.095f, 1.0f),
                new LoftBuilder.Ring(nd * (nlen + 0.06f), 0.01f, 0.01f, 1.0f)}, Seg, (i, al, a, p) =>
                Mix(Mix(flank, back, Top(a)), belly, Smooth(0.50f, 0.95f, Under(a)) * (male ? 0.5f : 0.8f)));
            // The mesh name differs per sex because the throat paint differs, even though the
            // shape is the same.
            m.Neck = n.ToMesh(male ? "deer-neck-stag" : "deer-neck");

            // Head
            m.HeadPivot = nd * nlen;
            // The head pivot just set is nd × nlen = (0, 0.4, 0.3). The three pitch values are
            // only stored here; the deer's GrazePitch of 75 is the largest of the four kinds (wolf
            // 45, bear 40, boar 30).
            m.NeckPitch = 0f;
            m.GrazePitch = 75f;
            m.HeadPitch = 2f;
            // Eyes, ears and, on the stag, antlers are all added to this builder, so they become
            // part of the single head mesh.
            LoftBuilder h = new LoftBuilder();
            // Four nested blends make the head paint. First flank to back on top, then belly
            // underneath. Next, a lighter muzzle tone fades in between z 0.18 and 0.24 at 60%.
            // Last, the nose colour covers z 0.25 to 0.275, just before the tip closes at 0.29.
            h.Tube(new[] {
                new LoftBuilder.Ring(0, 0.035f, -0.080f, 0.01f, 0.01f, 1.0f),
                new LoftBuilder.Ring(0, 0.035f, -0.040f, 0.068f, 0.075f, 1.0f),
                new LoftBuilder.Ring(0, 0.035f, 0.020f, 0.078f, 0.085f, 1.0f),
                new LoftBuilder.Ring(0, 0.015f, 0.090f, 0.062f, 0.070f, 1.0f),
                new LoftBuilder.Ring(0, -0.015f, 0.170f, 0.046f, 0.054f, 1.0f),
                new LoftBuilder.Ring(0, -0.030f, 0.240f, 0.036f, 0.042f, 1.0f),
                new LoftBuilder.Ring(0, -0.035f, 0.275f, 0.028f, 0.033f, 1.0f),
                new LoftBuilder.Ring(0, -0.040f, 0.290f, 0.01f, 0.01f, 1.0f)}, Seg, (i, al, a, p) =>
                Mix(Mix(Mix(Mix(flank, back, Top(a) * 0.8f), belly, Smooth(0.35f, 0.95f, Under(a))), C(150, 132, 112), Smooth(0.18f, 0.24f, p.z) * 0.6f), nose, Smooth(0.25f, 0.275f, p.z)));
            // Eyes at height 0.045 and depth 0.045, ±0.066 across.
            Eyes(h, new Vector3(0, 0.045f, 0.045f), 0.017f, 0.066f);
            // Each ear starts ±0.05 across and runs 0.19 along a unit direction tilted outward,
            // upward and slightly back. The x of both the base and the direction flips with side.
            for (int side = -1; side <= 1; side += 2)
            {
                Vector3 ear = new Vector3(side * 0.05f, 0.095f, -0.035f);
                Vector3 dir = new Vector3(side * 0.8f, 0.5f, -0.3f).normalized;
                h.Tube(new[] {
                    new LoftBuilder.Ring(ear, 0.020f, 0.012f, 1.0f),
                    new LoftBuilder.Ring(ear + dir * 0.05f, 0.045f, 0.014f, 1.0f),
                    new LoftBuilder.Ring(ear + dir * 0.11f, 0.042f, 0.012f, 1.0f),
                    new LoftBuilder.Ring(ear + dir * 0.165f, 0.022f, 0.008f, 1.0f),
                    new LoftBuilder.Ring(ear + dir * 0.19f, 0.003f, 0.003f, 1.0f)},
                    10, (i, al, a, p) => Mix(back, belly, Top(a) * 0.6f), 0, loop: false);
            }
            // On the stag the antlers go into the head builder, which is why its head mesh gets
            // its own name.
            if (male) Antlers(h);
            m.Head = h.ToMesh(male ? "deer-head-stag" : "deer-head");

            // Tail: a stiff upright flag with a pale underside.
            m.TailPivot = new Vector3(0, 1.04f, -0.70f);
            LoftBuilder tl = new LoftBuilder();
            // Tail rings are in local space about TailPivot. The underside blends towards the rump
            // colour and saturates once Under(a) reaches about 0.67, because Mix clamps 1.5 ×
            // Under.
            tl.Tube(new[] {
                new LoftBuilder.Ring(0, 0.020f, 0.03f, 0.010f, 0.010f, 1.0f),
                new LoftBuilder.Ring(0, 0.00f, 0.00f, 0.035f, 0.030f, 1.0f),
                new LoftBuilder.Ring(0, -0.06f, -0.04f, 0.050f, 0.035f, 1.0f),
                new LoftBuilder.Ring(0, -0.12f, -0.05f, 0.042f, 0.030f, 1.0f),
                new LoftBuilder.Ring(0, -0.16f, -0.05f, 0.010f, 0.010f, 1.0f)}, 12, (i, al, a, p) => Mix(back, rump, Under(a) * 1.5f), 0);
            m.Tail = tl.ToMesh("deer-tail");
            m.TailPitch = 10f;

            // One paint is shared by all six deer segments. It darkens from flank towards dark
            // along each segment, reaching half strength at the far end. Clamp01(Cos(a + π/2))
            // equals Clamp01(−sin a), which is Under(a), so the belly tint is Under(a) × 0.15.
            var lp = (LoftBuilder.Paint)((i, al, a, p) => Mix(Mix(flank, dark, al * 0.5f), belly, Mathf.Clamp01(Mathf.Cos(a + Mathf.PI * 0.5f)) * 0.15f));
            // The hip positions are given only for positive x. The length fields stored here are
            // the same values passed to Leg, so each mesh's length always matches its stored
            // segment length.
            m.FrontHip = new Vector3(0.105f, 0.98f, 0.33f);
            m.FrontUpper = 0.44f; m.FrontMid = 0.34f; m.FrontLower = 0.13f;
            m.HindHip = new Vector3(0.11f, 1.00f, -0.48f);
            m.HindUpper = 0.50f; m.HindMid = 0.38f; m.HindLower = 0.12f;
            // Hoof size for the two lower segments. Upper and middle segments pass 0 because they
            // get no foot.
            const float cloven = 0.07f;
            m.UpperFront = Leg("deer-uf", m.FrontUpper, 0.085f, 0.040f, 0.120f, 0.046f, lp, false, 0, hoof, 0f);
            m.MidFront = Leg("deer-mf", m.FrontMid, 0.036f, 0.026f, 0.044f, 0.030f, lp, false, 0, hoof, 0f);
            m.LowerFront = Leg("deer-lf", m.FrontLower, 0.030f, 0.024f, 0.034f, 0.028f, lp, true, 0, hoof, cloven);
            m.UpperHind = Leg("deer-uh", m.HindUpper, 0.100f, 0.040f, 0.190f, 0.060f, lp, false, 0, hoof, 0f);
            m.MidHind = Leg("deer-mh", m.HindMid, 0.034f, 0.026f, 0.050f, 0.032f, lp, false, 0, hoof, 0f);
            m.LowerHind = Leg("deer-lh", m.HindLower, 0.030f, 0.024f, 0.034f, 0.028f, lp, true, 0, hoof, cloven);
            return m;
        }

        /// <summary>
        /// Adds a mirrored pair of antlers into an existing head builder, in the head's local
        /// space.
        /// </summary>
        private static void Antlers(LoftBuilder head)
        {
            Color velvet = C(150, 126, 96), bone = C(232, 222, 202);
            for (int side = -1; side <= 1; side += 2)
            {
                // A local helper that closes over side. Every point below is written for the
                // positive side and mirrored by the loop.
                Vector3 B(float x, float y, float z) => new Vector3(side * x, y, z);

                // main beam: sweeps back-up-out, with tines branching off along it.
                head.Horn(new[] { B(0.045f, 0.09f, -0.02f), B(0.110f, 0.19f, -0.08f), B(0.21f, 0.30f, -0.13f), B(0.28f, 0.44f, -0.12f), B(0.3f, 0.58f, -0.05f), B(0.27f, 0.70f, 0.04f) }, 0.028f, 0.012f, 9, velvet, 1);
                head.Horn(new[] { B(0.070f, 0.13f, -0.04f), B(0.11f, 0.15f, 0.06f), B(0.12f, 0.20f, 0.15f) }, 0.016f, 0.005f, 7, bone, 1);
                head.Horn(new[] { B(0.15f, 0.24f, -0.10f), B(0.20f, 0.26f, -0.00f), B(0.22f, 0.31f, 0.07f) }, 0.014f, 0.005f, 7, bone, 1);
                head.Horn(new[] { B(0.27f, 0.42f, -0.12f), B(0.33f, 0.47f, -0.04f), B(0.36f, 0.53f, 0.03f) }, 0.013f, 0.005f, 7, bone, 1);
                head.Horn(new[] { B(0.30f, 0.60f, -0.05f), B(0.37f, 0.68f, -0.06f), B(0.40f, 0.76f, -0.03f) }, 0.011f, 0.004f, 7, bone, 1);
                head.Horn(new[] { B(0.28f, 0.68f, 0.02f), B(0.26f, 0.77f, 0.08f) }, 0.010f, 0.004f, 7, bone, 1);
                // A flattened sphere at the beam's first point covers the base of the beam.
                head.Sphere(B(0.045f, 0.09f, -0.02f), new Vector3(0.034f, 0.024f, 0.034f), 8, velvet, 1);
            }
        }

        // ------------------------------------------------------------------ boar

        private static AnimalModel Boar()
        {
            Color coat = C(104, 88, 72), bristle = C(52, 43, 36), grizzle = C(156, 138, 116), snout = C(110, 90, 80);
            Color hoof = C(26, 22, 20), tusk = C(232, 222, 198);

            var m = new AnimalModel { BodyLength = 1.50f, Lift = 0.09f };

            // One paint is shared by the torso and neck and forms the base of the head paint. It
            // goes from coat to bristle on top and adds a grizzled tint strongest at the sides,
            // where |cos a| nears 1. It also darkens the underside by up to 60%.
            var body = (LoftBuilder.Paint)((i, along, a, p) =>
                Mix(Mix(Mix(coat, bristle, Top(a) * 1.1f - 0.15f), grizzle, Smooth(0.30f, 0.95f, Mathf.Abs(Mathf.Cos(a))) * 0.35f), C(58, 48, 40), Under(a) * 0.6f));

            // Torso: a barrel, gently dish-backed, belly tight against the ground.
            LoftBuilder t = new LoftBuilder();
            // The torso rings run from z −0.72 to 0.58 and close to points at both ends. The body
            // is widest near the front, at 0.30 by 0.36 and 0.29 by 0.39.
            t.Tube(new[] {
                new LoftBuilder.Ring(0, 0.64f, -0.72f, 0.01f, 0.01f, 1.0f),
                new LoftBuilder.Ring(0, 0.64f, -0.60f, 0.19f, 0.22f, 1.0f),
                new LoftBuilder.Ring(0, 0.65f, -0.42f, 0.25f, 0.28f, 0.95f),
                new LoftBuilder.Ring(0, 0.67f, -0.18f, 0.28f, 0.31f, 0.95f),
                new LoftBuilder.Ring(0, 0.71f, 0.06f, 0.30f, 0.36f, 1.0f),
                new LoftBuilder.Ring(0, 0.76f, 0.26f, 0.29f, 0.39f, 1.02f),
                new LoftBuilder.Ring(0, 0.76f, 0.42f, 0.26f, 0.35f, 1.05f),
                new LoftBuilder.Ring(0, 0.73f, 0.52f, 0.20f, 0.28f, 1.0f),
                new LoftBuilder.Ring(0, 0.71f, 0.58f, 0.01f, 0.01f, 1.0f)}, Seg, paint: body);
            // Bristle ridge down the spine.
            t.Tube(new[] {
                new LoftBuilder.Ring(0, 0.88f, -0.46f, 0.005f, 0.005f, 1.0f),
                new LoftBuilder.Ring(0, 0.93f, -0.30f, 0.035f, 0.035f, 1.0f),
                new LoftBuilder.Ring(0, 1.02f, -0.02f, 0.050f, 0.060f, 1.0f),
                new LoftBuilder.Ring(0, 1.12f, 0.24f, 0.055f, 0.070f, 1.0f),
                new LoftBuilder.Ring(0, 1.10f, 0.42f, 0.050f, 0.060f, 1.0f),
                new LoftBuilder.Ring(0, 1.02f, 0.56f, 0.005f, 0.005f, 1.0f)}, 10,
                paint: (i, al, a, p) => bristle, z: 6f, y: 3f, loop: false);
            // The bristle ridge was lofted as a second, open tube in the same builder above the
            // spine, so it is part of this one torso mesh.
            m.Torso = t.ToMesh("boar-torso");

            // Neck: short and thick; head drops low on the boar.
            m.NeckPivot = new Vector3(0, 0.76f, 0.46f);
            // The neck rings are given directly in local space about the pivot rather than along a
            // direction vector. They run from z −0.14 to 0.22 and close at the tip.
            LoftBuilder n = new LoftBuilder();
            n.Tube(new[] {
                new LoftBuilder.Ring(0, 0.020f, -0.140f, 0.250f, 0.330f, 1.0f),
                new LoftBuilder.Ring(0, 0.00f, 0.040f, 0.240f, 0.300f, 1.0f),
                new LoftBuilder.Ring(0, -0.03f, 0.160f, 0.210f, 0.250f, 1.0f),
                new LoftBuilder.Ring(0, -0.05f, 0.220f, 0.01f, 0.01f, 1.0f)}, Seg,
                paint: body);
            m.Neck = n.ToMesh("boar-neck");

            // Head: long tapering snout, heavy jowls, cocked-up ears, tusks.
            m.HeadPivot = new Vector3(0, -0.04f, 0.16f);
            m.NeckPitch = 0f;
            // These pitch values are only stored here. The boar's GrazePitch of 30 is the smallest
            // of the four kinds.
            m.GrazePitch = 30f;
            m.HeadPitch = 14f;
            LoftBuilder h = new LoftBuilder();
            // The head paint starts from the shared body paint, adds grizzle between z 0.10 and
            // 0.30, and switches to snout colour over z 0.40–0.48. The snout closes at 0.515.
            h.Tube(new[] {
                new LoftBuilder.Ring(0, 0.050f, -0.100f, 0.01f, 0.01f, 1.0f),
                new LoftBuilder.Ring(0, 0.050f, -0.040f, 0.170f, 0.210f, 1.0f),
                new LoftBuilder.Ring(0, 0.040f, 0.080f, 0.165f, 0.200f, 0.9f),
                new LoftBuilder.Ring(0, 0.000f, 0.200f, 0.120f, 0.145f, 0.85f),
                new LoftBuilder.Ring(0, -0.040f, 0.330f, 0.080f, 0.090f, 1.0f),
                new LoftBuilder.Ring(0, -0.065f, 0.450f, 0.060f, 0.064f, 1.0f),
                new LoftBuilder.Ring(0, -0.070f, 0.500f, 0.064f, 0.064f, 1.0f),
                new LoftBuilder.Ring(0, -0.070f, 0.515f, 0.004f, 0.004f, 1.0f)}, Seg,
                paint: (i, al, a, p) => Mix(Mix(body(i, al, a, p), grizzle, Smooth(0.10f, 0.30f, p.z) * 0.3f), snout, Smooth(0.40f, 0.48f, p.z)));
            // These eyes are set wider than on the other kinds, at ±0.11.
            Eyes(h, new Vector3(0, 0.080f, 0.130f), 0.014f, 0.110f);
            for (int side = -1; side <= 1; side += 2)
            {
                // The ears point mostly upward, along (±0.5, 0.82, 0.2) normalised, and are
                // painted solid bristle.
                Vector3 ear = new Vector3(side * 0.09f, 0.19f, -0.03f);
                Vector3 dir = new Vector3(side * 0.5f, 0.82f, 0.2f).normalized;
                h.Tube(new[] {
                    new LoftBuilder.Ring(ear, 0.035f, 0.016f, 1.0f),
                    new LoftBuilder.Ring(ear + dir * 0.06f, 0.05f, 0.016f, 1.0f),
                    new LoftBuilder.Ring(ear + dir * 0.12f, 0.032f, 0.012f, 1.0f),
                    new LoftBuilder.Ring(ear + dir * 0.16f, 0.004f, 0.004f, 1.0f)}, 10,
                    paint: (i, al, a, p) => bristle, z: 2.5f, y: 1f, loop: false);
                // The tusks use four points curving from below the snout (y −0.09, z 0.38) up past
                // it (y 0.05), mirrored by side.
                h.Horn(new[] {
                    new Vector3(side * 0.06f, -0.09f, 0.38f), new Vector3(side * 0.095f, -0.07f, 0.42f),
                    new Vector3(side * 0.12f, -0.01f, 0.43f), new Vector3(side * 0.11f, 0.05f, 0.40f)}, 0.016f, 0.005f, 8, tusk, 1);
            }
            m.Head = h.ToMesh("boar-head");

            // Tail: a thick whip tapering to a bristly point, carried low and curled.
            m.TailPivot = new Vector3(0, 0.74f, -0.70f);
            LoftBuilder tl = new LoftBuilder();
            // The tail tapers from 0.022 to a 0.004 tip, 0.29 below the pivot, and is painted
            // solid bristle.
            tl.Tube(new[] {
                new LoftBuilder.Ring(0, 0.000f, 0.000f, 0.022f, 0.022f, 1.0f),
                new LoftBuilder.Ring(0, -0.12f, -0.03f, 0.013f, 0.013f, 1.0f),
                new LoftBuilder.Ring(0, -0.22f, -0.02f, 0.024f, 0.018f, 1.0f),
                new LoftBuilder.Ring(0, -0.29f, -0.01f, 0.004f, 0.004f, 1.0f)}, 8,
                paint: (i, a_, a, p) => bristle, z: 2.5f, y: 1f, loop: false);
            m.Tail = tl.ToMesh("boar-tail");
            m.TailPitch = 0f;

            // The leg paint is a fixed 15% grizzle mix that darkens to 80% bristle at the far end
            // of each segment.
            var bp = (LoftBuilder.Paint)((i, al, a, p) => Mix(Mix(coat, grizzle, 0.15f), bristle, al * 0.8f));
            const float cloven = 0.075f;
            // Both hips sit at the same height, 0.58, and are 0.78 apart along z.
            m.FrontHip = new Vector3(0.14f, 0.58f, 0.32f);
            m.FrontUpper = 0.25f; m.FrontMid = 0.17f; m.FrontLower = 0.10f;
            m.HindHip = new Vector3(0.14f, 0.58f, -0.46f);
            m.HindUpper = 0.27f; m.HindMid = 0.17f; m.HindLower = 0.10f;
            m.UpperFront = Leg("boar-uf", m.FrontUpper, 0.120f, 0.060f, 0.170f, 0.070f, bp, false, 0, hoof, 0f);
            m.MidFront = Leg("boar-mf", m.FrontMid, 0.052f, 0.042f, 0.062f, 0.048f, bp, false, 0, hoof, 0f);
            m.LowerFront = Leg("boar-lf", m.FrontLower, 0.044f, 0.036f, 0.050f, 0.042f, bp, true, 0, hoof, cloven);
            m.UpperHind = Leg("boar-uh", m.HindUpper, 0.140f, 0.060f, 0.220f, 0.075f, bp, false, 0, hoof, 0f);
            m.MidHind = Leg("boar-mh", m.HindMid, 0.050f, 0.042f, 0.064f, 0.048f, bp, false, 0, hoof, 0f);
            m.LowerHind = Leg("boar-lh", m.HindLower, 0.044f, 0.036f, 0.050f, 0.042f, bp, true, 0, hoof, cloven);
            return m;
        }

        // ------------------------------------------------------------------ wolf

        private static AnimalModel Wolf()
        {
            Color grey = C(110, 103, 93), saddle = C(56, 51, 46);
            Color cream = C(196, 186, 170), tan = C(146, 121, 93), nose = C(20, 18, 17);
            Color pad = C(40, 36, 34);

            // The wolf uses foot type 1 throughout, so its lower legs end in pads rather than
            // toes.
            var m = new AnimalModel { BodyLength = 1.4f, Lift = 0.11f };

            LoftBuilder t = new LoftBuilder();
            // The torso rings run from z −0.58 to 0.52. The chest, at 0.185 by 0.27, is much
            // larger than the waist ring at z −0.16 (0.14 by 0.15).
            t.Tube(new[] {
                new LoftBuilder.Ring(0, 0.75f, -0.58f, 0.01f, 0.01f, 1.0f),
                new LoftBuilder.Ring(0, 0.75f, -0.50f, 0.120f, 0.140f, 1.0f),
                new LoftBuilder.Ring(0, 0.76f, -0.36f, 0.145f, 0.160f, 1.0f),
                new LoftBuilder.Ring(0, 0.78f, -0.16f, 0.140f, 0.150f, 0.85f),
                new LoftBuilder.Ring(0, 0.76f, 0.04f, 0.170f, 0.210f, 1.05f),
                new LoftBuilder.Ring(0, 0.75f, 0.22f, 0.185f, 0.270f, 1.10f),
                new LoftBuilder.Ring(0, 0.78f, 0.36f, 0.175f, 0.260f, 1.05f),
                new LoftBuilder.Ring(0, 0.82f, 0.46f, 0.120f, 0.170f, 1.0f),
                new LoftBuilder.Ring(0, 0.84f, 0.52f, 0.010f, 0.010f, 1.0f)}, Seg, paint: (i, along, a, p) =>
            {
                // grizzled flanks, dark saddle, pale chest and belly
                Color c = Mix(grey, tan, Smooth(0.0f, 0.7f, Mathf.Abs(Mathf.Cos(a))) * 0.45f);
                // The saddle weight multiplies three ramps: Top(a) from 0.40 to 0.95, a rise with
                // z from −0.50 to −0.15, and a fall with z from 0.10 to 0.50. At z 0 both z ramps
                // are 1. At z 0.3 the falling ramp gives t = 0.5 and returns 0.5, halving the
                // saddle. Outside z −0.5..0.5 the weight is 0.
                c = Mix(c, saddle, Smooth(0.40f, 0.95f, Top(a)) * Smooth(-0.50f, -0.15f, p.z) * Smooth(0.50f, 0.10f, p.z) * 0.85f);
                // The cream is applied after the saddle. Since Top and Under are never both
                // positive, the two tints never act on the same angle.
                c = Mix(c, cream, Smooth(0.30f, 0.85f, Under(a)));
                return c;
            });
            m.Torso = t.ToMesh("wolf-torso");

            // Neck: angled forward from the shoulders.
            m.NeckPivot = new Vector3(0, 0.86f, 0.38f);
            // Before normalising, the length is √0.9929 ≈ 0.9964, so normalising changes the
            // direction's values only slightly.
            Vector3 nd = new Vector3(0, 0.52f, 0.85f).normalized;
            LoftBuilder n = new LoftBuilder();
            // The neck extends only 0.29 along nd, closing to a point there.
            n.Tube(new[] {
                new LoftBuilder.Ring(-nd * 0.14f, 0.170f, 0.240f, 1.0f),
                new LoftBuilder.Ring(Vector3.zero, 0.170f, 0.230f, 1.10f),
                new LoftBuilder.Ring(nd * 0.12f, 0.150f, 0.180f, 1.10f),
                new LoftBuilder.Ring(nd * 0.22f, 0.115f, 0.130f, 1.0f),
                new LoftBuilder.Ring(nd * 0.29f, 0.01f, 0.01f, 1.0f)}, Seg, (i, al, a, p) =>
                Mix(Mix(grey, saddle, Top(a) * 0.5f), cream, Smooth(0.25f, 0.85f, Under(a))));
            m.Neck = n.ToMesh("wolf-neck");

            // Head: long narrow snout, heavy jaw, wide alert ears.
            m.HeadPivot = nd * 0.24f;
            // The head pivot nd × 0.24 lies between the rings at 0.22 and 0.29 along the neck.
            m.NeckPitch = 8f;
            m.GrazePitch = 45f;
            m.HeadPitch = 10f;
            LoftBuilder h = new LoftBuilder();
            // Ahead of z 0.1, Under gets +0.3, which spreads the cream further up the muzzle. The
            // nose colour covers z 0.258 to 0.278, before the tip closes at 0.29.
            h.Tube(new[] {
                new LoftBuilder.Ring(0, 0.045f, -0.090f, 0.01f, 0.01f, 1.0f),
                new LoftBuilder.Ring(0, 0.045f, -0.050f, 0.090f, 0.085f, 1.0f),
                new LoftBuilder.Ring(0, 0.040f, 0.020f, 0.105f, 0.095f, 1.0f),
                new LoftBuilder.Ring(0, 0.020f, 0.090f, 0.080f, 0.072f, 0.9f),
                new LoftBuilder.Ring(0, -0.005f, 0.150f, 0.048f, 0.047f, 1.0f),
                new LoftBuilder.Ring(0, -0.015f, 0.230f, 0.035f, 0.035f, 1.0f),
                new LoftBuilder.Ring(0, -0.012f, 0.275f, 0.026f, 0.023f, 1.0f),
                new LoftBuilder.Ring(0, -0.012f, 0.290f, 0.01f, 0.01f, 1.0f)}, Seg, paint: (i, al, a, p) =>
                Mix(Mix(Mix(grey, saddle, Top(a) * 0.35f), cream, Smooth(0.0f, 0.6f, Under(a) + (p.z > 0.1f ? 0.3f : 0f))), nose, Smooth(0.258f, 0.278f, p.z)));
            Eyes(h, new Vector3(0, 0.065f, 0.085f), 0.013f, 0.052f);
            for (int side = -1; side <= 1; side += 2)
            {
                Vector3 ear = new Vector3(side * 0.055f, 0.115f, -0.015f);
                // The ear direction is mostly upward, with only 0.32 outward.
                Vector3 dir = new Vector3(side * 0.32f, 0.94f, -0.08f).normalized;
                h.Tube(new[] {
                    new LoftBuilder.Ring(ear, 0.040f, 0.018f, 1.0f),
                    new LoftBuilder.Ring(ear + dir * 0.045f, 0.038f, 0.016f, 1.0f),
                    new LoftBuilder.Ring(ear + dir * 0.09f, 0.022f, 0.011f, 1.0f),
                    new LoftBuilder.Ring(ear + dir * 0.125f, 0.003f, 0.003f, 1.0f)}, 10,
                    paint: (i, al, a, p) => Mix(saddle, grey, al * 0.7f), loop: false);
            }
            m.Head = h.ToMesh("wolf-head");

            // Tail: thick at the root, tapering, trailing, dark tip.
            m.TailPivot = new Vector3(0, 0.82f, -0.54f);
            LoftBuilder tl = new LoftBuilder();
            // Before normalising, the length is √0.9928 ≈ 0.9964. The tail trails down and back
            // along this direction.
            Vector3 td = new Vector3(0, -0.78f, -0.62f).normalized;
            // The small forward z offsets on the later rings curl the tail slightly towards its
            // tip. The dark tip blends in by position along the tail, from 0.72 to 0.95.
            tl.Tube(new[] {
                new LoftBuilder.Ring(0, 0.030f, 0.04f, 0.010f, 0.010f, 1.0f),
                new LoftBuilder.Ring(0, 0.00f, 0.00f, 0.045f, 0.045f, 1.0f),
                new LoftBuilder.Ring(td * 0.10f, 0.070f, 0.068f, 1.0f),
                new LoftBuilder.Ring(td * 0.22f, 0.090f, 0.085f, 1.0f),
                new LoftBuilder.Ring(td * 0.34f + new Vector3(0, 0, 0.01f), 0.085f, 0.080f, 1.0f),
                new LoftBuilder.Ring(td * 0.44f + new Vector3(0, 0, 0.03f), 0.055f, 0.055f, 1.0f),
                new LoftBuilder.Ring(td * 0.50f + new Vector3(0, 0, 0.04f), 0.01f, 0.01f, 1.0f)}, Seg,
                paint: (i, al, a, p) => Mix(Mix(grey, cream, Under(a) * 0.6f), C(28, 26, 24), Smooth(0.72f, 0.95f, al)),
                z: 3f, y: 2f);
            m.Tail = tl.ToMesh("wolf-tail");
            m.TailPitch = 0f;

            // The leg paint is a grey-tan mix that lightens towards cream, from 25% at the joint
            // to 60% at the far end.
            var wp = (LoftBuilder.Paint)((i, al, a, p) => Mix(Mix(grey, tan, 0.5f), cream, 0.25f + al * 0.35f));
            // Pad size for the two lower segments. Foot 1 on all six calls selects the pad rather
            // than toes.
            const float pad_ = 0.075f;
            m.FrontHip = new Vector3(0.095f, 0.72f, 0.28f);
            m.FrontUpper = 0.34f; m.FrontMid = 0.22f; m.FrontLower = 0.10f;
            m.HindHip = new Vector3(0.10f, 0.74f, -0.40f);
            m.HindUpper = 0.38f; m.HindMid = 0.25f; m.HindLower = 0.09f;
            m.UpperFront = Leg("wolf-uf", m.FrontUpper, 0.075f, 0.038f, 0.100f, 0.042f, wp, false, 1, pad, 0f);
            m.MidFront = Leg("wolf-mf", m.FrontMid, 0.035f, 0.030f, 0.040f, 0.034f, wp, false, 1, pad, 0f);
            m.LowerFront = Leg("wolf-lf", m.FrontLower, 0.032f, 0.028f, 0.036f, 0.032f, wp, true, 1, pad, pad_);
            m.UpperHind = Leg("wolf-uh", m.HindUpper, 0.090f, 0.036f, 0.160f, 0.050f, wp, false, 1, pad, 0f);
            m.MidHind = Leg("wolf-mh", m.HindMid, 0.034f, 0.030f, 0.046f, 0.034f, wp, false, 1, pad, 0f);
            m.LowerHind = Leg("wolf-lh", m.HindLower, 0.032f, 0.028f, 0.036f, 0.032f, wp, true, 1, pad, pad_);
            return m;
        }

        // ------------------------------------------------------------------ bear

        private static AnimalModel Bear()
        {
            Color brown = C(84, 58, 38), dark = C(50, 35, 25), tip = C(132, 101, 70);
            Color muzzle = C(140, 112, 82), nose = C(20, 16, 14);
            Color claw = C(36, 30, 26);

            // A grizzly: long body, broad rounded shoulders, heavy legs.
            var m = new AnimalModel { BodyLength = 2.20f, Lift = 0.13f };

            // One coat paint is shared by the torso and neck: lighter tips on top up to 45%,
            // darker underneath up to 65%.
            var coat = (LoftBuilder.Paint)((i, along, a, p) => Mix(Mix(brown, tip, Top(a) * 0.45f), dark, Under(a) * 0.65f));

            LoftBuilder t = new LoftBuilder();
            // The torso rings run from z −0.98 to 0.80. Its widest ring, 0.44 by 0.46, is the
            // largest of the four kinds.
            t.Tube(new[] {
                new LoftBuilder.Ring(0, 0.95f, -0.98f, 0.01f, 0.01f, 1.0f),
                new LoftBuilder.Ring(0, 0.95f, -0.82f, 0.32f, 0.36f, 1.0f),
                new LoftBuilder.Ring(0, 0.96f, -0.60f, 0.40f, 0.43f, 0.95f),
                new LoftBuilder.Ring(0, 0.96f, -0.30f, 0.43f, 0.44f, 0.92f),
                new LoftBuilder.Ring(0, 0.99f, 0.00f, 0.44f, 0.46f, 0.95f),
                new LoftBuilder.Ring(0, 1.06f, 0.28f, 0.43f, 0.52f, 1.0f),
                new LoftBuilder.Ring(0, 1.07f, 0.50f, 0.38f, 0.48f, 1.03f),
                new LoftBuilder.Ring(0, 1.03f, 0.68f, 0.30f, 0.38f, 1.0f),
                new LoftBuilder.Ring(0, 1.00f, 0.80f, 0.01f, 0.01f, 1.0f)}, Seg, paint: coat);
            m.Torso = t.ToMesh("bear-torso");

            // Neck: a thick hump ahead of the shoulders.
            m.NeckPivot = new Vector3(0, 1.02f, 0.64f);
            LoftBuilder n = new LoftBuilder();
            // The neck is a short, thick tube in local space about the pivot. It narrows from 0.32
            // by 0.38 to a point at z 0.30.
            n.Tube(new[] {
                new LoftBuilder.Ring(0, 0.03f, -0.16f, 0.32f, 0.38f, 1.0f),
                new LoftBuilder.Ring(0, 0.00f, 0.04f, 0.30f, 0.34f, 1.0f),
                new LoftBuilder.Ring(0, -0.04f, 0.20f, 0.24f, 0.26f, 1.0f),
                new LoftBuilder.Ring(0, -0.06f, 0.30f, 0.01f, 0.01f, 1.0f)}, Seg, coat);
            m.Neck = n.ToMesh("bear-neck");

            // Head: heavy jaws, small ears, dark nose, pale muzzle.
            m.HeadPivot = new Vector3(0, -0.05f, 0.26f);
            m.NeckPitch = 8f;
            m.GrazePitch = 40f;
            m.HeadPitch = 6f;
            LoftBuilder h = new LoftBuilder();
            // The head blends into a muzzle tone between z 0.17 and 0.26. That muzzle colour
            // itself turns to nose between 0.32 and 0.36, just before the tip at 0.37.
            h.Tube(new[] {
                new LoftBuilder.Ring(0, 0.070f, -0.120f, 0.01f, 0.01f, 1.0f),
                new LoftBuilder.Ring(0, 0.070f, -0.060f, 0.200f, 0.190f, 1.0f),
                new LoftBuilder.Ring(0, 0.060f, 0.050f, 0.215f, 0.200f, 1.0f),
                new LoftBuilder.Ring(0, 0.030f, 0.160f, 0.150f, 0.140f, 1.0f),
                new LoftBuilder.Ring(0, 0.000f, 0.250f, 0.095f, 0.090f, 1.0f),
                new LoftBuilder.Ring(0, -0.010f, 0.340f, 0.072f, 0.064f, 1.0f),
                new LoftBuilder.Ring(0, -0.010f, 0.370f, 0.010f, 0.010f, 1.0f)}, Seg, paint: (i, al, a, p) =>
                Mix(Mix(brown, tip, Top(a) * 0.35f), Mix(muzzle, nose, Smooth(0.32f, 0.36f, p.z)), Smooth(0.17f, 0.26f, p.z)));
            Eyes(h, new Vector3(0, 0.120f, 0.150f), 0.015f, 0.085f);
            // The ears are short stacks of rings rising from y 0.19 to 0.31 at about ±0.15 across,
            // painted solid dark.
            for (int side = -1; side <= 1; side += 2)
                h.Tube(new[] {
                    new LoftBuilder.Ring(side * 0.14f, 0.19f, -0.03f, 0.035f, 0.022f, 1.0f),
                    new LoftBuilder.Ring(side * 0.15f, 0.24f, -0.03f, 0.055f, 0.028f, 1.0f),
                    new LoftBuilder.Ring(side * 0.16f, 0.29f, -0.03f, 0.038f, 0.022f, 1.0f),
                    new LoftBuilder.Ring(side * 0.16f, 0.31f, -0.03f, 0.010f, 0.010f, 1.0f)}, 10,
                    paint: (i, al, a, p) => dark);
            m.Head = h.ToMesh("bear-head");

            m.TailPivot = new Vector3(0, 1.00f, -0.92f);
            LoftBuilder tl = new LoftBuilder();
            // The tail is a single ellipsoid rather than a tube. TailPitch is not assigned in this
            // builder, so it keeps AnimalModel's default.
            tl.Sphere(new Vector3(0, -0.020f, -0.03f), new Vector3(0.07f, 0.07f, 0.06f), 10, dark);
            m.Tail = tl.ToMesh("bear-tail");

            // The leg paint darkens from 30% to 80% dark along each segment.
            var bp = (LoftBuilder.Paint)((i, al, a, p) => Mix(brown, dark, 0.3f + al * 0.5f));
            m.FrontHip = new Vector3(0.25f, 0.80f, 0.46f);
            m.FrontUpper = 0.44f; m.FrontMid = 0.20f; m.FrontLower = 0.12f;
            m.HindHip = new Vector3(0.25f, 0.80f, -0.64f);
            m.HindUpper = 0.46f; m.HindMid = 0.20f; m.HindLower = 0.12f;
            m.UpperFront = Leg("bear-uf", m.FrontUpper, 0.20f, 0.13f, 0.24f, 0.14f, bp, false, 1, claw, 0f);
            m.MidFront = Leg("bear-mf", m.FrontMid, 0.125f, 0.11f, 0.135f, 0.12f, bp, false, 1, claw, 0f);
            // The bear passes the largest foot sizes: 0.17 front and 0.18 hind.
            m.LowerFront = Leg("bear-lf", m.FrontLower, 0.11f, 0.1f, 0.12f, 0.11f, bp, true, 1, claw, 0.17f);
            m.UpperHind = Leg("bear-uh", m.HindUpper, 0.23f, 0.13f, 0.30f, 0.14f, bp, false, 1, claw, 0f);
            m.MidHind = Leg("bear-mh", m.HindMid, 0.125f, 0.11f, 0.14f, 0.12f, bp, false, 1, claw, 0f);
            m.LowerHind = Leg("bear-lh", m.HindLower, 0.11f, 0.10f, 0.12f, 0.11f, bp, true, 1, claw, 0.18f);
            return m;
        }

        // ----------------------------------------------------------------- fur

        /// <summary>
        /// Shared fur textures for the animals: a grey albedo and a matching normal
        /// map, generated once and reused.
        /// </summary>
        public static void FurTextures(out Texture2D albedo, out Texture2D normal)
        {
            // Built lazily on the first call; every later call goes straight to the out
            // assignments.
            if (_furAlbedo == null)
            {
                // The texture side length. Each noise layer below spans a whole number of lattice
                // cells equal to its wrap period.
                const int n = 256;
                // Height field: fine fibres plus a low-frequency layer.
                var h = new float[n * n];
                for (int py = 0; py < n; py++)
                    for (int px = 0; px < n; px++)
                    {
                        // In the first fibre layer, px/4 over 256 pixels spans 64 cells and py/16
                        // spans 16, matching the wrap periods 64 and 16. The layer therefore tiles
                        // seamlessly, and its cells are 4 pixels wide by 16 tall, stretching the
                        // pattern along y. The second layer halves both cell sizes (128 by 32
                        // cells), again matching its periods.
                        float fibre = Noise(px / 4f, py / 16f, 64, 16, 1) * 0.55f + Noise(px / 2f, py / 8f, 128, 32, 2) * 0.25f;
                        // The plate layer uses 32-pixel cells, 8 by 8 across the texture, matching
                        // periods 8 and 8.
                        float plate = Noise(px / 32f, py / 32f, 8, 8, 3);
                        h[py * n + px] = fibre + plate * 0.35f - 0.10f;
                    }

                var albPix = new Color32[n * n];
                var nrmPix = new Color32[n * n];
                for (int py = 0; py < n; py++)
                    for (int px = 0; px < n; px++)
                    {
                        float v = h[py * n + px];
                        // Brightness centres on 188 and is scaled by 80: v = 0.5 gives 228. The
                        // clamp keeps the result within the byte range before the cast.
                        byte lum = (byte)Mathf.Clamp(188 + v * 80f, 0, 255);
                        albPix[py * n + px] = new Color32(lum, lum, lum, 255);

                        // Tangent-space normal from the height gradient (wrapping).
                        float dx = h[py * n + (px + 1) % n] - h[py * n + (px - 1 + n) % n];
                        float dy = h[((py + 1) % n) * n + px] - h[((py - 1 + n) % n) * n + px];
                        // Central differences give the slope. The x gradient is weighted 2.2 and
                        // the y gradient 0.8, so bumps across x tilt the normal more.
                        Vector3 nrm = new Vector3(-dx * 2.2f, -dy * 0.8f, 1f).normalized;
                        // Each component is mapped from −1..1 to 0..255. A flat spot (0, 0, 1)
                        // encodes as (127, 127, 255) after the cast truncates.
                        nrmPix[py * n + px] = new Color32(
                            (byte)(nrm.x * 127.5f + 127.5f), (byte)(nrm.y * 127.5f + 127.5f), (byte)(nrm.z * 127.5f + 127.5f), 255);
                    }

                // The albedo is created with mipmaps and linear set to false, so it is sampled as
                // sRGB. The normal map below sets linear to true, so its encoded vectors are not
                // gamma-converted.
                _furAlbedo = new Texture2D(n, n, TextureFormat.RGBA32, true, false) { name = "fur-albedo", wrapMode = TextureWrapMode.Repeat, anisoLevel = 2 };
                // Apply(true, true) builds the mipmaps and then releases the CPU-side copy. After
                // this, neither texture's pixels can be read or changed from script.
                _furAlbedo.SetPixels32(albPix); _furAlbedo.Apply(true, true);
                _furNormal = new Texture2D(n, n, TextureFormat.RGBA32, true, true) { name = "fur-normal", wrapMode = TextureWrapMode.Repeat, anisoLevel = 2 };
                _furNormal.SetPixels32(nrmPix); _furNormal.Apply(true, true);
            }
            // Every call hands out the same two shared texture instances.
            albedo = _furAlbedo;
            normal = _furNormal;
        }

        /// <summary>
        /// Value noise: it hashes the four lattice corners around (x, y) and blends them with eased
        /// weights. The lattice wraps every px cells in x and py cells in y. salt keeps layers that
        /// sample the same coordinates from producing the same pattern.
        /// </summary>
        private static float Noise(float x, float y, int px, int py, int salt)
        {
            float H(int a, int j)
            {
                // Wraps the index into 0..px−1, even for negative input. C#'s % keeps the sign, so
                // −1 % 64 is −1, and adding px gives 63.
                a %= px; if (a < 0) a += px;
                j %= py; if (j < 0) j += py;
                // The corner value comes from GroundMap's shared hash, with the wrapped indices
                // and salt folded into its two arguments.
                return GroundMap.Hash01(a * 7 + salt * 131, j * 13 - salt * 17);
            }
            int ix = Mathf.FloorToInt(x), iy = Mathf.FloorToInt(y);
            float fx = x - ix, fy = y - iy;
            // Smoothstep-eases both fractions so the blend has zero slope at cell edges and shows
            // no visible creases at lattice lines.
            fx = fx * fx * (3 - 2 * fx); fy = fy * fy * (3 - 2 * fy);
            float n00 = H(ix, iy), n10 = H(ix + 1, iy), n01 = H(ix, iy + 1), n11 = H(ix + 1, iy + 1);
            // Bilinear blend: first along x on the lower and upper rows, then between the two rows
            // by the eased y fraction.
            return Mathf.Lerp(Mathf.Lerp(n00, n10, fx), Mathf.Lerp(n01, n11, fx), fy);
        }
    }
}
