// A stand-in for the host, not the host: the engine's scenes and UnityEvents. Only the members the plug-in calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public struct Scene : IEquatable<Scene>
    {
        internal int m_Handle; internal string m_Name;
        internal Scene(int handle, string name) { m_Handle = handle; m_Name = name; }
        public int handle => m_Handle;
        public string name { get => m_Name; set => m_Name = value; }
        public string path => m_Name == null ? "" : "Assets/Scenes/" + m_Name + ".unity";
        public bool IsValid() => m_Handle != 0;
        public GameObject[] GetRootGameObjects() { var self = this; return Object.s_Live.OfType<GameObject>().Where(g => Object.Alive(g) && g.transform.parent == null && g.scene == self).ToArray(); }
        public static bool operator ==(Scene a, Scene b) => a.m_Handle == b.m_Handle;
        public static bool operator !=(Scene a, Scene b) => a.m_Handle != b.m_Handle;
        public bool Equals(Scene o) => m_Handle == o.m_Handle;
        public override bool Equals(object o) => o is Scene s && Equals(s);
        public override int GetHashCode() => m_Handle;
    }

    public static class SceneManager
    {
        static int s_NextHandle = 1;
        static Scene s_Active = new Scene(s_NextHandle++, "StandInScene");
        internal static readonly Scene s_DontDestroyScene = new Scene(-1, "DontDestroyOnLoad");
        public static event Action<Scene, Scene> activeSceneChanged;
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static Scene GetActiveScene() => s_Active;

        // Replaces the active scene at once: the old scene's objects (all but those kept by DontDestroyOnLoad) are destroyed.
        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            var old = s_Active;
            if (mode == LoadSceneMode.Single)
            {
                foreach (var g in old.GetRootGameObjects()) Object.DestroyImmediate(g);
                sceneUnloaded?.Invoke(old);
            }
            var scene = new Scene(s_NextHandle++, sceneName);
            s_Active = scene;
            Time.s_LevelLoadTime = Time.time;
            activeSceneChanged?.Invoke(old, scene);
            sceneLoaded?.Invoke(scene, mode);
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);

    public abstract class UnityEventBase
    {
        protected abstract void Clear();
    }
    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        readonly List<UnityAction> m_Calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => m_Calls.Add(call);
        public void RemoveListener(UnityAction call) => m_Calls.Remove(call);
        public void Invoke() { foreach (var c in m_Calls.ToArray()) c(); }
        protected override void Clear() => m_Calls.Clear();
    }
    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        readonly List<UnityAction<T0>> m_Calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => m_Calls.Add(call);
        public void RemoveListener(UnityAction<T0> call) => m_Calls.Remove(call);
        public void Invoke(T0 arg0) { foreach (var c in m_Calls.ToArray()) c(arg0); }
        protected override void Clear() => m_Calls.Clear();
    }
    [Serializable]
    public class UnityEvent<T0, T1> : UnityEventBase
    {
        readonly List<UnityAction<T0, T1>> m_Calls = new List<UnityAction<T0, T1>>();
        public void AddListener(UnityAction<T0, T1> call) => m_Calls.Add(call);
        public void RemoveListener(UnityAction<T0, T1> call) => m_Calls.Remove(call);
        public void Invoke(T0 arg0, T1 arg1) { foreach (var c in m_Calls.ToArray()) c(arg0, arg1); }
        protected override void Clear() => m_Calls.Clear();
    }
}
