/*
 * Moves a unit around by web strands. TryMove probes surfaces from the left hand, scores them, and
 * picks a swing, zip, slingshot or dodge. When no surface qualifies, it may pull toward the enemy
 * instead. Begin claims the shared coordinator gate, takes ability control, suspends balance, and
 * gives each dynamic body a collision lease and a contact relay; Cancel undoes all of these and
 * starts a 0.65 s cooldown. FixedUpdate steps the running action each physics tick and can turn a
 * zip into a wall attach. Initialize must run before TryMove, because it sets the coordinator and
 * physics helpers.
 */
namespace MarvelPrototype;
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// Unity runs this script's callbacks before those of scripts with the default order of 0.
/// </summary>
[DefaultExecutionOrder(-70)]
public sealed class SpiderWebMovement : MonoBehaviour
{
    /// <summary>
    /// TryMove refuses to start while any action other than Idle is running.
    /// </summary>
    internal bool Active => mode != WebAction.Idle;
    UnitRef hero;
    readonly List<WebStrand> ropes = new();
    /// <summary>
    /// The keys record which bodies took a collision lease in Begin, so that Cancel releases
    /// exactly those.
    /// </summary>
    readonly Dictionary<Rigidbody, CollisionDetectionMode> modes = new();
    readonly List<SpiderCollisionRelay> contacts = new();
    UnitRef target;
    WebMotionCoordinator coordinator;
    WebPhysicsSystem physics;
    bool wallContact;
    SpiderAbilityControl control;
    WebStatus status;
    WebAction mode;
    /// <summary>
    /// start and end bound the running action in Time.time; next is the earliest time a
    /// non-emergency move may begin.
    /// </summary>
    float start, end, next;
    RaycastHit anchor;
    Vector3 direction;
    bool released;
    Vector3 wallLocalNormal;
    /// <summary>
    /// Only shortens the action: with end 5.0, a deadline of 4.2 gives 4.2, while a deadline of 6
    /// leaves 5.0.
    /// </summary>
    internal void Limit(float deadline) { end = Mathf.Min(end, deadline); }
    internal void Initialize(UnitRef unit) { hero = unit; coordinator = WebMotionCoordinator.For(hero); physics = WebPhysicsSystem.For(hero); }
    internal bool TryMove(UnitRef enemy, bool retreat = false, bool emergency = false, Vector3 evade = default)
    {
        // The hero needs a main body and both hands, the enemy needs a unit, and the shared gate
        // must be idle. Only emergencies skip the cooldown.
        if (Active || hero == null || !hero.Main || !hero.LeftHand || !hero.RightHand ||
            enemy == null || !enemy.Unit || (!emergency && Time.time < next) || coordinator.Gate.State != WebAction.Idle) return false;
        target = enemy;
        // An emergency uses evade exactly as passed, without normalizing it; otherwise the
        // flattened line toward or away from the enemy is used.
        direction = emergency ? evade : UnitRef.Flat(retreat ? hero.Position - enemy.Position : enemy.Position - hero.Position).normalized;
        // A near-zero direction, such as a zero evade or units at the same flat spot, falls back
        // to the hero's facing.
        if (direction.sqrMagnitude < .01f) direction = hero.Forward; RaycastHit best = default, backup = default; float score = -100f; bool hasBackup = false;
        var side = Vector3.Cross(Vector3.up, direction);
        // Ten probe directions: ahead, raised, angled to each side, slightly lowered, and straight
        // up.
        foreach (var candidate in new[] { direction, direction + Vector3.up * .5f, direction + Vector3.up * 1.4f, side + direction * .5f + Vector3.up * .7f, -side + direction * .5f + Vector3.up * .7f, direction + side * .8f, direction - side * .8f, direction - Vector3.up * .25f, direction - Vector3.up * .55f, Vector3.up })
        {
            if (!WebSurfaces.Cast(hero.LeftHand.position, candidate, 18, out var surface, false)) continue;
            var delta = surface.point - hero.Position;
            if (delta.magnitude < 2 || delta.magnitude > 18) continue;
            // Rejects hits that point too far off the travel direction, and hits with no ground
            // within 9 scaled units below a spot just off the surface.
            float toward = Vector3.Dot(delta.normalized, direction); if (toward < .15f || !World.GroundBelow(surface.point + surface.normal * .8f + Vector3.up * .8f, 9 * hero.Scale, out _)) continue;
            // Example: toward 0.9, distance 10 and height gain 3 give 2.7 + 1 + 1 = 4.7 points.
            float value = (toward * 3) + Mathf.Min(2, delta.magnitude * .1f) + (delta.y > 1.5f ? 1 : 0);
            // A beaten best becomes the backup; a lower hit replaces the backup only if none
            // exists yet or it lies more than 2 units from the best.
            if (value > score) { if (best.collider) { backup = best; hasBackup = true; } best = surface; score = value; }
            else if (!hasBackup || Vector3.Distance(best.point, surface.point) > 2) { backup = surface; hasBackup = true; }
        }
        // With no usable surface, only an ordinary advance falls back to pulling the enemy, and
        // only at 4–14 units apart with a clear path.
        if (!best.collider)
            return !retreat && !emergency && Vector3.Distance(enemy.Position, hero.Position) > 4 && Vector3.Distance(enemy.Position, hero.Position) < 14 &&
                World.ClearPath(hero, hero.Position, enemy.Position, enemy, true) && BeginEnemyPull(enemy);
        // Anchors more than 2 units above the hero give a swing; lower ones give a zip.
        anchor = best; var action = emergency ? WebAction.WebDodge : best.point.y > hero.Position.y + 2 ? WebAction.Swing : WebAction.WebZip;
        // About one attempt in three becomes a slingshot. For example, Id 7 at time 3.4 gives (7 +
        // 6) % 3 = 1, so no slingshot.
        if (!emergency && hasBackup && Vector3.Distance(best.point, backup.point) > 2.5f && (hero.Id + (int)(Time.time * 2)) % 3 == 0) action = WebAction.Slingshot;
        if (!Begin(action, action == WebAction.Swing ? 1.15f : 1)) return false;
        float length = Vector3.Distance(hero.LeftHand.position, best.point);
        // A swing passes 94% of the current hand-to-anchor length, so the strand starts slightly
        // stretched.
        var rope = physics.SurfaceGrip(hero, hero.LeftHand, best, action == WebAction.Swing ? length * .94f : .65f, 1.65f); if (rope != null) { Tune(rope, action); ropes.Add(rope); }
        if (action == WebAction.Slingshot) { var second = physics.SurfaceGrip(hero, hero.RightHand, backup, .7f, 1.2f); if (second != null) { Tune(second, action); ropes.Add(second); } }
        foreach (var body in hero.Bodies) if (body && !body.isKinematic) WebPhysicsSystem.PoseImpulse(this, body, direction * (action == WebAction.Swing ? 5 : 3) + Vector3.up * (action == WebAction.Swing ? 2.5f : 1.2f), 6, action == WebAction.Swing ? 14 : 20, 8);
        return true;
    }
    /// <summary>
    /// Cancelling first clears Active so the guard in TryMove passes; the emergency flag then
    /// bypasses the cooldown.
    /// </summary>
    internal bool TryDodge(UnitRef enemy, Vector3 side) { Cancel(); return enemy != null && TryMove(enemy, emergency: true, evade: side); }
    bool BeginEnemyPull(UnitRef enemy)
    {
        // Clearing anchor keeps FixedUpdate out of its surface branches, so the target-distance
        // check ends the pull.
        if (!Begin(WebAction.WebZip, .7f)) return false; anchor = default;
        var rope = physics.Grip(hero, hero.LeftHand, enemy, enemy.Torso ?? enemy.Unit.transform, 1.2f, .85f, false, false);
        // Cancel rolls back everything Begin acquired.
        if (rope == null) { Cancel(); return false; }
        Tune(rope, WebAction.WebZip); ropes.Add(rope); return true;
    }
    bool Begin(WebAction value, float seconds)
    {
        // If the gate refuses, nothing has been changed yet.
        if (!coordinator.Gate.Enter(value, this)) return false;
        mode = value; start = Time.time; end = start + seconds; released = false; wallContact = false;
        control = SpiderAbilityControl.For(hero); control.Acquire(true);
        // Balance stays suspended half a second longer than the action window.
        status = WebStatus.For(hero); status.SuspendBalance(seconds + .5f);
        // Each lease and relay taken here is released in Cancel.
        foreach (var body in hero.Bodies) if (body && !body.isKinematic) { modes[body] = body.collisionDetectionMode;
            WebCollisionLease.Acquire(body);
            var relay = body.gameObject.AddComponent<SpiderCollisionRelay>(); relay.Hit = Contact; contacts.Add(relay); }
        return true;
    }
    void Tune(WebStrand rope, WebAction value)
    { rope.MaxAcceleration = value == WebAction.Swing ? 45 : 120; rope.Stiffness = value == WebAction.Swing ? 70 : 180;
        rope.Damping = 18; rope.MaxPullForce = 24000; rope.MaxLinearVelocity = value == WebAction.Swing ? 14 : 20; rope.Maximum = 23; }
    void FixedUpdate()
    {
        if (!Active) return;
        var unit = hero.Unit.GetComponent<IronSpiderController>();
        if (!World.InBattle || !hero.Alive || !hero.Active || !hero.Main || (unit && unit.BlockNormal) || R.Get(hero.API, "IsRemotelyControlled", false)) { Cancel(); return; }
        // Timing out matters only for a wall attach, where JumpOff pushes the hero off before
        // cancelling.
        if (Time.time >= end) { JumpOff(); Cancel(); return; }
        if (!WebMovementRules.HasMotion(released, ropes.Count, ropes.Exists(r => r.State != StrandState.Broken))) { Cancel(); return; }
        if (mode == WebAction.Swing && !released)
        { if (ropes.Count == 0) { Cancel(); return; } var radial = (hero.Position - ropes[0].B).normalized;
            var swing = Vector3.ProjectOnPlane(direction, radial).normalized;
            foreach (var body in hero.Bodies) if (body && !body.isKinematic) WebPhysicsSystem.PoseImpulse(this, body, swing * (6 * Time.fixedDeltaTime), 6 * Time.fixedDeltaTime, 14, 8);
            // After 0.45 s, a speed above 9 along the travel direction lets go, and the action
            // ends within 0.15 s.
            if (Time.time > start + .45f && Vector3.Dot(hero.Main.velocity, direction) > 9)
            { ReleaseRopes(); released = true; end = Mathf.Min(end, Time.time + .15f); } }
        else if (mode == WebAction.Slingshot)
        { if (!released && Time.time >= start + .19f)
            { float estimate = 0f; foreach (var rope in ropes) estimate += rope.Stiffness * Mathf.Pow(Mathf.Max(0, Vector3.Distance(rope.A, rope.B) - rope.Rest), 2);
                float speed = Mathf.Clamp(Mathf.Sqrt(estimate / Mathf.Max(1, ropes.Count)), 8, 18); ReleaseRopes(); released = true;
                // Subtracting the current velocity makes the impulse bring each body toward the
                // kick velocity.
                var kick = direction * speed + Vector3.up * 2.2f; foreach (var body in hero.Bodies) if (body && !body.isKinematic) WebPhysicsSystem.PoseImpulse(this, body, kick - body.velocity, 20, 20, 8);
                end = Time.time + .35f; } }
        else if (mode == WebAction.WallAttach)
        { if (!anchor.collider) { Cancel(); return; } var body = hero.Torso ? hero.Torso.GetComponentInParent<Rigidbody>() : hero.Main; if (!body) body = hero.Main;
            // The wall normal is kept in the collider's local space, so the facing target follows
            // a moving or rotating wall.
            var turn = Quaternion.LookRotation(-anchor.collider.transform.TransformDirection(wallLocalNormal), Vector3.up) * Quaternion.Inverse(body.rotation);
            // The angle is wrapped into ±180°. The torque is proportional to the angle, damped by
            // spin, and capped at 20.
            turn.ToAngleAxis(out float angle, out var axis); if (angle > 180) angle -= 360; if (axis.sqrMagnitude > .01f) body.AddTorque(Vector3.ClampMagnitude(axis * angle * .3f - body.angularVelocity * 4, 20), ForceMode.Acceleration); }
        else if (anchor.collider && !released)
        { var grip = ropes.Count > 0 ? ropes[0].B : anchor.point;
            if (Vector3.Distance(hero.Position, grip) < 1 * hero.Scale && Time.time > start + .08f)
            { var arrival = WebMovementRules.Arrival(mode, Mathf.Abs(anchor.normal.y) < .4f, wallContact);
                if (arrival == SurfaceArrival.Attach && !released)
                { ReleaseRopes(); coordinator.Gate.Leave(this); coordinator.Gate.Enter(WebAction.WallAttach, this); mode = WebAction.WallAttach; wallLocalNormal = anchor.collider.transform.InverseTransformDirection(anchor.normal); end = Time.time + .22f; var left = physics.SurfaceGrip(hero, hero.LeftHand, anchor, .25f * hero.Scale, .35f); var right = physics.SurfaceGrip(hero, hero.RightHand, anchor, .25f * hero.Scale, .35f); if (left != null) { Tune(left, mode); left.MaxLinearVelocity = 5; ropes.Add(left); } if (right != null) { Tune(right, mode); right.MaxLinearVelocity = 5; ropes.Add(right); }
                foreach (var body in hero.Bodies) if (body && !body.isKinematic) body.velocity = Vector3.zero; }
                else if (arrival == SurfaceArrival.Release) { hero.CapOwnMotion(5, 1); Cancel(); return; }
                else hero.CapOwnMotion(5, 2); } }
        else if (!released && target != null)
        { if (!target.Alive || Vector3.Distance(hero.Position, target.Position) < 2.3f * hero.Scale) { Cancel(); return; } }
        // Cancels if no ground lies within 11 scaled units below the point the hero reaches in 0.1
        // s.
        if (!World.GroundBelow(hero.Position + UnitRef.Flat(hero.Main.velocity) * .1f, 11 * hero.Scale, out _)) { Cancel(); return; }
        foreach (var body in hero.Bodies) if (body && !body.isKinematic) { body.velocity = Vector3.ClampMagnitude(body.velocity, mode == WebAction.Swing ? 14 : 20); body.angularVelocity = Vector3.ClampMagnitude(body.angularVelocity, 8); }
    }
    /// <summary>
    /// Records touching the anchor's steep face during a zip or dodge; Arrival uses this to choose
    /// attaching.
    /// </summary>
    void Contact(Collision c) { if (Active && (mode == WebAction.WebZip || mode == WebAction.WebDodge) && anchor.collider && c.collider == anchor.collider && c.contacts.Length > 0 && Mathf.Abs(c.contacts[0].normal.y) < .4f) wallContact = true; }
    void JumpOff()
    { if (mode != WebAction.WallAttach || !hero.Main || !anchor.collider) return; ReleaseRopes(); var normal = anchor.collider.transform.TransformDirection(wallLocalNormal);
        var toward = target != null ? UnitRef.Flat(target.Position - hero.Position).normalized : direction;
        // Example: normal·5 + toward·6 + up·3 has a length near 8.4 when the three are
        // perpendicular, so the cap of 10 only trims larger sums.
        foreach (var body in hero.Bodies) if (body && !body.isKinematic) body.velocity = Vector3.ClampMagnitude(normal * 5 + toward * 6 + Vector3.up * 3, 10); }
    void ReleaseRopes() { foreach (var rope in ropes) rope.Release(); ropes.Clear(); }
    internal void Cancel()
    {
        if (!Active) return;
        // Speed cap on exit: 12 for swing or slingshot, 10 for wall attach, 8 otherwise.
        float cap = mode == WebAction.Swing || mode == WebAction.Slingshot ? 12 : mode == WebAction.WallAttach ? 10 : 8;
        if (hero != null && hero.Alive) foreach (var body in hero.Bodies) if (body && !body.isKinematic) { body.velocity = Vector3.ClampMagnitude(body.velocity, cap); body.angularVelocity = Vector3.ClampMagnitude(body.angularVelocity, 6); }
        ReleaseRopes(); coordinator.Gate.Leave(this); mode = WebAction.Idle; next = Time.time + .65f;
        foreach (var pair in modes) if (pair.Key) WebCollisionLease.Release(pair.Key);
        modes.Clear();
        // Clearing Hit stops Contact from running before Unity's deferred Destroy removes the
        // relay.
        foreach (var relay in contacts) if (relay) { relay.Hit = null; Destroy(relay); }
        contacts.Clear();
        if (control) control.Release(true); control = null;
        if (status) status.ResumeBalance(); status = null;
    }
    /// <summary>
    /// Disabling or destroying the component also releases ropes, the gate, leases and control.
    /// </summary>
    void OnDisable() => Cancel();
    void OnDestroy() => Cancel();
}
