// A stand-in for the host, not the host: language tokens read from the folders mods add. Only the members the plug-in calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace RoR2
{
    /// <summary>
    /// Token → string tables per language. Folders come from <c>collectLanguageRootFolders</c> (raised with a List&lt;string&gt; when the
    /// tables are first needed, and again by <c>Language.StandInReload()</c>). In each root folder, a subfolder per language ("en", ...)
    /// holds token files; files directly in a root count as English. A token file ("*.json" or "*.txt") is one JSON object of
    /// token → string; an object under the key "strings" is read the same way. An unknown token reads as the token itself.
    /// </summary>
    public class Language
    {
        public static event Action<List<string>> collectLanguageRootFolders;
        static readonly Dictionary<string, Language> s_Languages = new Dictionary<string, Language>(StringComparer.OrdinalIgnoreCase);
        static bool s_Loaded;
        static string s_Current = "en";

        public readonly string name;
        readonly Dictionary<string, string> strings = new Dictionary<string, string>(StringComparer.Ordinal);
        readonly Dictionary<string, string> manual = new Dictionary<string, string>(StringComparer.Ordinal);
        Language(string name) { this.name = name; }

        public static Language english => Find("en", true);
        public static Language currentLanguage { get { EnsureLoaded(); return Find(s_Current, true); } }
        static Language Find(string name, bool create)
        {
            if (s_Languages.TryGetValue(name, out var l)) return l;
            if (!create) return null;
            return s_Languages[name] = new Language(name);
        }

        public static string GetString(string token) => currentLanguage.GetLocalizedStringByToken(token);

        public string GetLocalizedStringByToken(string token)
        {
            if (string.IsNullOrEmpty(token)) return "";
            if (manual.TryGetValue(token, out var s) || strings.TryGetValue(token, out s)) return s;
            if (this != english && english.TokenIsRegistered(token)) return english.GetLocalizedStringByToken(token);
            return token;
        }
        public bool TokenIsRegistered(string token) => token != null && (manual.ContainsKey(token) || strings.ContainsKey(token));

        static void EnsureLoaded() { if (!s_Loaded) StandInReload(); }
        /// <summary>Collects the root folders again and reads every token file in them.</summary>
        public static void StandInReload()
        {
            s_Loaded = true;
            foreach (var l in s_Languages.Values) l.strings.Clear();
            var roots = new List<string>();
            collectLanguageRootFolders?.Invoke(roots);
            foreach (var root in roots.Where(Directory.Exists).Distinct())
            {
                foreach (var file in TokenFiles(root)) Find("en", true).Read(file);
                foreach (var dir in Directory.GetDirectories(root))
                {
                    var language = Find(Path.GetFileName(dir), true);
                    foreach (var file in TokenFiles(dir)) language.Read(file);
                }
            }
        }
        static IEnumerable<string> TokenFiles(string dir) => Directory.GetFiles(dir, "*.json").Concat(Directory.GetFiles(dir, "*.txt")).OrderBy(f => f, StringComparer.Ordinal);
        void Read(string file)
        {
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(file), new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
                if (doc.RootElement.ValueKind != JsonValueKind.Object) return;
                var table = doc.RootElement.TryGetProperty("strings", out var inner) && inner.ValueKind == JsonValueKind.Object ? inner : doc.RootElement;
                foreach (var p in table.EnumerateObject()) if (p.Value.ValueKind == JsonValueKind.String) strings[p.Name] = p.Value.GetString();
            }
            catch (Exception e) when (e is JsonException || e is IOException) { UnityEngine.Debug.LogError("Language file " + file + " unreadable: " + e.Message); }
        }
    }
}
