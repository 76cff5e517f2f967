/*
 * Energy bolts move by rigidbody and sweep a sphere between physics steps to find hits. Each bolt
 * applies a knock or an area burst, then cancels itself and tells its LokiEnergySystem to forget
 * it. LokiIllusionSystem spawns summoned units on the ground near a point, either native illusions
 * or copies of an existing unit, and attaches a LokiSummonAI to those it drives. Each summon AI
 * picks targets and fires shots in Update, moves, poses and sweeps unarmed swings in FixedUpdate,
 * and steps any copied skin in LateUpdate. It owns the meshes, materials and gear it creates and
 * destroys them once, on disable or destroy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MarvelPrototype
{
    public sealed class LokiEnergyProjectile : MonoBehaviour
    {
        /// <summary>
        /// Set from the source unit in Build; public like damage, so other components can read
        /// both.
        /// </summary>
        public Component ownUnit;
        /// <summary>
        /// Final hit damage, fixed in Build: base 84 for blasts or 65 otherwise, times the
        /// multiplier. For example, a plain bolt at .42 deals 27.3.
        /// </summary>
        public float damage;
        LokiEnergySystem system;
        UnitRef owner;
        Rigidbody body;
        SphereCollider shape;
        /// <summary>
        /// Body position at the end of the last physics step, used as the start point of the next
        /// sweep.
        /// </summary>
        Vector3 previous;
        float end;
        bool explosive;
        /// <summary>
        /// Set once the bolt has hit, expired or been handed to a reflection; every later hit test
        /// and update then does nothing.
        /// </summary>
        bool done;
        float power;

        /// <summary>
        /// Call right after adding the component. It sets stats, spawns the bolt visual, adds the
        /// rigidbody and sphere collider, and turns off collisions with every collider of the
        /// owner's teammates and of the owner's scepter bodies, so the bolt does not strike its own
        /// side at launch.
        /// </summary>
        internal void Build(
            LokiEnergySystem parent,
            UnitRef source,
            Vector3 velocity,
            bool blast,
            float multiplier
        ) {
            system = parent;
            owner = source;
            ownUnit = source.Unit;
            explosive = blast;
            power = multiplier;
            damage = (blast ? 84f : 65f) * multiplier;
            // Two-second lifetime; FixedUpdate cancels the bolt once Time.time reaches this.
            end = Time.time + 2f;
            previous = transform.position;
            LokiAssets.Part("EnergyBolt", transform).transform.localScale =
                Vector3.one * (blast ? 2f : 1f);
            body = gameObject.AddComponent<Rigidbody>();
            // Light mass and no gravity keep the bolt on a straight line at the given velocity.
            // Continuous dynamic detection reduces passing through thin colliders at speed.
            body.mass = .06f;
            body.useGravity = false;
            body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            body.velocity = velocity;
            shape = gameObject.AddComponent<SphereCollider>();
            // Blast bolts get radius .1 and a 2x visual; plain bolts get radius .035.
            shape.radius = blast ? .1f : .035f;
            // IgnoreCollision only covers colliders that exist now; units that appear later are
            // filtered by the team check in Hit.
            foreach (var ally in World.Units.Where(u => u.Team == owner.Team))
                foreach (var collider in HulkCombat.Colliders(ally))
                    Physics.IgnoreCollision(shape, collider, true);
            foreach (var form in FindObjectsOfType<LokiScepterBody>())
                if (form && form.Owner == owner)
                    foreach (var collider in form.GetComponents<Collider>())
                        Physics.IgnoreCollision(shape, collider, true);
        }

        /// <summary>
        /// Each physics step yields first to a reflection component, then checks the expiry
        /// conditions. It then sweeps a sphere from the previous position to the current body
        /// position and tests hits nearest first. This way a fast bolt that passed through a
        /// collider within one step still registers the hit.
        /// </summary>
        void FixedUpdate()
        {
            if (done) return;
            // Once a CaptainReflectedProjectile is on this object, the bolt stops updating and
            // leaves its system. Disabling here does not destroy it, because OnDisable skips
            // Cancel while that component is present.
            if (GetComponent<CaptainReflectedProjectile>()) {
                done = true;
                if (system) system.Forget(this);
                enabled = false;
                return;
            }
            // Leaving battle, a missing or dead owner, a lost body or the end of the lifetime all
            // destroy the bolt.
            if (
                !World.InBattle ||
                owner == null ||
                !owner.Alive ||
                !body ||
                Time.time >= end
            ) {
                Cancel();
                return;
            }
            var delta = body.position - previous;
            // Skips the sweep when the body moved less than .001 units (squared threshold 1e-6),
            // which would give a zero-length direction.
            if (delta.sqrMagnitude > 1e-6f) {
                // ~0 tests every layer, while trigger colliders are ignored.
                var steps = Physics.SphereCastAll(
                    previous,
                    shape.radius,
                    delta.normalized,
                    delta.magnitude,
                    ~0,
                    QueryTriggerInteraction.Ignore
                );
                // Stops at the first accepted hit, since Hit cancels the bolt. Rejected hits (own
                // side, own children) fall through to the next one.
                foreach (var step in steps.OrderBy(h => h.distance))
                    if (Hit(step.collider, step.point, step.normal)) return;
            }
            // Only reached when nothing in the sweep was accepted.
            previous = body.position;
        }

        /// <summary>
        /// Second path for contacts reported by the physics engine. The done flag keeps a sweep hit
        /// and a collision in the same step from both applying.
        /// </summary>
        void OnCollisionEnter(Collision c)
        {
            if (c.contactCount > 0)
                Hit(c.collider, c.contacts[0].point, c.contacts[0].normal);
        }

        /// <summary>
        /// Returns true when the collider ends the bolt and false when the bolt should pass
        /// through. Checks run in order: own children, the owner's scepter, teammates, friendly
        /// shields, a shield reflect for plain bolts, then damage.
        /// </summary>
        bool Hit(Collider c, Vector3 p, Vector3 n)
        {
            // Own children include the bolt visual parented in Build.
            if (done || !c || c.transform.IsChildOf(transform)) return false;
            var ownForm = c.GetComponentInParent<LokiScepterBody>();
            if (ownForm && ownForm.Owner == owner) return false;
            // Target is null for scenery, so hitting a wall still plays effects, bursts for
            // blasts, and cancels the bolt.
            var target = World.Get(c);
            if (target != null && target.Team == owner.Team)
                return false;
            var shieldContact = c.GetComponent<CaptainShieldContact>();
            if (shieldContact && shieldContact.Shield) {
                if (shieldContact.Shield.Captain.Self.Team == owner.Team)
                    return false;
                // Only plain bolts can be reflected. When TryReflect returns true, the bolt is
                // left alive and true is returned without calling Cancel.
                if (!explosive &&
                    shieldContact.Shield.TryReflect(body, transform, n)) return true;
            }
            // Blasts damage everything within radius 3.2 of the impact point whether or not a unit
            // was hit. Plain bolts knock back only the hit unit, along the flight direction.
            if (explosive) {
                HulkCombat.Burst(owner, p, 3.2f, damage, 8f, null);
                LokiEffects.Burst(p, 2.4f, LokiEffects.Blue, .45f);
            } else {
                if (target != null)
                    HulkCombat.Knock(
                        target,
                        owner,
                        body.velocity.normalized,
                        3f,
                        damage,
                        .22f
                    );
                LokiEffects.Burst(p, .45f, LokiEffects.Blue, .22f);
            }
            Cancel();
            return true;
        }

        /// <summary>
        /// Guarded by done: the first call unregisters from the system, drops the reference and
        /// destroys the GameObject; later calls do nothing.
        /// </summary>
        internal void Cancel()
        {
            if (!done) {
                done = true;
                if (system) system.Forget(this);
                system = null;
                Destroy(gameObject);
            }
        }

        /// <summary>
        /// Disabling destroys the bolt unless a reflection component has taken it over.
        /// </summary>
        void OnDisable()
        {
            if (!GetComponent<CaptainReflectedProjectile>()) Cancel();
        }
        /// <summary>
        /// Unregisters in case the object is destroyed without Cancel; after Cancel, system is null
        /// and this is skipped.
        /// </summary>
        void OnDestroy()
        {
            if (system) system.Forget(this);
        }
    }

    /// <summary>
    /// Per-hero helper that spawns summoned units for its LokiController and clears them through
    /// the summon registry by the hero's unit id.
    /// </summary>
    sealed class LokiIllusionSystem
    {
        readonly LokiController owner;

        internal LokiIllusionSystem(LokiController hero) { owner = hero; }

        /// <summary>
        /// Returns null when the hero is gone or dead, or when no ground lies within 6 units below
        /// a point 2 units above the requested position. With no original, it spawns a 150-health
        /// native illusion at scale 1. With an original, it copies that unit's blueprint, its
        /// health through LokiRules.CopyHealth, and its relative scale. Decoys expire after three
        /// seconds.
        /// </summary>
        internal UnitRef Create(
            Vector3 position,
            UnitRef original = null,
            bool decoy = false
        ) {
            RaycastHit floor;
            if (
                !owner ||
                !owner.Self.Alive ||
                !World.GroundBelow(position + Vector3.up * 2f, 6f, out floor)
            ) return null;
            var kind = original == null
                ? LokiSummonKind.Illusion
                : LokiSummonKind.EnemyCopy;
            var blueprint = original == null
                ? LokiNativeUnits.Blueprint
                : R.Get(original.Unit, "unitBlueprint");
            var health = original == null
                ? 150f
                : LokiRules.CopyHealth(original.Health);
            // Puts the spawn point .05 above the ground hit so the unit does not start inside the
            // floor.
            position.y = floor.point.y + .05f;
            // Copy scale is the original's scale relative to the hero, clamped to .65–2.4. For
            // example, an original at 3 beside a hero at 1 spawns at 2.4, and one at .5 spawns at
            // .65.
            var unit = LokiNativeUnits.Spawn(
                blueprint,
                position,
                owner.Facing,
                owner.Self.Team,
                original == null
                    ? 1f
                    : Mathf.Clamp(original.Scale / owner.Self.Scale, .65f, 2.4f),
                owner,
                kind,
                health
            );
            if (unit == null) return null;
            try {
                var model = original == null
                    ? null
                    : original.Unit.GetComponent<MarvelCharacter>();
                // Copies of units without a MarvelCharacter get no LokiSummonAI; only illusions
                // and copies of character units are driven.
                if (
                    original == null ||
                    model
                )
                {
                    unit.Unit.gameObject.AddComponent<LokiSummonAI>().Build(
                        unit,
                        owner,
                        original,
                        kind
                    );
                }
                var component = unit.Unit
                    .GetComponent<LokiSummonedUnit>();
                // Decoys set the summoned unit's End to three seconds from now.
                if (decoy) component.End = Time.time + 3f;
                LokiEffects.Burst(
                    unit.Position,
                    .65f,
                    LokiEffects.Green,
                    .3f
                );
                return unit;
            } catch (Exception error) {
                var component = unit.Unit
                    .GetComponent<LokiSummonedUnit>();
                if (component) component.Cancel();
                Launcher.WarnOnce(
                    "loki_copy_visual",
                    "Illusion setup canceled: " + error
                );
                return null;
            }
        }

        /// <summary>
        /// Places three illusions on a 2.2-unit circle around the hero, 2.1 radians apart. Heroes
        /// with odd ids turn the pattern by .8, giving angles .8, 2.9 and 5.0 instead of 0, 2.1 and
        /// 4.2. Each placement can fail on its own in Create.
        /// </summary>
        internal void CreateGroup()
        {
            for (var index = 0; index < 3; index++) {
                var angle = owner.Self.Id % 2 == 0
                    ? index * 2.1f
                    : index * 2.1f + .8f;
                Create(
                    owner.Self.Position +
                    new Vector3(
                        Mathf.Sin(angle),
                        0f,
                        Mathf.Cos(angle)
                    ) * 2.2f
                );
            }
        }

        /// <summary>
        /// Cancels the hero's registered summons by unit id; does nothing once the hero or its unit
        /// is gone.
        /// </summary>
        internal void Clear()
        {
            if (owner && owner.Self != null)
                LokiSummonRegistry.CancelOwner(owner.Self.Id);
        }
    }

    public sealed class LokiSummonAI : MonoBehaviour
    {
        internal UnitRef Self;
        LokiController owner;
        UnitRef target;
        IronManMotor motor;
        LokiVisual visual;
        PhysicalSkinRig copySkin;
        LokiScepterBody staff;
        LokiEnergySystem energy;
        /// <summary>
        /// Set only when the original has a MarvelCharacter. It selects the copied skin in
        /// BuildCopy and the web shot in Update.
        /// </summary>
        MarvelCharacterID? imitation;
        Vector3 facing;
        Vector3 previous;
        /// <summary>
        /// These three lists hold objects this summon created; Cleanup destroys them.
        /// </summary>
        readonly List<Mesh> meshes = new List<Mesh>();
        readonly List<Material> materials = new List<Material>();
        readonly List<GameObject> gear = new List<GameObject>();
        /// <summary>
        /// Next time Update picks a target again, every .12 s.
        /// </summary>
        float think;
        /// <summary>
        /// Earliest time of the next ranged shot.
        /// </summary>
        float shot;
        /// <summary>
        /// Start of the current swing. The -10 start makes the first swing available at once and
        /// keeps the swing pose inactive, since age is far past .82.
        /// </summary>
        float strikeStart = -10f;
        /// <summary>
        /// While Time.time is below this, FixedUpdate holds the body above the ground instead of
        /// walking.
        /// </summary>
        float entryUntil;
        float arcAt;
        /// <summary>
        /// Whether the current unarmed swing has already hit; limits each swing to one hit.
        /// </summary>
        bool struck;
        bool cleaned;
        float damage;

        /// <summary>
        /// Sets up the motor, look, weapon and energy system. Copies of MarvelCharacter units get a
        /// copied skin, others a LokiVisual. Damage is 22 for soldiers and 28 for other kinds
        /// without an original. For copies it is 35% of the original's weapon damage (raised to at
        /// least 100 first), clamped to 30–110. For example, 200 gives 70, 50 gives 35, and 400
        /// gives 110.
        /// </summary>
        internal void Build(
            UnitRef u,
            LokiController hero,
            UnitRef original,
            LokiSummonKind kind,
            float entry = 0f
        ) {
            Self = u;
            owner = hero;
            facing = u.Forward;
            entryUntil = Time.time + entry;
            motor = new IronManMotor(u, true);
            var originalCharacter = original == null
                ? null
                : original.Unit.GetComponent<MarvelCharacter>();
            if (originalCharacter)
                imitation = originalCharacter.CharacterID;
            // BuildCopy runs before motor.Begin and binds the skin to the motor's bone references.
            if (imitation.HasValue)
                BuildCopy(original, imitation.Value);
            else {
                visual = gameObject.AddComponent<LokiVisual>();
                visual.Build(
                    u,
                    motor,
                    kind == LokiSummonKind.Soldier
                );
            }
            energy = gameObject.AddComponent<LokiEnergySystem>();
            energy.Self = u;
            damage = original == null
                ? (kind == LokiSummonKind.Soldier ? 22f : 28f)
                : Mathf.Clamp(Mathf.Max(original.WeaponDamage, 100f) * .35f, 30f, 110f);
            // Illusions carry a scepter that also handles melee. Soldiers carry a gun as gear[0],
            // which FixedUpdate keeps at the visual's hand.
            if (kind == LokiSummonKind.Illusion) {
                var weapon = LokiAssets.Part("Scepter", null);
                staff = weapon.AddComponent<LokiScepterBody>();
                staff.Build(u);
            } else if (kind == LokiSummonKind.Soldier) {
                gear.Add(LokiAssets.Part("AlienGun", null));
            }
            motor.Begin();
            // The first ranged shot comes no sooner than half a second after spawn.
            shot = Time.time + .5f;
            // Seeds the hand position that the first unarmed swing sweeps from.
            previous = motor.Right
                ? motor.Point(motor.Right)
                : u.Position;
        }

        /// <summary>
        /// Chooses mesh files and an atlas by the copied character, reading the original's
        /// controller state at copy time for two ids. Builds a skin rig from the first mesh, then
        /// one mesh and renderer per file bound to the motor's bones. Finally it clones the
        /// original's visible attached gear into matching sockets.
        /// </summary>
        void BuildCopy(UnitRef original, MarvelCharacterID id)
        {
            // Ids not matched here fall back to the LokiMesh and LokiCape files.
            var names = id == MarvelCharacterID.SpiderMan
                ? new[] { "SpiderMesh.bin" }
                : id == MarvelCharacterID.CaptainAmerica
                    ? new[] { "CaptainMesh.bin" }
                    : id == MarvelCharacterID.Hawkeye
                        ? new[] { "HawkeyeMesh.bin" }
                        : id == MarvelCharacterID.BannerHulk
                            ? (original.Unit.GetComponent<HulkController>()?.Clock.Hulk ==
                               true
                                  ? new[] { "HulkBody.bin", "HulkRippedPants.bin" }
                                  : new[]
                                  {
                                      "BannerBody.bin",
                                      "BannerShirt.bin",
                                      "BannerPants.bin",
                                      "BannerShoes.bin"
                                  })
                            : id == MarvelCharacterID.TonyStark
                                ? new[]
                                {
                                    (original.Unit.GetComponent<IronManController>()?
                                        .Clock.Armored == true
                                        ? (original.Unit.GetComponent<IronManController>()
                                            .Clock.Buster
                                                ? "HulkbusterFull.bin"
                                                : "NanotechFull.bin")
                                        : "TonyStark.bin")
                                }
                                : id == MarvelCharacterID.Thor
                                    ? new[] { "ThorMesh.bin", "ThorCape.bin" }
                                    : id == MarvelCharacterID.BlackWidow
                                        ? new[] { "BlackWidowMesh.bin" }
                                        : new[] { "LokiMesh.bin", "LokiCape.bin" };
            var atlas = id == MarvelCharacterID.SpiderMan
                ? "SpiderSuit.png"
                : id == MarvelCharacterID.CaptainAmerica
                    ? "CaptainAtlas.png"
                    : id == MarvelCharacterID.Hawkeye
                        ? "HawkeyeAtlas.png"
                        : (id == MarvelCharacterID.BannerHulk
                            ? "HulkAtlas.png"
                            : id == MarvelCharacterID.TonyStark
                                ? "StarkAtlas.png"
                        : (id == MarvelCharacterID.Thor
                            ? "ThorAtlas.png"
                            : id == MarvelCharacterID.BlackWidow
                                ? "BlackWidowAtlas.png"
                                : "LokiAtlas.png"));
            // The first mesh file defines the rig's base.
            var first = MeshAsset.Read(names[0]);
            copySkin = new PhysicalSkinRig(
                Self,
                first,
                "LokiEnemyIllusion"
            )
            {
                CoherentBody = true
            };
            // One tinted material with faint emission, shared by every body part except
            // non-TonyStark.bin meshes of a TonyStark copy.
            var bodyMaterial = new Material(
                Shader.Find("Standard") ?? Shader.Find("Legacy Shaders/Diffuse")
            )
            {
                name = "Loki_IllusionOf_" + id,
                mainTexture = LokiAssets.ReplicaAtlas(atlas),
                color = new Color(.88f, 1f, .92f)
            };
            bodyMaterial.EnableKeyword("_EMISSION");
            bodyMaterial.SetColor(
                "_EmissionColor",
                new Color(.025f, .095f, .035f)
            );
            materials.Add(bodyMaterial);
            foreach (var name in names) {
                var copiedAsset = MeshAsset.Read(name);
                var mesh = copySkin.Mesh(
                    copiedAsset,
                    "LokiCopy_" + name
                );
                meshes.Add(mesh);
                var renderer = copySkin.Renderer(mesh, "Loki_CopySkin");
                Self.Art.Replace(renderer);
                // Those meshes use the Stark material set instead. Triangles are bucketed into 12
                // submeshes by the U coordinate of each triangle's first vertex, submesh
                // floor(U*12). For example, U .5 lands in submesh 6, and U 1.0 clamps to 11.
                if (
                    id == MarvelCharacterID.TonyStark &&
                    name != "TonyStark.bin"
                )
                {
                    StarkAssets.Ensure();
                    renderer.sharedMaterials = StarkAssets.Materials;
                    var groups = new List<int>[12];
                    for (var i = 0; i < 12; i++) groups[i] = new List<int>();
                    for (var i = 0; i < copiedAsset.Triangles.Length; i += 3) {
                        var material = Mathf.Clamp(
                            Mathf.FloorToInt(
                                copiedAsset.UV[copiedAsset.Triangles[i]].x * 12f
                            ),
                            0,
                            11
                        );
                        groups[material].AddRange(new[] {
                            copiedAsset.Triangles[i],
                            copiedAsset.Triangles[i + 1],
                            copiedAsset.Triangles[i + 2]
                        });
                    }
                    mesh.subMeshCount = 12;
                    for (var i = 0; i < 12; i++) mesh.SetTriangles(groups[i], i);
                } else renderer.sharedMaterial = bodyMaterial;
            }
            copySkin.Bind(
                motor.Torso,
                motor.Head,
                motor.Left,
                motor.Right,
                motor.FootL,
                motor.FootR
            );
            copySkin.Commit(true);
            Self.Art.CopyFrom(original);
            // Clones only enabled, active MeshRenderers named Marvel_ or Waldo_. It excludes
            // wardrobe and wobbler parts and, for a CaptainAmerica copy, shield parts, which are
            // added separately below.
            foreach (var drawn in original.Unit.GetComponentsInChildren<MeshRenderer>(true)
                .Where(r =>
                    r.enabled &&
                    r.gameObject.activeInHierarchy &&
                    (r.name.StartsWith("Marvel_") ||
                     r.name.StartsWith("Waldo_")) &&
                    !r.name.StartsWith("Marvel_Wardrobe_") &&
                    !r.name.StartsWith("Marvel_NativeWobbler_") &&
                    !(id == MarvelCharacterID.CaptainAmerica &&
                      r.name.Contains("Shield"))
                ))
            {
                var source = drawn.GetComponent<MeshFilter>();
                if (!source || !source.sharedMesh ||
                    drawn.GetComponent<LineRenderer>()) continue;
                // Without the original's art no socket can be resolved, so the remaining gear is
                // skipped.
                if (!original.Art) break;
                var socketIndex = original.Art.EquipmentSocket(drawn);
                var copiedSocket = original.Art.Socket(socketIndex);
                var copiedTarget = Self.Art.Socket(socketIndex);
                if (!copiedSocket || !copiedTarget) continue;
                var child = new GameObject("Marvel_Loki_CopiedGear");
                child.transform.SetParent(copiedTarget, false);
                // Position, rotation and scale are taken relative to the original's socket and
                // applied under the copy's socket of the same index, so the gear sits the same way
                // on the copy. Each scale divisor is at least .001.
                child.transform.localPosition = copiedSocket.InverseTransformPoint(
                    drawn.transform.position
                );
                child.transform.localRotation =
                    Quaternion.Inverse(copiedSocket.rotation) *
                    drawn.transform.rotation;
                var sourceScale = drawn.transform.lossyScale;
                var holderScale = copiedSocket.lossyScale;
                child.transform.localScale = new Vector3(
                    sourceScale.x /
                    Mathf.Max(.001f, Mathf.Abs(holderScale.x)),
                    sourceScale.y /
                    Mathf.Max(.001f, Mathf.Abs(holderScale.y)),
                    sourceScale.z /
                    Mathf.Max(.001f, Mathf.Abs(holderScale.z))
                );
                // Meshes and materials are instantiated so textures can be replaced without
                // touching the original; the clones are tracked for Cleanup.
                var mesh = Instantiate(source.sharedMesh);
                meshes.Add(mesh);
                child.AddComponent<MeshFilter>().sharedMesh = mesh;
                var copiedMaterials = drawn.sharedMaterials.Select(m => {
                    if (!m) return null;
                    var copy = new Material(m);
                    return copy;
                }).ToArray();
                foreach (var material in copiedMaterials)
                    if (material)
                    {
                        materials.Add(material);
                        if (material.mainTexture)
                            material.mainTexture =
                                LokiAssets.ReplicaTexture(
                                    material.mainTexture
                                );
                    }
                child.AddComponent<MeshRenderer>().sharedMaterials =
                    copiedMaterials;
                gear.Add(child);
            }
            // The shield comes from the captain's visual meshes, parented to the copy's grip and
            // turned -80 degrees about Y.
            if (id == MarvelCharacterID.CaptainAmerica) {
                var captain = original.Unit.GetComponent<CaptainController>();
                if (captain && captain.Visual != null &&
                    captain.Visual.Meshes.ContainsKey("Shield")) {
                    var child = new GameObject(
                        "Marvel_Loki_IllusionShield"
                    );
                    child.transform.SetParent(Self.Art.Grip(true), false);
                    HawkeyeAssets.WorldScale(child.transform, Self.Scale);
                    var mesh = Instantiate(
                        captain.Visual.Meshes["Shield"]
                    );
                    meshes.Add(mesh);
                    child.AddComponent<MeshFilter>().sharedMesh = mesh;
                    var mats = captain.Visual.Materials.Select(
                        m => new Material(m)
                    ).ToArray();
                    materials.AddRange(mats);
                    child.AddComponent<MeshRenderer>().sharedMaterials = mats;
                    child.transform.localRotation =
                        Quaternion.Euler(0f, -80f, 0f);
                    gear.Add(child);
                }
            }
        }

        /// <summary>
        /// Does nothing while cleaned up, dead, out of battle, or held or shocked by a web status.
        /// Picks the nearest enemy within 90 every .12 s. Within 2.2 x scale it starts a swing at
        /// most every 1.35 s; between 2.6 and 30 units away it shoots every 1.8 s.
        /// </summary>
        void Update()
        {
            if (cleaned || Self == null || !Self.Alive || !World.InBattle)
                return;
            var controlled = Self.Unit.GetComponent<WebStatus>();
            if (controlled && (controlled.Held || controlled.Shock)) return;
            if (Time.time >= think) {
                think = Time.time + .12f;
                target = World.Enemies(
                    Self,
                    Self.Position,
                    90f
                ).OrderBy(u => (u.Position - Self.Position).sqrMagnitude)
                    .FirstOrDefault();
            }
            if (target == null || !target.Alive) return;
            var direction = UnitRef.Flat(target.Position - Self.Position);
            if (direction.sqrMagnitude > .01f) facing = direction.normalized;
            var distance = direction.magnitude;
            // A swing here only resets timing and struck, and the scepter strikes at once. Unarmed
            // hits are swept later in FixedUpdate.
            if (distance < 2.2f * Self.Scale &&
                Time.time - strikeStart > 1.35f) {
                strikeStart = Time.time;
                struck = false;
                if (staff) staff.Strike(damage, 3, .55f);
            } else if (distance > 2.6f &&
                       distance < 30f &&
                       Time.time >= shot) {
                shot = Time.time + 1.8f;
                // Shots start at the scepter tip, else the right hand, else the unit's position.
                var source = staff ? staff.Tip
                                   : Self.RightHand
                                       ? Self.RightHand.position
                                       : Self.Position;
                // Copies imitating SpiderMan web-snare the target for .8 instead of firing; the
                // 1.8 s cooldown still applies.
                if (imitation == MarvelCharacterID.SpiderMan)
                {
                    WebEffects.Shot(
                        Self,
                        Self.RightHand,
                        target,
                        target.Torso,
                        WebMove.Snare,
                        (enemy, position) =>
                        {
                            if (enemy != null && enemy.Alive)
                                WebStatus.For(enemy).Snare(.8f);
                        }
                    );
                    return;
                }
                // A plain bolt at .42 power deals 65 x .42 = 27.3.
                energy.Fire(
                    source,
                    target,
                    false,
                    .42f
                );
            }
        }

        /// <summary>
        /// Moves and poses the body each physics step; when held or shocked it only limits the
        /// motor. Speed is 6 beyond 7 units and 3.6 beyond 2.1 x scale, otherwise zero. With no
        /// live target the distance is 0, so the unit stands still.
        /// </summary>
        void FixedUpdate()
        {
            if (cleaned || Self == null || !Self.Alive || !World.InBattle)
                return;
            var controlled = Self.Unit.GetComponent<WebStatus>();
            if (controlled && (controlled.Held || controlled.Shock))
            {
                motor.Limit();
                return;
            }
            motor.EnsureAuthority();
            var distance = target != null && target.Alive
                ? UnitRef.Flat(target.Position - Self.Position).magnitude
                : 0f;
            var speed = distance > 7f
                ? 6f
                : distance > 2.1f * Self.Scale ? 3.6f : 0f;
            RaycastHit floor;
            // During the entry window, if ground lies within 25 below, the body is held 1.05 x
            // scale above it and does not walk.
            if (Time.time < entryUntil &&
                World.GroundBelow(Self.Position, 25f, out floor))
            {
                var hovering = Self.Position;
                hovering.y = floor.point.y + 1.05f * Self.Scale;
                motor.Hover(hovering, Vector3.zero);
                motor.Stabilize(facing, 1f, 0f, false, 1f);
            }
            else
            {
                motor.Stabilize(facing, 1f, 0f, true, 1f);
                if (speed > 0f) motor.Drive(facing, speed, target);
                motor.Gait(facing, speed, 1f, false);
            }
            float age = Time.time - strikeStart;
            var body = motor.Torso ? motor.Torso.position : Self.Position;
            var lateral = Vector3.Cross(Vector3.up, facing);
            // A swing lasts .82 s: the right hand winds back beside the torso for .2 s, then
            // reaches for the target's torso. Unarmed summons sweep a sphere of radius .1 x scale
            // along the hand's path since the last step and knock the first enemy found, once per
            // swing.
            if (age >= 0f && age < .82f && target != null && target.Alive) {
                var point = age < .2f
                    ? body + lateral * .35f * Self.Scale -
                      facing * .16f * Self.Scale
                    : target.Torso ? target.Torso.position : target.Position;
                motor.Pose(motor.Right, point, 180f);
                if (!staff && !struck && age > .2f) {
                    var delta = motor.Point(motor.Right) - previous;
                    if (delta.sqrMagnitude > 1e-5f) {
                        var hits = Physics.SphereCastAll(
                            previous,
                            .1f * Self.Scale,
                            delta.normalized,
                            delta.magnitude,
                            ~0,
                            QueryTriggerInteraction.Ignore
                        ).OrderBy(h => h.distance);
                        foreach (var hit in hits) {
                            var struckUnit = World.Get(hit.collider);
                            if (struckUnit != null &&
                                struckUnit.Team != Self.Team) {
                                struck = true;
                                HulkCombat.Knock(
                                    struckUnit,
                                    Self,
                                    facing,
                                    3f,
                                    damage,
                                    .25f
                                );
                                break;
                            }
                        }
                    }
                }
            } else motor.HandsDown(facing);
            // Updated every step so the next sweep starts from the current hand point.
            if (motor.Right) previous = motor.Point(motor.Right);
            if (staff) {
                staff.Grip = motor.Point(motor.Right);
                // The scepter points at the target, waving by sin(age*6)*32 degrees during a swing
                // and resting at 55 degrees otherwise.
                staff.Pose = Quaternion.LookRotation(
                    target != null
                        ? (target.Position - staff.Grip).normalized
                        : facing
                ) * Quaternion.Euler(
                    age < .82f
                        ? Mathf.Sin(age * 6f) * 32f
                        : 55f,
                    0f,
                    0f
                );
            }
            // Only LokiVisual bodies hold gear[0] in hand. Copies keep their cloned gear in
            // sockets, and illusions have no gear entry.
            if (visual && gear.Count > 0) {
                gear[0].transform.position = visual.Hand(false);
                gear[0].transform.rotation = Quaternion.LookRotation(
                    target != null
                        ? (target.Position - gear[0].transform.position)
                            .normalized
                        : facing
                );
                HawkeyeAssets.WorldScale(gear[0].transform, Self.Scale);
            }
            // Every .65 s, units flagged as illusions show a short green arc.
            if (Time.time >= arcAt) {
                arcAt = Time.time + .65f;
                var component = Self.Unit.GetComponent<LokiSummonedUnit>();
                if (component && component.IsLokiIllusion)
                    LokiEffects.Arc(
                        Self.Position + Vector3.left * .15f * Self.Scale,
                        Self.Position + Vector3.up * .5f * Self.Scale,
                        LokiEffects.Green,
                        .15f,
                        .018f
                    );
            }
            motor.Limit();
        }

        /// <summary>
        /// Steps the copied skin after animation, only while the unit's Main is set.
        /// </summary>
        void LateUpdate() {
            if (
                copySkin != null &&
                Self != null &&
                Self.Main
            ) copySkin.Step(Self.Scale, 1f, 0f, 0f);
        }

        /// <summary>
        /// Runs once, from whichever of OnDisable or OnDestroy comes first. It disposes the
        /// scepter, clears the energy system, disposes the motor (passing whether the unit is
        /// alive) and the skin, then destroys the gear and every cloned mesh and material.
        /// </summary>
        void Cleanup()
        {
            if (cleaned) return;
            cleaned = true;
            if (staff) staff.Dispose();
            if (energy) energy.Clear();
            if (motor != null)
                motor.Dispose(
                    Self != null && Self.Alive,
                    false
                );
            if (copySkin != null) copySkin.Dispose();
            copySkin = null;
            foreach (var g in gear) if (g) Destroy(g);
            gear.Clear();
            foreach (var m in meshes) if (m) Destroy(m);
            foreach (var m in materials) if (m) Destroy(m);
        }

        void OnDisable() { Cleanup(); }
        void OnDestroy() { Cleanup(); }
    }
}
