using System.Collections.Generic;
using GaldaLix.Shared;
using UnityEngine;

namespace GaldaLix.Client
{
    // Merges the settled building parts of each area of the map into one mesh per material, so a base
    // of hundreds of walls and floors draws in a handful of calls. The parts' own renderers stay in
    // place, switched off (Merged lists them, for whoever still needs their shapes); any change in an
    // area hands it back to them at once, and the area is merged again once it has been still a while.
    public sealed class StructureBatcher
    {
        public static readonly HashSet<Renderer> Merged = new HashSet<Renderer>();

        const float Cell = 24f, Settle = 1.5f;

        sealed class Batch
        {
            public readonly List<Renderer> Sources = new List<Renderer>();
            public readonly List<GameObject> Meshes = new List<GameObject>();
        }

        readonly WorldView _view;
        readonly GameClient _client;
        readonly Transform _root;
        readonly Dictionary<(int, int), float> _dirty = new Dictionary<(int, int), float>();
        readonly Dictionary<(int, int), Batch> _batches = new Dictionary<(int, int), Batch>();
        readonly Dictionary<int, (int, int)> _cellOf = new Dictionary<int, (int, int)>();
        readonly List<(int, int)> _due = new List<(int, int)>();

        public StructureBatcher(WorldView view, GameClient client, Transform parent)
        {
            _view = view;
            _client = client;
            _root = new GameObject("Merged structures").transform;
            _root.SetParent(parent, false);
            client.StructureAdded += Touch;
            client.StructureChanged += Touch;
            client.StructureRemoved += id => { if (_cellOf.TryGetValue(id, out var c)) { _cellOf.Remove(id); Dirty(c); } };
            client.WorldReady += TouchAll;
            TouchAll();
        }

        void TouchAll()
        {
            if (_client.Structures == null) return;
            foreach (var s in _client.Structures.All.Values) Touch(s);
        }

        static (int, int) CellAt(float x, float z) => ((int)Mathf.Floor(x / Cell), (int)Mathf.Floor(z / Cell));

        // A part changes its neighbours' shapes too (wall sides, roof joins), so the areas within
        // reach of it go back to their own renderers as well.
        void Touch(Structure s)
        {
            var c = CellAt(s.X, s.Z);
            if (_cellOf.TryGetValue(s.Id, out var was) && was != c) Dirty(was);
            _cellOf[s.Id] = c;
            const float reach = 6f;
            for (int i = 0; i < 4; i++) Dirty(CellAt(s.X + ((i & 1) == 0 ? -reach : reach), s.Z + ((i & 2) == 0 ? -reach : reach)));
        }

        void Dirty((int, int) c)
        {
            Unmerge(c);
            _dirty[c] = Time.time;
        }

        // Merges one settled area a frame, so a freshly loaded base spreads its cost.
        public void Update()
        {
            _due.Clear();
            foreach (var kv in _dirty) if (Time.time - kv.Value >= Settle) { _due.Add(kv.Key); break; }
            foreach (var c in _due)
            {
                _dirty.Remove(c);
                Merge(c);
            }
        }

        static bool Mergeable(StructureKind k) => StructureDefs.IsGraded(k) && !StructureDefs.IsDoor(k);

        void Merge((int, int) c)
        {
            var byMat = new Dictionary<Material, List<CombineInstance>>();
            var batch = new Batch();
            var toRoot = _root.worldToLocalMatrix;
            foreach (var kv in _cellOf)
            {
                if (kv.Value != c || !_client.Structures.All.TryGetValue(kv.Key, out var s) || !Mergeable(s.Kind)) continue;
                var go = _view.StructureObject(kv.Key);
                if (go == null || !go.activeInHierarchy || go.GetComponentInChildren<LODGroup>() != null) continue;
                foreach (var r in go.GetComponentsInChildren<MeshRenderer>())
                {
                    var mf = r.GetComponent<MeshFilter>();
                    var mats = r.sharedMaterials;
                    if (!r.enabled || mf == null || mf.sharedMesh == null || mats.Length < mf.sharedMesh.subMeshCount) continue;
                    bool opaque = true;
                    foreach (var m in mats) opaque &= m != null && m.renderQueue < 3000;
                    if (!opaque) continue;
                    var at = toRoot * r.transform.localToWorldMatrix;
                    for (int i = 0; i < mf.sharedMesh.subMeshCount; i++)
                    {
                        if (!byMat.TryGetValue(mats[i], out var list)) byMat[mats[i]] = list = new List<CombineInstance>();
                        list.Add(new CombineInstance { mesh = mf.sharedMesh, subMeshIndex = i, transform = at });
                    }
                    r.enabled = false;
                    Merged.Add(r);
                    batch.Sources.Add(r);
                }
            }
            if (batch.Sources.Count == 0) return;
            foreach (var kv in byMat)
            {
                var mesh = new Mesh { name = "merged " + c + " " + kv.Key.name, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
                mesh.CombineMeshes(kv.Value.ToArray(), true, true);
                var go = new GameObject(mesh.name);
                go.transform.SetParent(_root, false);
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                var mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterial = kv.Key;
                batch.Meshes.Add(go);
            }
            _batches[c] = batch;
        }

        void Unmerge((int, int) c)
        {
            if (!_batches.TryGetValue(c, out var b)) return;
            _batches.Remove(c);
            foreach (var r in b.Sources)
            {
                Merged.Remove(r);
                if (r != null) r.enabled = true;
            }
            foreach (var go in b.Meshes)
            {
                if (go == null) continue;
                Object.Destroy(go.GetComponent<MeshFilter>().sharedMesh);
                Object.Destroy(go);
            }
        }
    }
}
