/*
 * Supports the Maestro unit with four kinds of code: a lease that freezes a unit's rigidbodies and
 * selected behaviours while it is moved and later hands them back to physics, effect helpers,
 * projectiles and burns, and numeric rules. Each effect helper tries a native effect first and
 * uses the mod's own effect when that spawn returns false. Projectiles and burns are tracked in
 * static sets so they can be cancelled for one owner or all at once, and a projectile hit can
 * start a burn or a gravity field. The rule classes take plain floats, so combat tuning and the
 * mount flight's launch, guidance, catch and capture tests need no scene objects. A lease holds
 * the unit as soon as it is built, can be moved with Place any number of times, and acts only
 * until its first Release.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace MarvelPrototype
{
    internal sealed class MaestroPlacementLease
    {
        private readonly UnitRef unit;
        private readonly bool quadruped;
        /// <summary>
        /// Rigidbody snapshots sorted root-first by hierarchy depth, keeping the kinematic, gravity
        /// and constraint settings seen at construction so Release can restore them.
        /// </summary>
        private readonly List<BodyState> bodies = new List<BodyState>();
        /// <summary>
        /// Behaviours whose type name matched the constructor's list, mapped to whether each was
        /// enabled when captured.
        /// </summary>
        private readonly Dictionary<Behaviour,bool> actors = new Dictionary<Behaviour,bool>();
        /// <summary>
        /// Place measures every body against this ground point and the facing in frame, then
        /// replaces both, so successive calls compose.
        /// </summary>
        private Vector3 floor;
        private Quaternion frame;
        private bool released;
        internal MaestroPlacementLease(UnitRef u, bool dog, Vector3 ground, Vector3 forward)
        {
            // A forward vector with squared length of 0.01 or less falls back to Vector3.forward,
            // because LookRotation cannot build a facing from a near-zero vector.
            unit=u;quadruped=dog;floor=ground;frame=Quaternion.LookRotation(forward.sqrMagnitude>0.01f?forward:Vector3.forward);
            foreach(var c in unit.Unit.GetComponentsInChildren<Rigidbody>(true).OrderBy(b=>Depth(b.transform))) if(c)bodies.Add(new BodyState{Body=c,Kinematic=c.isKinematic,Gravity=c.useGravity,Constraints=c.constraints});
            foreach(var b in unit.Unit.GetComponentsInChildren<Behaviour>(true)) if(b)
                {
                    var n=b.GetType().Name;
                    // Matching is by exact type name, so subclasses with other names are not
                    // captured.
                    if(n=="Balance"||n=="Movement"||n=="AnimationHandler"||n=="AnimationHandlerBase"||n=="WeaponHandler"||n=="UnitAI"||n=="CollisionWeapon") actors[b]=b.enabled;
                }
            // Holding inside the constructor means the unit is frozen from the moment the lease
            // exists.
            Hold();
        }
        private static int Depth(Transform t)
        {
            // Counts ancestors up to the scene root, so the root itself has depth 0.
            int n=0;while(t.parent){n++;t=t.parent;}return n;
        }
        internal void Hold()
        {
            if(released)return;
            foreach(var b in actors)if(b.Key)b.Key.enabled=false;
            foreach(var s in bodies)if(s.Body)
                {
                    // Velocities are cleared only while a body is still dynamic, before it is
                    // switched to kinematic below.
                    if(!s.Body.isKinematic){s.Body.velocity=Vector3.zero;s.Body.angularVelocity=Vector3.zero;}
                    // Speculative mode is set before the body becomes kinematic, since Unity does
                    // not support ContinuousDynamic on kinematic bodies.
                    s.Body.collisionDetectionMode=CollisionDetectionMode.ContinuousSpeculative;
                    s.Body.isKinematic=true;s.Body.useGravity=false;s.Body.constraints=RigidbodyConstraints.FreezeAll;
                }
        }
        internal void Place(Vector3 ground,Vector3 forward)
        {
            if(released||!unit.Unit)return;
            // d is the turn from the old facing to the new one. For example, with the old frame
            // facing +Z and the new one facing +X, d is a 90-degree yaw.
            Quaternion f=Quaternion.LookRotation(forward.sqrMagnitude>0.01f?forward:Vector3.forward),d=f*Quaternion.Inverse(frame);
            // Body poses are captured before the root moves, because moving the root also carries
            // child transforms with it.
            Vector3[] local=bodies.Select(s=>s.Body?s.Body.position:floor).ToArray();
            Quaternion[] rot=bodies.Select(s=>s.Body?s.Body.rotation:Quaternion.identity).ToArray();
            Transform root=unit.Unit.transform;
            var p=ground+d*(root.position-floor);
            var r=d*root.rotation;
            root.SetPositionAndRotation(p,r);
            for(int i=0;i<bodies.Count;i++) if(bodies[i].Body)
                {
                    // Each body keeps its offset from the old floor, turned by d. With floor
                    // (0,0,0), ground (5,0,0) and an unchanged facing, a body at (1,2,0) goes to
                    // (6,2,0).
                    bodies[i].Body.position=ground+d*(local[i]-floor);
                    bodies[i].Body.rotation=d*rot[i];
                }
            floor=ground;frame=f;
        }
        /// <summary>
        /// Release acts only once. With enterBattle false, bodies stay frozen and behaviours stay
        /// disabled, but the lease forgets them either way.
        /// </summary>
        internal void Release(bool enterBattle)
        {
            if(released)return;released=true;
            if(enterBattle)
            {
                foreach(var s in bodies)if(s.Body)
                    {
                        var b=s.Body;b.collisionDetectionMode=CollisionDetectionMode.ContinuousSpeculative;
                        // Only quadrupeds can keep a body kinematic, and only if it was kinematic
                        // at capture. Every other body is made dynamic.
                        b.isKinematic=quadruped&&s.Kinematic;
                        b.constraints=b.isKinematic?s.Constraints:RigidbodyConstraints.None;
                        // Dynamic bodies always get gravity, with constraints removed and
                        // ContinuousDynamic set only after isKinematic is false. Kinematic bodies
                        // get back their captured gravity and constraints.
                        b.useGravity=!b.isKinematic||s.Gravity;
                        b.collisionDetectionMode=b.isKinematic?CollisionDetectionMode.ContinuousSpeculative:CollisionDetectionMode.ContinuousDynamic;
                        if(!b.isKinematic)b.WakeUp();
                    }
                foreach(var b in actors)if(b.Key)b.Key.enabled=b.Value;
            }
            // After clearing, later Hold or Place calls would find nothing to touch even without
            // the released flag.
            bodies.Clear();actors.Clear();
        }
        private sealed class BodyState {internal Rigidbody Body;internal bool Kinematic,Gravity;internal RigidbodyConstraints Constraints;}
    }

    internal static class MaestroEffects
    {
        internal static void Burst(Vector3 point,Color color,float radius,float seconds,NativeAssetKind kind=NativeAssetKind.Impact)
        { if(!NativeTabsVfx.Spawn(kind,point,radius,seconds,null)) HawkeyeEffects.Puff(point,color,radius,seconds); }
        internal static void Impact(Vector3 point,float radius,bool ground=false)
        { if(!NativeTabsVfx.Spawn(ground?NativeAssetKind.Dust:NativeAssetKind.Impact,point,radius,0.65f,null)) HulkEffects.Impact(point,radius,new Color(.48f,.43f,.33f),ground); }
        internal static void Arc(Vector3 a,Vector3 b){ if(!NativeTabsVfx.Arc(a,b,.055f,.22f)) ThorEffects.Arc(a,b,.055f,.22f); }
    }

    public sealed class MaestroProjectile : MonoBehaviour
    {
        internal int OwnerId;
        private UnitRef source;
        private MaestroProjectileKind kind;
        private Rigidbody body;
        private Vector3 previous;
        private float end;
        private bool done;
        private int gravityStyle;
        private static readonly HashSet<MaestroProjectile>flights=new HashSet<MaestroProjectile>();
        /// <summary>
        /// damage reports 650 for Cannon, 105 for Fire and 30 for any other kind. The ownUnit
        /// setter resolves the given component through World.Get.
        /// </summary>
        public Component ownUnit{get{return source==null?null:source.Unit;}set{source=World.Get(value);}}public float damage{get{return kind==MaestroProjectileKind.Cannon?650f:kind==MaestroProjectileKind.Fire?105f:30f;}}
        /// <summary>
        /// Returns false without spawning when the source is dead, a point is non-finite, 96
        /// projectiles are already in flight, or this owner already has 16.
        /// </summary>
        internal static bool Shoot(UnitRef s,int owner,MaestroProjectileKind type,Vector3 from,Vector3 aim,float speed,int style=0)
        {
            if(s==null||!s.Alive||!HulkCombat.Finite(from)||!HulkCombat.Finite(aim)||flights.Count>=96||flights.Count(x=>x&&x.OwnerId==owner)>=16)return false;
            // When aim equals from, normalized yields zero, and the shot is rejected here.
            var direction=(aim-from).normalized;if(direction.sqrMagnitude<.01f)return false;
            var asset=NativeTabsAssets.Projectile(type==MaestroProjectileKind.Cannon?NativeAssetKind.Energy:type==MaestroProjectileKind.Fire?NativeAssetKind.FireProjectile:NativeAssetKind.Energy,s,from,direction);
            Vector3 forward;Quaternion spin=asset?NativeTabsAssets.Alignment(asset,out forward):Quaternion.FromToRotation(Vector3.up,Vector3.forward);
            var fallback=!asset;
            if(fallback){asset=MaestroAssets.Part(type==MaestroProjectileKind.Cannon?"Shell":"FireBolt",null,type==MaestroProjectileKind.Cannon?.8f:.5f);asset.transform.position=from;
            // The asset is deactivated while its components are added and configured, and
            // activated again only after it joins flights.
            asset.transform.rotation=Quaternion.LookRotation(direction)*spin;}asset.transform.rotation=Quaternion.LookRotation(direction)*spin;asset.SetActive(false);
            var p=asset.AddComponent<MaestroProjectile>();p.source=s;p.OwnerId=owner;p.kind=type;p.gravityStyle=style;p.end=Time.time+4f;p.previous=from;
            p.body=asset.GetComponent<Rigidbody>()??asset.AddComponent<Rigidbody>();
            var colliders=asset.GetComponentsInChildren<Collider>(true).Where(c=>c&&c.enabled&&!c.isTrigger).ToArray();
            // The radius is divided by the x lossy scale, so the added sphere is about 0.1 world
            // units across the radius whatever the asset's scale.
            if(colliders.Length==0){var c=asset.AddComponent<SphereCollider>();c.radius=.1f/Mathf.Max(.001f,Mathf.Abs(asset.transform.lossyScale.x));colliders=new Collider[]{c};}
            // Every collider of the projectile ignores every collider of its own team and of
            // related units, so it cannot hit its shooter's side.
            foreach(var collider in colliders)foreach(var unit in World.Units.Where(u=>u.Unit&&(u.Team==s.Team||MaestroOwnership.Related(s,u))))foreach(var own in HulkCombat.Colliders(unit)) if(own)Physics.IgnoreCollision(collider,own,true);
            // With gravity and drag off, the projectile flies straight at the requested speed,
            // clamped to between 5 and 85.
            p.body.isKinematic=false;p.body.detectCollisions=true;p.body.mass=type==MaestroProjectileKind.Cannon?2.2f:.09f;p.body.useGravity=false;p.body.drag=0;p.body.collisionDetectionMode=CollisionDetectionMode.ContinuousDynamic;p.body.velocity=direction*Mathf.Clamp(speed,5,85);
            flights.Add(p);asset.SetActive(true);
            MaestroEffects.Burst(from,type==MaestroProjectileKind.Fire?new Color(1,.5f,.12f,.6f):Color.cyan,.38f,.2f,NativeAssetKind.Muzzle);return true;
        }
        private void FixedUpdate()
        {
            if(done)return;
            // Once a captain reflection has taken the object over, this script stops tracking it
            // and removes only itself, leaving the object alive.
            if(GetComponent<CaptainReflectedProjectile>()){done=true;flights.Remove(this);Destroy(this);return;}
            // The shot is cancelled when the battle ends, the source dies or the body is lost. It
            // is also cancelled after its 4-second lifetime or when its position stops being
            // finite.
            if(!World.InBattle||source==null||!source.Alive||!body||Time.time>=end||!HulkCombat.Finite(body.position)){Cancel();return;}
            var a=body.position-previous;
            // A 0.1-radius sphere sweep covers the distance moved since the last step, so fast
            // shots cannot pass through thin colliders. Hits are tried nearest first, and the
            // first accepted hit ends the step.
            if(a.sqrMagnitude>.000010f) foreach(var h in Physics.SphereCastAll(previous,.1f,a.normalized,a.magnitude,~0,QueryTriggerInteraction.Ignore).OrderBy(x=>x.distance)) if(Impact(h.collider,h.point,h.normal))return;
            previous=body.position;body.velocity=Vector3.ClampMagnitude(body.velocity,85);
        }
        private void OnCollisionEnter(Collision c){if(c.contacts.Length>0)Impact(c.collider,c.contacts[0].point,c.contacts[0].normal);}
        private bool Impact(Collider c,Vector3 p,Vector3 normal)
        {
            // The done flag keeps the sweep and OnCollisionEnter from both applying the same hit.
            if(done||!c||c.transform.IsChildOf(transform))return false;
            var u=World.Get(c);if(u!=null&&(u.Team==source.Team||MaestroOwnership.Related(source,u)))return false;
            // Terrain pieces spawned under the same OwnerId are passed through.
            var terrain=c.GetComponentInParent<MaestroEnvironment>();if(terrain&&terrain.OwnerId==OwnerId)return false;
            // A successful shield reflection keeps the object flying and removes only this script,
            // as the reflected check in FixedUpdate also does.
            var shield=c.GetComponent<CaptainShieldContact>();if(shield&&shield.Shield&&shield.Shield.TryReflect(body,transform,normal)){done=true;flights.Remove(this);Destroy(this);return true;}
            // A Cannon shot deals area damage around the hit point whether or not a unit was
            // struck. Fire and other kinds damage only a living unit they hit directly.
            if(kind==MaestroProjectileKind.Cannon){HulkCombat.Burst(source,p,4.6f,850,17,null);MaestroEffects.Burst(p,new Color(1,.53f,.13f,.6f),3,.75f,NativeAssetKind.Explosion);}
            else if(kind==MaestroProjectileKind.Fire){if(u!=null&&u.Alive){var direction=body.velocity.normalized;MarvelAttackTag.Run("fire bolt",()=>u.Damage(105,direction,source));MaestroBurn.Apply(source,u,OwnerId);}MaestroEffects.Burst(p,new Color(1,.4f,.09f,.6f),.9f,.55f,NativeAssetKind.Fire);}
            else{if(u!=null&&u.Alive){u.Damage(30,body.velocity.normalized,source);MaestroGravityField.Apply(source,u,gravityStyle);}MaestroEffects.Burst(p,new Color(.3f,.7f,1,.5f),.7f,.4f,NativeAssetKind.Impact);}
            Cancel();return true;
        }
        /// <summary>
        /// Sets are copied to arrays first, because Cancel removes entries while the loop runs.
        /// Burns from the same owner are cancelled too.
        /// </summary>
        internal static void CancelOwner(int owner){foreach(var p in flights.Where(p=>p&&p.OwnerId==owner).ToArray())p.Cancel();MaestroBurn.CancelOwner(owner);}
        internal static void Clear()
        {
            foreach(var p in flights.ToArray())if(p)p.Cancel();flights.Clear();
        }
        /// <summary>
        /// Cancel destroys the whole projectile object. Because OnDisable also calls Cancel,
        /// deactivating the object destroys it as well.
        /// </summary>
        internal void Cancel(){if(done)return;done=true;flights.Remove(this);Destroy(gameObject);}
        private void OnDisable(){Cancel();}
        private void OnDestroy(){flights.Remove(this);}
    }
    public sealed class MaestroBurn : MonoBehaviour
    {
        private UnitRef source,victim;private int owner;private float end,next;private bool done;
        private static readonly HashSet<MaestroBurn>all=new HashSet<MaestroBurn>();
        internal static void Apply(UnitRef s,UnitRef v,int id)
        {
            // A victim carries at most one burn, and a new hit does not refresh the timer of an
            // existing burn.
            var existing=v.Unit.GetComponent<MaestroBurn>();if(existing)return;
            var b=v.Unit.gameObject.AddComponent<MaestroBurn>();b.source=s;b.victim=v;b.owner=id;b.end=Time.time+3f;b.next=Time.time+.5f;all.Add(b);
        }
        private void Update()
        {
            if(done)return;if(!World.InBattle||source==null||!source.Alive||victim==null||!victim.Alive||Time.time>=end){Cancel();return;}
            // next is reset from the current time, so frame lag only delays ticks. With a 3-second
            // life, at most five 14-damage ticks land, about 70 damage in all.
            if(Time.time>=next){next=Time.time+.5f;MarvelAttackTag.Run("burn fire",()=>victim.Damage(14f,Vector3.zero,source));MaestroEffects.Burst(victim.Position,Color.yellow,.3f,.3f,NativeAssetKind.Fire);}
        }
        internal static void CancelOwner(int id){foreach(var b in all.Where(b=>b&&b.owner==id).ToArray())b.Cancel();}
        private void Cancel(){if(done)return;done=true;all.Remove(this);Destroy(this);}
        private void OnDisable(){Cancel();}
        private void OnDestroy(){all.Remove(this);}
    }

    internal static class MaestroRules
    {
        internal const float Health=18500f,Size=2.4f,ThroneScale=1f,Mass=16f,Speed=7.2f,MinisterHP=3000f,GiantDogHP=6500f,DogHP=380,PoliceHP=550,MinisterMeleeDamage=120,MinisterFireDamage=105,MinisterShotCooldown=1.1f;
        internal const int Cost=42000,MaxDogs=6,MaxPolice=5,MaxShips=2,MaxGlobalTroops=48,MaxGlobalShips=8;
        internal const float OverloadThreshold=.23f,RegenBudget=1850,GrabTimeout=2.7f,MountTimeout=9f,MountFlightTimeout=2.6f,MountStandTime=.45f,ReinforcementCooldown=18,MaxSpeed=29;
        /// <summary>
        /// Non-finite input returns the lower bound a rather than propagating NaN.
        /// </summary>
        internal static float Clamp(float v,float a,float b){return Finite(v)?Math.Max(a,Math.Min(b,v)):a;}
        internal static bool Finite(float v){return!float.IsNaN(v)&&!float.IsInfinity(v);}
        /// <summary>
        /// For example, rage 0.5 with overload gives 1 + 0.15 + 0.27 = 1.42. Rage outside 0–1 is
        /// clamped first.
        /// </summary>
        internal static float Power(float rage,bool overload){return 1+.3f*Clamp(rage,0,1)+(overload?.27f:0);}
        internal static float Pace(float rage,bool overload){return 1+.18f*Clamp(rage,0,1)+(overload?.18f:0);}
        /// <summary>
        /// For example, a 5-unit drop gives 1.5. The 2.15 cap is reached at a drop of 11.5, and
        /// upward or negative drops give 1.
        /// </summary>
        internal static float LandingPower(float drop){return Clamp(1+Math.Max(0,drop)*.1f,1,2.15f);}
        /// <summary>
        /// For example, relative mass 4 gives 0.5. Anything at or below 1 gives full strength, and
        /// the 0.12 floor is reached near mass 69.
        /// </summary>
        internal static float GravityStrength(float relativeMass){return Clamp(1/(float)Math.Sqrt(Math.Max(1,relativeMass)),.12f,1);}
        /// <summary>
        /// The mass ratio is compared against the value of MinisterShotCooldown, 1.1, while the
        /// size ratio must stay below 1.08.
        /// </summary>
        internal static bool GrabAllowed(float sizeRatio,float massRatio){return Finite(sizeRatio)&&Finite(massRatio)&&sizeRatio>0&&sizeRatio<1.08f&&massRatio>0&&massRatio<MinisterShotCooldown;}
        /// <summary>
        /// Any move not listed here falls through to a 1.15-second cooldown, and in Duration to 1
        /// second.
        /// </summary>
        internal static float Cooldown(MaestroMove m){return m==MaestroMove.Cannon?10:m==MaestroMove.GroundSmash?8.5f:m==MaestroMove.ThunderClap?9:m==MaestroMove.GrabSlam||m==MaestroMove.EnemyThrow?7:m==MaestroMove.SuperJump?10:m==MaestroMove.Charge?7:m==MaestroMove.DoubleFist?3.2f:1.15f;}
        internal static float Duration(MaestroMove m){return m==MaestroMove.GrabSlam||m==MaestroMove.EnemyThrow?GrabTimeout:m==MaestroMove.Cannon?1.25f:m==MaestroMove.SuperJump?3.1f:m==MaestroMove.Charge?1.4f:m==MaestroMove.GroundSmash?1.6f:m==MaestroMove.DoubleFist?1.16f:1;}
    }

    internal static class MaestroMountRules
    {
        internal const int MaxAttempts=2;
        internal const float GuideStiffness=36f,GuideDamping=10f,GuideMaxAcceleration=42f;
        internal const float StandUpTime=.55f,CatchSeconds=.32f;
        internal const int MaxRemounts=3;
        /// <summary>
        /// Since | binds tighter than &amp;&amp;, this reads as finite preparation of at least 0.45
        /// and either throne support or ground contact.
        /// </summary>
        internal static bool CanTakeOff(bool throneSupport,bool grounded,float preparation){return MaestroRules.Finite(preparation)&&preparation>=.45f&&throneSupport|grounded;}
        /// <summary>
        /// With MaxAttempts 2, only attempt count 1 qualifies, and only within 8.55 seconds.
        /// </summary>
        internal static bool CanRetry(int attempts,float elapsed){return attempts>0&&attempts<MaxAttempts&&MaestroRules.Finite(elapsed)&&elapsed>=0&&elapsed<8.55f;}
        internal static bool Launch(float dx,float dy,float dz,float size,float gravity,out float vx,out float vy,out float vz,out float duration)
        {
            vx=vy=vz=duration=0;
            // Gravity must point down at -0.1 or stronger. All outputs stay zero when any input is
            // rejected.
            if(!MaestroRules.Finite(dx)||!MaestroRules.Finite(dy)||!MaestroRules.Finite(dz)||!MaestroRules.Finite(size)||!MaestroRules.Finite(gravity)||size<=0||gravity>=-.1f)return false;
            // The apex sits 1.2 to 2.6 above the higher of start and target. For example, with dx
            // 3, dy 0, dz 4, size 2.4 and gravity -9.81, the peak is 1.2, vy is about 4.85 and the
            // flight lasts about 0.99 s.
            float g=-gravity,peak=Math.Max(0,dy)+MaestroRules.Clamp(size*.45f,1.2f,2.6f);vy=(float)Math.Sqrt(2*g*peak);duration=vy/g+(float)Math.Sqrt(2*(peak-dy)/g);
            vx=dx/duration;vz=dz/duration;float speed=(float)Math.Sqrt(vx*vx+vy*vy+vz*vz);
            // The velocities are filled in even when this returns false. In the example, the speed
            // is about 7, so the launch is accepted.
            return duration>.15f&&duration<2.6f&&speed<=20f;
        }
        internal static bool CanCatch(float distance,float relativeVerticalSpeed,float size,float elapsed)
        {
            // A catch needs more than 0.2 s of flight and a relative vertical speed below 0.5.
            if(!MaestroRules.Finite(distance)||distance<0||!MaestroRules.Finite(relativeVerticalSpeed)||!MaestroRules.Finite(size)||!MaestroRules.Finite(elapsed)||size<=0||elapsed<=.2f||relativeVerticalSpeed>=.5f)return false;
            // For a size of 2.4, 0.912 is clamped to a catch radius of 0.9.
            float surface=MaestroRules.Clamp(size*.38f,.45f,.9f);
            return distance<=surface;
        }
        // Fixed-step guidance can skip the small saddle between samples, so this
        // applies Maestro's horizontal surface and vertical shoulder restrictions
        // to the entire segment.
        internal static bool CrossedSaddle(float px,float py,float pz,float x,float y,float z,float relativeVerticalSpeed,float size,float elapsed)
        {
            // CanCatch is called with distance 0 only to reuse its speed, size and elapsed checks.
            if(!MaestroRules.Finite(px)||!MaestroRules.Finite(py)||!MaestroRules.Finite(pz)||!MaestroRules.Finite(x)||!MaestroRules.Finite(y)||!MaestroRules.Finite(z)||!CanCatch(0,relativeVerticalSpeed,size,elapsed))return false;
            float radius=MaestroRules.Clamp(size*.38f,.45f,.9f),height=MaestroRules.Clamp(size*.24f,.3f,.75f);
            // Evaluate the ellipsoid in the reference surface's own normalized space.
            double ax=px/radius,ay=py/height,az=pz/radius,bx=(x-px)/radius,by=(y-py)/height,bz=(z-pz)/radius;
            // time is the clamped parameter of the segment point nearest the centre. For size 2.4
            // and a drop from (0,0.8,0) to (0,-0.8,0), time is 0.5, the nearest point is the
            // centre, and the check passes though both samples lie outside.
            double segment=bx*bx+by*by+bz*bz,time=segment>1e-7?Math.Max(0,Math.Min(1,-(ax*bx+ay*by+az*bz)/segment)):0;
            var nx=ax+bx*time;var ny=ay+by*time;var nz=az+bz*time;return nx*nx+ny*ny+nz*nz<=1;
        }
        /// <summary>
        /// The flight counts as expired past 2.6 seconds or when elapsed is not finite.
        /// </summary>
        internal static bool FlightExpired(float elapsed){return !MaestroRules.Finite(elapsed)||elapsed>MaestroRules.MountFlightTimeout;}
        internal static void Reference(float t,float duration,float gravity,float p0x,float p0y,float p0z,float v0x,float v0y,float v0z,float shiftX,float shiftY,float shiftZ,float seatVx,float seatVy,float seatVz,out float rx,out float ry,out float rz,out float vx,out float vy,out float vz)
        {
            // Duration is floored at 0.15 and negative time treated as 0, so the divisions below
            // stay finite.
            duration=Math.Max(.15f,duration);float time=Math.Max(0,t);
            if(time>=duration)
            {
                // After the arc, the reference stays at the arc's end plus the full shift, and its
                // velocity switches to the seat's velocity.
                float full=duration;rx=p0x+v0x*full+shiftX;ry=p0y+v0y*full+.5f*gravity*full*full+shiftY;rz=p0z+v0z*full+shiftZ;vx=seatVx;vy=seatVy;vz=seatVz;return;
            }
            // blend is a smoothstep from 0 to 1 and dBlend its time derivative. At the midpoint,
            // blend is 0.5 and dBlend is 1.5 divided by duration.
            float u=time/duration;float blend=u*u*(3-2*u);float dBlend=6*u*(1-u)/duration;
            // Blend the smoothed displacement and its time derivative.
            rx=p0x+v0x*time+shiftX*blend;
            ry=p0y+v0y*time+.5f*gravity*time*time+shiftY*blend;
            rz=p0z+v0z*time+shiftZ*blend;
            vx=v0x+shiftX*dBlend;
            vy=v0y+gravity*time+shiftY*dBlend;
            vz=v0z+shiftZ*dBlend;
        }
        internal static void Steer(float ex,float ey,float ez,float evx,float evy,float evz,out float ax,out float ay,out float az)
        {
            // A spring-damper on position and velocity error. An error of 1 with no velocity error
            // gives 36, while an error of 2 gives 72, which is scaled down to the 42 cap.
            ax=ex*GuideStiffness+evx*GuideDamping;ay=ey*GuideStiffness+evy*GuideDamping;az=ez*GuideStiffness+evz*GuideDamping;
            float magnitude=(float)Math.Sqrt(ax*ax+ay*ay+az*az);if(!MaestroRules.Finite(magnitude)){ax=ay=az=0;return;}
            if(magnitude>GuideMaxAcceleration){float scale=GuideMaxAcceleration/magnitude;ax*=scale;ay*=scale;az*=scale;}
        }
        internal static bool Capture(float x,float y,float z,float relativeVerticalSpeed,float size,float elapsed,float duration)
        {
            if(!MaestroRules.Finite(x)||!MaestroRules.Finite(y)||!MaestroRules.Finite(z)||!MaestroRules.Finite(relativeVerticalSpeed)||!MaestroRules.Finite(size)||size<=0||!MaestroRules.Finite(elapsed))return false;
            // StandUpTime serves here as a fraction of the flight's duration, so capture waits for
            // 55 percent of the flight or 0.2 s, whichever is longer.
            if(elapsed<Math.Max(.2f,duration*StandUpTime)||relativeVerticalSpeed>2.5f)return false;
            // For a size of 2.4, the horizontal semi-axis is 1.2 and the vertical one is 0.768.
            // The point (0.6,0.384,0) scores 0.25 + 0.25 = 0.5 and is inside.
            float major=MaestroRules.Clamp(size*.5f,1,1.5f),height=MaestroRules.Clamp(size*CatchSeconds,.6f,1f);
            return ((x*x+z*z)/(major*major)+(y*y)/(height*height))<=1;
        }
        internal static float CatchStrength(float sinceCatch)
        {
            if(!MaestroRules.Finite(sinceCatch))return 1;
            // Smoothstep from 0.22 at the catch to 1 after 0.32 s. At 0.16 s it gives 0.61, and
            // non-finite input gives full strength.
            float u=MaestroRules.Clamp(sinceCatch/CatchSeconds,0,1);return .22f+.78f*u*u*(3-2*u);
        }
        /// <summary>
        /// Remounting needs a living dog and allows at most three remounts.
        /// </summary>
        internal static bool CanRemount(bool dogAlive,int remounts){return dogAlive&&remounts<MaxRemounts;}
    }
}
