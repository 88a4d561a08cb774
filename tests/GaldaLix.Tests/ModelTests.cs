/*
 * Checks the geometry produced by MeshBuilder.Box. The bounds must equal the given centre and
 * size, and every vertex must lie on a corner of the box. Each triangle must face away from the
 * centre and agree with its stored normal, and the colour must be kept in the mesh's colours.
 */
using GaldaLix.Client;
using UnityEngine;
using Xunit;

namespace GaldaLix.Tests
{
    public class ModelTests
    {
        [Fact]
        public void MeshBuildersBoxIsABoxOfItsSizeWoundOutward()
        {
            var centre = new Vector3(1f, 2f, -3f);
            var size = new Vector3(2f, 1f, 0.5f);
            var b = new MeshBuilder();
            b.Box(centre, size, new Color32(200, 100, 50, 255));
            var mesh = b.ToMesh("box");

            Vector3[] v = mesh.vertices, n = mesh.normals;
            int[] t = mesh.triangles;
            Assert.Equal(24, v.Length);          // four corners for each of six flat faces
            Assert.Equal(36, t.Length);          // two triangles a face
            Assert.True((mesh.bounds.center - centre).magnitude < 1e-5f);
            Assert.True((mesh.bounds.size - size).magnitude < 1e-5f);
            foreach (var p in v)                 // every corner is a corner of the box
                for (int k = 0; k < 3; k++)
                    Assert.True(Mathf.Abs(Mathf.Abs(p[k] - centre[k]) - size[k] / 2) < 1e-5f);
            // For each triangle, the edge cross product must point the same way as the vector from
            // the box centre to the triangle's centroid. It must also lie within about 2.6 degrees
            // of the normal stored at the triangle's first vertex, since the cosine must exceed
            // 0.999.
            for (int i = 0; i < t.Length; i += 3)
            {
                Vector3 a = v[t[i]], c = v[t[i + 1]], d = v[t[i + 2]];
                var face = Vector3.Cross(c - a, d - a);      // the engine's clockwise front
                var outward = (a + c + d) / 3 - centre;
                Assert.True(Vector3.Dot(face, outward) > 0f, $"triangle {i / 3} faces inward");
                Assert.True(Vector3.Dot(face.normalized, n[t[i]]) > 0.999f);
            }
            Assert.Equal(new Color32(200, 100, 50, 255), mesh.colors32[0]);
        }
    }
}
