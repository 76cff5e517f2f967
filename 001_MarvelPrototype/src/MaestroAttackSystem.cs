/*
 * Runs one attack at a time for a Maestro unit, posing its hands and body each step and turning
 * contacts into knockback, bursts, projectiles, grabs or throws. Begin resets the per-attack state
 * and picks an aim point, then Step is called repeatedly until it returns false, and Stop ends the
 * attack. Collision relays added in the constructor feed HandContact and BodyContact, which act
 * only while an attack is running. Per-hand hit sets stop one hand from striking the same victim
 * twice in one attack. Dispose detaches every relay.
 */
using System; using System.Collections.Generic; using System.Linq; using UnityEngine;
namespace MarvelPrototype {
internal sealed class MaestroAttackSystem {
 /// <summary>
 /// Every relay added is kept here so that Dispose can clear its handler and destroy it.
 /// </summary>
 readonly MaestroController owner;readonly List<SpiderCollisionRelay> relays=new List<SpiderCollisionRelay>();
 /// <summary>
 /// Index 0 is the left hand and 1 the right. chargeHits records victims already knocked by body
 /// contact during a Charge.
 /// </summary>
 readonly HashSet<int>[] hits=new[]{new HashSet<int>(),new HashSet<int>()};readonly HashSet<int> chargeHits=new HashSet<int>();
 /// <summary>
 /// previous holds each hand's position from the last step, which is where the Strike sweep starts.
 /// windows marks whether a hand's contact window is open, and Hit ignores that hand while it is
 /// closed.
 /// </summary>
 readonly Vector3[] previous=new Vector3[2];readonly bool[] windows=new bool[2];
 UnitRef target;MaestroMove move;MaestroPhysicsGrip grip;SpiderCollisionRelay slamRelay;float start,holdAt,peak,launchedAt;Vector3 aim,jumpAim;
 bool running,fired,groundHit,launched,airborne,landed,slamHit;
 internal bool InFlight{get{return running&&move==MaestroMove.SuperJump&&launched&&!landed;}}
 internal bool Running{get{return running;}}
 /// <summary>
 /// Returns 1 when idle, .5 for GroundSmash and .66 before a SuperJump launch. Otherwise it returns
 /// .73 for a small target: with an owner scale of 2 the cut is 1.4, so a target of scale 1.3 gives
 /// .73.
 /// </summary>
 internal float Crouch{get{if(!running)return 1f;if(move==MaestroMove.GroundSmash)return .5f;if(move==MaestroMove.SuperJump&&!launched)return .66f;return target!=null&&target.Scale<owner.Self.Scale*.7f?.73f:1f;}}
 /// <summary>
 /// side is copied into a local so that each wrist's lambda keeps its own index. The constructor
 /// throws unless both wrists exist.
 /// </summary>
 internal MaestroAttackSystem(MaestroController o){owner=o;for(int i=0;i<2;i++){int side=i;var h=i==0?o.Motor.Left:o.Motor.Right;if(!h)throw new InvalidOperationException("Maestro needs native wrists");var r=h.gameObject.AddComponent<SpiderCollisionRelay>();r.Hit=c=>HandContact(side,c);relays.Add(r);}foreach(var b in o.Self.Bodies)if(b){var r=b.gameObject.AddComponent<SpiderCollisionRelay>();r.Hit=BodyContact;relays.Add(r);}}
 /// <summary>
 /// Stop runs first so that a grip or slam relay from an earlier attack is released. The aim is the
 /// victim's head when mounted, else its torso, else its position, or 10 units ahead with no
 /// victim. previous is seeded with the current hands so the first sweep does not start from stale
 /// points.
 /// </summary>
 internal void Begin(MaestroMove m,UnitRef victim){Stop();running=true;move=m;target=victim;start=Time.time;aim=victim!=null?(owner.Mounted&&victim.Head?victim.Head.position:victim.Torso?victim.Torso.position:victim.Position):owner.Self.Position+owner.Facing*10;jumpAim=aim;peak=owner.Self.Position.y;fired=groundHit=launched=airborne=landed=slamHit=false;holdAt=0;hits[0].Clear();hits[1].Clear();chargeHits.Clear();for(int i=0;i<2;i++)previous[i]=owner.Motor.Hand(i==0);owner.Visual.Gun(m==MaestroMove.Cannon);}

 /// <summary>
 /// t is elapsed time multiplied by Pace, so every phase threshold below is in pace-scaled time.
 /// windows is cleared at the start of each step, so only a strike sampled this step can open it.
 /// </summary>
 internal bool Step(){if(!running||!owner.Live)return false;float raw=Time.time-start,t=raw*owner.Pace,size=owner.Motor.Size;Vector3 body=owner.Self.Position,f=owner.Facing,r=Vector3.Cross(Vector3.up,f),torso=owner.Motor.Torso?owner.Motor.Torso.position:body;windows[0]=windows[1]=false;if(Time.time>=owner.Combat.Deadline)return false;
  // The aim leads the target by its velocity, clamped to 20, times the travel time at speed 65,
  // capped at .7s. A target 32.5 away is led by .5s. The shot fires once after t>.38 if the path
  // is clear, and the move ends at a raw time of 1.1/Pace.
  if(move==MaestroMove.Cannon){if(target==null||!target.Alive)return false;var q=owner.Mounted&&target.Head?target.Head.position:target.Torso?target.Torso.position:target.Position;var vel=target.Main?Vector3.ClampMagnitude(target.Main.velocity,20):Vector3.zero;q+=vel*Mathf.Min(.7f,Vector3.Distance(owner.Visual.Muzzle,q)/65);owner.Visual.Aim=(q-owner.Visual.Muzzle).normalized;owner.Motor.Pose(owner.Motor.Right,torso+r*.42f*size+f*.58f*size,120);if(!fired&&t>.38f&&World.ClearPath(owner.Self,owner.Visual.Muzzle,q,target,true)){fired=true;MaestroProjectile.Shoot(owner.Self,owner.OwnerId,MaestroProjectileKind.Cannon,owner.Visual.Muzzle,q,65f,0);}return raw<1.1f/owner.Pace;}
  if(move==MaestroMove.SuperJump){
   if(!launched){
    owner.Motor.Pose(owner.Motor.Left,torso-r*.35f*size-f*.2f*size,160);owner.Motor.Pose(owner.Motor.Right,torso+r*.35f*size-f*.2f*size,160);
    // jumpAim is moved onto the ground below it, raised by the body's current height above the
    // floor. The flight time is the flat distance over 20, clamped to .65–1.55, so 10 units gives
    // .65. The launch velocity d/time − g·time/2 reaches jumpAim under gravity and is capped at
    // 28.
    if(t>.3f&&owner.Motor.Grounded){launched=true;launchedAt=Time.time;RaycastHit glp;if(World.GroundBelow(jumpAim+Vector3.up*5,30,out glp))jumpAim=glp.point+Vector3.up*(body.y-owner.Motor.Floor.point.y);float time=Mathf.Clamp(UnitRef.Flat(jumpAim-body).magnitude/20,.65f,1.55f);Vector3 v=Vector3.ClampMagnitude((jumpAim-body)/time-Physics.gravity*time*.5f,28);foreach(var b in owner.Self.Bodies)if(b&&!b.isKinematic)b.velocity=v;MaestroEffects.Impact(owner.Motor.Floor.point,2.2f,true);}
   }else{
    peak=Mathf.Max(peak,body.y);
    // airborne becomes true only after .16s and once the body is 1.35 sizes above the floor.
    // BodyContact needs it before it can trigger a landing.
    if(Time.time-launchedAt>.16f&&body.y-owner.Motor.Floor.point.y>size*1.35f)airborne=true;
    owner.Motor.Pose(owner.Motor.Left,torso-r*.52f*size+Vector3.up*.3f*size,90);owner.Motor.Pose(owner.Motor.Right,torso+r*.52f*size+Vector3.up*.3f*size,90);
    // After .55s, and only while falling, each foot is probed for a surface collider that is not a
    // unit, environment or shield. The first one whose closest point is no more than .02 above the
    // foot lands the jump.
    if(Time.time-launchedAt>.55f&&owner.Self.Main.velocity.y<=0)foreach(var foot in new[]{owner.Motor.FootL,owner.Motor.FootR}){if(!foot)continue;foreach(var c in Physics.OverlapSphere(owner.Motor.Point(foot),.17f*size,~0,QueryTriggerInteraction.Ignore))if(World.Get(c)==null&&!c.GetComponentInParent<MaestroEnvironment>()&&!c.GetComponent<CaptainShieldContact>()){Vector3 p=c.ClosestPoint(owner.Motor.Point(foot));if(p.y<=owner.Motor.Point(foot).y+.02f){Land(p);break;}}}
   }
   return !landed;
  }
  // Charge drives forward for 1.25 pace-scaled seconds, and its hits come only from BodyContact.
  if(move==MaestroMove.Charge){owner.Motor.Drive(f,15*owner.Pace,target);owner.Motor.Gait(f,15,true,1);return t<1.25f;}
  if(move==MaestroMove.GrabSlam||move==MaestroMove.EnemyThrow)return GripStep(t,torso,r,f,size);
  // The hands stay raised until t=.35, then are driven to the floor ahead. Ground probes for
  // impact between .44 and 1.3, and the move ends at the first smash or at 1.45.
  if(move==MaestroMove.GroundSmash){for(int i=0;i<2;i++){float side=i==0?-1:1;Vector3 wait=torso+Vector3.up*.66f*size+r*side*.23f*size,ground=owner.Motor.Floor.point+f*.59f*size+r*side*.23f*size+Vector3.up*.06f*size;owner.Motor.Pose(i==0?owner.Motor.Left:owner.Motor.Right,t<.35f?wait:ground,t<.35f?180f:340f);if(t>.44f&&t<1.3f)Ground(i);}return !groundHit&&t<1.45f;}
  // The hands are spread .78 sizes apart, then closed to .055 after t=.3. The clap fires once
  // after .31 when the hands come within .26 sizes, and the move ends when it fires or at .95.
  if(move==MaestroMove.ThunderClap){for(int i=0;i<2;i++){float side=i==0?-1:1;owner.Motor.Pose(i==0?owner.Motor.Left:owner.Motor.Right,torso+r*side*(t<.3f?.78f:.055f)*size+f*.43f*size,280f);}if(!fired&&t>.31f&&Vector3.Distance(owner.Motor.Hand(true),owner.Motor.Hand(false))<.26f*size){fired=true;var c=(owner.Motor.Hand(true)+owner.Motor.Hand(false))*.5f;MarvelAttackTag.Run("thunderclap sonic",()=>HulkCombat.Burst(owner.Self,c,8.4f,380*owner.Power,18,null));MaestroEffects.Impact(c,6,false);}return t<.95f&&!fired;}
  // aim follows the target only until t=.27 and is then frozen, so a target that moves later can
  // be missed. rel is measured in owner sizes along right, up and forward to build the RigPoint.
  if(target==null||!target.Alive)return false;Vector3 targetWorld=owner.Mounted&&target.Head?target.Head.position:target.Torso?target.Torso.position:target.Position;if(t<.27f)aim=targetWorld;Vector3 rel=(aim-torso)/size;RigPoint local=new RigPoint(Vector3.Dot(rel,r),rel.y,Vector3.Dot(rel,f));
  if(move==MaestroMove.DoubleFist){Strike(0,t,local,torso,r,f,size);Strike(1,t,local,torso,r,f,size);}
  else{int side=move==MaestroMove.LeftPunch||move==MaestroMove.Hook?0:1;Strike(side,t,local,torso,r,f,size);owner.Motor.Pose(side==0?owner.Motor.Right:owner.Motor.Left,torso+r*(side==0?.43f:-.43f)*size+f*.14f*size,100);}
  // The current hands become the next step's sweep start.
  for(int i=0;i<2;i++)previous[i]=owner.Motor.Hand(i==0);return true;
 }
 /// <summary>
 /// Samples the Hulk strike pose and maps it from local size units into world space. Uppercut
 /// replaces the pose with a windup, then a lerp to just above aim over t .24–.46, with its window
 /// open from .24 to .57. Hand speed is displacement per fixed step, and anything under 2 cannot
 /// hit. The sweep is sorted by distance and stops at the first surface collider, so walls block
 /// later hits. An overlap at the current hand then catches contacts the sweep missed.
 /// </summary>
 void Strike(int side,float t,RigPoint contact,Vector3 torso,Vector3 right,Vector3 forward,float size){HulkMove type=move==MaestroMove.DoubleFist?HulkMove.DoubleFist:(move==MaestroMove.Backhand||move==MaestroMove.Hook?HulkMove.Backhand:HulkMove.LeftPunch);var pose=HulkStrikeRules.Sample(type,side,t,contact,0);if(!owner.Mounted)SwingTwist.Set(owner.Self,type==HulkMove.DoubleFist?0f:SwingTwist.Yaw(side==0?-1:1,t,HulkStrikeRules.Windup(type),HulkStrikeRules.Duration(type)));Vector3 goal=torso+(right*pose.Point.X+Vector3.up*pose.Point.Y+forward*pose.Point.Z)*size,vel=(right*pose.Velocity.X+Vector3.up*pose.Velocity.Y+forward*pose.Velocity.Z)*size*owner.Pace;if(move==MaestroMove.Uppercut){float rise=Mathf.Clamp01((t-.24f)/.22f);Vector3 windup=torso+right*.35f*size+forward*.15f*size-Vector3.up*.34f*size,rocket=aim+Vector3.up*.21f*size;goal=t<.24f?windup:Vector3.Lerp(windup,rocket,rise);vel=t>.24f&&t<.46f?(rocket-windup)/.22f*owner.Pace:Vector3.zero;}owner.Motor.StrikePose(side==0?owner.Motor.Left:owner.Motor.Right,goal,vel,240);windows[side]=move==MaestroMove.Uppercut?t>.24f&&t<.57f:pose.Contact;if(!windows[side])return;Vector3 now=owner.Motor.Hand(side==0),travel=now-previous[side];float speed=travel.magnitude/Time.fixedDeltaTime;if(speed<2)return;if(travel.sqrMagnitude>.00001f)foreach(var h in Physics.SphereCastAll(previous[side],.23f*size,travel.normalized,travel.magnitude,~0,QueryTriggerInteraction.Ignore).OrderBy(x=>x.distance)){var c=World.Get(h.collider);if(c==owner.Self)continue;if(c==null&&!h.collider.GetComponent<CaptainShieldContact>()&&!h.collider.GetComponentInParent<MaestroEnvironment>())break;Hit(side,h.collider,h.point,speed);}foreach(var c in Physics.OverlapSphere(now,.24f*size,~0,QueryTriggerInteraction.Ignore))Hit(side,c,c.ClosestPoint(now),speed);}
 /// <summary>
 /// Skips dead, allied and related units, victims this hand already hit and victims behind
 /// obstacles. Base power is 660 for DoubleFist, 590 for Uppercut, 560 for Backhand, 530 for Hook
 /// and 500 otherwise.
 /// </summary>
 void Hit(int side,Collider shape,Vector3 point,float speed){if(!running||!windows[side]||speed<2||!owner.Live)return;var victim=World.Get(shape);if(victim==null||!victim.Alive||victim.Team==owner.Self.Team||MaestroOwnership.Related(owner.Self,victim)||hits[side].Contains(victim.Id)||!World.ClearPath(owner.Self,owner.Motor.Hand(side==0),point,victim,true))return;hits[side].Add(victim.Id);float power=move==MaestroMove.DoubleFist?660:(move==MaestroMove.Uppercut?590:(move==MaestroMove.Hook?530:(move==MaestroMove.Backhand?560:500)));Vector3 direction=move==MaestroMove.Uppercut?owner.Facing*.65f+Vector3.up*.65f:(move==MaestroMove.DoubleFist?owner.Facing*.7f+Vector3.down*.3f:(victim.Position-owner.Self.Position));HulkCombat.Knock(victim,owner.Self,direction,move==MaestroMove.DoubleFist?22:19,power*owner.Power,1f);MaestroEffects.Impact(point,1.4f,false);owner.NotifyPhysicalHit(victim);}
 /// <summary>
 /// Uses the first contact point, or the hand if there is none. During GroundSmash, a fast contact
 /// with a surface facing mostly upward can also trigger Smash.
 /// </summary>
 void HandContact(int side,Collision c){if(!running)return;Vector3 p=c.contacts.Length>0?c.contacts[0].point:owner.Motor.Hand(side==0);Hit(side,c.collider,p,c.relativeVelocity.magnitude);if(move==MaestroMove.GroundSmash&&World.Get(c.collider)==null&&!c.collider.GetComponentInParent<MaestroEnvironment>()&&c.relativeVelocity.magnitude>2&&c.contacts.Any(h=>h.normal.y>.3f))Smash(p);}
 /// <summary>
 /// Needs the hand moving down faster than .5. The surface point must be at or below the hand and
 /// no more than .2 below the floor.
 /// </summary>
 void Ground(int side){if(groundHit)return;Vector3 p=owner.Motor.Hand(side==0);var wrist=side==0?owner.Motor.Left:owner.Motor.Right;if(wrist.GetPointVelocity(p).y>-.5f)return;foreach(var c in Physics.OverlapSphere(p,.22f*owner.Motor.Size,~0,QueryTriggerInteraction.Ignore))if(World.Get(c)==null&&!c.GetComponentInParent<MaestroEnvironment>()&&!c.GetComponent<CaptainShieldContact>()){Vector3 q=c.ClosestPoint(p);if(q.y<=p.y&&q.y>=owner.Motor.Floor.point.y-.2f){Smash(q);break;}}}
 /// <summary>
 /// groundHit allows only one burst per attack, and none before .35/Pace seconds.
 /// </summary>
 void Smash(Vector3 p){if(groundHit||Time.time-start<.35f/owner.Pace)return;groundHit=true;HulkCombat.Burst(owner.Self,p,8.5f,730*owner.Power,21,null);MaestroEffects.Impact(p,8,true);}
 /// <summary>
 /// Landing is accepted once per jump, and only .55s or more after launch. The burst scales with
 /// the drop from peak through LandingPower.
 /// </summary>
 void Land(Vector3 p){if(!running||move!=MaestroMove.SuperJump||landed||!launched||Time.time-launchedAt<.55f)return;landed=true;float rise=Mathf.Max(0,peak-owner.Self.Position.y),scale=MaestroRules.LandingPower(rise);HulkCombat.Burst(owner.Self,p,7.5f,520f*scale*owner.Power,20,null);MaestroEffects.Impact(p,7.5f,true);}
 /// <summary>
 /// HashSet.Add returns false for a repeat, so each victim is knocked only once per Charge, and
 /// only at a relative speed of 4 or more.
 /// </summary>
 void BodyContact(Collision c){if(!running)return;if(move==MaestroMove.SuperJump&&airborne&&World.Get(c.collider)==null&&!c.collider.GetComponentInParent<MaestroEnvironment>()&&c.contacts.Any(p=>p.normal.y>.4f))Land(c.contacts[0].point);if(move!=MaestroMove.Charge||c.relativeVelocity.magnitude<4)return;var v=World.Get(c.collider);if(v!=null&&v.Alive&&v.Team!=owner.Self.Team&&!MaestroOwnership.Related(owner.Self,v)&&chargeHits.Add(v.Id)){HulkCombat.Knock(v,owner.Self,owner.Facing,20,540f*owner.Power,1);MaestroEffects.Impact(v.Position,1.5f,false);}}
 /// <summary>
 /// Before a grip exists, the right hand reaches for the target until t=.85. A grab happens when an
 /// overlap finds one of the target's colliders on a non-kinematic body and CanGrab agrees. A relay
 /// on the grabbed body then reports to SlamContact.
 /// </summary>
 bool GripStep(float t,Vector3 torso,Vector3 right,Vector3 forward,float size){if(grip==null){if(target==null||!target.Alive||t>.85f)return false;Vector3 from=owner.Mounted&&target.Head?target.Head.position:target.Torso?target.Torso.position:target.Position;owner.Motor.Pose(owner.Motor.Right,from,220);Vector3 h=owner.Motor.Hand(false);var c=Physics.OverlapSphere(h,.27f*size,~0,QueryTriggerInteraction.Ignore).FirstOrDefault(x=>World.Get(x)==target);if(c&&CanGrab(owner.Self,target)&&c.attachedRigidbody&&!c.attachedRigidbody.isKinematic){grip=new MaestroPhysicsGrip(owner.Self,target,owner.Motor.Right,c.ClosestPoint(h),2.7f);holdAt=Time.time;slamRelay=grip.Body.gameObject.AddComponent<SpiderCollisionRelay>();slamRelay.Hit=SlamContact;}return true;}
  // The move ends when the grip fails its check against 2.7 sizes.
  if(!grip.Valid(owner.Self,2.7f*size))return false;float held=Time.time-holdAt;Vector3 rest=torso+forward*.58f*size+right*.31f*size+Vector3.up*.68f*size;
  // The victim is held at rest for .4s, then pulled to the floor over .26s. The move ends at 1.1s
  // or after a slam hit.
  if(move==MaestroMove.GrabSlam){Vector3 ground=owner.Motor.Floor.point+forward*.75f*size+right*.4f*size+Vector3.up*.15f;owner.Motor.Pose(owner.Motor.Right,held<.4f?rest:Vector3.Lerp(rest,ground,Mathf.Clamp01((held-.4f)/.26f)),held<.4f?210:330);grip.Follow(owner.Motor.Hand(false));return held<1.1f&&!slamHit;}
  // After .58s the victim is thrown at the nearest other enemy within 42, or 20 units forward if
  // there is none. The grip is released before the launch.
  owner.Motor.Pose(owner.Motor.Right,rest,230);grip.Follow(owner.Motor.Hand(false));if(held>.58f){var previous=grip.Victim;var thrownTarget=World.Enemies(owner.Self,owner.Self.Position,42).Where(x=>x!=previous).OrderBy(x=>(x.Position-owner.Self.Position).sqrMagnitude).FirstOrDefault();Vector3 goal=thrownTarget!=null?(thrownTarget.Torso?thrownTarget.Torso.position:thrownTarget.Position):previous.Position+forward*20;grip.Release();grip=null;MaestroThrownBody.Launch(previous,owner.Self,HulkCombat.Ballistic(previous.Position,goal,22,9));return false;}return true;}
 /// <summary>
 /// Counts a slam only after .44s of holding, at a relative speed of 3 or more, against a surface
 /// facing mostly upward. The burst leaves out the held victim, which takes direct damage instead.
 /// </summary>
 void SlamContact(Collision c){if(slamHit||!running||move!=MaestroMove.GrabSlam||grip==null||Time.time-holdAt<.44f||c.relativeVelocity.magnitude<3||World.Get(c.collider)!=null||c.collider.GetComponentInParent<MaestroEnvironment>()||!c.contacts.Any(h=>h.normal.y>.35f))return;slamHit=true;grip.Victim.Damage(950*owner.Power,Vector3.down,owner.Self);var p=c.contacts[0].point;HulkCombat.Burst(owner.Self,p,3.4f,160,9f,new HashSet<int>{grip.Victim.Id});MaestroEffects.Impact(p,3.3f,true);}
 /// <summary>
 /// Rejects targets that are already thrown, mid-transform, blocking or web-held. It then leaves
 /// the decision to the size and mass ratios of the target against the grabber.
 /// </summary>
 internal static bool CanGrab(UnitRef a,UnitRef b){if(b==null||!b.Alive||b.Team==a.Team||MaestroOwnership.Related(a,b)||b.Unit.GetComponent<MaestroThrownBody>())return false;var h=b.Unit.GetComponent<HulkController>();var s=b.Unit.GetComponent<IronSpiderController>();var w=b.Unit.GetComponent<WebStatus>();if(h!=null&&h.Clock.Transforming||s!=null&&s.BlockNormal||w!=null&&w.Held)return false;return MaestroRules.GrabAllowed(b.Scale/a.Scale,HulkCombat.Mass(b)/Mathf.Max(1,HulkCombat.Mass(a)));}
 /// <summary>
 /// The slam relay's handler is cleared before it is destroyed, so no late collision reaches
 /// SlamContact.
 /// </summary>
 internal void Stop(){running=false;windows[0]=windows[1]=false;if(slamRelay){slamRelay.Hit=null;UnityEngine.Object.Destroy(slamRelay);}slamRelay=null;if(grip!=null)grip.Release();grip=null;if(owner.Visual)owner.Visual.Gun(false);}
 /// <summary>
 /// Stops any running attack, then detaches the wrist and body relays.
 /// </summary>
 internal void Dispose(){Stop();foreach(var r in relays)if(r){r.Hit=null;UnityEngine.Object.Destroy(r);}relays.Clear();}
}}
