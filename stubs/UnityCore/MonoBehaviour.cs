// A stand-in for the host, not the host: the engine's MonoBehaviour, coroutines and the script life cycle. Only the members the plug-in calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        internal bool m_Started;
        internal readonly List<Coroutine> m_Coroutines = new List<Coroutine>();
        internal readonly List<(string method, float at, float repeat)> m_Invokes = new List<(string, float, float)>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (m_GameObject == null || !m_GameObject.activeInHierarchy || m_Destroyed)
            { Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!"); return null; }
            var co = new Coroutine(this, routine);
            m_Coroutines.Add(co);
            co.Step(Coroutine.Phase.Update);
            return co;
        }
        public void StopAllCoroutines() { foreach (var c in m_Coroutines.ToArray()) c.Stop(); m_Coroutines.Clear(); }

        internal void RunInvokes()
        {
            for (int i = 0; i < m_Invokes.Count; i++)
            {
                var inv = m_Invokes[i];
                if (inv.at > Time.time) continue;
                if (inv.repeat > 0f) m_Invokes[i] = (inv.method, inv.at + inv.repeat, inv.repeat);
                else m_Invokes.RemoveAt(i--);
                Lifecycle.Call(this, inv.method);
                if (m_Destroyed) return;
            }
        }
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float m_Seconds; public WaitForSeconds(float seconds) { m_Seconds = seconds; } }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal enum Phase { Update, Fixed, EndOfFrame }
        readonly MonoBehaviour m_Owner;
        internal readonly IEnumerator m_Root;
        readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        Phase m_Wait = Phase.Update;
        float m_ResumeAt = float.MinValue;
        Coroutine m_WaitFor;
        IEnumerator m_Custom;
        internal bool m_Done;
        int m_LastFrame = -1;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { m_Owner = owner; m_Root = routine; m_Stack.Push(routine); }
        internal void Stop() { m_Done = true; m_Stack.Clear(); }

        // Resumes the routine if it is waiting for this phase and its condition holds; returns false when finished.
        internal bool Step(Phase phase)
        {
            if (m_Done) return false;
            if (phase != m_Wait) return true;
            if (phase == Phase.Update && m_LastFrame == Time.frameCount) return true;
            if (Time.time < m_ResumeAt) return true;
            if (m_WaitFor != null && !m_WaitFor.m_Done) return true;
            if (m_Custom != null && m_Custom.MoveNext()) return true;
            m_WaitFor = null; m_Custom = null; m_ResumeAt = float.MinValue; m_Wait = Phase.Update; m_LastFrame = Time.frameCount;
            while (m_Stack.Count > 0)
            {
                var top = m_Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Lifecycle.Report(e); Stop(); return false; }
                if (m_Done) return false;
                if (!more) { m_Stack.Pop(); continue; }
                switch (top.Current)
                {
                    case null: return true;
                    case WaitForSeconds w: m_ResumeAt = Time.time + w.m_Seconds; return true;
                    case WaitForEndOfFrame _: m_Wait = Phase.EndOfFrame; return true;
                    case WaitForFixedUpdate _: m_Wait = Phase.Fixed; return true;
                    case Coroutine c: m_WaitFor = c; return true;
                    case CustomYieldInstruction y: m_Custom = y; if (!y.keepWaiting) m_Custom = null; return true;
                    case IEnumerator inner: m_Stack.Push(inner); continue;
                    default: return true;
                }
            }
            m_Done = true;
            return false;
        }
    }

    // Finds and calls the engine's message methods (Awake, Start, Update, ...) by name, private ones included, cached per type.
    internal static class Lifecycle
    {
        static readonly Dictionary<(Type, string), MethodInfo> s_Methods = new Dictionary<(Type, string), MethodInfo>();
        static readonly Dictionary<Type, int> s_Order = new Dictionary<Type, int>();
        internal static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();

        // The engine's own messages take no argument; Invoke may also find a method with one.
        static readonly HashSet<string> s_NoArgument = new HashSet<string> { "Awake", "OnEnable", "Start", "FixedUpdate", "Update", "LateUpdate", "OnDisable", "OnDestroy" };
        internal static MethodInfo Find(Type type, string name)
        {
            if (s_Methods.TryGetValue((type, name), out var m)) return m;
            int most = s_NoArgument.Contains(name) ? 0 : 1;
            for (var t = type; t != null && t != typeof(Object) && m == null; t = t.BaseType)
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                     .Where(x => x.Name == name && x.GetParameters().Length <= most && !x.IsGenericMethodDefinition)
                     .OrderBy(x => x.GetParameters().Length).FirstOrDefault();
            return s_Methods[(type, name)] = m;
        }
        internal static int Order(Type type)
        {
            if (!s_Order.TryGetValue(type, out var o))
                s_Order[type] = o = type.GetCustomAttributes(typeof(DefaultExecutionOrder), true).OfType<DefaultExecutionOrder>().FirstOrDefault()?.order ?? 0;
            return o;
        }
        internal static object Call(Object target, string name, object arg = null)
        {
            var m = Find(target.GetType(), name);
            if (m == null) return null;
            try
            {
                var ps = m.GetParameters();
                return m.Invoke(target, ps.Length == 0 ? null : new[] { arg });
            }
            catch (TargetInvocationException e) { Report(e.InnerException ?? e); return null; }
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
            {
                foreach (var c in g.m_Components.ToArray())
                {
                    if (c is Behaviour b && b.enabled && c.m_Awoken && Object.Alive(c)) Call(c, "OnDisable");
                    if (c is MonoBehaviour mb) mb.StopAllCoroutines();
                }
            }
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
