/*
 * Runs a combat AI for one unit. Update tracks damage and stagger, picks a target, finds incoming
 * threats, and then counters, evades or asks Clock to select an attack. FixedUpdate carries out
 * the current Clock state through Motor, Visual and the melee, takedown or grapple helpers.
 * Acquire takes control and a physics override while the AI is active, Unlock gives them back, and
 * Cleanup tears everything down once when the component is disabled or destroyed. Smaller classes
 * draw short electric arcs and keep a registry of smoke clouds; a Harmony prefix uses the clouds
 * to clear sight and attack flags for observers whose view of their target passes through one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace MarvelPrototype
{
    /// <summary>
    /// Update and FixedUpdate run after components with a lower execution order in the same frame.
    /// </summary>
    [DefaultExecutionOrder(24)]
    public sealed class BlackWidowCombatAI : MonoBehaviour
    {
        /// <summary>
        /// Every action starts with Clock.Enter or Reserve and ends with Clock.Finish, so
        /// Clock.Free is the single signal that the AI may choose again.
        /// </summary>
        internal readonly WidowCombatClock Clock = new WidowCombatClock();
        internal UnitRef Self, Target; internal BlackWidowVisual Visual; internal BlackWidowMotor Motor; internal WidowsBiteSystem Bite;
        private BlackWidowMeleeSystem melee; private WidowTakedown takedown; private WidowGrapplingLine grapple;
        /// <summary>
        /// Initialize sets CalmReady to two seconds and TeamReady to three seconds after start.
        /// </summary>
        internal MarvelInteractionScene Interaction; internal float CalmReady, TeamReady;
        /// <summary>
        /// locked and overridden record whether this instance has taken control and raised
        /// status.PhysicsOverrides, so each is changed at most once per acquire/unlock cycle.
        /// </summary>
        private SpiderAbilityControl control; private WebStatus status; private bool locked, overridden, initialized, cleaned;
        /// <summary>
        /// think is the next decision time, lastHP feeds the per-frame damage delta, shots and
        /// nextShot pace firing, moves selects the dodge pattern, travel is the drift direction for
        /// counters, dodges and smoke, and fired makes the smoke launch once per action.
        /// </summary>
        private float think, lastHP, staggerUntil, nextShot; private int shots, moves; private Vector3 facing, travel; private bool fired;
        /// <summary>
        /// A stored facing with squared length at or below .01 is treated as unset, so the unit's
        /// forward is used instead, and world forward if there is no unit.
        /// </summary>
        internal Vector3 Facing => facing.sqrMagnitude > .01f ? facing : Self != null ? Self.Forward : Vector3.forward;
        internal bool Ready => initialized && !cleaned && Self != null && Self.Alive && Self.Active && Clock.Free && !Interaction && !Disabled && Upright && !R.Get<bool>(Self.API, "IsRemotelyControlled", false);
        /// <summary>
        /// The head must sit more than a quarter of the unit's scale above the main body, with
        /// speed below 11. For example, at scale 1 a head at y 1.3 over a main body at 1.0 counts
        /// as upright.
        /// </summary>
        internal bool Upright => Self != null && Motor != null && Self.Main && Motor.Head && Motor.Head.position.y > Self.Main.position.y + .25f * Self.Scale && Self.Main.velocity.magnitude < 11f;
        private bool Disabled => (status && (status.Held || status.Shock || status.Blind)) || Time.time < staggerUntil || Self != null && Self.Main && Self.Main.isKinematic;
        /// <summary>
        /// Initialize must run before either update loop does anything. It adds the bite component
        /// and reads starting health, which defaults to 720.
        /// </summary>
        internal void Initialize(UnitRef u, BlackWidowVisual v, BlackWidowMotor m) { Self = u; Visual = v; Motor = m; facing = u.Forward; control = SpiderAbilityControl.For(u); status = WebStatus.For(u); Bite = gameObject.AddComponent<WidowsBiteSystem>(); Bite.Widow = this; melee = new BlackWidowMeleeSystem(this); lastHP = R.Get<float>(u.Data, "health", 720f); CalmReady = Time.time + 2f; TeamReady = Time.time + 3f; initialized = true; }
        /// <summary>
        /// Motor.Begin is called on every Acquire, but the control and override counters only
        /// change on the first call. Unlock lowers PhysicsOverrides but never below zero.
        /// </summary>
        private void Acquire() { if (!locked) { control.Acquire(true); locked = true; } if (!overridden) { status.PhysicsOverrides++; overridden = true; } Motor.Begin(); } private void Unlock() { if (locked && control) { control.Release(true); } locked = false; if (overridden && status) { status.PhysicsOverrides = Math.Max(0, status.PhysicsOverrides - 1); } overridden = false; }
        private void Update()
        {
            if (!initialized || cleaned) { return; }
            try
            {
                // Death stops the action, marks the clock dead and disposes the motor without
                // setting cleaned, so this branch runs again on later frames.
                if (Self == null || !Self.Unit || !Self.Alive) { if (Interaction) { Interaction.Cancel(); } FinishAction(); Clock.Die(); Unlock(); Motor.Dispose(false); return; }
                // Leaving battle or coming under remote control stands the AI down but keeps the
                // motor.
                if (!World.InBattle || !Self.Active || R.Get<bool>(Self.API, "IsRemotelyControlled", false)) { if (Interaction) { Interaction.Cancel(); } FinishAction(); Unlock(); return; }
                Acquire();
                // A drop of 100 or more health in one frame staggers for .32 s. For example, 720
                // to 600 is 120 damage and causes a stagger. Healing counts as zero damage because
                // of Max.
                float hp = R.Get<float>(Self.Data, "health", lastHP), damage = Mathf.Max(0, lastHP - hp); lastHP = hp; if (damage >= 100f) { staggerUntil = Time.time + .32f; if (Interaction) { Interaction.Cancel(); } FinishAction(); }
                if (Disabled) { if (Interaction) { Interaction.Cancel(); } FinishAction(); return; }
                // While a scene has reserved the AI, the scene alone drives it, and neither the
                // clock nor the facing is updated here.
                if (Interaction) { return; }
                if (Clock.Expired(Time.time)) { FinishAction(); }
                // Decisions are throttled to about fifteen per second. Having no target ends the
                // current action.
                if (Time.time < think) { return; } think = Time.time + .065f; Target = Resolve(); if (Target == null) { FinishAction(); return; }
                Vector3 toTarget = UnitRef.Flat(Target.Position - Self.Position); if (toTarget.sqrMagnitude > .01f) { facing = toTarget.normalized; }
                Visual.Aim = (Aim(Target) - Visual.Hand(false)).normalized;
                // Target, facing and aim keep updating during a busy action, but a new choice
                // waits for a free clock.
                if (!Clock.Free) { return; }

                Vector3 incoming; bool heavy; bool threat = Threat(out incoming, out heavy); var situation = Situation(threat, heavy);
                // Distance is divided by scale, so the counter range of 3.2 grows with larger
                // units.
                if (threat && situation.Distance < 3.2f && Clock.Available(WidowAttack.Counter, Time.time) && StartAttack(WidowAttack.Counter))
                {
                    // The counter drifts perpendicular to the threat, and the side is chosen by Id
                    // parity so that paired units split.
                    travel = Vector3.Cross(Vector3.up, incoming) * (Self.Id % 2 == 0 ? 1 : -1); return;
                }
                // An evade is allowed only when no attack is owed and the last attack was within
                // 1.6 s. AttackRequired, set after takedowns, grapples and scenes, therefore
                // forces an attack before the next dodge.
                if (threat && !Clock.AttackRequired && Time.time - Clock.LastAttack <= 1.6f && Clock.Evade(Time.time, heavy && situation.Distance < 4f))
                {
                    // Patterns cycle 1, 2, 3, 0. Patterns 0 and 3 last .68 s and the others .45 s.
                    ++moves; int pattern = moves % 4; Clock.End = Time.time + (pattern == 0 || pattern == 3 ? .68f : .45f);
                    // Pattern 3 lunges forward when the threat is light and closer than 3.5.
                    // Otherwise the dodge goes sideways with a slight back-off from the threat.
                    travel = pattern == 3 && !heavy && situation.Distance < 3.5f ? Facing : (Vector3.Cross(Vector3.up, incoming) * (Self.Id % 2 == 0 ? 1 : -1) - incoming * .18f).normalized;
                    Motor.Jump(travel, pattern == 3 ? 5.7f : heavy ? 3.5f : 1.5f, pattern == 3 ? 4.2f : pattern == 0 ? 1.9f : pattern == 2 ? 0 : 1.3f);
                    return;
                }
                var selected = Clock.Select(situation, Time.time); if (selected != null) { StartAttack(selected.Value); }
            }
            catch (Exception exception)
            {
                // Warnings are keyed by unit Id, so each unit reports an update failure once. Any
                // exception ends the current action.
                Launcher.WarnOnce("widow_update_" + Self.Id, "Black Widow action canceled: " + exception);
                if (Interaction) { Interaction.Cancel(); }
                FinishAction();
            }
        }
        private UnitRef Resolve()
        {
            // Lower scores win. Enemies within 4 get a score of distance minus 50, so any of them
            // beats every farther enemy. Farther enemies add 10 with no clear line, subtract 3 if
            // ranged and add 2 above 3000 health. For example, a blocked enemy at 12 scores 22 and
            // a ranged one at 20 with a clear line scores 17, so the ranged one is chosen. The
            // result is null when there are no enemies.
            return World.Enemies(Self, Self.Position, 10000f).OrderBy(u =>
            {
                var distance = Vector3.Distance(u.Position, Self.Position);
                if (distance < 4f) { return distance - 50f; }
                return distance + (World.ClearPath(Self, Self.Position, Aim(u), u, true) ? 0 : 10) - (u.WeaponReach > 5f ? 3 : 0) + (u.Health > 3000f ? 2 : 0);
            }).FirstOrDefault();
        }
        /// <summary>
        /// Aiming uses the torso when it exists and the root position otherwise.
        /// </summary>
        internal static Vector3 Aim(UnitRef u) { return u.Torso ? u.Torso.position : u.Position; }
        /// <summary>
        /// Distances are divided by the AI's scale. Crowd counts enemies within 6 scaled units out
        /// of those within 25, and Staggered is false when the target has no WebStatus.
        /// </summary>
        private WidowSituation Situation(bool threat, bool heavy)
        {
            Motor.Native.FindFloor(0);
            var enemies = World.Enemies(Self, Self.Position, 25f).ToArray();
            WebStatus status = Target.Unit.GetComponent<WebStatus>();
            return new WidowSituation
            {
                Distance = Vector3.Distance(Self.Position, Target.Position) / Self.Scale,
                MassRatio = HulkCombat.Mass(Target) / Mathf.Max(1, HulkCombat.Mass(Self)),
                HeightRatio = Target.Scale / Self.Scale,
                EnemyHP = Target.Health,
                EnemySpeed = Target.Main ? UnitRef.Flat(Target.Main.velocity).magnitude : 0,
                Crowd = enemies.Count(u => Vector3.Distance(u.Position, Self.Position) < 6f * Self.Scale),
                Ranged = enemies.Count(u => u.WeaponReach > 5f), Threat = threat, HeavyThreat = heavy,
                CanGrapple = WidowTakedown.Can(this, Target), Clear = World.ClearPath(Self, Visual.Hand(false), Aim(Target), Target, true), Grounded = Motor.Grounded,
                Staggered = status && (status.Shock || status.Snared)
            };
        }
        private bool Threat(out Vector3 incoming, out bool heavy)
        {
            // Until a threat is found, incoming defaults to the current facing.
            incoming = Facing; heavy = false; ProjectileTracker.Refresh();
            // Closest-approach interception. Simple dot-product gates turned a
            // half-metre strafe into a somersault and missed glancing passes.
            Vector3 probe = Motor.Torso ? Motor.Torso.position : Self.Position;
            // bestTime starts at .61, so only a projectile whose closest approach comes sooner can
            // win, and later candidates must beat the current best.
            float bestTime = .61f; bool found = false;
            foreach (FlightRef flight in ProjectileTracker.Flights) if (flight.Transform)
            {
                // Projectiles from the AI's own team are ignored, while ones with no owner are
                // still tested.
                if (flight.Owner != null && flight.Owner.Team == Self.Team) { continue; }
                var relativeVelocity = flight.Velocity - (Self.Main ? Self.Main.velocity : Vector3.zero); float speed = relativeVelocity.magnitude;
                if (speed < 3f) { continue; }
                // time is when the projectile is nearest along its relative path, and miss is the
                // distance at that moment. For example, a projectile 10 m away closing head-on at
                // 20 m/s gives time .5 and miss 0.
                var toSelf = probe - flight.Transform.position; float time = Vector3.Dot(toSelf, relativeVelocity) / relativeVelocity.sqrMagnitude;
                float miss = (toSelf - relativeVelocity * time).magnitude;
                // A projectile counts as heavy when its rigidbody mass is above 3.
                if (time < bestTime && WidowRules.ProjectileThreat(time, miss, speed, Self.Scale)) { bestTime = time; incoming = (flight.Transform.position - probe).normalized; heavy = flight.Body && flight.Body.mass > 3; found = true; }
            }
            if (found) { return true; }
            // Projectiles take priority. Enemies are checked only when no projectile qualifies,
            // and the first matching enemy returns at once.
            foreach (UnitRef enemy in World.Enemies(Self, Self.Position, 26f))
            {
                var toMe = UnitRef.Flat(Self.Position - enemy.Position);
                // A ranged enemy more than 4 away that faces the AI within about 20 degrees (dot
                // above .94) and targets this unit's body is a light threat.
                if (enemy.WeaponReach > 5f && toMe.magnitude > 4f && Vector3.Dot(enemy.Forward, toMe.normalized) > .94f && R.Get<Rigidbody>(enemy.Data, "targetMainRig", null) == Self.TargetBody) { incoming = -toMe.normalized; return true; }
                if (toMe.magnitude > 3.3f * Self.Scale) { continue; }
                // The mass ratio is enemy to self with the denominator at least 1. Above 2.15
                // marks a charge or swing as heavy.
                float mass = HulkCombat.Mass(enemy) / Mathf.Max(1, HulkCombat.Mass(Self));
                if (enemy.Main && Vector3.Dot(enemy.Main.velocity, toMe.normalized) > 3.5f) { incoming = -toMe.normalized; heavy = mass > 2.15f; return true; }
                // A hand whose limb velocity toward the torso exceeds 2.8 counts as an incoming
                // strike.
                foreach (Transform hand in new[] { enemy.LeftHand, enemy.RightHand }) { var body = enemy.LimbBody(hand); if (body && Vector3.Dot(body.GetPointVelocity(hand.position), (probe - hand.position).normalized) > 2.8f) { incoming = (hand.position - probe).normalized; heavy = mass > 2.15f; return true; } }
            }
            return false;
        }
        private bool StartAttack(WidowAttack attack)
        {
            // Clock.Enter can refuse the attack, and then nothing else changes. The first shot
            // waits .18 s.
            if (!Clock.Enter(attack, Time.time)) { return false; }
            fired = false; shots = 0; nextShot = Time.time + .18f; Visual.Switch(WidowRules.Weapon(attack));
            // A counter becomes a takedown only when the target can be taken down and is moving
            // faster than 3.5.
            if (attack == WidowAttack.Takedown || attack == WidowAttack.BiteGrapple || attack == WidowAttack.ArmLock || (attack == WidowAttack.Counter && WidowTakedown.Can(this, Target) && Target.Main && Target.Main.velocity.magnitude > 3.5f))
            {
                // A helper that fails to begin is stopped, and the clock is released so that the
                // AI can choose again right away.
                takedown = gameObject.AddComponent<WidowTakedown>(); if (!takedown.Begin(this, Target, attack)) { takedown.Stop(); takedown = null; Clock.Finish(); return false; }
            }
            else if (attack == WidowAttack.Grapple)
            {
                grapple = gameObject.AddComponent<WidowGrapplingLine>();
                if (!grapple.Begin(this, WidowTakedown.Can(this, Target) ? Target : null)) { grapple.Stop(); grapple = null; Clock.Finish(); return false; }
                // A successful grapple delays retreat for 7 s.
                Clock.RetreatReady = Time.time + 7f;
            }
            else if (attack == WidowAttack.Smoke) { travel = SafeSide(true); }
            else if (attack != WidowAttack.Pistols && attack != WidowAttack.Bite) { melee.Begin(attack, Target); }
            return true;
        }
        private Vector3 SafeSide(bool away)
        {
            // SafeSide tries the parity side, then the opposite side, then forward. A candidate is
            // accepted when there is ground within 3.3 scaled units below a point 1.3 scaled units
            // away and the path to that point is clear. If none is accepted it falls back to
            // Facing.
            Vector3 side = Vector3.Cross(Vector3.up, Facing) * (Self.Id % 2 == 0 ? 1 : -1);
            // With away set, each side vector is pulled back by .25 of facing before normalising,
            // so the step also retreats.
            foreach (Vector3 candidate in new[] { (side - Facing * (away ? .25f : 0)).normalized, (-side - Facing * (away ? .25f : 0)).normalized, Facing })
            {
                RaycastHit hit; if (World.GroundBelow(Self.Position + candidate * 1.3f * Self.Scale, 3.3f * Self.Scale, out hit) && World.ClearPath(Self, Self.Position, Self.Position + candidate * 1.3f * Self.Scale, Target, true)) { return candidate; }
            }
            return Facing;
        }
        private void FixedUpdate()
        {
            // Physics runs only after Update has acquired control, so a unit that has stood down
            // does not move.
            if (!initialized || cleaned || Self == null || !Self.Alive || !World.InBattle || !Self.Main || !locked) { return; }
            try
            {
                // Motor.Limit still runs when the unit is disabled.
                if (Disabled) { if (Interaction) { Interaction.Cancel(); } FinishAction(); Motor.Limit(); return; }
                if (Interaction) { return; }
                Motor.Turn(Facing);
                // Subject the fragile centripetal head controller only while its
                // abilities own the torso, never for staged choreography.
                bool subject = takedown || (Clock.Attack == WidowAttack.JumpKick && Clock.State == WidowState.MeleeCombat);
                float stance = Clock.State == WidowState.Dodge ? (moves % 3 == 0 ? .38f : .73f) : 1;
                // Dodge progress is a 0 to 1 fraction of the dodge window, with the window floored
                // at .1 s so the division stays finite.
                if (Clock.State == WidowState.Dodge) { Motor.Acrobatics(Facing, moves % 4, Mathf.Clamp01((Time.time - Clock.Start) / Mathf.Max(.1f, Clock.End - Clock.Start))); } else { Motor.Hold(Facing, stance, !subject, 0); }
                Motor.Hands(Facing);
                // Helpers take precedence in order: takedown, grapple, melee, then the plain clock
                // states.
                if (takedown) { takedown.Step(); }
                else if (grapple) { grapple.Step(); }
                else if (melee.Running)
                {
                    // Melee closes in while the target is beyond 1.55 scaled units, and a counter
                    // also drifts along the saved travel direction.
                    if (Target != null && Target.Alive && Vector3.Distance(Self.Position, Target.Position) > 1.55f * Self.Scale) { Motor.Drive(Facing, 4.8f, Target); }
                    if (Clock.State == WidowState.Counter) { Motor.Drive(travel, 4.5f, Target); }
                    Motor.Gait(Facing, 0, 1, false); melee.Step();
                }
                else if (Clock.State == WidowState.Dodge) { Motor.Drive(travel, 6, null); if (moves % 4 == 2) { Motor.Gait(Facing, 6, .42f, false); } }
                else if (Clock.State == WidowState.SmokeReposition)
                {
                    // The smoke lands 1.2 ahead and slightly below. fired is reset in StartAttack,
                    // so there is one cloud per action.
                    if (!fired) { fired = true; Bite.Launch(WidowProjectileKind.Smoke, Visual.Hand(true), Self.Position + Facing * 1.2f - Vector3.up * .65f * Self.Scale, null); }
                    Motor.Drive(travel, 5.7f, Target); Motor.Gait(Facing, 5.7f, .72f, false);
                }
                else if (Clock.State == WidowState.PistolCombat || Clock.State == WidowState.WidowsBite)
                {
                    if (Target == null || !Target.Alive) { FinishAction(); return; }
                    Vector3 aim = (Aim(Target) - Visual.Hand(false)).normalized; Visual.Aim = aim;
                    Vector3 anchor = Motor.Torso ? Motor.Torso.position : Self.Position, side = Vector3.Cross(Vector3.up, Facing);
                    Motor.Pose(Motor.Left, anchor + aim * .58f * Self.Scale - side * .2f * Self.Scale, 130); Motor.Pose(Motor.Right, anchor + aim * .59f * Self.Scale + side * .2f * Self.Scale, 130); Visual.Align();
                    // Shots fire every .19 s and alternate hands by parity: at most four for
                    // pistols and one for the cannon per action.
                    if (Time.time >= nextShot) { nextShot = Time.time + .19f; bool cannon = Clock.State == WidowState.WidowsBite; if (shots < (cannon ? 1 : 4)) { Bite.Fire(shots % 2 == 0, Target, cannon); shots++; } }
                    // Beyond 16 scaled units the unit advances fast, and otherwise it strafes
                    // slowly to a safe side while shooting.
                    float distance = Vector3.Distance(Self.Position, Target.Position) / Self.Scale; Vector3 step = distance > 16 ? Facing : SafeSide(false);
                    Motor.Drive(step, distance > 16 ? 5.5f : 2.5f, Target); Motor.Gait(Facing, 2.5f, 1, false);
                }
                else if (Target != null && Target.Alive)
                {
                    float distance = Vector3.Distance(Self.Position, Target.Position) / Self.Scale;
                    // Beyond 2.2 scaled units the unit runs at 6.4 toward the target, and
                    // otherwise it sidesteps at 1.8.
                    float run = distance > 2.2f ? 6.4f : 1.8f; Vector3 direction = distance > 2.2f ? Facing : SafeSide(false);
                    Motor.Drive(direction, run, Target); Motor.Gait(Facing, run, 1, false);
                }
                else { Motor.Gait(Facing, 0, 1, false); }
                Visual.Align(); Motor.Limit();
            }
            catch (Exception exception)
            {
                Launcher.WarnOnce("widow_fixed_" + Self.Id, "Black Widow physical action canceled: " + exception);
                if (Interaction) { Interaction.Cancel(); }
                FinishAction(); Motor.Limit();
            }
        }
        internal bool Reserve(MarvelInteractionScene scene, WidowState state, float seconds)
        {
            if (!Ready || !scene) { return false; }
            // Update returns early while Interaction is set, so the reserved window does not
            // expire there. The scene ends it with Release.
            FinishAction(); Interaction = scene; Clock.State = state; Clock.Start = Time.time; Clock.End = Time.time + seconds; return true;
        }
        /// <summary>
        /// Only the scene that reserved the AI can release it. Afterwards an attack is owed before
        /// the next evade.
        /// </summary>
        internal void Release(MarvelInteractionScene scene) { if (Interaction != scene) { return; } Interaction = null; Clock.Finish(); Clock.AttackRequired = true; }
        internal void Face(Vector3 point) { Vector3 toPoint = UnitRef.Flat(point - Self.Position); if (toPoint.sqrMagnitude > .01f) { facing = toPoint.normalized; } Visual.Aim = (point - Visual.Hand(false)).normalized; }
        /// <summary>
        /// A callback from a helper that is no longer current is ignored, so only the active
        /// takedown or grapple can finish the action.
        /// </summary>
        internal void TakedownFinished(WidowTakedown a) { if (takedown != a) { return; } takedown = null; Clock.Finish(); Clock.AttackRequired = true; }
        internal void GrappleFinished(WidowGrapplingLine a) { if (grapple != a) { return; } grapple = null; Clock.Finish(); Clock.AttackRequired = true; }
        /// <summary>
        /// Each field is cleared before Stop. A Stop that reports back through TakedownFinished or
        /// GrappleFinished then finds a mismatch and does nothing.
        /// </summary>
        internal void FinishAction() { if (takedown) { var active = takedown; takedown = null; active.Stop(); } if (grapple) { var active = grapple; grapple = null; active.Stop(); } if (melee != null) { melee.Stop(); } Clock.Finish(); }
        private void Cleanup()
        {
            // The cleaned flag makes the teardown run once, even though both OnDisable and
            // OnDestroy call it. The motor is told whether the unit is still alive.
            if (cleaned) { return; } cleaned = true; if (Interaction) { Interaction.Cancel(); } FinishAction(); if (Bite) { Bite.Clear(); } Unlock(); if (Motor != null) { Motor.Dispose(Self != null && Self.Alive); } initialized = false;
        }
        private void OnDisable()
        {
            Cleanup();
        }
        private void OnDestroy()
        {
            Cleanup();
        }
    }

    internal static class WidowEffects
    {
        internal static void Arc(Vector3 from, Vector3 to, float seconds = .13f, float width = .018f) { var arc = new GameObject("Marvel_Widow_ElectricArc").AddComponent<WidowElectricArc>(); arc.Begin(from, to, seconds, width); }
        /// <summary>
        /// Three arcs cross the enemy's torso, offset by -1, 0 and +1 steps of .17 scaled width at
        /// the top and .12 at the bottom.
        /// </summary>
        internal static void Shock(UnitRef enemy) { if (enemy != null && enemy.Unit) { Vector3 point = enemy.Torso ? enemy.Torso.position : enemy.Position; for (int i = 0; i < 3; i++) { Arc(point + Vector3.up * .3f * enemy.Scale + Vector3.right * (i - 1) * .17f * enemy.Scale, point + Vector3.down * .35f * enemy.Scale - Vector3.right * (i - 1) * .12f * enemy.Scale, .22f, .018f); } } }
        internal static void Impact(Vector3 point) { HawkeyeEffects.Puff(point, new Color(.7f, .77f, .8f, .24f), .16f, .12f); }
    }
    public sealed class WidowElectricArc : MonoBehaviour
    {
        private LineRenderer line; private Vector3 a, b; private float end, width;
        /// <summary>
        /// Lifetime is clamped to between .03 and .5 s.
        /// </summary>
        internal void Begin(Vector3 from, Vector3 to, float seconds, float thick) { BlackWidowAssets.Ensure(); a = from; b = to; end = Time.time + Mathf.Clamp(seconds, .03f, .5f); width = thick; line = gameObject.AddComponent<LineRenderer>(); line.sharedMaterial = BlackWidowAssets.Electric; line.positionCount = 9; line.widthMultiplier = width; }
        private void Update()
        {
            if (!World.InBattle || Time.time >= end) { Destroy(gameObject); return; }
            // A vertical from-to line gives a zero cross product, so that arc is drawn straight,
            // without jitter.
            Vector3 side = Vector3.Cross((b - a).normalized, Vector3.up); Vector3 normal = side.normalized;
            // Jitter is multiplied by sin(fraction·π), which pins both endpoints and gives the
            // most wobble at the midpoint.
            for (int i = 0; i < 9; i++) { float fraction = i / 8f; line.SetPosition(i, Vector3.Lerp(a, b, fraction) + normal * Mathf.Sin(i * 3.1f + Time.time * 80f) * Mathf.Sin(fraction * Mathf.PI) * .055f); }
            // Alpha fades to zero over the last eighth of a second.
            line.startColor = line.endColor = new Color(.55f, .9f, 1f, Mathf.Clamp01((end - Time.time) * 8));
        }
    }

    public sealed class WidowSmoke : MonoBehaviour
    {
        /// <summary>
        /// Clouds holds every active cloud for Obscured. Clouds leave it through OnDisable or
        /// OnDestroy.
        /// </summary>
        internal static readonly HashSet<WidowSmoke> Clouds = new HashSet<WidowSmoke>();
        private UnitRef source; private float end;
        /// <summary>
        /// A cloud sits .3 above the spawn point and lasts 3.8 s.
        /// </summary>
        internal static void Spawn(UnitRef owner, Vector3 point) { var go = new GameObject("Marvel_Widow_SmokeCloud"); go.transform.position = point + Vector3.up * .3f; var cloud = go.AddComponent<WidowSmoke>(); cloud.source = owner; cloud.end = Time.time + 3.8f; Clouds.Add(cloud); go.AddComponent<HawkeyePuffs>().Build(new Color(.43f, .47f, .5f, .38f), 2.7f, 3.8f, 11, true); }
        internal static bool Obscured(UnitRef observer, Vector3 from, Vector3 to) {
            if (observer == null) { return false; }
            // Human smoke affects onlookers. It must never corrupt the AI's own
            // target knowledge; otherwise a cloud touching the widow's body
            // sphere caused attack cancellation and a random retarget/reposition.
            if (observer.Unit.GetComponent<BlackWidowCombatAI>()) { return false; }
            // A cloud blocks a line that crosses a sphere of radius 2.16 centred .5 above it, but
            // only while the cloud is unexpired and still has a source.
            foreach (var cloud in Clouds) if (cloud && cloud.source != null && Time.time < cloud.end && HawkeyeRules.SmokeIntersects(from.x, from.y, from.z, to.x, to.y, to.z, cloud.transform.position.x, cloud.transform.position.y + .5f, cloud.transform.position.z, 2.16f)) { return true; }
            return false;
        }
        /// <summary>
        /// Nothing is patched when SetAttackTarget cannot be found. The prefix is registered at
        /// priority 620.
        /// </summary>
        internal static void Install(HarmonyLib.Harmony h) { var method = R.Method(World.ApiType, "SetAttackTarget", -1); if (method != null) { h.Patch(method, prefix: new HarmonyLib.HarmonyMethod(ArgumentBridge.Create(method, new Action<object, MethodBase, object[]>(Sight))) { priority = 620 }); } }
        private static void Sight(object instance, MethodBase method, object[] args)
        {
            if (Clouds.Count == 0 || !World.InBattle) { return; }
            Component component = instance as Component; if (!component) { return; }
            UnitRef observer = World.Get(component); if (observer == null) { return; }
            // The target parameter is found by name. If several match, the last one wins, and
            // without it the call is left alone.
            var parameters = method.GetParameters(); int point = -1; for (int i = 0; i < parameters.Length; i++) if (parameters[i].Name == "targetPos") { point = i; }
            // Sight is measured from the observer's head when it has one.
            if (point < 0 || !Obscured(observer, observer.Head ? observer.Head.position : observer.Position, R.Vector(args[point], observer.Position))) { return; }
            // Arguments named canSeeTarget or startAttack are set to false in the args array.
            for (int i = 0; i < parameters.Length; i++) if (parameters[i].Name == "canSeeTarget" || parameters[i].Name == "startAttack") { args[i] = false; }
        }
        /// <summary>
        /// A cloud is destroyed early if its source unit disappears or the battle ends.
        /// </summary>
        private void Update() { if (!World.InBattle || source == null || !source.Unit || Time.time >= end) { Destroy(gameObject); } }
        private void OnDisable()
        {
            Clouds.Remove(this);
        }
        private void OnDestroy()
        {
            Clouds.Remove(this);
        }
    }
}
