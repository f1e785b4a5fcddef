// Stand-in for Unity's GameObject: a named, tagged node of the scene that holds components.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum SendMessageOptions
    {
        RequireReceiver,
        DontRequireReceiver
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelf = true;
        // Prefab assets loaded by Resources are not in the scene: nothing finds, wakes or updates them.
        internal bool isAsset;
        private Transform m_transform;

        /// <summary>
        /// Any string is accepted as a tag in this stub, unlike Unity, which throws when the tag is
        /// not defined in the project.
        /// </summary>
        public string tag = "Untagged";

        public GameObject(string name) : this(name, false) { }

        internal GameObject(string name, bool asset)
        {
            this.name = name;
            isAsset = asset;
            m_transform = new Transform();
            m_transform.owner = this;
            components.Add(m_transform);
            if (!asset) Scene.objects.Add(this);
        }

        public Transform transform { get { return m_transform; } }

        public GameObject gameObject { get { return this; } }

        internal bool activeInHierarchy
        {
            get { return activeSelf && (m_transform.parentT == null || m_transform.parentT.owner.activeInHierarchy); }
        }

        // Unity 4's name: reads activeInHierarchy, writes SetActive.
        public bool active { get { return activeInHierarchy; } set { SetActive(value); } }

        public void SetActive(bool value)
        {
            activeSelf = value;
            if (value) Scene.Wake(this);
        }

        public void SetActiveRecursively(bool state)
        {
            SetTree(this, state);
            if (state) Scene.Wake(this);
        }

        private static void SetTree(GameObject go, bool state)
        {
            go.activeSelf = state;
            foreach (Transform child in go.m_transform.children) SetTree(child.owner, state);
        }

        public Renderer renderer { get { return GetComponent<Renderer>(); } }

        public T AddComponent<T>() where T : Component
        {
            return (T)Scene.AddComponent(this, typeof(T));
        }

        internal Component GetComponent(Type type)
        {
            foreach (Component c in components)
                if (type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T GetComponent<T>() where T : Component
        {
            return (T)GetComponent(typeof(T));
        }

        // Unity 4: only active objects are searched, starting with this one.
        public T GetComponentInChildren<T>() where T : Component
        {
            T[] all = GetComponentsInChildren<T>();
            return all.Length > 0 ? all[0] : null;
        }

        public T[] GetComponentsInChildren<T>() where T : Component
        {
            List<T> found = new List<T>();
            Collect(this, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, List<T> found) where T : Component
        {
            if (!go.activeInHierarchy) return;
            foreach (Component c in go.components)
                if (c is T t) found.Add(t);
            foreach (Transform child in go.m_transform.children) Collect(child.owner, found);
        }

        public void BroadcastMessage(string methodName, object parameter = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            Scene.Send(this, methodName, parameter, options);
        }

        public void BroadcastMessage(string methodName, SendMessageOptions options)
        {
            Scene.Send(this, methodName, null, options);
        }

        // Active objects only, as in Unity.
        public static GameObject Find(string name)
        {
            foreach (GameObject go in Scene.objects)
                if (!go.destroyed && go.activeInHierarchy && go.name == name) return go;
            return null;
        }

        public static GameObject FindGameObjectWithTag(string tag)
        {
            foreach (GameObject go in Scene.objects)
                if (!go.destroyed && go.activeInHierarchy && go.tag == tag) return go;
            return null;
        }
    }
}
