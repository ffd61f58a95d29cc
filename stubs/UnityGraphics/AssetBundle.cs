// A stand-in for the host, not the host: the engine's AssetBundle, reading a plain-text listing in place of a built bundle. Only the members the plug-in calls.
//
// The listing placeholder (UTF-8 text; the grammar the plug-in's placeholder file states in its own header):
//   - Lines starting with '#' (after optional spaces) and blank lines are ignored. Indentation is two spaces per level.
//   - Top level, one of:
//       GameObject: <asset path>                  a prefab; the next level holds its one root object
//       RuntimeAnimatorController: <asset path>   an animator controller
//   - Inside a prefab:
//       <name>                                    an object (the whole rest of the line is its name, spaces and commas included);
//                                                 object lines one level deeper are its children, in order
//       + <Type>                                  a component on the object line above it (one level deeper than that object)
//       + <Type>: <key> = <value>; <key> = <value>  the same with settings (split on ';', then on the first '=')
//     <Type> is a component class name, short or full. A key is a field or property of the component (public or not; "controller"
//     stands for an Animator's runtimeAnimatorController); a key that is no member goes to the component's StandInAdd(name, Transform)
//     (the ChildLocator's "<child name> = <transform name>"). Values: text; numbers; true/false; enum names; vectors and colours as
//     numbers separated by spaces; for an object reference, the name (or '/' path from the root) of an object in the same prefab
//     (its GameObject, Transform or component of the member's type), a controller's asset path in this listing, or an avatar's name
//     (an Avatar of that name is made).
//   - Inside a controller:
//       layer <name>                              a layer (index = order; the first state listed is its default state), holding
//         state <name>                            its states;
//       parameter <Bool|Float|Int|Trigger> <name> and the controller's parameters.
//
// LoadFromFile gives null (with an error logged) for a missing file or one that is not such a listing (a built bundle, say).
// LoadAsset matches asset paths case-insensitively (in full, or by file name with or without extension) and the asset's type;
// each asset is built once. A prefab is built with identity local poses and kept under an inactive holder, as a prefab is no
// part of a scene: its components wake when a clone of it is activated.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        sealed class Node { public int level, line; public string text; public readonly List<Node> children = new List<Node>(); }
        static readonly List<AssetBundle> s_Loaded = new List<AssetBundle>();
        static Dictionary<string, Type> s_Types;

        string m_File;
        List<Node> m_Assets = new List<Node>();
        readonly Dictionary<Node, Object> m_Built = new Dictionary<Node, Object>();
        readonly Dictionary<string, Avatar> m_Avatars = new Dictionary<string, Avatar>(StringComparer.Ordinal);
        GameObject m_Holder;
        AssetBundle() { }

        public static AssetBundle LoadFromFile(string path) => LoadFromFile(path, 0u, 0ul);
        public static AssetBundle LoadFromFile(string path, uint crc, ulong offset)
        {
            string full;
            try { full = Path.GetFullPath(path); } catch (Exception) { full = path; }
            if (!File.Exists(full)) { Debug.LogError($"Unable to open archive file: {path}"); return null; }
            if (s_Loaded.Any(b => b && string.Equals(b.m_File, full, StringComparison.OrdinalIgnoreCase)))
            { Debug.LogError($"The AssetBundle '{path}' can't be loaded because another AssetBundle with the same files is already loaded."); return null; }
            try
            {
                var bundle = new AssetBundle { m_File = full, name = Path.GetFileName(full), m_Assets = Read(File.ReadAllLines(full)) };
                s_Loaded.Add(bundle);
                return bundle;
            }
            catch (InvalidDataException e) { Debug.LogError($"Failed to read data for the AssetBundle '{path}': {e.Message}"); return null; }
        }

        // The indentation tree of the listing; top-level lines must be asset lines.
        static List<Node> Read(string[] lines)
        {
            var top = new List<Node>(); var stack = new List<Node>();
            for (int i = 0; i < lines.Length; i++)
            {
                string raw = lines[i].TrimEnd(), text = raw.TrimStart();
                if (text.Length == 0 || text.StartsWith("#")) continue;
                int indent = raw.Length - text.Length;
                if (raw.Substring(0, indent).Contains('\t') || indent % 2 != 0) throw new InvalidDataException($"line {i + 1}: indent with two spaces per level");
                var node = new Node { level = indent / 2, line = i + 1, text = text };
                while (stack.Count > node.level) stack.RemoveAt(stack.Count - 1);
                if (stack.Count != node.level) throw new InvalidDataException($"line {i + 1}: indented deeper than its parent");
                if (node.level == 0)
                {
                    if (AssetKind(node) == null) throw new InvalidDataException($"line {i + 1}: expected 'GameObject: <path>' or 'RuntimeAnimatorController: <path>'");
                    top.Add(node);
                }
                else stack[stack.Count - 1].children.Add(node);
                stack.Add(node);
            }
            return top;
        }
        static Type AssetKind(Node n) => n.text.StartsWith("GameObject:") ? typeof(GameObject) : n.text.StartsWith("RuntimeAnimatorController:") ? typeof(RuntimeAnimatorController) : null;
        static string AssetPath(Node n) => n.text.Substring(n.text.IndexOf(':') + 1).Trim();
        InvalidDataException Bad(Node n, string what) => new InvalidDataException($"Asset bundle listing {Path.GetFileName(m_File)}, line {n.line}: {what}");

        Node Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            return m_Assets.FirstOrDefault(a => string.Equals(AssetPath(a), name, StringComparison.OrdinalIgnoreCase))
                ?? m_Assets.FirstOrDefault(a => string.Equals(Path.GetFileName(AssetPath(a)), name, StringComparison.OrdinalIgnoreCase) || string.Equals(Path.GetFileNameWithoutExtension(AssetPath(a)), name, StringComparison.OrdinalIgnoreCase));
        }

        public T LoadAsset<T>(string name) where T : Object => LoadAsset(name, typeof(T)) as T;
        public Object LoadAsset(string name, Type type)
        {
            if (!this) throw new InvalidOperationException("The AssetBundle has been unloaded.");
            if (name == null) throw new ArgumentNullException(nameof(name));
            var node = Find(name);
            return node == null || !type.IsAssignableFrom(AssetKind(node)) ? null : Build(node);
        }

        Object Build(Node asset)
        {
            if (m_Built.TryGetValue(asset, out var done) && done) return done;
            Object result = AssetKind(asset) == typeof(GameObject) ? BuildPrefab(asset) : BuildController(asset);
            m_Built[asset] = result;
            return result;
        }

        RuntimeAnimatorController BuildController(Node asset)
        {
            var c = new RuntimeAnimatorController { name = Path.GetFileNameWithoutExtension(AssetPath(asset)) };
            foreach (var n in asset.children)
            {
                var words = n.text.Split(new[] { ' ' }, 2);
                if (words[0] == "layer" && words.Length == 2)
                {
                    var states = n.children.Select(s => s.text.StartsWith("state ") ? s.text.Substring(6).Trim() : throw Bad(s, "a layer holds 'state <name>' lines")).ToArray();
                    c.StandInAddLayer(words[1].Trim(), states);
                }
                else if (words[0] == "parameter" && words.Length == 2 && words[1].Split(new[] { ' ' }, 2) is var p && p.Length == 2 && Enum.TryParse(p[0], true, out AnimatorControllerParameterType type))
                    c.StandInAddParameter(p[1].Trim(), type);
                else throw Bad(n, "a controller holds 'layer <name>' and 'parameter <Bool|Float|Int|Trigger> <name>' lines");
            }
            return c;
        }

        GameObject BuildPrefab(Node asset)
        {
            if (asset.children.Count != 1 || asset.children[0].text.StartsWith("+")) throw Bad(asset, "a prefab holds exactly one root object");
            if (!m_Holder) { m_Holder = new GameObject("AssetBundle " + name); m_Holder.SetActive(false); DontDestroyOnLoad(m_Holder); m_Holder.hideFlags = HideFlags.HideAndDontSave; }
            var components = new List<(Node line, GameObject owner)>();
            GameObject Make(Node n, Transform parent)
            {
                var go = new GameObject(n.text);
                go.transform.SetParent(parent, false);
                foreach (var child in n.children)
                {
                    if (child.text.StartsWith("+")) { if (child.children.Count > 0) throw Bad(child, "a component line has no children"); components.Add((child, go)); }
                    else Make(child, go.transform);
                }
                return go;
            }
            var root = Make(asset.children[0], m_Holder.transform);
            try
            {
                // Objects first, then the components in listing order, then their settings, so settings may name any object or component.
                var added = new List<(Node line, Component component, string settings)>();
                foreach (var (line, owner) in components)
                {
                    var text = line.text.Substring(1).Trim(); int colon = text.IndexOf(':');
                    var typeName = (colon < 0 ? text : text.Substring(0, colon)).Trim();
                    var type = TypeNamed(typeName) ?? throw Bad(line, $"no component type named '{typeName}'");
                    var component = typeof(Transform).IsAssignableFrom(type) ? (owner.AddComponent(type) ?? owner.transform) : owner.AddComponent(type);
                    if (!component) throw Bad(line, $"{typeName} could not be added to '{owner.name}'");
                    added.Add((line, component, colon < 0 ? "" : text.Substring(colon + 1)));
                }
                foreach (var (line, component, settings) in added)
                    foreach (var setting in settings.Split(';').Select(s => s.Trim()).Where(s => s.Length > 0))
                    {
                        int eq = setting.IndexOf('=');
                        if (eq <= 0) throw Bad(line, $"'{setting}' is not <key> = <value>");
                        try { Set(component, setting.Substring(0, eq).Trim(), setting.Substring(eq + 1).Trim(), root); }
                        catch (Exception e) when (!(e is InvalidDataException)) { throw Bad(line, (e is TargetInvocationException t ? t.InnerException : e)?.Message); }
                    }
            }
            catch { DestroyImmediate(root); throw; }
            return root;
        }

        static Type TypeNamed(string name)
        {
            if (s_Types == null || !s_Types.ContainsKey(name))
            {
                s_Types = new Dictionary<string, Type>(StringComparer.Ordinal);
                foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type[] types; try { types = a.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                    foreach (var t in types.Where(t => typeof(Component).IsAssignableFrom(t) && !t.IsAbstract))
                    { s_Types[t.FullName] = t; if (!s_Types.ContainsKey(t.Name)) s_Types[t.Name] = t; }
                }
            }
            return s_Types.TryGetValue(name, out var found) ? found : null;
        }

        const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        void Set(Component target, string key, string value, GameObject root)
        {
            if (target is Animator && key == "controller") key = nameof(Animator.runtimeAnimatorController);
            for (var t = target.GetType(); t != null; t = t.BaseType)
            {
                var field = t.GetField(key, Members | BindingFlags.DeclaredOnly);
                if (field != null) { field.SetValue(target, Parse(field.FieldType, value, root)); return; }
                var prop = t.GetProperty(key, Members | BindingFlags.DeclaredOnly);
                if (prop != null && prop.CanWrite) { prop.SetValue(target, Parse(prop.PropertyType, value, root)); return; }
            }
            var add = target.GetType().GetMethod("StandInAdd", Members, null, new[] { typeof(string), typeof(Transform) }, null)
                ?? throw new FormatException($"{target.GetType().Name} has no member '{key}'");
            add.Invoke(target, new object[] { key, Parse(typeof(Transform), value, root) });
        }

        object Parse(Type type, string value, GameObject root)
        {
            var inv = CultureInfo.InvariantCulture;
            float[] Numbers() => value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(x => float.Parse(x, inv)).ToArray();
            if (type == typeof(string)) return value;
            if (value == "null" && !type.IsValueType) return null;
            if (type.IsEnum) return Enum.Parse(type, value, true);
            if (type == typeof(bool)) return bool.Parse(value);
            if (type.IsPrimitive) return Convert.ChangeType(value, type, inv);
            if (type == typeof(Vector2)) { var n = Numbers(); return new Vector2(n[0], n[1]); }
            if (type == typeof(Vector3)) { var n = Numbers(); return new Vector3(n[0], n[1], n[2]); }
            if (type == typeof(Vector4)) { var n = Numbers(); return new Vector4(n[0], n[1], n[2], n[3]); }
            if (type == typeof(Quaternion)) { var n = Numbers(); return new Quaternion(n[0], n[1], n[2], n[3]); }
            if (type == typeof(Color)) { var n = Numbers(); return new Color(n[0], n[1], n[2], n.Length > 3 ? n[3] : 1f); }
            if (typeof(RuntimeAnimatorController).IsAssignableFrom(type))
            {
                var node = Find(value);
                return node != null && AssetKind(node) == typeof(RuntimeAnimatorController) ? Build(node) : throw new FormatException($"no controller '{value}' in the listing");
            }
            if (type == typeof(Avatar))
            {
                if (!m_Avatars.TryGetValue(value, out var avatar) || !avatar) m_Avatars[value] = avatar = new Avatar { name = value };
                return avatar;
            }
            if (typeof(Object).IsAssignableFrom(type))
            {
                var go = (value.Contains('/') ? root.transform.Find(value) : root.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == value))?.gameObject
                    ?? throw new FormatException($"no object named '{value}' in the prefab");
                if (type == typeof(GameObject) || type == typeof(Object)) return go;
                return go.GetComponent(type) ?? throw new FormatException($"no {type.Name} on '{value}'");
            }
            throw new FormatException($"cannot read '{value}' as {type.Name}");
        }
    }
}
