/*
 * Runs one unit's fight each frame. Update reads health, berserk state and threats, and picks an
 * action: an evade hop, a counter, a finisher, a pounce, a giant hunt, a lunge or a three-step
 * claw combo. FixedUpdate turns that action into poses, drives and jumps through AgileMotor.
 * During each blow's hit window, Strike sweeps the claw tips and Contact applies damage and
 * knockback, at most once per enemy per blow. Regenerate writes healing straight into the unit's
 * health data. TryLatch can pin the unit to a much larger enemy with a ConfigurableJoint for a
 * short burst of strikes. Initialize must run first, and Die and OnDestroy tear everything down
 * once, guarded by cleaned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace MarvelPrototype
{
    /// <summary>Physical controller: claw cadence, berserk, regeneration, counters and giant latching.</summary>
    [DefaultExecutionOrder(24)]
    public sealed class WolverineController : MonoBehaviour
    {
        /// <summary>
        /// Choose refreshes Target on every decision tick, and a counter may replace it with the
        /// unit that caused the evade.
        /// </summary>
        internal UnitRef Self, Target;
        internal AgileMotor Motor;
        internal WolverineVisual Visual;
        internal WolverineBody Body;
        /// <summary>
        /// control and status are per-unit helpers fetched once in Initialize; Acquire and Unlock
        /// use them to take and give back the ability lock and the physics-override count.
        /// </summary>
        SpiderAbilityControl control;
        WebStatus status;
        /// <summary>
        /// locked and overridden record what Acquire actually took, so Unlock returns only that.
        /// cleaned makes Die and OnDestroy tear down only once, and it stops every later Update and
        /// FixedUpdate.
        /// </summary>
        bool locked, overridden, initialized, cleaned;

        // FSM
        internal bool Berserk { get { return berserk; } }
        /// <summary>
        /// Update sets this from the health fraction through WolverineRules.Berserk. It speeds up
        /// attacks and decisions and adds 10% damage in Contact.
        /// </summary>
        bool berserk;
        internal WolverineMove Move;
        internal bool Acting;
        /// <summary>
        /// actStart is the time Strike measures blow progress from; Update ends the action once
        /// Time.time reaches actEnd.
        /// </summary>
        float actStart, actEnd;
        /// <summary>
        /// lastStrike is the index of the current blow within the move. -1 makes the first Strike
        /// call count as a new blow and reset the per-blow state.
        /// </summary>
        int lastStrike = -1;
        /// <summary>
        /// When false, the next Sweep has no earlier tip samples for this blow, so it runs only
        /// overlap tests and skips the swept casts.
        /// </summary>
        bool tipsValid;
        /// <summary>
        /// Holds the ids of units already damaged by the current blow. It is cleared at every new
        /// blow, latch strike and FinishAction.
        /// </summary>
        readonly HashSet<int> struck = new HashSet<int>();
        /// <summary>
        /// Maps each move to the time it becomes usable again. A move with no entry counts as
        /// ready.
        /// </summary>
        readonly Dictionary<WolverineMove, float> ready = new Dictionary<WolverineMove, float>();
        float think, staggerUntil;
        /// <summary>
        /// lastDamage starts at -100 so the no-damage timer in Regenerate begins as if the unit had
        /// gone unhurt for a long time.
        /// </summary>
        float lastHp, lastDamage = -100f, maxHp;
        float nextRoar, healCarry;
        /// <summary>
        /// combo picks the next step of the three-move melee cycle. finisherTurn is passed to
        /// WolverineRules.Finisher and rises with each finisher started.
        /// </summary>
        int combo, finisherTurn;
        // counter
        int evades;
        bool evadeHit;
        /// <summary>
        /// evadeFrom is the unit or projectile owner that set off the current evade; evadeHeavy is
        /// its heavy flag, later passed to WolverineRules.Counter.
        /// </summary>
        UnitRef evadeFrom;
        bool evadeHeavy;
        /// <summary>
        /// -1 means no evade is in flight; a positive value is when the current evade hop ends and
        /// is judged.
        /// </summary>
        float evadeEnd = -1f;
        internal string LastFinisher = "";
        // direction and airborne state
        Vector3 facing;
        Vector3 travel;
        /// <summary>
        /// Jumps set airborne; FixedUpdate clears it on landing. launched is the time of the last
        /// jump, used for the landing and latch delays.
        /// </summary>
        bool airborne;
        float launched;
        // giant/latch
        ConfigurableJoint latch;
        UnitRef latched;
        HulkCollisionLease latchLease;
        float latchEnd, nextLatchStrike;
        // measurements
        internal int Hits, Counters, Finishers, Latches, EvadesDone;
        internal float Healed;
        /// <summary>
        /// One slot per claw tip, two hands times three claws, indexed as h * 3 + i in Sweep.
        /// </summary>
        readonly Vector3[] previousTip = new Vector3[6];

        /// <summary>
        /// These static rates are shared by every controller and passed to
        /// WolverineRules.RegenPerSecond as the combat, calm and berserk settings.
        /// </summary>
        internal static float CfgCombat = 0.03f, CfgCalm = 0.06f, CfgBerserk = 0.05f;
        string healMode = "";
        bool healing;
        /// <summary>
        /// healing marks an open heal phase for logging. healStartHp and healLogHp are the health
        /// values at its start and at the last 2-second log line.
        /// </summary>
        float healStartHp, healLogHp, nextHealLog;

        internal Vector3 Facing
        {
            // A facing shorter than 0.1 (squared length 0.01) counts as unset, so the unit's own
            // forward is used, or world forward when Self is null.
            get { return facing.sqrMagnitude > 0.01f ? facing : (Self != null ? Self.Forward : Vector3.forward); }
        }

        bool Disabled
        {
            get
            {
                // The unit counts as disabled while a web status holds or shocks it, during a
                // stagger, or while its main rigidbody is kinematic; both update loops then end
                // the current action.
                return (status && (status.Held || status.Shock)) || Time.time < staggerUntil ||
                       (Self.Main && Self.Main.isKinematic);
            }
        }

        /// <summary>
        /// Must run before anything else, because both update loops return until initialized is set
        /// at the end. Max health defaults to 2300 when the data lacks it, and health defaults to
        /// max health.
        /// </summary>
        internal void Initialize(UnitRef u, WolverineVisual v, WolverineBody body)
        {
            Self = u; Visual = v; Body = body;
            // Speed, vertical speed and reach limits for the physical motor that carries out every
            // pose and jump.
            Motor = new AgileMotor(u) { MaxSpeed = 11.5f, MaxUp = 8f, Reach = 0.78f };
            facing = u.Forward;
            control = SpiderAbilityControl.For(u);
            status = WebStatus.For(u);
            maxHp = R.Get<float>(u.Data, "maxHealth", 2300f);
            lastHp = R.Get<float>(u.Data, "health", maxHp);
            // Registers OnDamaged so hits reported through MarvelHooks reach this controller until
            // Die or OnDestroy calls Forget.
            MarvelHooks.Observe(u, OnDamaged);
            initialized = true;
        }

        /// <summary>
        /// Safe to call every frame: the flags make the lock and the override increment happen once
        /// each. Motor.Begin still runs on every call.
        /// </summary>
        void Acquire()
        {
            if (!locked) { control.Acquire(true); locked = true; }
            if (!overridden) { status.PhysicsOverrides++; overridden = true; }
            Motor.Begin();
        }

        void Unlock()
        {
            if (locked && control) control.Release(true);
            locked = false;
            // The override count is clamped at zero so a release never drives it negative.
            if (overridden && status) status.PhysicsOverrides = Math.Max(0, status.PhysicsOverrides - 1);
            overridden = false;
        }

        float Hp
        {
            // Reads live health from the unit's data, falling back to the last recorded value when
            // the key is missing.
            get { return R.Get<float>(Self.Data, "health", lastHp); }
        }

        void OnDamaged(MarvelHit hit)
        {
            // Ignores hits after cleanup and hits with zero or negative damage, so only real
            // damage resets the regeneration timer.
            if (cleaned || hit.Damage <= 0) return;
            lastDamage = Time.time;
            // Any damage during the evade window means the hop did not avoid the blow, and the
            // pending counter is withdrawn.
            if (Time.time < evadeEnd) evadeHit = true;
            // Max health only ever grows here; the health fraction passed to Body divides by at
            // least 1.
            maxHp = Mathf.Max(maxHp, R.Get<float>(Self.Data, "maxHealth", maxHp));
            float after = Hp / Mathf.Max(1f, maxHp);
            if (Body) Body.Damaged(hit, after);
            // Only heavy and focused blows upset the combat; small native impacts must not
            // continuously freeze a dense enemy group.
            if (hit.Damage >= 260f && !airborne)
            {
                // A grounded unit that is not latched to a living enemy loses 0.22 s of decisions.
                // For example, a 300-damage blow on the ground sets a stagger, while a 250-damage
                // blow does not.
                if (latched == null || !latched.Alive) staggerUntil = Time.time + 0.22f;
            }
        }

        void Update()
        {
            if (!initialized || cleaned) return;
            try
            {
                // A missing or dead unit takes the single teardown path in Die.
                if (Self == null || !Self.Unit || !Self.Alive) { Die(); return; }
                if (!World.InBattle)
                {
                    // Leaving battle closes the heal log, ends the action, gives back the lock and
                    // retracts the claws, but does not tear down the controller.
                    StopHealing("battle ended");
                    FinishAction(); Unlock(); Visual.Claws(false);
                    return;
                }
                // Regeneration runs before the Active check, so health still recovers while the
                // unit is inactive.
                Regenerate();
                if (!Self.Active) { FinishAction(); Unlock(); Visual.Claws(false); return; }
                Acquire();

                // The health fraction is divided by at least 1. Roar plays only on the transition
                // into berserk, not on every berserk frame.
                bool enraged = WolverineRules.Berserk(Hp / Mathf.Max(1f, maxHp));
                if (enraged && !berserk)
                {
                    berserk = true; Roar();
                    Launcher.LogInfo("WOLVERINE_BERSERK unit=" + Self.Id + ", hp=" + Hp);
                }
                else if (!enraged && berserk) berserk = false;

                // A disabled unit keeps regenerating and tracking berserk but makes no decisions.
                if (Disabled) { FinishAction(); return; }
                if (Acting && Time.time >= actEnd) FinishAction();
                if (Time.time < think) return;
                // Decisions are throttled to every 45 ms in berserk and every 65 ms otherwise,
                // about 22 or 15 per second.
                think = Time.time + (berserk ? 0.045f : 0.065f);

                Target = Choose();
                // The claws stay out only while a target is within 22 units scaled by body size.
                Visual.Claws(Target != null && Vector3.Distance(Target.Position, Self.Position) < 22f * Self.Scale);
                if (Target == null) return;
                Vector3 d = UnitRef.Flat(Target.Position - Self.Position);
                // Facing is updated only when the flat distance exceeds 0.1, so standing on top of
                // the target keeps the old direction.
                if (d.sqrMagnitude > 0.01f) facing = d.normalized;

                // A body check reveals whether the opening was real. A false step grants
                // immediate initiative; a hit remains guard and gives nothing away.
                if (evadeEnd > 0f && Time.time >= evadeEnd)
                {
                    // The counter fires only if no damage arrived during the hop, the source is
                    // alive and within 5.5 scaled units, and no action is running. The number of
                    // enemies within 4 scaled units shapes which counter WolverineRules picks.
                    bool punished = !evadeHit;
                    evadeEnd = -1f;
                    if (punished && evadeFrom != null && evadeFrom.Alive &&
                        Vector3.Distance(evadeFrom.Position, Self.Position) < 5.5f * Self.Scale && !Acting)
                    {
                        Target = evadeFrom;
                        Begin(WolverineRules.Counter(evadeHeavy,
                            World.Enemies(Self, Self.Position, 4 * Self.Scale).Count()));
                        Counters++;
                        return;
                    }
                }
                // No new choice is made while an action runs or an evade hop is still in the air.
                if (Acting || evadeEnd > 0f) return;

                // A clean evasion is preferable to myopic self-defence when a charge is coming.
                Vector3 incoming; bool heavy; UnitRef source;
                // Evading needs the shared counter cooldown to be ready. In berserk, only heavy
                // threats cause an evade; light ones are fought through.
                if (Threat(out incoming, out heavy, out source) &&
                    Available(WolverineMove.CounterQuick) && (!berserk || heavy))
                { Evade(incoming, heavy, source); return; }

                // dist is measured in the unit's own body-scale units; ratio compares the target's
                // size with the unit's and drives latch and reach choices.
                float dist = d.magnitude / Self.Scale, ratio = BodySize.Ratio(Target, Self);
                float targetMax = R.Get<float>(Target.Data, "maxHealth", Target.Health);
                // A finisher needs WolverineRules to accept the target's health, plus a distance
                // under 13 for a latchable giant or under 4.5 otherwise.
                bool finish = WolverineRules.FinisherEligible(Target.Health, targetMax, Target.Alive) &&
                              dist < (WolverineRules.Latch(ratio) ? 13f : 4.5f);
                if (finish)
                {
                    // A breached target prioritises the decisive takedown over an opening flourish.
                    WolverineMove f = WolverineRules.Finisher(ratio,
                        Target.Position.y - Self.Position.y > 1.4f * Self.Scale, finisherTurn);
                    if (Available(f))
                    {
                        // finisherTurn advances only when a finisher actually starts; if the
                        // chosen finisher is cooling down, the normal move checks below run
                        // instead.
                        finisherTurn++;
                        Begin(f); Finishers++; LastFinisher = f.ToString();
                        Launcher.LogInfo("WOLVERINE_FINISHER " + f + " unit=" + Self.Id + ", target=" + Target.Id + ", targetHp=" + Target.Health);
                        return;
                    }
                }
                // Pounce covers the 4.5 to 13 band and needs a clear path to the target.
                if (dist >= 4.5f && dist <= 13f && Available(WolverineMove.Pounce) &&
                    World.ClearPath(Self, Self.Position, Target.Position, Target, true))
                { Begin(WolverineMove.Pounce); return; }
                // GiantHunter is only chosen in berserk, against a latchable target, when no
                // finisher applies.
                if (WolverineRules.Latch(ratio) && dist < 13f && Available(WolverineMove.GiantHunter) && !finish &&
                    berserk)
                { Begin(WolverineMove.GiantHunter); return; }
                if (dist > 1.9f && dist < 4.4f && Available(WolverineMove.Lunge))
                { Begin(WolverineMove.Lunge); return; }
                // Melee reach grows with relative size; a target twice as large is struck from
                // 1.55 + 0.5 = 2.05 units.
                if (dist <= 1.55f + 0.25f * ratio)
                {
                    // The combo runs XSlash, Backhand, ClawRush. combo advances only when the
                    // chosen move is ready, so a cooling move idles this tick instead of being
                    // skipped.
                    WolverineMove m = combo % 3 == 0 ? WolverineMove.XSlash :
                        combo % 3 == 1 ? WolverineMove.Backhand : WolverineMove.ClawRush;
                    if (Available(m)) { combo++; Begin(m); }
                }
            }
            catch (Exception ex) { Launcher.WarnOnce("wolverine_update_" + Self.Id, "Wolverine action canceled: " + ex); FinishAction(); }
        }

        /// <summary>
        /// Lower scores win: distance, minus 6 for a finishable enemy within 9, plus 12 when the
        /// path is blocked. A finishable enemy at 8 scores 2 and beats an open one at 3, while a
        /// blocked enemy at 3 scores 15. Returns null when no enemies are found.
        /// </summary>
        UnitRef Choose()
        {
            // Prefer close targets that can be finished, provided they can be approached.
            return World.Enemies(Self, Self.Position, 10000f)
                .OrderBy(u =>
                {
                    float dd = Vector3.Distance(u.Position, Self.Position);
                    float tm = R.Get<float>(u.Data, "maxHealth", u.Health);
                    return dd - (WolverineRules.FinisherEligible(u.Health, tm, u.Alive) && dd < 9f ? 6 : 0)
                        + (World.ClearPath(Self, Self.Position, u.Position, u, true) ? 0 : 12);
                }).FirstOrDefault();
        }

        bool Available(WolverineMove m)
        {
            float t;
            // A move with no stored time has never been used and is ready.
            return !ready.TryGetValue(m, out t) || Time.time >= t;
        }

        /// <summary>
        /// Starts a move: sets its duration from the pace and stores its cooldown divided by the
        /// pace. With a pace of 1.25, a 2 s cooldown becomes 1.6 s. It also resets the per-blow
        /// state and leaps for the jumping moves.
        /// </summary>
        void Begin(WolverineMove m)
        {
            float pace = WolverineRules.AttackPace(berserk);
            Move = m; Acting = true;
            actStart = Time.time;
            actEnd = Time.time + WolverineRules.Duration(m, pace);
            ready[m] = Time.time + WolverineRules.Cooldown(m) / pace;
            // Counters form one shared readiness state; otherwise a cycling sequence appears immortal.
            if (m == WolverineMove.CounterQuick || m == WolverineMove.CounterDouble || m == WolverineMove.CounterCross)
                ready[WolverineMove.CounterQuick] = ready[WolverineMove.CounterDouble] = ready[WolverineMove.CounterCross] = ready[m];
            // ClawRush, XSlash, PredatorTakedown and GiantHunter also share one cooldown, so
            // starting any of them locks out the other three for the same time.
            if (m == WolverineMove.ClawRush || m == WolverineMove.XSlash || m == WolverineMove.PredatorTakedown || m == WolverineMove.GiantHunter)
                ready[WolverineMove.ClawRush] = ready[WolverineMove.XSlash] = ready[WolverineMove.PredatorTakedown] = ready[WolverineMove.GiantHunter] = ready[m];
            // Clearing struck and the tip history makes the first blow of the new move able to hit
            // units struck by the previous move.
            struck.Clear(); lastStrike = -1; tipsValid = false;
            Visual.Claws(true);
            if (m == WolverineMove.Pounce || m == WolverineMove.PredatorTakedown || m == WolverineMove.GiantHunter) Leap();
            // Pounce starts with the growl played in Leap instead of a slash sound.
            if (m != WolverineMove.Pounce) HeroAudio.Play(HeroSound.Slash, Self.Position, 0.35f, UnityEngine.Random.Range(0.9f, 1.15f));
        }

        /// <summary>Ballistic into the target, not merely towards it. Native battle IK otherwise
        /// launches just past the focus during a short jump.</summary>
        void Leap()
        {
            if (Target == null) return;
            Vector3 aim = Target.Torso ? Target.Torso.position : Target.Position;
            // Uses the target's torso when present. Latchable giants get the aim raised by a
            // quarter of their body width.
            if (WolverineRules.Latch(BodySize.Ratio(Target, Self)))
                // Aim above a giant's vital point rather than into its side.
                aim += Vector3.up * 0.25f * BodySize.Of(Target).x;
            // Launch speed is 13.5 in berserk and 12 otherwise, with an apex of 9 passed to the
            // ballistic solver.
            const float apex = 9f; Vector3 v = HulkCombat.Ballistic(Self.Position, aim, berserk ? 13.5f : 12f, apex);
            // airborne and launched change only when the motor accepts the jump, so a refused jump
            // leaves the landing logic untouched.
            if (Motor.Jump(v)) { airborne = true; launched = Time.time; HeroAudio.Play(HeroSound.Growl, Self.Position, 0.45f, 1.1f); }
        }

        /// <summary>
        /// incoming points from the unit towards the threat. The hop goes sideways plus a quarter
        /// step away from it, at 6.5 horizontally and 3.2 or 2.2 upward for heavy or light threats.
        /// Acting stays false, but evadeEnd keeps Update from choosing anything else for 0.48 s.
        /// </summary>
        void Evade(Vector3 incoming, bool heavy, UnitRef source)
        {
            // Direction alternates between successive counters. A lateral vector against the
            // charge avoids impact geometry, while the apex clears a ground blast.
            evades++; EvadesDone++;
            Vector3 side = Vector3.Cross(Vector3.up, incoming).normalized * (evades % 2 == 0 ? 1 : -1);
            travel = (side - incoming * 0.25f).normalized;
            Motor.Jump(travel * 6.5f + Vector3.up * (heavy ? 3.2f : 2.2f));
            evadeEnd = Time.time + 0.48f;
            evadeHit = false;
            evadeFrom = source; evadeHeavy = heavy;
            Move = WolverineMove.CounterQuick; Acting = false;
            // The learned double-counter remains distinct. Quick readiness stays modest so the
            // ready punish can follow immediately without creating spammable invulnerability.
            ready[WolverineMove.CounterQuick] = Time.time + 0.9f;
        }

        /// <summary>
        /// Projectiles are checked first. For each hostile flight, t is the time of closest
        /// approach along the relative velocity, and miss is the distance at that moment. Example:
        /// 6 units away, closing at 20 with a 0.3 offset, gives t = 0.3 and miss = 0.3, which
        /// counts as a threat. The earliest threat within 0.55 s wins.
        /// </summary>
        bool Threat(out Vector3 incoming, out bool heavy, out UnitRef source)
        {
            incoming = Facing; heavy = false; source = null;
            ProjectileTracker.Refresh();
            Vector3 body = Motor.Torso ? Motor.Torso.position : Self.Position;
            float time = 0.55f; bool ok = false;
            foreach (FlightRef f in ProjectileTracker.Flights)
            {
                if (!f.Transform || (f.Owner != null && f.Owner.Team == Self.Team)) continue;
                Vector3 rel = f.Velocity - (Self.Main ? Self.Main.velocity : Vector3.zero);
                // Flights slower than 3 relative to the unit are ignored as harmless.
                if (rel.magnitude < 3f) continue;
                Vector3 to = body - f.Transform.position;
                float t = Vector3.Dot(to, rel) / rel.sqrMagnitude;
                float miss = (to - rel * t).magnitude;
                if (t > 0f && t < time && miss < 0.7f * Self.Scale)
                {
                    time = t; incoming = (f.Transform.position - body).normalized;
                    // A projectile counts as heavy when its rigidbody weighs more than 3.
                    heavy = f.Body && f.Body.mass > 3f; source = f.Owner; ok = true;
                }
            }
            if (ok) return true;
            // With no projectile threat, nearby enemies are checked next. An enemy within 3.4
            // times the larger of its scale and 0.6 times its own scale is a threat if it moves
            // towards the unit faster than 4, or if one hand swings towards the torso faster than
            // 3.2. Heavy means more than 2.1 times the unit's mass.
            foreach (UnitRef u in World.Enemies(Self, Self.Position, 6 * Self.Scale))
            {
                Vector3 rel = UnitRef.Flat(Self.Position - u.Position);
                if (rel.magnitude > 3.4f * Mathf.Max(Self.Scale, u.Scale * 0.6f)) continue;
                float mr = HulkCombat.Mass(u) / Mathf.Max(1f, HulkCombat.Mass(Self));
                if (u.Main && Vector3.Dot(u.Main.velocity, rel.normalized) > 4f)
                { incoming = -rel.normalized; heavy = mr > 2.1f; source = u; return true; }
                // A native tab charges with one hand, which spends that hand's physical momentum.
                // Exclude the non-striking hand; otherwise ordinary walking reads as an attack.
                foreach (Transform hand in new[] { u.LeftHand, u.RightHand })
                {
                    Rigidbody body2 = u.LimbBody(hand);
                    if (!body2) continue;
                    Vector3 hv = body2.GetPointVelocity(hand.position);
                    rel = body - hand.position;
                    if (Vector3.Dot(hv, rel.normalized) > 3.2f)
                    { incoming = (hand.position - body).normalized; heavy = mr > 2.1f; source = u; return true; }
                }
            }
            return false;
        }

        void Regenerate()
        {
            maxHp = Mathf.Max(1f, R.Get<float>(Self.Data, "maxHealth", maxHp));
            float cur = Hp;
            // A health drop of more than 0.5 since the previous frame also resets the no-damage
            // timer, whether or not OnDamaged was called.
            if (cur < lastHp - 0.5f) lastDamage = Time.time;
            float silence = Time.time - lastDamage;
            float rate = WolverineRules.RegenPerSecond(maxHp, cur / maxHp, silence, CfgCombat, CfgCalm, CfgBerserk);
            if (rate > 0f)
            {
                // Gain is capped at the missing health. At 46 per second and a 0.02 s frame, 0.92
                // is added.
                float gain = Mathf.Min(maxHp - cur, rate * Time.deltaTime);
                if (gain > 0f)
                {
                    // After 4 s without damage the mode is calm, whatever the berserk state.
                    string mode = silence >= WolverineRules.CalmAfter ? "calm" : (berserk ? "berserk" : "combat");
                    // The first frame of healing opens a phase and logs the rate as a percentage
                    // of max health per second; later mode changes are logged without closing the
                    // phase.
                    if (!healing) { healing = true; healStartHp = healLogHp = cur; nextHealLog = Time.time + 2f; healMode = mode;
                        Diag.Log("wreg_start_" + Self.Id, "WOLVERINE_REGEN start unit=" + Self.Id + " hp=" + cur.ToString("F0") + "/" + maxHp.ToString("F0") + " mode=" + mode + " rate=" + (rate / maxHp * 100f).ToString("F1") + "%/s"); }
                    else if (mode != healMode) { Diag.Log("wreg_mode_" + Self.Id, "WOLVERINE_REGEN mode " + healMode + " -> " + mode + " unit=" + Self.Id + " hp=" + cur.ToString("F0")); healMode = mode; }
                    // Healing is written straight into the unit's health data.
                    R.Set(Self.Data, "health", cur + gain);
                    Healed += gain;
                    if (Time.time >= nextHealLog)
                    {
                        nextHealLog = Time.time + 2f;
                        // Reports the health gained since the last report, about every 2 s.
                        Diag.Log("wreg_tick_" + Self.Id, "WOLVERINE_REGEN unit=" + Self.Id + " hp " + healLogHp.ToString("F0") + " -> " + (cur + gain).ToString("F0") + " (+" + (cur + gain - healLogHp).ToString("F0") + " in 2 s, total healed " + Healed.ToString("F0") + ")");
                        healLogHp = cur + gain;
                    }
                }
            }
            else if (healing) StopHealing(cur >= maxHp ? "full HP" : "rate 0 (config)");
            // Storing health after the heal makes the next frame's drop check compare against the
            // healed value, so healing never looks like damage.
            lastHp = Hp;
        }
        void StopHealing(string reason)
        {
            if (!healing) return;
            healing = false;
            // Health is read live only while the unit still exists; otherwise the last recorded
            // value goes into the log.
            float cur = (Self != null && Self.Unit) ? Hp : lastHp;
            Diag.Log("wreg_stop_" + (Self != null ? Self.Id : 0), "WOLVERINE_REGEN stop unit=" + (Self != null ? Self.Id : 0) + " reason=" + reason + " hp " + healStartHp.ToString("F0") + " -> " + cur.ToString("F0"));
        }

        /// <summary>
        /// Plays the growl and red wisps at the head. If no action is running, the roar also takes
        /// up 0.55 s as a Slash with roaring set, and FixedUpdate then spreads the arms instead of
        /// striking.
        /// </summary>
        void Roar()
        {
            nextRoar = Time.time + 6f;
            HeroAudio.Play(HeroSound.Growl, Self.Head ? Self.Head.position : Self.Position, 0.7f, 0.92f);
            MarvelVfx.Wisps(Self.Head ? Self.Head.position : Self.Position,
                new Color(0.9f, 0.2f, 0.1f, 0.8f), 10, 0.35f * Self.Scale, 0.8f);
            if (Acting) return;
            Move = WolverineMove.Slash; Acting = true;
            actStart = Time.time; actEnd = Time.time + 0.55f; roaring = true;
        }
        bool roaring;

        void FixedUpdate()
        {
            // Runs only while locked, which Update sets through Acquire during a battle and clears
            // through Unlock.
            if (!initialized || cleaned || Self == null || !Self.Alive || !World.InBattle || !locked) return;
            try
            {
                if (Disabled) { FinishAction(); Motor.Limit(); return; }
                Motor.Turn(SwingTwist.Apply(Self, Facing));
                // A held latch counts as being in the air for the gait and hold calls below.
                bool air = airborne || latch;
                // Landing needs at least 0.25 s since launch, a floor, grounded contact and a
                // vertical speed of at most 0.5, so the takeoff frame is not read as a landing.
                if (airborne && Time.time - launched > 0.25f && Motor.Native.FindFloor(0f) && Motor.Grounded && Self.Main.velocity.y <= 0.5f)
                    airborne = false;
                // While latched, StepLatch drives the whole body and the normal branches are
                // skipped.
                if (latched != null) { StepLatch(); return; }
                float speedLimit = berserk ? 0.72f : 0.84f;
                if (evadeEnd > 0f)
                {
                    // Keep orientation towards the target while in the air. Otherwise Wolverine jumps
                    // backwards and reacquires too late to land a decisive counter.
                    Motor.Hold(Facing, 0.6f, false, 0f);
                    // Roll progress goes from 0 to 1 across the 0.48 s hop; the sign depends on
                    // which side of the facing the travel vector lies.
                    Motor.Roll(travel, Mathf.Clamp01((Time.time - (evadeEnd - 0.48f)) / 0.48f),
                        Vector3.Dot(Vector3.Cross(Vector3.up, Facing), travel) > 0 ? -1 : 1);
                    Motor.Gait(Facing, 0f, 0.6f, true); Motor.Limit(); return;
                }
                // The last argument is -18 while roaring, 14 during an action and 6 otherwise.
                Motor.Hold(SwingTwist.Apply(Self, Facing), speedLimit, !air,
                    roaring ? -18 : Acting ? 14 : 6);
                SwingTwist.Drive(Self, Facing, 140f);
                // The roar pose spreads both hands outward and slightly up from the torso while
                // the unit stands still.
                if (roaring && Acting)
                {
                    Vector3 roarTorso = Motor.Torso ? Motor.Torso.position : Self.Position;
                    Vector3 side = Vector3.Cross(Vector3.up, Facing);
                    Motor.Pose(Motor.Left, roarTorso - side * 0.75f * Self.Scale + Vector3.up * 0.25f * Self.Scale, 150f);
                    Motor.Pose(Motor.Right, roarTorso + side * 0.75f * Self.Scale + Vector3.up * 0.25f * Self.Scale, 150f);
                    Motor.Gait(Facing, 0f, speedLimit, false); Motor.Limit(); return;
                }
                if (Acting && Target != null && Target.Alive) Strike();
                else
                {
                    float speed = 0;
                    if (Target != null && Target.Alive)
                        speed = Vector3.Distance(Target.Position, Self.Position) / Self.Scale > 1.3175f
                            ? WolverineRules.ApproachSpeed(8.2f, berserk) : 0f;
                    if (speed > 0) Motor.Drive(Facing, speed, Target);
                    Motor.Gait(Facing, air ? 0 : speed, speedLimit, air);
                    // Without an action, both hands hold the guard pose every physics step.
                    Guard();
                }
                // Every branch that does not return early finishes by calling Limit.
                Motor.Limit();
            }
            catch (Exception ex) { Launcher.WarnOnce("wolverine_fixed_" + Self.Id, "Wolverine physical action canceled: " + ex); FinishAction(); }
        }

        /// <summary>Idle guard. Both hands stay engaged throughout a fight; native post-combat IK
        /// otherwise drops them to the sides and leaves the torso defenceless.</summary>
        void Guard()
        {
            Vector3 torso = Motor.Torso ? Motor.Torso.position : Self.Position;
            Vector3 side = Vector3.Cross(Vector3.up, Facing);
            Motor.Pose(Motor.Left, torso - side * 0.32f * Self.Scale + Facing * 0.34f * Self.Scale - Vector3.up * 0.05f * Self.Scale, 85f);
            Motor.Pose(Motor.Right, torso + side * 0.30f * Self.Scale + Facing * 0.40f * Self.Scale + Vector3.up * 0.02f * Self.Scale, 85f);
        }

        void Strike()
        {
            float pace = WolverineRules.AttackPace(berserk);
            // t is the elapsed time scaled by pace, so in berserk the same blow sequence plays
            // through faster.
            float t = (Time.time - actStart) * pace;   // berserk runs the same animation faster
            int strikes = WolverineRules.Strikes(Move);
            float native = WolverineRules.Duration(Move, 1f);
            // Hunter stays in range and merely cycles. Only its first blow is animated as a leap.
            float seg = Move == WolverineMove.GiantHunter ? 2.2f / strikes : native / strikes;
            // k is clamped to the last blow, so after the sequence ends the last blow keeps
            // running with p above 1.
            int k = Mathf.Min(strikes - 1, Mathf.FloorToInt(t / seg));
            float p = (t - k * seg) / seg;
            // A new blow clears the hit list and tip history. From the second blow on, it also
            // plays a slash sound, since Begin already played one for the first.
            if (k != lastStrike)
            {
                lastStrike = k; struck.Clear(); tipsValid = false;
                if (k > 0) HeroAudio.Play(HeroSound.Slash, Self.Position, 0.3f, UnityEngine.Random.Range(0.95f, 1.2f));
            }

            Vector3 torso = Motor.Torso ? Motor.Torso.position : Self.Position;
            Vector3 side = Vector3.Cross(Vector3.up, Facing), outward = Facing;
            float u = Self.Scale;
            Vector3 aim = Target.Torso ? Target.Torso.position : Target.Position;
            bool airSlash = Move == WolverineMove.XSlash || Move == WolverineMove.Lunge ||
                            Move == WolverineMove.Pounce ||
                            (Move == WolverineMove.PredatorTakedown && k == 1);
            // Air slashes lead with the left hand. Other moves use the left on odd blows, and
            // Backhand flips that choice.
            bool useLeft = airSlash || (k % 2 == 1) ^ (Move == WolverineMove.Backhand);
            // phase stays 0 until p reaches 0.18 and reaches 1 at 0.68. Damage is dealt only while
            // p lies between 0.20 and 0.78.
            float phase = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((p - 0.18f) / 0.50f));
            bool window = p > 0.20f && p < 0.78f;

            // Close through contact-level moves. Lunging into the centre can trigger the native
            // tab's evasive shoulder shove; carrying the attack across the target does not.
            float distNow = Vector3.Distance(Target.Position, Self.Position) / u;
            // Lunge drives hard during the first 45% of its first blow. The rush and counter moves
            // press in while beyond 1.10; other grounded moves press in beyond 1.395.
            if (Move == WolverineMove.Lunge && p < 0.45f && k == 0)
                Motor.Drive(outward, WolverineRules.ApproachSpeed(11f, berserk), Target);
            else if (Move == WolverineMove.ClawRush || Move == WolverineMove.CounterDouble ||
                     Move == WolverineMove.CounterQuick || Move == WolverineMove.CounterCross)
            { if (distNow > 1.10f) Motor.Drive(outward, 9.5f, Target); }
            else if (!airborne && distNow > 1.395f) Motor.Drive(outward, WolverineRules.ApproachSpeed(6.5f, berserk), Target);

            if (airborne)
            {
                Motor.Gait(outward, 0f, 0.6f, true);
                // Attach as close to the vital point as possible, rather than a few diameters out.
                // A fresh pounce carries across the target before it may latch.
                if (Move != WolverineMove.Pounce || Time.time - launched > 0.15f)
                {
                    // Latching needs the target's vital point within 1.5 scaled units or 60% of
                    // its height, a latchable size ratio, and a GiantHunter or Pounce move. A
                    // pounce must also be more than 0.15 s into its jump.
                    if ((aim - Self.Position).magnitude < Mathf.Max(1.5f * u, BodySize.Of(Target).y * 0.6f) &&
                        WolverineRules.Latch(BodySize.Ratio(Target, Self)) &&
                        (Move == WolverineMove.GiantHunter || Move == WolverineMove.Pounce))
                        TryLatch(aim);
                }
            }
            else Motor.Gait(outward, distNow > 1.2f ? 6 : 0f, 0.78f, false);

            Vector3 chest = torso + Vector3.up * 0.35f * u;
            // Air slashes alternate lean by blow; single-hand blows lean by hand side.
            // SwingTwist.Set is overwritten below for single-hand moves.
            float lean = airSlash ? ((k % 2 == 0) ? 1 : -1) : (useLeft ? -1f : 1f);
            SwingTwist.Set(Self, Mathf.Lerp(lean * 80f, -lean * 70f, phase));
            if (Move == WolverineMove.XSlash)
            {
                // Simultaneous arcs from both hands.
                Motor.Pose(Motor.Left, Vector3.Lerp(chest + Vector3.up * 0.30f * u + side * 0.15f * u - outward * 0.30f * u, aim - side * 0.65f * u + outward * 0.40f * u - Vector3.up * 0.45f * u, phase), 260f);
                Motor.Pose(Motor.Right, Vector3.Lerp(chest + Vector3.up * 0.30f * u - side * 0.15f * u - outward * 0.30f * u, aim + side * 0.65f * u + outward * 0.40f * u - Vector3.up * 0.45f * u, phase), 260f);
            }
            else if (airSlash)
            {
                Motor.Pose(Motor.Left, Vector3.Lerp(torso - side * 0.7f * u + Vector3.up * 0.45f * u - outward * 0.25f * u, aim - side * 0.10f * u + outward * 0.35f * u, phase), 250f);
                Motor.Pose(Motor.Right, Vector3.Lerp(torso + side * 0.7f * u + Vector3.up * 0.45f * u - outward * 0.25f * u, aim + side * 0.10f * u + outward * 0.35f * u, phase), 250f);
            }
            else
            {
                Rigidbody hand = useLeft ? Motor.Left : Motor.Right; float s = useLeft ? -1 : 1;
                // Flick Wolverine's body as the hand completes.
                SwingTwist.Set(Self, Mathf.Lerp(s * 80f, -s * 70f, phase));
                // Successive blows alternate outside/inside lines, as seen in the reference clip,
                // rather than repeating the same horizontal sweep three times.
                bool low = Move == WolverineMove.CounterCross || k % 3 == 2;
                // A blow swings from the striking side to across the target. Low blows rise from
                // below the chest, and high blows fall from above it.
                Vector3 from = torso + side * s * 1.0f * u + (low ? -Vector3.up * 0.45f * u : Vector3.up * 0.85f * u) - outward * 0.5f * u;
                Vector3 to = aim - side * s * 0.95f * u + outward * 0.5f * u + (low ? Vector3.up * 0.75f * u : -Vector3.up * 0.55f * u);
                Motor.Pose(hand, Vector3.Lerp(from, to, phase), 270f);
                // The free hand holds a guard in front of the torso, easing down as the blow
                // completes.
                Motor.Pose(useLeft ? Motor.Right : Motor.Left, torso - side * s * 0.45f * u + outward * 0.4f * u + Vector3.up * 0.15f * u * (1 - phase), 130f);
            }

            // Outside the window the tip history is dropped, so the next window never sweeps from
            // stale positions.
            if (window) Sweep(airSlash ? 2 : useLeft ? 0 : 1);
            else tipsValid = false;
        }

        /// <summary>Continuous sphere sweep between tip samples; a fast tip is never a lone point.</summary>
        void Sweep(int hands)
        {
            float radius = 0.045f * Self.Scale;
            for (int h = 0; h < 2; h++)
            {
                bool left = h == 0;
                // hands 2 means both hands; 0 and 1 select the left or the right.
                if (hands != 2 && hands != (left ? 0 : 1)) continue;
                // Claws less than 60% extended deal no damage.
                if (Visual.Extension(left) < 0.6f) continue;
                for (int i = 0; i < 3; i++)
                {
                    Visual.Claw(left, i, out Vector3 baseP, out Vector3 tip);
                    int idx = h * 3 + i;
                    if (tipsValid)
                    {
                        Vector3 travel = tip - previousTip[idx];
                        float length = travel.magnitude;
                        if (length > 0.0001f)
                            foreach (RaycastHit swept in Physics.SphereCastAll(
                                previousTip[idx], radius, travel / length, length, ~0, QueryTriggerInteraction.Ignore))
                                Contact(swept.collider,
                                    swept.point == Vector3.zero ? tip : swept.point, length / Time.fixedDeltaTime);
                    }
                    // A capsule along each claw also catches bodies the tip is resting in, at a
                    // fixed speed of 9, which clears the speed check in Contact.
                    Collider[] hit = Physics.OverlapCapsule(baseP, tip, radius, ~0,
                        QueryTriggerInteraction.Ignore);
                    foreach (Collider c in hit) Contact(c, c.ClosestPoint(tip), 9f);
                    previousTip[idx] = tip;
                }
            }
            tipsValid = true;
        }

        /// <summary>
        /// Contact rejects slow touches under 1.2, the unit itself, allies, dead units, non-units
        /// and units already struck this blow.
        /// </summary>
        void Contact(Collider c, Vector3 point, float speed)
        {
            if (!c || speed < 1.2f) return;
            UnitRef u = World.Get(c);
            if (u == null || u == Self || !u.Alive || u.Team == Self.Team || struck.Contains(u.Id)) return;
            struck.Add(u.Id);
            float dmg = WolverineRules.Damage(Move) * (berserk ? 1.10f : 1f);
            Vector3 dir = UnitRef.Flat(u.Position - Self.Position).normalized;
            if (dir.sqrMagnitude < 0.01f) dir = Facing;
            float ratio = HulkCombat.Mass(u) / Mathf.Max(1f, HulkCombat.Mass(Self));
            // Knockback shrinks with the mass ratio: a ratio of 4 gives 1.6 / 2 = 0.8, while a
            // ratio of 0.25 gives 3.2, clamped to 2.2.
            float gain = Mathf.Clamp(1.6f / Mathf.Sqrt(Mathf.Max(0.2f, ratio)), 0.15f, 2.2f);
            u.Damage(dmg, dir, Self);
            Hits++;
            if (u.Unit && u.Alive)
            {
                u.AddVelocity(dir * gain * (Move == WolverineMove.XSlash ||
                    Move == WolverineMove.CounterCross ? 2.2f : 1f) + Vector3.up * 0.25f * gain, 4.5f);
                // Balance is only suspended for enemies less than twice the unit's mass, for 0.9 s
                // on a takedown and 0.22 s otherwise.
                if (ratio < 2f) WebStatus.For(u).SuspendBalance(Move == WolverineMove.PredatorTakedown ? 0.9f : 0.22f);
            }
            // A PredatorTakedown also drives enemies lighter than 2.2 times the unit's mass down
            // and forward.
            if (Move == WolverineMove.PredatorTakedown && u.Unit && u.Alive && ratio < 2.2f)
                u.AddVelocity(Vector3.down * 4f + dir * 1.5f, 6f);
            MarvelVfx.Fragments(point, (point - (Self.Torso ? Self.Torso.position : Self.Position)).normalized,
                new[] { new Color(0.55f, 0.05f, 0.08f), new Color(0.35f, 0.02f, 0.04f) }, Move == WolverineMove.XSlash ? 8 : 3, 0.05f * u.Scale);
            NativeTabsVfx.Spawn(NativeAssetKind.Impact, point, 0.6f * Self.Scale, 0.5f, null);
        }

        /// <summary>
        /// TryLatch builds a spring joint from the unit's torso to the target's body. Its anchor
        /// sits 0.35 target scales from the target's centre, towards the unit, stored in the
        /// target's local space so it moves with the target.
        /// </summary>
        void TryLatch(Vector3 aim)
        {
            if (latch || Target == null || !Target.Alive) return;
            Rigidbody tb = HulkMotor.Body(Target.Torso) ?? Target.TargetBody;
            Rigidbody self = Motor.Torso ?? Self.Main;
            // Kinematic or missing bodies cannot take a joint, and the latch is abandoned.
            if (!tb || !self || tb.isKinematic) return;
            latchLease = new HulkCollisionLease(Self, Target);
            latch = self.gameObject.AddComponent<ConfigurableJoint>();
            latch.autoConfigureConnectedAnchor = false;
            latch.connectedBody = tb;
            latch.anchor = Vector3.zero;
            Vector3 anchor = tb.position + (Self.Position - tb.position).normalized * 0.35f * Target.Scale;
            latch.connectedAnchor = tb.transform.InverseTransformPoint(anchor);
            latch.xMotion = latch.yMotion = latch.zMotion = ConfigurableJointMotion.Free;
            // Spring, damper, force limit and break force all scale with the unit's mass, clamped
            // between 1 and 400.
            float scale = Mathf.Clamp(HulkCombat.Mass(Self), 1f, 400f);
            JointDrive drive = new JointDrive { positionSpring = scale * 160f, positionDamper = scale * 22f, maximumForce = scale * 420f };
            latch.xDrive = latch.yDrive = latch.zDrive = drive;
            latch.breakForce = scale * 1400f;
            latch.enableCollision = false;
            latched = Target; latchEnd = Time.time + 2.2f; nextLatchStrike = Time.time + 0.15f; airborne = false; Latches++;
            // The action is stretched past the 2.2 s latch, so Update does not end the action
            // before StepLatch releases the hold.
            actEnd = Mathf.Max(actEnd, latchEnd + 0.1f);
            Launcher.LogInfo("WOLVERINE_LATCH unit=" + Self.Id + ", giant=" + Target.Id + ", scale=" + Target.Scale.ToString("F2"));
            HeroAudio.Play(HeroSound.Growl, Self.Position, 0.55f, 1.05f);
        }

        void StepLatch()
        {
            // The latch ends on the target's death, on timeout, or when the joint is gone; Unity
            // destroys a joint once its break force is exceeded.
            if (latched == null || !latched.Alive || Time.time >= latchEnd || !latch)
            { ReleaseLatch(true); return; }
            // Maintain orientation as well as drag.
            Motor.Hold(Facing, 0.6f, false, 20f);
            Motor.Gait(Facing, 0, 0.6f, true);
            Vector3 a = latched.Torso ? latched.Torso.position : latched.Position;
            // cycle swaps the raised hand about every 0.31 s, giving alternating clawing motions
            // on the vital point.
            float u = Self.Scale, cycle = Mathf.Repeat((Time.time - latchEnd) * 3.2f, 1f);
            Vector3 side = Vector3.Cross(Vector3.up, Facing);
            Motor.Pose(Motor.Left, a - side * 0.3f * u + Vector3.up * (cycle < 0.5f ? 0.3f : -0.2f) * u, 190f);
            Motor.Pose(Motor.Right, a + side * 0.3f * u + Vector3.up * (cycle < 0.5f ? -0.2f : 0.3f) * u, 190f);
            if (Time.time >= nextLatchStrike)
            {
                // Latched blows come every 0.36 s divided by pace. Move becomes GiantHunter unless
                // it is Pounce, which picks the damage used by Contact.
                nextLatchStrike = Time.time + 0.36f / WolverineRules.AttackPace(berserk);
                struck.Clear(); Move = Move == WolverineMove.Pounce ? WolverineMove.Pounce : WolverineMove.GiantHunter;
                Vector3 vital = latched.Torso ? latched.Torso.position : latched.Position;
                // Contact returns at once if the giant has no collider, since it rejects a null
                // collider.
                Collider nearest = HulkCombat.Colliders(latched).FirstOrDefault();
                Contact(nearest, vital, 10f);
                HeroAudio.Play(HeroSound.Slash, vital, 0.35f, UnityEngine.Random.Range(0.9f, 1.2f));
            }
            Motor.Limit();
        }

        void ReleaseLatch(bool jumpOff)
        {
            if (latch)
            {
                // The drives are zeroed and the body unlinked before Destroy, which only takes
                // effect at the end of the frame.
                latch.xDrive = latch.yDrive = latch.zDrive = new JointDrive();
                latch.connectedBody = null;
                UnityEngine.Object.Destroy(latch);
            }
            latch = null;
            if (latchLease != null) latchLease.Release();
            latchLease = null;
            if (jumpOff && Self != null && Self.Alive)
            {
                // The jump-off pushes flat away from the giant, or backwards when the giant is
                // gone, and sets up a landing check.
                Vector3 away = latched != null && latched.Unit
                    ? UnitRef.Flat(Self.Position - latched.Position).normalized : -Facing;
                Self.AddVelocity(away * 5f + Vector3.up * 3f, 8f);
                airborne = true; launched = Time.time;
            }
            latched = null;
            // FinishAction calls back into this method only when latched is set, and latched is
            // already null at this point, so there is no loop.
            if (Acting && (Move == WolverineMove.GiantHunter || Move == WolverineMove.Pounce)) FinishAction();
        }

        /// <summary>
        /// Resets all per-action state; a held latch is released without a jump-off.
        /// </summary>
        internal void FinishAction()
        {
            Acting = false; roaring = false; struck.Clear(); lastStrike = -1; tipsValid = false;
            if (latched != null) ReleaseLatch(false);
        }

        /// <summary>
        /// Runs once: closes the heal log, ends the action, drops the lock and damage hook, and
        /// disposes the motor before marking the controller cleaned.
        /// </summary>
        void Die()
        {
            if (cleaned) return;
            StopHealing("died");
            FinishAction(); Unlock();
            MarvelHooks.Forget(Self);
            if (Motor != null) Motor.Dispose(false);
            cleaned = true;
            Launcher.LogInfo("WOLVERINE_DOWN unit=" + (Self != null ? Self.Id : 0) + ": native death, regeneration stopped.");
        }

        /// <summary>
        /// Disabling only ends the action and gives back the lock. Hooks and the motor stay in
        /// place for re-enabling.
        /// </summary>
        void OnDisable() { if (!cleaned) { FinishAction(); Unlock(); } }
        /// <summary>
        /// If Die never ran, OnDestroy tears down the same way, telling the motor whether the unit
        /// is still alive.
        /// </summary>
        void OnDestroy()
        {
            if (!cleaned)
            {
                FinishAction(); Unlock();
                if (Self != null) MarvelHooks.Forget(Self);
                if (Motor != null) Motor.Dispose(Self != null && Self.Alive);
                cleaned = true;
            }
        }
    }
}
