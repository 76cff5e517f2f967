/*
 * Generates at runtime a static method named Before for a target method. Its parameters are an
 * object instance followed by each of the target's parameters passed by reference. The generated
 * code boxes the current arguments into an object array and calls Dispatch with its registration
 * index. It then copies the array back through the by-ref parameters, so the handler can change
 * them, and returns the handler's bool. Each Create call registers one Entry and emits one type in
 * a shared dynamic module, and entries are never removed, so indexes stay valid.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;

namespace MarvelPrototype
{
    public static class GateBridge
    {
        private static ModuleBuilder module;
        private static readonly List<Entry> entries = new List<Entry>();

        public static MethodInfo Create(MethodInfo target, Func<object, MethodBase, object[], bool> handler)
        {
            if (module == null)
                module = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("MarvelPrototype.HeroGates"), AssemblyBuilderAccess.Run).DefineDynamicModule("HeroGates");
            // The index becomes the constant baked into the emitted code, so it must equal the
            // entry's position in the list.
            var id = entries.Count;
            entries.Add(new Entry { Target = target, Handler = handler });
            var parameters = target.GetParameters();
            var types = new Type[parameters.Length + 1];
            types[0] = typeof(object);
            // Plain parameters become by-ref so the handler's changes can be written back;
            // parameters that are already by-ref are kept as they are.
            for (var i = 0; i < parameters.Length; i++) types[i + 1] = parameters[i].ParameterType.IsByRef ? parameters[i].ParameterType : parameters[i].ParameterType.MakeByRefType();
            var owner = module.DefineType("HeroGate" + id, TypeAttributes.Public | TypeAttributes.Abstract | TypeAttributes.Sealed);
            var before = owner.DefineMethod("Before", MethodAttributes.Public | MethodAttributes.Static, typeof(bool), types);
            before.DefineParameter(1, ParameterAttributes.None, "__instance");
            for (var i = 0; i < parameters.Length; i++) before.DefineParameter(i + 2, ParameterAttributes.None, parameters[i].Name);
            var il = before.GetILGenerator();
            var args = il.DeclareLocal(typeof(object[])); var result = il.DeclareLocal(typeof(bool));
            il.Emit(OpCodes.Ldc_I4, parameters.Length); il.Emit(OpCodes.Newarr, typeof(object)); il.Emit(OpCodes.Stloc, args);
            for (var i = 0; i < parameters.Length; i++)
            {
                var value = types[i + 1].GetElementType();
                // The argument index is i + 1 because argument 0 is the instance.
                il.Emit(OpCodes.Ldloc, args); il.Emit(OpCodes.Ldc_I4, i); il.Emit(OpCodes.Ldarg, (short)(i + 1));
                // Ldobj reads the value through the reference, and value types are then boxed so
                // they fit the object array.
                il.Emit(OpCodes.Ldobj, value);
                if (value.IsValueType) il.Emit(OpCodes.Box, value);
                il.Emit(OpCodes.Stelem_Ref);
            }
            // The stack order matches Dispatch(int, object, object[]).
            il.Emit(OpCodes.Ldc_I4, id); il.Emit(OpCodes.Ldarg_0); il.Emit(OpCodes.Ldloc, args);
            il.Emit(OpCodes.Call, typeof(GateBridge).GetMethod("Dispatch"));
            il.Emit(OpCodes.Stloc, result);
            for (var i = 0; i < parameters.Length; i++)
            {
                var value = types[i + 1].GetElementType();
                il.Emit(OpCodes.Ldarg, (short)(i + 1)); il.Emit(OpCodes.Ldloc, args); il.Emit(OpCodes.Ldc_I4, i); il.Emit(OpCodes.Ldelem_Ref);
                // Unbox_Any restores value types and Castclass checks reference types before Stobj
                // writes through the caller's reference.
                il.Emit(value.IsValueType ? OpCodes.Unbox_Any : OpCodes.Castclass, value); il.Emit(OpCodes.Stobj, value);
            }
            il.Emit(OpCodes.Ldloc, result); il.Emit(OpCodes.Ret);
            return owner.CreateType().GetMethod("Before");
        }

        public static bool Dispatch(int id, object instance, object[] args)
        {
            var entry = entries[id];
            try { return entry.Handler(instance, entry.Target, args); }
            catch (Exception e) { Launcher.WarnOnce("gate_" + entry.Target.Name, "Hero gate failed open for " + entry.Target.Name + ": " + e.GetBaseException().Message); return true; }
        }

        private sealed class Entry { public MethodInfo Target; public Func<object, MethodBase, object[], bool> Handler; }
    }
}
