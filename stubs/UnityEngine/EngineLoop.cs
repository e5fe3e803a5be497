// Stand-in for the Unity engine's player loop, clock and input (Time, Input, Application). The
// host drives it: EngineLoop.RunFrame advances the clock and calls Update, then LateUpdate, on
// every enabled behaviour of an active object; the keys it is given are held for that frame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> Held = new();
        public static bool GetKey(KeyCode key) => Held.Contains(key);
    }

    public static class Application
    {
        public static bool isFocused => true;
    }

    public static class EngineLoop
    {
        private static readonly Dictionary<(Type, string), MethodInfo> methods = new();

        /// <summary>One frame of deltaTime seconds with the given keys held.</summary>
        public static void RunFrame(float deltaTime, params KeyCode[] held)
        {
            Input.Held.Clear();
            Input.Held.UnionWith(held);
            Time.frameCount++;
            Time.deltaTime = Time.unscaledDeltaTime = deltaTime;
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;
            foreach (var phase in new[] { "Update", "LateUpdate" })
                foreach (var behaviour in Object.Live.OfType<MonoBehaviour>().ToArray())
                    if (behaviour && behaviour.isActiveAndEnabled)
                        try { Call(behaviour, phase); }
                        // As in the engine, an exception is logged and the frame goes on.
                        catch (TargetInvocationException e) { Console.Error.WriteLine(e.InnerException); }
            Input.Held.Clear();
        }

        /// <summary>Destroys every live object, as closing the game would; the clock keeps running.</summary>
        public static void Reset()
        {
            foreach (var root in Object.Live.OfType<GameObject>().Where(g => g.transform.parent == null).ToArray()) Object.Destroy(root);
            foreach (var other in Object.Live.ToArray()) Object.Destroy(other);
        }

        internal static void Call(Behaviour behaviour, string name)
        {
            var type = behaviour.GetType();
            if (!methods.TryGetValue((type, name), out var method))
                methods[(type, name)] = method = type.GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null);
            method?.Invoke(behaviour, null);
        }
    }
}
