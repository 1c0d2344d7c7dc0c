// Stand-in for the Unity engine (UnityEngine): the objects, components, behaviours and value types that src/ calls,
// and a plain player loop (Stubs.Engine) that the example host runs frame by frame. Not Unity's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace Stubs
{
    public static class Engine
    {
        public const float FrameTime = 0.02f;
        public static TextWriter Out = Console.Out;
        internal static readonly List<MonoBehaviour> Behaviours = new();
        private static readonly List<MonoBehaviour> Unstarted = new();
        internal static readonly List<Coroutine> Coroutines = new();
        private static readonly HashSet<KeyCode> Pressed = new();
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new();
        private static readonly List<UnityEngine.Object> Doomed = new();

        public static bool FrameWorkPending => Unstarted.Count > 0 || Doomed.Count > 0 || Pressed.Count > 0 || GUI.click != null
            || Coroutines.Exists(c => c.resumeAt < 0f) || UnityEngine.Networking.NetworkServer.TrafficPending;

        public static void Press(KeyCode key) => Pressed.Add(key);

        public static void Frame()
        {
            Time.fixedTime += FrameTime;
            Input.Down.Clear();
            Input.Down.UnionWith(Pressed);
            Pressed.Clear();
            foreach (var b in Unstarted.ToArray())
            {
                Unstarted.Remove(b);
                if (b != null) Call(b, "Start");
            }
            UnityEngine.Networking.NetworkServer.Poll();
            Each("FixedUpdate");
            Each("Update");
            foreach (var c in Coroutines.ToArray())
                if (c.owner == null) Coroutines.Remove(c);
                else if (c.resumeAt <= Time.fixedTime && !c.Step()) Coroutines.Remove(c);
            GUI.Screen.Clear();
            Each("OnGUI");
            GUI.click = null;
            foreach (var o in Doomed.ToArray()) UnityEngine.Object.Destroy(o);
            Doomed.Clear();
        }

        public static void Reset()
        {
            foreach (var b in Behaviours.ToArray())
                if (b != null) UnityEngine.Object.Destroy(b.gameObject);
            Coroutines.Clear();
            Unstarted.Clear();
        }

        internal static void DestroyAtFrameEnd(UnityEngine.Object o) => Doomed.Add(o);

        internal static void Add(MonoBehaviour b)
        {
            Behaviours.Add(b);
            Unstarted.Add(b);
            Call(b, "Awake");
        }

        internal static void Remove(MonoBehaviour b)
        {
            Behaviours.Remove(b);
            Unstarted.Remove(b);
            Call(b, "OnDestroy");
        }

        private static void Each(string name)
        {
            foreach (var b in Behaviours.ToArray())
                if (b != null) Call(b, name);
        }

        private static void Call(MonoBehaviour b, string name)
        {
            var key = (b.GetType(), name);
            if (!Methods.TryGetValue(key, out var method))
            {
                for (var type = b.GetType(); method == null && type != null; type = type.BaseType)
                    method = type.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Methods[key] = method;
            }
            method?.Invoke(b, null);
        }
    }
}

namespace UnityEngine
{
    public class Object
    {
        private static int _nextId;
        private readonly int _id = ++_nextId;
        internal bool destroyed;
        public string name;

        public int GetInstanceID() => _id;
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;

        /// <summary>
        /// Destruction happens at once in this stub, running OnDestroy and removing the component
        /// from its GameObject during the call, whereas Unity delays the actual destruction until
        /// after the current Update loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!IsNull(obj)) obj.OnDestroyed();
        }

        internal virtual void OnDestroyed() => destroyed = true;
    }

    public class ScriptableObject : Object
    {
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();

        internal override void OnDestroyed()
        {
            base.OnDestroyed();
            gameObject.Components.Remove(this);
            if (this is MonoBehaviour b) Stubs.Engine.Remove(b);
        }
    }

    public sealed class Transform : Component
    {
        public Vector3 localScale = new(1f, 1f, 1f);
        public Vector3 position;
    }

    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine { owner = this, routine = routine };
            if (coroutine.Step()) Stubs.Engine.Coroutines.Add(coroutine);
            return coroutine;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new();
        public Transform transform { get; }

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this, name = this.name };
            Components.Add(component);
            if (component is MonoBehaviour b) Stubs.Engine.Add(b);
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (var c in Components)
                if (c is T t && !c.destroyed) return t;
            return default;
        }

        /// <summary>
        /// Only the object's own components are searched here, while Unity also walks up the
        /// Transform parents until it finds a match.
        /// </summary>
        public T GetComponentInParent<T>() => GetComponent<T>();

        internal override void OnDestroyed()
        {
            foreach (var c in Components.ToArray()) Destroy(c);
            base.OnDestroyed();
        }
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal float resumeAt;

        internal bool Step()
        {
            if (!routine.MoveNext()) return false;
            resumeAt = routine.Current is WaitForSeconds wait ? Time.fixedTime + wait.seconds : -1f;
            return true;
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 up => new(0f, 1f, 0f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public Vector3 normalized => sqrMagnitude > 0f ? this * (1f / (float)Math.Sqrt(sqrMagnitude)) : default;
        public static float Distance(Vector3 a, Vector3 b) => (float)Math.Sqrt((a - b).sqrMagnitude);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public override string ToString() => $"({x:0.#}, {y:0.#}, {z:0.#})";
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public Vector2 center => new(x + width / 2f, y + height / 2f);
        public float yMax => y + height;
        public bool Contains(Vector2 p) => p.x >= x && p.x < x + width && p.y >= y && p.y < yMax;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1f, 1f, 1f);
    }

    public static class Time
    {
        public static float fixedTime { get; internal set; }
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Floor(float f) => (float)Math.Floor(f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
        /// <summary>
        /// A fixed absolute tolerance of 1e-5 is used here, unlike Unity, whose tolerance scales
        /// with the larger magnitude of the two values.
        /// </summary>
        public static bool Approximately(float a, float b) => Math.Abs(a - b) < 1e-5f;
    }

    public static class Random
    {
        internal static System.Random Source = new();
        public static void InitState(int seed) => Source = new System.Random(seed);
        public static int Range(int min, int max) => max <= min ? min : Source.Next(min, max);
        public static float value => (float)Source.NextDouble();
    }

    public static class Application
    {
        public static bool isBatchMode { get; set; }
    }

    public enum CursorLockMode { None, Locked }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; } = CursorLockMode.Locked;
        public static bool visible { get; set; }
    }

    public enum KeyCode { None, F7 }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> Down = new();
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
    }

    public static class Screen
    {
        /// <summary>
        /// The screen is always 1920 by 1080 in this stub, while Unity reports the actual size of
        /// the game window or display.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }
}
