/*
 * Decides, on each death reported by MarvelHooks.UnitKilled, whether a symbiote moves to a new
 * host. When a unit with VenomController dies and is not itself a SymbioteHost, its killer may
 * become host once. When such a unit kills another and VictimInfection is on, the victim may rise
 * as a host within count limits. Both routes go through Verdict, which passes a reflected unit
 * cost and several component checks to SymbioteRules, and both record their outcome in a 64-entry
 * Journal. Ensure must run before kills can be seen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace MarvelPrototype
{
    // ===========================================================================
    // THE INFECTION. Two routes: a dead Venom's last host, and Venom's victims.
    // ===========================================================================
    internal static class SymbioteInfection
    {
        static bool subscribed;
        /// <summary>
        /// Counts victims raised by all Venom units together; checked by SymbioteRules.VictimRoute
        /// and reset by Clear.
        /// </summary>
        internal static int GlobalVictimHosts;
        internal static bool VictimInfection;      // off by default
        internal static readonly List<string> Journal = new List<string>();

        internal static void Ensure()
        {
            // Subscribes once only. Clear resets the flag, so the next Ensure removes the old
            // handler before subscribing again.
            if (subscribed) return;
            subscribed = true;
            MarvelHooks.UnitKilled -= OnKilled;
            MarvelHooks.UnitKilled += OnKilled;
        }
        internal static void Clear() { subscribed = false; GlobalVictimHosts = 0; Journal.Clear(); }
        /// <summary>
        /// Keeps the newest 64 messages by dropping the oldest, and mirrors each one to the
        /// launcher log.
        /// </summary>
        static void Log(string s) { Journal.Add(s); if (Journal.Count > 64) Journal.RemoveAt(0); Launcher.LogInfo("SYMBIOTE " + s); }

        // ---- the cost gate -------------------------------------------------
        // UnitBlueprint.GetUnitCost(bool) is the shared game truth. A failure of ANY kind
        // returns null. There is no fallback cost.
        internal static long? Cost(UnitRef u)
        {
            if (u == null || !u.Unit) return null;
            object bp = R.Get(u.Unit, "unitBlueprint");
            if (bp == null) return null;
            try
            {
                // Finds a public instance GetUnitCost(bool) by signature and calls it with true;
                // Convert.ToInt64 accepts whatever numeric type it returns.
                var m = bp.GetType().GetMethod("GetUnitCost", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof(bool) }, null);
                if (m == null) return null;
                return Convert.ToInt64(m.Invoke(bp, new object[] { true }));
            }
            catch (Exception ex)
            {
                // The key includes the unit id, so the warning is tracked per unit.
                Launcher.WarnOnce("symbiote_cost_" + u.Id, "Symbiote: unit cost unavailable (" + ex.GetBaseException().Message + "); infection refused.");
                return null;
            }
        }
        /// <summary>
        /// A unit counts as Strange by its character id or by carrying the StrangeImmunity marker.
        /// </summary>
        internal static bool IsStrange(UnitRef u)
        {
            if (u == null || !u.Unit) return false;
            var ch = u.Unit.GetComponent<MarvelCharacter>();
            if (ch && ch.CharacterID == MarvelCharacterID.DoctorStrange) return true;
            return u.Unit.GetComponent<StrangeImmunity>() != null;
        }
        // Summoned illusions are excluded by component, not by name.
        static bool Illusion(UnitRef u)
        {
            var a = u.Unit.GetComponent<LokiSummonedUnit>();
            // StrangeImmunity also makes this return true.
            return (a && a.IsLokiIllusion) || u.Unit.GetComponent<StrangeImmunity>() != null;
        }
        internal static InfectionVerdict Verdict(UnitRef u, bool requiresAlive)
        {
            if (u == null || !u.Unit) return InfectionVerdict.NotAlive;
            bool strange = IsStrange(u);
            // Strange units get cost 0 without any reflection, so their verdict never fails on the
            // cost lookup; the strange flag goes to SymbioteRules to rule on.
            long? cost = strange ? (long?)0L : Cost(u);
            return SymbioteRules.Check(strange, cost, u.Unit.GetComponent<SymbioteHost>() != null, Illusion(u), requiresAlive, u.Alive);
        }

        internal static string Name(UnitRef u)
        {
            // Gives the blueprint object's name for logs, or "?" when the unit or its blueprint is
            // missing.
            var bp = u != null && u.Unit ? R.Get(u.Unit, "unitBlueprint") as UnityEngine.Object : null;
            return bp ? bp.name : "?";
        }

        // ---- routes --------------------------------------------------------
        static void OnKilled(UnitRef victim, UnitRef killer)
        {
            // Deaths outside a battle are ignored.
            if (victim == null || !victim.Unit || !World.InBattle) return;
            var venom = victim.Unit.GetComponent<VenomController>();
            // A dying unit with VenomController that is itself a host does not start the last-host
            // route.
            if (venom && !victim.Unit.GetComponent<SymbioteHost>()) LastHost(venom, victim, killer);
            if (killer == null || !killer.Unit) return;
            var bestFriend = killer.Unit.GetComponent<VenomController>();
            bool killerIsHost = killer.Unit.GetComponent<SymbioteHost>() != null;
            // Self-kills are excluded, and this route runs only with VictimInfection on; it can
            // run in the same call as the last-host route.
            if (bestFriend && victim != killer && VictimInfection) VenomKill(bestFriend, killer, victim, killerIsHost);
        }

        // ROUTE 1. A dead Venom passes once to its killer, if the killer is a legal host.
        static void LastHost(VenomController venom, UnitRef dead, UnitRef killer)
        {
            // The flag is checked and then set before any other test, so a refused killer or a
            // failed attach still uses up the single transfer.
            if (!SymbioteRules.CanTransfer(venom.TransferUsed, true)) { Log("LAST_HOST refused: transfer already used, venom=" + dead.Id); return; }
            venom.TransferUsed = true;
            if (killer == null || !killer.Unit) { Log("LAST_HOST no killer resolved for venom=" + dead.Id + "; symbiote dissolves"); Dissolve(dead); return; }
            var why = Verdict(killer, true);
            if (why != InfectionVerdict.Allowed)
            {
                Log("LAST_HOST refused killer=" + killer.Id + " (" + Name(killer) + ") verdict=" + why + " cost=" + Cost(killer) + "; no other target is chosen");
                Dissolve(dead); return;
            }
            int venomTeam = dead.Team;
            // A null result is logged as a refused team change, and the symbiote dissolves.
            var host = SymbioteHost.Attach(killer, InfectionRoute.LastHost, dead.Id, venomTeam, true);
            if (!host)
            {
                Log("LAST_HOST native team change refused for killer=" + killer.Id + "; symbiote dissolves");
                Dissolve(dead);
                return;
            }
            // The transfer object owns the flight and later calls host.Bond or
            // host.TransferFailed.
            var flow = new GameObject("Marvel_Symbiote_LastHostTransfer").AddComponent<SymbioteTransfer>();
            flow.Begin(dead, host);
            Log("LAST_HOST venom=" + dead.Id + " -> killer=" + killer.Id + " (" + Name(killer) + ") cost=" + Cost(killer) + " team " + killer.Team + " (Venom team " + venomTeam + ")");
        }

        // ROUTE 2. A victim killed by Venom rises as a host, gated by the per-Venom and global
        // host counts and by the victim's own verdict.
        static void VenomKill(VenomController venom, UnitRef venomUnit, UnitRef victim, bool killerIsHost)
        {
            // The count gates are checked before the victim itself, and neither counter changes on
            // a refusal.
            var gate = SymbioteRules.VictimRoute(victim != null, killerIsHost, venom.VictimHosts, GlobalVictimHosts);
            if (gate != InfectionVerdict.Allowed) { Log("VICTIM refused " + victim.Id + " verdict=" + gate); return; }
            // requiresAlive is false because the victim has just been killed.
            var why = Verdict(victim, false);
            if (why != InfectionVerdict.Allowed)
            {
                Log("VICTIM refused " + victim.Id + " (" + Name(victim) + ") verdict=" + why + " cost=" + Cost(victim));
                return;
            }
            var bp = R.Get(victim.Unit, "unitBlueprint") as UnityEngine.Object;
            if (!bp) { Log("VICTIM refused " + victim.Id + ": blueprint missing"); return; }
            // Counters rise only after every check and the blueprint lookup have passed.
            venom.VictimHosts++; GlobalVictimHosts++;
            new GameObject("Marvel_Symbiote_VictimRise").AddComponent<SymbioteRise>().Begin(venom, venomUnit, victim, bp);
            Log("VICTIM " + victim.Id + " (" + Name(victim) + ") killed by Venom " + venomUnit.Id + " -> rising as host, cost=" + Cost(victim));
        }

        // No host: the symbiote dissolves visibly. Silence would look broken.
        static void Dissolve(UnitRef dead)
        {
            // Releases sixteen dark wisps at the torso, or at the unit position when there is no
            // torso.
            MarvelVfx.Wisps(dead.Torso ? dead.Torso.position : dead.Position, new Color(0.06f, 0.06f, 0.09f, 0.9f), 16, 0.5f, 1.4f);
        }

        // ---- spawn from the supplied UnitBlueprint --------------------------
        internal static Component SpawnFrom(UnityEngine.Object blueprint, Vector3 position, Vector3 facing, int team, float size)
        {
            // Picks the first Spawn method of any visibility whose five parameters start with a
            // Vector3; the rest of the signature is not checked.
            var m = blueprint.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).FirstOrDefault(k => k.Name == "Spawn" && k.GetParameters().Length == 5 && k.GetParameters()[0].ParameterType == typeof(Vector3));
            if (m == null) throw new MissingMethodException("UnitBlueprint.Spawn(Vector3,Quaternion,Team,float,UnitPoolInfo?)");
            var pi = m.GetParameters();
            // A facing near zero falls back to world forward, team is cast to the parameter's enum
            // type, size is clamped to 0.3..4 (5 becomes 4), and the last argument is null.
            object res = m.Invoke(blueprint, new object[] { position, Quaternion.LookRotation(facing.sqrMagnitude > 0.01f ? facing : Vector3.forward), Enum.ToObject(pi[2].ParameterType, team), Mathf.Clamp(size, 0.3f, 4f), null });
            // Reads the result as a sequence and returns the first GameObject or Component that
            // carries World.UnitType; any other result gives null.
            var arr = res as System.Collections.IEnumerable;
            if (arr != null) foreach (object o in arr)
                {
                    var go = o as GameObject; var c = o as Component;
                    var un = go ? go.GetComponent(World.UnitType) : c ? c.GetComponent(World.UnitType) : null;
                    if (un) return un;
                }
            return null;
        }
    }

    /// <summary>
    /// Marker only: its presence makes both IsStrange and Illusion return true.
    /// </summary>
    public sealed class StrangeImmunity : MonoBehaviour { }
}
