using System;
using System.Collections.Generic;
using GaldaLix.Shared;
using UnityEngine;

namespace GaldaLix.Client
{
    // What the HUD shows of a fight: the hit marker for the player's own hits (red on a head or a kill)
    // and where the last few hits on the player came from. Kills are read from the world: a player or
    // an animal near the last hit that turns dead right after it.
    public sealed class CombatFeedback
    {
        const float MarkerTime = 0.4f, KillWindow = 0.6f, KillReach = 3f, DirTime = 2.2f, BodyReach = 1.6f;

        readonly GameClient _client;
        readonly HashSet<int> _alive = new HashSet<int>();
        readonly (Vector3 from, float left)[] _dirs = new (Vector3, float)[4];
        Vector3 _hitAt;
        float _sinceHit = float.MaxValue;
        int _nextDir;

        public float Marker { get; private set; }
        public bool Head { get; private set; }
        public bool Kill { get; private set; }

        // Where a shooter stands, by id, when the view knows it (its muzzle).
        public Func<int, (bool ok, Vector3 at)> Locate;

        public CombatFeedback(GameClient client)
        {
            _client = client;
            client.Fx += OnFx;
        }

        public void OnMyHit(Vector3 at, bool head)
        {
            Marker = 1f;
            Head = head;
            Kill = false;
            _hitAt = at;
            _sinceHit = 0f;
        }

        public void Update(float dt)
        {
            Marker = Mathf.Max(0f, Marker - dt / MarkerTime);
            _sinceHit += dt;
            for (int i = 0; i < _dirs.Length; i++) _dirs[i].left -= dt;
            foreach (var p in _client.Players.Values) Watch(p.Id, p.Dead, new Vector3(p.X, p.Y + 1f, p.Z));
            foreach (var a in _client.Animals.Values) Watch(-1 - a.Id, a.Dead, new Vector3(a.X, a.Y + 0.5f, a.Z));
        }

        // A hit that ends a life right after it counts as a kill: the marker shows again, red.
        void Watch(int key, bool dead, Vector3 at)
        {
            if (!dead) { _alive.Add(key); return; }
            if (!_alive.Remove(key)) return;
            if (_sinceHit <= KillWindow && (at - _hitAt).sqrMagnitude <= KillReach * KillReach)
            {
                Kill = true;
                Marker = 1f;
            }
        }

        // The i-th recent hit on the player: where it came from and how strongly to show it.
        public bool Dir(int i, out Vector3 point, out float a)
        {
            point = _dirs[i].from;
            a = Mathf.Clamp01(_dirs[i].left / DirTime * 1.5f);
            return _dirs[i].left > 0f;
        }

        void OnFx(FxKind kind, float x, float y, float z, int source)
        {
            if (kind != FxKind.HitPlayer && kind != FxKind.BulletBody && kind != FxKind.BulletHead) return;
            if (_client.Dead || source == _client.MyId) return;
            var at = new Vector3(x, y, z);
            var me = new Vector3(_client.RenderX, _client.RenderY + 1f, _client.RenderZ);
            if ((at - me).sqrMagnitude > BodyReach * BodyReach) return;
            Vector3 from;
            var located = Locate != null ? Locate(source) : default;
            if (located.ok) from = located.at;
            else if (_client.Players.TryGetValue(source, out var p)) from = new Vector3(p.X, p.Y + 1.5f, p.Z);
            else if (_client.Animals.TryGetValue(source, out var an)) from = new Vector3(an.X, an.Y + 0.5f, an.Z);
            else return;
            _dirs[_nextDir] = (from, DirTime);
            _nextDir = (_nextDir + 1) % _dirs.Length;
        }
    }
}
