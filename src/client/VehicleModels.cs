/*
 * Builds the meshes and GameObject hierarchies for a four-wheeled buggy and a two-seat minicopter
 * out of boxes, tubes, bent pipes, balls, discs and lathed rings. Buggy and Copter are the entry
 * points: each spawns a root under the given parent and adds the body and a storage crate sized
 * from VehicleDefs. Each also places a jerrycan prop, or a painted box when the prop is missing,
 * and adds the moving parts as empty pivot transforms returned in a rig. Part meshes are built on
 * first use and cached in static fields, so every rig shares them, while materials come from the
 * VehicleArt passed in and are bound to submeshes by the slot constants. Jitter comes from the
 * hash J with fixed indices, so a rebuild gives the same shapes. Seat anchors and their hand and
 * foot targets are registered in a static map that FitOf reads and Fit prunes, and Sitter poses a
 * rider from player body-part meshes under a seat anchor.
 */
using System.Collections.Generic;
using GaldaLix.Shared;
using UnityEngine;
using UnityEngine.Rendering;

namespace GaldaLix.Client
{
    /// <summary>
    /// Procedurally modelled vehicles from welded scrap steel, riveted plank
    /// and patched rubber - deterministic per-part variation, 12 material
    /// slots per mesh.
    /// </summary>
    public static class VehicleModels
    {
        // mesh material slots, in the order Mats hands them out
        private const int Pipe = 0;      // pipe steel
        private const int Sheet = 1;     // rust sheet
        private const int Corr = 2;      // corrugated sheet
        private const int Plank = 3;     // planks
        private const int Beam = 4;      // rough wood
        private const int Rubber = 5;    // tyre rubber
        private const int Engine = 6;    // engine metal
        private const int Rope = 7;      // rope
        private const int Steel = 8;     // bright steel + rivet heads
        private const int Paint = 9;     // faded paint
        private const int Lamp = 10;     // lamp glass
        private const int RubberOld = 11; // old perished rubber

        /// <summary>
        /// Fender builds its arc at FenderRadius, plus up to ±0.008 of per-wheel jitter, and spans
        /// twice FenderHalfWidth across the tyre.
        /// </summary>
        public const float FenderRadius = 0.48f;
        public const float FenderHalfWidth = 0.205f;

        /// <summary>
        /// Entry i of this array must be the material for slot constant i above (Pipe = 0 through
        /// RubberOld = 11). Spawn binds submesh i to entry i, so reordering either list swaps
        /// materials on every mesh.
        /// </summary>
        static Material[] Mats(VehicleArt a)
        {
            return new[] {a.Pipe, a.RustSheet, a.Corrugated, a.Planks, a.RoughWood, a.Rubber,
                a.Engine, a.Rope, a.Steel, a.FadedPaint, a.Lamp, a.RubberOld};
        }

        /// <summary>Deterministic hash noise in [-1, 1).</summary>
        static float J(int i)
        {
            // The int product wraps in C#'s default unchecked context, is widened to long for the
            // addition, and the cast keeps only the low 32 bits, so every int input, negative ones
            // included, gives a defined hash.
            uint h = (uint)(i * 747796405 + 2891336453L);
            // The shift amount is the top four bits plus four, so it ranges from 4 to 19 and
            // depends on the value itself; the XOR and multiply then mix the bits further.
            h = ((h >> (int)((h >> 28) + 4u)) ^ h) * 277803737u;
            // After a last fold, the modulo keeps 0 to 9999, dividing by 5000 gives 0 to 1.9998
            // and subtracting 1 gives -1 to 0.9998. Callers pass fixed indices and scale the
            // result into small offsets, angles or size changes.
            return ((h >> 22) ^ h) % 10000u / 5000f - 1f;
        }

        /// <summary>
        /// Creates a child GameObject with a MeshFilter and MeshRenderer for a shared mesh. Every
        /// submesh receives a material: submesh i takes mats[i], and submeshes past the end of the
        /// array reuse its last entry. Passing shadows as false turns off both casting and
        /// receiving, as done for the brake lights and blur discs.
        /// </summary>
        static GameObject Spawn(string name, Transform parent, Mesh mesh, Material[] mats,
            bool shadows = true)
        {
            var go = new GameObject(name);
            // worldPositionStays false puts the new object at the parent's origin, so positions
            // set on it later are local to the parent.
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = go.AddComponent<MeshRenderer>();
            var slots = new Material[mesh.subMeshCount];
            for (int i = 0; i < slots.Length; i++)
                slots[i] = mats[Mathf.Min(i, mats.Length - 1)];
            renderer.sharedMaterials = slots;
            renderer.shadowCastingMode = shadows ? ShadowCastingMode.On : ShadowCastingMode.Off;
            renderer.receiveShadows = shadows;
            renderer.lightProbeUsage = LightProbeUsage.Off;
            return go;
        }

        /// <summary>Places an imported prop scaled to the given height with its
        /// base at pos; false when the model is not available.</summary>
        static bool Prop(ModelEntry model, Transform parent, Vector3 pos, Quaternion rot, float height)
        {
            // A null entry or one whose Valid flag is false returns false before anything is
            // created, which lets the caller build a procedural can instead.
            if (model == null || !model.Valid) return false;
            GameObject go = Object.Instantiate(model.Prefab, parent);
            // A uniform scale fits the model's bounds height to the requested height; the 0.01
            // floor avoids dividing by zero for a flat model. Example: height 0.42 with bounds
            // 0.84 tall gives a scale of 0.5.
            float scale = height / Mathf.Max(0.01f, model.Bounds.size.y);
            go.transform.localScale = Vector3.one * scale;
            go.transform.localRotation = rot;
            // Subtracting the rotated, scaled bounds centre puts the centre of the bounding box at
            // pos, and lifting by half the height then puts its bottom on pos. This holds while
            // the rotation keeps the vertical axis vertical, as the yaw-only rotations passed here
            // do.
            go.transform.localPosition = pos - rot * (model.Bounds.center * scale) +
                Vector3.up * (height * 0.5f);
            // Colliders in the prefab are removed so the prop adds no physics shapes;
            // Object.Destroy takes effect at the end of the frame.
            foreach (var c in go.GetComponentsInChildren<Collider>())
                Object.Destroy(c);
            return true;
        }

        // ---- buggy ------------------------------------------------------

        public static BuggyRig Buggy(Transform parent, VehicleArt art)
        {
            // Builds one buggy: root, body, crate, jerrycan, brake lights and steering pivot, then
            // a Hub/Knuckle/Spin chain with arms and a shock for each wheel, and finally the seat
            // anchors and their fits. Cached meshes are shared by all buggies, while the
            // brake-light material is copied per rig.
            Material[] mats = Mats(art);
            var rig = new BuggyRig {Root = new GameObject("Buggy")};
            rig.Root.transform.SetParent(parent, false);
            Transform root = rig.Root.transform;

            // The ?? assignment builds the body mesh on the first call only; later buggies reuse
            // the same Mesh object, so editing it would change every buggy.
            Spawn("Body", root, _buggyBody ?? (_buggyBody = BuggyBody()), mats);
            StorageCrate(root, mats, VehicleDefs.Buggy);
            // The imported jerrycan is placed with its base at y -0.29. The generated box below
            // shares its x and z, and its centre at -0.08 with a 0.42 height also puts its bottom
            // at -0.29.
            if (!Prop(art.Jerrycan, root, new Vector3(-0.30f, -0.29f, -1.47f),
                Quaternion.Euler(0, 90, 0), 0.42f))
            {
                // Slot 9 is Paint. This box mesh is made anew on each call rather than cached.
                var can = new VMesh {Slot = 9}.Box(new Vector3(-0.30f, -0.08f, -1.47f),
                    new Vector3(0.32f, 0.42f, 0.16f));
                Spawn("Can", root, can.ToMesh("can"), mats);
            }
            // Two small lathed lamps facing backwards at x -0.38 and 0.42 form one cached mesh.
            if (_brakeLights is null)
                _brakeLights = new VMesh().Lathe(new Vector3(-0.38f, -0.02f, -1.60f), Vector3.back,
                    new[] {new Vector2(0, 0), new Vector2(0, 0.045f), new Vector2(0.02f, 0)},
                    Lamp).Lathe(new Vector3(0.42f, -0.02f, -1.60f), Vector3.back,
                    new[] {new Vector2(0, 0), new Vector2(0, 0.045f), new Vector2(0.02f, 0)},
                    Lamp).ToMesh("brake-lights");
            // Spawned with only the BrakeLamp material, so every submesh uses it, and with shadows
            // off.
            rig.BrakeLights = Spawn("BrakeLights", root, _brakeLights,
                new[] {art.BrakeLamp}, false).GetComponent<MeshRenderer>();
            // The renderer then gets its own copy of BrakeLamp. Changes made to this rig's
            // brake-light material stay on this buggy and leave the shared art asset untouched.
            rig.BrakeLights.sharedMaterial = new Material(art.BrakeLamp);

            if (_steeringWheel is null) _steeringWheel = SteeringWheel();
            var wheelPivot = new GameObject("SteeringWheel").transform;
            wheelPivot.SetParent(root, false);
            // The pivot sits at SteeringWheelPos and is tilted 35 degrees about X. The wheel mesh
            // lies flat in the pivot's XY plane, so a rotation about the pivot's local Z spins the
            // wheel in its own plane.
            wheelPivot.localPosition = SteeringWheelPos;
            wheelPivot.localRotation = Quaternion.Euler(-35, 0, 0);
            Spawn("Wheel", wheelPivot, _steeringWheel, mats);
            // The driver's hand targets are parented to this pivot further down, so they follow
            // any rotation of the wheel.
            rig.SteeringWheel = wheelPivot;

            // suspension parts are shared meshes; the rig places them per wheel
            if (_knuckle is null) _knuckle = Knuckle();
            // ArmLength only feeds the arm mesh when _arm is first built. The cached mesh keeps
            // that length, so the rig value and the mesh agree only while every buggy uses the
            // same length.
            rig.ArmLength = 0.50f;
            if (_arm is null) _arm = Arm(rig.ArmLength);
            if (_shock is null) _shock = Shock();

            // BuggySim.Wheels supplies the physics wheel positions. Indices 0 and 1 count as rear
            // in Fender and in the shock mount offset below, and 2 and 3 as front.
            for (int i = 0; i < 4; i++)
            {
                Vec3 p = BuggySim.Wheels[i];
                // s is -1 for wheels on the negative-X side and +1 otherwise, and is used to
                // mirror parts to that side.
                float s = p.X < 0 ? -1 : 1;
                var hub = new GameObject("Hub" + i).transform;
                hub.SetParent(root, false);
                // With a length of about 0.68, WheelCentre drops the hub 0.68 - 0.42 = 0.26 below
                // the physics axle height.
                hub.localPosition = WheelCentre(i, 0.67999995f);
                var knuckle = new GameObject("Knuckle").transform;
                knuckle.SetParent(hub, false);
                // Scaling X by s mirrors the knuckle mesh, whose drum and upright lie on local -X,
                // for wheels on the negative-X side.
                Spawn("Brake", knuckle, _knuckle, mats).transform.localScale =
                    new Vector3(s, 1, 1);
                // The tyre sits two levels below the hub under Spin. A rotation on Spin turns only
                // the tyre, while one on Knuckle turns the brake and the tyre together.
                var spin = new GameObject("Spin").transform;
                spin.SetParent(knuckle, false);
                Spawn("Tyre", spin, _wheels[i] ?? (_wheels[i] = Wheel(i)), mats);
                // The fender is parented to the hub rather than the knuckle, so rotations on
                // Knuckle or Spin leave it in place. Tyre and fender meshes are cached per wheel
                // index.
                Spawn("Fender", hub, _fenders[i] ?? (_fenders[i] = Fender(i)), mats);
                rig.Hub[i] = hub;
                rig.Knuckle[i] = knuckle;
                rig.Spin[i] = spin;

                // These are the pivot points for this wheel's arms and shock in root space: s
                // mirrors X, and Z matches the physics wheel. The shock mounts for i below 2 sit
                // 0.14 further back (-Z), and the others 0.14 further forward.
                rig.LowerPivot[i] = new Vector3(s * 0.40f, -0.37f, p.Z);
                rig.UpperPivot[i] = new Vector3(s * 0.42f, -0.13f, p.Z);
                rig.ShockMount[i] = new Vector3(s * 0.47f, 0.24f, p.Z + (i < 2 ? -0.14f : 0.14f));
                rig.Lower[i] = Spawn("LowerArm", root, _arm, mats).transform;
                rig.Upper[i] = Spawn("UpperArm", root, _arm, mats).transform;
                rig.Shock[i] = Spawn("Shock", root, _shock, mats).transform;
            }
            // One anchor is made per entry in VehicleDefs.Buggy.Seats. The Fit calls below index
            // seats 0 and 1, so the definition needs at least two.
            rig.Seats = SeatAnchors(root, VehicleDefs.Buggy);
            // seat fits: feet on the floor, the driver's hands on the wheel grips
            Fit(rig.Seats[0], 0.05f,
                Mark("FootL", root, new Vector3(-0.465f, -0.175f, 0.585f)),
                Mark("FootR", root, new Vector3(-0.290f, -0.175f, 0.585f)),
                25f, Grip("HandL", wheelPivot, new Vector3(-0.158f, 0.062f, 0), -1),
                Grip("HandR", wheelPivot, new Vector3(0.158f, 0.062f, 0), +1), 10);
            // The passenger gets foot marks at x 0.26 and 0.47, with no toe lift and no hand
            // targets. Both buggy seats use a 0.05 surface value and a recline of 10.
            Fit(rig.Seats[1], 0.05f,
                Mark("FootL", root, new Vector3(0.26f, -0.215f, 0.47f)),
                Mark("FootR", root, new Vector3(0.47f, -0.215f, 0.47f)),
                0f, null, null, 10);
            return rig;
        }

        /// <summary>
        /// Builds a hand target as a child of the steering pivot, so it turns with the wheel. side
        /// is -1 for the left hand and +1 for the right. The target moves 0.03 outward, 0.025 down
        /// and 0.06 back from the rim point; HandL at rim (-0.158, 0.062, 0) ends at (-0.188,
        /// 0.037, -0.06).
        /// </summary>
        static Transform Grip(string name, Transform wheel, Vector3 rim, float side)
        {
            // hand target just off the rim, turned to meet the seated hand
            var p = rim + new Vector3(side * 0.03f, -0.025f, -0.06f);
            var t = Mark(name, wheel, p);
            // The target faces mostly along local +Z, tipped slightly up. It is also turned inward
            // by 0.35 against side, which for the left hand is towards +X.
            t.localRotation = Quaternion.LookRotation(
                new Vector3(-side * 0.35f, 0.05f, 1f), Vector3.up);
            return t;
        }

        /// <summary>
        /// Mudguard arc over one wheel: overlapping sheet segments on the
        /// fender radius, a pipe edge with rivets, and a bent pipe stay down
        /// towards the hub.
        /// </summary>
        static Mesh Fender(int index)
        {
            var p = BuggySim.Wheels[index];
            float s = p.X < 0 ? -1 : 1;
            // Indices 0 and 1 are rear, matching the shock mount offset in Buggy.
            bool rear = index < 2;
            var m = new VMesh();
            // The material depends on the index: wheel 3 is painted, wheel 0 rust sheet, and
            // wheels 1 and 2 corrugated.
            int mud = index == 3 ? Paint : index == 0 ? Sheet : Corr;
            // Angles are measured from straight up towards +Z. Rear guards run from -52 to 48
            // degrees and front ones from -58 to 54, so each reaches a little further behind the
            // axle than ahead of it.
            float a0 = (rear ? -52f : -58f) * Mathf.Deg2Rad, a1 = (rear ? 48f : 54f) * Mathf.Deg2Rad;
            // The radius gets up to ±0.008 of fixed jitter per wheel, so the four guards differ
            // slightly; half is the half-width across the tyre.
            float r = FenderRadius + J(300 + index) * 0.008f, half = FenderHalfWidth;
            const int seg = 7;
            var inner = new Vector3[seg + 1];
            var outer = new Vector3[seg + 1];
            // inner and outer hold the eight arc points on the +s and -s edges. inner also serves
            // as the pipe path, and outer is used only for the rivet midpoints.
            for (int k = 0; k <= seg; k++)
            {
                float t = Mathf.Lerp(a0, a1, k / (float)seg);
                inner[k] = new Vector3(s * half, Mathf.Cos(t) * r, Mathf.Sin(t) * r);
                outer[k] = new Vector3(-s * half, Mathf.Cos(t) * r, Mathf.Sin(t) * r);
            }
            // overlapping sheet segments, each slightly off-centre and skewed
            for (int k = 0; k < seg; k++)
            {
                // Each segment sits at the mid-angle of its step, 0.010 above the arc, and is
                // pitched by that angle so it lies tangent. Its length is the chord 2r sin(step/2)
                // plus 0.012 of overlap: for a rear guard the step is 100/7 = 14.3 degrees, giving
                // about 0.119 + 0.012 = 0.131.
                float an = Mathf.Lerp(a0, a1, (k + 0.5f) / seg);
                m.Slot = mud;
                // J adds up to ±0.006 of sideways offset and ±1.2 degrees of roll to each segment.
                m.Box(new Vector3(J(310 + k + index * 9) * 0.006f,
                        Mathf.Cos(an) * (r + 0.010f), Mathf.Sin(an) * (r + 0.010f)),
                    new Vector3(half * 2, 0.018f,
                        2 * r * Mathf.Sin((a1 - a0) / seg * 0.5f) + 0.012f),
                    Quaternion.Euler(an * Mathf.Rad2Deg, 0, J(320 + k + index * 7) * 1.2f));
            }
            m.Slot = Pipe;
            // The pipe edge follows the inner arc points at radius r.
            m.Bent(0.012f, 6, inner);   // pipe edge along the inner side
            m.Slot = Steel;
            // Rivets go at k = 1, 3 and 5. The midpoint of the inner and outer points lies on the
            // centre line, and scaling it by (r + 0.022) / r moves it out to radius r + 0.022,
            // above the sheet at r + 0.010.
            for (int k = 1; k < seg; k += 2)
            {
                Vector3 e = Vector3.Lerp(inner[k], outer[k], 0.5f);
                m.Ball(e * ((r + 0.022f) / r), 0.011f, 6);
            }
            // bent pipe stay from the outer edge down towards the hub
            m.Slot = Pipe;
            // The stay starts at the outer edge near the top of the arc and drops to y 0.22 at
            // 0.29 on the -s side. It ends at (-0.16 s, 0.13, 0), where the weld ball goes.
            m.Bent(0.017f, 6, new[]
            {
                new Vector3(-s * (half - 0.01f), r + 0.005f, 0.02f),
                new Vector3(-s * 0.29f, r - 0.07f, 0.02f),
                new Vector3(-s * 0.29f, 0.22f, 0.02f),
                new Vector3(-s * 0.16f, 0.13f, 0),
            });
            // A short capped tube braces the stay's first bend to the outer edge 0.45 radians
            // round the arc, towards -Z on rear guards and +Z on front ones.
            m.Tube(new Vector3(-s * 0.29f, r - 0.07f, 0.02f),
                new Vector3(-s * (half - 0.01f), r * Mathf.Cos(0.45f), r * Mathf.Sin(rear ? -0.45f : 0.45f)),
                0.012f, 6, true);
            Weld(m, new Vector3(-s * 0.16f, 0.13f, 0), 0.03f);
            return m.ToMesh("buggy-fender" + index);
        }

        /// <summary>Wheel centre from the physics coordinates (shared truth:
        /// +Z forward, Y = axle height).</summary>
        public static Vector3 WheelCentre(int i, float length)
        {
            // length sets the hub height: the result sits length - 0.42 below the physics wheel Y.
            // A length of 0.42 gives the physics position itself, and Buggy's 0.68 gives a point
            // 0.26 below it.
            var p = BuggySim.Wheels[i];
            return new Vector3(p.X, p.Y - (length - 0.42f), p.Z);
        }

        // ---- part meshes --------------------------------------------------

        static Mesh BuggyBody()
        {
            // welded pipe space frame, long axis Z; the frame's bend points
            // are nudged off true by a fixed jitter sequence
            var m = new VMesh();
            // seed is captured by the local function Jog, so each call advances it by 3 and reads
            // three fresh J values; the first call uses J(4), J(5) and J(6). The jitter therefore
            // depends on the order of Jog calls, and adding or moving one shifts every later bend.
            int seed = 1;
            Vector3 Jog(Vector3 point, float amount = 0.015f)
            {
                seed += 3;
                return point + new Vector3(J(seed), J(seed + 1), J(seed + 2)) * amount;
            }
            m.Slot = Pipe;
            foreach (float side in new[] {-1f, 1f})
            {
                // Each side rail has four bend points, from the bumper end at z 1.50 to the rear
                // at -1.52.
                var rail = new[]
                {
                    Jog(new Vector3(side * 0.42f, -0.31f, 1.50f)),
                    Jog(new Vector3(side * 0.46f, -0.36f, 0.70f)),
                    Jog(new Vector3(side * 0.46f, -0.37f, -0.72f)),
                    Jog(new Vector3(side * 0.40f, -0.30f, -1.52f)),
                };
                m.Slot = Pipe;
                m.Bent(0.036f, 8, rail);
                // rail holds the jittered points, so the welds land exactly on the bends.
                foreach (var j in rail) Weld(m, j);   // a weld at every bend
            }
            // cross braces between the rails
            foreach (float z in new[] {1.45f, 0.68f, -0.70f, -1.47f})
            {
                m.Slot = Pipe;
                // The cross-brace ends are jittered as well, and each of these calls also advances
                // seed.
                Vector3 from = Jog(new Vector3(-0.45f, -0.35f, z));
                Vector3 to = Jog(new Vector3(0.45f, -0.35f, z));
                m.Tube(from, to, 0.032399997f, 8, true);
            }
            // floor: mismatched bolted boards across the frame
            for (int b = 0; b < 7; b++)
            {
                // Seven floor boards step back 0.19 from z 0.6 to -0.54, each with small J-driven
                // changes to x, y, width, yaw and roll. They get bolt heads because bolts defaults
                // to true.
                Board(m, new Vector3(J(40 + b) * 0.020f, -0.31f + J(50 + b) * 0.006f,
                        0.6f - b * 0.19f),
                    new Vector3(1.02f + J(60 + b) * 0.04f, 0.032f, 0.165f),
                    Quaternion.Euler(0, J(70 + b) * 2.5f, J(80 + b) * 1.2f), b);
            }
            // two seats: pipe posts, a bolted plank pan with a rope cushion
            // and two plank backrest boards
            foreach (float x in new[] {-0.36f, 0.36f})
            {
                // sign is 0 for the left seat and 1 for the right, and is used to vary the J
                // indices and the Board seed values per seat.
                int sign = x < 0 ? 0 : 1;
                m.Slot = Pipe;
                // Two short posts, 0.17 either side of the seat centre, lift each seat pan to y
                // -0.20.
                m.Tube(new Vector3(x - 0.17f, -0.30f, 0.06f), new Vector3(x - 0.17f, -0.20f, 0.06f), 0.022f, 6, true);
                m.Tube(new Vector3(x + 0.17f, -0.30f, 0.06f), new Vector3(x + 0.17f, -0.20f, 0.06f), 0.022f, 6, true);
                Board(m, new Vector3(x, -0.19f, -0.10f), new Vector3(0.44f, 0.035f, 0.42f),
                    Quaternion.Euler(-5, J(90 + sign) * 3, 0), 20 + sign, bolts: true);
                m.Slot = Rope;
                m.Box(new Vector3(x, -0.155f, -0.12f), new Vector3(0.36f, 0.045f, 0.34f),
                    Quaternion.Euler(-5, J(95 + sign) * 6, 0));
                // Two backrest boards sit 0.10 either side of the seat centre, tilted back 12
                // degrees and without bolts.
                for (int seg = 0; seg < 2; seg++)
                {
                    Board(m, new Vector3(x + (seg == 0 ? -0.10f : 0.10f), 0.12f, -0.40f),
                        new Vector3(0.17f, 0.6f + J(100 + seg + sign * 2) * 0.05f, 0.03f),
                        Quaternion.Euler(-12, 0, J(110 + seg + sign) * 3), 30 + seg, false);
                }
            }
            m.Slot = Pipe;
            // This cross bar sits behind the seats at z -0.46. The loop values below are x
            // positions along it, at ±0.26 and ±0.46.
            m.Tube(new Vector3(-0.58f, 0.18f, -0.46f), new Vector3(0.58f, 0.20f, -0.46f), 0.026f, 6, true);
            // rope lashings holding the backrests to the bar
            foreach (float z in new[] {-0.46f, -0.26f, 0.26f, 0.46f})
                Lashing(m, new Vector3(z, 0.19f, -0.46f), Vector3.right, 0.03f, 2);
            // roll hoop behind the seats with stays to the rear of the frame
            m.Slot = Pipe;
            // The roll hoop runs through six jittered points, with double jitter (0.03) on the top
            // two. Its welds, stays and cross tube reuse these exact points so they meet the hoop.
            var hoop = new[]
            {
                Jog(new Vector3(-0.60f, -0.34f, -0.56f)),
                Jog(new Vector3(-0.56f, 0.55f, -0.58f)),
                Jog(new Vector3(-0.50f, 0.92f, -0.60f), 0.03f),
                Jog(new Vector3(0.48f, 0.90f, -0.60f), 0.03f),
                Jog(new Vector3(0.57f, 0.50f, -0.58f)),
                Jog(new Vector3(0.60f, -0.34f, -0.56f)),
            };
            m.Bent(0.04f, 8, hoop);
            Weld(m, hoop[0], 0.048f);
            Weld(m, hoop[5], 0.048f);
            m.Slot = Pipe;
            // Stays run from the hoop's two top corners back to the rear frame at z -1.45, and a
            // lighter tube joins the hoop's mid-height points.
            m.Tube(hoop[2], new Vector3(-0.36f, -0.26f, -1.45f), 0.036f, 8, true);
            m.Tube(hoop[3], new Vector3(0.36f, -0.26f, -1.45f), 0.036f, 8, true);
            m.Tube(hoop[1], hoop[4], 0.028f, 8, true);
            // front hoop ahead of the seats
            m.Bent(0.036f, 8, new[]
            {
                new Vector3(-0.47f, -0.34f, 0.66f), new Vector3(-0.46f, 0.05f, 0.62f),
                new Vector3(0.44f, 0.07f, 0.63f), new Vector3(0.47f, -0.34f, 0.66f),
            });
            // A rope lashing sits 0.25 to the right of the hoop's top-left corner.
            Lashing(m, hoop[2] + Vector3.right * 0.25f, Vector3.right, 0.04f, 3);
            // steering column and pedals
            m.Slot = Steel;
            // The steering column runs from the front hoop to (-0.36, 0.31, 0.36), just below
            // SteeringWheelPos. This end is written out here, so moving the wheel means moving
            // this tube too.
            m.Tube(new Vector3(-0.36f, 0.06f, 0.62f), new Vector3(-0.36f, 0.31f, 0.36f), 0.022f, 8, true);
            // Two pedal plates sit 0.14 apart below the column, tilted 25 degrees.
            for (int h = 0; h < 2; h++)
                m.Box(new Vector3(-0.44f + h * 0.14f, -0.24f, 0.68f),
                    new Vector3(0.08f, 0.10f, 0.015f), Quaternion.Euler(-25, 0, 0));
            // front bumper arms
            m.Slot = Pipe;
            // Mirrored bumper arms run from the front hoop feet to z 1.6, where the timber beam is
            // lashed on.
            foreach (float s in new[] {-1f, 1f})
                m.Bent(0.036f, 8, new[]
                {
                    new Vector3(s * 0.46f, -0.34f, 0.66f),
                    new Vector3(s * 0.38f, -0.06f, 1.2f),
                    new Vector3(s * 0.42f, -0.16f, 1.6f),
                });
            // timber bumper beam lashed across the arm ends
            m.Slot = Beam;
            m.Box(new Vector3(0, -0.17f, 1.64f), new Vector3(0.94f, 0.13f, 0.13f),
                Quaternion.Euler(0, 1.5f, -1.5f));
            Lashing(m, new Vector3(-0.39f, -0.17f, 1.63f), Vector3.right, 0.085f, 4);
            Lashing(m, new Vector3(0.39f, -0.17f, 1.63f), Vector3.right, 0.085f, 4);
            // corrugated bonnet sheet with a painted patch on top
            m.Slot = Corr;
            // The bonnet sheet is centred at z 1.1 and pitched 10 degrees about X.
            m.Box(new Vector3(0, 0, 1.1f), new Vector3(0.86f, 0.02f, 0.9f),
                Quaternion.Euler(10, 1.5f, 2));
            m.Slot = Paint;
            m.Box(new Vector3(0.18f, 0.025f, 1.00f), new Vector3(0.38f, 0.014f, 0.32f),
                Quaternion.Euler(10, 14, 2));
            // rivet rows along both bonnet edges
            m.Slot = Steel;
            // There are five rivets per side, at z 0.72 to 1.44. The y term follows the bonnet
            // pitch at -0.17 per unit of z away from 1.1, so a rivet at z 0.72 sits 0.0646 higher
            // than one at 1.1.
            for (int f = 0; f < 5; f++)
            {
                float fz = 0.72f + f * 0.18f;
                m.Ball(new Vector3(-0.41f, 0.03f - (fz - 1.1f) * 0.17f, fz), 0.012f, 6);
                m.Ball(new Vector3(0.41f, 0f - (fz - 1.1f) * 0.17f, fz), 0.012f, 6);
            }
            // side panels: a rust sheet on the left, a bolted board on the right
            m.Slot = Sheet;
            // The left side panel is a rust sheet, and the right one a plank board with bolts by
            // Board's default.
            m.Box(new Vector3(-0.60f, -0.12f, 0f), new Vector3(0.02f, 0.34f, 0.95f),
                Quaternion.Euler(0, 2, 3));
            Board(m, new Vector3(0.61f, -0.10f, 0f), new Vector3(0.03f, 0.20f, 0.9f),
                Quaternion.Euler(0, -2, -4), 7);
            // rear engine: block, sump and two finned cylinders
            m.Slot = Engine;
            // The rear engine is a block at z -1.06 with a wider, flat sump under it.
            m.Box(new Vector3(0, -0.16f, -1.06f), new Vector3(0.4f, 0.3f, 0.46f));
            m.Box(new Vector3(0, -0.33f, -1.06f), new Vector3(0.46f, 0.06f, 0.50f));
            // The cylinder axes (-0.55, 1, 0) and (0.55, 1, 0) are normalised inside Cylinder and
            // splay about 29 degrees either side of vertical.
            Cylinder(m, new Vector3(-0.10f, -0.02f, -1.06f), new Vector3(-0.55f, 1f, 0), 0.24f);
            Cylinder(m, new Vector3(0.10f, -0.02f, -1.06f), new Vector3(0.55f, 1f, 0), 0.24f);
            // pulley with drive hoses, air filter on its intake
            m.Slot = Steel;
            // A pulley sits on the right of the block, with two rubber hoses running forward from
            // its top and bottom.
            m.Lathe(new Vector3(0.22f, -0.12f, -0.92f), Vector3.right,
                new[] {new Vector2(-0.02f, 0), new Vector2(-0.02f, 0.11f), new Vector2(0.02f, 0.11f), new Vector2(0.02f, 0)}, 16);
            m.Slot = Rubber;
            m.Tube(new Vector3(0.245f, -0.01f, -0.92f), new Vector3(0.245f, -0.06f, -0.62f), 0.012f, 6, true);
            m.Tube(new Vector3(0.245f, -0.23f, -0.92f), new Vector3(0.245f, -0.26f, -0.62f), 0.012f, 6, true);
            m.Slot = Steel;
            // An air filter canister sits on top at z -1.2, joined to the block by a short tube.
            m.Lathe(new Vector3(0, 0.2f, -1.2f), Vector3.up,
                new[] {new Vector2(-0.06f, 0), new Vector2(-0.06f, 0.09f), new Vector2(0.06f, 0.09f), new Vector2(0.06f, 0)}, 12);
            m.Tube(new Vector3(0, 0, -1.1f), new Vector3(0, 0.14f, -1.18f), 0.025f, 8, true);
            // exhaust headers joining into an upright stack
            m.Slot = Pipe;
            // Both headers end at (0.22, 0.05, -1.55), next to the stack base at z -1.58.
            m.Bent(0.028f, 8, new[]
            {
                new Vector3(-0.27f, 0.22f, -1.06f), new Vector3(-0.32f, 0.12f, -1.30f),
                new Vector3(-0.10f, 0.05f, -1.50f), new Vector3(0.22f, 0.05f, -1.55f),
            });
            m.Bent(0.028f, 8, new[]
            {
                new Vector3(0.27f, 0.22f, -1.06f), new Vector3(0.30f, 0.10f, -1.35f),
                new Vector3(0.22f, 0.05f, -1.55f),
            });
            m.Slot = Engine;
            // The stack is built in two parts: a wide pipe up to y 0.42, then a narrower tip up to
            // 0.55.
            m.Tube(new Vector3(0.22f, 0.05f, -1.58f), new Vector3(0.24f, 0.42f, -1.62f), 0.06f, 12, true);
            m.Tube(new Vector3(0.24f, 0.42f, -1.62f), new Vector3(0.25f, 0.55f, -1.63f), 0.03f, 8, true);
            // rear bumper loop with the jerrycan lashed on
            m.Slot = Pipe;
            m.Bent(0.026f, 6, new[]
            {
                new Vector3(-0.45f, -0.30f, -1.42f), new Vector3(-0.48f, -0.30f, -1.64f),
                new Vector3(0.48f, -0.30f, -1.64f), new Vector3(0.45f, -0.30f, -1.42f),
            });
            // This lashing is centred on (-0.30, -0.08, -1.47), the same point as the generated
            // can in Buggy.
            Lashing(m, new Vector3(-0.30f, -0.08f, -1.47f), Vector3.right, 0.11f, 2);
            // headlamp housing on two stays, with its glass
            m.Slot = Steel;
            // The lathed headlamp housing at x -0.30 faces +Z, and its glass disc in the Lamp slot
            // sits at z 1.512. The two stays below are mirrored by s.
            m.Lathe(new Vector3(-0.30f, 0.13f, 1.48f), Vector3.forward,
                new[] {new Vector2(-0.06f, 0), new Vector2(-0.06f, 0.07f), new Vector2(0.03f, 0.075f), new Vector2(0.03f, 0)}, 12);
            m.Slot = Pipe;
            foreach (float s in new[] {-1f, 1f})
            {
                m.Tube(new Vector3(s * 0.30f, 0.06f, 1.44f),
                    new Vector3(s * 0.38f, -0.06f, 1.20f), 0.014f, 6, true);
            }
            m.Slot = Lamp;
            m.Disc(new Vector3(-0.30f, 0.13f, 1.512f), Vector3.forward, 0.058f, 12);
            return m.ToMesh("buggy-body");
        }

        /// <summary>A plank board with optional bolt heads near both ends of
        /// its long side.</summary>
        static void Board(VMesh m, Vector3 c, Vector3 size, Quaternion rot, int seed,
            bool bolts = true)
        {
            // The plank box is always added; with bolts, two lathed heads follow in the Steel
            // slot. Slot is left at Steel, or at Plank without bolts, so callers set Slot again
            // before adding other parts.
            m.Slot = Plank;
            m.Box(c, size, rot);
            if (!bolts) return;
            m.Slot = Steel;
            // The long side is X when size.x is at least size.z, otherwise Z, so a square board
            // counts as X.
            bool longX = size.x >= size.z;
            Vector3 axis = rot * (longX ? Vector3.right : Vector3.forward);
            // Bolts sit 0.05 in from each end of the long side, so a 1.02-wide floor board gives
            // across = 0.46. They are raised to the top face plus 0.004, and both offsets follow
            // the board's rotation.
            float across = Mathf.Max(size.x, size.z) * 0.5f - 0.05f;
            Vector3 top = rot * Vector3.up * (size.y * 0.5f + 0.004f);
            foreach (float e in new[] {-1f, 1f})
                m.Lathe(c + axis * (across * e) + top, rot * Vector3.up,
                    new[] {new Vector2(0, 0.016f), new Vector2(0.008f, 0.012f), new Vector2(0.010f, 0f)}, 6);
        }

        /// <summary>Rope turns lashed around a pipe.</summary>
        static void Lashing(VMesh m, Vector3 c, Vector3 axis, float r, int turns = 3)
        {
            // Adds turns rope rings around axis, centred on c and spaced 0.03 apart: 3 turns sit
            // at -0.03, 0 and +0.03, and 2 turns at ±0.015. axis is normalised first, so a long
            // vector such as the copter boom still gives the same spacing.
            m.Slot = Rope;
            axis = axis.normalized;
            for (int k = 0; k < turns; k++)
            {
                Vector3 o = c + axis * ((k - (turns - 1) * 0.5f) * 0.03f);
                m.Lathe(o, axis, new[] {
                    new Vector2(-0.012f, r), new Vector2(0, r + 0.014f), new Vector2(0.012f, r),
                }, Lamp);
            }
        }

        /// <summary>Blobby ball-weld at a joint corner.</summary>
        static void Weld(VMesh m, Vector3 p, float r = 0.048f)
        {
            // The weld goes into the Engine slot and leaves Slot set there.
            m.Slot = Engine;
            m.Ball(p, r, 8);
        }

        /// <summary>Finned engine cylinder with a head block at its end.</summary>
        static void Cylinder(VMesh m, Vector3 baseP, Vector3 axis, float len)
        {
            // axis is normalised so len is a true length along it.
            axis = axis.normalized;
            const float r = 0.075f;
            m.Slot = Engine;
            m.Tube(baseP, baseP + axis * len, r, 12, capped: true);
            // cooling fins around the barrel
            int fins = 7;
            for (int i = 0, n = fins; i < n; i++)
            {
                // Fin positions run from 15% to 95% of len, at 0.15 + 0.8 i / 6. With len 0.24,
                // the middle fin (i = 3) sits 0.132 from the base.
                Vector3 p = baseP + axis * (len * (0.15f + 0.8f * i / (n - 1)));
                m.Lathe(p, axis, new[] {
                    new Vector2(-0.006f, 0.07f), new Vector2(-0.006f, 0.115f),
                    new Vector2(0.006f, 0.115f), new Vector2(0.006f, 0.07f),
                }, 14);
            }
            // cylinder head
            m.Box(baseP + axis * (len + 0.04f), new Vector3(0.2f, 0.08f, 0.2f),
                Quaternion.FromToRotation(Vector3.up, axis));
        }

        static Mesh Wheel(int index)
        {
            // s mirrors the rim and studs towards the wheel's outer side, based on the sign of the
            // physics wheel X.
            int s = BuggySim.Wheels[index].X < 0 ? -1 : 1;
            // three mismatched tyre kinds: 0 knobby, 1 old worn, 2 chevron
            int kind = index == 1 ? 2 : index == 0 ? 1 : 0;
            var m = new VMesh();
            // By the mapping above, wheel 0 is the old worn tyre, wheel 1 the chevron and wheels 2
            // and 3 knobby. The worn tyre is slightly smaller (radius 0.4, half-width 0.15) and
            // uses the RubberOld slot.
            float radius = kind == 1 ? 0.4f : 0.405f;
            float half = kind == 1 ? 0.15f : 0.17f;
            float rim = 0.24f;
            m.Slot = kind == 1 ? RubberOld : Rubber;
            m.Lathe(Vector3.zero, Vector3.right, new[] {
                new Vector2(-half + 0.03f, rim), new Vector2(-half, rim + 0.05f),
                new Vector2(-half - 0.005f, 0.33f), new Vector2(-half + 0.01f, 0.375f),
                new Vector2(-half + 0.04f, radius), new Vector2(half - 0.04f, radius),
                new Vector2(half - 0.01f, 0.375f), new Vector2(half + 0.005f, 0.33f),
                new Vector2(half, rim + 0.05f), new Vector2(half - 0.03f, rim),
            }, 32);
            // tread lugs in two staggered rows
            int lugs = kind == 2 ? 14 : 18;
            // Each of the lugs positions gets one lug per row, at -0.4 and +0.4 of half across the
            // tread. The second row is shifted half a pitch, so with 18 lugs the rows are 10
            // degrees apart.
            for (int i = 0; i < lugs; i++)
            {
                for (int j = 0; j < 2; j++)
                {
                    float a = (i + j * 0.5f) * Mathf.PI * 2f / lugs;
                    Vector3 n = new Vector3(0, Mathf.Cos(a), Mathf.Sin(a));
                    // n is the outward radial direction in the YZ plane. LookRotation with forward
                    // along right × n (the tangent) and up along n points each lug's local Y out
                    // of the tread.
                    Quaternion rot = Quaternion.LookRotation(Vector3.Cross(Vector3.right, n), n);
                    float off = (j == 0 ? -1 : 1) * half * 0.4f;
                    // Knobby lugs are angled blocks plus shoulder blocks at the tyre edges, and
                    // worn ones are thin flat pads. Chevron lugs are larger, sit closer to the
                    // centre line (offset times 0.6) and are angled ±25 degrees so the two rows
                    // form a V.
                    if (kind == 0)
                    {
                        m.Box(n * (radius + 0.012f) + Vector3.right * off,
                            new Vector3(0.1f, 0.032f, 0.075f),
                            rot * Quaternion.Euler(0, j == 0 ? 12f : -12f, 0));
                        // shoulder block stepping down onto the sidewall
                        m.Box(n * (radius - 0.01f) + Vector3.right * (j == 0 ? -1 : 1) * (half - 0.005f),
                            new Vector3(0.04f, 0.05f, 0.07f), rot);
                    }
                    else if (kind == 1)
                    {
                        m.Box(n * (radius + 0.004f) + Vector3.right * off,
                            new Vector3(0.08f, 0.012f, 0.05f), rot);
                    }
                    else
                    {
                        m.Box(n * (radius + 0.012f) + Vector3.right * off * 0.6f,
                            new Vector3(0.13f, 0.03f, 0.1f),
                            rot * Quaternion.Euler(0, j == 0 ? 25f : -25f, 0));
                    }
                }
            }
            // dished rim, painted on one wheel
            m.Slot = index == 3 ? Paint : Pipe;
            // The rim is lathed about X times s, so its dish faces outward on each side. Wheel 3
            // has a painted rim and the others pipe steel.
            m.Lathe(Vector3.zero, Vector3.right * s, new[] {
                new Vector2(-half + 0.03f, rim - 0.005f),
                new Vector2(-half + 0.04f, rim - 0.015f),
                new Vector2(half - 0.04f, rim - 0.015f),
                new Vector2(half - 0.03f, rim - 0.005f),
                new Vector2(half - 0.06f, rim - 0.03f),
                new Vector2(0.03f, 0.12f), new Vector2(0.05f, 0.07f),
                new Vector2(0.07f, 0.06f), new Vector2(0.075f, 0f),
            }, 20);
            // five wheel studs
            m.Slot = Engine;
            // Five studs stand on a 0.085 circle, 72 degrees apart, rising 0.025 outward from x
            // 0.06 on the outer side.
            for (int i = 0; i < 5; i++)
            {
                float a = i * Mathf.PI * 2f / 5f;
                Vector3 q = new Vector3(s * 0.06f, Mathf.Cos(a) * 0.085f, Mathf.Sin(a) * 0.085f);
                m.Tube(q, q + Vector3.right * s * 0.025f, 0.014f, 6, true);
            }
            return m.ToMesh("buggy-wheel" + index);
        }

        static Mesh Knuckle()
        {
            // A lathed brake drum at x -0.08 and a pipe-steel upright block at x -0.13 both lie on
            // local -X; Buggy mirrors the whole mesh with an X scale of s.
            var m = new VMesh {Slot = Engine};
            // brake drum on the hub, with the upright block beside it
            m.Lathe(new Vector3(-0.08f, 0, 0), Vector3.right,
                new[] {new Vector2(-0.03f, 0.05f), new Vector2(-0.03f, 0.15f),
                    new Vector2(0.03f, 0.15f), new Vector2(0.03f, 0.05f)}, 16);
            m.Slot = Pipe;
            m.Box(new Vector3(-0.13f, 0, 0), new Vector3(0.08f, 0.22f, 0.1f));
            return m.ToMesh("buggy-knuckle");
        }

        static Mesh Arm(float len)
        {
            // The A-shaped arm has two tubes from (0, 0, ±0.16) meeting at (len, 0, 0), where the
            // ball joint sits. Its origin is the wide end and it points along +X.
            var m = new VMesh {Slot = Pipe};
            m.Tube(new Vector3(0, 0, 0.16f), new Vector3(len, 0, 0), 0.024f, 8, capped: true);
            m.Tube(new Vector3(0, 0, -0.16f), new Vector3(len, 0, 0), 0.024f, 8, capped: true);
            m.Slot = Engine;
            m.Ball(new Vector3(len, 0, 0), 0.04f, 8);   // ball joint
            return m.ToMesh("buggy-arm");
        }

        static Mesh Shock()
        {
            var m = new VMesh {Slot = Engine};
            // Nine coil rings sit 0.085 apart from x 0.12 to 0.80, around a damper body from 0 to
            // 0.55 and a rod from 0.50 to 1.0, all along local +X from the origin.
            for (int i = 0; i < 9; i++)
            {
                float x = 0.12f + i * 0.085f;
                m.Lathe(new Vector3(x, 0, 0), Vector3.right,
                    new[] {new Vector2(-0.012f, 0.045f), new Vector2(-0.012f, 0.058f),
                        new Vector2(0.012f, 0.058f), new Vector2(0.012f, 0.045f)}, 12);
            }
            // bright piston rod
            m.Slot = Steel;
            m.Tube(new Vector3(0.50f, 0, 0), new Vector3(1.0f, 0, 0), 0.014f, 8, capped: true);
            m.Slot = Pipe;      // damper body
            m.Tube(new Vector3(0f, 0, 0), new Vector3(0.55f, 0, 0), 0.032f, Lamp, capped: true);
            return m.ToMesh("buggy-shock");
        }

        static Mesh SteeringWheel()
        {
            // The rim is 20 tube segments of 18 degrees on a 0.17 circle in the XY plane. Segments
            // 0, 5, 10 and 15 are bare pipe and thinner (0.016 against 0.021).
            var m = new VMesh {Slot = Pipe};
            // rope-wrapped rim, bare steel on every fifth segment
            for (int i = 0; i < 20; i++)
            {
                float a0 = i * Mathf.PI * 2f / 20f;
                float a1 = (i + 1) * Mathf.PI * 2f / 20f;
                bool bare = i % 5 == 0;
                m.Slot = bare ? Pipe : Rope;
                m.Tube(new Vector3(Mathf.Cos(a0) * 0.17f, Mathf.Sin(a0) * 0.17f, 0),
                    new Vector3(Mathf.Cos(a1) * 0.17f, Mathf.Sin(a1) * 0.17f, 0),
                    bare ? 0.016f : 0.021f, 6, false);
            }
            m.Slot = Pipe;
            // A single spoke crosses X from -0.16 to 0.16, just inside the 0.17 rim, and a hub is
            // lathed towards -Z.
            m.Tube(new Vector3(-0.16f, 0, 0), new Vector3(0.16f, 0, 0), 0.013f, 6, true);
            m.Lathe(Vector3.zero, Vector3.back,
                new[] {new Vector2(-0.02f, 0), new Vector2(-0.02f, 0.035f),
                    new Vector2(0.03f, 0.03f), new Vector2(0.03f, 0)}, 10);
            return m.ToMesh("steering-wheel");
        }

        /// <summary>
        /// Maps each seat anchor to its SeatFit. The keys are Unity Transforms, so an entry can
        /// outlive its vehicle: Fit sweeps destroyed keys, and FitOf drops entries whose Seat is
        /// gone.
        /// </summary>
        static readonly Dictionary<Transform, SeatFit> _fits = new Dictionary<Transform, SeatFit>();
        /// <summary>
        /// BuggyBody's steering column ends at (-0.36, 0.31, 0.36), written out just below this
        /// point.
        /// </summary>
        public static readonly Vector3 SteeringWheelPos = new Vector3(-0.36f, 0.32f, 0.36f);

        /// <summary>The fit registered for a seat anchor. Stale entries are
        /// swept as found.</summary>
        public static SeatFit FitOf(Transform seat)
        {
            // A null or unregistered anchor gives null. An entry whose stored Seat compares equal
            // to null, which is Unity's check for a destroyed object, is removed and also gives
            // null.
            if (seat == null || !_fits.TryGetValue(seat, out var f)) return null;
            if (f.Seat == null) { _fits.Remove(seat); return null; }
            return f;
        }

        /// <summary>
        /// Creates an empty child at a local position, used for the foot and hand targets.
        /// </summary>
        static Transform Mark(string name, Transform parent, Vector3 local)
        {
            Transform t = new GameObject(name).transform;
            t.SetParent(parent, false);
            t.localPosition = local;
            return t;
        }

        static void Fit(Transform seat, float surface, Transform footL, Transform footR,
            float toeUp, Transform handL = null, Transform handR = null, float recline = 0)
        {
            // Destroyed keys are collected first and removed afterwards, because removing from a
            // Dictionary while enumerating its Keys throws. Unity's == null is true for destroyed
            // Transforms.
            var dead = new List<Transform>();
            foreach (var k in _fits.Keys) if (k == null) dead.Add(k);
            foreach (var k in dead) _fits.Remove(k);
            // Registering the same anchor again replaces its fit. Buggy passes surface 0.05, toe
            // lift 25 or 0 and recline 10; the copter passes 0.09, 30 or 0 and 8.
            _fits[seat] = new SeatFit {Seat = seat, Surface = surface, FootL = footL,
                FootR = footR, ToeUp = toeUp, HandL = handL, HandR = handR,
                Recline = recline};
        }

        static Transform[] SeatAnchors(Transform root, VehicleDef def)
        {
            // One child anchor is made per def.Seats entry, named Seat0, Seat1 and so on, at that
            // seat's X, Y and Z in root space.
            var seats = new Transform[def.Seats.Length];
            for (int s = 0; s < seats.Length; s++)
            {
                var go = new GameObject("Seat" + s);
                var t = go.transform;
                t.SetParent(root, false);
                t.localPosition = new Vector3(def.Seats[s].X, def.Seats[s].Y, def.Seats[s].Z);
                seats[s] = t;
            }
            return seats;
        }

        /// <summary>
        /// These mesh caches are filled by the builders on first use, and each cached Mesh is then
        /// shared by every rig.
        /// </summary>
        static readonly Mesh[] _wheels = new Mesh[4];
        static readonly Mesh[] _fenders = new Mesh[4];
        /// <summary>
        /// The crate cache is indexed by (int)VehicleKind, so StorageCrate expects Kind values from
        /// 0 to 2.
        /// </summary>
        static readonly Mesh[] _crates = new Mesh[3];   // by VehicleKind
        static Mesh _buggyBody, _knuckle, _arm, _shock, _steeringWheel;
        static Mesh _copterBody, _rotor, _tailRotor, _disc, _brakeLights, _stick;

        // ---- minicopter ---------------------------------------------------

        public static CopterRig Copter(Transform parent, VehicleArt art)
        {
            // Builds one minicopter: root, cached body and crate, jerrycan, main rotor pivot at y
            // 1.42, blur discs, tail rotor pivot and cyclic stick, then the seats and their fits.
            Material[] mats = Mats(art);
            var rig = new CopterRig {Root = new GameObject("Minicopter")};
            rig.Root.transform.SetParent(parent, false);
            Transform root = rig.Root.transform;

            Spawn("Body", root, _copterBody ?? (_copterBody = CopterBody()), mats);
            StorageCrate(root, mats, VehicleDefs.Minicopter);
            // The prop's base goes at y -0.535. The generated box is centred at -0.34, so its 0.40
            // height puts its bottom at -0.54.
            if (!Prop(art.Jerrycan, root, new Vector3(0.36f, -0.535f, -0.5f),
                Quaternion.Euler(0, 0, 0), 0.40f))
            {
                var can = new VMesh {Slot = 9}.Box(new Vector3(0.36f, -0.34f, -0.5f),
                    new Vector3(0.16f, 0.40f, 0.30f));
                Spawn("Can", root, can.ToMesh("can2"), mats);
            }

            // Rotor is an empty pivot holding the blades, so rotating it spins them.
            rig.Rotor = new GameObject("Rotor").transform;
            rig.Rotor.SetParent(root, false);
            rig.Rotor.localPosition = new Vector3(0, 1.42f, 0);
            Spawn("Blades", rig.Rotor, _rotor ?? (_rotor = MainRotor()), mats);

            // blur disc for the spinning rotor, one face up and one down
            rig.DiscMat = new Material(art.Blur);
            // One cached two-sided unit disc, made of an upward and a downward face, serves both
            // the main and the tail blur.
            if (_disc is null)
            {
                var discMesh = new VMesh();
                _disc = discMesh.Disc(Vector3.zero, Vector3.up, 1f, 40)
                    .Disc(Vector3.zero, Vector3.down, 1f, 40).ToMesh("rotor-disc");
            }
            // The disc is spawned under root rather than under Rotor, so it does not spin with the
            // blades. It has shadows off and uses the per-rig DiscMat, which both discs share.
            var disc = Spawn("Disc", root, _disc, new[] {rig.DiscMat}, false);
            disc.transform.localPosition = new Vector3(0, 1.4499999f, 0);
            // A radius of 1 scaled by 3.3 matches the blade span, since MainRotor's painted tips
            // end at 3.15 + 0.15 = 3.30.
            disc.transform.localScale = new Vector3(3.3f, 1, 3.3f);
            rig.Disc = disc.GetComponent<MeshRenderer>();

            rig.TailRotor = new GameObject("TailRotor").transform;
            rig.TailRotor.SetParent(root, false);
            // The tail rotor pivot sits at x 0.15, just past the end of the body's tail shaft at x
            // 0.13.
            rig.TailRotor.localPosition = new Vector3(0.15f, 0.62f, -3.45f);
            Spawn("TailBlades", rig.TailRotor, _tailRotor ?? (_tailRotor = TailRotor()), mats);
            var tailDisc = Spawn("TailDisc", root, _disc, new[] {rig.DiscMat}, false);
            tailDisc.transform.localPosition = new Vector3(0.18f, 0.62f, -3.45f);
            // Rolling 90 degrees about Z lays the disc's normal along X, the tail rotor's spin
            // axis. A scale of 0.55 covers blades reaching 0.525 from the hub.
            tailDisc.transform.localRotation = Quaternion.Euler(0, 0, 90);
            tailDisc.transform.localScale = new Vector3(0.55f, 1, 0.55f);
            rig.TailDisc = tailDisc.GetComponent<MeshRenderer>();

            // cyclic stick with a grip knob
            rig.Stick = new GameObject("Cyclic").transform;
            rig.Stick.SetParent(root, false);
            // The stick pivot is at the base of the lever, so rotating Stick tilts the whole
            // lever.
            rig.Stick.localPosition = new Vector3(-0.30f, -0.53f, 0.62f);
            // The cached stick is a shaft to (0, 0.42, 0.04) with a grip knob lathed at its top,
            // both in the Pipe slot.
            if (_stick is null) _stick = new VMesh {Slot = Pipe}
                .Tube(Vector3.zero, new Vector3(0, 0.42f, 0.04f), 0.016f, 6, true)
                .Lathe(new Vector3(0, 0.42f, 0.04f), Vector3.up,
                    new[] {new Vector2(0, 0.022f), new Vector2(0.11f, 0.022f), new Vector2(0.12f, 0f)}, 8)
                .ToMesh("cyclic");
            // Submesh 0 gets Pipe and any further submesh gets rubber, through Spawn's clamping.
            Spawn("Stick", rig.Stick, _stick, new[] {art.Pipe, art.Rubber});

            rig.Seats = SeatAnchors(root, VehicleDefs.Minicopter);
            // pilot's hands: right on the stick, left on the side lever
            Transform grip = Mark("HandR", rig.Stick, new Vector3(0.04f, 0.47f, 0));
            // HandR is a child of Stick, 0.05 above the knob, so the right hand follows the
            // cyclic; it faces mostly towards -X.
            grip.localRotation = Quaternion.LookRotation(new Vector3(-1, -0.15f, 0.35f), Vector3.up);
            // HandL is fixed on root beside the rubber grip of the collective lever, which ends
            // near (-0.55, -0.2, 0.52).
            Transform pilotGrip = Mark("HandL", root, new Vector3(-0.555f, -0.14f, 0.41f));
            pilotGrip.localRotation = Quaternion.LookRotation(new Vector3(0.1f, -0.65f, 0.75f), Vector3.up);
            // feet: the pilot's on the pedals
            Fit(rig.Seats[0], 0.09f,
                Mark("FootL", root, new Vector3(-0.42f, -0.375f, 0.875f)),
                Mark("FootR", root, new Vector3(-0.18f, -0.375f, 0.875f)),
                30f, pilotGrip, grip, recline: 8);
            // The passenger's feet rest on the floor boards at y -0.405, with no toe lift and no
            // hand targets.
            Fit(rig.Seats[1], 0.09f,
                Mark("FootL", root, new Vector3(0.20f, -0.405f, 0.76f)),
                Mark("FootR", root, new Vector3(0.41f, -0.405f, 0.760f)),
                0f, recline: 8);
            return rig;
        }

        static Mesh CopterBody()
        {
            // two welded pipe skids with upturned fronts
            var m = new VMesh();
            // Every skid, arch end and skid weld below is placed from this height, so changing sy
            // moves them together. The belly frame at -0.55 does not move with it.
            float sy = -0.88f;   // skid plane Y
            foreach (float x in new[] {-0.68f, 0.68f})
            {
                m.Slot = Pipe;
                // Each skid runs flat from z -0.9 to 1.05, then turns up through 1.30 to a tip
                // 0.24 higher at z 1.40.
                m.Bent(0.036f, 8, new[]
                {
                    new Vector3(x, sy + 0.04f, -1.05f), new Vector3(x, sy, -0.9f),
                    new Vector3(x, sy, 1.05f), new Vector3(x, sy + 0.10f, 1.30f),
                    new Vector3(x, sy + 0.24f, 1.40f),
                });
            }
            // arches from the skids up to the belly frame
            foreach (float z in new[] {0.72f, -0.62f})
            {
                m.Slot = Pipe;
                m.Bent(0.034f, 8, new[]
                {
                    new Vector3(-0.68f, sy, z), new Vector3(-0.60f, sy + 0.22f, z),
                    new Vector3(-0.46f, -0.55f, z), new Vector3(0.46f, -0.55f, z),
                    new Vector3(0.60f, sy + 0.22f, z), new Vector3(0.68f, sy, z),
                });
                // Welds go where each arch meets the skids.
                Weld(m, new Vector3(-0.68f, sy, z), 0.05f);
                Weld(m, new Vector3(0.68f, sy, z), 0.05f);
            }
            m.Slot = Pipe;
            // The fifth point repeats the first, so the bent pipe closes the rectangle.
            m.Bent(0.034f, 8, new[]
            {
                new Vector3(-0.48f, -0.55f, 1.05f), new Vector3(-0.48f, -0.55f, -0.78f),
                new Vector3(0.48f, -0.55f, -0.78f), new Vector3(0.48f, -0.55f, 1.05f),
                new Vector3(-0.48f, -0.55f, 1.05f),
            });      // closed belly loop
            // Four floor boards run from z 0.5 to 1.01 over the front of the belly loop, with
            // small yaw jitter.
            for (int i = 0; i < 4; i++)
            {
                // floor boards over the belly frame
                Board(m, new Vector3(J(200 + i) * 0.01f, -0.50f, 0.5f + i * 0.17f),
                    new Vector3(0.94f, 0.03f, 0.155f), Quaternion.Euler(0, J(210 + i) * 2, 0), 40 + i);
            }
            // seat posts and backrest uprights
            m.Slot = Pipe;
            foreach (float x in new[] {-0.46f, 0.46f})
            {
                m.Tube(new Vector3(x, -0.55f, 0.38f), new Vector3(x, -0.44f, 0.36f), 0.024f, 6, true);
                // The long posts rise to y 0.18 and carry the backrest, while the short ones hold
                // the seat board at -0.425.
                m.Tube(new Vector3(x, -0.55f, 0.08f), new Vector3(x, 0.18f, 0.02f), 0.028f, 6, true);
            }
            // One bench board, 1.00 wide, spans both seats.
            Board(m, new Vector3(0, -0.425f, 0.24f), new Vector3(1.00f, 0.04f, 0.40f),
                Quaternion.Euler(-4, 0.8f, 0), 50);
            // rope seat cushions
            m.Slot = Rope;
            m.Box(new Vector3(-0.29f, -0.39f, 0.24f), new Vector3(0.38f, 0.04f, 0.34f),
                Quaternion.Euler(-4, 4, 0));
            m.Box(new Vector3(0.30f, -0.39f, 0.25f), new Vector3(0.36f, 0.04f, 0.32f),
                Quaternion.Euler(-4, -3, 0));
            // backrest boards
            for (int b = 0; b < 3; b++)
            {
                // Three backrest boards each step up 0.17 and back 0.025.
                Board(m, new Vector3(0, -0.28f + b * 0.17f, 0.06f - b * 0.025f),
                    new Vector3(1.0f + J(220 + b) * 0.03f, 0.14f, 0.03f),
                    Quaternion.Euler(-10 + J(230 + b) * 2, 0, J(240 + b) * 1.5f), 52 + b);
            }
            Lashing(m, new Vector3(-0.46f, 0f, 0.04f), Vector3.up, 0.03f, 3);
            Lashing(m, new Vector3(0.46f, 0f, 0.04f), Vector3.up, 0.03f, 3);
            // collective lever with a rubber grip
            m.Slot = Pipe;
            // The collective lever rises from the floor at x -0.56 forward to (-0.55, -0.22,
            // 0.42), where the rubber grip continues.
            m.Tube(new Vector3(-0.56f, -0.5f, 0f), new Vector3(-0.55f, -0.22f, 0.42f), 0.018f, 6, true);
            m.Slot = Rubber;
            m.Tube(new Vector3(-0.55f, -0.22f, 0.42f), new Vector3(-0.55f, -0.2f, 0.52f), 0.026f, 8, true);
            // pedal bar and two pedals
            m.Slot = Pipe;
            m.Tube(new Vector3(-0.5f, -0.46f, 1f), new Vector3(0.05f, -0.46f, 1f), 0.02f, 6, true);
            m.Slot = Sheet;
            m.Box(new Vector3(-0.42f, -0.43f, 0.98f), new Vector3(0.1f, 0.12f, 0.02f),
                Quaternion.Euler(-30, 0, 0));
            m.Box(new Vector3(-0.18f, -0.43f, 0.98f), new Vector3(0.1f, 0.12f, 0.02f),
                Quaternion.Euler(-30, 0, 0));
            // instrument board on a bent stalk with two gauges
            m.Slot = Pipe;
            m.Bent(0.018f, 6, new[]
            {
                new Vector3(0.1f, -0.5f, 1.04f), new Vector3(0f, -0.12f, 1.06f),
                new Vector3(-0.05f, -0.02f, 1.02f),
            });
            Board(m, new Vector3(-0.12f, 0f, 1f), new Vector3(0.42f, 0.2f, 0.03f),
                Quaternion.Euler(-35, 0, 3), 60, false);
            foreach (float gx in new[] {-0.24f, -0.04f})
            {
                // facing is the board's -35 degree pitch applied to -Z, so the gauges face the
                // seats. Each glass disc sits 0.021 out along that direction.
                Vector3 facing = Quaternion.Euler(-35, 0, 0) * Vector3.back;
                m.Slot = Steel;
                m.Lathe(new Vector3(gx, 0.02f, 0.985f), facing,
                    new[] {new Vector2(0, 0), new Vector2(0, 0.05f), new Vector2(0.02f, 0.05f), new Vector2(0.02f, 0)}, 12);
                m.Slot = Lamp;
                m.Disc(new Vector3(gx, 0.02f, 0.985f) + facing * 0.021f, facing, 0.042f, 12);
            }
            // engine block with two finned cylinders
            m.Slot = Engine;
            m.Box(new Vector3(0, -0.32f, -0.42f), new Vector3(0.34f, 0.32f, 0.4f));
            // The two cylinders lie flat, pointing left and right out of the block, with 0.20-long
            // barrels.
            Cylinder(m, new Vector3(-0.15f, -0.28f, -0.42f), Vector3.left, 0.20f);
            Cylinder(m, new Vector3(0.15f, -0.28f, -0.42f), Vector3.right, 0.20f);
            // exhaust pipe back to a silencer
            m.Slot = Pipe;
            // The exhaust runs from the left side of the block down and back to the silencer,
            // which spans z -1.1 to -1.32.
            m.Bent(0.026f, 8, new[]
            {
                new Vector3(-0.38f, -0.32f, -0.42f), new Vector3(-0.32f, -0.50f, -0.6f),
                new Vector3(-0.10f, -0.50f, -0.85f), new Vector3(0, -0.45f, -1.1f),
            });
            m.Slot = Engine;
            m.Tube(new Vector3(0, -0.45f, -1.1f), new Vector3(0, -0.42f, -1.32f), 0.055f, Lamp, true);
            // drive pulley and the belts running up to the rotor head
            m.Slot = Steel;
            m.Lathe(new Vector3(0, -0.12f, -0.42f), Vector3.right,
                new[] {new Vector2(-0.02f, 0), new Vector2(-0.02f, 0.10f), new Vector2(0.02f, 0.10f), new Vector2(0.02f, 0)}, 16);
            m.Slot = Rubber;
            // Two rubber belts run from around the drive pulley up towards the gearbox at y 1.0.
            m.Tube(new Vector3(0.025f, -0.03f, -0.42f), new Vector3(0.025f, 0.98f, -0.14f), 0.012f, 6, true);
            m.Tube(new Vector3(0.025f, -0.2f, -0.44f), new Vector3(0.025f, 0.86f, -0.2f), 0.012f, 6, true);
            // pylon legs from the belly frame up to the rotor gearbox
            m.Slot = Pipe;
            // cabin is the gearbox centre; the pylon legs, mast base and boom strut are all placed
            // relative to it.
            var cabin = new Vector3(0, 1.0f, -0.12f);
            foreach (Vector3 f in new[] {new Vector3(-0.47f, -0.55f, -0.76f),
                new Vector3(0.47f, -0.55f, -0.76f), new Vector3(-0.5f, -0.55f, -0.12f),
                new Vector3(0.5f, -0.55f, -0.12f)})
            {
                // Each leg ends 0.10 to its side of the gearbox and 0.05 below it. It also ends
                // 0.08 back for the rear legs (f.z below -0.4) and 0.06 forward for the others, so
                // the rear-left foot (-0.47, -0.55, -0.76) runs up to (-0.10, 0.95, -0.20).
                Vector3 foot = cabin + new Vector3(Mathf.Sign(f.x) * 0.10f, -0.05f, f.z < -0.4f ? -0.08f : 0.06f);
                m.Tube(f, foot, 0.032f, 8, true);
                Weld(m, f, 0.045f);   // welds at the frame corners
            }
            // A cross brace ties the rear legs together at y 0.35.
            m.Tube(new Vector3(-0.32f, 0.35f, -0.48f), new Vector3(0.32f, 0.35f, -0.48f), 0.024f, 6, true);
            // gearbox with its pulley
            m.Slot = Engine;
            m.Box(cabin, new Vector3(0.24f, 0.16f, 0.30f));
            m.Lathe(cabin + new Vector3(0.13f, 0, -0.02f), Vector3.right,
                new[] {new Vector2(-0.015f, 0f), new Vector2(-0.015f, 0.13f),
                    new Vector2(0.015f, 0.13f), new Vector2(0.015f, 0) }, 16);
            // rotor mast and hub collar
            m.Slot = Steel;
            // The mast runs from the top of the gearbox to y 1.38, just under the Rotor pivot at
            // 1.42 set in Copter.
            m.Tube(cabin + new Vector3(0, 0.06f, 0.12f), new Vector3(0, 1.38f, 0), 0.045f, 12, true);
            m.Lathe(new Vector3(0, 1.22f, 0), Vector3.up,
                new[] {new Vector2(0, 0), new Vector2(0, 0.11f), new Vector2(0.04f, 0.11f), new Vector2(0.05f, 0.05f)}, 14);
            // engine side panel and the firewall behind the seats
            m.Slot = Corr;
            m.Box(new Vector3(0.33f, 0.05f, -0.45f), new Vector3(0.02f, 0.5f, 0.6f),
                Quaternion.Euler(0, 0, -8));
            m.Slot = Sheet;
            m.Box(new Vector3(0, -0.1f, -0.16f), new Vector3(0.8f, 0.5f, 0.018f),
                Quaternion.Euler(-4, 0, 1.5f));
            m.Slot = Steel;
            for (int q = 0; q < 4; q++)
                m.Ball(new Vector3(-0.36f + q * 0.24f, 0.13f, -0.17f), 0.012f, 6);
            // tail boom with a strut to the gearbox and braces to the frame
            var boomRoot = new Vector3(0, 0.30f, -0.62f);
            // The boom runs from behind the firewall to z -3.5, rising 0.32, and the tail rotor
            // pivot in Copter sits on it at z -3.45.
            var boomTip = new Vector3(0, 0.62f, -3.5f);
            m.Slot = Pipe;
            m.Tube(boomRoot, boomTip, 0.055f, 12, true);
            // This strut runs from under the gearbox to 20% along the boom.
            m.Tube(cabin + new Vector3(0, -0.06f, -0.12f), boomRoot + (boomTip - boomRoot) * 0.2f, 0.028f, 8, true);
            foreach (float s in new[] {-1f, 1f})
            {
                // Both braces meet at 55% along the boom, where the large weld goes, and a thinner
                // tube joins each brace's midpoint to 22% along the boom.
                Vector3 brace = Vector3.Lerp(boomRoot, boomTip, 0.55f);
                m.Tube(new Vector3(s * 0.47f, -0.55f, -0.76f), brace, 0.026f, 8, true);
                m.Tube(Vector3.Lerp(new Vector3(s * 0.47f, -0.55f, -0.76f), brace, 0.5f),
                    Vector3.Lerp(boomRoot, boomTip, 0.22f), 0.018f, 6, true);
            }
            Weld(m, Vector3.Lerp(boomRoot, boomTip, 0.55f), 0.07f);
            // drive rod along the top of the boom
            m.Slot = Steel;
            // The drive rod runs 0.07 above the boom centre line. The five single-turn lashings
            // after it sit at each sixth of the boom.
            m.Tube(boomRoot + new Vector3(0, 0.07f, 0), boomTip + new Vector3(0, 0.07f, 0), 0.012f, 6, true);
            // rope bindings along the boom
            for (int i = 1; i < 6; i++)
                Lashing(m, Vector3.Lerp(boomRoot, boomTip, i / 6f) + new Vector3(0, 0.035f, 0),
                    boomTip - boomRoot, 0.040f, 1);
            // tail fin, lower fin and a tail plank
            m.Slot = Paint;
            m.Box(new Vector3(0, 0.8f, -3.38f), new Vector3(0.022f, 0.62f, 0.42f),
                Quaternion.Euler(-16, 0, 0));
            m.Slot = Sheet;
            m.Box(new Vector3(0, 0.36f, -3.42f), new Vector3(0.02f, 0.30f, 0.30f),
                Quaternion.Euler(14, 0, 0));
            Board(m, new Vector3(0, 0.53f, -3f), new Vector3(0.9f, 0.026f, 0.2f),
                Quaternion.Euler(0, 0, 1.5f), 70, true);
            // tail skid and the tail rotor shaft
            m.Slot = Pipe;
            m.Bent(0.02f, 6, new[]
            {
                new Vector3(0, 0.58f, -3.3f), new Vector3(0, 0.15f, -3.5f),
                new Vector3(0, 0.17f, -3.62f),
            });
            // The tail rotor shaft runs from the boom out to x 0.13.
            m.Tube(new Vector3(0, 0.62f, -3.45f), new Vector3(0.13f, 0.62f, -3.45f), 0.03f, 8, true);
            m.Slot = Lamp;
            // A small ball in the Lamp slot sits near the top of the tail fin.
            m.Ball(new Vector3(0, 1.12f, -3.5f), 0.025f, 8);
            return m.ToMesh("copter-body");
        }

        static Mesh MainRotor()
        {
            // The hub is lathed about Y, with a 0.56 crossbar through it.
            var m = new VMesh {Slot = Engine};
            m.Lathe(Vector3.zero, Vector3.up, new[] {
                new Vector2(-0.07f, 0), new Vector2(-0.07f, 0.10f),
                new Vector2(0.06f, 0.10f), new Vector2(0.09f, 0.03f), new Vector2(0.10f, 0f),
            }, 14);
            m.Box(Vector3.zero, new Vector3(0.56f, 0.07f, 0.10f));
            float span = 3.30f;
            foreach (float sgn in new[] {-1f, 1f})
            {
                // steel blade with a painted tip and rivets at the root
                m.Slot = Steel;
                // Each blade runs out along ±X from 0.24 to 3.0. The painted tip box, centred at
                // span - 0.15, covers 3.00 to 3.30, the radius the blur disc scale in Copter
                // matches.
                m.Blade(new Vector3(sgn * 0.24f, 0.02f, 0), new Vector3(sgn * (span - 0.3f), 0.02f, 0),
                    Vector3.forward, 0.19f, 0.17f, 0.028f);
                m.Slot = Paint;
                m.Box(new Vector3(sgn * (span - 0.15f), 0.02f, 0), new Vector3(0.30f, 0.03f, 0.17f));
                m.Slot = Steel;
                // Three root rivets sit 0.30, 0.36 and 0.42 out along each blade.
                for (int i = 0; i < 3; i++)
                    m.Ball(new Vector3(sgn * (0.3f + i * 0.06f), 0.04f, 0), 0.014f, 6);
            }
            return m.ToMesh("main-rotor");
        }

        static Mesh TailRotor()
        {
            // two blades spinning about local +X
            var m = new VMesh {Slot = Engine};
            // The hub is lathed about X, the tail rotor's spin axis.
            m.Lathe(Vector3.zero, Vector3.right, new[] {
                new Vector2(-0.03f, 0), new Vector2(-0.03f, 0.05f), new Vector2(0.04f, 0.05f), new Vector2(0.05f, 0)}, 10);
            foreach (float side in new[] {-1f, 1f})
            {
                m.Slot = Sheet;
                // Each blade spans 0.04 to 0.48 along ±Y, and its painted tip covers 0.455 to
                // 0.525.
                m.Box(new Vector3(0.01f, side * 0.26f, 0), new Vector3(0.018f, 0.44f, 0.08f));
                m.Slot = Paint;
                m.Box(new Vector3(0.01f, side * 0.49f, 0), new Vector3(0.02f, 0.07f, 0.08f));
            }
            return m.ToMesh("tail-rotor");
        }

        // ---- storage crates: a plank box sized from the vehicle's storage
        // definition so the art matches the collider, with corner posts,
        // lid rails, steel bands and a latch plate -------------------------

        static void StorageCrate(Transform t, Material[] mats, VehicleDef d)
        {
            // hit is the cached crate for this vehicle kind. On a miss, CrateMesh builds the crate
            // and stores it, so each kind's crate is built once.
            Mesh mesh, hit = _crates[(int)d.Kind];
            mesh = hit ?? (_crates[(int)d.Kind] = CrateMesh(d));
            Spawn("StorageCrate", t, mesh, mats);
        }

        static Mesh CrateMesh(VehicleDef d)
        {
            // Centre and size come from the storage definition. The inner Beam shell is 0.02
            // smaller, and the plank laths are 0.004 wider than size on X and Z.
            var c = new Vector3(d.StorageLocal.X, d.StorageLocal.Y, d.StorageLocal.Z);
            var s = new Vector3(d.StorageSize.X, d.StorageSize.Y, d.StorageSize.Z);
            var m = new VMesh {Slot = Plank};
            // inner shell
            m.Slot = Beam;
            m.Box(c, s - new Vector3(0.02f, 0.02f, 0.02f));
            m.Slot = Plank;
            // Three horizontal laths fill the height minus 0.03. For s.y 0.45, lath is 0.14 and
            // the centres sit 0.08, 0.22 and 0.36 above the bottom; each lath is 0.128 tall, and
            // J(40..42) rolls them up to ±0.8 degrees.
            float lath = (s.y - 0.03f) / 3f;
            for (int i = 0; i < 3; i++)
                m.Box(new Vector3(c.x, c.y - s.y * 0.5f + 0.01f + lath * (i + 0.5f), c.z),
                    new Vector3(s.x + 0.004f, lath - 0.012f, s.z + 0.004f),
                    Quaternion.Euler(0, 0, J(40 + i) * 0.8f));
            // lid rails
            for (int r = 0; r < 2; r++)
                m.Box(new Vector3(c.x - s.x * 0.25f + r * s.x * 0.5f, c.y + s.y * 0.5f + 0.006f, c.z),
                    new Vector3(s.x * 0.48f, 0.022f, s.z + 0.02f));
            m.Slot = Beam;   // vertical corner posts
            // Bit 0 of i picks the X side and bit 1 the Z side, so i = 0 to 3 covers all four
            // corners, each inset 0.012 from the edge.
            for (int i = 0; i < 4; i++)
            {
                float x = c.x + ((i & 1) == 0 ? -1 : 1) * (s.x * 0.5f - 0.012f);
                float z = c.z + ((i & 2) == 0 ? -1 : 1) * (s.z * 0.5f - 0.012f);
                m.Box(new Vector3(x, c.y, z), new Vector3(0.034f, s.y + 0.01f, 0.034f));
            }
            m.Slot = Steel;
            // The two steel bands wrap the crate at ±28% of its length along the longer horizontal
            // axis, which is X when s.x >= s.z. The latch plate goes on the -Z face when X is
            // longer and on the -X face otherwise, 32% of the height above centre.
            bool longAxisX = s.x >= s.z;
            for (int i = 0; i < 2; i++) // steel bands around the long axis
            {
                float ox = i == 0 ? -0.28f : 0.28f;
                Vector3 at = longAxisX ? new Vector3(c.x + s.x * ox, c.y, c.z)
                    : new Vector3(c.x, c.y, c.z + s.z * ox);
                Vector3 ps = longAxisX ? new Vector3(0.03f, s.y + 0.03f, s.z + 0.03f)
                    : new Vector3(s.x + 0.03f, s.y + 0.03f, 0.03f);
                m.Box(at, ps);
            }
            // latch plate on the front face
            if (longAxisX)
                m.Box(new Vector3(c.x, c.y + s.y * 0.32f, c.z - s.z * 0.5f - 0.012f),
                    new Vector3(0.05f, 0.07f, 0.014f));
            else
                m.Box(new Vector3(c.x - s.x * 0.5f - 0.012f, c.y + s.y * 0.32f, c.z),
                    new Vector3(0.014f, 0.07f, 0.05f));
            return m.ToMesh("storage-crate-" + d.Kind);
        }

        /// <summary>A seated rider built from the player body parts: bent
        /// legs, a slightly reclined torso, head, and both arms reaching
        /// forward (further for the driver).</summary>
        public static Transform Sitter(Transform seat, VehicleArt art, bool driver, bool copter)
        {
            // The sitter root takes the seat anchor's position and rotation, and every body part
            // is spawned with cloth and skin materials in that order.
            Transform sitter = new GameObject("Sitter").transform;
            sitter.SetParent(seat, false);
            Vector3 skinScale = new Vector3(1, 0.5f, 1);
            // This local helper spawns one body part under p at joint, with the given Euler angles
            // and scale. It returns the part's transform so other parts can be attached to it.
            Transform Part(Models.BodyPart part, Transform p, Vector3 joint, Vector3 euler,
                Vector3 scale)
            {
                Mesh m = Models.PlayerPart(part);
                var go = Spawn(part.ToString(), p,m, new[] {art.Cloth, art.Skin});
                go.transform.localPosition = joint;
                go.transform.localRotation = Quaternion.Euler(euler);
                go.transform.localScale = scale;
                return go.transform;
            }
            // For each side, the thigh hangs from x ±0.12, pitched -88 degrees, yawed by sx times
            // 20 (±2.4 degrees) and squashed to 0.52 in Y. A Knee node at (±0.132, 0, 0.43) then
            // holds the shin, pitched -62 degrees.
            for (int s = 0; s < 2; s++)
            {
                float sx = s == 0 ? -0.12f : 0.12f;
                Part(Models.BodyPart.Leg, sitter, new Vector3(sx, 0.02f, 0),
                    new Vector3(-88, sx * 20, 0), new Vector3(1f, 0.52f, 1f));
                Transform knee = new GameObject("Knee").transform;
                knee.SetParent(sitter, false);
                knee.localPosition = new Vector3(sx * 1.1f, 0f, 0.43f);
                // The shin's final scale is (0.95, 0.55, 0.95), set after Part returns.
                Part(Models.BodyPart.Leg, knee, Vector3.zero, new Vector3(-62, 0, 0), skinScale)
                    .localScale = new Vector3(0.95f, 0.55f, 0.95f);
            }
            // The torso sits at the sitter origin with its top tilted 8 degrees towards -Z. The
            // head is its child, 0.6 up and tipped 6 degrees towards +Z, so it follows the torso.
            Transform body = Part(Models.BodyPart.Torso, sitter, Vector3.zero,
                new Vector3(-8f, 0, 0), Vector3.one);
            Transform head = Part(Models.BodyPart.Head, body, new Vector3(0, 0.6f, 0),
                new Vector3(6f, 0, 0), Vector3.one);
            // arms reach forward: the driver's up to the wheel or stick
            float aRot = driver ? -60 : -25;
            for (int side = 0; side < 2; side++)
            {
                // The arms hang from (±0.31, 0.54) on the torso, pitched -60 degrees for the
                // driver or -25 otherwise, and rolled outward 12 or 8 degrees by side.
                float sgn = side == 0 ? -1f : 1f;
                Part(Models.BodyPart.Arm, body,
                    new Vector3(sgn * 0.31f, 0.54f, 0f),
                    new Vector3(aRot, 0, sgn * (driver ? 12 : 8)), Vector3.one);
            }
            return sitter;
        }
    }
}
