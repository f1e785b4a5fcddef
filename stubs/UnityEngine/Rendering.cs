// Stand-in for Unity's Camera, Material, Shader, Renderer, MeshRenderer, Rigidbody2D, Collision2D and ParticleSystem:
// nothing is drawn or simulated; they hold the values set.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Camera : Component
    {
        public bool isOrthoGraphic { get; set; }
        public float orthographicSize { get; set; } = 5f;
    }

    public class Material : Object
    {
        // The renderer this copy belongs to (Renderer.material makes one copy per renderer, as in Unity).
        internal Renderer user;
        internal readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        internal readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();

        internal Material() { }

        internal Material(Material source)
        {
            name = source.name;
            mainTexture = source.mainTexture;
            mainTextureOffset = source.mainTextureOffset;
            floats = new Dictionary<string, float>(source.floats);
            colors = new Dictionary<string, Color>(source.colors);
        }

        public Texture mainTexture { get; set; }
        public Vector2 mainTextureOffset { get; set; }

        public void SetFloat(string propertyName, float value) { floats[propertyName] = value; }
        public void SetColor(string propertyName, Color color) { colors[propertyName] = color; }
    }

    public class Shader : Object
    {
        // Read by the host (Host.ShaderGlobal).
        internal static readonly Dictionary<string, object> globals = new Dictionary<string, object>();

        private Shader() { }

        public static void SetGlobalFloat(string propertyName, float value) { globals[propertyName] = value; }
        public static void SetGlobalColor(string propertyName, Color color) { globals[propertyName] = color; }
    }

    public class Renderer : Component
    {
        private Material[] shared = { new Material() };

        public bool enabled { get; set; } = true;

        public Material material
        {
            get { return materials[0]; }
            set { shared = new Material[] { value }; }
        }

        public Material[] materials
        {
            get
            {
                for (int i = 0; i < shared.Length; i++)
                    if (!ReferenceEquals(shared[i], null) && !ReferenceEquals(shared[i].user, this)) shared[i] = new Material(shared[i]) { user = this };
                return shared;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class Rigidbody2D : Component
    {
        public bool isKinematic { get; set; }

        public void Sleep() { }

        // Nothing is simulated, so nothing ever moves: every body is at rest.
        public bool IsSleeping() { return true; }
    }

    // Never sent: there is no physics to collide.
    public class Collision2D
    {
        public Vector2 relativeVelocity { get; internal set; }
    }

    public class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; }

        public void Play() { isPlaying = true; }
        public void Stop() { isPlaying = false; }
    }
}
