/*
 * Rewrites the arguments of three AI-control methods on the game's unit API type according to a
 * unit's web status, and adds an after-call hook on the attack-target setter. Install caches each
 * method's parameter-name-to-index map before patching it, and Prefix uses that map to find
 * arguments by name. Prefix applies the status rules first and then hands the same argument array
 * to the throne guard filter. Postfix puts a blind unit's remembered rig back after a new target
 * is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
namespace MarvelPrototype{
using Vec=UnityEngine.Vector3;
 internal static class StatusHooks{
  /// <summary>
  /// Maps each patched method's parameter names to their positions in __args; entries are added in
  /// Install before the method is patched.
  /// </summary>
  static readonly Dictionary<MethodBase,Dictionary<string,int>> Parameters=new Dictionary<MethodBase,Dictionary<string,int>>();
  /// <summary>
  /// Counts the methods actually patched; a missing method is warned about once and skipped, so
  /// this can end below three.
  /// </summary>
  public static int Installed{get;private set;}
  public static void Install(Harmony harmony){
   foreach(var name in new[]{"SetAttackTarget","SetLookDirection","SetMovementSpeed"}){
    var m=R.Method(World.ApiType,name);
    if(m==null){Launcher.WarnOnce("hook_"+name,"TABS API missing "+name+". Status integration is incomplete.");continue;}
    Parameters[m]=m.GetParameters().Select((p,i)=>new{p.Name,i}).ToDictionary(p=>p.Name,p=>p.i);
    var bridge=ArgumentBridge.Create(m,Prefix);
    // Only SetAttackTarget also gets Postfix; the other two methods are patched with a prefix
    // alone.
    harmony.Patch(m,new HarmonyMethod(bridge),name=="SetAttackTarget"?new HarmonyMethod(typeof(StatusHooks).GetMethod(nameof(Postfix),BindingFlags.Static|BindingFlags.NonPublic)):null);Installed++;}}
  static void Prefix(object __instance,MethodBase __originalMethod,object[] __args){StatusPrefix(__instance,__originalMethod,__args);MaestroThroneGuard.FilterTarget(__instance,__originalMethod,__args);}
  static void StatusPrefix(object __instance,MethodBase __originalMethod,object[] __args){
   // Arguments stay unchanged for non-components, units without WebStatus, a status with no unit,
   // or calls outside battle.
   var c=__instance as Component;if(!c)return;var status=c.GetComponent<WebStatus>();if(!status||status.Unit==null||!World.InBattle)return;
   var p=Parameters[__originalMethod];int i;
   var ironSpider=c.GetComponent<IronSpiderController>();
   // When Iron Spider blocks normal control, that overrides every status: speed becomes zero,
   // sight and attack are forced off, and the later rules are skipped.
   if(ironSpider&&ironSpider.BlockNormal){
    if(p.TryGetValue("movementSpeed",out i))__args[i]=0f;
    if(p.TryGetValue("canSeeTarget",out i))__args[i]=false;
    if(p.TryGetValue("startAttack",out i))__args[i]=false;
    return;
   }
   if(__originalMethod.Name=="SetMovementSpeed"){
    if(p.TryGetValue("movementSpeed",out i)){
     // Example: a requested speed of 4 with a SpeedFactor of 0.5 becomes 2, unless one of the
     // checks below sets it to zero.
     float speed=(float)__args[i]*status.SpeedFactor;
     var special=c.GetComponent<SpiderAbilityControl>();
     if(special&&special.SuppressAI)speed=0f;
     var brain=c.GetComponent<SpiderBrain>();
     if(brain&&brain.RangedMode)speed=0f;
     // A blind unit stops once it is within 0.45 units horizontally of the last known position;
     // comparing squared lengths avoids a square root.
     if(status.Blind&&UnitRef.Flat(status.LastKnown-status.Unit.Position).sqrMagnitude<.45f*.45f)speed=0f;
     __args[i]=speed;
    }
   }else if(__originalMethod.Name=="SetLookDirection"){
    if(status.Blind&&p.TryGetValue("localDirection",out i))__args[i]=status.MemoryDirection;
   }else{
    var special=c.GetComponent<SpiderAbilityControl>();
    // Shock, being held or ability suppression clears sight and attack and returns before the
    // blind-memory rules run.
    if(status.Shock||status.Held||special&&special.SuppressAI){
     if(p.TryGetValue("canSeeTarget",out i))__args[i]=false;if(p.TryGetValue("startAttack",out i))__args[i]=false;return;}
    if(!status.Blind||!status.MemoryRig)return;
    if(p.TryGetValue("targetPos",out i))__args[i]=R.VectorLike(__originalMethod.GetParameters()[i].ParameterType,status.LastKnown);
    if(p.TryGetValue("mainRig",out i))__args[i]=status.MemoryRig;
    if(p.TryGetValue("unitData",out i)&&status.RememberedTarget!=null&&status.RememberedTarget.Alive)__args[i]=status.RememberedTarget.Data;
    if(p.TryGetValue("canSeeTarget",out i))__args[i]=true;
    if(p.TryGetValue("targetData",out i)){
     var data=__args[i];float distance=Vector3.Distance(status.Unit.Position,status.LastKnown);R.Set(data,"DistanceToTarget",distance);
     var old=R.Get(data,"TargetInAttackRange");
     // Range starts at 2.2 times scale and is raised by Mathf.Max to each weapon slot's maxRange.
     // Example: scale 1 and a right weapon reaching 5 give 5, so a remembered target 4 away counts
     // as in range. The 1 or 0 result is converted to the type of the existing flag.
     if(old!=null){float range=2.2f*status.Unit.Scale;var weapons=R.Get(status.Unit.Data,"weaponHandler");foreach(var slot in new[]{"rightWeapon","leftWeapon"}){range=Mathf.Max(range,R.Get<float>(R.Get(weapons,slot),"maxRange",range));}R.Set(data,"TargetInAttackRange",Convert.ChangeType(distance<=range?1:0,old.GetType()));}
     __args[i]=data;}}}
  static void Postfix(object __instance){var c=__instance as Component;if(!c)return;var status=c.GetComponent<WebStatus>();if(status&&status.Blind&&status.MemoryRig)R.Set(status.Unit.Data,"targetMainRig",status.MemoryRig);MaestroThroneGuard.AfterTarget(__instance);}
 }
}
