/*
 * Runs the physics of a shield through its life: held on the left wrist, thrown at an enemy and
 * bounced on to nearby enemies, pulled back, taken by another unit, or dropped to the ground.
 * Initialize builds the rigid body and a convex disc collider, then attaches the shield; Throw,
 * Recall, Steal and Melee switch State, and FixedUpdate steers the body for the current State,
 * sweeps the path it moved along and sends every hit to Contact. Contact first offers each
 * collider to TryReflect, which sends enemy projectiles back; otherwise it damages units. Dispose
 * runs once, restoring ignored collision pairs and destroying the objects the shield created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace MarvelPrototype{
public sealed class CaptainShieldSystem:MonoBehaviour{
internal CaptainController Captain;internal Rigidbody Body;internal Collider Collider;internal ShieldState State=ShieldState.ON_ARM;internal GameObject Object;internal Vector3 GuardDirection;internal UnitRef Holder,Target;
/// <summary>
/// ignored maps each collider to the time its collision ignore with the shield ends, and
/// reflectedUntil stops the same flight being reflected again within a short window. previous holds
/// the body position from the last physics step and is where each sweep starts.
/// </summary>
private readonly ShieldThrowLedger ledger=new ShieldThrowLedger();private readonly HashSet<int> meleeHits=new HashSet<int>();private readonly Dictionary<Collider,float> ignored=new Dictionary<Collider,float>();private readonly Dictionary<int,float> reflectedUntil=new Dictionary<int,float>();private Mesh hull;private float deadline,lastProgress,previousDistance=float.MaxValue,flightSpeed=42,activeFrom,activeUntil;private bool charge,disposed,hadBattle;private Vector3 previous;
private static readonly Vector3 handle=new Vector3(-.13f,0,-.122f);private readonly NativeEquipmentPose grip=new NativeEquipmentPose();
internal bool OnArm{get{return State==ShieldState.ON_ARM;}}
/// <summary>
/// Faces GuardDirection only while blocking, bashing, charging or in pistol combat with a usable
/// guard direction; otherwise faces the captain's facing, or Self.Forward if that is near zero. A
/// set InteractionRotation overrides all of these.
/// </summary>
private Quaternion HeldRotation{get{CaptainState state=Captain.Clock.State;Vector3 look=(state==CaptainState.ShieldBlock||state==CaptainState.ShieldBash||state==CaptainState.ShieldCharge||state==CaptainState.PistolCombat)&&GuardDirection.sqrMagnitude>.01f?GuardDirection:Captain.Facing;if(look.sqrMagnitude<.001f)look=Captain.Self.Forward;return grip.Rotation(NativeHeroRig.For(Captain.Self).WristL.Marker,InteractionRotation.HasValue?InteractionRotation.GetValueOrDefault():Quaternion.LookRotation(look,Vector3.up),NativeEquipmentPose.Aiming(Captain.Self));}}
private PhysicMaterial ownedMaterial;
[NonSerialized]internal Quaternion?InteractionRotation;
/// <summary>
/// Hits can land only inside the window that Melee opens, and only while the shield is on the arm.
/// </summary>
private bool Striking{get{return OnArm&&Time.time>=activeFrom&&Time.time<activeUntil;}}
/// <summary>
/// The hull is a 20-sided prism: two rings of radius .66, at z -.047 and .079, joined by 40 side
/// triangles, with 18 fan triangles on each cap. The material is kept in ownedMaterial so that
/// Dispose can destroy it.
/// </summary>
internal void Initialize(CaptainController controller,CaptainVisual visual){Captain=controller;Object=visual.Part("Shield",null);Object.transform.localScale=Vector3.one*Captain.Self.Scale;Body=Object.AddComponent<Rigidbody>();Body.mass=3.5f;Body.useGravity=false;Body.interpolation=RigidbodyInterpolation.Interpolate;var points=new List<Vector3>();var tris=new List<int>();for(int side=0;side<2;side++)for(int i=0;i<20;i++){float a=i*Mathf.PI*2/20;points.Add(new Vector3(Mathf.Cos(a)*.66f,Mathf.Sin(a)*.66f,side==0?-.047f:.079f));}for(int i=0;i<20;i++){int n=(i+1)%20;tris.AddRange(new int[]{i,n,n+20,i,n+20,i+20});}for(int i=1;i<19;i++)tris.AddRange(new int[]{0,i+1,i,20,20+i,20+i+1});hull=new Mesh{name="Captain_Shield_ConvexHull"};hull.vertices=points.ToArray();hull.triangles=tris.ToArray();hull.RecalculateNormals();hull.RecalculateBounds();var mc=Object.AddComponent<MeshCollider>();mc.sharedMesh=hull;mc.convex=true;Collider=mc;Object.AddComponent<CaptainShieldContact>().Shield=this;var surface=new PhysicMaterial("Captain_ShieldSurface"){bounciness=.45f,dynamicFriction=.1f,staticFriction=.1f};mc.material=surface;ownedMaterial=surface;
// The thrower must not collide with his own deflection surface.
foreach(Collider own in Captain.Self.Unit.GetComponentsInChildren<Collider>(true))if(own)Physics.IgnoreCollision(Collider,own,true);
// Setting previous here keeps the first sweep from starting at a stale position.
Body.position=HandPosition;Body.rotation=Quaternion.LookRotation(Captain.Facing,Vector3.up);Attach();previous=Body.position;}
internal Vector3 HandPosition{get{return NativeEquipmentPose.Origin(NativeHeroRig.For(Captain.Self).WristL.Marker.position,HeldRotation,handle,Captain.Self.Scale);}}
/// <summary>
/// The body goes kinematic and is reparented to the wrist, and activeUntil is zeroed so that any
/// melee window closes.
/// </summary>
internal void Attach(){if(!Body)return;State=ShieldState.ON_ARM;Holder=Target=null;Body.velocity=Body.angularVelocity=Vector3.zero;Body.isKinematic=true;Body.useGravity=false;Body.collisionDetectionMode=CollisionDetectionMode.ContinuousSpeculative;
var rig=NativeHeroRig.For(Captain.Self);Transform hand=rig.WristL.Marker;Object.transform.SetParent(hand,true);HawkeyeAssets.WorldScale(Object.transform,Captain.Self.Scale);Body.rotation=HeldRotation;Body.position=HandPosition;activeUntil=0;previous=Body.position;}
/// <summary>
/// Returns false, with no change, unless the shield is on the arm and the target exists and is
/// alive.
/// </summary>
internal bool Throw(UnitRef enemy){if(!OnArm||enemy==null||!enemy.Alive)return false;
// The ledger gets the launch time and the number of enemies within 8 units of the target; the
// flight deadline comes from the ledger.
ledger.Start(Time.time,World.Enemies(Captain.Self,enemy.Position,8).Count());State=ShieldState.THROWN;Target=enemy;Object.transform.SetParent(null,true);Body.isKinematic=false;Body.useGravity=false;Body.collisionDetectionMode=CollisionDetectionMode.ContinuousDynamic;
flightSpeed=CaptainRules.LaunchSpeed(Captain.Interacting,Captain.MjolnirMode&&Captain.MjolnirMode.ComboReserved);
// Angular velocity along the flight direction spins the disc about its path.
Vector3 d=(Aim(enemy)-Body.position).normalized;Body.rotation=Quaternion.LookRotation(d,Vector3.up);Body.velocity=d*flightSpeed;Body.angularVelocity=d*24;deadline=ledger.Deadline;lastProgress=Time.time;previous=Body.position;return true;}
private static Vector3 Aim(UnitRef enemy){return enemy.Torso?enemy.Torso.position:enemy.Position;}
/// <summary>
/// Resetting previousDistance makes the first distance measured count as progress; a return that
/// has not finished after 4 seconds drops the shield.
/// </summary>
internal void Recall(){if(!Body||State==ShieldState.ON_ARM)return;State=ShieldState.RETURNING;Holder=Target=null;Object.transform.SetParent(null,true);Body.isKinematic=false;Body.useGravity=false;Body.collisionDetectionMode=CollisionDetectionMode.ContinuousDynamic;deadline=Time.time+4;lastProgress=Time.time;previousDistance=float.MaxValue;}
/// <summary>
/// The thief's colliders are ignored for 2.2 seconds, longer than the 2-second hold, so the shield
/// does not collide with its holder while being pulled.
/// </summary>
internal void Steal(UnitRef spider){if(!OnArm||!Body)return;State=ShieldState.STOLEN;Holder=spider;Object.transform.SetParent(null,true);foreach(Collider c in spider.Unit.GetComponentsInChildren<Collider>(true))if(c){Physics.IgnoreCollision(Collider,c,true);ignored[c]=Time.time+2.2f;}Body.isKinematic=false;Body.useGravity=false;Body.collisionDetectionMode=CollisionDetectionMode.ContinuousDynamic;deadline=Time.time+2;}
/// <summary>
/// The window opens .09 seconds after the call and closes at seconds after it, so seconds of .09 or
/// less gives no window. Clearing meleeHits allows each unit one hit per swing.
/// </summary>
internal void Melee(bool charging,float seconds){if(!OnArm)return;charge=charging;activeFrom=Time.time+.09f;activeUntil=Time.time+seconds;meleeHits.Clear();}
internal void CancelMelee(){activeUntil=0;meleeHits.Clear();}
/// <summary>
/// Entries are copied with ToArray before removal because the dictionary cannot change during
/// enumeration.
/// </summary>
private void FixedUpdate(){if(disposed||!Body||!Captain||Captain.Self==null)return;foreach(Collider c in ignored.Where(p=>!p.Key||Time.time>=p.Value).Select(p=>p.Key).ToArray()){if(c&&Collider)Physics.IgnoreCollision(Collider,c,false);ignored.Remove(c);}// Arena teardown can destroy either body's collider first.
// hadBattle latches, so disposal happens only when a battle ends, never before one starts.
hadBattle|=World.InBattle;if(!World.InBattle&&hadBattle){Dispose();return;}
if(!Captain.Self.Alive){Drop();return;}
// While held, speed toward the holder's hand is 18 times the gap, capped at 18: a gap of .5 gives
// 9.
if(State==ShieldState.ON_ARM){Body.MovePosition(HandPosition);Body.MoveRotation(HeldRotation);}
else if(State==ShieldState.STOLEN){if(Holder==null||!Holder.Alive||Time.time>=deadline){Recall();return;}else{var target=Holder.RightHand?Holder.RightHand.position:Holder.Position;Body.velocity=Vector3.ClampMagnitude((target-Body.position)*18,18);Body.angularVelocity=Vector3.ClampMagnitude(Body.angularVelocity,8);}}
else if(State==ShieldState.RETURNING){float remaining=Vector3.Distance(HandPosition,Body.position);if(remaining<.23f*Captain.Self.Scale){Attach();return;}if(remaining<previousDistance-.06f){lastProgress=Time.time;previousDistance=remaining;}
// After .65 seconds with no progress, the homing direction is tilted upward. Target speed is
// min(46, 20×distance), so 1 unit away gives 20; velocity changes by at most 170×fixedDeltaTime
// per step.
Vector3 dir=(HandPosition-Body.position).normalized;if(Time.time-lastProgress>.65f)dir=(dir+Vector3.up*.75f).normalized;Body.velocity=Vector3.MoveTowards(Body.velocity,dir*Mathf.Min(46,remaining*20),170*Time.fixedDeltaTime);
if(Time.time>=deadline){Drop();return;}
}else if(State==ShieldState.ON_GROUND){if(Vector3.Distance(HandPosition,Body.position)<.85f*Captain.Self.Scale){Attach();return;}else if(Time.time-lastProgress>1.3f){Recall();return;}}
else{if(Time.time>=deadline||!TargetAlive()||Vector3.Distance(Body.position,Captain.Self.Position)>35){Recall();return;}
else{if(Captain.Interacting)flightSpeed=Mathf.Min(21,flightSpeed);
// Homing starts .15 seconds after launch or after the last bounce; until then the shield flies on
// its launch velocity.
if(Time.time-lastProgress>.15f)Body.velocity=Vector3.MoveTowards(Body.velocity,(Aim(Target)-Body.position).normalized*CaptainRules.RicochetSpeed(ledger.Hits.Count,flightSpeed),85*Time.fixedDeltaTime);}}
if(Body&&!Body.isKinematic){Body.velocity=Vector3.ClampMagnitude(Body.velocity,52);Body.angularVelocity=Vector3.ClampMagnitude(Body.angularVelocity,28);}
// A sphere the size of the disc is swept from previous to the current position, with hits taken
// nearest first. The loop stops once a contact starts a return, so farther hits in the same step
// are ignored.
if(Body&&(State==ShieldState.THROWN||State==ShieldState.RICOCHETING||Striking)){Vector3 delta=Body.position-previous;float radius=.63500005f*Captain.Self.Scale;if(delta.sqrMagnitude>.00001f)foreach(RaycastHit h in Physics.SphereCastAll(previous,radius,delta.normalized,delta.magnitude,~0,QueryTriggerInteraction.Ignore).OrderBy(h=>h.distance)){if(h.collider!=Collider&&World.Get(h.collider)!=Captain.Self){Contact(h.collider,Body.velocity,h.normal);if(State==ShieldState.RETURNING)break;}}
// During a strike the box matches the disc. AtFace keeps only contacts on the disc, and speed is
// estimated from movement in this step.
if(Striking)foreach(Collider other in Physics.OverlapBox(Body.position,new Vector3(.66f,.66f,.075f)*Captain.Self.Scale,Body.rotation,~0,QueryTriggerInteraction.Ignore))if(other!=Collider&&AtFace(other))Contact(other,(Body.position-previous)/Mathf.Max(.001f,Time.fixedDeltaTime),Body.transform.forward);}
if(Body)previous=Body.position;}
private bool TargetAlive(){return Target!=null&&Target.Alive;}
/// <summary>
/// Sets the transform again after the Update phase so the held shield stays on the current wrist
/// pose.
/// </summary>
private void LateUpdate(){if(disposed||!OnArm||!Body||!Captain||Captain.Self==null||!Captain.Self.Alive)return;Object.transform.rotation=HeldRotation;Object.transform.position=HandPosition;}
/// <summary>
/// Checks whether the collider's closest point lies inside the disc radius and a slab slightly
/// thicker than the hull, in shield space.
/// </summary>
private bool AtFace(Collider other){Vector3 p=Object.transform.InverseTransformPoint(other.ClosestPoint(Body.position));return p.x*p.x+p.y*p.y<=.66f*.66f&&p.z>-.082f&&p.z<.114f;}
/// <summary>
/// Hitting a collider that belongs to no unit during flight starts a return. Teammates and dead
/// units are ignored, and away is the flat direction from the captain to the unit.
/// </summary>
internal void Contact(Collider other,Vector3 velocity,Vector3 normal){if(disposed||!other||other==Collider||!Captain||!Captain.Self.Alive||!World.InBattle)return;UnitRef u=World.Get(other);if(u==Captain.Self)return;if(TryReflect(other.attachedRigidbody,other.transform,normal))return;if(u==null){if(State==ShieldState.THROWN||State==ShieldState.RICOCHETING)Recall();return;}if(u.Team==Captain.Self.Team||!u.Alive)return;Vector3 away=UnitRef.Flat(u.Position-Captain.Self.Position).normalized;
if(State==ShieldState.THROWN||State==ShieldState.RICOCHETING){
// Knockback follows the shield's velocity when it is moving, else away. The collision is ignored
// for .15 seconds so the shield passes through the unit.
if(ledger.Hit(u.Id)){u.AddVelocity((velocity.sqrMagnitude>.1f?velocity.normalized:away)*4.5f+Vector3.up*.6f,5.2f);u.Damage(105,away,Captain.Self);if(u.Alive)WebStatus.For(u).SuspendBalance(.7f);Physics.IgnoreCollision(Collider,other,true);ignored[other]=Time.time+.15f;
// The next target is the nearest enemy within 8 units that has not been hit and has a clear path;
// if there is none, or the ledger will not continue, the shield returns.
UnitRef next=World.Enemies(Captain.Self,Body.position,8).Where(e=>!ledger.Hits.Contains(e.Id)&&World.ClearPath(Captain.Self,Body.position,Aim(e),e,true)).OrderBy(e=>(e.Position-Body.position).sqrMagnitude).FirstOrDefault();if(next!=null&&ledger.Continue(Time.time)){Target=next;State=ShieldState.RICOCHETING;Body.velocity=(Aim(next)-Body.position).normalized*CaptainRules.RicochetSpeed(ledger.Hits.Count,Captain.Interacting?Mathf.Min(21,flightSpeed):flightSpeed);lastProgress=Time.time;}else Recall();return;}}
// A strike needs speed above .8 and a unit not yet hit in this swing. The two masses sum only
// non-kinematic bodies.
if(Striking&&velocity.sqrMagnitude>.64f&&meleeHits.Add(u.Id)){float incoming=u.Bodies.Where(b=>b&&!b.isKinematic).Sum(b=>b.mass);float own=Captain.Self.Bodies.Where(b=>b&&!b.isKinematic).Sum(b=>b.mass);
// A charge into a unit with more than 2.5 times the captain's mass caps the captain's motion; for
// example 210 against 80 triggers it, because 210 > 200.
u.AddVelocity(away*(charge?6.5f:3)+Vector3.up*(charge?1.2f:.6f),7);u.Damage(charge?150:125,away,Captain.Self);if(u.Alive)CaptainStun.Apply(u,charge?1.1f:2.7f);if(charge&&incoming>own*2.5f)Captain.Self.CapOwnMotion(3,1);}}
internal bool TryReflect(Rigidbody body,Transform projectile,Vector3 normal){
// Works only while the shield is held; any transform that resolves to a unit is not a projectile.
if(!OnArm||!Captain.Self.Alive||!projectile||World.Get(projectile)!=null)return false;
ProjectileTracker.Refresh();
// A flight matches if its transform is the projectile, a parent of it or a child of it.
FlightRef flight=ProjectileTracker.Flights.FirstOrDefault(f=>f.Transform&&(projectile==f.Transform||projectile.IsChildOf(f.Transform)||f.Transform.IsChildOf(projectile)));
// One deflection must not rebuild/reinterpret packs repeatedly.
if(flight==null)return false;int key=flight.Transform.GetInstanceID();float done;if(reflectedUntil.TryGetValue(key,out done)&&Time.time<done)return true;
// A repeat contact during the reflect window returned true above, so it is swallowed. Projectiles
// from the captain's own team pass through.
if(flight.Owner!=null&&flight.Owner.Team==Captain.Self.Team)return false;
// The rigidbody's velocity is used when it is dynamic and moving at speed 1 or more; otherwise the
// tracked flight velocity is used. The normal is flipped to face the incoming path so Reflect
// sends the projectile back.
Rigidbody b=body?body:flight.Body;Vector3 incoming=b&&!b.isKinematic&&b.velocity.sqrMagnitude>=1?b.velocity:flight.Velocity;if(incoming.sqrMagnitude<1)return false;if(Vector3.Dot(incoming,normal)>0)normal=-normal;
// The reflected speed keeps 72%, so 30 becomes 21.6. The whole map is cleared past 512 entries to
// bound its size.
Vector3 reflected=Vector3.Reflect(incoming,normal)*.72f;reflectedUntil[key]=Time.time+.12f;if(reflectedUntil.Count>512)reflectedUntil.Clear();
// Projectiles other than CaptainBullet are converted, and the body that Convert returns is the one
// that gets driven.
if(!(flight.Marker is CaptainBullet))b=CaptainReflectedProjectile.Convert(flight,Captain.Self,reflected);
if(!b)return false;
b.velocity=reflected;if(reflected.sqrMagnitude>.1f)b.rotation=Quaternion.LookRotation(reflected.normalized,Vector3.up);
// Direction and velocity fields on the marker are overwritten only when they currently hold a
// Vector3.
foreach(string f in new[]{"direction","velocity"})if(R.Get(flight.Marker,f) is Vector3)R.Set(flight.Marker,f,f=="direction"?reflected.normalized:reflected);
// Owner fields are pointed at the captain's unit; if R.Set throws ArgumentException for a field,
// that field is skipped.
foreach(string f in new[]{"ownUnit","owner","unit"})if(R.Get(flight.Marker,f) is Component)try{R.Set(flight.Marker,f,Captain.Self.Unit);}catch(ArgumentException){}
foreach(Collider c in projectile.GetComponentsInChildren<Collider>()){if(c){Physics.IgnoreCollision(Collider,c,true);ignored[c]=Time.time+.1f;}}
return true;}
/// <summary>
/// With gravity on, the grounded branch reattaches the shield when the captain comes within
/// .85×scale, or recalls it 1.3 seconds after lastProgress.
/// </summary>
private void Drop(){if(!Body||State==ShieldState.ON_GROUND)return;State=ShieldState.ON_GROUND;Holder=Target=null;Object.transform.SetParent(null,true);Body.isKinematic=false;Body.useGravity=true;lastProgress=Time.time;activeUntil=0;}
/// <summary>
/// The disposed flag makes repeat calls do nothing, and the ignored collision pairs are restored
/// before the objects are destroyed.
/// </summary>
internal void Dispose(){if(disposed)return;disposed=true;foreach(var p in ignored)if(p.Key&&Collider)Physics.IgnoreCollision(Collider,p.Key,false);ignored.Clear();if(Object)Destroy(Object);if(hull)Destroy(hull);if(ownedMaterial)Destroy(ownedMaterial);
Holder=Target=null;}
/// <summary>
/// Both hooks call Dispose; whichever runs second returns at once.
/// </summary>
private void OnDisable(){Dispose();}private void OnDestroy(){Dispose();}
}}
