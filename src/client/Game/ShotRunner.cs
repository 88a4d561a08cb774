/*
 * Coroutines that drive the local client through scripted test actions and yield frames or short
 * waits between steps. GiveItem makes room in the backpack if it has to, asks the server for an
 * item and then polls for it. Hunt picks the nearest visible animal of a named kind, steers the
 * view at one of its parts with lead and drop, fires the held weapon, and after the estimated
 * flight time compares the animal's health and the arrow-stop counter to log a hit or a miss.
 * LookAtStructure can teleport beside a structure, then turns the view toward it.
 */
using System;
using System.Collections;
using UnityEngine;
using GaldaLix.Shared;

namespace GaldaLix.Client {
    public sealed partial class ShotRunner : MonoBehaviour {
        IEnumerator GiveItem(ItemId item, int count) {
            GameClient c = _root.Client;
            // A slot is freed only when SlotOf finds no slot for the item and none of slots 0 to
            // 23 is empty.
            if (SlotOf(c, item) < 0 && Array.FindIndex(c.Inv.Slots, 0, 24, s => s.Item == ItemId.None) < 0) {
                // Scans backward from slot 23 down to slot 6, so slots 0 to 5 are never dropped,
                // and throws out the first occupied slot it finds.
                for (int i = 23; i >= 6; i--) {
                    if (c.Inv.Slots[i].Item != ItemId.None) {
                        Log("backpack full: threw out " + c.Inv.Slots[i].Item.ToString());
                        c.SendDropItem(0, i);
                        break;
                    }
                }
                // Gives the server time to handle the drop before the give request arrives.
                yield return new WaitForSeconds(0.4f);
            }

            c.SendAdminGive(item, count);
            // Polls up to 30 times at 0.05 s, about 1.5 s in all, and stops early once the item
            // shows up.
            for (int tries = 0; tries < 30 && SlotOf(c, item) < 0; tries++)
                yield return new WaitForSeconds(0.05f);
            if (SlotOf(c, item) < 0) Log("give " + item.ToString() + ": not in the inventory");
        }

        IEnumerator Hunt(string kind, string part, float seconds, WorldView view) {
            GameClient c = _root.Client;
            // The weapon is whatever sits in the selected hotbar slot.
            ItemId weapon = c.Inv.Slots[_root.HotbarSlot].Item;
            bool bow = weapon == ItemId.Bow;
            LaunchStats stats = Ranged.Get(weapon);
            // When Ranged.Get returns null, speed stays 0, so the shot gets no lead or drop and is
            // judged 0.6 s after it is fired.
            float speed = stats != null ? stats.MaxSpeed : 0f;
            AnimalHitPart aimPart = part == "head" ? AnimalHitPart.Head : AnimalHitPart.Body;
            int shots = 0;
            int stopped = 0;
            int hurt = 0;
            float until = Time.time + seconds;
            float nextShot = Time.time + 0.3f;
            // release is -1 while the bow is not being drawn, and judgeAt is -1 while no shot is
            // waiting to be judged.
            float release = -1f;
            int blocked = 0;
            _root.AimOverride = true;
            RemoteAnimal target = null;
            Vector3 lastPos = Vector3.zero;
            Vector3 velocity = Vector3.zero;
            float lastTime = 0f;
            float hpBefore = 0f;
            // A change in this counter after a shot counts as the arrow stopping in the animal.
            int stopsBefore = view.LastArrowAnimalStop;
            float judgeAt = -1f;

            while (Time.time < until) {
                yield return null;
                Vector3 eye = new Vector3(c.RenderX, c.RenderY + view.EyeHeight, c.RenderZ);
                // A new target is picked when the old one is dead, hidden or gone from Animals:
                // the nearest match by squared distance from the eye, with the kind compared by
                // its enum name.
                if (target == null || target.Dead || !target.Visible || !c.Animals.ContainsKey(target.Id)) {
                    target = null;
                    float best = float.MaxValue;
                    foreach (RemoteAnimal n in c.Animals.Values) {
                        if (!n.Visible || n.Dead || n.Kind.ToString() != kind) continue;
                        float d2 = (new Vector3(n.X, n.Y, n.Z) - eye).sqrMagnitude;
                        if (d2 < best) {
                            best = d2;
                            target = n;
                        }
                    }
                    // With no candidate the frame is skipped, and the loop keeps looking until
                    // time runs out.
                    if (target == null) continue;
                    lastPos = new Vector3(target.X, target.Y, target.Z);
                    velocity = Vector3.zero;
                    lastTime = Time.time;
                }

                Vector3 pos = new Vector3(target.X, target.Y, target.Z);
                if (Time.time - lastTime > 0.001f) {
                    // The velocity is smoothed toward the per-frame finite difference by
                    // ClearLimit, and the 0.001 s guard avoids dividing by a tiny interval.
                    velocity = Vector3.Lerp(velocity, (pos - lastPos) / (Time.time - lastTime), ClearLimit);
                    lastPos = pos;
                    lastTime = Time.time;
                }
                System.Numerics.Vector3 centre = AnimalHits.PartCentre(target.Kind, target.Id, target.Male,
                    AnimalHits.PoseOf(target.Dead, target.Knocked, target.State), aimPart);
                AnimalHits.ToWorldOnGround(c.Field, target.Kind, target.Id, target.Male,
                    AnimalHits.PoseOf(target.Dead, target.Knocked, target.State),
                    centre, target.X, target.Y, target.Z, target.Yaw, out float wx, out float wy, out float wz);
                Vector3 at = new Vector3(wx, wy, wz);
                float dist = (at - eye).magnitude;
                // Flight time t is dist/speed. Lead is horizontal only, and the drop raises the
                // aim point by 0.5·Gravity·t². For example, 30 m at 60 m/s gives t = 0.5 s, so a
                // Gravity of 10 raises the aim by 1.25 m.
                if (speed > 0f) {
                    Vector3 lead = velocity * (dist / speed);
                    lead.y = 0f;
                    at += lead;
                    at.y += 0.5f * (stats?.Gravity ?? 0f) * (dist / speed) * (dist / speed);
                }
                Vector3 aim = at - eye;
                // A yaw of 0 faces +z, and the pitch is negated so that a target above the eye
                // gives a negative pitch.
                _root.Controls.Yaw = Mathf.Atan2(aim.x, aim.z) * Mathf.Rad2Deg;
                _root.Controls.Pitch = -Mathf.Atan2(aim.y, new Vector2(aim.x, aim.z).magnitude) * Mathf.Rad2Deg;

                if (judgeAt > 0f && Time.time >= judgeAt) {
                    bool stop = view.LastArrowAnimalStop != stopsBefore;
                    // If the animal has left Animals, hpNow is 0, so the shot counts as a hit
                    // whenever hpBefore was above 0.001.
                    float hpNow = target != null && c.Animals.TryGetValue(target.Id, out RemoteAnimal now) ? now.Health : 0f;
                    bool hit = hpNow < hpBefore - 0.001f || target != null && target.Dead;
                    if (stop) stopped += 1;
                    if (hit) hurt += 1;
                    Log(string.Format("hunt {0} shot {1} with {2} at {3:0} m, {4:0.0} m/s ({5}): {6}server {7} hp {8:0.00} -> {9:0.00}",
                        kind, shots, weapon, dist, velocity.magnitude, target?.State,
                        speed > 0f ? (stop ? "stopped in the drawn body" : "not stopped in it") + ", " : "",
                        hit ? "HIT" : "miss", hpBefore, hpNow));
                    judgeAt = -1f;
                }

                // The bow fires in two phases: it starts drawing when the nock is full and no
                // judgement is pending, then releases 1.05 s later. Health is captured at the
                // release.
                if (bow) {
                    if (release < 0f && Time.time >= nextShot && judgeAt < 0f && view.BowNock >= 1f && ClearShot(c, eye, at, ref blocked)) {
                        FireHeld = true;
                        release = Time.time + 1.05f;
                    } else if (release > 0f && Time.time >= release) {
                        FireHeld = false;
                        release = -1f;
                        shots += 1;
                        hpBefore = target.Health;
                        stopsBefore = view.LastArrowAnimalStop;
                        // Mathf.Max guards against dividing by zero when speed is 0.
                        judgeAt = Time.time + dist / Mathf.Max(1f, speed) + 0.6f;
                        nextShot = Time.time + 0.4f;
                    }
                } else if (Time.time >= nextShot && judgeAt < 0f && !view.Weapons.Reloading
                           && view.Weapons.Mag(_root.HotbarSlot) > 0 && ClearShot(c, eye, at, ref blocked)) {
                    // Other weapons fire at most once every 1.3 s, only when not reloading and
                    // with rounds left in the magazine. The snapshots are taken before Attack.
                    hpBefore = target.Health;
                    stopsBefore = view.LastArrowAnimalStop;
                    _root.Attack();
                    shots += 1;
                    judgeAt = Time.time + (speed > 0f ? dist / speed : 0f) + 0.6f;
                    nextShot = Time.time + 1.3f;
                }
            }

            // Releases the fire input and hands aiming back once the time is up.
            FireHeld = false;
            _root.AimOverride = null;
            Log(string.Format("hunt {0} with {1}: {2} shots, {3} hurt it on the server, {4} frames out of sight", kind, weapon, shots, hurt, blocked)
                + (speed > 0f ? string.Format(", {0} stopped in the drawn body", stopped) : ""));
        }

        IEnumerator LookAtStructure(string[] p) {
            GameClient c = _root.Client;
            Structure s = NearestStructure(c, p);
            if (s == null) {
                // p[1] names the structure kind. A "tp" in p[2] first moves the player next to it.
                Log("no " + p[1] + " near");
                yield break;
            }
            if (p.Length > 2 && p[2] == "tp") {
                // The low two bits of Edge pick one of four quarter-turn directions. The offset is
                // 1.3 × 2.2, about 2.86 m out, so Edge 1 moves along +x.
                float angle = (s.Edge & 3) * Mathf.PI / 2f;
                Vector3 outward = new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * 1.3f;
                c.SendAdminTeleport(s.X + outward.x * 2.2f, s.Z + outward.z * 2.2f);
                yield return new WaitForSeconds(HitchLimit);
                // After the wait the nearest structure is looked up again, and the old one is kept
                // if none is found.
                s = NearestStructure(c, p) ?? s;
            }
            Vector3 eye = new Vector3(c.RenderX, c.RenderY + _root.View.EyeHeight, c.RenderZ);
            // The view aims 0.5 m above the structure's base height.
            Vector3 d = new Vector3(s.X, s.Y + 0.5f, s.Z) - eye;
            _root.Controls.Yaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
            _root.Controls.Pitch = -Mathf.Atan2(d.y, new Vector2(d.x, d.z).magnitude) * Mathf.Rad2Deg;
            Log(string.Format("look at {0} {1:0.0} m", s.Kind, d.magnitude));
        }
    }
}
