using System;
using System.Collections.Generic;
using GaldaLix.Shared;
using UnityEngine;

namespace GaldaLix.Client
{
    public sealed partial class WorldView : MonoBehaviour
    {
        /// <summary>
        /// Eases lids, spawns furnace and smelter smoke, and drives the smelter glow and gauge.
        /// </summary>
        private void UpdateDeployables(float dt)
        {
            // Lids ease toward their structure's open state; entries whose structure is gone are dropped.
            _depGone.Clear();
            foreach (KeyValuePair<int, LidVis> kv in _lids)
            {
                LidVis v = kv.Value;
                if (v.Pivot == null || !_structVis.ContainsKey(kv.Key))
                {
                    _depGone.Add(kv.Key);
                    continue;
                }
                float want = v.S.Open ? 1f : 0f;
                if (v.T == want) continue;
                v.T = Mathf.MoveTowards(v.T, want, dt / BreakSeconds);
                PropModels.SetLid(v.Pivot, v.Kind, v.T * v.T * (3f - 2f * v.T));
            }
            foreach (int k in _depGone) _lids.Remove(k);

            // Lit furnaces near the camera puff from the chimney now and then.
            Vector3 near = Cam != null ? Cam.transform.position : Vector3.zero;
            bool smoke = false;
            foreach (StructVis f in _fires)
            {
                if (!f.Lit || f.Kind != StructureKind.Furnace) continue;
                if (f.Root == null) continue;
                Vector3 stack = f.Root.transform.TransformPoint(FurnaceChimney);
                if ((stack - near).sqrMagnitude > 70f * 70f) continue;
                smoke = true;
                if (UnityEngine.Random.value >= dt * 5f) continue;
                DepPuffs.Spawn(stack, Vector3.up * UnityEngine.Random.Range(0.6f, 1.1f) + UnityEngine.Random.insideUnitSphere * 0.15f,
                    new Color(0.32f, 0.31f, 0.3f, 0.35f), UnityEngine.Random.Range(0.18f, 0.3f), UnityEngine.Random.Range(2.2f, 3.2f));
            }

            _depGone.Clear();
            float now = Time.time;
            foreach (KeyValuePair<int, SmelterVis> kv in _smelterVis)
            {
                SmelterVis v = kv.Value;
                if (v.Root == null || !_structVis.ContainsKey(kv.Key)) { _depGone.Add(kv.Key); continue; }
                Structure s = v.S;
                float heat = SmelterRules.Heat01(s);

                // Reaching full heat while closed marks a burst. While open the glow flickers with two
                // sines; after a burst it fades out over a little more than a second.
                bool open = s.Open;
                if (!open && s.Lock == 100 && v.LastHeat != 100) v.Burst = now;
                v.LastHeat = s.Lock;
                SetGauge(v, open ? heat : s.Lock == 100 ? 1f : 0f);

                float burst0 = now - v.Burst;
                float flick = 0.85f + 0.1f * Mathf.Sin(now * 11.3f + kv.Key) + 0.05f * Mathf.Sin(now * 27.1f);
                v.Glow.intensity = open ? (1.2f + 3.2f * heat) * flick
                    : burst0 < 1.2f ? 6f * (1f - burst0 / 1.2f) : 0f;
                v.Glow.color = Color.Lerp(new Color(0.3f, 0.55f, 1f), new Color(0.85f, 0.92f, 1f), heat * heat);
                // Past this distance the particles are not worth spawning.
                if ((v.Root.position - near).sqrMagnitude > 160f * 160f) continue;

                smoke = true;
                if (open)
                {
                    // Stack smoke comes faster and darker as the heat rises.
                    v.Smoke += dt * (3f + 9f * heat);
                    while (v.Smoke >= 1f)
                    {
                        v.Smoke -= 1f;
                        Vector3 at = v.Root.TransformPoint(SmelterStacks[UnityEngine.Random.Range(0, SmelterStacks.Length)]);
                        float grey = Mathf.Lerp(0.55f, 0.36f, heat);
                        DepPuffs.Spawn(at, Vector3.up * UnityEngine.Random.Range(1.4f, 2.6f) + UnityEngine.Random.insideUnitSphere * 0.3f,
                            new Color(grey, grey, grey * 1.05f, 0.22f + 0.18f * heat), UnityEngine.Random.Range(0.3f, 0.5f), UnityEngine.Random.Range(3f, 4.5f));
                    }
                }
                else if (burst0 >= 0f && burst0 < 0.05f)
                {
                    Vector3 mouth = v.Root.TransformPoint(SmelterMouth);
                    for (int n = 0; n < 16; n++)
                        DepPuffs.Spawn(mouth + UnityEngine.Random.insideUnitSphere * 0.4f,
                            v.Root.forward * UnityEngine.Random.Range(1.5f, 3.5f) + UnityEngine.Random.insideUnitSphere * 1.2f + Vector3.up,
                            new Color(0.42f, 0.45f, 0.52f, 0.7f), UnityEngine.Random.Range(0.4f, 0.8f), UnityEngine.Random.Range(1.6f, 2.6f));
                }
            }
            foreach (int k in _depGone) _smelterVis.Remove(k);

            if (smoke || _depPuffs != null) DepPuffs.Update(dt);
        }

        private void BuildDoorParts(StructVis vis, Structure s)
        {
            Transform parent = Holder(vis);
            vis.PartLight = null;
            vis.CurtainSlats = -1;
            switch (s.Kind)
            {
                case StructureKind.DoubleDoor:
                case StructureKind.DoubleMetalDoor:
                case StructureKind.Shutters:
                    bool shutter = s.Kind == StructureKind.Shutters;
                    float offset = shutter ? 0.55f : 1.24f;
                    float sink = shutter ? 1.0f : 0f;
                    float back = (shutter ? 0.05f : 0.12f) / 2f;
                    vis.Parts = new Transform[2];
                    for (int i = 0; i < 2; i++)
                    {
                        Mesh m = Models.DoorPart(s.Kind, i);
                        var part = NewRenderer(i == 0 ? "LeafL" : "LeafR", m, StructureMaterials(s.Kind, s.Grade, m), true);
                        part.transform.SetParent(parent, false);
                        part.transform.localPosition = new Vector3(i == 0 ? -offset : offset, sink, back);
                        vis.Parts[i] = part.transform;
                    }
                    if (StructureDefs.HasLock(s.Kind))
                    {
                        vis.PartLight = LockLight(vis.Parts[1]);
                        vis.PartLight.transform.localPosition = Models.LockLightAt(s.Kind);
                    }
                    return;
                case StructureKind.GarageDoor:
                {
                    // One curtain part; its mesh is swapped for fewer slats as it rolls up.
                    var part = NewRenderer("Curtain", null, new Material[0], true);
                    part.transform.SetParent(parent, false);
                    vis.Parts = new[] { part.transform };
                    vis.PartLight = LockLight(vis.Root.transform);
                    vis.PartLight.transform.localPosition = Models.LockLightAt(s.Kind);
                    vis.PartLight.transform.localScale = new Vector3(0.055f, 0.04f, 0.27f);
                    return;
                }
            }
        }

        private void PlaceDoorParts(Structure s, float t)
        {
            if (!_structVis.TryGetValue(s.Id, out StructVis vis) || vis.Parts == null) return;
            // Ease both ways.
            float x = t * t * (3f - 2f * t);
            if (s.Kind == StructureKind.GarageDoor)
            {
                float rise = x * 2.5f;
                int slats = Mathf.Clamp(Mathf.CeilToInt((2.5f - rise) / 0.1f - 0.001f), 0, 25);
                Transform part = vis.Parts[0];
                if (part == null) return;
                if (slats != vis.CurtainSlats)
                {
                    vis.CurtainSlats = slats;
                    Mesh m = Models.DoorPart(s.Kind, slats);
                    MeshFilter mf = part.GetComponent<MeshFilter>(); MeshRenderer mr = part.GetComponent<MeshRenderer>();
                    mf.sharedMesh = m; mr.enabled = m != null;
                    if (m != null) mr.sharedMaterials = StructureMaterials(s.Kind, s.Grade, m);
                }
                part.localPosition = new Vector3(0f, rise, 0f);
                return;
            }
            if (vis.Parts.Length > 0 && vis.Parts[0] != null)
                vis.Parts[0].localRotation = Quaternion.Euler(0f, -90f * x, 0f);
            if (vis.Parts.Length > 1 && vis.Parts[1] != null)
                vis.Parts[1].localRotation = Quaternion.Euler(0f, 90f * x, 0f);
        }

        private bool BuildTurretModel(StructVis vis, Structure s)
        {
            if (TurretModel.Build(Holder(vis), _lit, _hq, true) is TurretModel.Rig rig) { _turretRigs[s.Id] = rig; return true; }
            return false;
        }

        private void UpdateTurretViews(float dt)
        {
            if (_turretRigs.Count == 0) return;           // no turrets, no cost
            _turretRigsGone.Clear();
            foreach (KeyValuePair<int, TurretModel.Rig> kv in _turretRigs)
            {
                TurretModel.Rig rig = kv.Value;
                if (rig.Root == null || !_client.Structures.All.TryGetValue(kv.Key, out Structure s))
                {
                    _turretRigsGone.Add(kv.Key);
                    continue;
                }
                float mount = TurretRules.FacingYaw(s.Edge);
                float yaw = mount, pitch = 0f;
                int lamp = s.Open ? 1 : 0;
                // Only a fresh snapshot aims the turret; without one it faces its mount.
                if (_client.Turrets.TryGetValue(kv.Key, out RemoteTurret t) && _client.TurretFresh(t))
                {
                    _client.TurretAim(t);
                    yaw = t.Yaw;
                    pitch = t.Pitch;
                    if (s.Open) lamp = t.HasTarget ? 2 : t.NoAmmo ? 3 : 1;
                    // A warning blinks the lamp eight times a second.
                    if (t.Warning && Mathf.Repeat(Time.time * 8f, 1f) < 0.5f) lamp = 0;
                }
                rig.Apply(TurretRules.DeltaAngle(mount, yaw), pitch, dt);
                rig.SetLamp(lamp);
            }
            foreach (int id in _turretRigsGone) _turretRigs.Remove(id);
        }

        private void OnTurretShot(int source)
        {
            if (_turretRigs.TryGetValue(source - 4194304, out TurretModel.Rig rig)) rig.Kick = 1f;
        }

        /// <summary>
        /// Where a turret's shot leaves from, its direction and speed; falls back to the turret rules when the model is gone.
        /// </summary>
        private (bool ok, Vector3 at, Vector3 forward, float speed) TurretMuzzle(int source)
        {
            int id = source - 4194304;
            if (_turretRigs.TryGetValue(id, out TurretModel.Rig rig) && rig.Root != null)
                return (true, rig.MuzzlePoint, rig.Forward, 1.1f);
            if (!_client.Structures.All.TryGetValue(id, out Structure s)) return (false, default, default, 0f);
            float yaw = TurretRules.FacingYaw(s.Edge), pitch = 0f;
            if (_client.Turrets.TryGetValue(id, out RemoteTurret t)) { yaw = t.Yaw; pitch = t.Pitch; }
            TurretRules.Muzzle(s, yaw, pitch, out float mx, out float my, out float mz);
            Aim.Direction(yaw, pitch, out float dx, out float dy, out float dz);
            return (true, new Vector3(mx, my, mz), new Vector3(dx, dy, dz), 1.1f);
        }

        public Camera Cam { get; private set; }
        /// <summary>True when the camera sits behind the player instead of at the eye.</summary>
        public bool ThirdPerson => ThirdPersonView.On && !CameraOverride && !_client.InVehicle && !_client.Dead;
        public VehicleView Vehicles => _vehicles;
        public WeaponView Weapons => _weapons;
        public ChargeView Charges => _charges;

        /// <summary>
        /// Where the local player's launcher releases its projectile, or null when the held model is not showing it.
        /// </summary>
        private Vector3? OwnLaunchPoint(ItemId launcher)
        {
            if (launcher == ItemId.Crossbow)
                return _weapons.MuzzleOf(launcher, out Vector3 muzzle) ? muzzle : (Vector3?)null;
            if (_heldShown == null || _heldShownItem != launcher) return null;
            Transform weapon = _heldShown.transform.Find("Weapon " + launcher.ToString());
            if (weapon == null) return null;
            if (launcher == ItemId.Bow)
            {
                Transform arrow = weapon.Find("Part_Arrow") ?? weapon.Find("Arrow");
                return arrow != null ? arrow.position : weapon.position;
            }
            return weapon.TransformPoint(new Vector3(0f, 0f, launcher == ItemId.IronSpear ? 1.31f : 1.2f));
        }

        /// <summary>
        /// The head height the camera sits at.
        /// </summary>
        public float EyeHeight => _eyeHeight;

        public AnimalView Animals => _animals;
        public GroundMap GroundCover => _ground;

        public GameObject StructureObject(int id)
        {
            return _structures.TryGetValue(id, out GameObject go) ? go : null;
        }

        private static bool IdleUnderShots => (_idleShots ??= Array.IndexOf(Environment.GetCommandLineArgs(), "-shots") >= 0)
            && !IdleFidget.AllowInShots;
        private void IdleStep(float dt, ItemId held, bool aiming, bool thirdPerson)
        {
            MotorState m = _client.Motor;
            bool allowed = !thirdPerson && !CameraOverride && !HideHeld && !_client.InVehicle
                && !_client.Dead && !_client.Knocked && _swimBlend < 0.01f && m.Grounded
                && !_weapons.ScopedIn && !HandPoseEditor.IsOpen
                && (!IdleUnderShots || !string.IsNullOrEmpty(IdleFidget.Force));
            bool wake = false;
            // Looking around, losing health or changing the held item wakes the player.
            if (Mathf.Abs(Mathf.DeltaAngle(_idleYaw, _client.Yaw)) > 0.05f || Mathf.Abs(_idlePitch - _client.Pitch) > 0.05f) wake = true;
            _idleYaw = _client.Yaw;
            _idlePitch = _client.Pitch;
            if (_idleHp >= 0f && _client.Hp < _idleHp - 0.01f) wake = true;
            _idleHp = _client.Hp;
            if (held != _idleItem) { wake = true; _idleItem = held; }
            if (_speed > 0.12f | aiming || _aimBlend > 0.01f || _swingT >= 0f || SwingOverride >= 0f || _equip < 1f
                || _recoil > 0f || BowDraw > 0f || ThrowRaise > 0f || m.Crouched != _idleCrouched) wake = true;
            _idleCrouched = m.Crouched;
            // A mid-rest animation has to finish rather than be cut at, so nothing the idle pose presses
            // begins while one is running.
            if (_weapons.IdleBusy || _vm.IdleBusy) wake = true;
            if (Input.anyKey || Input.touchCount > 0 || Input.mouseScrollDelta.sqrMagnitude > 0f) wake = true;
            _idleFits ??= f => _weapons.Active ? _weapons.IdleFits(f) : _vm.IdleFits(f);
            IdleFidget.Step(dt, held, wake, allowed, _idleFits);
        }
        /// <summary>
        /// Remembers the interaction this client just started, so its echo from the server is not played twice.
        /// </summary>
        private void Used(in InteractInfo i) { _usedMotion = i.Motion; _usedTarget = i.Target; _usedAt = Time.time; }
        public static event Action<InteractPlan> FirstPersonGrab;
        public InteractPlan FirstPersonPlan => _fpPlan;

        /// <summary>
        /// The transform of a structure's object, or null when the id is zero or the object is gone.
        /// </summary>
        private Transform StructureFrame(int id)
        {
            if (id != 0 && _structures.TryGetValue(id, out GameObject go) && go != null) return go.transform;
            return null;
        }

        /// <summary>
        /// A body's yaw this client has: the local one plain, a remote one by the interpolated entry, zero when neither has it yet.
        /// </summary>
        private float YawOf(int playerId)
        {
            if (playerId == _client.MyId) return _client.Yaw;
            return _client.Players.TryGetValue(playerId, out RemotePlayer r) ? r.Yaw : 0f;
        }
        /// <summary>
        /// Plans an interaction against the target structure's frame, resetting the door it swings so the swing starts from the right side.
        /// </summary>
        private InteractPlan MakePlan(in InteractInfo info, Vector3 at, float yaw, int seed)
        {
            _client.Structures.All.TryGetValue(info.Target, out Structure s);
            Transform frame = StructureFrame(info.Target);
            if (s != null && _doors.TryGetValue(s.Id, out DoorAnim d) && Interaction.Swings(info.Motion))
            {
                // Shutting motions start from fully open, all others from closed.
                float toward = info.Motion == InteractMotion.DoorShutPush || info.Motion == InteractMotion.DoorShutPull
                    || info.Motion == InteractMotion.CarDoorShut || info.Motion == InteractMotion.TrunkShut ? 1f : 0f;
                d.T = toward;
                d.HoldUntil = Time.time + 2f;
                Place(s);
            }
            return InteractPlan.Create(in info, s, frame, at, yaw, seed);
        }

        /// <summary>
        /// Drives the real door from a plan, holding it until the planned swing begins and swinging it over the planned length.
        /// </summary>
        private void DriveDoor(InteractPlan plan)
        {
            if (plan == null || !_doors.TryGetValue(plan.Info.Target, out DoorAnim d)) return;
            if (!plan.Swings) { d.HoldUntil = 0f; return; }
            d.HoldUntil = Time.time + Mathf.Max(0f, plan.SwingStart - plan.T);
            d.SwingSeconds = plan.SwingLen;
        }

        private bool InteractFx(FxKind kind, int source)
        {
            InteractInfo i = _client.FxInteract;
            if (!i.Valid) return false;
            bool mine = source == _client.MyId;
            // This client already played the same interaction when it was pressed; that plan stays.
            if (mine && Time.time - _usedAt < 0.8f && _usedMotion == i.Motion && _usedTarget == i.Target) return true;
            // Other bodies, and this one when seen from behind, play it on their avatar.
            if (!mine || ThirdPerson)
            {
                if (_players.TryGetValue(source, out RemoteBody body) && body.Avatar != null)
                {
                    // Planned from the avatar as it is shown here, so the hand lands where it is drawn.
                    InteractPlan plan = MakePlan(in i, body.Avatar.transform.position, YawOf(source),
                        source * 7919 + (int)(Time.time * 10f));
                    body.Avatar.OnInteract(plan);
                    DriveDoor(plan);
                }
                else if (_doors.ContainsKey(i.Target))
                {
                    _doors[i.Target].HoldUntil = 0f;
                }
            }
            if (mine && !ThirdPerson) StartFirstPerson(in i);
            if (i.Motion == InteractMotion.TakeDown) _takeDowns[i.Target] = Time.time;
            return true;
        }

        /// <summary>
        /// Plans an interaction for this machine's own first-person body, which the view model then follows.
        /// </summary>
        private void StartFirstPerson(in InteractInfo info)
        {
            Vector3 at = new Vector3(_client.RenderX, _client.RenderY, _client.RenderZ);
            _fpPlan = MakePlan(in info, at, _client.Yaw, _client.MyId * 7919 + (int)(Time.time * 10f));
            _fpPlanAt = Time.time;
            Used(in info);
            DriveDoor(_fpPlan);
        }

        /// <summary>
        /// Plays a local interaction at once instead of waiting for the server's echo.
        /// </summary>
        public void PredictInteract(in InteractInfo info)
        {
            InteractInfo i = info;
            if (!i.Valid) return;
            if (ThirdPerson)
            {
                PlayerAvatar me = AvatarOf(_client.MyId);
                if (me != null)
                {
                    InteractPlan plan = MakePlan(in info, me.transform.position, _client.Yaw,
                        _client.MyId * 7919);
                    me.OnInteract(plan);
                    DriveDoor(plan);
                    Used(in info);
                }
                return;
            }
            StartFirstPerson(in i);
        }

        /// <summary>
        /// Presses a digit on a running keypad plan, or starts a new keypad plan for the door and presses it there.
        /// </summary>
        public void KeypadPress(int door, int digit)
        {
            if (ThirdPerson || !_client.Structures.All.TryGetValue(door, out Structure s)) return;
            if (_fpPlan != null && _fpPlan.Motion == InteractMotion.Keypad
                && _fpPlan.Info.Target == door && _fpPlan.T < _fpPlan.Release)
            { _fpPlan.Press(digit); return; }
            var info = Interaction.ForKeypad(s, _client.RenderX, _client.RenderZ, _client.Yaw,
                _heldItem == ItemId.Count ? ItemId.None : _heldItem);
            StartFirstPerson(in info);
            _fpPlan.Press(digit);
        }

        /// <summary>True when a structure was just taken down: its object is kept to lift away and shrink out before it goes.</summary>
        private bool KeepTakenDown(GameObject go, int id)
        {
            if (!_takeDowns.TryGetValue(id, out float t0) || Time.time - t0 > 1.2f) return false;
            _takeDowns.Remove(id);
            Vector3 away = (Cam != null ? Cam.transform.position : go.transform.position) - go.transform.position;
            away.y = 0f;
            _lifted.Add((go, go.transform.position, away.sqrMagnitude > 1e-4f ? away.normalized : Vector3.zero,
                t0 + 1.0f, t0 + 0.55f));
            return true;
        }
        private void UpdateInteract(float dt)
        {
            if (_fpPlan != null)
            {
                float was = _fpPlan.T;
                _fpPlan.Tick(dt);
                if (_fpPlan.AtGrab(was)) FirstPersonGrab?.Invoke(_fpPlan);
                if (_fpPlan.Done || _client.Dead || _client.InVehicle) _fpPlan = null;
            }
            if (_vm != null) _vm.Interact = ThirdPerson ? null : _fpPlan;
            // Taken-down pieces: lift and drift away, then shrink out and are destroyed.
            for (int i = _lifted.Count - 1; i >= 0; i--)
            {
                var (go, at, away, t1, t0) = _lifted[i];
                if (go == null) { _lifted.RemoveAt(i); continue; }
                float cur = Ease.InOutSine(Mathf.Clamp01((Time.time - t0) / 0.45f));
                go.transform.position = at + Vector3.up * (0.07f * cur) + away * (0.16f * cur);
                if (Time.time >= t1)
                {
                    _tweens.Play(Tweens.Kind.Shrink, go.transform, 0.25f);
                    Destroy(go, 0.26f);
                    _lifted.RemoveAt(i);
                }
            }
        }
    }
}
