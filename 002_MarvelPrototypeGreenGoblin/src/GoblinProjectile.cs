/*
 * Pumpkin bombs, razor bats and glider-gun tracers, each built in a single static Throw or Fire
 * call that creates the GameObject, its components and its starting state. Bombs and bats join the
 * shared Live list in Register and leave it in OnDestroy, so CountOf and ClearAll only see
 * projectiles still in the scene. PumpkinBomb flies on a Rigidbody and hands area damage to the
 * shared Blast. RazorBat moves itself with sphere sweeps each physics step. GoblinTracer hits
 * instantly by raycast and leaves a short line. Bombs, bats and tracers destroy themselves once
 * GoblinWorld.InBattle turns false.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MarvelPrototype.GreenGoblin
{
    /// <summary>What the glider throws: exploding pumpkins, and the Razor Bat — a blade that flies true and pierces up to three
    /// bodies a throw.</summary>
    public abstract class GoblinProjectile : MonoBehaviour
    {
        /// <summary>
        /// Team and OwnerId are copied from the owner at throw time, so friend checks and per-owner
        /// counts keep using those values.
        /// </summary>
        internal GUnit Owner;
        internal int Team;
        internal int OwnerId;
        /// <summary>
        /// Time of Register. It drives the bomb's 0.06 s arming delay, the bat's 0.5 s steering
        /// window and the bat's spin angle.
        /// </summary>
        protected float born;
        /// <summary>
        /// A single static list shared by every projectile type and every owner.
        /// </summary>
        internal static readonly List<GoblinProjectile> Live = new List<GoblinProjectile>();

        /// <summary>
        /// Must run right after AddComponent: until then Team and OwnerId are 0 and born is 0.
        /// </summary>
        internal void Register(GUnit owner)
        {
            Owner = owner; Team = owner.Team; OwnerId = owner.Id; born = Time.time;
            GoblinProjectile.Live.Add(this);
        }
        protected virtual void OnDestroy()
        {
            GoblinProjectile.Live.Remove(this);
        }

        /// <summary>
        /// Running totals, only ever incremented. Exploded counts in Explode, BladeHits counts per
        /// unit a bat cuts, and Thrown counts in each Throw.
        /// </summary>
        internal static int Exploded, BladeHits, Thrown;

        /// <summary>
        /// Counts only this owner's PumpkinBombs; bats are ignored. Destroyed entries fail the
        /// Unity null check and are skipped.
        /// </summary>
        internal static int CountOf(int ownerId)
        {
            int n = 0;
            foreach (GoblinProjectile p in GoblinProjectile.Live) if (p && p.OwnerId == ownerId && p is PumpkinBomb) n++;
            return n;
        }

        /// <summary>
        /// Object.Destroy is deferred, so Clear empties the list now rather than waiting for each
        /// OnDestroy to remove itself.
        /// </summary>
        internal static void ClearAll()
        {
            foreach (GoblinProjectile p in GoblinProjectile.Live.ToArray()) if (p) Object.Destroy(p.gameObject);
            GoblinProjectile.Live.Clear();
        }

        /// <summary>A bomb leaving the launcher must not strike whoever threw it.</summary>
        internal void IgnoreOwner(Collider own)
        {
            // Covers all of the thrower's colliders, inactive ones included, and the colliders on
            // every same-team glider, not just the thrower's own.
            if (Owner != null && Owner.Unit)
                foreach (Collider c in Owner.Unit.GetComponentsInChildren<Collider>(true))
                    if (c) Physics.IgnoreCollision(own, c, true);
            foreach (GoblinGlider g in GoblinGlider.All)
                if (g && g.Team == Team)
                    foreach (Collider c in g.GetComponents<Collider>())
                        Physics.IgnoreCollision(own, c, true);
        }

        /// <summary>Ragdoll limbs and glider blades around a blast. Falloff is measured to the nearest body, so a limb close to the
        /// pumpkin is hurt even when the unit's own transform is not.</summary>
        internal static int Blast(Vector3 center, float radius, float damage, float force, GUnit source, int team)
        {
            // The search reaches 1.5 past the radius because falloff is measured to the nearest
            // body, which can sit closer than the unit's Position. The done set keeps a unit
            // returned twice from being damaged twice.
            int struck = 0;
            HashSet<int> done = new HashSet<int>();
            foreach (GUnit u in GoblinWorld.Enemies(team, center, radius + 1.5f))
            {
                if (!done.Add(u.Id)) continue;
                float fall = GoblinRules.Falloff(Distance(u, center), radius);
                if (fall <= 0f) continue;
                // The push direction is flattened so it never points down. Within 0.1 m of the
                // centre (squared length under 0.01) it falls back to straight up.
                Vector3 way = u.Position - center; way.y = Mathf.Max(0f, way.y);
                way = way.sqrMagnitude < 0.01f ? Vector3.up : way.normalized;
                // Damage is credited to the source only while the source's unit still exists.
                u.Damage(damage * fall, way, source != null && source.Unit ? source : null);
                // Lift is added before normalising: a horizontal (1,0,0) becomes about
                // (0.876,0.482,0), then it is scaled by force times falloff.
                u.Push((way + Vector3.up * 0.55f).normalized * force * fall, force);
                struck++;
            }
            // Only enemy gliders that are mounted are hit. They take 80% of the falloff damage,
            // measured from the glider's transform, and are not included in the returned count.
            foreach (GoblinGlider g in GoblinGlider.All.ToArray())
                if (g && g.Team != team && g.Mounted)
                {
                    float fall = GoblinRules.Falloff(Vector3.Distance(g.transform.position, center), radius);
                    if (fall > 0f) g.Damage(damage * fall * 0.8f, "blast");
                }
            return struck;
        }

        private static float Distance(GUnit u, Vector3 c)
        {
            // Returns the smallest of the distances to Position and to each live rigidbody's
            // centre of mass.
            float best = Vector3.Distance(u.Position, c);
            foreach (Rigidbody b in u.Bodies) if (b) { float d = Vector3.Distance(b.worldCenterOfMass, c); if (d < best) best = d; }
            return best;
        }
    }

    /// <summary>A pumpkin bomb in flight — a marble with fire in it, falling under the shared gravity, blasting on impact or fuse.</summary>
    public sealed class PumpkinBomb : GoblinProjectile
    {
        private Rigidbody body;
        private SphereCollider shape;
        private Light fuse;
        private float fuseEnd;
        private float damage, radius, force;
        private bool exploded;
        private GameObject sparks;

        internal static PumpkinBomb Throw(GUnit owner, Vector3 from, Vector3 velocity, float scale)
        {
            GameObject go = GoblinPack.Get("PumpkinBomb.bin").Part("Bomb", null, "Goblin_PumpkinBomb");
            // The diameter scales linearly but the blast radius scales with the square root. At
            // scale 4 the bomb is four times wider, yet its radius is only doubled.
            float diameter = GoblinRules.BombDiameter * scale;
            go.transform.localScale = Vector3.one * diameter;
            // Falls back to forward when the velocity is near zero, since LookRotation needs a
            // non-zero direction.
            go.transform.SetPositionAndRotation(from, Quaternion.LookRotation(velocity.sqrMagnitude > 0.01f ? velocity : Vector3.forward));
            PumpkinBomb bomb = go.AddComponent<PumpkinBomb>();
            bomb.Register(owner);
            bomb.damage = GoblinRules.BombDamage;
            bomb.radius = GoblinRules.BombRadius * Mathf.Sqrt(scale);
            bomb.force = GoblinRules.BombForce;
            bomb.fuseEnd = Time.time + GoblinRules.BombFuse;

            bomb.shape = go.AddComponent<SphereCollider>();
            // This radius is in local units, so the real size follows localScale. Continuous
            // dynamic detection keeps a fast bomb from passing through thin colliders between
            // steps.
            bomb.shape.radius = 0.45f;
            bomb.body = go.AddComponent<Rigidbody>();
            bomb.body.mass = 0.8f;
            bomb.body.drag = 0.02f;
            bomb.body.interpolation = RigidbodyInterpolation.Interpolate;
            bomb.body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            // Needs the collider to exist first, and is done before the first physics step can
            // register contact with the thrower.
            bomb.IgnoreOwner(bomb.shape);
            bomb.body.velocity = velocity;
            bomb.body.angularVelocity = UnityEngine.Random.onUnitSphere * 6f;

            GameObject lit = new GameObject("Goblin_BombFuse");
            lit.transform.SetParent(go.transform, false);
            lit.transform.localPosition = new Vector3(0f, 0.55f, 0f);
            bomb.fuse = lit.AddComponent<Light>();
            bomb.fuse.type = LightType.Point; bomb.fuse.color = new Color(0.5f, 1f, 0.15f);
            bomb.fuse.range = 1.6f * scale; bomb.fuse.intensity = 1.6f;
            // The sparks are parented to the fuse light and outlive the fuse by 0.5 s. Explode
            // destroys them early.
            bomb.sparks = GoblinVfx.Spawn(GoblinFx.Fire, lit.transform.position, 0.12f * scale, GoblinRules.BombFuse + 0.5f, lit.transform, true);
            GoblinProjectile.Thrown++;
            return bomb;
        }

        private void FixedUpdate()
        {
            // After Explode the object is only waiting for its deferred destroy.
            if (exploded) return;
            if (!GoblinWorld.InBattle) { Object.Destroy(gameObject); return; }
            // The light pulses faster as the fuse runs out.
            if (fuse) fuse.intensity = 1.2f + Mathf.PingPong(Time.time * (fuseEnd - Time.time < 0.8f ? 16 : 5), 1.4f);
            // A bomb that drops below y = -200, for example off the map, explodes instead of
            // falling forever.
            if (Time.time >= fuseEnd || transform.position.y < -200f) Explode();
        }

        private void OnCollisionEnter(Collision c)
        {
            // Contacts in the first 0.06 s after throwing are ignored.
            if (Time.time - born < 0.06f) return;
            GUnit struck = c != null ? GoblinWorld.Get(c.collider) : null;
            // Touching a teammate does not detonate the bomb. Any non-unit collider, such as the
            // ground, does.
            if (struck != null && struck.Team == Team) return;
            Explode();
        }

        internal void Explode()
        {
            // Both the fuse and a collision can call this, and the flag makes only the first call
            // count.
            if (exploded) return;
            exploded = true; GoblinProjectile.Exploded++;
            Vector3 at = transform.position;
            GoblinVfx.Spawn(GoblinFx.Explosion, at, radius / 3.2f, 2.5f);
            GoblinVfx.Spawn(GoblinFx.Fire, at, radius / 5f, 1.2f);
            GoblinProjectile.Blast(at, radius, damage, force, Owner, Team);
            if (sparks) Object.Destroy(sparks);
            Object.Destroy(gameObject);
        }
    }

    /// <summary>The Razor Bat — a small blade swept through the world each physics step. It pierces up to three bodies, then
    /// clatters out of reach.</summary>
    public sealed class RazorBat : GoblinProjectile
    {
        private Vector3 velocity;
        private float radius;
        private float end;
        private int pierced;
        private GUnit target;               // the unit the first half second of flight curves towards
        internal static RazorBat Throw(GUnit owner, Vector3 from, Vector3 direction, GUnit target, float scale)
        {
            GameObject go = GoblinPack.Get("GoblinProps.bin").Part("RazorBat", null, "Goblin_RazorBat");
            go.transform.localScale = Vector3.one * (0.34f * scale);
            go.transform.position = from;
            RazorBat b = go.AddComponent<RazorBat>();
            b.Register(owner);
            // The bat always flies at BladeSpeed, whatever the length of the given direction.
            b.velocity = direction.normalized * GoblinRules.BladeSpeed;
            b.radius = 0.16f * scale; b.end = Time.time + 2.2f;
            b.target = target;
            GoblinProjectile.Thrown++;
            return b;
        }

        /// <summary>
        /// Negative means in flight. Once set, the bat stays put and is destroyed 1.2 s later.
        /// </summary>
        private float stuckAt = -1f;
        private readonly HashSet<int> struck = new HashSet<int>();
        /// <summary>
        /// One static 24-slot buffer serves every bat. Hits past 24 in a single sweep are dropped.
        /// </summary>
        private static readonly RaycastHit[] hits = new RaycastHit[24];

        // Simulated by hand rather than by a physics rigidbody.
        private void FixedUpdate()
        {
            if (!GoblinWorld.InBattle) { Object.Destroy(gameObject); return; }
            if (stuckAt >= 0f)            // buried in something it did not kill — let it clatter down out of the way
            { if (Time.time - stuckAt > 1.2f) Object.Destroy(gameObject); return; }
            if (Time.time > end) { Object.Destroy(gameObject); return; }
            if (target != null && target.Alive && Time.time - born < 0.5f)
            {
                // A gentle turn towards the target. It only steers inside the first half a second, so a thrown bat still flies
                // true the rest of the way.
                Vector3 toward = (target.Chest - transform.position).normalized * velocity.magnitude;
                // The turn is capped at 2.5 rad/s and the speed is kept. At 0.02 s per step that
                // is 0.05 rad per step, and at most 1.25 rad over the half second.
                velocity = Vector3.RotateTowards(velocity, toward, Time.fixedDeltaTime * 2.5f, 0f);
            }

            float step = velocity.magnitude * Time.fixedDeltaTime;
            Vector3 way = velocity.normalized;
            Vector3 from = transform.position;
            // Every collider the sweep passed this step, nearest first.
            int count = Physics.SphereCastNonAlloc(from, radius, way, hits, step, ~0, QueryTriggerInteraction.Ignore);
            float clear = step;
            bool blocked = false;
            // SphereCastNonAlloc does not return hits in order, so they are sorted by distance
            // before the blade decides where it stops.
            System.Array.Sort(hits, 0, count, HitOrder.Instance);
            for (int i = 0; i < count; i++)
            {
                RaycastHit h = hits[i];
                // The thrower's own colliders are passed through.
                if (!h.collider || (Owner != null && Owner.Owns(h.collider))) continue;
                GoblinGlider glider = h.collider.GetComponentInParent<GoblinGlider>();
                if (glider)
                {
                    // Each glider is damaged once per bat, for 80% of blade damage. The hit adds
                    // to pierced, but the glider never stops the bat.
                    if (glider.Team != Team && glider.Mounted && struck.Add(glider.GetInstanceID()))
                    { glider.Damage(GoblinRules.BladeDamage * 0.8f, "razor bat"); pierced++; }
                    continue;
                }
                // Other projectiles are flown through.
                if (h.collider.GetComponentInParent<GoblinProjectile>()) continue;
                GUnit unit = GoblinWorld.Get(h.collider);
                if (unit != null)
                {
                    // Teammates, dead units and units this bat already cut are passed through.
                    if (unit.Team == Team || !unit.Alive || !struck.Add(unit.Id)) continue;
                    unit.Damage(GoblinRules.BladeDamage, way, Owner != null && Owner.Unit ? Owner : null);
                    unit.Push(way * 3f + Vector3.up, 4f);
                    GoblinProjectile.BladeHits++;
                    // On the third pierce, counting any gliders, the bat stops at that hit.
                    // Setting end to now makes the next step destroy it.
                    if (++pierced >= 3) { clear = h.distance; end = Time.time; break; }
                    continue;
                }
                // Scenery (or anything not a unit): the blade does not travel through it
                if (GoblinWorld.UnitType != null && h.collider.GetComponentInParent(GoblinWorld.UnitType)) continue;
                clear = h.distance; blocked = true;
                break;
            }
            // clear is the full step unless a blocking hit or the third pierce cut the move short.
            transform.position = from + way * clear;
            // Spins 1500 degrees per second about its local up axis while flying.
            transform.rotation = Quaternion.LookRotation(way) * Quaternion.Euler(0f, (Time.time - born) * 1500f, 0f);
            // Blocked bats stop spinning and point along their last direction of travel.
            if (blocked) { stuckAt = Time.time; transform.rotation = Quaternion.LookRotation(way); }
        }

        private sealed class HitOrder : IComparer<RaycastHit>
        {
            /// <summary>
            /// A single shared comparer, so sorting does not allocate a new one.
            /// </summary>
            internal static readonly HitOrder Instance = new HitOrder();
            public int Compare(RaycastHit a, RaycastHit b) { return a.distance.CompareTo(b.distance); }
        }
    }

    /// <summary>A visible tracer for the glider's gun.</summary>
    public sealed class GoblinTracer : MonoBehaviour
    {
        private LineRenderer line;
        private float end;
        internal static void Fire(GUnit owner, Vector3 from, Vector3 aim, float range)
        {
            Vector3 direction = aim.normalized;
            Vector3 to = from + direction * range;
            RaycastHit hit = default(RaycastHit);
            bool any = false;
            // RaycastAll returns hits in no set order, so the nearest valid hit is kept by hand.
            // The thrower, projectiles and same-team gliders are skipped.
            foreach (RaycastHit h in Physics.RaycastAll(from, direction, range, ~0, QueryTriggerInteraction.Ignore))
            {
                if (!h.collider || owner.Owns(h.collider) || h.collider.GetComponentInParent<GoblinProjectile>()) continue;
                GoblinGlider own = h.collider.GetComponentInParent<GoblinGlider>();
                if (own && own.Team == owner.Team) continue;
                if (!any || h.distance < hit.distance) { hit = h; any = true; }
            }
            if (any)
            {
                to = hit.point;
                GoblinGlider glider = hit.collider.GetComponentInParent<GoblinGlider>();
                GUnit unit = GoblinWorld.Get(hit.collider);
                // An enemy glider takes priority over the unit, so a hit on a glider collider
                // damages only the glider.
                if (glider && glider.Team != owner.Team) glider.Damage(GoblinRules.GunDamage, "glider gun");
                else if (unit != null && unit.Team != owner.Team) unit.Damage(GoblinRules.GunDamage, direction, owner);
            }
            GameObject tag = new GameObject("Goblin_Tracer");
            GoblinTracer trace = tag.AddComponent<GoblinTracer>();
            trace.line = tag.AddComponent<LineRenderer>();
            trace.line.sharedMaterial = GoblinAssets.Glow();
            // The line ends at the hit point, or at full range if nothing was hit, and lives for
            // 0.06 s.
            trace.line.positionCount = 2; trace.line.SetPosition(0, from); trace.line.SetPosition(1, to);
            trace.line.widthMultiplier = 0.035f; trace.line.startColor = new Color(1f, 0.95f, 0.4f); trace.line.endColor = new Color(0.6f, 1f, 0.2f, 0.4f);
            trace.line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            trace.end = Time.time + 0.06f;
        }

        private void Update() { if (Time.time >= end || !GoblinWorld.InBattle) Object.Destroy(gameObject); }
    }
}
