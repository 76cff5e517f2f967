/*
 * Holds the numeric combat tuning for the Iron Spider as constants and pure helper functions. It
 * also binds Harmony patches to a unit's health object, so that death and damage calls can be
 * handed to the owning controller. Initialize must supply the Harmony instance before Bind does
 * anything. Bind patches the Die overloads, the Dead setter and the damage methods once each. A
 * static map from both the health and data objects to their controller routes each patched call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace MarvelPrototype{
internal static class IronCombatRules{
 internal const float ArmSize=2,ArmReach=4.25f,TipRadius=.12f,FinalDamage=420,FinalWindup=.04f,FinalStrikeEnd=.24f,FinalCycle=.34f,FinalStrikeSpeed=56,FinalTravelSpeed=8.2f,FinalSpeedCap=11,StepSeconds=.18f,WebInterval=1.15f,WebGlobal=.7f;
 internal static float Reach(float scale){return ArmReach*scale;}
 internal static bool WebDue(float now,float next,bool busy,bool pending){return !busy&&!pending&&now>=next;}
 internal static bool Chase(bool live,bool grounded,bool clear){return live&&grounded&&clear;}
 /// <summary>
 /// No supports or no distance gives 0; one support gives 6.2; two or more give FinalTravelSpeed
 /// (8.2).
 /// </summary>
 internal static float ForwardSpeed(float distance,float scale,int supports){
  if(supports<=0||distance<=0)return 0;
  if(supports!=1)return FinalTravelSpeed;
  return 6.2f;
 }
 /// <summary>
 /// Mass is floored at 0 and vertical clamped to 0..40, then split across supports: mass 10,
 /// vertical 50, 2 supports gives 10·40/2 = 200.
 /// </summary>
 internal static float ContactForce(float mass,float vertical,int supports){return supports>0?Math.Max(0,mass)*Math.Max(0,Math.Min(40,vertical))/supports:0;}
 /// <summary>
 /// speed·0.18 + 0.45·scale, capped at 0.45·reach and floored at 0.35·scale: speed 5, scale 1 and
 /// reach 4.25 give 1.35, within the 0.35..1.9125 range.
 /// </summary>
 internal static float Lead(float speed,float reach,float scale){return Math.Max(.35f*scale,Math.Min(reach*.45f,Math.Max(0,speed)*StepSeconds+.45f*scale));}
}

internal static class IronDeathHooks{
 static HarmonyLib.Harmony harmony;
 /// <summary>
 /// Keeps each method from being patched twice across repeated binds.
 /// </summary>
 static readonly HashSet<MethodBase> patched=new HashSet<MethodBase>();
 static readonly Dictionary<object,IronSpiderController> owners=new Dictionary<object,IronSpiderController>();
 internal static void Initialize(HarmonyLib.Harmony h){harmony=h;}
 internal static MethodInfo NativeDeath(object health){
  var methods=health.GetType().GetMethods(BindingFlags.Public|BindingFlags.Instance|BindingFlags.NonPublic).Where(m=>m.Name=="Die").ToArray();
  // Preference order: Die taking the unit type, then parameterless Die, then Die(bool); null if
  // none exist.
  return methods.FirstOrDefault(m=>m.GetParameters().Length==1&&m.GetParameters()[0].ParameterType==World.UnitType)??
   methods.FirstOrDefault(m=>m.GetParameters().Length==0)??methods.FirstOrDefault(m=>m.GetParameters().Length==1&&m.GetParameters()[0].ParameterType==typeof(bool));
 }
 /// <summary>
 /// Returns false without a Harmony instance, a health or data object, or an invocable Die.
 /// </summary>
 internal static bool Bind(IronSpiderController owner,object health,object data){
  if(harmony==null||health==null||data==null)return false;
  var die=health.GetType().GetMethods(BindingFlags.Public|BindingFlags.Instance|BindingFlags.NonPublic).Where(m=>m.Name=="Die"&&(m.ReturnType==typeof(bool)||m.ReturnType==typeof(void))).ToArray();
  if(die.Length==0||NativeDeath(health)==null){Launcher.WarnOnce("iron_death","Iron Spider disabled: invocable native HealthHandler.Die entry was not found.");return false;}
  foreach(var method in die)Patch(method,"BeforeDeath",true);
  var deadSetter=data.GetType().GetProperty("Dead",BindingFlags.Public|BindingFlags.Instance|BindingFlags.NonPublic)?.GetSetMethod(true);
  if(deadSetter!=null&&!patched.Contains(deadSetter)){
   // The Dead setter is patched with a replacement that DecisionBridge.Create builds around
   // BeforeDeadFlag.
   var replacement=DecisionBridge.Create(deadSetter,BeforeDeadFlag);harmony.Patch(deadSetter,new HarmonyLib.HarmonyMethod(replacement){priority=1000});patched.Add(deadSetter);
  }
  foreach(var method in health.GetType().GetMethods(BindingFlags.Public|BindingFlags.Instance|BindingFlags.NonPublic).Where(m=>m.Name=="TakeDamage"||m.Name=="DoDamage"))
   if(method.DeclaringType!=typeof(object))Patch(method,"AfterDamage",false);
  owners[health]=owner;owners[data]=owner;
  Launcher.LogInfo("Iron Spider native death protection bound: "+health.GetType().FullName+", Die overloads="+die.Length+", Data.Dead guard="+(deadSetter!=null));
  return true;
 }
 static void Patch(MethodInfo method,string name,bool prefix){
  if(patched.Contains(method))return;
  var patch=new HarmonyLib.HarmonyMethod(typeof(IronDeathHooks).GetMethod(name,BindingFlags.Static|BindingFlags.NonPublic)){priority=1000};
  harmony.Patch(method,prefix?patch:null,prefix?null:patch);patched.Add(method);
 }
 /// <summary>
 /// A Harmony prefix returning false skips the original; death is blocked only when a live owner is
 /// mapped and InterceptDeath returns true.
 /// </summary>
 static bool BeforeDeath(object __instance){IronSpiderController owner;return !owners.TryGetValue(__instance,out owner)||!owner||!owner.InterceptDeath();}
 static bool BeforeDeadFlag(object instance,MethodBase method,object[] arguments){
  // Only setting Dead to true is considered; false or malformed arguments pass through.
  if(arguments.Length==0||!(arguments[0] is bool)||!(bool)arguments[0])return true;
  IronSpiderController owner;return !owners.TryGetValue(instance,out owner)||!owner||!owner.InterceptDeath();
 }
 static void AfterDamage(object __instance){IronSpiderController owner;if(owners.TryGetValue(__instance,out owner)&&owner)owner.HealthChanged();}
 /// <summary>
 /// Only the mapping is removed; the patches remain and pass calls through once no owner is found.
 /// </summary>
 internal static void Unbind(IronSpiderController owner){foreach(var key in owners.Where(p=>p.Value==owner).Select(p=>p.Key).ToArray())owners.Remove(key);}
 /// <summary>
 /// After Clear, Bind returns false until Initialize runs again.
 /// </summary>
 internal static void Clear(){owners.Clear();patched.Clear();harmony=null;}
}}
