using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using GaldaLix.Shared;

namespace GaldaLix.Client;

/// <summary>
/// Per-device graphics budget. The same renderer serves every platform;
/// what changes here is how much of it this particular device can afford.
///
/// Three tiers, picked once at boot:
///
///   High: the render pipeline asset's own settings, untouched.
///   Mid:  dynamic resolution between 0.65 and 0.85.
///   Low:  dynamic resolution between 0.45 and 0.7, MSAA off, shadows off,
///         the CINDER_LOW shader keyword on, post-processing off on the
///         camera, LOD bias down.
/// </summary>
public static class MobileQuality
{
    public enum Tier { Low, Mid, High }  // ordinal = the -tier ladder

    public static Tier Current { get; private set; } = Tier.High;

    static float _minScale = 1f, _maxScale = 1f, _scale = 1f;

    /// <summary>A `-tier low|mid|high` command-line argument wins; otherwise
    /// desktop is High, and on mobile older GPUs or low memory mean Low.</summary>
    public static Tier Detect()
    {
        var args = System.Environment.GetCommandLineArgs();
        for (int i = 0; i + 1 < args.Length; i++)
            if (args[i] == "-tier")
                return args[i + 1] switch { "low" => Tier.Low, "mid" => Tier.Mid, _ => Tier.High };
        if (!Settings.IsMobile) return Tier.High;
        string gpu = SystemInfo.graphicsDeviceName ?? "";
        bool old = gpu.Contains("PowerVR") || gpu.Contains("Mali-G52") ||
                   gpu.Contains("Mali-G51") || gpu.Contains("Mali-T") ||
                   gpu.Contains("Adreno (TM) 3") || gpu.Contains("Adreno (TM) 4") ||
                   gpu.Contains("Adreno (TM) 50") || gpu.Contains("Adreno (TM) 51") ||
                   SystemInfo.systemMemorySize < 3500;
        return old ? Tier.Low : Tier.Mid;
    }

    static UniversalRenderPipelineAsset Urp =>
        GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;

    /// <summary>Set the project-wide knobs + shader quality level. Returns the
    /// tier so the caller can branch on whether post-FX can be disabled.</summary>
    public static Tier Apply()
    {
        Current = Detect();
        var urp = Urp;
        Shader.DisableKeyword("CINDER_LOW");
        if (Current == Tier.High || urp == null)
        {
            float s = urp != null ? urp.renderScale : 1f;
            _scale = _maxScale = _minScale = s;
            return Current;   // High = pre-existing values, untouched
        }
        if (Current == Tier.Low)
        {
            urp.msaaSampleCount = 1;
            urp.shadowDistance = 0f;
            Shader.EnableKeyword("CINDER_LOW");
            QualitySettings.lodBias = 0.5f;
            _maxScale = 0.70f; _minScale = 0.45f;
        }
        else
        {
            _maxScale = 0.85f; _minScale = 0.65f;
        }
        _scale = _maxScale;
        urp.renderScale = _scale;
        Debug.Log($"MobileQuality: {Current} tier on {SystemInfo.deviceModel} " +
                  $"({SystemInfo.graphicsDeviceName}, {SystemInfo.systemMemorySize} MB), " +
                  $"render scale {_minScale:0.00}..{_maxScale:0.00}");
        return Current;
    }

    /// <summary>Current render-scale multiplier.</summary>
    public static float RenderScale => _scale;

    /// <summary>Turns post-processing off on the camera on the Low tier.</summary>
    public static void SetupCamera(Camera cam)
    {
        if (Current == Tier.Low)
            SetPostProcessing(cam, false);
    }

    /// <summary>Pin the render scale to a fixed value, which also stops the
    /// dynamic-resolution tick.</summary>
    public static void ForceScale(float s)
    {
        _scale = _minScale = _maxScale = s;
        var urp = Urp;
        if (urp != null) urp.renderScale = s;
    }

    public static void SetShadowDistance(float d)
    {
        var urp = Urp;
        if (urp != null) urp.shadowDistance = d;
    }

    public static void SetPostProcessing(Camera cam, bool on)
    {
        if (cam != null && cam.TryGetComponent(out UniversalAdditionalCameraData c))
            c.renderPostProcessing = on;
    }

    /// <summary>Dynamic-resolution tick. Sluggish on purpose: it averages
    /// frame times over 1.5 s and steps the scale by 0.05.</summary>
    public static void Tick(float dt)
    {
        if (_maxScale <= _minScale || dt <= 0f || dt > 0.5f) return;
        _acc += dt;
        _frames++;
        _cooldown -= dt;
        if (_acc < 1.5f) return;
        float mean = _acc / _frames;   // 30 Hz target = 0.0333s, headroom below
        _acc = 0f; _frames = 0;
        if (_cooldown > 0f) return;
        float s = _scale;
        if (mean > 1f / 31f) s = Mathf.Max(_minScale, _scale - 0.05f);
        else if (mean < 1f / 48f) s = Mathf.Min(_maxScale, _scale + 0.05f);
        if (Mathf.Approximately(s, _scale)) return;
        bool up = s > _scale;
        _scale = s;
        var urp = Urp;
        if (urp != null) urp.renderScale = _scale;
        _cooldown = up ? 4f : 1f;      // settle up, step down fast: stutter is worse than blur
    }

    static float _acc, _accTime;
    static int _frames;
    static float _cooldown;
}
