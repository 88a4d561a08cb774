// Stand-in for the Unity engine (UnityEngine): Object, its live-object registry, Destroy and Instantiate.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        DontSave = 52
    }

    public enum FindObjectsSortMode
    {
        None = 0,
        InstanceID = 1
    }

    public class Object
    {
        static readonly object RegistryLock = new object();
        // Insertion-ordered registry of every live object, whatever its kind.
        static readonly Dictionary<int, Object> Live = new Dictionary<int, Object>();
        static int _nextId;

        int _id;
        string _name = "";
        internal bool _destroyed;
        internal bool _destroyQueued;

        public Object()
        {
            Register();
        }

        void Register()
        {
            lock (RegistryLock)
            {
                _id = ++_nextId;
                Live[_id] = this;
            }
        }

        internal void Unregister()
        {
            lock (RegistryLock) Live.Remove(_id);
        }

        internal static List<T> LiveOf<T>() where T : class
        {
            var list = new List<T>();
            lock (RegistryLock)
            {
                foreach (var o in Live.Values)
                    if (!o._destroyed && o is T t) list.Add(t);
            }
            return list;
        }

        public string name
        {
            get { return this is Component c && (object)c.gameObject != null ? c.gameObject.name : _name; }
            set
            {
                if (this is Component c && (object)c.gameObject != null) c.gameObject.name = value;
                else _name = value ?? "";
            }
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() { return _id; }

        internal static bool IsNull(Object o) { return (object)o == null || o._destroyed; }

        public static bool operator ==(Object x, Object y)
        {
            bool xn = IsNull(x), yn = IsNull(y);
            if (xn || yn) return xn && yn;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) { return !(x == y); }

        public static implicit operator bool(Object exists) { return !IsNull(exists); }

        public override bool Equals(object other)
        {
            if (other is Object o) return this == o;
            return other == null && _destroyed;
        }

        public override int GetHashCode() { return _id; }

        public override string ToString() { return name + " (" + GetType().FullName + ")"; }

        // Copy for Instantiate of a non-GameObject; data classes override it to copy their data.
        internal virtual Object CloneObject()
        {
            var copy = (Object)MemberwiseClone();
            copy._destroyed = false;
            copy._destroyQueued = false;
            copy.Register();
            return copy;
        }

        public static void Destroy(Object obj) { Destroy(obj, 0f); }

        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            EngineHost.QueueDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj)) return;
            DestroyNow(obj);
        }

        // Scenes never change here, so every object already survives "loads".
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object { return Instantiate(original, null, false); }

        public static T Instantiate<T>(T original, Transform parent) where T : Object { return Instantiate(original, parent, false); }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject go)
                return (T)(Object)CloneHierarchy(go, parent, worldPositionStays, null);
            if (original is Component comp)
            {
                Component found = null;
                CloneHierarchy(comp.gameObject, parent, worldPositionStays, map => found = (Component)map[comp]);
                return (T)(Object)found;
            }
            var copy = original.CloneObject();
            // An override built on MemberwiseClone still carries the original's id and is not registered yet.
            if ((object)copy != original && copy.GetInstanceID() == original.GetInstanceID()) copy.Register();
            copy.name = original.name + "(Clone)";
            return (T)copy;
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            var list = LiveOf<T>();
            list.RemoveAll(o => o is Component c ? !c.gameObject.activeInHierarchy : o is GameObject g && !g.activeInHierarchy);
            if (sortMode == FindObjectsSortMode.InstanceID) list.Sort((a, b) => a._id.CompareTo(b._id));
            return list.ToArray();
        }

        // ---- destruction ----

        internal static void DestroyNow(Object obj)
        {
            if (IsNull(obj)) return;
            if (obj is GameObject go) DestroyGameObject(go);
            else if (obj is Transform tr) Debug.LogWarning("Destroying the transform component is not permitted. Destroy the GameObject instead.", tr);
            else if (obj is Component c) DestroyComponent(c, true);
            else MarkDestroyed(obj);
        }

        static void MarkDestroyed(Object obj)
        {
            obj._destroyed = true;
            obj.Unregister();
        }

        static void DestroyComponent(Component c, bool detach)
        {
            if (c is MonoBehaviour mb) EngineHost.CallOnDestroy(mb);
            if (detach && (object)c.gameObject != null) c.gameObject.RemoveComponent(c);
            MarkDestroyed(c);
        }

        static void DestroyGameObject(GameObject go)
        {
            var all = new List<GameObject>();
            Collect(go.transform, all);
            foreach (var g in all)
                foreach (var c in g.ComponentList.ToArray())
                    if (c is MonoBehaviour mb) EngineHost.CallOnDestroy(mb);
            go.transform.Detach();
            foreach (var g in all)
            {
                foreach (var c in g.ComponentList) if (!c._destroyed) MarkDestroyed(c);
                MarkDestroyed(g);
            }
        }

        static void Collect(Transform t, List<GameObject> into)
        {
            into.Add(t.gameObject);
            foreach (var child in t.Children) Collect(child, into);
        }

        // ---- Instantiate of a GameObject hierarchy ----

        static GameObject CloneHierarchy(GameObject original, Transform parent, bool worldPositionStays, Action<Dictionary<Object, Object>> withMap)
        {
            var map = new Dictionary<Object, Object>();
            var pairs = new List<KeyValuePair<Component, Component>>();
            var root = CloneNode(original, map, pairs);
            root.name = original.name + "(Clone)";
            foreach (var p in pairs) CopyFields(p.Key, p.Value, map);
            if ((object)parent != null)
            {
                if (worldPositionStays)
                {
                    var t = original.transform;
                    root.transform.Attach(parent, true, t.position, t.rotation, t.lossyScale);
                }
                else root.transform.Attach(parent, false, Vector3.zero, Quaternion.identity, Vector3.one);
            }
            withMap?.Invoke(map);
            root.ActivationChanged();
            return root;
        }

        static GameObject CloneNode(GameObject src, Dictionary<Object, Object> map, List<KeyValuePair<Component, Component>> pairs)
        {
            var dst = new GameObject(src.name);
            dst.hideFlags = src.hideFlags;
            dst.layer = src.layer;
            dst.SetActiveQuiet(src.activeSelf);
            var st = src.transform;
            var dt = dst.transform;
            // Only the local position, rotation and scale are copied, so a clone of a child object
            // made without a parent takes its local pose as its world pose, whereas Unity places
            // such a clone at the original's world position and rotation.
            dt.localPosition = st.localPosition;
            dt.localRotation = st.localRotation;
            dt.localScale = st.localScale;
            map[src] = dst;
            map[st] = dt;
            foreach (var c in src.ComponentList)
            {
                if (c is Transform || c._destroyed) continue;
                var copy = dst.AttachNew(c.GetType());
                copy.hideFlags = c.hideFlags;
                map[c] = copy;
                pairs.Add(new KeyValuePair<Component, Component>(c, copy));
            }
            foreach (var child in st.Children)
            {
                var cc = CloneNode(child.gameObject, map, pairs);
                cc.transform.Attach(dt, false, Vector3.zero, Quaternion.identity, Vector3.one);
            }
            return dst;
        }

        // Engine components copy all their data; game scripts copy what Unity serializes (public fields).
        static void CopyFields(Component src, Component dst, Dictionary<Object, Object> map)
        {
            var engine = typeof(Object).Assembly;
            for (var t = src.GetType(); t != null && t != typeof(Component); t = t.BaseType)
            {
                if (t == typeof(MonoBehaviour)) continue;
                bool all = t.Assembly == engine;
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsLiteral) continue;
                    // Only public fields of game scripts pass here, so a private field marked
                    // [SerializeField] keeps its default value in the clone, whereas Unity's
                    // Instantiate copies it.
                    if (!all && (!f.IsPublic || f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute), false) || !Serializable(f.FieldType, 0))) continue;
                    f.SetValue(dst, CopyValue(f.GetValue(src), map, all, 0));
                }
            }
        }

        static bool Serializable(Type t, int depth)
        {
            if (depth > 4) return false;
            // decimal counts as serializable here, although Unity's serializer does not store
            // decimal fields.
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal)) return true;
            if (typeof(Object).IsAssignableFrom(t)) return true;
            // Arrays of arrays and lists of lists pass this check, because the element type is
            // tested by the same rules, while Unity serializes neither.
            if (t.IsArray) return t.GetArrayRank() == 1 && Serializable(t.GetElementType(), depth + 1);
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(t.GetGenericArguments()[0], depth + 1);
            if (t.IsGenericType || t.IsAbstract || typeof(Delegate).IsAssignableFrom(t)) return false;
            if (t.IsValueType) return t.Assembly == typeof(Object).Assembly || t.IsDefined(typeof(SerializableAttribute), false);
            return t.IsDefined(typeof(SerializableAttribute), false);
        }

        static object CopyValue(object v, Dictionary<Object, Object> map, bool shallow, int depth)
        {
            // A null field of a [Serializable] class type stays null in the clone, whereas Unity's
            // serialization gives such a field a new default instance.
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            var t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string) return v;
            if (v is Array arr && t.GetArrayRank() == 1)
            {
                var copy = Array.CreateInstance(t.GetElementType(), arr.Length);
                for (int i = 0; i < arr.Length; i++) copy.SetValue(CopyValue(arr.GetValue(i), map, shallow, depth + 1), i);
                return copy;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var src = (IList)v;
                var copy = (IList)Activator.CreateInstance(t, src.Count);
                foreach (var item in src) copy.Add(CopyValue(item, map, shallow, depth + 1));
                return copy;
            }
            if (shallow || t.IsValueType || depth > 8 || !t.IsDefined(typeof(SerializableAttribute), false)) return v;
            // A [Serializable] class is copied by value, as Unity's serialization does.
            var clone = Activator.CreateInstance(t, true);
            for (var bt = t; bt != null && bt != typeof(object); bt = bt.BaseType)
                foreach (var f in bt.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly && !f.IsLiteral) f.SetValue(clone, CopyValue(f.GetValue(v), map, shallow, depth + 1));
            return clone;
        }
    }
}
