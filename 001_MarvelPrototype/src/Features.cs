/*
 * Runs an allied combo in which Spider-Man tosses a web grenade along a ballistic arc to Hawkeye,
 * who binds it to his nocked arrow with web rings and fires it at his target. Begin claims both
 * characters and builds the grenade. FixedUpdate then steps through hold, flight, catch and draw
 * phases on each physics tick, cancelling whenever a guard fails. Cancel is the single teardown
 * path, reached on failure, after the shot, and from OnDisable or OnDestroy. A small relay
 * component passes the grenade's collisions back into the scene.
 */
#nullable disable
using System.Linq;

namespace MarvelPrototype {
public sealed class HawkeyeTeamGrenadeContact : UnityEngine.MonoBehaviour {
  /// <summary>
  /// Set by the combo scene and cleared on catch or cancel, so collisions after that are dropped.
  /// </summary>
  internal System.Action<UnityEngine.Collision> Hit;
  private void OnCollisionEnter(UnityEngine.Collision collision) { if (Hit != null) Hit(collision); }
}
public sealed class SpiderHawkeyeWebArrowCombo : MarvelInteractionScene {
  private HawkeyeController hawk; private SpiderBrain spider; private UnitRef sender;
  private WebMotionCoordinator coordinator; private SpiderAbilityControl control; private WebStatus senderStatus;
  private UnityEngine.GameObject grenade; private UnityEngine.Rigidbody body; private UnityEngine.SphereCollider shape; private HawkeyeTeamGrenadeContact contact;
  /// <summary>
  /// The times are absolute Time.time values set in Begin; hawkHP and spiderHP are health snapshots
  /// used to detect heavy damage during the scene.
  /// </summary>
  private float start, deadline, tossAt, catchAt, shotAt, hawkHP, spiderHP; private bool tossed, caught, finished, locked;
  private UnityEngine.Vector3 previous; private UnitRef target;

  internal bool Begin(HawkeyeController archer, SpiderBrain partner) {
    hawk = archer; spider = partner; sender = partner.Self; target = hawk.Target ?? hawk.ResolveTarget();
    // hawk is cleared on failure so the Cancel that runs when the scene is destroyed does not call
    // EndTeam for a team that never began.
    if (target == null || !target.Alive || !hawk.BeginTeam()) { hawk = null; return false; }
    coordinator = WebMotionCoordinator.For(sender); if (!coordinator.Gate.Enter(WebAction.CharacterInteraction, this)) { hawk.EndTeam(); hawk = null; return false; }
    control = SpiderAbilityControl.For(sender); control.Acquire(true); locked = true;
    senderStatus = WebStatus.For(sender); senderStatus.SuspendBalance(1.5f);
    // The scene lasts at most 2.1 s, and the toss happens 0.12 s after it starts.
    start = UnityEngine.Time.time; deadline = start + 2.1f; tossAt = start + 0.12f; hawkHP = hawk.Self.Health; spiderHP = sender.Health;
    grenade = new UnityEngine.GameObject("Marvel_SpiderHawkeye_PassedWebGrenade");
    grenade.transform.position = sender.RightHand.position; WebGrenadeModel.Attach(grenade.transform);
    // Kinematic while Spider-Man holds it, so it follows his hand; FixedUpdate switches physics on
    // at the toss.
    body = grenade.AddComponent<UnityEngine.Rigidbody>(); body.mass = 0.16f; body.isKinematic = true;
    shape = grenade.AddComponent<UnityEngine.SphereCollider>(); shape.radius = 0.15f;
    // Disables contacts between the grenade and every collider of the sender's team, so the throw
    // can pass through allies and the catching hand.
    foreach (UnitRef u in World.Units.Where(u => u.Unit != null && u.Team == sender.Team))
      foreach (UnityEngine.Collider other in u.Unit.GetComponentsInChildren<UnityEngine.Collider>())
        if (other) UnityEngine.Physics.IgnoreCollision(shape, other, true);
    contact = grenade.AddComponent<HawkeyeTeamGrenadeContact>();
    // Before the catch, touching a non-unit collider or an enemy unit cancels the scene, while
    // allied contacts are ignored.
    contact.Hit = delegate(UnityEngine.Collision c) { if (!caught && World.Get(c.collider) == null) { Cancel(); return; } UnitRef hit = World.Get(c.collider); if (!caught && hit != null && hit.Team != sender.Team) Cancel(); };
    return true;
  }

  private void FixedUpdate() {
    if (finished) return;
    // Cancels when the 2.1 s deadline passes, the pair drifts more than 13 apart, Hawkeye loses
    // over 130 health or Spider-Man over 160 since Begin, either is remotely controlled, or the
    // battle ends.
    if (hawk == null || hawk.Self == null || !hawk.Self.Alive || sender == null || !sender.Alive || !World.InBattle || UnityEngine.Time.time >= deadline ||
        UnityEngine.Vector3.Distance(hawk.Self.Position, sender.Position) > 13f || hawk.Self.Health < hawkHP - 130f || sender.Health < spiderHP - 160f ||
        R.Get(hawk.Self.API, "IsRemotelyControlled", false) || R.Get(sender.API, "IsRemotelyControlled", false)) { Cancel(); return; }
    IronSpiderController iron = sender.Unit.GetComponent<IronSpiderController>(); WebStatus handStatus = hawk.GetComponent<WebStatus>(), status = sender.Unit.GetComponent<WebStatus>();
    if ((iron && iron.BlockNormal) || (handStatus && (handStatus.Shock || handStatus.Held || handStatus.Blind)) || (status && (status.Shock || status.Held || status.Blind))) { Cancel(); return; }
    if (target == null || !target.Alive) target = hawk.ResolveTarget();
    if (target == null) { Cancel(); return; }
    UnityEngine.Vector3 towardHawk = UnitRef.Flat(hawk.Self.Position - sender.Position).normalized;
    UnityEngine.Vector3 chest = sender.Torso ? sender.Torso.position : sender.Position;
    // Holds Spider-Man's throwing hand 0.62 scale units in front of his chest toward Hawkeye,
    // slightly raised, on every tick.
    hawk.Pose(sender.RightHand, chest + towardHawk * 0.62f * sender.Scale + UnityEngine.Vector3.up * 0.1f * sender.Scale, 24f);
    if (!tossed) {
      grenade.transform.position = sender.RightHand.position;
      if (UnityEngine.Time.time < tossAt) return;
      UnityEngine.Vector3 destination = CatchPoint();
      // Flight time is distance over 18, clamped to 0.2–0.58 s; 9 units gives 0.5 s, and 12 units
      // gives 0.67 s, which is clamped to 0.58 s.
      float duration = UnityEngine.Mathf.Clamp(UnityEngine.Vector3.Distance(grenade.transform.position, destination) / 18f, 0.2f, 0.58f);
      body.isKinematic = false; body.collisionDetectionMode = UnityEngine.CollisionDetectionMode.ContinuousDynamic;
      // Ballistic launch: the average velocity over the flight minus half the gravity change, so
      // the arc reaches the catch point after duration; with gravity −9.81 and 0.5 s this adds
      // about 2.45 upward.
      body.velocity = (destination - body.position) / duration - UnityEngine.Physics.gravity * duration * 0.5f;
      // catchAt allows 0.3 s past the expected arrival before a missed catch cancels.
      body.angularVelocity = new UnityEngine.Vector3(4f, 7f, 2f); previous = body.position; tossed = true; catchAt = UnityEngine.Time.time + duration + 0.3f;
    }
    if (!caught) {
      hawk.Pose(hawk.Self.RightHand, CatchPoint(), 32f);
      UnityEngine.Vector3 motion = body.position - previous;
      // Sweeps the grenade's path since the last tick, nearest hit first, so fast motion cannot
      // tunnel through walls; any non-unit or enemy collider cancels, and allied ones are passed
      // over.
      if (motion.sqrMagnitude > 0.0001f) foreach (UnityEngine.RaycastHit hit in UnityEngine.Physics.SphereCastAll(previous, 0.13f, motion.normalized, motion.magnitude, ~0, UnityEngine.QueryTriggerInteraction.Ignore).OrderBy(h => h.distance)) {
        if (hit.collider == shape) continue;
        UnitRef owner = World.Get(hit.collider);
        if (owner == null || owner.Team != sender.Team) { Cancel(); return; }
      }
      previous = body.position;
      // The grenade is caught once it is within 0.6 scale units of Hawkeye's hand, and no earlier
      // than 0.06 s after the toss time.
      if (UnityEngine.Vector3.Distance(body.position, hawk.Self.RightHand.position) < 0.6f * hawk.Self.Scale && UnityEngine.Time.time > tossAt + 0.06f) {
        caught = true; body.velocity = UnityEngine.Vector3.zero; body.isKinematic = true; shape.enabled = false; contact.Hit = null;
        // The grenade rides on the nocked arrow 0.75 forward at 0.7 scale; the shot follows 0.38 s
        // later.
        grenade.transform.SetParent(hawk.Visual.Nocked.transform, false);
        grenade.transform.localPosition = new UnityEngine.Vector3(0f, 0f, 0.75f); grenade.transform.localScale = UnityEngine.Vector3.one * 0.7f;
        WrapArrow(grenade.transform); shotAt = UnityEngine.Time.time + 0.38f;
      } else if (UnityEngine.Time.time >= catchAt) Cancel();
      return;
    }
    hawk.Visual.Aim = hawk.AimPoint() - hawk.Visual.Bow.transform.position;
    // The draw fraction ramps from 0 to 1 over the last 0.3 s before shotAt; 0.15 s before the
    // shot it is 0.5, and for the first 0.08 s after the catch it stays 0.
    hawk.DrawPose(UnityEngine.Mathf.Clamp01(1f - (shotAt - UnityEngine.Time.time) / 0.3f)); hawk.Visual.Align();
    if (UnityEngine.Time.time < shotAt) return;
    UnityEngine.Vector3 point = target.Torso ? target.Torso.position : target.Position;
    // Leads a moving target by its velocity, capped at 5, times the flight time distance/64,
    // capped at 0.55 s; at 32 units and 4 units/s the aim shifts 2 units.
    if (target.Main) point += UnityEngine.Vector3.ClampMagnitude(target.Main.velocity, 5f) * UnityEngine.Mathf.Min(0.55f, UnityEngine.Vector3.Distance(point, hawk.Visual.ReleasePoint) / 64f);
    // A blocked line or smoke between the release point and the aim point cancels instead of
    // firing.
    if (!World.ClearPath(hawk.Self, hawk.Visual.ReleasePoint, point, target, true) || HawkeyeSmoke.Obscured(hawk.Self, hawk.Visual.ReleasePoint, point)) { Cancel(); return; }
    // On a successful fire the grenade belongs to the arrow, so the references are dropped and the
    // Cancel below does not destroy it; Cancel runs either way to release both characters.
    if (hawk.Arrows.Fire(HawkeyeArrowKind.WebCombo, point, null, grenade)) { grenade = null; body = null; shape = null; contact = null; hawk.Clock.Fired(HawkeyeArrowKind.WebCombo, UnityEngine.Time.time); }
    Cancel();
  }
  private UnityEngine.Vector3 CatchPoint() {
    UnityEngine.Vector3 direction = UnitRef.Flat(sender.Position - hawk.Self.Position).normalized;
    UnityEngine.Vector3 chest = hawk.Self.Torso ? hawk.Self.Torso.position : hawk.Self.Position;
    // The catch point sits 0.48 scale units in front of Hawkeye's chest toward Spider-Man and 0.2
    // up; it is both the toss target and the pose target for his hand.
    return chest + direction * 0.48f * hawk.Self.Scale + UnityEngine.Vector3.up * 0.2f * hawk.Self.Scale;
  }
  private void WrapArrow(UnityEngine.Transform parent) {
    for (int wrap = 0; wrap < 3; wrap++) {
      UnityEngine.GameObject strand = new UnityEngine.GameObject("Marvel_WebArrow_VisibleBinding"); strand.transform.SetParent(parent, false);
      UnityEngine.LineRenderer line = strand.AddComponent<UnityEngine.LineRenderer>(); line.useWorldSpace = false; line.sharedMaterial = Assets.Web(false); line.positionCount = 17; line.widthMultiplier = 0.016f;
      // Three local rings of radius 0.164 at depths −0.06, 0 and 0.06; 17 points stepping π/8 run
      // from 0 to 2π, so the last point closes each ring.
      for (int i = 0; i < 17; i++) { float angle = i * UnityEngine.Mathf.PI / 8f; line.SetPosition(i, new UnityEngine.Vector3(UnityEngine.Mathf.Cos(angle) * 0.164f, UnityEngine.Mathf.Sin(angle) * 0.164f, (wrap - 1) * 0.06f)); }
    }
  }
  public override void Cancel() {
    // finished makes the teardown run once, even though Destroy(this) below triggers OnDestroy,
    // which calls Cancel again.
    if (finished) return; finished = true;
    if (contact) contact.Hit = null;
    if (grenade) UnityEngine.Object.Destroy(grenade); grenade = null; body = null; shape = null; contact = null;
    if (coordinator) coordinator.Gate.Leave(this);
    // The ability lock is released only if Begin took it; balance then resumes and Hawkeye's team
    // state ends.
    if (locked && control) control.Release(true); locked = false; if (senderStatus) senderStatus.ResumeBalance(); if (hawk) hawk.EndTeam();
    sender = null; target = null; UnityEngine.Object.Destroy(this);
  }
  private void OnDisable() { Cancel(); }
  private void OnDestroy() { Cancel(); }
}
}
