// Stand-in for the Unity engine (UnityEngine, UnityEngine.UI, UnityEngine.Scripting,
// Unity.Collections): scene objects, 2D layout math and the frame clock. Called members only;
// there is no renderer, physics or player loop: the host (stubs/GameHost) advances the clock
// and calls Update() on live MonoBehaviours, as Unity's player loop would.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object : Il2CppSystem.Object
    {
        public Object() { }
        public Object(IntPtr pointer) : base(pointer) { }

        /// <summary>
        /// Only components are searched, so asking for GameObject gives an empty array here, unlike
        /// Unity, which returns the scene's GameObjects.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.Live.ToArray().SelectMany(g => g.Components).OfType<T>().ToArray();

        /// <summary>
        /// A component passed here stays attached, unlike Unity, which removes it; a GameObject and
        /// its children are dropped at once, while Unity destroys them after the current frame's
        /// update.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.Children.ToArray()) Destroy(child.gameObject);
                go.transform.SetParent(null);
                GameObject.Live.Remove(go);
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new();
        internal readonly List<Component> Components = new();

        public GameObject(string name)
        {
            this.name = name;
            Attach(new Transform());
            Live.Add(this);
        }

        public string name { get; set; }
        public Transform transform { get; private set; }

        public T AddComponent<T>() where T : Component
        {
            var type = typeof(T);
            var component = (T)(type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) != null
                ? Activator.CreateInstance(type, nonPublic: true)
                : Activator.CreateInstance(type, Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase.NewPointer()));
            if (component is Transform t)
            {
                // A RectTransform takes the place of the plain Transform, keeping the hierarchy.
                var old = transform;
                Components.Remove(old);
                t.TakeOver(old);
            }
            Attach(component);
            return component;
        }

        private void Attach(Component c)
        {
            c.gameObject = this;
            if (c is Transform t) { transform = t; Components.Insert(0, t); }
            else Components.Add(c);
        }

        public T GetComponent<T>() where T : Component => Components.OfType<T>().FirstOrDefault();

        public T GetComponentInParent<T>() where T : Component
        {
            for (var t = transform; t != null; t = t.parent)
                if (t.GetComponent<T>() is { } found) return found;
            return null;
        }
    }

    public class Component : Object
    {
        public Component() { }
        public Component(IntPtr pointer) : base(pointer) { }

        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public string name => gameObject.name;

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>() where T : Component => gameObject.GetComponentInParent<T>();
    }

    public class MonoBehaviour : Component
    {
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new();
        private Vector3 _localPosition;

        public Transform parent { get; private set; }
        public int childCount => Children.Count;

        public virtual Vector3 localPosition { get => _localPosition; set => _localPosition = value; }

        public Vector3 position
        {
            // World positions only add up local positions, since this stub has no rotation or
            // scale; Unity also applies each parent's rotation and scale.
            get => parent == null ? localPosition : parent.position + localPosition;
            set => localPosition = parent == null ? value : value - parent.position;
        }

        internal void TakeOver(Transform old)
        {
            parent = old.parent;
            if (parent != null) parent.Children[parent.Children.IndexOf(old)] = this;
            Children.AddRange(old.Children);
            foreach (var c in Children) c.parent = this;
        }

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            var world = position;
            parent?.Children.Remove(this);
            parent = p;
            p?.Children.Add(this);
            if (worldPositionStays) position = world;
        }

        // "A/B/C" walks the named children level by level.
        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
                if ((t = t.Children.FirstOrDefault(c => c.name == part)) == null) return null;
            return t;
        }

        /// <summary>
        /// A root transform reports index 0 and SetSiblingIndex leaves it alone, unlike Unity,
        /// which orders root objects within their scene.
        /// </summary>
        public int GetSiblingIndex() => parent?.Children.IndexOf(this) ?? 0;

        public void SetSiblingIndex(int index)
        {
            if (parent == null) return;
            parent.Children.Remove(this);
            parent.Children.Insert(Math.Clamp(index, 0, parent.Children.Count), this);
        }
    }

    // Anchors, pivot and size against the parent's rect, as Unity's UI lays them out
    // (no rotation or scale).
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new(100f, 100f);
        public Vector2 anchoredPosition { get; set; }

        private Rect ParentRect => parent is RectTransform p ? p.rect : default;

        public Rect rect
        {
            get
            {
                var pr = ParentRect;
                float w = sizeDelta.x + (anchorMax.x - anchorMin.x) * pr.width;
                float h = sizeDelta.y + (anchorMax.y - anchorMin.y) * pr.height;
                return new Rect(-pivot.x * w, -pivot.y * h, w, h);
            }
        }

        // The point the anchored position is measured from, in the parent's local frame.
        private Vector2 AnchorReference
        {
            get
            {
                var pr = ParentRect;
                return new Vector2(
                    pr.xMin + pr.width * (anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x),
                    pr.yMin + pr.height * (anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y));
            }
        }

        public override Vector3 localPosition
        {
            get { var a = AnchorReference; return new Vector3(a.x + anchoredPosition.x, a.y + anchoredPosition.y, 0); }
            set { var a = AnchorReference; anchoredPosition = new Vector2(value.x - a.x, value.y - a.y); }
        }
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float x, y, width, height;
        public float xMin => x;
        public float yMin => y;
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new(0, 0, 0);
        public static Vector3 forward => new(0, 0, 1);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);

        public void Normalize()
        {
            float m = magnitude;
            this = m > 1e-5f ? new Vector3(x / m, y / m, z / m) : zero;
        }

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;

        public static float Angle(Vector3 from, Vector3 to)
        {
            float d = MathF.Sqrt(from.sqrMagnitude * to.sqrMagnitude);
            return d < 1e-15f ? 0f : MathF.Acos(Math.Clamp(Dot(from, to) / d, -1f, 1f)) * Mathf.Rad2Deg;
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        // Unity's order: z, then x, then y (degrees).
        public static Quaternion Euler(float x, float y, float z)
        {
            static Quaternion Axis(float deg, int axis)
            {
                float h = deg * Mathf.Deg2Rad / 2, s = MathF.Sin(h);
                return new Quaternion(axis == 0 ? s : 0, axis == 1 ? s : 0, axis == 2 ? s : 0, MathF.Cos(h));
            }
            return Axis(y, 1) * Axis(x, 0) * Axis(z, 2);
        }

        public static Quaternion operator *(Quaternion a, Quaternion b) => new(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    /// <summary>
    /// Empty here, unlike Unity's RaycastHit, which carries the hit point, normal, distance and
    /// collider.
    /// </summary>
    public struct RaycastHit { }

    public static class Mathf
    {
        public const float Rad2Deg = 57.29578f;
        public const float Deg2Rad = 0.017453292f;
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Acos(float f) => MathF.Acos(f);
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static bool Approximately(float a, float b) =>
            MathF.Abs(b - a) < MathF.Max(1e-6f * MathF.Max(MathF.Abs(a), MathF.Abs(b)), float.Epsilon * 8);
    }

    // The frame clock; the host advances it once per frame.
    public static class Time
    {
        public static float realtimeSinceStartup { get; private set; }
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static int frameCount { get; private set; }
        // One scene is loaded for the whole session.
        public static float timeSinceLevelLoad => time;

        public static void Advance(float seconds)
        {
            deltaTime = seconds;
            time += seconds;
            // Real time here is the sum of frame steps, unlike Unity, where realtimeSinceStartup
            // follows the wall clock.
            realtimeSinceStartup += seconds;
            frameCount++;
        }
    }

    public static class Random
    {
        private static System.Random _rng = new();
        /// <summary>
        /// NextDouble stays below 1, so value and the float Range never reach their upper end,
        /// unlike Unity, whose results include it.
        /// </summary>
        public static float value => (float)_rng.NextDouble();
        public static float Range(float min, float max) => min + (float)_rng.NextDouble() * (max - min);
        public static int Range(int min, int max) => max > min ? _rng.Next(min, max) : min;
    }

    // Nothing is rendered here, so there are no shader variants to compile.
    public static class Shader
    {
        public static void WarmupAllShaders() { }
    }
}

namespace UnityEngine.Scripting
{
    // The game's collector mode; this stand-in build has the incremental collector.
    public static class GarbageCollector
    {
        public enum Mode { Disabled, Enabled }
        /// <summary>
        /// Setting the mode only stores it and the .NET collector keeps running, unlike Unity,
        /// where Disabled stops automatic garbage collection.
        /// </summary>
        public static Mode GCMode { get; set; } = Mode.Enabled;
        public static bool isIncremental => true;
        public static ulong incrementalTimeSliceNanoseconds { get; set; } = 3_000_000;
    }
}

namespace UnityEngine.UI
{
    /// <summary>
    /// The settings are only stored; nothing scrolls, drags or clamps the content, unlike Unity's
    /// ScrollRect.
    /// </summary>
    public class ScrollRect : MonoBehaviour
    {
        public enum MovementType { Elastic, Clamped }
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public bool inertia { get; set; } = true;
        public float scrollSensitivity { get; set; } = 1f;
    }

    public class RectMask2D : MonoBehaviour { }

    public class Image : MonoBehaviour
    {
        public Color color { get; set; } = new(1, 1, 1, 1);
    }

    public static class LayoutRebuilder
    {
        // The stand-in knows one layout: a row that fits its width to its children side by side.
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            var cells = layoutRoot.Children.OfType<RectTransform>().ToList();
            if (cells.Count == 0) return;
            float width = cells.Sum(c => c.rect.width);
            layoutRoot.sizeDelta = new Vector2(width - (layoutRoot.rect.width - layoutRoot.sizeDelta.x), layoutRoot.sizeDelta.y);
        }
    }
}

namespace Unity.Collections
{
    public struct NativeArray<T> where T : struct { }
}
