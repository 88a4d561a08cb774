namespace GaldaLix.Client
{
    using UnityEngine;

    /// <summary>A sack as one mesh: a body of cloth, its rim gathered to a knot with a rope ring and two hanging ends.</summary>
    public static class SackModel
    {
        /// <summary>Vertex rings bottom-up: radius fraction and height fraction of each.</summary>
        private static readonly Vector2[] Profile =
        {
            new(0f, 0f), new(0.70f, 0.01f), new(0.95f, 0.10f), new(1.00f, 0.26f), new(0.94f, 0.44f),
            new(0.76f, 0.60f), new(0.48f, 0.74f), new(0.24f, 0.83f), new(0.17f, 0.87f), new(0.26f, 0.95f),
            new(0.30f, 1.00f), new(0f, 0.98f),
        };

        public static void Add(MeshBuilder b, float belly, float height, Color32 cloth, Color32 rope, int seed)
        {
            const int Slices = 14;
            var ring = new Vector3[Profile.Length][];
            for (int i = 0; i < Profile.Length; i++)
            {
                ring[i] = new Vector3[Slices];
                for (int s = 0; s < Slices; s++)
                {
                    float a = s * Mathf.PI * 2f / Slices;
                    float bulge = 1f + 0.07f * Mathf.Sin(a * 2f + seed) + 0.05f * Mathf.Sin(a * 3f + seed * 1.7f + i);
                    float r = Profile[i].x * belly * (i < 8 ? bulge : 1f);
                    float y = Profile[i].y * height;
                    // The upper rings lean sideways, more the higher they sit.
                    float lean = i >= 5 ? (Profile[i].y - 0.55f) * 0.18f * height : 0f;
                    ring[i][s] = new Vector3(Mathf.Sin(a) * r * (i < 8 ? 1.08f : 1f) + lean, y, Mathf.Cos(a) * r * (i < 8 ? 0.94f : 1f));
                }
            }

            for (int i = 0; i + 1 < ring.Length; i++)
                for (int s = 0; s < Slices; s++)
                {
                    int n = (s + 1) % Slices;
                    b.Tri(ring[i][s], ring[i + 1][n], ring[i + 1][s], cloth);
                    b.Tri(ring[i][s], ring[i][n], ring[i + 1][n], cloth);
                }

            // The rim: one ring of rope where the cloth is drawn nearly shut, with two lengths of it hanging off.
            Vector3 top = Vector3.zero;
            foreach (var v in ring[8]) top += v; top /= Slices;
            float r8 = Profile[8].x * belly;
            b.Cylinder(top + Vector3.down * 0.022f, r8 + 0.018f, r8 + 0.018f, 0.04f, 10, rope);
            b.Beam(top + new Vector3(r8, 0, 0.01f), top + new Vector3(r8 + 0.05f, -0.09f, 0.04f), 0.022f, 0.022f, rope);
            b.Beam(top + new Vector3(r8, 0, -0.01f), top + new Vector3(r8 + 0.02f, -0.10f, -0.05f), 0.022f, 0.022f, rope);
        }
    }
}
