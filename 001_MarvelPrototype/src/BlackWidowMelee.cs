/*
 * Runs the melee side of a combat character. WidowCombatClock chooses an attack and tracks its
 * cooldown. BlackWidowMeleeSystem.Begin starts the attack, and Step is called every physics tick
 * until the attack's duration ends. Step poses a limb along a windup, then hit-tests it with
 * sweeps and overlaps during an active window, and applies damage, knockback, balance loss and
 * WidowShock. BlackWidowMotor wraps IronManMotor: it clamps limb goals to reach limits and adds
 * rotation-driven acrobatics. WidowRules holds the shared constants and the per-attack tables that
 * all the other classes read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace MarvelPrototype {
/// <summary>
/// Stuns a unit for a short time. It holds the victim's ability lock and balance suspension while
/// the stun lasts, and then blocks re-application until the immunity time passes.
/// </summary>
public sealed class WidowShock : MonoBehaviour {
 UnitRef self; SpiderAbilityControl control; WebStatus status;
 float end,immune; bool locked;
 /// <summary>
 /// The stun lasts min(seconds, 1.25), or at most .24 for a protected form, which includes a victim
 /// more than three times the source's mass. A baton hit passes .42, giving .42 s normally or .24 s
 /// when protected. Immunity runs 3.5 s past the end. The component is reused, so a repeat Apply
 /// during immunity returns early. Acquire happens only when no lock is held, which keeps each
 /// Acquire paired with one Release.
 /// </summary>
 internal static void Apply(UnitRef victim,UnitRef source,float seconds){ if(victim==null||!victim.Alive)return; var shock=victim.Unit.GetComponent<WidowShock>(); if(!shock)shock=victim.Unit.gameObject.AddComponent<WidowShock>(); if(Time.time<shock.immune)return; var hulk=victim.Unit.GetComponent<HulkController>(); var spider=victim.Unit.GetComponent<IronSpiderController>(); bool protectedForm=hulk&&hulk.Clock.Hulk||spider&&spider.BlockNormal||HulkCombat.Mass(victim)>HulkCombat.Mass(source)*3f; shock.self=victim; shock.end=Time.time+Mathf.Min(protectedForm?.24f:1.25f,seconds); shock.immune=shock.end+3.5f; shock.control=SpiderAbilityControl.For(victim); shock.status=WebStatus.For(victim); shock.status.ShockUntil=Mathf.Max(shock.status.ShockUntil,shock.end); if(!shock.locked){shock.control.Acquire(false);shock.locked=true;} shock.status.SuspendBalance(shock.end-Time.time); WidowEffects.Shock(victim); }
 /// <summary>
 /// After the stun ends, the lock is released but the component stays until immunity expires. If it
 /// were destroyed earlier, Apply would add a fresh component with no immune time. During the stun,
 /// sine and cosine torque at unrelated rates makes the body wobble.
 /// </summary>
 void FixedUpdate(){ if(self==null||!self.Alive||!World.InBattle){Release();Destroy(this);return;} if(Time.time>=end){Release();if(Time.time>=immune)Destroy(this);return;} var body=self.Main; if(body&&!body.isKinematic)body.AddTorque(new Vector3(Mathf.Sin(Time.time*43f),0,Mathf.Cos(Time.time*37f))*8f,ForceMode.Acceleration); }
 /// <summary>
 /// Does nothing when no lock is held, so the several callers can invoke it more than once without
 /// releasing the ability control twice.
 /// </summary>
 void Release(){ if(!locked)return; if(control)control.Release(false); locked=false; if(status)status.ResumeBalance(); }
 /// <summary>
 /// Covers removal by other means, so the victim is never left locked or without balance.
 /// </summary>
 void OnDisable(){Release();} void OnDestroy(){Release();}
}

internal sealed class BlackWidowMeleeSystem {
 /// <summary>
 /// previousA and previousB are last tick's grip and tip positions, used as sweep starts. stage is
 /// the active stick index, and -1 forces a reset. hit holds victim ids already struck in the
 /// current stage.
 /// </summary>
 readonly BlackWidowCombatAI widow; WidowAttack attack; UnitRef target; float start,end; bool active,jumped; Vector3 previousA,previousB; Rigidbody limb; int stage=-1; readonly HashSet<int> hit=new HashSet<int>();
 internal BlackWidowMeleeSystem(BlackWidowCombatAI owner){widow=owner;}
 internal bool Running{get{return active;}}
 /// <summary>
 /// Calls Stop first, so a new attack never inherits the hit set, the jump flag or the limb from
 /// the previous one.
 /// </summary>
 internal void Begin(WidowAttack a,UnitRef enemy){Stop();attack=a;target=enemy;start=Time.time;end=start+WidowRules.Duration(a);active=true;widow.Visual.Switch(WidowRules.Weapon(a));}
 /// <summary>
 /// Must run once per fixed step, because swept speeds divide by Time.fixedDeltaTime. The attack
 /// ends at its duration, or when the target or the attacker dies.
 /// </summary>
 internal void Step(){ if(!active)return; if(Time.time>=end||target==null||!target.Alive||!widow.Self.Alive){Stop();return;}
  // DoubleBaton switches to its second stick (stick 1, the right weapon) at .35 s. Every other
  // attack stays on stick 0. Pistols and BatonLeft use the left side.
  float ability=Time.time-start; int stick=attack==WidowAttack.DoubleBaton&&ability>=.35f?1:0; bool leftWeapon=attack==WidowAttack.BatonLeft||attack==WidowAttack.Pistols||(attack==WidowAttack.DoubleBaton&&stick==0); bool kick=WidowRules.Kick(attack); var visual=widow.Visual; Vector3 facing=widow.Facing; var right=Vector3.Cross(Vector3.up,facing); var center=widow.Motor.Torso?widow.Motor.Torso.position:widow.Self.Position;
  // On a stage change the hit set is cleared, so the second baton can strike a victim the first
  // already hit. Both previous points are reset to the new limb so the first sweep does not start
  // from the old limb.
  if(stage!=stick){stage=stick;hit.Clear();limb=kick?(leftWeapon?widow.Motor.FootL:widow.Motor.FootR):(leftWeapon?widow.Motor.Left:widow.Motor.Right);previousA=previousB=limb?widow.Motor.Point(limb):center;}
  // durable is the time within the current stage. windup is 0 until .075 s and reaches 1 at .295
  // s. For example, durable .186 gives (.186-.075)/.22 ≈ .5.
  float durable=ability-(stick==1?.35f:0); float windup=Mathf.Clamp01((durable-.075f)/.22f); bool baton=WidowRules.Weapon(attack)==WidowWeapon.Batons||attack==WidowAttack.StaffSweep; bool low=WidowRules.Low(attack); var aimPoint=low?(target.LeftFoot?target.LeftFoot.position:target.Position-Vector3.up*.65f*target.Scale):(attack==WidowAttack.Elbow?(target.Head?target.Head.position:target.Position):(target.Torso?target.Torso.position:target.Position));
  // The ready pose draws the weapon hand back and to its side. Kicks instead load the foot just
  // above the ground behind the body.
  var ready=center-facing*.17f*widow.Self.Scale+right*(leftWeapon?-.31f:.31f)*widow.Self.Scale; if(kick)ready=widow.Self.Position+Vector3.up*.03f*widow.Self.Scale-facing*.19f*widow.Self.Scale;
  if(attack==WidowAttack.Knee)aimPoint=target.Position+Vector3.up*.05f*target.Scale;
  // Sweeping forms swing the aim through an arc from -65° to 80° around the vertical as windup
  // goes from 0 to 1. Kick arcs then take their height from the target: .5 below it for low kicks,
  // .2 above otherwise.
  if(attack==WidowAttack.StaffSweep||attack==WidowAttack.SpinningKick||attack==WidowAttack.BackKick){float arc=Mathf.Lerp(-65f,80f,windup);aimPoint=center+Quaternion.AngleAxis(arc,Vector3.up)*facing*(kick?.85f:.65f)*widow.Self.Scale;if(kick)aimPoint.y=low?target.Position.y-.5f*target.Scale:target.Position.y+.2f*target.Scale;}
  // For the first .08 s the limb is held at ready with force 100. After that it is pulled toward
  // the windup point with force 165, under the motor's 180 cap.
  widow.Motor.Pose(limb,durable<.08f?ready:Vector3.Lerp(ready,aimPoint,windup),durable<.08f?100:165);
  // jumped limits the leap to once per attack. Counter sidesteps for .16 s, and the side depends
  // on the parity of the unit's Id.
  if(attack==WidowAttack.JumpKick&&!jumped){jumped=true;widow.Motor.Jump(facing,3f,2.4f);} if(attack==WidowAttack.Counter&&durable<.16f)widow.Motor.Drive(right*(widow.Self.Id%2==0?1:-1),3f,target);
  if(baton){visual.BatonYaw=attack==WidowAttack.StaffSweep?Mathf.Lerp(-95,85,windup):Mathf.Lerp(-50,28,windup);visual.BatonPitch=Mathf.Lerp(-30,32,windup);} visual.Align();
  // Unarmed hits test a sphere at the limb. Kicks use a slightly larger radius than punches.
  var hand=limb?widow.Motor.Point(limb):center;var tip=hand;float radius=(kick?.105f:.08f)*widow.Self.Scale;
  // Batons test a capsule from grip to tip along the weapon's local z axis. The staff's grip
  // reaches back to -.62 so its whole length connects.
  if(baton){var weapon=visual.Baton(leftWeapon);if(weapon){hand=weapon.TransformPoint(new Vector3(0,0,attack==WidowAttack.StaffSweep?-.62f:.05f));tip=weapon.TransformPoint(new Vector3(0,0,.59f));radius=.048f*widow.Self.Scale;}}
  // The hit window is .1 to .32 s into the stage, or .18 to .4 s for the staff, so windup and
  // recovery deal no damage.
  if(durable>=(attack==WidowAttack.StaffSweep?.18f:.1f)&&durable<=(attack==WidowAttack.StaffSweep?.4f:.32f)){
  Sweep(previousA,hand,radius);
  // Sweeping from last tick's points catches limbs fast enough to pass through a body between
  // ticks. The overlap then catches bodies already inside the shape. Speed is the larger per-tick
  // travel divided by the fixed step.
  if(baton){Sweep(previousB,tip,radius);foreach(var c in Physics.OverlapCapsule(hand,tip,radius,-1,QueryTriggerInteraction.Ignore)){var point=c.ClosestPoint(tip);Contact(c,point,Mathf.Max(Vector3.Distance(hand,previousA),Vector3.Distance(tip,previousB))/Time.fixedDeltaTime);}}else foreach(var c in Physics.OverlapSphere(hand,radius,-1,QueryTriggerInteraction.Ignore)){var point=c.ClosestPoint(hand);Contact(c,point,Vector3.Distance(hand,previousA)/Time.fixedDeltaTime);}
  }
  // Stored even outside the hit window, so the first active sweep starts from the real previous
  // position.
  previousA=hand;previousB=tip; }
 /// <summary>
 /// Casts are sorted by distance. The attacker's own colliders are skipped, and the first collider
 /// that is not a unit ends the sweep, so walls shield anything beyond them. Moves under 1 mm are
 /// ignored.
 /// </summary>
 void Sweep(Vector3 from,Vector3 to,float radius){var delta=to-from;if(delta.sqrMagnitude<.000001f)return;foreach(var h in Physics.SphereCastAll(from,radius,delta.normalized,delta.magnitude,-1,QueryTriggerInteraction.Ignore).OrderBy(h=>h.distance)){if(World.Get(h.collider)==widow.Self)continue;if(World.Get(h.collider)==null)return;Contact(h.collider,h.point,delta.magnitude/Time.fixedDeltaTime);}}
 /// <summary>
 /// A hit needs speed of at least 1.1, a living enemy not yet struck in this stage, and a clear
 /// path from the limb to the contact point.
 /// </summary>
 void Contact(Collider c,Vector3 point,float speed){if(!active||speed<1.1f||!c)return;var victim=World.Get(c);if(victim==null||!victim.Alive||victim.Team==widow.Self.Team||hit.Contains(victim.Id)||!World.ClearPath(widow.Self,limb?widow.Motor.Point(limb):widow.Self.Position,point,victim,true))return;hit.Add(victim.Id);
  // ratio is the victim's mass over the attacker's mass, with the attacker's mass floored at 1.
  // For ratio 4, ForceScale gives 1/√4 = .5, which halves the knockback. Balance is suspended only
  // when ratio ≤ 2.15. Staff and baton hits on a surviving victim also apply a .42 s WidowShock.
  float ratio=HulkCombat.Mass(victim)/Mathf.Max(1,HulkCombat.Mass(widow.Self)),force=WidowRules.ForceScale(ratio);Vector3 direction=UnitRef.Flat(victim.Position-widow.Self.Position).normalized;if(direction.sqrMagnitude<.01f)direction=widow.Facing;victim.Damage(WidowRules.Damage(attack),direction,widow.Self);victim.AddVelocity(direction*(WidowRules.Kick(attack)?2.8f:1.45f)*force+Vector3.up*.22f*force,3.3f);if(victim.Alive){if(ratio<=2.15f)WebStatus.For(victim).SuspendBalance(WidowRules.Low(attack)?.65f:.24f);if(WidowRules.Weapon(attack)==WidowWeapon.Batons||attack==WidowAttack.StaffSweep)WidowShock.Apply(victim,widow.Self,.42f);}WidowEffects.Impact(point);if(WidowRules.Weapon(attack)!=WidowWeapon.Unarmed)WidowEffects.Arc(point,point+Vector3.up*.2f,.12f,.018f);}
 /// <summary>
 /// Resets every per-attack field and the baton angles, so Running is false and the next Begin
 /// starts clean.
 /// </summary>
 internal void Stop(){active=false;jumped=false;target=null;limb=null;hit.Clear();stage=-1;if(widow.Visual)widow.Visual.BatonYaw=widow.Visual.BatonPitch=0;}
}

internal sealed class BlackWidowMotor {
 readonly UnitRef self;internal readonly IronManMotor Native;bool begun;readonly Quaternion hipOffset,torsoOffset,headOffset;
 /// <summary>
 /// Records each part's rotation relative to the unit's facing at construction. Acrobatics later
 /// reapplies these offsets so the parts keep their rest orientation while the whole pose turns.
 /// </summary>
 internal BlackWidowMotor(UnitRef u){self=u;Native=new IronManMotor(u,true);var rest=Quaternion.LookRotation(u.Forward.sqrMagnitude>.01f?u.Forward:Vector3.forward);hipOffset=Quaternion.Inverse(rest)*u.Main.rotation;torsoOffset=Torso?Quaternion.Inverse(rest)*Torso.rotation:hipOffset;headOffset=Head?Quaternion.Inverse(rest)*Head.rotation:hipOffset;}
 internal Rigidbody Left{get{return Native.Left;}} internal Rigidbody Right{get{return Native.Right;}} internal Rigidbody FootL{get{return Native.FootL;}} internal Rigidbody FootR{get{return Native.FootR;}} internal Rigidbody Torso{get{return Native.Torso;}} internal Rigidbody Head{get{return Native.Head;}} internal bool Grounded{get{return Native.Grounded;}}
 internal Vector3 Point(Rigidbody body){return Native.Point(body);} internal Vector3 Hand(bool left){return Native.Hand(left);} internal Vector3 Foot(bool left){return Native.Foot(left);}
 internal void Begin(){if(begun)return;begun=true;Native.Begin();}
 /// <summary>
 /// Roll torque is added only when the roll is above .1 and the main body is not kinematic.
 /// </summary>
 internal void Hold(Vector3 facing,float crouch=1,bool support=true,float roll=0){Native.EnsureAuthority();Native.Stabilize(facing,crouch,0,support,.7f);if(Mathf.Abs(roll)>.1f&&self.Main&&!self.Main.isKinematic)self.Main.AddTorque(facing*roll,ForceMode.Acceleration);}
 internal void Gait(Vector3 direction,float speed,float crouch=1,bool air=false){Native.Gait(direction,speed,crouch,air);}
 /// <summary>
 /// Caps the requested speed at 7.8 before passing it on.
 /// </summary>
 internal void Drive(Vector3 direction,float speed,UnitRef target=null){Native.Drive(direction,Mathf.Min(7.8f,speed),target);}
 internal void Hands(Vector3 facing){var right=Vector3.Cross(Vector3.up,facing);var center=Torso?Torso.position:self.Position;Pose(Left,center-right*.34f*self.Scale+facing*.3f*self.Scale,75);Pose(Right,center+right*.34f*self.Scale+facing*.28f*self.Scale,75);}
 /// <summary>
 /// Arm goals are clamped to .73×Scale from a shoulder rest point beside and above the torso. Foot
 /// goals are clamped to 1.04×Scale from the unit's position, and force is capped at 180. The main
 /// body is never posed.
 /// </summary>
 internal void Pose(Rigidbody limb,Vector3 goal,float force=130){if(!limb||limb==self.Main)return;var anchor=Torso?Torso.position:self.Position;if(limb==Left||limb==Right){var rest=anchor+Vector3.Cross(Vector3.up,self.Forward)*(limb==Left?-.25f:.25f)*self.Scale+Vector3.up*.12f*self.Scale;goal=rest+Vector3.ClampMagnitude(goal-rest,.73f*self.Scale);}else if(limb==FootL||limb==FootR){goal=self.Position+Vector3.ClampMagnitude(goal-self.Position,1.04f*self.Scale);}Native.Pose(limb,goal,Mathf.Min(180,force));}
 /// <summary>
 /// Turns the transform found under "characterForwardObject" to the flattened direction, ignoring
 /// near-zero directions.
 /// </summary>
 internal void Turn(Vector3 direction){var visual=R.Get<Transform>(self.Data,"characterForwardObject",null);if(visual&&direction.sqrMagnitude>.01f)visual.rotation=Quaternion.LookRotation(UnitRef.Flat(direction).normalized,Vector3.up);}
 /// <summary>
 /// Jumps only when a floor is found. Horizontal speed is capped at 7 and upward speed at
 /// WidowRules.MaxUp.
 /// </summary>
 internal void Jump(Vector3 direction,float speed,float up){if(!Native.FindFloor(0f))return;self.AddVelocity(UnitRef.Flat(direction).normalized*Mathf.Min(7f,speed)+Vector3.up*Mathf.Min(WidowRules.MaxUp,up),9);}
 /// <summary>
 /// kind 2 is a low crouched hold. As phase advances, kind 0 pitches through 360°, kind 3 through
 /// 300°, and kind 1 sways up to 18° of roll.
 /// </summary>
 internal void Acrobatics(Vector3 facing,int kind,float phase){if(kind==2){Hold(facing,.42f,true);return;}
  Native.EnsureAuthority();
  // Drive the whole pose, preserving each part's rest orientation.
  var rest=Quaternion.LookRotation(facing,Vector3.up);
  float angle=kind==3?phase*300f:(kind==0?phase*360f:Mathf.Sin(phase*Mathf.PI)*18f);
  var goal=rest*Quaternion.Euler(kind==1?0:angle,0,kind==1?angle:0);
  Rotate(self.Main,goal*hipOffset);Rotate(Torso,goal*torsoOffset);Rotate(Head,goal*headOffset);
  Pose(FootL,self.Position+rest*new Vector3(-.16f,-.35f,-.15f)*self.Scale,95);Pose(FootR,self.Position+rest*new Vector3(.16f,-.3f,.1f)*self.Scale,95);
 }
 /// <summary>
 /// Applies PD torque toward the goal: the angle is wrapped to ±180°, with gain 135 and
 /// angular-velocity damping 8, and the result is clamped to 190. Non-finite angles or axes from
 /// near-identity differences are skipped.
 /// </summary>
 static void Rotate(Rigidbody body,Quaternion goal){if(!body||body.isKinematic)return;var diff=goal*Quaternion.Inverse(body.rotation);diff.ToAngleAxis(out float angle,out Vector3 axis);if(angle>180)angle-=360;if(!WidowRules.Finite(angle)||!HulkCombat.Finite(axis))return;body.AddTorque(Vector3.ClampMagnitude(axis*angle*Mathf.Deg2Rad*135-body.angularVelocity*8,190),ForceMode.Acceleration);}
 internal void Limit(){HulkCombat.Cap(self,WidowRules.MaxSpeed);self.CapOwnMotion(WidowRules.MaxSpeed,WidowRules.MaxUp);}
 /// <summary>
 /// Clears begun, so Begin can start the native motor again after disposal.
 /// </summary>
 internal void Dispose(bool restore){Native.Dispose(restore,false);begun=false;}
}

internal static class WidowRules {
 internal const float Health=720,Speed=1.55f,Size=.95f,Mass=.95f,MaxSpeed=13,MaxUp=6,MaxAngular=10,MinimumAggression=.75f,CalmCooldown=34,CalmSeconds=7,CalmContact=1.65f,CalmTimeout=3.4f,CalmMaxDistance=8,SmokeSeconds=3.8f,SmokeRadius=2.7f,TeamCooldown=29;
 internal const int Cost=2100;
 /// <summary>
 /// A throw needs a living, unheld, unprotected target with a finite positive mass ratio up to 2.15
 /// and a height ratio up to 1.32.
 /// </summary>
 internal static bool Finite(float v){return !float.IsNaN(v)&&!float.IsInfinity(v);} internal static bool CanThrow(float mass,float height,bool held,bool alive,bool protectedForm){return alive&&!held&&!protectedForm&&Finite(mass)&&Finite(height)&&mass>0&&mass<=2.15f&&height>0&&height<=1.32f;}
 /// <summary>
 /// Uses the same 2.15 mass and 1.32 height limits as CanThrow, or enemy health above 2100.
 /// </summary>
 internal static bool Heavy(WidowSituation s){return s.MassRatio>2.15f||s.HeightRatio>1.32f||s.EnemyHP>2100;}
 internal static float Cooldown(WidowAttack a){switch(a){case WidowAttack.Takedown:return 5.8f;case WidowAttack.ArmLock:return 4.6f;case WidowAttack.BiteGrapple:return 6.8f;case WidowAttack.Bite:return 3.7f;case WidowAttack.StaffSweep:return 7;case WidowAttack.Smoke:return 11;case WidowAttack.Grapple:return 7.8f;case WidowAttack.Counter:return 2.8f;case WidowAttack.Pistols:return 1.25f;case WidowAttack.DoubleBaton:return 1.7f;default:return .38f;}}
 internal static float Duration(WidowAttack a){switch(a){case WidowAttack.ArmLock:case WidowAttack.Counter:case WidowAttack.Takedown:case WidowAttack.BiteGrapple:return 1.35f;case WidowAttack.Pistols:return .86f;case WidowAttack.Smoke:return .78f;case WidowAttack.Grapple:return 1.1f;case WidowAttack.DoubleBaton:return .76f;case WidowAttack.StaffSweep:return .68f;default:return .48f;}}
 /// <summary>
 /// Batons are every attack from BatonLeft to DoubleBaton, so this depends on the enum's member
 /// order.
 /// </summary>
 internal static WidowWeapon Weapon(WidowAttack a){return a==WidowAttack.Pistols?WidowWeapon.Pistols:(a==WidowAttack.StaffSweep?WidowWeapon.Staff:(a>=WidowAttack.BatonLeft&&a<=WidowAttack.DoubleBaton?WidowWeapon.Batons:WidowWeapon.Unarmed));}
 internal static WidowState State(WidowAttack a){if(a==WidowAttack.Pistols)return WidowState.PistolCombat;if(a==WidowAttack.BiteGrapple||a==WidowAttack.Bite)return a==WidowAttack.Bite?WidowState.WidowsBite:WidowState.Takedown;if(a==WidowAttack.Takedown||a==WidowAttack.ArmLock)return WidowState.Takedown;if(a==WidowAttack.Grapple)return WidowState.Grapple;if(a==WidowAttack.Smoke)return WidowState.SmokeReposition;if(a==WidowAttack.Counter)return WidowState.Counter;return Weapon(a)==WidowWeapon.Unarmed?WidowState.MeleeCombat:WidowState.BatonCombat;}
 internal static float Damage(WidowAttack a){switch(a){case WidowAttack.Elbow:return 35;case WidowAttack.Knee:return 38;case WidowAttack.QuickKick:case WidowAttack.BackKick:return 39;case WidowAttack.SpinningKick:case WidowAttack.JumpKick:return 48;case WidowAttack.Sweep:case WidowAttack.LowKick:return 24;case WidowAttack.BatonLeft:case WidowAttack.BatonRight:return 31;case WidowAttack.DoubleBaton:return 27;case WidowAttack.StaffSweep:return 42;case WidowAttack.Counter:return 36;default:return 26;}}
 /// <summary>
 /// Kick depends on QuickKick through LowKick being contiguous in the enum.
 /// </summary>
 internal static bool Kick(WidowAttack a){return a>=WidowAttack.QuickKick&&a<=WidowAttack.LowKick;} internal static bool Low(WidowAttack a){return a==WidowAttack.Sweep||a==WidowAttack.LowKick;}
 /// <summary>
 /// Clamped to between .08 and 1.15, and 0 for invalid ratios. A ratio of .5 gives 1/√.5 ≈ 1.41,
 /// clamped to 1.15.
 /// </summary>
 internal static float ForceScale(float massRatio){if(!Finite(massRatio)||massRatio<=0)return 0;return (float)Math.Min(1.15,Math.Max(.08,1/Math.Sqrt(massRatio)));}
 /// <summary>
 /// Counts as a threat only when impact is .11 to .6 s away, the projectile's speed is 3 to 95, and
 /// it will miss by less than .78×scale.
 /// </summary>
 internal static bool ProjectileThreat(float time,float miss,float speed,float scale){return Finite(time)&&Finite(miss)&&Finite(speed)&&scale>0&&time>.11f&&time<.6f&&speed>=3&&speed<=95&&miss<.78f*scale;}
}

// Deterministic state clock and style history.
internal sealed class WidowCombatClock {
 /// <summary>
 /// ready maps each attack to the time its cooldown ends. AttackRequired forces the next choice to
 /// be a real attack.
 /// </summary>
 readonly Dictionary<WidowAttack,float> ready=new Dictionary<WidowAttack,float>();internal WidowState State;internal WidowAttack Attack;internal float Start,End,LastAttack=-100,EvadeReady,RetreatReady;internal bool AttackRequired;int style;
 internal bool Free{get{return State==WidowState.Idle;}} internal bool Available(WidowAttack a,float now){float at;return !ready.TryGetValue(a,out at)||now>=at;}
 /// <summary>
 /// Smoke and Grapple do not count as attacks. They leave LastAttack unchanged and set
 /// AttackRequired instead.
 /// </summary>
 internal bool Enter(WidowAttack a,float now){if(!Free||!Available(a,now)||!WidowRules.Finite(now))return false;Attack=a;State=WidowRules.State(a);Start=now;End=now+WidowRules.Duration(a);ready[a]=now+WidowRules.Cooldown(a);if(a!=WidowAttack.Smoke&&a!=WidowAttack.Grapple){LastAttack=now;AttackRequired=false;}else AttackRequired=true;return true;}
 /// <summary>
 /// Allowed only within 1.6 s of an attack. The dodge itself sets AttackRequired, so two dodges in
 /// a row cannot happen. A retreat lasts longer and blocks retreat-grapples for 7 s.
 /// </summary>
 internal bool Evade(float now,bool retreat){if(!Free||now<EvadeReady||AttackRequired||now-LastAttack>1.6f)return false;State=WidowState.Dodge;Start=now;End=now+(retreat?.55f:.32f);EvadeReady=now+1.15f;RetreatReady=retreat?now+7:RetreatReady;AttackRequired=true;return true;}
 /// <summary>
 /// Dead is never cleared by Finish, and a dead clock never expires.
 /// </summary>
 internal void Finish(){if(State!=WidowState.Dead)State=WidowState.Idle;End=0;} internal bool Expired(float now){return !Free&&State!=WidowState.Dead&&now>=End;}
 internal WidowAttack? Select(WidowSituation s,float now){if(!Free||!WidowRules.Finite(s.Distance)||s.Distance<0)return null;
  // After 1.6 s without an attack, smoke and grapple give way to attacks.
  bool required=AttackRequired||now-LastAttack>1.6f;
  // Beyond 3.2 units only the ranged options are tried: grapple a fast enemy, bite when threatened
  // or facing a heavy target, or pistols past 10 units, against ranged foes, or against heavy
  // targets. If none apply, it returns null rather than a melee attack.
  if(!required&&s.Crowd>=4&&s.Distance<6&&Available(WidowAttack.Smoke,now))return WidowAttack.Smoke; if(!required&&WidowRules.Heavy(s)&&s.Distance<4.3f&&now>=RetreatReady&&s.Grounded&&Available(WidowAttack.Grapple,now))return WidowAttack.Grapple; if(s.Threat&&s.Distance<3&&Available(WidowAttack.Counter,now))return WidowAttack.Counter; if(s.Distance>3.2f){if(!required&&s.CanGrapple&&s.Distance<7&&s.EnemySpeed>3&&Available(WidowAttack.Grapple,now))return WidowAttack.Grapple;if(s.Clear&&s.Distance<8&&Available(WidowAttack.Bite,now)&&(s.Threat||WidowRules.Heavy(s)))return WidowAttack.Bite;if(s.Clear&&s.Distance<=34&&Available(WidowAttack.Pistols,now)&&(s.Distance>10||s.Ranged>0||WidowRules.Heavy(s)))return WidowAttack.Pistols;return null;}
  if(s.CanGrapple&&Available(WidowAttack.Takedown,now)&&(s.Staggered||s.EnemySpeed>3))return WidowAttack.Takedown;
  if(s.CanGrapple&&Available(WidowAttack.BiteGrapple,now)&&s.EnemyHP>300)return WidowAttack.BiteGrapple; if(s.Crowd>=3&&Available(WidowAttack.StaffSweep,now))return WidowAttack.StaffSweep;
  if(WidowRules.Heavy(s)&&Available(WidowAttack.Bite,now))return WidowAttack.Bite;
  // Rotate through the close-range forms, starting one further each time.
  var pool=new[]{WidowAttack.BatonLeft,WidowAttack.Elbow,WidowAttack.Knee,WidowAttack.BatonRight,WidowAttack.Sweep,WidowAttack.QuickKick,WidowAttack.DoubleBaton,WidowAttack.Punch,WidowAttack.SpinningKick,WidowAttack.BackKick,WidowAttack.LowKick,WidowAttack.JumpKick,WidowAttack.ArmLock};int offset=style++%pool.Length;for(int i=0;i<pool.Length;i++){var choice=pool[(offset+i)%pool.Length];if(choice!=WidowAttack.ArmLock||s.CanGrapple)if(Available(choice,now))return choice;}return null;}
 /// <summary>
 /// Makes the state permanent, since Finish and Expired both leave Dead untouched.
 /// </summary>
 internal void Die(){State=WidowState.Dead;End=0;}
}
}
