/*
 * Spawns and retires game units by reflection on the assembly defining GoblinWorld.UnitType, using
 * the TeamSystem's m_winConditionUnits dictionary found through the active ECS World. Spawn clones
 * a blueprint, strips and fixes it, invokes its five-argument Spawn, wraps the Unit via
 * GoblinWorld.Get and removes it from that dictionary. Retire kills a unit through its health
 * handler, removes it again and calls DestroyUnit; a failed Spawn sends the half-made unit through
 * Retire.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UDebug = UnityEngine.Debug;

namespace MarvelPrototype.GreenGoblin {
/// Native lifecycle boundary for Mysterio decoys. The component Destroy fallback is deliberately only used if
/// the native unit cannot be cleanly unregistered; otherwise victory registries see a proper native lifecycle.
internal static class NativeUnits {
 const BindingFlags Flags=BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Static;
 static Type[] types;
 /// <summary>
 /// Cached after the first call; if some types fail to load, only the loadable ones are kept, so
 /// lookups by name still work.
 /// </summary>
 static Type[] GameTypes() {
  if(types!=null)return types;
  var assembly=GoblinWorld.UnitType.Assembly;
  try { types=assembly.GetTypes(); }
  catch(ReflectionTypeLoadException e) { types=e.Types.Where(t=>t!=null).ToArray(); }
  return types;
 }
 /// <summary>
 /// Tries World.Active first, then DefaultGameObjectInjectionWorld, and calls the first
 /// parameterless generic method with one of the three names; returns null if the type, world or
 /// method is missing.
 /// </summary>
 static object TeamSystem() {
  var t=GameTypes().FirstOrDefault(n=>n.Name=="TeamSystem");
  var worldType=R.Type("Unity.Entities.World");
  var world=R.Get(worldType,"Active")??R.Get(worldType,"DefaultGameObjectInjectionWorld");
  if(t==null||world==null)return null;
  var method=world.GetType().GetMethods(Flags).FirstOrDefault(m=>
    (m.Name=="GetOrCreateManager"||m.Name=="GetOrCreateSystem"||m.Name=="GetExistingSystem")
    &&m.IsGenericMethodDefinition&&m.GetParameters().Length==0);
  return method==null?null:method.MakeGenericMethod(t).Invoke(world,null);
 }
 static IDictionary Victory() { return R.Get(TeamSystem(),"m_winConditionUnits") as IDictionary; }
 /// <summary>
 /// All three must resolve; any exception yields false with a one-time warning. TeamSystem is
 /// looked up anew on each call.
 /// </summary>
 internal static bool Available() {
  try { return GoblinWorld.UnitType!=null&&R.Method(GoblinWorld.UnitType,"DestroyUnit",0)!=null&&Victory()!=null; }
  catch(Exception e){ GoblinPlugin.WarnOnce("native_units","Native unit lifecycle unavailable: "+e.GetBaseException().Message); return false; }
 }
 /// <summary>
 /// Returns null when the blueprint is not a live Unity Object or Available fails. On success copy
 /// holds the clone for the caller; on failure it is destroyed and nulled.
 /// </summary>
 internal static GUnit Spawn(object blueprint,Vector3 position,Vector3 facing,int team,float hp,out UnityEngine.Object copy) {
  copy=null; var source=blueprint as UnityEngine.Object; if(!source||!Available())return null;
  Component native=null;
  try {
   copy=UnityEngine.Object.Instantiate(source);
   copy.name="Marvel_Mysterio_Decoy";
   // The clone loses its child spawns and props, and its size randomness is pinned to 1.
   R.Set(copy,"objectsToSpawnAsChildren",new GameObject[0]);
   R.Set(copy,"health",hp);
   R.Set(copy,"m_props",new GameObject[0]);
   R.Set(copy,"minSizeRandom",1f);R.Set(copy,"maxSizeRandom",1f);
   var spawn=((object)copy).GetType().GetMethods(Flags).FirstOrDefault(m=>m.Name=="Spawn"&&m.GetParameters().Length==5&&m.GetParameters()[0].ParameterType==typeof(Vector3))
     ?? throw new MissingMethodException("UnitBlueprint.Spawn(Vector3,Quaternion,Team,float,UnitPoolInfo?)");
   // The int team is converted to whatever enum type the third parameter has, keeping its numeric
   // value.
   object teamValue=Enum.ToObject(spawn.GetParameters()[2].ParameterType,team);
   // A facing with squared length 0.01 or less, such as a zero vector, falls back to
   // Vector3.forward.
   object result=spawn.Invoke(copy,new object[]{position,Quaternion.LookRotation(facing.sqrMagnitude>0.01f?facing:Vector3.forward),teamValue,1f,null});
   // The result may be a collection or a single object; the first GameObject or Component carrying
   // a Unit wins.
   var many=result as System.Collections.IEnumerable;
   if(many!=null)foreach(var item in many) {
    var go=item as GameObject; var comp=item as Component; native=go?go.GetComponent(GoblinWorld.UnitType):comp?comp.GetComponent(GoblinWorld.UnitType):null; if(native)break;
   }
   if(!native) {
    var go=result as GameObject; var comp=result as Component; native=go?go.GetComponent(GoblinWorld.UnitType):comp?comp.GetComponent(GoblinWorld.UnitType):null;
   }
   if(!native)throw new System.InvalidOperationException("native spawn returned no Unit");
   var unit=GoblinWorld.Get(native);if(unit==null)throw new System.InvalidOperationException("spawned unit has no DataHandler");
   // Throws if the registry is missing, which sends the new unit through Retire in the catch.
   RemoveVictory(native);
   return unit;
  } catch(Exception e) {
   if(native)Retire(native);
   if(copy)UnityEngine.Object.Destroy(copy); copy=null;
   GoblinPlugin.WarnOnce("decoy_spawn","Mysterio decoy spawn failed: "+e.GetBaseException());
   return null;
  }
 }
 /// <summary>
 /// Removes every occurrence of the unit from each list value; values that are not IList are
 /// skipped.
 /// </summary>
 internal static void RemoveVictory(Component unit) {
  var victory=Victory(); if(victory==null)throw new System.InvalidOperationException("native victory registry unavailable");
  foreach(var value in victory.Values) {
   var list=value as System.Collections.IList;
   if(list!=null)while(list.Contains(unit))list.Remove(unit);
  }
 }
 /// <summary>
 /// IDs of units being retired; a nested Retire for the same unit, such as one from Die, returns at
 /// once until the finally clears it.
 /// </summary>
 static readonly HashSet<int> retiring=new HashSet<int>();
 internal static void Retire(Component native) {
  if(!native)return;
  int id=native.GetInstanceID(); if(!retiring.Add(id))return;
  try {
   try {
    var data=R.Get(native,"data");
    object health=R.Get(data,"healthHandler");
    // Only an active, still living unit with a health handler is killed, so an already dead one is
    // not killed twice.
    if(native.gameObject.activeInHierarchy&&health!=null&&!R.Get<bool>(native,"dead",false)&&!R.Get<bool>(data,"Dead",false)) {
     var methods=health.GetType().GetMethods(Flags).Where(m=>m.Name=="Die"&&!m.IsStatic).ToArray();
     var die=methods.FirstOrDefault(m=>m.GetParameters().Length==1&&m.GetParameters()[0].ParameterType==GoblinWorld.UnitType)
          ?? methods.FirstOrDefault(m=>m.GetParameters().Length==0) ?? methods.FirstOrDefault();
     if(die!=null) {
      // Health is zeroed first; the argument is true for a bool parameter and null otherwise,
      // including the Unit overload.
      R.Set(health,"currentHealth",0f);var parameters=die.GetParameters();die.Invoke(health,parameters.Length==0?new object[0]:new object[]{parameters[0].ParameterType==typeof(bool)?(object)true:null});
     }
    }
   } catch(Exception e){ GoblinPlugin.WarnOnce("decoy_die","Decoy native Die failed (victory removal and DestroyUnit still run): "+e.GetBaseException().Message); }
   // Each stage has its own catch, so a failed Die or removal still lets the destroy step run.
   try { RemoveVictory(native); } catch(Exception e){ GoblinPlugin.WarnOnce("decoy_victory","Decoy victory removal failed: "+e.GetBaseException().Message); }
   if(native&&native.gameObject) {
    var destroy=R.Method(native.GetType(),"DestroyUnit",0);
    // Uses the unit's own DestroyUnit when present and falls back to destroying the GameObject,
    // also when DestroyUnit throws.
    try { if(destroy!=null)destroy.Invoke(native,null); else UnityEngine.Object.Destroy(native.gameObject); }
    catch { if(native)UnityEngine.Object.Destroy(native.gameObject); }
   }
  } finally { retiring.Remove(id); }
 }
}
}
