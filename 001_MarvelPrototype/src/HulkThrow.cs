/*
 * Drives two kinds of thrown object. HulkThrownUnit rides on a flung victim: Launch replaces any
 * earlier throw, takes the victim's ability control and balance, sets the velocity of every
 * non-kinematic body and adds contact relays. Stop undoes all of it exactly once, whether reached
 * from FixedUpdate's end checks, OnDisable or OnDestroy. HulkGroundChunkProjectile is a rock held
 * kinematic with its collider off until Launch fires it. Hits are then found both by
 * OnCollisionEnter and by sweeping the path moved since the previous physics step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MarvelPrototype
{
    public sealed class HulkThrownUnit : MonoBehaviour
    {
        private UnitRef victim, source; private HulkCollisionLease ignores;
        private readonly List<SpiderCollisionRelay> relays=new List<SpiderCollisionRelay>();
        private readonly List<Rigidbody> ccd=new List<Rigidbody>();
        private SpiderAbilityControl control; private WebStatus status;
        private readonly HulkHitLedger ledger=new HulkHitLedger();
        /// <summary>
        /// acquired lets Unlock release control only once, finished makes Stop run once, and soft
        /// (an upward throw) turns off contact hits.
        /// </summary>
        private bool acquired, finished, soft;
        /// <summary>
        /// Deadlines: end after ThrownLifetime, collision ignores released after 0.3 s, control and
        /// balance returned after 0.85 s.
        /// </summary>
        private float end, unlockAt, restoreAt;
        private int impacts;

        internal static void Launch(UnitRef unit, UnitRef owner, Vector3 velocity, HulkCollisionLease lease, bool upward)
        {
            var previous=unit.Unit.GetComponent<HulkThrownUnit>();
            // The old throw is stopped first so its control, balance and collision leases are
            // handed back before new ones are taken.
            if (previous) { previous.Stop(); UnityEngine.Object.Destroy(previous); }
            var t=unit.Unit.gameObject.AddComponent<HulkThrownUnit>();
            t.victim=unit; t.source=owner; t.ignores=lease; t.soft=upward;
            t.end=Time.time+HulkRules.ThrownLifetime; t.unlockAt=Time.time+.85f;
            t.restoreAt=Time.time+.3f;
            try{
            // If any acquisition below throws, Stop releases whatever was already taken before the
            // exception is rethrown.
            t.control = SpiderAbilityControl.For(unit); t.control.Acquire(false); t.acquired=true;
            t.status = WebStatus.For(unit); t.status.SuspendBalance(1.2f); t.status.PhysicsOverrides++;
            foreach (var body in unit.Bodies) if (body && !body.isKinematic)
                { body.velocity = Vector3.ClampMagnitude(velocity,34); body.angularVelocity=Vector3.ClampMagnitude(Vector3.Cross(velocity,Vector3.up)*.12f,6); WebCollisionLease.Acquire(body);
                  t.ccd.Add(body); var r=body.gameObject.AddComponent<SpiderCollisionRelay>(); r.Hit=t.Contact; t.relays.Add(r); }
            }catch{ t.Stop(); UnityEngine.Object.Destroy(t); throw; }
        }

        private void FixedUpdate()
        {
            if (finished) return;
            // The throw ends when either unit is gone, the battle is over or the lifetime has
            // passed.
            if (victim==null || !victim.Unit || source==null || !source.Unit || !World.InBattle || Time.time>=end)
            { Stop(); Destroy(this); return; }
            if (ignores!=null && Time.time>=restoreAt) { ignores.Release(); ignores=null; }
            if (Time.time>=unlockAt) Unlock();
            HulkCombat.Cap(victim,34);
        }

        private void Contact(Collision c)
        {
            // Soft throws, contacts slower than 5 and anything after four counted impacts are
            // ignored.
            if (finished || soft || impacts>=4 || source==null || !source.Unit || c.relativeVelocity.magnitude<5) return;
            // Scenery has no unit, so hit is null and the contact still counts.
            var hit=World.Get(c.collider); if (hit==victim || hit==source || hit!=null && hit.Team==source.Team) return;
            var point=c.contacts.Length>0?c.contacts[0].point:victim.Position; int hitId=hit!=null?hit.Id:-1;
            // The ledger decides per target id (-1 for scenery) whether this contact counts; only
            // counted ones use up an impact.
            if (!ledger.Hit(hitId,Time.time,1f,c.relativeVelocity.magnitude)) return; impacts++;
            var velocity=victim.Main?victim.Main.velocity:source.Forward; if(velocity.sqrMagnitude<.1f) velocity=c.relativeVelocity;
            if (hit!=null) HulkCombat.Knock(hit,source,velocity,18,680,1.2f);
            // Hitting a unit costs the victim 320, hitting scenery 180.
            if (victim.Alive) victim.Damage(hit!=null?320:180,velocity,source);
            // The victim and the struck unit are excluded from the burst; 0 stands for no struck
            // unit.
            HulkCombat.Burst(source,point,2.1f,100,5,new HashSet<int>{victim.Id,hit!=null?hit.Id:0});
            HulkEffects.Impact(point,1.6f,new Color(.48f,.43f,.34f),true);
        }

        private void Unlock() { if(acquired && control) control.Release(false);
            // The override count is floored at 0 so an extra release cannot drive it negative.
            if(acquired&&status) { status.PhysicsOverrides=Math.Max(0,status.PhysicsOverrides-1); status.ResumeBalance(); } acquired=false; }
        internal void Stop()
        {
            if (finished) return; finished=true; Unlock(); if(ignores!=null) ignores.Release(); ignores=null;
            foreach(var r in relays) if(r){r.Hit=null;UnityEngine.Object.Destroy(r);} relays.Clear();
            // Each body leased in Launch is released here.
            foreach(var b in ccd) WebCollisionLease.Release(b); ccd.Clear(); ledger.Clear();
        }
        private void OnDisable() { Stop(); }
        private void OnDestroy() { Stop(); }
    }

    public sealed class HulkGroundChunkProjectile : MonoBehaviour
    {
        internal UnitRef Source; internal Rigidbody Body; private MeshCollider shape; private Material material;
        private float end; private Vector3 previous; private bool fired,hit;
        /// <summary>
        /// The setter keeps the current Source when the given component does not resolve to a unit.
        /// </summary>
        public Component ownUnit { get{return Source==null?null:Source.Unit;} set{var source=World.Get(value);if(source!=null)Source=source;} }
        public float damage { get{return 850;} }

        internal static HulkGroundChunkProjectile Create(HulkController owner,Vector3 point,RaycastHit floor)
        {
            HulkAssets.Ensure();
            // Each chunk owns its own material, destroyed in OnDestroy.
            var mat=new Material(HulkAssets.Materials[0]){name="Hulk_LocalGroundChunk",mainTexture=null,color=HulkEffects.GroundColor(floor)};
            var go=HulkAssets.RockObject("Marvel_Hulk_GroundChunk",mat,null); go.transform.position=point;
            go.transform.localScale=Vector3.one*owner.Motor.Size*.61f;
            var c=go.AddComponent<HulkGroundChunkProjectile>(); c.Source=owner.Self; c.material=mat;
            c.end=Time.time+3; c.Body=go.AddComponent<Rigidbody>();
            // Kinematic while held, so Hold can move it with MovePosition; the collider stays off
            // until Launch.
            c.Body.isKinematic=true; c.Body.useGravity=true; c.Body.mass=90;
            c.shape=go.AddComponent<MeshCollider>(); c.shape.sharedMesh=HulkAssets.ChunkMesh; c.shape.convex=true; c.shape.enabled=false;
            return c;
        }
        /// <summary>
        /// Moves toward the hand by at most 20 units per second, and only before launch.
        /// </summary>
        internal void Hold(Vector3 hand) { if(Body && Body.isKinematic) Body.MovePosition(Vector3.MoveTowards(Body.position,hand,20*Time.fixedDeltaTime)); }
        internal void Launch(Vector3 aim)
        {
            // fired makes Launch one-shot.
            if(!Body || fired) return; fired=true; shape.enabled=true; Body.isKinematic=false;
            Body.collisionDetectionMode=CollisionDetectionMode.ContinuousDynamic; Body.interpolation=RigidbodyInterpolation.Interpolate;
            Body.velocity=HulkCombat.Ballistic(Body.position,aim,27,15);
            Body.angularVelocity=new Vector3(3,5,2); end=Time.time+5; previous=Body.position;
            // The chunk ignores every collider of the thrower so it cannot hit him on release.
            foreach(var col in Source.Unit.GetComponentsInChildren<Collider>(true)) if(col) Physics.IgnoreCollision(shape,col,true);
            HulkAudio.Play(HulkSound.Throw,Body.position,.6f);
        }
        private void FixedUpdate()
        {
            if(!World.InBattle || Time.time>=end || !Body || Source==null || !Source.Unit) { Destroy(gameObject); return; }
            // Once reflected, the chunk stops its own logic.
            if(GetComponent<CaptainReflectedProjectile>()){enabled=false;return;}
            // Sweep radius is 0.35 of the largest scale axis: scale 1.5 gives 0.525.
            if(!fired||hit) return; var move=Body.position-previous; float radius=.35f*Mathf.Max( new[]{transform.lossyScale.x,transform.lossyScale.y,transform.lossyScale.z});
            // Hits are tried nearest first, and the sweep stops at the first one that counts, so
            // fast chunks cannot pass through thin targets.
            if(move.sqrMagnitude>.00001f) foreach(var h in Physics.SphereCastAll(previous,radius,move.normalized,move.magnitude,~0,QueryTriggerInteraction.Ignore).OrderBy(d=>d.distance)) if(Impact(h.collider,h.point)) break;
            previous=Body.position; Body.velocity=Vector3.ClampMagnitude(Body.velocity,34); Body.angularVelocity=Vector3.ClampMagnitude(Body.angularVelocity,10);
        }
        private void OnCollisionEnter(Collision c) { if(c.contacts.Length>0) Impact(c.collider,c.contacts[0].point); }
        private bool Impact(Collider collider,Vector3 point)
        {
            if(!fired||hit||!collider||collider==shape||Source==null||!Source.Unit) return false;
            // Allies and the thrower return false so the sweep keeps looking past them.
            if(GetComponent<CaptainReflectedProjectile>()){enabled=false;return true;} var u=World.Get(collider); if(u==Source||u!=null&&u.Team==Source.Team) return false;
            var shield=collider.GetComponent<CaptainShieldContact>();
            // A successful reflection returns true to end the sweep without damage.
            if(shield&&shield.Shield&&shield.Shield.TryReflect(Body,transform,-Body.velocity.normalized)){enabled=false;return true;}
            hit=true; Vector3 direction=Body.velocity.normalized;
            if(u!=null) HulkCombat.Knock(u,Source,direction,20,damage,1.2f);
            HulkCombat.Burst(Source,point,4.2f,300,12,new HashSet<int>{u!=null?u.Id:0});
            HulkEffects.Impact(point,4,new Color(material.color.r,material.color.g,material.color.b),true);
            // After a hit the chunk loses its collider, keeps 10% of its speed and lives 0.55 s
            // more.
            shape.enabled=false; Body.velocity*=.1f; end=Time.time+.55f; return true;
        }
        /// <summary>
        /// Only an unlaunched chunk is destroyed; a fired one runs out its own lifetime.
        /// </summary>
        internal void Cancel() { if(!fired) Destroy(gameObject); }
        private void OnDestroy() { if(material) Destroy(material); }
    }
}
