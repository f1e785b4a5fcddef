// Stand-in for Unity's Input, Screen, Time, Debug and SystemInfo: values the host sets each frame, and logs
// to standard output.
using System;

namespace UnityEngine
{
    public static class Input
    {
        // Set by the host at any time (Host.SetMouse/SetButton) ...
        internal static Vector3 rawPosition;
        internal static readonly bool[] rawButtons = new bool[3];
        internal static readonly bool[] pendingDown = new bool[3], pendingUp = new bool[3];
        // ... and latched at the start of a frame: down/up are one-frame edges.
        private static readonly bool[] down = new bool[3], up = new bool[3];

        public static Vector3 mousePosition { get; private set; }

        public static bool GetMouseButtonDown(int button) { return down[button]; }

        public static bool GetMouseButtonUp(int button) { return up[button]; }

        internal static void Latch()
        {
            mousePosition = rawPosition;
            for (int i = 0; i < 3; i++)
            {
                down[i] = pendingDown[i];
                up[i] = pendingUp[i];
                pendingDown[i] = pendingUp[i] = false;
            }
        }

        internal static void Clear()
        {
            rawPosition = new Vector3(0f, 0f, 0f);
            Array.Clear(rawButtons);
            Array.Clear(pendingDown);
            Array.Clear(pendingUp);
            Latch();
        }
    }

    public static class Screen
    {
        public static int width { get; internal set; } = 1024;
        public static int height { get; internal set; } = 768;
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        // No level is ever loaded after the first, so this follows time.
        public static float timeSinceLevelLoad { get; internal set; }
    }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }

        public static void LogWarning(object message) { Console.WriteLine("Warning: " + message); }

        public static void LogError(object message) { Console.WriteLine("Error: " + message); }

        // Pauses the editor in Unity; nothing to pause here.
        public static void Break() { }
    }

    public static class SystemInfo
    {
        // Set by the host (Host.DeviceModel).
        public static string deviceModel { get; internal set; } = "Stand-in PC";
    }
}
