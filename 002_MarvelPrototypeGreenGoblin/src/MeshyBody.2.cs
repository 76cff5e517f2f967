using UnityEngine;
using UnityEngine.Rendering;
using System;
using System.Linq;
using System.Collections.Generic;

namespace MarvelPrototype.GreenGoblin;

/// <summary>
/// Unity runs this behaviour's callbacks after those of scripts with a lower execution order.
/// </summary>
[DefaultExecutionOrder(925)]
public class MeshyBody : MonoBehaviour
{
    /// <summary>
    /// Registry of live bodies: Build adds the instance and Dispose removes it.
    /// </summary>
    internal static readonly List<MeshyBody> All = new List<MeshyBody>();

    internal MeshyRig Rig;
    internal BodyProfile Profile;
    /// <summary>
    /// Scale from rig units to world metres; for example, a 1.8 m profile on a 1.2-unit model gives
    /// S = 1.5, and every offset below is multiplied by it.
    /// </summary>
    internal float S = 1f;                 // Profile.Height / rig model height

    internal System.Action<Collider, float> OnContact;
    internal GUnit Self;

    internal Transform Root;               // view root
    internal Transform SkinRoot;           // view skeleton root
    /// <summary>
    /// Both bone arrays share the rig's bone indices, so the index fields below work for either.
    /// </summary>
    internal Transform[] Bones;            // target bones (imported order)
    internal Transform[] SkinBones;        // view bones (imported order)
    internal SkinnedMeshRenderer Skin;

    // Locomotion state.
    internal Vector3 Position;
    internal float Heading;
    internal float Speed;
    internal bool Grounded = true;
    internal bool FootRight = true;
    /// <summary>
    /// Drive multiplies the positional pull and the gravity compensation by this; BecomeRagdoll
    /// sets it to 0.
    /// </summary>
    internal float Support = 1f;           // drive weight, 1 planted
    /// <summary>
    /// Drive clamps this to 0.05..1.5 and scales joint stiffness by it.
    /// </summary>
    internal float Tone = 1f;
    private float groundY;

    // Posed state, all on top of the rig's idle table.
    internal float Lean, Twist, HeadPitch, Crouch, Sway;
    /// <summary>
    /// IK goals in world space; a weight of zero or less skips that limb in Pose.
    /// </summary>
    internal Vector3 LeftTarget, RightTarget, FootTarget;
    internal float LeftWeight, RightWeight, FootWeight;
    internal float RunBias;                // 0 composed .. 1 committed to the run
    /// <summary>
    /// Blended stride length in metres, written by every Pose call.
    /// </summary>
    internal float Stride;
    /// <summary>
    /// Height of the lower toe above Position, measured on the skin bones.
    /// </summary>
    internal float ToeClearance;
    /// <summary>
    /// Extra degrees added to the cape bone's swing.
    /// </summary>
    internal float CapeLift;
    /// <summary>
    /// Rig index of the "Cape" bone, or -1 when the rig has none, which skips the cape swing.
    /// </summary>
    int cape = -1;

    /// <summary>
    /// Built in Rig.Caps order; Pelvis and Drive treat Parts[0] as the pelvis.
    /// </summary>
    internal readonly List<Part> Parts = new List<Part>();
    /// <summary>
    /// Set once by MakePhysical and never cleared; it switches LateUpdate from snapping the
    /// capsules to copying them.
    /// </summary>
    internal bool Physical;
    internal bool Limp;
    internal bool InAir;
    /// <summary>
    /// Time.time at the last Leap; Drive ignores landing for 0.25 s after it.
    /// </summary>
    internal float AirSince;
    /// <summary>
    /// Downward speed in m/s of the kinematic fall integrated in Simulate; Airborne counts above
    /// 2.5 as airborne.
    /// </summary>
    internal float FallSpeed;
    /// <summary>
    /// Own capsules, skipped by the ground and wall casts through IsOwn.
    /// </summary>
    internal readonly HashSet<Collider> OwnColliders = new HashSet<Collider>();
    /// <summary>
    /// Gait cycle position, advanced by distance travelled divided by stride.
    /// </summary>
    private float phase;

    // Native-rig shadow for the whole-body procedural drive.
    private Rigidbody[] native;
    /// <summary>
    /// Native body offsets from the anchor, stored with the heading removed so CarryNative can
    /// re-apply any later heading.
    /// </summary>
    private Vector3[] nativePos;
    private Quaternion[] nativeRot;
    private Rigidbody nativeAnchor;
    private bool captured;
    private bool built;
    private bool disposed;
    /// <summary>
    /// Hit buffer shared by GroundAt and Wall across all instances; a cast keeps at most 24 hits.
    /// </summary>
    private static readonly RaycastHit[] hits = new RaycastHit[24];

    /// <summary>
    /// Per-bone local rotations, refilled from Rig.Idle at the start of every Pose.
    /// </summary>
    private Quaternion[] local;
    /// <summary>
    /// If two caps share a home bone, the later cap's part wins.
    /// </summary>
    private int[] partOfBone;              // part id per bone, or -1

    /// <summary>
    /// One capsule per rig cap, positioned from its home bone Cap.A and joined to the nearest
    /// ancestor bone that owns a part.
    /// </summary>
    internal sealed class Part
    {
        internal MeshyRig.Cap Cap;
        internal Rigidbody Body;
        internal CapsuleCollider Shape;
        internal Vector3 Center;      // centre in the home bone's local space
        internal Quaternion Offset;   // home bone rotation -> capsule
        internal Vector3 BoneLocal;   // the bone's pivot in the capsule's local space
        internal int Parent = -1;     // part id of the parent bone's part
        internal float Strength = 1f; // scales the limb's drive torque
    }
    /// <summary>
    /// World height of the body.
    /// </summary>
    internal float Height { get { return Rig.ModelHeight * S; } }

    /// <summary>
    /// Heading is in degrees about world Y; 0 faces +Z and 90 faces +X.
    /// </summary>
    internal Vector3 Forward { get { return Quaternion.Euler(0f, Heading, 0f) * Vector3.forward; } }
    internal Vector3 Right { get { return Quaternion.Euler(0f, Heading, 0f) * Vector3.right; } }
    /// <summary>
    /// Null until Build has created the skeleton.
    /// </summary>
    internal Transform HeadBone { get { return SkinBones == null ? null : SkinBones[head]; } }

    internal Vector3 Hand(bool left) { return SkinBones[left ? lHand : rHand].position; }
    /// <summary>
    /// Uses the rig's "FistL"/"FistR" anchor offset in hand space when the rig defines it,
    /// otherwise the hand bone's pivot.
    /// </summary>
    internal Vector3 Fist(bool left)
    {
        var an = Rig.Find(left ? "FistL" : "FistR");
        return an == null ? Hand(left) : SkinBones[left ? lHand : rHand].TransformPoint(an.Local);
    }

    internal Vector3 FootPoint(bool right) { return SkinBones[right ? rFoot : lFoot].position; }
    /// <summary>
    /// Rig.TopLocal mapped from head-bone space to world space.
    /// </summary>
    internal Vector3 Horn { get { return SkinBones[head].TransformPoint(Rig.TopLocal); } }
    internal Vector3 Shoulder(bool left) { return SkinBones[left ? lArm : rArm].position; }
    internal Vector3 Chest { get { return SkinBones[spine2].position; } }

    /// <summary>
    /// Null before BuildParts and after Dispose clears the list.
    /// </summary>
    internal Rigidbody Pelvis { get { return Parts.Count > 0 ? Parts[0].Body : null; } }
    /// <summary>
    /// Returns the first part whose cap has this name, or null.
    /// </summary>
    internal Rigidbody PartBody(string name)
    {
        foreach (var p in Parts) if (p.Cap.Name == name) return p.Body;
        return null;
    }
    internal bool Ragdoll { get { return Limp; } }
    /// <summary>
    /// Current sum of the part masses, skipping destroyed bodies; CaptureNative rescales the native
    /// bodies to match it.
    /// </summary>
    internal float TotalMass
    {
        get
        {
            float m = 0f;
            foreach (var p in Parts) if (p.Body) m += p.Body.mass;
            return m;
        }
    }

    /// <summary>
    /// Runs once; later calls return at once. It throws when the rig assets or a required bone are
    /// missing. The order matters: Pose(0) must place the target bones before BuildParts reads
    /// their positions, and FollowParts needs the parts to exist. When no heading is passed it
    /// comes from the unit's forward, so a forward of (1,0,0) gives atan2(1,0) = 90 degrees.
    /// </summary>
    internal void Build(GUnit u, BodyProfile profile, Vector3? at = null, float? heading = null)
    {
        if (built) return;
        Profile = profile;
        Rig = MeshyRig.Get(profile.Rig);
        if (Rig == null) throw new InvalidOperationException(profile.Rig + " assets unavailable");
        Self = u;
        S = profile.Height / Rig.ModelHeight;
        All.Add(this);

        var names = Rig.Names;
        // Rig.Bone yields a negative index for a name the rig lacks, which the check below turns
        // into an exception.
        int b(string n) { return Rig.Bone(n); }
        hips = b("Hips"); spine = b("Spine"); spine1 = b("Spine1"); spine2 = b("Spine2");
        neck = b("Neck"); head = b("Head");
        lArm = b("LeftArm"); lFore = b("LeftForeArm"); lHand = b("LeftHand");
        rArm = b("RightArm"); rFore = b("RightForeArm"); rHand = b("RightHand");
        lUp = b("LeftUpLeg"); lLeg = b("LeftLeg"); lFoot = b("LeftFoot");
        rUp = b("RightUpLeg"); rLeg = b("RightLeg"); rFoot = b("RightFoot");
        if (new[] { hips, spine, spine2, neck, head, lArm, lFore, lHand,
                    rArm, rFore, rHand, lUp, lLeg, lFoot, rUp, rLeg, rFoot }.Any(i => i < 0))
            throw new InvalidOperationException(Rig.Name + " rig incomplete");

        Root = new GameObject(Rig.Name + "_View_" + u.Id).transform;
        // Target bones hang directly under Root, so they share its position, heading and scale S.
        Bones = Hierarchy(Root, Rig.Name + "_Target_");

        SkinRoot = new GameObject(Rig.Name + "_Skeleton").transform;
        SkinRoot.SetParent(Root, false);
        SkinBones = Hierarchy(SkinRoot, Rig.Name + "_");

        Transform body = new GameObject(Rig.Name + "_Skin").transform;
        body.SetParent(Root, false);
        Skin = body.gameObject.AddComponent<SkinnedMeshRenderer>();
        Skin.sharedMesh = Rig.Mesh;
        Skin.bones = SkinBones;
        Skin.rootBone = SkinBones[hips];
        // Every submesh takes the hologram material for hologram profiles. Otherwise submesh 2
        // gets glass, submesh 1 gets the team skin when TeamTint is set, and the rest get the
        // suit.
        var mats = new Material[Rig.SubMeshes];
        for (int i = 0; i < mats.Length; i++)
            mats[i] = profile.Hologram ? Rig.Hologram
                : (i == 2 ? Rig.Glass : (i == 1 && profile.TeamTint ? Rig.Skin(u.Team) : Rig.Suit));
        Skin.sharedMaterials = mats;
        cape = Rig.Bone("Cape");
        // Bones can leave the mesh's rest bounds, so bounds are updated even when off screen.
        Skin.updateWhenOffscreen = true;
        Skin.quality = SkinQuality.Bone4;
        Skin.shadowCastingMode = profile.Hologram ? ShadowCastingMode.Off : ShadowCastingMode.On;

        local = new Quaternion[names.Length];
        Array.Copy(Rig.Idle, local, local.Length);

        var f = u.Forward;
        Heading = heading ?? Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg;
        // GroundAt also sets Grounded; when no ground is found the start point is kept as is.
        Position = GroundAt(at ?? u.Position);
        // Must precede BuildParts; otherwise the unit's renderers would be hidden too late for the
        // first frame.
        HideNative();
        Pose(0f);
        BuildParts();
        FollowParts();
        built = true;
    }

    int hips, spine, spine1, spine2, neck, head;
    int lArm, lFore, lHand, rArm, rFore, rHand;
    int lUp, lLeg, lFoot, rUp, rLeg, rFoot;

    /// <summary>
    /// Creates one transform per rig bone at its rest pose. It assumes Rig.Parents lists every
    /// parent before its children, since made[parent] must already exist.
    /// </summary>
    private Transform[] Hierarchy(Transform root, string prefix)
    {
        var names = Rig.Names;
        var made = new Transform[names.Length];
        for (int i = 0; i < names.Length; i++)
        {
            var t = new GameObject(prefix + names[i]).transform;
            t.SetParent(Rig.Parents[i] < 0 ? root : made[Rig.Parents[i]], false);
            t.localPosition = Rig.RestPos[i];
            t.localRotation = Rig.RestRot[i];
            made[i] = t;
        }
        return made;
    }

    /// <summary>
    /// Renderers this body forced off, re-forced each LateUpdate and restored by Dispose.
    /// </summary>
    readonly List<Renderer> hidden = new List<Renderer>();

    /// <summary>
    /// Skips renderers already forced off so Dispose does not switch on ones hidden elsewhere; the
    /// rig-name prefix spares this body's own objects.
    /// </summary>
    void HideNative()
    {
        // Everything the native body rendered is suppressed; our own
        // renderers are never touched.
        foreach (var r in Self.Unit.GetComponentsInChildren<Renderer>(true))
            if (r && !r.name.StartsWith(Rig.Name + "_") && !r.forceRenderingOff)
            {
                r.forceRenderingOff = true;
                hidden.Add(r);
            }
    }

    /// <summary>
    /// Capsules go under the component that R.Get returns from Self.Data for "healthHandler" when
    /// there is one, else the unit itself, and take the main body's layer.
    /// </summary>
    void BuildParts()
    {
        var handler = R.Get(Self.Data, "healthHandler") as Component;
        Transform holder = handler ? handler.transform : Self.Unit.transform;
        int layer = Self.Main ? Self.Main.gameObject.layer : Self.Unit.gameObject.layer;
        partOfBone = Enumerable.Repeat(-1, Bones.Length).ToArray();
        float volume = 0f;
        foreach (var cap in Rig.Caps)
        {
            var go = new GameObject(Rig.Name + "_Hit_" + cap.Name) { layer = layer };
            go.transform.SetParent(holder, true);
            Vector3 from = Bones[cap.A].position;
            // A cap with no end bone B ends at its Tip offset in bone A's local space.
            Vector3 to = cap.B >= 0 ? Bones[cap.B].position : Bones[cap.A].TransformPoint(cap.Tip);
            // Legs are slimmer: for example a cap radius of 0.1 at S = 1.5 gives 0.1125 for a shin
            // or thigh and 0.138 for any other cap.
            float radius = cap.Radius * S * (cap.Name.StartsWith("Shin") || cap.Name.StartsWith("Thigh") ? 0.75f : 0.92f);
            if (cap.Name.StartsWith("Shin"))
            {
                // Keep the shin capsule off the floor.
                float lift = radius - (to.y - Position.y) + 0.02f * S;
                if (lift > 0f) to = to + (from - to).normalized * lift;
            }
            Vector3 span = to - from;
            // The 0.05 floor keeps the division below finite when the two ends coincide.
            float length = Mathf.Max(0.05f, span.magnitude);
            // The capsule's Y axis, which direction = 1 selects, points along the span.
            Quaternion rot = Quaternion.FromToRotation(Vector3.up, span / length);
            Vector3 mid = (from + to) * 0.5f;
            go.transform.SetPositionAndRotation(mid, rot);

            var rb = go.AddComponent<Rigidbody>();
            // Stays kinematic and is snapped to the pose until MakePhysical.
            rb.isKinematic = true;
            rb.useGravity = true;
            rb.interpolation = RigidbodyInterpolation.Interpolate;
            rb.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
            rb.drag = 0.4f;
            rb.angularDrag = 4f;
            rb.maxAngularVelocity = 20f;

            var shape = go.AddComponent<CapsuleCollider>();
            shape.direction = 1;
            shape.radius = radius;
            // Height includes both hemispherical caps, so the rounded ends sit on from and to.
            shape.height = length + shape.radius * 2f;
            // Relative volume weight r²(length + r); shared constants drop out when it is
            // normalised below.
            float vol = shape.radius * shape.radius * (length + shape.radius);
            volume += vol;

            var part = new Part
            {
                Cap = cap,
                Body = rb,
                Shape = shape,
                Center = Bones[cap.A].InverseTransformPoint(mid),
                Offset = Quaternion.Inverse(Bones[cap.A].rotation) * rot,
                BoneLocal = go.transform.InverseTransformPoint(from)
            };
            part.Strength = cap.Name == "Hips" ? 1f
                : cap.Name == "Torso" ? 0.9f
                : cap.Name == "Head" ? 0.5f
                : cap.Name.StartsWith("Arm") || cap.Name.StartsWith("Fore") ? 0.7f
                : 0.55f;
            // The raw volume is held as mass until the loop ends and the total is known.
            rb.mass = vol;
            Parts.Add(part);
            OwnColliders.Add(shape);
            partOfBone[cap.A] = Parts.Count - 1;
            // MeshyContact gets a back-reference to this body.
            go.AddComponent<MeshyContact>().Body = this;
        }

        // Share the profile's mass out by capsule volume.
        float mass = Profile.Mass;
        // Profile mass split by volume share, with a floor of 8 per part; for example 80 kg with a
        // 5% share gives 4, which is raised to 8, so the total can exceed Profile.Mass.
        foreach (var p in Parts)
            p.Body.mass = Mathf.Max(8f, p.Body.mass / volume * mass);

        // Own capsules never collide with each other, including jointed neighbours.
        foreach (var p in Parts)
            foreach (var q in Parts)
                if (p != q) Physics.IgnoreCollision(p.Shape, q.Shape, true);

        // Also stops the capsules from colliding with any collider of the native unit.
        foreach (var c in Self.Unit.GetComponentsInChildren<Collider>(true))
            if (c && !OwnColliders.Contains(c))
                foreach (var p in Parts) Physics.IgnoreCollision(c, p.Shape, true);

        // Walks up the rig parents from each part's home bone until some bone owns a part; that
        // part becomes the joint parent. A part with no such ancestor, normally the pelvis, keeps
        // -1.
        for (int i = 0; i < Parts.Count; i++)
        {
            int bone = Rig.Parents[Parts[i].Cap.A];
            while (bone >= 0 && partOfBone[bone] < 0) bone = Rig.Parents[bone];
            Parts[i].Parent = bone < 0 ? -1 : partOfBone[bone];
        }

        for (int i = 0; i < Parts.Count; i++)
        {
            var p = Parts[i];
            if (p.Parent < 0) continue;
            // The joint pivots at the home bone's pivot; twist is held to ±50° and swing to 85°
            // and 60°, and projection corrects drift beyond 0.04·S or 25°.
            var joint = p.Body.gameObject.AddComponent<CharacterJoint>();
            joint.connectedBody = Parts[p.Parent].Body;
            joint.autoConfigureConnectedAnchor = true;
            joint.anchor = p.BoneLocal;
            joint.axis = Vector3.right;
            joint.swingAxis = Vector3.forward;
            joint.enableProjection = true;
            joint.projectionDistance = 0.04f * S;
            joint.projectionAngle = 25f;
            joint.enablePreprocessing = false;
            joint.lowTwistLimit = new SoftJointLimit { limit = -50f };
            joint.highTwistLimit = new SoftJointLimit { limit = 50f };
            joint.swing1Limit = new SoftJointLimit { limit = 85f };
            joint.swing2Limit = new SoftJointLimit { limit = 60f };
        }
    }

    /// <summary>
    /// The world pose a capsule should take for the current target pose, rebuilt from the
    /// bone-space Center and Offset captured in BuildParts.
    /// </summary>
    void TargetOf(Part p, out Vector3 pos, out Quaternion rot)
    {
        var bone = Bones[p.Cap.A];
        pos = bone.TransformPoint(p.Center);
        rot = bone.rotation * p.Offset;
    }

    /// <summary>
    /// Puts every capsule straight onto its target pose, writing both the rigidbody and its
    /// transform.
    /// </summary>
    void SnapParts()
    {
        foreach (var p in Parts)
        {
            if (!p.Body) continue;
            Vector3 pos;
            Quaternion rot;
            TargetOf(p, out pos, out rot);
            p.Body.position = pos;
            p.Body.rotation = rot;
            p.Body.transform.SetPositionAndRotation(pos, rot);
        }
    }

    /// <summary>
    /// The inverse of TargetOf: a bone that owns a part takes its world pose from the capsule, its
    /// pivot at BoneLocal and its rotation with Offset removed. Other bones copy the target's local
    /// pose under their already-placed parents; ascending index order works because parents come
    /// first.
    /// </summary>
    void FollowParts()
    {
        for (int i = 0; i < SkinBones.Length; i++)
        {
            int id = partOfBone[i];
            var view = SkinBones[i];
            if (id >= 0 && Parts[id].Body)
            {
                var t = Parts[id].Body.transform;
                view.SetPositionAndRotation(t.TransformPoint(Parts[id].BoneLocal), t.rotation * Quaternion.Inverse(Parts[id].Offset));
            }
            else
            {
                view.localPosition = Bones[i].localPosition;
                view.localRotation = Bones[i].localRotation;
            }
        }
        // SkinRoot sits under Root, which is already scaled by S, so its own scale stays 1.
        SkinRoot.localScale = Vector3.one;
    }

    // ============================================================
    // Gravity
    // ============================================================

    private void MakePhysical()
    {
        if (Physical) return;
        Physical = true;
        SnapParts();
        foreach (var p in Parts)
        {
            p.Body.isKinematic = false;
            p.Body.velocity = Vector3.zero;
            p.Body.angularVelocity = Vector3.zero;
        }
    }

    /// <summary>
    /// One-shot and permanent. The added velocity is capped at 14 m/s, so (20,0,0) adds (14,0,0).
    /// Limp stops Pose and Drive, and clearing the offsets and IK weights leaves nothing posed on
    /// top.
    /// </summary>
    internal void BecomeRagdoll(Vector3 velocity)
    {
        if (Limp || disposed) return;
        MakePhysical();
        Limp = true;
        Support = 0f;
        foreach (var p in Parts)
        {
            p.Body.drag = 0.15f;                 // let it fall, not float
            p.Body.angularDrag = 1.5f;
            p.Body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            p.Body.velocity += Vector3.ClampMagnitude(velocity, 14f);
        }
        Speed = 0f;
        Lean = Twist = HeadPitch = Crouch = Sway = 0f;
        LeftWeight = RightWeight = FootWeight = 0f;
    }

    /// <summary>
    /// Gives every part the same velocity, so the whole body leaves the ground as one; Drive clears
    /// InAir on landing.
    /// </summary>
    internal void Leap(Vector3 velocity)
    {
        if (!Physical || Limp) return;
        foreach (var p in Parts) if (p.Body) p.Body.velocity = velocity;
        InAir = true;
        AirSince = Time.time;
    }

    // ============================================================
    // Body drive, collision, pose
    // ============================================================

    void Drive(float dt)
    {
        var pelvis = Pelvis;
        if (!pelvis) return;
        if (InAir)
        {
            Vector3 ground = GroundAt(pelvis.position);
            float clearance = pelvis.position.y - ground.y;
            if (Time.time - AirSince > 0.25f && pelvis.velocity.y <= 0.5f && Grounded && clearance < 1.25f * S)
                InAir = false;
        }
        float support = InAir ? 0f : Support;
        Vector3 run = Forward * Speed;
        foreach (var p in Parts)
        {
            var rb = p.Body;
            if (!rb || rb.isKinematic) continue;
            Vector3 pos;
            Quaternion rot;
            TargetOf(p, out pos, out rot);

            Quaternion delta = rot * Quaternion.Inverse(rb.rotation);
            // Flipping q to -q picks the shorter of the two equal rotations.
            if (delta.w < 0f) delta = new Quaternion(-delta.x, -delta.y, -delta.z, -delta.w);
            float angle;
            Vector3 axis;
            delta.ToAngleAxis(out angle, out axis);
            if (angle > 180f) angle -= 360f;
            if (float.IsNaN(axis.x) || axis.sqrMagnitude < 1e-06f) axis = Vector3.zero;
            // Damping is 0.9 of critical. For example, an arm (0.7) grounded at Tone 1 gives
            // stiffness 364 and damping about 34.3; the torque acceleration is capped at 900.
            float stiff = (InAir ? 260f : 520f) * p.Strength * Mathf.Clamp(Tone, 0.05f, 1.5f);
            float spin = 2f * Mathf.Sqrt(stiff) * 0.9f;
            rb.AddTorque(Vector3.ClampMagnitude(axis * (angle * Mathf.Deg2Rad * stiff) - rb.angularVelocity * spin, 900f), ForceMode.Acceleration);

            bool isPelvis = p == Parts[0];
            // Stiffness per part is 160 for the pelvis, 70 for arms, 60 for head and torso and 35
            // otherwise; for example, the pelvis damping is 2·sqrt(160) ≈ 25.3.
            float pull = isPelvis ? 160f
                : p.Cap.Name.StartsWith("Fore") || p.Cap.Name.StartsWith("Arm") ? 70f
                : p.Cap.Name == "Head" || p.Cap.Name == "Torso" ? 60f
                : 35f;
            float damp = 2f * Mathf.Sqrt(pull);
            Vector3 want = isPelvis ? run : Vector3.zero;
            // Limbs are damped against the pelvis velocity, so they don't resist the whole body's
            // motion; the pelvis is damped toward the run velocity.
            Vector3 relative = rb.velocity - (isPelvis ? Vector3.zero : Parts[0].Body.velocity);
            Vector3 force = (pos - rb.position) * pull * support - (isPelvis ? rb.velocity - want : relative) * damp * support;
            // Cancels 92% of gravity at full support; with support 0, in the air or limp, only the
            // torque drive is left.
            force -= Physics.gravity * support * 0.92f;
            // Force acceleration is capped at 120 m/s².
            rb.AddForce(Vector3.ClampMagnitude(force, 120f), ForceMode.Acceleration);
        }
    }

    /// <summary>
    /// Moves the logical Position toward where the physical pelvis shows the body to be. On the
    /// ground it allows 0.45·S of horizontal slack; for example, a drift of 0.6 at S = 1 moves
    /// Position 0.15. In the air there is no slack, and Position.y stays between the ground and the
    /// pelvis height minus the hip offset.
    /// </summary>
    void Leash()
    {
        var pelvis = Pelvis;
        if (!pelvis) return;
        Vector3 hipOffset = Bones[hips].position - Position;
        Vector3 drift = pelvis.position - hipOffset - Position;
        drift.y = 0f;
        float slack = (InAir ? 0f : 0.45f) * S;
        if (drift.magnitude > slack)
            Position += drift.normalized * (drift.magnitude - slack);
        if (InAir)
        {
            Vector3 ground = GroundAt(pelvis.position);
            Position.y = Mathf.Min(pelvis.position.y - hipOffset.y, Mathf.Max(ground.y, Position.y));
        }
    }

    /// <summary>
    /// Runs once. It takes every unit rigidbody that is not one of the capsules and freezes it,
    /// with no collisions. It stores each pose relative to Self.Main with the heading removed. It
    /// then scales the native masses so their sum matches TotalMass: 40 kg native against 80 kg of
    /// parts doubles each mass. Without Self.Main it stops after collecting the bodies, and
    /// CarryNative then does nothing.
    /// </summary>
    internal void CaptureNative()
    {
        if (captured) return;
        captured = true;
        native = Self.Bodies.Where(rb => rb && !Parts.Any(p => p.Body == rb)).ToArray();
        nativeAnchor = Self.Main;
        if (!nativeAnchor) return;

        nativePos = new Vector3[native.Length];
        nativeRot = new Quaternion[native.Length];
        var unturn = Quaternion.Inverse(Quaternion.Euler(0f, Heading, 0f));
        for (int i = 0; i < native.Length; i++)
        {
            var rb = native[i];
            nativePos[i] = unturn * (rb.position - nativeAnchor.position);
            nativeRot[i] = unturn * rb.rotation;
            rb.isKinematic = true;
            rb.useGravity = false;
            rb.detectCollisions = false;
            rb.interpolation = RigidbodyInterpolation.None;
            rb.velocity = Vector3.zero;
            rb.angularVelocity = Vector3.zero;
            rb.constraints = RigidbodyConstraints.None;
        }

        float nativeMass = 0f;
        foreach (var rb in native) nativeMass += rb.mass;
        if (nativeMass > 0f)
        {
            float scale = TotalMass / nativeMass;
            foreach (var rb in native) rb.mass *= scale;
        }

        // Disables every enabled behaviour on the unit whose type name is in this list.
        foreach (var type in new[] { "Balance", "AnimationHandler", "StandingHandler", "GravityHandler",
                                     "MovementHandler", "RotationHandler", "StepHandler", "FootSupport",
                                     "SetAnimationByInput", "DodgeMove", "WeaponHandler", "CollisionWeapon", "Holdable" })
            foreach (var behaviour in Self.Unit.GetComponentsInChildren<Behaviour>(true))
                if (behaviour && behaviour.GetType().Name == type && behaviour.enabled)
                    behaviour.enabled = false;
    }

    /// <summary>
    /// Puts the frozen native bodies back around the pelvis, or 1.05·S above Position when there is
    /// none, turned by the current heading.
    /// </summary>
    void CarryNative()
    {
        if (!captured || !nativeAnchor || native == null) return;
        var turn = Quaternion.Euler(0f, Heading, 0f);
        Vector3 origin = Pelvis ? Pelvis.position : Position + Vector3.up * 1.05f * S;
        for (int i = 0; i < native.Length; i++)
        {
            var rb = native[i];
            if (!rb) continue;
            if (!rb.isKinematic) rb.isKinematic = true;
            rb.MovePosition(origin + turn * nativePos[i]);
            rb.MoveRotation(turn * nativeRot[i]);
        }
        R.Set(Self.Data, "groundPosition", Position);
    }

    internal bool IsOwn(Collider c)
    {
        return c && (OwnColliders.Contains(c) || (Self != null && Self.Owns(c)));
    }

    /// <summary>
    /// Casts down from 1.2·S + 0.5 above p for 8·S + 6; at S = 1 that covers 1.7 above p to 12.3
    /// below it. Hits come back unordered, so the nearest valid one is chosen. Valid means a normal
    /// with y of at least 0.45, a collider that is not own, not a dynamic body, and not something
    /// GoblinWorld.Get knows. With no hit, Grounded turns false and p is returned unchanged.
    /// </summary>
    internal Vector3 GroundAt(Vector3 p)
    {
        int n = Physics.RaycastNonAlloc(p + Vector3.up * (1.2f * S + 0.5f), Vector3.down, hits, 8f * S + 6f, -1, QueryTriggerInteraction.Ignore);
        float best = float.MaxValue;
        Vector3 point = p;
        bool found = false;
        for (int i = 0; i < n; i++)
        {
            var h = hits[i];
            if (h.normal.y < 0.45f || h.distance >= best || IsOwn(h.collider)) continue;
            var rb = h.collider.attachedRigidbody;
            if (rb && !rb.isKinematic) continue;
            if (GoblinWorld.Get(h.collider) != null) continue;
            best = h.distance;
            point = h.point;
            found = true;
        }
        Grounded = found;
        groundY = point.y;
        return found ? point : p;
    }

    /// <summary>
    /// Sphere-casts radius 0.45·S from 1.15·S above Position and returns the nearest hit. A hit
    /// counts only when it faces the cast, with dot(normal, dir) ≤ -0.35, and is not floor-like,
    /// with normal.y ≤ 0.6. Hits at distance 0 (starting overlaps), own colliders, dynamic bodies,
    /// GoblinWorld objects, gliders and projectiles are skipped.
    /// </summary>
    internal bool Wall(Vector3 dir, float distance, out RaycastHit wall)
    {
        wall = default(RaycastHit);
        int n = Physics.SphereCastNonAlloc(Position + Vector3.up * 1.15f * S, 0.45f * S, dir, hits, distance, -1, QueryTriggerInteraction.Ignore);
        float best = float.MaxValue;
        bool found = false;
        for (int i = 0; i < n; i++)
        {
            var h = hits[i];
            if (h.distance <= 0f || h.distance >= best || IsOwn(h.collider)) continue;
            var rb = h.collider.attachedRigidbody;
            if (rb && !rb.isKinematic) continue;
            if (GoblinWorld.Get(h.collider) != null
                || h.collider.GetComponentInParent<GoblinGlider>()
                || h.collider.GetComponentInParent<GoblinProjectile>()) continue;
            if (Vector3.Dot(h.normal, dir) > -0.35f || h.normal.y > 0.6f) continue;
            best = h.distance;
            wall = h;
            found = true;
        }
        return found;
    }

    internal bool Airborne { get { return InAir || FallSpeed > 2.5f; } }
    internal float StepHeight { get { return 0.65f * S; } }

    /// <summary>
    /// Vertical movement for the kinematic body; it does nothing while InAir. Level ground or a
    /// rise within StepHeight is eased toward at 1.5 m/s plus 10 times the rise, so a 0.3 m step
    /// climbs at 4.5 m/s. Lower ground is fallen onto under gravity and clamped at the surface.
    /// With no ground, free fall is unbounded. Ground higher than a step leaves Position unchanged.
    /// </summary>
    internal void Simulate(float dt)
    {
        if (InAir) return;
        Vector3 ground = GroundAt(Position);
        if (Grounded && ground.y <= Position.y + StepHeight)
        {
            if (ground.y >= Position.y - 0.04f)
            {
                FallSpeed = 0f;
                Position.y = Mathf.MoveTowards(Position.y, ground.y, (1.5f + Mathf.Max(0f, ground.y - Position.y) * 10f) * dt);
                return;
            }
            FallSpeed += -Physics.gravity.y * dt;
            Position.y = Mathf.Max(ground.y, Position.y - FallSpeed * dt);
            if (Position.y <= ground.y + 0.001f) FallSpeed = 0f;
        }
        else if (!Grounded)
        {
            FallSpeed += -Physics.gravity.y * dt;
            Position.y -= FallSpeed * dt;
        }
    }

    // ============================================================
    // Pose targets.
    // ============================================================

    readonly Quaternion[] scratchW = new Quaternion[64];
    readonly Quaternion[] scratchR = new Quaternion[64];

    /// <summary>
    /// Order matters: the local rotations and the Root transform must be written before the
    /// world-space Rotate offsets, then IK, then the ground clamp. The run blend is the larger of
    /// RunBias and where Speed lies between 1.05·Walk and 0.85·Run; with Walk 2 and Run 6, Speed 4
    /// gives 0.63. Below 0.6 m/s the pose fades toward idle, and at Speed 0 it is pure idle.
    /// </summary>
    void Pose(float dt)
    {
        if (Bones == null) return;
        float run = Mathf.Clamp01(Mathf.Max(RunBias, Mathf.InverseLerp(Profile.Walk * 1.05f, Profile.Run * 0.85f, Speed)));
        float amp = Mathf.Lerp(
            Mathf.Lerp(1f, 1.35f, Mathf.Clamp01(Speed / Profile.Walk)),
            Mathf.Lerp(1.45f, 1.6f, Mathf.InverseLerp(Profile.Run, Profile.Sprint, Speed)),
            run);
        float walkStride = Rig.StrideAt(Rig.Walk, amp) * S;
        float runStride = Rig.StrideAt(Rig.Run, amp) * S;
        float moving = Mathf.Clamp01(Speed / 0.6f);
        float stride = Mathf.Lerp(walkStride, runStride, run);
        // Phase advances by distance over stride, with stride floored at 0.2 so a tiny stride
        // cannot spin it.
        phase += dt * Speed / Mathf.Max(0.2f, stride);
        Stride = stride;

        Array.Copy(Rig.Idle, local, local.Length);
        Vector3 walkHips = Rig.Walk.Sample(phase, scratchW, 1f);
        Vector3 runHips = Rig.Run.Sample(phase, scratchR, 1f);
        Rig.Amplify(scratchW, amp);
        Rig.Amplify(scratchR, amp);
        for (int i = 0; i < local.Length; i++)
        {
            var gait = Quaternion.Slerp(scratchW[i], scratchR[i], run);
            local[i] = Quaternion.Slerp(local[i], gait, moving);
        }
        Vector3 hipPos = Vector3.Lerp(Rig.IdleHips, Vector3.Lerp(walkHips, runHips, run), moving);
        // Only the gait's vertical hip motion is kept; horizontal hip travel stays at idle.
        hipPos.x = Rig.IdleHips.x;
        hipPos.z = Rig.IdleHips.z;
        // Crouch is in metres, but the hips live under Root's S scale, so it is divided by S.
        hipPos.y -= Crouch / Mathf.Max(0.01f, S);

        for (int i = 0; i < local.Length; i++) Bones[i].localRotation = local[i];
        Bones[hips].localPosition = hipPos;
        Root.SetPositionAndRotation(Position, Quaternion.Euler(0f, Heading, 0f));
        Root.localScale = Vector3.one * S;

        Vector3 right = Right;
        Vector3 up = Vector3.up;
        Rotate(spine, right, Lean * 0.45f);
        Rotate(spine1, right, Lean * 0.35f);
        Rotate(spine2, right, Lean * 0.2f);
        Rotate(spine, up, Twist * 0.4f);
        Rotate(spine2, up, Twist * 0.6f);
        Rotate(neck, right, HeadPitch * 0.4f);
        Rotate(head, right, HeadPitch * 0.6f);
        if (Sway != 0f) Rotate(spine1, right, Mathf.Sin(Time.time * 1.7f) * Sway);
        // 6° base, plus up to 26° as Speed reaches Run, plus a 3° flutter, plus CapeLift, plus 20°
        // in the air.
        if (cape >= 0)
            Rotate(cape, right, 6f + 26f * Mathf.Clamp01(Speed / Mathf.Max(1f, Profile.Run))
                + 3f * Mathf.Sin(Time.time * 1.7f) + CapeLift + (InAir ? 20f : 0f));

        // Poles sit out to the side and below the shoulders, so the elbows bend outward and down.
        if (LeftWeight > 0f)
            TwoBone(lArm, lFore, lHand, LeftTarget, Bones[lArm].position - right * 0.6f * S - Vector3.up * 0.4f * S, LeftWeight);
        if (RightWeight > 0f)
            TwoBone(rArm, rFore, rHand, RightTarget, Bones[rArm].position + right * 0.6f * S - Vector3.up * 0.4f * S, RightWeight);
        if (FootWeight > 0f)
        {
            // The knee pole sits 0.8·S ahead, so the knee bends forward.
            if (FootRight)
                TwoBone(rUp, rLeg, rFoot, FootTarget, Bones[rLeg].position + Forward * 0.8f * S, FootWeight);
            else
                TwoBone(lUp, lLeg, lFoot, FootTarget, Bones[lLeg].position + Forward * 0.8f * S, FootWeight);
        }

        GroundClamp(right);
        // SkinBones still hold the last FollowParts result here, or the rest pose during Build.
        ToeClearance = Mathf.Min(SkinBones[Rig.Bone("LeftToeBase")].position.y,
                                 SkinBones[Rig.Bone("RightToeBase")].position.y) - Position.y;
    }

    // Lifts a foot that would sink below the ground.
    void GroundClamp(Vector3 right)
    {
        if (InAir) return;
        int[] ups = { lUp, rUp };
        int[] legs = { lLeg, rLeg };
        int[] feet = { lFoot, rFoot };
        int[] toes = { Rig.Bone("LeftToeBase"), Rig.Bone("RightToeBase") };
        for (int i = 0; i < 2; i++)
        {
            float sink = Position.y + 0.01f * S - Mathf.Min(Bones[toes[i]].position.y, Bones[feet[i]].position.y - 0.06f * S);
            if (sink > 0f)
                TwoBone(ups[i], legs[i], feet[i], Bones[feet[i]].position + Vector3.up * sink,
                        Bones[legs[i]].position + Forward * 0.8f * S + right * (i == 0 ? -0.2f : 0.2f) * S, 1f);
        }
    }

    internal float PlantedSlide { get { return 0f; } }

    /// <summary>
    /// Pre-multiplies, so the axis is in world space and deg is in degrees.
    /// </summary>
    void Rotate(int bone, Vector3 axis, float deg)
    {
        if (deg != 0f) Bones[bone].rotation = Quaternion.AngleAxis(deg, axis) * Bones[bone].rotation;
    }

    /// <summary>
    /// Analytic two-bone IK by the law of cosines. With both bones 0.3 and reach 0.42, cos(bend) =
    /// 0.1764/0.252 = 0.7, about 45.6°. Reach is clamped to 0.05..0.999 of full length, which keeps
    /// acos defined and the limb slightly bent. When the pole is on the target line the current
    /// elbow direction picks the bend plane. Only rotations change, so bone lengths are kept, and
    /// weight below 1 blends from the starting pose.
    /// </summary>
    void TwoBone(int ia, int ib, int ic, Vector3 target, Vector3 pole, float weight)
    {
        Transform upper = Bones[ia], lower = Bones[ib], end = Bones[ic];
        Quaternion upperWas = upper.rotation, lowerWas = lower.rotation;
        Vector3 a = upper.position, b = lower.position, c = end.position;
        float lenA = (b - a).magnitude;
        float lenB = (c - b).magnitude;
        Vector3 toTarget = target - a;
        float reach = Mathf.Clamp(toTarget.magnitude, 0.05f, (lenA + lenB) * 0.999f);
        Vector3 dir = toTarget.normalized;
        float bend = Mathf.Acos(Mathf.Clamp((lenA * lenA + reach * reach - lenB * lenB) / (2f * lenA * reach), -1f, 1f));
        Vector3 side = Vector3.ProjectOnPlane(pole - a, dir);
        if (side.sqrMagnitude < 1e-06f) side = Vector3.ProjectOnPlane(b - a, dir);
        side.Normalize();
        Vector3 joint = a + (dir * Mathf.Cos(bend) + side * Mathf.Sin(bend)) * lenA;
        upper.rotation = Quaternion.FromToRotation(b - a, joint - a) * upper.rotation;
        // lower.position has moved with the upper rotation, so the end is aimed from there at the
        // clamped reach point.
        lower.rotation = Quaternion.FromToRotation(end.position - lower.position, a + dir * reach - lower.position) * lower.rotation;
        if (weight < 1f)
        {
            upper.rotation = Quaternion.Slerp(upperWas, upper.rotation, weight);
            lower.rotation = Quaternion.Slerp(lowerWas, lower.rotation, weight);
        }
    }

    /// <summary>
    /// Disposes once the native unit is gone. During battle the capture and MakePhysical calls
    /// repeat every tick, but both return early after the first time. Leash runs before Drive so
    /// the targets follow the updated Position.
    /// </summary>
    void FixedUpdate()
    {
        if (!built || disposed) return;
        if (!Self.Unit)
        {
            Dispose();
            return;
        }
        if (GoblinWorld.InBattle)
        {
            if (!captured) CaptureNative();
            MakePhysical();
        }
        if (Physical)
        {
            if (!Limp)
            {
                Leash();
                Drive(Time.fixedDeltaTime);
            }
            CarryNative();
        }
    }

    /// <summary>
    /// Outside battle and before capture, Position and Heading track the unit and Speed is zeroed.
    /// Until the body is physical the capsules are snapped to the pose, and the skin always copies
    /// them afterwards. While limp, Position follows the pelvis horizontally and can only drop.
    /// </summary>
    void LateUpdate()
    {
        if (!built || disposed) return;
        if (!GoblinWorld.InBattle && !captured)
        {
            Position = GroundAt(Self.Position);
            var f = Self.Forward;
            Heading = Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg;
            Speed = 0f;
        }
        if (!Limp) Pose(Time.deltaTime);
        if (!Physical) SnapParts();
        FollowParts();
        if (Limp)
        {
            var pelvis = Pelvis;
            if (pelvis)
                Position = new Vector3(pelvis.position.x, Mathf.Min(Position.y, pelvis.position.y), pelvis.position.z);
        }
        // Re-forces any hidden renderer whose forceRenderingOff was cleared since the last frame.
        foreach (var r in hidden)
            if (r && !r.forceRenderingOff) r.forceRenderingOff = true;
    }

    /// <summary>
    /// Idempotent. It destroys the capsule objects, restores the hidden renderers and destroys the
    /// view root, which holds both skeletons and the skin.
    /// </summary>
    internal void Dispose()
    {
        if (disposed) return;
        disposed = true;
        All.Remove(this);
        foreach (var p in Parts)
            if (p.Body) Destroy(p.Body.gameObject);
        Parts.Clear();
        OwnColliders.Clear();
        foreach (var r in hidden)
            if (r) r.forceRenderingOff = false;
        hidden.Clear();
        if (Root) Destroy(Root.gameObject);
    }

    void OnDestroy()
    {
        Dispose();
    }
}
