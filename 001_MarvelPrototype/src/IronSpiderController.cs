/*
 * Turns a unit into a staged boss driven by a phase clock that watches its health fraction and its
 * fatal hits. Initialize must run first: it reads and writes health through reflection, builds the
 * armor and Waldo rig, and binds death hooks. Those hooks call HealthChanged and InterceptDeath,
 * which keep the unit at 1 HP while the clock moves it through transformation, armored combat and
 * a timed Final Rampage. During the rampage the unit's own behaviours and joint springs are
 * switched off while the arms carry it toward the nearest enemy. When the deadline passes,
 * FinishDeath sets health to zero and invokes the native death method; Cleanup then undoes the
 * setup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
namespace MarvelPrototype {[DefaultExecutionOrder(-200)] public sealed class IronSpiderController:MonoBehaviour{readonly IronPhaseClock clock=new IronPhaseClock();internal IronPhase Phase{get{return clock.Phase;}}internal bool IronCombat{get{return Phase==IronPhase.IronSpiderCombat;}}internal UnitRef Self;SpiderSuit suit;SpiderBrain brain;IronArmor armor;IronWaldoRig waldo;object health;MethodInfo nativeDeath;float maximum;bool bound,cleaned,ending;UnitRef target;float nextTarget;SpiderAbilityControl finalControl;WebCocoon oldBinding;bool oldBindingEnabled;readonly Dictionary<Behaviour,bool> muscles=new Dictionary<Behaviour,bool>();readonly Dictionary<ConfigurableJoint,JointDrive[]> drives=new Dictionary<ConfigurableJoint,JointDrive[]>();Rigidbody gestureHand;float hipHeight;Vector3 facing;Quaternion headOffset;AudioSource sound;readonly List<AudioClip> clips=new List<AudioClip>();float nextImpact;internal bool BlockNormal{get{return Phase==IronPhase.IronSpiderTransform||Phase==IronPhase.FinalRampage||Phase==IronPhase.Dead;}}internal bool BlockNative{get{return bound&&Phase==IronPhase.FinalRampage&&!clock.Expired(Time.time)&&World.InBattle;}}internal Vector3 Facing{get{return Phase==IronPhase.FinalRampage&&facing.sqrMagnitude>.1f?facing:Self.Forward;}}
/// <summary>
/// The health field must hold a float that can be written back, or setup throws. The maximum comes
/// from maxHealth, defaulting to the current HP. If maxHealth is 0 and HP is 0.5, the maximum
/// becomes Max(1, 0.5) = 1.
/// </summary>
internal void Initialize(UnitRef owner,SpiderSuit visual,SpiderBrain ai){Self=owner;suit=visual;brain=ai;health=R.Get(Self.Data,"healthHandler");object hp=R.Get(Self.Data,"health");if(!(hp is float)||!R.Set(Self.Data,"health",hp))throw new InvalidOperationException("Iron Spider needs writable DataHandler.health (float).");maximum=R.Get(Self.Data,"maxHealth",(float)hp);if(maximum<=0f)maximum=Mathf.Max(1f,(float)hp);
// If the armor or rig constructor throws, the partial setup is undone before the exception
// continues up.
try{armor=new IronArmor(Self,suit);waldo=new IronWaldoRig(Self,armor,this);}catch{Cleanup(true);throw;}
// Without bound hooks the unit cannot survive fatal damage, so the component removes itself and
// the unit behaves natively.
bound=IronDeathHooks.Bind(this,health,Self.Data);if(!bound){Cleanup(true);Destroy(this);return;}nativeDeath=IronDeathHooks.NativeDeath(health);brain.SetIron(this);
facing=Self.Forward;gestureHand=Self.RightHand?Self.RightHand.GetComponent<Rigidbody>()??Self.RightHand.GetComponentInParent<Rigidbody>():null;
// headOffset stores skin bone 2's rotation relative to the head so LateUpdate can reapply it. The
// clip order matters because Enter and PlayImpact index 0 for transform, 1 for the rampage and 2
// for impacts.
headOffset=Self.Head?Quaternion.Inverse(Self.Head.rotation)*suit.Skin.bones[2].rotation:Quaternion.identity;sound=gameObject.AddComponent<AudioSource>();sound.spatialBlend=1;sound.volume=0.30f;sound.minDistance=2;sound.maxDistance=20;sound.rolloffMode=AudioRolloffMode.Linear;clips.Add(Synthesize("IronSpider_Nanotech",0.75f,false));clips.Add(Synthesize("IronSpider_Emergency",0.42f,true));clips.Add(Synthesize("IronSpider_MetalImpact",0.12f,true));
Launcher.LogInfo("Iron Spider ready: max HP="+maximum+", authored armor + 4 IK Waldo arms, final duration=15 game seconds.");}
/// <summary>
/// During the rampage, health is pinned to 1 until the deadline, and after it the native death is
/// run. Otherwise the clock sees HP against the maximum. Health is set to 1 before Enter when that
/// crossing starts the rampage.
/// </summary>
float HP{get{return R.Get(Self.Data,"health",maximum);}}internal void HealthChanged(){if(!bound||ending||!World.InBattle||Self==null||!Self.Unit)return;if(Phase==IronPhase.FinalRampage){if(clock.Expired(Time.time))FinishDeath(true); else R.Set(Self.Data,"health",1f);return;}IronPhase before=Phase;clock.Observe(Time.time,HP,maximum);if(before!=Phase){if(Phase==IronPhase.FinalRampage)R.Set(Self.Data,"health",1f);Enter(before);}}
/// <summary>
/// Returning true suppresses the native death, while false lets it proceed. An expired rampage
/// therefore finishes without its own native call. On any exception the code falls back to native
/// death.
/// </summary>
internal bool InterceptDeath(){if(!bound||ending||!World.InBattle||Self==null||!Self.Unit||Phase==IronPhase.Dead)return false;try{if(Phase==IronPhase.FinalRampage&&clock.Expired(Time.time)){FinishDeath(false);return false;}IronPhase p=Phase;if(!clock.Fatal(Time.time))return false;R.Set(Self.Data,"health",1f);if(p!=Phase)Enter(p);return true;}catch(Exception ex){Launcher.LogError("Iron Spider fatal interception failed; native death allowed: "+ex);FinishDeath(false);return false;}}
void Enter(IronPhase previous){if(Phase==IronPhase.IronSpiderTransform){brain.PauseForSuit();if(sound)sound.PlayOneShot(clips[0]);Launcher.LogInfo("Iron Spider: transformation started, unit="+Self.Id);return;}if(Phase==IronPhase.IronSpiderCombat){armor.Reveal(1.4f);brain.IronAggression();Launcher.LogInfo("Iron Spider: armored combat, unit="+Self.Id);return;}if(Phase==IronPhase.FinalRampage){
// Clearing the target and its timer makes the first ResolveFinalTarget call pick a target at once.
brain.PauseForSuit();target=null;nextTarget=0f;facing=Self.Forward;
// The web physics override counter is raised here and lowered in FinishDeath. The cocoon's enabled
// state is saved so it can be restored later.
foreach(SpiderSpecialAttack special in UnityEngine.Object.FindObjectsOfType<SpiderSpecialAttack>())if(special&&special.Involves(Self))special.Stop();finalControl=SpiderAbilityControl.For(Self);finalControl.Acquire(true);WebStatus web=GetComponent<WebStatus>();if(web){web.ReleaseBalanceForSuit();web.PhysicsOverrides++;}oldBinding=GetComponent<WebCocoon>();if(oldBinding){oldBindingEnabled=oldBinding.enabled;oldBinding.enabled=false;}
// Behaviours are matched by type name, and their prior enabled state is kept so Cleanup can
// restore it.
foreach(Behaviour behaviour in Self.Unit.GetComponentsInChildren<Behaviour>(true)){if(!behaviour)continue;string name=behaviour.GetType().Name;if(name=="Balance"||name=="AnimationHandler"||name=="AnimationHandlerBase"||name=="Movement"||name=="WeaponHandler"||name=="UnitAI"||name=="CollisionWeapon"){muscles[behaviour]=behaviour.enabled;behaviour.enabled=false;}}
// Zero spring and zero maximum force leave the joints limp. The original drives come back only
// through Cleanup with restore set.
foreach(ConfigurableJoint j in Self.Unit.GetComponentsInChildren<ConfigurableJoint>(true)){drives[j]=new[]{j.angularXDrive,j.angularYZDrive,j.slerpDrive};JointDrive soft=new JointDrive{positionSpring=0,positionDamper=.5f,maximumForce=0};j.angularXDrive=j.angularYZDrive=j.slerpDrive=soft;}
// The hip height is the clamped ground gap. At scale 1, a unit at y 2.0 over ground at 0.5 gives
// 1.5, clamped to 1.25. With no ground within 4 units it falls back to 1.0.
RaycastHit hip;hipHeight=World.GroundBelow(Self.Position,4f*Self.Scale,out hip)?Mathf.Clamp(Self.Position.y-hip.point.y,.8f*Self.Scale,1.25f*Self.Scale):1f*Self.Scale;Self.AddVelocity(Vector3.down*1.25f,2f);waldo.EnterFinal();if(sound)sound.PlayOneShot(clips[1]);Launcher.LogInfo("Iron Spider: fatal damage prevented, Final Rampage starts, unit="+Self.Id+", deadline="+clock.FinalDeadline);}}
/// <summary>
/// Leaving battle ends the rampage with a native death call. A unit already dead natively ends
/// without one. In the rampage, the armor reveal reaches 1.4 over 0.25 s and the eyes fade over
/// 0.30 s, so at 0.1 s the values are 0.56 and about 0.67.
/// </summary>
void Update(){if(!bound||cleaned||Self==null||!Self.Unit)return;if(!World.InBattle){if(Phase==IronPhase.FinalRampage)FinishDeath(true);return;}if(!Self.Alive){if(Phase!=IronPhase.Dead)FinishDeath(false);return;}HealthChanged();if(Phase==IronPhase.FinalRampage&&clock.Expired(Time.time)){FinishDeath(true);return;}if(Phase==IronPhase.IronSpiderTransform)armor.Reveal(Time.time-clock.Started);if(Phase==IronPhase.FinalRampage){MaintainRagdoll();armor.Reveal(Mathf.Lerp(0f,1.4f,Mathf.Clamp01((Time.time-clock.Started)/.25f)));armor.Eyes(true,Mathf.Clamp01(1f-((Time.time-clock.Started)/.30f)));ResolveFinalTarget();}}
void FixedUpdate(){if(!bound||cleaned||Self==null||!Self.Alive||!World.InBattle||Phase==IronPhase.Inactive||Phase==IronPhase.Dead)return;
if(Phase==IronPhase.FinalRampage){if(clock.Expired(Time.time)){FinishDeath(true);return;}ResolveFinalTarget();}
// During transform, the arm blend ramps between 0.85 s and 1.35 s, so at 1.1 s it is 0.5. In the
// rampage it ramps over 0.22 s, and in combat it stays at 1.
float amount=Phase==IronPhase.IronSpiderTransform?Mathf.Clamp01(((Time.time-clock.Started)-.85f)/.50f):Phase==IronPhase.FinalRampage?Mathf.Clamp01((Time.time-clock.Started)/.22f):1f;
// Horizontal drift is damped while falling speed is kept. For the first 0.6 s the right hand is
// pulled toward a point in front of and below the armor mount, limited to a 1.10 velocity change
// per step.
if(Phase==IronPhase.IronSpiderTransform){if(Self.Main){Vector3 velocity=Self.Main.velocity;Self.Drive(new Vector3(0,velocity.y,0),15f*Time.fixedDeltaTime);}float age=Time.time-clock.Started;if(gestureHand&&!gestureHand.isKinematic&&age<.6f){Vector3 wrap=armor.Mount.position-Facing*.02f*Self.Scale+Vector3.down*.22f*Self.Scale+Facing*.20f*Self.Scale;Vector3 referenceVelocity=Self.Main?Self.Main.velocity:Vector3.zero;gestureHand.AddForce(Vector3.ClampMagnitude(referenceVelocity+(wrap-gestureHand.position)*13f-gestureHand.velocity,1.10f),ForceMode.VelocityChange);}}
waldo.Tick(amount);
// The forward command survives only if the rules accept three checks. Ground ahead must lie within
// 1.1 scale of the arms' ground height, or of the hip-derived ground when no arm supports the
// unit. The torso path must also be clear.
if(Phase==IronPhase.FinalRampage){MaintainRagdoll();Vector3 command=Vector3.zero;if(target!=null&&target.Alive){float dx=UnitRef.Flat(target.Position-Self.Position).magnitude;command=Facing*IronCombatRules.ForwardSpeed(dx,Self.Scale,waldo.Supports);RaycastHit ahead;bool native=World.GroundBelow(Self.Position+Facing*.65f*Self.Scale+Vector3.up*.5f*Self.Scale,4.5f*Self.Scale,out ahead)&&Mathf.Abs(ahead.point.y-(waldo.Supports>0?waldo.GroundHeight:Self.Position.y-hipHeight))<=1.1f*Self.Scale;Vector3 stickpoint=Self.Torso?Self.Torso.position:Self.Position;bool clear=World.ClearPath(Self,stickpoint,stickpoint+Facing*.65f*Self.Scale,target,true);if(!IronCombatRules.Chase(target.Alive,native,clear))command=Vector3.zero;}
// Capping the speed of every limb stops the limp ragdoll from being flung by the arm forces.
waldo.Carry(command,hipHeight);foreach(Rigidbody body in Self.Bodies)if(body&&!body.isKinematic){body.velocity=Vector3.ClampMagnitude(body.velocity,11f);body.angularVelocity=Vector3.ClampMagnitude(body.angularVelocity,7f);}
}}
/// <summary>
/// The target is re-picked every 0.04 s, or as soon as it dies, as the nearest enemy by squared
/// distance.
/// </summary>
void ResolveFinalTarget(){if(target==null||!target.Alive||Time.time>=nextTarget){nextTarget=Time.time+.04f;target=World.Enemies(Self,Self.Position,10000f).OrderBy(u=>(u.Position-Self.Position).sqrMagnitude).FirstOrDefault();}
// Facing is left unchanged when the flat offset is near zero, which avoids normalizing a zero
// vector.
if(target!=null&&target.Alive){Vector3 d=UnitRef.Flat(target.Position-Self.Position);if(d.sqrMagnitude>.0001f)facing=d.normalized;}}
/// <summary>
/// This runs after animation and moves skin bone 2 to 0.5 scale from bone 1 along the torso-to-head
/// line, so the suit head follows the ragdoll head.
/// </summary>
void LateUpdate(){if(!bound||cleaned||Phase!=IronPhase.FinalRampage||!Self.Head||!suit.Skin)return;var bone=suit.Skin.bones;Vector3 down=Self.Head.position-(Self.Torso?Self.Torso.position:Self.Position);if(down.sqrMagnitude<.001f)down=Vector3.up;bone[2].position=bone[1].position+down.normalized*.5f*Self.Scale;bone[2].rotation=Self.Head.rotation*headOffset;}
/// <summary>
/// Impact sounds are limited to one per 0.09 s.
/// </summary>
internal void PlayImpact(Vector3 point){if(sound&&Time.time>=nextImpact&&Phase!=IronPhase.Dead){nextImpact=Time.time+.09f;sound.PlayOneShot(clips[2],.60f);}}
/// <summary>
/// The ending flag blocks re-entry while the native death runs, because the hooks may call back
/// into InterceptDeath.
/// </summary>
void FinishDeath(bool callNative){if(ending||Phase==IronPhase.Dead)return;ending=true;clock.Die();target=null;nextTarget=0f;if(sound)sound.Stop();if(waldo!=null)waldo.PowerOff();if(armor!=null)armor.PowerOff();if(brain)brain.PauseForSuit();if(finalControl){finalControl.Release(true);finalControl=null;}
// This balances the increment made when the rampage began and never lets the counter drop below
// zero.
WebStatus balance=GetComponent<WebStatus>();if(balance)balance.PhysicsOverrides=Mathf.Max(0,balance.PhysicsOverrides-1);
// The native Die is called with no arguments or with a single one, passing true when that
// parameter is a bool and null otherwise.
if(Self!=null&&Self.Unit){R.Set(Self.Data,"health",0f);if(callNative&&Self.Alive){if(nativeDeath!=null){var parameters=nativeDeath.GetParameters();nativeDeath.Invoke(health,parameters.Length==0?new object[0]:new object[]{parameters[0].ParameterType==typeof(bool)?(object)true:null});}else Launcher.LogError("Iron Spider could not invoke native final Die entry.");}}
if(oldBinding){oldBinding.enabled=oldBindingEnabled;oldBinding=null;}
// After clock.Die the phase is Dead, so later calls return early even though the ending flag is
// cleared.
Launcher.LogInfo("Iron Spider: final power off, native death released, unit="+(Self!=null?Self.Id:0));ending=false;}
/// <summary>
/// The behaviours are disabled again every frame, because other code may have re-enabled them.
/// </summary>
void MaintainRagdoll(){foreach(var kv in muscles)if(kv.Key)kv.Key.enabled=false;}
/// <summary>
/// Builds a 22050 Hz mono clip, so 0.75 s gives 16537 samples. A half-sine envelope decays faster
/// in emergency clips, which sweep down from 240 Hz rather than up from 900 Hz, with a 1.48×
/// partial and noise. Seeding by name length makes each clip repeatable.
/// </summary>
static AudioClip Synthesize(string name,float seconds,bool emergency){int length=(int)(seconds*22050);float[] samples=new float[length];var random=new System.Random(name.Length*1337);for(int i=0;i<length;i++){float t=i/22050f,envelope=Mathf.Sin(Mathf.PI*i/length)*Mathf.Exp(-t*(emergency?12:3));float frequency=emergency?240-110*t:900+1600*t;float noise=(float)(random.NextDouble()*2-1);samples[i]=envelope*(noise*.08f+Mathf.Sin(2*Mathf.PI*frequency*t)*.12f+Mathf.Sin(2*Mathf.PI*frequency*1.48f*t)*.07f);}AudioClip clip=AudioClip.Create(name,length,1,22050,false);clip.SetData(samples,0);return clip;}
/// <summary>
/// A second call does nothing. The behaviours and joint drives are restored only when restore is
/// true. Clearing bound stops every update loop.
/// </summary>
void Cleanup(bool restore){if(cleaned)return;cleaned=true;IronDeathHooks.Unbind(this);if(waldo!=null)waldo.Dispose();if(armor!=null)armor.Dispose();if(finalControl){finalControl.Release(true);finalControl=null;}if(oldBinding){oldBinding.enabled=oldBindingEnabled;oldBinding=null;}if(brain)brain.SetIron(null);if(restore){foreach(var kv in muscles)if(kv.Key)kv.Key.enabled=kv.Value;foreach(var kv in drives)if(kv.Key){kv.Key.angularXDrive=kv.Value[0];kv.Key.angularYZDrive=kv.Value[1];kv.Key.slerpDrive=kv.Value[2];}}muscles.Clear();drives.Clear();if(sound)Destroy(sound);foreach(var clip in clips)if(clip)Destroy(clip);clips.Clear();bound=false;}
/// <summary>
/// Disabling or destroying the component mid-rampage still runs the native death. The unit's own
/// setup is restored only if it is still alive.
/// </summary>
void OnDisable(){if(bound){if(Phase==IronPhase.FinalRampage)FinishDeath(true);Cleanup(Self!=null&&Self.Alive);}}void OnDestroy(){try{if(bound&&Phase==IronPhase.FinalRampage)FinishDeath(true);}finally{Cleanup(Self!=null&&Self.Alive);}}}}
