// Stand-in for the Unity engine: only the members the plugin and the example host use. Game
// objects hold components; Awake runs when a component is added to an active object, or when its
// inactive object is activated; RunFrame advances Time and calls Update on every live behaviour.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }

        /// <summary>
        /// Clones a game object with copies of its components, named "&lt;name&gt;(Clone)". The
        /// clone is active when the original is, and then its components are awakened.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            GameObject source = original as GameObject;
            if (source == null) { throw new NotSupportedException("Only game objects can be instantiated."); }
            GameObject clone = new GameObject(source.name + "(Clone)");
            clone.transform.position = source.transform.position;
            foreach (Component component in source.components)
            {
                Component copy = (Component)component.MemberwiseClone();
                copy.gameObject = clone;
                clone.components.Add(copy);
            }
            clone.SetActive(source.activeSelf);
            return (T)(Object)clone;
        }

        /// <summary>
        /// Calls OnDestroy on a game object's behaviours and takes it out of the frame loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            GameObject go = obj as GameObject;
            if (go == null || go.destroyed) { return; }
            go.destroyed = true;
            GameObject.live.Remove(go);
            foreach (Component component in go.components.ToArray())
            {
                MonoBehaviour.Call(component, "OnDestroy");
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> live = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool destroyed;
        private bool awakened;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            activeSelf = true;
            live.Add(this);
        }

        public Transform transform { get; }

        public bool activeSelf { get; private set; }

        public GameObject gameObject { get { return this; } }

        /// <summary>
        /// Activating an object for the first time awakens its components, as the engine does.
        /// </summary>
        public void SetActive(bool value)
        {
            activeSelf = value;
            if (value && !awakened)
            {
                awakened = true;
                foreach (Component component in components.ToArray())
                {
                    MonoBehaviour.Call(component, "Awake");
                }
            }
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            components.Add(component);
            if (activeSelf)
            {
                awakened = true;
                MonoBehaviour.Call(component, "Awake");
            }
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component component in components)
            {
                if (component is T found) { return found; }
            }
            return default(T);
        }

        /// <summary>
        /// One frame: Time moves on by deltaTime, then every live, active object's behaviours get
        /// their Update.
        /// </summary>
        public static void RunFrame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;
            foreach (GameObject go in live.ToArray())
            {
                if (go.destroyed || !go.activeSelf) { continue; }
                foreach (Component component in go.components.ToArray())
                {
                    MonoBehaviour.Call(component, "Update");
                }
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform { get { return gameObject.transform; } }

        public override string name
        {
            get { return gameObject.name; }
            set { gameObject.name = value; }
        }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }
    }

    public class MonoBehaviour : Component
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>
        /// Calls a message such as Awake or Update, public or not, declared on the behaviour's
        /// type or the nearest base type that has it.
        /// </summary>
        internal static void Call(Component component, string message)
        {
            if (!(component is MonoBehaviour)) { return; }
            Type type = component.GetType();
            MethodInfo method;
            if (!Messages.TryGetValue((type, message), out method))
            {
                for (Type t = type; t != null && method == null; t = t.BaseType)
                {
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                        | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                Messages[(type, message)] = method;
            }
            if (method != null)
            {
                try
                {
                    method.Invoke(component, null);
                }
                catch (TargetInvocationException e)
                {
                    throw e.InnerException;
                }
            }
        }
    }

    public sealed class Transform
    {
        public Vector3 position;
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero { get { return new Vector3(0f, 0f, 0f); } }

        public float sqrMagnitude { get { return x * x + y * y + z * z; } }

        public float magnitude { get { return (float)Math.Sqrt(sqrMagnitude); } }

        public Vector3 normalized
        {
            get
            {
                float m = magnitude;
                return m > 1e-5f ? this * (1f / m) : zero;
            }
        }

        public static float Distance(Vector3 a, Vector3 b)
        {
            return (a - b).magnitude;
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }

        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }

        public static Vector3 operator *(Vector3 a, float f) { return new Vector3(a.x * f, a.y * f, a.z * f); }

        public override string ToString()
        {
            return "(" + x.ToString("0.0") + ", " + y.ToString("0.0") + ", " + z.ToString("0.0") + ")";
        }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color red { get { return new Color(1f, 0f, 0f); } }

        public static Color yellow { get { return new Color(1f, 0.92f, 0.016f); } }
    }

    public static class Time
    {
        public static float time { get; internal set; }

        public static float unscaledTime { get; internal set; }

        public static float deltaTime { get; internal set; }
    }
}

namespace UnityEngine.UI
{
    /// <summary>
    /// A UI graphic; only its colour matters here.
    /// </summary>
    public class Image : MonoBehaviour
    {
        public Color color;
    }
}
