// Stand-in for the engine's object model: a GameObject is a plain object with a transform
// hierarchy and components; AddComponent runs Awake; the frame loop (Engine) runs Update.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, DontSave = 52, HideAndDontSave = 61 }

    public partial class Object
    {
        internal bool m_destroyed;
        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.m_destroyed, bNull = b is null || b.m_destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.m_destroyed;
        public override bool Equals(object other) => other is Object o ? this == o : other is null && !this;
        public override int GetHashCode() => GetInstanceID();
        public override string ToString() => name;

        /// <summary>
        /// Unity's Destroy defers removal until after the current Update loop. Here the object is
        /// destroyed at once, so it already compares equal to null on the next line.
        /// </summary>
        public static void Destroy(Object obj) => DestroyImmediate(obj);
        /// <summary>
        /// The delay is ignored. Unity waits that many seconds before destroying, but this stub
        /// destroys immediately.
        /// </summary>
        public static void Destroy(Object obj, float delay) => DestroyImmediate(obj);
        public static void DestroyImmediate(Object obj)
        {
            if (obj is null || obj.m_destroyed) return;
            switch (obj)
            {
                case GameObject go: go.DestroyNow(); break;
                case Component c: c.gameObject?.RemoveComponent(c); break;
                default: obj.m_destroyed = true; break;
            }
        }
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object => (T)Engine.Clone(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Engine.Clone(original, parent);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T copy = (T)Engine.Clone(original, null);
            Transform t = copy is GameObject g ? g.transform : (copy as Component)?.transform;
            if (t != null) { t.position = position; t.rotation = rotation; }
            return copy;
        }
        /// <summary>
        /// Unity skips objects on inactive GameObjects, but this search includes them. It only
        /// finds components, so asking for GameObject finds nothing.
        /// </summary>
        public static T FindObjectOfType<T>() where T : Object { foreach (T item in FindObjectsOfType<T>()) return item; return null; }
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in Engine.Objects)
                foreach (Component c in go.Components) if (c is T t) found.Add(t);
            return found.ToArray();
        }
    }

    public partial class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        bool _activeSelf = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Engine.Objects.Add(this);
            transform = components != null && Array.IndexOf(components, typeof(RectTransform)) >= 0
                ? AttachComponent<RectTransform>(new RectTransform()) : AttachComponent(new Transform());
            if (components != null) foreach (Type type in components) if (type != typeof(RectTransform) && type != typeof(Transform)) AddComponent(type);
        }

        public Transform transform { get; private set; }
        public GameObject gameObject => this;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only this object's own behaviours get OnEnable or OnDisable here. Unity also sends them
        /// to behaviours on child objects whose active state in the hierarchy changes.
        /// </summary>
        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            _activeSelf = value;
            foreach (Component c in Components.ToArray()) if (c is Behaviour b) b.ActiveChanged();
        }

        internal T AttachComponent<T>(T component) where T : Component
        {
            component.gameObject = this;
            component.name = name;
            Components.Add(component);
            if (component is Transform t && transform == null) transform = t;
            return component;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (type == typeof(RectTransform) && transform is RectTransform) return transform;
            var component = (Component)Activator.CreateInstance(type, true);
            if (component is RectTransform rect && !(transform is RectTransform)) { ReplaceTransform(rect); return rect; }
            AttachComponent(component);
            // Awake runs even when the object is inactive, while Unity holds Awake back until the
            // object first becomes active.
            Engine.Awaken(component);
            return component;
        }

        void ReplaceTransform(RectTransform rect)
        {
            Transform old = transform;
            rect.gameObject = this; rect.name = name;
            rect.CopyFrom(old);
            Components[Components.IndexOf(old)] = rect;
            transform = rect;
        }

        internal void RemoveComponent(Component c)
        {
            if (c is MonoBehaviour m) m.DisableAndDestroy();
            Components.Remove(c);
            c.m_destroyed = true;
        }

        internal void DestroyNow()
        {
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.DestroyNow();
            foreach (Component c in Components.ToArray()) if (!(c is Transform)) RemoveComponent(c);
            transform.SetParent(null);
            m_destroyed = true;
            transform.m_destroyed = true;
            Engine.Objects.Remove(this);
        }

        public T GetComponent<T>() { foreach (Component c in Components) if (c is T t) return t; return default; }
        public Component GetComponent(Type type) { foreach (Component c in Components) if (type.IsInstanceOfType(c)) return c; return null; }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() { var list = new List<T>(); foreach (Component c in Components) if (c is T t) list.Add(t); return list.ToArray(); }
        public void GetComponents<T>(List<T> results) { results.Clear(); foreach (Component c in Components) if (c is T t) results.Add(t); }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) { foreach (T t in GetComponentsInChildren<T>(includeInactive)) return t; return default; }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) { var list = new List<T>(); Collect(this, includeInactive, list); return list.ToArray(); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); Collect(this, includeInactive, results); }
        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);
        static void Collect<T>(GameObject go, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !go.activeSelf) return;
            foreach (Component c in go.Components) if (c is T t) list.Add(t);
            foreach (Transform child in go.transform.Children) Collect(child.gameObject, includeInactive, list);
        }
        public T GetComponentInParent<T>() { for (Transform t = transform; t != null; t = t.parent) { T c = t.gameObject.GetComponent<T>(); if (c != null) return c; } return default; }

        /// <summary>
        /// Unity's Find returns only active objects and reads a slash as a path. This stub also
        /// matches inactive objects and compares the whole name.
        /// </summary>
        public static GameObject Find(string name) { foreach (GameObject go in Engine.Objects) if (go.name == name) return go; return null; }
    }

    public partial class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject?.transform;
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => gameObject.GetComponentsInChildren(includeInactive, results);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public partial class Behaviour : Component
    {
        bool _enabled = true;
        public bool enabled { get => _enabled; set { if (_enabled == value) return; _enabled = value; ActiveChanged(); } }
        public bool isActiveAndEnabled => _enabled && gameObject != null && gameObject.activeInHierarchy;
        internal virtual void ActiveChanged() { }
    }

    public partial class MonoBehaviour : Behaviour
    {
        internal bool m_awoken, m_started, m_onEnabled;
        /// <summary>
        /// Unity runs the routine at once, up to its first yield. Here nothing runs until the next
        /// Frame reaches RunCoroutines.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine) { var c = new Coroutine(routine, this); Engine.Coroutines.Add(c); return c; }
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.Stopped = true; }
        public void StopAllCoroutines() { foreach (Coroutine c in Engine.Coroutines) if (c.Owner == this) c.Stopped = true; }
        /// <summary>
        /// The time is ignored and the method is called at once, where Unity calls it after that
        /// many seconds.
        /// </summary>
        public void Invoke(string methodName, float time) => Engine.Call(this, methodName);
        /// <summary>
        /// Empty here, and Invoke never leaves a pending call for it to cancel.
        /// </summary>
        public void CancelInvoke() { }

        internal override void ActiveChanged()
        {
            bool active = isActiveAndEnabled;
            if (active && !m_onEnabled) { m_onEnabled = true; Engine.Message(this, "OnEnable"); }
            else if (!active && m_onEnabled) { m_onEnabled = false; Engine.Message(this, "OnDisable"); }
        }

        internal void DisableAndDestroy()
        {
            if (m_onEnabled) { m_onEnabled = false; Engine.Message(this, "OnDisable"); }
            Engine.Message(this, "OnDestroy");
        }
    }

    public sealed partial class Coroutine
    {
        internal readonly Stack<IEnumerator> Routines = new Stack<IEnumerator>();
        internal readonly MonoBehaviour Owner;
        internal bool Stopped;
        internal Coroutine(IEnumerator routine, MonoBehaviour owner) { Routines.Push(routine); Owner = owner; }
    }

    public partial class YieldInstruction { }
    public sealed partial class WaitForSeconds : YieldInstruction { internal readonly float Seconds; public WaitForSeconds(float seconds) => Seconds = seconds; }
    public sealed partial class WaitForEndOfFrame : YieldInstruction { }

    public partial class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> Children = new List<Transform>();
        Transform _parent;
        Vector3 _localPosition, _localScale = Vector3.one;
        Quaternion _localRotation = Quaternion.identity;

        internal void CopyFrom(Transform other)
        {
            _parent = other._parent; _localPosition = other._localPosition; _localScale = other._localScale; _localRotation = other._localRotation;
            Children.AddRange(other.Children);
            foreach (Transform c in Children) c._parent = this;
            if (_parent != null) _parent.Children[_parent.Children.IndexOf(other)] = this;
        }

        public Transform parent { get => _parent; set => SetParent(value); }
        public Transform root { get { Transform t = this; while (t._parent != null) t = t._parent; return t; } }
        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];
        public int GetSiblingIndex() => _parent == null ? 0 : _parent.Children.IndexOf(this);
        public void SetSiblingIndex(int index) { if (_parent == null) return; _parent.Children.Remove(this); _parent.Children.Insert(Math.Max(0, Math.Min(index, _parent.Children.Count)), this); }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public IEnumerator GetEnumerator() => Children.ToArray().GetEnumerator();
        public void SetParent(Transform parent) => SetParent(parent, true);
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 pos = position; Quaternion rot = rotation;
            _parent?.Children.Remove(this);
            _parent = parent;
            parent?.Children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
        }
        /// <summary>
        /// Unity's Find also accepts a slash-separated path to a deeper descendant. This stub
        /// checks direct children by name only.
        /// </summary>
        public Transform Find(string name) { foreach (Transform c in Children) if (c.gameObject.name == name) return c; return null; }
        public bool IsChildOf(Transform parent) { for (Transform t = this; t != null; t = t._parent) if (t == parent) return true; return false; }

        public Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        public Quaternion localRotation { get => _localRotation; set => _localRotation = value; }
        public Vector3 localScale { get => _localScale; set => _localScale = value; }
        public Vector3 localEulerAngles { get => _localRotation.eulerAngles; set => _localRotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => _parent == null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale);
        public Quaternion rotation
        {
            get => _parent == null ? _localRotation : _parent.rotation * _localRotation;
            set => _localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 position
        {
            get => _parent == null ? _localPosition : _parent.TransformPoint(_localPosition);
            set => _localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (p - position);
            Vector3 s = lossyScale;
            return new Vector3(s.x != 0 ? local.x / s.x : 0, s.y != 0 ? local.y / s.y : 0, s.z != 0 ? local.z / s.z : 0);
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 TransformVector(Vector3 v) => rotation * Vector3.Scale(lossyScale, v);
        public void LookAt(Vector3 target) => rotation = Quaternion.LookRotation(target - position);
        public void Rotate(float x, float y, float z) => _localRotation = _localRotation * Quaternion.Euler(x, y, z);
    }

    public static partial class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; } = 0.02f;
        public static float unscaledDeltaTime { get; internal set; } = 0.02f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
        public static float realtimeSinceStartup => (float)Engine.Clock.Elapsed.TotalSeconds;
        public static double timeAsDouble => time;
    }

    public static partial class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.Error.WriteLine(message);
        public static void LogException(Exception exception) => Console.Error.WriteLine(exception);
    }

    public static partial class Application
    {
        public static bool isFocused { get; set; } = true;
        public static bool isBatchMode { get; set; }
        public static string version { get; set; } = "";
        public static string persistentDataPath { get; set; } = System.IO.Path.GetTempPath();
        public static int targetFrameRate { get; set; } = -1;
        /// <summary>
        /// Unity closes the player. Here Quit only sets Stopping, which ends Engine.Run but not a
        /// caller's own loop of Frame calls.
        /// </summary>
        public static void Quit() => Engine.Stop();
    }

    /// <summary>The engine stand-in's frame loop: advances the clock and runs Start/Update/LateUpdate.</summary>
    public static partial class Engine
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        internal static readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();
        static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();
        static readonly Dictionary<Coroutine, float> s_waits = new Dictionary<Coroutine, float>();
        public static bool Stopping { get; private set; }

        /// <summary>Clears every object and resets the clock (tests start from a fresh world).</summary>
        public static void Reset()
        {
            foreach (GameObject go in Objects.ToArray()) go.DestroyNow();
            Objects.Clear(); Coroutines.Clear(); s_waits.Clear();
            Time.time = Time.unscaledTime = 0f; Time.frameCount = 0; Stopping = false;
        }

        public static void Stop() => Stopping = true;

        /// <summary>Runs one frame of <paramref name="seconds"/> of game time.</summary>
        public static void Frame(float seconds = 0.02f)
        {
            // deltaTime is left unscaled. Unity multiplies it by timeScale, as the next line does
            // for time.
            Time.deltaTime = Time.unscaledDeltaTime = seconds;
            Time.time += seconds * Time.timeScale;
            Time.unscaledTime += seconds;
            Time.frameCount++;
            var behaviours = new List<MonoBehaviour>();
            foreach (GameObject go in Objects.ToArray())
                if (go.activeInHierarchy) foreach (Component c in go.Components.ToArray()) if (c is MonoBehaviour m && m.enabled) behaviours.Add(m);
            foreach (MonoBehaviour m in behaviours) if (!m.m_started && !m.m_destroyed) { m.m_started = true; Message(m, "Start"); }
            // FixedUpdate runs exactly once per frame. Unity runs it as many times as
            // fixedDeltaTime fits into the elapsed time, which may be zero or several.
            foreach (MonoBehaviour m in behaviours) if (!m.m_destroyed) Message(m, "FixedUpdate");
            foreach (MonoBehaviour m in behaviours) if (!m.m_destroyed) Message(m, "Update");
            RunCoroutines();
            foreach (MonoBehaviour m in behaviours) if (!m.m_destroyed) Message(m, "LateUpdate");
        }

        /// <summary>Runs frames for the given game time.</summary>
        public static void Run(float seconds, float step = 0.02f) { for (float t = 0; t < seconds && !Stopping; t += step) Frame(step); }

        static void RunCoroutines()
        {
            foreach (Coroutine c in Coroutines.ToArray())
            {
                if (c.Stopped || c.Owner.m_destroyed) { Coroutines.Remove(c); continue; }
                if (s_waits.TryGetValue(c, out float until)) { if (Time.time < until) continue; s_waits.Remove(c); }
                while (c.Routines.Count > 0)
                {
                    IEnumerator top = c.Routines.Peek();
                    if (!top.MoveNext()) { c.Routines.Pop(); continue; }
                    // Only nested iterators and WaitForSeconds are recognised. WaitForEndOfFrame
                    // and a Coroutine from StartCoroutine both just resume next frame, where Unity
                    // resumes at the end of this frame or after that coroutine ends.
                    if (top.Current is IEnumerator nested) { c.Routines.Push(nested); continue; }
                    if (top.Current is WaitForSeconds wait) s_waits[c] = Time.time + wait.Seconds;
                    break;
                }
                if (c.Routines.Count == 0) Coroutines.Remove(c);
            }
        }

        internal static void Awaken(Component component)
        {
            if (!(component is MonoBehaviour m)) return;
            m.m_awoken = true;
            Message(m, "Awake");
            if (m.isActiveAndEnabled && !m.m_onEnabled) { m.m_onEnabled = true; Message(m, "OnEnable"); }
        }

        internal static void Message(object target, string name) => Call(target, name);

        internal static void Call(object target, string name)
        {
            Type type = target.GetType();
            if (!s_methods.TryGetValue((type, name), out MethodInfo method))
            {
                for (Type t = type; t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                s_methods[(type, name)] = method;
            }
            if (method == null) return;
            try { method.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        internal static Object Clone(Object original, Transform parent)
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            // An Object that is neither a GameObject nor a Component comes back as the original
            // itself, where Unity would return a new copy.
            if (source == null) return original;
            GameObject copy = CloneTree(source, parent);
            if (original is Component c) return copy.GetComponent(c.GetType());
            return copy;
        }

        static GameObject CloneTree(GameObject source, Transform parent)
        {
            // Unity appends "(Clone)" to the root copy even when a parent is given. Here only
            // parentless copies get it.
            var copy = new GameObject(source.name + (parent == null ? "(Clone)" : ""));
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            // The tag is not copied, while Unity's copy keeps the source's tag.
            copy.layer = source.layer;
            foreach (Component c in source.Components)
            {
                if (c is Transform) continue;
                var clone = (Component)Activator.CreateInstance(c.GetType(), true);
                // Every field is copied by value, private or not. Unity copies only serialized
                // fields and repoints references to objects inside the cloned hierarchy at their
                // copies; here such references still point at the originals.
                for (Type t = c.GetType(); t != null && t != typeof(Component); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (f.DeclaringType != typeof(Object) && f.DeclaringType != typeof(MonoBehaviour)) f.SetValue(clone, f.GetValue(c));
                copy.AttachComponent(clone);
                Awaken(clone);
            }
            foreach (Transform child in source.transform.Children) CloneTree(child.gameObject, copy.transform);
            copy.SetActive(source.activeSelf);
            return copy;
        }
    }

    public partial class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100, 100);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
        public Rect rect => new Rect(-sizeDelta.x * pivot.x, -sizeDelta.y * pivot.y, sizeDelta.x, sizeDelta.y);
        public enum Axis { Horizontal, Vertical }
        public void SetSizeWithCurrentAnchors(Axis axis, float size) => sizeDelta = axis == Axis.Horizontal ? new Vector2(size, sizeDelta.y) : new Vector2(sizeDelta.x, size);
    }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>The single scene the engine stand-in runs.</summary>
    public partial struct Scene { public string name => "main"; public bool IsValid() => true; }

    public static partial class SceneManager
    {
        /// <summary>
        /// Unity's default Scene is not valid, but this stub's Scene always reports itself valid
        /// and named main.
        /// </summary>
        public static Scene GetActiveScene() => default;
    }
}
