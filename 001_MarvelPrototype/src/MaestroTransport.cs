/*
 * Summons transport ships that land beside the controller's home and unload reserved troops, and
 * drives those troops and the minister in battle. MaestroTransport.Call claims a ship slot from
 * the owner's budget, finds a landing point and reserves up to three troops. The ship then flies
 * through a fixed stage sequence and unloads one troop per half second. Cancel hands back every
 * slot and reservation the ship still holds. MaestroSupportAI picks a move on a throttled think
 * timer in Update and carries it out in FixedUpdate; the two share the move, start and deadline
 * fields that Begin writes.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MarvelPrototype
{
    public sealed class MaestroTransport : MonoBehaviour
    {
        internal int OwnerId; MaestroController owner; Vector3 landing, facing; GameObject ramp;
        /// <summary>
        /// stage runs 0 descend to hover, 1 settle onto landing, 2 lower ramp, 3 unload, 4 fly off;
        /// end is a hard 22-second lifetime.
        /// </summary>
        float end, stageStart, next; int stage, deployed; bool done; Rigidbody body;
        readonly List<MaestroTroop> payload = new List<MaestroTroop>();
        /// <summary>
        /// On every failure path the ship slot is handed back, either directly or through Cancel,
        /// and at most eight ships may exist at once.
        /// </summary>
        internal static bool Call(MaestroController o)
        {
            if (!o || !o.Live || !o.MinisterAlive || MaestroSummonRegistry.Ships.Count>=8 || !o.Budget.Ship()) return false;
            Vector3 l=Vector3.zero; bool found=false; Vector3 side=Vector3.Cross(Vector3.up,o.Facing);
            // Tries 20 points, alternating sides and widening outward: i=0 gives forward 8, side
            // +7; i=1 gives forward 11, side -7.6; i=3 gives forward 8, side -8.8.
            for(int i=0;i<20;i++) if(MaestroNativeUnits.Landing(o.Home+o.Facing*(8+i%3*3f)+side*((i%2==0?1:-1)*(7+i*.6f)),3.8f,out l)){found=true;break;}
            if(!found){o.Budget.ReleaseShip();return false;}
            GameObject g=MaestroAssets.Part("Transport",null,1.4f); g.SetActive(false); var t=g.AddComponent<MaestroTransport>(); t.owner=o;t.OwnerId=o.OwnerId;t.facing=o.Facing;t.landing=l+Vector3.up*1.3f;t.end=Time.time+22;t.stageStart=Time.time;
            // Kinematic, so MovePosition in FixedUpdate moves it without gravity or collision
            // forces.
            t.body=g.AddComponent<Rigidbody>();t.body.isKinematic=true;t.body.useGravity=false;t.body.mass=1000; g.AddComponent<MaestroEnvironment>().OwnerId=o.OwnerId;
            // A ship carries up to three gravity police; only those that could be reserved are
            // carried.
            for(int i=0;i<3;i++){MaestroTroop k=MaestroTroop.GravityPolice; if(MaestroNativeUnits.Reserve(o,k))t.payload.Add(k);}
            // Cancel here also releases the ship slot and destroys the object.
            if(t.payload.Count==0){t.Cancel();return false;}
            // The ship starts 30 units behind the landing point and 22 units up, with the ramp
            // raised at 80 degrees, and is only activated once fully set up.
            g.transform.position=t.landing-o.Facing*30+Vector3.up*22;g.transform.rotation=Quaternion.LookRotation(o.Facing);t.ramp=MaestroAssets.Part("Ramp",g.transform,1.4f);t.ramp.transform.localPosition=new Vector3(0,-.55f,-1.55f);t.ramp.transform.localRotation=Quaternion.Euler(80,0,0);MaestroSummonRegistry.Ships.Add(t);g.SetActive(true);return true;
        }
        /// <summary>
        /// In stage 3, each half second places the next troop behind the ramp, staggered left and
        /// right, and spawns it. If no ground is found there, its reservation is returned instead.
        /// Once all troops are handled the ship moves to stage 4.
        /// </summary>
        void FixedUpdate()
        {
            // Losing the battle, the owner, the minister or the lifetime all cancel the ship.
            if(done)return;if(!World.InBattle||!owner||!owner.Live||!owner.MinisterAlive||Time.time>=end){Cancel();return;}
            // Stage 0 flies to 6 above landing at 14/s, stage 1 sinks at 4.5/s, stages 2–3 hold
            // still, stage 4 leaves 32 ahead and 22 up at 16/s.
            Vector3 want=stage==0?landing+Vector3.up*6:stage<4?landing:landing+facing*32+Vector3.up*22; float s=stage==0?14:stage==1?4.5f:stage==4?16:0;
            body.MovePosition(Vector3.MoveTowards(body.position,want,s*Time.fixedDeltaTime));
            // Returning right after a stage change starts the new stage on the next physics step.
            if(stage==0&&Vector3.Distance(body.position,want)<.15f){stage=1;stageStart=Time.time;return;}
            if(stage==1&&Vector3.Distance(body.position,want)<.06f){stage=2;stageStart=Time.time;return;}
            // The ramp swings from 80 to -20 degrees over one second, so at 0.5 s it sits at 30.
            if(stage==2){ramp.transform.localRotation=Quaternion.Euler(Mathf.Lerp(80,-20,Mathf.Clamp01(Time.time-stageStart)),0,0);if(Time.time-stageStart>=1){stage=3;next=Time.time;return;}}
            else if(stage==3&&Time.time>=next){next=Time.time+.5f; if(deployed>=payload.Count){stage=4;stageStart=Time.time;return;} MaestroTroop k=payload[deployed]; Vector3 side=Vector3.Cross(Vector3.up,facing);Vector3 p;if(MaestroNativeUnits.Landing(landing-Vector3.up*1.3f-facing*(4.6f+deployed*.9f)+side*(deployed%2==0?.65f:-.65f),.48f,out p))MaestroNativeUnits.Spawn(owner,k,p,facing,true);else MaestroNativeUnits.Unreserve(owner,k);deployed++;return;}
            else if(stage==4&&Time.time-stageStart>2.7f)Cancel();
        }
        /// <summary>
        /// The done flag makes repeat calls from OnDisable and OnDestroy harmless, so reservations
        /// and the ship slot are released once.
        /// </summary>
        internal void Cancel()
        {
            if(done)return;done=true;for(int i=deployed;i<payload.Count;i++)MaestroNativeUnits.Unreserve(owner,payload[i]);deployed=payload.Count;MaestroSummonRegistry.Ships.Remove(this);if(owner!=null)owner.Budget.ReleaseShip();Destroy(gameObject);
        }
        void OnDisable(){Cancel();}void OnDestroy(){Cancel();}
    }

    public sealed class MaestroSupportAI:MonoBehaviour
    {
        internal UnitRef Self,Target; MaestroController owner; MaestroTroop kind; HulkMotor motor; GameObject weapon; WebStatus status; SpiderAbilityControl control;
        /// <summary>
        /// Move codes: 1 melee, 2 burst, 3 short spread, 4 wave, 5 single shot, 6 gravity shot; the
        /// *Ready fields are cooldown end times.
        /// </summary>
        Vector3 facing,previous; float think,shotReady,burstReady,waveReady,shortReady,meleeReady,reinforce,start,deadline; int move,gravity; bool stopped,acquired,fired;
        /// <summary>
        /// Unit ids already struck in the current move, cleared by Begin so one swing hits each
        /// unit once.
        /// </summary>
        readonly HashSet<int> hits=new HashSet<int>();
        NativeEquipmentPose grip=new NativeEquipmentPose();
        internal void Build(MaestroController o,UnitRef u,MaestroTroop k)
        {
            owner=o;Self=u;kind=k;motor=new HulkMotor(u);WobblerWardrobe.Capture(u).Use(k==MaestroTroop.Minister?WobblerForm.Minister:WobblerForm.GravityPolice,1);weapon=MaestroAssets.Part(k==MaestroTroop.Minister?"MinisterStaff":"GravityGun",null,1);facing=u.Forward;status=WebStatus.For(u);control=SpiderAbilityControl.For(u);reinforce=Time.time+.7f;previous=motor.Hand(false);HoldWeapon();
        }
        /// <summary>
        /// One physics override is tolerated after Activate because Activate added it itself.
        /// </summary>
        bool Disabled{get{return Self==null||!Self.Active||!Self.Main||Self.Main.isKinematic||status.Held||status.Shock||status.PhysicsOverrides>(acquired?1:0);}}
        /// <summary>
        /// The increment here is paired with the clamped decrement in Stop.
        /// </summary>
        internal void Activate(){if(stopped||acquired||Self==null||!Self.Alive||!World.InBattle)return;motor.CaptureCombatState();motor.Begin();control.Acquire(true);status.PhysicsOverrides++;acquired=true;reinforce=Time.time+.7f;}
        void Update()
        {
            if(stopped||Self==null)return;
            try{
                // Before the battle starts the unit idles; if the battle ends after it started,
                // the AI stops for good.
                if(!Self.Alive||!owner||!owner.Live){Stop();return;}if(!World.InBattle){if(owner.BattleStarted)Stop();return;}if(!owner.BattleStarted)return;
                if(Disabled){move=0;return;}Activate();
                // The minister tries a transport every 18 s; Wave only counts successful calls,
                // while the timer resets either way.
                if(kind==MaestroTroop.Minister&&Time.time>=reinforce){reinforce=Time.time+18;if(MaestroTransport.Call(owner))owner.Wave++;}
                // Rethinks every 0.12 s. Targets score squared distance plus 40 if blocked: a
                // blocked enemy at 5 scores 65, losing to a clear one at 7 (49) but beating a
                // clear one at 9 (81). A running move is not replaced before its deadline.
                if(Time.time<think)return;think=Time.time+.12f;Target=World.Enemies(Self,Self.Position,10000).OrderBy(t=>(t.Position-Self.Position).sqrMagnitude+(World.ClearPath(Self,Self.Position,t.Position,t,true)?0:40)).FirstOrDefault();if(Target==null)return;Vector3 d=UnitRef.Flat(Target.Position-Self.Position);if(d.sqrMagnitude>.01f)facing=d.normalized;if(move!=0&&Time.time<deadline)return;move=0;int nearby=World.Enemies(Self,Self.Position,6).Count();float range=d.magnitude;
                if(kind==MaestroTroop.Minister){
                    // Minister priority: melee under 2.7, wave if three or more enemies are within
                    // 6, short spread under 7, burst if two or more enemies are within 5 of the
                    // target, else a single shot.
                    if(range<2.7f&&Time.time>=meleeReady){Begin(1,.9f);meleeReady=Time.time+1.2f;}
                    else if(nearby>=3&&Time.time>=waveReady){Begin(4,1.2f);waveReady=Time.time+8;}
                    else if(range<7&&Time.time>=shortReady){Begin(3,1.1f);shortReady=Time.time+6.5f;}
                    else if(Time.time>=burstReady&&World.Enemies(Self,Target.Position,5).Count()>=2){Begin(2,1.3f);burstReady=Time.time+5.5f;}
                    else if(Time.time>=shotReady){Begin(5,.72f);shotReady=Time.time+1.1f;}
                }else{
                    // Gravity police only melee under 2 or fire a gravity shot every 3.8 s.
                    if(range<2&&Time.time>=meleeReady){Begin(1,.85f);meleeReady=Time.time+1.25f;}else if(Time.time>=shotReady){Begin(6,.85f);shotReady=Time.time+3.8f;}
                }
            }catch(System.Exception error){Launcher.WarnOnce("maestro_support_"+Self.Id,"Maestro support action canceled: "+error.GetBaseException().Message);move=0;}
        }
        /// <summary>
        /// Seeding previous with the current hand stops the first melee sweep from spanning a stale
        /// position.
        /// </summary>
        void Begin(int m,float duration){move=m;start=Time.time;deadline=Time.time+duration;fired=false;hits.Clear();previous=motor.Hand(false);}
        void FixedUpdate()
        {
            // Nothing runs until Activate has acquired control.
            if(stopped||!World.InBattle||!owner||!owner.BattleStarted||Disabled||!acquired)return;
            try{
                motor.EnsureAuthority();
                motor.Stabilize(facing,1,move==1?10:0,1,true);
                float distance=Target!=null&&Target.Alive?UnitRef.Flat(Target.Position-Self.Position).magnitude:0;
                // Closes in at 6 beyond 13 (minister) or 11, strafes at 3 inside 3 unless
                // meleeing, otherwise stands. Id parity picks the strafe side.
                float speed=distance>(kind==MaestroTroop.Minister?13:11)?6:distance<3&&move!=1?3:0;
                Vector3 direction=distance<3&&move!=1?Vector3.Cross(Vector3.up,facing)*(Self.Id%2==0?1:-1):facing;
                if(speed>0)motor.Drive(direction,speed,Target);
                motor.Gait(facing,speed,false,1);Vector3 body=motor.Torso!=null?motor.Torso.position:Self.Position;float t=Time.time-start;Vector3 aim=Target!=null&&Target.Alive?(Target.Torso!=null?Target.Torso.position:Target.Position):body+facing*20;
                // Outside melee, a ranged move fires once, 0.28 s after it begins, while the
                // target lives.
                motor.Pose(motor.Left,body-Vector3.Cross(Vector3.up,facing)*.4f*Self.Scale+facing*.15f*Self.Scale,90);
                // Melee winds up behind the body for 0.22 s, then strikes at aim. Between 0.22 and
                // 0.64 s, with the hand faster than 1.8 units/s, an overlap at the hand plus a
                // sweep from previous catches contacts between steps.
                if(move==1&&Time.time<deadline){Vector3 hand=motor.Hand(false);Vector3 point=t<.22f?body-facing*.32f*Self.Scale+Vector3.up*.24f*Self.Scale:aim;motor.Pose(motor.Right,point,t<.22f?120:230);Vector3 movement=hand-previous;
                    if(t>.22f&&t<.64f&&movement.magnitude/Time.fixedDeltaTime>1.8f){foreach(Collider c in Physics.OverlapSphere(hand,.24f*Self.Scale,-1,QueryTriggerInteraction.Ignore))Hit(c,hand);if(movement.sqrMagnitude>1e-5f)foreach(RaycastHit h in Physics.SphereCastAll(previous,.21f*Self.Scale,movement.normalized,movement.magnitude,-1,QueryTriggerInteraction.Ignore))Hit(h.collider,h.point);}previous=hand;
                }else{motor.Pose(motor.Right,body+facing*.62f*Self.Scale+Vector3.Cross(Vector3.up,facing)*.32f*Self.Scale,120);if(move!=0&&!fired&&t>=.28f&&Time.time<deadline&&Target!=null&&Target.Alive){fired=true;Fire(aim);}}
                grip.Held(weapon.transform,Self,false,Quaternion.LookRotation((aim-motor.Hand(false)).normalized),Self.Scale,Vector3.zero,NativeEquipmentPose.Aiming(Self));motor.Limit(20);
            }catch(System.Exception error){Launcher.WarnOnce("maestro_support_physics_"+Self.Id,"Maestro support physics action canceled: "+error.GetBaseException().Message);move=0;}
        }
        /// <summary>
        /// Skips dead, allied, related, already-hit or obstructed units before knocking back, with
        /// stronger force for the minister.
        /// </summary>
        void Hit(Collider c,Vector3 point){UnitRef u=World.Get(c);if(u==null||!u.Alive||u.Team==Self.Team||MaestroOwnership.Related(Self,u)||!hits.Add(u.Id)||!World.ClearPath(Self,motor.Hand(false),point,u,true))return;HulkCombat.Knock(u,Self,facing,5,kind==MaestroTroop.Minister?120:60,.55f);MaestroEffects.Impact(point,.5f,false);}
        void Fire(Vector3 aim)
        {
            // Shots leave from the staff tip or the gun muzzle.
            Vector3 origin=kind==MaestroTroop.Minister?weapon.transform.TransformPoint(new Vector3(0,1.12f,0)):weapon.transform.TransformPoint(new Vector3(0,.11f,.56f));
            // gravity++%3 cycles the gravity shot variant through 0, 1, 2.
            if(move==6){MaestroProjectile.Shoot(Self,owner.OwnerId,MaestroProjectileKind.Gravity,origin,aim,38,gravity++%3);return;}
            // Fans are centered on the aim: 3 shots at spread 4 give -4, 0, 4 degrees; 7 at 12
            // give -36 to 36.
            int count=move==2?3:move==3?4:move==4?7:1;float spread=move==4?12:move==3?8:4;Vector3 toward=(aim-origin).normalized;
            // Short and wave shots aim at points only 8 or 12 ahead, with slower speeds than the
            // 50-unit, speed-40 burst and single shots.
            for(int i=0;i<count;i++){Vector3 d=Quaternion.AngleAxis((i-(count-1)*.5f)*spread,Vector3.up)*toward;MaestroProjectile.Shoot(Self,owner.OwnerId,MaestroProjectileKind.Fire,origin,origin+d*(move==3?8:move==4?12:50),move==3?26:move==4?30:40,0);} 
        }
        /// <summary>
        /// Idempotent, and releases control only if it was acquired.
        /// </summary>
        internal void Stop(){if(stopped)return;stopped=true;if(acquired){if(control)control.Release(true);if(status)status.PhysicsOverrides=System.Math.Max(0,status.PhysicsOverrides-1);acquired=false;}if(motor!=null)motor.Dispose(false);if(weapon)Destroy(weapon);}
        void HoldWeapon(){if(weapon&&Self!=null&&Self.Unit)grip.Held(weapon.transform,Self,false,Quaternion.LookRotation(facing.sqrMagnitude>.01f?facing:Vector3.forward),Self.Scale,Vector3.zero,false);}
        /// <summary>
        /// Before the battle starts the weapon is re-posed in hand every frame.
        /// </summary>
        void LateUpdate(){if(!stopped&&owner&&!owner.BattleStarted)HoldWeapon();}
        void OnDisable(){Stop();}void OnDestroy(){Stop();}
    }
}
