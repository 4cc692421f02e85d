// Stand-in for Unity's UnityEngine: a plain scene of GameObjects and components, stepped a frame at a time
// by Scene.Step, with the values, materials and attributes that the mod calls. No engine, renderer or physics.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;

        /// <summary>
        /// True for any non-null reference. Unity's operator also gives false for a destroyed
        /// object.
        /// </summary>
        public static implicit operator bool(Object o) => o is not null;
    }

    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class ScriptableObject : Object { }

    // The scene: every GameObject and component, in creation order.
    public static class Scene
    {
        internal static readonly List<Component> Components = new List<Component>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        public static void Clear() => Components.Clear();

        // One frame: Update on every enabled behaviour of an active GameObject, then LateUpdate.
        public static void Step(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            var behaviours = Components.OfType<Behaviour>().ToList();
            // Only Update and LateUpdate are sent. Unity also calls Start before the first Update,
            // and FixedUpdate on its physics step.
            foreach (var message in new[] { "Update", "LateUpdate" })
            {
                foreach (var b in behaviours)
                {
                    if (b.enabled && b.gameObject.activeInHierarchy) Send(b, message);
                }
            }
        }

        internal static void Send(Component c, string message)
        {
            var key = (c.GetType(), message);
            if (!Messages.TryGetValue(key, out var method))
            {
                Messages[key] = method = c.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);
            }
            method?.Invoke(c, null);
        }
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();
        private readonly List<Component> _asleep = new List<Component>();
        private bool _active = true;

        public Transform transform { get; }
        /// <summary>
        /// Any string is accepted. Unity throws when a tag is set that is not defined in the
        /// project.
        /// </summary>
        public string tag = "Untagged";
        public HideFlags hideFlags;

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            transform = Attach(new Transform());
        }

        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public T AddComponent<T>() where T : Component, new() => Attach(new T());

        private T Attach<T>(T component) where T : Component
        {
            component.gameObject = this;
            _components.Add(component);
            Scene.Components.Add(component);
            _asleep.Add(component);
            // Awake depends only on this object's own flag, even under an inactive parent, and it
            // wakes only this object's own components. Unity waits until the object is active in
            // the hierarchy, and activating a parent also wakes its children.
            if (_active) Wake();
            return component;
        }

        public void SetActive(bool value)
        {
            _active = value;
            if (value) Wake();
        }

        // Awake runs once, when the component's GameObject is active.
        private void Wake()
        {
            var waking = _asleep.ToList();
            _asleep.Clear();
            foreach (var c in waking) Scene.Send(c, "Awake");
        }

        public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();

        internal IEnumerable<Component> Components => _components;
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            void Walk(Transform t)
            {
                if (!includeInactive && !t.gameObject.activeSelf) return;
                found.AddRange(t.gameObject.Components.OfType<T>());
                foreach (var child in t.Children) Walk(child);
            }
            Walk(transform);
            return found.ToArray();
        }

        public bool CompareTag(string tag) => gameObject.tag == tag;
    }

    public class Transform : Component
    {
        private Transform _parent;
        internal readonly List<Transform> Children = new List<Transform>();

        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;

        public Transform parent
        {
            get => _parent;
            set
            {
                _parent?.Children.Remove(this);
                // Parenting keeps localPosition, so the world position changes. Unity's parent
                // setter keeps the world position instead.
                _parent = value;
                value?.Children.Add(this);
            }
        }

        public Vector3 position
        {
            // Scale is not modelled, whereas in Unity a parent's scale stretches child offsets.
            get => _parent == null ? localPosition : _parent.position + _parent.rotation * localPosition;
            set => localPosition = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * (value - _parent.position);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour { }

    public class Collider : Component
    {
        public bool enabled = true;
        /// <summary>
        /// In Unity, size belongs to BoxCollider, not Collider. Here every collider is a box of
        /// this size, centred on its transform.
        /// </summary>
        public Vector3 size = new Vector3(1f, 1f, 1f);
    }

    public class Camera : Behaviour { }

    public class Canvas : Behaviour
    {
        public Camera worldCamera;
    }

    public class Animator : Behaviour
    {
        public readonly Dictionary<string, object> parameters = new Dictionary<string, object>();

        public void SetBool(string name, bool value) => parameters[name] = value;
        public void SetFloat(string name, float value) => parameters[name] = value;
        /// <summary>
        /// A trigger stays true here once set. Unity resets it when a transition consumes it.
        /// </summary>
        public void SetTrigger(string name) => parameters[name] = true;
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> _properties;

        public Material(string name)
        {
            this.name = name;
            _properties = new Dictionary<string, object>();
        }

        public Material(Material source)
        {
            name = source.name;
            _properties = new Dictionary<string, object>(source._properties);
        }

        public Color GetColor(string property) => _properties.TryGetValue(property, out var v) ? (Color)v : default;
        public float GetFloat(string property) => _properties.TryGetValue(property, out var v) ? (float)v : 0f;
        public Vector3 GetVector(string property) => _properties.TryGetValue(property, out var v) ? (Vector3)v : default;
        public void SetColor(string property, Color value) => _properties[property] = value;
        public void SetFloat(string property, float value) => _properties[property] = value;
        public void SetVector(string property, Vector3 value) => _properties[property] = value;
    }

    public class Renderer : Component
    {
        private Material _instance;

        public Material sharedMaterial;

        // As in Unity: the first read puts a copy of the shared material in its place.
        public Material material
        {
            get
            {
                if (_instance != sharedMaterial)
                {
                    sharedMaterial = _instance = new Material(sharedMaterial) { name = sharedMaterial.name + " (Instance)" };
                }
                return _instance;
            }
        }
    }

    public class ParticleSystemRenderer : Renderer { }

    public class AssetBundle : Object
    {
        private string[] _assets;

        // The placeholder bundle is a text file naming its assets, one a line.
        public static AssetBundle LoadFromFile(string path) =>
            File.Exists(path) ? new AssetBundle { name = Path.GetFileName(path), _assets = File.ReadAllLines(path) } : null;

        public T LoadAsset<T>(string name) where T : Object, new() =>
            _assets.Contains(name) ? new T { name = Path.GetFileNameWithoutExtension(name) } : null;
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
    }

    public static class Random
    {
        private static readonly System.Random Source = new System.Random();

        public static float value => (float)Source.NextDouble();
        public static float Range(float min, float max) => min + (max - min) * value;
        public static int Range(int min, int max) => Source.Next(min, max);

        public static Vector3 insideUnitSphere
        {
            get
            {
                Vector3 p;
                do p = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
                while (p.magnitude > 1f);
                return p;
            }
        }
    }

    public static class Mathf
    {
        public const float Rad2Deg = 57.29578f;

        public static float Clamp01(float v) => Math.Clamp(v, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        /// <summary>
        /// The tolerance is a fixed absolute value. Unity's tolerance grows with the larger
        /// magnitude.
        /// </summary>
        public static bool Approximately(float a, float b) => Math.Abs(a - b) < 1e-6f;
    }

    public record struct Color(float r, float g, float b, float a = 1f)
    {
        public static Color black => new Color(0f, 0f, 0f);
    }

    /// <summary>
    /// Record equality is exact. Unity's == on Vector3 counts nearly equal vectors as equal.
    /// </summary>
    public record struct Vector3(float x, float y, float z)
    {
        public static Vector3 zero => default;
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);

        public float magnitude => MathF.Sqrt(x * x + y * y + z * z);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);

        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

        public static float Angle(Vector3 a, Vector3 b) =>
            MathF.Acos(Math.Clamp(Dot(a.normalized, b.normalized), -1f, 1f)) * Mathf.Rad2Deg;

        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public record struct Quaternion(float x, float y, float z, float w)
    {
        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            float half = angle / Mathf.Rad2Deg / 2f;
            Vector3 a = axis.normalized * MathF.Sin(half);
            return new Quaternion(a.x, a.y, a.z, MathF.Cos(half));
        }

        // Unity's order: z, then x, then y.
        public static Quaternion Euler(float x, float y, float z) =>
            AngleAxis(y, Vector3.up) * AngleAxis(x, new Vector3(1f, 0f, 0f)) * AngleAxis(z, Vector3.forward);

        public static Quaternion LookRotation(Vector3 forward)
        {
            Vector3 f = forward.normalized;
            if (f == Vector3.zero) return identity;
            return Euler(-MathF.Asin(f.y) * Mathf.Rad2Deg, MathF.Atan2(f.x, f.z) * Mathf.Rad2Deg, 0f);
        }

        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        public static Quaternion Lerp(Quaternion a, Quaternion b, float t)
        {
            t = Mathf.Clamp01(t);
            float sign = a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w < 0f ? -1f : 1f;
            var q = new Quaternion(a.x + (sign * b.x - a.x) * t, a.y + (sign * b.y - a.y) * t, a.z + (sign * b.z - a.z) * t, a.w + (sign * b.w - a.w) * t);
            float m = MathF.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            return new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m);
        }

        public Vector3 eulerAngles
        {
            get
            {
                float ex = MathF.Asin(Math.Clamp(2f * (w * x - y * z), -1f, 1f));
                float ey = MathF.Atan2(2f * (w * y + x * z), 1f - 2f * (x * x + y * y));
                float ez = MathF.Atan2(2f * (w * z + x * y), 1f - 2f * (x * x + z * z));
                static float Deg(float r) => (r * Mathf.Rad2Deg + 360f) % 360f;
                return new Vector3(Deg(ex), Deg(ey), Deg(ez));
            }
            set => this = Euler(value.x, value.y, value.z);
        }

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            Vector3 t = 2f * Vector3.Cross(u, v);
            return v + q.w * t + Vector3.Cross(u, t);
        }
    }

    public struct Ray
    {
        public Vector3 origin;
        public Vector3 direction;

        public Ray(Vector3 origin, Vector3 direction)
        {
            this.origin = origin;
            this.direction = direction.normalized;
        }
    }

    public struct RaycastHit
    {
        public Transform transform;
        public float distance;
    }

    // Layers are not modelled.
    public struct LayerMask
    {
        public static int GetMask(params string[] layerNames) => -1;
    }

    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) =>
            Raycast(new Ray(origin, direction), out _, maxDistance, layerMask);

        // A collider is a box of its own size around its transform; the ray hits the nearest one it enters.
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            float nearest = float.MaxValue;
            foreach (var c in Scene.Components.OfType<Collider>())
            {
                if (!c.enabled || !c.gameObject.activeInHierarchy) continue;
                // The box is axis-aligned, ignoring rotation, scale and the centre offset a Unity
                // BoxCollider has.
                float? t = Enter(ray, c.transform.position - c.size / 2f, c.transform.position + c.size / 2f);
                if (t is float d && d <= maxDistance && d < nearest)
                {
                    nearest = d;
                    hitInfo = new RaycastHit { transform = c.transform, distance = d };
                }
            }
            return hitInfo.transform != null;
        }

        private static float? Enter(Ray ray, Vector3 min, Vector3 max)
        {
            float tMin = float.MinValue, tMax = float.MaxValue;
            float[] o = { ray.origin.x, ray.origin.y, ray.origin.z }, d = { ray.direction.x, ray.direction.y, ray.direction.z };
            float[] lo = { min.x, min.y, min.z }, hi = { max.x, max.y, max.z };
            for (int i = 0; i < 3; i++)
            {
                if (d[i] == 0f)
                {
                    if (o[i] < lo[i] || o[i] > hi[i]) return null;
                    continue;
                }
                float t1 = (lo[i] - o[i]) / d[i], t2 = (hi[i] - o[i]) / d[i];
                tMin = Math.Max(tMin, Math.Min(t1, t2));
                tMax = Math.Min(tMax, Math.Max(t1, t2));
            }
            return tMin >= 0f && tMin <= tMax ? tMin : null;
        }
    }

    [AttributeUsage(AttributeTargets.Field)] public class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public class HideInInspector : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public class Header : Attribute
    {
        public Header(string header) { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class Space : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public class ColorUsage : Attribute
    {
        public ColorUsage(bool showAlpha, bool hdr) { }
    }
}

namespace UnityEngine.AI
{
    // The floor at height 0 is walkable everywhere.
    public static class NavMesh
    {
        public const int AllAreas = -1;

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = new Vector3(sourcePosition.x, 0f, sourcePosition.z) };
            return Math.Abs(sourcePosition.y) <= maxDistance;
        }
    }

    public struct NavMeshHit
    {
        public Vector3 position;
    }
}

// Imported by EnemyFreddy, nothing in them used.
namespace UnityEngine.Animations
{
    public static class Placeholder { }
}

namespace UnityEngine.Rendering
{
    public static class Placeholder { }
}
