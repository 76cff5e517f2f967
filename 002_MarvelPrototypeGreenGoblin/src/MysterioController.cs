/*
 * Runs the battle AI for one Mysterio-style unit, driven from FixedUpdate. Each tick it stops on
 * death or outside battle, tracks incoming damage, pulses the helmet glow, then dispatches on
 * State to one step method and finally moves the body with wall sliding in Integrate. Think
 * re-decides every 0.2 s: Choose picks a target, and Decide walks a fixed priority list of moves,
 * each gated by a cooldown timestamp in the ready dictionary. A chosen move calls Enter to start a
 * timed state, whose step reads the normalised progress U, poses the hands, acts when U reaches 1
 * and then calls Finish. Finish starts Recovery, which returns to RangedCombat while drones work
 * or to Exposed without them. Owned drones fire the false beam and the grand illusion, and the
 * static All and byHealth registries let other code find controllers; Initialize must run before
 * FixedUpdate acts, since it returns while Body or Self is null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace MarvelPrototype.GreenGoblin
{
    /// <summary>
    /// Unity runs this behaviour's updates after scripts with a lower execution order value and
    /// before those with a higher one.
    /// </summary>
    [DefaultExecutionOrder(915)]
    public sealed class MysterioController : MonoBehaviour
    {
        internal GUnit Self;
        internal MeshyBody Body;
        internal MysterioState State;
        internal MysterioMove Move;
        internal GUnit Target;
        /// <summary>
        /// Drones owned by this controller; destroyed entries are pruned each tick by Unity's null
        /// check, and DroneLost removes lost ones.
        /// </summary>
        internal readonly List<MysterioDrone> Drones = new List<MysterioDrone>();
        /// <summary>
        /// Drones still available for the mid-battle redeploy branch in Decide, which takes one per
        /// use; the opening deployment in FixedUpdate does not draw from it.
        /// </summary>
        internal int Reserve;

        /// <summary>
        /// Time.time when the current state began; Elapsed and U measure from it.
        /// </summary>
        float stateStart;
        float stateLength;
        /// <summary>
        /// Earliest Time.time at which each move may be used again. Initialize seeds every enum
        /// value with 0 so Ready can index any move.
        /// </summary>
        readonly Dictionary<MysterioMove, float> ready = new Dictionary<MysterioMove, float>();
        /// <summary>
        /// Countdown in seconds to the next re-decision in Think.
        /// </summary>
        float think;
        /// <summary>
        /// Set by DroneLost; Decide and Watch hold off redeployment until this time.
        /// </summary>
        float nextRedeploy;
        /// <summary>
        /// Strafe side, +1 or -1, flipped at strafeFlip or when a wall is hit.
        /// </summary>
        int strafe = 1;
        float strafeFlip;
        int deployLeft;
        /// <summary>
        /// Health seen on the previous tick; Watch compares against it to detect damage.
        /// </summary>
        float lastHp;
        float maxHp;
        /// <summary>
        /// Damage summed over the current burst, which begins at hurtStart and lasts 0.6 s.
        /// </summary>
        float hurtWindow;
        float hurtStart;
        /// <summary>
        /// Cleared whenever the battle is not running, so the next battle repeats the setup in
        /// FixedUpdate.
        /// </summary>
        bool started;
        /// <summary>
        /// Reset by every Enter; guards the one-time strike in GrandStep.
        /// </summary>
        bool fired;
        Vector3 repositionTo;
        Vector3 grandAt;
        MysterioGiant giant;
        /// <summary>
        /// Glow ball shown at the hand during a beam or blaster windup; DropCharge destroys it.
        /// </summary>
        Transform charge;
        /// <summary>
        /// Set by StartSmoke and cleared by beam, blaster, shock and grand illusion. While set,
        /// Decide will not smoke again, so two smokes need an attack between them.
        /// </summary>
        bool mustAttack;

        /// <summary>
        /// Scale copied from the body in Initialize; multiplies pose offsets and many distance
        /// thresholds.
        /// </summary>
        internal float S;

        /// <summary>
        /// Counters shared by all instances and never reset here.
        /// </summary>
        internal static int Deploys, Beams, BeamHits, BeamBlocked, Blasters, Shocks, DecoyCasts;
        internal static int Smokes, Repositions, Traps, Grands, GrandHits, GrandCancelled, Exposures, Deaths;
        /// <summary>
        /// Debug summary of the inputs to the most recent Decide call of any instance.
        /// </summary>
        internal static string LastDecision = "";
        internal static readonly List<MysterioController> All = new List<MysterioController>();
        /// <summary>
        /// Maps a unit's health handler object to its controller, filled in Initialize and cleaned
        /// in OnDestroy.
        /// </summary>
        static readonly Dictionary<object, MysterioController> byHealth = new Dictionary<object, MysterioController>();

        internal static MysterioController ByHealth(object health)
        {
            MysterioController c;
            // Returns null when health is null, when it is not registered, or when the registered
            // controller has been destroyed, because a destroyed Unity object converts to false.
            return health != null && byHealth.TryGetValue(health, out c) && c ? c : null;
        }

        /// <summary>
        /// Binds the unit and body, registers the instance, seeds cooldowns and loads the drone
        /// reserve.
        /// </summary>
        internal void Initialize(GUnit u, MeshyBody body)
        {
            Self = u;
            Body = body;
            S = body.S;
            All.Add(this);
            foreach (object m in Enum.GetValues(typeof(MysterioMove)))
            { ready[(MysterioMove)m] = 0f; }
            Reserve = MysterioRules.DroneReserve;
            // Registers only when R.Get returns a non-null value for u.Data and "healthHandler".
            object h = R.Get(u.Data, "healthHandler");
            if (h != null) { byHealth[h] = this; }
        }

        /// <summary>
        /// Counts drones that still exist and report Working; destroyed entries are skipped.
        /// </summary>
        internal int Working
        {
            get
            {
                int n = 0;
                foreach (MysterioDrone d in Drones) { if (d && d.Working) { n++; } }
                return n;
            }
        }

        internal bool Busy
        {
            get
            {
                return State == MysterioState.GrandIllusion || State == MysterioState.Dead ||
                       State == MysterioState.Placement;
            }
        }

        internal Vector3 AimPoint
        {
            // Uses the target's chest while it lives. Otherwise it aims at a point 6 units ahead
            // and 1 up, not scaled by S.
            get { return Target != null && Target.Alive ? Target.Chest : Body.Position + Body.Forward * 6f + Vector3.up; }
        }

        float Elapsed { get { return Time.time - stateStart; } }
        /// <summary>
        /// Progress of the current state from 0 to 1. With a length of 0.5 and 0.25 s elapsed it
        /// gives 0.5, and a zero-length state reports 1 at once.
        /// </summary>
        float U { get { return stateLength > 0 ? Mathf.Clamp01(Elapsed / stateLength) : 1f; } }

        /// <summary>
        /// Every state change goes through here so the timer and the fired flag restart together.
        /// </summary>
        void Enter(MysterioState s, float length)
        {
            State = s;
            stateStart = Time.time;
            stateLength = length;
            fired = false;
        }

        bool Ready(MysterioMove m) { return Time.time >= ready[m]; }
        void Cool(MysterioMove m, float s) { ready[m] = Time.time + s; }

        /// <summary>
        /// Converts a body-local offset to world space, scaled by S. With S = 1, P(0.35, 1.75,
        /// 0.35) lies 0.35 right, 1.75 up and 0.35 forward of the body position.
        /// </summary>
        Vector3 P(float x, float y, float z)
        {
            return Body.Position + (Body.Right * x + Vector3.up * y + Body.Forward * z) * S;
        }

        /// <summary>
        /// Smoothstep curve. Ease(0.5) = 0.25 * 2 = 0.5. Callers pass u * 2 so a pose reaches full
        /// weight halfway through a state.
        /// </summary>
        static float Ease(float u)
        {
            u = Mathf.Clamp01(u);
            return u * u * (3f - 2f * u);
        }

        static Vector3 Flat(Vector3 v) { v.y = 0f; return v; }

        // ------------------------------------------------------------- loop

        void FixedUpdate()
        {
            // A dead controller does nothing further; Die sets Dead, so it runs only once.
            if (Body == null || Self == null || Self.Unit == null || State == MysterioState.Dead) { return; }
            if (!Self.Alive)
            {
                Die();
                return;
            }
            // Outside battle the unit is parked in Placement and skips all AI and movement.
            if (!GoblinWorld.InBattle)
            {
                State = MysterioState.Placement;
                started = false;
                return;
            }

            float dt = Time.fixedDeltaTime;
            // First tick of a battle. It queues min(StartDrones, MaxDrones) drones and staggers
            // the opening cooldowns: beam after 1.2 s, smoke 1.5 s, decoys 2.5 s, trap 3 s and
            // grand 8 s. Shock and blaster stay ready.
            if (!started)
            {
                started = true;
                maxHp = Self.MaxHealth;
                lastHp = Self.Health;
                deployLeft = Mathf.Min(MysterioRules.StartDrones, MysterioRules.MaxDrones);
                Cool(MysterioMove.Decoys, 2.5f); Cool(MysterioMove.Grand, 8f);
                Cool(MysterioMove.Trap, 3f); Cool(MysterioMove.Smoke, 1.5f); Cool(MysterioMove.Beam, 1.2f);
                Enter(deployLeft > 0 ? MysterioState.DeployDrones : MysterioState.RangedCombat, 0.35f);
            }
            Drones.RemoveAll(delegate (MysterioDrone d) { return !d; });
            // Watch runs before the dispatch, so a switch to Exposed already decides which step
            // runs on this tick.
            Watch();
            UpdateHelmet();

            switch (State)
            {
                case MysterioState.DeployDrones: DeployStep(dt); break;
                case MysterioState.Idle:
                case MysterioState.RangedCombat:
                case MysterioState.Exposed: Think(dt); break;
                case MysterioState.FalseBeam: BeamStep(dt); break;
                case MysterioState.CreateDecoys: DecoyStep(dt); break;
                case MysterioState.SmokeReposition: RepositionStep(dt); break;
                case MysterioState.SetTrap: TrapStep(dt); break;
                case MysterioState.GrandIllusion: GrandStep(dt); break;
                // Recovery lets the pose relax and brakes to a stop. When its length ends, think =
                // 0 forces a fresh decision on the next tick.
                case MysterioState.Recovery:
                    Relax(dt);
                    Steer(Body.Forward, 0f, 10f, dt);
                    if (U >= 1f)
                    {
                        Move = MysterioMove.None;
                        Enter(Working > 0 ? MysterioState.RangedCombat : MysterioState.Exposed, 0f);
                        think = 0f;
                    }
                    break;
            }
            // Movement is integrated for every state that reaches the switch, including states
            // that only turn on the spot.
            Integrate(dt);
        }

        // --------------------------------------------------------- damage

        void Watch()
        {
            // Damage closer than 0.6 s to the start of a burst adds to it. For example, hits of 10
            // at t = 1 and 5 at t = 1.4 make hurtWindow 15, while a hit at t = 1.7 starts a new
            // window.
            float hp = Self.Health;
            if (hp < lastHp)
            {
                if (Time.time - hurtStart > 0.6f) { hurtStart = Time.time; hurtWindow = 0f; }
                hurtWindow += lastHp - hp;
            }
            lastHp = hp;

            // With no working drones, RangedCombat falls to Exposed only when no reserve is left
            // or the redeploy timer is still running; otherwise Decide gets to redeploy.
            if (Working == 0 && State == MysterioState.RangedCombat)
            {
                if (Reserve == 0 || Time.time < nextRedeploy)
                {
                    Exposures++;
                    Enter(MysterioState.Exposed, 0f);
                }
            }
        }

        // --------------------------------------------------------- look

        float mist;
        MaterialPropertyBlock block;
        /// <summary>
        /// Pulses the emission of material slot 2. The product of two sines at different rates
        /// gives an irregular waver between 0 and 1 that blends a dim colour into a brighter one.
        /// Inside FixedUpdate, Time.deltaTime returns the fixed step.
        /// </summary>
        void UpdateHelmet()
        {
            if (!Body.Rig.Glass || !Body.Skin) { return; }
            mist += Time.deltaTime;
            float waver = 0.5f + 0.5f * Mathf.Sin(mist * 1.4f) * Mathf.Sin(mist * 0.53f + 1f);
            // The property block is created once and reused here and in Die.
            if (block == null) { block = new MaterialPropertyBlock(); }
            Body.Skin.GetPropertyBlock(block, 2);
            block.SetColor("_EmissionColor",
                Color.Lerp(new Color(0.06f, 0.11f, 0.12f), new Color(0.16f, 0.27f, 0.25f), waver));
            Body.Skin.SetPropertyBlock(block, 2);
        }

        // --------------------------------------------------------- decide

        void Think(float dt)
        {
            // Pose relaxation runs every tick. Target choice and decisions run only every 0.2 s or
            // at once when the target is lost.
            Relax(dt);
            think -= dt;
            if (think <= 0f || Target == null || !Target.Alive)
            {
                think = 0.2f;
                Target = Choose();
                // A started move skips locomotion for this tick.
                if (Target != null && Decide()) { return; }
            }
            Locomote(dt);
        }

        /// <summary>
        /// Picks the nearest non-decoy enemy by flat distance within 90 units. The current target
        /// counts as 20% closer: at 10 units it scores 8, so a newcomer at 8.5 does not take over.
        /// </summary>
        GUnit Choose()
        {
            GUnit best = null;
            float bestDist = float.MaxValue;
            foreach (GUnit u in GoblinWorld.Enemies(Self.Team, Body.Position, 90f))
            {
                if (MysterioDecoy.IsDecoy(u)) { continue; }
                float d = Vector3.Distance(Flat(u.Position), Flat(Body.Position));
                if (u == Target) { d *= 0.8f; }
                if (d < bestDist) { bestDist = d; best = u; }
            }
            return best;
        }

        /// <summary>
        /// Checks moves in a fixed priority order: redeploy, smoke, shock, grand illusion, decoys,
        /// trap, beam, blaster. The first match enters its state and returns true.
        /// </summary>
        bool Decide()
        {
            GUnit t = Target;
            float dist = Vector3.Distance(Flat(t.Position), Flat(Body.Position));
            // near counts non-decoy enemies within 4.5 * S. closest starts at 99, so with nobody
            // near, the smoke and shock distance tests fail.
            int near = 0;
            float closest = 99f;
            foreach (GUnit u in GoblinWorld.Enemies(Self.Team, Body.Position, 4.5f * S))
            {
                if (MysterioDecoy.IsDecoy(u)) { continue; }
                near++;
                closest = Mathf.Min(closest, Vector3.Distance(Flat(u.Position), Flat(Body.Position)));
            }
            // Non-decoy enemies around the target within the grand illusion radius.
            int crowd = GoblinWorld.Enemies(Self.Team, t.Position, MysterioRules.GrandRadius)
                .Count(delegate (GUnit u) { return !MysterioDecoy.IsDecoy(u); });
            int working = Working;
            LastDecision = "d=" + dist.ToString("0.0") + " near=" + near + " crowd=" + crowd
                         + " drones=" + working + " reserve=" + Reserve + " mustAttack=" + mustAttack;

            // Redeploys a single drone from the reserve, and only while no enemy is near.
            if (working < MysterioRules.MaxDrones && working < MysterioRules.StartDrones &&
                Reserve > 0 && Time.time >= nextRedeploy && near == 0)
            {
                deployLeft = 1; Reserve--;
                Enter(MysterioState.DeployDrones, 0.35f);
                return true;
            }

            // Smoke when two or more enemies are near or one is very close. Shock is checked after
            // it, so it fires only while smoke is cooling down or mustAttack is set.
            if ((near >= 2 || closest < 2.6f * S) && Ready(MysterioMove.Smoke) && !mustAttack)
            {
                StartSmoke();
                return true;
            }
            if (closest < 1.8f * S && Ready(MysterioMove.Shock))
            {
                Shock();
                return true;
            }
            // The grand illusion needs enough working drones, at least three non-decoys around the
            // target, and the target within beam range.
            if (working >= MysterioRules.GrandMinDrones && crowd >= 3 &&
                dist < MysterioRules.BeamRange && Ready(MysterioMove.Grand))
            {
                StartGrand(t);
                return true;
            }
            // Decoys are cast only when this controller has none alive and the target is closer
            // than 16 units.
            if (Ready(MysterioMove.Decoys) &&
                MysterioDecoy.Live.Count(delegate (MysterioDecoy x) { return x.Owner == this; }) == 0 &&
                dist < 16f)
            {
                StartDecoys();
                return true;
            }
            // A trap needs the target in the unscaled band of 4.5 to 14 units, and the rules must
            // allow at least one trap.
            if (Ready(MysterioMove.Trap) && dist > 4.5f && dist < 14f && MysterioRules.TrapMax > 0)
            {
                StartTrap(t);
                return true;
            }
            // The beam needs a drone in range with line of sight to the target's chest.
            if (dist < MysterioRules.BeamRange && Ready(MysterioMove.Beam) && working > 0 &&
                BestDrone(t.Chest) != null)
            {
                StartBeam();
                return true;
            }
            // Fallback with no working drones: a shorter-range blaster from Hand(false), which
            // requires a clear line to the chest.
            if (working == 0 && dist < MysterioRules.BeamRange * 0.7f && Ready(MysterioMove.Blaster) &&
                Sees(Hand(false), t.Chest))
            {
                StartBlaster();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Keeps the target inside the KeepMin to KeepMax band. Beyond it the unit approaches, and
        /// runs once more than 6 past KeepMax. Too close, it backs off diagonally, and inside the
        /// band it strafes with a slight drift inward.
        /// </summary>
        void Locomote(float dt)
        {
            if (Target == null || !Target.Alive)
            {
                Steer(Body.Forward, 0f, 6f, dt);
                if (State != MysterioState.Exposed) { Enter(MysterioState.Idle, 0f); }
                return;
            }
            // Idle only lasts until a target exists; it then resolves to RangedCombat or Exposed
            // by drone count.
            if (State == MysterioState.Idle) { Enter(Working > 0 ? MysterioState.RangedCombat : MysterioState.Exposed, 0f); }

            Vector3 to = Flat(Target.Position - Body.Position);
            float dist = to.magnitude;
            Vector3 toward = to.normalized;
            // The strafe side flips at random intervals of 2.5 to 4.5 s.
            if (Time.time >= strafeFlip)
            {
                strafeFlip = Time.time + UnityEngine.Random.Range(2.5f, 4.5f);
                strafe = -strafe;
            }
            // Horizontal perpendicular to the direction of the target, pointing to the side chosen
            // by strafe.
            Vector3 side = Vector3.Cross(Vector3.up, toward) * strafe;

            float speed;
            Vector3 want;
            if (dist > MysterioRules.KeepMax)            { want = toward; speed = dist > MysterioRules.KeepMax + 6f ? MysterioRules.RunSpeed : MysterioRules.WalkSpeed; }
            else if (dist < MysterioRules.KeepMin)       { want = -toward * 0.8f + side * 0.6f; speed = MysterioRules.WalkSpeed * 1.15f; }
            else                                         { want = side + toward * 0.1f; speed = MysterioRules.WalkSpeed * 0.7f; }

            RaycastHit hit;
            // A wall within 1.8 * S reverses the strafe and slides the wanted direction along the
            // wall. When that projection is near zero because the unit faces the wall head-on, it
            // takes the new side instead.
            if (Body.Wall(want.normalized, 1.8f * S, out hit))
            {
                side = -side;
                strafe = -strafe;
                want = Vector3.ProjectOnPlane(want, Flat(hit.normal).normalized).normalized;
                if (want.sqrMagnitude < 0.1f) { want = side; }
            }
            Steer(want, speed, 7f, dt);
            Body.HeadPitch = 0f;
        }

        /// <summary>
        /// Turns the heading toward dir at TurnRate degrees per second and eases speed toward the
        /// goal at accel per second. A near-zero dir keeps the heading, and Atan2(x, z) measures
        /// heading from +z.
        /// </summary>
        void Steer(Vector3 dir, float speed, float accel, float dt)
        {
            dir.y = 0f;
            if (dir.sqrMagnitude > 0.0001f)
            {
                float want = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
                Body.Heading = Mathf.MoveTowardsAngle(Body.Heading, want, MysterioRules.TurnRate * dt);
            }
            Body.Speed = Mathf.MoveTowards(Body.Speed, speed, accel * dt);
        }

        /// <summary>
        /// Stops and turns to face p.
        /// </summary>
        void Face(Vector3 p, float dt) { Steer(Flat(p - Body.Position), 0f, 10f, dt); }

        /// <summary>
        /// Moves along forward when the probe, the step length plus a 0.3 * S margin, is clear. On
        /// a hit it tries the motion projected along the wall and moves if that exceeds 0.2 in
        /// length and is also clear; otherwise speed drops to zero.
        /// </summary>
        void Integrate(float dt)
        {
            float speed = Body.Speed;
            if (speed > 0.01f)
            {
                RaycastHit hit;
                Vector3 forward = Body.Forward;
                if (!Body.Wall(forward, speed * dt + 0.3f * S, out hit))
                {
                    Body.Position += forward * speed * dt;
                }
                else
                {
                    Vector3 normal = Flat(hit.normal).normalized;
                    Vector3 slide = Vector3.ProjectOnPlane(forward, normal);
                    RaycastHit s;
                    if (slide.sqrMagnitude > 0.04f && !Body.Wall(slide.normalized, speed * dt + 0.3f * S, out s))
                    { Body.Position += slide * speed * dt; }
                    else { Body.Speed = 0f; }
                }
            }
            // The body simulation runs every tick, even when standing still.
            Body.Simulate(dt);
        }

        void Relax(float dt)
        {
            // Blend factor per tick. With a 0.02 s step, k = 0.12, so lean, twist, head pitch,
            // crouch and cape lift lose about 12% per tick, while hand weights fall linearly from
            // 1 to 0 in a third of a second.
            float k = Mathf.Clamp01(dt * 6f);
            Body.Lean = Mathf.Lerp(Body.Lean, 0f, k);
            Body.Twist = Mathf.Lerp(Body.Twist, 0f, k);
            Body.HeadPitch = Mathf.Lerp(Body.HeadPitch, 0f, k);
            Body.Crouch = Mathf.Lerp(Body.Crouch, 0f, k);
            Body.CapeLift = Mathf.Lerp(Body.CapeLift, 0f, k);
            Body.LeftWeight = Mathf.MoveTowards(Body.LeftWeight, 0f, dt * 3f);
            Body.RightWeight = Mathf.MoveTowards(Body.RightWeight, 0f, dt * 3f);
        }

        void Finish(float recover)
        {
            Enter(MysterioState.Recovery, recover);
        }

        // ------------------------------------------------------- hands

        Vector3 Hand(bool left) { return Body.Hand(left); }

        static bool Sees(Vector3 a, Vector3 b)
        {
            RaycastHit hit;
            return !GoblinWorld.Blocked(a, b, out hit);
        }

        // -------------------------------------------------------- deploy

        void DeployStep(float dt)
        {
            Relax(dt);
            Steer(Body.Forward, 0f, 8f, dt);
            float u = U;
            SetHand(false, P(0.35f, 1.75f, 0.35f), Ease(u * 2f));
            Body.HeadPitch = -15f * Ease(u * 2f);

            if (u >= 1f)
            {
                if (deployLeft > 0 && Working < MysterioRules.MaxDrones)
                {
                    MysterioDrone d = MysterioDrone.Create(this, Hand(false) + Vector3.up * 0.3f, NextSlot());
                    Drones.Add(d);
                    d.Order = DroneOrder.Attack;
                    deployLeft--;
                    Deploys++;
                }
                if (deployLeft > 0 && Working < MysterioRules.MaxDrones)
                {
                    Enter(MysterioState.DeployDrones, 0.3f);
                }
                else
                {
                    deployLeft = 0;
                    Finish(0.2f);
                }
            }
        }

        /// <summary>
        /// Lowest slot from 0 to 7 not held by a working drone: with 0, 1 and 3 taken it returns 2.
        /// When all eight are taken it returns Drones.Count.
        /// </summary>
        int NextSlot()
        {
            for (int i = 0; i < 8; i++)
            { if (!Drones.Any(delegate (MysterioDrone d) { return d && d.Working && d.Slot == i; })) { return i; } }
            return Drones.Count;
        }

        /// <summary>
        /// Unlists the drone, starts the redeploy delay and removes it from a running grand
        /// illusion.
        /// </summary>
        internal void DroneLost(MysterioDrone d)
        {
            Drones.Remove(d);
            nextRedeploy = Time.time + MysterioRules.DroneRedeploy;
            if (State == MysterioState.GrandIllusion && grandDrones.Contains(d)) { grandDrones.Remove(d); }
        }

        /// <summary>
        /// Nearest working drone whose lens is within BeamRange + 4 of p and can see p; null when
        /// none qualifies.
        /// </summary>
        internal MysterioDrone BestDrone(Vector3 p)
        {
            MysterioDrone best = null;
            float bestDist = float.MaxValue;
            foreach (MysterioDrone d in Drones)
            {
                if (!d || !d.Working) { continue; }
                float dist = Vector3.Distance(d.Lens, p);
                if (dist > MysterioRules.BeamRange + 4f) { continue; }
                if (!d.Sees(p)) { continue; }
                if (dist < bestDist) { bestDist = dist; best = d; }
            }
            return best;
        }

        /// <summary>
        /// Keeps the controller's target while it is in DroneRange of from and visible. Otherwise
        /// it takes the nearest visible non-decoy chest within that range, or null.
        /// </summary>
        internal GUnit DroneTarget(Vector3 from)
        {
            if (Target != null && Target.Alive && Vector3.Distance(from, Target.Chest) < MysterioRules.DroneRange && Sees(from, Target.Chest))
            { return Target; }
            GUnit best = null;
            float bestDist = MysterioRules.DroneRange;
            foreach (GUnit u in GoblinWorld.Enemies(Self.Team, from, MysterioRules.DroneRange))
            {
                if (MysterioDecoy.IsDecoy(u)) { continue; }
                float d = Vector3.Distance(from, u.Chest);
                if (d < bestDist && Sees(from, u.Chest)) { bestDist = d; best = u; }
            }
            return best;
        }

        // ---------------------------------------------------- false beam

        void StartBeam()
        {
            Move = MysterioMove.Beam;
            Cool(MysterioMove.Beam, MysterioRules.BeamCooldown);
            Beams++;
            Enter(MysterioState.FalseBeam, 0.55f);
            mustAttack = false;
        }

        void StartBlaster()
        {
            Move = MysterioMove.Blaster;
            Cool(MysterioMove.Blaster, MysterioRules.BlasterCooldown);
            Blasters++;
            Enter(MysterioState.FalseBeam, 0.4f);
            mustAttack = false;
        }

        /// <summary>
        /// Losing the target aborts the windup and removes the glow.
        /// </summary>
        void BeamStep(float dt)
        {
            if (Target == null || !Target.Alive) { DropCharge(); Finish(0.2f); return; }
            Relax(dt);
            Face(Target.Position, dt);
            float u = U;
            Vector3 aim = Target.Chest;
            // The right-hand pose is placed 0.75 * S from the chest along the line to the aim
            // point.
            SetHand(false, Body.Chest + (aim - Body.Chest).normalized * 0.75f * S + Vector3.up * 0.08f * S, Ease(u * 1.5f));
            SetHand(true, P(-0.3f, 1.25f, 0.25f), 0.5f * Ease(u));
            Body.Twist = -18f * Ease(u);
            Body.Lean = -4f * Ease(u);
            // The glow is created lazily, green for the beam and pale blue for the blaster, and
            // grows from 0.05 to 0.21 times S.
            if (!charge)
            { charge = ScorpionFx.Ball("Mysterio_Charge", Move == MysterioMove.Blaster ? new Color(0.6f, 0.85f, 1f, 0.8f) : new Color(0.3f, 1f, 0.45f, 0.8f), 0.05f); }
            charge.position = Hand(false);
            charge.localScale = Vector3.one * (0.05f + 0.16f * u) * S;

            if (u < 1f) { return; }

            DropCharge();
            // The blaster damages the target only if the line from the hand is still clear at
            // release.
            if (Move == MysterioMove.Blaster)
            {
                if (Sees(Hand(false), aim))
                {
                    Target.Damage(MysterioRules.BlasterDamage, (aim - Hand(false)).normalized, Self);
                    MysterioFx.Tracer(Hand(false), aim, new Color(0.6f, 0.9f, 1f), 0.05f, 0.12f);
                }
                Finish(0.25f);
                return;
            }

            // The beam's damage goes through the drone chosen at release. With no drone it only
            // draws a 2.5-unit trail and counts as blocked; BeamHits counts only when Shoot
            // returns true.
            MysterioDrone drone = BestDrone(aim);
            if (drone == null)
            {
                BeamBlocked++;
                MysterioFx.Trail(Hand(false), Hand(false) + (aim - Hand(false)).normalized * 2.5f, 0.3f);
                Finish(0.3f);
                return;
            }
            MysterioFx.Trail(Hand(false), aim, 0.35f);
            if (drone.Shoot(Target, MysterioRules.BeamDamage, 0.01f, true))
            {
                BeamHits++;
            }
            MysterioFx.Flash(aim, new Color(0.35f, 1f, 0.5f), 0.45f);
            Finish(0.3f);
        }

        void DropCharge()
        {
            if (charge) { UnityEngine.Object.Destroy(charge.gameObject); }
            charge = null;
        }

        // ------------------------------------------------------- shock

        void Shock()
        {
            Cool(MysterioMove.Shock, MysterioRules.ShockCooldown);
            Shocks++;
            mustAttack = false;
            Vector3 at = Hand(false);
            // Enemies are copied to an array before damage and pushes are applied.
            GUnit[] hit = GoblinWorld.Enemies(Self.Team, Body.Position + Body.Forward * 0.8f * S, 1.9f * S).ToArray();
            foreach (GUnit u in hit)
            {
                if (MysterioDecoy.IsDecoy(u)) { continue; }
                Vector3 away = Flat(u.Position - Body.Position).normalized;
                u.Damage(MysterioRules.ShockDamage, away, Self);
                u.Push((away * 4f + Vector3.up * 1.5f) * Mathf.Clamp(400f / Mathf.Max(60f, u.Mass), 0.15f, 1f), 10f);
                MysterioFx.Tracer(at, u.Chest, new Color(0.55f, 0.85f, 1f), 0.04f, 0.15f);
            }
            MysterioFx.Flash(at, new Color(0.55f, 0.85f, 1f), 0.5f);
            SetHand(false, P(0.25f, 1.3f, 0.8f), 1f);
            Finish(0.3f);
        }

        // ------------------------------------------------------ decoys

        void StartDecoys()
        {
            Move = MysterioMove.Decoys;
            Cool(MysterioMove.Decoys, MysterioRules.DecoyCooldown);
            DecoyCasts++;
            Enter(MysterioState.CreateDecoys, 0.5f);
        }

        /// <summary>
        /// Both hands spread out over the first half. When U reaches 1, DecoyCount decoys are
        /// placed 2.6 * S away.
        /// </summary>
        void DecoyStep(float dt)
        {
            Relax(dt);
            Steer(Body.Forward, 0f, 8f, dt);
            float u = U;
            SetHand(true, P(-0.6f, 1.5f, 0.3f), Ease(u * 2f));
            SetHand(false, P(0.6f, 1.5f, 0.3f), Ease(u * 2f));
            Body.HeadPitch = -10f * Ease(u);
            if (u < 1f) { return; }
            Spread(MysterioRules.DecoyCount, 2.6f * S);
            Finish(0.25f);
        }

        /// <summary>
        /// Fans decoys 55° apart around the direction to the target, each with ±10° jitter and an
        /// alternating 0.6 * S sideways offset; count 3 gives base angles -55, 0 and 55. A spot is
        /// skipped when the body is not grounded or the line to it is blocked. Decoys pair
        /// round-robin with working drones, or with null when there are none.
        /// </summary>
        void Spread(int count, float radius)
        {
            List<MysterioDrone> working = Drones.Where(delegate (MysterioDrone d) { return d && d.Working; }).ToList();
            for (int i = 0; i < count; i++)
            {
                float angle = (i - (count - 1) * 0.5f) * 55f + (UnityEngine.Random.value - 0.5f) * 20f;
                Vector3 dir = Quaternion.Euler(0f, angle, 0f) * (Target != null ? Flat(Target.Position - Body.Position).normalized : Body.Forward);
                Vector3 at = Body.Position + dir * radius + Body.Right * ((i % 2 == 0 ? 1 : -1) * 0.6f * S);
                Vector3 ground = Body.GroundAt(at);
                RaycastHit h;
                if (!Body.Grounded || GoblinWorld.Blocked(Body.Chest, ground + Vector3.up * 1.2f, out h)) { continue; }
                MysterioDecoy.Create(this, ground, working.Count > 0 ? working[i % working.Count] : null);
            }
        }

        // ---------------------------------------------------- smoke

        void StartSmoke()
        {
            Move = MysterioMove.Smoke;
            Cool(MysterioMove.Smoke, MysterioRules.SmokeCooldown);
            Smokes++;
            Repositions++;
            mustAttack = true;

            MysterioSmoke.Spawn(Self, Body.Position, MysterioRules.SmokeRadius, MysterioRules.SmokeSeconds);
            MysterioFx.Flash(Body.Chest, new Color(0.4f, 0.8f, 0.5f), 0.7f);

            List<MysterioDrone> working = Drones.Where(delegate (MysterioDrone d) { return d && d.Working; }).ToList();
            foreach (MysterioDrone d in working.Take(2))
            {
                Vector3 at = Vector3.Lerp(Body.Position, Threat(), 0.5f);
                MysterioSmoke.Spawn(Self, Body.GroundAt(at), MysterioRules.SmokeRadius * 0.55f, MysterioRules.SmokeSeconds * 0.8f);
                break;
            }
            if (Ready(MysterioMove.Decoys) &&
                MysterioDecoy.Live.Count(delegate (MysterioDecoy x) { return x.Owner == this; }) < 2)
            {
                Cool(MysterioMove.Decoys, MysterioRules.DecoyCooldown);
                DecoyCasts++;
                Spread(2, 1.8f * S);
            }

            // Flees directly away from the threat centre, or backward when the threat sits on top
            // of the body.
            Vector3 dir = Flat(Body.Position - Threat());
            if (dir.sqrMagnitude < 0.01f) { dir = -Body.Forward; }
            dir.Normalize();

            Vector3 best = Body.Position;
            float bestScore = -1f;
            // Tries five headings 7 * S away. A candidate is rejected when the body is not
            // grounded, the height changes by more than 2, or the line of sight is blocked. The
            // dot-product score makes the straightest escape win. If all fail, the target stays at
            // the current position and RepositionStep ends at once.
            float[] spread = { 0f, 35f, -35f, 70f, -70f };
            foreach (float a in spread)
            {
                Vector3 cand = Quaternion.Euler(0f, a, 0f) * dir;
                Vector3 ground = Body.GroundAt(Body.Position + cand * 7f * S);
                RaycastHit h;
                if (!Body.Grounded || Mathf.Abs(ground.y - Body.Position.y) > 2f ||
                    GoblinWorld.Blocked(Body.Chest, ground + Vector3.up * 1.2f * S, out h))
                { continue; }
                float score = Vector3.Dot(cand, dir);
                if (score > bestScore) { bestScore = score; best = ground; }
            }
            repositionTo = best;
            Enter(MysterioState.SmokeReposition, MysterioRules.RepositionSeconds);
        }

        /// <summary>
        /// Centroid of the non-decoy enemies within 6 * S. With none, it uses the target's position
        /// or a point just ahead.
        /// </summary>
        Vector3 Threat()
        {
            List<GUnit> near = GoblinWorld.Enemies(Self.Team, Body.Position, 6f * S)
                .Where(delegate (GUnit u) { return !MysterioDecoy.IsDecoy(u); }).ToList();
            if (near.Count == 0) { return Target != null ? Target.Position : Body.Position + Body.Forward; }
            Vector3 sum = Vector3.zero;
            foreach (GUnit u in near) { sum += u.Position; }
            return sum / near.Count;
        }

        /// <summary>
        /// Runs toward the chosen point with a raised cape, ending within 0.6 units or when
        /// RepositionSeconds have elapsed.
        /// </summary>
        void RepositionStep(float dt)
        {
            Relax(dt);
            Vector3 to = Flat(repositionTo - Body.Position);
            Body.CapeLift = 10f;
            if (to.magnitude < 0.6f || U >= 1f) { Finish(0.15f); return; }
            Steer(to, MysterioRules.RunSpeed, 14f, dt);
        }

        // ------------------------------------------------------ traps

        void StartTrap(GUnit t)
        {
            Move = MysterioMove.Trap;
            Cool(MysterioMove.Trap, MysterioRules.TrapCooldown);
            Traps++;
            Enter(MysterioState.SetTrap, 0.45f);
        }

        /// <summary>
        /// At the end of the windup it places a trap on the ground 40% of the way to the target, if
        /// the body is grounded and the spot is visible. Otherwise nothing is placed, but the
        /// cooldown is already spent.
        /// </summary>
        void TrapStep(float dt)
        {
            Relax(dt);
            float u = U;
            if (Target == null || !Target.Alive) { Finish(0.2f); return; }
            Face(Target.Position, dt);
            SetHand(false, P(0.3f, 0.9f, 0.6f), Ease(u * 2f));
            Body.Crouch = 0.08f * S * Ease(u);
            if (u < 1f) { return; }
            Vector3 at = Body.GroundAt(Vector3.Lerp(Body.Position, Target.Position, 0.4f));
            RaycastHit h;
            if (Body.Grounded && !GoblinWorld.Blocked(Body.Chest, at + Vector3.up * 0.4f, out h))
            { MysterioTrap.Place(this, at); }
            Finish(0.2f);
        }

        // ------------------------------------------------- grand illusion

        readonly List<MysterioDrone> grandDrones = new List<MysterioDrone>();

        /// <summary>
        /// Anchors the illusion at the ground under the target at cast time. Working drones take
        /// Station orders evenly spaced on a ring at 0.8 * GrandRadius, 4.2 units up; four drones
        /// sit at 0°, 90°, 180° and 270°.
        /// </summary>
        void StartGrand(GUnit t)
        {
            Move = MysterioMove.Grand;
            Cool(MysterioMove.Grand, MysterioRules.GrandCooldown);
            Grands++;
            grandAt = Body.GroundAt(t.Position);
            mustAttack = false;
            grandDrones.Clear();
            List<MysterioDrone> working = Drones.Where(delegate (MysterioDrone d) { return d && d.Working; }).ToList();
            for (int i = 0; i < working.Count; i++)
            {
                float a = i * Mathf.PI * 2f / working.Count;
                working[i].Order = DroneOrder.Station;
                working[i].Station = grandAt + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * (MysterioRules.GrandRadius * 0.8f) + Vector3.up * 4.2f;
                grandDrones.Add(working[i]);
            }
            Enter(MysterioState.GrandIllusion, 2.4f);
            GoblinPlugin.Log("Mysterio Grand Illusion: drones=" + grandDrones.Count + " at " + grandAt);
        }

        /// <summary>
        /// Runs on seconds, not U: hands reach full weight and the giant appears at 0.5 s, the
        /// strike lands at 1.6 s and the state ends at 2.4 s. Losing every committed drone cancels
        /// it.
        /// </summary>
        void GrandStep(float dt)
        {
            Relax(dt);
            float t = Elapsed;
            Face(grandAt, dt);
            SetHand(true, P(-0.7f, 1.9f, 0.2f), Ease(t * 2f));
            SetHand(false, P(0.7f, 1.9f, 0.2f), Ease(t * 2f));
            Body.HeadPitch = -18f;
            Body.CapeLift = 12f;

            grandDrones.RemoveAll(delegate (MysterioDrone d) { return !d || !d.Working; });
            if (grandDrones.Count == 0)
            {
                GrandCancelled++;
                EndGrand();
                Finish(0.3f);
                return;
            }

            if (!giant && t >= 0.5f)
            {
                Vector3 flat = Flat(grandAt - Body.Position);
                giant = MysterioGiant.Create(Vector3.Lerp(Body.Position, grandAt, 0.55f),
                    Mathf.Atan2(flat.x, flat.z) * Mathf.Rad2Deg, MysterioRules.Height * 3.4f, 1.9f);
            }

            // Each non-decoy enemy in the radius takes GrandDamage once per committed drone that
            // sees its chest, reduced linearly to half at the edge. Three seeing drones at half
            // radius deal 3 × GrandDamage × 0.75. Enemies no drone sees take nothing, and the push
            // scales by 500 / max(60, mass).
            if (!fired && t >= 1.6f)
            {
                fired = true;
                int hits = 0;
                float drones = grandDrones.Count;
                foreach (GUnit u in GoblinWorld.Enemies(Self.Team, grandAt, MysterioRules.GrandRadius).ToArray())
                {
                    if (MysterioDecoy.IsDecoy(u)) { continue; }
                    float dmg = 0f;
                    foreach (MysterioDrone d in grandDrones)
                    {
                        if (!d.Sees(u.Chest)) { continue; }
                        dmg += MysterioRules.GrandDamage;
                        MysterioFx.Tracer(d.Lens, u.Chest, new Color(0.35f, 1f, 0.5f), 0.08f, 0.3f);
                    }
                    if (dmg <= 0f) { continue; }
                    float falloff = 1f - Mathf.Clamp01(Vector3.Distance(Flat(u.Position), Flat(grandAt)) / MysterioRules.GrandRadius) * 0.5f;
                    Vector3 away = Flat(u.Position - grandAt).normalized;
                    u.Damage(dmg * falloff, away, Self);
                    u.Push((away * 4f + Vector3.up * 3f) * Mathf.Clamp(500f / Mathf.Max(60f, u.Mass), 0.15f, 1f), 12f);
                    hits++;
                    GrandHits++;
                }
                MysterioFx.Flash(grandAt + Vector3.up, new Color(0.35f, 1f, 0.5f), 1.6f);
                GoblinVfx.Spawn(GoblinFx.Explosion, grandAt + Vector3.up * 0.3f, 1.2f, 1.2f, null, false);
                GoblinPlugin.Log("Mysterio Grand Illusion strike: drones=" + (int)drones + " enemies hit=" + hits);
            }

            if (U >= 1f)
            {
                EndGrand();
                Finish(0.35f);
            }
        }

        /// <summary>
        /// Returns every working drone to Attack, not only those committed, then clears the list
        /// and destroys the giant. Die and OnDestroy call it whether or not an illusion is running.
        /// </summary>
        void EndGrand()
        {
            foreach (MysterioDrone d in Drones)
            {
                if (d && d.Working) { d.Order = DroneOrder.Attack; }
            }
            grandDrones.Clear();
            if (giant) { UnityEngine.Object.Destroy(giant.gameObject); }
            giant = null;
        }

        // -------------------------------------------------------- death

        void Die()
        {
            if (State == MysterioState.Dead) { return; }
            DropCharge();
            EndGrand();
            State = MysterioState.Dead;
            Deaths++;
            foreach (MysterioDrone d in Drones) { if (d) { d.BeginDying(); } }
            // Owned decoys are copied to an array first so the loop works on a snapshot.
            foreach (MysterioDecoy d in MysterioDecoy.Live.Where(delegate (MysterioDecoy x) { return x.Owner == this; }).ToArray())
            { d.Pop("owner"); }
            foreach (MysterioTrap t in MysterioTrap.Live.Where(delegate (MysterioTrap x) { return x.Owner == this; }).ToArray())
            { if (t) { UnityEngine.Object.Destroy(t.gameObject); } }

            if (Body.Skin && Body.Rig.Glass)
            {
                if (block == null) { block = new MaterialPropertyBlock(); }
                Body.Skin.GetPropertyBlock(block, 2);
                block.SetColor("_EmissionColor", Color.black);
                block.SetColor("_Color", new Color(0.55f, 0.6f, 0.66f));
                Body.Skin.SetPropertyBlock(block, 2);
            }
            Body.BecomeRagdoll(Body.Forward * Body.Speed + Vector3.up * 0.5f);
            GoblinPlugin.Log("Mysterio died: unit=" + Self.Id + "; drones fading, decoys and traps removed.");
        }

        /// <summary>
        /// Replaces the pose target and weight for one hand; false selects the right hand.
        /// </summary>
        void SetHand(bool left, Vector3 target, float w)
        {
            if (left) { Body.LeftTarget = target; Body.LeftWeight = w; }
            else { Body.RightTarget = target; Body.RightWeight = w; }
        }

        internal string Describe()
        {
            return "state=" + State + " drones=" + Working + " reserve=" + Reserve +
                   " target=" + (Target != null ? Target.Unit.name : "-");
        }

        /// <summary>
        /// Unregisters from both registries. Keys are collected into an array before removal
        /// because a Dictionary cannot be modified while it is being enumerated.
        /// </summary>
        void OnDestroy()
        {
            All.Remove(this);
            foreach (object k in byHealth.Where(delegate (KeyValuePair<object, MysterioController> p) { return p.Value == this; })
                .Select(delegate (KeyValuePair<object, MysterioController> p) { return p.Key; }).ToArray())
            { byHealth.Remove(k); }
            foreach (MysterioDrone d in Drones) { if (d) { d.BeginDying(); } }
            EndGrand();
            DropCharge();
        }
    }
}
