/*
 * Runs an in-game editor for per-item hand and weapon poses. Open builds a private preview scene
 * with its own camera, ground, lighting and the game's shared view-model, then lists the carriable
 * items and selects one. Select measures the item's untouched pose through Defaults, which drives
 * PoseNow and captures the hands, and takes the saved table entry or a clone of those defaults as
 * _work. Each frame Update lays out the screen, renders the camera into a texture and applies the
 * pose. OnGUI then draws that picture, turns keys and mouse drags on the handles into Move and
 * Rotate calls, and draws the side and bottom panels. Every edit first passes BeginEdit, which
 * stores a JSON undo snapshot and puts _work into the HandPoses table, so the live preview and the
 * game's lookups read the same object until Save, Export or Close persists it or reloads it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using GaldaLix.Shared;

namespace GaldaLix.Client
{
    // In-game hand/weapon pose editor. A live preview scene mirrors the
    // viewmodel; the item, hands and elbows are dragged in the picture or
    // edited in the side panel, and the result is written to a file that can
    // be exported.
    //
    // -poseeditor <Item> starts straight in this mode for a given item.
    public sealed class HandPoseEditor : MonoBehaviour
    {
        /// <summary>
        /// Only one editor exists at a time: Open hands back this instance instead of building a
        /// second scene, and OnDestroy clears it.
        /// </summary>
        static HandPoseEditor _inst;
        public static bool IsOpen => _inst != null;

        /// <summary>
        /// Field-of-view values in degrees; AimFov is used only for aimable non-gun items, because
        /// guns use their own AdsFov.
        /// </summary>
        const float HipFov = 68f;
        const float AimFov = 52f;
        /// <summary>
        /// Widths of the left list and the right property panel, in unscaled GUI units; Layout fits
        /// the picture into what remains between them.
        /// </summary>
        const float PanelL = 236f;
        const float PanelR = 340f;

        Camera _cam;
        ViewModel _vm;
        DayNight _dayNight;
        Transform _gunParent;
        ArtLibrary _art;
        Material _lit;
        Material _groundMat;
        /// <summary>
        /// Chosen once in Init; drives the shader keyword, camera HDR, render-texture antialiasing
        /// and the model spawn calls.
        /// </summary>
        bool _hq;
        GameObject _shown;
        bool _aim;
        /// <summary>
        /// The entry being edited; after BeginEdit it is the very object held in the HandPoses
        /// table, so it is always overwritten in place, never replaced.
        /// </summary>
        HandPoses.Entry _work;
        /// <summary>
        /// True from BeginEdit until EndEdit, so a whole drag or slider movement becomes one undo
        /// step.
        /// </summary>
        bool _editing;
        bool _unsaved;
        /// <summary>
        /// Full-screen mode: the camera renders straight to the screen and the panels are hidden.
        /// </summary>
        bool _full;
        bool _askClose;
        bool _dragMove;
        bool _dragRotate;
        float _statusUntil;
        Vector2 _listScroll;
        Vector2 _panelScroll;
        /// <summary>
        /// Picture area in unscaled GUI units; multiply by _s for screen pixels, as PicRect does.
        /// </summary>
        Rect _view;
        string _shotPath;
        RenderTexture _rt;
        /// <summary>
        /// Wrist positions in screen pixels, recorded by GatherHandles for the connector line to
        /// each elbow handle.
        /// </summary>
        Vector2 _wristR;
        Vector2 _wristL;
        bool _wristROk;
        bool _wristLOk;
        GUIStyle _label;
        GUIStyle _small;
        GUIStyle _shadow;
        GUIStyle _btn;
        GUIStyle _title;
        GUIStyle _row;
        int _styleSize;
        /// <summary>
        /// Vertical layout cursor of the property panel, advanced by Line.
        /// </summary>
        float _y;
        GUIStyle _rich;

        readonly Dictionary<ItemId, GameObject> _held = new Dictionary<ItemId, GameObject>();
        readonly Dictionary<ItemId, GameObject> _guns = new Dictionary<ItemId, GameObject>();
        readonly Dictionary<ItemId, HandPoses.Entry> _defaults = new Dictionary<ItemId, HandPoses.Entry>();
        readonly List<ItemId> _items = new List<ItemId>();
        /// <summary>
        /// ItemId.Count means nothing is selected; Update and OnGUI skip posing and drawing until
        /// Select sets a real item.
        /// </summary>
        ItemId _cur = ItemId.Count;
        Sel _sel = Sel.Right;
        /// <summary>
        /// Undo stack of JSON snapshots of _work, oldest first, capped at 40 by BeginEdit.
        /// </summary>
        readonly List<string> _undo = new List<string>();
        string _status = "";
        /// <summary>
        /// GUI scale factor from Layout; panels are drawn through it, while gizmo code works in raw
        /// screen pixels.
        /// </summary>
        float _s = 1f;
        /// <summary>
        /// A negative value means no screenshot is pending.
        /// </summary>
        float _shotAt = -1f;
        /// <summary>
        /// One handle per Sel value, indexed by that value.
        /// </summary>
        readonly Handle[] _handles = new Handle[5];
        /// <summary>
        /// Height of the property content measured at the end of the previous DrawProps; the first
        /// frame uses this guess.
        /// </summary>
        float _contentH = 900f;

        /// <summary>
        /// Indexed by Sel value, so the order must match the enum.
        /// </summary>
        static readonly string[] SelNames = { "Предмет", "Правая рука", "Левая рука", "Правый локоть", "Левый локоть" };
        static readonly string[] FingerNames = { "Большой", "Указательный", "Средний", "Безымянный", "Мизинец" };

        /// <summary>
        /// A screen marker for one Sel: P in screen pixels, Depth as camera-space z, Ok when it
        /// projected in front of the camera, Off when it was clamped into the picture.
        /// </summary>
        struct Handle
        {
            public Sel S;
            public Vector2 P;
            public float Depth;
            public bool Ok;
            public bool Off;
            public Color C;
        }

        /// <summary>
        /// The numeric values double as indices into _handles and SelNames; GatherHandles casts 0
        /// to 4 straight into this enum.
        /// </summary>
        enum Sel
        {
            Item = 0,
            Right = 1,
            Left = 2,
            ElbowR = 3,
            ElbowL = 4,
        }

        // ---- Construction ----------------------------------------------

        public static HandPoseEditor Open(ItemId start = ItemId.Pistol)
        {
            // A second call returns the open editor and ignores start.
            if (_inst != null) return _inst;
            var go = new GameObject("Hand pose editor");
            var e = go.AddComponent<HandPoseEditor>();
            // _inst is set before Init runs, so IsOpen is already true while the scene is being
            // built.
            _inst = e;
            e.Init(start);
            return e;
        }

        // -poseeditor <Item> [-posemode aim|hip] [-poseshot file.png].
        public static void TryStartFromArgs()
        {
            // The first element is the program itself; the flags are searched among the rest.
            string[] a = Environment.GetCommandLineArgs();
            int i = Array.IndexOf(a, "-poseeditor");
            if (i < 0) return;
            var item = ItemId.Pistol;
            // An item name that does not parse leaves the pistol.
            if (i + 1 < a.Length && Enum.TryParse(a[i + 1], out ItemId parsed)) item = parsed;
            var ed = Open(item);
            // Scans every argument that has a following value, so the options may appear in any
            // order.
            for (int k = 0; k + 1 < a.Length; k++)
            {
                // Checked against ed._cur, not the parsed item, because Init may have fallen back
                // to the pistol; anything but "aim" means hip.
                if (a[k] == "-posemode") ed._aim = a[k + 1] == "aim" && ed.CanAim(ed._cur);
                if (a[k] == "-poseshot")
                {
                    ed._shotPath = a[k + 1];
                    // Update fires the capture once this time has passed and then quits the
                    // application.
                    ed._shotAt = Time.realtimeSinceStartup + 4f;     // let the scene settle
                }
            }
        }

        void Init(ItemId start)
        {
            _art = ArtLibrary.Instance;
            // High quality needs a non-mobile platform and quality level 1 or above.
            _hq = !Settings.IsMobile && QualitySettings.GetQualityLevel() >= 1;
            if (_hq) Shader.EnableKeyword("CINDER_HQ"); else Shader.DisableKeyword("CINDER_HQ");

            var shader = Resources.Load<Shader>("CinderLit");
            // Without the art library or its vertex-lit material, a new material on the CinderLit
            // shader is used instead.
            _lit = _art != null && _art.VertexLit != null ? _art.VertexLit : new Material(shader);
            // The vertex-colour and smoothness values are set only when there is no art library at
            // all.
            if (_art == null)
            {
                _lit.SetFloat("_VertexColor", 1f);
                _lit.SetFloat("_Smoothness", 0.2f);
            }

            // ---- Preview camera ---------------------------------------
            // The game's camera rig when the art library has one, otherwise a
            // plain camera.
            GameObject camGo;
            if (_art != null && _art.CameraRig != null)
            {
                camGo = Instantiate(_art.CameraRig);
                camGo.name = "Editor camera";
            }
            else
            {
                camGo = new GameObject("Editor camera", typeof(Camera));
            }
            camGo.transform.SetParent(transform, false);
            // Eye height of 1.62 and a 4° downward tilt, local to this object.
            camGo.transform.localPosition = new Vector3(0f, 1.62f, 0f);
            camGo.transform.localRotation = Quaternion.Euler(4f, 0f, 0f);
            _cam = camGo.GetComponent<Camera>();
            _cam.fieldOfView = HipFov;
            _cam.nearClipPlane = 0.1f;
            _cam.farClipPlane = 700f;
            // HDR only in the HQ preset.
            _cam.allowHDR = _hq;

            // The lighting rig is parented under this object, so it is destroyed with the editor.
            _dayNight = new DayNight(transform, _art, _hq);

            // A plain, non-hittable floor so the viewmodel reads against something
            // flat instead of floating in the sky.
            var ground = GameObject.CreatePrimitive(PrimitiveType.Plane);
            ground.name = "Ground";
            ground.transform.SetParent(transform, false);
            ground.transform.localScale = new Vector3(60f, 1f, 60f);
            // The plane's collider is removed; the ground is only for looks.
            Destroy(ground.GetComponent<Collider>());
            _groundMat = new Material(shader);
            _groundMat.SetColor("_BaseColor", new Color(0.33f, 0.36f, 0.24f));
            _groundMat.SetFloat("_VertexColor", 0f);
            _groundMat.SetFloat("_Smoothness", 0.1f);
            ground.GetComponent<Renderer>().sharedMaterial = _groundMat;

            // The same view-model object the game uses.
            _vm = ViewModel.Create(_cam);
            _vm.BareHandsShown = true;
            _vm.UseCharacter(1);

            // Guns hang under the camera through this parent; PoseNow writes their local transform
            // each frame.
            _gunParent = new GameObject("Weapon view").transform;
            _gunParent.SetParent(_cam.transform, false);

            BuildList();
            // An item that is missing from the list or has no hands would leave nothing to edit,
            // so the pistol is used.
            if (!_items.Contains(start) || NoHands(start)) start = ItemId.Pistol;
            Select(start);
        }

        void OnDestroy()
        {
            // Only this instance clears the singleton slot.
            if (_inst == this) _inst = null;
            if (_groundMat != null) Destroy(_groundMat);
            if (_rt != null)
            {
                // The camera is detached first so it never renders into a released texture.
                if (_cam != null) _cam.targetTexture = null;
                _rt.Release();
                Destroy(_rt);
            }
            // Puts Suppress back to ItemId.Count, the value Defaults saves and restores around
            // each measurement.
            HandPoses.Suppress = ItemId.Count;
        }

        // ---- What can be edited ----------------------------------------

        static bool IsGun(ItemId id) =>
            id != ItemId.None && id != ItemId.Count && Weapons.IsFirearm(id) && WeaponModels.Has(id);

        /// <summary>
        /// Guns always count as having hands; other items take the flag from their hold pose.
        /// </summary>
        static bool NoHands(ItemId id) => !IsGun(id) && ViewPoses.For(id).NoHands;

        bool CanAim(ItemId id) => IsGun(id) || ViewPoses.For(id).CanAim;

        /// <summary>
        /// One-handed test: the support point lies within 6 cm of the grip, compared squared to
        /// avoid a square root; a support 4 cm away gives 0.0016 &lt; 0.0036, so it counts as a
        /// handgun.
        /// </summary>
        static bool Handgun(ItemId id)
        {
            WeaponRig r = WeaponModels.Get(id).Rig;
            return (r.Support - r.Grip).sqrMagnitude < 0.06f * 0.06f;
        }

        /// <summary>
        /// ItemId.None is the bare-hands entry; an item without a definition name falls back to its
        /// enum name.
        /// </summary>
        static string NameOf(ItemId id) => id == ItemId.None ? "Голые руки"
            : Items.Get(id)?.Name ?? id.ToString();

        /// <summary>
        /// Sort key for the list: 0 bare hands, 1 handguns, 2 other guns, 3 to 8 by use, 9 items
        /// without hands last.
        /// </summary>
        static int Group(ItemId id)
        {
            if (id == ItemId.None) return 0;
            if (NoHands(id)) return 9;
            if (IsGun(id)) return Handgun(id) ? 1 : 2;
            switch (Items.Get(id).Use)
            {
                case ItemUse.Ranged:    return 3;
                case ItemUse.Melee:     return 4;
                case ItemUse.Heal:      return 5;
                case ItemUse.Food:
                case ItemUse.Drink:     return 6;
                case ItemUse.Explosive: return 7;
                default:                return 8;
            }
        }

        void BuildList()
        {
            _items.Clear();
            // Walks every id from None up to Count; None is always kept.
            for (var id = ItemId.None; id < ItemId.Count; id++)
            {
                if (id != ItemId.None)
                {
                    ItemDef def = Items.Get(id);
                    // Ids without a definition are skipped, which is why Group can call
                    // Items.Get(id).Use without a null check.
                    if (def == null) continue;
                    switch (def.Use)
                    {
                        // Everything that can be picked up and carried.
                        case ItemUse.Melee: case ItemUse.Ranged: case ItemUse.Food:
                        case ItemUse.Heal: case ItemUse.Explosive: case ItemUse.Hammer:
                        case ItemUse.Drink: break;
                        default: continue;
                    }
                }
                _items.Add(id);
            }
            // Sorts by group first, then by numeric id inside a group; a rifle (group 2) always
            // follows every handgun (group 1), whatever their ids.
            _items.Sort((a, b) => Group(a) == Group(b) ? ((byte)a).CompareTo((byte)b) : Group(a).CompareTo(Group(b)));
        }

        // Meshes are built with one submesh per material; keep that when
        // filling several slots, repeating the last if there are fewer models.
        static Material[] Fill(Mesh mesh, params Material[] mats)
        {
            // At least one slot. With 3 submeshes and 4 materials the first three are used; with 3
            // submeshes and one material all slots get it, because the index is clamped to the
            // last.
            var slot = new Material[Mathf.Max(1, mesh.subMeshCount)];
            for (int s = 0; s < slot.Length; s++) slot[s] = mats[Mathf.Min(s, mats.Length - 1)];
            return slot;
        }

        GameObject NewRenderer(string name, Mesh mesh, Material[] mats, Transform parent)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterials = mats;
            // The editor's renderers neither cast nor receive shadows.
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            return go;
        }

        GameObject HeldModel(ItemId id)
        {
            // Bare hands have no held model; Show then shows nothing.
            if (id == ItemId.None) return null;
            // Models are built once per item and kept hidden when not shown.
            if (_held.TryGetValue(id, out GameObject existing)) return existing;
            GameObject go;
            // Sources are tried in order: firearm mesh, tool mesh, then a generic held mesh.
            if (WeaponModels.Has(id))                                 // a real firearm mesh, in hand
            {
                go = new GameObject("Held " + id);
                go.transform.SetParent(_vm.Holder, false);
                GameObject model = WeaponModels.Spawn(id, go.transform, _lit, _hq, false, true);
                // Anchor the mesh so the weapon's own origin is the grip — the
                // point the pose's "Положение" values are recorded against.
                model.transform.localPosition = -WeaponModels.Get(id).Rig.Grip;
            }
            else if (ToolModels.Has(id))                              // a real tool mesh, in hand
                go = NewRenderer("Held " + id, ToolModels.Get(id), ToolModels.MaterialsFor(id), _vm.Holder);
            else
            {
                // Generic held meshes get their materials per submesh, from the art library when
                // there is one.
                Mesh m = Models.Held(id);
                Material[] mats = _art != null
                    ? Fill(m, _art.Bark, _art.Steel, _lit, _art.Stone)
                    : Fill(m, _lit);
                go = NewRenderer("Held " + id, m, mats, _vm.Holder);
            }
            // Handed to the view-model so it is placed like any item the game holds.
            _vm.Adopt(go);
            return _held[id] = go;
        }

        GameObject GunModel(ItemId id)
        {
            // Cached per item and parented under the camera-side weapon parent, not the view-model
            // holder.
            if (_guns.TryGetValue(id, out GameObject existing)) return existing;
            GameObject go = WeaponModels.Spawn(id, _gunParent, _lit, _hq, false, true);
            // Passing true includes inactive children, so hidden parts also have shadows switched
            // off.
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                r.shadowCastingMode = ShadowCastingMode.Off;
                r.receiveShadows = false;
            }
            return _guns[id] = go;
        }

        // Makes one object visible and puts the default poses on the model.
        void Show(ItemId id)
        {
            // Only one model is visible at a time; the previous one is hidden, not destroyed.
            if (_shown != null) _shown.SetActive(false);
            _shown = null;
            _vm.SetItem(id);
            if (IsGun(id))
            {
                _shown = GunModel(id);
                _shown.SetActive(true);
                // The gun's rig is passed on so the view-model can lay the hands onto it.
                _vm.SetGun(_shown.transform, WeaponModels.Get(id).Rig);
            }
            else
            {
                // Non-gun items clear any gun the view-model still had.
                _vm.SetGun(null, null);
                _shown = HeldModel(id);
                if (_shown != null) _shown.SetActive(true);
            }
            _vm.SetVisible(true);
        }

        /// <summary>
        /// 12 cm from the wrist toward the elbow; Move and GatherHandles both use this distance.
        /// </summary>
        const float ElbowProxy = 0.12f;   // where the elbow handle sits from the wrist

        // One frame of the shared view-model pipeline, with the item pose applied
        // the way the game applies it. Called every frame from Update.
        void PoseNow(ItemId id, bool aim, float dt)
        {
            // Aiming is all or nothing here: 1 when requested and the item can aim, otherwise 0.
            float ads = aim && CanAim(id) ? 1f : 0f;
            // Hip FOV when not aiming; when aiming, the gun's own AdsFov, or AimFov for other
            // items.
            _cam.fieldOfView = ads > 0f ? (IsGun(id) ? Weapons.Get(id).AdsFov : AimFov) : HipFov;

            if (IsGun(id) && _shown != null)
            {
                // The gun's rest pose is written straight onto its own transform.
                WeaponRig rig = WeaponModels.Get(id).Rig;
                // The rest pose is built from the rig and the item's current table entry, so edits
                // to _work show up on the next frame.
                WeaponView.RestPose(rig, HandPoses.Get(id), ads, out Vector3 pos, out Quaternion rot);
                _shown.transform.localRotation = rot;
                // Turns the gun about its grip: whatever rot is, the grip point lands at pos +
                // rig.Grip; with an identity rotation the position is simply pos.
                _shown.transform.localPosition = pos + rig.Grip - rot * rig.Grip;
            }

            // Hand targets are cleared and the trigger is pulled fully only while aiming; SwingT
            // of −1 is passed with the aim amount.
            _vm.SetGunHands(HandTarget.None, HandTarget.None);
            _vm.TriggerPull = ads > 0f ? 1f : 0f;
            _vm.Animate(dt, new ViewModel.Motion { SwingT = -1f, Aim = ads });
        }

        // The pose the item has with nothing customized, measured the same way
        // the game lays the hands out — never written to disk.
        private HandPoses.Entry Defaults(ItemId id)
        {
            // Each item is measured once and cached for the editor's lifetime.
            if (_defaults.TryGetValue(id, out var e)) return e;
            // Suppress is saved and restored rather than reset, so a measurement nested inside
            // another keeps the outer value.
            ItemId prevSuppress = HandPoses.Suppress;      // don't measure yourself
            HandPoses.Suppress = id;
            // Show changes the visible model as a side effect; callers show their own item again
            // afterwards.
            Show(id);
            e = new HandPoses.Entry { item = id.ToString() };
            // Pass 0 measures the hip pose and pass 1 the aim pose.
            for (int pass = 0; pass < 2; pass++)
            {
                bool aim = pass == 1;
                var m = e.Mode(aim);
                if (IsGun(id))
                {
                    WeaponRig rig = WeaponModels.Get(id).Rig;
                    // Gun item poses come straight from the rig's ADS and hip values.
                    if (aim) WeaponView.AdsOf(rig, out m.itemPos, out m.itemEuler);
                    else WeaponView.HipOf(rig, out m.itemPos, out m.itemEuler);
                }
                else
                {
                    // Non-gun items use the aim values only when the hold pose can aim; otherwise
                    // the aim pass repeats the hip values.
                    ViewPoses.HoldPose p = ViewPoses.For(id);
                    bool use = aim && p.CanAim;
                    m.itemPos = use ? p.AimGrip : p.Grip;
                    // Turns the forward and up vectors into a rotation and stores it as Euler
                    // angles.
                    m.itemEuler = Quaternion.LookRotation(use ? p.AimFwd : p.Fwd, use ? p.AimUp : p.Up)
                        .eulerAngles;
                }
                // Three 0.05 s frames let the animated hands settle before capturing.
                for (int k = 0; k < 3; k++) PoseNow(id, aim, 0.05f);
                // A hand that cannot be captured is stored as an empty shape, so the entry never
                // holds nulls.
                m.right = _vm.CaptureHand(false) ?? new HandPoses.HandShape();
                m.left = _vm.CaptureHand(true) ?? new HandPoses.HandShape();
            }
            HandPoses.Suppress = prevSuppress;
            return _defaults[id] = e;
        }

        void Select(ItemId id)
        {
            if (NoHands(id)) return;                 // nothing to edit
            _editing = false;
            _undo.Clear();
            // Defaults runs first because it shows and poses the item itself.
            HandPoses.Entry def = Defaults(id);
            _cur = id;
            // A saved entry wins; otherwise a clone of the defaults is edited, so the cached
            // defaults stay untouched.
            HandPoses.Entry saved = HandPoses.Get(id);
            // Keep the very table entry — editing it in place is what makes the
            // item serialize its pose when saved.
            _work = saved ?? def.Clone();
            // An item that cannot aim always opens in hip mode.
            if (!CanAim(id)) _aim = false;
            Show(id);
            // Runs after Show so HasLeft reflects the new item; a left-side selection falls back
            // to the right hand when there is no left grip.
            if (_sel == Sel.Left || _sel == Sel.ElbowL) if (!HasLeft()) _sel = Sel.Right;
        }

        bool HasLeft() => _vm.GripOf(true) != null;

        void Next()
        {
            // If _cur is not in the list, IndexOf gives −1 and the first step lands on index 0.
            int i = _items.IndexOf(_cur);
            // Wraps around the list once; at d equal to the count it reaches the current item
            // again. An empty list does nothing.
            for (int d = 1; d <= _items.Count; d++)
            {
                ItemId id = _items[(i + d) % _items.Count];
                if (NoHands(id)) continue;
                Select(id);
                return;
            }
        }

        /// <summary>
        /// The aim mode is used only when it is requested and the item can aim.
        /// </summary>
        HandPoses.ModePose Mode => _work.Mode(_aim && CanAim(_cur));

        // ---- Editing + undo ----------------------------------------------

        // Starts one undo step: remembers the pose and puts the edited entry
        // into the table.
        void BeginEdit()
        {
            // Only the first call of a step records anything; later calls until EndEdit are
            // ignored.
            if (_editing) return;
            _editing = true;
            // The snapshot is taken before the change, so Undo restores the state from before this
            // step.
            _undo.Add(JsonUtility.ToJson(_work));
            // Beyond 40 steps the oldest snapshot is dropped.
            if (_undo.Count > 40) _undo.RemoveAt(0);
            // Puts _work into the table if it is not there yet, so the game-side lookups see the
            // edit straight away.
            if (HandPoses.Get(_cur) != _work) HandPoses.Set(_cur, _work);
            _unsaved = true;
        }

        void EndEdit() => _editing = false;

        void Undo()
        {
            // Closes any open step, so the next change starts a new one.
            _editing = false;
            if (_undo.Count == 0) { Say("Отменять нечего"); return; }
            string before = _undo[_undo.Count - 1];
            _undo.RemoveAt(_undo.Count - 1);
            // Overwrites _work in place, keeping the same object that the table holds.
            JsonUtility.FromJsonOverwrite(before, _work);
            Say("Отменено (осталось шагов: " + _undo.Count + ")");
        }

        /// <summary>
        /// The message stays for six seconds of real time; DrawBottom shows it.
        /// </summary>
        void Say(string s) { _status = s; _statusUntil = Time.realtimeSinceStartup + 6f; }

        /// <summary>
        /// Elbow selections edit the hand shape of their own side.
        /// </summary>
        HandPoses.HandShape Hand(Sel s) => s == Sel.Left || s == Sel.ElbowL ? Mode.left : Mode.right;

        bool IsLeft(Sel s) => s == Sel.Left || s == Sel.ElbowL;

        Quaternion CamRot => _cam.transform.rotation;

        // camDelta is a move of the grabbed point, in the camera's screen axes —
        // the sign of each component is what makes "drag right moves it right".
        void Move(Sel s, Vector3 camDelta)
        {
            HandPoses.ModePose m = Mode;
            switch (s)
            {
                // The item offset is added as given, in camera axes.
                case Sel.Item:
                    m.itemPos += camDelta;
                    break;
                case Sel.Right: case Sel.Left:
                    Transform grip = _vm.GripOf(s == Sel.Left);
                    if (grip == null) break;
                    // The camera-axis step is turned to world space, then into the grip parent's
                    // local space, in which the hand position is stored.
                    Vector3 worldStep = CamRot * camDelta;
                    Hand(s).pos += grip.parent.InverseTransformVector(worldStep);
                    break;
                case Sel.ElbowR: case Sel.ElbowL:
                    // The elbow handle sits on the forearm, a fixed distance from
                    // the wrist; dragging it swings the elbow around the wrist,
                    // keeping the forearm's length.
                    ViewArms arms = _vm.RealArms;
                    HandPoses.HandShape hand = Hand(s);
                    // When the real arm joints are not available, the elbow hint is simply moved
                    // by the delta.
                    if (arms == null || !arms.Joints(IsLeft(s), out Vector3 shoulder, out Vector3 elbow, out Vector3 wrist))
                    {
                        hand.elbow += camDelta;               // simplified rig
                        break;
                    }
                    // The forearm length is kept at no less than 15 cm.
                    float limb = Mathf.Max(0.15f, (elbow - wrist).magnitude);
                    // For example, with the elbow 30 cm from the wrist, the handle sits 12 cm
                    // along the forearm, is moved by the drag, and the new elbow lies 30 cm from
                    // the wrist in the handle's new direction.
                    Vector3 handle = wrist + (elbow - wrist).normalized * ElbowProxy + camDelta;
                    hand.elbow = wrist + (handle - wrist).normalized * limb;
                    break;
            }
        }

        // Rotating the grabbed object: the rotation is decomposed into yaw,
        // pitch and roll about the camera, so dragging right/down turn it the
        // way you expect even though the hand's natural axes are awkward.
        void Rotate(Sel s, float yaw, float pitch, float roll = 0f)
        {
            // Yaw about up, pitch about right, roll about forward, combined in that order.
            Quaternion step = Quaternion.AngleAxis(yaw, Vector3.up) *
                              Quaternion.AngleAxis(pitch, Vector3.right) *
                              Quaternion.AngleAxis(roll, Vector3.forward);
            HandPoses.ModePose m = Mode;
            switch (s)
            {
                case Sel.Item:
                    // The step is applied on the left, in the frame the item angles are expressed
                    // in.
                    m.itemEuler = (step * Quaternion.Euler(m.itemEuler)).eulerAngles;
                    break;
                case Sel.Right: case Sel.Left:
                    Transform grip = _vm.GripOf(s == Sel.Left);
                    if (grip == null) break;
                    // camFromGrip is the grip parent's rotation seen from the camera; conjugating
                    // the step with it turns a camera-axis rotation into the grip parent's axes
                    // before it is applied to the hand.
                    Quaternion camFromGrip = Quaternion.Inverse(CamRot) * grip.parent.rotation;
                    HandPoses.HandShape h = Hand(s);
                    h.euler = (Quaternion.Inverse(camFromGrip) * step * camFromGrip * Quaternion.Euler(h.euler))
                        .eulerAngles;
                    break;
            }
        }

        // Reset: the item pose values back to what this item has naturally.
        void ResetPose()
        {
            // Nothing is selected, so there is nothing to reset.
            if (_cur == ItemId.Count) return;
            // The undo snapshot comes first, so the reset itself can be undone.
            BeginEdit();
            HandPoses.Entry def = Defaults(_cur);
            // Defaults may have shown another model while measuring, so the current item is shown
            // again.
            Show(_cur);
            // A JSON round trip copies the default values into _work without replacing the object
            // held in the table.
            JsonUtility.FromJsonOverwrite(JsonUtility.ToJson(def), _work);
            EndEdit();
            Say("Поза сброшена к исходной (Ctrl+Z — вернуть)");
        }

        void CopyHandsToOtherMode()
        {
            // The call is refused for items that cannot aim, which makes reading _aim directly
            // below correct.
            if (!CanAim(_cur)) return;
            BeginEdit();
            HandPoses.ModePose from = _work.Mode(_aim), to = _work.Mode(!_aim);
            // Clones, so the two modes never share hand-shape objects.
            to.right = from.right.Clone();
            to.left = from.left.Clone();
            EndEdit();
            Say(_aim ? "Руки скопированы в «От бедра»" : "Руки скопированы в «В прицеле»");
        }

        // The posable things of the same family (handguns with handguns, rifles
        // with rifles, other items sharing the same hold pose).
        List<ItemId> SameClass(ItemId id)
        {
            // The current item and items without hands are never included.
            var same = new List<ItemId>();
            foreach (var other in _items)
            {
                if (other == id || NoHands(other)) continue;
                // Guns match guns with the same one-handed test; other items match items whose
                // hold pose compares equal.
                bool match = IsGun(id) ? IsGun(other) && Handgun(other) == Handgun(id)
                    : !IsGun(other) && ViewPoses.For(other) == ViewPoses.For(id);
                if (match) same.Add(other);
            }
            return same;
        }

        string CopyLabel(int n)
        {
            // Non-gun items get a generic label; guns are labelled by handgun or rifle family.
            if (!IsGun(_cur)) return $"Копировать на похожие ({n})";
            return Handgun(_cur) ? $"Копировать на все пистолеты ({n})"
                                 : $"Копировать на все винтовки ({n})";
        }

        // Puts this item's rig onto the others of the same family. Everything is
        // re-based against each item's own default, so a rifle with a different
        // grip ends up with the same *hold* expressed in its own numbers.
        void CopyToClass()
        {
            List<ItemId> same = SameClass(_cur);
            // With no matching items nothing is copied and no state changes.
            if (same.Count == 0) return;
            // A snapshot of this item, taken before Defaults below shows other items.
            HandPoses.Entry mine = _work.Clone();
            HandPoses.Entry myDef = Defaults(_cur);
            foreach (ItemId id in same)
            {
                // Each target starts from a clone of its own defaults, so its saved entry is
                // replaced, not merged.
                HandPoses.Entry def = Defaults(id);
                HandPoses.Entry e = def.Clone();
                for (int p = 0; p < 2; p++)
                {
                    bool aim = p == 1;
                    HandPoses.ModePose s = mine.Mode(aim), sd = myDef.Mode(aim);
                    HandPoses.ModePose o = e.Mode(aim), od = def.Mode(aim);
                    // Position offsets carry over as differences: mine 0.12, my default 0.10,
                    // their default 0.15 gives them 0.17.
                    o.itemPos = od.itemPos + (s.itemPos - sd.itemPos);
                    // My rotation relative to my default is applied on the left of their default
                    // rotation.
                    o.itemEuler = (Quaternion.Euler(s.itemEuler) * Quaternion.Inverse(Quaternion.Euler(sd.itemEuler))
                                   * Quaternion.Euler(od.itemEuler)).eulerAngles;
                    CopyHand(s.right, sd.right, o.right, od.right);
                    CopyHand(s.left, sd.left, o.left, od.left);
                }
                // The targets are written into the table without an undo snapshot.
                HandPoses.Set(id, e);
            }
            // Measuring the other items showed their models, so the current one is shown again.
            Show(_cur);                    // visible item refreshes to its own pose
            _unsaved = true;
            Say($"Скопировано на {same.Count} предм. — нажмите «Сохранить»");
        }

        static void CopyHand(HandPoses.HandShape s, HandPoses.HandShape sd,
                             HandPoses.HandShape o, HandPoses.HandShape od)
        {
            // Hand and elbow positions move by the same offset from default that the source hand
            // has.
            o.pos = od.pos + (s.pos - sd.pos);
            // Their default, then the inverse of my default, then my rotation; when my rotation
            // equals my default the result is their default.
            o.euler = (Quaternion.Euler(od.euler) * Quaternion.Inverse(Quaternion.Euler(sd.euler))
                       * Quaternion.Euler(s.euler)).eulerAngles;
            o.elbow = od.elbow + (s.elbow - sd.elbow);
            // Finger curls, trigger and offset mode are copied as absolute values, not as
            // differences.
            o.thumb = s.thumb; o.index = s.index; o.middle = s.middle; o.ring = s.ring; o.pinky = s.pinky;
            o.trigger = s.trigger;
            o.offsets = s.offsets;
        }

        void Save()
        {
            // The live entry is already in the table; make sure it's stored.
            if (HandPoses.Get(_cur) != _work && _unsaved) HandPoses.Set(_cur, _work);
            // The status line shows whatever message HandPoses.Save returns.
            Say(HandPoses.Save());
            _unsaved = false;
        }

        // Writes the whole table where it can be sent and opens that folder
        // when the platform allows it.
        void Export()
        {
            // Pending edits are written first so the exported file includes them.
            if (_unsaved)
            {
                HandPoses.Save();
                _unsaved = false;
            }
            string msg = HandPoses.Export(out string path);
            Say(msg);
            try
            {
                string folder = System.IO.Path.GetDirectoryName(path);
                // Opens the folder as a file URL with forward slashes; a failure to open it is
                // ignored.
                if (!string.IsNullOrEmpty(folder)) Application.OpenURL("file:///" + folder.Replace('\\', '/'));
            }
            catch (Exception) { }
        }

        void Close(bool save)
        {
            // Either writes the table or, when there were unsaved edits, reloads it from disk so
            // the game does not keep them.
            if (save) HandPoses.Save();
            else if (_unsaved) HandPoses.Load();   // drop unsaved changes
            // Destroying the object runs OnDestroy, which releases the scene resources.
            Destroy(gameObject);
        }

        // ---- Per-frame ----------------------------------------------------

        void Update()
        {
            // Real time, capped at 0.1 s, so a long hitch does not jump the animation.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            // Lighting is held at one fixed time value.
            _dayNight.Apply(0.42f, _cam, 400f);
            // Layout runs before PicRect below, so the texture matches this frame's picture size.
            Layout();

            // Render the camera into a texture sized to the picture area and let
            // OnGUI draw it; in full-screen mode it draws to the screen.
            if (_full) _cam.targetTexture = null;
            else
            {
                Rect r = PicRect();
                // Each side is at least 16 pixels.
                int w = Mathf.Max(16, Mathf.RoundToInt(r.width)), h = Mathf.Max(16, Mathf.RoundToInt(r.height));
                // The texture is rebuilt only when the picture size changes; the camera lets go of
                // the old one before it is released.
                if (_rt == null || _rt.width != w || _rt.height != h)
                {
                    _cam.targetTexture = null;
                    if (_rt != null) { _rt.Release(); Destroy(_rt); }
                    _rt = new RenderTexture(w, h, 24)
                    {
                        name = "Hand pose editor view",
                        antiAliasing = _hq ? 4 : 1,
                    };
                }
                _cam.targetTexture = _rt;
            }
            // The aspect is taken from the current target, texture or screen.
            _cam.ResetAspect();

            // Skipped until an item is selected.
            if (_cur != ItemId.Count) PoseNow(_cur, _aim, dt);

            // The screenshot happens once; _shotAt is cleared before the capture.
            if (_shotAt > 0f && Time.realtimeSinceStartup > _shotAt)
            {
                _shotAt = -1f;
                ScreenCapture.CaptureScreenshot(_shotPath);
                // The short delay gives the capture time to be written before the application
                // quits.
                Invoke(nameof(Quit), 1.5f);
            }
        }

        void Quit() => Application.Quit();

        // ---- Which object a pointer is grabbing ----------------------------
        //
        // The picture area in screen pixels (the y-down pixel space OnGUI draws in).
        Rect PicRect()
        {
            // In full-screen mode the picture is the whole screen.
            if (_full) return new Rect(0f, 0f, Screen.width, Screen.height);
            return new Rect(_view.x * _s, _view.y * _s, _view.width * _s, _view.height * _s);
        }

        // Picks the GUI scale and fits a 16:9 picture between the side panels,
        // leaving room for the buttons below. _view is in unscaled GUI units.
        void Layout()
        {
            // A 720-pixel-tall screen gives scale 1, clamped to 1–2.5. At 1920×1080: _s 1.5, width
            // 1280, room 1280−576 = 704, height min(396, 510) = 396, width 704, so the picture
            // sits at x 236, 704×396.
            _s = Mathf.Clamp(Screen.height / 720f, 1f, 2.5f);
            float w = Screen.width / _s, h = Screen.height / _s;
            // The room between panels never drops below 200 units, even on narrow screens.
            float room = Mathf.Max(200f, w - PanelL - PanelR);
            // 210 units are kept under the picture for the bottom buttons and help text.
            float ph = Mathf.Min(room * 9f / 16f, h - 210f);
            float pw = Mathf.Min(room, ph * 16f / 9f);
            _view = new Rect(PanelL + (room - pw) * 0.5f, 6f, pw, ph);
        }

        // Half the vertical field of view of the editor camera, as its tangent.
        float TanHalf()
        {
            // A global shader value divides the tangent; values below 0.01 count as 1, so an unset
            // value leaves the FOV unchanged.
            float zoom = Shader.GetGlobalFloat("_CinderViewModelFov");
            if (zoom < 0.01f) zoom = 1f;
            return Mathf.Tan(_cam.fieldOfView * 0.5f * Mathf.Deg2Rad) / zoom;
        }

        // World point → position in the preview rectangle (GUI pixels).
        bool ToGui(Vector3 world, out Vector2 gui, out float depth)
        {
            // Works in camera space: z is the distance along the view direction.
            Vector3 v = _cam.transform.InverseTransformPoint(world);
            depth = v.z;
            gui = default;
            // Points behind the camera or closer than 3 cm get no handle.
            if (v.z < 0.03f) return false;
            Rect r = PicRect();
            float t = TanHalf(), aspect = r.width / r.height;
            // Perspective division to −1…1 across the picture; a point on the camera axis gives
            // 0,0 and lands at the picture's centre.
            float nx = v.x / (v.z * t * aspect), ny = v.y / (v.z * t);
            // y is flipped because GUI pixels grow downward.
            gui = new Vector2(r.x + (nx * 0.5f + 0.5f) * r.width, r.y + (0.5f - ny * 0.5f) * r.height);
            return true;
        }

        // Pixels inside the rectangle → world move, at the depth the point is at.
        Vector3 GuiDeltaToCam(Vector2 d, float depth)
        {
            Rect r = PicRect();
            float t = TanHalf(), aspect = r.width / r.height;
            // The inverse of ToGui's scaling at a fixed depth: a drag of half the picture width at
            // depth 0.5 moves 0.5 · tan · aspect metres.
            float fx = d.x / (r.width * 0.5f) * depth * t * aspect;
            // Negated because GUI y grows downward while camera y grows upward.
            float fy = -d.y / (r.height * 0.5f) * depth * t;
            return new Vector3(fx, fy, 0f);
        }

        Vector3 ItemHandle()
        {
            // Uses the centre of the bounds of the enabled renderers.
            if (_shown != null)
            {
                bool any = false;
                Bounds b = default;
                foreach (var r in _shown.GetComponentsInChildren<Renderer>())
                {
                    if (!r.enabled) continue;
                    if (!any) { b = r.bounds; any = true; }
                    else b.Encapsulate(r.bounds);
                }
                if (any) return b.center;          // where the item sits, in hand
            }
            // Items with nothing drawn still need a handle: their pivot.
            return _vm.ItemPivot + _cam.transform.up * 0.06f;
        }

        void GatherHandles()
        {
            // All handles are reset each call; Ok starts false, so only the ones that project are
            // used.
            for (int i = 0; i < 5; i++) _handles[i] = new Handle { S = (Sel)i };
            var red = new Color(1f, 0.35f, 0.30f);
            var blue = new Color(0.35f, 0.65f, 1f);
            _handles[0].Ok = ToGui(ItemHandle(), out _handles[0].P, out _handles[0].Depth);
            _handles[0].C = new Color(1f, 0.85f, 0.2f);
            for (int i = 0; i < 2; i++)
            {
                bool left = i == 1;
                Transform grip = _vm.GripOf(left);
                // The right hand and elbow use indices 1 and 3, the left ones 2 and 4, matching
                // the Sel values.
                int at = left ? 2 : 1, atE = left ? 4 : 3;
                _handles[at].C = left ? blue : red;
                // Elbow handles take the hand's colour lightened toward white.
                _handles[atE].C = Color.Lerp(left ? blue : red, Color.white, 0.45f);
                // Without a grip on that side, the hand and elbow handles both stay off.
                if (grip == null) continue;
                _handles[at].Ok = ToGui(grip.position, out _handles[at].P, out _handles[at].Depth);
                // The elbow handle shows where the real arms put it, so what you
                // see is what the game will draw.
                ViewArms arms = _vm.RealArms;
                if (arms != null && arms.Joints(left, out Vector3 shoulder, out Vector3 elbow, out Vector3 wrist))
                {
                    Transform parent = arms.transform.parent;
                    // The elbow handle sits at the same 12 cm along the forearm that Move assumes.
                    Vector3 proxy = wrist + (elbow - wrist).normalized * ElbowProxy;
                    _handles[atE].Ok = ToGui(parent.TransformPoint(proxy), out _handles[atE].P,
                                             out _handles[atE].Depth);
                    // The wrist point is kept only for the connector line.
                    bool wristOk = ToGui(parent.TransformPoint(wrist), out Vector2 wristGui, out _);
                    if (left) { _wristL = wristGui; _wristLOk = wristOk; }
                    else { _wristR = wristGui; _wristROk = wristOk; }
                }
            }
        }

        bool OverPanels(Vector2 screen)
        {
            // In full-screen mode only the top-left button area counts as a panel.
            if (_full) return new Rect(8, 8, 220 * _s, 40 * _s).Contains(screen);
            // Outside full-screen mode, everything outside the picture counts as a panel.
            Rect pic = new Rect(_view.x * _s, _view.y * _s, _view.width * _s, _view.height * _s);
            return !pic.Contains(screen);
        }

        // Draggable points in the preview. Point handles (item, hands, elbows)
        // map the pointer onto the camera plane through the depth of the grabbed
        // point — dragging right moves it right. The right button rotates.
        void HandleGizmos()
        {
            Event e = Event.current;
            GatherHandles();
            Rect pic = PicRect();
            // Handles outside the picture are clamped 12 scaled pixels inside its edge and flagged
            // Off, so they stay visible and grabbable.
            float margin = 12f * _s;
            for (int i = 0; i < 5; i++)
            {
                if (!_handles[i].Ok) continue;
                Vector2 p = _handles[i].P;
                Vector2 c = new Vector2(Mathf.Clamp(p.x, pic.x + margin, pic.xMax - margin),
                                        Mathf.Clamp(p.y, pic.y + margin, pic.yMax - margin));
                _handles[i].Off = c != p;
                _handles[i].P = c;
            }
            // A connector stub is only meaningful where its end is on screen.
            if (!pic.Contains(_wristR)) _wristROk = false;
            if (!pic.Contains(_wristL)) _wristLOk = false;

            // Handles are drawn on repaint; input is refused while the close dialog is open.
            if (e.type == EventType.Repaint) DrawHandles();
            if (_askClose) return;

            if (e.type == EventType.MouseDown && !OverPanels(e.mousePosition))
            {
                if (e.button == 0)
                {
                    // A left click picks the nearest visible handle within 22 scaled pixels.
                    float best = 22f * _s; int picked = -1;
                    for (int i = 0; i < 5; i++)
                    {
                        if (!_handles[i].Ok) continue;
                        float d = Vector2.Distance(_handles[i].P, e.mousePosition);
                        if (d < best) { best = d; picked = i; }
                    }
                    if (picked >= 0) _sel = (Sel)picked;
                    // A click away from any handle still drags the current selection when its
                    // handle is visible.
                    if (picked >= 0 || _handles[(int)_sel].Ok) { _dragMove = true; BeginEdit(); }
                    e.Use();
                }
                else if (e.button == 1)
                {
                    // The right button always rotates the current selection; no handle is picked.
                    _dragRotate = true; BeginEdit();
                    e.Use();
                }
            }
            else if (e.type == EventType.MouseDrag)
            {
                if (_dragMove || _dragRotate)
                {
                    // Shift for fine control.
                    float k = e.shift ? 0.25f : 1f;
                    if (_dragMove)
                    {
                        Handle h = _handles[(int)_sel];
                        // A handle that did not project falls back to a depth of 0.4 m.
                        float depth = h.Ok ? h.Depth : 0.4f;
                        Move(_sel, GuiDeltaToCam(e.delta * k, depth));
                    }
                    else
                    {
                        // Rotating an elbow selection turns its hand instead.
                        Sel s = _sel == Sel.ElbowR ? Sel.Right : _sel == Sel.ElbowL ? Sel.Left : _sel;
                        // 0.4° per pixel, a quarter of that with Shift.
                        Rotate(s, e.delta.x * 0.4f * k, e.delta.y * 0.4f * k);
                    }
                    e.Use();
                }
            }
            else if (e.type == EventType.ScrollWheel && !OverPanels(e.mousePosition))
            {
                BeginEdit();
                // The wheel moves along camera z, 3 mm per unit or 0.5 mm with Shift; each notch
                // is its own undo step.
                Move(_sel, new Vector3(0f, 0f, -e.delta.y * (e.shift ? 0.0005f : 0.003f)));
                EndEdit();
                e.Use();
            }
        }

        void DrawHandles()
        {
            // Connectors first, so the point handles sit on top of them.
            void Line(Vector2 p, Vector2 q, Color c)
            {
                // Draws a 2-pixel line by turning the GUI matrix about p and drawing a stretched
                // texture, then restores the matrix and colour.
                var old = GUI.matrix;
                var oldC = GUI.color;
                Vector2 d = q - p; float len = d.magnitude;
                // Lines shorter than a pixel are skipped.
                if (len < 1f) return;
                GUIUtility.RotateAroundPivot(Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg, p);
                GUI.color = c;
                GUI.DrawTexture(new Rect(p.x, p.y - 1f, len, 2f), Texture2D.whiteTexture);
                GUI.matrix = old;
                GUI.color = oldC;
            }
            // The connector needs both the wrist point and the elbow handle to be visible.
            if (_wristROk && _handles[3].Ok) Line(_wristR, _handles[3].P, new Color(1, 1, 1, 0.5f));
            if (_wristLOk && _handles[4].Ok) Line(_wristL, _handles[4].P, new Color(1, 1, 1, 0.5f));

            Color prev = GUI.color;
            for (int i = 0; i < 5; i++)
            {
                Handle h = _handles[i];
                if (!h.Ok) continue;
                bool sel = (int)_sel == i;
                // The selected handle is drawn larger.
                float r = (sel ? 9f : 6.5f) * _s;
                // Handles clamped into the picture are drawn at half opacity.
                float a = h.Off ? 0.5f : 1f;
                GUI.color = sel ? new Color(1, 1, 1, a) : new Color(0f, 0f, 0f, 0.8f * a);
                // A border square 2 pixels larger than the handle, white for the selected one and
                // dark for the others.
                GUI.DrawTexture(new Rect(h.P.x - r - 2, h.P.y - r - 2, 2 * r + 4, 2 * r + 4), Texture2D.whiteTexture);
                GUI.color = new Color(h.C.r, h.C.g, h.C.b, a);
                GUI.DrawTexture(new Rect(h.P.x - r, h.P.y - r, 2 * r, 2 * r), Texture2D.whiteTexture);
                if (sel)
                {
                    GUI.color = Color.white;
                    string label = SelNames[i] + (h.Off ? " (за кадром)" : "");
                    Rect pic = PicRect();
                    float lw = 190 * _s;
                    float x0 = h.P.x + r + 4;
                    // The label moves to the left of the handle when it would run past the
                    // picture's right edge.
                    float lx = x0 + lw > pic.xMax ? h.P.x - r - 4 - lw : x0;
                    var anchor = lx < h.P.x ? TextAnchor.UpperRight : TextAnchor.UpperLeft;
                    var style = new GUIStyle(_shadow) { alignment = anchor };
                    GUI.Label(new Rect(lx, h.P.y - 10 * _s, lw, 22 * _s), label, style);
                }
            }
            GUI.color = prev;
        }

        void HandleKeys()
        {
            Event e = Event.current;
            if (e.type != EventType.KeyDown) return;
            // While the close dialog is open only Escape is handled, and it dismisses the dialog.
            if (_askClose)
            {
                if (e.keyCode == KeyCode.Escape) { _askClose = false; e.Use(); }
                return;
            }
            // Command counts as Control, so the shortcuts also work on macOS.
            bool ctrl = e.control || e.command;
            // 5 mm per key press, 1 mm with Shift.
            float step = e.shift ? 0.001f : 0.005f;
            Vector3 d = Vector3.zero;
            switch (e.keyCode)
            {
                case KeyCode.Z:
                    if (!ctrl) return;
                    Undo(); e.Use(); return;
                case KeyCode.S:
                    if (!ctrl) return;
                    Save(); e.Use(); return;
                // Arrows move in camera x and y, PageUp and PageDown in camera z, all through Move
                // below.
                case KeyCode.LeftArrow: d.x = -step; break;
                case KeyCode.RightArrow: d.x = step; break;
                case KeyCode.UpArrow: d.y = step; break;
                case KeyCode.DownArrow: d.y = -step; break;
                case KeyCode.PageUp: d.z = step; break;
                case KeyCode.PageDown: d.z = -step; break;
                case KeyCode.Tab:
                    _full = !_full; e.Use(); return;
                case KeyCode.Space:
                    if (CanAim(_cur)) _aim = !_aim;
                    e.Use(); return;
                case KeyCode.N:
                    Next(); e.Use(); return;
                case KeyCode.Alpha1: _sel = Sel.Item; e.Use(); return;
                case KeyCode.Alpha2: _sel = Sel.Right; e.Use(); return;
                case KeyCode.Alpha3:
                    // The left-side selections are ignored for items without a left grip.
                    if (HasLeft()) _sel = Sel.Left;
                    e.Use(); return;
                case KeyCode.Alpha4: _sel = Sel.ElbowR; e.Use(); return;
                case KeyCode.Alpha5:
                    if (HasLeft()) _sel = Sel.ElbowL;
                    e.Use(); return;
                case KeyCode.Escape:
                    // With unsaved edits Escape opens the close dialog instead of leaving.
                    if (_unsaved) _askClose = true;
                    else Close(false);
                    e.Use(); return;
                default:
                    return;
            }
            // Elbow steps are four times larger: 20 mm, or 4 mm with Shift.
            if (_sel == Sel.ElbowR || _sel == Sel.ElbowL) d *= 4f;   // elbows move in bigger steps
            BeginEdit();
            Move(_sel, d);
            EndEdit();
            e.Use();
        }

        void Styles()
        {
            // Styles are built once; later calls return right away.
            if (_label != null && _styleSize == 13) return;
            _styleSize = 13;
            _label = new GUIStyle(GUI.skin.label)
            {
                fontSize = 13,
                richText = true,
                wordWrap = true,
            };
            _label.normal.textColor = new Color(0.90f, 0.91f, 0.92f);
            _small = new GUIStyle(_label) { fontSize = 11 };
            _small.normal.textColor = new Color(0.70f, 0.72f, 0.75f);
            _shadow = new GUIStyle(_label)
                { fontSize = 13, fontStyle = FontStyle.Bold, wordWrap = false };
            _title = new GUIStyle(_label)
                { fontSize = 16, fontStyle = FontStyle.Bold, wordWrap = false };
            _btn = new GUIStyle(GUI.skin.button)
                { fontSize = 13, wordWrap = true };
            _row = new GUIStyle(GUI.skin.button)
            {
                fontSize = 13,
                alignment = TextAnchor.MiddleLeft,
                padding = new RectOffset(48, 6, 4, 4),
            };
        }

        /// <summary>
        /// Fills a rectangle with a flat colour and restores the previous GUI colour.
        /// </summary>
        static void Fill(Rect r, Color c)
        {
            Color old = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = old;
        }

        void OnGUI()
        {
            Styles();
            Event ev = Event.current;
            // rawType catches a mouse release even when another control used the event, so a drag
            // and its undo step always end.
            if (ev.rawType == EventType.MouseUp) { _dragMove = _dragRotate = false; EndEdit(); }
            // Input, picture and handles work in raw screen pixels; the panels below switch to a
            // scaled matrix.
            GUI.matrix = Matrix4x4.identity;     // pixel layout regardless of ui scale

            // Nothing is drawn until an item is selected.
            if (_cur == ItemId.Count) return;
            // Keys are handled before drawing so this frame already shows their effect.
            HandleKeys();

            if (!_full)
            {
                // In panel mode the whole screen is cleared and the rendered texture is drawn into
                // the picture rectangle.
                Fill(new Rect(0, 0, Screen.width, Screen.height), new Color(0.07f, 0.08f, 0.09f));
                if (_rt != null && ev.type == EventType.Repaint)
                    GUI.DrawTexture(PicRect(), _rt, ScaleMode.StretchToFill, false);
            }

            // Gizmos run before the panels; MouseDown over a panel is left to the panel buttons.
            HandleGizmos();

            // From here on all coordinates are unscaled GUI units, which is why w and h are
            // divided by _s.
            GUI.matrix = Matrix4x4.Scale(new Vector3(_s, _s, 1f));
            float w = Screen.width / _s, h = Screen.height / _s;

            if (_full)
            {
                if (GUI.Button(new Rect(8, 8, 210, 34), "Показать панели (Tab)", _btn)) _full = false;
                GUI.Label(new Rect(220 + 6, 8 + 4, 600, 30), "<b>" + NameOf(_cur) + "</b> — " +
                    (_aim && CanAim(_cur) ? "В прицеле" : "От бедра"), _shadow);
            }
            else
            {
                DrawList(new Rect(0, 0, PanelL, h));
                DrawProps(new Rect(w - PanelR, 0, PanelR, h));
                // The bottom area starts 6 units under the picture and fills the rest of the
                // middle column.
                DrawBottom(new Rect(PanelL, _view.yMax + 6, w - PanelL - PanelR, h - _view.yMax - 6));
            }
            // Drawn last, so the dialog sits on top of the panels.
            if (_askClose) DrawAskClose(w, h);
        }

        // ---- Left: item list ------------------------------------------------

        void DrawList(Rect r)
        {
            Fill(r, new Color(0.11f, 0.12f, 0.13f));
            GUI.Label(new Rect(r.x + 10, r.y + 8, r.width - 20, 24), "Предметы", _title);
            // Rows are 44 units tall with a 2-unit gap.
            float top = 38f, rh = 44f;
            Rect view = new Rect(r.x + 4, r.y + top, r.width - 8, r.height - top - 6);
            // The content is 18 units narrower than the view to leave space for the scrollbar.
            Rect content = new Rect(0, 0, view.width - 18, _items.Count * (rh + 2));
            _listScroll = GUI.BeginScrollView(view, _listScroll, content);
            for (int i = 0; i < _items.Count; i++)
            {
                ItemId id = _items[i];
                Rect row = new Rect(0, i * (rh + 2), content.width, rh);
                bool unable = NoHands(id);
                bool current = id == _cur;
                Color bg = GUI.color;
                // Items without hands are faded; the current item is tinted warm.
                GUI.color = unable ? new Color(1, 1, 1, 0.35f)
                          : current ? new Color(1f, 0.8f, 0.45f) : Color.white;
                // A green dot marks items that already have a table entry.
                string mark = NameOf(id) + (HandPoses.Has(id) ? "  <color=#8fd18f>●</color>" : "");
                _row.richText = true;
                // Rows for items without hands can be pressed but never select.
                if (GUI.Button(row, unable ? NameOf(id) + "\n<size=10>без рук</size>" : mark, _row) && !unable)
                    Select(id);
                GUI.color = bg;
                // The icon is drawn into the row's left padding after the button.
                Icons.Draw(new Rect(row.x + 6, row.y + 4, rh - 8, rh - 8), id, unable ? 0.35f : 1f);
            }
            GUI.EndScrollView();
        }

        // ---- Right: properties -----------------------------------------------

        Rect _p;                              // property region, panel-local (see DrawProps)
        /// <summary>
        /// Returns a row at the cursor and moves the cursor down by its height plus a 3-unit gap.
        /// </summary>
        Rect Line(float hgt = 22f)
        {
            Rect r = new Rect(_p.x, _y, _p.width, hgt);
            _y += hgt + 3f;
            return r;
        }

        // Properties, laid out in panel-local coordinates inside a scroll view.
        void DrawProps(Rect r)
        {
            Fill(r, new Color(0.11f, 0.12f, 0.13f));
            Rect view = new Rect(r.x + 4, r.y + 4, r.width - 8, r.height - 8);
            // Coordinates inside the scroll view start at 0, so _p is local to the panel.
            _p = new Rect(6, 0, view.width - 28, 0);
            // The content height comes from the previous frame's layout.
            _panelScroll = GUI.BeginScrollView(view, _panelScroll, new Rect(0, 0, view.width - 18, _contentH));
            _y = 4;

            GUI.Label(Line(24f), NameOf(_cur), _title);
            // The simplified stand-in rig does not match the real model, so the
            // saved pose would not match what the game shows.
            if (_vm.RealArms == null)
                GUI.Label(Line(36f), "<color=#ff9a6a>Модель персонажа не загрузилась: " +
                    "руки упрощённые, позы не сохранятся правильно.</color>", _small);
            Rect mode = Line(30f);
            bool canAim = CanAim(_cur);
            // The hip toggle shows as on whenever aiming is off or not possible.
            if (Toggle(new Rect(mode.x, mode.y, mode.width / 2 - 2, mode.height), !_aim || !canAim, "От бедра"))
                _aim = false;
            // The aim toggle is disabled for items that cannot aim.
            GUI.enabled = canAim;
            if (Toggle(new Rect(mode.x + mode.width / 2 + 2, mode.y, mode.width / 2 - 2, mode.height), _aim && canAim, "В прицеле"))
                _aim = true;
            GUI.enabled = true;
            if (!canAim) GUI.Label(Line(18f), "Этот предмет не прицеливается.", _small);
            _y += 4;

            GUI.Label(Line(22f), "<b>Что двигать</b> (клик по точке в картинке или 1–5):",
                      new GUIStyle(_label) { wordWrap = true, richText = true });
            bool hasLeft = HasLeft();
            // Two selection buttons per row: 0–1, 2–3, then 4 alone.
            for (int i = 0; i < 5; i += 2)
            {
                Rect row = Line(26f);
                for (int k = 0; k < 2 && i + k < 5; k++)
                {
                    var s = (Sel)(i + k);
                    // Left-side selections are disabled for items without a left grip.
                    GUI.enabled = !IsLeft(s) || hasLeft;
                    Rect c = new Rect(row.x + k * (row.width / 2 + 2), row.y, row.width / 2 - 2, row.height);
                    if (Toggle(c, _sel == s, SelNames[(int)s])) _sel = s;
                    GUI.enabled = true;
                }
            }
            _y += 4;

            HandPoses.ModePose m = Mode;
            if (_sel == Sel.Item)
            {
                // Item position shown in centimetres; values are stored in metres.
                PosRow("Положение (см)", ref m.itemPos, true);
                EulerRows("Поворот предмета (°)", ref m.itemEuler);
            }
            else if (_sel == Sel.Right || _sel == Sel.Left)
            {
                HandPoses.HandShape h = Hand(_sel);
                GUI.Label(Line(22f), "<b>Кисть</b>: тяните точку мышью, колесо — ближе/дальше",
                          new GUIStyle(_small) { wordWrap = true, richText = true });
                Transform grip = _vm.GripOf(_sel == Sel.Left);
                if (grip != null)
                {
                    // The hand's live grip position in camera space, converted to centimetres.
                    Vector3 cl = _cam.transform.InverseTransformPoint(grip.position);
                    GUI.Label(Line(22f), string.Format("В кадре: X {0:0.0}  Y {1:0.0}  Z {2:0.0} см",
                              cl.x * 100, cl.y * 100, cl.z * 100), _label);
                }
                EulerRows("Поворот кисти (°)", ref h.euler);
            }
            else
            {
                HandPoses.HandShape h = Hand(_sel);
                GUI.Label(Line(36f), "<b>Локоть</b>: тяните точку на предплечье — рука повернётся вокруг кисти.",
                          new GUIStyle(_small) { wordWrap = true, richText = true });
                PosRow("Подсказка локтя (см)", ref h.elbow, false);
            }

            _y += 6;
            FingerBlock("Пальцы правой руки", m.right);
            // The left-hand finger block appears only when there is a left grip.
            if (hasLeft) FingerBlock("Пальцы левой руки", m.left);

            if (canAim)
            {
                _y += 4;
                if (GUI.Button(Line(28f), _aim ? "Руки → в «От бедра»" : "Руки → в «В прицеле»", _btn))
                    CopyHandsToOtherMode();
            }
            // Warns when the view-model reports a reach shortfall of more than 5 mm, shown in
            // centimetres.
            if (_vm.GunOverReach > 0.005f)
                GUI.Label(Line(36f), string.Format("<color=#ff9a6a>Рука не дотягивается на {0:0} см — в игре " +
                          "оружие подтянется к лицу.</color>", _vm.GunOverReach * 100f),
                          new GUIStyle(_label) { richText = true, wordWrap = true });

            // Stored for the next frame's scroll view height.
            _contentH = _y + 10;
            GUI.EndScrollView();
        }

        bool Toggle(Rect r, bool on, string text)
        {
            Color c = GUI.backgroundColor;
            // On state only tints the button; the return value is whether it was pressed, not the
            // new state.
            if (on) GUI.backgroundColor = new Color(1f, 0.65f, 0.25f);
            bool pressed = GUI.Button(r, text, _btn);
            GUI.backgroundColor = c;
            return pressed;
        }

        void PosRow(string title, ref Vector3 v, bool cameraSpace)
        {
            GUI.Label(Line(22f), "<b>" + title + "</b>", _label);
            string[] axes = { "X (вправо)", "Y (вверх)", "Z (вперёд)" };
            for (int i = 0; i < 3; i++)
            {
                Rect rr = Line(24f);
                GUI.Label(new Rect(rr.x, rr.y, 92, rr.height), axes[i], _small);
                // Stored in metres, shown in centimetres with one decimal.
                GUI.Label(new Rect(rr.x + 92, rr.y, 70, rr.height), (v[i] * 100f).ToString("0.0"), _label);
                // 5 mm per press, 1 mm with Shift.
                float step = Event.current.shift ? 0.001f : 0.005f;
                if (GUI.Button(new Rect(rr.x + 164, rr.y, 44, rr.height), "−", _btn))
                { BeginEdit(); Vector3 dd = Vector3.zero; dd[i] = -step; Nudge(ref v, dd, cameraSpace); EndEdit(); }
                if (GUI.Button(new Rect(rr.x + 212, rr.y, 44, rr.height), "+", _btn))
                { BeginEdit(); Vector3 dd = Vector3.zero; dd[i] = step; Nudge(ref v, dd, cameraSpace); EndEdit(); }
            }
        }

        static void Nudge(ref Vector3 v, Vector3 d, bool cameraSpace)
        {
            // Adds the step to the vector.
            v = v + d;
        }

        // Three sliders over the Euler angles, shown in −180…180.
        void EulerRows(string title, ref Vector3 euler)
        {
            GUI.Label(Line(22f), "<b>" + title + "</b>", _label);
            GUI.Label(Line(16f), "или тяните правой кнопкой мыши в картинке",
                      new GUIStyle(_small) { wordWrap = true });
            string[] axes = { "Наклон X", "Поворот Y", "Крен Z" };
            for (int i = 0; i < 3; i++)
            {
                Rect rr = Line(22f);
                // DeltaAngle maps the stored 0–360 angle to −180…180; 350° shows as −10°.
                float v = Mathf.DeltaAngle(0f, euler[i]);
                GUI.Label(new Rect(rr.x, rr.y, 80, rr.height), axes[i], _small);
                float nv = GUI.HorizontalSlider(new Rect(rr.x + 80, rr.y + 5, rr.width - 136, rr.height),
                                                v, -180f, 180f);
                GUI.Label(new Rect(rr.xMax - 52, rr.y, 52, rr.height), v.ToString("0.0"), _label);
                // The step is not ended here; the mouse release in OnGUI ends it, so a whole
                // slider drag is one undo step.
                if (Mathf.Abs(nv - v) > 0.001f) { BeginEdit(); euler[i] = nv; }
            }
        }

        void FingerBlock(string title, HandPoses.HandShape hs)
        {
            GUI.Label(Line(22f), "<b>" + title + "</b>", _label);
            // In offset mode sliders run from −1 to 1 as changes to the automatic grip; otherwise
            // from 0 (open) to 1 (fist).
            bool rel = hs.offsets;
            GUI.Label(Line(16f), rel ? "Пальцы сами обхватывают рукоять; ползунки: −100 разогнуть … +100 согнуть сильнее"
                                     : "Старый формат: 0 — разжат, 100 — кулак (нажмите «Подогнать пальцы»)",
                      new GUIStyle(_small) { wordWrap = true });
            if (GUI.Button(Line(26f), "Подогнать пальцы" + (rel ? " (сбросить смещения)" : ""), _btn))
            {
                BeginEdit();
                // Refit is undoable like any other edit.
                hs.Refit();
                EndEdit();
                Say("Пальцы подогнаны к рукояти");
            }
            float lo = rel ? -1f : 0f;
            // The slider values are read once, before any change made in this loop.
            float[] vals = { hs.thumb, hs.index, hs.middle, hs.ring, hs.pinky };
            for (int i = 0; i < 5; i++)
            {
                Rect rr = Line(22f);
                GUI.Label(new Rect(rr.x, rr.y, 92, rr.height), FingerNames[i], _small);
                // In the old format the index slider is locked while it rests on the trigger.
                bool onTrigger = i == 1 && hs.trigger && !rel;
                GUI.enabled = !onTrigger;
                float nv = GUI.HorizontalSlider(new Rect(rr.x + 92, rr.y + 5, rr.width - 140, rr.height), vals[i], lo, 1f);
                GUI.enabled = true;
                GUI.Label(new Rect(rr.xMax - 44, rr.y, 44, rr.height),
                          onTrigger ? "спуск" : (rel && vals[i] > 0.005f ? "+" : "") + (vals[i] * 100f).ToString("0"), _label);
                // Tiny slider jitter below 0.0005 is not an edit.
                if (Mathf.Abs(nv - vals[i]) > 0.0005f)
                {
                    BeginEdit();
                    switch (i)
                    {
                        case 0: hs.thumb = nv; break;
                        case 1: hs.index = nv; break;
                        case 2: hs.middle = nv; break;
                        case 3: hs.ring = nv; break;
                        default: hs.pinky = nv; break;
                    }
                }
            }
            bool on = GUI.Toggle(Line(22f), hs.trigger, rel ? " Указательный на спуске (сам ложится на спуск при выстреле)"
                                                            : " Палец на спуске (указательный)");
            // The trigger toggle is its own one-step edit.
            if (on != hs.trigger) { BeginEdit(); hs.trigger = on; EndEdit(); }

            Rect r2 = Line(22f);
            GUI.Label(new Rect(r2.x, r2.y, 92, r2.height), "Все пальцы", _small);
            // The shared slider shows the average of the five fingers.
            float all = (hs.thumb + hs.index + hs.middle + hs.ring + hs.pinky) / 5f;
            float na = GUI.HorizontalSlider(new Rect(r2.x + 92, r2.y + 5, r2.width - 140, r2.height), all, lo, 1f);
            // Moving it shifts every finger by the same amount, each clamped to range: raising the
            // average from 0.4 to 0.6 adds 0.2, so a finger at 0.9 stops at 1.0.
            if (Mathf.Abs(na - all) > 0.0005f)
            {
                BeginEdit();
                float d = na - all;
                hs.thumb = Mathf.Clamp(hs.thumb + d, lo, 1f);
                hs.index = Mathf.Clamp(hs.index + d, lo, 1f);
                hs.middle = Mathf.Clamp(hs.middle + d, lo, 1f);
                hs.ring = Mathf.Clamp(hs.ring + d, lo, 1f);
                hs.pinky = Mathf.Clamp(hs.pinky + d, lo, 1f);
            }
            _y += 6;
        }

        // ---- Bottom buttons -----------------------------------------------

        void DrawBottom(Rect r)
        {
            // Six buttons share the width less five 6-unit gaps.
            float bw = (r.width - 30) / 6f, bh = 40f;
            float x = r.x;
            // Each call returns the next button slot and advances x.
            Rect B() { var c = new Rect(x, r.y, bw, bh); x += bw + 6; return c; }

            Color bg = GUI.backgroundColor;
            // The save button is tinted green while there are unsaved edits.
            GUI.backgroundColor = _unsaved ? new Color(0.5f, 1f, 0.5f) : bg;
            if (GUI.Button(B(), "Сохранить\n<size=10>Ctrl+S</size>", Rich(_btn))) Save();
            GUI.backgroundColor = bg;
            if (GUI.Button(B(), "Сбросить", _btn)) ResetPose();
            if (GUI.Button(B(), "Следующий предмет\n<size=10>N</size>", Rich(_btn))) Next();
            // The matching items are found again on every GUI event to label and enable the copy
            // button.
            List<ItemId> same = SameClass(_cur);
            GUI.enabled = same.Count > 0;
            if (GUI.Button(B(), CopyLabel(same.Count), Rich(_btn))) CopyToClass();
            GUI.enabled = true;
            if (GUI.Button(B(), "Экспорт\n<size=10>файл рядом с игрой</size>", Rich(_btn))) Export();
            if (GUI.Button(B(), "Выход\n<size=10>Esc</size>", Rich(_btn)))
            { if (_unsaved) _askClose = true; else Close(false); }

            // A recent Say message wins; otherwise an unsaved-changes reminder, or nothing.
            string status = Time.realtimeSinceStartup < _statusUntil ? _status
                            : _unsaved ? "Есть несохранённые изменения." : "";
            GUI.Label(new Rect(r.x, r.y + bh + 8, r.width, 36), "<color=#ffd27a>" + status + "</color>", _label);
            GUI.Label(new Rect(r.x, r.y + bh + 46, r.width, r.yMax - (r.y + bh + 46)),
                "Левая кнопка мыши — тянуть точку (жёлтая — предмет, красная/синяя — правая/" +
                "левая кисть, светлые — локти). Правая кнопка — крутить. " +
                "Колесо — ближе/дальше. Стрелки и PageUp/PageDown — сдвиг на 5 мм (с Shift — 1 мм). " +
                "Пробел — «От бедра»/«В прицеле»," +
                " Tab — во весь экран, Ctrl+Z — отменить, N — следующий предмет.",
                _small);
        }

        GUIStyle Rich(GUIStyle s)
        {
            // The style is built once from the first style passed in and that instance is returned
            // afterwards.
            if (_rich == null) _rich = new GUIStyle(s) { richText = true };
            return _rich;
        }

        void DrawAskClose(float w, float h)
        {
            // A 420×160 dialog centred in unscaled units.
            Rect box = new Rect(w / 2 - 210, h / 2 - 80, 420, 160);
            // A translucent cover dims the whole screen behind the dialog.
            Fill(new Rect(0, 0, w, h), new Color(0, 0, 0, 0.55f));
            Fill(box, new Color(0.15f, 0.16f, 0.18f));
            GUI.Label(new Rect(box.x + 16, box.y + 14, box.width - 32, 50),
                      "Есть несохранённые изменения. Сохранить перед выходом?", _label);
            // Three equal buttons with two 6-unit gaps inside 16-unit margins.
            float bw = (box.width - 32 - 12) / 3f;
            // Save and close, close without saving, or cancel, which just hides the dialog.
            if (GUI.Button(new Rect(box.x + 16, box.yMax - 56, bw, 40), "Сохранить", _btn)) Close(true);
            if (GUI.Button(new Rect(box.x + 16 + bw + 6, box.yMax - 56, bw, 40), "Не сохранять", _btn)) Close(false);
            if (GUI.Button(new Rect(box.x + 16 + 2 * (bw + 6), box.yMax - 56, bw, 40), "Отмена", _btn)) _askClose = false;
        }
    }
}
