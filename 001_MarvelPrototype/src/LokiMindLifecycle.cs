/*
 * Extends Loki's powers onto native game units through reflection and Harmony. A prefix on the
 * game's HealthHandler.TakeDamage scales hits on Loki illusions from enemy Thor or Black Widow
 * units. LokiMindControlled moves an enemy to Loki's team through a team lease, tints its eye
 * renderers, and undoes both when control ends. LokiNativeUnits spawns summons by calling the
 * native blueprint Spawn on a configured copy, tags them with LokiSummonedUnit, and takes
 * illusions out of the TeamSystem's victory membership. A failure undoes the budget, unit and copy
 * already taken.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MarvelPrototype {
internal static class LokiDamageHooks {
 /// <summary>
 /// The type is looked up by name first, then by scanning the game assembly. The patched overload
 /// is the TakeDamage with four parameters.
 /// </summary>
 internal static void Install(Harmony harmony){var type=R.Type("HealthHandler")??LokiNativeUnits.GameTypes().FirstOrDefault(t=>t.Name=="HealthHandler");var m=R.Method(type,"TakeDamage",4);
  if(m==null){Launcher.WarnOnce("loki_damage_hook","Loki illusion recognition adapter unavailable; native damage remains unchanged.");return;}
  harmony.Patch(m,new HarmonyMethod(ArgumentBridge.Create(m,Damage)));}
 /// <summary>
 /// Only damage to a Loki illusion from a known unit on another team is touched; args[2] is read as
 /// the damage source.
 /// </summary>
 static void Damage(object instance,MethodBase method,object[] args){var component=instance as Component;if(!component)return;var target=World.Get(component);if(target==null)return;var illusion=target.Unit.GetComponent<LokiSummonedUnit>();if(!illusion||!illusion.IsLokiIllusion)return;var source=args.Length>2?World.Get(args[2] as Component):null;if(source==null||source.Team==target.Team)return;
  var thor=source.Unit.GetComponent<ThorController>();var hawkeye=source.Unit.GetComponent<BlackWidowCombatAI>();
  // The first argument, when a float, is multiplied by 1.4 for a Thor source and by 1.25
  // otherwise, e.g. 50 becomes 70 or 62.5.
  if((thor||hawkeye)&&args[0] is float)args[0]=(float)args[0]*(thor?1.4f:1.25f);
 }
}

public sealed class LokiMindControlled:MonoBehaviour{
 internal UnitRef Self;internal LokiController Owner;internal LokiNativeTeamLease Lease;internal float End;bool released;float nextGlow;readonly Dictionary<Renderer,MaterialPropertyBlock> eyes=new Dictionary<Renderer,MaterialPropertyBlock>();
 /// <summary>
 /// Control is refused when the target is an ally, already controlled or a Loki summon. It is also
 /// refused when the staff is not touching the target, when the control time is not positive, or
 /// when the owner already holds two controlled units.
 /// </summary>
 internal static bool StartControl(LokiController owner,UnitRef target){if(!owner||!owner.Self.Alive||!owner.Staff||!owner.Staff.Touch(target)||target==null||!target.Alive||target.Team==owner.Self.Team||target.Unit.GetComponent<LokiMindControlled>()||target.Unit.GetComponent<LokiSummonedUnit>())return false;float time=Resistance(owner.Self,target);if(time<=0)return false;if(UnityEngine.Object.FindObjectsOfType<LokiMindControlled>().Count(c=>c&&c.Owner==owner)>=2)return false;
  LokiNativeTeamLease lease=null;
  // If the lease refuses the team change, nothing has been added yet. Any later exception restores
  // the lease before giving up.
  try{lease=new LokiNativeTeamLease(target);if(!lease.Change(owner.Self.Team))return false;var control=target.Unit.gameObject.AddComponent<LokiMindControlled>();control.Self=target;control.Owner=owner;control.Lease=lease;control.End=Time.time+time;control.MakeEyes();LokiEffects.Burst(target.Head?target.Head.position:target.Position,.6f,LokiEffects.Blue,.3f);Launcher.LogInfo("LOKI_MIND_CONTROLLED unit="+target.Id+", originalTeam="+lease.OriginalTeam+", seconds="+time+", originalState="+lease.OriginalState);return true;}
  catch(Exception e){if(lease!=null)lease.Restore();Launcher.WarnOnce("loki_mind","Mind Control refused and restored: "+e);return false;}
 }
 /// <summary>
 /// Elite means a transformed or transforming Hulk, a stopped, Buster or deploying Iron Man, any
 /// Thor, a blocking Iron Spider, or a web-held unit.
 /// </summary>
 internal static float Resistance(UnitRef owner,UnitRef target){var hulk=target.Unit.GetComponent<HulkController>();var iron=target.Unit.GetComponent<IronManController>();var thor=target.Unit.GetComponent<ThorController>();var spider=target.Unit.GetComponent<IronSpiderController>();var web=target.Unit.GetComponent<WebStatus>();bool elite=hulk&&(hulk.Clock.Hulk||hulk.Clock.Transforming)||iron&&(iron.Stopped||iron.Clock.Buster||iron.Clock.Deploying)||thor||spider&&spider.BlockNormal||web&&web.Held;
  // Mass is passed as target over owner, with the owner floored at 1, so 200 against 100 gives 2.
  return LokiRules.ControlTime(HulkCombat.Mass(target)/Mathf.Max(1,HulkCombat.Mass(owner)),target.Health,target.Unit.GetComponent<MarvelCharacter>()!=null,target.Unit.GetComponent<BlackWidowCombatAI>()!=null,elite);}
 /// <summary>
 /// Each renderer whose name contains eye, inactive ones included, keeps its original property
 /// block for Restore. It then gets a blue colour and doubled blue emission.
 /// </summary>
 void MakeEyes(){foreach(var r in Self.Unit.GetComponentsInChildren<Renderer>(true).Where(r=>r&&r.name.ToLowerInvariant().Contains("eye"))){var original=new MaterialPropertyBlock();r.GetPropertyBlock(original);eyes[r]=original;var p=new MaterialPropertyBlock();r.GetPropertyBlock(p);p.SetColor("_Color",LokiEffects.Blue);p.SetColor("_EmissionColor",LokiEffects.Blue*2f);r.SetPropertyBlock(p);}}
 /// <summary>
 /// The component is destroyed only after Restore succeeds; a failed lease restore leaves it in
 /// place to retry next frame. While control lasts, a blue arc flickers at the head every 0.45 s.
 /// </summary>
 void Update(){if(released)return;if(!World.InBattle||Self==null||!Self.Alive||!Owner||!Owner.Self.Alive||Time.time>=End){if(Restore())Destroy(this);return;}if(Time.time>=nextGlow){nextGlow=Time.time+.45f;var head=Self.Head?Self.Head.position:Self.Position;LokiEffects.Arc(head+Vector3.left*.06f,head+Vector3.up*.16f,LokiEffects.Blue,.12f,.015f);}}
 /// <summary>
 /// released is set only after the lease is restored, so repeated calls are harmless and a failure
 /// can be retried.
 /// </summary>
 internal bool Restore(){if(released)return true;if(Lease!=null&&!Lease.Restore())return false;released=true;Lease=null;foreach(var pair in eyes)if(pair.Key)pair.Key.SetPropertyBlock(pair.Value);eyes.Clear();return true;}
 void OnDisable()=>Restore(); void OnDestroy()=>Restore();
}

internal static class LokiNativeUnits {
 internal static object Blueprint,SoldierBlueprint;internal static int Global;const BindingFlags Flags=BindingFlags.Instance|BindingFlags.Static|BindingFlags.Public|BindingFlags.NonPublic;
 /// <summary>
 /// Returns null before creating anything unless lifecycle hooks exist, the owner is a live
 /// non-summon Loki in battle, the position is finite, and the budget grants this kind. Global
 /// counts registered summons.
 /// </summary>
 internal static UnitRef Spawn(object blueprint,Vector3 position,Vector3 facing,int team,float scale,LokiController owner,LokiSummonKind kind,float hp){var asset=blueprint as UnityEngine.Object;if(!LokiBattleLifecycle.Available()){Launcher.WarnOnce("loki_lifecycle_required","Loki summon refused: native DestroyUnit + TeamSystem victory registry are unavailable; no orphan combat unit is registered.");return null;}if(!asset||owner==null||!owner.Self.Alive||owner.Self.Unit.GetComponent<LokiSummonedUnit>()||!World.InBattle||!HulkCombat.Finite(position)||!owner.Budget.Acquire(kind,Global,false))return null;UnityEngine.Object instance=null;Component component=null;
  try{
   instance=UnityEngine.Object.Instantiate(asset);instance.name="Marvel_Loki_Finite_"+kind.ToString();
   // The blueprint copy spawns no children and gets the requested health and a fixed size. Its
   // damage is scaled to 0.35 for enemy copies and 0.28 for illusions.
   R.Set(instance,"objectsToSpawnAsChildren",new GameObject[0]);R.Set(instance,"health",hp);R.Set(instance,"damageMultiplier",kind==LokiSummonKind.EnemyCopy?.35f:kind==LokiSummonKind.Illusion?.28f:1f);R.Set(instance,"minSizeRandom",1f);R.Set(instance,"maxSizeRandom",1f);
   var spawn=instance.GetType().GetMethods(Flags).FirstOrDefault(m=>m.Name=="Spawn"&&m.GetParameters().Length==5&&m.GetParameters()[0].ParameterType==typeof(Vector3));if(spawn==null)throw new MissingMethodException("Native UnitBlueprint.Spawn(Vector3,Quaternion,Team,float,UnitPoolInfo?)");
   // team is converted to the Spawn method's own enum parameter type.
   object nativeTeam=Enum.ToObject(spawn.GetParameters()[2].ParameterType,team);
   // Facing falls back to forward when near zero, and scale is clamped to 0.4–3.5.
   var result=spawn.Invoke(instance,new object[]{position,Quaternion.LookRotation(facing.sqrMagnitude>.01f?facing:Vector3.forward),nativeTeam,Mathf.Clamp(scale,.4f,3.5f),null});
   // Spawn may return a collection or a single object; the first item carrying the Unit type wins.
   if(result is System.Collections.IEnumerable many){foreach(var item in many){component=item is GameObject g?g.GetComponent(World.UnitType):item is Component c?c.GetComponent(World.UnitType):null;if(component)break;}}
   if(!component)component=result is GameObject go?go.GetComponent(World.UnitType):result is Component rc?rc.GetComponent(World.UnitType):null;
   if(!component)throw new InvalidOperationException("Native spawn returned no Unit");
   // Enemy copies count as illusions too.
   var rtl=component.gameObject.AddComponent<LokiSummonedUnit>();rtl.Owner=owner;rtl.OwnerLokiId=owner.Self.Id;rtl.Kind=kind;rtl.Blueprint=instance;rtl.End=Time.time+LokiRules.Life(kind);rtl.IsLokiIllusion=kind==LokiSummonKind.Illusion||kind==LokiSummonKind.EnemyCopy;rtl.Registered=true;Global++;LokiSummonRegistry.Add(rtl);
   // Illusions have their spawning, conditional-event and dodge behaviours disabled.
   foreach(var behaviour in component.GetComponentsInChildren<Behaviour>(true))if(behaviour&&rtl.IsLokiIllusion&&(behaviour.GetType().Name=="ConditionalEvent"||behaviour.GetType().Name=="UnitSpawner"||behaviour.GetType().Name=="SpawnObject"||behaviour.GetType().Name=="ProjectileDodgeMove"))behaviour.enabled=false;
   // Illusions leave victory membership; if that throws, the catch cancels the summon.
   var unit=World.Get(component);if(unit==null)throw new InvalidOperationException("Spawned Unit has no native DataHandler");rtl.Self=unit;if(owner==null||!owner.Self.Alive){rtl.Cancel();return null;}if(rtl.IsLokiIllusion)RemoveVictoryMember(unit);return unit;
  }catch(Exception e){if(component){var rtl=component.GetComponent<LokiSummonedUnit>();if(rtl)rtl.Cancel();else{owner.Budget.Release(kind);LokiBattleLifecycle.Retire(component,true);if(instance)UnityEngine.Object.Destroy(instance);}}else{if(instance)UnityEngine.Object.Destroy(instance);owner.Budget.Release(kind);}Launcher.WarnOnce("loki_spawn_"+kind.ToString(),"Loki native spawn failed: "+e);return null;}
 }
 /// <summary>
 /// A partial type load still yields the types that did load.
 /// </summary>
 internal static System.Type[] GameTypes(){var assembly=World.UnitType.Assembly;try{return assembly.GetTypes();}catch(ReflectionTypeLoadException e){return e.Types.Where(t=>t!=null).ToArray();}}
 /// <summary>
 /// Finds the TeamSystem type and the active or default ECS world. It then invokes whichever
 /// parameterless generic manager or system getter exists, and returns null if any piece is
 /// missing.
 /// </summary>
 internal static object TeamSystem(){var system=GameTypes().FirstOrDefault(t=>t.Name=="TeamSystem");var worldType=R.Type("Unity.Entities.World");var world=R.Get(worldType,"Active")??R.Get(worldType,"DefaultGameObjectInjectionWorld");if(system==null||world==null)return null;var method=world.GetType().GetMethods(Flags).FirstOrDefault(m=>(m.Name=="GetOrCreateManager"||m.Name=="GetOrCreateSystem"||m.Name=="GetExistingSystem")&&m.IsGenericMethodDefinition&&m.GetParameters().Length==0);return method==null?null:method.MakeGenericMethod(system).Invoke(world,null);}
 /// <summary>
 /// Throws instead of returning false, so Spawn's catch cancels the illusion.
 /// </summary>
 internal static void RemoveVictoryMember(UnitRef unit){var members=R.Get(TeamSystem(),"m_winConditionUnits") as IDictionary;if(members==null)throw new InvalidOperationException("Native victory membership unavailable; illusion spawn canceled");LokiVictoryMembership.Remove(members,unit.Unit);}
 internal static void MoveVictoryMember(UnitRef unit,int team){var members=R.Get(TeamSystem(),"m_winConditionUnits") as IDictionary;if(members==null||!LokiVictoryMembership.Move(members,unit.Unit,team))throw new InvalidOperationException("Native victory membership cannot move to destination team");}
 internal static void DestroyUnit(UnitRef unit){if(unit!=null&&unit.Unit)LokiBattleLifecycle.Retire(unit.Unit,false);}
}
}
