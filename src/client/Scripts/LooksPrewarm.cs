using GaldaLix.Shared;
using UnityEngine;

namespace GaldaLix.Client
{
    // Builds the building-grade surfaces once, up front, so the first building
    // shown in game does not stall while they are made.
    public static class LooksPrewarm
    {
        // One shot per session.
        static bool _done;

        public static void Run(ArtLibrary art)
        {
            if (_done || art == null || art.GradeMain == null || art.GradeMain.Length < 4)
                return;
            _done = true;

            Material[] mat = art.GradeMain;
            var sw = System.Diagnostics.Stopwatch.StartNew();

            BuildingSkins.Get(BuildGrade.Straw, mat[0]);
            BuildingSkins.Get(BuildGrade.Wood, mat[1]);
            GradeLooks.StonePlaster(mat[2]);
            GradeLooks.StoneFloor(mat[2]);

            GradeLooks.ScrapOuter(mat[3]);
            GradeLooks.ScrapInner(mat[3]);
            GradeLooks.ScrapFloor(mat[3]);
            GradeLooks.ScrapDoor(art.DoorMetal != null ? art.DoorMetal : art.Iron);

            Debug.Log($"LooksPrewarm: building surfaces ready in {sw.ElapsedMilliseconds} ms");
        }
    }
}
