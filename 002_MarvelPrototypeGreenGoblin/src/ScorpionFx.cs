/*
 * Builds glowing sphere visuals and attaches self-timed damage components to units. An acid glob
 * is launched by AcidGlob.Fire and swept each physics step. On impact it damages the unit it hits,
 * starts an AcidBurn and may spawn an AcidPuddle. ScorpionPoison.Apply attaches or refreshes a
 * stacking poison that also raises rigidbody drag. Each effect destroys itself when its timer runs
 * out or its victim is gone, and globs and puddles also go when the battle ends. Static Live lists
 * let ClearAll remove every glob and puddle, and static counters tally fired, hit, applied and
 * ticked events.
 */
using System.Linq;
using UnityEngine;

namespace MarvelPrototype.GreenGoblin
{
    internal static class ScorpionFx
    {
        static Mesh sphere;
        static MaterialPropertyBlock block;

        internal static Transform Ball(string name, Color color, float size)
        {
            // The first call creates a throwaway primitive only to take its built-in sphere mesh,
            // then discards the helper object; every later ball shares that mesh.
            if (!sphere)
            {
                var g = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                sphere = g.GetComponent<MeshFilter>().sharedMesh;
                Object.Destroy(g);
            }
            var o = new GameObject(name);
            o.AddComponent<MeshFilter>().sharedMesh = sphere;
            var r = o.AddComponent<MeshRenderer>();
            r.sharedMaterial = GoblinAssets.Glow();
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            Tint(r, color);
            o.transform.localScale = Vector3.one * size;
            return o.transform;
        }

        /// <summary>
        /// One static property block is reused. Reading the renderer's current block first keeps
        /// its other overrides, and writing both colour names covers whichever one the glow
        /// material reads.
        /// </summary>
        internal static void Tint(Renderer r, Color c)
        {
            if (block == null) block = new MaterialPropertyBlock();
            r.GetPropertyBlock(block);
            block.SetColor("_TintColor", c);
            block.SetColor("_Color", c);
            r.SetPropertyBlock(block);
        }
    }

    /// <summary>Renewable poison on a target: damage per second, a visible green pulse and a
    /// movement slow only while it is applied.</summary>
    public sealed class ScorpionPoison : MonoBehaviour
    {
        internal GUnit Victim;
        internal GUnit Source;
        internal int Stacks;
        internal float Until;
        float next;
        Transform pulse;
        readonly System.Collections.Generic.Dictionary<Rigidbody, float> drag =
            new System.Collections.Generic.Dictionary<Rigidbody, float>();
        internal static int Applied;
        internal static int Ticks;

        /// <summary>
        /// Reapplying reuses the existing component, so each sting adds one stack up to the
        /// truncated cap and restarts the timer from now. With a cap of 5, a sixth sting leaves
        /// Stacks at 5.
        /// </summary>
        internal static void Apply(GUnit victim, GUnit source)
        {
            if (victim == null || !victim.Unit || !victim.Alive || source == null || victim.Team == source.Team) return;
            var o = victim.Unit.GetComponent<ScorpionPoison>() ?? victim.Unit.gameObject.AddComponent<ScorpionPoison>();
            o.Victim = victim;
            o.Source = source;
            o.Stacks = Mathf.Min((int)ScorpionRules.PoisonStacks, o.Stacks + 1);
            o.Until = Time.time + ScorpionRules.PoisonSeconds;
            o.Slow(true);
            Applied++;
        }

        /// <summary>
        /// Drag is recorded once per rigidbody, so repeated stings never compound the slow. At
        /// PoisonSlow 0.35 each body gains 1.4 drag. Turning it off restores the recorded values,
        /// even for bodies that are still alive.
        /// </summary>
        void Slow(bool on)
        {
            if (Victim == null) return;
            if (on)
            {
                foreach (var b in Victim.Bodies)
                    if (b && !drag.ContainsKey(b))
                    {
                        drag[b] = b.drag;
                        b.drag += ScorpionRules.PoisonSlow * 4f;
                    }
            }
            else
            {
                foreach (var kv in drag)
                    if (kv.Key) kv.Key.drag = kv.Value;
                drag.Clear();
            }
        }

        /// <summary>
        /// next starts at 0, so the first tick lands on the first frame. Each half-second tick
        /// deals PoisonDps × Stacks × 0.5; at 45 dps and 3 stacks that is 67.5 per tick, or 135 per
        /// second.
        /// </summary>
        void Update()
        {
            if (Victim == null || !Victim.Unit || !Victim.Alive || Time.time > Until)
            {
                Destroy(this);
                return;
            }
            if (Time.time >= next)
            {
                next = Time.time + 0.5f;
                Ticks++;
                Victim.Damage(ScorpionRules.PoisonDps * Stacks * 0.5f, Vector3.up, Source);
                if (!pulse) pulse = ScorpionFx.Ball("Scorpion_PoisonPulse",
                    new Color(0.25f, 1f, 0.2f, 0.55f), 0.18f);
                pulse.position = Victim.Chest;
                pulse.localScale = Vector3.one * (0.14f + 0.05f * Stacks);
            }
            if (pulse)
            {
                // k ramps from 0 to 1 twice per second, so the pulse grows to 1.6 times its base
                // size and then snaps back.
                float k = Mathf.Repeat(Time.time * 2f, 1f);
                pulse.localScale = Vector3.one * (0.12f + 0.06f * Stacks) * (1f + 0.6f * k);
                pulse.position = Victim.Chest;
            }
        }

        /// <summary>
        /// Runs after Destroy(this) in Update, so expiry and victim death both restore drag and
        /// remove the pulse.
        /// </summary>
        void OnDestroy()
        {
            Slow(false);
            if (pulse) Destroy(pulse.gameObject);
        }
    }

    /// <summary>Acid Shot projectile: falls under gravity and stops at the first collider that
    /// is not the Scorpion's own body, an ally or another glob. Impact damages a unit it hits
    /// and may leave a puddle.</summary>
    public sealed class AcidGlob : MonoBehaviour
    {
        internal static readonly System.Collections.Generic.List<AcidGlob> Live =
            new System.Collections.Generic.List<AcidGlob>();
        internal GUnit Owner;
        internal MeshyBody OwnerBody;
        internal Vector3 Velocity;
        float dieAt;
        Vector3 prev;
        internal static int Fired;
        internal static int Hits;

        /// <summary>
        /// A glob lives at most 3 seconds; Live holds it until OnDestroy.
        /// </summary>
        internal static void Fire(GUnit owner, MeshyBody body, Vector3 from, Vector3 velocity)
        {
            var t = ScorpionFx.Ball("Scorpion_AcidGlob", new Color(0.75f, 1f, 0.15f, 0.8f), 0.16f);
            t.position = from;
            var g = t.gameObject.AddComponent<AcidGlob>();
            g.Owner = owner;
            g.OwnerBody = body;
            g.Velocity = velocity;
            g.dieAt = Time.time + 3f;
            g.prev = from;
            Live.Add(g);
            Fired++;
        }

        /// <summary>
        /// Shared buffer: only the first 16 colliders a sweep reports are considered.
        /// </summary>
        static readonly RaycastHit[] hits = new RaycastHit[16];

        /// <summary>
        /// Velocity is updated before position, and the sphere is swept from the last position to
        /// the new one. A glob therefore cannot pass through a collider between steps.
        /// </summary>
        void FixedUpdate()
        {
            if (Time.time > dieAt || !GoblinWorld.InBattle)
            {
                Destroy(gameObject);
                return;
            }
            float dt = Time.fixedDeltaTime;
            Velocity += Physics.gravity * dt;
            Vector3 next = transform.position + Velocity * dt;
            var delta = next - prev;
            float len = delta.magnitude;
            if (len > 0.0001f)
            {
                int n = Physics.SphereCastNonAlloc(prev, 0.08f, delta / len, hits, len, ~0,
                    QueryTriggerInteraction.Ignore);
                RaycastHit best = default, h;
                float bestDist = float.MaxValue;
                for (int i = 0; i < n; i++)
                {
                    h = hits[i];
                    // Cast results are not ordered, so the nearest hit that passes the filters
                    // below wins.
                    if (!h.collider || h.distance >= bestDist) continue;
                    if (OwnerBody && OwnerBody.IsOwn(h.collider)) continue;
                    var u = GoblinWorld.Get(h.collider);
                    if (u != null && Owner != null && u.Team == Owner.Team) continue;
                    if (h.collider.GetComponentInParent<AcidGlob>()) continue;
                    bestDist = h.distance;
                    best = h;
                }
                if (bestDist < float.MaxValue)
                {
                    Impact(best);
                    return;
                }
            }
            transform.position = next;
            prev = next;
        }

        /// <summary>
        /// A living unit takes AcidDamage along the flight direction and starts burning. The ground
        /// probe starts at the unit's position (range 3), or 0.2 off the struck surface (range
        /// 0.6). A puddle is spawned only on ground whose normal has y above 0.6, that is, a slope
        /// under about 53°.
        /// </summary>
        void Impact(RaycastHit h)
        {
            var u = GoblinWorld.Get(h.collider);
            Vector3 at = h.point;
            if (u != null && u.Alive)
            {
                u.Damage(ScorpionRules.AcidDamage, Velocity.normalized, Owner);
                AcidBurn.Apply(u, Owner);
                Hits++;
            }
            RaycastHit g;
            if (GoblinWorld.Ground(u != null ? u.Position : at + h.normal * 0.2f, u != null ? 3f : 0.6f, out g)
                && g.normal.y > 0.6f)
                AcidPuddle.Spawn(Owner, g.point);
            Destroy(gameObject);
        }

        void OnDestroy() { Live.Remove(this); }

        /// <summary>
        /// Iterates a copy because OnDestroy removes entries from Live. Clear empties the list at
        /// once, since Unity destroys objects only later.
        /// </summary>
        internal static void ClearAll()
        {
            foreach (var g in Live.ToArray())
                if (g) Destroy(g.gameObject);
            Live.Clear();
        }
    }

    /// <summary>Short damage-over-time mark for an acid hit — its own renewable timer, never
    /// one shared with the poison sting.</summary>
    public sealed class AcidBurn : MonoBehaviour
    {
        GUnit victim;
        GUnit source;
        float until;
        float next;

        /// <summary>
        /// A new hit does not stack; it only resets the end time to 1.6 seconds from now. The
        /// source may be null.
        /// </summary>
        internal static void Apply(GUnit v, GUnit s)
        {
            if (v == null || !v.Unit || !v.Alive) return;
            var b = v.Unit.GetComponent<AcidBurn>() ?? v.Unit.gameObject.AddComponent<AcidBurn>();
            b.victim = v;
            b.source = s;
            b.until = Time.time + 1.6f;
        }

        void Update()
        {
            if (victim == null || !victim.Unit || !victim.Alive || Time.time > until) { Destroy(this); return; }
            // Each tick deals 15% of AcidDamage every 0.4 seconds, which is 12 per tick at the
            // default 80.
            if (Time.time >= next)
            {
                next = Time.time + 0.4f;
                victim.Damage(ScorpionRules.AcidDamage * 0.15f, Vector3.up, source);
            }
        }
    }

    /// <summary>A dissolving patch on the ground; bounded by age and a cap shared by all
    /// Scorpions so a long fight cannot fill the arena. Owned purely by its own timers.</summary>
    public sealed class AcidPuddle : MonoBehaviour
    {
        internal static readonly System.Collections.Generic.List<AcidPuddle> Live =
            new System.Collections.Generic.List<AcidPuddle>();
        GUnit owner;
        float until;
        float next;
        internal static int Spawned;

        internal static void Spawn(GUnit owner, Vector3 at)
        {
            // A cap below 1 turns puddles off. Otherwise the oldest puddles, at the front of Live,
            // are evicted until one slot is free. The cast truncates, so a cap of 3.9 allows 3.
            if (ScorpionRules.AcidPuddleMax < 1f) return;
            while (Live.Count >= (int)ScorpionRules.AcidPuddleMax)
            {
                var oldest = Live[0];
                Live.RemoveAt(0);
                if (oldest) Destroy(oldest.gameObject);
            }
            var t = ScorpionFx.Ball("Scorpion_AcidPuddle", new Color(0.6f, 0.95f, 0.1f, 0.45f), 1f);
            t.position = at + Vector3.up * 0.02f;
            t.localScale = new Vector3(2.2f, 0.05f, 2.2f);
            var p = t.gameObject.AddComponent<AcidPuddle>();
            p.owner = owner;
            p.until = Time.time + ScorpionRules.AcidPuddleSeconds;
            Live.Add(p);
            Spawned++;
        }

        void Update()
        {
            if (Time.time > until || !GoblinWorld.InBattle)
            {
                Destroy(gameObject);
                return;
            }
            if (Time.time >= next)
            {
                next = Time.time + 0.5f;
                // Without an owner, team -1 is passed. The snapshot keeps damage from changing the
                // enumerated set. Enemies within 1.15 of the centre are hurt only if Ground finds
                // ground within 1.6 of them.
                foreach (var u in GoblinWorld.Enemies(owner != null ? owner.Team : -1,
                         transform.position, 1.15f).ToArray())
                {
                    RaycastHit g;
                    if (!GoblinWorld.Ground(u.Position, 1.6f, out g)) continue;
                    u.Damage(ScorpionRules.AcidPuddleDps * 0.5f, Vector3.up, owner);
                }
            }
            // The puddle shrinks during its last 0.6 seconds, never below 20%. With 0.3 seconds
            // left, k is 0.5 and the puddle is 1.1 wide.
            float k = Mathf.Clamp01((until - Time.time) / 0.6f);
            transform.localScale = new Vector3(2.2f * Mathf.Max(0.2f, k), 0.05f, 2.2f * Mathf.Max(0.2f, k));
        }

        void OnDestroy() { Live.Remove(this); }

        /// <summary>
        /// Works the same way as the glob ClearAll: it copies Live, then clears it at once because
        /// destruction is deferred.
        /// </summary>
        internal static void ClearAll()
        {
            foreach (var p in Live.ToArray())
                if (p) Destroy(p.gameObject);
            Live.Clear();
        }
    }
}
