/*
 * Builds through the client of GameHarness's running game and watches the world view. Every node
 * and structure has its own object, a demolished structure's object goes with it, and a built
 * piece is merged into the meshes under "Merged structures". A new piece nearby hands the area
 * back to separate renderers until it is merged again. IsMerged counts a structure as merged when
 * its own MeshRenderer is disabled and is listed in StructureBatcher.Merged.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using GaldaLix.Client;
using GaldaLix.GameServer;
using GaldaLix.Shared;
using UnityEngine;
using Xunit;

namespace GaldaLix.Tests
{
    // The world view merging a settled base into shared meshes, and handing an area back when it changes.
    public sealed class StructureBatcherTests : GameHarness
    {

        /// <summary>
        /// Null until a structure of that kind owned by this client arrives, so RunUntil can poll
        /// for it.
        /// </summary>
        Structure Mine(StructureKind k) => _root.Client.Structures.All.Values.FirstOrDefault(s => s.Kind == k && s.Owner == _root.Client.MyId);

        bool IsMerged(Structure s)
        {
            // A null structure or a missing object gives no renderer, so the check returns false
            // instead of throwing.
            var r = s != null ? _root.View.StructureObject(s.Id)?.GetComponent<MeshRenderer>() : null;
            return r != null && !r.enabled && StructureBatcher.Merged.Contains(r);
        }

        [Fact]
        public void TheViewHoldsAnObjectPerNodeAndStructureAndDropsARemovedOne()
        {
            var c = _root.Client;
            var view = _root.View.transform;
            // Counts direct children named Node, inactive ones included, against the client's node
            // count.
            Assert.Equal(c.Nodes.Count, view.GetComponentsInChildren<Transform>(true).Count(t => t.parent == view && t.name == "Node"));
            c.SendAdminGive(ItemId.Wood, Admin.MaxGive);
            Assert.True(Game.RunUntil(() => c.Inv.CountOf(ItemId.Wood) >= Admin.MaxGive, 10));
            // Places the foundation 3 units to the player's +X at the player's current height.
            c.SendBuild(StructureKind.Foundation, c.RenderX + 3f, c.RenderY, c.RenderZ);
            Structure deck = null;
            Assert.True(Game.RunUntil(() => (deck = Mine(StructureKind.Foundation)) != null, 10), "the foundation was not built");
            Assert.All(c.Structures.All.Values, s => Assert.NotNull(_root.View.StructureObject(s.Id)));
            // Looking down at the new deck, a demolish order removes it, and its object goes with it.
            c.SendAdminTeleport(deck.X, deck.Z - 3f);
            // Waits until the rendered position is within 0.3 of the spot 3 units along -Z from
            // the deck.
            Assert.True(Game.RunUntil(() => Mathf.Abs(c.RenderZ - (deck.Z - 3f)) < 0.3f && Mathf.Abs(c.RenderX - deck.X) < 0.3f, 10));
            float dx = deck.X - c.RenderX, dz = deck.Z - c.RenderZ;
            // Yaw of atan2(dx, dz) faces the deck, with 0 along +Z; pitch looks down from 1.5
            // above RenderY: with dx 0, dz 3 and the deck at foot level, that is atan2(1.5, 3),
            // about 26.6 degrees.
            _root.Controls.Yaw = Mathf.Atan2(dx, dz) * Mathf.Rad2Deg;
            _root.Controls.Pitch = Mathf.Atan2(c.RenderY + 1.5f - deck.Y, Mathf.Sqrt(dx * dx + dz * dz)) * Mathf.Rad2Deg;
            string toast = null;
            c.Toast += t => toast = t;
            // 0.3 s of frames let the new aim take effect before the hammer order.
            Game.RunUntil(() => false, 0.3);
            c.SendHammer(HammerOp.Demolish);
            // Any toast is added to the failure message to explain a refusal.
            Assert.True(Game.RunUntil(() => !c.Structures.All.ContainsKey(deck.Id), 10), "the foundation was not demolished: " + toast);
            Assert.Null(_root.View.StructureObject(deck.Id));
        }

        [Fact]
        public void ASettledBaseIsMergedAndAChangeHandsItsAreaBack()
        {
            var c = _root.Client;
            c.SendAdminGive(ItemId.Wood, Admin.MaxGive);
            Assert.True(Game.RunUntil(() => c.Inv.CountOf(ItemId.Wood) >= Admin.MaxGive, 10));
            c.SendBuild(StructureKind.Foundation, c.RenderX + 3f, c.RenderY, c.RenderZ);
            Structure deck = null;
            Assert.True(Game.RunUntil(() => (deck = Mine(StructureKind.Foundation)) != null, 10), "the foundation was not built");
            // Merging is polled for up to 10 s.
            Assert.True(Game.RunUntil(() => IsMerged(deck), 10), "the foundation was never merged");
            var merged = _root.View.transform.Find("Merged structures");
            // At least one merged mesh must hold vertices.
            Assert.Contains(merged.GetComponentsInChildren<MeshFilter>(true), f => f.sharedMesh.vertexCount > 0);

            // A wall 1.4 units to the deck's +X, in the same area.
            c.SendBuild(StructureKind.Wall, deck.X + 1.4f, deck.Y, deck.Z);
            Assert.True(Game.RunUntil(() => Mine(StructureKind.Wall) != null, 10), "the wall was not built");
            // Checked at once when the wall arrives, without waiting.
            Assert.False(IsMerged(deck));                                       // back to its own renderer at once
            Assert.True(Game.RunUntil(() => IsMerged(deck) && IsMerged(Mine(StructureKind.Wall)), 10), "the area was not merged again");
        }
    }
}
