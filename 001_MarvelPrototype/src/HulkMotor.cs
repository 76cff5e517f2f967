/*
 * Takes over a ragdoll unit's physics so it can be steered as a puppet and resized. The
 * constructor records the settings of each non-null body in the unit's list and of every
 * ConfigurableJoint under it, and the rest pose of hips, torso and head relative to the unit's
 * facing. Begin disables matching behaviours and zeroes joint drives. After that, Stabilize,
 * Drive, Gait, Pose and StrikePose apply forces and torques each physics step. Grow rescales the
 * root and bodies about a ground pivot, and Dispose undoes the takeover from the recorded values;
 * CaptureCombatState and Thaw separately record and reapply in-battle kinematic, constraint and
 * collision flags.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MarvelPrototype
{
    internal sealed class HulkMotor
    {
        private readonly UnitRef unit;
        private readonly List<BodyState> bodies = new List<BodyState>();
        private readonly List<JointState> joints = new List<JointState>();
        /// <summary>
        /// Behaviours disabled by Begin, mapped to whether each was enabled beforehand, so Dispose
        /// can put each one back as it was.
        /// </summary>
        private readonly Dictionary<Behaviour, bool> muscles =
            new Dictionary<Behaviour, bool>();
        /// <summary>
        /// Weapon behaviours handled by Begin, with the value recorded before zeroing; Dispose
        /// passes these values back when restoring.
        /// </summary>
        private readonly Dictionary<Behaviour, float> weaponDamage =
            new Dictionary<Behaviour, float>();
        private readonly Transform root;
        /// <summary>
        /// Root scale at construction. Grow always multiplies this original, so repeated calls do
        /// not compound.
        /// </summary>
        private readonly Vector3 rootScale;
        /// <summary>
        /// Rest rotations of hips, torso and head relative to the facing rotation at construction.
        /// Multiplying a new facing by one of these reproduces the original pose under that
        /// heading.
        /// </summary>
        private readonly Quaternion hipOffset, torsoOffset, headOffset;
        /// <summary>
        /// Rest offsets of the torso from the hips and of the head from the torso (or the hips), in
        /// the same facing frame at growth 1; callers scale them by Growth.
        /// </summary>
        private readonly Vector3 torsoPosition, headPosition;
        internal readonly Rigidbody Left, Right, FootL, FootR, Torso, Head;
        private readonly float baseScale;
        /// <summary>
        /// Current size multiplier, 1 at rest; Grow keeps it within 1 to 2.15.
        /// </summary>
        internal float Growth = 1f;
        internal float Size => baseScale * Growth;
        /// <summary>
        /// Puppet is true between Begin and Dispose; Grounded and Floor are refreshed by FindFloor.
        /// </summary>
        internal bool Puppet, Grounded;
        internal RaycastHit Floor;
        private readonly HeroGroundSupport ground;
        private readonly NativeHeroRig native;
        /// <summary>
        /// phase drives the leg and arm swing; lastStep and stepSide throttle footstep effects.
        /// </summary>
        private float hipHeight, phase, lastStep;
        private int stepSide;
        private bool disposed, combatState;
        /// <summary>
        /// Last detour heading chosen by Drive when the straight path fails.
        /// </summary>
        private Vector3 chargeHeading;

        /// <summary>
        /// Snapshots everything later methods change, so Dispose and Grow work from original values
        /// rather than from values that were already modified.
        /// </summary>
        internal HulkMotor(UnitRef u)
        {
            u.UsePelvis();
            unit = u;
            baseScale = u.Scale;
            root = u.Unit.transform;
            rootScale = root.localScale;
            native = NativeHeroRig.For(u);
            Torso = native.Torso; Head = native.Head;
            Left = native.Left; Right = native.Right;
            FootL = native.FootL; FootR = native.FootR;
            // Falls back to world forward when the unit's forward is nearly zero, because
            // LookRotation needs a nonzero direction.
            Quaternion facing = Quaternion.LookRotation(
                u.Forward.sqrMagnitude > .01f ? u.Forward : Vector3.forward);
            hipOffset = Quaternion.Inverse(facing) * u.Main.rotation;
            // A missing torso or head borrows the hip offset, so these fields are always defined.
            torsoOffset = Torso ? Quaternion.Inverse(facing) * Torso.rotation
                : hipOffset;
            headOffset = Head ? Quaternion.Inverse(facing) * Head.rotation
                : hipOffset;
            torsoPosition = Torso
                ? Quaternion.Inverse(facing) * (Torso.position - u.Main.position)
                : Vector3.zero;
            headPosition = Head
                ? Quaternion.Inverse(facing) * (Head.position -
                    (Torso ? Torso.position : u.Main.position))
                : Vector3.zero;
            ground = new HeroGroundSupport(u, native);
            // Treated as the hip height at growth 1; every later use multiplies it by Growth.
            hipHeight = ground.Height;
            foreach (Rigidbody body in u.Bodies)
            {
                if (!body) continue;
                bodies.Add(new BodyState
                {
                    Body = body,
                    Mass = body.mass,
                    Angular = body.maxAngularVelocity,
                    Mode = body.collisionDetectionMode,
                    Drag = body.drag,
                    AngularDrag = body.angularDrag,
                    Constraints = body.constraints,
                    Kinematic = body.isKinematic,
                    Gravity = body.useGravity,
                    Collisions = body.detectCollisions
                });
            }
            // The true argument includes joints on inactive objects, so their drives are recorded
            // and silenced too.
            ConfigurableJoint[] all = u.Unit.GetComponentsInChildren<ConfigurableJoint>(true);
            foreach (ConfigurableJoint joint in all)
                joints.Add(new JointState
                {
                    Joint = joint,
                    X = joint.angularXDrive,
                    YZ = joint.angularYZDrive,
                    Slerp = joint.slerpDrive,
                    Linear = joint.linearLimit,
                    Auto = joint.autoConfigureConnectedAnchor,
                    Anchor = joint.anchor,
                    ConnectedAnchor = joint.connectedAnchor
                });
        }

        /// <summary>
        /// Returns the rigidbody on the transform or on its nearest ancestor, or null for a missing
        /// transform.
        /// </summary>
        internal static Rigidbody Body(Transform t)
        {
            return t ? t.GetComponentInParent<Rigidbody>() : null;
        }
        internal Vector3 Point(Rigidbody body)
        {
            return native.Point(body);
        }
        internal Vector3 Hand(bool left)
        {
            return (left ? native.WristL : native.WristR).Point;
        }
        internal Vector3 Foot(bool left)
        {
            return (left ? native.AnkleL : native.AnkleR).Point;
        }
        /// <summary>
        /// The rig's own hand body is accepted only when it is not the pelvis, torso, head or the
        /// already taken body, and lies within .18 of scale of the expected hand transform.
        /// Otherwise the body closest to that transform on the requested side is chosen. Without an
        /// expected transform the result is null.
        /// </summary>
        private static Rigidbody PhysicalHand(UnitRef u, bool left,
            Rigidbody taken)
        {
            Transform expected = u.Hand(left);
            Rigidbody hand = Body(expected);
            if (expected && hand && hand != u.Main &&
                hand != Body(u.Torso) && hand != Body(u.Head) &&
                hand != taken &&
                Vector3.Distance(hand.position, expected.position)
                    < .18f * u.Scale) return hand;
            if (!expected) return null;
            // Cross(up, forward) points to the unit's right, so sideSign -1 keeps only bodies on
            // the left and +1 only those on the right. Bodies more than .35 of scale below the
            // unit position are skipped.
            Vector3 side = Vector3.Cross(Vector3.up,
                u.Forward.sqrMagnitude > .01f ? u.Forward : Vector3.forward);
            float sideSign = left ? -1f : 1f;
            Rigidbody best = null; float bestDistance = float.MaxValue;
            foreach (Rigidbody body in u.Bodies)
                if (body && body != u.Main && body != Body(u.Torso) &&
                    body != Body(u.Head) && body != taken &&
                    body.position.y > u.Position.y - .35f * u.Scale &&
                    Vector3.Dot(body.position - u.Position,
                    side) * sideSign > 0f)
                {
                    float d = (body.position - expected.position).sqrMagnitude;
                    if (d < bestDistance) { bestDistance = d; best = body; }
                }
            return best;
        }

        /// <summary>
        /// Runs once; a second call, or a call after Dispose, does nothing.
        /// </summary>
        internal void Begin()
        {
            if (Puppet || disposed) return;
            Puppet = true;
            foreach (Behaviour behaviour in unit.Unit.GetComponentsInChildren<Behaviour>(true))
            {
                if (!behaviour) continue;
                // Behaviours are matched by the exact runtime type name, so subclasses with other
                // names keep running.
                string type = behaviour.GetType().Name;
                if (type == "Balance" || type == "AnimationHandler" ||
                    type == "AnimationHandlerBase" || type == "Movement" ||
                    type == "WeaponHandler" || type == "UnitAI" ||
                    type == "CollisionWeapon")
                {
                    // The prior enabled state is stored before disabling, so Dispose can re-enable
                    // only what was on.
                    muscles[behaviour] = behaviour.enabled;
                    behaviour.enabled = false;
                    if (type == "CollisionWeapon")
                    {
                        // Recorded here so Dispose can pass the same value back when restoring.
                        weaponDamage[behaviour] = R.Get<float>(behaviour, "damage", 0f);
                        R.Set(behaviour, "damage", 0f);
                    }
                }
            }
            foreach (JointState state in joints)
            {
                if (!state.Joint) continue;
                // Anchors are fixed so the engine does not recompute connected anchors while Grow
                // moves bodies; Grow writes the recorded anchors itself.
                state.Joint.autoConfigureConnectedAnchor = false;
                // Zero spring and zero maximum force remove all motor torque, leaving the joints
                // limp with only slight damping. Posture then comes from the forces this class
                // applies.
                JointDrive none = new JointDrive
                {
                    positionSpring = 0f,
                    positionDamper = .1f,
                    maximumForce = 0f
                };
                state.Joint.angularXDrive = none;
                state.Joint.angularYZDrive = none;
                state.Joint.slerpDrive = none;
            }
            // Continuous dynamic detection keeps fast limbs from tunnelling through colliders, and
            // the angular cap of 9 matches the clamp in Limit.
            foreach (BodyState state in bodies)
                if (state.Body && !state.Body.isKinematic)
                {
                    state.Body.useGravity = true;
                    state.Body.collisionDetectionMode =
                        CollisionDetectionMode.ContinuousDynamic;
                    state.Body.maxAngularVelocity = 9f;
                }
        }

        /// <summary>
        /// Without a captured combat state, each body becomes unconstrained, colliding and
        /// gravity-driven. With one, the constraint and collision flags saved by CaptureCombatState
        /// are reapplied, and the kinematic flag comes from NativeLimbRules given the saved flag.
        /// </summary>
        internal void Thaw()
        {
            if (disposed) return;
            foreach (BodyState state in bodies)
                if (state.Body)
                {
                    // Speculative mode is set before isKinematic changes because Unity does not
                    // allow continuous dynamic detection on kinematic bodies. Dynamic bodies are
                    // switched back to continuous dynamic afterwards.
                    state.Body.collisionDetectionMode =
                        CollisionDetectionMode.ContinuousSpeculative;
                    state.Body.isKinematic = NativeLimbRules.ThawKinematic(
                        combatState, state.CombatKinematic);
                    state.Body.constraints = combatState
                        ? state.CombatConstraints
                        : RigidbodyConstraints.None;
                    state.Body.useGravity = true;
                    state.Body.detectCollisions = combatState
                        ? state.CombatCollisions
                        : true;
                    if (!state.Body.isKinematic)
                        state.Body.collisionDetectionMode =
                            CollisionDetectionMode.ContinuousDynamic;
                    // Drag values come from the construction snapshot, undoing any later change.
                    state.Body.drag = state.Drag;
                    state.Body.angularDrag = state.AngularDrag;
                    // Waking makes a sleeping body respond to the new settings in the next step.
                    if (!state.Body.isKinematic) state.Body.WakeUp();
                }
        }

        /// <summary>
        /// Records the flags only once. It does so only before puppeting, while in battle, and
        /// while the pelvis is simulated and not fully frozen, so the snapshot reflects live combat
        /// rather than a frozen setup.
        /// </summary>
        internal void CaptureCombatState()
        {
            if (combatState || Puppet || disposed || !World.InBattle ||
                !unit.Main || unit.Main.isKinematic ||
                unit.Main.constraints == RigidbodyConstraints.FreezeAll) return;
            foreach (BodyState state in bodies)
                if (state.Body)
                {
                    state.CombatKinematic = state.Body.isKinematic;
                    state.CombatConstraints = state.Body.constraints;
                    state.CombatCollisions = state.Body.detectCollisions;
                }
            combatState = true;
            Launcher.LogInfo(
                "Banner live combat physics captured; unit=" +
                unit.Id);
        }

        /// <summary>
        /// Meant to be called repeatedly while puppeted. Any captured behaviour that was re-enabled
        /// is switched off again, gravity stays on for dynamic bodies, and joint drives are zeroed
        /// again as in Begin.
        /// </summary>
        internal void EnsureAuthority()
        {
            if (!Puppet || disposed) return;
            foreach (var muscle in muscles)
                if (muscle.Key && muscle.Key.enabled) muscle.Key.enabled = false;
            foreach (BodyState state in bodies)
                if (state.Body && !state.Body.isKinematic)
                    state.Body.useGravity = true;
            foreach (JointState state in joints)
            {
                if (!state.Joint) continue;
                JointDrive none = new JointDrive
                {
                    positionSpring = 0f,
                    positionDamper = .1f,
                    maximumForce = 0f
                };
                state.Joint.angularXDrive = none;
                state.Joint.angularYZDrive = none;
                state.Joint.slerpDrive = none;
            }
        }

        /// <summary>
        /// Scales positions about a ground point so the unit grows in place. Example: growing from
        /// 1.5 to 2 gives relative 1.333, so a body 0.6 above the pivot moves to 0.8, while the
        /// root becomes twice its original scale.
        /// </summary>
        internal void Grow(float factor)
        {
            factor = Mathf.Clamp(factor, 1f, 2.15f);
            // After clamping to 1 to 2.15, changes smaller than .00001 are ignored, so no bodies
            // are moved needlessly.
            if (Mathf.Abs(factor - Growth) < .00001f) return;
            Vector3 pivot = unit.Position;
            RaycastHit hit;
            // The ray reaches the current hip height plus one size; without a hit, the pivot stays
            // at the unit position.
            if (World.GroundBelow(pivot, hipHeight * Growth + Size, out hit))
                pivot.y = hit.point.y;
            // Positions are taken before the root scale changes, because rescaling the root moves
            // child transforms.
            Vector3[] startPositions = new Vector3[bodies.Count];
            for (int i = 0; i < bodies.Count; i++)
                startPositions[i] = bodies[i].Body
                    ? bodies[i].Body.position
                    : pivot;
            float relative = factor / Growth;
            root.localScale = rootScale * factor;
            for (int i = 0; i < bodies.Count; i++)
                if (bodies[i].Body)
                {
                    bodies[i].Body.position = pivot +
                        (startPositions[i] - pivot) * relative;
                    // Mass is scaled from the recorded original, rising linearly from 1x at factor
                    // 1 to 9x at 2.15; at 1.575 it is 5x.
                    bodies[i].Body.mass = bodies[i].Mass *
                        Mathf.Lerp(1f, 9f, (factor - 1f) / 1.15f);
                }
            foreach (JointState state in joints)
                if (state.Joint)
                {
                    SoftJointLimit limit = state.Linear;
                    // Linear limits are scaled from their recorded value, and anchors are reset to
                    // their recorded local values, which the root scale stretches in world space.
                    limit.limit *= factor;
                    state.Joint.linearLimit = limit;
                    state.Joint.anchor = state.Anchor;
                    state.Joint.connectedAnchor = state.ConnectedAnchor;
                }
            Growth = factor;
            R.Set(unit, "Scale", baseScale * factor);
            // Pushes the new transforms to the physics engine at once, so raycasts and contacts in
            // the same step see them.
            Physics.SyncTransforms();
        }

        internal void ReturnCorpse(float progress, float initialGrowth)
        {
            // Acts only on a disposed, dead unit with a finite progress value. It resizes the
            // corpse to the growth HulkAppearanceRules gives for the starting growth and the
            // progress.
            if (!disposed || unit == null || !unit.Unit || unit.Alive ||
                !HulkRules.Finite(progress)) return;
            Grow(HulkAppearanceRules.CorpseGrowth(initialGrowth, progress));
        }

        internal bool FindFloor()
        {
            // Two tests must pass: a ground hit within hip height times Growth plus .65 size, and
            // the unit being less than hip height times Growth plus .42 size above it. With
            // hipHeight 1, Growth 1 and Size 1, the ray reaches 1.65, but a hit 1.5 below still
            // fails the 1.42 test.
            Grounded = World.GroundBelow(unit.Position,
                hipHeight * Growth + Size * .65f,
                out Floor) && unit.Position.y - Floor.point.y <
                hipHeight * Growth + Size * .42f;
            return Grounded;
        }

        /// <summary>
        /// Holds the puppet upright toward facing. Ground support lifts the hips when grounded,
        /// torques turn the hips, torso and head toward their rest rotations under the heading, and
        /// CarryPart pulls the torso and head toward their rest offsets. Strength scales every
        /// gain, and zero or less does nothing.
        /// </summary>
        internal void Stabilize(Vector3 facing, float crouch = 1f,
            float lean = 0f, float strength = 1f, bool support = true)
        {
            if (!Puppet || !unit.Main || strength <= 0f) return;
            FindFloor();
            // The heading is the first of facing, the unit's forward and world forward whose
            // length is not near zero.
            Quaternion upright = Quaternion.LookRotation(facing.sqrMagnitude > .01f
                ? facing : unit.Forward.sqrMagnitude > .01f ? unit.Forward
                : Vector3.forward);
            if (Grounded && support)
            {
                Quaternion actual = unit.Main.rotation * Quaternion.Inverse(hipOffset);
                // The cosine between the hips' rest-corrected up and world up tells the support
                // how upright the body is.
                ground.Apply(Floor, hipHeight * Growth, crouch,
                    Vector3.Dot(actual * Vector3.up, Vector3.up), true, strength);
            }
            // Lean pitches the torso goal about its local x axis; the head goal leaves lean out.
            Quaternion torsoGoal = upright * Quaternion.Euler(lean, 0f, 0f);
            Rotate(unit.Main, torsoGoal * hipOffset, 80f * strength);
            if (Torso && Torso != unit.Main)
            {
                Rotate(Torso, torsoGoal * torsoOffset, 85f * strength);
                CarryPart(Torso, unit.Main,
                    unit.Main.position + torsoGoal * torsoPosition * Growth, strength);
            }
            if (Head && Head != Torso)
            {
                Rotate(Head, upright * headOffset, 48f * strength);
                Rigidbody parent = Torso ? (Rigidbody)Torso : unit.Main;
                CarryPart(Head, parent,
                    parent.position + upright * headPosition * Growth, strength);
            }
        }
        private static RigPoint P(Vector3 v)
        {
            // Converts a Unity vector into the RigPoint type taken by the rule classes.
            return new RigPoint(v.x, v.y, v.z);
        }
        /// <summary>
        /// Pulls part toward goal with an acceleration from HulkRigRules, based on the offset and
        /// on the velocity relative to parent. The opposite force goes on parent, so the pair
        /// changes posture without adding net momentum. Missing or kinematic bodies, or a part
        /// equal to its parent, are skipped, and a non-finite result is dropped.
        /// </summary>
        private static void CarryPart(Rigidbody part, Rigidbody parent,
            Vector3 goal, float strength)
        {
            if (!part || !parent || part == parent || part.isKinematic ||
                parent.isKinematic) return;
            RigPoint push = HulkRigRules.PostureAcceleration(
                P(goal - part.position), P(part.velocity - parent.velocity),
                strength);
            Vector3 acceleration = new Vector3(push.X, push.Y, push.Z) *
                part.mass;
            if (!HulkCombat.Finite(acceleration)) return;
            part.AddForce(acceleration, ForceMode.Force);
            parent.AddForce(-acceleration, ForceMode.Force);
        }

        /// <summary>
        /// Applies a spring-and-damper torque: the error angle in radians times force, minus six
        /// times the current spin, clamped to twice force. It is applied as acceleration, so mass
        /// does not matter. Example: force 80 and a 90 degree error at rest give about 125.7, under
        /// the 160 cap.
        /// </summary>
        private void Rotate(Rigidbody body, Quaternion goal, float force)
        {
            if (!body || body.isKinematic) return;
            Quaternion delta = goal * Quaternion.Inverse(body.rotation);
            delta.ToAngleAxis(out float angle, out Vector3 axis);
            // ToAngleAxis yields 0 to 360 degrees; wrapping values above 180 takes the short way
            // round, so 270 becomes -90.
            if (angle > 180f) angle -= 360f;
            if (!HulkRules.Finite(axis.x) || !HulkRules.Finite(angle)) return;
            Vector3 torque = axis * angle * Mathf.Deg2Rad * force -
                body.angularVelocity * 6f;
            body.AddTorque(Vector3.ClampMagnitude(torque, force * 2f),
                ForceMode.Acceleration);
        }

        internal bool Fallen(Vector3 facing)
        {
            // Counts as fallen when the hips' rest-corrected up is tilted more than about 65
            // degrees from vertical (cosine below .42). It also counts when torso and head exist
            // and the head is less than .28 size above the pelvis.
            if (!Puppet || !unit.Main || unit.Main.isKinematic) return false;
            Quaternion upright = Quaternion.LookRotation(
                facing.sqrMagnitude > .01f ? facing : unit.Forward,
                Vector3.up);
            float cosine = Vector3.Dot(
                unit.Main.rotation * Quaternion.Inverse(hipOffset) * Vector3.up,
                Vector3.up);
            bool seated = Torso && Head &&
                (Head.position - unit.Main.position).y < .28f * Size;
            return cosine < .42f || seated;
        }

        /// <summary>
        /// Stabilizes at full strength, steers the spin of hips, torso and head directly, drives
        /// horizontal velocity toward zero while keeping vertical motion, and runs a standing gait
        /// to place the feet.
        /// </summary>
        internal void Recover(Vector3 facing)
        {
            if (!Puppet || !unit.Main) return;
            Quaternion upright = Quaternion.LookRotation(
                facing.sqrMagnitude > .01f ? facing : unit.Forward, Vector3.up);
            Stabilize(facing, 1f, 0f, 1f, true);
            RecoverRotation(unit.Main, upright * hipOffset);
            RecoverRotation(Torso, upright * torsoOffset);
            RecoverRotation(Head, upright * headOffset);
            Vector3 velocity = unit.Main.velocity;
            unit.Drive(new Vector3(0f, velocity.y, 0f),
                22f * Time.fixedDeltaTime);
            Gait(facing, 0f, true, 1f);
        }

        /// <summary>
        /// Unlike Rotate, this sets angular velocity directly. The target is the error in radians
        /// times 7, capped at 7.5 radians per second; a 45 degree error gives about 5.5. Spin
        /// approaches the target by at most 32 radians per second per second of fixed time.
        /// </summary>
        private static void RecoverRotation(Rigidbody body, Quaternion goal)
        {
            if (!body || body.isKinematic) return;
            Quaternion delta = goal * Quaternion.Inverse(body.rotation);
            delta.ToAngleAxis(out float angle, out Vector3 axis);
            if (angle > 180f) angle -= 360f;
            if (!HulkRules.Finite(angle) || !HulkCombat.Finite(axis)) return;
            Vector3 velocity = Vector3.ClampMagnitude(
                axis * angle * Mathf.Deg2Rad * 7f, 7.5f);
            body.angularVelocity = Vector3.MoveTowards(body.angularVelocity,
                velocity, 32f * Time.fixedDeltaTime);
        }

        /// <summary>
        /// Moves along the flattened facing, first checking for ground .6 size ahead and a clear
        /// path .5 size beyond the torso. If either check fails, detours at plus and minus 32 and
        /// 64 degrees are tested farther out, at .65 size. If none passes, the unit is not driven.
        /// </summary>
        internal void Drive(Vector3 facing, float speed,
            UnitRef target = null)
        {
            if (!unit.Main || speed <= 0f) return;
            facing = UnitRef.Flat(facing).normalized;
            if (facing.sqrMagnitude < .01f) return;
            Vector3 body = Torso ? Torso.position : unit.Position;
            RaycastHit hit;
            if (!World.GroundBelow(unit.Position + facing * .6f * Size,
                hipHeight * Growth + Size, out hit) ||
                !World.ClearPath(unit, body,
                body + facing * .5f * Size, target, true))
            {
                bool found = false; float best = -1f;
                float[] angles = { 32f, -32f, 64f, -64f };
                foreach (float angle in angles)
                {
                    Vector3 candidate = Quaternion.AngleAxis(angle,
                        Vector3.up) * facing;
                    if (World.GroundBelow(unit.Position + candidate * .65f * Size,
                        hipHeight * Growth + Size, out hit) &&
                        World.ClearPath(unit, body,
                        body + candidate * .65f * Size, target, true))
                    {
                        // The dot product ranks detours: 32 degrees scores about .85 and 64
                        // degrees about .44. Because the comparison is strict, +32 wins over -32
                        // and +64 over -64 when both pass.
                        float score = Vector3.Dot(candidate, facing);
                        if (score > best)
                        {
                            best = score; chargeHeading = candidate;
                            found = true;
                        }
                    }
                }
                if (!found) return;
                // Detours run at 80 percent speed.
                facing = chargeHeading; speed *= .8f;
            }
            Vector3 velocity = facing * speed;
            // Vertical velocity is kept, so driving does not cancel gravity or a fall.
            velocity.y = unit.Main.velocity.y;
            unit.Drive(velocity, 55f * Time.fixedDeltaTime);
        }

        /// <summary>
        /// Pulls a limb toward point through HeroGroundSupport.Muscle, taking the reaction on the
        /// torso for arms and on the pelvis otherwise. The pelvis and kinematic limbs are never
        /// posed.
        /// </summary>
        internal void Pose(Rigidbody limb, Vector3 point, float force = 150f)
        {
            if (!limb || limb == unit.Main || limb.isKinematic) return;
            if (limb == Left || limb == Right)
            {
                Quaternion shoulderFacing = Quaternion.LookRotation(
                    unit.Forward.sqrMagnitude > .01f ? unit.Forward : Vector3.forward,
                    Vector3.up);
                // The shoulder sits .3 size sideways and .17 size up from the torso, or from .4
                // size above the unit position without a torso. Arm goals are clamped to .77 size
                // from it.
                Vector3 shoulder = (Torso ? Torso.position :
                    unit.Position + Vector3.up * .4f * Size) + shoulderFacing *
                    new Vector3(limb == Left ? -.3f : .3f, .17f, 0f) * Size;
                point = shoulder + Vector3.ClampMagnitude(
                    point - shoulder, .77f * Size);
            }
            HeroGroundSupport.Muscle(limb,
                (limb == Left || limb == Right) && Torso ? Torso : unit.Main,
                Point(limb), point, force);
        }

        /// <summary>
        /// Drives a striking limb toward a reach-limited point. HulkStrikeRules computes the
        /// acceleration from the offset, the limb's velocity relative to the parent at the hand
        /// point, and a wanted velocity. Equal and opposite forces at that point keep the strike
        /// internal to the body.
        /// </summary>
        internal void StrikePose(Rigidbody limb, Vector3 point,
            Vector3 velocity, float power = 240f)
        {
            Rigidbody parent = Torso ? Torso : unit.Main;
            if (!limb || !parent || limb == parent || limb.isKinematic ||
                parent.isKinematic || !HulkCombat.Finite(point) ||
                !HulkCombat.Finite(velocity)) return;
            point = WristGoal(unit, limb, parent, point, Size,
                limb == Left);
            Vector3 from = Point(limb);
            Vector3 relative = limb.GetPointVelocity(from) -
                parent.GetPointVelocity(from);
            RigPoint push = HulkStrikeRules.Acceleration(P(point - from),
                P(relative), P(velocity), power);
            Vector3 acceleration = new Vector3(push.X, push.Y, push.Z) *
                limb.mass;
            limb.AddForceAtPosition(acceleration, from, ForceMode.Force);
            parent.AddForceAtPosition(-acceleration, from, ForceMode.Force);
        }

        /// <summary>
        /// By default the shoulder sits .3 size sideways and .17 size up from parent, with reach
        /// .77 size. When the hand, upper arm and body joint chain is found and the measured length
        /// lies between .25 and 1.2 size, the real shoulder anchor and length are used instead.
        /// </summary>
        internal static Vector3 WristGoal(UnitRef u, Rigidbody limb,
            Rigidbody parent, Vector3 goal, float size, bool left)
        {
            Quaternion facing = Quaternion.LookRotation(
                u.Forward.sqrMagnitude > .01f ? u.Forward : Vector3.forward,
                Vector3.up);
            Vector3 shoulder = parent.position + facing *
                new Vector3(left ? -.3f : .3f, .17f, 0f) * size;
            float reach = .77f * size;
            var elbow = limb.GetComponent<ConfigurableJoint>();
            Rigidbody upperArm = elbow ? elbow.connectedBody : null;
            var shoulderJoint = upperArm ? upperArm.GetComponent<ConfigurableJoint>() : null;
            if (upperArm && upperArm != parent && shoulderJoint &&
                (shoulderJoint.connectedBody == parent ||
                shoulderJoint.connectedBody == u.Main))
            {
                Vector3 shoulderPoint = upperArm.transform.TransformPoint(
                    shoulderJoint.anchor);
                Vector3 elbowPoint = upperArm.transform.TransformPoint(
                    elbow.connectedAnchor);
                Vector3 wristPoint = limb.transform.TransformPoint(elbow.anchor);
                Vector3 wrist = NativeHeroRig.For(u).Point(limb);
                float strictReach = Vector3.Distance(shoulderPoint, elbowPoint) +
                    Vector3.Distance(wristPoint, wrist);
                if (HulkRules.Finite(strictReach) && strictReach > .25f * size &&
                    strictReach < 1.2f * size)
                {
                    shoulder = shoulderPoint;
                    // Keeping 96 percent of full length stops just short of a straight arm; for
                    // example, 0.35 plus 0.40 gives a reach of 0.72.
                    reach = strictReach * .96f;
                }
            }
            return shoulder + Vector3.ClampMagnitude(goal - shoulder, reach);
        }

        /// <summary>
        /// Both feet and arms follow a sine of phase, half a cycle apart, and are pulled with Pose.
        /// Phase advances at 3.2 radians per second up to speed 2, and above it at 7.2 plus .24
        /// times speed, so 8.4 at speed 5. Without ground, nothing moves.
        /// </summary>
        internal void Gait(Vector3 facing, float speed,
            bool arms = true, float crouch = 1f)
        {
            if (!FindFloor()) return;
            Vector3 lateral = Vector3.Cross(Vector3.up, facing);
            phase += Time.fixedDeltaTime * (speed > 2f ? 7.2f + speed * .24f : 3.2f);
            for (int side = 0; side < 2; side++)
            {
                float swing = Mathf.Sin(phase + side * Mathf.PI);
                // Feet lift only on the positive half of their swing and only above speed 1, by up
                // to .19 size.
                float lift = speed > 1f ? Mathf.Max(0f, swing) : 0f;
                Rigidbody foot = side == 0 ? FootL : FootR;
                float laterality = side == 0 ? -1f : 1f;
                // In a crouch, the feet slide forward in front of his mass
                // instead of remaining under his body.
                float steep = Mathf.Clamp01((.85f - crouch) / .57f);
                // steep is 0 for crouch .85 and above and 1 at crouch .28. At crouch .565 it is
                // .5, which widens the stance from .17 to .205 size and moves the feet .24 size
                // forward.
                Vector3 goal = unit.Position + lateral * laterality *
                    (.17f + .07f * steep) * Size +
                    facing * (swing * .26f * Mathf.Clamp01(speed / 6f) +
                    steep * .48f) * Size;
                // Foot height is the floor plus the support's sole offset for that side at the
                // current growth, plus the lift.
                goal.y = Floor.point.y + ground.Sole(side == 0, Growth) + lift * .19f * Size;
                Pose(foot, goal, 180f);
                if (arms)
                {
                    Vector3 shoulder = Torso ? Torso.position : unit.Position +
                        Vector3.up * .4f * Size;
                    // Arms hang .59 size out and .44 size below the shoulder and swing against the
                    // leg on the same side.
                    Pose(side == 0 ? Left : Right, shoulder +
                        lateral * laterality * .59f * Size +
                        Vector3.down * .44f * Size - facing * swing * .22f * Size, 110f);
                }
            }
            // A footstep effect fires when the sign of sin(phase) flips, above speed 3 and at most
            // once per .23 seconds. It is placed at the stepping foot's point dropped to floor
            // height.
            int step = Mathf.Sin(phase) > 0f ? 0 : 1;
            if (step != stepSide && speed > 3f && Time.time - lastStep > .23f)
            {
                stepSide = step; lastStep = Time.time;
                Rigidbody foot = step == 0 ? FootL : FootR;
                Vector3 point = foot ? Point(foot) : Floor.point;
                point.y = Floor.point.y;
                HulkEffects.Impact(point, .65f * Size,
                    HulkEffects.GroundColor(Floor), false);
            }
        }

        /// <summary>
        /// Sets non-finite velocities to zero, both linear and angular. Otherwise it caps linear
        /// speed at speed and spin at 9. While puppeted, it also forces detection back to
        /// continuous dynamic.
        /// </summary>
        internal void Limit(float speed = 30f)
        {
            foreach (BodyState state in bodies)
                if (state.Body && !state.Body.isKinematic)
                {
                    if (Puppet &&
                        state.Body.collisionDetectionMode !=
                        CollisionDetectionMode.ContinuousDynamic)
                        state.Body.collisionDetectionMode =
                            CollisionDetectionMode.ContinuousDynamic;
                    Vector3 velocity = state.Body.velocity;
                    if (!HulkRules.Finite(velocity.x) ||
                        !HulkRules.Finite(velocity.y) ||
                        !HulkRules.Finite(velocity.z))
                    {
                        state.Body.velocity = Vector3.zero;
                        state.Body.angularVelocity = Vector3.zero;
                    }
                    else
                    {
                        state.Body.velocity = Vector3.ClampMagnitude(velocity, speed);
                        state.Body.angularVelocity = Vector3.ClampMagnitude(
                            state.Body.angularVelocity, 9f);
                    }
                }
        }

        /// <summary>
        /// Runs once. Collision mode and angular limit are always restored. With restore, gravity,
        /// behaviour states, weapon values, joint drives, linear limits and anchor
        /// auto-configuration come back too. Growth and the current scale are not changed here.
        /// </summary>
        internal void Dispose(bool restore)
        {
            if (disposed) return;
            disposed = true;
            Puppet = false;
            ground.Dispose();
            foreach (BodyState state in bodies)
                if (state.Body)
                {
                    state.Body.collisionDetectionMode =
                        state.Body.isKinematic
                        ? CollisionDetectionMode.ContinuousSpeculative : state.Mode;
                    state.Body.maxAngularVelocity = state.Angular;
                    if (restore) state.Body.useGravity = state.Gravity;
                }
            if (restore)
            {
                foreach (var pair in muscles)
                    if (pair.Key) pair.Key.enabled = pair.Value;
                foreach (var pair in weaponDamage)
                    if (pair.Key) R.Set(pair.Key, "damage", pair.Value);
                foreach (JointState state in joints)
                    if (state.Joint)
                    {
                        state.Joint.angularXDrive = state.X;
                        state.Joint.angularYZDrive = state.YZ;
                        state.Joint.slerpDrive = state.Slerp;
                        SoftJointLimit limit = state.Linear;
                        // The recorded limit is scaled by the current Growth, in the same way Grow
                        // sets it.
                        limit.limit *= Growth;
                        state.Joint.linearLimit = limit;
                        state.Joint.autoConfigureConnectedAnchor = state.Auto;
                    }
            }
            muscles.Clear();
            weaponDamage.Clear();
        }

        /// <summary>
        /// Per-body snapshot: values taken at construction, plus the Combat fields filled by
        /// CaptureCombatState.
        /// </summary>
        private sealed class BodyState
        {
            internal Rigidbody Body;
            internal float Mass, Angular, Drag, AngularDrag;
            internal CollisionDetectionMode Mode;
            internal RigidbodyConstraints Constraints,
                CombatConstraints;
            internal bool Kinematic, Gravity, Collisions,
                CombatKinematic, CombatCollisions;
        }
        /// <summary>
        /// Per-joint snapshot of the drives, linear limit, anchor auto-configuration and anchors,
        /// taken at construction.
        /// </summary>
        private sealed class JointState
        {
            internal ConfigurableJoint Joint;
            internal JointDrive X, YZ, Slerp;
            internal SoftJointLimit Linear;
            internal bool Auto;
            internal Vector3 Anchor, ConnectedAnchor;
        }
    }
}
