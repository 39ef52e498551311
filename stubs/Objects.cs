// Stand-in for the engine, written for this project: the object model (Object, GameObject,
// components, Transform, Camera, MeshFilter, UI Text) and the attributes the scripts use.
// Nothing is rendered or serialized; objects live in a plain list that EngineDriver walks.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61
    }

    public class Object
    {
        // Every live object in creation order; destroyed objects are removed.
        internal static readonly List<Object> live = new List<Object>();

        internal bool destroyed;
        internal bool keepOnLoad;

        public string name { get; set; }
        public HideFlags hideFlags { get; set; }

        public Object()
        {
            live.Add(this);
        }

        // As in the engine, a destroyed object compares equal to null.
        static bool IsNull(Object o) => o is null || o.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            if (IsNull(a) || IsNull(b))
            {
                return IsNull(a) && IsNull(b);
            }
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object exists) => !IsNull(exists);

        public override bool Equals(object other) => other is Object o ? this == o : other is null && destroyed;

        public override int GetHashCode() => base.GetHashCode();

        // The engine defers Destroy to the end of the frame; here it happens at once.
        public static void Destroy(Object obj)
        {
            DestroyImmediate(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj == null)
            {
                return;
            }
            if (obj is GameObject go)
            {
                foreach (var c in go.components.ToArray())
                {
                    DestroyImmediate(c);
                }
            }
            else if (obj is Component component)
            {
                if (component is MonoBehaviour mb)
                {
                    if (mb.enabled)
                    {
                        Messages.Send(mb, "OnDisable");
                    }
                    Messages.Send(mb, "OnDestroy");
                }
                component.gameObject.components.Remove(component);
            }
            obj.destroyed = true;
            live.Remove(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            (target is Component c ? c.gameObject : target).keepOnLoad = true;
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (var o in live)
            {
                if (o is Component && o is T t)
                {
                    return t;
                }
            }
            return null;
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public Transform transform { get; }
        public string tag { get; set; } = "Untagged";

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public T AddComponent<T>() where T : Component
        {
            var component = (T)Activator.CreateInstance(typeof(T), true);
            component.gameObject = this;
            // The name is copied once, when the component is added; in Unity a component's name
            // always reads and writes its GameObject's name, so a later rename shows on both there
            // but on only one here.
            component.name = name;
            components.Add(component);
            if (component is MonoBehaviour mb)
            {
                FillSerializableFields(mb);
                // The engine calls Awake and OnEnable at once, inside AddComponent.
                Messages.Send(mb, "Awake");
                if (mb.enabled)
                {
                    Messages.Send(mb, "OnEnable");
                }
            }
            return component;
        }

        // The engine's serializer gives a null public field of a [Serializable] class type a new instance.
        static void FillSerializableFields(object target)
        {
            foreach (var field in target.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                var type = field.FieldType;
                if (type.IsClass && !type.IsAbstract && type.IsSerializable && !typeof(Object).IsAssignableFrom(type)
                    && type.GetConstructor(Type.EmptyTypes) != null && field.GetValue(target) == null)
                {
                    field.SetValue(target, Activator.CreateInstance(type));
                }
            }
        }

        public T GetComponent<T>()
        {
            foreach (var c in components)
            {
                if (c is T t)
                {
                    return t;
                }
            }
            return default;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Behaviour : Component
    {
        bool isEnabled = true;

        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (value == isEnabled)
                {
                    return;
                }
                isEnabled = value;
                if (this is MonoBehaviour && !destroyed)
                {
                    Messages.Send(this, value ? "OnEnable" : "OnDisable");
                }
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
    }

    // Finds the message methods (private or public, no parameters) by reflection, cached per type.
    internal static class Messages
    {
        static readonly Dictionary<(Type, string), MethodInfo> cache = new Dictionary<(Type, string), MethodInfo>();
        static readonly Dictionary<Type, int> orders = new Dictionary<Type, int>();

        public static void Send(object target, string message)
        {
            var type = target.GetType();
            if (!cache.TryGetValue((type, message), out var method))
            {
                for (var t = type; method == null && t != typeof(MonoBehaviour) && t != null; t = t.BaseType)
                {
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                cache[(type, message)] = method;
            }
            if (method == null)
            {
                return;
            }
            try
            {
                method.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }

        public static int Order(Type type)
        {
            if (!orders.TryGetValue(type, out var order))
            {
                order = type.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
                orders[type] = order;
            }
            return order;
        }
    }

    public class Transform : Component
    {
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Vector3 forward => rotation * new Vector3(0, 0, 1);
        public Vector3 up => rotation * new Vector3(0, 1, 0);
        public Vector3 right => rotation * new Vector3(1, 0, 0);

        public Matrix4x4 localToWorldMatrix => Matrix4x4.TRS(position, rotation, localScale);

        // Directions ignore position and scale, as in the engine.
        public Vector3 InverseTransformDirection(Vector3 direction)
        {
            var r = rotation;
            return new Quaternion(-r.x, -r.y, -r.z, r.w) * direction;
        }

        // Moves in local space (rotation applied, scale not), as the engine's default Space.Self.
        public void Translate(float x, float y, float z)
        {
            position += rotation * new Vector3(x, y, z);
        }
    }

    public class Camera : Behaviour
    {
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;

        public static Camera main
        {
            get
            {
                foreach (var o in live)
                {
                    // The first camera tagged MainCamera is returned even if it is disabled;
                    // Unity's Camera.main returns only an enabled one.
                    if (o is Camera c && c.gameObject.tag == "MainCamera")
                    {
                        return c;
                    }
                }
                return null;
            }
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public static class Application
    {
        /// <summary>
        /// Always true here, so code guarded by it runs every frame; in Unity it is false in the
        /// editor outside play mode.
        /// </summary>
        public static bool isPlaying => true;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ExecuteInEditMode : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public int order { get; }

        public DefaultExecutionOrder(int order)
        {
            this.order = order;
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
    }

    /// <summary>
    /// Derives straight from Attribute; Unity's RangeAttribute and HeaderAttribute derive from
    /// PropertyAttribute.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class RangeAttribute : Attribute
    {
        public readonly float min;
        public readonly float max;

        public RangeAttribute(float min, float max)
        {
            this.min = min;
            this.max = max;
        }
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class HeaderAttribute : Attribute
    {
        public readonly string header;

        public HeaderAttribute(string header)
        {
            this.header = header;
        }
    }
}

namespace UnityEngine.UI
{
    public class Text : MonoBehaviour
    {
        public string text { get; set; } = "";
    }
}
