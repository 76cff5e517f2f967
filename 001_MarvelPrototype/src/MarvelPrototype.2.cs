/*
 * Each physics step, web strands are treated as damped springs that pull a unit or limb toward a
 * surface, a body or another limb. Their pulls, along with queued pose and impulse requests, are
 * gathered into one velocity budget per rigidbody and applied once. All WebPhysicsSystem instances
 * share the static registry, budgets and request queue, and only the first one to run in a fixed
 * step solves them all. Raycast helpers pick anchor points on non-unit geometry. WebStatus keeps
 * per-unit timers for snare, blind, shock and trip, and temporarily disables the unit's balance
 * behaviour.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MarvelPrototype
{
    /// <summary>
    /// One rope between end A (Origin, moved through ABody) and end B, which is either a Surface
    /// transform or a BBody. LocalGrip is stored in the local space of whichever end B carries. The
    /// Whole flags make an end spread its impulse over every body of its unit. ReactB lets end B be
    /// pushed back, and the AllowDead flags keep the rope alive on dead units.
    /// </summary>
    sealed class WebStrand
    {
        public UnitRef AUnit, BUnit; public Rigidbody ABody, BBody, OriginBody; public Transform Origin, Surface; public Vector3 LocalGrip;
        public bool HasSurface, PullA = true, WholeA, WholeB, ReactB, AllowDeadSource, AllowDeadTarget;
        public float Rest, Maximum, Stiffness = 85f, Damping = 15f, MaxAcceleration = 50f, MaxPullForce = 16000f, MaxLinearVelocity = 24f, MaxAngularVelocity = 8f, Created, Lifetime;
        public StrandState State; public float Tension; public WebThread Visual;
        /// <summary>
        /// Falls back to ABody's position, then to the origin, so a destroyed end still yields a
        /// point. SolveStrands drops such ropes before relying on it.
        /// </summary>
        public Vector3 A { get { return Origin ? Origin.position : ABody ? ABody.position : Vector3.zero; } }
        /// <summary>
        /// The grip is re-projected from local space each call, so the anchor follows a moving
        /// surface or body.
        /// </summary>
        public Vector3 B { get { return Surface ? Surface.TransformPoint(LocalGrip) : BBody ? BBody.transform.TransformPoint(LocalGrip) : Vector3.zero; } }
        /// <summary>
        /// The early return makes repeated calls harmless. SolveStrands and ReleaseAll can both
        /// reach the same rope.
        /// </summary>
        public void Release() { if (State == StrandState.Broken) return; State = StrandState.Broken; if (Visual) Visual.Expire(); Visual = null; }
    }
    /// <summary>
    /// The execution order of 200 runs after default-order scripts, so impulses they queue in their
    /// own FixedUpdate are applied in the same step.
    /// </summary>
    [DefaultExecutionOrder(200)]
    public sealed class WebPhysicsSystem : MonoBehaviour
    {
        /// <summary>
        /// Every enabled system registers here so that whichever instance runs first can solve the
        /// others' strands too.
        /// </summary>
        static readonly HashSet<WebPhysicsSystem> systems = new HashSet<WebPhysicsSystem>();
        static readonly List<WebPhysicsSystem> snapshot = new List<WebPhysicsSystem>();
        /// <summary>
        /// One budget per rigidbody, cleared at the start of each solved step, so pulls from
        /// several ropes and requests are combined rather than stacked without limit.
        /// </summary>
        static readonly Dictionary<Rigidbody, WebImpulseBudget> impulses = new Dictionary<Rigidbody, WebImpulseBudget>();
        /// <summary>
        /// Holds the fixedTime of the last solved step. Comparing against it lets later instances
        /// in the same step return at once.
        /// </summary>
        static float solvedTick = float.NegativeInfinity;
        readonly List<WebStrand> strands = new List<WebStrand>();
        /// <summary>
        /// With Independent false, the request is applied only while Source is still running when
        /// the queue is drained.
        /// </summary>
        struct PostureRequest { public MonoBehaviour Source; public bool Independent; public Rigidbody Body; public Vector3 Delta; public float Budget, Speed, Angular; }
        static readonly List<PostureRequest> posture = new List<PostureRequest>();
        /// <summary>
        /// Source is checked here and checked again at apply time, so a request is dropped if its
        /// source stops between queueing and solving.
        /// </summary>
        internal static void PoseImpulse(MonoBehaviour source, Rigidbody body, Vector3 delta, float budget, float speed, float angular)
        {
            if (!SourceRunning(source) || !body || body.isKinematic) return;
            posture.Add(new PostureRequest { Source = source, Body = body, Delta = delta, Budget = budget, Speed = speed, Angular = angular });
        }
        /// <summary>
        /// Only the three listed component types can count as running; any other source returns
        /// false.
        /// </summary>
        static bool SourceRunning(MonoBehaviour source)
        {
            if (!source || !source.isActiveAndEnabled) return false;
            if (source is SpiderSpecialAttack attack) return attack.Running;
            if (source is ShieldCharacterInteraction shield) return shield.Running;
            return source is SpiderWebMovement swing && swing.Active;
        }
        /// <summary>
        /// The actor's wrist tethers a bare rigidbody with no unit. The body's own mass is used,
        /// and it is pushed back only when reaction is set.
        /// </summary>
        internal WebStrand BodyGrip(UnitRef actor, Transform wrist, Rigidbody body, float length, float seconds, bool reaction)
        {
            if (actor == null || !actor.Main || !wrist || !body) return null;
            return Add(new WebStrand
            {
                AUnit = actor, ABody = actor.Main, Origin = wrist, WholeA = true,
                BBody = body, LocalGrip = Vector3.zero, ReactB = reaction,
                Rest = length, Maximum = 22f, Created = Time.time, Lifetime = seconds
            });
        }
        /// <summary>
        /// Skips the source check when the queue is drained. Kinematic or missing bodies are
        /// refused at enqueue time.
        /// </summary>
        internal static void Impulse(Rigidbody body, Vector3 delta, float budget, float speed, float angular)
        {
            if (!body || body.isKinematic) return;
            posture.Add(new PostureRequest { Independent = true, Body = body, Delta = delta,
                Budget = budget, Speed = speed, Angular = angular });
        }
        /// <summary>
        /// Gets or adds the component on the unit's object, so each unit carries at most one
        /// system.
        /// </summary>
        internal static WebPhysicsSystem For(UnitRef unit)
        {
            WebPhysicsSystem system = unit.Unit.GetComponent<WebPhysicsSystem>();
            return system ? system : unit.Unit.gameObject.AddComponent<WebPhysicsSystem>();
        }
        /// <summary>
        /// The grip point is the part's position converted into the found rigidbody's local space.
        /// This keeps the anchor on the limb while it moves, even if the part has no rigidbody of
        /// its own.
        /// </summary>
        internal WebStrand Grip(UnitRef actor, Transform wrist, UnitRef victim, Transform part,
            float length, float seconds, bool reaction = false, bool corpse = false)
        {
            if (actor == null || !actor.Main || !wrist || victim == null || !part) return null;
            Rigidbody body = part.GetComponent<Rigidbody>() ?? part.GetComponentInParent<Rigidbody>();
            if (!body) return null;
            return Add(new WebStrand { AUnit = actor, ABody = actor.Main, Origin = wrist, WholeA = true,
                BUnit = victim, BBody = body, LocalGrip = body.transform.InverseTransformPoint(part.position),
                ReactB = reaction, WholeB = true, AllowDeadTarget = corpse,
                Rest = length, Maximum = 28f, Created = Time.time, Lifetime = seconds });
        }
        /// <summary>
        /// Anchors the wrist to a raycast hit on level geometry. Surface is set and BBody is not,
        /// so only the actor moves.
        /// </summary>
        internal WebStrand SurfaceGrip(UnitRef actor, Transform wrist, RaycastHit hit, float rest, float seconds)
        {
            if (actor == null || !actor.Main || !wrist || !hit.collider) return null;
            return Add(new WebStrand { AUnit = actor, ABody = actor.Main, Origin = wrist, WholeA = true,
                Surface = hit.collider.transform, HasSurface = true,
                LocalGrip = hit.collider.transform.InverseTransformPoint(hit.point),
                Rest = rest, Maximum = 24f, Created = Time.time, Lifetime = seconds });
        }
        /// <summary>
        /// Pulls a victim's limb toward a surface point. It uses a short break length and stiffer,
        /// slower settings than the actor's grips.
        /// </summary>
        internal WebStrand Pin(UnitRef victim, Rigidbody limb, RaycastHit hit, float rest, float seconds, bool corpse = false)
        {
            if (!limb || !hit.collider) return null;
            return Add(new WebStrand { AUnit = victim, AllowDeadSource = corpse, ABody = limb, Origin = limb.transform, Surface = hit.collider.transform,
                HasSurface = true, LocalGrip = hit.collider.transform.InverseTransformPoint(hit.point),
                Rest = rest, Maximum = 12f, Created = Time.time, Lifetime = seconds,
                MaxLinearVelocity = 12f, MaxAcceleration = 45f, Stiffness = 100f, Damping = 18f });
        }
        /// <summary>
        /// Draws a limb toward a point on the trunk of the same victim. Both ends allow dead units,
        /// so it keeps working on a corpse. A limb equal to the trunk is refused.
        /// </summary>
        internal WebStrand Gather(UnitRef victim, Rigidbody limb, Rigidbody trunk, Vector3 trunkLocal,
            float length, float seconds)
        {
            if (!limb || !trunk || limb == trunk) return null;
            return Add(new WebStrand { AUnit = victim, AllowDeadSource = true, AllowDeadTarget = true,
                ABody = limb, Origin = limb.transform,
                BBody = trunk, BUnit = victim, LocalGrip = trunkLocal, ReactB = true,
                Rest = length, Maximum = 8f, Created = Time.time, Lifetime = seconds,
                Stiffness = 110f, Damping = 20f, MaxAcceleration = 30f, MaxLinearVelocity = 10f });
        }
        /// <summary>
        /// Every factory method finishes here. The method fills derived fields, creates the visual
        /// and registers the rope for solving.
        /// </summary>
        WebStrand Add(WebStrand rope)
        {
            // The point velocity at A is read from the rigidbody that actually carries the origin
            // transform. That body may differ from ABody, for example a wrist bone rather than the
            // main body.
            rope.OriginBody = rope.Origin ? rope.Origin.GetComponentInParent<Rigidbody>() : rope.ABody;
            // Keeps a minimum rest length of 4 cm, so a zero or negative length cannot ask the
            // spring to collapse fully.
            rope.Rest = Mathf.Max(0.04f, rope.Rest);
            // The visual lives 0.2 s longer than the rope, so it never expires before the rope
            // breaks on lifetime.
            rope.Visual = WebEffects.Thread(rope.Origin, null, rope.B, rope.Lifetime + 0.2f, false);
            strands.Add(rope);
            return rope;
        }
        /// <summary>
        /// A whole-unit mass sums only the non-kinematic bodies. Both branches floor the result at
        /// 0.01, so a division by mass never hits zero.
        /// </summary>
        static float Mass(UnitRef unit, Rigidbody rb, bool whole)
        {
            if (!whole || unit == null) return Mathf.Max(0.01f, rb.mass);
            return Mathf.Max(0.01f, unit.Bodies.Where(b => b && !b.isKinematic).Sum(b => b.mass));
        }
        void Accumulate(WebStrand rope, bool second, Vector3 impulse)
        {
            UnitRef unit = second ? rope.BUnit : rope.AUnit; Rigidbody rb = second ? rope.BBody : rope.ABody;
            bool whole = second ? rope.WholeB : rope.WholeA;
            if (!rb || rb.isKinematic) return;
            // A whole-unit endpoint spreads the impulse over every body; otherwise only the endpoint body moves.
            Rigidbody[] bodies = whole && unit != null ? unit.Bodies : new[] { rb };
            float mass = Mass(unit, rb, whole);
            // Each body receives the same velocity change, so a whole unit moves together instead
            // of its lightest limbs being flung.
            Vector3 velocity = impulse / mass;
            foreach (Rigidbody body in bodies)
                if (body && !body.isKinematic)
                    Budget(body).Add(velocity.x, velocity.y, velocity.z,
                        rope.MaxAcceleration * Time.fixedDeltaTime, rope.MaxLinearVelocity, rope.MaxAngularVelocity);
        }
        /// <summary>
        /// Creates the budget on first use in a step. Entries live only until the next solved step
        /// clears the dictionary.
        /// </summary>
        static WebImpulseBudget Budget(Rigidbody body)
        {
            WebImpulseBudget budget;
            if (!impulses.TryGetValue(body, out budget)) { budget = new WebImpulseBudget(); impulses.Add(body, budget); }
            return budget;
        }
        /// <summary>
        /// Releases ropes whose ends or conditions are no longer valid. For each rope that remains,
        /// it turns the spring pull into impulses added to the shared budgets.
        /// </summary>
        void SolveStrands()
        {
            // Walks backwards so that RemoveAt does not shift strands that have not been visited
            // yet.
            for (int i = strands.Count - 1; i >= 0; i--)
            {
                WebStrand rope = strands[i];
                // Ropes are dropped when they have a missing body, origin or anchor, a missing or
                // inactive source unit, or when they are already broken.
                if (rope.State == StrandState.Broken || !rope.ABody || !rope.Origin || (rope.HasSurface ? !rope.Surface : !rope.BBody) || rope.AUnit == null || !rope.AUnit.Unit || !rope.AUnit.Unit.gameObject.activeInHierarchy)
                { rope.Release(); strands.RemoveAt(i); continue; }
                // The second check runs only when end B belongs to a unit. Bare-body and surface
                // anchors skip the liveness test.
                if (!WebPhysicsRules.EndpointUsable(true, rope.AUnit.Unit.gameObject.activeInHierarchy,
                        rope.AUnit.Alive, rope.AllowDeadSource)
                    || (rope.BUnit != null && !WebPhysicsRules.EndpointUsable(rope.BUnit.Unit,
                        rope.BUnit.Unit && rope.BUnit.Unit.gameObject.activeInHierarchy,
                        rope.BUnit.Alive, rope.AllowDeadTarget)))
                { rope.Release(); strands.RemoveAt(i); continue; }
                IronSpiderController controller = rope.AUnit.Unit.GetComponent<IronSpiderController>();
                IronSpiderController targetController = rope.BUnit != null && rope.BUnit.Unit
                    ? rope.BUnit.Unit.GetComponent<IronSpiderController>() : null;
                // A living unit whose controller reports BlockNormal drops its ropes. So does a
                // reacting target in that state.
                if ((controller && controller.BlockNormal && rope.AUnit.Alive)
                    || (rope.ReactB && targetController && targetController.BlockNormal && rope.BUnit.Alive))
                { rope.Release(); strands.RemoveAt(i); continue; }
                Vector3 span = rope.B - rope.A; float distance = span.magnitude;
                // A rope breaks when stretched beyond Maximum or when its age passes Lifetime.
                if (WebPhysicsRules.MustBreak(distance, rope.Maximum, Time.time - rope.Created, rope.Lifetime))
                { rope.Release(); strands.RemoveAt(i); continue; }
                // Ends that nearly coincide get a zero direction, so no impulse is produced and
                // division by zero is avoided.
                Vector3 direction = distance > 0.001f ? span / distance : Vector3.zero;
                Rigidbody surfaceBody = rope.Surface ? rope.Surface.GetComponentInParent<Rigidbody>() : null;
                Vector3 ta = (rope.OriginBody ? rope.OriginBody : rope.ABody).GetPointVelocity(rope.A);

                // Closing speed along the rope: B's point velocity (its body, the surface's
                // rigidbody, or zero for static geometry) minus A's, taken along the direction
                // from A to B.
                float relative = Vector3.Dot((rope.BBody ? rope.BBody.GetPointVelocity(rope.B) : surfaceBody ? surfaceBody.GetPointVelocity(rope.B) : Vector3.zero) - ta, direction);
                float aMass = Mass(rope.AUnit, rope.ABody, rope.WholeA);
                float bMass = rope.ReactB && rope.BBody ? Mass(rope.BUnit, rope.BBody, rope.WholeB) : float.PositiveInfinity;
                // When B is fixed, bMass is infinite and A's mass alone is used. When both move,
                // the reduced mass is used: for A = 80 and B = 20 it is 80·20/100 = 16. When only
                // B is pulled, B's mass is used.
                float affected = !rope.PullA && !float.IsPositiveInfinity(bMass) ? bMass : float.IsPositiveInfinity(bMass) ? aMass : (aMass * bMass) / (aMass + bMass);
                float acceleration = WebPhysicsRules.Acceleration(distance, rope.Rest, relative,
                    rope.Stiffness, rope.Damping, Time.fixedDeltaTime, rope.MaxAcceleration);
                // MaxPullForce caps the force, so a heavy whole-unit mass cannot produce an
                // unbounded pull.
                float pull = Mathf.Min(rope.MaxPullForce, affected * acceleration);
                // Tension is acceleration as a fraction of the cap. The cap is floored at 1 so
                // that a small cap cannot blow up the ratio.
                rope.Tension = acceleration / Mathf.Max(1f, rope.MaxAcceleration);
                rope.State = pull > 0.01f ? StrandState.Taut : StrandState.Slack;
                if (rope.Visual) rope.Visual.Physical(rope.A, rope.B, rope.Tension, Mathf.Max(0f, rope.Rest - distance));
                // The impulse points from A toward B. A is pulled toward B, and B, when it reacts,
                // gets the equal and opposite impulse.
                Vector3 impulse = direction * (pull * Time.fixedDeltaTime);
                if (rope.PullA) Accumulate(rope, false, impulse);
                if (rope.ReactB && rope.BBody) Accumulate(rope, true, -impulse);
            }
        }
        /// <summary>
        /// Solves all registered systems once per fixed step. It then drains the pose queue and
        /// applies every budget as a single velocity change per body.
        /// </summary>
        void FixedUpdate()
        {
            // Runs once per fixed step across all instances, because solvedTick is static.
            if (solvedTick == Time.fixedTime) return;
            solvedTick = Time.fixedTime;
            impulses.Clear();
            // The set is copied first so that systems enabling or disabling during the solve do
            // not change the collection being iterated.
            snapshot.Clear(); snapshot.AddRange(systems);
            // Outside battle, every rope is released and queued requests are discarded without
            // being applied.
            if (!World.InBattle)
            {
                foreach (WebPhysicsSystem system in snapshot) if (system) system.ReleaseAll();
                posture.Clear(); snapshot.Clear();
                return;
            }
            foreach (WebPhysicsSystem system in snapshot)
                if (system && system.isActiveAndEnabled) system.SolveStrands();
            foreach (PostureRequest request in posture)
            {
                PostureRequest item = request;
                // Queued sources are re-checked here. A source that stopped after queueing
                // contributes nothing.
                if (!item.Independent && !SourceRunning(item.Source)) continue;
                if (!item.Body || !item.Body.gameObject.activeInHierarchy || item.Body.isKinematic) continue;
                IronSpiderController owner = item.Body.GetComponentInParent<IronSpiderController>();
                // The owning controller is looked up on the body's parents, so limb bodies of a
                // blocking, living unit are skipped as well.
                if (owner && owner.Self != null && owner.Self.Alive && owner.BlockNormal) continue;
                Budget(item.Body).Add(item.Delta.x, item.Delta.y, item.Delta.z,
                    item.Budget, item.Speed, item.Angular);
            }
            posture.Clear();
            // Budgets are applied only after every rope and request has been added, so each body
            // gets one combined, clamped change per step.
            foreach (KeyValuePair<Rigidbody, WebImpulseBudget> pair in impulses)
            {
                if (!pair.Key || pair.Key.isKinematic) continue;
                Rigidbody rb = pair.Key; WebImpulseBudget budget = pair.Value;
                Vector3 current = rb.velocity;
                // A non-finite velocity is reset to zero before clamping, so one bad value cannot
                // spread through the added change.
                if (!WebPhysicsRules.Finite(current.x) || !WebPhysicsRules.Finite(current.y) || !WebPhysicsRules.Finite(current.z)) current = Vector3.zero;
                // Speed is clamped to the budget's limit before the delta is computed, so the
                // delta is measured from the clamped value.
                rb.velocity = Vector3.ClampMagnitude(current, budget.MaxSpeed);
                Vector3 baseVelocity = rb.velocity;
                WebVector delta = budget.Delta(new WebVector(baseVelocity.x, baseVelocity.y, baseVelocity.z));
                rb.AddForce(new Vector3(delta.X, delta.Y, delta.Z), ForceMode.VelocityChange);
                rb.angularVelocity = Vector3.ClampMagnitude(rb.angularVelocity, budget.MaxAngularSpeed);
            }
            snapshot.Clear();
        }
        internal void ReleaseAll() { foreach (WebStrand rope in strands) rope.Release(); strands.Clear(); }
        void OnEnable() { systems.Add(this); }
        /// <summary>
        /// When the last system leaves, the shared state is reset so that the next system starts
        /// from an empty step.
        /// </summary>
        void Unregister() { ReleaseAll(); systems.Remove(this); if (systems.Count == 0) { impulses.Clear(); snapshot.Clear(); posture.Clear(); solvedTick = float.NegativeInfinity; } }
        void OnDisable() { Unregister(); }
        void OnDestroy() { Unregister(); }
    }
    static class WebSurfaces
    {
        /// <summary>
        /// Returns the nearest hit along the ray whose collider belongs to no unit and carries no
        /// shield contact. In wall mode, hits whose normal has a vertical part above 0.4 are also
        /// rejected, so floors and ceilings are skipped.
        /// </summary>
        internal static bool Cast(Vector3 origin, Vector3 direction, float distance, out RaycastHit found, bool wall = false)
        {
            found = default(RaycastHit);
            // A near-zero direction cannot be normalized, so the cast reports no hit.
            if (direction.sqrMagnitude < 0.001f) return false;
            // Hits are sorted by distance, since RaycastAll does not return them in order. All
            // layers are used and trigger colliders are ignored.
            foreach (RaycastHit hit in Physics.RaycastAll(origin, direction.normalized, distance, ~0, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
                if (hit.collider && World.Get(hit.collider) == null && !hit.collider.GetComponent<CaptainShieldContact>()
                    && !(wall && Mathf.Abs(hit.normal.y) > 0.4f)) { found = hit; return true; }
            return false;
        }
        /// <summary>
        /// Probes six axis directions and four flat diagonals, then keeps the hit with the lowest
        /// weighted distance. The diagonals are normalized inside Cast.
        /// </summary>
        internal static bool Nearest(Vector3 origin, float range, out RaycastHit found, bool wallsFirst = true)
        {
            bool any = false; found = default(RaycastHit); float best = float.MaxValue;
            foreach (Vector3 d in new[] { Vector3.right, Vector3.left, Vector3.forward, Vector3.back, Vector3.down, Vector3.up,
                new Vector3(1f,0,1), new Vector3(-1f,0,1), new Vector3(1f,0,-1), new Vector3(-1f,0,-1) })
                if (Cast(origin, d, range, out RaycastHit h))
                {
                    // Wall hits are weighted at 0.65, so a wall 5 m away scores 3.25 and beats a
                    // floor 4 m away.
                    float bias = wallsFirst && Mathf.Abs(h.normal.y) < 0.4f ? 0.65f : 1f;
                    if (h.distance * bias < best) { any = true; best = h.distance * bias; found = h; }
                }
            return any;
        }
    }
    /// <summary>
    /// Per-unit status timers and their side effects. Each timer is active while Time.time is below
    /// its end time. The immunity times block the same effect from being reapplied too soon.
    /// </summary>
    public sealed class WebStatus : MonoBehaviour
    {
        internal UnitRef Unit;
        /// <summary>
        /// While this is above zero, FixedUpdate skips the snare and shock slowdown.
        /// </summary>
        internal int PhysicsOverrides;
        internal float SnareUntil, BlindUntil, ShockUntil, TripUntil;
        float blindImmunity, shockImmunity, balanceUntil;
        internal Vector3 LastKnown;
        internal UnitRef RememberedTarget;
        internal Rigidbody MemoryRig;
        Rigidbody oldTarget; Behaviour balance; bool oldBalance; GameObject memory;
        internal bool Blind { get { return Time.time < BlindUntil; } }
        internal bool Shock { get { return Time.time < ShockUntil; } }
        /// <summary>
        /// The unit counts as held while any of the three restraint components on the same object
        /// reports Holding.
        /// </summary>
        internal bool Held
        { get {
            WebCocoon cocoon = GetComponent<WebCocoon>();
            SpiderAbilityControl gently = GetComponent<SpiderAbilityControl>();
            WebSurfaceRestraint hold = GetComponent<WebSurfaceRestraint>();
            return (cocoon && cocoon.Holding) || (gently && gently.Holding)
                || (hold && hold.Holding);
        } }
        internal bool Snared { get { return Time.time < SnareUntil; } }
        internal bool CanBlind { get { return CombatRules.CanReapply(Time.time, BlindUntil, blindImmunity); } }
        internal bool CanShock { get { return CombatRules.CanReapply(Time.time, ShockUntil, shockImmunity); } }
        /// <summary>
        /// Shocked or held units stop completely. A snared unit moves at 23% speed.
        /// </summary>
        internal float SpeedFactor { get { return Shock || Held ? 0f : (Snared ? 0.23f : 1f); } }
        /// <summary>
        /// Unit is assigned only when the component is created. An existing component keeps
        /// whatever reference it had.
        /// </summary>
        internal static WebStatus For(UnitRef unit)
        { WebStatus status = unit.Unit.GetComponent<WebStatus>(); if (!status) { status = unit.Unit.gameObject.AddComponent<WebStatus>(); status.Unit = unit; } return status; }
        /// <summary>
        /// A snare that is already active is not refreshed or extended.
        /// </summary>
        internal void Snare(float seconds)
        {
            if (Snared) return;
            SnareUntil = Time.time + seconds;
            WebCocoon.Bind(Unit, seconds, false, 0f);
        }
        /// <summary>
        /// Blinds for 5 s, and the effect cannot be reapplied until 4 s after it ends. The unit's
        /// current target is replaced by a decoy placed at the target's last known position.
        /// </summary>
        internal bool BlindEyes(UnitRef source)
        {
            if (!CanBlind) return false;
            WebCocoon.WatchDeath(Unit);
            // The original target rig is saved so ReleaseMemory can restore it. If there is none,
            // the source becomes the remembered target.
            oldTarget = R.Get<Rigidbody>(Unit.Data, "targetMainRig", null);
            RememberedTarget = oldTarget ? World.Get(oldTarget) : source;
            LastKnown = oldTarget ? oldTarget.position : source.Position;
            BlindUntil = Time.time + 5f; blindImmunity = BlindUntil + 4f;
            // The decoy rigidbody is kinematic, has no gravity and has collision detection turned
            // off. It only gives the unit something to aim at.
            memory = new GameObject("Marvel_Blind_LastKnownPosition"); memory.transform.position = LastKnown;
            MemoryRig = memory.AddComponent<Rigidbody>(); MemoryRig.isKinematic = true; MemoryRig.useGravity = MemoryRig.detectCollisions = false;
            WebEffects.EyeWeb(Unit, 5f);
            return true;
        }
        /// <summary>
        /// Damage is dealt on every call, but the shock stun is skipped while the shock is active
        /// or still under its 3.5 s immunity.
        /// </summary>
        internal void Electrify(UnitRef source)
        {
            WebCocoon.WatchDeath(Unit);
            Unit.Damage(75f, Vector3.up, source);
            if (!CanShock) return;
            ShockUntil = Time.time + 2.2f; shockImmunity = ShockUntil + 3.5f;
            SuspendBalance(2.2f);
            Unit.AddVelocity(Unit.Forward * 1.6f + Vector3.down * 0.9f, 3f);
            WebEffects.Wrap(Unit, true, 2.2f);
        }
        /// <summary>
        /// The chest is pushed forward and down while the feet are pushed backward, which sweeps
        /// the unit over. It also adds a short snare and deals damage.
        /// </summary>
        internal void Trip(UnitRef source)
        {
            // Cooldown: a new trip can start only 1.3 s after the last one ended, which is 2.35 s
            // after it began.
            if (Time.time < TripUntil + 1.3f) return;
            WebCocoon.WatchDeath(Unit);
            TripUntil = Time.time + 1.05f; SuspendBalance(1.05f);
            Vector3 forward = Unit.Forward;
            Rigidbody chest = Unit.Torso ? Unit.Torso.GetComponent<Rigidbody>() : Unit.Main;
            if (chest && !chest.isKinematic) chest.AddForce((forward * 2.7f + Vector3.down * 0.8f) * Unit.Scale, ForceMode.VelocityChange);
            foreach (Transform foot in new[] { Unit.LeftFoot, Unit.RightFoot })
            {
                Rigidbody body = Unit.LimbBody(foot);
                if (body && !body.isKinematic) body.AddForce(-forward * 2.1f * Unit.Scale, ForceMode.VelocityChange);
            }
            SnareUntil = Mathf.Max(SnareUntil, Time.time + 1.1f);
            WebEffects.Wrap(Unit, false, 1.1f);
            Unit.Damage(32f, forward, source);
        }
        /// <summary>
        /// Extends the end time and disables the balance behaviour once. Later calls only extend
        /// the time, so oldBalance keeps the state seen before the first suspension.
        /// </summary>
        internal void SuspendBalance(float seconds)
        {
            balanceUntil = Mathf.Max(balanceUntil, Time.time + seconds);
            if (balance) return;
            // Looks for the balance behaviour in three ways in turn: by type on the unit's data
            // component, by field on the data, and by class name among children, including
            // inactive ones.
            Type type = R.Type("Balance");
            balance = type != null ? R.Component(Unit.Data)?.GetComponent(type) as Behaviour : null;
            if (!balance) balance = R.Get(Unit.Data, "balance") as Behaviour;
            if (!balance) balance = Unit.Unit.GetComponentsInChildren<Behaviour>(true).FirstOrDefault(c => c && c.GetType().Name == "Balance");
            if (!balance) return;
            oldBalance = balance.enabled; balance.enabled = false;
        }
        /// <summary>
        /// Does nothing while shocked or held, so an early resume cannot cut those effects short.
        /// </summary>
        internal void ResumeBalance()
        {
            if (Shock || Held) return;
            balanceUntil = Time.time;
            if (balance) { if (Unit != null && Unit.Alive) balance.enabled = oldBalance; balance = null; }
        }
        /// <summary>
        /// Unlike ResumeBalance, this restores the balance even during shock or hold.
        /// </summary>
        internal void ReleaseBalanceForSuit()
        {
            balanceUntil = Time.time;
            if (balance)
            {
                if (Unit != null && Unit.Alive) balance.enabled = oldBalance;
                balance = null;
            }
        }
        /// <summary>
        /// Death, leaving battle or a missing unit clears every effect. Otherwise a shocked or
        /// snared unit loses part of its horizontal speed each step.
        /// </summary>
        void FixedUpdate()
        {
            if (Unit == null || !Unit.Alive || !World.InBattle) { Clear(); return; }
            if (PhysicsOverrides > 0) return;
            if (Shock || Snared)
            {
                if (Unit.Main)
                {
                    Vector3 before = UnitRef.Flat(Unit.Main.velocity);
                    // The fraction removed per step is rate × step length, capped at 0.3. For
                    // example, shock at 9 × 0.02 s removes 18% of horizontal speed per step.
                    float rate = Shock ? 9f : 3.4f;
                    Unit.AddVelocity(-before * Mathf.Min(0.3f, rate * Time.fixedDeltaTime), 1.5f);
                }
            }
        }
        /// <summary>
        /// While blind, the unit's target and target distance are rewritten every frame to point at
        /// the decoy. Afterwards the memory is released, and the balance is restored once its time
        /// has passed.
        /// </summary>
        void LateUpdate()
        {
            if (Unit == null || !Unit.Alive || !World.InBattle) { Clear(); return; }
            if (Blind && MemoryRig)
            {
                R.Set(Unit.Data, "targetMainRig", MemoryRig); R.Set(Unit.Data, "distanceToTarget", Vector3.Distance(Unit.Position, LastKnown));
            }
            else ReleaseMemory();
            if (balance && Time.time >= balanceUntil) { balance.enabled = oldBalance; balance = null; }
        }
        /// <summary>
        /// Flat direction toward the last known position. Within 0.2 m (squared length 0.04), the
        /// unit's forward direction is returned instead, which avoids normalizing a near-zero
        /// vector.
        /// </summary>
        internal Vector3 MemoryDirection { get { Vector3 d = UnitRef.Flat(LastKnown - Unit.Position); return d.sqrMagnitude > 0.04f ? d.normalized : Unit.Forward; } }
        void ReleaseMemory()
        {
            if (!memory) return;
            // The old target is restored only if the unit still aims at the decoy, so a target
            // chosen in the meantime is not overwritten.
            if (Unit != null && Unit.Unit && R.Get<Rigidbody>(Unit.Data, "targetMainRig", null) == MemoryRig)
                R.Set(Unit.Data, "targetMainRig", oldTarget ? oldTarget : null);
            UnityEngine.Object.Destroy(memory); memory = null; MemoryRig = null; RememberedTarget = null;
        }
        /// <summary>
        /// Resets all timers, and immunities as well through CanReapply's use of the cleared end
        /// times. It removes the decoy and re-enables the balance only when the unit is alive.
        /// </summary>
        void Clear() { BlindUntil = ShockUntil = SnareUntil = TripUntil = balanceUntil = 0f; ReleaseMemory(); if (balance) { if (Unit != null && Unit.Alive) balance.enabled = oldBalance; balance = null; } }
        void OnDisable() { Clear(); }
        void OnDestroy() { Clear(); }
    }
}
