/*
 * Generates, on each call, a static method in a dynamic assembly that is created on first use. The
 * method's signature takes the instance, every target parameter by reference, and the bool result
 * by reference. Create stores the target and handler in a list and bakes their index into the
 * emitted IL. At run time the method packs the arguments into an object array and forwards them
 * with that index to Dispatch, which calls the handler.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;

namespace MarvelPrototype
{
    /// <summary>Emits prefix methods for boolean targets.  A null handler
    /// result lets the original method run; any other value becomes the
    /// result and the original is skipped.</summary>
    public static class ContactResultBridge
    {
        private sealed class Entry
        {
            public MethodInfo Target;
            public Func<object,MethodBase,object[],bool?> Handler;
        }
        /// <summary>
        /// Entries are never removed, so every baked index stays valid.
        /// </summary>
        private static readonly List<Entry> entries=new List<Entry>();
        private static ModuleBuilder module;

        public static MethodInfo Create(MethodInfo target,
            Func<object,MethodBase,object[],bool?> handler)
        {
            if(target==null||target.ReturnType!=typeof(bool)||handler==null)
                throw new ArgumentException("Boolean contact target and handler required.");
            if(module==null)
                module=AssemblyBuilder.DefineDynamicAssembly(
                    new AssemblyName("MarvelPrototype.ContactGates"),
                    AssemblyBuilderAccess.Run).DefineDynamicModule("ContactGates");
            int id=entries.Count;
            entries.Add(new Entry{Target=target,Handler=handler});
            ParameterInfo[] pars=target.GetParameters();
            Type[] signature=new Type[pars.Length+2];signature[0]=typeof(object);
            // Each parameter becomes by-ref if it is not already: bool M(int a, string b) gives
            // Before(object, ref int, ref string, ref bool).
            for(int i=0;i<pars.Length;i++)
                signature[i+1]=pars[i].ParameterType.IsByRef?
                    pars[i].ParameterType:pars[i].ParameterType.MakeByRefType();
            signature[pars.Length+1]=typeof(bool).MakeByRefType();
            TypeBuilder type=module.DefineType("ContactGate"+id,TypeAttributes.Public|
                TypeAttributes.Sealed|TypeAttributes.Abstract);
            MethodBuilder before=type.DefineMethod("Before",MethodAttributes.Public|
                MethodAttributes.Static,typeof(bool),signature);
            before.DefineParameter(1,ParameterAttributes.None,"__instance");
            // Parameter numbers here are 1-based, so target parameter i is named at position i +
            // 2.
            for(int i=0;i<pars.Length;i++)before.DefineParameter(i+2,
                ParameterAttributes.None,pars[i].Name);
            before.DefineParameter(pars.Length+2,ParameterAttributes.None,"__result");
            ILGenerator il=before.GetILGenerator();
            LocalBuilder values=il.DeclareLocal(typeof(object[]));
            il.Emit(OpCodes.Ldc_I4,pars.Length);il.Emit(OpCodes.Newarr,typeof(object));
            il.Emit(OpCodes.Stloc,values);
            for(int i=0;i<pars.Length;i++)
            {
                // Ldobj reads each value through its reference and value types are boxed; the
                // array holds copies, so a handler's changes to args do not reach the arguments.
                Type plain=signature[i+1].GetElementType();
                il.Emit(OpCodes.Ldloc,values);il.Emit(OpCodes.Ldc_I4,i);
                il.Emit(OpCodes.Ldarg,(short)(i+1));
                il.Emit(OpCodes.Ldobj,plain);
                if(plain.IsValueType)il.Emit(OpCodes.Box,plain);
                il.Emit(OpCodes.Stelem_Ref);
            }
            // Stack for Dispatch: id, instance, array and the __result reference; Dispatch's
            // return value is returned directly.
            il.Emit(OpCodes.Ldc_I4,id);il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldloc,values);il.Emit(OpCodes.Ldarg,
                (short)(pars.Length+1));
            il.Emit(OpCodes.Call,typeof(ContactResultBridge).GetMethod("Dispatch"));
            il.Emit(OpCodes.Ret);
            return type.CreateType().GetMethod("Before");
        }
        public static bool Dispatch(int id,object instance,object[] args,ref bool result)
        {
            Entry entry=entries[id];
            // The handler receives the original target as its MethodBase, not the emitted method.
            bool? custom=entry.Handler(instance,entry.Target,args);
            if(custom==null)return true;
            result=custom.Value;return false;
        }
    }
}
