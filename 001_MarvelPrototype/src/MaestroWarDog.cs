/*
 * Turns a unit's existing avatar into a physically simulated dog that can be ridden. Build
 * disables the avatar's own behaviours, colliders, joints and renderers, makes its other
 * rigidbodies kinematic followers, and gives the main body colliders, a jointed jaw, four jointed
 * feet and cosmetic parts. Every 0.15 s Update picks a target and opens time windows for bites,
 * mounted passes, charges and leaps. FixedUpdate turns those windows into steering, suspension,
 * turning torque, foot forces, jaw motion and bite checks, and then moves the kinematic bodies
 * after the main one. Build must run first; until then the update methods only reset attack
 * timers, and after Stop they stay inert.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MarvelPrototype
{
    // Bound war dogs are a physical mobile cavalry unit. The original avatar's bodies
    // stay kinematic and follow a dynamic proxy body, which navigates, climbs, charges
    // and bites, and carries the saddle for a mounted rider.
    public sealed class MaestroWarDog : MonoBehaviour
    {
        internal UnitRef Self;
        internal MaestroController Owner;
        internal Rigidbody Body;
        internal bool Giant;
        internal bool Mounted;
        /// <summary>
        /// Scale for every offset, range and collider: 2.25 for a giant and 1.08 otherwise, set in
        /// Build.
        /// </summary>
        internal float Size;
        /// <summary>
        /// Floor point given to Build. An unmounted giant only targets enemies within guard * Size
        /// of it, measured horizontally, and walks back to it when it has no target.
        /// </summary>
        internal Vector3 Home;
        /// <summary>
        /// Copies of the last FixedUpdate decisions; nothing in this class reads them back.
        /// </summary>
        internal float LastSpeed;
        internal bool LastRendezvous;
        internal bool LastGrounded;
        internal bool LastNavigated;
        internal UnitRef Target;
        Rigidbody jaw;
        GameObject head;
        readonly Transform[] upper = new Transform[4];
        readonly Transform[] lower = new Transform[4];
        readonly Transform[] pupils = new Transform[2];
        readonly Rigidbody[] feet = new Rigidbody[4];
        readonly ConfigurableJoint[] joints = new ConfigurableJoint[4];
        readonly List<SpiderCollisionRelay> relays = new List<SpiderCollisionRelay>();
        /// <summary>
        /// Each avatar rigidbody other than Body, with its position and rotation in Body's local
        /// frame at build time. FixedUpdate moves each one so it keeps that pose relative to Body.
        /// </summary>
        readonly List<Tuple<Rigidbody, Vector3, Quaternion>> proxies = new List<Tuple<Rigidbody, Vector3, Quaternion>>();
        /// <summary>
        /// Ids of units already rammed in the current charge or pass window, so Contact knocks each
        /// victim at most once per window. Cleared whenever a new window opens.
        /// </summary>
        readonly HashSet<int> hit = new HashSet<int>();
        /// <summary>
        /// Horizontal heading the dog steers along and turns toward, at no more than 4 radians per
        /// second.
        /// </summary>
        Vector3 facing;
        Vector3 previousMouth;
        Vector3 passDirection;
        Vector3 avoidDirection;
        /// <summary>
        /// Next time Update may pick a target again and schedule attacks, at most every 0.15 s.
        /// </summary>
        float think;
        float nextBite;
        /// <summary>
        /// Start of the current bite. -100 keeps the jaw at rest and outside the 0.2–0.52 s bite
        /// window.
        /// </summary>
        float biteStart = -100f;
        float chargeUntil;
        float chargeReady;
        float jumpReady;
        float leapUntil;
        float phase;
        float passUntil;
        float passReady;
        float avoidUntil;
        /// <summary>
        /// Guard radius in Size units: 8 * 2.25 gives 18 world units for a giant.
        /// </summary>
        float guard = 8f;
        bool stopped;
        /// <summary>
        /// True once the current bite has landed or been cancelled, so one bite strikes at most one
        /// unit.
        /// </summary>
        bool bit;
        MaestroPhysicsGrip grip;
        float shakeEnd;
        /// <summary>
        /// Saddle point 0.63 * Size above the body centre along the body's own up axis, so it tilts
        /// with the body.
        /// </summary>
        internal Vector3 Seat { get { return Body.position + Body.rotation * new Vector3(0,.63f,0) * Size; } }
        /// <summary>
        /// True for an unmounted giant while the owner is in one of the three mounting phases. The
        /// dog then does not attack, and it only turns when a rendezvous gives it speed.
        /// </summary>
        bool WaitingForMount { get {
            return Giant && !Mounted && Owner && (Owner.Phases.Phase == MaestroPhase.Personal ||
                Owner.Phases.Phase == MaestroPhase.StandingToMount || Owner.Phases.Phase == MaestroPhase.Mounting);
        } }
        /// <summary>
        /// True when the dog must not act: it is stopped, the unit is missing or inactive, the body
        /// is missing or kinematic, the owner is not live, or no battle is running. It is also true
        /// when WebStatus reports shock, hold or a physics override.
        /// </summary>
        bool Interrupted { get {
            if (stopped || Self == null || !Self.Active || !Body || Body.isKinematic || !Owner || !Owner.Live || !Owner.BattleStarted || !World.InBattle) return true;
            WebStatus w = Self.Unit.GetComponent<WebStatus>(); return w && (w.Shock || w.Held || w.PhysicsOverrides > 0);
        } }

        /// <summary>
        /// Ends any bite or movement window at once. Resetting previousMouth to the current mouth
        /// keeps the next sweep from spanning the gap.
        /// </summary>
        void CancelAttack()
        {
            biteStart = -100f; bit = true; chargeUntil = leapUntil = passUntil = avoidUntil = 0;
            hit.Clear(); if (Body) previousMouth = Mouth;
        }
        /// <summary>
        /// Keeps the grip while the dog is uninterrupted, inside the shake time and still valid
        /// within 2.7 * Size. Otherwise it releases the grip. If the shake simply ran out while the
        /// victim is alive, dynamic and close, the victim is also flung.
        /// </summary>
        void ServiceGrip(bool interrupted)
        {
            if (grip == null) return;
            if (!interrupted && Time.time < shakeEnd && grip.Valid(Self, 2.7f * Size)) return;
            MaestroPhysicsGrip old = grip; grip = null; UnitRef victim = old.Victim;
            bool fling = !interrupted && Time.time >= shakeEnd && victim != null && victim.Alive &&
                old.Body && !old.Body.isKinematic && Vector3.Distance(Self.Position, victim.Position) < 2.7f * Size;
            old.Release();
            // The throw goes along the dog's facing at 9 units, with a 2-unit upward part.
            if (fling) victim.AddVelocity(facing * 9 + Vector3.up * 2, 12);
        }

        // Clears targeting and attack state so the dog can be saddled.
        internal void PrepareForMount()
        {
            // Unlike CancelAttack, this also drops the target, so the dog holds still for the
            // rider until targeting resumes.
            Target = null; chargeUntil = leapUntil = passUntil = avoidUntil = 0; biteStart = -100f; bit = true;
            // Release is called before the reference is dropped, because nothing else keeps the
            // grip.
            if (grip != null) grip.Release(); grip = null;
        }
        /// <summary>
        /// Makes Body, jaw and feet fully dynamic and wakes them. Does nothing before Build or
        /// after Stop.
        /// </summary>
        internal void Activate()
        {
            if (stopped || !Body) return;
            // ContinuousDynamic is not supported on kinematic bodies. The mode is therefore
            // speculative while each body is switched over, and set back to ContinuousDynamic once
            // the body is dynamic.
            foreach (Rigidbody b in new [] { Body, jaw }.Concat(feet))
                if (b) { b.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative; b.isKinematic = false;
                    b.constraints = RigidbodyConstraints.None; b.useGravity = true; b.detectCollisions = true;
                    b.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic; b.WakeUp(); }
            Launcher.LogInfo("MAESTRO_DOG_ACTIVE unit=" + Self.Id + ", mounted=" + Mounted + ", constraints=" + Body.constraints);
        }
        /// <summary>
        /// passReady and think are set to now so a pass and a target pick can happen on the next
        /// checks.
        /// </summary>
        internal void BeginRide() { Mounted = true; PrepareForMount(); Activate(); passReady = think = Time.time; }

        /// <summary>
        /// Rebuilds the unit in place: it silences the avatar, makes its other bodies kinematic,
        /// gives Body physics and colliders, and adds the jaw, feet, eyes, legs and tail as
        /// children of Body.
        /// </summary>
        internal void Build(MaestroController owner, UnitRef u, bool giant, Vector3 floor)
        {
            Owner = owner; Self = u; Giant = giant; Size = giant ? 2.25f : 1.08f; Home = floor;
            // Falls back to the owner's facing when the unit's forward vector is near zero.
            Body = u.Main; facing = u.Forward.sqrMagnitude > .01f ? u.Forward : owner.Facing;
            // War Dog armor is provided by textured asymmetric segment primitives below.
            // Remove the visible heavy horse-equipment renderers from the replacement avatar.
            NativeEquipmentVisibility.Attach(u);
            // Keep only non-simulation cosmetics from the kinematic shell. Its walker,
            // locomotion, joint-animation, AI, weapon and collision components would pull,
            // animate or damage the replacement physical proxy.
            foreach (Behaviour behaviour in u.Unit.GetComponentsInChildren<Behaviour>(true))
                if (behaviour) { string n = behaviour.GetType().Name;
                    // Components are matched by type name alone.
                    if (n == "Balance" || n == "Movement" || n == "AnimationHandler" || n == "AnimationHandlerBase" ||
                        n == "AnimationJoint" || n == "UnitAI" || n == "WeaponHandler" || n == "CollisionWeapon")
                        behaviour.enabled = false; }
            // Avatar joints are unlinked, freed and given empty drives, so they exert no force
            // between the kinematic followers.
            foreach (ConfigurableJoint j in u.Unit.GetComponentsInChildren<ConfigurableJoint>(true))
            {
                j.connectedBody = null; j.xMotion = j.yMotion = j.zMotion = ConfigurableJointMotion.Free;
                j.angularXMotion = j.angularYMotion = j.angularZMotion = ConfigurableJointMotion.Free;
                j.slerpDrive = j.angularXDrive = j.angularYZDrive = j.xDrive = j.yDrive = j.zDrive = new JointDrive();
                j.projectionMode = JointProjectionMode.None; j.enableCollision = false;
            }
            foreach (Collider c in u.Unit.GetComponentsInChildren<Collider>(true)) c.enabled = false;
            foreach (Renderer r in u.Unit.GetComponentsInChildren<Renderer>(true))
                if (r is MeshRenderer || r is SkinnedMeshRenderer) r.enabled = false;
            // Offsets are taken in Body's frame before Body is moved below, so each follower keeps
            // its pose relative to the body.
            foreach (Rigidbody rb in u.Bodies)
                if (rb && rb != Body) { rb.isKinematic = true; rb.detectCollisions = false; rb.useGravity = false;
                    proxies.Add(Tuple.Create(rb, Quaternion.Inverse(Body.rotation) * (rb.position - Body.position),
                        Quaternion.Inverse(Body.rotation) * rb.rotation)); }

            // The body starts 1.09 * Size above the floor, the same height the suspension in
            // FixedUpdate holds.
            Body.position = floor + Vector3.up * 1.09f * Size; Body.rotation = Quaternion.LookRotation(facing);
            Body.isKinematic = false; Body.constraints = RigidbodyConstraints.None;
            Body.detectCollisions = true; Body.useGravity = true; Body.mass = giant ? 155 : 18;
            Body.drag = .08f; Body.angularDrag = 1; Body.maxAngularVelocity = 3;
            Body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            // Direction 2 lays the capsule along local z, the body's length.
            CapsuleCollider bodyCollider = Body.gameObject.AddComponent<CapsuleCollider>(); bodyCollider.direction = 2;
            // Sizes are divided by the lossy scale because collider dimensions are local;
            // Max(.001) avoids dividing by zero. At scale 1 and Size 1.08, the radius is .594 and
            // the height 2.46.
            bodyCollider.radius = .55f * Size / Mathf.Max(.001f, Mathf.Max(Mathf.Abs(Body.transform.lossyScale.x), Mathf.Abs(Body.transform.lossyScale.y)));
            bodyCollider.height = 2.28f * Size / Mathf.Max(.001f, Mathf.Abs(Body.transform.lossyScale.z)); bodyCollider.center = Vector3.zero;
            // The dynamic body is the unit's authoritative avatar. Colliders live on
            // the body itself so movement logic, ODM identity, and the rider all use
            // one contact point.
            // Keep the popular horse-like silhouette: a body mesh plus a separate
            // head and jaw. However, the actual dynamic body owns the collider and
            // ConfigurableJoint; cosmetic parts below move as an attached avatar.
            GameObject mesh = MaestroAssets.Part("DogBody", Body.transform, Size);
            mesh.transform.localPosition = Vector3.zero; mesh.transform.rotation = Body.rotation;
            GameObject armor = MaestroAssets.Part("DogArmor", Body.transform, Size);
            armor.transform.position = Body.position; armor.transform.rotation = Body.rotation;
            head = MaestroAssets.Part("DogHead", Body.transform, Size);
            head.transform.position = Body.position + Body.rotation * new Vector3(0, .12f, 1.12f) * Size;
            head.transform.rotation = Body.rotation;
            for (int side = 0; side < 2; side++)
            {
                float s = side == 0 ? -1 : 1;
                GameObject eye = MaestroAssets.Part("DogEye", head.transform, Size);
                eye.transform.localPosition = new Vector3(s * .285f, .27f, .39f); eye.transform.localRotation = Quaternion.identity;
                GameObject pupil = MaestroAssets.Part("DogPupil", eye.transform, Size);
                pupil.transform.localPosition = new Vector3(0, -.015f, .095f); pupil.transform.localRotation = Quaternion.identity;
                pupils[side] = pupil.transform;
            }
            // The head's contact box sits on Body itself, so head hits count as body contact.
            // InverseTransformPoint converts the world offset into Body's local space.
            BoxCollider cheek = Body.gameObject.AddComponent<BoxCollider>();
            cheek.center = Body.transform.InverseTransformPoint(Body.position + Body.rotation * new Vector3(0, .13f, 1.22f) * Size);
            cheek.size = new Vector3(.74f * Size / Mathf.Max(.001f, Mathf.Abs(Body.transform.lossyScale.x)),
                .66f * Size / Mathf.Max(.001f, Mathf.Abs(Body.transform.lossyScale.y)),
                .91f * Size / Mathf.Max(.001f, Mathf.Abs(Body.transform.lossyScale.z)));
            GameObject jawPart = MaestroAssets.Part("DogJaw", Body.transform, Size);
            jawPart.transform.position = head.transform.position + Body.rotation * new Vector3(0, -.22f, .18f) * Size;
            jawPart.transform.rotation = Body.rotation;
            // Jaw and feet each weigh 7% of the body: 1.26 for a normal dog and 10.85 for a giant.
            jaw = jawPart.AddComponent<Rigidbody>(); jaw.mass = Body.mass * .07f; jaw.useGravity = true;
            jaw.maxAngularVelocity = 5; jaw.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            BoxCollider jawCollider = jawPart.AddComponent<BoxCollider>(); jawCollider.center = new Vector3(0, -.06f, .30f); jawCollider.size = new Vector3(.50f, .15f, .68f);
            // The jaw joint only pitches, within ±18°. Its spring, which scales with body mass,
            // pulls it back to rest.
            ConfigurableJoint jj = jawPart.AddComponent<ConfigurableJoint>(); jj.autoConfigureConnectedAnchor = false;
            jj.connectedBody = Body; jj.anchor = Vector3.zero; jj.connectedAnchor = Body.transform.InverseTransformPoint(jawPart.transform.position);
            jj.xMotion = jj.yMotion = jj.zMotion = ConfigurableJointMotion.Locked; jj.angularXMotion = ConfigurableJointMotion.Limited;
            jj.angularYMotion = jj.angularZMotion = ConfigurableJointMotion.Locked;
            jj.lowAngularXLimit = new SoftJointLimit { limit = -18 }; jj.highAngularXLimit = new SoftJointLimit { limit = 18 };
            jj.angularXDrive = new JointDrive { positionSpring = Body.mass * 10, positionDamper = Body.mass * 2, maximumForce = Body.mass * 25 };
            jj.enableCollision = false;
            // Feet 0 and 1 are the front pair (end .82) and 2 and 3 the rear pair. Even indices
            // are on the left (side -1).
            for (int i = 0; i < 4; i++)
            {
                float side = i % 2 == 0 ? -1 : 1, end = i < 2 ? .82f : -.78f;
                GameObject foot = MaestroAssets.Part("DogFoot", Body.transform, Size);
                foot.transform.position = floor + Body.rotation * new Vector3(side * .76f, .11f, end) * Size; foot.transform.rotation = Body.rotation;
                Rigidbody rb = foot.AddComponent<Rigidbody>(); feet[i] = rb; rb.mass = Body.mass * .07f; rb.useGravity = true;
                rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic; rb.maxAngularVelocity = 4;
                BoxCollider col = foot.AddComponent<BoxCollider>(); col.center = new Vector3(0, 0, .065f); col.size = new Vector3(.34f, .22f, .48f);
                ConfigurableJoint j = foot.AddComponent<ConfigurableJoint>(); joints[i] = j;
                j.autoConfigureConnectedAnchor = false; j.connectedBody = Body; j.anchor = Vector3.zero;
                j.connectedAnchor = Body.transform.InverseTransformPoint(rb.position);
                j.xMotion = j.yMotion = j.zMotion = ConfigurableJointMotion.Limited;
                // Each foot may drift .52 * Size from its anchor, 1.17 units for a giant.
                j.linearLimit = new SoftJointLimit { limit = .52f * Size };
                j.angularXMotion = j.angularYMotion = j.angularZMotion = ConfigurableJointMotion.Limited;
                j.lowAngularXLimit = new SoftJointLimit { limit = -32 }; j.highAngularXLimit = new SoftJointLimit { limit = 32 };
                j.angularYLimit = j.angularZLimit = new SoftJointLimit { limit = 32 };
                j.rotationDriveMode = RotationDriveMode.Slerp;
                j.slerpDrive = new JointDrive { positionSpring = Body.mass * 10, positionDamper = Body.mass * 2, maximumForce = Body.mass * 25 };
                upper[i] = MaestroAssets.Part("DogUpperLeg", Body.transform, Size).transform;
                lower[i] = MaestroAssets.Part("DogLowerLeg", Body.transform, Size).transform;
            }
            GameObject tail = MaestroAssets.Part("DogTail", Body.transform, Size);
            tail.transform.position = Body.position - Body.rotation * Vector3.forward * Size;
            tail.transform.rotation = Body.rotation * Quaternion.Euler(-105,0,0);
            // Disables collisions between every pair of the unit's colliders, the new ones
            // included, so body, cheek, jaw and feet never push each other. The cost grows with
            // the square of the collider count.
            foreach (Collider now in u.Unit.GetComponentsInChildren<Collider>(true))
                foreach (Collider old in u.Unit.GetComponentsInChildren<Collider>(true))
                    if (now && old && now != old) Physics.IgnoreCollision(now, old, true);
            // The front pair is reported as the unit's left and right feet.
            u.Torso = u.Hip = Body.transform; u.Head = head.transform; u.LeftFoot = feet[0].transform; u.RightFoot = feet[1].transform;
            R.Set(u, "Scale", Size);
            // Collisions on the body, jaw and each foot are routed to Contact.
            foreach (Rigidbody rb in new [] { Body, jaw }.Concat(feet)) if (rb) { SpiderCollisionRelay relay = rb.gameObject.AddComponent<SpiderCollisionRelay>(); relay.Hit = Contact; relays.Add(relay); }
            previousMouth = Mouth; LegVisuals(Body.rotation); if (giant) MaestroThroneGuard.Bind(owner, u);
        }
        /// <summary>
        /// Tip of the jaw, .60 forward in its local frame; falls back to the body centre when the
        /// jaw is gone.
        /// </summary>
        Vector3 Mouth { get { return jaw ? jaw.transform.TransformPoint(new Vector3(0, 0, .60f)) : Body.position; } }

        void Update()
        {
            // The grip is serviced even when the dog is interrupted, so that it is let go.
            bool interrupted = Interrupted || WaitingForMount; ServiceGrip(interrupted);
            if (interrupted) CancelAttack(); if (stopped || Self == null) return;
            if (!Self.Alive || !Owner || !Owner.Live) { Stop(); return; }
            // Outside battle, the dog stops only if the owner's battle had already started; before
            // that it just waits.
            if (!World.InBattle) { if (Owner.BattleStarted) Stop(); return; }
            if (interrupted || Time.time < think) return; think = Time.time + .15f;
            // A mounted dog follows the owner's live, unprotected target. Otherwise it picks the
            // nearest enemy within 10000 when mounted, guard * Size (18) for a giant, or 90. An
            // unmounted giant also needs the enemy within guard * Size of Home.
            Target = Mounted && Owner.Target != null && Owner.Target.Alive && !MaestroThroneGuard.Protected(Owner.Target)
                ? Owner.Target : World.Enemies(Self, Self.Position, Mounted ? 10000 : Giant ? (guard * Size) : 90)
                .Where(t => !Giant || Mounted || UnitRef.Flat(t.Position - Home).magnitude < guard * Size)
                .OrderBy(t => (t.Position - Self.Position).sqrMagnitude).FirstOrDefault();
            if (Target == null) return;
            float d = UnitRef.Flat(Target.Position - Self.Position).magnitude;
            // A bite opens within 2.3 * Size horizontally (2.48 for a normal dog), then cools down
            // for 1.15 s for a giant or .85 s otherwise.
            if (d < 2.3f * Size && Time.time >= nextBite) { biteStart = Time.time; nextBite = Time.time + (Giant ? 1.15f : .85f); bit = false; }
            // A mounted pass opens within 3.8 * Size (8.55 for a giant). It runs in a fixed
            // direction for 1.05 s, counts as a charge for ramming, and can start again after 2.8
            // s.
            if (Mounted && d < 3.8f * Size && Time.time >= passReady && Time.time >= passUntil) { passDirection = UnitRef.Flat(Target.Position - Self.Position).normalized; if (passDirection.sqrMagnitude < .01f) passDirection = facing; passUntil = Time.time + 1.05f; passReady = Time.time + 2.8f; chargeUntil = passUntil; hit.Clear(); }
            // A charge opens between 3.5 * Size and 18 units away, lasts .9 s and cools down for 7
            // s. Unmounted giants never charge.
            if (Time.time >= passUntil && d > 3.5f * Size && d < 18 && Time.time >= chargeReady && (!Giant || Mounted)) { chargeUntil = Time.time + .9f; chargeReady = Time.time + 7; hit.Clear(); }
            // A leap needs the target 15 to 26 units away with a clear path, and floor no more
            // than 1.5 * Size below.
            if (Time.time >= passUntil && d > 15 && d < 26 && Time.time >= jumpReady && (!Giant || Mounted) && World.ClearPath(Self, Self.Position, Target.Position, Target, true)) {
                RaycastHit floor;
                if (World.GroundBelow(Self.Position, 1.6f * Size, out floor) && Self.Position.y - floor.point.y < 1.5f * Size) {
                    Vector3 impulse = HulkCombat.Ballistic(Self.Position, Target.Position, Giant ? 12 : 11, 7);
                    // Launch speed is capped at 18. leapUntil makes FixedUpdate treat the body as
                    // airborne for .5 s, so the suspension does not fight the jump.
                    Body.velocity = Vector3.ClampMagnitude(impulse, 18); leapUntil = Time.time + .5f; jumpReady = Time.time + 9;
                }
            }
        }

        void FixedUpdate()
        {
            bool interrupted = Interrupted, waitingForMount = WaitingForMount;
            ServiceGrip(interrupted || waitingForMount);
            // Returning here also stops the kinematic followers from being moved.
            if (interrupted) { CancelAttack(); return; }
            // While waiting for the rider, attacks are cleared but movement still runs.
            if (waitingForMount) CancelAttack();
            // A dynamic body left with every axis frozen is released again.
            if (MaestroCavalryRules.DynamicConstraint(Body.isKinematic, Body.constraints == RigidbodyConstraints.FreezeAll))
                Body.constraints = RigidbodyConstraints.None;
            bool rendezvous = waitingForMount && Owner.Phases.Phase == MaestroPhase.StandingToMount && Owner.Self != null;
            // The heading is chosen in order: toward the owner during rendezvous, toward a live
            // target, back toward Home for an unmounted giant, or none.
            Vector3 position = rendezvous ? UnitRef.Flat(Owner.Self.Position - Self.Position)
                : Target != null && Target.Alive ? UnitRef.Flat(Target.Position - Self.Position)
                : Giant && !Mounted ? UnitRef.Flat(Home - Self.Position) : Vector3.zero;
            float separation = position.magnitude;
            bool passing = Mounted && Time.time < passUntil;
            // During a pass the fixed passDirection is kept, so the dog runs through the target
            // instead of turning back onto it.
            Vector3 direction = passing ? passDirection : position.sqrMagnitude > .01f ? position.normalized : facing;
            float speed = rendezvous ? MaestroCavalryRules.Rendezvous(separation, Size)
                : MaestroCavalryRules.Speed(waitingForMount, Mounted, Giant, Target != null && Target.Alive, passing || Time.time < chargeUntil, separation, Size);
            // Once the rendezvous produces speed, the dog may turn toward the owner below.
            if (rendezvous && speed > 0) waitingForMount = false;
            LastSpeed = speed; LastRendezvous = rendezvous;
            RaycastHit floor;
            // Grounded means floor within 1.75 * Size, the body less than 1.46 * Size above it
            // (rest height is 1.09), and no leap in progress.
            bool grounded = World.GroundBelow(Body.position, 1.75f * Size, out floor) && Body.position.y - floor.point.y < 1.46f * Size && Time.time >= leapUntil;
            LastGrounded = grounded; LastNavigated = true;
            // Navigation runs only when moving on the ground. If every probed heading is blocked,
            // the dog stands still.
            if (speed > 0 && grounded && !Navigate(ref direction)) { speed = 0; LastNavigated = false; }
            if (!waitingForMount && direction.sqrMagnitude > .01f) facing = Vector3.RotateTowards(facing, direction, 4 * Time.fixedDeltaTime, 0);
            if (facing.sqrMagnitude < .01f) facing = Vector3.forward;
            if (grounded)
            {
                Vector3 velocity = Body.velocity;
                // Load is body mass plus the rider's mass when mounted, plus feet and jaw. For a
                // riderless normal dog: 18 + 5 * 1.26 = 24.3.
                float load = MaestroCavalryRules.Load(
                    Body.mass,
                    (Mounted && Owner.Live ? HulkCombat.Mass(Owner.Self) : 0f) +
                    feet.Where(f => f).Sum(f => f.mass) + (jaw ? jaw.mass : 0f));
                // Horizontal velocity error times 5, capped at 42, then scaled by the drive factor
                // for the extra load.
                Vector3 steeringForce = Vector3.ClampMagnitude((facing * speed - UnitRef.Flat(velocity)) * 5f, 42f) *
                    MaestroCavalryRules.DriveForce(Body.mass, load - Body.mass, 1f);
                Body.AddForce(steeringForce, ForceMode.Force);
                float weight = load * Physics.gravity.magnitude;
                float stiffness = MaestroCavalryRules.SupportStiffness(Body.mass, load - Body.mass);
                // Soft suspension that carries the full load and holds the body
                // 1.09 * Size above the floor.
                float suspensionForce = (floor.point.y + 1.09f * Size - Body.position.y) * stiffness
                    - velocity.y * stiffness * 0.12f + weight;
                // Pushes down by at most 24 * mass and up by at most weight + 1.25 * stiffness.
                Body.AddForce(Vector3.up * Mathf.Clamp(suspensionForce, -Body.mass * 24f, weight + stiffness * 1.25f), ForceMode.Force);
            }
            Quaternion wanted = Quaternion.LookRotation(facing); Quaternion err = wanted * Quaternion.Inverse(Body.rotation);
            // The angle is folded into -180..180 so the body turns the short way.
            float angle; Vector3 axis; err.ToAngleAxis(out angle, out axis); if (angle > 180) angle -= 360;
            if (HulkCombat.Finite(axis) && MaestroRules.Finite(angle))
                Body.AddTorque(Vector3.ClampMagnitude(axis * angle * Mathf.Deg2Rad * 65 - Body.angularVelocity * 10, 110), ForceMode.Acceleration);
            // A non-finite velocity is zeroed; otherwise speed is capped at 23.
            Body.velocity = HulkCombat.Finite(Body.velocity) ? Vector3.ClampMagnitude(Body.velocity, 23) : Vector3.zero;
            Body.angularVelocity = Vector3.ClampMagnitude(Body.angularVelocity, 3);
            // Gait speed: when moving faster than 1, 5.8 + 0.2 * speed radians per second (7.8 at
            // speed 10); otherwise an idle 1.2.
            phase += Time.fixedDeltaTime * (speed > 1 ? 5.8f + speed * .2f : 1.2f);
            for (int i = 0; i < 4; i++) if (feet[i])
            {
                float side = i % 2 == 0 ? -1 : 1, end = i < 2 ? .82f : -.78f;
                // Diagonal pairs 0/3 and 1/2 swing half a cycle apart, giving a trot.
                float stride = Mathf.Sin(phase + (i == 0 || i == 3 ? 0 : Mathf.PI));
                // Strides reach ±.32 * Size at speed 8 or above. In the air the feet tuck to -.78
                // instead of -1.
                Vector3 target = Body.position + wanted * new Vector3(side * .76f, grounded ? -1 : -.78f, end + stride * .32f * Mathf.Clamp01(speed / 8)) * Size;
                RaycastHit floorContact;
                // On the ground each foot target snaps to the floor plus .11 * Size, lifted during
                // the forward half of the stride while moving.
                if (grounded && World.GroundBelow(target + Vector3.up * Size, 3 * Size, out floorContact))
                    target.y = floorContact.point.y + .11f * Size + (speed > 1 ? Mathf.Max(0, stride) * .25f * Size : 0);
                // Spring-damper toward the target, measured relative to the body's velocity.
                Vector3 support = (target - feet[i].position) * 120 - (feet[i].velocity - Body.velocity) * 16;
                Vector3 load = Vector3.ClampMagnitude(support, 90) * feet[i].mass;
                // An equal and opposite force goes on the body, so the legs shape the motion
                // without adding net force.
                feet[i].AddForce(load, ForceMode.Force); Body.AddForce(-load, ForceMode.Force);
                feet[i].velocity = Vector3.ClampMagnitude(feet[i].velocity, 23);
            }
            LegVisuals(wanted);
            float age = Time.time - biteStart;
            // The jaw is pushed one way for the first .2 s, back until .48 s, and afterwards is
            // only damped.
            jaw.AddTorque(Body.rotation * Vector3.right * ((age < .2f ? -.2f : age < .48f ? .07f : 0) * 60 - jaw.angularVelocity.x * 2), ForceMode.Acceleration);
            Vector3 mouth = Mouth, sweep = mouth - previousMouth;
            // During .2–.52 s the mouth is checked with an overlap sphere. A sphere cast from the
            // previous mouth position then catches victims the jaw swept past between steps.
            if (!bit && age >= .2f && age < .52f)
            {
                foreach (Collider contact in Physics.OverlapSphere(mouth, .32f * Size, ~0, QueryTriggerInteraction.Ignore)) if (Bite(contact)) break;
                if (!bit && sweep.sqrMagnitude > .0001f)
                    foreach (RaycastHit path in Physics.SphereCastAll(previousMouth, .28f * Size, sweep.normalized, sweep.magnitude, ~0, QueryTriggerInteraction.Ignore))
                        if (Bite(path.collider)) break;
            }
            previousMouth = mouth;
            // While holding a victim, the jaw shakes side to side and the grip is dragged to the
            // mouth.
            if (grip != null)
            {
                jaw.AddTorque(Body.rotation * Vector3.up * Mathf.Sin(Time.time * 24) * 18, ForceMode.Acceleration);
                grip.Follow(Mouth);
            }
            // Kinematic followers are moved after all forces, keeping their build-time pose
            // relative to the body.
            foreach (Tuple<Rigidbody, Vector3, Quaternion> proxy in proxies)
                if (proxy.Item1) { proxy.Item1.MovePosition(Body.position + Body.rotation * proxy.Item2);
                    proxy.Item1.MoveRotation(Body.rotation * proxy.Item3); }
        }
        /// <summary>
        /// Probes 1.2 * Size ahead. It needs floor within 3 * Size below, a slope no steeper than
        /// about 63° (normal.y ≥ .45), and a drop of no more than 1.75 * Size. Three parallel
        /// lanes, offset ±.32 * Size along the body's right axis, must also be clear.
        /// </summary>
        bool SafeDirection(Vector3 direction)
        {
            RaycastHit floor;
            if (!World.GroundBelow(Body.position + direction * 1.2f * Size, 3 * Size, out floor) || floor.normal.y < .45f ||
                Body.position.y - floor.point.y > 1.75f * Size) return false;
            foreach (float lane in new [] { -.32f, 0, .32f })
            {
                Vector3 from = Body.position + Body.rotation * Vector3.right * lane * Size;
                if (!World.ClearPath(Self, from, from + direction * 1.2f * Size, Target, true)) return false;
            }
            return true;
        }
        /// <summary>
        /// Keeps the last detour for up to .65 s while it stays safe, then tries the wanted
        /// heading. Failing that, it tries turns on alternating sides at growing angles and keeps
        /// the first safe one as the new detour. Returns false only if all are blocked.
        /// </summary>
        bool Navigate(ref Vector3 direction)
        {
            if (Time.time < avoidUntil && SafeDirection(avoidDirection)) { direction = avoidDirection; return true; }
            if (SafeDirection(direction)) { avoidUntil = 0; return true; }
            foreach (float turn in new [] { 30, -30, 60, -60, 95, -95, 130, -130 })
            {
                Vector3 candidate = Quaternion.AngleAxis(turn, Vector3.up) * direction;
                if (SafeDirection(candidate)) { avoidDirection = direction = candidate; avoidUntil = Time.time + .65f; return true; }
            }
            return false;
        }
        /// <summary>
        /// Places each upper and lower leg between a shoulder on the body and the foot body. The
        /// knee is the midpoint pushed outward and forward for front legs or backward for rear
        /// legs.
        /// </summary>
        void LegVisuals(Quaternion frame)
        {
            for (int i = 0; i < 4; i++) if (feet[i])
            {
                float side = i % 2 == 0 ? -1 : 1, end = i < 2 ? .82f : -.78f;
                Vector3 shoulder = Body.position + frame * new Vector3(side * .56f, -.15f, end) * Size;
                Vector3 knee = (shoulder + feet[i].position) * .5f + frame * new Vector3(side * .13f, 0, i < 2 ? .18f : -.18f) * Size;
                Segment(upper[i], shoulder, knee); Segment(lower[i], knee, feet[i].position);
            }
        }
        /// <summary>
        /// Redraws legs with the actual rotation after physics, since FixedUpdate drew them with
        /// the wanted rotation.
        /// </summary>
        void LateUpdate()
        {
            if (stopped || !Body) return; LegVisuals(Body.rotation);
            for (int eye = 0; eye < 2; eye++) if (pupils[eye])
            {
                // Track the target in the moving eye frame and clamp the pupil
                // inside its aperture.
                Vector3 look = Target != null && Target.Alive ? head.transform.InverseTransformDirection(Target.Position - head.transform.position).normalized : Vector3.forward;
                // The pupil moves at most .027 sideways and .026 vertically around its rest
                // offset.
                pupils[eye].localPosition = new Vector3(Mathf.Clamp(look.x * .027f, -.027f, .027f), -.015f + Mathf.Clamp(look.y * .026f, -.026f, .026f), .095f);
            }
        }
        /// <summary>
        /// Puts the segment at a with its up axis along a→b and its forward from the body's
        /// forward, using the body's up when the two are parallel.
        /// </summary>
        void Segment(Transform t, Vector3 a, Vector3 b)
        {
            if (!t) return; Vector3 delta = b - a; t.position = a;
            if (delta.sqrMagnitude > 1e-6f)
            {
                Vector3 outward = Vector3.ProjectOnPlane(Body.rotation * Vector3.forward, delta.normalized);
                if (outward.sqrMagnitude < .0001f) outward = Vector3.ProjectOnPlane(Body.rotation * Vector3.up, delta.normalized);
                t.rotation = Quaternion.LookRotation(outward.normalized, delta.normalized);
            }
            float distance = delta.magnitude; HawkeyeAssets.WorldScale(t, Size);
            // Y scale is multiplied by distance / Size; a segment 1.08 long at Size 1.08 keeps its
            // scale.
            t.localScale = new Vector3(t.localScale.x, t.localScale.y * distance / Size, t.localScale.z);
        }
        bool Bite(Collider shape)
        {
            // Any unit that is missing, dead, on the same team or related to the dog is skipped
            // and returns false, so the caller keeps searching.
            if (Interrupted || WaitingForMount) return false;
            UnitRef victim = World.Get(shape);
            if (victim == null || !victim.Alive || victim.Team == Self.Team || MaestroOwnership.Related(Self, victim)) return false;
            bit = true;
            HulkCombat.Knock(victim, Self, facing, Giant ? 12 : 7, Giant ? 430 : 85, .65f);
            MaestroEffects.Impact(Mouth, .8f, false);
            // A live enemy of similar weight is a struggle, not a lethal toy grasp.
            if (grip == null && victim.Alive && victim.Scale < Size * .75f && HulkCombat.Mass(victim) < Body.mass * .6f) { grip = new MaestroPhysicsGrip(Self, victim, jaw, Mouth, .85f); shakeEnd = Time.time + .85f; }
            return true;
        }
        /// <summary>
        /// Rams count only inside a charge or pass window and at a relative speed of at least 3.
        /// hit.Add lets each victim be knocked once per window.
        /// </summary>
        void Contact(Collision c)
        {
            if (Interrupted || WaitingForMount || Time.time >= chargeUntil || c.relativeVelocity.magnitude < 3) return;
            UnitRef victim = World.Get(c.collider);
            if (victim == null || !victim.Alive || victim.Team == Self.Team || MaestroOwnership.Related(Self, victim) || !hit.Add(victim.Id)) return;
            HulkCombat.Knock(victim, Self, facing, 13, Giant ? 620 : 110, .9f);
            MaestroEffects.Impact(c.contacts.Length > 0 ? c.contacts[0].point : victim.Position, 1, false);
        }
        /// <summary>
        /// Stops at most once: it releases the grip, detaches the collision relays, destroys the
        /// feet and jaw, and drops the followers. Body stays, and since stopped never resets,
        /// Activate and the update methods stay inert afterwards.
        /// </summary>
        internal void Stop()
        {
            if (stopped) return; stopped = true; MaestroThroneGuard.Forget(Self);
            if (grip != null) grip.Release(); grip = null;
            foreach (SpiderCollisionRelay relay in relays) if (relay) { relay.Hit = null; Destroy(relay); }
            relays.Clear();
            for (int i = 0; i < 4; i++) if (feet[i]) Destroy(feet[i].gameObject);
            if (jaw) Destroy(jaw.gameObject); proxies.Clear();
        }
        void OnDisable() { Stop(); }
        void OnDestroy() { Stop(); }
    }
}
