// Stand-in for UnityEngine's GameObject, Component, Behaviour and MonoBehaviour: the component model, active flags,
// the Unity messages by name (Awake/OnEnable/OnDisable/OnDestroy here; the frame messages in Engine.cs) and coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool activeSelfFlag = true;
        internal bool persistent;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, new Type[0]) { }
        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            components.Add(new Transform { go = this });
            Engine.Objects.Add(this);
            foreach (Type t in types) AddComponent(t);
        }

        public Transform transform { get { return (Transform)components[0]; } }
        public GameObject gameObject { get { return this; } }
        /// <summary>
        /// Any int is kept in this stub, while Unity accepts only layers 0 to 31 and logs an error
        /// for anything else.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string can be set in this stub, unlike Unity, which throws when the tag is not
        /// defined in the project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string t) { return tag == t; }
        public bool activeSelf { get { return activeSelfFlag; } }
        /// <summary>
        /// This stub always returns the active scene, whereas Unity returns the scene the object
        /// belongs to, which can differ when several scenes are loaded.
        /// </summary>
        public SceneManagement.Scene scene { get { return SceneManagement.SceneManager.GetActiveScene(); } }
        public bool activeInHierarchy
        {
            get { for (Transform t = transform; t != null; t = t.parent) if (!t.go.activeSelfFlag) return false; return true; }
        }

        public void SetActive(bool value)
        {
            if (value == activeSelfFlag) return;
            bool before = activeInHierarchy;
            activeSelfFlag = value;
            if (activeInHierarchy != before) Engine.ActivationChanged(this, !before);
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type type)
        {
            if (destroyed) throw new InvalidOperationException("AddComponent on a destroyed GameObject");
            Component c = (Component)Activator.CreateInstance(type, true);
            c.go = this;
            if (c is Transform nt)
            {
                Transform old = transform;
                nt.CopyFrom(old, true);
                components[0] = nt;
                return nt;
            }
            components.Add(c);
            if (c is MonoBehaviour mb) Engine.Register(mb);
            if (activeInHierarchy) Engine.Activate(c);
            return c;
        }

        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }
        public Component GetComponent(Type type)
        {
            foreach (Component c in components) if (!c.destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public T[] GetComponents<T>() { return GetComponents(typeof(T)).Cast<T>().ToArray(); }
        public Component[] GetComponents(Type type) { return components.Where(c => !c.destroyed && type.IsInstanceOfType(c)).ToArray(); }
        public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }
        public T GetComponentInChildren<T>(bool includeInactive) { return (T)(object)GetComponentInChildren(typeof(T), includeInactive); }
        public Component GetComponentInChildren(Type type) { return GetComponentInChildren(type, false); }
        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            foreach (GameObject g in Tree(includeInactive)) { Component c = g.GetComponent(type); if (c != null) return c; }
            return null;
        }
        public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return GetComponentsInChildren(typeof(T), includeInactive).Cast<T>().ToArray(); }
        public void GetComponentsInChildren<T>(List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(false)); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public Component[] GetComponentsInChildren(Type type) { return GetComponentsInChildren(type, false); }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive)
        {
            var list = new List<Component>();
            foreach (GameObject g in Tree(includeInactive)) list.AddRange(g.GetComponents(type));
            return list.ToArray();
        }
        public T GetComponentInParent<T>() { return GetComponentInParent<T>(false); }
        public T GetComponentInParent<T>(bool includeInactive) { return (T)(object)GetComponentInParent(typeof(T), includeInactive); }
        public Component GetComponentInParent(Type type) { return GetComponentInParent(type, false); }
        public Component GetComponentInParent(Type type, bool includeInactive)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.go.activeInHierarchy) continue;
                Component c = t.go.GetComponent(type);
                if (c != null) return c;
            }
            return null;
        }

        // Depth-first, the object itself first; an inactive branch is skipped unless asked for.
        internal IEnumerable<GameObject> Tree(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            var stack = new Stack<Transform>();
            stack.Push(transform);
            while (stack.Count > 0)
            {
                Transform t = stack.Pop();
                if (t.destroyed || (!includeInactive && !t.go.activeSelf)) continue;
                yield return t.go;
                for (int i = t.children.Count - 1; i >= 0; i--) stack.Push(t.children[i]);
            }
        }

        public void SendMessage(string methodName, SendMessageOptions options)
        {
            // The options argument is ignored and no argument is passed. A component without a
            // matching method is skipped silently, while Unity logs an error under RequireReceiver
            // when nothing receives the message.
            foreach (Component c in components.ToArray()) if (c is MonoBehaviour mb && !c.destroyed) Engine.Message(mb, methodName, null);
        }

        public static GameObject Find(string name)
        {
            // This stub compares only the object's own name, while Unity treats a name containing
            // '/' as a path through the hierarchy.
            foreach (GameObject g in Engine.Objects) if (g && g.name == name && g.activeInHierarchy) return g;
            return null;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var g = new GameObject(type.ToString());
            var filter = g.AddComponent<MeshFilter>();
            filter.sharedMesh = Mesh.Primitive(type);
            g.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: g.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: g.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Plane: case PrimitiveType.Quad: var m = g.AddComponent<MeshCollider>(); m.sharedMesh = filter.sharedMesh; break;
                // Cylinder falls to this default and gets a BoxCollider in this stub, whereas
                // Unity gives its cylinder primitive a CapsuleCollider.
                default: g.AddComponent<BoxCollider>(); break;
            }
            return g;
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            Transform t = transform;
            foreach (Transform child in t.children.ToArray()) child.go.DestroyNow();
            bool active = activeInHierarchy;
            foreach (Component c in components.ToArray()) if (!(c is Transform)) c.DestroyNow();
            if (t.parent != null) t.parent.children.Remove(t);
            t.parentRef = null;
            t.destroyed = true;
            destroyed = true;
            Engine.Objects.Remove(this);
        }

        // Instantiate: a new tree of the same shape; engine components copy all their fields, scripts their serialised
        // ones; references into the original tree are pointed at the copies.
        internal static GameObject CloneTree(GameObject source, Dictionary<object, object> map)
        {
            map = map ?? new Dictionary<object, object>();
            var pairs = new List<KeyValuePair<Component, Component>>();
            GameObject root = CopyNode(source, null, map, pairs);
            root.name = source.name + "(Clone)";
            root.transform.SetPositionAndRotation(source.transform.position, source.transform.rotation);
            foreach (var p in pairs) Remap(p.Value, map);
            foreach (GameObject g in root.Tree(false)) foreach (Component c in g.components.ToArray()) if (!(c is Transform)) Engine.Activate(c);
            return root;
        }

        static GameObject CopyNode(GameObject src, Transform parent, Dictionary<object, object> map, List<KeyValuePair<Component, Component>> pairs)
        {
            var g = new GameObject(src.name) { layer = src.layer, tag = src.tag };
            g.activeSelfFlag = src.activeSelfFlag;
            if (src.transform.GetType() != typeof(Transform)) { var nt = (Transform)Activator.CreateInstance(src.transform.GetType(), true); nt.go = g; g.components[0] = nt; }
            map[src] = g;
            map[src.transform] = g.transform;
            g.transform.CopyFrom(src.transform, false);
            if (parent != null) { g.transform.parentRef = parent; parent.children.Add(g.transform); }
            foreach (Component c in src.components)
            {
                if (c is Transform || c.destroyed) continue;
                Component copy = c.CopyFor(g);
                g.components.Add(copy);
                if (copy is MonoBehaviour mb) Engine.Register(mb);
                map[c] = copy;
                pairs.Add(new KeyValuePair<Component, Component>(c, copy));
            }
            foreach (Transform child in src.transform.children) CopyNode(child.go, g.transform, map, pairs);
            return g;
        }

        static void Remap(Component copy, Dictionary<object, object> map)
        {
            for (Type t = copy.GetType(); t != null && t != typeof(Component); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object v = f.GetValue(copy);
                    if (v is Object o && map.TryGetValue(o, out object mapped)) f.SetValue(copy, mapped);
                    else if (v is Array a && typeof(Object).IsAssignableFrom(a.GetType().GetElementType()))
                    {
                        var na = (Array)a.Clone();
                        for (int i = 0; i < na.Length; i++) if (na.GetValue(i) is Object e && map.TryGetValue(e, out object me)) na.SetValue(me, i);
                        f.SetValue(copy, na);
                    }
                    else if (v is IList l && v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>)
                             && typeof(Object).IsAssignableFrom(v.GetType().GetGenericArguments()[0]))
                    {
                        var nl = (IList)Activator.CreateInstance(v.GetType());
                        foreach (object e in l) nl.Add(e is Object eo && map.TryGetValue(eo, out object me) ? me : e);
                        f.SetValue(copy, nl);
                    }
                }
        }
    }

    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject { get { return go; } }
        public Transform transform { get { return go == null ? null : go.transform; } }
        public override string name { get { return go == null ? base.name : go.name; } set { if (go != null) go.name = value; else base.name = value; } }
        public string tag { get { return go.tag; } set { go.tag = value; } }
        public bool CompareTag(string t) { return go.CompareTag(t); }

        public T GetComponent<T>() { return go.GetComponent<T>(); }
        public Component GetComponent(Type type) { return go.GetComponent(type); }
        public T[] GetComponents<T>() { return go.GetComponents<T>(); }
        public Component[] GetComponents(Type type) { return go.GetComponents(type); }
        public T GetComponentInChildren<T>() { return go.GetComponentInChildren<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive) { return go.GetComponentInChildren<T>(includeInactive); }
        public Component GetComponentInChildren(Type type) { return go.GetComponentInChildren(type); }
        public Component GetComponentInChildren(Type type, bool includeInactive) { return go.GetComponentInChildren(type, includeInactive); }
        public T[] GetComponentsInChildren<T>() { return go.GetComponentsInChildren<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return go.GetComponentsInChildren<T>(includeInactive); }
        public void GetComponentsInChildren<T>(List<T> results) { go.GetComponentsInChildren(results); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { go.GetComponentsInChildren(includeInactive, results); }
        public Component[] GetComponentsInChildren(Type type) { return go.GetComponentsInChildren(type); }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive) { return go.GetComponentsInChildren(type, includeInactive); }
        public T GetComponentInParent<T>() { return go.GetComponentInParent<T>(); }
        public T GetComponentInParent<T>(bool includeInactive) { return go.GetComponentInParent<T>(includeInactive); }
        public Component GetComponentInParent(Type type) { return go.GetComponentInParent(type); }
        public void SendMessage(string methodName, SendMessageOptions options) { go.SendMessage(methodName, options); }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (this is Transform) { go.DestroyNow(); return; }
            if (go != null && go.activeInHierarchy) Engine.Deactivate(this);
            if (this is MonoBehaviour mb && mb.awoken) Engine.Message(mb, "OnDestroy", null);
            OnRemoved();
            destroyed = true;
            if (go != null) go.components.Remove(this);
        }

        internal virtual void OnRemoved() { }

        // The copy made by Instantiate: engine types copy every field, scripts the fields Unity would serialise.
        internal Component CopyFor(GameObject owner)
        {
            Component copy = (Component)Activator.CreateInstance(GetType(), true);
            for (Type t = GetType(); t != null && t != typeof(Component); t = t.BaseType)
            {
                bool engine = t.Assembly == typeof(Component).Assembly;
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly && !engine) continue;
                    if (engine ? f.IsDefined(typeof(NonSerializedAttribute)) : !Serialised(f)) continue;
                    f.SetValue(copy, f.GetValue(this));
                }
            }
            copy.go = owner;
            return copy;
        }

        static bool Serialised(FieldInfo f)
        {
            if (f.IsDefined(typeof(NonSerializedAttribute))) return false;
            if (!f.IsPublic && !f.IsDefined(typeof(SerializeField))) return false;
            Type t = f.FieldType;
            if (t.IsArray) t = t.GetElementType();
            else if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) t = t.GetGenericArguments()[0];
            return t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)
                   || (t.IsValueType && t.Namespace == "UnityEngine") || t.IsDefined(typeof(SerializableAttribute), false);
        }
    }

    public class Behaviour : Component
    {
        internal bool enabledFlag = true;
        public bool enabled
        {
            get { return enabledFlag; }
            set
            {
                if (value == enabledFlag) return;
                enabledFlag = value;
                if (this is MonoBehaviour mb && go != null && go.activeInHierarchy && mb.awoken) Engine.Message(mb, value ? "OnEnable" : "OnDisable", null);
            }
        }
        public bool isActiveAndEnabled { get { return enabledFlag && go != null && go.activeInHierarchy; } }
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool awoken, started;
        [NonSerialized] internal readonly List<Coroutine> routines = new List<Coroutine>();
        [NonSerialized] internal int order;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new ArgumentNullException(nameof(routine));
            if (go == null || !go.activeInHierarchy) { Console.WriteLine("[Warning: Unity] Coroutine not started: " + name + " is inactive"); return null; }
            var c = new Coroutine(this, routine);
            routines.Add(c);
            Engine.Routines.Add(c);
            c.Step(Engine.Phase.Start);
            return c;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.Stop(); }
        public void StopCoroutine(IEnumerator routine) { foreach (Coroutine c in routines.ToArray()) if (c.Root == routine) c.Stop(); }
        public void StopAllCoroutines() { foreach (Coroutine c in routines.ToArray()) c.Stop(); }
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }
}
