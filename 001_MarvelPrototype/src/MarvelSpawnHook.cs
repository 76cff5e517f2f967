/*
 * Lets hero setup run in the same frame a unit spawns instead of waiting for a periodic scan. A
 * Harmony postfix on the blueprint's Spawn method queues the spawned Unit component; the camera
 * pre-cull callback drains the queue through Flush, which registers each unit and hands it to
 * Attach. Attach must be assigned for the queue to drain, otherwise units wait in pending. Hooked
 * and Flushed count queued and attached units, and Clear unsubscribes from the camera and drops
 * the callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MarvelPrototype
{
    /// <summary>Same-frame setup hook for heroes. A postfix on UnitBlueprint.Spawn(.., out Unit, ..)
    /// queues the spawned unit, and Camera.onPreCull runs the Attach callback for it before the unit
    /// is first rendered. A missed spawn falls back to the periodic scan.</summary>
    internal static class MarvelSpawnHook
    {
        static readonly List<UnityEngine.Component> pending = new List<UnityEngine.Component>();
        static readonly List<UnityEngine.Component> work = new List<UnityEngine.Component>();
        static bool installed;
        static bool cameraHooked;
        internal static int Hooked;   // spawn postfixes seen
        internal static int Flushed;  // units that came through the fast path
        internal static Action<UnitRef> Attach;

        internal static void Install(HarmonyLib.Harmony h)
        {
            if (installed) return;
            Type ub = R.Type("Landfall.TABS.UnitBlueprint");
            if (ub == null)
            {
                Launcher.WarnOnce("spawn_hook", "UnitBlueprint type missing: spawn hook disabled, periodic scan only.");
                return;
            }
            // Considers only Spawn methods declared on UnitBlueprint itself, tries the most
            // parameters first, and takes the first with an out parameter.
            MethodInfo spawn = ub.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                .Where(m => m.Name == "Spawn")
                .OrderByDescending(m => m.GetParameters().Length)
                .FirstOrDefault(m => m.GetParameters().Any(p => p.IsOut));
            if (spawn == null)
            {
                Launcher.WarnOnce("spawn_hook_m", "UnitBlueprint.Spawn(.., out Unit, ..) missing: spawn hook disabled.");
                return;
            }
            // Priority 200 is below Harmony's default, so this postfix runs after normal-priority
            // postfixes.
            h.Patch(spawn, postfix: new HarmonyMethod(typeof(MarvelSpawnHook)
                .GetMethod(nameof(AfterSpawn), BindingFlags.Static | BindingFlags.NonPublic)) { priority = 200 });
            // The camera subscription is tracked separately so it is never added twice.
            if (!cameraHooked) { UnityEngine.Camera.onPreCull += PreCull; cameraHooked = true; }
            installed = true;
            Launcher.LogInfo("Spawn hook installed on " + spawn.DeclaringType.FullName + ".Spawn(" + spawn.GetParameters().Length + " args): Marvel visuals are built in the spawn frame.");
        }

        /// <summary>
        /// The postfix reads Spawn's GameObject array return value and treats the first entry as
        /// the unit root.
        /// </summary>
        static void AfterSpawn(GameObject[] __result)
        {
            try
            {
                if (__result == null || __result.Length == 0 || !__result[0] || World.UnitType == null) return;
                UnityEngine.Component unit = __result[0].GetComponent(World.UnitType);
                if (!unit) return;
                object data = R.Get(unit, "data");
                // A missing or zero maxHealth is filled from current health, e.g. health 250 gives
                // maxHealth 250, or 100 when health is also unreadable.
                if (data != null && R.Get<float>(data, "maxHealth", 0f) <= 0f) R.Set(data, "maxHealth", R.Get<float>(data, "health", 100f));
                pending.Add(unit);
                Hooked++;
            }
            catch (Exception e) { Launcher.WarnOnce("spawn_hook_post", "Spawn hook skipped a unit: " + e.GetBaseException().Message); }
        }

        /// <summary>
        /// onPreCull fires for every camera each frame; after the first Flush the queue is empty,
        /// so later cameras do nothing.
        /// </summary>
        static void PreCull(UnityEngine.Camera c)
        {
            // Attach before the queued units are first rendered.
            if (pending.Count > 0) Flush();
        }

        internal static void Flush()
        {
            // Without Attach the queue is kept intact until a later flush.
            if (pending.Count == 0 || Attach == null) return;
            work.Clear();
            // Swapping into the work list lets Attach spawn units that queue into pending without
            // altering the list being iterated.
            work.AddRange(pending);
            pending.Clear();
            foreach (var c in work)
            {
                if (!c) continue;
                try
                {
                    UnitRef u = World.Register(c);
                    if (u != null) { Attach(u); Flushed++; }
                }
                catch (Exception e) { Launcher.WarnOnce("spawn_flush_" + c.GetInstanceID(), "Immediate hero setup failed (the periodic scan will retry): " + e.GetBaseException().Message); }
            }
            work.Clear();
        }

        internal static void Clear()
        {
            pending.Clear(); work.Clear();
            if (cameraHooked) { UnityEngine.Camera.onPreCull -= PreCull; cameraHooked = false; }
            installed = false;
            Attach = null;
        }
    }
}
