using UnityEngine;

namespace GaldaLix.Client
{
    /// <summary>
    /// A stash cache poses as its owner's grave: headstone, sunken plot and moss.
    /// Pure geometry — the caller lays it.
    /// </summary>
    public static class GraveModel
    {
        public static readonly Color32 Concrete = new Color32(150, 149, 143, 255);
        public static readonly Color32 Dark     = new Color32(104, 103, 98, 255);
        public static readonly Color32 Moss     = new Color32(78,  92,  52, 255);
        public static readonly Color32 Plate    = new Color32(58,  58,  56, 255);

        public static void Add(MeshBuilder b)
        {
            float w = 0.56f, h = 0.78f, t = 0.09f, mound = 0.08f, d = 0.26f;

            // Sunken plot — disturbed earth reads as a dig site.
            b.Box(new Vector3(0f, mound * 0.5f, 0f), new Vector3(w + 0.10f, mound, d), Dark);

            // Profile, starting at the bottom-left and going counter-clockwise:
            // two corners, straight side up to the shoulders, a half-ellipse top,
            // a one-corner left side, closed with the shoulder scallop.
            Vector2[] o = new Vector2[11];
            float shoulder = h - w * 0.32f;
            int n = 0;
            o[n++] = new Vector2(-w / 2, 0f);
            o[n++] = new Vector2(+w / 2, 0f);
            o[n++] = new Vector2(+w / 2, shoulder);
            for (int i = 1; i <= 7; i++)
            {
                float a = Mathf.PI * i / 8f;
                float x = Mathf.Cos(a) * (w / 2), y = shoulder + Mathf.Sin(a) * (h - shoulder);
                if (i >= 6) { x *= 0.86f; y -= 0.035f * (i - 7 + 2); }
                o[n++] = new Vector2(x, y);
            }
            o[n++] = new Vector2(-w / 2, shoulder - 0.06f);

            // The stone leans back, and its root sinks a little below the mound.
            Quaternion lean = Quaternion.Euler(-5f, 0f, 0f);
            Vector3 anchor = new Vector3(0f, mound - 0.010f, -0.02f);
            Vector3 P(Vector2 v, float z) { return anchor + lean * new Vector3(v.x, v.y, z); }

            for (int i = 1; i < n - 1; i++)
            {
                float z0 = -t / 2f, z1 = +t / 2f;
                b.Tri(P(o[0], z1), P(o[i], z1), P(o[i + 1], z1), Concrete);
                b.Tri(P(o[0], z0), P(o[i + 1], z0), P(o[i], z0), Concrete);
            }
            for (int i = 0; i < n; i++)
            {
                Vector2 a = o[i], bb = o[(i + 1) % n];
                b.Quad(P(a, -t / 2f), P(bb, -t / 2f), P(bb, +t / 2f), P(a, +t / 2f), Concrete);
            }

            // Raised slabs on the face: the dedication plate and its two lines.
            float face = t / 2f + 0.004f;
            Plaque(b, P(new Vector2(0f, h * 0.50f), face), lean, w * 0.62f, h * 0.26f, Plate);
            Plaque(b, P(new Vector2(0f, h * 0.55f), face + 0.002f), lean, w * 0.42f, 0.014f, Dark);
            Plaque(b, P(new Vector2(0f, h * 0.47f), face + 0.002f), lean, w * 0.32f, 0.012f, Dark);

            // Patches of moss at the foot and one creeping up the side.
            b.Box(new Vector3(-w * 0.28f, mound + 0.012f, d * 0.32f), new Vector3(0.16f, 0.024f, 0.07f), Moss);
            b.Box(new Vector3( w * 0.33f, mound + 0.010f, -d * 0.30f), new Vector3(0.11f, 0.02f, 0.06f), Moss);
            b.Box(new Vector3( w * 0.42f, mound * 0.6f, d * 0.5f + 0.004f), new Vector3(0.10f, mound * 0.7f, 0.01f), Moss);
        }

        private static void Plaque(MeshBuilder b, Vector3 centre, Quaternion tilt,
                                   float w, float h, Color32 c)
        {
            // A flat quad with a lip down each side and along the top, all riding along with the lean.
            Vector3 r = tilt * Vector3.right * (w / 2), u = tilt * Vector3.up * (h / 2), f = tilt * Vector3.forward * 0.004f;
            b.Quad(centre + r - u + f, centre + r + u + f, centre - r + u + f, centre - r - u + f, c);
            b.Quad(centre - r - u, centre - r - u + f, centre - r + u + f, centre - r + u, c);
            b.Quad(centre + r + u, centre + r + u + f, centre + r - u + f, centre + r - u, c);
            b.Quad(centre - r + u + f, centre + r + u + f, centre + r + u, centre - r + u, c);
        }
    }
}
