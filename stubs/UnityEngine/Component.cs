// Stand-in for Unity's Component and MonoBehaviour: parts attached to a GameObject; scripts get their
// Awake/Start/Update/OnGUI/... called by name from the host's frame loop.
using System;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject owner;

        public GameObject gameObject { get { return owner; } }

        public Transform transform { get { return owner.transform; } }

        public Renderer renderer { get { return owner.renderer; } }

        public ParticleSystem particleSystem { get { return owner.GetComponent<ParticleSystem>(); } }

        internal override string GetName() { return owner.name; }
        internal override void SetName(string value) { owner.name = value; }

        public T GetComponent<T>() where T : Component { return owner.GetComponent<T>(); }

        public T[] GetComponentsInChildren<T>() where T : Component { return owner.GetComponentsInChildren<T>(); }
    }

    public class MonoBehaviour : Component
    {
        internal bool awoken;
        internal bool started;
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class HideInInspector : Attribute
    {
    }
}
