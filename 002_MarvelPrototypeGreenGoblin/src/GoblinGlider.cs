/*
 * Carries a pilot on a kinematic deck built from a prop pack and sized to him. Create records his
 * parts' rest orientations before anything moves, then Dock keeps the deck under his soles. Mount
 * ties his pelvis, feet, torso and head to the deck with ConfigurableJoints. Each physics step
 * FixedUpdate steers the deck toward Goal, keeps it above the ground and passes its acceleration
 * to his bodies. Hits lower HP until Wreck, or PilotLost, drops the joints and hands the deck to
 * gravity, and FixedUpdate shrinks and destroys it 4.5 seconds later.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MarvelPrototype.GreenGoblin
{
    /// <summary>
    /// The Goblin glider as a SYSTEM OF JOINTS, not a floating child object.
    /// Every owned part of the pilot -- pelvis, torso, head, feet -- is driven
    /// toward the deck through a ConfigurableJoint, while the kinematic deck
    /// flies toward its Goal, banks into turns and keeps above the ground.
    /// </summary>
    public sealed class GoblinGlider : MonoBehaviour
    {
        /// <summary>The live gliders.</summary>
        internal static readonly List<GoblinGlider> All = new List<GoblinGlider>();

        /// <summary>
        /// Every entry point checks this state. Mount moves it from Docked to Flying, and Wreck or
        /// PilotLost move it to Wrecked.
        /// </summary>
        internal GliderState State;
        internal GoblinController Owner;
        internal float HP;
        internal float MaxHP;
        internal Rigidbody Body;
        internal int Team;
        /// <summary>
        /// World point the deck steers toward. Mount sets it to the deck's own position so flight
        /// starts at rest, and FixedUpdate overwrites it while the deck is off the map.
        /// </summary>
        internal Vector3 Goal;
        /// <summary>
        /// Pitch and Roll are degrees added to the deck's target attitude. Pitch is clamped to ±30,
        /// and Roll is added to the computed bank before that sum is clamped to ±30.
        /// </summary>
        internal float Pitch;
        internal float Roll;
        /// <summary>
        /// Only the horizontal part is used. FixedUpdate falls back to the deck's forward, then
        /// world forward, when it is near zero.
        /// </summary>
        internal Vector3 Facing = Vector3.forward;
        /// <summary>
        /// MaxSpeed caps the velocity wanted toward Goal, and MaxAccel caps the steering
        /// acceleration in units per second squared.
        /// </summary>
        internal float MaxSpeed = 8f;
        internal float MaxAccel = 16f;

        private GUnit pilot;
        private float scale;

        // Prop anchors (local to the glider).
        private Vector3 footL, footR, engine, gunL, gunR, nose;

        private BoxCollider hull;
        private MeshRenderer view;
        private Light glow;
        private GameObject trail;
        /// <summary>
        /// lastSafe is the last deck position with ground under it, and lastSafeTime is when that
        /// was recorded.
        /// </summary>
        private float lastSafeTime;
        private Vector3 lastSafe;
        /// <summary>
        /// The deck's own velocity while flying. The body is kinematic and moved by MovePosition,
        /// so this field is integrated here rather than read from physics.
        /// </summary>
        private Vector3 vel;
        private float wreckedAt;
        private float flash;
        private bool disposed;
        /// <summary>
        /// Height from the lowest sole to the pelvis, measured once in CaptureRest and used for the
        /// seat height.
        /// </summary>
        private float legLength;
        private bool smoking;
        private readonly List<Joint> joints = new List<Joint>();
        private readonly List<Collider> pilotColliders = new List<Collider>();
        /// <summary>
        /// Keyed by weapon instance id; each value is the time before which that weapon cannot hit
        /// again.
        /// </summary>
        private readonly Dictionary<int, float> weaponCooldown = new Dictionary<int, float>();
        /// <summary>
        /// Each pilot body's rotation relative to his facing, recorded before any joint exists.
        /// </summary>
        private readonly Dictionary<Rigidbody, Quaternion> rest = new Dictionary<Rigidbody, Quaternion>();
        /// <summary>
        /// Each joint's target orientation in the deck frame, kept so JointReport can measure the
        /// error.
        /// </summary>
        private readonly Dictionary<Joint, Quaternion> desired = new Dictionary<Joint, Quaternion>();

        /// <summary>
        /// While Flying the kinematic body's velocity is not meaningful, so the integrated vel is
        /// returned. Otherwise the physics velocity is used, such as a falling wreck's.
        /// </summary>
        internal Vector3 Velocity => State == GliderState.Flying ? vel :
            (Body ? Body.velocity : Vector3.zero);

        internal static GoblinGlider Create(GoblinController owner, GUnit u)
        {
            var pack = GoblinPack.Get("GliderProps.bin");
            GameObject go = pack.Part("Glider", null, "Goblin_Glider_" + u.Id);
            var g = go.AddComponent<GoblinGlider>();
            g.Owner = owner;
            g.pilot = u;
            g.Team = u.Team;
            g.scale = GoblinRules.GliderScale(u.Scale);
            g.MaxHP = g.HP = GoblinRules.GliderHealth;

            go.transform.localScale = Vector3.one * g.scale;

            // Must run before Dock or any joint so the recorded orientations are the pilot's
            // unmodified pose.
            g.CaptureRest(u);

            g.footL = pack.Anchor("Anchor_FootL");
            g.footR = pack.Anchor("Anchor_FootR");
            g.engine = pack.Anchor("Anchor_Engine");
            g.gunL = pack.Anchor("Anchor_GunL");
            g.gunR = pack.Anchor("Anchor_GunR");
            g.nose = pack.Anchor("Anchor_Nose");

            // Mesh-derived solid: a simple box over the visual extents.
            Bounds b = pack.Mesh("Glider").bounds;
            g.hull = go.AddComponent<BoxCollider>();
            g.hull.center = new Vector3(b.center.x, b.center.y, b.center.z);
            // Width and length shrink to 92% and 90%, height to 75% but never below 0.12. For
            // example, a mesh 0.1 tall gives a 0.12 hull, not 0.075.
            g.hull.size = new Vector3(b.size.x * 0.92f, Mathf.Max(0.12f, b.size.y * 0.75f), b.size.z * 0.9f);
            g.view = go.GetComponent<MeshRenderer>();

            // The glider takes the layer of the pilot's main body or unit root, so it collides
            // with the same layers he does.
            GameObject root = u.Main ? u.Main.gameObject : u.Unit.gameObject;
            go.layer = root.layer;

            g.Body = go.AddComponent<Rigidbody>();
            // Kinematic, so the deck goes exactly where MovePosition sends it, and the joints pull
            // the pilot toward it without the deck giving way. Mass and drag only matter after
            // Wreck makes it dynamic.
            g.Body.isKinematic = true;
            g.Body.useGravity = false;
            g.Body.mass = Mathf.Max(8f, u.Mass * 0.9f);
            g.Body.drag = 0.4f;
            g.Body.angularDrag = 5f;
            g.Body.interpolation = RigidbodyInterpolation.Interpolate;
            g.Body.maxAngularVelocity = 8f;

            var gl = new GameObject("Goblin_GliderGlow");
            gl.transform.SetParent(go.transform, false);
            gl.transform.localPosition = g.engine;
            g.glow = gl.AddComponent<Light>();
            g.glow.type = LightType.Point;
            g.glow.color = new Color(0.55f, 1f, 0.2f);
            g.glow.range = 2.2f * g.scale;
            // Stays dark until FixedUpdate lights it in flight.
            g.glow.intensity = 0f;

            // His own colliders must not fight his deck.
            foreach (Collider c in u.Unit.GetComponentsInChildren<Collider>(true))
            {
                if (!c) continue;
                g.pilotColliders.Add(c);
                Physics.IgnoreCollision(g.hull, c, true);
            }

            GoblinGlider.All.Add(g);
            // Registers the glider and places it under the pilot's soles immediately.
            g.Dock();
            return g;
        }

        internal Vector3 World(Vector3 local) { return transform.TransformPoint(local); }

        // Gameplay anchors in world space, so a shot fired from the glider
        // leaves where the visible mesh says it is.
        internal Vector3 GunL { get { return World(gunL); } }
        internal Vector3 GunR { get { return World(gunR); } }
        internal Vector3 Nose { get { return World(nose); } }
        internal Vector3 Deck { get { return transform.position; } }

        // ---- SOLE-BASED REST MEASUREMENT ---------------------------
        // A part's pivot is NOT its walking surface, so bone geometry gives a
        // wrong rest height. The collider that lies closest to the ground IS
        // the sole, in any pose, so rest heights measure that instead.

        private static Vector3 Sole(Rigidbody foot)
        {
            // Returns the bottom of the foot body's lowest solid collider: that collider's center
            // in x and z, at its min y. A collider counts only if its bottom lies at or below the
            // best height so far, which starts at the body pivot. If none does, the center of mass
            // at pivot height is used. For example, pivot y 0.10 and boot box min y 0.02 gives y
            // 0.02 at the box center.
            if (!foot) return Vector3.zero;
            float floor = foot.position.y;
            Collider underside = null;
            foreach (Collider c in foot.GetComponentsInChildren<Collider>(true))
            {
                if (!c || c.isTrigger || c.attachedRigidbody != foot) continue;
                Bounds cb = c.bounds;
                if (cb.min.y < floor + 0.0001f) { floor = cb.min.y; underside = c; }
            }
            Vector3 point = underside ? underside.bounds.center : foot.worldCenterOfMass;
            point.y = floor;
            return point;
        }

        /// <summary>
        /// Finds the rigidbody on the transform or its nearest parent. It is used for every pilot
        /// part, not only the feet.
        /// </summary>
        private Rigidbody Foot(Transform t)
        {
            if (!t) return null;
            return t.GetComponent<Rigidbody>() ?? t.GetComponentInParent<Rigidbody>();
        }

        // ---- DOCK ---------------------------------------------------
        // One deck under his feet, in the direction he is FACING.
        internal void Dock()
        {
            // Centres the deck between the two soles at the lower sole's height. It sets both the
            // transform and the body, so the interpolated kinematic body matches at once.
            if (State != GliderState.Docked || !pilot.Unit) return;
            Rigidbody lf = Foot(pilot.LeftFoot), rf = Foot(pilot.RightFoot);
            Vector3 a = lf ? Sole(lf) : pilot.Position;
            Vector3 b = rf ? Sole(rf) : pilot.Position;
            Vector3 pos = (a + b) * 0.5f;
            pos.y = Mathf.Min(a.y, b.y);
            transform.SetPositionAndRotation(pos, Quaternion.LookRotation(pilot.Forward, Vector3.up));
            Body.position = pos;
            Body.rotation = transform.rotation;
        }

        // ---- CAPTURE REST poses -------------------------------------
        /// <summary>
        /// Every pilot part's natural orientation RELATIVE TO HIS FACING, held
        /// from BEFORE we touched anything, plus his leg length. Driving a joint
        /// to identity would twist his parts sideways; driving them to this
        /// restores how he was made.
        /// </summary>
        private void CaptureRest(GUnit u)
        {
            // Dividing out his facing makes each stored rotation facing-independent. Rest later
            // multiplies it by the deck frame, so he keeps the same relation to the deck that he
            // had to his own facing.
            Quaternion inv = Quaternion.Inverse(Quaternion.LookRotation(u.Forward, Vector3.up));
            // A body shared by several of these transforms is stored only once.
            foreach (Transform t in new[] { u.Hip, u.Torso, u.Head, u.LeftFoot, u.RightFoot })
            {
                Rigidbody b = Foot(t);
                if (b && !rest.ContainsKey(b)) rest[b] = inv * b.rotation;
            }
            if (u.Main && !rest.ContainsKey(u.Main)) rest[u.Main] = inv * u.Main.rotation;
            // Leg length = feet-down distance to the pelvis, for the seat.
            float ymin = float.MaxValue;
            foreach (Transform t in new[] { u.LeftFoot, u.RightFoot })
            {
                Rigidbody b = Foot(t);
                if (b) ymin = Mathf.Min(ymin, Sole(b).y);
            }
            legLength = u.Main && ymin < float.MaxValue
                ? Mathf.Clamp(u.Main.position.y - ymin, 0.3f * u.Scale, 1.6f * u.Scale)
                : 0.85f * u.Scale;
        }

        /// <summary>Take off: build the joint system.</summary>
        internal void Mount()
        {
            if (State != GliderState.Docked || !pilot.Unit) return;
            // Docking first puts the deck under his current soles, so every foot joint starts with
            // almost no position error.
            Dock();
            State = GliderState.Flying;
            vel = Vector3.zero;
            // Speculative continuous detection keeps the fast-moving kinematic hull from skipping
            // through colliders between steps.
            Body.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
            Quaternion deck = transform.rotation;

            // ---- FEET: anchored at their soles ------------------------
            for (int i = 0; i < 2; i++)
            {
                Rigidbody b = Foot(i == 0 ? pilot.LeftFoot : pilot.RightFoot);
                // A foot that resolves to the main body is skipped, so the pelvis gets only its
                // seat joint.
                if (!b || b == pilot.Main) continue;
                Vector3 sole = Sole(b);
                // The sole is stored in the foot's local space, so the joint pulls the boot's
                // underside, not its pivot, onto the deck anchor.
                Vector3 anchor = b.transform.InverseTransformPoint(sole);
                Vector3 j = i == 0 ? footL : footR;
                ConfigurableJoint t = Drive(b, anchor, j, 3500, 70, Rest(b, deck, 0f), 700, 30);
                // Projection: if the deck yaws far ahead of a foot, the joint
                // snaps the boot under him rather than dragging it.
                t.projectionMode = JointProjectionMode.PositionAndRotation;
                t.projectionDistance = 0.05f * scale;
                t.projectionAngle = 30f;
            }

            // ---- PELVIS: held above the deck by his leg length ---------
            Vector3 beam = (footL + footR) * 0.5f;                                 // deck frame
            // The seat sits 0.9 leg lengths above the midpoint between the foot anchors, and
            // slightly behind it by 0.03 times his scale.
            Vector3 seatWorld = World(beam) + Vector3.up * legLength * 0.9f - transform.forward * 0.03f * pilot.Scale;
            if (pilot.Main)
                Drive(pilot.Main, Vector3.zero, transform.InverseTransformPoint(seatWorld),
                    2600, 110, Rest(pilot.Main, deck, 8f), 2400, 95);

            // ---- TORSO & HEAD: orientation only, weaker drives ---------
            Rigidbody tor = Foot(pilot.Torso);
            if (tor && tor != pilot.Main)
                Drive(tor, null, Vector3.zero, 0, 0, Rest(tor, deck, 16f), 1800, 70);
            Rigidbody head = Foot(pilot.Head);
            // The head is skipped when it resolves to the same body as the pelvis or torso, so one
            // body never gets two rotation drives.
            if (head && head != pilot.Main && head != tor)
                Drive(head, null, Vector3.zero, 0, 0, Rest(head, deck, -6f), 600, 25);

            // Starting Goal and the safe point at the deck means no jump on take-off and a valid
            // fallback from the first step.
            Goal = transform.position;
            lastSafe = transform.position;
            lastSafeTime = Time.time;

            trail = GoblinVfx.Spawn(GoblinFx.Fire, World(engine), 0.35f * scale, 600f, transform, true);
        }

        // ---- diagnostics --------------------------------------------
        internal string JointReport()
        {
            var s = new System.Text.StringBuilder();
            foreach (Joint j in joints)
            {
                if (!j) continue;
                float miss = Vector3.Distance(j.transform.TransformPoint(j.anchor),
                                              transform.TransformPoint(j.connectedAnchor));
                float ang = desired.TryGetValue(j, out Quaternion d)
                    ? Quaternion.Angle(Quaternion.Inverse(Body.rotation) * j.transform.rotation, d) : -1f;
                s.Append(j.name).Append(':')
                 .Append(miss.ToString("0.00")).Append("m/")
                 .Append(ang.ToString("0")).Append("deg ");
            }
            return s.ToString();
        }

        private Quaternion Rest(Rigidbody b, Quaternion frame, float lean)
        {
            Quaternion r;
            // A body without a recorded rest uses its current rotation relative to the deck.
            if (!rest.TryGetValue(b, out r)) r = Quaternion.Inverse(transform.rotation) * b.rotation;
            // The lean is applied inside the frame and before the rest rotation, so it tilts the
            // part about the deck's own x axis.
            return frame * Quaternion.Euler(lean, 0f, 0f) * r;
        }

        /// <summary>A joint from a pilot part to the deck: free motion, with an
        /// optional position drive toward a deck point and a slerp drive toward
        /// a world orientation, both scaled by the part's mass.
        /// </summary>
        private ConfigurableJoint Drive(Rigidbody b, Vector3? anchor, Vector3 deckPoint,
                                        float spring, float damper,
                                        Quaternion world, float rotSpring, float rotDamper)
        {
            ConfigurableJoint j = b.gameObject.AddComponent<ConfigurableJoint>();
            j.connectedBody = Body;
            j.autoConfigureConnectedAnchor = false;
            j.enableCollision = false;
            // Every axis is free: the joint forbids nothing and only its drives pull. Parts can be
            // knocked away and spring back instead of being locked.
            j.xMotion = j.yMotion = j.zMotion = ConfigurableJointMotion.Free;
            j.angularXMotion = j.angularYMotion = j.angularZMotion = ConfigurableJointMotion.Free;
            if (anchor.HasValue)
            {
                j.anchor = anchor.Value;
                j.connectedAnchor = deckPoint;
                // Spring and damper are multiplied by the part's mass, so light and heavy parts
                // respond with the same acceleration.
                var d = new JointDrive { positionSpring = spring * b.mass, positionDamper = damper * b.mass, maximumForce = float.MaxValue };
                j.xDrive = j.yDrive = j.zDrive = d;
                // A zero target makes the drive pull the part's anchor onto the deck's connected
                // anchor.
                j.targetPosition = Vector3.zero;
            }
            Quaternion have = Quaternion.Inverse(Body.rotation) * b.rotation;
            Quaternion want = Quaternion.Inverse(Body.rotation) * world;
            j.rotationDriveMode = RotationDriveMode.Slerp;
            // The joint measures rotation from its pose at creation, so the target is the wanted
            // pose expressed against that starting pose. When the part already matches want, this
            // is identity and no torque results.
            j.targetRotation = Quaternion.Inverse(want) * have;
            j.slerpDrive = new JointDrive { positionSpring = rotSpring * b.mass, positionDamper = rotDamper * b.mass, maximumForce = float.MaxValue };
            // Recorded so Release can destroy the joint and JointReport can check it.
            joints.Add(j);
            desired[j] = want;
            return j;
        }

        // ---- simulation --------------------------------------------
        private void FixedUpdate()
        {
            if (disposed) return;
            if (State == GliderState.Docked)
            {
                // While docked outside battle the deck follows his feet every step; in battle it
                // stays where it is.
                if (!GoblinWorld.InBattle) Dock();
                return;
            }

            if (State == GliderState.Wrecked)
            {
                // At 3.8 seconds the wreck starts shrinking linearly over 0.7 seconds, never below
                // 5%, and at 4.5 it is destroyed. For example, t 4.15 gives half scale.
                float t = Time.time - wreckedAt;
                if (t > 4.5f) { Destroy(gameObject); return; }
                if (t > 3.8f)
                    transform.localScale = Vector3.one * scale * Mathf.Max(0.05f, (4.5f - t) / 0.7f);
                return;
            }

            // Flying.
            if (!GoblinWorld.InBattle)                 // flight halts outside battle
            {
                return;
            }
            // A non-finite position or velocity resets the deck to the last point that had ground
            // under it.
            if (!GoblinRules.Finite(Body.position) || !GoblinRules.Finite(vel))
            {
                vel = Vector3.zero;
                Body.position = lastSafe;
            }
            RaycastHit hit;
            Vector3 p = Body.position;
            // Probes from 2 units above the deck with a 60 unit range; ground found means the deck
            // is over the map.
            bool overMap = GoblinWorld.Ground(p + Vector3.up * 2f, 60f, out hit);
            if (overMap)
            {
                lastSafe = p;
                lastSafeTime = Time.time;
            }
            else
            {
                Goal = lastSafe + Vector3.up * 2f;       // fall back over the map
                // Off-map time counts from the last moment ground was found, so a brief gap does
                // not wreck it.
                if (Time.time - lastSafeTime > GoblinRules.OutOfBoundsSeconds)
                {
                    GoblinPlugin.Log("Goblin glider left the map; crashing it (unit=" + pilot.Id + ").");
                    Wreck("lost over the map edge");
                    return;
                }
            }

            float dt = Time.fixedDeltaTime;
            // Wanted velocity is 1.9 times the offset to Goal, capped at MaxSpeed; the steering
            // acceleration is 4.2 times the difference, capped at MaxAccel. For example, Goal 2
            // ahead from rest gives 3.8, then 15.96, so vel grows by about 0.32 in a 0.02 second
            // step.
            Vector3 toGoal = Vector3.ClampMagnitude((Goal - p) * 1.9f, MaxSpeed) - vel;
            Vector3 accel = Vector3.ClampMagnitude(toGoal * 4.2f, MaxAccel);
            if (!GoblinRules.Finite(accel)) accel = Vector3.zero;
            // Total speed is capped at 1.35 times the dive speed.
            vel = Vector3.ClampMagnitude(vel + accel * dt, GoblinRules.DiveSpeed * 1.35f);
            Vector3 next = p + vel * dt;
            // Keeps the deck 0.05 times its scale above the ground hit. Any downward speed is
            // cancelled so it does not build up against the floor.
            if (overMap && next.y < hit.point.y + 0.05f * scale)
            {
                next.y = hit.point.y + 0.05f * scale;
                if (vel.y < 0f) vel.y = 0f;
            }
            Body.MovePosition(next);

            // Relay the deck's acceleration to every part of him.
            foreach (Rigidbody b in pilot.Bodies)
                if (b && !b.isKinematic) b.AddForce(accel, ForceMode.Acceleration);

            Vector3 facing = Facing; facing.y = 0f;
            if (facing.sqrMagnitude < 0.01f) facing = transform.forward; facing.y = 0f;
            if (facing.sqrMagnitude < 0.01f) facing = Vector3.forward;
            // Cross(up, facing) is the deck's right, so accelerating right gives a negative roll
            // that dips the right side into the turn. For example, 5 units right gives -11 degrees
            // before Roll is added and the sum is clamped to ±30.
            float bank = Mathf.Clamp(-Vector3.Dot(accel, Vector3.Cross(Vector3.up, facing.normalized)) * 2.2f + Roll, -30f, 30f);
            Quaternion target = Quaternion.LookRotation(facing.normalized, Vector3.up)
                * Quaternion.Euler(Mathf.Clamp(Pitch, -30f, 30f), 0f, bank);
            // The deck turns at most 150 degrees per second toward the target attitude.
            Body.MoveRotation(Quaternion.RotateTowards(Body.rotation, target, 150f * dt));

            // Base 1.2, up to 2.2 more as speed approaches the dive speed, and 3 more during the
            // 0.08 second flash after a hit.
            if (glow) glow.intensity = 1.2f + Mathf.Clamp01(vel.magnitude / GoblinRules.DiveSpeed) * 2.2f + (flash > Time.time ? 3f : 0f);
        }

        // ---- damage -------------------------------------------------
        internal void Damage(float amount, string why)
        {
            // Docked or wrecked gliders, and zero, negative or non-finite amounts, are ignored.
            if (State != GliderState.Flying || amount <= 0f || !GoblinRules.Finite(amount)) return;
            HP -= amount;
            flash = Time.time + 0.08f;
            // Smoke starts once, the first time HP falls to 35% of MaxHP; for MaxHP 200 that is
            // 70.
            if (HP <= MaxHP * 0.35f && !smoking)
            {
                smoking = true;
                GoblinVfx.Spawn(GoblinFx.Smoke, World(engine), 0.5f * scale, 600f, transform, false);
            }
            if (HP <= 0f) Wreck(why);
        }
        internal void ProjectileHit(Component projectile, float damage)
        {
            if (State != GliderState.Flying) return;
            if (GoblinWorld.TeamOf(projectile) == Team) return;        // never own team
            Damage(damage, "projectile " + projectile.name);
        }
        internal void WeaponHit(Component weapon)
        {
            if (State != GliderState.Flying || !weapon) return;
            if (GoblinWorld.TeamOf(weapon) == Team) return;
            int key = weapon.GetInstanceID();
            float t;
            // A swing can touch the hull on several steps, so each weapon may hit only once per
            // 0.45 seconds.
            if (weaponCooldown.TryGetValue(key, out t) && Time.time < t) return;   // one blow per swing
            weaponCooldown[key] = Time.time + 0.45f;
            // Weapon damage is raised to at least 5 and then 60% is applied; for example, 20 deals
            // 12, and a missing value deals 3.
            float dmg = Mathf.Max(5f, R.Get<float>(weapon, "damage", 0f));
            Damage(dmg * 0.6f, "melee " + weapon.name);
        }
        private void OnCollisionEnter(Collision c)
        {
            // Only collisions with rigidbody-bearing colliders can cause impact damage.
            if (State != GliderState.Flying || c == null || !c.rigidbody) return;
            // Units and projectiles deal no impact damage here.
            if (GoblinWorld.Get(c.collider) != null) return;
            if (c.collider.GetComponentInParent<GoblinProjectile>()) return;
            float vn = c.relativeVelocity.magnitude;
            // Relative speed above 8 deals 8 damage per unit, capped at 150, and only bodies
            // heavier than 2 count. For example, 15 deals 56, and 30 is capped from 176 to 150.
            if (vn > 8f && c.rigidbody.mass > 2f)
                Damage(Mathf.Min(150f, (vn - 8f) * 8f), "impact " + c.collider.name);
        }

        // ---- wreck --------------------------------------------------
        internal void Wreck(string why)
        {
            // Repeat calls do nothing. Joints are released before the body turns dynamic, so the
            // falling deck does not drag the pilot with it.
            if (State == GliderState.Wrecked || disposed) return;
            bool wasFlying = State == GliderState.Flying;
            State = GliderState.Wrecked;
            wreckedAt = Time.time;
            Release();
            Body.isKinematic = false;
            Body.useGravity = true;
            Body.drag = 0.1f;
            // The falling deck keeps its flight velocity, plus a random spin.
            Body.velocity = vel;
            Body.AddTorque(new Vector3(UnityEngine.Random.Range(-6f, 6f), UnityEngine.Random.Range(-4f, 4f), UnityEngine.Random.Range(-8f, 8f)), ForceMode.VelocityChange);
            GoblinVfx.Spawn(GoblinFx.Explosion, transform.position, 0.9f * scale, 3f, null, false);
            GoblinVfx.Spawn(GoblinFx.Smoke, transform.position, 0.7f * scale, 4.5f, transform, false);
            if (trail) Destroy(trail);
            if (glow) glow.intensity = 0f;
            GoblinPlugin.Log("Goblin glider destroyed (" + why + ") unit=" + pilot.Id + " hp=" + HP.ToString("0"));
            // The owner is told only when a flying glider is lost, not when a docked one is
            // wrecked.
            if (wasFlying && Owner) Owner.OnGliderLost();
        }
        /// <summary>The PILOT died mid-flight: the glider lets go of him and
        /// falls, to be collected like a wreck.</summary>
        internal void PilotLost()
        {
            // Does the same hand-off as Wreck but without explosion, log or owner notice, and
            // leaves drag unchanged.
            if (State == GliderState.Wrecked || disposed) return;
            State = GliderState.Wrecked;
            wreckedAt = Time.time;
            Release();
            Body.isKinematic = false;
            Body.useGravity = true;
            Body.velocity = vel;
            if (trail) Destroy(trail);
            if (glow) glow.intensity = 0f;
        }
        private void Release()
        {
            // Destroyed joints and null entries are both skipped, so calling this again, as
            // OnDestroy does, is harmless.
            foreach (Joint j in joints) if (j) Destroy(j);
            joints.Clear();
        }

        /// <summary>True while flying.</summary>
        internal bool Mounted { get { return State == GliderState.Flying; } }

        /// <summary>
        /// disposed stops any later FixedUpdate, Wreck or PilotLost from touching the glider, and
        /// removing it from All unregisters it.
        /// </summary>
        private void OnDestroy() { disposed = true; Release(); GoblinGlider.All.Remove(this); if (trail) Destroy(trail); }
    }
}
