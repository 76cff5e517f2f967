/*
 * Adds short-lived behaviours to a victim unit: a thrown body that launches the unit and hurts
 * whoever it strikes, and a gravity field that pushes it by mode and damages it on a floor impact.
 * Both put a SpiderCollisionRelay on the victim's rigidbodies to receive collisions, end on
 * timeout, death or battle end, and can be cancelled in bulk by owner id. Cancel is guarded by
 * done and also runs from OnDisable and OnDestroy.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MarvelPrototype;

public sealed class MaestroThrownBody : MonoBehaviour
{
    UnitRef source, victim; int owner; float end; bool done;
    /// <summary>
    /// Ids of units already struck, so each unit is hit at most once per throw.
    /// </summary>
    readonly HashSet<int> hit = new HashSet<int>();
    readonly List<SpiderCollisionRelay> relays = new List<SpiderCollisionRelay>();
    HulkCollisionLease ignore;
    /// <summary>
    /// Replaces any earlier throw on the same victim; the velocity is capped at 26, so (30,0,40) of
    /// length 50 becomes (15.6,0,20.8). Only dynamic bodies get the velocity and a relay.
    /// </summary>
    internal static void Launch(UnitRef v, UnitRef s, Vector3 velocity)
    {
        MaestroThrownBody existing = v.Unit.GetComponent<MaestroThrownBody>();
        if (existing != null) existing.Cancel();
        MaestroThrownBody b = v.Unit.gameObject.AddComponent<MaestroThrownBody>();
        b.source = s; b.victim = v; b.owner = MaestroOwnership.Owner(s); b.end = Time.time + 2.6f;
        b.ignore = new HulkCollisionLease(s, v);
        foreach (Rigidbody r in v.Bodies)
            if (r != null && !r.isKinematic)
            {
                r.velocity = Vector3.ClampMagnitude(velocity, 26f);
                WebCollisionLease.Acquire(r);
                var relay = r.gameObject.AddComponent<SpiderCollisionRelay>();
                relay.Hit = b.Contact; b.relays.Add(relay);
            }
        WebStatus.For(v).SuspendBalance(1.2f);
    }
    void Contact(Collision c)
    {
        // Collisions slower than 3 are ignored.
        if (done || source.Unit == null || !source.Alive || c.relativeVelocity.magnitude < 3) return;
        UnitRef o = World.Get(c.collider);
        // Skips non-units, the victim itself, the source's team, units related by ownership and
        // repeat hits.
        if (o == null || o == victim || o.Team == source.Team || MaestroOwnership.Related(source, o) || !hit.Add(o.Id)) return;
        // Knocks the struck unit away from the victim; the thrown victim also takes 100 damage.
        HulkCombat.Knock(o, source, o.Position - victim.Position, 14, 640, 1f);
        if (victim.Alive) victim.Damage(100, -c.relativeVelocity, source);
        MaestroEffects.Impact(c.contacts.Length > 0 ? c.contacts[0].point : o.Position, 1.6f, false);
    }
    void Update()
    {
        if (done) return;
        if (!World.InBattle || source == null || !source.Alive || victim == null || !victim.Alive || Time.time >= end) { Cancel(); return; }
        HulkCombat.Cap(victim, 26);
    }
    internal static void CancelOwner(int id)
    {
        // Scans every live instance in the scene, so it costs a full object search per call.
        foreach (MaestroThrownBody b in FindObjectsOfType<MaestroThrownBody>()) if (b != null && b.owner == id) b.Cancel();
    }
    internal void Cancel()
    {
        if (done) return; done = true;
        foreach (var relay in relays) if (relay != null) { relay.Hit = null; Destroy(relay); }
        relays.Clear();
        if (victim != null) foreach (Rigidbody r in victim.Bodies) if (r != null) WebCollisionLease.Release(r);
        if (ignore != null) ignore.Release(); ignore = null;
        Destroy(this);
    }
    void OnDisable() => Cancel(); void OnDestroy() => Cancel();
}

public sealed class MaestroGravityField : MonoBehaviour
{
    UnitRef source, victim;
    internal int OwnerId;
    MaestroControlLease controls; float start, end, strength; int mode; bool done, hit;
    readonly List<SpiderCollisionRelay> relays = new List<SpiderCollisionRelay>();
    internal static void Apply(UnitRef s, UnitRef v, int style)
    {
        // One field per victim at a time; a second Apply is ignored.
        if (v == null || !v.Alive || v.Unit.GetComponent<MaestroGravityField>() != null) return;
        MaestroGravityField f = v.Unit.gameObject.AddComponent<MaestroGravityField>();
        f.source = s; f.victim = v; f.OwnerId = MaestroOwnership.Owner(s); f.mode = style;
        f.start = Time.time; f.end = Time.time + 1.35f;
        f.strength = MaestroRules.GravityStrength(HulkCombat.Mass(v) / Mathf.Max(1, HulkCombat.Mass(s)));
        // Strength comes from the victim-to-source mass ratio, and the victim goes limp only above
        // 0.45.
        if (f.strength > .45f) f.controls = new MaestroControlLease(v, 1.35f);
        foreach (Rigidbody r in v.Bodies) if (r != null) { SpiderCollisionRelay h = r.gameObject.AddComponent<SpiderCollisionRelay>(); h.Hit = f.Contact; f.relays.Add(h); }
        MaestroEffects.Arc(s.RightHand.position, v.Position);
    }
    void FixedUpdate()
    {
        if (done || victim == null || !victim.Alive || source == null || !source.Alive || !World.InBattle || Time.time >= end) { Cancel(); return; }
        float e = Time.time - start; Vector3 f;
        // Mode 0 pushes away at 10; mode 1 lifts at 15 for 0.55 s, then slams down at 22; other
        // modes pull toward the source at 7 for 0.7 s, then down at 18. Scaled by strength as
        // acceleration, so unaffected by body mass.
        if (mode == 0) f = (victim.Position - source.Position).normalized * 10;
        else if (mode == 1) f = e < .55f ? Vector3.up * 15 : Vector3.down * 22;
        else f = e < .7f ? (source.Position - victim.Position).normalized * 7 : Vector3.down * 18;
        foreach (Rigidbody r in victim.Bodies) if (r != null && !r.isKinematic) r.AddForce(f * strength, ForceMode.Acceleration);
        HulkCombat.Cap(victim, 19);
    }
    void Contact(Collision c)
    {
        // Damage applies once, never in mode 0, only after 0.65 s at speed 3 or more, and not
        // against units or MaestroEnvironment objects.
        if (done || hit || mode == 0 || Time.time - start < .65f || c.relativeVelocity.magnitude < 3 ||
            World.Get(c.collider) != null || c.collider.GetComponentInParent<MaestroEnvironment>() != null) return;
        // A contact normal with y above 0.4 counts as floor; for example, a wall hit with a
        // horizontal normal does no damage.
        bool floor = false; foreach (ContactPoint p in c.contacts) if (p.normal.y > .4f) floor = true;
        if (!floor) return;
        hit = true; victim.Damage(90 * strength, Vector3.down, source); MaestroEffects.Impact(c.contacts[0].point, .85f, false);
    }
    internal static void CancelOwner(int id)
    {
        foreach (MaestroGravityField f in FindObjectsOfType<MaestroGravityField>()) if (f != null && f.OwnerId == id) f.Cancel();
    }
    internal void Cancel()
    {
        if (done) return; done = true;
        if (controls != null) controls.Release(); controls = null;
        foreach (var relay in relays) if (relay != null) { relay.Hit = null; Destroy(relay); }
        relays.Clear();
        Destroy(this);
    }
    void OnDisable() => Cancel(); void OnDestroy() => Cancel();
}
