using System; using System.Collections.Generic;

/* Voice transport constants, the mic gate, the radio filter and the client jitter buffer, which reorders packets, conceals short holes and bounds its backlog */
namespace GaldaLix.Shared {
    public static class VoiceRules {
        public const int SampleRate = 16000, FrameSamples = 640, FrameBytes = 3 + FrameSamples / 2;
        public const float FrameSeconds = .04f, ProximityRange = 40;
        public const int MaxPayload = 400;
        public const float FramesBurst = 12, FramesPerSecond = 32; /* Per-peer rate budget: burst size and sustained frames per second */
        public static bool InProximity(float dx, float dy, float dz) => dx * dx + dy * dy + dz * dz <= ProximityRange * ProximityRange;
    }

    /* Mic gate with an adaptive floor: follows the ambient level quickly while closed and barely moves while speech holds it open; opens above a multiple of the floor and a minimum level. A hangover keeps the tail of a word from being clipped */
    public sealed class VoiceActivity {
        public float Floor = .004f, Ratio = 3, MinLevel = .012f;
        public int HangoverFrames = 8;
        int _hang;
        public static float Rms(float[] s, int offset, int count) { double sum = 0; for (int i = 0; i < count; i++) { float v = s[offset + i]; sum += v * v; } return (float)Math.Sqrt(sum / Math.Max(1, count)); }
        public bool Process(float level) {
            bool open = level > MinLevel && level > Floor * Ratio;
            Floor += (level - Floor) * (open ? .002f : .05f);
            Floor = Math.Max(.0005f, Math.Min(.05f, Floor));
            if (open) _hang = HangoverFrames; else if (_hang > 0) _hang--;
            return open || _hang > 0;
        }
    }

    /* Radio filter: a one-pole high-pass, two cascaded low-pass sections, soft saturation and a little hiss, so speech sounds like an old transmitter */
    public sealed class RadioFilter {
        float _hpPrevIn, _hpPrevOut, _lp1, _lp2;
        uint _noise = 22222;
        const float HpA = .89f, LpA = .55f, Drive = 2.2f, Hiss = .006f;
        public void Process(float[] s, int offset, int count) {
            for (int i = 0; i < count; i++) {
                float x = s[offset + i];
                float h = HpA * (_hpPrevOut + x - _hpPrevIn); _hpPrevIn = x; _hpPrevOut = h;
                _lp1 += (h - _lp1) * LpA;
                _lp2 += (_lp1 - _lp2) * LpA;
                float v = _lp2 * Drive; v /= 1 + Math.Abs(v); /* Soft saturation keeps the level bounded */
                _noise = _noise * 1664525 + 1013904223; v += (((_noise >> 9) / 8388608f) - 1) * Hiss;
                s[offset + i] = v * .9f;
            }
        }
    }

    public sealed class VoiceStream {
        public const int StartFrames = 3; /* Frames buffered before playback starts; the latency cost of this design */
        public const int MaxFrames = 10, GapFrames = 4; /* Bounded backlog, and the largest hole concealed inside a burst */
        public float Gain = 1;
        public bool Radio;
        readonly object _lock = new object();
        readonly SortedDictionary<int, float[]> _frames = new SortedDictionary<int, float[]>();
        readonly short[] _pcm = new short[VoiceRules.FrameSamples * 2];
        readonly Stack<float[]> _pool = new Stack<float[]>();
        readonly RadioFilter _radio = new RadioFilter();
        int _ext = -1, _next; bool _playing; float[] _cur; int _curPos, _missing;
        public int Buffered { get { lock (_lock) return _frames.Count; } }
        public bool Playing { get { lock (_lock) return _playing; } }
        public int Dropped { get; private set; }
        int Extend(ushort seq) { if (_ext < 0) return seq; int diff = (short)(seq - (ushort)_ext); return _ext + diff; }

        public void Push(ushort seq, byte[] data, int offset, int length) {
            int samples = ImaAdpcm.Decode(data, offset, length, _pcm, 0, _pcm.Length);
            if (samples <= 0) return;
            lock (_lock) {
                int idx = Extend(seq);
                if (_ext >= 0 && idx < _ext - 64) { _frames.Clear(); _playing = false; _ext = -1; idx = seq; }
                if (_playing && idx < _next) { Dropped++; return; }
                if (_frames.ContainsKey(idx)) return;
                float[] f = _pool.Count > 0 ? _pool.Pop() : new float[VoiceRules.FrameSamples];
                if (f.Length != samples) f = new float[samples];
                for (int i = 0; i < samples; i++) f[i] = _pcm[i] / 32768f;
                if (Radio) _radio.Process(f, 0, samples);
                _frames[idx] = f; if (idx > _ext) _ext = idx;
                while (_frames.Count > MaxFrames) { int oldest = First(); Recycle(_frames[oldest]); _frames.Remove(oldest); Dropped++; if (_playing && _next <= oldest) _next = oldest + 1; }
                if (!_playing && _frames.Count >= StartFrames) { _playing = true; _next = First(); _missing = 0; }
            }
        }
        int First() { foreach (int k in _frames.Keys) return k; return 0; }
        void Recycle(float[] f) { if (f.Length == VoiceRules.FrameSamples && _pool.Count < 16) _pool.Push(f); }

        /* Fill dst with audio for the playback thread; conceals holes inside a burst (up to GapFrames missing), ends the burst after longer silence and plays exact silence between bursts. Returns the number of voiced samples */
        public int Read(float[] dst, int offset, int count) {
            int voiced = 0; lock (_lock) {
                for (int i = 0; i < count; i++) {
                    if (_cur == null || _curPos >= _cur.Length) {
                        if (_cur != null && _cur != Silence) Recycle(_cur);
                        _cur = null;
                        if (!_playing) { dst[offset + i] = 0; continue; } /* Between bursts: exact silence */
                        if (_frames.TryGetValue(_next, out float[] f)) { _frames.Remove(_next); _cur = f; _missing = 0; }
                        else if (++_missing > GapFrames || (_frames.Count == 0 && _missing > 1)) { _playing = false; _missing = 0; dst[offset + i] = 0; continue; }
                        else _cur = Silence;
                        _next++; _curPos = 0;
                    }
                    float v = _cur[_curPos++] * Gain; if (_cur != Silence) voiced++; dst[offset + i] = v;
                }
            }
            return voiced;
        }
        public void Clear() { lock (_lock) { _frames.Clear(); _playing = false; _cur = null; _ext = -1; } }
        static readonly float[] Silence = new float[VoiceRules.FrameSamples];
    }
}
