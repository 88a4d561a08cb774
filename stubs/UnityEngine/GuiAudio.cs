// Stand-in for the Unity engine (UnityEngine): audio data kept for real, no audio output device.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        float[] _data;
        int _channels;
        int _frames;
        int _frequency;

        // Set on clips a Microphone records into: brings the data up to the current time before a read.
        internal Action BeforeRead;

        AudioClip()
        {
        }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
            if (channels <= 0) throw new ArgumentException("Number of channels in created clip must be greater than 0");
            if (frequency <= 0) throw new ArgumentException("Frequency in created clip must be greater than 0");
            var clip = new AudioClip();
            clip.name = name;
            clip._channels = channels;
            clip._frames = lengthSamples;
            clip._frequency = frequency;
            clip._data = new float[(long)lengthSamples * channels];
            return clip;
        }

        public int samples => _frames;
        public int frequency => _frequency;
        public float length => _frequency > 0 ? _frames / (float)_frequency : 0f;
        public AudioDataLoadState loadState => AudioDataLoadState.Loaded;

        internal int channels => _channels;

        public bool LoadAudioData()
        {
            return true;
        }

        // Reads and writes wrap around the end of the clip, as the engine's do.
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null || _data.Length == 0 || offsetSamples < 0) return false;
            BeforeRead?.Invoke();
            int start = (int)((long)offsetSamples * _channels % _data.Length);
            for (int i = 0; i < data.Length; i++) data[i] = _data[(start + i) % _data.Length];
            return true;
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || _data.Length == 0 || offsetSamples < 0) return false;
            int start = (int)((long)offsetSamples * _channels % _data.Length);
            for (int i = 0; i < data.Length; i++) _data[(start + i) % _data.Length] = data[i];
            return true;
        }

        internal void WriteFrame(int frame, float value)
        {
            int at = frame * _channels;
            for (int c = 0; c < _channels; c++) _data[at + c] = value;
        }
    }

    public enum AudioDataLoadState
    {
        Unloaded = 0,
        Loaded = 2,
    }

    public enum AudioRolloffMode
    {
        Logarithmic = 0,
        Linear = 1,
        Custom = 2,
    }

    public enum AudioSourceCurveType
    {
        CustomRolloff = 0,
    }

    public sealed class AudioSettings
    {
        /// <summary>
        /// This is fixed at 48000 here, whereas Unity reports the rate its audio system actually
        /// mixes at, which depends on the output device and the project settings.
        /// </summary>
        public static int outputSampleRate => 48000;
    }

    public sealed class AudioSource : Behaviour
    {
        // Only the latest one-shots are kept, so a long run does not grow without bound.
        const int MaxOneShots = 1024;

        internal readonly List<KeyValuePair<AudioClip, float>> OneShots = new List<KeyValuePair<AudioClip, float>>();
        internal readonly Dictionary<AudioSourceCurveType, AnimationCurve> Curves = new Dictionary<AudioSourceCurveType, AnimationCurve>();
        internal bool Playing;
        internal float PlayDelay;

        internal AudioSource()
        {
        }

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public int priority { get; set; } = 128;
        public float time { get; set; }
        public float spatialBlend { get; set; }
        public float spread { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float reverbZoneMix { get; set; } = 1f;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;

        public void Play()
        {
            Playing = clip != null;
            PlayDelay = 0f;
        }

        public void PlayDelayed(float delay)
        {
            Playing = clip != null;
            PlayDelay = delay;
        }

        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
            // A null clip is dropped silently here, whereas Unity logs an error when PlayOneShot
            // gets a null clip.
            if (clip == null) return;
            if (OneShots.Count >= MaxOneShots) OneShots.RemoveAt(0);
            OneShots.Add(new KeyValuePair<AudioClip, float>(clip, volumeScale));
        }

        public void Stop()
        {
            Playing = false;
            time = 0f;
        }

        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve)
        {
            Curves[type] = curve;
        }
    }

    public sealed class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;

        internal AudioListener()
        {
        }
    }

    public sealed class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
        public float lowpassResonanceQ { get; set; } = 1f;

        internal AudioLowPassFilter()
        {
        }
    }
}

namespace UnityEngine.Audio
{
    // src/ imports this namespace without naming a type from it; the namespace must exist for that.
    internal static class AudioNamespace
    {
    }
}
