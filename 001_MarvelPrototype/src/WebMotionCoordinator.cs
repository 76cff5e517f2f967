/*
 * Two web attacks grab an enemy with ropes from the hero's hands, lift it and hurl it. The throw
 * aims the body at a second enemy or straight down, and the slam drives it into the ground. Each
 * runs Begin once, then steps in FixedUpdate, and handles collisions on the victim's bodies in
 * Impact. While active, each raises the victim's WebStatus.PhysicsOverrides counter and disables
 * any WebCocoon on it, and Stop undoes both. CanLift refuses a victim whose counter is above zero,
 * so a second lift is turned away while one holds the unit.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MarvelPrototype
{
 public sealed class SpiderWebEnemyThrow : SpiderSpecialAttack
 {
  /// <summary>
  /// Ids of bystanders already struck; Impact hits at most three, each only once.
  /// </summary>
  private readonly HashSet<int> hitUnits=new HashSet<int>();
  private bool thrown;
  private UnitRef second;
  private Vector3 liftOrigin;
  private Vector3 flightVelocity;
  private float releaseTime;
  private WebCocoon previousWeb;
  private bool previousEnabled;
  private WebStatus status;
  /// <summary>
  /// Set from the increment in Begin until Stop, so repeated Stop calls lower the shared counter
  /// once.
  /// </summary>
  private bool overrideHeld;
  /// <summary>
  /// Shared precondition: both units need a main body, and the victim must be alive and
  /// non-kinematic. It must not be in final rampage or dead, held by an override or a spider
  /// cocoon, or AI-suppressed, and must be light enough by mass and scale.
  /// </summary>
  internal static bool CanLift(UnitRef hero,UnitRef enemy)
  {
   if(hero==null||enemy==null||!hero.Main||!enemy.Main||enemy.Main.isKinematic||!enemy.Alive)return false;
   var ai=enemy.Unit.GetComponent<IronSpiderController>();
   if(ai&&(ai.Phase==IronPhase.FinalRampage||ai.Phase==IronPhase.Dead))return false;
   var current=enemy.Unit.GetComponent<SpiderAbilityControl>();
   var status=enemy.Unit.GetComponent<WebStatus>();
   if(status&&status.PhysicsOverrides>0)return false;
   return(!current||!current.SuppressAI)&&NewAbilityRules.CanThrowMass(enemy.Main.mass,hero.Main.mass,enemy.Scale,hero.Scale)&&!enemy.Unit.GetComponent<SpiderWebCocoon>();
  }
  protected override void Begin()
  {
   if(!CanLift(owner,target)||!target.Torso||!owner.RightHand){Stop();return;}
   // The old cocoon state is saved and the override counted before locking, so Stop can reverse
   // both.
   deadline=start+2.5f;liftOrigin=target.Position;status=WebStatus.For(target);previousWeb=target.Unit.GetComponent<WebCocoon>();if(previousWeb){previousEnabled=previousWeb.enabled;previousWeb.enabled=false;}status.PhysicsOverrides++;overrideHeld=true;Lock(owner,true);Lock(target,false);status.SuspendBalance(4);
   // Only ropes that were actually created are kept, so they can be cleared later.
   var ps=WebPhysicsSystem.For(owner);foreach(var h in new[]{owner.LeftHand,owner.RightHand})if(h){var r=ps.Grip(owner,h,target,target.Torso,0.7f,0.85f,true,false);if(r!=null){r.PullA=false;r.MaxAcceleration=110;r.Stiffness=180;r.MaxLinearVelocity=16;r.MaxPullForce=26000;physicalRopes.Add(r);}}
   foreach(var b in target.Bodies)if(b&&!b.isKinematic)WebPhysicsSystem.PoseImpulse(this,b,Vector3.up*7,8,16,8);
   foreach(var b in target.Bodies)Listen(b,Impact);
   Launcher.LogInfo("Web Enemy Throw: lift started, victim="+target.Unit.name+", mass="+target.Main.mass);
  }
  private void Impact(Collision collision)
  {
   if(ended||!thrown||collision.relativeVelocity.magnitude<3)return;
   var other=World.Get(collision.collider);
   if(other==null||other==owner||other==target||!other.Alive||other.Team==owner.Team||hitUnits.Count>=3||!hitUnits.Add(other.Id))return;
   var dir=flightVelocity.sqrMagnitude>0.01f?flightVelocity.normalized:owner.Forward;
   // Knockback is victim mass over bystander mass times 6, clamped to 2..10. With 80 kg hitting 40
   // kg, 12 becomes 10, plus 1 upward.
   other.Damage(95,dir,owner);WebStatus.For(other).SuspendBalance(1.6f);other.AddVelocity(dir*Mathf.Clamp(target.Main.mass/Mathf.Max(0.01f,other.Main?other.Main.mass:1)*6,2,10)+Vector3.up,11);WebCocoon.WatchDeath(other);
   target.Damage(35,-dir,owner);WebCocoon.WatchDeath(target);
   Launcher.LogInfo("Web Enemy Throw: physical collision with "+other.Unit.name);
  }
  private void FixedUpdate()
  {
   if(Invalid||!target.Main){Stop();return;}
   if(!thrown)
   {
    // While lifting, the hero's horizontal velocity is damped each step.
    if(owner.Main)foreach(var body in owner.Bodies)if(body&&!body.isKinematic)WebPhysicsSystem.PoseImpulse(this,body,-UnitRef.Flat(owner.Main.velocity),18*Time.fixedDeltaTime,12,8);
    if(!World.ClearPath(owner,owner.RightHand.position,target.Position,target,true)){Stop();return;}
    // Each hand body springs toward a point 1.15 scale above and 0.3 ahead of the hero: 18 times
    // the offset minus 4 times its velocity, capped at 35.
    var lift=target.Position.y-liftOrigin.y;foreach(var hand in new[]{owner.LeftHand,owner.RightHand}){var body=hand?hand.GetComponentInParent<Rigidbody>():null;if(body&&body!=owner.Main&&!body.isKinematic)WebPhysicsSystem.PoseImpulse(this,body,Vector3.ClampMagnitude((owner.Position+Vector3.up*1.15f*owner.Scale+owner.Forward*0.3f-body.position)*18-body.velocity*4,35)*Time.fixedDeltaTime,35*Time.fixedDeltaTime,12,8);}
    // From 0.35 s on, the nearest enemy within 18 with a clear path becomes the destination; it is
    // re-picked if that enemy dies.
    if(second==null||!second.Alive)if(Time.time>=start+0.35f)second=World.Enemies(owner,target.Position,18).Where(u=>u!=target&&World.ClearPath(owner,target.Position,u.Position,u,true)).OrderBy(u=>(u.Position-target.Position).sqrMagnitude).FirstOrDefault();
    // There is no release before 0.6 s, and failing ThrowReady ends the attack unthrown.
    if(Time.time<start+0.6f)return;if(!WebPhysicsRules.ThrowReady(Time.time-start,lift,Vector3.Distance(target.Position,owner.Position),target.Scale)){Stop();return;}
    float speed=WebPhysicsRules.ThrowSpeed(target.Main.mass,owner.Main.mass);Vector3 velocity;
    // Flight time is flat distance over speed, clamped to 0.15..0.85 s. The aim leads by the
    // destination's flat velocity (at most 3), and 0.5·g·t upward cancels the drop. For example, 6
    // m at speed 12 gives t = 0.5 and 2.45 extra upward.
    if(second!=null&&second.Alive){Vector3 point=second.Torso?second.Torso.position:second.Position;float best=Mathf.Clamp(UnitRef.Flat(point-target.Position).magnitude/speed,0.15f,0.85f);if(second.Main)point+=Vector3.ClampMagnitude(UnitRef.Flat(second.Main.velocity),3)*best;velocity=(point-target.Position)/best+Vector3.up*(0.5f*9.81f*best);}
    else velocity=Vector3.down*15;
    velocity=Vector3.ClampMagnitude(velocity,speed);
    // The spin axis is perpendicular to up and the flight direction, at speed*0.22 capped at 6.
    flightVelocity=velocity;foreach(var body in target.Bodies)if(body&&!body.isKinematic){body.velocity=velocity;body.angularVelocity=Vector3.Cross(Vector3.up,velocity.normalized)*Mathf.Min(6,speed*0.22f);}
    thrown=true;releaseTime=Time.time;ClearThreads();Unlock();ReleaseAction();if(director)director.WindupComplete(this);status.SuspendBalance(2);
    // The brain is then directed at another enemy within 13, other than the victim and the
    // destination.
    var brain=owner.Unit.GetComponent<SpiderBrain>();var direct=World.Enemies(owner,owner.Position,13f).FirstOrDefault(u=>u!=target&&u!=second);
    if(brain&&direct!=null)brain.Combo(direct,0.15f);
    Launcher.LogInfo("Web Enemy Throw: released after lift="+lift+", destination="+(second!=null?second.Unit.name:"ground"));
   }
   else
   {
    // This tracks the current path, so Impact pushes along it rather than along the launch
    // direction.
    if(target.Main&&target.Main.velocity.sqrMagnitude>0.1f)flightVelocity=target.Main.velocity;
    foreach(var body in target.Bodies)if(body&&!body.isKinematic){body.velocity=Vector3.ClampMagnitude(body.velocity,24);body.angularVelocity=Vector3.ClampMagnitude(body.angularVelocity,8);}
    if(Time.time>=releaseTime+1.8f)Stop();
   }
  }
  /// <summary>
  /// The counter drops no lower than zero and the cocoon state is restored; the ended check makes
  /// repeat calls do nothing.
  /// </summary>
  internal override void Stop(){if(ended)return;if(overrideHeld&&status){status.PhysicsOverrides=Mathf.Max(0,status.PhysicsOverrides-1);overrideHeld=false;}if(previousWeb)previousWeb.enabled=previousEnabled;base.Stop();}
 }
 public sealed class SpiderWebGroundSlam : SpiderSpecialAttack
 {
  private bool released;
  private bool overrideHeld;
  private WebStatus status;
  private WebCocoon prior;
  private bool priorEnabled;
  protected override void Begin()
  {
   // The slam needs ground within 4 times the victim's scale below it.
   RaycastHit hit;if(!SpiderWebEnemyThrow.CanLift(owner,target)||!World.GroundBelow(target.Position,4*target.Scale,out hit)){Stop();return;}
   deadline=start+1.5f;Lock(owner,true);Lock(target,false);status=WebStatus.For(target);status.PhysicsOverrides++;overrideHeld=true;status.SuspendBalance(2);
   prior=target.Unit.GetComponent<WebCocoon>();if(prior){priorEnabled=prior.enabled;prior.enabled=false;}
   foreach(var h in new[]{owner.LeftHand,owner.RightHand})if(h){var r=WebPhysicsSystem.For(owner).Grip(owner,h,target,target.Torso,0.6f,0.4f,true,false);if(r!=null){r.PullA=false;r.MaxAcceleration=70;physicalRopes.Add(r);}}
   foreach(var b in owner.Bodies)if(b&&!b.isKinematic)WebPhysicsSystem.PoseImpulse(this,b,Vector3.up*4.2f,5,10,7);
   foreach(var b in target.Bodies)if(b&&!b.isKinematic)WebPhysicsSystem.PoseImpulse(this,b,Vector3.up*5.5f,6,16,7);
   foreach(var b in target.Bodies)Listen(b,Impact);
  }
  private void FixedUpdate()
  {
   if(Invalid||!target.Main){Stop();return;}
   // At 0.3 s the ropes drop and the victim is driven down at 14, nudged along the hero's facing.
   if(!released&&Time.time>=start+0.3f){released=true;ClearThreads();Unlock();ReleaseAction();if(director)director.WindupComplete(this);foreach(var b in target.Bodies)if(b&&!b.isKinematic){b.velocity=Vector3.down*14+owner.Forward*2;b.angularVelocity=Vector3.Cross(Vector3.up,owner.Forward)*3;}}
   foreach(var b in target.Bodies)if(b&&!b.isKinematic){b.velocity=Vector3.ClampMagnitude(b.velocity,16);b.angularVelocity=Vector3.ClampMagnitude(b.angularVelocity,7);}
   if(!released)owner.CapOwnMotion(6,4);
  }
  /// <summary>
  /// Only colliders that belong to no unit count, so hitting the ground or scenery deals 135 once
  /// and ends the attack.
  /// </summary>
  private void Impact(Collision c){if(ended||!released||c.relativeVelocity.magnitude<3||World.Get(c.collider)!=null)return;target.Damage(135,Vector3.down,owner);WebCocoon.WatchDeath(target);status.SuspendBalance(1.3f);WebEffects.Burst(c.contacts.Length>0?c.contacts[0].point:target.Position,1);Stop();}
  internal override void Stop(){if(ended)return;if(overrideHeld&&status){status.PhysicsOverrides=Mathf.Max(0,status.PhysicsOverrides-1);overrideHeld=false;}if(prior)prior.enabled=priorEnabled;base.Stop();}
 }
 /// <summary>
 /// Returns the existing coordinator or adds one, giving the unit a Gate it keeps.
 /// </summary>
 public sealed class WebMotionCoordinator:MonoBehaviour{internal static WebMotionCoordinator For(UnitRef unit){var c=unit.Unit.GetComponent<WebMotionCoordinator>();return c?c:unit.Unit.gameObject.AddComponent<WebMotionCoordinator>();}internal readonly WebActionGate Gate=new WebActionGate();}
}
