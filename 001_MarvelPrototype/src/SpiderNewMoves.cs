/*
 * Adds Spider-Man's newer special attacks and the component that chooses among them.
 * SpiderNewAbilities checks the web motion gate, cooldowns and a per-unit random roll, then adds a
 * SpiderSpecialAttack component and starts it through BeginAbility. The attack reports back
 * through Completed or WindupComplete, which release the NewAbilityGate. SpiderAbilityControl
 * keeps counters that other scenes raise to hold Spider-Man or silence his AI. The cocoon throw
 * pulls a nearby webbed enemy and throws it, while the double web kick tethers both hands to the
 * target and launches the body feet first.
 */
#nullable disable
using System.Linq;

namespace MarvelPrototype {
public sealed class SpiderAbilityControl : UnityEngine.MonoBehaviour {
  /// <summary>
  /// locks come from holds and actors from scenes driving Spider-Man; both count nested
  /// acquisitions.
  /// </summary>
  private int locks, actors;
  /// <summary>
  /// Returns the unit's existing component or adds one, so every caller shares the same counters.
  /// </summary>
  internal static SpiderAbilityControl For(UnitRef unit) { SpiderAbilityControl value = unit.Unit.GetComponent<SpiderAbilityControl>(); return value ? value : unit.Unit.gameObject.AddComponent<SpiderAbilityControl>(); }
  internal bool Holding { get { return locks > 0; } }
  /// <summary>
  /// Holding reflects only locks, whereas either kind of counter suppresses the AI.
  /// </summary>
  internal bool SuppressAI { get { return locks + actors > 0; } }
  internal void Acquire(bool actor = false) { if (actor) actors++; else locks++; }
  /// <summary>
  /// Clamped at zero, so an unmatched Release cannot leave a negative count that would swallow a
  /// later Acquire.
  /// </summary>
  internal void Release(bool actor = false) { if (actor) actors = UnityEngine.Mathf.Max(0, actors - 1); else locks = UnityEngine.Mathf.Max(0, locks - 1); }
}
public sealed class SpiderCocoonThrow : SpiderSpecialAttack {
  private SpiderWebCocoon cocoon; protected override void Begin() {
    // Picks the nearest ready cocoon whose victim is an enemy within 7 with a clear line.
    cocoon = UnityEngine.Object.FindObjectsOfType<SpiderWebCocoon>().Where(c => c.Ready && c.Victim.Team != owner.Team && UnityEngine.Vector3.Distance(c.Victim.Position, owner.Position) < 7f &&
      World.ClearPath(owner, owner.Position, c.Victim.Position, c.Victim, true)).OrderBy(c => (c.Victim.Position - owner.Position).sqrMagnitude).FirstOrDefault();
    if (!cocoon) { Stop(); return; }
    deadline = start + 0.45f; Lock(owner, true);
    // Each available hand grips the victim's torso; PullA false and the velocity and acceleration
    // caps limit the pull on Spider-Man.
    foreach (UnityEngine.Transform hand in new UnityEngine.Transform[] { owner.LeftHand, owner.RightHand })
      if (hand) { WebStrand strand = WebPhysicsSystem.For(owner).Grip(owner, hand, cocoon.Victim, cocoon.Victim.Torso, 1.3f, 0.3f, true, true); if (strand != null) { strand.PullA = false; strand.MaxLinearVelocity = 14f; strand.MaxAcceleration = 70f; physicalRopes.Add(strand); } }
  }
  private void FixedUpdate() {
    if (Invalid || !cocoon || !cocoon.Ready) { Stop(); return; }
    // After 0.2 s the strands are cleared and the cocoon is thrown at target, which ends the
    // attack.
    if (UnityEngine.Time.time >= start + 0.2f) { ClearThreads(); cocoon.Throw(owner, target); Stop(); }
  }
}
public sealed class SpiderDoubleWebKick : SpiderSpecialAttack {
  private UnityEngine.Rigidbody leftFoot, rightFoot; private bool launched; private float hitAfter;
  protected override void Begin() {
    // Impacts count only from 0.045 s after start, just after the launch at 0.025 s.
    deadline = start + 1.8f; hitAfter = start + 0.045f;
    if (!owner.LeftHand || !owner.RightHand || !target.Torso) { Stop(); return; }
    UnityEngine.Vector3 side = UnityEngine.Vector3.Cross(UnityEngine.Vector3.up, target.Forward).normalized;
    // Places two anchors 0.18 scale units to either side of the target's torso and 0.12 up, one
    // for each hand.
    UnityEngine.Transform leftAnchor = Attachment(target.Torso, target.Torso.position - side * 0.18f * target.Scale + UnityEngine.Vector3.up * 0.12f * target.Scale);
    UnityEngine.Transform rightAnchor = Attachment(target.Torso, target.Torso.position + side * 0.18f * target.Scale + UnityEngine.Vector3.up * 0.12f * target.Scale);
    WebPhysicsSystem server = WebPhysicsSystem.For(owner);
    foreach (UnityEngine.Transform[] grip in new UnityEngine.Transform[][] { new[] { owner.LeftHand, leftAnchor }, new[] { owner.RightHand, rightAnchor } }) {
      WebStrand strand = server.Grip(owner, grip[0], target, grip[1], 0.45f, 1.8f, false, false);
      if (strand != null) { strand.MaxAcceleration = 180f; strand.Stiffness = 250f; strand.MaxPullForce = 45000f; strand.MaxLinearVelocity = 24f; physicalRopes.Add(strand); }
    }
    leftFoot = owner.LeftFoot ? owner.LeftFoot.GetComponent<UnityEngine.Rigidbody>() ?? owner.LeftFoot.GetComponentInParent<UnityEngine.Rigidbody>() : null;
    rightFoot = owner.RightFoot ? owner.RightFoot.GetComponent<UnityEngine.Rigidbody>() ?? owner.RightFoot.GetComponentInParent<UnityEngine.Rigidbody>() : null;
    // Each foot must resolve to a body of its own rather than the main body; otherwise the attack
    // stops.
    if (!leftFoot || !rightFoot || leftFoot == owner.Main || rightFoot == owner.Main) { Stop(); return; }
    // Listens only once when both feet resolve to the same body, so a single contact is not
    // handled twice.
    Lock(owner, true); WebStatus.For(owner).SuspendBalance(1.8f); Listen(leftFoot, Impact); if (rightFoot != leftFoot) Listen(rightFoot, Impact);
  }
  private void Impact(UnityEngine.Collision collision) {
    // A hit counts only after launch and hitAfter, on a collider of the target, at a relative
    // speed of 2 or more.
    if (ended || !launched || UnityEngine.Time.time < hitAfter || World.Get(collision.collider) != target || collision.relativeVelocity.magnitude < 2f) return;
    UnityEngine.Vector3 away = UnitRef.Flat(target.Position - owner.Position).normalized;
    // Deals 160 damage and knocks the target 8 away and 1.5 up; the first hit ends the attack.
    target.Damage(160f, away, owner); WebStatus.For(target).SuspendBalance(1.5f); WebCocoon.WatchDeath(target); target.AddVelocity(away * 8f + UnityEngine.Vector3.up * 1.5f, 9f);
    WebEffects.Burst(collision.contacts.Length > 0 ? collision.contacts[0].point : target.Position, 1f); Stop();
  }
  private void FixedUpdate() {
    if (Invalid || !owner.Main || !target.Torso) { Stop(); return; }
    if (!World.ClearPath(owner, owner.Position, target.Position, target, true)) { Stop(); return; }
    UnityEngine.Vector3 toTarget = UnitRef.Flat(target.Position - owner.Position);
    UnityEngine.Vector3 direction = toTarget.normalized;
    if (UnityEngine.Time.time < start + 0.025f) return;
    if (!launched) {
      launched = true;
      // One-time launch toward the target; at scale 1 the vector is about 18.2 and stays under the
      // 24 cap, while at scale 10 the upward part of 24 gives 30, which is clamped to 24.
      foreach (UnityEngine.Rigidbody body in owner.Bodies)
        if (body && !body.isKinematic) body.velocity = UnityEngine.Vector3.ClampMagnitude(direction * 18f + UnityEngine.Vector3.up * 2.4f * owner.Scale, 24f);
    }
    UnityEngine.RaycastHit support;
    // Stops if there is no ground within 5 scale units below a point 0.6 ahead.
    if (!World.GroundBelow(owner.Position + direction * 0.6f, 5f * owner.Scale, out support)) { Stop(); return; }
    owner.CapOwnMotion(24f, 4f);
    UnityEngine.Vector3 side = UnityEngine.Vector3.Cross(UnityEngine.Vector3.up, direction);
    // The feet are driven 1.05 ahead and 0.18 to each side; the hands go 0.65 ahead, 0.22 to the
    // side and 0.4 up.
    Pose(leftFoot, owner.Position + direction * 1.05f * owner.Scale - side * 0.18f * owner.Scale);
    Pose(rightFoot, owner.Position + direction * 1.05f * owner.Scale + side * 0.18f * owner.Scale);
    Pose(owner.LeftHand ? owner.LeftHand.GetComponentInParent<UnityEngine.Rigidbody>() : null, owner.Position + direction * 0.65f * owner.Scale - side * 0.22f * owner.Scale + UnityEngine.Vector3.up * 0.4f * owner.Scale);
    Pose(owner.RightHand ? owner.RightHand.GetComponentInParent<UnityEngine.Rigidbody>() : null, owner.Position + direction * 0.65f * owner.Scale + side * 0.22f * owner.Scale + UnityEngine.Vector3.up * 0.4f * owner.Scale);
    foreach (UnityEngine.Rigidbody body in owner.Bodies) if (body && !body.isKinematic) {
      // Caps every body on each tick so the posing impulses cannot build speed or spin past the
      // launch.
      body.velocity = UnityEngine.Vector3.ClampMagnitude(body.velocity, 24f); body.angularVelocity = UnityEngine.Vector3.ClampMagnitude(body.angularVelocity, 8f);
    }
    UnityEngine.Rigidbody pelvis = owner.Torso ? owner.Torso.GetComponentInParent<UnityEngine.Rigidbody>() : null;
    // Applies a steady torque about the sideways axis to the pelvis body while the kick runs.
    if (pelvis && !pelvis.isKinematic) pelvis.AddTorque(-side * 1.5f, UnityEngine.ForceMode.Acceleration);
  }
  private void Pose(UnityEngine.Rigidbody body, UnityEngine.Vector3 position) {
    if (!body || body.isKinematic || body == owner.Main) return;
    // The correction is the main body's velocity plus 14 times the position error minus the body's
    // own velocity, capped at 3; a body 0.1 off that moves with the main body gives 1.4.
    UnityEngine.Vector3 support = UnityEngine.Vector3.ClampMagnitude(owner.Main.velocity + (position - body.position) * 14f - body.velocity, 3f);
    WebPhysicsSystem.PoseImpulse(this, body, support, 3f, 24f, 8f);
  }
  internal override void Stop() {
    if (ended) return;
    base.Stop();
    // After the base teardown, a living owner's motion is capped, each body is clamped to speed 4
    // scale units and spin 4, and balance resumes.
    if (owner != null && owner.Alive) { owner.CapOwnMotion(4f * owner.Scale, 1f);
      foreach (UnityEngine.Rigidbody body in owner.Bodies) if (body && !body.isKinematic) { body.velocity = UnityEngine.Vector3.ClampMagnitude(body.velocity, 4f * owner.Scale); body.angularVelocity = UnityEngine.Vector3.ClampMagnitude(body.angularVelocity, 4f); }
      WebStatus.For(owner).ResumeBalance(); }
  }
}
public sealed class SpiderNewAbilities : UnityEngine.MonoBehaviour {
  private readonly NewAbilityGate gate = new NewAbilityGate(); private System.Random random; internal UnitRef Owner; private SpiderSpecialAttack attack;
  internal bool Active { get { return gate.Active; } }
  internal bool TrySlam(UnitRef target) {
    // Unlike TryKick, the slam does not check availability here and leaves that to gate.Enter.
    return !Active && WebMotionCoordinator.For(Owner).Gate.State == WebAction.Idle && BeginAbility(SpiderAbilityState.WebEnemyThrow, 8f, () => gameObject.AddComponent<SpiderWebGroundSlam>(), target);
  }
  internal bool TryKick(UnitRef target) {
    return !Active && WebMotionCoordinator.For(Owner).Gate.State == WebAction.Idle && gate.Available(SpiderAbilityState.DoubleWebKick, UnityEngine.Time.time) &&
           BeginAbility(SpiderAbilityState.DoubleWebKick, 5.5f, () => gameObject.AddComponent<SpiderDoubleWebKick>(), target);
  }
  /// <summary>
  /// Seeded from the unit id, so each unit gets its own repeatable roll sequence.
  /// </summary>
  internal void Initialize(UnitRef owner) { Owner = owner; random = new System.Random(owner.Id ^ 319718); }
  internal bool TryUse(UnitRef target, bool dangerous, int crowd) {
    if (WebMotionCoordinator.For(Owner).Gate.State != WebAction.Idle || Active || target == null || !target.Alive || !Owner.LeftHand || !Owner.RightHand) return false;
    float distance = UnityEngine.Vector3.Distance(Owner.Position, target.Position);
    // The cocoon throw is tried first and skips both the line check to the target and the random
    // roll.
    if (gate.Available(SpiderAbilityState.WebCocoon, UnityEngine.Time.time) && UnityEngine.Object.FindObjectsOfType<SpiderWebCocoon>().Any(c => c.Ready && c.Victim.Team != Owner.Team && UnityEngine.Vector3.Distance(c.Victim.Position, Owner.Position) < 7f))
      return BeginAbility(SpiderAbilityState.WebCocoon, 6f, () => gameObject.AddComponent<SpiderCocoonThrow>(), target);
    // Proceeds with chance 0.65 when the crowd is two or more, otherwise 0.45.
    if (!World.ClearPath(Owner, Owner.Position, target.Position, target, true) || random.NextDouble() > (crowd >= 2 ? 0.65 : 0.45)) return false;
    if (gate.Available(SpiderAbilityState.WebEnemyThrow, UnityEngine.Time.time)) {
      UnitRef liftable = World.Enemies(Owner, Owner.Position, 11f).Where(u => SpiderWebEnemyThrow.CanLift(Owner, u) && World.ClearPath(Owner, Owner.Position, u.Position, u, true))
        .OrderBy(u => (u.Position - Owner.Position).sqrMagnitude).FirstOrDefault();
      // Throws the nearest liftable enemy within 11 with a clear line, and only when another enemy
      // stands within 14 of it.
      if (liftable != null && World.Enemies(Owner, liftable.Position, 14f).Any(u => u != liftable)) return BeginAbility(SpiderAbilityState.WebEnemyThrow, 10f, () => gameObject.AddComponent<SpiderWebEnemyThrow>(), liftable);
    }
    UnityEngine.RaycastHit support;
    // The kick needs a non-dangerous situation, a range of 4 to 12, both feet, and ground within 4
    // scale units.
    return !dangerous && distance >= 4f && distance <= 12f && Owner.LeftFoot && Owner.RightFoot && World.GroundBelow(Owner.Position, 4f * Owner.Scale, out support) &&
      gate.Available(SpiderAbilityState.DoubleWebKick, UnityEngine.Time.time) && BeginAbility(SpiderAbilityState.DoubleWebKick, 8f, () => gameObject.AddComponent<SpiderDoubleWebKick>(), target);
  }
  private bool BeginAbility(SpiderAbilityState state, float cooldown, System.Func<SpiderSpecialAttack> create, UnitRef target) {
    if (!gate.Enter(state, UnityEngine.Time.time, cooldown)) return false;
    // Returns whether the attack is still running after StartAttack; an exception during creation
    // or start stops every attack and frees the gate before logging.
    try { SpiderSpecialAttack created = create(); attack = created; created.StartAttack(this, Owner, target); return created.Running; }
    catch (System.Exception error) { Cancel(); Launcher.LogError("New Spider ability " + state + ": " + error); return false; }
  }
  /// <summary>
  /// Ignores reports from an attack that is no longer current, so a stale attack cannot free the
  /// gate for a newer one.
  /// </summary>
  internal void Completed(SpiderSpecialAttack value) { if (attack != value) return; attack = null; gate.Finish(); }
  internal void WindupComplete(SpiderSpecialAttack value) { if (attack != value) return; gate.Finish(); attack = null; }
  /// <summary>
  /// Stops every attack component on the object, not just the current one.
  /// </summary>
  internal void Cancel() { foreach (SpiderSpecialAttack value in GetComponents<SpiderSpecialAttack>()) if (value) value.Stop(); attack = null; gate.Finish(); }
  /// <summary>
  /// Cancels on any frame where the owner is dead, inactive, out of battle or remotely controlled.
  /// </summary>
  private void Update() { if (Owner == null || !Owner.Alive || !Owner.Active || !World.InBattle || R.Get(Owner.API, "IsRemotelyControlled", false)) Cancel(); }
  private void OnDisable() { Cancel(); }
  private void OnDestroy() { Cancel(); }
}
}
