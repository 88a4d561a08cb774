using System;
using GaldaLix.Shared;
using UnityEngine;

namespace GaldaLix.Client
{
    /// <summary>
    /// GameRoot's side of the world view: it is made for each world entered, handed the frame's held item,
    /// aim and draw, and dropped with the connection. In build mode it also places the ghost of the chosen
    /// piece where the view meets the ground or a part, fitted by the rules the server places it by, so the
    /// HUD can say before the click whether it will stand.
    /// </summary>
    public sealed partial class GameRoot
    {
        public WorldView View { get; private set; }

        public bool HasGhost { get; private set; }
        public BuildResult GhostResult { get; private set; }
        public int GhostStability { get; private set; }
        public string GhostNote { get; private set; } = "";

        partial void StepView()
        {
            if (View == null)
            {
                View = new GameObject("WorldView").AddComponent<WorldView>();
                View.Init(Client);
                // The world's sounds and their screen marks, made and dropped with the view they hear from.
                View.gameObject.AddComponent<GameAudio>().Init(Client, View, this);
            }
            Ghost();
            View.BowDraw = BowDraw;
            View.ThrowRaise = ThrowRaise;
            // An arrow rides the string whenever the quiver has one.
            View.BowNoArrows = HoldingBow && Client.Inv.CountOf(ItemId.Arrow) == 0;
            View.BowNocked = HoldingBow && !View.BowNoArrows;
            View.Render(Time.deltaTime, HeldItem, HotbarSlot, Aiming);
        }

        partial void DropView()
        {
            HasGhost = false;
            if (View == null) return;
            Destroy(View.gameObject);
            View = null;
        }

        void Ghost()
        {
            HasGhost = false;
            if (!(BuildMode && Playing && ViewRay(GameConfig.BuildReach, out RayHit hit))) { View.HideGhost(); return; }
            HasGhost = true;
            var place = FitGhost(in hit);
            View.ShowGhost(BuildKind, in place, GhostResult == BuildResult.Ok);
        }

        // Where the piece goes for the aimed point, by the shared rule the server places it by, and how well
        // it would stand.
        Placement FitGhost(in RayHit hit)
        {
            var kind = BuildKind;
            var s = new Structure { Kind = kind, X = hit.X, Y = hit.Y, Z = hit.Z, Cx = Build.CellOf(hit.X), Cz = Build.CellOf(hit.Z) };
            byte facing = (byte)(Build.FacingOf(Controls.Yaw) & 3);
            s.Edge = facing;
            GhostResult = Build.Fit(Client.Structures, Client.Field, s, facing, out Structure support);
            var p = new Placement { Kind = kind, Cx = s.Cx, Cz = s.Cz, Edge = s.Edge, Level = s.Level, X = s.X, Y = s.Y, Z = s.Z };
            // A piece carries its support's stability less what the step from it costs; ground carries all.
            GhostStability = support == null ? 100 : Mathf.Max(0, support.Stability - Build.StabilityLoss(support.Kind, kind));
            if (GhostResult == BuildResult.Ok && GhostStability <= 0) GhostResult = BuildResult.Unstable;
            p.Stability = GhostStability;
            var cost = StructureDefs.Cost(kind);
            GhostNote = cost != null && !Client.Inv.Has(cost) ? "Не хватает ресурсов" : "";
            return p;
        }
    }
}
