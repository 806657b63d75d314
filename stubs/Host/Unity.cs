// Stand-in for the Unity engine (UnityEngine, UnityEngine.UI): a plain object model with just the
// members the plug-in and the example host call, and a frame loop (Host.Frames) that plays the
// engine's part: Awake on AddComponent, Update every frame, coroutines, Time.time, OnDestroy.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace Host
{
    public static class Frames
    {
        internal static readonly List<UnityEngine.GameObject> Scene = new List<UnityEngine.GameObject>();
        private static readonly List<UnityEngine.Coroutine> Coroutines = new List<UnityEngine.Coroutine>();
        private static readonly ConcurrentQueue<Action> Posted = new ConcurrentQueue<Action>();
        public const float FrameSeconds = 0.1f;

        /// <summary>Queues work from any thread; it runs on the frame loop.</summary>
        public static void Post(Action action) => Posted.Enqueue(action);

        public static void Step(float seconds = FrameSeconds)
        {
            UnityEngine.Time.time += seconds;
            while (Posted.TryDequeue(out var action)) action();
            foreach (var behaviour in Scene.ToList().SelectMany(o => o.Components).OfType<UnityEngine.MonoBehaviour>())
                if (behaviour.isActiveAndEnabled) Call(behaviour, "Update");
            foreach (var coroutine in Coroutines.ToList())
                if (Coroutines.Contains(coroutine)) Resume(coroutine);
        }

        public static void Run(float seconds)
        {
            for (float done = 0f; done < seconds; done += FrameSeconds) Step();
        }

        /// <summary>Destroys every scene object; time keeps running.</summary>
        public static void Clear()
        {
            foreach (var gameObject in Scene.ToList()) UnityEngine.Object.Destroy(gameObject);
            Coroutines.Clear();
        }

        internal static void Call(object target, string method)
        {
            for (var type = target.GetType(); type != null && type != typeof(UnityEngine.MonoBehaviour); type = type.BaseType)
            {
                var info = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (info == null) continue;
                info.Invoke(target, null);
                return;
            }
        }

        internal static UnityEngine.Coroutine Start(UnityEngine.MonoBehaviour owner, IEnumerator routine)
        {
            var coroutine = new UnityEngine.Coroutine(owner, routine);
            Coroutines.Add(coroutine);
            Resume(coroutine);
            return coroutine;
        }

        internal static void Stop(UnityEngine.Coroutine coroutine) => Coroutines.Remove(coroutine);

        private static void Resume(UnityEngine.Coroutine coroutine)
        {
            // Any yielded value waits one frame.
            if (!coroutine.Owner || !coroutine.Routine.MoveNext()) Coroutines.Remove(coroutine);
        }
    }
}

namespace UnityEngine
{
    public class Object
    {
        private bool _destroyed;
        public string name { get; set; }

        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o._destroyed;
        public static bool operator ==(Object a, Object b) => a ? ReferenceEquals(a, b) : !b;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;

        /// <summary>
        /// Destruction happens at once in this stub. In Unity, Destroy takes effect at the end of
        /// the current frame, so the object still tests true until then.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (!o) return;
            if (o is GameObject gameObject)
            {
                var children = Host.Frames.Scene.Where(c => c != gameObject && c.transform.parent == gameObject.transform).ToList();
                foreach (var component in gameObject.Components.ToList()) Destroy(component);
                foreach (var child in children) Destroy(child);
                Host.Frames.Scene.Remove(gameObject);
            }
            else if (o is Component component)
            {
                if (component is MonoBehaviour && component.gameObject.activeSelf) Host.Frames.Call(component, "OnDestroy");
                component.gameObject.Components.Remove(component);
            }
            o._destroyed = true;
        }

        /// <summary>Clones a prefab GameObject with copies of its components, active, named "(Clone)".</summary>
        public static T Instantiate<T>(T original, Vector3 position) where T : Object
        {
            var prefab = original as GameObject ?? throw new NotSupportedException("only GameObjects are instantiated");
            // The clone here never gets copies of the prefab's children. Unity's Instantiate
            // copies the whole child hierarchy.
            var clone = new GameObject(prefab.name + "(Clone)", false);
            clone.transform.position = position;
            foreach (var component in prefab.Components.Where(c => !(c is Transform)))
            {
                var copy = (Component)component.MemberwiseClone();
                copy.gameObject = clone;
                clone.Components.Add(copy);
            }
            // The clone is always made active here, and its Awake runs at once. Unity keeps the
            // original's active state, so a clone of an inactive prefab stays inactive there.
            clone.SetActive(true);
            return clone as T;
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var live = Host.Frames.Scene.Where(o => o.activeSelf).ToList();
            return live.OfType<T>().Concat(live.SelectMany(o => o.Components).OfType<T>()).ToArray();
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        public Transform transform { get; }
        public bool activeSelf { get; private set; }

        /// <summary>Naming RectTransform among the components gives a UI object.</summary>
        public GameObject(string name, params Type[] components) : this(name, true, components.Contains(typeof(RectTransform))) { }

        internal GameObject(string name, bool active, bool rect = false)
        {
            this.name = name;
            activeSelf = active;
            // From the public constructor's type list only RectTransform is honoured. Unity's
            // constructor adds every listed type as a component.
            transform = rect ? new RectTransform { gameObject = this } : new Transform { gameObject = this };
            Components.Add(transform);
            Host.Frames.Scene.Add(this);
        }

        /// <summary>An inactive object is a prefab: its components are not awoken or updated.</summary>
        public void SetActive(bool value)
        {
            var waking = value && !activeSelf;
            activeSelf = value;
            // Awake runs again every time the object goes from inactive to active. Unity calls
            // Awake once per component lifetime, and also calls OnDisable when deactivating, which
            // this stub never does.
            if (waking) foreach (var component in Components.OfType<MonoBehaviour>().ToList()) Host.Frames.Call(component, "Awake");
        }

        public T AddComponent<T>() where T : Component, new() => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            Components.Add(component);
            if (activeSelf && component is MonoBehaviour) Host.Frames.Call(component, "Awake");
            return component;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public new string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        /// <summary>
        /// Only the object's own activeSelf is checked here. Unity's isActiveAndEnabled uses
        /// activeInHierarchy, so an inactive parent makes it false there.
        /// </summary>
        public bool isActiveAndEnabled => this && enabled && gameObject.activeSelf;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => Host.Frames.Start(this, routine);
        public void StopCoroutine(Coroutine routine) => Host.Frames.Stop(routine);
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour Owner;
        internal readonly IEnumerator Routine;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { Owner = owner; Routine = routine; }
    }

    public class Transform : Component
    {
        /// <summary>
        /// Position is a plain stored value in this stub. In Unity it is the world position, and
        /// children move when their parent does.
        /// </summary>
        public Vector3 position { get; set; }
        public Transform parent { get; set; }

        public bool IsChildOf(Transform other)
        {
            for (var t = this; t != null; t = t.parent) if (t == other) return true;
            return false;
        }
    }

    public class RectTransform : Transform { }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static float Distance(Vector3 a, Vector3 b)
        {
            var d = a - b;
            return (float)Math.Sqrt(d.x * d.x + d.y * d.y + d.z * d.z);
        }
        public override bool Equals(object other) => other is Vector3 v && x.Equals(v.x) && y.Equals(v.y) && z.Equals(v.z);
        public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public static class Time
    {
        public static float time { get; internal set; }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, name = texture.name };
    }

    public class Texture2D : Object
    {
        public int width { get; private set; }
        public int height { get; private set; }
        public Texture2D(int width, int height) { this.width = width; this.height = height; }

        /// <summary>Takes a PNG's size from its IHDR chunk; anything else is refused.</summary>
        public bool LoadImage(byte[] data)
        {
            // Unity's LoadImage also accepts JPG data and decodes the pixels. This stub refuses
            // JPG and keeps only width and height.
            byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(signature) ||
                System.Text.Encoding.ASCII.GetString(data, 12, 4) != "IHDR") return false;
            width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            return true;
        }
    }
}

namespace UnityEngine.UI
{
    public class Image : Behaviour
    {
        public Sprite sprite { get; set; }
    }
}
