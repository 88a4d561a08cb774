/*
 * Instantiates imported prefabs under a parent at a given local pose and normalises their
 * rendering settings. Place sets the transform and then calls Tune. Tune rewrites the first three
 * LOD thresholds from a Lods preset, sets any further levels to half the cull value, turns on
 * cross-fading and sets probe and occlusion flags on every child renderer. ToHeight gives the
 * uniform scale that fits a model's bounds to a target height.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace GaldaLix.Client
{
    /// <summary>LOD tuning + shared spawn for imported shared prefabs.</summary>
    public static class ModelSpawn
    {
        /// <summary>
        /// Unity's LODGroup expects transition heights that descend from level to level, so presets
        /// keep L1 &gt; L2 &gt; Cull.
        /// </summary>
        public struct Lods
        {
            public float L1, L2, Cull;
            public Lods(float l1, float l2, float cull){L1 = l1; L2 = l2; Cull = cull;}
        }

        // Screen-relative thresholds (fraction of screen height): LOD0 above L1, LOD1 above L2, LOD2 above Cull.
        public static readonly Lods TreeLods = new Lods(0.32f, 0.11f, 0.012f);
        public static readonly Lods RockLods = new Lods(0.22f, 0.07f, 0.008f);
        public static readonly Lods PropLods = new Lods(0.20f, 0.06f, 0.010f);
        public static readonly Lods SmallLods = new Lods(0.12f, 0.05f, 0.018f);

        public static GameObject Place(ModelEntry e, Transform parent, Vector3 localPos, Quaternion localRot,
            Vector3 scale, Lods lods, bool shadows = true)
        {
            // The local position, rotation and scale set next replace whatever the prefab carried.
            var go = Object.Instantiate(e.Prefab, parent, false);
            go.transform.localPosition = localPos;
            go.transform.localRotation = localRot;
            go.transform.localScale = scale;
            Tune(go, lods, shadows);
            return go;
        }

        /// <summary>Apply per-class LOD thresholds and renderer defaults (blended light and reflection probes, no dynamic occlusion).</summary>
        public static void Tune(GameObject go, Lods lods, bool shadows)
        {
            var lg = go.GetComponent<LODGroup>();
            if (lg != null)
            {
                var l = lg.GetLODs();
                // With fewer than three LOD levels the thresholds are left as imported, but
                // cross-fading is still switched on below.
                if (l.Length >= 3)
                {
                    l[0].screenRelativeTransitionHeight = lods.L1;
                    l[1].screenRelativeTransitionHeight = lods.L2;
                    l[2].screenRelativeTransitionHeight = lods.Cull;
                    for (int i = 3; i < l.Length; i++)
                        l[i].screenRelativeTransitionHeight = lods.Cull * 0.5f;
                    lg.SetLODs(l);
                }
                lg.fadeMode = LODFadeMode.CrossFade;
                lg.animateCrossFading = true;
                // LOD2 renders without shadows.
                if (l.Length >= 3)
                    foreach (var r in l[2].renderers)
                        if (r != null) r.shadowCastingMode = ShadowCastingMode.Off;
            }
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                // The shadows flag can only switch shadows off; passing true leaves the prefab's
                // own setting.
                if (!shadows) r.shadowCastingMode = ShadowCastingMode.Off;
                r.lightProbeUsage = LightProbeUsage.BlendProbes;
                r.reflectionProbeUsage = ReflectionProbeUsage.BlendProbes;
                r.allowOcclusionWhenDynamic = false;
            }
        }

        /// <summary>Uniform scale factor to fit model height.</summary>
        public static float ToHeight(ModelEntry e, float height)
        {
            // The 0.01 floor prevents division by zero for flat bounds; a model 2 tall fitted to 3
            // gets a scale of 1.5.
            return height / Mathf.Max(0.01f, e.Bounds.size.y);
        }
    }
}
