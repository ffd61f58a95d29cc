// A stand-in for the host, not the host: the engine's Object, GameObject, Component and behaviours. Only the members the plug-in calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Gives engine objects identity, liveness and destruction: Object tracks every live instance,
    /// makes == and the implicit bool treat destroyed objects as null, and routes Destroy to
    /// DestroyNow. Component and Behaviour add the OnEnable, OnDisable and OnDestroy calls through
    /// Lifecycle. Unlike the engine, Destroy without a delay and DestroyImmediate both destroy at
    /// once, so the object reads as null on the very next line rather than after the current frame.
    /// DontDestroyOnLoad on a child marks its root here, where the engine only warns that it works
    /// on root objects.
    /// </summary>
    [Flags] public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public class Object
    {
        static int s_NextId;
        internal static readonly List<Object> s_Live = new List<Object>();
        int m_Id = --s_NextId;
        string m_Name = "";
        internal bool m_Destroyed;
        internal bool m_DontDestroyOnLoad;
        internal float m_DestroyAt = -1f;
        internal static readonly List<Object> s_Scheduled = new List<Object>();
        static int s_Dead;
        // Destroyed objects leave the live list lazily; every reader skips them.
        internal static void Forget(Object o)
        {
            o.m_Destroyed = true;
            if (++s_Dead > 1024 && s_Dead > s_Live.Count / 2) { s_Live.RemoveAll(x => x.m_Destroyed); s_Dead = 0; }
        }

        public Object() { s_Live.Add(this); }

        public string name
        {
            get => this is Component c && c.m_GameObject != null ? c.m_GameObject.name : m_Name;
            set { if (this is Component c && c.m_GameObject != null) c.m_GameObject.name = value; else m_Name = value ?? ""; }
        }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => m_Id;
        public override int GetHashCode() => m_Id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);
        public override string ToString() => $"{name} ({GetType().FullName})";

        internal static bool Alive(Object o) => (object)o != null && !o.m_Destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = !Alive(a), bn = !Alive(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!Alive(obj)) return;
            if (t > 0f) { obj.m_DestroyAt = Time.time + t; s_Scheduled.Add(obj); return; }
            obj.DestroyNow();
        }
        public static void DestroyImmediate(Object obj) => Destroy(obj, 0f);
        public static void DontDestroyOnLoad(Object target)
        {
            if (!Alive(target)) return;
            var go = target is Component c ? c.gameObject : target as GameObject;
            if (go != null) go.transform.root.gameObject.m_DontDestroyOnLoad = true; else target.m_DontDestroyOnLoad = true;
        }

        internal Object ShallowCopy()
        {
            var o = (Object)MemberwiseClone();
            o.m_Id = --s_NextId; o.m_Destroyed = false; o.m_DontDestroyOnLoad = false; o.m_DestroyAt = -1f;
            s_Live.Add(o);
            return o;
        }
        internal virtual void DestroyNow() => Forget(this);

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => FindObjectsOfType(typeof(T), includeInactive).Cast<T>().ToArray();
        public static Object[] FindObjectsOfType(Type type, bool includeInactive) =>
            s_Live.Where(o => type.IsInstanceOfType(o) && Alive(o) && (includeInactive || IsActiveObject(o))).ToArray();
        internal static bool IsActiveObject(Object o) => o switch
        {
            GameObject g => g.activeInHierarchy,
            Component c => c.gameObject != null && c.gameObject.activeInHierarchy,
            _ => true,
        };

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent, worldPositionStays, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, false, (position, rotation));

        static Object Clone(Object original, Transform parent, bool worldStays, (Vector3 p, Quaternion r)? at)
        {
            if (!Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject go) return ObjectCloner.CloneGameObject(go, parent, worldStays, at);
            if (original is Component c)
            {
                var copy = ObjectCloner.CloneGameObject(c.gameObject, parent, worldStays, at);
                int index = c.gameObject.m_Components.IndexOf(c);
                return copy.m_Components[index];
            }
            var clone = ObjectCloner.ClonePlain(original);
            clone.name = original.name + "(Clone)";
            return clone;
        }
    }

    public class Component : Object
    {
        internal GameObject m_GameObject;
        internal bool m_Awoken;
        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject?.transform;
        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_GameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => m_GameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => m_GameObject.GetComponentInParent<T>(includeInactive);
        public Component GetComponentInParent(Type type) => m_GameObject.GetComponentInParent(type);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => m_GameObject.GetComponentsInParent<T>(includeInactive);

        internal override void DestroyNow()
        {
            if (m_Destroyed) return;
            if (this is Transform && m_GameObject != null && !m_GameObject.m_Destroyed) { Debug.LogError("Destroying the Transform component is not allowed."); return; }
            bool wasActive = this is Behaviour b && b.enabled && m_GameObject != null && m_GameObject.activeInHierarchy;
            if (wasActive) Lifecycle.Call(this, "OnDisable");
            if (m_Awoken) Lifecycle.Call(this, "OnDestroy");
            base.DestroyNow();
            m_GameObject?.m_Components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        bool m_Enabled = true;
        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (m_GameObject == null || !m_GameObject.activeInHierarchy || m_Destroyed) return;
                if (value) { Lifecycle.EnsureAwake(this); Lifecycle.Call(this, "OnEnable"); }
                else Lifecycle.Call(this, "OnDisable");
            }
        }
        internal void SetEnabledSilently(bool value) => m_Enabled = value;
        public bool isActiveAndEnabled => m_Enabled && m_GameObject != null && m_GameObject.activeInHierarchy && !m_Destroyed;
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Lifecycle.Call(so, "Awake");
            Lifecycle.Call(so, "OnEnable");
            return so;
        }
    }
}
