// Stand-in for UnityEngine.Transform: a parent, children and a local position, rotation and
// scale, with world values worked out through the chain of parents.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        Transform _parent;
        readonly List<Transform> _children = new();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public Transform root => _parent == null ? this : _parent.root;
        public IEnumerator GetEnumerator() => _children.ToList().GetEnumerator();

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position, scale = lossyScale; Quaternion rot = rotation;
            bool wasActive = gameObject.activeInHierarchy;
            _parent?._children.Remove(this);
            _parent = p;
            p?._children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                var ps = p != null ? p.lossyScale : Vector3.one;
                localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
            }
            if (!wasActive) gameObject.Wake();
        }

        public Vector3 position
        {
            get => _parent != null ? _parent.TransformPoint(localPosition) : localPosition;
            set => localPosition = _parent != null ? _parent.InverseTransformPoint(value) : value;
        }
        public Quaternion rotation
        {
            get => _parent != null ? _parent.rotation * localRotation : localRotation;
            set => localRotation = _parent != null ? Quaternion.Inverse(_parent.rotation) * value : value;
        }
        public Vector3 lossyScale => _parent != null ? Vector3.Scale(_parent.lossyScale, localScale) : localScale;

        public Vector3 forward => rotation * Vector3.forward;

        public void SetPositionAndRotation(Vector3 p, Quaternion q) { position = p; rotation = q; }

        public Vector3 TransformPoint(Vector3 p)
        {
            var v = localPosition + localRotation * Vector3.Scale(localScale, p);
            return _parent != null ? _parent.TransformPoint(v) : v;
        }
        public Vector3 InverseTransformPoint(Vector3 w)
        {
            var p = _parent != null ? _parent.InverseTransformPoint(w) : w;
            var v = Quaternion.Inverse(localRotation) * (p - localPosition);
            return new Vector3(v.x / localScale.x, v.y / localScale.y, v.z / localScale.z);
        }

        /// <summary>
        /// Rotate always turns about the axis in local space and ignores relativeTo. Unity turns
        /// about a world axis when given Space.World.
        /// </summary>
        public void Rotate(Vector3 axis, float angle, Space relativeTo) => localRotation = localRotation * Quaternion.AngleAxis(angle, axis);

        // A direct child by name, or a path of names separated by '/'.
        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
            {
                t = t._children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }

        internal IEnumerable<Transform> Walk()
        {
            yield return this;
            foreach (var c in _children.ToList())
                foreach (var d in c.Walk()) yield return d;
        }

        internal void CopyLocal(Transform s)
        {
            localPosition = s.localPosition; localRotation = s.localRotation; localScale = s.localScale;
        }
    }
}
