/*
 * Drives a limb-targeted body each physics step through a set of acts: chasing the nearest enemy,
 * timed strikes, a leap, a grab, a stagger, a knockdown and a calm pose. FixedUpdate first checks
 * the states that take over (calm, web hold, shock, fall), then dispatches on Act; each handler
 * writes pose targets and speed into Body, and Integrate moves and simulates it. Enter stamps a
 * start time and length so U gives progress from 0 to 1, and each phase moves on when U reaches 1.
 * Rage read from HulkRework shortens timings and cooldowns and raises damage. Hits come from swept
 * fist spheres or ground waves, and the struck set allows one hit per unit per action.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace MarvelPrototype.GreenGoblin
{
    // Hulk's brute combat behaviour: hooks, uppercuts, hammers, ground smashes and combos, a jump with a landing
    // wave, a grab that slams, clubs or throws, and a knockdown he gets up from. Speed, damage and cooldowns
    // scale with rage.
    [DefaultExecutionOrder(915)]

    public sealed class HulkBrute : MonoBehaviour
    {
        /// <summary>
        /// Self, Body and Rework are set only by Initialize, and FixedUpdate does nothing until
        /// Body and Self are present.
        /// </summary>
        internal GUnit Self; internal HulkBody Body; internal HulkRework Rework;
        internal GUnit Target;
        /// <summary>
        /// Act is the current phase that FixedUpdate dispatches on. Move is the attack being
        /// played, and is None between attacks.
        /// </summary>
        internal HulkAct Act; internal HulkMove Move;
        /// <summary>
        /// Maps each move to the Time.time at which it may be used again. Ready compares against it
        /// and Cool writes it.
        /// </summary>
        readonly Dictionary<HulkMove, float> ready = new Dictionary<HulkMove, float>();
        /// <summary>
        /// Base cooldowns in seconds before rage scaling. Jump has no entry because StartJump uses
        /// JumpCooldown directly, so any move missing here must not reach StartStrike or StartGrab.
        /// </summary>
        static readonly Dictionary<HulkMove, float> cooldown = new Dictionary<HulkMove, float>
        { { HulkMove.HookL, 0.9f }, { HulkMove.HookR, 0.9f }, { HulkMove.Uppercut, 3.2f },
          { HulkMove.Hammer, 3.8f }, { HulkMove.Smash, 5.2f }, { HulkMove.Combo, 4.5f }, { HulkMove.Grab, HulkFormRules.GrabCooldown } };
        /// <summary>
        /// S is the body's length scale, copied from Body. actStart and actLength are set together
        /// by Enter. think counts down to the next decision, lungeSpeed adds to forward speed
        /// during combo strikes, lastHp holds the health seen at Initialize, and waved allows one
        /// smash wave per strike.
        /// </summary>
        float S; float actStart; float actLength; float think; float lungeSpeed; float lastHp; bool waved;
        int comboStep;
        /// <summary>
        /// Phase durations for the current strike, already divided by Speedup in StartStrike.
        /// </summary>
        float wind, strike, follow, back;
        bool leftSide;
        /// <summary>
        /// Ids of units already hit by the current action. Clear empties it, a new combo blow
        /// empties it, and Catch resets it to hold only the held unit.
        /// </summary>
        readonly HashSet<int> struck = new HashSet<int>();
        /// <summary>
        /// Each fist's position on the previous step, used as the start of the sweep. The valid
        /// flags are reset at each new Strike phase so a sweep never stretches back to the wind-up
        /// pose.
        /// </summary>
        Vector3 prevL, prevR; bool validL, validR;
        // jump
        Vector3 jumpFrom; Vector3 jumpAim; float jumpPeakY;
        // grab
        GUnit held; ConfigurableJoint grip; string grabPlan = ""; float grabStart; float lastSlam;
        /// <summary>
        /// Counts slams in the current hold. The side of each slam alternates on this count.
        /// </summary>
        int slams;
        // measurement
        internal static int Hooks, Uppercuts, Hammers, Smashes, Combos, Jumps, Landings, Grabs, GrabRefused, Throws;
        internal static int LokiSlams, Clubs, Knockdowns, GetUps, Calms, Hits, Waves;
        internal static float MaxSpeedSeen, MaxUpSpeed;

        /// <summary>
        /// Must run before the first FixedUpdate. It makes every move ready at once except Jump,
        /// which waits one second, routes body contacts to Contact and starts in Idle.
        /// </summary>
        internal void Initialize(HulkRework rework, GUnit u, HulkBody body)
        {
            Rework = rework; Self = u; Body = body; S = body.S;
            foreach (HulkMove m in Enum.GetValues(typeof(HulkMove))) ready[m] = 0f;
            ready[HulkMove.Jump] = Time.time + 1f;
            lastHp = u.Health;
            body.OnContact = Contact;
            Enter(HulkAct.Idle, 0f);
        }

        /// <summary>
        /// Rage is 0 when no HulkRework is linked. Speedup is 1 at zero rage and grows linearly
        /// with it, and every timing divided by it gets shorter.
        /// </summary>
        float Rage { get { return Rework != null ? Rework.Rage : 0f; } }
        float Speedup { get { return 1f + HulkFormRules.RageSpeed * Rage; } }
        float Elapsed { get { return Time.time - actStart; } }
        /// <summary>
        /// Progress through the current act. A length of 0 counts as already complete, so such an
        /// act is never timed out by U. Example: length 0.5 with 0.25 s elapsed gives 0.5.
        /// </summary>
        float U { get { return actLength > 0f ? Mathf.Clamp01(Elapsed / actLength) : 1f; } }

        /// <summary>
        /// Every act change goes through here, which restarts Elapsed and U.
        /// </summary>
        void Enter(HulkAct a, float length) { Act = a; actStart = Time.time; actLength = length; }
        /// <summary>
        /// Converts an offset in body space (right, up, forward), measured in units of S, into a
        /// world point. P(0, 1.35, 0.55) is 1.35 S up and 0.55 S ahead of Body.Position.
        /// </summary>
        Vector3 P(float x, float y, float z) { return Body.Position + (Body.Right * x + Vector3.up * y + Body.Forward * z) * S; }
        /// <summary>
        /// Smoothstep easing: 0.25 maps to 0.156, 0.5 to 0.5 and 0.75 to 0.844, with zero slope at
        /// both ends.
        /// </summary>
        static float Ease(float u) { u = Mathf.Clamp01(u); return u * u * (3f - 2f * u); }
        static Vector3 Flat(Vector3 v) { v.y = 0f; return v; }
        bool Ready(HulkMove m) { return Time.time >= ready[m]; }
        /// <summary>
        /// Rage shortens cooldowns by dividing them. At zero rage a 3.2 s uppercut cooldown makes
        /// the move ready 3.2 s from now.
        /// </summary>
        void Cool(HulkMove m, float s) { ready[m] = Time.time + s / (1f + HulkFormRules.RageCooldown * Rage); }

        /// <summary>
        /// Lets go of any held unit with its speed capped, forgets hits and parks the act at Dead,
        /// so FixedUpdate returns early from then on.
        /// </summary>
        internal void Stop() { Release(false); Clear(); Act = HulkAct.Dead; }

        void FixedUpdate()
        {
            // Dead is final: no branch below leaves it.
            if (Body == null || Self == null || Self.Unit == null || Act == HulkAct.Dead) return;
            if (!Self.Alive) { Stop(); return; }
            // Outside battle he only drops anything he holds. Acts and timers stay frozen until
            // battle resumes.
            if (!GoblinWorld.InBattle) { Release(false); return; }
            float dt = Time.fixedDeltaTime;
            Rigidbody pel = Body.Pelvis;
            if (pel)
            {
                MaxSpeedSeen = Mathf.Max(MaxSpeedSeen, pel.velocity.magnitude);
                // MaxUpSpeed only samples grounded frames, so the upward speed of a jump in flight
                // is not counted.
                if (!Body.InAir) MaxUpSpeed = Mathf.Max(MaxUpSpeed, pel.velocity.y);
            }
            SyncNative();

            // Sandbox CALM takes the body: he stands still and reaches out to the visitor.
            Component calm = R.Get(Rework.Core, "Calm") as Component;
            // Calm takes priority over every other state. On entry it drops any held unit and
            // clears strike state, and each step it skips the act switch while still integrating
            // movement.
            if (calm != null)
            {
                if (Act != HulkAct.Calm) { Release(false); Clear(); Enter(HulkAct.Calm, 0f); Calms++; }
                CalmStep(calm, dt); Integrate(dt); return;
            }
            // The first step after calm ends passes through a 0.2 s Return so he recovers before
            // thinking again.
            if (Act == HulkAct.Calm) Finish(0.2f);

            // Held by the web: he cannot move until it lets go.
            object cstat = Status();
            // A web hold stops everything: he relaxes, coasts to a standstill and keeps
            // integrating, but takes no decisions.
            if (cstat != null && R.Get<bool>(cstat, "Held", false))
            {
                if (Act != HulkAct.Held) { Release(false); Clear(); Enter(HulkAct.Held, 0f); }
                Relax(dt); Body.Speed = Mathf.MoveTowards(Body.Speed, 0f, 10f * dt);
                Integrate(dt); return;
            }
            if (Act == HulkAct.Held) Finish(0.1f);

            // He is shocked at most 0.5 s and snared at most 1.2 s.
            if (cstat != null)
            {
                // Each step, any shock or snare end time that lies further ahead than the cap is
                // pulled back, so a longer effect applied elsewhere is cut to 0.5 s and 1.2 s from
                // now.
                if (R.Get<float>(cstat, "ShockUntil", 0f) > Time.time + 0.5f)
                    R.Set(cstat, "ShockUntil", Time.time + 0.5f);
                if (R.Get<float>(cstat, "SnareUntil", 0f) > Time.time + 1.2f)
                    R.Set(cstat, "SnareUntil", Time.time + 1.2f);
            }
            // A shock interrupts attacks, grabs and the wind-up with a 0.45 s stagger and releases
            // a held unit keeping its velocity. Knockdown, getting up and flight are exempt.
            if (cstat != null && R.Get<bool>(cstat, "Shock", false) && Act != HulkAct.Stagger && Act != HulkAct.Knocked
                && Act != HulkAct.GettingUp && Act != HulkAct.Jumping)
            { Release(true); Clear(); Enter(HulkAct.Stagger, 0.45f); }

            // The fall check runs before dispatch so a knockdown found this step is handled at
            // once by KnockedStep.
            if (Act != HulkAct.Knocked && Act != HulkAct.GettingUp && Act != HulkAct.Jumping && Fallen()) Knockdown();

            switch (Act)
            {
                case HulkAct.Idle:
                // Idle and Approach both run Think, which picks the next act or steers toward the
                // target.
                case HulkAct.Approach: Think(dt); break;
                case HulkAct.Windup:
                case HulkAct.Strike:
                case HulkAct.Follow:
                // All four strike phases share StrikeStep, which also handles the plain Return set
                // by Finish (Move is None).
                case HulkAct.Return: StrikeStep(dt); break;
                case HulkAct.JumpWindup: JumpWindup(dt); break;
                case HulkAct.Jumping: Jumping(dt); break;
                case HulkAct.Grab: GrabReach(dt); break;
                case HulkAct.Hold: HoldStep(dt); break;
                case HulkAct.Knocked: KnockedStep(dt); break;
                case HulkAct.GettingUp: GetUpStep(dt); break;
                case HulkAct.Stagger:
                    // Stagger: a backward lean plus a twist shaking at 16 rad/s, both fading
                    // linearly to zero over the 0.45 s, then a short recovery.
                    Relax(dt); Body.Speed = Mathf.MoveTowards(Body.Speed, 0f, 14f * dt);
                    Body.Lean = -10f * (1f - U); Body.Twist = Mathf.Sin(Elapsed * 16f) * 6f * (1f - U);
                    if (U >= 1f) Finish(0.15f);
                    break;
            }
            // Integrate runs after every act so speed and pose written this step take effect in
            // the same frame.
            Integrate(dt);
            // Reports a coarse state name to Rework. Strike phases of a smash report "HulkSmash",
            // and every other act, including Return, Stagger and Knocked, falls through to
            // "HulkMelee".
            Rework.SetCoreState(Act == HulkAct.Idle || Act == HulkAct.Approach ? "HulkChase"
                : Act == HulkAct.Jumping || Act == HulkAct.JumpWindup ? "HulkJump"
                : Act == HulkAct.Grab || Act == HulkAct.Hold ? "HulkGrab"
                : Move == HulkMove.Smash ? "HulkSmash" : "HulkMelee");
        }

        object Status()
        {
            // Returns null when no type is resolved or the unit carries no such component. Callers
            // treat null as having no web effects.
            System.Type st = R.Type("MarvelPrototype.WebStatus");
            return st != null ? Self.Unit.GetComponent(st) : null;
        }

        void SyncNative()
        {
            // Keeps the character's forward marker yawed to Body.Heading so other code reading
            // that transform sees his facing.
            Transform fwd = R.Get<Transform>(Self.Data, "characterForwardObject", null);
            if (fwd) fwd.rotation = Quaternion.Euler(0f, Body.Heading, 0f);
        }

        // ---------------------------------------------------------------- brain

        void Think(float dt)
        {
            // Think runs only in Idle or Approach, and it relaxes the pose left over from earlier
            // acts.
            Relax(dt);
            think -= dt;
            if (think <= 0f || Target == null || !Target.Alive)
            {
                // Decisions happen every 0.12 s at zero rage and faster with rage, or at once when
                // the target is lost. A successful Decide leaves this step without steering.
                think = 0.12f / Speedup;
                Target = Choose();
                if (Target != null && Decide()) return;
            }
            // With no live target he slows to a stop on his current heading and stays Idle.
            if (Target == null || !Target.Alive) { Steer(Body.Forward, 0f, 8f, dt); Enter(HulkAct.Idle, 0f); return; }
            Vector3 to = Flat(Target.Position - Body.Position);
            float d = to.magnitude;
            Vector3 dir = to.normalized;
            RaycastHit wh;
            // A wall within 2.4 S ahead turns the chase along the wall, on the side that leans
            // toward the target, keeping 20% of the direct heading.
            if (Body.Wall(dir, 2.4f * S, out wh))
            {
                Vector3 n = Flat(wh.normal).normalized;
                Vector3 side = Vector3.Cross(Vector3.up, n);
                if (Vector3.Dot(side, dir) < 0f) side = -side;
                dir = (side + dir * 0.2f).normalized;
            }
            float scale = 1f;
            object cs = Status();
            if (cs != null && R.Get<bool>(cs, "Snared", false)) scale = 0.6f;
            // Stops inside 80% of reach, runs beyond 9 m, and walks at 1.3 times walk speed in
            // between. A snare then cuts this to 60%.
            float speed = d < Reach * 0.8f ? 0f : d > 9f ? HulkFormRules.RunSpeed * Speedup : HulkFormRules.WalkSpeed * 1.3f;
            speed *= scale;
            Enter(HulkAct.Approach, 0f);
            Steer(dir, speed, 7f * Speedup, dt);
        }

        /// <summary>
        /// Strike reach is 1.35 S, and Decide allows strikes up to 1.15 times this.
        /// </summary>
        float Reach { get { return 1.35f * S; } }

        /// <summary>
        /// Picks the nearest enemy within 120 m on the ground plane.
        /// </summary>
        GUnit Choose()
        {
            GUnit best = null; float dist = float.MaxValue;
            foreach (GUnit u in GoblinWorld.Enemies(Self.Team, Body.Position, 120f))
            {
                float d = Vector3.Distance(Flat(u.Position), Flat(Body.Position));
                // The current target's distance counts as 80% of its real value, so a rival must
                // be clearly closer to take over. A target at 10 m scores 8, and a rival at 8.5 m
                // does not win.
                if (u == Target) d *= 0.8f;
                if (d < dist) { dist = d; best = u; }
            }
            return best;
        }

        // Pick the next act: a jump when the gap allows, otherwise a smash, grab or strike once in reach.
        bool Decide()
        {
            // Priority order: jump, then smash, grab, combo, uppercut, hammer, and finally a hook.
            // The checks after the reach test need the target within 1.15 times reach, and each
            // random roll only gates its own move.
            GUnit t = Target;
            float d = Vector3.Distance(Flat(t.Position), Flat(Body.Position));
            // Crowd is the number of enemies within 4 m of the target's position.
            int crowd = GoblinWorld.Enemies(Self.Team, t.Position, 4f).Count();
            if (d >= HulkFormRules.JumpMin && d <= HulkFormRules.JumpMax && Ready(HulkMove.Jump) && !Body.InAir
                && JumpClear(t)) { StartJump(t); return true; }
            // A false return lets Think keep approaching.
            if (d > Reach * 1.15f) return false;
            if (crowd >= 3 && Ready(HulkMove.Smash)) { StartStrike(HulkMove.Smash); return true; }
            // A grab is chosen whenever possible against a unit that IsLoki accepts or when the
            // target has company; otherwise it happens 35% of the time.
            if (Ready(HulkMove.Grab) && CanGrab(t) && (IsLoki(t) || crowd >= 2 || UnityEngine.Random.value < 0.35f)) { StartGrab(t); return true; }
            if (Ready(HulkMove.Combo) && crowd <= 2 && UnityEngine.Random.value < 0.45f) { StartStrike(HulkMove.Combo); return true; }
            if (Ready(HulkMove.Uppercut) && UnityEngine.Random.value < 0.4f) { StartStrike(HulkMove.Uppercut); return true; }
            if (Ready(HulkMove.Hammer) && UnityEngine.Random.value < 0.4f) { StartStrike(HulkMove.Hammer); return true; }
            // Prefers HookL when HookR is on cooldown, else flips a coin. If the chosen hook is
            // still cooling, nothing is started this decision.
            HulkMove hook = Ready(HulkMove.HookL) && (!Ready(HulkMove.HookR) || UnityEngine.Random.value < 0.5f) ? HulkMove.HookL : HulkMove.HookR;
            if (Ready(hook)) { StartStrike(hook); return true; }
            return false;
        }

        static bool IsLoki(GUnit u)
        {
            // Resolves the type by name each call. A null type means no unit ever counts.
            System.Type t = R.Type("MarvelPrototype.LokiController");
            return t != null && u.Unit.GetComponent(t) != null;
        }

        /// <summary>
        /// Heading 0 faces +z, matching Atan2(x, z). Turning slows with speed, down to 40% of
        /// TurnRate at run speed.
        /// </summary>
        void Steer(Vector3 dir, float speed, float accel, float dt)
        {
            dir.y = 0f;
            if (dir.sqrMagnitude > 1e-4f)
            {
                float desired = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
                float turn = Mathf.Lerp(HulkFormRules.TurnRate, HulkFormRules.TurnRate * 0.4f, Mathf.Clamp01(Body.Speed / HulkFormRules.RunSpeed));
                Body.Heading = Mathf.MoveTowardsAngle(Body.Heading, desired, turn * dt);
            }
            Body.Speed = Mathf.MoveTowards(Body.Speed, speed, accel * dt);
        }

        // Moves him along his heading at walking plus lunge speed; at a wall he slides along it, or stops
        // when there is no room to slide.
        void Integrate(float dt)
        {
            // Lunge speed adds to walking speed only for the position step. Airborne movement is
            // left to Body.Simulate.
            float spd = Body.Speed + lungeSpeed;
            if (spd > 0.01f && !Body.InAir)
            {
                RaycastHit w;
                Vector3 fwd = Body.Forward;
                // The probe reaches one step's travel plus 0.35 S, so a wall is found before the
                // body overlaps it.
                if (!Body.Wall(fwd, spd * dt + 0.35f * S, out w)) Body.Position += fwd * spd * dt;
                else
                {
                    Vector3 n = Flat(w.normal).normalized;
                    // The slide is the heading projected onto the wall plane. For a unit heading,
                    // sqrMagnitude above 0.04 means the slide is longer than 0.2, so a near
                    // head-on hit stops him and drops both speeds to zero.
                    Vector3 slide = Vector3.ProjectOnPlane(fwd, n);
                    RaycastHit w2;
                    if (slide.sqrMagnitude > 0.04f && !Body.Wall(slide.normalized, spd * dt + 0.35f * S, out w2))
                        Body.Position += slide * spd * dt;
                    else { Body.Speed = 0f; lungeSpeed = 0f; }
                }
            }
            // Simulate runs every step, even when he is not moving.
            Body.Simulate(dt);
        }

        // ---------------------------------------------------------------- simple acts

        void Relax(float dt)
        {
            // Eases posture back to neutral. At a 0.02 s step k is 0.1, so lean and twist lose
            // about 10% per step, while hand and foot weights fall at fixed rates and tone and
            // support climb back to 1.
            float k = Mathf.Clamp01(dt * 5f);
            Body.Lean = Mathf.Lerp(Body.Lean, 0f, k); Body.Twist = Mathf.Lerp(Body.Twist, 0f, k);
            Body.HeadPitch = Mathf.Lerp(Body.HeadPitch, 0f, k); Body.Crouch = Mathf.Lerp(Body.Crouch, 0f, k);
            Body.LeftWeight = Mathf.MoveTowards(Body.LeftWeight, 0f, dt * 3f);
            Body.RightWeight = Mathf.MoveTowards(Body.RightWeight, 0f, dt * 3f);
            Body.FootWeight = Mathf.MoveTowards(Body.FootWeight, 0f, dt * 4f);
            Body.Tone = Mathf.MoveTowards(Body.Tone, 1f, dt);
            Body.Support = Mathf.MoveTowards(Body.Support, 1f, dt);
        }

        /// <summary>
        /// Ends any act with a Return of the given length and Move set to None. StrikeStep's first
        /// branch then relaxes him and goes to Idle.
        /// </summary>
        void Finish(float recover) { lungeSpeed = 0f; Enter(HulkAct.Return, recover); Move = HulkMove.None; }
        /// <summary>
        /// Resets per-action hit memory and sweep history. Every new strike, jump, grab, calm, hold
        /// or knockdown calls it.
        /// </summary>
        void Clear() { struck.Clear(); validL = validR = false; waved = false; lungeSpeed = 0f; }

        // ----------------------------------------------------------- strikes

        void SetHand(bool left, Vector3 target, float w)
        {
            if (left) { Body.LeftTarget = target; Body.LeftWeight = w; }
            else { Body.RightTarget = target; Body.RightWeight = w; }
        }

        /// <summary>
        /// Target chest height above Body.Position in units of S, clamped to 0.35–1.8, or 1.2
        /// without a live target. A chest 2 m up with S of 2 gives 1.0.
        /// </summary>
        float AimY
        {
            get
            {
                if (Target != null && Target.Alive) return Mathf.Clamp((Target.Chest.y - Body.Position.y) / S, 0.35f, 1.8f);
                return 1.2f;
            }
        }

        /// <summary>
        /// Sets cooldown, phase lengths and the striking side, then starts the wind-up. Phase
        /// lengths are multiplied by 1/Speedup, so all four shrink together with rage.
        /// </summary>
        void StartStrike(HulkMove m)
        {
            Clear();
            Move = m; Cool(m, cooldown[m]); comboStep = 0;
            float rage = 1f / Speedup;
            switch (m)
            {
                case HulkMove.HookL: case HulkMove.HookR:
                    leftSide = m == HulkMove.HookL; wind = 0.34f; strike = 0.18f; follow = 0.14f; back = 0.30f; Hooks++; break;
                case HulkMove.Uppercut:
                    leftSide = UnityEngine.Random.value < 0.5f; wind = 0.40f; strike = 0.20f; follow = 0.16f; back = 0.40f; Uppercuts++; break;
                case HulkMove.Hammer:
                    wind = 0.48f; strike = 0.20f; follow = 0.14f; back = 0.45f; Hammers++; break;
                case HulkMove.Smash:
                    wind = 0.55f; strike = 0.24f; follow = 0.20f; back = 0.50f; Smashes++; break;
                case HulkMove.Combo:
                    // A combo always opens with the left hand, then alternates for its later
                    // blows.
                    leftSide = true; wind = 0.22f; strike = 0.16f; follow = 0.10f; back = 0.16f; Combos++; break;
            }
            wind *= rage; strike *= rage; follow *= rage; back *= rage;
            Enter(HulkAct.Windup, wind);
        }

        void StrikeStep(float dt)
        {
            // This is the Return that Finish sets, not a strike's own recovery. He stands,
            // relaxes, and thinks again at once when it ends.
            if (Act == HulkAct.Return && Move == HulkMove.None)
            {
                Relax(dt); Steer(Body.Forward, 0f, 12f, dt);
                if (U >= 1f) { Enter(HulkAct.Idle, 0f); think = 0f; }
                return;
            }

            bool has = Target != null && Target.Alive;
            // Without a target, any wind-up except a smash is abandoned. The smash still lands its
            // ground wave.
            if (Act == HulkAct.Windup && !has && Move != HulkMove.Smash) { Finish(0.2f); return; }
            if (Act == HulkAct.Windup && has) Steer(Flat(Target.Position - Body.Position), 0f, 14f, dt);
            else Steer(Body.Forward, 0f, 14f, dt);

            float u = U;
            // s is -1 for the left hand and +1 for the right, and it mirrors every x offset and
            // twist.
            int s = leftSide ? -1 : 1;
            float targetY = AimY;
            // Damage multiplier: 1 at zero rage, rising linearly with rage.
            float dmg = 1f + HulkFormRules.RageDamage * Rage;

            switch (Move)
            {
                case HulkMove.HookL: case HulkMove.HookR:
                case HulkMove.Combo:
                {
                    bool left = leftSide;
                    Vector3 guard = P(-s * 0.35f, 1.35f, 0.55f);
                    // 0 for targets at chest height 1.3 or above, rising to 0.95 at the lowest aim
                    // of 0.35, driving extra lean and crouch.
                    float high = Mathf.Clamp01((1.3f - targetY) / 1.0f);   // how low he is going to throw it
                    if (Act == HulkAct.Windup)
                    {
                        float k = Ease(u);
                        Body.Twist = -s * 40f * k; Body.Lean = (6f + 18f * high) * k;
                        Body.Crouch = 0.22f * S * high * k;
                        SetHand(left, P(s * 1.0f, Mathf.Lerp(1.45f, targetY + 0.15f, 0.5f), -0.5f), k);
                        SetHand(!left, guard, 0.7f * k);
                    }
                    else
                    {
                        // The fist swings around him on a 1.22 S arc: -35° to 95° through the
                        // strike, 95° to 130° through the follow, then it holds at 130°. At 0° it
                        // is at his side and at 90° straight ahead.
                        float ang = Act == HulkAct.Strike ? Mathf.Lerp(-35f, 95f, Ease(u))
                            : Act == HulkAct.Follow ? Mathf.Lerp(95f, 130f, u) : 130f;
                        ang *= Mathf.Deg2Rad;
                        Vector3 p = P(s * Mathf.Cos(ang) * 1.22f, targetY + 0.05f, Mathf.Sin(ang) * 1.22f + 0.25f);
                        Body.Twist = (Act == HulkAct.Strike ? Mathf.Lerp(-40f, 45f, Ease(u)) : Act == HulkAct.Follow ? Mathf.Lerp(45f, 52f, u) : Mathf.Lerp(52f, 0f, u)) * s;
                        Body.Lean = 6f + 18f * high; Body.Crouch = 0.22f * S * high;
                        // During Return the hand weight fades with u, handing the arm back to its
                        // rest pose.
                        if (Act != HulkAct.Return) SetHand(left, p, 1f);
                        else SetHand(left, p, 1f - u);
                        SetHand(!left, guard, 0.7f);
                        if (Act == HulkAct.Strike)
                        {
                            Vector3 dir = (-s * Body.Right + Body.Forward).normalized;
                            // Each step of the strike sweeps the striking fist, and the struck set
                            // limits each unit to one hit per blow.
                            Fist(left, 0.36f * S, (t) => Hit(t, (Move == HulkMove.Combo ? HulkFormRules.ComboDamage : HulkFormRules.HookDamage) * dmg, dir, 7f, 2.2f));
                        }
                        // A combo strike lunges him forward at 4.5 plus walking speed, and Follow
                        // resets the lunge to zero.
                        if (Move == HulkMove.Combo && Act == HulkAct.Strike) lungeSpeed = 4.5f;
                    }
                    break;
                }
                case HulkMove.Uppercut:
                {
                    bool left = leftSide;
                    if (Act == HulkAct.Windup)
                    {
                        float k = Ease(u);
                        Body.Crouch = 0.30f * S * k; Body.Lean = 22f * k; Body.Twist = -s * 22f * k;
                        SetHand(left, P(s * 0.5f, 0.45f, -0.15f), k);
                        SetHand(!left, P(-s * 0.35f, 1.40f, 0.50f), 0.6f * k);
                    }
                    else
                    {
                        float up = Act == HulkAct.Strike ? Ease(u) : 1f;
                        // The fist rises from low in front to above the target's head (at least
                        // 1.9 S), so the hit in the strike pushes mostly upward (knock 3, up 10).
                        Vector3 peak = Vector3.Lerp(P(s * 0.4f, 0.45f, 0.50f), P(s * 0.25f, Mathf.Max(targetY + 0.6f, 1.9f), 0.85f), up);
                        Body.Crouch = 0.30f * S * (1f - up);
                        Body.Lean = Mathf.Lerp(22f, -10f, up);
                        Body.Twist = Mathf.Lerp(-s * 22f, s * 18f, up);
                        SetHand(left, peak, Act == HulkAct.Return ? 1f - u : 1f);
                        if (Act == HulkAct.Strike)
                            Fist(left, 0.38f * S, (t2) => Hit(t2, HulkFormRules.UppercutDamage * dmg, Body.Forward, 3f, 10f));
                    }
                    break;
                }
                case HulkMove.Hammer: case HulkMove.Smash:
                {
                    bool smash = Move == HulkMove.Smash;
                    Vector3 guard = P(0f, 2.75f, 0.05f);
                    // A hammer aims just below the target's chest, no lower than 0.2 S. A smash
                    // drives both fists to the floor.
                    Vector3 impactP = smash ? P(0f, 0.02f, 1.05f) : P(0f, Mathf.Max(0.2f, targetY - 0.1f), 1.05f);
                    if (Act == HulkAct.Windup)
                    {
                        float k = Ease(u);
                        Body.Lean = -14f * k; Body.HeadPitch = -18f * k;
                        SetHand(true, guard - Body.Right * 0.22f * S, k);
                        SetHand(false, guard + Body.Right * 0.22f * S, k);
                    }
                    else
                    {
                        float f = Act == HulkAct.Strike ? Ease(u) : 1f;
                        Vector3 fist = Vector3.Lerp(guard, impactP, f);
                        Body.Lean = Mathf.Lerp(-14f, smash ? 42f : 30f, f);
                        Body.HeadPitch = Mathf.Lerp(-18f, 20f, f);
                        Body.Crouch = (smash ? 0.45f : 0.15f) * S * f;
                        // Hand weight fades out through Return, as with the hooks.
                        float a = Act == HulkAct.Return ? 1f - u : 1f;
                        SetHand(true, fist - Body.Right * 0.20f * S, a);
                        SetHand(false, fist + Body.Right * 0.20f * S, a);
                        if (Act == HulkAct.Strike)
                        {
                            // Both fists hit in the same step. The struck set keeps a unit caught
                            // by both to one hit, from whichever fist reaches it first. A hammer's
                            // negative up value drives the target downward.
                            Fist(true, 0.42f * S, (t3) => Hit(t3, (smash ? HulkFormRules.SmashDamage * 0.6f : HulkFormRules.HammerDamage) * dmg, Body.Forward, smash ? 3f : 2f, smash ? 3f : -2f));
                            Fist(false, 0.42f * S, (t4) => Hit(t4, (smash ? HulkFormRules.SmashDamage * 0.6f : HulkFormRules.HammerDamage) * dmg, Body.Forward, 2f, -2f));
                        }
                        // The wave fires once per smash, on the first step of Strike or Follow
                        // where the lower fist is within 0.42 S of the ground below the fists and
                        // he is grounded.
                        if (smash && !waved && Act != HulkAct.Return)
                        {
                            Vector3 l = Body.Fist(true), r = Body.Fist(false);
                            Vector3 ground = Body.GroundAt((l + r) * 0.5f);
                            if (Body.Grounded && Mathf.Min(l.y, r.y) - ground.y < 0.42f * S)
                            {
                                waved = true;
                                // Units already hit by the fists are skipped by Wave, since both
                                // use the same struck set.
                                Wave(ground, HulkFormRules.SmashRadius, HulkFormRules.SmashDamage * dmg, 9f, 3.5f);
                                HulkFx.Impact(ground, HulkFormRules.SmashRadius * 0.45f, Body.Forward.normalized);
                            }
                        }
                    }
                    break;
                }
            }

            // Phase chain: Windup, Strike, Follow, then Return, then Idle with an immediate
            // decision. Each phase starts when the previous one's U reaches 1.
            if (u >= 1f)
            {
                // Resetting the sweep history makes the first Strike step sweep from the fist's
                // current spot, not from where it sat in the wind-up.
                if (Act == HulkAct.Windup) { Enter(HulkAct.Strike, strike); validL = validR = false; }
                else if (Act == HulkAct.Strike) { Enter(HulkAct.Follow, follow); }
                else if (Act == HulkAct.Follow)
                {
                    lungeSpeed = 0f;
                    // Three blows in a row, alternating hands, each with a shorter wind-up.
                    if (Move == HulkMove.Combo && comboStep < 2 && Target != null && Target.Alive)
                    {
                        comboStep++; leftSide = !leftSide; struck.Clear();
                        Enter(HulkAct.Windup, wind * 0.7f);
                    }
                    else Enter(HulkAct.Return, back);
                }
                else { Move = HulkMove.None; Enter(HulkAct.Idle, 0f); think = 0f; }
            }
        }

        /// <summary>
        /// The first call after a reset sweeps a zero-length path from the current wrist, which
        /// acts as a plain overlap test.
        /// </summary>
        void Fist(bool left, float radius, Action<GUnit> onHit)
        {
            Vector3 wrist = Body.Fist(left);
            if (left) { if (!validL) { prevL = wrist; validL = true; } Sweep(prevL, wrist, radius, onHit); prevL = wrist; }
            else { if (!validR) { prevR = wrist; validR = true; } Sweep(prevR, wrist, radius, onHit); prevR = wrist; }
        }

        /// <summary>
        /// Shared by every instance. Each query looks at no more than 48 colliders.
        /// </summary>
        static readonly RaycastHit[] sweep = new RaycastHit[48];
        static readonly Collider[] overlap = new Collider[48];
        void Sweep(Vector3 from, Vector3 to, float radius, Action<GUnit> onHit)
        {
            // A swept sphere from the old knuckle to the new one cannot skip a body between frames; the overlap
            // catches a fist already pressed against someone.
            Vector3 d = to - from;
            float len = d.magnitude;
            // A zero-length move still needs a valid direction for the cast, so forward is used.
            Vector3 f = len > 1e-4f ? d / len : Vector3.forward;
            // The cast uses every layer and ignores triggers, starting at the old position and
            // ending at the new one.
            int n = Physics.SphereCastNonAlloc(from, radius, f, sweep, len, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++) Consider(sweep[i].collider, onHit);
            int m = Physics.OverlapSphereNonAlloc(to, radius, overlap, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < m; i++) Consider(overlap[i], onHit);
        }

        void Consider(Collider c, Action<GUnit> onHit)
        {
            // Each of the following gates stops the hit: his own colliders, non-units, himself,
            // his team, the dead, and the unit he is holding.
            if (c == null || Body.IsOwn(c)) return;
            GUnit u = GoblinWorld.Get(c);
            if (u == null || u.Unit == Self.Unit || u.Team == Self.Team || !u.Alive || u == held) return;
            // HashSet.Add returns false for an id already in the set, so a second contact in the
            // same action is ignored.
            if (!struck.Add(u.Id)) return;
            onHit(u);
        }

        /// <summary>
        /// Units over 1600 mass or 2.2 scale count as heavy and take only 12% of knockback.
        /// </summary>
        static bool Heavy(GUnit u) { return u != null && (u.Mass > 1600f || u.Scale > 2.2f); }
        /// <summary>
        /// Knockback scales with 700 / mass, with mass floored at 60 and the result clamped to
        /// 0.25–1.2. Mass 1000 gives 0.7, mass 350 gives 2, clamped to 1.2, and mass 3000 is heavy,
        /// giving 0.12.
        /// </summary>
        static float MassFactor(GUnit u) { return Heavy(u) ? 0.12f : Mathf.Clamp(700f / Mathf.Max(60f, u.Mass), 0.25f, 1.2f); }

        void Hit(GUnit t, float damage, Vector3 dir, float knock, float up)
        {
            if (t == null || !t.Alive) return;
            // The push direction is flattened. Vertical push comes only from up, so a negative up
            // value drives the target down.
            dir = Flat(dir).normalized;
            t.Damage(damage, dir, Self);
            t.Push((dir * knock + Vector3.up * up) * MassFactor(t), 24f);
            Hits++;
            HulkFx.Impact(t.Chest, 0.35f * S, dir);
        }

        // Every enemy within radius and in clear line takes damage and knock that fall off with distance.
        void Wave(Vector3 at, float radius, float damage, float knock, float up)
        {
            // Units already in struck, and the held unit, are left out, so a wave never hits the
            // same unit twice in one action.
            Waves++;
            GoblinVfx.Spawn(GoblinFx.Smoke, at, radius * 0.25f, 1.1f, null, false);
            HulkFx.Debris(at, radius * 0.25f, 6, new Color(0.42f, 0.36f, 0.28f));
            // ToArray takes a snapshot, so hits that move units cannot disturb the enumeration.
            foreach (GUnit u in GoblinWorld.Enemies(Self.Team, at, radius).ToArray())
            {
                if (struck.Contains(u.Id) || u == held) continue;
                RaycastHit hit;
                // The line of sight starts 0.3 m above the impact point so that the floor itself
                // does not block it.
                if (GoblinWorld.Blocked(at + Vector3.up * 0.3f, u.Chest, out hit)) continue;
                struck.Add(u.Id);
                // Falloff is 1 at the centre and 0.38 at the edge, applied to damage, knock and
                // lift alike. Halfway out it gives 0.69.
                float falloff = 1f - Mathf.Clamp01(Vector3.Distance(Flat(u.Position), Flat(at)) / radius) * 0.62f;
                Hit(u, damage * falloff, u.Position - at, knock * falloff, up * falloff);
            }
        }

        // ----------------------------------------------------------- collision

        internal void Contact(Collider c, float speed)
        {
        }

        // ----------------------------------------------------------- jump

        // Lands beside the target; the arc there is sampled and any obstruction on it cancels the jump.
        bool JumpClear(GUnit t)
        {
            // The landing spot is 1.5 S in front of the target, on his side of it, dropped onto
            // the ground.
            Vector3 land = Body.GroundAt(t.Position + Flat(Body.Position - t.Position).normalized * 1.5f * S);
            if (!Body.Grounded) return false;
            // Landings more than 6 m above or below his feet are refused.
            if (Mathf.Abs(land.y - Body.Position.y) > 6f) return false;
            Vector3 start = Body.Position + Vector3.up * 1.2f * S;
            float flight = FlightTime(Flat(land - start).magnitude);
            // Launch velocity from start to end in flight time t: displacement over t minus
            // gravity times t/2, so start + v·t + g·t²/2 reaches the end point. The arc runs from
            // chest height (1.2 S) to the same height above the landing spot.
            Vector3 v = (land + Vector3.up * 1.2f * S - start) / flight - Physics.gravity * (flight * 0.5f);
            Vector3 prev = start;
            // Ten straight segments along the arc are checked, and any block on one not caused by
            // his own colliders cancels the jump. Only a clear path stores jumpAim.
            for (int i = 1; i <= 10; i++)
            {
                float tt = flight * i / 10f;
                Vector3 p = start + v * tt + Physics.gravity * (tt * tt * 0.5f);
                RaycastHit hit;
                if (GoblinWorld.Blocked(prev, p, out hit) && !Body.IsOwn(hit.collider)) return false;
                prev = p;
            }
            jumpAim = land;
            return true;
        }

        /// <summary>
        /// Flight time grows with the square root of distance over 9, clamped to 1–2.1 s. 18 m
        /// gives 1.41 s, 4 m is raised to 1 s, and 50 m is capped at 2.1 s.
        /// </summary>
        static float FlightTime(float d) { return Mathf.Clamp(Mathf.Sqrt(Mathf.Max(0f, d) / 9f), 1f, 2.1f); }

        void StartJump(GUnit t)
        {
            Clear();
            // Same rage scaling as Cool, applied to JumpCooldown, which has no entry in the
            // cooldown table.
            Move = HulkMove.Jump; ready[HulkMove.Jump] = Time.time + HulkFormRules.JumpCooldown / (1f + HulkFormRules.RageCooldown * Rage);
            Jumps++;
            // Crouch wind-up of 0.42 s at zero rage, while JumpWindup turns him toward jumpAim.
            Enter(HulkAct.JumpWindup, 0.42f / Speedup);
        }

        void JumpWindup(float dt)
        {
            float u = U;
            Steer(Flat(jumpAim - Body.Position), 0f, 14f, dt);
            Body.Crouch = 0.36f * S * Ease(u); Body.Lean = 20f * Ease(u);
            SetHand(true, P(-0.75f, 0.7f, -0.45f), 0.7f * Ease(u));
            SetHand(false, P(0.75f, 0.7f, -0.45f), 0.7f * Ease(u));
            if (u < 1f) return;
            Rigidbody pel = Body.Pelvis;
            if (!pel) { Finish(0.3f); return; }
            Vector3 from = pel.position;
            // Aims the pelvis at jumpAim raised by the pelvis's current offset from Body.Position,
            // so the pelvis comes down at its standing height.
            Vector3 apex = jumpAim + (pel.position - Body.Position);
            float flight = FlightTime(Flat(apex - from).magnitude);
            Vector3 v = (apex - from) / flight - Physics.gravity * (flight * 0.5f);
            // Launch speed is capped at 27, so long or high jumps may fall short of the aim.
            v = Vector3.ClampMagnitude(v, 27f);
            jumpFrom = Body.Position; jumpPeakY = from.y;
            Body.Crouch = 0f;
            Body.Leap(v);
            GoblinVfx.Spawn(GoblinFx.Smoke, Body.Position, 0.9f, 0.9f, null, false);
            HulkFx.Debris(Body.Position, 0.8f, 4, new Color(0.42f, 0.36f, 0.28f));
            // 4 s is an upper bound on flight. Jumping ends the act on touchdown or when U reaches
            // 1.
            Enter(HulkAct.Jumping, 4f);
        }

        void Jumping(float dt)
        {
            Rigidbody pel = Body.Pelvis;
            if (pel) jumpPeakY = Mathf.Max(jumpPeakY, pel.position.y);
            Body.Lean = -6f; Body.HeadPitch = -10f;
            SetHand(true, P(-0.8f, 2.2f, 0.2f), 0.8f);
            SetHand(false, P(0.8f, 2.2f, 0.2f), 0.8f);
            // Touchdown only counts after 0.25 s, so ground contact on the takeoff steps does not
            // end the jump.
            bool landed = Body.InAir ? false : (Elapsed > 0.25f);
            if ((landed || U >= 1f))
            {
                Landings++;
                Vector3 l = Body.Position;
                // Fall height is measured from the highest pelvis point down to 1.2 S above his
                // landing position. k is 0.75 for no drop and rises 0.09 per metre, capped at 1.6:
                // a 5 m drop gives 1.2.
                float drop = Mathf.Max(0f, jumpPeakY - (l.y + 1.2f * S));
                float k = Mathf.Clamp(0.75f + drop * 0.09f, 0.75f, 1.6f);
                // The landing wave's radius grows with the square root of k, while damage, knock
                // and lift grow linearly with it. Damage also carries the rage multiplier.
                Wave(l, HulkFormRules.LandRadius * Mathf.Sqrt(k), HulkFormRules.LandDamage * k * (1f + HulkFormRules.RageDamage * Rage), 8f * k, 3f * k);
                HulkFx.Impact(l, HulkFormRules.LandRadius * 0.4f, Body.Forward);
                Enter(HulkAct.Return, 0.5f); Move = HulkMove.None;
            }
        }

        // ----------------------------------------------------------- grab

        bool CanGrab(GUnit t)
        {
            // Needs a live unit with a Main body, because Catch hangs the joint on it.
            if (t == null || !t.Alive || !t.Main) return false;
            // Units whose HulkRework is Active cannot be grabbed.
            if (t.Unit.GetComponent<HulkRework>() && OfHulk(t)) return false;
            // Only a body he can lift: clearly shorter than him and not much heavier.
            bool carry = t.Scale * 1.7f <= Body.Height * 0.62f && t.Mass <= Body.TotalMass * 1.25f;
            if (!carry) { GrabRefused++; return false; }
            return true;
        }

        static bool OfHulk(GUnit t)
        {
            HulkRework r = t.Unit.GetComponent<HulkRework>();
            return r && r.Active;
        }

        void StartGrab(GUnit t)
        {
            Clear();
            // The plan is fixed at the start of the grab: "loki" when IsLoki accepts the unit,
            // "club" when at least 3 enemies stand within 5 m of it, otherwise a coin flip between
            // slam and throw.
            Move = HulkMove.Grab; Cool(HulkMove.Grab, cooldown[HulkMove.Grab]);
            Target = t;
            Enter(HulkAct.Grab, 0.55f / Speedup);
            grabPlan = IsLoki(t) ? "loki" : (GoblinWorld.Enemies(Self.Team, t.Position, 5f).Count() >= 3 ? "club" : (UnityEngine.Random.value < 0.5f ? "slam" : "throw"));
        }

        void GrabReach(float dt)
        {
            // The reach is dropped if the target dies or stops qualifying, and CanGrab runs again
            // on every step.
            if (Target == null || !Target.Alive || !CanGrab(Target)) { Finish(0.25f); return; }
            Steer(Flat(Target.Position - Body.Position), 0f, 14f, dt);
            float u = U;
            Vector3 grip = Target.Chest;
            // He crouches only for low targets: the factor is 0 once AimY reaches 1.3.
            Body.Crouch = 0.2f * S * Ease(u) * Mathf.Clamp01(1.3f - AimY);
            Body.Lean = 18f * Ease(u);
            SetHand(false, grip, Ease(u * 1.4f));
            SetHand(true, grip - Body.Right * 0.4f * S, 0.6f * Ease(u));
            // The catch triggers when the right fist comes within 0.55 S plus 0.4 of the target's
            // scale of its chest. Otherwise the reach ends when its window runs out.
            if ((Body.Fist(false) - grip).magnitude < 0.55f * S + 0.4f * Target.Scale) Catch(Target);
            else if (u >= 1f) Finish(0.25f);
        }

        void Catch(GUnit t)
        {
            // The joint attaches to the right forearm's rigidbody. Without it the grab ends at
            // once.
            Rigidbody fist = Body.PartBody("ForeRight");
            if (!fist) { Finish(0.2f); return; }
            held = t; Grabs++; grabStart = Time.time; slams = 0;
            // The joint sits on the target's main body and ties it to the forearm at the fist's
            // position in forearm space, with 0.22 S of free travel. Release destroys it.
            grip = t.Main.gameObject.AddComponent<ConfigurableJoint>();
            grip.connectedBody = fist;
            grip.autoConfigureConnectedAnchor = false;
            grip.anchor = Vector3.zero;
            grip.connectedAnchor = fist.transform.InverseTransformPoint(Body.Fist(false));
            grip.xMotion = grip.yMotion = grip.zMotion = ConfigurableJointMotion.Limited;
            grip.linearLimit = new SoftJointLimit { limit = 0.22f * S };
            grip.breakForce = 900000f;
            grip.enablePreprocessing = false;
            // Only the held unit is marked as struck, so bystanders can still be hit by the slams,
            // clubbing and throw.
            struck.Clear(); struck.Add(t.Id);
            // The hold lasts 3.2 s, which is the deadline for the slam plans and a reference for
            // the final timeout.
            Enter(HulkAct.Hold, 3.2f);
            GoblinPlugin.Log("Hulk grabbed " + t.Unit.name + " (" + grabPlan + ")");
        }

        void HoldStep(float dt)
        {
            // Losing the unit, its object, its life or the joint ends the hold with the held
            // unit's speed capped.
            if (held == null || !held.Unit || !held.Alive || !grip) { Release(false); Finish(0.3f); return; }
            float t = Elapsed;
            float damageK = 1f + HulkFormRules.RageDamage * Rage;
            if (grabPlan == "loki" || grabPlan == "slam")
            {
                int need = grabPlan == "loki" ? 4 : 2;
                // One slam cycle lasts 0.62 s at zero rage. In the first half the fist rises
                // overhead, and in the second it drives down to the side given by the slam count.
                float cycle = 0.62f / Speedup;
                float ph = Mathf.Repeat(t, cycle) / cycle;
                int side = slams % 2 == 0 ? 1 : -1;
                Vector3 up = P(side * 0.2f, 2.9f, 0.1f);
                Vector3 down = P(side * 1.15f, 0.05f, 0.85f);
                Vector3 fist = ph < 0.5f ? Vector3.Lerp(P(0f, 1.6f, 0.6f), up, Ease(ph * 2f))
                    : Vector3.Lerp(up, down, Ease((ph - 0.5f) * 2f));
                SetHand(false, fist, 1f); SetHand(true, P(-0.4f, 1.4f, 0.5f), 0.6f);
                Body.Lean = ph < 0.5f ? -10f : 30f; Body.Twist = side * 25f * (ph < 0.5f ? 0f : 1f);
                Body.Crouch = ph < 0.5f ? 0f : 0.22f * S;
                Vector3 floor = Body.GroundAt(held.Position);
                // A slam counts when the downswing is past 60%, the held unit is within 0.6 of its
                // scale above the floor, and at least 0.6 of a cycle has passed since the last
                // one, which allows one slam per cycle.
                if (ph > 0.6f && Body.Grounded && (held.Position.y - floor.y) < 0.6f * held.Scale && Time.time - lastSlam > cycle * 0.6f)
                {
                    lastSlam = Time.time; slams++;
                    held.Damage(HulkFormRules.SlamDamage * damageK, Vector3.down, Self);
                    HulkFx.Impact(floor, 1.4f, Body.Forward);
                    GoblinVfx.Spawn(GoblinFx.Smoke, floor, 0.6f, 0.7f, null, false);
                    if (grabPlan == "loki") LokiSlams++;
                    foreach (GUnit u in GoblinWorld.Enemies(Self.Team, floor, 2.2f).ToArray())
                    {
                        if (u == held || struck.Contains(u.Id)) continue;
                        struck.Add(u.Id);
                        Hit(u, HulkFormRules.SlamDamage * 0.5f * damageK, u.Position - floor, 5f, 2f);
                    }
                }
                // After 4 slams for the "loki" plan or 2 otherwise, or at the end of the act, the
                // unit is thrown with downward aim allowed.
                if (slams >= need || t >= actLength) { ThrowHeld(true); return; }
            }
            else if (grabPlan == "club")
            {
                // Club: the held unit is swung on a 1.4 S arc from -80° to 200° over 1.1 s.
                // Enemies near it take 60% of hook damage once each, and it is thrown at 1.15 s.
                float arc = Mathf.Lerp(-80f, 200f, Ease(t / 1.1f)) * Mathf.Deg2Rad;
                Vector3 fist = P(Mathf.Cos(arc) * 1.4f, 1.2f, Mathf.Sin(arc) * 1.4f + 0.2f);
                SetHand(false, fist, 1f);
                Body.Twist = Mathf.Lerp(-40f, 45f, Ease(t / 1.1f));
                foreach (GUnit u in GoblinWorld.Enemies(Self.Team, held.Position, 1.5f * Mathf.Max(1f, held.Scale)).ToArray())
                {
                    if (u == held || struck.Contains(u.Id)) continue;
                    struck.Add(u.Id);
                    Hit(u, HulkFormRules.HookDamage * 0.6f * damageK, u.Position - Body.Position, 8f, 2.5f);
                }
                if (t >= 1.15f) { Clubs++; ThrowHeld(false); return; }
            }
            else
            {
                // Throw: the fist winds back and up over 0.5 s, then swings forward over 0.22 s,
                // releasing at 0.72 s.
                Vector3 high = t < 0.5f ? Vector3.Lerp(P(0.3f, 1.5f, 0.7f), P(0.6f, 2.6f, -0.5f), Ease(t / 0.5f)) : Vector3.Lerp(P(0.6f, 2.6f, -0.5f), P(0.2f, 2.2f, 1.2f), Ease((t - 0.5f) / 0.22f));
                SetHand(false, high, 1f);
                Body.Twist = t < 0.5f ? -30f * Ease(t / 0.5f) : Mathf.Lerp(-30f, 30f, (t - 0.5f) / 0.22f);
                if (t >= 0.72f) { ThrowHeld(false); return; }
            }
            // Past the act length plus 0.5 s the unit is dropped, not thrown.
            if (t >= actLength + 0.5f) { Release(false); Finish(0.3f); }
        }

        void ThrowHeld(bool down)
        {
            GUnit t = held;
            // The joint is removed while the held unit keeps its velocity, and that velocity is
            // overwritten below.
            Release(true);
            if (t == null || !t.Alive) { Finish(0.35f); return; }
            Throws++;
            // It aims at the enemy nearest to the thrown unit within 25 m of him, skipping the
            // thrown unit and decoys. With none it throws 10 m straight ahead.
            GUnit target = GoblinWorld.Enemies(Self.Team, Body.Position, 25f).Where(u => u != t && !MysterioDecoy.IsDecoy(u))
                .OrderBy(u => (u.Position - t.Position).sqrMagnitude).FirstOrDefault();
            Vector3 d = target != null ? (target.Position - t.Position) : Body.Forward * 10f;
            Vector3 flat = Flat(d);
            // The throw speed grows 2% per metre of distance from 80% of ThrowSpeed and is clamped
            // to 10–32.
            float speed = Mathf.Clamp(HulkFormRules.ThrowSpeed * (0.8f + flat.magnitude * 0.02f), 10f, 32f);
            float fly = Mathf.Max(0.25f, flat.magnitude / speed);
            Vector3 dirv = flat.normalized * speed;
            // Vertical speed is the ballistic value for the flight time. Under a gravity of -9.81
            // on the same level, with 1 s of flight, it gives 4.9. It is clamped to 1–9, or to
            // -4–9 after slams.
            dirv.y = Mathf.Clamp(d.y / fly - Physics.gravity.y * fly * 0.5f, down ? -4f : 1f, 9f);
            foreach (Rigidbody b in t.Bodies)
                if (b && !b.isKinematic) b.velocity = Vector3.ClampMagnitude(dirv, 34f);
            HulkThrown.Mark(t, Self, 1.6f, HulkFormRules.HookDamage * 0.6f);
            Finish(0.4f);
        }

        void Release(bool keepVelocity)
        {
            // The joint is cut before the component is destroyed.
            if (grip) { grip.connectedBody = null; Destroy(grip); }
            grip = null;
            // Without keepVelocity, each body part's speed is capped at 8 so a dropped unit does
            // not fly away.
            if (held != null && !keepVelocity && held.Unit)
                foreach (Rigidbody b in held.Bodies)
                    if (b && !b.isKinematic) b.velocity = Vector3.ClampMagnitude(b.velocity, 8f);
            held = null;
        }

        // ----------------------------------------------------------- fall

        bool Fallen()
        {
            Rigidbody pel = Body.Pelvis;
            // No fall is judged while airborne, so a jump is never read as a knockdown.
            if (!pel || Body.InAir) return false;
            // He counts as fallen when the pelvis tilts more than about 69° from vertical (dot
            // below 0.35) or slides horizontally faster than KnockdownImpulse.
            bool upright = Vector3.Dot(pel.transform.up, Vector3.up) >= 0.35f;
            return !upright || Flat(pel.velocity).magnitude > HulkFormRules.KnockdownImpulse;
        }

        /// <summary>
        /// 0.8 s on the ground, followed by a 1.1 s get-up.
        /// </summary>
        void Knockdown() { Release(false); Clear(); Knockdowns++; Enter(HulkAct.Knocked, 0.8f); }

        void KnockedStep(float dt)
        {
            // Support drains to zero and tone drops, so the body goes limp with hands released.
            Body.Support = Mathf.MoveTowards(Body.Support, 0f, dt * 6f);
            Body.Tone = 0.35f; Body.Speed = 0f; Body.LeftWeight = Body.RightWeight = 0f;
            if (U >= 1f) { GetUps++; Enter(HulkAct.GettingUp, 1.1f); }
        }

        void GetUpStep(float dt)
        {
            float u = U;
            // Support eases back in and tone climbs linearly, while crouch and lean unwind. Full
            // support and tone are set when it ends.
            Body.Support = Ease(u); Body.Tone = Mathf.Lerp(0.4f, 1f, u);
            Body.Crouch = 0.3f * S * (1f - u); Body.Lean = 25f * (1f - u);
            Body.Speed = 0f;
            if (u >= 1f) { Body.Support = 1f; Body.Tone = 1f; Enter(HulkAct.Idle, 0f); }
        }

        // ----------------------------------------------------------- calm

        Vector3 calmPalm; bool calmActive;
        /// <summary>
        /// Runs each step of calm: he slows to a stop, faces the unit taken from the calm
        /// component, and reaches the right hand toward a spot above its chest on his side.
        /// </summary>
        void CalmStep(Component calm, float dt)
        {
            Relax(dt); Body.Speed = Mathf.MoveTowards(Body.Speed, 0f, 8f * dt);
            Component w = R.Get(calm, "widow") as Component;
            GUnit wu = w ? GoblinWorld.Get(w) : null;
            // Without a resolvable unit he only relaxes and stands.
            if (wu == null) return;
            Steer(Flat(wu.Position - Body.Position), 0f, 10f, dt);
            Vector3 palm = wu.Chest + Vector3.up * 0.3f * wu.Scale + Flat(Body.Position - wu.Position).normalized * 0.32f * wu.Scale;
            SetHand(false, palm, 0.9f);
            Body.Crouch = 0.2f * S; Body.Lean = 12f; Body.HeadPitch = 10f;
            // The fist position reported this step is saved for LateUpdate, and calmActive lets
            // the next LateUpdate run.
            calmPalm = Body.Fist(false); calmActive = true;
        }

        // While calm, after the motor has solved the pose, the right hand is moved from where the motor put it
        // onto the palm spot. No-op outside CALM.
        void LateUpdate()
        {
            // The flag is cleared on use, so the correction applies only after a step that ran
            // CalmStep.
            if (!calmActive) return;
            calmActive = false;
            object m = Rework != null ? Rework.Motor : null;
            Rigidbody rh = R.Get(m, "Right") as Rigidbody;
            if (!rh) return;
            // The rigidbody's position is the fallback when Point fails or returns something other
            // than a Vector3. Any exception from the call is swallowed.
            Vector3 solved = rh.position;
            try
            {
                object p = R.Call(m, "Point", new object[] { rh });
                if (p is Vector3) solved = (Vector3)p;
            }
            catch { }
            // Shifts the hand's transform by the gap between the solved point and the saved fist
            // position, leaving the rigidbody's velocity untouched.
            rh.transform.position += calmPalm - solved;
        }

        internal string Describe()
        {
            // Debug line such as "act=Idle move=None rage=0.00 target=-".
            return "act=" + Act + " move=" + Move + " rage=" + Rage.ToString("0.00") + " target=" + (Target != null ? Target.Unit.name : "-");
        }

        void OnDestroy()
        {
            // Removes the grip joint if he is destroyed mid-hold and caps the held unit's speed.
            Release(false);
        }
    }
}
