// Stand-in for the engine's object model (UnityEngine): game objects holding components, cloned by
// Instantiate, with the engine's Awake and OnDestroy messages. Objects have no hierarchy here, so
// "in children" means the object itself. Only what the mod and the host example call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }

        internal bool destroyed;

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject
                ?? throw new ArgumentException("Only game objects and components can be instantiated.");
            var copy = new GameObject(source.name + "(Clone)");
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            copy.transform.lossyScale = source.transform.lossyScale;
            foreach (Component component in source.components.Where(c => c is not Transform))
                copy.Attach((Component)component.CloneMember());
            foreach (Component component in copy.components.ToList()) Send(component, "Awake");
            return original is GameObject ? (T)(Object)copy : (T)(Object)copy.components.First(c => c.GetType() == original.GetType());
        }

        /// <summary>
        /// Destruction and OnDestroy happen at once here; Unity delays destruction until after the
        /// current frame's update.
        /// </summary>
        public static void Destroy(Object obj)
        {
            // Unity overloads == for objects; this stub does not, so this is a plain null check,
            // and a destroyed object is caught only by its flag.
            if (obj == null || obj.destroyed) return;
            GameObject target = obj as GameObject ?? (obj as Component)?.gameObject;
            if (target == null || obj is Component && obj is not Transform)
            {
                obj.destroyed = true;
                if (obj is Component component) { Send(component, "OnDestroy"); component.gameObject?.components.Remove(component); }
                return;
            }
            target.destroyed = true;
            foreach (Component component in target.components.ToList()) { component.destroyed = true; Send(component, "OnDestroy"); }
        }

        // A destroyed object reads as false, as in the engine.
        public static implicit operator bool(Object o) => o is not null && !o.destroyed;

        internal object CloneMember() => MemberwiseClone();

        /// <summary>Calls a message method (Awake, Start, Update, OnDestroy) the way the engine does, whatever its visibility.</summary>
        public static void Send(Object target, string message)
        {
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null) continue;
                try { method.Invoke(target, null); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
                return;
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject?.transform;
        public override string name { get => gameObject?.name; set { if (gameObject != null) gameObject.name = value; } }
        public T GetComponent<T>() => gameObject != null ? gameObject.GetComponent<T>() : default;
    }

    public class MonoBehaviour : Component { }

    public class Transform : Component
    {
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public Vector3 lossyScale = new Vector3(1f, 1f, 1f);
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            Attach(new Transform());
        }

        public Transform transform => (Transform)components[0];

        internal void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
        }

        /// <summary>Adds a component and sends it Awake, as the engine does.</summary>
        public T AddComponent<T>() where T : Component, new() => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            Send(component, "Awake");
            return component;
        }

        public T GetComponent<T>() => components.Where(c => !c.destroyed).OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => components.Where(c => !c.destroyed).OfType<T>().ToArray();
    }

    public class Collider : Component { }

    public class SphereCollider : Collider
    {
        public float radius;
    }

    public class Sprite : Object { }

    /// <summary>The engine's log: the host decides where it goes.</summary>
    public static class Debug
    {
        public static Action<string> Sink = Console.Error.WriteLine;

        public static void Log(object message) => Sink?.Invoke(message?.ToString());
        public static void LogException(Exception exception) => Sink?.Invoke(exception.ToString());
    }
}
