using UnityEngine;

namespace GaldaLix.Client
{
    /// <summary>
    /// Vertex-in-world math for a skinned mesh, for measurements that must start
    /// from the posed shape rather than the rest pose. Pure functions.
    /// </summary>
    public static class SkinMath
    {
        /// <summary>The skinning matrix of every bone: bone to world times its bind pose;
        /// a missing bone falls back to the renderer's own transform.</summary>
        public static Matrix4x4[] Matrices(SkinnedMeshRenderer r)
        {
            Transform[] bones = r.bones;
            Matrix4x4[] bp = r.sharedMesh.bindposes, m = new Matrix4x4[bones.Length];
            for (int i = 0; i < m.Length; i++)
                m[i] = bones[i] != null && i < bp.Length ? bones[i].localToWorldMatrix * bp[i]
                                                          : r.transform.localToWorldMatrix;
            return m;
        }

        /// <summary>A vertex skinned by the weighted blend of its bones.</summary>
        public static Vector3 Point(Matrix4x4[] m, in BoneWeight w, Vector3 v) =>
            m[w.boneIndex0].MultiplyPoint3x4(v) * w.weight0 + m[w.boneIndex1].MultiplyPoint3x4(v) * w.weight1 +
            m[w.boneIndex2].MultiplyPoint3x4(v) * w.weight2 + m[w.boneIndex3].MultiplyPoint3x4(v) * w.weight3;

        /// <summary>A normal skinned like a vector, then normalized.</summary>
        public static Vector3 Normal(Matrix4x4[] m, in BoneWeight w, Vector3 n) =>
            (m[w.boneIndex0].MultiplyVector(n) * w.weight0 + m[w.boneIndex1].MultiplyVector(n) * w.weight1 +
             m[w.boneIndex2].MultiplyVector(n) * w.weight2 + m[w.boneIndex3].MultiplyVector(n) * w.weight3).normalized;
    }
}
