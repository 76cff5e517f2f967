/*
 * Neutralizes hostile projectiles and ranged hits around a hero by spending shield energy.
 * TransmutationAdapters fills its list on first access, and Find returns the first adapter whose
 * Match accepts a flight, so list order is priority. StrangeTransmutation recharges energy on
 * every physics step and scans ProjectileTracker.Flights every 0.04 s for flights on course to the
 * hero. Every 0.12 s it may also portal one shot aimed at a nearby ally back toward its shooter.
 * Gate is a separate path for direct hits and returns false when the shield absorbs the hit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace MarvelPrototype;

internal static class TransmutationAdapters
{
    /// <summary>
    /// Find scans this list front to back, so earlier entries win; Register puts its adapters at
    /// the front and Ensure appends the built-ins.
    /// </summary>
    private static readonly List<TransmutationAdapter> list = new();
    /// <summary>
    /// Set once the built-ins are added and never reset.
    /// </summary>
    private static bool ready;

    internal static IEnumerable<TransmutationAdapter> All { get { Ensure(); return list; } }

    /// <summary>
    /// Ensure runs first so that an adapter sharing a built-in's name removes that built-in.
    /// Inserting at index 0 gives registered adapters priority over every built-in one.
    /// </summary>
    internal static void Register(TransmutationAdapter a)
    { Ensure(); list.RemoveAll(x => x.Name == a.Name); list.Insert(0, a); }

    private static void Ensure()
    {
        // The flag is set before the list is filled, so the built-ins are added exactly once.
        if (ready) return; ready = true;
        // Typed adapters with exact cancellation where the source type is known.
        Add("HawkeyeArrow", typeof(HawkeyeArrow), c => ((HawkeyeArrow)c).Cancel());
        Add("WidowProjectile", typeof(WidowProjectile), c => ((WidowProjectile)c).Cancel());
        Add("LokiEnergyProjectile", typeof(LokiEnergyProjectile), c => ((LokiEnergyProjectile)c).Cancel());
        Add("MaestroProjectile", typeof(MaestroProjectile), c => ((MaestroProjectile)c).Cancel());
        // No Cancel is called for these two types; the whole GameObject is destroyed instead.
        Add("CaptainBullet", typeof(CaptainBullet), c => UnityEngine.Object.Destroy(c.gameObject));
        Add("IronManProjectile", typeof(IronManProjectile), c => { UnityEngine.Object.Destroy(c.gameObject); });
        // Thor's weapon is only deflected, never transmuted.
        list.Add(new TransmutationAdapter { Name = "ThorWeaponBody(block)", Match = c => c is ThorWeaponBody,
            Neutralize = Block, Transmute = false });
        // Captain's shield is only deflected, never transmuted.
        list.Add(new TransmutationAdapter { Name = "CaptainShield(block)",
            Match = c => c.GetComponentInParent<CaptainShieldSystem>() != null,
            Neutralize = Block, Transmute = false });
        // Native ProjectileHit projectiles are neutralized through their own fields.
        list.Add(new TransmutationAdapter { Name = "TABS ProjectileHit", Match = c => c.GetType().Name == "ProjectileHit" || c.GetComponent(R.Type("ProjectileHit") ?? typeof(TransmutationAdapters)) != null,
            Neutralize = NativeProjectile });
        // Loose flying rigidbodies that belong to no unit.
        list.Add(new TransmutationAdapter { Name = "Rigidbody flying object", Match = c => c is Rigidbody && World.Get(c) == null,
            Neutralize = c => { var r = (Rigidbody)c; if (!r.isKinematic) { r.velocity = Vector3.zero; r.angularVelocity = Vector3.zero; }
                // Kinematic bodies keep their velocity. Every Behaviour is disabled first because
                // Unity's Destroy only takes effect at the end of the frame.
                foreach (var b in r.GetComponents<Behaviour>()) b.enabled = false; UnityEngine.Object.Destroy(r.gameObject); } });
    }

    /// <summary>
    /// Matches instances of type and of its subclasses; Transmute is not set here.
    /// </summary>
    private static void Add(string name, Type type, Action<Component> cancel)
    { list.Add(new TransmutationAdapter { Name = name, Match = c => type.IsInstanceOfType(c), Neutralize = cancel }); }

    /// <summary>
    /// Deflects instead of removing: the velocity is reversed, quartered and lifted by 2, and spin
    /// is damped to 20 percent. For example, (0,0,-20) becomes (0,2,5). The Rigidbody is looked up
    /// on the component first, then on its parents; kinematic or missing bodies are left alone.
    /// </summary>
    private static void Block(Component c)
    {
        var rb = c.GetComponent<Rigidbody>() ?? c.GetComponentInParent<Rigidbody>();
        if (rb && !rb.isKinematic) { rb.velocity = -rb.velocity * 0.25f + Vector3.up * 2f; rb.angularVelocity *= 0.2f; }
    }

    private static void NativeProjectile(Component c)
    {
        // The component is either the ProjectileHit itself or is searched for one by type; hit may
        // be null.
        var hit = c.GetType().Name == "ProjectileHit" ? c : c.GetComponent(R.Type("ProjectileHit"));
        var go = c.gameObject;
        if (hit)
        {
            R.Set(hit, "damage", 0f); R.Set(hit, "force", 0f); R.Set(hit, "done", true); R.Set(hit, "allowedHits", 0);
        }
        // If R.Type yields null, GetComponent is asked for a Transform instead, and the name check
        // then rejects it, so only a real MoveTransform is stopped.
        if (go.GetComponent(R.Type("MoveTransform") ?? typeof(Transform)) is Component move && move.GetType().Name == "MoveTransform")
        { R.Set(move, "velocity", Vector3.zero); ((Behaviour)move).enabled = false; }
        foreach (var b in go.GetComponentsInChildren<Behaviour>())
            if (b && b.GetType().Name.StartsWith("Projectile")) b.enabled = false;
        foreach (var col in go.GetComponentsInChildren<Collider>()) col.enabled = false;
        var rb = go.GetComponent<Rigidbody>();
        // Only non-kinematic bodies are frozen.
        if (rb && !rb.isKinematic) { rb.velocity = Vector3.zero; rb.isKinematic = true; }
        bool managed = hit && R.Get<bool>(hit, "IsManagedByPool", false);
        var release = hit && R.Get(hit, "ReleaseSelf") is Action ret ? ret : null;
        // When hit reports IsManagedByPool and exposes a ReleaseSelf Action, that action runs and
        // the method returns. If the action throws, the object is deactivated and destroyed like
        // any other.
        if (managed && release != null) { try { release(); return; } catch { } }
        go.SetActive(false); UnityEngine.Object.Destroy(go);
    }

    /// <summary>
    /// For each adapter in order, the Marker is tried before the Body. An adapter whose Match
    /// throws is skipped, and the method returns null when nothing matches.
    /// </summary>
    internal static TransmutationAdapter Find(FlightRef f)
    {
        Ensure();
        foreach (var a in list)
        {
            try
            {
                if (f.Marker && a.Match(f.Marker)) return a;
                if (f.Body && a.Match(f.Body)) return a;
            }
            catch { }
        }
        return null;
    }
}

/// <summary>
/// FixedUpdate does nothing until Begin has set Owner, so Begin must run first.
/// </summary>
public sealed class StrangeTransmutation : MonoBehaviour
{
    internal StrangeController Owner;
    internal float Energy => energy;
    /// <summary>
    /// Holds the instance IDs of flight transforms already handled, so that no flight is charged
    /// twice.
    /// </summary>
    private readonly HashSet<int> claimed = new();
    /// <summary>
    /// Counts uses per adapter Name; Gate adds its own "Hitscan/beam gate" key.
    /// </summary>
    internal readonly Dictionary<string, int> ByAdapter = new();
    private float energy, nextScan, lastBeamFx, nextAllyScan;
    internal int Intercepted, BeamTicks, Redirected, Blocked, Exhausted;
    internal float DamagePrevented;

    internal void Begin(StrangeController o) { Owner = o; energy = StrangeRules.ShieldCapacity(false); }

    /// <summary>
    /// Energy is deducted only when it covers the whole cost, so it never goes negative here; a
    /// refusal increments Exhausted.
    /// </summary>
    private bool Spend(float damage)
    {
        float cost = StrangeRules.InterceptCost(damage);
        if (energy < cost) { Exhausted++; return false; }
        energy -= cost; return true;
    }

    private void FixedUpdate()
    {
        if (!Owner || !Owner.Live) return;
        bool awakened = Owner.Awakened;
        // The clamp to the current capacity means that leaving the awakened state trims any
        // surplus energy down to the lower cap on the next step.
        energy = Mathf.Min(StrangeRules.ShieldCapacity(awakened), energy + StrangeRules.ShieldRechargeRate(awakened) * Time.fixedDeltaTime);
        if (Time.time < nextScan) return;
        // This throttle is independent of the fixed timestep.
        nextScan = Time.time + 0.04f;
        ProjectileTracker.Refresh();
        var self = Owner.Self; var center = Owner.Center; float r = self.Scale;
        foreach (var f in ProjectileTracker.Flights)
        {
            if (!f.Transform || claimed.Contains(f.Transform.GetInstanceID())) continue;
            // Same-team flights are skipped; ownerless flights are still considered.
            if (f.Owner != null && f.Owner.Team == self.Team) continue;
            // The speed floor also keeps the division on the next lines away from tiny values.
            var v = f.Velocity; if (v.magnitude < 2.5f) continue;
            var delta = center - f.Transform.position;
            // t is the time until closest approach in a straight line, and miss is the distance at
            // that moment. Example: a flight at the origin moving at (10,0,0) with center at
            // (5,1,0) gives delta (5,1,0), t = 50/100 = 0.5 and miss = 1.
            float t = Vector3.Dot(delta, v) / v.sqrMagnitude;
            float miss = (delta - v * t).magnitude;
            if (!StrangeRules.Threatening(t, miss, r)) continue;
            var adapter = TransmutationAdapters.Find(f); if (adapter == null) continue;
            // A flight without a marker is assumed to do 60 damage.
            float damage = f.Marker ? R.Get(f.Marker, "damage", 60f) : 60f;
            if (!Spend(damage)) continue;
            // The flight is claimed after paying and before neutralizing, so a failing adapter
            // still never costs energy twice for the same flight.
            claimed.Add(f.Transform.GetInstanceID());
            var at = f.Transform.position; var inbound = -v.normalized;
            MarvelVfx.Rune(at, Quaternion.LookRotation(inbound), 0.55f * r, new Color(1f, 0.62f, 0.15f), 0.45f);
            HeroAudio.Play(HeroSound.Shield, at, 0.35f, 1.1f);
            // The component passed in mirrors Find's order: the marker if it matched, otherwise
            // the body. A failure is warned once per adapter name, and counting continues.
            try { adapter.Neutralize(f.Marker && adapter.Match(f.Marker) ? f.Marker : f.Body); }
            catch (Exception e) { Launcher.WarnOnce("strange_adapter_" + adapter.Name, "Transmutation adapter " + adapter.Name + " failed: " + e.GetBaseException().Message); }
            adapter.Uses++;
            ByAdapter.TryGetValue(adapter.Name, out int prior);
            ByAdapter[adapter.Name] = prior + 1;
            // Only transmuting adapters add to Intercepted and DamagePrevented; deflecting ones
            // count as Blocked.
            if (adapter.Transmute)
            {
                Intercepted++;
                DamagePrevented += damage;
                MarvelVfx.Butterflies(at, inbound + Vector3.up * 0.3f, StrangeRules.ButterflyCount(damage, false), Owner.Awakened ? new Color(1f, 0.8f, 0.3f) : new Color(1f, 0.55f, 0.18f), r);
                HeroAudio.Play(HeroSound.Flutter, at, 0.4f, 1f);
            }
            else Blocked++;
        }
        // After this clear, a flight that is still in the air can be claimed again.
        if (claimed.Count > 512) claimed.Clear();
        if (Time.time >= nextAllyScan) { nextAllyScan = Time.time + 0.12f; Redirect(center); }
    }

    /// <summary>
    /// Looks at up to eight living allies within 6 units of center (36 is 6 squared). The first
    /// enemy shot due to reach an ally's torso within 0.5 s and 1 unit is portalled next to its
    /// shooter and sent back at the same speed. The return means at most one flight is handled per
    /// call.
    /// </summary>
    private void Redirect(Vector3 center)
    {
        var self = Owner.Self; if (!Owner.CanCast(StrangeSpell.Portal, true)) return;
        foreach (var ally in World.Units.Where(u => u.Alive && u.Team == self.Team && u != self && (u.Position - center).sqrMagnitude < 36f).Take(8))
        {
            var point = ally.Torso ? ally.Torso.position : ally.Position;
            foreach (var f in ProjectileTracker.Flights)
            {
                if (!f.Transform || !f.Body || f.Body.isKinematic || claimed.Contains(f.Transform.GetInstanceID())) continue;
                // An owning unit is required because the shot is aimed back at it.
                if (f.Owner == null || f.Owner.Team == self.Team || !f.Owner.Unit) continue;
                var v = f.Velocity; if (v.sqrMagnitude < 6f) continue;
                var delta = point - f.Transform.position;
                float t = Vector3.Dot(delta, v) / v.sqrMagnitude;
                float miss = (delta - v * t).magnitude;
                if (t <= 0f || t > 0.5f || miss > 1f) continue;
                var at = f.Transform.position + v * 0.05f;
                var from = f.Owner.Torso ? f.Owner.Torso.position : f.Owner.Position;
                // The exit point is 3 units from the shooter toward the projectile, raised 0.5.
                // Example: with the shooter at the origin and the projectile at (10,0,0), it exits
                // at (3,0.5,0) and flies back toward the origin.
                var sendTo = from + (f.Transform.position - from).normalized * 3f + Vector3.up * 0.5f;
                MarvelVfx.Portal(at, Quaternion.LookRotation(-v.normalized), 0.45f, new Color(1f, 0.55f, 0.1f), 0.7f);
                MarvelVfx.Portal(sendTo, Quaternion.LookRotation((from - sendTo).normalized), 0.45f, new Color(1f, 0.55f, 0.1f), 0.7f);
                f.Body.position = sendTo; f.Transform.position = sendTo;
                f.Body.velocity = (from - sendTo).normalized * v.magnitude;
                // The same fallback-and-name check as in NativeProjectile. The new team is
                // converted into the existing field's enum type.
                if (f.Body.GetComponent(R.Type("TeamHolder") ?? typeof(Transform)) is Component holder && holder.GetType().Name == "TeamHolder")
                { var cur = R.Get(holder, "team"); if (cur != null) R.Set(holder, "team", Enum.ToObject(cur.GetType(), self.Team)); }
                claimed.Add(f.Transform.GetInstanceID()); Redirected++;
                // Owner.Spent is called only after a redirect actually happens.
                Owner.Spent(StrangeSpell.Portal);
                HeroAudio.Play(HeroSound.Portal, at, 0.4f, 1f);
                return;
            }
        }
    }

    /// <summary>
    /// Returns true to let a hit through. Hits with no damage, hits with neither an attacker nor a
    /// direct damager, hits StrangeRules.Ranged rejects, and hits the energy cannot pay for all
    /// pass.
    /// </summary>
    internal bool Gate(MarvelHit hit)
    {
        if (hit.Damage <= 0f) return true;
        var self = Owner.Self; var src = hit.Attacker;
        // The distance is 0 when the attacker is not a unit.
        float dist = src != null && src.Unit ? Vector3.Distance(src.Position, self.Position) : 0f;
        // A direct damager is a Damager that belongs to no unit, or any Damager when the attacker
        // is missing or not a unit.
        bool directDamager = hit.Damager && (src == null || !src.Unit || (World.Get(hit.Damager) == null && hit.Damager.GetComponentInParent(World.UnitType) == null));
        if (src == null && !directDamager) return true;
        if (!StrangeRules.Ranged(dist, src != null ? src.WeaponReach : 0f, directDamager)) return true;
        if (!Spend(hit.Damage)) return true;
        BeamTicks++;
        DamagePrevented += hit.Damage;
        // Without an attacking unit, the source is placed 3 units back along the hit direction.
        var from = (src != null && src.Unit ? (src.Torso ? src.Torso.position : src.Position) : (Owner.Center - hit.Direction.normalized * 3f));
        var dir = (from - Owner.Center).normalized;
        var origin = Owner.Center + dir * 0.8f * self.Scale;
        // Effects are limited to one burst per 0.22 s, while energy and counters are charged on
        // every hit.
        if (Time.time - lastBeamFx > 0.22f)
        {
            lastBeamFx = Time.time;
            MarvelVfx.Rune(origin, Quaternion.LookRotation(dir), 0.7f * self.Scale, new Color(1f, 0.62f, 0.15f), 0.4f);
            MarvelVfx.Butterflies(origin, dir, StrangeRules.ButterflyCount(hit.Damage, true), new Color(1f, 0.6f, 0.2f), self.Scale);
            HeroAudio.Play(HeroSound.Shield, origin, 0.25f, 1.25f);
        }
        ByAdapter.TryGetValue("Hitscan/beam gate", out int prior);
        ByAdapter["Hitscan/beam gate"] = prior + 1;
        return false;
    }
}
