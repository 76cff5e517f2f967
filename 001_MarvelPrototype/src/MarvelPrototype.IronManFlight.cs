/*
 * Runs three linked combat behaviours for an armored unit driven by an IronManController: timed
 * repulsor flight toward a target, a short grab that pins an enemy to the hand with a physics
 * joint, and the throw that follows it. IronManFlight.Begin checks the rules and picks a hover
 * height, Step is called each tick to steer or descend, and Stop sets the next flight cooldown.
 * IronManGrab.Step first reaches for the victim, then holds it through Catch, then passes it to
 * HulkbusterThrownEnemy.Launch. Catch records each override it applies so that Stop can undo it,
 * and the thrown component removes its own relays and leases when it is destroyed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MarvelPrototype
{
    /// <summary>Armored aerial engagement using actual repulsor lift.</summary>
    internal sealed class IronManFlight
    {
        readonly IronManController owner;
        /// <summary>
        /// Times are in Time.time seconds; altitude is the hover height above the floor, capped at
        /// 8 when used.
        /// </summary>
        float start, turnAt, altitude, landingAt;
        Vector3 offset;
        /// <summary>
        /// Sign of the sideways offset; it flips on each Begin and each retarget, so strafing
        /// alternates sides.
        /// </summary>
        int flank = 1;
        internal bool Airborne, Landing;
        internal IronManFlight(IronManController controller) { owner = controller; }

        internal bool Begin(UnitRef target, int crowd, bool heavy)
        {
            if (target == null) return false;
            // A distance of 0 asks only whether floor is directly under the unit, which is one of
            // the takeoff conditions.
            bool groundBeneath = owner.Motor.FindFloor(0f);
            // The takeoff corridor is checked straight up to three body sizes above the unit.
            bool clear = World.ClearPath(owner.Self, owner.Self.Position, owner.Self.Position + Vector3.up * 3f * owner.Motor.Size, target, true);
            if (!IronManRules.CanFlight(owner.Clock.Armored, owner.Clock.Free, owner.Motor.Grounded, Time.time, owner.Clock.FlightReady, clear, groundBeneath)) return false;
            Airborne = true; Landing = false; start = Time.time; flank = -flank;
            // Buster is checked first, then crowd, then heavy: crowd 4 with heavy true gives 5.4,
            // and crowd 1 with heavy false gives 3.8.
            altitude = owner.Clock.Buster ? 3.7f : crowd >= 3 ? 5.4f : heavy ? 4.5f : 3.8f;
            // The first sideways offset is 4 units perpendicular to facing, and retargeting starts
            // 1 second later.
            offset = Vector3.Cross(Vector3.up, owner.Facing) * flank * 4f; turnAt = Time.time + 1f;
            owner.Visual.Flight(true);
            StarkEffects.Audio(StarkSound.Repulsor, owner.Self.Position, .4f);
            return true;
        }

        internal void Land()
        {
            if (!Airborne || Landing) return;
            Landing = true; landingAt = Time.time; owner.Visual.Flight(false);
        }

        internal void Step(UnitRef target)
        {
            if (!Airborne) return;
            UnitRef self = owner.Self;
            bool floor = owner.Motor.FindFloor(24f * owner.Motor.Size);
            // Height above the floor hit within 24 sizes; with no floor found, 100 is passed so
            // the rules can treat it as very high.
            float ground = floor ? self.Position.y - owner.Motor.Floor.point.y : 100f;
            bool direct = owner.Clock.Buster || owner.Clock.Reengage;
            // Land only switches to descent, so the tick goes on into the Landing branch below and
            // does not simply return here.
            if (!IronManRules.ContinueFlight(self.Alive, World.InBattle, owner.Status.Shock, owner.Status.Held,
                Time.time - start, ground, floor, owner.Clock.Buster) || target == null || !target.Alive)
                Land();
            if (direct && target != null)
            {
                Vector3 gap = UnitRef.Flat(target.Position - self.Position);
                // In direct mode, being within 2.3 sizes (Buster) or 4 units of the target flat
                // distance ends the flight.
                if (gap.magnitude < (owner.Clock.Buster ? 2.3f * owner.Motor.Size : 4f)) Land();
            }
            // A held unit drops out of flight at once, with the cooldown applied by Stop.
            if (owner.Status.Held) { Stop(); return; }
            if (owner.Status.Shock)
            {
                owner.Visual.Flight(false);
                // While shocked the unit keeps Airborne with the flight visual off until it
                // touches ground.
                if (owner.Motor.Grounded) Stop();
                return;
            }
            if (Landing)
            {
                if (!floor)
                {
                    // Vertical correction aims at a fall speed of 3: at velocity.y = -10 it pushes
                    // up by 5 (clamped from 7), and at 0 it pushes down by 3.
                    owner.Motor.Accelerate(Vector3.up * Mathf.Clamp(-3f - self.Main.velocity.y, -15f, 5f));
                    // With no floor below, the descent gives up after 2.2 seconds.
                    if (Time.time - landingAt > 2.2f) Stop();
                    return;
                }
                // Hover point sits 1.02 sizes above the floor hit, directly under the unit.
                Vector3 anchor = self.Position; anchor.y = owner.Motor.Floor.point.y + 1.02f * owner.Motor.Size;
                Vector3 approach = target != null ? UnitRef.Flat(target.Position - self.Position) : Vector3.zero;
                // The unit keeps closing on the target while landing until within 1.5 sizes
                // (Buster), 2.5 (direct) or 13 units.
                float range = direct ? owner.Clock.Buster ? 1.5f * owner.Motor.Size : 2.5f : 13f;
                Vector3 drive = approach.magnitude > range ? approach.normalized * (direct ? 10 : 6) : Vector3.zero;
                // The drive is zeroed when the path 0.2 seconds ahead is blocked.
                if (!World.ClearPath(self, self.Position, self.Position + drive * .2f, target, true)) drive = Vector3.zero;
                owner.Motor.Hover(anchor, drive);
                if (owner.Motor.Grounded || Time.time - landingAt > 2.3f) Stop();
                return;
            }
            if (Time.time >= turnAt)
            {
                // The new offset is built from the current flank before it flips, so the next
                // strafe near the target uses the opposite side.
                turnAt = Time.time + 1.1f; offset = Vector3.Cross(Vector3.up, owner.Facing) * flank * 4.5f; flank = -flank;
            }
            Vector3 chase = UnitRef.Flat(target.Position - self.Position);
            // Aim for a point 2 (direct) or 10 units short of the target along the approach line,
            // pushed sideways by the offset in non-direct mode.
            Vector3 goal = target.Position - chase.normalized * (direct ? 2 : 10) + (direct ? Vector3.zero : offset);
            goal.y = owner.Motor.Floor.point.y + Mathf.Min(altitude, 8f);
            Vector3 steer = UnitRef.Flat(goal - self.Position);
            // Proportional steering: 5 units from the goal gives speed 8, and anything past 11.25
            // units is clamped to 18.
            Vector3 velocity = Vector3.ClampMagnitude(steer * 1.6f, 18f);
            // Later assignments override earlier ones, so the order decides priority: a Buster at
            // 25 units ends at 14, while at 27 the last rule gives 18.
            if (chase.magnitude > 24f) velocity = chase.normalized * 18f;
            // When close in non-direct mode the unit circles sideways at 8 instead of closing.
            if (!direct && chase.magnitude < 7f) velocity = Vector3.Cross(Vector3.up, chase.normalized) * flank * 8f;
            if (direct) velocity = chase.normalized * (owner.Clock.Buster ? 14f : 18f);
            if (chase.magnitude > 26f) velocity = chase.normalized * 18f;
            Vector3 probe = self.Position + velocity * .18f;
            // Look 0.18 seconds ahead; if that is blocked, try a sideways slide of 4, and if that
            // is also blocked, hold still.
            if (!World.ClearPath(self, self.Position, probe, target, true))
            {
                velocity = Vector3.Cross(Vector3.up, owner.Facing) * flank * 4f;
                if (!World.ClearPath(self, self.Position, self.Position + velocity * .18f, target, true)) velocity = Vector3.zero;
            }
            RaycastHit below;
            // Lands when no ground lies within 25 sizes below the point 0.2 seconds ahead, or when
            // the goal is blocked and already within 3 flat units.
            if (!World.GroundBelow(self.Position + UnitRef.Flat(velocity) * .2f, 25f * owner.Motor.Size, out below) ||
                (!World.ClearPath(self, self.Position, goal, target, true) && steer.magnitude < 3f)) Land();
            // Above 8 units over the floor, the target height drops to 3 to bring the unit down.
            if (self.Position.y > owner.Motor.Floor.point.y + 8f) goal.y = owner.Motor.Floor.point.y + 3f;
            owner.Motor.Hover(goal, velocity);
            owner.Motor.Gait(owner.Facing, 0f, 1f, true);
        }

        internal void Stop()
        {
            if (!Airborne) return;
            // Cooldown before the next Begin is 4.5 seconds for Buster and 1.15 otherwise.
            Airborne = Landing = false; owner.Clock.FlightReady = Time.time + (owner.Clock.Buster ? 4.5f : 1.15f);
            owner.Visual.Flight(false);
        }
    }

    /// <summary>Finite catch-and-throw.</summary>
    internal sealed class IronManGrab
    {
        readonly IronManController owner;
        UnitRef victim;
        ConfigurableJoint joint;
        GameObject anchor;
        Rigidbody anchorBody;
        SpiderAbilityControl control;
        WebStatus status;
        HulkCollisionLease lease;
        /// <summary>
        /// Original enabled state of each behaviour Catch turned off, so Stop can restore it.
        /// </summary>
        readonly Dictionary<Behaviour, bool> native = new Dictionary<Behaviour, bool>();
        /// <summary>
        /// Original angular and slerp drives of each victim joint, stored in the order X, YZ,
        /// slerp.
        /// </summary>
        readonly Dictionary<ConfigurableJoint, JointDrive[]> drives = new Dictionary<ConfigurableJoint, JointDrive[]>();
        /// <summary>
        /// Victim bodies holding a WebCollisionLease, each released in Stop.
        /// </summary>
        readonly List<Rigidbody> ccd = new List<Rigidbody>();
        /// <summary>
        /// Time.time at which the hold began; the throw happens 0.6 seconds later.
        /// </summary>
        float caught;
        bool held;

        /// <summary>
        /// Rejects missing, dead or allied units, units already being thrown, a transforming
        /// HulkController, a blocking IronSpiderController, units already held, and units at or
        /// above 1.15 times the grabber's size, 1.25 times its mass or 5000 health.
        /// </summary>
        internal static bool CanGrab(IronManController source, UnitRef target)
        {
            if (target == null || !target.Alive || target.Team == source.Self.Team ||
                target.Unit.GetComponent<HulkThrownUnit>() || target.Unit.GetComponent<HulkbusterThrownEnemy>()) return false;
            HulkController hulk = target.Unit.GetComponent<HulkController>();
            IronSpiderController spider = target.Unit.GetComponent<IronSpiderController>();
            WebStatus status = target.Unit.GetComponent<WebStatus>();
            return (!hulk || !hulk.Clock.Transforming) && (!spider || !spider.BlockNormal) &&
                (!status || !status.Held) && target.Scale < source.Motor.Size * 1.15f &&
                HulkCombat.Mass(target) < HulkCombat.Mass(source.Self) * 1.25f && target.Health < 5000f;
        }

        internal IronManGrab(IronManController controller) { owner = controller; }

        /// <summary>
        /// Stop runs first so that any earlier victim's overrides are undone before a new one is
        /// taken.
        /// </summary>
        internal void Begin(UnitRef target) { Stop(); victim = target; }

        /// <summary>
        /// Returns true while the grab should go on; elapsed is the caller's time since Begin, and
        /// the whole grab ends after 2.15 seconds.
        /// </summary>
        internal bool Step(float elapsed)
        {
            if (victim == null || !victim.Alive || !owner || !owner.Self.Alive || elapsed > 2.15f) return false;
            if (!held)
            {
                // The reach phase lasts at most 1 second, and eligibility is checked again each
                // tick.
                if (!CanGrab(owner, victim) || elapsed > 1f) return false;
                Vector3 point = victim.Torso ? victim.Torso.position : victim.Position;
                owner.Motor.Pose(owner.Motor.Right, point, 280f); owner.Motor.Drive(owner.Facing, 6f, victim);
                Vector3 hand = owner.Visual.Hand(false);
                // Only a non-kinematic collider of the victim within 0.25 sizes of the right hand
                // counts as contact.
                Collider contact = Physics.OverlapSphere(hand, .25f * owner.Motor.Size, -1, QueryTriggerInteraction.Ignore)
                    .FirstOrDefault(x => World.Get(x) == victim && x.attachedRigidbody && !x.attachedRigidbody.isKinematic);
                if (!contact) return true; Catch(contact, contact.ClosestPoint(hand)); return true;
            }
            // Ends the hold if the joint or anchor has been destroyed or the victim is more than
            // 4.5 sizes away.
            if (!joint || !anchorBody || Vector3.Distance(victim.Position, owner.Self.Position) > 4.5f * owner.Motor.Size) return false;
            Vector3 lift = Vector3.Cross(Vector3.up, owner.Facing);
            Vector3 target = owner.Self.Position + Vector3.up * .68f * owner.Motor.Size + owner.Facing * .58f * owner.Motor.Size + lift * .3f * owner.Motor.Size;
            owner.Motor.Pose(owner.Motor.Right, target, 300f);
            // The kinematic anchor follows the hand at up to 22 units per second, and the joint
            // spring drags the victim after it.
            anchorBody.MovePosition(Vector3.MoveTowards(anchorBody.position, owner.Visual.Hand(false), 22f * Time.fixedDeltaTime));
            HulkCombat.Cap(victim, 24f);
            if (Time.time - caught > .6f)
            {
                // The victim is kept in a local because Stop clears the field before the launch.
                UnitRef released = victim;
                Stop(true);
                // The throw velocity is facing times 18 plus 5 upward, a magnitude of about 18.7,
                // which is under Launch's clamp of 25.
                if (released.Alive) HulkbusterThrownEnemy.Launch(owner.Self, released, owner.Facing * 18f + Vector3.up * 5f);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Each step registers what it changes before or as it changes it, so that the catch
        /// block's Stop can undo a partly applied catch before the exception is rethrown.
        /// </summary>
        void Catch(Collider c, Vector3 point)
        {
            try
            {
                lease = new HulkCollisionLease(owner.Self, victim);
                control = SpiderAbilityControl.For(victim); control.Acquire();
                status = WebStatus.For(victim); status.PhysicsOverrides++; status.SuspendBalance(2.3f);
                foreach (Behaviour behaviour in victim.Unit.GetComponentsInChildren<Behaviour>(true))
                {
                    if (!behaviour) continue;
                    string name = behaviour.GetType().Name;
                    // Matched by type name, so these components are switched off without a
                    // compile-time reference to their types.
                    if (name == "AnimationHandler" || name == "AnimationHandlerBase" || name == "Movement" || name == "WeaponHandler" || name == "UnitAI")
                    { native[behaviour] = behaviour.enabled; behaviour.enabled = false; }
                }
                foreach (ConfigurableJoint x in victim.Unit.GetComponentsInChildren<ConfigurableJoint>(true))
                {
                    drives[x] = new JointDrive[] { x.angularXDrive, x.angularYZDrive, x.slerpDrive };
                    // Zero spring and zero maximum force leave the victim's joints nearly limp
                    // while it is held.
                    JointDrive damping = new JointDrive { positionSpring = 0f, positionDamper = .2f, maximumForce = 0f };
                    x.angularXDrive = x.angularYZDrive = x.slerpDrive = damping;
                }
                foreach (Rigidbody limb in victim.Bodies)
                    if (limb)
                    {
                        WebCollisionLease.Acquire(limb); ccd.Add(limb);
                    }

                anchor = new GameObject("Marvel_Hulkbuster_FiniteGrabAnchor"); anchor.transform.position = point;
                anchorBody = anchor.AddComponent<Rigidbody>(); anchorBody.isKinematic = true; anchorBody.useGravity = false; anchorBody.detectCollisions = false;
                // The joint goes on the body that was touched, pinned at the contact point in that
                // body's local space.
                joint = c.attachedRigidbody.gameObject.AddComponent<ConfigurableJoint>(); joint.autoConfigureConnectedAnchor = false; joint.connectedBody = anchorBody;
                joint.anchor = c.attachedRigidbody.transform.InverseTransformPoint(point); joint.connectedAnchor = Vector3.zero;
                // Motion stays free; only the position drives below hold the victim to the anchor.
                joint.xMotion = joint.yMotion = joint.zMotion = joint.angularXMotion = joint.angularYMotion = joint.angularZMotion = ConfigurableJointMotion.Free;
                // Mass is clamped to 1 to 180, so a mass of 80 gives spring 30400, damper 3040 and
                // maximum force 64000.
                float mass = Mathf.Clamp(HulkCombat.Mass(victim), 1f, 180f);
                JointDrive drive = new JointDrive { positionSpring = mass * 380f, positionDamper = mass * 38f, maximumForce = mass * 800f };
                joint.xDrive = joint.yDrive = joint.zDrive = drive; joint.enableCollision = false; held = true; caught = Time.time;
            }
            catch { Stop(); throw; }
        }

        /// <summary>
        /// Safe to call when nothing is held, since each reset is guarded by a null or existence
        /// check.
        /// </summary>
        internal void Stop(bool releasing = false)
        {
            UnitRef target = victim; victim = null; held = false;
            if (joint) { joint.xDrive = joint.yDrive = joint.zDrive = new JointDrive(); joint.connectedBody = null; UnityEngine.Object.Destroy(joint); joint = null; }
            if (anchor) UnityEngine.Object.Destroy(anchor); anchor = null; anchorBody = null;
            if (control) control.Release(); control = null;
            // The override count is floored at 0 so that repeated Stops cannot drive it negative.
            if (status) { status.PhysicsOverrides = Math.Max(0, status.PhysicsOverrides - 1); status.ResumeBalance(); }
            status = null;
            IronSpiderController spider = target != null && target.Unit ? target.Unit.GetComponent<IronSpiderController>() : null;
            HulkController hulk = target != null && target.Unit ? target.Unit.GetComponent<HulkController>() : null;
            // Saved controls and joint drives are restored only when HulkRules allows it; either
            // way the saved state is then discarded.
            if (target != null && HulkRules.RestoreRagdollControls(target.Alive, spider && spider.BlockNative, hulk && hulk.Clock.Used))
            {
                foreach (KeyValuePair<Behaviour, bool> x in native) if (x.Key) x.Key.enabled = x.Value;
                foreach (KeyValuePair<ConfigurableJoint, JointDrive[]> x in drives)
                    if (x.Key) { x.Key.angularXDrive = x.Value[0]; x.Key.angularYZDrive = x.Value[1]; x.Key.slerpDrive = x.Value[2]; }
            }
            native.Clear(); drives.Clear();
            foreach (Rigidbody x in ccd) WebCollisionLease.Release(x);
            ccd.Clear();
            if (lease != null) lease.Release();
            lease = null;
        }
    }

    /// <summary>Finite throw with CCD and a collision-report impact.</summary>
    public sealed class HulkbusterThrownEnemy : MonoBehaviour
    {
        UnitRef owner, victim;
        readonly List<SpiderCollisionRelay> contacts = new List<SpiderCollisionRelay>();
        readonly List<Rigidbody> ccd = new List<Rigidbody>();
        /// <summary>
        /// Ids of units already knocked, so each unit is hit at most once per throw.
        /// </summary>
        readonly HashSet<int> hits = new HashSet<int>();
        float until;
        bool impacted;

        /// <summary>
        /// Adds the component to the thrown unit itself; it removes itself on impact, after 3
        /// seconds, or when battle ends.
        /// </summary>
        internal static void Launch(UnitRef source, UnitRef enemy, Vector3 velocity)
        {
            HulkbusterThrownEnemy thrown = enemy.Unit.gameObject.AddComponent<HulkbusterThrownEnemy>();
            thrown.owner = source; thrown.victim = enemy; thrown.until = Time.time + 3f;
            foreach (Rigidbody body in enemy.Bodies)
                if (body && !body.isKinematic)
                {
                    // Every non-kinematic body gets the same velocity, clamped to 25.
                    body.velocity = Vector3.ClampMagnitude(velocity, 25f);
                    WebCollisionLease.Acquire(body); thrown.ccd.Add(body);
                    SpiderCollisionRelay relay = body.gameObject.AddComponent<SpiderCollisionRelay>();
                    // Each relay forwards collisions from its body to Contact.
                    relay.Hit = thrown.Contact; thrown.contacts.Add(relay);
                }
            WebStatus.For(enemy).SuspendBalance(.9f);
            StarkEffects.Audio(StarkSound.Impact, enemy.Position, .6f);
        }

        void Contact(Collision c)
        {
            // Contacts slower than 4 are ignored, as is everything after the first impact.
            if (impacted || !World.InBattle || c.relativeVelocity.magnitude < 4f || victim == null || !victim.Unit) return;
            UnitRef other = World.Get(c.collider);
            // Touching the thrower, the victim itself or the thrower's allies neither knocks nor
            // counts as impact.
            if (other == victim || other == owner || other != null && other.Team == owner.Team) return;
            if (other != null && other.Alive && hits.Add(other.Id))
                HulkCombat.Knock(other, owner, c.relativeVelocity.normalized, 11f, 600f, .90f);
            // Any contact that reaches this point ends the throw: the victim takes 420 damage once
            // and the component removes itself.
            if (other == null || other != null && other.Team != owner.Team)
            {
                impacted = true;
                if (victim.Alive) victim.Damage(420f, c.relativeVelocity.normalized, owner);
                StarkEffects.Impact(c.contacts.Length != 0 ? c.contacts[0].point : victim.Position, 2f, true);
                Destroy(this);
            }
        }

        void FixedUpdate()
        {
            if (!World.InBattle || victim == null || !victim.Unit || Time.time >= until) { Destroy(this); return; }
            // Caps the victim's speed at 27 for each physics step of the throw.
            HulkCombat.Cap(victim, 27f);
        }

        /// <summary>
        /// Runs on impact, on timeout and on battle end alike, detaching every relay and releasing
        /// each CCD lease.
        /// </summary>
        void OnDestroy()
        {
            foreach (SpiderCollisionRelay relay in contacts)
                if (relay) { relay.Hit = null; Destroy(relay); }
            contacts.Clear();
            foreach (Rigidbody body in ccd) WebCollisionLease.Release(body);
            ccd.Clear();
        }
    }
}
