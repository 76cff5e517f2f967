/*
 * Runs one Hulk attack at a time. Begin resets the per-move state and picks an aim, then Step is
 * called repeatedly: it poses the hands through the motor for the current move and returns false
 * once the move has finished. Grab moves are handed to HulkGrabSystem. The constructor hangs a
 * trigger sphere and a collision relay on each hand and a relay on every body. Physics contacts
 * then reach HandContact and BodyContact, and these, with the sweeps in SweepFist, all end in Hit,
 * which deals damage only while that hand's window is open and the per-hand ledger allows it. Step
 * closes the windows at its start and records hand positions at its end, so the next sweep
 * measures the travel since the last Step. Dispose removes every component the constructor added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MarvelPrototype
{
    internal sealed class HulkAttackSystem
    {
        readonly HulkController owner;
        readonly HulkGrabSystem grabs;
        /// <summary>
        /// Target of the current move; Stop clears it, so callbacks that arrive later see null.
        /// </summary>
        UnitRef victim;
        HulkMove move;
        /// <summary>
        /// Time.time at Begin; every timing window in Step, Crouch and GroundHand is measured from
        /// this value.
        /// </summary>
        float start;
        float launchedAt;
        /// <summary>
        /// Highest y reached during a super jump, seeded at Begin; Land turns the drop from here
        /// into landing strength.
        /// </summary>
        float peak;
        bool running;
        bool jumped;
        bool airborne;
        bool landed;
        bool groundHit;
        bool doubleShock;
        /// <summary>
        /// Landing point for the super jump, computed once in Begin.
        /// </summary>
        Vector3 jumpAim;
        /// <summary>
        /// Facing captured at Begin, so a charge runs straight even if Facing changes mid-move.
        /// </summary>
        Vector3 chargeDirection;
        /// <summary>
        /// Point the strike aims at; it follows the victim's torso until the windup ends and then
        /// stays fixed.
        /// </summary>
        Vector3 strikeAim;
        /// <summary>
        /// Ground chunk held in the right hand between pickup and launch; non-null means the pickup
        /// already happened.
        /// </summary>
        HulkGroundChunkProjectile rock;

        readonly List<SpiderCollisionRelay> relays = new List<SpiderCollisionRelay>();
        readonly List<SphereCollider> fistShapes = new List<SphereCollider>();
        /// <summary>
        /// One ledger per hand (0 left, 1 right), cleared at Begin; chargeHits is the single ledger
        /// for body contacts.
        /// </summary>
        readonly HulkHitLedger[] fistHits = { new HulkHitLedger(), new HulkHitLedger() };
        readonly HulkHitLedger chargeHits = new HulkHitLedger();
        /// <summary>
        /// Hand positions at the end of the last Step; SweepFist casts from here to the current
        /// hand position.
        /// </summary>
        readonly Vector3[] previous = new Vector3[2];
        /// <summary>
        /// Per-hand window state and hit parameters written by SweepFist and read by Hit, which can
        /// run later from a physics callback.
        /// </summary>
        readonly bool[] active = new bool[2];
        readonly float[] damages = new float[2];
        readonly float[] forces = new float[2];
        readonly float[] repeat = new float[2];

        internal bool Running { get { return running; } }

        internal bool InFlight { get { return running && move == HulkMove.SuperJump && jumped && !landed; } }

        // How far the body crouches for the current move.
        internal float Crouch
        {
            get
            {
                // Checks run top to bottom and the first match wins; for example, a Smash 0.5 s in
                // returns 0.32.
                float elapsed = Time.time - start;
                if (!running) return 1f;
                if (move == HulkMove.SuperJump && !jumped) return 0.62f;
                if (move == HulkMove.Smash && elapsed > 0.3f && elapsed < 1.1f) return 0.32f;
                if (move == HulkMove.GroundChunk && elapsed < 1.1f) return 0.34f;
                // Only the LokiSlam and EnemyClub grabs get the lower 0.42 crouch, and only for
                // their first 1.05 s.
                if (HulkRules.IsGrab(move) && (move == HulkMove.LokiSlam || move == HulkMove.EnemyClub) && elapsed < 1.05f) return 0.42f;
                // A victim below 70% of the Hulk's size gives a slight crouch; with size 2, a
                // victim of scale 1.3 is under 1.4 and gets 0.72.
                if (victim != null && victim.Scale < owner.Motor.Size * 0.7f)
                {
                    if (HulkRules.IsGrab(move) || move == HulkMove.Punch || move == HulkMove.Backhand || move == HulkMove.DoubleFist) return 0.72f;
                }
                return 1f;
            }
        }

        /// <summary>
        /// Adds components to the physical hands and bodies; if anything throws, Dispose removes
        /// what was already added and the exception is rethrown.
        /// </summary>
        internal HulkAttackSystem(HulkController hulk)
        {
            owner = hulk;
            grabs = new HulkGrabSystem(hulk);
            try
            {
                for (int side = 0; side < 2; side++)
                {
                    // Copied so that each lambda captures its own side; the for-loop variable is
                    // shared by all iterations.
                    int index = side;
                    Rigidbody hand = side == 0 ? owner.Motor.Left : owner.Motor.Right;
                    if (!hand) throw new InvalidOperationException("Hulk needs both native physical hands.");
                    SphereCollider fist = hand.gameObject.AddComponent<SphereCollider>();
                    fist.isTrigger = true;
                    // Divides by the hand's world scale so the world radius is 0.21 × Self.Scale;
                    // with Scale 2 and a hand scale of 0.5, the local radius is 0.84 and the world
                    // radius 0.42. The 0.001 floor avoids dividing by zero.
                    float handScale = Mathf.Max(0.001f, Mathf.Abs(hand.transform.lossyScale.x));
                    fist.radius = 0.21f * owner.Self.Scale / handScale;
                    // Centres the sphere on the visual hand point, converted into the rigidbody's
                    // local space.
                    fist.center = hand.transform.InverseTransformPoint(owner.Visual.Hand(side == 0));
                    // Stays off until SweepFist opens a window for this side.
                    fist.enabled = false;
                    fistShapes.Add(fist);
                    SpiderCollisionRelay relay = hand.gameObject.AddComponent<SpiderCollisionRelay>();
                    relay.Hit = collision => HandContact(index, collision);
                    relays.Add(relay);
                    // Seeds the sweep start so that the first sweep does not run from the origin.
                    previous[side] = owner.Visual.Hand(side == 0);
                }
                foreach (Rigidbody body in owner.Self.Bodies)
                {
                    if (!body) continue;
                    SpiderCollisionRelay relay = body.gameObject.AddComponent<SpiderCollisionRelay>();
                    relay.Hit = BodyContact;
                    relays.Add(relay);
                }
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        internal void Begin(HulkMove style, UnitRef target)
        {
            // Stopping first cancels any grab or unlaunched rock left over from the previous move.
            Stop();
            running = true;
            move = style;
            victim = target;
            start = Time.time;
            chargeDirection = owner.Facing;
            groundHit = jumped = airborne = landed = doubleShock = false;
            peak = owner.Self.Position.y;
            fistHits[0].Clear();
            fistHits[1].Clear();
            chargeHits.Clear();
            ResetHands();
            // Falls back to a point one unit ahead when there is no target, so non-targeted moves
            // still have an aim.
            strikeAim = target != null ? (target.Torso != null ? target.Torso.position : target.Position) : owner.Self.Position + owner.Facing;
            if (HulkRules.IsGrab(style)) grabs.Begin(style, target);
            if (style == HulkMove.SuperJump)
            {
                // A super jump needs a non-null target. Ground is probed downward from 2 × scale
                // above the target, over 8 × scale, and the aim sits 1.02 × size above any hit;
                // otherwise the aim is the target's own position.
                Vector3 aim = target.Position;
                RaycastHit ground;
                if (World.GroundBelow(aim + Vector3.up * 2f * target.Scale, 8f * target.Scale, out ground))
                    aim = ground.point + Vector3.up * 1.02f * owner.Motor.Size;
                jumpAim = aim;
            }
        }

        internal bool Step()
        {
            // Returns false without calling Stop; the caller decides what to do when the owner
            // dies or the battle ends.
            if (!running || !owner || !owner.Self.Alive || !World.InBattle) return false;
            float elapsed = Time.time - start;
            float size = owner.Motor.Size;
            Vector3 position = owner.Self.Position;
            Vector3 forward = owner.Facing;
            Vector3 right = Vector3.Cross(Vector3.up, forward);
            Vector3 torso = owner.Motor.Torso != null ? owner.Motor.Torso.position : position + Vector3.up * 0.4f * size;
            // Every fist window closes here, so a hand is live only in steps where its move
            // reopens it.
            ClearWindows();
            bool keepGoing = true;
            if (HulkRules.IsGrab(move))
            {
                keepGoing = grabs.Step();
            }
            else if (move == HulkMove.SuperJump)
            {
                if (!jumped)
                {
                    // The first 0.28 s is a crouch with both hands drawn back; takeoff happens on
                    // the first Step past that point.
                    owner.Motor.Pose(owner.Motor.Left, torso - right * 0.38f * size - forward * 0.25f * size, 160f);
                    owner.Motor.Pose(owner.Motor.Right, torso + right * 0.38f * size - forward * 0.25f * size, 160f);
                    if (elapsed >= 0.28f)
                    {
                        jumped = true;
                        launchedAt = Time.time;
                        Vector3 flat = UnitRef.Flat(jumpAim - position);
                        float flight = HulkRules.FlightTime(flat.magnitude);
                        // Ballistic launch: the displacement divided by the flight time, minus
                        // gravity × t/2, so gravity carries the body onto jumpAim after t. With t
                        // = 1 s and gravity −9.81, this adds 4.905 upward. The result is then
                        // capped at 27.
                        Vector3 velocity = (jumpAim - position) / flight - Physics.gravity * (flight * 0.5f);
                        velocity = Vector3.ClampMagnitude(velocity, 27f);
                        foreach (Rigidbody body in owner.Self.Bodies)
                            if (body && !body.isKinematic) body.velocity = velocity;
                        HulkAudio.Play(HulkSound.Throw, position, 0.6f);
                        HulkEffects.Impact(owner.Motor.Floor.point, 1.7f, HulkEffects.GroundColor(owner.Motor.Floor), false);
                    }
                }
                else
                {
                    peak = Mathf.Max(peak, position.y);
                    // Counts as airborne only once 0.16 s have passed since launch while not
                    // grounded, so the takeoff frame cannot trigger a landing.
                    if (Time.time - launchedAt > 0.16f && !owner.Motor.Grounded) airborne = true;
                    owner.Motor.Pose(owner.Motor.Left, torso - right * 0.55f * size + Vector3.up * 0.3f * size, 100f);
                    owner.Motor.Pose(owner.Motor.Right, torso + right * 0.55f * size + Vector3.up * 0.3f * size, 100f);
                    // Foot probes start only after 0.55 s and only while falling.
                    if (airborne && Time.time - launchedAt > 0.55f && owner.Self.Main.velocity.y < 0f)
                    {
                        foreach (Rigidbody foot in new[] { owner.Motor.FootL, owner.Motor.FootR })
                        {
                            if (!foot) continue;
                            foreach (Collider shape in Physics.OverlapSphere(owner.Motor.Point(foot), 0.17f * size, -1, QueryTriggerInteraction.Ignore))
                            {
                                Vector3 footPoint = owner.Motor.Point(foot);
                                // Accepts any shape that is not a unit or a shield and whose
                                // closest point is at or below the foot. The break leaves only
                                // this foot's loop; a second call from the other foot is ignored
                                // because Land checks landed.
                                if (World.Get(shape) == null && !shape.GetComponent<CaptainShieldContact>() && shape.ClosestPoint(footPoint).y <= footPoint.y)
                                {
                                    Land(shape.ClosestPoint(footPoint));
                                    break;
                                }
                            }
                        }
                    }
                    if (landed) keepGoing = false;
                }
            }
            else if (move == HulkMove.Charge)
            {
                // Speed rises 12% per rage point; at rage 1 it is 14.2 × 1.12 ≈ 15.9.
                owner.Motor.Drive(chargeDirection, 14.2f * (1f + 0.12f * owner.Clock.Rage), victim);
                owner.Motor.Gait(chargeDirection, 14.2f, true, 1f);
                keepGoing = elapsed < 1.15f;
            }
            else if (move == HulkMove.GroundChunk)
            {
                // Dig point on the floor, ahead of the Hulk and slightly to his right.
                Vector3 dig = owner.Motor.Floor.point + forward * 0.51f * size + right * 0.18f * size;
                if (!rock)
                {
                    // Before pickup, the right hand reaches down and may touch the ground from 0.3
                    // s to 1.25 s; with no pickup, the move ends at 1.28 s.
                    owner.Motor.Pose(owner.Motor.Right, dig, 240f);
                    TryHandGround(1, elapsed >= 0.3f && elapsed <= 1.25f);
                    if (elapsed > 1.28f) keepGoing = false;
                }
                else
                {
                    // Once the rock exists, it is held above and in front of the torso. Launch
                    // time is measured from Begin, so a late pickup gets a short hold.
                    Vector3 lift = torso + Vector3.up * 0.7f * size + forward * 0.45f * size;
                    owner.Motor.Pose(owner.Motor.Right, lift, 230f);
                    rock.Hold(owner.Visual.Hand(false) + forward * 0.3f * size);
                    if (elapsed > 1.38f)
                    {
                        // Throws at the victim's torso if the victim is alive, otherwise 25 units
                        // straight ahead.
                        Vector3 target = victim != null && victim.Alive ? (victim.Torso != null ? victim.Torso.position : victim.Position) : position + forward * 25f;
                        rock.Launch(target);
                        // Cleared so that Stop does not cancel a rock that is already in flight.
                        rock = null;
                        keepGoing = false;
                    }
                }
            }
            else if (move == HulkMove.Smash)
            {
                // Both hands rise until 0.35 s and then slam down with higher stiffness. The move
                // ends at 1.22 s or on the first ground hit.
                for (int side = 0; side < 2; side++)
                {
                    float sign = side == 0 ? -1 : 1;
                    Rigidbody hand = side == 0 ? owner.Motor.Left : owner.Motor.Right;
                    Vector3 raised = torso + Vector3.up * 0.79f * size + right * sign * 0.22f * size;
                    Vector3 slam = owner.Motor.Floor.point + forward * 0.63f * size + right * sign * 0.23f * size + Vector3.up * 0.05f * size;
                    owner.Motor.Pose(hand, elapsed < 0.35f ? raised : slam, elapsed < 0.35f ? 160 : 360);
                    TryHandGround(side, elapsed >= 0.43f && elapsed <= 1.15f);
                }
                keepGoing = elapsed < 1.22f && !groundHit;
            }
            else if (victim == null || !victim.Alive)
            {
                // All remaining moves are strikes, which end at once without a live victim.
                keepGoing = false;
            }
            else
            {
                Vector3 victimTorso = victim.Torso != null ? victim.Torso.position : victim.Position;
                // Steps in while the victim is farther than 1.15 × size away.
                if (Vector3.Distance(position, victim.Position) > 1.15f * size) owner.Motor.Drive(forward, 6.5f, victim);
                // Rage speeds up the strike timeline; at rage 1, 0.5 s of real time counts as 0.59
                // s.
                float pace = 1f + 0.18f * owner.Clock.Rage;
                float paced = elapsed * pace;
                // After the windup, strikeAim stops following the victim, so the swing commits to
                // where the target was.
                if (paced < HulkStrikeRules.Windup(move)) strikeAim = victimTorso;
                // Expresses the aim in size units on the Hulk's right, up and forward axes, the
                // frame the strike rules sample in.
                Vector3 local = (strikeAim - torso) / Mathf.Max(0.01f, size);
                RigPoint contact = new RigPoint(Vector3.Dot(local, right), local.y, Vector3.Dot(local, forward));
                if (move == HulkMove.DoubleFist)
                {
                    for (int side = 0; side < 2; side++)
                        Strike(side, paced, contact, torso, right, forward, size, pace, 650f, 17f);
                }
                else
                {
                    // Backhand always uses the right hand; other single strikes alternate hands by
                    // the parity of AttackCount.
                    int side = move == HulkMove.Backhand ? 1 : owner.AttackCount % 2;
                    Strike(side, paced, contact, torso, right, forward, size, pace, move == HulkMove.Backhand ? 450 : 520, move == HulkMove.Backhand ? 19 : 17);
                    // Holds the idle hand close in front of the torso on its own side.
                    owner.Motor.Pose(side == 0 ? owner.Motor.Right : owner.Motor.Left, torso + right * (side == 0 ? 0.46f : -0.46f) * size + Vector3.up * 0.03f * size + forward * 0.2f * size, 110f);
                }
                if (Time.time >= owner.Clock.Deadline) keepGoing = false;
            }
            // Records hand positions after posing, so the next sweep covers only the motion since
            // this Step.
            ResetHands();
            // Also ends if a callback during this Step stopped the move.
            return keepGoing && running;
        }

        /// <summary>
        /// Samples the pose at timeline p, choosing one of three variants with AttackCount / 2 % 3,
        /// and maps point and velocity from rig space into world space scaled by size (velocity
        /// also by pace). The pose's Contact flag decides whether this hand's window is open, and a
        /// 100-second repeat interval goes to the ledger.
        /// </summary>
        void Strike(int side, float p, RigPoint contact, Vector3 torso, Vector3 right, Vector3 forward, float size, float pace, float damage, float force)
        {
            HulkStrikePose pose = HulkStrikeRules.Sample(move, side, p, contact, owner.AttackCount / 2 % 3);
            SwingTwist.Set(owner.Self, move == HulkMove.DoubleFist ? 0f : SwingTwist.Yaw(side == 0 ? -1 : 1, p, HulkStrikeRules.Windup(move), HulkStrikeRules.Duration(move)));
            Vector3 point = torso + (right * pose.Point.X + Vector3.up * pose.Point.Y + forward * pose.Point.Z) * size;
            Vector3 velocity = (right * pose.Velocity.X + Vector3.up * pose.Velocity.Y + forward * pose.Velocity.Z) * size * pace;
            owner.Motor.StrikePose(side == 0 ? owner.Motor.Left : owner.Motor.Right, point, velocity, 240f);
            SweepFist(side == 0, pose.Contact, damage, force, 100f);
        }

        void ClearWindows()
        {
            // The bounds check lets this run from Dispose after a constructor failure that left
            // fewer than two fist shapes.
            for (int side = 0; side < 2; side++)
            {
                active[side] = false;
                if (side < fistShapes.Count && fistShapes[side]) fistShapes[side].enabled = false;
            }
        }

        void ResetHands()
        {
            if (owner.Motor.Left) previous[0] = owner.Visual.Hand(true);
            if (owner.Motor.Right) previous[1] = owner.Visual.Hand(false);
        }

        /// <summary>
        /// Stores the parameters that Hit reads and switches the trigger on or off with the window.
        /// The speed estimate divides hand travel by the fixed timestep: 0.1 m over 0.02 s gives 5
        /// m/s. Below 2 m/s, neither the cast nor the overlap runs.
        /// </summary>
        internal void SweepFist(bool left, bool window, float damage, float force, float repeatSeconds)
        {
            int side = left ? 0 : 1;
            active[side] = window;
            damages[side] = damage;
            forces[side] = force;
            repeat[side] = repeatSeconds;
            if (fistShapes[side]) fistShapes[side].enabled = window;
            if (!window) return;
            Vector3 hand = owner.Visual.Hand(left);
            Vector3 travel = hand - previous[side];
            float speed = travel.magnitude / Time.fixedDeltaTime;
            if (speed < 2f) return;
            float radius = 0.23f * owner.Motor.Size;
            if (travel.sqrMagnitude > 1e-05f)
            {
                // Hits are taken nearest first. The Hulk's own colliders are skipped, and the
                // first collider that is neither a unit nor a shield stops the sweep, so hits
                // beyond it are not taken.
                foreach (RaycastHit hit in Physics.SphereCastAll(previous[side], radius, travel.normalized, travel.magnitude, -1, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
                {
                    UnitRef unit = World.Get(hit.collider);
                    if ((object)unit == owner.Self) continue;
                    if (unit == null && !hit.collider.GetComponent<CaptainShieldContact>()) break;
                    Hit(side, hit.collider, hit.point, speed);
                }
            }
            // Also catches targets already inside the fist radius, which a cast starting there
            // would miss.
            foreach (Collider shape in Physics.OverlapSphere(hand, radius, -1, QueryTriggerInteraction.Ignore))
                Hit(side, shape, shape.ClosestPoint(hand), speed);
        }

        void Hit(int side, Collider shape, Vector3 point, float speed)
        {
            // Also runs from relay callbacks, so it rechecks that the move is running and this
            // hand's window is open.
            if (!running || !active[side] || !shape || !owner.Self.Alive) return;
            UnitRef target = World.Get(shape);
            if (target == null || target.Team == owner.Self.Team || !target.Alive) return;
            Rigidbody hand = side == 0 ? owner.Motor.Left : owner.Motor.Right;
            // The ledger is consulted only when the path is clear, so a blocked hit does not use
            // up an entry.
            if (!World.ClearPath(owner.Self, owner.Motor.Point(hand), point, target, true) || !fistHits[side].Hit(target.Id, Time.time, repeat[side], speed)) return;
            // DoubleFist drives forward and down; other strikes push straight away from the Hulk.
            Vector3 direction = move == HulkMove.DoubleFist ? owner.Facing * 0.65f + Vector3.down * 0.35f : target.Position - owner.Self.Position;
            HulkCombat.Knock(target, owner.Self, direction, forces[side], damages[side] * (1f + 0.12f * owner.Clock.Rage), 1f);
            HulkEffects.Impact(point, 1.1f, new Color(0.5f, 0.44f, 0.33f), false);
            // The first DoubleFist hit in a move also triggers one burst, which excludes the
            // target just struck.
            if (move == HulkMove.DoubleFist && !doubleShock)
            {
                doubleShock = true;
                HulkCombat.Burst(owner.Self, point, 2.4f, 140f, 7f, new HashSet<int> { target.Id });
            }
        }

        void HandContact(int side, Collision collision)
        {
            if (!running) return;
            // Uses the first contact point, or the hand's own point when the collision has no
            // contacts.
            Vector3 point = collision.contacts.Length != 0 ? collision.contacts[0].point : (side == 0 ? owner.Motor.Point(owner.Motor.Left) : owner.Motor.Point(owner.Motor.Right));
            Hit(side, collision.collider, point, collision.relativeVelocity.magnitude);
            // Only non-unit, non-shield contacts faster than 2.5 can count as hitting the ground.
            if (World.Get(collision.collider) != null || collision.collider.GetComponent<CaptainShieldContact>()) return;
            if (collision.relativeVelocity.magnitude <= 2.5f) return;
            bool floor = false;
            foreach (ContactPoint contact in collision.contacts)
            {
                // Any contact whose normal points mostly upward counts as floor.
                if (contact.normal.y > 0.3f) { floor = true; break; }
            }
            if (floor) GroundHand(side, point);
        }

        void TryHandGround(int side, bool window)
        {
            if (!window || groundHit) return;
            Rigidbody hand = side == 0 ? owner.Motor.Left : owner.Motor.Right;
            Vector3 point = owner.Motor.Point(hand);
            // Requires the hand to be moving downward faster than 0.7.
            if (hand.GetPointVelocity(point).y > -0.7f) return;
            foreach (Collider shape in Physics.OverlapSphere(point, 0.22f * owner.Motor.Size, -1, QueryTriggerInteraction.Ignore))
            {
                if (World.Get(shape) != null || shape.GetComponent<CaptainShieldContact>()) continue;
                Vector3 closest = shape.ClosestPoint(point);
                // The surface point must be at or below the hand and no more than 0.2 below the
                // floor point.
                if (closest.y <= point.y && closest.y >= owner.Motor.Floor.point.y - 0.2f)
                {
                    GroundHand(side, closest);
                    return;
                }
            }
        }

        /// <summary>
        /// Shared by the contact path and the probe path; groundHit allows one ground effect per
        /// move, and the Hulk must be grounded.
        /// </summary>
        void GroundHand(int side, Vector3 point)
        {
            if (!running || groundHit || !owner.Motor.Grounded) return;
            float elapsed = Time.time - start;
            if (move == HulkMove.Smash && elapsed >= 0.4f && elapsed <= 1.2f)
            {
                groundHit = true;
                HulkCombat.Burst(owner.Self, point, 7f, 650f * (1f + 0.12f * owner.Clock.Rage), 17f, null);
                HulkEffects.Impact(point, 7f, HulkEffects.GroundColor(owner.Motor.Floor), true);
                return;
            }
            // Only the right hand inside its pickup window can create the rock.
            if (move == HulkMove.GroundChunk && side == 1 && elapsed >= 0.3f && elapsed < 1.3f && !rock)
            {
                groundHit = true;
                rock = HulkGroundChunkProjectile.Create(owner, point + Vector3.up * 0.2f * owner.Motor.Size, owner.Motor.Floor);
                HulkEffects.Impact(point, 2.5f, HulkEffects.GroundColor(owner.Motor.Floor), true);
            }
        }

        void BodyContact(Collision collision)
        {
            // Fires for every body, even when no move is running; non-unit contacts are used only
            // to detect a super jump landing.
            if (!owner || !owner.Clock.Hulk || !owner.Self.Alive || !World.InBattle) return;
            UnitRef target = World.Get(collision.collider);
            if (target == null)
            {
                // A landing needs a super jump that is airborne, at least 0.4 s after launch, a
                // contact faster than 2, a non-shield collider and an upward-facing normal.
                if (running && move == HulkMove.SuperJump && jumped && airborne && Time.time - launchedAt > 0.4f
                    && collision.relativeVelocity.magnitude > 2f && !collision.collider.GetComponent<CaptainShieldContact>())
                {
                    foreach (ContactPoint contact in collision.contacts)
                    {
                        if (contact.normal.y > 0.3f)
                        {
                            Land(contact.point);
                            return;
                        }
                    }
                }
                return;
            }
            // Ignores teammates and dead units, and skips everything while the Hulk rises faster
            // than 3.
            if (target.Team == owner.Self.Team || !target.Alive || owner.Self.Main.velocity.y > 3f) return;
            float speed = UnitRef.Flat(owner.Self.Main.velocity).magnitude;
            bool charging = running && move == HulkMove.Charge;
            // A charge always qualifies and uses a 2 s repeat interval. Otherwise the Hulk needs a
            // flat speed of at least 7 and the interval is 1.5 s. Both cases share one ledger.
            if ((!charging && speed < 7f) || !chargeHits.Hit(target.Id, Time.time, charging ? 2f : 1.5f, collision.relativeVelocity.magnitude)) return;
            HulkCombat.Knock(target, owner.Self, charging ? chargeDirection : owner.Facing, charging ? 18 : 9, charging ? 600 : 180, charging ? 1.2f : 0.55f);
        }

        void Land(Vector3 point)
        {
            // Takes effect only once per jump, and only after the jump became airborne.
            if (landed || !airborne) return;
            landed = true;
            // Strength comes from the fall height since the peak; the radius grows with its square
            // root, so strength 4 gives radius 13, force 1920 and damage 60.
            float strength = HulkRules.LandingStrength(peak - owner.Self.Position.y);
            HulkCombat.Burst(owner.Self, point, 6.5f * Mathf.Sqrt(strength), 480f * strength, 15f * strength, null);
            HulkEffects.Impact(point, 6.5f, HulkEffects.GroundColor(owner.Motor.Floor), true);
        }

        internal void Stop()
        {
            // Can be called with nothing running; it closes the windows, releases the victim and
            // cancels a rock that has not been thrown.
            running = false;
            grabs.Stop();
            ClearWindows();
            victim = null;
            if (rock) rock.Cancel();
            rock = null;
            ResetHands();
        }

        internal void Dispose()
        {
            Stop();
            foreach (SpiderCollisionRelay relay in relays)
            {
                if (!relay) continue;
                // Unhooks the callback first, because Unity's Destroy takes effect later and the
                // relay could still fire until then.
                relay.Hit = null;
                UnityEngine.Object.Destroy(relay);
            }
            relays.Clear();
            foreach (SphereCollider fist in fistShapes)
                if (fist) UnityEngine.Object.Destroy(fist);
            fistShapes.Clear();
        }
    }
}
