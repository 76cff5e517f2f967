/*
 * Runs one short grapple for Black Widow. Begin either picks a nearby unit to pull or a ground
 * point to swing to, then draws a cable and launches a hook projectile. Arrived attaches the line
 * only if the hook hits the surface or unit it expects. Step then either pulls the victim toward
 * Widow or drives Widow toward the anchor. Stop cancels the hook, removes the cable, notifies the
 * owner and destroys the component, and the ended flag keeps it to one run.
 */
using UnityEngine;
namespace MarvelPrototype{using Vec=UnityEngine.Vector3;
/// <summary>Finite real-physics hook line. No ground anchor means no motion.</summary>
public sealed class WidowGrapplingLine:MonoBehaviour{BlackWidowCombatAI widow;UnitRef victim;Collider anchor;Vec local,goal;LineRenderer cable;WidowProjectile hook;float end;bool attached,ended;
 /// <summary>
 /// Probes four directions, two angled back and two angled forward on each side, looking for ground
 /// 3.9 scale units out. Keeps the reachable spot within 10 scale units of the target that scores
 /// best.
 /// </summary>
 internal static bool Find(BlackWidowCombatAI w,out RaycastHit hit){hit=default;if(w.Target==null)return false;
  Vec forward=w.Facing,side=Vector3.Cross(Vec.up,forward);float best=-100f;bool ok=false;
  foreach(var dir in new[]{(side-forward*.38f).normalized,(-side-forward*.38f).normalized,(side+forward*.3f).normalized,(-side+forward*.3f).normalized}){
   // Rejects a probe with no ground, no collider, or a standing height more than 1.6 scale units
   // above or below Widow.
   if(!World.GroundBelow(w.Self.Position+dir*3.9f*w.Self.Scale+Vec.up*1.2f*w.Self.Scale,4.8f*w.Self.Scale,out RaycastHit h)||!h.collider||Mathf.Abs(h.point.y+w.Self.Scale-w.Self.Position.y)>1.6f*w.Self.Scale)continue;
   Vec standing=h.point+Vec.up*w.Self.Scale;
   if(!World.ClearPath(w.Self,w.Self.Position,standing)||!World.ClearPath(w.Self,w.Visual.Hand(true),h.point+h.normal*.03f)||Vector3.Distance(standing,w.Target.Position)>10f*w.Self.Scale)continue;
   // The score favours distance from the target, plus a small bias toward side; for example, 6
   // units away on the right scores about 6.09 and on the left about 5.91.
   float score=Vector3.Distance(standing,w.Target.Position)+Vector3.Dot(dir,side)*.1f;
   if(score>best){best=score;hit=h;ok=true;}}
  return ok;}
 internal bool Begin(BlackWidowCombatAI owner,UnitRef light=null){
  widow=owner;end=Time.time+1.1f;Vec point;
  // A takedown-eligible unit closer than 7 scale units takes priority over a ground anchor; with
  // neither available, Begin fails.
  if(light!=null&&WidowTakedown.Can(owner,light)&&Vector3.Distance(light.Position,owner.Self.Position)<7f*owner.Self.Scale){victim=light;point=light.Torso?light.Torso.position:light.Position;}
  else if(Find(owner,out RaycastHit fixedHit)){anchor=fixedHit.collider;local=anchor.transform.InverseTransformPoint(fixedHit.point);goal=fixedHit.point+Vec.up*owner.Self.Scale;point=fixedHit.point+fixedHit.normal*.015f;}else return false;
  cable=new GameObject("Marvel_Widow_FiniteGrapplingCable").AddComponent<LineRenderer>();
  cable.transform.SetParent(transform,false);cable.sharedMaterial=BlackWidowAssets.Cable;cable.positionCount=2;cable.widthMultiplier=.012f*owner.Self.Scale;
  // The timed object also removes the cable at the line's end if this component stops stepping.
  cable.gameObject.AddComponent<WidowTimedObject>().End=end;
  hook=owner.Bite.Launch(WidowProjectileKind.Hook,owner.Visual.Hand(true),point,Arrived);
  // When the launch is refused, Stop removes the cable that was already created.
  if(!hook){Stop();return false;}return true;}
 private void Arrived(Collider surface,Vec point,Vec normal){if(ended||!surface||!widow)return;var hit=World.Get(surface);
  // The hook must hit the chosen victim while it is still eligible, or the exact anchor collider
  // with no unit on it; any other hit ends the line.
  if(victim!=null){if(hit!=victim||!WidowTakedown.Can(widow,victim)){Stop();return;}anchor=surface;local=surface.transform.InverseTransformPoint(point);}
  else{if(hit!=null||surface!=anchor){Stop();return;}local=surface.transform.InverseTransformPoint(point);goal=point+Vec.up*widow.Self.Scale;}
  attached=true;}
 internal void Step(){
  if(ended)return;
  // The line ends if Widow is gone or dead, the battle is over, time has run out, the victim is
  // dead, or an attached anchor has been destroyed.
  if(!widow||!widow.Self.Alive||!World.InBattle||Time.time>=end||victim!=null&&!victim.Alive||attached&&!anchor){Stop();return;}
  // Once attached, the cable end follows the anchor; before that it follows the hook in flight, or
  // the hand if there is no hook.
  Vec origin=attached?anchor.transform.TransformPoint(local):hook?hook.transform.position:widow.Visual.Hand(true);
  if(cable){cable.SetPosition(0,widow.Visual.Hand(true));cable.SetPosition(1,origin);}
  if(!attached)return;
  if(victim!=null){
   if(!WidowTakedown.Can(widow,victim)||Vector3.Distance(origin,widow.Self.Position)>7f*widow.Self.Scale){Stop();return;}
   Vec direction=UnitRef.Flat(widow.Self.Position-victim.Position);
   if(direction.magnitude<2f*widow.Self.Scale){Stop();return;}
   // The pull grows with distance up to a cap of 3.5; at 5 units away it is 3.5 × 4 × the fixed
   // step.
   victim.AddVelocity(direction.normalized*Mathf.Min(3.5f,direction.magnitude)*Time.fixedDeltaTime*4f,1.2f);HulkCombat.Cap(victim,10f);
  }else{
   Vec diff=goal-widow.Self.Position,flat=UnitRef.Flat(diff);
   // The swing ends on arrival within 0.55 scale units horizontally, or when a short step toward
   // the goal is blocked.
   if(flat.magnitude<.55f*widow.Self.Scale){Stop();return;}
   if(!World.ClearPath(widow.Self,widow.Self.Position,widow.Self.Position+diff.normalized*.55f*widow.Self.Scale)){Stop();return;}
   widow.Motor.Drive(diff,7.4f);
   // For a goal more than 0.45 scale units higher, the lift grows with height, is damped by the
   // current vertical speed, subtracts gravity.y, and is clamped to 0..30.
   if(diff.y>.45f*widow.Self.Scale)widow.Self.AddVelocity(Vector3.up*Mathf.Clamp(diff.y*10f-widow.Self.Main.velocity.y*3f-Physics.gravity.y,0f,30f)*Time.fixedDeltaTime,.6f);
  }widow.Motor.Limit();}
 internal void Stop(){if(ended)return;ended=true;if(hook)hook.Cancel();hook=null;if(cable)Destroy(cable.gameObject);cable=null;anchor=null;victim=null;if(widow)widow.GrappleFinished(this);Destroy(this);}
 void OnDisable(){Stop();}void OnDestroy(){Stop();}
}
}
