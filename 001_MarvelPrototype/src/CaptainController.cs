/*
 * Runs one unit's physics-driven combat behaviour. Update picks the nearest enemy at most once
 * every 0.07 seconds and starts one timed action through Enter. In priority order the actions are
 * a block or dodge, shield recovery, bash, charge, throw, cover or pistol fire, and melee.
 * FixedUpdate then applies forces for whichever clock state is active. Finish releases control and
 * clears per-action fields when an action expires, completes or is interrupted. While the Mjolnir
 * mode is active or rig recovery is set, both loops hand off or stop.
 */
using System.Linq;
using UnityEngine;

namespace MarvelPrototype
{
    public sealed class CaptainController:MonoBehaviour
    {
        internal UnitRef Self,Target; internal CaptainShieldSystem Shield;internal CaptainVisual Visual;
        internal readonly CaptainActionClock Clock=new CaptainActionClock();
        private readonly CaptainCombatAwareness awareness=new CaptainCombatAwareness();
        private readonly CaptainBurstClock burst=new CaptainBurstClock();
        private SpiderAbilityControl control;private bool locked;
        internal bool Interacting;
        internal CaptainMjolnirMode MjolnirMode;internal ThorRigRecovery RigRecovery;
        /// <summary>
        /// Timestamps in Time.time seconds. Each action may start only once Time.time reaches its
        /// value, and starting the action pushes the value forward by that action's cooldown.
        /// </summary>
        private float think,nextThrow,nextCharge,nextBash,nextReaction,nextDodge,nextMelee;
        /// <summary>
        /// travel is the direction locked in when a dodge or charge starts. cover and peek are the
        /// hiding and shooting points found by FindCover. actionAt marks when the current state was
        /// entered, and later phase timings are measured from it.
        /// </summary>
        private Vector3 travel,cover,peek;private bool covering;private float coverUntil,meleeAt,actionAt,releaseAt;private int meleeStyle;
        private Rigidbody striking;private UnitRef meleeTarget,pendingThrow;private bool meleeHit,throwReleased;
        private SpiderCollisionRelay relay;
        /// <summary>
        /// Falls back to the unit's own forward vector when there is no live target, so callers
        /// always get a usable horizontal direction.
        /// </summary>
        internal Vector3 Facing {get {return Target==null||!Target.Alive?Self.Forward:UnitRef.Flat(Target.Position-Self.Position).normalized;}}
        internal bool Free {get {return !RigRecovery&&Clock.State==CaptainState.Idle&&Self.Alive&&Self.Active;}}
        internal void Initialize(UnitRef unit,CaptainVisual visual){
            // Fields are set before the shield system is added, because the shield's Initialize
            // receives this controller.
            Self=unit;Visual=visual;control=SpiderAbilityControl.For(unit);WebStatus.For(unit);
            Shield=gameObject.AddComponent<CaptainShieldSystem>();Shield.Initialize(this,visual);
            var weapons=R.Get(unit.Data,"weaponHandler");var weaponType=R.Type("CollisionWeapon");
            foreach(var name in new[]{"rightWeapon","leftWeapon"}){
                var weapon=R.Get(weapons,name) as Component;
                // For each right and left weapon found, this sets internalCooldown to 0.55 and
                // gives every CollisionWeapon child 65 damage and 12 impact force.
                if(weapon){R.Set(weapon,"internalCooldown",0.55f);if(weaponType!=null)foreach(var child in weapon.GetComponentsInChildren(weaponType,true)){R.Set(child,"damage",65f);R.Set(child,"onImpactForce",12f);}}
            }
            // Staggers the first uses: bash becomes available after 0.8 seconds, throw after 1.8,
            // and charge after 3.
            nextThrow=Time.time+1.8f;nextCharge=Time.time+3f;nextBash=Time.time+0.8f;
        }
        /// <summary>
        /// Returns false without side effects if the clock refuses the state. Otherwise it records
        /// the start time, takes ability control and sets locked, so that Finish releases control
        /// exactly once.
        /// </summary>
        internal bool Enter(CaptainState state,float seconds){if(!Clock.Enter(state,Time.time,seconds))return false;actionAt=Time.time;control.Acquire(true);locked=true;return true;}
        internal void Finish(){if(locked&&control)control.Release(true);locked=false;Clock.Finish();
            if(Shield)Shield.CancelMelee();if(Visual)Visual.DrawPistol(false);
            // Hit is cleared before the relay is destroyed so the melee closure can no longer
            // fire. The throw and melee targets are reset so the next action starts clean.
            if(relay){relay.Hit=null;Destroy(relay);}relay=null;striking=null;meleeTarget=pendingThrow=null;throwReleased=false;}
        private void Update(){
            if(RigRecovery)return;
            if(MjolnirMode&&MjolnirMode.Active){MjolnirMode.Tick();return;}
            if(Self==null||!Self.Alive||!World.InBattle){Finish();return;}
            // An expired action is finished here but the tick continues, so a new action can be
            // chosen in the same frame.
            if(Clock.Expired(Time.time))Finish();
            if(!Self.Active||R.Get<bool>(Self.API,"IsRemotelyControlled")){Finish();return;}
            // Shock, being held or blindness cancel the current action and skip decision making
            // entirely.
            var status=GetComponent<WebStatus>();if(status){if(status.Shock||status.Held||status.Blind){Finish();return;}}
            if(Time.time<think)return;think=Time.time+0.07f;
            // Targets the nearest enemy within 60 units, compared by squared distance to avoid
            // square roots.
            Target=World.Enemies(Self,Self.Position,60f).OrderBy(u=>(u.Position-Self.Position).sqrMagnitude).FirstOrDefault();if(Target==null)return;
            if(Interacting)return;
            // A throw ends only after the shield has left the arm and come back. Without the
            // throwReleased check, it would end at once because the shield is still on the arm
            // before release.
            if(Clock.State==CaptainState.ShieldThrow&&throwReleased&&Shield.OnArm)Finish();
            if(Clock.State==CaptainState.ShieldReturn&&Shield.OnArm)Finish();
            if(!Free)return;
            Vector3 attackDirection;bool jump;
            // Threat reports the incoming direction and whether to jump. The shield guards that
            // direction, with a 0.16 second reaction cooldown.
            if(Shield.OnArm&&Time.time>=nextReaction&&awareness.Threat(Self,out attackDirection,out jump)){
                Shield.GuardDirection=attackDirection;nextReaction=Time.time+0.16f;
                // Dodges sideways, perpendicular to the attack, with a 1.5 second cooldown.
                // Otherwise the unit holds a block.
                if(jump&&Time.time>=nextDodge){travel=Vector3.Cross(Vector3.up,attackDirection).normalized;nextDodge=Time.time+1.5f;Enter(CaptainState.Dodging,0.32f);}
                else Enter(CaptainState.ShieldBlock,0.28f);
                return;
            }
            var distance=Vector3.Distance(Self.Position,Target.Position);
            if(Shield.State==ShieldState.STOLEN){Enter(CaptainState.ShieldStolen,0.22f);return;}
            if(Shield.State==ShieldState.ON_GROUND){Enter(CaptainState.ShieldReturn,0.7f);return;}
            // Bashes within 2.6 times the unit's scale, every 3.1 seconds at most. Melee is
            // started on the shield only if Enter succeeds.
            if(distance<2.6f*Self.Scale&&Shield.OnArm&&Time.time>=nextBash){nextBash=Time.time+3.1f;Shield.GuardDirection=Facing;
                if(Enter(CaptainState.ShieldBash,0.42f))Shield.Melee(false,0.35f);return;}
            // Charges only at 3 to 12 units with a clear path, at most every 9 seconds. travel is
            // fixed here so the charge runs straight even if the target moves.
            if(distance>3&&distance<12&&Shield.OnArm&&Time.time>=nextCharge&&World.ClearPath(Self,Self.Position,Target.Position,Target)){nextCharge=Time.time+9f;travel=Facing;
                if(Enter(CaptainState.ShieldCharge,1.05f))Shield.Melee(true,1.05f);return;}
            if(distance>3.5f&&Shield.OnArm&&Time.time>=nextThrow){
                // The shield leaves the hand 0.26 seconds after the wind-up starts. pendingThrow
                // remembers who was aimed at when the throw began.
                if(Enter(CaptainState.ShieldThrow,3.8f)){pendingThrow=Target;releaseAt=Time.time+0.26f;throwReleased=false;nextThrow=Time.time+5.8f;}return;}
            var nearbyEnemies=World.Enemies(Self,Self.Position,24f).ToArray();
            // Passes the number of enemies within 24 units whose weapon reach exceeds 5, the total
            // number of enemies there, the distance and whether the shield is on the arm. This
            // choice is retried at most every 7 seconds.
            if(CaptainRules.Tactical(nearbyEnemies.Count(u=>u.WeaponReach>5f),nearbyEnemies.Length,distance,Shield.OnArm)&&Time.time>=coverUntil){
                coverUntil=Time.time+7f;
                // Without a cover spot the unit fights with the pistol in the open, and covering
                // stays false so it does not shuttle between points.
                if(FindCover()){covering=true;Enter(CaptainState.TakingCover,1.4f);}else{covering=false;Enter(CaptainState.PistolCombat,1.7f);burst.Reset(Time.time);Visual.DrawPistol(true);}return;}
            if(distance<2.8f*Self.Scale&&Time.time>=nextMelee){StartMelee();return;}
        }
        private void FixedUpdate(){
            if(RigRecovery)return;
            if(MjolnirMode&&MjolnirMode.Active){MjolnirMode.Step();return;}
            // Physics runs only for the unit's main body. Unlike Update, this returns without
            // calling Finish.
            if(Self==null||!Self.Alive||!Self.Main||!World.InBattle)return;
            if(Clock.State==CaptainState.SpecialInteraction)return;
            var status=GetComponent<WebStatus>();if(status){if(status.Shock||status.Held)return;}
            if(Target==null||!Target.Alive)return;
            var forward=Facing;var distance=Vector3.Distance(Self.Position,Target.Position);
            switch(Clock.State){
                case CaptainState.ShieldThrow:
                    if(Time.time-actionAt<=0.49f)ThrowGesture(forward);
                    // Falls back to the current target if the throw target has died. A failed
                    // Throw ends the action immediately.
                    if(!throwReleased&&Time.time>=releaseAt){var throwTarget=pendingThrow!=null&&pendingThrow.Alive?pendingThrow:Target;if(!Shield.Throw(throwTarget)){Finish();break;}throwReleased=true;}
                    if(distance>3.5f*Self.Scale)Drive(forward,4.1f);break;
                case CaptainState.ShieldBlock:case CaptainState.ShieldBash:
                    // A bash first pulls the shield in to 0.25 reach for 0.09 seconds, then
                    // thrusts it out to 0.83. A block holds it at 0.56.
                    float guardReach=Clock.State==CaptainState.ShieldBash?(Time.time-actionAt<0.09f?0.25f:0.83f):0.56f;
                    PoseHand(Self.LeftHand,(Self.Torso?Self.Torso.position:Self.Position)+Shield.GuardDirection*guardReach*Self.Scale+Vector3.up*0.1f*Self.Scale,Clock.State==CaptainState.ShieldBash?28:19);break;
                case CaptainState.ShieldCharge:
                    Shield.GuardDirection=travel;PoseHand(Self.LeftHand,Self.Position+travel*0.85f*Self.Scale+Vector3.up*0.25f*Self.Scale,20f);Drive(travel,11f);break;
                case CaptainState.Dodging:Drive(travel,5.5f);break;
                case CaptainState.ShieldStolen:Drive(forward,6.3f);break;
                case CaptainState.ShieldReturn:if(Shield.Body)Drive(UnitRef.Flat(Shield.Body.position-Self.Position).normalized,4.5f);break;
                case CaptainState.TakingCover:
                    if(distance<4){Finish();break;}
                    var toCover=UnitRef.Flat(cover-Self.Position);
                    // Within 0.65 units of the cover point, this switches to pistol combat, giving
                    // it a longer 2.4 second window than the open-field 1.7.
                    if(toCover.magnitude<0.65f){Finish();Enter(CaptainState.PistolCombat,2.4f);burst.Reset(Time.time);Visual.DrawPistol(true);}
                    else Drive(toCover.normalized,5);break;
                case CaptainState.PistolCombat:
                    if(distance<4){Finish();break;}
                    Shield.GuardDirection=forward;PoseHand(Self.LeftHand,Self.Position+forward*0.6f+Vector3.up*0.25f,15);
                    // In the first 0.32 seconds of every 1.15 second cycle the unit ducks back to
                    // cover and does not shoot. For example, 1.3 seconds in gives 0.15, so it
                    // ducks, while 1.0 seconds in gives 1.0, so it peeks and fires.
                    if(covering&&((Time.time-actionAt)%1.15f)<0.32f)Drive(UnitRef.Flat(cover-Self.Position).normalized,2);
                    else{
                        if(covering){var toPeek=UnitRef.Flat(peek-Self.Position);if(toPeek.magnitude>0.18f)Drive(toPeek.normalized,3.2f);}
                        Shoot();
                    }
                    break;
                case CaptainState.MeleeCombat:
                    if(meleeTarget==null||!meleeTarget.Alive){Finish();break;}
                    // Style 0 aims at the target's left foot, and the other styles aim at the
                    // torso, with style 3 aiming 0.25 times the unit's scale higher.
                    if(striking&&!meleeHit){var point=meleeStyle==0&&meleeTarget.LeftFoot?meleeTarget.LeftFoot.position:(meleeTarget.Torso?meleeTarget.Torso.position:meleeTarget.Position);if(meleeStyle==3)point+=Vector3.up*0.25f*Self.Scale;
                        // Before meleeAt the limb winds back to 0.22 behind the torso, raised 0.1
                        // for style 1.
                        if(Time.time<meleeAt)point=(Self.Torso?Self.Torso.position:Self.Position)-forward*0.22f+Vector3.up*(meleeStyle==1?0.1f:0f);
                        // Spring-like pull toward the point with a per-step velocity-change cap:
                        // 18 times fixedDeltaTime during wind-up and 55 during the strike.
                        striking.AddForce(Vector3.ClampMagnitude((point-striking.position)*18f-striking.velocity,(Time.time<meleeAt?18:55)*Time.fixedDeltaTime),ForceMode.VelocityChange);}
                    break;
                default:
                    if(Shield.OnArm)PoseHand(Self.LeftHand,(Self.Torso?Self.Torso.position:Self.Position)+forward*0.35f*Self.Scale+Vector3.Cross(Vector3.up,forward)*-0.23f*Self.Scale,12);
                    if(distance>2.1f*Self.Scale)Drive(forward,4.1f);
                    break;
            }
            // Reaches for the returning shield once it is within 1.5 units.
            if(Shield.State==ShieldState.RETURNING&&Shield.Body&&Vector3.Distance(Shield.Body.position,Self.Position)<1.5f)PoseHand(Self.LeftHand,Shield.Body.position,14);
            // Caps every non-kinematic body at 12 linear and 9 angular speed, so stacked forces
            // cannot make the ragdoll fly apart.
            foreach(var body in Self.Bodies)if(body&&!body.isKinematic){body.velocity=Vector3.ClampMagnitude(body.velocity,12f);body.angularVelocity=Vector3.ClampMagnitude(body.angularVelocity,9f);}
        }
        /// <summary>
        /// Moves only if there is ground within 4 times the unit's scale just ahead and nothing
        /// blocks 0.6 units in front of the torso. Vertical velocity is kept so that gravity and
        /// jumps are unaffected.
        /// </summary>
        internal void Drive(Vector3 direction,float speed){RaycastHit ground;if(!World.GroundBelow(Self.Position+direction*0.7f*Self.Scale+Vector3.up*0.3f,4f*Self.Scale,out ground)||!World.ClearPath(Self,Self.Torso?Self.Torso.position:Self.Position,(Self.Torso?Self.Torso.position:Self.Position)+direction*0.6f,Target))return;var velocity=direction*speed;velocity.y=Self.Main.velocity.y;Self.Drive(velocity,22*Time.fixedDeltaTime);}
        /// <summary>
        /// Velocity change toward the point, capped per step. For example, an acceleration of 12
        /// with a 0.02 second step allows at most 0.24 units per second per step.
        /// </summary>
        internal void PoseHand(Transform hand,Vector3 point,float acceleration){var body=hand?hand.GetComponentInParent<Rigidbody>():null;if(body&&!body.isKinematic)body.AddForce(Vector3.ClampMagnitude((point-body.position)*12-body.velocity,acceleration*Time.fixedDeltaTime),ForceMode.VelocityChange);}
        /// <summary>
        /// Applied only during the first 0.49 seconds of a throw, spanning the 0.26 second release.
        /// </summary>
        private void ThrowGesture(Vector3 forward){
            var rig=NativeHeroRig.For(Self);var wrist=rig.Left;var body=rig.Torso?rig.Torso:Self.Main;
            if(!wrist||!body||wrist==body||wrist.isKinematic||body.isKinematic)return;
            var pose=CaptainRules.ThrowPose(Time.time-actionAt);
            var across=Vector3.Cross(Vector3.up,forward);
            var goal=body.position+(across*pose.X+Vector3.up*pose.Y+forward*pose.Z)*Self.Scale;
            goal=HulkMotor.WristGoal(Self,wrist,body,goal,Self.Scale,true);
            var point=rig.WristL.Point;
            var velocity=(across*pose.VX+Vector3.up*pose.VY+forward*pose.VZ)*Self.Scale;
            // Works from the wrist's position error and its velocity relative to the torso at the
            // wrist point, so motion of the whole body does not count as arm motion.
            var acceleration=HulkStrikeRules.Acceleration(
                new RigPoint(goal.x-point.x,goal.y-point.y,goal.z-point.z),
                new RigPoint(
                    wrist.GetPointVelocity(point).x-body.GetPointVelocity(point).x,
                    wrist.GetPointVelocity(point).y-body.GetPointVelocity(point).y,
                    wrist.GetPointVelocity(point).z-body.GetPointVelocity(point).z),
                new RigPoint(velocity.x,velocity.y,velocity.z),160f);
            var force=new Vector3(
                acceleration.X,acceleration.Y,acceleration.Z)*wrist.mass;
            wrist.AddForceAtPosition(force,point,ForceMode.Force);
            // Equal and opposite forces on the wrist and torso keep the gesture internal to the
            // rig, so it does not push the unit as a whole.
            body.AddForceAtPosition(-force,point,ForceMode.Force);
        }
        private void StartMelee(){
            // Picks a style from the unit id and quarter-second ticks. For example, id 3 at time
            // 2.6 gives (3+10)%5=3, a right-hand strike.
            int style=(Self.Id+(int)(Time.time*4)) %5;meleeStyle=style;
            var limb=style==0?Self.LeftFoot:(style==1?Self.RightFoot:(style==4?Self.LeftHand:Self.RightHand));striking=limb?limb.GetComponentInParent<Rigidbody>():null;if(striking==null)return;
            if(!Enter(CaptainState.MeleeCombat,0.46f)){striking=null;return;}
            nextMelee=Time.time+0.72f;meleeTarget=Target;meleeAt=Time.time+0.09f;meleeHit=false;
            if(style==1)striking.AddForce(Vector3.up*2.2f+Facing,ForceMode.VelocityChange);
            relay=striking.gameObject.AddComponent<SpiderCollisionRelay>();
            relay.Hit=collision=>{
                // A hit counts only between 0.09 and 0.32 seconds after the melee began, and only
                // once per swing.
                if(meleeHit||Clock.State!=CaptainState.MeleeCombat||Time.time<meleeAt||Time.time-actionAt>0.32f)return;
                var hit=World.Get(collision.collider);if(hit==null||!hit.Alive||hit.Team==Self.Team||collision.relativeVelocity.sqrMagnitude<2)return;
                meleeHit=true;
                // Style 4 does 45 damage, styles 0 and 1 do 85, and the others do 70. Surviving
                // targets lose balance for 0.8 seconds after style 0, or 0.35 otherwise.
                hit.Damage(style==4?45:(style<2?85:70),Facing,Self);hit.AddVelocity(Facing*(style==4?4f:2f)+Vector3.up*(style==3?1.6f:0.4f),4.5f);if(hit.Alive)WebStatus.For(hit).SuspendBalance(style==0?0.8f:0.35f);
            };
        }
        private bool FindCover(){
            // Probes both flanks, directly away from the target and the two diagonals between
            // them, keeping the lowest score.
            float best=float.MaxValue;bool found=false;var away=UnitRef.Flat(Self.Position-Target.Position).normalized;var flank=Vector3.Cross(Vector3.up,away);
            foreach(var direction in new[]{flank,-flank,away,(flank+away).normalized,(-flank+away).normalized}){
                RaycastHit surface;if(!WebSurfaces.Cast(Self.Position+Vector3.up*0.4f,direction,7f,out surface,true))continue;
                var candidate=surface.point+surface.normal*0.8f;RaycastHit ground;if(!World.GroundBelow(candidate+Vector3.up*1.5f,4f,out ground))continue;candidate.y=ground.point.y+1f*Self.Scale;
                // The spot must be hidden from the enemy's torso yet reachable from the unit.
                var enemyPoint=Target.Torso?Target.Torso.position:Target.Position;if(World.ClearPath(Self,enemyPoint,candidate)||!World.ClearPath(Self,Self.Position,candidate))continue;
                var lateral=Vector3.Cross(Vector3.up,surface.normal).normalized;
                foreach(var sideways in new[]{-0.8f,0.8f,-1.5f,1.5f,-2.5f,2.5f}){
                    var peekCandidate=candidate+lateral*sideways*Self.Scale;RaycastHit floor;if(!World.GroundBelow(peekCandidate+Vector3.up,3*Self.Scale,out floor))continue;peekCandidate.y=floor.point.y+Self.Scale;
                    // A peek point must be reachable from the cover spot and have a line to the
                    // enemy.
                    if(!World.ClearPath(Self,candidate,peekCandidate)||!World.ClearPath(Self,peekCandidate,enemyPoint,Target))continue;
                    // Distance plus a small penalty for side offset. A spot 5 units away scores
                    // 5.16 with a 0.8 offset and 5.3 with 1.5, so nearer and tighter peeks win.
                    float score=Vector3.Distance(Self.Position,candidate)+Mathf.Abs(sideways)*0.2f;if(score>=best)continue;best=score;cover=candidate;peek=peekCandidate;found=true;
                }
            }
            return found;
        }
        private void Shoot(){
            if(Target==null||!Target.Alive||!Self.RightHand||!Visual.Pistol)return;
            PoseHand(Self.RightHand,(Self.Torso?Self.Torso.position:Self.Position)+Facing*0.66f*Self.Scale+Vector3.Cross(Vector3.up,Facing)*0.2f*Self.Scale,24f);
            var point=Target.Torso?Target.Torso.position:Target.Position;
            // Leads the target by assuming a flight speed of 48, with the lead capped at 0.35
            // seconds. For example, at 12 units the lead is 0.25 seconds, shifting the aim by at
            // most 1.25 units.
            var leadSeconds=Vector3.Distance(point,Self.RightHand.position)/48f;
            if(Target.Main)point+=Vector3.ClampMagnitude(Target.Main.velocity,5f)*Mathf.Min(leadSeconds,.35f);
            Visual.AimPistol(point-Visual.Pistol.transform.position);var muzzle=Visual.Muzzle;
            // Fires only when both the hand-to-muzzle and muzzle-to-target paths are clear, and
            // the burst clock allows a shot now.
            if(!World.ClearPath(Self,Self.RightHand.position,muzzle)||!World.ClearPath(Self,muzzle,point,Target)||!burst.Fire(Time.time))return;
            CaptainBullet.Fire(Self,muzzle,(point-muzzle).normalized);Visual.Fired();
            var arm=Self.RightHand.GetComponentInParent<Rigidbody>();if(arm&&!arm.isKinematic)arm.AddForce(-Facing*0.18f+Vector3.up*0.06f,ForceMode.VelocityChange);
        }
        /// <summary>
        /// Disabling also ends Mjolnir mode, completes rig recovery and clears Interacting, so a
        /// re-enabled controller starts idle.
        /// </summary>
        private void OnDisable(){if(MjolnirMode)MjolnirMode.End(true);if(RigRecovery)RigRecovery.Complete();Finish();if(Shield)Shield.Dispose();Interacting=false;}private void OnDestroy(){Finish();if(Shield)Shield.Dispose();}
    }
}
