// Stand-in for the host engine's object model and frame loop: scene objects, components, transforms, time, logging.
// Plain but real: hierarchy and transform math, AddComponent running Awake/OnEnable, Instantiate cloning a hierarchy
// with its component field values, destroyed objects comparing equal to null, and a frame loop that the host example
// steps (FixedUpdate, Update and LateUpdate in DefaultExecutionOrder order).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public class Object
    {
        private static int nextId;
        private int id = ++nextId;
        internal bool destroyed;
        private string nameField = "";
        public string name
        {
            get => this is Component c && c.go != null ? c.go.name : nameField;
            set { if (this is Component c && c.go != null) c.go.name = value; else nameField = value; }
        }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;

        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static bool operator ==(Object a, Object b) => (a ? a : null) is Object x ? ReferenceEquals(x, b ? b : null) : !b;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other ? this == other : o == null && !this;
        public override int GetHashCode() => id;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float delay) { if (obj) HostLoop.ScheduleDestroy(obj, Time.time + delay); }
        public static void DestroyImmediate(Object obj) { if (obj) obj.DestroyNow(); }
        /// <summary>
        /// Does nothing here, since no scenes are ever loaded or unloaded; Unity marks the root
        /// object to survive scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object obj) { }
        internal virtual void DestroyNow() => destroyed = true;

        protected internal virtual Object CloneAsset()
        {
            // Shallow copy, so reference fields such as arrays stay shared with the original,
            // whereas Unity's Instantiate of an asset copies its serialized data.
            Object copy = (Object)MemberwiseClone();
            copy.id = ++nextId;
            return copy;
        }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, true);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject go) return (T)(Object)GameObject.CloneHierarchy(go, parent, instantiateInWorldSpace);
            if (original is Component c) return (T)(Object)GameObject.CloneHierarchy(c.gameObject, parent, instantiateInWorldSpace, c);
            Object asset = original.CloneAsset();
            asset.name = original.name + "(Clone)";
            return (T)asset;
        }

        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.live.Where(g => g.activeInHierarchy).SelectMany(g => g.GetComponents<T>()).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> live = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;
        public int layer { get; set; }
        /// <summary>
        /// Any string and any layer number are accepted here; Unity throws for a tag not defined in
        /// the project and logs an error for a layer outside 0 to 31.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public Transform transform { get; private set; }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, new Type[0]) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            live.Add(this);
            Type own = components.FirstOrDefault(t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform);
            transform = (Transform)Create(own);
            Attach(transform);
            foreach (Type t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public GameObject gameObject => this;
        public bool activeSelf => active;
        public bool activeInHierarchy => !destroyed && active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (value == active) return;
            bool was = activeInHierarchy;
            active = value;
            bool now = activeInHierarchy;
            if (was != now) Propagate(now);
        }

        internal void Propagate(bool now)
        {
            foreach (Component c in components.ToArray())
            {
                if (now) c.Activate();
                else if (c.awoken && c.Enabled) c.Send("OnDisable");
            }
            foreach (Transform child in transform.children.ToArray())
                if (child.gameObject.active) child.gameObject.Propagate(now);
        }

        private static Component Create(Type type) => (Component)Activator.CreateInstance(type, true);

        private void Attach(Component c)
        {
            c.go = this;
            components.Add(c);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            foreach (RequireComponent required in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(required.m_Type0) == null) AddComponent(required.m_Type0);
            Component c = Create(type);
            Attach(c);
            if (activeInHierarchy) c.Activate();
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => c && type.IsInstanceOfType(c));
        public Component GetComponent(string type) => components.FirstOrDefault(c => c && c.GetType().Name == type);
        public T[] GetComponents<T>() => components.Where(c => c && c is T).Cast<T>().ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }
        private static void Collect<T>(GameObject g, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !g.activeInHierarchy) return;
            found.AddRange(g.GetComponents<T>());
            foreach (Transform child in g.transform.children) Collect(child.gameObject, includeInactive, found);
        }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                {
                    T c = t.gameObject.GetComponent<T>();
                    if (c != null) return c;
                }
            return default;
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyNow();
            bool wasActive = activeInHierarchy;
            foreach (Component c in components.ToArray())
            {
                if (wasActive && c.awoken && c.Enabled) c.Send("OnDisable");
                if (c.awoken) c.Send("OnDestroy");
                c.destroyed = true;
            }
            transform.SetParent(null, false);
            live.Remove(this);
            destroyed = true;
        }

        internal static GameObject CloneHierarchy(GameObject original, Transform parent, bool worldSpace, Component wanted = null) =>
            CloneHierarchy(original, parent, worldSpace, ref wanted);

        private static GameObject CloneHierarchy(GameObject original, Transform parent, bool worldSpace, ref Component wanted)
        {
            var map = new Dictionary<Object, Object>();
            GameObject root = CloneNode(original, map);
            root.name = original.name + "(Clone)";
            foreach (var pair in map)
                if (pair.Key is Component from && !(from is Transform)) CopyFields(from, (Component)pair.Value, map);
            if (parent != null)
            {
                if (worldSpace) root.transform.SetParent(parent, true);
                else root.transform.SetParent(parent, false);
            }
            else if (original.transform.parent != null)
            {
                root.transform.localPosition = original.transform.position;
                root.transform.localRotation = original.transform.rotation;
            }
            if (wanted != null) wanted = (Component)map[wanted];
            if (root.activeInHierarchy) root.Propagate(true);
            return wanted != null ? wanted.gameObject : root;
        }

        private static GameObject CloneNode(GameObject original, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(original.name, original.transform.GetType()) { layer = original.layer, tag = original.tag, active = original.active, hideFlags = original.hideFlags };
            map[original] = copy;
            map[original.transform] = copy.transform;
            copy.transform.localPosition = original.transform.localPosition;
            copy.transform.localRotation = original.transform.localRotation;
            copy.transform.localScale = original.transform.localScale;
            foreach (Component c in original.components)
                if (!(c is Transform) && c)
                {
                    Component made = Create(c.GetType());
                    copy.Attach(made);
                    map[c] = made;
                }
            foreach (Transform child in original.transform.children)
            {
                GameObject childCopy = CloneNode(child.gameObject, map);
                childCopy.transform.SetParent(copy.transform, false);
            }
            return copy;
        }

        // Engine-side components keep all their state; the plug-in's own keep what the engine serializes.
        private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            if (from is Behaviour b) ((Behaviour)to).enabledField = b.enabledField;
            bool host = from.GetType().Assembly == typeof(Object).Assembly;
            for (Type t = from.GetType(); t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour) && t != null; t = t.BaseType)
            {
                bool hostType = t.Assembly == typeof(Object).Assembly;
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!hostType && !Serialized(f)) continue;
                    f.SetValue(to, Remap(f.GetValue(from), map, 0, hostType || host));
                }
            }
        }

        private static bool Serialized(FieldInfo f) =>
            !f.IsInitOnly && !f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField), false)) && !typeof(Delegate).IsAssignableFrom(f.FieldType)
            && (!f.FieldType.IsGenericType || f.FieldType.GetGenericTypeDefinition() == typeof(List<>));

        private static object Remap(object value, Dictionary<Object, Object> map, int depth, bool host)
        {
            if (value == null || depth > 8) return value;
            if (value is Object o) return map.TryGetValue(o, out Object to) ? to : o;
            Type t = value.GetType();
            if (t.IsPrimitive || t.IsEnum || value is string || value is Delegate) return value;
            if (value is Array a)
            {
                Array copy = (Array)a.Clone();
                for (int i = 0; i < copy.Length; i++) copy.SetValue(Remap(copy.GetValue(i), map, depth + 1, host), i);
                return copy;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList copy = (IList)Activator.CreateInstance(t);
                foreach (object item in (IList)value) copy.Add(Remap(item, map, depth + 1, host));
                return copy;
            }
            // A plug-in field holding a class not marked Serializable is handed to the clone
            // shared with the original, whereas Unity does not serialize such a field and the
            // clone keeps its own initial value.
            if (!t.IsValueType && !(t.IsDefined(typeof(SerializableAttribute), false) && !host)) return value;
            object clone = t.IsValueType ? value : typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(value, null);
            foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                f.SetValue(clone, Remap(f.GetValue(clone), map, depth + 1, host));
            return clone;
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        internal bool awoken, started;
        public GameObject gameObject => go;
        public Transform transform => go.transform;
        public string tag { get => go.tag; set => go.tag = value; }
        internal virtual bool Enabled => true;

        public T GetComponent<T>() => go.GetComponent<T>();
        public Component GetComponent(Type type) => go.GetComponent(type);
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => go.GetComponents(results);
        public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => go.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => go.GetComponentInParent<T>(includeInactive);

        internal void Activate()
        {
            if (!awoken) { awoken = true; Send("Awake"); }
            if (!destroyed && Enabled && go.activeInHierarchy) Send("OnEnable");
        }

        internal override void DestroyNow()
        {
            // Destroying a Transform is ignored silently here; Unity logs an error and keeps the
            // component.
            if (destroyed || this is Transform) return;
            if (awoken && Enabled && go.activeInHierarchy) Send("OnDisable");
            if (awoken) Send("OnDestroy");
            destroyed = true;
            go.components.Remove(this);
        }

        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        internal static MethodInfo Message(Type type, string name)
        {
            if (messages.TryGetValue((type, name), out MethodInfo found)) return found;
            for (Type t = type; t != null && found == null; t = t.BaseType)
                found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return messages[(type, name)] = found;
        }

        // Stand-in seam: a scope each message runs in (a network peer in this process runs its own objects as itself).
        internal static Func<Component, IDisposable> MessageScope;
        internal void Send(string message)
        {
            MethodInfo m = Message(GetType(), message);
            if (m == null) return;
            // A message method returning IEnumerator only has its enumerator created and dropped,
            // so none of its body runs; Unity starts such a Start as a coroutine.
            try { using (MessageScope?.Invoke(this)) m.Invoke(this, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }
    }

    public class Behaviour : Component
    {
        internal bool enabledField = true;
        internal override bool Enabled => enabledField;
        public bool enabled
        {
            get => enabledField;
            set
            {
                if (value == enabledField) return;
                enabledField = value;
                if (!go.activeInHierarchy) return;
                if (value) Activate();
                else if (awoken) Send("OnDisable");
            }
        }
        public bool isActiveAndEnabled => enabledField && !destroyed && go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour { }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var o = (ScriptableObject)Activator.CreateInstance(type, true);
            // Only Awake runs on creation here, while Unity also calls OnEnable on a newly created
            // ScriptableObject.
            Component.Message(type, "Awake")?.Invoke(o, null);
            return o;
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentField;
        private Vector3 localPositionField, localScaleField = Vector3.one;
        private Quaternion localRotationField = Quaternion.identity;

        public Transform parent { get => parentField; set => SetParent(value, true); }
        public Transform root => parentField == null ? this : parentField.root;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        public void SetParent(Transform newParent) => SetParent(newParent, true);
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (newParent == parentField) return;
            Vector3 p = position, s = lossyScale;
            Quaternion r = rotation;
            bool was = go.activeInHierarchy;
            parentField?.children.Remove(this);
            parentField = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays)
            {
                position = p;
                rotation = r;
                Vector3 ps = newParent == null ? Vector3.one : newParent.lossyScale;
                localScaleField = new Vector3(s.x / NonZero(ps.x), s.y / NonZero(ps.y), s.z / NonZero(ps.z));
            }
            bool now = go.activeInHierarchy;
            if (was != now && !go.destroyed) go.Propagate(now);
        }
        private static float NonZero(float f) => Math.Abs(f) < 1e-12f ? 1f : f;

        public Vector3 localPosition { get => localPositionField; set => localPositionField = value; }
        public Quaternion localRotation { get => localRotationField; set => localRotationField = value; }
        public Vector3 localScale { get => localScaleField; set => localScaleField = value; }
        public Vector3 localEulerAngles { get => localRotationField.eulerAngles; set => localRotationField = Quaternion.Euler(value); }
        public Vector3 position
        {
            get => parentField == null ? localPositionField : parentField.TransformPoint(localPositionField);
            set => localPositionField = parentField == null ? value : parentField.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentField == null ? localRotationField : parentField.rotation * localRotationField;
            set => localRotationField = parentField == null ? value : Quaternion.Inverse(parentField.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => parentField == null ? localScaleField : Vector3.Scale(parentField.lossyScale, localScaleField);
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Matrix4x4 localToWorldMatrix => parentField == null ? Matrix4x4.TRS(localPositionField, localRotationField, localScaleField) : parentField.localToWorldMatrix * Matrix4x4.TRS(localPositionField, localRotationField, localScaleField);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformVector(Vector3 v) => localToWorldMatrix.MultiplyVector(v);
        public Vector3 InverseTransformVector(Vector3 v) => worldToLocalMatrix.MultiplyVector(v);
        public Vector3 TransformDirection(Vector3 v) => rotation * v;
        public Vector3 InverseTransformDirection(Vector3 v) => Quaternion.Inverse(rotation) * v;
        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t.parentField) if (t == other) return true;
            return false;
        }
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.go.name == part);
                if (t == null) return null;
            }
            return t;
        }
    }

    public static class Time
    {
        private static float frameDelta = 1f / 60f;
        internal static bool inFixedStep;
        public static float time { get; internal set; }
        public static float deltaTime => inFixedStep ? fixedDeltaTime : frameDelta * timeScale;
        public static float unscaledDeltaTime => frameDelta;
        public static float fixedTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = .02f;
        public static float unscaledTime { get; internal set; }
        /// <summary>
        /// Advances by the stepped frame time, not by the wall clock as in Unity.
        /// </summary>
        public static float realtimeSinceStartup { get; internal set; }
        public static int frameCount { get; internal set; }
        public static float timeScale { get; set; } = 1f;
        internal static void Advance(float dt) { frameDelta = dt; frameCount++; unscaledTime += dt; realtimeSinceStartup += dt; }
    }

    public static class Application
    {
        public static bool isBatchMode { get; set; }
        /// <summary>
        /// Settable here and defaulting under the working directory, whereas in Unity both are
        /// read-only and set per platform.
        /// </summary>
        public static string streamingAssetsPath { get; set; } = System.IO.Path.Combine(Environment.CurrentDirectory, "StreamingAssets");
        public static string persistentDataPath { get; set; } = Environment.CurrentDirectory;
    }

    public static class Debug
    {
        public static event Action<string, string> Logged;
        private static void Write(string level, object message)
        {
            Console.WriteLine("[" + level + "] " + message);
            Logged?.Invoke(level, message?.ToString());
        }
        public static void Log(object message) => Write("Log", message);
        public static void LogWarning(object message) => Write("Warning", message);
        public static void LogError(object message) => Write("Error", message);
        public static void LogException(Exception e) => Write("Exception", e);
    }

    // Stand-in only: the host's main loop, stepped by the host example.
    public static class HostLoop
    {
        public static event Action BeforeFixedUpdate, Render;
        private static float accumulator;
        private static readonly List<(Object target, float due)> pendingDestroy = new List<(Object, float)>();

        internal static void ScheduleDestroy(Object target, float due) => pendingDestroy.Add((target, due));

        public static void Frames(int count, float dt = 1f / 60f) { for (int i = 0; i < count; i++) Frame(dt); }
        public static void Seconds(float seconds, float dt = 1f / 60f) => Frames(Math.Max(1, (int)Math.Round(seconds / dt)), dt);

        public static void Frame(float dt = 1f / 60f)
        {
            Time.Advance(dt);
            accumulator += dt * Time.timeScale;
            // No cap: a long frame runs as many fixed steps as fit, while Unity limits the time
            // per frame by Time.maximumDeltaTime.
            while (accumulator >= Time.fixedDeltaTime - 1e-5f)
            {
                accumulator -= Time.fixedDeltaTime;
                Time.fixedTime += Time.fixedDeltaTime;
                Time.inFixedStep = true;
                try
                {
                    Dispatch("Start", c => !c.started, c => c.started = true);
                    BeforeFixedUpdate?.Invoke();
                    Dispatch("FixedUpdate");
                }
                finally { Time.inFixedStep = false; }
            }
            Time.time += dt * Time.timeScale;
            Dispatch("Start", c => !c.started, c => c.started = true);
            Dispatch("Update");
            Dispatch("LateUpdate");
            Render?.Invoke();
            FlushDestroyed();
        }

        public static void FlushDestroyed()
        {
            foreach (var entry in pendingDestroy.Where(e => e.due <= Time.time + 1e-4f).ToList())
            {
                pendingDestroy.Remove(entry);
                if (entry.target) entry.target.DestroyNow();
            }
        }

        private static int Order(Component c) => c.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0;

        private static void Dispatch(string message, Func<Component, bool> where = null, Action<Component> before = null)
        {
            var targets = GameObject.live.ToList().Where(g => g.activeInHierarchy)
                .SelectMany(g => g.components.ToList())
                .Where(c => c && c.awoken && c.Enabled && (where == null || where(c)))
                .OrderBy(Order).ToList();
            foreach (Component c in targets)
            {
                if (!c || !c.Enabled || !c.gameObject.activeInHierarchy) continue;
                before?.Invoke(c);
                if (Component.Message(c.GetType(), message) != null) c.Send(message);
            }
        }
    }
}
