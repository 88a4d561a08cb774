/*
 * Spawns scenery props from a height field's prop list under one holder object, then manages their
 * visibility. The constructor records every spawned object and its ground position in two parallel
 * lists. It also files non-solid props into a grid of 8-unit cells keyed by cell coordinates.
 * Clear looks only at the grid cells that overlap a circle, hides the non-solid props inside it
 * and remembers them. Update walks the parallel lists a slice at a time, turning props on within
 * DrawDistance and off beyond it, and keeps remembered props off.
 */
using System.Collections.Generic;
using GaldaLix.Shared;
using UnityEngine;

namespace GaldaLix.Client {
    /// Batched environment
    public sealed class Decor {
        private const float GridCell = 8f;
        /// <summary>
        /// Maps a packed cell key from Key to the non-solid props whose X/Z falls in that cell;
        /// solid props never enter it, so Clear cannot reach them.
        /// </summary>
        private readonly Dictionary<long, List<GameObject>> _grid = new Dictionary<long, List<GameObject>>();
        private readonly List<GameObject> _all = new List<GameObject>();
        /// <summary>
        /// Ground X/Z of each entry in _all at the same index; Update reads the two lists in step,
        /// so they must grow together.
        /// </summary>
        private readonly List<Vector2> _at = new List<Vector2>();
        private readonly HashSet<GameObject> _cleared = new HashSet<GameObject>();
        public float DrawDistance = 250f;
        /// <summary>
        /// Round-robin position in _all that Update advances, kept between calls.
        /// </summary>
        private int _cursor;

        public Decor(Transform parent, ArtLibrary art, HeightField field, bool hq) {
            if (art == null) {
                // With no art the object stays empty and Update returns at once.
                return;
            }
            Transform holder = new GameObject("Decor").transform;
            holder.SetParent(parent, false);
            ModelEntry[] boulders = ArtLibrary.Closed(art.Boulders);
            if (boulders.Length != Scenery.Boulders.Length || art.DeadTrunks == null || art.DeadTrunks.Length != Scenery.DeadTrunks.Length) {
                Debug.LogWarning("Decor: the art library's boulders/trunks differ from Shared/Scenery.cs: re-export the visual bounds");
            }
            int spawned = 0;
            foreach (SceneryProp p in field.Scenery) {
                // In low quality, non-solid props are thinned by a hash of their position scaled
                // by 3, and a value above 0.45 drops the prop; solid props are never thinned here.
                if (!hq && !p.Solid && GroundMap.Hash01((int)(p.X * 3f), (int)(p.Z * 3f) + 977) > 0.45f) {
                    continue;
                }
                ModelEntry e;
                ModelSpawn.Lods lods = ModelSpawn.SmallLods;
                bool prop = false;
                switch (p.Kind) {
                    case SceneryKind.Fern: e = Nth(art.Ferns, p.Model); break;
                    case SceneryKind.Sapling: e = Nth(art.Saplings, p.Model); lods = ModelSpawn.PropLods; prop = true; break;
                    case SceneryKind.Stump: e = art.Stump; lods = ModelSpawn.PropLods; prop = true; break;
                    case SceneryKind.Boulder: e = Nth(boulders, p.Model); lods = ModelSpawn.RockLods; prop = true; break;
                    default: e = Nth(art.DeadTrunks, p.Model); lods = ModelSpawn.PropLods; prop = true; break;
                }
                // Kinds whose art list is missing or empty, or whose entry is not valid, are
                // skipped without placing anything.
                if (e is null || !e.Valid) {
                    continue;
                }
                GameObject go = ModelSpawn.Place(e, holder,
                    new Vector3(p.X, p.Y, p.Z), Quaternion.Euler(0f, p.Yaw, p.Roll),
                    Vector3.one * p.Scale, lods, prop);
                _all.Add(go);
                _at.Add(new Vector2(p.X, p.Z));
                spawned++;
                if (!p.Solid) {
                    // Example: a prop at X = -3, Z = 17 falls in cell (-1, 2), since floor(-3/8) =
                    // -1 and floor(17/8) = 2.
                    long key = Key(Mathf.FloorToInt(p.X / GridCell), Mathf.FloorToInt(p.Z / GridCell));
                    if (!_grid.TryGetValue(key, out List<GameObject> cell)) {
                        _grid[key] = cell = new List<GameObject>();
                    }
                    cell.Add(go);
                }
            }
            Debug.Log("Decor: " + spawned + " props");
        }

        private static ModelEntry Nth(ModelEntry[] list, int i) {
            if (list is null || list.Length == 0) {
                return null;
            }
            // Out-of-range model indices clamp to the ends, so index 7 in a three-entry list picks
            // the last entry.
            return list[Mathf.Clamp(i, 0, list.Length - 1)];
        }

        private static long Key(int x, int z) {
            // Puts x in the high 32 bits and z's raw bits in the low 32; casting z to uint keeps a
            // negative z from sign-extending over x, so each (x, z) pair gets its own key.
            return ((long)x << 32) ^ (uint)z;
        }

        /// Hides the non-solid scenery within a radius
        public void Clear(Vector3 at, float radius, bool hide) {
            // The cell range covers the circle's bounding square, so at.x = 10 with radius 5 spans
            // cells 0 to 1; each candidate is then tested by true horizontal distance.
            int k0 = Mathf.FloorToInt((at.x - radius) / GridCell);
            int k1 = Mathf.FloorToInt((at.x + radius) / GridCell);
            int j0 = Mathf.FloorToInt((at.z - radius) / GridCell);
            int j1 = Mathf.FloorToInt((at.z + radius) / GridCell);
            for (int j = j0; j <= j1; j++) {
                for (int k = k0; k <= k1; k++) {
                    if (!_grid.TryGetValue(Key(k, j), out List<GameObject> cell)) {
                        continue;
                    }
                    foreach (GameObject go in cell) {
                        Vector3 d = go.transform.position - at;
                        // Only when hide is true does anything change; hidden props join _cleared,
                        // and Update then keeps them inactive.
                        if (d.x * d.x + d.z * d.z < radius * radius && hide) {
                            go.SetActive(false);
                            _cleared.Add(go);
                        }
                    }
                }
            }
        }

        /// Toggles a bounded number of props per call by distance
        public void Update(Vector3 eye) {
            int n = _all.Count;
            if (n == 0) {
                return;
            }
            float r2 = DrawDistance * DrawDistance;
            // At most 250 props are checked per call, so with 1,000 props a full sweep takes four
            // calls.
            int budget = Mathf.Min(n, 250);
            for (int i = 0; i < budget; i++) {
                // The cursor advances before reading and wraps modulo the current count, so the
                // first call starts at index 1.
                _cursor = (_cursor + 1) % n;
                GameObject go = _all[_cursor];
                // Unity's null comparison also catches destroyed objects, which are skipped.
                if (go == null) {
                    continue;
                }
                Vector2 a = _at[_cursor];
                float dx = a.x - eye.x;
                float dz = a.y - eye.z;
                bool on = dx * dx + dz * dz < r2 && !_cleared.Contains(go);
                // SetActive is called only when the state actually changes.
                if (go.activeSelf != on) {
                    go.SetActive(on);
                }
            }
        }
    }
}
