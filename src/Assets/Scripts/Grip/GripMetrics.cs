using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace GaldaLix.Client
{
    // The validator's ruler, and the debug HUD's numbers. For every one of the 15 hand parts it
    // answers: how deep does the best point of that capsule reach through the skinned mesh, and how
    // much empty space lies between them.
    //
    // Constants are inlined here rather than shared with HandGrip on purpose: a refactor of either
    // must not change what the other measures, so a disagreement between them stays visible.
    public static class GripMetrics
    {
        // Per mesh: its vertices, normals and weights, and the dominant bone of every vertex.
        private static readonly Dictionary<int, Binding> Bindings = new Dictionary<int, Binding>();

        private sealed class Binding
        {
            public int[] Bone; public Transform[] Bones;
            public Vector3[] V, N; public BoneWeight[] W;
        }

        public sealed class Result
        {
            public readonly float[] Gap = new float[15];
            public float Pen, Palm = float.MaxValue, Trigger = -1f;
            public string PenAt = "";
            public bool Valid;

            private static readonly string[] F = {"I", "M", "R", "L", "T"};

            public override string ToString()
            {
                var b = new StringBuilder();
                for (int f = 0; f < 5; f++)
                {
                    b.Append(F[f]);
                    for (int s = 0; s < 3; s++) b.Append(s == 0 ? " " : "/").Append(Mm(Gap[HandRig.Id(f, s)]));
                    b.Append("  ");
                }
                b.Append("palm ").Append(Mm(Palm));
                b.Append("  pen ").Append((Pen * 1000f).ToString("0.0"));
                if (PenAt.Length > 0) b.Append(" (").Append(PenAt).Append(')');
                if (Trigger >= 0f) b.Append("  trigger ").Append((Trigger * 1000f).ToString("0.0"));
                return b.ToString();
            }

            // Gaps of about 20 mm and more read as ">20".
            private static string Mm(float v) { return v > 0.0195f ? ">20" : (v * 1000f).ToString("0.0"); }
        }

        // The visible hand mesh that gets skinned this frame.
        public static SkinnedMeshRenderer SkinOf(HandRig h)
        {
            SkinnedMeshRenderer best = null;
            int bestN = -1;
            foreach (var sm in h.Hand.root.GetComponentsInChildren<SkinnedMeshRenderer>(false))
            {
                if (!sm.enabled || sm.sharedMesh == null || !sm.sharedMesh.isReadable) continue;
                if (sm.name.StartsWith("Shell")) continue;
                if (sm.name.Contains("LOD") && !sm.name.EndsWith("LOD0")) continue;   // never double-count
                if (System.Array.IndexOf(sm.bones, h.Hand) < 0) continue;
                if (sm.sharedMesh.vertexCount > bestN) { bestN = sm.sharedMesh.vertexCount; best = sm; }
            }
            return best;
        }

        /// `trigger` is optional; without it the result's Trigger stays -1.
        public static Result Measure(HandRig h, GripTarget g, Vector3? trigger, SkinnedMeshRenderer skin = null)
        {
            var r = new Result();
            for (int i = 0; i < 15; i++) r.Gap[i] = float.MaxValue;
            if (h == null || !h.Valid || g == null || !g.Valid) return r;
            skin = skin != null ? skin : SkinOf(h);
            if (skin == null) return r;
            g.Refresh();

            // Resolve each influence bone to a capsule once per mesh.
            var m = skin.sharedMesh;
            int key = m.GetInstanceID();
            if (!Bindings.TryGetValue(key, out var bind) || bind.Bones != skin.bones)
            {
                var w = m.boneWeights;
                bind = new Binding { Bone = new int[w.Length], Bones = skin.bones, V = m.vertices, N = m.normals, W = w };
                for (int i = 0; i < w.Length; i++) bind.Bone[i] = w[i].weight0 >= w[i].weight1 ? w[i].boneIndex0 : w[i].boneIndex1;
                Bindings[key] = bind;
            }
            var of = new int[bind.Bones.Length];
            for (int i = 0; i < of.Length; i++)
            {
                of[i] = -1;
                var b = bind.Bones[i];
                if (b == null) continue;
                if (b == h.Hand) { of[i] = 15; continue; }
                for (int p = 0; p < 15; p++) if (h.Bone[p] == b) { of[i] = p; break; }
                // Tip bones sit past the last segment; they count towards that distal segment.
                if (of[i] < 0) for (int p = 0; p < 15; p++)
                    if (b.parent == h.Bone[p] && h.Bone[p].name.Length > 0 && (p % 3) == 2) { of[i] = p; break; }
            }

            var mats = SkinMath.Matrices(skin);
            var verts = bind.V;
            var palmN = h.PalmNormalW;
            var along = h.AlongW;
            var across = h.AcrossW;
            float palmLen = h.PalmLengthW;

            // The thumb's gap also counts contact with the outer two segments of the first three
            // fingers; these capsules never count against the palm.
            var thumb = new GripTarget();
            for (int f = 0; f < 3; f++)
                for (int s = 1; s < 3; s++)
                {
                    int p = HandRig.Id(f, s);
                    thumb.Capsules.Add((h.A(p), h.B(p), h.GirthW(p)));
                }

            float gTrig = float.MaxValue;
            for (int i = 0; i < verts.Length && i < bind.Bone.Length; i++)
            {
                int b = bind.Bone[i];
                if (b < 0 || b >= of.Length) continue;
                int part = of[b];
                if (part < 0) continue;

                Vector3 p = SkinMath.Point(mats, bind.W[i], verts[i]);
                float gap = g.Distance(p, 0.03f);

                if (-gap > r.Pen) { r.Pen = -gap; r.PenAt = part == 15 ? "hand" : PartName[part]; }

                if (part == 15)
                {
                    // On the palm face itself.
                    var rel = p - h.Hand.position;
                    float u = Vector3.Dot(rel, along) / palmLen, v = Vector3.Dot(rel, across) / palmLen;
                    var n = SkinMath.Normal(mats, bind.W[i], bind.N[i]);
                    if (u > 0.30f && u < 1.02f && Mathf.Abs(v) < 0.55f && Vector3.Dot(rel, palmN) > 0f
                        && Vector3.Dot(n, palmN) > 0.45f)
                        r.Palm = Mathf.Min(r.Palm, gap);
                    continue;
                }

                float g2 = gap;
                if (part / 3 == 4) g2 = Mathf.Min(g2, thumb.Distance(p, 0.03f));
                if (g2 < r.Gap[part]) r.Gap[part] = g2;

                if (trigger.HasValue && part == HandRig.Id(0, 2))
                    gTrig = Mathf.Min(gTrig, Vector3.Distance(p, trigger.Value));
            }

            if (trigger.HasValue && gTrig < float.MaxValue) r.Trigger = gTrig;
            r.Valid = true;
            return r;
        }

        // The largest gap over the parts expected to touch: a trigger index finger is skipped, a
        // resting index counts only its middle segment, and the thumb counts only its tip.
        public static float WorstGap(Result r, in GripRequest req, out string which)
        {
            float worst = 0f; which = "";
            for (int f = 0; f < 5; f++) for (int s = 0; s < 3; s++)
            {
                int p = HandRig.Id(f, s);
                if (f == 0 && req.Index == IndexMode.Trigger) continue;
                if (f == 0 && req.Index == IndexMode.Rest && s != 1) continue;
                if (f == 4 && s == 0) continue;
                if (f == 4 && s != 2) continue;
                if (r.Gap[p] > worst) { worst = r.Gap[p]; which = PartName[p]; }
            }
            return worst;
        }

        private static readonly string[] PartName =
        {
            "Ip","Im","Id","Mp","Mm","Md","Rp","Rm","Rd","Lp","Lm","Ld","Tp","Tm","Td"
        };
    }
}
