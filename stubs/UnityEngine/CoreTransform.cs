// Stand-in for the Unity engine (UnityEngine): Transform, a real hierarchy with local and world poses.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        Transform _parent;
        internal readonly List<Transform> Children = new List<Transform>();
        Vector3 _localPosition = Vector3.zero;
        Quaternion _localRotation = Quaternion.identity;
        Vector3 _localScale = Vector3.one;

        internal Transform() { }

        internal Transform ParentRaw { get { return _parent; } }

        public Vector3 localPosition { get { return _localPosition; } set { _localPosition = value; } }
        public Quaternion localRotation { get { return _localRotation; } set { _localRotation = value; } }
        public Vector3 localScale { get { return _localScale; } set { _localScale = value; } }

        Matrix4x4 LocalMatrix { get { return Matrix4x4.TRS(_localPosition, _localRotation, _localScale); } }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var m = LocalMatrix;
                for (var p = _parent; (object)p != null; p = p._parent) m = p.LocalMatrix * m;
                return m;
            }
        }

        public Matrix4x4 worldToLocalMatrix { get { return localToWorldMatrix.inverse; } }

        public Vector3 position
        {
            get { return (object)_parent == null ? _localPosition : _parent.localToWorldMatrix.MultiplyPoint3x4(_localPosition); }
            set { _localPosition = (object)_parent == null ? value : _parent.worldToLocalMatrix.MultiplyPoint3x4(value); }
        }

        public Quaternion rotation
        {
            get
            {
                var r = _localRotation;
                for (var p = _parent; (object)p != null; p = p._parent) r = p._localRotation * r;
                return r;
            }
            set { _localRotation = (object)_parent == null ? value : Quaternion.Inverse(_parent.rotation) * value; }
        }

        // The scale left once the world rotation is taken out of the world matrix (skew dropped).
        public Vector3 lossyScale
        {
            get
            {
                if ((object)_parent == null) return _localScale;
                var s = Matrix4x4.Rotate(Quaternion.Inverse(rotation)) * localToWorldMatrix;
                return new Vector3(s.m00, s.m11, s.m22);
            }
        }

        public Vector3 forward { get { return rotation * Vector3.forward; } }
        public Vector3 right { get { return rotation * Vector3.right; } }
        public Vector3 up { get { return rotation * Vector3.up; } }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public Vector3 TransformPoint(Vector3 position) { return localToWorldMatrix.MultiplyPoint3x4(position); }
        public Vector3 TransformPoint(float x, float y, float z) { return TransformPoint(new Vector3(x, y, z)); }
        public Vector3 InverseTransformPoint(Vector3 position) { return worldToLocalMatrix.MultiplyPoint3x4(position); }
        public Vector3 InverseTransformPoint(float x, float y, float z) { return InverseTransformPoint(new Vector3(x, y, z)); }

        public Vector3 TransformDirection(Vector3 direction) { return rotation * direction; }
        public Vector3 TransformDirection(float x, float y, float z) { return TransformDirection(new Vector3(x, y, z)); }
        public Vector3 InverseTransformDirection(Vector3 direction) { return Quaternion.Inverse(rotation) * direction; }

        public Vector3 TransformVector(Vector3 vector) { return localToWorldMatrix.MultiplyVector(vector); }
        public Vector3 InverseTransformVector(Vector3 vector) { return worldToLocalMatrix.MultiplyVector(vector); }
        public Vector3 InverseTransformVector(float x, float y, float z) { return InverseTransformVector(new Vector3(x, y, z)); }

        public Transform parent
        {
            get { return _parent; }
            set { SetParent(value, true); }
        }

        public Transform root
        {
            get
            {
                var t = this;
                while ((object)t._parent != null) t = t._parent;
                return t;
            }
        }

        public int childCount { get { return Children.Count; } }

        public Transform GetChild(int index)
        {
            // Unity throws a UnityException with this same message, while this stub throws
            // IndexOutOfRangeException, so a catch written for one type does not catch the other.
            if (index < 0 || index >= Children.Count) throw new IndexOutOfRangeException("Transform child out of bounds");
            return Children[index];
        }

        // True for the transform itself and anything under it.
        public bool IsChildOf(Transform parent)
        {
            for (var t = this; t != null; t = t.parent) if (t == parent) return true;
            return false;
        }

        // A path of child names, "a/b", each looked up among direct children only.
        public Transform Find(string n)
        {
            if (n == null) return null;
            var t = this;
            foreach (var part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null;
                foreach (var c in t.Children)
                    if (!c._destroyed && c.gameObject.name == part) { next = c; break; }
                if ((object)next == null) return null;
                t = next;
            }
            return t;
        }

        public IEnumerator GetEnumerator() { return Children.ToArray().GetEnumerator(); }

        public void SetParent(Transform p) { SetParent(p, true); }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (Object.IsNull(p)) p = null;
            if ((object)p == _parent) return;
            for (var a = p; (object)a != null; a = a._parent)
                if ((object)a == this)
                {
                    Debug.LogWarning("SetParent: a transform cannot become a child of itself or of its own children.", this);
                    return;
                }
            Attach(p, worldPositionStays, position, rotation, lossyScale);
            gameObject.ActivationChanged();
        }

        // Moves this transform under p (or to the root); with keepWorld, sets the local pose so that
        // the given world pose is kept.
        internal void Attach(Transform p, bool keepWorld, Vector3 worldPos, Quaternion worldRot, Vector3 worldScale)
        {
            Detach();
            _parent = p;
            if ((object)p != null) p.Children.Add(this);
            if (!keepWorld) return;
            position = worldPos;
            rotation = worldRot;
            var ps = (object)p == null ? Vector3.one : p.lossyScale;
            _localScale = new Vector3(Div(worldScale.x, ps.x), Div(worldScale.y, ps.y), Div(worldScale.z, ps.z));
        }

        static float Div(float a, float b) { return b == 0f ? a : a / b; }

        internal void Detach()
        {
            if ((object)_parent != null) _parent.Children.Remove(this);
            _parent = null;
        }
    }
}
