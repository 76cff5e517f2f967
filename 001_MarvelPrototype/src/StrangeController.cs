/*
 * Drives one unit through battle. Each frame, Update ticks StrangeDeathClock and records his
 * position and nearby units' positions every 0.08 s. Every 0.08 s it also casts at most one spell,
 * checked in a fixed priority order. FixedUpdate moves his bodies through AgileMotor and steps the
 * whip and hands. Hits arrive through the two hooks registered in Initialize: Gate scales or
 * refuses damage, and LethalGuard asks the clock whether to rewind, awaken or die. A rewind runs
 * BeginRewind once, then StepRewind each physics step until counterPending clears, which restores
 * health and starts Counter. Acquire and Unlock pair the control claim with one PhysicsOverrides
 * increment, and locked gates FixedUpdate.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MarvelPrototype
{
    /// <summary>
    /// Doctor Strange, real and self-rewinding.
    ///
    /// Lethal hits are handed to StrangeDeathClock: a refused hit is answered by a
    /// knockback or a dodge, then he and the units around him are carried back along
    /// their recent positions, his health is restored and a counter follows. The
    /// final lethal hit closes the third eye and ends his magic.
    ///
    /// Control is a CLAIM, not a default: it is taken only while in battle, and every
    /// release path gives it back. One FixedUpdate owns his motor, gait, hands and the
    /// whip, so the whip and the gloves never tug at once.
    /// </summary>
    [DefaultExecutionOrder(24)]
    public sealed class StrangeController : MonoBehaviour
    {
        /// <summary>
        /// Self is the controlled unit. Target is the nearest enemy, picked again on each decision
        /// tick in Update; FixedUpdate and Cast read whatever was last picked.
        /// </summary>
        internal UnitRef Self, Target;
        internal AgileMotor Motor;
        internal StrangeVisual Visual;
        internal StrangeTransmutation Shield;
        /// <summary>
        /// Gate reads Invulnerable, LethalGuard feeds the clock every lethal hit, and Update ticks
        /// it. Its REWINDING and AWAKENING states block casting and route FixedUpdate into
        /// StepRewind.
        /// </summary>
        internal readonly StrangeDeathClock Clock = new StrangeDeathClock();
        internal static object Blueprint;     // the template handed to StrangeIllusion.Spawn

        // claim
        private SpiderAbilityControl control;
        private WebStatus status;
        /// <summary>
        /// locked and overridden record whether the claim and one PhysicsOverrides increment are
        /// currently held, so Acquire takes each once and Unlock returns only what was taken.
        /// cleaned stops Update and FixedUpdate for good.
        /// </summary>
        private bool locked, overridden, initialized, cleaned;

        // cooldowns
        private readonly Dictionary<StrangeSpell, float> ready = new Dictionary<StrangeSpell, float>();
        /// <summary>
        /// Earliest time of the next decision in Update, pushed 0.08 s ahead after each one.
        /// </summary>
        private float think;

        // the rewind window
        private float maxHp, nextHistory;
        /// <summary>
        /// Time is the capture time, used by BeginRewind to work out each snapshot's age.
        /// </summary>
        private struct Snapshot { internal Vector3 Pelvis, Facing; internal float Time; }
        /// <summary>
        /// Ring buffer: historyHead is the next slot to write, so the newest entry is at
        /// historyHead - 1. Older entries walk backwards, and the index wraps by adding
        /// history.Length before the modulo.
        /// </summary>
        private readonly Snapshot[] history = new Snapshot[48];   // ~3.8s at 0.08s spacing
        private int historyCount, historyHead;
        /// <summary>
        /// Built newest first by BeginRewind and cut at the picked moment, so its last element is
        /// the destination. StepRewind later inserts his current position at index 0.
        /// </summary>
        private readonly List<Vector3> rewindPath = new List<Vector3>();
        private float rewindStart, rewindDuration;
        /// <summary>
        /// The attacker of the refused hit, handed to Counter when the rewind lands.
        /// </summary>
        private UnitRef rewindKiller;
        /// <summary>
        /// Set by BeginRewind and cleared only when StepRewind restores health. It keeps
        /// FixedUpdate inside StepRewind even after the clock has left REWINDING.
        /// </summary>
        private bool counterPending;
        /// <summary>
        /// Horizontal and perpendicular to the line away from the threat; its sign flips with the
        /// parity of the lethal count.
        /// </summary>
        private Vector3 evadeDir;
        /// <summary>
        /// Set to "portal" or "direct" by each Counter whose killer is still alive after the
        /// opening blast.
        /// </summary>
        internal string LastCounterRoute = "";
        // who else stood nearby — keyed by unit, parallel to history
        private readonly List<KeyValuePair<UnitRef, Vector3>>[] crowdHistory = new List<KeyValuePair<UnitRef, Vector3>>[48];
        /// <summary>
        /// Per unit, the positions it held in the snapshots along the picked path, newest first.
        /// </summary>
        private readonly Dictionary<UnitRef, List<Vector3>> crowdPaths = new Dictionary<UnitRef, List<Vector3>>();
        /// <summary>
        /// Running tallies. Whips also selects the next whip kind, and Bands and Illusions rise
        /// only when the spell succeeds.
        /// </summary>
        internal int Whips, WhipHits, Bands, Portals, Drops, Illusions, Mirrors, TimeFields, Astrals,
            CloakStrikes, ShieldBlocks, Rewinds, Counters, CounterHits;
        /// <summary>
        /// Health actually removed by counter whips, which can be less than the nominal damage.
        /// </summary>
        internal float CounterDamage;

        // the whip
        private SymbioteTendril whip;
        /// <summary>
        /// Captured at cast time, so the whip keeps its victim even if Target changes.
        /// </summary>
        private UnitRef whipTarget;
        /// <summary>
        /// The whip's age since this moment drives every timing in StepWhip.
        /// </summary>
        private float whipStart;
        private int whipKind;   // 0 push, 1 pull, 2 bind

        // the other selves
        private AstralProjection astral;

        // facing
        private Vector3 facing;

        // the per-hit reaction: every rewind is preceded by something happening
        // to his body — a knockback or a dodge
        private float reactSeconds;
        /// <summary>
        /// Set on the first StepRewind after the reaction, so the start points are inserted into
        /// the paths only once.
        /// </summary>
        private bool reacted;
        private int reaction;     // 0 dodge, 1 knockback

        // counts of the reactions and of the units carried back with him
        internal int Knockbacks, Dodges, CrowdRewound;

        /// <summary>
        /// False once the clock reaches FINAL_DEAD, as well as after death or cleanup. Casting,
        /// counters and bolt volleys check it.
        /// </summary>
        internal bool Live => initialized && !cleaned && Self != null && Self.Alive && Clock.State != StrangeState.FINAL_DEAD;
        internal bool Awakened => Clock.Awakened;
        /// <summary>
        /// Falls back to the unit position when the motor has no torso.
        /// </summary>
        internal Vector3 Center => Motor != null && Motor.Torso ? Motor.Torso.position : Self.Position;
        /// <summary>
        /// A stored facing with squared length 0.01 or less (length up to 0.1) is ignored in favour
        /// of the unit's forward, or world forward when there is no unit.
        /// </summary>
        internal Vector3 Facing => facing.sqrMagnitude > .01f ? facing : (Self == null ? Vector3.forward : Self.Forward);

        /// <summary>
        /// Must run first: Update and FixedUpdate return until initialized is set, which happens
        /// only after the motor, claim handles, shield and both hooks are in place.
        /// </summary>
        internal void Initialize(UnitRef u, StrangeVisual v)
        {
            Self = u; Visual = v;
            Motor = new AgileMotor(u) { MaxSpeed = 9, MaxUp = 6, Reach = .8f };
            facing = u.Forward;
            control = SpiderAbilityControl.For(u);
            status = WebStatus.For(u);
            maxHp = R.Get(u.Data, "maxHealth", 1900f);
            Shield = gameObject.AddComponent<StrangeTransmutation>();
            Shield.Begin(this);
            // Gate sees every incoming hit and LethalGuard sees hits that would kill; Cleanup and
            // OnDestroy call Forget on the unit.
            MarvelHooks.Gate(u, Gate);
            MarvelHooks.GuardDeath(u, LethalGuard);
            // Each spell's first use is delayed by a random 0.5 to 2.5 s, so openers don't all
            // fire on the first decision.
            initialized = true;
            // stagger the openers
            foreach (StrangeSpell s in Enum.GetValues(typeof(StrangeSpell)))
                ready[s] = Time.time + UnityEngine.Random.Range(.5f, 2.5f);
        }

        /// <summary>
        /// Called every frame in battle. The flags make the claim and the override increment happen
        /// once per claim, while Motor.Begin runs each time.
        /// </summary>
        private void Acquire()
        {
            if (!locked) { control.Acquire(true); locked = true; }
            if (!overridden) { status.PhysicsOverrides++; overridden = true; }
            Motor.Begin();
        }
        /// <summary>
        /// Repeat calls do nothing more because the flags reset. The decrement is clamped at 0, and
        /// Release runs only while the control component still exists.
        /// </summary>
        private void Unlock()
        {
            if (locked && control) control.Release(true);
            locked = false;
            if (overridden && status) status.PhysicsOverrides = Math.Max(0, status.PhysicsOverrides - 1);
            overridden = false;
        }

        /// <summary>
        /// A spell with no entry in ready counts as ready. Casting is refused while rewinding or
        /// awakening, and whenever Live is false.
        /// </summary>
        internal bool CanCast(StrangeSpell s, bool silent = false)
            => Live && Clock.State != StrangeState.REWINDING && Clock.State != StrangeState.AWAKENING
               && (!ready.TryGetValue(s, out float t) || Time.time >= t);
        /// <summary>
        /// Cast calls this before the spell resolves.
        /// </summary>
        internal void Spent(StrangeSpell s) => ready[s] = Time.time + StrangeRules.Cooldown(s, Awakened);

        // ------------------------------------------------------------ rewind guard
        private bool Gate(MarvelHit hit)
        {
            // Before Initialize or after cleanup, hits pass unchanged. Returning false refuses the
            // hit; true lets it through with hit.Damage possibly scaled. The clock and the
            // transmutation shield may refuse outright. Next, at most one of the ward or the cloak
            // guard applies, and the astral penalty multiplies what is left. Example: a 100 hit
            // during the ward becomes 30, or 45 with the projection active; awakened, the ward
            // makes it 0.
            if (!initialized || cleaned) return true;
            if (Clock.Invulnerable) return false;                       // mid-rewind, mid-invulnerability
            if (!Shield.Gate(hit)) return false;
            // guardUntil is set by the Shield cast for 2.6 s.
            if (Time.time < guardUntil) { hit.Damage *= (Awakened ? 0f : .3f); ShieldBlocks++; }
            else if (Time.time >= cloakGuardReady && hit.Attacker != null && hit.Attacker.Unit
                     && Vector3.Distance(hit.Attacker.Position, Self.Position) < 3.5f * Self.Scale)
            {
                // The cloak guard fires at most once every 6 s, only outside the ward, for an
                // attacker within 3.5 units times his scale. It quarters the damage and shoves the
                // attacker away on the flat.
                cloakGuardReady = Time.time + 6f;
                hit.Damage *= .25f;
                Visual.Cloak.Mode = CloakMode.Guard; Visual.Cloak.Focus = hit.Attacker.Position;
                StartCoroutine(CloakReturn(.6f));
                hit.Attacker.AddVelocity(UnitRef.Flat(hit.Attacker.Position - Self.Position).normalized * 3f, 5f);
                CloakStrikes++;
            }
            if (astral && astral.Active) hit.Damage *= 1.5f;            // the extra body, weakly made
            return true;
        }
        /// <summary>
        /// Both start at 0, so the ward is off and the cloak guard is ready at once.
        /// </summary>
        private float guardUntil, cloakGuardReady;
        /// <summary>
        /// Incremented before each OnLethal call, so every lethal hit hands the clock a new,
        /// increasing number.
        /// </summary>
        private long lethalTokens;

        /// <summary>
        /// Only Die returns false, after FinalDeath. Ignore returns true with no rewind. Any other
        /// result starts a rewind, and Awaken also opens the third eye.
        /// </summary>
        private bool LethalGuard(MarvelHit hit)
        {
            LethalResult r = Clock.OnLethal(++lethalTokens, Time.time);
            Launcher.LogInfo("STRANGE_LETHAL #" + Clock.LethalHits + " result=" + r + " state=" + Clock.State
                + " killer=" + (hit.Attacker != null ? hit.Attacker.Id : 0) + " direct=" + hit.DirectDeath
                + " unit=" + Self.Id);
            if (r == LethalResult.Ignore) return true;
            if (r == LethalResult.Die) { FinalDeath(); return false; }  // the REAL death runs
            BeginRewind(hit.Attacker, hit.Direction, r == LethalResult.Awaken);
            return true;
        }

        // snapshot whoever else is nearby, so the rewind can carry them back too
        private void RecordCrowd(int slot)
        {
            // Reuses the list already in the slot, so each write replaces what that slot held 48
            // snapshots earlier.
            var snap = crowdHistory[slot] ?? (crowdHistory[slot] = new List<KeyValuePair<UnitRef, Vector3>>());
            snap.Clear();
            foreach (UnitRef u in World.Units)
            {
                // Skips himself, dead units and units whose Main is false.
                if (u == Self || !u.Alive || !u.Main) continue;
                // Full 3D distance under 15, compared squared against 225.
                if ((u.Position - Self.Position).sqrMagnitude < 15f * 15f)
                    snap.Add(new KeyValuePair<UnitRef, Vector3>(u, u.Position));
            }
        }

        /// <summary>
        /// Runs once per refused lethal hit. It chooses the moment to rewind to, books his path and
        /// the crowd's paths, and starts the visible reaction; StepRewind plays the rest.
        /// </summary>
        private void BeginRewind(UnitRef killer, Vector3 direction, bool awaken)
        {
            Rewinds++;
            rewindKiller = killer;
            counterPending = true;
            reacted = false;
            // the refused hit never leaves him below 1 health
            R.Set(Self.Data, "health", Mathf.Max(1f, R.Get(Self.Data, "health", 1f)));
            rewindPath.Clear(); crowdPaths.Clear();
            float now = Time.time;
            // With no live attacker, the threat is placed 4 units back along the hit direction.
            Vector3 killPlace = killer != null && killer.Unit ? killer.Position : Self.Position - direction * 4f;
            int pick = -1;
            float best = float.MinValue;
            // Walks snapshots newest first. Every one goes into rewindPath, but only those aged
            // 0.6 to 3.2 s can be picked. The score favours places far from the threat and near
            // 1.5 s ago: 1.5 s old and 6 away scores 6, while 3 s old and 7 away scores 5.5, so
            // the first wins.
            for (int i = 0; i < historyCount; i++)
            {
                Snapshot s = history[(historyHead - 1 - i + history.Length) % history.Length];
                float age = now - s.Time;
                rewindPath.Add(s.Pelvis);
                if (age < .6f || age > 3.2f) continue;
                Vector3 d = UnitRef.Flat(s.Pelvis - killPlace);
                float score = d.magnitude - Mathf.Abs(age - 1.5f);
                if (score > best) { best = score; pick = i; }
            }
            // With no eligible snapshot, the oldest recorded one becomes the target. With empty
            // history, pick stays -1 and the path stays empty.
            if (pick < 0) pick = rewindPath.Count - 1;
            // cut the path down to the picked moment, then book the crowd along it
            if (pick >= 0 && pick < rewindPath.Count - 1) rewindPath.RemoveRange(pick + 1, rewindPath.Count - pick - 1);
            // Uses the same slot arithmetic as the history walk, so index i means the same moment
            // in both. A unit's stream holds only the snapshots it appeared in.
            for (int i = 0; i < rewindPath.Count; i++)
            {
                var snap = crowdHistory[(historyHead - 1 - i + history.Length) % history.Length];
                if (snap == null) continue;
                foreach (KeyValuePair<UnitRef, Vector3> u in snap)
                {
                    if (u.Key == null || !u.Key.Alive) continue;
                    if (!crowdPaths.TryGetValue(u.Key, out List<Vector3> stream)) crowdPaths[u.Key] = stream = new List<Vector3>();
                    stream.Add(u.Value);
                }
            }
            rewindStart = now;
            // 1.95 s when awakening and 1.55 s otherwise; the first 0.35 s is the reaction.
            rewindDuration = (awaken ? 2f : 1.6f) - .05f;
            reactSeconds = .35f;
            // the evasion alternates with the lethal count: a dodge, then a knockback
            Vector3 away = UnitRef.Flat(Self.Position - killPlace);
            away = away.sqrMagnitude > .01f ? away.normalized : -Facing;
            // Cross(up, away) lies flat and at right angles to away. Even lethal counts sidestep
            // one way and odd counts the other.
            evadeDir = Vector3.Cross(Vector3.up, away) * (Clock.LethalHits % 2 == 0 ? 1 : -1);
            // An odd LethalHits gives reaction 1, the knockback; an even count gives the dodge.
            reaction = Clock.LethalHits % 2;
            if (reaction == 1)        // 0 dodge, 1 knockback
            {
                Knockbacks++;
                // Balance is suspended for the 0.35 s reaction plus 0.1 s while he is thrown 9
                // away and 4.5 up.
                status.SuspendBalance(reactSeconds + .1f);
                Self.AddVelocity(away * 9f + Vector3.up * 4.5f, 12f);
                MarvelVfx.Wisps(Center, new Color(.25f, 1f, .55f, .85f), 10, .5f * Self.Scale, .8f);
            }
            else
            {
                Dodges++;
                Vector3 sidestep = evadeDir * 2.4f * Self.Scale;
                // The dodge moves every non-kinematic body by the same offset of 2.4 times his
                // scale, keeping the pose, and zeroes their velocity. The runes are drawn at the
                // spot he left.
                foreach (Rigidbody b in Self.Bodies)
                    if (b && !b.isKinematic) { b.position += sidestep; b.velocity = Vector3.zero; }
                MarvelVfx.Rune(Center - sidestep, Quaternion.LookRotation(evadeDir), .9f * Self.Scale,
                    new Color(1f, .6f, .15f), .5f);
                MarvelVfx.Wisps(Center - sidestep, new Color(1f, .7f, .3f, .8f), 12, .45f * Self.Scale, .7f);
            }
            // inverted magic, named: a green sigil at the feet and one at the hands
            MarvelVfx.Rune(Self.Position + Vector3.up * .05f, Quaternion.Euler(90, 0, 0),
                7.5f, new Color(.2f, 1f, .5f, .6f), rewindDuration + .4f);
            MarvelVfx.Rune(Center, Quaternion.LookRotation(Vector3.up), 1.4f * Self.Scale,
                new Color(.2f, 1f, .5f), rewindDuration + .4f);
            HeroAudio.Play(HeroSound.Rewind, Self.Position, .85f);
            if (awaken)
            {
                Visual.ThirdEye(true);
                HeroAudio.Play(HeroSound.Awaken, Self.Position, .85f);
                Launcher.LogInfo("STRANGE_THIRD_EYE_AWAKENED unit=" + Self.Id + " magic power x" + 50f);
            }
            Launcher.LogInfo("STRANGE_REWIND #" + Clock.LethalHits + " reaction=" + (reaction == 1 ? "knockback" : "dodge")
                + " path=" + rewindPath.Count + " crowd=" + crowdPaths.Count + " from=" + Self.Position + " to=" + (rewindPath.Count > 0 ? rewindPath[rewindPath.Count - 1] : Self.Position));
        }

        // the reaction first, then the walk back along the picked path
        private void StepRewind()
        {
            // Called every physics step during the rewind; t counts from the moment BeginRewind
            // ran.
            float t = Time.time - rewindStart;
            if (t < reactSeconds)        // the hit, then the answer — body visibly literal
            {
                if (reaction == 1) Motor.Hold(Facing, .6f, false, -30f);   // reeling back
                else Motor.Hold(Facing, 1f, true, 0f);                     // committing to the sidestep
                return;
            }
            // once the reaction is over, the paths start where everyone stands now
            if (!reacted)
            {
                reacted = true;
                rewindPath.Insert(0, Self.Position);     // the picked route STARTS where he does, so nothing teleports
                CrowdRewound = crowdPaths.Count;
                // Each crowd path also starts where that unit stands now, and its bodies' linear
                // and angular velocities are zeroed before the carry. CrowdRewound counts every
                // booked unit.
                foreach (KeyValuePair<UnitRef, List<Vector3>> kv in crowdPaths)
                    if (kv.Key != null && kv.Key.Alive) { kv.Value.Insert(0, kv.Key.Position); foreach (Rigidbody x in kv.Key.Bodies) if (x && !x.isKinematic) { x.velocity = Vector3.zero; x.angularVelocity = Vector3.zero; } }
            }
            // Progress after the reaction, clamped to 0..1, with a divisor of at least 0.1. With a
            // 1.55 s duration, t = 0.95 gives 0.5.
            float u = Mathf.Clamp01((t - reactSeconds) / Mathf.Max(.1f, rewindDuration - reactSeconds));
            // Smoothstep easing: 0.25 becomes 0.15625, and 0.5 stays 0.5.
            u = u * u * (3f - 2f * u);
            // u reaches 1 only once the whole duration has passed, which ends the carry.
            if (u < 1f)
            {
                // carry him and the crowd back along their paths
                Follow(Self, rewindPath, u, true);
                foreach (KeyValuePair<UnitRef, List<Vector3>> kv in crowdPaths)
                    if (kv.Key != null && kv.Key.Alive && kv.Key.Main) Follow(kv.Key, kv.Value, u, false);
                if (Time.frameCount % 2 == 0)
                    MarvelVfx.Wisps(Center, new Color(.25f, 1f, .55f, .75f), 2, .35f * Self.Scale, .7f);
                Motor.Hold(Facing, 1f, true, 0f);   // standing, already
                return;
            }
            // the rewind lands: full health back, then the counter
            if (counterPending)
            {
                counterPending = false;
                // maxHp is first raised to R.Get's "maxHealth" value when that is larger, and the
                // result is what R.Set receives for "health".
                R.Set(Self.Data, "health", maxHp = Mathf.Max(maxHp, R.Get(Self.Data, "maxHealth", maxHp)));
                // A small hop along evadeDir as the counter starts.
                Self.AddVelocity(evadeDir * 4f + Vector3.up * 2f, 8f);
                StartCoroutine(Counter(rewindKiller));
                Launcher.LogInfo("STRANGE_RESTORED hp=" + R.Get<float>(Self.Data, "health", 0f)
                    + "/" + maxHp + " lethalHits=" + Clock.LethalHits
                    + " state=" + Clock.State + " crowdRewound=" + CrowdRewound);
            }
        }

        /// <summary>
        /// Samples the path at fraction u, where 0 is the first point and 1 the last, interpolating
        /// between neighbours. For example, 11 points at u = 0.55 give pos 5.5, halfway from
        /// path[5] to path[6]. The unit is moved by the difference from its current position,
        /// applied to every non-kinematic body alike. Velocity is zeroed, and spin is damped to
        /// half for him and a fifth for others.
        /// </summary>
        private static void Follow(UnitRef unit, List<Vector3> path, float u, bool self)
        {
            if (path.Count == 0) return;
            float pos = u * (path.Count - 1);
            int i = Mathf.FloorToInt(pos);
            Vector3 delta = Vector3.Lerp(path[i], path[Mathf.Min(path.Count - 1, i + 1)], pos - i) - unit.Position;
            // That step is skipped, and the next one tries again.
            if (delta.sqrMagnitude > 6f * 6f) return;   // a misread delta must not launch anyone
            foreach (Rigidbody b in unit.Bodies)
            {
                if (!b || b.isKinematic) continue;
                b.position += delta;
                b.velocity = Vector3.zero;
                b.angularVelocity *= self ? .5f : .2f;
            }
        }

        // -------------------------------------------------------- the post-rewind answer
        private IEnumerator Counter(UnitRef killer)
        {
            // Starts 0.12 s after the restore and stops if he is no longer Live. The blast damages
            // every enemy within 4.5 times his scale, then pushes out and unbalances those that
            // survive.
            yield return new WaitForSeconds(.12f);
            if (!Live) yield break;
            foreach (UnitRef e in World.Enemies(Self, Self.Position, 4.5f * Self.Scale).ToArray())
            {
                Vector3 away = UnitRef.Flat(e.Position - Self.Position).normalized;
                e.Damage(StrangeRules.MagicDamage(60f, Awakened), away, Self);
                if (e.Alive) { WebStatus.For(e).SuspendBalance(.9f); e.AddVelocity(away * 6f + Vector3.up * 2.5f, 10f); }
            }
            MarvelVfx.Rune(Self.Position + Vector3.up * .1f, Quaternion.Euler(90, 0, 0), 4.5f * Self.Scale,
                new Color(1f, .6f, .15f), .5f);
            // The whip needs a live killer other than himself.
            if (killer == null || !killer.Alive || killer == (UnitRef)Self) yield break;
            // Counters counts whips launched; CounterHits counts those that land after the wait.
            Counters++;
            // a far killer is reached through a pair of portals that carry the whip to him
            bool portal = Vector3.Distance(killer.Position, Self.Position) > 8.5f * Self.Scale;
            Vector3 hand = Visual ? Center : Self.Position;
            if (portal)
            {
                Vector3 open = killer.Position + UnitRef.Flat(Self.Position - killer.Position).normalized * 2.2f + Vector3.up * 1.2f;
                MarvelVfx.Portal(hand + Facing * 1f, Quaternion.LookRotation(Facing), .8f * Self.Scale,
                    new Color(1f, .55f, .1f), 1.2f);
                MarvelVfx.Portal(open, Quaternion.LookRotation((killer.Position - open).normalized), .8f * Self.Scale,
                    new Color(1f, .55f, .1f), 1.2f);
                hand = open;
                LastCounterRoute = "portal";
                HeroAudio.Play(HeroSound.Portal, open, .6f);
            }
            else LastCounterRoute = "direct";
            SymbioteTendril lash = Visual.CounterWhip(hand, killer);
            yield return new WaitForSeconds(.14f);
            // Checked again after 0.14 s, since the killer may have died meanwhile.
            if (killer != null && killer.Alive)
            {
                // the counter lands, stuns and throws him back
                float damage = StrangeRules.CounterDamage(Awakened);
                float before = killer.Health;
                killer.Damage(damage, UnitRef.Flat(killer.Position - Self.Position).normalized, Self);
                CounterHits++;
                // Records health actually removed: a killer at 300 struck for 500 dies and adds
                // 300.
                CounterDamage += Mathf.Max(0f, before - (killer.Alive ? killer.Health : 0f));
                if (killer.Unit && killer.Alive)
                {
                    WebStatus ks = WebStatus.For(killer);
                    // Max keeps any longer shock that is already running.
                    ks.ShockUntil = Mathf.Max(ks.ShockUntil, Time.time + 1.3f);
                    ks.SuspendBalance(1.3f);
                    killer.AddVelocity(UnitRef.Flat(killer.Position - Self.Position).normalized * 10f + Vector3.up * 3f, 14f);
                }
                HeroAudio.Play(HeroSound.Whip, killer.Position, .7f, .85f);
                Launcher.LogInfo("STRANGE_COUNTER x" + 5f + " route=" + LastCounterRoute
                    + " killer=" + killer.Id + " damage=" + damage + " stun=1.3s");
            }
            // The three bolts after the retract stop early if the killer dies or he stops being
            // Live.
            yield return new WaitForSeconds(.3f);
            if (lash != null) lash.Set(TendrilMode.Retract, lash.Target);
            // and his hands fire: three mudra bolts packed behind it
            for (int i = 0; i < 3 && killer != null && killer.Alive && Live; i++)
            {
                Bolt(killer);
                yield return new WaitForSeconds(.16f);
            }
        }

        // one bolt, from alternating hands
        internal int BoltsFired;
        /// <summary>
        /// Shared by Update's fallback attack and the counter volley. Damage is applied at once,
        /// and the wisps only draw the line. BoltsFired's parity picks the hand before it is
        /// incremented, so consecutive bolts alternate. Six wisps are placed at fifths from 0 to 1
        /// along the line.
        /// </summary>
        private void Bolt(UnitRef e)
        {
            if (e == null || !e.Alive) return;
            Vector3 from = Motor.Hand(BoltsFired % 2 == 0);
            Vector3 to = e.Torso ? e.Torso.position : e.Position;
            BoltsFired++;
            Visual.GestureR = HandGesture.Mudra;
            for (int i = 0; i <= 5; i++)
                MarvelVfx.Wisps(Vector3.Lerp(from, to, i / 5f), new Color(1f, .6f, .15f, .9f), 1,
                    .12f * Self.Scale, .35f);
            MarvelVfx.Rune(to, Quaternion.LookRotation((to - from).normalized), .4f,
                new Color(1f, .6f, .15f), .3f);
            e.Damage(StrangeRules.MagicDamage(55f, Awakened), (to - from).normalized, Self);
            HeroAudio.Play(HeroSound.Shield, to, .25f, 1.4f);
        }

        /// <summary>
        /// Runs once, guarded by finalDone. It destroys every MirrorDimension and TimeField object
        /// in the scene, whoever opened it, but dispels only illusions whose Owner is this
        /// controller.
        /// </summary>
        private void FinalDeath()
        {
            if (finalDone) return;
            finalDone = true;
            Launcher.LogInfo("STRANGE_FINAL_DEATH unit=" + Self.Id + " after " + Clock.LethalHits + " lethal hits: third eye closes, magic ends.");
            Visual.ThirdEye(false);
            if (astral) astral.End();
            foreach (MirrorDimension m in FindObjectsOfType<MirrorDimension>()) Destroy(m.gameObject);
            foreach (TimeField f in FindObjectsOfType<TimeField>()) Destroy(f.gameObject);
            foreach (StrangeIllusion i in FindObjectsOfType<StrangeIllusion>())
                if (i.Owner == this) i.SendMessage("Dispel", SendMessageOptions.DontRequireReceiver);
            Visual.Cloak.Mode = CloakMode.Idle;
        }
        /// <summary>
        /// Puts the cloak back to Idle after s seconds, whatever mode it holds by then; both the
        /// cloak guard and CloakStrike use it.
        /// </summary>
        private IEnumerator CloakReturn(float s) { yield return new WaitForSeconds(s); if (Visual && Visual.Cloak != null) Visual.Cloak.Mode = CloakMode.Idle; }
        private bool finalDone;

        // ======================================================================= behavior
        private void Update()
        {
            if (!initialized || cleaned) return;
            try
            {
            // The clock is ticked first, even on frames where nothing else happens.
            Clock.Tick(Time.time);
            // A missing or dead unit triggers Cleanup, which sets cleaned and ends all further
            // updates.
            if (Self == null || !Self.Unit || !Self.Alive) { Cleanup(); return; }
            // Outside battle or while inactive, the claim is returned every frame and FixedUpdate
            // idles because locked is false. Acquire takes the claim back once battle resumes.
            if (!World.InBattle || !Self.Active) { Unlock(); return; }
            Acquire();
            if (Time.time >= nextHistory)
            {
                // Every 0.08 s, his snapshot and the crowd for the same slot are written, the head
                // advances, and the count caps at 48.
                nextHistory = Time.time + .08f;
                history[historyHead] = new Snapshot { Pelvis = Self.Position, Facing = Facing, Time = Time.time };
                RecordCrowd(historyHead);
                historyHead = (historyHead + 1) % history.Length;
                historyCount = Mathf.Min(history.Length, historyCount + 1);
            }
            // History keeps recording while he is invulnerable, held or shocked, but no decisions
            // are made then.
            if (Clock.Invulnerable || status.Held || status.Shock) return;
            if (Time.time < think) return;
            think = Time.time + .08f;
            // The nearest enemy within 10000 becomes Target.
            Target = World.Enemies(Self, Self.Position, 10000f).OrderBy(u => (u.Position - Self.Position).sqrMagnitude).FirstOrDefault();
            if (Target == null) return;
            Vector3 to = UnitRef.Flat(Target.Position - Self.Position);
            if (to.sqrMagnitude > .01f) facing = to.normalized;
            // dist is divided by his scale, so the thresholds below grow with his size; near is
            // also scaled, while crowd is measured around the target in raw units.
            float dist = to.magnitude / Self.Scale;
            // Checks run top to bottom and the first castable one returns, so reactive spells
            // outrank control and offense. The shield needs two enemies within 7 times his scale,
            // one of them inside 3.4 times.
            var near = World.Enemies(Self, Self.Position, 7f * Self.Scale).ToArray();
            var crowd = World.Enemies(Self, Target.Position, 6f).ToArray();

            // --- reactive first: shield, portal counter, cloak
            if (near.Length >= 2 && near.Any(e => Vector3.Distance(e.Position, Self.Position) < 3.4f * Self.Scale)
                && CanCast(StrangeSpell.Shield)) { Cast(StrangeSpell.Shield); return; }
            if (dist < 2.6f && CanCast(StrangeSpell.Portal)) { Cast(StrangeSpell.Portal); return; }
            if (dist < 3f && CanCast(StrangeSpell.CloakStrike)) { Cast(StrangeSpell.CloakStrike); return; }

            // --- the whip answers big targets
            if ((Target.Health > 500f || BodySize.Ratio(Target, Self) > 1.4f)
                && dist < 10.5f && CanCast(StrangeSpell.Bands) && !Target.Unit.GetComponent<CrimsonBands>()) { Cast(StrangeSpell.Bands); return; }
            // The Bands check above needs over 500 health or 1.4 times his size, within 10.5, and
            // a target not already banded. A new whip waits until StepWhip clears the old one.
            if (dist < 8.5f && CanCast(StrangeSpell.Whip) && whip == null) { Cast(StrangeSpell.Whip); return; }

            // --- the crowd answers magic
            var pile = World.Enemies(Self, Self.Position, 12f * Self.Scale).ToArray();
            // Time slow needs two close enemies or three within 12 times his scale.
            if ((near.Length >= 2 || pile.Length >= 3) && CanCast(StrangeSpell.TimeSlow)) { Cast(StrangeSpell.TimeSlow); return; }
            if (crowd.Length >= 3 && dist < 16f && CanCast(StrangeSpell.Mirror)) { Cast(StrangeSpell.Mirror); return; }
            if (World.Enemies(Self, Self.Position, 18f * Self.Scale).Count() >= 2 && CanCast(StrangeSpell.Illusions)) { Cast(StrangeSpell.Illusions); return; }

            // --- offense
            if (dist > 9f && dist < 22f && near.Length == 0 && CanCast(StrangeSpell.Astral)) { Cast(StrangeSpell.Astral); return; }
            // Astral, just above, needs nothing within 7 times his scale.
            if (dist > 5f && dist < 14f && CanCast(StrangeSpell.PortalDrop) && Target.Health < 6000f && pile.Length >= 2) { Cast(StrangeSpell.PortalDrop); return; }
            // The fallback bolt fires at most every 0.75 s, or every 0.3 s awakened, at a target
            // within 24.
            if (dist < 24f && Time.time >= nextBolt && Clock.State != StrangeState.REWINDING && Clock.State != StrangeState.AWAKENING)
            {
                nextBolt = Time.time + .75f / (Awakened ? 2.5f : 1f);
                Bolt(Target);
            }
            } catch (Exception ex) { Launcher.WarnOnce("strange_update_" + Self.Id, "Doctor Strange action canceled: " + ex); }
        }
        private float nextBolt;

        /// <summary>
        /// Spent runs first, so the cooldown starts even when the spell then finds no ground or
        /// Apply refuses. k scales the Mirror and TimeSlow areas.
        /// </summary>
        private void Cast(StrangeSpell s)
        {
            Spent(s);
            float k = StrangeRules.Power(Awakened);
            Vector3 hand = Motor.Hand(false);
            Visual.GestureR = HandGesture.Mudra;
            Visual.GestureL = HandGesture.Mudra;
            MarvelVfx.Rune(hand, Quaternion.LookRotation(Facing), .35f * Self.Scale, new Color(1f, .6f, .15f), .7f);
            switch (s)
            {
                case StrangeSpell.Whip:
                    // With Whips at 0, 1, 2, 3 the kinds are push, pull, bind, push.
                    whipKind = Whips % 3;   // rotate: push / pull / bind
                    whip = Visual.Whip(false, Target); whipTarget = Target; whipStart = Time.time; Whips++;
                    HeroAudio.Play(HeroSound.Whip, hand, .5f); break;
                case StrangeSpell.Bands:
                    // Mass ratio of target to self, with the divisor kept at least 1.
                    float weight = HulkCombat.Mass(Target) / Mathf.Max(1f, HulkCombat.Mass(Self));
                    float slow = StrangeRules.BindSeconds(Target.Health, weight, Awakened);
                    // The tally and the small hit happen only when Apply succeeds.
                    if (CrimsonBands.Apply(Target, slow)) { Bands++; Target.Damage(StrangeRules.MagicDamage(25f, Awakened), Vector3.up, Self); } break;
                case StrangeSpell.Shield:
                    // Opens the 2.6 s ward that Gate and Hands read through guardUntil.
                    guardUntil = Time.time + 2.6f;
                    MarvelVfx.Rune(Center + Facing * .7f * Self.Scale, Quaternion.LookRotation(Facing), 1.15f * Self.Scale,
                        new Color(1f, .62f, .15f), 2.6f, Motor.Torso ? Motor.Torso.transform : null);
                    HeroAudio.Play(HeroSound.Shield, Center, .6f, .9f);
                    break;
                case StrangeSpell.Portal:
                    Vector3 to = -Facing;
                    // Looks for ground 9 times his scale behind him, turned by a random whole
                    // angle from -50 to 49 degrees, casting 20 down from 6 up. The landing keeps
                    // his current height above the floor: standing 1.0 over it, he arrives 1.0
                    // over the hit point. Without a found floor, the offset is 0.
                    if (World.GroundBelow(Self.Position + Quaternion.AngleAxis(UnityEngine.Random.Range(-50, 50), Vector3.up) * to * 9f * Self.Scale + Vector3.up * 6f, 20f, out RaycastHit fh))
                    { Teleport(Self, fh.point + Vector3.up * (Self.Position.y - (Motor.Native.FindFloor(0f) ? Motor.Native.Floor.point.y : Self.Position.y))); Portals++; }
                    break;
                case StrangeSpell.PortalDrop:
                    // The target is moved 18 units past itself on the side away from him, and 7
                    // up.
                    Vector3 over = Target.Position + UnitRef.Flat(Target.Position - Self.Position).normalized * 18f + Vector3.up * 7f;
                    Teleport(Target, over); Drops++; break;
                case StrangeSpell.Illusions:
                    int n = Awakened ? 5 : 3;
                    for (int i = 0; i < n; i++)
                    {
                        // Each spawn point is 2.4 times his scale out, at i times 360/n degrees
                        // from Facing, and is grounded by a cast of 10 from 3 up. Only successful
                        // spawns count.
                        if (World.GroundBelow(Self.Position + Quaternion.AngleAxis(i * 360f / n, Vector3.up) * Facing * 2.4f * Self.Scale + Vector3.up * 3f, 10f, out RaycastHit ih)
                            && StrangeIllusion.Spawn(this, Blueprint as UnityEngine.Object, ih.point + Vector3.up * .4f, Facing, 9f) != null) Illusions++;
                    }
                    break;
                case StrangeSpell.Mirror:
                    // Radius is 5.5 times √k, capped at 9: k = 1 gives 5.5, while k = 4 would give
                    // 11 and is held to 9.
                    MirrorDimension.Open(this, Target.Position, Mathf.Min(9f, 5.5f * Mathf.Sqrt(k)), Awakened ? 7 : 5, StrangeRules.MagicDamage(14f, Awakened)); Mirrors++; break;
                case StrangeSpell.TimeSlow:
                    // Radius is 8 times k^0.15, capped at 14; k = 1 gives 8.
                    TimeField.Open(this, Self.Position, Mathf.Min(14f, 8f * Mathf.Pow(k, .15f)), Awakened ? 6 : 4, Mathf.Pow(k, .28f)); TimeFields++; break;
                case StrangeSpell.Astral:
                    astral = AstralProjection.Begin(this, Awakened ? 8 : 6); Astrals++; break;
                case StrangeSpell.CloakStrike:
                    Visual.Cloak.Mode = CloakMode.Strike; Visual.Cloak.Focus = Target.Position; StartCoroutine(CloakReturn(.5f));
                    Target.Damage(StrangeRules.MagicDamage(35f, Awakened), Facing, Self); WebStatus.For(Target).Trip(Self); CloakStrikes++; break;
            }
        }

        /// <summary>
        /// Moves every body, kinematic ones too, by the same delta, keeping the pose. Other units
        /// keep at most 4 of speed per body, while his own velocity is untouched. SyncTransforms
        /// lets physics queries later in the same step see the new positions.
        /// </summary>
        private void Teleport(UnitRef u, Vector3 dest)
        {
            Vector3 from = u.Position;
            MarvelVfx.Portal(from + Vector3.up * .9f * u.Scale, Quaternion.LookRotation(Facing), 1.1f * u.Scale, new Color(1f, .55f, .1f), 1f);
            MarvelVfx.Portal(dest + Vector3.up * .9f * u.Scale, Quaternion.LookRotation(Facing), 1.1f * u.Scale, new Color(1f, .55f, .1f), 1f);
            Vector3 delta = dest - from;
            foreach (Rigidbody b in u.Bodies)
                if (b) { b.position += delta; if (!b.isKinematic && u != (UnitRef)Self) b.velocity = Vector3.ClampMagnitude(b.velocity, 4f); }
            Physics.SyncTransforms();
            HeroAudio.Play(HeroSound.Portal, dest, .55f);
        }

        /// <summary>
        /// Runs only while the claim is held, so it stops as soon as Unlock clears locked.
        /// </summary>
        private void FixedUpdate()
        {
            if (!initialized || cleaned || Self == null || !Self.Alive || !World.InBattle || !locked) return;
            try
            {
            // The rewind branch comes before the held and shock checks, and it persists while
            // counterPending is still true.
            if (Clock.State == StrangeState.REWINDING || Clock.State == StrangeState.AWAKENING || counterPending) { StepRewind(); Motor.Limit(); return; }
            if (status.Held || status.Shock) { Motor.Limit(); return; }
            Motor.Turn(Facing);
            Visual.Forward = Facing;
            bool moving = false;
            float s = Self.Scale;
            // While the projection is active, the body stands in place with no approach.
            if (astral && astral.Active) { Motor.Hold(Facing, .45f, true, 25f); Motor.Gait(Facing, 0, .45f); Motor.Limit(); return; }
            float dist = Target != null && Target.Alive ? Vector3.Distance(Target.Position, Self.Position) / s : 0;
            Vector3 approach = Vector3.zero;
            // Keeps a band of 4.5 to 9.5 scale units: farther out he closes along Facing, nearer
            // he backs off, and in between he stands.
            if (Target != null) { if (dist > 9.5f) approach = Facing; else if (dist < 4.5f) approach = -Facing; }
            moving = approach.sqrMagnitude > .01f;
            Motor.Hold(Facing, 1f, !moving);
            if (moving)
            {
                // an agile gait: driven and partly hovering, lighter than gravity
                Motor.Drive(approach, 6.2f, Target);
                Motor.Native.Hover(Self.Position + Vector3.up * 0f, approach * 6.2f);
                // Adds upward acceleration of 35% of gravity's magnitude; Physics.gravity.y is
                // negative, so its negation points up.
                Motor.Native.Accelerate(Vector3.up * -Physics.gravity.y * 0.35f);
                Motor.Gait(Facing, 0f, .9f, true);
                // Only Idle becomes Billow, so a Guard or Strike cloak keeps its mode; the else
                // branch only returns Billow to Idle.
                if (Visual.Cloak.Mode == CloakMode.Idle) Visual.Cloak.Mode = CloakMode.Billow;
            }
            else
            {
                Motor.Gait(Facing, 0f, 1f);
                if (Visual.Cloak.Mode == CloakMode.Billow) Visual.Cloak.Mode = CloakMode.Idle;
            }
            // Whip and hands are stepped after the gait, and the motor is limited once at the end.
            StepWhip();
            Hands();
            Motor.Limit();
            } catch (Exception ex) { Launcher.WarnOnce("strange_fixed_" + Self.Id, "Doctor Strange physical action canceled: " + ex); }
        }

        // gestures: mudra, a ward, or the line of fire
        private void Hands()
        {
            // While the whip is out or the ward holds, the right hand reaches further forward and
            // higher, and Pose gets 150 instead of 80. Otherwise both gestures go Relaxed.
            Vector3 c = Center;
            Vector3 side = Vector3.Cross(Vector3.up, Facing);
            float s = Self.Scale;
            bool firing = whip != null || Time.time < guardUntil;
            Motor.Pose(Motor.Right, c + Facing * (firing ? .62f : .32f) * s + side * .18f * s + Vector3.up * (firing ? .12f : -.05f) * s, firing ? 150 : 80);
            Motor.Pose(Motor.Left, c + Facing * .3f * s - side * .3f * s + Vector3.up * .05f * s, 80);
            if (!firing) { Visual.GestureR = HandGesture.Relaxed; Visual.GestureL = Time.time < guardUntil ? HandGesture.Mudra : HandGesture.Relaxed; }
        }

        // the shared whip: reach, latch, carry
        private void StepWhip()
        {
            if (whip == null) return;
            // After 0.16 s, a reaching whip latches if its tip is within 1.5 times max(1, target
            // scale) of the target body. It then deals one hit and applies its kind. A held whip
            // lets go at 0.55 s, and any whip ends at 1.2 s or when the target dies. Clearing whip
            // frees Update to cast the next one.
            float age = Time.time - whipStart;
            if (whipTarget == null || !whipTarget.Alive || age > 1.2f)
            {
                whip.Set(TendrilMode.Retract, whip.Target); whip = null; return;
            }
            if (age > .16f && whip.Mode == TendrilMode.Reach)
            {
                Rigidbody tb = HulkMotor.Body(whipTarget.Torso) ?? whipTarget.TargetBody;
                if (tb && Vector3.Distance(whip.Tip, tb.position) < 1.5f * Mathf.Max(1f, whipTarget.Scale))
                {
                    whip.Grab(tb, tb.position);
                    float damage = StrangeRules.MagicDamage(150f, Awakened);
                    whipTarget.Damage(damage, UnitRef.Flat(whipTarget.Position - Self.Position).normalized, Self);
                    WhipHits++;
                    // three whips: PULL brings him in, BIND holds him, the rest push him away
                    if (whipKind == 1 && whipTarget.Unit && whipTarget.Alive)
                        whipTarget.AddVelocity((Self.Position - whipTarget.Position).normalized * 6f + Vector3.up * 2f, 8f);
                    else if (whipKind == 2 && whipTarget.Unit && whipTarget.Alive)
                        WebStatus.For(whipTarget).SnareUntil = Time.time + 1.5f;
                    else if (whipTarget.Unit && whipTarget.Alive)
                        whipTarget.AddVelocity(UnitRef.Flat(whipTarget.Position - Self.Position).normalized * 3f, 6f);
                    NativeTabsVfx.Spawn(NativeAssetKind.Impact, tb.position, .7f, .4f);
                }
            }
            if (age > .55f && whip.Mode == TendrilMode.Hold) { whip.Set(TendrilMode.Retract, whip.Target); whip = null; }
        }

        // ------------------------------------------------------------ end of life
        private void Cleanup()
        {
            // Runs once, when the unit is gone or dead. cleaned is set first so no update runs
            // again. It then retracts the whip, ends the projection, returns the claim, forgets
            // the hooks and closes the third eye.
            if (cleaned) return;
            cleaned = true;
            if (whip != null) whip.Set(TendrilMode.Retract, whip.Target);
            if (astral) astral.End();
            Unlock();
            if (Self != null) MarvelHooks.Forget(Self);
            if (Motor != null) Motor.Dispose(false);
            if (Visual) Visual.ThirdEye(false);
            Launcher.LogInfo("STRANGE_DOWN unit=" + (Self != null ? Self.Id : 0) + " lethalHits=" + Clock.LethalHits);
        }
        /// <summary>
        /// Only returns the claim. If the component is enabled again while in battle, Update takes
        /// the claim back.
        /// </summary>
        private void OnDisable() { if (!cleaned) Unlock(); }
        private void OnDestroy()
        {
            // Skipped after Cleanup. Otherwise it returns the claim and forgets the hooks, passing
            // whether the unit is alive to Motor.Dispose.
            if (cleaned) return;
            Unlock();
            if (Self != null) MarvelHooks.Forget(Self);
            if (Motor != null) Motor.Dispose(Self != null && Self.Alive);
            cleaned = true;
        }
    }
}
