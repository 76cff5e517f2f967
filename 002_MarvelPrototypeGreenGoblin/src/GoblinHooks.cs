using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MarvelPrototype.GreenGoblin
{
    /// <summary>The glue between the Goblin's own rules and the game's damage, totems, and unit identity.</summary>
    internal static class GoblinHooks
    {
        /// <summary>
        /// Patches every hook it can find and returns how many took. A missing type or method is
        /// warned about once and skipped, so the Goblin runs with whatever hooks the installed game
        /// exposes.
        /// </summary>
        internal static int Install(Harmony h)
        {
            int hooks = 0;
            hooks += Patch(h, R.Type("Landfall.TABS.Unit"), "InitializeUnit", 1, null, "UnitInitialized");
            hooks += Patch(h, R.Type("ProjectileHit"), "Hit", 2, "ProjectileHit", null);
            hooks += Patch(h, R.Type("CollisionWeapon"), "OnCollisionEnter", 1, null, "WeaponCollision");
            // Both damage prefixes sit on the same TakeDamage. If Mysterio's prefix returns false
            // the call is skipped, so the two must not depend on each other's order.
            hooks += Patch(h, R.Type("HealthHandler"), "TakeDamage", 4, "RhinoVulnerable", null);
            hooks += Patch(h, R.Type("HealthHandler"), "TakeDamage", 4, "MysterioDamage", null);
            Type hulk = R.Type("MarvelPrototype.HulkController");
            // The same skip rule covers both Update and FixedUpdate. Patching only one would let
            // the game's controller keep stepping in the other while the Hulk form is active.
            hooks += Patch(h, hulk, "Update", 0, "HulkCoreStep", null);
            hooks += Patch(h, hulk, "FixedUpdate", 0, "HulkCoreStep", null);
            hooks += Patch(h, hulk, "InterceptDeath", 1, null, "HulkIntercept");
            hooks += Patch(h, R.Type("MarvelPrototype.HulkVisual"), "BeginDeathReturn", 1, "HulkCorpseReturn", null);
            hooks += Patch(h, R.Type("MarvelPrototype.WidowInteractionDefinition"), "Clear", 1, "WidowClear", null);
            // Each of these definitions gets the same gate prefix. One that is missing from the
            // game only costs its own hook.
            foreach (string gate in new[] { "MarvelPrototype.HulkLokiSlamDefinition", "MarvelPrototype.MaestroHeavyDefinition", "MarvelPrototype.TonyBannerHulkbusterDefinition" })
                hooks += Patch(h, R.Type(gate), "Eligible", 2, "HulkSceneGate", null);
            return hooks;
        }

        /// <summary>
        /// A target is matched by name and parameter count only, so the first overload with that
        /// count is the one patched. The prefix and postfix are looked up as private static methods
        /// of this class by name.
        /// </summary>
        private static int Patch(Harmony h, Type type, string name, int args, string prefix, string postfix)
        {
            MethodInfo target = R.Method(type, name, args);
            if (target == null) { GoblinPlugin.WarnOnce("hook_" + name, "Goblin hook target missing: " + (type != null ? type.Name : "?") + "." + name); return 0; }
            try
            {
                HarmonyMethod pre = prefix != null ? new HarmonyMethod(typeof(GoblinHooks).GetMethod(prefix, BindingFlags.Static | BindingFlags.NonPublic)) : null;
                HarmonyMethod post = postfix != null ? new HarmonyMethod(typeof(GoblinHooks).GetMethod(postfix, BindingFlags.Static | BindingFlags.NonPublic)) : null;
                h.Patch(target, prefix: pre, postfix: post);
                return 1;
            }
            catch (Exception e) { GoblinPlugin.WarnOnce("hook_" + name, "Goblin hook " + name + " failed: " + e.GetBaseException().Message); return 0; }
        }

        private static void UnitInitialized(Component __instance)
        {
            // Setup only runs for units built from this mod's blueprint, and only once the
            // blueprint has loaded. Setup keeps running for other units even if this check throws.
            try { if (__instance && GoblinPlugin.Blueprint != null && GoblinPlugin.Ours(R.Get(__instance, "unitBlueprint"))) GoblinSetup.Ensure(GoblinWorld.Get(__instance)); }
            catch (Exception e) { GoblinPlugin.WarnOnce("init_hook", e.ToString()); }
        }

        /// <summary>ProjectileHit.Hit carries WHERE it struck, so a projectile that lands on a drone or the glider damages it here,
        /// from the impact the weapon already knows about.</summary>
        private static void ProjectileHit(Component __instance, RaycastHit sentHit, float multiplier)
        {
            try
            {
                Collider c = sentHit.collider;
                if (!c) return;
                // The multiplier is floored at 0.1, so a zero or negative multiplier still carries
                // a tenth of the weapon's damage.
                float dealt = R.Get<float>(__instance, "damage", 0f) * Mathf.Max(0.1f, multiplier);
                MysterioDrone drone = c.GetComponentInParent<MysterioDrone>();
                // Every hit deals at least 5. A drone takes the hit in place of the glider, so
                // something that is both is damaged once.
                if (drone) { drone.ProjectileHit(__instance, Mathf.Max(5f, dealt)); return; }
                GoblinGlider glider = c.GetComponentInParent<GoblinGlider>();
                if (!glider) return;
                glider.ProjectileHit(__instance, Mathf.Max(5f, dealt));
            }
            catch (Exception e) { GoblinPlugin.WarnOnce("projectile_hook", e.ToString()); }
        }

        /// <summary>While Rhino is Vulnerable, every hit he takes lands 30% harder — the window exists to be worked over.</summary>
        private static void RhinoVulnerable(Component __instance, ref float damage)
        {
            try
            {
                // The health handler is matched by reference. Rhinos that are not Vulnerable, or
                // have no unit data, are passed over. The first match scales damage once and
                // stops, so a stack of Rhinos cannot compound the bonus.
                if (RhinoController.All.Count == 0 || !__instance) return;
                foreach (RhinoController r in RhinoController.All)
                    if (r && r.Vulnerable && r.Self != null && R.Get(r.Self.Data, "healthHandler") == (object)__instance)
                    { damage *= 1.3f; return; }
            }
            catch (Exception e) { GoblinPlugin.WarnOnce("rhino_damage_hook", e.ToString()); }
        }

        /// <summary>Mysterio is untouchable: a decoy hit still reads as a hit but the real target is never harmed, and a direct shot through
        /// a live smoke field has to be earned.</summary>
        private static bool MysterioDamage(Component __instance, ref float damage)
        {
            try
            {
                if (!__instance) return true;
                MysterioDecoy decoy = MysterioDecoy.ByHealth(__instance);
                // Returning false skips the game's TakeDamage entirely. The decoy registers the
                // hit and the body it stands on takes nothing.
                if (decoy) { decoy.Hit(); return false; }
                // Hits under 2 damage always land, so small ticks are never rolled against the
                // smoke.
                if (MysterioController.All.Count == 0 || damage < 2f) return true;
                MysterioController m = MysterioController.ByHealth(__instance);
                if (m && m.Body && MysterioSmoke.Covers(m.Body.Position, m.Self.Team) && UnityEngine.Random.value < MysterioRules.SmokeMiss)
                { MysterioSmoke.Misses++; return false; }
            }
            catch (Exception e) { GoblinPlugin.WarnOnce("mysterio_damage_hook", e.ToString()); }
            // Any failure falls through to true, so an error in this hook never makes a unit
            // immune.
            return true;
        }

        /// <summary>While the Hulk form is in charge, the game's own controller and visual step aside.</summary>
        private static bool HulkCoreStep(Component __instance)
        {
            // This prefix is not wrapped in a try. A failure inside HulkRework.Of would surface
            // from every Update and FixedUpdate call.
            HulkRework rework = HulkRework.Of(__instance);
            return rework == null || !rework.Active;
        }

        /// <summary>Runs after the game's own death intercept and hands its verdict to the Hulk form.</summary>
        private static void HulkIntercept(Component __instance, bool __result)
        {
            // __result is the game's own verdict, read after its intercept has already run. This
            // hook only reports that verdict and never changes it.
            try { HulkRework rework = HulkRework.Of(__instance); if (rework != null) rework.OnIntercept(__result); }
            catch (Exception e) { GoblinPlugin.WarnOnce("hulk_intercept", e.ToString()); }
        }

        /// <summary>While the Hulk form is in charge, the visual's own corpse return is skipped.</summary>
        private static bool HulkCorpseReturn(Component __instance)
        {
            HulkRework rework = __instance ? __instance.GetComponent<HulkRework>() : null;
            return rework == null || !rework.Active;
        }

        /// <summary>While the Hulk form is up, a unit counts as clear only while it is alive and not held, shocked or blinded.</summary>
        private static bool WidowClear(object u, ref bool __result)
        {
            try
            {
                // Outside the Hulk form, or on any exception, the game's own Clear decides.
                Component unit = R.Get(u, "Unit") as Component;
                HulkRework rework = HulkRework.OfUnit(unit);
                if (rework == null || !rework.IsHulk) return true;
                GUnit g = GoblinWorld.Get(unit);
                Type status = R.Type("MarvelPrototype.WebStatus");
                Component state = status != null && unit ? unit.GetComponent(status) : null;
                // A unit without a WebStatus component counts as clear if it is alive. A unit the
                // world cannot resolve never counts as clear.
                __result = g != null && g.Alive && (state == null
                    || !(R.Get<bool>(state, "Held") || R.Get<bool>(state, "Shock") || R.Get<bool>(state, "Blind")));
                return false;
            }
            catch { return true; }
        }

        /// <summary>Loki's scene, Maestro's heavy and Hulkbuster's close weapon all name ANOTHER unit as their gate — so the Hulk form has to
        /// be searched, not just the unit actually asking.</summary>
        private static bool HulkSceneGate(object[] __args, ref bool __result)
        {
            try
            {
                foreach (object a in __args)
                {
                    Component unit = a as Component;
                    // Each argument is walked up to its game Unit before the lookup, so a weapon
                    // or limb passed in still finds the Hulk form on its owner. Non-Component
                    // arguments are ignored.
                    HulkRework rework = unit ? HulkRework.OfUnit(unit.GetComponentInParent(GoblinWorld.UnitType) ?? unit) : null;
                    // An active Hulk form on any argument makes Eligible false and skips the
                    // original check.
                    if (rework != null && rework.Active) { __result = false; return false; }
                }
            }
            catch { }
            return true;
        }

        /// <summary>A weapon that collides with a drone or the glider damages it here, from whatever weapon touched it.</summary>
        private static void WeaponCollision(Component __instance, Collision collision)
        {
            try
            {
                if (collision == null || !collision.collider) return;
                MysterioDrone drone = collision.collider.GetComponentInParent<MysterioDrone>();
                if (drone) { drone.WeaponHit(__instance); return; }
                GoblinGlider glider = collision.collider.GetComponentInParent<GoblinGlider>();
                if (glider) glider.WeaponHit(__instance);
            }
            catch (Exception e) { GoblinPlugin.WarnOnce("weapon_hook", e.ToString()); }
        }
    }
}
