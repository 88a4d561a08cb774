/*
 * Drives the client's per-frame presentation. Render derives the camera pose from the local motor:
 * eye-height easing, landing dip, stair smoothing, swim bob, recoil, shake and melee kick. It then
 * passes the eye point to the sky, underwater, node, player, guard, animal, turret, held-item,
 * grass and vehicle views, and wraps several of them so a throwing subsystem is reported instead
 * of stopping the frame. Resource nodes are handled in two tiers. CullNodes walks a rotating
 * cursor over every node a few at a time to set visibility and near-list membership, and
 * UpdateNodes animates only the near list, then UpdateSpots marks the closest weak spots.
 * Held-item objects are built by MakeHeld and cached per item by ShowHeld.
 */
using System;
using System.Collections.Generic;
using GaldaLix.Shared;
using LiteNetLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace GaldaLix.Client
{
    public sealed partial class WorldView : MonoBehaviour
    {
        /// <summary>
        /// The view model hears the item on every call, but the object swap runs only when the item
        /// changes; the old object is hidden rather than destroyed, so switching back reuses it
        /// from _heldObjects.
        /// </summary>
        void ShowHeld(ItemId item)
        {
            _vm.SetItem(item);
            if (item == _heldShownItem) return;
            if (_heldShown != null) _heldShown.SetActive(false);
            _heldShown = null;
            _heldShownItem = item;
            // ItemId.None still updates _heldShownItem, so a repeated None returns at the earlier
            // check, but nothing is shown.
            if (item == ItemId.None) return;
            // The first time an item is held, its first-person object is built under _held; later
            // calls find it in the cache.
            if (!_heldObjects.TryGetValue(item, out var go))
                _heldObjects[item] = go = MakeHeld(item, _held, true);
            go.SetActive(true);
            _heldShown = go;
        }

        /// <summary>
        /// Places the camera and updates every view for this frame. Also samples fall speed
        /// and landings to drive the landing dip.
        /// </summary>
        public void Render(float dt, ItemId heldItem, int heldSlot, bool aiming)
        {
            var m = _client.Motor;
            // Exponential smoothing: each frame closes 1 - e^(-12·dt) of the gap, e.g. at dt =
            // 1/60 about 18% of the way to the target eye height.
            _eyeHeight = Mathf.Lerp(_eyeHeight, _client.EyeHeight, 1f - Mathf.Exp(-dt * 12f));
            if (!m.Grounded)
            {
                // Leaving the ground with upward velocity counts as a jump and restarts the jump
                // timer; stepping off an edge with VelY ≤ 0 does not.
                if (_wasGrounded && m.VelY > 0) _jumpT = 0;
                // Keeps the most negative vertical speed seen while airborne, so the dip reflects
                // the hardest part of the fall.
                _airVelY = Mathf.Min(_airVelY, m.VelY);
            }
            else if (!_wasGrounded)
            {
                // On the first grounded frame after air, dip depth scales with that fall speed:
                // falling at 5 gives 0.09, and about 8.9 or faster caps at 0.16. _airVelY is reset
                // so the next fall is measured afresh.
                _dip = Mathf.Clamp(-_airVelY * 0.018f, 0f, 0.16f);
                _dipT = 0f;
                _airVelY = 0f;
            }
            _wasGrounded = m.Grounded;
            // Both timers saturate at 1: the dip runs out in about 0.31 s and the jump timer in
            // 0.25 s.
            _dipT = Mathf.Min(1f, _dipT + dt * 3.2f);
            _jumpT = Mathf.Min(1f, _jumpT + dt * 4f);
            var eyeDip = _dip * Ease.Kick(_dipT);

            // Stair feet: an upward step taken while grounded is eased off the eye position.
            var feetDy = _client.RenderY - _lastFeetY;
            _lastFeetY = _client.RenderY;
            // Only grounded rises between 0.12 and 1.2 are eased. Subtracting the rise keeps the
            // eye where it was, then the offset decays back to zero; smaller rises and larger
            // jumps pass through unsmoothed.
            if (m.Grounded && feetDy > 0.12f && feetDy < 1.2f)
                _stepSmooth -= feetDy;
            // Decay of e^(-14·dt), roughly 21% of the remaining offset per frame at 60 fps.
            _stepSmooth *= Mathf.Exp(-dt * 14f);
            var eyePos = new Vector3(_client.RenderX, _client.RenderY + _eyeHeight - eyeDip + _stepSmooth, _client.RenderZ);

            // Horizontal eye travel feeds the speed estimate. Moves of 2 or more units in one
            // frame are ignored so they can't spike _speed, and the dt guard avoids dividing by
            // near zero.
            var horiz = new Vector2(eyePos.x - _lastEye.x, eyePos.z - _lastEye.z).magnitude;
            _lastEye = eyePos;
            if (dt > 0.0001f && horiz < 2f)
                _speed = Mathf.Lerp(_speed, horiz / dt, 1f - Mathf.Exp(-dt * 10f));

            // Swimming shows no held tool.
            bool swimming = m.Swimming && !_client.InVehicle;
            // The swim blend ramps to 1 over 0.4 s while swimming and back to 0 after.
            _swimBlend = Mathf.MoveTowards(_swimBlend, swimming ? 1f : 0f, dt * 2.5f);
            // Clearing heldItem here affects everything below: the wall probe's rest distance,
            // aiming, the weapons update and the view model all see no item.
            if (swimming) heldItem = ItemId.None;
            // One stroke cycle per 1.35 s at speed factor 1; the factor is speed/2.5 clamped to
            // 0.4..1.5, so a still swimmer still strokes. The wrap at 200π removes a whole number
            // of cycles, so the phase stays small with no visible jump.
            _swimPhase += dt * Mathf.PI * 2f / 1.35f * Mathf.Clamp(_speed / 2.5f, 0.4f, 1.5f);
            if (_swimPhase > Mathf.PI * 200f) _swimPhase -= Mathf.PI * 200f;

            // Eye ride: the same bob the remote avatar wears rides the local eye, faded in near the surface
            // (all of it in a surface-swim shot, ShotRunner.SwimUp).
            float surfaceFade = swimming
                ? ShotRunner.SwimUp ? 1f : Mathf.Clamp01(1f - (Swim.SurfaceAt(_client.Field, _client.RenderX, _client.RenderZ) - 1.3f - _client.RenderY) / 0.4f)
                : 0f;
            // Outside a surface-swim shot, surfaceFade is 1 when the feet are 1.3 below the
            // surface and 0 at 1.7 below, clamped between. Not swimming gives 0.
            eyePos.y += PlayerAvatar.SwimBob(Time.time, _client.MyId, Mathf.Clamp01(_speed / 2.5f)) * surfaceFade;
            // The eye drop needs both the fade and the swim blend, so entering water lowers the
            // eye gradually.
            eyePos.y -= SwimEyeDrop * surfaceFade * _swimBlend;

            // Kick timers climb to 1 and stop, while the shake decays linearly to 0. Kick
            // amplitude is GaugeLength while _recoil is positive, otherwise 0.7.
            _camKick = Mathf.Min(1f, _camKick + dt * 5f);
            _camShake = Mathf.Max(0f, _camShake - dt * 2.5f);
            float kick = Ease.Kick(_camKick) * (_recoil > 0f ? GaugeLength : 0.7f);
            float t = Time.time;
            // Shake and thud are squared, so their wobble dies away faster than linearly near the
            // end.
            float shakeSq = _camShake * _camShake;

            _meleeKickT = Mathf.Min(1f, _meleeKickT + dt * 3.2f);
            _thud = Mathf.Max(0f, _thud - dt * 7f);
            // The melee kick contributes only while its timer is below 1, so a finished kick adds
            // nothing whatever Ease.Kick returns at 1.
            float meleeKick = Ease.Kick(_meleeKickT) * (_meleeKickT < 1f ? 1f : 0f);
            var thudSq = _thud * _thud * 0.45f;

            // Pitch carries recoil, melee kick and sinusoidal shake and thud at unrelated
            // frequencies, plus yaw wobble and roll. CamPunch is multiplied on the right, so it
            // acts in the already-aimed camera frame.
            var rot = Quaternion.Euler(
                _client.Pitch - kick + meleeKick * _meleeKickAmp
                    + Mathf.Sin(t * 47f) * 1.2f * shakeSq + Mathf.Sin(t * 90f) * thudSq,
                _client.Yaw + Mathf.Sin(t * 39f + 1f) * 1f * shakeSq
                    + Mathf.Sin(t * 77f + 2f) * thudSq * 0.7f,
                Mathf.Sin(t * 31f) * 0.8f * shakeSq
                    + meleeKick * _meleeRoll)
                * _weapons.CamPunch;
            // KnockCamera may change both eye position and rotation before they are applied;
            // CameraOverride ignores both.
            KnockCamera(dt, ref eyePos, ref rot);
            if (CameraOverride)
                Cam.transform.SetPositionAndRotation(CameraPos, CameraRot);
            else
                Cam.transform.SetPositionAndRotation(eyePos, rot);

            // ThirdPersonView.Place moves the camera from a point at 90% of eye height, so eye is
            // read after it and reflects the third-person position.
            bool tp = ThirdPerson;
            ThirdPersonView.UpdateInput(tp);
            _tpHeld = heldItem;
            if (tp) ThirdPersonView.Place(Cam.transform, new Vector3(_client.RenderX, _client.RenderY + _eyeHeight * 0.9f, _client.RenderZ), _client.Yaw, _client.World, _client.Field);
            var eye = Cam.transform.position;

            // Probe straight ahead and low to the right for a wall close to the held item.
            float wallDist = 9f;
            // The probe is skipped under override, third person, a vehicle or no world; wallDist
            // then stays 9 and _wall heads back to 0.
            if (!CameraOverride && !tp && !_client.InVehicle && _client.World != null)
            {
                var f = Cam.transform;
                var low = (f.forward - f.up * 0.3f + f.right * 0.2f).normalized;
                // Two rays up to 1.2 units, one straight ahead and one tilted down and right; only
                // hits with a Solid count.
                foreach (var ray in new[] { f.forward, low })
                    if (_client.World.Raycast(eye.x, eye.y, eye.z, ray.x, ray.y, ray.z, 1.2f, out var rh, false, true)
                        && rh.Solid != null)
                        wallDist = Mathf.Min(wallDist, rh.Distance);
            }

            // rest is where the held item starts pulling back: 1 for firearms, 0.75 otherwise. The
            // target is 0 at or beyond rest and 1 at 0.3 or closer, e.g. a firearm 0.65 from a
            // wall gives (1 - 0.65) / 0.7 = 0.5.
            float rest = GaldaLix.Shared.Weapons.IsFirearm(heldItem) ? 1f : 0.75f;
            _wall = Mathf.Lerp(_wall, Mathf.Clamp01((rest - wallDist) / (rest - 0.3f)), 1f - Mathf.Exp(-dt * 10f));
            _weapons.WallBlock = _wall;
            // Past half pulled back, aiming is cancelled for this frame's aim blend and weapons
            // update.
            if (_wall > 0.5f) aiming = false;
            bool aimRanged = aiming && heldItem != ItemId.None && Items.Get(heldItem).Use == ItemUse.Ranged;
            // The aim blend takes about 1/6 s. In first person the FOV lerps toward the weapon's
            // ADS FOV, with the bow using BowZoomFieldOfView when BowZoom is set; third person
            // keeps FieldOfView.
            _aimBlend = Mathf.MoveTowards(_aimBlend, aimRanged ? 1f : 0f, dt * 6f);
            Cam.fieldOfView = tp ? FieldOfView : Mathf.Lerp(FieldOfView,
                _weapons.AdsFov(heldItem, heldItem == ItemId.Bow && BowZoom ? BowZoomFieldOfView : AimFieldOfView),
                _aimBlend);

            // A vehicle camera may take over after the FOV is set; eye is re-read so the views
            // below use the vehicle camera position.
            if (!CameraOverride && _vehicles.UpdateCamera(Cam, dt)) eye = Cam.transform.position;
            // A negative DayTimeOverride means the client's own day time is used.
            _dayNight.Apply(DayTimeOverride >= 0f ? DayTimeOverride : _client.DayTime, Cam, _fogDistance);
            _monumentView.Update(DayTimeOverride >= 0f ? DayTimeOverride : _client.DayTime);
            _showcaseView.Update(Cam);
            ApplyUnderwater(eye);
            // Culling runs before UpdateNodes because UpdateNodes animates only the near list that
            // CullNodes maintains.
            CullNodes(eye);
            _decor?.Update(eye);
            UpdateNodes(dt, eye);
            // Each guard reports through ReportOnce under its label, so one failing subsystem
            // doesn't halt the rest of Render. OwnShotFlash and UpdatePlayers share a guard, so an
            // exception in the first skips the second.
            try { OwnShotFlash(); UpdatePlayers(dt); } catch (Exception ex) { ReportOnce("players", ex); }
            SwimmersToWater();
            try { _guardView.Update(dt, eye, Settings.IsMobile); } catch (Exception ex) { ReportOnce("guards", ex); }
            try { _animals.Update(dt, eye); } catch (Exception ex) { ReportOnce("animals", ex); }
            try { UpdateTurretViews(dt); } catch (Exception ex) { ReportOnce("turrets", ex); }
            try { UpdateAirdropViews(dt); } catch (Exception ex) { ReportOnce("airdrops", ex); }
            try { AnimalHitDebug.Draw(_client, eye); } catch (Exception ex) { ReportOnce("animal hitboxes", ex); }
            IdleStep(dt, heldItem, aiming, tp);
            // The weapon rig is hidden when HideHeld is set, in a vehicle, in third person or
            // while knocked.
            _weapons.Update(dt, heldItem, heldSlot, aiming, _speed, m.Grounded, (HideHeld || _client.InVehicle) | tp || _client.Knocked);
            _ranged.Update(dt);
            try { _charges.Update(dt); } catch (Exception ex) { ReportOnce("charges", ex); }
            // While a bow is held, the draw never drops below its idle draw; for other items it is
            // 0.
            _vm.BowDraw = heldItem == ItemId.Bow ? Mathf.Max(BowDraw, ViewModel.IdleBowDraw(heldItem)) : 0f;
            _vm.BowNocked = BowNocked; _vm.BowNoArrows = BowNoArrows; _vm.BowNock = BowNock;
            // The && stops BowAimPoint running for non-bow items, and HasBowAimPoint is then
            // false.
            _vm.HasBowAimPoint = heldItem == ItemId.Bow && BowAimPoint(out _vm.BowAimPoint);
            _vm.ThrowRaise = Ranged.Throwable(heldItem) ? ThrowRaise : 0f;
            if (_client.MyId > 0) _vm.UseCharacter(_client.MyId);
            _vm.UseGloves(WearRules.Worn(_client.Wear, ArmorSlot.Hands));

            // The gun root and rig are passed only while weapons are active; GunOverReach is read
            // back after the hands are set.
            _vm.SetGun(_weapons.Active ? _weapons.GunRoot : null, _weapons.Active ? _weapons.GunRig : null);
            _vm.SetGunHands(_weapons.LeftHand, _weapons.RightHand);
            _vm.TriggerPull = _weapons.Active ? _weapons.TriggerPull : 0f;
            _weapons.OverReach = _vm.GunOverReach;
            UpdateHeld(dt, heldItem, heldSlot, m.Grounded);
            // The bow string is posed on the cached bow object after UpdateHeld has placed it.
            if (_heldShown != null && _heldShownItem == ItemId.Bow) _vm.PoseBowString(BowParts.RootOf(_heldShown.transform));
            if (heldItem == ItemId.Crossbow) CrossbowPull();
            // The view model hides in the same cases as the weapons, plus while scoped in.
            _vm.SetVisible(!HideHeld && !_client.InVehicle && !tp && !_weapons.ScopedIn && !_client.Knocked);
            UpdateInteract(dt);
            UpdateDoors(dt);
            // Wall sides and roofs are rebuilt only when their dirty flags are set.
            if (_wallSidesDirty) RefreshWallSides();
            if (_roofsDirty) RefreshRoofs();
            _merge?.Update();
            MobileQuality.Tick(Time.unscaledDeltaTime);
            UpdateBlobs(dt);
            _debris.Update(dt, -15f);
            _tweens.Update(dt);
            UpdateFallers(dt, eyePos);
            // Grass footprints are recomputed only when _grassDirty; the flag is cleared before
            // SetBlocked enumerates the lazy Footprints sequence.
            if (_grass != null)
            {
                _grass.Enabled = Settings.Grass;
                if (_grassDirty) { _grassDirty = false; _grass.SetBlocked(Footprints()); }
                _grass.Render(eye);
            }
            _vehicles.Render(dt, eye);
        }

        /// <summary>XZ rects of low structures and pads, kept clear of grass.</summary>
        IEnumerable<Rect> Footprints()
        {
            // Each low-deck structure blocks a square centred on it, 3.3 wide, or 2.5 for
            // triangular kinds; economy pads are added after.
            const float half = 1.65f;
            foreach (var sn in _client.Structures.All.Values)
                if (LowDeck(sn.Kind))
                {
                    float r = StructureDefs.IsTri(sn.Kind) ? 1.25f : half;
                    yield return new Rect(sn.X - r, sn.Z - r, r * 2f, r * 2f);
                }
            foreach (var f in EconomyView.PadRects(_client.Field)) yield return f;
        }

        /// <summary>Builds the object shown for a held item, in first person or on an avatar.</summary>
        GameObject MakeHeld(ItemId item, Transform parent, bool firstPerson)
        {
            // Sources are tried in order (weapon models, charge art, tool models, generic held
            // mesh) and the first match wins; first-person results are adopted by the view model.
            if (WeaponModels.Has(item)) return MakeWeaponHeld(item, parent, firstPerson);
            if (ChargeArt.Has(item))
            {
                var charge = ChargeArt.Spawn(item, parent, _lit, !firstPerson, true, out _);
                charge.name = "Held " + item;
                if (firstPerson) _vm.Adopt(charge);
                return charge;
            }
            if (ToolModels.Has(item))
            {
                var tool = NewRenderer("Held " + item, ToolModels.Get(item), ToolModels.MaterialsFor(item), !firstPerson);
                tool.transform.SetParent(parent, false);
                if (firstPerson) _vm.Adopt(tool);
                return tool;
            }

            // With art loaded, mesh slots are filled from the art set; without it, only _lit is
            // offered.
            Mesh mesh = Models.Held(item);
            Material[] slotted = _art != null
                ? Fill(mesh, _art.Bark, _art.Steel, _lit, _art.Stone)
                : Fill(mesh, _lit);
            var fallback = NewRenderer("Held " + item, mesh, slotted, !firstPerson);
            fallback.transform.SetParent(parent, false);
            if (firstPerson) _vm.Adopt(fallback);
            return fallback;
        }

        GameObject MakeWeaponHeld(ItemId item, Transform parent, bool firstPerson)
        {
            var go = new GameObject("Held " + item);
            go.transform.SetParent(parent, false);
            // First-person firearms are drawn by WeaponView.
            if (firstPerson && GaldaLix.Shared.Weapons.IsFirearm(item)) return go;
            var prefab = WeaponModels.Spawn(item, go.transform, _lit, _hq, !firstPerson, firstPerson);
            // Offsetting the prefab by minus the grip puts the container's origin at the grip
            // point.
            prefab.transform.localPosition = -WeaponModels.Get(item).Rig.Grip;
            if (firstPerson) _vm.Adopt(go);
            return go;
        }

        /// <summary>Muzzle point, facing and flash length of a remote shooter's weapon.</summary>
        (bool visible, Vector3 muzzle, Vector3 forward, float flash) RemoteMuzzle(int id)
        {
            // Turret and guard ids go to their own lookups. A player needs an active root, a held
            // object and a weapon model, otherwise the default result (visible false) is returned.
            if (TurretRules.IsTurretSource(id)) return TurretMuzzle(id);
            if (GuardView.IsGuard(id)) return _guardView.Muzzle(id);
            if (!_players.TryGetValue(id, out var rb) || !rb.Root.activeSelf) return default;
            var held = rb.Avatar != null ? rb.Avatar.Gear.HeldObject : rb.HandObject;
            var item = rb.Avatar != null ? rb.Avatar.Gear.HeldItem : rb.HandItem;
            if (held == null || !WeaponModels.Has(item)) return default;
            var rig = WeaponModels.Get(item).Rig;
            var t = held.transform;
            // The muzzle is taken relative to the grip, matching the -Grip placement in
            // MakeWeaponHeld.
            return (true, t.TransformPoint(rig.Muzzle - rig.Grip), t.forward, rig.Flash);
        }

        void CullNodes(Vector3 eye)
        {
            // Round robin: NodeCullsPerFrame nodes per frame, the cursor wrapping modulo the
            // count. Distances are squared and in XZ only, compared with squared thresholds.
            int total = _nodeList.Count;
            if (total == 0) return;
            float cullDist = NodeDrawDistance * NodeDrawDistance;
            float nearDist = 45f * 45f;
            for (int i = 0; i < NodeCullsPerFrame; i++)
            {
                _cullCursor = (_cullCursor + 1) % total;
                var v = _nodeList[_cullCursor];
                float dx = v.Pos.x - eye.x, dz = v.Pos.z - eye.z;
                float d = dx * dx + dz * dz;
                bool alive = _client.IsNodeAlive(v.Id);
                // A breaking node stays visible even if no longer alive, so its break animation
                // can play out.
                bool want = d < cullDist && (alive || v.Breaking > 0f);
                if (v.Go.activeSelf != want) v.Go.SetActive(want);
                // The near tier is within 45 units. A node leaving it has any break aborted and
                // hidden, its squash snapped to target and its pose reset to rest, because
                // UpdateNodes no longer touches it.
                bool wantNear = want && d < nearDist;
                if (wantNear != v.Near)
                {
                    v.Near = wantNear;
                    if (wantNear) _nearNodes.Add(v);
                    else
                    {
                        _nearNodes.Remove(v);
                        if (v.Breaking > 0f)
                        {
                            v.Breaking = 0f;
                            v.Go.SetActive(false);
                        }
                        v.Squash = v.SquashTo;
                        ApplySquashScale(v);
                        v.T.SetPositionAndRotation(RestPos(v), Quaternion.Euler(0f, v.Yaw, 0f));
                    }
                }
            }
        }

        void UpdateNodes(float dt, Vector3 eye)
        {
            for (int n = 0; n < _nearNodes.Count; n++)
            {
                var v = _nearNodes[n];
                // A bush re-triggers only once rustle falls below 0.5, so continued contact
                // doesn't restart it every frame.
                if (v.Kind == NodeKind.Bush && v.Rustle < 0.5f && SomeoneBrushes(v.Pos)) v.Rustle = 0.7f;
                const float ShakeSeconds = 0.35f; // seconds the full roll-off takes
                // Shake drains from 1 to 0 in 0.35 s; rustle drains at 1.6/s, so a 0.7 rustle
                // lasts about 0.44 s.
                v.Shake = Mathf.Max(0f, v.Shake - dt / ShakeSeconds);
                v.Rustle = Mathf.Max(0f, v.Rustle - dt * 1.6f);
                float ox = 0f, oz = 0f;
                if ((v.Kind == NodeKind.Tree || v.Kind == NodeKind.Bush) && v.Rustle > 0f)
                {
                    // Wobble amplitude is 4 degrees for trees and 12 for bushes, split by phase
                    // between x and half-weighted z.
                    float wob = Ease.Wobble(1f - v.Rustle, 4f)
                        * (v.Kind == NodeKind.Tree ? 4f : 12f);
                    ox = wob * Mathf.Cos(v.Phase);
                    oz = wob * Mathf.Sin(v.Phase) * 0.5f;
                }
                var rot = Quaternion.Euler(ox, v.Yaw, oz);
                if (v.Shake > 0f)
                {
                    // Two sines at 3.2 and 2.1 cycles per second, the second starting 0.04 s late,
                    // scaled by shake squared. The rotation is left-multiplied, so it turns about
                    // ShakeAxis in world space.
                    float s = (1f - v.Shake) * 0.35f; // seconds into the shake
                    float sq = v.Shake * v.Shake;
                    float shake = Mathf.Sin(s * 2f * Mathf.PI * 3.2f)
                        + 0.45f * Mathf.Sin(Mathf.Max(0f, s - 0.04f) * 2f * Mathf.PI * 2.1f);
                    rot = Quaternion.AngleAxis(v.ShakeAmp * sq * shake, v.ShakeAxis) * rot;
                }
                const float SquashSeconds = 0.35f;
                // Squash moves one full unit per 0.35 s. Reaching a target of 0 resets scale to
                // one. A pending crack fires once squash settles, and Remove returning true makes
                // it fire only once.
                if (v.Squash != v.SquashTo)
                {
                    v.Squash = Mathf.MoveTowards(v.Squash, v.SquashTo, dt / SquashSeconds);
                    if (v.SquashTo <= 0f && v.Squash <= 0f) v.T.localScale = Vector3.one;
                    else ApplySquashScale(v);
                    if (v.Squash == v.SquashTo && _pendingCracks.Remove(v))
                        CrackRock(v, 2, 0.5f);
                }
                var at = RestPos(v);
                // Breaking counts down in seconds, and shrink rises from 0 to 1 as it runs out.
                // Jitter grows to 0.025 and scale widens up to 5% while flattening 3%; a node
                // missing from Nodes uses layer 0. At zero the rock bursts.
                if (v.Breaking > 0f)
                {
                    v.Breaking -= dt;
                    float shrink = 1f - Mathf.Clamp01(v.Breaking / BreakSeconds);
                    at += new Vector3(UnityEngine.Random.Range(-1f, 1f), UnityEngine.Random.Range(0f, 0.5f), UnityEngine.Random.Range(-1f, 1f)) * (0.025f * shrink);
                    float rockScale = Mathf.Lerp(1f, NodeShape.LayerScale(_client.Nodes.TryGetValue(v.Id, out var nsm) ? nsm.Layer : (byte)0), SquashEase(v)) * (1f + 0.05f * shrink);
                    v.T.localScale = new Vector3(rockScale, rockScale * (1f - 0.03f * shrink), rockScale);
                    if (v.Breaking <= 0f)
                    {
                        v.Breaking = 0f;
                        BurstRock(v);
                    }
                }
                v.T.SetPositionAndRotation(at, rot);
            }
            UpdateSpots(eye);
        }

        void BurstRock(NodeVis v)
        {
            // Hides the node and clears its marks, then throws 14 chips. The first six are slower,
            // higher and longer-lived; the rest fly faster and shorter.
            v.Go.SetActive(false);
            v.T.localScale = Vector3.one;
            if (_marks != null) _marks.Clear(v.Id);
            var mesh = Models.Chip(v.Kind);
            var mat = ChipMaterial(v.Kind);
            // Both values shrink as the squash eases in, so a flattened rock throws chips from
            // lower and closer in.
            float shellTop = GaugeLength * Mathf.Lerp(1f, 0.8f, SquashEase(v)) - 0.38f * SquashEase(v);
            float sizeMul = 1.1999999f * Mathf.Lerp(1f, 0.8f, SquashEase(v));
            const int Count = 14;
            for (int k = 0; k < Count; k++)
            {
                bool apex = k < 6;
                float a = k * 2.39996f + UnityEngine.Random.Range(-0.4f, 0.4f);
                float r = UnityEngine.Random.Range(0.15f, sizeMul * 0.8f);
                var dir = new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a));
                var pos = v.Pos + dir * r + Vector3.up * UnityEngine.Random.Range(0.15f, Mathf.Max(0.3f, shellTop * 0.85f));
                var vel = dir * UnityEngine.Random.Range(apex ? 1.4f : 2.2f, apex ? 2.8f : 4.5f)
                    + Vector3.up * UnityEngine.Random.Range(apex ? 1.2f : 2f, apex ? 2.8f : 4.5f);
                _debris.Spawn(mesh, mat, pos, vel,
                    apex ? UnityEngine.Random.Range(3.8f, 5.6f) : UnityEngine.Random.Range(1.2f, 2.2f),
                    UnityEngine.Random.Range(apex ? 1.5f : 0.9f, apex ? 2.2f : 1.4f),
                    Ground(v));
            }
            Dust(v.Pos + Vector3.up * 0.35f, 5, 1.6f);
            Dust(v.Pos + Vector3.up * Mathf.Max(0.4f, shellTop * 0.6f), 3, 1.1f);
            _weapons.Fx.Impact(FxKind.BulletStone, v.Pos + Vector3.up * Mathf.Max(0.3f, shellTop * 0.5f),
                Vector3.down, default);
            ShakeCamera(v.Pos.x, v.Pos.y + 0.5f, v.Pos.z, 0.45f, 9f);

            // Squash and pose are reset so the hidden node is at rest if shown again.
            v.Squash = v.SquashTo = 0f;
            v.T.SetPositionAndRotation(v.Pos, Quaternion.Euler(0f, v.Yaw, 0f));
        }

        /// <summary>The tool a gather gesture would use right now.</summary>
        ItemId GatherTool() => GatherToolOf(_heldItem);

        void UpdateSpots(Vector3 eye)
        {
            // Keeps the four closest trees and four closest rocks within 9 units among near nodes
            // that are visible, not breaking, have weak spots and suit the current tool.
            if (_marks == null) return;
            for (int i = 0; i < 4; i++) _spotTrees[i] = _spotRocks[i] = null;
            for (int i = 0; i < 4; i++) _spotTreeD[i] = _spotRockD[i] = float.MaxValue;
            var tool = GatherTool();
            for (int n = 0; n < _nearNodes.Count; n++)
            {
                var v = _nearNodes[n];
                if (!WeakSpot.Has(v.Kind) || !v.Go.activeSelf || v.Breaking > 0f
                    || !Gathering.Spots(tool, v.Kind)) continue;
                float dx = v.Pos.x - eye.x, dz = v.Pos.z - eye.z, dd = dx * dx + dz * dz;
                if (dd > 9f * 9f) continue;
                bool trees = v.Kind == NodeKind.Tree;
                var best = trees ? _spotTrees : _spotRocks;
                var bestD = trees ? _spotTreeD : _spotRockD;
                // Each candidate replaces the farthest slot if closer; slots start at MaxValue, so
                // empty slots fill first.
                int worst = 0;
                for (int b = 1; b < best.Length; b++)
                    if (bestD[b] > bestD[worst]) worst = b;
                if (dd < bestD[worst]) { best[worst] = v; bestD[worst] = dd; }
            }
            _marks.BeginSpots();
            // Trees are shown first, then rocks, between BeginSpots and EndSpots.
            for (int pass = 0; pass < 2; pass++)
                foreach (var v in pass == 0 ? _spotTrees : _spotRocks)
                {
                    if (v == null) continue;
                    if (!_client.WeakSpotOf(v.Id, out var wx, out var wy, out var wz, out var nz)) continue;
                    int wseq = _client.NodeSpots.TryGetValue(v.Id, out var si) ? si.Seq : 0;
                    if (_client.Nodes.TryGetValue(v.Id, out var nsm))
                    {
                        // The local spot is recomputed when the sequence or layer changes, or
                        // while squash animates. The cache stamp is updated only once squash
                        // settles, so an animating node recomputes every frame.
                        if (v.SpotSeq != wseq || v.SpotLayer != nsm.Layer || v.Squash != v.SquashTo)
                        {
                            NodeShapes.Normal(in nsm, nz, si.Height,
                                out var rnx, out var rny, out var rnz);
                            var wp = new Vector3(wx, wy, wz);
                            var wn = new Vector3(rnx, rny, rnz);
                            Matrix4x4 world2Local;
                            // Trees use their rest pose, ignoring rustle and shake rotation, so
                            // the spot doesn't swing; rocks snap to the surface and use the live
                            // transform.
                            if (v.Kind == NodeKind.Tree)
                            {
                                world2Local = Matrix4x4.TRS(RestPos(v), Quaternion.Euler(0f, v.Yaw, 0f), v.T.localScale).inverse;
                            }
                            else
                            {
                                RockSurface.Snap(SurfaceOf(v), wp, wn, out wp, out wn);
                                world2Local = v.T.worldToLocalMatrix;
                            }
                            v.SpotLocal = world2Local.MultiplyPoint3x4(wp);
                            v.SpotLocalN = world2Local.MultiplyVector(wn).normalized;
                            if (v.Squash == v.SquashTo) { v.SpotSeq = wseq; v.SpotLayer = nsm.Layer; }
                        }
                        _marks.ShowSpot(v.Id, wseq, v.Kind, v.T, v.SpotLocal, v.SpotLocalN);
                    }
                }
            _marks.EndSpots();
        }

        bool SomeoneBrushes(Vector3 at)
        {
            // Counts the local player within 0.95 in XZ moving faster than 0.5, or any remote
            // player with a known position and speed of at least 0.5.
            float dx = _client.RenderX - at.x, dz = _client.RenderZ - at.z;
            if (dx * dx + dz * dz < 0.95f * 0.95f && _speed > 0.5f) return true;
            foreach (var kv in _players)
            {
                var rb = kv.Value;
                if (!rb.HasPos || rb.Speed < 0.5f) continue;
                dx = rb.LastPos.x - at.x; dz = rb.LastPos.z - at.z;
                if (dx * dx + dz * dz < 0.95f * 0.95f) return true;
            }
            return false;
        }

        NodeVis NodeAt(float x, float z, float maxDistance)
        {
            NodeVis best = null;
            // Returns the nearest near-list node strictly within maxDistance in XZ, or null; nodes
            // outside the near tier are never found.
            float bestD = maxDistance * maxDistance;
            for (int i = 0; i < _nearNodes.Count; i++)
            {
                var v = _nearNodes[i];
                float dx = v.Pos.x - x, dz = v.Pos.z - z;
                float d = dx * dx + dz * dz;
                if (d < bestD) { bestD = d; best = v; }
            }
            return best;
        }

        /// <summary>
        /// Chips from a burst settle 0.03 above the node's base height.
        /// </summary>
        static float Ground(NodeVis v) => v.Pos.y + 0.03f;
    }
}
