/*
 * Drives one combat unit's fighting behaviour through decisions each frame and physics each fixed
 * step. Update picks the nearest reachable enemy every 0.07 s and starts the first move that fits.
 * FixedUpdate then moves and poses the body through AgileMotor, handing each move to its step
 * method via Act. The shared state is Move, Acting, actStart/actEnd, the per-move cooldown table
 * and the struck set. Initialize must run first, and Acquire must hold the control lock before
 * FixedUpdate does anything. Damage can disrupt the unit, which blocks symbiote moves for a while.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace MarvelPrototype
{
    /// <summary>
    /// Unity runs this behaviour after behaviours with a lower execution order value in each update
    /// phase.
    /// </summary>
    [DefaultExecutionOrder(24)]
    public sealed class VenomController : MonoBehaviour
    {
        /// <summary>
        /// Self is the controlled unit; Target is re-chosen by Choose on every decision tick and
        /// may be null.
        /// </summary>
        internal UnitRef Self, Target;
        internal AgileMotor Motor;
        internal VenomVisual Visual;
        internal WolverineBody Body;

        /// <summary>
        /// locked and overridden record whether Acquire has taken the control lock and raised
        /// PhysicsOverrides, so that Unlock undoes each exactly once; cleaned is set by Die or
        /// OnDestroy and stops all further work.
        /// </summary>
        SpiderAbilityControl control;
        WebStatus status;
        bool locked, overridden, initialized, cleaned;

        /// <summary>
        /// Move and Acting describe the current action; actStart is the zero point for the elapsed
        /// time Act uses, and Update ends the action once Time.time reaches actEnd.
        /// </summary>
        internal VenomMove Move;
        internal bool Acting;
        float actStart, actEnd;
        /// <summary>
        /// Maps a move to the Time.time before which Can refuses it; a move with no entry is always
        /// ready.
        /// </summary>
        readonly Dictionary<VenomMove, float> ready = new Dictionary<VenomMove, float>();
        /// <summary>
        /// Ids of units already hit in the current swing or contact, so each unit is struck once
        /// per window; cleared by Begin, FinishAction and at the start of every claw swing.
        /// </summary>
        readonly HashSet<int> struck = new HashSet<int>();
        /// <summary>
        /// lastDamage starts at -100 so that regeneration treats the start of a fight as long after
        /// the last damage; lastHit paces the strikes while latched.
        /// </summary>
        float think, staggerUntil, maxHp, lastDamage = -100f, lastHit;
        internal float DisruptedUntil;
        internal bool Disrupted => Time.time < DisruptedUntil;
        /// <summary>
        /// While this holds, both Update and FixedUpdate end any running action every frame.
        /// </summary>
        bool Disabled => (status && (status.Held || status.Shock))
                         || Time.time < staggerUntil
                         || (Self.Main && Self.Main.isKinematic);
        internal string LastWeakness = "";

        int combo;
        /// <summary>
        /// Falls back to the unit's forward when the stored facing is near zero (squared length
        /// 0.01 or less), for example before it is first set.
        /// </summary>
        internal Vector3 Facing => facing.sqrMagnitude > 0.01f ? facing : (Self != null ? Self.Forward : Vector3.forward);
        Vector3 facing;
        /// <summary>
        /// Set by Leap only when the motor accepts the jump; FixedUpdate clears it on landing.
        /// </summary>
        bool airborne;
        float launched;

        /// <summary>
        /// Must be called before Update or FixedUpdate do anything, because both return early until
        /// initialized is set.
        /// </summary>
        internal void Initialize(UnitRef u, VenomVisual v, WolverineBody body)
        {
            Self = u;
            Visual = v;
            Body = body;
            // Motor limits for this unit; the motor is created once here and disposed in Die or
            // OnDestroy.
            Motor = new AgileMotor(u) { MaxSpeed = 12.5f, MaxUp = 9.5f, Reach = 0.82f, Leg = 1.08f };
            facing = u.Forward;
            control = SpiderAbilityControl.For(u);
            status = WebStatus.For(u);
            // Starting maximum health, 3800 when the unit data has none; Regenerate re-reads it
            // every frame.
            maxHp = R.Get(u.Data, "maxHealth", 3800f);
            // Routes every hit on the unit to OnDamaged; Die and OnDestroy remove the subscription
            // with Forget.
            MarvelHooks.Observe(u, OnDamaged);
            initialized = true;
        }

        /// <summary>
        /// Called every battle frame from Update; the flags make the lock and the override
        /// increment happen once until Unlock, while Motor.Begin runs on every call.
        /// </summary>
        void Acquire()
        {
            if (!locked)
            {
                control.Acquire(true);
                locked = true;
            }
            if (!overridden)
            {
                status.PhysicsOverrides++;
                overridden = true;
            }
            Motor.Begin();
        }

        /// <summary>
        /// Releases only what Acquire took; the override counter is clamped at zero so it never
        /// goes negative.
        /// </summary>
        void Unlock()
        {
            if (locked && control) control.Release(true);
            locked = false;
            if (overridden && status) status.PhysicsOverrides = Math.Max(0, status.PhysicsOverrides - 1);
            overridden = false;
        }

        /// <summary>
        /// Current health from the unit data, falling back to maxHp when the key is missing.
        /// </summary>
        float Hp => R.Get(Self.Data, "health", maxHp);

        /// <summary>
        /// Ignores hits after cleanup and hits with zero or negative damage; otherwise it records
        /// the time, which restarts the regeneration delay.
        /// </summary>
        void OnDamaged(MarvelHit hit)
        {
            if (cleaned || hit.Damage <= 0f) return;
            lastDamage = Time.time;
            var weak = Weakness(hit);
            if (weak != VenomWeakness.None)
            {
                // The disruption length comes from VenomRules for the classified kind, and the
                // body component gets the same end time.
                DisruptedUntil = Time.time + VenomRules.DisruptFor(weak);
                Disruptions++;
                LastWeakness = weak.ToString();
                if (Body) Body.DisruptedUntil = DisruptedUntil;
                Visual.Disrupted = true;
                // Tendrils are retracted and any grab is dropped, since Can refuses symbiote moves
                // for as long as the disruption lasts.
                Visual.RetractAll();
                ReleaseGrab(false);
                HeroAudio.Play(HeroSound.VenomRoar, Self.Position, 0.5f, 1.35f);
                // A half-second stagger makes Disabled true, so the next Update and FixedUpdate
                // end the current action.
                staggerUntil = Time.time + 0.5f;
                Launcher.LogInfo($"VENOM_DISRUPTED by {weak} unit={Self.Id}");
            }
            // The body receives the health fraction; Max(1, maxHp) keeps the division defined when
            // maxHp is zero.
            if (Body) Body.Damaged(hit, Hp / Mathf.Max(1f, maxHp));
            // A hit of 320 or more staggers for 0.25 s unless latched, and Max keeps any longer
            // stagger already running.
            if (hit.Damage >= 320f && !latch) staggerUntil = Mathf.Max(staggerUntil, Time.time + 0.25f);
        }

        /// <summary>
        /// Builds one lowercase text from the damager's transform names up the parent chain, the
        /// damager's component type names, the hitting unit's blueprint name and the current attack
        /// tag, then hands it to VenomRules.Classify.
        /// </summary>
        internal static VenomWeakness Weakness(MarvelHit hit)
        {
            StringBuilder s = new StringBuilder();
            // The 400-character limit is checked before each name is appended, so the text can
            // exceed 400 by one name.
            if (hit.Damager)
                for (Transform t = hit.Damager.transform; t && s.Length < 400; t = t.parent)
                    s.Append(t.name).Append(' ');
            if (hit.Damager)
                foreach (var b in hit.Damager.GetComponents<MonoBehaviour>())
                    if (b) s.Append(b.GetType().Name).Append(' ');
            if (hit.Attacker != null && hit.Attacker.Unit)
            {
                UnityEngine.Object bp = R.Get(hit.Attacker.Unit, "unitBlueprint") as UnityEngine.Object;
                if (bp) s.Append(bp.name).Append(' ');
            }
            if (MarvelAttackTag.Current != null)
                s.Append(MarvelAttackTag.Current);
            return VenomRules.Classify(s.ToString().ToLowerInvariant());
        }

        // ---------------------------------------------------------- decision
        void Update()
        {
            // No work before Initialize or after cleanup.
            if (!initialized || cleaned) return;
            try
            {
                // A missing or dead unit triggers Die, which sets cleaned, so this path runs only
                // once.
                if (Self == null || !Self.Unit || !Self.Alive) { Die(); return; }
                // Outside battle, or while the unit is inactive, the action is ended and control
                // released so that other code can move the unit.
                if (!World.InBattle || !Self.Active)
                {
                    FinishAction();
                    Unlock();
                    return;
                }
                // Calling this every frame re-takes control after an Unlock; the flags keep repeat
                // calls from stacking.
                Acquire();
                Visual.Disrupted = Disrupted;
                // Regeneration runs before the Disabled check, so the unit heals even while held,
                // shocked or staggered.
                Regenerate();

                if (Disabled) { FinishAction(); return; }

                // The timed end of an action is checked every frame, not only on decision ticks.
                if (Acting && Time.time >= actEnd) FinishAction();

                // Decisions run at most every 0.07 s, roughly 14 times a second.
                if (Time.time < think) return;
                think = Time.time + 0.07f;

                Target = Choose();
                if (Target == null) { Visual.Maw(false); return; }

                Vector3 toTarget = UnitRef.Flat(Target.Position - Self.Position);
                // Facing is left alone during WallClimb, because StepClimb turns the unit to face
                // the wall.
                if (toTarget.sqrMagnitude > 0.01f && Move != VenomMove.WallClimb)
                    facing = toTarget.normalized;

                // While acting, only the facing is refreshed and no new move is chosen.
                if (Acting) return;

                // Flat distance measured in body scales: 6 units at scale 1.5 gives 4, which is
                // inside grab range (3.2 to 9.5) but below leap range (5 to 15).
                float belt = toTarget.magnitude / Self.Scale;
                // Size of the target relative to this unit; it feeds the maul fallback, the latch
                // rule and the claw reach.
                float toughness = BodySize.Ratio(Target, Self);
                int crowded = World.Enemies(Self, Self.Position, 9f * Self.Scale).Count();
                // Below 55% health this counts as low, which allows Devour on targets of any
                // health.
                bool low = Hp / maxHp < 0.55f;

                // Moves are tried in priority order: roar, maul, wall climb, devour, barrage,
                // leap, grab, claws; the first one whose checks pass starts and ends the tick.
                if (crowded >= 3 && Can(VenomMove.Roar)) { Begin(VenomMove.Roar); return; }
                // MaulAim also writes maulAim, the point that StepMaul and MaulImpact later use.
                if (Can(VenomMove.SymbioteMaul) && MaulAim(toughness, out maulAim))
                {
                    Begin(VenomMove.SymbioteMaul);
                    return;
                }
                // Wall behind -> climb attempt
                if (!World.ClearPath(Self, Self.Position + Vector3.up * 0.5f, Target.Position, Target)
                    && Can(VenomMove.WallClimb) && FindWall())
                { Begin(VenomMove.WallClimb); return; }

                if (belt < 2.21f && Can(VenomMove.Devour))
                {
                    // Devour needs the self health to be low or the target below 600, and a target
                    // that is not big enough for VenomRules.Latch.
                    if ((low || Target.Health < 600f) && !VenomRules.Latch(toughness)) { Begin(VenomMove.Devour); return; }
                }

                // Barrage needs at least two enemies within 7.5 scaled units.
                if (World.Enemies(Self, Self.Position, 7.5f * Self.Scale).Count() >= 2
                    && Can(VenomMove.TendrilBarrage))
                { Begin(VenomMove.TendrilBarrage); return; }

                // The leap also needs a clear path from the feet, unlike the climb check above,
                // which tests from half a unit up.
                if (belt >= 5f && belt <= 15f && Can(VenomMove.PredatorLeap) && World.ClearPath(Self, Self.Position, Target.Position, Target))
                { Begin(VenomMove.PredatorLeap); return; }

                if (belt >= 3.2f && belt <= 9.5f && Can(VenomMove.SymbioteGrab))
                { Begin(VenomMove.SymbioteGrab); return; }

                // Reach grows with target size: ratio 1 gives 2.0 and ratio 2 gives 2.3. Every
                // fourth claw attack (combo 3, 7, ...) is a flurry, and combo advances only when
                // the move actually starts.
                if (belt <= 1.7f + 0.3f * toughness)
                {
                    var pick = combo % 4 == 3 ? VenomMove.ClawFlurry : VenomMove.Claws;
                    if (Can(pick)) { combo++; Begin(pick); }
                }
            }
            catch (Exception e)
            {
                // One warning per unit key; the action is ended and the next frame decides again.
                Launcher.WarnOnce($"venom_update_{Self.Id}", "Venom action canceled: " + e);
                FinishAction();
            }
        }

        /// <summary>
        /// Scores each enemy by distance plus a 6-unit penalty when the path is blocked, so a
        /// blocked enemy 8 away (score 14) loses to a clear one 12 away; returns null when there
        /// are no enemies.
        /// </summary>
        UnitRef Choose()
        {
            // nearest living enemy, preferring a clear path
            return World.Enemies(Self, Self.Position, 10000f)
                        .OrderBy(u => Vector3.Distance(u.Position, Self.Position)
                                      + (World.ClearPath(Self, Self.Position, u.Position, u) ? 0 : 6))
                        .FirstOrDefault();
        }

        bool Can(VenomMove m)
        {
            // While disrupted, moves that VenomRules marks as needing the symbiote are refused
            // whatever their cooldown.
            if (Disrupted && VenomRules.NeedsSymbiote(m)) return false;
            return !(ready.TryGetValue(m, out float t) && Time.time < t);
        }

        /// <summary>
        /// The cooldown starts when the move begins, not when it ends, and the struck set is
        /// cleared so that earlier hits do not block this move.
        /// </summary>
        void Begin(VenomMove m)
        {
            Move = m;
            Acting = true;
            actStart = Time.time;
            actEnd = Time.time + VenomRules.Duration(m);
            ready[m] = Time.time + VenomRules.Cooldown(m);
            struck.Clear();
            switch (m)
            {
                case VenomMove.Roar:
                    Roars++;
                    // Tendrils spread and the maw opens; Act closes both after 1.3 s, and
                    // FinishAction does so if the roar is cut short.
                    Visual.SpreadAll(true);
                    Visual.Maw(true);
                    HeroAudio.Play(HeroSound.VenomRoar, Self.Position, 0.85f, 1.0f);
                    Fear();
                    break;
                case VenomMove.PredatorLeap:
                    Leaps++;
                    // The leap aims at the target's torso when it has one, else at its position.
                    Leap(Target.Torso ? Target.Torso.position : Target.Position);
                    break;
                case VenomMove.SymbioteGrab:
                    // StartGrab can set Acting back to false at once, but the cooldown set above
                    // still applies.
                    StartGrab();
                    break;
                case VenomMove.TendrilBarrage:
                    // Queues up to four of the nearest enemies within 7.5 scaled units; Act sends
                    // the first tendril at once, since nextBarrage is now.
                    barrage.Clear();
                    barrage.AddRange(World.Enemies(Self, Self.Position, 7.5f * Self.Scale)
                        .OrderBy(u => Vector3.Distance(u.Position, Self.Position)).Take(4));
                    barrageIndex = 0;
                    nextBarrage = Time.time;
                    Barrages++;
                    HeroAudio.Play(HeroSound.Whip, Self.Position, 0.4f, 0.8f);
                    break;
                case VenomMove.Devour:
                    Visual.Maw(true);
                    break;
                case VenomMove.WallClimb:
                    Climbs++;
                    // climbTop is reset here and raised by StepClimb while gripping.
                    climbTop = 0f;
                    break;
                case VenomMove.SymbioteMaul:
                    Mauls++;
                    // Cleared so that MaulImpact fires exactly once for this maul.
                    maulLanded = false;
                    // The maul visual is attached to the right hand and starts ungrown at the
                    // hand, with a fist radius of 0.75 scaled.
                    if (Visual.Maul && Motor.Right)
                    {
                        Visual.Maul.Hand = Motor.Right.transform;
                        Visual.Maul.Growth = 0f;
                        Visual.Maul.Fist = Visual.Maul.Bend = Motor.Right.position;
                        Visual.Maul.FistRadius = 0.75f * Self.Scale;
                        Visual.Maul.Show(true);
                    }
                    Visual.Maw(true);
                    HeroAudio.Play(HeroSound.VenomRoar, Self.Position, 0.45f, 0.8f);
                    break;
            }
            // Claw moves add a slash sound with a random pitch between 0.75 and 0.95.
            if (m == VenomMove.Claws || m == VenomMove.ClawFlurry)
                HeroAudio.Play(HeroSound.Slash, Self.Position, 0.35f, UnityEngine.Random.Range(0.75f, 0.95f));
        }

        void Leap(Vector3 aim)
        {
            // The launch velocity comes from HulkCombat.Ballistic with two fixed arguments;
            // airborne and launched are set only if the motor accepts the jump.
            Vector3 v = HulkCombat.Ballistic(Self.Position, aim, 14f, 10f);
            if (Motor.Jump(v))
            {
                airborne = true;
                launched = Time.time;
            }
        }

        void Regenerate()
        {
            // Max(1, ...) keeps the health fraction below defined if the data reports zero maximum
            // health.
            maxHp = Mathf.Max(1f, R.Get(Self.Data, "maxHealth", maxHp));
            float hp = Hp;
            // The regeneration rate depends on the health fraction, the seconds since the last
            // damage and disruption.
            float regen = VenomRules.Regen(maxHp, hp / maxHp, Time.time - lastDamage, Disrupted);
            if (regen > 0)
            {
                // The heal is rate times frame time, capped at the missing health: at 3800 max and
                // 3700 current, a rate of 200 for 0.02 s adds 4.
                float add = Mathf.Min(maxHp - hp, regen * Time.deltaTime);
                if (add > 0) { R.Set(Self.Data, "health", hp + add); Healed += add; }
            }
        }

        internal void Heal(float amount)
        {
            // Non-positive amounts are ignored, and at full health the capped amount is zero, so
            // nothing is written.
            if (amount <= 0) return;
            float hp = Hp;
            float add = Mathf.Min(maxHp - hp, amount);
            if (add <= 0) return;
            R.Set(Self.Data, "health", hp + add);
            Healed += add;
        }

        // -------------------------------------------------------------- Fear
        void Fear()
        {
            // The enemy list is copied first so that applying fear and pushes cannot disturb the
            // enumeration. Mass ratio uses own mass floored at 1, and steady is true for units
            // that have a MarvelCharacter component.
            foreach (var u in World.Enemies(Self, Self.Position, 9f * Self.Scale).ToArray())
            {
                float ratio = HulkCombat.Mass(u) / Mathf.Max(1, HulkCombat.Mass(Self));
                bool steady = u.Unit.GetComponent<MarvelCharacter>();
                float fear = VenomRules.FearSeconds(u.Health, ratio, steady);
                if (fear > 0)
                {
                    SymbioteFear.Apply(u, Self, fear);
                    Feared++;
                }
                // Toppled units lose balance for 0.9 s and are pushed 3.5 outward and 1.2 up.
                if (VenomRules.Topples(u.Health, ratio))
                {
                    WebStatus.For(u).SuspendBalance(0.9f);
                    u.AddVelocity(UnitRef.Flat(u.Position - Self.Position).normalized * 3.5f + Vector3.up * 1.2f, 5f);
                }
            }
            MarvelVfx.Wisps(Visual.Mouth, new Color(0.08f, 0.08f, 0.12f, 0.8f), 14, 0.5f * Self.Scale, 1.2f);
        }

        // -------------------------------------------------- Symbiote Maul
        Vector3 maulAim;
        /// <summary>
        /// maulAim is chosen by MaulAim and read by StepMaul and MaulImpact; maulLanded makes the
        /// impact happen once per maul.
        /// </summary>
        bool maulLanded;

        /// <summary>
        /// Candidates are enemies within 11 scaled units but at least 2.2 away on the flat. Each
        /// candidate counts the candidates, itself included, within 0.8R, which is 3.04 at scale 1.
        /// The densest cluster wins, and with fewer than 3 it falls back to the target only when
        /// the target is at least 1.8 times larger.
        /// </summary>
        bool MaulAim(float targetRatio, out Vector3 aim)
        {
            aim = Vector3.zero;
            float s = Self.Scale;
            // This local R hides the R helper class inside the method; the 3.8-scale radius
            // matches the one MaulImpact uses.
            float R = 3.8f * s;
            int best = 0;
            UnitRef pick = null;
            var enemies = World.Enemies(Self, Self.Position, 11f * s)
                               .Where(e => UnitRef.Flat(e.Position - Self.Position).magnitude
                                           >= 2.2f * s).ToArray();
            foreach (var e in enemies)
            {
                int n = enemies.Count(o => UnitRef.Flat(o.Position - e.Position).magnitude <= R * 0.8f);
                // The strict comparison keeps the first candidate on ties.
                if (n > best) { best = n; pick = e; }
            }
            if (pick == null) return false;
            if (best < 3)
            {
                if (targetRatio < 1.8f || Target == null
                    || !enemies.Contains(Target))
                    return false;
            }
            // In the fallback the cluster is centred on the target, so it may contain only the
            // target.
            if (best < 3) pick = Target;
            var cluster = enemies.Where(o => UnitRef.Flat(o.Position - pick.Position).magnitude <= R * 0.8f).ToArray();
            Vector3 sum = Vector3.zero;
            foreach (var k in cluster) sum += k.Position;
            // The aim is the centroid of the cluster; three enemies at (0,0,6), (2,0,6) and
            // (1,0,8) give (1,0,6.67).
            aim = sum / cluster.Length;
            // Snaps the aim to the ground found by a ray starting 4 above it and reaching 12 down,
            // unless that ray first hits a unit's collider.
            if (Physics.Raycast(aim + Vector3.up * 4f, Vector3.down,
                    out RaycastHit ground, 12f, ~0, QueryTriggerInteraction.Ignore)
                && World.Get(ground.collider) == null)
                aim = ground.point;
            return true;
        }

        /// <summary>
        /// t is the time since the action began, c the torso and r the side vector. From 0 to 0.6 s
        /// the maul grows toward a windup point above and behind; from 0.6 to 0.85 s the fist
        /// follows a quadratic curve through a raised midpoint to the aim; after that it lands once
        /// and shrinks back to the hand.
        /// </summary>
        void StepMaul(float t, Vector3 c, Vector3 r)
        {
            VenomMaul maul = Visual.Maul;
            // Without the maul visual or a right arm body the maul cannot be animated, so the
            // action ends.
            if (!maul || !Motor.Right) { FinishAction(); return; }
            float s = Self.Scale;
            Vector3 hand = Motor.Right.position;

            Vector3 toAim = UnitRef.Flat(maulAim - Self.Position);
            if (toAim.sqrMagnitude > 0.01f) facing = toAim.normalized;
            Motor.Hold(Facing, 0.8f, true, -8f);
            Motor.Native.Gait(Facing, 0f, 0.8f, false);

            Vector3 windup = c + Vector3.up * 3.6f * s
                             - Facing * 1.1f * s + r * 0.5f * s;
            const float g = 0.6f, st = 0.85f; // windup, stab
            if (t < g)
            {
                float k = Mathf.SmoothStep(0f, 1f, t / g);
                maul.Growth = k;
                maul.Fist = Vector3.Lerp(hand, windup, k);
                maul.Bend = Vector3.Lerp(hand, hand + Vector3.up * 1.6f * s - Facing * 0.4f * s, k);
                Motor.Pose(Motor.Right, c + Vector3.up * 0.7f * s + r * 0.35f * s - Facing * 0.2f * s, 220f);
                Motor.Pose(Motor.Left, c - r * 0.6f * s + Facing * 0.3f * s, 120f);
                return;
            }
            if (t < st)
            {
                float k = (t - g) / (st - g);
                // Squaring k makes the fist start slowly and speed up into the ground.
                k = k * k;
                Vector3 peak = (windup + maulAim) * 0.5f + Vector3.up * 2.6f * s;
                maul.Growth = 1f;
                maul.Fist = (1f - k)*(1f - k) * windup + 2f * (1f - k) * k * peak + k * k * maulAim
                            + Vector3.up * maul.FistRadius * 0.6f;
                maul.Bend = c + Vector3.up * 2.4f * s + Facing * Vector3.Distance(c, maulAim) * 0.35f;
                Motor.Pose(Motor.Right, c + Facing * 0.9f * s + Vector3.up * 0.25f * s, 240f);
                return;
            }
            if (!maulLanded)
            {
                maulLanded = true;
                MaulImpact();
            }
            // Retraction starts 0.35 s after landing and takes 0.6 s: at t = 1.5, w = 0.5, and
            // smoothstep keeps it at 0.5.
            float w = Mathf.Clamp01((t - st - 0.35f) / 0.6f);
            w = Mathf.SmoothStep(0f, 1f, w);
            maul.Growth = 1f - w;
            maul.Fist = Vector3.Lerp(maulAim + Vector3.up * maul.FistRadius * 0.6f, hand, w);
            maul.Bend = Vector3.Lerp(c + Vector3.up * 2.4f * s + Facing * Vector3.Distance(c, maulAim) * 0.35f, hand, w);
            Motor.Pose(Motor.Right, c + Facing * 0.7f * s, 180f);
        }

        /// <summary>
        /// Every enemy within R of the aim takes the maul damage scaled by the falloff. It is
        /// pushed outward along the flat direction from the aim, or along Facing when it stands
        /// within 0.05 of the aim.
        /// </summary>
        void MaulImpact()
        {
            float s = Self.Scale;
            float R = 3.8f * s;
            float ownMass = Mathf.Max(1, HulkCombat.Mass(Self));
            foreach (var u in World.Enemies(Self, maulAim, R).ToArray())
            {
                Vector3 d = UnitRef.Flat(u.Position - maulAim);
                float dist = d.magnitude;
                d = dist > 0.05f ? d / dist : Facing;

                float k = VenomRules.MaulFalloff(dist, R);
                Strike(u, VenomRules.Damage(VenomMove.SymbioteMaul) * k,
                       u.Torso ? u.Torso.position : u.Position, d + Vector3.up);
                MaulHits++;
                if (u.Alive)
                {
                    float ratio = HulkCombat.Mass(u) / ownMass;
                    // Knockback shrinks from 17 to 5 as the mass ratio rises to 4, then is scaled
                    // by falloff; at ratio 2 and full falloff the kick is 11 outward and 15.6 up.
                    float kick = Mathf.Lerp(17f, 5f,
                                            Mathf.Clamp01(ratio / 4f)) * k;
                    WebStatus.For(u).SuspendBalance(2.6f);
                    u.AddVelocity(d * kick + Vector3.up * (9f + kick * 0.6f), 32f);
                }
            }
            NativeTabsVfx.Spawn(NativeAssetKind.Dust, maulAim, 3f * s, 1.6f, null);
            MarvelVfx.Rune(maulAim + Vector3.up * 0.06f, Quaternion.Euler(90f, 0, 0),
                           R, new Color(0.05f, 0.05f, 0.08f, 0.9f), 0.45f);
            MarvelVfx.Wisps(maulAim + Vector3.up * 0.4f, new Color(0.05f, 0.05f, 0.08f, 0.9f), 18, R * 0.5f, 1.1f);
            HeroAudio.Play(HeroSound.Slash, maulAim, 0.9f, 0.45f);
            HeroAudio.Play(HeroSound.Growl, Self.Position, 0.6f, 0.7f);
            // MaulHits in this log is the running total over all mauls, not only this impact.
            Launcher.LogInfo($"VENOM_MAUL unit={Self.Id} at={maulAim} radius={R:F1} hits={MaulHits}");
        }

        // ------------------------------------------ Symbiote Grab (reach)
        SymbioteTendril grabTendril;
        /// <summary>
        /// grabbed is the held unit; pullSelf decides whether this unit flies to the target instead
        /// of hauling it; grabPhase counts seconds since the tendril gripped.
        /// </summary>
        UnitRef grabbed;
        bool pullSelf;
        float grabPhase;

        /// <summary>
        /// Uses a free tendril; with none, or no target, Acting is cleared at once. The tendril
        /// reaches for the torso, and the mass and size rules decide the pull direction.
        /// </summary>
        void StartGrab()
        {
            grabTendril = Visual.Free();
            if (grabTendril == null || Target == null) { Acting = false; return; }
            Grabs++;
            grabbed = Target;
            grabPhase = 0f;
            pullSelf = VenomRules.PullSelf(HulkCombat.Mass(Target), HulkCombat.Mass(Self),
                                           BodySize.Ratio(Target, Self));
            grabTendril.Set(TendrilMode.Reach, Target.Torso ? Target.Torso.position : Target.Position);
            HeroAudio.Play(HeroSound.Whip, Self.Position, 0.45f, 1.0f);
        }

        /// <summary>
        /// Hits are sorted nearest first; unit colliders and non-kinematic rigidbodies are skipped,
        /// so the first static or kinematic surface counts as the wall.
        /// </summary>
        static bool WallRay(Vector3 origin, Vector3 dir, float dist, out RaycastHit wall)
        {
            foreach (var hit in Physics.RaycastAll(origin, dir, dist, ~0, QueryTriggerInteraction.Ignore)
                                       .OrderBy(x => x.distance))
            {
                if (World.Get(hit.collider) != null) continue;
                if (hit.collider.attachedRigidbody && !hit.collider.attachedRigidbody.isKinematic) continue;
                wall = hit;
                return true;
            }
            wall = default;
            return false;
        }

        /// <summary>
        /// Casts 6 scaled units from the torso straight ahead and 35 degrees to each side. Wall
        /// height comes from a 25-unit ray down, started 20 above a point 0.15 inside the surface;
        /// with no hit the height is taken as 20.
        /// </summary>
        bool FindWall()
        {
            Vector3 c = Motor.Torso ? Motor.Torso.position : Self.Position;
            foreach (Vector3 dir in new[] { Facing,
                                            Quaternion.AngleAxis(35f, Vector3.up) * Facing,
                                            Quaternion.AngleAxis(-35f, Vector3.up) * Facing })
            {
                if (!WallRay(c, dir, 6f * Self.Scale, out RaycastHit wall)) continue;
                float height = Physics.Raycast(wall.point - wall.normal * 0.15f + Vector3.up * 20f, Vector3.down,
                                               out RaycastHit top, 25f, ~0, QueryTriggerInteraction.Ignore)
                    ? top.point.y - Self.Position.y : 20f;
                if (VenomRules.Climbable(wall.normal.y, height, Self.Scale))
                {
                    // The normal and point are kept for StepClimb, which steers toward the point
                    // and presses against the normal.
                    wallNormal = wall.normal;
                    wallPoint = wall.point;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Runs in two stages. While reaching, the tendril tip follows the torso and grips once it
        /// is within 1.4 times the larger of 1 and the target's scale after 0.16 s, dealing 40% of
        /// the grab damage; after 0.45 s without contact it gives up. Once gripped, it either pulls
        /// this unit in or drags and throws the target.
        /// </summary>
        void StepGrab(float t)
        {
            if (grabTendril == null || grabbed == null || !grabbed.Alive)
            {
                ReleaseGrab(false);
                FinishAction();
                return;
            }
            float s = Self.Scale;
            Vector3 c = Motor.Torso ? Motor.Torso.position : Self.Position;
            Rigidbody hitBody = HulkMotor.Body(grabbed.Torso) ?? grabbed.TargetBody;
            Motor.Hold(Facing, 0.8f, true, 5f);
            Motor.Native.Gait(Facing, 0f, 0.8f, false);

            if (grabTendril.Mode == TendrilMode.Reach)
            {
                grabTendril.Target = grabbed.Torso ? grabbed.Torso.position : grabbed.Position;
                if (t > 0.16f)
                {
                    if (hitBody && Vector3.Distance(grabTendril.Tip, hitBody.position) < 1.4f * Mathf.Max(1f, grabbed.Scale))
                    {
                        grabTendril.Grab(hitBody, hitBody.position);
                        Strike(grabbed, VenomRules.Damage(VenomMove.SymbioteGrab) * 0.4f, hitBody.position, Vector3.zero);
                        if (pullSelf) SelfPulls++;
                    }
                    else if (t > 0.45f)
                    {
                        ReleaseGrab(false);
                        FinishAction();
                    }
                }
                return;
            }

            // StepGrab runs from FixedUpdate through Act, so the phase advances by the fixed step.
            grabPhase += Time.fixedDeltaTime;
            Vector3 toVenom = Self.Position - grabbed.Position;
            if (pullSelf)
            {
                // Self-pull accelerates toward the target with a lift of 6 and ends at 1.6 scaled
                // units or after 1.1 s with a sweep from both hands.
                Motor.Accelerate(-toVenom.normalized * 28f + Vector3.up * 6f);
                if (toVenom.magnitude < 1.6f * s || grabPhase > 1.1f)
                {
                    HandSweep(true, VenomRules.Damage(VenomMove.Claws));
                    HandSweep(false, VenomRules.Damage(VenomMove.Claws));
                    ReleaseGrab(true);
                    FinishAction();
                }
                return;
            }
            // A liftable target is held 0.9 scaled up and pulled with a force capped at 60;
            // otherwise it is held 0.1 up with a cap of 25. Both use a spring of 14 toward the
            // hold point with damping of 2.2.
            bool lift = VenomRules.CanLift(HulkCombat.Mass(grabbed), HulkCombat.Mass(Self));
            Vector3 hold = (c + Facing * 1f * s
                            + Vector3.up * (lift ? 0.9f : 0.1f) * s) - grabbed.Position;
            foreach (var b in grabbed.Bodies)
                if (b && !b.isKinematic)
                {
                    b.AddForce(Vector3.ClampMagnitude(hold * 14f - b.velocity * 2.2f,
                               lift ? 60f : 25f), ForceMode.Acceleration);
                }
            if (grabPhase < 0.15f & lift) Lifts++;

            // The throw comes after 0.9 s when lifting or 0.6 s when dragging, at speed 14 or 7,
            // with full grab damage and 1.2 s of lost balance.
            if (grabPhase > (lift ? 0.9f : 0.6f))
            {
                Vector3 dir = (Facing + Vector3.up * 0.35f).normalized;
                grabbed.AddVelocity(dir * (lift ? 14f : 7f), 16f);
                Strike(grabbed, VenomRules.Damage(VenomMove.SymbioteGrab), grabbed.Position, Vector3.zero);
                Throws++;
                WebStatus.For(grabbed).SuspendBalance(1.2f);
                ReleaseGrab(true);
                FinishAction();
            }
        }

        // ------------------------------------------------------------ Devour
        void StepDevour(float t)
        {
            // A dead or missing target closes the maw and ends the action.
            if (Target == null || !Target.Alive) { Visual.Maw(false); FinishAction(); return; }
            float s = Self.Scale;
            Vector3 c = Motor.Torso ? Motor.Torso.position : Self.Position;
            Vector3 side = Vector3.Cross(Vector3.up, Facing);

            Motor.Hold(Facing, 0.75f, true, 30f);
            Vector3 at = Target.Head ? Target.Head.position : Target.Position;
            float gap = Vector3.Distance(Target.Position, Self.Position) / s;
            // Beyond 1.2 scaled units the unit drives in at 8; both hands frame the target's head.
            if (gap > 1.2f)
                Motor.Drive(Facing, 8f, Target);
            Motor.Native.Gait(Facing, gap > 1.2f ? 6 : 0, 0.75f, false);
            Motor.Pose(Motor.Left, at - side * 0.25f * s, 200f);
            Motor.Pose(Motor.Right, at + side * 0.25f * s, 200f);
            // After 0.55 s it bites once per target, using the struck set, when the mouth is
            // within 1.35 scaled times the larger of 1 and 0.8 of the target's scale.
            if (t > 0.55f && !struck.Contains(Target.Id)
                && Vector3.Distance(Visual.Mouth, at) < 1.35f * s
                                                        * Mathf.Max(1f, Target.Scale * 0.8f))
            {
                struck.Add(Target.Id);
                float before = Target.Health;
                Strike(Target, VenomRules.Damage(VenomMove.Devour),
                       at, Facing * 1.5f);
                // Healing follows the health actually removed, with all remaining health counting
                // if the target died; if no drop is measured, the nominal Devour damage is used
                // instead.
                float inflicted = Mathf.Max(0f, before - (Target.Alive ? Target.Health : 0f));
                if (inflicted <= 0f) inflicted = VenomRules.Damage(VenomMove.Devour);
                float healAmt = VenomRules.DevourHealAmount(inflicted);
                Heal(healAmt);
                DevourHealed += healAmt;
                Devours++;
                HeroAudio.Play(HeroSound.Bite, at, 0.7f, 1.0f);
                MarvelVfx.Fragments(at, Facing, new[] { new Color(0.5f, 0.03f, 0.06f), new Color(0.12f, 0.12f, 0.16f) }, 8, 0.06f * s);
            }
            if (t > 1.2f) Visual.Maw(false);
        }

        // ----------------------------------------------------- Wall climb
        float climbTop;
        /// <summary>
        /// wallNormal and wallPoint come from FindWall; wallPoint follows the grip point while
        /// climbing.
        /// </summary>
        Vector3 wallNormal, wallPoint;

        /// <summary>
        /// Until a wall is within 1.6 scaled units, and for at most 1.2 s, the unit runs toward the
        /// stored wall point and gives up if it is still more than 2.5 scaled away after 1.1 s.
        /// After 1.2 s without a wall, grip is false, which leads straight to the pounce check.
        /// </summary>
        void StepClimb(float t)
        {
            float s = Self.Scale;
            Vector3 c = Motor.Torso ? Motor.Torso.position : Self.Position;

            bool wallNear = WallRay(c, -wallNormal, 1.6f * s, out RaycastHit near);
            Vector3 awayTgt = wallPoint - c;
            awayTgt.y = 0f;
            if (!wallNear && t < 1.2f)
            {
                Motor.Hold(Facing, 0.6f, true, 20f);
                Motor.Drive(awayTgt.normalized, 10f, null);
                Motor.Native.Gait(awayTgt.normalized, 10f, 0.6f, false);
                if (t > 1.1f && awayTgt.magnitude > 2.5f * s) FinishAction();
                return;
            }
            bool grip = wallNear;
            if (grip)
            {
                wallPoint = near.point;
                facing = UnitRef.Flat(-wallNormal).sqrMagnitude > 0.01f ? UnitRef.Flat(-wallNormal).normalized : facing;
                // In FixedUpdate, Time.deltaTime equals the fixed step. Inward speed is 5 times
                // the gap beyond 0.3 scaled, clamped to between -1.5 and 3: a hit distance of 0.8
                // at scale 1 gives 2.5 into the wall. Vertical speed moves toward 3 scaled, and
                // each part changes by at most 60 per second.
                float gap = near.distance - 0.3f * s;
                float cap = 60f * Time.deltaTime;
                Vector3 inVel = -wallNormal * Mathf.Clamp(gap * 5f, -1.5f, 3f);
                foreach (var b in Self.Bodies)
                    if (b && !b.isKinematic)
                    {
                        Vector3 v = b.velocity;
                        v = Vector3.MoveTowards(Vector3.ProjectOnPlane(v, Vector3.up), inVel, cap)
                            + Vector3.up * Mathf.MoveTowards(v.y, 3f * s, cap);
                        b.velocity = v;
                    }
                Motor.Hold(Facing, 0.6f, false, -70f);
                // Treads on wall
                float ph = Time.time * 7f;
                // The hands alternate up and down on the wall, half a cycle apart, at about 7
                // radians per second, offset 0.3 scaled to either side.
                Motor.Pose(Motor.Left, near.point + Vector3.up * (0.5f + 0.25f * Mathf.Sin(ph)) * s
                                        - Vector3.Cross(Vector3.up, wallNormal) * 0.3f * s, 170f);
                Motor.Pose(Motor.Right, near.point + Vector3.up * (0.5f - 0.25f * Mathf.Sin(ph)) * s
                                         + Vector3.Cross(Vector3.up, wallNormal) * 0.3f * s, 170f);
                climbTop = Mathf.Max(climbTop, c.y - Self.Position.y);
            }
            // Topped means the torso is more than 3.2 scaled above the floor found within 30; with
            // no floor the difference is zero.
            bool topped = c.y - (Motor.Native.FindFloor(30f) ? Motor.Native.Floor.point.y : c.y)
                          > 3.2f * s;
            // After 0.9 s, if the unit has topped out, lost its grip or climbed for 3.6 s, the
            // action becomes a pounce without Begin. The pounce therefore sets no cooldown, and
            // struck is cleared here instead.
            if (Target != null && Target.Alive && (topped || !grip || t > 3.6f) && t > 0.9f)
            {
                Move = VenomMove.WallPounce;
                actStart = Time.time;
                actEnd = Time.time + VenomRules.Duration(VenomMove.WallPounce);
                WallPounces++;
                struck.Clear();
                Leap(Target.Torso ? Target.Torso.position : Target.Position);
                Self.AddVelocity(wallNormal * 3.0f, 6f);
                HeroAudio.Play(HeroSound.Growl, c, 0.5f, 0.7f);
            }
        }

        // -------------------------------------------------------- Tendril Barrage
        IEnumerator BarrageHit(SymbioteTendril tendril, UnitRef e)
        {
            // The 0.17 s wait gives the tendril time to reach. If cleanup, death or disruption
            // happened meanwhile, the tendril retracts with no hit.
            yield return new WaitForSeconds(0.17f);
            if (cleaned || e == null || !e.Alive || Disrupted)
            {
                if (tendril != null) tendril.Set(TendrilMode.Retract, tendril.Target);
                yield break;
            }
            // A hit needs the tip within 1.2 times the larger of 1 and the enemy's scale from the
            // torso; the tendril retracts 0.18 s later whether or not it hit.
            if (Vector3.Distance(tendril.Tip, e.Torso ? e.Torso.position : e.Position) < 1.2f * Mathf.Max(1f, e.Scale))
            {
                Strike(e, VenomRules.Damage(VenomMove.TendrilBarrage), tendril.Tip,
                       UnitRef.Flat(e.Position - Self.Position).normalized * 2.2f);
                BarrageHits++;
            }
            yield return new WaitForSeconds(0.18f);
            tendril.Set(TendrilMode.Retract, tendril.Target);
        }

        // --------------------------------------------------- Claws
        void HandSweep(bool left, float damage)
        {
            // Overlaps a 0.42-scaled sphere at the hand. Colliders of non-units, this unit, dead
            // units, allies and units already struck are skipped, and every new unit is recorded
            // before it is hit.
            float s = Self.Scale;
            Vector3 hand = Motor.Hand(left);
            foreach (var col in Physics.OverlapSphere(hand, 0.42f * s, ~0, QueryTriggerInteraction.Ignore))
            {
                UnitRef u = World.Get(col);
                if (u == null || u == Self || !u.Alive || u.Team == Self.Team) continue;
                if (struck.Contains(u.Id)) continue;
                struck.Add(u.Id);
                Strike(u, damage, col.ClosestPoint(hand), UnitRef.Flat(u.Position - Self.Position).normalized * 1.8f);
            }
        }

        void Strike(UnitRef u, float damage, Vector3 point, Vector3 push)
        {
            // Nulls, dead units and allies are ignored; the damage direction is the push
            // direction, or Facing when there is no push.
            if (u == null || !u.Alive || u.Team == Self.Team) return;
            u.Damage(damage, push.sqrMagnitude > 0.01f ? push.normalized : Facing, Self);
            Hits++;
            lastHit = Time.time;
            if (u.Unit && u.Alive && push.sqrMagnitude > 0.01f)
            {
                // Knockback is divided by the square root of the mass ratio, floored at 0.3. At
                // ratio 4 it is halved, and at ratio 0.1 it grows by about 1.83; only units under
                // twice this unit's mass lose balance for 0.3 s.
                float r = HulkCombat.Mass(u) / Mathf.Max(1, HulkCombat.Mass(Self));
                u.AddVelocity(push / Mathf.Sqrt(Mathf.Max(0.3f, r)), 6f);
                if (r < 2f) WebStatus.For(u).SuspendBalance(0.3f);
            }
            NativeTabsVfx.Spawn(NativeAssetKind.Impact, point, 0.65f * Self.Scale, 0.5f);
        }

        // ------------------------------------------------------- Latch
        ConfigurableJoint latch;
        /// <summary>
        /// latched is the unit the joint holds onto; lease is created with the joint and released
        /// with it.
        /// </summary>
        UnitRef latched;
        HulkCollisionLease lease;

        /// <summary>
        /// Gives up without latching when either rigidbody is missing or the giant's body is
        /// kinematic. Otherwise a joint links this unit's torso, or main body, to a point 0.4 of
        /// the giant's height from its body toward this unit.
        /// </summary>
        void Latch(UnitRef giant)
        {
            Rigidbody gb = HulkMotor.Body(giant.Torso) ?? giant.TargetBody;
            Rigidbody body = Motor.Torso ?? Self.Main;
            if (!gb || !body || gb.isKinematic) return;

            lease = new HulkCollisionLease(Self, giant);
            latch = body.gameObject.AddComponent<ConfigurableJoint>();
            latch.autoConfigureConnectedAnchor = false;
            latch.connectedBody = gb;
            latch.connectedAnchor = gb.transform.InverseTransformPoint(gb.position
                + (Self.Position - gb.position).normalized * 0.4f * BodySize.Of(giant).y);
            latch.xMotion = latch.yMotion = latch.zMotion = ConfigurableJointMotion.Free;
            // Drive strength follows own mass clamped to 1..500: a mass of 80 gives spring 12000,
            // damper 1600, maximum force 32000 and break force 120000.
            float strength = Mathf.Clamp(HulkCombat.Mass(Self), 1f, 500f);
            var d = new JointDrive { positionSpring = strength * 150f, positionDamper = strength * 20f, maximumForce = strength * 400f };
            latch.xDrive = latch.yDrive = latch.zDrive = d;
            latch.breakForce = strength * 1500f;
            latch.enableCollision = false;
            latched = giant;
            // The latch replaces the move's end time with 2.3 s from now, and two tendrils grip
            // the giant's body.
            actEnd = Time.time + 2.3f;
            Latches++;
            airborne = false;
            foreach (var td in Visual.Tendrils.Take(2))
                td.Grab(gb, gb.position + UnityEngine.Random.insideUnitSphere * 0.3f);
            Launcher.LogInfo($"VENOM_LATCH unit={Self.Id}, giant={giant.Id}");
        }

        void StepLatch()
        {
            // Ends when the giant dies, time runs out, or the joint has broken; Unity destroys a
            // joint whose break force is exceeded, which makes latch false.
            if (latched == null || !latched.Alive || Time.time >= actEnd || !latch)
            {
                ReleaseLatch();
                FinishAction();
                return;
            }
            Motor.Hold(Facing, 0.6f, false, 20f);
            Motor.Gait(Facing, 0f, 0.6f, true);
            Vector3 hit = latched.Torso ? latched.Torso.position : latched.Position;
            float cycle = Mathf.Repeat(Time.time * 3f, 1f);
            float s = Self.Scale;
            Vector3 side = Vector3.Cross(Vector3.up, Facing);
            Motor.Pose(Motor.Left, hit - side * 0.3f * s + Vector3.up * (cycle < 0.5f ? 0.3f : -0.2f) * s, 200f);
            Motor.Pose(Motor.Right, hit + side * 0.3f * s + Vector3.up * (cycle < 0.5f ? -0.2f : 0.3f) * s, 200f);
            // Every 0.4 s since the last hit, struck is cleared and the latched unit is clawed
            // again.
            if (Time.time - lastHit > 0.4f)
            {
                struck.Clear();
                Strike(latched, VenomRules.Damage(VenomMove.Claws), hit, Vector3.zero);
            }
            Motor.Limit();
        }

        /// <summary>
        /// The drives are zeroed and the body disconnected before Destroy, because Destroy only
        /// takes effect at the end of the frame. The unit is then pushed 5 away and 3 up from the
        /// giant.
        /// </summary>
        void ReleaseLatch()
        {
            if (latch)
            {
                latch.xDrive = latch.yDrive = latch.zDrive = default;
                latch.connectedBody = null;
                Destroy(latch);
            }
            latch = null;
            if (lease != null) lease.Release();
            lease = null;
            foreach (var td in Visual.Tendrils)
                if (td.Mode == TendrilMode.Hold) td.Set(TendrilMode.Retract, td.Target);
            if (latched != null && Self.Alive)
                Self.AddVelocity(UnitRef.Flat(Self.Position - latched.Position).normalized * 5f + Vector3.up * 3f, 8f);
            latched = null;
        }

        void ReleaseGrab(bool keep)
        {
            // The tendril retracts toward its current target and both references are cleared, so
            // later steps see no grab.
            if (grabTendril != null) grabTendril.Set(TendrilMode.Retract, grabTendril.Target);
            grabTendril = null;
            grabbed = null;
        }

        // -------------------------------------------------------- Shared refs
        internal int Hits, Grabs, Lifts, SelfPulls, Throws, Leaps, Latches,
                     Barrages, BarrageHits, Devours, Roars, Feared, Climbs,
                     WallPounces, Disruptions;
        /// <summary>
        /// Tallies raised by the moves above; within this class only MaulHits is read, in the maul
        /// log.
        /// </summary>
        internal bool TransferUsed;
        internal int VictimHosts;
        internal int Mauls, MaulHits;
        internal float Healed;
        internal float DevourHealed;

        /// <summary>
        /// Can run any number of times: it hides the maul, closes the maw for maul, devour and
        /// roar, releases any latch or grab, and empties the struck set and the barrage queue.
        /// Coroutines already started by BarrageHit still finish.
        /// </summary>
        internal void FinishAction()
        {
            if (Visual && Visual.Maul) Visual.Maul.Show(false);
            if (Acting && Move == VenomMove.SymbioteMaul && Visual) Visual.Maw(false);

            if (latched != null) ReleaseLatch();
            if (grabTendril != null) ReleaseGrab(false);
            if (Acting && Move == VenomMove.Roar) Visual.SpreadAll(false);
            if (Acting && (Move == VenomMove.Devour || Move == VenomMove.Roar)) Visual.Maw(false);
            Acting = false;
            struck.Clear();
            barrage.Clear();
        }

        /// <summary>
        /// Runs once, since cleaned is set; it releases control, unsubscribes from damage and
        /// disposes the motor.
        /// </summary>
        void Die()
        {
            if (cleaned) return;
            FinishAction();
            Unlock();
            MarvelHooks.Forget(Self);
            Motor?.Dispose(false);
            cleaned = true;
            if (Visual) Visual.RetractAll();
            Launcher.LogInfo($"VENOM_DOWN unit={Self?.Id ?? 0}");
        }

        /// <summary>
        /// Control is released while disabled, and the next Update after re-enabling acquires it
        /// again.
        /// </summary>
        void OnDisable()
        {
            if (!cleaned) { FinishAction(); Unlock(); }
        }

        /// <summary>
        /// Full cleanup when Die has not already done it; the motor is told whether the unit is
        /// still alive.
        /// </summary>
        void OnDestroy()
        {
            if (!cleaned)
            {
                FinishAction();
                Unlock();
                if (Self != null) MarvelHooks.Forget(Self);
                Motor?.Dispose(Self != null && Self.Alive);
                cleaned = true;
            }
        }

        // Private states
        readonly List<UnitRef> barrage = new List<UnitRef>();
        /// <summary>
        /// barrageIndex is the next queued enemy, and nextBarrage is the earliest time the next
        /// tendril may go.
        /// </summary>
        int barrageIndex;
        float nextBarrage;

        /// <summary>
        /// Does nothing until Update has acquired control (locked).
        /// </summary>
        void FixedUpdate()
        {
            if (!initialized || cleaned || Self == null || !Self.Alive || !World.InBattle || !locked) return;
            try
            {
                if (Disabled) { FinishAction(); Motor.Limit(); return; }
                // Landing counts only 0.25 s after launch, once grounded with vertical speed at
                // most 0.5.
                if (airborne && Time.time - launched > 0.25f && Motor.Native.FindFloor() && Motor.Grounded && Self.Main.velocity.y <= 0.5f)
                {
                    airborne = false;
                    MarvelVfx.Wisps(Self.Position, new Color(0.1f, 0.1f, 0.14f, 0.6f), 5, 0.3f * Self.Scale, 0.6f);
                }
                // While latched, the joint and StepLatch replace all other movement.
                if (latched != null) { StepLatch(); return; }

                Motor.Turn(Facing);
                float s = Self.Scale;

                // A fallen unit holds still until it is up again.
                if (Motor.Native.FindFloor() && IsFallen())
                {
                    Motor.Hold(Facing, 0.6f, true, 0f);
                    Motor.Native.Gait(Facing, 0f, 0.6f, false);
                    Motor.Limit();
                    return;
                }
                if (Acting)
                {
                    Act();
                    Motor.Limit();
                    return;
                }

                // Gap in body scales: beyond 9 it sprints at 11.5 on all fours, beyond 1.53 it
                // walks at 7.5, and closer in it stands guard.
                float gap = Target != null && Target.Alive
                    ? Vector3.Distance(Target.Position, Self.Position) / s : 0f;
                bool sprint = gap > 9f;
                float move = Target != null ? (sprint ? 11.5f : (gap > 1.53f ? 7.5f : 0f)) : 0f;
                Motor.Hold(Facing, sprint ? 0.48f : 0.74f, !airborne, sprint ? 55 : 12);
                if (move > 0) Motor.Drive(Facing, move, Target);
                Motor.Gait(Facing, airborne ? 0f : move, sprint ? 0.5f : 0.74f, airborne);
                if (sprint) Quadruped(move);
                else Guard();
                Motor.Limit();
            }
            catch (Exception e)
            {
                Launcher.WarnOnce($"venom_fixed_{Self.Id}", "Venom physical action canceled: " + e);
                FinishAction();
            }
        }

        /// <summary>
        /// Fallen when the head is below the main body plus 0.05 scaled, except while airborne or
        /// climbing.
        /// </summary>
        bool IsFallen()
            => Motor.Head && Self.Main && Motor.Head.position.y < Self.Main.position.y + 0.05f * Self.Scale
               && !airborne && Move != VenomMove.WallClimb;

        // ------------------------------------------------------- Movement
        void Quadruped(float speed)
        {
            // Stride rate rises with speed: 6 + 0.35 × 11.5 ≈ 10 radians per second at a sprint.
            // It uses the floor found by the FindFloor call in FixedUpdate.
            Vector3 c = Motor.Torso ? Motor.Torso.position : Self.Position;
            Vector3 side = Vector3.Cross(Vector3.up, Facing);
            float ph = Time.time * (6f + speed * 0.35f);
            float s = Self.Scale;
            float ground = Motor.Native.Floor.point.y;
            // Four-leg illusion via arms/claws: phase-shifted fore treads
            for (int i = 0; i < 2; i++)
            {
                // The two hands run a quarter cycle apart; each stays 0.08 scaled above the floor
                // and lifts up to 0.25 more on the positive half of its sine.
                float ph2 = Mathf.Sin(ph + i * Mathf.PI * 0.5f);
                Vector3 tread = c + side * (i == 0 ? -0.28f : 0.28f) * s
                                + Facing * (0.45f + 0.3f * ph2) * s;
                tread.y = Mathf.Max(ground + 0.08f * s, ground + 0.08f * s + Mathf.Max(0f, ph2) * 0.25f * s);
                Motor.Pose(i == 0 ? Motor.Left : Motor.Right, tread, 170f);
            }
        }

        void Guard()
        {
            Vector3 c = Motor.Torso ? Motor.Torso.position : Self.Position;
            Vector3 side = Vector3.Cross(Vector3.up, Facing);
            float s = Self.Scale;
            Motor.Pose(Motor.Left, c - side * 0.55f * s + Facing * 0.35f * s - Vector3.up * 0.1f * s, 95f);
            Motor.Pose(Motor.Right, c + side * 0.55f * s + Facing * 0.35f * s - Vector3.up * 0.1f * s, 95f);
        }

        // ---------------------------------------------------------- Act
        void Act()
        {
            // t is the time since actStart; the moves with more stages are handled by their own
            // step methods.
            float t = Time.time - actStart;
            float s = Self.Scale;
            Vector3 c = Motor.Torso ? Motor.Torso.position : Self.Position;
            Vector3 side = Vector3.Cross(Vector3.up, Facing);
            UnitRef target = Target;

            switch (Move)
            {
                case VenomMove.Roar:
                    Motor.Hold(Facing, 0.9f, true, -22f);
                    Motor.Pose(Motor.Left, c - side * 0.8f * s + Vector3.up * 0.25f * s, 160f);
                    Motor.Pose(Motor.Right, c + side * 0.8f * s + Vector3.up * 0.25f * s, 160f);
                    Motor.Native.Gait(Facing, 0f, 0.9f, false);
                    // After 1.3 s the roar's tendrils and maw close, while the action runs on
                    // until actEnd.
                    if (t > 1.3f) { Visual.SpreadAll(false); Visual.Maw(false); }
                    break;

                case VenomMove.Claws:
                case VenomMove.ClawFlurry:
                    if (target == null || !target.Alive) { FinishAction(); return; }
                    Motor.Hold(Facing, 0.7f, true, 18f);
                    // A flurry splits the move's duration into four swings that alternate hands.
                    // With a 1.2 s duration each swing lasts 0.3 s, so t = 0.7 gives swing 2
                    // (right hand) at phase 0.33.
                    int swings = Move == VenomMove.ClawFlurry ? 4 : 1;
                    float dur = VenomRules.Duration(Move) / swings;
                    int idx = Mathf.Min(swings - 1, (int)(t / dur));
                    float phase = (t - idx * dur) / dur;
                    if (phase < 0.05f) struck.Clear();
                    bool left = idx % 2 == 1;
                    Vector3 hitAt = target.Torso ? target.Torso.position : target.Position;
                    float extend = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((phase - 0.15f) / 0.5f));
                    Rigidbody arm = left ? Motor.Left : Motor.Right;
                    float dir = left ? -1 : 1;
                    Motor.Pose(arm, Vector3.Lerp(c + side * dir * 0.55f * s + Vector3.up * 0.35f * s,
                                                 hitAt - side * dir * 0.3f * s + Facing * 0.3f * s
                                                 - Vector3.up * 0.15f * s, extend), 200f);
                    float gap = Vector3.Distance(target.Position, Self.Position) / s;
                    if (gap > 1.445f) Motor.Drive(Facing, 7f, target);
                    Motor.Native.Gait(Facing, gap > 1.2f ? 6 : 0, 0.7f, false);
                    // Damage applies only between 0.2 and 0.75 of each swing, while the hand is
                    // extended.
                    if (phase > 0.2f && phase < 0.75f)
                        HandSweep(left, VenomRules.Damage(Move));
                    break;

                case VenomMove.PredatorLeap:
                    Motor.Hold(Facing, 0.6f, !airborne, 25f);
                    if (airborne) Motor.Gait(Facing, 0f, 0.6f, true);
                    if (target != null && target.Alive)
                    {
                        Vector3 at = target.Torso ? target.Torso.position : target.Position;
                        Motor.Pose(Motor.Left, at - side * 0.2f * s, 190f);
                        Motor.Pose(Motor.Right, at + side * 0.2f * s, 190f);
                        // Contact is within the larger of 1.4 scaled and 0.55 of the target's
                        // height. A target big enough for VenomRules.Latch is latched once;
                        // anything else gets a sweep from both hands.
                        if (Vector3.Distance(c, at) < Mathf.Max(1.4f * s, BodySize.Of(target).y * 0.55f))
                        {
                            if (VenomRules.Latch(BodySize.Ratio(target, Self)) && !latch)
                            {
                                Latch(target);
                                break;
                            }
                            HandSweep(true, VenomRules.Damage(VenomMove.PredatorLeap));
                            HandSweep(false, VenomRules.Damage(VenomMove.PredatorLeap));
                        }
                    }
                    break;

                case VenomMove.SymbioteGrab:
                    StepGrab(t);
                    break;

                case VenomMove.TendrilBarrage:
                    Motor.Hold(Facing, 0.75f, true, 0f);
                    Motor.Native.Gait(Facing, 0f, 0.75f, false);
                    Guard();
                    // One queued enemy every 0.22 s; the slot is used up even when no tendril is
                    // free or the enemy has died.
                    if (Time.time >= nextBarrage && barrageIndex < barrage.Count)
                    {
                        UnitRef u = barrage[barrageIndex++];
                        nextBarrage = Time.time + 0.22f;
                        SymbioteTendril td = Visual.Free();
                        if (td != null && u.Alive)
                        {
                            td.Set(TendrilMode.Reach, u.Torso ? u.Torso.position : u.Position);
                            StartCoroutine(BarrageHit(td, u));
                        }
                    }
                    break;

                case VenomMove.Devour:
                    StepDevour(t);
                    break;

                case VenomMove.WallClimb:
                    StepClimb(t);
                    break;

                case VenomMove.SymbioteMaul:
                    StepMaul(t, c, side);
                    break;

                case VenomMove.WallPounce:
                    Motor.Hold(Facing, 0.6f, !airborne, 30f);
                    Motor.Gait(Facing, 0f, 0.6f, true);
                    if (target != null && target.Alive)
                    {
                        Vector3 at = target.Torso ? target.Torso.position : target.Position;
                        Motor.Pose(Motor.Left, at, 190f);
                        Motor.Pose(Motor.Right, at, 190f);
                        // The pounce only hits within 1.4 scaled units of the torso, with both
                        // hands sweeping.
                        if (Vector3.Distance(c, at) < 1.4f * s)
                        {
                            HandSweep(true, VenomRules.Damage(VenomMove.WallPounce));
                            HandSweep(false, VenomRules.Damage(VenomMove.WallPounce));
                        }
                    }
                    break;
            }
        }
    }
}
