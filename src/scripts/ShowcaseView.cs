/*
 * Builds a showcase for each monument of the Showcase kind and animates it. For each exhibit in
 * ShowcaseLayout.Exhibits, the constructor works out a position and asks Visual to spawn a prop,
 * an item model or a posed character. It then attaches a floating number-and-name label, which is
 * marked when the model could not be made. All of this hangs under one shared root, and the
 * constructor sets _root and _font before Visual and AddLabel use them. Each frame, Update shows
 * only the labels near the camera and turns them toward it, and runs the Demo loop on the
 * characters within 90 m.
 */
using System.Collections.Generic;
using GaldaLix.Shared;
using UnityEngine;

namespace GaldaLix.Client
{
    // The showcase shows what the game is made of: one of each thing, with its number and its name.
    // It uses the same models as the world and the same held items. The layout comes from the
    // shared code, which is what makes a number point at exactly one exhibit.
    public sealed class ShowcaseView
    {
        /// <summary>
        /// Labels farther than this from the camera are switched off in Update, which compares
        /// squared distances (4900).
        /// </summary>
        const float LabelRange = 70f;

        readonly List<Label> _labels = new List<Label>();
        readonly List<Mannequin> _people = new List<Mannequin>();

        public ShowcaseView(Transform parent, GameClient client, ArtLibrary art, Material lit)
        {
            foreach (var m in client.Monuments)
            {
                if (m.Place.Kind != MonumentKind.Showcase) continue;
                // The root is made only for the first showcase monument found. With no showcase,
                // _root stays null and Update returns at once.
                if (_root == null)
                {
                    _root = new GameObject("Showcase").transform;
                    _root.SetParent(parent, false);
                }
                // Text reads both _font and _font.material, so the font must be set before the
                // first AddLabel.
                _font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
                foreach (var e in ShowcaseLayout.Exhibits)
                {
                    var p = new Vector3(m.Place.X + e.X, m.Place.Y - 0.05f, m.Place.Z + e.Z);
                    // Only non-item exhibits are snapped to the terrain, sampling from 1.5 above
                    // the layout height. Items keep the monument height and are lifted in Visual.
                    if (e.Type != ExhibitType.Item && client.World != null)
                        p.y = client.World.GroundHeight(p.x, p.z, p.y + 1.5f);
                    bool shown = true;
                    // An exception from one exhibit is logged and only marks that label as
                    // modelless, so the rest of the showcase still gets built.
                    try { shown = Visual(e, p, art); }
                    catch (System.Exception x)
                    {
                        Debug.LogWarning("Showcase №" + e.Number + ": " + x.Message);
                        shown = false;
                    }
                    // Item labels are placed relative to the monument's Y, and other labels
                    // relative to the snapped ground point.
                    float height = e.Type == ExhibitType.Item ? m.Place.Y + e.LabelY : p.y + e.LabelY;
                    AddLabel(e, new Vector3(p.x, height, p.z), shown);
                }
                Debug.Log("Showcase: " + ShowcaseLayout.Exhibits.Count + " exhibits labelled");
            }
        }

        // The i-th valid entry, or the nearest valid one before it; null when there is none.
        public static ModelEntry Nth(ModelEntry[] list, int i)
        {
            if (list == null || list.Length == 0) return null;
            // The start index is clamped. With 4 entries and i = 7, the search starts at k = 3 and
            // walks down to the first valid entry.
            for (int k = Mathf.Min(i, list.Length - 1); k >= 0; k--)
                if (list[k] != null && list[k].Valid) return list[k];
            return null;
        }

        Transform _root;
        Font _font;

        bool Visual(Exhibit e, Vector3 p, ArtLibrary art)
        {
            var rot = Quaternion.Euler(0f, e.Yaw, 0f);
            switch (e.Type)
            {
                case ExhibitType.Foliage:
                {
                    if (art == null) return false;
                    ModelEntry m;
                    float scale = 1f;
                    // Each foliage kind chooses its own scale and LOD set. Boulders and dead
                    // trunks are sunk 0.08 and 0.12 into the ground.
                    var lods = ModelSpawn.PropLods;
                    switch ((FoliageProp)e.A)
                    {
                        case FoliageProp.Fern:   m = Nth(art.Ferns, e.B);  scale = 1.2f; lods = ModelSpawn.SmallLods; break;
                        case FoliageProp.Stump:  m = art.Stump; scale = 0.65f; break;
                        case FoliageProp.Boulder:m = Nth(ArtLibrary.Closed(art.Boulders), e.B); scale = 0.8f; lods = ModelSpawn.RockLods; p.y -= 0.08f; break;
                        case FoliageProp.DeadTrunk: m = Nth(art.DeadTrunks, e.B); scale = 1.1f; p.y -= 0.12f; break;
                        default: m = Nth(art.Saplings, e.B); scale = 1.2f; break;   // Sapling
                    }
                    if (m == null || !m.Valid) return false;
                    ModelSpawn.Place(m, _root, p, rot, Vector3.one * scale, lods, true);
                    return true;
                }
                case ExhibitType.Item:
                {
                    var go = IconModels.BuildKept(IconModels.Key((ItemId)e.A));
                    if (go == null) return false;
                    go.name = "Exhibit " + e.Number;
                    go.transform.SetParent(_root, false);
                    // Bounds are measured twice: once to pick the scale and again after scaling to
                    // place the model. For example, a 1.8 longest side gives 0.5 and a 0.1 side
                    // gives 2. A zero size keeps 1, avoiding a division by zero.
                    var b = Bounds(go);
                    float longest = Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z));
                    // Scaled to read at arm's length, without swallowing a pistol or leaving a charge
                    // smaller than the number under it.
                    float want = longest > 0.9f ? 0.9f / longest : longest < 0.2f && longest > 0.0001f ? 0.2f / longest : 1f;
                    go.transform.localScale = Vector3.one * want;
                    b = Bounds(go);
                    float lift = p.y + 0.8f;
                    // Centres the scaled bounds over p horizontally and sets the bottom 0.01 above
                    // a point 0.8 over p.y.
                    go.transform.position += new Vector3(p.x - b.center.x, lift - b.min.y + 0.01f, p.z - b.center.z);
                    return true;
                }
                case ExhibitType.Character:
                {
                    var lib = CharacterLibrary.Instance;
                    if (lib == null || !lib.Valid) return false;
                    CharacterEntry ch = null;
                    // Matches by layout name, and the last usable match wins. If no name matches,
                    // it falls back to the entry at index e.A when that one is usable.
                    foreach (var c in lib.Characters)
                        if (CharacterLibrary.Usable(c) && c.Name == ShowcaseLayout.CharacterNames[e.A]) ch = c;
                    if (ch == null && e.A < lib.Characters.Length && CharacterLibrary.Usable(lib.Characters[e.A]))
                        ch = lib.Characters[e.A];
                    if (ch == null) return false;
                    var t = new GameObject("Exhibit " + e.Number).transform;
                    t.SetParent(_root, false);
                    t.SetPositionAndRotation(p, rot);
                    // The same id, 60000 plus the exhibit number, is given to the avatar and to
                    // the body it drives. e.B picks the gear: nonzero allows a face mask, 2 adds a
                    // bone helmet and 3 a metal helmet.
                    var av = PlayerAvatar.Create(ch, lib.Controller, t, 60000 + e.Number);
                    var body = new RemotePlayer { Id = 60000 + e.Number, X = p.x, Y = p.y, Z = p.z, Yaw = e.Yaw };
                    av.Gear.FaceMaskAllowed = e.B != 0;
                    if (e.B == 2) body.Wear[0] = ItemId.BoneHelmet;
                    if (e.B == 3) body.Wear[0] = ItemId.MetalHelmet;
                    // GearVersion changes with e.B, giving each variant a different value from 1 +
                    // e.B.
                    body.GearVersion = 1 + e.B;
                    _people.Add(new Mannequin { Avatar = av, Body = body, Pos = p });
                    return true;
                }
            }
            return true;
        }

        static Bounds Bounds(GameObject go)
        {
            var rs = go.GetComponentsInChildren<Renderer>(true);
            // With no renderers, a 0.2 box at the object's position is used, so Visual's scaling
            // leaves the object at scale 1.
            if (rs.Length == 0) return new Bounds(go.transform.position, Vector3.one * 0.2f);
            var b = rs[0].bounds;
            for (int i = 1; i < rs.Length; i++) b.Encapsulate(rs[i].bounds);
            return b;
        }

        void AddLabel(Exhibit e, Vector3 at, bool shown)
        {
            var go = new GameObject("Label " + e.Number);
            go.transform.SetParent(_root, false);
            go.transform.position = at;
            // Small exhibits get labels about a third the size: 0.32 and 0.11 instead of 0.9 and
            // 0.34.
            float big = e.Small ? 0.32f : 0.9f;
            float small = e.Small ? 0.11f : 0.34f;
            string name = shown ? e.Name : e.Name + " (нет модели)";
            // Each line is drawn twice: in colour, then as a dark copy shifted right, down and
            // 0.02 back, which acts as a drop shadow. The number sits small × 1.3 above the name.
            Text(go.transform, e.Number.ToString(), big, new Vector3(0f, small * 1.3f, 0f), new Color(1f, 0.85f, 0.35f), FontStyle.Bold);
            Text(go.transform, e.Number.ToString(), big, new Vector3(big * 0.04f, small * 1.3f - big * 0.04f, 0.02f), new Color(0f, 0f, 0f, 0.85f), FontStyle.Bold);
            Text(go.transform, name, small, Vector3.zero, Color.white, FontStyle.Normal);
            Text(go.transform, name, small, new Vector3(small * 0.06f, -small * 0.06f, 0.02f), new Color(0f, 0f, 0f, 0.85f), FontStyle.Normal);
            _labels.Add(new Label { T = go.transform, Go = go });
        }

        void Text(Transform parent, string s, float height, Vector3 offset, Color color, FontStyle style)
        {
            var go = new GameObject("Text");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = offset;
            var tm = go.AddComponent<TextMesh>();
            tm.font = _font;
            tm.fontSize = 96;
            tm.fontStyle = style;
            // Character size is derived from the requested height and the fixed 96 font size, so
            // label size follows height alone.
            tm.characterSize = height * 10f / 96f;
            tm.anchor = TextAnchor.LowerCenter;
            tm.alignment = TextAlignment.Center;
            tm.color = color;
            tm.text = s;
            var r = go.GetComponent<MeshRenderer>();
            r.sharedMaterial = _font.material;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
        }

        public void Update(Camera cam)
        {
            if (_root == null || cam == null) return;
            var here = cam.transform.position;
            foreach (var l in _labels)
            {
                var to = l.T.position - here;
                // Distance is compared squared to avoid a square root. Active state is only
                // toggled when it changes.
                bool near = to.sqrMagnitude < LabelRange * LabelRange;
                if (l.Go.activeSelf != near) l.Go.SetActive(near);
                if (!near) continue;
                // Zeroing y keeps labels upright, turning them only around the vertical. The
                // length check skips LookRotation when the camera is almost exactly at the label.
                to.y = 0f;
                if (to.sqrMagnitude > 0.0001f) l.T.rotation = Quaternion.LookRotation(to);
            }
            float dt = Time.deltaTime;
            foreach (var p in _people)
            {
                if (p.Avatar == null) continue;
                // Mannequins 90 m or more away are skipped completely, so their demo timer pauses
                // until the camera returns.
                if ((p.Pos - here).sqrMagnitude >= 90f * 90f) continue;
                Demo(p, dt);
                p.Avatar.Drive(p.Body, p.Pos, dt, here, Settings.IsMobile);
            }
        }

        // Twelve scenes of 3.5 s each; an action is fired once as its scene begins.
        static void Demo(Mannequin m, float dt)
        {
            var b = m.Body;
            m.T += dt;
            // The loop is 42 s long. For example, T = 8 gives scene 2 (8 / 3.5 = 2.28) with sc =
            // 1.0 s into it.
            int scene = ((int)(m.T / 3.5f)) % 12;
            float sc = m.T % 3.5f;
            // once is true only on the first frame of a new scene.
            bool once = scene != m.Step;
            m.Step = scene;
            b.Crouched = scene == 1; b.Aiming = false; b.Wounded = scene == 11;
            b.Held = scene switch { 2 or 3 or 4 => ItemId.Rifle, 5 or 6 => ItemId.Bow, 7 => ItemId.Hatchet, _ => ItemId.None };
            bool aim = scene == 3 || scene == 5 || scene == 6;
            if (aim) b.Aiming = true;

            var av = m.Avatar;
            if (scene == 3 && once) av.OnShot();
            if (scene == 4 && once) av.OnReload();
            if (scene == 6 && once) av.OnLaunch();
            // In scene 7 the attack repeats: Repeat(sc, 1.2) < dt is true on the frame that
            // crosses each multiple of 1.2 s.
            if (scene == 7 && (once || Mathf.Repeat(sc, 1.2f) < dt)) av.OnAttack();
            if (scene == 8 && once) av.OnUse(FxKind.Eat);
            if (scene == 9 && once) av.OnUse(FxKind.Heal);
            if (scene == 10 && once) av.OnHit(m.Pos + Vector3.up * 1.3f + Vector3.right * 0.4f, false, false);
            // The second hit fires once, on the frame where sc passes 1.5 s.
            if (scene == 10 && sc > 1.5f && sc - dt <= 1.5f) av.OnHit(m.Pos + Vector3.up * 1.65f + Vector3.forward * 0.2f, true, false);
        }

        sealed class Label { public Transform T; public GameObject Go; }

        sealed class Mannequin
        {
            public PlayerAvatar Avatar;
            public RemotePlayer Body;
            public Vector3 Pos;
            /// <summary>
            /// Starting at -1 makes the very first frame, scene 0, count as a scene change.
            /// </summary>
            public int Step = -1;
            public float T;
        }
    }
}
