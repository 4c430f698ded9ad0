// Stand-in for UnityEngine's object model (Object, GameObject, Component, Behaviour,
// MonoBehaviour): objects keep their state, behaviours get Awake/OnEnable on creation and
// Start/Update/LateUpdate from Frame.Step, destroyed objects compare equal to null.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        private static int _nextId = 1;
        private readonly int _id;
        internal bool Destroyed;
        private string _name = "";

        public Object() { _id = _nextId++; Live.Add(this); }

        public virtual string name { get => _name; set => _name = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;
        public override string ToString() => name + " (" + GetType().Name + ")";

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.Destroyed, bn = b is null || b.Destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.Destroyed;

        /// <summary>
        /// Destroys at once, so the object compares equal to null on the next line; Unity defers
        /// the destruction to the end of the current frame.
        /// </summary>
        public static void Destroy(Object o) { if (!(o is null)) o.DestroyNow(); }
        /// <summary>
        /// The delay is ignored and the object is destroyed immediately, where Unity waits t
        /// seconds.
        /// </summary>
        public static void Destroy(Object o, float t) => Destroy(o);
        public static void DestroyImmediate(Object o) => Destroy(o);
        /// <summary>
        /// Does nothing here; Unity keeps the object alive across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }

        internal virtual void DestroyNow() { Destroyed = true; Live.Remove(this); }

        /// <summary>
        /// A copy of the object with its children and components, their fields copied. The
        /// stand-in keeps prefabs as inactive objects, so the copy is made active.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation, Transform parent)
        {
            GameObject copy = Copy(original, parent);
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            copy.SetActive(true);
            return copy;
        }
        /// <summary>
        /// Gives the copy an identity rotation instead of the original's rotation, which Unity
        /// keeps.
        /// </summary>
        public static GameObject Instantiate(GameObject original) => Instantiate(original, original.transform.position, Quaternion.identity, null);

        private static GameObject Copy(GameObject original, Transform parent)
        {
            var copy = new GameObject(original.name + (parent == null || original.transform.parent == null ? "(Clone)" : ""));
            copy.SetActive(false);
            if (original.transform is RectTransform) copy.AddComponent<RectTransform>();
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = original.transform.localPosition;
            copy.transform.localScale = original.transform.localScale;
            copy.layer = original.layer;
            foreach (var c in original.Components)
            {
                if (c is Transform) continue;
                Component n = copy.GetComponent(c.GetType()) ?? copy.AddComponent(c.GetType());
                for (var t = c.GetType(); t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != null; t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (!f.IsInitOnly) f.SetValue(n, f.GetValue(c));
                if (c is Behaviour b) ((Behaviour)n).enabled = b.enabled;
            }
            foreach (var child in original.transform.Children.ToArray())
            {
                GameObject childCopy = Copy(child.gameObject, copy.transform);
                childCopy.SetActive(child.gameObject.activeSelf);
            }
            return copy;
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object =>
            Live.OfType<T>().Where(o => !(o is Component c) || c.gameObject.activeInHierarchy).ToArray();
        internal static T[] All<T>() => Live.OfType<T>().ToArray();
    }

    [Flags] public enum HideFlags { None = 0, HideAndDontSave = 61, DontSave = 52 }

    public class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();
        private bool _active = true;
        public Transform transform { get; private set; }
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public GameObject gameObject => this;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = components.Any(t => typeof(RectTransform).IsAssignableFrom(t)) ? new RectTransform() : new Transform();
            Attach(transform);
            foreach (var t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public bool activeSelf => _active;
        public bool activeInHierarchy => !Destroyed && _active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_active == value) return;
            bool was = activeInHierarchy;
            _active = value;
            if (was != activeInHierarchy) transform.ActivationChanged(!was);
        }

        private void Attach(Component c) { c.gameObject = this; _components.Add(c); }

        public Component AddComponent(Type t)
        {
            if (typeof(RectTransform).IsAssignableFrom(t))
            {
                if (transform is RectTransform) return transform;
                var rt = new RectTransform();
                transform.MoveTo(rt);
                _components.Remove(transform);
                transform.Destroyed = true;
                transform = rt;
                Attach(rt);
                return rt;
            }
            var c = (Component)Activator.CreateInstance(t, true);
            Attach(c);
            foreach (var req in t.GetCustomAttributes<RequireComponent>(true))
                foreach (var r in req.Types) if (r != null && GetComponent(r) == null) AddComponent(r);
            if (c is MonoBehaviour mb && activeInHierarchy) mb.Wake();
            return c;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component GetComponent(Type t) => _components.FirstOrDefault(c => !c.Destroyed && t.IsInstanceOfType(c));
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(string type) => _components.FirstOrDefault(c => !c.Destroyed && c.GetType().Name == type);
        public bool TryGetComponent<T>(out T c) { c = GetComponent<T>(); return c != null; }
        public T[] GetComponents<T>() => _components.Where(c => !c.Destroyed).OfType<T>().ToArray();
        public Component[] GetComponents(Type t) => _components.Where(c => !c.Destroyed && t.IsInstanceOfType(c)).ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(transform, includeInactive, list);
            return list.ToArray();
        }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) =>
            GetComponentsInChildren<Component>(includeInactive).Where(type.IsInstanceOfType).ToArray();
        private static void Collect<T>(Transform t, bool inactive, List<T> into)
        {
            if (!inactive && !t.gameObject.activeInHierarchy) return;
            into.AddRange(t.gameObject.GetComponents<T>());
            foreach (var c in t.Children.ToArray()) Collect(c, inactive, into);
        }
        public T GetComponentInParent<T>()
        {
            for (var t = transform; !(t is null); t = t.parent) { var c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
        internal IEnumerable<Component> Components => _components.ToArray();
        internal void Drop(Component c) => _components.Remove(c);

        public static GameObject Find(string name) =>
            Live.OfType<GameObject>().FirstOrDefault(g => g.name == name && g.activeInHierarchy && g.transform.parent is null)
            ?? Live.OfType<GameObject>().FirstOrDefault(g => g.name == name && g.activeInHierarchy);

        internal override void DestroyNow()
        {
            if (Destroyed) return;
            foreach (var child in transform.Children.ToArray()) child.gameObject.DestroyNow();
            foreach (var c in _components.ToArray()) c.DestroyNow();
            transform.parent?.Children.Remove(transform);
            base.DestroyNow();
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type[] Types;
        public RequireComponent(Type t) { Types = new[] { t }; }
        public RequireComponent(Type a, Type b) { Types = new[] { a, b }; }
    }
    /// <summary>
    /// AddComponent never reads this attribute, so a second instance is added; Unity refuses to add
    /// it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject?.name ?? base.name; set { if (gameObject != null) gameObject.name = value; else base.name = value; } }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type t) => gameObject.GetComponent(t);
        public bool TryGetComponent<T>(out T c) => gameObject.TryGetComponent(out c);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => gameObject.GetComponentsInChildren(type, includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        internal override void DestroyNow()
        {
            if (Destroyed) return;
            if (this is MonoBehaviour mb) mb.Finish();
            gameObject?.Drop(this);
            base.DestroyNow();
        }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (this is MonoBehaviour mb && gameObject.activeInHierarchy) mb.Call(value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => _enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        private bool _awake, _started;
        private readonly List<System.Collections.IEnumerator> _routines = new List<System.Collections.IEnumerator>();

        internal void Call(string method)
        {
            for (var t = GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) { m.Invoke(this, null); return; }
            }
        }
        internal void Wake()
        {
            if (!_awake) { _awake = true; Call("Awake"); }
            if (enabled && !Destroyed) Call("OnEnable");
        }
        internal void Finish()
        {
            if (_awake && enabled && gameObject.activeInHierarchy) Call("OnDisable");
            if (_awake) Call("OnDestroy");
        }
        internal void RunUpdate()
        {
            // Start is called whether or not the behaviour is enabled, as isActiveAndEnabled is
            // checked only for Update; Unity calls Start only once the behaviour is enabled.
            if (!_started) { _started = true; Call("Start"); }
            if (isActiveAndEnabled) Call("Update");
            // Each routine advances one step per RunUpdate and its yielded value is ignored, so
            // WaitForSeconds or a nested routine waits only one step rather than for its time or
            // completion as in Unity.
            foreach (var r in _routines.ToArray()) if (!r.MoveNext()) _routines.Remove(r);
        }
        internal void RunLateUpdate() => Call("LateUpdate");
        internal void Activated(bool on)
        {
            if (on) Wake(); else if (enabled) Call("OnDisable");
        }

        /// <summary>
        /// Only queues the routine, so none of its code runs until the next RunUpdate; Unity runs
        /// it up to its first yield inside StartCoroutine.
        /// </summary>
        public Coroutine StartCoroutine(System.Collections.IEnumerator routine) { _routines.Add(routine); return new Coroutine(); }
        public void StopAllCoroutines() => _routines.Clear();
        /// <summary>
        /// Calls the method at once and ignores the delay, where Unity invokes it after delay
        /// seconds.
        /// </summary>
        public void Invoke(string method, float delay) => Call(method);
    }

    public sealed class Coroutine { }
}
