using System;
using GaldaLix.Shared;
using UnityEngine;

namespace GaldaLix.Client
{
    // The idle timeline: after a while of standing still with nothing happening, one fidget from
    // IdleFidgets that fits what is held plays once; anything the player does ends it. The view
    // model and the weapon view read Current, Share and Weight each frame.
    public static class IdleFidget
    {
        public const float MinWait = 9f, MaxWait = 16f, FadeIn = 0.25f, FadeOut = 0.2f;

        // A fidget forced by name (scripted runs): it plays at once and again when it ends;
        // FreezeShare >= 0 holds it at that share.
        public static string Force;
        public static float FreezeShare = -1f;
        // Whether idle fidgets may start by themselves during a scripted run.
        public static bool AllowInShots;

        public static IdleFidgets.Fidget Current { get; private set; }
        public static float Share { get; private set; }
        public static float Weight { get; private set; }
        // Counts the fidgets begun, so what is built per play can tell one play from the next.
        public static int Started { get; private set; }

        static ItemId _item = ItemId.Count;
        static float _still, _wait = -1f, _time;
        static bool _ending;

        // True while a fidget plays on this item.
        public static bool On(ItemId item) => Current != null && item == _item && Weight > 0f;

        public static void Stop()
        {
            Current = null; Share = 0f; Weight = 0f; _ending = false; _still = 0f; _wait = -1f;
        }

        public static void Step(float dt, ItemId held, bool wake, bool allowed, Func<IdleFidgets.Fidget, bool> fits)
        {
            if (_wait < 0f) _wait = UnityEngine.Random.Range(MinWait, MaxWait);
            if (held != _item) { Stop(); _item = held; }
            if (!allowed) { Stop(); return; }
            bool forced = !string.IsNullOrEmpty(Force);
            if (Current != null)
            {
                // A forced fidget plays through wakes; any other eases out on one.
                if (wake && !forced) _ending = true;
                _time += dt;
                Share = FreezeShare >= 0f && forced ? Mathf.Clamp01(FreezeShare) : Mathf.Clamp01(_time / Mathf.Max(0.1f, Current.Length));
                if (_ending) Weight = Mathf.MoveTowards(Weight, 0f, dt / FadeOut);
                else
                {
                    float left = (1f - Share) * Current.Length;
                    Weight = Mathf.Min(Mathf.Clamp01(_time / FadeIn), forced && FreezeShare >= 0f ? 1f : Mathf.Clamp01(left / FadeOut));
                }
                if ((_ending && Weight <= 0f) || (Share >= 1f && !(forced && FreezeShare >= 0f))) Stop();
                return;
            }
            if (wake && !forced) { _still = 0f; return; }
            _still += dt;
            if (!forced && _still < _wait) return;
            var next = forced ? IdleFidgets.Find(Force, held) : Pick(held, fits);
            if (next == null || (fits != null && !fits(next))) { _still = 0f; _wait = UnityEngine.Random.Range(MinWait, MaxWait); return; }
            Current = next; Started++; _time = 0f; Share = 0f; Weight = 0f; _ending = false;
            _still = 0f; _wait = UnityEngine.Random.Range(MinWait, MaxWait);
        }

        // One of the fitting fidgets, by their odds.
        static IdleFidgets.Fidget Pick(ItemId held, Func<IdleFidgets.Fidget, bool> fits)
        {
            var list = IdleFidgets.For(IdleFidgets.ClassOf(held));
            float total = 0f;
            foreach (var f in list) if (fits == null || fits(f)) total += Mathf.Max(0f, f.Odds);
            if (total <= 0f) return null;
            float r = UnityEngine.Random.value * total;
            foreach (var f in list)
            {
                if (fits != null && !fits(f)) continue;
                r -= Mathf.Max(0f, f.Odds);
                if (r <= 0f) return f;
            }
            return null;
        }
    }
}
