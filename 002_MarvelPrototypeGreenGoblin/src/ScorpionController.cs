// ScorpionController -- the Scorpion's battle brain and body. She reads
// the fight (range, how many are crowding her, whether her target carries
// a weapon, how heavy it is), chooses a move, and owns the tail: the tip
// point, the poisoned struck set, the grab and the acid release.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace MarvelPrototype.GreenGoblin
{
    /// <summary>
    /// The Scorpion's brain and body. She keeps her feet under her (the
    /// <see cref="MeshyBody"/> proposes, the PD drives), chooses moves by range,
    /// crowding and cooldowns (tunables in <see cref="ScorpionRules"/>), and owns
    /// the tail itself: the tip point, the poisoned struck-set, the stagger and
    /// death cleanup.
    /// </summary>
    [DefaultExecutionOrder(915)]
    public sealed class ScorpionController : MonoBehaviour
    {
        /// <summary>
        /// Her own unit handle. FixedUpdate does nothing while this, Body or Self.Unit is missing,
        /// so nothing runs before Initialize has been called.
        /// </summary>
        internal GUnit Self;
        internal MeshyBody Body;
        internal ScorpionTail Tail;

        /// <summary>
        /// This is static, so every controller overwrites it in Decide. It therefore holds the
        /// reasoning of whichever Scorpion decided most recently.
        /// </summary>
        internal static string LastDecision = "";
        internal ScorpionState State;
        internal ScorpionMove Move;
        /// <summary>
        /// Holds the Time.time at which each move becomes available again. Initialize fills in
        /// every enum value, because Ready indexes this dictionary directly and a missing key would
        /// throw.
        /// </summary>
        private readonly Dictionary<ScorpionMove, float> ready = new Dictionary<ScorpionMove, float>();
        internal GUnit Target;
        /// <summary>
        /// A scale copied from the body in Initialize. Every body-relative offset, radius and reach
        /// in this class is multiplied by it, so a larger body swings proportionally wider.
        /// </summary>
        private float S;
        /// <summary>
        /// Together with stateLength, this feeds Elapsed and U. Enter rewrites both whenever the
        /// state changes.
        /// </summary>
        private float stateStart;
        private float stateLength;
        /// <summary>
        /// Counts down in Think. At zero she picks a target and a move again, so re-decisions
        /// happen at most every 0.1 s while a target is alive.
        /// </summary>
        private float think;
        /// <summary>
        /// The health seen last step, which Watch uses to measure how much damage arrived since
        /// then.
        /// </summary>
        private float lastHp;
        private float maxHp;
        /// <summary>
        /// hurtWindow sums damage taken since hurtStart. staggerReady is the earliest time another
        /// stagger may begin.
        /// </summary>
        private float hurtWindow, hurtStart, staggerReady;
        /// <summary>
        /// Cleared whenever the battle is not running, so the start-of-battle reset in FixedUpdate
        /// runs again each time a battle begins.
        /// </summary>
        private bool started;
        /// <summary>
        /// Set when the acid glob has been fired or a leap sting has landed. Clear resets it, so
        /// each move starts unfired.
        /// </summary>
        private bool fired;
        /// <summary>
        /// Ids of units already hit by the current stroke. Consider adds to it, so each unit takes
        /// at most one hit until Clear or an explicit struck.Clear().
        /// </summary>
        private readonly HashSet<int> struck = new HashSet<int>();
        /// <summary>
        /// The previous strike point. Strike sweeps from here to the new point, so fast motion
        /// between physics steps still connects.
        /// </summary>
        private Vector3 prevStrike;
        /// <summary>
        /// False means the next Strike starts its sweep at the current point instead of a stale
        /// one.
        /// </summary>
        private bool strikeValid;
        /// <summary>
        /// Vector3.zero serves as "no previous mid-tail point yet"; Clear restores it.
        /// </summary>
        private Vector3 prevMid;
        /// <summary>
        /// Marks the sub-stage of a move. The leap uses 0 for crouch and 1 for airborne; Combo and
        /// Counter use it to clear the struck set once when the tail part begins.
        /// </summary>
        private int phase;
        /// <summary>
        /// Incremented by each melee start. Decide spends it on a Counter once it reaches 3 and
        /// resets it to 0.
        /// </summary>
        private int meleeCount;
        /// <summary>
        /// Alternates between 1 and -1 on each melee start. Negative means the left hand is used
        /// and mirrors twists and offsets.
        /// </summary>
        private int comboSide;
        /// <summary>
        /// The ground point found by LeapPoint. LeapStep aims the jump at it.
        /// </summary>
        private Vector3 leapAim;
        /// <summary>
        /// The joint that Hold adds to the held unit, the kinematic body it is tied to, and the
        /// unit itself. Release destroys and clears all three.
        /// </summary>
        private ConfigurableJoint grip;
        private Rigidbody gripHolder;
        private GUnit held;
        /// <summary>
        /// Recorded as Elapsed at the moment of the catch, so GrabStep can time the lift and the
        /// throw from the catch rather than from the start of the state.
        /// </summary>
        private float holdStart;

        // counters
        internal static int Punches, Heavies, Kicks, Combos, Counters, Stings, StingHits;
        /// <summary>
        /// These counters are static, so they total over every Scorpion rather than per instance.
        /// </summary>
        internal static int Sweeps, SweepHits, Grabs, Throws, GrabRefused;
        internal static int Leaps, LeapHits, LeapMisses, Acids, MeleeHits, Staggers, Deaths;

        /// <summary>
        /// Instances add themselves in Initialize and remove themselves in OnDestroy.
        /// </summary>
        internal static readonly List<ScorpionController> All = new List<ScorpionController>();

        /// <summary>
        /// Cooldowns for the five body moves only. StartMelee indexes this table directly, so only
        /// these moves may be passed to it.
        /// </summary>
        private static readonly Dictionary<ScorpionMove, float> cooldown =
            new Dictionary<ScorpionMove, float>
            {
                { ScorpionMove.Punch, 0.7f }, { ScorpionMove.Heavy, 2.2f },
                { ScorpionMove.Kick, 1.8f }, { ScorpionMove.Combo, 3.5f },
                { ScorpionMove.Counter, 4.5f },
            };

        /// <summary>
        /// Must be called once before the controller does anything. It binds the unit and body,
        /// registers the instance, zeroes every cooldown and builds the tail.
        /// </summary>
        internal void Initialize(GUnit u, MeshyBody body)
        {
            Self = u;
            Body = body;
            // S is taken once here. A later change to body.S is not picked up by this controller.
            S = body.S;
            All.Add(this);
            maxHp = u.MaxHealth;
            lastHp = u.Health;
            // A time of 0 means every move is ready as soon as it is first checked.
            foreach (ScorpionMove m in Enum.GetValues(typeof(ScorpionMove))) ready[m] = 0f;

            // Sets an idle pose on the new tail and advances it one 0.02 s step, so its first
            // drawn frame is already near the rest pose. The driver component then receives the
            // tail to run.
            Tail = new ScorpionTail(body, ScorpionRules.TailLength);
            IdleTail(snap: true);
            Tail.Step(0.02f);
            gameObject.AddComponent<ScorpionTailDriver>().Tail = Tail;
        }

        // ------------------------------------------------------------ helpers

        /// <summary>How far the sting reaches: a little less than the whole tail.</summary>
        private float Reach => Tail == null ? 4f : Tail.Length * 0.82f;
        /// <summary>
        /// The distance that counts as inside her arms. With S = 1 this is 1.05, and Think stops
        /// walking inside 0.9 of it, which is 0.945.
        /// </summary>
        private float Arm => 1.05f * S;

        // A point in her own space: right, up, forward.
        private Vector3 P(float x, float y, float z)
        {
            // Converts body-local coordinates (right, up, forward) scaled by S into a world point.
            // For example, P(0, 1.4, 0.85) lies 1.4·S above and 0.85·S ahead of her position.
            return Body.Position + (Body.Right * x + Vector3.up * y + Body.Forward * z) * S;
        }

        /// <summary>
        /// A smoothstep curve: input is clamped to 0..1 and the curve starts and ends with zero
        /// slope. Ease(0.25) = 0.0625·2.5 = 0.156, and Ease(0.5) = 0.5.
        /// </summary>
        private static float Ease(float u)
        {
            u = Mathf.Clamp01(u);
            return u * u * (3f - 2f * u);
        }

        /// <summary>
        /// Drops the vertical component, so distances and directions are measured on the ground
        /// plane.
        /// </summary>
        private static Vector3 Flat(Vector3 v) { v.y = 0f; return v; }

        /// <summary>
        /// Seconds spent in the current state.
        /// </summary>
        private float Elapsed => Time.time - stateStart;

        /// <summary>
        /// Progress through the current state from 0 to 1. A length of 0, as used for Idle and
        /// Approach, reads as already complete.
        /// </summary>
        private float U => stateLength > 0f ? Mathf.Clamp01(Elapsed / stateLength) : 1f;

        /// <summary>
        /// Only switches the state and restarts its clock. The Start methods call Clear themselves
        /// when hit tracking must reset.
        /// </summary>
        private void Enter(ScorpionState s, float length)
        {
            State = s;
            stateStart = Time.time;
            stateLength = length;
        }

        /// <summary>
        /// Heavy targets are not grabbed and barely move when hit. Either a mass above the grab
        /// limit or a scale above 1.6 qualifies.
        /// </summary>
        private static bool Heavy(GUnit u)
        {
            return u != null && (u.Mass > ScorpionRules.GrabMaxMass || u.Scale > 1.6f);
        }

        /// <summary>
        /// Scales knockback by weight. Heavy units get 0.15; otherwise 600/mass is clamped to
        /// 0.25..1.15, with mass floored at 60. For a unit that is not heavy, mass 1200 gives 0.5,
        /// mass 300 gives 2 clamped to 1.15, and mass 4000 gives 0.15 clamped to 0.25.
        /// </summary>
        private static float MassFactor(GUnit u)
        {
            return Heavy(u) ? 0.15f : Mathf.Clamp(600f / Mathf.Max(60f, u.Mass), 0.25f, 1.15f);
        }

        /// <summary>
        /// Ready and Cool together form the per-move cooldown. Cool(m, 2) blocks m for 2 s from
        /// now.
        /// </summary>
        private bool Ready(ScorpionMove m) { return Time.time >= ready[m]; }

        private void Cool(ScorpionMove m, float s) { ready[m] = Time.time + s; }

        // ------------------------------------------------------------- frame

        private void FixedUpdate()
        {
            // Missing body, unit or engine object means there is nothing to drive this step.
            if (Body == null || Self == null || !Self.Unit) return;
            float dt = Time.fixedDeltaTime;
            // Once dead, only the tail is posed each step. The body is already a ragdoll, so
            // nothing is integrated.
            if (State == ScorpionState.Dead) { DeadTail(dt); return; }

            // Her health alone decides death.
            if (!Self.Alive) { Die(); return; }
            // Outside battle she holds the placement pose. Clearing started makes the next battle
            // run the start block again.
            if (!GoblinWorld.InBattle)
            {
                State = ScorpionState.Placement;
                started = false;
                IdleTail(true);
                return;
            }
            // Runs on the first battle step. It resyncs health so damage taken in placement does
            // not count toward a stagger, and briefly holds back leap and acid so she does not
            // open with them.
            if (!started)
            {
                started = true;
                Enter(ScorpionState.Idle, 0f);
                lastHp = Self.Health;
                maxHp = Self.MaxHealth;
                think = 0f;
                Cool(ScorpionMove.Leap, 0.4f);
                Cool(ScorpionMove.Acid, 0.3f);
            }

            // Watch runs before the airborne branch, so a burst of damage can stagger her even in
            // the air, except during a leap.
            Watch();

            // Any airborne moment that is not a leap, such as being knocked up, drops a held unit,
            // bleeds off speed and skips the state logic until she lands.
            if (Body.Airborne && State != ScorpionState.LeapAttack)
            {
                // In the air outside a leap: let go, fall and land.
                Release(false);
                Body.Speed = Mathf.MoveTowards(Body.Speed, 0f, 4f * dt);
                IdleTail(snap: false);
                Integrate(dt);
                return;
            }

            // Each state handler poses the body and tail. Integrate then moves her once per step,
            // whichever state ran.
            switch (State)
            {
                case ScorpionState.Idle:
                case ScorpionState.Approach: Think(dt); break;
                case ScorpionState.Melee: Melee(dt); break;
                case ScorpionState.StingWindup:
                case ScorpionState.StingAttack: StingStep(dt); break;
                case ScorpionState.TailSweep: SweepStep(dt); break;
                case ScorpionState.TailGrab: GrabStep(dt); break;
                case ScorpionState.LeapAttack: LeapStep(dt); break;
                case ScorpionState.AcidShot: AcidStep(dt); break;
                case ScorpionState.Reposition: RepositionStep(dt); break;
                case ScorpionState.Recovery: Recovery(dt); break;
                case ScorpionState.Staggered: Staggered(dt); break;
            }
            Integrate(dt);
        }

        // ------------------------------------------------------------ decide

        private void Watch()
        {
            // Damage is summed over windows of 0.5 s that begin at the first hit after the
            // previous window expired. Healing only lowers lastHp, so it never reduces the sum.
            float hp = Self.Health;
            if (hp < lastHp)
            {
                if (Time.time - hurtStart > 0.5f) { hurtStart = Time.time; hurtWindow = 0f; }
                hurtWindow += lastHp - hp;
            }
            lastHp = hp;

            // More than a quarter of max health inside one window staggers her. With max health
            // 1000, 300 damage in 0.4 s qualifies. A stagger cannot repeat for 2.5 s, and a leap
            // cannot be interrupted this way.
            if (hurtWindow > maxHp * 0.25f && Time.time > staggerReady
                && State != ScorpionState.LeapAttack && State != ScorpionState.Staggered)
            {
                hurtWindow = 0f;
                staggerReady = Time.time + 2.5f;
                Staggers++;
                // A stagger drops a held unit and resets hit tracking before she enters the 0.5 s
                // stagger.
                Release(false);
                Clear();
                Enter(ScorpionState.Staggered, 0.5f);
            }
        }

        /// <summary>Idle: turn over choices slowly, keep the tail alive.</summary>
        private void Think(float dt)
        {
            // The pose relaxes and the tail sways every step, even on steps where no decision is
            // made.
            Relax(dt);
            IdleTail(snap: false);

            think -= dt;
            // Re-decides every 0.1 s, or at once when the target is gone. A successful Decide has
            // already entered a move state, so the approach below is skipped.
            if (think <= 0f || Target == null || !Target.Alive)
            {
                think = 0.1f;
                Target = Choose();
                if (Target != null && Decide()) return;
            }

            // With no target she eases to a stop on her current heading and stays idle.
            if (Target == null || !Target.Alive)
            {
                Steer(Body.Forward, 0f, 8f, dt);
                Enter(ScorpionState.Idle, 0f);
                return;
            }

            Vector3 to = Flat(Target.Position - Body.Position);
            float dist = to.magnitude;
            // She stops inside 0.9·Arm, runs beyond 6 units and walks in between.
            float spd = dist < Arm * 0.9f ? 0f : dist > 6f ? ScorpionRules.RunSpeed : ScorpionRules.WalkSpeed;
            Enter(ScorpionState.Approach, 0f);
            Steer(to, spd, 9f, dt);
        }

        /// <summary>
        /// Picks the nearest enemy on the ground plane within 90 units. Returns null when there are
        /// none.
        /// </summary>
        private GUnit Choose()
        {
            GUnit best = null;
            float score = float.MaxValue;
            foreach (GUnit c in GoblinWorld.Enemies(Self.Team, Body.Position, 90f))
            {
                float d = Vector3.Distance(Flat(c.Position), Flat(Body.Position));
                // The current target counts as 25% closer. A target at 8 scores 6, so another
                // enemy must be nearer than 6 to take over, which stops flicking between two
                // near-equal targets.
                if (c == Target) d *= 0.75f;
                if (d < score) { score = d; best = c; }
            }
            return best;
        }

        /// <summary>Pick a move and start it. False when nothing valid is chosen.</summary>
        private bool Decide()
        {
            // Moves are tried in a fixed priority: sweep when crowded, grab, acid, leap, sting,
            // sweep, then the body moves. The first that passes its range, cooldown and chance
            // test starts and returns true.
            GUnit t = Target;
            float d = Vector3.Distance(Flat(t.Position), Flat(Body.Position));
            // Crowding counts enemies within 3.2·S, so two or more near her trigger the sweep
            // ahead of everything else.
            int crowd = GoblinWorld.Enemies(Self.Team, Body.Position, 3.2f * S).Count();
            bool heavy = Heavy(t);
            // Building this string calls LeapPoint, which writes leapAim. The leap test below
            // calls it again and overwrites the value with the same result.
            LastDecision = "d=" + d.ToString("0.0") + " reach=" + Reach.ToString("0.0")
                + " near=" + crowd + " heavy=" + heavy + " acidReady=" + Ready(ScorpionMove.Acid)
                + " leapReady=" + Ready(ScorpionMove.Leap) + " leapPoint=" + LeapPoint(t, out leapAim)
                + " stingReady=" + Ready(ScorpionMove.Sting);

            // Around her and close: sweep.
            if (crowd >= 2 && Ready(ScorpionMove.Sweep))
            {
                StartSweep();
                return true;
            }

            // A light one between her arms and the sting: catch it and lift it
            // out, always when it is dangerous. A heavy one is not grabbed.
            if (!heavy && d < Reach * 0.97f && d > Arm && Ready(ScorpionMove.Grab)
                && (Dangerous(t) || UnityEngine.Random.value < 0.35f))
            {
                StartGrab(t);
                return true;
            }
            // A heavy target in range sometimes counts as a refused grab and costs 2 s of grab
            // cooldown. Decide then continues to the other moves.
            if (heavy && d < Reach * 0.9f && Ready(ScorpionMove.Grab) && UnityEngine.Random.value < 0.15f)
            {
                GrabRefused++;
                Cool(ScorpionMove.Grab, 2f);
            }

            // Far away: acid from the tail, more often the farther the target,
            // otherwise a leap onto it when there is a clear landing.
            if (d > Reach + 1.5f && d < ScorpionRules.AcidRange && Ready(ScorpionMove.Acid)
                && UnityEngine.Random.value < (d > 10f ? 0.75f : 0.35f))
            {
                StartAcid();
                return true;
            }
            // A leap needs the target beyond 55% of reach, within leap range, and a landing that
            // LeapPoint accepts.
            if (d > Reach * 0.55f && d < ScorpionRules.LeapRange && Ready(ScorpionMove.Leap) && LeapPoint(t, out leapAim))
            {
                StartLeap();
                return true;
            }

            // At reach: the stinger.
            if (d <= Reach && Ready(ScorpionMove.Sting))
            {
                StartSting();
                return true;
            }
            // Within 80% of reach, with the sting on cooldown, a sweep is tried half the time.
            if (d <= Reach * 0.8f && Ready(ScorpionMove.Sweep) && UnityEngine.Random.value < 0.5f)
            {
                StartSweep();
                return true;
            }

            // Inside her arms: the body takes over.
            if (d <= Arm * 1.35f)
            {
                // After three body moves the Counter takes priority when ready. Otherwise the
                // first ready move in the order Combo, Heavy, Kick, Punch is used, and the sting
                // is the last resort at close range.
                if (meleeCount >= 3 && Ready(ScorpionMove.Counter)) { meleeCount = 0; StartMelee(ScorpionMove.Counter); return true; }
                ScorpionMove[] order = { ScorpionMove.Combo, ScorpionMove.Heavy, ScorpionMove.Kick, ScorpionMove.Punch };
                foreach (ScorpionMove m in order)
                {
                    if (Ready(m)) { StartMelee(m); return true; }
                }
                if (Ready(ScorpionMove.Sting)) { StartSting(); return true; }
            }
            return false;
        }

        /// <summary>Armed with a ranged weapon or very tough -> worth trapping.</summary>
        private static bool Dangerous(GUnit u)
        {
            // True when the unit has a child component of the type returned for "RangeWeapon", or
            // when its health exceeds 900. Because && binds before ||, the health test applies
            // even when that type is null.
            Type rw = R.Type("RangeWeapon");
            return rw != null && u.Unit.GetComponentInChildren(rw) != null || u.Health > 900f;
        }

        // ---------------------------------------------------------- movement

        /// <summary>Turn the body toward a heading and settle the speed.</summary>
        private void Steer(Vector3 dir, float speed, float accel, float dt)
        {
            // Heading is the yaw in degrees from Atan2(x, z), measured from +z toward +x. A
            // zero-length direction leaves the heading unchanged and only adjusts speed.
            dir.y = 0f;
            if (dir.sqrMagnitude > 0.0001f)
            {
                float yaw = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
                Body.Heading = Mathf.MoveTowardsAngle(Body.Heading, yaw, ScorpionRules.TurnRate * dt);
            }
            Body.Speed = Mathf.MoveTowards(Body.Speed, speed, accel * dt);
        }

        /// <summary>Forward plus sidestep -- only when there is room.</summary>
        private void Integrate(float dt)
        {
            // Forward speed plus sideways drift, as set by the Counter sidestep. Both are probed
            // against walls together.
            Vector3 v = Body.Forward * Body.Speed + Body.Right * side;
            if (v.sqrMagnitude > 0.0001f)
            {
                Vector3 step = v.normalized;
                // The wall probe looks one step ahead plus a 0.3·S margin. On contact she stops
                // dead and loses the sidestep instead of sliding.
                if (!Body.Wall(step, v.magnitude * dt + 0.3f * S, out RaycastHit hit))
                    Body.Position += v * dt;
                else
                {
                    Body.Speed = 0f;
                    side = 0f;
                }
            }
            // The body simulation runs every step, whether or not she moved.
            Body.Simulate(dt);
        }

        /// <summary>
        /// Sideways speed. The Counter sets it, Relax decays it by 10 per second, and Integrate
        /// zeroes it on a wall hit.
        /// </summary>
        private float side;

        /// <summary>Everything leaned, turned and weighted returns to upright in a breath.</summary>
        private void Relax(float dt)
        {
            // At dt = 0.02 the blend factor is 0.12 per step, so leans and twists fall by about
            // 12% each step. Hand and foot weights instead drop linearly.
            float k = Mathf.Clamp01(dt * 6f);
            Body.Lean = Mathf.Lerp(Body.Lean, 0f, k);
            Body.Twist = Mathf.Lerp(Body.Twist, 0f, k);
            Body.HeadPitch = Mathf.Lerp(Body.HeadPitch, 0f, k);
            Body.Crouch = Mathf.Lerp(Body.Crouch, 0f, k);
            Body.LeftWeight = Mathf.MoveTowards(Body.LeftWeight, 0f, dt * 3f);
            Body.RightWeight = Mathf.MoveTowards(Body.RightWeight, 0f, dt * 3f);
            Body.FootWeight = Mathf.MoveTowards(Body.FootWeight, 0f, dt * 4f);
            side = Mathf.MoveTowards(side, 0f, dt * 10f);
        }

        // ----------------------------------------------------------- tail

        private void IdleTail(bool snap)
        {
            // The rest target sits above and to the right of the chest and sways with a period of
            // about 4.8 s. Moving trails it backward by up to 0.4·S, which is reached at speed 8.
            float sway = Mathf.Sin(Time.time * 1.3f) * 0.25f * S;
            Vector3 trail = -Body.Forward * Mathf.Clamp(Body.Speed * 0.05f, 0f, 0.4f) * S;
            Tail.Target = Body.Chest + Vector3.up * 1.05f * S + Body.Forward * 0.25f * S
                        + Body.Right * (0.35f * S + sway * 0.4f) + trail;
            // Points the tip forward and down at rest, curled over her back.
            Tail.TargetDir = (Body.Forward * 0.8f - Vector3.up * 0.6f).normalized;
            Tail.MaxSpeed = ScorpionRules.TailIdleSpeed;
        }

        // ------------------------------------------------------- the strike

        /// <summary>One swept stroke per frame, joined back to the last so it is continuous.</summary>
        private void Strike(Vector3 point, float radius, Action<GUnit> onHit, bool mid = false)
        {
            // On the first call after a reset the sweep starts and ends at the same point, so only
            // the overlap test at that point registers hits.
            if (!strikeValid) { prevStrike = point; strikeValid = true; }
            Sweep(prevStrike, point, radius, onHit);
            prevStrike = point;

            // The mid option adds a second, wider sweep at 70% along the tail, so the middle of
            // the tail hits as well as the tip.
            if (mid)
            {
                Vector3 m = Tail.PointAt(0.7f);
                if (prevMid == Vector3.zero) prevMid = m;
                Sweep(prevMid, m, radius * 1.2f, onHit);
                prevMid = m;
            }
        }

        // Two buffers so nothing allocates per frame; disjoint, not nested.
        private static readonly RaycastHit[] sweep = new RaycastHit[48];
        /// <summary>
        /// These buffers are static and shared by every instance. Each query keeps at most 48
        /// results.
        /// </summary>
        private static readonly Collider[] overlap = new Collider[48];

        private void Sweep(Vector3 from, Vector3 to, float radius, Action<GUnit> onHit)
        {
            // A zero-length span falls back to a forward direction so the cast stays valid. With
            // distance 0 it then tests only the start sphere.
            Vector3 span = to - from;
            float dist = span.magnitude;
            Vector3 dir = dist > 0.0001f ? span / dist : Vector3.forward;

            int n = Physics.SphereCastNonAlloc(from, radius, dir, sweep, dist, ~0,
                                               QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++) Consider(sweep[i].collider, onHit);

            // The overlap at the end point catches colliders already inside the sphere, which a
            // sphere cast does not report.
            int m = Physics.OverlapSphereNonAlloc(to, radius, overlap, ~0,
                                                  QueryTriggerInteraction.Ignore);
            for (int i = 0; i < m; i++) Consider(overlap[i], onHit);
        }

        private void Consider(Collider c, Action<GUnit> onHit)
        {
            // Her own colliders, non-units, teammates, herself and dead units are ignored. The
            // struck set then lets each unit through once.
            if (!c || Body.IsOwn(c)) return;
            GUnit g = GoblinWorld.Get(c);
            if (g == null || g.Unit == Self.Unit || g.Team == Self.Team || !g.Alive) return;
            if (!struck.Add(g.Id)) return;
            onHit(g);
        }

        private void Hit(GUnit t, float damage, Vector3 dir, float knock, float up)
        {
            // The knockback is horizontal along dir, plus a separate upward part. Both are scaled
            // by MassFactor. MeleeHits counts every landed hit, tail hits included.
            if (t == null || !t.Alive) return;
            dir = Flat(dir).normalized;
            t.Damage(damage, dir, Self);
            float k = MassFactor(t);
            t.Push((dir * knock + Vector3.up * up) * k, 20f);
            MeleeHits++;
        }

        /// <summary>
        /// Called at the start of every move. It resets the hit set, the strike trail, the fired
        /// flag and the phase.
        /// </summary>
        private void Clear()
        {
            struck.Clear();
            strikeValid = false;
            prevMid = Vector3.zero;
            fired = false;
            phase = 0;
        }

        /// <summary>
        /// Every move ends through here. The Recovery length sets how long she holds still before
        /// thinking again.
        /// </summary>
        private void Finish(float recover)
        {
            Enter(ScorpionState.Recovery, recover);
        }

        // ----------------------------------------------------------- poses

        private void SetHand(bool left, Vector3 target, float w)
        {
            // A weight of 1 fully commits the hand to its target. Relax later blends it back to 0.
            if (left) { Body.LeftTarget = target; Body.LeftWeight = w; }
            else { Body.RightTarget = target; Body.RightWeight = w; }
        }

        // --------------------------------------------------------- melee

        private bool TargetLost { get { return Target == null || !Target.Alive; } }

        /// <summary>
        /// The cooldown starts when the move begins, not when it ends.
        /// </summary>
        private void StartMelee(ScorpionMove m)
        {
            Clear();
            Move = m;
            Cool(m, cooldown[m]);
            meleeCount++;
            Enter(ScorpionState.Melee, 1f);
            // The side flips each melee. The first call turns the 0 default into 1, then the
            // values alternate -1, 1, and so on.
            comboSide = -comboSide;
            if (comboSide == 0) comboSide = 1;
            switch (m)
            {
                case ScorpionMove.Punch: Punches++; break;
                case ScorpionMove.Heavy: Heavies++; break;
                case ScorpionMove.Kick: Kicks++; break;
                case ScorpionMove.Combo: Combos++; break;
                case ScorpionMove.Counter: Counters++; break;
            }
        }

        private void Melee(float dt)
        {
            float t = Elapsed;
            // A target lost in the first 0.25 s aborts the move. After that the swing plays out.
            if (TargetLost && t < 0.25f) { Finish(0.2f); return; }
            // Aims only during the first 0.3 s, then locks the heading so the swing commits.
            if (!TargetLost && t < 0.3f) Steer(Flat(Target.Position - Body.Position), 0f, 14f, dt);
            else Steer(Body.Forward, 0f, 14f, dt);
            IdleTail(snap: false);

            float sd = comboSide;
            switch (Move)
            {
                case ScorpionMove.Punch:
                    // Wind-up from 0 to 0.18 s, the strike from 0.18 to 0.32 s, then a hold until
                    // 0.55 s. Hits can only land in the strike window.
                    if (t < 0.18f)
                    {
                        Body.Twist = -18f * sd;
                        SetHand(sd < 0f, P(sd * 0.2f, 1.35f, -0.05f), Ease(t / 0.18f));
                    }
                    else if (t < 0.32f)
                    {
                        Body.Twist = Mathf.Lerp(-18f, 22f, (t - 0.18f) / 0.14f) * sd;
                        SetHand(sd < 0f, P(sd * 0.05f, 1.4f, 0.85f), 1f);
                        Strike(Body.Hand(sd < 0f), 0.22f * S, u => Hit(u, ScorpionRules.PunchDamage, Body.Forward, 3f, 1f));
                    }
                    else if (t > 0.55f) Finish(0.15f);
                    break;

                case ScorpionMove.Heavy:
                    if (t < 0.4f)
                    {
                        Body.Twist = -40f * sd * Ease(t / 0.4f);
                        Body.Lean = 6f;
                        SetHand(sd < 0f, P(sd * 0.75f, 1.4f, -0.3f), Ease(t / 0.4f));
                    }
                    else if (t < 0.62f)
                    {
                        // The hand travels an arc from -20° to 115° around her at 0.8·S radius.
                        // With sd = 1 it starts to the right and slightly behind, and ends ahead
                        // and across. Sd = -1 mirrors this with the left hand.
                        float arc = Mathf.Lerp(-20f, 115f, Ease((t - 0.4f) / 0.22f)) * Mathf.Deg2Rad;
                        Body.Twist = Mathf.Lerp(-40f, 40f, (t - 0.4f) / 0.22f) * sd;
                        SetHand(sd < 0f, P(sd * Mathf.Cos(arc) * 0.8f, 1.3f, Mathf.Sin(arc) * 0.8f + 0.1f), 1f);
                        Strike(Body.Hand(sd < 0f), 0.26f * S, u => Hit(u, ScorpionRules.HeavyDamage,
                                                                       (-sd * Body.Right + Body.Forward).normalized, 6f, 2f));
                    }
                    else if (t > 0.95f) Finish(0.25f);
                    break;

                case ScorpionMove.Kick:
                    // The kicking foot follows the combo side. The chamber lasts 0.3 s, the
                    // extension lasts until 0.48 s, and the foot weight is dropped before
                    // finishing.
                    Body.FootRight = sd > 0f;
                    if (t < 0.3f)
                    {
                        Body.FootTarget = P(sd * 0.15f, 0.55f, 0.15f);
                        Body.FootWeight = Ease(t / 0.3f);
                        Body.Lean = -12f * Ease(t / 0.3f);
                    }
                    else if (t < 0.48f)
                    {
                        Body.FootTarget = P(sd * 0.1f, 0.75f, 1.05f);
                        Body.FootWeight = 1f;
                        Body.Lean = -16f;
                        Strike(Body.FootPoint(sd > 0f), 0.24f * S, u => Hit(u, ScorpionRules.KickDamage, Body.Forward, 7f, 2.5f));
                    }
                    else if (t > 0.8f) { Body.FootWeight = 0f; Finish(0.2f); }
                    break;

                case ScorpionMove.Combo:
                    if (t < 0.5f)
                    {
                        // Two punches of 0.25 s each, left then right. In each, the first half
                        // pulls back and the second half extends and strikes.
                        bool left = t < 0.25f;
                        float p = Mathf.Repeat(t, 0.25f) / 0.25f;
                        SetHand(left, P(left ? -0.15f : 0.15f, 1.4f, p < 0.5f ? 0f : 0.85f), 1f);
                        Body.Twist = (left ? 15f : -15f) * (p < 0.5f ? -1f : 1f);
                        if (p >= 0.5f) Strike(Body.Hand(left), 0.22f * S,
                                              u => Hit(u, ScorpionRules.PunchDamage * 0.7f, Body.Forward, 2f, 0.5f));
                        // Near t = 0.25 the hit set is cleared so the second punch can hit the
                        // same unit. If the window catches two steps, it clears twice.
                        if (Mathf.Abs(t - 0.25f) < dt) Clear();
                    }
                    else if (t < 0.75f)
                    {
                        // Entering the tail stab from 0.5 to 0.75 s clears the hit set once, so a
                        // unit punched earlier can still be stung.
                        if (phase == 0) { phase = 1; struck.Clear(); strikeValid = false; }
                        Tail.MaxSpeed = ScorpionRules.TailReachSpeed;
                        Vector3 aim = TargetLost ? P(0f, 1.2f, 1.5f) : Target.Chest;
                        Tail.Target = aim;
                        Tail.TargetDir = (aim - Body.Chest).normalized;
                        Strike(Tail.StingPoint, 0.3f * S,
                               u => { Hit(u, ScorpionRules.ComboTailDamage, Body.Forward, 4f, 1.5f); ScorpionPoison.Apply(u, Self); });
                    }
                    else if (t > 1.05f) Finish(0.25f);
                    break;

                case ScorpionMove.Counter:
                    if (t < 0.35f)
                    {
                        // Sidestep, then turn back in and sting.
                        side = 7f * sd * S;
                        Body.Lean = 8f;
                    }
                    else if (t < 0.5f)
                    {
                        side = 0f;
                        if (!TargetLost) Steer(Flat(Target.Position - Body.Position), 0f, 20f, dt);
                    }
                    else if (t < 0.72f)
                    {
                        if (phase == 0) { phase = 1; struck.Clear(); strikeValid = false; }
                        Tail.MaxSpeed = ScorpionRules.TailReachSpeed;
                        Vector3 aim = TargetLost ? P(0f, 1.2f, 1.5f) : Target.Chest;
                        Tail.Target = aim;
                        Tail.TargetDir = (aim - Body.Chest).normalized;
                        Strike(Tail.StingPoint, 0.3f * S,
                               u => { Hit(u, ScorpionRules.CounterDamage, Body.Forward, 5f, 2f); ScorpionPoison.Apply(u, Self); });
                    }
                    else if (t > 1f) Finish(0.25f);
                    break;
            }
        }

        // -------------------------------------------------------- tail sting

        private void StartSting()
        {
            // A new sting round starts here. The cooldown applies once per round, and flurry
            // counts the follow-ups within it.
            Clear();
            Move = ScorpionMove.Sting;
            Cool(ScorpionMove.Sting, ScorpionRules.StingCooldown);
            Stings++;
            flurry = 0;
            Enter(ScorpionState.StingWindup, 0.25f);
        }

        private int flurry;

        private void StingStep(float dt)
        {
            // A lost target ends the sting in either phase.
            if (TargetLost) { Finish(0.3f); return; }
            Steer(Flat(Target.Position - Body.Position), 0f, 12f, dt);
            Vector3 aim = Target.Chest;

            if (State == ScorpionState.StingWindup)
            {
                // The wind-up draws the tail up and back behind the chest. The tip is kept pointed
                // at the target so the stab can come straight.
                Tail.MaxSpeed = ScorpionRules.TailIdleSpeed * 1.6f;
                Tail.Target = Body.Chest + Vector3.up * 1.25f * S - Body.Forward * 0.45f * S;
                Tail.TargetDir = (aim - Tail.Tip).normalized;
                Body.Lean = -6f * Ease(U);
                // Ending the wind-up resets only the strike trail. The hit set was cleared when
                // the round or follow-up began.
                if (U >= 1f) { Enter(ScorpionState.StingAttack, 0.24f); strikeValid = false; }
            }
            else
            {
                Tail.MaxSpeed = ScorpionRules.TailReachSpeed;
                // The strike aims 0.3·S past the target's chest, so the tip drives through rather
                // than stopping short.
                Tail.Target = aim + (aim - Body.Chest).normalized * 0.3f * S;
                Tail.TargetDir = (aim - Body.Chest).normalized;
                Body.Lean = 10f;

                Strike(Tail.StingPoint, 0.28f * S, u =>
                {
                    Hit(u, ScorpionRules.StingDamage, Body.Forward, 2.5f, 0.5f);
                    ScorpionPoison.Apply(u, Self);
                    StingHits++;
                });

                if (U >= 1f)
                {
                    // Up to two quick follow-ups while the target stays in reach.
                    if (flurry < 2 && !TargetLost && Vector3.Distance(Flat(Target.Position), Flat(Body.Position)) <= Reach)
                    {
                        flurry++;
                        Stings++;
                        Clear();
                        Enter(ScorpionState.StingWindup, 0.14f);
                    }
                    else { flurry = 0; Finish(0.1f); }
                }
            }
        }

        // -------------------------------------------------------- tail sweep

        private void StartSweep()
        {
            // Each start sets the sweep cooldown and counts one sweep.
            Clear();
            Move = ScorpionMove.Sweep;
            Cool(ScorpionMove.Sweep, ScorpionRules.SweepCooldown);
            Sweeps++;
            Enter(ScorpionState.TailSweep, 0.75f);
        }

        private void SweepStep(float dt)
        {
            float t = Elapsed;
            Steer(Body.Forward, 0f, 12f, dt);

            // From 0 to 0.2 s the tail is cocked out to her right and behind. From 0.2 to 0.55 s
            // it swings round. From 0.55 to 0.75 s she holds, then finishes.
            if (t < 0.2f)
            {
                Tail.MaxSpeed = ScorpionRules.TailIdleSpeed * 1.5f;
                Tail.Target = Body.Chest + Body.Right * 1.6f * S - Body.Forward * 0.6f * S + Vector3.up * 0.1f * S;
                Tail.TargetDir = -Body.Right;
                Body.Twist = -30f * Ease(t / 0.2f);
            }
            else if (t < 0.55f)
            {
                // The angle runs from -30° to 210°, measured from her right toward her forward. At
                // 0° the tail is to her right, at 90° ahead, at 180° to her left and at 210°
                // behind on the left. The radius is 62% of reach.
                float arc = Mathf.Lerp(-30f, 210f, Ease((t - 0.2f) / 0.35f)) * Mathf.Deg2Rad;
                float r = Reach * 0.62f;
                Tail.MaxSpeed = ScorpionRules.TailReachSpeed;
                Tail.Target = Body.Position + Vector3.up * 0.9f * S
                            + (Body.Right * Mathf.Cos(arc) + Body.Forward * Mathf.Sin(arc)) * r;
                // The cross product with up gives a horizontal direction perpendicular to the
                // radial one, so the tip lies along the circle it travels.
                Tail.TargetDir = Vector3.Cross(Vector3.up, Body.Right * Mathf.Cos(arc) + Body.Forward * Mathf.Sin(arc));
                Body.Twist = Mathf.Lerp(-30f, 35f, (t - 0.2f) / 0.35f);

                Strike(Tail.StingPoint, 0.35f * S, u =>
                {
                    // Each hit knocks the unit straight away from her centre, not along her
                    // facing.
                    Vector3 away = Flat(u.Position - Body.Position).normalized;
                    Hit(u, ScorpionRules.SweepDamage, away, 7f, 3f);
                    ScorpionPoison.Apply(u, Self);
                    SweepHits++;
                }, mid: true);
            }
            else if (t >= 0.75f) Finish(0.1f);
        }

        // ------------------------------------------------------- tail grab

        private void StartGrab(GUnit t)
        {
            // The target passed in replaces the current one. The state allows up to 2.6 s, and
            // GrabStep ends it sooner.
            Clear();
            Move = ScorpionMove.Grab;
            Target = t;
            Cool(ScorpionMove.Grab, ScorpionRules.GrabCooldown);
            Enter(ScorpionState.TailGrab, 2.6f);
        }

        private void GrabStep(float dt)
        {
            float t = Elapsed;
            if (!TargetLost) Steer(Flat(Target.Position - Body.Position), 0f, 12f, dt);

            // The reach phase gives the tip 1 s to come within 0.55·S plus 0.25 times the target's
            // scale of a point just above the target's feet.
            if (held == null)
            {
                // reaching -- the stinger has to get close enough to catch the target
                if (TargetLost || t > 1f) { Finish(0.3f); return; }
                Tail.MaxSpeed = ScorpionRules.TailReachSpeed * 0.8f;
                Vector3 aim = Target.Position + Vector3.up * 0.1f;
                Tail.Target = aim;
                Tail.TargetDir = (aim - Body.Chest).normalized;

                if ((Tail.StingPoint - aim).magnitude < 0.55f * S + 0.25f * Target.Scale)
                {
                    // The weight is checked again at contact. A target that became heavy since the
                    // decision is stung lightly and not lifted.
                    if (Heavy(Target))
                    {
                        GrabRefused++;
                        Hit(Target, ScorpionRules.StingDamage * 0.4f, Body.Forward, 1.5f, 0f);
                        Finish(0.4f);
                        return;
                    }
                    Hold(Target);
                }
                return;
            }

            // A held unit that dies or loses its object is dropped without a throw.
            if (!held.Alive || held.Unit == null) { Release(false); Finish(0.3f); return; }
            // Time since the catch. It lifts the unit above and behind her for 0.7 s, swings it
            // out to P(0, 0.8, 2.2), and throws it after 0.95 s.
            float held_t = t - holdStart;
            Tail.MaxSpeed = ScorpionRules.TailIdleSpeed * 1.8f;
            if (held_t < 0.7f)
            {
                Tail.Target = Body.Chest + Vector3.up * 1.2f * S - Body.Forward * 0.3f * S;
                Tail.TargetDir = Body.Forward;
            }
            else
            {
                Tail.MaxSpeed = ScorpionRules.TailReachSpeed;
                Tail.Target = P(0f, 0.8f, 2.2f);
                if (held_t > 0.95f) { Release(true); Finish(0.35f); return; }
            }
            // Moving the kinematic holder drags the held unit through the joint, keeping it within
            // 0.3 of the stinger.
            if (gripHolder) gripHolder.MovePosition(Tail.StingPoint);
            // A cap of 2.5 s from the start of the state. It drops a unit still held if the throw
            // has not happened by then.
            if (t > 2.5f) { Release(false); Finish(0.3f); }
        }

        private void Hold(GUnit t)
        {
            // A unit without a main body is not held. The reach phase then continues until its 1 s
            // timeout.
            if (!t.Main) return;
            held = t;
            holdStart = Elapsed;
            Grabs++;
            // A fresh kinematic rigidbody at the stinger acts as the joint's moving anchor.
            GameObject g = new GameObject("Scorpion_TailGrip");
            gripHolder = g.AddComponent<Rigidbody>();
            gripHolder.isKinematic = true;
            gripHolder.position = Tail.StingPoint;
            g.transform.position = Tail.StingPoint;

            grip = t.Main.gameObject.AddComponent<ConfigurableJoint>();
            grip.connectedBody = gripHolder;
            grip.autoConfigureConnectedAnchor = false;
            grip.anchor = Vector3.zero;
            grip.connectedAnchor = Vector3.zero;
            // Limited motion within a 0.3 radius on all three axes leaves rotation free. The joint
            // can still break under a very large force.
            grip.xMotion = grip.yMotion = grip.zMotion = ConfigurableJointMotion.Limited;
            grip.linearLimit = new SoftJointLimit { limit = 0.3f };
            grip.breakForce = 200000f;
            grip.enablePreprocessing = false;
        }

        private void Release(bool throwIt)
        {
            // Release is harmless when nothing is held. Die, OnDestroy, stagger and the airborne
            // branch all rely on this.
            if (grip) Destroy(grip);
            grip = null;
            if (gripHolder) Destroy(gripHolder.gameObject);
            gripHolder = null;
            if (held != null && throwIt && held.Alive)
            {
                Throws++;
                // The throw goes forward and upward. It deals half the sting damage, and its speed
                // is scaled by MassFactor.
                Vector3 away = (Body.Forward * 0.9f + Vector3.up * 0.45f).normalized;
                held.Damage(ScorpionRules.StingDamage * 0.5f, away, Self);
                held.Push(away * ScorpionRules.ThrowSpeed * MassFactor(held), 22f);
            }
            held = null;
        }

        // ------------------------------------------------------------ leap

        private bool LeapPoint(GUnit t, out Vector3 at)
        {
            // The landing point is probed 1.3·S short of the target, from 2 units above, with a
            // downward reach of 6.
            Vector3 from = Body.Position;
            Vector3 delta = Flat(t.Position - from);
            at = Vector3.zero;
            // Targets closer than 2 units on the ground plane never get a leap. In every rejected
            // case the output is zero.
            if (delta.magnitude < 2f) return false;
            if (!GoblinWorld.Ground(from + delta - delta.normalized * 1.3f * S + Vector3.up * 2f, 6f, out RaycastHit hit))
                return false;
            // A landing more than 2.5 higher or lower than her feet is refused.
            if (Mathf.Abs(hit.point.y - from.y) > 2.5f) return false;
            // Line of sight is checked at 1.2·S above the ground between start and landing.
            if (GoblinWorld.Blocked(from + Vector3.up * 1.2f * S, hit.point + Vector3.up * 1.2f * S, out _))
                return false;
            at = hit.point;
            return true;
        }

        private void StartLeap()
        {
            Clear();
            Move = ScorpionMove.Leap;
            Cool(ScorpionMove.Leap, ScorpionRules.LeapCooldown);
            Leaps++;
            // The state allows 2.2 s. LeapStep finishes early once she has landed.
            Enter(ScorpionState.LeapAttack, 2.2f);
            phase = 0;
        }

        private void LeapStep(float dt)
        {
            float t = Elapsed;
            if (phase == 0)
            {
                // Crouches and leans over 0.3 s while turning toward the landing point. The launch
                // happens at 0.3 s.
                Body.Crouch = 0.22f * S * Ease(t / 0.3f);
                Body.Lean = 14f * Ease(t / 0.3f);
                if (!TargetLost) Steer(Flat(leapAim - Body.Position), 0f, 14f, dt);
                Tail.Target = Body.Chest + Vector3.up * 0.9f * S - Body.Forward * 0.6f * S;
                Tail.TargetDir = Body.Forward;
                Tail.MaxSpeed = ScorpionRules.TailIdleSpeed * 1.5f;

                if (t >= 0.3f)
                {
                    if (Body.Pelvis == null) { Finish(0.2f); return; }
                    Vector3 delta = Flat(leapAim - Body.Position);
                    // Vertical speed reaches the peak height: vy = sqrt(2·g·h). With g = 9.81 and
                    // h = 3, vy = 7.67. Flight time is the rise plus the fall from peak to
                    // landing: 0.78 + 0.78 = 1.56 s for a level landing. An 8-unit gap then needs
                    // 5.1 horizontal speed.
                    float peak = Mathf.Clamp(ScorpionRules.LeapHeight, 0.5f, 8f);
                    float g = -Physics.gravity.y;
                    float vy = Mathf.Sqrt(2f * g * peak);
                    float drop = Body.Position.y - leapAim.y;
                    // The fall height is floored at 0.05, so a landing above the peak still gives
                    // a finite time.
                    float time = vy / g + Mathf.Sqrt(2f * Mathf.Max(0.05f, peak + drop) / g);
                    Vector3 v = delta / time + Vector3.up * vy;
                    Body.Crouch = 0f;
                    // The launch speed is capped at 24, so very long leaps fall short.
                    Body.Leap(Vector3.ClampMagnitude(v, 24f));
                    phase = 1;
                    strikeValid = false;
                }
                return;
            }

            // In the air the tail stabs at the target's current chest. Each unit can take the leap
            // damage once per leap.
            if (!TargetLost)
            {
                Vector3 aim = Target.Chest;
                Tail.MaxSpeed = ScorpionRules.TailReachSpeed;
                Tail.Target = aim;
                Tail.TargetDir = (aim - Body.Chest).normalized;

                Strike(Tail.StingPoint, 0.3f * S, u =>
                {
                    Hit(u, ScorpionRules.LeapDamage, Body.Forward, 4f, 2f);
                    ScorpionPoison.Apply(u, Self);
                    LeapHits++;
                    fired = true;
                });
            }

            // Landing counts only after 0.45 s, so the launch step itself does not read as a
            // landing.
            bool landed = !Body.InAir && t > 0.45f;
            if (landed || t >= 2.2f)
            {
                if (!fired) LeapMisses++;
                Finish(0.35f);
            }
        }

        // ------------------------------------------------------------ acid

        private void StartAcid()
        {
            Clear();
            Move = ScorpionMove.Acid;
            Cool(ScorpionMove.Acid, ScorpionRules.AcidCooldown);
            // A 0.9 s state. The glob leaves at 0.55 s and the state ends at 0.9.
            Enter(ScorpionState.AcidShot, 0.9f);
        }

        private void AcidStep(float dt)
        {
            if (TargetLost) { Finish(0.2f); return; }
            Steer(Flat(Target.Position - Body.Position), 0f, 12f, dt);
            Vector3 aim = Target.Chest;

            // The tail arches up over her and points at the target.
            Tail.MaxSpeed = ScorpionRules.TailIdleSpeed * 1.5f;
            Tail.Target = Body.Chest + Vector3.up * 1.3f * S + Body.Forward * 0.2f * S;
            Tail.TargetDir = (aim - Tail.Tip).normalized;

            // The fired flag ensures exactly one glob per shot.
            if (Elapsed >= 0.55f && !fired)
            {
                fired = true;
                Acids++;
                Vector3 mouth = Tail.StingPoint + Tail.TargetDir * 0.15f;
                // Launch velocity for a ballistic arc onto the aim.
                float speed = 22f;
                Vector3 delta = aim - mouth;
                float time = Mathf.Max(0.15f, delta.magnitude / speed);
                Vector3 v = delta / time - 0.5f * Physics.gravity * time;
                AcidGlob.Fire(Self, Body, mouth, Vector3.ClampMagnitude(v, 34f));
            }
            if (U >= 1f) Finish(0.3f);
        }

        // ------------------------------------------------------- recovery

        private void RepositionStep(float dt)
        {
            // Relaxes until the state length runs out, then thinks again at once.
            Relax(dt);
            IdleTail(snap: false);
            if (U >= 1f) { Enter(ScorpionState.Idle, 0f); think = 0f; }
        }

        private void Recovery(float dt)
        {
            Relax(dt);
            IdleTail(snap: false);
            Steer(Body.Forward, 0f, 10f, dt);
            // Clearing the move and zeroing think makes the next Idle step decide immediately.
            if (U >= 1f) { Move = ScorpionMove.None; Enter(ScorpionState.Idle, 0f); think = 0f; }
        }

        private void Staggered(float dt)
        {
            float u = U;
            // The backward lean and shaking twist fade linearly over the stagger. The stagger then
            // enters a 0.25 s recovery.
            Body.Lean = -12f * (1f - u);
            Body.Twist = Mathf.Sin(Elapsed * 14f) * 6f * (1f - u);
            IdleTail(snap: false);
            Body.Speed = Mathf.MoveTowards(Body.Speed, 0f, 12f * dt);
            if (u >= 1f) Finish(0.25f);
        }

        // -------------------------------------------------------------- death

        private void Die()
        {
            // Runs once. It drops any grab, cancels the move, lets the tail go limp and turns the
            // body into a ragdoll carrying her last forward speed plus a small lift.
            if (State == ScorpionState.Dead) return;
            Release(false);
            Clear();
            Move = ScorpionMove.None;
            State = ScorpionState.Dead;
            Deaths++;
            if (Tail != null) Tail.Limp = true;
            Body.BecomeRagdoll(Body.Forward * Body.Speed + Vector3.up * 0.3f);
            GoblinPlugin.Log("Scorpion died: unit=" + Self.Id + "; attacks cancelled, grab released, tail lowered.");
        }

        private void DeadTail(float dt)
        {
            if (Tail == null) return;
            Vector3 anchor;
            // The tail is laid out from its root along the horizontal direction returned with the
            // socket. Without one it points behind her.
            Vector3 root = Tail.Socket(out anchor);
            Vector3 away = Flat(anchor).sqrMagnitude > 0.001f ? Flat(anchor).normalized : -Body.Forward;
            // Without ground found within 6 below the root, the tail is laid 1 unit below the
            // root. The tip rests 0.15·S above the ground at 75% of the tail length.
            float ground = GoblinWorld.Ground(root, 6f, out RaycastHit hit) ? hit.point.y : root.y - 1f;
            Tail.MaxSpeed = 4f;
            Tail.Target = new Vector3(root.x, ground + 0.15f * S, root.z) + away * Tail.Length * 0.75f;
            Tail.TargetDir = away;
        }

        internal string Describe()
        {
            // A one-line status for logging. It shows the state, move, target name and tail size.
            return "state=" + State + " move=" + Move + " target="
                + (Target != null ? Target.Unit.name : "-")
                + " tailSegs=" + (Tail != null ? Tail.Segments : 0)
                + " tailLen=" + (Tail != null ? Tail.Length.ToString("0.00") : "-");
        }

        private void OnDestroy()
        {
            // Destroys any grip objects before disposing of the tail and leaving the shared list.
            Release(false);
            if (Tail != null) Tail.Dispose();
            All.Remove(this);
        }
    }
}
