/*
 * Maps a day-time fraction to a whole lighting state: sun or moon direction, color and intensity,
 * three sky-phase weights, fog, ambient colors, an ambient probe and a reflection cubemap. The
 * constructor creates the directional light, copies the sky material and sets the fixed
 * RenderSettings modes; Apply then overwrites the changing values, so it is meant to run every
 * frame or whenever the clock moves. Apply first derives the sun's elevation, turns it into day,
 * dusk and night weights, and every later step (light, sky, fog, ambient, reflection) reads those
 * weights. When the ArtLibrary lacks the day cubemap, fixed fallback colors stand in for the
 * cube-based sky.
 */
using UnityEngine;

namespace GaldaLix.Client
{
    // The clock drives everything: orbiting sun, day-phase skybox, blended
    // ambient color, fog that follows the sky, and reflections from the dominant phase.
    public sealed class DayNight
    {
        private readonly Light _light;
        private readonly Material _sky;
        private readonly ArtLibrary _art;
        private readonly bool _hq;
        private Cubemap _reflection;
        /// <summary>
        /// Shader property IDs are looked up once here; Apply writes them to globals only when the
        /// cubes and the sky material both exist.
        /// </summary>
        private static readonly int SkyWeightsId = Shader.PropertyToID("_CinderSkyWeights");
        private static readonly int SkyRotationsId = Shader.PropertyToID("_CinderSkyRotations");
        private static readonly int SkyTintId = Shader.PropertyToID("_CinderSkyTint");

        public Color FogColor { get; private set; }
        public Vector3 SunDirection { get; private set; }
        /// <summary>
        /// Lies in 0..1 (day plus half of dusk), e.g. 0.5 with the sun on the horizon.
        /// </summary>
        public float Daylight { get; private set; }

        public DayNight(Transform parent, ArtLibrary art, bool hq)
        {
            _art = art;
            _hq = hq;
            GameObject go = new GameObject("Sun");
            go.transform.SetParent(parent, false);
            _light = go.AddComponent<Light>();
            _light.type = LightType.Directional;
            _light.shadows = hq ? LightShadows.Soft : LightShadows.Hard;
            _light.shadowStrength = 0.92f;
            _light.shadowBias = 0.05f;
            _light.shadowNormalBias = 0.4f;
            RenderSettings.sun = _light;

            if (art != null && art.Sky != null)
            {
                // A copy, so the per-frame SetVector and SetColor calls in Apply never touch the
                // shared asset.
                _sky = new Material(art.Sky);
                RenderSettings.skybox = _sky;
            }
            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.ExponentialSquared;
            // Ambient probe and reflection cube are set by hand in Apply.
            RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Skybox;
            RenderSettings.defaultReflectionMode = UnityEngine.Rendering.DefaultReflectionMode.Custom;
            RenderSettings.reflectionBounces = 1;
            // Custom sky shaders see all-zero weights until Apply first sets them, and keep them
            // if the art has no day cube.
            Shader.SetGlobalVector(SkyWeightsId, Vector4.zero);
            if (art != null && art.Day != null && art.Day.Cube != null)
            {
                Shader.SetGlobalTexture("_CinderSkyDay", art.Day.Cube);
                Shader.SetGlobalTexture("_CinderSkyDusk", art.Dusk.Cube);
                Shader.SetGlobalTexture("_CinderSkyNight", art.Night.Cube);
            }
        }

        // Clamp-then-cubic on its [0,1] domain, as glsl defines smoothstep.
        private static float Smooth(float a, float b, float x)
        {
            // Also works with a > b as a falling ramp: Smooth(-7, -18, e) is 0 at e = -7 and 1 at
            // e = -18. Callers must keep a and b distinct.
            float t = Mathf.Clamp01((x - a) / (b - a));
            return t * t * (3f - 2f * t);
        }

        private static Color Max(Color a, Color b) => new Color(Mathf.Max(a.r, b.r), Mathf.Max(a.g, b.g), Mathf.Max(a.b, b.b), 1f);
        private static float Luma(Color c) => c.r * 0.2126f + c.g * 0.7152f + c.b * 0.0722f;
        private static Color Lum(Color c, float target) {
            float k = c.r*0.2126f+c.g*0.7152f+c.b*0.0722f;
            // Rescales c so its luma equals target: (0.35, 0.45, 0.7) has luma about 0.447, so
            // target 0.6 scales it by about 1.34.
            return k > 1e-5f ? c * (target / k) : c;             // keep a near-black color as it is
        }

        public void Apply(float dayTime, Camera cam, float fogDistance)
        {
            // dayTime 0 puts the sun straight down (y = -1), 0.25 on the horizon, 0.5 at its
            // highest; the fixed z of 0.45 tilts the orbit, so noon elevation is about 66 degrees
            // rather than 90.
            float angle = (dayTime - 0.25f) * Mathf.PI * 2f;
            Vector3 sun = new Vector3(Mathf.Cos(angle) * 0.6f, Mathf.Sin(angle), 0.45f).normalized;
            SunDirection = sun;
            float elevation = Mathf.Asin(sun.y) * Mathf.Rad2Deg;
            // Three-phase sky: night <-> dusk <-> day as independent weights.
            float day = Smooth(2f, 16f, elevation);
            float night = 1f - Smooth(-15f, -3f, elevation);
            // Day needs elevation above 2 and night below -3, so the two never overlap and the
            // weights sum to 1; between -3 and 2 degrees dusk is 1.
            float dusk = Mathf.Max(0f, 1f - day - night);
            Daylight = Mathf.Clamp01(day + dusk * 0.5f);
            Vector3 direction;
            Color key;
            float intensity;
            if (elevation > -5f)
            {
                // Real sun: warm near the horizon, white at zenith.
                direction = sun;
                float green = Smooth(-2f, 28f, elevation);
                key = Color.Lerp(new Color(1f, 0.58f, 0.34f), new Color(1f, 0.95f, 0.88f), green);
                // Both branches give zero intensity at -5 degrees (the moon ramp only starts below
                // -7), so switching between sun and moon never pops.
                intensity = 2.9f * Smooth(-5f, 9f, elevation);
                _light.shadowStrength = 0.92f;
            }
            else
            {
                // Moonlight: dim cool light with softer shadows.
                direction = new Vector3(-sun.x, -sun.y, sun.z);
                key = new Color(0.62f, 0.72f, 1f);
                intensity = 1.15f * Smooth(-7f, -18f, elevation);
                _light.shadowStrength = 0.6f;
            }
            // A minimum elevation keeps shadow-map stretch bounded at every time of day.
            if (direction.y < 0.06f) direction = new Vector3(direction.x, 0.06f, direction.z).normalized;
            _light.transform.rotation = Quaternion.LookRotation(-direction);
            _light.color = key;
            _light.intensity = intensity;
            // Between -5 and -7 degrees neither light shines and the Light is switched off.
            _light.enabled = intensity > 0.002f;

            Color skyHorizon, skyZenith;
            if (_art != null && _art.Day != null && _art.Day.Cube != null)
            {
                // Each cube's weight is divided by its import brightness.
                float dayScale = 1.15f / Mathf.Max(0.01f, _art.Day.Brightness);
                float duskScale = 0.5f / Mathf.Max(0.01f, _art.Dusk.Brightness);
                float nightScale = 0.075f / Mathf.Max(0.01f, _art.Night.Brightness);
                // Weights are scaled by each cube's brightness, so x, y and z can exceed 1 and do
                // not sum to 1.
                float x = day * dayScale, y = dusk * duskScale, z = night * nightScale;
                // The dusk horizon is pulled halfway toward a neutral tone of the same brightness.
                Color duskHorizon = Color.Lerp(_art.Dusk.Horizon, Lum(new Color(0.8f, 0.78f, 0.85f), Luma(_art.Dusk.Horizon)), 0.5f);
                skyHorizon = _art.Day.Horizon * x + duskHorizon * y + Lum(new Color(0.35f, 0.45f, 0.7f), 0.6f) * z;
                skyZenith = _art.Day.Zenith * x + _art.Dusk.Zenith * y + Lum(new Color(0.4f, 0.5f, 0.85f), 0.8f) * z;
                if (_sky != null)
                {
                    // Each cube's baked sun yaw is offset by the live yaw so the painted sun lines
                    // up with the light; the night cube follows the moon direction instead.
                    float sunYaw = Mathf.Atan2(sun.z, sun.x);       // the cubes carry their own suns
                    float lightYaw = Mathf.Atan2(direction.z, direction.x);
                    _sky.SetVector("_Weights", new Vector4(x, y, z, 1f));
                    _sky.SetColor("_Tint", Color.Lerp(Color.white, new Color(0.55f, 0.75f, 1.35f), night));
                    _sky.SetVector("_Rotations", new Vector4(_art.Day.SunYaw - sunYaw, _art.Dusk.SunYaw - sunYaw, _art.Night.SunYaw - lightYaw, 0f));
                    _sky.SetVector("_SunDisk", new Vector4(day > 0.01f ? 0f : 0f, 0.9997f, 0f, 0f));
                    // Custom sky shaders read the same values as globals.
                    Shader.SetGlobalVector(SkyWeightsId, new Vector4(x, y, z, 1f));
                    Shader.SetGlobalVector(SkyRotationsId, new Vector4(_art.Day.SunYaw - sunYaw, _art.Dusk.SunYaw - sunYaw, _art.Night.SunYaw - lightYaw, 0f));
                    Shader.SetGlobalColor(SkyTintId, Color.Lerp(Color.white, new Color(0.55f, 0.75f, 1.35f), night));
                }
                // Reflection source is the dominant phase alone: mixing three cubes' sun discs
                // smears them together.
                bool dayDom = day >= dusk && day >= night;
                // Ties go to day first, then dusk over night.
                bool duskDom = !dayDom && dusk >= night;
                Cubemap ambient = dayDom ? _art.Day.Cube : duskDom ? _art.Dusk.Cube : _art.Night.Cube;
                // Assigned only on a change of dominant phase.
                if (ambient != _reflection) { _reflection = ambient; RenderSettings.customReflectionTexture = ambient; }
                // The dominant phase's weight times its brightness scale, kept within 0.02..1.
                RenderSettings.reflectionIntensity = Mathf.Clamp((dayDom ? dayScale : duskDom ? duskScale : nightScale) * Mathf.Max(day, Mathf.Max(dusk, night)), 0.02f, 1f);
            }
            else
            {
                skyHorizon = Color.Lerp(new Color(0.03f, 0.04f, 0.09f), new Color(0.62f, 0.74f, 0.88f), Daylight);
                skyZenith = Color.Lerp(new Color(0.02f, 0.03f, 0.07f), new Color(0.35f, 0.52f, 0.85f), Daylight);
            }

            Color fog = skyHorizon * 0.82f;
            fog.a = 1f;
            FogColor = fog;
            RenderSettings.fogColor = fog;
            // Squared-exponential fog reaches exp(-1.85²), about 3 percent visibility, at
            // fogDistance: 200 gives density 0.00925. Distances under 50 are treated as 50.
            RenderSettings.fogDensity = 1.85f / Mathf.Max(50f, fogDistance);

            // Ambient tracks the sky blend; night keeps a moonlit floor of it.
            float trilight = 0.85f;
            Color moon = new Color(0.15f, 0.19f, 0.31f) * night;
            RenderSettings.ambientSkyColor = Max(skyZenith * trilight, moon);
            RenderSettings.ambientEquatorColor = Max(skyHorizon * (trilight * 0.75f), moon * 0.7f);
            // The ground term adds a warm bounce that grows with the key light's intensity to 9
            // percent of the horizon color's share.
            RenderSettings.ambientGroundColor = new Color(0.32f, 0.27f, 0.2f) * (key.maxColorComponent > 0f ? (intensity * 0.09f) : 0f) + skyHorizon * (trilight * 0.18f);
            RenderSettings.ambientIntensity = 1f;
            // The ambient probe is built from the same three colors.
            UnityEngine.Rendering.SphericalHarmonicsL2 probe = default;
            Color pSky = RenderSettings.ambientSkyColor, pGround = RenderSettings.ambientEquatorColor, pRock = RenderSettings.ambientGroundColor;
            // The equator color is the uniform base; the up and down lights add only the
            // differences to sky and ground, so straight up sees roughly the sky color and
            // straight down the ground color.
            probe.AddAmbientLight(pGround);
            probe.AddDirectionalLight(Vector3.up, (pSky - pGround) * 0.9f, 1f);
            probe.AddDirectionalLight(Vector3.down, (pRock - pGround) * 0.9f, 1f);
            RenderSettings.ambientProbe = probe;

            if (cam != null)
            {
                // Without a sky material the camera clears to the fog color, so distant geometry
                // fades into the background.
                cam.clearFlags = _sky != null ? CameraClearFlags.Skybox : CameraClearFlags.SolidColor;
                cam.backgroundColor = fog;
            }
        }
    }
}
