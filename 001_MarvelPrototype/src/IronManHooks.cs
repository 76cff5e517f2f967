// Iron Man's native damage adapter: Harmony hooks that let the nano-shield absorb frontal hits and eat native projectiles, and report every hit to IronManController.HealthChanged.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MarvelPrototype
{
    internal static class IronManHooks
    {
        private const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        private static HarmonyLib.Harmony harmony;
        // Each method is patched once per process; later suits only register as owners.
        private static readonly HashSet<MethodBase> patched = new HashSet<MethodBase>();
        private static readonly HashSet<Type> scanned = new HashSet<Type>();
        private static readonly Dictionary<object, IronManController> owners = new Dictionary<object, IronManController>();

        internal static void Initialize(HarmonyLib.Harmony h) { harmony = h; }

        /// <summary>Hooks the health handler's TakeDamage/DoDamage: a prefix (priority 1000, ahead of
        /// MarvelHooks at 900, so lethality is judged on the shielded damage) lets the nano-shield
        /// absorb the hit, and a postfix calls HealthChanged.</summary>
        internal static bool Bind(IronManController owner, object health)
        {
            if (harmony == null || !owner || health == null) return false;
            MethodInfo[] damage = health.GetType().GetMethods(AnyInstance)
                .Where(m => (m.Name == "TakeDamage" || m.Name == "DoDamage") && !m.IsAbstract && !m.ContainsGenericParameters).ToArray();
            if (damage.Length == 0)
            {
                Launcher.WarnOnce("ironman_hooks", "Iron Man disabled: native HealthHandler.TakeDamage entry was not found.");
                return false;
            }
            try
            {
                foreach (MethodInfo m in damage)
                {
                    if (patched.Contains(m)) continue;
                    ParameterInfo[] p = m.GetParameters();
                    HarmonyMethod prefix = p.Length > 0 && p[0].ParameterType == typeof(float)
                        ? new HarmonyMethod(ArgumentBridge.Create(m, BeforeDamage)) { priority = 1000 } : null;
                    harmony.Patch(m, prefix: prefix,
                        postfix: new HarmonyMethod(typeof(IronManHooks).GetMethod(nameof(AfterDamage), BindingFlags.Static | BindingFlags.NonPublic)));
                    patched.Add(m);
                }
            }
            catch (Exception e)
            {
                Launcher.WarnOnce("ironman_hooks_patch", "Iron Man damage hook failed: " + e.GetBaseException().Message);
                return false;
            }
            owners[health] = owner;
            return true;
        }

        /// <summary>Rewrites the damage argument with what passes the nano-shield; the attacker is
        /// the first argument that resolves to another unit.</summary>
        private static void BeforeDamage(object instance, MethodBase method, object[] args)
        {
            try
            {
                if (!owners.TryGetValue(instance, out IronManController owner) || !owner || owner.Shield == null || !owner.Shield.Active) return;
                if (!(args[0] is float dmg) || dmg <= 0f) return;
                UnitRef source = null;
                for (int i = 1; i < args.Length && source == null; i++)
                {
                    UnitRef u = MarvelHooks.Owner(args[i] as Component);
                    if (u != null && u != owner.Self) source = u;
                }
                args[0] = owner.Shield.BlockDamage(dmg, source);
            }
            catch (Exception e) { Launcher.WarnOnce("ironman_block", "Iron Man shield hook failed open: " + e.GetBaseException().Message); }
        }

        private static void AfterDamage(object __instance)
        {
            if (owners.TryGetValue(__instance, out IronManController owner) && owner) owner.HealthChanged();
        }

        /// <summary>Patches the collision callbacks of native projectiles now in flight (void ones,
        /// and bool ones that answer whether the projectile hits), so one that touches the
        /// nano-shield is intercepted instead of hitting (as CaptainProjectileHooks does for the
        /// shield of the Captain).</summary>
        internal static void RefreshProjectiles()
        {
            if (harmony == null) return;
            ProjectileTracker.Refresh();
            foreach (FlightRef f in ProjectileTracker.Flights)
            {
                if (!f.Transform) continue;
                foreach (MonoBehaviour b in f.Transform.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (!b || !b.GetType().Name.StartsWith("Projectile") || !scanned.Add(b.GetType())) continue;
                    foreach (MethodInfo method in b.GetType().GetMethods(AnyInstance))
                    {
                        ParameterInfo[] p = method.GetParameters();
                        if (patched.Contains(method) || p.Length != 1 || (method.ReturnType != typeof(void) && method.ReturnType != typeof(bool)) ||
                            (method.Name != "OnCollisionEnter" && method.Name != "OnTriggerEnter" && method.Name != "OnCollisionStay" && method.Name != "OnTriggerStay")) continue;
                        if (p[0].ParameterType != typeof(Collision) && p[0].ParameterType != typeof(Collider)) continue;
                        // A contact callback that returns whether the projectile hits gets its result from ContactResultBridge: false when the shield took it.
                        try
                        {
                            MethodInfo gate = method.ReturnType == typeof(bool)
                                ? ContactResultBridge.Create(method, (i, m, a) => BeforeContact(i, m, a) ? (bool?)null : false)
                                : DecisionBridge.Create(method, BeforeContact);
                            harmony.Patch(method, prefix: new HarmonyMethod(gate) { priority = 1000 }); patched.Add(method);
                        }
                        catch (Exception e) { Launcher.WarnOnce("ironhook_" + method.DeclaringType.FullName, "Nano-shield projectile callback binding failed: " + e.Message); }
                    }
                }
            }
        }

        /// <summary>Returning false skips the native callback: the shield took the projectile.</summary>
        private static bool BeforeContact(object instance, MethodBase method, object[] args)
        {
            Component projectile = instance as Component;
            if (!projectile || args.Length == 0) return true;
            Collision collision = args[0] as Collision;
            Collider collider = collision != null ? collision.collider : args[0] as Collider;
            if (!collider) return true;
            IronManShieldContact contact = collider.GetComponentInParent<IronManShieldContact>();
            if (!contact || contact.Shield == null) return true;
            Rigidbody body = projectile.GetComponent<Rigidbody>() ?? projectile.GetComponentInParent<Rigidbody>();
            return !contact.Shield.Intercept(body, projectile.transform);
        }

        internal static void Unbind(IronManController owner)
        {
            foreach (object key in owners.Where(p => p.Value == owner).Select(p => p.Key).ToArray()) owners.Remove(key);
        }

        /// <summary>Forgets owners and patched methods; Initialize must run again before a Bind.</summary>
        internal static void Clear() { owners.Clear(); patched.Clear(); scanned.Clear(); harmony = null; }
    }
}
