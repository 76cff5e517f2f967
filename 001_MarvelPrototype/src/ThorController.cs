/*
 * Drives Thor's combat behaviour: each frame it picks the nearest enemy, describes the situation
 * and lets its clock choose an action, and each physics step it poses the body, weapons and fists
 * for that action and applies hits. Update and FixedUpdate share per-action state (fired, opened,
 * launched, air, the fist relay), which Begin resets and Finish tears down. An interaction scene
 * can reserve Thor, and while it is set both loops defer to it. Cleanup runs once and undoes the
 * control lock, the physics override count and the weapons. A second class defines when Thor and
 * Iron Man may start a joint overcharge interaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace MarvelPrototype{
[DefaultExecutionOrder(-160)]
public sealed class ThorController:MonoBehaviour{
 /// <summary>
 /// opened is a bitmask of strikes already opened in the current action: 1 for Mjolnir, 2 for
 /// Stormbreaker and 4 for the ground slam. fistHits lets a punch or kick knock each victim at most
 /// once. think is the time of the next retarget.
 /// </summary>
 internal UnitRef Self,Target;internal ThorVisual Visual;internal IronManMotor Motor;internal WebStatus Status;internal ThorWeaponBody Mjolnir,Stormbreaker;internal ThorInteractionScene Scene;internal readonly ThorClock Clock=new ThorClock();SpiderAbilityControl control;bool initialized,locked,overridden,stopped,fired,air,launched,battle;float think,airAt,airFloor,nextCharge;Vector3 facing;readonly HashSet<int>fistHits=new HashSet<int>();int opened;
 internal Vector3 Facing{get{return facing.sqrMagnitude>.01f?facing:Vector3.forward;}}
 /// <summary>
 /// Thor can only start an action or join a scene when he is set up, not stopped, alive in battle,
 /// idle on his clock, on the ground and free of hold, shock and blindness.
 /// </summary>
 internal bool Available{get{return initialized&&!stopped&&World.InBattle&&Self.Alive&&Clock.Free&&!Scene&&!air&&!Status.Held&&!Status.Shock&&!Status.Blind;}}
 /// <summary>
 /// This damage multiplier applies while the clock's god window is active, so a 620 Mjolnir throw
 /// becomes 806.
 /// </summary>
 internal float Power{get{return Clock.God(Time.time)?1.3f:1f;}}
 float MovePower{get{return Clock.God(Time.time)?1.14f:1f;}}
 internal bool GroundSlam{get{return Clock.Action==ThorAction.LightningAoE&&!fired;}}
 /// <summary>
 /// Must run before the first Update, because both loops return early until initialized is set.
 /// Each weapon is created here and told whether it is the axe.
 /// </summary>
 internal void Initialize(UnitRef unit,ThorVisual visual){Self=unit;Visual=visual;facing=unit.Forward;Motor=new IronManMotor(unit,false);Visual.Bind(Motor);Status=WebStatus.For(unit);control=SpiderAbilityControl.For(unit);Mjolnir=ThorAssets.Weapon("Mjolnir").AddComponent<ThorWeaponBody>();Mjolnir.Initialize(this,false);Stormbreaker=ThorAssets.Weapon("Stormbreaker").AddComponent<ThorWeaponBody>();Stormbreaker.Initialize(this,true);initialized=true;}
 /// <summary>
 /// The locked and overridden flags make this safe to call every frame. The control lock and the
 /// override counter are taken once and given back only in Cleanup.
 /// </summary>
 void Acquire(){Motor.Begin();Motor.EnsureAuthority();if(!locked){control.Acquire(true);locked=true;}if(!overridden){Status.PhysicsOverrides++;overridden=true;}}
 void Update(){if(!initialized||stopped)return;try{
 if(Self==null||!Self.Alive){Cleanup();return;}
 // Leaving battle cleans up only after a battle has actually been seen, so a controller created
 // before the fight is not stopped early.
 if(!World.InBattle){if(battle)Cleanup();return;}battle=true;
 // While a scene runs, the charge visuals are still refreshed, but action selection is skipped.
 Acquire();Visual.Charge(Clock.God(Time.time)?1:0);if(Mjolnir)Mjolnir.Charge=Clock.God(Time.time)?1:0;if(Stormbreaker)Stormbreaker.Charge=Clock.God(Time.time)?1:0;if(Scene)return;
 // Any disabling status, or remote control read from the unit's API, cancels the current action
 // for this frame.
 if(Status.Held||Status.Shock||Status.Blind||R.Get<bool>(Self.API,"IsRemotelyControlled",false)){Finish();return;}
 if(Clock.Action!=null&&Time.time>=Clock.End)Finish();
 // Retargeting happens at most every 0.08 s, unless the target is missing or dead. It picks the
 // nearest enemy by squared distance within a 10000 radius.
 if(Target==null||!Target.Alive||Time.time>=think){think=Time.time+.08f;Target=World.Enemies(Self,Self.Position,10000f).OrderBy(u=>(u.Position-Self.Position).sqrMagnitude).FirstOrDefault();}
 if(Target==null){Finish();return;}
 Vector3 look=UnitRef.Flat(Target.Position-Self.Position);if(look.sqrMagnitude>.01f)facing=look.normalized;
 // While the god window lasts, a charge effect is emitted every 0.18 s from whichever held head is
 // preferred, Stormbreaker first.
 if(Clock.God(Time.time)&&Time.time>=nextCharge){nextCharge=Time.time+.18f;ThorEffects.Charge(Self,Stormbreaker&&Stormbreaker.HeldByThor?Stormbreaker.HeadPosition:Mjolnir.HeadPosition);}
 // New actions are chosen only when the clock is free and Thor is grounded. The floor probe feeds
 // the Grounded flag below.
 if(!Clock.Free||air)return;Motor.FindFloor(0);
 // Distance is in body sizes, so a 3-unit gap with size 1.5 reads as 2. Surrounded means three or
 // more enemies within 4.2 sizes.
 var situation=new ThorSituation{Distance=Vector3.Distance(Self.Position,Target.Position)/Motor.Size,EnemyHP=Target.Health,Hammer=Mjolnir&&Mjolnir.HeldByThor,Axe=Stormbreaker&&Stormbreaker.HeldByThor,Grounded=Motor.Grounded,Clear=World.ClearPath(Self,Self.Torso.position,Target.Torso?Target.Torso.position:Target.Position,Target,true),Strong=ThorRules.Strong(Target.Health,Target.WeaponDamage,Target.Scale,Motor.Size),Crowd=World.Enemies(Self,Target.Position,6f).Count(),Surrounded=World.Enemies(Self,Self.Position,4.2f*Motor.Size).Count()>=3};
 // Begin runs only if the clock accepts the selected action.
 ThorAction? selected=Clock.Select(situation,Time.time);if(selected!=null&&Clock.Begin(selected.Value,Time.time,Clock.God(Time.time)))Begin(selected.Value);
 }catch(Exception e){Launcher.WarnOnce("thor_update_"+Self.Id,"Thor action canceled: "+e);Finish();}}
 /// <summary>
 /// A punch uses the hand opposite the held hammer and a kick uses the right foot. A collision
 /// relay on that body reports contacts. The flying strike needs ground, headroom, a clear line at
 /// chest height and ground under the target. Otherwise it finishes at once and launched stays
 /// false.
 /// </summary>
 void Begin(ThorAction action){fired=false;opened=0;launched=false;CloseHeldStrikes();fistHits.Clear();if(action==ThorAction.Punch||action==ThorAction.Kick){fist=action==ThorAction.Kick?Motor.FootR:(Mjolnir.HeldByThor?Motor.Right:Motor.Left);previousFist=fist?fist.position:Self.Position;if(fist){relay=fist.gameObject.AddComponent<SpiderCollisionRelay>();relay.Hit=c=>FistContact(c.collider,c.relativeVelocity.magnitude);}}if(action==ThorAction.FlyingHammerStrike){Motor.FindFloor(12f*Motor.Size);airFloor=Motor.Floor.point.y;if(!Motor.Grounded||Target==null||!World.ClearPath(Self,Self.Torso.position,Self.Torso.position+Vector3.up*2.2f*Motor.Size,null,true)||!World.ClearPath(Self,Self.Torso.position+Vector3.up*1.8f,Target.Position+Vector3.up*1.8f,Target,true)||!World.GroundBelow(Target.Position,18f*Motor.Size,out _)){Finish();return;}air=true;airAt=Time.time;Self.AddVelocity(Facing*8f+Vector3.up*7.2f,12f);launched=true;}}
 Rigidbody fist;Vector3 previousFist;SpiderCollisionRelay relay;
 /// <summary>
 /// Unlike Update, this never calls Cleanup. It just skips the step when Thor is dead, out of
 /// battle or stopped.
 /// </summary>
 void FixedUpdate(){if(!initialized||stopped||Self==null||!Self.Alive||!World.InBattle)return;
  try{Acquire();if(Scene){Scene.ThorStep();Motor.Limit();return;}
   if(Status.Held){Finish();Motor.Limit();return;}
   if(Status.Shock){Finish();Motor.Stabilize(Facing,1,0,false,.12f);Motor.Limit();return;}
   // The character's forward object is turned toward Facing every step so its own orientation
   // logic follows Thor's aim.
   Transform forward=R.Get<Transform>(Self.Data,"characterForwardObject",null);if(forward)forward.rotation=Quaternion.LookRotation(Facing,Vector3.up);
    // Flight stops once the rule rejects the current state, using time aloft and height above the
    // launch floor in body sizes.
    if(air){if(!ThorRules.ContinueFlight(Self.Alive,Target!=null&&Target.Alive,Status.Held,Status.Shock,Time.time-airAt,(Self.Position.y-airFloor)/Motor.Size))Land();}
    // During the ground slam, stabilizing and gait run at 0.66 strength.
    if(air){Motor.Stabilize(Facing,1,16,false,1);Motor.Gait(Facing,0,1,true);}else{Motor.Stabilize(Facing,GroundSlam?.66f:1,0,true,1);Motor.Gait(Facing,Self.Main?UnitRef.Flat(Self.Main.velocity).magnitude:0,GroundSlam?.66f:1,false);}Motor.HandsDown(Facing);
   Quaternion hold=Quaternion.LookRotation(Facing,Vector3.up);if(Mjolnir.HeldByThor)Mjolnir.PoseRotation=hold;if(Stormbreaker.HeldByThor)Stormbreaker.PoseRotation=hold;
   // A blinded Thor drops his action and walks toward the last known position.
   if(Status.Blind){Finish();Motor.Drive(UnitRef.Flat(Status.LastKnown-Self.Position),5,null);Motor.Limit();return;}
   // With no action, he closes in only beyond 1.9 sizes, and at 8.8 instead of 5.5 speed beyond 5
   // sizes.
   if(Clock.Action!=null)Step(Clock.Action.Value,Time.time-Clock.Start,hold);
   else if(Target!=null&&Target.Alive){Vector3 look=UnitRef.Flat(Target.Position-Self.Position);float d=look.magnitude;if(d>1.9f*Motor.Size)Motor.Drive(Facing,(d>5f*Motor.Size?8.8f:5.5f)*MovePower,Target);}
   // A returning weapon owned by Thor that comes within 2 sizes pulls its hand toward it: the
   // right hand for the axe, the left for the hammer.
   foreach(ThorWeaponBody item in new[]{Mjolnir,Stormbreaker})if(item&&item.Clock.Owner==Self.Id&&item.Clock.State==ThorWeaponState.RETURNING&&Vector3.Distance(item.Body.position,Self.Position)<2*Motor.Size)Motor.Pose(item.Axe?Motor.Right:Motor.Left,item.Body.position,170);
   Motor.Limit();
  }catch(Exception e){Launcher.WarnOnce("thor_fixed_"+Self.Id,"Thor physics action canceled: "+e);Finish();Motor.Limit();}
 }
 /// <summary>
 /// t is the time since the action started. Every case reads Target, so losing it ends the action
 /// first.
 /// </summary>
 void Step(ThorAction a,float t,Quaternion frame){Vector3 chest=Motor.Torso?Motor.Torso.position:Self.Position+Vector3.up*.35f*Motor.Size;if(Target==null||!Target.Alive){Finish();return;}switch(a){
  case ThorAction.MjolnirStrike:Swing(Mjolnir,t,.24f,.42f,frame,420,11,false);break;
  case ThorAction.StormbreakerStrike:Swing(Stormbreaker,t,.36f,.52f,frame,720,14,false);break;
  case ThorAction.Uppercut:Swing(Mjolnir,t,.30f,.48f,frame,560,13,true);break;
  case ThorAction.AxeSweep:Swing(Stormbreaker,t,.33f,.65f,frame,610,12,false,true);break;
  // The second swing runs on a clock shifted by 0.65 s, so Stormbreaker's strike opens at t = 0.65
  // + 0.25 = 0.9.
  case ThorAction.DoubleCombo:Swing(Mjolnir,t,.22f,.38f,frame,400,10,false);if(t>.65f)Swing(Stormbreaker,t-.65f,.25f,.52f,frame,690,13,false,true);break;
  // Before 0.18 s the limb pulls back behind the chest, then reaches toward the head (punch) or
  // torso (kick). Sweeps run only inside the 0.18–0.54 s window that FistContact also enforces.
  case ThorAction.Punch:case ThorAction.Kick:if(fist){Vector3 goal=a==ThorAction.Kick?(Target.Torso?Target.Torso.position:Target.Position):(Target.Head?Target.Head.position:Target.Position);Vector3 offset=t<.18f?chest-Facing*.2f*Motor.Size:goal;Motor.Pose(fist,Vector3.MoveTowards(chest,offset,(a==ThorAction.Kick?1.2f:1.05f)*Motor.Size),260);if(t>=.18f&&t<.54f)FistSweep();}Motor.Drive(Facing,4,Target);break;
  // The weapon is held cocked until its release time: 0.23 s for the Mjolnir throw, 0.34 s for the
  // Stormbreaker throw, 0.67 s for the heavy throw. fired makes the throw happen once, with the
  // heavy throw at 2600 × Power.
  case ThorAction.MjolnirThrow:case ThorAction.StormbreakerThrow:case ThorAction.StormbreakerHeavy:{ThorWeaponBody w=a==ThorAction.MjolnirThrow?Mjolnir:Stormbreaker;float release=a==ThorAction.StormbreakerHeavy?.67f:(a==ThorAction.MjolnirThrow?.23f:.34f);if(!fired&&w.HeldByThor){Motor.Pose(w.Axe?Motor.Right:Motor.Left,chest-Facing*.25f*Motor.Size+Vector3.up*.5f*Motor.Size,220);w.PoseRotation=frame*Quaternion.Euler(-58,0,0);if(a==ThorAction.StormbreakerHeavy&&t>.15f)ThorEffects.Arc(chest,w.HeadPosition,.03f,.1f);}if(!fired&&t>=release){fired=true;w.Throw(Target,(a==ThorAction.StormbreakerHeavy?2600:a==ThorAction.MjolnirThrow?620:980)*Power,a==ThorAction.StormbreakerHeavy?86:a==ThorAction.MjolnirThrow?64:78,a==ThorAction.StormbreakerHeavy?20:14);}Motor.Drive(Facing,3.5f,Target);}break;
  // At 0.48 s the effect fires once from the held weapon's head, or from the chest when none is
  // held. God of Thunder starts the god window instead of striking.
  case ThorAction.LightningStrike:case ThorAction.ChainLightning:case ThorAction.GodOfThunder:{ThorWeaponBody src=Mjolnir.HeldByThor?Mjolnir:(Stormbreaker.HeldByThor?Stormbreaker:null);Motor.Pose(src&&src.Axe?Motor.Right:Motor.Left,chest+Vector3.up*.8f*Motor.Size,230);if(src)src.PoseRotation=frame;if(!fired&&t>.48f){fired=true;Vector3 head=src?src.HeadPosition:chest;if(a==ThorAction.GodOfThunder){Clock.ChargeGod(Time.time);ThorEffects.Charge(Self,head);Visual.Charge(1);}else if(a==ThorAction.LightningStrike)ThorLightningSystem.Strike(Self,Target,head,480,Power);else ThorLightningSystem.Chain(Self,Target,head,Power);}break;}
  // The weapon is raised until 0.34 s, then its head is driven to a floor point ahead of Thor. The
  // strike opens at 0.32 under bit 4, and the ground hit is handled in GroundWeaponHit.
  case ThorAction.LightningAoE:{ThorWeaponBody src=Stormbreaker.HeldByThor?Stormbreaker:(Mjolnir.HeldByThor?Mjolnir:null);if(!src){Finish();return;}Quaternion pose=frame*Quaternion.Euler(168,0,0);src.PoseRotation=pose;Vector3 floor=Motor.Floor.point+Facing*.48f*Motor.Size+Vector3.up*.06f*Motor.Size;Vector3 raised=chest+Vector3.up*.55f*Motor.Size;Motor.Pose(src.Axe?Motor.Right:Motor.Left,t<.34f?raised:floor-pose*(src.HeadLocal*Motor.Size),290);if(t>.32f&&(opened&4)==0){opened|=4;src.Strike(100*Power,7,.5f,.85f);}break;}
  // Horizontal speed is distance × 5, clamped to 4–23, so 2 units gives 10. Thor is pulled down
  // when higher than 4 sizes, after 1.12 s, or when close after 0.45 s. The hammer strike opens at
  // 0.12 s.
  case ThorAction.FlyingHammerStrike:if(!launched){Finish();return;}if(air){Vector3 toward=UnitRef.Flat(Target.Position-Self.Position);float dist=toward.magnitude;float speed=Mathf.Min(23,Mathf.Max(4,dist*5));Self.Drive(toward.normalized*speed+Vector3.up*Self.Main.velocity.y,55*Time.fixedDeltaTime);if(Self.Position.y-airFloor>4*Motor.Size||t>1.12f||(t>.45f&&dist<4.5f*Motor.Size))Motor.Accelerate(Vector3.down*20);Mjolnir.PoseRotation=frame*Quaternion.Euler(Mathf.Lerp(-55,120,Mathf.Clamp01(t/.85f)),0,0);Vector3 focus=(Target.Torso?Target.Torso.position:Target.Position)-Mjolnir.PoseRotation*(Mjolnir.HeadLocal*Motor.Size);Motor.Pose(Motor.Left,t<.4f?chest+Facing*.8f*Motor.Size+Vector3.up*.2f*Motor.Size:Vector3.MoveTowards(chest,focus,1.25f*Motor.Size),290);if(t>.12f&&(opened&1)==0){opened|=1;Mjolnir.Strike(980*Power,18,1,1.5f);}}break;
 }}
 /// <summary>
 /// p is swing progress after the wind-up. For wind 0.24 and duration 0.42, t = 0.45 gives p = 0.5
 /// and a pitch of Lerp(-70, 105, 0.5) = 17.5°. s mirrors the side for axe against hammer.
 /// </summary>
 void Swing(ThorWeaponBody w,float t,float wind,float duration,Quaternion frame,float dmg,float push,bool uppercut,bool sweep=false){if(!w||!w.HeldByThor)return;Vector3 chest=Motor.Torso.position,side=Vector3.Cross(Vector3.up,Facing);float p=Mathf.Clamp01((t-wind)/duration),s=w.Axe?1:-1;Vector3 target=Target.Torso?Target.Torso.position:Target.Position;
  Vector3 offset=t<wind?chest+side*s*.5f*Motor.Size-Facing*.2f*Motor.Size+Vector3.up*.36f*Motor.Size:Vector3.MoveTowards(chest,target,1*Motor.Size);if(sweep)offset+=side*Mathf.Lerp(s*.48f,-s*.5f,p)*Motor.Size;
  w.PoseRotation=frame*(sweep?Quaternion.Euler(32,0,Mathf.Lerp(-s*95,s*95,p)):Quaternion.Euler(uppercut?Mathf.Lerp(120,-55,p):Mathf.Lerp(-70,105,p),0,0));Motor.Pose(w.Axe?Motor.Right:Motor.Left,offset,270);
  // Bit 1 or 2 makes the strike open once per weapon per action. Begin clears it.
  int bit=w.Axe?2:1;if(t>=wind&&(opened&bit)==0){opened|=bit;w.Strike(dmg*Power,push,.8f,duration);}
  if(UnitRef.Flat(Target.Position-Self.Position).magnitude>1.5f*Motor.Size)Motor.Drive(Facing,6.4f*MovePower,Target);}
 /// <summary>
 /// Speed is the fist's travel per physics step. Moving 0.05 in a 0.02 s step gives 2.5, which
 /// clears FistContact's minimum of 2. The sphere cast covers fast limbs that tunnel past
 /// colliders.
 /// </summary>
 void FistSweep(){if(!fist)return;Vector3 delta=fist.position-previousFist;float speed=delta.magnitude/Mathf.Max(.001f,Time.fixedDeltaTime);if(delta.magnitude>.001f){foreach(RaycastHit h in Physics.SphereCastAll(previousFist,.12f*Motor.Size,delta.normalized,delta.magnitude,~0,QueryTriggerInteraction.Ignore))FistContact(h.collider,speed);}previousFist=fist.position;}
 /// <summary>
 /// Contacts count only inside the action window, at speed 2 or more, against living enemies with a
 /// clear line from the fist. A kick knocks harder than a punch (8/240 against 6/180).
 /// </summary>
 void FistContact(Collider c,float speed){if(stopped||Clock.Action==null||Time.time-Clock.Start<.18f||Time.time-Clock.Start>.54f||speed<2||!c)return;UnitRef victim=World.Get(c);if(victim==null||!ThorRules.Contact(true,victim.Team!=Self.Team,victim.Alive,speed,World.ClearPath(Self,fist.position,c.ClosestPoint(fist.position),victim,true))||fistHits.Contains(victim.Id))return;fistHits.Add(victim.Id);HulkCombat.Knock(victim,Self,Facing,Clock.Action==ThorAction.Kick?8:6,(Clock.Action==ThorAction.Kick?240:180)*Power,.45f);HawkeyeAudio.Play(HawkeyeSound.Impact,fist.position);}
 /// <summary>
 /// Counts only during an unfired ground slam, for a hit within 0.25 sizes of the floor found
 /// within 4 sizes. It sets fired, which ends GroundSlam.
 /// </summary>
 internal void GroundWeaponHit(ThorWeaponBody weapon,Vector3 point,float speed){if(!GroundSlam||speed<2||!Motor.FindFloor(4*Motor.Size)||Mathf.Abs(point.y-Motor.Floor.point.y)>.25f*Motor.Size)return;fired=true;ThorLightningSystem.Burst(Self,point,5.3f*Motor.Size,430,12,Power);weapon.CloseStrike();}
 /// <summary>
 /// Only the first weapon hit of a flying strike bursts and lands Thor. Other actions ignore it
 /// here.
 /// </summary>
 internal void WeaponHit(ThorWeaponBody weapon,UnitRef victim,Vector3 point){if(Clock.Action==ThorAction.FlyingHammerStrike&&!fired){fired=true;ThorLightningSystem.Burst(Self,point,2.8f*Motor.Size,110,6,Power);Land();}}
 /// <summary>
 /// Upward velocity above 1 is countered by at most 5.
 /// </summary>
 void Land(){air=false;if(Self!=null&&Self.Main&&Self.Main.velocity.y>1)Self.AddVelocity(Vector3.down*Mathf.Min(5,Self.Main.velocity.y),5);}
 /// <summary>
 /// Removing the relay's callback before destroying it stops late contacts from reaching
 /// FistContact.
 /// </summary>
 internal void Finish(){CloseHeldStrikes();if(relay){relay.Hit=null;Destroy(relay);}relay=null;fist=null;if(air)Land();Clock.Finish(Time.time);}
 void CloseHeldStrikes(){foreach(ThorWeaponBody weapon in new[]{Mjolnir,Stormbreaker})if(weapon&&Self!=null&&ThorRules.CloseHeldStrike(weapon.Clock.Held,weapon.Clock.Owner,Self.Id))weapon.CloseStrike();}
 /// <summary>
 /// Reserving cancels any current action and hands control to the scene. Release only clears the
 /// scene that reserved Thor.
 /// </summary>
 internal bool Reserve(ThorInteractionScene scene){if(!Available)return false;Finish();Scene=scene;Clock.State=ThorState.CharacterInteraction;return true;}
 internal void Release(ThorInteractionScene scene){if(Scene!=scene)return;Scene=null;Clock.Finish(Time.time);}
 /// <summary>
 /// stopped makes this run once, even though OnDisable and OnDestroy both call it. The override
 /// counter is never lowered below zero.
 /// </summary>
 void Cleanup(){if(stopped)return;stopped=true;if(Scene)Scene.Cancel();Finish();Clock.Die();if(Mjolnir)Mjolnir.Dispose();if(Stormbreaker)Stormbreaker.Dispose();if(Visual)Visual.Charge(0);if(locked&&control)control.Release(true);locked=false;if(overridden&&Status)Status.PhysicsOverrides=Math.Max(0,Status.PhysicsOverrides-1);overridden=false;if(Motor!=null)Motor.Dispose(Self!=null&&Self.Alive,false);}
 void OnDisable(){Cleanup();}void OnDestroy(){Cleanup();}}
/// <summary>
/// An allied Thor and Tony Stark pairing with a 31 s cooldown and a 10-unit distance limit.
/// </summary>
public sealed class ThorIronManOverchargeDefinition:ThorInteractionDefinition{public override string Name{get{return "THOR_IRONMAN_OVERCHARGE";}}public override MarvelCharacterID First{get{return MarvelCharacterID.Thor;}}public override MarvelCharacterID Second{get{return MarvelCharacterID.TonyStark;}}public override bool Allied{get{return true;}}public override float Cooldown{get{return 31;}}internal override float MaxDistance{get{return 10;}}
 /// <summary>
 /// Targets are enemies within 36 of Iron Man with over 2400 health or at least three enemies
 /// within 5, and a clear line from his chest. The most crowded comes first, then the nearest.
 /// </summary>
 internal static UnitRef FindTarget(IronManController iron){return World.Enemies(iron.Self,iron.Self.Position,36).Where(e=>(e.Health>2400||World.Enemies(iron.Self,e.Position,5).Count()>=3)&&World.ClearPath(iron.Self,iron.Visual.Chest,e.Torso?e.Torso.position:e.Position,e,true)).OrderByDescending(e=>World.Enemies(iron.Self,e.Position,5).Count()).ThenBy(e=>(e.Position-iron.Self.Position).sqrMagnitude).FirstOrDefault();}
 /// <summary>
 /// The dot test requires Iron Man to stand over 0.4 units past Thor toward the target. With Thor
 /// at the origin, Iron Man at (2,0,0) and the target at (10,0,0), the dot is 2, so the pair
 /// passes.
 /// </summary>
 public override bool Eligible(MarvelCharacter first,MarvelCharacter second){ThorController thor=first.GetComponent<ThorController>();IronManController iron=second.GetComponent<IronManController>();if(!thor||!thor.Available||!thor.Stormbreaker.HeldByThor||!iron||!iron.Available||iron.Clock.Form!=StarkForm.Nanotech||iron.Banner||iron.ThorCharge)return false;UnitRef target=FindTarget(iron);if(target==null)return false;Vector3 toward=UnitRef.Flat(target.Position-iron.Self.Position).normalized;return Vector3.Dot(UnitRef.Flat(iron.Self.Position-thor.Self.Position),toward)>.4f;}
 public override MarvelInteractionScene Start(GameObject host,MarvelCharacter first,MarvelCharacter second){return Create<ThorIronManOvercharge>(host,s=>s.Begin(first.GetComponent<ThorController>(),second.GetComponent<IronManController>()));}}
}
