/*
 * Base component for a timed special attack by an owner unit on a target. StartAttack records both
 * units, sets a four-second deadline and maps the concrete subclass to a WebAction. It then asks
 * the owner's WebMotionCoordinator gate for entry, stopping at once if refused and otherwise
 * calling the subclass's Begin. Subclasses register helper objects, ropes, threads, collision
 * listeners and unit locks in the shared lists. Stop tears all of these down exactly once, leaves
 * the gate, reports to the director and destroys the component.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MarvelPrototype
{
    public abstract class SpiderSpecialAttack : MonoBehaviour
    {
        private protected UnitRef owner, target;
        protected SpiderNewAbilities director;
        protected float start, deadline;
        protected bool ended;
        private WebMotionCoordinator coordinator;
        protected readonly List<GameObject> temporary = new List<GameObject>();
        protected readonly List<SpiderCollisionRelay> relays = new List<SpiderCollisionRelay>();
        private protected readonly List<WebStrand> physicalRopes = new List<WebStrand>();
        protected readonly List<WebThread> threads = new List<WebThread>();
        /// <summary>
        /// The dictionary records each non-kinematic body that was given a collision lease. Stop
        /// uses it to release each lease once, however many listeners were added to that body.
        /// </summary>
        private readonly Dictionary<Rigidbody, CollisionDetectionMode> collisionModes = new Dictionary<Rigidbody, CollisionDetectionMode>();
        private readonly List<SpiderAbilityControl> controls = new List<SpiderAbilityControl>();
        /// <summary>
        /// This list runs parallel to controls: entry i records whether controls[i] was acquired as
        /// actor, so Unlock releases it with the same flag.
        /// </summary>
        private readonly List<bool> actorControls = new List<bool>();
        internal bool Running { get { return !ended; } }
        internal bool Involves(UnitRef unit) { return owner == unit || target == unit; }
        internal void StartAttack(SpiderNewAbilities parent, UnitRef hero, UnitRef enemy)
        {
            // Invalid compares against this deadline, so subclasses that poll it end four seconds
            // after the start.
            director = parent; owner = hero; target = enemy; start = Time.time; deadline = start + 4f;
            coordinator = WebMotionCoordinator.For(owner);
            // Any subclass other than the three tested here falls through to EnemyThrow.
            WebAction kind = this is SpiderCocoonThrow ? WebAction.Cocoon :
                             this is SpiderDoubleWebKick ? WebAction.DoubleWebKick :
                             this is SpiderWebGroundSlam ? WebAction.Slam : WebAction.EnemyThrow;
            // A refused entry ends the attack before Begin runs, which destroys this component.
            if (!coordinator.Gate.Enter(kind, this)) { Stop(); return; }
            Begin();
        }
        protected abstract void Begin();
        /// <summary>
        /// Each call acquires and records one lock. Locking the same unit twice needs two releases,
        /// which Unlock performs by walking the list.
        /// </summary>
        private protected void Lock(UnitRef unit, bool actor = false)
        {
            SpiderAbilityControl c = SpiderAbilityControl.For(unit);
            c.Acquire(actor); controls.Add(c); actorControls.Add(actor);
        }
        protected void Unlock()
        {
            for (int i = 0; i < controls.Count; ++i) if (controls[i]) controls[i].Release(actorControls[i]);
            controls.Clear(); actorControls.Clear();
        }
        protected Transform Attachment(Transform parent, Vector3 position)
        {
            GameObject go = new GameObject("Marvel_NewWebAttachment");
            go.transform.SetParent(parent, false); go.transform.position = position;
            temporary.Add(go); return go.transform;
        }
        /// <summary>
        /// Every call adds a new relay component, even to a body that is already listened to. The
        /// lease is taken only on the first call for a body.
        /// </summary>
        protected void Listen(Rigidbody body, Action<Collision> hit)
        {
            if (!body) return;
            if (!body.isKinematic && !collisionModes.ContainsKey(body)) { collisionModes[body] = body.collisionDetectionMode; WebCollisionLease.Acquire(body); }
            SpiderCollisionRelay relay = body.gameObject.AddComponent<SpiderCollisionRelay>(); relay.Hit = hit; relays.Add(relay);
        }
        protected void ReleaseAction()
        {
            if (coordinator) coordinator.Gate.Leave(this);
        }
        protected void ClearThreads()
        {
            foreach (WebStrand s in physicalRopes) s.Release();
            physicalRopes.Clear();
            foreach (WebThread t in threads) if (t) t.Expire();
            threads.Clear();
            foreach (GameObject g in temporary) if (g) Destroy(g);
            temporary.Clear();
        }
        protected bool Invalid { get { return owner == null || !owner.Alive || target == null || !target.Alive || !World.InBattle || Time.time >= deadline; } }
        internal virtual void Stop()
        {
            // The flag makes repeated calls return early. Destroy(this) below triggers OnDisable
            // and OnDestroy, which call Stop again.
            if (ended) return; ended = true;
            ReleaseAction();
            ClearThreads();
            Unlock();
            // Destroy takes effect later, so Hit is cleared first to keep a relay from calling
            // back into this stopped attack.
            foreach (SpiderCollisionRelay r in relays) if (r) { r.Hit = null; Destroy(r); }
            relays.Clear();
            foreach (KeyValuePair<Rigidbody, CollisionDetectionMode> kv in collisionModes) if (kv.Key) WebCollisionLease.Release(kv.Key);
            collisionModes.Clear();
            if (director) director.Completed(this);
            Destroy(this);
        }
        void OnDisable() { Stop(); } void OnDestroy() { Stop(); }
    }
}
