/*
 * Fires and flies bow arrows as physics objects, solving a launch velocity that leads a moving
 * target under gravity at a fixed speed. HawkeyeArrowSystem checks the archer, asks
 * HawkeyeBallistics.Aim for a velocity and spawns HawkeyeArrow objects, keeping at most 16 in
 * flight. Each arrow sweeps its tip every physics step and applies a per-kind effect on impact. A
 * cluster arrow calls back into the system to split into five smaller charges that share one
 * ledger. HawkeyeAudio synthesizes its clips on first use and caches them until Release.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
namespace MarvelPrototype
{
/// <summary>
/// Tracks live arrows so the 16-arrow cap can be enforced and all of them cancelled together;
/// arrows remove themselves through Forget.
/// </summary>
public sealed class HawkeyeArrowSystem : MonoBehaviour { readonly HashSet<HawkeyeArrow> flights=new HashSet<HawkeyeArrow>(); internal HawkeyeController Archer;
 /// <summary>
 /// Returns null if the archer is missing or dead, the cap is reached, or the aim point is within
 /// 0.1 units of the release point.
 /// </summary>
 internal HawkeyeArrow Fire(HawkeyeArrowKind kind,Vector3 aim,Action<Collider,Vector3,Vector3> hook=null,GameObject webGrenade=null){ if(!Archer||Archer.Self==null||!Archer.Self.Alive||!Archer.Visual||flights.Count>=16)return null; Vector3 start=Archer.Visual.ReleasePoint,delta=aim-start; if(delta.sqrMagnitude<0.01f)return null;
  // Smoke and grapple arrows aim at the fixed point; other kinds lead the target's main body
  // velocity, clamped to 30 units per second.
  if(!World.ClearPath(Archer.Self,Archer.Self.LeftHand.position,start,Archer.Target,true))return null; Vector3 own=kind==HawkeyeArrowKind.Smoke||kind==HawkeyeArrowKind.Grapple?Vector3.zero:(Archer.Target!=null&&Archer.Target.Main?Vector3.ClampMagnitude(Archer.Target.Main.velocity,30f):Vector3.zero); RigPoint lead; float time;
  // The bow sound plays only when an arrow was actually spawned.
  if(!HawkeyeBallistics.Aim(P(start),P(aim),P(own),P(Physics.gravity),64f,out lead,out time))return null; Vector3 velocity=new Vector3(lead.X,lead.Y,lead.Z); var arrow=Launch(Archer.Self,kind,start,velocity,aim,hook,webGrenade); if(arrow)HawkeyeAudio.Play(HawkeyeSound.Bow,start); return arrow;
 }
 /// <summary>
 /// Rejects non-finite or near-zero velocities, so no arrow spawns at rest or with a NaN heading.
 /// </summary>
 internal HawkeyeArrow Launch(UnitRef owner,HawkeyeArrowKind kind,Vector3 start,Vector3 velocity,Vector3 aim,Action<Collider,Vector3,Vector3> hook=null,GameObject grenade=null,HawkeyeClusterLedger ledger=null){ if(flights.Count>=16||owner==null||!owner.Alive||!HulkCombat.Finite(velocity)||velocity.sqrMagnitude<0.001f)return null;
  // The model stays inactive until the arrow component is set up; cluster charges are drawn at
  // 0.55 of the owner's scale.
  var model=HawkeyeAssets.Arrow(null,kind,kind==HawkeyeArrowKind.ClusterCharge);model.SetActive(false);model.transform.position=start;model.transform.rotation=Quaternion.LookRotation(velocity.normalized);HawkeyeAssets.WorldScale(model.transform,owner.Scale*(kind==HawkeyeArrowKind.ClusterCharge?.55f:1f));
  // The arrow joins the set before Initialize, so a Cancel during setup can still remove it.
  var arrow=model.AddComponent<HawkeyeArrow>();flights.Add(arrow);arrow.Initialize(this,owner,kind,velocity,aim,hook,grenade,ledger);model.SetActive(true);return arrow; }
 static RigPoint P(Vector3 v)=>new RigPoint(v.x,v.y,v.z);
 /// <summary>
 /// One ledger is shared by all five charges; Blast only damages an enemy when ledger.Hit accepts
 /// its id.
 /// </summary>
 internal void Forget(HawkeyeArrow arrow){flights.Remove(arrow);} internal void Split(HawkeyeArrow parent,Vector3 point,Vector3 aim){var ledger=new HawkeyeClusterLedger();Vector3 outward=(aim-point).normalized;if(outward.sqrMagnitude<0.01f)outward=parent.transform.forward;Vector3 side=Vector3.Cross(Vector3.up,outward).normalized;
  // Five targets lie on an ellipse around the aim point: i=0 lands 1.35 to the side, i=1 (72°)
  // about 0.42 sideways and 0.43 up. Start points are spread from -0.18 to +0.18, and speed is 42
  // with no lead. A charge whose solve fails is simply skipped.
  for(int i=0;i<5;i++){float angle=i*Mathf.PI*2/5;Vector3 child=aim+side*Mathf.Cos(angle)*1.35f+Vector3.up*Mathf.Sin(angle)*.45f;Vector3 start=point+side*(i-2)*.09f;RigPoint lead;float time;if(HawkeyeBallistics.Aim(P(start),P(child),default(RigPoint),P(Physics.gravity),42f,out lead,out time))Launch(parent.Owner,HawkeyeArrowKind.ClusterCharge,start,new Vector3(lead.X,lead.Y,lead.Z),child,null,null,ledger);} HawkeyeEffects.Puff(point,new Color(1,.7f,.23f,.4f),.5f,.22f); }
 /// <summary>
 /// Iterates over a copy because Cancel calls Forget, which removes from the set during the loop.
 /// </summary>
 void OnDisable(){foreach(var arrow in flights.ToArray())if(arrow)arrow.Cancel();flights.Clear();} void OnDestroy(){foreach(var arrow in flights.ToArray())if(arrow)arrow.Cancel();flights.Clear();}
}
public sealed class HawkeyeArrow : MonoBehaviour {
 /// <summary>
 /// The ownUnit setter ignores components that World.Get cannot resolve, keeping the previous
 /// owner.
 /// </summary>
 internal UnitRef Owner; public UnityEngine.Component ownUnit{get{return Owner==null?null:Owner.Unit;}set{var owner=World.Get(value);if(owner!=null)Owner=owner;}} HawkeyeArrowSystem system;HawkeyeArrowKind kind;Rigidbody body;Collider colliderShape;Quaternion modelAlignment;Vector3 tipOffset;const float radius=.035f; public float damage{get{return kind==HawkeyeArrowKind.Normal?85f:55f;}}
 float end,splitAt;Vector3 previous,aim;bool hit,converted;Action<Collider,Vector3,Vector3> hook;HawkeyeClusterLedger ledger;
 /// <summary>
 /// Lifetime is 7 seconds. The split time is 62% of straight-line travel time, clamped to 0.09–0.45
 /// s; for example 20 units at 64 gives 0.3125×0.62 ≈ 0.19 s.
 /// </summary>
 internal void Initialize(HawkeyeArrowSystem parent,UnitRef owner,HawkeyeArrowKind type,Vector3 velocity,Vector3 target,Action<Collider,Vector3,Vector3> callback,GameObject grenade,HawkeyeClusterLedger group){system=parent;Owner=owner;kind=type;aim=target;hook=callback;ledger=group;end=Time.time+7f;previous=transform.position;splitAt=Time.time+Mathf.Clamp(Vector3.Distance(previous,target)/velocity.magnitude*.62f,.09f,.45f);modelAlignment=Quaternion.identity;tipOffset=Vector3.forward*.78f;
  // The tip sits 0.78 forward of the pivot, so the object is moved back until the tip starts at
  // the release point. An attached grenade loses its rigidbody and colliders so it only rides
  // along.
  transform.rotation=Quaternion.LookRotation(velocity.normalized);transform.position-=transform.TransformVector(tipOffset);previous=transform.TransformPoint(tipOffset);if(grenade){grenade.transform.SetParent(transform,false);grenade.transform.localPosition=tipOffset+Quaternion.Inverse(modelAlignment)*(Vector3.back*.045f);grenade.transform.localRotation=Quaternion.identity;grenade.transform.localScale=Vector3.one*.7f;var old=grenade.GetComponent<Rigidbody>();if(old)Destroy(old);foreach(var extra in grenade.GetComponents<Collider>())extra.enabled=false;}
  // The small sphere at the tip uses continuous dynamic detection. Collisions with every
  // teammate's colliders and any teammate captain's shield are ignored from the start.
  var collider=gameObject.AddComponent<SphereCollider>();collider.radius=radius;collider.center=tipOffset;colliderShape=collider;body=gameObject.AddComponent<Rigidbody>();body.mass=.055f;body.isKinematic=false;body.detectCollisions=true;body.drag=0;body.useGravity=true;body.collisionDetectionMode=CollisionDetectionMode.ContinuousDynamic;body.interpolation=RigidbodyInterpolation.Interpolate;body.velocity=velocity;foreach(var u in World.Units.Where(u=>u.Unit&&u.Team==owner.Team)){foreach(var c in u.Unit.GetComponentsInChildren<Collider>()){if(c)Physics.IgnoreCollision(colliderShape,c,true);}var cap=u.Unit.GetComponent<CaptainController>();if(cap&&cap.Shield&&cap.Shield.Collider)Physics.IgnoreCollision(colliderShape,cap.Shield.Collider,true);}}
 /// <summary>
 /// Each step sphere-casts from the previous tip position to the current one, nearest hit first,
 /// catching hits a fast arrow could pass through. A cluster arrow splits in mid-air once splitAt
 /// passes, even without a hit.
 /// </summary>
 void FixedUpdate(){if(converted)return;if(GetComponent<CaptainReflectedProjectile>()){AdoptReflection();return;}if(!World.InBattle||Owner==null||!Owner.Unit||Time.time>=end||!body){Cancel();return;}if(hit)return;Vector3 current=transform.TransformPoint(tipOffset),sweep=current-previous;if(sweep.sqrMagnitude>.00001f)foreach(var contact in Physics.SphereCastAll(previous,radius,sweep.normalized,sweep.magnitude,~0,QueryTriggerInteraction.Ignore).OrderBy(h=>h.distance))if(Impact(contact.collider,contact.point,contact.normal))return;previous=current;if(body.velocity.sqrMagnitude>.2f)body.MoveRotation(Quaternion.LookRotation(body.velocity.normalized)*modelAlignment);if(kind==HawkeyeArrowKind.Cluster&&Time.time>=splitAt){system.Split(this,current,aim);Cancel();}}
 /// <summary>
 /// Falls back to the arrow's position and reversed forward when the collision reports no contact
 /// points.
 /// </summary>
 void OnCollisionEnter(Collision collision){if(collision.contacts.Length!=0)Impact(collision.collider,collision.contacts[0].point,collision.contacts[0].normal);else Impact(collision.collider,transform.position, -transform.forward);}
 /// <summary>
 /// Returns true when the arrow is finished, which stops the sweep loop, and false when the
 /// collider should be passed through.
 /// </summary>
 bool Impact(Collider shape,Vector3 point,Vector3 normal){if(Owner==null||!Owner.Unit||!World.InBattle){Cancel();return true;}if(hit||converted||!shape||shape.transform==transform||shape.transform.IsChildOf(transform))return false;if(GetComponent<CaptainReflectedProjectile>()){AdoptReflection();return true;}
  // Friendly arrows never collide with each other.
  var arrow=shape.GetComponentInParent<HawkeyeArrow>();if(arrow&&arrow.Owner!=null&&Owner!=null&&arrow.Owner.Team==Owner.Team)return false;
  // Teammates and friendly shields are ignored, and an enemy shield may reflect the arrow. Hooks
  // are cleared before being invoked, so they run at most once. Normal arrows and grapples hitting
  // plain surfaces (1.3 s) stick instead of being destroyed; every other path ends in Cancel.
  var target=World.Get(shape);if(target!=null&&(target==Owner||target.Team==Owner.Team))return false;var contact=shape.GetComponent<CaptainShieldContact>();if(contact&&contact.Shield&&contact.Shield.Captain&&contact.Shield.Captain.Self!=null&&contact.Shield.Captain.Self.Team==Owner.Team)return false;if(contact&&contact.Shield&&contact.Shield.TryReflect(body,transform,normal)){AdoptReflection();return true;}hit=true;HawkeyeEffects.Puff(point,HawkeyeAssets.ArrowColor(kind),.24f,.22f);Vector3 direction=body.velocity.sqrMagnitude>.01f?body.velocity.normalized:transform.forward;switch(kind){case HawkeyeArrowKind.Normal:if(target!=null&&target.Alive){target.Damage(85f,direction,Owner);target.AddVelocity(direction*.65f,1f);}Stick(shape,point);return true;case HawkeyeArrowKind.Explosive:if(target!=null&&target.Alive)target.Damage(35f,direction,Owner);Blast(point,3.1f,110f,4.7f);break;case HawkeyeArrowKind.Shock:HawkeyeAudio.Play(HawkeyeSound.Shock,point);if(target!=null&&target.Alive){target.Damage(55f,direction,Owner);HawkeyeDisorient.Apply(target,1.45f,true);target.AddVelocity(direction*1.5f+Vector3.down*.8f,3f);}HawkeyeEffects.Puff(point,new Color(.25f,.74f,1f,.4f),.5f,.45f);{var local=hook;hook=null;if(local!=null)local(shape,point,normal);}break;case HawkeyeArrowKind.Smoke:HawkeyeSmoke.Spawn(Owner,point);break;case HawkeyeArrowKind.Grapple:{var local=hook;hook=null;if(local!=null)local(shape,point,normal);}if(target==null&&!contact){Stick(shape,point,duration:1.3f);return true;}break;case HawkeyeArrowKind.Sonic:HawkeyeAudio.Play(HawkeyeSound.Sonic,point);HawkeyeEffects.Pulse(point,3.7f);foreach(var enemy in Nearby(point,3.7f,7)){MarvelAttackTag.Run("sonic arrow",()=>enemy.Damage(18f,direction,Owner));HawkeyeDisorient.Apply(enemy,1.65f,false);enemy.AddVelocity((enemy.Position-point).normalized*1.7f,2.5f);}break;case HawkeyeArrowKind.Acid:if(target!=null&&target.Alive){target.Damage(38f,direction,Owner);HawkeyeAcid.Apply(target,Owner);}HawkeyeEffects.Puff(point,new Color(.42f,.85f,.14f,.5f),.65f,.45f);break;case HawkeyeArrowKind.Cluster:system.Split(this,point-direction*.45f,aim);break;case HawkeyeArrowKind.ClusterCharge:Blast(point,1.3f,55f,2.5f);break;case HawkeyeArrowKind.WebCombo:HawkeyeWebBurst.Apply(Owner,point);break;}Cancel();return true;}
 /// <summary>
 /// Returns up to cap enemies inside the radius with a clear line to their torso (or position),
 /// nearest first, as an array so the query is not re-run.
 /// </summary>
 IEnumerable<UnitRef> Nearby(Vector3 point,float radius,int cap)=>World.Enemies(Owner,point,radius).Where(e=>World.ClearPath(Owner,point+Vector3.up*.1f,e.Torso?e.Torso.position:e.Position,e,true)).OrderBy(e=>(e.Position-point).sqrMagnitude).Take(cap).ToArray();
 /// <summary>
 /// Falloff runs from 1 at the centre to 0.55 at the edge; radius 3.1 and amount 110 give an enemy
 /// 1.55 away 0.775, which is 85.25 damage. Survivors lose balance and are pushed flat outward plus
 /// upward.
 /// </summary>
 void Blast(Vector3 point,float radius,float amount,float force){HawkeyeAudio.Play(HawkeyeSound.Impact,point);HawkeyeEffects.Puff(point,new Color(1,.52f,.18f,.6f),radius,.5f);foreach(var enemy in Nearby(point,radius,8))if(ledger==null||ledger.Hit(enemy.Id)){Vector3 offset=enemy.Position-point;float falloff=1f-Mathf.Clamp01(offset.magnitude/radius)*.45f;enemy.Damage(amount*falloff,offset.normalized,Owner);if(enemy.Alive){WebStatus.For(enemy).SuspendBalance(.7f);enemy.AddVelocity(UnitRef.Flat(offset).normalized*force*falloff+Vector3.up*1.3f,6f);}}}
 /// <summary>
 /// Stick makes the body kinematic, places the tip at the hit point and parents the arrow keeping
 /// its world pose. Resetting end lets FixedUpdate cancel it after the duration. After
 /// AdoptReflection the converted flag turns FixedUpdate, Impact and Cancel into no-ops and leaves
 /// the object alive.
 /// </summary>
 void Stick(Collider shape,Vector3 point,float duration=1.7f){body.velocity=Vector3.zero;body.isKinematic=true;body.detectCollisions=false;colliderShape.enabled=false;end=Time.time+duration;transform.position=point-transform.TransformVector(tipOffset);transform.SetParent(shape.transform,true);} void AdoptReflection(){converted=true;if(system)system.Forget(this);hook=null;enabled=false;} internal void Cancel(){if(converted)return;if(system)system.Forget(this);system=null;hook=null;Destroy(gameObject);} void OnDisable(){if(!converted)Cancel();} void OnDestroy(){if(system)system.Forget(this);hook=null;}
}
/// <summary>
/// Webs enemies around a point and pins each to a nearby surface when one is found.
/// </summary>
internal static class HawkeyeWebBurst {
 /// <summary>
 /// Radius is 3.4×√2 ≈ 4.81, with at most 14 nearest enemies in clear line. Blocking iron-spider
 /// units and already held units are skipped. Others get a 4.2 s restraint to a surface within
 /// 5×scale, or else a snare and an outward push.
 /// </summary>
 internal static void Apply(UnitRef source,Vector3 point){ float radius=3.4f*Mathf.Sqrt(2f);WebEffects.Burst(point,radius);foreach(var enemy in World.Enemies(source,point,radius).Where(e=>World.ClearPath(source,point+Vector3.up*.1f,e.Position,e,true)).OrderBy(e=>(e.Position-point).sqrMagnitude).Take(14).ToArray()){var iron=enemy.Unit.GetComponent<IronSpiderController>();if(iron&&iron.BlockNormal)continue;var status=WebStatus.For(enemy);if(status.Held)continue;status.SuspendBalance(4.2f);WebEffects.Wrap(enemy,false,4.2f);WebCocoon.WatchDeath(enemy);RaycastHit surface;if(WebSurfaces.Nearest(enemy.Position,5f*enemy.Scale,out surface,true)){Vector3 toward=(surface.point-enemy.Position).normalized;foreach(var piece in enemy.Bodies)if(piece&&!piece.isKinematic)WebPhysicsSystem.Impulse(piece,toward*6f+Vector3.up*.4f,7f,12f,8f);enemy.Unit.gameObject.AddComponent<WebSurfaceRestraint>().Begin(enemy,surface,4.2f,source);}else{status.Snare(4.2f);enemy.AddVelocity(UnitRef.Flat(enemy.Position-point).normalized*3f,4f);}}}
}
/// <summary>
/// Clips are cached in a four-slot array indexed by the enum value, so each sound is synthesized
/// once.
/// </summary>
internal static class HawkeyeAudio {
 static readonly AudioClip[] clips=new AudioClip[4];static float nextImpact;
 /// <summary>
 /// Impact sounds are throttled to one per 0.08 s.
 /// </summary>
 internal static void Play(HawkeyeSound kind,Vector3 point){if(!World.InBattle)return;if(kind==HawkeyeSound.Impact&&Time.time<nextImpact)return;if(kind==HawkeyeSound.Impact)nextImpact=Time.time+.08f;int index=(int)kind;var clip=clips[index];
  // Builds a 22050 Hz mono clip with exponential decay and a roughly 0.8 ms attack ramp (t×1200
  // reaches 1). The bow stacks 440/880/1320 Hz, and the sonic sweep falls from 150 Hz to 72 Hz at
  // 0.6 s. The seeded random makes each noise clip repeat identically.
  if(!clip){float duration=kind==HawkeyeSound.Sonic?.6f:(kind==HawkeyeSound.Bow?.24f:.3f);int frames=(int)(22050*duration);float[] data=new float[frames];System.Random random=new System.Random(3571+index);float smooth=0;for(int i=0;i<frames;i++){float t=i/22050f,envelope=Mathf.Exp(-t*(kind==HawkeyeSound.Sonic?6f:18f)),value;if(kind==HawkeyeSound.Bow)value=(Mathf.Sin(t*440*6.2831855f)+.36f*Mathf.Sin(t*880*6.2831855f)+.16f*Mathf.Sin(t*1320*6.2831855f))*.48f;else if(kind==HawkeyeSound.Sonic)value=Mathf.Sin(6.2831855f*(150f*t-65f*t*t))*.55f+Mathf.Sin(t*690*6.2831855f)*.15f;else{float noise=(float)random.NextDouble()*2-1;smooth=Mathf.Lerp(smooth,noise,.12f);value=kind==HawkeyeSound.Shock?noise*.45f+Mathf.Sin(t*80*6.2831855f)*.25f:smooth*.8f+Mathf.Sin(t*75*6.2831855f)*.45f;}data[i]=Mathf.Clamp(value*envelope*Mathf.Min(1,t*1200),-1,1);}clip=AudioClip.Create("Hawkeye_Authored_"+kind,frames,1,22050,false);clip.SetData(data,0);clips[index]=clip;}
  // Each play spawns its own 3D source with linear rolloff between 2 and 26 units, removed just
  // after the clip ends.
  var object_=new GameObject("Marvel_Hawkeye_Sound_"+kind){transform={position=point}};var source=object_.AddComponent<AudioSource>();source.clip=clip;source.playOnAwake=false;source.spatialBlend=1;source.volume=kind==HawkeyeSound.Sonic?.23f:.15f;source.minDistance=2;source.maxDistance=26;source.rolloffMode=AudioRolloffMode.Linear;source.Play();object_.AddComponent<HawkeyeSoundLifetime>().End=Time.time+clip.length+.08f;}
 /// <summary>
 /// Destroys the cached clips so the next Play synthesizes them again, and resets the impact
 /// throttle.
 /// </summary>
 internal static void Release(){foreach(var clip in clips)if(clip)UnityEngine.Object.Destroy(clip);Array.Clear(clips,0,clips.Length);nextImpact=0;}
}
/// <summary>
/// Also removes the sound object as soon as the battle ends.
/// </summary>
public sealed class HawkeyeSoundLifetime:MonoBehaviour{internal float End;void Update(){if(!World.InBattle||Time.time>=End)Destroy(gameObject);}}
internal static class HawkeyeBallistics {
 /// <summary>
 /// Searches for the flight time t where the lead-adjusted offset minus the gravity drop has length
 /// speed×t. It scans 512 steps up to maxTime and bisects the first sign change 32 times; 32 units
 /// at 64 gives maxTime 0.5×4+1 = 3 s. The solution is rejected unless its speed is within 0.05 of
 /// the requested speed.
 /// </summary>
 internal static bool Aim(RigPoint from,RigPoint target,RigPoint targetVelocity,RigPoint gravity,float speed,out RigPoint velocity,out float time){velocity=default(RigPoint);time=0;if(!Finite(from)||!Finite(target)||!Finite(targetVelocity)||!Finite(gravity)||!HulkRules.Finite(speed)||speed<1f||speed>150f)return false;RigPoint offset=target-from;if(offset.Length<.025f)return false;float maxTime=Math.Min(7f,Math.Max(2f,offset.Length/speed*4f+1f));float a=.001f;float fa=Error(offset,targetVelocity,gravity,speed,a);const int steps=512;for(int i=1;i<=steps;i++){float b=maxTime*i/steps,fb=Error(offset,targetVelocity,gravity,speed,b);if(fb<=0&&fa>=0){float lo=a,hi=b;for(int j=0;j<32;j++){float mid=(lo+hi)*.5f;if(Error(offset,targetVelocity,gravity,speed,mid)>0)lo=mid;else hi=mid;}time=(lo+hi)*.5f;velocity=(offset+targetVelocity*time-gravity*(.5f*time*time))/time;return Finite(velocity)&&Math.Abs(velocity.Length-speed)<.05f;}a=b;fa=fb;}return false;}
 /// <summary>
 /// Positive while the required displacement is longer than speed×t can cover, and negative once
 /// the arrow could arrive in time.
 /// </summary>
 static float Error(RigPoint offset,RigPoint lead,RigPoint gravity,float speed,float time){RigPoint position=offset+lead*time-gravity*(.5f*time*time);return RigPoint.Dot(position,position)-speed*speed*time*time;}
 static bool Finite(RigPoint p)=>HulkRules.Finite(p.X)&&HulkRules.Finite(p.Y)&&HulkRules.Finite(p.Z);
}
}
