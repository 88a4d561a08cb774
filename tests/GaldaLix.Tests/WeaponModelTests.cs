/*
 * Checks the client weapon models against each other: every listed gun spawns with Body and Mag
 * children and a rig whose muzzle leads the grip, a bow posed at full draw bends its limbs and
 * meets string to arrow, and the icon renderer draws a gun on a clear square. One Standard-shader
 * material is handed to every Spawn call.
 */
using GaldaLix.Client;
using GaldaLix.Shared;
using UnityEngine;
using Xunit;

namespace GaldaLix.Tests
{
    public class WeaponModelTests
    {
        static readonly Material Template = new Material(Shader.Find("Standard"));

        [Fact]
        public void EveryGunSpawnsItsMovingPartsWithTheMuzzleAheadOfTheGrip()
        {
            foreach (ItemId id in new[] { ItemId.Pistol, ItemId.Smg, ItemId.AssaultRifle, ItemId.MachineGun, ItemId.PipeShotgun, ItemId.RocketLauncher, ItemId.Crossbow })
            {
                Assert.True(WeaponModels.Has(id));
                var m = WeaponModels.Get(id);
                var go = WeaponModels.Spawn(id, null, Template, true);
                Assert.Equal("Weapon " + id, go.name);
                Assert.NotNull(go.transform.Find("Body"));
                Assert.NotNull(go.transform.Find("Mag"));
                // The 0.05 margin requires the muzzle to lie at least that far ahead of the grip
                // on local z, not merely ahead.
                Assert.True(m.Rig.Muzzle.z > m.Rig.Grip.z + 0.05f, $"{id}: muzzle behind the grip");
                Assert.True(m.Rig.SightFront.z > m.Rig.SightRear.z, $"{id}: sights reversed");
                // Only the pistol's rig should be classed as a handgun; each other listed gun must
                // not be.
                Assert.Equal(id == ItemId.Pistol, GripFit.IsHandgun(m.Rig));
                var muzzle = WeaponModels.FindPart(go.transform, "Part_Muzzle");
                Assert.True(Vector3.Distance(muzzle.localPosition, m.Rig.Muzzle) < 1e-5f);
                Object.Destroy(go);
            }
            Assert.NotNull(WeaponModels.Get(ItemId.Pistol).Slide);                // the slide racks on its own
            Assert.NotNull(WeaponModels.Get(ItemId.MachineGun).Extra);            // the feed cover swings on the hinge
            Assert.False(WeaponModels.Has(ItemId.Hatchet));
        }

        [Fact]
        public void ADrawnBowBendsItsLimbsAndTheStringMeetsTheNockedArrow()
        {
            var go = WeaponModels.Spawn(ItemId.Bow, null, Template, true);
            var root = BowParts.RootOf(go.transform);
            Assert.Same(go.transform, root);
            Vector3 tipAtRest = root.Find("LimbUpper/Tip").position;

            // Pose is given the world position of the full-draw nock, found by moving BowNock(1f)
            // through the root transform, and returns a draw amount expected near 1.
            float draw = BowParts.Pose(root, root.TransformPoint(WeaponModels.BowNock(1f)), true);
            Assert.True(draw > 0.99f);
            var nock = root.Find("StringNock").position;
            Assert.True(Vector3.Distance(nock, root.TransformPoint(WeaponModels.BowNock(1f))) < 1e-4f);
            Assert.True(root.Find("LimbUpper/Tip").position.z < tipAtRest.z - 0.05f);   // the tips swing back
            var span = root.Find("StringUpper");
            // The span's far end is its position plus forward times its z scale, so a span
            // stretched to length must start at the upper tip and end at the nock.
            Vector3 spanEnd = span.position + span.forward * span.localScale.z;
            Assert.True(Vector3.Distance(spanEnd, nock) < 1e-3f);
            Assert.True(Vector3.Distance(span.position, root.Find("LimbUpper/Tip").position) < 1e-3f);
            // ArrowWay reports the arrow's tail and heading; at full draw the tail sits on the
            // nock and the heading points along +z.
            Assert.True(BowParts.ArrowWay(root, out var tail, out var way));
            Assert.True(Vector3.Distance(tail, nock) < 1e-4f && way.z > 0.99f);

            Assert.True(BowParts.Pose(root, null, false) < 1e-4f);                   // let down: braced, no arrow
            Assert.False(root.Find("Part_Arrow").gameObject.activeSelf);
            Object.Destroy(go);
        }

        [Fact]
        public void TheIconStudioDrawsAGunWithAndWithoutItsMagazineOnAClearGround()
        {
            // Drawn counts pixels with any nonzero colour channel, so black is treated as clear
            // ground.
            int Drawn(Color32[] px) { int n = 0; foreach (var c in px) if (c.r + c.g + c.b > 0) n++; return n; }
            var loaded = IconStudio.Render(IconModels.Key(ItemId.AssaultRifle, true), 96);
            var empty = IconStudio.Render(IconModels.Key(ItemId.AssaultRifle, false), 96);
            Assert.Equal(96 * 96, loaded.Length);
            Assert.Equal(0, loaded[0].r + loaded[0].g + loaded[0].b);            // the corner stays clear
            // At 96 pixels the gun must cover at least 300 of the 9216 pixels and no more than
            // half of them.
            Assert.InRange(Drawn(loaded), 300, 96 * 96 / 2);
            Assert.True(Drawn(empty) < Drawn(loaded));                            // the magazine is gone
            Assert.NotNull(IconStudio.Render(IconModels.Key(StructureKind.Foundation), 32));
            // An unknown key yields null rather than a blank image.
            Assert.Null(IconStudio.Render("Item:NoSuchThing", 32));
        }
    }
}
