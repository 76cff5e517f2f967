// Stand-in for UnityEngine.Object: instance ids, names, Unity's null semantics for destroyed objects,
// Destroy at the end of the frame, Instantiate (field copy of assets, tree copy of GameObjects) and the Find calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags] public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public class Object
    {
        static int nextId;
        static readonly List<WeakReference<Object>> assets = new List<WeakReference<Object>>();
        internal int id = ++nextId;
        internal bool destroyed;
        string objectName = "";

        public Object() { if (!(this is GameObject) && !(this is Component)) lock (assets) assets.Add(new WeakReference<Object>(this)); }

        public virtual string name { get { return objectName; } set { objectName = value ?? ""; } }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() { return id; }
        public override int GetHashCode() { return id; }
        public override bool Equals(object other) { return other is Object o ? this == o : other == null && !Alive(this); }
        public override string ToString() { return name + " (" + GetType().FullName + ")"; }

        static bool Alive(Object o) { return !ReferenceEquals(o, null) && !o.destroyed; }
        public static implicit operator bool(Object o) { return Alive(o); }
        public static bool operator ==(Object a, Object b)
        {
            if (ReferenceEquals(a, null)) return !Alive(b);
            if (ReferenceEquals(b, null)) return !Alive(a);
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }

        public static void Destroy(Object obj) { Destroy(obj, 0f); }
        public static void Destroy(Object obj, float t) { if (Alive(obj)) Engine.ScheduleDestroy(obj, t); }
        public static void DestroyImmediate(Object obj) { if (Alive(obj)) obj.DestroyNow(); }
        /// <summary>
        /// The flag is ignored, so an asset is destroyed either way; Unity refuses to destroy an
        /// asset unless allowDestroyingAssets is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) { DestroyImmediate(obj); }
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject g = target as GameObject ?? (target as Component)?.gameObject;
            if (g) g.transform.root.gameObject.persistent = true;
        }

        internal virtual void DestroyNow() { destroyed = true; }

        public static T Instantiate<T>(T original) where T : Object { return (T)Instantiate((Object)original); }
        public static T Instantiate<T>(T original, Transform parent) where T : Object { return Instantiate(original, parent, false); }
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            T copy = Instantiate(original);
            Transform t = copy is GameObject g ? g.transform : copy is Component c ? c.transform : null;
            if (t != null) t.SetParent(parent, worldPositionStays);
            return copy;
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object { return Instantiate(original, position, rotation, null); }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            T copy = Instantiate(original);
            Transform t = copy is GameObject g ? g.transform : copy is Component c ? c.transform : null;
            if (t != null) { if (parent != null) t.SetParent(parent, false); t.SetPositionAndRotation(position, rotation); }
            return copy;
        }
        public static Object Instantiate(Object original)
        {
            if (!Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject go) return GameObject.CloneTree(go, null);
            if (original is Component comp)
            {
                var map = new Dictionary<object, object>();
                GameObject.CloneTree(comp.gameObject, map);
                return (Object)map[comp];
            }
            Object clone = (Object)original.MemberwiseClone();
            clone.Reset();
            clone.name = original.name + "(Clone)";
            CopyCollections(clone);
            return clone;
        }

        void Reset()
        {
            id = ++nextId;
            destroyed = false;
            lock (assets) assets.Add(new WeakReference<Object>(this));
        }

        static readonly MethodInfo CloneMethod = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        // An asset copy owns its arrays, lists and serialisable objects, as a deserialised copy would.
        internal static void CopyCollections(object clone)
        {
            for (Type t = clone.GetType(); t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object v = f.GetValue(clone);
                    if (v is Array a) f.SetValue(clone, a.Clone());
                    else if (v != null && !(v is Object) && !(v is string) && v.GetType().IsClass && v.GetType().IsDefined(typeof(SerializableAttribute), false))
                    {
                        object copy = CloneMethod.Invoke(v, null);
                        CopyCollections(copy);
                        f.SetValue(clone, copy);
                    }
                    else if (v is IList l && v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>))
                        f.SetValue(clone, Activator.CreateInstance(v.GetType(), l));
                }
        }

        public static T FindObjectOfType<T>() where T : Object { return (T)FindObjectOfType(typeof(T)); }
        public static Object FindObjectOfType(Type type) { return FindObjectsOfType(type).FirstOrDefault(); }
        public static T[] FindObjectsOfType<T>() where T : Object { return FindObjectsOfType(typeof(T)).Cast<T>().ToArray(); }
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object { return Find(typeof(T), includeInactive).Cast<T>().ToArray(); }
        public static Object[] FindObjectsOfType(Type type) { return Find(type, false); }
        public static Object[] FindObjectsOfType(Type type, bool includeInactive) { return Find(type, includeInactive); }

        internal static Object[] Find(Type type, bool includeInactive)
        {
            var found = new List<Object>();
            if (typeof(GameObject).IsAssignableFrom(type) || typeof(Component).IsAssignableFrom(type) || type == typeof(Object))
                foreach (GameObject g in Engine.Objects.ToArray())
                {
                    if (!g || (!includeInactive && !g.activeInHierarchy)) continue;
                    if (type.IsInstanceOfType(g)) found.Add(g);
                    foreach (Component c in g.components) if (c && type.IsInstanceOfType(c)) found.Add(c);
                }
            if (!typeof(GameObject).IsAssignableFrom(type) && !typeof(Component).IsAssignableFrom(type))
                lock (assets)
                {
                    assets.RemoveAll(w => !w.TryGetTarget(out Object o) || !Alive(o));
                    foreach (var w in assets) if (w.TryGetTarget(out Object o) && type.IsInstanceOfType(o)) found.Add(o);
                }
            return found.ToArray();
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject { return (T)CreateInstance(typeof(T)); }
        /// <summary>
        /// Only the constructor runs here, while Unity's CreateInstance also calls the new object's
        /// Awake and OnEnable.
        /// </summary>
        public static ScriptableObject CreateInstance(Type type) { return (ScriptableObject)Activator.CreateInstance(type, true); }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object { return Object.Find(typeof(T), true).Cast<T>().ToArray(); }
        public static Object[] FindObjectsOfTypeAll(Type type) { return Object.Find(type, true); }
    }
}
