using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;
namespace MarvelPrototype
{
    /// <summary>
    /// The negative execution order makes this Update run before scripts left at Unity's default
    /// order of zero, so this controller reads and changes shared unit state before them each
    /// frame.
    /// </summary>
    [DefaultExecutionOrder(-165)]
    public sealed class LokiController : MonoBehaviour
    {
        /// <summary>
        /// Self is the controlled unit. Target is re-picked as the nearest enemy within 110 units
        /// on each think tick, and is swapped for the mind-control candidate when that action is
        /// chosen.
        /// </summary>
        internal UnitRef Self; internal UnitRef Target;
        internal LokiVisual Visual; internal IronManMotor Motor; internal LokiScepterBody Staff;
        internal LokiEnergySystem Energy;
        internal MarvelInteractionScene Scene;
        /// <summary>
        /// Clock holds the current action state, its start and end times, and whether the
        /// controller is free to pick a new action.
        /// </summary>
        internal readonly LokiClock Clock = new LokiClock();
        internal readonly LokiSummonBudget Budget = new LokiSummonBudget();
        private LokiIllusionSystem illusions; private LokiTelekinesisSystem telekinesis;
        private WebStatus status; private SpiderAbilityControl control;
        /// <summary>
        /// At most one portal is opened per controller; OpenInvasion checks this field before
        /// creating another.
        /// </summary>
        private ChitauriPortal portal;
        /// <summary>
        /// locked and overridden record what Acquire took, so Cleanup releases each of them exactly
        /// once. fired and contacted are per-action flags that BeginAction resets.
        /// </summary>
        private bool initialized, cleaned, locked, overridden, fired, contacted, started;
        /// <summary>
        /// reposition is the unit direction chosen by PlanReposition. DecoySwap and MagicReposition
        /// drive along it, and DecoyExchange teleports along it.
        /// </summary>
        private Vector3 facing, reposition = Vector3.zero, previousFoot;
        private float think, spawnedAt, nextAction, lastHealth;
        /// <summary>
        /// Increases by one on each started action; StaffMelee uses variation%4 to pick one of four
        /// attack variants.
        /// </summary>
        private int variation;
        /// <summary>
        /// Falls back to world forward while the stored facing is near zero, for example before any
        /// target has set it.
        /// </summary>
        internal Vector3 Facing => facing.sqrMagnitude>.01f?facing:Vector3.forward;
        /// <summary>
        /// False while an interaction scene owns the unit, so Reserve cannot hand the unit to a
        /// second scene.
        /// </summary>
        internal bool Available { get { return initialized&&!cleaned&&Self!=null&&Self.Alive&&Self.Active&&Clock.Free&&!Scene&&!Disabled; } }
        /// <summary>
        /// A held, shocked or blinded status disables Loki, as does the remote-control check that
        /// follows.
        /// </summary>
        private bool Disabled { get { return status&&(status.Held||status.Shock||status.Blind)||R.Get<bool>(Self.API,"IsRemotelyControlled",false); } }
        /// <summary>
        /// Must run before the first Update; every other method assumes Motor, status, control,
        /// Staff and the subsystems exist.
        /// </summary>
        internal void Initialize(UnitRef u,LokiVisual visual,IronManMotor motor){Self=u;Visual=visual;Motor=motor;facing=u.Forward;status=WebStatus.For(u);control=SpiderAbilityControl.For(u);
            Energy=gameObject.AddComponent<LokiEnergySystem>();Energy.Self=u;
            Staff=LokiAssets.Part("Scepter",null).AddComponent<LokiScepterBody>();Staff.Build(u);
            illusions=new LokiIllusionSystem(this);telekinesis=new LokiTelekinesisSystem(this);spawnedAt=Time.time;lastHealth=u.Health;initialized=true;}
        /// <summary>
        /// Safe to call every frame. The motor calls repeat each time, but the ability lock and the
        /// PhysicsOverrides increment happen only once, guarded by locked and overridden.
        /// </summary>
        private void Acquire(){Motor.Begin();Motor.EnsureAuthority();if(!locked){control.Acquire(true);locked=true;}if(!overridden){status.PhysicsOverrides++;overridden=true;}}
        private void Update()
        {
            if(!initialized||cleaned)return;
            try
            {
                if(!Self.Alive){Cleanup();return;}
                // Once the battle has started, leaving it tears everything down. Before the first
                // battle frame, the method just waits.
                if(!World.InBattle){if(started)Cleanup();return;}
                bool first=!started;started=true;Acquire();
                // On the first battle frame, the Chitauri ultimate opens at once if the clock
                // reports it unused.
                if(first&&!Clock.UltimateUsed)
                {
                    spawnedAt=Time.time;Target=World.Enemies(Self,Self.Position,110f).OrderBy(u=>(u.Position-Self.Position).sqrMagnitude).FirstOrDefault();
                    // OpenInvasion sets fired here, so the ultimate branch in FixedUpdate at t>.75
                    // does not open a second portal.
                    if(BeginAction(LokiState.ChitauriUltimate))OpenInvasion();
                }
                // Disabling cancels any running scene except HulkLokiSlamScene, which is left to
                // finish itself, and ends the current action.
                if(Disabled){if(Scene&&!(Scene is HulkLokiSlamScene))Scene.Cancel();Finish();return;}
                if(Scene)return;
                // Forces the action to end when its scheduled time passes, even if its own logic
                // never called Finish.
                if(!Clock.Free&&Time.time>=Clock.End)Finish();
                // Limits decisions to one every 0.08 s, about twelve per second, instead of one
                // per frame.
                if(Time.time<think)return;think=Time.time+.08f;
                Target=World.Enemies(Self,Self.Position,110f).OrderBy(u=>(u.Position-Self.Position).sqrMagnitude).FirstOrDefault();
                if(Target==null)return;Vector3 delta=UnitRef.Flat(Target.Position-Self.Position);if(delta.sqrMagnitude>.01f)facing=delta.normalized;
                // Facing keeps tracking the target during an action; a new action is picked only
                // when the clock is free and the 0.12 s gap set by Finish has passed.
                if(!Clock.Free||Time.time<nextAction)return;
                float d=delta.magnitude;int near=World.Enemies(Self,Self.Position,35f).Count();int heavy=World.Enemies(Self,Self.Position,35f).Count(u=>Strong(u));
                bool strong=Strong(Target);bool thor=Target.Unit.GetComponent<ThorController>()!=null;
                // This local candidate is the healthiest non-summoned, not-yet-controlled enemy
                // within 4.1×scale that has positive resistance. It is distinct from the control
                // field.
                UnitRef control=World.Enemies(Self,Self.Position,4.1f*Self.Scale).Where(u=>LokiMindControlled.Resistance(Self,u)>0f&&u.Unit.GetComponent<LokiMindControlled>()==null&&u.Unit.GetComponent<LokiSummonedUnit>()==null).OrderByDescending(u=>u.Health).FirstOrDefault();
                // A reposition is planned only under threat or when a strong target is within 3
                // units. The local reposition flag reports whether a free side or back-side point
                // was found.
                bool incoming=Incoming();bool reposition=(incoming||strong&&d<3f)&&PlanReposition();
                LokiState? next=Clock.Select(new LokiSituation{Distance=d,MeleeReach=2.4f*Self.Scale,BattleTime=Time.time-spawnedAt,Health=Self.Health,Enemies=near,Heavy=heavy,Strong=strong,Thor=thor,Incoming=incoming,Reposition=reposition,Clones=Budget.Count(LokiSummonKind.Illusion),Copies=Budget.Count(LokiSummonKind.EnemyCopy),CanMind=control!=null,CanCopy=Target.Unit.GetComponent<LokiSummonedUnit>()==null,CanLift=LokiTelekinesisSystem.CanLift(Self,Target),CanObject=telekinesis.HasObject(),Clear=World.ClearPath(Self,Staff.Tip,Target.Torso?Target.Torso.position:Target.Position,Target,true),Crowd=World.Enemies(Self,Target.Position,3.2f).Count(),Variation=variation},Time.time);
                // For MindControl, Target is switched to the chosen candidate first, so
                // BeginAction and FixedUpdate act on that unit.
                if(next!=null){if(next==LokiState.MindControl)Target=control;BeginAction(next.Value);}
            }
            catch(Exception ex){Launcher.WarnOnce("loki_update_"+Self.Id,"Loki action canceled: "+ex);Finish();}
        }
        internal static bool Strong(UnitRef target)
        {
            // Any single trait is enough: high health, high weapon damage, large scale, or being a
            // Thor or Iron Man unit.
            return target!=null&&(target.Health>2500f||target.WeaponDamage>240f||target.Scale>1.7f||target.Unit.GetComponent<ThorController>()!=null||target.Unit.GetComponent<IronManController>()!=null);
        }
        /// <summary>
        /// Reports danger from three sources checked in order: a hostile projectile on a
        /// near-collision course, a close target that is charging or hits hard, or a health loss of
        /// more than 150 since the last action began.
        /// </summary>
        private bool Incoming()
        {
            ProjectileTracker.Refresh();
            foreach(FlightRef f in ProjectileTracker.Flights)
            {
                // Ignores own-team projectiles and anything slower than 6 units/s, since 36 is 6
                // squared.
                if(f.Owner!=null&&f.Owner.Team==Self.Team||f.Velocity.sqrMagnitude<36f)continue;
                Vector3 center=Motor.Torso?Motor.Torso.position:Self.Position,rel=center-f.Transform.position;
                // Time of closest approach along the projectile's path. For example, a torso 6
                // units ahead of a shot moving 20 units/s gives 0.3 s.
                float time=Vector3.Dot(rel,f.Velocity)/f.Velocity.sqrMagnitude;
                // Counts only hits 0.06 to 0.55 s away whose miss distance is below √0.6×scale,
                // about 0.77 at scale 1.
                if(time>.06f&&time<.55f&&(rel-f.Velocity*time).sqrMagnitude<.6f*Self.Scale*Self.Scale)return true;
            }
            if(Target!=null&&Target.Main&&Vector3.Distance(Target.Position,Self.Position)<3.2f*Self.Scale)
                return Vector3.Dot(Target.Main.velocity,UnitRef.Flat(Self.Position-Target.Position).normalized)>5f||Target.WeaponDamage>150f;
            return Self.Health<lastHealth-150f;
        }
        private bool PlanReposition()
        {
            Vector3 side=Vector3.Cross(Vector3.up,Facing);
            // Candidates in priority order: straight right, straight left, then the two
            // back-diagonals. The first one that passes both checks wins.
            Vector3[] options={side,-side,-Facing*.6f+side*.8f,-Facing*.6f-side*.8f};
            foreach(Vector3 option in options)
            {
                Vector3 direction=option.normalized,point=Self.Position+direction*3.4f;
                RaycastHit hit;
                // A candidate needs ground under the point 3.4 units away and a clear path to it;
                // otherwise the next candidate is tried.
                if(World.GroundBelow(point+Vector3.up*1.5f,3.5f*Self.Scale,out hit)&&World.ClearPath(Self,Self.Position,point,Target,true))
                {reposition=direction;return true;}
            }
            return false;
        }
        private bool BeginAction(LokiState state)
        {
            // Returns false without side effects when the clock refuses the new state.
            if(!Clock.Begin(state,Time.time))return false;
            // Resetting fired and contacted lets the new action strike once. The lastHealth
            // snapshot is the baseline for the damage test in Incoming.
            fired=contacted=false;variation++;lastHealth=Self.Health;Staff.Stop();
            if(state==LokiState.DecoySwap)DecoyExchange();
            if(state==LokiState.MagicReposition&&Target!=null)telekinesis.Push(Target);
            if(state==LokiState.Telekinesis)telekinesis.Begin(Target);
            // Seeds the foot position that the kick sweep in FixedUpdate measures movement from.
            if(Motor.FootR)previousFoot=Motor.Point(Motor.FootR);
            return true;
        }
        private void DecoyExchange()
        {
            // Does nothing unless PlanReposition has stored a direction.
            if(reposition.sqrMagnitude<.01f)return;
            Vector3 start=Self.Position,destination=start+reposition*3.4f;RaycastHit ground;
            if(!World.GroundBelow(destination+Vector3.up*2f,5f,out ground)||!World.ClearPath(Self,start,destination,Target,true))return;
            RaycastHit startGround;
            // Keeps Loki's height above ground across the jump. For example, start at y=2 over
            // ground at 1 is a height of 1; with destination ground at 0.5, the destination y is
            // 1.5. If no ground is found under the start, the height is taken as 1.
            destination.y=ground.point.y+(start.y-(World.GroundBelow(start+Vector3.up,4f,out startGround)?startGround.point.y:start.y-1f));
            // The illusion left at the start point is created first; if it fails, Loki stays put.
            UnitRef copy=illusions.Create(start,null,true);if(copy==null)return;
            Rigidbody[] bodies=Self.Bodies.Where(b=>b).ToArray();Vector3[] poses=bodies.Select(b=>b.position).ToArray();
            // Every rigidbody is shifted by the same offset as the root, so the ragdoll keeps its
            // pose. Velocities are capped at 8 so the jump does not fling the bodies.
            Vector3 offset=destination-start;Self.Unit.transform.position+=offset;
            for(int i=0;i<bodies.Length;i++){bodies[i].position=poses[i]+offset;bodies[i].velocity=Vector3.ClampMagnitude(bodies[i].velocity,8f);}
            LokiEffects.Burst(start,.65f,LokiEffects.Green,.3f);LokiEffects.Burst(destination,.65f,LokiEffects.Green,.3f);
        }
        private void FixedUpdate()
        {
            // Runs only while the unit is alive and in battle. Cleanup is handled in Update.
            if(!initialized||cleaned||Self==null||!Self.Alive||!World.InBattle)return;
            try
            {
                // When disabled, only motion limits are applied. While a scene runs, the scene
                // drives the body instead.
                if(Disabled){Motor.Limit();return;}Motor.EnsureAuthority();if(Scene)return;
                // t is the time since the current action began. The aim point is the target's
                // torso, or a point 20 units ahead when there is no live target.
                float t=Time.time-Clock.Start,s=Self.Scale;Vector3 center=Motor.Torso?Motor.Torso.position:Self.Position+Vector3.up*.4f*s,face=Facing,point=Target!=null&&Target.Alive?(Target.Torso?Target.Torso.position:Target.Position):center+face*20f;
                Vector3 right=Vector3.Cross(Vector3.up,face);float distance=Target!=null?UnitRef.Flat(Target.Position-Self.Position).magnitude:0f;
                // Idle walking speed: 6 beyond 13 units, 2.4 between 4 and 13, and zero when close
                // or busy with an action.
                float walk=Clock.Free&&distance>13f?6f:(Clock.Free&&distance>4f?2.4f:0f);
                Motor.Stabilize(face,1f,Clock.State==LokiState.StaffMelee?8:0,true);Motor.HandsDown(face);
                // Reposition actions override walking and drive along the planned direction at 9.
                if(Clock.State==LokiState.DecoySwap||Clock.State==LokiState.MagicReposition){Motor.Drive(reposition,9f,Target);walk=9f;}
                else if(walk>0f)Motor.Drive(face,walk,Target);Motor.Gait(face,walk,1f,false);
                Vector3 rest=center+right*.4f*s+face*.24f*s-Vector3.up*.2f*s;
                // The staff aims from the right hand, or from the torso when there is no hand,
                // toward the aim point.
                Quaternion pose=Quaternion.LookRotation((point-(Motor.Right?Motor.Point(Motor.Right):center)).normalized,Vector3.up);
                if(Clock.State==LokiState.MindControl)
                {
                    // Mind control ends if the target dies, disappears or is already on Loki's
                    // team.
                    if(Target==null||!Target.Alive||Target.Team==Self.Team){Finish();return;}
                    if(distance>1.15f*s){Motor.Drive(face,4.2f,Target);Motor.Gait(face,4.2f,1f,false);}
                    rest=HulkMotor.WristGoal(Self,Motor.Right,Motor.Torso,point-pose*new Vector3(.07f,0f,1.03f)*s,s,false);
                    // Control starts once, only after 0.2 s of charging and when the staff
                    // actually touches the target.
                    Staff.Charge=.85f;if(t>.2f&&!fired&&Staff.Touch(Target)){fired=true;LokiMindControlled.StartControl(this,Target);}
                }
                else if(Clock.State==LokiState.StaffMelee)
                {
                    // p eases from 0 to 1 as t goes from 0.18 to 0.60; at t=0.39, (0.21/0.42)=0.5
                    // gives p=0.5.
                    int attack=variation%4;float p=Mathf.SmoothStep(0f,1f,(t-.18f)/.42f);
                    rest=center+right*(attack==1?Mathf.Lerp(.54f,-.25f,p):.35f)*s+face*(t<.18f?-.12f:.65f)*s;
                    pose=Quaternion.LookRotation(face)*Quaternion.Euler(attack==2?Mathf.Lerp(-65f,38f,p):0f,attack==1?Mathf.Lerp(55f,-85f,p):0f,0f);
                    // Variant 2 is the heavier overhead strike and uses the larger damage values;
                    // the others use the lighter ones.
                    if(t>.18f&&!fired){fired=true;Staff.Strike(attack==2?98:72,attack==2?6:4,.45f);}
                    if(attack==3&&Motor.FootR){Vector3 kick=t<.18f?Self.Position+right*.16f*s-Vector3.up*.55f*s:point;Motor.Pose(Motor.FootR,kick,140f);
                        Vector3 delta=Motor.Point(Motor.FootR)-previousFoot;
                        // A sphere cast along the foot's movement since the last step catches fast
                        // kicks. The first enemy hit by distance is knocked back, once per action.
                        if(!contacted&&t>.2f&&t<.65f&&delta.sqrMagnitude>.00001f)
                            foreach(RaycastHit mark in Physics.SphereCastAll(previousFoot,.12f*s,delta.normalized,delta.magnitude,~0,QueryTriggerInteraction.Ignore).OrderBy(h=>h.distance))
                        {UnitRef hit=World.Get(mark.collider);if(hit!=null&&hit.Team!=Self.Team){contacted=true;HulkCombat.Knock(hit,Self,face,4f,40f,.2f);break;}}
                        previousFoot=Motor.Point(Motor.FootR);}
                }
                else if(Clock.State==LokiState.ChitauriUltimate){rest=center+right*.3f*s+Vector3.up*.75f*s;pose=Quaternion.LookRotation(Vector3.up,face);Staff.Charge=1f;if(t>.75f&&!fired)OpenInvasion();}
                else if(Clock.State==LokiState.CreateLokiClones||Clock.State==LokiState.CreateEnemyClone)
                {Staff.Charge=.6f;Motor.Pose(Motor.Left,center-right*.47f*s+face*.48f*s,180f);if(t>.32f&&!fired){fired=true;if(Clock.State==LokiState.CreateLokiClones)illusions.CreateGroup();else if(Target!=null&&Target.Alive)illusions.Create(Self.Position-face*2f+right*1.8f,Target,false);}}
                else if(Clock.State==LokiState.Telekinesis){Motor.Pose(Motor.Left,center-right*.36f*s+face*.6f*s,180f);telekinesis.Step();}
                else if(Clock.State==LokiState.StaffRanged||Clock.State==LokiState.ExplosiveShot||Clock.State==LokiState.EnergyBeam){rest=center+right*.35f*s+face*.5f*s;Staff.Charge=Clock.State==LokiState.StaffRanged?.35f:1f;float release=Clock.State==LokiState.ExplosiveShot?.55f:.24f;
                    // EnergyBeam re-fires every physics step from 0.24 s until 1.32 s. The other
                    // two shots fire once, at 0.55 s for ExplosiveShot and at 0.24 s for
                    // StaffRanged.
                    if(t>=release&&Target!=null&&Target.Alive){if(Clock.State==LokiState.EnergyBeam&&t<1.32f)Energy.Beam(Staff.Tip,point,1f);else if(!fired){fired=true;Energy.Fire(Staff.Tip,Target,Clock.State==LokiState.ExplosiveShot,1f);}}}
                else pose=Quaternion.LookRotation(face)*Quaternion.Euler(62f,0,0);
                Motor.Pose(Motor.Right,rest,175f);Staff.Grip=Motor.Right?Motor.Point(Motor.Right):Visual.Hand(false);Staff.Pose=pose;
                // Placed last, so every drive and pose above is limited in the same step.
                Motor.Limit();Self.CapOwnMotion(18f,8f);
            }
            catch(Exception ex){Launcher.WarnOnce("loki_physics_"+Self.Id,"Loki physics action canceled: "+ex);Finish();Motor.Limit();}
        }
        private void OpenInvasion()
        {
            // Summoned copies never open a portal, and each action and each controller opens at
            // most one.
            if(fired||portal!=null||Self.Unit.GetComponent<LokiSummonedUnit>()!=null)return;
            fired=true;portal=new GameObject("Marvel_Loki_ChitauriPortal").AddComponent<ChitauriPortal>();
            portal.Begin(this,Target!=null&&Target.Alive?Target.Position:Self.Position+Facing*8f);
            Launcher.LogInfo("Loki opening Chitauri invasion started; unit="+Self.Id);
        }
        internal void Face(Vector3 point){Vector3 delta=UnitRef.Flat(point-Self.Position);if(delta.sqrMagnitude>.01f)facing=delta.normalized;}
        /// <summary>
        /// Ends the current action before handing the unit to the scene.
        /// </summary>
        internal bool Reserve(MarvelInteractionScene scene){if(!Available)return false;Finish();Scene=scene;return true;}
        /// <summary>
        /// Ignores release requests from a scene that does not hold the unit.
        /// </summary>
        internal void Release(MarvelInteractionScene scene){if(Scene==scene){Scene=null;Finish();}}
        internal void Finish()
        {if(telekinesis!=null)telekinesis.Stop();if(Staff)Staff.Stop();Clock.Finish();nextAction=Time.time+.12f;}
        private void Cleanup()
        {
            // The cleaned flag makes teardown run once, whether triggered by death, leaving
            // battle, disabling or destruction.
            if(cleaned)return;cleaned=true;if(Scene)Scene.Cancel();Scene=null;Clock.Die();
            if(telekinesis!=null)telekinesis.Dispose();if(illusions!=null)illusions.Clear();if(portal)portal.Close();
            // Returns every unit this controller mind-controlled; the control component is removed
            // only when Restore succeeds.
            foreach(LokiMindControlled item in Object.FindObjectsOfType<LokiMindControlled>().Where(c=>c&&c.Owner==this).ToArray())if(item.Restore())Destroy(item);
            if(Energy)Energy.Clear();
            // On death the staff is dropped; otherwise it is disposed.
            if(Staff){if(Self!=null&&!Self.Alive)Staff.Drop();else Staff.Dispose();}
            if(locked&&control!=null)control.Release(true);locked=false;
            // The shared PhysicsOverrides counter is decremented, but never below zero, undoing
            // the single increment made in Acquire.
            if(overridden&&status!=null)status.PhysicsOverrides=Math.Max(0,status.PhysicsOverrides-1);overridden=false;
            if(Motor!=null)Motor.Dispose(Self!=null&&Self.Alive);
        }
        private void OnDisable(){Cleanup();}
        private void OnDestroy(){Cleanup();}
    }
    public sealed class LokiEnergySystem : MonoBehaviour
    {
        internal UnitRef Self;
        /// <summary>
        /// Live projectiles fired by this system; at most six may be in flight at once.
        /// </summary>
        private readonly HashSet<LokiEnergyProjectile> flights=new HashSet<LokiEnergyProjectile>();
        /// <summary>
        /// The beam renderer is kept alive only while beamEnd is in the future, so the beam
        /// disappears 0.08 s after Beam stops being called.
        /// </summary>
        private float beamTick;private LineRenderer beam;private float beamEnd;
        internal bool Fire(Vector3 start,UnitRef target,bool explosive=false,float power=1f)
        {
            // Fails on a dead or missing shooter or target, an allied target, or a full projectile
            // cap.
            if(Self==null||!Self.Alive||target==null||!target.Alive||target.Team==Self.Team||flights.Count>=6)return false;
            Vector3 point=target.Torso?target.Torso.position:target.Position;float speed=explosive?36f:48f;
            // Leads a moving target by its velocity, capped at 8, times the flight time, capped at
            // 0.35 s. For example, 24 units at speed 48 is 0.5 s, capped to 0.35, so a lead of up
            // to 2.8.
            if(target.Main)point+=Vector3.ClampMagnitude(target.Main.velocity,8f)*Mathf.Min(.35f,Vector3.Distance(start,point)/speed);
            if(!World.ClearPath(Self,start,point,target,true))return false;
            LokiEnergyProjectile flight=new GameObject("Marvel_Loki_projectile"){transform={position=start,rotation=Quaternion.LookRotation(point-start)}}.AddComponent<LokiEnergyProjectile>();
            flights.Add(flight);flight.Build(this,Self,(point-start).normalized*speed,explosive,power);LokiEffects.Sound(start,false);return true;
        }
        internal void Beam(Vector3 start,Vector3 aim,float power=1f)
        {
            // Skips aims that are not finite, and aims so close that no direction can be formed.
            if(Self==null||!Self.Alive||!HulkCombat.Finite(aim))return;Vector3 direction=(aim-start).normalized;if(direction.sqrMagnitude<.1f)return;
            // The reach is the aim distance plus 3, capped at 34.
            float range=Mathf.Min(34f,Vector3.Distance(start,aim)+3f);Vector3 end=start+direction*range;var hits=Physics.SphereCastAll(start,.11f,direction,range,~0,QueryTriggerInteraction.Ignore).OrderBy(h=>h.distance);
            List<UnitRef> affected=new List<UnitRef>();
            foreach(RaycastHit hit in hits)
            {
                // Ignores the staff's own and the projectiles' colliders so the beam does not stop
                // on them.
                if(hit.collider.GetComponentInParent<LokiScepterBody>()!=null||hit.collider.GetComponentInParent<LokiEnergyProjectile>()!=null)continue;
                UnitRef unit=World.Get(hit.collider);if(unit==Self)continue;
                // Terrain, non-unit colliders and allies end the beam at the hit point; enemies in
                // front of that are collected.
                if(unit==null||unit.Team==Self.Team){end=hit.point;break;}
                if(!affected.Contains(unit))affected.Add(unit);
            }
            if(!beam){GameObject line=new GameObject("Marvel_Loki_ShortBeam");beam=line.AddComponent<LineRenderer>();beam.sharedMaterial=LokiAssets.Energy;beam.positionCount=2;beam.widthMultiplier=.1f;beam.startColor=new Color(.84f,.97f,1f);beam.endColor=LokiEffects.Blue;line.AddComponent<LokiTimedObject>().End=Time.time+1.5f;}
            beam.SetPosition(0,start);beam.SetPosition(1,end);beamEnd=Time.time+.08f;
            // The beam is redrawn every call, but damage is applied at most every 0.1 s.
            if(Time.time<beamTick)return;beamTick=Time.time+.1f;
            // Each tick deals 15×power with a small push to no more than the first four enemies
            // along the beam.
            foreach(UnitRef unit in affected.Take(4)){unit.Damage(15f*power,direction,Self);unit.AddVelocity(direction*.5f,.6f);}
            LokiEffects.Burst(end,.2f,LokiEffects.Blue,.12f);
        }
        private void Update(){if(beam&&Time.time>=beamEnd){Destroy(beam.gameObject);beam=null;}}
        /// <summary>
        /// Lets a finished projectile free its slot under the six-projectile cap.
        /// </summary>
        internal void Forget(LokiEnergyProjectile p){flights.Remove(p);}
        internal void Clear()
        {
            // Iterates over a copy, so projectile cancellation can modify the set safely while
            // this loop runs.
            foreach(LokiEnergyProjectile p in flights.ToArray())if(p)p.Cancel();flights.Clear();
            if(beam)Destroy(beam.gameObject);beam=null;
        }
        private void OnDisable(){Clear();}private void OnDestroy(){Clear();}
    }
}
