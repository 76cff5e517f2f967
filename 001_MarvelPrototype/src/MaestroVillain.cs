using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace MarvelPrototype{public sealed class MaestroThroneGuard:MonoBehaviour{private static Harmony harmony;private MaestroController owner;private float refresh;private static readonly Dictionary<int,MaestroController> owners=new Dictionary<int,MaestroController>();private static readonly Dictionary<object,UnitRef> health=new Dictionary<object,UnitRef>();private static readonly HashSet<MethodBase> patched=new HashSet<MethodBase>();private static readonly Dictionary<Type,MethodInfo[]> damageMethods=new Dictionary<Type,MethodInfo[]>();internal static void Install(Harmony h){harmony=h;if(harmony!=null)foreach(Type t in health.Keys.Select(handler=>handler.GetType()).Distinct().ToArray())PatchDamage(t);}internal static void Attach(MaestroController o){Bind(o,o.Self);var g=o.GetComponent<MaestroThroneGuard>();if(!g)g=o.gameObject.AddComponent<MaestroThroneGuard>();g.owner=o;}internal static void Bind(MaestroController o,UnitRef u){if(!o||u==null||!u.Unit)return;owners[u.Id]=o;var handler=R.Get(u.Data,"healthHandler");if(handler==null)return;health[handler]=u;PatchDamage(handler.GetType());}private static void PatchDamage(Type type){if(harmony==null)return;MethodInfo[] methods;if(!damageMethods.TryGetValue(type,out methods)){methods=type.GetMethods(BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic).Where(m=>m.Name=="TakeDamage"&&m.GetParameters().Length==4&&m.GetParameters()[0].ParameterType==typeof(float)).ToArray();damageMethods[type]=methods;}if(methods.Length==0)Launcher.WarnOnce("maestro_guard_damage","Maestro throne guard: native TakeDamage(float,...) is unavailable.");foreach(var m in methods)if(!patched.Contains(m))try{harmony.Patch(m,new HarmonyMethod(typeof(MaestroThroneGuard).GetMethod("BeforeDamage",BindingFlags.Static|BindingFlags.NonPublic)){priority=1500});patched.Add(m);}catch(Exception e){Launcher.WarnOnce("maestro_guard_patch","Maestro throne damage hook unavailable: "+e.GetBaseException().Message);}}private static bool BeforeDamage(object __instance){UnitRef u;return !health.TryGetValue(__instance,out u)||!Protected(u);}internal static bool Protected(UnitRef u){MaestroController o;return u!=null&&owners.TryGetValue(u.Id,out o)&&o&&o.Live&&MaestroCavalryRules.Protected(u.Alive,o.Phases.Phase,false,true)&&World.InBattle;}private static UnitRef Resolve(object value){var c=R.Component(value);return c?World.Get(c):null;}internal static void FilterTarget(object instance,MethodBase method,object[] args){if(method.Name!="SetAttackTarget"||owners.Count==0)return;var attacker=Resolve(instance);if(attacker==null||!attacker.Alive)return;var p=method.GetParameters();UnitRef dangerous=null;bool decisive=false;for(int i=0;i<p.Length;i++)if(p[i].Name=="unitData"||p[i].Name=="mainRig"){var u0=Resolve(args[i]);if(u0!=null)decisive=true;if(Protected(u0)){dangerous=u0;break;}}if(dangerous==null&&!decisive){var owned=Resolve(R.Get(attacker.Data,"targetMainRig"))??Resolve(R.Get(attacker.Data,"targetData"));if(Protected(owned))dangerous=owned;}if(dangerous==null||dangerous.Team==attacker.Team)return;var blind=attacker.Unit.GetComponent<WebStatus>();var target=blind&&blind.Blind?null:World.Enemies(attacker,attacker.Position,10000f).OrderBy(u=>(u.Position-attacker.Position).sqrMagnitude).FirstOrDefault();var away=UnitRef.Flat(attacker.Position-dangerous.Position);if(away.sqrMagnitude<.01f)away=-attacker.Forward;if(away.sqrMagnitude<.01f)away=Vector3.back;var safePos=target!=null?target.Position:attacker.Position+away.normalized*4f;float dist=Vector3.Distance(attacker.Position,safePos);bool sight=target!=null&&World.ClearPath(attacker,attacker.Position,safePos,target,false);for(int i=0;i<p.Length;i++){var n=p[i].Name;if(n=="unitData"&&target!=null)args[i]=target.Data;else if(n=="mainRig"&&target!=null)args[i]=target.TargetBody;else if(n=="targetPos"){var st=p[i].ParameterType;args[i]=R.VectorLike(st.IsByRef?st.GetElementType():st,safePos);}else if(n=="canSeeTarget"||n=="startAttack")args[i]=args[i] is bool&&(bool)args[i]&&sight&&(n!="startAttack"||dist<=attacker.WeaponReach);else if(n=="targetData"){var d=args[i];R.Set(d,"DistanceToTarget",dist);var oldRange=R.Get(d,"TargetInAttackRange");if(oldRange!=null){int range=target!=null&&dist<=attacker.WeaponReach?1:0;R.Set(d,"TargetInAttackRange",oldRange.GetType().IsEnum?Enum.ToObject(oldRange.GetType(),range):Convert.ChangeType(range,oldRange.GetType()));}args[i]=d;}}}internal static void AfterTarget(object instance){var a=Resolve(instance);if(a!=null)Redirect(a);}private static void Redirect(UnitRef attacker){var t=Resolve(R.Get(attacker.Data,"targetMainRig"))??Resolve(R.Get(attacker.Data,"targetData"));if(t==null||t.Team==attacker.Team||!Protected(t))return;var blind=attacker.Unit.GetComponent<WebStatus>();var n=blind&&blind.Blind?null:World.Enemies(attacker,attacker.Position,10000f).OrderBy(u=>(u.Position-attacker.Position).sqrMagnitude).FirstOrDefault();R.Set(attacker.Data,"targetMainRig",n!=null?n.TargetBody:null);R.Set(attacker.Data,"targetData",n!=null?n.Data:null);}private void FixedUpdate(){if(!owner||!owner.Live||!Protected(owner.Self))return;if(Time.time>=refresh){refresh=Time.time+1f;Bind(owner,owner.Self);}var protectedUnits=owners.Where(p=>p.Value==owner).Select(p=>World.Units.FirstOrDefault(u=>u.Id==p.Key)).Where(u=>u!=null&&u.Alive).ToArray();foreach(var enemy in World.Units){if(!enemy.Alive||enemy.Team==owner.Self.Team)continue;Redirect(enemy);foreach(var protectedUnit in protectedUnits){var away=UnitRef.Flat(enemy.Position-protectedUnit.Position);float required=(ReferenceEquals(protectedUnit,owner.Self)?1.5f:1.75f)*protectedUnit.Scale+Mathf.Min(.8f,enemy.Scale*.3f);if(away.sqrMagnitude>=required*required)continue;var direction=away.sqrMagnitude>.01f?away.normalized:-owner.Facing;float approaching=enemy.Main?Vector3.Dot(UnitRef.Flat(enemy.Main.velocity),direction):0f;enemy.AddVelocity(direction*Mathf.Clamp(3f-approaching,0f,20f*Time.fixedDeltaTime),20f*Time.fixedDeltaTime);}}}internal static void Forget(UnitRef u){if(u==null)return;owners.Remove(u.Id);foreach(var key in health.Where(p=>p.Value==u).Select(p=>p.Key).ToArray())health.Remove(key);}internal static void Unbind(MaestroController o){foreach(var id in owners.Where(p=>p.Value==o).Select(p=>p.Key).ToArray())owners.Remove(id);foreach(var key in health.Where(p=>!p.Value.Unit||!owners.ContainsKey(p.Value.Id)).Select(p=>p.Key).ToArray())health.Remove(key);}internal static void Clear(){owners.Clear();health.Clear();patched.Clear();damageMethods.Clear();harmony=null;}private void OnDestroy(){if(owner)Unbind(owner);}}

/// <summary>
/// Ensure loads the prop file at most once: after a four-character tag it expects exactly 18
/// entries, each a UTF-8 name of 1 to 64 bytes, a vertex count of 3 to 60000 and a triangle count
/// of 1 to 20000, float triples, then four ints per triangle where the fourth picks one of 18
/// submeshes. An out-of-range index, a non-finite vertex, a repeated name (Dictionary.Add throws)
/// or any leftover byte raises an exception. Part hands out the cached mesh as a shared mesh, and
/// Release destroys the cache so the next Ensure reloads it.
/// </summary>
internal static class MaestroAssets{private static readonly Dictionary<string,Mesh> meshes=new Dictionary<string,Mesh>();internal static void Ensure(){if(meshes.Count>0)return;WobblerCostumes.Ensure();using(var r=new global::System.IO.BinaryReader(new global::System.IO.MemoryStream(Assets.Bytes("MaestroProps.bin")))){if(new string(r.ReadChars(4))!="MPG1")throw new global::System.IO.InvalidDataException("Maestro prop header");int n=r.ReadInt32();if(n!=18)throw new global::System.IO.InvalidDataException("Maestro prop count");for(int a=0;a<n;a++){int L=r.ReadInt32();if(L<1||L>64)throw new global::System.IO.InvalidDataException("Maestro name");string name=Encoding.UTF8.GetString(r.ReadBytes(L));int vc=r.ReadInt32(),tc=r.ReadInt32();if(vc<3||vc>60000||tc<1||tc>20000)throw new global::System.IO.InvalidDataException("Maestro geometry size");Vector3[]v=new Vector3[vc];var tris=new List<int>[18];for(int s=0;s<18;s++)tris[s]=new List<int>();for(int i=0;i<vc;i++){v[i]=new Vector3(r.ReadSingle(),r.ReadSingle(),r.ReadSingle());if(!HulkCombat.Finite(v[i]))throw new global::System.IO.InvalidDataException("Maestro non-finite vertex");}for(int i=0;i<tc;i++){int A=r.ReadInt32(),B=r.ReadInt32(),C=r.ReadInt32(),S=r.ReadInt32();if(A<0||B<0||C<0||A>=vc||B>=vc||C>=vc||S<0||S>=18)throw new global::System.IO.InvalidDataException("Maestro triangle");tris[S].AddRange(new[]{A,B,C});}var mesh=new Mesh{name="Maestro_"+name,vertices=v,subMeshCount=18};for(int s=0;s<18;s++)mesh.SetTriangles(tris[s],s);mesh.RecalculateNormals();mesh.RecalculateBounds();meshes.Add(name,mesh);}if(r.BaseStream.Position!=r.BaseStream.Length)throw new global::System.IO.InvalidDataException("Maestro prop trailing bytes");}}internal static GameObject Part(string name,Transform parent=null,float scale=1f){Ensure();var g=new GameObject("Marvel_Maestro_"+name);if(parent)g.transform.SetParent(parent,false);g.AddComponent<MeshFilter>().sharedMesh=meshes[name];g.AddComponent<MeshRenderer>().sharedMaterials=WobblerCostumes.Palette;HawkeyeAssets.WorldScale(g.transform,scale);return g;}internal static void Release(){foreach(var m in meshes.Values)if(m)UnityEngine.Object.Destroy(m);meshes.Clear();}}

/// <summary>
/// Tags a spawned environment object, such as the throne root, with the id of the unit that owns
/// it.
/// </summary>
public sealed class MaestroEnvironment:MonoBehaviour{internal int OwnerId;}
/// <summary>
/// Holds the Maestro's cannon prop and its aim direction; Aim starts as forward, and steam is the
/// time before which no new steam burst is spawned.
/// </summary>
public sealed class MaestroVisual:MonoBehaviour{internal GameObject Cannon;internal UnitRef Unit;internal Vector3 Aim=Vector3.forward;private float steam;private readonly NativeEquipmentPose grip=new NativeEquipmentPose();
/// <summary>
/// Switches the unit's wardrobe to the Maestro form and creates the cannon unparented and hidden;
/// LateUpdate poses it each frame once it is shown.
/// </summary>
internal void Build(UnitRef u){Unit=u;WobblerWardrobe.Capture(u).Use(WobblerForm.Maestro,1);Cannon=MaestroAssets.Part("Cannon",null,1);Cannon.SetActive(false);}
/// <summary>
/// The muzzle sits just ahead of the cannon's origin (y .1, z 1.02) in cannon space, so it follows
/// the cannon's pose; without a cannon the right hand is used.
/// </summary>
internal Vector3 Muzzle=>Cannon?Cannon.transform.TransformPoint(new Vector3(0,.1f,1.02f)):Unit.RightHand.position;
/// <summary>
/// Shows or hides the cannon; LateUpdate only poses it while it is active.
/// </summary>
internal void Gun(bool show){if(Cannon)Cannon.SetActive(show);}
/// <summary>
/// Sets the eye effect to 1.5 or 0 and, while active, spawns a dust burst at the torso at most
/// every 0.7 seconds, e.g. calls at 10.0 and 10.5 s give one burst and the next comes at 10.7 s or
/// later.
/// </summary>
internal void Overload(bool active){if(Unit.Art)Unit.Art.Eyes(false,active?1.5f:0);if(active&&Time.time>=steam){steam=Time.time+.7f;MaestroEffects.Burst(Unit.Torso.position,new Color(.40f,.65f,.29f,.28f),.65f,.5f,NativeAssetKind.Dust);}}
/// <summary>
/// Runs after animation so the held pose wins: the cannon is gripped at two thirds of the unit's
/// scale, facing Aim unless Aim's squared length is .01 or less, in which case it faces the unit's
/// forward.
/// </summary>
void LateUpdate(){if(Cannon&&Cannon.activeSelf&&Unit!=null&&Unit.Unit)grip.Held(Cannon.transform,Unit,false,Quaternion.LookRotation(Aim.sqrMagnitude>.01f?Aim:Unit.Forward),Unit.Scale*.66f,Vector3.zero,NativeEquipmentPose.Aiming(Unit));}
/// <summary>
/// The cannon is not a child of the unit, so it is destroyed here or it would outlive the visual.
/// </summary>
void OnDestroy(){if(Cannon)Destroy(Cannon);}}

/// <summary>
/// Seat is the sitting point in throne space, so it follows the root's position, rotation and
/// scale. The owner list holds the collider pairs this throne switched to ignoring, and seated is
/// the last unit passed to IgnoreOwner.
/// </summary>
internal sealed class MaestroThrone{internal GameObject Root;internal Rigidbody Body;internal float Size;internal Vector3 Seat=>Root.transform.TransformPoint(new Vector3(0,.78f,.1f));private readonly List<HulkCollisionLease.Pair> owner=new List<HulkCollisionLease.Pair>();private UnitRef seated;
/// <summary>
/// The throne is sized by the owner's scale, and its kinematic, gravity-free body makes it an
/// obstacle physics cannot push. Five boxes approximate a base, seat, backrest and two armrests in
/// unscaled mesh units.
/// </summary>
internal MaestroThrone(UnitRef owner,Vector3 floor,Vector3 facing){Size=owner.Scale*1f;Root=MaestroAssets.Part("Throne",null,Size);Root.transform.position=floor;Root.transform.rotation=Quaternion.LookRotation(facing);Root.AddComponent<MaestroEnvironment>().OwnerId=owner.Id;Body=Root.AddComponent<Rigidbody>();Body.isKinematic=true;Body.useGravity=false;Body.mass=800;Shape(new Vector3(0,.1f,0),new Vector3(1.26f,.2f,1.12f));Shape(new Vector3(0,.66f,.08f),new Vector3(.94f,.20f,.78f));Shape(new Vector3(0,1.23f,-.39f),new Vector3(.96f,1.05f,.2f));Shape(new Vector3(-.58f,.76f,0),new Vector3(.2f,.42f,.82f));Shape(new Vector3(.58f,.76f,0),new Vector3(.2f,.42f,.82f));}
/// <summary>
/// Every box is added on the root, so GetComponentsInChildren in IgnoreOwner finds all of them.
/// </summary>
void Shape(Vector3 c,Vector3 s){var b=Root.AddComponent<BoxCollider>();b.center=c;b.size=s;}
/// <summary>
/// Moves the kinematic body rather than the transform so the change goes through physics; after
/// Destroy, Body is null and the call does nothing.
/// </summary>
internal void Place(Vector3 floor,Vector3 facing){if(!Body)return;Body.position=floor;Body.rotation=Quaternion.LookRotation(facing);}
/// <summary>
/// Only pairs not already ignored are recorded, each with Ignore left at its default false, so a
/// release turns collision back on for exactly the pairs this call turned off. Calling again
/// records nothing for pairs already ignored.
/// </summary>
internal void IgnoreOwner(UnitRef u){if(!Root||u==null||!u.Unit)return;seated=u;foreach(var uc in HulkCombat.Colliders(u))foreach(var tc in Root.GetComponentsInChildren<Collider>())if(uc&&tc&&!Physics.GetIgnoreCollision(uc,tc)){Physics.IgnoreCollision(uc,tc,true);owner.Add(new HulkCollisionLease.Pair{A=uc,B=tc});}}
/// <summary>
/// With a positive delay and a living seated unit in battle, restoring is handed to a separate
/// restore object so the rider can clear the throne first; otherwise each recorded pair gets its
/// stored state back at once. The list is cleared either way, so a second call does nothing.
/// </summary>
internal void ReleaseOwner(float delay){if(owner.Count==0)return;if(delay>0f&&seated!=null&&seated.Alive&&World.InBattle){new GameObject("Marvel_Maestro_ThroneCollisionRestore").AddComponent<MaestroSeatCollisionRestore>().Begin(seated,owner,delay);}else foreach(var p in owner)if(p.A&&p.B)Physics.IgnoreCollision(p.A,p.B,p.Ignore);owner.Clear();}
/// <summary>
/// Restores collisions immediately before destroying the root; Root and Body are nulled so later
/// Place and IgnoreOwner calls return early.
/// </summary>
internal void Destroy(){ReleaseOwner(0);if(Root)UnityEngine.Object.Destroy(Root);Root=null;Body=null;}}

/// <summary>
/// Binds a rider's main rigidbody to a seat body with a joint and suspends collisions between the
/// rider and the given colliders while the lease lasts. catchStart is -1 when no soft catch is
/// running.
/// </summary>
internal sealed class MaestroSeatLease{private readonly UnitRef rider;private ConfigurableJoint joint;private Rigidbody body;private bool released;private readonly float mass;private readonly List<HulkCollisionLease.Pair> pairs=new List<HulkCollisionLease.Pair>();private Vector3 catchFrom;private float catchStart=-1;
/// <summary>
/// Each pair keeps its prior ignore state so Release can put it back. Mass is clamped to 1..1500
/// and sets the break force, e.g. mass 100 gives 60000. With softCatch the anchor starts at the
/// rider's current position in seat space and the drive at CatchStrength(0), so Follow can ease the
/// rider onto the seat.
/// </summary>
internal MaestroSeatLease(UnitRef u,Rigidbody seat,Vector3 point,Collider[] other,bool softCatch=false){rider=u;body=seat;foreach(var uc in HulkCombat.Colliders(u))foreach(var tc in other)if(uc&&tc){bool old=Physics.GetIgnoreCollision(uc,tc);pairs.Add(new HulkCollisionLease.Pair{A=uc,B=tc,Ignore=old});if(!old)Physics.IgnoreCollision(uc,tc,true);}joint=u.Main.gameObject.AddComponent<ConfigurableJoint>();joint.autoConfigureConnectedAnchor=false;joint.connectedBody=seat;joint.anchor=Vector3.zero;joint.connectedAnchor=seat.transform.InverseTransformPoint(point);joint.xMotion=joint.yMotion=joint.zMotion=ConfigurableJointMotion.Locked;joint.angularXMotion=joint.angularYMotion=joint.angularZMotion=ConfigurableJointMotion.Locked;mass=Mathf.Clamp(HulkCombat.Mass(u),1f,1500f);joint.breakForce=mass*600f;joint.enableCollision=false;if(softCatch){catchStart=Time.time;catchFrom=seat.transform.InverseTransformPoint(u.Position);joint.connectedAnchor=catchFrom;}Drive(softCatch?MaestroMountRules.CatchStrength(0):1);}
/// <summary>
/// Spring, damper and force cap scale with mass, and the damper with the square root of strength.
/// For mass 100, strength 1 gives 9500, 1900 and 18000; strength .25 gives 2375, 950 and 4500.
/// </summary>
void Drive(float strength){var d=new JointDrive{positionSpring=mass*95f*strength,positionDamper=mass*19f*Mathf.Sqrt(strength),maximumForce=mass*180f*strength};joint.xDrive=joint.yDrive=joint.zDrive=d;}
/// <summary>
/// Catching is true for 0.32 seconds after a soft catch starts. Valid fails once released, when the
/// rider dies, the seat or joint is gone (a joint that breaks is removed by Unity), or the rider is
/// 1.7 scale units or more from the anchor point.
/// </summary>
internal bool Catching=>catchStart>=0&&Time.time-catchStart<.32f;internal bool Valid=>!released&&rider!=null&&rider.Alive&&body&&joint&&Vector3.Distance(rider.Position,body.transform.TransformPoint(joint.connectedAnchor))<rider.Scale*1.7f;
/// <summary>
/// Converts the world point to seat space on each call. During a soft catch the anchor moves from
/// catchFrom toward it along a smoothstep of elapsed/.32, e.g. .08 s gives k .25 and weight .156,
/// .16 s gives .5; once k reaches 1 the catch ends and later calls set the anchor directly.
/// </summary>
internal void Follow(Vector3 point){if(released||!joint||!body)return;var local=body.transform.InverseTransformPoint(point);if(catchStart>=0){float elapsed=Time.time-catchStart,k=Mathf.Clamp01(elapsed/.32f);joint.connectedAnchor=Vector3.Lerp(catchFrom,local,k*k*(3-2*k));Drive(MaestroMountRules.CatchStrength(elapsed));if(k>=1)catchStart=-1;return;}joint.connectedAnchor=local;}
/// <summary>
/// Runs only once. Zeroing the drives and clearing connectedBody before Destroy frees the rider at
/// once, since Destroy takes effect only at the end of the frame. A positive delay in battle with a
/// living rider hands the pairs to a restore object; otherwise each stored ignore state is put back
/// immediately.
/// </summary>
internal void Release(float delay=0){if(released)return;released=true;if(joint){joint.xDrive=joint.yDrive=joint.zDrive=default(JointDrive);joint.connectedBody=null;UnityEngine.Object.Destroy(joint);}joint=null;if(delay>0f&&World.InBattle&&rider.Alive){new GameObject("Marvel_Maestro_SeatCollisionRestore").AddComponent<MaestroSeatCollisionRestore>().Begin(rider,pairs,delay);}else foreach(var p in pairs)if(p.A&&p.B)Physics.IgnoreCollision(p.A,p.B,p.Ignore);pairs.Clear();body=null;}}
}
