// Stand-in for Unity's prefab assets: reads a small text file (*.prefab under the resources folder) into a
// placeholder GameObject hierarchy that Instantiate can clone.
//
// Format (not Unity's YAML). An empty file is a blank GameObject. Leading/trailing spaces and blank lines
// are ignored, and so are lines starting with '#'.
//   - The root object is named after the file. "[A]" starts a child A of the root, "[A/B]" a child B of A
//     (a parent must come before its children). The lines after it apply to that object.
//   - Unindented "tag = InGameTag": the object's tag.
//   - Unindented word: a component of that type, added to the object. The type is looked up by name in the
//     loaded assemblies (the game's classes live in assembly "Game"; "MeshRenderer", "Camera", ... are the
//     engine's). "Transform" selects the object's own transform.
//   - Indented "member = value": a public field or settable property of the component above it;
//     "a.b = value" sets member b of the [Serializable] object (or struct) in member a.
//   Values: text to the end of the line for strings; numbers; true/false; vectors, colours, rects as
//   numbers separated by spaces or commas; for GameObject members either "@path", an object of this file
//   ("@" is the root, "@A/B" a child), or the Resources path of a prefab. An empty value is null.
//   A texture member takes the Resources path of a picture: "material.mainTexture = REFS/Picture" on a renderer.
// Example (Prefabs/Stacking/StackingPuzzle.prefab):
//   StackingPuzzle
//     leftPost = @LeftPost
//     board.physicsObject = Prefabs/Stacking/Board
//     board.maxAvailableJR = 2
//   [LeftPost]
//   Transform
//     localPosition = 1.5 0 0
//   MeshRenderer
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace UnityEngine
{
    internal static class PrefabLoader
    {
        private static readonly Dictionary<string, Type> types = new Dictionary<string, Type>();

        internal static GameObject Load(string file, string name, Action<Object> cache)
        {
            GameObject root = new GameObject(name, true);
            cache(root);
            Dictionary<string, GameObject> byPath = new Dictionary<string, GameObject>();
            byPath[""] = root;
            List<(Component target, string member, string value, string where)> sets = new List<(Component, string, string, string)>();
            GameObject current = root;
            Component comp = null;
            string[] lines = File.ReadAllLines(file);
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim(), where = file + ":" + (i + 1);
                if (line.Length == 0 || line.StartsWith("#")) continue;
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    string path = line.Substring(1, line.Length - 2).Trim().Trim('/');
                    int slash = path.LastIndexOf('/');
                    GameObject parent;
                    if (!byPath.TryGetValue(slash < 0 ? "" : path.Substring(0, slash), out parent))
                        throw new FormatException(where + ": the parent of [" + path + "] comes later or not at all");
                    current = new GameObject(path.Substring(slash + 1), true);
                    current.transform.SetParentKeepLocal(parent.transform);
                    byPath[path] = current;
                    comp = null;
                }
                else if (eq < 0)
                {
                    Type type = FindType(line);
                    if (type == null) Debug.LogWarning(where + ": no component type named " + line);
                    comp = type == null ? null : type == typeof(Transform) ? current.transform : Scene.CreateComponent(current, type);
                }
                else
                {
                    string key = line.Substring(0, eq).Trim(), value = line.Substring(eq + 1).Trim();
                    if (char.IsWhiteSpace(lines[i][0]))
                    {
                        if (comp != null) sets.Add((comp, key, value, where));
                    }
                    else if (key == "tag") current.tag = value;
                    else Debug.LogWarning(where + ": unknown object setting " + key);
                }
            }
            // References are resolved once every object of the file exists.
            foreach (var s in sets)
            {
                try { SetMember(s.target, s.member, s.value, byPath, s.where); }
                catch (Exception e) when (!e.Message.StartsWith(s.where)) { throw new FormatException(s.where + ": " + e.Message, e); }
            }
            return root;
        }

        // Returns the target (boxed, for structs) so that the caller can store it back.
        private static object SetMember(object target, string path, string value, Dictionary<string, GameObject> byPath, string where)
        {
            int dot = path.IndexOf('.');
            string head = dot < 0 ? path : path.Substring(0, dot);
            Type t = target.GetType();
            FieldInfo f = t.GetField(head, BindingFlags.Instance | BindingFlags.Public);
            PropertyInfo p = f == null ? t.GetProperty(head, BindingFlags.Instance | BindingFlags.Public) : null;
            if (f == null && (p == null || !p.CanWrite))
            {
                Debug.LogWarning(where + ": " + t.Name + " has no settable member " + head);
                return target;
            }
            Type mt = f != null ? f.FieldType : p.PropertyType;
            object v;
            if (dot < 0) v = Parse(value, mt, byPath, where);
            else
            {
                object inner = f != null ? f.GetValue(target) : p.GetValue(target);
                v = SetMember(inner, path.Substring(dot + 1), value, byPath, where);
            }
            if (f != null) f.SetValue(target, v);
            else p.SetValue(target, v);
            return target;
        }

        private static object Parse(string value, Type t, Dictionary<string, GameObject> byPath, string where)
        {
            if (t == typeof(string)) return value;
            if (value.Length == 0 && !t.IsValueType) return null;
            if (t == typeof(bool)) return bool.Parse(value);
            if (t.IsPrimitive) return Convert.ChangeType(value, t, CultureInfo.InvariantCulture);
            if (t == typeof(GameObject))
            {
                GameObject go;
                if (value.StartsWith("@"))
                {
                    if (!byPath.TryGetValue(value.Substring(1).Trim().Trim('/'), out go))
                        throw new FormatException(where + ": no object " + value + " in this file");
                }
                else
                {
                    go = Resources.Load(value, typeof(GameObject)) as GameObject;
                    if (go == null) Debug.LogWarning(where + ": no prefab " + value + " in Resources");
                }
                return go;
            }
            if (t == typeof(Texture)) return Resources.Load(value, typeof(Texture2D));
            if (t.IsValueType)
            {
                string[] parts = value.Split(new char[] { ' ', ',', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                object[] nums = new object[parts.Length];
                for (int i = 0; i < parts.Length; i++) nums[i] = float.Parse(parts[i], CultureInfo.InvariantCulture);
                foreach (ConstructorInfo c in t.GetConstructors())
                {
                    ParameterInfo[] ps = c.GetParameters();
                    if (ps.Length == nums.Length && Array.TrueForAll(ps, q => q.ParameterType == typeof(float))) return c.Invoke(nums);
                }
            }
            throw new FormatException(where + ": cannot make a " + t.Name + " from \"" + value + "\"");
        }

        // An engine class first, then a class of that full name in any loaded assembly.
        private static Type FindType(string name)
        {
            Type found;
            if (types.TryGetValue(name, out found)) return found;
            found = typeof(Object).Assembly.GetType("UnityEngine." + name);
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                if (found == null) found = a.GetType(name);
            if (found != null && typeof(Component).IsAssignableFrom(found)) types[name] = found;
            else found = null;
            return found;
        }
    }
}
