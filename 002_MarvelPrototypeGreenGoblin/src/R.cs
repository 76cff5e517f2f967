/*
 * Reflection helpers that find types, fields, properties and methods by name and read, write or
 * invoke them. A name that is not found yields null, false or the fallback. Type lookups search
 * every loaded assembly. Member lookups are cached per type and name, and passing a Type instead
 * of an instance targets static members.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace MarvelPrototype.GreenGoblin
{
    internal static class R
    {
        /// <summary>
        /// Covers public and non-public, instance and static members in one lookup.
        /// </summary>
        private const BindingFlags Flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        private static readonly Dictionary<string, MemberInfo> Members = new Dictionary<string, MemberInfo>();
        private static readonly Dictionary<string, Type> Types = new Dictionary<string, Type>();

        internal static Type Type(string name)
        {
            Type found;
            // Only successful lookups are cached, so a type from an assembly loaded later can
            // still be found on a retry.
            if (Types.TryGetValue(name, out found)) return found;
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                found = a.GetType(name, false);
                if (found != null) { Types[name] = found; return found; }
            }
            return null;
        }

        private static MemberInfo Member(Type t, string name)
        {
            // The assembly-qualified name keeps same-named types from different assemblies apart.
            string key = t.AssemblyQualifiedName + ":" + name;
            MemberInfo cached;
            if (Members.TryGetValue(key, out cached)) return cached;
            // Walks the base types because private members of a base class are not returned for a
            // derived type. Fields are checked before properties at each level.
            for (Type scan = t; scan != null; scan = scan.BaseType)
            {
                MemberInfo m = scan.GetField(name, Flags) ?? (MemberInfo)scan.GetProperty(name, Flags);
                cached = m;
                if (cached != null) break;
            }
            // A miss is cached as null too, so a member missing once stays missing for that type
            // and name.
            Members[key] = cached;
            return cached;
        }

        internal static object Get(object obj, string name)
        {
            if (obj == null) return null;
            Type t = obj as Type ?? obj.GetType();
            MemberInfo m = Member(t, name);
            FieldInfo f = m as FieldInfo;
            if (f != null) return f.GetValue(obj is Type ? null : obj);
            PropertyInfo p = m as PropertyInfo;
            // Indexers and write-only properties read as null.
            return p != null && p.CanRead && p.GetIndexParameters().Length == 0 ? p.GetValue(obj is Type ? null : obj, null) : null;
        }

        internal static T Get<T>(object obj, string name, T fallback = default(T))
        {
            object v = Get(obj, name);
            // `is T` needs the exact boxed type. A double member read as float gives the fallback,
            // not a converted value.
            return v is T ? (T)v : fallback;
        }

        internal static bool Set(object obj, string name, object value)
        {
            if (obj == null) return false;
            Type t = obj as Type ?? obj.GetType();
            MemberInfo m = Member(t, name);
            FieldInfo f = m as FieldInfo;
            // Readonly fields and properties without a setter return false.
            if (f != null && !f.IsInitOnly) { f.SetValue(obj is Type ? null : obj, value); return true; }
            PropertyInfo p = m as PropertyInfo;
            if (p != null && p.CanWrite) { p.SetValue(obj is Type ? null : obj, value, null); return true; }
            return false;
        }

        internal static MethodInfo Method(Type type, string name, int count = -1)
        {
            // Takes the first method with that name and parameter count, or any count when it is
            // negative. GetMethods has no set order, so overloads with the same count are
            // ambiguous.
            return type == null ? null : type.GetMethods(Flags).FirstOrDefault(m => m.Name == name && (count < 0 || m.GetParameters().Length == count));
        }

        internal static object Call(object obj, string name, params object[] args)
        {
            if (obj == null) return null;
            // The overload is chosen only by the number of arguments.
            MethodInfo m = Method(obj as Type ?? obj.GetType(), name, args.Length);
            return m == null ? null : m.Invoke(obj is Type ? null : obj, args);
        }

        internal static bool Any(object obj)
        {
            IEnumerable values = obj as IEnumerable;
            if (values == null) return false;
            IEnumerator e = values.GetEnumerator();
            // True when the value is enumerable and has at least one element. The enumerator is
            // disposed either way.
            try { return e.MoveNext(); }
            finally { IDisposable d = e as IDisposable; if (d != null) d.Dispose(); }
        }
    }
}
