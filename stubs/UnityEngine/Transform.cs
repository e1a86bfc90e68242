/* Stand-in for UnityEngine.Transform: the parent/child tree and local position, rotation and scale, with world
   values computed through the parents (point = parent(localPosition + localRotation * (localScale * p))). */
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Keeps each node's parent in m_parent and its children in m_children, and works world values
    /// out on demand by walking up the parents, so nothing cached can go stale. SetParent reads
    /// world position, rotation and lossy scale before relinking and writes them back afterwards
    /// when worldPositionStays is set. It also compares activeInHierarchy before and after the
    /// move, and calls Deactivated or Activated on the components of the moved subtree when that
    /// changes.
    /// </summary>
    public class Transform : Component, IEnumerable
    {
        internal Transform m_parent;
        internal List<Transform> m_children = new List<Transform>();
        /// <summary>Virtual so a RectTransform can keep it as its anchored position.</summary>
        public virtual Vector3 localPosition { get; set; } = Vector3.zero;
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        internal Transform() { }

        public Transform parent { get => m_parent; set => SetParent(value, true); }
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
        public Transform root => m_parent == null ? this : m_parent.root;
        public int childCount => m_children.Count;
        public Transform GetChild(int index) => m_children[index];
        public IEnumerator GetEnumerator() => m_children.ToList().GetEnumerator();

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == m_parent) return;
            for (Transform a = p; a != null; a = a.m_parent) if (a == this) return;
            bool wasActive = !m_destroyed && gameObject.activeInHierarchy;
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            m_parent?.m_children.Remove(this);
            m_parent = p;
            p?.m_children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                Vector3 ps = p == null ? Vector3.one : p.lossyScale;
                localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            // Moving under an inactive (or active) parent switches the subtree off (or on).
            if (!m_destroyed && wasActive != gameObject.activeInHierarchy)
                foreach (GameObject g in gameObject.Tree(false).ToList())
                    foreach (Component c in g.m_components.ToList())
                        if (wasActive) c.Deactivated(); else c.Activated();
        }

        private static float Div(float a, float b) => b == 0f ? 0f : a / b;

        public Vector3 position
        {
            get => m_parent == null ? localPosition : m_parent.TransformPoint(localPosition);
            set => localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => m_parent == null ? localRotation : m_parent.rotation * localRotation;
            set => localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }
        public Vector3 lossyScale => m_parent == null ? localScale : Vector3.Scale(m_parent.lossyScale, localScale);
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 local = localPosition + localRotation * Vector3.Scale(localScale, p);
            return m_parent == null ? local : m_parent.TransformPoint(local);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 inParent = m_parent == null ? p : m_parent.InverseTransformPoint(p);
            Vector3 v = Quaternion.Inverse(localRotation) * (inParent - localPosition);
            return new Vector3(Div(v.x, localScale.x), Div(v.y, localScale.y), Div(v.z, localScale.z));
        }
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        public void LookAt(Transform target) => LookAt(target.position);
        public void LookAt(Vector3 worldPosition)
        {
            Vector3 d = worldPosition - position;
            if (d.sqrMagnitude > 0f) rotation = Quaternion.LookRotation(d, Vector3.up);
        }

        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                t = t.m_children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }

        public void SetAsLastSibling()
        {
            if (m_parent == null) return;
            m_parent.m_children.Remove(this);
            m_parent.m_children.Add(this);
        }
    }
}
