/*
 * Builds one model per weapon (meshes plus a rig of hand, sight, muzzle and hinge points), caches
 * it, and spawns it as a named GameObject hierarchy. Get calls BuildBow for the bow and Build for
 * guns, then lays a DiyWeapons Creator model over the result when one exists. Build picks a family
 * builder (Handgun, LongGun, Rocket or Crossbow) that fills up to four GunMesh buffers and the
 * rig, with most sizes derived from the sight line. Spawn reads the cached model and either lets
 * DiyWeapons build the children or adds one renderer child per non-null mesh. Sight, projectile
 * and belt-round meshes are kept separately in Shapes and shared by every spawn.
 */
using System.Collections.Generic;
using GaldaLix.Shared;
using UnityEngine;

namespace GaldaLix.Client
{
    // Every gun and the bow as a model: a Creator model from DiyWeapons where the art has one, else the
    // code-built one here. A spawned weapon is "Weapon <item>" with its moving parts as children named
    // as WeaponView, CrossbowParts and the fidgets look them up: Body, Mag, Slide, Extra (placed at the
    // rig's hinge), Part_Muzzle, and for the machine gun the belt's rounds under Part_Belt.
    public static partial class WeaponModels
    {
        /// <summary>
        /// One model per item, built on the first Get. Later calls return the same object, so its
        /// rig and meshes are shared by every spawned copy, and changing them changes all of them.
        /// </summary>
        static readonly Dictionary<ItemId, WeaponModel> Cache = new Dictionary<ItemId, WeaponModel>();
        /// <summary>
        /// Holds several kinds of shape under ItemId keys: sights under the mod id, projectiles
        /// under the launcher key chosen in Projectile, and the belt round under Ammo50. A new use
        /// has to pick a key that none of these already uses.
        /// </summary>
        static readonly Dictionary<ItemId, (Mesh mesh, int[] slots)> Shapes = new Dictionary<ItemId, (Mesh, int[])>();
        /// <summary>
        /// Number of round children under Part_Belt. ShowBelt scales by the belt's childCount, so
        /// changing this keeps the shown fraction correct.
        /// </summary>
        const int BeltRounds = 10;

        /// <summary>
        /// Get and Spawn both check this. Any other item gets a null model, and Spawn returns an
        /// empty named object for it.
        /// </summary>
        public static bool Has(ItemId item) => item == ItemId.Bow || Weapons.IsFirearm(item);

        public static WeaponModel Get(ItemId item)
        {
            if (!Has(item)) return null;
            if (Cache.TryGetValue(item, out var m)) return m;
            // Code-built first, so the Creator model below only overrides what it supplies.
            // Muzzle, hinge, eject, kick and the other rig values stay as Build set them.
            m = item == ItemId.Bow ? BuildBow() : Build(item);
            var diy = DiyWeapons.Get(item);
            // Items with no Creator art keep the meshes built just above.
            if (diy != null) TakeDiy(m, diy);
            // Stores the model and returns it in one step, so the DIY overlay is applied only once
            // per item.
            return Cache[item] = m;
        }

        // A Creator model replaces the meshes; its anchors move the hands, the rest of the rig stays.
        static void TakeDiy(WeaponModel m, DiyWeapons.Model diy)
        {
            m.Diy = diy;
            var a = diy.Anchors;
            // A zero anchor counts as unset and keeps the code-built grip. An anchor placed
            // exactly at the origin therefore cannot override anything.
            if (!a.Grip.IsZero) m.Rig.Grip = DiyWeapons.ToVector(a.Grip);
            if (!a.Support.IsZero) m.Rig.Support = DiyWeapons.ToVector(a.Support);
            if (!a.SupportAxis.IsZero) m.Rig.SupportAxis = DiyWeapons.ToVector(a.SupportAxis);
            // Body is combined without a HasRole check. Mag, Slide and Extra are checked and
            // become null when their role is absent, so Spawn adds no child for them.
            m.Body = DiyWeapons.Combine(diy, new[] { "Body" }, Vector3.zero, "body", out m.BodySlots);
            m.Mag = diy.HasRole("Mag") ? DiyWeapons.Combine(diy, new[] { "Mag" }, Vector3.zero, "mag", out m.MagSlots) : null;
            m.Slide = diy.HasRole("Slide") ? DiyWeapons.Combine(diy, new[] { "Slide" }, Vector3.zero, "slide", out m.SlideSlots) : null;
            // Receives the rig's hinge, as the code-built Extra does. That mesh's vertices are
            // stored relative to the hinge and its part is placed at the hinge, so it pivots
            // there.
            m.Extra = diy.HasRole("Extra") ? DiyWeapons.Combine(diy, new[] { "Extra" }, m.Rig.Hinge, "extra", out m.ExtraSlots) : null;
            // Replaces the code-built triangle sum with the Creator model's count.
            m.Triangles = diy.Triangles;
        }

        public static GameObject Spawn(ItemId item, Transform parent, Material template, bool hq, bool shadows = true, bool viewModel = false)
        {
            // Null for anything Has rejects. The root object is still created so callers get a
            // transform either way.
            var m = Get(item);
            var go = new GameObject("Weapon " + item);
            go.transform.SetParent(parent, false);
            if (m == null) return go;
            // Materials are chosen per spawn, so the same cached meshes serve both the view model
            // and world copies, in high or low quality.
            var mats = viewModel ? WeaponArt.ViewModelMaterials(template, hq) : WeaponArt.Materials(template, hq);
            // The Creator path builds its own children and skips Belt and BowNodes below. Only the
            // Part_Muzzle child is added afterwards.
            if (m.Diy != null) DiyWeapons.Build(m.Diy, go.transform, mats, shadows, viewModel, m.Rig.Hinge);
            else
            {
                // Part skips null meshes, so a weapon with no slide or extra gets no such child,
                // and FindPart returns null for it.
                Part(go.transform, "Body", m.Body, m.BodySlots, mats, shadows, Vector3.zero);
                Part(go.transform, "Mag", m.Mag, m.MagSlots, mats, shadows, Vector3.zero);
                Part(go.transform, "Slide", m.Slide, m.SlideSlots, mats, shadows, Vector3.zero);
                // Extra sits at the hinge because its mesh was built relative to the hinge;
                // rotating this child opens the break barrel or feed cover.
                Part(go.transform, "Extra", m.Extra, m.ExtraSlots, mats, shadows, m.Rig.Hinge);
                // Builds the belt only for the code-built machine gun; ShowBelt needs the
                // Part_Belt child created here.
                if (item == ItemId.MachineGun) Belt(go.transform, mats, shadows);
                if (item == ItemId.Bow) BowNodes(go.transform, mats, shadows);
            }
            // Added on both paths at the rig's muzzle, so muzzle effects have a transform even
            // when DiyWeapons built the meshes.
            var muzzle = new GameObject("Part_Muzzle").transform;
            muzzle.SetParent(go.transform, false);
            muzzle.localPosition = m.Rig.Muzzle;
            return go;
        }

        // A sight attachment, standing on the mount point of the weapon it is put on.
        public static GameObject SpawnSight(ItemId mod, Transform parent, Material template, bool hq, bool shadows = true, bool viewModel = false)
        {
            // Each sight shape is built once per mod id; every later spawn reuses the cached mesh
            // and slot array.
            if (!Shapes.TryGetValue(mod, out var s))
            {
                var g = new GunMesh();
                // Only Scope gets the tube. Any other mod id gets the small polymer sight with a
                // glow dot.
                if (mod == ItemId.Scope)
                {
                    // The tube runs along +z from -0.09 to 0.1 at height 0.04, with a wider
                    // eyepiece behind it and an objective bell in front; two mount blocks sit
                    // under it at z -0.05 and 0.06.
                    g.M(WeaponArt.Blued).Tube(new Vector3(0, 0.04f, -0.09f), new Vector3(0, 0.04f, 0.1f), 0.016f, 0.016f, 12, true, true, 0.6f, WeaponArt.Bore)
                        .Tube(new Vector3(0, 0.04f, -0.13f), new Vector3(0, 0.04f, -0.09f), 0.02f, 0.016f, 12)
                        .Tube(new Vector3(0, 0.04f, 0.1f), new Vector3(0, 0.04f, 0.15f), 0.016f, 0.022f, 12, false, true, 0.8f, WeaponArt.Bore)
                        .M(WeaponArt.Parkerized).Box(new Vector3(0, 0.012f, -0.05f), new Vector3(0.018f, 0.024f, 0.02f))
                        .Box(new Vector3(0, 0.012f, 0.06f), new Vector3(0.018f, 0.024f, 0.02f));
                }
                else
                {
                    g.M(WeaponArt.Polymer).Box(new Vector3(0, 0.008f, 0f), new Vector3(0.03f, 0.016f, 0.07f))
                        .Box(new Vector3(0, 0.03f, 0.025f), new Vector3(0.032f, 0.034f, 0.006f))
                        .M(WeaponArt.Glow).Box(new Vector3(0, 0.03f, 0.022f), new Vector3(0.002f, 0.002f, 0.001f));
                }
                // ToMesh returns the material slot of each submesh, which Renderer turns into the
                // material array.
                s.mesh = g.ToMesh("sight " + mod, out s.slots);
                Shapes[mod] = s;
            }
            var go = new GameObject("Sight " + mod);
            go.transform.SetParent(parent, false);
            var mats = viewModel ? WeaponArt.ViewModelMaterials(template, hq) : WeaponArt.Materials(template, hq);
            // The sight gets no offset of its own; it sits at its parent's origin, so the caller
            // supplies the mount point as the parent.
            Renderer(go, s.mesh, s.slots, mats, shadows);
            return go;
        }

        // The first transform under `held` (itself included) with this name.
        public static Transform FindPart(Transform held, string name)
        {
            if (held == null) return null;
            // A shortcut: the search below also includes held itself.
            if (held.name == name) return held;
            // Passing true includes inactive children, so hidden parts such as spent belt rounds
            // are still found.
            foreach (var t in held.GetComponentsInChildren<Transform>(true)) if (t.name == name) return t;
            return null;
        }

        // What a launcher shoots, tip at the origin and the shaft back along -z (so a stuck arrow's
        // position is where it went in); the rocket launcher's is its rocket.
        public static Mesh Projectile(ItemId launcher, out int[] slots)
        {
            // Reuses the launcher's cached Mag mesh and slots, so the fired rocket is the same
            // mesh as the one shown loaded.
            if (launcher == ItemId.RocketLauncher) { var rl = Get(launcher); slots = rl.MagSlots; return rl.Mag; }
            // Bow, Crossbow and IronSpear keep their own shapes; every other launcher shares the
            // Spear shape.
            var key = launcher == ItemId.Bow || launcher == ItemId.Crossbow || launcher == ItemId.IronSpear ? launcher : ItemId.Spear;
            if (!Shapes.TryGetValue(key, out var s))
            {
                float len = Ranged.Length(key);
                bool arrow = Ranged.IsArrow(key);
                // An arrow's shaft radius is 0.0045 with a 0.035 head; a spear's is 0.014 with a
                // 0.16 head.
                float r = arrow ? 0.0045f : 0.014f, head = arrow ? 0.035f : 0.16f;
                var g = new GunMesh();
                // The shaft runs from the tail at -len to the head's base at -head, so the head
                // alone fills the last stretch up to the origin.
                g.M(arrow ? WeaponArt.WoodRaw : WeaponArt.WoodWorn).Tube(new Vector3(0, 0, -len), new Vector3(0, 0, -head), r, r, 6);
                // The head tapers from 1.9 times the shaft radius to a 0.0005 point at the origin;
                // for an arrow that is 0.00855 down to the tip. The Spear key gets a wooden head,
                // the others a bright one.
                g.M(key == ItemId.Spear ? WeaponArt.WoodRaw : WeaponArt.Bright).Tube(new Vector3(0, 0, -head), Vector3.zero, r * 1.9f, 0.0005f, 6, true, false);
                if (arrow)
                    for (int i = 0; i < 3; i++)
                    {
                        // Three vanes 120 degrees apart around the shaft.
                        var turn = Quaternion.Euler(0, 0, i * 120f);
                        // Each vane is a thin box centred 0.06 ahead of the tail and r + 0.007 off
                        // the axis. Crossbow bolts get polymer vanes, arrows get wrap.
                        g.M(key == ItemId.Crossbow ? WeaponArt.Polymer : WeaponArt.Wrap)
                            .Box(new Vector3(0, 0, -len + 0.06f) + turn * new Vector3(0, r + 0.007f, 0), new Vector3(0.0008f, 0.014f, 0.08f), turn);
                    }
                s.mesh = g.ToMesh("projectile " + key, out s.slots);
                Shapes[key] = s;
            }
            slots = s.slots;
            return s.mesh;
        }

        // Shows as many of the belt's rounds as the fraction left in it.
        public static void ShowBelt(Transform root, int shown, int size)
        {
            // Does nothing on weapons without a belt, including Creator-model machine guns.
            var belt = FindPart(root, "Part_Belt");
            if (belt == null) return;
            // n = ceil(shown × rounds / size), clamped to 1..rounds whenever any ammo remains.
            // With 10 rounds and size 100: shown 5 gives 1, shown 55 gives 6, and shown 0 hides
            // all. Max(1, size) keeps a size of zero from dividing by zero.
            int n = shown <= 0 ? 0 : Mathf.Clamp(Mathf.CeilToInt((float)shown * belt.childCount / Mathf.Max(1, size)), 1, belt.childCount);
            for (int i = 0; i < belt.childCount; i++)
            {
                var c = belt.GetChild(i).gameObject;
                // Only rounds whose state differs are toggled, so calling this every frame costs
                // no redundant SetActive calls.
                if (c.activeSelf != i < n) c.SetActive(i < n);
            }
        }

        static void Part(Transform root, string name, Mesh mesh, int[] slots, Material[] mats, bool shadows, Vector3 at)
        {
            if (mesh == null) return;
            var go = new GameObject(name);
            go.transform.SetParent(root, false);
            // Zero for most parts; the hinge for Extra.
            go.transform.localPosition = at;
            Renderer(go, mesh, slots, mats, shadows);
        }

        static void Renderer(GameObject go, Mesh mesh, int[] slots, Material[] mats, bool shadows)
        {
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            // One material per submesh, in the slot order ToMesh returned.
            var sm = new Material[slots.Length];
            // The clamp maps any slot index past the end to the last material, and a negative one
            // to the first.
            for (int i = 0; i < slots.Length; i++) sm[i] = mats[Mathf.Clamp(slots[i], 0, mats.Length - 1)];
            r.sharedMaterials = sm;
            // The one flag turns off both casting and receiving shadows.
            r.shadowCastingMode = shadows ? UnityEngine.Rendering.ShadowCastingMode.On : UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = shadows;
        }

        // The machine gun's belt: rounds hanging from the can on the left into the feed tray.
        static void Belt(Transform root, Material[] mats, bool shadows)
        {
            // The round shape is built once and cached under the Ammo50 key.
            if (!Shapes.TryGetValue(ItemId.Ammo50, out var s))
            {
                var g = new GunMesh();
                // A brass case lying across x from -0.012 to 0.012, with a tapered tip out to 0.02
                // and a link box at its centre.
                g.M(WeaponArt.Brass).Tube(new Vector3(-0.012f, 0, 0), new Vector3(0.012f, 0, 0), 0.0055f, 0.0055f, 6)
                    .Tube(new Vector3(0.012f, 0, 0), new Vector3(0.02f, 0, 0), 0.0055f, 0.002f, 6, false)
                    .M(WeaponArt.Parkerized).Box(Vector3.zero, new Vector3(0.01f, 0.013f, 0.008f));
                s.mesh = g.ToMesh("belt round", out s.slots);
                Shapes[ItemId.Ammo50] = s;
            }
            // Spawn has already called Get for this item, so this returns the cached rig. Its
            // Eject point is where the belt meets the feed tray.
            var rig = Get(ItemId.MachineGun).Rig;
            var belt = new GameObject("Part_Belt").transform;
            belt.SetParent(root, false);
            for (int i = 0; i < BeltRounds; i++)
            {
                // Runs from 0 at the first round to 1 at the last.
                float t = i / (float)(BeltRounds - 1);
                var go = new GameObject("Round " + i);
                go.transform.SetParent(belt, false);
                // From the feed tray down and left into the can's mouth.
                go.transform.localPosition = rig.Eject + new Vector3(-0.035f - 0.03f * t, -0.02f - 0.075f * t * t, 0.02f);
                // Each round is its own renderer, so ShowBelt can hide them one by one.
                Renderer(go, s.mesh, s.slots, mats, shadows);
            }
        }

        enum Family { Handgun, LongGun, Break, Rocket, Crossbow }

        static WeaponModel Build(ItemId item)
        {
            // Every family builder takes its sizes from this sight line, so the sight positions
            // decide how large the gun is drawn.
            var sl = GunSights.Get(item);
            // If GunSights has no valid line for this item, a fixed default line is used, so the
            // gun still gets sights and all the geometry derived from them.
            if (!sl.Valid) sl = new SightLine(0f, 0.04f, -0.05f, 0.04f, 0.3f, 0.35f);
            var rig = new WeaponRig
            {
                Id = item,
                SightRear = new Vector3(sl.X, sl.RearY, sl.RearZ),
                SightFront = new Vector3(sl.X, sl.FrontY, sl.FrontZ),
                EyeRelief = sl.EyeRelief,
            };
            // Pistol, heavy pistol and flare gun are handguns, and the two pipe guns break open.
            // Every other firearm falls through to LongGun.
            Family f = item switch
            {
                ItemId.Pistol or ItemId.HeavyPistol or ItemId.FlareGun => Family.Handgun,
                ItemId.PipeShotgun or ItemId.PipeGun => Family.Break,
                ItemId.RocketLauncher => Family.Rocket,
                ItemId.Crossbow => Family.Crossbow,
                _ => Family.LongGun,
            };
            // Reload style is chosen separately from family: the flare gun is a handgun that
            // reloads at the breech, and the machine gun is a long gun fed by belt.
            rig.Style = item switch
            {
                ItemId.MachineGun => ReloadStyle.Belt,
                ItemId.PipeShotgun or ItemId.PipeGun or ItemId.FlareGun => ReloadStyle.Breech,
                ItemId.RocketLauncher => ReloadStyle.Rocket,
                ItemId.Crossbow => ReloadStyle.Crossbow,
                _ => ReloadStyle.Magazine,
            };
            // Each builder fills only the buffers it is given. Rocket gets no slide or extra and
            // Crossbow no extra, and those stay empty.
            GunMesh body = new GunMesh(), mag = new GunMesh(), slide = new GunMesh(), extra = new GunMesh();
            switch (f)
            {
                case Family.Handgun: Handgun(item, rig, body, mag, slide, extra); break;
                case Family.Rocket: Rocket(rig, body, mag); break;
                case Family.Crossbow: Crossbow(rig, body, mag, slide); break;
                // Break guns reuse LongGun; the flag moves the barrel to the hinged Extra and
                // swaps the magazine for a shell.
                default: LongGun(item, f == Family.Break, rig, body, mag, slide, extra); break;
            }
            // Set after the builders for every family: spent cases fly to the right, upward and a
            // little back.
            rig.EjectDir = new Vector3(1f, 0.7f, -0.25f).normalized;
            var m = new WeaponModel { Rig = rig };
            m.Body = Take(body, "body " + item, out m.BodySlots);
            m.Mag = Take(mag, "mag " + item, out m.MagSlots);
            m.Slide = Take(slide, "slide " + item, out m.SlideSlots);
            m.Extra = Take(extra, "extra " + item, out m.ExtraSlots);
            // Empty buffers count zero triangles.
            m.Triangles = body.Triangles + mag.Triangles + slide.Triangles + extra.Triangles;
            return m;
        }

        static Mesh Take(GunMesh g, string name, out int[] slots)
        {
            slots = null;
            // An empty buffer yields a null mesh and null slots, and Spawn's Part then skips that
            // child.
            return g.Triangles == 0 ? null : g.ToMesh(name, out slots);
        }

        static void Handgun(ItemId item, WeaponRig rig, GunMesh body, GunMesh mag, GunMesh slide, GunMesh extra)
        {
            // The frame runs from 12 mm behind the rear sight to 8 mm ahead of the front sight.
            // With the rear sight at y 0.04, z -0.05 and the front sight at z 0.1: top 0.036, back
            // -0.062, front 0.108, len 0.17, mid 0.023, bore 0.022.
            float top = rig.SightRear.y - 0.004f, back = rig.SightRear.z - 0.012f, front = rig.SightFront.z + 0.008f;
            float bore = top - 0.014f, mid = (back + front) * 0.5f, len = front - back;
            bool flare = item == ItemId.FlareGun;
            int metal = item == ItemId.HeavyPistol ? WeaponArt.Parkerized : WeaponArt.Blued;
            var tilt = Quaternion.Euler(16f, 0f, 0f);   // the grip leans back at its foot
            // Frame, grip and guard.
            body.M(flare ? WeaponArt.Olive : WeaponArt.Polymer)
                .Box(new Vector3(0, top - 0.034f, mid + 0.004f), new Vector3(0.026f, 0.014f, len - 0.01f))
                .Box(new Vector3(0, top - 0.082f, back + 0.024f), new Vector3(0.028f, 0.085f, 0.036f), tilt)
                .Box(new Vector3(0, top - 0.06f, back + 0.072f), new Vector3(0.008f, 0.004f, 0.045f))
                .M(WeaponArt.Parkerized).Box(new Vector3(0, top - 0.048f, back + 0.062f), new Vector3(0.005f, 0.016f, 0.006f));
            // The flare gun has no slide, so its sights go on the frame. Other handguns carry them
            // on the slide so they move back with it.
            var sights = flare ? body : slide;
            sights.M(WeaponArt.Parkerized).Box(new Vector3(0, rig.SightRear.y - 0.002f, rig.SightRear.z), new Vector3(0.016f, 0.006f, 0.006f))
                .Box(new Vector3(0, rig.SightFront.y - 0.002f, rig.SightFront.z), new Vector3(0.004f, 0.006f, 0.004f));
            if (flare)
            {
                // A break-open barrel hinged at the frame's front.
                rig.Hinge = new Vector3(0, top - 0.028f, mid + len * 0.3f);
                // The break barrel's open angle in degrees.
                rig.HingeOpen = 45f;
                // The barrel's vertices have the hinge subtracted because Spawn places Extra at
                // the hinge, so rotating Extra swings the barrel about the frame's front.
                extra.M(WeaponArt.Olive).Tube(new Vector3(0, bore, back + 0.01f) - rig.Hinge, new Vector3(0, bore, front) - rig.Hinge, 0.014f, 0.014f, 10, true, true, 0.7f);
                // The loaded flare sits at the breech end of the bore. MagOut back means it is
                // pulled out rearward once the barrel is open.
                mag.M(WeaponArt.Glow).Tube(new Vector3(0, bore, back + 0.006f), new Vector3(0, bore, back + 0.06f), 0.012f, 0.012f, 8);
                rig.MagOut = Vector3.back;
            }
            else
            {
                // The slide covers the whole frame length, with a dark bore ring at its front
                // face.
                slide.M(metal).Box(new Vector3(0, top - 0.013f, mid), new Vector3(0.027f, 0.026f, len))
                    .M(WeaponArt.Bore).Tube(new Vector3(0, bore, front - 0.004f), new Vector3(0, bore, front + 0.001f), 0.005f, 0.005f, 8, false, true);
                mag.M(WeaponArt.Parkerized).Box(new Vector3(0, top - 0.09f, back + 0.022f), new Vector3(0.022f, 0.09f, 0.03f), tilt)
                    .M(WeaponArt.Polymer).Box(tilt * new Vector3(0, -0.047f, 0) + new Vector3(0, top - 0.09f, back + 0.022f), new Vector3(0.026f, 0.007f, 0.034f), tilt);
                // The magazine drops out along the grip's lean rather than straight down.
                rig.MagOut = tilt * Vector3.down;
                rig.SlideTravel = new Vector3(0, 0, -(item == ItemId.HeavyPistol ? 0.035f : 0.03f));
                // Set only for the slide-carrying handguns here; the flare gun and the long guns
                // leave it unset.
                rig.LocksOpen = true;
            }
            rig.Grip = new Vector3(0, top - 0.075f, back + 0.03f);
            rig.GripAxis = tilt * Vector3.up;
            // The support hand sits just left of, below and ahead of the grip hand.
            rig.Support = rig.Grip + new Vector3(-0.012f, -0.012f, 0.01f);
            rig.SupportAxis = Vector3.forward;
            rig.TriggerPoint = new Vector3(0, top - 0.048f, back + 0.066f);
            rig.Muzzle = new Vector3(0, bore, front + 0.002f);
            rig.Eject = new Vector3(0.014f, top - 0.008f, back + 0.07f);
            rig.Hip = new Vector3(0.1f, -0.11f, 0.3f);
            rig.HipEuler = new Vector3(0f, -4f, 0f);
            // The heavy pistol rises 6 against 4, and the flare gun's flash is nearly twice as
            // large.
            rig.Kick = 0.025f; rig.Rise = item == ItemId.HeavyPistol ? 6f : 4f; rig.Flash = flare ? 0.16f : 0.09f;
            rig.CaseLength = item == ItemId.HeavyPistol ? 0.032f : 0.019f;
        }

        static void LongGun(ItemId item, bool breaks, WeaponRig rig, GunMesh body, GunMesh mag, GunMesh slide, GunMesh extra)
        {
            bool mg = item == ItemId.MachineGun, rifle = item == ItemId.Rifle, smg = item == ItemId.Smg || item == ItemId.DrumSmg;
            // The top sits 12 mm under the rear sight. The machine gun's bore is 40 mm below that;
            // the others' is 28 mm.
            float top = rig.SightRear.y - 0.012f, bore = top - (mg ? 0.04f : 0.028f);
            // The receiver starts behind whichever lies further back, the rear sight or the
            // origin. With the rear sight at z -0.05, a rifle's recBack is -0.17.
            float recBack = Mathf.Min(rig.SightRear.z, 0f) - (smg ? 0.09f : 0.12f);
            // Break guns fix the receiver front at 0.05, where the hinge goes. Otherwise it
            // extends past the rear sight or the origin: 0.16 for a rifle with its rear sight
            // behind the origin.
            float recFront = breaks ? 0.05f : Mathf.Max(rig.SightRear.z, 0f) + (mg ? 0.22f : smg ? 0.12f : 0.16f);
            float muzzle = rig.SightFront.z + 0.02f, w = mg ? 0.055f : 0.04f, stock = rifle ? 0.34f : smg ? 0.2f : 0.27f;
            int metal = mg ? WeaponArt.Olive : breaks ? WeaponArt.Rusty : WeaponArt.Parkerized;
            int wood = rifle ? WeaponArt.WoodWorn : breaks ? WeaponArt.WoodRaw : WeaponArt.Polymer;
            // The receiver reaches from the top down to 35 mm below the bore.
            float recH = top - bore + 0.035f;
            body.M(metal).Box(new Vector3(0, top - recH * 0.5f, (recBack + recFront) * 0.5f), new Vector3(w, recH, recFront - recBack))
                .M(wood).Box(new Vector3(0, bore - 0.025f, recBack - stock * 0.5f), new Vector3(0.036f, 0.075f, stock), Quaternion.Euler(-4f, 0, 0))
                .M(WeaponArt.Polymer).Box(new Vector3(0, bore - 0.08f, -0.015f), new Vector3(0.03f, 0.085f, 0.036f), Quaternion.Euler(18f, 0, 0))
                .Box(new Vector3(0, bore - 0.045f, 0.03f), new Vector3(0.008f, 0.004f, 0.05f))
                .M(WeaponArt.Parkerized).Box(new Vector3(0, rig.SightRear.y - 0.006f, rig.SightRear.z), new Vector3(0.02f, 0.012f, 0.01f))
                .Box(new Vector3(0, rig.SightFront.y - 0.01f, rig.SightFront.z), new Vector3(0.004f, 0.02f, 0.004f));
            // The barrel: on the body, or on the hinged part of a break-open gun.
            var barrel = breaks ? extra : body;
            // Stays zero for fixed barrels. For break guns, barrel and forend are built relative
            // to the hinge.
            Vector3 off = Vector3.zero;
            if (breaks)
            {
                // The hinge sits 20 mm under the bore at the receiver front, so the barrel tips
                // down as it opens.
                rig.Hinge = new Vector3(0, bore - 0.02f, recFront);
                rig.HingeOpen = 38f;
                off = rig.Hinge;
            }
            float br = mg ? 0.013f : breaks ? 0.016f : 0.01f;
            barrel.M(breaks ? WeaponArt.Rusty : WeaponArt.Blued).Tube(new Vector3(0, bore, recFront) - off, new Vector3(0, bore, muzzle) - off, br, br, 10, true, true, 0.6f);
            if (item == ItemId.PipeShotgun)
                barrel.Tube(new Vector3(0, bore - 2.1f * br, recFront) - off, new Vector3(0, bore - 2.1f * br, muzzle) - off, br, br, 10, true, true, 0.6f);
            // The forend reaches 45 % of the way from the receiver to the muzzle. Its box, as
            // sized below, spans exactly from recFront + 0.02 to guard.
            float guard = recFront + (muzzle - recFront) * 0.45f;
            barrel.M(wood).Box(new Vector3(0, bore - 0.012f, (recFront + guard) * 0.5f + 0.01f) - off, new Vector3(0.042f, 0.045f, guard - recFront - 0.02f));
            // The machine gun's bipod: a block under the barrel and two legs splayed 20 degrees to
            // each side.
            if (mg) body.M(WeaponArt.Parkerized).Box(new Vector3(0, bore - 0.03f, muzzle - 0.1f), new Vector3(0.012f, 0.02f, 0.02f))
                .Box(new Vector3(-0.05f, bore - 0.12f, muzzle - 0.1f), new Vector3(0.008f, 0.2f, 0.008f), Quaternion.Euler(0, 0, -20f))
                .Box(new Vector3(0.05f, bore - 0.12f, muzzle - 0.1f), new Vector3(0.008f, 0.2f, 0.008f), Quaternion.Euler(0, 0, 20f));

            var tilt = Quaternion.Euler(item == ItemId.AssaultRifle ? -12f : 0f, 0, 0);   // a curved mag's foot reaches forward
            // The magazine well sits 50 mm behind the receiver front, but never further forward
            // than z 0.1.
            Vector3 magAt = new Vector3(0, bore - 0.08f, Mathf.Min(recFront - 0.05f, 0.1f));
            if (item == ItemId.DrumSmg)
                mag.M(WeaponArt.Parkerized).Tube(magAt + new Vector3(-0.03f, -0.03f, 0), magAt + new Vector3(0.03f, -0.03f, 0), 0.065f, 0.065f, 14);
            else if (mg)
            {
                // The machine gun's ammo can hangs off the left side; MagOut is set to left to
                // match.
                magAt = new Vector3(-0.08f, bore - 0.09f, 0.08f);
                mag.M(WeaponArt.Olive).Box(magAt, new Vector3(0.07f, 0.12f, 0.13f));
            }
            else if (!breaks)
                mag.M(WeaponArt.Parkerized).Box(magAt, new Vector3(0.024f, rifle ? 0.06f : smg ? 0.16f : 0.13f, rifle ? 0.07f : 0.034f), tilt);
            else
                mag.M(WeaponArt.Olive).Tube(new Vector3(0, bore, recFront - 0.07f), new Vector3(0, bore, recFront - 0.005f), br * 0.8f, br * 0.8f, 8)
                    .M(WeaponArt.Brass).Tube(new Vector3(0, bore, recFront - 0.075f), new Vector3(0, bore, recFront - 0.07f), br, br, 8);
            rig.MagOut = breaks ? Vector3.back : mg ? Vector3.left : tilt * Vector3.down;

            // The pulled part: a bolt handle on a rifle, a charging handle otherwise, or the feed cover.
            if (!breaks)
            {
                // Handle position: near the back for the rifle's bolt and the machine gun, near
                // the front otherwise.
                float hz = rifle ? recBack + 0.05f : mg ? recBack + 0.08f : recFront - 0.04f;
                // The handle sticks out on the right side, just past the receiver's half-width.
                slide.M(WeaponArt.Blued).Box(new Vector3(w * 0.5f + 0.01f, top - 0.02f, hz), new Vector3(0.02f, 0.01f, 0.012f));
                // The rifle's bolt arm angles down and out to a round knob.
                if (rifle) slide.Tube(new Vector3(w * 0.5f + 0.018f, top - 0.02f, hz), new Vector3(w * 0.5f + 0.045f, top - 0.045f, hz), 0.004f, 0.004f, 6)
                    .Tube(new Vector3(w * 0.5f + 0.045f, top - 0.045f, hz), new Vector3(w * 0.5f + 0.05f, top - 0.05f, hz), 0.009f, 0.009f, 8);
                rig.SlideTravel = new Vector3(0, 0, rifle ? -0.085f : mg ? -0.1f : -0.06f);
            }
            // The machine gun's feed cover is its Extra. It hinges at the top near the receiver
            // back and opens 70 degrees, and its box coordinates are already relative to that
            // hinge.
            if (mg)
            {
                rig.Hinge = new Vector3(0, top, recBack + 0.04f);
                rig.HingeOpen = 70f;
                extra.M(WeaponArt.Olive).Box(new Vector3(0, 0.008f, 0.09f), new Vector3(w - 0.004f, 0.016f, 0.17f));
            }
            rig.Grip = new Vector3(0, bore - 0.07f, -0.02f);
            rig.GripAxis = Quaternion.Euler(18f, 0, 0) * Vector3.up;
            rig.TriggerPoint = new Vector3(0, bore - 0.045f, 0.035f);
            // The support hand holds the middle of the forend.
            rig.Support = new Vector3(0, bore - 0.035f, recFront + (guard - recFront) * 0.5f);
            // On the drum SMG the hand moves lower and further back, ahead of the drum.
            if (item == ItemId.DrumSmg) rig.Support = new Vector3(0, bore - 0.05f, recFront + 0.06f);
            rig.SupportAxis = Vector3.forward;
            rig.Muzzle = new Vector3(0, bore, muzzle);
            // Break guns eject at the chamber; the others eject from the right side of the
            // receiver, halfway along it.
            rig.Eject = breaks ? new Vector3(0, bore, recFront - 0.02f) : new Vector3(w * 0.5f, top - 0.015f, (recBack + recFront) * 0.5f);
            rig.Hip = new Vector3(0.12f, -0.13f, 0.22f);
            rig.HipEuler = new Vector3(0f, -3f, 0f);
            rig.Kick = mg ? 0.035f : 0.03f; rig.Rise = rifle ? 5f : smg ? 2f : 3f; rig.Flash = mg ? 0.18f : 0.13f;
            // SMGs take short cases, break guns long shells and the machine gun the longest.
            rig.CaseLength = smg ? 0.019f : breaks ? 0.06f : mg ? 0.1f : 0.045f;
            rig.CaseRadius = breaks ? 0.01f : mg ? 0.01f : 0.0055f;
        }

        static void Rocket(WeaponRig rig, GunMesh body, GunMesh mag)
        {
            const float r = 0.045f;
            // The launch tube runs from -0.5 to 0.5 with a widening rear bell out to -0.55.
            body.M(WeaponArt.Olive).Tube(new Vector3(0, 0, -0.5f), new Vector3(0, 0, 0.5f), r, r, 14, true, true, 0.85f)
                .Tube(new Vector3(0, 0, -0.55f), new Vector3(0, 0, -0.5f), r * 1.3f, r, 14, true, false, 0.85f)
                .M(WeaponArt.Polymer).Box(new Vector3(0, -0.08f, -0.02f), new Vector3(0.03f, 0.09f, 0.036f), Quaternion.Euler(15f, 0, 0))
                .Box(new Vector3(0, -0.075f, 0.2f), new Vector3(0.03f, 0.08f, 0.036f))
                .M(WeaponArt.Parkerized).Box(new Vector3(rig.SightRear.x, rig.SightRear.y - 0.01f, rig.SightRear.z), new Vector3(0.012f, 0.03f, 0.01f))
                .Box(new Vector3(rig.SightFront.x, rig.SightFront.y - 0.01f, rig.SightFront.z), new Vector3(0.012f, 0.03f, 0.006f))
                .Box(new Vector3(-0.06f, 0.03f, 0.16f), new Vector3(0.05f, 0.012f, 0.36f));
            // The rocket: its warhead stands out of the tube's mouth.
            mag.M(WeaponArt.Olive).Tube(new Vector3(0, 0, 0.1f), new Vector3(0, 0, 0.48f), 0.02f, 0.02f, 10)
                .Tube(new Vector3(0, 0, 0.48f), new Vector3(0, 0, 0.52f), 0.02f, 0.042f, 10, false, false)
                .Tube(new Vector3(0, 0, 0.52f), new Vector3(0, 0, 0.62f), 0.042f, 0.006f, 10, true, true);
            rig.Grip = new Vector3(0, -0.07f, -0.02f);
            rig.GripAxis = Quaternion.Euler(15f, 0, 0) * Vector3.up;
            rig.TriggerPoint = new Vector3(0, -0.045f, 0.02f);
            rig.Support = new Vector3(0, -0.07f, 0.2f);
            rig.SupportAxis = Vector3.up;
            rig.Muzzle = new Vector3(0, 0, 0.5f);
            // Eject and Muzzle share the tube's mouth; MagOut forward means the rocket loads from
            // the front.
            rig.Eject = new Vector3(0, 0, 0.5f);
            rig.MagOut = Vector3.forward;
            rig.Hip = new Vector3(0.14f, -0.1f, 0.12f);
            rig.Kick = 0.06f; rig.Rise = 8f; rig.Flash = 0.3f;
        }

        static void Crossbow(WeaponRig rig, GunMesh body, GunMesh mag, GunMesh slide)
        {
            // The rail, which carries the bolt and the string, sits 22 mm under the rear sight.
            float rail = rig.SightRear.y - 0.022f;
            body.M(WeaponArt.WoodWorn).Box(new Vector3(0, rail - 0.02f, 0.02f), new Vector3(0.04f, 0.04f, 0.58f))
                .Box(new Vector3(0, rail - 0.05f, -0.22f), new Vector3(0.036f, 0.08f, 0.18f), Quaternion.Euler(-6f, 0, 0))
                .M(WeaponArt.Parkerized).Box(new Vector3(0, rail - 0.055f, -0.01f), new Vector3(0.006f, 0.03f, 0.008f))
                .Box(new Vector3(0, rig.SightRear.y - 0.006f, rig.SightRear.z), new Vector3(0.016f, 0.012f, 0.008f))
                .Box(new Vector3(0, rig.SightFront.y - 0.01f, rig.SightFront.z), new Vector3(0.004f, 0.02f, 0.004f));
            // The prod and its spanned string: CrossbowParts reads the prod's front corners as the tips.
            Vector3 l = new Vector3(-0.29f, rail, 0.3f), r = new Vector3(0.29f, rail, 0.3f), latch = new Vector3(0, rail, -0.02f);
            // The prod box is 0.58 wide and centred at z 0.29, so its front corners fall exactly
            // on the string tips l and r at x ±0.29, z 0.3.
            slide.M(WeaponArt.Blued).Box(new Vector3(0, rail, 0.29f), new Vector3(0.58f, 0.0034f, 0.02f))
                .M(WeaponArt.Wrap).Tube(l, latch, 0.0017f, 0.0017f, 4).Tube(r, latch, 0.0017f, 0.0017f, 4);
            // The loaded bolt runs from the latch to 0.34, and its head ends at 0.37, where the
            // muzzle is.
            mag.M(WeaponArt.WoodRaw).Tube(new Vector3(0, rail + 0.006f, -0.02f), new Vector3(0, rail + 0.006f, 0.34f), 0.0045f, 0.0045f, 6)
                .M(WeaponArt.Bright).Tube(new Vector3(0, rail + 0.006f, 0.34f), new Vector3(0, rail + 0.006f, 0.37f), 0.008f, 0.001f, 6, true, false);
            // CrossbowParts bends the string from these tips.
            rig.StringTipL = l; rig.StringTipR = r;
            rig.Grip = new Vector3(0, rail - 0.07f, -0.19f);
            rig.GripAxis = Quaternion.Euler(18f, 0, 0) * Vector3.up;
            rig.TriggerPoint = new Vector3(0, rail - 0.05f, -0.01f);
            rig.Support = new Vector3(0, rail - 0.03f, 0.12f);
            rig.SupportAxis = Vector3.forward;
            rig.Muzzle = new Vector3(0, rail + 0.006f, 0.37f);
            // Ejection happens at the latch, where the string is held.
            rig.Eject = latch;
            rig.MagOut = Vector3.up;
            rig.Hip = new Vector3(0.12f, -0.12f, 0.3f);
            // Zero flash.
            rig.Kick = 0.02f; rig.Rise = 2f; rig.Flash = 0f;
        }
    }
}
