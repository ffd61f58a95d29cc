// A stand-in for the host, not the host: the engine's scenes and UnityEvents. Only the members the plug-in calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal int m_Handle; internal string m_Name;
        internal Scene(int handle, string name) { m_Handle = handle; m_Name = name; }
        public int handle => m_Handle;
        public string name { get => m_Name; set => m_Name = value; }
    }

    public static class SceneManager
    {
        static int s_NextHandle = 1;
        /// <summary>
        /// GetActiveScene always returns this one scene, with handle 1; Unity returns whichever
        /// loaded scene is active at the time of the call.
        /// </summary>
        static Scene s_Active = new Scene(s_NextHandle++, "StandInScene");
        public static Scene GetActiveScene() => s_Active;
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    [Serializable]
    public class UnityEvent
    {
        readonly List<UnityAction> m_Calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => m_Calls.Add(call);
        public void Invoke() { foreach (var c in m_Calls.ToArray()) c(); }
    }
    [Serializable]
    public class UnityEvent<T0>
    {
        readonly List<UnityAction<T0>> m_Calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => m_Calls.Add(call);
        public void Invoke(T0 arg0) { foreach (var c in m_Calls.ToArray()) c(arg0); }
    }
}
