// Stand-in for Unity's engine (UnityEngine): objects, game objects and the frame loop, as far as the plugin uses them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { HideAndDontSave = 61 }

    public class Object
    {
        public string name = "";
        public HideFlags hideFlags;

        // Unity reads a missing object as false.
        public static implicit operator bool(Object o) => o is not null;

        /// <summary>
        /// The body is empty in this stub, so the call changes nothing. Unity instead keeps the
        /// target from being destroyed when a new scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new();

        public GameObject(string name = "") { this.name = name; }

        // Creates the component and runs its Awake, as Unity does.
        public T AddComponent<T>() where T : Component
        {
            var component = (T)Activator.CreateInstance(typeof(T), nonPublic: true);
            component.name = name;
            components.Add(component);
            if (component is MonoBehaviour behaviour)
            {
                MonoBehaviour.live.Add(behaviour);
                // This stub runs only Awake. Unity, for an active game object, also calls OnEnable
                // right after Awake.
                behaviour.Call("Awake");
            }
            return component;
        }

        public T GetComponent<T>() where T : class => components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object { }

    public class MonoBehaviour : Component
    {
        internal static readonly List<MonoBehaviour> live = new();
        private bool started;

        internal void Call(string method) =>
            GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(this, null);

        /// <summary>Stand-in only: runs one frame, Start once and then Update of every live behaviour.</summary>
        public static void RunFrame()
        {
            foreach (var behaviour in live.Where(b => b).ToList())
            {
                if (!behaviour.started)
                {
                    behaviour.started = true;
                    behaviour.Call("Start");
                }
                behaviour.Call("Update");
            }
        }
    }

    public class ScriptableObject : Object { }

    public class TextAsset : Object
    {
        public TextAsset(string text) { this.text = text; }
        public string text { get; }
    }

    public static class Resources
    {
        private static readonly Dictionary<string, Object> assets = new();

        /// <summary>Stand-in only: what the game's resources hold under a path.</summary>
        public static void Add(string path, Object asset) => assets[path] = asset;

        public static T Load<T>(string path) where T : Object => assets.TryGetValue(path, out var asset) ? asset as T : null;
    }

    public static class Mathf
    {
        public static bool Approximately(float a, float b) =>
            Math.Abs(b - a) < Math.Max(1E-06f * Math.Max(Math.Abs(a), Math.Abs(b)), float.Epsilon * 8);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
        public static float Pow(float f, float p) => MathF.Pow(f, p);
    }

    public enum KeyCode
    {
        None = 0,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    }
}
