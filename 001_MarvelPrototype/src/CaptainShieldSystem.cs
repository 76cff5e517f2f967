/*
 * Attaches Harmony prefixes to collision callbacks on projectile components, so that a hit on a
 * shield collider can reflect the projectile instead of running its own impact code. A reflected
 * projectile becomes a CaptainReflectedProjectile: its native behaviours are turned off, and it
 * flies as a gravity-free rigidbody that sweeps its path, damages the first enemy unit it meets
 * and then destroys itself. Initialize must supply the Harmony instance before Refresh or BindTree
 * do anything, and Clear drops both that instance and the record of patched methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MarvelPrototype {
static class CaptainProjectileHooks {
    /// <summary>
    /// Each method is patched at most once, even when many projectile instances share its type.
    /// </summary>
    static readonly HashSet<MethodBase> patched = new HashSet<MethodBase>();
    static Harmony harmony;
    internal static void Initialize(Harmony value) { harmony = value; }
    internal static void Refresh() {
        if (harmony == null) return;
        ProjectileTracker.Refresh();
        // Flights without a transform are skipped.
        foreach (FlightRef f in ProjectileTracker.Flights) if (f.Transform) BindTree(f.Transform);
    }
    internal static void BindTree(Transform root) {
        if (harmony == null || !root) return;
        foreach (MonoBehaviour m in root.GetComponentsInChildren<MonoBehaviour>(true)) {
            // Matches by type-name prefix, so only behaviours whose class name starts with
            // "Projectile" are hooked.
            if (!m || !(m.GetType().Name.StartsWith("Projectile"))) continue;
            foreach (MethodInfo method in m.GetType().GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)) {
                ParameterInfo[] p = method.GetParameters();
                // Only void Unity collision or trigger callbacks taking one argument qualify.
                // Methods already patched are skipped.
                if (patched.Contains(method) || p.Length != 1 || method.ReturnType != typeof(void) || (method.Name != "OnCollisionEnter" && method.Name != "OnTriggerEnter" && method.Name != "OnCollisionStay" && method.Name != "OnTriggerStay")) continue;
                if (p[0].ParameterType != typeof(Collision) && p[0].ParameterType != typeof(Collider)) continue;
                try { harmony.Patch(method, prefix: new HarmonyMethod(DecisionBridge.Create(method, Before)){ priority = 1000 }); patched.Add(method); }
                catch (Exception e) { Launcher.WarnOnce("shieldhook_" + method.DeclaringType.FullName, "Shield native projectile callback binding failed: " + e.Message); }
            }
        }
    }
    /// <summary>
    /// Returns false when the original callback should not run: for projectiles already converted
    /// by reflection, and when the shield accepts the reflection.
    /// </summary>
    static bool Before(object instance, MethodBase method, object[] args) {
        Component projectile = instance as Component;
        if (!projectile || args.Length == 0) return true;
        if (projectile.GetComponentInParent<CaptainReflectedProjectile>()) return false;
        Collision collision = args[0] as Collision;
        // Collision callbacks carry a Collision, trigger callbacks a Collider; both reduce to the
        // collider that was touched.
        Collider collider = collision != null ? collision.collider : args[0] as Collider;
        if (!collider) return true;
        CaptainShieldContact contact = collider.GetComponent<CaptainShieldContact>();
        if (!contact || !contact.Shield) return true;
        // Trigger hits have no contact points, so the shield's forward direction stands in as the
        // reflection normal.
        Vector3 normal = collision != null && collision.contacts.Length > 0 ? collision.contacts[0].normal : collider.transform.forward;
        Rigidbody body = projectile.GetComponent<Rigidbody>() ?? projectile.GetComponentInParent<Rigidbody>();
        return !contact.Shield.TryReflect(body, projectile.transform, normal);
    }
    internal static void Clear() { harmony = null; patched.Clear(); }
}
public sealed class CaptainReflectedProjectile : MonoBehaviour {
    private UnitRef owner;
    private Rigidbody body;
    private float deadline;
    private float damage;
    private Vector3 previous;
    private bool hit;
    /// <summary>
    /// Converting an already reflected projectile reuses its component and resets its owner,
    /// deadline and velocity.
    /// </summary>
    internal static Rigidbody Convert(FlightRef flight, UnitRef source, Vector3 velocity) {
        Transform root = flight.Transform;
        // When the tracked transform sits under a marker object that is not a rigidbody, the
        // marker becomes the root, so the whole projectile is converted.
        if (flight.Marker && !(flight.Marker is Rigidbody) && flight.Transform.IsChildOf(flight.Marker.transform)) root = flight.Marker.transform;
        CaptainReflectedProjectile reflected = root.GetComponent<CaptainReflectedProjectile>();
        if (!reflected) reflected = root.gameObject.AddComponent<CaptainReflectedProjectile>();
        // Hooks the tree's callbacks so that Before suppresses them from now on.
        CaptainProjectileHooks.BindTree(root);
        reflected.owner = source;
        reflected.deadline = Time.time + 2f;
        // Damage is read from the marker's "damage" member, defaulting to 35 and clamped to
        // 10–350.
        reflected.damage = Mathf.Clamp(R.Get(flight.Marker, "damage", 35f), 10f, 350f);
        foreach (MonoBehaviour m in root.GetComponentsInChildren<MonoBehaviour>(true)) if (m && m != reflected && (m.GetType().Name.StartsWith("Projectile"))) m.enabled = false;
        reflected.body = flight.Body ? flight.Body : flight.Transform.gameObject.AddComponent<Rigidbody>();
        reflected.body.isKinematic = false; reflected.body.useGravity = false;
        reflected.body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
        reflected.body.velocity = velocity; reflected.previous = reflected.body.position;
        // Stops the projectile from colliding with the unit that reflected it.
        foreach (Collider mine in root.GetComponentsInChildren<Collider>()) foreach (Collider own in source.Unit.GetComponentsInChildren<Collider>()) if (mine && own) Physics.IgnoreCollision(mine, own, true);
        return reflected.body;
    }
    private void FixedUpdate() {
        if (hit) return;
        // A reflected projectile lives at most 2 seconds, or until the battle ends or its body is
        // gone.
        if (!World.InBattle || Time.time >= deadline || !body) { Destroy(gameObject); return; }
        Vector3 delta = body.position - previous;
        if (delta.sqrMagnitude > 0.00001f) {
            // Sweeps a thin sphere over the distance travelled since the last step, nearest hit
            // first, to catch targets a fast body could pass through. The loop stops at the first
            // collider that Hit accepts.
            foreach (RaycastHit c in Physics.SphereCastAll(previous, 0.025f, delta.normalized, delta.magnitude, -1, QueryTriggerInteraction.Ignore).OrderBy(delegate(RaycastHit h) { return h.distance; })) if (Hit(c.collider)) break;
        }
        previous = body.position;
    }
    private void OnCollisionEnter(Collision c) { Hit(c.collider); }
    private bool Hit(Collider col) {
        if (hit || !col || col.transform == transform || col.transform.IsChildOf(transform)) return false;
        CaptainShieldContact shield = col.GetComponent<CaptainShieldContact>();
        // Another shield can reflect it again. Returning false lets the sweep continue.
        if (shield && shield.Shield && shield.Shield.TryReflect(body, transform, col.transform.forward)) return false;
        UnitRef target = World.Get(col);
        // Hits on its owner or the owner's team are ignored.
        if (target == owner || (target != null && target.Team == owner.Team)) return false;
        hit = true;
        // Any other collider ends the flight, but only a living unit takes damage, along the
        // flight direction.
        if (target != null && target.Alive) target.Damage(damage, body.velocity.normalized, owner);
        Destroy(gameObject);
        return true;
    }
}
}
