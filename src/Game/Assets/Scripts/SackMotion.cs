/*
 * Tracks each moved sack by structure id. OnMoved records the server target, the rest flag and an
 * impact kick. Update eases the sack's view object toward that target while a damped spring drives
 * a squash that keeps its volume. Update also rebinds to the SackMoved event whenever the root's
 * client changes, clearing all tracked bodies. A body is dropped once its object is gone, or when
 * it is flagged to rest, has reached its target and its spring has died down.
 */
namespace GaldaLix.Client
{
    using System.Collections.Generic;
    using GaldaLix.Shared;
    using UnityEngine;

    /// <summary>Eases moved sacks toward their server position and wobbles them with a squash spring until they settle.</summary>
    public sealed class SackMotion : MonoBehaviour
    {
        private const byte FlagImpact = 1;
        private const byte FlagRest = 2;

        private GameRoot _root;
        private GameClient _bound;
        private readonly Dictionary<int, Body> _bodies = new();
        private readonly List<int> _done = new();

        private sealed class Body
        {
            public Vector3 Target;
            public float Squash;
            public float SquashVel;
            public bool Rest;
        }

        public void Init(GameRoot root) { _root = root; }

        private void OnMoved(Structure s, byte flags)
        {
            if (!_bodies.TryGetValue(s.Id, out var body)) _bodies[s.Id] = body = new Body();
            body.Target = new Vector3(s.X, s.Y, s.Z);
            body.Rest = (flags & FlagRest) != 0;
            // An impact adds negative squash velocity, so the sack first flattens and then springs
            // back; repeated impacts add up.
            if ((flags & FlagImpact) != 0) body.SquashVel -= 9f;
        }

        private void Update()
        {
            var client = _root != null ? _root.Client : null;
            if (!ReferenceEquals(client, _bound))
            {
                if (_bound != null) _bound.SackMoved -= OnMoved;
                _bound = client;
                _bodies.Clear();
                if (client != null) client.SackMoved += OnMoved;
            }

            var view = _root != null ? _root.View : null;
            if (view == null || _bodies.Count == 0) return;

            // Capping dt keeps the spring integration stable after a long frame.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            // This easing does not depend on frame rate: at 60 fps dt≈0.0167, so
            // follow≈1−e^−0.267≈0.23 of the remaining gap per frame.
            float follow = 1f - Mathf.Exp(-16f * dt);
            _done.Clear();
            foreach (var pair in _bodies)
            {
                var go = view.StructureObject(pair.Key);
                var body = pair.Value;
                if (go == null) { _done.Add(pair.Key); continue; }

                var tr = go.transform;
                tr.position = Vector3.Lerp(tr.position, body.Target, follow);
                // The spring has stiffness 180 and damping 14, below the critical 2√180≈26.8, so
                // the squash overshoots a little before settling.
                body.SquashVel += (-body.Squash * 180f - body.SquashVel * 14f) * dt;
                body.Squash = Mathf.Clamp(body.Squash + body.SquashVel * dt, -0.35f, 0.25f);
                float h = 1f + body.Squash;
                // Height scales by h and width by 1/√h to keep volume; h=0.75 gives a width of
                // about 1.155.
                tr.localScale = new Vector3(1f / Mathf.Sqrt(h), h, 1f / Mathf.Sqrt(h));

                // Sacks without the rest flag are never removed here, only when their object
                // disappears.
                if (body.Rest && (tr.position - body.Target).sqrMagnitude < 1e-5f
                    && Mathf.Abs(body.Squash) < 0.005f && Mathf.Abs(body.SquashVel) < 0.05f)
                {
                    tr.position = body.Target;
                    tr.localScale = Vector3.one;
                    _done.Add(pair.Key);
                }
            }
            foreach (var id in _done) _bodies.Remove(id);
        }
    }
}
