/*
 * Diagnostic and scripted-test helpers for a client run. JerkMeter samples animator bones once per
 * frame and sums how sharply their root-relative rotation changes, and LegStats gathers per-leg
 * sample lists with a percentile read. The coroutines take command arguments from element 1
 * onward. WaitAirdrop polls until an airdrop check passes or a time limit ends. RunBench records
 * frame times and profiler counters for a set time and logs one summary line. RunIdo makes the
 * local client or the bot pick up a bag, hammer, enter a door code or use.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Profiling;
using UnityEngine.Serialization;
using UnityEngine.SceneManagement;
using UnityEngine.Animations;
using GaldaLix.Shared;

namespace GaldaLix.Client
{
    public sealed partial class ShotRunner : MonoBehaviour
    {
        // Per-frame rotation of each tracked bone relative to the root; the change in its
        // angular acceleration from frame to frame is the jerk. Reports RMS and worst
        // (peak) spike per bone.
        public sealed class JerkMeter {
            readonly Transform _root;
            readonly Transform[] _bones;
            readonly string[] _names;
            /// <summary>
            /// Root-relative rotation of each bone from the previous Add call, used to get that
            /// frame's turn.
            /// </summary>
            readonly Quaternion[] _prev;
            /// <summary>
            /// Last angular rate and last acceleration per bone; each new frame is differenced
            /// against these.
            /// </summary>
            readonly Vector3[] _w, _a;
            readonly double[] _sum;
            readonly float[] _peak;
            /// <summary>
            /// Frames added so far. Rate starts on the second call, a usable acceleration on the
            /// third, and jerk on the fourth, so k calls give k - 3 jerk samples.
            /// </summary>
            int _n;
            public JerkMeter(Animator an, Transform root, params HumanBodyBones[] bones) {
                _root = root;
                _bones = new Transform[bones.Length];
                _names = new string[bones.Length];
                for (int i = 0; i < bones.Length; i++) {
                    // Bones the avatar does not map come back null and are skipped in Add and
                    // Report.
                    _bones[i] = an.GetBoneTransform(bones[i]);
                    _names[i] = bones[i].ToString();
                }
                _prev = new Quaternion[bones.Length];
                _w = new Vector3[bones.Length];
                _a = new Vector3[bones.Length];
                _sum = new double[bones.Length];
                _peak = new float[bones.Length];
            }
            public void Add(float dt) {
                for (int i = 0; i < _bones.Length; i++) {
                    if (_bones[i] == null) continue;
                    // Measuring against the root means turning the whole body adds no jerk.
                    Quaternion cur = Quaternion.Inverse(_root.rotation) * _bones[i].rotation;
                    if (_n > 0) {
                        (cur * Quaternion.Inverse(_prev[i])).ToAngleAxis(out float ang, out Vector3 ax);
                        // Folds the angle into -180..180 so the turn is taken the short way.
                        if (ang > 180f) ang -= 360f;
                        // The rate is in degrees per 1/60 s. For example, 3 degrees over dt = 1/60
                        // gives 3 * (1/60) * 60 = 3. A non-finite axis gives zero rate.
                        Vector3 rate = float.IsFinite(ax.x) ? ax * (ang * (1f / 60f) / dt) : Vector3.zero;
                        Vector3 accel = rate - _w[i];
                        // Jerk is the change in acceleration between frames. Its square feeds the
                        // RMS and its size feeds the peak.
                        if (_n > 2) { float m = (accel - _a[i]).magnitude; _sum[i] += m * m; _peak[i] = Mathf.Max(_peak[i], m); }
                        _a[i] = accel; _w[i] = rate;
                    }
                    _prev[i] = cur;
                }
                _n++;
            }
            public string Report(out float worstRms) {
                var sb = new StringBuilder(); worstRms = 0f;
                for (int i = 0; i < _bones.Length; i++) {
                    if (_bones[i] == null) continue;
                    // The RMS divides by the k - 3 jerk samples, with at least 1, so a short run
                    // cannot divide by zero.
                    float rms = Mathf.Sqrt((float)(_sum[i] / Mathf.Max(1, _n - 3)));
                    worstRms = Mathf.Max(worstRms, rms);
                    sb.Append($" {_names[i]} {rms:0.00}/{_peak[i]:0.0}");
                }
                return sb.ToString();
            }
        }

        // Per-leg samples, with a percentile helper over them.
        private sealed class LegStats {
            public readonly System.Collections.Generic.List<float> Knee = new(), Foot = new(),
                FootMove = new(), PitchDown = new();
            public float Across = -1f, Prev = float.NaN;
            public float ToesUp, KneeSigned, FootSigned;
            public float Delta; public int DeltaN;
            public int Turns; public float PrevD, Ext;
            /// <summary>
            /// Nearest-rank percentile on a sorted copy, so the caller's list keeps its order. An
            /// empty list gives 0. For 5 values and q = 0.5 it reads index round(0.5 * 4) = 2.
            /// </summary>
            public static float P(System.Collections.Generic.List<float> v, float q) {
                if (v.Count == 0) return 0f;
                var s = new System.Collections.Generic.List<float>(v); s.Sort();
                return s[Mathf.Clamp(Mathf.RoundToInt(q * (s.Count - 1)), 0, s.Count - 1)];
            }
        }

        IEnumerator WaitAirdrop(string what, float max)
        {
            // The state is passed by ref, so anything AirdropDone stores in it lasts between
            // polls.
            var wait = new AirdropWait { what = what, c = _root.Client };
            float until = Time.time + max;
            while (!AirdropDone(ref wait) && Time.time < until) yield return null;
            // Checks once more so the log says ok even if the limit ran out in the same frame the
            // wait finished.
            Log($"airdrop wait {wait.what}: {(AirdropDone(ref wait) ? "ok" : "timed out")} — {AirLine()}");
        }

        IEnumerator RunBench(string[] p)
        {
            string what = p.Length > 1 ? p[1] : "bench";
            // Parsed with the invariant culture, so "2.5" means 2.5 seconds on every locale.
            // Without this argument the run lasts 10 s.
            float secs = p.Length > 2 ? float.Parse(p[2], System.Globalization.CultureInfo.InvariantCulture) : 10;
            bool spin = p.Length > 3 && p[3] == "spin";
            var setPass = Rec(ProfilerCategory.Render, "SetPass Calls Count");
            var draws = Rec(ProfilerCategory.Render, "Draw Calls Count");
            var batches = Rec(ProfilerCategory.Render, "Batches Count");
            var tris = Rec(ProfilerCategory.Render, "Triangles Count");
            var shadows = Rec(ProfilerCategory.Render, "Shadow Casters Count");
            var gcAlloc = Rec(ProfilerCategory.Memory, "GC Allocated In Frame");
            var texMem = Rec(ProfilerCategory.Memory, "Texture Memory");
            var mainThread = Rec(ProfilerCategory.Internal, "Main Thread");
            var bench = new BenchFrames { dts = new List<float>(4096) };
            double tSetPass = 0, tDraws = 0, tBatches = 0, tTris = 0, tCasters = 0, tGcAlloc = 0,
                tMainMs = 0;
            double tCpuMain = 0, tCpuRender = 0, tGpu = 0;
            int nRenderFrames = 0, nMainFrames = 0, nGpuFrames = 0, nGpuFramesOk = 0;
            long tMono = 0;
            // Baseline for counting gen-0 collections during the run.
            int gc0 = System.GC.CollectionCount(0);
            var timings = new FrameTiming[1];
            float t = 0, yaw0 = _root.Controls.Yaw;
            // One frame passes before the memory baseline is taken and before the first timed
            // frame.
            yield return null;
            long mono0 = Profiler.GetMonoUsedSizeLong();
            while (t < secs)
            {
                // Yaw moves through one full turn over the run.
                if (spin) _root.Controls.Yaw = yaw0 + 360 * t / secs;  // a moving view
                yield return null;
                float dt = Time.unscaledDeltaTime;
                t += dt; bench.dts.Add(dt);
                long mono = Profiler.GetMonoUsedSizeLong();
                // Only growth in mono heap size is added, and a drop after a collection just
                // resets the baseline. tMono therefore approximates the bytes allocated.
                if (mono > mono0) tMono += mono - mono0;
                mono0 = mono;
                // All five render counters are added under the SetPass check alone, and
                // nRenderFrames divides each of them.
                if (setPass.Valid && setPass.Count > 0) {
                    tSetPass += setPass.LastValue; tDraws += draws.LastValue;
                    tBatches += batches.LastValue; tTris += tris.LastValue; tCasters += shadows.LastValue; nRenderFrames++;
                }
                if (gcAlloc.Valid && gcAlloc.Count > 0) tGcAlloc += gcAlloc.LastValue;
                // This recorder reports nanoseconds, and 1e-6 turns that into milliseconds.
                if (mainThread.Valid && mainThread.Count > 0) { tMainMs += mainThread.LastValue * 1e-6; nMainFrames++; }
                // CPU/GPU frame timing. A zero gpuFrameTime means that frame's GPU work
                // hadn't finished yet, so it just doesn't count.
                FrameTimingManager.CaptureFrameTimings();
                // CPU times count for every frame with a timing. GPU time counts only for frames
                // with a nonzero value, so it has its own divisor.
                if (FrameTimingManager.GetLatestTimings(1, timings) > 0) {
                    tCpuMain += timings[0].cpuMainThreadFrameTime; tCpuRender += timings[0].cpuRenderThreadFrameTime;
                    nGpuFrames++;
                    if (timings[0].gpuFrameTime > 0) { tGpu += timings[0].gpuFrameTime; nGpuFramesOk++; }
                }
            }
            // The frame count is taken before sorting. The sort leaves the frame times ascending
            // for the percentile reads in the log.
            bench.frames = bench.dts.Count;
            bench.dts.Sort();
            int hitches = 0;
            // A hitch is any frame longer than 50 ms.
            foreach (var d in bench.dts) if (d > 0.05f) hitches++;
            // Falls back to Texture.currentTextureMemory when the recorder has no sample.
            long tex = texMem.Valid && texMem.Count > 0 ? texMem.LastValue : (long)Texture.currentTextureMemory;

            // fps is frames over elapsed time. For example, 600 frames in 10.0 s gives 60.0 fps
            // and an average of 16.67 ms. Triangles are shown in thousands, and the gc/frame
            // figure is the mono growth divided by the frame count.
            Log($"bench {what}: {bench.frames / t:0.0} fps, frame avg {t / bench.frames * 1000:0.00} p50 {Stat(.5f, ref bench):0.0} p95 {Stat(.95f, ref bench):0.0} p99 {Stat(.99f, ref bench):0.0} worst {Stat(1, ref bench):0.0} ms, hitches>50ms {hitches} | cpu main {Avg(tCpuMain, nGpuFrames, "0.0")} render {Avg(tCpuRender, nGpuFrames, "0.0")} gpu {Avg(tGpu, nGpuFramesOk, "0.0")} ms, main thread {Avg(tMainMs, nMainFrames, "0.0")} ms | setpass {Avg(tSetPass, nRenderFrames, "0")} draws {Avg(tDraws, nRenderFrames, "0")} batches {Avg(tBatches, nRenderFrames, "0")} tris {Avg(tTris / 1000.0, nRenderFrames, "0")}k casters {Avg(tCasters, nRenderFrames, "0")} | gc/frame {tMono / Mathf.Max(1, bench.frames) / 1024f:0.0} KB (profiler {(gcAlloc.Valid ? (tGcAlloc / Mathf.Max(1, bench.frames) / 1024.0).ToString("0.0") + " KB" : "n/a")}), gc0 collections {System.GC.CollectionCount(0) - gc0} | textures {tex / 1048576} MB, mono {Profiler.GetMonoUsedSizeLong() / 1048576} MB, unity {Profiler.GetTotalAllocatedMemoryLong() / 1048576} MB | quality {QualitySettings.names[QualitySettings.GetQualityLevel()]}, {Screen.width}x{Screen.height}, render scale {RenderScaleNow():0.00}, tier {MobileQuality.Current}, pos {_root.Client.RenderX:0},{_root.Client.RenderZ:0}, players {_root.Client.Players.Count}, structures {_root.Client.Structures.All.Count}");
            // The recorders are released only after the log line has read their values.
            setPass.Dispose(); draws.Dispose(); batches.Dispose(); tris.Dispose();
            shadows.Dispose(); gcAlloc.Dispose(); texMem.Dispose(); mainThread.Dispose();
        }

        // Interaction on the local client or the bot: take all / open the nearest drop bag,
        // hammer, enter a keypad code and hold the nearest door, or a plain use.
        IEnumerator RunIdo(string[] p)
        {
            // p needs at least two entries, and "bot" in p[1] selects the bot client.
            bool bot = p[1] == "bot";
            if (bot && _bot == null) { Log("ido: no bot"); yield break; }
            string action = p.Length > 2 ? p[2] : "use";
            GameClient c = bot ? _bot : _root.Client;
            Vector3 me = ActorPos(bot);
            // Picks the nearest match by squared X/Z distance, ignoring height. Returns null when
            // nothing matches.
            Structure Nearest(System.Func<Structure, bool> f) => c.Structures.All.Values.Where(f)
                .OrderBy(s => (s.X - me.x) * (s.X - me.x) + (s.Z - me.z) * (s.Z - me.z)).FirstOrDefault();
            switch (action)
            {
                case "takeall":
                {
                    var bag = Nearest(x => Loot.IsDropBag(x.Kind));
                    if (bag != null) c.SendTakeAll(bag.Id);
                    break;
                }
                case "openbag":
                {
                    var bag = Nearest(x => Loot.IsDropBag(x.Kind));
                    if (bag != null) c.SendOpenBag(bag.Id);
                    break;
                }
                case "hammer":
                    // Sends a straw-grade pick-up with no structure chosen here.
                    c.SendHammer(HammerOp.PickUp, BuildGrade.Straw);
                    break;
                case "keypad":
                {
                    var door = Nearest(x => StructureDefs.IsDoor(x.Kind));
                    if (door == null) break;
                    // The code is read as decimal digits, 1234 if no code is given.
                    int code = p.Length > 3 ? int.Parse(p[3]) : 1234;
                    if (!bot)
                    {
                        // Presses the thousands, hundreds, tens and ones digits, so 1234 gives 1,
                        // 2, 3, 4. Digits above the thousands are dropped, so 56789 gives 6, 7, 8,
                        // 9. Only the local client goes through the keypad view; the bot goes
                        // straight to the door hold.
                        _root.View.KeypadPress(door.Id, code / 1000 % 10);
                        yield return new WaitForSeconds(0.3f);
                        _root.View.KeypadPress(door.Id, code / 100 % 10);
                        yield return new WaitForSeconds(0.3f);
                        _root.View.KeypadPress(door.Id, code / 10 % 10);
                        yield return new WaitForSeconds(0.3f);
                        _root.View.KeypadPress(door.Id, code % 10);
                        yield return new WaitForSeconds(ClearLimit);
                    }
                    // A hold is a Start followed by a Finish with the same code about 0.7 s later.
                    c.SendDoorHold(door.Id, DoorHoldPhase.Start, code);
                    yield return new WaitForSeconds(0.70000005f);
                    c.SendDoorHold(door.Id, DoorHoldPhase.Finish, code);
                    break;
                }
                default:
                    if (bot)
                    {
                        // Sends the stored bot aim again with no movement before interacting, so
                        // the use faces that direction.
                        if (_botAim.HasValue)
                            _bot.SetInput(0f, 0f, _botAim.Value.x, _botAim.Value.y, false, false, _botCrouch, false);
                        _bot.SendInteract();
                    }
                    else _root.Interact();
                    break;
            }
            // Waits one more frame before the coroutine ends.
            yield return null;
        }
    }
}
