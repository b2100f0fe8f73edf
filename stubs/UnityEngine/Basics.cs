/*
 * Stand-in for the Unity engine (UnityEngine.CoreModule), not the engine itself: time, keys,
 * keyboard input, vectors and the console log.
 */
using System;

namespace UnityEngine
{
    public static class Time
    {
        /// <summary>Seconds of game time since the start; the stand-in never scales time.</summary>
        public static float time { get; internal set; }
        public static float unscaledTime { get { return time; } }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public enum KeyCode
    {
        None = 0,
        Escape = 27,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    /// <summary>Unity's keyboard input: a key the host pressed (EngineLoop.Press) is down for one
    /// frame.</summary>
    public static class Input
    {
        internal static readonly System.Collections.Generic.Dictionary<KeyCode, int> pressed =
            new System.Collections.Generic.Dictionary<KeyCode, int>();

        public static bool GetKeyDown(KeyCode key)
        {
            return pressed.TryGetValue(key, out int frame) && frame == Time.frameCount;
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public override string ToString()
        {
            return "(" + x + ", " + y + ", " + z + ")";
        }
    }

    /// <summary>Unity's log, which BepInEx shows under the source "Unity Log".</summary>
    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine("[Info   : Unity Log] " + message);
        }

        public static void LogError(object message)
        {
            Console.WriteLine("[Error  : Unity Log] " + message);
        }

        public static void LogException(Exception exception)
        {
            LogError(exception.GetType().FullName + ": " + exception.Message);
        }
    }
}
