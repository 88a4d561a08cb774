/*
 * A developer test harness's helpers switch static avatar feature flags by name and find a flat,
 * open spot on the island for pictures. They measure the local avatar against the waterline and
 * either avatar's knees and feet against its aim and its motion, over a timed window. The
 * measuring coroutines yield at the end of each frame, accumulate statistics and write one verdict
 * through Log, adding a FAIL line for each exceeded limit. Other helpers parse the map, marks, bot
 * and rendering-option commands, start profiler recorders and count renderers, draws and triangles
 * by top-level group under the world view.
 */
using System.Collections;
using System.Collections.Generic;
using GaldaLix.Shared;
using UnityEngine;

namespace GaldaLix.Client
{
    public sealed partial class ShotRunner : MonoBehaviour
    {
        /// <summary>
        /// Maps a command word to one static flag. An unrecognised word changes nothing, and "all"
        /// assigns the same value to all eleven flags that the other cases set.
        /// </summary>
        static void Toggle(string what, bool on)
        {
            switch (what)
            {
                case "hips": PlayerAvatar.HipsToMove = on; break;
                case "shrug": HandFrame.ShrugOn = on; break;
                case "flex": PlayerAvatar.Flex = on; break;
                case "footpitch": PlayerAvatar.FootPitchFix = on; break;
                case "aimhead": PlayerAvatar.AimHead = on; break;
                case "stance": PlayerAvatar.Stance = on; break;
                case "twist": ArmTwist.Enabled = on; break;
                case "wall": AvatarHold.WallAvoid = on; break;
                case "swimline": PlayerAvatar.SwimAtLine = on; break;
                case "skin": AvatarBody.UseSkin = on; break;
                case "minroll": HandFrame.MinRoll = on; break;
                case "all": PlayerAvatar.AimHead = PlayerAvatar.Stance = AvatarHold.WallAvoid =
                     PlayerAvatar.FootPitchFix = HandFrame.ShrugOn = AvatarBody.UseSkin = PlayerAvatar.SwimAtLine =
                     HandFrame.MinRoll = ArmTwist.Enabled = PlayerAvatar.Flex = PlayerAvatar.HipsToMove = on; break;
            }
        }

        /// <summary>
        /// A flat spot to stand for a picture of the island, away from nodes and structures.
        /// Answers in world space.
        /// </summary>
        Vector2 Clearing(float radius)
        {
            // Collects the positions of every node and structure once, so each candidate spot can
            // be scored by its distance to the nearest obstacle.
            var c = _root.Client;
            var from = new Vector2(c.RenderX, c.RenderZ);
            var things = new List<Vector2>();
            foreach (var n in c.Nodes.Values)
            {
                things.Add(new Vector2(n.X, n.Z));
            }
            foreach (var b in c.Structures.All.Values)
            {
                things.Add(new Vector2(b.X, b.Z));
            }
            var best = from;
            float bestScore = float.MaxValue, bestD = 0f, bestRise = 0f, bestNode = 0f;
            // Searches outward from the player's render position in 8 m rings up to 392 m, so a
            // nearer spot wins ties and the first acceptable spot is close by.
            for (float r = 0f; r < 400f; r += 8f)
            {
                // The zero-radius ring is one point, the player's own spot; every other ring is
                // tried at 36 headings, 10° apart.
                for (int slice = 0; slice < (r < 1f ? 1 : 36); slice++)
                {
                    float a = slice * Mathf.PI * 2f / 36f;
                    var spot = from + new Vector2(Mathf.Sin(a), Mathf.Cos(a)) * r;
                    // Keeps the search inside a ±370 m square around the world origin.
                    if (Mathf.Abs(spot.x) > 370f || Mathf.Abs(spot.y) > 370f)
                    {
                        continue;
                    }
                    // Spots whose height is below HitchLimit are dropped before the costlier slope
                    // sampling.
                    if (c.Field.Sample(spot.x, spot.y) < HitchLimit)
                    {
                        continue;
                    }
                    // Samples 12 headings at 6, 12 and 18 m, 36 points plus the centre, and keeps
                    // the lowest and highest heights, so hi - lo is the rise within 18 m.
                    float lo = c.Field.Sample(spot.x, spot.y), hi = lo;
                    for (int s = 0; s < 12; s++)
                    {
                        float dir = s * Mathf.PI / 6f;
                        for (float w = 6f; w <= 18f; w += 6f)
                        {
                            float h = c.Field.Sample(spot.x + Mathf.Sin(dir) * w, spot.y + Mathf.Cos(dir) * w);
                            lo = Mathf.Min(lo, h);
                            hi = Mathf.Max(hi, h);
                        }
                    }
                    // Rejects the spot if any sampled point lies below 0.8, so the whole 18 m disc
                    // stays on ground of at least that height.
                    if (lo < 0.8f)
                    {
                        continue;
                    }
                    // Starts at 99 m, so the obstacle distance is capped there when nothing is
                    // closer or the lists are empty.
                    float near = 99f;
                    foreach (var o in things)
                    {
                        near = Mathf.Min(near, (o - spot).magnitude);
                    }
                    // Lower is better: the rise plus up to 3 for obstacles inside radius plus
                    // 0.002 per metre of ring. With radius 20, a node 10 m away and r 100, a 0.5 m
                    // rise scores 0.5 + 1.5 + 0.2 = 2.2.
                    float score = (hi - lo) + 3f * Mathf.Max(0f, (radius - near) / radius) + r * 0.002f;
                    if (score < bestScore)
                    {
                        bestScore = score;
                        best = spot;
                        bestD = r;
                        bestRise = hi - lo;
                        bestNode = near;
                    }
                }
            }
            // If no candidate passes the filters, the player's own position is returned and the
            // distance, rise and node figures print as 0.
            Log(string.Format("clearing at {0:0} {1:0} ({2:0} m away, {3:0.0} m rise within 18 m, nearest node {4:0} m)",
                best.x, best.y, bestD, bestRise, bestNode));
            return best;
        }

        /// <summary>
        /// Projects the bones that define the waterline -- both upper arms, the head, the hips -- onto
        /// the water, every frame, and measures what the player would see.
        /// </summary>
        IEnumerator Waterline(WorldView view, string name, float seconds)
        {
            // Only the local player's avatar is measured; without one the coroutine logs and ends
            // at once.
            var av = view.AvatarOf(_root.Client.MyId);
            if (av == null)
            {
                Log("waterline " + name + ": no avatar");
                yield break;
            }
            var an = av.Animator;
            var hips = an.GetBoneTransform(HumanBodyBones.Hips);
            var head = an.GetBoneTransform(HumanBodyBones.Head);
            var ul = an.GetBoneTransform(HumanBodyBones.LeftUpperArm);
            var ur = an.GetBoneTransform(HumanBodyBones.RightUpperArm);
            var neck = an.GetBoneTransform(HumanBodyBones.Neck);
            // The minimum and maximum start at 9 and -9 m, so they print as 900 and -900 cm when
            // no swimming frame is seen.
            float until = Time.time + seconds;
            float shMin = 9f, shMax = -9f, shSum = 0f, hdMin = 9f, hdSum = 0f, incSum = 0f;
            float pop = 0f, prevRel = float.NaN;
            int n = 0, floatN = 0, under = 0;
            var sb = new System.Text.StringBuilder();
            while (Time.time < until)
            {
                // Resuming at the end of the frame measures the pose that frame rendered, after
                // animation has been applied.
                yield return new WaitForEndOfFrame();
                if (av == null || hips == null || head == null || ul == null || ur == null)
                {
                    yield break;
                }
                var field = _root.Client.Field;
                var p = av.transform.position;
                float water = Swim.SurfaceAt(field, p.x, p.z);
                // The shoulder height is the mean of both upper arms minus the water surface under
                // the avatar's root, so it is negative when the shoulders are submerged.
                float sh = (ul.position.y + ur.position.y) * 0.5f - water;
                float hd = head.position.y - water;
                // The jump check uses the hips' world height, not their height over the water.
                float rel = hips.position.y;
                if (!float.IsNaN(prevRel))
                {
                    pop = Mathf.Max(pop, Mathf.Abs(rel - prevRel));
                }
                prevRel = rel;
                // The trunk incline is the elevation of the hips-to-neck vector (hips to head when
                // there is no neck bone) above the horizontal: 90° is upright and 0° is lying
                // flat.
                var up = ((neck != null ? neck.position : head.position) - hips.position);
                float inc = Mathf.Atan2(up.y, new Vector2(up.x, up.z).magnitude) * Mathf.Rad2Deg;
                n++;
                // Only frames flagged as swimming feed the shoulder, head and incline statistics;
                // the hip jump is tracked on every frame.
                if (av.IsSwimming)
                {
                    floatN++;
                    shMin = Mathf.Min(shMin, sh);
                    shMax = Mathf.Max(shMax, sh);
                    shSum += sh;
                    hdMin = Mathf.Min(hdMin, hd);
                    hdSum += hd;
                    incSum += inc;
                    // A head less than 3 cm above the surface counts as under the water.
                    if (hd < 0.03f)
                    {
                        under++;
                    }
                }
                // Keeps a sample line on frames 1, 16, 31 and so on, printed in centimetres.
                if (n % 15 == 1)
                {
                    sb.Append(string.Format(" [{0} sh {1:0} hd {2:0} inc {3:0}]",
                        av.IsSwimming ? "swim" : "foot", sh * 100f, hd * 100f, inc));
                }
            }
            // The averages divide by at least 1, so with no floating frames they print 0 instead
            // of failing.
            var verdict = new System.Text.StringBuilder(string.Format(
                "waterline {0} ({1} frames, {2} floating): shoulders {3:0} cm over the water on average ({4:0}..{5:0}), "
                + "head lowest {6:0} cm, mean {7:0} cm, trunk incline {8:0}°, biggest hips jump {9:0.0} cm between two frames\n   samples:{10}\n",
                name, n, floatN, shSum / Mathf.Max(1, floatN) * 100f, shMin * 100f, shMax * 100f,
                hdMin * 100f, hdSum / Mathf.Max(1, floatN) * 100f, incSum / Mathf.Max(1, floatN), pop * 100f, sb));
            if (floatN > 0 && under > 0)
            {
                verdict.AppendLine(string.Format("  FAIL {0}: the head under the water on {1} frames", name, under));
            }
            // Shoulders must stay between 20 cm below and 12 cm above the surface; for example a
            // minimum of -25 cm fails.
            if (floatN > 0 && (shMin < -0.20f || shMax > 0.12f))
            {
                verdict.AppendLine(string.Format("  FAIL {0}: shoulders off the waterline ({1:0}..{2:0} cm)",
                    name, shMin * 100f, shMax * 100f));
            }
            // The pop check uses the largest single-frame change in hip height, over 4 cm, whether
            // the avatar was swimming or not.
            if (pop > 0.04f)
            {
                verdict.AppendLine(string.Format("  FAIL {0}: the body pops ({1:0.0} cm in a frame)", name, pop * 100f));
            }
            Log(verdict.ToString());
        }

        /// <summary>
        /// Measures where each knee and foot goes relative to the body's forward and to the motion, sampled
        /// across a window, and writes down the worst and the typical.
        /// </summary>
        IEnumerator LegCheck(WorldView view, string name, float seconds, string who)
        {
            // "bot" measures the bot's avatar when a bot exists; any other value, or no bot,
            // measures the local player.
            int id = who == "bot" && _bot != null ? _bot.MyId : _root.Client.MyId;
            var av = view.AvatarOf(id);
            if (av == null) { Log("legs " + name + ": no avatar for " + who); yield break; }
            var an = av.Animator;
            var legs = new LegStats[2] { new LegStats(), new LegStats() };
            float until = Time.time + seconds, elapsed = 0f, relSum = 0f, speedSum = 0f;
            float hipSum = 0f, hipDelta = 0f, prevHip = float.NaN;
            int frames = 0, relN = 0;
            while (Time.time < until)
            {
                yield return new WaitForEndOfFrame();
                if (av == null) yield break;
                // The frame time is floored at 0.0001 s, so the per-frame rates below never divide
                // by zero.
                float dt = Mathf.Max(0.0001f, Time.deltaTime);
                elapsed += dt;
                frames++;
                var t = av.transform;
                // The flattened forward and its right vector define the body frame used for the
                // knee, foot and crossing measures.
                var fwd = t.forward; fwd.y = 0f; fwd.Normalize();
                var right = Vector3.Cross(Vector3.up, fwd);
                var v = av.Velocity; v.y = 0f;
                float spd = v.magnitude;
                speedSum += spd;
                // The heading of motion is compared with the parent's forward (the avatar's own
                // without a parent), and only above 0.5 m/s, so standing jitter does not count.
                var pf = t.parent != null ? t.parent.forward : fwd;
                if (spd > 0.5f)
                {
                    relSum += Mathf.Abs(Vector3.SignedAngle(new Vector3(pf.x, 0f, pf.z), v, Vector3.up));
                    relN++;
                }
                float hip = av.BodyYaw;
                hipSum += hip;
                if (!float.IsNaN(prevHip))
                {
                    // Hip yaw change is scaled to a 60 fps frame: 3° over a 1/30 s frame counts as
                    // 1.5°/frame.
                    hipDelta += Mathf.Abs(Mathf.DeltaAngle(prevHip, hip)) * (1f / 60f) / dt;
                }
                prevHip = hip;
                for (int i = 0; i < 2; i++)
                {
                    bool left = i == 0;
                    var st = legs[i];
                    var upper = an.GetBoneTransform(left ? HumanBodyBones.LeftUpperLeg : HumanBodyBones.RightUpperLeg);
                    var shin = an.GetBoneTransform(left ? HumanBodyBones.LeftLowerLeg : HumanBodyBones.RightLowerLeg);
                    var foot = an.GetBoneTransform(left ? HumanBodyBones.LeftFoot : HumanBodyBones.RightFoot);
                    var toe = an.GetBoneTransform(left ? HumanBodyBones.LeftToes : HumanBodyBones.RightToes);
                    if (upper == null || shin == null || foot == null)
                    {
                        continue;
                    }
                    var hips = an.GetBoneTransform(HumanBodyBones.Hips);
                    var f = Vector3.Cross(Vector3.up, fwd).normalized;
                    if (hips != null)
                    {
                        // Projects the foot's offset from the hips onto the right vector, mirrored
                        // for the left leg, so a positive value means the foot has crossed past
                        // the hips toward the other side.
                        st.Across = Mathf.Max(st.Across, -Vector3.Dot(foot.position - hips.position, f) * (left ? -1f : 1f));
                    }
                    var thigh = shin.position - upper.position;
                    var leg = foot.position - shin.position;
                    var down = (foot.position - upper.position).normalized;
                    var trunk = Vector3.ProjectOnPlane(fwd, down);
                    float knee = float.NaN;
                    // Knee direction is measured only when the knee is bent over 25°, the forward
                    // keeps most of its length on the plane across the hip-to-foot line, and the
                    // avatar is not swimming.
                    if (Vector3.Angle(thigh, leg) > 25f && trunk.magnitude > 0.6f && !av.IsSwimming)
                    {
                        var sh = Vector3.ProjectOnPlane(thigh, down);
                        float amt = Vector3.Angle(sh, trunk);
                        // The sign is mirrored for the left leg, so a positive knee angle means
                        // the knee points outward for either leg.
                        float side = Vector3.Dot(sh.normalized, right) * (left ? -1f : 1f);
                        knee = amt * (side >= 0f ? 1f : -1f);
                        st.Knee.Add(amt);
                        st.KneeSigned += knee;
                    }
                    // A frame without a knee reading stores NaN in Prev, so the next frame adds no
                    // swing and the turn tracking pauses.
                    if (!float.IsNaN(knee) && !float.IsNaN(st.Prev))
                    {
                        float turnRate = (knee - st.Prev) * (1f / 60f) / dt;
                        st.Delta += Mathf.Abs(turnRate);
                        st.DeltaN++;
                        // Counts reversals with 2° of hysteresis: rising to 10°, then dropping to
                        // 7.5° counts one turn, flips the direction to falling and restarts the
                        // extreme at 7.5°.
                        if (st.PrevD >= 0f)
                        {
                            if (knee > st.Ext)
                            {
                                st.Ext = knee;
                            }
                            else if (st.Ext - knee > 2f)
                            {
                                st.Turns++;
                                st.PrevD = -1f;
                                st.Ext = knee;
                            }
                        }
                        else if (knee < st.Ext)
                        {
                            st.Ext = knee;
                        }
                        else if (knee - st.Ext > 2f)
                        {
                            st.Turns++;
                            st.PrevD = 1f;
                            st.Ext = knee;
                        }
                    }
                    st.Prev = knee;
                    float pitch = av.FootPitch(left, out float urg);
                    // Samples with urg below 0.03 are reported as on the ground, where only a
                    // pitch of zero or more is kept; otherwise the largest pitch is kept as toes
                    // up in the air.
                    if (urg < 0.03f)
                    {
                        st.PitchDown.Add(Mathf.Max(0f, pitch));
                    }
                    else
                    {
                        st.ToesUp = Mathf.Max(st.ToesUp, pitch);
                    }
                    if (toe != null)
                    {
                        var dir = toe.position - foot.position;
                        // Foot yaw is skipped when the toe bone is nearly vertical from the foot
                        // (|y| ≥ 0.6), because its flattened direction would be unstable.
                        if (dir.sqrMagnitude > 1e-6f && Mathf.Abs(dir.normalized.y) < 0.6f)
                        {
                            dir.y = 0f;
                            // Mirrored for the left leg, so the signed bias means the same turn
                            // out or in on both feet.
                            float ang = Vector3.SignedAngle(fwd, dir, Vector3.up) * (left ? -1f : 1f);
                            st.Foot.Add(Mathf.Abs(ang));
                            st.FootSigned += ang;
                            if (spd > 1f)
                            {
                                // The smaller of the angles to the velocity and to its reverse is
                                // taken, so a foot aligned with backward motion counts as aligned;
                                // this is done only above 1 m/s.
                                st.FootMove.Add(Mathf.Min(Vector3.Angle(dir, v), Vector3.Angle(dir, -v)));
                            }
                        }
                    }
                }
            }
            float move = relN > 0 ? relSum / relN : 0f;
            // Folds the mean motion angle into 0..90°, so running backward counts as straight; for
            // example a mean of 150° gives 30°, which is diagonal.
            float off = Mathf.Min(move, 180f - move);
            // Below 0.5 m/s mean speed the window counts as still; otherwise it is straight under
            // 22.5°, diagonal under 67.5° and strafe above.
            string how = speedSum / Mathf.Max(1, frames) < 0.5f ? "still" : (off < 22.5f ? "straight" : (off < 67.5f ? "diagonal" : "strafe"));
            bool run = how == "straight" || how == "still";
            // Straight or still movement gets the tighter knee and foot limits; diagonal and
            // strafe movement gets looser ones.
            float limitKnee = run ? 6f : 10f;
            float limitFoot = run ? 10f : 20f;
            var line = new System.Text.StringBuilder(string.Format(
                "legs {0} ({1}, {2}, held {3}, {4} frames, {5:0.0} m/s, moving {6:0}° off the aim: {7}; hips {8:0}° off the aim, hip yaw change {9:0.00}°/frame):\n",
                name, who, av.Entry.Name, av.Gear.HeldItem, frames, speedSum / Mathf.Max(1, frames),
                move, how, hipSum / Mathf.Max(1, frames), hipDelta / Mathf.Max(1, frames - 1)));
            float wKnee = 0f, wFoot = 0f, wDelta = 0f, wTurn = 0f, wPitch = 0f, wToes = 0f, wAcross = -1f;
            for (int i = 0; i < 2; i++)
            {
                var st = legs[i];
                // The leg's p95 values and, with a fraction of 1, its worst values come from the
                // sampled lists.
                float knee = LegStats.P(st.Knee, 0.95f), foot = LegStats.P(st.Foot, 0.95f);
                // Turns per second divides by an elapsed time floored at 0.01 s, so a very short
                // window cannot divide by zero.
                float dlt = st.Delta / Mathf.Max(1, st.DeltaN), tr = st.Turns / Mathf.Max(0.01f, elapsed);
                // The FAIL checks use the worse of the two legs for each measure.
                wKnee = Mathf.Max(wKnee, knee);
                wFoot = Mathf.Max(wFoot, foot);
                wDelta = Mathf.Max(wDelta, dlt);
                wTurn = Mathf.Max(wTurn, tr);
                line.AppendLine(string.Format(
                    "  {0}: knee p95 {1:0.0}° worst {2:0.0}° bias {3:+0.0;-0.0}° ({4} bent), swing {5:0.00}°/frame, {6:0.0} turns/s; foot p95 {7:0.0}° worst {8:0.0}° bias {9:+0.0;-0.0}° ({10} flat), vs the motion p95 {11:0.0}°; toes up on the ground p95 {12:0.0}° ({13}), toes up in the air worst {14:0}°; across the line {15:0.0} cm",
                    i == 0 ? "left " : "right", knee, LegStats.P(st.Knee, 1f), st.KneeSigned / Mathf.Max(1, st.Knee.Count), st.Knee.Count, dlt, tr,
                    foot, LegStats.P(st.Foot, 1f), st.FootSigned / Mathf.Max(1, st.Foot.Count), st.Foot.Count, LegStats.P(st.FootMove, 0.95f),
                    LegStats.P(st.PitchDown, 0.95f), st.PitchDown.Count, st.ToesUp, st.Across * 100f));
                wPitch = Mathf.Max(wPitch, LegStats.P(st.PitchDown, 0.95f));
                wToes = Mathf.Max(wToes, st.ToesUp);
                wAcross = Mathf.Max(wAcross, st.Across);
            }
            if (wKnee > limitKnee)
            {
                line.AppendLine(string.Format("  FAIL {0}: knees {1:0.0}° off the lower body's forward (limit {2:0} for {3})", name, wKnee, limitKnee, how));
            }
            if (wFoot > limitFoot)
            {
                line.AppendLine(string.Format("  FAIL {0}: feet {1:0.0}° off (limit {2:0} for {3})", name, wFoot, limitFoot, how));
            }
            if (wPitch > 8f)
            {
                line.AppendLine(string.Format("  FAIL {0}: feet not flat on the ground ({1:0.0}° p95, limit {2:0})", name, wPitch, 8f));
            }
            // Strafing skips the crossing and wobble checks, since sideways steps can cross the
            // line and swing the knees.
            if (how != "strafe" && wAcross > 0f)
            {
                line.AppendLine(string.Format("  FAIL {0}: a foot over the body's line ({1:0.0} cm)", name, wAcross * 100f));
            }
            if (wToes > 18f)
            {
                line.AppendLine(string.Format("  FAIL {0}: toes pitched up {1:0}° in the air (limit {2:0})", name, wToes, 18f));
            }
            // Knees fail on a mean swing over KneeWobble degrees per frame or more than 6
            // reversals per second.
            if (how != "strafe" && (wDelta > KneeWobble || wTurn > 6f))
            {
                line.AppendLine(string.Format("  FAIL {0}: knees wobble ({1:0.00}°/frame, {2:0.0} turns/s; limits {3}, {4})",
                    name, wDelta, wTurn, KneeWobble, 6f));
            }
            Log(line.ToString());
        }

        /// <summary>
        /// Returns false when the words are not a minimap or map command, so the caller can try
        /// other handlers; "minimap" sets the mode and, if given, the scale.
        /// </summary>
        bool MapCmd(string[] p)
        {
            var hud = _root.GetComponent<Hud>();
            var c = _root.Client;
            // "~1.5" is 1.5 m off where you are; the argument's parity picks the axis
            float FC(int i)
            {
                var s = p[i];
                bool rel = s.StartsWith("~");
                // Numbers are parsed with the invariant culture, so a period is the decimal mark
                // on every locale.
                float v = float.Parse(rel ? s.Substring(1) : s, System.Globalization.CultureInfo.InvariantCulture);
                // For "map mark ~5 ~-3", index 2 is even and gives RenderX + 5, and index 3 is odd
                // and gives RenderZ - 3.
                return rel ? v + (i % 2 == 0 ? c.RenderX : c.RenderZ) : v;
            }
            if (p[0] == "minimap")
            {
                Settings.Hud.MiniMap = int.Parse(p[1]);
                if (p.Length > 2)
                {
                    Settings.Hud.MiniMapScale = FC(2);
                }
                return true;
            }
            // Anything that is not "map" with a subcommand is left for other handlers.
            if (p[0] != "map" || p.Length < 2)
            {
                return false;
            }
            switch (p[1])
            {
                case "open": hud.OpenMap(); break;
                case "close": hud.CloseMap(); break;
                // view me ~SCALE
                case "view":
                    // "view me" centres on the player with a default scale of 3; explicit
                    // coordinates default to a scale of 1.
                    if (p[2] == "me")
                    {
                        hud.SetMapView(c.RenderX, c.RenderZ, p.Length > 3 ? FC(3) : 3f);
                    }
                    else
                    {
                        hud.SetMapView(FC(2), FC(3), p.Length > 4 ? FC(4) : 1f);
                    }
                    break;
                case "mark": c.SendMapMark(FC(2), FC(3)); break;
                case "botmark": _bot?.SendMapMark(FC(2), FC(3)); break;
                case "clear": c.SendClearMapMark(); break;
                case "botgo":
                    // The bot's goal has a height of 0, and clearing the arrived flag lets the
                    // goal be pursued again.
                    _botGoal = new Vector3(FC(2), 0f, FC(3));
                    _botArrived = false;
                    break;
                default: Log("map: unknown " + p[1]); break;
            }
            return true;
        }

        /// <summary>
        /// Handles the marks, killanimals and botnear commands and returns false for any other
        /// word.
        /// </summary>
        bool MarksCmd(string[] p)
        {
            var c = _root.Client;
            switch (p[0])
            {
                case "marks":
                    // Without an audio instance or its marks, the command logs that there are none
                    // and still counts as handled.
                    var m = GameAudio.I != null ? GameAudio.I.Marks : null;
                    if (m == null)
                    {
                        Log("marks: no sound marks");
                        return true;
                    }
                    Log(string.Format("marks {0}: claw {1} paw {2}", p.Length > 1 ? p[1] : "", m.ThreatCount(ThreatMarks.Kind.Claw), m.ThreatCount(ThreatMarks.Kind.Paw))
                        + string.Format(" step {0} shot {1} hp {2:0}", m.SoundCount(SoundCat.Step), m.SoundCount(SoundCat.Shot), c.Hp));
                    return true;
                case "killanimals":
                    c.SendAdmin(AdminOp.KillAnimals);
                    return true;
                case "botnear":
                    if (_bot == null)
                    {
                        Log("botnear: no bot");
                        return true;
                    }
                    // p[1] metres from the player along the aim's yaw
                    float d = p.Length > 1 ? float.Parse(p[1], System.Globalization.CultureInfo.InvariantCulture) : 15f;
                    float yaw = _root.Controls.Yaw * Mathf.Deg2Rad;
                    // The offset is subtracted: with yaw 0 and the default 15 m, the bot goes to
                    // (RenderX, RenderZ - 15).
                    _bot.SendAdminTeleport(c.RenderX - Mathf.Sin(yaw) * d, c.RenderZ - Mathf.Cos(yaw) * d);
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Starts a recorder that keeps the last 4 frames, overwriting the oldest, and sums all of
        /// a frame's samples into one value; the caller owns it and must dispose it.
        /// </summary>
        static Unity.Profiling.ProfilerRecorder Rec(Unity.Profiling.ProfilerCategory cat, string name)
        {
            return Unity.Profiling.ProfilerRecorder.StartNew(cat, name, 4,
                Unity.Profiling.ProfilerRecorderOptions.WrapAroundWhenCapacityReached | Unity.Profiling.ProfilerRecorderOptions.SumAllSamplesInFrame);
        }

        /// <summary>
        /// p[1] names the option and p[2] holds its value; for on/off options only "1" means on.
        /// </summary>
        void Opt(string[] p)
        {
            float V()
            {
                return float.Parse(p[2], System.Globalization.CultureInfo.InvariantCulture);
            }
            var view = _root.View;
            switch (p[1])
            {
                case "scale": MobileQuality.ForceScale(V()); break;
                case "shadows": MobileQuality.SetShadowDistance(V()); break;
                // Post-processing is switched on the world view's camera.
                case "post": MobileQuality.SetPostProcessing(view.Cam, p[2] == "1"); break;
                case "grass": Settings.Grass = p[2] == "1"; break;
                case "lod": QualitySettings.lodBias = V(); break;
                // drops the remembered server and name: as on a first launch
                case "resetprefs":
                    ServerList.Selected = 0;
                    ServerList.Custom = "";
                    ServerList.Save();
                    PlayerPrefs.SetString("cinder.address", "");
                    PlayerPrefs.SetString("cinder.name", "");
                    PlayerPrefs.Save();
                    break;
                case "low":
                    if (p[2] == "1")
                    {
                        Shader.EnableKeyword("CINDER_LOW");
                    }
                    else
                    {
                        Shader.DisableKeyword("CINDER_LOW");
                    }
                    break;
                case "far": view.Cam.farClipPlane = V(); break;
                case "hide":
                    // Passing "1" sets forceRenderingOff, hiding the matching groups; anything
                    // else or a missing value shows them again.
                    bool show = p.Length > 3 && p[3] == "1";
                    // Only direct children of the world view are matched, by name prefix, and
                    // every renderer under them is included, even inactive ones.
                    foreach (Transform t in view.transform)
                    {
                        if (t.name.StartsWith(p[2]))
                        {
                            foreach (var r in t.GetComponentsInChildren<Renderer>(true))
                            {
                                r.forceRenderingOff = show;
                            }
                        }
                    }
                    break;
            }
            // The command is logged even when the option is not recognised.
            Log("opt " + string.Join(" ", p, 1, p.Length - 1));
        }

        /// <summary>
        /// Only renderers that are enabled and active in the hierarchy are counted.
        /// </summary>
        void Census(string name)
        {
            var root = _root.View.transform;
            var stats = new Dictionary<string, int[]>();
            foreach (var r in FindObjectsByType<Renderer>(FindObjectsSortMode.None))
            {
                if (!r.enabled || !r.gameObject.activeInHierarchy)
                {
                    continue;
                }
                var t = r.transform;
                // Climbs to the ancestor directly under the world view, or to the topmost ancestor
                // when the renderer is outside it.
                while (t.parent != null && t.parent != root)
                {
                    t = t.parent;
                }
                // Renderers outside the world view are grouped under "(other)" with their topmost
                // ancestor's name.
                var key = t.parent == root ? t.name : "(other) " + t.name;
                // Cuts the key at the first space or parenthesis after the first character, so
                // "Tree (3)" and "Tree 2" share "Tree"; "(other)" keys are kept whole.
                int cut = key.IndexOfAny(new char[] { ' ', '(' }, 1);
                if (cut > 0 && !key.StartsWith("("))
                {
                    key = key.Substring(0, cut);
                }
                if (r is SkinnedMeshRenderer)
                {
                    key += " [skinned]";
                }
                int[] s;
                if (!stats.TryGetValue(key, out s))
                {
                    stats[key] = s = new int[6] { 0, 0, 0, 0, 0, 0 };
                }
                // Slot 0 counts enabled renderers; slots 1 to 4 count only those Unity reports as
                // visible.
                s[0]++;
                if (r.isVisible)
                {
                    s[1]++;
                    // Each shared material is counted as one draw.
                    int subs = r.sharedMaterials.Length;
                    s[2] += subs;
                    if (r.shadowCastingMode != UnityEngine.Rendering.ShadowCastingMode.Off)
                    {
                        s[3]++;
                    }
                    // The mesh is taken from a skinned renderer or from a MeshFilter on the same
                    // object; other renderers add no triangles.
                    Mesh mesh = r is SkinnedMeshRenderer sk ? sk.sharedMesh : (r.TryGetComponent<MeshFilter>(out var mf) ? mf.sharedMesh : null);
                    if (mesh != null)
                    {
                        for (int i = 0; i < mesh.subMeshCount; i++)
                        {
                            // Triangles are each submesh's index count divided by 3.
                            s[4] += (int)(mesh.GetIndexCount(i) / 3u);
                        }
                    }
                }
            }
            var sb = new System.Text.StringBuilder("census " + name + " (renderers enabled/visible, draws, shadow casters, tris):");
            var keys = new List<string>(stats.Keys);
            // Groups are listed by draw count, most first.
            keys.Sort((a, b) => stats[b][2].CompareTo(stats[a][2]));
            foreach (var key in keys)
            {
                var s = stats[key];
                // Triangles print in whole thousands, so 1,999 prints as 1k.
                sb.Append(string.Format("\n    {0}: {1}/{2}, draws {3}, casters {4}, tris {5}k", key, s[0], s[1], s[2], s[3], s[4] / 1000));
            }
            Log(sb.ToString());
        }

        static float RenderScaleNow()
        {
            return MobileQuality.RenderScale;
        }

        static GaldaLix.Shared.ChatChannel ChannelArg(string s)
        {
            // "team" and "clan" pick their channels; any other string picks the global channel.
            return s == "team" ? ChatChannel.Team : (s == "clan" ? ChatChannel.Clan : ChatChannel.Global);
        }
    }
}
