// Stand-in for the Unity engine (UnityEngine, UnityEngine.Animations): animation components keep their clips
// and states; nothing samples curves (the stand-in's clips have none).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum WrapMode
    {
        Default = 0,
        Loop = 2,
        ClampForever = 8
    }

    public enum AnimationCullingType
    {
        AlwaysAnimate = 0,
        BasedOnRenderers = 1
    }

    public enum AnimatorCullingMode
    {
        AlwaysAnimate = 0
    }

    public enum HumanBodyBones
    {
        Hips = 0,
        LeftUpperLeg = 1,
        RightUpperLeg = 2,
        LeftLowerLeg = 3,
        RightLowerLeg = 4,
        LeftFoot = 5,
        RightFoot = 6,
        Spine = 7,
        Chest = 8,
        Neck = 9,
        Head = 10,
        LeftShoulder = 11,
        RightShoulder = 12,
        LeftUpperArm = 13,
        RightUpperArm = 14,
        LeftLowerArm = 15,
        RightLowerArm = 16,
        LeftHand = 17,
        RightHand = 18,
        LeftToes = 19,
        RightToes = 20,
        LeftThumbProximal = 24,
        LeftThumbIntermediate = 25,
        LeftThumbDistal = 26,
        LeftIndexProximal = 27,
        LeftIndexIntermediate = 28,
        LeftIndexDistal = 29,
        LeftMiddleProximal = 30,
        LeftMiddleIntermediate = 31,
        LeftMiddleDistal = 32,
        LeftRingProximal = 33,
        LeftRingIntermediate = 34,
        LeftRingDistal = 35,
        LeftLittleProximal = 36,
        LeftLittleIntermediate = 37,
        LeftLittleDistal = 38,
        RightThumbProximal = 39,
        RightThumbIntermediate = 40,
        RightThumbDistal = 41,
        RightIndexProximal = 42,
        RightIndexIntermediate = 43,
        RightIndexDistal = 44,
        RightMiddleProximal = 45,
        RightMiddleIntermediate = 46,
        RightMiddleDistal = 47,
        RightRingProximal = 48,
        RightRingIntermediate = 49,
        RightRingDistal = 50,
        RightLittleProximal = 51,
        RightLittleIntermediate = 52,
        RightLittleDistal = 53,
        UpperChest = 54
    }

    public sealed class AnimationClip : Object
    {
        // Length of the curves; the stand-in's clips carry no curves, so it stays 0.
        internal float Length;
    }

    public class RuntimeAnimatorController : Object
    {
    }

    public class Avatar : Object
    {
        // An avatar describes a humanoid only when built from a human description, which nothing does here.
        internal bool IsHuman;
        internal string[] HumanBoneNames = new string[55];
    }

    public sealed class AnimationState : TrackedReference
    {
        internal Animation Owner;
        float _time;

        public AnimationClip clip { get; internal set; }
        public string name { get; set; }
        public bool enabled { get; set; }
        public float weight { get; set; }
        public float speed { get; set; } = 1f;
        public WrapMode wrapMode { get; set; } = WrapMode.Default;

        public float length => clip != null ? clip.Length : 0f;

        public float time
        {
            get => _time;
            set => _time = value;
        }

        public float normalizedTime
        {
            get => length > 0f ? _time / length : 0f;
            set => _time = value * length;
        }

        internal AnimationState CopyFor(Animation owner) => new AnimationState
        {
            Owner = owner, clip = clip, name = name, enabled = enabled, weight = weight, speed = speed, wrapMode = wrapMode, _time = _time
        };
    }

    public sealed class Animation : Behaviour, IEnumerable
    {
        List<AnimationState> _states = new List<AnimationState>();

        public bool playAutomatically { get; set; } = true;
        public AnimationCullingType cullingType { get; set; } = AnimationCullingType.AlwaysAnimate;

        // A copy made by Instantiate starts out sharing the original's states; it takes its own on first use.
        List<AnimationState> States
        {
            get
            {
                for (int i = 0; i < _states.Count; i++)
                    if (_states[i].Owner != this)
                    {
                        var own = new List<AnimationState>(_states.Count);
                        foreach (var s in _states) own.Add(s.CopyFor(this));
                        _states = own;
                        break;
                    }
                return _states;
            }
        }

        public AnimationState this[string name]
        {
            get
            {
                foreach (var s in States) if (s.name == name) return s;
                return null;
            }
        }

        public void AddClip(AnimationClip clip, string newName)
        {
            if (clip == null) throw new ArgumentNullException(nameof(clip));
            var states = States;
            for (int i = 0; i < states.Count; i++)
                if (states[i].name == newName) { states.RemoveAt(i); break; }
            states.Add(new AnimationState { Owner = this, clip = clip, name = newName, wrapMode = WrapMode.Default });
        }

        public AnimationClip GetClip(string name)
        {
            var s = this[name];
            return s != null ? s.clip : null;
        }

        // Stops every state: disabled and rewound.
        public void Stop()
        {
            foreach (var s in States) { s.enabled = false; s.time = 0f; }
        }

        public IEnumerator GetEnumerator() => new List<AnimationState>(States).GetEnumerator();
    }

    public class Animator : Behaviour
    {
        public Avatar avatar { get; set; }
        public AnimatorCullingMode cullingMode { get; set; } = AnimatorCullingMode.AlwaysAnimate;
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public bool applyRootMotion { get; set; }

        // Parameters keep their values; no controller plays here, so none of them moves a bone.
        readonly Dictionary<string, float> _floats = new Dictionary<string, float>();
        readonly Dictionary<string, int> _ints = new Dictionary<string, int>();
        readonly Dictionary<string, bool> _bools = new Dictionary<string, bool>();
        /// <summary>
        /// Any name is stored and read back here. In Unity only the parameters that the assigned
        /// controller defines exist, and setting or getting any other name does nothing beyond
        /// logging a warning, with a get giving the default value.
        /// </summary>
        public void SetFloat(string name, float value) => _floats[name] = value;
        public float GetFloat(string name) => _floats.TryGetValue(name, out var v) ? v : 0f;
        public void SetInteger(string name, int value) => _ints[name] = value;
        public int GetInteger(string name) => _ints.TryGetValue(name, out var v) ? v : 0;
        public void SetBool(string name, bool value) => _bools[name] = value;
        public bool GetBool(string name) => _bools.TryGetValue(name, out var v) && v;
        public void SetTrigger(string name) => _bools[name] = true;
        public void ResetTrigger(string name) => _bools[name] = false;

        public bool isHuman => avatar != null && avatar.IsHuman;

        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            if ((int)humanBoneId < 0 || (int)humanBoneId >= 55) throw new IndexOutOfRangeException("humanBoneId must be between 0 and 55");
            if (!isHuman) return null;
            string bone = avatar.HumanBoneNames[(int)humanBoneId];
            return string.IsNullOrEmpty(bone) ? null : Search(transform, bone);
        }

        static Transform Search(Transform t, string bone)
        {
            if (t.name == bone) return t;
            for (int i = 0; i < t.childCount; i++)
            {
                Transform found = Search(t.GetChild(i), bone);
                if (found != null) return found;
            }
            return null;
        }
    }
}

namespace UnityEngine.Animations
{
    // The namespace holds the engine's animation jobs and constraints; the game only imports it.
    internal static class AnimationsNamespace
    {
    }
}
