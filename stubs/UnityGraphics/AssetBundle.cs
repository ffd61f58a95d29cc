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
//     <Type> is a component class name. A key is a field or property of the component (public or not; "controller"
//     stands for an Animator's runtimeAnimatorController); a key that is no member goes to the component's StandInAdd(name, Transform)
//     (the ChildLocator's "<child name> = <transform name>"). Values: the name of an object in the same prefab (its component of
//     the member's type), a controller's asset path in this listing, or an avatar's name (an Avatar of that name is made).
//   - Inside a controller:
//       layer <name>                              a layer (index = order; the first state listed is its default state), holding
//         state <name>                            its states;
//       parameter <Bool|Float|Int|Trigger> <name> and the controller's parameters (not kept: an animator keeps any parameter set).
//
// LoadFromFile gives null (with an error logged) for a missing file.
// LoadAsset matches asset paths case-insensitively and the asset's type; each asset is built once. A prefab is built with
// identity local poses and kept under an inactive holder, as a prefab is no part of a scene: its components wake when a clone
// of it is activated.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        sealed class Node { public int level; public string text; public readonly List<Node> children = new List<Node>(); }
        static Dictionary<string, Type> s_Types;

        List<Node> m_Assets = new List<Node>();
        readonly Dictionary<Node, Object> m_Built = new Dictionary<Node, Object>();
        GameObject m_Holder;
        AssetBundle() { }

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) { Debug.LogError($"Unable to open archive file: {path}"); return null; }
            return new AssetBundle { name = Path.GetFileName(path), m_Assets = Read(File.ReadAllLines(path)) };
        }

        // The indentation tree of the listing.
        static List<Node> Read(string[] lines)
        {
            var top = new List<Node>(); var stack = new List<Node>();
            foreach (var line in lines)
            {
                string raw = line.TrimEnd(), text = raw.TrimStart();
                if (text.Length == 0 || text.StartsWith("#")) continue;
                var node = new Node { level = (raw.Length - text.Length) / 2, text = text };
                while (stack.Count > node.level) stack.RemoveAt(stack.Count - 1);
                if (node.level == 0) top.Add(node);
                else stack[stack.Count - 1].children.Add(node);
                stack.Add(node);
            }
            return top;
        }
        static Type AssetKind(Node n) => n.text.StartsWith("GameObject:") ? typeof(GameObject) : n.text.StartsWith("RuntimeAnimatorController:") ? typeof(RuntimeAnimatorController) : null;
        static string AssetPath(Node n) => n.text.Substring(n.text.IndexOf(':') + 1).Trim();

        Node Find(string name) => m_Assets.FirstOrDefault(a => string.Equals(AssetPath(a), name, StringComparison.OrdinalIgnoreCase));

        public T LoadAsset<T>(string name) where T : Object
        {
            var node = Find(name);
            return node == null || !typeof(T).IsAssignableFrom(AssetKind(node)) ? null : (T)Build(node);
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
                if (words[0] == "layer")
                {
                    var states = n.children.Select(s => s.text.Substring(6).Trim()).ToArray();
                    c.StandInAddLayer(words[1].Trim(), states);
                }
            }
            return c;
        }

        GameObject BuildPrefab(Node asset)
        {
            if (!m_Holder) { m_Holder = new GameObject("AssetBundle " + name); m_Holder.SetActive(false); DontDestroyOnLoad(m_Holder); m_Holder.hideFlags = HideFlags.HideAndDontSave; }
            var components = new List<(Node line, GameObject owner)>();
            GameObject Make(Node n, Transform parent)
            {
                var go = new GameObject(n.text);
                go.transform.SetParent(parent, false);
                foreach (var child in n.children)
                {
                    if (child.text.StartsWith("+")) components.Add((child, go));
                    else Make(child, go.transform);
                }
                return go;
            }
            var root = Make(asset.children[0], m_Holder.transform);
            // Objects first, then the components in listing order, then their settings, so settings may name any object or component.
            var added = new List<(Component component, string settings)>();
            foreach (var (line, owner) in components)
            {
                var text = line.text.Substring(1).Trim(); int colon = text.IndexOf(':');
                var type = TypeNamed((colon < 0 ? text : text.Substring(0, colon)).Trim());
                added.Add((owner.AddComponent(type), colon < 0 ? "" : text.Substring(colon + 1)));
            }
            foreach (var (component, settings) in added)
                foreach (var setting in settings.Split(';').Select(s => s.Trim()).Where(s => s.Length > 0))
                {
                    int eq = setting.IndexOf('=');
                    Set(component, setting.Substring(0, eq).Trim(), setting.Substring(eq + 1).Trim(), root);
                }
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
                    if (!s_Types.ContainsKey(t.Name)) s_Types[t.Name] = t;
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
            target.GetType().GetMethod("StandInAdd", Members, null, new[] { typeof(string), typeof(Transform) }, null).Invoke(target, new object[] { key, Parse(typeof(Transform), value, root) });
        }

        object Parse(Type type, string value, GameObject root)
        {
            if (typeof(RuntimeAnimatorController).IsAssignableFrom(type)) return Build(Find(value));
            if (type == typeof(Avatar)) return new Avatar { name = value };
            return root.GetComponentsInChildren<Transform>(true).First(t => t.name == value).GetComponent(type);
        }
    }
}
