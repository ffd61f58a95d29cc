// A stand-in for the host, not the host: the engine's Time, Debug, Application and the frame loop. Only the members the plug-in calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        // The clocks are kept in double, as the engine keeps them, so frame time and fixed time do not drift apart over a long run.
        public static float time { get => inFixedTimeStep ? fixedTime : (float)s_Time; internal set => s_Time = value; }
        internal static double s_Time, s_UnscaledTime, s_FixedTime, s_FixedUnscaledTime;
        public static float deltaTime => inFixedTimeStep ? fixedDeltaTime : s_DeltaTime;
        internal static float s_DeltaTime;
        public static float unscaledTime { get => (float)s_UnscaledTime; internal set => s_UnscaledTime = value; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedTime { get => (float)s_FixedTime; internal set => s_FixedTime = value; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        public static bool inFixedTimeStep { get; internal set; }
    }

    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public static class Debug
    {
        static void Write(LogType type, object message)
        {
            string text = message?.ToString() ?? "Null";
            string prefix = type switch { LogType.Log => "[Unity] ", LogType.Warning => "[Unity warning] ", _ => "[Unity error] " };
            if (StandInHost.EchoLog) Console.WriteLine(prefix + text);
            Application.RaiseLog(text, "", type);
        }
        public static void Log(object message) => Write(LogType.Log, message);
        public static void Log(object message, Object context) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception);
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        internal static void RaiseLog(string text, string stack, LogType type)
        {
            logMessageReceived?.Invoke(text, stack, type);
            logMessageReceivedThreaded?.Invoke(text, stack, type);
        }
        public static bool isBatchMode => StandInHost.BatchMode;
        static string s_DataRoot;
        static string DataRoot
        {
            get
            {
                if (s_DataRoot == null) { s_DataRoot = Path.Combine(Path.GetTempPath(), "standin-host-" + Environment.ProcessId); Directory.CreateDirectory(s_DataRoot); }
                return s_DataRoot;
            }
        }
    }

    // The frame loop of the stand-in: tests and the example drive the engine through it.
    public static class StandInHost
    {
        public static bool EchoLog = true;
        public static readonly List<Exception> Exceptions = new List<Exception>();
        public static Action<GameObject, PrimitiveType> OnPrimitiveCreated;
        // When on, the physics queries see the flat ground (the plane y = 0, layer "World").
        public static bool GroundEnabled = true;
        // What Application.isBatchMode answers: off by default, so the plug-in's visual paths run (and keep state).
        public static bool BatchMode;

        // Input: a pressed key is held until released; GetKeyDown/GetKeyUp are true during the next frame only.
        public static void PressKey(KeyCode key) => Input.Press(key);
        public static void ReleaseKey(KeyCode key) => Input.Release(key);
        // A wheel step (positive is up) seen by the next frame.
        public static void ScrollWheel(float step) => Input.mouseScrollDelta = new Vector2(0f, step);
        static float s_FixedAccumulator;

        public static void RunFrames(int n, float dt = 1f / 60f) { for (int i = 0; i < n; i++) RunFrame(dt); }
        public static void RunFrame(float dt = 1f / 60f)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = dt;
            Time.s_UnscaledTime += dt;
            Time.s_DeltaTime = Mathf.Min(dt, Time.maximumDeltaTime) * Time.timeScale;
            Time.s_Time += Time.s_DeltaTime;

            foreach (var o in Object.s_Scheduled.Where(o => o.m_DestroyAt <= Time.time).ToArray()) { Object.s_Scheduled.Remove(o); Object.Destroy(o); }

            foreach (var b in Lifecycle.Snapshot())
                if (!b.m_Started && b.isActiveAndEnabled)
                {
                    b.m_Started = true;
                    if (Lifecycle.Call(b, "Start") is System.Collections.IEnumerator routine && b.isActiveAndEnabled) b.StartCoroutine(routine);
                }

            s_FixedAccumulator += Time.s_DeltaTime;
            while (s_FixedAccumulator >= Time.fixedDeltaTime && Time.fixedDeltaTime > 0f)
            {
                s_FixedAccumulator -= Time.fixedDeltaTime;
                Time.s_FixedTime += Time.fixedDeltaTime;
                Time.s_FixedUnscaledTime += Time.fixedDeltaTime;
                Time.inFixedTimeStep = true;
                try
                {
                    Each("FixedUpdate");
                    if (Physics.autoSimulation) Physics.Step(Time.fixedDeltaTime);
                    foreach (var b in Lifecycle.Snapshot()) if (b.isActiveAndEnabled) StepCoroutines(b, Coroutine.Phase.Fixed);
                }
                finally { Time.inFixedTimeStep = false; }
            }

            Each("Update");
            foreach (var b in Lifecycle.Snapshot()) if (!b.m_Destroyed && b.gameObject.activeInHierarchy) b.RunInvokes();
            foreach (var b in Lifecycle.Snapshot()) if (!b.m_Destroyed && b.gameObject.activeInHierarchy) StepCoroutines(b, Coroutine.Phase.Update);
            Each("LateUpdate");
            foreach (var b in Lifecycle.Snapshot()) if (!b.m_Destroyed && b.gameObject.activeInHierarchy) StepCoroutines(b, Coroutine.Phase.EndOfFrame);
            Input.EndFrame();
        }

        static void Each(string message)
        {
            foreach (var b in Lifecycle.Snapshot())
                if (b.m_Started && b.isActiveAndEnabled) Lifecycle.Call(b, message);
        }
        static void StepCoroutines(MonoBehaviour b, Coroutine.Phase phase)
        {
            foreach (var c in b.m_Coroutines.ToArray())
            {
                if (b.m_Destroyed || !b.gameObject.activeInHierarchy) return;
                if (!c.Step(phase)) b.m_Coroutines.Remove(c);
            }
        }
    }
}

namespace UnityEngine
{
    public class MissingReferenceException : SystemException { public MissingReferenceException() { } public MissingReferenceException(string message) : base(message) { } public MissingReferenceException(string message, Exception inner) : base(message, inner) { } }
}
