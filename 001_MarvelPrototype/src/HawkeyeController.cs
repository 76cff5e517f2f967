/*
 * Runs a computer-controlled archer unit in battle. Update makes a decision about every 0.06 s. It
 * picks a target and puts the shared HawkeyeCombatClock into one timed state: grapple retreat,
 * melee, dodge, reposition or a ranged shot. FixedUpdate then carries out that state with physics
 * forces on the hands and body. Finish resets the clock and drops any grapple, melee move or
 * nocked arrow. HawkeyeEffects spawns short-lived visuals, and HawkeyeSightHooks patches the
 * game's attack-target call so units in battle cannot see or start attacks through smoke clouds.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;
namespace MarvelPrototype;

[DefaultExecutionOrder(25)]
public sealed class HawkeyeController : MonoBehaviour{
 internal UnitRef Self,Target;internal HawkeyeVisual Visual;internal HawkeyeArrowSystem Arrows;internal HawkeyeMeleeSystem Melee;
 /// <summary>
 /// think is the next decision time, shootAt the arrow release time and actionAt the start of the
 /// draw. travel is the direction used by the Dodging and Reposition states. locked records whether
 /// ability control is currently held.
 /// </summary>
 private SpiderAbilityControl control;private bool locked;private float think,shootAt,nextMelee,nextDodge,nextGrapple,actionAt;private int meleeStyle;private Vector3 travel;internal readonly HawkeyeCombatClock Clock=new();private readonly CaptainCombatAwareness awareness=new();private HawkeyeArrowKind selected;private HawkeyeGrapple grapple;
 /// <summary>
 /// Free requires an idle clock and no team interaction. Facing is the flattened direction to a
 /// living target, else the unit's forward, else world forward.
 /// </summary>
 internal bool Interacting;internal bool Free=>Self!=null&&Self.Alive&&Self.Active&&!Interacting&&Clock.State==HawkeyeState.Idle;internal Vector3 Facing=>Target!=null&&Target.Alive?UnitRef.Flat(Target.Position-Self.Position).normalized:(Self==null?Vector3.forward:Self.Forward);
 /// <summary>
 /// The right weapon's range of 48 matches the ranged cutoff in Update, and collision damage is
 /// zeroed so contact with the stock weapons deals nothing. The first cooldowns are staggered
 /// (melee 0.25 s, dodge 0.5 s, grapple 0.7 s).
 /// </summary>
 internal void Initialize(UnitRef unit,HawkeyeVisual visual){Self=unit;Visual=visual;control=SpiderAbilityControl.For(unit);WebStatus.For(unit);Arrows=gameObject.AddComponent<HawkeyeArrowSystem>();Arrows.Archer=this;Melee=gameObject.AddComponent<HawkeyeMeleeSystem>();Melee.Initialize(this);var weapons=R.Get(unit.Data,"weaponHandler");var collision=R.Type("CollisionWeapon");foreach(var n in new[]{"leftWeapon","rightWeapon"}){var w=R.Get(weapons,n) as Component;if(w){R.Set(w,"maxRange",n=="rightWeapon"?48f:2f*unit.Scale);if(collision!=null)foreach(var c in w.GetComponentsInChildren(collision,true))R.Set(c,"damage",0f);}}nextDodge=Time.time+.5f;nextMelee=Time.time+.25f;nextGrapple=Time.time+.7f;}
 /// <summary>
 /// Death, leaving battle, going inactive or remote control abandon any action and also release
 /// ability control.
 /// </summary>
 void Update(){if(Self==null||!Self.Alive||!World.InBattle||!Self.Active||R.Get<bool>(Self.API,"IsRemotelyControlled"))
{Finish();Unlock();return;}
 // Control is acquired once and held until Unlock.
 if(!locked){control.Acquire(true);locked=true;}
 // Shock, held or blind status cancels the current action but keeps the control lock.
 var web=GetComponent<WebStatus>();if(web&&(web.Shock||web.Held||web.Blind)){Finish();return;}
 if(Clock.Expired(Time.time))Finish();
 // While Interacting, a living target is kept. Otherwise the target is re-resolved on every
 // decision pass.
 if(Time.time<think)return;think=Time.time+.06f;if(!Interacting||Target==null||!Target.Alive)Target=ResolveTarget();if(Target==null){Finish();return;}
 // A running state is left to FixedUpdate until the clock expires or Finish is called.
 if(Interacting||Clock.State!=HawkeyeState.Idle)return;
 var distance=Vector3.Distance(Self.Position,Target.Position);
 bool strong=HawkeyeRules.Strong(Target.Health,Self.Health,Target.WeaponDamage,Target.Scale/Self.Scale);
 bool underFire=awareness.Threat(Self,out var danger,out var melee);
 // The grapple cooldown is spent even when no anchor is found. If Begin fails, the component is
 // stopped and the clock is reset, and evaluation falls through to melee.
 if((strong||melee)&&distance<6*Self.Scale&&Clock.CanRetreat(Time.time,distance/Self.Scale)&&Time.time>=nextGrapple&&Clock.Available(HawkeyeArrowKind.Grapple,Time.time)){nextGrapple=Time.time+1.5f;if(HawkeyeGrapple.Find(Self,Target,out var anchor)){Clock.Retreat(Time.time);grapple=gameObject.AddComponent<HawkeyeGrapple>();if(grapple.Begin(this,anchor))return;if(grapple)grapple.Stop();grapple=null;Clock.Finish();}}
 // Moves cycle through six values, and the counter advances even when Begin refuses. A ShortCombo
 // holds the state for 0.8 s and other moves for 0.5 s. The early return only happens when the
 // melee cooldown allowed an attempt.
 if(distance<2.8f*Self.Scale&&Time.time>=nextMelee){var move=(HawkeyeMeleeMove)(meleeStyle++%6);if(Melee.Begin(Target,move)){nextMelee=Time.time+.68f;Clock.Enter(HawkeyeState.CloseCombat,Time.time,move==HawkeyeMeleeMove.ShortCombo?.8f:.5f);Clock.Attacked();}return;}
 // The dodge direction is perpendicular to the danger, with its side fixed by Id parity. Setting
 // AttackRequired blocks another dodge while it stays set.
 if(underFire&&!Clock.AttackRequired&&Time.time>=nextDodge&&distance>2.5f){travel=Vector3.Cross(Vector3.up,danger).normalized*(Self.Id%2==0?1:-1);nextDodge=Time.time+1.8f;Clock.AttackRequired=true;Clock.Enter(HawkeyeState.Dodging,Time.time,.24f);return;}
 // The shot line is checked from the left hand, and a wall or smoke in the way triggers a
 // reposition instead of a shot.
 if(distance>48)return;var aim=AimPoint();var from=Self.LeftHand?Self.LeftHand.position:Self.Position;if(!World.ClearPath(Self,from,aim,Target)||HawkeyeSmoke.Obscured(Self,from,aim)){travel=RepositionDirection();Clock.Enter(HawkeyeState.Reposition,Time.time,.65f);Clock.AttackRequired=true;return;}
 // Crowd counts enemies within 3.6 of the target. RangedEnemies counts enemies within 32 whose
 // reach exceeds 5.
 if(Time.time<Clock.ShotReady)return;var enemies=World.Enemies(Self,Target.Position,3.6f).ToArray();var situation=new HawkeyeSituation{Distance=distance,EnemyHealth=Target.Health,OwnHealth=Self.Health,Strong=strong,UnderFire=underFire,RangedEnemies=World.Enemies(Self,Self.Position,32).Count(u=>u.WeaponReach>5),Crowd=enemies.Length,PreparingAttack=PreparingAttack(Target)};
 // Smoke is never chosen while AttackRequired is set (Shock replaces it), and any unavailable kind
 // falls back to Normal. The release happens 0.28 s into a 0.48 s RangedCombat state.
 selected=Clock.Select(situation,Time.time);if(Clock.AttackRequired&&selected==HawkeyeArrowKind.Smoke)selected=HawkeyeArrowKind.Shock;if(!Clock.Available(selected,Time.time))selected=HawkeyeArrowKind.Normal;Visual.NockArrow(selected);shootAt=Time.time+.28f;actionAt=Time.time;Clock.Enter(HawkeyeState.RangedCombat,Time.time,.48f);
 }
 /// <summary>
 /// Any enemy closer than 5 scores below every farther one. Otherwise the score adds 18 for a
 /// blocked view and 2 for more than triple our health, and subtracts 3 for reach over 5. For
 /// example, a clear ranged enemy at 10 scores 7 and beats a blocked one at 8, which scores 26.
 /// </summary>
 internal UnitRef ResolveTarget()=>World.Enemies(Self,Self.Position,65).OrderBy(u=>{var d=Vector3.Distance(u.Position,Self.Position);var from=Self.Head?Self.Head.position:Self.Position;bool clear=World.ClearPath(Self,from,u.Torso?u.Torso.position:u.Position,u);return d<5?d-100:d+(clear?0:18)+(u.Health>Self.Health*3?2:0)-(u.WeaponReach>5?3:0);}).FirstOrDefault();
 /// <summary>
 /// Five candidate steps of 2.2 × scale are tried, and each needs ground and a clear path to reach
 /// it. A clear shot and no smoke are worth 8 each, minus 0.12 per unit of distance to the target.
 /// If no candidate qualifies, the result defaults to the side step.
 /// </summary>
 Vector3 RepositionDirection(){var side=Vector3.Cross(Vector3.up,Facing)*(Self.Id%2==0?1:-1);var best=side;float score=float.NegativeInfinity;foreach(var d in new[]{side,-side,(side+Facing*.6f).normalized,(-side+Facing*.6f).normalized,Facing}){var point=Self.Position+d*2.2f*Self.Scale;if(World.GroundBelow(point,4*Self.Scale,out _)&&World.ClearPath(Self,Self.Position,point,Target)){var aim=Target.Torso?Target.Torso.position:Target.Position;float value=(World.ClearPath(Self,point,aim,Target)?8:0)+(HawkeyeSmoke.Obscured(Self,point,aim)?0:8)-Vector3.Distance(point,Target.Position)*.12f;if(value>score){best=d;score=value;}}}return best;}
 /// <summary>
 /// A target counts as winding up when a hand's rigidbody moves toward us faster than 2.7.
 /// </summary>
 bool PreparingAttack(UnitRef target){foreach(var limb in new[]{target.LeftHand,target.RightHand}){var body=limb?limb.GetComponentInParent<Rigidbody>():null;if(body&&Vector3.Dot(body.velocity,(Self.Position-body.position).normalized)>2.7f)return true;}return false;}
 /// <summary>
 /// A close smoke shot (under 8) aims at the ground 3 units ahead, so the cloud lands between us
 /// and the target.
 /// </summary>
 internal Vector3 AimPoint(){if(Target==null||!Target.Alive)
return Visual.Bow.transform.position+Facing*10;var point=Target.Torso?Target.Torso.position:Target.Position;if(selected==HawkeyeArrowKind.Smoke&&Vector3.Distance(Self.Position,Target.Position)<8)point=Self.Position+Facing*3-Vector3.up*.65f*Self.Scale;return point;}
 void FixedUpdate(){if(Self==null||!Self.Alive||!World.InBattle||!Self.Main||!locked)return;var web=GetComponent<WebStatus>();if(web&&(web.Shock||web.Held||web.Blind))return;if(Target==null||!Target.Alive)return;
 var facing=Facing;var spin=R.Get<Transform>(Self.Data,"characterForwardObject",null);if(spin&&facing.sqrMagnitude>.01f)spin.rotation=Quaternion.LookRotation(facing);
 // The bow keeps its last aim during a grapple retreat.
 if(Clock.State!=HawkeyeState.GrappleRetreat)Visual.Aim=AimPoint()-Visual.Bow.transform.position;
 switch(Clock.State){case HawkeyeState.GrappleRetreat:if(grapple)grapple.Step();break;case HawkeyeState.CloseCombat:Melee.Step();if(Vector3.Distance(Self.Position,Target.Position)>2*Self.Scale)Drive(facing,3.3f);break;case HawkeyeState.Dodging:Drive(travel,5.3f);break;case HawkeyeState.Reposition:Drive(travel,3.5f);break;
 // Draw progress ramps from 0 to 1 over 0.28 s. At release the line is rechecked from the bow's
 // release point. Finish runs whether or not the arrow fired, except after smoke, which switches
 // straight to a sidestep.
 case HawkeyeState.RangedCombat:{var p=Mathf.Clamp01((Time.time-actionAt)/.28f);DrawPose(p);Visual.Align();if(Time.time>=shootAt){var aim=AimPoint();if(World.ClearPath(Self,Visual.ReleasePoint,aim,Target)&&!HawkeyeSmoke.Obscured(Self,Visual.ReleasePoint,aim)&&Arrows.Fire(selected,aim)){Clock.Fired(selected,Time.time);if(selected==HawkeyeArrowKind.Smoke){travel=Vector3.Cross(Vector3.up,facing)*(Self.Id%2==0?1:-1);Visual.ClearArrow();Clock.Enter(HawkeyeState.Reposition,Time.time,.65f);Clock.AttackRequired=true;break;}}Finish();}else{TacticalMove(facing,.65f);}break;}
 // TeamCombo applies no motion here. Other states, including Idle, hold the bow hand forward and
 // move at the full rate.
 case HawkeyeState.TeamCombo:break;default:Pose(Self.LeftHand,(Self.Torso?Self.Torso.position:Self.Position)+facing*.42f*Self.Scale+Vector3.Cross(Vector3.up,facing)*-.14f*Self.Scale,15);TacticalMove(facing,1);break;}
 // These caps on speed and spin apply after every state's forces.
 Visual.Align();Self.CapOwnMotion(8.5f,3.2f);foreach(var body in Self.Bodies)if(body&&!body.isKinematic)body.angularVelocity=Vector3.ClampMagnitude(body.angularVelocity,9);}
 /// <summary>
 /// Distance is measured in unit scales. Beyond 18 the archer approaches. Under 5.2 it retreats
 /// diagonally backward, if allowed, and blocks the next retreat for 8 s. Beyond 3.3 it strafes.
 /// Otherwise it holds still.
 /// </summary>
 void TacticalMove(Vector3 direction,float multiplier){var distance=Vector3.Distance(Self.Position,Target.Position)/Self.Scale;if(distance>18)Drive(direction,4.2f*multiplier);else if(distance<5.2f&&Clock.CanRetreat(Time.time,distance)&&!Clock.AttackRequired){travel=(-direction+Vector3.Cross(Vector3.up,direction)*.6f).normalized;Clock.RetreatReady=Time.time+8;Clock.AttackRequired=true;Clock.Enter(HawkeyeState.Reposition,Time.time,.55f);}else if(distance>3.3f)Drive(Vector3.Cross(Vector3.up,direction)*(Self.Id%2==0?1:-1),1.1f*multiplier);}
 /// <summary>
 /// The bow hand stays 0.68 scale forward while the string hand pulls from 0.42 to 0.02 as draw
 /// goes from 0 to 1.
 /// </summary>
 internal void DrawPose(float draw){Visual.Draw=draw;var torso=Self.Torso?Self.Torso.position:Self.Position;var side=Vector3.Cross(Vector3.up,Facing);Pose(Self.LeftHand,torso+Facing*.68f*Self.Scale-side*.12f*Self.Scale+Vector3.up*.12f*Self.Scale,26);Pose(Self.RightHand,torso+Facing*Mathf.Lerp(.42f,.02f,draw)*Self.Scale+side*.15f*Self.Scale+Vector3.up*.15f*Self.Scale,26);}
 /// <summary>
 /// This is a spring-damper step toward 14 × offset minus velocity, clamped per step. For example,
 /// an acceleration of 26 with a 0.02 s step allows at most 0.52 of velocity change.
 /// </summary>
 internal void Pose(Transform limb,Vector3 point,float acceleration){var body=limb?limb.GetComponentInParent<Rigidbody>():null;if(body&&!body.isKinematic)body.AddForce(Vector3.ClampMagnitude((point-body.position)*14-body.velocity,acceleration*Time.fixedDeltaTime),ForceMode.VelocityChange);}
 /// <summary>
 /// The move is refused without ground within 3.5 × scale under a point 0.7 × scale ahead, or with
 /// an obstruction within 0.6 × scale. Vertical velocity is preserved.
 /// </summary>
 internal void Drive(Vector3 direction,float speed){if(!Self.Main||direction.sqrMagnitude<.01f)return;direction=UnitRef.Flat(direction).normalized;var from=Self.Torso?Self.Torso.position:Self.Position;if(!World.GroundBelow(Self.Position+direction*.7f*Self.Scale,3.5f*Self.Scale,out _)||!World.ClearPath(Self,from,from+direction*.6f*Self.Scale,Target))return;var velocity=direction*speed;velocity.y=Self.Main.velocity.y;Self.Drive(velocity,26*Time.fixedDeltaTime);}
 /// <summary>
 /// Only a free archer joins a team combo. The 2.3 s state is held with a WebCombo arrow nocked
 /// until EndTeam or expiry.
 /// </summary>
 internal bool BeginTeam(){if(!Free)return false;Interacting=true;Clock.Enter(HawkeyeState.TeamCombo,Time.time,2.3f);selected=HawkeyeArrowKind.WebCombo;Visual.NockArrow(HawkeyeArrowKind.WebCombo);return true;}
 /// <summary>
 /// This call also overrides the target, and Interacting keeps that target through Update's
 /// retargeting.
 /// </summary>
 internal bool BeginWidowTeam(UnitRef enemy){if(!Free)return false;Interacting=true;Target=enemy;Clock.Enter(HawkeyeState.TeamCombo,Time.time,4.2f);selected=HawkeyeArrowKind.Shock;Visual.NockArrow(HawkeyeArrowKind.Shock);return true;}
 /// <summary>
 /// AttackRequired is set so the next free decision cannot start with a dodge or a smoke shot.
 /// </summary>
 internal void EndTeam(){Interacting=false;Finish();Clock.AttackRequired=true;}
 internal void CompleteMelee()=>Clock.Finish();
 /// <summary>
 /// The identity check stops a callback from an older grapple from clearing a newer one.
 /// </summary>
 internal void GrappleFinished(HawkeyeGrapple action){if(grapple==action)grapple=null;Clock.Finish();Clock.AttackRequired=true;if(Visual)Visual.ClearArrow();}
 /// <summary>
 /// The grapple field is cleared before Stop is called on the saved reference.
 /// </summary>
 internal void Finish(){if(grapple){var action=grapple;grapple=null;action.Stop();}if(Melee)Melee.Stop();if(Visual)Visual.ClearArrow();Clock.Finish();}
 void Unlock(){if(locked&&control)control.Release(true);locked=false;}void OnDisable(){Finish();Unlock();Interacting=false;}void OnDestroy(){Finish();Unlock();}
}

/// <summary>
/// Each effect creates its own GameObject, and that object destroys itself when its timer ends or
/// the battle ends.
/// </summary>
static class HawkeyeEffects{
 internal static void Puff(Vector3 p,Color c,float r,float seconds=.45f){var fx=new GameObject("Marvel_Hawkeye_Impact");fx.transform.position=p;fx.AddComponent<HawkeyePuffs>().Build(c,r,seconds,7,false);}
 /// <summary>
 /// The three rings start 0.1 s apart.
 /// </summary>
 internal static void Pulse(Vector3 point,float r){Puff(point,new Color(.64f,.4f,.91f,.3f),r,.7f);for(int i=0;i<3;i++){var g=new GameObject("Marvel_Hawkeye_SonicWave");g.transform.position=point;g.AddComponent<HawkeyePulse>().Begin(r,i*.1f);}}
 internal static void Electric(UnitRef enemy){for(int i=0;i<5;i++){var g=new GameObject("Marvel_Hawkeye_ShockArc");g.transform.SetParent(enemy.Torso??enemy.Unit.transform,false);g.AddComponent<HawkeyeArc>().Begin(i);}}
}
static class HawkeyeSightHooks{
 /// <summary>
 /// This does nothing when the game's API has no SetAttackTarget method. Priority 600 orders this
 /// prefix relative to other Harmony prefixes on the same method.
 /// </summary>
 internal static void Install(Harmony harmony){var method=R.Method(World.ApiType,"SetAttackTarget");if(method==null)return;harmony.Patch(method,prefix:new HarmonyMethod(ArgumentBridge.Create(method,Before)){priority=600});}
 /// <summary>
 /// The check is skipped unless smoke exists and the instance maps to a unit with a targetPos
 /// parameter. The eye is the head, else the unit position.
 /// </summary>
 static void Before(object instance,System.Reflection.MethodBase method,object[] args){if(HawkeyeSmoke.Clouds.Count==0||!World.InBattle||!(instance is Component component)||!component)return;var sensor=World.Get(component);if(sensor==null)return;var parameters=method.GetParameters();int target=-1;for(int i=0;i<parameters.Length;i++)if(parameters[i].Name=="targetPos")target=i;if(target<0)return;var point=R.Vector(args[target],sensor.Position);var eye=sensor.Head?sensor.Head.position:sensor.Position;if(!HawkeyeSmoke.Obscured(sensor,eye,point))return;
  // Parameters are matched by name, so the patch works whatever their order in the signature.
  for(int i=0;i<parameters.Length;i++)if(parameters[i].Name=="canSeeTarget"||parameters[i].Name=="startAttack")args[i]=false;
 }
}
