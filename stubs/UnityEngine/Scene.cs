// Stand-in for Unity's scene runtime: the object registry, Awake, cloning, messages and deferred Destroy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class Scene
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Object> pendingDestroy = new List<Object>();
        private static readonly Dictionary<(Type, string, int), MethodInfo> methods = new Dictionary<(Type, string, int), MethodInfo>();

        // ---- scripts -------------------------------------------------------------------------------------

        // A script method by name, public or not, declared on the script's class or a base class below MonoBehaviour.
        internal static MethodInfo FindMethod(Type type, string name, int argCount)
        {
            MethodInfo found;
            if (methods.TryGetValue((type, name, argCount), out found)) return found;
            for (Type k = type; found == null && k != null && k != typeof(MonoBehaviour); k = k.BaseType)
                foreach (MethodInfo m in k.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (m.Name == name && !m.ContainsGenericParameters && m.GetParameters().Length == argCount) { found = m; break; }
            methods[(type, name, argCount)] = found;
            return found;
        }

        // As in Unity, an exception in a script is logged and the engine goes on.
        internal static void Invoke(MonoBehaviour mb, MethodInfo m, object[] args)
        {
            try { m.Invoke(mb, args); }
            catch (TargetInvocationException e) { Debug.LogError(e.InnerException); }
        }

        internal static void Call(MonoBehaviour mb, string name, params object[] args)
        {
            MethodInfo m = FindMethod(mb.GetType(), name, args.Length);
            if (m != null) Invoke(mb, m, args);
        }

        // Scripts of active scene objects that pass the filter, in creation order.
        internal static List<MonoBehaviour> Behaviours(Predicate<MonoBehaviour> filter)
        {
            List<MonoBehaviour> list = new List<MonoBehaviour>();
            foreach (GameObject go in objects.ToArray())
            {
                if (go.destroyed || !go.activeInHierarchy) continue;
                foreach (Component c in go.components)
                    if (c is MonoBehaviour mb && !mb.destroyed && filter(mb)) list.Add(mb);
            }
            return list;
        }

        // Awake for every script of an active scene object that has not had it yet (inactive ones wait).
        internal static void Wake(GameObject go)
        {
            if (go.isAsset || go.destroyed || !go.activeInHierarchy) return;
            foreach (Component c in go.components.ToArray())
                if (c is MonoBehaviour mb && !mb.awoken) { mb.awoken = true; Call(mb, "Awake"); }
            foreach (Transform child in go.transform.children.ToArray()) Wake(child.owner);
        }

        internal static Component CreateComponent(GameObject go, Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            c.owner = go;
            // Serialized fields of [Serializable] classes are never null in Unity.
            if (c is MonoBehaviour)
                for (Type k = type; k != typeof(MonoBehaviour); k = k.BaseType)
                    foreach (FieldInfo f in k.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
                        if (!f.IsInitOnly && IsSerializableClass(f.FieldType) && f.GetValue(c) == null) f.SetValue(c, Activator.CreateInstance(f.FieldType, true));
            go.components.Add(c);
            return c;
        }

        internal static Component AddComponent(GameObject go, Type type)
        {
            Component c = CreateComponent(go, type);
            if (c is MonoBehaviour mb && !go.isAsset && go.activeInHierarchy) { mb.awoken = true; Call(mb, "Awake"); }
            return c;
        }

        // ---- finding -------------------------------------------------------------------------------------

        internal static List<Object> FindAll(Type type, bool first)
        {
            List<Object> found = new List<Object>();
            foreach (GameObject go in objects)
            {
                if (go.destroyed || !go.activeInHierarchy) continue;
                if (type.IsInstanceOfType(go)) found.Add(go);
                foreach (Component c in go.components)
                    if (!c.destroyed && type.IsInstanceOfType(c)) found.Add(c);
                if (first && found.Count > 0) break;
            }
            return found;
        }

        // ---- messages ------------------------------------------------------------------------------------

        // Reaches methods of any access with 0 or 1 parameters; inactive objects get no messages, as in Unity.
        internal static void Send(GameObject go, string name, object value, SendMessageOptions options)
        {
            bool received = false;
            foreach (MonoBehaviour mb in go.GetComponentsInChildren<MonoBehaviour>())
            {
                MethodInfo one = FindMethod(mb.GetType(), name, 1), none = FindMethod(mb.GetType(), name, 0);
                MethodInfo m = one != null && (value != null || none == null) ? one : none;
                if (m == null) continue;
                received = true;
                Invoke(mb, m, m == one ? new object[] { value } : null);
            }
            if (!received && options == SendMessageOptions.RequireReceiver)
                Debug.LogError("SendMessage " + name + " has no receiver!");
        }

        // ---- Instantiate ---------------------------------------------------------------------------------

        // Clones the whole object (children too). Serialized fields are copied; references to objects inside the
        // cloned hierarchy point to their clones. Awake runs at once on the active clones.
        internal static Object Instantiate(Object original, Vector3? position, Quaternion rotation)
        {
            if (Object.IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject src = original is Component oc ? oc.owner : original as GameObject;
            // Originals that are neither a GameObject nor a Component, such as a ScriptableObject,
            // throw here, while Unity's Instantiate also clones those.
            if (src == null) throw new NotSupportedException("Instantiate of " + original.GetType().Name);
            Dictionary<Object, Object> map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            List<GameObject> made = new List<GameObject>();
            GameObject root = CloneTree(src, null, map, made);
            foreach (KeyValuePair<Object, Object> pair in map)
                if (pair.Key is Component && !(pair.Key is Transform)) CopyFields(pair.Key, pair.Value, map);
            root.name = src.name + "(Clone)";
            root.transform.localPosition = position ?? src.transform.position;
            root.transform.localRotation = position.HasValue ? rotation : src.transform.rotation;
            foreach (GameObject go in made) { go.isAsset = false; objects.Add(go); }
            Wake(root);
            return map[original];
        }

        private static GameObject CloneTree(GameObject src, Transform parent, Dictionary<Object, Object> map, List<GameObject> made)
        {
            GameObject dst = new GameObject(src.name, true);
            dst.tag = src.tag;
            dst.activeSelf = src.activeSelf;
            map[src] = dst;
            map[src.transform] = dst.transform;
            dst.transform.localPosition = src.transform.localPosition;
            dst.transform.localRotation = src.transform.localRotation;
            dst.transform.localScale = src.transform.localScale;
            if (parent != null) dst.transform.SetParentKeepLocal(parent);
            foreach (Component c in src.components)
            {
                if (c is Transform) continue;
                Component n = (Component)Activator.CreateInstance(c.GetType(), true);
                n.owner = dst;
                dst.components.Add(n);
                map[c] = n;
            }
            made.Add(dst);
            foreach (Transform child in src.transform.children) CloneTree(child.owner, dst.transform, map, made);
            return dst;
        }

        // Engine types copy all their state; game types copy what Unity serializes: public, non-readonly,
        // non-[NonSerialized] fields of serializable types.
        private static void CopyFields(object src, object dst, Dictionary<Object, Object> map)
        {
            for (Type k = src.GetType(); k != null && k != typeof(MonoBehaviour) && k != typeof(Component) && k != typeof(object); k = k.BaseType)
            {
                bool engine = k.Assembly == typeof(Object).Assembly;
                foreach (FieldInfo f in k.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly) continue;
                    if (!engine && (!f.IsPublic || f.IsDefined(typeof(NonSerializedAttribute), false) || !IsSerializable(f.FieldType))) continue;
                    f.SetValue(dst, CopyValue(f.GetValue(src), map));
                }
            }
        }

        private static object CopyValue(object v, Dictionary<Object, Object> map)
        {
            if (v == null) return null;
            if (v is Object o) { Object m; return map.TryGetValue(o, out m) ? m : o; }
            Type t = v.GetType();
            if (t.IsValueType || v is string) return v;
            if (v is Array a)
            {
                Array c = Array.CreateInstance(t.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) c.SetValue(CopyValue(a.GetValue(i), map), i);
                return c;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList c = (IList)Activator.CreateInstance(t);
                foreach (object e in (IList)v) c.Add(CopyValue(e, map));
                return c;
            }
            if (IsSerializableClass(t))
            {
                object c = Activator.CreateInstance(t, true);
                CopyFields(v, c, map);
                return c;
            }
            return v;
        }

        private static bool IsSerializable(Type t)
        {
            if (t.IsValueType || t == typeof(string) || typeof(Object).IsAssignableFrom(t) || IsSerializableClass(t)) return true;
            if (t.IsArray) return IsSerializable(t.GetElementType());
            return t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) && IsSerializable(t.GetGenericArguments()[0]);
        }

        internal static bool IsSerializableClass(Type t)
        {
            return t.IsClass && !t.IsAbstract && t.IsDefined(typeof(SerializableAttribute), false) && !typeof(Delegate).IsAssignableFrom(t)
                && !typeof(Object).IsAssignableFrom(t) && t.Assembly != typeof(object).Assembly;
        }

        // ---- Destroy -------------------------------------------------------------------------------------

        internal static void ProcessDestroys()
        {
            while (pendingDestroy.Count > 0)
            {
                Object[] batch = pendingDestroy.ToArray();
                pendingDestroy.Clear();
                foreach (Object o in batch) DestroyNow(o);
            }
        }

        private static void DestroyNow(Object o)
        {
            if (o.destroyed) return;
            // No OnDisable or OnDestroy is sent to the scripts destroyed here, unlike Unity, which
            // calls OnDestroy on scripts that were awoken.
            if (o is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToArray()) DestroyNow(child.owner);
                foreach (Component c in go.components) c.destroyed = true;
                go.destroyed = true;
                go.transform.SetParentKeepLocal(null);
                objects.Remove(go);
            }
            else if (o is Component c)
            {
                // Destroying a Transform is silently ignored in this stub, while Unity refuses it
                // and logs an error telling the caller to destroy the GameObject instead.
                if (c is Transform) return;
                c.destroyed = true;
                c.owner.components.Remove(c);
            }
            else o.destroyed = true;
        }

        // Host.Reset: every object is gone at once.
        internal static void Clear()
        {
            foreach (GameObject go in objects)
            {
                foreach (Component c in go.components) c.destroyed = true;
                go.destroyed = true;
            }
            objects.Clear();
            pendingDestroy.Clear();
        }
    }
}
