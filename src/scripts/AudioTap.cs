/*
 * Copies the audio listener's output into a float buffer for a set time, then writes it out as a
 * 16-bit PCM WAV file. Ensure attaches one shared instance to the listener, and Record arms it.
 * OnAudioFilterRead then appends samples on the audio thread. Once the time is up, Update stops
 * the capture on the main thread and writes the file.
 */
using System;
using System.IO;
using UnityEngine;

namespace GaldaLix.Client
{
    /// <summary>
    /// Records the final mix to a WAV, so the sound can be checked without a microphone.
    /// </summary>
    public sealed class AudioTap : MonoBehaviour
    {
        static AudioTap _i;

        public static void Ensure(GameObject listener)
        {
            if (_i == null && listener != null) _i = listener.AddComponent<AudioTap>();
        }

        float[] _buf;
        volatile int _len;
        volatile bool _on;
        int _rate;
        string _path;
        float _until;

        public static bool Record(string path, float seconds)
        {
            if (_i == null) return false;
            _i._rate = AudioSettings.outputSampleRate;
            // Sized for two channels plus half a second of slack; samples beyond the buffer are
            // dropped.
            _i._buf = new float[(int)(_i._rate * 2 * (seconds + 0.5f))];
            _i._len = 0; _i._path = path; _i._until = Time.unscaledTime + seconds; _i._on = true;
            return true;
        }

        /// <summary>
        /// True from Record until Update has written the file.
        /// </summary>
        public static bool Busy => _i != null && (_i._on || _i._path != null);

        int _channels = 2;
        void OnAudioFilterRead(float[] data, int channels)
        {
            if (!_on || _buf == null) return;
            _channels = channels;
            int n = Mathf.Min(data.Length, _buf.Length - _len);
            // The data is interleaved, so _len counts samples across all channels.
            Array.Copy(data, 0, _buf, _len, n); _len += n;
        }

        void Update()
        {
            if (_path == null || Time.unscaledTime < _until) return;
            _on = false;
            Write(_path, _buf, _len, _channels, _rate);
            _path = null; _buf = null;
        }

        static void Write(string path, float[] s, int n, int ch, int rate)
        {
            using var w = new BinaryWriter(File.Create(path));
            w.Write(new[] { 'R', 'I', 'F', 'F' }); w.Write(36 + n * 2);
            w.Write(new[] { 'W', 'A', 'V', 'E', 'f', 'm', 't', ' ' }); w.Write(16);
            w.Write((short)1); w.Write((short)ch); w.Write(rate); w.Write(rate * ch * 2);
            w.Write((short)(ch * 2)); w.Write((short)16);
            w.Write(new[] { 'd', 'a', 't', 'a' }); w.Write(n * 2);
            // Each float is scaled to 16 bits and clamped, matching the n*2 byte sizes written in
            // the header.
            for (int i = 0; i < n; i++) w.Write((short)Mathf.Clamp(Mathf.RoundToInt(s[i] * 32767f), -32768, 32767));
        }
    }
}
