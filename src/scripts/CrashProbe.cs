using System;
using System.Text;
using GaldaLix.Shared;
using UnityEngine;
using UnityEngine.Profiling;
using Unity.Profiling;

namespace GaldaLix.Client
{
    // Watches individual frames while a vehicle hits something. It is only active between Begin
    // and Report. The recorder is started once and kept, because starting Unity's profiler
    // recorders every time turns into a leak of its own after a long run.
    public sealed class CrashProbe : MonoBehaviour
    {
        const int Max = 36000;

        readonly float[] _dt = new float[Max];
        readonly long[] _alloc = new long[Max];
        readonly int[] _gc = new int[Max];
        readonly float[] _err = new float[Max];
        readonly int[] _evFrame = new int[256];
        readonly string[] _evName = new string[256];
        readonly int[] _cmdFrame = new int[512];
        readonly string[] _cmdName = new string[512];
        int _cmds, _n, _ev;
        int _gc0;
        long _last;
        bool _on;
        GameClient _c;
        ProfilerRecorder _gcAlloc;

        // The last thing asked of the client before a frame - a command from the script or a button.
        // What a run is doing when allocation or a hitch shows up decides what it is blamed on.
        public void Command(string line)
        {
            if (_on && _cmds < _cmdFrame.Length) { _cmdFrame[_cmds] = _n; _cmdName[_cmds] = line; _cmds++; }
        }

        string During(int frame)
        {
            string what = "before the script";
            for (int i = 0; i < _cmds && _cmdFrame[i] <= frame; i++)
                what = $"\"{_cmdName[i]}\" +{frame - _cmdFrame[i]}";
            return what;
        }

        public void Init(GameClient c)
        {
            _c = c;
            c.VehicleCrashed += e => Mark(e.Mine ? (e.IntoVehicle ? "my crash into a car" : "my crash") : "a crash nearby");
            c.KnockedDown += (animal, _, __, ___, ____) => Mark(animal ? "animal knocked down" : "person knocked down");
            c.PredictedBodyHit += animal => Mark(animal ? "hit an animal (predicted)" : "hit a person (predicted)");
        }

        void Mark(string what)
        {
            if (!_on || _ev >= _evFrame.Length) return;
            _evFrame[_ev] = _n; _evName[_ev] = what; _ev++;
        }

        public void Begin()
        {
            _n = 0; _ev = 0; _cmds = 0; _on = true;
            if (!_gcAlloc.Valid)
                _gcAlloc = ProfilerRecorder.StartNew(ProfilerCategory.Memory, "GC Allocated In Frame");
            _last = Profiler.GetMonoUsedSizeLong();
            _gc0 = System.GC.CollectionCount(0);
        }

        void OnDestroy() { if (_gcAlloc.Valid) _gcAlloc.Dispose(); }

        public string AllocSource => _gcAlloc.Valid ? "GC Allocated In Frame" : "managed heap growth";

        void Update()
        {
            if (!_on || _n >= Max) return;
            long now = Profiler.GetMonoUsedSizeLong();
            _dt[_n] = Time.unscaledDeltaTime;
            _alloc[_n] = _gcAlloc.Valid ? _gcAlloc.LastValue : Math.Max(0L, now - _last);
            _gc[_n] = System.GC.CollectionCount(0) - _gc0;
            _err[_n] = _c != null ? _c.LastVehicleError : 0f;
            _last = now;
            _n++;
        }

        // The median rather than the average, because the thing being looked at is an occasional
        // long frame and an average would be pulled by it.
        static float Median(float[] a, int from, int to)
        {
            int n = Mathf.Max(0, to - from);
            if (n == 0) return 0;
            var tmp = new float[n];
            System.Array.Copy(a, from, tmp, 0, n);
            System.Array.Sort(tmp);
            return tmp[n / 2];
        }

        public string Report(string name)
        {
            _on = false;
            if (_n < 10) return $"hitch {name}: too few frames ({_n})";
            var sb = new StringBuilder();
            // Skip the first few frames, which are scene loading rather than the run.
            int from = Mathf.Min(5, _n / 10);
            float average = Median(_dt, from, _n);
            const float limit = 1.5f;

            var over20 = 0; long total = 0;
            for (int i = from; i < _n; i++)
            {
                if (_dt[i] > average * limit) over20++;
                total += _alloc[i];
            }
            var worst = new float[_n - from];
            System.Array.Copy(_dt, from, worst, 0, worst.Length);
            System.Array.Sort(worst);
            float p99 = worst[Mathf.Min(worst.Length - 1, (int)(worst.Length * 0.99f))];
            float worstAll = worst[worst.Length - 1];

            sb.Append($"hitch {name}: {_n} frames, median {average * 1000:0.00} ms, p99 {p99 * 1000:0.00} ms, worst {worstAll * 1000:0.0} ms, " +
                      $"{over20} frames over {limit}x median, {(float)total / _n:0} B/frame allocated ({AllocSource}), {_gc[_n - 1]} GCs, {_ev} impacts");

            // Each impact: the worst of the 30 frames from it on, against the median of the 60 before.
            float worstAfter = 0;
            for (int e = 0; e < _ev; e++)
            {
                int f = _evFrame[e];
                int to = Mathf.Min(_n, f + 30);
                float before = Median(_dt, Mathf.Max(from, f - 60), Mathf.Max(f, from + 1));
                if (before <= 0) before = average;

                float peak = 0; int peakAt = f; long bytes = 0; int gc = 0; float err = 0;
                for (int i = f; i < to; i++)
                {
                    if (_dt[i] > peak) { peak = _dt[i]; peakAt = i; }
                    bytes += _alloc[i]; err = Mathf.Max(err, _err[i]);
                }
                // How many collections fell inside the 30 frames from the impact.
                if (to > f) gc = _gc[to - 1] - (f > 0 ? _gc[f - 1] : 0);

                float ratio = peak / before;
                worstAfter = Mathf.Max(worstAfter, ratio);
                sb.Append($"\n  impact {e + 1} ({_evName[e]}) at frame {f}: worst {peak * 1000:0.00} ms (+{peakAt - f}) = {ratio:0.00}x the {before * 1000:0.00} ms before, " +
                          $"{bytes} B allocated over 30 frames, {gc} GCs, prediction error up to {err:0.000} m");
                if (ratio > limit) sb.Append("  FAIL hitch");
            }
            sb.Append($"\n  worst impact frame: {worstAfter:0.00}x the median before it (limit {limit}x)");

            // Any 4 frames in a row, taken every 7 frames, against the 4 frames right after each
            // impact, so an impact's hitch can be compared with the run's own noise.
            int quiet = 0, quietBad = 0, near = 0;
            for (int i = from + 60; i + 4 < _n; i += 7)
            {
                float b = Median(_dt, i - 60, i);
                bool bad = false;
                for (int j = i; j < i + 4; j++) bad |= _dt[j] > b * limit;
                quiet++; if (bad) quietBad++;
            }
            for (int e = 0; e < _ev; e++)
            {
                int f = _evFrame[e];
                if (f >= from + 60 && f + 4 < _n)
                {
                    float b = Median(_dt, f - 60, f);
                    bool bad = false;
                    for (int j = f; j < f + 4; j++) bad |= _dt[j] > b * limit;
                    if (bad) near++;
                }
            }
            sb.Append($"\n  frames over {limit}x within 4 frames: after an impact {near}/{_ev} ({(float)near / Mathf.Max(1, _ev):P0}), any 4 frames {quietBad}/{quiet} ({(float)quietBad / Mathf.Max(1, quiet):P1})");

            // The slowest frames, whether or not they were impacts.
            var order = new int[_n - from];
            for (int i = 0; i < order.Length; i++) order[i] = from + i;
            System.Array.Sort(order, (a, b) => _dt[b].CompareTo(_dt[a]));
            sb.Append("\n  slowest frames:");
            for (int k = 0; k < Mathf.Min(8, order.Length); k++)
            {
                int f = order[k];
                int closest = int.MaxValue;
                for (int e = 0; e < _ev; e++) closest = Mathf.Min(closest, Mathf.Abs(f - _evFrame[e]));
                int gc = _gc[f] - (f > 0 ? _gc[f - 1] : 0);
                sb.Append($" {_dt[f] * 1000:0.0} ms (frame {f}{(gc > 0 ? ", GC" : "")}, {_alloc[f]} B, {(closest == int.MaxValue ? "no impact" : closest + " frames from an impact")}, during {During(f)});");
            }
            return sb.ToString();
        }
    }
}
