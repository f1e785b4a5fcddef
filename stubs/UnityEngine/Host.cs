// The host side of the Unity stand-in (not part of Unity): what the example program and the tests use to
// run frames, feed the mouse and keyboard, and read what the game drew.
using System.Collections.Generic;

namespace UnityEngine.Hosting
{
    public class Drawn
    {
        public string Kind;
        public Rect Rect;
        public string Text;
        // The text colour of a styled label.
        public Color Color;
    }

    public static class Host
    {
        public static string ResourcesPath
        {
            set { Resources.root = value; Resources.Forget(); }
        }

        public static string PrefsPath
        {
            set { PlayerPrefs.path = value; PlayerPrefs.Forget(); }
        }

        // Destroys every object at once and starts over: time 0, no input, nothing drawn or typed, PlayerPrefs
        // re-read from the file on next use, screen 1024x768.
        public static void Reset()
        {
            Scene.Clear();
            Time.time = Time.deltaTime = Time.timeSinceLevelLoad = 0f;
            Input.Clear();
            GUI.drawn = new List<Drawn>();
            GUI.typed = null;
            PlayerPrefs.Forget();
            Resources.Forget();
            Shader.globals.Clear();
            SetScreen(1024, 768);
        }

        public static string DeviceModel
        {
            set { SystemInfo.deviceModel = value; }
        }

        public static void SetScreen(int w, int h)
        {
            Screen.width = w;
            Screen.height = h;
        }

        // One frame: time moves on, the mouse is latched, new scripts get Start, active scripts Update, then
        // OnGUI twice (layout and repaint; only the last pass is recorded), then pending Destroys happen.
        public static void Frame(float deltaTime = 1f / 30f)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.timeSinceLevelLoad += deltaTime;
            Input.Latch();
            foreach (MonoBehaviour mb in Scene.Behaviours(b => b.awoken && !b.started))
            {
                if (mb.started || mb.destroyed || !mb.owner.activeInHierarchy) continue;
                mb.started = true;
                Scene.Call(mb, "Start");
            }
            RunAll("Update");
            for (int pass = 0; pass < 2; pass++)
            {
                GUI.drawn = new List<Drawn>();
                RunAll("OnGUI");
            }
            Scene.ProcessDestroys();
        }

        private static void RunAll(string method)
        {
            foreach (MonoBehaviour mb in Scene.Behaviours(b => b.started))
                if (!mb.destroyed && mb.owner.activeInHierarchy) Scene.Call(mb, method);
        }

        // Screen pixels, origin bottom-left.
        public static void SetMouse(float x, float y)
        {
            Input.rawPosition = new Vector3(x, y, 0f);
        }

        public static void SetButton(int button, bool down)
        {
            if (down && !Input.rawButtons[button]) Input.pendingDown[button] = true;
            if (!down && Input.rawButtons[button]) Input.pendingUp[button] = true;
            Input.rawButtons[button] = down;
        }

        public static void Type(string text)
        {
            GUI.typed = text;
        }

        public static void Pause(bool paused)
        {
            foreach (MonoBehaviour mb in Scene.Behaviours(b => b.awoken)) Scene.Call(mb, "OnApplicationPause", paused);
        }

        public static void Quit()
        {
            foreach (MonoBehaviour mb in Scene.Behaviours(b => b.awoken)) Scene.Call(mb, "OnApplicationQuit");
            PlayerPrefs.Save();
        }

        // Unity's collider picking, by name: OnMouseDown then OnMouseUpAsButton on the object's scripts.
        public static bool Click(string objectName)
        {
            GameObject go = GameObject.Find(objectName);
            if (go == null) return false;
            List<MonoBehaviour> scripts = new List<MonoBehaviour>();
            foreach (Component c in go.components) if (c is MonoBehaviour mb) scripts.Add(mb);
            foreach (MonoBehaviour mb in scripts) Scene.Call(mb, "OnMouseDown");
            foreach (MonoBehaviour mb in scripts) Scene.Call(mb, "OnMouseUpAsButton");
            return true;
        }

        public static IReadOnlyList<Drawn> Drawn { get { return GUI.drawn.AsReadOnly(); } }

        public static IEnumerable<GameObject> Objects
        {
            get { return Scene.objects.FindAll(go => !go.destroyed); }
        }

        // What the object's renderer material holds under a property name, if it was set: a Color or a float.
        public static object MaterialValue(GameObject go, string name)
        {
            Renderer r = go.GetComponent<Renderer>();
            if (r == null) return null;
            Color c;
            float f;
            if (r.material.colors.TryGetValue(name, out c)) return c;
            return r.material.floats.TryGetValue(name, out f) ? (object)f : null;
        }

        public static object ShaderGlobal(string name)
        {
            object value;
            return Shader.globals.TryGetValue(name, out value) ? value : null;
        }

        public static IEnumerable<string> ShaderGlobalNames { get { return Shader.globals.Keys; } }
    }
}
