/*
 * Runs Black Widow's physical projectiles and her grab-and-throw melee. WidowProjectile is set up
 * once through Begin. Each FixedUpdate then sweeps a sphere along the path moved since the last
 * step, so a shot that travels far in one step still registers what it crossed. The first contact
 * Hit accepts decides the outcome by kind, and Cancel then unregisters the projectile from its
 * system and destroys it. WidowTakedown starts through Begin once Can approves the target, then
 * Step drives it each tick through reach, grip, twist, release and a wait for a floor impact; Stop
 * reverts its physics changes and reports back to the combat AI.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace MarvelPrototype;

public sealed class WidowProjectile : MonoBehaviour
{
    public Component ownUnit;
    public float damage;
    WidowsBiteSystem system;
    UnitRef owner;
    WidowProjectileKind kind;
    Rigidbody body;
    SphereCollider shape;
    Vector3 previous;
    /// <summary>
    /// Lifetime deadline in Time.time seconds; fuse is read only for Smoke.
    /// </summary>
    float end;
    float fuse;
    /// <summary>
    /// Set by Cancel or a reflection hand-off so that later physics callbacks do nothing.
    /// </summary>
    bool done;
    Action<Collider, Vector3, Vector3> callback;

    internal void Begin(WidowsBiteSystem parent, UnitRef source, WidowProjectileKind type, Vector3 velocity, Action<Collider, Vector3, Vector3> contact)
    {
        system = parent;
        owner = source;
        ownUnit = source.Unit;
        kind = type;
        callback = contact;
        // Lifetimes: Bullet 1.1 s, Bite 0.33 s, Hook 0.65 s, and any other kind (Smoke) 1.15 s.
        end = Time.time + (type == WidowProjectileKind.Bullet ? 1.1f : type == WidowProjectileKind.Bite ? 0.33f : type == WidowProjectileKind.Hook ? 0.65f : 1.15f);
        // 0.72 s is shorter than Smoke's 1.15 s lifetime, so an airborne grenade bursts before it
        // times out.
        fuse = Time.time + 0.72f;
        // Seeds the sweep start for the first FixedUpdate.
        previous = transform.position;
        // Hook and Smoke carry zero damage because Hit sends them down their own branches before
        // any damage is dealt.
        damage = type == WidowProjectileKind.Bullet ? 24 : type == WidowProjectileKind.Bite ? 38 : 0;
        GameObject visual = BlackWidowAssets.Part(type == WidowProjectileKind.Hook ? "Hook" : type == WidowProjectileKind.Smoke ? "SmokeGrenade" : "Bullet", transform);
        if (type == WidowProjectileKind.Bite)
        {
            visual.transform.localScale = Vector3.one * 0.6f;
            // Bite reuses the Bullet mesh at 0.6 scale, with eight material slots all set to the
            // Electric material.
            visual.GetComponent<MeshRenderer>().sharedMaterials = Enumerable.Repeat(BlackWidowAssets.Electric, 8).ToArray();
        }
        body = gameObject.AddComponent<Rigidbody>();
        body.mass = type == WidowProjectileKind.Smoke ? 0.18f : 0.02f;
        // Only Smoke is heavier and falls, so it arcs like a thrown grenade while the other kinds
        // fly straight.
        body.useGravity = type == WidowProjectileKind.Smoke;
        body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
        body.interpolation = RigidbodyInterpolation.Interpolate; body.velocity = velocity;
        shape = gameObject.AddComponent<SphereCollider>();
        shape.radius = type == WidowProjectileKind.Smoke ? 0.058f : type == WidowProjectileKind.Hook ? 0.025f : 0.018f;
        // Only units on the owner's team at spawn time, the owner included, have their colliders
        // and Captain shield colliders ignored, so shots pass through allies.
        foreach (UnitRef ally in World.Units.Where(u => (bool)u.Unit && u.Team == source.Team))
        {
            foreach (Collider c in ally.Unit.GetComponentsInChildren<Collider>()) if ((bool)c) Physics.IgnoreCollision(shape, c);
            var shield = ally.Unit.GetComponent<CaptainController>();
            if ((bool)shield && (bool)shield.Shield && (bool)shield.Shield.Collider) Physics.IgnoreCollision(shape, shield.Shield.Collider);
        }
    }

    void FixedUpdate()
    {
        if (done) return;
        // A Captain reflection hands the object off: it stops tracking and unregisters but is not
        // destroyed. Setting enabled to false fires OnDisable, which sees the same component and
        // skips Cancel.
        if (GetComponent<CaptainReflectedProjectile>()) { done = true; if ((bool)system) system.Forget(this); callback = null; enabled = false; return; }
        if (owner == null || !owner.Unit || !owner.Alive || !body || !World.InBattle || Time.time >= end) { Cancel(); return; }
        if (kind == WidowProjectileKind.Smoke && Time.time >= fuse) { WidowSmoke.Spawn(owner, body.position); Cancel(); return; }
        // The 0.000001 threshold on squared length means the sweep is skipped for moves shorter
        // than 0.001 units.
        Vector3 delta = body.position - previous;
        if (delta.sqrMagnitude > 0.000001f)
        {
            // Hits come nearest first; Hit returns false for ignorable colliders so the loop moves
            // on. A true result returns before previous is updated, because the projectile is
            // finished.
            foreach (var hit in Physics.SphereCastAll(previous, shape.radius, delta.normalized, delta.magnitude, ~0, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
                if (Hit(hit.collider, hit.point, hit.normal)) return;
        }
        previous = body.position;
    }

    void OnCollisionEnter(Collision c)
    {
        // Fallback for solver-reported collisions, using only the first contact point.
        if (c.contacts.Length != 0) Hit(c.collider, c.contacts[0].point, c.contacts[0].normal);
    }

    bool Hit(Collider collider, Vector3 point, Vector3 normal)
    {
        // Returns false for its own colliders, allies and friendly shields so a sweep can continue
        // past them; true means the projectile was used up.
        if (done || !collider || collider.transform == transform || collider.transform.IsChildOf(transform)) return false;
        UnitRef unit = World.Get(collider);
        if (unit != null && unit.Team == owner.Team) return false;
        var contact = collider.GetComponent<CaptainShieldContact>();
        if ((bool)contact && (bool)contact.Shield)
        {
            if (contact.Shield.Captain.Self.Team == owner.Team) return false;
            // Only bullets can be reflected; if TryReflect fails, the bullet falls through and is
            // consumed like any other hit.
            if (kind == WidowProjectileKind.Bullet && contact.Shield.TryReflect(body, transform, normal)) return true;
        }
        if (kind == WidowProjectileKind.Smoke) { WidowSmoke.Spawn(owner, point); Cancel(); return true; }
        // The callback is taken and cleared before it is invoked, so the hook reports at most one
        // contact.
        if (kind == WidowProjectileKind.Hook) { Action<Collider, Vector3, Vector3> dock = callback; callback = null; dock?.Invoke(collider, point, normal); Cancel(); return true; }
        // Hitting a non-unit surface or a dead unit deals no damage and plays no effect; the shot
        // is simply cancelled.
        if (unit != null && unit.Alive)
        {
            // Knockback direction comes from the current travel direction.
            unit.Damage(damage, body.velocity.normalized, owner);
            if (kind == WidowProjectileKind.Bite) { WidowShock.Apply(unit, owner, 0.85f); WidowEffects.Shock(unit); }
            else WidowEffects.Impact(point);
        }
        Cancel(); return true;
    }

    /// <summary>
    /// Guarded by done, so repeated calls from FixedUpdate, Hit and OnDisable act once. system is
    /// nulled before Destroy, so the OnDestroy that follows does not call Forget a second time.
    /// </summary>
    internal void Cancel()
    {
        if (done) return; done = true; callback = null;
        if ((bool)system) system.Forget(this);
        system = null; Destroy(gameObject);
    }

    void OnDisable() { if (!GetComponent<CaptainReflectedProjectile>()) Cancel(); }
    /// <summary>
    /// Covers destruction that does not go through Cancel.
    /// </summary>
    void OnDestroy() { callback = null; if ((bool)system) system.Forget(this); }
}

public sealed class WidowTakedown : MonoBehaviour
{
    /// <summary>
    /// Original angular and slerp drives of each victim joint, restored on release.
    /// </summary>
    readonly Dictionary<ConfigurableJoint, JointDrive[]> drives = new();
    readonly List<SpiderCollisionRelay> relays = new();
    /// <summary>
    /// Victim bodies holding a WebCollisionLease, released in Stop.
    /// </summary>
    readonly List<Rigidbody> ccd = new();
    BlackWidowCombatAI widow;
    UnitRef victim;
    NativeHeroRig rig;
    WidowAttack move;
    ConfigurableJoint joint;
    SpiderAbilityControl control;
    WebStatus status;
    HulkCollisionLease collisions;
    float start, end;
    /// <summary>
    /// locked means ability control was acquired; impact and bite each let their effect fire once.
    /// </summary>
    bool ended, gripped, released, locked, impact, bite;
    Vector3 heading;
    /// <summary>
    /// Victim mass divided by widow mass, with the widow mass clamped to at least 1.
    /// </summary>
    float ratio;

    /// <summary>
    /// Rejects missing, dead or allied targets. Hulk, Iron Man, Thor, and an Iron Spider with
    /// BlockNormal set are passed as immune, together with mass ratio, scale ratio and web-held
    /// state, to WidowRules.CanThrow.
    /// </summary>
    internal static bool Can(BlackWidowCombatAI owner, UnitRef v)
    {
        if (v == null || !v.Alive || v.Team == owner.Self.Team) return false;
        WebStatus web = v.Unit.GetComponent<WebStatus>();
        var hulk = v.Unit.GetComponent<HulkController>();
        var man = v.Unit.GetComponent<IronManController>();
        var spider = v.Unit.GetComponent<IronSpiderController>();
        var thor = v.Unit.GetComponent<ThorController>();
        bool midImmune = hulk || man || thor || spider && spider.BlockNormal;
        return WidowRules.CanThrow(HulkCombat.Mass(v)/Mathf.Max(1,HulkCombat.Mass(owner.Self)), v.Scale/owner.Self.Scale, web && web.Held, v.Alive, midImmune);
    }

    internal bool Begin(BlackWidowCombatAI owner, UnitRef enemy, WidowAttack kind)
    {
        if (!Can(owner, enemy)) return false;
        widow = owner; victim = enemy; move = kind; rig = NativeHeroRig.For(enemy); start = Time.time; end = Time.time + 1.35f;
        ratio = HulkCombat.Mass(victim)/Mathf.Max(1,HulkCombat.Mass(owner.Self));
        heading = owner.Facing;
        // Requires a rig with head and torso, and range of at most 3.1 times the widow's scale
        // (3.1 units at scale 1).
        if (!rig.Head || !rig.Torso || Vector3.Distance(owner.Self.Position, enemy.Position) > 3.1f*owner.Self.Scale) return false;
        owner.Visual.Switch(WidowWeapon.Unarmed);
        // Only the Takedown move leaps; other moves grab from the ground.
        if (kind == WidowAttack.Takedown) owner.Motor.Jump(heading, 3.8f, 3.6f);
        return true;
    }

    internal void Step()
    {
        if (ended) return;
        float age = Time.time-start;
        if (!widow || !widow.Self.Alive || victim == null || !victim.Alive || !World.InBattle || Time.time >= end || !rig.Head || !CanWhileRunning()) { Stop(); return; }
        // The aim point sits 0.13 times victim scale below the head; side is horizontal and
        // perpendicular to the heading.
        Vector3 target = rig.Head.position - Vector3.up*0.13f*victim.Scale, side = Vector3.Cross(Vector3.up,heading);
        bool shoulder = move == WidowAttack.Takedown;
        // Reach phase: a Takedown straddles the head with both feet 0.16 times victim scale to
        // each side, while other moves reach with the hands for the victim's left limb or head.
        if (!gripped)
        {
            widow.Motor.Drive(heading,5.4f,victim);
            if (shoulder) { widow.Motor.Pose(widow.Motor.FootL,target-side*0.16f*victim.Scale,145); widow.Motor.Pose(widow.Motor.FootR,target+side*0.16f*victim.Scale,145); }
            else { widow.Motor.Pose(widow.Motor.Right,rig.Left?rig.Point(rig.Left):target,140); widow.Motor.Pose(widow.Motor.Left,target,125); }
            Rigidbody source = shoulder?widow.Motor.FootR:widow.Motor.Right;
            Rigidbody mid = shoulder?rig.Head:(rig.Left?rig.Left:rig.Head); Vector3 point=rig.Point(mid);
            // A missing limb yields distance 100, so no grip can form.
            float distance=source?Vector3.Distance(widow.Motor.Point(source),point):100;
            // A grip needs at least 0.14 s of reach, the limb within 0.45 times victim scale of
            // the grip point, and a clear path.
            if (age>0.14f && distance<0.45f*victim.Scale && World.ClearPath(widow.Self,widow.Motor.Point(source),point,victim)) Grip(mid,point);
            // A reach with no grip after 0.57 s ends the move.
            if (age>0.57f && !gripped) Stop();
            // Returning here skips the speed caps at the end while reaching.
            return;
        }
        else if (!released)
        {
            Vector3 axis = shoulder?side:Vector3.up;
            // Takedown twists around the side axis at 45, other moves around vertical at 28, both
            // scaled by ForceScale(ratio); the widow gets an opposing 18.
            float torque = (shoulder?45:28)*WidowRules.ForceScale(ratio);
            rig.Torso.AddTorque(axis*torque,ForceMode.Acceleration);
            widow.Self.Main.AddTorque(-axis*18,ForceMode.Acceleration);
            if (shoulder) { widow.Motor.Pose(widow.Motor.FootL,target-side*0.18f*victim.Scale,110); widow.Motor.Pose(widow.Motor.FootR,target+side*0.18f*victim.Scale,110); }
            else widow.Motor.Pose(widow.Motor.FootR,rig.Torso.position,115);
            widow.Motor.Pose(widow.Motor.Left,target,100); widow.Motor.Pose(widow.Motor.Right,target,100);
            // BiteGrapple bites once, after 0.38 s.
            if (move==WidowAttack.BiteGrapple && !bite && age>0.38f) { bite=true; widow.Bite.Touch(victim); }
            // At 0.8 s the victim is thrown forward and down and the widow kicks back. Step keeps
            // running until the 1.35 s deadline so FloorImpact can still land.
            if (age > 0.8f)
            {
                released=true; ReleaseGrip();
                victim.AddVelocity(heading*2.5f*WidowRules.ForceScale(ratio)+Vector3.down*3.4f,5); WebStatus.For(victim).SuspendBalance(0.55f);
                widow.Self.AddVelocity(-heading*1.8f+Vector3.up*0.7f,2.5f);
            }
        }
        // Runs during the grip and after release, calling HulkCombat.Cap with 13 and limiting the
        // widow's motor.
        HulkCombat.Cap(victim,13); widow.Motor.Limit();
    }

    /// <summary>
    /// Abort checks: a Hulk whose Clock is used, a blocking Iron Spider, a vanished joint while
    /// still gripping, the pair at least 3.8 times widow scale apart, or joint anchors drifted 1
    /// victim scale or more apart.
    /// </summary>
    bool CanWhileRunning()
    {
        var hulk=victim.Unit.GetComponent<HulkController>(); var spider=victim.Unit.GetComponent<IronSpiderController>();
        if (hulk && hulk.Clock.Used || spider && spider.BlockNormal) return false;
        if (gripped && !released && !joint) return false;
        if (Vector3.Distance(victim.Position,widow.Self.Position)>=3.8f*widow.Self.Scale) return false;
        return !joint || !joint.connectedBody || Vector3.Distance(joint.transform.TransformPoint(joint.anchor),joint.connectedBody.transform.TransformPoint(joint.connectedAnchor))<1f*victim.Scale;
    }

    /// <summary>
    /// Takes the victim's abilities, adds one physics override, suspends balance for 1.1 s, makes
    /// victim joints limp and pins the gripped body to the widow with a locked joint.
    /// </summary>
    void Grip(Rigidbody body, Vector3 point)
    {
        control=SpiderAbilityControl.For(victim); control.Acquire(false); locked=true;
        status=WebStatus.For(victim); status.PhysicsOverrides++; status.SuspendBalance(1.1f);
        collisions=new HulkCollisionLease(widow.Self,victim);
        foreach (ConfigurableJoint part in victim.Unit.GetComponentsInChildren<ConfigurableJoint>(true))
        {
            drives[part]=new[]{part.angularXDrive,part.angularYZDrive,part.slerpDrive};
            JointDrive zero=new JointDrive{positionSpring=0,positionDamper=0.8f,maximumForce=0};
            part.angularYZDrive=part.slerpDrive=part.angularXDrive=zero;
        }
        // Both anchors come from the same world point, so the joint starts with no offset between
        // bodies.
        joint=body.gameObject.AddComponent<ConfigurableJoint>(); joint.autoConfigureConnectedAnchor=false;
        joint.connectedBody=widow.Self.Main; joint.anchor=body.transform.InverseTransformPoint(point);
        joint.connectedAnchor=widow.Self.Main.transform.InverseTransformPoint(point);
        joint.xMotion=joint.yMotion=joint.zMotion=joint.angularXMotion=joint.angularYMotion=joint.angularZMotion=ConfigurableJointMotion.Locked;
        // Scaled by the lighter body: mass 60 gives spring 9600, damper 1080, max force 18000,
        // break force 45000 and break torque 30000.
        joint.enableCollision=false; float mass=Mathf.Min(HulkCombat.Mass(widow.Self),HulkCombat.Mass(victim));
        JointDrive grip=new JointDrive{positionSpring=mass*160,positionDamper=mass*18,maximumForce=mass*300};
        joint.xDrive=joint.yDrive=joint.zDrive=grip; joint.breakForce=mass*750; joint.breakTorque=mass*500; gripped=true;
        // Each victim body gets a collision lease and a relay that forwards collisions to
        // FloorImpact.
        foreach (Rigidbody part in victim.Bodies) if (part)
        {
            WebCollisionLease.Acquire(part); ccd.Add(part);
            var relay=part.gameObject.AddComponent<SpiderCollisionRelay>(); relay.Hit=FloorImpact; relays.Add(relay);
        }
    }

    void FloorImpact(Collision c)
    {
        // Counts once, only after release, only against non-unit colliders, and only at relative
        // speed of at least 2.5.
        if (ended || !released || impact || !c.collider || World.Get(c.collider) != null || c.relativeVelocity.magnitude<2.5f || victim==null || !victim.Alive) return;
        // At least one contact normal must face mostly upward (y above 0.25).
        bool floor=false; foreach(var point in c.contacts) if (point.normal.y>0.25f) floor=true;
        if (!floor) return;
        // Damage: 78 for Takedown, 48 for BiteGrapple, 55 otherwise.
        impact=true; victim.Damage(move==WidowAttack.Takedown?78:move==WidowAttack.BiteGrapple?48:55,heading,widow.Self);
        WidowEffects.Impact(c.contacts.Length!=0?c.contacts[0].point:victim.Position);
        if(victim.Alive) WebStatus.For(victim).SuspendBalance(0.65f);
    }

    /// <summary>
    /// Each undo step clears its own state, so a second call from Stop after the 0.8 s release
    /// finds nothing left to undo.
    /// </summary>
    void ReleaseGrip()
    {
        if ((bool)joint) { joint.xDrive=joint.yDrive=joint.zDrive=new JointDrive(); joint.connectedBody=null; Destroy(joint); joint=null; }
        // PhysicsOverrides is clamped at zero so it never goes negative.
        if (locked) { if ((bool)control) control.Release(false); locked=false; if ((bool)status) { status.PhysicsOverrides=Math.Max(0,status.PhysicsOverrides-1); status.ResumeBalance(); } }
        // Original drives are written back only while the victim lives.
        foreach (var pair in drives) if ((bool)pair.Key && victim!=null && victim.Alive)
        {
            pair.Key.angularXDrive=pair.Value[0]; pair.Key.angularYZDrive=pair.Value[1]; pair.Key.slerpDrive=pair.Value[2];
        }
        drives.Clear(); if(collisions!=null) collisions.Release(); collisions=null;
    }

    /// <summary>
    /// Destroy(this) triggers OnDisable and OnDestroy, which call Stop again and return at the
    /// ended check.
    /// </summary>
    internal void Stop()
    {
        if (ended) return; ended=true; ReleaseGrip();
        foreach (var relay in relays) if ((bool)relay){relay.Hit=null;Destroy(relay);} relays.Clear();
        foreach (var body in ccd) WebCollisionLease.Release(body); ccd.Clear();
        if ((bool)widow) widow.TakedownFinished(this);
        Destroy(this);
    }

    void OnDisable() { Stop(); }
    void OnDestroy() { Stop(); }
}
