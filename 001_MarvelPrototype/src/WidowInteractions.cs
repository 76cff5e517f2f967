/*
 * Defines Black Widow's paired scenes and her attack system. Create adds a scene component and
 * runs its setup, and it cancels and destroys the component on failure or exception. The calming
 * scene steps a calm clock each frame using validity, palm contact and health lost since Begin.
 * Meanwhile, FixedUpdate moves Widow and HulkStep poses Hulk. Every failed check ends in Cancel,
 * which releases both characters. The bite system tracks live projectiles so they can all be
 * cancelled together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
namespace MarvelPrototype{using Vec=UnityEngine.Vector3;
/// <summary>Common eligibility, lifetime, and cancellation for Widow duet scenes.</summary>
public abstract class WidowInteractionDefinition:MarvelInteractionDefinition{
 internal virtual bool BothTeams=>false;internal abstract float MaxDistance{get;}
 internal static bool Clear(UnitRef u){
  // A unit is clear only if it is alive, active, non-kinematic and not remotely controlled, and is
  // not held, shocked or blind; a unit without WebStatus passes the status checks.
  return u!=null&&u.Alive&&u.Active&&u.Main&&!u.Main.isKinematic&&!R.Get<bool>(u.API,"IsRemotelyControlled")&&(!u.Unit.GetComponent<WebStatus>()||!u.Unit.GetComponent<WebStatus>().Held&&!u.Unit.GetComponent<WebStatus>().Shock&&!u.Unit.GetComponent<WebStatus>().Blind);}
 internal static MarvelInteractionScene Create<T>(GameObject host,Func<T,bool> begin)where T:MarvelInteractionScene{
  T scene=host.AddComponent<T>();
  // An exception during setup is logged once per scene type and treated as a failure.
  try{if(begin(scene))return scene;}catch(Exception e){Launcher.WarnOnce("widow_scene_"+typeof(T).Name,"Widow interaction setup canceled: "+e);}
  // Cancel runs before Destroy so that a partly started scene releases whatever it had claimed.
  scene.Cancel();UnityEngine.Object.Destroy(scene);return null;}
}


/// <summary>Every Widow calms an eligible berserk Hulk for seven seconds.</summary>
public sealed class WidowHulkCalmingDefinition:WidowInteractionDefinition{
 public override string Name=>"WIDOW_HULK_CALM";public override MarvelCharacterID First=>MarvelCharacterID.BlackWidow;public override MarvelCharacterID Second=>MarvelCharacterID.BannerHulk;public override bool Allied=>false;
 internal override bool BothTeams=>true;public override float Cooldown=>34f;internal override float MaxDistance=>8f;
 public override bool Eligible(MarvelCharacter a,MarvelCharacter b){
  var w=a.GetComponent<BlackWidowCombatAI>();var h=b.GetComponent<HulkController>();
  // A hostile Hulk qualifies at any rage, but an allied one only at rage 0.55 or more. Widow must
  // be grounded and past her calm cooldown, and Hulk must be idle, unarmoured and not already
  // calmed.
  return w&&w.Ready&&Time.time>=w.CalmReady&&h&&h.Clock.Hulk&&h.Clock.Free&&!h.ExternalArmor&&!h.Calm&&Time.time>=h.CalmReady&&Clear(h.Self)&&!h.Attacks.Running&&(a.Team!=b.Team||h.Clock.Rage>=.55f)&&w.Motor.Grounded;}
 public override MarvelInteractionScene Start(GameObject host,MarvelCharacter a,MarvelCharacter b)=>Create(host,(WidowHulkCalmingInteraction s)=>s.Begin(a.GetComponent<BlackWidowCombatAI>(),b.GetComponent<HulkController>()));
}

public sealed class WidowHulkCalmingInteraction:MarvelInteractionScene{
 readonly WidowCalmClock clock=new WidowCalmClock();
 BlackWidowCombatAI widow;
 /// <summary>
 /// Health snapshots taken in Begin, used as the baseline for damage taken during the scene.
 /// </summary>
 HulkController hulk;bool ended;float widowHP,hulkHP;
 internal bool Calmed=>!ended&&clock.Phase==WidowCalmPhase.HULK_CALMED;
 internal bool Begin(BlackWidowCombatAI w,HulkController h){
  // The clock starts before Reserve; if Reserve fails, Create's call to Cancel resets the clock.
  if(!w.Ready||!h||!h.Clock.Hulk||!h.Clock.Free||h.Calm||!clock.Begin(Time.time))return false;
  widow=w;hulk=h;
  if(!w.Reserve(this,WidowState.HulkCalming,10.6f))return false;
  // Both cooldowns are set 34 s ahead, matching the definition's Cooldown.
  w.CalmReady=h.CalmReady=Time.time+34f;
  h.FinishAction();h.Calm=this;w.Visual.Switch(WidowWeapon.Unarmed);
  widowHP=R.Get<float>(w.Self.Data,"health",w.Self.Health);hulkHP=R.Get<float>(h.Self.Data,"health",h.Self.Health);
  Launcher.LogInfo("WIDOW_HULK_CALM starts; allied="+(w.Self.Team==h.Self.Team)+", Hulk="+h.Self.Id);
  return true;}
 /// <summary>
 /// Valid requires that each still points at this scene through Interaction and Calm, that both are
 /// clear, and that Widow is upright and within 10 units.
 /// </summary>
 bool Valid()=>!ended&&World.InBattle&&widow&&hulk&&widow.Interaction==this&&hulk.Calm==this&&hulk.Clock.Hulk&&!hulk.ExternalArmor&&WidowInteractionDefinition.Clear(widow.Self)&&WidowInteractionDefinition.Clear(hulk.Self)&&widow.Upright&&Vector3.Distance(widow.Self.Position,hulk.Self.Position)<10f;
 /// <summary>
 /// Any single hit of 12 or more ends the scene.
 /// </summary>
 internal void HulkDamaged(float amount){if(amount>=12f)Cancel();}
 void Update(){
  if(ended)return;
  // Contact means Widow's left hand is within 0.34 units of Hulk's right hand, with the distance
  // scaled up for Widows larger than scale 1.
  bool touching=widow&&hulk&&widow.Motor.Left&&hulk.Motor.Right&&Vector3.Distance(widow.Motor.Point(widow.Motor.Left),hulk.Motor.Point(hulk.Motor.Right))<.34f*Mathf.Max(1,widow.Self.Scale);
  bool wasCalmed=Calmed;
  // Current health is read here, and the snapshot minus it is the damage passed to the clock, e.g.
  // 100 then 85 gives 15; with the unit gone the value is 0, so the whole snapshot counts as
  // damage.
  float wDamage=widow&&widow.Self.Unit?R.Get<float>(widow.Self.Data,"health",widowHP):0f;
  float hDamage=hulk&&hulk.Self.Unit?R.Get<float>(hulk.Self.Data,"health",hulkHP):0f;
  if(!clock.Step(Time.time,Valid(),touching,widowHP-wDamage,hulkHP-hDamage)){Cancel();return;}
  // Runs on the step where the clock first reports calm; an allied Hulk's rage drops to 38% of its
  // value.
  if(!wasCalmed&&Calmed){
   if(widow.Self.Team==hulk.Self.Team)hulk.Clock.Rage*=.38f;
   Launcher.LogInfo("HULK_CALMED: 7s, damage breaks calm; unit="+hulk.Self.Id);}
 }
 void FixedUpdate(){
  if(!Valid()){Cancel();return;}
  widow.Face(hulk.Self.Position);widow.Motor.Turn(widow.Facing);widow.Motor.Hold(widow.Facing,1f,true,0f);widow.Motor.Hands(widow.Facing);
  float distance=UnitRef.Flat(hulk.Self.Position-widow.Self.Position).magnitude;
  // Widow walks toward Hulk at 1.45 until he is calm or she is within 1.3 scale units, then stands
  // still.
  if(!Calmed&&distance>1.3f*widow.Self.Scale){widow.Motor.Drive(widow.Facing,1.45f,hulk.Self);widow.Motor.Gait(widow.Facing,1.45f);}
  else widow.Motor.Gait(widow.Facing,0f);
  Vec palms=PalmPoint();widow.Motor.Pose(widow.Motor.Left,palms,75f);widow.Motor.Pose(widow.Motor.Right,(widow.Motor.Torso?widow.Motor.Torso.position:widow.Self.Position)+Vector3.down*.22f*widow.Self.Scale,65f);
  widow.Visual.Align();widow.Motor.Limit();
 }
 Vec PalmPoint()=>(widow.Motor.Torso?widow.Motor.Torso.position:widow.Self.Position)+Vector3.up*.56f*widow.Self.Scale+widow.Facing*.32f*widow.Self.Scale;
 internal void HulkStep(){
  if(!Valid()){Cancel();return;}
  // Hulk faces away from Widow; when they overlap, the direction is near zero and his current
  // facing is used instead.
  Vec away=UnitRef.Flat(widow.Self.Position-hulk.Self.Position).normalized; if(away.sqrMagnitude<.01f)away=hulk.Facing;
  hulk.OverrideFacing(away);
  hulk.Motor.Stabilize(away,1f,Calmed?0:3);hulk.Motor.Gait(away,0f);
  // Once calm, Hulk drifts away at 0.2 and keeps his vertical speed; before that his horizontal
  // velocity is driven to zero.
  hulk.Self.Drive(new Vec(away.x*(Calmed?.2f:0f),hulk.Self.Main.velocity.y,away.z*(Calmed?.2f:0f)),18f*Time.fixedDeltaTime);
  Vec chest=hulk.Motor.Torso?hulk.Motor.Torso.position:hulk.Self.Position,right=Vector3.Cross(Vec.up,away);
  hulk.Motor.Pose(hulk.Motor.Left,chest-right*.52f*hulk.Motor.Size-Vec.up*.58f*hulk.Motor.Size,85f);
  // Before calm, Hulk's right hand meets Widow's palm point; afterwards it drops beside his chest.
  hulk.Motor.Pose(hulk.Motor.Right,Calmed?chest+right*.5f*hulk.Motor.Size-Vec.up*.58f*hulk.Motor.Size:PalmPoint(),Calmed?85:100);
  hulk.Motor.Limit(12f);
 }
 /// <summary>
 /// Hulk's Calm is cleared only if it still points at this scene, so a claim by another scene is
 /// left alone.
 /// </summary>
 public override void Cancel(){if(ended)return;ended=true;clock.Cancel();if(hulk&&hulk.Calm==this){hulk.Calm=null;hulk.FinishAction();}if(widow)widow.Release(this);Destroy(this);}
 void OnDisable(){Cancel();}void OnDestroy(){Cancel();}
}

/// <summary>Finite Bite arcs, cancellable handmade projectiles, and safe melee contact.</summary>
public sealed class WidowsBiteSystem:MonoBehaviour{
 internal BlackWidowCombatAI Widow;readonly HashSet<WidowProjectile> flights=new HashSet<WidowProjectile>();
 internal WidowProjectile Launch(WidowProjectileKind kind,Vec start,Vec aim,Action<Collider,Vec,Vec> arrived=null){
  // Refuses a launch when Widow is missing or dead, ten projectiles are already in flight, or
  // either point is not finite.
  if(!Widow||!Widow.Self.Alive||flights.Count>=10||!HulkCombat.Finite(start)||!HulkCombat.Finite(aim))return null;
  Vec delta=aim-start;if(delta.sqrMagnitude<.001f)return null;
  if(!World.ClearPath(Widow.Self,Widow.Self.Position,start,Widow.Target))return null;
  // Speeds: bullet 100, bite 38, hook 34 and smoke 10.
  float speed=kind==WidowProjectileKind.Bullet?100:kind==WidowProjectileKind.Bite?38:kind==WidowProjectileKind.Hook?34:10;
  Vec velocity=delta.normalized*speed;
  // Smoke gets lift against gravity equal to half its flight time, with the time capped at 0.6 s;
  // for example, 4 units at speed 10 takes 0.4 s, which adds 0.2 of gravity's strength upward.
  if(kind==WidowProjectileKind.Smoke)velocity-= Physics.gravity*Mathf.Min(.6f,delta.magnitude/speed)*.5f;
  var go=new GameObject("Marvel_Widow_projectile_"+kind){transform={position=start,rotation=Quaternion.LookRotation(delta,Vec.up)}};
  var p=go.AddComponent<WidowProjectile>();flights.Add(p);p.Begin(this,Widow.Self,kind,velocity,arrived);return p;}
 internal bool Fire(bool left,UnitRef target,bool bite){
  if(target==null||!target.Alive)return false;
  Vec from=bite?Widow.Visual.Hand(left):Widow.Visual.Muzzle(left),to=target.Torso?target.Torso.position:target.Position;
  // Leads a moving target by its velocity, capped at 8, over a travel time capped at 0.4 s; a
  // bullet travelling 20 units takes 0.2 s.
  float eta=Vector3.Distance(from,to)/(bite?38f:100f);
  if(target.Main)to+=Vector3.ClampMagnitude(target.Main.velocity,8f)*Mathf.Min(eta,.4f);
  if(!World.ClearPath(Widow.Self,from,to,target))return false;
  var arrow=Launch(bite?WidowProjectileKind.Bite:WidowProjectileKind.Bullet,from,to);
  if(!arrow)return false;
  // A bullet flashes the muzzle; a bite instead draws a short arc from the hand.
  if(!bite)Widow.Visual.Flash(left);else WidowEffects.Arc(from,from+(to-from).normalized*.23f,.08f,.018f);return true;}
 internal void Touch(UnitRef victim){
  if(victim==null||!victim.Alive)return;
  WidowEffects.Arc(Widow.Visual.Hand(false),victim.Torso?victim.Torso.position:victim.Position,.2f,.022f);
  victim.Damage(38f,Widow.Facing,Widow.Self);WidowShock.Apply(victim,Widow.Self,.9f);}
 internal void Forget(WidowProjectile p){flights.Remove(p);}
 /// <summary>
 /// Iterates over a copy so the set can change during cancellation without breaking the loop.
 /// </summary>
 internal void Clear(){foreach(var p in flights.ToArray())if(p)p.Cancel();flights.Clear();}
 void OnDisable(){Clear();}void OnDestroy(){Clear();}
}
}
