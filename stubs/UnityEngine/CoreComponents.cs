// Stand-in for the Unity engine (UnityEngine): Component, Behaviour, MonoBehaviour and the small object kinds.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Component : Object
    {
        GameObject _gameObject;

        public GameObject gameObject
        {
            get { return _gameObject; }
            internal set { _gameObject = value; }
        }

        public Transform transform { get { return (object)_gameObject == null ? null : _gameObject.transform; } }

        public T GetComponent<T>() { return (object)_gameObject == null ? default(T) : _gameObject.FindComponent<T>(); }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            return (object)_gameObject == null ? default(T) : _gameObject.InChildren<T>(includeInactive);
        }

        public T GetComponentInParent<T>() { return (object)_gameObject == null ? default(T) : _gameObject.InParent<T>(); }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return (object)_gameObject == null ? new T[0] : _gameObject.GetComponentsInChildren<T>(includeInactive);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;

        public bool isActiveAndEnabled
        {
            get { return enabled && !_destroyed && (object)gameObject != null && gameObject.activeInHierarchy; }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        // Frame-loop state, kept by EngineHost.
        internal bool _awoken;
        internal bool _started;
        internal bool _onDestroyCalled;
        internal long _seq;
        internal EngineHost.Messages _messages;

        /// <summary>
        /// Only the IEnumerator overload exists here; Unity can also start a coroutine by method
        /// name.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine) { return EngineHost.StartCoroutine(this, routine); }

        public void Invoke(string methodName, float time) { EngineHost.Invoke(this, methodName, time); }
    }

    public class Collider : Component
    {
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Unity calls Awake and OnEnable on a new ScriptableObject, but this stub only runs its
        /// constructor, so neither message is sent.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            return (T)Activator.CreateInstance(typeof(T), true);
        }
    }

    public class TextAsset : Object
    {
        readonly string _text;

        internal TextAsset(string text) { _text = text ?? ""; }

        public string text { get { return _text; } }
    }

    // Base of handles such as AnimationState: plain reference equality, null for a missing one.
    public class TrackedReference
    {
        protected TrackedReference() { }

        public static bool operator ==(TrackedReference x, TrackedReference y) { return ReferenceEquals(x, y); }

        public static bool operator !=(TrackedReference x, TrackedReference y) { return !ReferenceEquals(x, y); }

        public override bool Equals(object o) { return ReferenceEquals(this, o); }

        public override int GetHashCode() { return base.GetHashCode(); }
    }
}
