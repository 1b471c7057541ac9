// Stand-in for Unity's object model (UnityEngine.Object, GameObject, Component, MonoBehaviour,
// Application), which can't be had here: a GameObject holds its components, AddComponent runs the
// new component's Awake, and SendMessage runs a named method on every component, as the engine's
// frame loop does with Update and OnGUI.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name = "";
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject?.transform;
        public T GetComponent<T>() where T : Component => gameObject?.GetComponent<T>();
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
        private readonly List<Component> _components = new List<Component>();

        public GameObject(string name) { this.name = name; transform = new Transform { gameObject = this }; }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            _components.Add(c);
            Run(c, "Awake");
            return c;
        }

        public T GetComponent<T>() where T : Component
        {
            foreach (Component c in _components) if (c is T t) return t;
            return null;
        }

        public void SendMessage(string methodName)
        {
            foreach (Component c in _components.ToArray())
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

    public static class Application
    {
        /// <summary>True when the process was started with -batchmode, as a dedicated server is.</summary>
        public static bool isBatchMode => Array.IndexOf(Environment.GetCommandLineArgs(), "-batchmode") >= 0;
    }

    public enum KeyCode
    {
        None = 0,
        Escape = 27,
        J = 106,
    }
}
