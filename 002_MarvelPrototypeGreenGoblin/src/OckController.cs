/*
 * Turns a ragdoll unit into a multi-armed physics rig. When battle starts it creates a kinematic
 * carrier rigidbody and joins the unit's pelvis, torso, head, hips and feet to it with spring
 * joints, so moving the carrier drags the body along. Each physics tick it picks a target,
 * re-plans its state every 0.2 s, and moves the carrier with a foothold gait. Outside a fall it
 * then runs projectile defence, attacks and weapon scavenging as per-arm command programs, checks
 * live grabs and advances every arm. Grabs are joints from a victim to a claw, kept in one list
 * that only Attach adds to and that Release, ReleaseAll and UpdateGrabs empty. A fall or death
 * detaches the carrier and turns the arms limp; after a fall, steady ground contact reattaches it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MarvelPrototype.GreenGoblin;

/// <summary>
/// Doctor Octopus is a PHYSICS RIG. His body hangs from a kinematic carrier through joints,
/// and each of his four tentacles is an OckArm with its own claw, reach and task program.
///
/// The two lower arms are his legs and always support him; the upper pair fights. When the
/// target is far away, nothing is held and no threat was seen lately, the upper pair joins
/// the legs and he walks on four.
/// </summary>
public sealed class OckController : MonoBehaviour
{
    /// <summary>
    /// Static tallies shared by every instance, counted up as actions happen; they are never reset
    /// here.
    /// </summary>
    internal static int Hits, Grabs, Throws, Slams, Intercepts, Pushes, Steps, Smashes, Sweeps, Thrusts, Punches;
    internal static int EdgeStops, HeavyRefused, GrabReleases;
    internal static int WeaponsPicked, WeaponsDropped;
    /// <summary>
    /// Next time Scavenge may scan, throttled to every 0.5 s.
    /// </summary>
    float nextScavenge;
    internal static int Shields;
    /// <summary>
    /// Cached result of Shooter(); shooterScan is the time after which it is recomputed.
    /// </summary>
    GUnit shooter;
    float shooterScan;

    /// <summary>
    /// Registry of live controllers: Initialize adds to it and OnDestroy removes from it.
    /// </summary>
    internal static readonly List<OckController> All = new List<OckController>();
    /// <summary>
    /// The index order fixes which socket each arm gets. Stow, Foothold and Side treat even indices
    /// as the negative-x side, and indices below 2 as the upper pair.
    /// </summary>
    static readonly string[] SocketNames = { "Socket_UL", "Socket_UR", "Socket_LL", "Socket_LR" };
    /// <summary>
    /// Instance IDs of weapon components already claimed by any controller, so two arms never go
    /// for the same weapon.
    /// </summary>
    static readonly HashSet<int> taken = new HashSet<int>();

    internal OckState State;
    internal GUnit Self;
    internal GUnit Target;
    /// <summary>
    /// MovedDistance and MinPlantedWhileMoving are only updated in Gait while the body moves faster
    /// than 0.2 m/s. The minimum starts at 4 and can only go down.
    /// </summary>
    internal float MovedDistance;
    internal int MinPlantedWhileMoving = 4;
    internal readonly OckArm[] Arms = new OckArm[4];

    GoblinMotor motor;
    GoblinCostume costume;
    Rigidbody carrier;
    /// <summary>
    /// S scales every authored offset: it is unit scale / 0.71, so a unit of scale 1.42 gets S = 2.
    /// standHeight is the pelvis height above the floor that Gait rides at.
    /// </summary>
    float S, standHeight;
    /// <summary>
    /// Each of these is a Time.time deadline, compared with &gt;= or &lt; against the current time.
    /// </summary>
    float retarget, think, repositionUntil, repositionReady, nextAction, interceptReady;
    bool fourLeg;
    Vector3 goal, bodyVel, lastPos;
    Vector3 facing = Vector3.forward;
    /// <summary>
    /// A -10 start means no threat counts as recent. A -1 marks fall or ground timers that are not
    /// running.
    /// </summary>
    float lastThreat = -10f, fallSince = -1f, groundedSince = -1f;
    Transform belly;
    MeshFilter bellyMesh;

    readonly List<Joint> joints = new List<Joint>();
    /// <summary>
    /// Rest rotations of the body bones, stored relative to the facing at Initialize so RestOf can
    /// re-apply them in any later frame.
    /// </summary>
    readonly Dictionary<Rigidbody, Quaternion> rest = new Dictionary<Rigidbody, Quaternion>();
    /// <summary>
    /// Active grabs. A two-arm slam can hold one victim with two entries.
    /// </summary>
    readonly List<Grab> grabs = new List<Grab>();
    /// <summary>
    /// Unit IDs already refused by CanLift, used only to log each refusal once.
    /// </summary>
    readonly HashSet<int> refused = new HashSet<int>();
    /// <summary>
    /// Per-attack cooldown expiry times, keyed by the names Fight and Defend use with Ready and
    /// Cool.
    /// </summary>
    readonly Dictionary<string, float> ready = new Dictionary<string, float>();

    /// <summary>
    /// Must run before anything else. FixedUpdate does nothing while Self is null, and OnDestroy
    /// tolerates arms that were never built.
    /// </summary>
    internal void Initialize(GUnit u, GoblinCostume c)
    {
        Self = u; costume = c;
        motor = new GoblinMotor(u);
        // S is fixed here. Changing the unit's scale later does not change how far the arms reach
        // or where the legs plant.
        S = u.Scale / 0.71f;
        All.Add(this);
        State = OckState.Placement;
        facing = u.Forward;

        // Poses are stored relative to the frame he is standing in at Initialize(): the carrier
        // yaws toward the battle, so absolute pelvis/torso targets would be wrong.
        Quaternion frame = Quaternion.Inverse(
            Quaternion.LookRotation(facing, Vector3.up));
        // Only the first rigidbody seen for each bone is recorded. Bones that share a rigidbody
        // keep the first entry.
        foreach (Transform bone in new[] { u.Hip, u.Torso, u.Head })
        {
            Rigidbody b = Body(bone);
            if (b && !rest.ContainsKey(b)) rest[b] = frame * b.rotation;
        }
        if (u.Main && !rest.ContainsKey(u.Main)) rest[u.Main] = frame * u.Main.rotation;

        // Stand just above the ground.
        float foot = float.MaxValue;
        // The lowest point of the non-trigger colliders owned directly by each foot rigidbody
        // gives the floor height under the pelvis.
        foreach (Transform t in new[] { u.LeftFoot, u.RightFoot })
        {
            Rigidbody fb = Body(t);
            if (!fb) continue;
            foreach (Collider col in fb.GetComponentsInChildren<Collider>(true))
            {
                if (!col || col.isTrigger || col.attachedRigidbody != fb) continue;
                foot = Mathf.Min(foot, col.bounds.min.y);
            }
        }
        // Example: pelvis at y 1.00 and lowest foot collider at 0.05 give 0.95 + LiftHeight. With
        // no usable foot colliders it falls back to 0.9 * S.
        standHeight = (foot < float.MaxValue ? u.Main.position.y - foot : 0.9f * S) + OckRules.LiftHeight;

        for (int i = 0; i < 4; i++)
        {
            Transform socket = c.Anchor("Frame", SocketNames[i]);
            Vector3 local = socket ? socket.localPosition : Vector3.zero;
            // Mathf.Sign returns 1 for 0, so a missing socket at the origin biases its arm to the
            // positive-x side. The y bias is 0.45 for sockets above the frame origin and -0.25
            // otherwise.
            Vector3 bias = new Vector3(Mathf.Sign(local.x) * 0.9f, local.y > 0 ? 0.45f : -0.25f, -1f);
            Arms[i] = new OckArm(i, u, socket, bias, 1.15f * S);
        }

        // Every key Fight uses must exist here, because Ready returns false for a missing key.
        // Begin re-staggers these zero times.
        foreach (string k in new[] { "punch", "sweep", "smash", "thrust", "grab", "slam", "push", "shield" }) ready[k] = 0f;

        PlacementPose();
    }

    /// <summary>
    /// Takes the transform's own rigidbody, else one on a parent. A null transform gives null,
    /// which every caller checks.
    /// </summary>
    static Rigidbody Body(Transform t)
    {
        if (!t) return null;
        return t.GetComponent<Rigidbody>() ?? t.GetComponentInParent<Rigidbody>();
    }

    /// <summary>
    /// The facing direction flattened to the horizontal. A facing that is vertical or near zero
    /// (squared length ≤ 0.01) falls back to world forward, so LookRotation never gets a zero
    /// vector.
    /// </summary>
    Quaternion Yaw
    {
        get
        {
            Vector3 f = facing; f.y = 0f;
            return Quaternion.LookRotation(f.sqrMagnitude > 0.01f ? f.normalized : Vector3.forward, Vector3.up);
        }
    }

    /// <summary>
    /// Uses the carrier once it exists, else the unit's main body, else this object's transform.
    /// </summary>
    Vector3 BodyPos => carrier ? carrier.position : (Self.Main ? Self.Main.position : transform.position);

    Vector3 Right => Yaw * Vector3.right;
    Vector3 Fwd => Yaw * Vector3.forward;

    /// <summary>
    /// The probe starts 3 m above p with a 9 m cast. On a miss, point is p itself, so callers must
    /// check the return value before trusting it.
    /// </summary>
    static bool Ground(Vector3 p, out Vector3 point)
    {
        bool hit = GoblinWorld.Ground(p + Vector3.up * 3f, 9f, out RaycastHit rh);
        point = hit ? rh.point : p;
        return hit;
    }

    /// <summary>
    /// Arms 2 and 3 always bear weight. Arms 0 and 1 do so only in four-legged mode.
    /// </summary>
    bool Support(int i) => fourLeg || i >= 2;

    // Placement: the lower arms stand on the ground, the upper arms are stowed.
    void PlacementPose()
    {
        // Re-run every tick before battle. The lower arms plant 1.3 * S out to each side and 0.25
        // * S ahead. A leg with no ground found keeps whatever state it had.
        Vector3 p = Self.Main ? Self.Main.position : transform.position;
        for (int i = 0; i < 4; i++)
        {
            OckArm a = Arms[i];
            if (i >= 2)
            {
                if (Ground(p + Yaw * new Vector3(i == 2 ? -1.3f : 1.3f, 0f, 0.25f) * S, out Vector3 g))
                {
                    a.Planted = g; a.HasPlant = true; a.Task = ArmTask.Supporting;
                }
            }
            else a.Tip = Stow(i);
        }
    }

    /// <summary>
    /// Example, arm 0: (-1.05, 0.55, -0.75) * S from the body in the yawed frame, i.e. up, out to
    /// its side and behind. The lower pair sits 0.10 * S below the body instead.
    /// </summary>
    Vector3 Stow(int i)
    {
        float side = i % 2 == 0 ? -1 : 1;
        return BodyPos + Yaw * new Vector3(side * 1.05f, i < 2 ? 0.55f : -0.10f, -0.75f) * S;
    }

    /// <summary>
    /// The order matters. Gait moves the carrier before attacks read BodyPos. Grabs are checked
    /// after new programs start. Arms tick after all of that. A dead rig still ticks its arms so
    /// the limp programs from Die play out.
    /// </summary>
    void FixedUpdate()
    {
        if (Self == null || !Self.Unit || State == OckState.Dead)
        {
            if (State == OckState.Dead) TickArms();
            return;
        }
        if (!Self.Alive) { Die(); return; }

        bool battle = GoblinWorld.InBattle;
        if (State == OckState.Placement)
        {
            // Begin returns at once, so the first combat tick happens on the next physics step.
            if (battle && !Self.Frozen) { Begin(); return; }
            facing = Self.Forward; PlacementPose(); TickArms(); return;
        }
        // After combat has begun, a pause in battle freezes everything: the carrier is not moved
        // and the arms are not ticked.
        if (!battle) return;

        Retarget();
        if (Time.time >= think) { think = Time.time + 0.2f; Think(); }

        if (State == OckState.Falling) Fall();
        else Gait(Time.fixedDeltaTime);

        // A falling rig neither defends, fights nor scavenges, but its grabs and arms keep
        // updating.
        if (State != OckState.Falling)
        {
            Defend();
            Fight();
            Scavenge();
        }
        UpdateGrabs();
        TickArms();
        HumanArms();
    }

    void TickArms(){ foreach (var a in Arms) if (a != null) a.Tick(Time.fixedDeltaTime); }

    /// <summary>
    /// Renders in LateUpdate, after physics and animation have settled. The torso's up vector is
    /// passed, or world up when there is no torso.
    /// </summary>
    void LateUpdate()
    {
        Vector3 tip = Self != null && Self.Torso ? Self.Torso.up : Vector3.up;
        foreach (var a in Arms) if (a != null) a.Render(tip);
    }

    // ------------------------------------------------------------------ attach

    void Begin()
    {
        // Random offsets of 0.3–1.5 s keep every attack from firing on the first combat tick. The
        // keys are copied first because writing to a dictionary while enumerating its key
        // collection throws.
        motor.Begin();
        State = OckState.Combat;
        Attach();
        lastPos = BodyPos;
        foreach (string k in ready.Keys.ToArray()) ready[k] = Time.time + UnityEngine.Random.Range(0.3f, 1.5f);
        GoblinPlugin.Log($"Doctor Octopus active: unit={Self.Id} team={Self.Team} held={motor.Taken} standHeight={standHeight:0.00}");
    }

    /// <summary>
    /// Creates the kinematic carrier and joins the body to it. The carrier is moved only by
    /// MovePosition and MoveRotation in Gait, and the joint springs pull the ragdoll after it. The
    /// carrier must be positioned and rotated before Drive runs, since Drive reads
    /// carrier.rotation.
    /// </summary>
    void Attach()
    {
        GameObject go = new GameObject("Ock_Carrier_" + Self.Id);
        carrier = go.AddComponent<Rigidbody>();
        carrier.isKinematic = true;
        carrier.useGravity = false;
        carrier.interpolation = RigidbodyInterpolation.Interpolate;
        carrier.position = go.transform.position = Self.Main.position + Vector3.up * OckRules.LiftHeight * S * 0.5f;
        carrier.rotation = go.transform.rotation = Yaw;

        // THE BODY. The pelvis is held at the carrier by position and rotation springs; torso,
        // head and hips only get rotation springs toward their rest pose.
        Quaternion world = Yaw;
        // The main body alone gets both a linear spring (anchor at its own origin, target at the
        // carrier's origin) and a rotation spring with a 6° forward lean.
        Drive(Self.Main, Vector3.zero, Vector3.zero, 2600f, 110f,
            RestOf(Self.Main, world, 6f), 2400f, 95f);
        Rigidbody torso = Body(Self.Torso);
        // Each extra joint is added only when that bone has its own rigidbody, distinct from ones
        // already driven, so no body gets two competing rotation drives.
        if (torso && torso != Self.Main)
            Drive(torso, null, Vector3.zero, 0f, 0f, RestOf(torso, world, 10f), 1600f, 65f);
        Rigidbody head = Body(Self.Head);
        if (head && head != Self.Main && head != torso)
            Drive(head, null, Vector3.zero, 0f, 0f, RestOf(head, world, 0f), 500f, 25f);
        Rigidbody hips = Body(Self.Hip);
        if (hips && hips != Self.Main && hips != torso)
            Drive(hips, null, Vector3.zero, 0f, 0f, RestOf(hips, world, 0f), 1200f, 50f);

        // The feet are held under the body by soft position springs.
        for (int i = 0; i < 2; i++)
        {
            Rigidbody foot = Body(i == 0 ? Self.LeftFoot : Self.RightFoot);
            if (!foot) continue;
            // Carrier-local target for each foot: 0.13 * S to the side, 0.55 * S below, 0.18 * S
            // forward. There is no rotation drive, so the feet turn freely.
            Vector3 stand = new Vector3(i == 0 ? -0.13f : 0.13f, -0.55f, 0.18f) * S;
            Drive(foot, Vector3.zero, stand, 300f, 25f,
                foot.rotation, 0f, 0f);
        }
    }

    // The authored pose in the frame he was standing in when we took him (so a pelvis yawed
    // toward the battle is held yawed, not straightened).
    Quaternion RestOf(Rigidbody b, Quaternion frame, float lean)
    {
        // A body with no stored rest pose gets its current rotation as its rest, so it is held as
        // it is. lean tilts the pose in degrees about the frame's x axis.
        if (!rest.TryGetValue(b, out Quaternion r)) r = Quaternion.Inverse(frame) * b.rotation;
        return frame * Quaternion.Euler(lean, 0f, 0f) * r;
    }

    /// <summary>
    /// anchor null means no linear drive: the body only rotates toward the pose, with all motion
    /// left free. Springs and dampers are multiplied by the body's mass, so the same numbers give
    /// light and heavy bones similar response. maximumForce is unbounded.
    /// </summary>
    void Drive(Rigidbody b, Vector3? anchor, Vector3 point, float spring, float damper,
        Quaternion world, float rotSpring, float rotDamper)
    {
        ConfigurableJoint j = b.gameObject.AddComponent<ConfigurableJoint>();
        j.connectedBody = carrier;
        j.autoConfigureConnectedAnchor = false;
        j.enableCollision = false;
        j.xMotion = j.yMotion = j.zMotion = ConfigurableJointMotion.Free;
        j.angularXMotion = j.angularYMotion = j.angularZMotion = ConfigurableJointMotion.Free;
        if (anchor.HasValue)
        {
            j.anchor = anchor.Value;
            j.connectedAnchor = point;
            var p = new JointDrive { positionSpring = spring * b.mass, positionDamper = damper * b.mass, maximumForce = float.MaxValue };
            j.xDrive = j.yDrive = j.zDrive = p;
        }
        if (rotSpring > 0f)
        {
            // The slerp target is worked out from the body's rotation at the moment the joint is
            // added, relative to the carrier. The joint therefore has to be created while body and
            // carrier are in their current poses.
            Quaternion rel = Quaternion.Inverse(carrier.rotation) * b.rotation;
            Quaternion want = Quaternion.Inverse(carrier.rotation) * world;
            j.rotationDriveMode = RotationDriveMode.Slerp;
            j.targetRotation = Quaternion.Inverse(want) * rel;
            j.slerpDrive = new JointDrive { positionSpring = rotSpring * b.mass, positionDamper = rotDamper * b.mass, maximumForce = float.MaxValue };
        }
        // Kept so Detach can remove exactly the joints this rig added.
        joints.Add(j);
    }

    /// <summary>
    /// Calling this twice does nothing more, because the list is then empty and carrier is null.
    /// </summary>
    void Detach()
    {
        foreach (var j in joints) if (j) Destroy(j);
        joints.Clear();
        if (carrier) Destroy(carrier.gameObject);
        carrier = null;
    }

    // Regaining footing is `Attach()` - see Fall().

    // ------------------------------------------------------------------ decisions

    void Retarget()
    {
        // A dead target is dropped and a new one is searched at once. Otherwise the choice is kept
        // for 0.4 s.
        if (Target != null && !Target.Alive) Target = null;
        if (Target != null && Time.time < retarget) return;
        retarget = Time.time + 0.4f;
        GUnit best = null; float bestScore = float.MaxValue;
        Vector3 from = BodyPos;
        foreach (GUnit u in GoblinWorld.Enemies(Self.Team, from, 400f))
        {
            // Height counts 0.4 as much as horizontal distance. The current target's score is cut
            // by 20% so it is not swapped for a marginally nearer one. Example: current target at
            // 10 m scores 8, so a rival must be under 8 m away.
            Vector3 d = u.Position - from; d.y *= 0.4f;
            float s = d.magnitude * (u == Target ? 0.8f : 1f);
            if (s < bestScore) { bestScore = s; best = u; }
        }
        // Ends up null when no enemy lies within 400 m.
        Target = best;
    }

    /// <summary>
    /// Runs every 0.2 s. It sets facing, four-legged mode, state and the goal that Gait walks
    /// toward. With no target the rig idles in place on two legs.
    /// </summary>
    void Think()
    {
        if (State == OckState.Falling) return;
        Vector3 here = BodyPos;
        if (Target == null) { State = OckState.Idle; goal = here; fourLeg = false; return; }

        Vector3 to = Target.Position - here; to.y = 0f;
        float d = to.magnitude;
        Vector3 dir = d > 0.01f ? to.normalized : Yaw * Vector3.forward;
        facing = dir;

        // He walks on FOUR legs when the target is far, nothing is held, no arm is busy with
        // anything but stepping and no threat was seen in the last two seconds.
        bool grip = grabs.Count > 0 || Arms.Any(a => a.Busy && a.Task != ArmTask.Stepping);
        // Example: target 20 m away, nothing held, no threat for 3 s, so he goes on four. A
        // projectile seen by Defend forces two legs for the next 2 s.
        fourLeg = d > 12f && !grip && Time.time - lastThreat > 2f;

        // While a reposition is under way, facing and leg mode still update but the backing-off
        // goal is kept.
        if (State == OckState.Reposition && Time.time < repositionUntil) return;
        if (d > 6f)
        {
            State = OckState.Moving;
            // Stops 4.6 m short of the target along the line to it.
            goal = Target.Position - dir * 4.6f;
        }
        else if (d < 2.2f && Time.time >= repositionReady)
        {
            // Closer than 2.2 m, he backs off 2.6 m for 1.4 s. He may do that again only after 5
            // s.
            State = OckState.Reposition;
            goal = here - dir * 2.6f;
            repositionUntil = Time.time + 1.4f;
            repositionReady = Time.time + 5f;
        }
        else { State = OckState.Combat; goal = here; }
    }

    // ------------------------------------------------------------------ endpoints

    bool Foothold(int i, Vector3 center, out Vector3 point)
    {
        // Proposes a foothold for arm i around a body centre. In four-legged mode the upper arms
        // reach 1.6 * S forward and the lower ones 1.3 * S back; otherwise each reaches 0.35 * S
        // forward, 1.9 * S out to its side.
        float side = i % 2 == 0 ? -1 : 1;
        Vector3 bias = fourLeg
            ? new Vector3(side * 1.9f, 0f, i < 2 ? 1.6f : -1.3f)
            : new Vector3(side * 1.9f, 0f, 0.35f);
        if (!Ground(center + Yaw * bias * S, out point)) return false;
        // Ground more than standHeight + 2.5 m below the body centre counts as a drop, and the
        // foothold is refused.
        if (point.y < center.y - standHeight - 2.5f) return false;          // a hole, not the floor
        RaycastHit rh;
        // The foothold is accepted if the path from the socket is clear, or if the obstruction it
        // hits lies within 0.6 m of the foothold itself.
        return !GoblinWorld.Blocked(Arms[i].SocketPos, point + Vector3.up * 0.3f, out rh) ||
               Vector3.Distance(rh.point, point) < 0.6f;
    }

    /// <summary>
    /// Moves the carrier one physics step. It first settles which arms bear weight, then limits
    /// body speed by footing, edges, walls and leg reach. It detects falls, moves and turns the
    /// carrier, and finally starts at most one step.
    /// </summary>
    void Gait(float dt)
    {
        if (!carrier) return;
        Vector3 start = carrier.position;

        // Which plants are standing where, and what the body can afford.
        for (int i = 0; i < 4; i++)
        {
            OckArm a = Arms[i];
            if (Support(i))
            {
                // A support leg without a plant steps down - if there is ground for it.
                if (!a.Busy && !a.HasPlant && (a.Task == ArmTask.Ready || a.Task == ArmTask.Supporting))
                {
                    // A support leg with no foothold stays unplanted and is tried again next tick.
                    if (!Foothold(i, start, out Vector3 g)) continue;
                    StartStep(a, g);
                    continue;
                }
                // A regained leg rejoins.
                if (a.Free && a.HasPlant) a.Task = ArmTask.Supporting;
            }
            else if (a.Task == ArmTask.Supporting && !a.Busy)
            {
                // A leg that is no longer needed for support comes home.
                a.HasPlant = false;
                // Left over from four-legged mode: the upper arm drops its plant and stows, which
                // frees it for FreeArms.
                a.Task = ArmTask.Ready;
                a.Run(Recover(a));
            }
        }
        int planted = 0;
        foreach (var a in Arms) if (a.Task == ArmTask.Supporting && a.HasPlant) planted++;

        Vector3 want = goal - start; want.y = 0f;
        float v = OckRules.WalkSpeed * S * (fourLeg ? 1.5f : 1f);
        // The speed goal is 1.6 times the remaining offset, capped at walk speed. Example with v =
        // 2: a goal 0.5 m away gives 0.8 m/s, so the body eases into the goal.
        Vector3 bodyGoal = Vector3.ClampMagnitude(want * 1.6f, v);

        // Slip guard: too few planted feet, do not move.
        if (planted < (fourLeg ? 2 : 1)) bodyGoal = Vector3.zero;

        if (bodyGoal.sqrMagnitude > 0.01f)
        {
            // A body that would walk off a cliff face is a body that stops on it.
            if (!Ground(start + bodyGoal.normalized * 1.4f * S, out Vector3 ahead) ||
                ahead.y < start.y - standHeight - 2.5f)
            { bodyGoal = Vector3.zero; EdgeStops++; }

            // Against a wall the body slides along it, or stops when the slide is blocked too.
            if (bodyGoal != Vector3.zero && GoblinWorld.Blocked(start, start + (bodyGoal).normalized * 1.1f * S, out RaycastHit row))
            {
                // The move is projected onto the wall's plane and flattened. If that slide
                // direction is blocked as well, the body stops.
                Vector3 slip = Vector3.ProjectOnPlane(bodyGoal, row.normal);
                slip.y = 0f;
                bodyGoal = GoblinWorld.Blocked(start, start + slip.normalized * 1.1f * S, out row) ? Vector3.zero : slip;
            }
            // No planted leg may be stretched past its reach.
            foreach (var b in Arms)
                if (b.Task == ArmTask.Supporting && b.HasPlant &&
                    Vector3.Distance(b.SocketPos + bodyGoal * dt * 8f, b.Planted) > b.Reach * 0.82f)
                    bodyGoal = Vector3.zero;
        }

        // Velocity changes by at most 8 m/s per second, so a stop or start ramps over a fraction
        // of a second.
        bodyVel = Vector3.MoveTowards(bodyVel, bodyGoal, 8f * dt);

        // Falling: no ground within reach below the body for more than 0.6s.
        bool sawGround = Ground(start, out Vector3 floor);
        // No ground hit, or a floor more than standHeight + 3 below, counts as airborne. Only 0.6
        // s of continuous airborne ticks triggers StartFall.
        bool falling = !sawGround || floor.y < start.y - standHeight - 3f;
        if (falling)
        {
            if (fallSince < 0f) fallSince = Time.time;
            if (Time.time - fallSince > 0.6f) { StartFall(); return; }
        }
        else fallSince = -1f;

        Vector3 move = start + bodyVel * dt;
        // Height eases toward floor + standHeight at up to 2.4 m/s, so steps and slopes lift the
        // body gradually.
        float rideY = sawGround ? floor.y + standHeight : start.y;
        move.y = Mathf.MoveTowards(start.y, rideY, 2.4f * dt);
        // The acceleration needed to bring the carrier to this tick's velocity, capped at 25. Half
        // of it is applied to every non-kinematic body of the unit, so the ragdoll keeps pace
        // instead of lagging behind on springs alone.
        Vector3 need = ((move - start) / dt - carrier.velocity) / Mathf.Max(dt, 1e-3f);
        need = Vector3.ClampMagnitude(need, 25f);
        carrier.MovePosition(move);
        // The body turns toward the facing at up to 140° per second.
        carrier.MoveRotation(Quaternion.RotateTowards(carrier.rotation, Yaw, 140f * dt));
        foreach (var b in Self.Bodies)
            if (b && !b.isKinematic) b.AddForce(need * 0.5f, ForceMode.Acceleration);

        if (bodyVel.sqrMagnitude > 0.04f)
        {
            MovedDistance += bodyVel.magnitude * dt;
            MinPlantedWhileMoving = Mathf.Min(MinPlantedWhileMoving, planted);
        }

        // FOOTING, NOT STRIDE COUNT: the planted leg whose foothold at the projected body has
        // drifted furthest steps, and an overstretched leg is preferred.
        if (Arms.Any(a => a.Task == ArmTask.Stepping)) return;
        // A leg steps only once its ideal foothold, taken where the body will be 0.55 s from now,
        // has drifted more than S metres horizontally. A leg stretched past 70% of its reach gets
        // 5 extra, so it wins. Example with S = 1: drifts 0.8 and 1.3 pick the second leg.
        OckArm pick = null; Vector3 pickPoint = Vector3.zero; float pickScore = 1f * S;
        for (int i = 0; i < 4; i++)
        {
            OckArm a = Arms[i];
            if (!Support(i) || a.Task != ArmTask.Supporting || !a.HasPlant) continue;
            if (!Foothold(i, move + bodyVel * 0.55f, out Vector3 g)) continue;
            Vector3 offset = g - a.Planted; offset.y = 0f;   // homing is vertical, not a drift
            float drift = offset.magnitude;
            if (Vector3.Distance(a.SocketPos, a.Planted) > a.Reach * 0.7f) drift += 5f;
            if (drift > pickScore) { pickScore = drift; pick = a; pickPoint = g; }
        }
        // In four-legged mode a leg lifts only while at least two are planted, the lifting one
        // included.
        if (pick != null && (planted >= 2 || !fourLeg)) StartStep(pick, pickPoint);
    }

    void StartStep(OckArm a, Vector3 to)
    {
        // Starts from the old plant if there was one, else from the claw's current tip. The plant
        // flag is cleared at once, so Gait stops counting this leg as support during the step.
        Vector3 from = a.HasPlant ? a.Planted : a.Tip;
        a.HasPlant = false;
        Steps++;
        a.Run(StepProgram(a, from, to));

        // Lift, reach the new foothold, and only then count the leg as planted.
        IEnumerable<ArmCmd> StepProgram(OckArm arm, Vector3 begin, Vector3 end)
        {
            Vector3 mid = Vector3.Lerp(begin, end, 0.5f) + Vector3.up * 0.85f * S;
            yield return new ArmCmd { Task = ArmTask.Stepping, Goal = () => mid,
                Speed = 10f * S, Time = 0.3f, Open = 0.2f };
            yield return new ArmCmd { Task = ArmTask.Stepping, Goal = () => end,
                Speed = 11f * S, Time = 0.35f, Open = 0.6f };
            arm.Planted = end; arm.HasPlant = true;
            yield return new ArmCmd { Task = ArmTask.Supporting, Goal = () => end,
                Speed = 4f, Time = 0f, Open = 0.6f };
        }
    }

    // ------------------------------------------------------------------ falling

    void StartFall()
    {
        // Grabs are released before the carrier is destroyed, so no victim stays jointed to a
        // falling claw. Every arm is cancelled and made limp.
        State = OckState.Falling;
        fallSince = Time.time;
        groundedSince = -1f;
        ReleaseAll();
        Detach();
        motor.Fall();
        foreach (var a in Arms) { a.Cancel(); a.HasPlant = false; a.Task = ArmTask.Limp; }
        GoblinPlugin.Log($"Doctor Octopus lost his footing: unit={Self.Id}");
    }

    /// <summary>
    /// Each idle arm gets a fresh limp command toward the ground under its tip every tick it is
    /// idle.
    /// </summary>
    void Fall()
    {
        // Every idle limb hangs toward the surface below it. He regains his grip with
        // `Attach()` once he has been back on the ground for a second.
        foreach (var a in Arms)
            if (!a.Busy)
            {
                Vector3 below = Ground(a.Tip, out Vector3 hit) ? hit : a.Tip + Vector3.down;
                a.Run(new[] { new ArmCmd { Task = ArmTask.Limp,
                    Goal = () => below,
                    Speed = 5f, Time = 0.5f, Open = 0.3f } });
            }

        // Needs one second of continuous ground within 1.4 * S of the unit before he reattaches.
        // Any tick without ground restarts the count.
        if (GoblinWorld.Ground(Self.Position, 1.4f * S, out RaycastHit _))
        {
            if (groundedSince < 0f) groundedSince = Time.time;
            if (Time.time - groundedSince > 1f)
            {
                motor.Regrip();
                Attach();
                // Combat is only a placeholder: the next Think sets the real state and goal.
                State = OckState.Combat;
                foreach (var a in Arms) { a.Task = ArmTask.Ready; a.Cancel(); }
            }
        }
        else groundedSince = -1f;
    }

    // ------------------------------------------------------------------ combat

    bool Ready(string k) => ready.TryGetValue(k, out float t) && Time.time >= t;
    /// <summary>
    /// Each cooldown varies by -10% to +15%, so 4 s becomes 3.6–4.6 s. Every action also blocks all
    /// others for 0.35 s through nextAction.
    /// </summary>
    void Cool(string k, float s) { ready[k] = Time.time + s * UnityEngine.Random.Range(0.9f, 1.15f); nextAction = Time.time + 0.35f; }

    /// <summary>
    /// Only non-support arms that are free. In four-legged mode this is always empty.
    /// </summary>
    List<OckArm> FreeArms()
    {
        List<OckArm> r = new List<OckArm>();
        for (int i = 0; i < 4; i++) if (!Support(i) && Arms[i].Free) r.Add(Arms[i]);
        return r;
    }

    // THE LIFT CAP. A unit that is too heavy, too tall or too large is refused (logged once
    // per unit), and never another Doctor Octopus.
    internal bool CanLift(GUnit u)
    {
        // Refuses null or gone units and any unit carrying its own OckController, so two rigs
        // never lift each other.
        if (u == null || !u.Unit || u.Unit.GetComponent<OckController>())
            return false;
        float height = BodySize(u), mass = u.Mass;
        bool ok = mass <= OckRules.GrabMaxMass && height <= OckRules.GrabMaxHeight && u.Scale <= 1.6f;
        // refused.Add is true only the first time a unit fails, so the log and the HeavyRefused
        // count happen once per unit. The refusal itself is repeated on every call.
        if (!ok && refused.Add(u.Id))
        {
            HeavyRefused++;
            GoblinPlugin.Log($"Doc Ock will not lift {u.Unit.name}: mass={mass:0} (own {Self.Mass:0}) height={height:0.0} scale={u.Scale:0.0}");
        }
        return ok;
    }

    /// <summary>
    /// Height of the combined world bounds of all enabled, non-trigger colliders on the unit. A
    /// unit without such colliders is treated as 1.6 tall.
    /// </summary>
    static float BodySize(GUnit u)
    {
        Bounds b = default; bool any = false;
        foreach (Collider c in u.Unit.GetComponentsInChildren<Collider>())
        {
            if (!c || !c.enabled || c.isTrigger) continue;
            if (!any) { b = c.bounds; any = true; }
            else b.Encapsulate(c.bounds);
        }
        return any ? b.size.y : 1.6f;
    }

    /// <summary>
    /// Launches at most one action per call, in priority order: push, sweep, two-arm slam, shield,
    /// grab-and-throw, thrust, smash, punch. Each path sets its cooldown before starting, so the
    /// same move cannot be launched again next tick.
    /// </summary>
    void Fight()
    {
        if (Target == null || fourLeg || Time.time < nextAction) return;
        List<OckArm> free = FreeArms();
        if (free.Count == 0) return;

        Vector3 chest = Self.Chest, here = BodyPos;
        List<GUnit> melee = GoblinWorld.Enemies(Self.Team, chest, 1.7f * S).ToList();
        if (melee.Count > 0 && Ready("push"))
        {
            Cool("push", OckRules.PushCooldown);
            Pushes++;
            // Free arm i pairs with melee enemy i. Extra arms, up to one more than the enemies,
            // hit the last one. Example: two free arms and one enemy means both arms push it.
            for (int i = 0; i < free.Count && i < melee.Count + 1; i++) free[i].Run(Push(free[i], melee[Math.Min(i, melee.Count - 1)]));
            return;
        }

        GUnit t = Target;
        float dist = Vector3.Distance(here, t.Chest);
        // Measured from the body to the target's chest. Beyond 7.4 m none of the attacks below are
        // tried.
        if (dist > 7.4f) return;

        int near = GoblinWorld.Enemies(Self.Team, t.Position, 3f).Count();
        OckArm arm = Nearest(free, t.Chest);
        // The count includes the target itself, so a sweep needs the target plus two enemies
        // within 3 m of it.
        if (near >= 3 && Ready("sweep")) { Cool("sweep", OckRules.SweepCooldown); Sweeps++; arm.Run(Sweep(arm, t)); return; }

        // Pick the unit to lift: the target if it can be lifted and is in reach, else the
        // first liftable enemy in reach.
        GUnit grabTarget = null;
        if (grabs.Count == 0 && (Ready("grab") || Ready("slam")))
        {
            // When the target cannot be lifted or is too far, the first liftable enemy within 6.8
            // m of the body is used. CanLift logs refusals along the way.
            if (CanLift(t) && dist < 6.8f) grabTarget = t;
            else foreach (GUnit u in GoblinWorld.Enemies(Self.Team, here, 6.8f))
                if (CanLift(u)) { grabTarget = u; break; }
        }
        // Needs two free arms and wins a coin flip. Otherwise the single-arm options below are
        // tried.
        if (grabTarget != null && free.Count >= 2 && Ready("slam") && UnityEngine.Random.value < 0.5f)
        {
            Cool("slam", OckRules.SlamCooldown);
            Cool("grab", 3f);
            // The free list holds at least two arms here, so another arm always exists. The lead
            // arm is the one nearest the target's chest.
            OckArm other = free.First(x => x != arm);
            arm.Run(DoubleSlam(arm, grabTarget, true));
            other.Run(DoubleSlam(other, grabTarget, false));
            return;
        }

        // With an armed enemy nearby, the grabbed unit is held up as a shield toward him.
        GUnit gunner = Shooter();
        if (grabTarget != null && gunner != null && Ready("shield"))
        {
            Cool("shield", 9f);
            // Grab shares a 3 s cooldown with shield and slam, so a plain grab does not follow
            // straight after.
            Cool("grab", 3f);
            Shields++;
            OckArm a = Nearest(free, grabTarget.Chest);
            a.Run(Shield(a, grabTarget, gunner));
            return;
        }

        if (grabTarget != null && Ready("grab")) { Cool("grab", OckRules.GrabCooldown); OckArm a = Nearest(free, grabTarget.Chest); a.Run(GrabThrow(a, grabTarget)); return; }
        // A thrust is used only beyond 3.4 m, so close targets fall through to smash or punch.
        if (Ready("thrust") && dist > 3.4f) { Cool("thrust", OckRules.ThrustCooldown); Thrusts++; arm.Run(Thrust(arm, t)); return; }
        if (Ready("smash")) { Cool("smash", OckRules.SmashCooldown); Smashes++; arm.Run(Smash(arm, t)); return; }
        if (Ready("punch")) { Cool("punch", OckRules.PunchCooldown); Punches++; arm.Run(Punch(arm, t)); return; }
    }

    /// <summary>
    /// The list must not be empty, since l[0] is read first. Ties keep the earlier arm.
    /// </summary>
    static OckArm Nearest(List<OckArm> l, Vector3 p)
    {
        OckArm best = l[0]; float bs = float.MaxValue;
        foreach (var a in l) { float d = (a.Tip - p).sqrMagnitude; if (d < bs) { bs = d; best = a; } }
        return best;
    }

    float Side(OckArm a) => a.Index % 2 == 0 ? -1 : 1;
    /// <summary>
    /// Direction from the body to the target's chest. A chest within 0.1 m gives body forward
    /// instead.
    /// </summary>
    Vector3 Toward(GUnit t) { Vector3 d = t.Chest - BodyPos; return d.sqrMagnitude > 0.01f ? d.normalized : Fwd; }

    /// <summary>
    /// Dead or null units are skipped. The damage direction is the push direction, or body forward
    /// when the push is nearly zero.
    /// </summary>
    void Hurt(GUnit u, float damage, Vector3 push, float cap)
    {
        if (u == null || !u.Alive) return;
        u.Damage(damage, push.sqrMagnitude > 0.01f ? push.normalized : Fwd, Self);
        u.Push(push, cap);
        Hits++;
    }

    // ---------------------------------------------------------------- programs

    IEnumerable<ArmCmd> Recover(OckArm a)
    {
        // One command back to the stow pose. Every attack program ends with this.
        yield return new ArmCmd { Task = ArmTask.Recovering, Goal = () => Stow(a.Index),
            Speed = 9f * S, Time = 0.7f, Open = 0.2f };
    }

    IEnumerable<ArmCmd> Punch(OckArm a, GUnit t)
    {
        // Code before the first yield, this handler included, runs only when the arm first
        // advances the program, not when Run is called. Goals are delegates, so each evaluation
        // reads the target's position at that moment.
        a.OnHit = (arm, u, _) => Hurt(u, OckRules.PunchDamage, Toward(u) * 6f + Vector3.up, 8f);
        yield return new ArmCmd { Goal = () => BodyPos + Vector3.up * 1.4f * S + Right * Side(a) * 1.3f * S - Fwd * 0.4f * S,
            Speed = 10f * S, Time = 0.35f, Open = 0.3f };
        // Aims 0.5 m past the chest along the line from the body, so the claw drives through
        // instead of stopping at the surface.
        yield return new ArmCmd { Task = ArmTask.Striking, Goal = () => t.Chest + Toward(t) * 0.5f,
            Speed = 26f, Time = 0.45f, Open = 0f, Strike = true };
        foreach (var c in Recover(a)) yield return c;
    }

    IEnumerable<ArmCmd> Sweep(OckArm a, GUnit t)
    {
        float s = Side(a);
        // The arm winds out 4.5 m to its own side, strikes through the target's position 0.7 m up,
        // then follows through to the opposite side. Hits are knocked toward that opposite side.
        a.OnHit = (arm, u, _) => Hurt(u, OckRules.SweepDamage, -Right * s * 8f + Vector3.up * 2f, 10f);
        yield return new ArmCmd { Goal = () => BodyPos + Right * s * 4.5f + Fwd * 1.4f + Vector3.up * 0.9f,
            Speed = 12f, Time = 0.55f, Open = 0.5f };
        yield return new ArmCmd { Task = ArmTask.Striking, Goal = () => t.Position + Vector3.up * 0.7f,
            Speed = 22f, Time = 0.4f, Open = 0.5f, Strike = true };
        yield return new ArmCmd { Task = ArmTask.Striking, Goal = () => BodyPos - Right * s * 3.6f + Fwd * 3.4f + Vector3.up * 0.8f,
            Speed = 22f, Time = 0.4f, Open = 0.5f, Strike = true };
        foreach (var c in Recover(a)) yield return c;
    }

    IEnumerable<ArmCmd> Smash(OckArm a, GUnit t)
    {
        a.OnHit = (arm, u, _) => Hurt(u, OckRules.SmashDamage, Vector3.down * 3f, 6f);
        Vector3 impact = t.Position;
        yield return new ArmCmd { Goal = () => t.Position + Vector3.up * 4.2f,
            Speed = 12f, Time = 0.6f, Open = 0.8f };
        // The strike goal also stores the ground point under the target in impact, so the blast
        // lands where the claw last aimed. When no ground is found, Ground returns the target's
        // position.
        yield return new ArmCmd { Task = ArmTask.Striking, Goal = () => { Ground(t.Position, out Vector3 g); return impact = g; },
            Speed = 30f, Time = 0.5f, Open = 0f, Strike = true };
        yield return new ArmCmd { Task = ArmTask.Recovering, Goal = () => impact, Speed = 1f, Time = 0.15f,
            Enter = () =>
            {
                GoblinVfx.Spawn(GoblinFx.Smoke, impact, 0.7f, 1.2f);
                // The area blast deals 40% of the smash damage within SmashRadius, on top of any
                // direct claw hit.
                GoblinProjectile.Blast(impact, OckRules.SmashRadius, OckRules.SmashDamage * 0.4f, 5f, Self, Self.Team);
            } };
        foreach (var c in Recover(a)) yield return c;
    }

    IEnumerable<ArmCmd> Thrust(OckArm a, GUnit t)
    {
        a.OnHit = (arm, u, _) => Hurt(u, OckRules.ThrustDamage, Toward(u) * 9f, 10f);
        yield return new ArmCmd { Goal = () => BodyPos - Fwd * 0.5f * S + Vector3.up * 1.0f * S + Right * Side(a) * 0.7f * S,
            Speed = 8f, Time = 0.55f, Open = -0.3f };
        yield return new ArmCmd { Task = ArmTask.Striking, Goal = () => t.Chest + Toward(t) * 1.3f,
            Speed = 34f, Time = 0.35f, Open = -0.3f, Strike = true };
        foreach (var c in Recover(a)) yield return c;
    }

    // GRAB + THROW, WITH A RELEASE THAT ALWAYS HAPPENS.
    IEnumerable<ArmCmd> GrabThrow(OckArm a, GUnit t)
    {
        // Only the intended victim can be attached, and only while the arm is empty and CanLift
        // still agrees. Any other unit touched on the way takes 30 damage instead.
        a.OnHit = (arm, u, _) =>
        {
            if (u == t && arm.Holding == null && CanLift(u)) Attach(arm, u);
            else Hurt(u, 30f, Toward(u) * 3f, 4f);
        };
        yield return new ArmCmd { Task = ArmTask.Striking, Goal = () => t.Chest,
            Speed = 16f, Time = 0.9f, Open = 1f, Strike = true, Done = () => a.Holding != null };
        if (a.Holding == null) { foreach (var c in Recover(a)) yield return c; yield break; }

        Grabs++;
        yield return new ArmCmd { Task = ArmTask.Grabbing, Goal = () => BodyPos + Vector3.up * 3.6f + Fwd * 0.8f,
            Speed = 7f, Time = 0.75f, Open = -0.2f };
        // Swinging the claw forward and up is the throw; the release comes at the end of it.
        Vector3 throwDir = (Fwd + Vector3.up * 0.35f).normalized;
        yield return new ArmCmd { Task = ArmTask.Grabbing, Goal = () => BodyPos + Fwd * 5f + Vector3.up * 2.2f,
            Speed = 24f, Time = 0.3f, Open = -0.2f };
        yield return new ArmCmd { Task = ArmTask.Recovering, Goal = () => a.Tip, Speed = 1f, Time = 0.05f,
            Enter = () => { Throws++; Release(a, throwDir * OckRules.ThrowSpeed + Vector3.up * 3f); } };
        foreach (var c in Recover(a)) yield return c;
    }

    // TWO-ARM SLAM
    IEnumerable<ArmCmd> DoubleSlam(OckArm a, GUnit t, bool lead)
    {
        // Both arms run this program on the same victim. An arm that missed carries on as long as
        // the other arm's grab holds, so both take part in the lift and the slam.
        float s = Side(a);
        a.OnHit = (arm, u, _) => { if (u == t && arm.Holding == null && CanLift(u)) Attach(arm, u); };
        yield return new ArmCmd { Task = ArmTask.Striking, Goal = () => t.Chest + Right * s * 0.25f,
            Speed = 16f, Time = 1.0f, Open = 1f, Strike = true, Done = () => a.Holding != null };
        if (a.Holding == null && !grabs.Any(g => g.Victim == t)) { foreach (var c in Recover(a)) yield return c; yield break; }

        yield return new ArmCmd { Task = ArmTask.Grabbing, Goal = () => BodyPos + Vector3.up * 3.8f + Fwd * 1.2f + Right * s * 0.35f,
            Speed = 7f, Time = 0.8f, Open = -0.2f };
        Vector3 floor = t.Position;
        yield return new ArmCmd { Task = ArmTask.Grabbing,
            Goal = () => { floor = Ground(BodyPos + Fwd * 2.6f + Right * s * 0.35f, out Vector3 g) ? g + Vector3.up * 0.2f : BodyPos + Fwd * 2.6f; return floor; },
            Speed = 26f, Time = 0.45f, Open = -0.2f };
        yield return new ArmCmd { Task = ArmTask.Recovering, Goal = () => a.Tip, Speed = 1f, Time = 0.1f,
            Enter = () =>
            {
                // Only the lead arm counts the slam and deals damage, and only while some grab on
                // the victim still exists. Each arm releases its own grab with no throw.
                if (lead)
                {
                    Slams++;
                    if (grabs.Any(g => g.Victim == t)) Hurt(t, OckRules.SlamDamage, Vector3.down * 4f, 6f);
                    GoblinVfx.Spawn(GoblinFx.Smoke, floor, 0.8f, 1.2f);
                }
                Release(a, Vector3.zero);
            } };
        foreach (var c in Recover(a)) yield return c;
    }

    IEnumerable<ArmCmd> Push(OckArm a, GUnit u)
    {
        // Every unit the claw touches, not only the chosen one, is shoved horizontally away from
        // the body with a small upward part.
        a.OnHit = (arm, v, p) => { Vector3 d = v.Position - BodyPos; d.y = 0f; Hurt(v, OckRules.PushDamage, d.normalized * 10f + Vector3.up * 2f, 12f); };
        // Aims 1 m beyond the enemy's chest along the horizontal line from the body.
        yield return new ArmCmd { Task = ArmTask.Striking, Goal = () => { Vector3 d = u.Position - BodyPos; d.y = 0f; return u.Chest + d.normalized * 1f; },
            Speed = 24f, Time = 0.35f, Open = 0.3f, Strike = true };
        foreach (var c in Recover(a)) yield return c;
    }

    // SCAVENGE. A free upper arm picks up a visible weapon from a dead enemy within its reach.
    void Scavenge()
    {
        // Only the upper arms (indices 0 and 1) are checked, and only when they are free,
        // empty-handed and not serving as legs. Candidates are visible weapon components on dead
        // enemy units within 85% of the arm's reach.
        if (Time.time < nextScavenge) return;
        nextScavenge = Time.time + 0.5f;
        System.Type weaponType = R.Type("Weapon");
        // Nothing is done when R.Type yields no type for "Weapon".
        if (weaponType == null) return;

        for (int i = 0; i < 2; i++)
        {
            OckArm a = Arms[i];
            if (!a.Free || a.Item != null || Support(i)) continue;
            Component best = null; float bestD = float.MaxValue;
            foreach (GUnit u in GoblinWorld.Units)
            {
                if (u == null || !u.Unit || u.Alive || u.Team == Self.Team) continue;
                foreach (Component c in u.Unit.GetComponentsInChildren(weaponType, true))
                {
                    if (!c || !c.gameObject.activeInHierarchy || taken.Contains(c.GetInstanceID())) continue;
                    Renderer shown = c.GetComponentInChildren<Renderer>();
                    if (!shown || !shown.enabled) continue;
                    float d = Vector3.Distance(a.SocketPos, c.transform.position);
                    if (d < a.Reach * 0.85f && d < bestD) { bestD = d; best = c; }
                }
            }
            if (best != null)
            {
                // The weapon is claimed before the pickup runs, so other arms and other
                // controllers skip it. At most one pickup starts per scan.
                taken.Add(best.GetInstanceID());
                a.Run(PickUp(a, best));
                return;
            }
        }
    }

    IEnumerable<ArmCmd> PickUp(OckArm a, Component weapon)
    {
        // Chases the weapon for up to 1.3 s and stops early within 0.5 m. If the weapon is
        // destroyed, the goal falls back to the claw's own tip.
        yield return new ArmCmd { Task = ArmTask.Grabbing, Goal = () => weapon ? weapon.transform.position : a.Tip,
            Speed = 14f, Time = 1.3f, Open = 1f,
            Done = () => !weapon || (a.Tip - weapon.transform.position).sqrMagnitude < 0.25f };

        // Accepted within about 0.77 m (squared distance 0.6), a little looser than the early
        // stop. A miss just recovers, and the weapon stays claimed.
        if (weapon && (a.Tip - weapon.transform.position).sqrMagnitude < 0.6f)
        {
            // The item bonus comes from the weapon's own collision damage.
            float d = 0f;
            System.Type cwType = R.Type("CollisionWeapon");
            if (cwType != null)
                foreach (var cw in weapon.GetComponentsInChildren(cwType, true)) d = Mathf.Max(d, R.Get<float>(cw, "damage", 0f));
            Transform shown = OckArm.VisualCopy(weapon.gameObject);   // copy before the original is hidden
            foreach (var r in weapon.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            foreach (var c in weapon.GetComponentsInChildren<Collider>(true)) c.enabled = false;
            // Example: a largest "damage" field of 100 gives a 60 bonus. A value of 20 gives 12,
            // raised to the 25 minimum. No such component means 0, also raised to 25.
            a.HoldItem(shown, Mathf.Clamp(d * 0.6f, 25f, 160f), 10f);
            WeaponsPicked++;
            GoblinPlugin.Log("Doc Ock picked up " + weapon.name + " (bonus " + a.ItemBonus.ToString("0") + ") unit=" + Self.Id.ToString());
        }
        foreach (var c in Recover(a)) yield return c;
    }

    // ------------------------------------------------------------------ shield

    // The nearest enemy within 35m that has an active ranged weapon, rescanned twice a second.
    GUnit Shooter()
    {
        // Between scans the cached shooter is returned only while alive. Each scan clears it
        // first, so a vanished gunner gives null.
        if (Time.time < shooterScan) return shooter != null && shooter.Alive ? shooter : null;
        shooterScan = Time.time + 0.5f;
        shooter = null;
        System.Type rtype = R.Type("RangeWeapon");
        if (rtype == null) return null;
        float best = 35f;
        foreach (GUnit u in GoblinWorld.Enemies(Self.Team, BodyPos, 35f))
        {
            // Components that are not Behaviours cast to null and are skipped, as are disabled
            // ones.
            var gun = u.Unit.GetComponentInChildren(rtype) as Behaviour;
            if (!gun || !gun.isActiveAndEnabled) continue;
            float d = Vector3.Distance(u.Position, BodyPos);
            if (d < best) { best = d; shooter = u; }
        }
        return shooter;
    }

    IEnumerable<ArmCmd> Shield(OckArm a, GUnit t, GUnit gunner)
    {
        // The reach and grab work as in GrabThrow, except that other units touched are not hurt.
        a.OnHit = (arm, u, _) => { if (u == t && arm.Holding == null && CanLift(u)) Attach(arm, u); };
        yield return new ArmCmd { Task = ArmTask.Striking, Goal = () => t.Chest,
            Speed = 16f, Time = 1.0f, Open = 1f, Strike = true, Done = () => a.Holding != null };
        if (a.Holding == null) { foreach (var c in Recover(a)) yield return c; yield break; }

        Grabs++;
        foreach (var g in grabs)
            if (g.Arm == a) g.KeepDead = true;   // used as a shield, the body stays held

        // The held unit is kept between his chest and the shooter, then thrown at him.
        System.Func<Vector3> toShooter = () =>
        {
            // When the gunner is gone, the aim point falls back to 10 m ahead of the body, so the
            // throw still has a direction.
            Vector3 d = (gunner != null && gunner.Alive ? gunner.Chest : BodyPos + Fwd * 10f) - Self.Chest;
            return d.sqrMagnitude > 0.01f ? d.normalized : Fwd;
        };
        yield return new ArmCmd { Task = ArmTask.Grabbing, Goal = () => Self.Chest + toShooter() * 2.4f,
            Speed = 9f, Time = 3f, Until = false, Open = -0.2f, Done = () => a.Holding == null };
        yield return new ArmCmd { Task = ArmTask.Grabbing, Goal = () => BodyPos + toShooter() * 5f + Vector3.up * 2f,
            Speed = 24f, Time = 0.3f, Open = -0.2f };
        yield return new ArmCmd { Task = ArmTask.Recovering, Goal = () => a.Tip, Speed = 1f, Time = 0.05f,
            Enter = () =>
            {
                // Does nothing if the grab already ended. Otherwise it releases this arm's grabs
                // by hand and pushes each victim toward the gunner, dead ones included, since
                // Release would push only living victims.
                if (a.Holding == null) return;
                Throws++;
                Vector3 kick = toShooter() * 14f + Vector3.up * 3f;
                foreach (Grab g in grabs.Where(x => x.Arm == a).ToArray())
                {
                    if (g.Joint) Destroy(g.Joint);
                    grabs.Remove(g);
                    GrabReleases++;
                    if (g.Victim.Unit) g.Victim.Push(kick, 16f);
                }
                a.Holding = null;
            } };
        foreach (var c in Recover(a)) yield return c;
    }

    // ------------------------------------------------------------------ grab

    void Attach(OckArm arm, GUnit u)
    {
        // Does nothing if the arm is already holding, or if the victim has no main body or the arm
        // has no claw. The victim's main body is pulled to the claw's origin by linear springs
        // only, so it can still tumble.
        if (arm.Holding != null || !u.Main || !arm.Claw) return;
        ConfigurableJoint j = u.Main.gameObject.AddComponent<ConfigurableJoint>();
        j.connectedBody = arm.Claw;
        j.autoConfigureConnectedAnchor = false;
        j.anchor = Vector3.zero; j.connectedAnchor = Vector3.zero;
        j.enableCollision = false;
        j.xMotion = j.yMotion = j.zMotion = ConfigurableJointMotion.Free;
        j.angularXMotion = j.angularYMotion = j.angularZMotion = ConfigurableJointMotion.Free;
        // Victim mass is clamped to 5–80 for the spring scale, so very light or very heavy bodies
        // still get a usable pull. Force is capped at GrabMaxForce.
        float mass = Mathf.Clamp(u.Main.mass, 5f, 80f);
        var drive = new JointDrive { positionSpring = 1600f * mass, positionDamper = 60f * mass, maximumForce = OckRules.GrabMaxForce };
        j.xDrive = j.yDrive = j.zDrive = drive;
        // Past four times the force cap the joint breaks. The physics engine then removes it, and
        // UpdateGrabs sees the missing joint and releases the grab.
        j.breakForce = OckRules.GrabMaxForce * 4f; j.breakTorque = OckRules.GrabMaxForce * 4f;
        grabs.Add(new Grab { Victim = u, Joint = j, Arm = arm, Until = Time.time + OckRules.GrabSeconds });
        arm.Holding = u;
    }

    /// <summary>
    /// Ends every grab on this arm and pushes each living victim only when a non-zero velocity is
    /// given. The list is copied first because entries are removed during the loop.
    /// </summary>
    void Release(OckArm arm, Vector3 throwVelocity)
    {
        foreach (Grab g in grabs.Where(x => x.Arm == arm).ToArray())
        {
            if (g.Joint) Destroy(g.Joint);
            grabs.Remove(g);
            GrabReleases++;
            if (throwVelocity != Vector3.zero && g.Victim.Alive) g.Victim.Push(throwVelocity, 16f);
        }
        arm.Holding = null;
    }

    /// <summary>
    /// Drops every grab without any push and clears Holding on each arm involved. Used before the
    /// carrier is torn down.
    /// </summary>
    void ReleaseAll()
    {
        foreach (Grab g in grabs.ToArray())
        {
            if (g.Joint) Destroy(g.Joint);
            if (g.Arm != null) g.Arm.Holding = null;
            GrabReleases++;
        }
        grabs.Clear();
    }

    // Grabs end on a timer, when either body falls, or when his hand has left them behind:
    // no mode may reassign an arm while a victim is attached.
    void UpdateGrabs()
    {
        // Checked every physics tick, falls included. A grab with KeepDead survives its victim's
        // death but not the timer, the rig's death or a change of the arm's task.
        foreach (Grab g in grabs.ToArray())
        {
            if (!g.Joint || g.Victim == null || !g.Victim.Unit || (!g.Victim.Alive && !g.KeepDead) ||
                !Self.Alive || Time.time > g.Until ||
                (g.Arm.Task != ArmTask.Grabbing && g.Arm.Task != ArmTask.Striking))
                Release(g.Arm, Vector3.zero);
        }
    }

    /// <summary>
    /// Counts grab entries, not victims, so a two-arm slam counts as 2.
    /// </summary>
    internal int Holding => grabs.Count;

    // ------------------------------------------------------------------ defense

    static float projectileScan;
    /// <summary>
    /// Projectile tracking is static, so all controllers share one scan per 0.12 s.
    /// </summary>
    static List<Component> projectiles = new List<Component>();
    static readonly Dictionary<int, Vector3> lastSeen = new Dictionary<int, Vector3>();
    static readonly Dictionary<int, Vector3> velocity = new Dictionary<int, Vector3>();

    /// <summary>
    /// A projectile gets a velocity, and enters the list, only from its second sighting on.
    /// Example: 3 m moved between scans 0.15 s apart gives 20 m/s. The elapsed time is floored at
    /// 0.02 s.
    /// </summary>
    static void ScanProjectiles()
    {
        if (Time.time < projectileScan) return;
        // Velocities come from position deltas between scans.
        float dt = Time.time - (projectileScan - 0.12f);
        projectileScan = Time.time + 0.12f;
        System.Type ph = R.Type("ProjectileHit"), mt = R.Type("MoveTransform");
        projectiles.Clear();
        // The list was already cleared, so without both types no projectile is tracked.
        if (ph == null || mt == null) return;
        Dictionary<int, Vector3> seen = new Dictionary<int, Vector3>();
        foreach (UnityEngine.Object o in UnityEngine.Object.FindObjectsOfType(ph))
        {
            if (!(o is Component c) || !c || !c.GetComponent(mt)) continue;   // flying only
            int id = c.GetInstanceID();
            Vector3 now = c.transform.position;
            if (lastSeen.TryGetValue(id, out Vector3 prev))
            {
                velocity[id] = (now - prev) / Mathf.Max(0.02f, dt);
                projectiles.Add(c);
            }
            seen[id] = now;
        }
        // Only this scan's sightings are kept, and velocities of objects no longer seen are
        // dropped, so neither dictionary keeps departed projectiles.
        lastSeen.Clear();
        foreach (var kv in seen) lastSeen[kv.Key] = kv.Value;
        foreach (int gone in velocity.Keys.Where(k => !seen.ContainsKey(k)).ToArray()) velocity.Remove(gone);
    }

    /// <summary>
    /// Picks the incoming projectile that will reach the chest soonest and sends the nearest free
    /// arm at it, then waits for InterceptCooldown. Runs before Fight, so an intercept takes a free
    /// arm first.
    /// </summary>
    void Defend()
    {
        if (Time.time < interceptReady) return;
        ScanProjectiles();
        Vector3 chest = Self.Chest;
        Component best = null;
        float bestT = float.MaxValue;
        foreach (Component p in projectiles)
        {
            if (!p || !velocity.TryGetValue(p.GetInstanceID(), out Vector3 v)) continue;
            float speed = v.magnitude;
            // A qualifying projectile moves 3–120 m/s, is within 9 m and heads toward the chest,
            // and by straight-line estimate arrives in 0.12–1 s. Example: 30 m/s at 6 m gives 0.2
            // s and is taken; 5 m/s at 9 m gives 1.8 s and is skipped.
            if (speed < 3f || speed > 120f) continue;
            Vector3 to = chest - p.transform.position;
            float dist = to.magnitude;
            if (dist > 9f) continue;
            if (Vector3.Dot(v, to) <= 0f) continue;
            float t = dist / speed;
            if (t < 0.12f || t > 1f) continue;
            if (Self.Team == GoblinWorld.TeamOf(p)) continue;   // his own side's projectiles
            // Any qualifying projectile, chosen or not, marks a threat, which keeps him on two
            // legs for 2 s.
            lastThreat = Time.time;
            if (t < bestT) { bestT = t; best = p; }
        }
        if (best == null) return;

        List<OckArm> free = FreeArms();
        if (free.Count == 0)
        {
            // With no free arm, the first upper non-support arm that is empty and Aiming or
            // Recovering is cancelled and used. Arms in an attack or grab are never interrupted.
            for (int i = 0; i < 4; i++)
            {
                OckArm a = Arms[i];
                if (Support(i) || a.Holding != null) continue;
                if (a.Task == ArmTask.Aiming || a.Task == ArmTask.Recovering) { a.Cancel(); free.Add(a); break; }
            }
        }
        if (free.Count == 0) return;

        interceptReady = Time.time + OckRules.InterceptCooldown;
        OckArm pick = Nearest(free, best.transform.position);
        Component proj = best;
        pick.Run(Intercept(pick, proj));
    }

    IEnumerable<ArmCmd> Intercept(OckArm a, Component proj)
    {
        bool caught = false;
        // Chases the projectile at high speed for up to 0.55 s and stops early within 0.6 * S of
        // it. Once the projectile is gone, the goal falls back to the claw's tip.
        yield return new ArmCmd { Task = ArmTask.Striking, Goal = () => proj ? proj.transform.position : a.Tip,
            Speed = 34f, Time = 0.55f, Open = 0.6f,
            Done = () => !proj || (a.Tip - proj.transform.position).sqrMagnitude < 0.36f * S * S };
        // Counts as caught within about 0.71 * S (squared distance 0.5 * S²), slightly looser than
        // the early stop. The projectile object is then destroyed.
        if (proj && (a.Tip - proj.transform.position).sqrMagnitude < 0.5f * S * S)
        {
            caught = true;
            Intercepts++;
            GoblinVfx.Spawn(GoblinFx.Fire, proj.transform.position, 0.18f, 0.3f);
            Destroy(proj.gameObject);
        }
        foreach (var c in Recover(a)) yield return c;
    }

    /// <summary>
    /// Poses the unit's own hands, when the motor has any, at fixed points every tick, passing the
    /// carrier's velocity so the hands move with the body.
    /// </summary>
    void HumanArms()
    {
        if (motor.Left == null && motor.Right == null) return;
        Vector3 v = carrier ? carrier.velocity : Vector3.zero;

        // The human arms hang under the costume's belly piece, or in front of the torso when
        // there is no belly mesh.
        if (!belly && costume)
        {
            // Looked up lazily and cached. It is retried each tick while the belly transform is
            // missing.
            belly = costume.PieceView("Belly");
            bellyMesh = belly ? belly.GetComponent<MeshFilter>() : null;
        }
        Vector3 leftAt, rightAt;
        bool fromMesh = belly && bellyMesh && bellyMesh.sharedMesh;
        if (fromMesh)
        {
            // From the mesh's own bounds.
            Bounds b = bellyMesh.sharedMesh.bounds;
            Vector3 c = b.center, e = b.extents;
            // In the mesh's local space: 85% of its half-width out to each side, slightly above
            // centre, 80% of its half-depth forward, then converted to world space.
            leftAt = belly.TransformPoint(c + new Vector3(-0.85f * e.x, 0.10f * e.y, 0.80f * e.z));
            rightAt = belly.TransformPoint(c + new Vector3(0.85f * e.x, 0.10f * e.y, 0.80f * e.z));
        }
        else
        {
            Vector3 bodyAt = motor.Torso ? motor.Torso.position : Self.Chest;
            leftAt = bodyAt + Yaw * new Vector3(-0.4f, -0.12f, 0.45f) * S;
            rightAt = bodyAt + Yaw * new Vector3(0.4f, -0.12f, 0.45f) * S;
        }

        motor.Pose(motor.Left, leftAt, v, 60f);
        motor.Pose(motor.Right, rightAt, v, 60f);
    }

    // ------------------------------------------------------------------ death

    void Die()
    {
        // The previous state is kept only for the log line. Grabs go first, then the carrier, then
        // the motor, then held items.
        OckState was = State;
        State = OckState.Dead;
        ReleaseAll();
        Detach();
        motor.Dead();
        foreach (var a in Arms) { a.DropItem(); }
        // DEAD MEANS LIMP: every arm drops to the ground below its tip.
        foreach (var a in Arms)
        {
            a.Cancel();
            a.HasPlant = false;
            Vector3 below = Ground(a.Tip, out Vector3 ground) ? ground : a.Tip + Vector3.down;
            a.Run(new[] { new ArmCmd { Task = ArmTask.Limp, Goal = () => below,
                Speed = 3f, Time = 2.5f, Open = 0.2f } });
            // Cleared so the limp arms can no longer hurt anything they touch.
            a.OnHit = null;
        }
        GoblinPlugin.Log($"Doctor Octopus died ({was}): unit={Self.Id}; arms released, grabs released.");
    }

    /// <summary>
    /// Arms are null-checked because Initialize may never have run. ReleaseAll and Detach cope with
    /// empty state.
    /// </summary>
    void OnDestroy() { All.Remove(this); ReleaseAll(); Detach(); foreach (OckArm a in Arms) a?.Destroy(); }

    /// <summary>
    /// The largest length any constructed arm has recorded.
    /// </summary>
    internal float MaxArmLength { get { return Arms.Where(a => a != null).Max(a => a.MaxObservedLength); } }

    /// <summary>
    /// One-line status for logs. Each arm shows its task, a '*' when planted, its length and
    /// UnitsShown.
    /// </summary>
    internal string Describe()
    {
        return "state=" + State + " hp=" + (Self != null ? Self.Health.ToString("0") : "?") +
               " target=" + (Target != null ? Target.Id.ToString() : "none") + " fourLeg=" + fourLeg +
               " arms=" + string.Join(",", Arms.Select(a => a.Task + (a.HasPlant ? "*" : "") +
                   ":" + a.Length.ToString("0.0") + "m/" + a.UnitsShown).ToArray()) +
               " items=" + Arms.Count(a => a.Item != null) + " grabs=" + grabs.Count +
               " pos=" + BodyPos.ToString("F1");
    }

    /// <summary>
    /// One grab: the victim, the joint holding it to the claw, the arm that owns it, and the time
    /// after which UpdateGrabs releases it.
    /// </summary>
    sealed class Grab
    {
        public GUnit Victim; public ConfigurableJoint Joint; public OckArm Arm;
        public float Until; public bool KeepDead;   // a body used as a shield stays held until released
    }
}
