// A stand-in for the host, not the host: the engine's MonoBehaviour and the script life cycle. Only the members the plug-in calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Runs script lifecycle messages by reflection: Lifecycle finds each named method up the class
    /// chain, caches it per type, and invokes it. It reports any exception to StandInHost and the
    /// log. Snapshot drops destroyed behaviours and orders the rest by DefaultExecutionOrder for a
    /// frame's pass.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool m_Started;
    }

    // Finds and calls the engine's message methods (Awake, Start, Update, ...) by name, private ones included, cached per type.
    internal static class Lifecycle
    {
        static readonly Dictionary<(Type, string), MethodInfo> s_Methods = new Dictionary<(Type, string), MethodInfo>();
        static readonly Dictionary<Type, int> s_Order = new Dictionary<Type, int>();
        internal static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();

        // The engine's messages take no argument.
        internal static MethodInfo Find(Type type, string name)
        {
            if (s_Methods.TryGetValue((type, name), out var m)) return m;
            for (var t = type; t != null && t != typeof(Object) && m == null; t = t.BaseType)
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                     .FirstOrDefault(x => x.Name == name && x.GetParameters().Length == 0 && !x.IsGenericMethodDefinition);
            return s_Methods[(type, name)] = m;
        }
        internal static int Order(Type type)
        {
            if (!s_Order.TryGetValue(type, out var o))
                s_Order[type] = o = type.GetCustomAttributes(typeof(DefaultExecutionOrder), true).OfType<DefaultExecutionOrder>().FirstOrDefault()?.order ?? 0;
            return o;
        }
        internal static void Call(Object target, string name)
        {
            var m = Find(target.GetType(), name);
            if (m == null) return;
            try { m.Invoke(target, null); }
            catch (TargetInvocationException e) { Report(e.InnerException ?? e); }
        }
        internal static void Report(Exception e)
        {
            StandInHost.Exceptions.Add(e);
            Debug.LogException(e);
        }
        internal static void Register(Component c) { if (c is MonoBehaviour mb) s_Behaviours.Add(mb); }
        internal static void EnsureAwake(Component c)
        {
            if (c.m_Awoken || c.m_Destroyed) return;
            c.m_Awoken = true;
            Call(c, "Awake");
        }
        internal static void Propagate(GameObject g, bool active)
        {
            if (active)
            {
                foreach (var c in g.m_Components.ToArray())
                {
                    if (!g.activeInHierarchy) return;
                    if (Object.Alive(c)) EnsureAwake(c);
                    if (c is Behaviour b && b.enabled && Object.Alive(c) && g.activeInHierarchy) Call(c, "OnEnable");
                }
            }
            else
                foreach (var c in g.m_Components.ToArray())
                    if (c is Behaviour b && b.enabled && c.m_Awoken && Object.Alive(c)) Call(c, "OnDisable");
            foreach (var child in g.m_Transform.m_Children.ToArray())
                if (child.m_GameObject.m_ActiveSelf && child.m_GameObject.activeInHierarchy == active) Propagate(child.m_GameObject, active);
        }
        internal static void DisableTree(GameObject g)
        {
            foreach (var c in g.m_Components.ToArray())
                if (c is Behaviour b && b.enabled && c.m_Awoken && Object.Alive(c)) Call(c, "OnDisable");
            foreach (var child in g.m_Transform.m_Children.ToArray())
                if (child.m_GameObject.m_ActiveSelf) DisableTree(child.m_GameObject);
        }
        internal static List<MonoBehaviour> Snapshot()
        {
            s_Behaviours.RemoveAll(b => b.m_Destroyed);
            return s_Behaviours.OrderBy(b => Order(b.GetType())).ToList();
        }
    }
}
