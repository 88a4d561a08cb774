// Stand-in for the Unity engine (UnityEngine): GameObject, its components and primitives.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Only Cube and Plane are defined here, with the same numbers Unity gives them. Unity also has
    /// Sphere, Capsule, Cylinder and Quad.
    /// </summary>
    public enum PrimitiveType
    {
        Cube = 3,
        Plane = 4
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> ComponentList = new List<Component>();
        readonly Transform _transform;
        bool _activeSelf = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            _transform = (Transform)AttachNew(typeof(Transform));
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            if (components == null) return;
            foreach (var t in components) AddComponentOfType(t);
        }

        public Transform transform { get { return _transform; } }

        public int layer { get; set; }

        public bool activeSelf { get { return _activeSelf; } }

        public bool activeInHierarchy
        {
            get
            {
                for (var t = _transform; (object)t != null; t = t.ParentRaw)
                    if (!t.gameObject._activeSelf) return false;
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            _activeSelf = value;
            ActivationChanged();
        }

        internal void SetActiveQuiet(bool value) { _activeSelf = value; }

        // Awakes scripts that have just become active and stops coroutines of those that went inactive.
        internal void ActivationChanged()
        {
            if (_destroyed) return;
            var stack = new List<Transform> { _transform };
            var behaviours = new List<MonoBehaviour>();
            while (stack.Count > 0)
            {
                var t = stack[stack.Count - 1];
                stack.RemoveAt(stack.Count - 1);
                foreach (var c in t.gameObject.ComponentList)
                    if (c is MonoBehaviour mb) behaviours.Add(mb);
                var kids = t.Children;
                for (int i = kids.Count - 1; i >= 0; i--) stack.Add(kids[i]);
            }
            foreach (var mb in behaviours)
            {
                if (mb._destroyed || (object)mb.gameObject == null) continue;
                // Unity also sends OnEnable or OnDisable when activation changes. This stub sends
                // neither: it only runs Awake on first activation and stops coroutines.
                if (mb.gameObject.activeInHierarchy) EngineHost.Awaken(mb);
                else EngineHost.StopCoroutinesOf(mb);
            }
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponentOfType(typeof(T));
        }

        internal Component AddComponentOfType(Type type)
        {
            if (type == typeof(Transform)) return _transform;
            var c = AttachNew(type);
            if (c is MonoBehaviour mb && activeInHierarchy) EngineHost.Awaken(mb);
            return c;
        }

        // Creates and attaches a component without running Awake.
        internal Component AttachNew(Type type)
        {
            if (type == null || !typeof(Component).IsAssignableFrom(type) || type.IsAbstract)
                throw new ArgumentException("AddComponent: " + type + " is not a component type that can be added.");
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            ComponentList.Add(c);
            // A TextMesh draws through a MeshRenderer, which the engine adds with it.
            if (c is TextMesh && FindComponent<MeshRenderer>() == null) AttachNew(typeof(MeshRenderer));
            if (c is MonoBehaviour mb) EngineHost.Track(mb);
            return c;
        }

        internal void RemoveComponent(Component c) { ComponentList.Remove(c); }

        internal T FindComponent<T>()
        {
            foreach (var c in ComponentList)
                if (!c._destroyed && c is T t) return t;
            return default(T);
        }

        public T GetComponent<T>() { return FindComponent<T>(); }

        public T GetComponentInChildren<T>() { return InChildren<T>(false); }

        public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            CollectInChildren(_transform, includeInactive, list, false);
            return list.ToArray();
        }

        internal T InChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            CollectInChildren(_transform, includeInactive, list, true);
            return list.Count > 0 ? list[0] : default(T);
        }

        static bool CollectInChildren<T>(Transform t, bool includeInactive, List<T> into, bool firstOnly)
        {
            var go = t.gameObject;
            if (!includeInactive && !go.activeInHierarchy) return false;
            foreach (var c in go.ComponentList)
            {
                if (c._destroyed || !(c is T tc)) continue;
                into.Add(tc);
                if (firstOnly) return true;
            }
            foreach (var child in t.Children)
                if (CollectInChildren(child, includeInactive, into, firstOnly) && firstOnly) return true;
            return false;
        }

        internal T InParent<T>()
        {
            for (var t = _transform; (object)t != null; t = t.ParentRaw)
            {
                var go = t.gameObject;
                if (!go.activeInHierarchy) continue;
                var found = go.FindComponent<T>();
                if (found != null) return found;
            }
            return default(T);
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = PrimitiveMesh(type);
            go.AddComponent<MeshRenderer>();
            // Unity gives a Cube a BoxCollider and a Plane a MeshCollider, but this stub adds a
            // plain Collider to both.
            go.AddComponent<Collider>();
            return go;
        }

        static readonly Dictionary<PrimitiveType, Mesh> Primitives = new Dictionary<PrimitiveType, Mesh>();

        // One shared mesh per primitive, as Unity's built-in ones are.
        static Mesh PrimitiveMesh(PrimitiveType type)
        {
            if (Primitives.TryGetValue(type, out var cached) && cached) return cached;
            var verts = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();
            if (type == PrimitiveType.Plane)
            {
                // 10 x 10 units in XZ, 10 x 10 quads, facing up.
                for (int j = 0; j <= 10; j++)
                    for (int i = 0; i <= 10; i++)
                    {
                        verts.Add(new Vector3(i - 5f, 0f, j - 5f));
                        normals.Add(Vector3.up);
                        uvs.Add(new Vector2(i / 10f, j / 10f));
                    }
                for (int j = 0; j < 10; j++)
                    for (int i = 0; i < 10; i++)
                    {
                        int a = j * 11 + i, b = a + 11, c = b + 1, d = a + 1;
                        tris.Add(a); tris.Add(b); tris.Add(c);
                        tris.Add(a); tris.Add(c); tris.Add(d);
                    }
            }
            else
            {
                // Unit cube, 4 vertices per face; clockwise seen from outside (Unity's front faces).
                Vector3[] faces = { Vector3.forward, Vector3.back, Vector3.up, Vector3.down, Vector3.right, Vector3.left };
                foreach (var n in faces)
                {
                    var v = n.y != 0f ? Vector3.forward : Vector3.up;
                    var u = Vector3.Cross(v, n);
                    var c = n * 0.5f;
                    int s = verts.Count;
                    verts.Add(c - u * 0.5f - v * 0.5f);
                    verts.Add(c - u * 0.5f + v * 0.5f);
                    verts.Add(c + u * 0.5f + v * 0.5f);
                    verts.Add(c + u * 0.5f - v * 0.5f);
                    uvs.Add(new Vector2(0f, 0f)); uvs.Add(new Vector2(0f, 1f));
                    uvs.Add(new Vector2(1f, 1f)); uvs.Add(new Vector2(1f, 0f));
                    for (int k = 0; k < 4; k++) normals.Add(n);
                    tris.Add(s); tris.Add(s + 2); tris.Add(s + 1);
                    tris.Add(s); tris.Add(s + 3); tris.Add(s + 2);
                }
            }
            var mesh = new Mesh();
            mesh.name = type.ToString();
            mesh.vertices = verts.ToArray();
            mesh.normals = normals.ToArray();
            mesh.uv = uvs.ToArray();
            mesh.triangles = tris.ToArray();
            mesh.RecalculateBounds();
            Primitives[type] = mesh;
            return mesh;
        }
    }
}
