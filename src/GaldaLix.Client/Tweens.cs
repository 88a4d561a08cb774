/*
 * Runs short scale and position animations on transforms from one reusable list of tween records.
 * Play calls Take, which finishes any tween still running on that transform and then reuses an
 * idle record or appends a new one, so each transform has at most one active tween. Play applies
 * the start state at once. Update turns elapsed time into a 0..1 fraction k for Apply, and at the
 * end calls Finish, which applies k = 1 and snaps the exact final values.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GaldaLix.Client;

/// <summary>The handful of presentation motions the client runs on placed blocks.</summary>
public sealed class Tweens
{
    public enum Kind
    {
        PopIn,     // placed block: small overshoot to full scale
        Grow,      // stage growth
        Drop,      // landing: fall to target and bounce
        Pulse,     // wobble scale, then hold
        FlyTo,     // shrink while flying from → to
        Shrink,    // shrink-out
    }

    private sealed class Tween
    {
        public Kind Kind; public Transform T;
        public Vector3 From, To, BaseScale;
        public float Time, Duration;
        public bool Active, DisableAtEnd;
    }
    private readonly List<Tween> _list = new();

    private Tween Take(Transform t)
    {
        // replace any running tween on the same transform
        for (int i = 0; i < _list.Count; i++)
            if (_list[i].Active && _list[i].T == t) { Finish(_list[i]); break; }
        // The search runs after the Finish above, so the record just finished can be reused
        // immediately.
        for (int i = 0; i < _list.Count; i++) if (!_list[i].Active) return _list[i];
        Tween tw = new();
        _list.Add(tw);
        return tw;
    }

    /// <summary>Play a normalized (0..1) motion of `duration` seconds on t.</summary>
    public void Play(Kind kind, Transform t, float duration,
        Vector3 from = default, Vector3 to = default, bool chip = false)
    {
        if (t == null) return;
        Tween tw = Take(t);
        // The 0.01 floor keeps Update's Time / Duration division away from zero.
        tw.Kind = kind; tw.T = t; tw.Duration = Mathf.Max(0.01f, duration);
        tw.Time = 0f; tw.Active = true; tw.From = from; tw.To = to; tw.DisableAtEnd = chip; // a pooled chip hides when it lands
        // PopIn, Pulse and Grow scale from unit size, whatever the transform's current scale is;
        // the other kinds keep the current scale as their base.
        tw.BaseScale = kind is Kind.Pulse or Kind.PopIn or Kind.Grow ? Vector3.one : t.localScale;
        Apply(tw, 0f);
    }

    public bool IsPlaying(Transform t)
    {
        for (int i = 0; i < _list.Count; i++) if (_list[i].Active && _list[i].T == t) return true;
        return false;
    }

    private static void Apply(Tween tw, float k)
    {
        // A destroyed Unity object compares equal to null, so the tween simply stops.
        if (tw.T == null) { tw.Active = false; return; }
        switch (tw.Kind)
        {
            case Kind.PopIn:
                // OutBack gives 0 at k = 0 and 1 at k = 1, so the scale runs from 0.9 to 1. The
                // overshoot of 2.6 carries it above full size along the way.
                tw.T.localScale = tw.BaseScale * Mathf.LerpUnclamped(0.9f, 1f, Ease.OutBack(k, 2.6f));
                break;
            case Kind.Grow:
                // OutBack(0) is 0; the 0.001 floor avoids a zero scale at the start.
                tw.T.localScale = tw.BaseScale * Mathf.Max(0.001f, Ease.OutBack(k, 1.2f));
                break;
            case Kind.Pulse:
                // Wobble(0) is 1, so without the k > 0 factor the first frame would jump to 1.05
                // scale.
                tw.T.localScale = tw.BaseScale * (1f + 0.05f * Ease.Wobble(k, 1.5f) * (k > 0 ? 1f : 0f));
                break;
            case Kind.Drop:
                tw.T.position = Vector3.LerpUnclamped(tw.From, tw.To, Ease.OutBounce(k));
                break;
            case Kind.FlyTo:
                // The hop is sin(kπ) * 0.35, which is zero at both ends and peaks 0.35 units up at
                // k = 0.5.
                tw.T.position = Vector3.LerpUnclamped(tw.From, tw.To, Ease.InCubic(k))
                    + Vector3.up * (Mathf.Sin(k * Mathf.PI) * 0.35f);          // little hop while shrinking
                // The scale falls from the base to 10% of it at k = 1.
                tw.T.localScale = tw.BaseScale * (1f - Ease.InQuad(k) * 0.9f);
                break;
            case Kind.Shrink:
                tw.T.localScale = tw.BaseScale * (1f - Ease.InCubic(k));
                break;
        }
    }

    private void Finish(Tween tw)
    {
        Apply(tw, 1f);
        tw.Active = false;
        if (tw.T == null) return;
        // The final values are snapped exactly, so float drift from the easing curves never
        // remains.
        if (tw.Kind is Kind.PopIn or Kind.Pulse or Kind.Grow) tw.T.localScale = tw.BaseScale;
        if (tw.Kind == Kind.Drop) tw.T.position = tw.To;
        // The scale is restored after hiding, so a pooled chip that is shown again starts at full
        // size.
        if (tw.DisableAtEnd && tw.T != null) { tw.T.gameObject.SetActive(false); tw.T.localScale = tw.BaseScale; }
    }

    public void Update(float dt)
    {
        for (int i = 0; i < _list.Count; i++)
        {
            Tween tw = _list[i];
            if (!tw.Active) continue;
            // A record whose transform is gone is freed without running Finish.
            if (tw.T == null) { tw.Active = false; continue; }
            tw.Time += dt;
            if (tw.Time >= tw.Duration) Finish(tw);
            else Apply(tw, tw.Time / tw.Duration);
        }
    }
}
