/*
 * Runs Iron Man's attacks over time. Begin records the move, target and start time and sets up the
 * weapon visuals. Step, called repeatedly afterwards, poses the hands, fires beams or projectiles,
 * and opens melee hit windows according to elapsed time, then returns false once the attack is
 * over. Melee damage arrives by two routes: the per-step casts in Sweep, and the physics
 * collisions forwarded by the relays attached in the constructor. Both routes pass through Hit,
 * which filters by team, life, clear path and a per-hand ledger. Stop resets the shared state, and
 * Dispose also removes the added components.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
namespace MarvelPrototype { internal sealed class IronManWeapons { private readonly IronManController owner; private readonly IronManGrab grab; private readonly List<SpiderCollisionRelay> relays = new List<SpiderCollisionRelay>(); private readonly SphereCollider[] shapes = new SphereCollider[2]; private readonly HulkHitLedger[] ledgers = { new HulkHitLedger(), new HulkHitLedger() }; private readonly HulkHitLedger bodyHits = new HulkHitLedger(); private readonly Vector3[] previous = new Vector3[2]; private readonly bool[] active = new bool[2]; private readonly float[] damages = new float[2], powers = new float[2]; private UnitRef target; private NanoAttack move; private float start, nextBeam; private bool running, fired, groundHit; private int missiles, punches; private Vector3 chargeDirection; internal bool Running { get { return running; } } internal bool MobileRanged { get { return running && (move == NanoAttack.Repulsor || move == NanoAttack.DualRepulsor || move == NanoAttack.Missiles || move == NanoAttack.Cannon); } } internal float Crouch { get { if (!running) return 1f; if (move == NanoAttack.BusterSmash && Time.time - start > 0.35f && Time.time - start < 1.3f) return 0.33f; if (owner.Clock.Buster && target != null && target.Scale < owner.Motor.Size * 0.7f) return 0.72f; return 1f; } }
/// <summary>
/// Adds a trigger sphere to each wrist body and divides its radius by the wrist's lossy scale so
/// the world radius stays 0.19 × Size; with Size 2 and scale 0.5 the local radius is 0.76 and the
/// world radius 0.38. The spheres start disabled, and only Sweep turns them on. Copying s into side
/// gives each relay lambda its own hand index instead of the shared loop variable. Every other body
/// part gets a relay that feeds BodyContact. If setup throws, Dispose removes whatever was already
/// added before the exception is rethrown.
/// </summary>
internal IronManWeapons(IronManController source) { owner = source; grab = new IronManGrab(owner); try { for (int s = 0; s < 2; s++) { int side = s; Rigidbody body = s == 0 ? owner.Motor.Left : owner.Motor.Right; if (!body) throw new System.InvalidOperationException("Iron Man wrist rigidbody missing"); SphereCollider shape = body.gameObject.AddComponent<SphereCollider>(); shape.isTrigger = true; shape.radius = 0.19f * owner.Motor.Size / Mathf.Max(0.001f, Mathf.Abs(body.transform.lossyScale.x)); shape.enabled = false; shapes[s] = shape; SpiderCollisionRelay relay = body.gameObject.AddComponent<SpiderCollisionRelay>(); relay.Hit = c => Contact(side, c); relays.Add(relay); } foreach (Rigidbody r in owner.Self.Bodies) if (r) { SpiderCollisionRelay relay = r.gameObject.AddComponent<SpiderCollisionRelay>(); relay.Hit = BodyContact; relays.Add(relay); } } catch { Dispose(); throw; } }
/// <summary>
/// Stop runs first so nothing carries over from the previous attack. The first beam time, 0.35 s
/// for BusterBeam and 0.42 s otherwise, matches the start of the beam windows in Step. Each call
/// increments punches, and its parity chooses the punching hand, so successive punches alternate.
/// Clearing the ledgers lets units hit by an earlier attack be hit again. Seeding previous with the
/// current tips stops the first sweep from measuring from stale positions.
/// </summary>
internal void Begin(NanoAttack attack, UnitRef victim) { Stop(); target = victim; move = attack; start = Time.time; nextBeam = start + (attack == NanoAttack.BusterBeam ? 0.35f : 0.42f); running = true; fired = groundHit = false; missiles = 0; punches++; chargeDirection = owner.Facing; bodyHits.Clear(); foreach (HulkHitLedger h in ledgers) h.Clear(); switch (attack) { case NanoAttack.Blade: owner.Visual.Shift("Blade", null, false); break; case NanoAttack.EnergyBlades: owner.Visual.Shift("EnergyBlade", "EnergyBlade", false); break; case NanoAttack.Hammer: owner.Visual.Shift("NanoHammer", null, false); break; case NanoAttack.Cannon: owner.Visual.Shift("ArmCannon", null, false); break; case NanoAttack.Shield: owner.Visual.Shift(null, "NanoShield", false); owner.Shield.Begin(); break; case NanoAttack.Missiles: owner.Visual.Shift(null, null, true); break; case NanoAttack.BusterThrow: grab.Begin(victim); break; default: owner.Visual.ClearWeapons(false); break; } for (int a = 0; a < 2; a++) previous[a] = Tip(a); if (attack == NanoAttack.UniBeam) StarkEffects.Audio(StarkSound.Beam, owner.Visual.Chest, 0.75f); if (attack == NanoAttack.Hammer) StarkEffects.Nano(owner.Visual.Hand(false), 0.7f, false); }
/// <summary>
/// Bladed and hammer moves measure from the weapon tip; every other move measures from the hand.
/// </summary>
private Vector3 Tip(int side) { return (move == NanoAttack.Blade || move == NanoAttack.EnergyBlades || move == NanoAttack.Hammer) ? owner.Visual.WeaponTip(side == 0) : owner.Visual.Hand(side == 0); }
internal bool Step() {
    // Returning false here ends the attack when it is not running, when the owner is gone or dead,
    // or when the battle is over.
    if (!running || !owner || !owner.Self.Alive || !World.InBattle) return false;
    float t = Time.time - start, size = owner.Motor.Size; Vector3 facing = owner.Facing, side = Vector3.Cross(Vector3.up, facing), origin = owner.Self.Position, root = owner.Motor.Torso ? owner.Motor.Torso.position : origin + Vector3.up * 0.4f * size; Vector3 aim;
    // Both hit windows close at the start of every step. Only a Sweep call during its window
    // reopens one, so any move that never calls Sweep keeps its triggers off.
    for (int i = 0; i < 2; i++) { active[i] = false; if (shapes[i]) shapes[i].enabled = false; }
    // Smash, Shield and Charge can continue without a living target. Every other move ends once
    // its target is missing or dead, which guarantees a target for the melee branch further down.
    if (move != NanoAttack.BusterSmash && move != NanoAttack.Shield && move != NanoAttack.BusterCharge && (target == null || !target.Alive)) return false;
    // With no living target, the aim point is 20 units straight ahead.
    aim = target != null && target.Alive ? Aim(target) : origin + facing * 20f; Vector3 direction = (aim - owner.Visual.Chest).normalized; if (direction.sqrMagnitude > 0.001f) owner.Visual.Aim = direction;
    // The ranged moves fire on elapsed-time thresholds; the fired flag ensures each one-shot
    // effect or shot happens only once per attack.
    if (move == NanoAttack.Repulsor || move == NanoAttack.UniBeam || move == NanoAttack.DualRepulsor || move == NanoAttack.Missiles || move == NanoAttack.Cannon || move == NanoAttack.BusterBeam) {
        // Both hands are pulled back beside the torso. A nano effect plays once between 0.12 s and
        // 0.42 s. Beams then fire every 0.16 s from 0.42 s to 1.35 s, which gives about six beams
        // (0.42, 0.58, … 1.22).
        if (move == NanoAttack.UniBeam) { owner.Motor.Pose(owner.Motor.Left, root - side * 0.47f * size - facing * 0.13f * size, 150f); owner.Motor.Pose(owner.Motor.Right, root + side * 0.47f * size - facing * 0.13f * size, 150f); if (t < 0.42f && t > 0.12f && !fired) { fired = true; StarkEffects.Nano(owner.Visual.Chest, 0.9f, false); } if (t >= 0.42f && t <= 1.35f && Time.time >= nextBeam) { nextBeam = Time.time + 0.16f; Vector3 line = (aim - owner.Visual.Chest).normalized; IronManBeam.Fire(owner, owner.Visual.Chest, line, 45f, 155f); } }
        else if (move == NanoAttack.BusterBeam) { owner.Motor.Pose(owner.Motor.Right, root + facing * 0.56f * size + side * 0.3f * size, 230f); owner.Motor.AimPalm(false, direction); owner.Visual.Align(); Vector3 muzzle = owner.Visual.Hand(false) + direction * 0.16f * size; if (t > 0.12f && !fired) { fired = true; StarkEffects.Audio(StarkSound.Beam, muzzle, 0.65f); } if (t >= 0.35f && t <= 1.08f && Time.time >= nextBeam) { nextBeam = Time.time + 0.18f; IronManBeam.Fire(owner, muzzle, (aim - muzzle).normalized, 45f, 310f); } }
        else if (move == NanoAttack.Missiles) { if (t > 0.3f && missiles < 4 && t > 0.3f + missiles * 0.18f) { UnitRef[] nearby = World.Enemies(owner.Self, aim, 8f).Where(u => World.ClearPath(owner.Self, owner.Visual.Chest, u.Position, u, true)).OrderBy(u => (u.Position - aim).sqrMagnitude).Take(4).ToArray(); UnitRef victim = nearby.Length > 0 ? nearby[missiles % nearby.Length] : target; if (victim != null && victim.Alive) { Vector3 rail = root + side * (missiles % 2 == 0 ? -0.28f : 0.28f) * size + Vector3.up * 0.28f * size + facing * 0.17f * size; IronManProjectile.Shoot(owner, rail, Aim(victim), victim, StarkProjectileKind.Missile); } missiles++; } }
        else { bool dual = move == NanoAttack.DualRepulsor; owner.Motor.Pose(owner.Motor.Right, root + facing * 0.52f * size + side * 0.27f * size + Vector3.up * 0.06f * size, 160f); if (dual) owner.Motor.Pose(owner.Motor.Left, root + facing * 0.52f * size - side * 0.27f * size + Vector3.up * 0.06f * size, 160f); owner.Motor.AimPalm(false, direction); if (dual) owner.Motor.AimPalm(true, direction); owner.Visual.Align(); float fireTime = move == NanoAttack.Cannon ? 0.44f : 0.23f; if (t >= fireTime && !fired) { fired = true; ShootHand(false, aim, target, move == NanoAttack.Cannon ? StarkProjectileKind.Cannon : StarkProjectileKind.Repulsor); if (dual) ShootHand(true, aim, target, StarkProjectileKind.Repulsor); } }
    }
    else if (move == NanoAttack.Shield) { owner.Motor.Pose(owner.Motor.Left, root + facing * 0.55f * size - side * 0.08f * size, 195f); owner.Visual.Align(); owner.Shield.Step(); if (target != null && Vector3.Distance(origin, target.Position) > 5f) owner.Motor.Drive(facing, owner.Clock.Buster ? 7f : 6f, target); }
    else if (move == NanoAttack.BusterCharge) { owner.Motor.Drive(chargeDirection, 13f, target); owner.Motor.Gait(chargeDirection, 13f, 1f, false); owner.Motor.Pose(owner.Motor.Right, root + facing * 0.63f * size + side * 0.35f * size, 220f); }
    else if (move == NanoAttack.BusterThrow) { if (!grab.Step(t)) return false; }
    else if (move == NanoAttack.BusterSmash) { owner.Motor.FindFloor(0f); for (int s = 0; s < 2; s++) { float mirror = s == 0 ? -1f : 1f; Rigidbody hand = s == 0 ? owner.Motor.Left : owner.Motor.Right; Vector3 raised = root + Vector3.up * 0.83f * size + side * mirror * 0.19f * size, slam = owner.Motor.Floor.point + facing * 0.62f * size + side * mirror * 0.24f * size + Vector3.up * 0.06f * size; owner.Motor.Pose(hand, t < 0.36f ? raised : slam, t < 0.36f ? 170f : 350f); TryGround(s, t > 0.43f && t < 1.35f); } if (groundHit) return false; }
    else {
        // The remaining moves are melee. When the target is farther than 1.35 × Size, the motor
        // drives forward to close the distance.
        if (Vector3.Distance(origin, target.Position) > 1.35f * size) owner.Motor.Drive(facing, owner.Clock.Buster ? 8.5f : 7.5f, target);
        // Wind-up point beside and above the shoulder, and strike point a little short of the
        // target's torso (or position if it has none).
        Vector3 rightHandRest = root + side * 0.33f * size + Vector3.up * 0.6f * size - facing * 0.12f * size, rightHandForward = (target.Torso ? target.Torso.position : target.Position) - facing * 0.38f * size;
        // The right hand holds at rest until 0.31 s and then drives forward harder. The hammer
        // deals damage only between 0.34 s and 0.93 s, with the heaviest force and radius of the
        // bladed moves.
        if (move == NanoAttack.Hammer) { owner.Motor.Pose(owner.Motor.Right, t < 0.31f ? rightHandRest : rightHandForward, t < 0.31f ? 160f : 310f); owner.Visual.Align(); Sweep(1, t > 0.34f && t < 0.93f, 650f, 15f, 0.24f); }
        else if (move == NanoAttack.EnergyBlades) { for (int s = 0; s < 2; s++) { float local = t - (s == 0 ? 0.4f : 0f), offset = s == 0 ? -1f : 1f; Vector3 raised = root + side * offset * 0.85f * size + Vector3.up * 0.55f * size - facing * 0.35f * size, forward = (target.Torso ? target.Torso.position : target.Position) - facing * 0.45f * size - side * offset * 0.55f * size - Vector3.up * 0.25f * size; owner.Motor.Pose(s == 0 ? owner.Motor.Left : owner.Motor.Right, local < 0.19f ? raised : forward, 245f); owner.Visual.Align(); Sweep(s, local > 0.21f && local < 0.67f, 290f, 5f, 0.10f); } }
        else if (move == NanoAttack.Blade) { SwingTwist.Set(owner.Self, SwingTwist.Yaw(1f, t, 0.16f, 0.64f)); Vector3 raised = root + side * 0.9f * size + Vector3.up * 0.6f * size - facing * 0.45f * size, slash = (target.Torso ? target.Torso.position : target.Position) - facing * 0.4f * size - side * 0.65f * size - Vector3.up * 0.25f * size; owner.Motor.Pose(owner.Motor.Right, Vector3.Lerp(raised, slash, Mathf.Clamp01((t - 0.16f) / 0.27f)), 255f); owner.Visual.Align(); Sweep(1, t > 0.23f && t < 0.64f, 330f, 6f, 0.11f); }
        else { bool left = punches % 2 == 0; int hand = left ? 0 : 1; float mirror = left ? -1f : 1f; float total = IronManRules.Duration(NanoAttack.BusterPunch); float prime = owner.Clock.Buster ? 0.30f : 0.22f; float strike = prime + 0.17f; float recover = strike + 0.2f; SwingTwist.Set(owner.Self, SwingTwist.Yaw(mirror, t, prime, total)); Vector3 check = root + side * mirror * 0.45f * size + facing * 0.15f * size, cocked = root + side * mirror * 0.9f * size + Vector3.up * 0.62f * size - facing * 0.52f * size; Vector3 floor = (target.Torso ? target.Torso.position : target.Position) - side * mirror * 0.3f * size - Vector3.up * 0.15f * size; Vector3 booster = floor + facing * 0.28f * size - side * mirror * 0.6f * size - Vector3.up * 0.25f * size; System.Func<float, float> ease = x => { x = Mathf.Clamp01(x); return x * x * (3f - 2f * x); }; Vector3 vector = t < prime ? Vector3.Lerp(check, cocked, ease(t / prime)) : t < strike ? Vector3.Lerp(cocked, floor, ease((t - prime) / (strike - prime))) : t < recover ? Vector3.Lerp(floor, booster, ease((t - strike) / (recover - strike))) : Vector3.Lerp(booster, check, ease((t - recover) / Mathf.Max(0.05f, total - recover))); owner.Motor.Pose(left ? owner.Motor.Left : owner.Motor.Right, vector, t < prime ? 190f : 360f); owner.Visual.Align(); Sweep(hand, t > prime - 0.02f && t < recover + 0.04f, 1450f, 24f, 0.28f); }
    }
    // Storing the tips after the sweeps means the next step's delta covers exactly this step's
    // motion. The attack continues only while running and before the clock's ActionEnd.
    for (int i = 0; i < 2; i++) previous[i] = Tip(i); return running && Time.time < owner.Clock.ActionEnd;
}
/// <summary>
/// Leads the aim by the target's velocity, clamped to 0.7 and scaled by 0.13. A unit moving at 5 is
/// therefore led by at most 0.091 units.
/// </summary>
internal static Vector3 Aim(UnitRef unit) { return (unit.Torso ? unit.Torso.position : unit.Position) + (unit.Main ? Vector3.ClampMagnitude(unit.Main.velocity, 0.7f) * 0.13f : Vector3.zero); }
/// <summary>
/// Cannon shots leave from the weapon tip; repulsors leave from just ahead of the palm along the
/// current aim.
/// </summary>
private void ShootHand(bool left, Vector3 aim, UnitRef victim, StarkProjectileKind kind) { Vector3 muzzle = kind == StarkProjectileKind.Cannon ? owner.Visual.WeaponTip(false) : owner.Visual.Hand(left) + owner.Visual.Aim * 0.12f * owner.Motor.Size; IronManProjectile.Shoot(owner, muzzle, aim, victim, kind); }
/// <summary>
/// Opens or closes one hand's hit window and, while it is open, checks the tip's path since the
/// last step for contacts.
/// </summary>
private void Sweep(int side, bool window, float damage, float force, float radius) {
    // The trigger's center is recomputed every step in wrist-local space so it follows the hand.
    // The trigger is enabled only while the window is open.
    active[side] = window; damages[side] = damage; powers[side] = force; if (shapes[side]) { shapes[side].center = (side == 0 ? owner.Motor.Left : owner.Motor.Right).transform.InverseTransformPoint(owner.Visual.Hand(side == 0)); shapes[side].enabled = window; } if (!window) return;
    // Speed is the tip's displacement divided by the fixed step. With a delta of 0.05 and a step
    // of 0.02 it comes to 2.5, which clears the minimum of 2; slower motion deals no hit.
    Vector3 tip = Tip(side), delta = tip - previous[side]; float speed = delta.magnitude / Mathf.Max(0.005f, Time.fixedDeltaTime); if (speed < 2f) return; float sweep = radius * owner.Motor.Size;
    // Casts from the last tip to the current one in distance order, skipping the owner's own
    // colliders. The loop stops at the first collider that is not a unit, so a wall blocks
    // anything behind it.
    if (delta.sqrMagnitude > 0.000001f) foreach (RaycastHit h in Physics.SphereCastAll(previous[side], sweep, delta.normalized, delta.magnitude, ~0, QueryTriggerInteraction.Collide).OrderBy(h => h.distance)) { UnitRef other = World.Get(h.collider); if (other == owner.Self) continue; if (other == null) break; Hit(side, h.collider, h.point, speed); }
    // Catches colliders already inside the hand-to-tip capsule, which the cast would miss. These
    // checks have no distance order or wall cutoff.
    foreach (Collider c in Physics.OverlapCapsule(owner.Visual.Hand(side == 0), tip, sweep, ~0, QueryTriggerInteraction.Collide)) Hit(side, c, c.ClosestPoint(tip), speed);
}
/// <summary>
/// Every contact route ends here. ContactDamage decides from the window, enemy team, life, speed
/// and clear path. Each hand's ledger can then refuse a repeat hit on the same unit. Hammer and
/// Buster hits use the larger final Knock factor and a heavier impact effect.
/// </summary>
private void Hit(int side, Collider col, Vector3 point, float speed) { if (!running || !active[side] || !col) return; UnitRef unit = World.Get(col); bool clear = unit != null && World.ClearPath(owner.Self, owner.Visual.Hand(side == 0), point, unit, true); if (!IronManRules.ContactDamage(active[side], unit != null && unit.Team != owner.Self.Team, unit != null && unit.Alive, speed, clear)) return; if (!ledgers[side].Hit(unit.Id, Time.time, 100f, speed)) return; HulkCombat.Knock(unit, owner.Self, owner.Facing, powers[side], damages[side], move == NanoAttack.Hammer || owner.Clock.Buster ? 1.05f : 0.4f); StarkEffects.Impact(point, move == NanoAttack.Hammer ? 1.6f : 0.6f, move == NanoAttack.Hammer || owner.Clock.Buster); }
/// <summary>
/// Uses the collision's relative speed as the hit speed. During a smash, a fast contact with a
/// non-unit surface whose normal points mostly up (y &gt; 0.35) counts as striking the ground.
/// </summary>
private void Contact(int side, Collision c) { if (!running) return; Vector3 point = c.contacts.Length > 0 ? c.contacts[0].point : owner.Visual.Hand(side == 0); Hit(side, c.collider, point, c.relativeVelocity.magnitude); if (move == NanoAttack.BusterSmash && c.relativeVelocity.magnitude > 2f && World.Get(c.collider) == null && c.contacts.Any(x => x.normal.y > 0.35f)) GroundImpact(point); }
/// <summary>
/// Requires the owner to be grounded and the hand to be moving down faster than 0.65. It then
/// accepts the first non-unit, non-shield collider whose closest point lies no higher than the hand
/// and no more than 0.2 below the floor.
/// </summary>
private void TryGround(int side, bool window) { if (!window || groundHit || !owner.Motor.Grounded) return; Rigidbody body = side == 0 ? owner.Motor.Left : owner.Motor.Right; Vector3 hand = owner.Motor.Point(body); if (body.GetPointVelocity(hand).y > -0.65f) return; foreach (Collider c in Physics.OverlapSphere(hand, 0.22f * owner.Motor.Size, ~0, QueryTriggerInteraction.Collide)) { if (World.Get(c) != null || c.GetComponent<CaptainShieldContact>()) continue; Vector3 p = c.ClosestPoint(hand); if (p.y > hand.y || p.y < owner.Motor.Floor.point.y - 0.2f) continue; GroundImpact(p); return; } }
/// <summary>
/// Fires at most once per smash, and only between 0.4 s and 1.4 s. Setting groundHit makes the next
/// Step return false.
/// </summary>
private void GroundImpact(Vector3 p) { float t = Time.time - start; if (!running || groundHit || move != NanoAttack.BusterSmash || t < 0.4f || t > 1.4f) return; groundHit = true; HulkCombat.Burst(owner.Self, p, 7f, 1100f, 23f, null); StarkEffects.Impact(p, 3.5f, true); }
/// <summary>
/// Only a Buster charge deals body damage, starting 0.15 s in and needing at least 3 relative
/// speed. It uses its own ledger, separate from the hand ledgers, and knocks the unit along the
/// charge direction.
/// </summary>
private void BodyContact(Collision c) { if (!running || move != NanoAttack.BusterCharge || Time.time - start < 0.15f || c.relativeVelocity.magnitude < 3f) return; UnitRef unit = World.Get(c.collider); if (unit == null || !unit.Alive || unit.Team == owner.Self.Team || !bodyHits.Hit(unit.Id, Time.time, 100f, c.relativeVelocity.magnitude)) return; HulkCombat.Knock(unit, owner.Self, chargeDirection, 23f, 1100f, 1.1f); StarkEffects.Impact(c.contacts.Length > 0 ? c.contacts[0].point : unit.Position, 1.6f, true); }
/// <summary>
/// Closes both hit windows and releases the grab, the shield and the weapon visuals.
/// </summary>
internal void Stop() { running = false; target = null; grab.Stop(false); if (owner.Shield != null) owner.Shield.Stop(); for (int i = 0; i < 2; i++) { active[i] = false; if (shapes[i]) shapes[i].enabled = false; } owner.Visual.ClearWeapons(true); }
/// <summary>
/// Clears each relay's callback before destroying it, so no collision arriving later can reach this
/// object.
/// </summary>
internal void Dispose() { Stop(); foreach (SpiderCollisionRelay r in relays) if (r) { r.Hit = null; Object.Destroy(r); } relays.Clear(); foreach (SphereCollider c in shapes) if (c) Object.Destroy(c); }
}}
