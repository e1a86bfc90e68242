/* Stand-in for UnityEngine.Object: the registry of live objects, Unity's null semantics for destroyed objects,
   Destroy/DestroyImmediate (a frame's destroys wait for its end) and Instantiate, which deep-copies a GameObject
   tree (components cloned member by member, references into the copied tree remapped to the copies). */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Holds only two of Unity's flags; Unity also defines HideInHierarchy = 1, HideInInspector =
    /// 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16 and the combined DontSave and
    /// HideAndDontSave.
    /// </summary>
    [Flags]
    public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32 }

    public class Object
    {
        internal static readonly List<Object> s_live = new List<Object>();
        internal static readonly List<Object> s_pendingDestroy = new List<Object>();
        /// <summary>The live behaviours and colliders, in creation order, for the frame loop and the physics queries.</summary>
        internal static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        internal static readonly List<Collider> s_colliders = new List<Collider>();
        private static int s_nextId;

        private string m_name = "";
        private int m_id;
        internal bool m_destroyed;
        public HideFlags hideFlags { get; set; }

        public Object() { m_id = ++s_nextId; Register(); }

        private void Register()
        {
            s_live.Add(this);
            if (this is MonoBehaviour b) s_behaviours.Add(b);
            else if (this is Collider c) s_colliders.Add(c);
        }

        /// <summary>A component's name is its GameObject's name, as in Unity.</summary>
        public string name
        {
            get => this is Component c && !ReferenceEquals(c.m_gameObject, null) ? c.m_gameObject.m_name : m_name;
            set { if (this is Component c && !ReferenceEquals(c.m_gameObject, null)) c.m_gameObject.m_name = value; else m_name = value; }
        }

        public int GetInstanceID() => m_id;
        public override string ToString() => $"{name} ({GetType().FullName})";
        public override int GetHashCode() => m_id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && m_destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.m_destroyed, bNull = ReferenceEquals(b, null) || b.m_destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.m_destroyed;

        // ---- Destroy ----
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!obj) return;
            // Outside a frame, a zero-delay Destroy takes effect at once here, while Unity always
            // defers Destroy to the end of the current frame's update loop.
            if (!EngineLoop.InFrame && t <= 0f) { DestroyImmediate(obj); return; }
            if (t > 0f) { EngineLoop.DestroyLater(obj, t); return; }
            if (!s_pendingDestroy.Contains(obj)) s_pendingDestroy.Add(obj);
        }

        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (!obj) return;
            switch (obj)
            {
                case GameObject go: go.DestroyTree(); break;
                case Transform t: throw new InvalidOperationException("Can't destroy Transform component of '" + t.name + "'. Destroy the GameObject instead.");
                case Component c: c.DestroyComponent(); break;
                default: obj.MarkDestroyed(); break;
            }
        }

        internal void MarkDestroyed()
        {
            m_destroyed = true;
            s_live.Remove(this);
            if (this is MonoBehaviour b) s_behaviours.Remove(b);
            else if (this is Collider c) s_colliders.Remove(c);
        }

        internal static void RunPendingDestroys()
        {
            while (s_pendingDestroy.Count > 0)
            {
                Object o = s_pendingDestroy[0];
                s_pendingDestroy.RemoveAt(0);
                DestroyImmediate(o);
            }
        }

        /// <summary>
        /// Does nothing here; in Unity it moves the root GameObject into a scene that is kept when
        /// other scenes are loaded.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        // ---- Instantiate ----
        public static T Instantiate<T>(T original) where T : Object => (T)CloneObject(original, null, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)CloneObject(original, parent, null, null, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)CloneObject(original, null, position, rotation);

        private static Object CloneObject(Object original, Transform parent, Vector3? position, Quaternion? rotation, bool worldPositionStays = true)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original is Component oc ? oc.gameObject : original as GameObject;
            if (source == null)
            {
                // A plain asset (ScriptableObject, Material, Sprite...): a member-by-member copy.
                var map0 = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
                Object copy0 = (Object)ShallowCopy(original, map0);
                RemapFields(copy0, map0);
                copy0.name = original.name + "(Clone)";
                return copy0;
            }

            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject root = source.CopyTree(map);
            foreach (object copy in map.Values.ToList())
                if (copy is Component c && !(c is Transform)) RemapFields(c, map);
            root.name = source.name + "(Clone)";

            // The copy keeps the original's local values under a given parent, its world place otherwise.
            Transform rt = root.transform;
            if (parent != null) rt.SetParent(parent, false);
            if (parent == null || worldPositionStays) { rt.position = source.transform.position; rt.rotation = source.transform.rotation; }
            if (position.HasValue) rt.position = position.Value;
            if (rotation.HasValue) rt.rotation = rotation.Value;

            root.WakeTree();
            return (Object)map[original];
        }

        internal static object ShallowCopy(object o, Dictionary<object, object> map)
        {
            object copy = s_memberwiseClone.Invoke(o, null);
            map[o] = copy;
            if (copy is Object uo) { uo.m_id = ++s_nextId; uo.Register(); }
            return copy;
        }
        private static readonly MethodInfo s_memberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>Points every field of a copy at the copies of what it pointed at inside the copied tree;
        /// arrays, generic collections and [Serializable] plain classes are copied so the copy owns its own.</summary>
        internal static void RemapFields(object copy, Dictionary<object, object> map)
        {
            // Copies and remaps every instance field, private and non-serialized ones included,
            // and clones dictionaries and sets; Unity's Instantiate carries only serialized
            // fields, so any other field in a Unity clone keeps its default value.
            for (Type t = copy.GetType(); t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.FieldType.IsValueType) continue;
                    if (f.Name == nameof(Component.m_gameObject) && copy is Component) continue;
                    object v = f.GetValue(copy);
                    object nv = CopyValue(v, map);
                    if (!ReferenceEquals(v, nv)) f.SetValue(copy, nv);
                }
        }

        private static object CopyValue(object v, Dictionary<object, object> map)
        {
            if (v == null || v is string || v is Delegate || v is Type || v is MemberInfo) return v;
            if (map.TryGetValue(v, out object mapped)) return mapped;
            if (v is Object) return v;
            Type t = v.GetType();
            if (v is Array arr)
            {
                if (t.GetElementType().IsPrimitive || t.GetElementType().IsEnum) { Array a0 = (Array)arr.Clone(); map[v] = a0; return a0; }
                Array a = Array.CreateInstance(t.GetElementType(), arr.Length);
                map[v] = a;
                for (int i = 0; i < arr.Length; i++) a.SetValue(CopyValue(arr.GetValue(i), map), i);
                return a;
            }
            if (t.IsGenericType && t.Namespace == "System.Collections.Generic")
            {
                Type def = t.GetGenericTypeDefinition();
                // A set or dictionary keeps its comparer.
                object comparer = def == typeof(List<>) ? null : t.GetProperty("Comparer")?.GetValue(v);
                if (def == typeof(List<>) || def == typeof(HashSet<>))
                {
                    object list = comparer == null ? Activator.CreateInstance(t) : Activator.CreateInstance(t, comparer);
                    map[v] = list;
                    MethodInfo add = t.GetMethod("Add");
                    foreach (object item in (IEnumerable)v) add.Invoke(list, new[] { CopyValue(item, map) });
                    return list;
                }
                if (def == typeof(Dictionary<,>))
                {
                    var dict = (IDictionary)(comparer == null ? Activator.CreateInstance(t) : Activator.CreateInstance(t, comparer));
                    map[v] = dict;
                    foreach (DictionaryEntry e in (IDictionary)v) dict[CopyValue(e.Key, map)] = CopyValue(e.Value, map);
                    return dict;
                }
                return v;
            }
            if (t.IsValueType || !t.IsSerializable || t.Namespace != null && t.Namespace.StartsWith("System")) return v;
            object copy = s_memberwiseClone.Invoke(v, null);
            map[v] = copy;
            RemapFields(copy, map);
            return copy;
        }

        /// <summary>Stand-in only: destroys every object (EngineLoop.Reset).</summary>
        internal static void DestroyAll()
        {
            foreach (Object o in s_live.ToList()) if (o is GameObject go && go.transform.parent == null) DestroyImmediate(go);
            foreach (Object o in s_live.ToList()) o.MarkDestroyed();
            s_live.Clear();
            s_behaviours.Clear();
            s_colliders.Clear();
            s_pendingDestroy.Clear();
        }
    }

    internal sealed class ReferenceEqualityComparer : IEqualityComparer<object>
    {
        public static readonly ReferenceEqualityComparer Instance = new ReferenceEqualityComparer();
        public new bool Equals(object a, object b) => ReferenceEquals(a, b);
        public int GetHashCode(object o) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o);
    }
}
