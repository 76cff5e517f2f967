/*
 * Builds, per Create call, a static type in a lazily created shared module whose Before method
 * takes the instance plus every target parameter by reference and hands them, with a constant
 * index, to Dispatch. Dispatch finds the stored handler by that index and returns its result.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;

namespace MarvelPrototype
{
    // Wraps a "skip original" handler into an ordinary bool Prefix method generated at runtime.
    public static class DecisionBridge
    {
        static ModuleBuilder module;
        static readonly List<Entry> entries = new List<Entry>();
        sealed class Entry
        {
            public MethodInfo Target;
            public Func<object, MethodBase, object[], bool> Handler;
        }

        public static MethodInfo Create(MethodInfo target, Func<object, MethodBase, object[], bool> handler)
        {
            if (module == null)
                module = AssemblyBuilder.DefineDynamicAssembly(
                    new AssemblyName("MarvelPrototype.DeathGates"), AssemblyBuilderAccess.Run)
                    .DefineDynamicModule("DeathGates");
            // The id is the entry's list index, baked into the emitted code as a constant; entries
            // are only appended, so removing or reordering them would route calls to the wrong
            // handler.
            int id = entries.Count;
            entries.Add(new Entry { Target = target, Handler = handler });

            var ps = target.GetParameters();
            var types = new Type[ps.Length + 1];
            types[0] = typeof(object);
            // Plain parameters are made by-reference so every argument arrives as a reference;
            // parameters that are already by-reference are kept as they are rather than wrapped
            // twice.
            for (int i = 0; i < ps.Length; i++)
                types[i + 1] = ps[i].ParameterType.IsByRef ? ps[i].ParameterType
                                                           : ps[i].ParameterType.MakeByRefType();
            var tb = module.DefineType("Gate" + id, TypeAttributes.Public |
                TypeAttributes.Abstract | TypeAttributes.Sealed);
            var m = tb.DefineMethod("Before", MethodAttributes.Public | MethodAttributes.Static,
                typeof(bool), types);
            // Parameter 0 of DefineParameter is the return value, so the instance is 1 and the
            // target's parameters follow from 2 under their own names.
            m.DefineParameter(1, ParameterAttributes.None, "__instance");
            for (int i = 0; i < ps.Length; i++)
                m.DefineParameter(i + 2, ParameterAttributes.None, ps[i].Name);

            var il = m.GetILGenerator();
            var arr = il.DeclareLocal(typeof(object[]));
            il.Emit(OpCodes.Ldc_I4, ps.Length);
            il.Emit(OpCodes.Newarr, typeof(object));
            il.Emit(OpCodes.Stloc, arr);
            for (int i = 0; i < ps.Length; i++)
            {
                var ety = types[i + 1].GetElementType();
                il.Emit(OpCodes.Ldloc, arr);
                il.Emit(OpCodes.Ldc_I4, i);
                // Each argument is a reference, so Ldobj reads the value it points to and value
                // types are boxed to fit the object array.
                il.Emit(OpCodes.Ldarg, (short)(i + 1));
                il.Emit(OpCodes.Ldobj, ety);
                if (ety.IsValueType) il.Emit(OpCodes.Box, ety);
                il.Emit(OpCodes.Stelem_Ref);
            }
            il.Emit(OpCodes.Ldc_I4, id);
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldloc, arr);
            // Dispatch is public so the type in the separate dynamic assembly can call it.
            il.Emit(OpCodes.Call, typeof(DecisionBridge).GetMethod("Dispatch"));
            il.Emit(OpCodes.Ret);
            return tb.CreateType().GetMethod("Before");
        }

        public static bool Dispatch(int id, object instance, object[] args)
        {
            var e = entries[id];
            return e.Handler(instance, e.Target, args);
        }
    }
}
