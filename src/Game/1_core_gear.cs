/*
 * Keeps one animated avatar body for each guard that the client knows about. Each Update creates
 * bodies for new guards, copies their visibility, position, yaw and hurt state onto them, and
 * destroys bodies whose guards have left. A body uses the Swat character with dyed copies of its
 * own materials and no gear. When Swat is absent, a fallback character gets a suit material, one
 * shade's gear rig and padded shell meshes instead. The gear rigs are static and built once, one
 * set per shade, and the constructor registers all of them with AvatarEquipment. Weapon events
 * carry avatar ids, and Muzzle and OnShot map those ids back to guard bodies by subtracting a
 * fixed base.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using GaldaLix.Shared;

namespace GaldaLix.Client
{
    /// Remote enforcers rendered like the players they shoot: the body blueprint's Swat character (a mercenary kitted
    /// out with tactical gear while the blueprint is missing), animated by PlayerAvatar. The body is a plain remote
    /// entity, driven by GuardView.Update like a remote player.
    public sealed class GuardView {

        /// <summary>
        /// Every guard avatar id is this base plus the guard id; Muzzle and OnShot subtract it
        /// again, and IsGuard treats any source at or above it as a guard.
        /// </summary>
        private const int AvatarBaseId = 1048576;

        /// <summary>
        /// Built lazily by Variant and shared by all instances: for each entry in Shades it holds
        /// one array of head, body and legs gear.
        /// </summary>
        private static GearDef[][] _variants;

        // Colour offsets for gear in the shades of the rig.
        private static readonly Color[] Shades = { Color.white, new(0.90f, 0.94f, 0.88f), new(1.07f, 1.04f, 0.97f) };

        /// <summary>
        /// Builds one gear part; euler defaults to no rotation and bone defaults to Hips, so only B
        /// has to name a bone.
        /// </summary>
        private static GearPart P(GearAnchor a, GearShape s, GearSurface f, Vector3 o, Vector3 size,
                                  Vector3 euler = default, HumanBodyBones bone = HumanBodyBones.Hips)
            => new() { Anchor = a, Bone = bone, Shape = s, Surface = f, Offset = o, Size = size, Euler = euler };

        /// <summary>
        /// Shorthand for a part anchored to a named bone, as the knee pads below use.
        /// </summary>
        private static GearPart B(HumanBodyBones bone, GearShape s, GearSurface f, Vector3 o, Vector3 size, Vector3 euler = default)
            => P(GearAnchor.Bone, s, f, o, size, euler, bone);

        /// The whole rig, once per shade.
        public static GearDef[] Variant(int i)
        {
            // The constructor calls Variant for every shade, so the rigs are normally built while
            // the view is constructed.
            _variants ??= BuildVariants();
            // The double modulo wraps any int, negatives included, into the Shades range: i = -1
            // gives ((-1 % 3) + 3) % 3 = 2.
            return _variants[((i % Shades.Length) + Shades.Length) % Shades.Length];
        }

        private static GearDef[][] BuildVariants()
        {
            var defs = new GearDef[Shades.Length][];
            for (int i = 0; i < Shades.Length; i++)
            {
                var s = Shades[i];
                // Only parts passed through T take this shade's tint, which here is just the first
                // two head parts; the rest keep whatever tint GearPart starts with.
                GearPart T(GearPart p) { p.Tint = s; return p; }
                // Head: mask + plated shell, goggles, filters on the mask.
                var head = new GearDef
                {
                    Slot = ArmorSlot.Head, Hide = 8193,
                    Parts = new[]
                    {
                        T(P(GearAnchor.Head, GearShape.Sphere, GearSurface.Suit,  new(0, 0.02f, -0.06f), new(1.12f, 1.22f, 1.16f))),
                        T(P(GearAnchor.Head, GearShape.Cylinder, GearSurface.Suit, new(0, -1.05f, -0.12f), new(0.86f, 0.75f, 0.9f))),
                        P(GearAnchor.Head, GearShape.Dome,     GearSurface.HelmetShell, new( 0,    0.34f, -0.08f), new(1.24f, 1.06f, 1.32f)),
                        P(GearAnchor.Head, GearShape.Ring,     GearSurface.MaskRubber,  new( 0,    0.31f, -0.08f), new(1.27f, 0.10f, 1.35f)),
                        P(GearAnchor.Head, GearShape.Box,      GearSurface.Filter,      new(0,    0.62f, 1.12f),  new(0.3f, 0.18f, 0.12f), new(-30, 0, 0)),
                        P(GearAnchor.Head, GearShape.Sphere, GearSurface.MaskRubber, new( 0,    -0.20f, 0.48f), new(0.90f, 0.95f, 0.64f)),      // chin rubber, pressed forward
                        P(GearAnchor.Head, GearShape.Box,    GearSurface.MaskRubber,      new( 0,    0.08f, 0.94f),  new(1.30f, 0.56f, 0.18f), new(-10, 0, 0)),
                        P(GearAnchor.Head, GearShape.Box,    GearSurface.Visor,           new( 0,    0.08f, 1.02f),  new(1.14f, 0.42f, 0.06f), new(-10, 0, 0)),
                        P(GearAnchor.Head, GearShape.Cylinder, GearSurface.Filter,      new( 0,    -0.6f, 1.02f),  new(0.28f, 0.30f, 0.28f), new(70, 0, 0)),
                        P(GearAnchor.Head, GearShape.Cylinder, GearSurface.MaskRubber,        new( 0,    -0.62f, 1.08f), new(0.18f, 0.32f, 0.18f), new(70, 0, 0)), // filter cap
                        P(GearAnchor.Head, GearShape.Cylinder, GearSurface.Filter,      new(-0.56f, -0.66f, 0.84f), new(0.36f, 0.44f, 0.36f), new(65, 0,  30)), // canister,
                        P(GearAnchor.Head, GearShape.Cylinder, GearSurface.Filter,      new( 0.56f, -0.66f, 0.84f), new(0.36f, 0.44f, 0.36f), new(65, 0, -30)), // one each cheek
                        // A rubber cuff seats each canister at the mask wall
                        P(GearAnchor.Head, GearShape.Ring, GearSurface.MaskRubber, new(-0.53f, -0.62f, 0.76f), new(0.38f, 0.10f, 0.38f), new(65, 0,  30)),
                        P(GearAnchor.Head, GearShape.Ring, GearSurface.MaskRubber, new( 0.53f, -0.62f, 0.76f), new(0.38f, 0.10f, 0.38f), new(65, 0, -30)),
                    }
                };

                // The torso shell carries the shade through ShellTint, while every chest part is
                // left untinted.
                var body = new GearDef
                {
                    Slot = ArmorSlot.Body, Hide = 2052,
                    Shell = "ShellTorso", ShellSurface = GearSurface.Suit, ShellTint = s,
                    Parts = new[]
                    {
                        P(GearAnchor.Chest, GearShape.Box, GearSurface.MaskRubber, new(0.12f, -0.35f, 1.1f), new(0.09f, 2f, 0.06f)),
                        // Ballistic plates
                        P(GearAnchor.Chest, GearShape.Ring,        GearSurface.MaskRubber, new(0, -1f, 0f),    new(1.13f, 0.12f, 1.2f)),
                        P(GearAnchor.Chest, GearShape.Box,   GearSurface.Carrier, new(0, -0.2f,  1.06f), new(1.50f, 1.50f, 0.22f), new(-5, 0, 0)),
                        P(GearAnchor.Chest, GearShape.Box,   GearSurface.Carrier, new(0, -0.15f, -1.08f), new(1.50f, 1.55f, 0.24f), new(4,  0, 0)),

                        // Dump pouch + shoulder straps.
                        P(GearAnchor.Chest, GearShape.Ring,        GearSurface.Carrier,    new(0, -0.72f, 0f),     new(1.08f, 0.50f, 1.14f)),
                        P(GearAnchor.Chest, GearShape.Box,   GearSurface.Carrier, new(-0.42f, 0.92f, 0f), new(0.34f, 0.14f, 2.2f)),
                        P(GearAnchor.Chest, GearShape.Box,   GearSurface.Carrier, new( 0.42f, 0.92f, 0f), new(0.34f, 0.14f, 2.2f)),

                        // Plate rubber.
                        P(GearAnchor.Chest, GearShape.Box, GearSurface.MaskRubber, new(0,  0.12f, 1.19f), new(1.40f, 0.07f, 0.05f), new(-5, 0, 0)),
                        P(GearAnchor.Chest, GearShape.Box, GearSurface.MaskRubber, new(0, -0.12f, 1.20f), new(1.40f, 0.07f, 0.05f), new(-5, 0, 0)),
                        P(GearAnchor.Chest, GearShape.Box, GearSurface.MaskRubber, new(0,  0.12f, -1.22f), new(1.40f, 0.07f, 0.05f)),

                        // Drop pouches.
                        P(GearAnchor.Chest, GearShape.Box, GearSurface.Carrier, new(-0.46f, -0.66f, 1.28f), new(0.4f, 0.6f, 0.28f)),
                        P(GearAnchor.Chest, GearShape.Box, GearSurface.Carrier, new( 0,    -0.66f, 1.28f), new(0.4f, 0.6f, 0.28f)),
                        P(GearAnchor.Chest, GearShape.Box, GearSurface.Carrier, new( 0.46f, -0.66f, 1.28f), new(0.4f, 0.6f, 0.28f)),

                        // Rubber buckles.
                        P(GearAnchor.Chest, GearShape.Box, GearSurface.MaskRubber, new(-0.46f, -0.37f, 1.4f), new(0.36f, 0.10f, 0.07f)),
                        P(GearAnchor.Chest, GearShape.Box, GearSurface.MaskRubber, new( 0,    -0.37f, 1.4f), new(0.36f, 0.10f, 0.07f)),
                        P(GearAnchor.Chest, GearShape.Box, GearSurface.MaskRubber, new( 0.46f, -0.37f, 1.4f), new(0.36f, 0.10f, 0.07f)),

                        P(GearAnchor.Chest, GearShape.Box, GearSurface.Filter, new(0.50f, 0.25f, 1.22f), new(0.26f, 0.36f, 0.20f)),

                        // Back rig
                        P(GearAnchor.Chest, GearShape.Cylinder, GearSurface.Filter, new(0, -0.3f, -1.75f), new(0.42f, 2f, 0.6f)),
                        P(GearAnchor.Chest, GearShape.Cylinder, GearSurface.MaskRubber, new(0, 0.78f, -1.75f), new(0.16f, 0.3f, 0.22f)),
                        P(GearAnchor.Chest, GearShape.Cylinder, GearSurface.MaskRubber,     new(-0.62f, 0.9f, -0.6f), new(0.1f, 1.4f, 0.14f), new(55, 0, 0)),
                    }
                };

                // The legs shell is dyed per shade like the torso; the hip parts and the
                // bone-anchored knee parts are untinted.
                var legs = new GearDef
                {
                    Slot = ArmorSlot.Legs, Hide = 1416,
                    Shell = "ShellLegs", ShellSurface = GearSurface.Suit, ShellTint = s,
                    Parts = new[]
                    {
                        // One wide band at the hips, and a pad on each side.
                        P(GearAnchor.Hips, GearShape.Ring,     GearSurface.Carrier, new(0, 0.50f, 0f), new(1.16f, 0.24f, 1.23f)),
                        P(GearAnchor.Hips, GearShape.Box, GearSurface.Carrier, new( 1.05f, 0.1f, 0.3f), new(0.32f, 0.7f, 0.72f)),
                        P(GearAnchor.Hips, GearShape.Box, GearSurface.MaskRubber,  new(-1.02f, 0.15f, -0.2f), new(0.30f, 0.55f, 0.6f)),

                        // Knee pads + buckle, per leg.
                        B(HumanBodyBones.LeftLowerLeg,  GearShape.Box, GearSurface.Carrier, new(0, -0.15f, 0.56f), new(0.78f, 0.95f, 0.30f)),
                        B(HumanBodyBones.RightLowerLeg, GearShape.Box, GearSurface.Carrier, new(0, -0.15f, 0.56f), new(0.78f, 0.95f, 0.30f)),
                        B(HumanBodyBones.LeftLowerLeg,  GearShape.Box, GearSurface.MaskRubber,    new(0, -0.15f, 0.72f), new(0.60f, 0.66f, 0.10f)),
                        B(HumanBodyBones.RightLowerLeg, GearShape.Box, GearSurface.MaskRubber,    new(0, -0.15f, 0.72f), new(0.60f, 0.66f, 0.10f)),
                    }
                };

                // Each shade's rig is always ordered head, body, legs.
                defs[i] = new[] { head, body, legs };
            }
            return defs;
        }

        readonly Transform _parent;
        readonly GameClient _client;
        /// <summary>
        /// Live bodies keyed by guard id, filled by Create and emptied as guards disappear from the
        /// client.
        /// </summary>
        readonly Dictionary<int, Body> _bodies = new();
        /// <summary>
        /// Reused scratch list, so ids are collected first and removed only after the dictionary
        /// loop, since removing entries during a foreach over the dictionary throws.
        /// </summary>
        readonly List<int> _gone = new();
        /// <summary>
        /// Suit materials keyed by character and shade, so guards that share both also share one
        /// material.
        /// </summary>
        readonly Dictionary<(CharacterEntry, int), Material> _suits = new();
        /// <summary>
        /// Maps each original shell mesh to its padded copy; Inflate also checks the values so that
        /// a copy is never padded again.
        /// </summary>
        readonly Dictionary<Mesh, Mesh> _inflated = new();

        // Crowd-dyed copies of the cast's own character materials, cached per body surface AND shade.
        // Flesh (the Skin flag) never qualifies.
        readonly Dictionary<(Material, int), Material> _tinted = new();

        /// Tints multiply the shared character materials' own colour.
        public static Color GuardTint = new(0.86f, 0.86f, 0.82f);

        /// <summary>
        /// Registers all 9 gear defs (3 shades of head, body and legs) with the static
        /// AvatarEquipment.ExtraBoneDefs when the view is built.
        /// </summary>
        public GuardView(Transform parent, GameClient client)
        {
            _parent = parent;
            _client = client;
            var defs = new List<GearDef>();
            for (int i = 0; i < Shades.Length; i++) defs.AddRange(Variant(i));
            AvatarEquipment.ExtraBoneDefs = defs;
        }

        /// Remote step clock for a guard, -1 when they are not on screen.
        public float Gait(int id)
            => _bodies.TryGetValue(id, out var b) && b.Avatar != null && b.Root.activeSelf ? b.Avatar.GaitPhase : -1f;

        /// <summary>
        /// Runs once per frame; until the character library exists and is valid it does nothing, so
        /// no bodies are created early.
        /// </summary>
        public void Update(float dt, Vector3 camPos, bool mobile)
        {
            var lib = CharacterLibrary.Instance;
            if (lib == null || !lib.Valid) return;

            foreach (var g in _client.Guards.Values)
            {
                // Bodies are created lazily the first time a guard id is seen.
                if (!_bodies.TryGetValue(g.Id, out var body)) _bodies[g.Id] = body = Create(g, lib);
                var b = g.Body;
                bool vis = b.Visible;
                // SetActive is called only when the state changes.
                if (body.Root.activeSelf != vis) body.Root.SetActive(vis);
                body.Avatar.SetVisible(vis);
                // Hidden guards keep their last pose; they are not moved or animated.
                if (!vis) continue;

                var p = new Vector3(b.X, b.Y, b.Z);
                body.Root.transform.SetPositionAndRotation(p, Quaternion.Euler(0f, b.Yaw, 0f));
                body.Avatar.Drive(b, p, dt, camPos, mobile);
                // OnHit is called on every Update in which the guard's Hurt flag is set.
                if (g.Hurt) body.Avatar.OnHit();
            }

            // Cleanup pass: any body whose id is no longer in the client's guards has its root
            // destroyed and its entry dropped.
            _gone.Clear();
            foreach (var kv in _bodies) if (!_client.Guards.ContainsKey(kv.Key)) _gone.Add(kv.Key);
            foreach (var id in _gone) { Object.Destroy(_bodies[id].Root); _bodies.Remove(id); }
        }

        /// <summary>
        /// Builds the root object under the parent and picks a character: Swat when the library has
        /// one, otherwise a fallback with suit and gear.
        /// </summary>
        Body Create(RemoteGuard g, CharacterLibrary lib)
        {
            var root = new GameObject($"Guard {g.Id}");
            root.transform.SetParent(_parent, false);
            // The shade comes from the id, so a given guard keeps the same shade for the whole
            // time it exists.
            int shade = g.Id % Shades.Length;

            // The blueprint ships the Swat character; a mercenary only stands in when it is missing.
            var swat = lib.Find("Swat");
            // The Swat path dyes the character's own materials, sets no gear defs and leaves its
            // meshes unpadded.
            if (swat != null)
            {
                // The avatar id is offset by AvatarBaseId; Muzzle and OnShot rely on this.
                var wear = PlayerAvatar.Create(swat, lib.Controller, root.transform, AvatarBaseId + g.Id);
                wear.Gear.FaceMaskAllowed = false;
                Tint(wear, shade);
                // An empty def list is passed along with the body's gear version.
                wear.Gear.SetDefs(System.Array.Empty<GearDef>(), g.Body.GearVersion);
                return new Body { Root = root, Avatar = wear };
            }

            CharacterEntry refBody = null;
            // Ids divisible by 3 (0, 3, 6 and so on) ask for Remy, and every other id asks for
            // Lewis.
            string want = g.Id % 3 == 0 ? "Remy" : "Lewis";
            // Remy around a third of the time for silhouette variety.
            foreach (var c in lib.Characters) if (CharacterLibrary.Usable(c) && c.Name == want) refBody = c;
            if (refBody == null)
                foreach (var c in lib.Characters) if (CharacterLibrary.Usable(c) && c.Name == "Lewis") refBody = c;
            // Falls back to the library's per-player choice when neither named character is
            // usable.
            if (refBody == null) refBody = lib.ForPlayer(g.Id);

            var av = PlayerAvatar.Create(refBody, lib.Controller, root.transform, AvatarBaseId + g.Id);
            // One shared mercenary suit per body, dyed per shade.
            av.Gear.OverrideBody(SuitMaterial(refBody, av, shade));

            // The gear uses the same shade as the suit, and Inflate runs only after SetDefs; the
            // defs name their shells ShellTorso and ShellLegs, which match the Shell prefix and
            // Legs test in Inflate.
            av.Gear.SetDefs(Variant(shade), g.Body.GearVersion);
            Inflate(av);
            return new Body { Root = root, Avatar = av };
        }

        /// The body dye over the cast's own character material. The character shader's _Skin flag marks flesh,
        /// which stays untouched.
        void Tint(PlayerAvatar avatar, int shade)
        {
            // The true argument includes inactive children, so hidden parts are dyed as well.
            foreach (var smr in avatar.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // Shells keep their own material.
                if (smr.name.StartsWith("Shell")) continue;
                // The sharedMaterials getter returns an array, so changes take effect only when it
                // is assigned back below.
                var mats = smr.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    var m = mats[i];
                    // Null slots and flesh (materials with _Skin above 0.5) are left as they are.
                    if (m == null || (m.HasProperty("_Skin") && m.GetFloat("_Skin") > 0.5f)) continue;
                    // the shade's dye multiplies whatever the surface already is
                    if (!_tinted.TryGetValue((m, shade), out var t))
                    {
                        t = new Material(m) { name = $"{m.name} (guard {shade})" };
                        var bc = m.HasProperty("_BaseColor") ? m.GetColor("_BaseColor") : Color.white;
                        // A white base with shade 1 gives 1 × (0.86, 0.86, 0.82) × (0.90, 0.94,
                        // 0.88) = (0.774, 0.8084, 0.7216).
                        t.SetColor("_BaseColor", bc * GuardTint * Shades[shade]);
                        _tinted[(m, shade)] = t;
                    }
                    mats[i] = t;
                }
                smr.sharedMaterials = mats;
            }
        }

        /// Pushes the shell meshes out along their normals, in the shell mesh's own vertex space, once per shared mesh.
        void Inflate(PlayerAvatar avatar)
        {
            // The pad is divided by the avatar's x scale so it stays the same size once that scale
            // is applied; the 1e-4 floor avoids dividing by zero.
            float k = Mathf.Max(1e-4f, avatar.transform.lossyScale.x);
            foreach (var smr in avatar.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // Only renderers whose names start with Shell and that have a mesh are padded.
                if (!smr.name.StartsWith("Shell") || smr.sharedMesh == null) continue;
                var shared = smr.sharedMesh;
                // An already inflated mesh is never padded again
                if (_inflated.ContainsValue(shared)) continue;
                // One padded copy is made per shared mesh and reused by every guard that uses that
                // mesh.
                if (!_inflated.TryGetValue(shared, out var m))
                {
                    // The mesh is copied so the character's original mesh, which other avatars may
                    // share, stays unchanged.
                    m = Object.Instantiate(shared);
                    m.name = shared.name + " (suit)";
                    var v = m.vertices;
                    var n = m.normals;
                    // Legs get a thinner pad than the torso; at scale 0.5 the torso pad is 0.026 /
                    // 0.5 = 0.052 in mesh units.
                    float pad = (smr.name.Contains("Legs") ? 0.018f : 0.026f) / k;
                    // The loop stops at the shorter of the vertex and normal arrays.
                    for (int i = 0; i < v.Length && i < n.Length; i++) v[i] += n[i] * pad;
                    m.vertices = v;
                    // Bounds are recomputed so that culling accounts for the grown mesh.
                    m.RecalculateBounds();
                    _inflated[shared] = m;
                }
                smr.sharedMesh = m;
            }
        }

        /// The guard suit, cached per character and shade: the monument suit's tiles and normal when present,
        /// crowd-shaded.
        Material SuitMaterial(CharacterEntry e, PlayerAvatar avatar, int shade)
        {
            // Returns the cached suit for this character and shade if one exists.
            if (_suits.TryGetValue((e, shade), out var has)) return has;
            Material shell = null;
            // The template is the first non-shell renderer's material; when there is none, a fresh
            // material uses the named character shader.
            foreach (var smr in avatar.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (!smr.name.StartsWith("Shell") && smr.sharedMaterial != null) { shell = smr.sharedMaterial; break; }
            var m = shell != null ? new Material(shell)
                : new Material(Shader.Find("GaldaLix/Character"));
            m.name = "Guard suit";
            var art = MonumentArt.Instance;
            var model = art != null ? art.Suit : null;
            var tile = model != null ? model.GetTexture("_BaseMap") : null;
            // Falls back to a white texture, so _BaseColor alone sets the colour when the monument
            // suit has no tile.
            m.SetTexture("_BaseMap", tile != null ? tile : Texture2D.whiteTexture);
            // The base map is tiled 5 × 5 across the body.
            m.SetTextureScale("_BaseMap", new Vector2(5f, 5f));
            var nrm = model != null ? model.GetTexture("_BumpMap") : null;
            if (nrm != null) m.SetTexture("_BumpMap", nrm);
            // With a tile, a brighter colour above 1 is used, since the texture also multiplies
            // in; without one, a darker fixed red is used. Both are scaled by the shade.
            m.SetColor("_BaseColor",
                (tile != null ? new Color(1.9f, 0.38f, 0.3f) : new Color(0.72f, 0.14f, 0.1f)) * Shades[shade]);
            m.SetTexture("_MaskMap", Texture2D.whiteTexture);
            m.SetFloat("_Smoothness", 0.16f);
            m.SetFloat("_Metallic", 0f);
            // Zeroing _Skin keeps the suit out of the flesh test that Tint applies.
            m.SetFloat("_Skin", 0f);
            // Alpha clipping is switched off in both the properties and the keyword, so the suit
            // renders opaque even if the template material clipped.
            m.SetFloat("_AlphaClip", 0f);
            m.SetFloat("_AlphaToMask", 0f);
            m.DisableKeyword("_ALPHATEST_ON");
            m.SetFloat("_DarkMask", 0x1240);
            m.SetColor("_DarkColor", new Color(0.05f, 0.05f, 0.055f));
            // Cached before returning, so later guards of this character and shade reuse it.
            _suits[(e, shade)] = m;
            return m;
        }

        /// The living guards' muzzle for a weapon event, read from the held model's own rig.
        public (bool ok, Vector3 muzzle, Vector3 dir, float mul) Muzzle(int source)
        {
            // Turns the event's avatar id back into a guard id.
            int id = source - AvatarBaseId;
            // Unknown or hidden guards return ok = false with a zero flash multiplier.
            if (!_bodies.TryGetValue(id, out var body) || !body.Root.activeSelf) return (false, default, default, 0f);
            var held = body.Avatar.Gear.HeldObject;
            var kind = body.Avatar.Gear.HeldItem;
            // No held model or no rig for it: flash from the chest instead of dropping the tracer and the report.
            if (held == null || !WeaponModels.Has(kind))
            {
                var t = body.Root.transform;
                return (true, t.position + Vector3.up * 1.45f + t.forward * 0.8f, t.forward, 1f);
            }
            var rig = WeaponModels.Get(kind).Rig;
            var ht = held.transform;
            // The muzzle offset from the grip is taken into world space through the held object's
            // transform, and the rig supplies the flash multiplier.
            return (true, ht.TransformPoint(rig.Muzzle - rig.Grip), ht.forward, rig.Flash);
        }

        public void OnShot(int source)
        {
            // Shots from ids with no live body are ignored.
            if (_bodies.TryGetValue(source - AvatarBaseId, out var b)) b.Avatar.OnShot();
        }

        public static bool IsGuard(int source) => source >= AvatarBaseId;

        /// <summary>
        /// Pairs a guard's root object with its avatar; the root is destroyed when the guard leaves
        /// the client's list.
        /// </summary>
        sealed class Body
        {
            public GameObject Root;
            public PlayerAvatar Avatar;
        }
    }
}
