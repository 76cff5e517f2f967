// Stand-in for Unity's physics, without a solver: a free Rigidbody integrates gravity and velocity and stops on the
// ground plane y = 0, a Rigidbody held by a Joint keeps its offset from the connected body, give or take a reach that
// forces on it open and a spring closes (so limbs swing and reach without a solver), colliders have world bounds,
// the queries answer from those bounds, and each fixed step sends OnCollision*/OnTrigger* to overlapping colliders.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    [Flags] public enum RigidbodyConstraints
    {
        None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32,
        FreezeRotationZ = 64, FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126
    }
    public enum ConfigurableJointMotion { Locked, Limited, Free }
    public enum RotationDriveMode { XYAndZ, Slerp }
    public enum JointProjectionMode { None, PositionAndRotation }
    public enum PhysicMaterialCombine { Average, Multiply, Minimum, Maximum }

    public class Rigidbody : Component
    {
        internal Vector3 linear, angular, reach, reachVelocity;
        internal bool pushed;
        internal int movedInStep = -1;   // the physics step in which a velocity change on this free root moved its assembly,
        internal Vector3 movedBy;        // and that change
        internal float reachLimit = -1f;
        internal int landedInStep = -1;  // the physics step in which the ground stopped this body's fall,
        internal Vector3 landedAt;       // and its velocity as it struck
        // A body the ground stopped this step strikes with the velocity it came down at.
        internal Vector3 StrikeVelocity { get { return landedInStep == Physics.Steps ? landedAt : linear; } }
        float massValue = 1f;
        public Rigidbody() { Physics.Bodies.Add(this); }
        internal override void OnRemoved() { Physics.Bodies.Remove(this); }

        public Vector3 velocity { get { return linear; } set { linear = value; } }
        public Vector3 angularVelocity { get { return angular; } set { angular = value; } }
        public float mass { get { return massValue; } set { massValue = Mathf.Max(value, 1e-7f); } }
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public bool detectCollisions { get; set; } = true;
        public float maxAngularVelocity { get; set; } = 7f;
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public RigidbodyConstraints constraints { get; set; }
        /// <summary>
        /// This defaults to the body's own origin and stays there until set, while Unity works the
        /// centre of mass out from the attached colliders unless it has been set.
        /// </summary>
        public Vector3 centerOfMass { get; set; }
        public Vector3 worldCenterOfMass { get { return transform.TransformPoint(centerOfMass); } }
        public Vector3 position { get { return transform.position; } set { transform.position = value; } }
        public Quaternion rotation { get { return transform.rotation; } set { transform.rotation = value; } }

        /// <summary>
        /// This sets the transform at once, while Unity applies the move in the next physics step.
        /// </summary>
        public void MovePosition(Vector3 p) { transform.position = p; }
        public void MoveRotation(Quaternion r) { transform.rotation = r; }
        /// <summary>
        /// The body is left as it is here, since no body in this stub ever sleeps, while Unity's
        /// WakeUp wakes a sleeping body.
        /// </summary>
        public void WakeUp() { }
        public Vector3 GetPointVelocity(Vector3 worldPoint) { return linear + Vector3.Cross(angular, worldPoint - worldCenterOfMass); }

        // A force on a body that a joint holds moves the whole jointed assembly through its free root, in proportion of
        // the body's mass to the assembly's.
        public void AddForce(Vector3 force) { AddForce(force, ForceMode.Force); }
        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (isKinematic) return;
            Vector3 dv = mode == ForceMode.Force ? force * (Time.fixedDeltaTime / mass)
                : mode == ForceMode.Acceleration ? force * Time.fixedDeltaTime
                : mode == ForceMode.Impulse ? force / mass : force;
            Rigidbody root = Physics.Root(this);
            // A force or impulse on the free root moves its assembly as one too, so equal and opposite forces inside it cancel.
            bool massFree = mode == ForceMode.VelocityChange || mode == ForceMode.Acceleration;
            if (root == this) { linear += massFree ? dv : dv * (mass / Physics.AssemblyMass(this)); if (massFree) { movedInStep = Physics.Steps; movedBy = dv; } }
            else if (root != null && !root.isKinematic)
            {
                // The same velocity change given to the root and its limbs in one step moves the assembly once.
                if (!massFree || root.movedInStep != Physics.Steps || root.movedBy != dv) root.linear += dv * (mass / Physics.AssemblyMass(root));
                reachVelocity += dv; pushed = true;
            }
        }
        public void AddTorque(Vector3 torque) { AddTorque(torque, ForceMode.Force); }
        public void AddTorque(Vector3 torque, ForceMode mode)
        {
            if (isKinematic) return;
            // The torque is divided by the mass alone, while Unity divides it by the body's
            // inertia tensor, so a long or heavy body turns here as fast as a small one of the
            // same mass.
            angular += mode == ForceMode.Force ? torque * (Time.fixedDeltaTime / mass)
                : mode == ForceMode.Acceleration ? torque * Time.fixedDeltaTime
                : mode == ForceMode.Impulse ? torque / mass : torque;
        }
        public void AddForceAtPosition(Vector3 force, Vector3 position) { AddForceAtPosition(force, position, ForceMode.Force); }
        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode)
        {
            AddForce(force, mode);
            AddTorque(Vector3.Cross(position - worldCenterOfMass, force), mode);
        }
    }

    public class PhysicMaterial : Object
    {
        public PhysicMaterial() { }
        public PhysicMaterial(string name) { this.name = name; }
        public float dynamicFriction { get; set; } = 0.6f;
        public float staticFriction { get; set; } = 0.6f;
        public float bounciness { get; set; }
        public PhysicMaterialCombine frictionCombine { get; set; }
        public PhysicMaterialCombine bounceCombine { get; set; }
    }

    public class Collider : Component
    {
        public Collider() { Physics.Colliders.Add(this); }
        internal override void OnRemoved() { Physics.Colliders.Remove(this); }

        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public PhysicMaterial sharedMaterial { get; set; }
        public PhysicMaterial material { get { return sharedMaterial; } set { sharedMaterial = value; } }
        public Rigidbody attachedRigidbody { get { return go.GetComponentInParent<Rigidbody>(true); } }
        public Bounds bounds { get { return WorldBounds(); } }

        internal virtual Bounds WorldBounds() { return new Bounds(transform.position, Vector3.zero); }
        internal bool Live { get { return enabled && !destroyed && go.activeInHierarchy; } }

        /// <summary>
        /// A collider without its own override, such as a MeshCollider, answers from its world
        /// bounding box, while Unity answers from the collider's actual shape.
        /// </summary>
        public virtual Vector3 ClosestPoint(Vector3 position) { return WorldBounds().ClosestPoint(position); }

        internal static Bounds Box(Transform t, Vector3 center, Vector3 size)
        {
            Matrix4x4 m = t.localToWorldMatrix;
            Vector3 c = m.MultiplyPoint3x4(center), h = size * 0.5f;
            Vector3 e = new Vector3(
                Mathf.Abs(m.m00 * h.x) + Mathf.Abs(m.m01 * h.y) + Mathf.Abs(m.m02 * h.z),
                Mathf.Abs(m.m10 * h.x) + Mathf.Abs(m.m11 * h.y) + Mathf.Abs(m.m12 * h.z),
                Mathf.Abs(m.m20 * h.x) + Mathf.Abs(m.m21 * h.y) + Mathf.Abs(m.m22 * h.z));
            return new Bounds(c, e * 2f);
        }
        internal static float MaxScale(Transform t) { Vector3 s = t.lossyScale; return Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z)); }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds WorldBounds() { return Box(transform, center, size); }
        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 p = transform.InverseTransformPoint(position) - center, h = size * 0.5f;
            p = new Vector3(Mathf.Clamp(p.x, -h.x, h.x), Mathf.Clamp(p.y, -h.y, h.y), Mathf.Clamp(p.z, -h.z, h.z));
            return transform.TransformPoint(p + center);
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Bounds WorldBounds() { return new Bounds(transform.TransformPoint(center), Vector3.one * (2f * radius * MaxScale(transform))); }
        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 c = transform.TransformPoint(center), d = position - c;
            float r = radius * MaxScale(transform);
            return d.magnitude <= r ? position : c + d.normalized * r;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;

        internal void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 s = transform.lossyScale, axis = direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
            float along = Mathf.Abs(direction == 0 ? s.x : direction == 2 ? s.z : s.y);
            r = radius * (direction == 0 ? Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)) : direction == 2 ? Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y)) : Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.z)));
            float half = Mathf.Max(height * along * 0.5f - r, 0f);
            Vector3 c = transform.TransformPoint(center), dir = transform.TransformDirection(axis).normalized;
            a = c - dir * half; b = c + dir * half;
        }
        internal override Bounds WorldBounds()
        {
            Segment(out Vector3 a, out Vector3 b, out float r);
            var bounds = new Bounds(a, Vector3.one * 2f * r);
            bounds.Encapsulate(new Bounds(b, Vector3.one * 2f * r));
            return bounds;
        }
        public override Vector3 ClosestPoint(Vector3 position)
        {
            Segment(out Vector3 a, out Vector3 b, out float r);
            Vector3 ab = b - a;
            float t = ab.sqrMagnitude < 1e-9f ? 0f : Mathf.Clamp01(Vector3.Dot(position - a, ab) / ab.sqrMagnitude);
            Vector3 c = a + ab * t, d = position - c;
            return d.magnitude <= r ? position : c + d.normalized * r;
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        /// <summary>
        /// Any mesh, convex or not, collides and is queried as the box around its mesh bounds,
        /// while Unity uses the mesh itself.
        /// </summary>
        internal override Bounds WorldBounds()
        {
            if (sharedMesh == null) return base.WorldBounds();
            Bounds b = sharedMesh.bounds;
            return Box(transform, b.center, b.size);
        }
    }

    [Serializable] public struct JointDrive
    {
        public float positionSpring, positionDamper, maximumForce;
        public bool useAcceleration;
    }
    [Serializable] public struct SoftJointLimit { public float limit, bounciness, contactDistance; }

    public class Joint : Component
    {
        Rigidbody connected;
        Vector3 anchorValue, connectedAnchorValue;
        internal bool configured;
        internal Quaternion relativeRotation = Quaternion.identity;

        /// <summary>
        /// A joint with no connected body holds nothing here, because Holder skips it, while in
        /// Unity such a joint fixes the body to a point in the world.
        /// </summary>
        public Rigidbody connectedBody { get { return connected; } set { connected = value; configured = false; } }
        public Vector3 anchor { get { return anchorValue; } set { anchorValue = value; configured = false; } }
        public Vector3 connectedAnchor { get { return !configured && (autoConfigureConnectedAnchor || autoConfigured) && connected ? PoseAnchor(transform) : connectedAnchorValue; } set { connectedAnchorValue = value; configured = false; autoConfigured = false; } }
        bool autoConfigured;
        public bool autoConfigureConnectedAnchor { get; set; } = true;
        public Vector3 axis { get; set; } = Vector3.right;
        public float breakForce { get; set; } = float.PositiveInfinity;
        public float breakTorque { get; set; } = float.PositiveInfinity;
        public bool enableCollision { get; set; }
        public bool enablePreprocessing { get; set; } = true;

        internal virtual bool HoldsPosition { get { return true; } }
        internal virtual float LinearLimit { get { return 0f; } }

        // On first use (and after connectedBody or anchor change) the joint keeps the pose it was made in; until then an
        // automatic connected anchor reads as that pose's.
        internal void Configure(Rigidbody body)
        {
            if (configured) return;
            configured = true;
            if (autoConfigureConnectedAnchor || autoConfigured)
            {
                connectedAnchorValue = PoseAnchor(body.transform);
                autoConfigured = true;
            }
            relativeRotation = Quaternion.Inverse(connected.rotation) * body.rotation;
        }

        // The anchor's place on the connected body in the pose the two stand in now.
        Vector3 PoseAnchor(Transform body) { return connected.transform.InverseTransformPoint(body.TransformPoint(anchorValue)); }

        internal Vector3 TargetPosition(Rigidbody body)
        {
            Vector3 goal = connected.transform.TransformPoint(connectedAnchorValue);
            Vector3 current = body.transform.TransformPoint(anchorValue);
            Vector3 move = goal - current;
            if (LinearLimit > 0f) move = move.normalized * Mathf.Max(move.magnitude - LinearLimit, 0f);
            return body.position + move;
        }
    }

    public class ConfigurableJoint : Joint
    {
        public ConfigurableJointMotion xMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion yMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion zMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularXMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularYMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularZMotion { get; set; } = ConfigurableJointMotion.Free;
        /// <summary>
        /// A new joint's drives have a maximumForce of 0 here, while Unity's default to
        /// float.MaxValue, so Follow treats a joint that has never had its drives set as limp.
        /// </summary>
        public JointDrive xDrive { get; set; }
        public JointDrive yDrive { get; set; }
        public JointDrive zDrive { get; set; }
        public JointDrive angularXDrive { get; set; }
        public JointDrive angularYZDrive { get; set; }
        public JointDrive slerpDrive { get; set; }
        public RotationDriveMode rotationDriveMode { get; set; }
        public Quaternion targetRotation { get; set; } = Quaternion.identity;
        public Vector3 targetPosition { get; set; }
        public SoftJointLimit linearLimit { get; set; }
        public SoftJointLimit lowAngularXLimit { get; set; }
        public SoftJointLimit highAngularXLimit { get; set; }
        public SoftJointLimit angularYLimit { get; set; }
        public SoftJointLimit angularZLimit { get; set; }
        public JointProjectionMode projectionMode { get; set; }
        public float projectionDistance { get; set; } = 0.1f;
        public float projectionAngle { get; set; } = 180f;

        // A joint whose three linear motions are free holds nothing in place, unless a position drive pulls it to its anchor.
        internal override bool HoldsPosition
        {
            get { return !(xMotion == ConfigurableJointMotion.Free && yMotion == ConfigurableJointMotion.Free && zMotion == ConfigurableJointMotion.Free)
                         || xDrive.positionSpring > 0f || yDrive.positionSpring > 0f || zDrive.positionSpring > 0f; }
        }
        internal override float LinearLimit
        {
            get { return xMotion == ConfigurableJointMotion.Limited || yMotion == ConfigurableJointMotion.Limited || zMotion == ConfigurableJointMotion.Limited ? linearLimit.limit : 0f; }
        }
    }

    public class CharacterJoint : Joint
    {
        public Vector3 swingAxis { get; set; } = Vector3.up;
        public bool enableProjection { get; set; }
        public float projectionDistance { get; set; } = 0.1f;
        public float projectionAngle { get; set; } = 180f;
        public SoftJointLimit lowTwistLimit { get; set; }
        public SoftJointLimit highTwistLimit { get; set; }
        public SoftJointLimit swing1Limit { get; set; }
        public SoftJointLimit swing2Limit { get; set; }
    }

    public struct ContactPoint
    {
        internal Vector3 pointValue, normalValue;
        internal Collider thisValue, otherValue;
        internal float separationValue;
        public Vector3 point { get { return pointValue; } }
        public Vector3 normal { get { return normalValue; } }
        public Collider thisCollider { get { return thisValue; } }
        public Collider otherCollider { get { return otherValue; } }
        public float separation { get { return separationValue; } }
    }

    public class Collision
    {
        internal Collider other;
        internal ContactPoint[] points;
        internal Vector3 relative;
        public Collider collider { get { return other; } }
        public Rigidbody rigidbody { get { return other.attachedRigidbody; } }
        public Transform transform { get { Rigidbody b = rigidbody; return b != null ? b.transform : other.transform; } }
        public GameObject gameObject { get { return transform.gameObject; } }
        public ContactPoint[] contacts { get { return points; } }
        public int contactCount { get { return points.Length; } }
        public ContactPoint GetContact(int index) { return points[index]; }
        public Vector3 relativeVelocity { get { return relative; } }
    }

    public struct RaycastHit
    {
        internal Collider hitCollider;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get { return hitCollider; } }
        public Rigidbody rigidbody { get { return hitCollider != null ? hitCollider.attachedRigidbody : null; } }
        public Transform transform { get { Rigidbody b = rigidbody; return b != null ? b.transform : hitCollider != null ? hitCollider.transform : null; } }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;
        internal static readonly List<Rigidbody> Bodies = new List<Rigidbody>();
        internal static readonly List<Collider> Colliders = new List<Collider>();
        static readonly HashSet<(int, int)> ignored = new HashSet<(int, int)>();
        static Dictionary<(Collider, Collider), bool> touching = new Dictionary<(Collider, Collider), bool>();
        static readonly Dictionary<Rigidbody, Rigidbody> roots = new Dictionary<Rigidbody, Rigidbody>();

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        /// <summary>
        /// This does nothing here, because the colliders' bounds and the queries read the
        /// transforms directly, while Unity pushes pending transform changes into the physics
        /// scene.
        /// </summary>
        public static void SyncTransforms() { }

        static (int, int) Key(Collider a, Collider b) { int x = a.GetInstanceID(), y = b.GetInstanceID(); return x < y ? (x, y) : (y, x); }
        public static void IgnoreCollision(Collider collider1, Collider collider2) { IgnoreCollision(collider1, collider2, true); }
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore)
        {
            if (collider1 == null || collider2 == null) return;
            if (ignore) ignored.Add(Key(collider1, collider2)); else ignored.Remove(Key(collider1, collider2));
        }
        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) { return collider1 != null && collider2 != null && ignored.Contains(Key(collider1, collider2)); }

        // The joint that holds a body in place, if any; a joint added later to a free unjointed body (a grip on a limb) holds it
        // over the rig's own.
        internal static Joint Holder(Rigidbody body)
        {
            Joint held = null;
            foreach (Component c in body.gameObject.components)
                if (c is Joint j && !j.destroyed && j.connectedBody && j.connectedBody != body && j.HoldsPosition
                    && (held == null || (!j.connectedBody.isKinematic && j.connectedBody.GetComponent<Joint>() == null))) held = j;
            return held;
        }

        // The free body at the end of the chain of joints that holds a body.
        internal static Rigidbody Root(Rigidbody body)
        {
            if (roots.TryGetValue(body, out Rigidbody r) && r) return r;
            var seen = new HashSet<Rigidbody>();
            r = body;
            Joint j;
            while (seen.Add(r) && !r.isKinematic && (j = Holder(r)) != null) r = j.connectedBody;
            return r;
        }

        internal static float AssemblyMass(Rigidbody root)
        {
            float m = 0f;
            foreach (Rigidbody b in Bodies) if (b && Root(b) == root) m += b.mass;
            return Mathf.Max(m, root.mass);
        }

        internal static int Steps;
        static HashSet<Rigidbody> parents;   // the bodies some other body's joint holds this step (a limb in none ends its chain)

        internal static void Simulate(float dt)
        {
            Steps++;
            roots.Clear();
            Rigidbody[] bodies = Bodies.Where(b => b && b.gameObject.activeInHierarchy).ToArray();
            var held = new List<Rigidbody>();
            foreach (Rigidbody b in bodies)
            {
                if (b.isKinematic) continue;
                // A held body skips Integrate, so its own gravity, drag and constraints don't act
                // on it, and only its root's motion and its reach move it, while in Unity every
                // body falls under its own gravity.
                if (Holder(b) != null) { held.Add(b); continue; }
                Integrate(b, dt);
            }
            var done = new HashSet<Rigidbody>();
            parents = new HashSet<Rigidbody>(held.Select(b => Holder(b).connectedBody));
            foreach (Rigidbody b in held) Follow(b, done, new HashSet<Rigidbody>());
            foreach (Rigidbody b in bodies) roots[b] = Root(b);
            Ground(bodies);
            // Apart from the ground, the stub never pushes overlapping bodies apart or slows them
            // against each other; Contacts only sends them the messages, while Unity resolves each
            // contact.
            Contacts();
        }

        static void Integrate(Rigidbody b, float dt)
        {
            if (b.useGravity) b.linear += gravity * dt;
            b.linear *= Mathf.Clamp01(1f - b.drag * dt);
            b.angular *= Mathf.Clamp01(1f - b.angularDrag * dt);
            if (b.angular.magnitude > b.maxAngularVelocity) b.angular = b.angular.normalized * b.maxAngularVelocity;
            RigidbodyConstraints c = b.constraints;
            if ((c & RigidbodyConstraints.FreezePositionX) != 0) b.linear.x = 0f;
            if ((c & RigidbodyConstraints.FreezePositionY) != 0) b.linear.y = 0f;
            if ((c & RigidbodyConstraints.FreezePositionZ) != 0) b.linear.z = 0f;
            if ((c & RigidbodyConstraints.FreezeRotationX) != 0) b.angular.x = 0f;
            if ((c & RigidbodyConstraints.FreezeRotationY) != 0) b.angular.y = 0f;
            if ((c & RigidbodyConstraints.FreezeRotationZ) != 0) b.angular.z = 0f;
            Transform t = b.transform;
            t.position += b.linear * dt;
            float w = b.angular.magnitude;
            if (w > 1e-6f) t.rotation = Quaternion.AngleAxis(w * dt * Mathf.Rad2Deg, b.angular / w) * t.rotation;
        }

        static void Follow(Rigidbody b, HashSet<Rigidbody> done, HashSet<Rigidbody> path)
        {
            if (done.Contains(b) || !path.Add(b)) return;
            Joint j = Holder(b);
            Rigidbody other = j.connectedBody;
            if (!other.isKinematic && Holder(other) != null) Follow(other, done, path);
            j.Configure(b);
            Transform t = b.transform;
            Vector3 was = t.position;
            // The held body's rotation is locked to the connected body's, whatever the joint's
            // angular motions, limits and drives say, while in Unity free or limited angular
            // motion lets the body swing.
            t.rotation = other.rotation * j.relativeRotation;
            // The reach stays within the length of the body's chain of joints to its root (grown with the rig's scale); a
            // body that a muscle pushes this step goes where it is pushed, otherwise the joint pulls it back.
            float dt = Time.fixedDeltaTime, scale = Mathf.Max(Mathf.Abs(Root(b).transform.lossyScale.x), 1e-4f);
            if (b.reachLimit < 0f)
            {
                b.reachLimit = 0f;
                for (Rigidbody x = b; x != Root(b) && Holder(x) != null; x = Holder(x).connectedBody) b.reachLimit += (x.position - Holder(x).connectedBody.position).magnitude / scale;
            }
            // A limb at the end of its chain on a joint whose drives have no force (a limp puppet's hand or foot) is left to
            // the push alone.
            bool limp = j is ConfigurableJoint cj && cj.slerpDrive.maximumForce <= 0f && cj.angularXDrive.maximumForce <= 0f && cj.xDrive.maximumForce <= 0f && !parents.Contains(b);
            b.reachVelocity -= (b.reach * (b.pushed ? 0f : 40f) + b.reachVelocity * (b.pushed && limp ? 0f : 12f)) * dt;
            b.pushed = false;
            b.reach += b.reachVelocity * dt;
            if (b.reach.magnitude > b.reachLimit * scale) { b.reach = b.reach.normalized * b.reachLimit * scale; b.reachVelocity -= b.reach.normalized * Mathf.Max(Vector3.Dot(b.reachVelocity, b.reach.normalized), 0f); }
            t.position = j.TargetPosition(b) + b.reach;
            // A body carried by a kinematic one moves as it is carried.
            b.linear = (other.isKinematic ? (t.position - was) / dt : other.GetPointVelocity(t.position)) + b.reachVelocity;
            b.angular = other.angular;
            // A rig gripped by one of its limbs moves with that limb, unless it is the heavier.
            foreach (Component c in b.gameObject.components)
                if (c is Joint k && k != j && !k.destroyed && k.connectedBody && k.connectedBody != b && k.HoldsPosition)
                {
                    Rigidbody rig = Root(k.connectedBody), own = Root(b);
                    // A limb joined to a kinematic anchor (a grip that follows a hand) takes its own rig along.
                    if (rig.isKinematic && own != b && !own.isKinematic)
                    {
                        k.Configure(b);
                        Vector3 shift = k.TargetPosition(b) - t.position;
                        own.transform.position += shift;
                        t.position += shift;
                        own.linear += shift / dt;
                        continue;
                    }
                    if (rig.isKinematic || rig == own || AssemblyMass(rig) > AssemblyMass(own)) continue;
                    k.Configure(b);
                    rig.transform.position += t.position - k.TargetPosition(b);
                    rig.linear = b.linear;
                }
            done.Add(b);
        }

        // Each free assembly is lifted so its lowest collider rests on y = 0; ground friction slows it.
        static void Ground(Rigidbody[] bodies)
        {
            var lowest = new Dictionary<Rigidbody, float>();
            foreach (Collider c in Colliders)
            {
                if (!c.Live || c.isTrigger) continue;
                Rigidbody b = c.attachedRigidbody;
                if (b == null || b.isKinematic || !roots.TryGetValue(b, out Rigidbody root) || root.isKinematic) continue;
                // The assembly stands on its held pose; a body reaching below the ground is stopped there alone.
                float y = c.WorldBounds().min.y - b.reach.y;
                if (!lowest.TryGetValue(root, out float m) || y < m) lowest[root] = y;
            }
            foreach (var pair in lowest)
            {
                if (pair.Value >= 0f) continue;
                Rigidbody root = pair.Key;
                Vector3 lift = new Vector3(0f, -pair.Value, 0f);
                // The ground stops the assembly's fall; a held body keeps the downward swing of its own reach.
                foreach (Rigidbody b in bodies) if (roots[b] == root) { b.transform.position += lift; if (b.linear.y < 0f) { b.landedInStep = Steps; b.landedAt = b.linear; b.linear.y = Mathf.Min(0f, b.reachVelocity.y); } }
                Vector3 flat = new Vector3(root.linear.x, 0f, root.linear.z);
                // The ground brakes with a fixed coefficient of 0.6 times gravity on each step,
                // whatever the colliders' PhysicMaterial says, while Unity combines the materials'
                // friction. For example, at the default gravity and a 0.02 s step, a horizontal
                // speed under about 0.118 stops at once.
                float slow = 0.6f * -gravity.y * Time.fixedDeltaTime;
                Vector3 kept = flat.magnitude <= slow ? Vector3.zero : flat - flat.normalized * slow;
                root.linear = new Vector3(kept.x, root.linear.y, kept.z);
            }
            foreach (Collider c in Colliders)
            {
                Rigidbody b = c.Live && !c.isTrigger ? c.attachedRigidbody : null;
                float y = b != null && b.reach.y < 0f ? c.WorldBounds().min.y : 0f;
                if (y >= 0f) continue;
                b.reach.y -= y; b.transform.position += new Vector3(0f, -y, 0f);
                if (b.reachVelocity.y < 0f) b.reachVelocity.y = 0f;
            }
        }

        static void Contacts()
        {
            var live = Colliders.Where(c => c.Live).Select(c => (c, b: c.WorldBounds(), body: c.attachedRigidbody)).OrderBy(e => e.b.min.x).ToArray();
            var now = new Dictionary<(Collider, Collider), bool>();
            for (int i = 0; i < live.Length; i++)
                for (int k = i + 1; k < live.Length && live[k].b.min.x <= live[i].b.max.x; k++)
                {
                    var a = live[i]; var o = live[k];
                    if (a.body == o.body || (a.body == null && o.body == null) || !a.b.Intersects(o.b)) continue;
                    if ((a.body != null && !a.body.detectCollisions) || (o.body != null && !o.body.detectCollisions)) continue;
                    if (ignored.Contains(Key(a.c, o.c)) || JointIgnores(a.body, o.body)) continue;
                    bool trigger = a.c.isTrigger || o.c.isTrigger;
                    if (!trigger && (a.body == null || a.body.isKinematic) && (o.body == null || o.body.isKinematic)) continue;
                    var key = a.c.GetInstanceID() < o.c.GetInstanceID() ? (a.c, o.c) : (o.c, a.c);
                    now[key] = trigger;
                }
            foreach (var pair in now)
            {
                string stage = touching.ContainsKey(pair.Key) ? "Stay" : "Enter";
                Send(pair.Key.Item1, pair.Key.Item2, pair.Value, stage);
            }
            foreach (var pair in touching)
                if (!now.ContainsKey(pair.Key) && pair.Key.Item1 && pair.Key.Item2) Send(pair.Key.Item1, pair.Key.Item2, pair.Value, "Exit");
            touching = now;
        }

        static bool JointIgnores(Rigidbody a, Rigidbody b)
        {
            if (a == null || b == null) return false;
            foreach (Component c in a.gameObject.components) if (c is Joint j && j.connectedBody == b && !j.enableCollision) return true;
            foreach (Component c in b.gameObject.components) if (c is Joint j && j.connectedBody == a && !j.enableCollision) return true;
            return false;
        }

        static void Send(Collider a, Collider b, bool trigger, string stage)
        {
            if (trigger) { Deliver(a, "OnTrigger" + stage, b); Deliver(b, "OnTrigger" + stage, a); return; }
            Deliver(a, "OnCollision" + stage, Describe(a, b));
            Deliver(b, "OnCollision" + stage, Describe(b, a));
        }

        static Collision Describe(Collider self, Collider other)
        {
            Bounds sb = self.WorldBounds(), ob = other.WorldBounds();
            Vector3 lo = Vector3.Max(sb.min, ob.min), hi = Vector3.Min(sb.max, ob.max);
            // The normal points from the nearest point of the other's bounds (its centre when inside them) to this one's centre.
            Vector3 normal = sb.center - ob.ClosestPoint(sb.center);
            if (normal.sqrMagnitude < 1e-9f) normal = sb.center - ob.center;
            normal = normal.sqrMagnitude < 1e-9f ? Vector3.up : normal.normalized;
            float depth = Mathf.Min(hi.x - lo.x, hi.y - lo.y, hi.z - lo.z);
            var point = new ContactPoint { pointValue = (lo + hi) * 0.5f, normalValue = normal, thisValue = self, otherValue = other, separationValue = -Mathf.Max(depth, 0f) };
            Rigidbody sbody = self.attachedRigidbody, obody = other.attachedRigidbody;
            Vector3 sv = sbody != null ? sbody.StrikeVelocity : Vector3.zero, ov = obody != null ? obody.StrikeVelocity : Vector3.zero;
            // One contact point is reported, at the centre of the overlap of the two bounding
            // boxes, with a separation of minus the smallest overlap width, while Unity reports
            // the points where the shapes actually touch, which may be several.
            return new Collision { other = other, points = new[] { point }, relative = ov - sv };
        }

        // The message goes to the scripts on the collider's object and, if another, on its rigidbody's object.
        static void Deliver(Collider to, string message, object arg)
        {
            if (!to) return;
            GameObject g = to.gameObject;
            Rigidbody body = to.attachedRigidbody;
            foreach (Component c in g.components.ToArray()) if (c is MonoBehaviour mb && !mb.destroyed) Engine.Message(mb, message, arg);
            if (body != null && body.gameObject != g)
                foreach (Component c in body.gameObject.components.ToArray()) if (c is MonoBehaviour mb && !mb.destroyed) Engine.Message(mb, message, arg);
        }

        // ---- Queries, answered from the colliders' world bounds ----

        static IEnumerable<(Collider c, Bounds b)> Candidates(int layerMask, QueryTriggerInteraction q)
        {
            foreach (Collider c in Colliders.ToArray())
            {
                if (!c.Live || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.isTrigger && q == QueryTriggerInteraction.Ignore) continue;
                yield return (c, c.WorldBounds());
            }
        }

        // Slab test of a ray against a box; false when the ray starts inside it.
        static bool Cast(Vector3 origin, Vector3 dir, Bounds b, float maxDistance, out float t, out Vector3 normal)
        {
            t = 0f; normal = Vector3.zero;
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                float o = origin[i], d = dir[i], lo = b.min[i], hi = b.max[i];
                if (Mathf.Abs(d) < 1e-9f) { if (o < lo || o > hi) return false; continue; }
                float t1 = (lo - o) / d, t2 = (hi - o) / d;
                if (t1 > t2) { float s = t1; t1 = t2; t2 = s; }
                if (t1 > near) { near = t1; axis = i; }
                if (t2 < far) far = t2;
                if (near > far) return false;
            }
            if (near < 0f || near > maxDistance || axis < 0) return false;
            t = near;
            normal[axis] = dir[axis] > 0f ? -1f : 1f;
            return true;
        }

        static RaycastHit Hit(Collider c, Vector3 point, Vector3 normal, float distance)
        {
            return new RaycastHit { hitCollider = c, point = point, normal = normal, distance = distance };
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return SphereCastAll(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction);
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            RaycastHit[] hits = RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Length > 0 ? hits.OrderBy(h => h.distance).First() : default(RaycastHit);
            return hits.Length > 0;
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction).Length > 0;
        }
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Fill(RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction), results);
        }

        // A sphere cast is a ray against each box grown by the radius; a box it starts in is hit at distance 0.
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 dir = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (var e in Candidates(layerMask, queryTriggerInteraction))
            {
                Bounds grown = e.b;
                grown.Expand(radius * 2f);
                if (radius > 0f && grown.Contains(origin) && e.b.SqrDistance(origin) <= radius * radius) { hits.Add(Hit(e.c, Vector3.zero, -dir, 0f)); continue; }
                if (Cast(origin, dir, grown, maxDistance, out float t, out Vector3 n))
                    hits.Add(Hit(e.c, e.b.ClosestPoint(origin + dir * t), n, t));
            }
            return hits.ToArray();
        }
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Fill(SphereCastAll(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction), results);
        }
        public static RaycastHit[] BoxCastAll(Vector3 center, Vector3 halfExtents, Vector3 direction, Quaternion orientation, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 dir = direction.normalized, size = OrientedSize(halfExtents, orientation);
            var hits = new List<RaycastHit>();
            foreach (var e in Candidates(layerMask, queryTriggerInteraction))
            {
                Bounds grown = e.b;
                grown.Expand(size);
                if (grown.Contains(center)) { hits.Add(Hit(e.c, Vector3.zero, -dir, 0f)); continue; }
                if (Cast(center, dir, grown, maxDistance, out float t, out Vector3 n)) hits.Add(Hit(e.c, e.b.ClosestPoint(center + dir * t), n, t));
            }
            return hits.ToArray();
        }

        static Vector3 OrientedSize(Vector3 halfExtents, Quaternion orientation)
        {
            Vector3 x = orientation * new Vector3(halfExtents.x, 0f, 0f), y = orientation * new Vector3(0f, halfExtents.y, 0f), z = orientation * new Vector3(0f, 0f, halfExtents.z);
            return 2f * new Vector3(Mathf.Abs(x.x) + Mathf.Abs(y.x) + Mathf.Abs(z.x), Mathf.Abs(x.y) + Mathf.Abs(y.y) + Mathf.Abs(z.y), Mathf.Abs(x.z) + Mathf.Abs(y.z) + Mathf.Abs(z.z));
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Candidates(layerMask, queryTriggerInteraction).Where(e => e.b.SqrDistance(position) <= radius * radius).Select(e => e.c).ToArray();
        }
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Fill(OverlapSphere(position, radius, layerMask, queryTriggerInteraction), results);
        }
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            // The capsule is tested only at evenly spaced points along its segment, at most 64
            // intervals, while Unity tests the whole capsule. For example, a length of 10 with a
            // radius of 0.05 gives 200 steps, clamped to 64, so the samples lie about 0.156 apart.
            // A box narrower than 0.05 along the segment and centred midway between two samples is
            // then more than 0.05 from both and is missed.
            int steps = Mathf.Clamp(Mathf.CeilToInt(Vector3.Distance(point0, point1) / Mathf.Max(radius, 0.05f)), 1, 64);
            return Candidates(layerMask, queryTriggerInteraction).Where(e =>
            {
                for (int i = 0; i <= steps; i++) if (e.b.SqrDistance(Vector3.Lerp(point0, point1, i / (float)steps)) <= radius * radius) return true;
                return false;
            }).Select(e => e.c).ToArray();
        }
        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Fill(OverlapCapsule(point0, point1, radius, layerMask, queryTriggerInteraction), results);
        }
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            // A rotated box is widened to the axis-aligned box around it, so it can report
            // colliders that Unity's oriented test would not.
            var box = new Bounds(center, OrientedSize(halfExtents, orientation));
            return Candidates(layerMask, queryTriggerInteraction).Where(e => e.b.Intersects(box)).Select(e => e.c).ToArray();
        }

        static int Fill<T>(T[] found, T[] results)
        {
            int n = Mathf.Min(found.Length, results.Length);
            Array.Copy(found, results, n);
            return n;
        }
    }
}
