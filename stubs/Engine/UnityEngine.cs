// Stand-in for the Unity engine: only the members that the plug-in, the Cogling stand-in and the host call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => default;
        public static Vector3 up => new(0, 1, 0);
        public float sqrMagnitude => x * x + y * y + z * z;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public override string ToString() => $"({x:0.0}, {y:0.0}, {z:0.0})";
    }

    public static class Mathf
    {
        public static int FloorToInt(float f) => (int)Math.Floor(f);
    }

    /// <summary>The host advances the clock.</summary>
    public static class Time
    {
        /// <summary>
        /// Settable here, and it stays still unless a caller advances it, unlike Unity, where
        /// Time.time is read-only and moves on every frame.
        /// </summary>
        public static float time { get; set; }
    }

    public enum FindObjectsSortMode { None }

    public class Object
    {
        /// <summary>
        /// Nothing is ever removed from this list, so FindObjectsByType returns every object made
        /// so far in the process; Unity skips destroyed objects.
        /// </summary>
        private static readonly List<Object> Live = new();
        private static int _lastId;
        private readonly int _id = ++_lastId;

        protected Object() => Live.Add(this);

        public virtual string name { get; set; } = "";
        public int GetInstanceID() => _id;
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object => Live.OfType<T>().ToArray();
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        /// <summary>Runs the component's Awake, as the engine does.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            _components.Add(component);
            typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
            return component;
        }

        public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public sealed class Transform : Component
    {
        public Vector3 position;
    }

    public class MonoBehaviour : Component
    {
    }

    public sealed class Rigidbody : Component
    {
        public Vector3 position, linearVelocity, angularVelocity;
        public bool isKinematic;
    }
}
