using System;
using GaldaLix.Shared;
using UnityEngine;

namespace GaldaLix.Client
{
    public sealed partial class WorldView : MonoBehaviour
    {
        void UpdateDoors(float dt)
        {
            bool blinkOn = Mathf.Repeat(Time.time * 3f, 1f) < 0.5f;
            foreach (DoorAnim d in _doors.Values)
            {
                if (d.Light != null)
                {
                    byte lk = d.S.Lock;
                    Material target = (lk & 2) != 0 ? (blinkOn ? _lockRed : _lockDim)
                        : (lk & 1) != 0 ? _lockRed : _lockGreen;
                    if (d.Light.sharedMaterial != target) d.Light.sharedMaterial = target;
                }

                float goal = d.S.Open ? 1f : 0f;
                if (d.T == goal || Time.time < d.HoldUntil) continue;
                d.T = Mathf.MoveTowards(d.T, goal,
                    dt / (d.SwingSeconds > 0f ? d.SwingSeconds : DoorSwingSeconds));
                if (d.T == goal) d.SwingSeconds = 0f;
                Place(d.S);
            }

            float now = Time.time;
            // Each fire breathes on its own phase (instance id) so a pair doesn't pulse in lockstep, and the
            // flame stretches a little off the same wave.
            foreach (StructVis f in _fires)
            {
                if (!f.Lit || f.Fire == null) continue;
                float wave = 0.82f
                    + 0.10f * Mathf.Sin(now * 13.1f + f.Root.GetInstanceID())
                    + 0.08f * Mathf.Sin(now * 23.7f)
                    + 0.05f * Mathf.Sin(now * 5.3f);
                if (f.FireLight != null) f.FireLight.intensity = 2.2f * wave;
                f.Fire.transform.localScale = new Vector3(1f, 0.85f + 0.3f * wave * wave, 1f);
            }
            UpdateDeployables(dt);
        }

        void OnFx(FxKind kind, float x, float y, float z, int source)
        {
            if (kind == FxKind.Explosion) ShakeCamera(x, y, z, 1.2f, 25f);
            if (kind == FxKind.HeavyExplosion) ShakeCamera(x, y, z, 2.2f, 45f);

            // Bullet hits flinch anyone near the point; blasts flinch, and throw.
            if (kind == FxKind.BulletBody || kind == FxKind.BulletHead)
            {
                FlinchNear(x, y, z, kind == FxKind.BulletHead, false, 1f);
                _animals.Hit(x, y, z, false);
            }
            if (kind == FxKind.Explosion || kind == FxKind.HeavyExplosion)
                FlinchNear(x, y, z, false, true, kind == FxKind.HeavyExplosion ? 7f : 5f);

            AvatarFx(kind, source);
            // The bow's release: the remote figure plays the loose.
            if (kind == FxKind.BowShot && (source != _client.MyId || ThirdPerson)
                                       && _players.TryGetValue(source, out RemoteBody bowman)
                                       && bowman.Avatar != null)
                bowman.Avatar.OnLaunch();
            // Reload: the remote figure plays its reload. The own figure is third-person only.
            if (kind == FxKind.Reload && (source != _client.MyId || ThirdPerson)
                                      && _players.TryGetValue(source, out RemoteBody reloader)
                                      && reloader.Avatar != null)
                reloader.Avatar.OnReload();
            // A turret's volley, sourced from its entity.
            if (kind == FxKind.Shot && TurretRules.IsTurretSource(source))
                OnTurretShot(source);

            if (_ranged.OnFx(kind, new Vector3(x, y, z), Cam.transform.position)) return;
            if (_charges.OnFx(kind, new Vector3(x, y, z))) return;
            if (_weapons.OnFx(kind, new Vector3(x, y, z), source, source == _client.MyId, RemoteMuzzle))
                return;
            if (kind == FxKind.Shot && GuardView.IsGuard(source)) _guardView.OnShot(source);

            // A remote swing or shot animates its body; the own puppet only swings, and only in third person.
            if (kind == FxKind.Swing || kind == FxKind.Shot)
                if ((source != _client.MyId || ThirdPerson && kind == FxKind.Swing)
                        && _players.TryGetValue(source, out RemoteBody shooter))
                {
                    shooter.Swing = 1f;
                    if (shooter.Avatar != null)
                    {
                        // The own puppet replays the local swing from its own start and length.
                        if (kind == FxKind.Swing)
                        {
                            int ownSwing = source == _client.MyId
                                ? SwingSequence.Begin(source, _swingStartAt, _swingLength)
                                : SwingSequence.Begin(source, Time.timeAsDouble, SwingLength(shooter.Avatar.HeldItem));
                            shooter.Avatar.OnAttack(ownSwing);
                        }
                        else shooter.Avatar.OnShot();
                    }
                }
            // Own hits show where they land (Strike resolves the swing locally); the server
            // echo would replay a blow that already happened.
            bool ownHitNow = source == _client.MyId && Time.time - _predictedHitAt < 1f
                && (kind == FxKind.HitNode || kind == FxKind.HitStructure || kind == FxKind.HitPlayer
                    || kind == FxKind.HitAnimal || kind == FxKind.Harvest);

            // Node hit: an own predicted hit flies a chip from the struck node to the player; any other
            // hit plays out on the node.
            if (kind == FxKind.HitNode)
            {
                bool mine = source == _client.MyId;
                ItemId held = mine ? _heldItem : _client.Players.TryGetValue(source, out RemotePlayer sr) ? sr.Held : ItemId.None;
                if (ownHitNow)
                {
                    NodeVis lifted = NodeAt(x, z, 2.5f);
                    if (lifted != null)
                        FlyToPlayer(Models.Chip(lifted.Kind), ChipMaterial(lifted.Kind), new Vector3(x, y, z));
                }
                else HitNode(x, y, z, mine, held, false);
            }
            // A structure hit not already predicted bursts on the struck face.
            if (kind == FxKind.HitStructure && !ownHitNow)
            {
                Vector3 point = new(x, y, z);
                Vector3 blow = BlowDirection(source, point);
                SurfaceKind surface = ImpactSurfaces.Resolve(_client, _ground,
                    FxKind.HitStructure, ref point, blow, out Vector3 normal);
                _weapons.Fx.Hit(surface, point, normal, blow, true, false);
            }
            // A blow landing on flesh knocks the victim's puppet back, and an animal's bite
            // lunges its puppet.
            if (kind == FxKind.HitPlayer)
                FlinchNear(x, y, z, false, HeavyBlow(source), 1f);
            if (kind == FxKind.AnimalAttack) { _animals.Attack(source); return; }

            // Animal hits and harvests flinch the animal at the server-sent point.
            if (kind == FxKind.HitAnimal || kind == FxKind.Harvest)
                _animals.Hit(x, y, z, kind == FxKind.Harvest);

            if (kind == FxKind.Swing | ownHitNow) return;

            // Flesh takes a blood burst along the blow; everything else leaves a blob.
            if (kind == FxKind.HitPlayer || kind == FxKind.HitAnimal || kind == FxKind.Harvest)
            {
                Vector3 point = new(x, y, z);
                Vector3 side = BlowDirection(source, point);
                _weapons.Fx.Hit(SurfaceKind.Flesh, point, -side, side, true, false);
                return;
            }

            switch (kind)
            {
                case FxKind.Shot: SpawnBlob(new Color(1f, 0.85f, 0.4f), new Vector3(x, y, z), 0.25f, 0.08f); break;
                case FxKind.HitNode: SpawnBlob(new Color(0.55f, 0.42f, 0.3f), new Vector3(x, y, z), 0.3f, 0.2f); break;
                case FxKind.HitStructure: SpawnBlob(new Color(0.7f, 0.6f, 0.45f), new Vector3(x, y, z), 0.3f, 0.2f); break;
                case FxKind.Explosion: SpawnBlob(new Color(1f, 0.55f, 0.15f), new Vector3(x, y, z), 4f, 0.5f); break;
                case FxKind.HeavyExplosion: SpawnBlob(new Color(1f, 0.6f, 0.2f), new Vector3(x, y, z), 6f, 0.6f); break;
                case FxKind.Heal: SpawnBlob(new Color(0.4f, 0.9f, 0.5f), new Vector3(x, y, z), 0.6f, 0.4f); break;
                case FxKind.Upgrade: SpawnBlob(new Color(0.95f, 0.85f, 0.45f), new Vector3(x, y, z), 1.4f, 0.45f); break;
                case FxKind.Drink: SpawnBlob(new Color(0.72f, 0.86f, 0.95f), new Vector3(x, y, z), 0.45f, 0.35f); break;
            }
        }

        Vector3 BlowDirection(int source, Vector3 at)
        {
            Vector3 shooter = Cam.transform.position;
            if (source != _client.MyId && _client.Players.TryGetValue(source, out RemotePlayer fighter))
                shooter = new Vector3(fighter.X, fighter.Y + 1.5f, fighter.Z);
            Vector3 away = at - shooter;
            return away.sqrMagnitude > 1e-4f ? away.normalized : Cam.transform.forward;
        }

        void SpawnBlob(Color c, Vector3 at, float size, float life)
        {
            // Reuse a spent blob; at the cap, take the one nearest to fading out.
            Blob blob = null;
            for (int i = 0; i < _blobs.Count; i++)
            {
                Blob b = _blobs[i];
                if (b.Life <= 0f) { blob = b; break; }
                if (_blobs.Count >= MaxBlobs && (blob == null || b.Life < blob.Life)) blob = b;
            }
            if (blob == null || blob.Life > 0f && _blobs.Count < MaxBlobs)
            {
                blob = new Blob { Mat = new Material(_ghostMat) };
                blob.Mat.SetFloat("_Soft", 1f);
                blob.Go = NewRenderer("Fx", Models.Blob(), blob.Mat);
                _blobs.Add(blob);
            }
            blob.Mat.SetColor("_Color", c);
            // Fire-coloured blobs glow.
            blob.Mat.SetFloat("_Emissive", c.r > 0.9f && c.g > 0.5f && c.b < 0.5f ? 1f : 0f);
            blob.Go.transform.position = at;
            blob.Go.SetActive(true);
            blob.Life = blob.Max = life;
            blob.Size = size;
        }

        /// <summary>The build ghost: the structure's mesh at the placement, green when it fits, red when not.</summary>
        public void ShowGhost(StructureKind kind, in Placement p, bool valid)
        {
            _ghost.SetActive(true);
            Mesh mesh;
            switch (kind)
            {
                case StructureKind.TriFoundation:
                    FoundationLegs triLegs = Build.TriLegs(p.X, p.Y, p.Z, p.Edge, _client.Field);
                    mesh = Models.TriFoundation(default, in triLegs, p.Y);
                    break;
                case StructureKind.Foundation:
                    FoundationLegs legs = Build.Legs(p.X, p.Y, p.Z, _client.Field);
                    mesh = Models.Foundation(default, in legs, p.Y);
                    break;
                default:
                    mesh = Models.Structure(kind, BuildGrade.Straw);
                    break;
            }
            _ghostFilter.sharedMesh = mesh;
            if (_ghostRenderer.sharedMaterials.Length != mesh.subMeshCount)
                _ghostRenderer.sharedMaterials = Fill(mesh, new[] { _ghostMat });
            _ghostMat.SetColor("_Color", valid ? new Color(0.3f, 0.9f, 0.4f, 0.45f) : new Color(0.95f, 0.25f, 0.2f, 0.45f));
            _ghostMat.SetFloat("_Emissive", 0.6f);
            float yaw = YawOf(kind, p.Edge, p.Lock);
            _ghost.transform.SetPositionAndRotation(new Vector3(p.X, p.Y, p.Z), Quaternion.Euler(0f, yaw, 0f));
        }

        public void HideGhost() => _ghost.SetActive(false);

        // ---------- combat animation (purely cosmetic) ----------
        public void PlayAttack(bool ranged, bool willHit)
        {
            if (ranged) { _recoil = 1f; _camKick = 0f; _vm.Shot(); }
            else StartSwing(_heldItem, SwingStyle.Punch, BreakSeconds, 0.6f, false, 0f);
        }

        /// <summary>A strike that can connect: windup, contact, kick.</summary>
        public void PlayMelee(ItemId item, float range)
        {
            ItemDef def = Items.Get(item);
            float windup = Melee.Windup(item);
            float length = item == ItemId.None ? 0.6f : def.Cooldown;
            StartSwing(item, Melee.StyleOf(item), windup,
                Mathf.Clamp(length * 0.95f, windup + 0.25f, windup + 0.62f), true, range);
        }

        void StartSwing(ItemId item, SwingStyle style, float windup, float length, bool strikes, float range)
        {
            _swingT = 0f; _swingWindup = windup; _swingLength = length; _swingStyle = style;
            _swingItem = item; _swingStrikes = strikes;
            _swingRange = range; _swingStruck = false; _swingConnected = false;
            _hitStop = 0f;
            _swingBack = style is not SwingStyle.Saw and not SwingStyle.Punch
                && style is not SwingStyle.Thrust
                && SwingSequence.Backhand(SwingSequence.Begin(_client.MyId, Time.timeAsDouble, length));
            _vm.SwingStarted();
            if (strikes) GameAudio.Swing(item);
            // The swing's start, which the own puppet's replay shapes its sequence from.
            _swingStartAt = Time.timeAsDouble;
        }

        public void PlaySwing() => PlayMelee(_heldItem, 0f);
        static float SwingLength(ItemId item)
        {
            if (item == ItemId.None || item == ItemId.Count) return 0.6f;
            float windup = Melee.Windup(item);
            return Mathf.Clamp(Items.Get(item).Cooldown * 0.95f, windup + 0.25f, windup + 0.62f);
        }

        void Strike()
        {
            _swingStruck = true;
            if (!_swingStrikes || _client.Dead) return;
            SwingPoses.Swing swing = SwingPoses.For(_swingStyle);
            // Resolve from the current look: the blow lands where you aim.
            Aim.Direction(_client.Yaw, _client.Pitch, out float ax, out float ay, out float az);
            Vector3 eye = new(_client.RenderX, _client.RenderY + _client.EyeHeight, _client.RenderZ);
            float reach = _swingRange;

            // The nearest solid on the ray, within the swing's range.
            Solid target = null;
            bool hitPlayer = false;
            if (_client.World.Raycast(eye.x, eye.y, eye.z, ax, ay, az, _swingRange, out RayHit nearHit, false, false) && nearHit.Solid != null)
            {
                // A node only counts when its own shape is under the aim, so a swing beside it
                // doesn't chip a face from a grazed bounding box.
                float d = nearHit.Distance;
                if (nearHit.Solid.Kind != SolidKind.Node || !_client.Nodes.TryGetValue(nearHit.Solid.EntityId, out NodeSpawn ns)
                    || NodeShapes.Raycast(in ns, eye.x, eye.y, eye.z, ax, ay, az, nearHit.Distance, _swingRange, 0.05f, out d))
                { reach = d; target = nearHit.Solid; }
                // Tools swing against their cap — out of reach, the swing just plays out.
                if (target != null && reach > Gathering.WorldReach(_swingItem, _swingRange)) target = null;
            }
            // An animal nearer than the solid takes the blow.
            if (_client.RaycastAnimal(eye.x, eye.y, eye.z, ax, ay, az, reach, 0.1f, out float aDist, out _) != null)
            {
                reach = aDist;
                target = null;
                hitPlayer = true;     // a body, the same as a player
            }
            const float r = 0.45f;
            foreach (RemotePlayer p in _client.Players.Values)
            {
                if (p.Id == _client.MyId || !p.Visible || p.Dead) continue;
                float height = p.Crouched ? 1.15f : 1.8f;
                if (CollisionWorld.RayAabb(p.X - r, p.X + r, p.Y, p.Y + height,
                        p.Z - r, p.Z + r, eye.x, eye.y, eye.z, ax, ay, az, out float d) && d < reach)
                { reach = d; target = null; hitPlayer = true; }
            }
            if (target == null && !hitPlayer) { _swingConnected = false; _meleeKickT = 0f; _meleeKickAmp = 0f; _meleeRoll = swing.Roll * -0.35f; return; }
            _swingConnected = true;

            Vector3 point = new(eye.x + ax * reach, eye.y + ay * reach, eye.z + az * reach);
            // toward is the aim itself.
            Vector3 toward = new(ax, ay, az);

            // What was just struck, so the thud can be hard, wood, or flesh: a structure or a rock
            // formation strikes hard.
            bool body = target == null;
            bool rock = target != null && (target.Kind != SolidKind.Node || NodeShapes.IsRock(NodeKindOf(target.EntityId)));

            _hitStop = swing.HitStop * (rock ? 1.15f : (body ? 0.7f : 1f));
            _meleeKickT = 0f; _meleeKickAmp = swing.Kick * (body ? 0.6f : 1f); _meleeRoll = swing.Roll;
            _thud = body ? 0.5f : (rock ? 1f : 0.8f);
            _predictedHitAt = Time.time;
            GameAudio.OwnHit(point, body ? "melee_flesh" : GameAudio.SolidMaterial(_client, target));

            if (body)
                _weapons.Fx.Impact(FxKind.HitPlayer, point, toward, default);
            else if (target.Kind == SolidKind.Node)
                HitNode(point.x, point.y, point.z, true, _swingItem, true);          // predicted
            else
            {
                SurfaceKind surface = ImpactSurfaces.Resolve(_client, _ground,
                    FxKind.HitStructure, ref point, toward, out Vector3 normal);
                _weapons.Fx.Hit(surface, point, normal, toward, true, false);
            }
        }

        NodeKind NodeKindOf(int id)
        {
            if (_client.Nodes.TryGetValue(id, out NodeSpawn ns)) return ns.Kind;
            return NodeKind.Tree;   // unknown or gone: treat as wood
        }

        /// <summary>Plays the held item's use motion on the view-model.</summary>
        public void PlayUse() => _vm.Use();

        public ViewModel Viewmodel => _vm;
    }
}
