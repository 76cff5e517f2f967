/*
 * Drives one Rhino unit each physics step as a timed state machine. FixedUpdate applies bracing,
 * checks death and battle state, and watches health for rage and stagger. It then dispatches on
 * State to a per-state method and finally calls Integrate to move the body. Enter records each
 * state's start time and length, and U turns that into 0..1 progress, so state methods pose from U
 * and switch when it reaches 1. Think picks a target with Choose and lets Decide start a stomp,
 * bash, leap, charge or melee move, which runs through windup and strike or travel to Recovery and
 * back to Idle. Hits flow through Sweep, Consider and Hit, with the struck set allowing one hit
 * per unit per attack; All and the static counters are shared by every instance.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MarvelPrototype.GreenGoblin
{
    /// The Rhino: a charging brute. The charge accelerates, hits everything in its path and stops dead
    /// against heavy units and walls. Leap-and-slam catches a flier in the air and brings it down with him;
    /// up close he fights with hook, smash, uppercut, stomp and bash.
    [DefaultExecutionOrder(915)]
    public sealed class RhinoController : MonoBehaviour
    {
        /// <summary>
        /// Self is the unit this controller plays and Body is the character it poses and moves.
        /// Neither is set until Initialize runs.
        /// </summary>
        internal GUnit Self;
        internal MeshyBody Body;
        /// <summary>
        /// Target is reselected by Choose and may be null or dead between thinks, so every state
        /// checks it before use.
        /// </summary>
        internal GUnit Target;

        /// <summary>
        /// State selects the method FixedUpdate runs. Only Enter, Die and the out-of-battle branch
        /// assign it.
        /// </summary>
        internal RhinoState State;
        /// <summary>
        /// Move names the attack in progress. Melee's switch reads it to pick the pose and hit for
        /// both windup and strike.
        /// </summary>
        internal RhinoMove Move;
        /// <summary>
        /// For each move, the Time.time from which it may be used again. Initialize seeds a zero
        /// for every key in cooldown, and Start pushes the value forward.
        /// </summary>
        readonly Dictionary<RhinoMove, float> ready = new Dictionary<RhinoMove, float>();
        /// <summary>
        /// Enter alone sets stateStart and stateLength. think counts down to the next decision, and
        /// lastHp and hurtWindow track recent damage for the stagger. staggerReady, chargeReady and
        /// leapReady are Time.time gates, lungeSpeed is added to Body.Speed in Integrate, and S is
        /// the body scale multiplied into body-relative distances.
        /// </summary>
        float stateStart, stateLength, think, lastHp, maxHp, hurtWindow, hurtStart, staggerReady, chargeReady, leapReady, lungeSpeed, S;
        /// <summary>
        /// fired limits a strike's one-off shockwave to one firing per strike. hookLeft alternates
        /// the hook side, and wallStun selects the wall-impact pose in Staggered.
        /// </summary>
        bool started, fired, hookLeft, wallStun;
        /// <summary>
        /// Rage latches on once health falls under the rage threshold and nothing here clears it.
        /// Through Speedup it shortens thinks, windups and cooldowns, and it multiplies damage in
        /// Hit.
        /// </summary>
        internal bool Rage;
        /// <summary>
        /// Only WallImpact sets Vulnerable, and it is cleared when that stagger runs out.
        /// </summary>
        internal bool Vulnerable;

        // Charge and strike state: the points the strike volumes swept from last frame.
        Vector3 chargeFrom, prevStrike, prevStrike2, prevL, prevR;
        /// <summary>
        /// While false, the next sweep starts from the current point rather than one left over from
        /// an earlier move. shouldersValid does the same for the pair of shoulder sweeps.
        /// </summary>
        bool strikeValid, shouldersValid;
        /// <summary>
        /// Counts hits in the current charge only; it is reset when the charge begins, unlike the
        /// static ChargeHits total.
        /// </summary>
        float chargeHits;
        // One contact per target per attack, by unit id.
        readonly HashSet<int> struck = new HashSet<int>();

        // Grasp-and-slam.
        ConfigurableJoint carry;
        /// <summary>
        /// carried is the unit held by the carry joint during a leap.
        /// </summary>
        GUnit carried;
        /// <summary>
        /// caught marks a successful grab, and landedOnce keeps Land to a single run per leap.
        /// </summary>
        bool caught, landedOnce;

        // Geometry queries, allocated once.
        static readonly RaycastHit[] sweep = new RaycastHit[48];
        static readonly Collider[] overlap = new Collider[48];

        // Rigidbodies of a heavy unit he stopped against, held near their velocity at impact for a moment.
        sealed class Braced { internal Rigidbody Body; internal Vector3 V; internal float Until; }
        /// <summary>
        /// Entries live 0.35 s and are pruned in LateFixed once expired or destroyed.
        /// </summary>
        readonly List<Braced> braced = new List<Braced>();

        /// <summary>
        /// Every initialized controller: added in Initialize, removed in OnDestroy.
        /// </summary>
        internal static readonly List<RhinoController> All = new List<RhinoController>();

        // Counters for the combat report, summed over every Rhino.
        internal static int Leaps, AirGrabs, LeapSlams, Charges, ChargeHits, HeavyStops, WallImpacts, ChargeMisses,
            Hooks, Smashes, Uppercuts, Stomps, Bashes, MeleeHits, Rages, Staggers, Deaths;
        /// <summary>
        /// Highest Body.Speed reached during any charge by any Rhino.
        /// </summary>
        internal static float TopChargeSpeed;

        /// <summary>
        /// Must run before FixedUpdate does anything, because FixedUpdate returns while Body or
        /// Self is null. It routes body collisions into Contact and opens every move's cooldown.
        /// </summary>
        internal void Initialize(GUnit u, MeshyBody body)
        {
            Self = u; Body = body; S = body.S;
            All.Add(this);
            body.OnContact = Contact;
            // cooldown is filled in the static constructor, so its keys exist before any instance
            // runs this.
            foreach (RhinoMove m in cooldown.Keys) ready[m] = 0f;
            // Health baselines for Watch; they are taken again on the first battle step.
            maxHp = u.MaxHealth; lastHp = u.Health;
        }

        /// Melee reach of the arms.
        float Reach => 1.85f * S;
        /// <summary>
        /// Converts a point in the body's local frame (right, up, forward) to world space, scaled
        /// by S. For example, P(0.55, 1, -0.3) with S = 2 lies 1.1 right, 2 up and 0.6 behind
        /// Body.Position.
        /// </summary>
        Vector3 P(float x, float y, float z) => Body.Position + (Body.Right * x + Vector3.up * y + Body.Forward * z) * S;
        /// <summary>
        /// Smoothstep: u is clamped to 0..1 and mapped to 3u² − 2u³, flat at both ends. Callers
        /// often pass u times a factor so a pose completes early; at u = 0.5, Ease(0.5 * 1.6) =
        /// Ease(0.8) = 0.896.
        /// </summary>
        static float Ease(float u)
        {
            u = Mathf.Clamp01(u);
            return u * u * (3f - 2f * u);
        }

        // ---- Entry point -------------------------------- */

        void FixedUpdate()
        {
            // Dead is final: once Die sets it, this method does nothing further.
            if (Body == null || Self == null || !Self.Unit || State == RhinoState.Dead) return;
            // Bracing runs first so braced bodies are corrected even on steps that return early
            // below.
            LateFixed();
            // Die runs only once, since the Dead check above stops later steps.
            if (!Self.Alive) { Die(); return; }
            if (!GoblinWorld.InBattle)
            {
                // Outside battle the state is parked and started cleared, so the next battle
                // re-primes the timers.
                State = RhinoState.Placement; started = false;
                return;
            }
            float dt = Time.fixedDeltaTime;
            if (!started)
            {
                // First battle step: Idle, a fresh health baseline, an immediate think, and the
                // first charge held off for 1.2 s.
                started = true; Enter(RhinoState.Idle, 0f); lastHp = Self.Health;
                maxHp = Self.MaxHealth; think = 0f;
                // chargeReady is measured against Time.time, like every other gate here.
                chargeReady = Time.time + 1.2f;
            }
            Watch();
            // When knocked into the air outside a leap, the strike and any carry are cancelled and
            // he only coasts to a stop. The state method is skipped, but the state's clock keeps
            // running.
            if (Body.Airborne && State != RhinoState.Leaping) { Clear(); Body.Speed = Mathf.MoveTowards(Body.Speed, 0f, 4f * dt); Integrate(dt); return; }

            switch (State)
            {
                case RhinoState.Idle:
                case RhinoState.Approach: Think(dt); break;
                case RhinoState.ChargeWindup: ChargeWindup(dt); break;
                case RhinoState.Charging: Charging(dt); break;
                case RhinoState.Braking: Braking(dt); break;
                case RhinoState.MeleeWindup:
                case RhinoState.MeleeStrike: Melee(dt); break;
                case RhinoState.Recovery: Recovery(dt); break;
                case RhinoState.Staggered: Staggered(dt); break;
                case RhinoState.LeapWindup: LeapWindup(dt); break;
                case RhinoState.Leaping: Leaping(dt); break;
            }
            // Runs after the state method, so the heading and speed set this step move him this
            // step.
            Integrate(dt);
        }

        /// Hurt flinch and the low-health rage.
        void Watch()
        {
            // hurtWindow sums the damage taken in a 0.5 s window that opens at the first loss
            // after a quiet gap. For example, with maxHp 1000, losses of 70 and 60 inside one
            // window total 130, which exceeds 120 and staggers him.
            float hp = Self.Health;
            if (hp < lastHp)
            {
                // A loss more than 0.5 s after the window opened restarts it at zero before
                // adding.
                if (Time.time - hurtStart > 0.5f) { hurtStart = Time.time; hurtWindow = 0f; }
                hurtWindow += lastHp - hp;
            }
            lastHp = hp;
            // A RageBelow of zero or less disables rage altogether.
            if (!Rage && RhinoRules.RageBelow > 0f && hp < maxHp * RhinoRules.RageBelow)
            {
                Rage = true; Rages++;
                GoblinPlugin.Log($"Rhino rage: unit={Self.Id} hp={hp:0}");
                GoblinVfx.Spawn(GoblinFx.Smoke, Body.Chest, 0.6f * S, 1.2f);
            }
            // A charge and an ongoing stagger both ignore the flinch, and staggerReady keeps
            // staggers at least 2.5 s apart.
            if (hurtWindow > maxHp * 0.12f && Time.time > staggerReady && State != RhinoState.Charging && State != RhinoState.Staggered)
            {
                hurtWindow = 0f; staggerReady = Time.time + 2.5f; Staggers++;
                // Clear cancels the strike and drops any carried unit. wallStun is cleared so the
                // plain flinch pose is used.
                Clear(); wallStun = false; Enter(RhinoState.Staggered, 0.55f);
            }
        }

        /// Eases posture back to rest between actions, so a move never ends mid-pose.
        void Relax(float dt)
        {
            // k is the share of the remaining gap closed this step, 0.1 at dt 0.02, so angles
            // settle exponentially while weights fall at fixed linear rates.
            float k = Mathf.Clamp01(dt * 5f);
            Body.Lean = Mathf.Lerp(Body.Lean, 0f, k);
            Body.Twist = Mathf.Lerp(Body.Twist, 0f, k);
            Body.HeadPitch = Mathf.Lerp(Body.HeadPitch, 0f, k);
            Body.Crouch = Mathf.Lerp(Body.Crouch, 0f, k);
            Body.Sway = 0f;
            Body.LeftWeight = Mathf.MoveTowards(Body.LeftWeight, 0f, dt * 3f);
            Body.RightWeight = Mathf.MoveTowards(Body.RightWeight, 0f, dt * 3f);
            Body.FootWeight = Mathf.MoveTowards(Body.FootWeight, 0f, dt * 4f);
            Body.RunBias = Mathf.MoveTowards(Body.RunBias, 0f, dt * 2f);
        }

        // ---- Targeting & decisions ----------------------

        void Think(float dt)
        {
            // Serves both Idle and Approach.
            Relax(dt);
            think -= dt;
            if (think <= 0f || Target == null || !Target.Alive)
            {
                // Rethinks every 0.25 s, or 0.15 s in rage, further divided by Speedup. A missing
                // or dead target forces a rethink at once.
                think = (Rage ? 0.15f : 0.25f) / Speedup;
                Target = Choose();
                // When Decide starts a move it has already entered that move's state, so returning
                // keeps Approach from overwriting it.
                if (Target == null) Enter(RhinoState.Idle, 0f);
                else if (Decide()) return;
            }
            // With no target he slows to a stop without turning.
            if (Target == null || !Target.Alive) { Steer(Body.Forward, 0f, 6f, RhinoRules.TurnRate, dt); return; }
            Vector3 to = Flat(Target.Position - Body.Position);
            float d = to.magnitude;
            Vector3 dir = to.normalized;
            // A wall between us: step around it instead of shoving into it.
            if (Body.Wall(dir, 2.4f * S, out RaycastHit hit) || (sideStep != 0 && Time.time < sideUntil))
            {
                // sideStep of 0 means no detour is under way. The side is chosen once here and
                // kept while the detour lasts.
                if (sideStep == 0)
                {
                    // Go round on the side he already faces.
                    Vector3 wn = hit.normal; wn.y = 0f;
                    // Cross(up, normal) is horizontal and runs along the wall face. Its sign picks
                    // the direction closer to his right.
                    Vector3 perp = Vector3.Cross(Vector3.up, wn);
                    Vector3 side = perp.normalized;
                    sideStep = Vector3.Dot(side, Body.Right) >= 0f ? 1 : -1;
                }
                // When this step's ray found nothing and only the detour timer keeps the branch
                // active, hit is empty and the reverse of the target direction stands in for the
                // wall normal.
                Vector3 wall = hit.collider ? hit.normal : -dir; wall.y = 0f;
                Vector3 around = Vector3.Cross(Vector3.up, wall.normalized) * sideStep;
                // If the chosen side is blocked too, the detour flips to the other side.
                if (Body.Wall(around, 2.4f * S, out _)) { sideStep = -sideStep; around = -around; }
                // A small pull toward the target keeps him edging past the wall instead of running
                // parallel to it indefinitely.
                Vector3 bend = around + dir * 0.15f;
                dir = bend.normalized;
                // The detour is extended 0.6 s from each step that still sees the wall, so it does
                // not end the moment the ray clears.
                if (hit.collider) sideUntil = Time.time + 0.6f;
            }
            else sideStep = 0;
            // Stands still inside 85 % of reach, runs beyond 8 units, and walks in between.
            float speed = d < Reach * 0.85f ? 0f : (d > 8f ? RhinoRules.RunSpeed : RhinoRules.WalkSpeed);
            // Under a flier that is close by, he holds position.
            if (Airborne(Target) && d < 2.5f * S) speed = 0f;
            // Entered with zero length every step, so Approach's progress is always 1.
            Enter(RhinoState.Approach, 0f);
            // TurnRate here is the speed-dependent property, so he turns more slowly at a run.
            Steer(dir, speed, 5.5f * Speedup, TurnRate, dt);
        }

        /// <summary>
        /// The detour side: +1, -1, or 0 when not detouring. sideUntil is the Time.time the current
        /// detour lasts until.
        /// </summary>
        int sideStep;
        float sideUntil;

        /// <summary>
        /// Returns the enemy within 90 with the lowest score, or null if there are none. The score
        /// is flat distance, plus 30 for fliers, times 0.75 for the current target. For example, a
        /// current target 20 away scores 15 and beats a new one 16 away.
        /// </summary>
        GUnit Choose()
        {
            GUnit best = null;
            float bestScore = float.MaxValue;
            foreach (GUnit u in GoblinWorld.Enemies(Self.Team, Body.Position, 90f))
            {
                float s = Vector3.Distance(Flat(u.Position), Flat(Body.Position));
                // Fliers rank behind anyone on the ground.
                if (Airborne(u)) s += 30f;
                // Prefer the current target, so he doesn't flip between near-equal choices.
                if ((object)u == Target) s *= 0.75f;
                if (s < bestScore) { bestScore = s; best = u; }
            }
            return best;
        }

        /// The priority list: crowd moves first, then the leap at a flier, the charge, and finally melee.
        bool Decide()
        {
            // near counts grounded enemies within 2.5 * S. The crowd moves need at least three.
            float d = Vector3.Distance(Flat(Target.Position), Flat(Body.Position));
            int near = GoblinWorld.Enemies(Self.Team, Body.Position, 2.5f * S).Count(u => !Airborne(u));

            // Stomp is tried first; while it cools down, Bash aimed at the densest spot is used
            // instead.
            if (near >= 3 && Ready(RhinoMove.Stomp)) { Start(RhinoMove.Stomp, Target); return true; }
            if (near >= 3 && Ready(RhinoMove.Bash)) { Start(RhinoMove.Bash, Densest()); return true; }

            // The leap needs a flying target within LeapRange, no higher than LeapHeight above its
            // ground, and the leap cooldown passed.
            if (Airborne(Target) && Time.time >= leapReady && d <= RhinoRules.LeapRange && TargetHeight(Target) <= RhinoRules.LeapHeight)
            {
                StartLeap(); return true;
            }

            // The charge needs a grounded target between ChargeMinRange and 90 % of
            // ChargeDistance, which keeps it inside the distance at which Charging ends. It also
            // needs its cooldown passed and PathClear.
            if (!Airborne(Target) && d >= RhinoRules.ChargeMinRange && d <= RhinoRules.ChargeDistance * 0.9f &&
                Time.time >= chargeReady && PathClear(Target))
            {
                StartCharge(); return true;
            }

            if (d <= Reach && !Airborne(Target))
            {
                // The first ready move in order is started. The second slot is Smash against heavy
                // targets and Uppercut otherwise, so a heavy target is never offered an uppercut
                // from here.
                RhinoMove[] pick = new[] { RhinoMove.Hook, Heavy(Target) ? RhinoMove.Smash : RhinoMove.Uppercut, RhinoMove.Smash, RhinoMove.Bash, RhinoMove.Hook };
                foreach (RhinoMove m in pick) if (Ready(m))
                {
                    Start(m, Target); return true;
                }
            }
            // With no move started, Think goes on approaching.
            return false;
        }

        /// <summary>
        /// A move is usable once the clock reaches its stored time. Only moves with a cooldown
        /// entry have keys in ready.
        /// </summary>
        bool Ready(RhinoMove m) => Time.time >= ready[m];

        /// The unit with the most others clustered around it, for the bash.
        GUnit Densest() => GoblinWorld.Enemies(Self.Team, Body.Position, 2.5f * S)
            .OrderByDescending(u => GoblinWorld.Enemies(Self.Team, u.Position, 1.6f).Count()).FirstOrDefault() ?? Target;

        /// Whether a charge from here to the target would survive: a clear line at chest height, and
        /// ground close to his own level at each stride along the way.
        bool PathClear(GUnit t)
        {
            // Checks a line at 1.1 * S above his feet, with the target point raised to the same
            // height.
            Vector3 chest = Body.Position + Vector3.up * 1.1f * S;
            Vector3 aim = t.Position; aim.y = chest.y;
            // A ray that only meets one of his own colliders does not count as blocked.
            if (GoblinWorld.Blocked(chest, aim, out RaycastHit h) && !Body.IsOwn(h.collider)) return false;
            Vector3 to = Flat(t.Position - Body.Position);
            Vector3 dir = to.normalized;
            float reach = to.magnitude;
            const float stride = 2.5f;
            // Samples start 2 units out and repeat every 2.5 while short of the target. A target 9
            // away is sampled at 2, 4.5 and 7.
            for (float f = 2f; f < reach; f += stride)
            {
                Vector3 p = Body.Position + dir * f;
                Vector3 g = Body.GroundAt(p);
                // A step of more than 1.5 * S up or down counts as a cliff.
                if (!Body.Grounded || Mathf.Abs(g.y - Body.Position.y) > 1.5f * S) return false;
            }
            // Also true when the target is within 2, where no samples are taken.
            return true;
        }

        /// <summary>
        /// Measures from the lowest foot, or from 0.9 * scale below the unit's position when
        /// neither foot exists. It casts for ground starting 0.3 above that point, down to 6. A
        /// unit counts as airborne when no ground is found or its feet are more than 1.4 above it.
        /// </summary>
        bool Airborne(GUnit u)
        {
            float low = float.MaxValue;
            foreach (Transform ft in new[] { u.LeftFoot, u.RightFoot })
                if (ft) low = Mathf.Min(low, ft.position.y);
            // low is still MaxValue only when neither foot transform is present.
            if (low == float.MaxValue) low = u.Position.y - 0.9f * u.Scale;
            if (!GoblinWorld.Ground(new Vector3(u.Position.x, low + 0.3f, u.Position.z), 6f, out RaycastHit hit)) return true;
            return low - hit.point.y > 1.4f;
        }

        /// He turns slower the faster he runs.
        float TurnRate => Mathf.Lerp(RhinoRules.TurnRate, RhinoRules.TurnRate * 0.3f, Mathf.Clamp01(Body.Speed / RhinoRules.RunSpeed));

        /// <summary>
        /// Turns Heading toward dir by at most turn * dt degrees and moves Speed toward speed by at
        /// most accel * dt. A near-zero dir leaves the heading alone, and a turn of 0 locks it.
        /// </summary>
        void Steer(Vector3 dir, float speed, float accel, float turn, float dt)
        {
            dir.y = 0f;
            if (dir.sqrMagnitude > 1e-4f)
            {
                // Atan2(x, z) gives degrees with 0 along +z and 90 along +x.
                float want = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
                Body.Heading = Mathf.MoveTowardsAngle(Body.Heading, want, turn * dt);
            }
            Body.Speed = Mathf.MoveTowards(Body.Speed, speed, accel * dt);
        }

        /// <summary>
        /// Applies the step's movement with wall handling, then lets the body simulate.
        /// </summary>
        void Integrate(float dt)
        {
            // The run's speed plus any lunge; hitting a wall while charging stops him dead (WallImpact),
            // anything slower slides along it.
            float speed = Body.Speed + lungeSpeed;
            if (speed > 0.01f)
            {
                Vector3 fwd = Body.Forward;
                // The probe reaches this step's travel plus 0.35 * S, so the wall is found before
                // he moves into it.
                if (Body.Wall(fwd, speed * dt + 0.35f * S, out RaycastHit wall))
                {
                    // Only a charge above 5 turns contact with a wall into the stunning impact.
                    if (State == RhinoState.Charging && Body.Speed > 5f) WallImpact(wall);
                    else
                    {
                        Vector3 n = wall.normal; n.y = 0f;
                        Vector3 slide = Vector3.ProjectOnPlane(fwd, n.normalized);
                        // Slides only when the projected direction keeps a squared length over
                        // 0.04 (more than 0.2 of forward) and is itself clear. Otherwise he stops
                        // completely, lunge included.
                        if (slide.sqrMagnitude > 0.04f && !Body.Wall(slide.normalized, speed * dt + 0.35f * S, out _))
                            Body.Position += slide * speed * dt;
                        else { Body.Speed = 0f; lungeSpeed = 0f; }
                    }
                }
                else Body.Position += fwd * speed * dt;
            }
            // Runs every step, moving or not.
            Body.Simulate(dt);
        }

        // The Charge, the Leap and Grasp-and-Slam

        void StartCharge()
        {
            // The windup lasts 0.8 s, divided by Speedup.
            Clear(); Move = RhinoMove.Charge;
            Enter(RhinoState.ChargeWindup, 0.8f / Speedup);
            Charges++;
            // The cooldown counts from the start of the windup and is 20 % shorter in rage.
            chargeReady = Time.time + RhinoRules.ChargeCooldown * (Rage ? 0.8f : 1f);
        }

        void ChargeWindup(float dt)
        {
            // A lost target is replaced if possible; with no enemy left the charge is abandoned
            // into recovery.
            if (Target == null || !Target.Alive) { Target = Choose(); if (Target == null) { Finish(0.3f); return; } }
            float u = U;
            Vector3 to = Flat(Target.Position - Body.Position);
            // Turns in place at 1.3 times the base turn rate while speed falls to zero.
            Steer(to, 0f, 10f, RhinoRules.TurnRate * 1.3f, dt);

            // Head down and forward - he is lining up the horn - and both arms drawn back.
            Body.HeadPitch = 38f * Ease(u * 1.6f);
            Body.Lean = 24f * Ease(u * 1.4f);
            Body.Crouch = 0.12f * S * Ease(u * 1.5f);
            Body.RunBias = 0f;
            Body.LeftTarget = P(-0.55f, 1.0f, -0.3f);
            Body.RightTarget = P(0.55f, 1.0f, -0.3f);
            Body.LeftWeight = Body.RightWeight = 0.55f * Ease(u * 2f);
            Body.FootRight = true;
            // Pawing the ground with the right foot.
            Body.FootTarget = P(0.28f, 0.08f + 0.18f * Mathf.Abs(Mathf.Sin(u * Mathf.PI * 3f)), 0.25f - 0.35f * Mathf.Sin(u * Mathf.PI * 3f));
            // Foot weight follows a half sine, peaking near u = 0.42 and back at zero from about u
            // = 0.83 on.
            Body.FootWeight = Mathf.Sin(Mathf.Clamp01(u * 1.2f) * Mathf.PI) * 0.8f;

            // At the end of the windup the charge is primed. The start point feeds the distance
            // limit, struck is emptied, and both sweep origins are reset so the first sweeps begin
            // at the current positions.
            if (u >= 1f)
            {
                Enter(RhinoState.Charging, RhinoRules.ChargeSeconds);
                chargeFrom = Body.Position; struck.Clear(); strikeValid = false; shouldersValid = false; chargeHits = 0f;
                Body.FootWeight = 0f;
            }
        }

        void Charging(float dt)
        {
            float u = U;
            Body.RunBias = 1f;
            Body.HeadPitch = 32f; Body.Lean = 27f; Body.Crouch = 0.08f * S;
            Body.LeftTarget = P(-0.6f, 0.95f, -0.35f); Body.RightTarget = P(0.6f, 0.95f, -0.35f);
            Body.LeftWeight = Body.RightWeight = 0.45f;

            // Keeps homing on the target, but only at the charge's limited turn rate.
            Vector3 want = Target != null && Target.Alive ? Flat(Target.Position - Body.Position) : Body.Forward;
            // Accelerates toward ChargeSpeed, with acceleration scaled by Speedup, and turns at
            // the charge's own turn rate.
            Steer(want, RhinoRules.ChargeSpeed, RhinoRules.ChargeAccel * Speedup, RhinoRules.ChargeTurnRate, dt);
            TopChargeSpeed = Mathf.Max(TopChargeSpeed, Body.Speed);

            // The horn's hit point: 1.05 * S up and 0.6 * S ahead.
            Vector3 tip = Body.Position + Vector3.up * 1.05f * S + Body.Forward * 0.6f * S;
            if (!strikeValid) { prevStrike = tip; strikeValid = true; }
            // frac scales damage and knockback by current speed, clamped to 0.25..1. At half of
            // ChargeSpeed, hits are halved; near a standstill they keep a quarter.
            float frac = Mathf.Clamp(Body.Speed / RhinoRules.ChargeSpeed, 0.25f, 1f);
            // Horn and full-width hit.
            Sweep(prevStrike, tip, 0.85f * S, t =>
            {
                bool heavy = Heavy(t);
                float dmg = RhinoRules.ChargeDamage * frac * (heavy ? 0.8f : 1f);
                Vector3 dir = Vector3.Dot(t.Position - Body.Position, Body.Right) >= 0f ? Body.Right : -Body.Right;
                // The sideways push goes away from his centre line, on whichever side the unit
                // stands.
                Hit(t, dmg, Body.Forward, RhinoRules.ChargeKnock * frac, 3.5f * frac, dir * 3f * frac);
                ChargeHits++; chargeHits++;
                // A heavy unit stops the charge outright, and its bodies are braced.
                if (heavy) { Body.Speed = 0f; HeavyStops++; Brace(t); GoblinVfx.Spawn(GoblinFx.Smoke, tip, 0.5f * S, 0.8f); }
            });

            // Shoulder sweeps either side of the horn.
            Vector3 sl = tip - Body.Right * 0.62f * S, sr = tip + Body.Right * 0.62f * S;
            // The shoulder points sit 0.62 * S to each side of the horn.
            if (!shouldersValid) { prevL = sl; prevR = sr; shouldersValid = true; }
            System.Action<GUnit> shoulder = t =>
            {
                bool heavy = Heavy(t);
                float dmg = RhinoRules.ChargeDamage * frac * 0.85f * (heavy ? 0.8f : 1f);
                Vector3 dir = Vector3.Dot(t.Position - Body.Position, Body.Right) >= 0f ? Body.Right : -Body.Right;
                Hit(t, dmg, Body.Forward, RhinoRules.ChargeKnock * frac, 3.2f * frac, dir * 4f * frac);
                ChargeHits++; chargeHits++;
                if (heavy) { Body.Speed = 0f; HeavyStops++; Brace(t); }
            };
            // The horn and both shoulders share struck, so a unit met by one volume is not hit
            // again by another during the same charge.
            Sweep(prevL, sl, 0.7f * S, shoulder);
            Sweep(prevR, sr, 0.7f * S, shoulder);
            // These become the sweep origins on the next step.
            prevL = sl; prevR = sr; prevStrike = tip;

            // Flat distance from where the charge started, checked against ChargeDistance.
            float travelled = Vector3.Distance(Flat(chargeFrom), Flat(Body.Position));
            // Past the target once it is behind him and nobody else stands ahead.
            bool passed = Target == null || !Target.Alive ? !EnemyAhead() : Vector3.Dot(Target.Position - Body.Position, Body.Forward) < -1.2f * S && !EnemyAhead();
            // A charge that has hit something and lost its speed ends here.
            if (Body.Speed < 3.5f && Elapsed > 0.6f && chargeHits > 0f) { Finish(0.6f); return; }
            // Time, distance, or getting past the target after 0.5 s each end the charge in
            // Braking.
            if (u >= 1f || travelled >= RhinoRules.ChargeDistance || (passed && Elapsed > 0.5f))
            {
                // It counts as a miss only when no horn, shoulder or contact hit landed.
                if (chargeHits == 0f) ChargeMisses++;
                Enter(RhinoState.Braking, 0f);
            }
        }

        /// True while an enemy not yet struck stands in the charge path ahead.
        bool EnemyAhead()
        {
            // The box checked runs up to 6 * S ahead and 1.6 * S to either side.
            foreach (GUnit u in GoblinWorld.Enemies(Self.Team, Body.Position, 6f * S))
            {
                Vector3 rel = Flat(u.Position - Body.Position);
                float fwd = Vector3.Dot(rel, Body.Forward);
                if (fwd > 0f && fwd < 6f * S && Mathf.Abs(Vector3.Dot(rel, Body.Right)) < 1.6f * S && !struck.Contains(u.Id)) return true;
            }
            return false;
        }

        /// <summary>
        /// The run blend fades with speed while he leans back on a fixed heading. Below 0.4 he goes
        /// into a 0.55 s recovery.
        /// </summary>
        void Braking(float dt)
        {
            // Plant: leaning back as the run eases off.
            Body.RunBias = Mathf.Clamp01(Body.Speed / RhinoRules.RunSpeed);
            Body.Lean = -12f;
            Body.HeadPitch = -8f;
            Body.Crouch = 0.06f * S;
            Body.LeftWeight = Body.RightWeight = 0f;
            Steer(Body.Forward, 0f, 15f, RhinoRules.ChargeTurnRate, dt);
            if (Body.Speed < 0.4f) Finish(0.55f);
        }

        /// Collisions the character reports from its own body: anything he bumps into mid-charge gets
        /// hit as if it had come under the shoulder.
        internal void Contact(Collider c, float speed)
        {
            // Only a charge still above speed 4 turns a bump into a hit.
            if (State != RhinoState.Charging || Body.Speed < 4f) return;
            if (Body.IsOwn(c)) return;
            GUnit u = GoblinWorld.Get(c);
            if (u == null || u.Unit == Self.Unit || u.Team == Self.Team || !u.Alive) return;
            // Shares struck with the sweeps, so a unit hit by a sweep is not hit again here.
            if (!struck.Add(u.Id)) return;
            float frac = Mathf.Clamp(Body.Speed / RhinoRules.ChargeSpeed, 0.25f, 1f);
            bool heavy = Heavy(u);
            Vector3 dir = Vector3.Dot(u.Position - Body.Position, Body.Right) >= 0f ? Body.Right : -Body.Right;
            // A contact hit deals 0.9 of charge damage, or 0.7 on a heavy unit, times frac.
            Hit(u, RhinoRules.ChargeDamage * frac * (heavy ? 0.7f : 0.9f), Body.Forward, RhinoRules.ChargeKnock * frac, 3.2f * frac, dir * 4f * frac);
            ChargeHits++; chargeHits++;
            if (heavy) { Body.Speed = 0f; HeavyStops++; Brace(u); }
        }

        /// A charge into a wall: he stops dead and is dazed and vulnerable for a while.
        void WallImpact(RaycastHit wall)
        {
            // Reached from Integrate when a charge above speed 5 meets a wall.
            WallImpacts++;
            // The speed is kept for the log before being zeroed.
            float impact = Body.Speed;
            Body.Speed = 0f; lungeSpeed = 0f;
            // The stagger lasts RhinoRules.WallStun seconds, and wallStun selects the daze pose.
            Clear(); wallStun = true; Vulnerable = true;
            Enter(RhinoState.Staggered, RhinoRules.WallStun);
            GoblinVfx.Spawn(GoblinFx.Smoke, wall.point, 0.9f * S, 1.3f);
            GoblinPlugin.Log($"Rhino hit a wall at {impact:0.0} m/s ({wall.collider.name}), dazed {RhinoRules.WallStun} s.");
        }

        /// <summary>
        /// Bleeds speed at 12 per second while the pose fades linearly with U. The wall daze
        /// wobbles slower and wider (9 rad/s, 8°) than a plain flinch (14 rad/s, 6°).
        /// </summary>
        void Staggered(float dt)
        {
            float u = U;
            Body.Speed = Mathf.MoveTowards(Body.Speed, 0f, 12f * dt);
            if (wallStun)
            {
                // Wall impact: snapped back with the daze wobbling out.
                Body.Lean = -18f * (1f - u * 0.5f);
                Body.HeadPitch = -28f * (1f - u);
                Body.Sway = 7f * (1f - u);
                Body.Twist = Mathf.Sin(Elapsed * 9f) * 8f * (1f - u);
            }
            else
            {
                Body.Lean = -14f * (1f - u);
                Body.HeadPitch = -12f * (1f - u);
                Body.Twist = Mathf.Sin(Elapsed * 14f) * 6f * (1f - u);
            }
            // At the end, Vulnerable and wallStun are cleared before a 0.35 s recovery.
            if (u >= 1f) { Vulnerable = false; wallStun = false; Body.Sway = 0f; Finish(0.35f); }
        }

        /// Height above the ground under the target, or 99 with no ground at all.
        float TargetHeight(GUnit u)
        {
            // Casts from the target down as far as 30.
            if (!GoblinWorld.Ground(u.Position, 30f, out RaycastHit h)) return 99f;
            return u.Position.y - h.point.y;
        }

        /// <summary>
        /// The cooldown starts with the windup; caught and landedOnce are reset for this leap.
        /// </summary>
        void StartLeap()
        {
            Clear(); Move = RhinoMove.Leap;
            Enter(RhinoState.LeapWindup, 0.45f / Speedup);
            leapReady = Time.time + RhinoRules.LeapCooldown;
            Leaps++;
            caught = false; landedOnce = false;
        }

        void LeapWindup(float dt)
        {
            // Without a live target the leap is abandoned before launch.
            if (Target == null || !Target.Alive) { Finish(0.3f); return; }
            float u = U;
            Steer(Flat(Target.Position - Body.Position), 0f, 12f, RhinoRules.TurnRate * 1.4f, dt);
            Body.Crouch = 0.28f * S * Ease(u);
            Body.Lean = 18f * Ease(u);
            Body.HeadPitch = -12f * Ease(u);
            SetHand(true, P(-0.5f, 0.8f, -0.35f), 0.6f * Ease(u));
            SetHand(false, P(0.5f, 0.8f, -0.35f), 0.6f * Ease(u));

            if (u >= 1f)
            {
                Rigidbody pelvis = Body.Pelvis;
                // No pelvis means no launch point, so the leap ends.
                if (!pelvis) { Finish(0.3f); return; }
                Vector3 from = pelvis.position;
                // The aim leads the target by 0.35 s of its velocity.
                Vector3 aim = Target.Chest + Target.Velocity * 0.35f;
                // Flight time is flat distance divided by 12, clamped to 0.55..1.15. A target 9
                // away gives 0.75 s.
                float time = Mathf.Clamp(Flat(aim - from).magnitude / 12f, 0.55f, 1.15f);
                // Ballistic launch: v = d / t − ½ g t arrives at aim after t seconds under
                // gravity. With g.y = −9.81 and t = 0.75, the vertical part gains 3.68 beyond the
                // height difference divided by t.
                Vector3 v = (aim - from) / time - 0.5f * Physics.gravity * time;
                // Speed is capped at 30, so a far aim falls short.
                v = Vector3.ClampMagnitude(v, 30f);
                Body.Crouch = 0f;
                Body.Leap(v);
                // Three seconds is the upper bound on the leap; Land ends it sooner.
                Enter(RhinoState.Leaping, 3f);
                struck.Clear(); strikeValid = false;
            }
        }

        void Leaping(float dt)
        {
            // Reaching for the target in the air: grasp and slam.
            if (!caught && Target != null && Target.Alive)
            {
                Vector3 tgt = Target.Chest;
                SetHand(false, tgt, 1f);
                SetHand(true, tgt + Body.Right * -0.35f * S, 0.8f);
                Body.HeadPitch = -20f; Body.Lean = -10f;
                // Both hands and the horn are tested. Any of them within 0.9 * S + 0.5 * target
                // scale of the target's chest makes the catch.
                foreach (Vector3 hand in new[] { Body.Hand(false), Body.Hand(true), Body.Horn })
                {
                    if (caught) break;
                    if ((hand - tgt).magnitude < 0.9f * S + 0.5f * Target.Scale) Catch(Target);
                }
            }
            // Once caught, the held unit is pushed forward and down ahead of him.
            if (caught)
            {
                Body.HeadPitch = 25f; Body.Lean = 30f;
                SetHand(false, P(0.2f, 0.3f, 1.1f), 1f);
                SetHand(true, P(-0.2f, 0.3f, 1.1f), 1f);
            }
            // He lands once he is grounded after the first 10 % of the leap (0.3 s of 3), or when
            // the leap time runs out.
            if ((!Body.InAir && U > 0.1f) || U >= 1f) Land();
        }

        /// <summary>
        /// Needs his right forearm body and the target's main body; without either, nothing happens
        /// and the leap continues.
        /// </summary>
        void Catch(GUnit t)
        {
            Rigidbody hand = Body.PartBody("ForeRight");
            if (!hand || !t.Main) return;
            caught = true; carried = t; AirGrabs++;
            // A caught flier loses its glider.
            GoblinController gc = t.Unit.GetComponent<GoblinController>();
            if (gc && gc.Glider) gc.Glider.Damage(100000f, "caught by Rhino");
            // The target is moved onto the right hand first, so the joint starts at rest.
            t.Main.position = Body.Hand(false);
            carry = t.Main.gameObject.AddComponent<ConfigurableJoint>();
            carry.connectedBody = hand;
            carry.autoConfigureConnectedAnchor = false;
            carry.anchor = Vector3.zero;
            // The anchors are chosen so the joint's rest point is the hand position in the
            // forearm's frame.
            carry.connectedAnchor = hand.transform.InverseTransformPoint(Body.Hand(false));
            // Linear motion is limited to 0.25 * S around the hand. Under a force above 600000 the
            // joint breaks.
            carry.xMotion = carry.yMotion = carry.zMotion = ConfigurableJointMotion.Limited;
            carry.linearLimit = new SoftJointLimit { limit = 0.25f * S };
            carry.breakForce = 600000f;
            carry.enablePreprocessing = false;
            GoblinPlugin.Log($"Rhino caught {t.Unit.name} in the air.");
        }

        void Land()
        {
            // Landing can be reached from more than one path, so it is guarded to a single run.
            if (landedOnce) return;
            landedOnce = true;
            // Taken under the pelvis, but at ground height.
            Vector3 at = Body.Pelvis ? Body.Pelvis.position : Body.Position;
            at.y = Body.Position.y;   // effects and the shockwave sit on the ground under him
            GoblinVfx.Spawn(GoblinFx.Smoke, at, 1.1f * S, 1.2f);
            if (caught && carried != null)
            {
                // The joint is removed before the slam so the hit can push the unit free.
                if (carry) Destroy(carry);
                carry = null; LeapSlams++;
                GUnit t = carried; carried = null;
                // Marked struck so the following shockwave skips the slammed unit.
                struck.Add(t.Id);
                // The negative up value drives the unit down into the ground.
                Hit(t, RhinoRules.LeapDamage, Body.Forward, 1.5f, -6f, Vector3.zero);
                // A slam carrying a unit makes a wider, stronger wave than an empty landing.
                Wave(at, 2.6f * S, RhinoRules.StompDamage, 5f, 2.2f);
                // A survivor is followed by an uppercut; Start enters its state, so Finish is
                // skipped.
                if (t.Alive) { Start(RhinoMove.Uppercut, t); return; }
            }
            else Wave(at, 1.8f * S, RhinoRules.StompDamage * 0.6f, 3f, 1.5f);
            // Ends the leap in a 0.5 s recovery.
            Finish(0.5f);
        }

        /// <summary>
        /// Releases any held unit and forgets the grab. It is safe to call with nothing carried.
        /// </summary>
        void DropCarried()
        {
            if (carry) Destroy(carry);
            carry = null; carried = null; caught = false;
        }

        // ---- Melee moves --------------------------------

        float Windup(RhinoMove m)
        {
            // Windup seconds before division by Speedup; Bash takes the default 0.26.
            switch (m)
            {
                case RhinoMove.Hook: return 0.45f;
                case RhinoMove.Smash: return 0.6f;
                case RhinoMove.Uppercut: return 0.38f;
                case RhinoMove.Stomp: return 0.45f;
                default: return 0.26f;
            }
        }
        float StrikeTime(RhinoMove m)
        {
            // Strike seconds before division by Speedup; Bash takes the default 0.32, its lunge
            // phase.
            switch (m)
            {
                case RhinoMove.Hook: return 0.2f;
                case RhinoMove.Smash: return 0.18f;
                case RhinoMove.Uppercut: return 0.2f;
                case RhinoMove.Stomp: return 0.14f;
                default: return 0.32f;
            }
        }
        float RecoverTime(RhinoMove m)
        {
            // Recovery seconds before division by Speedup; Hook and Bash take the default 0.38.
            switch (m)
            {
                case RhinoMove.Smash: return 0.6f;
                case RhinoMove.Uppercut: return 0.45f;
                case RhinoMove.Stomp: return 0.35f;
                default: return 0.38f;
            }
        }

        /// <summary>
        /// Starts a melee or crowd move. A null target keeps the current one.
        /// </summary>
        void Start(RhinoMove m, GUnit target)
        {
            Clear(); Move = m; Target = target ?? Target;
            // The cooldown runs from the start of the windup and is divided by Speedup.
            ready[m] = Time.time + cooldown[m] / Speedup;
            // Hooks alternate sides on each use.
            if (m == RhinoMove.Hook) hookLeft = !hookLeft;
            Enter(RhinoState.MeleeWindup, Windup(m) / Speedup);
            switch (m)
            {
                case RhinoMove.Hook: Hooks++; break;
                case RhinoMove.Smash: Smashes++; break;
                case RhinoMove.Uppercut: Uppercuts++; break;
                case RhinoMove.Stomp: Stomps++; break;
                case RhinoMove.Bash: Bashes++; break;
            }
        }

        void Melee(float dt)
        {
            // Serves both the windup and strike phases of every melee move, told apart by State.
            bool striking = State == RhinoState.MeleeStrike;
            float u = U;
            // A windup whose target is gone is dropped, except Stomp and Bash, which hit an area.
            if (!striking && (Target == null || !Target.Alive) && Move != RhinoMove.Stomp && Move != RhinoMove.Bash) { Clear(); Enter(RhinoState.Recovery, 0.25f); return; }
            // He tracks the target during windup; during the strike the turn rate of 0 locks his
            // heading.
            if (!striking && Target != null && Target.Alive) Steer(Flat(Target.Position - Body.Position), 0f, 12f, TurnRate * 0.8f, dt);
            else Steer(Body.Forward, 0f, 12f, 0f, dt);

            // side is -1 for a left hook and +1 for a right.
            float side = hookLeft ? -1f : 1f;
            switch (Move)
            {
                case RhinoMove.Hook:
                {
                    // The guard position for the hand that does not strike.
                    Vector3 across = P(-side * 0.3f, 1.4f, 0.45f);
                    if (!striking)
                    {
                        float e = Ease(u);
                        Body.Twist = -side * 38f * e; Body.Lean = 6f * e;
                        SetHand(side < 0f, P(side * 0.78f, 1.45f, -0.28f), e);
                        SetHand(side > 0f, across, 0.6f * e);
                    }
                    else
                    {
                        // The fist sweeps an arc from -20° to 112° at radius 0.92 * S and height
                        // 1.35 * S. At 0° it is out to the striking side; at 90° it is straight
                        // ahead.
                        float a = Mathf.Lerp(-20f, 112f, Ease(u)) * Mathf.Deg2Rad;
                        Vector3 p = P(side * Mathf.Cos(a) * 0.92f, 1.35f, Mathf.Sin(a) * 0.92f + 0.15f);
                        Body.Twist = Mathf.Lerp(-38f, 42f, Ease(u)) * side; Body.Lean = 10f;
                        SetHand(side < 0f, p, 1f);
                        SetHand(side > 0f, across, 0.6f);
                        // The knockback runs diagonally forward and across, toward the side the
                        // swing travels.
                        Strike(Body.Hand(side < 0f), 0.34f * S, t => Hit(t, RhinoRules.HookDamage, (-side * Body.Right + Body.Forward).normalized, 6.5f, 2.2f, Vector3.zero));
                    }
                    break;
                }
                case RhinoMove.Smash:
                {
                    if (!striking)
                    {
                        float e = Ease(u);
                        Body.Lean = -12f * e; Body.HeadPitch = -16f * e;
                        SetHand(true, P(-0.26f, 2.35f, 0.05f), e); SetHand(false, P(0.26f, 2.35f, 0.05f), e);
                    }
                    else
                    {
                        // Wind up high, then hammer down - the dust is the money shot.
                        float e = Ease(u);
                        Body.Lean = Mathf.Lerp(-12f, 38f, e); Body.HeadPitch = Mathf.Lerp(-16f, 22f, e); Body.Crouch = 0.16f * S * e;
                        SetHand(true, Vector3.Lerp(P(-0.26f, 2.35f, 0.05f), P(-0.22f, 0.42f, 1.05f), e), 1f);
                        SetHand(false, Vector3.Lerp(P(0.26f, 2.35f, 0.05f), P(0.22f, 0.42f, 1.05f), e), 1f);
                        // Both fists sweep with the same callback, and struck keeps it to one hit
                        // per unit.
                        Strike(Body.Hand(true), 0.36f * S, t => Hit(t, RhinoRules.SmashDamage, Body.Forward, 3.5f, 1.2f, Vector3.zero), Body.Hand(false));
                        // The ground wave fires once, after 85 % of the strike.
                        if (u >= 0.85f && !fired)
                        {
                            fired = true;
                            Vector3 at = P(0f, 0f, 1.05f);
                            GoblinVfx.Spawn(GoblinFx.Smoke, at, 0.8f * S, 1f);
                            Wave(at, 1.5f * S, RhinoRules.SmashDamage * 0.5f, 3.5f, 2.8f);
                        }
                    }
                    break;
                }
                case RhinoMove.Uppercut:
                {
                    if (!striking)
                    {
                        // Head down low, then the horn comes up through the target.
                        float e = Ease(u);
                        Body.HeadPitch = 46f * e; Body.Lean = 28f * e; Body.Crouch = 0.2f * S * e;
                        SetHand(true, P(-0.45f, 0.9f, -0.2f), 0.5f * e); SetHand(false, P(0.45f, 0.9f, -0.2f), 0.5f * e);
                    }
                    else
                    {
                        float e = Ease(u);
                        Body.HeadPitch = Mathf.Lerp(46f, -32f, e); Body.Lean = Mathf.Lerp(28f, -12f, e); Body.Crouch = 0.2f * S * (1f - e);
                        // A forward lunge during the first 70 % of the strike.
                        lungeSpeed = u < 0.7f ? 6.5f : 0f;
                        // A second volume follows the head bone alongside the horn.
                        Strike(Body.Horn, 0.4f * S, t => Hit(t, RhinoRules.UppercutDamage, Body.Forward, 3f, 8.5f, Vector3.zero), Body.SkinBones[Body.Rig.Bone("Head")].position);
                    }
                    break;
                }
                case RhinoMove.Stomp:
                {
                    Body.FootRight = true;
                    if (!striking)
                    {
                        float e = Ease(u);
                        Body.FootTarget = P(0.3f, 0.78f, 0.35f); Body.FootWeight = e;
                        Body.Lean = -9f * e;
                        SetHand(true, P(-0.72f, 1.3f, 0.1f), 0.4f * e); SetHand(false, P(0.72f, 1.3f, 0.1f), 0.4f * e);
                    }
                    else
                    {
                        float e = Ease(u);
                        Body.FootTarget = Vector3.Lerp(P(0.3f, 0.78f, 0.35f), P(0.3f, 0.02f, 0.5f), e);
                        Body.FootWeight = 1f;
                        Body.Lean = Mathf.Lerp(-9f, 8f, e); Body.Crouch = 0.1f * S * e;
                        // The shockwave fires once, the first step the foot comes within 0.16 * S
                        // + 0.05 of ground level.
                        if (!fired && Body.FootPoint(true).y - Body.Position.y < 0.16f * S + 0.05f)
                        {
                            fired = true;
                            Vector3 at = Body.FootPoint(true); at.y = Body.Position.y;
                            GoblinVfx.Spawn(GoblinFx.Smoke, at, 1f * S, 1.1f);
                            // The foot landing sends out a shockwave.
                            Wave(at, RhinoRules.StompRadius, RhinoRules.StompDamage, 5f, 2.6f);
                        }
                    }
                    break;
                }
                case RhinoMove.Bash:
                {
                    if (!striking)
                    {
                        float e = Ease(u);
                        Body.Twist = 55f * e; Body.Lean = 16f * e; Body.Crouch = 0.1f * S * e;
                        SetHand(true, P(-0.2f, 1.1f, 0.3f), 0.5f * e);
                    }
                    else
                    {
                        Body.Twist = 55f; Body.Lean = 18f;
                        // The lunge lasts the whole strike and is zeroed when the strike ends.
                        lungeSpeed = 8.5f * Speedup;
                        // The shoulder and chest sweep together.
                        Strike(Body.Shoulder(true), 0.55f * S, t => Hit(t, RhinoRules.BashDamage, Body.Forward, 7.5f, 1.6f, Vector3.zero), Body.Chest);
                    }
                    break;
                }
            }

            // At the end of windup the strike begins, with struck, the sweep origins and fired
            // reset. At the end of the strike the lunge stops and recovery begins.
            if (u >= 1f)
            {
                if (!striking) { Enter(RhinoState.MeleeStrike, StrikeTime(Move) / Speedup); strikeValid = false; struck.Clear(); fired = false; }
                else { lungeSpeed = 0f; Enter(RhinoState.Recovery, RecoverTime(Move) / Speedup); }
            }
        }

        void SetHand(bool left, Vector3 target, float weight)
        {
            // A weight of 0 hands the arm back to its own animation; 1 pins it to the target.
            if (left) { Body.LeftTarget = target; Body.LeftWeight = weight; }
            else { Body.RightTarget = target; Body.RightWeight = weight; }
        }

        /// <summary>
        /// Settles the pose like Relax, but faster and with the heading locked. At the end he
        /// returns to Idle with think at zero, so he decides on the next step.
        /// </summary>
        void Recovery(float dt)
        {
            float k = Mathf.Clamp01(dt * 6f);
            Body.Lean = Mathf.Lerp(Body.Lean, 0f, k);
            Body.Twist = Mathf.Lerp(Body.Twist, 0f, k);
            Body.HeadPitch = Mathf.Lerp(Body.HeadPitch, 0f, k);
            Body.Crouch = Mathf.Lerp(Body.Crouch, 0f, k);
            Body.LeftWeight = Mathf.MoveTowards(Body.LeftWeight, 0f, dt * 3f);
            Body.RightWeight = Mathf.MoveTowards(Body.RightWeight, 0f, dt * 3f);
            Body.FootWeight = Mathf.MoveTowards(Body.FootWeight, 0f, dt * 4f);
            Body.RunBias = Mathf.MoveTowards(Body.RunBias, 0f, dt * 2f);
            Steer(Body.Forward, 0f, 10f, 0f, dt);
            if (U >= 1f) { Move = RhinoMove.None; Enter(RhinoState.Idle, 0f); think = 0f; }
        }

        /// <summary>
        /// Every early exit and end of a charge or leap goes through here into Recovery.
        /// </summary>
        void Finish(float recover)
        {
            lungeSpeed = 0f;
            Enter(RhinoState.Recovery, recover);
        }

        /// <summary>
        /// Cancels any strike in progress. During a leap the carried unit is kept, so a held flier
        /// is not released by this call.
        /// </summary>
        void Clear()
        {
            struck.Clear(); strikeValid = false; fired = false; lungeSpeed = 0f;
            if (State != RhinoState.Leaping) DropCarried();
        }

        // ---- Hits ---------------------------------------

        /// Sweeps a strike volume from where it was last frame to point, and a second one alongside it if given.
        void Strike(Vector3 point, float radius, System.Action<GUnit> onHit, Vector3? second = null)
        {
            // The first call after a reset starts both sweeps at the current points, so nothing is
            // swept from a stale position.
            if (!strikeValid)
            {
                prevStrike = point;
                prevStrike2 = second ?? point;
                strikeValid = true;
            }
            Sweep(prevStrike, point, radius, onHit);
            prevStrike = point;
            if (second.HasValue)
            {
                Sweep(prevStrike2, second.Value, radius, onHit);
                prevStrike2 = second.Value;
            }
        }

        /// <summary>
        /// Sphere-casts along the path since last step, then overlaps at the end point, so a volume
        /// standing still or already touching a unit still hits.
        /// </summary>
        void Sweep(Vector3 from, Vector3 to, float radius, System.Action<GUnit> onHit)
        {
            Vector3 delta = to - from;
            float length = delta.magnitude;
            // When the path has zero length the direction does not matter; the cast covers
            // distance 0 and the overlap does the work.
            Vector3 dir = length > 1e-4f ? delta / length : Vector3.forward;
            // Mask -1 covers all layers, and trigger colliders are ignored.
            int n = Physics.SphereCastNonAlloc(from, radius, dir, sweep, length, -1, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++) Consider(sweep[i].collider, onHit);
            n = Physics.OverlapSphereNonAlloc(to, radius, overlap, -1, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++) Consider(overlap[i], onHit);
        }

        void Consider(Collider c, System.Action<GUnit> onHit)
        {
            if (!c || Body.IsOwn(c)) return;
            GUnit u = GoblinWorld.Get(c);
            // Skips his own unit, teammates and the dead.
            if (u == null || (object)u == Self || u.Unit == Self.Unit || u.Team == Self.Team || !u.Alive) return;
            // struck.Add fails for a unit already hit in this attack, which limits every unit to
            // one hit.
            if (!struck.Add(u.Id)) return;
            onHit(u);
        }

        /// <summary>
        /// Applies rage-scaled damage and a push. The push is scaled by the target's mass factor,
        /// and dead or null targets are ignored.
        /// </summary>
        void Hit(GUnit t, float damage, Vector3 dir, float knock, float up, Vector3 extra)
        {
            if (t == null || !t.Alive) return;
            damage *= Rage ? RhinoRules.RageDamage : 1f;
            // The knock direction is flattened; vertical lift comes only from up.
            dir = Flat(dir).normalized;
            t.Damage(damage, dir, Self);
            float mass = MassFactor(t);
            // Mass 300 gives 600 / 300 = 2, clamped to 1.15. Mass 1000 gives 0.6, and a heavy unit
            // always gets 0.16.
            t.Push((dir * knock + Vector3.up * up + extra) * mass, 24f);
            MeleeHits++;
        }

        /// A ground shockwave: everyone standing in the ring is hit, less towards the edge.
        void Wave(Vector3 at, float radius, float damage, float knock, float up)
        {
            // The enemy list is copied before any hit is applied.
            foreach (GUnit u in GoblinWorld.Enemies(Self.Team, at, radius).ToArray())
            {
                // Units already struck by this attack and units in the air are skipped.
                if (struck.Contains(u.Id) || Airborne(u)) continue;
                struck.Add(u.Id);
                // Falloff is 1 at the centre and 0.4 at the edge; a unit halfway out gets 0.7 of
                // damage, knock and lift.
                float k = 1f - Mathf.Clamp01(Vector3.Distance(Flat(u.Position), Flat(at)) / radius) * 0.6f;
                Hit(u, damage * k, u.Position - at, knock * k, up * k, Vector3.zero);
            }
        }

        // ---- Queries ------------------------------------

        float U => stateLength > 0f ? Mathf.Clamp01(Elapsed / stateLength) : 1f;
        /// <summary>
        /// Seconds since the last Enter.
        /// </summary>
        float Elapsed => Time.time - stateStart;
        /// <summary>
        /// Every state change resets the clock; a length of 0 makes U read 1 immediately.
        /// </summary>
        void Enter(RhinoState s, float length) { State = s; stateStart = Time.time; stateLength = length; }

        /// <summary>
        /// RageSpeed in rage, otherwise 1. It divides windups and cooldowns and multiplies some
        /// accelerations.
        /// </summary>
        float Speedup => Rage ? RhinoRules.RageSpeed : 1f;
        /// Heavy units stop the charge dead and take little knockback.
        internal static bool Heavy(GUnit u) => u != null && (u.Mass > RhinoRules.HeavyMass || u.Scale > 1.7f);

        /// Knockback scale by the target's mass.
        static float MassFactor(GUnit u) => Heavy(u) ? 0.16f : Mathf.Clamp(600f / Mathf.Max(60f, u.Mass), 0.25f, 1.15f);

        /// <summary>
        /// Drops the vertical component so distances and directions are measured on the ground
        /// plane.
        /// </summary>
        static Vector3 Flat(Vector3 v) { v.y = 0f; return v; }

        /// Status line for the report.
        internal string Describe() =>
            $"state={State} move={Move} speed={Body.Speed:0.0} rage={Rage} target={(Target != null ? Target.Unit.name : "-")}";

        /// <summary>
        /// Keeps All free of destroyed controllers.
        /// </summary>
        void OnDestroy() => All.Remove(this);

        // ---- Bracing ------------------------------------

        /// Holds the bodies of a heavy unit he stopped against near their velocity at impact for a moment.
        void Brace(GUnit u)
        {
            // Records each non-kinematic body with its velocity at this moment, held for 0.35 s.
            foreach (Rigidbody b in u.Bodies)
                if (b && !b.isKinematic) braced.Add(new Braced { Body = b, V = b.velocity, Until = Time.time + 0.35f });
        }

        /// Caps how far a braced body's velocity may drift from its value at impact.
        void LateFixed()
        {
            // Iterates backwards so RemoveAt does not skip entries.
            for (int i = braced.Count - 1; i >= 0; i--)
            {
                Braced r = braced[i];
                if (!r.Body || Time.time > r.Until) { braced.RemoveAt(i); continue; }
                Vector3 drift = r.Body.velocity - r.V;
                // Only drift beyond PeerShove is corrected, down to PeerCap. With both at 3, a
                // body 5 m/s off its impact velocity is pulled back to 3 off, along the same
                // direction.
                if (drift.sqrMagnitude > PeerShove * PeerShove)
                    r.Body.velocity = r.V + Vector3.ClampMagnitude(drift, PeerCap);
            }
        }

        // Drift allowed before a braced body is pulled back, and the most it may keep.
        const float PeerShove = 3f, PeerCap = 3f;

        /// <summary>
        /// Cancels everything and hands the body to the ragdoll; the Dead state stops all later
        /// updates.
        /// </summary>
        void Die()
        {
            if (State == RhinoState.Dead) return;
            Vector3 last = Body.Forward * Body.Speed + Vector3.up * 0.5f;   // he does not stop dead - he lands and tumbles on from where he was going
            // The held unit is released before the ragdoll takes over.
            DropCarried();
            Clear(); Move = RhinoMove.None;
            State = RhinoState.Dead;
            Deaths++;
            Body.BecomeRagdoll(last);
            GoblinPlugin.Log($"Rhino died: unit={Self.Id}; actions cancelled, body is a ragdoll.");
        }

        /// <summary>
        /// Fills the cooldown table before any instance runs Initialize.
        /// </summary>
        static RhinoController()
        {
            cooldown = new Dictionary<RhinoMove, float> {
                { RhinoMove.Hook, 1.35f }, { RhinoMove.Smash, 3.8f }, { RhinoMove.Uppercut, 4.6f },
                { RhinoMove.Stomp, 6f }, { RhinoMove.Bash, 5f },
            };
        }
        /// <summary>
        /// Base cooldown seconds per move, divided by Speedup in Start. Its keys decide which moves
        /// get entries in ready.
        /// </summary>
        readonly static Dictionary<RhinoMove, float> cooldown;
    }
}
