// A stand-in for the host, not the host: the engine's GameObject. Only the members the plug-in calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Holds a GameObject's components and hierarchy state and runs the engine's lifecycle calls
    /// through Lifecycle. AddComponent wakes and enables a new component only when the object is
    /// active in the hierarchy. SetActive propagates enable or disable only when that hierarchy
    /// state actually changes. DestroyNow disables the tree, calls OnDestroy while lookups still
    /// work, then marks everything destroyed.
    /// </summary>
    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal Transform m_Transform;
        internal bool m_ActiveSelf = true;
        internal bool m_Destroying;

        public GameObject(string name) : this(name, typeof(Transform), true) { }
        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (var t in components) if (t != null) AddComponent(t);
        }
        internal GameObject(string name, Type transformType, bool active)
        {
            this.name = name ?? "";
            m_ActiveSelf = active;
            m_Transform = (Transform)Activator.CreateInstance(transformType, true);
            m_Transform.m_GameObject = this;
            m_Components.Add(m_Transform);
        }

        public Transform transform => m_Transform;
        public int layer { get; set; }
        /// <summary>
        /// The tag is a plain string here, null on a new object and settable to any value; the
        /// engine starts objects as "Untagged" and throws when given a tag the project does not
        /// define.
        /// </summary>
        public string tag { get; set; }
        public bool CompareTag(string tag) => this.tag == tag;
        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy => !m_Destroyed && !m_Destroying && m_ActiveSelf && (m_Transform.m_Parent == null || m_Transform.m_Parent.m_GameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value || m_Destroyed) return;
            bool before = activeInHierarchy;
            m_ActiveSelf = value;
            bool after = activeInHierarchy;
            if (before != after) Lifecycle.Propagate(this, after);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (m_Destroyed) return null;
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
            { Debug.LogError($"AddComponent asking for invalid type {componentType}"); return null; }
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (m_Transform.GetType() == componentType || !m_Transform.GetType().IsAssignableFrom(componentType)) return null;
                return ReplaceTransform(componentType);
            }
            foreach (RequireComponent rc in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var req in new[] { rc.m_Type0, rc.m_Type1 })
                    if (req != null && GetComponent(req) == null) AddComponent(req);
            if (componentType.IsDefined(typeof(DisallowMultipleComponent), true) && GetComponent(componentType) != null)
            { Debug.LogWarning($"Can't add component '{componentType.Name}' to {name} because such a component is already added."); return null; }
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.m_GameObject = this;
            m_Components.Add(c);
            Lifecycle.Register(c);
            if (activeInHierarchy)
            {
                Lifecycle.EnsureAwake(c);
                if (c is Behaviour b && b.enabled && Alive(c) && activeInHierarchy) Lifecycle.Call(c, "OnEnable");
            }
            return c;
        }

        Transform ReplaceTransform(Type type)
        {
            var old = m_Transform;
            var t = (Transform)Activator.CreateInstance(type, true);
            t.m_GameObject = this;
            t.CopyFrom(old);
            if (old.m_Parent != null) old.m_Parent.m_Children[old.m_Parent.m_Children.IndexOf(old)] = t;
            foreach (var child in t.m_Children) child.m_Parent = t;
            m_Components[m_Components.IndexOf(old)] = t;
            m_Transform = t;
            Forget(old);
            return t;
        }

        // OnDisable, then OnDestroy on the whole hierarchy while it still answers lookups, then all of it is marked destroyed.
        internal override void DestroyNow()
        {
            if (m_Destroyed || m_Destroying) return;
            if (activeInHierarchy) Lifecycle.DisableTree(this);
            var tree = SelfAndDescendants(true).ToList();
            foreach (var g in tree) g.m_Destroying = true;
            foreach (var g in tree)
                foreach (var c in g.m_Components.ToArray())
                    if (!(c is Transform) && c.m_Awoken && !c.m_Destroyed) Lifecycle.Call(c, "OnDestroy");
            foreach (var g in tree)
            {
                foreach (var c in g.m_Components.ToArray())
                    Forget(c);
                Forget(g);
            }
            if (m_Transform.m_Parent != null) m_Transform.m_Parent.m_Children.Remove(m_Transform);
        }

        static bool Match<T>(Component c) => c is T && Alive(c);
        public T GetComponent<T>() { foreach (var c in m_Components) if (Match<T>(c)) return (T)(object)c; return default; }
        public Component GetComponent(Type type) { foreach (var c in m_Components) if (type.IsInstanceOfType(c) && Alive(c)) return c; return null; }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => m_Components.Where(Match<T>).Cast<T>().ToArray();

        internal IEnumerable<GameObject> SelfAndDescendants(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (var child in m_Transform.m_Children.ToArray())
                foreach (var g in child.m_GameObject.SelfAndDescendants(includeInactive)) yield return g;
        }
        IEnumerable<GameObject> SelfAndAncestors(bool includeInactive)
        {
            for (var t = m_Transform; t != null; t = t.m_Parent)
                if (includeInactive || t.m_GameObject.activeInHierarchy) yield return t.m_GameObject;
        }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => SelfAndDescendants(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();
        public Component GetComponentInParent(Type type) => GetComponentInParent(type, false);
        public Component GetComponentInParent(Type type, bool includeInactive) => SelfAndAncestors(includeInactive).Select(g => g.GetComponent(type)).FirstOrDefault(c => c != null);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => SelfAndAncestors(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();

        /// <summary>
        /// Every primitive gets a BoxCollider in this stub, whereas the engine gives a sphere a
        /// SphereCollider and a cylinder a CapsuleCollider, each with its real mesh.
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var g = new GameObject(type.ToString());
            g.AddComponent<BoxCollider>();
            g.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            g.AddComponent<MeshRenderer>().sharedMaterial = Material.DefaultLit;
            return g;
        }
    }

    public enum PrimitiveType { Sphere = 0, Cylinder = 2, Cube = 3 }
}
