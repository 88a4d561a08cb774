/*
 * Draws and animates every animal the client knows about, rebuilding the scene from the server's
 * state each frame. Update makes one Body per animal: CreateReal loads an imported model with
 * clips, and Create builds a segmented rig of rigid parts on a skinned torso when there is none.
 * It also removes bodies whose animal has gone. Imported bodies pass through AnimateReal, which
 * picks clips with Play and PlayBlend and weights them in Mix; a RealAnimalPose component then
 * adds look, grazing and foot placement on top of the clips. Segmented bodies pass through
 * Animate, which poses every part by hand. Both paths share knock records from OnKnocked, vehicle
 * push-off from OutOfVehicles, and the Lunge, Flinch and Twitch values set by Attack and Hit.
 */
using System;
using System.Collections.Generic;
using GaldaLix.Shared;
using UnityEngine;
using UnityEngine.Rendering;
using Rng = UnityEngine.Random;

namespace GaldaLix.Client
{
    /// <summary>
    /// Draws the server's animals: an imported model driven by its own clips where one exists,
    /// otherwise a segmented rig posed procedurally.
    /// </summary>
    public sealed class AnimalView
    {
        /// <summary>
        /// Debug: pin every imported animal to one clip, by name. Null or empty releases it.
        /// </summary>
        public static string ForceClip;
        public const float FeetRange = 30f;

        /// <summary>
        /// Leg order in every offset table is FL, FR, BL, BR; each value is the fraction of the
        /// stride cycle at which that leg starts its stance. The deer's run puts both fronts near
        /// 0.5 and both hinds near 0, so it bounds with paired legs. Duty values not set here keep
        /// the GaitStyle defaults of 0.64 for the walk and 0.46 for the trot.
        /// </summary>
        static readonly GaitStyle DeerGait = new GaitStyle
        {
            Walk = new[] { 0.25f, 0.75f, 0f, 0.5f },
            Trot = new[] { 0f, 0.5f, 0.5f, 0f },
            Run = new[] { 0.5f, 0.57f, 0f, 0.06f },
            DutyRun = 0.28f,
            Freq = 0.9f,
            Lift = 1.45f,
            Bob = 1.2f,
            Flex = 11f,
            Nod = 4f,
            FetlockStand = -22f,
            FetlockFrontSwing = 80f,
            FetlockHindSwing = 45f,
            Float = 0.07f
        };

        /// <summary>
        /// The boar's higher Freq gives more strides for the same speed, with low Lift and little
        /// spine Flex, so its steps are short and quick.
        /// </summary>
        static readonly GaitStyle BoarGait = new GaitStyle
        {
            Walk = new[] { 0.25f, 0.75f, 0f, 0.5f },
            Trot = new[] { 0f, 0.5f, 0.5f, 0f },
            Run = new[] { 0.08f, 0.55f, 0.5f, 0f },
            DutyWalk = 0.62f,
            DutyTrot = 0.44f,
            DutyRun = 0.4f,
            Freq = 1.5f,
            Lift = 0.75f,
            Bob = 0.6f,
            Flex = 2.5f,
            Nod = 2f,
            FetlockStand = -18f,
            FetlockFrontSwing = 55f,
            FetlockHindSwing = 30f
        };

        /// <summary>
        /// The wolf is the only style that sets HeadLevel, which keeps its head steady against body
        /// pitch; Crouch lowers it and Float lifts it as it moves into a run.
        /// </summary>
        static readonly GaitStyle WolfGait = new GaitStyle
        {
            Walk = new[] { 0.25f, 0.75f, 0f, 0.5f },
            Trot = new[] { 0f, 0.5f, 0.5f, 0f },
            Run = new[] { 0.55f, 0.66f, 0.1f, 0f },
            DutyTrot = 0.42f,
            DutyRun = 0.32f,
            Freq = 1f,
            Lift = 1.1f,
            Bob = 0.8f,
            Flex = 9f,
            Nod = 1.5f,
            HeadLevel = 0.8f,
            FetlockStand = -32f,
            FetlockFrontSwing = 75f,
            FetlockHindSwing = 40f,
            Crouch = 0.04f,
            Float = 0.04f
        };

        /// <summary>
        /// In the bear's walk and trot, same-side legs are only 0.12 apart in phase, so each side
        /// moves nearly together. Roll gives it a side-to-side camber that no other style has.
        /// </summary>
        static readonly GaitStyle BearGait = new GaitStyle
        {
            Walk = new[] { 0.12f, 0.62f, 0f, 0.5f },
            Trot = new[] { 0.1f, 0.6f, 0f, 0.5f },
            Run = new[] { 0.5f, 0.65f, 0f, 0.12f },
            DutyWalk = 0.66f,
            DutyTrot = 0.55f,
            DutyRun = 0.38f,
            Freq = 0.8f,
            Lift = 0.8f,
            Bob = 1.3f,
            Flex = 6f,
            Roll = 6f,
            Nod = 2.5f,
            FetlockStand = -45f,
            FetlockFrontSwing = 50f,
            FetlockHindSwing = 25f
        };

        /// <summary>
        /// Source of the animals, players, vehicles, the local render position, the height field
        /// and the AnimalKnocked event.
        /// </summary>
        readonly GameClient _client;
        readonly Transform _parent;
        /// <summary>
        /// Second material slot on every segmented part and torso, with no textures and a higher
        /// smoothness.
        /// </summary>
        readonly Material _plain;
        /// <summary>
        /// The base material as given; imported models build their materials from it through
        /// RealAnimalModels.Materials.
        /// </summary>
        readonly Material _lit;
        readonly bool _shadows;

        // Torso meshes are shared between bodies, so each is skinned once.
        static readonly HashSet<Mesh> Skinned = new();

        /// <summary>
        /// One fur material per AnimalKind value 0 to 3, filled in the constructor; Create indexes
        /// it with Kind modulo the array length.
        /// </summary>
        readonly Material[] _fur = new Material[4];
        /// <summary>
        /// Bodies by animal id; Update replaces an entry when the animal's kind or sex changes and
        /// drops it once the animal leaves the client's list.
        /// </summary>
        readonly Dictionary<int, Body> _bodies = new();
        /// <summary>
        /// Scratch list of ids to remove, filled after enumerating _bodies, because entries cannot
        /// be removed from a dictionary while it is being enumerated.
        /// </summary>
        readonly List<int> _gone = new();
        /// <summary>
        /// Latest knock per animal id; a new knock on the same animal overwrites the old one and
        /// restarts its timing.
        /// </summary>
        readonly Dictionary<int, Knock> _knocks = new();
        readonly List<int> _knockGone = new();

        /// <summary>The imported model and its clips, or null when the kind has none.</summary>
        Body CreateReal(RemoteAnimal a)
        {
            // Returns null when the kind has no model or its prefab cannot be loaded, and Create
            // then builds the segmented rig instead.
            RealAnimalModels.Model model = RealAnimalModels.Get(a.Kind, a.Male);
            if (model == null)
            {
                return null;
            }
            GameObject prefab = RealAnimalModels.Prefab(model);
            if (prefab == null)
            {
                return null;
            }
            // Seed is the fractional part of id times the golden ratio fraction, which spreads
            // neighbouring ids across 0 to 1; for id 3, 1.8541 % 1 gives 0.8541.
            var b = new Body
            {
                Id = a.Id, Kind = a.Kind, Male = a.Male, Def = global::GaldaLix.Shared.Animals.Get(a.Kind),
                G = StyleOf(a.Kind),
                Seed = a.Id * 0.6180339f % 1f
            };
            b.Scale = AnimalHits.Scale(a.Kind, a.Id, a.Male);
            b.DeathSide = AnimalHits.LieSide(a.Id);

            b.Root = new GameObject(b.Def.Name + " " + a.Id);
            b.Root.transform.SetParent(_parent, false);
            // A mirrored animal gets a negative X scale, flipping the model left to right while
            // keeping its size.
            bool mirrored = AnimalHits.RealMirrored(a.Kind, a.Id, a.Male);
            b.Root.transform.localScale = new Vector3(mirrored ? -b.Scale : b.Scale, b.Scale, b.Scale);

            // Pivot sits between the root and the model: AnimateReal offsets and tilts it for
            // limp, lunge, flinch and twitch, and RealAnimalPose adds lift and tilt for the feet,
            // while Root carries the world position and slope.
            b.Pivot = new GameObject("Body").transform;
            b.Pivot.SetParent(b.Root.transform, false);

            GameObject inst = UnityEngine.Object.Instantiate(prefab, b.Pivot, false);
            inst.name = model.Id;
            var rig = new RealRig { M = model, Model = inst.transform };

            // Some exports face backwards; turn them so the head leads.
            Transform head = FindDeep(inst.transform, "head", true);
            // The head is tested in the instance's own space, so a negative z means it points away
            // from the model's forward axis.
            if (head != null && inst.transform.InverseTransformPoint(head.position).z < 0f)
            {
                inst.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            }

            Material[] mats = RealAnimalModels.Materials(model, _lit);
            SkinnedMeshRenderer main = null;
            foreach (SkinnedMeshRenderer smr in inst.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // A mesh with more submeshes than materials repeats the last material; three
                // submeshes with two materials become m0, m1, m1.
                var slots = new Material[smr.sharedMesh != null ? smr.sharedMesh.subMeshCount : 1];
                for (int s = 0; s < slots.Length; s++)
                {
                    slots[s] = mats[Mathf.Min(s, mats.Length - 1)];
                }
                smr.sharedMaterials = slots;
                smr.shadowCastingMode = _shadows ? ShadowCastingMode.On : ShadowCastingMode.Off;
                smr.lightProbeUsage = LightProbeUsage.Off;
                smr.updateWhenOffscreen = false;
                smr.quality = SkinQuality.Auto;
                // Main ends up as the last renderer whose name ends in _LOD0, or the first
                // renderer if none does; it becomes b.R, whose visibility Update checks.
                if (smr.name.EndsWith("_LOD0") || main == null)
                {
                    main = smr;
                }
                // Room for the poses the clips and the foot placement push outside the bind pose.
                Bounds bounds = smr.localBounds;
                // Expand adds 1.2 to the size on each axis, so 0.6 in mesh units on each side.
                bounds.Expand(1.2f);
                smr.localBounds = bounds;
            }

            LODGroup lodGroup = inst.GetComponentInChildren<LODGroup>();
            if (lodGroup != null)
            {
                LOD[] lods = lodGroup.GetLODs();
                // Each LOD switches at the given fraction of screen height, earlier on mobile;
                // LODs beyond the third keep their imported heights.
                float[] heights = Settings.IsMobile ? new[] { 0.3f, 0.12f, 0.025f } : new[] { 0.22f, 0.08f, 0.012f };
                for (int l = 0; l < lods.Length && l < heights.Length; l++)
                {
                    lods[l].screenRelativeTransitionHeight = heights[l];
                }
                lodGroup.SetLODs(lods);
                lodGroup.RecalculateBounds();
            }

            // Only legacy Animation components are looked for, on the instance first and then
            // among its children.
            rig.Anim = inst.GetComponent<Animation>() ?? inst.GetComponentInChildren<Animation>();
            if (rig.Anim != null)
            {
                // Clips imported as "Armature|walk" are also reachable as "walk".
                var states = new List<AnimationState>();
                // The states are copied out first because AddClip would change the collection
                // while it is being enumerated.
                foreach (AnimationState st in rig.Anim)
                {
                    states.Add(st);
                }
                foreach (AnimationState st in states)
                {
                    // With no '|' LastIndexOf returns -1, so the substring is the whole name and
                    // the check below skips it.
                    string shortName = st.name.Substring(st.name.LastIndexOf('|') + 1);
                    // An existing clip with the short name keeps it; the alias is added only when
                    // the name is free.
                    if (shortName != st.name && rig.Anim.GetClip(shortName) == null)
                    {
                        rig.Anim.AddClip(st.clip, shortName);
                    }
                }
                foreach (RealAnimalModels.Clip clip in model.Clips)
                {
                    AnimationState st = rig.Anim[clip.Name];
                    if (st != null)
                    {
                        // Looping clips repeat; the others use ClampForever, so a death clip holds
                        // its last frame and the body stays down.
                        st.wrapMode = clip.Loop ? WrapMode.Loop : WrapMode.ClampForever;
                    }
                }
                // The clips are sampled only while a renderer is visible. Nothing plays on its
                // own, because Play enables states through Mix.
                rig.Anim.cullingType = AnimationCullingType.BasedOnRenderers;
                rig.Anim.playAutomatically = false;
                rig.Anim.Stop();
            }

            // States and W run parallel to model.Clips by index; a clip the Animation lacks leaves
            // a null state that Mix skips.
            rig.States = new AnimationState[model.Clips.Length];
            rig.W = new float[model.Clips.Length];
            var gaits = new List<AnimalGaits.Gait>();
            for (int c = 0; c < model.Clips.Length; c++)
            {
                RealAnimalModels.Clip clip = model.Clips[c];
                rig.States[c] = rig.Anim != null ? rig.Anim[clip.Name] : null;
                // Only clips that exist, move faster than 0.05 and carry a gait name become gaits;
                // sorting by speed gives AnimalGaits.Pick an ascending list.
                if (rig.States[c] != null && clip.Speed > 0.05f && AnimalGaits.IsGait(clip.Name))
                {
                    gaits.Add(new AnimalGaits.Gait(clip.Name, clip.Speed, clip.Length));
                }
                if (clip.Name == "trot" && rig.States[c] != null)
                {
                    rig.HasTrot = true;
                }
            }
            gaits.Sort((x, y) => x.Speed.CompareTo(y.Speed));
            rig.Gaits = gaits.ToArray();

            // Root and Pivot must be set before RigPose, which classifies legs by their position
            // in Root's space and calls Init.
            rig.Pose = inst.AddComponent<RealAnimalPose>();
            rig.Pose.Root = b.Root.transform;
            rig.Pose.Pivot = b.Pivot;
            rig.Pose.Seed = b.Seed;
            RigPose(rig.Pose, inst.transform, model);

            b.Real = rig;
            b.R = main;
            // An animal already dead on creation starts fully fallen, and WasDead makes
            // AnimateReal jump its death clip to the end.
            if (a.Dead)
            {
                b.Death = 1f;
                b.WasDead = true;
            }
            CullLayers.Set(b.Root, 25);
            return b;
        }

        /// <summary>Depth-first search by name, case-insensitive; a prefix search also takes "rig" prefixes and suffixes.</summary>
        static Transform FindDeep(Transform t, string name, bool prefix)
        {
            // Names are compared in lower case. In prefix mode a bone matches on the exact name,
            // on "rig" plus the name as a prefix, or on the name as a suffix. Search is
            // depth-first, parent before children, and the first match wins.
            string own = t.name.ToLowerInvariant();
            string want = name.ToLowerInvariant();
            if (prefix ? own == want || own.StartsWith("rig" + want) || own.EndsWith(want) : own == want)
            {
                return t;
            }
            for (int i = 0; i < t.childCount; i++)
            {
                Transform hit = FindDeep(t.GetChild(i), name, prefix);
                if (hit != null)
                {
                    return hit;
                }
            }
            return null;
        }

        /// <summary>
        /// Starts or keeps a single clip. A repeated call with the same clip and no restart leaves
        /// its time running, so calling this every frame does not restart it. Weights change later
        /// in Mix, at the rate set by fade.
        /// </summary>
        void Play(RealRig r, string clip, float fade, float speed, bool restart = false)
        {
            if (r.Anim == null)
            {
                return;
            }
            AnimationState st = r.Anim[clip];
            if (st == null)
            {
                return;
            }
            if (r.Current != clip || restart)
            {
                if (restart)
                {
                    // A clip played backwards starts at its end so negative speed runs it from
                    // last frame to first.
                    st.time = speed < 0f ? st.length : 0f;
                }
                r.Current = clip;
                if (fade <= 0f)
                {
                    for (int i = 0; i < r.W.Length; i++)
                    {
                        // A zero fade sets the weights straight away: 1 on the chosen clip and 0
                        // on every other.
                        r.W[i] = r.M.Clips[i].Name == clip ? 1f : 0f;
                    }
                }
            }
            // Any blend partner from PlayBlend is dropped, so Mix targets this clip alone.
            r.Second = null;
            r.Blend = 0f;
            r.Fade = fade;
            st.speed = speed;
            r.CurrentSpeed = speed;
        }

        void PlayBlend(RealRig r, string a, string b, float blend, float speedA, float speedB, float fade)
        {
            // Callers reach this only with gaits found, which exist only when the rig has an
            // Animation, so Anim is set here.
            AnimationState sa = r.Anim[a];
            AnimationState sb = r.Anim[b];
            if (sa == null || sb == null)
            {
                Play(r, a, fade, speedA);
                return;
            }
            r.Current = a;
            // A blend at or below 0.001 plays the slower clip alone; PlayBlend never resets clip
            // time, so changing bands keeps the cycle going.
            r.Second = blend > 0.001f ? b : null;
            r.Blend = r.Second != null ? blend : 0f;
            r.Fade = fade;
            // Each clip's speed is the shared cycle rate times its own length, so both advance
            // their normalized time at the same rate.
            sa.speed = speedA;
            sb.speed = speedB;
            r.CurrentSpeed = speedA;
        }

        /// <summary>
        /// Fades every clip's weight toward its target and keeps a blended pair in step, the
        /// weaker following the stronger's cycle.
        /// </summary>
        static void Mix(RealRig r, float dt)
        {
            if (r.Anim == null || r.States == null)
            {
                return;
            }
            float total = 0f;
            for (int i = 0; i < r.States.Length; i++)
            {
                if (r.States[i] == null)
                {
                    continue;
                }
                string name = r.M.Clips[i].Name;
                // Current aims for 1 minus Blend and Second for Blend; at Blend 0.3 that is 0.7
                // and 0.3. If the two names are the same, the targets add to 1.
                float target = (name == r.Current ? 1f - r.Blend : 0f) + (name == r.Second ? r.Blend : 0f);
                // Weights move at 1/Fade per second, so a Fade of 0.25 takes a quarter second to
                // go from 0 to 1.
                r.W[i] = r.Fade <= 0.001f ? target : Mathf.MoveTowards(r.W[i], target, dt / r.Fade);
                total += r.W[i];
            }

            AnimationState lead = null;
            AnimationState follow = null;
            for (int i = 0; i < r.States.Length; i++)
            {
                AnimationState st = r.States[i];
                if (st == null)
                {
                    continue;
                }
                // Weights are divided by their total, so they sum to 1 even mid-fade: raw 0.4 and
                // 0.2 become 0.667 and 0.333.
                float w = total > 0.0001f ? r.W[i] / total : 0f;
                // States at or below 0.002 are disabled so the Animation stops sampling them.
                bool on = w > 0.002f;
                if (on && !st.enabled)
                {
                    st.enabled = true;
                }
                st.weight = on ? w : 0f;
                if (!on && st.enabled)
                {
                    st.enabled = false;
                }
                string name = r.M.Clips[i].Name;
                if (r.Second != null && on && (name == r.Current || name == r.Second))
                {
                    // The clip with the larger share leads: Current while Blend is under 0.5,
                    // Second from 0.5 up.
                    if ((name == r.Current) == (r.Blend < 0.5f))
                    {
                        lead = st;
                    }
                    else
                    {
                        follow = st;
                    }
                }
            }
            if (lead != null && follow != null && lead.length > 0f)
            {
                // Copying the leader's cycle position keeps footfalls matched while one gait fades
                // into the other.
                follow.normalizedTime = Mathf.Repeat(lead.normalizedTime, 1f);
            }
        }

        bool Has(RealRig r, string clip) => r.Anim != null && r.Anim[clip] != null;

        void AnimateReal(Body b, RemoteAnimal a, float dt, Vector3 eye)
        {
            // Runs every frame for an imported body, with dt being the time since its last run. It
            // resolves the knock phase and pushes the body out of vehicles. It then estimates
            // speed and turn from movement, chooses clips by priority (forced, dead, lying,
            // rising, attack or hit, then locomotion), and places the root on the ground. Pivot
            // offsets come next, then Mix, and last the values RealAnimalPose reads in LateUpdate.
            RealRig rig = b.Real;
            AnimalDef def = b.Def;
            Transform root = b.Root.transform;
            var pos = new Vector3(a.X, a.Y, a.Z);
            bool dead = a.Dead;

            Knock k = default;
            // A knock counts for Lie + Up + Limp + 0.5 seconds; with Lie 2, Up 1.5 and Limp 4 that
            // is 8 seconds.
            bool knocked = !dead && _knocks.TryGetValue(a.Id, out k)
                && Time.time - k.At < k.Lie + k.Up + k.Limp + 0.5f;
            float tk = knocked ? Time.time - k.At : 0f;
            // Lying comes from the server's Knocked flag, or from the first Lie seconds of a
            // client-side knock.
            bool lying = !dead && (a.Knocked || knocked && tk < k.Lie);
            bool rising = knocked && tk >= k.Lie && tk < k.Lie + k.Up;
            float limp = 0f;
            if (knocked && tk >= k.Lie + k.Up)
            {
                // After the rise the limp starts at 0.55 + 0.45 × Sev and fades to 0 over Limp
                // seconds with exponent 0.8; at Sev 0.5, halfway through, 0.775 × 0.5^0.8 ≈ 0.445.
                limp = (0.55f + 0.45f * k.Sev) * Mathf.Pow(1f
                    - Mathf.Clamp01((tk - k.Lie - k.Up) / Mathf.Max(0.1f, k.Limp)), 0.8f);
            }
            else if (!dead && !knocked && a.Limping)
            {
                // A server-side limp with no knock running holds a steady 0.45.
                limp = 0.45f;
            }
            bool down = dead || lying || rising;
            pos = OutOfVehicles(b, a, pos, down, dt);

            if (b.HasPos && dt > 0.0001f && !dead)
            {
                // Ground speed comes from horizontal movement since the last run, capped at 1.3
                // times run speed. Easing at 6 per second gives a factor of about 0.095 at dt
                // 1/60.
                float s = new Vector2(pos.x - b.LastPos.x, pos.z - b.LastPos.z).magnitude / dt;
                b.Speed = Mathf.Lerp(b.Speed, Mathf.Min(s, def.RunSpeed * 1.3f), 1f - Mathf.Exp(-dt * 6f));
                // Turn rate is in degrees per second, capped at ±200 and eased at 5 per second.
                float ders = Mathf.DeltaAngle(b.LastYaw, a.Yaw) / dt;
                b.Turn = Mathf.Lerp(b.Turn, Mathf.Clamp(ders, -200f, 200f), 1f - Mathf.Exp(-dt * 5f));
            }
            else if (!b.HasPos)
            {
                // The first run after creation or after being hidden has no last position, so
                // speed and turn start at zero.
                b.Speed = 0f;
                b.Turn = 0f;
            }
            b.LastPos = pos;
            b.LastYaw = a.Yaw;
            b.HasPos = true;
            // Death climbs to 1 over 1.25 seconds for a dead animal, holds 0.72 while down but
            // alive, and is 0 otherwise; TryGetCentre reads it.
            b.Death = dead ? Mathf.Min(1f, b.Death + dt * 0.8f) : down ? 0.72f : 0f;
            // A flinch fades in 0.4 seconds and a twitch in about a third of a second.
            b.Flinch = Mathf.Max(0f, b.Flinch - dt * 2.5f);
            b.Twitch = Mathf.Max(0f, b.Twitch - dt * 3f);

            // Speed is divided by body scale so the clip choice follows the speed of a unit-size
            // animal: a body scaled 1.1 at 2.2 m/s picks clips as for 2.
            float speed = down ? 0f : b.Speed / b.Scale;
            string force = ForceClip;
            // The debug clip overrides everything, but only when the model has a clip of that
            // name.
            if (!string.IsNullOrEmpty(force) && Has(rig, force))
            {
                RealAnimalModels.Clip forced = rig.M.Find(force);
                Play(rig, force, 0.2f, 1f);
                // A one-shot clip starts over once it has run out, so it can be watched again.
                if (forced != null && !forced.Loop && rig.Anim[force].time >= rig.Anim[force].length && force != "death")
                {
                    rig.Anim[force].time = 0f;
                }
            }
            else if (dead)
            {
                // Death plays once per death; DeathPlayed is cleared in the living branch so a
                // later death plays again.
                if (!rig.DeathPlayed)
                {
                    // A body that was already dead when it came into view starts at the end.
                    bool already = b.WasDead;
                    rig.DeathPlayed = true;
                    // A body already dead takes no fade and is moved to the clip's end, where
                    // ClampForever holds it.
                    Play(rig, "death", already ? 0f : 0.15f, 1f, true);
                    if (already && rig.Anim != null && rig.Anim["death"] != null)
                    {
                        rig.Anim["death"].time = rig.Anim["death"].length;
                    }
                }
                b.WasDead = true;
            }
            else if (lying)
            {
                // Clearing GetUpPlayed lets the next rise start its clip; death is restarted only
                // if it is not already the current clip, so it is not restarted each frame.
                rig.GetUpPlayed = false;
                if (rig.Current != "death")
                {
                    Play(rig, "death", 0.12f, 1.15f, true);
                }
            }
            else if (rising)
            {
                if (!rig.GetUpPlayed)
                {
                    rig.GetUpPlayed = true;
                    // Without a get-up clip the fall plays backwards over the rise.
                    if (Has(rig, "getup"))
                    {
                        // The get-up clip is sped to last Up seconds: a 2 second clip with Up 1.5
                        // plays at 1.33; Up is floored at 0.3 to cap the speed.
                        Play(rig, "getup", 0.45f, rig.Anim["getup"].length / Mathf.Max(0.3f, k.Up), true);
                    }
                    else
                    {
                        // A negative speed with restart starts the death clip at its end and runs
                        // it back over the rise.
                        Play(rig, "death", 0.2f, -rig.Anim["death"].length / Mathf.Max(0.3f, k.Up), true);
                    }
                }
            }
            else
            {
                rig.DeathPlayed = false;
                b.WasDead = false;
                // A one-shot blocks locomotion until its end time; once past, it is forgotten.
                bool busy = rig.OneShot != null && Time.time < rig.OneShotEnd;
                if (!busy)
                {
                    rig.OneShot = null;
                }
                // Lunge is 1 right after Attack and falls at 1.5 per second, so this starts the
                // clip only in the first 1/30 second or so.
                if (b.Lunge > 0.95f)
                {
                    // The two attack clips alternate by the parity of id plus floor(time × 0.37),
                    // which changes about every 2.7 seconds and differs between neighbouring ids.
                    string attack = Has(rig, "attack")
                        ? (a.Id + (int)(Time.time * 0.37f)) % 2 == 1 && Has(rig, "attack2") ? "attack2" : "attack"
                        : null;
                    if (attack != null)
                    {
                        Play(rig, attack, 0.1f, 1.25f, true);
                        rig.OneShot = attack;
                        // The one-shot ends at 90% of its run time at 1.25× speed; a 1.5 second
                        // clip blocks locomotion for 1.08 seconds so walking fades in before it
                        // finishes.
                        rig.OneShotEnd = Time.time + rig.Anim[attack].length / 1.25f * 0.9f;
                        busy = true;
                    }
                }
                // The hit clip plays only just after a flinch, when nothing else is playing and
                // the animal is nearly still.
                if (b.Flinch > 0.95f && !busy && speed < 1.5f && Has(rig, "hit"))
                {
                    Play(rig, "hit", 0.08f, 1.3f, true);
                    rig.OneShot = "hit";
                    rig.OneShotEnd = Time.time + rig.Anim["hit"].length / 1.3f * 0.85f;
                    busy = true;
                }
                if (!busy)
                {
                    Locomotion(b, rig, a, speed, limp);
                }
            }
            // The lunge runs its whole course in about 0.67 seconds.
            b.Lunge = Mathf.Max(0f, b.Lunge - dt * 1.5f);

            // Pitch and a little roll from the ground under the body, eased once placed.
            Quaternion yaw = Quaternion.Euler(0f, a.Yaw, 0f);
            HeightField field = _client.Field;
            float scale = b.Scale;
            // Ground is sampled 40% of body length ahead and behind, scaled, so pitch follows the
            // slope under the body.
            float half = def.Length * 0.4f * scale;
            Vector3 fwd = yaw * Vector3.forward;
            Vector3 front = pos + fwd * half;
            Vector3 back = pos - fwd * half;
            float frontH = field.Sample(front.x, front.z);
            float backH = field.Sample(back.x, back.z);
            // Pitch is the negative slope angle, limited to ±26 degrees.
            float pitch = Mathf.Clamp(-Mathf.Atan2(frontH - backH, 2f * half) * Mathf.Rad2Deg, -26f, 26f);
            float halfWidth = def.Width * 0.5f * scale;
            Vector3 right = yaw * Vector3.right * halfWidth;
            float rightH = field.Sample(pos.x + right.x, pos.z + right.z);
            float leftH = field.Sample(pos.x - right.x, pos.z - right.z);
            // Roll takes only a third of the sideways slope and is limited to ±9 degrees.
            float roll = Mathf.Clamp(Mathf.Atan2(rightH - leftH, 2f * halfWidth) * Mathf.Rad2Deg * 0.33f, -9f, 9f);
            // The first placement snaps to the slope; after that pitch and roll ease at 10 per
            // second.
            float ease = rig.Placed ? 1f - Mathf.Exp(-dt * 10f) : 1f;
            rig.Pitch = Mathf.Lerp(rig.Pitch, pitch, ease);
            rig.Roll = Mathf.Lerp(rig.Roll, roll, ease);
            rig.Placed = true;
            Quaternion rot = yaw * Quaternion.Euler(rig.Pitch, 0f, rig.Roll);
            if (down)
            {
                // A body on the ground lies along the slope.
                float span = 0.6f;
                // The normal comes from height differences 0.6 m either side along X and Z, with
                // 1.2 as its up component; its rotation is applied before the yaw.
                var n = new Vector3(field.Sample(pos.x - span, pos.z) - field.Sample(pos.x + span, pos.z),
                    2f * span, field.Sample(pos.x, pos.z - span) - field.Sample(pos.x, pos.z + span)).normalized;
                rot = Quaternion.FromToRotation(Vector3.up, n) * yaw;
            }
            Vector3 at = pos;
            // The root never sits above the average ground under the two ends, so a server height
            // above the terrain is pulled down; a body that is down sits on the ground under its
            // centre.
            at.y = Mathf.Min(pos.y, (frontH + backH) * 0.5f);
            if (down)
            {
                at.y = field.Sample(pos.x, pos.z);
            }
            root.SetPositionAndRotation(at, rot);

            Vector3 offset = Vector3.zero;
            Quaternion tilt = Quaternion.identity;
            if (limp > 0f && speed > 0.1f && rig.Current != null && rig.Anim != null)
            {
                // Dips onto the lame side twice a cycle.
                AnimationState st = rig.Anim[rig.Current];
                // The dip follows the current clip's cycle and is the positive half of one sine
                // wave per cycle. DeathSide picks the lame side and moves the dip a quarter cycle.
                float cycle = st != null && st.length > 0f ? Mathf.Repeat(st.time / st.length, 1f) : 0f;
                float dip = Mathf.Max(0f, Mathf.Sin((cycle * 2f + (b.DeathSide > 0f ? 0.5f : 0f)) * Mathf.PI));
                // At limp 0.45 and full dip the body drops 0.027 of its height, pitches 1.35
                // degrees and rolls 2.25 degrees.
                offset.y -= dip * limp * 0.06f * def.Height;
                tilt = Quaternion.Euler(-dip * limp * 3f, 0f, dip * limp * 5f * b.DeathSide);
            }
            // Only a model without an attack clip lunges by hand: at the curve's peak of 1 the
            // body moves 0.3 forward and 0.08 up and pitches 12 degrees down.
            if (!Has(rig, "attack") && b.Lunge > 0f)
            {
                float lunge = LungeCurve(1f - b.Lunge);
                offset.z += lunge * 0.3f;
                offset.y += Mathf.Max(0f, lunge) * 0.08f;
                tilt *= Quaternion.Euler(-lunge * 12f, 0f, 0f);
            }
            // The flinch roll is left out while the hit clip plays, which already shows the blow.
            if (b.Flinch > 0f && rig.OneShot != "hit")
            {
                float flinch = Ease.Wobble(1f - b.Flinch, 2f);
                tilt *= Quaternion.Euler(0f, 0f, flinch * 6f * b.FlinchSide);
            }
            if (b.Twitch > 0f)
            {
                tilt *= Quaternion.Euler(Ease.Wobble(1f - b.Twitch, 3f) * 3f, 0f, 0f);
            }
            b.Pivot.localPosition = offset;
            b.Pivot.localRotation = tilt;
            // A dead body shrinks with its health: at health 0 it is 85% size.
            b.Pivot.localScale = Vector3.one * (dead ? Mathf.Lerp(0.85f, 1f, a.Health) : 1f);

            // Grazing is posed by hand only where the model has no eating clip.
            bool graze = !dead && !down && a.State == AnimalState.Graze && speed < 0.3f && !Has(rig, "eat");
            Mix(rig, dt);
            RealAnimalPose pose = rig.Pose;
            if (pose != null)
            {
                // Graze weight moves at 1.2 per second. The head lifts while the sine is at or
                // below -0.55, about 32% of each 18 second cycle, offset per animal by its seed.
                pose.Graze = Mathf.MoveTowards(pose.Graze,
                    graze && Mathf.Sin((Time.time + b.Seed * 50f) * 0.35f) > -0.55f ? 1f : 0f, dt * 1.2f);
                float dist = (pos - eye).sqrMagnitude;
                // Close detail applies within 30 m (900 is 30 squared) and only when the mobile
                // quality setting is not its default value.
                pose.Detail = dist < 900f && MobileQuality.Current != default;
                // Foot placement stops while down, dead, jumping or under a forced clip, where
                // planting the feet would fight the clip.
                pose.Feet = !down && !dead && rig.Current != "jump" && string.IsNullOrEmpty(ForceClip);
                pose.Field = field;
                // These values are read by the pose component in LateUpdate, after this frame's
                // clips have been applied.
                pose.HasLook = !dead && !down && LookTarget(a, pos, out pose.LookAt);
            }
        }

        /// <summary>Where the head turns: the local player when flagged, else the nearest visible player while wary.</summary>
        bool LookTarget(RemoteAnimal a, Vector3 pos, out Vector3 at)
        {
            // Fleeing and dead animals never turn their heads. A set 64 bit in Flags aims at the
            // local player's render position, 1.5 m up. Otherwise only alert, chasing or attacking
            // animals look, at the nearest visible player's head within 35 m.
            at = default;
            if (a.State == AnimalState.Flee || a.State == AnimalState.Dead)
            {
                return false;
            }
            if ((a.Flags & 64) != 0)
            {
                at = new Vector3(_client.RenderX, _client.RenderY + 1.5f, _client.RenderZ);
                return true;
            }
            if (a.State != AnimalState.Alert && a.State != AnimalState.Chase && a.State != AnimalState.Attack)
            {
                return false;
            }
            float best = 35f * 35f;
            bool found = false;
            foreach (RemotePlayer p in _client.Players.Values)
            {
                if (!p.Visible)
                {
                    continue;
                }
                var head = new Vector3(p.X, p.Y + 1.5f, p.Z);
                float d = (head - pos).sqrMagnitude;
                if (d < best)
                {
                    best = d;
                    at = head;
                    found = true;
                }
            }
            return found;
        }

        void Locomotion(Body b, RealRig r, RemoteAnimal a, float speed, float limpK)
        {
            // Below 0.22 in scale-free units, or with no gait clips, the animal stands: it eats
            // while grazing if it can, otherwise idles.
            if (speed < 0.22f || r.Gaits == null || r.Gaits.Length == 0)
            {
                string clip = a.State == AnimalState.Graze && Has(r, "eat") ? "eat" : "idle";
                Play(r, clip, 0.35f, 1f);
                return;
            }
            // Pick chooses the slower and faster gait around the speed, how far to blend toward
            // the faster, and a playback rate.
            AnimalGaits.Pick(r.Gaits, r.HasTrot, speed, out int lo, out int hi, out float blend, out float rate);
            AnimalGaits.Gait slow = r.Gaits[lo];
            AnimalGaits.Gait fast = r.Gaits[hi];
            // Rate is held to 0.5 to 1.7 and slowed by up to a quarter when limping; at limp 0.45
            // it is multiplied by 0.8875.
            rate = Mathf.Clamp(rate, 0.5f, 1.7f) * (1f - 0.25f * limpK);
            float cycle = AnimalGaits.CycleRate(slow, fast, blend, rate);
            // Moving between gaits fades over 0.3 seconds; starting from idle or a one-shot takes
            // 0.22.
            float fade = AnimalGaits.IsGait(r.Current ?? "") ? 0.3f : 0.22f;
            PlayBlend(r, slow.Name, fast.Name, blend, cycle * slow.Length, cycle * fast.Length, fade);
        }

        /// <summary>Finds the leg chains and the neck of an imported skeleton for the pose component.</summary>
        static void RigPose(RealAnimalPose pose, Transform model, RealAnimalModels.Model m)
        {
            // Each named leg root is followed down two levels by MainChild to get three bones, and
            // Tip is the last bone below them. Legs short of three bones are skipped.
            string[] roots = RealAnimalModels.LegRoots(m.Id);
            if (roots != null)
            {
                var legs = new List<RealAnimalPose.Leg>();
                foreach (string name in roots)
                {
                    Transform upper = FindDeep(model, name, false);
                    Transform mid = upper != null ? MainChild(upper) : null;
                    Transform low = mid != null ? MainChild(mid) : null;
                    if (low == null)
                    {
                        continue;
                    }
                    Transform tip = low;
                    for (Transform next = MainChild(tip); next != null; next = MainChild(next))
                    {
                        tip = next;
                    }
                    legs.Add(new RealAnimalPose.Leg { A = upper, B = mid, C = low, Tip = tip });
                }
                // Legs are used only when exactly four were found. Those whose upper bone lies
                // ahead of the four's average z in root space are front legs; with z at 0.4, 0.4,
                // -0.3 and -0.3 the average is 0.05.
                if (legs.Count == 4)
                {
                    float midZ = 0f;
                    foreach (RealAnimalPose.Leg leg in legs)
                    {
                        midZ += pose.Root.InverseTransformPoint(leg.A.position).z;
                    }
                    midZ /= 4f;
                    foreach (RealAnimalPose.Leg leg in legs)
                    {
                        leg.Front = pose.Root.InverseTransformPoint(leg.A.position).z > midZ;
                    }
                    pose.Legs = legs.ToArray();
                }
            }

            Transform head = FindDeep(model, "head", true);
            Transform neckRoot = !string.IsNullOrEmpty(m.Neck) ? FindDeep(model, m.Neck, false) : null;
            if (head != null)
            {
                var chain = new List<Transform>();
                // The neck chain is built from the head upward and stored root-first, so the head
                // is always last. It stops at the named neck bone or after four bones.
                for (Transform s = head; s != null && s != model; s = s.parent)
                {
                    chain.Insert(0, s);
                    if (s == neckRoot || chain.Count >= 4)
                    {
                        break;
                    }
                }
                // Without a named neck bone only the three bones nearest the head are kept.
                if (neckRoot == null && chain.Count > 3)
                {
                    chain.RemoveRange(0, chain.Count - 3);
                }
                pose.Neck = chain.ToArray();
            }
            pose.GrazeTilt = m.GrazeTilt;
            // Init must run after Legs and Neck are set, since it records their rotations and
            // measures the legs.
            pose.Init();
        }

        /// <summary>The bone child with the deepest hierarchy; mesh children are skipped.</summary>
        static Transform MainChild(Transform t)
        {
            // A child with a Renderer is a mesh, not a bone; among the bones the deepest subtree
            // wins, and on a tie the first stays.
            Transform best = null;
            int bestDepth = -1;
            for (int i = 0; i < t.childCount; i++)
            {
                Transform child = t.GetChild(i);
                if (child.GetComponent<Renderer>() != null)
                {
                    continue;
                }
                int depth = Depth(child);
                if (depth > bestDepth)
                {
                    bestDepth = depth;
                    best = child;
                }
            }
            return best;
        }

        static int Depth(Transform t)
        {
            // A leaf counts 1 and each level above adds 1, so a chain of three bones has depth 3.
            int deepest = 0;
            for (int i = 0; i < t.childCount; i++)
            {
                deepest = Mathf.Max(deepest, Depth(t.GetChild(i)));
            }
            return deepest + 1;
        }

        static GaitStyle StyleOf(AnimalKind k)
        {
            // Any kind other than bear, wolf or deer moves as a boar.
            switch (k)
            {
                case AnimalKind.Bear:
                    return BearGait;
                case AnimalKind.Wolf:
                    return WolfGait;
                case AnimalKind.Deer:
                    return DeerGait;
            }
            return BoarGait;
        }

        public AnimalView(Transform parent, GameClient client, Material baseMaterial, bool shadows)
        {
            _parent = parent;
            _client = client;
            _shadows = shadows;
            _lit = baseMaterial;

            // All four fur materials share the same pattern and relief textures; they differ in
            // bump, smoothness and tiling.
            AnimalMeshes.FurTextures(out Texture2D pattern, out Texture2D relief);
            for (int k = 0; k < _fur.Length; k++)
            {
                var m = new Material(baseMaterial)
                {
                    name = "Fur " + (AnimalKind)k,
                    enableInstancing = true
                };
                m.SetTexture("_BaseMap", pattern);
                m.SetTexture("_BumpMap", relief);
                m.SetTexture("_MaskMap", null);
                m.SetColor("_BaseColor", Color.white);
                m.SetFloat("_VertexColor", 1f);
                m.SetFloat("_BumpScale", k == (int)AnimalKind.Boar ? 1.25f : 1f);
                m.SetFloat("_Smoothness", k == (int)AnimalKind.Boar ? 0.03f : 0.05f);
                m.SetFloat("_Metallic", 0f);
                // The deer's pattern repeats five times along U against four for the others.
                m.SetTextureScale("_BaseMap", new Vector2(k == (int)AnimalKind.Deer ? 5f : 4f, 1f));
                _fur[k] = m;
            }

            _plain = new Material(baseMaterial)
            {
                name = "Animal plain"
            };
            _plain.SetTexture("_BaseMap", null);
            _plain.SetTexture("_BumpMap", null);
            _plain.SetTexture("_MaskMap", null);
            _plain.SetColor("_BaseColor", Color.white);
            _plain.SetFloat("_VertexColor", 1f);
            _plain.SetFloat("_Smoothness", 0.55f);
            _plain.SetFloat("_Metallic", 0f);
            // Knocks are recorded from the client's event and read by both animation paths.
            client.AnimalKnocked += OnKnocked;
        }

        void OnKnocked(int id, float dx, float dz, float lie, float up, float limp)
        {
            // Which side it falls onto follows the direction of the blow across its body.
            float side = 1f;
            if (_client.Animals.TryGetValue(id, out RemoteAnimal a))
            {
                float yaw = a.Yaw * Mathf.Deg2Rad;
                // This projects the blow onto the animal's right axis (cos yaw, 0, -sin yaw): a
                // push toward its right gives side 1, and an unknown animal also falls on side 1.
                float d = dx * Mathf.Cos(yaw) - dz * Mathf.Sin(yaw);
                side = d >= 0f ? 1f : -1f;
            }
            _knocks[id] = new Knock
            {
                At = Time.time, Lie = lie, Up = up, Limp = limp,
                Sev = Mathf.Clamp01((lie - 1.9f) / 1.6f),
                Side = side
            };
        }

        /// <summary>
        /// The rise after a knock-down: roll upright, then the front legs come under, then the
        /// hind legs with a wobble, and a last stumble. A hard knock first struggles on its side.
        /// </summary>
        static void Rise(in Knock k, float tk, out float side, out float frontLow, out float hindLow,
                         out float stumble, out float wobble)
        {
            // Here t is the rise's progress, 0 to 1 over Up seconds. Side 1 means fully on its
            // flank, and frontLow or hindLow of 1 means those legs are still folded.
            float t = Mathf.Clamp01((tk - k.Lie) / Mathf.Max(0.1f, k.Up));
            side = 0f;
            frontLow = hindLow = 1f;
            stumble = wobble = 0f;

            // A hard knock spends the first 32% trying to rise: it rolls up to 0.35, sinks back to
            // 0.8 with a wobble, and then the normal rise runs over the remaining 68%.
            if (k.Sev > 0.3f)
            {
                if (t < 0.18f)
                {
                    side = Mathf.Lerp(1f, 0.35f, Ease.OutQuad(t / 0.18f));
                    return;
                }
                if (t < 0.32f)
                {
                    side = Mathf.Lerp(0.35f, 0.8f, Ease.InQuad((t - 0.18f) / 0.14f));
                    wobble = Mathf.Sin((t - 0.18f) / 0.14f * Mathf.PI) * 0.5f;
                    return;
                }
                t = (t - 0.32f) / 0.68f;
                side = 0.8f;
            }
            // For a mild knock side starts at 0, so this first quarter only holds the legs folded.
            if (t < 0.25f)
            {
                side = Mathf.Lerp(side, 0f, Ease.InOutSine(t / 0.25f));
            }
            else if (t < 0.55f)
            {
                frontLow = 1f - Ease.InOutSine((t - 0.25f) / 0.3f);
            }
            else
            {
                frontLow = 0f;
                if (t < 0.8f)
                {
                    // The hind legs come under in two wobble cycles between 55% and 80% of the
                    // rise.
                    hindLow = 1f - Ease.InOutSine((t - 0.55f) / 0.25f);
                    wobble = Mathf.Sin((t - 0.55f) / 0.25f * Mathf.PI * 2f) * 0.35f;
                }
                else
                {
                    hindLow = 0f;
                    float u = (t - 0.8f) / 0.2f;
                    // The last fifth adds one stumble, stronger with severity, and a wobble that
                    // shakes three times and fades out.
                    stumble = Mathf.Sin(u * Mathf.PI) * (0.55f + 0.35f * k.Sev);
                    wobble = Mathf.Sin(u * Mathf.PI * 3f) * (1f - u) * 0.6f;
                }
            }
        }

        /// <summary>
        /// Keep an animal out of any vehicle it overlaps. The push-off eases away on its own.
        /// </summary>
        Vector3 OutOfVehicles(Body b, RemoteAnimal a, Vector3 pos, bool lying, float dt)
        {
            // The push-off decays at 2.5 per second. Starting from the last pushed position keeps
            // the animal outside a vehicle it still touches, instead of snapping back each frame.
            b.PushOff *= Mathf.Exp(-dt * 2.5f);
            float px = pos.x + b.PushOff.x;
            float pz = pos.z + b.PushOff.z;
            float sx = 0f, sz = 0f;

            foreach (ClientVehicle v in _client.Vehicles.Values)
            {
                if (!v.Visible)
                {
                    continue;
                }
                VehicleState vs = v.State;
                float dx = px - vs.Pos.X;
                float dz = pz - vs.Pos.Z;
                // Vehicles are skipped when farther than their reach plus the animal's length, or
                // when their height does not overlap the animal's.
                float reach = VehicleDefs.Reach(v.Def) + b.Def.Length;
                if (dx * dx + dz * dz > reach * reach)
                {
                    continue;
                }
                if (!VehicleImpacts.AnimalLevel(in vs, v.Def, pos.y, b.Def.Height * b.Scale))
                {
                    continue;
                }
                VehicleImpacts.PushAnimalOut(in vs, v.Def, b.Def, a.Yaw, lying,
                    ref px, ref pz, ref sx, ref sz);
            }

            b.PushOff = new Vector3(px - pos.x, 0f, pz - pos.z);
            // The offset is capped at 3 m from the server position.
            if (b.PushOff.sqrMagnitude > 3f * 3f)
            {
                b.PushOff = b.PushOff.normalized * 3f;
            }

            // With no real push the server position is returned unchanged, height included;
            // otherwise the height comes from the terrain at the pushed point.
            if (b.PushOff.sqrMagnitude < 1e-6f)
            {
                b.PushOff = Vector3.zero;
                return pos;
            }
            return new Vector3(px, _client.Field.Sample(px, pz), pz);
        }

        /// <summary>The animal's root transform, for hosting its sounds.</summary>
        public GameObject RootOf(int animalId) => _bodies.TryGetValue(animalId, out Body b) ? b.Root : null;

        /// <summary>Lunge.</summary>
        public void Attack(int animalId)
        {
            if (_bodies.TryGetValue(animalId, out Body b))
            {
                // Both animation paths read Lunge: the imported path starts an attack clip or a
                // hand-posed lunge, and the segmented path poses the lunge.
                b.Lunge = 1f;
            }
        }

        /// <summary>A hit near a point: the nearest body within 3 m flinches, or twitches when harvested.</summary>
        public void Hit(float x, float y, float z, bool harvest)
        {
            Body best = null;
            float bd = 3f * 3f;
            // Only bodies placed at least once are considered, by horizontal distance from their
            // last position.
            foreach (Body b in _bodies.Values)
            {
                if (b.HasPos)
                {
                    float dx = b.LastPos.x - x, dz = b.LastPos.z - z;
                    float q = dx * dx + dz * dz;
                    if (q < bd) { bd = q; best = b; }
                }
            }
            if (best == null)
            {
                return;
            }
            if (harvest)
            {
                best.Twitch = 1f;
                return;
            }
            best.Flinch = 1f;
            // The flinch rolls the body to a random side.
            best.FlinchSide = Rng.value < 0.5f ? -1f : 1f;
        }

        /// <summary>The imported model where there is one, else the segmented rig.</summary>
        Body Create(RemoteAnimal a)
        {
            // A body without an imported model is built from rigid parts on a two-bone skinned
            // torso.
            Body r = CreateReal(a);
            if (r != null)
            {
                return r;
            }
            var b = new Body
            {
                Id = a.Id, Kind = a.Kind, Male = a.Male, M = AnimalMeshes.Get(a.Kind, a.Male), Def = global::GaldaLix.Shared.Animals.Get(a.Kind),
                G = StyleOf(a.Kind),
                Seed = a.Id * 0.6180339f % 1f
            };
            // Scale runs from 0.94 to 1.06 by seed, and female deer are 8% smaller.
            b.Scale = (0.94f + 0.12f * b.Seed) * (a.Kind == AnimalKind.Deer && !a.Male ? 0.92f : 1f);
            // Even ids fall to one side and odd ids to the other; a knock overrides this with the
            // side of the blow.
            b.DeathSide = (a.Id & 1) == 0 ? 1f : -1f;

            b.Root = new GameObject(b.Def.Name + " " + a.Id);
            b.Root.transform.SetParent(_parent, false);
            b.Root.transform.localScale = Vector3.one * b.Scale;

            b.Pivot = new GameObject("Body").transform;
            b.Pivot.SetParent(b.Root.transform, false);

            Material fur = _fur[(int)a.Kind % _fur.Length];
            AnimalModel m = b.M;
            // Chest and Haunch both sit at the midpoint between the hips, so the torso's two bones
            // start where SkinTorso's bind poses expect.
            float hipZ = (m.FrontHip.z + m.HindHip.z) * 0.5f;
            float hipY = (m.FrontHip.y + m.HindHip.y) * 0.5f;
            var hip = new Vector3(0f, hipY, hipZ);
            b.Chest = new GameObject("Chest").transform;
            b.Chest.SetParent(b.Pivot, false);
            b.Chest.localPosition = hip;
            b.Haunch = new GameObject("Haunch").transform;
            b.Haunch.SetParent(b.Pivot, false);
            b.Haunch.localPosition = hip;
            SkinTorso(m.Torso, hip, m.FrontHip.z - m.HindHip.z);
            var torso = new GameObject("Torso");
            torso.transform.SetParent(b.Pivot, false);
            var tr = torso.AddComponent<SkinnedMeshRenderer>();
            tr.sharedMesh = m.Torso;
            // Bone 0 is the haunch and bone 1 the chest, matching SkinTorso, where weight shifts
            // to bone 1 toward positive z.
            tr.bones = new[] { b.Haunch, b.Chest };
            tr.rootBone = b.Pivot;
            tr.quality = SkinQuality.Bone2;
            // The torso's bounds grow by 0.5 on each axis for the bending chest and haunch.
            var tb = new Bounds(m.Torso.bounds.center,
                m.Torso.bounds.size + Vector3.one * 0.5f);
            tr.localBounds = tb;
            tr.sharedMaterials = new[] { fur, _plain };
            tr.shadowCastingMode = _shadows ? ShadowCastingMode.On : ShadowCastingMode.Off;
            tr.lightProbeUsage = LightProbeUsage.Off;

            // Rigid segments, each pivoting at its own joint.
            b.Neck = Part("Neck", m.Neck, b.Chest, m.NeckPivot - hip, fur);
            b.Head = Part("Head", m.Head, b.Neck, m.HeadPivot, fur);
            b.Tail = Part("Tail", m.Tail, b.Haunch, m.TailPivot - hip, fur);

            for (var i = 0; i < 4; i++)
            {
                bool front = i < 2;
                float side = i % 2 == 0 ? -1f : 1f; // [0]=FL [1]=FR [2]=BL [3]=BR
                Vector3 mh = front ? m.FrontHip : m.HindHip;
                // Hip positions are kept relative to the hip midpoint because Animate converts
                // foot targets into Chest or Haunch space and subtracts them.
                b.HipPos[i] = new Vector3(mh.x * side, mh.y, mh.z) - hip;
                b.Hip[i] = Part("Leg" + i, front ? m.UpperFront : m.UpperHind, front ? b.Chest : b.Haunch,
                    b.HipPos[i], fur);
                // Each lower segment hangs straight down its parent's -Y by the upper segment's
                // length, which is the rest pose SolveLeg3's angles assume.
                b.Knee[i] = Part("Cannon" + i, front ? m.MidFront : m.MidHind, b.Hip[i],
                    new Vector3(0f, -(front ? m.FrontUpper : m.HindUpper), 0f), fur);
                b.Ankle[i] = Part("Foot" + i, front ? m.LowerFront : m.LowerHind, b.Knee[i],
                    new Vector3(0f, -(front ? m.FrontMid : m.HindMid), 0f), fur);
            }

            if (a.Dead)
            {
                b.Death = 1f;
                b.WasDead = true;
            }
            // The torso renderer stands in for the whole body in Update's visibility check.
            b.R = tr;
            CullLayers.Set(b.Root, 25);
            return b;
        }

        /// <summary>
        /// Skin the torso to the haunch and chest bones, blending smoothly across the middle of
        /// the span between the hips.
        /// </summary>
        static void SkinTorso(Mesh mesh, Vector3 mid, float span)
        {
            // A mesh already in the set returns early; the set is static, so this holds for every
            // AnimalView.
            if (!Skinned.Add(mesh))
            {
                return;
            }
            Vector3[] verts = mesh.vertices;
            var weights = new BoneWeight[verts.Length];
            for (int i = 0; i < verts.Length; i++)
            {
                // Weights blend with a smoothstep across the middle 60% of the span: with mid z 0
                // and span 1, z -0.3 is all haunch, 0 is half and half, 0.3 is all chest.
                float w = Mathf.Clamp01((verts[i].z - (mid.z - span * 0.3f)) / (span * 0.6f));
                w = w * w * (3f - 2f * w);
                weights[i] = new BoneWeight { boneIndex0 = 0, weight0 = 1f - w, boneIndex1 = 1, weight1 = w };
            }
            mesh.boneWeights = weights;
            // Both bind poses move the mesh by minus the midpoint, matching bones that sit at the
            // hip midpoint.
            Matrix4x4 bind = Matrix4x4.Translate(-mid);
            mesh.bindposes = new[] { bind, bind };
        }

        Transform Part(string name, Mesh mesh, Transform parent, Vector3 at, Material fur)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = at;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            // Every part uses fur on submesh 0 and plain on submesh 1, like the torso.
            mr.sharedMaterials = new[] { fur, _plain };
            mr.shadowCastingMode = _shadows ? ShadowCastingMode.On : ShadowCastingMode.Off;
            mr.receiveShadows = true;
            mr.lightProbeUsage = LightProbeUsage.Off;
            return go.transform;
        }

        /// <summary>
        /// Creates, animates and removes bodies. Distant or unseen segmented rigs are animated at
        /// a lower rate and only moved in between.
        /// </summary>
        public void Update(float dt, Vector3 eye)
        {
            foreach (RemoteAnimal a in _client.Animals.Values)
            {
                // A changed kind or sex needs a different model, so the old body is destroyed and
                // rebuilt.
                if (!_bodies.TryGetValue(a.Id, out Body b) || b.Kind != a.Kind || b.Male != a.Male)
                {
                    if (b != null)
                    {
                        UnityEngine.Object.Destroy(b.Root);
                    }
                    _bodies[a.Id] = b = Create(a);
                }
                if (b.Root.activeSelf != a.Visible)
                {
                    b.Root.SetActive(a.Visible);
                }
                if (!a.Visible)
                {
                    // A hidden animal loses its last position so its speed restarts at zero when
                    // it reappears.
                    b.HasPos = false;
                    b.AnimAccum = 0f;
                }
                else
                {
                    var pos = new Vector3(a.X, a.Y, a.Z);
                    float d2 = (pos - eye).sqrMagnitude;
                    // Animation interval by distance: every frame within 35 m, 15 times a second
                    // within 80 m, 6 beyond.
                    float interval = d2 < 35f * 35f ? 0f : d2 < 80f * 80f ? 1f / 15f : 1f / 6f;
                    // Beyond 20 m a body whose renderer is off screen is animated only 4 times a
                    // second.
                    if (d2 > 20f * 20f && b.R != null && !b.R.isVisible)
                    {
                        interval = 0.25f;
                    }
                    // Time adds up between runs so the next run covers the whole gap; at a sixth
                    // of a second interval each run gets dt ≈ 0.167.
                    b.AnimAccum += dt;
                    // Imported bodies run every frame because their clips play on their own and
                    // need the weights and pose kept current.
                    if (b.Real != null)
                    {
                        AnimateReal(b, a, b.AnimAccum, eye);
                        b.AnimAccum = 0f;
                    }
                    else if (interval > 0f && b.HasPos && b.AnimAccum < interval && !a.Dead && b.Death <= 0f)
                    {
                        b.Root.transform.SetPositionAndRotation(pos + b.PushOff, Quaternion.Euler(0f, a.Yaw, 0f));
                    }
                    else
                    {
                        Animate(b, a, b.AnimAccum, eye);
                        b.AnimAccum = 0f;
                    }
                }
            }

            _gone.Clear();
            foreach (KeyValuePair<int, Body> kv in _bodies)
            {
                if (!_client.Animals.ContainsKey(kv.Key))
                {
                    _gone.Add(kv.Key);
                }
            }
            foreach (int id in _gone)
            {
                UnityEngine.Object.Destroy(_bodies[id].Root);
                _bodies.Remove(id);
            }

            if (_knocks.Count > 0)
            {
                _knockGone.Clear();
                foreach (KeyValuePair<int, Knock> kv in _knocks)
                {
                    // A knock record outlives its animation window by half a second, or ends when
                    // its animal leaves the list.
                    if (Time.time - kv.Value.At > kv.Value.Lie + kv.Value.Up + kv.Value.Limp + 1f
                        || !_client.Animals.ContainsKey(kv.Key))
                    {
                        _knockGone.Add(kv.Key);
                    }
                }
                foreach (int id in _knockGone)
                {
                    _knocks.Remove(id);
                }
            }
        }

        public void Clear()
        {
            // Knock records are left in place; Update drops them once their animals are gone or
            // their time runs out.
            foreach (Body b in _bodies.Values)
            {
                UnityEngine.Object.Destroy(b.Root);
            }
            _bodies.Clear();
        }

        /// <summary>
        /// Sound hosting.
        /// </summary>
        public bool TryGetCentre(int id, out Vector3 centre)
        {
            // Inactive or unknown bodies give no centre.
            centre = Vector3.zero;
            if (!_bodies.TryGetValue(id, out Body b) || !b.Root.activeSelf)
            {
                return false;
            }
            // A fallen body sits lower.
            centre = b.Root.transform.position + Vector3.up * b.Def.Height * 0.55f * b.Scale
                * (b.Death > 0.5f ? 0.45f : 1f);
            return true;
        }

        /// <summary>
        /// Blend two cycle fractions the shortest way round: from 0.95 to 0.05 goes through 1.
        /// </summary>
        static float Circ(float a, float b, float t)
        {
            // Subtracting the rounded difference keeps d within half a cycle: from 0.95 to 0.05, d
            // is -0.9, rounds to -1 and becomes 0.1, so halfway gives 1.0.
            float d = b - a;
            d -= Mathf.Round(d);
            return a + d * t;
        }

        static float Sm(float a, float b, float v)
        {
            // This is a smoothstep of v between a and b: 0 at a, 1 at b, 0.5 at the midpoint.
            float t = Mathf.Clamp01((v - a) / (b - a));
            return t * t * (3f - 2f * t);
        }

        void Animate(Body b, RemoteAnimal a, float dt, Vector3 eye)
        {
            // Poses a segmented body procedurally from dt, the time since its last run. It works
            // out knock phase, vehicle push, speed and turn, and death progress. The root is
            // placed next, and the pivot offset, roll and pitch come from terrain, gait, fight,
            // lunge, limp and fall. Each leg is solved to a ground target and splayed or settled
            // when on its side, and head, neck and tail come last.
            AnimalModel m = b.M;
            AnimalDef def = b.Def;
            GaitStyle gs = b.G;
            Transform root = b.Root.transform;

            var pos = new Vector3(a.X, a.Y, a.Z);
            bool dead = a.Dead;

            // A struck animal rolls, comes up over a few seconds, and goes on less sure for a while.
            Knock k = default;
            bool knocked = !dead && _knocks.TryGetValue(a.Id, out k)
                && Time.time - k.At < k.Lie + k.Up + k.Limp + 0.5f;
            float tk = knocked ? Time.time - k.At : 0f;
            bool rising = knocked && tk >= k.Lie && tk < k.Lie + k.Up;
            float limp = 0f;
            if (knocked && tk >= k.Lie + k.Up)
            {
                limp = (0.55f + 0.45f * k.Sev) * Mathf.Pow(1f
                    - Mathf.Clamp01((tk - k.Lie - k.Up) / Mathf.Max(0.1f, k.Limp)), 0.8f);
            }
            else if (!dead && !knocked && a.Limping)
            {
                limp = 0.45f;
            }

            // The body counts as lying for vehicle push-off once it is dead, rising or a third of
            // the way fallen.
            pos = OutOfVehicles(b, a, pos, dead || rising || b.Death > 0.3f, dt);

            if (b.HasPos && dt > 0.0001f && !dead)
            {
                float s = new Vector2(pos.x - b.LastPos.x, pos.z - b.LastPos.z).magnitude / dt;
                b.Speed = Mathf.Lerp(b.Speed, Mathf.Min(s, def.RunSpeed * 1.3f),
                    1f - Mathf.Exp(-dt * 6f));
                float ders = Mathf.DeltaAngle(b.LastYaw, a.Yaw) / dt;
                b.Turn = Mathf.Lerp(b.Turn, Mathf.Clamp(ders, -200f, 200f), 1f - Mathf.Exp(-dt * 5f));
            }
            else if (!b.HasPos)
            {
                b.Speed = 0f;
                b.Turn = 0f;
            }
            if (dead && !b.WasDead)
            {
                b.WasDead = true;
                // Carried a little further by the speed it died at.
                b.DeathSlide = Mathf.Min(b.Speed * 0.1f, 0.5f);
            }
            if (!dead)
            {
                b.WasDead = false;
            }
            b.LastPos = pos;
            b.LastYaw = a.Yaw;
            b.HasPos = true;

            // Up to 50 seconds of offset per animal keeps idle, graze and breathing motions out of
            // step between animals.
            float tt = Time.time + b.Seed * 50f;

            bool fell = !dead && (a.Knocked || knocked && tk < k.Lie);
            if (knocked && tk < k.Lie)
            {
                b.DeathSide = k.Side;
                // A kick of the legs now and then while it lies.
                float phase = (tk - 0.6f) / 0.85f;
                if (tk > 0.6f && Mathf.Floor(phase) != Mathf.Floor(phase - dt / 0.85f))
                {
                    b.Twitch = 0.7f + 0.3f * k.Sev;
                }
            }

            // Rising holds the fall at 0.72 and Rise drives the pose; once the limp starts the
            // fall is cleared at once.
            if (rising)
            {
                b.Death = 0.72f;
            }
            else if (knocked && tk >= k.Lie + k.Up)
            {
                b.Death = 0f;
            }
            else
            {
                // A dead body falls fully in about 1.6 seconds; a knocked one falls to 0.72 at
                // 1.25 per second and recovers at 0.6 per second.
                b.Death = dead
                    ? Mathf.Min(1f, b.Death + dt * 0.62f)
                    : fell
                        ? Mathf.Min(0.72f, b.Death + dt * 1.25f)
                        : Mathf.Max(0f, b.Death - dt * 0.6f);
            }
            bool collapsed = dead || b.Death > 0f;

            b.Flinch = Mathf.Max(0f, b.Flinch - dt * 2.5f);
            b.Twitch = Mathf.Max(0f, b.Twitch - dt * 3f);
            b.Lunge = Mathf.Max(0f, b.Lunge - dt * 1.5f);
            // Fight eases toward 1 at 3 per second while attacking or while chasing at under 1
            // m/s, and drives the crouch and head drop.
            b.Fight = Mathf.MoveTowards(b.Fight,
                !dead && (a.State == AnimalState.Attack
                    || (a.State == AnimalState.Chase && b.Speed < 1f)) ? 1f : 0f,
                dt * 3f);

            // The fall: the legs buckle first, then the body topples onto its side and settles.
            float p = b.Death;
            // Over the fall p: the legs buckle from 0 to 0.2 and straighten again by 0.55, the
            // body topples from 0.1 to 0.42, and it settles from 0.38 to 1. At p 0.72 buckle is 0,
            // topple 1 and settle about 0.57.
            float buckle = collapsed ? Sm(0f, 0.2f, p) * (1f - Sm(0.3f, 0.55f, p)) : 0f;
            float topple = collapsed ? Ease.InQuad(Mathf.Clamp01((p - 0.1f) / 0.32f)) : 0f;
            float settle = collapsed ? Sm(0.38f, 1f, p) : 0f;
            float bounce = collapsed && p > 0.42f && p < 0.7f
                ? Mathf.Sin((p - 0.42f) / 0.28f * Mathf.PI) * 0.05f : 0f;
            float frontLow = 0f, hindLow = 0f, wobble = 0f;
            // While rising, Rise replaces the fall curves: side sets topple, settle follows at
            // 60%, and the stumble reuses the buckle pose.
            if (rising)
            {
                Rise(in k, tk, out float side, out frontLow, out hindLow, out float stumble, out wobble);
                topple = side;
                settle = side * 0.6f;
                buckle = stumble;
                bounce = 0f;
            }

            // Lying, the body follows the slope.
            Quaternion dir = Quaternion.Euler(0f, a.Yaw, 0f);
            HeightField field = _client.Field;
            if (topple > 0f)
            {
                float span = 0.6f;
                var n = new Vector3(field.Sample(pos.x - span, pos.z) - field.Sample(pos.x + span, pos.z),
                    2f * span, field.Sample(pos.x, pos.z - span) - field.Sample(pos.x, pos.z + span)).normalized;
                // The slope tilt comes in with topple, so only a body on its side follows the
                // ground's slant.
                dir = Quaternion.Slerp(dir, Quaternion.FromToRotation(Vector3.up, n) * dir, topple);
            }
            Vector3 slide = dir * Vector3.forward * (b.DeathSlide * Ease.OutCubic(Mathf.Clamp01(p / 0.5f)));
            Vector3 rootPos = pos + slide;
            if (collapsed)
            {
                rootPos.y = field.Sample(rootPos.x, rootPos.z);
            }
            root.SetPositionAndRotation(rootPos, dir);

            // --- Gait + body sway ---

            // Stride rate rises with speed and falls with leg length.
            float legLen = m.FrontUpper + m.FrontMid + m.FrontLower;
            float speed = collapsed ? 0f : b.Speed / b.Scale;
            // Stride rate in cycles per second: speed 2 with legs 0.9 long and Freq 1 gives 0.55 +
            // 0.66 = 1.21.
            float stride = Mathf.Min(0.55f + 0.33f * speed, 2.8f) * Mathf.Sqrt(0.9f / legLen) * gs.Freq;
            stride = Mathf.Min(stride, 3.6f);

            // Gait band from the moving body speed, eased so a boundary crossing does not snap.
            float want = speed < def.WalkSpeed * 1.5f ? 0f
                : speed < (def.TrotSpeed + Mathf.Min(def.RunSpeed, def.TiredSpeed)) * 0.5f ? 1f : 2f;
            b.Gait = Mathf.MoveTowards(b.Gait, want, dt * 2.2f);

            // Gait motion comes in fully by half a metre per second of scaled speed.
            float bs = Mathf.Clamp01(speed / 0.5f);
            if (speed > 0.05f)
            {
                b.Phase += stride * dt;
            }
            else
            {
                // Stopped: settle to the nearest neat stand.
                b.Phase = Mathf.MoveTowards(b.Phase, Mathf.Round(b.Phase), dt * 0.8f);
            }
            // Taking off a whole number keeps float precision without changing the fraction that
            // places each leg.
            if (b.Phase > 1000f)
            {
                b.Phase -= 1000f;
            }
            // Distance per stride cycle; at speed 2 and 1.21 cycles per second it is 1.65, and
            // with duty 0.64 each foot moves 0.53 either side of its hip.
            float stepD = speed > 0.05f ? speed / stride : 0f;
            // Duty, the share of the cycle a foot is on the ground, blends walk to trot for band
            // values under 1 and trot to run above.
            float duty = b.Gait < 1f
                ? Mathf.Lerp(gs.DutyWalk, gs.DutyTrot, b.Gait)
                : Mathf.Lerp(gs.DutyTrot, gs.DutyRun, b.Gait - 1f);
            float runB = Mathf.Clamp01(b.Gait - 1f);
            float walkB = Mathf.Clamp01(1f - b.Gait);
            float wph = b.Phase * Mathf.PI * 2f;
            // Climb is 1 upright and 0 fully on its side; every gait and steering motion is
            // multiplied by it.
            float climb = 1f - topple;
            Vector3 fwd = root.forward;
            float bodyScale = b.Scale;
            Vector3 ffW = rootPos + fwd * (m.FrontHip.z * bodyScale);
            Vector3 hfW = rootPos + fwd * (m.HindHip.z * bodyScale);
            float fh = field.Sample(ffW.x, ffW.z);
            float hh = field.Sample(hfW.x, hfW.z);
            // Pitch comes from ground heights under the front and hind hips, limited to ±28
            // degrees and faded out as the body topples.
            float pitch = -Mathf.Atan2(fh - hh, (m.FrontHip.z - m.HindHip.z) * bodyScale) * Mathf.Rad2Deg;
            pitch = Mathf.Clamp(pitch, -28f, 28f) * climb;
            // The pivot height follows the average ground under the hips, in unscaled units, so
            // the body rides the terrain between the two.
            float gsL = ((fh + hh) * 0.5f - rootPos.y) / bodyScale;

            float swayAmp = Mathf.Lerp(0.012f, 0.026f, Mathf.Clamp01(b.Gait)) * gs.Bob;
            // The body bobs twice per stride, and at a run it also rises once per stride with the
            // style's Float.
            float swayY = bs * (swayAmp * Mathf.Cos(wph * 2f) + runB * gs.Float * Mathf.Sin(wph));
            float lean = runB * bs * gs.Flex * 0.5f * Mathf.Sin(wph + 0.6f);
            float breathe = dead ? 0f : Mathf.Sin(tt * 1.7f) * 0.004f;
            float poseL = LungeCurve(1f - b.Lunge);
            float flinch = b.Flinch > 0f ? Ease.Wobble(1f - b.Flinch, 2f) : 0f;
            float twitch = b.Twitch > 0f ? Ease.Wobble(1f - b.Twitch, 3f) : 0f;

            // A bear rears on its lunge, a wolf leaps forward, a boar drops its head.
            float braceL = poseL * (a.Kind == AnimalKind.Bear ? 22f : a.Kind == AnimalKind.Wolf ? 16f : a.Kind == AnimalKind.Boar ? -4f : 0f);
            float extend = poseL * (a.Kind == AnimalKind.Wolf ? 0.38f : a.Kind == AnimalKind.Boar ? 0.3f : 0.2f);

            // Crouches for a fight.
            float crouch = legLen * (0.04f + 0.06f * b.Fight + gs.Crouch * runB);
            float sh = (m.FrontHip.y + m.HindHip.y) * 0.5f;
            // At full topple the body rolls 84 degrees toward DeathSide; a flinch adds up to 7
            // degrees toward FlinchSide.
            float rollSign = b.DeathSide * 84f * topple + flinch * 7f * b.FlinchSide;
            float camber = gs.Roll * bs * Mathf.Sin(wph + gs.Walk[0] * Mathf.PI * 2f) * climb;
            float sideRad = rollSign * Mathf.Deg2Rad;
            var local = new Vector3(0f, gsL * climb + swayY * climb + breathe - crouch * climb + poseL * 0.05f, extend);
            local.y -= buckle * legLen * 0.18f;
            // Rolling by the side angle would swing the hip centre sideways and down. These terms
            // shift it back over the same spot and raise it toward half the body width, so the
            // flank rests on the ground.
            if (topple > 0f)
            {
                float halfWidth = def.Width * 0.5f + 0.01f;
                // Rolled onto its side, the body rests on its flank instead of its legs.
                local.x += sh * Mathf.Sin(sideRad);
                local.y += Mathf.Lerp(sh, halfWidth, topple) - sh * Mathf.Cos(sideRad) + bounce * topple;
            }
            // With legs folded during a rise the body sinks by the amount its hips stand above 32%
            // of its height.
            float under = Mathf.Max(0f, sh - def.Height * 0.32f);
            local.y -= (frontLow + hindLow) * 0.5f * under * climb;
            // A limp dips the body while the lame leg carries weight.
            float lift = 0f;
            // The lame leg is a hind leg, right for positive DeathSide and left otherwise.
            int limpLeg = b.DeathSide > 0f ? 3 : 2;
            if (limp > 0f && bs > 0f)
            {
                float phs = b.Phase + (b.Gait < 1f ? gs.Walk[limpLeg] : gs.Trot[limpLeg]);
                phs -= Mathf.Floor(phs);
                // During the lame leg's stance the body dips by up to 7% of leg length and rolls
                // up to 6 degrees toward that leg.
                lift = phs < duty ? Mathf.Sin(phs / duty * Mathf.PI) * limp * bs : 0f;
                local.y -= lift * legLen * 0.07f;
            }
            b.Pivot.localPosition = local;
            b.Pivot.localScale = Vector3.one * (dead ? Mathf.Lerp(0.8f, 1f, a.Health) : 1f);

            // Pivot pitch adds terrain pitch, the run lean, the lunge brace and a fight dip. It
            // also adds buckle and twitch, and a tilt from the front and hind legs folding by
            // different amounts while rising.
            float pivotX = (pitch + lean - braceL + b.Fight * 4f) * climb + buckle * 14f + twitch * 2f
                + Mathf.Atan2((frontLow - hindLow) * under, m.FrontHip.z - m.HindHip.z) * Mathf.Rad2Deg * climb;
            b.Pivot.localRotation = Quaternion.Euler(pivotX, 0f,
                rollSign + wobble * 9f + lift * 6f * (limpLeg == 3 ? 1f : -1f));

            float flex = gs.Flex * runB * bs * Mathf.Sin(wph + 1.2f) * climb;
            // Turning at 100 degrees per second gives 5 degrees, at most ±10. The chest turns into
            // the turn and the haunch 60% the other way, so the body bends.
            float turn = Mathf.Clamp(b.Turn * 0.05f, -10f, 10f) * climb;
            float throat = settle * 4f * b.DeathSide;
            b.Chest.localRotation = Quaternion.Euler(-flex * 0.6f + buckle * 8f, turn,
                camber + throat);
            b.Haunch.localRotation = Quaternion.Euler(flex * 0.4f, -turn * 0.6f, -camber * 0.4f - throat * 0.5f);

            // The wolf stands 0.03 above the ground, the bear 0.06 and other kinds 0.065, in
            // unscaled units.
            float gap = a.Kind == AnimalKind.Wolf ? 0.03f : a.Kind == AnimalKind.Bear ? 0.06f : 0.065f;
            // Leg phase offsets blend from the current band's table toward the next band's, the
            // short way round the cycle.
            float[] stance = b.Gait < 1f ? gs.Walk : gs.Trot;
            float[] next = b.Gait < 1f ? gs.Trot : gs.Run;
            float paceW = b.Gait < 1f ? b.Gait : b.Gait - 1f;
            for (var i = 0; i < 4; i++)
            {
                bool front = i < 2;
                float upper = front ? m.FrontUpper : m.HindUpper;
                float middle = front ? m.FrontMid : m.HindMid;
                float lower = front ? m.FrontLower : m.HindLower;
                float dirZ = front ? -1f : 1f;
                Transform hip = front ? b.Chest : b.Haunch;

                float a1 = 0f, a2 = 0f, a3 = 0f;

                if (climb > 0f)
                {
                    float ph = b.Phase + Circ(stance[i], next[i], paceW);
                    ph -= Mathf.Floor(ph);
                    float stroke = stepD * duty * 0.5f;
                    float footZ;
                    float footY = 0f;
                    float fetlock = gs.FetlockStand;
                    // The foot moves from +stroke to -stroke relative to the hip while the body
                    // moves the same distance forward, so it stays put on the ground.
                    if (ph < duty)
                    {
                        // Stance: the foot stays put while the body passes over it.
                        footZ = Mathf.Lerp(stroke, -stroke, ph / duty);
                    }
                    else
                    {
                        // Swing: lifted and carried forward, the fetlock folding.
                        float swing = (ph - duty) / (1f - duty);
                        // In swing the foot returns forward on an eased curve and rises on a half
                        // sine. Its height scales from 0.6 at walk to 1.2 at run, and the fetlock
                        // folds to the swing angle at mid-arc.
                        footZ = Mathf.Lerp(-stroke, stroke, Ease.InOutSine(swing));
                        float arc = Mathf.Sin(swing * Mathf.PI);
                        footY = arc * m.Lift * gs.Lift * Mathf.Lerp(0.6f, 1.2f, Mathf.Clamp01(b.Gait * 0.5f)) * bs;
                        fetlock = Mathf.Lerp(gs.FetlockStand, front ? gs.FetlockFrontSwing : gs.FetlockHindSwing,
                            arc * bs * Mathf.Lerp(0.6f, 1f, Mathf.Clamp01(b.Gait)));
                    }
                    // On a lunge the front feet lift, more for a bear as it rears, reach forward,
                    // and bend their fetlocks up to 40 degrees.
                    if (front && poseL > 0f)
                    {
                        footY += poseL * (a.Kind == AnimalKind.Bear ? 0.45f : 0.22f);
                        footZ += poseL * 0.25f;
                        fetlock += poseL * 40f;
                    }
                    if (front && buckle > 0f)
                    {
                        fetlock += buckle * 70f;
                        footY += buckle * 0.1f;
                    }
                    if (i == limpLeg && limp > 0f)
                    {
                        // At full limp the lame leg takes half the stride and 40% of the lift.
                        footZ *= 1f - 0.5f * limp;
                        footY *= 1f - 0.6f * limp;
                    }
                    // The foot target starts at the hip dropped to the root's ground plane, drawn
                    // in by 8%, and moved along the stride; front feet creep forward and hind feet
                    // back as the band rises.
                    Vector3 hipW = hip.TransformPoint(b.HipPos[i]);
                    Vector3 footL = root.InverseTransformPoint(hipW);
                    footL.x *= 0.92f;
                    footL.y = 0f;
                    footL.z += footZ + (front ? 0.02f : -0.02f) * b.Gait;
                    Vector3 footW = root.TransformPoint(footL);
                    // The target's height is the terrain under it plus clearance and lift, scaled
                    // to the body.
                    footW.y = field.Sample(footW.x, footW.z) + (gap + footY) * bodyScale;
                    // The target is taken into the hip bone's space and measured from that leg's
                    // joint, the frame SolveLeg3 works in.
                    SolveLeg3(hip.InverseTransformPoint(footW) - b.HipPos[i],
                        upper, middle, lower, dirZ, fetlock,
                        out a1, out a2, out a3);
                }

                if (topple > 0f)
                {
                    // On its side the legs splay, each a little differently.
                    float spread = Mathf.Repeat(b.Seed * 7.3f + i * 0.37f, 1f);
                    float da = front ? -(18f + spread * 22f) : 14f + spread * 22f;
                    float dl = -dirZ * (12f + spread * 35f) * (0.6f + 0.4f * settle);
                    float dh = (front ? 20f : -15f) * (0.5f + spread);
                    a1 = Mathf.LerpAngle(a1, da + twitch * 8f * (i % 2 == 0 ? 1 : -1), topple);
                    a2 = Mathf.LerpAngle(a2, dl, topple);
                    a3 = Mathf.LerpAngle(a3, dh, topple);
                }

                b.Hip[i].localRotation = Quaternion.Euler(a1, 0f, 0f);
                b.Knee[i].localRotation = Quaternion.Euler(a2, 0f, 0f);
                b.Ankle[i].localRotation = Quaternion.Euler(a3, 0f, 0f);

                if (topple > 0f)
                {
                    // A leg on the upper side of the body settles higher than one underneath.
                    SettleLeg(b, i, lower, topple, (i % 2 == 0 ? -1f : 1f) * b.DeathSide);
                }
            }

            // Head carriage: wary animals watch the viewer, idle ones look about, grazers lower
            // the head.
            bool alert = !dead && (a.State == AnimalState.Alert || a.State == AnimalState.Chase
                || a.State == AnimalState.Attack);
            // Grazing pauses on the same 18 second sine as the imported path; the head lowers at
            // 0.9 per second and lifts at 2.2.
            bool grazing = a.State == AnimalState.Graze && Mathf.Sin(tt * 0.35f) > -0.55f;
            b.Graze = Mathf.MoveTowards(b.Graze, grazing && !dead ? 1f : 0f, dt * (grazing ? 0.9f : 2.2f));
            float lookYaw = 0f, lookPitch = 0f;
            if (alert)
            {
                // A wary animal turns toward the camera position, up to 55 degrees, and an alert
                // one also lowers its head 14 degrees.
                var toT = root.InverseTransformPoint(eye);
                lookYaw = Mathf.Clamp(Mathf.Atan2(toT.x, toT.z) * Mathf.Rad2Deg, -55f, 55f);
                lookPitch = a.State == AnimalState.Alert ? -14f : 0f;
            }
            else if (a.State == AnimalState.Idle && !dead)
            {
                // An idle animal looks about with two slow sines, up to 36 degrees to each side.
                lookYaw = Mathf.Sin(tt * 0.31f) * 28f + Mathf.Sin(tt * 0.87f) * 8f;
                lookPitch = Mathf.Sin(tt * 0.23f) * 6f;
            }
            b.LookYaw = Mathf.Lerp(b.LookYaw, lookYaw, 1f - Mathf.Exp(-dt * 4f));
            b.LookPitch = Mathf.Lerp(b.LookPitch, lookPitch, 1f - Mathf.Exp(-dt * 4f));

            // The head shakes slightly once grazing is nearly full.
            float shake = b.Graze > 0.9f ? Mathf.Sin(tt * 9f) * 2f : 0f;
            // The head nods twice per stride at a walk and once at a run.
            float nod = bs * (walkB * gs.Nod * Mathf.Cos(wph * 2f)
                + runB * (a.Kind == AnimalKind.Deer ? 5f : 8f) * Mathf.Sin(wph + 2f));
            float noseUp = runB * bs * (a.Kind == AnimalKind.Deer ? 3f : a.Kind == AnimalKind.Wolf ? 14f : 8f);

            // The head offsets the body's pitch and spine flex by HeadLevel; with 0.8 the wolf's
            // head cancels 80% of it, and other styles leave it at 0.
            float level = -(pivotX + flex) * gs.HeadLevel * climb;
            float brace = a.Kind == AnimalKind.Bear ? Mathf.Sin(wph) * 5f * bs : 0f;
            float reach = 0f;
            if (poseL > 0f)
            {
                // A boar drops its head through the strike and tosses it up while Lunge is still
                // above 0.6; a wolf dips 28 degrees and other kinds 20.
                reach = a.Kind == AnimalKind.Boar ? -35f * poseL + 15f * (1f - poseL) * (b.Lunge > 0.6f ? 1f : 0f)
                    : a.Kind == AnimalKind.Wolf ? -28f * poseL : -20f * poseL;
            }

            // As the body settles on its side the neck bends toward the ground side.
            float hingeBias = -b.DeathSide * 28f * settle;

            // Living motions are scaled by climb. Topple, buckle and the settle bend are added
            // outside it, so they still show when the body is down.
            b.Neck.localRotation = Quaternion.Euler(
                (m.NeckPitch + b.Fight * 16f + b.Graze * m.GrazePitch
                    + b.LookPitch * 0.6f + noseUp + nod + level + reach * 0.5f - flinch * 10f) * climb
                    - 12f * topple + buckle * 25f,
                (b.LookYaw * 0.55f + turn * 0.8f + brace) * climb + hingeBias,
                0f);
            b.Head.localRotation = Quaternion.Euler(
                (m.HeadPitch - b.Fight * 14f - b.Graze * m.GrazePitch * 0.25f + b.LookPitch * 0.4f + shake + reach * 0.6f - nod * 0.4f) * climb
                    + twitch * 6f + 10f * topple,
                b.LookYaw * 0.45f * climb + hingeBias * 0.5f,
                flinch * 8f);

            // Tail up: a deer flags when alarmed, a wolf when hunting, a boar when running.
            float tailLift = 0f;
            if (a.Kind == AnimalKind.Deer && (a.State == AnimalState.Flee || a.State == AnimalState.Alert))
            {
                tailLift = -75f;
            }
            else if (a.Kind == AnimalKind.Wolf && (a.State == AnimalState.Chase || a.State == AnimalState.Attack))
            {
                tailLift = -30f + runB * 15f;
            }
            else if (a.Kind == AnimalKind.Boar && speed > def.TrotSpeed)
            {
                tailLift = -60f;
            }
            // A dead animal's tail drops to 25 degrees; the lift eases at 5 per second.
            b.TailLift = Mathf.Lerp(b.TailLift, dead ? 25f : tailLift, 1f - Mathf.Exp(-dt * 5f));

            // The tail wags faster and wider with speed: at 2 m/s it swings 11 degrees at about
            // 3.4 radians per second.
            float tailWag = dead ? 0f : Mathf.Sin(tt * (2.2f + speed * 0.6f)) * (8f + speed * 1.5f);
            b.Tail.localRotation = Quaternion.Euler(
                m.TailPitch + b.TailLift + Mathf.Sin(wph * 2f) * 6f * bs,
                tailWag - turn, 0f);
        }

        /// <summary>
        /// For a body lying on its side: swing the leg about the body's long axis so its foot
        /// rests just above the ground, lower on the underside than the upper.
        /// </summary>
        void SettleLeg(Body b, int i, float l3, float weight, float upSide)
        {
            Transform hip = b.Hip[i];
            Vector3 axis = b.Pivot.forward;
            Vector3 top = hip.position;
            // The foot is the point one lower segment below the ankle, where the leg touches down.
            Vector3 foot = b.Ankle[i].TransformPoint(new Vector3(0f, -l3, 0f));
            Vector3 leg = foot - top;
            // The leg is split along the body's long axis; only the part across it moves when the
            // hip swings about that axis.
            Vector3 along = axis * Vector3.Dot(leg, axis);
            Vector3 across = leg - along;
            float len = across.magnitude;
            if (len < 0.05f)
            {
                return;
            }
            Vector3 side = Vector3.Cross(Vector3.up, axis);
            // A body axis pointing straight up or down has no sideways direction, so the leg is
            // left alone.
            if (side.sqrMagnitude < 0.0001f)
            {
                return;
            }
            side.Normalize();
            Vector3 up = Vector3.Cross(axis, side);
            float sx = Vector3.Dot(across, side);
            float sy = Vector3.Dot(across, up);
            // Drop is the height the foot should reach across the axis: ground plus clearance
            // (0.11 on the upper side, 0.04 below, scaled), minus hip height and the along part.
            // It is divided by up.y to convert vertical to the across frame and held within the
            // leg's across length.
            float drop = Mathf.Clamp((_client.Field.Sample(foot.x, foot.z) + (upSide > 0f ? 0.11f : 0.04f) * b.Scale
                - top.y - along.y) / Mathf.Max(up.y, 0.2f), -len, len);
            float now = Mathf.Atan2(sy, sx);
            float target = Mathf.Asin(drop / len);
            // A foot on the negative side of the axis reaches the same height from the mirrored
            // angle.
            if (sx < 0f)
            {
                target = Mathf.PI - target;
            }
            float swing = Mathf.DeltaAngle(now * Mathf.Rad2Deg, target * Mathf.Rad2Deg);
            // The swing is limited to 70 degrees each way and scaled by how far the body has
            // toppled.
            swing = Mathf.Clamp(swing, -70f, 70f) * weight;
            hip.rotation = Quaternion.AngleAxis(swing, axis) * hip.rotation;
        }

        /// <summary>A lunge over its 0..1 course: a short wind-back, the strike, a hold, and the return.</summary>
        static float LungeCurve(float p)
        {
            // The input is 1 minus Lunge, and Lunge falls at 1.5 per second, so the strike peaks
            // about 0.23 seconds after Attack and the return ends at about 0.67.
            if (p <= 0f || p >= 1f)
            {
                return 0f;
            }
            // From 0 to 0.2 of the course the body winds back to -0.25.
            if (p < 0.2f)
            {
                return -0.25f * Ease.OutQuad(p / 0.2f);
            }
            // From 0.2 to 0.35 it strikes forward to 1, holds until 0.6, then eases back to 0 over
            // the last 0.4.
            if (p < 0.35f)
            {
                return Mathf.Lerp(-0.25f, 1f, Ease.OutQuad((p - 0.2f) / 0.15f));
            }
            if (p < 0.6f)
            {
                return 1f;
            }
            return 1f - Ease.InOutSine((p - 0.6f) / 0.4f);
        }

        /// <summary>
        /// Three-segment leg in the hip's plane: the lowest segment is held at the fetlock angle,
        /// and the two above reach the remaining point by the law of cosines.
        /// </summary>
        static void SolveLeg3(Vector3 foot, float l1, float l2, float l3, float bend, float fetlock,
                              out float hipA, out float kneeA, out float ankleA)
        {
            // The foot is given relative to the hip with the leg at rest along -Y. The ankle is
            // found by stepping back up from the foot along the fetlock angle by the lowest
            // segment's length.
            float f = fetlock * Mathf.Deg2Rad;
            var ankle = new Vector3(0f, foot.y + Mathf.Cos(f) * l3, foot.z + Mathf.Sin(f) * l3);
            float dist = Mathf.Sqrt(ankle.y * ankle.y + ankle.z * ankle.z);
            // Ankle distance is held just inside what the upper two segments can reach, so the
            // acos inputs stay valid.
            dist = Mathf.Clamp(dist, Mathf.Abs(l1 - l2) + 0.01f, (l1 + l2) * 0.999f);
            // This is the angle of the hip-to-ankle line measured from straight down, in degrees.
            float toAnkle = Mathf.Atan2(-ankle.z, -ankle.y) * Mathf.Rad2Deg;
            // By the law of cosines: with both segments 0.3 and distance 0.3 the hip angle and the
            // knee's inner angle are both 60 degrees.
            float atHip = Mathf.Acos(Mathf.Clamp((l1 * l1 + dist * dist - l2 * l2) / (2f * l1 * dist), -1f, 1f)) * Mathf.Rad2Deg;
            float atKnee = Mathf.Acos(Mathf.Clamp((l1 * l1 + l2 * l2 - dist * dist) / (2f * l1 * l2), -1f, 1f)) * Mathf.Rad2Deg;
            // Bend picks the knee direction: -1 for front legs and +1 for hind. The knee turns by
            // 180 minus its inner angle, 120 degrees in that example.
            hipA = toAnkle + bend * atHip;
            kneeA = -bend * (180f - atKnee);
            // Subtracting the angles above it leaves the lowest segment at the fetlock angle
            // measured in the hip's frame.
            ankleA = fetlock - (hipA + kneeA);
        }

        /// <summary>
        /// Clip playback state for one imported body. Current, Second, Blend and Fade are what Play
        /// and PlayBlend ask for and Mix carries out, with W holding the actual weights per clip.
        /// OneShot and OneShotEnd hold a running attack or hit, and Pitch, Roll and Placed carry
        /// the eased ground tilt.
        /// </summary>
        sealed class RealRig
        {
            public RealAnimalModels.Model M;
            public Transform Model;
            public Animation Anim;
            public RealAnimalPose Pose;
            public string Current;
            public string OneShot;
            public float OneShotEnd;
            public bool DeathPlayed;
            public bool GetUpPlayed;
            public float LastGaitSwitch;
            public AnimationState[] States;
            /// <summary>
            /// Weights before normalizing, parallel to States and to the model's clip list.
            /// </summary>
            public float[] W;
            public string Second;
            public float Blend;
            /// <summary>
            /// Gait clips sorted by speed, faster than 0.05 each; empty when the model has none.
            /// </summary>
            public AnimalGaits.Gait[] Gaits;
            public bool HasTrot;
            public float Pitch;
            public float Roll;
            public bool Placed;
            public float CurrentSpeed = 1f;
            public float Fade = 0.25f;
        }

        /// <summary>
        /// Layered on top of an imported model's clips after they are applied: turns the neck
        /// toward a look target or down to graze, and plants the feet on the ground with the
        /// body lifted and tilted to match.
        /// </summary>
        public sealed class RealAnimalPose : MonoBehaviour
        {
            public Transform Root;
            public Transform Pivot;
            public Leg[] Legs;
            public Transform[] Neck;
            public HeightField Field;
            public bool Detail;
            public bool Feet;
            public bool HasLook;
            public Vector3 LookAt;
            public float Graze;
            public float GrazeTilt;
            public float Seed;
            public float LegLength = 0.6f;

            /// <summary>
            /// _ik fades foot placement in and out; _pelvis and _chest are the smoothed heights by
            /// which the hind and front ends drop or rise; _yaw and _pitch are the eased look
            /// angles; _sniff follows Graze.
            /// </summary>
            float _ik;
            float _pelvis;
            float _chest;
            float _yaw;
            float _pitch;
            float _sniff;
            /// <summary>
            /// Every leg and neck bone this component rotates. _orig is each bone's clip pose this
            /// frame, and _written is what this component left on it last frame.
            /// </summary>
            Transform[] _touched;
            Quaternion[] _orig;
            Quaternion[] _written;

            public void Init()
            {
                // The tip bones are not added, so their clip rotations are never touched here.
                var touched = new List<Transform>();
                if (Legs != null)
                {
                    foreach (Leg leg in Legs)
                    {
                        touched.Add(leg.A);
                        touched.Add(leg.B);
                        touched.Add(leg.C);
                    }
                }
                if (Neck != null)
                {
                    touched.AddRange(Neck);
                }
                _touched = touched.ToArray();
                _orig = new Quaternion[_touched.Length];
                _written = new Quaternion[_touched.Length];
                for (int i = 0; i < _touched.Length; i++)
                {
                    _orig[i] = _written[i] = _touched[i].localRotation;
                }
                if (Legs != null && Legs.Length != 0)
                {
                    float total = 0f;
                    foreach (Leg leg in Legs)
                    {
                        // Leg length averages the upper two segments in Root's space, which
                        // removes the root's scale.
                        total += Vector3.Distance(P(leg.A), P(leg.B)) + Vector3.Distance(P(leg.B), P(leg.C));
                    }
                    LegLength = Mathf.Max(0.1f, total / Legs.Length);
                }
            }

            void LateUpdate()
            {
                if (Root == null || _touched == null)
                {
                    return;
                }
                // A long frame is counted as a tenth of a second so easing cannot jump far.
                float dt = Mathf.Min(Time.deltaTime, 0.1f);

                // A bone no clip wrote this frame still holds our last pose: start from the clip's.
                for (int i = 0; i < _touched.Length; i++)
                {
                    Transform t = _touched[i];
                    // Quaternion equality in Unity is approximate, so a bone still holding what
                    // was written here last frame is treated as untouched by the clips; restoring
                    // its clip pose stops offsets from adding up frame after frame.
                    if (t.localRotation == _written[i])
                    {
                        t.localRotation = _orig[i];
                    }
                    _orig[i] = t.localRotation;
                }

                float follow = 1f - Mathf.Exp(-dt * 8f);
                // Foot placement fades in or out over a quarter second.
                _ik = Mathf.MoveTowards(_ik, Detail && Feet && Legs != null ? 1f : 0f, dt * 4f);
                // Far away with placement off, the drop heights are cleared so the body does not
                // pick them up stale when it comes close.
                if (!Detail && _ik <= 0f)
                {
                    _pelvis = _chest = 0f;
                }

                if (Neck != null && Neck.Length != 0)
                {
                    float time = Time.time + Seed * 40f;
                    // Grazing comes in at 1.5 per second and fades the look target out as it
                    // rises.
                    _sniff = Mathf.MoveTowards(_sniff, Graze, dt * 1.5f);
                    float yaw = 0f;
                    float pitch = 0f;
                    if (HasLook && Detail)
                    {
                        Transform head = Neck[Neck.Length - 1];
                        Vector3 to = Root.InverseTransformPoint(LookAt) - P(head);
                        float flat = new Vector2(to.x, to.z).magnitude;
                        yaw = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg;
                        // A target more than 120 degrees to the side or behind is ignored rather
                        // than twisting the neck; otherwise yaw is held to ±65.
                        if (Mathf.Abs(yaw) > 120f)
                        {
                            yaw = 0f;
                        }
                        yaw = Mathf.Clamp(yaw, -65f, 65f);
                        // Pitch uses at least 0.2 m of level distance so a target right overhead
                        // does not flip the head, and is held to 28 degrees down and 22 up.
                        pitch = Mathf.Clamp(-Mathf.Atan2(to.y, Mathf.Max(0.2f, flat)) * Mathf.Rad2Deg, -28f, 22f);
                        float keep = 1f - _sniff;
                        yaw *= keep;
                        pitch *= keep;
                    }
                    float ease = 1f - Mathf.Exp(-dt * 4.5f);
                    _yaw = Mathf.Lerp(_yaw, yaw, ease);
                    _pitch = Mathf.Lerp(_pitch, pitch, ease);
                    float tilt = _sniff * GrazeTilt;
                    float nibble = _sniff * (Mathf.Sin(time * 9.5f) * 2.2f + Mathf.Max(0f, Mathf.Sin(time * 1.7f)) * 5f);
                    float sweep = _sniff * (Mathf.Sin(time * 0.6f) * 14f + Mathf.Sin(time * 2.3f) * 3f);
                    if (Mathf.Abs(_yaw) + Mathf.Abs(_pitch) + tilt > 0.05f)
                    {
                        // Spread along the neck, the head taking its own share.
                        int count = Neck.Length;
                        for (int s = 0; s < count; s++)
                        {
                            bool last = s == count - 1;
                            // The head takes 34% of the look and 15% of the graze tilt, and the
                            // rest is split evenly; with three bones the look shares are 0.33,
                            // 0.33, 0.34 and the tilt shares 0.425, 0.425, 0.15.
                            float share = count == 1 ? 1f : last ? 0.34f : 0.66f / (count - 1);
                            float tiltShare = count == 1 ? 1f : last ? 0.15f : 0.85f / (count - 1);
                            float px = _pitch * share + tilt * tiltShare + (last ? nibble : 0f);
                            float py = (_yaw + sweep) * share;
                            // Angles are given in Root's frame: yaw about its up axis, then pitch
                            // about its right axis.
                            RotateModel(Neck[s], Quaternion.AngleAxis(py, Vector3.up) * Quaternion.AngleAxis(px, Vector3.right));
                        }
                    }
                }

                if (_ik > 0.001f && Field != null && Legs != null)
                {
                    Vector3 origin = Root.position;
                    Vector3 up = Root.up;
                    // A foot may go down by 45% of leg length or up by 30% to reach the ground.
                    float maxDown = LegLength * 0.45f;
                    float maxUp = LegLength * 0.3f;
                    float hindMin = float.MaxValue;
                    float frontMin = float.MaxValue;
                    Vector3 hindSum = Vector3.zero;
                    Vector3 frontSum = Vector3.zero;
                    int hindCount = 0;
                    int frontCount = 0;
                    for (int i = 0; i < Legs.Length; i++)
                    {
                        Leg leg = Legs[i];
                        Vector3 tip = leg.Tip.position;
                        float ground = Field.Sample(tip.x, tip.z);
                        // Height of the root's own ground plane under this foot.
                        float plane = up.y > 0.2f ? origin.y - (up.x * (tip.x - origin.x) + up.z * (tip.z - origin.z)) / up.y : origin.y;
                        float delta = Mathf.Clamp(ground - plane, -maxDown, maxUp);
                        // Each foot's offset eases at 14 per second.
                        leg.Delta = Mathf.Lerp(leg.Delta, delta, 1f - Mathf.Exp(-dt * 14f));
                        if (leg.Front)
                        {
                            // Each end drops to its lowest foot, so the legs at that end reach
                            // down instead of overstretching.
                            frontMin = Mathf.Min(frontMin, leg.Delta);
                            frontSum += P(leg.A);
                            frontCount++;
                        }
                        else
                        {
                            hindMin = Mathf.Min(hindMin, leg.Delta);
                            hindSum += P(leg.A);
                            hindCount++;
                        }
                    }
                    if (hindCount == 0)
                    {
                        hindMin = 0f;
                    }
                    if (frontCount == 0)
                    {
                        frontMin = 0f;
                    }
                    _pelvis = Mathf.Lerp(_pelvis, hindMin, follow);
                    _chest = Mathf.Lerp(_chest, frontMin, follow);

                    // Targets are taken from the clip pose before the pivot moves, so the legs
                    // below are solved from the moved hips to where the clips put the feet,
                    // shifted by the ground.
                    var targets = new Vector3[Legs.Length];
                    Vector3 upLocal = Root.InverseTransformVector(Vector3.up);
                    for (int i = 0; i < Legs.Length; i++)
                    {
                        // Each target is the clip's ankle bone moved along world up by its foot's
                        // offset, scaled by how far placement has faded in.
                        targets[i] = P(Legs[i].C) + upLocal * (Legs[i].Delta * _ik);
                    }

                    // The body drops to its lower end and tilts between the hips and shoulders.
                    float spanZ = hindCount > 0 && frontCount > 0
                        ? Mathf.Max(0.2f, Mathf.Abs((frontSum / frontCount).z - (hindSum / hindCount).z))
                        : 1f;
                    float scaleY = Mathf.Max(0.01f, Root.lossyScale.y);
                    float lift = (_pelvis + _chest) * 0.5f * _ik;
                    // Lift and tilt come in world units and are divided by the root's height scale
                    // into Pivot's units. With pelvis -0.1, chest 0.05, scale 1 and span 1, the
                    // body drops 0.025 and tilts about -8.5 degrees.
                    float tiltDeg = Mathf.Atan2((_pelvis - _chest) * _ik / scaleY, spanZ) * Mathf.Rad2Deg;
                    if (Pivot != null)
                    {
                        // These add onto the offset and tilt AnimateReal wrote to Pivot.
                        Pivot.localPosition += Vector3.up * (lift / scaleY);
                        Pivot.localRotation = Quaternion.Euler(tiltDeg, 0f, 0f) * Pivot.localRotation;
                    }
                    for (int i = 0; i < Legs.Length; i++)
                    {
                        Solve(Legs[i], targets[i]);
                    }
                }

                for (int i = 0; i < _touched.Length; i++)
                {
                    // What was written is recorded so next frame can tell which bones the clips
                    // overwrote.
                    _written[i] = _touched[i].localRotation;
                }
            }

            /// <summary>
            /// A point in Root's space, which removes the root's position, rotation and scale.
            /// </summary>
            Vector3 P(Transform t) => Root.InverseTransformPoint(t.position);

            Quaternion ModelRot(Transform t)
            {
                // This composes the local rotations from the bone up to Root, not including Root,
                // giving the bone's orientation in Root's frame.
                Quaternion q = Quaternion.identity;
                for (; t != null && t != Root; t = t.parent)
                {
                    q = t.localRotation * q;
                }
                return q;
            }

            /// <summary>Apply a rotation given in the root's frame to a bone.</summary>
            void RotateModel(Transform t, Quaternion r)
            {
                Quaternion parent = ModelRot(t.parent);
                // Conjugating by the parent's Root-frame rotation applies r in Root's frame: the
                // bone's new Root-frame rotation is r times its old one.
                t.localRotation = Quaternion.Inverse(parent) * r * parent * t.localRotation;
            }

            /// <summary>Two-bone IK to the target, keeping the lowest bone's orientation.</summary>
            void Solve(Leg l, Vector3 target)
            {
                // The lowest bone's Root-frame orientation is saved and restored at the end, so
                // the foot keeps the clip's angle while the leg above bends.
                Quaternion keep = ModelRot(l.C);
                Vector3 a = P(l.A);
                Vector3 b = P(l.B);
                Vector3 c = P(l.C);
                float upper = (b - a).magnitude;
                float lower = (c - b).magnitude;
                if (upper < 0.0001f || lower < 0.0001f)
                {
                    return;
                }
                // Reach is held between 5% and 99.8% of the full leg so the two-bone solution
                // exists.
                float reach = Mathf.Clamp((target - a).magnitude, 0.05f * (upper + lower), 0.998f * (upper + lower));
                Vector3 axis = Vector3.Cross(c - a, b - a);
                // A straight leg gives no bend plane, so the body's side axis is used, in opposite
                // directions for front and hind legs.
                if (axis.sqrMagnitude < 1e-8f)
                {
                    axis = l.Front ? Vector3.left : Vector3.right;
                }
                axis.Normalize();
                float hipNow = Angle(c - a, b - a);
                float kneeNow = Angle(a - b, c - b);
                // Law of cosines: with both bones 0.3 and reach 0.3 the hip and knee angles are
                // both 60 degrees.
                float hipWant = Mathf.Acos(Mathf.Clamp((lower * lower - upper * upper - reach * reach) / (-2f * upper * reach), -1f, 1f));
                float kneeWant = Mathf.Acos(Mathf.Clamp((reach * reach - upper * upper - lower * lower) / (-2f * upper * lower), -1f, 1f));
                // The hip and knee are turned by the difference from their present angles, and
                // then the whole chain is swung so the ankle lands on the target.
                RotateModel(l.A, Quaternion.AngleAxis((hipWant - hipNow) * Mathf.Rad2Deg, axis));
                RotateModel(l.B, Quaternion.AngleAxis((kneeWant - kneeNow) * Mathf.Rad2Deg, axis));
                a = P(l.A);
                c = P(l.C);
                RotateModel(l.A, Quaternion.FromToRotation(c - a, target - a));
                l.C.localRotation = Quaternion.Inverse(ModelRot(l.C.parent)) * keep;
            }

            static float Angle(Vector3 u, Vector3 v) =>
                Mathf.Acos(Mathf.Clamp(Vector3.Dot(u.normalized, v.normalized), -1f, 1f));

            public sealed class Leg
            {
                public Transform A;
                public Transform B;
                public Transform C;
                public Transform Tip;
                public bool Front;
                /// <summary>
                /// Delta is the foot's eased ground offset from the root's plane, clamped to the
                /// reach limits set in LateUpdate.
                /// </summary>
                public float Delta;
            }
        }

        /// <summary>
        /// Per-animal state shared by both animation paths; a non-null Real selects the imported
        /// path. M, Chest, Haunch, Neck, Head, Tail and the leg arrays belong to segmented bodies
        /// only.
        /// </summary>
        sealed class Body
        {
            public int Id;
            public AnimalKind Kind;
            public bool Male;
            public AnimalModel M;
            public AnimalDef Def;
            public GaitStyle G;
            public GameObject Root;
            public Transform Pivot;
            public Transform Chest;
            public Transform Haunch;
            public Transform Neck;
            public Transform Head;
            public Transform Tail;
            public Vector3 LastPos;
            public bool HasPos;
            public float LastYaw;
            public float Speed;
            /// <summary>
            /// Stride cycle position; its fraction sets where each leg is in its stride.
            /// </summary>
            public float Phase;
            /// <summary>
            /// Fall progress from 0 standing to 1 fully dead on its side; 0.72 is the pose of a
            /// knocked but living animal.
            /// </summary>
            public float Death;
            public float Flinch;
            public float FlinchSide;
            public float Lunge;
            public float Graze;
            public float LookYaw;
            public float LookPitch;
            public float Seed;
            public float Scale;
            public float TailLift;
            /// <summary>
            /// Gait band from 0 walk through 1 trot to 2 run, eased between bands.
            /// </summary>
            public float Gait;
            public float Twitch;
            public float Fight;
            public float Turn;
            public Renderer R;
            /// <summary>
            /// Time since the last full animation, added up by Update between runs.
            /// </summary>
            public float AnimAccum;
            public float DeathSlide;
            public bool WasDead;
            /// <summary>
            /// Horizontal push away from vehicles, capped at 3 m and decaying when no longer
            /// pressed.
            /// </summary>
            public Vector3 PushOff;
            public bool Rising;
            public RealRig Real;
            public readonly Transform[] Hip = new Transform[4];
            public readonly Transform[] Knee = new Transform[4];
            public readonly Transform[] Ankle = new Transform[4];
            public readonly Vector3[] HipPos = new Vector3[4];
            /// <summary>
            /// Which side the body falls onto, 1 or -1; for a segmented body a knock replaces it
            /// with the side of the blow, and it also picks the lame hind leg.
            /// </summary>
            public float DeathSide = 1f;
        }

        /// <summary>
        /// Per-kind gait settings for the segmented rig. Duty values are the share of the cycle a
        /// foot is on the ground. Freq scales stride rate, Lift foot height, Bob body bounce, Flex
        /// spine bend and Nod head nod. Fetlock angles are in degrees, and Roll, HeadLevel, Crouch
        /// and Float are 0 unless a style sets them.
        /// </summary>
        sealed class GaitStyle
        {
            // Per-leg phase offsets, [0]=FL [1]=FR [2]=BL [3]=BR.
            public float[] Walk;
            public float[] Trot;
            public float[] Run;
            public float Roll;
            public float HeadLevel;
            public float Crouch;
            public float Float;
            public float DutyWalk = 0.64f;
            public float DutyTrot = 0.46f;
            public float DutyRun = 0.34f;
            public float Freq = 1f;
            public float Lift = 1f;
            public float Bob = 1f;
            public float Flex = 6f;
            public float Nod = 3f;
            public float FetlockStand = -20f;
            public float FetlockFrontSwing = 70f;
            public float FetlockHindSwing = 40f;
        }

        /// <summary>
        /// One knock from the server: At is the client time it arrived, Lie, Up and Limp are
        /// seconds spent lying, rising and limping, Sev is severity from 0 to 1, and Side is the
        /// fall side.
        /// </summary>
        struct Knock
        {
            public float At;
            public float Lie;
            public float Up;
            public float Limp;
            public float Sev;
            public float Side;
        }
    }
}
