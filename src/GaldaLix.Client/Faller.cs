using System.Collections.Generic;
using UnityEngine;

namespace GaldaLix.Client;

/// <summary>
/// Animal death motion: the body tips over from a standing pose, away from the given direction,
/// with an acceleration that grows with the tilt, bounces on landing (0.22 then 0.10 of its speed;
/// a bounce under 6 deg/s or the third one settles it), lies still for a second, then shrinks to
/// nothing toward the body's middle over 0.75s and vanishes. JustLanded and JustVanishing flag
/// the frames of the first ground contact and of the end of the hold.
/// </summary>
public sealed class Faller
{
    public Transform T;
    public MeshFilter F;
    public bool Active;

    private Vector3 _base, _axis;
    private Quaternion _start;
    private float _angle, _vel, _time, _rest, _height;
    private int _bounces;

    public bool JustLanded, JustVanishing;   // frame flags

    /// <summary>Middle of the body along its tipped axis / its top end.</summary>
    public Vector3 MidPosition => _base + Quaternion.AngleAxis(_angle, _axis) * (Vector3.up * (_height * 0.5f));
    public Vector3 TipPosition => _base + Quaternion.AngleAxis(_angle, _axis) * (Vector3.up * _height);
    private readonly Dictionary<GameObject, GameObject> _models = new();
    private GameObject _shown;

    public void Begin(Mesh mesh, Vector3 basePos, Quaternion rot, Vector3 awayDir, float height)
    {
        if (_shown != null) { _shown.SetActive(false); _shown = null; }
        if (F != null) { F.sharedMesh = mesh; F.GetComponent<Renderer>().enabled = true; }
        Start(basePos, rot, awayDir, height);
    }

    /// <summary>Model fall: a private clone parented under the faller root.</summary>
    public void Begin(GameObject model, Vector3 localPos, Quaternion localRot, Vector3 localScale,
        Vector3 basePos, Quaternion rot, Vector3 awayDir, float height)
    {
        if (!_models.TryGetValue(model, out GameObject clone))
        {
            clone = Object.Instantiate(model, T, false);
            _models[model] = clone;
        }
        if (_shown != null && _shown != clone) _shown.SetActive(false);
        _shown = clone;
        clone.SetActive(true);
        clone.transform.localPosition = localPos;
        clone.transform.localRotation = localRot;
        clone.transform.localScale = localScale;
        if (F != null) F.GetComponent<Renderer>().enabled = false;
        Start(basePos, rot, awayDir, height);
    }

    private void Start(Vector3 basePos, Quaternion rot, Vector3 awayDir, float height)
    {
        _base = basePos;
        _start = rot;
        _height = height;
        awayDir.y = 0f;
        if (awayDir.sqrMagnitude < 0.001f) awayDir = Vector3.forward;
        _axis = Vector3.Cross(Vector3.up, awayDir.normalized);
        _angle = 2f;
        _vel = 8f;
        _time = _rest = 0f; _bounces = 0;
        T.SetPositionAndRotation(basePos, rot);
        T.localScale = Vector3.one;
        Active = true;
        T.gameObject.SetActive(true);
    }

    public void Update(float dt)
    {
        JustLanded = false; JustVanishing = false;
        if (!Active) return;
        _time += dt;
        if (_rest <= 0f)
        {
            // tipping acceleration in degrees: grows with the tilt, smaller for taller bodies
            float weight = 14.7f / Mathf.Max(2f, _height) * Mathf.Sin(_angle * Mathf.Deg2Rad) * Mathf.Rad2Deg;
            _vel += (weight + 4f) * dt;
            _angle += _vel * dt;
            if (_angle >= 86f)
            {
                _angle = 86f;
                if (_bounces == 0) JustLanded = true;          // first ground contact
                _bounces++;
                _vel = -_vel * (_bounces == 1 ? 0.22f : 0.1f);
                if (_bounces >= 3 || Mathf.Abs(_vel) < 6f) _rest = 0.0001f;   // now at rest: >0 starts the hold
            }
        }
        else
        {
            if (_rest <= 1f && _rest + dt > 1f) JustVanishing = true; // hold ends this frame
            _rest += dt;
            if (_rest > 1f)
            {
                // fall-off: shrink toward the body's middle, which stays in place
                float f = Ease.InCubic(Mathf.Clamp01((_rest - 1f) / 0.75f));
                float rem = 1f - f;
                Quaternion q = Quaternion.AngleAxis(_angle, _axis);
                T.position = MidPosition - q * (Vector3.up * (_height * 0.5f * rem));
                T.localScale = new Vector3(rem, rem, rem);
                if (f >= 1f) { Active = false; T.gameObject.SetActive(false); return; }
            }
        }
        T.rotation = Quaternion.AngleAxis(_angle, _axis) * _start;
    }
}
