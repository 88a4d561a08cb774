using UnityEngine;

namespace GaldaLix.Client
{
    // Per-layer far-cull caps. Cheap dense content disappears
    // well inside the fog instead of being drawn into it.
    public static class CullLayers
    {
        public const int Animals = 25;

        public static void Apply(Camera cam, bool mobile)
        {
            float[] d = new float[32];
            d[Animals] = mobile ? 85f : 150f;
            cam.layerCullDistances = d;
            cam.layerCullSpherical = true;
        }

        public static void Set(GameObject root, int layer)
        {
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = layer;
        }
    }
}
