// A stand-in for the host, not the host: language tokens read from the folders mods add. Only the members the plug-in calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace RoR2
{
    /// <summary>
    /// The English token → string table. Folders come from <c>collectLanguageRootFolders</c> (raised with a List&lt;string&gt; when the
    /// table is first needed, and again by <c>Language.StandInReload()</c>). In each root folder, the "en" subfolder holds token files:
    /// a token file ("*.json") is one JSON object of token → string. An unknown token reads as the token itself.
    /// </summary>
    public class Language
    {
        public static event Action<List<string>> collectLanguageRootFolders;
        static readonly Dictionary<string, string> s_Strings = new Dictionary<string, string>(StringComparer.Ordinal);
        static bool s_Loaded;

        public static string GetString(string token)
        {
            if (!s_Loaded) StandInReload();
            if (string.IsNullOrEmpty(token)) return "";
            return s_Strings.TryGetValue(token, out var s) ? s : token;
        }

        /// <summary>Collects the root folders again and reads every token file in them.</summary>
        public static void StandInReload()
        {
            s_Loaded = true;
            s_Strings.Clear();
            var roots = new List<string>();
            collectLanguageRootFolders?.Invoke(roots);
            foreach (var dir in roots.Select(r => Path.Combine(r, "en")).Where(Directory.Exists).Distinct())
                foreach (var file in Directory.GetFiles(dir, "*.json").OrderBy(f => f, StringComparer.Ordinal)) Read(file);
        }
        static void Read(string file)
        {
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(file), new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
                if (doc.RootElement.ValueKind != JsonValueKind.Object) return;
                foreach (var p in doc.RootElement.EnumerateObject()) if (p.Value.ValueKind == JsonValueKind.String) s_Strings[p.Name] = p.Value.GetString();
            }
            catch (Exception e) when (e is JsonException || e is IOException) { UnityEngine.Debug.LogError("Language file " + file + " unreadable: " + e.Message); }
        }
    }
}
