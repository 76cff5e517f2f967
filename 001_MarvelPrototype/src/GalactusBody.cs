/*
 * Builds a scaled copy of a skinned rig from loaded rest-pose data, walks it kinematically over
 * ground found by downward raycasts, and poses its bones every frame. Build must run first: it
 * creates the bone hierarchy and measures the walk stride, then records the unit's rigidbodies
 * relative to an anchor and spawns hit capsules. Until Build sets built, the update callbacks do
 * nothing. Each step the caller sets the Desired* fields and layer targets and calls Simulate,
 * which advances Position, Heading, Speed and the walk phase. FixedUpdate moves the capsules and
 * the carried bodies to follow, and LateUpdate calls Pose to blend the walk clip and layer twist,
 * lean, crouch, look-at and IK on top. BeginFall starts a timed collapse that ApplyFall adds to
 * the pose, and Dispose destroys what Build created and shows the hidden renderers again.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MarvelPrototype
{
    /// <summary>
    /// Galactus's giant body: a skinned Mixamo rig scaled up to the configured height, posed from a
    /// sampled walk clip with twist, lean, crouch, look-at and two-bone IK layers. The unit's own
    /// rigidbodies are made kinematic and carried along, its renderers are hidden, and every limb
    /// gets a kinematic hit capsule under the unit's health handler.
    /// </summary>
    [DefaultExecutionOrder(930)]
    public sealed class GalactusBody : MonoBehaviour
    {
        internal UnitRef Self;
        /// <summary>
        /// Most distances in this file are in rig units multiplied by S, so Height = 1.7 * S treats
        /// the rig as 1.7 units tall; for example S = 20 gives a 34 m body.
        /// </summary>
        internal float S;
        internal Transform Root;
        /// <summary>
        /// Indexed like GalactusAssets.BoneNames, Parents, RestPos and RestRot; the named-bone
        /// fields below are indices into this array.
        /// </summary>
        internal Transform[] Bones;
        SkinnedMeshRenderer skin;
        MaterialPropertyBlock block;
        /// <summary>
        /// emission eases toward emissionTarget in LateUpdate and is written to the skin through
        /// the property block.
        /// </summary>
        Color emission = Color.black, emissionTarget = Color.black;

        /// <summary>
        /// Resolved in Build; every index except HeadFront must exist, and HeadFront may be
        /// negative, which Eyes handles.
        /// </summary>
        internal int Hips, Spine, Spine1, Spine2, Neck, Head, HeadFront;
        internal int LUp, LLeg, LFoot, LToe, RUp, RLeg, RFoot, RToe, LArm, LFore, LHand, RArm, RFore, RHand;

        /// <summary>
        /// World ground point under the body; Place puts Root here and Simulate moves it.
        /// </summary>
        internal Vector3 Position;
        /// <summary>
        /// Yaw in degrees about world up, with 0 facing +Z, matching the Atan2(x, z) conversions in
        /// Build and LateUpdate.
        /// </summary>
        internal float Heading;
        internal float Speed;
        internal float DesiredSpeed;
        internal float DesiredHeading;
        internal bool Blocked;
        /// <summary>
        /// Normalized 0..1 position in the walk clip, advanced by distance travelled divided by the
        /// scaled stride.
        /// </summary>
        float phase;
        /// <summary>
        /// Stride length in rig units from MeasureStride; multiply by S for metres.
        /// </summary>
        float stride;
        /// <summary>
        /// Blend from rest pose (0) to the full walk clip (1), driven by Speed in Pose.
        /// </summary>
        float walkWeight;
        /// <summary>
        /// groundKnown stays false until a ground hit is recorded, and Simulate leaves Position.y
        /// alone until then.
        /// </summary>
        float groundY;
        bool groundKnown;

        /// <summary>
        /// Requested by the caller; Pose eases the private copies in rw, lw, fw and the rest toward
        /// these every frame.
        /// </summary>
        internal Vector3 RightTarget;
        internal Vector3 LeftTarget;
        internal Vector3 FootTarget;
        internal Vector3 LookTarget;
        internal float RightWeight;
        internal float LeftWeight;
        internal float FootWeight;
        internal float Twist;
        internal float Lean;
        internal float Crouch;
        internal float HipTwist;
        /// <summary>
        /// Selects the leg the foot layer drives; the crouch and hip-twist leg solve skips that leg
        /// while the foot layer is active.
        /// </summary>
        internal bool FootRight = true;
        float rw, lw, fw, twist, lean, crouch, hipTwist;

        /// <summary>
        /// The unit's rigidbodies with their positions and rotations stored in the anchor's frame,
        /// so CarryNative can rebuild them around the body.
        /// </summary>
        Rigidbody[] native;
        Vector3[] nativePos;
        Quaternion[] nativeRot;
        Rigidbody nativeAnchor;
        /// <summary>
        /// Renderers hidden by CaptureNative, shown again in Dispose.
        /// </summary>
        readonly List<Renderer> hidden = new List<Renderer>();
        readonly List<Part> parts = new List<Part>();
        /// <summary>
        /// Holds the hit capsules so the ground and obstacle rays ignore the body's own shapes.
        /// </summary>
        internal readonly HashSet<Collider> OwnColliders = new HashSet<Collider>();

        /// <summary>
        /// Falling covers the timed collapse and Fallen the state after StepFall ends it; either
        /// one stops Simulate.
        /// </summary>
        internal bool Falling;
        internal bool Fallen;
        float fallStart;
        Vector3 fallAxis;
        Vector3 fallPivot;
        internal Vector3 FallDirection;
        internal const float FallSeconds = 3.4f;

        /// <summary>
        /// built is set only at the end of Build, so the update callbacks skip a half-built body.
        /// </summary>
        bool built;
        bool disposed;

        /// <summary>
        /// One hit capsule spanning bone A to bone B, or to TipLocal in A's local space when B is
        /// negative; Half is half that segment length, measured once at build time.
        /// </summary>
        sealed class Part
        {
            internal Rigidbody Body;
            internal CapsuleCollider Shape;
            internal int A;
            internal int B;
            internal Vector3 TipLocal;
            internal float Radius;
            internal float Half;
            internal string Name;
        }

        internal float Height { get { return 1.7f * S; } }
        internal Vector3 Forward { get { return Quaternion.Euler(0f, Heading, 0f) * Vector3.forward; } }
        internal Vector3 Right { get { return Quaternion.Euler(0f, Heading, 0f) * Vector3.right; } }
        internal Vector3 BonePos(int i) { return Bones[i].position; }
        /// <summary>
        /// Extends 0.06 rig units past the hand bone along the forearm-to-hand direction, so the
        /// point sits near the fingers rather than at the wrist.
        /// </summary>
        internal Vector3 HandPoint(bool left)
        {
            Transform h = Bones[left ? LHand : RHand];
            Transform f = Bones[left ? LFore : RFore];
            return h.position + (h.position - f.position).normalized * 0.06f * S;
        }
        /// <summary>
        /// Midpoint between the foot and toe bones.
        /// </summary>
        internal Vector3 FootPoint(bool left) { return Vector3.Lerp(Bones[left ? LFoot : RFoot].position, Bones[left ? LToe : RToe].position, 0.5f); }
        /// <summary>
        /// With no headfront bone, this falls back to 0.08 rig units ahead of the head along the
        /// heading.
        /// </summary>
        internal Vector3 Eyes { get { return HeadFront >= 0 ? Bones[HeadFront].position : Bones[Head].position + Forward * 0.08f * S; } }
        internal float Reach { get { return 0.4f * S; } }

        /// <summary>
        /// Throws if the assets fail to load or a required bone is missing; after that, objects
        /// already created are not cleaned up here.
        /// </summary>
        internal void Build(UnitRef u)
        {
            if (!GalactusAssets.Ensure()) throw new InvalidOperationException("Galactus assets unavailable");
            Self = u;
            S = GalactusRules.Scale(GalactusConfig.Height);

            // Each bone is parented to Bones[pi], so every parent index must be lower than its
            // child's or the parent slot is still null.
            int n = GalactusAssets.BoneNames.Length;
            Bones = new Transform[n];
            Root = new GameObject("Marvel_Galactus").transform;
            // Scaling Root by S lets the rest positions and rotations be used unchanged in rig
            // units.
            Root.localScale = Vector3.one * S;
            for (int i = 0; i < n; i++)
            {
                Transform tr = new GameObject("Marvel_Galactus_" + GalactusAssets.BoneNames[i].Replace("mixamorig:", "")).transform;
                int pi = GalactusAssets.Parents[i];
                tr.SetParent(pi < 0 ? Root : Bones[pi], false);
                tr.localPosition = GalactusAssets.RestPos[i];
                tr.localRotation = GalactusAssets.RestRot[i];
                Bones[i] = tr;
            }
            // Rig bones are looked up with the prefix; headfront is looked up without it and is
            // not part of the required check.
            Func<string, int> B = (string name) => GalactusAssets.Bone("mixamorig:" + name);
            Hips = B("Hips"); Spine = B("Spine"); Spine1 = B("Spine1"); Spine2 = B("Spine2");
            Neck = B("Neck"); Head = B("Head"); HeadFront = GalactusAssets.Bone("headfront");
            LUp = B("LeftUpLeg"); LLeg = B("LeftLeg"); LFoot = B("LeftFoot"); LToe = B("LeftToeBase");
            RUp = B("RightUpLeg"); RLeg = B("RightLeg"); RFoot = B("RightFoot"); RToe = B("RightToeBase");
            LArm = B("LeftArm"); LFore = B("LeftForeArm"); LHand = B("LeftHand");
            RArm = B("RightArm"); RFore = B("RightForeArm"); RHand = B("RightHand");
            foreach (int bi in new[] { Hips, Spine, Spine1, Spine2, Neck, Head, LUp, LLeg, LFoot, LToe, RUp, RLeg, RFoot, RToe,
                                       LArm, LFore, LHand, RArm, RFore, RHand })
                if (bi < 0) throw new InvalidOperationException("Galactus rig bone missing");

            GameObject skinGo = new GameObject("Marvel_Galactus_Skin");
            skinGo.transform.SetParent(Root, false);
            skin = skinGo.AddComponent<SkinnedMeshRenderer>();
            skin.sharedMesh = GalactusAssets.Mesh;
            skin.bones = Bones;
            skin.rootBone = Bones[Hips];
            skin.sharedMaterial = GalactusAssets.Body;
            skin.updateWhenOffscreen = false;
            // With updateWhenOffscreen off, culling uses these fixed bounds in rig space, which
            // Root's scale enlarges.
            skin.localBounds = new Bounds(Vector3.zero, new Vector3(2.2f, 2.4f, 2.2f));
            skin.quality = SkinQuality.Bone4;
            skin.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            block = new MaterialPropertyBlock();

            // MeasureStride works in Root's local space, so it can run before Root is placed.
            stride = MeasureStride();

            // A unit facing +X gives Atan2(1, 0) = 90 degrees.
            Heading = DesiredHeading = Mathf.Atan2(u.Forward.x, u.Forward.z) * Mathf.Rad2Deg;
            Position = NativeGround();
            Place();

            // CaptureNative must precede BuildParts, which reads nativeAnchor for the layer;
            // Pose(0) keeps every smoothed value unchanged and places the rest pose.
            CaptureNative();
            BuildParts();
            Pose(0f);

            u.Colossal = true;
            u.ColossalMass = 250000f;
            u.ColossalSize = new Vector2(Height, Height * 0.42f);
            u.OverrideScale(Height / 1.65f);
            R.Set(u.Unit, "thickness", 0.13f * S);
            R.Set(u.Data, "takeFallDamage", false);
            built = true;
            Launcher.LogInfo("GALACTUS body unit=" + u.Id + " height=" + Height.ToString("F1") + " m (scale x" + S.ToString("F1")
                + " of the rig, " + (Height / 1.7f).ToString("F0") + " Wobblers), stride=" + (stride * S).ToString("F1")
                + " m, hit capsules=" + parts.Count + ", native bodies carried=" + native.Length + " (kinematic, no collisions)");
        }

        /// <summary>
        /// Plays every clip frame, tracks the left foot's forward offset from the hips in Root
        /// space, and doubles the swing range; a swing from -0.3 to 0.3 gives 1.2 rig units,
        /// clamped to 0.25..1.4.
        /// </summary>
        float MeasureStride()
        {
            GalactusAssets.Clip clip = GalactusAssets.Walk;
            float minZ = float.MaxValue, maxZ = float.MinValue;
            for (int f = 0; f < clip.Rot.Length; f++)
            {
                SampleFk(clip, f);
                float z = Root.InverseTransformPoint(Bones[LFoot].position).z - Root.InverseTransformPoint(Bones[Hips].position).z;
                minZ = Mathf.Min(minZ, z); maxZ = Mathf.Max(maxZ, z);
            }
            // SampleFk overwrote the pose, so the rest pose is restored before anything else reads
            // the bones.
            for (int i = 0; i < Bones.Length; i++) { Bones[i].localPosition = GalactusAssets.RestPos[i]; Bones[i].localRotation = GalactusAssets.RestRot[i]; }
            return Mathf.Clamp(2f * (maxZ - minZ), 0.25f, 1.4f);
        }

        /// <summary>
        /// Sets every bone's local rotation and the hips' local position from frame f; other bones
        /// keep their local positions.
        /// </summary>
        void SampleFk(GalactusAssets.Clip clip, int f)
        {
            Quaternion[] rot = clip.Rot[f];
            for (int i = 0; i < Bones.Length; i++) Bones[i].localRotation = rot[i];
            Bones[Hips].localPosition = clip.Hips[f];
        }

        /// <summary>
        /// Casts 40 m down from 3 m above the unit's main body; a miss returns a point 1 m below
        /// the unit without changing groundKnown.
        /// </summary>
        Vector3 NativeGround()
        {
            Vector3 p = Self.Main != null ? Self.Main.position : Self.Unit.transform.position;
            RaycastHit hit;
            if (Ground(p + Vector3.up * 3f, 40f, out hit))
            {
                groundY = hit.point.y;
                groundKnown = true;
                return hit.point;
            }
            return new Vector3(p.x, p.y - 1f, p.z);
        }

        /// <summary>
        /// Returns the first hit in SortedRay's order that is not a body capsule, a moving
        /// rigidbody, part of a unit, or too steep.
        /// </summary>
        internal bool Ground(Vector3 from, float distance, out RaycastHit hit)
        {
            RaycastHit[] all;
            int count = World.SortedRay(from, Vector3.down, distance, out all);
            for (int i = 0; i < count; i++)
            {
                Collider c = all[i].collider;
                if (c == null || OwnColliders.Contains(c)) continue;
                if (c.attachedRigidbody != null && !c.attachedRigidbody.isKinematic) continue;
                if (c.GetComponentInParent(World.UnitType) != null) continue;
                // normal.y below 0.3 means a surface steeper than about 72.5 degrees, which is
                // rejected as a wall.
                if (all[i].normal.y < 0.3f) continue;
                hit = all[i];
                return true;
            }
            hit = default(RaycastHit);
            return false;
        }

        /// <summary>
        /// Stores each body's offset and rotation in the anchor's frame, then makes the body
        /// kinematic, gravity-free and non-colliding so only CarryNative moves it.
        /// </summary>
        void CaptureNative()
        {
            native = Self.Bodies;
            nativePos = new Vector3[native.Length];
            nativeRot = new Quaternion[native.Length];
            nativeAnchor = Self.NativeMain != null ? Self.NativeMain : Self.Main;
            Quaternion inv = Quaternion.Inverse(nativeAnchor != null ? nativeAnchor.rotation : Self.Unit.transform.rotation);
            Vector3 anchorPos = nativeAnchor != null ? nativeAnchor.position : Self.Unit.transform.position;
            for (int i = 0; i < native.Length; i++)
            {
                Rigidbody b = native[i];
                if (b == null) continue;
                // Rotating by the inverse anchor rotation makes the offset relative to the
                // anchor's facing, so CarryNative can re-rotate it by the body's heading.
                nativePos[i] = inv * (b.position - anchorPos);
                nativeRot[i] = inv * b.rotation;
                b.isKinematic = true;
                b.useGravity = false;
                b.detectCollisions = false;
                b.interpolation = RigidbodyInterpolation.None;
            }

            // Hide the unit's own renderers; objects created here (named "Marvel_") stay visible.
            Renderer[] all = Self.Unit.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < all.Length; i++)
            {
                Renderer r = all[i];
                if (r == null || r.name.StartsWith("Marvel_", StringComparison.Ordinal)) continue;
                hidden.Add(r);
                // LateUpdate sets this again every 30 frames in case something turns the renderer
                // back on.
                r.forceRenderingOff = true;
            }
        }

        /// <summary>
        /// Capsules go under the health handler's transform when one exists, or under the unit
        /// transform, on the anchor's layer.
        /// </summary>
        void BuildParts()
        {
            Component host = MarvelHooks.Handler(Self) as Component;
            Transform parent = host != null ? host.transform : Self.Unit.transform;
            int layer = nativeAnchor != null ? nativeAnchor.gameObject.layer : Self.Unit.gameObject.layer;
            if (parent.GetComponentInParent<Rigidbody>() != null)
                Launcher.WarnOnce("galactus_host", "Galactus: HealthHandler host '" + parent.name
                    + "' is under a rigidbody; hit capsules may lag one step.");

            // Each capsule spans a joint segment (or a bone and a local tip offset).
            Action<string, int, int, Vector3, float> part = (name, a, b, tip, r) =>
            {
                GameObject go = new GameObject("Marvel_Galactus_Hit_" + name) { layer = layer };
                go.transform.SetParent(parent, false);
                Rigidbody body = go.AddComponent<Rigidbody>();
                body.isKinematic = true;
                body.useGravity = false;
                body.mass = 2500f;
                body.interpolation = RigidbodyInterpolation.None;
                body.collisionDetectionMode = CollisionDetectionMode.Discrete;
                CapsuleCollider col = go.AddComponent<CapsuleCollider>();
                // Direction 2 is the local Z axis, which Drive aligns with the bone segment
                // through LookRotation.
                col.direction = 2;
                col.radius = r * S;
                Part p = new Part { Body = body, Shape = col, A = a, B = b, TipLocal = tip, Radius = r * S, Name = name };
                Vector3 pa = Bones[a].position;
                Vector3 pb2 = b >= 0 ? Bones[b].position : Bones[a].TransformPoint(tip);
                p.Half = (pb2 - pa).magnitude * 0.5f;
                // Height is the segment length plus both end caps; a 4 m segment with radius 2.4 m
                // gives 8.8 m, so the caps reach past each joint. Drive never resizes it.
                col.height = p.Half * 2f + col.radius * 2f;
                parts.Add(p);
                OwnColliders.Add(col);
                // The first placement teleports, so the capsule does not sweep from the origin.
                Drive(p, true);
            };

            // The hips capsule spans between the two upper-leg joints rather than along a bone.
            part("Hips", LUp, RUp, Vector3.zero, 0.15f);
            part("Torso", Spine, Neck, Vector3.zero, 0.21f);
            // The tip is in the head bone's local space, so TransformPoint applies Root's scale
            // and it becomes 0.16 * S metres.
            part("Head", Head, -1, new Vector3(0f, 0.16f, 0f), 0.12f);
            part("ThighL", LUp, LLeg, Vector3.zero, 0.12f);
            part("ThighR", RUp, RLeg, Vector3.zero, 0.12f);
            part("ShinL", LLeg, LFoot, Vector3.zero, 0.10f);
            part("ShinR", RLeg, RFoot, Vector3.zero, 0.10f);
            part("FootL", LFoot, LToe, Vector3.zero, 0.085f);
            part("FootR", RFoot, RToe, Vector3.zero, 0.085f);
            part("UpperArmL", LArm, LFore, Vector3.zero, 0.095f);
            part("UpperArmR", RArm, RFore, Vector3.zero, 0.095f);
            part("ForeArmL", LFore, LHand, Vector3.zero, 0.09f);
            part("ForeArmR", RFore, RHand, Vector3.zero, 0.09f);
            part("HandL", LHand, -1, new Vector3(0f, 0.10f, 0f), 0.11f);
            part("HandR", RHand, -1, new Vector3(0f, 0.10f, 0f), 0.11f);
        }

        /// <summary>
        /// Fits the capsule between the two bone points, with center at the midpoint and Z along
        /// the segment; a zero-length segment gets the identity rotation.
        /// </summary>
        void Drive(Part p, bool teleport)
        {
            if (p.Body == null) return;
            Vector3 pa = Bones[p.A].position;
            Vector3 pb = p.B >= 0 ? Bones[p.B].position : Bones[p.A].TransformPoint(p.TipLocal);
            Vector3 axis = pb - pa;
            Quaternion rot = axis.sqrMagnitude > 1e-6f ? Quaternion.LookRotation(axis.normalized, Vector3.up) : Quaternion.identity;
            Vector3 center = (pa + pb) * 0.5f;
            // In battle MovePosition and MoveRotation move the kinematic body within the physics
            // step; otherwise the transform and body are set directly.
            if (teleport || !World.InBattle)
            {
                p.Body.transform.SetPositionAndRotation(center, rot);
                p.Body.position = center;
                p.Body.rotation = rot;
            }
            else
            {
                p.Body.MovePosition(center);
                p.Body.MoveRotation(rot);
            }
        }

        internal bool IsOwn(Collider c) { return c != null && OwnColliders.Contains(c); }

        internal void SetEmission(Color c) { emissionTarget = c; }

        void Place()
        {
            Root.position = Position;
            Root.rotation = Quaternion.Euler(0f, Heading, 0f);
        }

        // ------------------------------ motion ------------------------------

        /// <summary>
        /// One engine step: turn toward the desired heading, accelerate toward the desired speed, and
        /// only move when there is ground ahead within the step band and no static obstacle in front.
        /// </summary>
        internal void Simulate(float dt, float speedScale)
        {
            // Heading, Speed and Position freeze during and after the fall.
            if (!built || Falling || Fallen) return;

            Heading = Mathf.MoveTowardsAngle(Heading, DesiredHeading, GalactusConfig.TurnRate * speedScale * dt);
            // Top speed grows linearly with S and equals WalkSpeed when S is 35.3.
            float top = GalactusConfig.WalkSpeed * (S / 35.3f) * speedScale;
            float target = Mathf.Clamp(DesiredSpeed, 0f, top);
            // It speeds up at 0.45 * top per second and slows at 0.9 * top; with top = 2 m/s it
            // reaches full speed in about 2.2 s and stops in about 1.1 s.
            Speed = Mathf.MoveTowards(Speed, target, (target > Speed ? top * 0.45f : top * 0.9f) * dt);
            RaycastHit h;

            if (Speed > 0.01f)
            {
                Vector3 fwd = Forward;

                Blocked = false;
                RaycastHit floor;
                // Probes 0.6 strides ahead from 0.6 * S up, casting 1.6 * S down; it blocks when
                // no ground is found or the ground lies more than 0.18 * S below or 0.22 * S above
                // the body.
                if (!Ground(Position + fwd * stride * S * 0.6f + Vector3.up * 0.6f * S, 1.6f * S, out floor)
                    || floor.point.y < Position.y - 0.18f * S || floor.point.y > Position.y + 0.22f * S)
                {
                    Blocked = true;
                }
                else
                {
                    RaycastHit[] hits;
                    // Obstacle ray at knee height, 0.28 * S long; unlike Ground, any collider with
                    // a rigidbody is skipped here, kinematic or not.
                    int hitCount = World.SortedRay(Position + Vector3.up * 0.22f * S, fwd, 0.28f * S, out hits);
                    for (int i = 0; i < hitCount; i++)
                    {
                        Collider c = hits[i].collider;
                        if (c == null || OwnColliders.Contains(c)) continue;
                        if (c.attachedRigidbody != null) continue;
                        if (c.GetComponentInParent(World.UnitType) != null) continue;
                        Blocked = true;
                        break;
                    }
                }
                // Blocking zeroes Speed, so the next step accelerates from zero again.
                if (Blocked) Speed = 0f;
                else Position += fwd * Speed * dt;
            }

            // Track the ground under the body; a miss keeps the last known level.
            if (Ground(Position + Vector3.up * 0.5f * S, 1.4f * S, out h))
            {
                groundY = h.point.y;
                groundKnown = true;
            }
            if (groundKnown)
            {
                // Moves at max(0.5, gap) * 4 per second, so a 10 m gap closes at 40 m/s and small
                // gaps at 2 m/s or more.
                Position.y = Mathf.MoveTowards(Position.y, groundY,
                    Mathf.Max(0.5f, Mathf.Abs(groundY - Position.y)) * 4f * dt);
            }

            // One clip cycle per scaled stride; with stride 1.0, S = 20 and Speed 5 m/s, phase
            // advances 0.25 per second.
            phase = Mathf.Repeat(phase + Speed * dt / Mathf.Max(0.01f, stride * S), 1f);
        }

        /// <summary>
        /// Outside battle only Position is refreshed; in battle the capsules and carried bodies
        /// follow the pose from the previous LateUpdate.
        /// </summary>
        void FixedUpdate()
        {
            if (!built || disposed || Self == null || Self.Unit == null) return;
            if (!World.InBattle)
            {
                Position = NativeGround();
                return;
            }
            for (int i = 0; i < parts.Count; i++) Drive(parts[i], false);
            CarryNative();
        }

        void CarryNative()
        {
            if (nativeAnchor == null) return;
            Quaternion face = Quaternion.Euler(0f, Heading, 0f);
            // The anchor lift of 1.1 is in metres, not scaled by S; while falling the anchor also
            // shifts 0.35 * S along the fall direction.
            Vector3 anchor = Position + Vector3.up * 1.1f;
            if (Fallen || Falling) anchor = Position + FallDirection * 0.35f * S + Vector3.up * 1.1f;

            for (int i = 0; i < native.Length; i++)
            {
                Rigidbody b = native[i];
                if (b == null) continue;
                // Re-forced each step in case something has made the body dynamic again.
                if (!b.isKinematic) b.isKinematic = true;
                b.MovePosition(anchor + face * nativePos[i]);
                b.MoveRotation(face * nativeRot[i]);
            }
            R.Set(Self.Data, "groundPosition", Position);
        }

        // ------------------------------ pose ------------------------------

        void LateUpdate()
        {
            if (!built || disposed || Self == null || Self.Unit == null) return;
            // Outside battle and not falling, the body follows the unit's ground point and facing
            // and stands still.
            if (!World.InBattle && !Falling && !Fallen)
            {
                // Outside battle: stand on the ground at the unit and face its direction.
                Position = NativeGround();
                // A short forward vector is ignored so a degenerate direction does not reset the
                // heading.
                if (Self.Forward.sqrMagnitude > 0.1f) DesiredHeading = Heading = Mathf.Atan2(Self.Forward.x, Self.Forward.z) * Mathf.Rad2Deg;
                Speed = 0f;
            }
            Pose(Time.deltaTime);
            // FixedUpdate does not drive the capsules outside battle, so they are teleported here
            // after posing.
            if (!World.InBattle)
                for (int i = 0; i < parts.Count; i++) Drive(parts[i], true);

            // The blend factor is 3 * dt, about 5% of the remaining gap per frame at 60 fps.
            emission = Color.Lerp(emission, emissionTarget, Time.deltaTime * 3f);
            skin.GetPropertyBlock(block);
            block.SetColor("_EmissionColor", emission);
            skin.SetPropertyBlock(block);

            if (Time.frameCount % 30 == 0) foreach (Renderer r in hidden) if (r != null && !r.forceRenderingOff) r.forceRenderingOff = true;
        }

        void Pose(float dt)
        {
            Place();
            // Layer weights and posture ease toward their requested values.
            float losah = Mathf.Clamp01(dt * 4f);
            rw = Mathf.Lerp(rw, RightWeight, losah * 1.6f);
            lw = Mathf.Lerp(lw, LeftWeight, losah * 1.6f);
            fw = Mathf.Lerp(fw, FootWeight, losah * 1.8f);
            twist = Mathf.Lerp(twist, Twist, losah * 1.4f);
            lean = Mathf.Lerp(lean, Lean, losah);
            crouch = Mathf.Lerp(crouch, Crouch, losah);
            hipTwist = Mathf.Lerp(hipTwist, HipTwist, losah * 1.4f);

            float top = GalactusConfig.WalkSpeed * (S / 35.3f);
            // The walk blend is full at 35% of top speed and changes by at most 1.5 per second, so
            // a full fade takes at least 0.67 s.
            walkWeight = Mathf.MoveTowards(walkWeight, Mathf.Clamp01(Speed / Mathf.Max(0.01f, top * 0.35f)), dt * 1.5f);

            GalactusAssets.Clip clip = GalactusAssets.Walk;
            // With 30 frames and phase 0.51, cf = 15.3, so frames 15 and 16 are blended with t =
            // 0.3; the modulo wraps the last frame back to frame 0.
            float cf = phase * clip.Rot.Length;
            int a = Mathf.FloorToInt(cf) % clip.Rot.Length;
            int b = (a + 1) % clip.Rot.Length;
            float t = cf - Mathf.Floor(cf);
            // Idle bob of 0.012 rig units with a period of about 7 s.
            float breath = Mathf.Sin(Time.time * 0.9f) * 0.012f;

            for (int i = 0; i < Bones.Length; i++)
            {
                Quaternion walk = Quaternion.Slerp(clip.Rot[a][i], clip.Rot[b][i], t);
                Bones[i].localRotation = Quaternion.Slerp(GalactusAssets.RestRot[i], walk, walkWeight);
            }
            Vector3 walkHips = Vector3.Lerp(clip.Hips[a], clip.Hips[b], t);
            Vector3 restHips = GalactusAssets.RestPos[Hips];
            // Only the clip's vertical hip bob is used; horizontal travel comes from Position, not
            // the clip.
            Bones[Hips].localPosition = Vector3.Lerp(restHips, new Vector3(restHips.x, walkHips.y, restHips.z), walkWeight) + Vector3.up * breath;

            // Foot positions are read before the crouch sink and the twists move the legs.
            Vector3 footL = Bones[LFoot].position, footR = Bones[RFoot].position;
            // Full crouch lowers the hips 0.55 rig units.
            if (crouch > 0.001f) Bones[Hips].localPosition += Vector3.up * (-crouch * 0.55f);

            // At rest the arms are turned 12 degrees about the facing axis; this fades out as the walk blends in.
            float loah = 1f - walkWeight;
            Bones[LArm].rotation = Quaternion.AngleAxis(12f * loah, Forward) * Bones[LArm].rotation;
            Bones[RArm].rotation = Quaternion.AngleAxis(-12f * loah, Forward) * Bones[RArm].rotation;

            // Twist + lean + hip twist.
            Vector3 up = Vector3.up;
            Vector3 side = Right;
            // Hip twist turns the hips about world up, and each of the three spine bones adds a
            // third of the remaining twist; twist 30 and hipTwist 12 give 12 + 3 * 6 = 30 at the
            // chest.
            Bones[Hips].rotation = Quaternion.AngleAxis(hipTwist, up) * Bones[Hips].rotation;
            // Lean is clamped to -20..88 degrees and split over three bones; a lean of 60 tilts
            // each by 20.
            float lo = Mathf.Clamp(lean, -20f, 88f) / 3f;
            Bones[Spine].rotation = Quaternion.AngleAxis((twist - hipTwist) / 3f, up) * Quaternion.AngleAxis(lo, side) * Bones[Spine].rotation;
            Bones[Spine1].rotation = Quaternion.AngleAxis((twist - hipTwist) / 3f, up) * Quaternion.AngleAxis(lo, side) * Bones[Spine1].rotation;
            Bones[Spine2].rotation = Quaternion.AngleAxis((twist - hipTwist) / 3f, up) * Quaternion.AngleAxis(lo, side) * Bones[Spine2].rotation;

            // When crouching or hip-twisted, the legs are solved back onto their original foot positions.
            if (crouch > 0.01f || Mathf.Abs(hipTwist) > 1f)
            {
                // The pole lies ahead of and beside the knee, so the knees bend forward and
                // outward.
                if (fw < 0.01f || FootRight) TwoBone(LUp, LLeg, LFoot, footL,
                    Bones[LLeg].position + (Forward * 0.8f - side * 0.2f) * S);
                if (fw < 0.01f || !FootRight) TwoBone(RUp, RLeg, RFoot, footR,
                    Bones[RLeg].position + (Forward * 0.8f + side * 0.2f) * S);
            }

            // Head: look-at after the twist, clamped.
            if (LookTarget != Vector3.zero)
            {
                // A zero LookTarget turns the look-at off.
                Vector3 toL = LookTarget - Bones[Head].position;
                Vector3 flat = Vector3.ProjectOnPlane(toL, up);
                if (flat.sqrMagnitude < 0.01f) flat = Forward;
                // Yaw is measured from the twisted chest direction, so it adds to the twist; it is
                // clamped to 45 degrees and 80% of it is applied.
                float yaw = Mathf.Clamp(Vector3.SignedAngle(Quaternion.AngleAxis(twist, up) * Forward, flat, up), -45f, 45f);
                // A positive pitch looks toward a target below; it allows 40 degrees down and 10
                // up, and 60% of it is applied.
                float pitch = Mathf.Clamp(-Mathf.Atan2(toL.y, flat.magnitude) * Mathf.Rad2Deg, -10f, 40f);
                Bones[Head].rotation = Quaternion.AngleAxis(yaw * 0.8f, up) * Quaternion.AngleAxis(pitch * 0.6f, side) * Bones[Head].rotation;
            }

            // Hand/foot layers: two-bone IK toward their targets on top of the FK pose.
            if (rw > 0.01f)
            {
                // A partial weight moves the target only partway from the current hand position
                // toward RightTarget.
                Vector3 target = Vector3.Lerp(Bones[RHand].position, RightTarget, rw);
                // The pole lies behind, below and outside the forearm, so the elbow bends back and
                // down.
                TwoBone(RArm, RFore, RHand, target, Bones[RFore].position + (-Forward * 0.4f - up * 0.6f + side * 0.5f).normalized * S * 0.3f);
            }
            if (lw > 0.01f)
            {
                Vector3 target = Vector3.Lerp(Bones[LHand].position, LeftTarget, lw);
                TwoBone(LArm, LFore, LHand, target, Bones[LFore].position + (-Forward * 0.4f - up * 0.6f - side * 0.5f).normalized * S * 0.3f);
            }
            if (fw > 0.01f)
            {
                int u = FootRight ? RUp : LUp, lo2 = FootRight ? RLeg : LLeg, fo = FootRight ? RFoot : LFoot;
                TwoBone(u, lo2, fo, Vector3.Lerp(Bones[fo].position, FootTarget, fw), Bones[lo2].position + Forward * 0.4f * S);
            }

            // Runs last so the fall tips the finished pose as one rigid piece.
            if (Falling || Fallen) ApplyFall();
        }

        /// <summary>Analytic two-bone IK; rotations are composed on top of the current pose.</summary>
        void TwoBone(int ia, int ib, int ic, Vector3 target, Vector3 pole)
        {
            Transform ta = Bones[ia], tb = Bones[ib], tc = Bones[ic];
            Vector3 a = ta.position, b = tb.position, c = tc.position;
            float l1 = (b - a).magnitude, l2 = (c - b).magnitude;
            if (l1 < 0.0001f || l2 < 0.0001f) return;
            // Clamping to 8%..99.5% of full reach keeps the chain from locking straight or folding
            // flat.
            float range = Mathf.Clamp((target - a).magnitude, (l1 + l2) * 0.08f, (l1 + l2) * 0.995f);
            Vector3 d1 = (c - a).normalized;
            Vector3 d2 = (b - a).normalized;
            Vector3 b2 = (a - b).normalized;
            Vector3 b3 = (c - b).normalized;
            Vector3 want = (target - a).normalized;
            // A target at the root gives a zero direction, and the pose is left alone.
            if (want.sqrMagnitude < 0.5f) return;

            float angA = Mathf.Acos(Mathf.Clamp(Vector3.Dot(d1, d2), -1f, 1f));
            float angB = Mathf.Acos(Mathf.Clamp(Vector3.Dot(b2, b3), -1f, 1f));
            float want0 = Mathf.Acos(Mathf.Clamp(Vector3.Dot(d1, want), -1f, 1f));
            float des = Mathf.Acos(Mathf.Clamp((l2 * l2 - l1 * l1 - range * range) / (-2f * l1 * range), -1f, 1f));
            float desB = Mathf.Acos(Mathf.Clamp((range * range - l1 * l1 - l2 * l2) / (-2f * l1 * l2), -1f, 1f));
            Vector3 axis = Vector3.Cross(d1, (pole - a).normalized);
            // When the pole lies on the chain line, the current bend plane is used instead.
            if (axis.sqrMagnitude < 1e-6f) axis = Vector3.Cross(d1, d2);
            if (axis.sqrMagnitude < 1e-6f) return;
            axis.Normalize();
            Vector3 axis2 = Vector3.Cross(d1, want);

            ta.rotation = Quaternion.AngleAxis((des - angA) * Mathf.Rad2Deg, axis) * ta.rotation;
            tb.rotation = Quaternion.AngleAxis((desB - angB) * Mathf.Rad2Deg, axis) * tb.rotation;
            if (axis2.sqrMagnitude > 1e-8f) ta.rotation = Quaternion.AngleAxis(want0 * Mathf.Rad2Deg, axis2.normalized) * ta.rotation;
        }

        // ------------------------------ the fall ------------------------------

        /// <summary>Called by the host on defeat: a rigid pivot collapse toward the given direction.</summary>
        internal void BeginFall(Vector3 direction)
        {
            if (Falling || Fallen) return;
            Falling = true;
            fallStart = Time.time;
            // A direction that is near zero after UnitRef.Flat falls forward.
            direction = UnitRef.Flat(direction);
            if (direction.sqrMagnitude < 0.01f) direction = Forward;
            FallDirection = direction.normalized;
            // Rotating by a positive angle about up × direction tips the body toward
            // FallDirection.
            fallAxis = Vector3.Cross(Vector3.up, FallDirection).normalized;
            fallPivot = Position + FallDirection * 0.08f * S;
            Speed = DesiredSpeed = 0f;
            // Clearing the layer weights lets the IK layers ease out during the fall.
            RightWeight = LeftWeight = FootWeight = 0f;
        }

        internal float FallProgress { get { return Falling ? Mathf.Clamp01((Time.time - fallStart) / FallSeconds) : Fallen ? 1f : 0f; } }

        /// <summary>
        /// Returns true only on the call that ends the fall; the caller has to poll it while
        /// Falling.
        /// </summary>
        internal bool StepFall()
        {
            if (!Falling) return false;
            if (Time.time - fallStart < FallSeconds) return false;
            Falling = false;
            Fallen = true;
            // Once down, the hit capsules stop taking hits.
            foreach (Part p in parts) if (p.Shape != null) p.Shape.enabled = false;
            return true;
        }

        /// <summary>
        /// The dip reaches full at 30% progress; the tilt stays 0 until 22%, then follows a power
        /// curve to 86 degrees. At p = 0.61 that is 0.5^2.2 ≈ 0.218, about 18.7 degrees.
        /// </summary>
        void ApplyFall()
        {
            float p = FallProgress;
            // Crouch into it over the first part, then rotate rigidly about the pivot.
            float dip = Mathf.Clamp01(p / 0.3f);
            // The crouch sink ran earlier in Pose, so this value takes effect on the next frame.
            crouch = Mathf.Max(crouch, dip * 0.55f);
            float eased = p < 0.22f ? 0f : Mathf.Pow((p - 0.22f) / 0.78f, 2.2f);
            Quaternion rot = Quaternion.AngleAxis(Mathf.Min(86f, eased * 86f), fallAxis);
            // Place reset Root at the start of Pose, so each frame the whole rotation is applied
            // again from upright, about a pivot fixed when the fall began.
            Root.position = fallPivot + rot * (Root.position - fallPivot) - Vector3.up * dip * 0.06f * S;
            Root.rotation = rot * Root.rotation;
        }

        // ------------------------------ cleanup ------------------------------

        internal void Dispose()
        {
            if (disposed) return;
            disposed = true;
            foreach (Part p in parts) if (p.Body != null) UnityEngine.Object.Destroy(p.Body.gameObject);
            parts.Clear();
            OwnColliders.Clear();
            if (Root != null) UnityEngine.Object.Destroy(Root.gameObject);
            foreach (Renderer r in hidden) if (r != null) r.forceRenderingOff = false;
            hidden.Clear();
        }

        void OnDestroy() { Dispose(); }
    }
}
