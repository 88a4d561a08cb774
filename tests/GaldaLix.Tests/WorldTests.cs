/*
 * Checks shared world rules: HeightFields with the same seed give the same heights and resource
 * nodes, the rim is below sea level, rays through CollisionWorld hit an added box and miss it once
 * removed, map grid labels, and position quantization on the wire.
 */
using System.Linq;
using GaldaLix.Shared;
using LiteNetLib.Utils;
using Xunit;

namespace GaldaLix.Tests
{
    public class WorldTests
    {
        static readonly HeightField Field = new HeightField(1234);

        [Fact]
        public void SameSeedGivesSameWorldAndSeaAtTheRim()
        {
            var again = new HeightField(1234);
            Assert.Equal(Field.Sample(12.3f, -45.6f), again.Sample(12.3f, -45.6f));
            Assert.Equal(WorldGen.GenerateNodes(Field).Select(n => (n.Id, n.X, n.Z)),
                         WorldGen.GenerateNodes(again).Select(n => (n.Id, n.X, n.Z)));
            Assert.NotEqual(Field.Sample(50f, 50f), new HeightField(99).Sample(50f, 50f));
            // The island falls into the sea at its edge, and no node stands in water.
            Assert.True(Field.Sample(-399f, -399f) < GameConfig.SeaLevel);
            Assert.All(WorldGen.GenerateNodes(Field), n => Assert.True(n.Y > GameConfig.SeaLevel));
        }

        [Fact]
        public void RaysHitSolidsAndPassBesideThem()
        {
            var world = new CollisionWorld(Field);
            float y = Field.Sample(0f, 0f);
            // The box spans x from 4 to 6 up from the ground, so a +x ray from the origin at y + 1
            // meets its face after 4 units.
            var box = new Solid { Kind = SolidKind.Structure, X0 = 4f, X1 = 6f, Y0 = y, Y1 = y + 3f, Z0 = -1f, Z1 = 1f, EntityId = 7 };
            world.Add(box);
            Assert.True(world.Raycast(0f, y + 1f, 0f, 1f, 0f, 0f, 20f, out RayHit hit));
            Assert.Same(box, hit.Solid);
            Assert.Equal(4f, hit.Distance, 2);
            // At z = 3 the ray passes beside the box, whose z range ends at 1; a hit on terrain is
            // allowed, just not one on the box.
            Assert.False(world.Raycast(0f, y + 1f, 3f, 1f, 0f, 0f, 20f, out hit) && hit.Solid == box);
            world.Remove(box);
            Assert.False(world.Raycast(0f, y + 1f, 0f, 1f, 0f, 0f, 20f, out hit) && hit.Solid == box);
        }

        [Fact]
        public void MapGridNamesCellsFromTheNorthWestCorner()
        {
            Assert.Equal("A1", MapGrid.Label(-399f, 399f));
            Assert.Equal("H8", MapGrid.Label(399f, -399f));
            // Letters count eastward with x and numbers count southward with z, eight of each, so
            // (10, 10), just east and north of centre, is E4.
            Assert.Equal("E4", MapGrid.Label(10f, 10f));
        }

        [Fact]
        public void PositionsSurviveTheWireToTheirQuantum()
        {
            var w = new NetDataWriter();
            NetQuant.PutPos(w, 123.456f, -7.89f, 300.01f);
            Assert.Equal(NetQuant.PosBytes, w.Length);
            NetQuant.GetPos(new NetDataReader(w.CopyData()), out float x, out float y, out float z);
            // x must match Round exactly, while y and z may be off by up to one step of 1 /
            // PosScale.
            Assert.Equal(NetQuant.Round(123.456f), x);
            Assert.Equal(-7.89f, y, 1f / NetQuant.PosScale);
            Assert.Equal(300.01f, z, 1f / NetQuant.PosScale);
        }
    }
}
