/*
 * Helpers for a unit that grabs, throws and knocks back other units. HulkCombat works out unit
 * mass, decides whether a victim may be grabbed, applies damage with knockback to one unit or to
 * every unit in a radius, and clamps ragdoll velocities. HulkGrip pins one victim rigidbody to a
 * kinematic anchor with a locked joint and makes the victim limp by turning off named behaviours
 * and zeroing joint drives. It records each change so that Release can undo it. HulkCollisionLease
 * turns off collisions between two units' colliders and later restores each pair's earlier state.
 * A grip is moved by Follow each physics step, checked with Valid, and ended by Release; with
 * flight true, Release hands back the collision lease so collisions stay off while the victim is
 * thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MarvelPrototype
{
internal static class HulkCombat
{
 /// <summary>
 /// A colossal unit reports a fixed mass, and any other unit sums its non-null rigidbodies. A null
 /// unit gives 0, so callers floor the result with Mathf.Max(1, ...) before dividing by it.
 /// </summary>
 internal static float Mass(UnitRef u)
 {
  if(u==null)return 0;
  if(u.Colossal)return u.ColossalMass;
  float total=0;foreach(Rigidbody b in u.Bodies)if(b!=null)total+=b.mass;return total;
 }
 internal static bool Grabbable(UnitRef owner,UnitRef victim,float size)
 {
  // Missing units, teammates and units already carrying HulkThrownUnit are rejected before any
  // other component lookup.
  if(victim==null||victim.Unit==null||victim.Team==owner.Team||victim.Unit.GetComponent<HulkThrownUnit>()!=null)return false;
  WebStatus status=victim.Unit.GetComponent<WebStatus>();
  IronSpiderController spider=victim.Unit.GetComponent<IronSpiderController>();HulkController hulk=victim.Unit.GetComponent<HulkController>();
  if(spider!=null&&spider.BlockNormal)return false;
  if(hulk!=null&&hulk.Clock.Transforming)return false;
  // Size and mass reach the rule as ratios. A victim of scale 1 against size 2 gives 0.5, and a
  // victim of mass 80 against an owner of mass 400 gives 0.2.
  return HulkRules.CanGrab(victim.Alive,status!=null&&status.Held,victim.Scale/size,Mass(victim)/Mathf.Max(1,Mass(owner)));
 }
 internal static void Knock(UnitRef victim,UnitRef owner,Vector3 direction,float speed,float damage,float seconds)
 {
  if(victim==null||!victim.Alive||victim.Team==owner.Team)return;
  // Damage is applied first; if the unit's object is gone afterwards, no physics is applied.
  victim.Damage(damage,direction,owner);if(victim.Unit==null)return;
  // Knockback scales with the square root of owner mass over victim mass, clamped to 0.25..1.25.
  // Owner 400 against victim 100 gives 2, capped to 1.25; owner 100 against victim 400 gives 0.5.
  float massRatio=Mathf.Clamp(Mathf.Sqrt(Mass(owner)/Mathf.Max(1,Mass(victim))),.25f,1.25f);
  // A small lift is added, 12% of speed capped at 3, so speed 20 adds 2.4 upward.
  victim.AddVelocity(direction.normalized*speed*massRatio+Vector3.up*Mathf.Min(3,speed*.12f),Mathf.Min(24,speed*1.4f));
  // Only survivors have their balance suspended, and the final cap holds linear speed at 34.
  if(victim.Alive)WebStatus.For(victim).SuspendBalance(seconds);Cap(victim,34);
 }
 internal static void Burst(UnitRef owner,Vector3 point,float radius,float damage,float speed,HashSet<int> exclude=null)
 {
  // At most 24 enemies are handled. ToArray takes a snapshot before Knock changes any of them.
  foreach(UnitRef enemy in World.Enemies(owner,point,radius).Take(24).ToArray())
  {
   if(exclude!=null&&exclude.Contains(enemy.Id))continue;
   Vector3 aim=enemy.Torso!=null?enemy.Torso.position:enemy.Position;
   if(!World.ClearPath(owner,point+Vector3.up*.2f,aim,enemy,true))continue;
   // Falloff runs from 1 at the point down to 0.38 at the edge of the radius, and it scales both
   // speed and damage. At half the radius, t is 0.69.
   float t=Mathf.Lerp(1,.38f,Mathf.Clamp01(Vector3.Distance(point,aim)/radius));
   // A target straight above or below the point has no flat direction, so the owner's forward is
   // used instead.
   Vector3 direction=UnitRef.Flat(aim-point).normalized;if(direction.sqrMagnitude<.01f)direction=owner.Forward;
   Knock(enemy,owner,direction,speed*t,damage*t,1);
  }
 }
 internal static void Cap(UnitRef unit,float max)
 {
  if(unit==null)return;
  foreach(Rigidbody b in unit.Bodies)if(b!=null&&!b.isKinematic)
  {
   // Non-finite vectors are set to zero, since clamping cannot repair them. Linear velocity is
   // capped at max and angular velocity at 12.
   if(!Finite(b.velocity))b.velocity=Vector3.zero;else b.velocity=Vector3.ClampMagnitude(b.velocity,max);
   if(!Finite(b.angularVelocity))b.angularVelocity=Vector3.zero;else b.angularVelocity=Vector3.ClampMagnitude(b.angularVelocity,12);
  }
 }
 internal static bool Finite(Vector3 value)=>HulkRules.Finite(value.x)&&HulkRules.Finite(value.y)&&HulkRules.Finite(value.z);
 /// <summary>
 /// Only enabled, non-trigger colliders count, including those on inactive children.
 /// </summary>
 internal static Collider[] Colliders(UnitRef u)=>u.Unit.GetComponentsInChildren<Collider>(true).Where(c=>c!=null&&c.enabled&&!c.isTrigger).ToArray();
 internal static Vector3 Ballistic(Vector3 from,Vector3 to,float speed,float maxUp=12)
 {
  // Flight time is horizontal distance over speed, with a floor of 0.16 s, so 10 m at speed 20
  // takes 0.5 s. Vertical speed is clamped to -6..maxUp and the whole vector to 34.
  Vector3 flat=UnitRef.Flat(to-from);float time=Mathf.Max(.16f,flat.magnitude/Mathf.Max(1,speed));Vector3 velocity=flat.normalized*speed;velocity.y=Mathf.Clamp(HulkRules.VerticalLaunch(from.y,to.y,time,Physics.gravity.y),-6,maxUp);return Vector3.ClampMagnitude(velocity,34);
 }
}
internal sealed class HulkCollisionLease
{
 /// <summary>
 /// Ignore holds the ignore state a pair had before the lease took it.
 /// </summary>
 internal struct Pair{internal Collider A;internal Collider B;internal bool Ignore;}
 private readonly List<Pair> pairs=new List<Pair>();private bool released;
 internal HulkCollisionLease(UnitRef a,UnitRef b)
 {
  foreach(Collider ca in HulkCombat.Colliders(a))foreach(Collider cb in HulkCombat.Colliders(b))
  {
   // Pairs that were already ignored are recorded as ignored, so Release leaves them that way.
   bool original=Physics.GetIgnoreCollision(ca,cb);pairs.Add(new Pair{A=ca,B=cb,Ignore=original});
   if(!original)Physics.IgnoreCollision(ca,cb,true);
  }
 }
 internal void Release()
 {
  // A second call does nothing, and pairs with a destroyed collider are skipped.
  if(released)return;released=true;
  foreach(Pair p in pairs)if(p.A!=null&&p.B!=null)Physics.IgnoreCollision(p.A,p.B,p.Ignore);
  pairs.Clear();
 }
}
internal sealed class HulkGrip
{
 /// <summary>
 /// The collision lease and the CCD leases are taken before the try. If any later step throws,
 /// Release(false) undoes the steps already done and the error is rethrown.
 /// </summary>
 internal HulkGrip(HulkController owner,UnitRef victim,Rigidbody body,Vector3 point,bool left,Action<Collision,HulkGrip> contact)
 {
  Victim=victim;Body=body;Left=left;collisionLease=new HulkCollisionLease(owner.Self,victim);
  foreach(Rigidbody b in victim.Bodies)if(b!=null){WebCollisionLease.Acquire(b);ccd.Add(b);}
  try
  {
  control=SpiderAbilityControl.For(victim);control.Acquire(false);acquired=true;status=WebStatus.For(victim);status.PhysicsOverrides++;status.SuspendBalance(5.6f);
  foreach(Behaviour behaviour in victim.Unit.GetComponentsInChildren<Behaviour>(true))
  {
   if(behaviour==null)continue;
   string name=behaviour.GetType().Name;
   // Behaviours are matched by type name. Each one's previous enabled flag is kept for Release.
   if(name=="AnimationHandler"||name=="AnimationHandlerBase"||name=="Movement"||name=="WeaponHandler"||name=="UnitAI"){muscles[behaviour]=behaviour.enabled;behaviour.enabled=false;}
  }
  foreach(ConfigurableJoint stock in victim.Unit.GetComponentsInChildren<ConfigurableJoint>(true))
  {
   drives[stock]=new[]{stock.angularXDrive,stock.angularYZDrive,stock.slerpDrive};
   // With no spring and no force, the victim's joints hang limp.
   JointDrive limp=new JointDrive{positionSpring=0,positionDamper=0.1f,maximumForce=0};
   stock.angularXDrive=limp;stock.angularYZDrive=limp;stock.slerpDrive=limp;
  }
  // The anchor is kinematic, has no gravity and never collides; it only serves as the joint's
  // moving target.
  anchor=new GameObject("Marvel_Hulk_FiniteGrabAnchor");anchor.transform.position=point;anchorBody=anchor.AddComponent<Rigidbody>();anchorBody.isKinematic=true;anchorBody.useGravity=false;anchorBody.detectCollisions=false;
  joint=body.gameObject.AddComponent<ConfigurableJoint>();joint.autoConfigureConnectedAnchor=false;joint.connectedBody=anchorBody;
  // The joint meets the anchor's origin at the grab point, given in the body's local space, so the
  // hold starts without a jump.
  joint.anchor=body.transform.InverseTransformPoint(point);joint.connectedAnchor=Vector3.zero;
  joint.xMotion=joint.yMotion=joint.zMotion=ConfigurableJointMotion.Locked;joint.angularXMotion=joint.angularYMotion=joint.angularZMotion=ConfigurableJointMotion.Locked;
  // Drive strength follows victim mass clamped to 1..160. Mass 80 gives spring 30400, damper 3040
  // and maximum force 72000.
  float mass=Mathf.Clamp(HulkCombat.Mass(victim),1,160);JointDrive drive=new JointDrive{positionSpring=mass*380,positionDamper=mass*38,maximumForce=mass*900};
  joint.xDrive=joint.yDrive=joint.zDrive=drive;joint.enableCollision=false;
  // Each victim body gets a relay that passes its collisions, together with this grip, to the
  // contact callback.
  foreach(Rigidbody child in victim.Bodies)if(child!=null){SpiderCollisionRelay relay=child.gameObject.AddComponent<SpiderCollisionRelay>();relay.Hit=c=>contact(c,this);contacts.Add(relay);}
  }
  catch{Release(false);throw;}
 }
 internal bool Valid(HulkController owner)
 {
  // The grip breaks when either unit dies or when they are 3.3 owner sizes apart or more.
  if(disposed||Victim==null||!Victim.Alive||Body==null||joint==null||anchorBody==null||owner==null||!owner.Self.Alive||(owner.Self.Position-Victim.Position).magnitude>=3.3f*owner.Motor.Size)return false;
  IronSpiderController spider=Victim.Unit.GetComponent<IronSpiderController>();HulkController hulk=Victim.Unit.GetComponent<HulkController>();
  if(spider!=null&&spider.BlockNormal)return false;
  if(hulk!=null&&hulk.Clock.Transforming)return false;
  // The victim must stay under 95% of the owner's size.
  return Victim.Scale<=owner.Motor.Size*.95f;
 }
 internal void Follow(Vector3 hand)
 {
  // The anchor moves toward the hand at no more than 22 units per second of physics time.
  if(anchorBody!=null)anchorBody.MovePosition(Vector3.MoveTowards(anchorBody.position,hand,22*Time.fixedDeltaTime));
  HulkCombat.Cap(Victim,28);
 }
 internal HulkCollisionLease Release(bool flight=false)
 {
  if(disposed)return null;disposed=true;
  // Drives are zeroed and the body disconnected before Destroy, since Destroy takes effect later.
  if(joint!=null){JointDrive zero=default(JointDrive);joint.xDrive=joint.yDrive=joint.zDrive=zero;joint.connectedBody=null;UnityEngine.Object.Destroy(joint);joint=null;}
  foreach(SpiderCollisionRelay relay in contacts)if(relay!=null){relay.Hit=null;UnityEngine.Object.Destroy(relay);}contacts.Clear();
  if(acquired&&control!=null)control.Release(false);acquired=false;
  if(status!=null){status.PhysicsOverrides=Math.Max(0,status.PhysicsOverrides-1);status.ResumeBalance();}
  IronSpiderController spider=Victim!=null&&Victim.Unit!=null?Victim.Unit.GetComponent<IronSpiderController>():null;
  HulkController transformedHulk=Victim!=null&&Victim.Unit!=null?Victim.Unit.GetComponent<HulkController>():null;
  // Saved behaviour flags and joint drives are put back only when RestoreRagdollControls allows
  // it; otherwise they are discarded.
  if(Victim!=null&&HulkRules.RestoreRagdollControls(Victim.Alive,spider!=null&&spider.BlockNative,transformedHulk!=null&&transformedHulk.Clock.Used))
  {
   foreach(KeyValuePair<Behaviour,bool> item in muscles)if(item.Key!=null)item.Key.enabled=item.Value;
   foreach(KeyValuePair<ConfigurableJoint,JointDrive[]> item in drives)if(item.Key!=null){item.Key.angularXDrive=item.Value[0];item.Key.angularYZDrive=item.Value[1];item.Key.slerpDrive=item.Value[2];}
  }
  muscles.Clear();drives.Clear();
  if(anchor!=null)UnityEngine.Object.Destroy(anchor);anchor=null;anchorBody=null;
  foreach(Rigidbody b in ccd)WebCollisionLease.Release(b);ccd.Clear();
  HulkCollisionLease lease=collisionLease;collisionLease=null;
  // With flight false the lease is released here. With flight true it is returned still active,
  // and the caller must release it.
  if(!flight&&lease!=null){lease.Release();return null;}
  return lease;
 }
 internal UnitRef Victim;internal Rigidbody Body;internal bool Left;ConfigurableJoint joint;GameObject anchor;Rigidbody anchorBody;SpiderAbilityControl control;WebStatus status;bool acquired,disposed;HulkCollisionLease collisionLease;
 readonly Dictionary<Behaviour,bool>muscles=new Dictionary<Behaviour,bool>();readonly Dictionary<ConfigurableJoint,JointDrive[]>drives=new Dictionary<ConfigurableJoint,JointDrive[]>();readonly List<SpiderCollisionRelay>contacts=new List<SpiderCollisionRelay>();readonly List<Rigidbody>ccd=new List<Rigidbody>();
}
}
