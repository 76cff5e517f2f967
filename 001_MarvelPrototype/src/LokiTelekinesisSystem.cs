/*
 * Runs Loki's telekinesis and its asset loading. A cast first looks for a loose physics object
 * within 4 units and, if one is found, hands it to a LokiThrownObject that holds it and then hurls
 * it at the target; otherwise a liftable unit is hung from a kinematic anchor by a spring joint,
 * raised, and after 1.12 seconds flung at a nearby enemy with a LokiThrownVictim attached, while
 * an unliftable unit is only pushed. Begin, Step and Stop share the victim's saved behaviour and
 * joint state, and Stop must run before any new cast so that state is restored.
 * LokiVictoryMembership moves a unit between team lists held in a loosely typed dictionary, and
 * LokiAssets builds and frees Loki's materials and equipment meshes.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Reflection;
using System.Linq;
using System.Text;
using UnityEngine;
namespace MarvelPrototype{internal sealed class LokiTelekinesisSystem:IDisposable{private readonly LokiController owner;private UnitRef victim;private Rigidbody body;private Rigidbody anchorBody;private GameObject anchor;private ConfigurableJoint joint;private SpiderAbilityControl control;private WebStatus status;private float start,end;private bool acquired,thrown;private Vector3 origin; private readonly Dictionary<ConfigurableJoint,JointDrive[]> joints=new Dictionary<ConfigurableJoint,JointDrive[]>();private readonly Dictionary<Behaviour,bool> muscles=new Dictionary<Behaviour,bool>();private LokiThrownObject objectFlight;internal bool Running{get{return body||objectFlight;}}internal LokiTelekinesisSystem(LokiController hero){owner=hero;}
/// <summary>
/// Lifting is refused for dead units or units without a main body. Heavy-hitter controllers and
/// web-held units are passed as the extreme case. Mass is divided by at least 1, so a weightless
/// caster never causes a division by zero.
/// </summary>
internal static bool CanLift(UnitRef self,UnitRef target){if(target==null||!target.Alive||!target.Main)return false;WebStatus web=target.Unit.GetComponent<WebStatus>();bool extreme=target.Unit.GetComponent<HulkController>()||target.Unit.GetComponent<ThorController>()||target.Unit.GetComponent<IronManController>()||target.Unit.GetComponent<IronSpiderController>()||(web&&web.Held);return LokiRules.Liftable(HulkCombat.Mass(target)/Mathf.Max(1f,HulkCombat.Mass(self)),target.Scale/self.Scale,extreme);}
/// <summary>
/// Stop runs first so nothing is left over from an earlier cast. A nearby object takes priority
/// over the unit, even a liftable one. Each disabled behaviour keeps its previous enabled flag, and
/// each joint keeps its three angular drives, so Stop can put them back. The joint's position
/// drives scale with mass clamped to 1..90; a 50-mass unit gets spring 8000, damper 1200 and
/// maximum force 12000. If anything throws partway, Stop undoes the partial setup before the
/// exception is rethrown.
/// </summary>
internal bool Begin(UnitRef target){Stop();start=Time.time;end=start+1.65f;thrown=false;if(TryObject(target))return true;if(!CanLift(owner.Self,target)){Push(target);return false;}victim=target;body=NativeHeroRig.Pelvis(target)??target.Main;origin=body.position;try{control=SpiderAbilityControl.For(target);control.Acquire(false);acquired=true;status=WebStatus.For(target);status.PhysicsOverrides++;status.SuspendBalance(1.65f);foreach(Behaviour muscle in target.Unit.GetComponentsInChildren<Behaviour>(true))if(muscle&&(muscle.GetType().Name=="Movement"||muscle.GetType().Name=="AnimationHandler"||muscle.GetType().Name=="AnimationHandlerBase"||muscle.GetType().Name=="Balance")){muscles[muscle]=muscle.enabled;muscle.enabled=false;}foreach(ConfigurableJoint candidate in target.Unit.GetComponentsInChildren<ConfigurableJoint>()){joints[candidate]=new JointDrive[]{candidate.angularXDrive,candidate.angularYZDrive,candidate.slerpDrive};JointDrive zero=new JointDrive();candidate.angularXDrive=candidate.angularYZDrive=candidate.slerpDrive=zero;}anchor=new GameObject("Marvel_Loki_FiniteTelekineticAnchor");anchor.transform.position=origin;anchorBody=anchor.AddComponent<Rigidbody>();anchorBody.isKinematic=true;anchorBody.useGravity=false;anchorBody.detectCollisions=false;joint=body.gameObject.AddComponent<ConfigurableJoint>();joint.autoConfigureConnectedAnchor=false;joint.connectedBody=anchorBody;joint.anchor=Vector3.zero;joint.connectedAnchor=Vector3.zero;joint.xMotion=joint.yMotion=joint.zMotion=joint.angularXMotion=joint.angularYMotion=joint.angularZMotion=ConfigurableJointMotion.Free;float mass=Mathf.Clamp(HulkCombat.Mass(target),1f,90f);JointDrive drive=new JointDrive{positionSpring=mass*160f,positionDamper=mass*24f,maximumForce=mass*240f};joint.xDrive=joint.yDrive=joint.zDrive=drive;return true;}catch{Stop();throw;}}
internal bool HasObject(){return ObjectCandidate()!=null;}
/// <summary>
/// Candidates come from every layer within 4 units, with triggers ignored, and are deduplicated by
/// attached rigidbody. A candidate must be non-kinematic, must not belong to a unit, and must have
/// a mass from 0.3 to 32. Bodies that are already thrown, that are weapons or a shield, or whose
/// names mark them as native or projectile are excluded. The nearest remaining body wins.
/// </summary>
Rigidbody ObjectCandidate(){return UnityEngine.Physics.OverlapSphere(owner.Self.Position,4f,~0,QueryTriggerInteraction.Ignore).Select(c=>c.attachedRigidbody).Distinct().Where(b=>b&&!b.isKinematic&&World.Get(b)==null&&b.mass>=0.3f&&b.mass<=32f&&!b.GetComponent<LokiThrownObject>()&&!b.GetComponentInParent<ThorWeaponBody>()&&!b.GetComponentInParent<LokiScepterBody>()&&!b.GetComponent<CaptainShieldContact>()&&!b.name.StartsWith("Marvel_Native_")&&!b.name.ToLowerInvariant().Contains("projectile")).OrderBy(b=>(b.position-owner.Self.Position).sqrMagnitude).FirstOrDefault();}
/// <summary>
/// A null target means there is nothing to aim at, so no object is grabbed.
/// </summary>
bool TryObject(UnitRef target){if(target==null)return false;Rigidbody best=ObjectCandidate();if(!best)return false;objectFlight=best.gameObject.AddComponent<LokiThrownObject>();objectFlight.Begin(owner.Self,target,best);return true;}
/// <summary>
/// While an object is held, only its throw timer matters: it is thrown 0.9 seconds after Begin, and
/// the reference is dropped so Running can fall back to the unit hold. A unit hold ends early on
/// death, on leaving battle, at the 1.65-second limit, or when the victim is more than 14 units
/// away. The anchor rises toward 1.15 units above the start point at 4 units per second, stepped by
/// the fixed timestep.
/// </summary>
internal void Step(){if(objectFlight){if(Time.time-start>.9f){objectFlight.Throw();objectFlight=null;}return;}if(!body)return;if(!owner.Self.Alive||victim==null||!victim.Alive||!World.InBattle||Time.time>=end||Vector3.Distance(victim.Position,owner.Self.Position)>14f){Stop();return;}if(anchorBody)anchorBody.MovePosition(Vector3.MoveTowards(anchorBody.position,origin+Vector3.up*1.15f,4f*Time.fixedDeltaTime));
// The staff shot fires once, guarded by the thrown flag, at 0.78 seconds. At 1.12 seconds the
// joint is released before launch so it cannot fight the new velocity. The victim is captured
// first because Stop clears it. The landing point is the nearest other enemy within 9 units, or
// else 5 units along Loki's facing and 2 units down. AddVelocity receives the difference between
// the ballistic velocity and the current one.
HulkCombat.Cap(victim,12f);if(Time.frameCount%4==0)LokiEffects.Arc(owner.Visual.Hand(true),body.position,LokiEffects.Green,.1f,.025f);if(Time.time-start>.78f&&!thrown){thrown=true;owner.Energy.Fire(owner.Staff.Tip,victim,false,.75f);}if(Time.time-start>1.12f){UnitRef target=victim;Stop();Vector3 landing=World.Enemies(owner.Self,target.Position,9f).Where(u=>u!=target).OrderBy(u=>(u.Position-target.Position).sqrMagnitude).Select(u=>u.Position).DefaultIfEmpty(target.Position+owner.Facing*5f+Vector3.down*2f).First();Vector3 velocity=HulkCombat.Ballistic(target.Position,landing,12f,3f);target.AddVelocity(velocity-target.Main.velocity,16f);target.Unit.gameObject.AddComponent<LokiThrownVictim>().Begin(owner.Self,target);}}
/// <summary>
/// Push strength is 8 divided by the square root of the mass ratio, clamped to 1.3..9. A ratio of 1
/// gives 8 and a ratio of 4 gives 4. A ratio of 0.3 or less would give about 14.6 and is capped at
/// 9, and a ratio of 100 gives 0.8, raised to 1.3.
/// </summary>
internal void Push(UnitRef target){if(target==null||!target.Alive)return;float ratio=HulkCombat.Mass(target)/Mathf.Max(1f,HulkCombat.Mass(owner.Self));float scale=Mathf.Clamp(8f/Mathf.Sqrt(Mathf.Max(.3f,ratio)),1.3f,9f);HulkCombat.Knock(target,owner.Self,target.Position-owner.Self.Position,scale,35f,.28f);LokiEffects.Arc(owner.Visual.Hand(true),target.Position,LokiEffects.Green,.17f,.055f);}
/// <summary>
/// The joint's drives are zeroed and it is disconnected before it is destroyed. The override
/// counter is never allowed below zero, so an extra Stop cannot push it negative.
/// </summary>
internal void Stop(){if(joint){JointDrive zero=new JointDrive();joint.xDrive=joint.yDrive=joint.zDrive=zero;joint.connectedBody=null;UnityEngine.Object.Destroy(joint);}joint=null;if(anchor)UnityEngine.Object.Destroy(anchor);anchor=null;anchorBody=null;if(acquired&&control){control.Release(false);}acquired=false;if(status){status.PhysicsOverrides=Math.Max(0,status.PhysicsOverrides-1);status.ResumeBalance();}
// Saved behaviours and drives are restored only while the victim is still alive, and this must
// happen before victim is cleared below. Both maps are cleared either way, so a later cast never
// restores stale entries.
foreach(KeyValuePair<Behaviour,bool> item in muscles)if(item.Key&&victim!=null&&victim.Alive)item.Key.enabled=item.Value;foreach(KeyValuePair<ConfigurableJoint,JointDrive[]> item in joints)if(item.Key&&victim!=null&&victim.Alive){item.Key.angularXDrive=item.Value[0];item.Key.angularYZDrive=item.Value[1];item.Key.slerpDrive=item.Value[2];}muscles.Clear();joints.Clear();if(objectFlight){objectFlight.Cancel();objectFlight=null;}body=null;victim=null;control=null;status=null;}public void Dispose(){Stop();}}
/// <summary>
/// A relay on every body routes all collisions of the thrown unit into Contact. Impacts below 5
/// units per second, the unit itself and the caster's teammates are ignored. Striking a non-unit
/// surface whose first contact normal points mostly upward (y above 0.4) deals 48 damage once and
/// ends the flight. Each enemy struck is knocked back at most once, tracked by Id. The flight also
/// ends after 1.8 seconds.
/// </summary>
public sealed class LokiThrownVictim:MonoBehaviour{private UnitRef owner,self;private readonly List<SpiderCollisionRelay> relays=new List<SpiderCollisionRelay>();private readonly HashSet<int> hits=new HashSet<int>();private float end;private bool done;internal void Begin(UnitRef source,UnitRef target){owner=source;self=target;end=Time.time+1.8f;foreach(Rigidbody body in self.Bodies)if(body){SpiderCollisionRelay relay=body.gameObject.AddComponent<SpiderCollisionRelay>();relay.Hit=Contact;relays.Add(relay);}}void Contact(Collision c){if(done||c.relativeVelocity.magnitude<5f||owner==null||!owner.Alive)return;UnitRef other=World.Get(c.collider);if(other==self||(other!=null&&other.Team==owner.Team))return;if(other==null&&c.contacts.Length>0&&c.contacts[0].normal.y>.4f){self.Damage(48f,Vector3.down,owner);LokiEffects.Burst(self.Position,.7f,LokiEffects.Green,.25f);Cancel();return;}if(other!=null&&other.Alive&&hits.Add(other.Id))HulkCombat.Knock(other,owner,c.relativeVelocity.normalized,5f,50f,.6f);}void Update(){if(!World.InBattle||self==null||!self.Alive||Time.time>=end)Cancel();}
/// <summary>
/// The done flag makes Cancel idempotent, so the OnDestroy triggered by Destroy(this) returns at
/// once instead of recursing.
/// </summary>
void Cancel(){if(done)return;done=true;foreach(SpiderCollisionRelay relay in relays){if(relay){relay.Hit=null;Destroy(relay);}}relays.Clear();Destroy(this);}void OnDisable(){Cancel();}void OnDestroy(){Cancel();}}
/// <summary>
/// The previous collision mode is saved and continuous dynamic detection is switched on for the
/// fast flight. Every pair of object collider and caster collider is set to ignore collisions, and
/// each pair's previous ignore state is recorded so Cancel can restore it.
/// </summary>
public sealed class LokiThrownObject:MonoBehaviour{private UnitRef owner,target;private Rigidbody body;private readonly List<HulkCollisionLease.Pair> ignored=new List<HulkCollisionLease.Pair>();private readonly HashSet<int> hits=new HashSet<int>();private SpiderCollisionRelay relay;private Vector3 origin;private float start,end;private bool thrown,done;private CollisionDetectionMode mode;internal void Begin(UnitRef source,UnitRef aim,Rigidbody rigid){owner=source;target=aim;body=rigid;origin=body.position;start=Time.time;end=start+3f;mode=body.collisionDetectionMode;body.collisionDetectionMode=CollisionDetectionMode.ContinuousDynamic;relay=body.gameObject.AddComponent<SpiderCollisionRelay>();relay.Hit=Contact;foreach(Collider own in body.GetComponentsInChildren<Collider>())foreach(Collider other in HulkCombat.Colliders(owner)){ignored.Add(new HulkCollisionLease.Pair{A=own,B=other,Ignore=Physics.GetIgnoreCollision(own,other)});Physics.IgnoreCollision(own,other,true);}}
/// <summary>
/// A dead or missing target cancels the throw, leaving the object to ordinary physics.
/// </summary>
internal void Throw(){if(thrown||!body)return;thrown=true;if(target!=null&&target.Alive)body.velocity=HulkCombat.Ballistic(body.position,target.Position,17f,5f);else Cancel();}
void FixedUpdate(){if(done)return;if(!World.InBattle||owner==null||!owner.Alive||!body||Time.time>=end){Cancel();return;}
// Before the throw, a damped spring pulls the object toward 0.85 units above its pickup point. The
// gravity term cancels gravity, and the pull is capped at 40 units per second squared. Linear
// speed is capped at 20 and spin at 8 in both phases.
if(!thrown){Vector3 hold=(origin+Vector3.up*.85f-body.position)*30f-body.velocity*7f-Physics.gravity;body.AddForce(Vector3.ClampMagnitude(hold,40f),ForceMode.Acceleration);}body.velocity=Vector3.ClampMagnitude(body.velocity,20f);body.angularVelocity=Vector3.ClampMagnitude(body.angularVelocity,8f);}
/// <summary>
/// Only thrown impacts of at least 5 units per second hurt, once per enemy. Knock force is the mass
/// times 13 clamped to 25..120: mass 1 gives 25, mass 5 gives 65, and mass 32 would give 416 but is
/// capped at 120. Cancel restores the recorded ignore pairs and the saved collision mode.
/// </summary>
void Contact(Collision c){if(done||!thrown||c.relativeVelocity.magnitude<5f)return;UnitRef other=World.Get(c.collider);if(other!=null&&other.Alive&&other.Team!=owner.Team&&hits.Add(other.Id)){HulkCombat.Knock(other,owner,c.relativeVelocity.normalized,8f,Mathf.Clamp(body.mass*13f,25f,120f),.65f);LokiEffects.Burst(c.contacts.Length>0?c.contacts[0].point:body.position,.6f,LokiEffects.Green,.25f);}}internal void Cancel(){if(done)return;done=true;if(relay){relay.Hit=null;Destroy(relay);}relay=null;foreach(HulkCollisionLease.Pair pair in ignored)if(pair.A&&pair.B)Physics.IgnoreCollision(pair.A,pair.B,pair.Ignore);ignored.Clear();if(body)body.collisionDetectionMode=mode;Destroy(this);}void OnDisable(){Cancel();}void OnDestroy(){Cancel();}}internal static class LokiVictoryMembership{
/// <summary>
/// Every occurrence is removed from every list, so duplicates do not survive.
/// </summary>
internal static void Remove(IDictionary teams,object unit){if(teams==null)return;foreach(object value in teams.Values){IList list=value as IList;if(list!=null)while(list.Contains(unit))list.Remove(unit);}}
/// <summary>
/// A unit found in no list counts as success with nothing moved. When no list exists for the team,
/// the key is built from the dictionary's generic key type, as an enum value or a converted number.
/// The list type comes from the generic value type, or from an existing list's runtime type when
/// that is an interface. The unit is then removed everywhere, including from the target list, and
/// added once. False means no list could be made.
/// </summary>
internal static bool Move(IDictionary teams,object unit,int team){if(teams==null)return true;IList target=null;object targetKey=null;bool present=false;foreach(DictionaryEntry entry in teams){IList list=entry.Value as IList;if(list==null)continue;if(Convert.ToInt32(entry.Key)==team){target=list;targetKey=entry.Key;}if(list.Contains(unit))present=true;}if(!present)return true;if(target==null){Type dictionary=teams.GetType();Type[] generic=dictionary.IsGenericType?dictionary.GetGenericArguments():null;if(generic==null||generic.Length!=2)return false;targetKey=generic[0].IsEnum?Enum.ToObject(generic[0],team):Convert.ChangeType(team,generic[0]);Type listType=generic[1];if(listType.IsInterface){object sample=teams.Values.Cast<object>().FirstOrDefault(v=>v is IList);if(sample==null)return false;listType=sample.GetType();}target=Activator.CreateInstance(listType) as IList;if(target==null)return false;teams.Add(targetKey,target);}Remove(teams,unit);target.Add(unit);return true;}}internal static class LokiAssets{internal static Material Costume,Alien,Energy,Magic;internal static Material[] Palette;internal static readonly Dictionary<string,Mesh> Equipment=new Dictionary<string,Mesh>();private static readonly Dictionary<string,Texture> replicaTextures=new Dictionary<string,Texture>();private static Texture2D atlas,alienAtlas; internal static void Ensure(){if(Costume)return;Shader shader=Shader.Find("Standard")??Shader.Find("Legacy Shaders/Diffuse");if(shader==null)throw new InvalidOperationException("Loki shader missing");atlas=Assets.Texture("LokiAtlas.png");alienAtlas=Assets.Texture("ChitauriAtlas.png");Costume=new Material(shader){name="Loki_Faceted_Asgardian",mainTexture=atlas,color=Color.white};Alien=new Material(shader){name="Chitauri_Faceted_Armor",mainTexture=alienAtlas,color=Color.white};
// Ensure returns early once Costume exists, so it builds only once until Release clears it. The 8
// palette materials match the 8 submeshes of each equipment mesh. The data must hold the expected
// tag and exactly 7 parts, and each part's name length, vertex and triangle counts, finite
// vertices, indices and material slots must be in range. Trailing bytes are rejected, and a
// duplicate part name makes Add throw.
if(Costume.HasProperty("_Glossiness"))Costume.SetFloat("_Glossiness",.08f);if(Alien.HasProperty("_Glossiness"))Alien.SetFloat("_Glossiness",.1f);Color[] colors={new Color(.11f,.3f,.2f),new Color(.88f,.65f,.21f),new Color(.58f,.65f,.69f),new Color(.055f,.075f,.095f),new Color(.3f,.77f,.94f),new Color(.9f,.95f,1f),new Color(.45f,.36f,.24f),new Color(.47f,.93f,.85f)};Palette=new Material[8];for(int i=0;i<8;i++){Material m=new Material(shader){name="Loki_Gear_"+i,color=colors[i]};if(m.HasProperty("_Metallic"))m.SetFloat("_Metallic",i==1||i==2||i==6?.3f:0);if(m.HasProperty("_Glossiness"))m.SetFloat("_Glossiness",.12f);if(i==4||i==7){m.EnableKeyword("_EMISSION");m.SetColor("_EmissionColor",colors[i]*1.4f);}WobblerCostumes.Soften(m);Palette[i]=m;}Energy=new Material(Shader.Find("Sprites/Default")??shader){name="Loki_BlueEnergy",color=LokiEffects.Blue};Magic=new Material(Shader.Find("Sprites/Default")??shader){name="Loki_GreenMagic",color=LokiEffects.Green};using(var r=new System.IO.BinaryReader(new System.IO.MemoryStream(Assets.Bytes("LokiEquipment.bin")))){if(new string(r.ReadChars(4))!="CAP1")throw new System.IO.InvalidDataException("Loki equipment header");int n=r.ReadInt32();if(n!=7)throw new System.IO.InvalidDataException("Loki equipment count");for(int part=0;part<n;part++){int l=r.ReadInt32();if(l<1||l>40)throw new System.IO.InvalidDataException("Loki equipment name");string name=Encoding.UTF8.GetString(r.ReadBytes(l));int verts=r.ReadInt32(),tris=r.ReadInt32();if(verts<3||verts>50000||tris<1||tris>20000)throw new System.IO.InvalidDataException("Loki equipment size");Vector3[] vs=new Vector3[verts];for(int i=0;i<verts;i++){vs[i]=new Vector3(r.ReadSingle(),r.ReadSingle(),r.ReadSingle());if(!HulkCombat.Finite(vs[i]))throw new System.IO.InvalidDataException("Loki vertex");}var faces=new List<int>[8];for(int s=0;s<8;s++)faces[s]=new List<int>();for(int f=0;f<tris;f++){int a=r.ReadInt32(),b=r.ReadInt32(),c=r.ReadInt32(),material=r.ReadInt32();if(a<0||b<0||c<0||a>=verts||b>=verts||c>=verts||material<0||material>=8)throw new System.IO.InvalidDataException("Loki indices");faces[material].AddRange(new int[]{a,b,c});}Mesh mesh=new Mesh{name="Loki_"+name,vertices=vs,subMeshCount=8};for(int s=0;s<8;s++)mesh.SetTriangles(faces[s],s);mesh.RecalculateNormals();mesh.RecalculateBounds();Equipment.Add(name,mesh);}if(r.BaseStream.Position!=r.BaseStream.Length)throw new System.IO.InvalidDataException("Loki asset trailing bytes");}}
/// <summary>
/// Copies are cached by source name, so two textures with the same name share one copy. A cached
/// copy that has since been destroyed is recreated.
/// </summary>
internal static Texture ReplicaTexture(Texture source){if(!source)return null;Texture copy;if(replicaTextures.TryGetValue(source.name,out copy)&&copy)return copy;copy=UnityEngine.Object.Instantiate(source);copy.name="LokiReplica_"+source.name;replicaTextures[source.name]=copy;return copy;}
/// <summary>
/// Loaded atlases share the same cache, so Release destroys them along with the copies.
/// </summary>
internal static Texture ReplicaAtlas(string name){Texture existing;if(replicaTextures.TryGetValue(name,out existing)&&existing)return existing;existing=Assets.Texture(name);replicaTextures[name]=existing;return existing;}
/// <summary>
/// Equipment is loaded on demand. An unknown name throws from the dictionary lookup.
/// </summary>
internal static GameObject Part(string name,Transform parent=null){Ensure();GameObject go=new GameObject("Marvel_Loki_"+name);if(parent)go.transform.SetParent(parent,false);go.AddComponent<MeshFilter>().sharedMesh=Equipment[name];go.AddComponent<MeshRenderer>().sharedMaterials=Palette;return go;}
/// <summary>
/// All cached textures, meshes and materials are destroyed and their references nulled, so a later
/// Ensure rebuilds everything from the asset data.
/// </summary>
internal static void Release(){foreach(Texture texture in replicaTextures.Values)if(texture)UnityEngine.Object.Destroy(texture);replicaTextures.Clear();foreach(Mesh m in Equipment.Values)if(m)UnityEngine.Object.Destroy(m);Equipment.Clear();if(Palette!=null)foreach(Material m in Palette)if(m)UnityEngine.Object.Destroy(m);Palette=null;foreach(Material m in new[]{Costume,Alien,Energy,Magic})if(m)UnityEngine.Object.Destroy(m);Magic=Energy=Alien=Costume=null;if(atlas)UnityEngine.Object.Destroy(atlas);if(alienAtlas)UnityEngine.Object.Destroy(alienAtlas);alienAtlas=atlas=null;LokiEffects.Release();}}
}
