/*
 * Produces all client sound. Init builds a fixed pool of 40 one-shot voices, four ambience beds
 * and a low-pass filter on the camera, then subscribes to GameClient events; after that, Update
 * polls the local player, remote players, guards, animals, vehicles and furnaces each frame to
 * derive footsteps, draw sounds, loops and ambience. One-shots go through Play, which culls by
 * range, records marks and counters, picks a clip variant and takes a voice from Grab, which may
 * evict the weakest busy voice. Looping sounds go through Keep and must be refreshed every frame,
 * because UpdateLoops fades out and destroys any loop not refreshed that frame. A shared duck
 * level, lowered by Duck for gunfire and explosions, scales duckable voices, loops and beds.
 */
using System;
using System.Collections.Generic;
using GaldaLix.Shared;
using UnityEngine;
namespace GaldaLix.Client
{
    /// <summary>Plays every sound the client makes: one-shots from a voice pool, loops tied to the world, ambience beds
    /// and footsteps.</summary>
    public sealed class GameAudio : MonoBehaviour
    {
        GameClient _c; WorldView _v; GameRoot _root;
        /// <summary>
        /// Maps a group stem (the clip name without a trailing numeric suffix) to its variants,
        /// sorted by ordinal name.
        /// </summary>
        readonly Dictionary<string, AudioClip[]> _clips = new Dictionary<string, AudioClip[]>();
        /// <summary>
        /// Index last returned by Pick for each group. A missing entry reads as 0, so the first
        /// pick of a multi-variant group never returns index 0.
        /// </summary>
        readonly Dictionary<string, int> _lastPick = new Dictionary<string, int>();
        /// <summary>
        /// Built on first use and shared by every instance through the static properties below.
        /// </summary>
        static AnimationCurve _nearCurve, _farCurve;

        /// <summary>
        /// Caps how many one-shots can sound at once. When every voice is busy, a new sound plays
        /// only by evicting a weaker one.
        /// </summary>
        const int PoolSize = 40;
        readonly Voice[] _pool = new Voice[PoolSize];
        /// <summary>
        /// Per-key counters for PlayedStats. Keys are group names plus "mark:", "loop:" and
        /// "MISSING:" entries; missing groups are set to 1 rather than counted.
        /// </summary>
        readonly SortedDictionary<string, int> _played = new SortedDictionary<string, int>();
        /// <summary>
        /// Each bed stays null when its group has no clip, and Fade skips nulls.
        /// </summary>
        AudioSource _wind, _birds, _crickets, _surf;
        AudioLowPassFilter _muffle;
        /// <summary>
        /// _shore is the fraction of 12 sampled points around the ear that read as sea; _shoreAt is
        /// when the next sample is due.
        /// </summary>
        float _shore, _shoreAt;
        /// <summary>
        /// _duck is the live multiplier, _duckTarget is where it is heading, and _duckUntil is the
        /// time until which the target is held below 1.
        /// </summary>
        float _duck = 1f, _duckTarget = 1f, _duckUntil;
        float _firesAt;
        /// <summary>
        /// Vehicle ids last seen with the driven flag, so engine start and stop sound only on a
        /// change.
        /// </summary>
        readonly HashSet<int> _driven = new HashSet<int>();
        /// <summary>
        /// Ovens and smelters near the ear, rescanned every 0.25 s by UpdateFurnaces and refreshed
        /// as loops every frame in between.
        /// </summary>
        readonly List<Structure> _fires = new List<Structure>();

        /// <summary>
        /// Until is when the slot is free again. Priority is the gain-weighted priority Grab
        /// compares when evicting. Base is the unscaled volume, so UpdateDuck can reapply the
        /// effects setting and the duck level.
        /// </summary>
        sealed class Voice { public AudioSource Src; public AudioLowPassFilter LowPass; public float Until, Priority, Base; public bool Duckable; }
        /// <summary>
        /// Seen is set by Keep and cleared after each UpdateLoops pass. Vol and Pitch are targets
        /// the source eases toward.
        /// </summary>
        sealed class Loop { public AudioSource Src; public bool Seen; public float Vol, Pitch; }

        /// <summary>
        /// Last instance that ran Init. Most static helpers return early while it is null.
        /// </summary>
        public static GameAudio I { get; private set; }
        public SoundMarks Marks { get; private set; }

        /// <summary>
        /// Must run before Update does anything, since Update returns while _c is null. LoadClips
        /// has to come before the beds, because Bed picks from the loaded clips.
        /// </summary>
        public void Init(GameClient client, WorldView view, GameRoot root)
        {
            I = this; _c = client; _v = view; _root = root;
            LoadClips();
            // Every pool voice gets the near rolloff curve and no doppler. Its low-pass filter
            // starts disabled and is switched on per sound only for positional gunshots.
            for (int i = 0; i < PoolSize; i++)
            {
                var go = new GameObject("Sfx" + i);
                go.transform.SetParent(transform, false);
                var s = go.AddComponent<AudioSource>();
                s.playOnAwake = false; s.dopplerLevel = 0; s.spread = 0;
                s.rolloffMode = AudioRolloffMode.Custom; s.SetCustomCurve(AudioSourceCurveType.CustomRolloff, NearCurve);
                var lp = go.AddComponent<AudioLowPassFilter>(); lp.lowpassResonanceQ = 1f; lp.enabled = false;
                _pool[i] = new Voice { Src = s, LowPass = lp };
            }
            _wind = Bed("amb_wind"); _birds = Bed("amb_birds"); _crickets = Bed("amb_crickets"); _surf = Bed("amb_surf");
            // Starts fully open at 22000 Hz; Update eases the cutoff to 700 Hz underwater and
            // back.
            if (_v.Cam != null) _muffle = _v.Cam.gameObject.AddComponent<AudioLowPassFilter>();
            if (_muffle != null) _muffle.cutoffFrequency = 22000f;
            Marks = gameObject.AddComponent<SoundMarks>();
            Marks.Init(client, view, root);

            _c.Fx += OnFx;
            _c.StructureAdded += OnStructureAdded;
            _c.StructureRemoved += OnStructureRemoved;
            _c.StructureChanged += OnStructureChanged;
            _c.NodeChanged += OnNodeChanged;
            _c.NodeLayerChanged += OnNodeLayer;
            _c.Gained += OnGained;
            _c.DoorLock += OnDoorLock;
            // Seeds _known with structures that already exist, so their first change is compared
            // against a real prior state instead of a default one.
            foreach (var s in _c.Structures.All.Values) Remember(s);
            // Seeds _lastHp so the first UpdateMe does not read a drop from zero as damage.
            _lastHp = _c.Hp;
        }

        void OnDestroy()
        {
            if (I == this) I = null;
            // Init never ran, so nothing was subscribed.
            if (_c == null) return;
            _c.Fx -= OnFx;
            _c.StructureAdded -= OnStructureAdded;
            _c.StructureRemoved -= OnStructureRemoved;
            _c.StructureChanged -= OnStructureChanged;
            _c.NodeChanged -= OnNodeChanged;
            _c.NodeLayerChanged -= OnNodeLayer;
            _c.Gained -= OnGained;
            _c.DoorLock -= OnDoorLock;
            if (_muffle != null) Destroy(_muffle);
        }

        // Real audio files under Assets/Resources/Audio; numbered variants (chop_tree_1..5) pick at random but never twice
        // running. No file → silence.
        void LoadClips()
        {
            // A name ending in "_" plus digits joins the group before the underscore:
            // "chop_tree_3" joins "chop_tree". "amb_wind" stays whole because "wind" is not a
            // number, and "_5" stays whole because the underscore is at index 0.
            var groups = new Dictionary<string, List<AudioClip>>();
            foreach (var c in Resources.LoadAll<AudioClip>("Audio"))
            {
                var n = c.name;
                int u = n.LastIndexOf('_');
                string stem = u > 0 && int.TryParse(n.Substring(u + 1), out _) ? n.Substring(0, u) : n;
                if (!groups.TryGetValue(stem, out var list)) groups[stem] = list = new List<AudioClip>();
                list.Add(c);
            }
            // Sorting gives stable variant indices. Ordinal order puts "x_10" before "x_2".
            foreach (var kv in groups) { kv.Value.Sort((a, b) => string.CompareOrdinal(a.name, b.name)); _clips[kv.Key] = kv.Value.ToArray(); }
        }

        /// <summary>
        /// Returns null for an unknown group. With n variants it draws from 0..n-2 and shifts past
        /// the last index. With 5 variants and last 2, Range(0,4) gives 0..3, then 2→3 and 3→4, so
        /// the result is one of 0, 1, 3, 4.
        /// </summary>
        AudioClip Pick(string group)
        {
            if (!_clips.TryGetValue(group, out var c) || c.Length == 0) return null;
            if (c.Length == 1) return c[0];
            _lastPick.TryGetValue(group, out int last);
            int i = UnityEngine.Random.Range(0, c.Length - 1); if (i >= last) i++;
            _lastPick[group] = i; return c[i];
        }

        /// <summary>
        /// True only if LoadClips found at least one clip for the group, since it never stores an
        /// empty array.
        /// </summary>
        public bool Has(string group) => _clips.ContainsKey(group);
        /// <summary>
        /// Debug summary: group count, every counter in key order, and the number of live loops.
        /// </summary>
        public string PlayedStats()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append(_clips.Count).Append(" groups loaded; ");
            foreach (var kv in _played) sb.Append(kv.Key).Append('×').Append(kv.Value).Append(' ');
            sb.Append("| loops ").Append(_loops.Count);
            return sb.ToString();
        }

        /// <summary>
        /// Maps distance/range to gain and falls off steeply: 0.45 at 12% of range, 0.09 at 45%,
        /// silent at the range.
        /// </summary>
        static AnimationCurve NearCurve => _nearCurve ?? (_nearCurve = new AnimationCurve(
            new Keyframe(0f, 1f), new Keyframe(0.04f, 0.8f), new Keyframe(0.12f, 0.45f),
            new Keyframe(0.25f, 0.22f), new Keyframe(0.45f, 0.09f), new Keyframe(0.7f, 0.03f), new Keyframe(1f, 0f)));
        /// <summary>
        /// Starts at 0.12 at the source and peaks at 0.55 a tenth of the way out. Far layers are
        /// therefore faint close up and carry at distance.
        /// </summary>
        static AnimationCurve FarCurve => _farCurve ?? (_farCurve = new AnimationCurve(
            new Keyframe(0f, 0.12f), new Keyframe(0.1f, 0.55f), new Keyframe(0.2f, 0.5f),
            new Keyframe(0.4f, 0.28f), new Keyframe(0.65f, 0.12f), new Keyframe(0.85f, 0.04f), new Keyframe(1f, 0f)));

        /// <summary>
        /// Keyed by the range rounded to whole metres, so ranges that round alike share the curve
        /// built for the first of them.
        /// </summary>
        static readonly Dictionary<int, AnimationCurve> _shotCurves = new Dictionary<int, AnimationCurve>();
        /// <summary>
        /// Samples ShotFalloff.VoiceGain at fixed metre marks below 92% of range, plus 0.92·range
        /// and range, with times normalised to 0..1. For range 60 the marks are 0..50, then 55.2
        /// and 60. The gain at the range is sampled just inside it, and the last key is then forced
        /// to 0.
        /// </summary>
        static AnimationCurve ShotCurve(float range)
        {
            int k = Mathf.RoundToInt(range);
            if (_shotCurves.TryGetValue(k, out var c)) return c;
            var pts = new List<float> { 0, 1, 2, 3, 5, 7, 10, 15, 20, 25, 35, 50, 70, 100, 125, 150, 200, 250, 300, 350, 400 };
            pts.RemoveAll(x => x >= range * 0.92f); pts.Add(range * 0.92f); pts.Add(range);
            var keys = new Keyframe[pts.Count];
            for (int i = 0; i < pts.Count; i++)
                keys[i] = new Keyframe(pts[i] / range, ShotFalloff.VoiceGain(Mathf.Min(pts[i], range * 0.9999f), range));
            keys[keys.Length - 1].value = 0f;
            // Each tangent is the slope of the neighbouring segment, so the curve runs straight
            // between samples instead of overshooting.
            for (int i = 0; i < keys.Length; i++)
            {
                float inv = i > 0 ? (keys[i].value - keys[i - 1].value) / (keys[i].time - keys[i - 1].time) : 0f;
                float outv = i < keys.Length - 1 ? (keys[i + 1].value - keys[i].value) / (keys[i + 1].time - keys[i].time) : 0f;
                keys[i].inTangent = inv; keys[i].outTangent = outv;
            }
            return _shotCurves[k] = c = new AnimationCurve(keys);
        }

        /// <summary>
        /// Camera position, or the world origin when there is no camera.
        /// </summary>
        Vector3 Ear => _v != null && _v.Cam != null ? _v.Cam.transform.position : Vector3.zero;
        static float Fx => Settings.EffectsVolume;

        /// <summary>
        /// Indexed by the byte value of SoundCat. A value past the table falls back to formatting
        /// the enum.
        /// </summary>
        static readonly string[] MarkKeys = { "mark:None", "mark:Step", "mark:Shot", "mark:Gather", "mark:Build", "mark:Vehicle", "mark:Animal", "mark:Predator" };
        static string MarkKey(SoundCat c) => (byte)c < MarkKeys.Length ? MarkKeys[(byte)c] : "mark:" + c;

        // --- playback -------------------------------------------------------------------------

        public AudioSource Play(string group, Vector3? at, float volume, float range, SoundCat mark = SoundCat.None,
            float pitch = 1f, float pitchJitter = 0.06f, float delay = 0f, bool far = false, float priority = 1f,
            string tag = null, bool gunshot = false)
        {
            // A positional sound beyond its range is dropped before marks, counters or voices are
            // touched. Non-positional sounds use distance 0, so they are never culled this way.
            float d = at.HasValue ? Vector3.Distance(at.Value, Ear) : 0f;
            if (d > range) return null;
            // The mark is recorded before the clip and voice checks, so it appears even when
            // nothing ends up audible.
            if (mark != SoundCat.None && at.HasValue && Marks != null)
            { Marks.Add(at.Value, mark, d, range, 0); string mk = MarkKey(mark);
                _played[mk] = _played.TryGetValue(mk, out int mc) ? mc + 1 : 1; }
            bool gsh = gunshot && at.HasValue;
            // Positional gunshots this quiet are not worth a voice.
            if (gsh && volume < 0.02f) return null;
            AudioClip clip = Pick(group);
            if (clip == null) { _played["MISSING:" + group] = 1; Note(tag ?? group, group, null, d); return null; }
            _played[group] = _played.TryGetValue(group, out int n) ? n + 1 : 1;
            // This gain only weights the voice's eviction priority; the audible falloff comes from
            // the rolloff curve set below. A near sound at 12% of range with volume 0.8 scores
            // 0.36 before the priority factor.
            float gain = volume * (gsh ? ShotFalloff.VoiceGain(d, range)
                                       : at.HasValue ? (far ? FarCurve : NearCurve).Evaluate(d / range) : 1f);
            // Grab can refuse if every voice is busy and stronger; the sound is then skipped and
            // returns null.
            var slot = Grab(gain * priority); if (slot == null) return null;
            Note(tag ?? group, group, clip, d);
            // Only priority ≤ 1 voices follow the duck, so gun reports and explosions (priority
            // 2–3) keep their level under it.
            var s = slot.Src; s.clip = clip; slot.Base = volume; slot.Duckable = priority <= 1f;
            s.volume = volume * Fx * (slot.Duckable ? _duck : 1f);
            // Jitter is a ± fraction: pitch 1 with jitter 0.06 lands in 0.94..1.06.
            s.pitch = pitch * (1f + UnityEngine.Random.Range(-pitchJitter, pitchJitter));
            // Unity evaluates the custom rolloff over distance/maxDistance, which matches the 0..1
            // time axis of these curves.
            s.spatialBlend = at.HasValue ? 1f : 0f; s.maxDistance = range; s.minDistance = 1f;
            s.SetCustomCurve(AudioSourceCurveType.CustomRolloff, gsh ? ShotCurve(range) : far ? FarCurve : NearCurve);
            if (slot.LowPass != null)
            {
                // Only positional gunshots get the distance low-pass, and only when its cutoff
                // falls below 21 kHz.
                slot.LowPass.enabled = gsh && ShotFalloff.LowPassHz(d) < 21000f;
                if (slot.LowPass.enabled) slot.LowPass.cutoffFrequency = ShotFalloff.LowPassHz(d);
            }
            // Gunshots bypass reverb zones.
            s.reverbZoneMix = gsh ? 0f : 1f;
            // Unity's AudioSource priority runs from 0 (most important) to 256. Priority ≥3 maps
            // to 0, ≥2 to 16, above 1 to 64, and anything else to 128.
            s.priority = priority >= 3 ? 0 : priority >= 2 ? 16 : priority > 1 ? 64 : 128;
            // Non-positional sounds sit at the ear.
            s.loop = false; s.transform.position = at.GetValueOrDefault(Ear);
            if (delay > 0.01f) s.PlayDelayed(delay); else s.Play();
            // The slot stays busy for the delay plus the clip length at the played pitch, plus 50
            // ms. A 1.2 s clip at pitch 0.8 with a 0.2 s delay holds it 1.75 s.
            slot.Until = Time.time + delay + clip.length / Mathf.Max(0.1f, s.pitch) + 0.05f;
            slot.Priority = gain * priority;
            return s;
        }

        // Forces every clip in a cue into the AudioSource scheduler and decoded buffers before the world needs it.
        public void Warm(string group)
        {
            // A tiny request only takes a free voice or one weaker than 0.0001.
            if (!_clips.TryGetValue(group, out var clips)) return;
            var slot = Grab(0.0001f); if (slot == null) return;
            var s = slot.Src;
            s.spatialBlend = 0f; s.pitch = 1f; s.volume = 1f; s.loop = false;
            foreach (var c in clips)
            {
                // Loads any clip whose data is not resident before playing it inaudibly.
                if (c.loadState != AudioDataLoadState.Loaded) c.LoadAudioData();
                s.PlayOneShot(c, 0.0001f);
            }
            // Priority 0 lets any real sound evict this voice during its 0.2 s hold.
            slot.Until = Time.time + 0.2f; slot.Priority = 0;
        }

        // Pulls duckable voices down towards `level` for a moment. Used by explosions and gunfire.
        public void Duck(float level, float hold = 0.18f) { _duckTarget = Mathf.Min(_duckTarget, level); _duck = Mathf.Min(_duck, Mathf.Lerp(1f, level, 0.6f)); _duckUntil = Mathf.Max(_duckUntil, Time.time + hold); }
        /// <summary>
        /// Once the hold passes the target returns to 1. The level falls at 12 per second but
        /// recovers at 0.8 per second, so coming back from 0.5 takes about 0.6 s.
        /// </summary>
        void UpdateDuck(float dt)
        {
            if (Time.time > _duckUntil) _duckTarget = 1f;
            _duck = _duckTarget < _duck ? Mathf.MoveTowards(_duck, _duckTarget, dt * 12f) : Mathf.MoveTowards(_duck, _duckTarget, dt * 0.8f);
            // Reapplies volume to live duckable voices, which also picks up changes to the effects
            // setting.
            for (int i = 0; i < PoolSize; i++)
            {
                var v = _pool[i]; if (!v.Duckable || v.Until <= Time.time) continue;
                v.Src.volume = v.Base * Fx * _duck;
            }
        }
        public float Ducking => _duck;

        // --- diagnostics ----------------------------------------------------------------------
        public static bool LogClips;

        struct Noted { public string Tag; public string Group; public AudioClip Clip; public float Dist; }
        /// <summary>
        /// Ring of the last 60 requests. _recentNext is the next write slot and _recentCount grows
        /// to 60.
        /// </summary>
        readonly Noted[] _recent = new Noted[60]; int _recentNext, _recentCount;
        void Note(string tag, string group, AudioClip clip, float dist)
        {
            _recent[_recentNext] = new Noted { Tag = tag, Group = group, Clip = clip, Dist = dist };
            _recentNext = (_recentNext + 1) % _recent.Length; if (_recentCount < _recent.Length) _recentCount++;
            // Logs the entry just written, one slot behind _recentNext.
            if (LogClips) Debug.Log("[audio] " + Line(_recent[(_recentNext + _recent.Length - 1) % _recent.Length]));
        }
        static string Line(in Noted n) => $"{n.Tag} -> {n.Group}/{(n.Clip != null ? n.Clip.name : "MISSING")} @{n.Dist:0}m";
        /// <summary>
        /// Only resets the counters; old entries are overwritten as new ones arrive.
        /// </summary>
        public void ClearRecent() { _recentCount = 0; _recentNext = 0; }
        public string RecentClips()
        {
            var sb = new System.Text.StringBuilder();
            // Oldest first. With 60 entries and _recentNext at 5, the listing starts at slot 5 and
            // wraps to 4.
            for (int i = 0; i < _recentCount; i++) { if (i > 0) sb.Append(" | "); sb.Append(Line(_recent[(_recentNext - _recentCount + i + _recent.Length) % _recent.Length])); }
            return sb.ToString();
        }

        /// <summary>
        /// Returns the first free voice in index order. Otherwise it picks the lowest Priority and
        /// steals it only if strictly weaker than the request, stopping it first. The caller sets
        /// Until and Priority afterwards.
        /// </summary>
        Voice Grab(float priority)
        {
            Voice weakest = null; float now = Time.time;
            for (int i = 0; i < PoolSize; i++)
            {
                var v = _pool[i];
                if (v.Until <= now) return v;
                if (weakest == null || v.Priority < weakest.Priority) weakest = v;
            }
            if (weakest != null && weakest.Priority < priority) { weakest.Src.Stop(); return weakest; }
            return null;
        }

        // --- ambience and loops ----------------------------------------------------------------

        AudioSource Bed(string group)
        {
            // Non-spatial loop that starts silent at a random point in the first 90% of the clip.
            // UpdateAmbience raises its volume through Fade.
            var c = Pick(group); if (c == null) return null;
            var go = new GameObject("Amb " + group); go.transform.SetParent(transform, false);
            var s = go.AddComponent<AudioSource>();
            s.clip = c; s.loop = true; s.spatialBlend = 0; s.volume = 0; s.playOnAwake = false;
            s.time = UnityEngine.Random.Range(0f, c.length * 0.9f); s.Play();
            return s;
        }

        // Loops that come and go with the world: a furnace you stepped away from, an engine that was torn off.
        public void Keep(long key, string group, Vector3 at, float volume, float pitch, float range)
        {
            // The first call for a key creates and starts the source at volume 0 with a random
            // offset. UpdateLoops fades it up, and the pitch eases from 1 toward the target.
            if (!_loops.TryGetValue(key, out var l))
            {
                var c = Pick(group); if (c == null) return;
                var go = new GameObject("Loop " + group); go.transform.SetParent(transform, false);
                var s = go.AddComponent<AudioSource>();
                s.clip = c; s.loop = true; s.spatialBlend = 1f; s.dopplerLevel = 0; s.volume = 0; s.playOnAwake = false;
                s.rolloffMode = AudioRolloffMode.Custom; s.SetCustomCurve(AudioSourceCurveType.CustomRolloff, NearCurve);
                s.time = UnityEngine.Random.Range(0f, c.length * 0.9f); s.Play();
                _loops[key] = l = new Loop { Src = s, Pitch = pitch }; _played["loop:" + group] = _played.TryGetValue("loop:" + group, out int n) ? n + 1 : 1;
            }
            // Every call marks the loop seen for this frame and moves its targets. Skipping a
            // frame starts the fade-out.
            l.Seen = true; l.Src.transform.position = at; l.Src.maxDistance = range; l.Vol = volume; l.Pitch = pitch;
        }
        /// <summary>
        /// Keys keep callers apart by offset: vehicles use their id and id + 2^41, furnaces id +
        /// 2^40 and id + 2^39, and charge fuses their own base plus id.
        /// </summary>
        readonly Dictionary<long, Loop> _loops = new Dictionary<long, Loop>();
        readonly List<long> _loopGone = new List<long>();
        /// <summary>
        /// Update runs the Keep callers (vehicles, furnaces) before this, so their Seen flags count
        /// in the same frame.
        /// </summary>
        void UpdateLoops(float dt)
        {
            _loopGone.Clear();
            foreach (var kv in _loops)
            {
                var l = kv.Value; float tv = l.Seen ? l.Vol * Fx * _duck : 0f;
                // Moves at 2.5 per second, so a loop reaches volume 1 from silence in 0.4 s. An
                // unseen loop heads to 0.
                l.Src.volume = Mathf.MoveTowards(l.Src.volume, tv, dt * 2.5f);
                l.Src.pitch = Mathf.Lerp(l.Src.pitch, l.Pitch, Mathf.Clamp01(dt * 6f));
                // Removal is deferred to _loopGone because the dictionary cannot change while it
                // is being enumerated.
                if (!l.Seen && l.Src.volume <= 0.001f) _loopGone.Add(kv.Key);
                l.Seen = false;
            }
            foreach (var k in _loopGone) { Destroy(_loops[k].Src.gameObject); _loops.Remove(k); }
        }

        void UpdateFurnaces()
        {
            var ear = Ear;
            // Rescans at most every 0.25 s, by horizontal distance from the ear: 90 m for
            // smelters, 32 m for ovens.
            if (Time.time > _firesAt)
            {
                _firesAt = Time.time + 0.25f;
                _fires.Clear();
                foreach (var s in _c.Structures.All.Values)
                {
                    if (!Crafting.IsOven(s.Kind) && s.Kind != StructureKind.Smelter) continue;
                    float dx = s.X - ear.x, dz = s.Z - ear.z, r = s.Kind == StructureKind.Smelter ? 90f : 32f;
                    if (dx * dx + dz * dz < r * r) _fires.Add(s);
                }
            }
            foreach (var s in _fires)
            {
                // Only open structures make sound. Closing one stops its Keep calls, and its loop
                // fades out.
                if (!s.Open) continue;
                if (s.Kind == StructureKind.Smelter)
                {
                    // Heat drives both loops. At 0 the fire plays at 0.8 and pitch 0.55, at 1 at
                    // 1.0 and pitch 0.9; the engine goes from 0.45 to 0.85 volume and from 0.45 to
                    // 0.75 pitch.
                    float heat = SmelterRules.Heat01(s);
                    var at = new Vector3(s.X, s.Y + 1.2f, s.Z);
                    Keep((1L << 40) + s.Id, "fire_loop", at, 0.8f + 0.2f * heat, 0.55f + 0.35f * heat, 70);
                    Keep((1L << 39) + s.Id, "engine_idle", at, 0.45f + 0.4f * heat, 0.45f + 0.3f * heat, 90);
                }
                else Keep((1L << 40) + s.Id, "fire_loop", new Vector3(s.X, s.Y + 0.6f, s.Z), 0.6f, 1f, 22);
            }
        }

        // Wind rises with height, birds sing by day, crickets at night, and the surf follows how much sea is around you.
        void UpdateAmbience(float dt)
        {
            var ear = Ear;
            // Every 0.5 s, samples 12 points around the ear, alternating 22 m and 45 m radii. A
            // field value below -0.3 counts as wet, so 6 wet points gives _shore 0.5.
            if (Time.time > _shoreAt)
            {
                _shoreAt = Time.time + 0.5f;
                int wet = 0;
                for (int i = 0; i < 12; i++)
                {
                    float ang = i * Mathf.PI * 2f / 12f, r = i % 2 == 0 ? 22f : 45f;
                    if (_c.Field.Sample(ear.x + Mathf.Cos(ang) * r, ear.z + Mathf.Sin(ang) * r) < -0.3f) wet++;
                }
                _shore = wet / 12f;
            }
            float t = _c.DayTime;
            bool night = GaldaLix.Shared.Animals.IsNight(t);
            // 1 at t 0.5 and 0 once t is 0.28 or more away from it (t ≤ 0.22 or t ≥ 0.78).
            float noon = Mathf.Clamp01(1f - Mathf.Abs(t - 0.5f) / 0.28f);
            // 0 at or below 8 m up, 1 at 48 m.
            float height = Mathf.Clamp01((ear.y - 8f) / 40f);
            // Being underwater silences every bed.
            float dry = _v.Underwater ? 0f : 1f;
            Fade(_wind, (0.22f + 0.45f * height + 0.15f * _shore) * dry, dt);
            Fade(_birds, (night ? 0f : 0.32f * noon * (1f - _shore * 0.8f) * (1f - height * 0.6f)) * dry, dt);
            Fade(_crickets, (night ? 0.3f * (1f - _shore * 0.7f) : 0f) * dry, dt);
            // Surf saturates once half the samples are wet: _shore 0.5 gives clamp(1.1) = 1, so
            // 0.55 at ground height.
            Fade(_surf, Mathf.Clamp01(_shore * 2.2f) * 0.55f * (1f - height) * dry, dt);
        }

        static void Fade(AudioSource s, float target, float dt)
        {
            if (s == null) return;
            // The target includes the effects volume and the duck. Beds move 3 per second while
            // ducked below 0.95 and 0.4 per second otherwise, so they dip quickly and drift
            // slowly.
            s.volume = Mathf.MoveTowards(s.volume, target * Fx * (I != null ? I._duck : 1f), dt * (I != null && I._duck < 0.95f ? 3f : 0.4f));
        }

        /// <summary>
        /// Non-positional, so the range of 1 never culls it.
        /// </summary>
        public static void Ui(string group, float volume = 0.5f) { if (I != null) I.Play(group, null, volume, 1f, pitchJitter: 0.03f); }
        public static void Click() => Ui("click", 0.35f);

        // --- explosives ------------------------------------------------------------------------
        public static void ChargeBeep(ItemId item, Vector3 at)
        {
            if (I == null) return;
            bool blast = item == ItemId.BlastCharge;
            // Priority 1.4 keeps the beep out of the duck.
            I.Play("beep", at, blast ? 0.75f : 0.6f, blast ? 38f : 30f, SoundCat.None, blast ? 1.32f : 0.92f, 0.01f, priority: 1.4f, tag: "charge beep");
        }
        public static void ChargeFuse(int id, Vector3 at)
        {
            if (I == null) return;
            // Plays only as long as it is called each frame; it fades once calls stop.
            I.Keep(0x7C40000000L + id, "fire_loop", at, 0.35f, 2.1f, 14f);
        }
        public static void ChargeLands(Vector3 at)
        {
            if (I == null) return;
            I.Play("land", at, 0.45f, 18f, SoundCat.None, 1.25f, 0.08f, tag: "charge lands");
        }

        // --- gunfire ---------------------------------------------------------------------------
        GaldaLix.Shared.DrawWatcher _drawWatch = new GaldaLix.Shared.DrawWatcher();
        GaldaLix.Shared.ItemId _ownHeld = GaldaLix.Shared.ItemId.Count;   // start unknown so spawning in plays no draw
        List<GaldaLix.Shared.DrawCue> _drawCues = new List<GaldaLix.Shared.DrawCue>(4);
        List<int> _drawGone = new List<int>();

        public static int MyId => I != null && I._c != null ? I._c.MyId : -1;
        public static void Rack(GaldaLix.Shared.ItemId gun, Vector3? at, bool own)
        {
            if (I == null) return;
            string k = GaldaLix.Shared.DrawRack.SoundOf(gun);
            if (k == null) return;                               // nothing to rack
            // Your own rack is non-positional; someone else's is positional and heard within 12 m.
            I.Play(k, own ? (Vector3?)null : at, own ? 0.6f : 0.55f, own ? 1f : 12f, pitch: 1f, pitchJitter: 0.04f, tag: own ? "own rack" : "rack");
        }

        void PlayDraw(ItemId from, ItemId to, float holster, Vector3? at, bool own)
        {
            // DrawSounds fills the shared _drawCues scratch list, which is read at once.
            DrawSounds.Switch(from, to, holster, _drawCues);
            foreach (var q in _drawCues)
            {
                // A cue's group prefix decides whether it is tagged as a draw of the new item or a
                // holster of the old one.
                bool draw = q.Group.StartsWith("draw_");
                Play(q.Group, own ? null : at, q.Volume, own ? 1f : 12f, SoundCat.None, q.Pitch, 0.05f, q.Delay,
                    tag: (own ? "own " : "") + (draw ? "draw " : "holster ") + (draw ? to : from));
            }
        }

        // Whatever comes into a hand is drawn, whatever leaves it is holstered: mine from the hotbar, others from what they hold.
        void UpdateDraw()
        {
            // Order: a ShotRunner override, then the hammer in build mode, then the hotbar item
            // clamped to slots 0..5.
            ItemId held = ShotRunner.HeldOverride != ItemId.Count ? ShotRunner.HeldOverride
                : _root.BuildMode ? ItemId.Hammer
                : HeldItems.Shown(_c.Inv.Slots[Mathf.Clamp(_root.HotbarSlot, 0, 5)].Item);
            // Dead, in a vehicle or swimming counts as empty-handed, so entering any of these
            // plays a holster.
            if (_c.Dead || _c.InVehicle || _c.Motor.Swimming) held = ItemId.None;
            // _ownHeld starts at Count, so the first frame only records the held item and plays
            // nothing.
            if (_ownHeld != ItemId.Count && held != _ownHeld && !_c.Dead && !_wasDead)
                PlayDraw(_ownHeld, held, _v.ThirdPerson ? 0.28f : 0.16f, null, true);
            _ownHeld = held;
            foreach (var p in _c.Players.Values)
            {
                if (p.Id == _c.MyId) continue;
                ItemId now = p.Visible && !p.Dead && !p.Swimming ? p.Held : ItemId.None;
                // Observe reports a change and the previous item. Seated riders and players beyond
                // DrawSounds.Heard are not played.
                if (_drawWatch.Observe(p.Id, now, out ItemId was) && !p.Dead && p.Visible)
                {
                    var at = new Vector3(p.X, p.Y + 1.1f, p.Z);
                    if (!Seated(p.Id) && DrawSounds.Heard(Vector3.Distance(at, Ear))) PlayDraw(was, HeldItems.Shown(now), 0.28f, at, false);
                }
            }
            _drawGone.Clear();
            // Drops watcher state for players no longer listed.
            foreach (int id in _drawWatch.Known) if (!_c.Players.ContainsKey(id)) _drawGone.Add(id);
            foreach (int id in _drawGone) _drawWatch.Forget(id);
        }

        public int OwnRounds, RemoteRounds;
        float _lastHp;
        Vector3 _lastStructHitAt;
        float _lastStructHit = -10f;
        public const string ChopTree = "chop_tree", MineRock = "mine_rock";
        /// <summary>
        /// Previous-frame values: death, inventory open, and craft queue length.
        /// </summary>
        bool _wasDead, _invWas; int _craftWas;

        // Scratch list the shot rules fill with the cues of one shot.
        readonly List<ShotCue> _cues = new List<ShotCue>(6);
        float _ownHitAt = -10f;
        float _treeLandAt = -10f;

        public static void OwnShot(ItemId gun, bool thirdPerson, int roundsLeft)
        {
            if (I == null) return;
            I.OwnRounds++;
            // Fills the shared _cues list with this shot's layers; all of them play
            // non-positionally.
            ShotSounds.Own(gun, thirdPerson ? ShotView.OwnThird : ShotView.FirstPerson, roundsLeft, I._cues);
            // Ducks the rest of the mix to 0.5 unless the gun is quiet.
            if (!SoundBank.Quiet(SoundBank.GunKey(gun))) I.Duck(0.5f);
            foreach (var q in I._cues)
            {
                bool casing = q.Layer == ShotLayer.Casing;
                // Casings get extra pitch jitter and a delay shifted by -0.08..+0.12 s.
                I.Play(q.Group, null, q.Volume, 1f, SoundCat.None, q.Pitch, casing ? 0.08f : 0.03f,
                    q.Delay + (casing ? UnityEngine.Random.Range(-0.08f, 0.12f) : 0f), false, CuePriority(q.Layer, true), Tag("own ", q.Layer, q.Group));
            }
        }

        /// <summary>
        /// Your own report gets 3 (top AudioSource priority, not ducked); other reports and far
        /// tails get 2; every other layer gets 1 and follows the duck.
        /// </summary>
        static float CuePriority(ShotLayer l, bool own)
        {
            switch (l)
            {
                case ShotLayer.Far: return 2f;
                case ShotLayer.Report: return own ? 3f : 2f;
                default: return 1f;
            }
        }

        static readonly Dictionary<(string, ShotLayer, string), string> _tags = new Dictionary<(string, ShotLayer, string), string>();
        /// <summary>
        /// Caches the composed tag per (who, layer, group) so each shot does not build a new
        /// string. The group is part of the key only.
        /// </summary>
        static string Tag(string who, ShotLayer l, string group)
        {
            var key = (who, l, group);
            if (!_tags.TryGetValue(key, out var t))
            {
                string part;
                switch (l)
                {
                    case ShotLayer.Bolt: part = "bolt"; break;
                    case ShotLayer.Mech: part = "mech"; break;
                    case ShotLayer.Far: part = "tail"; break;
                    case ShotLayer.Report: part = "shot"; break;
                    default: part = "casing"; break;
                }
                _tags[key] = t = who + part;
            }
            return t;
        }

        public static void DryFire() { if (I != null) I.Play("dry", null, 0.6f, 1f); }

        public static void Reload(ItemId gun, float seconds, bool fromEmpty, Vector3? at = null) => Reload(SoundBank.GunKey(gun), seconds, fromEmpty, at);
        public static void Reload(string g, float seconds, bool fromEmpty, Vector3? at = null)
        {
            if (I == null) return;
            // A 2 s reload plays the out sound at 0.15 s (10% capped at 0.15), the in sound at 1.2
            // s and, from empty, the rack at 1.7 s.
            float range = 22f;
            I.Play(SoundBank.ReloadOut(g), at, 0.6f, range, SoundCat.None, 1f, 0.03f, Mathf.Min(0.15f, seconds * 0.1f), tag: "reload out " + g);
            I.Play(SoundBank.ReloadIn(g), at, 0.65f, range, SoundCat.None, 1f, 0.03f, seconds * 0.6f, tag: "reload in " + g);
            if (fromEmpty) I.Play(SoundBank.Rack(g), at, 0.6f, range, SoundCat.None, 1f, 0.03f, seconds * 0.85f, tag: "rack " + g);
        }

        public static void Swing(ItemId item)
        {
            if (I == null) return;
            // A hammer or empty hand swings pitched up.
            float pitch = item == ItemId.Hammer || item == ItemId.None ? 1.15f : 1f;
            I.Play("swing", null, 0.3f, 1f, SoundCat.None, pitch, 0.08f);
        }

        public static void OwnHit(Vector3 at, string material)
        {
            if (I == null) return;
            // Lets OnFx skip the replicated copy of this blow for one second.
            I._ownHitAt = Time.time;
            I.Play(material, at, 0.8f, 60f, tag: "own blow");
        }

        public static void TreeLanded(Vector3 at)
        {
            // One thud per 1.5 s across all trees.
            if (I == null || Time.time - I._treeLandAt < 1.5f) return;
            I._treeLandAt = Time.time;
            I.Play("tree_thud", at, 1f, 110f, SoundCat.Gather, 1f, 0.05f);
        }

        public static void Keypad(int kind)
        {
            if (I == null) return;
            // 2 → bad beep, 1 → ok beep, anything else → plain beep with slight jitter.
            string g = kind == 2 ? "beep_bad" : kind == 1 ? "beep_ok" : "beep";
            I.Play(g, null, 0.45f, 1f, SoundCat.None, 1f, kind == 0 ? 0.04f : 0f);
        }

        public static void Craft() => Ui("craft_done", 0.4f);

        void OnFx(FxKind kind, float x, float y, float z, int source)
        {
            var at = new Vector3(x, y, z);
            bool own = source == _c.MyId;
            bool guard = GuardView.IsGuard(source);
            if (kind == FxKind.TurretAlert)
            {
                Play("beep", at, 0.9f, 35, pitch: 1.35f, pitchJitter: 0f, tag: "turret beep");
                // The second beep follows 0.16 s after the first.
                Play("beep", at, 0.9f, 35, pitch: 1.35f, pitchJitter: 0f, delay: 0.16f, tag: "turret beep 2");
            }
            else if (kind == FxKind.Shot)
            {
                if (!ShotSounds.EchoSounds(kind, own, ItemId.None)) return;
                // The gun is taken from what the source player holds. Guards and turret sources
                // override it, and an unknown source stays None.
                ItemId gun = _c.Players.TryGetValue(source, out var sp) ? sp.Held : ItemId.None;
                if (guard) gun = ItemId.AssaultRifle;
                if (TurretRules.IsTurretSource(source)) gun = ItemId.MachineGun;   // the emplacement's own MachineGun
                string gk = ShotSounds.KeyOf(source, gun);
                bool quiet = SoundBank.Quiet(gk);
                float dist = Vector3.Distance(at, Ear);
                RemoteRounds++;
                // Dip the mix under a nearby gun. Suppressed: no dip
                if (!quiet && dist < 60f) Duck(Mathf.Lerp(0.45f, 0.85f, dist / 60f));
                ShotSounds.Remote(gk, gun, dist, _cues, 420f);
                foreach (var q in _cues)
                {
                    // Casings sound 1.4 m below the shot. Only the far layer leaves a Shot mark,
                    // and only unsuppressed far and report layers use the gunshot falloff.
                    bool far = q.Layer == ShotLayer.Far, casing = q.Layer == ShotLayer.Casing;
                    Vector3 cueAt = casing ? at + Vector3.down * 1.4f : at;
                    Play(q.Group, cueAt, q.Volume, q.Range, far ? SoundCat.Shot : SoundCat.None,
                        q.Pitch, casing ? 0.08f : 0.04f, q.Delay + (casing ? UnityEngine.Random.Range(-0.08f, 0.12f) : 0f), far,
                        CuePriority(q.Layer, false), Tag("", q.Layer, q.Group), !quiet && (far || q.Layer == ShotLayer.Report));
                }
                // A quiet gun still leaves a mark, at three times its real distance within 140 m.
                if (quiet) Marks?.Add(at, SoundCat.Shot, dist * 3f, 140f, 0);
            }
            else if (kind == FxKind.BowShot)
            {
                // The hotbar slot is used unclamped here.
                ItemId held1 = _c.Inv.Slots[_root.HotbarSlot].Item;
                if (!ShotSounds.EchoSounds(kind, own, held1)) return;
                // A remote bow shot from an unknown player is treated as a bow. Anything that is
                // not a bow or crossbow falls back to a low swing.
                ItemId mb1 = own ? held1 : (_c.Players.TryGetValue(source, out var mbP) ? mbP.Held : ItemId.Bow);
                string mb = mb1 == ItemId.Crossbow ? "xbow" : mb1 == ItemId.Bow ? "bow" : null;
                if (mb == null) Play("swing", own ? (Vector3?)null : at, 0.55f, 20, pitch: 0.8f, pitchJitter: 0.08f);
                else Play(SoundBank.Shot(mb), own ? (Vector3?)null : at, own ? 0.85f : 1f, 45, pitch: 1f, pitchJitter: 0.05f,
                    priority: 1.5f, tag: "string " + mb);
                if (!own) Marks?.Add(at, SoundCat.Shot, Vector3.Distance(at, Ear) * 3f, 140f, 0);
            }
            else if (kind == FxKind.ArrowStick) BulletFx(kind, at, 0.6f, 35, "arrow");
            else if (kind == FxKind.Explosion)
            {
                float d = Vector3.Distance(at, Ear);
                // Ducks from 0.25 at the blast to 0.8 at 120 m, held 0.5 s.
                if (d < 120f) Duck(Mathf.Lerp(0.25f, 0.8f, d / 120f), 0.5f);
                Play("explosion", at, 1f, 220f, pitch: 1f, pitchJitter: 0.05f, priority: 3f, tag: "explosion");
                // The far layer is delayed by distance over 343 m/s, the speed of sound, so at 343
                // m it lands a second late.
                Play("explosionfar", at, 1f, 480f, SoundCat.Shot, 1f, 0.05f, d / 343f, true, 3f, "explosion far");
                if (d < 60f) Play("debris", at, 0.8f, 60f, pitch: 1f, pitchJitter: 0.08f, delay: 0.35f, tag: "debris");
            }
            else if (kind == FxKind.HeavyExplosion)
            {
                // Same layering as the rocket, deeper.
                float d = Vector3.Distance(at, Ear);
                // Deeper and longer than a normal explosion: 0.15 at the blast to 0.75 at 160 m,
                // held 0.8 s.
                if (d < 160f) Duck(Mathf.Lerp(0.15f, 0.75f, d / 160f), 0.8f);
                Play("explosion", at, 1f, 280f, pitch: 0.82f, pitchJitter: 0.04f, priority: 3f, tag: "c4 blast");
                Play("explosion", at, 0.7f, 120f, pitch: 0.62f, pitchJitter: 0.04f, delay: 0.03f, priority: 3f, tag: "c4 blast low");
                Play("explosionfar", at, 1f, 500f, SoundCat.Shot, 0.85f, 0.05f, d / 343f, true, 3f, "c4 far");
                if (d < 80f) Play("debris", at, 1f, 80f, pitch: 0.9f, pitchJitter: 0.08f, delay: 0.3f, tag: "c4 debris");
            }
            else if (kind == FxKind.Reload)
            {
                // my own reload is played where it started; the server's repeat of it is not
                if (!own) Reload(guard ? "guard" : SoundBank.GunKey(_c.Players.TryGetValue(source, out var rp) ? rp.Held : ItemId.AssaultRifle), 1.6f, UnityEngine.Random.value < 0.4f, at);
            }
            else if (kind == FxKind.BulletWood) BulletFx(kind, at, 0.75f, 45, "bullet");
            else if (kind == FxKind.BulletStone) BulletFx(kind, at, 0.75f, 45, "bullet");
            else if (kind == FxKind.BulletMetal) BulletFx(kind, at, 0.8f, 55, "bullet");
            else if (kind == FxKind.BulletDirt) BulletFx(kind, at, 0.7f, 40, "bullet");
            else if (kind == FxKind.BulletBody || kind == FxKind.BulletHead) Impact(SurfaceKind.Flesh, at, 0.85f, 40, true, kind == FxKind.BulletHead ? "headshot" : null);
            else if (kind == FxKind.Swing)
            {
                // Your own swing already played through Swing.
                if (!own) Play("swing", at, 0.45f, 18, SoundCat.None, 1, 0.08f);
            }
            else if (kind == FxKind.Upgrade)
            {
                // Grade comes from the nearest structure within 2.5 m, and defaults to wood if
                // none is found.
                var us = StructureNear(at, 2.5f);
                var g = us != null ? us.Grade : BuildGrade.Wood;
                string crunch = g >= BuildGrade.Metal ? "upgrade_metal" : g == BuildGrade.Stone ? "upgrade_stone" : "upgrade_wood";
                // The hammer hit, then the wall getting harder on top of it.
                Play("build", at, 0.8f, 70, own ? SoundCat.None : SoundCat.Build);
                Play(crunch, at, 0.9f, 70, SoundCat.None, 1f, 0.05f, 0.18f);
            }
            else if (kind == FxKind.Heal) Play("heal", own ? (Vector3?)null : at, 0.5f, 15, SoundCat.None);
            else if (kind == FxKind.Drink) Play("drink", own ? (Vector3?)null : at, 0.55f, 15, SoundCat.None);
            else if (kind == FxKind.AnimalAttack) AnimalVoice(source, at, true);
            else
            {
                // My own blows already played at press time; the replicated echo within a second is skipped.
                if (own && Time.time - _ownHitAt < 1f) return;
                // Other people's blows leave a Gather mark; yours leave none.
                SoundCat mark = own ? SoundCat.None : SoundCat.Gather;
                switch (kind)
                {
                    case FxKind.HitNode:
                    {
                        // The nearest node within 3 m decides the sound. With no node found it
                        // falls back to the rock sound.
                        var k = NodeNear(at, 3f);
                        Play(k == NodeKind.Tree || k == NodeKind.Bush ? ChopTree : MineRock, at, 0.85f, 70, mark, tag: "blow node");
                        break;
                    }
                    case FxKind.HitStructure:
                        // The hit time and place are stored so OnStructureRemoved can tell a
                        // destruction from a despawn.
                        Play(StructureMaterial(StructureNear(at, 3f)), at, 0.85f, 75,
                            own ? SoundCat.None : SoundCat.Build, tag: "blow structure"); _lastStructHit = Time.time; _lastStructHitAt = at;
                        break;
                    case FxKind.HitPlayer:
                    case FxKind.HitAnimal:
                        Play("melee_flesh", at, 0.8f, 35, tag: "blow flesh"); break;
                    case FxKind.Harvest:
                        Play("skin", at, 0.8f, 30, pitchJitter: 0.05f, tag: "harvest"); break;
                }
            }
        }

        // A hit is heard as the surface it landed on, with an occasional ricochet for bullets.
        void Impact(SurfaceKind m, Vector3 at, float volume, float range, bool bullet, string tag = null)
        {
            // Ricochets play for bullets only, 35% of the time, at 0.8 volume and 1.4× range, when
            // the surface has one.
            string g = SoundBank.Bullet(m);
            Play(g, at, volume, range, pitch: 1f, delay: 0f, priority: 1.2f, tag: (tag ?? (bullet ? "bullet" : "hit")) + " " + SoundBank.Name(m));
            string ric = SoundBank.Ricochet(m);
            if (bullet && ric != null && UnityEngine.Random.value < 0.35f) Play(ric, at, volume * 0.8f, range * 1.4f, pitch: 1f, pitchJitter: 0.08f, delay: 0.02f, priority: 1.1f, tag: "ricochet " + SoundBank.Name(m));
        }

        // Where a shot lands decides what it sounded like.
        void BulletFx(FxKind kind, Vector3 at, float volume, float range, string tag = null)
        {
            // `at` is passed by reference, so the impact plays wherever Resolve leaves it. Arrows
            // never ricochet.
            var imp = ImpactSurfaces.Resolve(_c, _v.GroundCover, kind, ref at, Vector3.down, out _);
            Impact(imp, at, volume, range, kind != FxKind.ArrowStick, tag);
        }

        // A swing or a shot is heard as what it hit. Match it by position rather than threading an id through every Fx site.
        NodeKind? NodeNear(Vector3 at, float r)
        {
            // Compares horizontal distance only; the closest node strictly inside r wins,
            // otherwise null.
            NodeKind? best = null; float bd = r * r;
            foreach (var n in _c.Nodes.Values)
            {
                float dx = n.X - at.x, dz = n.Z - at.z, d = dx * dx + dz * dz;
                if (d < bd) { bd = d; best = n.Kind; }
            }
            return best;
        }

        Structure StructureNear(Vector3 at, float r)
        {
            // Like NodeNear, but a structure must also be within 4 m vertically.
            Structure best = null; float bd = r * r;
            foreach (var s in _c.Structures.All.Values)
            {
                float dx = s.X - at.x, dz = s.Z - at.z, d = dx * dx + dz * dz;
                if (d < bd && Mathf.Abs(s.Y - at.y) < 4f) { bd = d; best = s; }
            }
            return best;
        }

        public static string StructureMaterial(Structure s)
        {
            // A missing structure sounds like wood.
            if (s == null) return "melee_wood";
            switch (s.Kind)
            {
                case StructureKind.Barrel: case StructureKind.Recycler: case StructureKind.FuelBarrel: case StructureKind.ScrapDrum:
                case StructureKind.ScrapSheets: case StructureKind.WreckCar: case StructureKind.WreckDoorL: case StructureKind.WreckDoorR:
                case StructureKind.WreckHood: case StructureKind.WreckTrunk: case StructureKind.WreckDoorRL: case StructureKind.WreckDoorRR:
                case StructureKind.WreckStash: case StructureKind.MetalDoor: case StructureKind.ArmoredDoor: case StructureKind.GarageDoor:
                case StructureKind.DoubleMetalDoor: case StructureKind.WindowBars: case StructureKind.Embrasure:
                    return "melee_metal";
                case StructureKind.Furnace:
                    return "melee_stone";
                default:
                    // Ungraded kinds not listed above sound like wood; graded ones follow their
                    // grade.
                    if (!StructureDefs.IsGraded(s.Kind)) return "melee_wood";
                    return s.Grade >= BuildGrade.Metal ? "melee_metal" : s.Grade == BuildGrade.Stone ? "melee_stone" : "melee_wood";
            }
        }

        // What a melee blow against a solid sounds like.
        public static string SolidMaterial(GameClient c, Solid s)
        {
            // With no solid the blow sounds like rock.
            if (s == null) return MineRock;
            switch (s.Kind)
            {
                case SolidKind.Node:
                    return c.Nodes.TryGetValue(s.EntityId, out var node) && (node.Kind == NodeKind.Tree || node.Kind == NodeKind.Bush) ? ChopTree : MineRock;
                case SolidKind.Structure:
                    return StructureMaterial(c.Structures.All.TryGetValue(s.EntityId, out var st) ? st : null);
                case SolidKind.Vehicle:
                    return "melee_metal";
                case SolidKind.Animal:
                    return "melee_flesh";
                default:
                    var m = SurfaceOf(s);
                    return m == "wood" ? "melee_wood" : m == "metal" ? "melee_metal" : "melee_stone";
            }
        }

        /// <summary>
        /// Snapshot of a structure's last state. Heat holds its Lock byte.
        /// </summary>
        struct Known { public StructureKind Kind; public Vector3 Pos; public bool Open; public byte Heat; }
        readonly Dictionary<int, Known> _known = new Dictionary<int, Known>();

        void Remember(Structure s) { _known[s.Id] = new Known { Kind = s.Kind, Pos = new Vector3(s.X, s.Y, s.Z), Open = s.Open, Heat = s.Lock }; }
        void OnStructureAdded(Structure s)
        {
            Remember(s);
            var at = new Vector3(s.X, s.Y + 0.5f, s.Z);
            // Placing a buildable, door or container plays two build knocks 0.22 s apart. Your own
            // placement leaves no mark.
            if (StructureDefs.IsGraded(s.Kind) || StructureDefs.IsDoor(s.Kind) || StructureDefs.IsCraftDeployable(s.Kind)
                || s.Kind == StructureKind.Box || s.Kind == StructureKind.Cupboard || s.Kind == StructureKind.Bag)
            { bool own = s.Owner == _c.MyId; Play("build", at, 0.8f, 70, own ? SoundCat.None : SoundCat.Build); Play("build", at, 0.6f, 70, pitch: 1.05f, pitchJitter: 0.05f, delay: 0.22f); }
        }
        void OnStructureRemoved(int id)
        {
            if (!_known.TryGetValue(id, out var k)) return;
            _known.Remove(id);
            // 16 is 4 m squared. Every kind except barrels needs a structure hit within 4 m in the
            // last 1.2 s. Barrels also sound when they vanish within 40 m of the ear.
            bool nearHit = Time.time - _lastStructHit < 1.2f && (k.Pos - _lastStructHitAt).sqrMagnitude < 16f;
            bool nearAny = Time.time - _lastStructHit < 1.2f;
            if (!nearHit && !nearAny && k.Kind != StructureKind.Barrel && k.Kind != StructureKind.FuelBarrel) return;
            if (k.Kind == StructureKind.Barrel || k.Kind == StructureKind.FuelBarrel) { if (nearHit || Vector3.Distance(k.Pos, Ear) < 40f) Play("barrel_break", k.Pos, 1f, 60, SoundCat.Gather); }
            else if (nearHit && Loot.IsCrate(k.Kind)) Play("crate_break", k.Pos, 0.9f, 55, SoundCat.Gather);
            else if (nearHit && StructureDefs.IsGraded(k.Kind)) Play("demolish", k.Pos, 1f, 90, SoundCat.Build);
        }
        void OnStructureChanged(Structure s)
        {
            // An unknown id yields a default snapshot whose Kind is None, which blocks both
            // branches below.
            _known.TryGetValue(s.Id, out var was); bool wasOpen = was.Open; byte wasHeat = was.Heat;
            Remember(s);
            // A known smelter going from open to closed while its Lock byte turns 100 from
            // something else plays a break burst instead of the usual open/close sound.
            if (s.Kind == StructureKind.Smelter && was.Kind != StructureKind.None && wasOpen && !s.Open && s.Lock == 100 && wasHeat != 100)
            {
                var xy = new Vector3(s.X, s.Y + 1f, s.Z);
                Play("crate_break", xy, 1f, 80, SoundCat.Gather);
                Play("unlock", xy, 0.9f, 40, pitch: 0.7f, pitchJitter: 0.04f, delay: 0.05f);
                Play("debris", xy, 0.8f, 60, pitch: 0.9f, pitchJitter: 0.05f, delay: 0.12f);
                return;
            }
            // Only an open/close flip of a known structure continues.
            if (wasOpen == s.Open || was.Kind == StructureKind.None) return;
            var at = new Vector3(s.X, s.Y + 1f, s.Z);
            if (StructureDefs.IsDoor(s.Kind))
            { bool metal = s.Kind != StructureKind.Door; Play((metal ? "mdoor_" : "door_") + (s.Open ? "open" : "close"), at, 0.8f, 35); }
            else if (Crafting.IsOven(s.Kind) && s.Open) Play("build", at, 0.3f, 15, pitch: 1.4f);
            else if (s.Kind == StructureKind.Box && s.Open) Play("door_open", new Vector3(s.X, s.Y + 0.4f, s.Z), 0.45f, 16, pitch: 1.7f, pitchJitter: 0.08f);
            else if (s.Kind == StructureKind.LargeBox && s.Open) { var bp = new Vector3(s.X, s.Y + 0.6f, s.Z); Play("unlock", bp, 0.6f, 18, pitch: 1.1f, pitchJitter: 0.05f); Play("mdoor_open", bp, 0.35f, 18, pitch: 1.8f, delay: 0.1f); }
            else if (s.Kind == StructureKind.Smelter && s.Open) Play("engine_start", new Vector3(s.X, s.Y + 1.2f, s.Z), 0.8f, 60, pitch: 0.6f);
            else if (Wrecks.IsPart(s.Kind)) Play("car_door", at, 0.6f, 25);
        }
        void OnDoorLock(int door, byte flags, float lockout)
        {
            if (!_c.Structures.All.TryGetValue(door, out var s)) return;
            var at = new Vector3(s.X, s.Y + 1.2f, s.Z);
            // Flag bit 8 or 16 gives the bad beep. Bit 32 with the door's low Lock bit set gives
            // an ok beep followed by an unlock.
            if ((flags & 24) != 0) Play("beep_bad", at, 0.5f, 12);
            else if ((flags & 32) != 0 && (s.Lock & 1) != 0) { Play("beep_ok", at, 0.5f, 12); Play("unlock", at, 0.6f, 15, pitch: 1f, pitchJitter: 0.04f, delay: 0.15f); }
        }

        void OnNodeChanged(int id, bool alive)
        {
            // Only deaths make sound, and the node must still be listed to be located.
            if (alive || !_c.Nodes.TryGetValue(id, out var n)) return;
            var at = new Vector3(n.X, n.Y + 1, n.Z);
            // Tree falls: a crack, then a creak 3 m higher 0.35 s later.
            if (n.Kind == NodeKind.Tree) { Play("tree_crack", at, 0.9f, 90, SoundCat.Gather); Play("tree_creak", at + Vector3.up * 3, 0.7f, 80, pitch: 0.8f, pitchJitter: 0.08f, delay: 0.35f); }
            else if (n.Kind == NodeKind.Bush) Play(ChopTree, at, 0.5f, 30, pitch: 1.3f);
            else Play("rock_break", at, 1f, 90, SoundCat.Gather);
        }
        void OnNodeLayer(int id, byte layer)
        {
            // Layer 0 is silent.
            if (layer == 0 || !_c.Nodes.TryGetValue(id, out var n)) return;
            var at = new Vector3(n.X, n.Y + 1.5f, n.Z);
            Play("rock_break", at, 0.7f, 70, SoundCat.Gather, 1.15f);
        }

        float _pickupAt = -10f;
        void OnGained(ItemId item, int count, bool bonus)
        {
            if (Time.time - _pickupAt < 0.25f) return;   // a harvest tick that paid out several stacks at once is still one sound
            _pickupAt = Time.time;
            Ui("pickup", 0.25f);
        }

        // --- listener and footsteps -----------------------------------------------------------
        sealed class Walker { public Vector3 Last; public bool Has; public float Dist, Air; public float FallSpeed; public float Vy; public float LastY; public bool Swim; public double Seen; public bool Grounded = true; }
        /// <summary>
        /// Players keyed by id; animals keyed by -id - 1, which is negative for any non-negative
        /// id.
        /// </summary>
        readonly Dictionary<int, Walker> _walkers = new Dictionary<int, Walker>();
        readonly List<int> _walkerGone = new List<int>();
        readonly Dictionary<int, AnimalState> _animalState = new Dictionary<int, AnimalState>();
        readonly Dictionary<int, float> _nextCall = new Dictionary<int, float>();
        readonly Dictionary<int, float> _nextRadio = new Dictionary<int, float>();
        Walker _me = new Walker();
        float _hurtAt = -10f;
        readonly Dictionary<int, float> _hurtAnimal = new Dictionary<int, float>();

        /// <summary>
        /// dt is capped at 0.1 s, so a stall does not jump fades or ducks.
        /// </summary>
        void Update()
        {
            if (_c == null || _v == null || _c.State != ClientState.InWorld) return;
            float dt = Mathf.Min(Time.deltaTime, 0.1f);
            AudioListener.volume = Settings.MasterVolume;
            // Eases the camera filter toward 700 Hz underwater and 22 kHz otherwise, at a rate of
            // 8 per second.
            if (_muffle != null) _muffle.cutoffFrequency = Mathf.Lerp(_muffle.cutoffFrequency, _v.Underwater ? 700f : 22000f, Mathf.Clamp01(dt * 8f));
            UpdateMe(dt);
            UpdateDraw();
            bool inv = _root.InventoryOpen || _c.OpenContainer != null;
            // The UI open/close sound plays only on a change of state.
            if (inv != _invWas) Ui(inv ? "ui_open" : "ui_close", 0.3f);
            _invWas = inv;
            // A shrinking craft queue means an item finished.
            if (_c.CraftQueued < _craftWas) Craft();
            _craftWas = _c.CraftQueued;
            double now = Time.timeAsDouble;
            // Seated players are skipped; vehicle sounds cover them.
            foreach (var kv in _c.Players) { var p = kv.Value; if (p.Id != _c.MyId && p.Visible && !p.Dead && !Seated(p.Id)) Walk(p.Id, p, now, ThreatMarks.StepMarked(_c.MyId, p.Id, p.Bot, false)); }
            foreach (var kv in _c.Guards) { var p = kv.Value.Body; if (!p.Visible || kv.Value.State == GuardState.Dead) continue; Walk(p.Id, p, now, ThreatMarks.StepMarked(_c.MyId, p.Id, false, true)); Radio(kv.Value, new Vector3(p.X, p.Y + 1.6f, p.Z)); }
            _walkerGone.Clear();
            // Walkers not updated for 2 s are dropped, so a player who returns starts fresh.
            foreach (var kv in _walkers) if (now - kv.Value.Seen > 2.0) _walkerGone.Add(kv.Key);
            foreach (var k in _walkerGone) _walkers.Remove(k);
            UpdateAnimals(now);
            UpdateVehicles();
            UpdateFurnaces();
            UpdateDuck(dt);
            UpdateLoops(dt);
            UpdateAmbience(dt);
        }

        /// <summary>
        /// Scans every seat of every vehicle.
        /// </summary>
        bool Seated(int id) { foreach (var v in _c.Vehicles.Values) if (v.Seats != null) foreach (int s in v.Seats) if (s == id) return true; return false; }

        void UpdateMe(float dt)
        {
            var ms = _c.Motor; var at = new Vector3(_c.RenderX, _c.RenderY, _c.RenderZ);
            float hp = _c.Hp;
            // Death plays once, on the transition. Hurt needs a drop of more than 2 hp since last
            // frame and at most one per 0.5 s.
            if (_c.Dead && !_wasDead) Play("death", null, 0.7f, 1f, pitch: 1f, pitchJitter: 0.03f);
            else if (!_c.Dead && hp < _lastHp - 2f && Time.time - _hurtAt > 0.5f) { _hurtAt = Time.time; Play("hurt", null, 0.55f, 1f, pitch: 1f, pitchJitter: 0.05f); }
            _wasDead = _c.Dead;
            _lastHp = hp;
            // Clearing Has makes the next frame out of death or a vehicle re-seed the position
            // instead of reading a huge step.
            if (_c.Dead || _c.InVehicle) { _me.Has = false; return; }
            var w = _me;
            // The first frame only records the position.
            if (!w.Has) { w.Last = at; w.Has = true; w.Grounded = ms.Grounded; w.Swim = ms.Swimming; return; }
            var step = at - w.Last; w.Last = at;
            float speed = new Vector2(step.x, step.z).magnitude;
            // A horizontal move over 3 m in one frame is not counted.
            if (speed > 3f) return;   // respawns and teleports are not footsteps
            float mps = speed / Mathf.Max(dt, 0.0001f);
            if (ms.Swimming)
            {
                // Entering water after falling faster than 3 m/s splashes; strokes play every 1.6
                // m swum.
                if (!w.Swim && w.FallSpeed > 3f) Play("splash", null, 0.6f, 1f);
                w.Dist += speed;
                if (w.Dist > 1.6f) { w.Dist = 0; Play("swim", null, 0.3f, 1f, pitchJitter: 0.1f); }
            }
            else if (ms.Grounded)
            {
                if (!w.Grounded)
                {
                    // A landing above 3.5 m/s scales with fall speed: 4.5 m/s gives 0.35, 9 m/s or
                    // more gives 0.7.
                    if (w.FallSpeed > 3.5f) { Play("land", null, Mathf.Clamp01(w.FallSpeed / 9f) * 0.7f, 1f, pitch: 1f, pitchJitter: 0.06f); Step(at, null, 0.5f, 1f, SoundCat.None); }
                    // Starting at 0.4 m makes the first step after landing come sooner.
                    w.Dist = 0.4f;
                }
                w.Dist += speed;
                float stride = Stride(mps);
                // A step needs a full stride and more than 0.6 m/s. Volume is 0.12 crouched, 0.38
                // above 5 m/s, 0.26 otherwise.
                if (w.Dist >= stride && mps > 0.6f) { w.Dist = 0; float vol = ms.Crouched ? 0.12f : mps > 5 ? 0.38f : 0.26f; Step(at, null, vol, 1f, SoundCat.None); }
                w.FallSpeed = 0;
            }
            else
            {
                // Leaving the ground with upward speed above 2 m/s plays a jump.
                if (w.Grounded && ms.VelY > 2f) Play("jump", null, 0.3f, 1f, pitch: 1f, pitchJitter: 0.08f);
                w.FallSpeed = Mathf.Max(w.FallSpeed, -ms.VelY);
            }
            w.Grounded = ms.Grounded;
            w.Swim = ms.Swimming;
        }

        // Stride scales with speed: a fixed step distance outruns itself at sprint.
        static float Stride(float speed) => Mathf.Clamp(0.6f + speed * 0.16f, 0.8f, 1.9f);

        /// <summary>How far away a step can be heard. A sprinter carries further than a walker, a croucher hardly at all.</summary>
        public static float StepRange(float speed, bool crouched) { return crouched ? 7f : speed > 5f ? 42f : 26f; }

        // A remote player walking: position is all we have, so speed, stride and then footfall are all derived from that
        // position. Stride scales with speed the same way your own feet do, so a sprint sounds like a sprint
        void Walk(int id, RemotePlayer p, double now, bool marked)
        {
            // Speed is taken from one frame's movement, so it depends on how often remote
            // positions change.
            if (!_walkers.TryGetValue(id, out var w)) _walkers[id] = w = new Walker();
            var at = new Vector3(p.X, p.Y, p.Z);
            float dt = Mathf.Max(Time.deltaTime, 0.0001f);
            w.Seen = now;
            SoundCat mark = marked ? SoundCat.Step : SoundCat.None;
            if (!w.Has) { w.Last = at; w.LastY = p.Y; w.Has = true; w.Swim = p.Swimming; return; }
            var step = at - w.Last; w.Last = at;
            float d = new Vector2(step.x, step.z).magnitude;
            // More than 4 m in one frame is not counted.
            if (d > 4f) return;   // respawns and bot teleports are not footsteps
            float speed = d / dt;
            float vy = (p.Y - w.LastY) / dt; w.LastY = p.Y;
            // Beyond 60 m the position is still tracked but nothing plays.
            if ((at - Ear).sqrMagnitude > 60f * 60f) return;
            if (p.Swimming)
            { w.Dist += d; if (w.Dist > 1.6f) { w.Dist = 0; Play("swim", at, 0.5f, 22, mark, 1f, 0.1f); } w.Swim = true; w.Grounded = false; w.FallSpeed = 0; return; }
            w.Swim = false;
            // Grounded is derived from the ground height under them; it is not sent.
            float ground = _c.World.GroundHeight(p.X, p.Z, p.Y + 0.4f);
            // Within 0.25 m above the ground counts as standing.
            bool g = (p.Y - ground) < 0.25f;
            if (g)
            {
                if (!w.Grounded && w.FallSpeed > 3.5f) { Play("land", at, 0.7f, 30, mark, pitchJitter: 0.06f); w.Dist = 0.4f; }
                w.FallSpeed = 0; w.Dist += d;
                if (w.Dist >= Stride(speed) && speed > 0.6f)
                {
                    w.Dist = 0;
                    float hearAt = StepRange(speed, p.Crouched);
                    // Range comes from StepRange, so a crouched step is heard within 7 m, a walk
                    // within 26 m and a sprint within 42 m.
                    float vol = p.Crouched ? 0.4f : speed > 5 ? 1f : 0.75f;  // crouched steps don't carry anywhere like as far
                    Step(at, at, vol, hearAt, mark);
                }
            }
            else
            {
                if (w.Grounded && vy > 2.5f) Play("jump", at, 0.5f, 20, mark, pitchJitter: 0.08f);
                w.FallSpeed = Mathf.Max(w.FallSpeed, -vy);
            }
            w.Grounded = g;
        }

        // A walker's feet: what they are standing on, at their position, not ours.
        void Step(Vector3 feet, Vector3? at, float volume, float range, SoundCat mark)
        {
            var m = SurfaceAt(feet);
            // A null position plays the step non-positionally (your own feet); only those are
            // tagged.
            Play("step_" + m, at, volume, range, mark, pitchJitter: 0.07f, tag: at.HasValue ? null : "my step " + m);
        }

        // What is under a pair of feet: a solid if the short ray down finds one, else water, else the ground cover.
        public string SurfaceAt(Vector3 feet)
        {
            // The ray starts 0.35 m above the feet and runs 0.9 m down, reaching 0.55 m below
            // them.
            if (_c.World.Raycast(feet.x, feet.y + 0.35f, feet.z, 0, -1, 0, 0.9f, out var down, false, false) && down.Solid != null)
            {
                var s = down.Solid;
                switch (s.Kind)
                {
                    case SolidKind.Animal:
                        break;   // the beast itself is not the ground
                    case SolidKind.Structure:
                        if (_c.Structures.All.TryGetValue(s.EntityId, out var st))
                        { if (!StructureDefs.IsGraded(st.Kind)) return st.Kind == StructureKind.Barrel || st.Kind == StructureKind.FuelBarrel ? "metal" : "wood"; return st.Grade >= BuildGrade.Metal ? "metal" : st.Grade == BuildGrade.Stone ? "stone" : "wood"; }
                        return "wood";
                    case SolidKind.Node: return "stone";
                    case SolidKind.Vehicle: return "metal";
                    default:
                        return SurfaceOf(s);
                }
            }
            // Feet less than 0.15 m above the water surface count as wading.
            float lvl = GaldaLix.Shared.Swim.SurfaceAt(_c.Field, feet.x, feet.z);
            if (feet.y < lvl + 0.15f) return "water";
            return GroundCover(feet);
        }

        string GroundCover(Vector3 feet) => SoundBank.Name(ImpactSurfaces.GroundAt(_v.GroundCover, feet.x, feet.z));

        // What a monument piece or a prop is made of; anything else answers stone.
        static string SurfaceOf(Solid s)
        {
            // Uses the ordering of MonMat: values from Cladding to Glass are metal, wood and
            // cardboard are wood, and everything else is stone.
            if (s.Kind == SolidKind.Monument)
            {
                var mm = (MonMat)s.Tag;
                if (mm == MonMat.Wood || mm == MonMat.Cardboard) return "wood";
                if (mm >= MonMat.Cladding && mm <= MonMat.Glass) return "metal";
                if (mm <= MonMat.Asphalt || mm == MonMat.Plaster) return "stone";
                return "stone";
            }
            if (s.Kind == SolidKind.Prop)
                switch ((PropMat)s.Tag)
                {
                    case PropMat.Planks: case PropMat.DarkPlanks: case PropMat.Log: return "wood";
                    case PropMat.Corrugated: case PropMat.RustSheet: case PropMat.ContainerRed: case PropMat.ContainerBlue: case PropMat.ContainerGreen: return "metal";
                    default: return "stone";
                }
            return "stone";
        }

        // --- other living things ---------------------------------------------------------------

        void UpdateAnimals(double now)
        {
            // The previous state is stored before any early exit, so the next frame compares
            // against this one.
            foreach (var p in _c.Animals.Values)
            {
                if (!p.Visible) continue;
                var at = new Vector3(p.X, p.Y, p.Z);
                _animalState.TryGetValue(p.Id, out var prevSt);
                bool was = _animalState.ContainsKey(p.Id);
                _animalState[p.Id] = p.State;
                if (p.Dead)
                {
                    // The death cry plays only on the frame an already-tracked animal turns Dead.
                    if (was && prevSt != AnimalState.Dead) Play("animal_hurt", at + Vector3.up, 0.9f, 50, pitch: PitchOf(p.Kind) * 0.8f);
                    continue;
                }
                // Flag bit 4 plays a hurt cry, at most once per 0.6 s per animal.
                if ((p.Flags & 4) != 0 && Time.time - HurtAt(p.Id) > 0.6f) { _hurtAnimal[p.Id] = Time.time; Play("animal_hurt", at + Vector3.up, 0.9f, 50, pitch: PitchOf(p.Kind)); }
                if (was && prevSt != p.State)
                {
                    // Entering Alert, Chase or Flee voices the animal, with Chase counting as
                    // angry.
                    if (p.State == AnimalState.Alert || p.State == AnimalState.Chase || p.State == AnimalState.Flee)
                        if (p.State != AnimalState.Flee || p.Kind == AnimalKind.Deer)   // only a deer is heard startling
                            AnimalVoice(p.Id, at + Vector3.up, p.State == AnimalState.Chase);
                }
                // an idle animal now and then makes its kind of noise; wolves mostly by night
                if (!_nextCall.TryGetValue(p.Id, out float next)) _nextCall[p.Id] = next = Time.time + UnityEngine.Random.Range(4f, 25f);
                // The first idle call comes after 4–25 s, later ones every 12–40 s. By day a wolf
                // calls on only a quarter of those chances.
                if (Time.time > next)
                {
                    _nextCall[p.Id] = Time.time + UnityEngine.Random.Range(12f, 40f);
                    bool night = GaldaLix.Shared.Animals.IsNight(_c.DayTime);
                    if (p.Kind != AnimalKind.Wolf || night || UnityEngine.Random.value < 0.25f) AnimalVoice(p.Id, at + Vector3.up, false, true);
                }
                // Their treads: a bear is heavy, the rest are light.
                if (!_walkers.TryGetValue(-p.Id - 1, out var w)) _walkers[-p.Id - 1] = w = new Walker();
                w.Seen = now;
                // The first sighting only records the position.
                if (!w.Has) { w.Last = at; w.Has = true; continue; }
                float dd = new Vector2(at.x - w.Last.x, at.z - w.Last.z).magnitude; w.Last = at;
                if (dd > 4) continue;   // warped
                float mps = dd / Mathf.Max(Time.deltaTime, 0.0001f);
                w.Dist += dd;
                // A bear strides a fixed 1.4 m. Others stride 1.1 m plus 0.08 m per m/s, so 5 m/s
                // gives 1.5 m. Steps need more than 1.2 m/s.
                float stride = p.Kind == AnimalKind.Bear ? 1.4f : 1.1f + mps * 0.08f;
                if (w.Dist > stride && mps > 1.2f)
                {
                    w.Dist = 0;
                    Play("step_" + SurfaceAt(at), at, p.Kind == AnimalKind.Bear ? 0.9f : 0.6f, mps > 5f ? 32 : 16, SoundCat.None,
                        p.Kind == AnimalKind.Bear ? 0.75f : 1.1f, 0.1f);
                }
            }
        }
        float HurtAt(int id) => _hurtAnimal.TryGetValue(id, out float t) ? t : -10f;

        static float PitchOf(AnimalKind k) { switch (k) { case AnimalKind.Deer: return 1.35f; case AnimalKind.Wolf: return 1.1f; case AnimalKind.Boar: return 1f; default: return 0.7f; } }

        void AnimalVoice(int id, Vector3 at, bool angry, bool idle = false)
        {
            if (!_c.Animals.TryGetValue(id, out var k)) return;
            // A zero position means "at the animal", one metre up.
            if (at == Vector3.zero) at = new Vector3(k.X, k.Y + 1, k.Z);
            var cat = SoundCat.None;
            switch (k.Kind)
            {
                case AnimalKind.Deer: Play(idle || UnityEngine.Random.value < 0.5f ? "deer_call" : "deer_snort", at, 0.7f, 60, cat); break;
                case AnimalKind.Boar: Play("boar", at, angry ? 1f : 0.7f, 50, cat, angry ? 0.9f : 1f, 0.1f); break;
                // A pack's howl carries; a snarl does not.
                case AnimalKind.Wolf:
                    if (idle) Play("wolf_howl", at, 1f, 260, cat, 1f, 0.06f);
                    else Play("wolf_growl", at, angry ? 1f : 0.8f, 60, cat, pitch: 1f, pitchJitter: 0.08f);
                    break;
                // Angry bears always roar; calm ones roar 40% of the time and otherwise growl.
                case AnimalKind.Bear: Play(angry || UnityEngine.Random.value < 0.4f ? "bear" : "bear_growl", at, 1f, 90, cat, 0.95f, 0.06f); break;
            }
        }

        // A guard talking on their radio; more often while they're fighting.
        void Radio(RemoteGuard g, Vector3 at)
        {
            // Guards beyond 45 m neither talk nor advance their timer.
            if ((at - Ear).sqrMagnitude > 45f * 45f) return;
            if (!_nextRadio.TryGetValue(g.Id, out float n)) _nextRadio[g.Id] = n = Time.time + UnityEngine.Random.Range(3f, 20f);
            if (Time.time < n) return;
            bool busy = g.State == GuardState.Combat || g.State == GuardState.Alert;
            // The first call comes after 3–20 s. After that it repeats every 5–10 s in combat or
            // alert, otherwise every 15–40 s.
            _nextRadio[g.Id] = Time.time + (busy ? UnityEngine.Random.Range(5f, 10f) : UnityEngine.Random.Range(15f, 40f));
            Play("radio_static", at, 0.35f, 30, pitchJitter: 0.05f);
            // Static first, then the voice 0.25 s later.
            Play("radio", at, 0.5f, 30, delay: 0.25f);
        }
        void UpdateVehicles()
        {
            foreach (var v in _c.Vehicles.Values)
            {
                if (!v.Visible) continue;
                var s = v.State;
                var at = new Vector3(s.Pos.X, s.Pos.Y + 0.6f, s.Pos.Z);
                // Vehicles beyond 320 m are skipped, and their loops fade out.
                if ((at - Ear).sqrMagnitude > 320f * 320f) continue;
                float spd = Mathf.Sqrt(s.Vel.X * s.Vel.X + s.Vel.Y * s.Vel.Y + s.Vel.Z * s.Vel.Z);
                bool driven = (v.Flags & 8) != 0;
                // Flag bit 8 marks a driven vehicle. A change plays a door sound, plus engine
                // start or stop for cars.
                if (driven != _driven.Contains(v.Id))
                {
                    if (driven) _driven.Add(v.Id); else _driven.Remove(v.Id);
                    if (VehicleDefs.IsCar(v.Kind))
                        Play(driven ? "engine_start" : "engine_stop", at, 0.8f, 60, pitch: v.Kind == VehicleKind.Truck ? 0.85f : 1f, pitchJitter: 0.03f);
                    Play("car_door", at, 0.6f, 25, pitch: v.Kind == VehicleKind.Minicopter ? 1.15f : 1f);
                }
                bool mine = v.Id == _c.MyVehicleId;
                if (v.Kind == VehicleKind.Minicopter)
                {
                    float r = Mathf.Clamp01(s.Rotor);
                    // The rotor loop runs once Rotor reaches 0.02. Volume goes from 0.15 to 1 and
                    // pitch rises with rotor and speed.
                    if (r >= 0.02f) { Keep(v.Id, "rotor_loop", at + Vector3.up, Mathf.Lerp(0.15f, 1f, r), Mathf.Lerp(0.45f, 1.05f, r) + spd * 0.004f, 300); if (!mine) Marks?.Add(at, SoundCat.Vehicle, Vector3.Distance(at, Ear), 300, v.Id); }
                }
                else if (driven || spd >= 0.5f)
                {
                    float rev = Mathf.Clamp01(s.Rotor);
                    // Driven at 10 m/s with rev 0.5, load is 0.4 + 0.175 = 0.575.
                    float load = driven ? Mathf.Clamp01(spd / 20f * 0.8f + rev * 0.35f) : Mathf.Clamp01(spd / 20f) * 0.5f;
                    // The idle loop fades out as the throttle opens.
                    float idle = driven ? Mathf.Lerp(0.55f, 0.05f, Mathf.Clamp01(load * 2.2f)) : 0f;
                    // The same example gives (0.3 + 0.6·0.92)·0.9 ≈ 0.77. A coasting, undriven car
                    // plays at 0.2 scaled by rev.
                    float drive = (driven ? 0.30f + 0.6f * Mathf.Clamp01(load * 1.6f) : 0.2f) * (0.8f + 0.2f * rev);
                    if (idle > 0.01f) Keep(v.Id, "engine_idle", at, idle, 0.9f + load * 0.6f, 90);
                    // The drive loop uses id + 2^41 so it never shares a key with the idle loop.
                    Keep(v.Id + (1L << 41), "engine_drive", at, drive, 0.7f + load * 0.65f, 140);
                    if (!mine) Marks?.Add(at, SoundCat.Vehicle, Vector3.Distance(at, Ear), 140, v.Id);
                }
            }
        }
    }
}
