using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MarvelPrototype
{
    // Intercepts an explicit fatal native ice finale. `StandardDeath` is the
    // terminal pose/death method; other states of the effect pass through.
    internal static class HulkNativeIce
    {
        private static Type iceType;
        private static bool installed;
        internal static void Install(Harmony harmony)
        {
            // Install is idempotent: a second call, or a missing Harmony instance, changes
            // nothing, so the patch is never applied twice.
            if (installed || harmony == null) return;
            iceType = R.Type("Effect_IceArrow");
            var death = iceType != null ? iceType.GetMethod("StandardDeath",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null, Type.EmptyTypes, null) : null;
            // Without the method the hook is skipped with a one-time warning and the unit keeps
            // its ordinary setup.
            if (death == null)
            {
                Launcher.WarnOnce("banner_native_ice", "Banner ice hook unavailable: Effect_IceArrow.StandardDeath not found in this TABS build.");
                return;
            }
            try
            {
                // Priority 1200 orders this prefix ahead of lower-priority prefixes on the same
                // method, so it can skip the native death first.
                harmony.Patch(death,
                    prefix: new HarmonyMethod(typeof(HulkNativeIce).GetMethod("BeforeIceDeath",
                        BindingFlags.Static | BindingFlags.NonPublic)) { priority=1200 });
                // The flag is set only after a successful patch, so a failed bind can be retried
                // by a later Install.
                installed = true;
                Launcher.LogInfo("Banner fatal-ice interception installed before Effect_IceArrow.StandardDeath.");
            }
            catch (Exception e) { Launcher.WarnOnce("banner_native_ice_patch", "Banner ice hook could not bind; ordinary hero setup retained: " + e); }
        }

        /// <summary>
        /// Returning false skips the native StandardDeath; returning true lets it run unchanged.
        /// </summary>
        private static bool BeforeIceDeath(object __instance)
        {
            var ice = __instance as Component;
            if (!ice) return true;
            try
            {
                // The owning controller is looked up from the effect's data first, then from the
                // effect's parents.
                var owner = HulkDeathHooks.Owner(R.Get(ice, "data"));
                if (!owner) owner=ice.GetComponentInParent<HulkController>();
                // A null owner, another unit's effect, or an already-complete
                // takeover must retain the unchanged native finale behavior.
                return !owner || !owner.InterceptDeath(ice);
            }
            catch (Exception e) { Launcher.WarnOnce("banner_ice_prefix", "Banner fatal-ice hook released native death after failure: " + e); return true; }
        }

        // Stop the effect's coroutines, restore its drag/color state if the
        // installed build exposes it, then destroy only that effect component.
        internal static void Thaw(UnitRef unit, Component trigger = null)
        {
            // A dead or destroyed unit is left alone; its effects go away with it.
            if (unit == null || !unit.Unit) return;
            // Remove every native ice component on the unit so the
            // StandardDeath prefix is not bypassed by a leftover effect.
            if (iceType == null) iceType = R.Type("Effect_IceArrow");
            bool removedTrigger = false;
            if (iceType != null)
                foreach (var ice in unit.Unit.GetComponentsInChildren(iceType, true))
                {
                    if (!ice) continue;
                    // Records whether the triggering effect was among the unit's own children, so
                    // it is not removed twice.
                    if (ice == trigger) removedTrigger = true;
                    Remove(ice);
                }
            // Trigger lookup is a last-resort cleanup when the child lookup
            // missed it. Keep the match exact so another fighter is untouched.
            if (!removedTrigger && trigger && iceType != null && iceType.IsInstanceOfType(trigger) &&
                R.Get(trigger, "data") == unit.Data) Remove(trigger);
        }

        /// <summary>
        /// Cleanup continues past any reflection failure: the component is destroyed even if
        /// resetting its state throws.
        /// </summary>
        private static void Remove(Component effect)
        {
            try
            {
                if (effect is MonoBehaviour mb && mb) { mb.StopAllCoroutines(); mb.enabled=false; }
                // Each field is written only if it exists with the expected type, so a build
                // lacking it is simply skipped.
                if (R.Get(effect, "amount") is float) R.Set(effect, "amount", 0f);
                if (R.Get(effect, "done") is bool) R.Set(effect, "done", true);
                var holder = R.Get(effect, "rigHolder");
                var defaults = R.Get(holder, "defaultDrags");
                // Drags are copied back in place, and only when both arrays have the same length;
                // otherwise they are left untouched.
                if (R.Get(holder, "AllDrags") is Vector2[] current && defaults is Vector2[] orig && current.Length==orig.Length)
                    Array.Copy(orig, current, current.Length);
                var drag = R.Get(effect, "dragHandler");
                if (drag != null) R.Call(drag, "UpdateDrag");
                var handler = R.Get(effect, "colorHandler");
                var color = R.Get(effect, "color");
                if (handler != null && color != null) R.Call(handler, "SetColor", color, 0f);
            }
            catch (Exception e) { Launcher.WarnOnce("banner_ice_thaw", "Banner ice effect cleanup used physical snapshot after native drag cleanup failed: "+e); }
            if (effect) UnityEngine.Object.Destroy(effect);
        }

        /// <summary>
        /// Resets the install state so a later Install patches again and the type is looked up
        /// again.
        /// </summary>
        internal static void Clear()
        {
            installed = false;
            iceType = null;
        }
    }
}
