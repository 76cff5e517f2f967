/*
 * Takes over a unit's ragdoll and moves it with physics. The constructor records each rigidbody's
 * and configurable joint's settings, plus the rest rotations of the hips, torso, head and hands
 * relative to the facing direction. Begin disables a fixed set of behaviours and removes joint
 * drive torque, and EnsureAuthority repeats that whenever it is called. Per-step callers then use
 * Stabilize, Drive, Hover, Gait, Pose and Limit, while Grow rescales around the floor and Dispose
 * hands the recorded settings back once. With the physical skin, limb points, foot height and limb
 * muscles go through the native rig and a HeroGroundSupport instance instead of raw body
 * positions.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace MarvelPrototype
{
    internal sealed class IronManMotor
    {
        /// <summary>
        /// Settings of one rigidbody taken at construction; Dispose puts back the angular limit,
        /// collision mode and (physical skin only) gravity, and Mass is the base that Grow
        /// multiplies.
        /// </summary>
        private sealed class BodyInfo
        {
            internal Rigidbody Body;
            internal float Mass, Angular;
            internal CollisionDetectionMode Mode;
            internal bool Gravity;
        }
        /// <summary>
        /// Settings of one joint taken at construction; Dispose restores the drives, limit and
        /// auto-configure flag, while Grow resets the anchors to these values and scales Linear
        /// from the recorded limit.
        /// </summary>
        private sealed class JointInfo
        {
            internal ConfigurableJoint Joint;
            internal JointDrive X, YZ, Slerp;
            internal SoftJointLimit Linear;
            internal bool Auto;
            internal Vector3 Anchor, ConnectedAnchor;
        }
        private readonly UnitRef unit;
        private readonly Transform root;
        private readonly Vector3 originalScale;
        private readonly float baseSize;
        /// <summary>
        /// Scale at construction times Growth; with baseSize 1.2 and Growth 1.5, Size is 1.8, and
        /// most distances below are multiples of it.
        /// </summary>
        internal float Size { get { return baseSize * Growth; } }
        /// <summary>
        /// Rest height of the main body above the floor at Growth 1; every use multiplies it by
        /// Growth.
        /// </summary>
        private readonly float hipHeight;
        private readonly Quaternion hipRotation, torsoRotation, headRotation, leftRotation, rightRotation;  // rest pose relative to facing, captured at construct
        private float gait = 0f;
        private bool begun, disposed;
        private readonly bool physical;
        private readonly HeroGroundSupport ground;
        private readonly NativeHeroRig native;
        private readonly List<BodyInfo> bodies = new List<BodyInfo>();
        private readonly List<JointInfo> joints = new List<JointInfo>();
        private readonly Dictionary<Behaviour, bool> behaviors = new Dictionary<Behaviour, bool>();
        private readonly Dictionary<Behaviour, float> weaponDamage = new Dictionary<Behaviour, float>();
        /// <summary>
        /// Scale factor relative to construction; Grow keeps it within 1 to 2.05.
        /// </summary>
        internal float Growth = 1f;
        internal readonly Rigidbody Left, Right, FootL, FootR, Torso, Head;
        /// <summary>
        /// Both are overwritten by each FindFloor call and read right after by Stabilize and Gait.
        /// </summary>
        internal bool Grounded;
        internal RaycastHit Floor;

        internal IronManMotor(UnitRef u, bool physicalSkin = false)
        {
            physical = physicalSkin;
            if (physical) u.UsePelvis();
            unit = u;
            root = u.Unit.transform;
            originalScale = root.localScale;
            baseSize = u.Scale;
            if (physicalSkin)
            {
                // With the physical skin all six limb bodies come from the native rig; otherwise
                // they are looked up from the unit's parts.
                native = NativeHeroRig.For(u);
                Torso = native.Torso;
                Head = native.Head;
                Left = native.Left;
                Right = native.Right;
                FootL = native.FootL;
                FootR = native.FootR;
            }
            else
            {
                Torso = HulkMotor.Body(u.Torso);
                Head = HulkMotor.Body(u.Head);
                Left = FindHand(u, true, null);
                // Left is passed as the excluded body, so the right hand cannot resolve to the
                // same rigidbody as the left.
                Right = FindHand(u, false, Left);
                FootL = HulkMotor.Body(u.LeftFoot);
                FootR = HulkMotor.Body(u.RightFoot);
            }
            // World forward is used when the unit's forward is near zero, because LookRotation
            // needs a non-zero direction; rest rotations are stored as inverse(facing) * rotation
            // so goals can later be rebuilt as newFacing * rest.
            Quaternion facing = Quaternion.LookRotation(u.Forward.sqrMagnitude > .01f ? u.Forward : Vector3.forward);
            hipRotation = Quaternion.Inverse(facing) * u.Main.rotation;
            // A missing torso or head falls back to the hip rest rotation, and a missing hand to
            // identity.
            torsoRotation = Torso != null ? Quaternion.Inverse(facing) * Torso.rotation : hipRotation;
            headRotation = Head != null ? Quaternion.Inverse(facing) * Head.rotation : hipRotation;
            leftRotation = Left != null ? Quaternion.Inverse(facing) * Left.rotation : Quaternion.identity;
            rightRotation = Right != null ? Quaternion.Inverse(facing) * Right.rotation : Quaternion.identity;
            if (physical)
            {
                ground = new HeroGroundSupport(u, native);
                hipHeight = ground.Height;
            }
            else
            {
                RaycastHit hit;
                // A probe 4×scale long measures the hip height and clamps it to 0.8–1.22×scale;
                // with scale 1 and the unit 1.5 above the hit this gives 1.22, and with no ground
                // it is 1.02×scale.
                hipHeight = World.GroundBelow(u.Position, 4f * baseSize, out hit)
                    ? Mathf.Clamp(u.Position.y - hit.point.y, .8f * baseSize, 1.22f * baseSize)
                    : 1.02f * baseSize;
            }
            // Null entries are skipped, so indexes in bodies do not line up with u.Bodies.
            foreach (var body in u.Bodies)
                if (body != null)
                    bodies.Add(new BodyInfo { Body = body, Mass = body.mass, Angular = body.maxAngularVelocity, Mode = body.collisionDetectionMode, Gravity = body.useGravity });
            foreach (var joint in u.Unit.GetComponentsInChildren<ConfigurableJoint>(true))
                joints.Add(new JointInfo
                {
                    Joint = joint, X = joint.angularXDrive, YZ = joint.angularYZDrive, Slerp = joint.slerpDrive,
                    Linear = joint.linearLimit, Auto = joint.autoConfigureConnectedAnchor,
                    Anchor = joint.anchor, ConnectedAnchor = joint.connectedAnchor
                });
        }

        /// <summary>
        /// Uses the hand part's own body only if it differs from the excluded, main, torso and head
        /// bodies and lies within 0.18×scale of the part; otherwise it picks the unit body on the
        /// requested side nearest the part, and the result can be null.
        /// </summary>
        private static Rigidbody FindHand(UnitRef u, bool left, Rigidbody taken)
        {
            Transform part = u.Hand(left);
            Rigidbody body = HulkMotor.Body(part);
            if (part != null && body != null && body != taken && body != u.Main &&
                body != HulkMotor.Body(u.Torso) && body != HulkMotor.Body(u.Head) &&
                Vector3.Distance(part.position, body.position) < .18f * u.Scale) return body;
            // side is up × forward; for forward (0,0,1) it is (1,0,0), so sign -1 keeps bodies on
            // the left.
            Vector3 side = Vector3.Cross(Vector3.up, u.Forward);
            float sign = left ? -1f : 1f;
            return u.Bodies.Where(x => x != null && x != taken && x != u.Main && x != HulkMotor.Body(u.Torso) &&
                x != HulkMotor.Body(u.Head) && x.position.y > u.Position.y - .35f * u.Scale &&
                Vector3.Dot(x.position - u.Position, side) * sign > 0f)
                .OrderBy(x => part == null ? 0f : Vector3.Distance(x.position, part.position)).FirstOrDefault();
        }

        internal UnityEngine.Vector3 Point(UnityEngine.Rigidbody body)
        {
            // Without the physical skin a missing body falls back to the unit position.
            if (!physical) return body != null ? body.position : unit.Position;
            return native.Point(body);
        }

        internal UnityEngine.Vector3 Hand(bool left) { return Point(left ? Left : Right); }
        internal UnityEngine.Vector3 Foot(bool left) { return Point(left ? FootL : FootR); }

        /// <summary>
        /// Runs at most once and never after Dispose; each matched behaviour's enabled state is
        /// recorded before disabling so Dispose can restore it.
        /// </summary>
        internal void Begin()
        {
            if (begun || disposed) return;
            begun = true;
            foreach (var b in unit.Unit.GetComponentsInChildren<Behaviour>(true))
                if (b != null)
                {
                    string n = b.GetType().Name;
                    // Matching is by exact type name, so a subclass with a different name is left
                    // running.
                    if (n == "Balance" || n == "AnimationHandler" || n == "AnimationHandlerBase" || n == "Movement" ||
                        n == "WeaponHandler" || n == "UnitAI" || n == "CollisionWeapon")
                    { behaviors[b] = b.enabled; b.enabled = false;
                      // CollisionWeapon instances also get an entry in weaponDamage, which Dispose
                      // writes back on restore.
                      if (n == "CollisionWeapon") { weaponDamage[b] = R.Get<float>(b, "damage"); R.Set(b, "damage", 0f); } }
                }
            foreach (var j in joints) if (j.Joint != null)
            { j.Joint.autoConfigureConnectedAnchor = false;
              // Zero spring and zero maximum force leave the joints with no drive torque, so the
              // pose comes only from the forces and torques below.
              JointDrive soft = new JointDrive { positionSpring = 0f, positionDamper = .2f, maximumForce = 0f }; j.Joint.angularXDrive = j.Joint.angularYZDrive = j.Joint.slerpDrive = soft; }
            // Kinematic bodies are left alone; the 9 angular cap matches the one Limit enforces.
            foreach (var b in bodies) if (b.Body != null && !b.Body.isKinematic)
            {
                if (physical) b.Body.useGravity = true;
                b.Body.maxAngularVelocity = 9f;
                b.Body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            }
        }

        /// <summary>
        /// Repeats Begin's behaviour, weapon, gravity and joint changes, but only on behaviours
        /// Begin recorded; does nothing before Begin or after Dispose.
        /// </summary>
        internal void EnsureAuthority()
        {
            if (!begun || disposed) return;
            foreach (var kv in behaviors) if (kv.Key != null) kv.Key.enabled = false;
            foreach (var kv in weaponDamage) if (kv.Key != null) R.Set(kv.Key, "damage", 0f);
            if (physical) foreach (var b in bodies) if (b.Body != null && !b.Body.isKinematic) b.Body.useGravity = true;
            foreach (var j in joints) if (j.Joint != null)
            {
                JointDrive soft = new JointDrive { positionSpring = 0f, positionDamper = .2f, maximumForce = 0f };
                j.Joint.angularXDrive = j.Joint.angularYZDrive = j.Joint.slerpDrive = soft;
            }
        }

        /// <summary>
        /// The default probe is hipHeight×Growth + 0.9×Size; with hipHeight 1.02 and Growth and
        /// Size 1, the probe is 1.92 long and Grounded needs a gap under 1.38. Floor is overwritten
        /// even when nothing is hit.
        /// </summary>
        internal bool FindFloor(float distance = 0f)
        {
            RaycastHit hit;
            bool found = World.GroundBelow(unit.Position, distance > 0f ? distance : hipHeight * Growth + .9f * Size, out hit);
            Floor = hit;
            Grounded = found && unit.Position.y - hit.point.y < hipHeight * Growth + .36f * Size;
            return found;
        }

        // Symmetric resize of a built body: each body keeps its offset from the
        // common pivot (the floor under the feet) scaled by factor/Growth.
        internal void Grow(float factor)
        {
            // The clamp rules out shrinking below construction size; an unchanged factor returns
            // early.
            factor = Mathf.Clamp(factor, 1f, 2.05f);
            if (Mathf.Abs(factor - Growth) < 1e-5f) return;
            Vector3 pivot = unit.Position;
            // Without floor within 10×Size the pivot stays at the unit position.
            if (FindFloor(10f * Size)) pivot.y = Floor.point.y;
            // Positions are captured before the root is rescaled; missing bodies get the pivot so
            // the array stays aligned with bodies.
            Vector3[] offset = bodies.Select(b => b.Body != null ? b.Body.position : pivot).ToArray();
            // The ratio is relative to the current Growth, so calls compose: 1→1.5 then 1.5→2
            // scales offsets by 1.5 and then by 4/3.
            float ratio = factor / Growth;
            root.localScale = originalScale * factor;
            for (int i = 0; i < bodies.Count; i++)
            {
                if (bodies[i].Body == null) continue;
                bodies[i].Body.position = pivot + (offset[i] - pivot) * ratio;
                // Mass goes from 1× base at factor 1 to 8.5× at 2.05; at 1.5, t≈0.476 and the
                // multiplier is about 4.57.
                bodies[i].Body.mass = bodies[i].Mass * Mathf.Lerp(1f, 8.5f, (factor - 1f) / (2.05f - 1f));
            }
            foreach (var j in joints) if (j.Joint != null)
            {
                // The limit is scaled from the recorded value, not the current one, so repeated
                // growth does not compound.
                SoftJointLimit lim = j.Linear; lim.limit *= factor; j.Joint.linearLimit = lim;
                j.Joint.anchor = j.Anchor; j.Joint.connectedAnchor = j.ConnectedAnchor;
            }
            Growth = factor;
            R.Set(unit, "Scale", Size);
            // Makes physics see the moved bodies and new scale before the next query.
            Physics.SyncTransforms();
        }

        /// <summary>
        /// Does nothing before Begin, after Dispose or with strength ≤ 0; vertical support runs
        /// only when supported and grounded, then hips, torso and head are torqued toward the
        /// facing.
        /// </summary>
        internal void Stabilize(Vector3 facing, float crouch = 1f, float lean = 0f, bool support = true, float strength = 1f)
        {
            if (!begun || disposed || strength <= 0f) return;
            FindFloor();
            if (support && Grounded)
            {
                if (physical)
                {
                    Quaternion now = unit.Main.rotation * Quaternion.Inverse(hipRotation);
                    // The fourth argument is the hips' uprightness: the dot of their current up
                    // with world up, 1 when upright.
                    ground.Apply(Floor, hipHeight * Growth, crouch,
                        Vector3.Dot(now * Vector3.up, Vector3.up), true, strength);
                }
                else
                {
                    // Spring of 55 on height error, damping of 8 on vertical speed, and minus
                    // gravity.y to cancel gravity, clamped to -22..65; an error of 0.1 at rest
                    // with gravity -9.81 gives 5.5 + 9.81 = 15.31.
                    float bias = Mathf.Clamp((Floor.point.y + hipHeight * Growth * Mathf.Clamp(crouch, .3f, 1.1f) - unit.Position.y) * 55f - unit.Main.velocity.y * 8f - Physics.gravity.y, -22f, 65f) * strength;
                    Accelerate(Vector3.up * bias);
                }
            }
            Quaternion goal = Quaternion.LookRotation(facing.sqrMagnitude > .01f ? facing : unit.Forward.sqrMagnitude > .01f ? unit.Forward : Vector3.forward);
            // Lean pitches the hips and torso, but not the head.
            Turn(unit.Main, goal * Quaternion.Euler(lean, 0f, 0f) * hipRotation, 85f * strength);
            Turn(Torso, goal * Quaternion.Euler(lean, 0f, 0f) * torsoRotation, 85f * strength);
            Turn(Head, goal * headRotation, 48f * strength);
        }

        /// <summary>
        /// PD torque: angle in radians times power minus 6× angular velocity, clamped to 2×power
        /// and applied as acceleration.
        /// </summary>
        private static void Turn(Rigidbody body, Quaternion goal, float power)
        {
            if (body == null || body.isKinematic) return;
            Quaternion delta = goal * Quaternion.Inverse(body.rotation);
            float angle; Vector3 axis; delta.ToAngleAxis(out angle, out axis);
            // ToAngleAxis returns 0–360, so 270 becomes -90 to turn the short way.
            if (angle > 180f) angle -= 360f;
            if (!IronManRules.Finite(angle) || !HulkCombat.Finite(axis)) return;
            body.AddTorque(Vector3.ClampMagnitude(axis * angle * Mathf.Deg2Rad * power - body.angularVelocity * 6f, power * 2f), ForceMode.Acceleration);
        }

        // Acceleration (not force) so mass does not fight the size.
        internal void Accelerate(Vector3 acceleration)
        {
            if (!HulkCombat.Finite(acceleration)) return;
            // Every non-kinematic body gets the same acceleration, capped at 70, so the ragdoll
            // moves as one.
            foreach (var b in bodies)
                if (b.Body != null && !b.Body.isKinematic) b.Body.AddForce(Vector3.ClampMagnitude(acceleration, 70f), ForceMode.Acceleration);
        }

        internal void Hover(Vector3 goal, Vector3 wanted)
        {
            Vector3 velocity = unit.Main.velocity;
            // Horizontal velocity error times 5; the vertical part comes from
            // IronManRules.HoverLift.
            Vector3 push = UnitRef.Flat(wanted - velocity) * 5f;
            push.y = IronManRules.HoverLift(unit.Position.y, velocity.y, goal.y, Physics.gravity.y);
            Accelerate(push);
        }

        internal void Drive(Vector3 direction, float speed, UnitRef target = null)
        {
            // A ground check and a clear chest path 0.65×Size ahead are required; if either fails,
            // ±32° then ±64° are tried in order, the first passing one is used at 70% speed, and
            // none passing means no drive.
            direction = UnitRef.Flat(direction).normalized;
            if (unit.Main == null || direction.sqrMagnitude < .01f) return;
            FindFloor();
            Vector3 chest = Torso != null ? Torso.position : unit.Position;
            RaycastHit floor;
            bool safe = World.GroundBelow(unit.Position + direction * .65f * Size, hipHeight * Growth + Size, out floor)
                && World.ClearPath(unit, chest, chest + direction * .65f * Size, target, true);
            if (!safe)
            {
                bool changed = false;
                foreach (float degrees in new[] { 32f, -32f, 64f, -64f })
                {
                    Vector3 candidate = Quaternion.AngleAxis(degrees, Vector3.up) * direction;
                    if (World.GroundBelow(unit.Position + candidate * .65f * Size, hipHeight * Growth + Size, out floor)
                        && World.ClearPath(unit, chest, chest + candidate * .65f * Size, target, true))
                    { direction = candidate; changed = true; break; }
                }
                if (!changed) return;
                speed *= .7f;
            }
            // The current vertical velocity is kept so driving does not fight support or gravity.
            Vector3 wanted = direction * speed; wanted.y = unit.Main.velocity.y;
            unit.Drive(wanted, 40f * Time.fixedDeltaTime);
        }

        internal void Pose(Rigidbody limb, Vector3 point, float power = 180f)
        {
            if (limb == null || limb == unit.Main || limb.isKinematic || !HulkCombat.Finite(point)) return;
            if (physical)
            {
                // Hands pull against the torso when it exists; feet and other limbs pull against
                // the main body.
                HeroGroundSupport.Muscle(limb,
                    (limb == Left || limb == Right) && Torso != null ? Torso : unit.Main,
                    Point(limb), point, power);
                return;
            }
            Vector3 groundVelocity = unit.Main.velocity;
            // Spring 105 and damping 15 on velocity relative to the main body, capped at power; a
            // limb 0.5 away at rest gets 52.5.
            Vector3 force = (point - limb.position) * 105f - (limb.velocity - groundVelocity) * 15f;
            limb.AddForce(Vector3.ClampMagnitude(force, power), ForceMode.Acceleration);
        }

        internal void AimPalm(bool left, Vector3 direction)
        {
            if (direction.sqrMagnitude > .01f)
                Turn(left ? Left : Right, Quaternion.LookRotation(direction.normalized, Vector3.up) * (left ? leftRotation : rightRotation), 55f);
        }

        internal void HandsDown(Vector3 facing)
        {
            Vector3 right = Vector3.Cross(Vector3.up, facing);
            // Without a torso the centre is 0.4×Size above the unit position; hands go 0.56×Size
            // to each side and 0.4×Size below it.
            Vector3 centre = Torso != null ? Torso.position : unit.Position + Vector3.up * .4f * Size;
            Pose(Left, centre - right * .56f * Size - Vector3.up * .4f * Size);
            Pose(Right, centre + right * .56f * Size - Vector3.up * .4f * Size);
        }

        internal void Gait(Vector3 facing, float speed, float crouch = 1f, bool air = false)
        {
            if (air)
            {
                // In the air the feet hang below with the right one 0.1×Size back, at a softer
                // power of 100.
                Pose(FootL, unit.Position - Vector3.up * .74f * Size + Vector3.Cross(Vector3.up, facing) * -.16f * Size, 100f);
                Pose(FootR, unit.Position - Vector3.up * .75f * Size + Vector3.Cross(Vector3.up, facing) * .16f * Size - facing * .1f * Size, 100f);
                return;
            }
            if (!FindFloor()) return;
            // Phase advances 3 rad/s when slow and 7 + 0.23×speed when moving; the feet run half a
            // cycle apart.
            gait += Time.fixedDeltaTime * (speed > 1f ? 7f + speed * .23f : 3f);
            Vector3 right = Vector3.Cross(Vector3.up, facing);
            // crouch 0.85 or more gives 0 and 0.3 gives 1; 0.575 gives 0.5, widening the stance
            // and moving the feet forward.
            float lift = Mathf.Clamp01((.85f - crouch) / .55f);
            for (int i = 0; i < 2; i++)
            {
                float side = i == 0 ? -1f : 1f, gaitStep = Mathf.Sin(gait + i * Mathf.PI);
                // Only the forward-swinging foot lifts, and only above speed 1.
                float arch = speed > 1f ? Mathf.Max(0f, gaitStep) : 0f;
                Vector3 p = unit.Position + right * side * (.17f + .07f * lift) * Size + facing * (gaitStep * .27f * Mathf.Clamp01(speed / 6f) + lift * .45f) * Size;
                p.y = Floor.point.y + (physical ? ground.Sole(i == 0, Growth) : .115f * Size) + arch * .2f * Size;
                Pose(i == 0 ? FootL : FootR, p, 185f);
            }
        }

        internal void Limit()
        {
            // Velocities are capped at 25, vertical speed to -15..10 after that, and angular speed
            // at 9; non-finite values are zeroed.
            foreach (var b in bodies)
                if (b.Body != null && !b.Body.isKinematic)
                {
                    if (begun && b.Body.collisionDetectionMode != CollisionDetectionMode.ContinuousDynamic)
                    { b.Body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic; }
                    Vector3 velocity = b.Body.velocity;
                    if (!HulkCombat.Finite(velocity) || !HulkCombat.Finite(b.Body.angularVelocity))
                    { b.Body.velocity = Vector3.zero; b.Body.angularVelocity = Vector3.zero; continue; }
                    velocity = Vector3.ClampMagnitude(velocity, 25f);
                    velocity.y = Mathf.Clamp(velocity.y, -15f, 10f);
                    b.Body.velocity = velocity;
                    b.Body.angularVelocity = Vector3.ClampMagnitude(b.Body.angularVelocity, 9f);
                }
        }

        internal void Dispose(bool restore, bool shrink = false)
        {
            if (disposed) return;
            // Grow(1) also resets masses to base; without shrink, masses and scale stay grown.
            if (shrink) Grow(1f);
            disposed = true;
            begun = false;
            if (ground != null) ground.Dispose();
            foreach (var b in bodies) if (b.Body != null)
            {
                b.Body.maxAngularVelocity = b.Angular;
                // Kinematic bodies get speculative continuous detection instead of the recorded
                // mode.
                b.Body.collisionDetectionMode = b.Body.isKinematic ? CollisionDetectionMode.ContinuousSpeculative : b.Mode;
                if (restore && physical) b.Body.useGravity = b.Gravity;
            }
            if (restore)
            {
                foreach (var kv in behaviors) if (kv.Key != null) kv.Key.enabled = kv.Value;
                foreach (var kv in weaponDamage) if (kv.Key != null) R.Set(kv.Key, "damage", kv.Value);
                foreach (var j in joints) if (j.Joint != null)
                {
                    j.Joint.angularXDrive = j.X;
                    j.Joint.angularYZDrive = j.YZ;
                    j.Joint.slerpDrive = j.Slerp;
                    // The limit is the recorded one times the current Growth, so it still matches
                    // an unshrunk body.
                    SoftJointLimit lim = j.Linear; lim.limit *= Growth; j.Joint.linearLimit = lim;
                    j.Joint.autoConfigureConnectedAnchor = j.Auto;
                }
            }
            // Both maps are cleared whether or not restore is set, so a dispose without restore
            // leaves those behaviours disabled.
            behaviors.Clear();
            weaponDamage.Clear();
        }
    }
}
