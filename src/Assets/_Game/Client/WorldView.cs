/*
 * Builds and maintains the client's 3D view of the world from the GameClient's streamed state.
 * Init runs once and does the whole setup: it picks a quality tier, then the materials, the
 * camera, the terrain and the helper views. It then creates visuals for every node and structure
 * already known, pre-builds object pools, and finally subscribes to the client's events. After
 * that, AddNode, AddStructure, UpdateStructure, RemoveStructure and OnNodeLayer keep the _nodes,
 * _nodeList, _structures, _structVis and _doors tables in step with the client. They also raise
 * dirty flags (grass, wall sides, roofs) for later passes to rebuild.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using GaldaLix.Shared;

namespace GaldaLix.Client
{
    /// <summary>
    /// Renders the world. Nodes and structures are created lazily as they stream in.
    /// </summary>
    public sealed partial class WorldView : MonoBehaviour
    {
        public void Init(GameClient client)
        {
            _client = client;
            _art = ArtLibrary.Instance;
            // High quality needs a non-mobile build and quality level 1 or above; this one flag
            // drives draw distances, fog, clip plane, HDR, grass and decor density.
            _hq = !Settings.IsMobile && QualitySettings.GetQualityLevel() >= 1;
            NodeDrawDistance = _hq ? 320f : 170f;
            _fogDistance = _hq ? 650f : 300f;
            // The keyword is global, so it switches every shader that checks CINDER_HQ, not only
            // this view's materials.
            if (_hq)
                Shader.EnableKeyword("CINDER_HQ");
            else Shader.DisableKeyword("CINDER_HQ");
            if (MobileQuality.Apply() == MobileQuality.Tier.High) NodeDrawDistance = 110f;
            var lit = Resources.Load<Shader>("CinderLit");
            var ghostShader = Resources.Load<Shader>("CinderTransparent");

            // The art pack's shared vertex-colour material; without the pack the plain lit shader is used.
            _lit = _art != null && _art.VertexLit != null ? _art.VertexLit : new Material(lit) { enableInstancing = true };
            // The plain shader path turns vertex colours on, because the procedural meshes carry
            // their colour in vertices.
            if (_art == null) { _lit.SetFloat("_VertexColor", 1f); _lit.SetFloat("_Smoothness", 0.2f); }
            // The sea always gets its own material instance, because a heightmap texture and rect
            // are set on it later.
            _sea = _art != null && _art.Water != null ? new Material(_art.Water) : new Material(ghostShader);
            if (_art == null) _sea.SetColor("_Color", new Color(0.16f, 0.38f, 0.5f, 0.82f));
            _ghostMat = new Material(_art != null && _art.Ghost != null ? _art.Ghost : new Material(ghostShader));

            // The four chip materials are shared with the art pack or with _lit; code that edits
            // them must not assume it owns them.
            _chipWood = _art != null ? _art.Planks : _lit;
            _chipStone = _art != null ? _art.Stone : _lit;
            _chipMetal = _art != null ? _art.Iron : _lit;
            _chipLeaf = _art != null ? _art.Leaf : _lit;
            // Sulfur is always a private copy with vertex colour off, so its yellow base colour
            // shows instead of the mesh colours.
            _chipSulfur = new Material(_lit);
            _chipSulfur.SetColor("_BaseColor", new Color(0.8f, 0.68f, 0.18f));
            _chipSulfur.SetFloat("_VertexColor", 0f);

            var camGo = _art != null && _art.CameraRig != null
                ? Instantiate(_art.CameraRig) : new GameObject("Camera", typeof(Camera));
            // Renamed either way, so the instantiated rig and the bare fallback carry the same
            // name.
            camGo.name = "Camera";
            camGo.transform.SetParent(transform);
            Cam = camGo.GetComponent<Camera>();
            Cam.fieldOfView = FieldOfView;
            Cam.nearClipPlane = 0.1f;
            Cam.farClipPlane = _hq ? 700f : 320f;
            Cam.allowHDR = _hq;
            CullLayers.Apply(Cam, Settings.IsMobile);
            MobileQuality.SetupCamera(Cam);
            // The listener rides on the camera, so all world audio is heard from the view
            // position.
            camGo.AddComponent<AudioListener>();
            _marks = gameObject.AddComponent<NodeMarks>();
            _marks.Init(Cam);
            if (_art != null)
            {
                // Trees with the separate birch and conifer handling only exist with the art pack;
                // BuildNodeVisual checks _birches for null.
                _birches = gameObject.AddComponent<TreeKit>();
                _birches.Init(ArtMaterial("bark", "branches"), ArtMaterial("canopy"), _lit, _art.PineBark);
            }

            _dayNight = new DayNight(transform, _art, _hq);
            // Terrain first: the field height sampler below needs the heightmap texture to exist.
            _ground = new GroundMap(_client.Field, _client.Nodes.Values);
            BuildTerrain();
            _monumentView = new MonumentView(transform, _client.Monuments, _lit, Settings.IsMobile);
            _guardView = new GuardView(transform, _client);
            // Animation callback: guards ask the guard view, players answer with their avatar's
            // gait phase only if the avatar exists and its root is active.
            _client.DrawnGait = (guard, id) => guard ? _guardView.Gait(id)
                : _players.TryGetValue(id, out RemoteBody r) && r.Avatar != null && r.Root.activeSelf
                    ? r.Avatar.GaitPhase : -1f; // -1: this view cannot say — the client self-animates
            _showcaseView = new ShowcaseView(transform, _client, _art, _lit);

            // The sea quad sits at the world origin with height zero, which matches the _SeaLevel
            // of 0 given to the terrain material in BuildTerrain.
            NewRenderer("Sea", Models.SeaQuad(), _sea).transform.position = new Vector3(0f, 0f, 0f);
            if (_art != null)
            {
                // The sea shader samples the ground heightmap. The rect packs the map's offset
                // (with pad 1 it is -401 on both axes) and an inverse span of 1/(Res*2).
                _sea.SetTexture("_HeightTex", _ground.HeightTexture());
                var pad = 1f;
                _sea.SetVector("_HeightRect", new Vector4(-400f - pad, -400f - pad, 1f / (_ground.Res * 2f), 0f));
            }
            if (_art != null && _art.Grass != null)
                _grass = new GrassField(_ground, _art.Grass, _hq) { Enabled = Settings.Grass };
            _decor = new Decor(transform, _art, _client.Field, _hq);
            // Without high quality, decor fades at 80% of the node draw distance.
            _decor.DrawDistance = _hq ? 260f : NodeDrawDistance * 0.8f;
            EconomyView.Build(transform, _client.Field, _art, _lit, _sea, _decor);
            _animals = new AnimalView(transform, _client, _lit, _hq);
            LooksPrewarm.Run(_art);

            // Streamed-in state is replayed through the same methods the events use, so early and
            // late arrivals take one path.
            foreach (var n in _client.Nodes.Values) AddNode(n);
            foreach (var s in _client.Structures.All.Values) AddStructure(s);
            // Set once after all structures exist, because AddStructure only flags grass for low
            // decks.
            _grassDirty = true;
            // One placement preview model, reused by swapping its mesh and renderer, which are
            // cached here; it starts hidden.
            _ghost = NewRenderer("Ghost", Models.Structure(StructureKind.Foundation, BuildGrade.Straw), _ghostMat);
            _ghostFilter = _ghost.GetComponent<MeshFilter>();
            _ghostRenderer = _ghost.GetComponent<MeshRenderer>();
            _ghost.SetActive(false);

            _vm = ViewModel.Create(Cam);
            _held = _vm.Holder;
            _weapons = new WeaponView(transform, Cam, _client, _lit, _hq);
            _ranged = new RangedView(transform, _client, _lit, _hq, _weapons);
            _ranged.OwnLaunchPoint = OwnLaunchPoint;
            _charges = new ChargeView(transform, _client, _lit, _weapons.Fx);
            InitAirdropViews();
            _weapons.Fx.Cover = _ground;
            // Reduces the remote muzzle lookup to its first two values for the feedback code.
            _weapons.Feedback.Locate = id =>
            {
                var m = RemoteMuzzle(id);
                return (m.Item1, m.Item2);
            };

            var rock = Models.Chip(NodeKind.Stone);
            // Up to 64 debris renderers, created on demand through the factory, all sharing _lit
            // and starting with the stone chip mesh.
            _debris = new DebrisPool(m => NewRenderer("Debris", m, _lit), rock, 64);
            // Felled-tree models are pre-made once for each slot of _fallers and kept hidden until
            // a tree falls.
            for (int i = 0; i < _fallers.Length; i++)
            {
                var go = NewRenderer("Felled", Models.Node(NodeKind.Tree, 0), _lit);
                go.SetActive(false);
                _fallers[i] = new Faller { T = go.transform, F = go.GetComponent<MeshFilter>() };
            }
            // Six hidden pickup tokens are pooled so collecting doesn't allocate renderers.
            for (int i = 0; i < 6; i++)
            {
                var go = NewRenderer("Pickup", Models.Chip(NodeKind.Tree), _lit);
                go.SetActive(false);
                _tokens.Add(go.transform);
            }
            _ready = true;
            _vehicles = new VehicleView(this, _client, transform, _art);

            // Events are wired last, so no handler runs before the tables and pools above exist.
            _client.StructureAdded += AddStructure;
            _client.StructureRemoved += RemoveStructure;
            // Delegates run in subscription order, so the visual is rebuilt and placed before
            // OnStructureChanged sees the change.
            _client.StructureChanged += UpdateStructure;
            _client.StructureChanged += OnStructureChanged;
            _client.NodeChanged += OnNodeChanged;
            _client.NodeLayerChanged += OnNodeLayer;
            _client.PlayerGone += p =>
            {
                // A departed player's body is destroyed and dropped from the table; its swing
                // sequence state is cleared even when no body was present.
                if (_players.TryGetValue(p.Id, out var r)) { Destroy(r.Root); _players.Remove(p.Id); }
                SwingSequence.Forget(p.Id);
            };
            _client.Fx += OnFx;
            InitCrashes();

            _merge = new StructureBatcher(this, _client, transform);
            AvatarEquipment.HeldFactory = (item, parent) => MakeHeld(item, parent, false);
            _weapons.ThirdPersonShot = OwnBodyShot;
        }

        /// <summary>
        /// Convenience overload: one material and no shadows.
        /// </summary>
        GameObject NewRenderer(string name, Mesh mesh, Material mat) => NewRenderer(name, mesh, new[] { mat });

        /// <summary>A child model of the world.</summary>
        GameObject NewRenderer(string name, Mesh mesh, Material[] mats, bool shadows = false)
        {
            // Parented with worldPositionStays false, so the model starts at the world root's
            // local origin and is positioned by the caller. Light probes are always off; the
            // shadows flag also switches casting, receiving and probe blending together.
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterials = mats;
            r.shadowCastingMode = shadows ? ShadowCastingMode.On : ShadowCastingMode.Off;
            r.receiveShadows = shadows;
            r.lightProbeUsage = LightProbeUsage.Off;
            r.reflectionProbeUsage = shadows ? ReflectionProbeUsage.BlendProbes : ReflectionProbeUsage.Off;
            return go;
        }

        /// <summary>Repeats the last material across a merged mesh's extra submeshes.</summary>
        static Material[] Fill(Mesh mesh, params Material[] mats)
        {
            // At least one slot even for a mesh with no submeshes. Example: three submeshes and
            // materials (a, b) give (a, b, b). The caller must pass at least one material, or the
            // index goes negative.
            var all = new Material[Mathf.Max(1, mesh.subMeshCount)];
            for (int i = 0; i < all.Length; i++) all[i] = mats[Mathf.Min(i, mats.Length - 1)];
            return all;
        }

        void BuildTerrain()
        {
            // The field has Resolution height samples per side, so it has one fewer cell.
            int cells = _client.Field.Resolution - 1;
            var mat = _art != null && _art.Terrain != null ? _art.Terrain : _lit;
            if (_art != null && _art.Terrain != null)
                mat.SetFloat("_SeaLevel", 0f);
            // Tiles the field in square chunks; the last row and column are clipped. Example:
            // Resolution 100 gives 99 cells; with 32-cell chunks the starts are 0, 32, 64 and 96,
            // and the last chunk is 3 cells wide.
            for (int z0 = 0; z0 < cells; z0 += TerrainChunkCells)
                for (int x0 = 0; x0 < cells; x0 += TerrainChunkCells)
                {
                    var mesh = _ground.Chunk(x0, z0, Mathf.Min(TerrainChunkCells, cells - x0),
                        Mathf.Min(TerrainChunkCells, cells - z0));
                    // A chunk that yields no mesh is skipped; terrain is the only node-independent
                    // geometry here that casts and receives shadows.
                    if (mesh != null) NewRenderer("Terrain", mesh, new[] { mat }, shadows: true);
                }
        }

        /// <summary>
        /// Mixes id and salt into two seeds, so each salt gives its own repeatable stream of values
        /// for the same id.
        /// </summary>
        static float Hash(int id, int salt) => GroundMap.Hash01(id * 31 + salt, salt * 17 - id);

        /// <summary>A stable lottery whose odds drift slowly across the island.</summary>
        static bool IsBirch(NodeVis v)
        {
            float odds = DoorSwingSeconds + 0.25f * Mathf.Sin(v.Pos.x * 0.011f + 1.7f) * Mathf.Cos(v.Pos.z * 0.013f - 0.6f);
            return Hash(v.Id, 7) < odds;
        }

        /// <summary>A point above a placed node's surface.</summary>
        Vector3 SurfacePoint(NodeVis v, float angle, float height)
        {
            // A node with no spawn record falls back to a circle of the weak-spot radius around
            // its stored position.
            if (!_client.Nodes.TryGetValue(v.Id, out var spawn))
            {
                float r = WeakSpot.SurfaceRadius(v.Kind);
                return v.Pos + new Vector3(Mathf.Sin(angle) * r, height, Mathf.Cos(angle) * r);
            }
            NodeShapes.Point(in spawn, angle, height, out float x, out float y, out float z);
            return new Vector3(x, y, z);
        }

        /// <summary>The rock models for a node kind; falls back to the generic rocks when the
        /// kind's own list is empty.</summary>
        ModelEntry[] RockSet(NodeKind kind)
        {
            // Assumes _art is non-null; callers only reach this inside BuildNodeVisual's art
            // branch.
            var set = kind switch
            {
                NodeKind.Sulfur => _art.SulfurRocks,
                NodeKind.Metal => _art.MetalRocks,
                _ => _art.Rocks,
            };
            return set != null && set.Length != 0 ? set : _art.Rocks;
        }

        /// <summary>The first sapling material whose name contains one of the words.</summary>
        Material ArtMaterial(params string[] words)
        {
            // Walks every valid sapling prefab, inactive renderers included, and returns the first
            // material whose lower-cased name contains any of the words. The words must be lower
            // case, and their order gives no priority.
            if (_art == null || _art.Saplings == null) return null;
            foreach (var s in _art.Saplings)
                if (s != null && s.Valid)
                    foreach (var r in s.Prefab.GetComponentsInChildren<Renderer>(true))
                        foreach (var m in r.sharedMaterials)
                            if (m != null)
                                foreach (var w in words)
                                    if (m.name.ToLowerInvariant().Contains(w)) return m;
            return null;
        }

        void AddNode(in NodeSpawn n)
        {
            var go = new GameObject("Node");
            go.transform.SetParent(transform, false);
            // Yaw and phase come from the id alone, so a node looks the same on every client and
            // every reload. Example: id 10 gives yaw 470 % 360 = 110 degrees and phase 0.18 of a
            // turn.
            var v = new NodeVis
            {
                Id = n.Id, Kind = n.Kind, Go = go, T = go.transform,
                Pos = new Vector3(n.X, n.Y, n.Z),
                Yaw = (n.Id * 47) % 360, Phase = n.Id * 0.618f % 1f * Mathf.PI * 2f,
            };
            // The model is built first; squash scale and rest position are applied to the root
            // afterwards, so they cover the whole model.
            BuildNodeVisual(v);
            // Anything already cleared when it streams in is sunk from the start.
            v.Squash = v.SquashTo = n.Layer > 0 ? 1f : 0f;
            ApplySquashScale(v);
            v.T.SetPositionAndRotation(RestPos(v), Quaternion.Euler(0f, v.Yaw, 0f));
            bool alive = _client.IsNodeAlive(n.Id);
            // Dead nodes still get a full visual, kept inactive and paired with a stump, so a
            // respawn only needs reactivation.
            go.SetActive(alive);
            _nodes[n.Id] = v;
            _nodeList.Add(v); // the frame loop samples this, not the dictionary
            if (!alive) SetStump(v, on: true);
        }

        /// <summary>The eased sinking progress of a node.</summary>
        static float SquashEase(NodeVis v) => Ease.InOutCubic(Mathf.Clamp01(v.Squash));

        /// <summary>A cleared vein eased below the ground.</summary>
        static Vector3 RestPos(NodeVis v) =>
            v.Squash > 0f ? v.Pos + Vector3.down * (0.38f * SquashEase(v)) : v.Pos;

        /// <summary>The shrink of a cleared vein.</summary>
        static void ApplySquashScale(NodeVis v)
        {
            // Nodes that are not squashed and not heading there keep their scale untouched. At
            // full squash the scale is 0.8.
            if (v.Squash <= 0f && v.SquashTo <= 0f) return;
            float k = Mathf.Lerp(1f, .8f, SquashEase(v));
            v.T.localScale = new Vector3(k, k, k);
        }

        /// <summary>A node's own surface copy for snapping marks, looked up once;
        /// only rocks have one.</summary>
        MeshFilter[] SurfaceOf(NodeVis v)
        {
            if (!NodeShapes.IsRock(v.Kind)) return null;
            // The flag caches a miss as well as a hit, so a rock without a surface mesh is not
            // searched again; an empty result is stored as null.
            if (!v.SurfaceLooked) { v.SurfaceLooked = true;
                v.Surface = RockSurface.Lod0(v.T);
                if (v.Surface.Length == 0) v.Surface = null; }
            return v.Surface;
        }

        /// <summary>A node changed layer: a raised layer sinks it into the ground. Nearby visible
        /// nodes burst into chips and ease down; others jump straight to the new pose.</summary>
        void OnNodeLayer(int id, byte layer)
        {
            // Layer changes for nodes with no visual are ignored.
            if (!_nodes.TryGetValue(id, out var v)) return;
            // Only the target is set on this branch; Squash itself is left for the frame update to
            // move towards it.
            v.SquashTo = layer > 0 ? 1f : 0f;
            v.SpotLayer = -1; // the impact point moved with it
            if (_marks != null) _marks.Clear(id);
            // Only an active node close to the viewer gets the burst: nine chips, dust, an impact
            // effect, camera and node shake, and a queued crack pass.
            if (v.Go.activeSelf && v.Near)
            {
                var mesh = Models.Chip(v.Kind); var mat = ChipMaterial(v.Kind);
                float chipRise = GaugeLength;
                for (int i = 0; i < 9; i++)
                {
                    float a = UnityEngine.Random.Range(0f, Mathf.PI * 2f), r = UnityEngine.Random.Range(.1f, .85f);
                    var origin = v.Pos + new Vector3(Mathf.Sin(a) * r, UnityEngine.Random.Range(chipRise * .55f, chipRise * .95f), Mathf.Cos(a) * r);
                    var vel = new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)) * UnityEngine.Random.Range(1.2f, 2.8f) + Vector3.up * UnityEngine.Random.Range(1.5f, 3.5f);
                    _debris.Spawn(mesh, mat, origin, vel, UnityEngine.Random.Range(i < 4 ? 3.2f : chipRise, i < 4 ? 4.8f : 2.6f),
                        UnityEngine.Random.Range(1.3f, 2.0f), Ground(v));
                }
                Dust(v.Pos + Vector3.up * (chipRise * 0.75f), 4, 1.2f);
                _weapons.Fx.Impact(FxKind.BulletMetal, v.Pos + Vector3.up * (chipRise * 0.7f), Vector3.down);
                ShakeCamera(v.Pos.x, v.Pos.y + 1f, v.Pos.z, 0.25f, 8f);
                v.Shake = 1f; v.ShakeAmp = Mathf.Max(v.ShakeAmp, 1.2f);
                _pendingCracks.Add(v);
            }
            else
            {
                // Current and target are equal here, so no easing remains for this node.
                v.Squash = v.SquashTo; // never seen: it simply arrives below the ground
                ApplySquashScale(v);
                v.T.SetPositionAndRotation(RestPos(v), Quaternion.Euler(0f, v.Yaw, 0f));
            }
        }

        /// <summary>Puts a few crack marks on a rock's surface.</summary>
        void CrackRock(NodeVis v, int count, float size)
        {
            // Needs both the mark system and the node's spawn shape, otherwise it does nothing.
            if (_marks == null) return;
            if (!_client.Nodes.TryGetValue(v.Id, out var spawn)) return;
            var surface = SurfaceOf(v); // null = analytic shape
            float top = NodeShapes.Top(in spawn);
            for (int i = 0; i < count; i++)
            {
                // Cracks land at a random angle and at 20–75% of the rock's top height. They are
                // snapped to the real mesh when SurfaceOf found one, otherwise they stay on the
                // analytic shape. Each crack's size varies by ±20%.
                float a = UnityEngine.Random.Range(0f, Mathf.PI * 2f), y = top * UnityEngine.Random.Range(.2f, .75f);
                NodeShapes.Point(in spawn, a, y, out float px, out float py, out float pz);
                NodeShapes.Normal(in spawn, a, y, out float nx, out float ny, out float nz);
                var point0 = new Vector3(px, py, pz);
                var normal0 = new Vector3(nx, ny, nz);
                RockSurface.Snap(surface, point0, normal0, out Vector3 point, out Vector3 normal);
                _marks.Crack(v.Id, v.T, point, normal, size * UnityEngine.Random.Range(.8f, 1.2f));
            }
        }

        void BuildNodeVisual(NodeVis v)
        {
            ModelEntry model = null;
            var scale = Vector3.one;
            var offset = Vector3.zero;
            // Rock LODs are the default; each branch that finds a model may change the mode.
            var mode = ModelSpawn.RockLods;
            // A showcase entry, when present, replaces the id-hash choices with its fixed picks.
            var showcase = ShowcaseLayout.ByNodeId(v.Id);
            if (_art != null)
            {
                switch (v.Kind)
                {
                    case NodeKind.Tree:
                        mode = ModelSpawn.TreeLods;
                        if (_birches != null && (showcase != null ? showcase.Birch : IsBirch(v)))
                        {
                            // Birches stretch only vertically, by 0.9 to 1.15, and the recorded
                            // height follows that stretch.
                            model = _birches.Entry(showcase != null ? showcase.B % 4 : (int)(Hash(v.Id, 4) * 4f));
                            float h = .9f + Hash(v.Id, 1) * .25f;
                            scale = new Vector3(1f, h, 1f);
                            v.Height = model.Bounds.size.y * h;
                        }
                        else if ((model = showcase != null ? ShowcaseView.Nth(_art.Trees, showcase.B) : ArtLibrary.Pick(_art.Trees, v.Id)) != null)
                        {
                            // Conifers are scaled to a 9.6 target height; the offset moves the
                            // trunk axis onto the node position.
                            float height = ModelSpawn.ToHeight(model, 9.6f);
                            if (_birches != null) model = _birches.Conifer(model, out height);
                            float stand = height * (0.85f + Hash(v.Id, 1) * DoorSwingSeconds);
                            scale = new Vector3(height, stand, height);
                            offset = new Vector3(-model.TrunkAxis.x * height, 0f, -model.TrunkAxis.y * height);
                            v.Height = model.Bounds.size.y * stand;
                        }
                        break;
                    case NodeKind.Stone: case NodeKind.Metal: case NodeKind.Sulfur:
                        // Closed-mesh rocks only; the model-less fallback below holds whenever
                        // the pull comes up empty.
                        var rocks = ArtLibrary.Closed(RockSet(v.Kind));
                        // If the kind's closed rocks run out, the generic closed rocks are tried
                        // before giving up to the fallback mesh.
                        if (rocks.Length == 0) rocks = ArtLibrary.Closed(_art.Rocks);
                        model = showcase != null ? ShowcaseView.Nth(rocks, showcase.B)
                            : ArtLibrary.Pick(rocks, v.Id * 3 + (int)v.Kind);
                        if (model != null) RockFit.Fit(model, out scale, out offset);
                        break;
                    default:
                        model = showcase != null ? ShowcaseView.Nth(_art.Bushes, showcase.B) : ArtLibrary.Pick(_art.Bushes, v.Id);
                        if (model != null)
                        {
                            // Bushes and other kinds are scaled to a height between 1.1 and 1.45.
                            scale = Vector3.one * ModelSpawn.ToHeight(model, 1.1f + Hash(v.Id, 2) * 0.35f);
                            mode = ModelSpawn.PropLods;
                        }
                        break;
                }
            }
            if (model == null)
            {
                // The procedural fallback casts shadows; returning here also skips the ore, cover
                // and berry decoration, which all need a model.
                NewRenderer("Mesh", Models.Node(v.Kind, v.Id), new[] { _lit }, shadows: true).transform.SetParent(v.T, false);
                return;
            }
            v.Model = model;
            v.ModelPos = offset;
            v.ModelScale = scale;
            var node = ModelSpawn.Place(model, v.T, offset, Quaternion.identity, scale, mode);
            // Ore takes a mineral variant of the model's materials (see ArtLibrary.OreVariant).
            if (v.Kind == NodeKind.Metal || v.Kind == NodeKind.Sulfur)
                foreach (var r in node.GetComponentsInChildren<Renderer>(true))
                {
                    // Unity hands out a copy of the material array, so the swapped materials only
                    // apply once the array is assigned back.
                    var mats = r.sharedMaterials;
                    for (int i = 0; i < mats.Length; i++) mats[i] = _art.OreVariant(mats[i], v.Kind == NodeKind.Sulfur);
                    r.sharedMaterials = mats;
                }
            if (v.Kind == NodeKind.Bush)
            {
                // Ground cover around the bush so it reads as a thicket. Re-rolled per id so
                // neighbouring copies don't match.
                for (int c = 0; c < 3; c++)
                {
                    // Two extra bushes with shifted seeds and one fern; a missing pick is skipped,
                    // not replaced. The rotation multiplies by 57 to turn radians into roughly
                    // degrees.
                    var cover = c < 2 ? ArtLibrary.Pick(_art.Bushes, v.Id + 7 + c * 13)
                                      : ArtLibrary.Pick(_art.Ferns, v.Id);
                    if (cover == null) continue;
                    float ang = c * 2.1f + Hash(v.Id, 30 + c) * 2f;
                    var off = new Vector3(Mathf.Sin(ang), 0f, Mathf.Cos(ang)) * (c < 2 ? DoorSwingSeconds : 0.15f);
                    ModelSpawn.Place(cover, v.T, off, Quaternion.Euler(0f, ang * 57f, 0f),
                        Vector3.one * (c < 2 ? scale.x * (0.7f + Hash(v.Id, MaxBlobs + c) * 0.25f) : 1.5f),
                        ModelSpawn.SmallLods, false);
                }
            }
            // Berries around the bush, placed off another hash stream so the two are uncorrelated.
            if (v.Kind == NodeKind.Bush && _art.Berry != null)
            {
                // Six berry clusters spaced evenly around the bush with jitter up to 0.15 of a
                // turn. They sit at 38% of the wider footprint half-size and at 45–80% of the bush
                // height.
                float bush = model.Bounds.size.y * scale.y, spread = Mathf.Max(model.Bounds.size.x, model.Bounds.size.z) * scale.x * 0.38f;
                for (int i = 0; i < 6; i++)
                {
                    float a = (i / 6f + Hash(v.Id, 10 + i) * 0.15f) * Mathf.PI * 2f;
                    var berry = NewRenderer("Berries", Models.Berries(i), new[] { _art.Berry });
                    berry.transform.SetParent(v.T, false);
                    berry.transform.localPosition = new Vector3(Mathf.Sin(a) * spread, bush * (0.45f + Hash(v.Id, 20 + i) * 0.35f), Mathf.Cos(a) * spread);
                }
            }
        }

        void AddStructure(Structure s)
        {
            // The root is registered in both tables before the visual is built, so code reached
            // from BuildStructureVisual can find it by id.
            var go = new GameObject(s.Kind.ToString());
            go.transform.SetParent(transform, false);
            var vis = new StructVis
            {
                Root = go,
                Filter = go.AddComponent<MeshFilter>(),
                Renderer = go.AddComponent<MeshRenderer>(),
            };
            vis.Renderer.lightProbeUsage = LightProbeUsage.Off;
            _structures[s.Id] = go;
            _structVis[s.Id] = vis;
            BuildStructureVisual(vis, s);
            // Door animation is chosen in priority order: part doors reuse the light from the
            // visual just built, plain doors get a lock light, and wreck parts get none. Starting
            // T at the current open state avoids a swing on spawn.
            if (Models.IsPartDoor(s.Kind))
                _doors[s.Id] = new DoorAnim { S = s, T = s.Open ? 1f : 0f, Light = vis.PartLight };
            else if (StructureDefs.IsDoor(s.Kind))
                _doors[s.Id] = new DoorAnim { S = s, T = s.Open ? 1f : 0f, Light = LockLight(go.transform) };
            else if (Wrecks.IsPart(s.Kind))
                _doors[s.Id] = new DoorAnim { S = s, T = s.Open ? 1f : 0f };
            Place(s);
            StructureAppeared(go, s);
            // Low decks and roofs raise dirty flags so the batched passes rebuild later, not once
            // per structure here.
            if (LowDeck(s.Kind)) { _grassDirty = true; _wallSidesDirty = true; }
            if (StructureTable.IsRoof(s.Kind)) _roofsDirty = true;
            // Decor is cleared around the structure, over 2.4 units for graded kinds and 1.2 for
            // the rest.
            _decor?.Clear(new Vector3(s.X, s.Y, s.Z), StructureDefs.IsGraded(s.Kind) ? 2.4f : 1.2f, true);
        }

        void RemoveStructure(int id)
        {
            // Safe against unknown ids: each table is checked on its own.
            if (_structures.TryGetValue(id, out var go)) { StructureGone(go, id); _structures.Remove(id); }
            if (_structVis.TryGetValue(id, out var vis))
            {
                // The stored visual's kind is used, since the structure itself may already be
                // gone.
                if (LowDeck(vis.Kind)) _wallSidesDirty = true;
                if (StructureTable.IsRoof(vis.Kind)) _roofsDirty = true;
                _fires.Remove(vis);
                _structVis.Remove(id);
            }
            _doors.Remove(id);
            // Grass is always rebuilt on removal, whatever the kind.
            _grassDirty = true;
        }

        void UpdateStructure(Structure s)
        {
            if (!_structVis.TryGetValue(s.Id, out var vis)) return;
            // A full rebuild only on a grade or kind change; other changes just re-place the root.
            if (vis.Grade != s.Grade || vis.Kind != s.Kind)
            {
                BuildStructureVisual(vis, s);
                // A rebuilt part door gets its light reference refreshed from the new visual.
                if (Models.IsPartDoor(s.Kind) && _doors.TryGetValue(s.Id, out var anim)) anim.Light = vis.PartLight;
            }
            Place(s);
        }

        /// <summary>A pale, slightly metallic copy of the given material, made once and shared.</summary>
        Material Galvanised(Material src)
        {
            // Only the first non-null source is copied; every later call returns that same
            // galvanised material, whatever source it is given.
            if (src == null) return null;
            if (_galvanised != null) return _galvanised;
            var m = new Material(src) { name = src.name + " (galvanised)" };
            // Each property is set only if the shader has it, so the copy works across shaders
            // with different property names.
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", new Color(0.93f, 0.95f, 0.95f, 1f));
            if (m.HasProperty("_Color")) m.SetColor("_Color", new Color(0.93f, 0.95f, 0.95f, 1f));
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0.18f);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0.35f);
            if (m.HasProperty("_EnvironmentReflections")) m.SetFloat("_EnvironmentReflections", 0f);
            return _galvanised = m;
        }
    }
}
