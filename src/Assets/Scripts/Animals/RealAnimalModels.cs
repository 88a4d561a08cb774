/*
 * Keeps a fixed table of bundled animal models, with the textures, animation clips, triangle
 * counts, graze tilt and neck bone of each, and decides whether they replace the procedural
 * bodies. The Enabled switch is resolved lazily from the command line and a saved pref, and it is
 * mirrored into AnimalHits.UseRealBodies whenever it is read for the first time or set. Get picks
 * a model by species and sex and returns null when the switch is off. Prefab and Materials load
 * resources on first request and cache the result by model Id in static dictionaries, so every
 * later caller for that Id gets the same objects.
 */
using System;
using System.Collections.Generic;
using GaldaLix.Shared;
using UnityEngine;

namespace GaldaLix.Client
{
    // Bundled animal models (Resources/RealAnimals/*) used in place of the procedural placeholder bodies.
    // Each model gets one cached material set that every individual shares; the "-procedural-animals"
    // command-line flag or the procedural pref switches back to the procedural bodies.
    public static class RealAnimalModels
    {
        /// <summary>
        /// PlayerPrefs key that stores the inverse of Enabled: 1 selects the procedural bodies and
        /// 0 (or a missing key) selects the real models.
        /// </summary>
        public const string ProceduralPref = "cinder.animals.procedural";
        /// <summary>
        /// Null until Enabled is first read or assigned; after that it holds the switch for the
        /// rest of the session.
        /// </summary>
        static bool? _enabled;
        public static bool Enabled
        {
            get
            {
                if (_enabled == null)
                {
                    // The flag only counts if it appears as a whole argument; it is checked just
                    // once, on the first read.
                    bool on = Array.IndexOf(Environment.GetCommandLineArgs(), "-procedural-animals") >= 0;
                    // Any exception from PlayerPrefs is swallowed, which leaves the decision to
                    // the command-line flag alone.
                    try { on |= PlayerPrefs.GetInt(ProceduralPref, 0) == 1; } catch { }
                    // The flag or the pref turns procedural mode on, which turns this switch off,
                    // so either one is enough to disable the real models.
                    _enabled = !on;
                    // AnimalHits is synced here as well as in the setter, so both flags agree from
                    // the first read onward.
                    AnimalHits.UseRealBodies = !on;
                }
                return _enabled.Value;
            }
            set
            {
                // Once assigned, the command-line flag is never consulted again for this session.
                _enabled = value;
                AnimalHits.UseRealBodies = value;
                // Persists the inverse, so assigning true writes 0 and clears a saved procedural
                // choice for later runs.
                try { PlayerPrefs.SetInt(ProceduralPref, value ? 0 : 1); } catch { }
            }
        }

        public sealed class Tex
        {
            public readonly string Albedo;
            public readonly string Normal;
            public readonly bool NoHit;
            public Tex(string albedo, string normal, bool noHit = false)
            {
                Albedo = albedo;
                Normal = normal;
                NoHit = noHit;
            }
        }

        public sealed class Clip
        {
            public readonly string Name;
            public readonly bool Loop;
            public readonly float Length;
            /// <summary>
            /// For example, the deer_m "walk" clip has Length 30/30 = 1 and Speed 1.551, while
            /// "idle" has Speed 0.
            /// </summary>
            public readonly float Speed; // root speed while the clip plays; 0 = stationary
            public Clip(string name, bool loop, float length, float speed)
            {
                Name = name;
                Loop = loop;
                Length = length;
                Speed = speed;
            }
        }

        /// <summary>
        /// Every field except Tint and Smoothness is fixed at construction. Tint and Smoothness are
        /// read by Materials when it builds the cached set, so changing them later has no effect on
        /// materials that have already been built.
        /// </summary>
        public sealed class Model
        {
            public readonly string Id;
            public readonly AnimalKind Kind;
            public readonly bool Male;
            public readonly float SourceScale;
            public readonly Tex[] Textures;
            public readonly Clip[] Clips;
            public readonly int[] Tris;
            public readonly float GrazeTilt;
            public readonly string Neck;
            public Color Tint = Color.white;
            public float Smoothness = 0.06f;

            public Model(string id, AnimalKind kind, bool male, float scale, Tex[] tex, Clip[] clips, int[] tris,
                float grazeTilt, string neck)
            {
                Id = id;
                Kind = kind;
                Male = male;
                SourceScale = scale;
                Textures = tex;
                Clips = clips;
                Tris = tris;
                GrazeTilt = grazeTilt;
                Neck = neck;
            }

            /// <summary>
            /// Linear search that returns the first clip whose name matches exactly, or null. For
            /// example, wolf.Find("eat") returns null because the wolf table has no "eat" clip.
            /// </summary>
            public Clip Find(string name)
            {
                foreach (Clip c in Clips)
                    if (c.Name == name) return c;
                return null;
            }
        }

        /// <summary>
        /// Keyed by Model.Id and filled by Prefab; a null result from Resources.Load is stored too,
        /// so a missing prefab is not looked up again.
        /// </summary>
        static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();
        /// <summary>
        /// Keyed by Model.Id and filled by Materials; entries are never removed or rebuilt.
        /// </summary>
        static readonly Dictionary<string, Material[]> Mats = new Dictionary<string, Material[]>();

        /// <summary>
        /// Order matters to Get: within a species, the first entry is the fallback when the
        /// requested sex is absent.
        /// </summary>
        static readonly Model[] Models =
        {
            new Model("deer_m", AnimalKind.Deer, true, 0.9233f, new[]
            {
                new Tex("deer_m_0_albedo", "deer_m_0_normal", true),
                new Tex("deer_m_1_albedo", "deer_m_1_normal"),
                new Tex("deer_m_2_albedo", "deer_m_2_normal"),
                new Tex("deer_m_3_albedo", null),
            }, new[]
            {
                new Clip("idle", true, 5.3333f, 0f),
                new Clip("eat", true, 10.6667f, 0f),
                new Clip("walk", true, 30.0f / 30f, 1.551f),
                new Clip("walkslow", true, 40.0f / 30f, 1.086f),
                new Clip("trot", true, 18.0f / 30f, 7.238f),
                new Clip("run", true, 12.0f / 30f, 11.633f),
                new Clip("sprint", true, 10.0f / 30f, 15.511f),
                new Clip("hit", false, 55.0f / 30f, 0f),
                new Clip("death", false, 45.0f / 30f, 0.775f),
                new Clip("liedown", false, 83.0f / 30f, 0f),
                new Clip("lying", true, 5.3333f, 0f),
                new Clip("getup", false, 94.0f / 30f, 0f),
                new Clip("jump", false, 56.0f / 30f, 1.481f),
                new Clip("turnl", false, 55.0f / 30f, 0f),
                new Clip("turnr", false, 55.0f / 30f, 0f),
            }, new[] { 7886, 3943, 1734 }, 0f, "RigNeck1_019"),
            new Model("deer_f", AnimalKind.Deer, false, 0.9313f, new[]
            {
                new Tex("deer_f_0_albedo", null),
                new Tex("deer_f_1_albedo", null),
                new Tex("deer_f_2_albedo", null),
            }, new[]
            {
                new Clip("idle", true, 5.3333f, 0f),
                new Clip("eat", true, 10.6667f, 0f),
                new Clip("walk", true, 30.0f / 30f, 1.565f),
                new Clip("walkslow", true, 40.0f / 30f, 1.095f),
                new Clip("trot", true, 18.0f / 30f, 7.301f),
                new Clip("run", true, 12.0f / 30f, 11.734f),
                new Clip("sprint", true, 10.0f / 30f, 15.646f),
                new Clip("hit", false, 55.0f / 30f, 0f),
                new Clip("death", false, 45.0f / 30f, 0.781f),
                new Clip("liedown", false, 83.0f / 30f, 0f),
                new Clip("lying", true, 5.3333f, 0f),
                new Clip("getup", false, 94.0f / 30f, 0f),
                new Clip("jump", false, 56.0f / 30f, 1.494f),
                new Clip("turnl", false, 55.0f / 30f, 0f),
                new Clip("turnr", false, 55.0f / 30f, 0f),
            }, new[] { 5216, 2608, 1147 }, 0f, "RigNeck1_019"),
            new Model("bear", AnimalKind.Bear, true, 0.7802f, new[]
            {
                new Tex("bear_0_albedo", null),
                new Tex("bear_1_albedo", "bear_1_normal"),
                new Tex("bear_2_albedo", "bear_2_normal"),
            }, new[]
            {
                new Clip("idle", true, 3.3333f, 0f),
                new Clip("eat", true, 7.3333f, 0f),
                new Clip("walk", true, 1.6667f, 0.819f),
                new Clip("walkslow", true, 2.6667f, 0.384f),
                new Clip("trot", true, 0.6667f, 3.841f),
                new Clip("run", true, 0.5333f, 6.401f),
                new Clip("sprint", true, 0.4667f, 10.974f),
                new Clip("hit", false, 86.0f / 30f, 0f),
                new Clip("death", false, 40.0f / 30f, 0.704f),
                new Clip("liedown", false, 90.0f / 30f, 0.312f),
                new Clip("lying", true, 4.1667f, 0f),
                new Clip("getup", false, 120.0f / 30f, 0.234f),
                new Clip("turnl", false, 80.0f / 30f, 0.007f),
                new Clip("turnr", false, 80.0f / 30f, 0.017f),
                new Clip("idle2", true, 6.0f / 0.9f, 0f),
                new Clip("attack", false, 120.0f / 30f, 0f),
                new Clip("attack2", false, 55.0f / 30f, 4.659f),
                new Clip("angry", true, 4.0f, 0f),
                new Clip("rear", true, 5.0f, 0f),
            }, new[] { 7508, 3754, 1651 }, 0f, "RigNeck1_019"),
            new Model("wolf", AnimalKind.Wolf, true, 1.3322f, new[]
            {
                new Tex("wolf_0_albedo", "wolf_0_normal"),
            }, new[]
            {
                new Clip("idle", true, 21.5417f, 0f),
                new Clip("walk", true, 1.625f, 1.55f),
                new Clip("run", true, 0.7917f, 6.4f),
                new Clip("attack", false, 1.75f, 0f),
                new Clip("attack2", false, 1.75f, 0f),
                new Clip("hit", false, 0.5833f, 0f),
                new Clip("death", false, 3.2917f, 0.146f),
                new Clip("jump", false, 1.4583f, 0f),
                new Clip("sitdown", false, 3.0417f, 0.017f),
                new Clip("sitting", true, 9.875f, 0f),
                new Clip("howl", false, 3.9583f, 0f),
            }, new[] { 17688, 8844, 3891 }, 38f, "Neck"),
            new Model("boar", AnimalKind.Boar, true, 0.7046f, new[]
            {
                new Tex("boar_0_albedo", "boar_0_normal"),
            }, new[]
            {
                new Clip("idle", true, 8f, 0f),
                new Clip("walk", true, 1.0667f, 1.3f),
                new Clip("run", true, 0.6f, 7f),
                new Clip("attack", false, 1.5f, 0f),
                new Clip("attack2", false, 1.5f, 0f),
                new Clip("hit", false, 1f, 0f),
                new Clip("death", false, 2.6f, 0.235f),
                new Clip("jump", false, 1.3333f, 0.299f),
            }, new[] { 12454, 6226, 2739 }, 28f, "Neck"),
        };

        /// <summary>
        /// Runs before the class is first used, so Materials always sees these tints. Wolf and boar
        /// keep the default white tint.
        /// </summary>
        static RealAnimalModels()
        {
            foreach (Model m in Models)
            {
                if (m.Id == "deer_f")
                    m.Tint = new Color(1.32f, 1.12f, 0.95f);
                else if (m.Id == "deer_m")
                    m.Tint = new Color(0.97f, 0.93f, 0.9f);
                else if (m.Id == "bear")
                    m.Tint = new Color(1.08f, 1.02f, 0.96f);
            }
        }

        // Variant selection: the model of the requested sex, else the first model of the species.
        public static Model Get(AnimalKind kind, bool male)
        {
            // While the switch is off, callers get null and keep using the procedural body.
            if (!Enabled) return null;
            Model fallback = null;
            foreach (Model m in Models)
            {
                if (m.Kind != kind) continue;
                // An exact sex match wins as soon as it is found. For example, Get(Deer, false)
                // passes deer_m (remembered as fallback) and returns deer_f.
                if (m.Male == male) return m;
                // Only the first species match is kept. For example, Get(Wolf, false) finds no
                // female and returns the male wolf.
                fallback = fallback ?? m;
            }
            // Null when no model of that kind exists in the table.
            return fallback;
        }

        /// <summary>
        /// Exposes the whole table regardless of Enabled.
        /// </summary>
        public static IEnumerable<Model> All { get { return Models; } }
        public static GameObject Prefab(Model m)
        {
            GameObject go;
            if (!Prefabs.TryGetValue(m.Id, out go))
            {
                // Resource path is "RealAnimals/" plus the model Id, e.g. "RealAnimals/bear".
                go = Resources.Load<GameObject>("RealAnimals/" + m.Id);
                Prefabs[m.Id] = go;
            }
            return go;
        }

        // One cached material set per model, shared by every individual of it.
        public static Material[] Materials(Model m, Material baseMaterial)
        {
            Material[] cached;
            // The first call fixes the set for this Id: a later call with a different
            // baseMaterial, or after a quality tier change, still returns the cached materials.
            if (Mats.TryGetValue(m.Id, out cached)) return cached;
            // Read only when the set is first built for a model.
            bool cheap = MobileQuality.Current == MobileQuality.Tier.Low; // low tier skips normal maps
            // One material per Tex entry, in the same order as Model.Textures.
            cached = new Material[m.Textures.Length];
            for (int i = 0; i < cached.Length; i++)
            {
                Tex t = m.Textures[i];
                // Each material is a copy of baseMaterial, named after the Id and index, e.g.
                // "bear 1", with GPU instancing enabled.
                Material mat = new Material(baseMaterial) { name = m.Id + " " + i, enableInstancing = true };
                // A Tex with a null albedo name gets a null base map instead of a load attempt.
                Texture2D albedo = t.Albedo != null ? Resources.Load<Texture2D>("RealAnimals/Tex/" + t.Albedo) : null;
                // Normal map is null when the entry has none or the tier is Low. For example,
                // bear_1_normal is skipped on Low, and deer_f never has one.
                Texture2D normal = (t.Normal != null && !cheap)
                    ? Resources.Load<Texture2D>("RealAnimals/Tex/" + t.Normal) : null;
                // Both maps are always assigned, even as null, so no texture inherited from
                // baseMaterial carries over.
                mat.SetTexture("_BaseMap", albedo);
                mat.SetTexture("_BumpMap", normal);
                // Bump strength follows whether a normal map was actually loaded, so it falls to 0
                // when the load fails or is skipped.
                if (mat.HasProperty("_BumpScale")) mat.SetFloat("_BumpScale", normal != null ? 1.0f : 0f);
                // These optional properties are touched only when the shader of baseMaterial
                // declares them.
                if (mat.HasProperty("_MaskMap")) mat.SetTexture("_MaskMap", null);
                // Applies the per-model tint from the static constructor, or white for models it
                // does not list.
                mat.SetColor("_BaseColor", m.Tint);
                if (mat.HasProperty("_VertexColor")) mat.SetFloat("_VertexColor", 0f);
                mat.SetFloat("_Smoothness", m.Smoothness);
                mat.SetFloat("_Metallic", 0f);
                mat.SetTextureScale("_BaseMap", Vector2.one);
                cached[i] = mat;
            }
            // Stored only after every slot is filled, so a partly built set is never returned from
            // the cache.
            Mats[m.Id] = cached;
            return cached;
        }

        // The upper bone of each leg (left front, right front, left back, right back); null for unknown models.
        public static string[] LegRoots(string id)
        {
            // Each call returns a new array in the order left front, right front, left back, right
            // back. The two deer share one set of bone names, and the bear set differs from it
            // only in the right front bone.
            switch (id)
            {
                case "deer_m":
                case "deer_f":
                    return new[] { "RigLFLeg1_015", "RigRFLeg1_031", "RigLBLeg1_03", "RigRBLeg1_07" };
                case "bear":
                    return new[] { "RigLFLeg1_015", "RigRFLeg1_030", "RigLBLeg1_03", "RigRBLeg1_07" };
                case "wolf":
                    return new[] { "LegFront1.L", "LegFront1.R", "LegBack1.L", "LegBack1.R" };
                case "boar":
                    return new[] { "LeftFrontUpperLeg", "RightFrontUpperLeg", "LeftRearUpperLeg", "RightRearUpperLeg" };
                // Covers any Id not in the model table, so callers must handle null.
                default:
                    return null;
            }
        }
    }
}
