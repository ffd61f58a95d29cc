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
        internal static double s_Time, s_UnscaledTime, s_FixedTime;
        public static float deltaTime => inFixedTimeStep ? fixedDeltaTime : s_DeltaTime;
        internal static float s_DeltaTime;
        public static float unscaledTime { get => (float)s_UnscaledTime; internal set => s_UnscaledTime = value; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedTime { get => (float)s_FixedTime; internal set => s_FixedTime = value; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
        public static bool inFixedTimeStep { get; internal set; }
    }

    public static class Debug
    {
        public static void LogWarning(object message) => Console.WriteLine("[Unity warning] " + (message?.ToString() ?? "Null"));
        public static void LogError(object message) => Console.WriteLine("[Unity error] " + (message?.ToString() ?? "Null"));
        public static void LogException(Exception exception) => Console.WriteLine("[Unity error] " + exception);
    }

    // The stand-in is a windowed player, not a headless one.
    public static class Application
    {
        public static bool isBatchMode => false;
    }

    // The frame loop of the stand-in: tests and the example drive the engine through it.
    public static class StandInHost
    {
        public static readonly List<Exception> Exceptions = new List<Exception>();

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
            Time.s_DeltaTime = dt * Time.timeScale;
            Time.s_Time += Time.s_DeltaTime;

            foreach (var o in Object.s_Scheduled.Where(o => o.m_DestroyAt <= Time.time).ToArray()) { Object.s_Scheduled.Remove(o); Object.Destroy(o); }

            foreach (var b in Lifecycle.Snapshot())
                if (!b.m_Started && b.isActiveAndEnabled)
                {
                    b.m_Started = true;
                    Lifecycle.Call(b, "Start");
                }

            s_FixedAccumulator += Time.s_DeltaTime;
            while (s_FixedAccumulator >= Time.fixedDeltaTime && Time.fixedDeltaTime > 0f)
            {
                s_FixedAccumulator -= Time.fixedDeltaTime;
                Time.s_FixedTime += Time.fixedDeltaTime;
                Time.inFixedTimeStep = true;
                try
                {
                    Each("FixedUpdate");
                    Physics.Step(Time.fixedDeltaTime);
                }
                finally { Time.inFixedTimeStep = false; }
            }

            Each("Update");
            Each("LateUpdate");
            Input.EndFrame();
        }

        static void Each(string message)
        {
            foreach (var b in Lifecycle.Snapshot())
                if (b.m_Started && b.isActiveAndEnabled) Lifecycle.Call(b, message);
        }
    }
}

namespace UnityEngine
{
    public class MissingReferenceException : SystemException { public MissingReferenceException() { } public MissingReferenceException(string message) : base(message) { } public MissingReferenceException(string message, Exception inner) : base(message, inner) { } }
}
