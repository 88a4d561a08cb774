/*
 * Round-trips a bow hand pose through HandPoses' JSON file, kept in a new directory under the temp
 * path. Set and Save write the pose, Load rereads the file, and the entry returned by Get must be
 * a new object with every set field equal. The finally block resets FilePath to null and deletes
 * the directory, so no later test reads or writes this file.
 */
using System.IO;
using GaldaLix.Client;
using GaldaLix.Shared;
using UnityEngine;
using Xunit;

namespace GaldaLix.Tests
{
    public class HandTests
    {
        [Fact]
        public void AHandPoseSavedAndLoadedBackKeepsItsValues()
        {
            string dir = Path.Combine(Path.GetTempPath(), "galdalix-handposes-" + System.Guid.NewGuid().ToString("N"));
            HandPoses.FilePath = Path.Combine(dir, "HandPoses.json");
            try
            {
                var e = new HandPoses.Entry();
                e.aim.itemPos = new Vector3(0.01f, -0.12f, 0.33f);
                e.hip.itemEuler = new Vector3(5f, -20f, 90f);
                e.hip.right.index = 0.75f;
                e.hip.right.trigger = true;
                e.aim.left.elbow = new Vector3(-0.3f, -0.4f, 0.1f);
                // offsets is never assigned directly in this test, but it is expected to be true
                // once the entry is loaded back.
                e.aim.left.Refit();
                e.aim.left.pinky = -0.5f;
                HandPoses.Set(ItemId.Bow, e);
                // Save returns the written path, and that path must lie inside the temp directory,
                // which shows that FilePath was used.
                Assert.Contains(dir, HandPoses.Save());

                // Reading the file again drops the table in memory and takes the saved one.
                HandPoses.Load();
                var back = HandPoses.Get(ItemId.Bow);
                Assert.NotNull(back);
                // NotSame shows that Load replaced the table in memory instead of returning the
                // object passed to Set.
                Assert.NotSame(e, back);
                Assert.Equal(e.aim.itemPos, back.aim.itemPos);
                Assert.Equal(e.hip.itemEuler, back.hip.itemEuler);
                Assert.Equal(0.75f, back.hip.right.index);
                Assert.True(back.hip.right.trigger);
                Assert.Equal(e.aim.left.elbow, back.aim.left.elbow);
                Assert.True(back.aim.left.offsets);
                Assert.Equal(-0.5f, back.aim.left.pinky);
                Assert.True(HandPoses.Has(ItemId.Bow));
                Assert.False(HandPoses.Has(ItemId.Rock));
            }
            finally
            {
                HandPoses.FilePath = null;
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            }
        }
    }
}
