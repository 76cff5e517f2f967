/*
 * Builds, at runtime, a static method named Before for any target method. Its first parameter is
 * an object instance, followed by every target parameter taken by reference. When called, it packs
 * the arguments into an object array and sends them to the registered handler through Dispatch. It
 * then copies the array back into the parameters, so changes the handler makes to the array reach
 * the caller.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
namespace MarvelPrototype {
 public static class ArgumentBridge {
  sealed class Entry{public MethodInfo Target;public Action<object,MethodBase,object[]> Handler;}
  static readonly List<Entry> Entries=new List<Entry>();static ModuleBuilder module;
  public static MethodInfo Create(MethodInfo target,Action<object,MethodBase,object[]> handler){
   if(module==null)module=AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("MarvelPrototype.StatusBridges"),AssemblyBuilderAccess.Run).DefineDynamicModule("StatusBridges");
   // The id is the entry's list index and is embedded in the emitted code. Entries are never
   // removed, so each id stays valid.
   int id=Entries.Count;Entries.Add(new Entry{Target=target,Handler=handler});
   var parameters=target.GetParameters();var types=new Type[parameters.Length+1];types[0]=typeof(object);
   // Every parameter becomes by-ref, keeping types that already are, so the write-back below can
   // store into it.
   for(int i=0;i<parameters.Length;i++)types[i+1]=parameters[i].ParameterType.IsByRef?parameters[i].ParameterType:parameters[i].ParameterType.MakeByRefType();
   var type=module.DefineType("Prefix"+id,TypeAttributes.Public|TypeAttributes.Abstract|TypeAttributes.Sealed);
   var method=type.DefineMethod("Before",MethodAttributes.Public|MethodAttributes.Static,typeof(void),types);
   method.DefineParameter(1,ParameterAttributes.None,"__instance");
   for(int i=0;i<parameters.Length;i++)method.DefineParameter(i+2,ParameterAttributes.None,parameters[i].Name);
   var il=method.GetILGenerator();var boxed=il.DeclareLocal(typeof(object[]));
   il.Emit(OpCodes.Ldc_I4,parameters.Length);il.Emit(OpCodes.Newarr,typeof(object));il.Emit(OpCodes.Stloc,boxed);
   // Argument slot i+1 holds target parameter i, because slot 0 is the instance. Ldobj reads
   // through the reference, and value types are boxed.
   for(int i=0;i<parameters.Length;i++){var t=types[i+1].GetElementType();il.Emit(OpCodes.Ldloc,boxed);il.Emit(OpCodes.Ldc_I4,i);il.Emit(OpCodes.Ldarg,(short)(i+1));il.Emit(OpCodes.Ldobj,t);if(t.IsValueType)il.Emit(OpCodes.Box,t);il.Emit(OpCodes.Stelem_Ref);}
   il.Emit(OpCodes.Ldc_I4,id);il.Emit(OpCodes.Ldarg_0);il.Emit(OpCodes.Ldloc,boxed);il.Emit(OpCodes.Call,typeof(ArgumentBridge).GetMethod("Dispatch"));
   // Each element is cast or unboxed back to its parameter type and stored through the reference.
   // A handler that puts a value of another type, or null for a value type, into the array causes
   // an exception here.
   for(int i=0;i<parameters.Length;i++){var t=types[i+1].GetElementType();il.Emit(OpCodes.Ldarg,(short)(i+1));il.Emit(OpCodes.Ldloc,boxed);il.Emit(OpCodes.Ldc_I4,i);il.Emit(OpCodes.Ldelem_Ref);il.Emit(t.IsValueType?OpCodes.Unbox_Any:OpCodes.Castclass,t);il.Emit(OpCodes.Stobj,t);}
   il.Emit(OpCodes.Ret);return type.CreateType().GetMethod("Before");
  }
  /// <summary>
  /// Runs the handler with the original target method and the shared array.
  /// </summary>
  public static void Dispatch(int id,object instance,object[] args){var e=Entries[id];e.Handler(instance,e.Target,args);}
 }
}
