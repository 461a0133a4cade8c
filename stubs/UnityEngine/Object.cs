// Stand-in for the Unity engine's object model: Object, GameObject, Component, Behaviour, MonoBehaviour, ScriptableObject,
// coroutines and attributes. Destroy takes effect at once; Instantiate copies a hierarchy and remaps its internal references.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1;
        public RequireComponent(Type t) { m_Type0 = t; }
        public RequireComponent(Type t, Type t1) { m_Type0 = t; m_Type1 = t1; }
    }

    public class Object
    {
        private static int s_nextId = 1;
        [NonSerialized] internal int m_instanceId = s_nextId++;
        [NonSerialized] internal bool m_destroyed;
        private string m_name = "";

        public virtual string name { get => m_name; set => m_name = value; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => m_instanceId;

        private static bool Dead(Object o) => ReferenceEquals(o, null) || o.m_destroyed;
        public static bool operator ==(Object a, Object b) { bool an = Dead(a), bn = Dead(b); return an || bn ? an && bn : ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);
        public override bool Equals(object o) => o is Object other ? this == other : o == null && Dead(this);
        public override int GetHashCode() => m_instanceId;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        public static void Destroy(Object obj) => DestroyImmediate(obj);
        public static void Destroy(Object obj, float t) => DestroyImmediate(obj);
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false)
        {
            if (Dead(obj)) return;
            if (obj is GameObject go) go.DestroyHierarchy();
            else if (obj is Component c) c.DestroyComponent();
            else obj.m_destroyed = true;
        }
        public static void DontDestroyOnLoad(Object target) { }

        // Plain objects (materials, textures...) are copied field by field; GameObjects and components copy their hierarchy.
        internal virtual Object CloneObject()
        {
            Object copy = (Object)MemberwiseClone();
            copy.m_instanceId = s_nextId++;
            return copy;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiate((Object)original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Instantiate((Object)original, parent, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Instantiate((Object)original, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Instantiate((Object)original, position, rotation, parent);
        public static Object Instantiate(Object original) => Instantiate(original, null, true);
        public static Object Instantiate(Object original, Transform parent) => Instantiate(original, parent, false);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Instantiate(original, position, rotation, null);

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent)
        {
            return Cloner.Clone(original, parent, false, t => { t.position = position; t.rotation = rotation; });
        }

        public static Object Instantiate(Object original, Transform parent, bool worldPositionStays)
        {
            if (Dead(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (!(original is GameObject) && !(original is Component))
            {
                Object copy = original.CloneObject();
                copy.name = original.name + "(Clone)";
                return copy;
            }
            return Cloner.Clone(original, parent, worldPositionStays, null);
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sortMode) where T : Object
        {
            List<T> found = EngineLoop.FindAll<T>(inactive == FindObjectsInactive.Include);
            if (sortMode == FindObjectsSortMode.InstanceID) found.Sort((a, b) => a.m_instanceId.CompareTo(b.m_instanceId));
            return found.ToArray();
        }
        public static T[] FindObjectsOfType<T>() where T : Object => EngineLoop.FindAll<T>(false).ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => EngineLoop.FindAll<T>(includeInactive).ToArray();
        public static T FindObjectOfType<T>() where T : Object { List<T> all = EngineLoop.FindAll<T>(false); return all.Count > 0 ? all[0] : null; }
        public static T FindFirstObjectByType<T>() where T : Object => FindObjectOfType<T>();
        public static T FindAnyObjectByType<T>() where T : Object => FindObjectOfType<T>();
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type t) => (ScriptableObject)Activator.CreateInstance(t, true);
    }

    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> m_components = new List<Component>();
        [NonSerialized] internal Transform m_transform;
        [NonSerialized] internal bool m_prefab;
        internal bool m_active = true;

        public GameObject() : this("New Game Object") { }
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
        public GameObject gameObject => this;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool isStatic { get; set; }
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
                    if (!t.m_gameObject.m_active || t.m_gameObject.m_prefab || t.m_gameObject.m_destroyed) return false;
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
                foreach (Type t in new[] { r.m_Type0, r.m_Type1 })
                    if (t != null && !t.IsAbstract && GetComponent(t) == null) AddComponent(t);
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
        public Component GetComponent(string type) { foreach (Component c in m_components) if (c.GetType().Name == type) return c; return null; }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() { List<T> list = new List<T>(); GetComponents(list); return list.ToArray(); }
        public void GetComponents<T>(List<T> results) { results.Clear(); foreach (Component c in m_components) if (c is T t) results.Add(t); }
        public Component[] GetComponents(Type type) { List<Component> list = new List<Component>(); foreach (Component c in m_components) if (type.IsInstanceOfType(c)) list.Add(c); return list.ToArray(); }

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
        public Component GetComponentInChildren(Type type, bool includeInactive = false)
        {
            foreach (Component c in GetComponentsInChildren<Component>(includeInactive)) if (type.IsInstanceOfType(c)) return c;
            return null;
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) { List<T> list = new List<T>(); GetComponentsInChildren(includeInactive, list); return list.ToArray(); }
        public void GetComponentsInChildren<T>(List<T> results) { results.Clear(); GetComponentsInChildren(false, results); }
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
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            List<T> list = new List<T>();
            for (Transform t = m_transform; t != null; t = t.m_parent)
                if (includeInactive || t.m_gameObject.activeInHierarchy) foreach (Component c in t.m_gameObject.m_components) if (c is T x) list.Add(x);
            return list.ToArray();
        }

        public static GameObject Find(string name)
        {
            foreach (GameObject go in EngineLoop.Objects())
                if (go.name == name && go.IsLive) return go;
            return null;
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
        public string tag { get => m_gameObject.tag; set => m_gameObject.tag = value; }
        public bool CompareTag(string t) => m_gameObject.CompareTag(t);

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => m_gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => m_gameObject.GetComponents(results);
        public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_gameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(List<T> results) => m_gameObject.GetComponentsInChildren(results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => m_gameObject.GetComponentsInChildren(includeInactive, results);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => m_gameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => m_gameObject.GetComponentsInParent<T>(includeInactive);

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

        public bool useGUILayout { get; set; } = true;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            Coroutine c = new Coroutine(routine);
            m_coroutines.Add(c);
            c.Advance();
            if (c.m_done) m_coroutines.Remove(c);
            return c;
        }
        public Coroutine StartCoroutine(string methodName) => StartCoroutine((IEnumerator)EngineLoop.Call(this, methodName, null));
        public void StopCoroutine(Coroutine c) { if (c != null) { c.m_done = true; m_coroutines.Remove(c); } }
        public void StopCoroutine(IEnumerator routine) { foreach (Coroutine c in m_coroutines.ToArray()) if (c.m_root == routine) StopCoroutine(c); }
        public void StopAllCoroutines() { foreach (Coroutine c in m_coroutines) c.m_done = true; m_coroutines.Clear(); }

        public static void print(object message) => Debug.Log(message);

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

    public class YieldInstruction { }

    public class WaitForSeconds : YieldInstruction
    {
        internal float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly IEnumerator m_root;
        private readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        private float m_waitUntil;
        private Coroutine m_waitFor;
        internal bool m_done;

        internal Coroutine(IEnumerator routine) { m_root = routine; m_stack.Push(routine); }

        // Runs the routine up to its next yield; a nested IEnumerator runs inside it, a nested Coroutine is waited for.
        internal void Advance()
        {
            if (m_waitUntil > Time.time) return;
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
                if (y is WaitForSeconds w) { m_waitUntil = Time.time + w.m_Seconds; return; }
                if (y is Coroutine c) { if (!c.m_done) { m_waitFor = c; return; } continue; }
                if (y is IEnumerator inner) { m_stack.Push(inner); continue; }
                return;
            }
            m_done = true;
        }
    }
}
