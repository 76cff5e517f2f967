/*
 * Black Widow's calm timer, her shared equipment assets and her per-frame weapon placement sit
 * here, beside Captain's swept bullet, his incoming-threat check and a stun that holds a unit's
 * abilities. BlackWidowAssets must be built by Ensure before Part hands out meshes, and
 * BlackWidowVisual.Build does this before spawning holsters, pistols, batons, cuffs and staff.
 * After that, Align runs every LateUpdate and blends each item between its stowed and held pose,
 * following the mode set by Switch. The bullet has two hit paths, a sphere sweep in FixedUpdate
 * and OnCollisionEnter, and both go through Hit, where the done flag makes the first accepted hit
 * the last.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using TMPro;

namespace MarvelPrototype {
/// <summary>
/// Begin opens a 3.4 second window in Approach, so a start at 10 gives End 13.4. After that, Step
/// must be called every tick, and Begin refuses to start again while any phase other than Ended is
/// active.
/// </summary>
internal sealed class WidowCalmClock { internal float Start, End, CalmedAt; internal WidowCalmPhase Phase=WidowCalmPhase.Ended;
 internal bool Active{get{return Phase!=WidowCalmPhase.Ended;}} internal bool Begin(float now){if(Active||!WidowRules.Finite(now))return false;Start=now;End=now+3.4f;Phase=WidowCalmPhase.Approach;return true;}
 /// <summary>
 /// The cancel checks run before the HULK_CALMED early return, so a calmed state still ends on
 /// invalid input, Widow damage of 45 or more, Hulk damage of 12 or more, or when the extended End
 /// passes.
 /// </summary>
 internal bool Step(float now,bool valid,bool touching,float widowDamage,float hulkDamage){if(!Active)return false;if(!valid||!WidowRules.Finite(now)||!WidowRules.Finite(widowDamage)||!WidowRules.Finite(hulkDamage)||widowDamage>=45f||hulkDamage>=12f||now>=End){Cancel();return false;}
 if(Phase==WidowCalmPhase.HULK_CALMED)return true;
 // Contact only counts 0.6 s after Start. The first touch sets HandContact and stamps CalmedAt, so
 // the 0.65 s test fails on that same tick. For example, touching from 10.7 gives HandContact, and
 // staying in contact reaches HULK_CALMED at 11.35 with End 18.35. Losing contact during
 // HandContact drops back to Approach, and the hold time starts over.
 if(touching&&now-Start>=0.6f){if(Phase==WidowCalmPhase.Approach){Phase=WidowCalmPhase.HandContact;CalmedAt=now;}if(now-CalmedAt>=0.65f){Phase=WidowCalmPhase.HULK_CALMED;CalmedAt=now;End=now+7f;}}else if(Phase==WidowCalmPhase.HandContact){Phase=WidowCalmPhase.Approach;CalmedAt=0;}return true;}
 internal void Cancel(){Phase=WidowCalmPhase.Ended;End=0;}}

/// <summary>
/// Materials and meshes here are built once, shared by every Widow part, and freed together by
/// Release.
/// </summary>
internal static class BlackWidowAssets {
 internal static Material[] Materials;
 internal static readonly Dictionary<string,Mesh> Meshes=new Dictionary<string,Mesh>();
 internal static Material Costume,Cable,Electric;static Texture2D atlas;
 /// <summary>
 /// Costume doubles as the built flag: once it exists, Ensure does nothing.
 /// </summary>
 internal static void Ensure(){if(Costume)return;var shader=Shader.Find("Standard")??Shader.Find("Legacy Shaders/Diffuse");if(!shader)throw new InvalidOperationException("Black Widow costume shader unavailable");
  atlas=Assets.Texture("BlackWidowAtlas.png");Costume=new Material(shader){name="BlackWidow_FacetedTacticalSuit",mainTexture=atlas,color=Color.white};if(Costume.HasProperty("_Glossiness"))Costume.SetFloat("_Glossiness",0.06f);
  // The eight colours are indexed by submesh slot 0..7. Slot 2 alone gets metallic and slot 4
  // alone glows, at 1.3 times its colour.
  var colors=new[]{new Color(0.082f,0.098f,0.133f),new Color(0.2f,0.23f,0.28f),new Color(0.57f,0.63f,0.69f),new Color(0.77f,0.13f,0.18f),new Color(0.2f,0.76f,1),new Color(0.94f,0.95f,0.91f),new Color(0.35f,0.22f,0.15f),new Color(1,0.72f,0.24f)};
  Materials=new Material[8];
  for(int i=0;i<8;i++){var mat=new Material(shader){name="Widow_Gear_"+i,color=colors[i]};if(mat.HasProperty("_Glossiness"))mat.SetFloat("_Glossiness",0.1f);if(mat.HasProperty("_Metallic"))mat.SetFloat("_Metallic",i==2?0.28f:0);if(i==4){mat.EnableKeyword("_EMISSION");mat.SetColor("_EmissionColor",colors[i]*1.3f);}Materials[i]=mat;}
  Cable=new Material(Shader.Find("Sprites/Default")??shader){name="Widow_TacticalCable",color=new Color(0.54f,0.6f,0.64f)};Electric=new Material(Shader.Find("Sprites/Default")??shader){name="Widow_FiniteElectricArc",color=new Color(0.42f,0.85f,1)};
  // The pack layout is four magic characters, then an int32 part count that must be exactly 10.
  // Each part then follows as an int32 name length (1..40), UTF-8 name bytes, int32 vertex count
  // (3..60000) and face count (1..20000), float triples for vertices, and int32 quads for faces.
  using(var reader=new BinaryReader(new MemoryStream(Assets.Bytes("BlackWidowEquipment.bin")))){if(new string(reader.ReadChars(4))!="CAP1")throw new InvalidDataException("Widow equipment magic");int count=reader.ReadInt32();if(count!=10)throw new InvalidDataException("Widow equipment count");
   for(int p=0;p<count;p++){int len=reader.ReadInt32();if(len<1||len>40)throw new InvalidDataException("Widow equipment name");string name=Encoding.UTF8.GetString(reader.ReadBytes(len));int vc=reader.ReadInt32(),fc=reader.ReadInt32();if(vc<3||vc>60000||fc<1||fc>20000)throw new InvalidDataException("Widow equipment size");
    var verts=new Vector3[vc];for(int i=0;i<vc;i++){verts[i]=new Vector3(reader.ReadSingle(),reader.ReadSingle(),reader.ReadSingle());if(!HulkCombat.Finite(verts[i]))throw new InvalidDataException("Widow nonfinite vertex");}
    // Each face is three vertex indices plus a submesh slot. Grouping triangles by slot lines them
    // up with Materials[i], which Part assigns as the shared material array.
    var tris=new List<int>[8];for(int i=0;i<8;i++)tris[i]=new List<int>();for(int i=0;i<fc;i++){int v0=reader.ReadInt32(),v1=reader.ReadInt32(),v2=reader.ReadInt32(),sub=reader.ReadInt32();if(v0<0||v1<0||v2<0||v0>=vc||v1>=vc||v2>=vc||sub<0||sub>=8)throw new InvalidDataException("Widow equipment indices");tris[sub].Add(v0);tris[sub].Add(v1);tris[sub].Add(v2);}
    // Meshes.Add throws on a repeated part name, so names in the pack must be unique.
    var mesh=new Mesh{name="Widow_"+name,vertices=verts,subMeshCount=8};for(int i=0;i<8;i++)mesh.SetTriangles(tris[i],i);mesh.RecalculateNormals();mesh.RecalculateBounds();Meshes.Add(name,mesh);}
   // Any bytes left after the tenth part make the pack invalid.
   if(reader.BaseStream.Position!=reader.BaseStream.Length)throw new InvalidDataException("Widow trailing equipment bytes");}}
 /// <summary>
 /// An unknown name throws from the dictionary lookup, and every part receives the same
 /// eight-material array.
 /// </summary>
 internal static GameObject Part(string name,Transform parent=null){Ensure();var go=new GameObject("Marvel_BlackWidow_"+name);if(parent)go.transform.SetParent(parent,false);go.AddComponent<MeshFilter>().sharedMesh=Meshes[name];go.AddComponent<MeshRenderer>().sharedMaterials=Materials;return go;}
 /// <summary>
 /// Nulling Costume along with the rest lets a later Ensure rebuild everything from scratch.
 /// </summary>
 internal static void Release(){foreach(var mesh in Meshes.Values)if(mesh)UnityEngine.Object.Destroy(mesh);Meshes.Clear();if(Materials!=null)foreach(var material in Materials)if(material)UnityEngine.Object.Destroy(material);Materials=null;if(Costume)UnityEngine.Object.Destroy(Costume);if(Cable)UnityEngine.Object.Destroy(Cable);if(Electric)UnityEngine.Object.Destroy(Electric);if(atlas)UnityEngine.Object.Destroy(atlas);Electric=null;Cable=null;Costume=null;atlas=null;} }
public sealed class BlackWidowVisual:MonoBehaviour {
 /// <summary>
 /// Slot 0 of each paired array is the left side and slot 1 the right. pistolPivot is the grip
 /// offset subtracted from the hand when a pistol is stowed or blending.
 /// </summary>
 internal UnitRef Self;PhysicalSkinRig skin;Mesh bodyMesh;internal Vector3 Aim=Vector3.forward;internal BlackWidowMotor Motor;GameObject[] pistols=new GameObject[2],batons=new GameObject[2],cuffs=new GameObject[2];GameObject staff;WidowWeapon mode,previousMode;float changed;bool disposed;List<GameObject> attachments=new List<GameObject>();readonly NativeEquipmentPose[] gunGrips={new NativeEquipmentPose(),new NativeEquipmentPose()},batonGrips={new NativeEquipmentPose(),new NativeEquipmentPose()};readonly NativeEquipmentPose staffGrip=new NativeEquipmentPose();static readonly Vector3 pistolPivot=new Vector3(0,-0.125f,-0.091f);internal float BatonYaw,BatonPitch;internal WidowWeapon Mode{get{return mode;}}
 /// <summary>
 /// The skin must be bound to the motor's bodies and committed before it replaces the unit's art,
 /// because the holsters below sit on that art's sockets.
 /// </summary>
 internal void Build(UnitRef u,BlackWidowMotor motor){Self=u;Aim=u.Forward;Motor=motor;BlackWidowAssets.Ensure();var raw=MeshAsset.Read("BlackWidowMesh.bin");skin=new PhysicalSkinRig(u,raw,"BlackWidow"){CoherentBody=true};bodyMesh=skin.Mesh(raw,"BlackWidow_Custom_TABS_Skin");var r=skin.Renderer(bodyMesh,"BlackWidow_Costume");r.sharedMaterial=BlackWidowAssets.Costume;skin.Bind(motor.Torso,motor.Head,motor.Left,motor.Right,motor.FootL,motor.FootR);skin.Commit(true);u.Art.Replace(r);u.Art.Use(WobblerForm.BlackWidow,1);
  // s is -1 for the left side and +1 for the right, and it mirrors every X offset and tilt.
  // Holsters and pouches stay on socket 0 and are never moved by Align.
  for(int c=0;c<2;c++){float s=c==0?-1:1;var holster=BlackWidowAssets.Part("Holster",u.Art.Socket(0));holster.transform.position=u.Art.SurfacePoint(0,new Vector3(s*0.234f,-0.017f,0.048f));holster.transform.rotation=u.Art.Socket(0).rotation*Quaternion.Euler(0,0,s*-6);HawkeyeAssets.WorldScale(holster.transform,u.Scale);attachments.Add(holster);var pouch=BlackWidowAssets.Part("BeltPouch",u.Art.Socket(0));pouch.transform.position=u.Art.SurfacePoint(0,new Vector3(s*0.140f,0.002f,-0.180f));HawkeyeAssets.WorldScale(pouch.transform,u.Scale);attachments.Add(pouch);
   // Weapons start under the skin root, and Align reparents them each frame to a socket, a wrist
   // marker or a grip.
   pistols[c]=BlackWidowAssets.Part("Pistol",skin.Root.transform);batons[c]=BlackWidowAssets.Part("Baton",skin.Root.transform);cuffs[c]=BlackWidowAssets.Part("BiteCuff",skin.Root.transform);attachments.Add(pistols[c]);attachments.Add(batons[c]);attachments.Add(cuffs[c]);}
  staff=BlackWidowAssets.Part("Staff",skin.Root.transform);attachments.Add(staff);mode=WidowWeapon.Unarmed;Align();}
 /// <summary>
 /// Setting changed restarts the blend in Align from zero, and previousMode lets the old weapon
 /// fade out while the new one fades in.
 /// </summary>
 internal void Switch(WidowWeapon value){if(value==mode)return;previousMode=mode;mode=value;changed=Time.time;BatonYaw=BatonPitch=0;}
 /// <summary>
 /// Without a skin, the hand comes from the unit's hand transform, or from the unit position if
 /// that is missing.
 /// </summary>
 internal Vector3 Hand(bool left){return skin==null?(Self.Hand(left)?Self.Hand(left).position:Self.Position):skin.Hand(left);}
 internal Transform Baton(bool left){var b=batons[left?0:1];return b?b.transform:null;}
 /// <summary>
 /// The muzzle is the front of the pistol mesh along its local forward, the barrel axis; without
 /// a pistol it is the hand.
 /// </summary>
 internal Vector3 Muzzle(bool left){var p=pistols[left?0:1];return p?p.transform.TransformPoint(new Vector3(0,0,p.GetComponent<MeshFilter>().sharedMesh.bounds.max.z)):Hand(left);}
 /// <summary>
 /// The muzzle flash is sized by the unit scale, so larger units get larger puffs.
 /// </summary>
 internal void Flash(bool left){HawkeyeEffects.Puff(Muzzle(left),new Color(1,.78f,.35f,.7f),.08f*Self.Scale,.06f);}
 /// <summary>
 /// blend smooth-steps from 0 to 1 over 0.18 s after Switch; at 0.09 s, for example, it is exactly
 /// 0.5. A near-zero Aim falls back to the unit's forward direction.
 /// </summary>
 internal void Align(){if(disposed||skin==null||Self==null||!Self.Main)return;skin.Step(Self.Scale,1,0,0);Vector3 aim=Aim.sqrMagnitude>0.01f?Aim.normalized:Self.Forward;Quaternion lookRot=Quaternion.LookRotation(aim,Vector3.up),baseHip=Self.Art.Socket(1).rotation;float blend=Mathf.SmoothStep(0,1,(Time.time-changed)/0.18f);bool aiming=NativeEquipmentPose.Aiming(Self);
 for(int c=0;c<2;c++){float s=c==0?-1:1;Vector3 hand=Hand(c==0);Vector3 mount=Self.Art.SurfacePoint(0,new Vector3(s*0.234f,0.025f,0.050f));
  // Pistol weight rises with blend when entering Pistols and falls when leaving it. Only at full
  // weight does the grip pose take over. Otherwise the pistol hangs off socket 0 and is
  // interpolated from the holster mount to the hand minus the scaled pivot.
  float pistolWeight=mode==WidowWeapon.Pistols?blend:previousMode==WidowWeapon.Pistols?1-blend:0;var pistol=pistols[c].transform;if(pistolWeight>=0.999f)gunGrips[c].Held(pistol,Self,c==0,lookRot,Self.Scale,pistolPivot,aiming);else{if(pistol.parent!=Self.Art.Socket(0))pistol.SetParent(Self.Art.Socket(0),true);pistol.position=Vector3.Lerp(mount,hand-lookRot*pistolPivot*Self.Scale,pistolWeight);pistol.rotation=Quaternion.Slerp(Self.Art.Socket(0).rotation*Quaternion.Euler(90,0,0),lookRot,pistolWeight);HawkeyeAssets.WorldScale(pistol,Self.Scale);}
  // Batons lerp from hip to hand by their own weight. Staff mode overrides this, sliding both
  // batons to points 0.062 scaled units either side of the right hand along the staff axis, with
  // the left one turned 180 degrees. Leaving Staff reverses that slide, and the batons are hidden
  // once the staff blend completes.
  var baton=batons[c].transform;Vector3 hip=Self.Art.SurfacePoint(1,new Vector3(s*0.130f,0.060f,-0.205f));bool batonMode=mode==WidowWeapon.Batons;float batonWeight=batonMode?blend:previousMode==WidowWeapon.Batons?1-blend:0;baton.position=Vector3.Lerp(hip,hand,batonWeight);baton.rotation=Quaternion.Slerp(baseHip*Quaternion.Euler(90,0,s*14),lookRot*Quaternion.Euler(BatonPitch,s*BatonYaw,0),batonWeight);Quaternion staffRotation=lookRot*Quaternion.Euler(BatonPitch,BatonYaw,0);Vector3 staffHand=Hand(false)+staffRotation*new Vector3(0,0,s*0.062f*Self.Scale);Quaternion staffOffset=staffRotation*(c==0?Quaternion.Euler(0,180,0):Quaternion.identity);if(mode==WidowWeapon.Staff){baton.position=Vector3.Lerp(previousMode==WidowWeapon.Batons?hand:hip,staffHand,blend);baton.rotation=Quaternion.Slerp(previousMode==WidowWeapon.Batons?lookRot:baseHip*Quaternion.Euler(90,0,s*14),staffOffset,blend);}else if(previousMode==WidowWeapon.Staff&&blend<1){baton.position=Vector3.Lerp(staffHand,baton.position,blend);baton.rotation=Quaternion.Slerp(staffOffset,baton.rotation,blend);}if(batonMode&&batonWeight>=0.999f)batonGrips[c].Held(baton,Self,c==0,lookRot*Quaternion.Euler(BatonPitch,s*BatonYaw,0),Self.Scale,Vector3.zero,aiming);else if(baton.parent!=Self.Art.Socket(1))baton.SetParent(Self.Art.Socket(1),true);HawkeyeAssets.WorldScale(baton,Self.Scale);batons[c].SetActive(mode!=WidowWeapon.Staff||blend<1);
  // The cuff sits 28% of the way from the hand toward the wrist body and points along the
  // wrist-to-hand direction. Fallbacks to the marker's axes cover a zero-length direction or a
  // parallel cross product. Its scale multiplies the unit scale by the mean of the fit's x and z,
  // never less than 0.75.
  var cuff=cuffs[c].transform;var rig=NativeHeroRig.For(Self);Rigidbody wrist=c==0?rig.Left:rig.Right;Transform marker=c==0?rig.WristL.Marker:rig.WristR.Marker;var d=hand-wrist.position;if(d.sqrMagnitude<0.001f)d=marker.up;var alignedUp=Vector3.Cross(d.normalized,marker.right);if(alignedUp.sqrMagnitude<0.001f)alignedUp=Vector3.Cross(d.normalized,marker.forward);if(cuff.parent!=marker)cuff.SetParent(marker,true);cuff.position=Vector3.Lerp(hand,wrist.position,0.28f);cuff.rotation=Quaternion.LookRotation(d.normalized,alignedUp);var fit=Self.Art.Fit(c==0?4:7);HawkeyeAssets.WorldScale(cuff,Self.Scale*Mathf.Max(0.75f,(fit.x+fit.z)*0.5f));}
 // The staff appears on the same frame the batons are hidden, when blend reaches 1.
 staff.SetActive(mode==WidowWeapon.Staff&&blend>=1);if(mode==WidowWeapon.Staff)staffGrip.Held(staff.transform,Self,false,lookRot*Quaternion.Euler(BatonPitch,BatonYaw,0),Self.Scale,Vector3.zero,aiming);}
 /// <summary>
 /// The disposed flag makes cleanup run once and stops Align from touching freed parts.
 /// </summary>
 void LateUpdate(){Align();}void OnDestroy(){if(disposed)return;disposed=true;foreach(var o in attachments)if(o)UnityEngine.Object.Destroy(o);attachments.Clear();if(skin!=null)skin.Dispose();skin=null;if(bodyMesh)UnityEngine.Object.Destroy(bodyMesh);}}
/// <summary>
/// A zero End, left unset after AddComponent, destroys the object on its first Update.
/// </summary>
public sealed class WidowTimedObject:MonoBehaviour{internal float End;void Update(){if(Time.time>=End||!World.InBattle)UnityEngine.Object.Destroy(gameObject);}}
/// <summary>
/// Fire creates the bullet at the given point facing the direction. The direction is used
/// unnormalised for the velocity, so its length scales the speed.
/// </summary>
public sealed class CaptainBullet:MonoBehaviour{public Component ownUnit;UnitRef owner;Rigidbody body;float until;bool done;Vector3 previous;Mesh mesh;Material material;internal static void Fire(UnitRef source,Vector3 point,Vector3 direction){var go=new GameObject("Marvel_Captain_bullet");go.transform.position=point;go.transform.rotation=Quaternion.LookRotation(direction,Vector3.up);go.AddComponent<CaptainBullet>().Initialize(source,direction);}
 /// <summary>
 /// The bullet lives 1.5 s at 48 units per second, which covers at most about 72 units. Every
 /// collider on the shooter is ignored so the bullet cannot hit its own unit on spawn.
 /// </summary>
 void Initialize(UnitRef source,Vector3 direction){owner=source;ownUnit=source.Unit;until=Time.time+1.5f;previous=transform.position;body=gameObject.AddComponent<Rigidbody>();body.mass=0.012f;body.useGravity=false;body.collisionDetectionMode=CollisionDetectionMode.ContinuousSpeculative;body.interpolation=RigidbodyInterpolation.Interpolate;body.velocity=direction*48;var col=gameObject.AddComponent<SphereCollider>();col.radius=0.018f;foreach(var c in source.Unit.GetComponentsInChildren<Collider>())if(c)Physics.IgnoreCollision(col,c,true);mesh=new Mesh{name="Captain_BulletMesh"};mesh.vertices=new[]{Vector3.up*0.025f,Vector3.down*0.025f,Vector3.left*0.025f,Vector3.right*0.025f,Vector3.forward*0.065f,Vector3.back*0.065f};mesh.triangles=new[]{0,4,3,0,3,5,0,5,2,0,2,4,1,3,4,1,5,3,1,2,5,1,4,2};mesh.RecalculateNormals();gameObject.AddComponent<MeshFilter>().sharedMesh=mesh;material=new Material(Shader.Find("Sprites/Default")){color=new Color(1,0.8f,0.25f)};gameObject.AddComponent<MeshRenderer>().sharedMaterial=material;}
 /// <summary>
 /// owner is looked up again from ownUnit each step. The sweep from the last position to the
 /// current one catches thin targets skipped between physics steps, and it tests the nearest hits
 /// first and stops at the first that Hit accepts.
 /// </summary>
 void FixedUpdate(){if(done)return;if(!World.InBattle||Time.time>=until){UnityEngine.Object.Destroy(gameObject);return;}var current=World.Get(ownUnit);if(current!=null)owner=current;var delta=body.position-previous;if(delta.sqrMagnitude>0.000001f)foreach(var hit in Physics.SphereCastAll(previous,0.018f,delta.normalized,delta.magnitude,~0,QueryTriggerInteraction.Ignore).OrderBy(h=>h.distance))if(Hit(hit.collider))break;previous=body.position;}
 void OnCollisionEnter(Collision c){Hit(c.collider);}
 /// <summary>
 /// A shield held by the owning Captain lets the bullet pass, and any other shield that reflects it
 /// keeps it alive. The owner and teammates are skipped. Any other collider, including one with no
 /// unit, ends the bullet, and only a living unit takes 45 damage.
 /// </summary>
 bool Hit(Collider other){if(done||!other||other.gameObject==gameObject)return false;var shield=other.GetComponent<CaptainShieldContact>();if(shield&&shield.Shield&&shield.Shield.Captain&&shield.Shield.Captain.Self==owner)return false;if(shield&&shield.Shield&&shield.Shield.TryReflect(body,transform,other.transform.forward))return false;var u=World.Get(other);if(u==owner||(u!=null&&u.Team==owner.Team))return false;done=true;if(u!=null&&u.Alive)u.Damage(45,body.velocity.normalized,owner);UnityEngine.Object.Destroy(gameObject);return true;}
 void OnDestroy(){if(mesh)UnityEngine.Object.Destroy(mesh);if(material)UnityEngine.Object.Destroy(material);}}
/// <summary>
/// samples records each projectile's last position by instance id, so a velocity can be estimated
/// from motion when the reported one is almost zero.
/// </summary>
internal sealed class CaptainCombatAwareness{struct Sample{internal Vector3 Point;internal float Time;}readonly Dictionary<int,Sample> samples=new Dictionary<int,Sample>();internal bool Threat(UnitRef owner,out Vector3 direction,out bool heavy){direction=owner.Forward;heavy=false;ProjectileTracker.Refresh();float earliest=0.7f;bool found=false;foreach(var f in ProjectileTracker.Flights){if(!f.Transform||(f.Owner!=null&&f.Owner.Team==owner.Team))continue;Vector3 p=f.Transform.position;int id=f.Transform.GetInstanceID();Vector3 v=f.Body&&!f.Body.isKinematic?f.Body.velocity:f.Velocity;
 // With velocity taken relative to the owner, t is the time of closest approach and miss the gap
 // at that moment. For example, a projectile 10 units away flying straight in at 20 units per
 // second gives t 0.5 and miss 0, which is a threat. Speeds below 3 are ignored, and the earliest
 // threat inside 0.7 s and within one unit scale wins. Mass above 4 marks a threat as heavy.
 if(v.sqrMagnitude<1&&samples.TryGetValue(id,out Sample old)&&Time.time>old.Time)v=(p-old.Point)/(Time.time-old.Time);samples[id]=new Sample{Point=p,Time=Time.time};v-=owner.Main?owner.Main.velocity:Vector3.zero;Vector3 c=owner.Torso?owner.Torso.position:owner.Position;float d=v.sqrMagnitude;if(d<9)continue;float t=Vector3.Dot(c-p,v)/d;Vector3 miss=c-p-v*t;float r=miss.sqrMagnitude;if(t<=0.02f||t>=earliest||r>=owner.Scale*owner.Scale)continue;earliest=t;direction=(p-c).normalized;heavy=f.Body&&f.Body.mass>4;found=true;}
 // Samples unseen for 1.5 s are dropped so the dictionary does not grow with dead projectiles.
 foreach(var stale in samples.Where(p=>Time.time-p.Value.Time>1.5f).Select(p=>p.Key).ToArray())samples.Remove(stale);if(found)return true;
 // When no projectile threatens, an enemy hand within three unit scales counts as a threat if its
 // squared speed is at least 6 and it closes on the owner faster than 2. The threat is heavy when
 // the enemy is over 1.4 times the owner's scale.
 foreach(var e in World.Enemies(owner,owner.Position,owner.Scale*3))foreach(var h in new[]{e.LeftHand,e.RightHand}){var rb=h?h.GetComponentInParent<Rigidbody>():null;if(rb&&rb.velocity.sqrMagnitude>=6&&Vector3.Dot(rb.velocity,(owner.Position-h.position).normalized)>2){direction=(h.position-owner.Position).normalized;heavy=e.Scale>owner.Scale*1.4f;return true;}}return false;}}
/// <summary>
/// Apply caps each stun at 3.5 s and only extends the end time, never shortening it, while balance
/// is suspended for the uncapped seconds. Control is acquired once per component and given back
/// both on expiry, death or battle end and in OnDisable, so disabling or destroying the component
/// also frees the unit.
/// </summary>
public sealed class CaptainStun:MonoBehaviour{UnitRef owner;SpiderAbilityControl control;WebStatus status;float until;bool held;internal static void Apply(UnitRef unit,float seconds){var s=unit.Unit.GetComponent<CaptainStun>();if(!s)s=unit.Unit.gameObject.AddComponent<CaptainStun>();s.owner=unit;s.until=Mathf.Max(s.until,Time.time+Mathf.Min(3.5f,seconds));if(!s.held){s.control=SpiderAbilityControl.For(unit);s.control.Acquire(false);s.held=true;}s.status=WebStatus.For(unit);s.status.SuspendBalance(seconds);}void Update(){if(owner==null||!owner.Alive||!World.InBattle||Time.time>=until)Release();}void Release(){if(held&&control)control.Release(false);held=false;if(status)status.ResumeBalance();UnityEngine.Object.Destroy(this);}void OnDisable(){if(held&&control)control.Release(false);held=false;if(status)status.ResumeBalance();}}
}
