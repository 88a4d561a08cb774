using UnityEngine;
using UnityEngine.Rendering;
using System.Collections.Generic;
using GaldaLix.Shared;

namespace GaldaLix.Client {
  /// <summary>
  /// The character studio's viewport. A private camera, placed far from the
  /// world, renders only its own layer into a texture, with its own lights, so
  /// the texture can be displayed by a normal overlay. The editor drives the
  /// same PlayerAvatar used online.
  /// </summary>
  public sealed class AvatarPreview {
    private GameObject _root;
    private Transform _holder;
    private PlayerAvatar _avatar;
    private Camera _cam;
    private RenderTexture _rt;
    private readonly Light[] _lights = new Light[3];
    private readonly RemotePlayer _body = new RemotePlayer();
    private readonly List<Light> _hidden = new List<Light>();
    private Light _savedSun;
    private SphericalHarmonicsL2 _savedProbe;
    private AmbientMode _savedMode;
    private int _playerId = -1, _look = -1, _layerKey = -1;
    private bool _swapped;
    private bool _visible;
    public float Yaw = -22f;
    public float Shift;                              // -1..1 horizontally, in screenfuls

    public const int Layer = 29;

    public Texture Texture { get { return _visible && _rt != null && _rt.IsCreated() ? _rt : null; } }
    public bool Available { get { return CharacterLibrary.Instance != null && CharacterLibrary.Instance.Valid; } }

    public void Show(int playerId, Inventory wear, ItemId held, int width, int height, float dt) {
      if (!Available || width < 8 || height < 8) { Hide(); return; }
      if (_root == null) Build();
      if (_avatar == null || _playerId != playerId || _look != CharacterLibrary.LookVersion)
        MakeAvatar(playerId);
      if (_avatar == null) return;
      EnsureTexture(width, height);
      if (!_root.activeSelf) _root.SetActive(true);
      _visible = true;
      _cam.enabled = true;
      int look = 17;
      for (int i = 0; i < 5 && i < wear.Slots.Length; i++) {
        ItemId it = wear.Slots[i].IsEmpty ? ItemId.None : wear.Slots[i].Item;
        _body.Wear[i] = it; look = look * 31 + (byte)it;
      }
      _body.GearVersion = look; _body.Held = held; _body.Pitch = 0f; _body.Yaw = 0f;
      // Yaw 0 puts the back toward the camera: front it, then turn in the studio's own sense.
      _holder.localRotation = Quaternion.Euler(0f, 180f + Yaw, 0f);
      Vector3 at = _holder.position; _body.X = at.x; _body.Y = at.y; _body.Z = at.z;
      _avatar.Drive(_body, at, Mathf.Max(dt, .001f), _cam.transform.position, false);
      // Layer again whenever layered gear appears: a quiver or a cloak on its own
      // node is otherwise culled by the camera it is not rendered through.
      int layerKey = look * 7 + (byte)held + _avatar.transform.childCount;
      if (layerKey != _layerKey) { _layerKey = layerKey; SetLayer(_root.transform); }
      UpdateFrame();
    }

    public void Hide() {
      if (!_visible) return;
      _visible = false;
      if (_cam != null) _cam.enabled = false;
      if (_root != null) _root.SetActive(false);
    }

    public void Dispose() {
      RenderPipelineManager.beginCameraRendering -= OnBegin;
      RenderPipelineManager.endCameraRendering -= OnEnd;
      if (_root != null) Object.Destroy(_root);
      if (_rt != null) { _rt.Release(); Object.Destroy(_rt); }
      _root = null; _rt = null; _avatar = null;
    }

    private void Build() {
      _root = new GameObject("Avatar preview");
      Object.DontDestroyOnLoad(_root);
      _root.transform.position = Origin;
      _holder = new GameObject("Holder").transform;
      _holder.SetParent(_root.transform, false);
      GameObject camObj = new GameObject("Preview camera");
      camObj.transform.SetParent(_root.transform, false);
      _cam = camObj.AddComponent<Camera>();
      _cam.cullingMask = 1 << Layer;
      _cam.clearFlags = CameraClearFlags.SolidColor;
      _cam.backgroundColor = new Color(0.075f, 0.085f, 0.1f, 1f);
      _cam.fieldOfView = 24f;
      _cam.nearClipPlane = 0.1f; _cam.farClipPlane = 20f;
      _cam.allowHDR = false;
      _cam.allowMSAA = true;
      _cam.useOcclusionCulling = false;
      _cam.depth = -50f;    // rendered before the main camera
      // Three-point light, built but switched on only while this camera renders.
      _lights[0] = MakeLight("Key", new Vector3(28f, 150f, 0f), new Color(1f, .95f, .88f), 1.35f, true);
      _lights[1] = MakeLight("Fill", new Vector3(12f, 230f, 0f), new Color(.70f, .80f, 1f), 0.55f, false);
      _lights[2] = MakeLight("Rim", new Vector3(20f, 10f, 0f), new Color(1f, .85f, .65f), 1f, false);
      foreach (Light l in _lights) l.enabled = false;
      RenderPipelineManager.beginCameraRendering += OnBegin;
      RenderPipelineManager.endCameraRendering += OnEnd;
      SetLayer(_root.transform);
    }

    private Light MakeLight(string name, Vector3 euler, Color color, float intensity, bool shadows) {
      GameObject go = new GameObject("Preview " + name);
      go.transform.SetParent(_root.transform, false);
      go.transform.rotation = Quaternion.Euler(euler);
      Light l = go.AddComponent<Light>();
      l.type = LightType.Directional;
      l.color = color; l.intensity = intensity;
      l.shadows = shadows ? LightShadows.Soft : LightShadows.None;
      l.shadowStrength = 0.5f;
      l.cullingMask = 1 << Layer;
      return l;
    }

    private void MakeAvatar(int playerId) {
      if (_avatar != null) Object.Destroy(_avatar.gameObject);
      _avatar = null;
      CharacterLibrary lib = CharacterLibrary.Instance;
      CharacterEntry entry = lib.ForPlayer(playerId);
      if (entry == null) return;
      _playerId = playerId; _look = CharacterLibrary.LookVersion;
      _avatar = PlayerAvatar.Create(entry, lib.Controller, _holder, playerId);
      _avatar.Animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;        // off-screen views still move
      // Keep every skinned mesh's bounds up to date, so none is culled by stale bounds.
      foreach (SkinnedMeshRenderer r in _avatar.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        r.updateWhenOffscreen = true;
      LODGroup lod = _avatar.GetComponent<LODGroup>();
      if (lod != null) lod.ForceLOD(0);
      _layerKey = -1;
    }

    private void EnsureTexture(int width, int height) {
      float scale = Mathf.Min(1f, 900f / Mathf.Max(width, height));
      int w = Mathf.Max(16, Mathf.RoundToInt(width * scale));
      int h = Mathf.Max(16, Mathf.RoundToInt(height * scale));
      if (_rt != null && _rt.width == w && _rt.height == h) return;
      if (_rt != null) { _cam.targetTexture = null; _rt.Release(); Object.Destroy(_rt); }
      _rt = new RenderTexture(w, h, 24, RenderTextureFormat.ARGB32);
      _rt.antiAliasing = Settings.IsMobile ? 2 : 4;
      _rt.name = "Avatar preview";
      _rt.Create();
      _cam.targetTexture = _rt; _cam.aspect = (float)w / h;
    }

    private static readonly Vector3 Origin = new Vector3(40f, -2600f, 0f);

    private void UpdateFrame() {
      float height = _avatar.Entry != null ? _avatar.Entry.Height : 1.8f;
      float half = _cam.fieldOfView * Mathf.Deg2Rad * 0.5f;
      float forBody = (height * 0.58f) / Mathf.Tan(half);
      float forWidth = (height * 0.36f) / (Mathf.Tan(half) * Mathf.Max(0.2f, _cam.aspect));
      float dist = Mathf.Max(forBody, forWidth);
      Vector3 target = _holder.position + Vector3.up * (height * 0.5f);
      _cam.transform.position = target + new Vector3(0f, Mathf.Sin(6f * Mathf.Deg2Rad) * dist, -Mathf.Cos(6f * Mathf.Deg2Rad) * dist);
      _cam.transform.rotation = Quaternion.LookRotation(target - _cam.transform.position, Vector3.up);
      // The editor screen's left band is catalog chrome, so the body sits to
      // the right of that band like a store mannequin rather than behind it.
      float worldW = 2f * dist * Mathf.Tan(half) * _cam.aspect;
      _cam.transform.position -= _cam.transform.right * (Shift * worldW);
      _lights[0].transform.rotation = Quaternion.Euler(30f, 35f, 0f);
      _lights[1].transform.rotation = Quaternion.Euler(10f, -50f, 0f);
      _lights[2].transform.rotation = Quaternion.Euler(18f, 200f, 0f);
    }

    private static void SetLayerRec(Transform t) {
      t.gameObject.layer = Layer;
      for (int i = 0; i < t.childCount; i++) SetLayerRec(t.GetChild(i));
    }

    private void SetLayer(Transform t) { SetLayerRec(t); }

    // While this camera draws, the scene's own directional lights step aside and
    // the preview's lights, sun and ambient take their place. Everything is
    // restored when it finishes, so the main camera never sees the change.
    private void OnBegin(ScriptableRenderContext ctx, Camera cam) {
      if (cam != _cam || _swapped) return;
      _swapped = true;
      _hidden.Clear();
      foreach (Light l in Object.FindObjectsByType<Light>(FindObjectsSortMode.None)) {
        if (l.enabled && l.type == LightType.Directional && l.gameObject.layer != Layer) {
          l.enabled = false;
          _hidden.Add(l);
        }
      }
      foreach (Light l in _lights) l.enabled = true;
      _savedSun = RenderSettings.sun;
      _savedProbe = RenderSettings.ambientProbe;
      _savedMode = RenderSettings.ambientMode;
      RenderSettings.sun = _lights[0];
      SphericalHarmonicsL2 probe = default(SphericalHarmonicsL2);
      probe.AddAmbientLight(new Color(0.3f, 0.31f, 0.34f));
      probe.AddDirectionalLight(Vector3.up, new Color(0.2f, 0.22f, 0.26f), 1f);
      RenderSettings.ambientMode = AmbientMode.Custom;
      RenderSettings.ambientProbe = probe;
    }

    private void OnEnd(ScriptableRenderContext ctx, Camera cam) {
      if (cam != _cam || !_swapped) return;
      _swapped = false;
      foreach (Light l in _lights) l.enabled = false;
      foreach (Light l in _hidden) if (l != null) l.enabled = true;
      _hidden.Clear();
      RenderSettings.sun = _savedSun;
      RenderSettings.ambientMode = _savedMode;
      RenderSettings.ambientProbe = _savedProbe;
    }
  }
}
