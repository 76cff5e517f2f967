/*
 * Drives one of Thor's two weapons as a physics body: held in a wrist as a kinematic trigger, or
 * released as a free rigidbody flying at a target, toward a Captain receiving a pass, or back to
 * its holder. A ThorWeaponClock holds the weapon's state, and Update and FixedUpdate react to its
 * Tick, Throw, Transfer, Catch, Return and Drop results by switching between SetHeld and
 * SetFlying. Hits come from Sweep during a timed window opened by Strike or Throw, and from
 * collision callbacks. All of them pass through Contact, which damages each unit at most once per
 * window. Collision ignores between the weapon and its wielders are recorded so RestoreIgnores can
 * put them back on rebind or Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MarvelPrototype
{
    public sealed class ThorWeaponBody : MonoBehaviour
    {
        internal ThorController Thor;
        internal ThorWeaponClock Clock;
        internal Rigidbody Body;
        /// <summary>
        /// Selects between the two weapon shapes; head offset, mass, collider sizes, hit radius and
        /// burst size all branch on it.
        /// </summary>
        internal bool Axe;
        /// <summary>
        /// Unit whose wrist the weapon attaches to while held; compared with Thor.Self to tell
        /// Thor's own grip from a borrowed one.
        /// </summary>
        internal UnitRef Holder;
        /// <summary>
        /// Captain a pass is flying toward; set by Pass and cleared by Catch or Recall.
        /// </summary>
        internal CaptainController Receiver;
        /// <summary>
        /// Mode component added to the Captain who catches a pass; ended by an original recall, by
        /// Update when the clock's owner is back to the original, or by Dispose.
        /// </summary>
        internal CaptainMjolnirMode Borrower;
        internal CaptainMjolnirComboScene Combo;
        internal ThorCapClashScene Clash;
        internal UnitRef Target;
        /// <summary>
        /// When positive, Update draws an arc at the head every 0.12 s, with its width scaled by
        /// Charge clamped to 1..2.
        /// </summary>
        internal float Charge;
        private Collider[] shapes;
        private PhysicMaterial surface;
        private readonly HeldWeaponGrip grip = new HeldWeaponGrip();
        /// <summary>
        /// Each entry keeps a collider pair and the ignore flag it had before Ignore changed it, so
        /// RestoreIgnores can write the earlier value back.
        /// </summary>
        private readonly List<HulkCollisionLease.Pair> ignored = new List<HulkCollisionLease.Pair>();
        /// <summary>
        /// Head position at the end of the previous physics step; each Sweep segment starts here.
        /// </summary>
        private Vector3 previousHead;
        /// <summary>
        /// Closest distance to the hand reached since the last SetFlying; FollowHand stamps
        /// progressAt whenever the weapon gets at least 0.08 closer.
        /// </summary>
        private float previousDistance = float.MaxValue;
        /// <summary>
        /// hitFrom and hitUntil bound the damage window; activeSpeed is the last measured head
        /// speed, reused by the collision callbacks.
        /// </summary>
        private float hitFrom, hitUntil, damage, force, stun, progressAt, activeSpeed;
        /// <summary>
        /// Ids of units already hit in the current window; cleared by Strike, Throw and
        /// CloseStrike.
        /// </summary>
        private readonly HashSet<int> struck = new HashSet<int>();
        /// <summary>
        /// battle is set once the world has been in battle, so a later exit from battle disposes
        /// the weapon, while one created before battle only waits.
        /// </summary>
        private bool disposed, battle;
        private float nextArc;
        private int serial;

        internal Vector3 HeadLocal { get { return Axe ? new Vector3(0.105f, 0.44f, 0f) : new Vector3(0f, 0.285f, 0f); } }
        internal Vector3 HeadPosition { get { return transform.TransformPoint(HeadLocal); } }
        /// <summary>
        /// Needs both the holder reference and the clock's owner Id to be Thor, so a weapon the
        /// clock has already assigned to someone else does not count.
        /// </summary>
        internal bool HeldByThor { get { return !disposed && Clock.Held && Holder == Thor.Self && Clock.Owner == Thor.Self.Id; } }
        internal bool Held { get { return !disposed && Clock.Held; } }

        /// <summary>
        /// Converts between Unity quaternions and the grip's GripRotation; setting it only requests
        /// a rotation, which HeldRotation then follows relative to the hand.
        /// </summary>
        internal Quaternion PoseRotation
        {
            get
            {
                var value = grip.Requested;
                return new Quaternion(value.X, value.Y, value.Z, value.W);
            }
            set { grip.Request(new GripRotation(value.x, value.y, value.z, value.w)); }
        }

        /// <summary>
        /// Call once, right after adding the component: it creates the clock with Thor's Id, builds
        /// the rigidbody and both colliders, and then attaches the weapon to the hand through
        /// SetHeld.
        /// </summary>
        internal void Initialize(ThorController thor, bool axe)
        {
            Thor = thor;
            Axe = axe;
            Holder = thor.Self;
            Clock = new ThorWeaponClock(Holder.Id);
            PoseRotation = Quaternion.LookRotation(thor.Facing, Vector3.up);
            transform.localScale = Vector3.one * thor.Self.Scale;

            Body = gameObject.AddComponent<Rigidbody>();
            Body.mass = axe ? 5.8f : 3.8f;
            Body.maxAngularVelocity = 35f; Body.interpolation = RigidbodyInterpolation.Interpolate;
            // Gravity stays off in flight; only a missed return deadline or a failed detour in
            // FollowHand turns it on.
            Body.useGravity = false;

            var handle = gameObject.AddComponent<BoxCollider>();
            handle.center = axe ? new Vector3(0.108f, 0.436f, 0f) : HeadLocal;
            handle.size = axe ? new Vector3(0.713f, 0.437f, 0.204f) : new Vector3(0.36f, 0.188f, 0.21f);
            var haft = gameObject.AddComponent<CapsuleCollider>();
            haft.direction = 1; haft.radius = axe ? 0.05f : 0.042f; haft.height = axe ? 1.03f : 0.485f;
            haft.center = new Vector3(0, axe ? 0f : 0.037f, 0);
            // Contact rejects hits on these two colliders, and RebindIgnores pairs each of them
            // with every wielder collider.
            shapes = new Collider[] { handle, haft };
            surface = new PhysicMaterial("Thor_WeaponSurface") { dynamicFriction = 0.18f, staticFriction = 0.22f, bounciness = 0.08f };
            foreach (var c in shapes) c.material = surface;
            // Ignores are bound before SetHeld parents the weapon into Thor's wrist, so the two
            // bodies never start out colliding.
            RebindIgnores();
            Body.position = Hand(); Body.rotation = PoseRotation; SetHeld(); previousHead = HeadPosition;
        }

        /// <summary>
        /// Picks the point the weapon should be at. A pending transfer to a live receiver targets
        /// the receiver's right wrist, and Thor's own grip asks Thor.Visual with !Axe. A holder
        /// without a Unit returns the body's own position, so callers measure zero distance. Any
        /// other holder uses its right wrist.
        /// </summary>
        internal Vector3 Hand()
        {
            if (Clock != null && Clock.Pending != 0 && Receiver && Receiver.Self.Alive)
                return NativeHeroRig.For(Receiver.Self).WristR.Point;
            if (Holder == Thor.Self) return Thor.Visual.Hand(!Axe);
            if (Holder == null || !Holder.Unit) return Body.position;
            var rig = NativeHeroRig.For(Holder);
            return rig.WristR.Point;
        }

        void Ignore(Collider a, Collider b, bool value)
        {
            // Null colliders and a collider paired with itself are skipped.
            if (!a || !b || a == b) return;
            bool current = Physics.GetIgnoreCollision(a, b);
            // The prior state is recorded even when it already matches, so restoring writes back
            // the same value.
            ignored.Add(new HulkCollisionLease.Pair { A = a, B = b, Ignore = current });
            if (current != value) Physics.IgnoreCollision(a, b, value);
        }

        /// <summary>
        /// Pairs whose colliders have since been destroyed are skipped before the list is emptied.
        /// </summary>
        void RestoreIgnores()
        {
            foreach (var p in ignored)
                if (p.A && p.B) Physics.IgnoreCollision(p.A, p.B, p.Ignore);
            ignored.Clear();
        }

        /// <summary>
        /// Undoes every earlier ignore, then rebuilds the set. It covers all colliders under Thor,
        /// the holder and the receiver, plus the receiver's shield and the other weapon's
        /// colliders. The holder's own shield is ignored only while no combo is armed, so an armed
        /// combo lets the weapon touch that shield and reach the combo branch in Contact.
        /// </summary>
        void RebindIgnores()
        {
            RestoreIgnores();
            if (shapes == null) return;
            // Receiver may be null; null entries and units without a Unit are filtered out before
            // Distinct, so a unit that is both Thor and holder is walked once.
            var units = new[] { Thor.Self, Holder, Receiver ? Receiver.Self : null };
            foreach (var u in units.Where(x => x != null && x.Unit).Distinct())
                foreach (var col in u.Unit.GetComponentsInChildren<Collider>(true))
                    foreach (var mine in shapes) if (col) Ignore(mine, col, true);
            var shield = Holder != null && Holder.Unit ? Holder.Unit.GetComponent<CaptainController>() : null;
            if (shield && shield.Shield && shield.Shield.Collider)
                foreach (var mine in shapes) Ignore(mine, shield.Shield.Collider, !Combo);
            if (Receiver && Receiver.Shield && Receiver.Shield.Collider)
                foreach (var mine in shapes) Ignore(mine, Receiver.Shield.Collider, true);
            var peer = Axe ? Thor.Mjolnir : Thor.Stormbreaker;
            if (peer && peer.shapes != null)
                foreach (var mine in shapes) foreach (var other in peer.shapes) Ignore(mine, other, true);
        }

        Transform HandTransform()
        {
            if (Holder == null || !Holder.Unit) return null;
            var rig = NativeHeroRig.For(Holder);
            // Thor holds the hammer in the left wrist and the axe in the right; any other holder
            // uses the right wrist.
            return Holder != Thor.Self || Axe ? rig.WristR.Marker : rig.WristL.Marker;
        }

        Quaternion HeldRotation(Transform hand)
        {
            // With no hand, the requested pose is used unchanged.
            if (!hand) return PoseRotation;
            var current = hand.rotation;
            var value = grip.Follow(new GripRotation(current.x, current.y, current.z, current.w));
            return new Quaternion(value.X, value.Y, value.Z, value.W);
        }

        /// <summary>
        /// Makes the body kinematic and its colliders triggers, so held hits arrive through
        /// OnTriggerEnter and Sweep rather than physical pushes. Clearing Target and hitUntil also
        /// ends any throw window.
        /// </summary>
        void SetHeld()
        {
            Body.velocity = Body.angularVelocity = Vector3.zero; Body.isKinematic = true; Body.useGravity = false;
            Body.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative; var hand = HandTransform(); grip.Rebind();
            if (hand) { transform.SetParent(hand, true); transform.localPosition = Vector3.zero;
                // Reapplies Thor's scale in world terms after parenting, since the hand may carry
                // its own scale.
                HawkeyeAssets.WorldScale(transform, Thor.Self.Scale); transform.rotation = HeldRotation(hand); }
            foreach (var c in shapes) c.isTrigger = true;
            Target = null; hitUntil = 0f;
        }

        /// <summary>
        /// Unparents the weapon while keeping its world pose, and makes the colliders solid. It
        /// also resets progress tracking so FollowHand measures from this launch.
        /// </summary>
        void SetFlying()
        {
            transform.SetParent(null, true);
            foreach (var c in shapes) c.isTrigger = false;
            Body.isKinematic = false; Body.useGravity = false; Body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            previousHead = HeadPosition; progressAt = Time.time; previousDistance = float.MaxValue;
        }

        /// <summary>
        /// Opens a melee window while held, with the duration clamped to 0.04..0.8 s, so 1.0 gives
        /// 0.8 s. Clearing struck lets the new swing hit units struck by the last one, and
        /// resetting previousHead keeps the first sweep from spanning a stale position.
        /// </summary>
        internal void Strike(float amount, float push, float seconds, float duration)
        {
            if (!Held || disposed) return;
            serial++; struck.Clear(); damage = amount; force = push; stun = seconds;
            hitFrom = Time.time; hitUntil = Time.time + Mathf.Clamp(duration, 0.04f, 0.8f);
            previousHead = HeadPosition;
        }

        internal void CloseStrike()
        {
            hitUntil = 0f;
            struck.Clear();
            Clash = null;
        }

        /// <summary>
        /// Does nothing unless the clock accepts the throw. The aim leads the target by at most
        /// 0.45 s of its velocity, capped at 12. For example, a target 30 away with speed 60 gives
        /// delay 0.5, so the lead time is 0.45, and a target moving at 10 shifts the aim 4.5 ahead.
        /// Launch speed is clamped to 12..86 and the hit window lasts 1.25 s.
        /// </summary>
        internal bool Throw(UnitRef target, float amount, float speed, float push = 13f)
        {
            if (disposed || target == null || !target.Alive || !Clock.Throw(Time.time)) return false;
            Target = target; damage = amount; force = push; stun = 0.8f; struck.Clear();
            hitFrom = Time.time; hitUntil = Time.time + 1.25f; SetFlying();
            Vector3 aim = target.Torso ? target.Torso.position : target.Position;
            float delay = Vector3.Distance(Body.position, aim) / Mathf.Max(1f, speed);
            aim += Vector3.ClampMagnitude(target.Main ? target.Main.velocity : Vector3.zero, 12f) * Mathf.Min(0.45f, delay);
            Body.velocity = (aim - HeadPosition).normalized * Mathf.Clamp(speed, 12f, 86f);
            Body.angularVelocity = Vector3.Cross(Vector3.up, Body.velocity.normalized) * 24f;
            return true;
        }

        /// <summary>
        /// Only the hammer can be passed, only while Thor holds it, and only if the clock accepts
        /// the transfer. Receiver is set before RebindIgnores so the Captain's colliders are
        /// ignored in flight. Zero damage keeps the pass harmless, and it leaves at 15 toward the
        /// point Hand returns.
        /// </summary>
        internal bool Pass(CaptainController cap)
        {
            if (Axe || disposed || !cap || !cap.Self.Alive || !HeldByThor || !Clock.Transfer(cap.Self.Id, Time.time))
                return false;
            Receiver = cap; RebindIgnores(); SetFlying(); damage = 0f; hitUntil = 0f; Target = null;
            Body.angularVelocity = Vector3.zero; Body.velocity = (Hand() - Body.position).normalized * 15f;
            return true;
        }

        /// <summary>
        /// Rebinding switches off the ignore between the weapon and the holder's shield while Combo
        /// is set.
        /// </summary>
        internal void ArmCombo(CaptainMjolnirComboScene scene)
        {
            Combo = scene; RebindIgnores();
        }

        /// <summary>
        /// With original true the weapon goes back to Thor, and the previous borrower is ended
        /// after the ignores are rebuilt; with false the holder is kept. Borrower is read before it
        /// is cleared so End reaches the right component.
        /// </summary>
        internal void Recall(bool original = false)
        {
            if (disposed) return;
            var old = Borrower; Clock.Return(Time.time, original); Receiver = null;
            if (original) { Holder = Thor.Self; Borrower = null; }
            Target = null; hitUntil = 0f; Clash = null; SetFlying();
            RebindIgnores();
            if (original && old) old.End(false);
        }

        /// <summary>
        /// The catching owner is the receiver's Id while a transfer is pending, otherwise the
        /// clock's owner. If the clock refuses, nothing changes. When a Captain becomes holder, a
        /// CaptainMjolnirMode is added; if its Begin fails, it is ended and the weapon recalled to
        /// Thor.
        /// </summary>
        void Catch()
        {
            var owner = Clock.Pending != 0 && Receiver ? Receiver.Self.Id : Clock.Owner;
            if (!Clock.Catch(owner, Time.time)) return;
            if (Receiver && Clock.Owner == Receiver.Self.Id)
            {
                Holder = Receiver.Self; var cap = Receiver; Receiver = null; SetHeld(); RebindIgnores();
                Borrower = cap.gameObject.AddComponent<CaptainMjolnirMode>();
                if (!Borrower.Begin(cap, Thor, this)) { Borrower.End(true); Recall(true); }
            }
            else
            {
                if (owner == Clock.Original) Holder = Thor.Self;
                Receiver = null; SetHeld(); RebindIgnores();
            }
        }

        /// <summary>
        /// Runs in order: disposal checks, forced recall, clock tick, charge arcs, return deadline,
        /// and then recall when the flying target has died.
        /// </summary>
        void Update()
        {
            if (disposed) return;
            if (!Thor || Thor.Self == null || !Thor.Self.Alive)
            { Dispose(); return; }
            if (!World.InBattle) {
                if (battle) Dispose();
                return;
            }
            battle = true;
            // Forces a return to Thor when the holder is dead, or while borrowed when the borrower
            // is missing or inactive or the holder is more than 32 from Thor.
            if (Holder == null || !Holder.Alive || (Clock.Borrowed &&
                (Borrower == null || !Borrower.Active ||
                 Vector3.Distance(Thor.Self.Position, Holder.Position) > 32f)))
                Recall(true);
            // When Tick reports a change, the weapon starts flying. If ownership is back with the
            // original, Thor becomes holder and the borrower is ended.
            if (Clock.Tick(Time.time))
            {
                var borrower = Borrower;
                if (Clock.Owner == Clock.Original)
                {
                    Holder = Thor.Self; Receiver = null; Borrower = null;
                    if (borrower) borrower.End(false);
                }
                SetFlying(); hitUntil = 0f; RebindIgnores();
            }
            if (Charge > 0f && Time.time >= nextArc)
            { nextArc = Time.time + 0.12f;
              ThorEffects.Arc(HeadPosition, HeadPosition + UnityEngine.Random.onUnitSphere * 0.32f * Thor.Self.Scale, 0.016f * Mathf.Clamp(Charge, 1f, 2f), 0.14f); }
            // Past the return deadline the weapon is dropped: gravity on and speed capped at 5, so
            // it falls instead of homing.
            if (Clock.State == ThorWeaponState.RETURNING && Time.time >= Clock.Deadline) { Clock.Drop(Time.time); Body.useGravity = true; Body.velocity = Vector3.ClampMagnitude(Body.velocity, 5f); }
            // Recall() without original keeps the current holder as the destination.
            if (Clock.State == ThorWeaponState.FLYING && Clock.Pending == 0 && Target != null && !Target.Alive) Recall();
        }

        void FixedUpdate()
        {
            if (disposed || !Thor || !Body) return;
            if (Thor.Self == null || !Thor.Self.Alive)
            {
                Dispose();
                return;
            }
            // Outside battle, a held weapon only tracks Thor's facing; a near-zero forward falls
            // back to world forward.
            if (!World.InBattle) {
                if (Clock.Held) {
                    var f = Thor.Self.Forward;
                    PoseRotation = Quaternion.LookRotation(f.sqrMagnitude > 0.01f ? Thor.Self.Forward : Vector3.forward, Vector3.up);
                    Body.MovePosition(Hand());
                    Body.MoveRotation(PoseRotation);
                }
                return;
            }
            try {
            if (Clock.Held) {
                // The head is computed from the hand's target pose rather than the body's
                // transform, because MovePosition only applies after this step. Speed is that
                // travel over fixedDeltaTime, so 0.3 in 0.02 s gives 15.
                var hand = Hand(); var rotation = HeldRotation(HandTransform()); var before = hand; var head = hand + rotation * Vector3.Scale(HeadLocal, transform.lossyScale);
                activeSpeed = (head - previousHead).magnitude / Mathf.Max(0.001f, Time.fixedDeltaTime);
                if (Time.time >= hitFrom && Time.time < hitUntil) Sweep(previousHead, head, activeSpeed);
                // Contact may dispose the weapon or change the clock during Sweep, so the held
                // state is checked again before moving.
                if (disposed || !Body || !Clock.Held) return;
                Body.MovePosition(before); Body.MoveRotation(rotation); previousHead = head;
            }
            else if (Clock.Pending != 0) {
                if (!Receiver || !Receiver.Self.Alive) {
                    Recall(true);
                    return;
                }
                FollowHand(17f);
                // A pass is caught within 0.28 of the receiver's scale, and only with a clear
                // path, so walls do not let it snap through.
                if (Vector3.Distance(Body.position, Hand()) < 0.28f * Receiver.Self.Scale &&
                    World.ClearPath(Thor.Self, Body.position, Hand(), Receiver.Self, true))
                    Catch();
            }
            else if (Clock.State == ThorWeaponState.RETURNING) {
                FollowHand(43f);
                if (Vector3.Distance(Body.position, Hand()) < 0.29f * Holder.Scale && World.ClearPath(Holder, Body.position, Hand(), Holder, true))
                    Catch();
            }
            else if (Clock.State == ThorWeaponState.THROWN || Clock.State == ThorWeaponState.FLYING) {
                // During a running combo, the weapon steers toward the shield's intercept at speed
                // 64 with a lead time clamped to 0..0.6 s. Its velocity changes by at most 280 per
                // second each step.
                if (Combo && Combo.Running && Combo.Shield && Combo.Shield.Body) {
                    var shield = Combo.Shield.Body;
                    var rel = shield.position - HeadPosition; var time = ThorRules.Intercept(rel.x, rel.y, rel.z, shield.velocity.x, shield.velocity.y, shield.velocity.z, 64f);
                    var lead = (shield.position + shield.velocity * Mathf.Clamp(time, 0f, 0.6f) - HeadPosition).normalized * 64f;
                    Body.velocity = Vector3.MoveTowards(Body.velocity, lead, 280f * Time.fixedDeltaTime);
                }
                var head = HeadPosition; activeSpeed = Body.velocity.magnitude;
                if (Time.time < hitUntil) Sweep(previousHead, head, activeSpeed);
                previousHead = head;
            }
                // Non-finite velocities trigger a full recall; otherwise linear and angular speeds
                // are capped at 86 and 35.
                if (!Body.isKinematic) {
                    if (!HulkCombat.Finite(Body.velocity) || !HulkCombat.Finite(Body.angularVelocity)) {
                        Body.velocity = Body.angularVelocity = Vector3.zero; Recall(true);
                    } else {
                    Body.velocity = Vector3.ClampMagnitude(Body.velocity, 86f);
                    Body.angularVelocity = Vector3.ClampMagnitude(Body.angularVelocity, 35f); }
                }
            } catch (Exception ex) {
                // Any exception in the physics step is logged once per weapon and answered with a
                // recall to Thor.
                Launcher.WarnOnce("thor_weapon_" + GetInstanceID(), "Thor weapon recall after physics error: " + ex);
                Recall(true);
            }
        }

        /// <summary>
        /// Runs after animation so the held weapon sits exactly on the hand for rendering. If the
        /// hand transform changed, it reparents and rebinds the grip.
        /// </summary>
        void LateUpdate()
        {
            if (disposed || Clock == null || !Clock.Held || Holder == null || !Holder.Unit) return;
            var hand = HandTransform(); if (!hand) return;
            if (transform.parent != hand) { transform.SetParent(hand, true); grip.Rebind(); }
            transform.localPosition = Vector3.zero;
            transform.rotation = HeldRotation(hand);
        }

        /// <summary>
        /// Steers the body toward Hand() at up to speed. If ThorRules.Lost reports the weapon lost,
        /// it is placed on the hand and caught immediately. When the direct route is blocked beyond
        /// 1, the weapon tries up, right and left detours checked 1.2 ahead; if none is clear, it
        /// falls under gravity at 0.75 of its velocity, capped at 8.
        /// </summary>
        void FollowHand(float speed)
        {
            Vector3 target = Hand(); Vector3 delta = target - Body.position; float distance = delta.magnitude;
            bool found = World.GroundBelow(Thor.Self.Position, 80f, out RaycastHit ground);
            float below = found ? ground.point.y - Body.position.y : 0f;
            float vertical = Body.position.y - Thor.Self.Position.y;
            if (ThorRules.Lost(distance,below,vertical,found))
            { Launcher.WarnOnce("thor_lost_"+GetInstanceID(),"Thor weapon outside safe world bounds; emergency ownership recovery");
              Body.position=target; Body.velocity=Vector3.zero; Catch(); return; }
            if (distance < previousDistance - 0.08f) { previousDistance = distance; progressAt = Time.time; }
            Vector3 goal = delta.normalized;
            bool routeOpen = World.ClearPath(Holder, Body.position, target, Holder, true);
            if (!routeOpen && distance > 1f)
            {
                Vector3 side = Vector3.Cross(Vector3.up, goal).normalized;
                Vector3[] detours = { (goal + Vector3.up * 0.8f).normalized, (goal + side * 0.9f).normalized, (goal - side * 0.9f).normalized };
                bool found2 = false;
                foreach (var choice in detours)
                    if (World.ClearPath(Holder, Body.position, Body.position + choice * 1.2f, null, true))
                    { goal = choice; found2 = true; break; }
                if (!found2) { Body.useGravity = true; Body.velocity = Vector3.ClampMagnitude(Body.velocity * 0.75f, 8f); return; }
            }
            Body.useGravity=false;
            // The speed cap shrinks near the hand. For example, distance 0.5 and speed 43 give
            // min(43, max(3, 7)) = 7, with 3 as a floor.
            float cap = Mathf.Min(speed, Mathf.Max(3f, distance * 14f));
            // Velocity changes by at most 150 per second, spin decays toward zero, and rotation
            // turns toward the pose at 720 degrees per second.
            Body.velocity = Vector3.MoveTowards(Body.velocity, goal * cap, 150f * Time.fixedDeltaTime);
            Body.angularVelocity = Vector3.MoveTowards(Body.angularVelocity, Vector3.zero, 60f * Time.fixedDeltaTime);
            Body.MoveRotation(Quaternion.RotateTowards(Body.rotation, PoseRotation, 720f * Time.fixedDeltaTime));
        }

        /// <summary>
        /// Tests the head's path between two steps. Speeds under 2 and non-finite points are
        /// ignored. Hits are processed nearest first; a held swing keeps going so it can hit
        /// several units, while an accepted flying contact closes the window and stops the loop.
        /// </summary>
        void Sweep(Vector3 from, Vector3 to, float speed)
        {
            if (!HulkCombat.Finite(from) || !HulkCombat.Finite(to) || speed < 2f) return;
            float radius = (Axe ? 0.19f : 0.15f) * Thor.Self.Scale; Vector3 path = to - from;
            if (path.magnitude > 0.001f)
                foreach (var h in Physics.SphereCastAll(from, radius, path.normalized, path.magnitude,
                    ~0, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
                {
                    bool result = Contact(h.collider, h.point, speed, from);
                    if (result && (!Clock.Held || disposed || Time.time >= hitUntil)) return;
                }
            if (disposed || Time.time >= hitUntil) return;
            // The overlap at the end point catches colliders already around the head, which the
            // cast does not report.
            foreach (var c in Physics.OverlapSphere(to, radius, ~0, QueryTriggerInteraction.Ignore))
                if (Contact(c, c.ClosestPoint(to), speed, from) && !Clock.Held) break;
        }

        /// <summary>
        /// Returns true when the contact used up the hit. The checks run in a fixed order: the
        /// global guards and window, own weapons, Captain shields, Iron Man shields, non-unit
        /// geometry, and then units.
        /// </summary>
        bool Contact(Collider col, Vector3 point, float speed, Vector3 from)
        {
            if (disposed || !Thor || Thor.Self == null || !Thor.Self.Alive ||
                Holder == null || !Holder.Alive || !col || shapes.Contains(col) ||
                Time.time < hitFrom || Time.time >= hitUntil) return false;
            var mine = col.GetComponentInParent<ThorWeaponBody>(); if (mine && mine.Thor == Thor) return false;
            var shield = col.GetComponentInParent<CaptainShieldContact>();
            if (shield && shield.Shield)
            {
                // Combo and clash contacts take priority over team checks, with speed thresholds
                // of 5 and 2.
                if (Combo && Combo.Running && Combo.Shield == shield.Shield && speed >= 5f)
                { Combo.WeaponContact(point); return true; }
                if (Clash && Clash.Running && Clash.Shield == shield.Shield && speed >= 2f)
                {
                    Clash.WeaponContact(point);
                    return true;
                }
                // Teammates' shields let the weapon pass, and a held weapon against an enemy
                // shield does nothing here.
                if (shield.Shield.Captain.Self.Team == Holder.Team) return false;
                if (!Clock.Held && shield.Shield.OnArm)
                { HawkeyeAudio.Play(HawkeyeSound.Impact, point); ThorEffects.Burst(point, 0.45f, false);
                    Clock.Impact(Time.time); hitUntil = 0f; return true; }
                return false;
            }
            var ironShield = col.GetComponentInParent<IronManShieldContact>();
            if (ironShield && ironShield.Shield != null && ironShield.Shield.Active) {
                var owner = col.GetComponentInParent<IronManController>();
                if (owner && owner.Self.Team == Holder.Team) return false;
                // Drains the Iron Man shield by the weapon's damage, capped at 600.
                ironShield.Shield.Spend(Mathf.Min(600f, damage));
                ThorEffects.Burst(point, 0.45f, false);
                if (!Clock.Held) Clock.Impact(Time.time);
                hitUntil = 0f;
                return true;
            }
            // A collider that is no unit counts as ground for Thor's held weapon. A thrown weapon
            // hitting solid geometry counts as an impact and keeps a quarter of its velocity.
            var target = World.Get(col); if (target == null)
            { if (Clock.Held && Holder == Thor.Self) Thor.GroundWeaponHit(this, point, speed);
              if (!Clock.Held && !col.isTrigger)
              {   Clock.Impact(Time.time); Body.velocity *= 0.25f; hitUntil = 0f;
                  ThorEffects.Burst(point, 0.45f, false); return true; }
              return false; }
            // ThorRules.Contact decides from team, life, speed and a clear line from the sweep
            // start; already struck units are skipped.
            if (!ThorRules.Contact(true, target.Team != Holder.Team, target.Alive, speed, World.ClearPath(Holder, from, point, target, true)) || struck.Contains(target.Id)) return false;
            // During a clash units take no damage, and an armed combo is cancelled by a unit
            // contact.
            if (Clash) return false;
            if (Combo) { Combo.Cancel(); return true; }
            // Zero damage, as set by Pass, never hurts a unit.
            if (damage <= 0f) return false;
            struck.Add(target.Id);
            // Knockback points flat away from the holder; when the point is almost under the
            // holder, the holder's forward is used.
            Vector3 dir = UnitRef.Flat(point - Holder.Position).normalized; if (dir.sqrMagnitude < 0.01f) dir = Holder.Forward;
            HulkCombat.Knock(target, Holder, dir, force, damage, stun);
            ThorLightningSystem.Shock(target, Mathf.Min(0.8f, stun));
            ThorEffects.Burst(point, Axe ? 0.8f : 0.65f, false); HawkeyeAudio.Play(HawkeyeSound.Impact, point);
            if (Thor && Holder == Thor.Self) Thor.WeaponHit(this, target, point);
            // A thrown hit counts as an impact, keeps 30% of its velocity and closes the window.
            if (!Clock.Held) { Clock.Impact(Time.time); Body.velocity *= 0.3f; hitUntil = 0f; }
            return true;
        }

        /// <summary>
        /// Uses the larger of the measured head speed and the relative velocity. Stay repeats
        /// Enter, while the window and struck still stop repeat damage.
        /// </summary>
        void OnCollisionEnter(Collision c) { if (c != null) Contact(c.collider, c.contacts.Length > 0 ? c.contacts[0].point : HeadPosition, Mathf.Max(activeSpeed, c.relativeVelocity.magnitude), previousHead); }
        void OnCollisionStay(Collision c) { OnCollisionEnter(c); }
        void OnTriggerEnter(Collider c) { if (c) Contact(c, c.ClosestPoint(HeadPosition), activeSpeed, previousHead); }

        /// <summary>
        /// Safe to call repeatedly because of the flag; OnDisable and OnDestroy both end up here.
        /// Ignores are restored before the colliders are disabled, and the material is destroyed
        /// separately because it is not a component of this object.
        /// </summary>
        internal void Dispose()
        {
            if (disposed) return; disposed = true;
            var old = Borrower; Borrower = null; if (old) old.End(false);
            if (Combo) Combo.Cancel(); if (Clash) Clash.Cancel(); Combo = null; Clash = null;
            RestoreIgnores();
            if (shapes != null) foreach (var c in shapes) if (c) c.enabled = false;
            if (Body) Body.detectCollisions = false;
            if (surface) Destroy(surface); surface = null;
            Destroy(gameObject);
        }
        void OnDisable()
        {
            Dispose();
        }
        void OnDestroy()
        {
            Dispose();
        }
    }
}
