/*
 * Captures microphone audio, converts it to 16 kHz 640-sample frames, gates them by push-to-talk
 * or voice activity, encodes them with IMA ADPCM and sends them through the game client, while
 * also playing back other players' voice. Update drives the send side every frame: it re-hooks
 * OnVoice when the client object changes, stops the mic outside the world, refreshes mode and gate
 * settings, starts the mic if wanted, drains the mic ring buffer through Capture, Feed, Push and
 * Frame, then refreshes speakers. Incoming frames go through OnVoice into one Speaker per (player,
 * channel) pair, each with its own VoiceStream. On the audio thread, VoiceOutput multiplies a
 * looping all-ones clip by that stream's samples. Speakers silent for more than 10 s are
 * destroyed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;
using GaldaLix.Shared;

namespace GaldaLix.Client
{
    /// <summary>Голосовой чат: микрофон -> ADPCM -> сервер, воспроизведение собеседников.</summary>
    public sealed class VoiceChat : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Init; Update dereferences it, so Init must run before the first Update.
        /// </summary>
        GameRoot _root;
        /// <summary>
        /// The client that currently has OnVoice attached to VoiceReceived; Update compares it by
        /// reference to detect a new client.
        /// </summary>
        GameClient _client;

        /// <summary>
        /// Looping one-second recording clip used as a ring buffer; null means the mic is stopped.
        /// </summary>
        AudioClip _mic;
        string _micName;
        int _micRate;
        int _readPos;
        /// <summary>
        /// Read buffer of about 10 ms at the mic rate, minimum 16 samples; at 48000 Hz it holds
        /// 480.
        /// </summary>
        float[] _chunk;
        int _fill;
        /// <summary>
        /// Fractional read position into the current chunk, carried between chunks; it can be as
        /// low as -1, in which case _resamplePrev supplies the left sample.
        /// </summary>
        double _resamplePhase;
        float _resamplePrev;
        /// <summary>
        /// IMA ADPCM step index carried from frame to frame via ref, so the encoder state stays
        /// continuous.
        /// </summary>
        int _adpcmIndex;
        /// <summary>
        /// Per-frame sequence number; as a ushort it wraps from 65535 to 0.
        /// </summary>
        ushort _seq;
        bool _wanted;
        public string MicError { get; private set; } = "";

        public bool MicRunning => _mic != null;
        public float MicLevel { get; private set; }       // 0..1, для регулятора чувствительности
        /// <summary>
        /// Stays true for 0.15 s after the last frame actually sent.
        /// </summary>
        public bool Transmitting => Time.unscaledTime < _transmitUntil;
        public VoiceChannel SendChannel { get; private set; }   // канал, который унес последний звонкий кадр

        bool _permissionAsked;
        float _transmitUntil;

        public void Init(GameRoot root)
        {
            _root = root;
            VoiceSettings.Load();
        }

        public bool ButtonHeld;     // радиокнопка в чате
        public bool KeysBlocked;    // открыт чат и т.п. -- голосу клавиша не указ

        readonly MicSwitch _switch = new MicSwitch();
        /// <summary>
        /// Starts at -1 so the first Update with a different threshold recomputes the gate.
        /// </summary>
        float _gateThreshold = -1f;

        /// <summary>
        /// The on-screen button always counts; the key counts only when keys aren't blocked, the
        /// platform isn't mobile, and the app has focus.
        /// </summary>
        bool TalkPressed => ButtonHeld ||
            (!KeysBlocked && !Settings.IsMobile && Application.isFocused && KeyBinds.Held(KeyBinds.Act.Talk));
        public bool MicOn { get; private set; }            // сейчас передаем (с учетом закрепа)
        public MicMode Mode => _switch.Mode;
        public bool Muted => _switch.Mode == MicMode.Open && _switch.Latched;
        public void ForceLatch(bool on) => _switch.Latched = on;

        void Update()
        {
            var client = _root.Client;
            // On a client change the old handler and speakers are dropped first, so frames from
            // the old client never reach new state.
            if (!ReferenceEquals(client, _client))
            {
                Detach();
                _client = client;
                if (client != null) client.VoiceReceived += OnVoice;
            }
            if (client == null || client.State != ClientState.InWorld || !_root.InGame)
            {
                StopMic();
                return;
            }

            _switch.SetMode(Settings.Hud.Mic);
            // The gate parameters are recomputed only when the threshold setting changes.
            if (_gateThreshold != Settings.Hud.MicThreshold)
            {
                _gateThreshold = Settings.Hud.MicThreshold;
                MicSwitch.GateFor(_gateThreshold, out _vad.MinLevel, out _vad.Ratio);
            }
            // Pause blocks talking twice: it masks the input to the switch and also forces the
            // result to false whatever the switch has latched.
            bool want = _switch.Update(TalkPressed && !_root.Paused) && !_root.Paused;
            MicOn = want;
            // In modes that need a voice gate, sending is decided per frame by the VAD in Frame
            // rather than here.
            bool sendPtt = want && !_switch.NeedsVoiceGate;

            // микрофон живет, пока открытый микрофон включен или идет разговор
            if (want || VoiceSettings.OpenMic) { if (!_wanted) _wanted = true; }

            if (_wanted && _mic == null) StartMic();
            if (_mic != null) Capture(sendPtt);
            UpdateSpeakers();
        }

        void OnDestroy() { Detach(); StopMic(); }

        void Detach()
        {
            // Speaker objects belong to the old client's players, so they are destroyed along with
            // the handler.
            if (_client != null) _client.VoiceReceived -= OnVoice;
            _client = null;
            foreach (var s in _speakers.Values)
                if (s.Go != null) Destroy(s.Go);
            _speakers.Clear();
        }

        // ---------------- микрофон ----------------

        public static string[] Devices
        {
            get
            {
                // If reading the device list throws, an empty list is returned, which StartMic
                // reports as no microphone.
                try { return Microphone.devices; }
                catch { return new string[0]; }
            }
        }

        /// <summary>
        /// Only stops the mic; the next Update restarts it if it is still wanted, subject to the 2
        /// s retry throttle.
        /// </summary>
        public void RestartMic()
        {
            StopMic();
            MicError = "";
        }

        // Разрешение отдельно не запрашиваем: доступ к микрофону спрашивает сам Microphone.Start.
        bool HasPermission()
        {
            _permissionAsked = true;
            return true;
        }

        void StartMic()
        {
            // Throttles start attempts to one every 2 s, so a missing or failing mic isn't retried
            // every frame.
            if (Time.unscaledTime < _nextMicTry) return;
            _nextMicTry = Time.unscaledTime + 2f;
            if (!HasPermission()) return;

            var devices = Devices;
            if (devices.Length == 0) { MicError = "Микрофон не найден"; return; }
            string dev = Array.IndexOf(devices, VoiceSettings.MicDevice) >= 0
                ? VoiceSettings.MicDevice : devices[0];

            Microphone.GetDeviceCaps(dev, out int min, out int max);
            // Caps of 0,0 mean any rate is accepted, so 16000 is used directly; otherwise 16000 is
            // clamped into the range, e.g. 44100..48000 gives 44100.
            int freq = (min == 0 && max == 0) ? 16000 : Mathf.Clamp(16000, min, max);

            var clip = Microphone.Start(dev, true, 1, freq);
            if (clip == null) { MicError = "Не удалось включить микрофон"; return; }
            _mic = clip;
            _micName = dev;
            _micRate = clip.frequency > 0 ? clip.frequency : freq;
            _chunk = new float[Mathf.Max(16, _micRate / 100)];
            // Reading starts at the current write position, so audio already in the buffer is not
            // sent.
            _readPos = Microphone.GetPosition(dev);
            _fill = 0;
            _resamplePhase = 0;
            MicError = "";
        }

        float _nextMicTry;

        void StopMic()
        {
            if (_mic == null) return;
            Microphone.End(_micName);
            Destroy(_mic);
            _mic = null;
            _micName = null;
            MicLevel = 0;
        }

        void Capture(bool ptt)
        {
            // If recording has stopped the mic is released; the next Update can start it again.
            if (!Microphone.IsRecording(_micName)) { StopMic(); return; }   // отвал (ушли в сон)
            int pos = Microphone.GetPosition(_micName);
            int total = _mic.samples;
            // Handles the write head wrapping: pos 100, _readPos 15900, total 16000 gives -15800 +
            // 16000 = 200.
            int unread = pos - _readPos;
            if (unread < 0) unread += total;
            // More than half a ring behind, the backlog is dropped and reading jumps to the write
            // head.
            if (unread > total / 2) { _readPos = pos; return; }    // отстали на полкольца: теряем
            // Only whole chunks are read; any remainder waits for the next Update.
            while (unread >= _chunk.Length)
            {
                _mic.GetData(_chunk, _readPos);
                _readPos = (_readPos + _chunk.Length) % total;
                unread -= _chunk.Length;
                Feed(_chunk, ptt);
            }
        }

        readonly float[] _frame = new float[640];   // 40 мс на 16 кГц, кратно 32
        readonly short[] _pcm = new short[640];
        /// <summary>
        /// IMA ADPCM uses 4 bits per sample, so 640 samples need 320 bytes of codes; Encode returns
        /// the count actually written.
        /// </summary>
        readonly byte[] _enc = new byte[400];
        readonly VoiceActivity _vad = new VoiceActivity();

        void Feed(float[] src, bool ptt)
        {
            if (_micRate == 16000)
            {
                for (int i = 0; i < src.Length; i++) Push(src[i], ptt);
                return;
            }
            // линейный ресэмпл частоты микрофона в 16k
            double step = _micRate / 16000.0;
            while (_resamplePhase < src.Length - 1)
            {
                int i = (int)Math.Floor(_resamplePhase);
                float f = (float)(_resamplePhase - i);
                float a = i < 0 ? _resamplePrev : src[i];
                float b = src[i + 1];
                Push(a + (b - a) * f, ptt);
                _resamplePhase += step;
            }
            // Moves the phase into the next chunk's coordinates: with 480 samples and step 3, the
            // loop stops at phase 480, which becomes 0.
            _resamplePhase -= src.Length;
            _resamplePrev = src[src.Length - 1];
        }

        void Push(float v, bool ptt)
        {
            // Collects samples until a full 640-sample frame is ready, then encodes it and starts
            // a new frame.
            _frame[_fill++] = v;
            if (_fill < _frame.Length) return;
            _fill = 0;
            Frame(ptt);
        }

        void Frame(bool ptt)
        {
            float gain = VoiceSettings.MicGain;
            for (int i = 0; i < _frame.Length; i++)
                _frame[i] = Mathf.Clamp(_frame[i] * gain, -1f, 1f);
            float rms = VoiceActivity.Rms(_frame, 0, _frame.Length);
            // Scaled so that an RMS of 0.25 or higher reads as a full level.
            MicLevel = Mathf.Clamp01(rms * 4f);
            // The VAD runs on every frame, even when nothing is sent, so its state keeps tracking
            // the signal.
            bool speaking = _vad.Process(rms);
            bool send = (ptt || (MicOn && _switch.NeedsVoiceGate && speaking)) && !_client.Dead;
            if (!send) return;     // в тишину передачу не гоняем

            var ch = VoiceSettings.TalkChannel;
            // Team or clan talk with no team or clan falls back to the proximity channel.
            if (ch == VoiceChannel.Team && _client.Team == null) ch = VoiceChannel.Proximity;
            if (ch == VoiceChannel.Clan && _client.Clan == null) ch = VoiceChannel.Proximity;
            SendChannel = ch;

            for (int i = 0; i < _frame.Length; i++)
                _pcm[i] = (short)Mathf.Clamp(Mathf.RoundToInt(_frame[i] * 32767f), -32768, 32767);
            int n = ImaAdpcm.Encode(_pcm, 0, _pcm.Length, _enc, 0, ref _adpcmIndex);
            _client.SendVoice(ch, _seq++, _enc, n);
            _transmitUntil = Time.unscaledTime + 0.15f;
        }

        // ---------------- воспроизведение ----------------

        sealed class Speaker
        {
            public int Id;
            public VoiceChannel Channel;
            public GameObject Go;
            public AudioSource Source;
            public AudioLowPassFilter LowPass;
            public VoiceStream Stream;
            public float LastHeard;
            public float NextOcclusion;
        }

        readonly Dictionary<int, Speaker> _speakers = new Dictionary<int, Speaker>();

        /// <summary>
        /// Packs player and channel into one dictionary key; e.g. id 5 with channel value 2 gives
        /// 22. Keys stay unique while channel values are below 4.
        /// </summary>
        static int Key(int id, VoiceChannel ch) => id * 4 + (int)ch;

        /// <summary>Собеседник сейчас в эфире; channel -- в каком канале.</summary>
        public bool IsSpeaking(int id, out VoiceChannel channel)
        {
            float now = Time.unscaledTime;
            for (int ch = 0; ch <= 2; ch++)
            {
                // A speaker counts as talking if a frame arrived within the last 0.30 s; channels
                // are checked in enum order and the first match wins.
                if (_speakers.TryGetValue(Key(id, (VoiceChannel)ch), out var sp) && now - sp.LastHeard < 0.30f)
                {
                    channel = (VoiceChannel)ch;
                    return true;
                }
            }
            channel = VoiceChannel.Proximity;
            return false;
        }

        /// <summary>Кто сейчас говорит по рации (все каналы, кроме ближнего).</summary>
        public void RadioSpeakers(List<KeyValuePair<int, VoiceChannel>> into)
        {
            into.Clear();
            float now = Time.unscaledTime;
            foreach (var sp in _speakers.Values)
                if (sp.Channel != VoiceChannel.Proximity && now - sp.LastHeard < 0.30f)
                    into.Add(new KeyValuePair<int, VoiceChannel>(sp.Id, sp.Channel));
        }

        static AudioClip _ones;     // клип из единиц: VoiceOutput умножает его на голос

        void OnVoice(int speaker, VoiceChannel ch, ushort seq, byte[] frame)
        {
            // Drops channels the user doesn't listen to and echoes of our own voice.
            if (!VoiceSettings.Hears(ch) || speaker == _client.MyId) return;
            string name = _client.MemberName(speaker);
            // Muting works by name, so an empty name skips the check.
            if (name.Length > 0 && VoiceSettings.Muted.Contains(name)) return;

            int key = Key(speaker, ch);
            if (!_speakers.TryGetValue(key, out var s)) _speakers[key] = s = MakeSpeaker(speaker, ch);
            s.LastHeard = Time.unscaledTime;
            s.Stream.Push(seq, frame, 0, frame.Length);
        }

        Speaker MakeSpeaker(int id, VoiceChannel ch)
        {
            if (_ones == null)
            {
                // One second of ones at the output rate, or 48000 if that rate is unknown.
                int rate = AudioSettings.outputSampleRate > 0 ? AudioSettings.outputSampleRate : 48000;
                _ones = AudioClip.Create("Voice carrier", rate, 1, rate, false);
                var ones = new float[rate];
                for (int i = 0; i < ones.Length; i++) ones[i] = 1f;
                _ones.SetData(ones, 0);
            }

            var sp = new Speaker
            {
                Id = id,
                Channel = ch,
                Stream = new VoiceStream { Radio = ch != VoiceChannel.Proximity }
            };
            sp.Go = new GameObject($"Voice {id} {ch}");
            sp.Go.transform.SetParent(transform, false);
            sp.Source = sp.Go.AddComponent<AudioSource>();
            // несущий клип играет всегда, голос на него накладывает VoiceOutput
            sp.Source.clip = _ones;
            sp.Source.loop = true;
            sp.Source.playOnAwake = false;
            sp.Source.dopplerLevel = 0;

            bool prox = ch == VoiceChannel.Proximity;
            // Full 3D for proximity, so distance and the 2..40 m linear rolloff set the volume.
            sp.Source.spatialBlend = prox ? 1f : 0f;   // рядом -- объемно, по рации -- без позиции
            sp.Source.rolloffMode = AudioRolloffMode.Linear;
            sp.Source.minDistance = 2;
            sp.Source.maxDistance = 40;
            sp.Source.priority = 32;

            var output = sp.Go.AddComponent<VoiceOutput>();
            output.Stream = sp.Stream;

            // голос рядом глушится, если между камерой и игроком препятствие (рация без фильтра)
            if (prox)
            {
                sp.LowPass = sp.Go.AddComponent<AudioLowPassFilter>();
                sp.LowPass.cutoffFrequency = 22000;
            }

            // Starts the looping carrier; the voice shows up once VoiceOutput multiplies samples
            // into it.
            sp.Source.Play();
            return sp;
        }

        readonly List<int> _gone = new List<int>();

        void UpdateSpeakers()
        {
            float now = Time.unscaledTime;
            var view = _root.View;
            var cam = view != null ? view.Cam : null;
            _gone.Clear();
            foreach (var kv in _speakers)
            {
                var sp = kv.Value;
                // Speakers silent for more than 10 s are collected in _gone and removed after the
                // loop, since the dictionary can't change during enumeration.
                if (now - sp.LastHeard > 10f) { _gone.Add(kv.Key); continue; }
                // Radio channels play at 80% of the proximity volume.
                sp.Stream.Gain = VoiceSettings.VoiceVolume * (sp.Channel == VoiceChannel.Proximity ? 1f : 0.8f);
                if (sp.Channel != VoiceChannel.Proximity)
                {
                    // Radio sources follow the camera.
                    if (cam != null) sp.Go.transform.position = cam.transform.position;
                }
                else if (_client.Players.TryGetValue(sp.Id, out var rp))
                {
                    // источник чуть ниже точки подписи над игроком
                    var pos = view != null ? view.LabelPoint(rp) - new Vector3(0, 0.35f, 0)
                                           : new Vector3(rp.X, rp.Y + 1.6f, rp.Z);
                    sp.Go.transform.position = pos;
                    // загораживание -- не каждый кадр (тяжело), и только для ближнего канала
                    if (cam != null && now >= sp.NextOcclusion && sp.LowPass != null)
                    {
                        sp.NextOcclusion = now + 0.25f;
                        var head = cam.transform.position;
                        var to = pos - head;
                        float dist = to.magnitude;
                        // The ray stops 0.4 short of the speaker so it doesn't hit at the
                        // speaker's own position; the dist > 0.5 check also avoids dividing by a
                        // near-zero length.
                        bool blocked = dist > 0.5f && _client.World != null
                            && _client.World.Raycast(head.x, head.y, head.z, to.x / dist, to.y / dist, to.z / dist, dist - 0.4f, out _, false, true);
                        // An obstacle muffles the voice to 1100 Hz; a clear line restores 22000
                        // Hz.
                        sp.LowPass.cutoffFrequency = blocked ? 1100f : 22000f;
                    }
                }
            }
            foreach (int id in _gone)
            {
                if (_speakers[id].Go != null) Destroy(_speakers[id].Go);
                _speakers.Remove(id);
            }
        }
    }

    /// <summary>Накладывает голос из VoiceStream на несущий клип AudioSource.</summary>
    public sealed class VoiceOutput : MonoBehaviour
    {
        /// <summary>
        /// Set by MakeSpeaker; while it is null, OnAudioFilterRead outputs silence.
        /// </summary>
        public VoiceStream Stream;

        readonly float[] _block = new float[256];
        /// <summary>
        /// Starts at the block length so the first NextSample call fills the block.
        /// </summary>
        int _blockPos = 256;
        /// <summary>
        /// 16 kHz voice samples per output sample, defaulting to 48 kHz output until Awake reads
        /// the real rate.
        /// </summary>
        double _step = 16000.0 / 48000;
        float _prev, _next;
        double _t;

        void Awake()
        {
            int rate = AudioSettings.outputSampleRate;
            if (rate > 0) _step = 16000.0 / rate;
        }

        float NextSample()
        {
            if (_blockPos >= _block.Length)
            {
                // Pulls voice samples from the stream in blocks of 256.
                Stream.Read(_block, 0, _block.Length);
                _blockPos = 0;
            }
            return _block[_blockPos++];
        }

        /// <summary>
        /// Runs on the audio thread. The incoming data is the all-ones carrier, so multiplying by
        /// gain writes the voice sample itself.
        /// </summary>
        void OnAudioFilterRead(float[] data, int channels)
        {
            if (Stream == null)
            {
                Array.Clear(data, 0, data.Length);
                return;
            }
            int frames = data.Length / channels;
            for (int f = 0; f < frames; f++)
            {
                // Linear interpolation between consecutive voice samples; at 48 kHz output, _step
                // is 1/3, so each voice sample spans three output frames.
                float gain = _prev + (_next - _prev) * (float)_t;
                _t += _step;
                while (_t >= 1)
                {
                    _t -= 1;
                    _prev = _next;
                    _next = NextSample();
                }
                // The same voice value is written to every channel of the frame.
                for (int c = 0; c < channels; c++) data[f * channels + c] *= gain;
            }
        }
    }
}
