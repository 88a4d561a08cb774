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
        const int MaxLevel = 8;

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

        // Where the piece goes for the aimed point: decks snap to the grid, walls to the nearest side of the
        // deck under the point, doors into the nearest frame, the rest stands where it is put.
        Placement FitGhost(in RayHit hit)
        {
            var kind = BuildKind;
            var table = Client.Structures;
            float x = hit.X, y = hit.Y, z = hit.Z;
            var p = new Placement { Kind = kind, X = x, Y = y, Z = z, Cx = Build.CellOf(x), Cz = Build.CellOf(z), Edge = (byte)(Build.FacingOf(Controls.Yaw) & 3) };
            float cx = (p.Cx + 0.5f) * Build.Cell, cz = (p.Cz + 0.5f) * Build.Cell;
            Structure support = null;
            GhostResult = BuildResult.Ok;
            if (kind == StructureKind.Foundation || kind == StructureKind.TriFoundation)
            {
                Client.Field.Range(cx - Build.Half, cz - Build.Half, cx + Build.Half, cz + Build.Half, out float lo, out float hi);
                p.X = cx; p.Z = cz; p.Y = hi + 0.2f;
                for (int i = 0; i < 4; i++)
                {
                    var n = table.Deck(p.Cx + (i == 0 ? 1 : i == 1 ? -1 : 0), p.Cz + (i == 2 ? 1 : i == 3 ? -1 : 0), 0);
                    if (n != null && Math.Abs(n.Y - p.Y) < 1.5f) { p.Y = n.Y; break; }
                }
                if (kind == StructureKind.TriFoundation) p.Edge = (byte)(p.Edge * 3);
                GhostResult = table.Deck(p.Cx, p.Cz, 0) != null ? BuildResult.Occupied
                    : lo < GameConfig.SeaLevel + 0.2f ? BuildResult.TooDeep
                    : hi - lo > 2.5f ? BuildResult.TooSteep : BuildResult.Ok;
            }
            else if (StructureDefs.IsDeck(kind))
            {
                for (int level = 0; level < MaxLevel; level++) support = table.Deck(p.Cx, p.Cz, level) ?? support;
                if (support == null) GhostResult = BuildResult.NoSupport;
                else if (support.Level + 1 >= MaxLevel) GhostResult = BuildResult.TooHigh;
                else
                {
                    p.Level = (byte)(support.Level + 1);
                    p.X = cx; p.Z = cz; p.Y = support.Y + Build.WallHeight;
                    if (StructureDefs.IsTri(kind) || StructureDefs.IsPitched(kind)) p.Edge = (byte)(p.Edge * 3);
                }
            }
            else if (StructureDefs.IsWallLike(kind))
            {
                support = DeckUnder(p.Cx, p.Cz, y);
                if (support == null) GhostResult = BuildResult.NoFoundation;
                else
                {
                    byte edge = (byte)(p.Edge * 3);
                    float best = 0.2f;
                    for (byte e = 0; e < 12; e += 3)
                    {
                        Build.EdgeNormal(e, out float nx, out float nz);
                        float along = (x - cx) * nx + (z - cz) * nz;
                        if (along > best) { best = along; edge = e; }
                    }
                    Build.EdgeNormal(edge, out float wx, out float wz);
                    if (table.Edge(p.Cx, p.Cz, edge, support.Level) != null
                        || table.Edge(p.Cx + (int)MathF.Round(wx), p.Cz + (int)MathF.Round(wz), (byte)((edge + 6) % 12), support.Level) != null)
                        GhostResult = BuildResult.Occupied;
                    p.Edge = edge; p.Level = support.Level;
                    p.X = cx + wx * Build.Half; p.Z = cz + wz * Build.Half; p.Y = support.Y;
                }
            }
            else if (StructureDefs.InOpening(kind))
            {
                var frameKind = StructureDefs.FrameOf(kind);
                float near = 2.5f * 2.5f;
                foreach (var f in table.All.Values)
                {
                    if (f.Kind != frameKind) continue;
                    float dx = f.X - x, dz = f.Z - z, d = dx * dx + dz * dz;
                    if (d < near && Math.Abs(f.Y - y) < Build.WallHeight) { near = d; support = f; }
                }
                if (support == null) GhostResult = StructureDefs.IsDoor(kind) ? BuildResult.NoDoorway : BuildResult.NoWindow;
                else
                {
                    if (table.Door(support.Cx, support.Cz, support.Edge, support.Level) != null) GhostResult = BuildResult.Occupied;
                    p.Cx = support.Cx; p.Cz = support.Cz; p.Edge = support.Edge; p.Level = support.Level;
                    p.X = support.X; p.Y = support.Y; p.Z = support.Z;
                }
            }
            else if (StructureDefs.IsStairs(kind))
            {
                support = DeckUnder(p.Cx, p.Cz, y);
                if (support == null) GhostResult = BuildResult.NoFoundation;
                else
                {
                    if (table.Stairs(p.Cx, p.Cz, support.Level) != null) GhostResult = BuildResult.Occupied;
                    p.Level = support.Level; p.X = cx; p.Z = cz; p.Y = support.Y;
                }
            }
            else
            {
                support = DeckUnder(p.Cx, p.Cz, y);
                if (support != null) p.Level = support.Level;
            }
            // A piece carries its support's stability less what the step from it costs; ground carries all.
            GhostStability = support == null ? 100 : Mathf.Max(0, support.Stability - Build.StabilityLoss(support.Kind, kind));
            if (GhostResult == BuildResult.Ok && GhostStability <= 0) GhostResult = BuildResult.Unstable;
            p.Stability = GhostStability;
            var cost = StructureDefs.Cost(kind);
            GhostNote = cost != null && !Client.Inv.Has(cost) ? "Не хватает ресурсов" : "";
            return p;
        }

        // The deck of a cell whose top is nearest below a height.
        Structure DeckUnder(int cx, int cz, float y)
        {
            Structure best = null;
            for (int level = 0; level < MaxLevel; level++)
            {
                var d = Client.Structures.Deck(cx, cz, level);
                if (d != null && d.Y <= y + 0.6f && (best == null || d.Y > best.Y)) best = d;
            }
            return best;
        }
    }
}
