/*
 * Runs one combat unit through a phase machine: waiting for placement, flying a glider, falling
 * once the glider is lost, fighting on foot, and dead. FixedUpdate polls every physics step. It
 * waits in Placement until a battle starts and the unit is unfrozen, then picks a target and hands
 * off to the handler for the current phase. Flight steers the glider by writing a goal point,
 * facing, speed and pitch each step, and cycles Climb, Orbit, Dive and PullUp while bombs, blades
 * and gun bursts fire on cooldown timestamps. Every throw has a windup started by BeginThrow and a
 * release run later by Throwing, and Arms shows the windup in the arm pose. The static list and
 * counters are shared by all instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MarvelPrototype.GreenGoblin
{
    public sealed class GoblinController : MonoBehaviour
    {
        /// <summary>
        /// Registry of live controllers; Initialize adds to it and OnDestroy removes from it.
        /// </summary>
        internal static readonly List<GoblinController> All = new List<GoblinController>();
        /// <summary>
        /// Shared tallies. They rise when a dive begins, on each strike that lands, on each pounce,
        /// on each landing after a fall, and on each death while still mounted.
        /// </summary>
        internal static int Dives, DiveHits, Pounces, GroundPhases, AirDeaths;
        internal GoblinPhase State = GoblinPhase.Placement;
        internal GUnit Self;
        internal GoblinGlider Glider;
        internal GUnit Target;
        internal int BombsThrown, BladesThrown, GunShots;
        GoblinMotor motor;
        /// <summary>
        /// Flight sub-state, used only while State is Flying. Next switches it and restamps
        /// moveStart.
        /// </summary>
        enum Move { Climb, Orbit, Dive, PullUp }
        Move move = Move.Climb;
        float moveStart;
        int orbitSign = 1;
        /// <summary>
        /// The Ready, Until and Next fields are absolute Time.time stamps. The exception is the
        /// four readiness values Initialize sets: they start as offsets, and TakeOff shifts them by
        /// the takeoff time. lastHealth is the previous step's health.
        /// </summary>
        float retarget, bombReady, bladeReady, gunReady, gunNext, diveReady, pounceReady, pounceUntil, groundBombReady, fallStart, landedAt, lastHealth;
        float orbitAngle;
        int gunLeft;
        int gunSide;
        Vector3 diveDir, divePoint;
        /// <summary>
        /// throwRelease is when the pending throw fires. Arms also uses it to hold a follow-through
        /// pose for 0.25 s afterwards.
        /// </summary>
        float throwRelease, throwStart = -10f;
        bool throwLeft;
        /// <summary>
        /// True means no throw is pending. BeginThrow clears it and Throwing sets it again, and
        /// every caller checks it, so only one throw is wound up at a time.
        /// </summary>
        bool released = true;
        Action release;
        bool ownedCleanup;
        bool unpinned;
        /// <summary>
        /// Negative means the unit is not being timed as stuck. Approach stamps the first step that
        /// makes no progress.
        /// </summary>
        float stuckSince = -1f;
        /// <summary>
        /// Time of the one-off LandReport after landing; a negative value means none is scheduled.
        /// </summary>
        float landCheck = -1f;
        internal static int AssistedSteps;
        /// <summary>
        /// Ids of units already hit by the current dive-plus-pullup or pounce, so each enemy takes
        /// at most one hit per attack.
        /// </summary>
        readonly HashSet<int> struck = new HashSet<int>();

        /// <summary>
        /// FixedUpdate returns at once until this sets Self. A single random stagger from 0 to 1
        /// delays all four weapons, scaled by 2 for blades and 3 for dives. For example, stagger
        /// 0.5 gives bomb 1.7 s, blade 4.5 s, gun 2.5 s and dive 5.5 s after takeoff.
        /// </summary>
        internal void Initialize(GUnit u)
        {
            Self = u; motor = new GoblinMotor(u);
            Glider = GoblinGlider.Create(this, u);
            State = GoblinPhase.Placement;
            lastHealth = u.Health;
            All.Add(this);
            var stagger = UnityEngine.Random.Range(0f, 1f);
            bombReady = 1.2f + stagger;
            bladeReady = 3.5f + stagger * 2f;
            gunReady = 2f + stagger;
            diveReady = 4f + stagger * 3f;
            // Orbit direction and starting angle are randomized for each unit.
            orbitSign = UnityEngine.Random.value < 0.5f ? -1 : 1;
            orbitAngle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
        }
        /// <summary>
        /// Unit scale; most distances, offsets and speeds below are multiplied by it.
        /// </summary>
        float S { get { return Self.Scale; } }
        void FixedUpdate()
        {
            // Dead is terminal, so once Die has run no further step is processed.
            if (Self == null || !Self.Unit || State == GoblinPhase.Dead) return;
            if (!Self.Alive) { Die(); return; }
            bool battle = GoblinWorld.InBattle;
            // Only TakeOff can leave Placement; nothing else runs before it.
            if (State == GoblinPhase.Placement) { if (battle && !Self.Frozen) TakeOff(); return; }
            if (!battle) return;
            float health = Self.Health;
            // Health lost since the last step is passed to the glider, scaled by
            // GliderDamageShare. For example, losing 40 hp with a share of 0.5 deals 20 to the
            // glider. Any gain in health just resets lastHealth.
            if (health < lastHealth && State == GoblinPhase.Flying && Glider && GoblinRules.GliderDamageShare > 0f)
                Glider.Damage((lastHealth - health) * GoblinRules.GliderDamageShare, "hits on the rider");
            lastHealth = health;
            Retarget();
            if (State == GoblinPhase.Flying) Fly();
            else if (State == GoblinPhase.Falling) Fall();
            else if (State == GoblinPhase.Ground) GroundFight();
            // Runs after the phase handler in every live phase, so a throw wound up in flight
            // still releases after the unit falls or lands.
            Throwing();
        }

        void TakeOff()
        {
            motor.Begin();
            Glider.Mount();
            State = GoblinPhase.Flying;
            move = Move.Climb; moveStart = Time.time;
            // Turns the offsets stored by Initialize into absolute times, so cooldowns count from
            // takeoff, not from spawn.
            bombReady += Time.time; bladeReady += Time.time; gunReady += Time.time; diveReady += Time.time;
            GoblinPlugin.Log("Green Goblin airborne: unit=" + Self.Id + " team=" + Self.Team + " native behaviours held=" + motor.Taken + " glider hp=" + Glider.HP);
        }

        internal void OnGliderLost()
        {
            // Ignored outside flight, so repeat calls or calls after landing do nothing. Clearing
            // Glider makes the glider-dependent code below skip.
            if (State != GoblinPhase.Flying) return;
            State = GoblinPhase.Falling; fallStart = Time.time;
            motor.Fall();
            Glider = null;
            GoblinPlugin.Log("Green Goblin falls from the wrecked glider: unit=" + Self.Id + " hp=" + Self.Health.ToString("0"));
        }

        void Fall()
        {
            RaycastHit hit;
            // Landing needs ground within 1.25*S below and more than 0.45 s of falling. After
            // FallRecoverSeconds it is forced whether or not ground is found.
            bool landed = (GoblinWorld.Ground(Self.Position, 1.25f * S, out hit) && Time.time - fallStart > 0.45f) || Time.time - fallStart > GoblinRules.FallRecoverSeconds;
            if (landed)
            {
                motor.Restore(GoblinRules.GroundMeleeMultiplier);
                State = GoblinPhase.Ground; landedAt = Time.time; GroundPhases++;
                // Removes every rigidbody constraint when the unit lands.
                foreach (var b in Self.Bodies)
                    if (b && b.constraints != RigidbodyConstraints.None) b.constraints = RigidbodyConstraints.None;
                // After landing the first pounce waits 1.2 s, the first blade at least 2 s, and
                // the first ground bomb 2.5 s.
                pounceReady = Time.time + 1.2f;
                bladeReady = Mathf.Max(bladeReady, Time.time + 2f);
                groundBombReady = Time.time + 2.5f;
                GoblinPlugin.Log("Green Goblin continues on foot: unit=" + Self.Id + " hp=" + Self.Health.ToString("0") + " melee x" + GoblinRules.GroundMeleeMultiplier);
                // GroundFight runs LandReport once this time passes.
                landCheck = Time.time + 1.5f;
            }
        }
        /// <summary>
        /// Sets State before anything else so later steps see Dead. A glider still mounted gets
        /// PilotLost and counts as a death in the air. Clearing release drops any pending throw.
        /// </summary>
        void Die()
        {
            var wasPhase = State;
            State = GoblinPhase.Dead;
            motor.Dead();
            if (Glider) { if (Glider.Mounted) { Glider.PilotLost(); AirDeaths++; } Glider = null; }
            release = null;
            GoblinPlugin.Log("Green Goblin died (" + wasPhase + "): unit=" + Self.Id + "; glider control released.");
        }

        /// <summary>
        /// Keeps a living target for 0.5 s between searches. The score is distance with the
        /// vertical part scaled by 0.3, and the current target gets a 0.8 factor. So a current
        /// target 10 away scores 8 and beats a newcomer at 9. With no enemy within 400, Target
        /// becomes null.
        /// </summary>
        void Retarget()
        {
            if (Target != null && !Target.Alive) Target = null;
            if (Target != null && Time.time < retarget) return;
            retarget = Time.time + 0.5f;
            GUnit best = null; float score = float.MaxValue; var origin = Self.Position;
            foreach (var u in GoblinWorld.Enemies(Self.Team, origin, 400f))
            {
                var delta = u.Position - origin; delta.y *= 0.3f;
                var s = delta.magnitude * (u == Target ? 0.8f : 1f);
                if (s < score) { score = s; best = u; }
            }
            Target = best;
        }
        float Floor(Vector3 at)
        {
            RaycastHit hit;
            // Casts from 25 above the point over 80 units, so it finds ground from 25 above to 55
            // below it. Otherwise it falls back to just under the unit.
            return GoblinWorld.Ground(new Vector3(at.x, at.y + 25f, at.z), 80f, out hit) ? hit.point.y : Self.Position.y - 1f;
        }

        void Fly()
        {
            // A glider that is destroyed without OnGliderLost being called is treated as lost
            // here.
            if (!Glider) { OnGliderLost(); return; }
            var deck = Glider.Deck;
            float floor = Floor(deck);
            float hover = GoblinRules.FlightHeight * S;
            var goal = deck; float speed = GoblinRules.FlightSpeed, accel = 16f, pitch = 0f;
            var heading = Glider.transform.forward;
            RaycastHit wall;
            if (Target == null)
            {
                // With no target, the glider circles slowly on a radius of 2 around its own deck
                // at hover height, facing along the circle's tangent.
                orbitAngle += Time.fixedDeltaTime * 0.35f;
                goal = deck + new Vector3(Mathf.Cos(orbitAngle), 0f, Mathf.Sin(orbitAngle)) * 2f;
                goal.y = floor + hover; speed = 3f;
                heading = new Vector3(-Mathf.Sin(orbitAngle), 0f, Mathf.Cos(orbitAngle));
            }
            else
            {
                var tp = Target.Position;
                var horiz = tp - deck; horiz.y = 0f;
                float dist = horiz.magnitude;
                var toward = dist > 0.01f ? horiz / dist : Glider.transform.forward;
                if (move == Move.Climb)
                {
                    goal = deck + toward * 2f; goal.y = floor + hover;
                    heading = toward;
                    // Climb ends at 80% of hover height or after 3 s, whichever comes first.
                    if (deck.y > floor + hover * 0.8f || Time.time - moveStart > 3.0f) Next(Move.Orbit);
                }
                else if (move == Move.Orbit)
                {
                    // Radius grows with the square root of scale. Beyond 2.6 radii the glider
                    // heads for a point one radius short of the target. Inside that, the angle
                    // advances by linear speed over radius, giving an arc speed of
                    // 0.75*FlightSpeed, and the heading blends 45% from the tangent toward the
                    // target.
                    float radius = GoblinRules.OrbitRadius * Mathf.Sqrt(S);
                    if (dist > radius * 2.6f)
                    {
                        goal = tp - toward * radius;
                        goal.y = Floor(goal) + hover;
                        heading = toward;
                    }
                    else
                    {
                        orbitAngle += orbitSign * Time.fixedDeltaTime * GoblinRules.FlightSpeed * 0.75f / radius;
                        var radial = new Vector3(Mathf.Cos(orbitAngle), 0f, Mathf.Sin(orbitAngle));
                        goal = tp + radial * radius;
                        goal.y = Floor(goal) + hover;
                        heading = Vector3.Slerp(Vector3.Cross(radial, Vector3.up) * orbitSign, toward, 0.45f);
                    }
                    // A dive needs its cooldown passed, a horizontal distance between 5*S and
                    // 22*S, and a clear line to the target.
                    if (Time.time >= diveReady && dist > 5f * S && dist < 22f * S && ClearDive(deck, tp)) BeginDive(deck, tp, toward);
                }
                else if (move == Move.Dive)
                {
                    // The dive point tracks the target each step. Its height is the higher of
                    // floor clearance and 0.75*S below the target's position, and the goal
                    // overshoots it by 3*S along the fixed dive direction.
                    divePoint = tp; divePoint.y = Mathf.Max(Floor(tp) + GoblinRules.MinDeckClearance * S, tp.y - 0.75f * S);
                    var dir = divePoint - deck;
                    goal = divePoint + diveDir * (3f * S); goal.y = divePoint.y;
                    speed = GoblinRules.DiveSpeed; accel = 30f;
                    heading = diveDir;
                    // Pitch is the descent angle in degrees, clamped between -10 and 35.
                    // Horizontal distance is floored at 1 so the angle stays bounded right over
                    // the target.
                    pitch = Mathf.Clamp(Mathf.Atan2(-dir.y, Mathf.Max(1f, new Vector2(dir.x, dir.z).magnitude)) * Mathf.Rad2Deg, -10f, 35f);
                    Strike(GoblinRules.DiveDamage, Glider.Velocity);
                    // The dive ends once the target is more than 0.5*S behind the deck along the
                    // dive direction, or after 2.4 s.
                    if (Vector3.Dot(tp - deck, diveDir) < -0.5f * S || Time.time - moveStart > 2.4f) Next(Move.PullUp);
                }
                else
                {
                    // Pull-up keeps the dive heading at 80% of dive speed, climbs back to hover
                    // and can still strike.
                    goal = deck + diveDir * (6f * S); goal.y = floor + hover;
                    speed = GoblinRules.DiveSpeed * 0.8f; accel = 22f;
                    heading = diveDir; pitch = -15f;
                    Strike(GoblinRules.DiveDamage, Glider.Velocity);
                    if (Time.time - moveStart > 1.1f)
                    {
                        // The next dive is scheduled with ±15% jitter. orbitAngle is set to the
                        // glider's current bearing from the target, so the orbit resumes where the
                        // glider already is.
                        diveReady = Time.time + GoblinRules.DiveCooldown * UnityEngine.Random.Range(0.85f, 1.15f);
                        orbitAngle = Mathf.Atan2(deck.z - tp.z, deck.x - tp.x);
                        Next(Move.Orbit);
                    }
                }
                // Bombs and blades are used only in Climb and Orbit; during Dive and PullUp only
                // the guns fire.
                if (move == Move.Orbit || move == Move.Climb) Weapons(dist, tp);
                else Guns(dist);
            }
            // If the path is blocked outside a dive, the goal is raised by 3*S, capped at
            // MaxAltitude above the local floor. The clamp then keeps the goal between the
            // clearance limits over the ground beneath it.
            if (move != Move.Dive && GoblinWorld.Blocked(deck + Vector3.up * 0.3f * S, goal, out wall)) goal.y = Mathf.Min(goal.y + 3f * S, floor + GoblinRules.MaxAltitude * S);
            goal.y = Mathf.Clamp(goal.y, Floor(goal) + GoblinRules.MinDeckClearance * S, Floor(goal) + GoblinRules.MaxAltitude * S);
            Glider.Goal = goal; Glider.Facing = heading;
            Glider.MaxSpeed = speed * Mathf.Sqrt(S); Glider.MaxAccel = accel; Glider.Pitch = pitch;
            Arms(Glider.Velocity);
        }

        /// <summary>
        /// struck is kept when entering Dive or PullUp, so a unit hit during the dive is not hit
        /// again on the pull-up.
        /// </summary>
        void Next(Move m) { move = m; moveStart = Time.time; if (m != Move.Dive && m != Move.PullUp) struck.Clear(); }
        bool ClearDive(Vector3 deck, Vector3 tp)
        {
            RaycastHit hit;
            // Aims half a unit scale above the target's position.
            return !GoblinWorld.Blocked(deck, tp + Vector3.up * 0.5f * S, out hit);
        }
        void BeginDive(Vector3 deck, Vector3 tp, Vector3 toward)
        {
            diveDir = toward; struck.Clear();
            Next(Move.Dive); Dives++;
        }
        /// <summary>
        /// Candidates come from a wider radius around the chest. Each then has to be within 1.25*S,
        /// measured chest to chest or from its position to the deck (own position on foot).
        /// Knockback speed is 0.6 times the attacker's speed, clamped from 3 to 10. For example, 20
        /// m/s gives 10, tilted upward.
        /// </summary>
        void Strike(float damage, Vector3 velocity)
        {
            if (damage <= 0f) return;
            var c = Self.Chest; float reach = 1.25f * S;
            // Iterates a snapshot of the enemies while damaging them.
            foreach (var u in GoblinWorld.Enemies(Self.Team, c, reach + 1.2f * S).ToArray())
            {
                if (struck.Contains(u.Id)) continue;
                var distance = Mathf.Min(Vector3.Distance(u.Chest, c), Vector3.Distance(u.Position, Glider ? Glider.Deck : Self.Position));
                if (distance > reach) continue;
                struck.Add(u.Id);
                // When the attacker is nearly still (squared speed 0.1 or less), the hit direction
                // is from chest to victim instead.
                var direction = velocity.sqrMagnitude > 0.1f ? velocity.normalized : (u.Position - c).normalized;
                u.Damage(damage, direction, Self);
                u.Push((direction + Vector3.up * 0.4f).normalized * Mathf.Clamp(velocity.magnitude * 0.6f, 3f, 10f), 10f);
                DiveHits++;
            }
        }

        void Weapons(float dist, Vector3 tp)
        {
            if (Target == null) return;
            var at = Target.Chest;
            // The bomb is preferred; a blade is considered only when no bomb is thrown. A bomb
            // also needs fewer live projectiles owned by this unit than MaxBombs.
            if (Time.time >= bombReady && dist > 2.5f * S && dist < 24f * S && GoblinProjectile.CountOf(Self.Id) < GoblinRules.MaxBombs && released)
            {
                bombReady = Time.time + GoblinRules.BombCooldown * UnityEngine.Random.Range(0.85f, 1.15f);
                // The target is captured now, so a retarget during the windup does not redirect
                // the throw.
                var victim = Target;
                BeginThrow(false, 0.22f, () => ThrowBomb(victim, true));
            }
            else if (Time.time >= bladeReady && dist > 2.5f * S && dist < 26f * S && released && Sight(at))
            {
                bladeReady = Time.time + GoblinRules.BladeCooldown;
                var victim = Target;
                BeginThrow(true, 0.18f, () => ThrowBlade(victim));
            }
            Guns(dist);
        }
        void Guns(float dist)
        {
            if (Target == null) return;
            var at = Target.Chest;
            // A burst starts only when the target is within 60 degrees of the glider's forward
            // direction and in sight. Neither part runs without a glider.
            if (Time.time >= gunReady && dist < GoblinRules.GunRange * S && Glider)
            {
                var to = at - Glider.Nose;
                if (Vector3.Angle(Glider.transform.forward, to) < 60f && Sight(at))
                { gunReady = Time.time + GoblinRules.GunBurstCooldown; gunLeft = GoblinRules.GunBurst; gunNext = Time.time; }
            }
            if (gunLeft > 0 && Time.time >= gunNext && Glider && Target != null)
            {
                // The muzzle alternates each shot, and the side carries over between bursts. Each
                // shot is jittered up to 2.5 degrees in pitch and yaw.
                gunNext = Time.time + GoblinRules.GunInterval; gunLeft--; gunSide ^= 1;
                var origin = gunSide == 0 ? Glider.GunL : Glider.GunR;
                var dir = (Target.Chest - origin).normalized;
                dir = Quaternion.Euler(UnityEngine.Random.Range(-2.5f, 2.5f), UnityEngine.Random.Range(-2.5f, 2.5f), 0f) * dir;
                GoblinTracer.Fire(Self, origin, dir, GoblinRules.GunRange * S);
                GunShots++;
            }
        }

        bool Sight(Vector3 to) { RaycastHit hit; return !GoblinWorld.Blocked(Self.Chest, to, out hit); }

        /// <summary>
        /// Overwrites any pending action; callers avoid this by checking released first.
        /// </summary>
        void BeginThrow(bool left, float windup, Action act)
        {
            throwLeft = left; throwStart = Time.time;
            throwRelease = Time.time + windup; release = act; released = false;
        }
        void Throwing()
        {
            // Fires once the windup has elapsed. The action is skipped if the unit has died.
            if (released || Time.time < throwRelease) return;
            released = true;
            var act = release; release = null;
            if (act != null && Self.Alive) act();
        }

        /// <summary>
        /// Without a motor limb, uses a point 0.35*S to the side of the chest and 0.2*S above it.
        /// </summary>
        Vector3 HandPoint(bool left)
        {
            var limb = left ? motor.Left : motor.Right;
            if (limb) return limb.position;
            var side = Vector3.Cross(Vector3.up, Self.Forward) * (left ? -1 : 1);
            return Self.Chest + side * 0.35f * S + Vector3.up * 0.2f * S;
        }
        void ThrowBomb(GUnit t, bool air)
        {
            if (t == null || !t.Alive) return;
            var from = HandPoint(false) + Vector3.up * 0.08f * S;
            // Aims 0.35*S below the target's position and leads it by velocity times flight time,
            // capped at 3*S. A launch velocity that is not finite cancels the throw.
            var aim = t.Position - Vector3.up * 0.35f * S;
            float time = GoblinRules.LobTime(Vector3.Distance(from, aim), air);
            aim += Vector3.ClampMagnitude(t.Velocity * time, 3f * S);
            var velocity = GoblinRules.Launch(from, aim, time, Physics.gravity.y);
            if (!GoblinRules.Finite(velocity)) return;
            PumpkinBomb.Throw(Self, from, velocity, S);
            BombsThrown++;
        }
        void ThrowBlade(GUnit t)
        {
            if (t == null || !t.Alive) return;
            var from = HandPoint(true);
            var dir = t.Chest - from;
            // Skipped when the hand is within 0.1 of the target's chest.
            if (dir.sqrMagnitude < 0.01f) return;
            RazorBat.Throw(Self, from, dir, t, S);
            BladesThrown++;
        }

        /// <summary>
        /// There are three poses: resting beside and just below the chest, raised and drawn back
        /// while winding up, and thrust forward for 0.25 s after release. Bombs use the right arm
        /// and blades the left.
        /// </summary>
        void Arms(Vector3 carrier)
        {
            var chest = motor.Torso ? motor.Torso.position : Self.Chest;
            var fwd = Glider ? Glider.transform.forward : Self.Forward; fwd.y = 0f; fwd.Normalize();
            var right = Vector3.Cross(Vector3.up, fwd);
            for (int i = 0; i < 2; i++)
            {
                bool left = i == 0;
                var limb = left ? motor.Left : motor.Right;
                float side = left ? -1 : 1;
                var point = chest + right * side * 0.48f * S - Vector3.up * 0.18f * S + fwd * 0.12f * S;
                if (!released && left == throwLeft)
                    point = chest + right * side * 0.22f * S + Vector3.up * 0.55f * S - fwd * 0.32f * S;
                else if (left == throwLeft && Time.time - throwRelease < 0.25f)
                    point = chest + right * side * 0.15f * S + Vector3.up * 0.18f * S + fwd * 0.62f * S;
                motor.Pose(limb, point, carrier, 90f);
            }
        }
        /// <summary>
        /// Helps the unit walk on foot. It does nothing when close (under 2.4*S), mid-pounce, or
        /// already closing faster than 0.6*S. It waits for 0.6 s without progress before pushing.
        /// </summary>
        void Approach()
        {
            var to = Target.Position - Self.Position; to.y = 0f;
            float dist = to.magnitude;
            var vel = Self.Velocity; vel.y = 0f;
            if (dist < 2.4f * S || Time.time < pounceUntil) { stuckSince = -1f; return; }
            var dir = to / dist;
            if (Vector3.Dot(vel, dir) > 0.6f * S) { stuckSince = -1f; return; }
            if (stuckSince < 0f) { stuckSince = Time.time; return; }
            if (Time.time - stuckSince < 0.6f) return;
            // After 2 s stuck, once per controller, clears all body constraints and disables
            // enabled behaviours whose type name matches.
            if (!unpinned && Time.time - stuckSince > 2.0f)
            {
                unpinned = true;
                int released = 0;
                foreach (var b in Self.Bodies)
                    if (b && b.constraints != RigidbodyConstraints.None) { b.constraints = RigidbodyConstraints.None; released++; }
                int disabled = 0;
                foreach (var behaviour in Self.Unit.GetComponentsInChildren<Behaviour>(true))
                    if (behaviour && behaviour.GetType().Name == "SpawnFreezeBody" && behaviour.enabled)
                    { behaviour.enabled = false; disabled++; }
                GoblinPlugin.Log("GOBLIN_UNPIN unit=" + Self.Id + " constraintsCleared=" + released +
                                 " spawnFreezeDisabled=" + disabled + " pos=" + Self.Position.ToString("F2"));
            }
            // Velocity change toward a desired speed of 3.4*S*Speed, minus the current horizontal
            // velocity, capped at 0.35 per step and applied to every non-kinematic body.
            var push = Vector3.ClampMagnitude(dir * 3.4f * S * GoblinRules.Speed - vel, 0.35f);
            foreach (var b in Self.Bodies)
                if (b && !b.isKinematic) b.AddForce(push, ForceMode.VelocityChange);
            if (motor.Torso)
            {
                var facing = motor.Torso.transform.forward; facing.y = 0f;
                if (facing.sqrMagnitude > 0.01f)
                {
                    var axis = Vector3.Cross(facing.normalized, dir);
                    // Torque about the cross product turns the torso's flat facing toward the
                    // target.
                    motor.Torso.AddTorque(axis * 6f, ForceMode.Acceleration);
                }
            }
            AssistedSteps++;
        }
        /// <summary>
        /// Diagnostic only: logs locks, gravity and kinematic counts, joints leading to the world
        /// or outside the unit, and the type names of disabled behaviours.
        /// </summary>
        void LandReport()
        {
            int gravity = 0, isolated = 0, kinematic = 0;
            foreach (var b in Self.Bodies)
                if (b) { if (b.isKinematic) kinematic++; if (b.useGravity) gravity++; else isolated++; }
            int frozenNow = Self.Unit.GetComponentsInChildren<Behaviour>(true)
                .Where(b => b && b.GetType().Name == "SpawnFreezeBody" && b.enabled).Count();
            int constrained = Self.Bodies.Where(b => b && b.constraints != RigidbodyConstraints.None).Count();
            GoblinPlugin.Log("GOBLIN_LANDED_LOCKS constrainedBodies=" + constrained +
                             " activeSpawnFreeze=" + frozenNow + " mainPos=" + Self.Position.ToString("F2"));
            var joints = Self.Unit.GetComponentsInChildren<Joint>(true)
                .Where(j => j && (!j.connectedBody || !j.connectedBody.transform.IsChildOf(Self.Unit.transform)))
                .Select(j => j.name + "->" + (j.connectedBody ? j.connectedBody.name : "world")).ToArray();
            var disabled = Self.Unit.GetComponentsInChildren<Behaviour>(true)
                .Where(b => b && !b.enabled).Select(b => b.GetType().Name).Distinct().ToArray();
            // Height is -1 when there is no ground within 20.
            float height = GoblinWorld.Ground(Self.Position, 20f, out var floor) ? Self.Position.y - floor.point.y : -1f;
            GoblinPlugin.Log("GOBLIN_LANDED unit=" + Self.Id + " height=" + height.ToString("0.00") +
                             " gravity on/off/kinematic=" + gravity + "/" + isolated + "/" + kinematic +
                             " foreignJoints=[" + string.Join(",", joints) + "] disabled=[" +
                             string.Join(",", disabled) + "] vel=" + Self.Velocity.ToString("F1"));
        }

        void GroundFight()
        {
            if (landCheck > 0f && Time.time >= landCheck) { landCheck = -1f; LandReport(); }
            // Fall damage is restored on every step from 1.5 s after landing.
            if (Time.time - landedAt > 1.5f) motor.RestoreFallDamage();
            if (Target == null) return;
            Approach();
            var to = Target.Position - Self.Position; to.y = 0f;
            float distance = to.magnitude;
            RaycastHit floor; bool grounded = GoblinWorld.Ground(Self.Position, 1.3f * S, out floor);
            // While a pounce lasts (0.75 s) the unit strikes every step. A new pounce needs ground
            // within 1.3*S, a distance from 2.2*S to 7.5*S and sight. Launch speed is 1.6 times
            // the distance, clamped from 5 to 10, plus 3.6 upward; 4 units away gives 6.4.
            if (Time.time < pounceUntil) Strike(GoblinRules.PounceDamage, Self.Velocity);
            else if (Time.time >= pounceReady && grounded && distance > 2.2f * S && distance < 7.5f * S && Sight(Target.Chest))
            {
                pounceReady = Time.time + GoblinRules.PounceCooldown; pounceUntil = Time.time + 0.75f; struck.Clear(); Pounces++;
                var dir = to.normalized;
                Self.Push(dir * Mathf.Clamp(distance * 1.6f, 5f, 10f) + Vector3.up * 3.6f, 11f);
            }
            // The blade is preferred over the ground bomb. On foot the blade cooldown is 1.2 times
            // longer and both windups are shorter.
            if (Time.time >= bladeReady && distance > 2.5f * S && distance < 20f * S && released && Sight(Target.Chest))
            { bladeReady = Time.time + GoblinRules.BladeCooldown * 1.2f; var v = Target; BeginThrow(true, 0.12f, () => ThrowBlade(v)); }
            else if (Time.time >= groundBombReady && distance > 4f * S && distance < 13f * S && released)
            { groundBombReady = Time.time + GoblinRules.GroundBombCooldown; var v = Target; BeginThrow(false, 0.15f, () => ThrowBomb(v, false)); }
        }

        /// <summary>
        /// Also destroys the glider object and any live projectiles owned by this unit, iterating a
        /// snapshot of the list.
        /// </summary>
        void OnDestroy()
        {
            All.Remove(this);
            if (Glider) Destroy(Glider.gameObject);
            Glider = null;
            if (Self != null) foreach (var b in GoblinProjectile.Live.ToArray()) if (b && b.OwnerId == Self.Id) Destroy(b.gameObject);
        }
        /// <summary>
        /// One-line status for logging; glider details are included only while a glider exists.
        /// </summary>
        internal string Describe()
        {
            return "phase=" + State + " hp=" + (Self != null ? Self.Health.ToString("0") : "?") +
                   " glider=" + (Glider ? Glider.HP.ToString("0") + "/" + Glider.State : "none") +
                   " target=" + (Target != null ? Target.Id.ToString() : "none") + " bombs=" + BombsThrown +
                   " blades=" + BladesThrown + " shots=" + GunShots +
                   " move=" + move +
                   (Glider
                     ? " deck=" + Glider.Deck.ToString("F1") + " goal=" + Glider.Goal.ToString("F1") +
                       " joints: " + Glider.JointReport()
                     : "") +
                   (Target != null ? " targetPos=" + Target.Position.ToString("F1") : "");
        }
    }
}
