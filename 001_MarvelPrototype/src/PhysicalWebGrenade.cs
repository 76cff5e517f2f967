/*
 * Throws a small physics web grenade from a hero's hand and webs enemies around the point where it
 * bursts. Launch claims the owner's WebGrenade gate slot and ability control, then aims a
 * ballistic throw at the target torso with some lead. FixedUpdate sweeps the path between physics
 * steps. It cancels the throw if the owner dies, blocks or the battle ends, and bursts it after a
 * fuse. Burst either pins each enemy to a nearby surface through WebSurfaceRestraint or knocks it
 * back and ropes it to a neighbour. Finish hands back the gate slot and control exactly once and
 * destroys the object.
 */
namespace MarvelPrototype;

using System.Linq;
using UnityEngine;

public sealed class PhysicalWebGrenade:MonoBehaviour{
    UnitRef owner;
    Rigidbody body;
    SphereCollider shape;
    float expires;
    bool done;
    Vector3 previous;
    WebMotionCoordinator coordinator;
    SpiderAbilityControl control;

    internal UnitRef Owner=>owner;

    internal void Cancel()=>Finish();

    internal static void Launch(UnitRef source,Transform hand,UnitRef target){
        if(!hand||!target.Torso)return;
        var carrier=new GameObject("Marvel_PhysicalWebGrenade");
        var grenade=carrier.AddComponent<PhysicalWebGrenade>();
        grenade.owner=source;
        grenade.coordinator=WebMotionCoordinator.For(source);
        // If the owner's gate refuses the action, the carrier is removed before any physics or
        // control is set up, so nothing is thrown.
        if(!grenade.coordinator.Gate.Enter(WebAction.WebGrenade,grenade)){UnityEngine.Object.Destroy(carrier);return;}
        grenade.control=SpiderAbilityControl.For(source);
        // Acquire(true) is paired with Release(true) in Finish and OnDestroy.
        grenade.control.Acquire(true);
        carrier.transform.position=hand.position;
        WebGrenadeModel.Attach(carrier.transform);
        grenade.shape=carrier.AddComponent<SphereCollider>();
        grenade.shape.radius=.14f;
        grenade.body=carrier.AddComponent<Rigidbody>();
        grenade.body.mass=.22f;
        grenade.body.collisionDetectionMode=CollisionDetectionMode.ContinuousDynamic;
        // The owner's and allies' colliders are ignored so the grenade cannot burst in the
        // thrower's hand. Only allies present at launch are covered.
        foreach(var c in source.Unit.GetComponentsInChildren<Collider>())Physics.IgnoreCollision(grenade.shape,c);
        foreach(var ally in World.Units.Where(u=>u!=source&&u.Team==source.Team))foreach(var c in ally.Unit.GetComponentsInChildren<Collider>())Physics.IgnoreCollision(grenade.shape,c);
        var aim=target.Torso.position;
        // Flight time is distance over 18, clamped to 0.18–0.75 s. For example, 9 m gives 0.5 s, 2
        // m gives 0.18 s and 20 m gives 0.75 s.
        float travelTime=Mathf.Clamp(Vector3.Distance(hand.position,aim)/18f,.18f,.75f);
        // Leads a moving target by its velocity, capped at 3 m/s, over the flight time. That is at
        // most 1.5 m at 0.5 s.
        if(target.Main)aim+=Vector3.ClampMagnitude(target.Main.velocity,3f)*travelTime;
        // Subtracting gravity × t/2 cancels the drop over the flight. With gravity at −9.81 and t
        // = 0.5, this adds about 2.45 m/s upward. The result is capped at 22 m/s.
        grenade.body.velocity=Vector3.ClampMagnitude((aim-hand.position)/travelTime-Physics.gravity*(travelTime*.5f),22f);
        grenade.body.angularVelocity=new Vector3(7,4,2);
        grenade.expires=Time.time+1.1f;
        grenade.previous=hand.position;
    }

    void OnCollisionEnter(Collision c){
        var hit=World.Get(c.collider);
        // Touching a same-team unit neither bursts nor cancels the grenade.
        if(hit!=null&&owner!=null&&hit.Team==owner.Team)return;
        if(!done)Burst(c.contacts.Length>0?c.contacts[0].point:transform.position);
    }
    void FixedUpdate(){
        if(done)return;
        var brain=owner!=null&&owner.Unit?owner.Unit.GetComponent<IronSpiderController>():null;
        // These cases end the throw silently, without a burst.
        if(owner==null||!owner.Alive||!World.InBattle||(brain&&brain.BlockNormal)){Finish();return;}
        Vector3 now=body.position,delta=now-previous;
        if(delta.sqrMagnitude>.001f){
            // Sweeps a sphere of the collider's radius from the last step's position to the
            // current one, nearest hits first. This catches hits that fast motion could skip
            // between steps.
            foreach(var h in Physics.SphereCastAll(previous,.14f,delta.normalized,delta.magnitude,~0,QueryTriggerInteraction.Ignore).OrderBy(h=>h.distance)){
                var unit=World.Get(h.collider);if(h.collider==shape)continue;
                // Any non-unit collider (world geometry) or enemy bursts the grenade. Allied hits
                // are passed over.
                if(unit==null||unit.Team!=owner.Team){Burst(h.point);return;}
            }
        }
        previous=now;body.velocity=Vector3.ClampMagnitude(body.velocity,22f);
        body.angularVelocity=Vector3.ClampMagnitude(body.angularVelocity,9f);
        // The fuse set in Launch (1.1 s) bursts the grenade in mid-air.
        if(Time.time>=expires)Burst(now);
    }
    void Burst(Vector3 point){
        if(done)return;
        WebEffects.Burst(point,3.4f);
        // Takes up to 7 enemies within 3.4 m that have a clear path from just above the burst
        // point.
        UnitRef[] hit=World.Enemies(owner,point,3.4f).Where(e=>World.ClearPath(owner,point+Vector3.up*.08f,e.Position,e,true)).Take(7).ToArray();
        foreach(var enemy in hit){
            var guard=enemy.Unit.GetComponent<IronSpiderController>();
            // Blocking enemies get no web or impulse. They still stay in hit, so they can be a
            // rope partner or the combo target.
            if(guard&&guard.BlockNormal)continue;
            WebStatus.For(enemy).SuspendBalance(3.2f);
            WebEffects.Wrap(enemy,false,3.2f);
            WebCocoon.WatchDeath(enemy);
            var anchor=new GameObject("Marvel_WebGrenadeBurstOrigin"){transform={position=point}};
            WebEffects.Thread(anchor.transform,enemy.Torso,enemy.Position,.22f,false);
            anchor.AddComponent<EffectLifetime>().Set(.25f,false,null,false);
            RaycastHit wall;
            // If a surface lies within 4.5 × the enemy's scale, the enemy is pulled toward it and
            // pinned. The knockback and rope below are skipped.
            if(WebSurfaces.Nearest(enemy.Position,4.5f*enemy.Scale,out wall,true)){
                var pull=wall.point-enemy.Position;var away=pull.normalized;
                foreach(var rigid in enemy.Bodies)if(rigid&&!rigid.isKinematic)WebPhysicsSystem.Impulse(rigid,away*5+Vector3.up*.6f,6,12,8);
                enemy.Unit.gameObject.AddComponent<WebSurfaceRestraint>().Begin(enemy,wall,3.1f,owner);
                continue;
            }
            var push=(enemy.Position-point).normalized;
            var scalableWorld=WebPhysicsSystem.For(enemy);
            foreach(var rigid in enemy.Bodies)if(rigid&&!rigid.isKinematic)WebPhysicsSystem.Impulse(rigid,push*5+Vector3.up,6,12,8);
            // The partner is any other entry in hit with a main body within 4 m, including skipped
            // or pinned ones.
            var shared=hit.FirstOrDefault(e=>e!=enemy&&e.Main&&Vector3.Distance(e.Position,enemy.Position)<4f);
            if(shared!=null){
                var rope=scalableWorld.Grip(enemy,enemy.Torso,shared,shared.Torso,.6f,.65f,true,false);
                if(rope!=null){rope.WholeA=true;rope.MaxAcceleration=35;rope.MaxLinearVelocity=10;}
            }
        }
        // The combo targets the first hit enemy. Finish runs whether or not anything was hit.
        var brain=owner.Unit.GetComponent<SpiderBrain>();if(brain&&hit.Length>0)brain.Combo(hit[0],.25f);Finish();
    }
    /// <summary>
    /// The done flag makes Finish run once. Destroy later triggers OnDisable and OnDestroy, which
    /// return early or find control already cleared.
    /// </summary>
    void Finish(){if(done)return;done=true;if(coordinator)coordinator.Gate.Leave(this);if(control)control.Release(true);control=null;Destroy(gameObject);}
    void OnDisable()=>Finish();
    void OnDestroy(){if(coordinator)coordinator.Gate.Leave(this);if(control)control.Release(true);}
}

/// <summary>
/// Holds a webbed unit against a surface for a set time and deals one impact hit if the unit slams
/// into scenery. Everything it changes is undone in Stop.
/// </summary>
public sealed class WebSurfaceRestraint:MonoBehaviour{
    UnitRef victim,source;
    bool impacted;
    WebCocoon prior;
    bool priorEnabled;
    readonly System.Collections.Generic.List<SpiderCollisionRelay> contacts=new System.Collections.Generic.List<SpiderCollisionRelay>();
    readonly System.Collections.Generic.List<WebStrand> ropes=new System.Collections.Generic.List<WebStrand>();
    RaycastHit surface;
    float end;bool stopped;bool overrideHeld;WebStatus status;SpiderAbilityControl control;
    /// <summary>
    /// True until Stop runs or the hold time passes. Later restraints use it to find one still in
    /// force.
    /// </summary>
    internal bool Holding=>!stopped&&Time.time<end;
    internal void Begin(UnitRef unit,RaycastHit hit,float seconds,UnitRef hero=null){
        victim=unit;source=hero;prior=unit.Unit.GetComponent<WebCocoon>();
        // If an active restraint already disabled the same cocoon, this one copies that
        // restraint's saved state instead of the current false. That way the original enabled flag
        // is what gets restored.
        if(prior){var earlier=unit.Unit.GetComponents<WebSurfaceRestraint>().FirstOrDefault(r=>r!=this&&r.Holding&&r.prior==prior);priorEnabled=earlier?earlier.priorEnabled:prior.enabled;prior.enabled=false;}
        surface=hit;end=Time.time+seconds;
        control=SpiderAbilityControl.For(unit);control.Acquire(false);
        // The physics override count is raised here and lowered once in Stop, never below zero.
        status=WebStatus.For(unit);status.PhysicsOverrides++;overrideHeld=true;
        var webWorld=WebPhysicsSystem.For(unit);status.SuspendBalance(seconds);
        // A relay on every body routes collisions into Impact. Stop clears and destroys the
        // relays.
        foreach(var rigid in unit.Bodies)if(rigid){var relay=rigid.gameObject.AddComponent<SpiderCollisionRelay>();relay.Hit=Impact;contacts.Add(relay);}
        foreach(var point in new[]{unit.Torso,unit.LeftHand,unit.RightHand,unit.LeftFoot,unit.RightFoot}){
            var target=point?point.GetComponentInParent<Rigidbody>():null;
            if(!target||target.isKinematic)continue;
            // Pull until the paw reaches the real face, not the tallest part of the whole body.
            var aimedHit=hit;RaycastHit actual;var toward=hit.point-target.position;
            // Re-casts from each limb toward the surface point, up to min(6, distance + 1) m. Each
            // limb then pins to the face it actually reaches.
            if(WebSurfaces.Cast(target.position,toward,Mathf.Min(6,toward.magnitude+1),out actual,false))aimedHit=actual;
            var rope=webWorld.Pin(unit,target,aimedHit,.15f*unit.Scale,seconds,false);
            if(rope!=null){rope.MaxPullForce=7000;rope.MaxAcceleration=40;ropes.Add(rope);}
        }
    }
    void Impact(Collision c){
        // Damage happens once, needs a hero source, and needs a non-unit collider hit at relative
        // speed of at least 3.
        if(stopped||impacted||source==null||!victim.Alive||World.Get(c.collider)!=null||c.relativeVelocity.magnitude<3)return;
        // 28 damage is applied in the direction from the victim toward the surface.
        impacted=true;victim.Damage(28,(surface.point-victim.Position).normalized,source);WebCocoon.WatchDeath(victim);
    }
    /// <summary>
    /// Ends the hold on block, death, loss of the victim or the surface collider, battle end or
    /// timeout.
    /// </summary>
    void FixedUpdate(){var brain=victim!=null&&victim.Unit?victim.Unit.GetComponent<IronSpiderController>():null;if((brain&&brain.BlockNormal)||victim==null||!victim.Unit||!victim.Alive||!World.InBattle||!surface.collider||Time.time>=end)Stop();}
    /// <summary>
    /// Releases ropes and relays, restores the cocoon's saved enabled state, returns control and
    /// the override count, then removes itself. The stopped flag keeps the later OnDisable and
    /// OnDestroy calls from repeating this.
    /// </summary>
    void Stop(){if(stopped)return;stopped=true;foreach(var rope in ropes)rope.Release();ropes.Clear();foreach(var c in contacts)if(c){c.Hit=null;Destroy(c);}contacts.Clear();if(prior)prior.enabled=priorEnabled;if(control){control.Release(false);control=null;}if(overrideHeld&&status){status.PhysicsOverrides=Mathf.Max(0,status.PhysicsOverrides-1);overrideHeld=false;}Destroy(this);}
    void OnDisable()=>Stop();void OnDestroy()=>Stop();
}
