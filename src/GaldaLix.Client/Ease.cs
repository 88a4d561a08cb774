using UnityEngine;

namespace GaldaLix.Client;

/// <summary>
/// Easing curves for presentation motions: 0..1 in, eased value out (t clamped by callers).
/// </summary>
public static class Ease
{
    public static float InQuad(float t) => t * t;
    public static float OutQuad(float t) => 1f - (1f - t) * (1f - t);
    public static float InCubic(float t) => t * t * t;
    public static float OutCubic(float t) { float a = 1f - t; return 1f - a * a * a; }
    public static float InOutCubic(float t) => t < 0.5f ? 4f * t * t * t : 1f - Mathf.Pow(-2f * t + 2f, 3f) / 2f;
    public static float InOutSine(float t) => -(Mathf.Cos(Mathf.PI * t) - 1f) / 2f;

    /// <summary>Settles with a small overshoot — the "pop" on placed blocks.</summary>
    public static float OutBack(float t, float overshoot = 1.70158f)
    {
        float k3 = overshoot + 1f, s = t - 1f;
        return 1f + k3 * s * s * s + overshoot * s * s;
    }
    /// <summary>Landing that bounces on the ground plane.</summary>
    public static float OutBounce(float t)
    {
        if (t < 1f / 2.75f) return 7.5625f * t * t;
        if (t < 2f / 2.75f) { t -= 1.5f / 2.75f; return 7.5625f * t * t + 0.75f; }
        if (t < 2.5f / 2.75f) { t -= 2.25f / 2.75f; return 7.5625f * t * t + 0.9375f; }
        t -= 2.625f / 2.75f; return 7.5625f * t * t + 0.984375f;
    }
    /// <summary>Damped cosine back to 0 — wiggles for some cycles and settles.</summary>
    public static float Wobble(float t, float cycles = 3f) => (1f - t) * (1f - t) * Mathf.Cos(t * cycles * Mathf.PI * 2f);
    /// <summary>Quick up and back down (one full forward-and-back motion).</summary>
    public static float Kick(float t) => t < 0.15f ? OutQuad(t / 0.15f) : 1f - InOutSine((t - 0.15f) / 0.85f);
    public static float Clamp01(float t) => t < 0f ? 0f : t > 1f ? 1f : t;
}
