/*
 * Holds a unit in Galactus's hand through a ConfigurableJoint on the victim's body, pulled toward
 * a kinematic anchor. Create takes a collision lease, ability control, a physics-override count,
 * suspended balance and a marker component, then builds the anchor and joint. If any step throws,
 * it undoes whatever was acquired and rethrows. Each call to Follow moves the anchor toward the
 * hand. Valid tells the caller when to stop, and Release undoes everything, either ending the
 * lease or handing it back to the caller.
 */
using System;
using UnityEngine;

namespace MarvelPrototype
{
    /// <summary>Marker component present on a unit while Galactus holds it.</summary>
    public sealed class GalactusGrabbed : MonoBehaviour { }

    /// <summary>
    /// Galactus's grasp: a ConfigurableJoint on the victim's body whose other end rides a
    /// kinematic anchor Rigidbody that the caster moves every FixedUpdate. Spring, damper and
    /// force scale with the victim's mass.
    /// </summary>
    internal sealed class GalactusGrip
    {
        internal UnitRef Victim;
        internal UnitRef Owner;
        internal float Start;
        internal float HoldSeconds;
        private ConfigurableJoint joint;
        private Rigidbody anchor;
        private SpiderAbilityControl control;
        private WebStatus status;
        private HulkCollisionLease lease;
        private GalactusGrabbed marker;
        private bool released;

        internal static GalactusGrip Create(UnitRef owner, UnitRef victim, Vector3 hand)
        {
            var body = victim.TargetBody;
            // The joint drive cannot move a missing or kinematic body, so no grip is made.
            if (!body || body.isKinematic) return null;
            var g = new GalactusGrip
            {
                Victim = victim,
                Owner = owner,
                Start = Time.time,
                HoldSeconds = GalactusRules.HoldSeconds(HulkCombat.Mass(victim)),
            };
            // Release checks every field before undoing it, which lets the catch clean up after a
            // failure at any step.
            try
            {
                g.lease = new HulkCollisionLease(owner, victim);
                g.control = SpiderAbilityControl.For(victim);
                g.control.Acquire(false);
                g.status = WebStatus.For(victim);
                g.status.PhysicsOverrides++;
                g.status.SuspendBalance(6.5f);
                g.marker = victim.Unit.gameObject.AddComponent<GalactusGrabbed>();

                var anchorObject = new GameObject("Marvel_Galactus_GripAnchor");
                // The anchor starts at the body and both joint anchors are zero, so the drive
                // starts at rest with no snap.
                anchorObject.transform.position = body.position;
                g.anchor = anchorObject.AddComponent<Rigidbody>();
                g.anchor.isKinematic = true;
                g.anchor.useGravity = false;
                g.anchor.detectCollisions = false;

                g.joint = body.gameObject.AddComponent<ConfigurableJoint>();
                g.joint.autoConfigureConnectedAnchor = false;
                g.joint.connectedBody = g.anchor;
                g.joint.anchor = Vector3.zero;
                g.joint.connectedAnchor = Vector3.zero;
                // Motion is left free so the springy drives do the pulling rather than a rigid
                // lock.
                g.joint.xMotion = g.joint.yMotion = g.joint.zMotion = ConfigurableJointMotion.Free;
                // Mass is clamped to between 1 and 400. An 80 kg victim gets spring 33600, damper
                // 3600 and max force 112000, and anything above 400 is treated as 400.
                var mass = Mathf.Clamp(HulkCombat.Mass(victim), 1f, 400f);
                var drive = new JointDrive { positionSpring = mass * 420f, positionDamper = mass * 45f, maximumForce = mass * 1400f };
                g.joint.xDrive = g.joint.yDrive = g.joint.zDrive = drive;
                g.joint.enableCollision = false;
                HulkAudio.Play(HulkSound.Impact, hand, 0.6f);
                return g;
            }
            catch
            {
                g.Release(false);
                throw;
            }
        }

        /// <summary>
        /// HoldSeconds is not checked here; the caller compares it against Start.
        /// </summary>
        internal bool Valid
        {
            get
            {
                return !released && Victim != null && Victim.Alive && joint && anchor
                    && Owner != null && Owner.Alive;
            }
        }

        internal void Follow(Vector3 hand, float maxSpeed)
        {
            if (released || !anchor) return;
            // Each call moves the anchor at most maxSpeed × fixedDeltaTime, for example 0.4 m at
            // speed 20 with a 0.02 s step.
            anchor.MovePosition(Vector3.MoveTowards(anchor.position, hand, maxSpeed * Time.fixedDeltaTime));
            HulkCombat.Cap(Victim, 40f);
        }

        /// <summary>
        /// A second call returns null. With keepLease set, the lease is returned and the caller
        /// then owns releasing it.
        /// </summary>
        internal HulkCollisionLease Release(bool keepLease)
        {
            if (released) return null;
            released = true;
            if (joint)
            {
                // Destroy is deferred to the end of the frame, so the drives are zeroed and the
                // body detached first to stop the pull at once.
                joint.xDrive = joint.yDrive = joint.zDrive = new JointDrive();
                joint.connectedBody = null;
                UnityEngine.Object.Destroy(joint);
            }
            joint = null;
            if (anchor) UnityEngine.Object.Destroy(anchor.gameObject);
            anchor = null;
            if (marker) UnityEngine.Object.Destroy(marker);
            marker = null;
            if (control) control.Release(false);
            control = null;
            if (status)
            {
                // Clamped so that a decrement can never push the shared counter below zero.
                status.PhysicsOverrides = Math.Max(0, status.PhysicsOverrides - 1);
                status.ResumeBalance();
            }
            status = null;
            var l = lease;
            lease = null;
            if (!keepLease && l != null) { l.Release(); return null; }
            return l;
        }
    }
}
