/*
 * Patches the game's health handler so that every TakeDamage and Die(Unit) call passes through
 * prefixes that can cancel the call and postfixes that report what happened. All per-unit
 * registrations (gates, observers, death guards) and all per-battle tracking (last attacker,
 * deferred killer) are dictionaries keyed by the health handler object, because that is the
 * instance the patched methods receive. Damage flows BeforeDamage, then the game's TakeDamage,
 * then AfterDamage, with the hit carried between them on a stack. Deaths flow BeforeDie, where a
 * guard may veto, then AfterDie, which credits a killer once per unit. Install must run before
 * registrations have any effect; ResetBattle clears per-battle tracking and Clear drops
 * everything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MarvelPrototype
{
    /// <summary>Harmony seam over the game's own damage pipeline (HealthHandler.TakeDamage and .Die(Unit)):
    /// per-unit damage gates, damage observers, lethal-damage guards and kill attribution.</summary>
    internal static class MarvelHooks
    {
        static HarmonyLib.Harmony harmony;
        static bool installed;
        internal static bool Installed => installed;

        readonly static Dictionary<object, Func<MarvelHit, bool>> gates = new Dictionary<object, Func<MarvelHit, bool>>();
        readonly static Dictionary<object, Action<MarvelHit>> observers = new Dictionary<object, Action<MarvelHit>>();
        readonly static Dictionary<object, Func<MarvelHit, bool>> lethal = new Dictionary<object, Func<MarvelHit, bool>>();
        readonly static Dictionary<object, KeyValuePair<UnityEngine.Component, float>> lastAttacker =
            new Dictionary<object, KeyValuePair<UnityEngine.Component, float>>();
        readonly static Dictionary<object, UnitRef> deferredKiller = new Dictionary<object, UnitRef>();
        readonly static HashSet<int> reportedDeaths = new HashSet<int>();
        readonly static Stack<MarvelHit> pending = new Stack<MarvelHit>();
        readonly static List<Func<MarvelHit, bool>> globalGates = new List<Func<MarvelHit, bool>>();
        internal static event Action<UnitRef, UnitRef> UnitKilled;
        internal static event Action<MarvelHit> AnyDamage;

        internal static void Install(HarmonyLib.Harmony h)
        {
            harmony = h;
            // The installed flag stops a second call from patching the same methods twice.
            if (installed || harmony == null) return;
            Type healthType = R.Type("HealthHandler");
            if (healthType == null)
            {
                Launcher.WarnOnce("hero_hooks", "HealthHandler type not found: new-hero damage hooks disabled.");
                return;
            }
            // Picks the four-argument overload whose first parameter is the float damage amount;
            // BeforeDamage reads args[1] as the direction Vector3 and args[2] as the damager
            // component.
            MethodInfo takeDamage = healthType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(m => m.Name == "TakeDamage" && m.GetParameters().Length == 4 && m.GetParameters()[0].ParameterType == typeof(float));
            MethodInfo die = healthType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(m => m.Name == "Die" && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType == World.UnitType);
            if (takeDamage == null || die == null)
            {
                Launcher.WarnOnce("hero_hooks_methods", "HealthHandler.TakeDamage/Die(Unit) not found: new-hero hooks disabled.");
                return;
            }
            // Prefixes built by GateBridge return false to skip the original, which is how gates
            // and guards cancel a hit; Harmony runs higher priorities earlier, so these run ahead
            // of default-priority patches.
            h.Patch(takeDamage, prefix: new HarmonyMethod(GateBridge.Create(takeDamage, (inst, m, a) => BeforeDamage(inst, m, a))) { priority = 900 },
                    postfix: new HarmonyMethod(typeof(MarvelHooks).GetMethod(nameof(AfterDamage), BindingFlags.Static | BindingFlags.NonPublic)) { priority = 900 });
            h.Patch(die, prefix: new HarmonyMethod(GateBridge.Create(die, (inst, m, a) => BeforeDie(inst, m, a))) { priority = 950 },
                    postfix: new HarmonyMethod(typeof(MarvelHooks).GetMethod(nameof(AfterDie), BindingFlags.Static | BindingFlags.NonPublic)) { priority = 900 });
            installed = true;
            Launcher.LogInfo("Marvel hero hooks installed on " + takeDamage.DeclaringType.FullName + ".TakeDamage/Die(Unit).");
        }

        /// <summary>
        /// Resolves a unit to its health handler, the key for every dictionary here; a missing or
        /// destroyed unit gives null, and registration then silently does nothing.
        /// </summary>
        internal static object Handler(UnitRef u)
        {
            if (u == null || !u.Unit) return null;
            return R.Get(u.Data, "healthHandler");
        }

        /// <summary>
        /// The gate returns false to cancel the hit; one gate per unit, so a new one replaces the
        /// old and null removes it.
        /// </summary>
        internal static void Gate(UnitRef u, Func<MarvelHit, bool> gate)
        {
            object h = Handler(u);
            if (h == null) return;
            if (gate == null) gates.Remove(h);
            else gates[h] = gate;
        }

        internal static void Observe(UnitRef u, Action<MarvelHit> observer)
        {
            object h = Handler(u);
            if (h == null) return;
            if (observer == null) observers.Remove(h);
            else observers[h] = observer;
        }

        /// <summary>Install a death guard: the func gets the lethal hit; returning true cancels that
        /// damage or death. Pass null to clear.</summary>
        internal static void GuardDeath(UnitRef u, Func<MarvelHit, bool> guard)
        {
            object h = Handler(u);
            if (h == null) return;
            if (guard == null) lethal.Remove(h);
            else lethal[h] = guard;
        }

        /// <summary>
        /// Duplicate delegates are ignored, so adding the same gate twice still runs it only once
        /// per hit.
        /// </summary>
        internal static void AddGlobalGate(Func<MarvelHit, bool> g) { if (!globalGates.Contains(g)) globalGates.Add(g); }
        internal static void RemoveGlobalGate(Func<MarvelHit, bool> g) { globalGates.Remove(g); }

        /// <summary>
        /// Removes all registrations and tracking for the unit's handler; this only works while the
        /// unit still resolves to a handler.
        /// </summary>
        internal static void Forget(UnitRef u)
        {
            object h = Handler(u);
            if (h == null) return;
            gates.Remove(h); observers.Remove(h); lethal.Remove(h);
            lastAttacker.Remove(h); deferredKiller.Remove(h);
        }

        // MARK: - Resolution (shared by every hooked hit)

        /// <summary>Owner unit of a damager: its own Unit, its declared owner field, its spawner
        /// GameObject, or the TeamHolder ancestry, in that order.</summary>
        internal static UnitRef Owner(UnityEngine.Component damager)
        {
            if (!damager) return null;
            UnitRef u = World.Get(damager);
            if (u != null) return u;
            // Tries each candidate field in turn; a Component is resolved directly, a GameObject
            // through its parent Unit, and the first match wins.
            foreach (string f in new[] { "ownUnit", "owner", "spawner", "unit" })
            {
                object v = R.Get(damager, f);
                var c = v as UnityEngine.Component;
                var go = v as GameObject;
                if (c) { u = World.Get(c); if (u != null) return u; }
                if (go)
                {
                    var up = go.GetComponentInParent(World.UnitType);
                    if (up) return World.Get(up);
                }
            }
            // When the TeamHolder type is absent, Transform is searched instead so the call never
            // receives a null type.
            var holder = damager.GetComponentInParent(R.Type("TeamHolder") ?? typeof(Transform));
            var spawner = holder ? R.Get(holder, "spawner") as GameObject : null;
            if (spawner)
            {
                var su = spawner.GetComponentInParent(World.UnitType);
                if (su) return World.Get(su);
            }
            return null;
        }

        /// <summary>
        /// Reads 0 when the field is missing, which makes any positive hit look lethal.
        /// </summary>
        static float Health(object data) { return R.Get<float>(data, "health", 0f); }

        static bool BeforeDamage(object instance, MethodBase method, object[] args)
        {
            // Outside a battle the original always runs unhooked.
            if (!World.InBattle) return true;
            object data = R.Get(instance, "data");
            if (data == null) return true;
            var ownerUnit = R.Get(instance, "unit") as UnityEngine.Component;
            var damager = args[2] as UnityEngine.Component;
            // The damager is timestamped even when no hooks are registered, so kill credit through
            // Recent works for every unit.
            if (damager) lastAttacker[instance] = new KeyValuePair<UnityEngine.Component, float>(damager, Time.time);
            float dmg = args[0] is float ? (float)args[0] : 0f;
            // Predicts a killing blow from raw damage, e.g. health 30 and damage 40 gives -10, and
            // records a killer before any gate runs; units already dead are skipped.
            if (dmg > 0f && Health(data) - dmg <= 0f && !R.Get<bool>(data, "Dead", false))
                Defer(instance, Owner(damager) ?? Recent(instance));

            Func<MarvelHit, bool> gate, guard;
            bool hasGate = gates.TryGetValue(instance, out gate);
            bool hasGuard = lethal.TryGetValue(instance, out guard);
            // Fast path: with nothing registered for this handler and no global listeners, no hit
            // is built or pushed.
            if (!hasGate && !hasGuard && !observers.ContainsKey(instance) && globalGates.Count == 0 && AnyDamage == null) return true;

            UnitRef victim = ownerUnit ? World.Get(ownerUnit) : null;
            if (victim == null) return true;
            var hit = new MarvelHit
            {
                Victim = victim, Handler = instance, Damage = dmg,
                Direction = args[1] is Vector3 v ? v : Vector3.zero,
                Damager = damager, HealthBefore = Health(data)
            };
            hit.Attacker = Owner(damager) ?? Recent(instance);
            // Iterates a snapshot so a gate may add or remove global gates; the first false
            // cancels the hit and nothing is pushed.
            foreach (var g in globalGates.ToArray()) if (!g(hit)) return false;
            if (hasGate && !gate(hit)) return false;
            // Computed after the gates so a gate that lowers Damage changes the outcome, e.g.
            // health 50 with damage cut from 60 to 40 is not lethal.
            hit.Lethal = dmg > 0f && hit.HealthBefore - hit.Damage <= 0f;
            // A guard returning true cancels the killing hit; guards are not asked for units
            // already flagged Dead.
            if (hit.Lethal && hasGuard && !R.Get<bool>(data, "Dead", false) && guard(hit)) return false;
            // Writes the possibly gate-adjusted damage back as the original's amount argument.
            args[0] = hit.Damage;
            if (pending.Count > 64) pending.Clear(); // unmatched segment recovery
            // A stack lets nested TakeDamage calls each pair their postfix with the hit pushed by
            // their own prefix.
            pending.Push(hit);
            return true;
        }

        /// <summary>Remembers the attacker of a killing blow so the death can still be credited
        /// when no recent attacker is known.</summary>
        static void Defer(object handler, UnitRef attacker)
        {
            // A null attacker leaves any earlier deferred killer in place.
            if (attacker != null) deferredKiller[handler] = attacker;
        }

        static UnitRef Recent(object handler)
        {
            KeyValuePair<UnityEngine.Component, float> seen;
            // Credit lapses after 3 seconds or when the damager is destroyed: hit at time 10,
            // checked at 12.5 returns the owner, at 13 returns null.
            if (!lastAttacker.TryGetValue(handler, out seen) || !seen.Key || Time.time - seen.Value >= 3f) return null;
            return Owner(seen.Key);
        }

        static void AfterDamage(object __instance)
        {
            // Harmony runs the postfix even when the prefix cancelled the call, so only the hit
            // pushed for this same handler is consumed.
            if (pending.Count == 0 || pending.Peek().Handler != __instance) return;
            MarvelHit hit = pending.Pop();
            object data = R.Get(__instance, "data");
            float hpBefore = Health(data);
            // Replaces the requested damage with the real health drop after the original ran, e.g.
            // 100 before and 70 now gives 30; heals or other changes clamp to 0.
            hit.Damage = Mathf.Max(0f, hit.HealthBefore - hpBefore);
            Action<MarvelHit> observe;
            if (observers.TryGetValue(__instance, out observe))
                try { observe(hit); } catch (Exception e) { Launcher.WarnOnce("hero_observer", "Damage observer failed: " + e.GetBaseException().Message); }
            if (AnyDamage != null)
                try { AnyDamage(hit); } catch (Exception e) { Launcher.WarnOnce("hero_anydamage", "Damage listener failed: " + e.GetBaseException().Message); }
        }

        static bool BeforeDie(object instance, MethodBase method, object[] args)
        {
            if (!World.InBattle) return true;
            object data = R.Get(instance, "data");
            // An already dead unit is not guarded again and Die runs normally.
            if (data == null || R.Get<bool>(data, "Dead", false)) return true;
            var damager = args[0] as UnityEngine.Component;
            if (damager) lastAttacker[instance] = new KeyValuePair<UnityEngine.Component, float>(damager, Time.time);
            Func<MarvelHit, bool> guard;
            // Units without a death guard die without a hit being built.
            if (!lethal.TryGetValue(instance, out guard)) return true;
            var ownerUnit = R.Get(instance, "unit") as UnityEngine.Component;
            UnitRef victim = ownerUnit ? World.Get(ownerUnit) : null;
            if (victim == null) return true;
            // Damage is at least 1 so guards see a positive amount even at 0 health; health 25
            // gives 25.
            var hit = new MarvelHit { Victim = victim, Handler = instance, Damage = Mathf.Max(1f, Health(data)),
                Damager = damager, Lethal = true, DirectDeath = true, HealthBefore = Health(data) };
            hit.Attacker = Owner(damager) ?? Recent(instance);
            return !guard(hit); // true = ward caught it
        }

        static void AfterDie(object __instance)
        {
            object data = R.Get(__instance, "data");
            // Reports nothing when Die was cancelled or did not leave the unit flagged Dead.
            if (data == null || !R.Get<bool>(data, "Dead", false)) return;
            var ownerUnit = R.Get(__instance, "unit") as UnityEngine.Component;
            // Instance ids go into a set that only ResetBattle or Clear empties, so repeated Die
            // calls credit one kill.
            if (!ownerUnit || !reportedDeaths.Add(ownerUnit.GetInstanceID())) return; // report once per unit life
            UnitRef victim = World.Get(ownerUnit);
            // A recent attacker within 3 seconds wins; the deferred killer from the predicted
            // lethal hit is used only when none is known and it is still alive, and is discarded
            // either way.
            UnitRef killer = Recent(__instance);
            UnitRef deferred;
            if (deferredKiller.TryGetValue(__instance, out deferred))
            {
                deferredKiller.Remove(__instance);
                if (killer == null && deferred.Alive) killer = deferred;
            }
            // A self-kill is reported with a null killer.
            if (victim != null && UnitKilled != null)
                try { UnitKilled(victim, killer != null && killer != victim ? killer : null); }
                catch (Exception e) { Launcher.WarnOnce("hero_killed", "Death listener failed: " + e.GetBaseException().Message); }
        }

        internal static void ResetBattle()
        {
            // Per-battle tracking only; registrations, global gates and event listeners survive
            // into the next battle.
            reportedDeaths.Clear();
            lastAttacker.Clear();
            deferredKiller.Clear();
            pending.Clear();
        }

        internal static void Clear()
        {
            // Full teardown of registrations, listeners, tracking and the install flag.
            gates.Clear(); observers.Clear(); lethal.Clear();
            lastAttacker.Clear(); deferredKiller.Clear(); reportedDeaths.Clear();
            pending.Clear(); globalGates.Clear();
            UnitKilled = null; AnyDamage = null;
            installed = false; harmony = null;
        }
    }
}
