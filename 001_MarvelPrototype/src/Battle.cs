/*
 * Holds combat helpers for webbed and web-casting units: a per-thread attack tag, a component that
 * pins a living victim to nearby surfaces and hands a dead one to a corpse cocoon, a component
 * that briefly steers a casting hand, and a counted lease on a rigidbody's collision mode.
 * WebCocoon and WebCastPose are MonoBehaviours that are found or added on the unit's object,
 * configured by static or instance calls, and then run on their own in FixedUpdate.
 * WebCollisionLease is static and keeps its counts in one dictionary, so every Acquire on a body
 * must be matched by one Release.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace MarvelPrototype {
    internal static class MarvelAttackTag {
        /// <summary>
        /// ThreadStatic gives each thread its own copy, so a tag set on one thread is never seen on
        /// another, and each thread starts with null.
        /// </summary>
        [ThreadStatic] internal static string Current;
        /// <summary>
        /// Runs an action with the per-thread attack tag set, restoring the
        /// prior tag afterward.
        /// Nested calls would otherwise overwrite the tag permanently.
        /// </summary>
        internal static void Run(string tag, Action action) {
            var prior = Current;
            Current = tag;
            try {
                action();
            } finally {
                Current = prior;
            }
        }
    }

    /// <summary>
    /// Tracks a victim through a live hold window from start up to end, and after death through a
    /// 10-second corpse phase; Holding is true only inside a live window.
    /// </summary>
    public sealed class WebCocoon : MonoBehaviour {
        private UnitRef unit;
        private float start;
        private float end;
        private float watchUntil;
        private float deathAt;
        private bool liveHold;
        private bool dead;
        private readonly List<WebStrand> ropes=new List<WebStrand>();
        internal bool Holding {get{return liveHold && !dead && Time.time>=start && Time.time<end;}}
        /// <summary>
        /// Reuses or adds the component and pushes the watch window 6 seconds ahead; while no hold
        /// is active, FixedUpdate destroys the component once that window has passed.
        /// </summary>
        internal static void WatchDeath(UnitRef victim){
            if(victim==null||!victim.Unit||!victim.Main) return;
            var c=victim.Unit.GetComponent<WebCocoon>();
            if(!c) c=victim.Unit.gameObject.AddComponent<WebCocoon>();
            c.unit=victim;
            c.watchUntil=Time.time+6f;
        }
        /// <summary>
        /// Example: with delay 0 and seconds 2, start is now+.45 and end is now+2.45, so balance is
        /// suspended for 2.45 seconds. The call is ignored while the victim is dead-cocooned or a
        /// hold is still running.
        /// </summary>
        internal static void Bind(UnitRef victim,float seconds,bool ground,float delay=0f){
            if(victim==null||!victim.Unit||!victim.Main) return;
            WatchDeath(victim);
            // Cannot be null here, because WatchDeath has just passed the same checks and added
            // the component if it was missing.
            var current=victim.Unit.GetComponent<WebCocoon>();
            if(current.dead || (current.liveHold && Time.time<current.end)) return;
            current.liveHold=true;
            current.start=Time.time+Mathf.Max(delay,.45f);
            current.end=current.start+seconds;
            WebStatus.For(victim).SuspendBalance(current.end-Time.time);
            victim.AddVelocity(victim.Forward*2.1f+Vector3.down*1.3f,3f);
        }
        /// <summary>
        /// Runs once per hold, because a non-empty rope list returns. Each of the five anchors with
        /// a non-kinematic body and a surface within 3×scale gets one strand that lasts for the
        /// rest of the hold, at least .1 seconds.
        /// </summary>
        private void LivingPins(){
            if(ropes.Count>0) return;
            var p=WebPhysicsSystem.For(unit);
            foreach(var anchor in new[]{unit.Torso,unit.LeftHand,unit.RightHand,unit.LeftFoot,unit.RightFoot}){
                var body=anchor?anchor.GetComponentInParent<Rigidbody>():null; RaycastHit hit;
                if(body && !body.isKinematic && WebSurfaces.Nearest(body.position,3f*unit.Scale,out hit,true)){
                    var strand=p.Pin(unit,body,hit,.12f*unit.Scale,Mathf.Max(.1f,end-Time.time),false);
                    if(strand!=null) ropes.Add(strand);
                }
            }
        }
        /// <summary>
        /// Called only after death; the SpiderWebCocoon is added once, and then this component
        /// frees its own strands and removes itself.
        /// </summary>
        private void Corpse(){
            if(unit.Alive) return;
            if(!unit.Unit.GetComponent<SpiderWebCocoon>())
                unit.Unit.gameObject.AddComponent<SpiderWebCocoon>().Begin(unit,10f);
            Release();
            Destroy(this);
        }
        /// <summary>
        /// The order matters: teardown when the unit is gone, inactive or out of battle; then the
        /// switch into the dead state; then the dead phase; then the end of a hold; then idle
        /// watching; then waiting for start; and finally pinning.
        /// </summary>
        private void FixedUpdate(){
            if(unit==null||!unit.Unit||!unit.Unit.gameObject.activeInHierarchy||!World.InBattle){Release();Destroy(this);return;}
            if(!unit.Alive && !dead){dead=true;liveHold=false;deathAt=Time.time;end=deathAt+10f;ClearSilk();}
            // The body must stay dead for .5 seconds before Corpse hands it over; otherwise the
            // dead phase ends at the 10-second mark.
            if(dead){if(Time.time>=end){Release();Destroy(this);return;} if(Time.time>=deathAt+.5f) Corpse();return;}
            if(liveHold && Time.time>=end){liveHold=false;ClearSilk();}
            if(!liveHold){if(Time.time>=watchUntil){Release();Destroy(this);} return;}
            if(Time.time<start) return;
            LivingPins();
        }
        private void ClearSilk(){foreach(var rope in ropes)rope.Release();ropes.Clear();}
        private void Release() {
            ClearSilk();
            liveHold = false;
        }
        /// <summary>
        /// Both hooks free the strands, so pins do not outlive a disabled or destroyed component.
        /// </summary>
        private void OnDisable() { Release(); }
        private void OnDestroy() { Release(); }
    }

    /// <summary>
    /// Pulls the casting hand's rigidbody toward a point in front of the torso for .22 seconds on a
    /// throw and .18 seconds otherwise.
    /// </summary>
    public sealed class WebCastPose : MonoBehaviour {
        private UnitRef owner;
        private UnitRef target;
        private Transform hand;
        private float end;
        private bool grenade;
        /// <summary>
        /// Reuses any existing component, and the owner is reassigned on every call.
        /// </summary>
        internal static WebCastPose For(UnitRef unit){
            var pose=unit.Unit.GetComponent<WebCastPose>();
            if(!pose) pose=unit.Unit.gameObject.AddComponent<WebCastPose>();
            pose.owner=unit; return pose;
        }
        internal void Cast(Transform wrist,UnitRef enemy,bool throwing){
            hand=wrist;target=enemy;grenade=throwing;end=Time.time+(throwing?.22f:.18f);
        }
        private void FixedUpdate(){
            // These early exits leave end unchanged, while the cancels below set end to 0, so a
            // blocked pose does not come back later in the same window.
            if(Time.time>=end||owner==null||!owner.Alive||!owner.Active||!World.InBattle||!hand||target==null||!target.Alive) return;
            var dome=GetComponent<IronSpiderController>();
            if(dome && dome.BlockNormal){end=0f;return;}
            var status=GetComponent<WebStatus>();
            if(status && (status.Held || status.Shock)){end=0f;return;}
            var gate=GetComponent<WebMotionCoordinator>();
            if(gate && gate.Gate.State!=WebAction.Idle && gate.Gate.State!=WebAction.WebGrenade){end=0f;return;}
            var rb=hand.GetComponentInParent<Rigidbody>();
            if(!rb || rb.isKinematic) return;
            var toward=UnitRef.Flat(target.Position-owner.Position).normalized;
            var side=Vector3.Cross(Vector3.up,toward);
            bool left=hand==owner.LeftHand;
            // The side vector points to the unit's right, so a right hand aims .22×scale right and
            // a left hand .22×scale left, .61×scale toward the target, and .18 or .04 up.
            var goal=(owner.Torso?owner.Torso.position:owner.Position)
                +toward*.61f*owner.Scale+side*(left?-.22f:.22f)*owner.Scale
                +Vector3.up*(grenade?.18f:.04f)*owner.Scale;
            // Acts as a spring-damper: 13 times the offset minus the current velocity, clamped per
            // step; at scale 1 and a .02 fixed step, the hand changes speed by at most .36 per
            // step.
            rb.AddForce(Vector3.ClampMagnitude((goal-rb.position)*13f-rb.velocity,18f*owner.Scale*Time.fixedDeltaTime),
                ForceMode.VelocityChange);
        }
        private void OnDisable(){end=0f;hand=null;target=null;}
    }

    /// <summary>
    /// A reference-counting lease for temporary continuous collision detection.
    /// Overlapping leases must restore exactly once.
    /// </summary>
    internal static class WebCollisionLease {
        /// <summary>
        /// Original is the mode seen at the first Acquire, and Count is the number of open
        /// acquires.
        /// </summary>
        private sealed class Lease { internal CollisionDetectionMode Original; internal int Count; }
        private static readonly Dictionary<Rigidbody, Lease> leases=new Dictionary<Rigidbody,Lease>();
        internal static void Acquire(Rigidbody body){
            if(!body || body.isKinematic) return;
            // Only the first acquire records the original mode, so later acquires cannot capture
            // ContinuousDynamic as the original.
            if(!leases.TryGetValue(body,out var lease)) leases.Add(body,lease=new Lease{Original=body.collisionDetectionMode});
            lease.Count++;
            body.collisionDetectionMode=CollisionDetectionMode.ContinuousDynamic;
        }
        internal static void Release(Rigidbody body){
            // The reference comparison still finds the entry for a destroyed Rigidbody, so its
            // entry can still be removed; a release with no lease is ignored.
            if((object)body==null || !leases.TryGetValue(body,out var lease)) return;
            // Example: two acquires give Count 2; the first release leaves 1 and returns, and the
            // second restores the mode.
            if(--lease.Count>0) return;
            // A body that is kinematic by now gets ContinuousSpeculative rather than its recorded
            // mode.
            if(body) body.collisionDetectionMode=body.isKinematic?CollisionDetectionMode.ContinuousSpeculative:lease.Original;
            leases.Remove(body);
        }
    }
}
