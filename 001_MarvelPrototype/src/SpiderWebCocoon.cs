/*
 * Wraps a victim unit in a procedurally drawn cocoon for a fixed time, and can later hurl it at an
 * enemy as a projectile. Begin must be called first: it stores the unit and end time, suspends any
 * WebCocoon, takes a WebStatus physics override, builds the visual shell, ties limbs to the main
 * body and attaches collision relays that feed Impact. FixedUpdate then drives the timeline: at
 * 0.65 s it hides the body and weapon colliders, and at 0.85 s it freezes the shape and adds a
 * convex hull, after which Throw can launch it. Release undoes all of this once and destroys the
 * created objects, whether reached by timeout, battle end, disable or destroy.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MarvelPrototype
{
    public sealed class SpiderWebCocoon : MonoBehaviour
    {
        /// <summary>
        /// unit is the cocooned victim; shooter is set only by Throw and is required before Impact
        /// deals damage.
        /// </summary>
        private UnitRef unit, shooter;
        /// <summary>
        /// renderers and visibility are parallel lists: visibility[i] is the enabled state
        /// renderers[i] had before HideBody, which Release puts back.
        /// </summary>
        private readonly List<Renderer> renderers = new List<Renderer>();
        private readonly List<bool> visibility = new List<bool>();
        /// <summary>
        /// Same pairing as renderers/visibility, for the weapon colliders disabled in HideBody.
        /// </summary>
        private readonly List<Collider> weapons = new List<Collider>();
        private readonly List<bool> weaponStates = new List<bool>();
        /// <summary>
        /// Limb strands and any surface anchor; ReleaseRopes empties this so Throw can rebuild the
        /// strands with launch limits.
        /// </summary>
        private readonly List<WebStrand> ropes = new List<WebStrand>();
        private readonly List<SpiderCollisionRelay> relays = new List<SpiderCollisionRelay>();
        /// <summary>
        /// Ids of units already damaged; never cleared, so one cocoon damages at most three
        /// distinct units.
        /// </summary>
        private readonly HashSet<int> hitUnits = new HashSet<int>();
        /// <summary>
        /// Its keys are exactly the bodies that received WebCollisionLease.Acquire, which Release
        /// walks to release each of them.
        /// </summary>
        private readonly Dictionary<Rigidbody, CollisionDetectionMode> modes = new Dictionary<Rigidbody, CollisionDetectionMode>();
        /// <summary>
        /// Strands from every other dynamic body to the main body, created with the hull and freed
        /// only in Release.
        /// </summary>
        private readonly List<WebStrand> envelope = new List<WebStrand>();
        private float start, end, nextShape;
        /// <summary>
        /// stopped turns Release and every update into a no-op; hidden and physical mark the 0.65 s
        /// and 0.85 s phases; stuck blocks a second surface anchor.
        /// </summary>
        private bool hidden, stopped, physical, launched, stuck, overrideHeld;
        private GameObject shell, collisionShell;
        private Mesh mesh, hull;
        private Material material;
        private Texture2D texture;
        private MeshCollider collider;
        /// <summary>
        /// Existing WebCocoon on the unit and its prior enabled state, restored or destroyed by
        /// Release.
        /// </summary>
        private WebCocoon olderBinding;
        private bool olderEnabled;
        private WebStatus status;
        private LineRenderer[] weave;
        private Vector3 top, bottom, axis, side, forward;
        private float length;

        internal UnitRef Victim => unit;
        /// <summary>
        /// Same conditions Throw checks on the cocoon side, so a caller can test before throwing.
        /// </summary>
        internal bool Ready => physical && !stopped && !launched && unit != null && unit.Main &&
            !unit.Main.isKinematic;
        internal bool Holding => !stopped && Time.time < end;

        internal void Begin(UnitRef victim, float seconds)
        {
            // stopped is set before Destroy so the OnDestroy call into Release returns at once
            // instead of touching unset fields.
            if (victim == null || !victim.Main || !NewAbilityRules.CanCocoon(victim.Alive))
            {
                stopped = true;
                Destroy(this);
                return;
            }
            unit = victim;
            start = Time.time;
            // end must be set before GatherLimbs, which passes end - Time.time as strand lifetime.
            end = start + seconds;
            olderBinding = unit.Unit.GetComponent<WebCocoon>();
            if (olderBinding)
            {
                olderEnabled = olderBinding.enabled;
                // Kept off for the cocoon's lifetime so only this component binds the unit.
                olderBinding.enabled = false;
            }
            status = unit.Unit.GetComponent<WebStatus>();
            if (status)
            {
                // overrideHeld records that this instance incremented the counter, so Release
                // decrements it exactly once.
                status.PhysicsOverrides++;
                overrideHeld = true;
            }
            CreateShell();
            GatherLimbs();
            // Kinematic bodies get no lease and no relay; each dynamic body gets both, and its
            // relay reports collisions to Impact.
            foreach (var body in unit.Bodies)
            {
                if (!body || body.isKinematic)
                    continue;
                modes[body] = body.collisionDetectionMode;
                WebCollisionLease.Acquire(body);
                var relay = body.gameObject.AddComponent<SpiderCollisionRelay>();
                relay.Hit = Impact;
                relays.Add(relay);
            }
        }

        private void GatherLimbs()
        {
            // Ties each hand and foot rigidbody to the main body at an anchor above the centre for
            // hands (0.12) and below it for feet (0.52), scaled; with Scale 1.5 a foot anchor sits
            // 0.78 below. Limits are 12/30 before launch and 24/18 after.
            var physics = WebPhysicsSystem.For(unit);
            Vector3 upward = unit.Head ? unit.Head.position - unit.Position :
                unit.Main.transform.up;
            upward = upward.normalized;
            Transform[] locals = { unit.LeftHand, unit.RightHand, unit.LeftFoot, unit.RightFoot };
            foreach (var local in locals)
            {
                var rigidbody = local ? local.GetComponentInParent<Rigidbody>() : null;
                // Limbs without a rigidbody, or whose rigidbody is the main body, are skipped,
                // since a strand to itself would do nothing.
                if (!rigidbody || rigidbody == unit.Main)
                    continue;
                bool lower = local == unit.LeftFoot || local == unit.RightFoot;
                Vector3 start = unit.Position + upward * (lower ? -0.52f : 0.12f) * unit.Scale;
                var strand = physics.Gather(unit, rigidbody, unit.Main,
                    unit.Main.transform.InverseTransformPoint(start), 0.18f * unit.Scale,
                    end - Time.time);
                if (strand != null)
                {
                    strand.MaxLinearVelocity = launched ? 24f : 12f;
                    strand.MaxAcceleration = launched ? 18f : 30f;
                    ropes.Add(strand);
                }
            }
        }

        private void CreateShell()
        {
            // Builds the shell as a child of the main body, so mesh and lines are stored in that
            // body's local space and follow it.
            shell = new GameObject("Marvel_PhysicalCrosswovenCocoon");
            shell.transform.SetParent(unit.Main.transform, false);
            texture = new Texture2D(128, 128, TextureFormat.RGB24, false);
            var pixels = new Color[128 * 128];
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 128; x++)
                {
                    // Two diagonal bands darken pixels to 0.87: x=0,y=0 gives 0%13=0, so 0.87;
                    // x=5,y=0 gives 5 and 261%17=6, so 1. The +256 keeps x - 2y non-negative
                    // (minimum 2) because C# % keeps the dividend's sign.
                    float weave = ((x + y * 3) % 13 < 2 || (x - y * 2 + 256) % 17 < 2 ? 0.87f : 1f);
                    pixels[y * 128 + x] = new Color(weave, weave, weave);
                }
            texture.SetPixels(pixels);
            texture.Apply();
            texture.wrapMode = TextureWrapMode.Repeat;
            material = new Material(Shader.Find("Standard") ?? Shader.Find("Legacy Shaders/Diffuse"))
            { color = Color.white, mainTexture = texture };
            if (material.HasProperty("_Glossiness"))
                material.SetFloat("_Glossiness", 0.08f);
            mesh = new Mesh { name = "Cocoon_HeadShouldersTorsoLegs_Closed" };
            shell.AddComponent<MeshFilter>().sharedMesh = mesh;
            shell.AddComponent<MeshRenderer>().sharedMaterial = material;
            // 28 spiral strands of 65 points each, drawn slightly outside the mesh surface.
            weave = new LineRenderer[28];
            for (int i = 0; i < weave.Length; i++)
            {
                weave[i] = WebEffects.Line(shell.transform, "CrossWovenLayer" + i, 0.011f * unit.Scale, false, false);
                weave[i].positionCount = 65;
            }
            Shape();
        }

        // Simplified human profile: closed head, shoulder taper, torso, hips and legs.
        private static float Profile(float t)
        {
            // Smoothstep between neighbouring stations; t runs from bottom (0) to top (1). For
            // t=0.5, fraction (0.5-0.42)/0.17≈0.47 smoothsteps to ≈0.456, radius
            // ≈0.34+0.05·0.456≈0.363. Below 0 SmoothStep clamps to radii[0]; above 1 the last
            // radius is returned.
            float[] stations = { 0f, .07f, .24f, .42f, .59f, .72f, .8f, .88f, .96f, 1f };
            float[] radii = { .07f, .23f, .255f, .34f, .39f, .445f, .29f, .29f, .24f, .065f };
            for (int i = 1; i < stations.Length; i++)
                if (t <= stations[i])
                    return Mathf.Lerp(radii[i - 1], radii[i],
                        Mathf.SmoothStep(0f, 1f, (t - stations[i - 1]) / (stations[i] - stations[i - 1])));
            return radii[radii.Length - 1];
        }

        private void Landmarks()
        {
            // Axis runs from the feet midpoint to the head; top is padded 0.32 above the head and
            // bottom 0.19 below the feet, scaled.
            Vector3 headPoint = unit.Head ? unit.Head.position :
                unit.Position + unit.Main.transform.up * .7f * unit.Scale;
            Vector3 feet = unit.LeftFoot && unit.RightFoot ?
                (unit.LeftFoot.position + unit.RightFoot.position) * .5f :
                unit.Position - unit.Main.transform.up * .7f * unit.Scale;
            axis = (headPoint - feet).sqrMagnitude > .001f ? (headPoint - feet).normalized :
                unit.Main.transform.up;
            top = headPoint + axis * .32f * unit.Scale;
            bottom = feet - axis * .19f * unit.Scale;
            // Length is clamped to 1.2–3 × Scale and bottom recomputed from top, so the top stays
            // fixed: head-to-feet 0.5 at Scale 1 gives 1.01, raised to 1.2.
            length = Mathf.Clamp(Vector3.Distance(top, bottom), 1.2f * unit.Scale, 3f * unit.Scale);
            bottom = top - axis * length;
            forward = Vector3.ProjectOnPlane(unit.Main.transform.forward, axis).normalized;
            // Fallback when the body faces along the axis, where the projection would be near
            // zero.
            if (forward.sqrMagnitude < .01f)
                forward = Vector3.ProjectOnPlane(Vector3.forward, axis).normalized;
            side = Vector3.Cross(axis, forward).normalized;
        }

        private Vector3 Point(float t, float angle, bool fibers=false)
        {
            // Cross-section is an ellipse 0.83 as deep as it is wide, with a ripple of up to ±4.2%
            // of the radius; fibers add 0.016 × Scale so strands sit on the surface.
            float local = Profile(t) * unit.Scale;
            local *= 1f + .028f * Mathf.Sin(angle * 17f + t * 123f) +
                .014f * Mathf.Cos(angle * 29f - t * 83f);
            if (fibers)
                local += .016f * unit.Scale;
            return Vector3.Lerp(bottom, top, t) + side * Mathf.Cos(angle) * local +
                forward * Mathf.Sin(angle) * local * .83f;
        }

        private void BuildMesh(Mesh target, int rings, int sides)
        {
            // Builds a (rings+1)×(sides+1) grid with a duplicated seam column so UVs wrap, two
            // triangles per quad and fan caps at top and bottom; 48×48 gives 2403 vertices, 8×12
            // gives 119.
            var vertices = new List<Vector3>();
            var uvs = new List<Vector2>();
            var triangles = new List<int>();
            for (int ring = 0; ring <= rings; ring++)
                for (int side = 0; side <= sides; side++)
                {
                    float t = ring / (float)rings;
                    // Converted to the main body's local space because the shell and collision
                    // objects are its children.
                    vertices.Add(unit.Main.transform.InverseTransformPoint(
                        Point(t, side / (float)sides * Mathf.PI * 2f)));
                    uvs.Add(new Vector2(side / (float)sides * 4f, t * 9f));
                }
            for (int ring = 0; ring < rings; ring++)
                for (int side = 0; side < sides; side++)
                {
                    int a = ring * (sides + 1) + side, b = a + sides + 1;
                    triangles.AddRange(new[] { a, b, a + 1, a + 1, b, b + 1 });
                }
            int bottomCenter = vertices.Count;
            vertices.Add(unit.Main.transform.InverseTransformPoint(bottom));
            uvs.Add(Vector2.zero);
            int topCenter = vertices.Count;
            vertices.Add(unit.Main.transform.InverseTransformPoint(top));
            uvs.Add(Vector2.one);
            for (int side = 0; side < sides; side++)
            {
                triangles.AddRange(new[] { bottomCenter, side, side + 1 });
                int last = rings * (sides + 1) + side;
                triangles.AddRange(new[] { topCenter, last + 1, last });
            }
            target.Clear();
            target.SetVertices(vertices);
            target.SetUVs(0, uvs);
            target.SetTriangles(triangles, 0);
            target.RecalculateNormals();
            target.RecalculateBounds();
        }

        private void Shape()
        {
            Landmarks();
            BuildMesh(mesh, 48, 48);
            // reveal goes 0→1 over 0.65 s; at 0.325 s it is 0.5, enabling 2 + ceil(0.5·26) = 15
            // strands, and the solid mesh appears after reveal passes 0.42 (about 0.27 s).
            float reveal = Mathf.Clamp01((Time.time - start) / .65f);
            for (int i = 0; i < weave.Length; i++)
            {
                weave[i].enabled = i < 2 + Mathf.CeilToInt(reveal * (weave.Length - 2));
                for (int p = 0; p < 65; p++)
                {
                    float t = p / 64f;
                    // Even strands turn +26 rad along the length and odd strands −26 rad, so
                    // neighbours cross into a weave.
                    float angle = (i / (float)weave.Length) * Mathf.PI * 2f +
                        t * (i % 2 == 0 ? 26f : -26f);
                    weave[i].SetPosition(p, unit.Main.transform.InverseTransformPoint(
                        Point(t, angle, true)));
                }
            }
            shell.GetComponent<MeshRenderer>().enabled = reveal > .42f;
        }

        private void HideBody()
        {
            // Only renderers outside the shell and not LineRenderers are recorded and disabled,
            // leaving the cocoon's own visuals on.
            foreach (var renderer in unit.Unit.GetComponentsInChildren<Renderer>(true))
                if (!renderer.transform.IsChildOf(shell.transform) && !(renderer is LineRenderer))
                {
                    renderers.Add(renderer);
                    visibility.Add(renderer.enabled);
                    renderer.enabled = false;
                }
            // The weapon objects are read by name through R.Get; any that is not a Component is
            // skipped.
            var handler = R.Get(unit.Data, "weaponHandler");
            foreach (string name in new[] { "leftWeapon", "rightWeapon" })
            {
                var weapon = R.Get(handler, name) as Component;
                if (weapon)
                    foreach (var collider in weapon.GetComponentsInChildren<Collider>(true))
                    {
                        weapons.Add(collider);
                        weaponStates.Add(collider.enabled);
                        collider.enabled = false;
                    }
            }
            hidden = true;
        }

        private void AddPhysicalHull()
        {
            // A coarse 8×12 version of the same surface serves as the convex collider.
            hull = new Mesh { name = "Cocoon_ConvexCollisionHull" };
            BuildMesh(hull, 8, 12);
            collisionShell = new GameObject("Marvel_CocoonCollision");
            collisionShell.transform.SetParent(unit.Main.transform, false);
            collider = collisionShell.AddComponent<MeshCollider>();
            collider.convex = true;
            collider.sharedMesh = hull;
            // Collisions with every collider under the unit are ignored so the hull does not fight
            // the body it encloses; the check excludes the hull itself.
            foreach (var collider in unit.Unit.GetComponentsInChildren<Collider>())
                if (collider != this.collider)
                    Physics.IgnoreCollision(this.collider, collider, true);

            foreach (var body in unit.Bodies)
                if (body && body != unit.Main && !body.isKinematic)
                {
                    var strand = WebPhysicsSystem.For(unit).Gather(unit, body, unit.Main,
                        unit.Main.transform.InverseTransformPoint(body.position), .06f * unit.Scale,
                        end - Time.time);
                    if (strand != null)
                    {
                        strand.MaxLinearVelocity = 24f;
                        strand.MaxAcceleration = 35f;
                        envelope.Add(strand);
                    }
                }
            physical = true;
        }

        /// <summary>
        /// Returns false without side effects unless the hull exists, the cocoon is live, the main
        /// body is dynamic and the enemy is alive.
        /// </summary>
        internal bool Throw(UnitRef hero, UnitRef enemy)
        {
            if (!physical || stopped || !unit.Main || unit.Main.isKinematic ||
                hero == null || enemy == null || !enemy.Alive)
                return false;
            ReleaseRopes();
            shooter = hero;
            launched = true;
            stuck = false;
            Vector3 target = enemy.Torso ? enemy.Torso.position : enemy.Position;
            float travelSpeed = WebPhysicsRules.ThrowSpeed(unit.Main.mass, hero.Main.mass);
            // Flight time is distance / speed clamped to 0.15–0.8 s; velocity adds −g·t/2 so
            // gravity brings it onto the target. Distance 8 at speed 20 gives t=0.4, 20 horizontal
            // plus 1.96 upward, clamped back to magnitude 20.
            float time = Mathf.Clamp(Vector3.Distance(target, unit.Position) / travelSpeed,
                .15f, .8f);
            Vector3 velocity = (target - unit.Position) / time -
                Physics.gravity * time * .5f;
            velocity = Vector3.ClampMagnitude(velocity, travelSpeed);
            foreach (var body in unit.Bodies)
                if (body && !body.isKinematic)
                {
                    body.velocity = velocity;
                    // Spin is about the axis perpendicular to both the cocoon axis and the travel
                    // direction, at most 5 rad/s.
                    body.angularVelocity = Vector3.Cross(axis, velocity.normalized) * 5f;
                }
            // launched is already true, so the new limb strands get the looser launch limits.
            GatherLimbs();
            return true;
        }

        private void Impact(Collision c)
        {
            if (stopped || !physical)
                return;
            var other = World.Get(c.collider);
            // hitUnits.Add is tested last, so an id is stored only when every other condition
            // holds and the count is below three.
            if (shooter != null && other != null && other != unit && other.Team != shooter.Team &&
                other.Alive && c.relativeVelocity.magnitude > 3f && hitUnits.Count < 3 && hitUnits.Add(other.Id))
            {
                Vector3 direction = unit.Main.velocity.normalized;
                other.Damage(60f, direction, shooter);
                WebStatus.For(other).SuspendBalance(1.2f);
                other.AddVelocity(direction * 5f, 6f);
            }
            // The first contact with a non-unit collider after launch casts from the centre toward
            // the contact, up to 3 × Scale, and pins the cocoon there for at most 3 s or the
            // remaining time.
            if (launched && !stuck && other == null && c.contacts.Length > 0)
            {
                var contact = c.contacts[0];
                if (WebSurfaces.Cast(unit.Position, contact.point - unit.Position,
                    3f * unit.Scale, out RaycastHit surface, false))
                {
                    var anchor = WebPhysicsSystem.For(unit).Pin(unit, unit.Main, surface,
                        .3f * unit.Scale, Mathf.Min(3f, end - Time.time), true);
                    if (anchor != null)
                    {
                        anchor.MaxAcceleration = 35f;
                        ropes.Add(anchor);
                        stuck = true;
                    }
                }
            }
        }

        private void FixedUpdate()
        {
            if (stopped)
                return;
            // A missing or inactive unit, the end of battle or the timer expiring all free the
            // fighter through the same Release path.
            if (unit == null || !unit.Unit || !unit.Unit.gameObject.activeInHierarchy ||
                !World.InBattle || Time.time >= end)
            {
                Release();
                return;
            }
            // Body hidden once the strands are fully revealed at 0.65 s.
            if (!hidden && Time.time >= start + .65f)
                HideBody();
            // One last Shape before the hull, so the visual and collision surfaces match;
            // LateUpdate stops reshaping after this.
            if (!physical && Time.time >= start + .85f)
            {
                Shape();
                AddPhysicalHull();
            }
            foreach (var body in unit.Bodies)
                if (body && !body.isKinematic)
                {
                    // Speeds are clamped each step: 12 while held, 24 once thrown, spin to 8.
                    body.velocity = Vector3.ClampMagnitude(body.velocity, launched ? 24f : 12f);
                    body.angularVelocity = Vector3.ClampMagnitude(body.angularVelocity, 8f);
                }
        }

        private void LateUpdate()
        {
            if (stopped || !shell || unit == null || !unit.Main)
                return;
            // Reshaped at most every 0.04 s while not yet physical, so the shell tracks the moving
            // limbs.
            if (!physical && Time.time >= nextShape)
            {
                nextShape = Time.time + .04f;
                Shape();
            }
            if (hidden)
                foreach (var renderer in renderers)
                    if (renderer)
                        renderer.enabled = false;
        }

        private void ReleaseRopes()
        {
            foreach (var strand in ropes)
                strand.Release();
            ropes.Clear();
        }

        internal void Release()
        {
            // Runs once; Destroy(this) at the end triggers OnDestroy, which returns here.
            if (stopped)
                return;
            stopped = true;
            ReleaseRopes();
            foreach (var strand in envelope)
                strand.Release();
            envelope.Clear();
            for (int i = 0; i < renderers.Count; i++)
                if (renderers[i])
                    renderers[i].enabled = visibility[i];
            for (int i = 0; i < weapons.Count; i++)
                if (weapons[i])
                    weapons[i].enabled = weaponStates[i];
            foreach (var relay in relays)
                if (relay)
                {
                    relay.Hit = null;
                    Destroy(relay);
                }
            foreach (var pair in modes)
                if (pair.Key)
                    WebCollisionLease.Release(pair.Key);
            if (overrideHeld && status)
            {
                status.PhysicsOverrides = Mathf.Max(0, status.PhysicsOverrides - 1);
                overrideHeld = false;
            }
            if (olderBinding)
            {
                // A living unit gets the earlier binding back in its saved state; otherwise that
                // component is destroyed.
                if (unit != null && unit.Alive)
                    olderBinding.enabled = olderEnabled;
                else
                    Destroy(olderBinding);
            }
            if (collisionShell)
                Destroy(collisionShell);
            if (shell)
                Destroy(shell);
            if (mesh)
                Destroy(mesh);
            if (hull)
                Destroy(hull);
            if (material)
                Destroy(material);
            if (texture)
                Destroy(texture);
            Destroy(this);
        }

        private void OnDisable()
        {
            // Disabling ends the cocoon for good; re-enabling does not restart it, since stopped
            // stays true.
            Release();
        }

        private void OnDestroy()
        {
            Release();
        }
    }
}
