/*
 * Keeps a fixed pool of smoke-like puff objects, each with its own material copy so color and fade
 * can differ per puff. Spawn takes the next slot in round-robin order, reusing a puff even if it
 * is still visible. Update then ages, drifts, grows and fades each live puff, and hides it when
 * its life runs out. Warm shows every puff once before the first Spawn.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace GaldaLix.Client
{
    internal sealed class Puffs
    {
        /// <summary>
        /// Per-puff state: Life counts down from Max, C holds the spawn color, and Size is the
        /// starting scale that Update enlarges.
        /// </summary>
        private sealed class P
        {
            public Transform T;
            public Renderer R;
            public Material M;
            public Vector3 Vel;
            public Color C;
            public float Life, Max, Size;
        }

        private int _cursor;
        private readonly List<P> _pool = new();

        public Puffs(Transform parent, Material template, int count)
        {
            // The mesh is built once and shared by all puffs.
            var mesh = new VMesh().Ellipsoid(Vector3.zero, Vector3.one * 0.5f, 7, 12, null, false).ToMesh("puff");
            for (int i = 0; i < count; i++)
            {
                var go = new GameObject("Puff");
                go.transform.SetParent(parent, false);
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                var r = go.AddComponent<MeshRenderer>();
                // Each puff needs its own material instance so setting _Color fades it alone.
                var mat = new Material(template);
                r.sharedMaterial = mat;
                r.shadowCastingMode = ShadowCastingMode.Off;
                r.receiveShadows = false;
                go.SetActive(false);
                _pool.Add(new P { T = go.transform, R = r, M = mat });
            }
        }

        /// Activates every puff once, tiny and fully transparent, so that they are drawn (and retired
        /// on the next update) before first real use, letting the material's shader variant be built
        /// during loading.
        public void Warm(Vector3 at)
        {
            foreach (var p in _pool)
            {
                p.T.position = at;
                p.T.localScale = Vector3.one * 0.01f;
                p.Life = p.Max = 0.001f;
                p.Vel = Vector3.zero;
                p.C = new Color(0f, 0f, 0f, 0f);
                p.M.SetColor("_Color", p.C);
                p.T.gameObject.SetActive(true);
            }
        }

        public void Spawn(Vector3 at, Vector3 vel, Color c, float size, float life)
        {
            // A count of zero makes this index fail, so the pool needs at least one puff.
            var p = _pool[_cursor];
            // The cursor wraps around, so the (count + 1)th call overwrites the first puff.
            _cursor = (_cursor + 1) % _pool.Count;
            p.T.position = at;
            p.T.rotation = UnityEngine.Random.rotation;
            p.Vel = vel; p.C = c; p.Size = size; p.Life = p.Max = life;
            p.M.SetColor("_Color", c);
            p.T.localScale = Vector3.one * size;
            if (!p.T.gameObject.activeSelf) p.T.gameObject.SetActive(true);
        }

        public void Update(float dt)
        {
            var drag = Mathf.Exp(-dt * 1.8f);
            for (int i = 0; i < _pool.Count; i++)
            {
                var p = _pool[i];
                // Life at or below zero marks a hidden, free slot.
                if (p.Life <= 0f) continue;
                p.Life -= dt;
                if (p.Life <= 0f) { p.T.gameObject.SetActive(false); continue; }
                // Drag is exponential in dt so it does not depend on frame rate: dt = 0.016 gives
                // a factor of about 0.971.
                p.Vel = p.Vel * drag + Vector3.up * (0.35f * dt);
                p.T.position += p.Vel * dt;
                var f = p.Life / p.Max;
                // f runs from 1 to 0, so scale grows from Size to 3.2 times Size.
                p.T.localScale = Vector3.one * (p.Size * (1f + (1f - f) * 2.2f));
                var c = p.C;
                // The alpha factor ramps in quickly and then fades linearly: f = 1 gives 0.2, f =
                // 0.9 gives 0.9, and f = 0.5 gives 0.5.
                c.a *= f * Mathf.Min(1f, (1f - f) * 8f + 0.2f);
                p.M.SetColor("_Color", c);
            }
        }
    }
}
