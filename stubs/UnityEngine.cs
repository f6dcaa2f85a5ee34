// Stand-in for the engine (UnityEngine), which cannot be had here. It holds only the members that
// the scripts in src/ call, plus what the host's part (example/, tests/) needs to create objects and
// send the engine's messages. Written from those callers.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero { get { return new Vector3(0f, 0f, 0f); } }

        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }

        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) { return a + (b - a) * Mathf.Clamp01(t); }
        public static float Dot(Vector3 a, Vector3 b) { return a.x * b.x + a.y * b.y + a.z * b.z; }

        public override string ToString() { return string.Format("({0:F3}, {1:F3}, {2:F3})", x, y, z); }
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public static readonly Quaternion identity = new Quaternion(0f, 0f, 0f, 1f);

        /// <summary>Rotates about z, then x, then y, as the engine does.</summary>
        public static Quaternion Euler(Vector3 e)
        {
            return Axis(0f, 1f, 0f, e.y) * Axis(1f, 0f, 0f, e.x) * Axis(0f, 0f, 1f, e.z);
        }

        private static Quaternion Axis(float ax, float ay, float az, float degrees)
        {
            double half = degrees * Math.PI / 360.0;
            float s = (float)Math.Sin(half);
            return new Quaternion(ax * s, ay * s, az * s, (float)Math.Cos(half));
        }

        /// <summary>Euler angles in degrees, 0 to 360, in the order that Euler takes them.</summary>
        public Vector3 eulerAngles
        {
            get
            {
                double sinX = Math.Max(-1.0, Math.Min(1.0, -2.0 * (y * z - w * x)));
                double ex = Math.Asin(sinX);
                double ey = Math.Atan2(2.0 * (x * z + w * y), 1.0 - 2.0 * (x * x + y * y));
                double ez = Math.Atan2(2.0 * (x * y + w * z), 1.0 - 2.0 * (x * x + z * z));
                return new Vector3(Degrees(ex), Degrees(ey), Degrees(ez));
            }
        }

        /// <summary>
        /// Angles are rounded to four decimals here, which Unity's eulerAngles does not do.
        /// </summary>
        private static float Degrees(double radians)
        {
            // Adding 0 turns a negative zero into zero.
            double d = Math.Round(radians * 180.0 / Math.PI, 4) % 360.0 + 0.0;
            return (float)(d < 0 ? d + 360.0 : d);
        }

        public static Quaternion Inverse(Quaternion q) { return new Quaternion(-q.x, -q.y, -q.z, q.w); }

        public static Quaternion Slerp(Quaternion a, Quaternion b, float t)
        {
            t = Mathf.Clamp01(t);
            float dot = a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
            if (dot < 0f)
            {
                dot = -dot;
                b = new Quaternion(-b.x, -b.y, -b.z, -b.w);
            }
            double wa = 1.0 - t, wb = t;
            if (dot < 0.9999f)
            {
                double angle = Math.Acos(dot), sin = Math.Sin(angle);
                wa = Math.Sin((1.0 - t) * angle) / sin;
                wb = Math.Sin(t * angle) / sin;
            }
            Quaternion r = new Quaternion((float)(wa * a.x + wb * b.x), (float)(wa * a.y + wb * b.y),
                (float)(wa * a.z + wb * b.z), (float)(wa * a.w + wb * b.w));
            float n = (float)Math.Sqrt(r.x * r.x + r.y * r.y + r.z * r.z + r.w * r.w);
            return new Quaternion(r.x / n, r.y / n, r.z / n, r.w / n);
        }

        public static Quaternion operator *(Quaternion a, Quaternion b)
        {
            return new Quaternion(
                a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
                a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
                a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
                a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        }

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            // v + 2w(u x v) + 2u x (u x v), u being the vector part.
            Vector3 u = new Vector3(q.x, q.y, q.z);
            Vector3 c = Cross(u, v);
            return v + c * (2f * q.w) + Cross(u, c) * 2f;
        }

        private static Vector3 Cross(Vector3 a, Vector3 b)
        {
            return new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        }
    }

    public static class Mathf
    {
        public static float Clamp01(float value) { return value < 0f ? 0f : value > 1f ? 1f : value; }

        public static float InverseLerp(float a, float b, float value) { return a != b ? Clamp01((value - a) / (b - a)) : 0f; }

        public static float MoveTowards(float current, float target, float maxDelta)
        {
            return Math.Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta;
        }
    }

    /// <summary>
    /// In Unity, deltaTime is read-only and the engine sets it every frame. Here it is a plain
    /// field that keeps whatever the host last wrote.
    /// </summary>
    public static class Time
    {
        /// <summary>Seconds of the current frame; the host's part sets it.</summary>
        public static float deltaTime = 1f / 60f;
    }

    /// <summary>Writes to the console; the context is not shown.</summary>
    public static class Debug
    {
        public static void Log(object message, object context = null) { Console.WriteLine(message); }
        public static void LogWarning(object message, object context = null) { Console.WriteLine("Warning: " + message); }
        public static void LogError(object message, object context = null) { Console.WriteLine("Error: " + message); }
    }

    public class GameObject
    {
        public string name;
        public readonly Transform transform;
        private readonly List<Component> m_components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        /// <summary>
        /// Unity runs Awake (and OnEnable) during AddComponent on an active object. This stub calls
        /// nothing, so the host must send Awake itself.
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.gameObject = this;
            m_components.Add(component);
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_components)
            {
                if (c is T found) return found;
            }
            return default(T);
        }

        internal void Collect<T>(List<T> found)
        {
            foreach (Component c in m_components)
            {
                if (c is T t) found.Add(t);
            }
            foreach (Transform child in transform.children) child.gameObject.Collect(found);
        }

        /// <summary>Calls the method of that name, private ones included, on each component of this object.</summary>
        public void SendMessage(string methodName, object value = null)
        {
            // A component without the method is skipped silently. Unity's SendMessage, which
            // requires a receiver by default, logs an error when no component has it.
            foreach (Component c in m_components.ToArray()) Call(c, methodName, value);
        }

        internal static void Call(Component c, string methodName, object value)
        {
            MethodInfo m = c.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (m != null) m.Invoke(c, m.GetParameters().Length == 0 ? null : new[] { value });
        }
    }

    public class Component
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }

        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default(T);
        }

        public T GetComponentInChildren<T>()
        {
            T[] all = GetComponentsInChildren<T>();
            return all.Length > 0 ? all[0] : default(T);
        }

        public T[] GetComponentsInChildren<T>()
        {
            List<T> found = new List<T>();
            gameObject.Collect(found);
            return found.ToArray();
        }
    }

    public class Behaviour : Component
    {
        private bool m_enabled = true;

        /// <summary>Turning it off calls OnDisable, as the engine does.</summary>
        public bool enabled
        {
            get { return m_enabled; }
            set
            {
                bool wasEnabled = m_enabled;
                m_enabled = value;
                // Turning it back on calls no OnEnable here, whereas Unity calls OnEnable.
                if (wasEnabled && !value) GameObject.Call(this, "OnDisable", null);
            }
        }
    }

    public class MonoBehaviour : Behaviour { }

    public class Collider : Component { }

    public class Transform : Component
    {
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        internal readonly List<Transform> children = new List<Transform>();
        private Transform m_parent;

        /// <summary>Setting the parent keeps the world position and rotation, as the engine does.</summary>
        public Transform parent
        {
            get { return m_parent; }
            set
            {
                Vector3 p = position;
                Quaternion r = rotation;
                if (m_parent != null) m_parent.children.Remove(this);
                m_parent = value;
                if (value != null) value.children.Add(this);
                position = p;
                rotation = r;
            }
        }

        public Vector3 position
        {
            get { return m_parent == null ? localPosition : m_parent.position + m_parent.rotation * localPosition; }
            set { localPosition = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * (value - m_parent.position); }
        }

        public Quaternion rotation
        {
            get { return m_parent == null ? localRotation : m_parent.rotation * localRotation; }
            set { localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value; }
        }

        public Vector3 forward { get { return rotation * new Vector3(0f, 0f, 1f); } }

        /// <summary>Searches the direct children by exact name.</summary>
        public Transform Find(string name)
        {
            // Only exact names of direct children match. Unity's Find also follows a path such as
            // "a/b" through descendants.
            foreach (Transform child in children)
            {
                if (child.gameObject.name == name) return child;
            }
            return null;
        }
    }

    public static class Physics
    {
        private static readonly HashSet<Tuple<Collider, Collider>> s_ignored = new HashSet<Tuple<Collider, Collider>>();

        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true)
        {
            if (ignore)
            {
                s_ignored.Add(Tuple.Create(a, b));
                s_ignored.Add(Tuple.Create(b, a));
            }
            else
            {
                s_ignored.Remove(Tuple.Create(a, b));
                s_ignored.Remove(Tuple.Create(b, a));
            }
        }

        public static bool GetIgnoreCollision(Collider a, Collider b) { return s_ignored.Contains(Tuple.Create(a, b)); }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }

    [AttributeUsage(AttributeTargets.Field)]
    public class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }

    [AttributeUsage(AttributeTargets.Method)]
    public class ContextMenuAttribute : Attribute { public ContextMenuAttribute(string itemName) { } }
}
