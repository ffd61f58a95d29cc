// A stand-in for the host, not the host: the BepInEx plug-in loader (plug-in base, attributes, paths, logging). Only the members the plug-in calls.
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }
        public string GUID { get; protected set; }
        public string Name { get; protected set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1 }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
    }

    public class PluginInfo
    {
        public string Location { get; internal set; }
    }

    /// <summary>
    /// The plug-in base. Its constructor does what BepInEx does before Awake: reads the BepInPlugin attribute into Info
    /// (Location = the plug-in's assembly file, or the folder given to <c>StandInChainloader.Load</c>), makes the Logger
    /// (source = the plug-in's name) and the Config (<c>Paths.ConfigPath/&lt;GUID&gt;.cfg</c>).
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var type = GetType();
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
            var location = StandInChainloader.s_NextLocation ?? type.Assembly.Location;
            StandInChainloader.s_NextLocation = null;
            Info = new PluginInfo { Location = location };
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false);
        }
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    /// <summary>
    /// BepInEx's folders. They hang under <c>BepInExRootPath</c>: by default a "BepInEx" folder next to the entry assembly;
    /// the host part may move it with <c>Paths.StandInSetRoot(folder)</c> (tests: a temporary folder).
    /// </summary>
    public static class Paths
    {
        static string s_Root;
        public static void StandInSetRoot(string folder) { s_Root = folder == null ? null : Path.GetFullPath(folder); }
        public static string BepInExRootPath => s_Root ?? Path.Combine(AppContext.BaseDirectory, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }

    /// <summary>
    /// Host part: loads a plug-in as BepInEx's chain loader would. <c>StandInChainloader.Load&lt;T&gt;()</c> adds the plug-in
    /// component to the shared manager object (so Info, Logger and Config exist, then Awake runs). <c>location</c> overrides
    /// Info.Location (default: the plug-in's assembly file).
    /// </summary>
    public static class StandInChainloader
    {
        internal static string s_NextLocation;
        static GameObject s_Manager;
        public static T Load<T>(string location = null) where T : BaseUnityPlugin
        {
            if (!s_Manager) { s_Manager = new GameObject("BepInEx_Manager"); UnityEngine.Object.DontDestroyOnLoad(s_Manager); }
            s_NextLocation = location;
            try { return s_Manager.AddComponent<T>(); }
            finally { s_NextLocation = null; }
        }
    }
}

namespace BepInEx.Logging
{
    [Flags] public enum LogLevel { Error = 2, Warning = 4, Info = 16 }

    /// <summary>A named log. Each line goes to the console as "[Level  :Source] message" and to <c>Logger.StandInLineWritten</c>.</summary>
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        public void LogError(object data) => Logger.Write(LogLevel.Error, SourceName, data);
        public void LogWarning(object data) => Logger.Write(LogLevel.Warning, SourceName, data);
        public void LogInfo(object data) => Logger.Write(LogLevel.Info, SourceName, data);
    }

    public static class Logger
    {
        /// <summary>Stand-in: raised with every line written (level, source name, message text).</summary>
        public static event Action<LogLevel, string, string> StandInLineWritten;
        /// <summary>Stand-in: whether lines are echoed to the console (default true).</summary>
        public static bool StandInEcho = true;
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
        internal static void Write(LogLevel level, string source, object data)
        {
            if (StandInEcho) Console.WriteLine($"[{level,-7}:{source}] {data}");
            StandInLineWritten?.Invoke(level, source, data?.ToString() ?? "");
        }
    }
}
