using System.Collections.Generic;
using GaldaLix.Shared;
using UnityEngine;
using UnityEngine.Rendering;

namespace GaldaLix.Client
{
    public sealed class RangedView
    {
        private sealed class Flying
        {
            public int Id;
            public ItemId Launcher;
            public GameObject Go;
            public Vector3 Pos;
            public Vector3 Vel;
            // World offset from the flight model back to the hand's aim point, eased to
            // nothing over a short settle. Decaying the offset (rather than scaling the
            // whole flight) leaves the arrow's speed constant, so it never freezes.
            public Vector3 Offset;
            public float Gravity;
            public float Age;
            public float OffsetAt;
            // Resting on a surface or on someone it hit: no longer simulated, but still
            // drawn until the flight window closes.
            public bool Stopped;
            public bool Predicted;
        }

        private sealed class Stuck
        {
            public GameObject Go;
            public Quaternion Rest;
            public float Age;
            // An arrow that just came to rest from a flight quivers once, then holds still.
            public bool Quiver;
        }

        private readonly List<Flying> _flying = new();
        private readonly Dictionary<int, Stuck> _stuck = new();
        private readonly Transform _root;
        private readonly GameClient _client;
        private readonly Material[] _mats;
        private readonly WeaponView _weapons;
        private readonly WeaponFx _fx;

        // Where the local bow's arrow begins, set by the owner's rig (its attach
        // socket plus where the torso is facing), so predicted arrows fly just like
        // the others rather than from an eye refreshed once a frame.
        public System.Func<ItemId, Vector3?> OwnLaunchPoint;

        // Where the last arrow stopped in an animal: the animal's id and the point
        // in world space.
        public int LastAnimalStop;
        public Vector3 LastAnimalStopAt;

        public RangedView(Transform parent, GameClient client, Material template, bool hq, WeaponView weapons)
        {
            _client = client;
            _weapons = weapons;
            _fx = weapons.Fx;
            _root = new GameObject("Arrows").transform;
            _root.SetParent(parent, false);
            _mats = WeaponArt.Materials(template, hq);
            client.Projectile += OnProjectile;
            client.ProjectileEnded += OnEnded;
            client.StuckAdded += OnStuck;
            client.StuckRemoved += OnUnstuck;
            foreach (StuckInfo s in client.Stuck.Values)
            {
                OnStuck(s);
            }
        }

        private GameObject Model(ItemId launcher, string name)
        {
            var shape = WeaponModels.Projectile(launcher, out int[] slots);
            var go = new GameObject(name);
            go.transform.SetParent(_root, false);
            go.AddComponent<MeshFilter>().sharedMesh = shape;
            var rend = go.AddComponent<MeshRenderer>();
            var map = new Material[slots.Length];
            for (int i = 0; i < slots.Length; i++)
            {
                map[i] = _mats[slots[i]];
            }
            rend.sharedMaterials = map;
            rend.lightProbeUsage = LightProbeUsage.Off;
            return go;
        }

        // The shot being simulated here now; when the server echoes it back the echo
        // takes this prediction over instead of duplicating it.
        public void PredictOwn(ItemId launcher, Vector3 eye, Vector3 velocity)
        {
            var stats = Ranged.Get(launcher);
            if (stats == null)
            {
                return;
            }
            var f = new Flying
            {
                Launcher = launcher,
                Pos = eye,
                Vel = velocity,
                Gravity = stats.Gravity,
                Predicted = true,
                Go = Model(launcher, "Arrow (ours)")
            };
            if (OwnLaunchPoint != null)
            {
                Vector3? p = OwnLaunchPoint(launcher);
                if (p.HasValue)
                {
                    f.Offset = p.Value - eye;
                }
            }
            Place(f);
            _flying.Add(f);
        }

        // Ranged shots from the server (explosives have their own view). An echo of
        // our own shot takes over its prediction; every other shot gets a new arrow.
        private void OnProjectile(ProjectileInfo info)
        {
            if (Explosives.Is(info.Item))
            {
                return;
            }

            var stats = Ranged.Get(info.Item);
            if (stats == null)
            {
                return;
            }
            var at = new Vector3(info.X, info.Y, info.Z);
            var velocity = new Vector3(info.VX, info.VY, info.VZ);
            if (info.Source == _client.MyId)
            {
                // The echo of a shot this client predicted: take the oldest unechoed
                // prediction of the same weapon over, so it carries on seamlessly.
                foreach (Flying f in _flying)
                {
                    if (!f.Predicted || f.Id != 0 || f.Launcher != info.Item)
                    {
                        continue;
                    }
                    f.Id = info.Id;
                    if (f.Stopped)
                    {
                        return;
                    }
                    // The echo is the shot one latency old. Advance it to now with the
                    // exact server arithmetic, then settle the local hand's exit point over
                    // a short moment like a remote arrow's, so nothing snaps.
                    float ex = at.x, ey = at.y, ez = at.z;
                    float vxx = velocity.x, vyy = velocity.y, vzz = velocity.z;
                    for (float t = 0; t < f.Age; t += 1f / 60f)
                    {
                        Ranged.Step(ref ex, ref ey, ref ez, ref vxx, ref vyy, ref vzz, stats.Gravity, Mathf.Min(1f / 60f, f.Age - t));
                    }
                    Vector3 server = new Vector3(ex, ey, ez);
                    f.Offset = Shown(f) - server;
                    f.OffsetAt = f.Age;
                    f.Pos = server;
                    f.Vel = new Vector3(vxx, vyy, vzz);
                    return;
                }
            }
            var arrow = new Flying
            {
                Id = info.Id,
                Launcher = info.Item,
                Pos = at,
                Vel = velocity,
                Gravity = stats.Gravity,
                Go = Model(info.Item, "Arrow " + info.Id)
            };
            if (info.Source == _client.MyId && OwnLaunchPoint != null)
            {
                // Our own shot with no prediction to take over: the same settle from
                // the hand's launch point.
                Vector3? p = OwnLaunchPoint(info.Item);
                if (p.HasValue)
                {
                    arrow.Offset = p.Value - at;
                }
            }
            Place(arrow);
            _flying.Add(arrow);
        }

        // The hand's aim point easing in around the simulated arrow; eased twice
        // so the last of it eases to nothing rather than cutting off.
        private static Vector3 Shown(Flying f)
        {
            float frac = Mathf.Clamp01(1f - (f.Age - f.OffsetAt) / 0.15f);
            return f.Pos + f.Offset * (frac * frac);
        }

        private void Place(Flying f)
        {
            Vector3 dir = f.Vel.sqrMagnitude > 0.0001f ? f.Vel.normalized : Vector3.forward;
            f.Go.transform.SetPositionAndRotation(Shown(f), Quaternion.LookRotation(dir, Vector3.up));
        }

        private void OnEnded(int id, float x, float y, float z)
        {
            for (int i = _flying.Count - 1; i >= 0; i--)
            {
                if (_flying[i].Id == id)
                {
                    Object.Destroy(_flying[i].Go);
                    _flying.RemoveAt(i);
                }
            }
        }

        // An arrow at rest: placed where it stuck, along its direction.
        private void OnStuck(StuckInfo s)
        {
            if (_stuck.ContainsKey(s.Id))
            {
                return;
            }
            // The flight (if there is one) ends where this begins.
            if (s.Projectile != 0)
            {
                OnEnded(s.Projectile, s.X, s.Y, s.Z);
            }
            GameObject go = Model(s.Launcher, "Stuck " + s.Id);
            var axis = new Vector3(s.DX, s.DY, s.DZ);
            Quaternion rest = Quaternion.LookRotation(axis.sqrMagnitude > 0.000001f ? axis : Vector3.down,
                Mathf.Abs(axis.y) > 0.95f ? Vector3.forward : Vector3.up);
            go.transform.SetPositionAndRotation(new Vector3(s.X, s.Y, s.Z), rest);
            _stuck[s.Id] = new Stuck { Go = go, Rest = rest, Quiver = s.Projectile != 0 };
        }

        private void OnUnstuck(int id)
        {
            if (!_stuck.TryGetValue(id, out Stuck s))
            {
                return;
            }
            Object.Destroy(s.Go);
            _stuck.Remove(id);
        }

        // Arrow effects handled here rather than by the weapon effects. Returns
        // true when the kind was handled.
        public bool OnFx(FxKind kind, Vector3 at, Vector3 eye)
        {
            if (kind == FxKind.ArrowStick)
            {
                _fx.Impact(FxKind.ArrowStick, at, at - eye, default);
                return true;
            }
            // A bow shot needs nothing drawn here.
            return kind == FxKind.BowShot;
        }

        public void Update(float dt)
        {
            if (WeaponFx.Freeze)
            {
                dt = 0f;
            }
            for (int i = _flying.Count - 1; i >= 0; i--)
            {
                Flying f = _flying[i];
                f.Age += dt;
                if (!f.Stopped)
                {
                    Vector3 from = f.Pos;
                    float x = from.x, y = from.y, z = from.z;
                    float vx = f.Vel.x, vy = f.Vel.y, vz = f.Vel.z;
                    Ranged.Step(ref x, ref y, ref z, ref vx, ref vy, ref vz, f.Gravity, dt);
                    var to = new Vector3(x, y, z);
                    // Stop where the shot first meets the world or an animal. With no
                    // terrain to ask (a client without any) it flies as before.
                    Vector3 d = to - from;
                    float len = d.magnitude;
                    float tHit = float.MaxValue;
                    if (len > 1e-4f && _client.World != null
                        && _client.World.Raycast(from.x, from.y, from.z, d.x / len, d.y / len, d.z / len, len,
                            out RayHit hit, false, true))
                    {
                        tHit = hit.Distance;
                    }
                    if (len > 1e-4f)
                    {
                        RemoteAnimal beast = _client.RaycastAnimal(from.x, from.y, from.z, d.x / len, d.y / len, d.z / len,
                            Mathf.Min(len, tHit), 0f, out float ta, out _);
                        if (beast != null && ta < tHit)
                        {
                            tHit = ta;
                            f.Go.SetActive(false);
                            LastAnimalStop = beast.Id;
                            LastAnimalStopAt = from + d / len * ta;
                        }
                    }
                    if (tHit < float.MaxValue)
                    {
                        f.Pos = from + d / len * tHit;
                        f.Stopped = true;
                    }
                    else
                    {
                        f.Pos = to;
                        f.Vel = new Vector3(vx, vy, vz);
                    }
                }
                Place(f);
                // Take it away after the server's flight window would have too (it still
                // has to be in the air on the other side), or sooner if it never left.
                if (f.Age > 8.5f
                    || (f.Stopped && f.Age > 3f)
                    || (f.Predicted && f.Id == 0 && f.Age > 1.5f))
                {
                    Object.Destroy(f.Go);
                    _flying.RemoveAt(i);
                }
            }
            foreach (Stuck st in _stuck.Values)
            {
                if (!st.Quiver)
                {
                    continue;
                }
                st.Age += dt;
                float shake = st.Age < 0.5f ? Mathf.Sin(st.Age * 70f) * 3.5f * (1f - st.Age / 0.5f) : 0f;
                st.Go.transform.rotation = st.Rest * Quaternion.Euler(shake, shake * 0.6f, 0);
                if (st.Age >= 0.5f)
                {
                    st.Quiver = false;
                }
            }
        }
    }
}
