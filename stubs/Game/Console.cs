// A stand-in for the host, not the host: the developer console and its command discovery. Only the members the plug-in calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;

namespace HG.Reflection
{
    /// <summary>
    /// Attributes the game finds by searching assemblies. Only assemblies marked
    /// <c>[assembly: HG.Reflection.SearchableAttribute.OptIn]</c> are searched.
    /// </summary>
    public abstract class SearchableAttribute : Attribute
    {
        [AttributeUsage(AttributeTargets.Assembly)]
        public sealed class OptInAttribute : Attribute { }

        public object target { get; private set; }

        /// <summary>Every attribute of type T on the members of opted-in assemblies, with its member as target.</summary>
        public static List<T> GetInstances<T>() where T : SearchableAttribute
        {
            var found = new List<T>();
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic && a.IsDefined(typeof(OptInAttribute), false)))
            {
                Type[] types;
                try { types = assembly.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var type in types)
                    foreach (var member in type.GetMembers(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                        foreach (var attribute in member.GetCustomAttributes<T>(false)) { attribute.target = member; found.Add(attribute); }
            }
            return found;
        }
    }
}

namespace RoR2
{
    /// <summary>
    /// Only None exists in this stub. The game's flags include Cheat and ExecuteOnServer, which
    /// decide where a command may run.
    /// </summary>
    [Flags] public enum ConVarFlags { None = 0 }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class ConCommandAttribute : HG.Reflection.SearchableAttribute
    {
        public string commandName; public ConVarFlags flags; public string helpText = "";
    }

    public struct ConCommandArgs
    {
        public List<string> userArgs;
        public int Count => userArgs?.Count ?? 0;
        public void CheckArgumentCount(int count) { if (Count < count) throw new ArgumentException($"Command requires {count} argument(s); {Count} given."); }
        public string GetArgString(int index) { CheckArgumentCount(index + 1); return userArgs[index]; }
    }

    /// <summary>
    /// The console. <c>SubmitCmd</c> runs a line ("name arg1 \"arg 2\"; next ..."); commands are the static methods taking
    /// ConCommandArgs that carry [ConCommand], found only in assemblies marked <c>[assembly: HG.Reflection.SearchableAttribute.OptIn]</c>.
    /// Every line and its outcome is kept in <c>log</c>.
    /// </summary>
    public class Console
    {
        static Console s_Instance;
        public static Console instance => s_Instance ??= new Console();
        readonly Dictionary<string, Action<ConCommandArgs>> commands = new Dictionary<string, Action<ConCommandArgs>>(StringComparer.OrdinalIgnoreCase);
        readonly HashSet<Assembly> scanned = new HashSet<Assembly>();
        public readonly List<string> log = new List<string>();

        void Scan()
        {
            var fresh = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic && !scanned.Contains(a)).ToArray();
            if (fresh.Length == 0) return;
            foreach (var a in fresh) scanned.Add(a);
            foreach (var attribute in HG.Reflection.SearchableAttribute.GetInstances<ConCommandAttribute>())
            {
                if (!(attribute.target is MethodInfo method) || !method.IsStatic || !fresh.Contains(method.Module.Assembly)) continue;
                var ps = method.GetParameters();
                if (ps.Length != 1 || ps[0].ParameterType != typeof(ConCommandArgs) || string.IsNullOrEmpty(attribute.commandName)) continue;
                commands[attribute.commandName] = args => method.Invoke(null, new object[] { args });
            }
        }

        /// <summary>
        /// recordSubmit is ignored here. In the game it logs the line and adds it to the console's
        /// history of submitted commands.
        /// </summary>
        public void SubmitCmd(NetworkUser sender, string cmd, bool recordSubmit = false)
        {
            foreach (var line in SplitCommands(cmd ?? ""))
            {
                if (line.Count == 0) continue;
                RunCmd(sender, line[0], line.Skip(1).ToList());
            }
        }
        public void SubmitCmd(LocalUser sender, string cmd, bool recordSubmit = false) => SubmitCmd(sender?.currentNetworkUser, cmd, recordSubmit);

        /// <summary>
        /// The sender is never consulted and no flag is checked, so every command runs locally
        /// here. In the game, commands flagged ExecuteOnServer are forwarded to the server, and
        /// cheat commands refuse to run unless cheats are enabled.
        /// </summary>
        public void RunCmd(NetworkUser sender, string concommandName, List<string> userArgs)
        {
            Scan();
            Log("> " + concommandName + (userArgs.Count > 0 ? " " + string.Join(" ", userArgs) : ""));
            if (!commands.TryGetValue(concommandName, out var command)) { Log("Command \"" + concommandName + "\" not found."); return; }
            try { command(new ConCommandArgs { userArgs = userArgs }); }
            catch (TargetInvocationException e) { Log("Command \"" + concommandName + "\" failed: " + e.InnerException?.Message); UnityEngine.Debug.LogError(e.InnerException); }
        }
        public void Log(string text) => log.Add(text);

        static List<List<string>> SplitCommands(string text)
        {
            var result = new List<List<string>> { new List<string>() };
            var current = new StringBuilder(); bool quoted = false, has = false;
            void Flush() { if (has) result[result.Count - 1].Add(current.ToString()); current.Clear(); has = false; }
            foreach (var ch in text)
            {
                if (ch == '"') { quoted = !quoted; has = true; continue; }
                if (!quoted && (ch == ';' || ch == '\n')) { Flush(); result.Add(new List<string>()); continue; }
                if (!quoted && char.IsWhiteSpace(ch)) { Flush(); continue; }
                current.Append(ch); has = true;
            }
            Flush();
            return result;
        }
    }
}
