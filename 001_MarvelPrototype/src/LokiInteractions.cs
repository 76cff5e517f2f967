/*
 * Stages two scripted fights against Loki: a Hulk slam and a Thor hammer-versus-staff clash. Each
 * definition names its pair, cooldown and reach, and gates on Eligible. Start attaches the
 * matching scene to a host and runs Begin. Scenes reserve their characters, pose them every
 * physics step, and end only through Cancel. Cancel's ended flag lets it run once, even when
 * Destroy re-enters it via OnDisable or OnDestroy.
 */
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace MarvelPrototype {
public sealed class HulkLokiSlamDefinition:LokiInteractionDefinition{
 public override string Name => "HULK_LOKI_SLAM";
 public override MarvelCharacterID First=>MarvelCharacterID.BannerHulk; public override MarvelCharacterID Second=>MarvelCharacterID.Loki; public override bool Allied=>false; public override float Cooldown=>18f;internal override float MaxDistance=>5f;
 public override bool Eligible(MarvelCharacter first,MarvelCharacter second){ var hulk=first.GetComponent<HulkController>();var loki=second.GetComponent<LokiController>(); return hulk&&hulk.Clock.Hulk&&hulk.Clock.Free&&!hulk.Calm&&loki&&loki.Available&&HulkCombat.Grabbable(hulk.Self,loki.Self,hulk.Motor.Size)&&hulk.Motor.Grounded;}
 public override MarvelInteractionScene Start(GameObject host,MarvelCharacter first,MarvelCharacter second)=>Create<HulkLokiSlamScene>(host,s=>s.Begin(first.GetComponent<HulkController>(),second.GetComponent<LokiController>()));
}

public sealed class HulkLokiSlamScene:MarvelInteractionScene{
 HulkController hulk;LokiController loki;float start,end;bool ended,caught;
 /// <summary>
 /// Loki is reserved before Hulk's move clock is taken, so a clock refusal has to release Loki
 /// through Cancel.
 /// </summary>
 internal bool Begin(HulkController h,LokiController l){hulk=h;loki=l;start=Time.time;end=start+5.10f;if(!loki.Reserve(this))return false;if(!hulk.Clock.Begin(HulkMove.LokiSlam,Time.time)){Cancel();return false;}
  hulk.Target=loki.Self;hulk.OverrideFacing(loki.Self.Position-hulk.Self.Position);hulk.Attacks.Begin(HulkMove.LokiSlam,loki.Self);return true;}
 void FixedUpdate(){if(ended)return;
  // Separation is measured against 7 times Hulk's motor size, e.g. 14 units at size 2.
  if(!World.InBattle||!hulk||!hulk.Self.Alive||!loki||!loki.Self.Alive||Time.time>=end||Vector3.Distance(hulk.Self.Position,loki.Self.Position)>7f*hulk.Motor.Size){Cancel();return;}
  hulk.OverrideFacing(loki.Self.Position-hulk.Self.Position);
  // caught latches: it stays true after the web lets go, and from then on the scene lasts until
  // Hulk's slam attack stops running.
  var web=loki.Self.Unit.GetComponent<WebStatus>();if(web&&web.Held)caught=true;
  if(caught){if(!hulk.Attacks.Running)Cancel();return;}
  // Uncaught, Loki is pinned facing Hulk for at most 1.10 s, staff gripped 0.4 units ahead of the
  // torso.
  if(Time.time-start>1.10f){Cancel();return;}
  loki.Face(hulk.Self.Position);loki.Motor.Stabilize(loki.Facing,1f,0f,true,1f);loki.Motor.Gait(loki.Facing,0f,1f,false);
  Vector3 torso=loki.Motor.Torso?loki.Motor.Torso.position:loki.Self.Position;loki.Motor.Pose(loki.Motor.Right,torso+loki.Facing*.4f,180f);loki.Staff.Grip=loki.Motor.Point(loki.Motor.Right);loki.Staff.Pose=Quaternion.LookRotation(loki.Facing)*Quaternion.Euler(0,0,55);loki.Motor.Limit();
 }
 /// <summary>
 /// FinishAction runs only while the clock still shows LokiSlam, so a move that already replaced it
 /// is not cut short.
 /// </summary>
 public override void Cancel(){if(ended)return;ended=true;if(hulk&&hulk.Clock.Move==HulkMove.LokiSlam)hulk.FinishAction();if(loki)loki.Release(this);Destroy(this);}
 void OnDisable()=>Cancel(); void OnDestroy()=>Cancel();
}

public sealed class ThorLokiStaffClashDefinition:LokiInteractionDefinition{
 public override string Name => "THOR_LOKI_STAFF_CLASH";
 public override MarvelCharacterID First=>MarvelCharacterID.Thor; public override MarvelCharacterID Second=>MarvelCharacterID.Loki; public override bool Allied=>false; public override float Cooldown=>22f;internal override float MaxDistance=>3.5f;
 public override bool Eligible(MarvelCharacter first,MarvelCharacter second){var t=first.GetComponent<ThorController>();var l=second.GetComponent<LokiController>();return t&&t.Available&&t.Mjolnir&&t.Mjolnir.HeldByThor&&l&&l.Available&&l.Staff;}
 public override MarvelInteractionScene Start(GameObject host,MarvelCharacter first,MarvelCharacter second)=>Create<ThorLokiStaffClashScene>(host,s=>s.Begin(first.GetComponent<ThorController>(),second.GetComponent<LokiController>()));
}

public sealed class ThorLokiStaffClashScene:ThorInteractionScene{
 LokiController loki;Vector3 previous;bool hit;
 /// <summary>
 /// The clash lasts 1.55 s unless a hit resets end.
 /// </summary>
 internal bool Begin(ThorController t,LokiController l){Thor=t;loki=l;at=Time.time;end=at+1.55f;
  if(!loki.Reserve(this)||!Thor.Reserve(this)){Cancel();return false;}
  // Seeding previous keeps the first sweep from starting at the world origin.
  previous=Thor.Mjolnir.HeadPosition;return true;}
 internal override void ThorStep(){
  if(!ValidThor()||!loki||!loki.Self.Alive||Vector3.Distance(loki.Self.Position,Thor.Self.Position)>7f){Cancel();return;}
  float e=Time.time-at;Thor.Target=loki.Self;Vector3 fc=UnitRef.Flat(loki.Self.Position-Thor.Self.Position).normalized;Thor.Motor.Stabilize(fc,1,0,true,1);Thor.Motor.Gait(fc,0,1,false);
  loki.Face(Thor.Self.Position);loki.Motor.Stabilize(loki.Facing,1,0,true,1);loki.Motor.Gait(loki.Facing,0,1,false);
  Vector3 grip=(loki.Motor.Torso?loki.Motor.Torso.position:loki.Self.Position)+loki.Facing*.32f*loki.Self.Scale;loki.Motor.Pose(loki.Motor.Right,grip,180);loki.Staff.Grip=loki.Motor.Point(loki.Motor.Right);loki.Staff.Pose=Quaternion.LookRotation(Vector3.up,loki.Facing);
  // The left hand moves from chest height toward just below the staff tip as e goes from 0.28 to
  // 0.64 s; at e = 0.46 SmoothStep gets 0.5 and the hand is halfway.
  Vector3 strike=loki.Staff.Tip,chest=Thor.Self.Position+fc*.3f+Vector3.up*1.6f*Thor.Self.Scale;Vector3 head=Vector3.Lerp(chest,strike-Vector3.up*.2f*Thor.Self.Scale,Mathf.SmoothStep(0,1,(e-.28f)/.36f));Thor.Motor.Pose(Thor.Motor.Left,head,230);
  // Pitch is -40 degrees in the wind-up before 0.28 s and 35 degrees during the swing.
  Thor.Mjolnir.PoseRotation=Quaternion.LookRotation(fc)*Quaternion.Euler(e<.28f?-40:35,0,0);Thor.Mjolnir.CloseStrike();
  Vector3 current=Thor.Mjolnir.HeadPosition,d=current-previous;
  // The hammer head's path since the last step is swept as a sphere, nearest hits first, and only
  // Loki's own staff counts, at most once. The length check avoids normalising a near-zero move. A
  // hit deals 65 damage, knocks Loki along fc and sets end to 0.35 s later.
  if(!hit&&e>.28f&&d.sqrMagnitude>.00001f){foreach(var h in Physics.SphereCastAll(previous,.16f*Thor.Self.Scale,d.normalized,d.magnitude,~0,QueryTriggerInteraction.Ignore).OrderBy(h=>h.distance)){if(h.collider.GetComponentInParent<LokiScepterBody>()!=loki.Staff)continue;hit=true;loki.Self.Damage(65,fc,Thor.Self);loki.Self.AddVelocity(fc*7+Vector3.up,8);WebStatus.For(loki.Self).SuspendBalance(.65f);LokiEffects.Burst(h.point,1,LokiEffects.Blue,.35f);ThorEffects.Arc(current,loki.Staff.Tip,.035f,.22f);end=Time.time+.35f;break;}}
  // previous advances every step so each sweep covers only the new movement.
  previous=current;loki.Motor.Limit();
 }
 void FixedUpdate(){if(ended)return;if(!World.InBattle||!loki||!loki.Self.Alive||Time.time>=end)Cancel();}
 public override void Cancel(){if(ended)return;ended=true;if(Thor){if(Thor.Mjolnir)Thor.Mjolnir.CloseStrike();Thor.Release(this);}if(loki)loki.Release(this);Destroy(this);}
 void OnDisable()=>Cancel(); void OnDestroy()=>Cancel();
}
}
