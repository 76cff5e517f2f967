/*
 * Runs one boss unit from spawn to death. Before battle it keeps a court around its Home point: a
 * throne plus a minister and a war dog, placed again as the boss moves. When battle starts it
 * takes physics control of the body. Update then turns health loss into regeneration and stagger,
 * moves the phase clock forward, and chooses a target and an attack on a fixed think interval.
 * FixedUpdate drives the body for the current phase: seated on the throne, standing and jumping
 * onto the dog, riding, dismounting or fighting on foot. Initialize must run first, and Stop
 * releases every lease, override and owned effect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
namespace MarvelPrototype
{
    /// <summary>
    /// Unity runs this component's Update and FixedUpdate after components with a lower execution
    /// order value.
    /// </summary>
    [DefaultExecutionOrder(26)]
    public sealed class MaestroController:MonoBehaviour
    {
        internal UnitRef Self;internal UnitRef Target;internal MaestroVisual Visual;internal HulkMotor Motor;internal MaestroAttackSystem Attacks;
        internal int OwnerId;internal int Wave;internal Vector3 Home;
        /// <summary>
        /// ExchangeReady is the time before which Available stays false; Initialize sets it eight
        /// seconds ahead.
        /// </summary>
        internal MarvelInteractionScene Interaction;internal float ExchangeReady;
        UnitRef minister;UnitRef dog;MaestroWarDog mount;MaestroThrone throne;MaestroSeatLease seat;
        SpiderAbilityControl control;WebStatus status;
        /// <summary>
        /// locked records that Acquire has added one PhysicsOverrides count, so Unlock removes
        /// exactly that one.
        /// </summary>
        bool initialized;bool started;bool stopped;bool locked;bool mountFromThrone;int mountAttempts;int remounts;
        /// <summary>
        /// think is the next decision time. seenShock is the last ShockUntil value this controller
        /// has already clamped. staggerUntil keeps Disabled true after a heavy hit.
        /// </summary>
        float lastHP;float think;float mountStart;float mountLaunch;float mountDuration;float staggerUntil;float seenShock;float nextCourt;
        Vector3 facing;Vector3 courtFacing;Vector3 mountLastRider;Vector3 mountLastSeat;
        /// <summary>
        /// mountP0, mountV0 and mountS0 hold the launch position, launch velocity and saddle
        /// position at takeoff; every MountFlight step passes them to Reference.
        /// </summary>
        HulkCollisionLease mountCollisions;Vector3 mountP0;Vector3 mountV0;Vector3 mountS0;
        /// <summary>
        /// Holds each body's drag from before the mount jump set it to zero; ReleaseMountCollisions
        /// writes the values back and clears the map.
        /// </summary>
        readonly Dictionary<Rigidbody,float> mountDrag=new Dictionary<Rigidbody,float>();
        Vector3 ministerSlot;Vector3 dogSlot;
        internal readonly MaestroPhaseClock Phases=new MaestroPhaseClock();
        internal readonly MaestroCombatClock Combat=new MaestroCombatClock();
        internal readonly MaestroBudget Budget=new MaestroBudget();
        internal readonly MaestroRegeneration Regeneration=new MaestroRegeneration();
        /// <summary>
        /// Starts far in the past so elapsedSeat in FixedUpdate is large and the landing lift is
        /// zero until a real landing sets it.
        /// </summary>
        float landedAt=-100f;
        /// <summary>
        /// Falls back to world forward when facing is shorter than 0.1 (squared length below .01),
        /// so rotations built from it stay defined.
        /// </summary>
        internal Vector3 Facing=>facing.sqrMagnitude>.01f?facing:Vector3.forward;
        internal bool Live=>initialized&&!stopped&&Self!=null&&Self.Alive;
        internal bool BattleStarted=>started;
        internal bool MinisterAlive=>minister!=null&&minister.Alive;
        /// <summary>
        /// Every part must hold. If the dog dies or the seat lease turns invalid while in
        /// WarDogRider, Update moves the phase to Dismounting.
        /// </summary>
        internal bool Mounted=>Phases.Phase==MaestroPhase.WarDogRider&&mount&&dog!=null&&dog.Alive&&seat!=null&&seat.Valid;
        internal float Power=>MaestroRules.Power(Regeneration.Rage,Phases.Overloaded);
        internal float Pace=>MaestroRules.Pace(Regeneration.Rage,Phases.Overloaded);
        /// <summary>
        /// Gate for BeginExchange: the boss must be in its personal phase, with no running scene,
        /// no active combat action, not disabled, and past ExchangeReady.
        /// </summary>
        internal bool Available=>Live&&started&&Phases.Personal&&!Interaction&&!Combat.Active&&!Disabled&&Time.time>=ExchangeReady;
        /// <summary>
        /// One override is allowed while locked because Acquire added it itself. For example,
        /// locked with a count of 1 is not disabled, but a count of 2 means another effect holds
        /// the body.
        /// </summary>
        bool Disabled=>!Self.Active||!Self.Main||Self.Main.isKinematic||status.Held||status.Shock||status.PhysicsOverrides>(locked?1:0)||Time.time<staggerUntil;
        internal void Initialize(UnitRef u,MaestroVisual visual,HulkMotor motor)
        {
            Self=u;OwnerId=u.Id;Visual=visual;Motor=motor;facing=u.Forward.sqrMagnitude>.01f?u.Forward:Vector3.forward;
            // lastHP starts at 18500, the same cap Heal uses, so the first measured loss is taken
            // against full health.
            control=SpiderAbilityControl.For(u);status=WebStatus.For(u);lastHP=18500f;Attacks=new MaestroAttackSystem(this);initialized=true;
            ExchangeReady=Time.time+8;MaestroThroneGuard.Attach(this);
        }
        /// <summary>
        /// EnsureCourt is forced so the half-second throttle cannot skip it. The throne seat lease
        /// is made only after the court exists.
        /// </summary>
        void StartBattle()
        {
            EnsureCourt(true);started=true;Motor.CaptureCombatState();Motor.Begin();Acquire();
            foreach(UnitRef r in new UnitRef[]{minister,dog})
                if(r!=null&&r.Unit)
                {
                    MaestroOwnedUnit o=r.Unit.GetComponent<MaestroOwnedUnit>();if(o)o.BeginBattle();
                }
            if(throne!=null&&throne.Body)
                seat=new MaestroSeatLease(Self,throne.Body,throne.Seat,throne.Root.GetComponentsInChildren<Collider>(),false);
            Launcher.LogInfo("MAESTRO_PHASE ThroneCommander owner="+OwnerId+", minister="+(minister!=null?minister.Id:0)+", dog="+(dog!=null?dog.Id:0));
        }
        /// <summary>
        /// Throttled to once every 0.5 s of unscaled time unless forced. It creates the throne
        /// once, on ground found below the boss, and respawns the minister or dog when its unit is
        /// gone.
        /// </summary>
        void EnsureCourt(bool force=false)
        {
            if(!force&&Time.unscaledTime<nextCourt)return;
            nextCourt=Time.unscaledTime+.5f;
            if(throne==null)
            {
                Home=Self.Position;RaycastHit h;if(World.GroundBelow(Home+Vector3.up*2,60,out h))Home=h.point;courtFacing=Facing;
                throne=new MaestroThrone(Self,Home,courtFacing);throne.IgnoreOwner(Self);
            }
            // side is the court's right-hand direction. Ring distances grow with scale: a scale of
            // 5 gives ring max(5, 6.5) = 6.5 and far max(7, 8) = 8.
            Vector3 side=Vector3.Cross(Vector3.up,courtFacing);float ring=Mathf.Max(5f,Self.Scale*1.3f),far=Mathf.Max(7f,Self.Scale*1.6f);
            if(minister==null||!minister.Unit)
            {
                // Tries a landing 2 units in front of the right-hand ring point first; if that
                // fails, Royal searches a circle. The minister's offset is saved for MoveCourt.
                Vector3 p;minister=MaestroNativeUnits.Landing(Home+side*ring+courtFacing*2,1,out p)?MaestroNativeUnits.Spawn(this,MaestroTroop.Minister,p,courtFacing,false):Royal(MaestroTroop.Minister,side,ring);
                if(minister!=null)ministerSlot=Slot(minister);
            }
            if(dog==null||!dog.Unit)
            {
                // The dog goes on the opposite side at the wider distance and asks Landing for
                // size class 2.
                Vector3 p;dog=MaestroNativeUnits.Landing(Home-side*far+courtFacing*1.5f,2,out p)?MaestroNativeUnits.Spawn(this,MaestroTroop.GiantWarDog,p,courtFacing,false):Royal(MaestroTroop.GiantWarDog,-side,far);
                if(dog!=null)dogSlot=Slot(dog);
            }
            // Refreshed on every call so mount follows a respawned dog.
            mount=dog!=null&&dog.Unit?dog.Unit.GetComponent<MaestroWarDog>():null;
        }
        /// <summary>
        /// Stores an escort's flat offset from Home in the court's own frame, so MoveCourt can
        /// rotate it back out when the court turns.
        /// </summary>
        Vector3 Slot(UnitRef u){return Quaternion.Inverse(Quaternion.LookRotation(courtFacing))*UnitRef.Flat(u.Position-Home);}
        /// <summary>
        /// Before battle the court follows the boss. It skips moves under 0.2 units (squared .04)
        /// combined with turns under 2 degrees, and escorts are placed only on ground whose normal
        /// y is above .65.
        /// </summary>
        void MoveCourt()
        {
            if(throne==null)return;RaycastHit hit;if(!World.GroundBelow(Self.Position+Vector3.up*2,60,out hit))return;
            Vector3 live=UnitRef.Flat(Self.Forward.sqrMagnitude>.01f?Self.Forward:courtFacing);if(live.sqrMagnitude<.01f)live=courtFacing;live.Normalize();
            Vector3 move=hit.point-Home;if(move.sqrMagnitude<.04f&&Vector3.Angle(live,courtFacing)<2)return;
            Home=hit.point;facing=courtFacing=live;throne.Place(Home,live);Quaternion q=Quaternion.LookRotation(live);
            foreach(Tuple<UnitRef,Vector3> escort in new[]{Tuple.Create(minister,ministerSlot),Tuple.Create(dog,dogSlot)})
                if(escort.Item1!=null&&escort.Item1.Unit)
                {
                    MaestroOwnedUnit owner=escort.Item1.Unit.GetComponent<MaestroOwnedUnit>();RaycastHit g;Vector3 target=Home+q*escort.Item2;
                    if(owner&&World.GroundBelow(target+Vector3.up*8,60,out g)&&g.normal.y>.65f)owner.Place(g.point,live);
                }
        }
        /// <summary>
        /// Tries 12 directions at 30 degree steps, a full circle, widening the radius by 0.4 each
        /// try; try 3 is at 90 degrees and radius+1.2. A null result leaves the slot empty, and
        /// EnsureCourt tries again on a later call.
        /// </summary>
        UnitRef Royal(MaestroTroop k,Vector3 side,float radius)
        {
            for(int a=0;a<12;a++)
            {
                Vector3 p;if(MaestroNativeUnits.Landing(Home+Quaternion.AngleAxis(a*30,Vector3.up)*side*(radius+a*.4f),k==MaestroTroop.GiantWarDog?2:1,out p))
                    return MaestroNativeUnits.Spawn(this,k,p,Facing,false);
            }
            return null;
        }
        /// <summary>
        /// Idempotent through locked, so calling it every frame from Update adds only one override.
        /// </summary>
        void Acquire(){if(locked)return;control.Acquire(true);status.PhysicsOverrides++;locked=true;}
        /// <summary>
        /// Clamps the count at zero so it never goes negative.
        /// </summary>
        void Unlock(){if(!locked)return;locked=false;if(control)control.Release(true);if(status)status.PhysicsOverrides=Math.Max(0,status.PhysicsOverrides-1);}
        /// <summary>
        /// Reads health by reflection from the first of three fields that holds a number, and falls
        /// back to Self.Health when none does.
        /// </summary>
        float Health()
        {
            object h=R.Get(Self.Data,"healthHandler");
            foreach(object v in new object[]{R.Get(h,"currentHealth"),R.Get(h,"health"),R.Get(Self.Data,"health")})
                if(v is float||v is double||v is int)return Convert.ToSingle(v);
            return Self.Health;
        }
        /// <summary>
        /// Caps at 18500 and writes every field that currently reads non-null, so whichever field
        /// Health reads next agrees.
        /// </summary>
        void Heal(float amount)
        {
            if(amount<=0||!Live)return;object h=R.Get(Self.Data,"healthHandler");float now=Health();float next=Mathf.Min(18500f,now+amount);
            if(R.Get(h,"currentHealth")!=null)R.Set(h,"currentHealth",next);
            if(R.Get(h,"health")!=null)R.Set(h,"health",next);
            if(R.Get(Self.Data,"health")!=null)R.Set(Self.Data,"health",next);
        }
        /// <summary>
        /// Order matters. Death and out-of-battle checks come first. Battle starts only once the
        /// body is active, non-kinematic and not fully frozen. Health bookkeeping runs before
        /// Phases.Observe so the phase clock sees current health.
        /// </summary>
        void Update()
        {
            if(!initialized||stopped)return;
            try
            {
                if(!Self.Alive){Phases.Observe(false,false,false,0,Time.time);Stop();return;}
                if(!World.InBattle){if(started)Stop();else {EnsureCourt(false);MoveCourt();}return;}
                if(!started)
                {
                    if(!Self.Active||!Self.Main||Self.Main.isKinematic||Self.Main.constraints==RigidbodyConstraints.FreezeAll)return;
                    StartBattle();
                }
                Acquire();float now=Health();
                if(now<=0)
                {
                    FinishAction();return;
                }
                // loss is damage taken since the last frame. Max(0, …) ignores any rise in health.
                float loss=Mathf.Max(0,lastHP-now);if(loss>0)
                {
                    Regeneration.Damage(loss,Time.time);
                    // A single-frame drop above 950 staggers the boss for 0.30 s (0.12 s when
                    // overloaded) and ends the current scene and action.
                    if(loss>950){staggerUntil=Time.time+(Phases.Overloaded?.12f:.30f);if(Interaction)Interaction.Cancel();FinishAction();}
                }
                MaestroPhase old=Phases.Phase;Phases.Observe(true,MinisterAlive,dog!=null&&dog.Alive,now,Time.time);
                if(old!=Phases.Phase)PhaseChanged(old);
                // lastHP is read again after Heal. Comparing next frame against the pre-heal value
                // would let the heal hide new damage.
                Heal(Regeneration.Tick(now,Time.time,Time.deltaTime,Phases.Overloaded));lastHP=Health();
                Visual.Overload(Phases.Overloaded);
                // A newly set shock is shortened to at most 0.70 s remaining (0.42 s overloaded);
                // a shock set to now+2 becomes now+0.70. seenShock stores the clamped end so it is
                // not clamped again.
                if(status.ShockUntil>seenShock+.001f){seenShock=status.ShockUntil;status.ShockUntil=Time.time+Mathf.Min(status.ShockUntil-Time.time,Phases.Overloaded?.42f:.70f);seenShock=status.ShockUntil;}
                // Standing to mount gives up after 9 seconds.
                if(Phases.Phase==MaestroPhase.StandingToMount&&Time.time-mountStart>9)AbortMount();
                if(Phases.Phase==MaestroPhase.Mounting&&MaestroMountRules.FlightExpired(Time.time-mountLaunch))RetryMount("flight timeout");
                if(Disabled){if(Interaction)Interaction.Cancel();FinishAction();return;}
                if(Interaction)return;
                if(Combat.Active&&Time.time>=Combat.Deadline)FinishAction();
                // Target choice and move selection run at most once every 0.085 s.
                if(Time.time<think)return;think=Time.time+.085f;
                // Ranks enemies by squared distance plus 60 when the path is blocked. A clear
                // target at 9 units (81) beats a blocked one at 5 units (25 + 60 = 85).
                Target=World.Enemies(Self,Self.Position,10000).OrderBy(t=>(t.Position-Self.Position).sqrMagnitude+(World.ClearPath(Self,Self.Position,t.Position,t,true)?0:60)).FirstOrDefault();
                if(Target!=null)
                {
                    Vector3 d=UnitRef.Flat(Target.Position-Self.Position);if(d.sqrMagnitude>.01f)facing=d.normalized;
                }
                // Transitional phases are driven only from FixedUpdate, so no new attack may start
                // during them.
                if(Phases.Phase==MaestroPhase.StandingToMount||Phases.Phase==MaestroPhase.Mounting||Phases.Phase==MaestroPhase.Dismounting)return;
                if(Phases.Phase==MaestroPhase.Personal)
                {
                    if(seat!=null&&!seat.Valid)ReleaseSeat();
                    // While seated the only attack is the cannon, used on targets within 60 units.
                    if(Target!=null&&!Combat.Active&&Vector3.Distance(Target.Position,Self.Position)<60&&Combat.Begin(MaestroMove.Cannon,Time.time,Pace,false))
                        Attacks.Begin(MaestroMove.Cannon,Target);
                    return;
                }
                if(Phases.Phase==MaestroPhase.WarDogRider&&!Mounted)
                {
                    ReleaseSeat();if(mount)mount.Mounted=false;Phases.Set(MaestroPhase.Dismounting,Time.time);return;
                }
                if(Target==null||Combat.Active)return;
                // crowd counts enemies within 7.5 units. big and high are heuristics passed to
                // Combat.Select along with reach and grab checks.
                Motor.FindFloor();float dist=UnitRef.Flat(Target.Position-Self.Position).magnitude;int crowd=World.Enemies(Self,Self.Position,7.5f).Count();
                bool big=Target.Scale>2||Target.Health>3500||Target.WeaponDamage>350,high=Target.Position.y-Self.Position.y>Motor.Size*1.2f;
                // Contact range is 1.85 body sizes when mounted and 1.15 on foot.
                MaestroMove? move=Combat.Select(dist,crowd,big,Target.WeaponReach>7,high,Motor.Grounded,MaestroAttackSystem.CanGrab(Self,Target),Mounted,Time.time,Motor.Size*(Mounted?1.85f:1.15f));
                if(move!=null&&Combat.Begin(move.Value,Time.time,Pace,Mounted))
                    Attacks.Begin(move.Value,Target);
            }catch(Exception e)
            {
                Launcher.WarnOnce("maestro_update_"+OwnerId,"Maestro action canceled: "+e.GetBaseException().Message);
                // Any exception cancels the scene and the action. After battle start it also
                // aborts the mount; before that only the seat is released.
                if(Interaction)Interaction.Cancel();FinishAction();if(started)AbortMount();else ReleaseSeat();
            }
        }
        /// <summary>
        /// Every phase change ends the current action first, so no attack carries over between
        /// phases.
        /// </summary>
        void PhaseChanged(MaestroPhase previous)
        {
            FinishAction();
            if(Phases.Phase==MaestroPhase.StandingToMount)
            {
                MaestroSummonRegistry.CancelShips(OwnerId);
                ReleaseMountCollisions();
                mountStart=Time.time;mountAttempts=0;
                // When standing up from a valid throne seat, the lease is kept and used to lift
                // the boss; otherwise it is released with a 1.8 s delay.
                mountFromThrone=previous==MaestroPhase.Personal&&seat!=null&&seat.Valid;
                if(!mountFromThrone)ReleaseSeat(1.8f);
                if(mount)mount.PrepareForMount();
            }
            // Entering Dismounting frees the seat after 0.6 s and pushes the boss sideways by 3
            // and up by 2.
            if(Phases.Phase==MaestroPhase.Dismounting){ReleaseSeat(.6f);if(mount)mount.Mounted=false;Vector3 side=Vector3.Cross(Vector3.up,Facing);Self.AddVelocity(side*3+Vector3.up*2,5);}
            Launcher.LogInfo("MAESTRO_PHASE "+Phases.Phase+" owner="+OwnerId);
        }
        /// <summary>
        /// Physics driving per phase. Each branch ends with its own Motor.Limit value, and nothing
        /// runs unless Acquire has locked control.
        /// </summary>
        void FixedUpdate()
        {
            if(!Live||!started||!World.InBattle||!locked)return;
            try
            {
                if(Disabled){Motor.Limit(29);return;}
                Motor.EnsureAuthority();if(Interaction)return;
                MaestroPhase phase=Phases.Phase;
                if(phase==MaestroPhase.Personal)
                {
                    Motor.Stabilize(Facing,.7f,0,1,seat==null);
                    // While seated in the personal phase the feet are posed on the throne seat, or
                    // on the boss's own position if there is no throne.
                    Seated(throne!=null?throne.Seat:Self.Position,Facing);
                    if(Combat.Active&&!Attacks.Step())FinishAction();
                    Motor.Limit(18);return;
                }
                if(phase==MaestroPhase.StandingToMount||phase==MaestroPhase.Mounting)
                {
                    // Any loss of the dog, its body or its mount component, or the 9 s timeout,
                    // ends the attempt.
                    if(!mount||!mount.Body||dog==null||!dog.Alive||(phase==MaestroPhase.StandingToMount&&Time.time-mountStart>9)){AbortMount();return;}
                    Vector3 toSeat=UnitRef.Flat(mount.Seat-Self.Position);if(toSeat.sqrMagnitude>.01f)facing=toSeat.normalized;
                    if(phase==MaestroPhase.Mounting){MountFlight();Motor.Limit(20);return;}
                    Motor.Stabilize(Facing,1,0,1,seat==null);HandsDown();
                    float age=Time.time-Phases.Changed;
                    if(mountFromThrone&&seat!=null&&seat.Valid&&throne!=null&&throne.Root)
                    {
                        // A smoothstep over 0.55 s: at age .275, u = .5 and e = .5, so the seat
                        // point has risen half of .46 body sizes and moved half of .14 body sizes
                        // forward.
                        float u=Mathf.Clamp01(age/.55f),e=u*u*(3-2*u);Vector3 side=Vector3.Cross(Vector3.up,Facing);
                        seat.Follow(throne.Seat+Facing*.14f*e*Motor.Size+Vector3.up*.46f*e*Motor.Size);
                        Vector3 p=throne.Root.transform.TransformPoint(new Vector3(0,.8f,.16f));
                        Motor.Pose(Motor.FootL,p-side*.22f*Motor.Size,120);Motor.Pose(Motor.FootR,p+side*.22f*Motor.Size,120);
                        if(age<.55f)return;
                    }
                    else if(age<.45f){Motor.Gait(Facing,0,true,1);return;}
                    if(TryMountJump()){Motor.Limit(20);return;}
                    // From the throne it keeps waiting for a takeoff until 5.5 s after mountStart.
                    // After that it gives up the throne seat and walks to the dog.
                    if(mountFromThrone&&seat!=null&&seat.Valid&&Time.time-mountStart<5.5f){Motor.Limit(20);return;}
                    ReleaseSeat(1.8f);if(throne!=null)throne.ReleaseOwner(1.8f);mountFromThrone=false;
                    // Walks toward the saddle while it is farther than max(2, 0.7 × scale),
                    // otherwise stands.
                    if(toSeat.magnitude>Mathf.Max(2,Self.Scale*.7f)){Motor.Drive(Facing,8,dog);Motor.Gait(Facing,8,false,1);} else Motor.Gait(Facing,0,true,1);
                    Motor.Limit(20);return;
                }
                if(phase==MaestroPhase.Dismounting)
                {
                    // Sidesteps for 1.1 s, then remounts if the rules allow, or else returns to
                    // the personal phase with the throne destroyed.
                    Motor.Stabilize(Facing,1,0,1,true);Motor.Gait(Facing,3,true,1);Motor.Drive(Vector3.Cross(Vector3.up,Facing),3,Target);
                    if(Time.time-Phases.Changed>1.1f)
                    {
                        if(mount&&mount.Body&&MaestroMountRules.CanRemount(dog!=null&&dog.Alive,remounts))
                        {remounts++;mountStart=Time.time;mountAttempts=0;mountFromThrone=false;mount.PrepareForMount();Phases.Set(MaestroPhase.StandingToMount,Time.time);
                            Launcher.LogInfo("MAESTRO_REMOUNT owner="+OwnerId+", remount="+remounts);}
                        else {Phases.PersonalAt(Time.time);if(throne!=null){throne.Destroy();throne=null;}}
                    }
                    Motor.Limit(22);return;
                }
                // The riding and on-foot branch. elapsedSeat measures time since the last landing
                // on the saddle.
                bool rider=Mounted;float elapsedSeat=Time.time-landedAt;
                Vector3 body=rider?Facing:SwingTwist.Apply(Self,Facing);if(!rider)SwingTwist.Drive(Self,Facing,140);
                // Lift is 70 while riding during any non-cannon attack. Right after landing it
                // decays from 38 to 0 over 0.45 s; at 0.225 s it is 19.
                float lift=rider&&Combat.Active&&Combat.Move!=MaestroMove.Cannon?70:(rider&&elapsedSeat<.45f?38*(1-elapsedSeat/.45f):0);
                Motor.Stabilize(body,Attacks.Crouch,lift,1,!rider&&!Attacks.InFlight);
                if(rider)
                {
                    // While lifting, the seat target shifts forward 0.25 and down 0.22 body sizes
                    // from the saddle.
                    seat.Follow(mount.Seat+(lift>0?Facing*.25f*Motor.Size-Vector3.up*.22f*Motor.Size:Vector3.zero));
                    Seated(mount.Seat,mount.Body.rotation*Vector3.forward);
                }
                else if(!Attacks.InFlight)
                {
                    // Walks at 7.2 × Pace only while the target is beyond 0.96 body sizes, and
                    // stands still during a ground smash.
                    bool far=(Target!=null&&Target.Alive?UnitRef.Flat(Target.Position-Self.Position).magnitude:0)>Motor.Size*.96f;
                    float speed=far?7.2f*Pace:0;if(Combat.Active&&Combat.Move==MaestroMove.GroundSmash)speed=0;
                    if(speed>0)Motor.Drive(Facing,speed,Target);
                    Motor.Gait(Facing,speed,false,Attacks.Crouch);
                }
                if(Combat.Active)
                {
                    if(!Attacks.Step())FinishAction();
                }
                else HandsDown();
                Motor.Limit(29);
            }catch(Exception e)
            {
                Launcher.WarnOnce("maestro_fixed_"+OwnerId,"Maestro physical action canceled: "+e.GetBaseException().Message);
                FinishAction();AbortMount();
            }
        }
        /// <summary>
        /// Returns false and stays standing unless the takeoff rules, the launch solution and all 8
        /// sampled arc segments (p0 + v·u + ½·g·u²) pass ClearPath, which is also given the dog.
        /// </summary>
        bool TryMountJump()
        {
            if(!MaestroMountRules.CanTakeOff(mountFromThrone&&seat!=null&&seat.Valid,Motor.Grounded,Time.time-Phases.Changed))return false;
            Vector3 p0=Self.Position,delta=mount.Seat-p0;float vx,vy,vz,time;
            if(!MaestroMountRules.Launch(delta.x,delta.y,delta.z,Self.Scale,Physics.gravity.y,out vx,out vy,out vz,out time))return false;
            Vector3 v=new Vector3(vx,vy,vz),prev=p0;
            for(int a=1;a<=8;a++)
            {
                float u=time*a/8;Vector3 pos=p0+v*u+Vector3.up*(.5f*Physics.gravity.y*u*u);
                if(!World.ClearPath(Self,prev,pos,dog,true))return false;prev=pos;
            }
            // The seat and throne owner are released only after the flight time plus a margin. The
            // collision lease covers the boss and the dog during the jump.
            ReleaseSeat(time+.3f);if(throne!=null)throne.ReleaseOwner(time+.6f);mountFromThrone=false;mountCollisions=new HulkCollisionLease(Self,dog);mountLaunch=Time.time;mountDuration=time;mountAttempts++;
            mountLastRider=p0;mountLastSeat=mount.Seat;mountP0=p0;mountV0=v;mountS0=mount.Seat;
            Phases.Set(MaestroPhase.Mounting,Time.time);
            // Drag is zeroed and saved so the ballistic velocity is not damped;
            // ReleaseMountCollisions restores it.
            foreach(Rigidbody b in Self.Bodies)if(b&&!b.isKinematic){mountDrag[b]=b.drag;b.drag=0;b.useGravity=true;b.velocity=v;}
            Launcher.LogInfo("MAESTRO_MOUNT_JUMP owner="+OwnerId+", attempt="+mountAttempts+", flight="+time+", from="+p0+", saddle="+mountLastSeat+", velocity="+v);
            return true;
        }
        /// <summary>
        /// Each physics step steers toward the reference arc, adjusted for how far the saddle has
        /// moved since launch and for the saddle's point velocity. The hands reach for the saddle
        /// only while falling.
        /// </summary>
        void MountFlight()
        {
            float age=Time.time-mountLaunch;if(MaestroMountRules.FlightExpired(age)){RetryMount("flight timeout");return;}
            Motor.Stabilize(Facing,.82f,8,1,false);
            Vector3 side=Vector3.Cross(Vector3.up,Facing),live=mount.Seat;
            Motor.Pose(Motor.FootL,Self.Position-side*.23f*Motor.Size+Facing*.23f*Motor.Size-Vector3.up*.6f*Motor.Size,100);
            Motor.Pose(Motor.FootR,Self.Position+side*.23f*Motor.Size+Facing*.23f*Motor.Size-Vector3.up*.6f*Motor.Size,100);
            if(Self.Main.velocity.y<0)
            {
                Motor.Pose(Motor.Left,live+Facing*.35f*Motor.Size-side*.32f*Motor.Size,110);
                Motor.Pose(Motor.Right,live+Facing*.35f*Motor.Size+side*.32f*Motor.Size,110);
            }
            else HandsDown();
            Vector3 motion=live-mountS0,saddle=mount.Body.GetPointVelocity(live);
            float rx,ry,rz,tx,ty,tz;
            MaestroMountRules.Reference(age,mountDuration,Physics.gravity.y,mountP0.x,mountP0.y,mountP0.z,mountV0.x,mountV0.y,mountV0.z,motion.x,motion.y,motion.z,saddle.x,saddle.y,saddle.z,out rx,out ry,out rz,out tx,out ty,out tz);
            Vector3 position=new Vector3(rx,ry,rz)-Self.Position,targetVelocity=new Vector3(tx,ty,tz)-Self.Main.velocity;
            float fx,fy,fz;MaestroMountRules.Steer(position.x,position.y,position.z,targetVelocity.x,targetVelocity.y,targetVelocity.z,out fx,out fy,out fz);
            Vector3 force=new Vector3(fx,fy,fz);
            foreach(Rigidbody b in Self.Bodies)if(b&&!b.isKinematic)b.AddForce(force,ForceMode.Acceleration);
            float relativeVY=Self.Main.velocity.y-mount.Body.velocity.y;
            Quaternion q=Quaternion.Inverse(mount.Body.rotation);
            // Rider offsets from the saddle in the dog's local frame, for the previous and current
            // step, let CrossedSaddle detect a pass between two steps.
            Vector3 previous=q*(mountLastRider-mountLastSeat),current=q*(Self.Position-live);
            mountLastRider=Self.Position;mountLastSeat=live;
            // Landing needs either Capture or CrossedSaddle; if both fail the flight continues.
            if(!MaestroMountRules.Capture(current.x,current.y,current.z,relativeVY,Self.Scale,age,mountDuration)&&
               !MaestroMountRules.CrossedSaddle(previous.x,previous.y,previous.z,current.x,current.y,current.z,relativeVY,Self.Scale,age))return;
            ReleaseMountCollisions();
            seat=new MaestroSeatLease(Self,mount.Body,live,dog.Unit.GetComponentsInChildren<Collider>(),true);
            mount.BeginRide();
            // Impact is the downward speed relative to the dog, clamped to 0–7. The impulse is the
            // smaller of 0.12 × HulkCombat.Mass × impact and 2.2 × the dog's mass.
            float impact=Mathf.Clamp(-relativeVY,0,7);
            if(impact>.1f)mount.Body.AddForce(Vector3.down*Mathf.Min(HulkCombat.Mass(Self)*.12f*impact,mount.Body.mass*2.2f),ForceMode.Impulse);
            MaestroEffects.Impact(live-Vector3.up*.3f*mount.Size,1.1f,false);
            landedAt=Time.time;
            Combat.MountedAt(Time.time);
            Phases.Set(MaestroPhase.WarDogRider,Time.time);
            Launcher.LogInfo("MAESTRO_PHYSICAL_MOUNT owner="+OwnerId+", flight="+age.ToString("F2")+"/"+mountDuration.ToString("F2")+", offset="+current+", relVy="+relativeVY.ToString("F2")+", remounts="+remounts);
        }
        /// <summary>
        /// Undoes the jump's leases and drag first, then returns to standing if CanRetry allows, or
        /// else aborts.
        /// </summary>
        void RetryMount(string reason)
        {
            ReleaseMountCollisions();ReleaseSeat();mountFromThrone=false;
            if(mount&&mount.Body&&dog!=null&&dog.Alive&&MaestroMountRules.CanRetry(mountAttempts,Time.time-mountStart))
            {
                mount.PrepareForMount();Phases.Set(MaestroPhase.StandingToMount,Time.time);
                Launcher.LogInfo("MAESTRO_MOUNT_RETRY owner="+OwnerId+", reason="+reason);return;
            }
            Launcher.LogInfo("MAESTRO_MOUNT_ABORT owner="+OwnerId+", reason="+reason);AbortMount();
        }
        /// <summary>
        /// The collision lease is released once and nulled, so calling this again does nothing.
        /// </summary>
        void ReleaseMountCollisions()
        {
            if(mountCollisions!=null)mountCollisions.Release();mountCollisions=null;
            foreach(var pair in mountDrag)if(pair.Key)pair.Key.drag=pair.Value;
            mountDrag.Clear();
        }
        /// <summary>
        /// Also releases the throne owner after 3 s. A dead boss stays in the Dead phase.
        /// </summary>
        void AbortMount()
        {
            ReleaseMountCollisions();ReleaseSeat();if(throne!=null)throne.ReleaseOwner(3);mountFromThrone=false;if(mount)mount.Mounted=false;
            if(Phases.Phase!=MaestroPhase.Dead)Phases.PersonalAt(Time.time);
        }
        /// <summary>
        /// Feet spread is 0.8 dog sizes when riding and 0.3 body sizes on the throne. Hands are
        /// posed only when no attack controls them.
        /// </summary>
        void Seated(Vector3 seatPoint,Vector3 forward)
        {
            Vector3 side=Vector3.Cross(Vector3.up,forward);float b=Motor.Size;bool rider=Mounted;
            float spread=rider?mount.Size*.8f:.3f*b;Vector3 p=seatPoint+forward*(rider?.16f:.72f)*b-Vector3.up*(rider?.55f:.5f)*b;
            Motor.Pose(Motor.FootL,p-side*spread,100);Motor.Pose(Motor.FootR,p+side*spread,100);
            if(!Combat.Active)HandsDown();
        }
        /// <summary>
        /// Rests the hands at the torso sides, 0.46 body sizes out, slightly forward and down,
        /// using the boss position when there is no torso.
        /// </summary>
        void HandsDown()
        {
            Vector3 t=Motor.Torso?Motor.Torso.position:Self.Position,side=Vector3.Cross(Vector3.up,Facing);
            Motor.Pose(Motor.Left,t-side*.46f*Motor.Size+Facing*.13f*Motor.Size-Vector3.up*.15f*Motor.Size,90);
            Motor.Pose(Motor.Right,t+side*.46f*Motor.Size+Facing*.13f*Motor.Size-Vector3.up*.15f*Motor.Size,90);
        }
        /// <summary>
        /// Each physical hit adds 0.018 rage, capped at 1, and passes the contact to a running
        /// heavy scene.
        /// </summary>
        internal void NotifyPhysicalHit(UnitRef victim)
        {
            Regeneration.Rage=Mathf.Min(1,Regeneration.Rage+.018f);
            MaestroHeavyScene heavy=Interaction as MaestroHeavyScene;if(heavy)heavy.PhysicalContact(victim);
        }
        /// <summary>
        /// Outside entry point for an exchange: only a DoubleFist, and only when Available and
        /// Combat.Begin both agree. The boss turns to face the other unit first.
        /// </summary>
        internal bool BeginExchange(UnitRef other)
        {
            if(!Available)return false;
            Target=other;
            Vector3 live=UnitRef.Flat(other.Position-Self.Position);if(live.sqrMagnitude>.01f)facing=live.normalized;
            if(!Combat.Begin(MaestroMove.DoubleFist,Time.time,Pace,false))return false;
            Attacks.Begin(MaestroMove.DoubleFist,other);return true;
        }
        /// <summary>
        /// Stops the attack before ending the combat clock so the clock records the end after the
        /// attack has stopped.
        /// </summary>
        internal void FinishAction(){if(Attacks!=null)Attacks.Stop();Combat.End(Time.time);}
        /// <summary>
        /// Always nulls seat; any delay is left to the lease.
        /// </summary>
        void ReleaseSeat(float delay=0){if(seat!=null)seat.Release(delay);seat=null;}
        /// <summary>
        /// Idempotent through stopped. Cancels every owner-bound effect, destroys the throne,
        /// removes the physics override and disposes the motor.
        /// </summary>
        internal void Stop()
        {
            if(stopped)return;stopped=true;MaestroThroneGuard.Unbind(this);if(Interaction)Interaction.Cancel();ReleaseMountCollisions();ReleaseSeat();MaestroSeatCollisionRestore.CancelOwner(OwnerId);if(mount)mount.Mounted=false;
            if(Attacks!=null)Attacks.Dispose();
            MaestroProjectile.CancelOwner(OwnerId);
            MaestroSummonRegistry.CancelOwner(OwnerId);
            MaestroGravityField.CancelOwner(OwnerId);
            MaestroThrownBody.CancelOwner(OwnerId);
            if(throne!=null)throne.Destroy();throne=null;
            Unlock();if(Motor!=null)Motor.Dispose(false);if(Visual)Visual.Gun(false);
        }
        /// <summary>
        /// Disabling or destroying the component stops it, but only after Initialize has run.
        /// </summary>
        void OnDisable(){if(initialized)Stop();}void OnDestroy(){if(initialized)Stop();}
    }
}
