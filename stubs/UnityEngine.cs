// Stand-in for UnityEngine: objects and components, the MonoBehaviour life cycle, the fixed-update loop, vectors and time.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int nextInstanceId = 1;
        private readonly int instanceId = nextInstanceId++;
        internal bool destroyed;

        public virtual string name { get; set; }

        public int GetInstanceID()
        {
            return instanceId;
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aMissing = a is null || a.destroyed;
            bool bMissing = b is null || b.destroyed;
            if (aMissing || bMissing)
                return aMissing && bMissing;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            return ReferenceEquals(this, obj);
        }

        public override int GetHashCode()
        {
            return instanceId;
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return GameObject.Live.ToArray().SelectMany(g => g.Components.ToArray()).OfType<T>().Where(c => !c.destroyed).ToArray();
        }

        public static void Destroy(Object obj)
        {
            if (obj is null || obj.destroyed)
                return;
            // Unity delays destruction until the end of the frame; this stub marks the object
            // destroyed, unlinks it and sends OnDestroy at once.
            if (obj is GameObject gameObject)
            {
                foreach (Transform child in gameObject.transform.Children.ToArray())
                    Destroy(child.gameObject);
                foreach (Component component in gameObject.Components.ToArray())
                    Destroy(component);
                gameObject.destroyed = true;
                GameObject.Live.Remove(gameObject);
                return;
            }
            Component removed = (Component)obj;
            removed.destroyed = true;
            removed.gameObject.Components.Remove(removed);
            if (removed is MonoBehaviour behaviour)
                behaviour.Invoke("OnDestroy");
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            Live.Add(this);
        }

        public Transform transform { get; }

        public GameObject gameObject => this;

        public T AddComponent<T>() where T : Component
        {
            T component = (T)Activator.CreateInstance(typeof(T), true);
            Attach(component);
            // Unity also calls OnEnable right after Awake; this stub calls only Awake.
            if (component is MonoBehaviour behaviour)
                behaviour.Invoke("Awake");
            return component;
        }

        public T GetComponent<T>()
        {
            return Components.OfType<T>().FirstOrDefault();
        }

        public T GetComponentInChildren<T>()
        {
            T own = GetComponent<T>();
            if (own != null)
                return own;
            foreach (Transform child in transform.Children)
            {
                T found = child.gameObject.GetComponentInChildren<T>();
                if (found != null)
                    return found;
            }
            return default(T);
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null)
                    return found;
            }
            return default(T);
        }

        private void Attach(Component component)
        {
            component.gameObject = this;
            Components.Add(component);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        public T GetComponentInChildren<T>()
        {
            return gameObject.GetComponentInChildren<T>();
        }

        public T GetComponentInParent<T>()
        {
            return gameObject.GetComponentInParent<T>();
        }
    }

    public class Transform : Component
    {
        private Transform parentTransform;
        internal readonly List<Transform> Children = new List<Transform>();

        public Vector3 position { get; set; }

        public Transform parent
        {
            get => parentTransform;
            set
            {
                parentTransform?.Children.Remove(this);
                parentTransform = value;
                value?.Children.Add(this);
            }
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// In Unity, setting enabled calls OnEnable or OnDisable; in this stub it is a plain flag
        /// that only gates FixedUpdate in EngineLoop.Tick.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();
        internal bool started;

        internal void Invoke(string message)
        {
            Type type = GetType();
            if (!Messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[(type, message)] = method;
            }
            method?.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
        }
    }

    public class Collider : Component
    {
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

        public static Vector3 zero => new Vector3(0f, 0f, 0f);

        public float sqrMagnitude => x * x + y * y + z * z;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
    }

    public static class Mathf
    {
        public static float Clamp01(float value)
        {
            return value < 0f ? 0f : value > 1f ? 1f : value;
        }
    }

    public static class Time
    {
        /// <summary>
        /// Unity lets fixedDeltaTime be set, with 0.02 as its default; here it is a constant.
        /// </summary>
        public const float fixedDeltaTime = 0.02f;

        public static float fixedTime { get; internal set; }
    }

    public static class EngineLoop
    {
        public static void Tick(int count = 1)
        {
            for (int i = 0; i < count; i++)
            {
                foreach (MonoBehaviour behaviour in Object.FindObjectsOfType<MonoBehaviour>())
                {
                    // Unity calls Start only once a behaviour is enabled; this stub calls it
                    // whether or not enabled is set.
                    if (behaviour.started || behaviour.destroyed)
                        continue;
                    behaviour.started = true;
                    behaviour.Invoke("Start");
                }
                Time.fixedTime += Time.fixedDeltaTime;
                foreach (MonoBehaviour behaviour in Object.FindObjectsOfType<MonoBehaviour>())
                {
                    if (!behaviour.destroyed && behaviour.enabled)
                        behaviour.Invoke("FixedUpdate");
                }
            }
        }

        public static void Reset()
        {
            foreach (GameObject gameObject in GameObject.Live.ToArray())
                Object.Destroy(gameObject);
            Time.fixedTime = 0f;
        }
    }
}
