// Stand-in for the Unity engine (UnityEngine): a microphone that "hears" a WAV file named by GALDALIX_MIC_WAV.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public sealed class Microphone
    {
        internal const string DeviceName = "Stand-in microphone";

        static string _wavPath;
        static float[] _wav;
        static int _wavRate;
        static Recording _rec;

        sealed class Recording
        {
            public AudioClip Clip;
            public bool Loop;
            public float Start;
            public long Written;
            public bool Ended;

            // Brings the clip up to the current time: frames since Start at the clip's rate.
            public void Advance()
            {
                if (Ended) return;
                long due = (long)((Time.unscaledTime - Start) * (double)Clip.frequency);
                int total = Clip.samples;
                if (!Loop && due >= total)
                {
                    due = total;
                    Ended = true;
                }
                // Frames older than one lap of the ring would be overwritten anyway.
                if (due - Written > total) Written = due - total;
                float[] wav = _wav;
                double step = wav != null && wav.Length > 0 ? _wavRate / (double)Clip.frequency : 0.0;
                for (long n = Written; n < due; n++)
                {
                    float v = 0f;
                    if (step > 0.0)
                    {
                        double pos = n * step;
                        long i = (long)Math.Floor(pos);
                        float f = (float)(pos - i);
                        float a = wav[(int)(i % wav.Length)];
                        float b = wav[(int)((i + 1) % wav.Length)];
                        v = a + (b - a) * f;
                    }
                    Clip.WriteFrame((int)(n % total), v);
                }
                Written = Math.Max(Written, due);
            }
        }

        public static string[] devices
        {
            get
            {
                LoadWav();
                return _wav != null ? new[] { DeviceName } : new string[0];
            }
        }

        public static void GetDeviceCaps(string deviceName, out int minFreq, out int maxFreq)
        {
            // 0 and 0: any rate is served (the WAV is resampled to it).
            minFreq = 0;
            maxFreq = 0;
        }

        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
        {
            if (!IsDevice(deviceName) || lengthSec <= 0 || frequency <= 0) return null;
            LoadWav();
            End(deviceName);
            var clip = AudioClip.Create("Microphone", lengthSec * frequency, 1, frequency, false);
            var rec = new Recording { Clip = clip, Loop = loop, Start = Time.unscaledTime };
            clip.BeforeRead = rec.Advance;
            _rec = rec;
            return clip;
        }

        public static void End(string deviceName)
        {
            if (!IsDevice(deviceName) || _rec == null) return;
            _rec.Advance();
            _rec.Ended = true;
            _rec.Clip.BeforeRead = null;
            _rec = null;
        }

        public static bool IsRecording(string deviceName)
        {
            if (!IsDevice(deviceName) || _rec == null) return false;
            _rec.Advance();
            return !_rec.Ended;
        }

        public static int GetPosition(string deviceName)
        {
            if (!IsDevice(deviceName) || _rec == null) return 0;
            _rec.Advance();
            if (_rec.Ended) return 0;
            return (int)(_rec.Written % _rec.Clip.samples);
        }

        // The engine takes null or "" as the default device.
        static bool IsDevice(string deviceName)
        {
            return string.IsNullOrEmpty(deviceName) || deviceName == DeviceName;
        }

        static void LoadWav()
        {
            string path = Environment.GetEnvironmentVariable("GALDALIX_MIC_WAV");
            if (path == _wavPath) return;
            _wavPath = path;
            _wav = null;
            _wavRate = 0;
            if (string.IsNullOrEmpty(path)) return;
            try
            {
                int rate;
                float[] mono = ReadWav(File.ReadAllBytes(path), out rate);
                if (mono != null && mono.Length > 0)
                {
                    _wav = mono;
                    _wavRate = rate;
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        // PCM 16-bit RIFF/WAVE, any rate and channel count, mixed to mono. Null if not that.
        static float[] ReadWav(byte[] b, out int rate)
        {
            rate = 0;
            if (b.Length < 12 || Tag(b, 0) != "RIFF" || Tag(b, 8) != "WAVE") return null;
            int channels = 0, bits = 0, format = 0;
            int pos = 12;
            while (pos + 8 <= b.Length)
            {
                string id = Tag(b, pos);
                long size = BitConverter.ToUInt32(b, pos + 4);
                int body = pos + 8;
                if (id == "fmt " && size >= 16 && body + 16 <= b.Length)
                {
                    format = BitConverter.ToUInt16(b, body);
                    channels = BitConverter.ToUInt16(b, body + 2);
                    rate = BitConverter.ToInt32(b, body + 4);
                    bits = BitConverter.ToUInt16(b, body + 14);
                    if (format == 0xFFFE && size >= 26 && body + 26 <= b.Length)
                        format = BitConverter.ToUInt16(b, body + 24);   // WAVE_FORMAT_EXTENSIBLE: sub-format
                }
                else if (id == "data")
                {
                    if (format != 1 || bits != 16 || channels <= 0 || rate <= 0) return null;
                    long len = Math.Min(size, b.Length - body);
                    int frames = (int)(len / (2 * channels));
                    var mono = new float[frames];
                    for (int f = 0; f < frames; f++)
                    {
                        int at = body + f * 2 * channels;
                        float sum = 0f;
                        for (int c = 0; c < channels; c++) sum += BitConverter.ToInt16(b, at + 2 * c) / 32768f;
                        mono[f] = sum / channels;
                    }
                    return mono;
                }
                pos = (int)Math.Min(int.MaxValue, body + size + (size & 1));
            }
            return null;
        }

        static string Tag(byte[] b, int at)
        {
            return at + 4 <= b.Length ? System.Text.Encoding.ASCII.GetString(b, at, 4) : "";
        }
    }
}
