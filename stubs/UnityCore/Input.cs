// A stand-in for the host, not the host: the engine's Input, Random, PlayerPrefs, Screen and Resources. Only the members the plug-in calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Simulates per-frame input and a few engine statics. Unlike the engine, Random is seeded with
    /// zero, so every run gives the same sequence, and PlayerPrefs lives only in memory, with Save
    /// writing nothing to disk.
    /// </summary>
    public enum KeyCode
    {
        C = 99, N = 110, V = 118, Y = 121, Z = 122, Alpha1 = 49, Alpha2 = 50, Alpha3 = 51, LeftBracket = 91, RightBracket = 93,
    }

    // Driven by the host part through StandInHost.PressKey/ReleaseKey and ScrollWheel; Down, Up and a wheel step last one frame.
    public static class Input
    {
        static readonly HashSet<KeyCode> s_Held = new HashSet<KeyCode>(), s_Down = new HashSet<KeyCode>(), s_Up = new HashSet<KeyCode>();
        public static bool GetKey(KeyCode key) => s_Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_Down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => s_Up.Contains(key);
        public static Vector2 mouseScrollDelta { get; internal set; }

        internal static void Press(KeyCode k) { if (s_Held.Add(k)) s_Down.Add(k); }
        internal static void Release(KeyCode k) { if (s_Held.Remove(k)) s_Up.Add(k); }
        internal static void EndFrame() { s_Down.Clear(); s_Up.Clear(); mouseScrollDelta = Vector2.zero; }
    }

    public static class Random
    {
        static System.Random s_Random = new System.Random(0);
        public static float value => (float)(s_Random.Next(0, 16777217) / 16777216.0);
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;
        public static int Range(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : s_Random.Next(minInclusive, maxExclusive);
    }

    public static class PlayerPrefs
    {
        static readonly Dictionary<string, object> s_Values = new Dictionary<string, object>();
        public static void SetInt(string key, int value) => s_Values[key] = value;
        public static int GetInt(string key, int defaultValue = 0) => s_Values.TryGetValue(key, out var v) && v is int i ? i : defaultValue;
        public static void Save() { }
    }

    public static class Screen
    {
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.s_Live.OfType<T>().Where(Object.Alive).ToArray();
    }
}
