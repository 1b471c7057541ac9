// Stand-in for Unity's object model (UnityEngine.Object, GameObject, Component, MonoBehaviour,
// Application, Debug), which can't be had here: a GameObject holds its components, AddComponent runs the
// new component's Awake (on an inactive object, once it is set active), and SendMessage runs a named
// method on every component, as the engine's frame loop does with Update and OnGUI.
// GetComponent finds a component by its class or by an interface it implements, as the engine's does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name = "";

        /// <summary>A copy of a GameObject with a copy of each of its components and their own data, as the engine makes.</summary>
        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays)
        {
            var copy = new GameObject(original.name + "(Clone)");
            foreach (Component c in original.Components)
            {
                if (c is Transform) continue;
                var clone = (Component)c.MemberwiseClone();
                clone.gameObject = copy;
                clone.Cloned();
                copy.Components.Add(clone);
            }
            return copy;
        }

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            GameObject copy = Instantiate(original, null, false);
            copy.transform.position = position; copy.transform.rotation = rotation;
            return copy;
        }

        public static void DontDestroyOnLoad(Object target) { }
        public static void DestroyImmediate(Object target) { if (target is Component c) c.gameObject?.Components.Remove(c); }
        public static void Destroy(Object target) => DestroyImmediate(target);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject?.transform;
        public T GetComponent<T>() => gameObject != null ? gameObject.GetComponent<T>() : default;
        /// <summary>A fresh copy of the data that the engine copies by value (a component's own objects, not the engine's).</summary>
        protected internal virtual void Cloned() { }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name) { this.name = name; transform = new Transform { gameObject = this }; }

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public int layer;

        /// <summary>The component on this object or, failing that, on the nearest parent that has one.</summary>
        public T GetComponentInParent<T>() where T : Component
            => GetComponent<T>() ?? transform.parent?.gameObject.GetComponentInParent<T>();
        private readonly List<Component> _asleep = new List<Component>();

        public void SetActive(bool value)
        {
            activeSelf = value;
            if (!value) return;
            foreach (Component c in _asleep.ToArray()) Run(c, "Awake");
            _asleep.Clear();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            Components.Add(c);
            if (activeSelf) Run(c, "Awake"); else _asleep.Add(c);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in Components) if (c is T t) return t;
            return default;
        }

        public T GetComponentInChildren<T>(bool includeInactive) where T : Component => GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component => Components.OfType<T>().ToArray();

        public void SendMessage(string methodName)
        {
            foreach (Component c in Components.ToArray())
                if (!(c is Behaviour b) || b.enabled) Run(c, methodName);
        }

        private static void Run(Component c, string methodName)
        {
            MethodInfo m = c.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (m == null) return;
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e) { throw e.InnerException ?? e; }
        }
    }

    public static class LayerMask
    {
        private static readonly string[] Layers = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character", "piece", "terrain" };
        public static int NameToLayer(string layerName) => Array.IndexOf(Layers, layerName);
    }

    public class BoxCollider : Component
    {
        public Vector3 size;
    }

    public static class Debug
    {
        public static void Log(object message) => System.Console.WriteLine(message);
        public static void LogWarning(object message) => System.Console.WriteLine(message);
        public static void LogError(object message) => System.Console.Error.WriteLine(message);
    }

    public static class Application
    {
        /// <summary>True when the process was started with -batchmode, as a dedicated server is.</summary>
        public static bool isBatchMode => Array.IndexOf(Environment.GetCommandLineArgs(), "-batchmode") >= 0;
    }

    public enum KeyCode
    {
        None = 0,
        Escape = 27,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    }
}
