// Stand-in for Unity's object model (UnityEngine.Object, Resources, ScriptableObject, GameObject,
// Component, Behaviour, MonoBehaviour, Coroutine, WaitForSeconds), its frame loop, Time, Random
// and Application: a plain scene of game objects with Awake/Start/Update and coroutines, run a
// frame at a time by Engine.Frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { HideAndDontSave = 61 }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum Space { Self }

    public class Object
    {
        internal static int _ids;
        internal int _id = ++_ids;
        internal bool Destroyed;
        public virtual string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        public override string ToString() => $"{name} ({GetType().Name})";

        static bool Dead(Object o) => o is null || o.Destroyed;
        public static implicit operator bool(Object o) => !Dead(o);
        public static bool operator ==(Object a, Object b) => Dead(a) ? Dead(b) : !Dead(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object u && this == u;
        public override int GetHashCode() => _id;

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            if (original is ScriptableObject so) return (T)(Object)so.Copy();
            var go = original as GameObject ?? (original as Component)?.gameObject;
            var copy = GameObject.Clone(go, parent, worldPositionStays);
            return original is GameObject ? (T)(Object)copy : (T)(Object)copy.GetComponent(original.GetType());
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent = null) where T : Object
        {
            var go = original as GameObject ?? (original as Component)?.gameObject;
            var copy = GameObject.Clone(go, parent, false, position, rotation);
            return original is GameObject ? (T)(Object)copy : (T)(Object)copy.GetComponent(original.GetType());
        }

        public static void Destroy(Object o, float t = 0f)
        {
            if (Dead(o)) return;
            if (t > 0f) Engine.Later(Time.time + t, () => Destroy(o));
            else Engine.Later(-1f, () => DestroyImmediate(o));
        }

        /// <summary>
        /// Unlike Unity, no OnDisable or OnDestroy is called here or by Destroy, and a Transform is
        /// marked destroyed, while Unity refuses to destroy a Transform.
        /// </summary>
        public static void DestroyImmediate(Object o)
        {
            if (Dead(o)) return;
            if (o is GameObject g) g.Kill();
            else if (o is Component c && !(c is Transform)) { c.gameObject.Components.Remove(c); c.Destroyed = true; }
            else o.Destroyed = true;
        }

        /// <summary>
        /// An empty body: Unity moves the object into its DontDestroyOnLoad scene, but this stub
        /// does nothing.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }

        /// <summary>
        /// Only components are searched, so asking for GameObject gives an empty array here, while
        /// Unity returns the active game objects.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.Live.Where(g => g.activeInHierarchy).SelectMany(g => g.Components.OfType<T>()).ToArray();
    }

    /// <summary>
    /// FindObjectsOfTypeAll looks only at components of live game objects, so ScriptableObjects and
    /// game objects themselves are never returned, unlike Unity.
    /// </summary>
    public static class Resources
    {
        // Every live object of the type, active or not, prefabs included.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
            GameObject.Live.SelectMany(g => g.Components.OfType<T>()).ToArray();
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T { name = typeof(T).Name };
        internal ScriptableObject Copy()
        {
            // MemberwiseClone keeps the source's _id, so the copy shares its hash code, where
            // Unity gives every clone a new instance ID.
            var c = (ScriptableObject)MemberwiseClone();
            c.name = name + "(Clone)";
            return c;
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new();
        internal readonly List<Component> Components = new();
        bool _active = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            Components.Add(new Transform { gameObject = this });
            Live.Add(this);
        }

        public Transform transform => (Transform)Components[0];
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Unlike Unity, no OnEnable or OnDisable runs; activating only sends Awake to behaviours
        /// not yet awake.
        /// </summary>
        public void SetActive(bool value)
        {
            if (_active == value) return;
            _active = value;
            if (value) Wake();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            Components.Add(c);
            if (activeInHierarchy && c is MonoBehaviour m) m.WakeUp();
            return c;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type t) => Components.FirstOrDefault(t.IsInstanceOfType);
        public T[] GetComponents<T>() => Components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            transform.Walk().Where(t => includeInactive || t.gameObject.activeInHierarchy).SelectMany(t => t.gameObject.Components.OfType<T>()).ToArray();
        /// <summary>
        /// Inactive parents are searched too, while Unity's default skips components on inactive
        /// game objects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
                if (t.gameObject.GetComponent<T>() is T c) return c;
            return default;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var g = new GameObject(type.ToString());
            var mesh = Mesh.Primitive(type);
            g.AddComponent<MeshFilter>().sharedMesh = mesh;
            g.AddComponent<MeshRenderer>();
            // Every primitive gets a BoxCollider fitted to the mesh bounds; Unity gives spheres,
            // capsules, planes and quads other collider types.
            var col = g.AddComponent<BoxCollider>();
            col.center = mesh.bounds.center;
            col.size = mesh.bounds.size;
            return g;
        }

        internal void Wake()
        {
            if (!activeInHierarchy) return;
            foreach (var t in transform.Walk().ToList())
                if (t.gameObject.activeInHierarchy)
                    foreach (var m in t.gameObject.Components.OfType<MonoBehaviour>().ToList()) m.WakeUp();
        }

        internal void Kill()
        {
            foreach (var t in transform.Walk().ToList())
            {
                t.gameObject.Destroyed = true;
                foreach (var c in t.gameObject.Components) c.Destroyed = true;
                Live.Remove(t.gameObject);
            }
            transform.SetParent(null);
        }

        // A deep copy of the hierarchy; references inside it point at the copies, references to
        // anything outside it (items, materials, prefabs) stay as they are.
        internal static GameObject Clone(GameObject src, Transform parent, bool worldPositionStays, Vector3? pos = null, Quaternion? rot = null)
        {
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject Copy(GameObject s, Transform into)
            {
                var g = new GameObject(s.name) { layer = s.layer, tag = s.tag, hideFlags = s.hideFlags, _active = s._active };
                map[s] = g;
                map[s.transform] = g.transform;
                foreach (var c in s.Components.Skip(1))
                {
                    // No constructor or field initializer runs, and CopyFields then copies every
                    // field, private and unserialized ones included, sharing lists rather than
                    // copying them, whereas Unity copies only serialized fields.
                    var n = (Component)RuntimeHelpers.GetUninitializedObject(c.GetType());
                    map[c] = n;
                    g.Components.Add(n);
                }
                g.transform.CopyLocal(s.transform);
                if (into != null) g.transform.SetParent(into, false);
                foreach (Transform child in s.transform) Copy(child.gameObject, g.transform);
                return g;
            }
            var root = Copy(src, null);
            root.name = src.name + "(Clone)";
            foreach (var (from, to) in map.ToList())
                if (from is Component fc && !(fc is Transform)) CopyFields(fc, (Component)to, map);
            if (parent != null) root.transform.SetParent(parent, worldPositionStays);
            if (pos != null) root.transform.SetPositionAndRotation(pos.Value, rot.Value);
            foreach (var t in root.transform.Walk())
                foreach (var m in t.gameObject.Components.OfType<MonoBehaviour>()) m.Fresh();
            root.Wake();
            return root;
        }

        static void CopyFields(Component from, Component to, Dictionary<object, object> map)
        {
            for (var t = from.GetType(); t != null && t != typeof(Object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var v = f.GetValue(from);
                    if (v != null && map.TryGetValue(v, out var mapped)) v = mapped;
                    f.SetValue(to, v);
                }
            to.Destroyed = false;
            to._id = ++_ids;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public override string name { get => gameObject != null ? gameObject.name : base.name; set { if (gameObject != null) gameObject.name = value; else base.name = value; } }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public sealed class Coroutine
    {
        internal readonly Stack<IEnumerator> Stack = new();
        internal MonoBehaviour Owner;
    }

    public sealed class WaitForSeconds
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }

    public class MonoBehaviour : Behaviour
    {
        bool _awake, _started;

        internal void Fresh() { _awake = false; _started = false; }

        internal void WakeUp()
        {
            if (_awake) return;
            _awake = true;
            Engine.Call(this, "Awake");
        }

        internal void Tick()
        {
            // Start and Update run back to back for each behaviour, whereas Unity calls every
            // pending Start before the frame's first Update; LateUpdate and FixedUpdate are never
            // called.
            if (!_started) { _started = true; Engine.Call(this, "Start"); }
            if (isActiveAndEnabled && !Destroyed) Engine.Call(this, "Update");
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine { Owner = this };
            c.Stack.Push(routine);
            Engine.Coroutines.Add(c);
            // A coroutine started during Update is stepped again by the same Frame, where Unity
            // resumes it next frame; it stops only when its owner is destroyed, not when its game
            // object is deactivated, and yielding a Coroutine waits one frame instead of until it
            // ends.
            Engine.Step(c);
            return c;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public static class Random
    {
        // A fixed seed, so every run draws the same.
        static System.Random _rng = new(1);
        public static float value => (float)_rng.NextDouble();
        public static float Range(float min, float max) => min + (max - min) * value;
    }

    public static class Application
    {
        public static string persistentDataPath { get; set; } = Path.Combine(Path.GetTempPath(), "vault-data");
    }

    /// <summary>
    /// Not Unity's: the engine's own loop, which runs a frame of Update calls and coroutines, and
    /// where the stand-ins print what a player would see or hear, tagged with the peer.
    /// </summary>
    public static class Engine
    {
        public static string Peer = "";
        public static TextWriter Output = Console.Out;
        internal static readonly List<Coroutine> Coroutines = new();
        static readonly List<(float at, Action act)> _later = new();
        static readonly Dictionary<(Type, string), MethodInfo> _methods = new();

        public static void Print(string line) => Output.WriteLine(Peer == "" ? line : $"[{Peer}] {line}");

        internal static void Later(float at, Action act) => _later.Add((at, act));

        internal static void Call(MonoBehaviour m, string method)
        {
            var key = (m.GetType(), method);
            if (!_methods.TryGetValue(key, out var mi))
            {
                for (var t = m.GetType(); mi == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    mi = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                _methods[key] = mi;
            }
            mi?.Invoke(m, null);
        }

        /// <summary>Runs one frame of dt seconds: Start and Update on every active, enabled behaviour, then the coroutines, then the pending destroys.</summary>
        public static void Frame(float dt)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            foreach (var g in GameObject.Live.ToList())
                if (!g.Destroyed && g.activeInHierarchy)
                    foreach (var m in g.Components.OfType<MonoBehaviour>().ToList())
                        if (m.enabled && !m.Destroyed) m.Tick();
            foreach (var c in Coroutines.ToList()) Step(c);
            RunLater();
        }

        internal static void RunLater()
        {
            var due = _later.Where(l => l.at <= Time.time).ToList();
            _later.RemoveAll(due.Contains);
            foreach (var (_, act) in due) act();
        }

        internal static void Step(Coroutine c)
        {
            while (c.Stack.Count > 0)
            {
                if (c.Owner.Destroyed) break;
                var top = c.Stack.Peek();
                if (_waits.TryGetValue(c, out var until)) { if (Time.time < until) return; _waits.Remove(c); }
                if (!top.MoveNext()) { c.Stack.Pop(); continue; }
                if (top.Current is IEnumerator inner) { c.Stack.Push(inner); continue; }
                if (top.Current is WaitForSeconds ws) { _waits[c] = Time.time + ws.Seconds; return; }
                return;
            }
            Coroutines.Remove(c);
        }
        static readonly Dictionary<Coroutine, float> _waits = new();
    }
}
