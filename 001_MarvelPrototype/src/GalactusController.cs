/*
 * Runs one giant unit's combat behaviour. Update regenerates energy, ticks the rage timer and
 * rescores targets every 0.3 s, then either walks toward the chosen aim point or advances the
 * active move through windup, strike and recover. FixedUpdate steps the body simulation, runs
 * contact tests during the strike phase, and moves any held victim and lifted units. A move starts
 * only through Begin, which charges energy, sets the cooldown and copies pace-scaled timings; each
 * pose method then turns a 0..1 phase progress into hand, foot and torso intents on the body.
 * Finish and Cancel end a move, and both loops send exceptions to Cancel, which also drops grips,
 * lifts and beam lines. On death all of this gives way to a single fall that damages units along
 * the fallen body's length.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MarvelPrototype
{
    // Galactus AI. One per Galactus unit, next to the body driver.
    //
    // Target choice scores every enemy inside its aggression range: enemies standing close
    // together (area damage value), enemy heroes, expensive or colossal targets, and horizontal
    // distance are all terms, with a small stickiness bonus so it does not jump targets every tick.
    // Absorb, Cosmic Wrath and Cosmic Beam do not retarget when they start.
    //
    // Move selection is guarded by range, readiness, energy and visible-target presence. Every cast
    // copies its timing out of GalactusRules at the start and keeps its own clock; completion,
    // target loss and timeout all return the body to a neutral pose.
    //
    // Physical work (balance step, contact sweeps, grip, lifts) is in FixedUpdate because it
    // drives PD motors. Planning, scoring and VFX are in Update.
    [DefaultExecutionOrder(40)]
    public sealed class GalactusController : MonoBehaviour
    {
        /// <summary>
        /// Unit handle this controller acts for. If it becomes null or loses its Unit, Update
        /// cleans up and the controller stays inert from then on.
        /// </summary>
        internal UnitRef Self;
        /// <summary>
        /// Body driver that receives every pose intent (hand and foot targets and weights, twist,
        /// lean, crouch, emission) and supplies position, heading, reach and scale. Both Update and
        /// FixedUpdate dereference it, so Initialize must run first.
        /// </summary>
        internal GalactusBody Body;

        // Energy pool, 0..Max. Updated in Update only.
        internal float Energy;

        // Cosmic Wrath state.
        private bool wrath;
        /// <summary>
        /// Time at which StepWrath turns rage off. StepWrathCast sets it 12 s after the Cosmic
        /// Wrath strike begins.
        /// </summary>
        private float wrathEnd;
        /// <summary>
        /// Earliest time of the next rage arc. The first comes 0.3 s after activation, then one
        /// every 0.7 s while rage lasts.
        /// </summary>
        private float nextArc;

        // ---- active move --------------------------------------------------------------------------
        internal GalactusMove Move;
        /// <summary>
        /// Recomputed every Update from the time elapsed since moveStart. Finish sets it back to
        /// Windup.
        /// </summary>
        internal GalactusPhase Phase;
        /// <summary>
        /// Time.time at which Begin committed the move. Phase boundaries, the timeout and the grab
        /// reach deadline are all measured from it.
        /// </summary>
        private float moveStart;
        private float windup, strike, recover;   // effective durations (rage-scaled), copied at start
        /// <summary>
        /// Cleared in Begin. The hammer, stomp, absorb and wrath steps each test and set it, so
        /// their effect fires once even though their pose method runs every frame.
        /// </summary>
        private bool impactDone;                 // one-shot impact guard per move
        /// <summary>
        /// Set in Begin from which side of the body the target stands on. It picks the casting hand
        /// for poses and the hand that Contacts sweeps, and the raised foot for Stomp.
        /// </summary>
        private bool sideLeft;                   // cast hand for fist/sweep
        /// <summary>
        /// Passed to GalactusRules.Choose as the previous committed move.
        /// </summary>
        private GalactusMove last;               // last committed move, for the no-repeat rule
        /// <summary>
        /// Earliest reuse time per move. A move with no entry yet counts as ready.
        /// </summary>
        private readonly Dictionary<GalactusMove, float> ready = new Dictionary<GalactusMove, float>();
        /// <summary>
        /// Time the body first reported Blocked in the current streak, or -1 while it is not
        /// blocked.
        /// </summary>
        private float blockedSince = -1f;

        // ---- per-targeting state ------------------------------------------------------------------
        private UnitRef target;
        /// <summary>
        /// Walk goal from the last Think: the mean position of enemies clustered around the best
        /// candidate. It is also the fallback aim point once the target unit is gone.
        /// </summary>
        private Vector3 aim;
        /// <summary>
        /// Next time Think may run.
        /// </summary>
        private float think;
        /// <summary>
        /// Ids are added as units are hit, so one cast damages a given unit at most once. The death
        /// fall reuses it across its seven sample spheres.
        /// </summary>
        private readonly HashSet<int> struck = new HashSet<int>();   // per-cast hit memory
        /// <summary>
        /// Snapshot refreshed by Think. Steer counts from it without querying the world again, so
        /// the counts can be up to 0.3 s old.
        /// </summary>
        private readonly List<UnitRef> enemies = new List<UnitRef>();
        /// <summary>
        /// detourUntil is a Time.time value; detourHeading is a world yaw in degrees in the same
        /// convention as DesiredHeading.
        /// </summary>
        private float detourUntil, detourHeading;   // short obstacle-avoidance detour after 1.5 s stuck

        // Swept contact state (per-frame deltas for segment sweeps).
        private Vector3 prevPoint;
        /// <summary>
        /// Cleared by Begin, so the first Swept call of a move starts its segment at the current
        /// hand point and not at the last point of an earlier move.
        /// </summary>
        private bool prevValid;

        // Locked impact spots for the hammer and the stomp.
        private Vector3 hammerPoint;
        /// <summary>
        /// Both points are locked before impact and then reused, so the hit lands where the blow
        /// was aimed even if the target moves.
        /// </summary>
        private Vector3 stompPoint;

        // Beam.
        private GalactusLine beam, warn;
        /// <summary>
        /// Current beam direction. Begin sets it to zero, and StepBeam then seeds it from the first
        /// direction toward the target.
        /// </summary>
        private Vector3 beamDir;
        /// <summary>
        /// Beam damage owed per unit id. It is accumulated each physics step and paid out every
        /// 0.25 s.
        /// </summary>
        private readonly Dictionary<int, float> beamAccum = new Dictionary<int, float>();
        /// <summary>
        /// Next payout time for beamAccum.
        /// </summary>
        private float beamFlush;

        // Grab and throw.
        private GalactusGrip grip;
        /// <summary>
        /// Landing point chosen in Throw.
        /// </summary>
        private Vector3 throwAim;
        /// <summary>
        /// True once the victim has been released in this move. StepGrab then only eases the pose
        /// out.
        /// </summary>
        private bool thrown;

        // Absorb.
        private readonly List<GalactusLift> lifts = new List<GalactusLift>();

        // Intro and death. A one-shot awakening moment.
        private bool battleSeen, dead, impacted, cleaned;
        /// <summary>
        /// End of the 2.4 s awakening. Steer starts walking 0.8 s into it and may choose moves from
        /// 1.2 s in.
        /// </summary>
        private float introEnd;
        /// <summary>
        /// Scratch set reused by BeamContacts, so a unit is charged once per physics step even when
        /// several of its colliders overlap the beam.
        /// </summary>
        private readonly HashSet<int> tickSeen = new HashSet<int>();

        // ---- stats --------------------------------------------------------------------------------
        internal int Hits, Fists, Sweeps, Stomps, Beams, BeamHits, Grabs, Throws;
        /// <summary>
        /// Diagnostic counters, incremented as casts start, hits land, absorbs resolve and targets
        /// change.
        /// </summary>
        internal int Absorbs, Absorbed, Wraths, Arcs;
        internal int Cancels, Timeouts, Retargets;
        internal float HealedTotal;
        /// <summary>
        /// Highest Body.Speed seen in any in-battle Update.
        /// </summary>
        internal float MaxSpeedSeen;
        /// <summary>
        /// Set once the death fall lands.
        /// </summary>
        internal bool FallImpact;
        internal bool WrathActive { get { return wrath; } }

        // Tuned damage scale (config) plus the rage boost while wrath is active.
        private float DamageScale { get { return GalactusConfig.DamageScale * (wrath ? 1.45f : 1f); } }

        // Rage makes the giant finish its own timings faster. Copied by each move at start.
        private float Pace { get { return wrath ? 1.2f : 1f; } }

        // Reused physics query buffers.
        private readonly Collider[] overlap = new Collider[128];
        /// <summary>
        /// Not readonly because Swept replaces it with the larger array from SphereCastAll when a
        /// sweep fills all 128 slots.
        /// </summary>
        private RaycastHit[] sweep = new RaycastHit[128];
        /// <summary>
        /// Units collected by Collect during one Swept call. Cleared at the start of each call.
        /// </summary>
        private readonly List<UnitRef> found = new List<UnitRef>();

        // Model scale. Everything authored uses it.
        private float S { get { return Body.S; } }

        /// <summary>
        /// Must run before the first Update. Energy starts at 60% of the configured maximum and is
        /// reset to 60% again at the start of each battle.
        /// </summary>
        internal void Initialize(UnitRef u, GalactusBody body)
        {
            Self = u;
            Body = body;
            // Start partly charged; the pool regenerates during battle.
            Energy = GalactusConfig.EnergyMax * 0.6f;
        }

        /// <summary>
        /// Each frame runs the exit checks, energy regen, the rage tick, a throttled Think, then
        /// either the active move or free steering, then the intro glow. An exception cancels the
        /// active move and does not propagate.
        /// </summary>
        void Update()
        {
            // Once cleaned, every later Update returns here.
            if (cleaned) return;
            try
            {
                // A lost unit handle triggers a single teardown; Cleanup sets cleaned.
                if (Self == null || Self.Unit == null) { Cleanup(); return; }
                // Death runs every frame after dying, so the fall keeps being stepped until it
                // lands.
                if (!Self.Alive) { Death(); return; }
                // Outside battle, any cast is dropped once on the transition, and a neutral pose
                // is then held every frame.
                if (!World.InBattle)
                {
                    if (battleSeen)
                    {
                        Cancel("battle ended");
                        // Clearing battleSeen makes the next battle replay the awakening and reset
                        // energy.
                        battleSeen = false;
                    }
                    Idle();
                    return;
                }
                if (!battleSeen)
                {
                    // First in-battle frame: start the 2.4 s awakening and reset energy to 60% of
                    // max.
                    battleSeen = true;
                    introEnd = Time.time + 2.4f;
                    Energy = GalactusConfig.EnergyMax * 0.6f;
                    Launcher.LogInfo("GALACTUS awakens unit=" + Self.Id + " hp=" + Self.Health.ToString("F0") + " energy=" + Energy.ToString("F0"));
                }

                // Linear regen per second of frame time, clamped at the configured maximum.
                Energy = Mathf.Min(GalactusConfig.EnergyMax, Energy + GalactusConfig.EnergyRegen * Time.deltaTime);
                // Runs before Think and the move step, so an expiring rage lowers pace and damage
                // scale in this same frame.
                StepWrath();

                // Throttles the nested cluster scoring in Think to once per 0.3 s.
                if (Time.time >= think)
                {
                    think = Time.time + 0.3f;
                    Think();
                }
                // Steering and move choice happen only when no move is active; StepMove keeps the
                // desired speed at zero during a cast.
                if (Move != GalactusMove.None) StepMove();
                else Steer();

                // Runs after the move step. Its lean applies only while idle, but its emission
                // pulse overwrites any cast glow during the first 2.4 s.
                Intro();
                MaxSpeedSeen = Mathf.Max(MaxSpeedSeen, Body.Speed);
            }
            catch (Exception e)
            {
                // Warning key includes the unit id; the move is canceled either way.
                Launcher.WarnOnce("galactus_update_" + (Self != null ? Self.Id : 0), "Galactus action canceled: " + e);
                Cancel("exception");
            }
        }

        /// <summary>
        /// Physics-rate half. It stops entirely once dead, out of battle or cleaned, so the death
        /// fall is stepped from Update through Death.
        /// </summary>
        void FixedUpdate()
        {
            if (cleaned || dead || Self == null || Self.Unit == null || !Self.Alive || !World.InBattle) return;
            try
            {
                // Pace is forwarded on every step, so a change in rage reaches the body simulation
                // at once.
                Body.Simulate(Time.fixedDeltaTime, Pace);
                // Contact damage is tested only in the strike phase.
                if (Move != GalactusMove.None && Phase == GalactusPhase.Strike) Contacts();
                // Grip and lifts step even with no active move. After Cancel the grip is null and
                // the list is empty, so both do nothing.
                StepGrip();
                StepLifts();
            }
            catch (Exception e)
            {
                Launcher.WarnOnce("galactus_fixed_" + Self.Id, "Galactus physical step canceled: " + e);
                Cancel("exception");
            }
        }

        // ---- neutral ------------------------------------------------------------------------------

        private void Idle()
        {
            // Zeroes every pose intent and the glow. Used every frame outside battle.
            Body.DesiredSpeed = 0f;
            Body.RightWeight = Body.LeftWeight = Body.FootWeight = 0f;
            Body.Twist = Body.Lean = Body.Crouch = Body.HipTwist = 0f;
            Body.LookTarget = Vector3.zero;
            Body.SetEmission(Color.black);
        }

        private void Intro()
        {
            if (Time.time >= introEnd) return;
            // f runs 0→1 over the 2.4 s intro, and pulse = sin(fπ) peaks at 1 halfway (1.2 s). The
            // glow and the backward lean rise and fall with it.
            float f = 1f - (introEnd - Time.time) / 2.4f;   // 0..1
            float pulse = Mathf.Sin(f * Mathf.PI);
            Body.SetEmission(new Color(0.55f, 0.25f, 1f) * 0.3f * pulse);
            if (Move == GalactusMove.None) Body.Lean = -6f * pulse;
            // True for the first 5% of the intro (about 0.12 s), so the wisps spawn on every frame
            // of that window, not just once.
            if (f < 0.05f) MarvelVfx.Wisps(Body.Eyes, new Color(0.7f, 0.5f, 1f, 0.9f), 10, 0.04f * S, 1.6f);
        }

        // ---- targeting ----------------------------------------------------------------------------

        private void Think()
        {
            // Rebuilds the enemy list within 6 model units. Each candidate is scored, and the best
            // becomes target with its cluster mean as aim. With no enemies the target is cleared,
            // which stops Steer.
            enemies.Clear();
            Vector3 p = Body.Position;
            foreach (UnitRef u in World.Enemies(Self, p, 6f * S))
            {
                if (u != null && u.Unit != null && u != Self) enemies.Add(u);
            }
            if (enemies.Count == 0) { target = null; return; }

            UnitRef best = null;
            float bestScore = float.MinValue;
            Vector3 bestAim = p;
            // Cluster radius is 0.2 model units. A candidate is at distance zero from itself, so
            // it always counts toward its own n.
            float cluster = 0.2f * S;
            // Caps scoring at 40 candidates. Because the list is sorted nearest-first, only the
            // nearest 40 are considered.
            int guard = 0;
            // Candidate order only matters for ties; sort so first-seen ordering is stable.
            enemies.Sort(delegate (UnitRef a, UnitRef b) {
                Vector3 da = UnitRef.Flat(a.Position - p);
                Vector3 db = UnitRef.Flat(b.Position - p);
                return da.sqrMagnitude.CompareTo(db.sqrMagnitude);
            });
            foreach (UnitRef u in enemies)
            {
                if (++guard > 40) break;
                // Cluster: enemies standing close to this candidate.
                Vector3 avg = Vector3.zero;
                int n = 0;
                foreach (UnitRef o in enemies)
                {
                    if (UnitRef.Flat(o.Position - u.Position).sqrMagnitude < cluster * cluster)
                    {
                        avg += o.Position;
                        n++;
                    }
                }
                float dist = UnitRef.Flat(u.Position - p).magnitude;
                // Worked example with reach R. A lone hero (n = 1, cost 3000) at 1.6R scores 1.4 +
                // 2 + 1.5 − 1 = 3.9. Three clustered units of cost 500 at the same distance score
                // 4.2 + 0.33 − 1 ≈ 3.53, so the hero wins. Cost counts as cost/1500 capped at 4, a
                // MarvelCharacter component adds 1.5, and colossal adds 2.
                float value = Mathf.Clamp(Cost(u) / 1500f, 0f, 4f)
                            + ((u.Unit.GetComponent<MarvelCharacter>() != null) ? 1.5f : 0f)
                            + ((u.Colossal) ? 2f : 0f);
                // Each clustered unit adds 1.4, and each 1.6 reach of flat distance costs 1 point.
                float score = n * 1.4f + value - dist / (Body.Reach * 1.6f);
                // A new candidate must beat the current target by more than 0.8 to take over.
                if (u == target) score += 0.8f;   // stickiness
                // The comparison is strict, so on an exact tie the nearer, earlier-sorted
                // candidate is kept.
                if (score > bestScore)
                {
                    bestScore = score;
                    best = u;
                    bestAim = n > 0 ? avg / n : u.Position;
                }
            }
            // Counts a switch only between two real targets, not the first pick or a drop to none.
            if (best != target && target != null) Retargets++;
            target = best;
            aim = bestAim;
        }

        /// <summary>
        /// Uses 500 when SymbioteInfection.Cost returns null.
        /// </summary>
        private static float Cost(UnitRef u) { return SymbioteInfection.Cost(u) ?? 500f; }

        // ---- movement -----------------------------------------------------------------------------

        private void Steer()
        {
            // No live target: stand still and choose no move.
            if (target == null || !target.Alive)
            {
                Body.DesiredSpeed = 0f;
                return;
            }
            Vector3 toAim = UnitRef.Flat(aim - Body.Position);
            float dist = toAim.magnitude;
            Body.LookTarget = target.Torso != null ? target.Torso.position : target.Position;

            // Yaw in degrees, with 0 along +Z and 90 along +X, matching Atan2(x, z).
            float heading = Mathf.Atan2(toAim.x, toAim.z) * Mathf.Rad2Deg;
            // After 1.5 s blocked, a random ±70° detour is chosen and held for 3.5 s. A new detour
            // can only be chosen after the current one expires.
            if (Body.Blocked)
            {
                if (blockedSince < 0f) blockedSince = Time.time;
                if (Time.time - blockedSince > 1.5f && Time.time > detourUntil)
                {
                    detourHeading = heading + (UnityEngine.Random.value < 0.5f ? -70f : 70f);
                    detourUntil = Time.time + 3.5f;
                }
            }
            else blockedSince = -1f;
            if (Time.time < detourUntil) heading = detourHeading;

            Body.DesiredHeading = heading;
            float turn = Mathf.Abs(Mathf.DeltaAngle(Body.Heading, heading));
            // Walking needs three things: the first 0.8 s of intro has passed, the aim is farther
            // than 0.7 reach, and the body faces within 70° of the desired heading. Otherwise the
            // desired speed is zero.
            bool close = Time.time > introEnd - 1.6f && dist > Body.Reach * 0.7f;
            Body.DesiredSpeed = (close && turn < 70f) ? 99f : 0f;

            // Clears leftover pose intents on every idle frame before any new move is chosen.
            Body.Twist = Body.Lean = Body.Crouch = Body.HipTwist = 0f;
            Body.RightWeight = Body.LeftWeight = Body.FootWeight = 0f;

            if (Time.time < introEnd - 1.2f) return;   // awakening pose holds still; no move yet

            // From the cached list: nearest live enemy, counts within reach and between reach and
            // 4.2 reach, and whether anything absorbable lies within 1.2 reach or anything
            // grabbable within reach.
            float near = float.MaxValue;
            UnitRef bestU = null;
            int countClose = 0, countFar = 0;
            bool absorbable = false, grabbable = false;
            foreach (UnitRef u in enemies)
            {
                if (!u.Alive) continue;
                float d = UnitRef.Flat(u.Position - Body.Position).magnitude;
                if (d < near) { near = d; bestU = u; }
                if (d < Body.Reach) countClose++;
                else if (d < Body.Reach * 4.2f) countFar++;
                if (d < Body.Reach * 1.2f && Absorbable(u)) absorbable = true;
                if (d < Body.Reach && Grabbable(u)) grabbable = true;
            }
            if (bestU == null) return;

            // Health fraction is current health over the stored maxHealth, with the divisor at
            // least 1 so it cannot be zero. Ready is passed both as a value for Cosmic Wrath and
            // as a method group.
            GalactusMove m = GalactusRules.Choose(near, Body.Reach, countClose, countFar, absorbable, grabbable,
                Energy, GalactusConfig.EnergyMax, Ready(GalactusMove.CosmicWrath), wrath, Ready, last,
                Self.Health / Mathf.Max(1f, R.Get<float>(Self.Data, "maxHealth", GalactusConfig.Health)));
            // Fallback when blocked with nothing in reach and no rule choice: fire the beam if it
            // is off cooldown and affordable.
            if (m == GalactusMove.None && Body.Blocked && near > Body.Reach && Ready(GalactusMove.CosmicBeam)
                && Energy >= GalactusRules.Energy(GalactusMove.CosmicBeam))
            {
                m = GalactusMove.CosmicBeam;
            }
            if (m != GalactusMove.None)
            {
                // Fist, sweep, stomp and grab lock onto the nearest enemy. Absorb, Cosmic Wrath
                // and the beam keep the scored target.
                if (m != GalactusMove.Absorb && m != GalactusMove.CosmicWrath && m != GalactusMove.CosmicBeam) target = bestU;
                Begin(m);
            }
        }

        private bool Ready(GalactusMove m)
        {
            float until;
            return !ready.TryGetValue(m, out until) || Time.time >= until;
        }

        /// <summary>
        /// A unit with a MarvelCharacter component is not absorbable. Current health is the default
        /// passed when reading maxHealth; the final decision belongs to GalactusRules.CanAbsorb.
        /// </summary>
        private bool Absorbable(UnitRef e)
        {
            if (e.Unit.GetComponent<MarvelCharacter>() != null) return false;
            float max = R.Get<float>(e.Data, "maxHealth", e.Health);
            return GalactusRules.CanAbsorb(e.Health, max, Cost(e), SymbioteInfection.IsStrange(e), e.Alive, e.Colossal);
        }

        /// <summary>
        /// Colossal units and units already carrying a GalactusGrabbed component are excluded
        /// first. Mass, width and the alive check go to GalactusRules.CanGrab.
        /// </summary>
        private bool Grabbable(UnitRef e)
        {
            return !e.Colossal && e.Unit.GetComponent<GalactusGrabbed>() == null
                && GalactusRules.CanGrab(HulkCombat.Mass(e), BodySize.Of(e).x, Body.Height, e.Alive);
        }

        // ---- casting ------------------------------------------------------------------------------

        private void Begin(GalactusMove m)
        {
            // Commits a move. It resets per-move hit and contact state, copies timings divided by
            // Pace, starts the cooldown and charges energy. At Pace 1.2, a 1.2 s windup becomes
            // 1.0 s.
            Move = m;
            Phase = GalactusPhase.Windup;
            moveStart = Time.time;
            impactDone = false;
            thrown = false;
            struck.Clear();
            prevValid = false;

            // Timings are copied once, so rage starting or ending mid-cast does not change this
            // cast's phases.
            GalactusRules.Timing(m, out windup, out strike, out recover);
            windup /= Pace;
            strike /= Pace;
            recover /= Pace;

            // Cooldown is counted from the start of the cast, scaled by config.
            ready[m] = Time.time + GalactusRules.Cooldown(m) * GalactusConfig.CooldownScale;
            // Energy is charged immediately, and Cancel gives none of it back.
            Energy -= GalactusRules.Energy(m);
            last = m;
            Body.DesiredSpeed = 0f;
            if (target != null)
            {
                Vector3 toT = UnitRef.Flat(target.Position - Body.Position);
                // A negative dot with Right means the target is on the body's left, so the left
                // hand casts.
                sideLeft = Vector3.Dot(toT, Body.Right) < 0f;
            }

            switch (m)
            {
                case GalactusMove.CosmicFist: Fists++; break;
                case GalactusMove.Sweep: Sweeps++; break;
                case GalactusMove.Stomp: Stomps++; break;
                case GalactusMove.CosmicBeam: Beams++; beamDir = Vector3.zero; beamAccum.Clear(); break;
                case GalactusMove.GrabThrow: Grabs++; break;
                // Victims are picked immediately. If none can be lifted, PickAbsorbVictims cancels
                // the move before Begin returns.
                case GalactusMove.Absorb: Absorbs++; PickAbsorbVictims(); break;
                case GalactusMove.CosmicWrath: Wraths++; break;
            }
            Diag.Log("gal_move", "GALACTUS move=" + m + " target="
                + (target != null ? target.Id : 0) + " energy=" + Energy.ToString("F0")
                + " wrath=" + wrath, 0f);
        }

        private void StepMove()
        {
            // Elapsed time since Begin, in seconds.
            float e = Time.time - moveStart;
            // The timeout is divided by Pace too, so rage shortens it along with the phases.
            if (e > GalactusRules.Timeout(Move) / Pace)
            {
                Timeouts++;
                Cancel("timeout");
                return;
            }
            // With windup 1.0, strike 0.5 and recover 0.8, Strike starts at 1.0 s, Recover at 1.5
            // s, and Finish runs at 2.3 s.
            if (e < windup) Phase = GalactusPhase.Windup;
            else if (e < windup + strike) Phase = GalactusPhase.Strike;
            else if (e < windup + strike + recover) Phase = GalactusPhase.Recover;
            else { Finish(); return; }

            // Target loss: retarget to the nearest enemy, or cancel if none is left during windup.
            if (target == null || !target.Alive)
            {
                // Absorb and Cosmic Wrath work without a target. Other moves take the nearest
                // enemy within 1.2 reach, or cancel if still in windup, except GrabThrow, whose
                // own step decides on a miss.
                if (Move != GalactusMove.Absorb && Move != GalactusMove.CosmicWrath)
                {
                    UnitRef alt = NearestEnemy(Body.Reach * 1.2f);
                    if (alt != null) { target = alt; Retargets++; }
                    else if (Phase == GalactusPhase.Windup && Move != GalactusMove.GrabThrow)
                    {
                        Cancel("target lost");
                        return;
                    }
                }
            }

            // With a 0.5 s strike, 0.25 s into the strike gives u = 0.5.
            float u;   // 0..1 progress through the current phase
            if (Phase == GalactusPhase.Windup) u = e / windup;
            else if (Phase == GalactusPhase.Strike) u = (e - windup) / strike;
            else u = (e - windup - strike) / recover;
            u = Mathf.Clamp01(u);

            Body.DesiredSpeed = 0f;
            if (target != null)
            {
                Vector3 to = UnitRef.Flat(TargetPoint() - Body.Position);
                // Turns only when the target is more than 1 unit away horizontally, so a near-zero
                // vector does not spin the heading.
                if (to.sqrMagnitude > 1f) Body.DesiredHeading = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg;
                Body.LookTarget = TargetPoint();
            }

            switch (Move)
            {
                case GalactusMove.CosmicFist: PoseFist(u); break;
                case GalactusMove.Sweep: PoseSweep(u); break;
                case GalactusMove.Stomp: PoseStomp(u); break;
                case GalactusMove.CosmicBeam: StepBeam(u); break;
                case GalactusMove.GrabThrow: StepGrab(u); break;
                case GalactusMove.Absorb: StepAbsorb(u); break;
                case GalactusMove.CosmicWrath: StepWrathCast(u); break;
            }
        }

        /// <summary>
        /// Torso position if present, else the unit position, else the last aim point when the unit
        /// is gone.
        /// </summary>
        private Vector3 TargetPoint()
        {
            if (target == null || target.Unit == null) return aim;
            return target.Torso != null ? target.Torso.position : target.Position;
        }

        /// <summary>
        /// Queries a radius 1.5 times wider, then keeps the closest unit strictly within range by
        /// flat distance. Returns null when none qualifies.
        /// </summary>
        private UnitRef NearestEnemy(float range)
        {
            UnitRef best = null;
            float bd = range * range;
            foreach (UnitRef u in World.Enemies(Self, Body.Position, range * 1.5f))
            {
                float d = UnitRef.Flat(u.Position - Body.Position).sqrMagnitude;
                if (d < bd) { bd = d; best = u; }
            }
            return best;
        }

        /// <summary>
        /// Normal end of a move: clears intents, hit memory and beam lines. Grips and lifts are not
        /// touched here.
        /// </summary>
        private void Finish()
        {
            ResetIntents();
            Move = GalactusMove.None;
            Phase = GalactusPhase.Windup;
            struck.Clear();
            ReleaseLines();
        }

        /// <summary>
        /// Abort path used for timeouts, exceptions, battle end, death, removal and failed grabs.
        /// It releases any grip without throwing, frees lifts and beam lines and neutralises the
        /// pose. It can be called with no move active; the cancel counter and log then stay
        /// unchanged.
        /// </summary>
        internal void Cancel(string reason)
        {
            if (Move != GalactusMove.None) Cancels++;
            if (Move != GalactusMove.None) Diag.Log("gal_cancel", "GALACTUS move " + Move + " canceled: " + reason, 0f);
            if (grip != null) { grip.Release(false); grip = null; }
            foreach (GalactusLift l in lifts) l.Release();
            lifts.Clear();
            ReleaseLines();
            ResetIntents();
            Move = GalactusMove.None;
            struck.Clear();
        }

        private void ResetIntents()
        {
            if (Body == null) return;
            Body.RightWeight = Body.LeftWeight = Body.FootWeight = 0f;
            Body.Twist = Body.Lean = Body.Crouch = Body.HipTwist = 0f;
            // While rage is active the glow is left for StepWrath to manage.
            if (!wrath) Body.SetEmission(Color.black);
        }

        private void ReleaseLines()
        {
            GalactusFx.Release(beam);
            GalactusFx.Release(warn);
            beam = warn = null;
        }

        // ---- shared temporal smoothing ------------------------------------------------------------

        private static float Smooth(float x)
        {
            // Smoothstep 3x² − 2x³: 0→0, 0.5→0.5, 1→1, with zero slope at both ends, so motions
            // ease in and out.
            x = Mathf.Clamp01(x);
            return x * x * (3f - 2f * x);
        }

        // Current shoulder world position, scaled.
        private Vector3 Shoulder(bool left) { return Body.BonePos(left ? Body.LArm : Body.RArm); }

        // Clamp p into a sphere of max radius around `from`.
        private Vector3 Clamp(Vector3 from, Vector3 p, float max)
        {
            // With max 0.58, a point 1.0 away becomes the point 0.58 along the same direction;
            // points within max are returned unchanged.
            Vector3 d = p - from;
            return d.magnitude > max ? from + d.normalized * max : p;
        }

        /// <summary>
        /// Chooses between the straight punch and the ground hammer in PoseFist.
        /// </summary>
        private bool LowTarget()
        {
            // "Low" = below 0.32 model units above the body base.
            return TargetPoint().y < Body.Position.y + 0.32f * S;
        }

        // Ground spot toward the target, bounded in reach and snapped to the ground below.
        private Vector3 GroundPoint()
        {
            // Caps the spot at 0.34 model units of flat distance and drops it to body height. It
            // then casts down from 0.5 above for up to 1.2 to snap onto the ground, keeping the
            // unsnapped point on a miss.
            Vector3 p = TargetPoint();
            Vector3 to = UnitRef.Flat(p - Body.Position);
            if (to.magnitude > 0.34f * S) p = Body.Position + to.normalized * 0.34f * S;
            p.y = Body.Position.y;
            RaycastHit hit;
            if (Body.Ground(p + Vector3.up * 0.5f * S, 1.2f * S, out hit)) p = hit.point;
            return p;
        }

        // ---- Cosmic Fist --------------------------------------------------------------------------

        private void PoseFist(float u)
        {
            // Checked every frame, so the pose follows the punch or the hammer path depending on
            // the target's current height.
            if (LowTarget()) { PoseHammer(u); return; }

            bool left = sideLeft;
            float side = left ? -1f : 1f;
            Vector3 fwd = Body.Forward, rt = Body.Right, up = Vector3.up;
            Vector3 sh = Shoulder(left);
            // Punch goal, kept within 0.58 model units of the shoulder.
            Vector3 dir = Clamp(sh, TargetPoint(), 0.58f * S);

            Vector3 windupTarget = sh - fwd * 0.30f * S + rt * side * 0.22f * S + up * 0.10f * S;
            Vector3 contactTarget = dir + fwd * 0.10f * S - rt * side * 0.28f * S - up * 0.10f * S;

            if (Phase == GalactusPhase.Windup)
            {
                float q = Smooth(u);
                SetHand(left, Vector3.Lerp(Body.HandPoint(left), windupTarget, q), 1f);
                Body.Twist = side * 38f * q;
                Body.HipTwist = side * 14f * q;
                Body.Lean = -6f * q;
            }
            else if (Phase == GalactusPhase.Strike)
            {
                // Pow 0.7 front-loads the swing. The hand reaches dir at q = 0.55, then follows
                // through to contactTarget over the rest of the strike.
                float q = Mathf.Pow(u, 0.7f);
                Vector3 h = q < 0.55f ? Vector3.Lerp(windupTarget, dir, q / 0.55f)
                                      : Vector3.Lerp(dir, contactTarget, (q - 0.55f) / 0.45f);
                SetHand(left, h, 1f);
                Body.Twist = Mathf.Lerp(side * 38f, -side * 32f, q);
                Body.HipTwist = Mathf.Lerp(side * 14f, -side * 12f, q);
                Body.Lean = Mathf.Lerp(-6f, 16f, q);
            }
            else
            {
                float q = Smooth(u);
                // The hand weight fades with q, so the arm returns to the body's own pose by the
                // end of recover.
                SetHand(left, Vector3.Lerp(contactTarget, sh + fwd * 0.15f * S - up * 0.35f * S, q), 1f - q);
                Body.Twist = Mathf.Lerp(-side * 32f, 0f, q);
                Body.HipTwist = Mathf.Lerp(-side * 12f, 0f, q);
                Body.Lean = Mathf.Lerp(16f, 0f, q);
            }
        }

        /// <summary>
        /// Overhead ground slam, used by Cosmic Fist when the target is low. The hand rises over
        /// the shoulder, drops onto the locked ground spot and triggers a one-time shock.
        /// </summary>
        private void PoseHammer(float u)
        {
            // Ground slam. Crouch and lean keep the COM low and forward.
            bool left = sideLeft;
            float side = left ? -1f : 1f;
            Vector3 fwd = Body.Forward, rt = Body.Right, up = Vector3.up;

            // Lock the ground spot during windup.
            if (Phase == GalactusPhase.Windup) hammerPoint = GroundPoint();

            Vector3 sh = Shoulder(left);
            Vector3 windupTarget = sh + up * 0.22f * S - fwd * 0.10f * S + rt * side * 0.18f * S;
            Vector3 above = hammerPoint + up * 0.05f * S;
            Vector3 contactTarget = hammerPoint + fwd * 0.06f * S - rt * side * 0.05f * S;

            if (Phase == GalactusPhase.Windup)
            {
                float q = Smooth(u);
                SetHand(left, Vector3.Lerp(Body.HandPoint(left), windupTarget, q), 1f);
                Body.Crouch = 0.85f * q;
                Body.Lean = 40f * q;                    // forward drop
                Body.Twist = side * 30f * q;
                Body.HipTwist = side * 10f * q;
            }
            else if (Phase == GalactusPhase.Strike)
            {
                // Pow 1.6 starts slow and accelerates. The impact check fires once when q reaches
                // 0.6, which is u ≈ 0.73.
                float q = Mathf.Pow(u, 1.6f);
                Vector3 h = q < 0.6f ? Vector3.Lerp(windupTarget, above, q / 0.6f)
                                     : Vector3.Lerp(above, contactTarget, (q - 0.6f) / 0.4f);
                SetHand(left, h, 1f);
                Body.Crouch = Mathf.Lerp(0.85f, 1f, Mathf.Min(1f, q * 2f));
                Body.Lean = Mathf.Lerp(40f, 85f, Mathf.Min(1f, q * 2f));
                Body.Twist = Mathf.Lerp(side * 30f, -side * 18f, q);
                Body.HipTwist = Mathf.Lerp(side * 10f, -side * 8f, q);
                if (!impactDone && q >= 0.6f)
                {
                    impactDone = true;
                    Vector3 hp = Body.HandPoint(left);
                    // Damage happens only if the hand actually came within 0.16 model units of the
                    // ground. The shock is centered at ground height under the hand.
                    if (hp.y < Body.Position.y + 0.16f * S)
                    {
                        hp.y = Body.Position.y;
                        FistShock(hp);
                    }
                    // Missed impact: recover normally, no damage.
                }
            }
            else
            {
                float q = Smooth(u);
                SetHand(left, Vector3.Lerp(contactTarget, sh + fwd * 0.1f * S - up * 0.3f * S, q), 1f - q);
                Body.Crouch = 1f - q;
                Body.Lean = 85f * (1f - q);
                Body.Twist = -side * 18f * (1f - q);
                Body.HipTwist = -side * 8f * (1f - q);
            }
        }

        /// <summary>
        /// Radial shock of radius 0.12 model units. With f from GalactusRules.Falloff, damage is
        /// base × (0.45 + 0.55f), knockback 6 + 8f and lift 4 + 4f, so f = 1 gives full damage, 14
        /// knockback and 8 lift.
        /// </summary>
        private void FistShock(Vector3 p)
        {
            float radius = 0.12f * S;
            foreach (UnitRef u in Overlap(p + Vector3.up * 0.03f * S, radius))
            {
                if (!struck.Add(u.Id)) continue;
                float f = GalactusRules.Falloff((UnitRef.Flat(u.Position - p)).magnitude, 0.04f * S, radius);
                if (f <= 0f) continue;
                Vector3 d = UnitRef.Flat(u.Position - p);
                // A unit almost on the center is pushed along Forward, avoiding a near-zero
                // direction.
                if (d.sqrMagnitude < 0.01f) d = Body.Forward;
                Damage(u, GalactusRules.BaseDamage(GalactusMove.CosmicFist) * (0.45f + 0.55f * f), d.normalized,
                    6f + 8f * f, 4f + 4f * f);
            }
            GalactusFx.Ring(p, radius, new Color(1f, 0.9f, 0.8f, 0.85f), 0.01f * S, 0.6f);
            NativeTabsVfx.Spawn(NativeAssetKind.Dust, p, 3f, 1.6f);
            HulkAudio.Play(HulkSound.Smash, p, 0.9f);
        }

        /// <summary>
        /// Writes the target and weight for one hand; left false selects the right hand.
        /// </summary>
        private void SetHand(bool left, Vector3 p, float w)
        {
            if (left) { Body.LeftTarget = p; Body.LeftWeight = w; }
            else { Body.RightTarget = p; Body.RightWeight = w; }
        }

        // ---- Sweep --------------------------------------------------------------------------------

        private void PoseSweep(float u)
        {
            // The hand travels a ground-level arc 0.3 model units from the body, from 75° on the
            // casting side to 60° across.
            bool left = sideLeft;
            float side = left ? -1f : 1f;
            Vector3 fwd = Body.Forward, rt = Body.Right;
            Vector3 pos = Body.Position;
            float ground = pos.y + 0.03f * S;
            // Point on the arc a degrees from Forward about the vertical, pinned just above the
            // body base.
            System.Func<float, Vector3> arcPoint = delegate (float a) {
                Vector3 dir = Quaternion.AngleAxis(a, Vector3.up) * fwd;
                Vector3 p = pos + dir * 0.3f * S;
                p.y = ground;
                return p;
            };
            // For a right-hand cast side is 1, so the arc runs from +75° to −60°.
            float from = side * 75f, to = -side * 60f;
            if (Phase == GalactusPhase.Windup)
            {
                float q = Smooth(u);
                Vector3 sh = Shoulder(left) + rt * side * 0.3f * S;
                SetHand(left, q < 0.5f ? Vector3.Lerp(Body.HandPoint(left), sh, q * 2f)
                                       : Vector3.Lerp(sh, arcPoint(from) + Vector3.up * 0.08f * S, (q - 0.5f) * 2f), 1f);
                Body.Crouch = q;
                Body.Twist = side * 35f * q;
                Body.HipTwist = side * 10f * q;
                Body.Lean = 85f * q;
                return;
            }
            if (Phase == GalactusPhase.Strike)
            {
                float q = Smooth(u);
                SetHand(left, arcPoint(Mathf.Lerp(from, to, q)), 1f);
                Body.Crouch = 1f;
                Body.Twist = Mathf.Lerp(side * 35f, -side * 42f, q);
                Body.HipTwist = Mathf.Lerp(side * 10f, -side * 12f, q);
                Body.Lean = 85f;
                return;
            }
            {
                // Recover: the hand rises 0.3 model units off the arc end as its weight fades to
                // zero.
                float q = Smooth(u);
                SetHand(left, arcPoint(to) + Vector3.up * 0.3f * S * q, 1f - q);
                Body.Crouch = 1f - q;
                Body.Twist = -side * 42f * (1f - q);
                Body.HipTwist = -side * 12f * (1f - q);
                Body.Lean = 85f * (1f - q);
            }
        }

        // ---- Stomp --------------------------------------------------------------------------------

        private void PoseStomp(float u)
        {
            // Stomp: the foot on the casting side lifts, drives down onto a locked ground spot and
            // fires a one-time shock. Both arms spread for balance during windup and relax in
            // recover.
            bool left = sideLeft;
            Body.FootRight = !left;   // planted foot is the opposite one
            float side = left ? -1f : 1f;
            Vector3 fwd = Body.Forward, rt = Body.Right;
            Vector3 pos = Body.Position;

            // Lock the impact spot during windup, toward the target but bounded in reach.
            if (Phase == GalactusPhase.Windup || (!impactDone && Phase == GalactusPhase.Strike && u < 0.02f))
            {
                // The spot is refreshed through windup and for the first 2% of strike, capped at
                // 0.34 model units of flat distance. It is then ground-snapped by a cast down from
                // 0.6 above, reaching 1.4.
                Vector3 to = UnitRef.Flat(TargetPoint() - pos);
                if (to.magnitude > 0.34f * S) to = to.normalized * 0.34f * S;
                stompPoint = pos + to;
                RaycastHit hit;
                if (Body.Ground(stompPoint + Vector3.up * 0.6f * S, 1.4f * S, out hit)) stompPoint = hit.point;
            }
            // Raised-foot offset: forward, out to the casting side and 0.34 model units up.
            Vector3 up = fwd * 0.16f * S + rt * side * 0.12f * S + Vector3.up * 0.34f * S;

            if (Phase == GalactusPhase.Windup)
            {
                float q = Smooth(u);
                Body.FootTarget = Vector3.Lerp(Body.FootPoint(left), pos + up, q);
                Body.FootWeight = 1f;
                Body.Lean = -8f * q;
                Body.Twist = side * 10f * q;
                Body.LeftWeight = Body.RightWeight = 0.6f * q;
                Body.LeftTarget = Shoulder(true) - rt * 0.3f * S + Vector3.up * 0.05f * S;
                Body.RightTarget = Shoulder(false) + rt * 0.3f * S + Vector3.up * 0.05f * S;
                return;
            }
            if (Phase == GalactusPhase.Strike)
            {
                // u² accelerates the drop. With the 1.15 factor the foot reaches the spot at q ≈
                // 0.87, and the impact fires once q reaches 0.85, which is u ≈ 0.92.
                float q = u * u;   // accelerate downward
                Body.FootTarget = Vector3.Lerp(pos + up, stompPoint + Vector3.up * 0.03f * S,
                    Mathf.Min(1f, q * 1.15f));
                Body.FootWeight = 1f;
                Body.Lean = Mathf.Lerp(-8f, 10f, q);
                Body.Twist = side * 10f * (1f - q);
                if (!impactDone && q >= 0.85f)
                {
                    impactDone = true;
                    StompImpact(stompPoint);
                }
            }
            else
            {
                float q = Smooth(u);
                Body.FootTarget = stompPoint;
                Body.FootWeight = 1f - q;
                Body.Lean = 10f * (1f - q);
                Body.LeftWeight = Body.RightWeight = 0.6f * (1f - q);
            }
        }

        /// <summary>
        /// Shock with core 0.09 and outer edge 0.3 model units. Damage is base × f, knockback 4 +
        /// 10f and lift 5f. The hit count goes to the log.
        /// </summary>
        private void StompImpact(Vector3 p)
        {
            float radius = 0.09f * S;     // core
            float full = 0.3f * S;        // outer edge of the shock
            int n = 0;
            foreach (UnitRef u in Overlap(p + Vector3.up * radius * 0.5f, full))
            {
                if (!struck.Add(u.Id)) continue;
                float d = UnitRef.Flat(u.Position - p).magnitude;
                float f = GalactusRules.Falloff(d, radius, full);
                if (f <= 0f) continue;
                Vector3 dir = UnitRef.Flat(u.Position - p);
                if (dir.sqrMagnitude < 0.01f) dir = Body.Forward;
                Damage(u, GalactusRules.BaseDamage(GalactusMove.Stomp) * f, dir.normalized, 4f + 10f * f, 5f * f);
                n++;
            }
            // Large shockwave, dust, rubble.
            GalactusFx.Ring(p, full, new Color(0.85f, 0.75f, 1f, 0.9f), 0.012f * S, 0.9f);
            GalactusFx.Ring(p, full * 0.55f, new Color(1f, 0.95f, 0.85f, 0.8f), 0.02f * S, 0.6f);
            NativeTabsVfx.Spawn(NativeAssetKind.Dust, p, 4f, 2.2f);
            MarvelVfx.Fragments(p + Vector3.up * 0.5f, Vector3.up, new Color[] {
                new Color(0.42f, 0.37f, 0.3f), new Color(0.30f, 0.27f, 0.22f) }, 14, 0.25f);
            HulkAudio.Play(HulkSound.Smash, p, 1f);
            Diag.Log("gal_stomp", "GALACTUS stomp hits=" + n + " at " + p, 0f);
        }

        // ---- Cosmic Beam --------------------------------------------------------------------------

        private void StepBeam(float u)
        {
            // Windup shows a pulsing warning line that turns toward the target at 25°/s. Strike
            // draws the beam, which tracks at 9°/s, or 14°/s in rage. Recover removes both lines.
            // Damage is applied in BeamContacts from FixedUpdate, not here.
            Vector3 eyes = Body.Eyes;
            Vector3 toT = (TargetPoint() - eyes).normalized;
            // First frame after Begin: start aimed straight at the target.
            if (beamDir == Vector3.zero) beamDir = toT;

            Body.Lean = Phase == GalactusPhase.Recover ? 8f * (1f - u) : 8f;
            Body.SetEmission(new Color(0.65f, 0.3f, 1f) * (Phase == GalactusPhase.Strike ? 0.55f : 0.4f * u));

            if (Phase == GalactusPhase.Windup)
            {
                // Warning line turns slowly toward the current target.
                beamDir = Vector3.RotateTowards(beamDir, toT, 25f * Mathf.Deg2Rad * Time.deltaTime, 0f);
                // Acquire may return null, so every later use checks the line for null.
                if (warn == null) warn = GalactusFx.Acquire(new Color(1f, 0.25f, 0.35f, 0.55f), 0.006f * S, 2);
                if (warn != null)
                {
                    Vector3 end = BeamEnd(eyes, beamDir);
                    GalactusFx.Segment(warn, eyes, end);
                    float pulse = 0.35f + 0.35f * Mathf.Sin(Time.time * 18f);
                    warn.Line.startColor = warn.Line.endColor = new Color(1f, 0.25f, 0.35f, pulse);
                    warn.Line.widthMultiplier = 0.004f * S * (1f + u);
                }
                if (UnityEngine.Random.value < 0.3f)
                    MarvelVfx.Wisps(eyes, new Color(0.75f, 0.55f, 1f, 0.9f), 2, 0.02f * S, 0.5f);
                return;
            }
            if (Phase == GalactusPhase.Strike)
            {
                // The warning line is dropped as soon as firing starts.
                if (warn != null) { GalactusFx.Release(warn); warn = null; }
                // Slight tracking while firing (capped sweep rate).
                beamDir = Vector3.RotateTowards(beamDir, toT, (wrath ? 14f : 9f) * Mathf.Deg2Rad * Time.deltaTime, 0f);
                if (beam == null) beam = GalactusFx.Acquire(new Color(0.85f, 0.6f, 1f, 0.95f), 0.035f * S, 2);
                Vector3 end = BeamEnd(eyes, beamDir);
                if (beam != null)
                {
                    GalactusFx.Segment(beam, eyes, end);
                    beam.Line.widthMultiplier = 0.03f * S * (0.85f + 0.15f * Mathf.Sin(Time.time * 40f));
                }
                if (UnityEngine.Random.value < 0.5f)
                    MarvelVfx.Wisps(end, new Color(0.9f, 0.7f, 1f, 0.9f), 2, 0.03f * S, 0.6f);
                return;
            }
            // Recover: line fades out.
            ReleaseLines();
        }

        // Beam end: static world first, else range cap.
        private Vector3 BeamEnd(Vector3 eyes, Vector3 dir)
        {
            // Range cap of 3.6 model units.
            float range = 3.6f * S;
            RaycastHit[] sorted;
            int n = World.SortedRay(eyes, dir, range, out sorted);
            for (int i = 0; i < n; i++)
            {
                Collider c = sorted[i].collider;
                if (c == null || Body.IsOwn(c)) continue;
                UnitRef u = World.Get(c);
                // Only a hit with no unit behind it ends the beam. Allied units also fall through
                // to the next hit, and own colliders are skipped.
                if (u != null && u.Team != Self.Team) continue;    // units in line pass through
                if (u == null) return sorted[i].point;             // static obstruction ends the beam
            }
            return eyes + dir * range;
        }

        /// <summary>
        /// Each physics step adds dps × dt for every enemy in a 0.022-radius capsule along the
        /// beam, and 60% of that for units found only near the tip. Every 0.25 s the totals are
        /// paid out in one Damage call per unit. For example, dps 400 with 0.02 s steps adds 8 per
        /// step, about 100 per payout.
        /// </summary>
        private void BeamContacts(float dt)
        {
            Vector3 eyes = Body.Eyes;
            Vector3 end = BeamEnd(eyes, beamDir);
            float r = 0.022f * S;
            int n = Physics.OverlapCapsuleNonAlloc(eyes, end, r, overlap, ~0, QueryTriggerInteraction.Ignore);
            // The overlap buffer holds 128. Colliders beyond that in this step are not charged.
            if (n >= overlap.Length)
                Launcher.WarnOnce("gal_beam_overflow", "Galactus beam overlap buffer full; extra colliders this tick are skipped (damage still reaches the first "
                    + overlap.Length + ").");
            float dps = GalactusRules.BaseDamage(GalactusMove.CosmicBeam) * DamageScale;
            HashSet<int> seen = tickSeen;
            seen.Clear();
            for (int i = 0; i < n; i++)
            {
                UnitRef u = World.Get(overlap[i]);
                if (u == null || u == Self || !u.Alive || u.Team == Self.Team || !seen.Add(u.Id)) continue;
                float acc;
                beamAccum.TryGetValue(u.Id, out acc);
                beamAccum[u.Id] = acc + dps * dt;
            }
            // Capsule endpoints catch the far tip, which barely overlaps on a short thick line.
            foreach (UnitRef u in Overlap(end, 0.05f * S))
            {
                if (!seen.Add(u.Id)) continue;
                float acc;
                beamAccum.TryGetValue(u.Id, out acc);
                beamAccum[u.Id] = acc + dps * 0.6f * dt;
            }
            if (Time.time >= beamFlush)
            {
                beamFlush = Time.time + 0.25f;
                // Iterates a copy of the keys so values can be zeroed during the loop. Zeroed ids
                // stay in the map and are skipped until charged again.
                foreach (int id in new List<int>(beamAccum.Keys))
                {
                    float dmg = beamAccum[id];
                    if (dmg <= 0f) continue;
                    UnitRef u = FindUnit(id);
                    beamAccum[id] = 0f;
                    if (u == null || !u.Alive) continue;
                    // Direct unit damage, so beam hits cause no knockback or balance suspension,
                    // unlike Damage.
                    u.Damage(dmg, beamDir, Self);
                    BeamHits++;
                    Hits++;
                }
            }
        }

        /// <summary>
        /// Linear search over all world units; returns null when the id is no longer present.
        /// </summary>
        private static UnitRef FindUnit(int id)
        {
            foreach (UnitRef u in World.Units)
            {
                if (u.Id == id) return u;
            }
            return null;
        }

        // ---- Grab and throw -----------------------------------------------------------------------

        private void StepGrab(float u)
        {
            // The grab has three stages: reach until the right hand touches the victim, carry for
            // the grip's hold time, then a cock-and-swing throw. After release the pose eases out
            // and the move finishes 1.1 s after the throw.
            bool hand = false;   // right
            Vector3 fwd = Body.Forward, rt = Body.Right, up = Vector3.up;

            if (grip == null && !thrown)
            {
                // Reach: right hand toward the victim; grip locks on first contact.
                if (target == null || !target.Alive || !Grabbable(target)
                    || (Phase != GalactusPhase.Windup && Time.time - moveStart > windup + 0.6f))
                {
                    // Cancels if the victim is gone or no longer grabbable, or if it is not
                    // reached within 0.6 s after windup ends.
                    Cancel("grab missed");
                    return;
                }
                Vector3 p = TargetPoint();
                // Reach progress uses the windup length even after windup ends; the clamp holds it
                // at 1.
                float q = Smooth(Mathf.Clamp01((Time.time - moveStart) / windup));
                SetHand(hand, Vector3.Lerp(Body.HandPoint(hand), p, q), 1f);
                Body.Crouch = q;
                Body.Lean = 85f * q;
                Body.Twist = 8f * q;
                // Contact means within 0.12 model units plus half the victim's width.
                if (Vector3.Distance(Body.HandPoint(hand), p) < 0.12f * S + BodySize.Of(target).x * 0.5f)
                {
                    // Create may return null; reaching then continues next frame until the
                    // deadline.
                    grip = GalactusGrip.Create(Self, target, Body.HandPoint(hand));
                    if (grip != null)
                        Diag.Log("gal_grab", "GALACTUS grabbed unit=" + target.Id
                            + " mass=" + HulkCombat.Mass(target).ToString("F0")
                            + " hold=" + grip.HoldSeconds.ToString("F1") + "s", 0f);
                }
                return;
            }
            if (grip != null)
            {
                float t = Time.time - grip.Start;
                Vector3 carry = Body.Position + fwd * 0.32f * S + up * 1.05f * S;
                // Hard stop 1.2 s after the hold ends if the throw never released. A broken grip
                // cancels at once.
                if (!grip.Valid || t > grip.HoldSeconds + 1.2f) { Cancel(grip.Valid ? "hold limit" : "grip broken"); return; }
                if (t < grip.HoldSeconds)
                {
                    // Carry pose: lift the victim up to chest level.
                    float q = Smooth(Mathf.Clamp01(t / 0.9f));
                    SetHand(hand, Vector3.Lerp(grip.Victim.Position, carry, q), 1f);
                    Body.Crouch = 1f - q;
                    Body.Lean = 85f * (1f - q);
                    Body.LookTarget = carry;
                    return;
                }
                // Throw: cock back, sweep forward, release at the timed frame.
                float tt = t - grip.HoldSeconds;
                Vector3 cock = Shoulder(hand) - fwd * 0.28f * S + up * 0.25f * S + rt * 0.15f * S;
                Vector3 rel = Shoulder(hand) + fwd * 0.55f * S + up * 0.05f * S;
                // Cock back over 0.45 s, then swing over 0.35 s. Release happens at 60% of the
                // swing, 0.66 s into the throw stage.
                if (tt < 0.45f)
                {
                    SetHand(hand, Vector3.Lerp(carry, cock, Smooth(tt / 0.45f)), 1f);
                    Body.Twist = 30f * Smooth(tt / 0.45f);
                }
                else
                {
                    float q = Mathf.Clamp01((tt - 0.45f) / 0.35f);
                    SetHand(hand, Vector3.Lerp(cock, rel, q), 1f);
                    Body.Twist = Mathf.Lerp(30f, -28f, q);
                    Body.Lean = Mathf.Lerp(0f, 12f, q);
                    if (q >= 0.6f) Throw();
                }
                return;
            }
            // Thrown and released: recover the pose normally.
            Body.RightWeight = Mathf.MoveTowards(Body.RightWeight, 0f, Time.deltaTime * 1.5f);
            // Post-throw ease-out: right-hand weight at 1.5 per second, twist at 40°/s and lean at
            // 15°/s toward zero.
            Body.Twist = Mathf.MoveTowards(Body.Twist, 0f, Time.deltaTime * 40f);
            Body.Lean = Mathf.MoveTowards(Body.Lean, 0f, Time.deltaTime * 15f);
            // Ends GrabThrow 1.1 s after release, unless StepMove's phase end or timeout comes
            // first.
            if (Time.time - throwTime > 1.1f) Finish();
        }

        /// <summary>
        /// Release time; it times the 1.1 s pose recovery.
        /// </summary>
        private float throwTime;

        /// <summary>
        /// Releases the grip with the throw flag and picks a landing point. It deals throw damage,
        /// then launches the victim if it survives; otherwise the collision lease is released.
        /// </summary>
        private void Throw()
        {
            if (grip == null) return;
            UnitRef v = grip.Victim;
            // Releasing the grip hands back a collision lease for the thrown unit.
            HulkCollisionLease lease = grip.Release(true);
            grip = null;
            thrown = true;
            throwTime = Time.time;
            Throws++;

            // Aim: another target far enough away to be a distant landing, else straight ahead.
            UnitRef far = null;
            float bestD = float.MaxValue;
            // Prefers the nearest enemy within 4 model units that is farther than 1.3 reach,
            // excluding the victim. Without one, it aims 2.5 reach straight ahead.
            foreach (UnitRef u in World.Enemies(Self, Body.Position, 4f * S))
            {
                if (u == v) continue;
                float d = UnitRef.Flat(u.Position - Body.Position).magnitude;
                if (d > Body.Reach * 1.3f && d < bestD) { bestD = d; far = u; }
            }
            throwAim = far != null ? far.Position : Body.Position + Body.Forward * Body.Reach * 2.5f;

            // Depart with ordinary throw physics (mass-scaled speed, clamped to a normal range).
            if (v.Alive)
            {
                float m = Mathf.Max(1f, HulkCombat.Mass(v));
                // Speed is 34·√(80/m), clamped to 9..34. A mass of 80 or less flies at 34, 320 at
                // 17, and anything above about 1140 at 9.
                float speed = Mathf.Clamp(34f * Mathf.Sqrt(80f / m), 9f, 34f);
                Vector3 vel = HulkCombat.Ballistic(v.Position, throwAim, speed, 14f);
                // Damage lands before launch, so a throw that kills skips the launch and frees the
                // lease.
                v.Damage(GalactusRules.BaseDamage(GalactusMove.GrabThrow) * DamageScale, vel.normalized, Self);
                Hits++;
                if (v.Alive) HulkThrownUnit.Launch(v, Self, vel, lease, false);
                else if (lease != null) lease.Release();
            }
            else if (lease != null)
            {
                lease.Release();
            }
            HeroAudio.Play(HeroSound.Growl, Body.Eyes, 0.8f, 0.5f);
        }

        /// <summary>
        /// Each physics step the grip follows the right hand point, with 0.9 model units passed to
        /// Follow.
        /// </summary>
        private void StepGrip()
        {
            if (grip == null) return;
            grip.Follow(Body.HandPoint(false), 0.9f * S);
        }

        // ---- Absorb -------------------------------------------------------------------------------

        private void PickAbsorbVictims()
        {
            // Releases any earlier lifts and collects absorbable enemies within 1.4 reach. Up to 4
            // are lifted, lowest health first; if none can be created, the move is canceled.
            foreach (GalactusLift l in lifts) l.Release();
            lifts.Clear();
            var cand = new List<UnitRef>();
            foreach (UnitRef u in World.Enemies(Self, Body.Position, Body.Reach * 1.4f))
            {
                if (Absorbable(u)) cand.Add(u);
            }
            cand.Sort(delegate (UnitRef a, UnitRef b) { return a.Health.CompareTo(b.Health); });
            for (int i = 0; i < cand.Count && lifts.Count < 4; i++)
            {
                GalactusLift l = GalactusLift.Create(Self, cand[i]);
                if (l != null) lifts.Add(l);
            }
            if (lifts.Count == 0) Cancel("nothing to absorb");
        }

        private void StepAbsorb(float u)
        {
            Vector3 fwd = Body.Forward, rt = Body.Right;
            Vector3 eyes = Body.Eyes;
            // This local shadows the target field. Here it is the gather point in front of the
            // chest, 0.34 forward and 0.62 up.
            Vector3 target = Body.Position + fwd * 0.34f * S + Vector3.up * 0.62f * S;

            // Hands open toward the victims as they lift.
            float q = Phase == GalactusPhase.Windup ? Smooth(u) : Phase == GalactusPhase.Strike ? 1f : 1f - Smooth(u);
            SetHand(true, Shoulder(true) - rt * 0.32f * S + fwd * 0.25f * S + Vector3.up * 0.18f * S, q);
            SetHand(false, Shoulder(false) + rt * 0.32f * S + fwd * 0.25f * S + Vector3.up * 0.18f * S, q);
            Body.Lean = -8f * q;
            Body.SetEmission(new Color(0.4f, 0.6f, 1f) * 0.45f * q);
            Body.LookTarget = target;

            foreach (GalactusLift l in lifts)
            {
                l.HeldRadius = 0.2f * S;
                l.Focus = target + UnityEngine.Random.insideUnitSphere * 0.04f * S;
                // Energy streams to the eyes only during strike and are hidden in the other
                // phases.
                if (Phase == GalactusPhase.Strike) l.Stream(eyes, u);
                else l.HideStream();
            }

            // Resolves on the first recover frame. Each still-held living victim takes its health
            // plus 50 as damage. Each kill heals 5% of max, capped at missing health, and refunds
            // 18 energy. With max 20000 at 19500, the heal is min(1000, 500) = 500.
            if (Phase == GalactusPhase.Recover && !impactDone)
            {
                impactDone = true;
                float max = R.Get<float>(Self.Data, "maxHealth", GalactusConfig.Health);
                int killed = 0;
                foreach (GalactusLift l in lifts)
                {
                    UnitRef v = l.Victim;
                    // Victims that died or slipped out are released without effect.
                    if (v == null || !v.Alive || !l.Held) { l.Release(); continue; }
                    l.Release();
                    // Lethal damage: current health plus 50.
                    v.Damage(v.Health + 50f, Vector3.up, Self);
                    if (!v.Alive)
                    {
                        killed++;
                        Absorbed++;
                        float heal = Mathf.Min(max * 0.05f, max - Self.Health);
                        if (heal > 0f)
                        {
                            // Health is written straight into the unit's data field, not through a
                            // heal call.
                            R.Set(Self.Data, "health", Self.Health + heal);
                            HealedTotal += heal;
                        }
                        Energy = Mathf.Min(GalactusConfig.EnergyMax, Energy + 18f);
                    }
                }
                lifts.Clear();
                MarvelVfx.Wisps(eyes, new Color(0.6f, 0.8f, 1f, 0.9f), MarvelVfx.Scaled(16), 0.05f * S, 1.4f);
                Diag.Log("gal_absorb", "GALACTUS absorbed " + killed + " units, hp="
                    + Self.Health.ToString("F0") + " energy=" + Energy.ToString("F0"), 0f);
            }
        }

        /// <summary>
        /// Runs each physics step, iterating backward so RemoveAt does not skip an entry. A lift
        /// whose Step returns false is released and dropped.
        /// </summary>
        private void StepLifts()
        {
            for (int i = lifts.Count - 1; i >= 0; i--)
            {
                if (!lifts[i].Step())
                {
                    lifts[i].Release();
                    lifts.RemoveAt(i);
                }
            }
        }

        // ---- Cosmic Wrath -------------------------------------------------------------------------

        private void StepWrathCast(float u)
        {
            // q ramps the raised-hands pose in over windup, holds it through strike and ramps it
            // out over recover.
            float q = Phase == GalactusPhase.Windup ? Smooth(u) : Phase == GalactusPhase.Strike ? 1f : 1f - Smooth(u);
            SetHand(true, Shoulder(true) + Vector3.up * 0.45f * S - Body.Right * 0.15f * S, q);
            SetHand(false, Shoulder(false) + Vector3.up * 0.45f * S + Body.Right * 0.15f * S, q);
            Body.Lean = -10f * q;
            Body.SetEmission(new Color(0.75f, 0.35f, 1f) * 0.7f * q);
            // The first strike frame starts rage: 12 s of faster pace, 1.45× damage and periodic
            // arcs.
            if (Phase == GalactusPhase.Strike && !impactDone)
            {
                impactDone = true;
                wrath = true;
                wrathEnd = Time.time + 12f;
                nextArc = Time.time + 0.3f;
                GalactusFx.Ring(Body.Position, 0.6f * S, new Color(0.8f, 0.5f, 1f, 0.9f), 0.015f * S, 1.2f);
                MarvelVfx.Wisps(Body.Eyes, new Color(0.85f, 0.6f, 1f, 0.9f), MarvelVfx.Scaled(24), 0.08f * S, 2f);
                Launcher.LogInfo("GALACTUS Cosmic Wrath unit=" + Self.Id + " for " + 12f + " s");
            }
        }

        private void StepWrath()
        {
            // Runs before the move step each frame; ending rage also clears the glow.
            if (!wrath) return;
            if (Time.time >= wrathEnd)
            {
                wrath = false;
                Body.SetEmission(Color.black);
                Diag.Log("gal_wrath_end", "GALACTUS Cosmic Wrath ended", 0f);
                return;
            }
            // Visible aura during wrath without clobbering cast flashes in progress.
            if (Move == GalactusMove.None || Move == GalactusMove.CosmicFist
                || Move == GalactusMove.Stomp || Move == GalactusMove.Sweep)
                Body.SetEmission(new Color(0.7f, 0.35f, 1f) * (0.35f + 0.12f * Mathf.Sin(Time.time * 6f)));

            // Picks the arc victim by reservoir sampling over enemies within 1.8 reach. The k-th
            // unit replaces the pick with chance 1/k, so each has an equal chance without building
            // a list.
            if (Time.time >= nextArc)
            {
                nextArc = Time.time + 0.7f;
                UnitRef v = null;
                int found = 0;
                foreach (UnitRef u in World.Enemies(Self, Body.Position, Body.Reach * 1.8f))
                {
                    found++;
                    if (UnityEngine.Random.Range(0, found) == 0) v = u;
                }
                if (v != null)
                {
                    // The arc starts from a random hand half the time, otherwise from the eyes.
                    Vector3 from = UnityEngine.Random.value < 0.5f ? Body.HandPoint(UnityEngine.Random.value < 0.5f) : Body.Eyes;
                    Vector3 to = v.Torso != null ? v.Torso.position : v.Position;
                    if (World.ClearPath(Self, from, to, v, true))
                    {
                        GalactusFx.Arc(from, to, new Color(0.8f, 0.6f, 1f, 1f), 0.008f * S, 0.25f);
                        // Arc damage uses only the config scale, without the 1.45 rage multiplier,
                        // and needs a clear path.
                        v.Damage(140f * GalactusConfig.DamageScale, (to - from).normalized, Self);
                        Arcs++;
                        Hits++;
                    }
                }
            }
        }

        // ---- contact damage and launch ------------------------------------------------------------

        private void Contacts()
        {
            // Runs only during strike. Fist and Sweep sweep the casting hand, the beam charges its
            // contacts, and the other moves add nothing here.
            switch (Move)
            {
                case GalactusMove.CosmicFist:
                    Swept(Body.HandPoint(sideLeft), 0.13f * S, GalactusMove.CosmicFist, true);
                    break;
                case GalactusMove.Sweep:
                    Swept(Body.HandPoint(sideLeft), 0.16f * S, GalactusMove.Sweep, false);
                    break;
                case GalactusMove.CosmicBeam:
                    BeamContacts(Time.fixedDeltaTime);
                    break;
                case GalactusMove.Stomp:
                    break;   // Stomp contact is the one-shot impact
            }
        }

        // Hand-arc contact: sphere sweep between the previous and current hand point (so one frame of
        // fast motion still tests the whole segment), then a sphere at the current point for
        // stationary overlaps. Hits are processed after the sweep and only when the hand moves fast
        // enough.
        private void Swept(Vector3 point, float radius, GalactusMove m, bool heavy)
        {
            // The first call after Begin starts a zero-length segment at the current point.
            if (!prevValid) { prevPoint = point; prevValid = true; }
            Vector3 delta = point - prevPoint;
            float len = delta.magnitude;
            Vector3 dir = len > 0.0001f ? delta / len : Body.Forward;
            // Hand speed in units per second over this physics step.
            float speed = len / Time.fixedDeltaTime;

            found.Clear();
            int n = Physics.SphereCastNonAlloc(prevPoint, radius, dir, sweep, Mathf.Max(0.001f, len), ~0,
                QueryTriggerInteraction.Ignore);
            // A full buffer may have dropped hits, so the cast is repeated with the allocating
            // version and the larger array is kept.
            if (n >= sweep.Length)
            {
                sweep = Physics.SphereCastAll(prevPoint, radius, dir, Mathf.Max(0.001f, len), ~0, QueryTriggerInteraction.Ignore);
                n = sweep.Length;
            }
            for (int i = 0; i < n; i++) Collect(sweep[i].collider);
            n = Physics.OverlapSphereNonAlloc(point, radius, overlap, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < Mathf.Min(n, overlap.Length); i++) Collect(overlap[i]);
            prevPoint = point;

            // Below 0.05 model units per second nothing is damaged. Hits already collected are
            // simply discarded, and prevPoint has already advanced.
            if (speed < 0.5f * S * 0.1f) return;
            foreach (UnitRef u in found)
            {
                if (!struck.Add(u.Id)) continue;
                Vector3 away = dir;
                // Raises the vertical component to at least 0.25 before normalising, so every hit
                // lifts its target a little.
                away.y = Mathf.Max(away.y, 0.25f);
                Damage(u, GalactusRules.BaseDamage(m), away.normalized, heavy ? 16f : 11f, heavy ? 7f : 5f);
                if (heavy && Body.HandPoint(sideLeft).y < Body.Position.y + 0.15f * S)
                    GalactusFx.Ring(point, 0.12f * S, new Color(1f, 0.9f, 0.8f, 0.8f), 0.01f * S, 0.5f);
            }
        }

        /// <summary>
        /// Adds each live enemy unit once, ignoring own-body colliders, allies and dead units.
        /// </summary>
        private void Collect(Collider c)
        {
            if (c == null || Body.IsOwn(c)) return;
            UnitRef u = World.Get(c);
            if (u == null || u == Self || !u.Alive || u.Team == Self.Team || found.Contains(u)) return;
            found.Add(u);
        }

        /// <summary>
        /// Returns each live enemy unit once. When the 128-slot buffer fills, it falls back to the
        /// allocating OverlapSphere.
        /// </summary>
        private List<UnitRef> Overlap(Vector3 center, float radius)
        {
            var result = new List<UnitRef>();
            int n = Physics.OverlapSphereNonAlloc(center, radius, overlap, ~0, QueryTriggerInteraction.Ignore);
            if (n >= overlap.Length)
            {
                foreach (Collider c in Physics.OverlapSphere(center, radius, ~0, QueryTriggerInteraction.Ignore))
                {
                    UnitRef u = World.Get(c);
                    if (u != null && u != Self && u.Alive && u.Team != Self.Team && !result.Contains(u)) result.Add(u);
                }
                return result;
            }
            for (int i = 0; i < n; i++)
            {
                if (Body.IsOwn(overlap[i])) continue;
                UnitRef u = World.Get(overlap[i]);
                if (u != null && u != Self && u.Alive && u.Team != Self.Team && !result.Contains(u)) result.Add(u);
            }
            return result;
        }

        /// <summary>
        /// Applies scaled damage and counts a hit. Survivors that are not colossal get a
        /// mass-scaled push, balance suspension through SuspendBalance(0.9) and fragment effects.
        /// </summary>
        private void Damage(UnitRef u, float baseDamage, Vector3 dir, float knock, float up)
        {
            if (u == null || !u.Alive) return;
            u.Damage(baseDamage * DamageScale, dir, Self);
            Hits++;
            if (!u.Alive) return;
            if (u.Colossal) return;
            float mass = HulkCombat.Mass(u) / 80f;
            // Push factor is 1/√(mass/80), clamped to 0.15..1.6: mass 80 gives 1, 320 gives 0.5,
            // and about 31 or lighter gives 1.6.
            float f = Mathf.Clamp(1f / Mathf.Sqrt(Mathf.Max(0.25f, mass)), 0.15f, 1.6f);
            u.AddVelocity(dir * knock * f + Vector3.up * up * f, 22f);
            WebStatus.For(u).SuspendBalance(0.9f);
            MarvelVfx.Fragments(u.Torso != null ? u.Torso.position : u.Position, dir,
                new Color[] { new Color(0.8f, 0.6f, 1f), new Color(0.4f, 0.3f, 0.6f) }, 4, 0.08f * u.Scale);
        }

        // ---- death --------------------------------------------------------------------------------

        private void Death()
        {
            // First call cancels the move, ends rage and dims the glow. It starts a fall away from
            // the nearest enemy within 4 model units, or backward if none is near. Later calls
            // step the fall until it lands.
            if (!dead)
            {
                dead = true;
                Cancel("died");
                wrath = false;
                Body.SetEmission(new Color(0.12f, 0.06f, 0.2f));
                Vector3 dir = -Body.Forward;
                UnitRef near = NearestEnemy(4f * S);
                if (near != null) dir = UnitRef.Flat(Body.Position - near.Position);
                Body.BeginFall(dir);
                Launcher.LogInfo("GALACTUS falls unit=" + Self.Id + " direction="
                    + dir.normalized + " (controlled topple " + 3.4f + " s)");
            }
            // Impact is handled once, on the step where StepFall reports landing.
            if (!impacted && Body.StepFall())
            {
                impacted = true;
                FallImpact = true;
                Body.SetEmission(Color.black);
                Vector3 p = Body.Position;
                Vector3 tip = Body.Position + Body.FallDirection * Body.Height * 0.95f;
                int hits = 0;
                // Damage is distributed along the fall path.
                float sweepR = 0.14f * S;
                // Seven sample spheres from base to tip at 0.95 body height. Each unit is hit once
                // for 1500 scaled damage and pushed away from its sample point unless colossal or
                // dead.
                for (int i = 0; i <= 6; i++)
                {
                    Vector3 s = Vector3.Lerp(p, tip, i / 6f);
                    foreach (UnitRef u in Overlap(s, sweepR))
                    {
                        if (!struck.Add(u.Id)) continue;
                        Vector3 dir = UnitRef.Flat(u.Position - s);
                        if (dir.sqrMagnitude < 0.01f) dir = Body.FallDirection;
                        u.Damage(1500f * GalactusConfig.DamageScale, dir.normalized, Self);
                        if (u.Alive && !u.Colossal) u.AddVelocity(dir.normalized * 6f + Vector3.up * 5f, 14f);
                        hits++;
                    }
                    // Dust at every second sample: 0, 2, 4 and 6.
                    if (i % 2 == 0) NativeTabsVfx.Spawn(NativeAssetKind.Dust, s, 4f, 2.5f);
                }
                GalactusFx.Ring(tip, 0.35f * S, new Color(0.9f, 0.8f, 1f, 0.8f), 0.014f * S, 1.3f);
                HulkAudio.Play(HulkSound.Smash, tip, 1f);
                Launcher.LogInfo("GALACTUS_DOWN unit=" + Self.Id + ": fall impact hit " + hits
                    + " units; corpse is inert (no colliders, no AI).");
                // Cleared so the hit memory does not carry over.
                struck.Clear();
            }
        }

        // ---- cleanup ------------------------------------------------------------------------------

        private void Cleanup()
        {
            // Runs once. It also cancels any move and ends rage, and cleaned makes Update and
            // FixedUpdate inert from then on.
            if (cleaned) return;
            cleaned = true;
            Cancel("removed");
            wrath = false;
        }

        void OnDisable()
        {
            // Drops the active move but leaves cleaned false, so re-enabling lets the controller
            // resume.
            if (!cleaned) Cancel("disabled");
        }

        void OnDestroy()
        {
            // Destruction tears down through the same one-time path as a lost unit.
            Cleanup();
        }
    }
}
