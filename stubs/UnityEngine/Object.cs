// Stand-in for the Unity engine's object model: Object, GameObject, Component, Behaviour, MonoBehaviour,
// coroutines and attributes. Destroy takes effect at once; Instantiate copies a hierarchy and remaps its internal references.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;
        public RequireComponent(Type t) { m_Type0 = t; }
    }

    public class Object
    {
        private static int s_nextId = 1;
        [NonSerialized] internal int m_instanceId = s_nextId++;
        [NonSerialized] internal bool m_destroyed;
        private string m_name = "";

        public virtual string name { get => m_name; set => m_name = value; }

        private static bool Dead(Object o) => ReferenceEquals(o, null) || o.m_destroyed;
        public static bool operator ==(Object a, Object b) { bool an = Dead(a), bn = Dead(b); return an || bn ? an && bn : ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);
        public override bool Equals(object o) => o is Object other ? this == other : o == null && Dead(this);
        public override int GetHashCode() => m_instanceId;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        /// <summary>
        /// Unity defers Object.Destroy until after the current frame's update loop, so code later
        /// in the same frame still sees the object alive there but not here.
        /// </summary>
        public static void Destroy(Object obj) => DestroyImmediate(obj);
        /// <summary>
        /// allowDestroyingAssets is ignored here, while Unity refuses to destroy an asset unless it
        /// is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false)
        {
            if (Dead(obj)) return;
            if (obj is GameObject go) go.DestroyHierarchy();
            else if (obj is Component c) c.DestroyComponent();
            else obj.m_destroyed = true;
        }
        /// <summary>
        /// The body is empty here, while Unity keeps the target's root object alive across scene
        /// loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Instantiate((Object)original, position, rotation);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Instantiate(original, position, rotation, null);

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent)
        {
            return Cloner.Clone(original, parent, false, t => { t.position = position; t.rotation = rotation; });
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sortMode) where T : Object
        {
            List<T> found = EngineLoop.FindAll<T>(inactive == FindObjectsInactive.Include);
            if (sortMode == FindObjectsSortMode.InstanceID) found.Sort((a, b) => a.m_instanceId.CompareTo(b.m_instanceId));
            return found.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> m_components = new List<Component>();
        [NonSerialized] internal Transform m_transform;
        internal bool m_active = true;

        public GameObject(string name) : this(name, true) { }
        public GameObject(string name, params Type[] components) : this(name, true)
        {
            foreach (Type t in components)
                AddComponent(t);
        }

        internal GameObject(string name, bool withTransform)
        {
            this.name = name;
            if (withTransform)
            {
                m_transform = new Transform { m_gameObject = this };
                m_components.Add(m_transform);
            }
            EngineLoop.Register(this);
        }

        public Transform transform => m_transform;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string t) => tag == t;
        public bool activeSelf => m_active;
        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = m_transform; t != null; t = t.m_parent)
                    if (!t.m_gameObject.m_active || t.m_gameObject.m_destroyed) return false;
                return true;
            }
        }
        internal bool IsLive
        {
            get
            {
                for (Transform t = m_transform; t != null; t = t.m_parent)
                    if (!t.m_gameObject.m_active || t.m_gameObject.m_destroyed) return false;
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (m_active == value) return;
            bool was = activeInHierarchy;
            m_active = value;
            if (activeInHierarchy != was) EngineLoop.ActivationChanged(this, !was);
        }

        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type.IsInstanceOfType(m_transform)) return m_transform;
                Transform t = (Transform)Activator.CreateInstance(type, true);
                t.m_gameObject = this;
                m_transform.MoveTo(t);
                m_components[m_components.IndexOf(m_transform)] = t;
                m_transform.m_destroyed = true;
                m_transform = t;
                return t;
            }
            // Required components come first, as in the engine.
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (r.m_Type0 != null && !r.m_Type0.IsAbstract && GetComponent(r.m_Type0) == null) AddComponent(r.m_Type0);
            Component c = (Component)Activator.CreateInstance(type, true);
            c.m_gameObject = this;
            m_components.Add(c);
            EngineLoop.Added(c);
            if (activeInHierarchy) EngineLoop.Wake(c);
            return c;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public T GetComponent<T>() { foreach (Component c in m_components) if (c is T t) return t; return default(T); }
        public Component GetComponent(Type type) { foreach (Component c in m_components) if (type.IsInstanceOfType(c)) return c; return null; }
        public T[] GetComponents<T>() { List<T> list = new List<T>(); GetComponents(list); return list.ToArray(); }
        public void GetComponents<T>(List<T> results) { results.Clear(); foreach (Component c in m_components) if (c is T t) results.Add(t); }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return default(T);
            T own = GetComponent<T>();
            if (own != null) return own;
            foreach (Transform child in m_transform.m_children)
            {
                T found = child.m_gameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return default(T);
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) { List<T> list = new List<T>(); GetComponentsInChildren(includeInactive, list); return list.ToArray(); }
        // Like the engine's, the list is cleared first.
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); AddInChildren(includeInactive, results); }
        private void AddInChildren<T>(bool includeInactive, List<T> results)
        {
            if (!includeInactive && !m_active) return;
            foreach (Component c in m_components) if (c is T t) results.Add(t);
            foreach (Transform child in m_transform.m_children) child.m_gameObject.AddInChildren(includeInactive, results);
        }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = m_transform; t != null; t = t.m_parent)
            {
                if (!includeInactive && !t.m_gameObject.activeInHierarchy) continue;
                T found = t.m_gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default(T);
        }

        internal void DestroyHierarchy()
        {
            if (m_destroyed) return;
            foreach (Transform child in m_transform.m_children.ToArray())
                child.m_gameObject.DestroyHierarchy();
            foreach (Component c in m_components.ToArray())
                if (!(c is Transform)) c.DestroyComponent();
            if (m_transform.m_parent != null) m_transform.m_parent.m_children.Remove(m_transform);
            m_transform.m_parent = null;
            m_transform.m_destroyed = true;
            m_destroyed = true;
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject m_gameObject;
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.m_transform;
        public override string name { get => m_gameObject != null ? m_gameObject.name : base.name; set { if (m_gameObject != null) m_gameObject.name = value; else base.name = value; } }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>(false);
        public T[] GetComponentsInChildren<T>() => m_gameObject.GetComponentsInChildren<T>(false);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => m_gameObject.GetComponentsInChildren(includeInactive, results);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();

        internal void DestroyComponent()
        {
            if (m_destroyed) return;
            if (this is Transform) { m_gameObject.DestroyHierarchy(); return; }
            if (this is MonoBehaviour b) EngineLoop.Destroying(b);
            m_gameObject.m_components.Remove(this);
            m_destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        private bool m_enabled = true;
        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (this is MonoBehaviour b && m_gameObject != null && m_gameObject.activeInHierarchy) EngineLoop.EnabledChanged(b, value);
            }
        }
        public bool isActiveAndEnabled => m_enabled && m_gameObject != null && m_gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool m_awoken, m_started;
        [NonSerialized] internal List<Coroutine> m_coroutines = new List<Coroutine>();


        /// <summary>
        /// Unity refuses, with an error, to start a coroutine on an inactive GameObject. This stub
        /// starts it whatever the object's activity and runs it to its first yield at once.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            Coroutine c = new Coroutine(routine);
            m_coroutines.Add(c);
            c.Advance();
            if (c.m_done) m_coroutines.Remove(c);
            return c;
        }
        public void StopAllCoroutines() { foreach (Coroutine c in m_coroutines) c.m_done = true; m_coroutines.Clear(); }


        // One frame of this behaviour's coroutines; called by the engine loop.
        internal void StepCoroutines()
        {
            if (m_coroutines.Count == 0) return;
            foreach (Coroutine c in m_coroutines.ToArray())
            {
                if (m_destroyed) return;
                if (!c.m_done) c.Advance();
            }
            m_coroutines.RemoveAll(c => c.m_done);
        }
    }

    public sealed class Coroutine
    {
        private readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        private Coroutine m_waitFor;
        internal bool m_done;

        internal Coroutine(IEnumerator routine) { m_stack.Push(routine); }

        // Runs the routine up to its next yield; a nested IEnumerator runs inside it, a nested Coroutine is waited for.
        internal void Advance()
        {
            if (m_waitFor != null && !m_waitFor.m_done) return;
            m_waitFor = null;
            while (m_stack.Count > 0 && !m_done)
            {
                IEnumerator e = m_stack.Peek();
                if (!e.MoveNext())
                {
                    m_stack.Pop();
                    continue;
                }
                object y = e.Current;
                if (y is Coroutine c) { if (!c.m_done) { m_waitFor = c; return; } continue; }
                if (y is IEnumerator inner) { m_stack.Push(inner); continue; }
                // Any other yielded value pauses only until the next step, including null,
                // WaitForSeconds or WaitForEndOfFrame. Unity instead honours the timing that such
                // a wait object asks for.
                return;
            }
            m_done = true;
        }
    }
}
