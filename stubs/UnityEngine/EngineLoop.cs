// Stand-in for the Unity engine's player loop (stub-only EngineLoop: Step runs a frame), its message
// dispatch (Awake/OnEnable/Start/Update/LateUpdate/OnDisable/OnDestroy by reflection) and Instantiate's hierarchy copy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineLoop
    {
        private static readonly List<GameObject> s_objects = new List<GameObject>();
        private static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        internal static readonly List<Collider> s_colliders = new List<Collider>();
        private static readonly Dictionary<Type, Dictionary<string, MethodInfo>> s_methods = new Dictionary<Type, Dictionary<string, MethodInfo>>();

        // Stub-only: exceptions thrown by messages and coroutines (logged like the engine does, then kept here for tests).
        public static readonly List<Exception> Errors = new List<Exception>();

        /// <summary>
        /// Each Step sends Update, runs coroutines, then sends LateUpdate, and no FixedUpdate is
        /// called; Unity's player loop also runs FixedUpdate at its fixed rate.
        /// </summary>
        public static void Step(float deltaTime)
        {
            Time.Advance(deltaTime);
            Compact();
            int n = s_behaviours.Count;
            for (int i = 0; i < n; i++)
            {
                MonoBehaviour b = s_behaviours[i];
                if (b.m_destroyed || !b.enabled || !b.m_gameObject.IsLive) continue;
                // Start runs just before this behaviour's own first Update, in the same pass over
                // the list, so a behaviour earlier in the list can get its Update before this
                // Start runs; Unity calls the pending Start methods before the frame's Update
                // calls.
                if (!b.m_started)
                {
                    b.m_started = true;
                    // A Start declared as IEnumerator only hands back its enumerator here, and
                    // Step drops it, so the body never runs; Unity runs such a Start as a
                    // coroutine.
                    Call(b, "Start", null);
                    if (b.m_destroyed || !b.enabled) continue;
                }
                Call(b, "Update", null);
            }
            for (int i = 0; i < n; i++)
            {
                MonoBehaviour b = s_behaviours[i];
                if (!b.m_destroyed && b.m_gameObject.IsLive) Guard(b.StepCoroutines);
            }
            for (int i = 0; i < n; i++)
            {
                MonoBehaviour b = s_behaviours[i];
                if (!b.m_destroyed && b.enabled && b.m_started && b.m_gameObject.IsLive) Call(b, "LateUpdate", null);
            }
            Input.EndFrame();
        }

        private static void Compact()
        {
            s_objects.RemoveAll(o => o.m_destroyed);
            s_behaviours.RemoveAll(b => b.m_destroyed);
            s_colliders.RemoveAll(c => c.m_destroyed);
        }

        internal static void Register(GameObject go) => s_objects.Add(go);
        internal static List<GameObject> Objects() { Compact(); return new List<GameObject>(s_objects); }
        internal static List<Collider> Colliders() { s_colliders.RemoveAll(c => c.m_destroyed); return s_colliders; }

        internal static void Added(Component c)
        {
            if (c is MonoBehaviour b) s_behaviours.Add(b);
            if (c is Collider col) s_colliders.Add(col);
        }

        internal static List<T> FindAll<T>(bool includeInactive) where T : Object
        {
            List<T> found = new List<T>();
            foreach (GameObject go in Objects())
            {
                if (go.m_destroyed || !(includeInactive || go.IsLive)) continue;
                if (go is T g) found.Add(g);
                foreach (Component c in go.m_components)
                    if (c is T t && (includeInactive || !(c is Behaviour be) || be.enabled)) found.Add(t);
            }
            return found;
        }

        // Awake (once) and OnEnable when a component first lives on an active object.
        internal static void Wake(Component c)
        {
            if (!(c is MonoBehaviour b) || b.m_awoken) return;
            b.m_awoken = true;
            Call(b, "Awake", null);
            if (!b.m_destroyed && b.enabled && b.m_gameObject.activeInHierarchy) Call(b, "OnEnable", null);
        }

        internal static void EnabledChanged(MonoBehaviour b, bool enabled)
        {
            if (!b.m_awoken) { Wake(b); return; }
            Call(b, enabled ? "OnEnable" : "OnDisable", null);
        }

        internal static void ActivationChanged(GameObject go, bool nowActive)
        {
            foreach (Component c in go.m_components.ToArray())
            {
                if (!(c is MonoBehaviour b) || b.m_destroyed) continue;
                if (nowActive) { if (!b.m_awoken) Wake(b); else if (b.enabled) Call(b, "OnEnable", null); }
                else if (b.m_awoken && b.enabled) { Call(b, "OnDisable", null); b.StopAllCoroutines(); }
            }
            foreach (Transform child in go.m_transform.m_children.ToArray())
                if (child.m_gameObject.activeSelf) ActivationChanged(child.m_gameObject, nowActive);
        }

        internal static void Destroying(MonoBehaviour b)
        {
            if (!b.m_awoken) return;
            if (b.enabled && b.m_gameObject.activeInHierarchy) Call(b, "OnDisable", null);
            Call(b, "OnDestroy", null);
            b.StopAllCoroutines();
        }

        // Calls a message method of any access level (declared on the type or a base), with no parameter or one.
        internal static object Call(MonoBehaviour b, string name, object arg)
        {
            MethodInfo m = Method(b.GetType(), name);
            if (m == null) return null;
            try
            {
                return m.Invoke(b, m.GetParameters().Length == 0 ? null : new object[] { arg });
            }
            catch (TargetInvocationException e)
            {
                Report(e.InnerException ?? e);
                return null;
            }
        }

        private static void Guard(Action a)
        {
            try { a(); }
            catch (Exception e) { Report(e); }
        }

        private static void Report(Exception e)
        {
            Errors.Add(e);
            Debug.LogException(e);
        }

        private static MethodInfo Method(Type type, string name)
        {
            if (!s_methods.TryGetValue(type, out Dictionary<string, MethodInfo> byName))
                s_methods[type] = byName = new Dictionary<string, MethodInfo>();
            if (byName.TryGetValue(name, out MethodInfo found)) return found;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (m.Name == name && m.GetParameters().Length <= 1 && !m.IsGenericMethodDefinition) { found = m; break; }
                if (found != null) break;
            }
            return byName[name] = found;
        }
    }

    // Instantiate: copies every GameObject and component of a hierarchy, then points references into the source hierarchy at the copies.
    internal static class Cloner
    {
        private static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();
        private static readonly MethodInfo s_memberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        internal static Object Clone(Object original, Transform parent, bool worldPositionStays, Action<Transform> place)
        {
            GameObject source = original is Component comp ? comp.gameObject : (GameObject)original;
            Dictionary<Object, Object> map = new Dictionary<Object, Object>(ReferenceComparer.Instance);
            GameObject copy = CopyObjects(source, map);
            foreach (KeyValuePair<Object, Object> pair in map)
                if (pair.Key is Component) CopyFields(pair.Key, pair.Value, map);

            Transform t = copy.m_transform;
            t.m_parent = null;
            copy.name = source.name + "(Clone)";
            if (place != null)
            {
                if (parent != null) t.SetParent(parent, false);
                place(t);
            }
            else
            {
                if (worldPositionStays) { t.position = source.m_transform.position; t.rotation = source.m_transform.rotation; }
                if (parent != null) t.SetParent(parent, worldPositionStays);
            }

            if (copy.activeInHierarchy) WakeAll(copy);
            return map[original];
        }

        private static GameObject CopyObjects(GameObject source, Dictionary<Object, Object> map)
        {
            GameObject go = new GameObject(source.name, false);
            go.layer = source.layer;
            go.tag = source.tag;
            go.m_active = source.m_active;
            map[source] = go;
            foreach (Component c in source.m_components)
            {
                Component cc = (Component)Activator.CreateInstance(c.GetType(), true);
                cc.m_gameObject = go;
                go.m_components.Add(cc);
                map[c] = cc;
                if (cc is Transform tr) go.m_transform = tr;
            }
            foreach (Transform child in source.m_transform.m_children)
                CopyObjects(child.m_gameObject, map);
            foreach (Component c in go.m_components) EngineLoop.Added(c);
            return go;
        }

        private static void WakeAll(GameObject go)
        {
            foreach (Component c in go.m_components.ToArray()) if (!c.m_destroyed) EngineLoop.Wake(c);
            foreach (Transform child in go.m_transform.m_children.ToArray())
                if (child.m_gameObject.activeSelf) WakeAll(child.m_gameObject);
        }

        private static void CopyFields(Object from, Object to, Dictionary<Object, Object> map)
        {
            foreach (FieldInfo f in Fields(from.GetType()))
                f.SetValue(to, CopyValue(f.GetValue(from), map, 0));
        }

        // Fields the engine would serialize (and simple private ones): values, structs, object references, arrays, lists and
        // [Serializable] classes. Caches such as dictionaries, delegates and [NonSerialized] fields keep the new object's own value.
        private static FieldInfo[] Fields(Type type)
        {
            if (s_fields.TryGetValue(type, out FieldInfo[] cached)) return cached;
            List<FieldInfo> list = new List<FieldInfo>();
            // Auto-property backing fields are private and, with a setter, not readonly, so they
            // are copied too; Unity's serializer does not copy auto-property backing fields.
            for (Type t = type; t != null && t != typeof(Object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsNotSerialized && !f.IsInitOnly && Copyable(f.FieldType)) list.Add(f);
            return s_fields[type] = list.ToArray();
        }

        private static bool Copyable(Type t)
        {
            if (t.IsValueType || t == typeof(string) || typeof(Object).IsAssignableFrom(t) || t.IsArray) return true;
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return true;
            return SerializableClass(t);
        }

        private static bool SerializableClass(Type t) =>
            t.IsClass && t.IsSerializable && !typeof(Delegate).IsAssignableFrom(t) && t.Assembly != typeof(object).Assembly && !(t.Namespace ?? "").StartsWith("System");

        private static object CopyValue(object value, Dictionary<Object, Object> map, int depth)
        {
            // A null field of a [Serializable] class type stays null in the copy; Unity's
            // serializer does not keep null for such fields and gives the clone a new instance
            // instead.
            if (value == null || value is string || value.GetType().IsValueType) return value;
            if (value is Object o) return map.TryGetValue(o, out Object mapped) ? mapped : o;
            if (depth > 8) return value;
            if (value is Array array)
            {
                Array copy = (Array)array.Clone();
                if (!array.GetType().GetElementType().IsPrimitive)
                    for (int i = 0; i < copy.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), map, depth + 1), i);
                return copy;
            }
            Type type = value.GetType();
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList list = (IList)Activator.CreateInstance(type);
                foreach (object item in (IList)value) list.Add(CopyValue(item, map, depth + 1));
                return list;
            }
            if (SerializableClass(type))
            {
                object copy = s_memberwiseClone.Invoke(value, null);
                foreach (FieldInfo f in Fields(type))
                    f.SetValue(copy, CopyValue(f.GetValue(value), map, depth + 1));
                return copy;
            }
            return value;
        }

        private sealed class ReferenceComparer : IEqualityComparer<Object>
        {
            public static readonly ReferenceComparer Instance = new ReferenceComparer();
            public bool Equals(Object a, Object b) => ReferenceEquals(a, b);
            public int GetHashCode(Object o) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o);
        }
    }
}
