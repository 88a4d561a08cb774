using System.Collections.Generic;
using UnityEngine;

namespace GaldaLix.Client
{
    // How a worn glove or boot wraps the body: a skin-tight copy of the hands (or feet) grown
    // out along the normals. Thick over the whole, TipThick at finger tips and toes, CuffThick
    // at the cuff's edge `Cuff` metres up the forearm or shin, Sole under the foot; Tile is the
    // texture's repeat in metres, OpenFingers leaves the outer finger segments bare.
    public sealed class WearShell
    {
        public bool Hands, OpenFingers;
        public float Thick = 0.004f, TipThick = 0.004f, CuffThick = 0.006f, Cuff = 0.05f, Sole, Tile = 0.15f;
    }

    // Builds WearShell meshes on an avatar's own skin, so they bend with its bones.
    public static class WearShells
    {
        static readonly Dictionary<(Material, bool), Material> Materials = new Dictionary<(Material, bool), Material>();

        // The gear's surface made for the character: a copy flagged for the view model's pass
        // when it dresses the first-person arms.
        public static Material CharacterMaterial(Material surface, bool viewModel)
        {
            if (surface == null) return null;
            if (Materials.TryGetValue((surface, viewModel), out var m) && m != null) return m;
            m = new Material(surface) { name = surface.name + (viewModel ? " (wear, view)" : " (wear)") };
            m.SetFloat("_ViewModel", viewModel ? 1f : 0f);
            return Materials[(surface, viewModel)] = m;
        }

        public static SkinnedMeshRenderer Attach(Transform root, Animator anim, string name, WearShell wrap)
        {
            if (root == null || anim == null || wrap == null) return null;
            SkinnedMeshRenderer body = null;
            foreach (var s in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (s.sharedMesh != null && s.sharedMesh.isReadable && !s.name.StartsWith("Shell")
                    && s.sharedMesh.boneWeights.Length == s.sharedMesh.vertexCount
                    && (body == null || s.sharedMesh.vertexCount > body.sharedMesh.vertexCount)) body = s;
            if (body == null) return null;

            // Which bones the shell covers, and the limb bone above each wrist or ankle whose
            // skin it covers up to the cuff.
            var covered = new Dictionary<Transform, float>();   // bone -> thickness
            var tips = new HashSet<Transform>();
            var limbs = new List<(Transform limb, Transform joint)>();
            Transform B(HumanBodyBones b) => anim.GetBoneTransform(b);
            void Cover(Transform t, float thick) { if (t != null) covered[t] = thick; }
            foreach (bool left in new[] { true, false })
            {
                if (wrap.Hands)
                {
                    Transform hand = B(left ? HumanBodyBones.LeftHand : HumanBodyBones.RightHand);
                    Cover(hand, wrap.Thick);
                    limbs.Add((B(left ? HumanBodyBones.LeftLowerArm : HumanBodyBones.RightLowerArm), hand));
                    int first = (int)(left ? HumanBodyBones.LeftThumbProximal : HumanBodyBones.RightThumbProximal);
                    for (int f = 0; f < 5; f++)
                        for (int k = 0; k < 3; k++)
                        {
                            Transform bone = B((HumanBodyBones)(first + f * 3 + k));
                            if (bone == null || (wrap.OpenFingers && k > 0)) continue;
                            Cover(bone, k == 2 ? wrap.TipThick : wrap.Thick);
                            if (k == 2) foreach (Transform c in bone) { Cover(c, wrap.TipThick); tips.Add(c); }
                        }
                }
                else
                {
                    Transform foot = B(left ? HumanBodyBones.LeftFoot : HumanBodyBones.RightFoot);
                    Cover(foot, wrap.Thick);
                    Transform toes = B(left ? HumanBodyBones.LeftToes : HumanBodyBones.RightToes);
                    Cover(toes, wrap.TipThick);
                    if (toes != null) tips.Add(toes);
                    limbs.Add((B(left ? HumanBodyBones.LeftLowerLeg : HumanBodyBones.RightLowerLeg), foot));
                }
            }

            Mesh src = body.sharedMesh;
            Transform[] bones = body.bones;
            Vector3[] v = src.vertices, n = src.normals;
            BoneWeight[] w = src.boneWeights;
            var mats = SkinMath.Matrices(body);
            float scale = Mathf.Max(1e-6f, body.transform.lossyScale.x);
            Vector3 down = body.transform.InverseTransformDirection(-root.up).normalized;
            var map = new int[v.Length];
            var verts = new List<Vector3>(); var norms = new List<Vector3>(); var uvs = new List<Vector2>(); var weights = new List<BoneWeight>();
            for (int i = 0; i < v.Length; i++)
            {
                map[i] = -1;
                Transform bone = w[i].boneIndex0 < bones.Length ? bones[w[i].boneIndex0] : null;
                if (bone == null) continue;
                float thick;
                if (!covered.TryGetValue(bone, out thick))
                {
                    // The forearm's or shin's skin, as far up as the cuff reaches; thicker at its edge.
                    thick = -1f;
                    Vector3 at = SkinMath.Point(mats, w[i], v[i]);
                    foreach (var (limb, joint) in limbs)
                    {
                        if (limb == null || joint == null || bone != limb) continue;
                        Vector3 up = (limb.position - joint.position).normalized;
                        float along = Vector3.Dot(at - joint.position, up);
                        if (along <= wrap.Cuff) thick = along > wrap.Cuff * 0.7f ? wrap.CuffThick : wrap.Thick;
                    }
                    if (thick < 0f) continue;
                }
                Vector3 normal = n.Length == v.Length ? n[i] : Vector3.zero;
                float grow = thick;
                // The sole: what faces down under the foot takes the sole's thickness.
                if (!wrap.Hands && wrap.Sole > 0f && Vector3.Dot(normal, down) > 0.5f && !tips.Contains(bone)) grow = Mathf.Max(grow, wrap.Sole);
                map[i] = verts.Count;
                verts.Add(v[i] + normal * (grow / scale));
                norms.Add(normal);
                Vector3 p = v[i] * scale;
                uvs.Add(new Vector2((p.x + p.z) / wrap.Tile, p.y / wrap.Tile));
                weights.Add(w[i]);
            }
            var tris = new List<int>();
            int[] t = src.triangles;
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                int a = map[t[i]], b = map[t[i + 1]], c = map[t[i + 2]];
                if (a < 0 || b < 0 || c < 0) continue;
                tris.Add(a); tris.Add(b); tris.Add(c);
            }
            if (tris.Count == 0) return null;

            var mesh = new Mesh { name = name };
            mesh.SetVertices(verts);
            mesh.SetNormals(norms);
            mesh.SetUVs(0, uvs);
            mesh.boneWeights = weights.ToArray();
            mesh.bindposes = src.bindposes;
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
            var go = new GameObject(name);
            go.transform.SetParent(body.transform.parent != null ? body.transform.parent : root, false);
            go.transform.localPosition = body.transform.localPosition;
            go.transform.localRotation = body.transform.localRotation;
            go.transform.localScale = body.transform.localScale;
            go.layer = body.gameObject.layer;
            var shell = go.AddComponent<SkinnedMeshRenderer>();
            shell.bones = bones;
            shell.rootBone = body.rootBone;
            shell.sharedMesh = mesh;
            return shell;
        }
    }
}
