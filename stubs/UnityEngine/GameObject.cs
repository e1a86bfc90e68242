/* Stand-in for UnityEngine.GameObject: a named node with a Transform and a list of components; AddComponent wakes
   the component at once when the object is active, SetActive raises OnEnable/OnDisable (and the first Awake) down the
   tree, destroying it destroys its children; the GetComponent family searches itself, its children or its parents. */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal List<Component> m_components = new List<Component>();
        internal bool m_activeSelf = true;
        public int layer;
        public string tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, new Type[0]) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            var t = new Transform();
            t.m_gameObject = this;
            m_components.Add(t);
            foreach (Type c in components) AddComponent(c);
        }

        public Transform transform => (Transform)m_components[0];
        public GameObject gameObject => this;
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => m_activeSelf && !m_destroyed && (transform.m_parent == null || transform.m_parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            var before = Tree().Select(g => (g, g.activeInHierarchy)).ToList();
            m_activeSelf = value;
            foreach (var (g, was) in before)
            {
                if (g.m_destroyed || was == g.activeInHierarchy) continue;
                foreach (Component c in g.m_components.ToList())
                    if (value) c.Activated(); else c.Deactivated();
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType)) return ReplaceTransform(componentType);
            // UI parts and canvases lay out in a RectTransform, which Unity adds for them.
            if (typeof(EventSystems.UIBehaviour).IsAssignableFrom(componentType) || componentType == typeof(Canvas)) ReplaceTransform(typeof(RectTransform));
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.m_gameObject = this;
            m_components.Add(c);
            c.Added();
            if (activeInHierarchy) c.Activated();
            return c;
        }

        private Transform ReplaceTransform(Type type)
        {
            Transform old = transform;
            if (type.IsInstanceOfType(old)) return old;
            var t = (Transform)Activator.CreateInstance(type, true);
            t.m_gameObject = this;
            t.m_parent = old.m_parent;
            t.m_children = old.m_children;
            t.localPosition = old.localPosition;
            t.localRotation = old.localRotation;
            t.localScale = old.localScale;
            if (t.m_parent != null) t.m_parent.m_children[t.m_parent.m_children.IndexOf(old)] = t;
            foreach (Transform child in t.m_children) child.m_parent = t;
            m_components[0] = t;
            old.MarkDestroyed();
            return t;
        }

        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => m_components.FirstOrDefault(type.IsInstanceOfType);
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        /// <summary>As Unity: without includeInactive only objects active in the hierarchy are searched (none when this
        /// one is not, e.g. a prefab parked under an inactive holder).</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            (includeInactive || activeInHierarchy ? Tree(includeInactive) : Enumerable.Empty<GameObject>())
                .SelectMany(g => g.m_components.OfType<T>()).ToArray();
        public T GetComponentInParent<T>(bool includeInactive = false) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            if (includeInactive || activeInHierarchy)
                for (Transform t = transform; t != null; t = t.m_parent) found.AddRange(t.gameObject.m_components.OfType<T>());
            return found.ToArray();
        }

        /// <summary>This object and its descendants, depth first; without includeInactive, an object that is
        /// not active itself is left out with its children (the caller checks the ancestors above this one).</summary>
        internal IEnumerable<GameObject> Tree(bool includeInactive = true)
        {
            if (!includeInactive && !m_activeSelf) yield break;
            yield return this;
            foreach (Transform child in transform.m_children.ToList())
                foreach (GameObject g in child.gameObject.Tree(includeInactive)) yield return g;
        }

        internal void DestroyTree()
        {
            if (m_destroyed) return;
            foreach (Transform child in transform.m_children.ToList()) child.gameObject.DestroyTree();
            foreach (Component c in m_components.Skip(1).Reverse().ToList()) c.DestroyComponent();
            transform.m_parent?.m_children.Remove(transform);
            transform.MarkDestroyed();
            MarkDestroyed();
        }

        /// <summary>Copies this tree for Instantiate: each object and component copied member by member,
        /// the copies recorded in map (original to copy); nothing is woken yet.</summary>
        internal GameObject CopyTree(Dictionary<object, object> map, Transform parentCopy = null)
        {
            var go = (GameObject)ShallowCopy(this, map);
            go.m_components = new List<Component>();
            foreach (Component c in m_components)
            {
                var cc = (Component)ShallowCopy(c, map);
                cc.m_gameObject = go;
                cc.m_awoken = cc.m_started = false;
                go.m_components.Add(cc);
            }
            Transform t = go.transform;
            t.m_parent = parentCopy;
            t.m_children = new List<Transform>();
            parentCopy?.m_children.Add(t);
            foreach (Transform child in transform.m_children) child.gameObject.CopyTree(map, t);
            return go;
        }

        /// <summary>Awakes and enables the components of a fresh copy (when it is active).</summary>
        internal void WakeTree()
        {
            foreach (GameObject g in Tree(false).ToList())
                if (!g.m_destroyed && g.activeInHierarchy)
                    foreach (Component c in g.m_components.ToList()) c.Activated();
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        internal bool m_awoken, m_started;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.transform;
        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => m_gameObject.TryGetComponent(out component);
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => m_gameObject.GetComponentInParent<T>(includeInactive);

        internal virtual bool IsEnabled => true;
        /// <summary>Right after AddComponent put it on its object, before Awake.</summary>
        internal virtual void Added() { }

        /// <summary>Its object became active in the hierarchy (or it was added to an active one).</summary>
        internal void Activated()
        {
            if (m_destroyed) return;
            if (!m_awoken) { m_awoken = true; EngineLoop.Call(this, "Awake"); }
            if (!m_destroyed && IsEnabled && m_gameObject.activeInHierarchy) Enabled();
        }

        internal void Deactivated() { if (m_awoken && IsEnabled) Disabled(); }

        internal virtual void Enabled() => EngineLoop.Call(this, "OnEnable");
        internal virtual void Disabled() => EngineLoop.Call(this, "OnDisable");

        internal void DestroyComponent()
        {
            if (m_destroyed) return;
            if (m_awoken && IsEnabled && m_gameObject.activeInHierarchy) Disabled();
            if (m_awoken) EngineLoop.Call(this, "OnDestroy");
            m_gameObject.m_components.Remove(this);
            MarkDestroyed();
        }
    }

    public class Behaviour : Component
    {
        private bool m_enabled = true;
        internal override bool IsEnabled => m_enabled;
        public bool isActiveAndEnabled => m_enabled && !m_destroyed && m_gameObject.activeInHierarchy;
        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (!m_awoken || !m_gameObject.activeInHierarchy) return;
                if (value) Enabled(); else Disabled();
            }
        }
    }

    /// <summary>Base of scripts: the engine loop calls its Awake/OnEnable/Start/FixedUpdate/Update/LateUpdate/
    /// OnDisable/OnDestroy (any visibility) by reflection, and runs its coroutines.</summary>
    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(System.Collections.IEnumerator routine) => EngineLoop.StartCoroutine(this, routine);
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            var so = (T)Activator.CreateInstance(typeof(T), true);
            EngineLoop.Call(so, "Awake");
            return so;
        }
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour m_owner;
        internal readonly Stack<System.Collections.IEnumerator> m_stack = new Stack<System.Collections.IEnumerator>();
        internal object m_wait;
        internal int m_frame;
        internal Coroutine(MonoBehaviour owner, System.Collections.IEnumerator routine) { m_owner = owner; m_stack.Push(routine); }
    }

    public class YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
}
