/*
 * Picks meshes, material slots, child models, fire and lock lights for each placed structure, and
 * sets its pose in the world. BuildStructureVisual is the per-structure entry point. It destroys
 * any earlier child models and fire, then either builds child models and hides the structure's own
 * renderer, or chooses one mesh and fills its slots through StructureMaterials. Wall finishes and
 * roof caps depend on nearby structures, so RefreshWallSides and RefreshRoofs redo those choices
 * across all visuals. Place runs whenever a structure's pose or open state matters: it swings
 * doors, turns wreck parts and switches oven fire on or off. Wet twins and lock-light materials
 * are made once and reused.
 */
#pragma warning disable IDE0029, IDE0060

using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using GaldaLix.Shared;

namespace GaldaLix.Client
{
    public sealed partial class WorldView : MonoBehaviour
    {
        /// <summary>
        /// Foundations and floors, after Square maps a variant onto them, are the decks that decide
        /// which side of a wall faces into a base.
        /// </summary>
        static bool LowDeck(StructureKind k) => StructureDefs.Square(k) is StructureKind.Foundation or StructureKind.Floor;

        Material[] GraveMaterials(Mesh mesh)
        {
            // Concrete and barrier surfaces come from the monument art when it exists; otherwise
            // both slots fall back to _art.Stone, with _lit as the third slot.
            var mon = MonumentArt.Instance;
            var concrete = mon != null ? mon.Surface(MonMat.Concrete) : null;
            var barrier = mon != null ? mon.Surface(MonMat.Barrier) : null;
            return Fill(mesh, concrete != null ? concrete : _art.Stone,
                barrier != null ? barrier : _art.Stone, _lit);
        }
        /// <summary>A wet-ground twin of <paramref name="dry"/>: darker, glossier. Cached, so rebuilding is cheap.</summary>
        Material Wet(Material dry)
        {
            // A null input gives null back, so callers can pass art that may be missing.
            if (dry == null) return null;
            // The cache is keyed by the dry material, so the same dry input always returns the
            // same wet instance and no duplicates build up.
            if (_wet.TryGetValue(dry, out var wet)) return wet;
            wet = new Material(dry) { name = dry.name + " (wet)" };
            if (wet.HasProperty("_BaseColor")) wet.SetColor("_BaseColor", new Color(0.42f, 0.44f, 0.42f, 1));
            // Smoothness rises by 0.25 but is capped at 1, so 0.6 becomes 0.85 and 0.9 becomes 1.
            if (wet.HasProperty("_Smoothness")) wet.SetFloat("_Smoothness",
                Mathf.Min(1f, wet.GetFloat("_Smoothness") + 0.25f));
            return _wet[dry] = wet;
        }
        /// <summary>
        /// Returns one material per mesh slot, and the slot order depends on the kind. Wall-like
        /// sets have four slots, and ApplyWallSide may swap slots 0 and 3 afterwards.
        /// </summary>
        Material[] StructureMaterials(StructureKind kind, BuildGrade grade, Mesh mesh)
        {
            // Graves are handled before Square remaps the kind, so they always get their own set.
            if (kind == StructureKind.Grave)
                return _art != null ? GraveMaterials(mesh) : Fill(mesh, _lit);
            kind = StructureDefs.Square(kind);
            // If there are fewer than four grade materials, every slot falls back to the plain lit
            // material.
            if (_art == null || _art.GradeMain == null || _art.GradeMain.Length < 4) return Fill(mesh, _lit);
            // The grade is clamped to 0..3 so it indexes one of the four GradeMain entries checked
            // above.
            var g = Mathf.Clamp((int)grade, 0, 3);
            // The steel look is used only when both steel and iron materials exist; otherwise
            // steel grade takes the grade-indexed path.
            bool steel = grade == BuildGrade.Steel && _art.Steel != null && _art.Iron != null;
            // Cabin grades use skin materials. Kinds the switch below does not list yield null and
            // fall through to the generic grade path.
            if (BuildingSkins.IsCabin(grade))
            {
                var k = BuildingSkins.Get(grade, _art.GradeMain[g]);
                if (StructureDefs.IsWallLike(kind))
                    return Fill(mesh, k.Logs, k.Beam, k.Beam, k.Planks);
                var cabin = kind switch
                {
                    StructureKind.Foundation => Fill(mesh, k.Planks, k.Logs, _art.FoundationBase, Wet(k.Logs), Wet(_art.FoundationBase)),
                    StructureKind.Floor => Fill(mesh, k.Planks, k.Beam, k.Beam, k.Planks),
                    StructureKind.Roof => Fill(mesh, k.Planks, k.Planks, k.Shingles),
                    StructureKind.Stairs or StructureKind.TriFoundation or StructureKind.TriFloor or StructureKind.TriRoof
                        => Fill(mesh, k.Planks, k.Beam, k.Beam),
                    _ => null
                };
                if (cabin != null) return cabin;
            }
            var main = _art.GradeMain[g];
            bool stone = grade == BuildGrade.Stone, scrap = grade == BuildGrade.Metal;
            // Wall-like kinds get four slots, and the fourth is the face that ApplyWallSide can
            // move to slot 0.
            if (StructureDefs.IsWallLike(kind))
            {
                if (steel) return Fill(mesh, _art.Steel, _art.Iron, _art.Steel, _art.Steel);
                if (stone) return Fill(mesh, _art.GradeMain[g], _art.GradeTrim[g], _art.GradeRoof[g], GradeLooks.StonePlaster(main));
                if (scrap) return Fill(mesh, GradeLooks.ScrapOuter(main), _art.GradeTrim[g], _art.GradeRoof[g],
                    GradeLooks.ScrapInner(main));
                return Fill(mesh, _art.GradeMain[g], _art.GradeTrim[g], _art.GradeRoof[g], _art.GradeMain[g]);
            }
            // Metal grade is the scrap case. Stone and metal floors use derived floor looks, plus
            // plaster or inner looks in the fourth slot.
            if (kind == StructureKind.Floor && (stone || scrap))
            {
                if (!stone) return Fill(mesh, GradeLooks.ScrapFloor(main), _art.GradeTrim[g], _art.GradeTrim[g], GradeLooks.ScrapInner(main));
                return Fill(mesh, GradeLooks.StoneFloor(main), _art.GradeTrim[g], _art.GradeTrim[g], GradeLooks.StonePlaster(main));
            }
            if (kind == StructureKind.Floor)
            {
                if (!steel) return Fill(mesh, _art.GradeMain[g], _art.GradeTrim[g], _art.GradeRoof[g], _art.GradeMain[g]);
                return Fill(mesh, _art.Steel, _art.Iron, _art.Steel, _art.Steel);
            }
            // Foundations take five slots: top, trim, base, and wet twins of the trim and base.
            if (kind == StructureKind.Foundation && (stone || scrap))
                return Fill(mesh, stone ? GradeLooks.StoneFloor(main) : GradeLooks.ScrapFloor(main),
                    _art.GradeTrim[g], _art.FoundationBase, Wet(_art.GradeTrim[g]), Wet(_art.FoundationBase));
            // Doors, props and furniture ignore grade. Only Foundation and the default case below
            // read it.
            switch (kind)
            {
                case StructureKind.Door:
                    return Fill(mesh, _art.DoorWood, _art.Iron, _art.Steel);
                case StructureKind.MetalDoor:
                    return Fill(mesh, GradeLooks.ScrapDoor(_art.DoorMetal != null ? _art.DoorMetal : _art.Iron),
                        _art.Iron, _art.Steel);
                case StructureKind.ArmoredDoor:
                    return Fill(mesh, _art.Steel != null ? _art.Steel : _art.Iron, _art.Iron,
                        _art.Soot != null ? _art.Soot : _art.Iron);
                case StructureKind.DoubleDoor:
                case StructureKind.Shutters:
                    return Fill(mesh, _art.DoorWood, _art.Iron, _art.Steel);
                case StructureKind.DoubleMetalDoor:
                    return Fill(mesh, GradeLooks.ScrapDoor(_art.DoorMetal != null ? _art.DoorMetal : _art.Iron),
                        _art.Iron, _art.Steel);
                case StructureKind.GarageDoor:
                    return Fill(mesh, Galvanised(_art.Iron != null ? _art.Iron : _art.Steel), _art.Iron,
                        _art.Soot != null ? _art.Soot : _art.Iron);
                case StructureKind.WindowBars:
                case StructureKind.Embrasure:
                    return Fill(mesh, _art.Steel != null ? _art.Steel : _art.Iron, _art.Iron,
                        _art.Soot != null ? _art.Soot : _art.Iron);
                case StructureKind.Furnace:
                    return Fill(mesh, _art.GradeTrim[2], _art.Iron, _art.Soot);
                case StructureKind.Campfire:
                    return Fill(mesh, _art.Stone, _art.Bark, _art.Soot);
                case StructureKind.Cupboard:
                    return Fill(mesh, _art.GradeTrim[1], _art.Iron);
                case StructureKind.Grave:
                    return GraveMaterials(mesh);
                case StructureKind.Bag:
                case StructureKind.LootBag:
                case StructureKind.ItemSack:
                    return Fill(mesh, _art.Canvas);
                case StructureKind.Box:
                case StructureKind.LargeBox:
                    return Fill(mesh, _art.Planks, _art.Iron, _art.Ember);
                case StructureKind.Workbench1:
                case StructureKind.Workbench2:
                case StructureKind.Workbench3:
                    return Fill(mesh, _art.Planks, _art.Iron, _art.Steel);
                // This guarded case comes before the plain Foundation case, so steel foundations
                // match it first.
                case StructureKind.Foundation when steel:
                    return Fill(mesh, _art.Steel, _art.Iron, _art.FoundationBase, Wet(_art.Iron), Wet(_art.FoundationBase));
                case StructureKind.Foundation:
                    return Fill(mesh, _art.GradeMain[g], _art.GradeTrim[g], _art.FoundationBase,
                        Wet(_art.GradeTrim[g]), Wet(_art.FoundationBase));
                default:
                    // Kinds not listed above get three grade slots: main, trim and roof.
                    if (!steel) return Fill(mesh, _art.GradeMain[g], _art.GradeTrim[g], _art.GradeRoof[g]);
                    return Fill(mesh, _art.Steel, _art.Iron, _art.Steel);
            }
        }
        /// <summary>
        /// Scans every structure and returns true when a deck's centre lies within 0.7 of the point
        /// on each axis. For example, the point (3, 0, 1.5) matches a floor at (3.4, 0.2, 1.9).
        /// </summary>
        bool DeckAt(float x, float y, float z)
        {
            foreach (var other in _client.Structures.All.Values)
                if (LowDeck(other.Kind) && Mathf.Abs(other.X - x) < 0.7f && Mathf.Abs(other.Z - z) < 0.7f &&
                    Mathf.Abs(other.Y - y) < 0.7f) return true;
            return false;
        }
        /// <summary>Wall finish material: exterior on the wall's outward side, interior on the in side.</summary>
        void ApplyWallSide(StructVis vis, Structure s)
        {
            // The current material array is edited and then assigned back, because changing the
            // array alone does not update the renderer.
            var packed = vis.Renderer.sharedMaterials;
            // With fewer than four slots there is no inner and outer pair to swap.
            if (packed.Length < 4) return;
            float yaw = YawOf(s.Kind, s.Edge, s.Lock);
            // The normal is the yaw applied to forward; a yaw of 90 gives (1, 0, 0).
            Vector3 normal = Quaternion.Euler(0, yaw, 0) * Vector3.forward;
            const float Near = 1.5f;
            // Probes 1.5 units to each side of the wall at the wall's own height.
            bool deckOut = DeckAt(s.X + normal.x * Near, s.Y, s.Z + normal.z * Near);
            bool deckIn = DeckAt(s.X - normal.x * Near, s.Y, s.Z - normal.z * Near);
            bool outward;
            // When exactly one side has a deck, that side decides the result.
            if (deckOut != deckIn) outward = deckOut;
            else
            {
                // No floor straddles the wall: outside is the side facing away from the base's floors.
                float sx = 0, sz = 0; int n = 0;
                foreach (var other in _client.Structures.All.Values)
                {
                    if (!LowDeck(other.Kind) || Mathf.Abs(other.Y - s.Y) > 4f) continue;
                    float dx = other.X - s.X, dz = other.Z - s.Z;
                    // 324 is 18 squared, so only decks within 18 units horizontally and 4
                    // vertically count toward the centroid.
                    if (dx * dx + dz * dz > 324f) continue;
                    sx += other.X; sz += other.Z; n++;
                }
                // The deck centroid's offset from the wall is dotted with the normal; a positive
                // value means the base lies on the normal side. With no decks nearby, outward is
                // false.
                outward = n > 0 && (sx / n - s.X) * normal.x + (sz / n - s.Z) * normal.z > 0;
            }
            // A fresh set from StructureMaterials is used, so repeated calls always swap from the
            // unswapped order rather than flipping back and forth.
            var set = StructureMaterials(s.Kind, s.Grade, vis.Filter.sharedMesh);
            if (set.Length < 4) return;
            // Only slots 0 and 3 change; the other slots keep what the renderer already has.
            packed[0] = outward ? set[3] : set[0];
            packed[3] = outward ? set[0] : set[3];
            vis.Renderer.sharedMaterials = packed;
        }
        void RefreshWallSides()
        {
            // The flag is cleared before the pass. Only visuals whose structure is still in the
            // client table are updated.
            _wallSidesDirty = false;
            foreach (var pair in _structVis)
                if (StructureDefs.IsWallLike(pair.Value.Kind) && _client.Structures.All.TryGetValue(pair.Key, out var s))
                    ApplyWallSide(pair.Value, s);
        }
        int RoofJoins(Structure s) => _client.Structures.RoofJoins(s);

        /// <summary>
        /// TriRoof uses the triangular roof mesh; every other roof kind uses the square one.
        /// </summary>
        static Mesh RoofMesh(Structure s, int join)
            => s.Kind == StructureKind.TriRoof ? Models.TriRoof(s.Grade, join) : Models.Roof(s.Grade, join);
        /// <summary>Roof panels only cap the exposed side of their base.</summary>
        void RefreshRoofs()
        {
            _roofsDirty = false;
            foreach (var pair in _structVis)
            {
                var vis = pair.Value;
                if (!StructureTable.IsRoof(vis.Kind) || !_client.Structures.All.TryGetValue(pair.Key, out var s)) continue;
                int join = RoofJoins(s);
                // The mesh is rebuilt only when the join differs from the cached vis.RoofJoin.
                // Materials are rebuilt with it because the slot set follows the mesh.
                if (join == vis.RoofJoin) continue;
                vis.RoofJoin = join;
                var mesh = RoofMesh(s, join);
                vis.Filter.sharedMesh = mesh;
                vis.Renderer.sharedMaterials = StructureMaterials(s.Kind, s.Grade, mesh);
            }
        }
        void BuildStructureVisual(StructVis vis, Structure s)
        {
            // Earlier child models and fire are destroyed, and the visual is removed from _fires,
            // so a change of kind leaves nothing stale behind.
            if (vis.Models != null) { UnityEngine.Object.Destroy(vis.Models); vis.Models = null; }
            if (vis.Fire != null) { UnityEngine.Object.Destroy(vis.Fire); vis.Fire = null; vis.FireLight = null; }
            _fires.Remove(vis);

            vis.Kind = s.Kind;
            vis.Grade = s.Grade;
            // Lit is reset, so the next Place lights an oven that is already open. A closed oven
            // needs nothing, because its fire starts inactive.
            vis.Lit = false;

            // The first matching branch builds the model. Only the last branch falls back to false
            // when there is no art.
            bool modelled = s.Kind == StructureKind.Turret ? BuildTurretModel(vis, s)
                : s.Kind == StructureKind.SupplyCrate ? BuildSupplyCrateModel(vis, s)
                : Wrecks.IsWreck(s.Kind) && WreckArt.Has(s, _art) ? WreckArt.Build(Holder(vis), s, _art, _lit)
                : s.Kind == StructureKind.Smelter && _art != null ? BuildSmelter(vis, s)
                : _art != null && BuildStructureModels(vis, s.Kind);
            if (modelled)
            {
                // A modelled visual clears and hides the root mesh, so only its child models draw.
                vis.Filter.sharedMesh = null;
                vis.Renderer.enabled = false;
            }
            else
            {
                // Foundation legs come from the terrain field at the structure's position. For
                // roofs, the join is stored in vis.RoofJoin so RefreshRoofs skips them until the
                // join changes.
                var mesh = Crafting.IsOven(s.Kind) ? Models.Oven(s.Kind, false)
                    : s.Kind == StructureKind.Foundation
                        ? Models.Foundation(s.Grade, Build.Legs(s.X, s.Y, s.Z, _client.Field), s.Y)
                        : s.Kind == StructureKind.TriFoundation
                            ? Models.TriFoundation(s.Grade, Build.TriLegs(s.X, s.Y, s.Z, s.Edge, _client.Field), s.Y)
                            : Wrecks.IsWreck(s.Kind) ? WreckModels.Mesh(s.Kind, WreckModels.Seed(s))
                            : StructureTable.IsRoof(s.Kind) ? RoofMesh(s, vis.RoofJoin = RoofJoins(s))
                            : Models.IsPartDoor(s.Kind) ? Models.DoorFixed(s.Kind)
                            : Models.Structure(s.Kind, s.Grade);
                if (Models.IsPartDoor(s.Kind)) BuildDoorParts(vis, s);
                vis.Filter.sharedMesh = mesh;
                if (mesh != null)
                    vis.Renderer.sharedMaterials = Wrecks.IsWreck(s.Kind) ? WreckModels.Materials(_art, WreckModels.Seed(s), _lit) : StructureMaterials(s.Kind, s.Grade, mesh);
                // This runs after the materials are set, because ApplyWallSide reads the
                // renderer's slots and edits them.
                if (StructureDefs.IsWallLike(s.Kind)) ApplyWallSide(vis, s);
                vis.Renderer.enabled = mesh != null;
                vis.Renderer.shadowCastingMode = ShadowCastingMode.On;
                vis.Renderer.receiveShadows = true;
            }
            // Ovens get fire on both paths. AddFire sees vis.Models, which the modelled builders
            // have already set.
            if (Crafting.IsOven(s.Kind)) AddFire(vis, s.Kind);
            RegisterLid(vis, s);
        }
        static void HangTool(ModelEntry e, Transform parent, Vector3 centre, float length,
            Quaternion rot, ModelSpawn.Lods lods)
        {
            if (e == null || !e.Valid) return;
            // Scales the model so its bounds height equals length; bounds 0.5 tall with length
            // 0.34 gives a factor of 0.68. Max guards against division by zero.
            float f = length / Mathf.Max(0.01f, e.Bounds.size.y);
            // Subtracts the rotated, scaled bounds centre so the model's middle lands on centre.
            ModelSpawn.Place(e, parent, centre - rot * (e.Bounds.center * f), rot,
                Vector3.one * f, lods, true);
        }
        Transform Holder(StructVis vis)
        {
            // The container is created on first use and reused by later builders in the same
            // rebuild.
            if (vis.Models == null)
            {
                vis.Models = new GameObject("Models");
                vis.Models.transform.SetParent(vis.Root.transform, false);
            }
            return vis.Models.transform;
        }
        bool BuildStructureModels(StructVis vis, StructureKind kind)
        {
            var lods = ModelSpawn.PropLods;
            // A false result here is returned as-is, so the kind falls back to the single mesh and
            // never reaches the crate branches.
            if (PropModels.Has(kind, _art))
                return PropModels.Build(Holder(vis), kind, _art);
            // A chest model wins. If BuildChest fails, the kind drops to the stacked-crate
            // branches below.
            if (kind is StructureKind.Box or StructureKind.LargeBox)
                if (PropModels.BuildChest(Holder(vis), kind, _art, out _)) return true;
            if (kind == StructureKind.Box)
            {
                var crate = _art.Crate;
                if (crate == null || !crate.Valid) return false;
                var parent = Holder(vis);
                var cs = crate.Bounds.size;
                var cscale = new Vector3(0.9f / cs.x, 0.35f / cs.y, 0.45f / cs.z);
                // Places four crates in a 2x2 stack. i / 2 picks the layer (0, 0, 1, 1) and i % 2
                // picks front or back at z -0.225 or +0.225. The upper layer is turned 180
                // degrees, with jitter of up to ±2.5 degrees from Hash.
                for (int i = 0; i < 4; i++)
                {
                    float th = (Hash(i, 3) - 0.5f) * 5f;
                    ModelSpawn.Place(crate, parent, new Vector3(0f, i / 2 * 0.35f, (i % 2 - 0.5f) * 0.45f),
                        Quaternion.Euler(0f, i / 2 * 180f + th, 0f), cscale, lods, true);
                }
                return true;
            }
            if (kind == StructureKind.LargeBox)
            {
                var big = _art.CrateLarge;
                if (big == null || !big.Valid) return false;
                var parentB = Holder(vis);
                var bs = big.Bounds.size;
                var bscale = new Vector3(GaugeLength / bs.x, 0.4f / bs.y, 0.45f / bs.z);
                for (int i = 0; i < 4; i++)
                {
                    float th = (Hash(i, 7) - 0.5f) * 3f;
                    // Here i % 2 turns each back crate 180 degrees, and the jitter is up to ±1.5
                    // degrees.
                    ModelSpawn.Place(big, parentB, new Vector3(0f, i / 2 * 0.4f, (i % 2 - 0.5f) * 0.45f),
                        Quaternion.Euler(0f, i % 2 * 180f + th, 0f), bscale, lods, true);
                }
                return true;
            }
            if (kind is >= StructureKind.Workbench1 and <= StructureKind.Workbench3)
            {
                var bench = _art.Workbench;
                if (bench == null || !bench.Valid) return false;
                var parent = Holder(vis);
                var s = bench.Bounds.size;
                // The bench is stretched to a fixed footprint, then a fittings mesh and two
                // hanging tools are added to the same holder.
                var scale = new Vector3(GaugeLength / s.x, 0.9f / s.y, 0.9f / s.z);
                ModelSpawn.Place(bench, parent, Vector3.zero, Quaternion.identity, scale, lods, true);
                var fit = Models.WorkbenchFittings();
                var fr = NewRenderer("Fittings", fit, Fill(fit, _art.Planks, _art.Iron, _art.Steel));
                fr.transform.SetParent(parent, false);
                HangTool(_art.Hammer, parent, new Vector3(-0.46f, 1.39f, -0.38f), 0.34f,
                    Quaternion.Euler(0f, 90f, 0f), lods);
                HangTool(_art.Axe, parent, new Vector3(-0.27f, 1.36f, -0.38f), 0.46f,
                    Quaternion.Euler(0f, 90f, 0f), lods);
                return true;
            }
            // The last fallback builds models for world loot that is not a wreck.
            return Loot.IsWorldLoot(kind) && !Wrecks.IsWreck(kind) && LootModels.Build(Holder(vis), kind, _art, _lit);
        }
        void AddFire(StructVis vis, StructureKind kind)
        {
            // The fire starts inactive and is recorded in _fires; Place activates it when the
            // oven's open state turns on.
            var fire = new GameObject("Fire");
            fire.transform.SetParent(vis.Root.transform, false);
            bool furnace = kind == StructureKind.Furnace;
            fire.transform.localPosition = furnace ? new Vector3(0f, 0.2f, 0.45f) : new Vector3(0, 0.1f, 0f);
            // A furnace with its own models gets no separate flame; only the light sits in its throat.
            bool oven = furnace && vis.Models != null;
            // Moves the light slightly deeper for furnaces that draw their own body.
            if (oven) fire.transform.localPosition = new Vector3(0f, 0.2f, 0.49f);
            if (_art != null && _art.Fire != null && !oven)
            {
                var flame = NewRenderer("Flame", Models.Flame(), new[] { _art.Fire }, shadows: false);
                flame.transform.SetParent(fire.transform, false);
                flame.transform.localScale = furnace ? new Vector3(0.6f, 0.4f, 0.25f) : Vector3.one;
            }
            var lightGo = new GameObject("Light");
            lightGo.transform.SetParent(fire.transform, false);
            // A modelled furnace keeps the light at the fire's origin. Otherwise it is raised
            // above the flame.
            lightGo.transform.localPosition = oven
                ? Vector3.zero
                : new Vector3(0f, furnace ? 0.1f : 0.5f, furnace ? DoorSwingSeconds : 0f);
            var pl = lightGo.AddComponent<Light>();
            pl.type = LightType.Point;
            pl.color = new Color(1f, 0.55f, BreakSeconds);
            pl.range = furnace ? 6f : 8f;
            pl.intensity = 2.2f;
            pl.shadows = LightShadows.None;

            vis.Fire = fire;
            vis.FireLight = pl;
            // The fire stays hidden until Place sees the oven open.
            fire.SetActive(false);
            _fires.Add(vis);
        }
        /// <summary>Yaw of the wall or opening's outward face; 0 for structures that do not turn.</summary>
        static float YawOf(StructureKind kind, byte edge, byte lockBits = 0)
        {
            // Gable walls add 180 degrees when lock bit 0 is set. Walls and openings use the edge
            // yaw, and triangle pieces use TriYaw. Turnable kinds treat the low two bits of edge
            // as quarter turns, so edge 6 gives 180. All other kinds get 0.
            if (kind == StructureKind.GableWall) return Build.EdgeYaw(edge) + ((lockBits & 1) != 0 ? 180f : 0f);
            if (StructureDefs.IsWallLike(kind) || StructureDefs.InOpening(kind))
                return Build.EdgeYaw(edge);
            if (StructureDefs.IsTri(kind)) return Build.TriYaw(edge);
            return StructureDefs.CanRotate(kind) || Wrecks.IsWreck(kind) || kind == StructureKind.Grave || SmelterRules.IsSmelterThing(kind) || kind == StructureKind.LargeBox
                ? (edge & 3) * 90f : 0f;
        }
        void Place(Structure s)
        {
            // Nothing happens for a structure with no spawned GameObject.
            if (!_structures.TryGetValue(s.Id, out var go)) return;
            float yaw = YawOf(s.Kind, s.Edge, s.Lock);
            var pos = new Vector3(s.X, s.Y, s.Z);
            if (Models.IsPartDoor(s.Kind))
            {
                go.transform.SetPositionAndRotation(pos, Quaternion.Euler(0, yaw, 0));
                // Part doors take the running animation's progress; with no animation they use 0
                // or 1 from the open state.
                PlaceDoorParts(s, _doors.TryGetValue(s.Id, out var partAnim) ? partAnim.T : (s.Open ? 1f : 0f));
                return;
            }
            if (StructureDefs.IsDoor(s.Kind) && _doors.TryGetValue(s.Id, out var anim) && anim.T > 0)
            {
                // Smoothstep easing: T 0.25 gives 0.15625 and T 0.5 gives 0.5.
                float t = anim.T * anim.T * (3 - 2 * anim.T);
                Vector3 hinge = new(0.64f, 0, -0.06f);
                // The point pos minus the rotated hinge offset stays fixed while yaw falls by up
                // to 90 degrees, so the door turns about it.
                Vector3 origin = pos - Quaternion.Euler(0, yaw, 0) * hinge;
                yaw -= 90f * t;
                pos = origin + Quaternion.Euler(0, yaw, 0) * hinge;
            }
            if (Wrecks.IsPart(s.Kind))
            {
                // Wreck parts are turned by their own open rotation at animation progress t,
                // applied after the yaw.
                float t = _doors.TryGetValue(s.Id, out var wreckAnim) ? wreckAnim.T : (s.Open ? 1f : 0f);
                go.transform.SetPositionAndRotation(pos, Quaternion.Euler(0, yaw, 0) * WreckModels.OpenRotation(s, t));
                return;
            }
            go.transform.SetPositionAndRotation(pos, Quaternion.Euler(0, yaw, 0));
            // Oven changes run only when Lit differs from Open, so the material swap happens once
            // per toggle.
            if (Crafting.IsOven(s.Kind) && _structVis.TryGetValue(s.Id, out var visc) && visc.Lit != s.Open)
            {
                visc.Lit = s.Open;
                if (visc.Fire != null) visc.Fire.SetActive(s.Open);
                // A furnace's own bodies change colour, not just its glow.
                if (visc.Models != null) PropModels.SetLit(visc.Models, s.Open, _art);
                if (visc.Renderer.enabled && _art != null)
                {
                    var ms = visc.Renderer.sharedMaterials; // body, lid, fire — lid stays trim
                    // Slot 2 is the fire slot and switches between ember and soot.
                    if (ms.Length > 2) { ms[2] = s.Open ? _art.Ember : _art.Soot; visc.Renderer.sharedMaterials = ms; }
                }
            }
        }
        /// <summary>Emissive material for a door's lock light.</summary>
        Material LockMaterial(Color c)
        {
            // Copies ember, or lit when ember is missing, and clears the base texture so the
            // colour shows flat. Emission is set to 2.2 times the colour.
            var m = new Material(_art != null && _art.Ember != null ? _art.Ember : _lit) { name = "Lock light" };
            if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", null);
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
            if (m.HasProperty("_Color")) m.SetColor("_Color", c);
            if (m.HasProperty("_EmissionColor")) { m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor", c * 2.2f); }
            return m;
        }
        Renderer LockLight(Transform door)
        {
            // The three lock materials are made on the first call and shared by every lock light
            // after that.
            if (_lockRed == null)
            {
                _lockRed = LockMaterial(new Color(1.0f, 0.12f, 0.08f));
                _lockGreen = LockMaterial(new Color(0.15f, 1.0f, 0.25f));
                _lockDim = LockMaterial(new Color(0.12f, 0.03f, 0.02f));
            }
            var dot = GameObject.CreatePrimitive(PrimitiveType.Cube);
            dot.name = "LockLight";
            // Removes the cube's collider so only its renderer remains.
            UnityEngine.Object.Destroy(dot.GetComponent<Collider>());
            dot.transform.SetParent(door, false);
            dot.transform.localPosition = Models.DoorLockLight;
            dot.transform.localScale = new Vector3(0.055f, 0.04f, 0.19f);
            var mr = dot.GetComponent<Renderer>();
            mr.shadowCastingMode = ShadowCastingMode.Off;
            // Every new light starts green.
            mr.sharedMaterial = _lockGreen;
            return mr;
        }
    }
}
