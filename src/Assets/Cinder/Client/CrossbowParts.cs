using System.Collections.Generic;
using UnityEngine;

namespace GaldaLix.Client
{
    // The crossbow's string, when not spanned, is drawn as up to three span cylinders
    // between the slide's tips and the pull point. Parts are cached per root.
    public static class CrossbowParts
    {
        private static readonly Dictionary<Transform, Parts> Cache = new Dictionary<Transform, Parts>();
        private static readonly Dictionary<Material, Material> StringMats = new Dictionary<Material, Material>();

        public enum StringState
        {
            Spanned,  // the model's own slide shows, no spans
            Slack,    // two spans meeting midway between the tips
            Pulled
        }

        // The parts live under the Slide's parent.
        public static Transform RootOf(Transform held)
        {
            Transform slide = held != null ? WeaponModels.FindPart(held, "Slide") : null;
            return slide != null ? slide.parent : null;
        }

        private static Parts Get(Transform root)
        {
            if (root == null) return null;
            if (Cache.TryGetValue(root, out Parts found) && found.Slide != null) return found;
            // Held crossbows come and go; keep the cache to what's alive.
            if (Cache.Count > 64)
            {
                List<Transform> dead = new List<Transform>();
                foreach (Transform key in Cache.Keys) if (key == null) dead.Add(key);
                foreach (Transform key in dead) Cache.Remove(key);
            }
            Parts p = new Parts { Slide = root.Find("Slide"), Extra = root.Find("Extra"), Mag = root.Find("Mag") };
            if (p.Slide == null) return null;  // not a crossbow-shaped root; don't cache it
            if (p.Mag != null)
            {
                p.MagRestPos = p.Mag.localPosition;
                p.MagRestRot = p.Mag.localRotation;
            }
            // The span anchors are the two outermost front corners of the slide mesh, in the
            // root's coordinate space: transform vertices through the model's renderer (the parent
            // chain can carry scale). LOD1 renderers are skipped.
            MeshRenderer smr = null;
            foreach (MeshRenderer r in p.Slide.GetComponentsInChildren<MeshRenderer>(true))
                if (!r.name.EndsWith("_LOD1")) { smr = r; break; }
            MeshFilter smf = smr != null ? smr.GetComponent<MeshFilter>() : null;
            if (smf != null && smf.sharedMesh != null)
            {
                Bounds b = smf.sharedMesh.bounds;
                Vector3 best = Vector3.zero, second = Vector3.zero;
                float bestZ = float.MinValue;
                for (int i = 0; i < 4; i++)
                {
                    Vector3 local = new Vector3((i & 1) == 0 ? b.min.x : b.max.x, b.center.y, (i & 2) == 0 ? b.min.z : b.max.z);
                    Vector3 p4 = root.InverseTransformPoint(smf.transform.TransformPoint(local));
                    if (p4.z > bestZ + 0.0001f) { bestZ = p4.z; best = p4; second = p4; }
                    else if (Mathf.Abs(p4.z - bestZ) <= 0.0001f)
                    {
                        if (p4.x < best.x) best = p4;
                        if (p4.x > second.x) second = p4;
                    }
                }
                p.TipA = best;
                p.TipB = second;
                // The model's thickness sets the span diameter, relative to 0.0034 units.
                float thick = Mathf.Abs(root.InverseTransformVector(smf.transform.TransformVector(new Vector3(0f, b.size.y, 0f))).y);
                p.Thick = Mathf.Clamp(thick / 0.0034f, 1f, 4f);
            }
            else
            {
                // No Slide mesh: fall back to fixed tips.
                p.TipA = new Vector3(-0.29f, 0.03f, 0.29f);
                p.TipB = new Vector3(0.29f, 0.03f, 0.29f);
            }

            p.Pull = new GameObject("Part_StringPull").transform;
            p.Pull.SetParent(root, false);
            Material sharedString = StringMaterial(smr != null ? smr.sharedMaterial : null);
            p.SpanA = Span(p.Pull, "A", sharedString, smr);
            p.SpanB = Span(p.Pull, "B", sharedString, smr);
            p.SpanC = Span(p.Pull, "C", sharedString, smr);
            p.Pull.gameObject.SetActive(false);
            Cache[root] = p;
            return p;
        }

        private static Material StringMaterial(Material model)
        {
            if (model == null || !model.name.StartsWith("real_")) return model;
            if (StringMats.TryGetValue(model, out Material found) && found != null) return found;

            found = new Material(model) { name = model.name + " string" };
            if (found.HasProperty("_BaseMap")) found.SetTexture("_BaseMap", null);
            if (found.HasProperty("_MaskMap")) found.SetTexture("_MaskMap", null);
            if (found.HasProperty("_BumpMap")) found.SetTexture("_BumpMap", null);
            if (found.HasProperty("_BaseColor")) found.SetColor("_BaseColor", new Color(0.55f, 0.10f, 0.08f));
            if (found.HasProperty("_Metallic")) found.SetFloat("_Metallic", 0f);
            if (found.HasProperty("_Smoothness")) found.SetFloat("_Smoothness", 0.25f);
            return StringMats[model] = found;
        }

        private static Transform Span(Transform parent, string name, Material mat, Renderer like)
        {
            GameObject go = new GameObject("Part_StringPull" + name);
            go.transform.SetParent(parent, false);
            go.layer = like != null ? like.gameObject.layer : parent.gameObject.layer;
            go.AddComponent<MeshFilter>().sharedMesh = WeaponModels.UnitString;
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            if (like != null)
            {
                mr.shadowCastingMode = like.shadowCastingMode;
                mr.receiveShadows = like.receiveShadows;
            }
            return go.transform;
        }

        public static void String(Transform root, StringState state, Vector3 fingers)
        {
            String(root, state, fingers, null);
        }

        // `left` is where the hand is; `right` (two-hand pulls) gives the inner
        // string its own end, so the apex opens into a V between the hands.
        public static void String(Transform root, StringState state, Vector3 left, Vector3? right)
        {
            Parts p = Get(root);
            if (p == null) return;
            Show(p.Slide, state == StringState.Spanned);
            Show(p.Extra, false);
            Show(p.Pull, state != StringState.Spanned);
            if (state == StringState.Spanned) return;
            bool v = state == StringState.Pulled && right.HasValue;
            Show(p.SpanC, v);
            // Pulled spans meet at the hands; slack ones midway between the tips.
            Vector3 pullA = state == StringState.Pulled ? root.InverseTransformPoint(left) : (p.TipA + p.TipB) * 0.5f;
            Vector3 pullB = v ? root.InverseTransformPoint(right.Value) : pullA;
            // The spans don't cross: the nearer string end owns the near limb.
            if (v && pullA.x > pullB.x) { Vector3 t = pullA; pullA = pullB; pullB = t; }
            Place(p.SpanA, p.TipA, pullA, p.Thick);
            Place(p.SpanB, p.TipB, pullB, p.Thick);
            if (v) Place(p.SpanC, pullA, pullB, p.Thick);
        }

        public static void Bolt(Transform root, bool onRail, Pose? inHand)
        {
            Parts p = Get(root);
            if (p == null || p.Mag == null) return;
            Show(p.Mag, onRail || inHand.HasValue);
            if (inHand.HasValue)
            {
                p.Mag.SetPositionAndRotation(inHand.Value.position, inHand.Value.rotation);
            }
            else
            {
                p.Mag.localPosition = p.MagRestPos;
                p.Mag.localRotation = p.MagRestRot;
            }
        }

        public static bool BoltRest(Transform root, out Pose rest)
        {
            rest = default;
            Parts p = Get(root);
            if (p == null || p.Mag == null) return false;
            Transform parent = p.Mag.parent;
            rest = new Pose(parent.TransformPoint(p.MagRestPos), parent.rotation * p.MagRestRot);
            return true;
        }

        private static void Show(Transform t, bool on)
        {
            if (t != null && t.gameObject.activeSelf != on) t.gameObject.SetActive(on);
        }

        private static void Place(Transform span, Vector3 a, Vector3 b, float thick)
        {
            Vector3 delta = b - a;
            span.localPosition = a;
            // Degenerate span (pull at the anchor point): ride local forward.
            span.localRotation = Quaternion.LookRotation(delta.sqrMagnitude > 1e-8f ? delta : Vector3.forward, Vector3.up);
            span.localScale = new Vector3(thick, thick, delta.magnitude);
        }

        private sealed class Parts
        {
            public Transform Slide, Extra, Mag, Pull, SpanA, SpanB, SpanC;
            public Vector3 TipA, TipB;
            public float Thick = 1.06f;
            public Vector3 MagRestPos;
            public Quaternion MagRestRot;
        }
    }
}
