// A stand-in for the host, not the host: the BepInEx plug-in loader (plug-in base, attributes, paths, logging). Only the members the plug-in calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID; this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : null;
        }
        public string GUID { get; protected set; }
        public string Name { get; protected set; }
        public Version Version { get; protected set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) : this(DependencyGUID) { this.MinimumVersion = System.Version.Parse(MinimumDependencyVersion); }
        public string DependencyGUID { get; protected set; }
        public DependencyFlags Flags { get; protected set; }
        public Version MinimumVersion { get; protected set; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public IEnumerable<BepInDependency> Dependencies { get; internal set; }
        public string TypeName { get; internal set; }
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public override string ToString() => $"{Metadata?.Name} {Metadata?.Version}";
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
            if (metadata == null) throw new InvalidOperationException("Can't create an instance of " + type.FullName + " because it inherits from BaseUnityPlugin and the BepInPlugin attribute is missing.");
            var location = StandInChainloader.s_NextLocation ?? type.Assembly.Location;
            StandInChainloader.s_NextLocation = null;
            Info = new PluginInfo
            {
                Metadata = metadata, TypeName = type.FullName, Location = location, Instance = this,
                Dependencies = type.GetCustomAttributes(typeof(BepInDependency), true).Cast<BepInDependency>().ToArray(),
            };
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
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
    /// component to the shared manager object (so Info, Logger and Config exist, then Awake runs) and lists it in
    /// <c>Plugins</c> by GUID. <c>location</c> overrides Info.Location (default: the plug-in's assembly file).
    /// </summary>
    public static class StandInChainloader
    {
        internal static string s_NextLocation;
        static GameObject s_Manager;
        public static readonly Dictionary<string, PluginInfo> Plugins = new Dictionary<string, PluginInfo>();
        public static T Load<T>(string location = null) where T : BaseUnityPlugin
        {
            if (!s_Manager) { s_Manager = new GameObject("BepInEx_Manager"); UnityEngine.Object.DontDestroyOnLoad(s_Manager); }
            s_NextLocation = location;
            try
            {
                var plugin = s_Manager.AddComponent<T>();
                if (plugin) Plugins[plugin.Info.Metadata.GUID] = plugin.Info;
                return plugin;
            }
            finally { s_NextLocation = null; }
        }
    }
}

namespace BepInEx.Logging
{
    [Flags] public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = Fatal | Error | Warning | Message | Info | Debug }

    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ManualLogSource source) { Data = data; Level = level; Source = source; }
        public object Data { get; }
        public LogLevel Level { get; }
        public ManualLogSource Source { get; }
        public override string ToString() => $"[{Level,-7}:{Source?.SourceName,10}] {Data}";
    }

    /// <summary>A named log. Each line goes to the console as "[Level  :Source] message" and to <c>Logger.StandInLineWritten</c>.</summary>
    public class ManualLogSource : IDisposable
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        public event EventHandler<LogEventArgs> LogEvent;
        public void Log(LogLevel level, object data)
        {
            var args = new LogEventArgs(data, level, this);
            LogEvent?.Invoke(this, args);
            Logger.Write(args);
        }
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void Dispose() => Logger.Sources.Remove(this);
    }

    public static class Logger
    {
        public static readonly List<ManualLogSource> Sources = new List<ManualLogSource>();
        /// <summary>Stand-in: raised with every line written (level, source name, message text).</summary>
        public static event Action<LogLevel, string, string> StandInLineWritten;
        /// <summary>Stand-in: whether lines are echoed to the console (default true).</summary>
        public static bool StandInEcho = true;
        public static ManualLogSource CreateLogSource(string sourceName) { var s = new ManualLogSource(sourceName); Sources.Add(s); return s; }
        internal static void Write(LogEventArgs e)
        {
            if (StandInEcho) Console.WriteLine($"[{e.Level,-7}:{e.Source?.SourceName}] {e.Data}");
            StandInLineWritten?.Invoke(e.Level, e.Source?.SourceName, e.Data?.ToString() ?? "");
        }
        internal static readonly ManualLogSource Internal = new ManualLogSource("BepInEx");
    }
}
