using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace GaldaLix.Shared
{
    /// <summary>
    /// Distance falloff for gunshots: a gain curve and a low-pass cutoff, each
    /// interpolated on a log-distance table, and the near/far layer share.
    /// </summary>
    public static class ShotFalloff
    {
        public const float NearTo = 12f;
        public const float FarFrom = 140f;
        public const float EdgeFade = 0.08f;

        static float LogLerp(float[] xs, float[] ys, float d)
        {
            if (d <= xs[0]) return ys[0];
            int n = xs.Length;
            if (d >= xs[n - 1])
            {
                float slope = (ys[n - 1] - ys[n - 2]) / MathF.Log(xs[n - 1] / xs[n - 2]);
                return ys[n - 1] + slope * MathF.Log(d / xs[n - 1]);
            }
            for (int i = 0; i < n - 1; i++)
            {
                if (d <= xs[i + 1])
                {
                    float t = MathF.Log(d / xs[i]) / MathF.Log(xs[i + 1] / xs[i]);
                    return ys[i] + (ys[i + 1] - ys[i]) * t;
                }
            }
            return ys[n - 1];
        }

        public static float GainDb(float d) => LogLerp(GainD, GainDbs, Math.Max(0.01f, d));

        public static float Gain(float d) => MathF.Pow(10f, GainDb(d) / 20f);

        /// <summary>The voice falloff: the shot gain curve, faded linearly to 0 over
        /// the last 8% of RANGE.</summary>
        public static float VoiceGain(float d, float range)
        {
            if (d >= range) return 0f;
            float full = range * 0.92f;
            float g = Gain(d);
            if (d > full) g *= 1f - (d - full) / (range - full);
            return g;
        }

        public static float LowPassHz(float d) => LogLerp(CutD, CutHz, Math.Max(0.01f, d));

        /// <summary>Share of the near report layer: 1 inside NearTo, 0 beyond
        /// FarFrom, a smoothstep on log distance between.</summary>
        public static float NearShare(float d)
        {
            if (d <= NearTo) return 1f;
            if (d >= FarFrom) return 0f;
            float t = MathF.Log(d / NearTo) / MathF.Log(FarFrom / NearTo);
            return 1f - t * t * (3f - 2f * t);
        }

        static readonly float[] GainD   = { 1f, 3f, 5f, 10f, 25f, 50f, 100f, 150f, 200f, 300f, 400f, 420f };
        static readonly float[] GainDbs = { 0f, 0f, -1f, -5f, -10.5f, -15f, -20f, -23.5f, -26f, -30f, -33.5f, -34f };
        static readonly float[] CutD    = { 10f, 25f, 50f, 100f, 150f, 300f, 420f };
        static readonly float[] CutHz   = { 22000f, 16000f, 10000f, 6000f, 4200f, 2200f, 1600f };
    }

    /// <summary>
    /// One cue within a shot: a sample the client schedules on a delay, at a
    /// volume and pitch.
    /// </summary>
    public struct ShotCue
    {
        public ShotLayer Layer;
        public string Group;       // sample group name, resolved by the client
        public float Volume;
        public float Delay;        // seconds after the report
        public float Pitch;
        /// <summary>Per-cue falloff radius.</summary>
        public float Range;
        public override string ToString() => $"{Layer}:{Group}@{Delay:0.00}s";
    }

    /// <summary>
    /// The shot sound rules: the sound key per shooter, the layered cues every
    /// report assembles from (report / far / mechanism / bolt / casing), casing
    /// eject timing, and the per-listener distance rules.
    /// </summary>
    public static class ShotSounds
    {
        /// <summary>Mechanism click audibility.</summary>
        public const float MechHear = 12f;
        /// <summary>Casing tinkle audibility.</summary>
        public const float CasingHear = 10f;
        /// <summary>Casing delivery after the report.</summary>
        public const float CasingDelay = 0.5f;

        /// <summary>The shot report's range.</summary>
        public const float ReportRange = 170f;
        /// <summary>A quiet report carries this far.</summary>
        public const float QuietReportRange = 45f;

        /// <summary>Speed of sound for remote cue delivery: every remote cue
        /// rides a delay of dist / SpeedOfSound.</summary>
        public const float SpeedOfSound = 343f;

        public const string Casing = "casing";

        /// <summary>Sound key: turrets carry their mounted gun; the reserved
        /// source block reports as "guard"; everything else is its held weapon,
        /// defaulting to the AR report.</summary>
        public static string KeyOf(int source, ItemId held)
        {
            if (TurretRules.IsTurretSource(source)) return SoundBank.GunKey(ItemId.MachineGun);
            if (source >= 1 << 20) return "guard";
            return Weapons.IsFirearm(held) || held == ItemId.Bow
                ? SoundBank.GunKey(held) : "ar";
        }

        public static bool HasMech(string key)
            => key == "pistol" || key == "smg" || key == "ar" || key == "mg" || key == "guard";

        public static bool BoltAction(string key) => key == "rifle";

        public static bool Ejects(string key) => HasMech(key) || BoltAction(key);

        /// <summary>Casing pitch per gun.</summary>
        static float CasePitch(string key) => key == "pistol" || key == "smg" ? 1.25f
            : key == "rifle" ? 0.9f : 1f;

        /// <summary>The bolt's travel: a slice of the fire cooldown, so the click
        /// lands between successive shots.</summary>
        public static float BoltDelay(ItemId gun)
        {
            var w = Weapons.Get(gun);
            float cd = MathF.Max(0.4f, (w?.Cooldown ?? 1.2f) * 0.88f);
            return cd * 0.35f;
        }

        /// <summary>The shooter's own cues, in order: report, far, mech, bolt,
        /// casing. A quiet gun stops after the report; a bolt gun with no round
        /// left stops before the bolt.</summary>
        public static void Own(ItemId gun, ShotView view, int roundsLeft, List<ShotCue> into)
        {
            into.Clear();
            string key = SoundBank.GunKey(gun);
            bool quiet = SoundBank.Quiet(key);
            into.Add(new ShotCue { Layer = ShotLayer.Report, Group = SoundBank.Shot(key),
                Volume = quiet ? 0.85f : 0.9f, Pitch = 1f, Range = 1f });
            if (quiet) return;
            into.Add(new ShotCue { Layer = ShotLayer.Far, Group = SoundBank.ShotFar(key),
                Volume = 0.28f, Delay = 0.05f, Pitch = 1f, Range = 1f });
            if (HasMech(key))
                into.Add(new ShotCue { Layer = ShotLayer.Mech, Group = SoundBank.Mech(key),
                    Volume = view == ShotView.FirstPerson ? 0.22f : 0.16f, Pitch = 1f, Range = 1f });
            float at = CasingDelay;
            if (BoltAction(key))
            {
                if (roundsLeft <= 0) return;
                float d = BoltDelay(gun);
                into.Add(new ShotCue { Layer = ShotLayer.Bolt, Group = SoundBank.Rack(key),
                    Volume = 0.5f, Delay = d, Pitch = 1.05f, Range = 1f });
                at += d;
            }
            if (Ejects(key))
                into.Add(new ShotCue { Layer = ShotLayer.Casing, Group = Casing,
                    Volume = 0.2f, Delay = at, Pitch = CasePitch(key), Range = 1f });
        }

        /// <summary>A remote listener's cues: a quiet report alone at
        /// QuietReportRange; otherwise the report and far layers split by
        /// ShotFalloff.NearShare, the mechanism and bolt inside MechHear, the
        /// casing inside CasingHear, every cue on a dist / SpeedOfSound delay.</summary>
        public static void Remote(string key, ItemId gun, float dist, List<ShotCue> into,
                                  float hearShotRadius = 420f)
        {
            into.Clear();
            bool quiet = SoundBank.Quiet(key);
            float delay = dist / SpeedOfSound;
            if (quiet)
            {
                into.Add(new ShotCue { Layer = ShotLayer.Report,
                    Group = SoundBank.Shot(key), Volume = 1f, Pitch = 1f,
                    Range = QuietReportRange, Delay = delay });
                return;
            }
            float near = ShotFalloff.NearShare(dist);
            into.Add(new ShotCue { Layer = ShotLayer.Report, Group = SoundBank.Shot(key),
                Volume = MathF.Sqrt(near), Pitch = 1f, Range = hearShotRadius, Delay = delay });
            into.Add(new ShotCue { Layer = ShotLayer.Far, Group = SoundBank.ShotFar(key),
                Volume = MathF.Sqrt(1f - near), Pitch = 1f, Range = hearShotRadius, Delay = delay });
            if (HasMech(key) && dist < MechHear)
                into.Add(new ShotCue { Layer = ShotLayer.Mech, Group = SoundBank.Mech(key),
                    Volume = 0.35f, Pitch = 1f, Range = MechHear, Delay = delay });
            float at = CasingDelay + delay;
            if (BoltAction(key))
            {
                float d = BoltDelay(gun);
                if (dist < MechHear)
                    into.Add(new ShotCue { Layer = ShotLayer.Bolt, Group = SoundBank.Rack(key),
                        Volume = 0.45f, Delay = d + delay, Pitch = 1.05f, Range = MechHear });
                at += d;
            }
            if (Ejects(key) && dist < CasingHear)
                into.Add(new ShotCue { Layer = ShotLayer.Casing, Group = Casing,
                    Volume = 0.3f, Delay = at, Pitch = CasePitch(key), Range = CasingHear });
        }

        /// <summary>Whether an effect echo plays a sound: others' shots always; your
        /// own bow shot only while not holding a firearm; nothing else.</summary>
        public static bool EchoSounds(FxKind kind, bool mine, ItemId ownHeld)
            => kind switch
            {
                FxKind.Shot     => !mine,
                FxKind.BowShot  => !mine || !Weapons.IsFirearm(ownHeld),
                _               => false,
            };
    }
}
