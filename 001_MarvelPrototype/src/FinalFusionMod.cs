/*
 * Combat support code for a bow-wielding unit in a Unity battle game: timed status effects on
 * victims, an arrow-driven grapple escape, a bow and kick melee system, and the scoring and
 * cooldown rules that pick which arrow to fire. The MonoBehaviours are added to units at runtime
 * and tear themselves down when the victim dies, the battle ends or their timer runs out.
 * HawkeyeCombatClock is the shared per-archer state: the grapple and melee components report shots
 * and hits back into it, and its AttackRequired flag forces an attack between two retreats.
 * HawkeyeRules holds the fixed numbers and pure scoring functions the clock uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using HarmonyLib;
using BepInEx;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.Audio;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace MarvelPrototype
{
    /// <summary>
    /// Slows a unit with a short jitter while holding its ability control and balance. The
    /// component stays on the unit after the effect ends so that the per-kind 5 second re-apply
    /// cooldowns it stores keep working.
    /// </summary>
    public sealed class HawkeyeDisorient : MonoBehaviour
    {
        UnitRef victim;
        SpiderAbilityControl control;
        WebStatus status;
        float end,shockReady,sonicReady;
        bool held,electric;

        /// <summary>
        /// Returns early for dead units or ones whose IronSpiderController reports BlockNormal.
        /// Shock and sonic each have their own 5 second cooldown. Shock does not block a sonic hit,
        /// and the reverse also holds. The jitter lasts at most 2.3 s, but the balance suspension
        /// gets the full seconds value. A later hit can extend end but never shorten it.
        /// </summary>
        internal static void Apply(UnitRef unit,float seconds,bool shock)
        {
            if(unit==null||!unit.Alive)return;
            IronSpiderController guarded=unit.Unit.GetComponent<IronSpiderController>();
            if(guarded!=null&&guarded.BlockNormal)return;
            HawkeyeDisorient component=unit.Unit.GetComponent<HawkeyeDisorient>();
            if(component==null)component=unit.Unit.gameObject.AddComponent<HawkeyeDisorient>();
            component.victim=unit;
            // The cooldown is checked after the component is created and victim is set, so a
            // blocked re-apply still leaves the component in place.
            if(Time.time<(shock?component.shockReady:component.sonicReady))return;
            if(shock)component.shockReady=Time.time+5;else component.sonicReady=Time.time+5;
            component.end=Mathf.Max(component.end,Time.time+Mathf.Min(2.3f,seconds));
            component.electric=shock;
            // The held flag keeps Acquire to once per episode however many hits land, so the
            // single Release in Release() balances it.
            if(!component.held)
            {
                component.control=SpiderAbilityControl.For(unit);
                component.control.Acquire(false);
                component.held=true;
            }
            component.status=WebStatus.For(unit);
            component.status.SuspendBalance(seconds);
            if(shock)HawkeyeEffects.Electric(unit);
        }
        /// <summary>
        /// Runs on the physics step because it applies velocity changes.
        /// </summary>
        void FixedUpdate()
        {
            if(victim==null||!victim.Alive||!World.InBattle){Release();Destroy(this);return;}
            if(Time.time>=end)
            {
                Release();
                // Past end the hold is released, but the component stays until both cooldowns have
                // passed. Destroying it earlier would drop them and allow an immediate re-apply.
                if(Time.time>=Mathf.Max(shockReady,sonicReady))Destroy(this);
                return;
            }
            // Pushes the torso's rigidbody when there is one, else the unit's main body. Kinematic
            // bodies are skipped because AddForce has no effect on them.
            Rigidbody body=victim.Torso!=null?victim.Torso.GetComponentInParent<Rigidbody>():victim.Main;
            if(body!=null&&!body.isKinematic)
                body.AddForce(new Vector3(Mathf.Sin(Time.time*37f)*.5f,-.25f,Mathf.Cos(Time.time*29f)*.3f)*Time.fixedDeltaTime*(electric?14:5),ForceMode.VelocityChange);
        }
        /// <summary>
        /// Safe to call repeatedly. ResumeBalance runs only if this call actually dropped a held
        /// control, so one suspension is matched by one resume.
        /// </summary>
        void Release()
        {
            bool changed=held;
            if(held&&control!=null)control.Release(false);
            held=false;
            if(changed&&status!=null)status.ResumeBalance();
        }
        /// <summary>
        /// Both hooks release so that disabling or removing the component never leaves the victim's
        /// control or balance suspended.
        /// </summary>
        void OnDisable(){Release();}
        void OnDestroy(){Release();}
    }

    /// <summary>
    /// Acid damage over time: 12 damage every 0.5 s from the clock, up to 96 in total. A visible
    /// drip effect is parented to the victim.
    /// </summary>
    public sealed class HawkeyeAcid : MonoBehaviour
    {
        UnitRef victim,source;
        GameObject coating;
        readonly HawkeyeDotClock clock=new HawkeyeDotClock();

        internal static void Apply(UnitRef unit,UnitRef owner)
        {
            // An existing acid effect is not refreshed or stacked; a second application while one
            // is active does nothing.
            if(unit.Unit.GetComponent<HawkeyeAcid>()!=null)return;
            HawkeyeAcid component=unit.Unit.gameObject.AddComponent<HawkeyeAcid>();
            component.victim=unit;component.source=owner;component.clock.Begin(Time.time);
            component.coating=new GameObject("Marvel_Hawkeye_AcidDrops");
            // Parented to the torso so the drops follow the body, falling back to the unit root
            // when there is no torso.
            component.coating.transform.SetParent(unit.Torso??unit.Unit.transform,false);
            component.coating.AddComponent<HawkeyePuffs>().Build(new Color(.35f,.85f,.10f,.6f),.3f,4,4,false);
        }
        void Update()
        {
            // The effect ends early if the attacker's unit is gone, because damage is credited to
            // that source.
            if(victim==null||!victim.Alive||source==null||source.Unit==null||!World.InBattle||clock.Done(Time.time)){Destroy(this);return;}
            while(clock.Tick(Time.time))victim.Damage(12,Vector3.down,source);
        }
        void OnDestroy(){if(coating!=null)Destroy(coating);}
    }

    /// <summary>
    /// Grapple retreat: fires a grapple arrow at a chosen surface, then, once the arrow lands on
    /// that same collider, drives the archer toward a point above it for up to 0.85 s. Stop is the
    /// single teardown path and reports back to the owning controller.
    /// </summary>
    public sealed class HawkeyeGrapple : MonoBehaviour
    {
        HawkeyeController archer;
        Collider anchor;
        Vector3 localAnchor,destination;
        float end;
        bool attached,finished;
        LineRenderer cable;
        HawkeyeArrow projectile;

        internal bool Running{get{return !finished;}}
        /// <summary>
        /// Tries five directions built around the direction away from the threat: two diagonals,
        /// both pure sides and straight back. Each probe is 5.4 scale units out and 1.3 up, casting
        /// down up to 4. A landing must be walkable (normal.y at least 0.45), within 1.1 scale of
        /// the current height, and reachable by both body and hand. The score rewards distance from
        /// the threat and mildly penalises travel, and must beat the current threat distance by
        /// 0.5. Example: threat 4 away, candidate 9 from the threat and 5.4 from the archer, score
        /// 9-1.89=7.11, which clears 4.5.
        /// </summary>
        internal static bool Find(UnitRef owner,UnitRef threat,out RaycastHit anchorHit)
        {
            anchorHit=default(RaycastHit);
            Vector3 direction=UnitRef.Flat(owner.Position-threat.Position).normalized,side=Vector3.Cross(Vector3.up,direction);
            float score=float.NegativeInfinity;bool found=false;
            foreach(Vector3 test in new[]{(direction+side*.75f).normalized,(direction-side*.75f).normalized,side,-side,direction})
            {
                RaycastHit surface;
                if(!World.GroundBelow(owner.Position+test*5.4f*owner.Scale+Vector3.up*1.3f*owner.Scale,4*owner.Scale,out surface)||surface.collider==null||surface.normal.y<.45f)continue;
                Vector3 standing=surface.point+Vector3.up*owner.Scale;
                if(Mathf.Abs(standing.y-owner.Position.y)>1.1f*owner.Scale||!World.ClearPath(owner,owner.Position,standing,null,true)||!World.ClearPath(owner,owner.LeftHand.position,surface.point+surface.normal*.025f,null,true))continue;
                float value=Vector3.Distance(standing,threat.Position)-Vector3.Distance(standing,owner.Position)*.35f;
                if(value>score&&value>=Vector3.Distance(owner.Position,threat.Position)+.5f){score=value;anchorHit=surface;found=true;}
            }
            return found;
        }
        /// <summary>
        /// Returns false without a collider, and also when the arrow cannot be fired. In that case
        /// Stop has already run and destroyed the component.
        /// </summary>
        internal bool Begin(HawkeyeController owner,RaycastHit hit)
        {
            archer=owner;anchor=hit.collider;if(anchor==null)return false;
            // The anchor is stored in the collider's local space so the pull target tracks a
            // moving object.
            localAnchor=anchor.transform.InverseTransformPoint(hit.point);destination=hit.point+Vector3.up*owner.Self.Scale;
            // This first deadline covers the arrow's flight; Arrived replaces it with the pull
            // window.
            end=Time.time+1.35f;
            owner.Visual.NockArrow(HawkeyeArrowKind.Grapple);owner.Visual.Aim=hit.point-owner.Visual.Bow.transform.position;owner.Visual.Draw=1;owner.Visual.Align();
            projectile=owner.Arrows.Fire(HawkeyeArrowKind.Grapple,hit.point,Arrived,null);
            if(projectile==null){Stop();return false;}
            // Recording the grapple starts its 8 s cooldown and the shot interval. It does not
            // clear AttackRequired.
            owner.Clock.Fired(HawkeyeArrowKind.Grapple,Time.time);
            cable=gameObject.AddComponent<LineRenderer>();
            cable.sharedMaterial=HawkeyeAssets.Cable;cable.positionCount=2;cable.widthMultiplier=.018f*owner.Self.Scale;
            return true;
        }
        /// <summary>
        /// Arrow impact callback. The grapple is abandoned if the arrow struck a different collider
        /// than the one chosen, struck a unit, or struck a surface steeper than normal.y 0.35.
        /// Otherwise the anchor is re-based on the real impact point.
        /// </summary>
        void Arrived(Collider surface,Vector3 point,Vector3 normal)
        {
            if(finished||archer==null||surface!=anchor||World.Get(surface)!=null||normal.y<.35f){Stop();return;}
            localAnchor=surface.transform.InverseTransformPoint(point);destination=point+Vector3.up*archer.Self.Scale;attached=true;end=Time.time+.85f;
        }
        /// <summary>
        /// Called by the controller each step. Before attachment it only draws the cable from the
        /// bow to the flying arrow.
        /// </summary>
        internal void Step()
        {
            if(finished)return;
            if(archer==null||archer.Self==null||!archer.Self.Alive||!World.InBattle||anchor==null||Time.time>=end){Stop();return;}
            Vector3 point=anchor.transform.TransformPoint(localAnchor);
            if(cable!=null){cable.SetPosition(0,archer.Visual.Bow.transform.position);cable.SetPosition(1,attached?point:projectile==null?point:projectile.transform.position);}
            if(!attached)return;
            Vector3 offset=UnitRef.Flat(destination-archer.Self.Position);
            // Arrival is judged on the flat plane, within 0.7 scale of the destination.
            if(offset.magnitude<.7f*archer.Self.Scale){Stop();return;}
            RaycastHit feet;
            // Each step probes for ground and a clear path just ahead, so the pull stops at a
            // ledge or wall instead of dragging the archer off it.
            if(!World.GroundBelow(archer.Self.Position+offset.normalized*.7f*archer.Self.Scale,3.5f*archer.Self.Scale,out feet)||!World.ClearPath(archer.Self,archer.Self.Position,archer.Self.Position+offset.normalized*.65f*archer.Self.Scale,null,true)){Stop();return;}
            archer.Drive(offset.normalized,7.2f);
            archer.Self.CapOwnMotion(8,2);
        }
        /// <summary>
        /// The finished guard matters because Destroy(this) triggers OnDisable and OnDestroy, which
        /// call Stop again.
        /// </summary>
        internal void Stop()
        {
            if(finished)return;
            finished=true;
            if(projectile!=null)projectile.Cancel();
            projectile=null;
            if(cable!=null)Destroy(cable);cable=null;anchor=null;
            if(archer!=null)archer.GrappleFinished(this);
            Destroy(this);
        }
        void OnDisable(){Stop();}
        void OnDestroy(){Stop();}
    }

    /// <summary>
    /// Short melee attacks: bow strikes use a kinematic proxy made of trigger boxes that follows
    /// the bow, and kicks use the leg's own rigidbody. Hits are detected by relayed collisions,
    /// swept sphere casts and a capsule overlap, and all of them pass through Contact, which
    /// applies the timing window and the once-per-stage rule.
    /// </summary>
    public sealed class HawkeyeMeleeSystem : MonoBehaviour
    {
        HawkeyeController archer;
        UnitRef victim;
        HawkeyeMeleeMove move;
        float start,end;
        bool running;
        int stage=-1;
        GameObject proxy;
        Rigidbody bowBody,striking;
        SpiderCollisionRelay bowRelay,limbRelay;
        Vector3 previousTop,previousBottom,previousLimb;
        readonly HashSet<int> hit=new HashSet<int>();

        internal bool Running{get{return running;}}
        /// <summary>
        /// Builds the proxy as a separate root object, so it must be destroyed explicitly. Five
        /// boxes are spaced along the bow, with depth offset growing toward the tips to follow the
        /// limb curve; the offset is 0.077 at plus or minus 0.55. Centre and size are multiplied by
        /// unit scale.
        /// </summary>
        internal void Initialize(HawkeyeController owner)
        {
            archer=owner;
            proxy=new GameObject("Marvel_Hawkeye_BowHitShape");
            bowBody=proxy.AddComponent<Rigidbody>();
            bowBody.isKinematic=true;
            bowBody.useGravity=false;
            bowBody.collisionDetectionMode=CollisionDetectionMode.ContinuousSpeculative;
            foreach(float heightPart in new[]{-.55f,-.28f,0,.28f,.55f})
            {
                BoxCollider shape=proxy.AddComponent<BoxCollider>();
                shape.center=new Vector3(0,heightPart,Mathf.Abs(heightPart)*.14f);
                shape.size=new Vector3(.085f,.31f,.095f)*owner.Self.Scale;
                shape.center=shape.center*owner.Self.Scale;
                shape.isTrigger=true;
            }
            bowRelay=proxy.AddComponent<SpiderCollisionRelay>();
            bowRelay.Hit=delegate(Collision c)
            {
                Contact(c.collider,c.contacts.Length>0?c.contacts[0].point:proxy.transform.position,c.relativeVelocity.magnitude);
            };
        }
        /// <summary>
        /// Refuses while a move is running. ShortCombo lasts 0.76 s and every other move lasts 0.47
        /// s. Stage -1 makes the first Step run AttachLimb. Previous tip positions are reset so the
        /// first sweep does not span from a stale pose.
        /// </summary>
        internal bool Begin(UnitRef target,HawkeyeMeleeMove style)
        {
            if(running||proxy==null||target==null||!target.Alive)return false;
            bowBody.detectCollisions=true;
            victim=target;move=style;start=Time.time;
            end=start+(style==HawkeyeMeleeMove.ShortCombo?.76f:.47f);stage=-1;running=true;
            this.hit.Clear();
            archer.Visual.ClearArrow();ResetPrevious();
            return true;
        }
        void ResetPrevious()
        {
            if(archer.Visual.Bow==null)return;
            Transform bow=archer.Visual.Bow.transform;
            previousTop=bow.TransformPoint(new Vector3(0,.68f,.06f));
            previousBottom=bow.TransformPoint(new Vector3(0,-.68f,.06f));
            previousLimb=archer.Self.RightFoot!=null?archer.Self.RightFoot.position:archer.Self.Position;
        }
        internal void Step()
        {
            if(archer==null||archer.Visual==null||archer.Visual.Bow==null||proxy==null)return;
            Transform bow=archer.Visual.Bow.transform;
            // The proxy follows the bow even when idle, so it is already in place when a move
            // starts.
            bowBody.MovePosition(bow.position);bowBody.MoveRotation(bow.rotation);
            if(!running)return;
            if(victim==null||!victim.Alive||!archer.Self.Alive||!World.InBattle||Time.time>=end){Stop();archer.CompleteMelee();return;}
            float phase=Time.time-start;
            // Only ShortCombo has a second stage, starting at 0.36 s. Entering it clears the hit
            // set so the follow-up kick can strike the same target again.
            int wanted=move==HawkeyeMeleeMove.ShortCombo&&phase>=.36f?1:0;
            if(stage!=wanted)
            {
                stage=wanted;this.hit.Clear();AttachLimb(stage==1||move==HawkeyeMeleeMove.Knee||move==HawkeyeMeleeMove.QuickKick);
            }
            // Time is measured from the start of the current stage: the first 0.1 s winds up, and
            // 0.1 to 0.31 s is the strike window.
            float local=phase-(stage==1?.36f:0);
            bool kick=stage==1||move==HawkeyeMeleeMove.Knee||move==HawkeyeMeleeMove.QuickKick;
            Vector3 spine=archer.Self.Torso!=null?archer.Self.Torso.position:archer.Self.Position,forward=archer.Facing;
            Vector3 side=Vector3.Cross(Vector3.up,forward);
            if(kick)
            {
                if(striking!=null)
                {
                    Vector3 target=local<.1f?spine+side*.15f-forward*.15f:
                        victim.Torso!=null?victim.Torso.position:victim.Position;
                    // This is a spring toward the target with velocity damping, capped at
                    // 50*fixedDeltaTime per step (1 m/s at a 0.02 s step), so the leg cannot be
                    // flung.
                    striking.AddForce(Vector3.ClampMagnitude((target-striking.position)*16-striking.velocity,50*Time.fixedDeltaTime),ForceMode.VelocityChange);
                }
                archer.Visual.Yaw=0;archer.Visual.Pitch=-12;
            }
            else
            {
                Vector3 target=local<.1f?spine-forward*.2f-side*.25f:
                    move==HawkeyeMeleeMove.ArrowJab&&victim.Head!=null?victim.Head.position:
                    victim.Torso!=null?victim.Torso.position:victim.Position;
                // The hand pose is weak during wind-up and firm during the strike.
                archer.Pose(archer.Self.LeftHand,target,local<.1f?22:52);
                // m ramps from 0 at 0.06 s to 1 at 0.28 s. BowSwing sweeps yaw from -75 to 60,
                // other bow moves from -25 to 18, and only BowStrike also pitches from -70 to 35.
                float m=Mathf.Clamp01((local-.06f)/.22f);
                archer.Visual.Yaw=move==HawkeyeMeleeMove.BowSwing?Mathf.Lerp(-75,60,m):Mathf.Lerp(-25,18,m);
                archer.Visual.Pitch=move==HawkeyeMeleeMove.BowStrike?Mathf.Lerp(-70,35,m):0;
            }
            archer.Visual.Align();
            Vector3 top=bow.TransformPoint(new Vector3(0,.68f,.06f)),bottom=bow.TransformPoint(new Vector3(0,-.68f,.06f));
            // Sweeps run only inside the strike window, from last step's positions to this step's,
            // so fast motion between steps still registers.
            if(local>=.1f&&local<=.31f)
            {
                if(kick&&striking!=null)Sweep(previousLimb,striking.position,.14f*archer.Self.Scale);
                if(!kick)
                {
                    Sweep(previousTop,top,.10f*archer.Self.Scale);
                    Sweep(previousBottom,bottom,.10f*archer.Self.Scale);
                    foreach(Collider other in Physics.OverlapCapsule(top,bottom,.08f*archer.Self.Scale,-1,QueryTriggerInteraction.Ignore))
                        Contact(other,other.ClosestPoint(bow.position),Vector3.Distance(previousTop,top)/Time.fixedDeltaTime);
                }
            }
            previousTop=top;previousBottom=bottom;
            if(striking!=null)previousLimb=striking.position;
        }
        /// <summary>
        /// Removes any earlier relay first so old limbs stop reporting. For Knee the knee or leg
        /// bone is preferred, falling back to the right foot. If the result resolves to the main
        /// body, the foot is tried instead, and the main body is never used as the striking limb.
        /// </summary>
        void AttachLimb(bool kick)
        {
            if(limbRelay!=null){limbRelay.Hit=null;Destroy(limbRelay);}limbRelay=null;striking=null;
            if(!kick)return;
            Transform limb=move==HawkeyeMeleeMove.Knee?
                archer.Self.Bone("M_Knee_Right","M_Leg_Right")??archer.Self.RightFoot:
                archer.Self.RightFoot;
            striking=limb!=null?limb.GetComponentInParent<Rigidbody>():null;
            if(striking==archer.Self.Main)striking=archer.Self.RightFoot!=null?archer.Self.RightFoot.GetComponentInParent<Rigidbody>():null;
            if(striking==null||striking==archer.Self.Main){striking=null;return;}
            previousLimb=striking.position;
            limbRelay=striking.gameObject.AddComponent<SpiderCollisionRelay>();
            limbRelay.Hit=delegate(Collision c)
            {
                Contact(c.collider,c.contacts.Length>0?c.contacts[0].point:striking.position,c.relativeVelocity.magnitude);
            };
        }
        /// <summary>
        /// Hits are processed nearest first. The first collider that is neither a unit nor a
        /// CaptainShieldContact ends the sweep, so walls shield anything behind them.
        /// </summary>
        void Sweep(Vector3 from,Vector3 to,float radius)
        {
            Vector3 delta=to-from;if(delta.sqrMagnitude<.00001f)return;
            foreach(RaycastHit h in Physics.SphereCastAll(from,radius,delta.normalized,delta.magnitude,-1,QueryTriggerInteraction.Ignore).OrderBy(delegate(RaycastHit hit){return hit.distance;}))
            {
                if(World.Get(h.collider)==null&&h.collider.GetComponent<CaptainShieldContact>()==null)return;
                Contact(h.collider,h.point,delta.magnitude/Time.fixedDeltaTime);
            }
        }
        /// <summary>
        /// The strike window is rechecked here because relayed collisions arrive regardless of
        /// phase. Each unit is hit at most once per stage, only if it is an enemy and there is a
        /// clear line from the left hand.
        /// </summary>
        void Contact(Collider shape,Vector3 point,float speed)
        {
            if(!running||speed<1.3f||shape==null||archer==null||archer.Self==null)return;
            float phase=Time.time-start-(stage==1?.36f:0);
            if(phase<.1f||phase>.31f)return;
            UnitRef other=World.Get(shape);
            if(other==null||!other.Alive||other.Team==archer.Self.Team||this.hit.Contains(other.Id)||!World.ClearPath(archer.Self,archer.Self.LeftHand.position,point,other,true))return;
            this.hit.Add(other.Id);
            HawkeyeAudio.Play(HawkeyeSound.Impact,point);
            // Damage: ShortCombo 32 then 38, QuickKick 62, ArrowJab 55, Knee 48, all other moves
            // 44.
            int damage=move==HawkeyeMeleeMove.ShortCombo?(stage==0?32:38):move==HawkeyeMeleeMove.QuickKick?62:move==HawkeyeMeleeMove.ArrowJab?55:move==HawkeyeMeleeMove.Knee?48:44;
            other.Damage(damage,archer.Facing,archer.Self);archer.Clock.Attacked();
            // The stronger push goes only to the combo's kick and QuickKick; Knee gets the weaker
            // one.
            other.AddVelocity(archer.Facing*(stage==1||move==HawkeyeMeleeMove.QuickKick?3.3f:1.8f)+Vector3.up*.5f,4f);
            // Balance is suspended only if the unit survived the damage.
            if(other.Alive)WebStatus.For(other).SuspendBalance(.35f);
            HawkeyeEffects.Puff(point,new Color(.85f,.82f,.72f,.25f),.18f,.14f);
        }
        internal void Stop()
        {
            running=false;
            if(bowBody!=null)bowBody.detectCollisions=false;
            victim=null;this.hit.Clear();
            if(limbRelay!=null){limbRelay.Hit=null;Destroy(limbRelay);}limbRelay=null;striking=null;
            if(archer!=null&&archer.Visual!=null)archer.Visual.Yaw=archer.Visual.Pitch=0;
        }
        /// <summary>
        /// Destroys the proxy on disable too, because it lives outside this object's hierarchy.
        /// </summary>
        void OnDisable()
        {
            Stop();
            if(proxy!=null)Destroy(proxy);proxy=null;
        }
        void OnDestroy()
        {
            Stop();
            if(proxy!=null)Destroy(proxy);
        }
    }

    /// <summary>
    /// Fixed tuning values and pure scoring functions for the archer.
    /// </summary>
    internal static class HawkeyeRules
    {
        internal const float Health=780,Speed=1.35f,ArrowSpeed=64,ShotInterval=.78f,DrawSeconds=.28f,
            ExplosiveRadius=3.1f,SmokeRadius=3.3f,SmokeSeconds=5,TeamCooldown=24,RetreatSeconds=.85f,
            RetreatCooldown=8,CloseRange=2.8f,MinimumAggression=.75f;
        internal const int Cost=2200;

        /// <summary>
        /// Per-arrow cooldowns in seconds. WebCombo uses the shared team cooldown, and Normal and
        /// any unlisted kind have none.
        /// </summary>
        internal static float Cooldown(HawkeyeArrowKind kind)
        {
            if(kind==HawkeyeArrowKind.Explosive)return 8;
            if(kind==HawkeyeArrowKind.Shock)return 7;
            if(kind==HawkeyeArrowKind.Smoke)return 11;
            if(kind==HawkeyeArrowKind.Grapple)return 8;
            if(kind==HawkeyeArrowKind.Sonic)return 9;
            if(kind==HawkeyeArrowKind.Acid)return 10;
            if(kind==HawkeyeArrowKind.Cluster)return 12;
            if(kind==HawkeyeArrowKind.WebCombo)return TeamCooldown;
            return 0;
        }

        /// <summary>
        /// Scores are compared against Normal's baseline of 1, so a kind scoring 0 or 1 never wins.
        /// Example: Crowd 3 gives Explosive 5 and Cluster 3. Smoke peaks at 8 when under fire from
        /// two or more ranged enemies, and Acid needs enemy health above max(500, 1.5 times own
        /// health).
        /// </summary>
        internal static float Priority(HawkeyeArrowKind kind,HawkeyeSituation s)
        {
            if(kind==HawkeyeArrowKind.Normal)return 1;
            if(kind==HawkeyeArrowKind.Explosive)return s.Crowd>=3?5:s.Crowd==2?2:0;
            if(kind==HawkeyeArrowKind.Cluster)return s.Crowd>=4?6:s.Crowd==3?3:0;
            if(kind==HawkeyeArrowKind.Shock)return s.Strong?4:s.PreparingAttack?3:0;
            if(kind==HawkeyeArrowKind.Smoke)return s.UnderFire&&s.RangedEnemies>=2?8:s.Strong&&s.Distance<6?5:0;
            if(kind==HawkeyeArrowKind.Sonic)return s.PreparingAttack&&s.Distance<12?7:s.Crowd>=2&&s.Distance<10?3:0;
            if(kind==HawkeyeArrowKind.Acid)return s.EnemyHealth>Math.Max(500,s.OwnHealth*1.5f)?5:0;
            return 0;
        }

        /// <summary>
        /// Any one condition is enough. Example: with own HP 780, enemy HP above 1287, or a hit
        /// above 171.6 damage, counts as strong.
        /// </summary>
        internal static bool Strong(float enemyHP,float ownHP,float damage,float scaleRatio)
        {
            return enemyHP>ownHP*1.65f||damage>ownHP*.22f||scaleRatio>1.55f;
        }

        /// <summary>
        /// Tests whether segment A to B passes through a sphere at C. C is projected onto the
        /// segment and clamped to its ends; a near-zero-length segment is treated as point A.
        /// </summary>
        internal static bool SmokeIntersects(float ax,float ay,float az,float bx,float by,float bz,float cx,float cy,float cz,float radius)
        {
            float vx=bx-ax,vy=by-ay,vz=bz-az,length=vx*vx+vy*vy+vz*vz;
            float amount=length>.00001f?CombatRules.Clamp(((cx-ax)*vx+(cy-ay)*vy+(cz-az)*vz)/length,0,1):0;
            float dx=ax+amount*vx-cx,dy=ay+amount*vy-cy,dz=az+amount*vz-cz;
            return dx*dx+dy*dy+dz*dz<radius*radius;
        }
    }

    /// <summary>
    /// Mutable per-archer timing and choice state. The ready array is indexed by the arrow kind's
    /// integer value, so each kind must map into its 10 slots.
    /// </summary>
    internal sealed class HawkeyeCombatClock
    {
        float[] ready=new float[10];
        internal float ShotReady,RetreatReady,StateEnd;
        internal bool AttackRequired;
        internal HawkeyeState State;
        internal HawkeyeArrowKind Last;
        /// <summary>
        /// An arrow needs both its own cooldown and the shared shot interval to have elapsed.
        /// </summary>
        internal bool Available(HawkeyeArrowKind kind,float now){return now>=ready[(int)kind]&&now>=ShotReady;}
        /// <summary>
        /// Only the six listed special arrows compete with Normal; Grapple and WebCombo are never
        /// picked here. Repeating the last kind scales its score by 0.65, and a kind must score
        /// strictly higher to win. Example: after Explosive with Crowd 3, Explosive scores 3.25 and
        /// still beats Cluster's 3.
        /// </summary>
        internal HawkeyeArrowKind Select(HawkeyeSituation situation,float now)
        {
            HawkeyeArrowKind result=HawkeyeArrowKind.Normal;
            float score=HawkeyeRules.Priority(result,situation);
            foreach(HawkeyeArrowKind kind in new[]{HawkeyeArrowKind.Explosive,HawkeyeArrowKind.Shock,HawkeyeArrowKind.Smoke,HawkeyeArrowKind.Sonic,HawkeyeArrowKind.Acid,HawkeyeArrowKind.Cluster})
            {
                if(!Available(kind,now))continue;
                float value=HawkeyeRules.Priority(kind,situation)*(Last==kind?.65f:1);
                if(value>score){score=value;result=kind;}
            }
            return result;
        }
        internal void Fired(HawkeyeArrowKind kind,float now)
        {
            ready[(int)kind]=now+HawkeyeRules.Cooldown(kind);
            ShotReady=now+HawkeyeRules.ShotInterval;Last=kind;
            // Grapple and Smoke shots do not count as the attack that a retreat demands.
            if(kind!=HawkeyeArrowKind.Grapple&&kind!=HawkeyeArrowKind.Smoke)AttackRequired=false;
        }
        /// <summary>
        /// Retreat is allowed only off cooldown, after an attack since the last retreat, and with
        /// the threat between 1.2 and 7 away.
        /// </summary>
        internal bool CanRetreat(float now,float distance){return now>=RetreatReady&&!AttackRequired&&distance<7&&distance>1.2f;}
        /// <summary>
        /// The retreat state lasts RetreatSeconds plus 0.5, which is 1.35 s.
        /// </summary>
        internal void Retreat(float now){RetreatReady=now+HawkeyeRules.RetreatCooldown;AttackRequired=true;Enter(HawkeyeState.GrappleRetreat,now,HawkeyeRules.RetreatSeconds+.5f);}
        internal void Attacked(){AttackRequired=false;}
        /// <summary>
        /// Reposition states are capped at 1.1 s and all others at 2.4 s.
        /// </summary>
        internal void Enter(HawkeyeState state,float now,float seconds){State=state;StateEnd=now+Math.Min(seconds,state==HawkeyeState.Reposition?1.1f:2.4f);}
        /// <summary>
        /// Idle never expires.
        /// </summary>
        internal bool Expired(float now){return State!=HawkeyeState.Idle&&now>=StateEnd;}
        internal void Finish(){State=HawkeyeState.Idle;StateEnd=0;}
    }

    /// <summary>
    /// Schedules 8 ticks 0.5 s apart, due at 0.5 to 4.0 s after Begin. Ticks are refused after the
    /// 4.5 s mark.
    /// </summary>
    internal sealed class HawkeyeDotClock
    {
        float next,end;int left;
        internal void Begin(float now){next=now+.5f;end=now+4.5f;left=8;}
        internal bool Tick(float now){if(left==0||now<next||now>end)return false;left--;next+=.5f;return true;}
        internal bool Done(float now){return left==0||now>end;}
    }
    /// <summary>
    /// Limits each unit id to two accepted hits; a third call for the same id returns false and
    /// leaves the count at 2.
    /// </summary>
    internal sealed class HawkeyeClusterLedger
    {
        readonly Dictionary<int,int> hits=new Dictionary<int,int>();
        internal bool Hit(int id)
        {
            int count;
            if(hits.TryGetValue(id,out count)&&count>=2)return false;
            hits[id]=count+1;
            return true;
        }
    }
}
