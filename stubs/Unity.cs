// Stand-in for the Unity engine (UnityEngine): scene objects, components, frames, time and a small physics world.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
namespace UnityEngine
{
    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }
    public class Object
    {
        internal bool destroyed;
        public virtual string name { get; set; }
        public static implicit operator bool(Object o) => o != null && !o.destroyed;
        /// <summary>
        /// The sort argument is ignored here, so InstanceID gives scene order, unlike Unity, which
        /// sorts by instance ID.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sort) where T : Object =>
            GameObject.scene.Where(g => g && (g.activeSelf || inactive == FindObjectsInactive.Include)).SelectMany(g => g.components).Where(c => c).OfType<T>().ToArray();
        /// <summary>
        /// Unlike Unity, this stub accepts only GameObjects, ignores the rotation, copies every
        /// instance field (not only serialized ones) and always makes the clone active, even from
        /// an inactive prefab.
        /// </summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            GameObject prefab = original as GameObject ?? throw new ArgumentException("Only GameObjects are instantiated here");
            var go = new GameObject(prefab.name + "(Clone)");
            go.transform.position = position;
            var made = new List<Component>();
            foreach (Component c in prefab.components.Where(c => c && !(c is Transform)))
            {
                Component copy = (Component)Activator.CreateInstance(c.GetType(), true);
                for (Type t = c.GetType(); t != typeof(Component); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) f.SetValue(copy, f.GetValue(c));
                copy.gameObject = go; go.components.Add(copy); made.Add(copy);
            }
            foreach (Component c in made) MonoBehaviour.Call(c, "Awake");
            return go as T;
        }
        /// <summary>Marks the object destroyed at once; OnDestroy runs at the next frame step.</summary>
        public static void Destroy(Object o)
        {
            // In Unity a destroyed object still tests true until the end of the frame; here it
            // tests false at once.
            if (!o) return;
            var all = o is GameObject g ? g.components.Cast<Object>().Append(g).ToList() : new List<Object> { o };
            foreach (Object x in all.Where(x => x)) { x.destroyed = true; if (x is MonoBehaviour m) MonoBehaviour.dying.Add(m); }
        }
    }
    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> scene = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        public bool activeSelf { get; private set; } = true;
        public Transform transform { get; }
        public GameObject gameObject => this;
        public GameObject(string name) { this.name = name; transform = new Transform { gameObject = this }; components.Add(transform); scene.Add(this); }
        /// <summary>An inactive object (a prefab) is not found by scene searches and its components do not wake.</summary>
        public void SetActive(bool value) => activeSelf = value;
        public T AddComponent<T>() where T : Component, new() { var c = new T { gameObject = this }; components.Add(c); if (activeSelf) MonoBehaviour.Call(c, "Awake"); return c; }
        public T GetComponent<T>() where T : class => components.Where(c => c).OfType<T>().FirstOrDefault();
        /// <summary>Host frame step: Update on every enabled behaviour of active objects, then OnDestroy of the destroyed.</summary>
        public static void Frame()
        {
            // Only Awake, Update and OnDestroy are ever sent by this stub; Unity also sends
            // OnEnable, Start and others, which never run here.
            foreach (MonoBehaviour m in scene.Where(g => g && g.activeSelf).SelectMany(g => g.components).OfType<MonoBehaviour>().ToList()) if (m && m.enabled) MonoBehaviour.Call(m, "Update");
            var dying = MonoBehaviour.dying.ToList(); MonoBehaviour.dying.Clear();
            foreach (MonoBehaviour m in dying) MonoBehaviour.Call(m, "OnDestroy");
            scene.RemoveAll(g => !g);
        }
        /// <summary>Destroys every object in the scene, prefabs included, so the host can start afresh.</summary>
        public static void Clear() { foreach (GameObject g in scene.ToList()) Destroy(g); Frame(); scene.Clear(); }
    }
    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
    }
    public sealed class Transform : Component
    {
        public Vector3 position;
        /// <summary>The host places everything unrotated, so right is world X.</summary>
        public Vector3 right => new Vector3(1, 0, 0);
    }
    public class Behaviour : Component { public bool enabled = true; }
    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> dying = new List<MonoBehaviour>();
        internal static void Call(Component c, string message)
        {
            for (Type t = c.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) { m.Invoke(c, null); return; }
            }
        }
    }
    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 down => new Vector3(0, -1, 0);
        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static float SqrMagnitude(Vector3 v) => v.x * v.x + v.y * v.y + v.z * v.z;
        public override string ToString() => FormattableString.Invariant($"({x:0.00}, {y:0.00}, {z:0.00})");
    }
    /// <summary>
    /// The default struct is all zeros, unlike Unity, whose identity has w = 1; this stub ignores
    /// rotations anyway.
    /// </summary>
    public struct Quaternion { public static Quaternion identity => new Quaternion(); }
    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => Math.Max(min, Math.Min(max, value));
        public static float Abs(float f) => Math.Abs(f);
    }
    public static class Time
    {
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
    }
    public struct RaycastHit { public Vector3 point; }
    public static class LayerMask
    {
        internal static readonly string[] Layers = { "Default", "terrain", "static_solid", "piece" };
        public static int GetMask(params string[] names) => names.Select(n => Array.IndexOf(Layers, n)).Where(i => i >= 0).Aggregate(0, (m, i) => m | 1 << i);
    }
    /// <summary>
    /// The world the host builds: the ground is the plane y = 0 (layer terrain) and every built piece
    /// (an active object with a Piece) is a solid 1 m box around its position (layer piece).
    /// </summary>
    public static class Physics
    {
        private static IEnumerable<Vector3> Boxes(int mask) => (mask & LayerMask.GetMask("piece")) == 0 ? Enumerable.Empty<Vector3>() :
            Object.FindObjectsByType<global::Piece>(FindObjectsInactive.Exclude, FindObjectsSortMode.None).Select(c => c.transform.position);
        private static bool Ground(int mask) => (mask & LayerMask.GetMask("terrain")) != 0;
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask)
        {
            Vector3 d = direction * (1f / direction.magnitude);
            float best = float.MaxValue;
            if (Ground(layerMask) && d.y != 0 && -origin.y / d.y >= 0) best = -origin.y / d.y;
            foreach (Vector3 b in Boxes(layerMask))
            {
                float near = 0, far = float.MaxValue; bool miss = false;
                foreach (var (o, v, c) in new[] { (origin.x, d.x, b.x), (origin.y, d.y, b.y), (origin.z, d.z, b.z) })
                {
                    if (v == 0) { if (Math.Abs(o - c) > .5f) miss = true; continue; }
                    float t1 = (c - .5f - o) / v, t2 = (c + .5f - o) / v;
                    near = Math.Max(near, Math.Min(t1, t2)); far = Math.Min(far, Math.Max(t1, t2));
                }
                if (!miss && near <= far && near < best) best = near;
            }
            hit = new RaycastHit { point = origin + d * best };
            return best <= maxDistance;
        }
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask)
        {
            if (Ground(layerMask) && Math.Min(start.y, end.y) - radius <= 0) return true;
            var points = Enumerable.Range(0, 21).Select(i => start + (end - start) * (i / 20f)).ToList();
            // The capsule is tested only at 21 evenly spaced points along its axis, so a box
            // between samples can be missed, unlike Unity's exact test.
            return Boxes(layerMask).Any(b => points.Any(p => Vector3.Distance(p, new Vector3(Mathf.Clamp(p.x, b.x - .5f, b.x + .5f), Mathf.Clamp(p.y, b.y - .5f, b.y + .5f), Mathf.Clamp(p.z, b.z - .5f, b.z + .5f))) <= radius));
        }
    }
}
