// Plain stand-in for the Unity engine: only what the plug-in and its host call.
using System;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour
    {
        /// <summary>
        /// Calls the component's own method of that name, public or not, as the engine delivers
        /// Awake, Update and OnDestroy.
        /// </summary>
        public void SendMessage(string methodName)
        {
            GetType().GetMethod(methodName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(this, null);
        }
    }

    public static class Time
    {
        /// <summary>
        /// Seconds since the last frame, set by the host for each frame.
        /// </summary>
        public static float deltaTime { get; set; }
    }

    public static class Debug
    {
        public static void LogError(object message) => Console.WriteLine($"[Error] {message}");

        public static void LogWarning(object message) => Console.WriteLine($"[Warning] {message}");
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
    }

    public class Sprite
    {
    }
}
