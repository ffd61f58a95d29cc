// A stand-in for the host, not the host: how the engine copies objects for Instantiate. Only the members the plug-in calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    // Instantiate copies the serialized state: public or [SerializeField] fields of serializable types (the stand-in's own
    // types copy all their fields). References to objects inside the copied hierarchy are pointed at the copies.
    internal static class ObjectCloner
    {
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly Dictionary<Type, FieldInfo[]> s_Fields = new Dictionary<Type, FieldInfo[]>();
        static readonly Assembly s_Host = typeof(Object).Assembly;

        internal static GameObject CloneGameObject(GameObject source, Transform parent, bool worldStays, (Vector3 p, Quaternion r)? at)
        {
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<(Component src, Component dst)>();
            var root = Shell(source, map, pairs);
            foreach (var (src, dst) in pairs) CopyFields(src, dst, map);
            root.name = source.name + "(Clone)";
            var rt = root.m_Transform;
            var st = source.m_Transform;
            if (parent != null)
            {
                rt.m_Parent = parent; parent.m_Children.Add(rt);
                if (at.HasValue) { rt.position = at.Value.p; rt.rotation = at.Value.r; }
                else if (worldStays) { rt.position = st.position; rt.rotation = st.rotation; }
            }
            else if (at.HasValue) { rt.localPosition = at.Value.p; rt.localRotation = at.Value.r; }
            else if (st.m_Parent != null) { rt.localPosition = st.position; rt.localRotation = st.rotation; rt.localScale = st.lossyScale; }
            if (root.activeInHierarchy) Lifecycle.Propagate(root, true);
            return root;
        }

        static GameObject Shell(GameObject src, Dictionary<object, object> map, List<(Component, Component)> pairs)
        {
            var g = new GameObject(src.name, src.m_Transform.GetType(), src.m_ActiveSelf) { layer = src.layer, tag = src.tag, hideFlags = src.hideFlags };
            map[src] = g;
            var st = src.m_Transform; var gt = g.m_Transform;
            gt.localPosition = st.localPosition; gt.localRotation = st.localRotation; gt.localScale = st.localScale;
            map[st] = gt;
            if (st.GetType() != typeof(Transform)) pairs.Add((st, gt));
            foreach (var c in src.m_Components)
            {
                if (c is Transform || !Object.Alive(c)) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.m_GameObject = g;
                g.m_Components.Add(copy);
                Lifecycle.Register(copy);
                if (c is Behaviour b) ((Behaviour)copy).SetEnabledSilently(b.enabled);
                map[c] = copy;
                pairs.Add((c, copy));
            }
            foreach (var child in st.m_Children)
            {
                var cg = Shell(child.m_GameObject, map, pairs);
                cg.m_Transform.m_Parent = gt; gt.m_Children.Add(cg.m_Transform);
            }
            return g;
        }

        /// <summary>
        /// Other objects are shallow-copied here, and only array and List fields get fresh copies.
        /// Unity rebuilds the copy from its serialized data, so there nested serializable class
        /// fields get new instances and unserialized fields are not carried over.
        /// </summary>
        internal static Object ClonePlain(Object original)
        {
            var clone = original.ShallowCopy();
            foreach (var f in AllFields(original.GetType(), true))
            {
                var v = f.GetValue(original);
                if (v is Array || IsList(v?.GetType())) f.SetValue(clone, Copy(v, new Dictionary<object, object>(ReferenceEqualityComparer.Instance), 0));
            }
            return clone;
        }

        static void CopyFields(Component src, Component dst, Dictionary<object, object> map)
        {
            foreach (var f in AllFields(src.GetType(), src.GetType().Assembly == s_Host))
                f.SetValue(dst, Copy(f.GetValue(src), map, 0));
        }

        // Fields declared below the engine's base classes; for types outside the stand-in only the serialized ones.
        static FieldInfo[] AllFields(Type type, bool all)
        {
            if (s_Fields.TryGetValue(type, out var cached)) return cached;
            var list = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(Object) && t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour)
                 && t != typeof(Transform) && t != typeof(ScriptableObject) && t != typeof(object); t = t.BaseType)
            {
                bool hostType = t.Assembly == s_Host;
                foreach (var f in t.GetFields(Fields))
                {
                    if (typeof(Delegate).IsAssignableFrom(f.FieldType) || f.IsLiteral) continue;
                    if (hostType ? !all && !Serialized(f) : !Serialized(f)) continue;
                    list.Add(f);
                }
            }
            return s_Fields[type] = list.ToArray();
        }
        static bool Serialized(FieldInfo f) =>
            !f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute), false) && (f.IsPublic || f.IsDefined(typeof(SerializeField), true)) && SerializableType(f.FieldType);
        static bool SerializableType(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && SerializableType(t.GetElementType());
            if (IsList(t)) return SerializableType(t.GetGenericArguments()[0]);
            if (typeof(Delegate).IsAssignableFrom(t) || t.IsAbstract || t.IsInterface || t.IsPointer) return false;
            if (t.Namespace != null && t.Namespace.StartsWith("UnityEngine") && t.Assembly == s_Host) return true;
            return t.IsDefined(typeof(SerializableAttribute), false) && !t.IsGenericType;
        }
        static bool IsList(Type t) => t != null && t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);

        static object Copy(object v, Dictionary<object, object> map, int depth)
        {
            if (v == null) return null;
            var t = v.GetType();
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            if (t.IsPrimitive || t.IsEnum || v is string || depth > 16) return v;
            if (v is Array a)
            {
                var na = Array.CreateInstance(t.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) na.SetValue(Copy(a.GetValue(i), map, depth + 1), i);
                return na;
            }
            if (IsList(t))
            {
                var nl = (IList)Activator.CreateInstance(t);
                foreach (var e in (IList)v) nl.Add(Copy(e, map, depth + 1));
                return nl;
            }
            if (t.IsValueType)
            {
                if (t.Namespace != null && t.Namespace.StartsWith("UnityEngine") && t.Assembly == s_Host) return v;
                var boxed = RuntimeHelpers.GetObjectValue(v);
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    if (!f.FieldType.IsPrimitive && !f.FieldType.IsEnum) f.SetValue(boxed, Copy(f.GetValue(v), map, depth + 1));
                return boxed;
            }
            if (t.IsDefined(typeof(SerializableAttribute), false) && !(v is Delegate) && !t.IsGenericType && !t.IsCOMObject)
            {
                if (map.TryGetValue(v, out var done)) return done;
                var copy = RuntimeHelpers.GetUninitializedObject(t);
                map[v] = copy;
                for (var bt = t; bt != null && bt != typeof(object); bt = bt.BaseType)
                    foreach (var f in bt.GetFields(Fields)) f.SetValue(copy, typeof(Delegate).IsAssignableFrom(f.FieldType) ? null : Copy(f.GetValue(v), map, depth + 1));
                return copy;
            }
            if (v is ICloneable c && !(v is Delegate)) return c.Clone();
            var ctor = t.IsGenericType ? t.GetConstructor(new[] { t }) ?? t.GetConstructors().FirstOrDefault(k => k.GetParameters().Length == 1 && k.GetParameters()[0].ParameterType.IsAssignableFrom(t) && k.GetParameters()[0].ParameterType.IsInterface) : null;
            return ctor != null ? ctor.Invoke(new[] { v }) : v;
        }
    }
}
