/*
 * Runs a fixed ring of pre-made debris objects that are handed out round-robin and animated until
 * their time runs out. The constructor builds every piece up front and hides it, Spawn takes the
 * slot under the cursor and sets its motion, and Update moves each active piece and hides it when
 * its life ends. Spawn never grows the ring: once all slots are busy, the oldest piece is taken
 * over mid-flight.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GaldaLix.Client;

/// <summary>
/// Short-lived break debris: a bounded ring of pieces that tumble under gravity,
/// land on the given ground height, shrink away and vanish.
/// </summary>
public sealed class DebrisPool
{
    private sealed class Piece
    {
        public Transform T;
        public MeshFilter F;
        public MeshRenderer R;
        /// <summary>
        /// Vel is in units per second; Spin is Euler degrees per second, applied in the piece's
        /// local space.
        /// </summary>
        public Vector3 Vel, Spin;
        /// <summary>
        /// Max keeps the life given at spawn, so Life / Max falls from 1 to 0; Ground is the height
        /// the piece cannot sink below.
        /// </summary>
        public float Life, Max, Scale, Ground;
        public bool Active;
    }
    private readonly List<Piece> _pieces = new();
    /// <summary>
    /// Index of the next slot to hand out; it wraps, so it also marks the oldest spawn.
    /// </summary>
    private int _cursor;

    /// <summary>size pieces, pre-made hidden.</summary>
    public DebrisPool(System.Func<Mesh, GameObject> make, Mesh placeholder, int size)
    {
        for (int i = 0; i < size; i++)
        {
            GameObject go = make(placeholder);
            go.SetActive(false);
            _pieces.Add(new Piece { T = go.transform, F = go.GetComponent<MeshFilter>(), R = go.GetComponent<MeshRenderer>() });
        }
    }

    /// <summary>Launch one piece of debris (overwrites the oldest slot if the ring is full).</summary>
    public void Spawn(Mesh mesh, Vector3 pos, Vector3 vel, float scale, float life, float ground)
        => Spawn(mesh, null, pos, vel, scale, life, ground);

    public void Spawn(Mesh mesh, Material material, Vector3 pos, Vector3 vel, float scale, float life, float ground)
    {
        Piece p = _pieces[_cursor];
        _cursor = (_cursor + 1) % _pieces.Count;
        p.F.sharedMesh = mesh;
        // A null material keeps whatever the renderer already has.
        if (material != null && p.R != null && p.R.sharedMaterial != material) p.R.sharedMaterial = material;
        p.T.SetPositionAndRotation(pos, Random.rotation);
        p.T.localScale = Vector3.one * scale;
        p.Vel = vel;
        p.Spin = new Vector3(Random.Range(-540f, 540f), Random.Range(-540f, 540f), Random.Range(-200f, 200f));
        p.Life = p.Max = life; p.Scale = scale; p.Ground = ground;
        // A slot that is still active is only re-aimed, not toggled, so taking over a flying piece
        // costs no activation.
        if (!p.Active) { p.Active = true; p.T.gameObject.SetActive(true); }
    }

    public void Update(float dt, float gravity)
    {
        for (int i = 0; i < _pieces.Count; i++)
        {
            Piece p = _pieces[i];
            if (!p.Active) continue;
            p.Life -= dt;
            // Expiry is checked before the Life / Max division below, so a life of zero or less
            // only ever leads to hiding.
            if (p.Life <= 0f)
            {
                p.Active = false;
                p.T.gameObject.SetActive(false);
                continue;
            }
            // The velocity gains gravity * dt, so a negative gravity pulls pieces down.
            p.Vel.y += gravity * dt;
            Vector3 pos = p.T.position + p.Vel * dt;
            if (pos.y < p.Ground)
            {
                pos.y = p.Ground;
                // Landing bounce: the horizontal speed is halved and the vertical speed is
                // reversed at 30%, e.g. vel.y -10 becomes +3.
                p.Vel = new Vector3(p.Vel.x * 0.5f, -p.Vel.y * 0.3f, p.Vel.z * 0.5f);
                p.Spin *= 0.5f;
            }
            p.T.position = pos;
            p.T.rotation *= Quaternion.Euler(p.Spin * dt);
            float f = p.Life / p.Max;                     // shrink away over the last 35% of the life
            // For example, f = 0.175 gives OutQuad(0.5) = 0.75, so the piece is at 75% of its
            // spawn scale.
            p.T.localScale = Vector3.one * (p.Scale * (f > 0.35f ? 1f : Ease.OutQuad(f / 0.35f)));
        }
    }
}
