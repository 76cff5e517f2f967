/*
 * Wraps the game's unit components, reached by reflection, in cached helper objects and answers
 * world queries for them. GUnit is built once per unit and resolves its bones, main rigidbody and
 * size scale at construction; later reads of health, team, death state and blueprint go back to
 * the live component each time. GoblinWorld needs Ready() to set UnitType before Get or Refresh
 * can return anything. Refresh then rebuilds the shared Units list from a cache keyed by instance
 * ID, which Enemies filters. Ground and Blocked raycast through one shared hit buffer, skipping
 * triggers, unit parts and the mod's own gliders, projectiles and drones.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MarvelPrototype.GreenGoblin
{
    /// <summary>
    /// Bones and the transforms chosen from them are fixed when the object is built, so bones added
    /// to the unit later are not found.
    /// </summary>
    internal sealed class GUnit
    {
        internal readonly Component Unit;
        internal readonly object Data;
        internal readonly Rigidbody[] Bodies;
        internal readonly Dictionary<string, Transform> Bones = new Dictionary<string, Transform>(StringComparer.OrdinalIgnoreCase);
        internal readonly Transform Hip, Torso, Head, LeftHand, RightHand, LeftFoot, RightFoot;
        internal readonly Rigidbody Main;
        internal readonly float Scale;
        internal GUnit(Component unit)
        {
            Unit = unit;
            Data = R.Get(unit, "data");
            Bodies = unit.GetComponentsInChildren<Rigidbody>(true);
            // Names match case-insensitively and the first transform with a given name wins; later
            // duplicates in the hierarchy are ignored.
            foreach (var t in unit.GetComponentsInChildren<Transform>(true)) if (!Bones.ContainsKey(t.name)) Bones[t.name] = t;
            Hip = R.Get<Transform>(unit, "Hip", null) ?? Bone("hip", "Hip", "M_Waist");
            Torso = Bone("torso", "Torso", "M_Torso") ?? Hip;
            Head = R.Get<Transform>(unit, "Head", null) ?? Bone("head", "Head", "M_Head");
            LeftHand = Bone("leftHand", "HandLeft", "Hand_Left", "M_Wrist_Left");
            RightHand = Bone("rightHand", "HandRight", "Hand_Right", "M_Wrist_Right");
            LeftFoot = Bone("footLeft", "FootLeft", "Foot_Left", "M_Foot_Left");
            RightFoot = Bone("footRight", "FootRight", "Foot_Right", "M_Foot_Right");
            // Falls back to the hip's own rigidbody and may still be null, which is why Position,
            // Velocity and Frozen test Main first.
            Main = R.Get<Rigidbody>(Data, "mainRig", null) ?? (Hip ? Hip.GetComponent<Rigidbody>() : null);
            // Head-to-left-foot distance compared with a 1.65 reference: 3.3 gives Scale 2, 0.3
            // gives 0.18 which clamps to 0.35, and a missing head or foot gives exactly 1.
            float height = Head && LeftFoot ? Vector3.Distance(Head.position, LeftFoot.position) : 1.65f;
            Scale = Mathf.Clamp(height / 1.65f, 0.35f, 12f);
        }
        /// <summary>
        /// Each candidate is tried in order, first as a field on Data and then as a bone name, so
        /// earlier names take priority; returns null if none match.
        /// </summary>
        internal Transform Bone(params string[] names)
        {
            foreach (var n in names)
            {
                var t = R.Get<Transform>(Data, n, null);
                if (t) return t;
                if (Bones.TryGetValue(n, out t)) return t;
            }
            return null;
        }
        internal int Id { get { return Unit ? Unit.GetInstanceID() : 0; } }
        /// <summary>
        /// A unit counts as dead if either the unit's flag or the data's flag is set; a missing
        /// flag reads as false.
        /// </summary>
        internal bool Alive { get { return Unit && Unit.gameObject.activeInHierarchy && !R.Get<bool>(Unit, "dead", false) && !R.Get<bool>(Data, "Dead", false); } }
        /// <summary>
        /// Returns -1 when the unit has no Team value.
        /// </summary>
        internal int Team { get { var t = R.Get(Unit, "Team"); return t == null ? -1 : Convert.ToInt32(t); } }
        internal Vector3 Position { get { return Main ? Main.position : (Unit ? Unit.transform.position : Vector3.zero); } }
        internal Vector3 Velocity { get { return Main ? Main.velocity : Vector3.zero; } }
        internal Vector3 Chest { get { return Torso ? Torso.position : Position + Vector3.up * .3f * Scale; } }
        internal float Health { get { return R.Get<float>(Data, "health", 0); } }
        internal float MaxHealth { get { return Mathf.Max(1, R.Get<float>(Data, "maxHealth", 1)); } }
        internal object Blueprint { get { return R.Get(Unit, "unitBlueprint"); } }
        internal bool Frozen { get { return Main && Main.isKinematic; } }
        /// <summary>
        /// The facing is flattened onto the ground plane; if it points almost straight up or down,
        /// world forward is used instead.
        /// </summary>
        internal Vector3 Forward { get { var f = R.Get<Transform>(Data, "characterForwardObject", null); var v = f ? f.forward : Unit.transform.forward; v.y = 0; return v.sqrMagnitude > 0.001f ? v.normalized : Vector3.forward; } }
        /// <summary>
        /// Sums every live body's mass but never returns less than 1.
        /// </summary>
        internal float Mass { get { float m = 0; foreach (var b in Bodies) if (b) m += b.mass; return Mathf.Max(1, m); } }
        internal void Damage(float amount, Vector3 direction, GUnit source)
        {
            // Dead targets and zero, negative or NaN amounts are dropped before any reflection
            // work.
            if (!Alive || amount <= 0 || float.IsNaN(amount)) return;
            object handler = R.Get(Data, "healthHandler");
            if (handler == null) return;
            var type = handler.GetType();
            MethodInfo method;
            // The lookup is cached per handler type, including a null result, so a type without
            // the method is searched only once and later calls just warn and return.
            if (!takeDamage.TryGetValue(type, out method)) { method = R.Method(type, "TakeDamage", 4); takeDamage[type] = method; }
            if (method == null) { GoblinPlugin.WarnOnce("damage", "TABS TakeDamage(float,Vector3,Unit,DamageType) not found."); return; }
            var damageType = method.GetParameters()[3].ParameterType;
            // Uses the damage enum's "Default" member if it has one, otherwise the enum value 0.
            object value = Enum.GetNames(damageType).Contains("Default") ? Enum.Parse(damageType, "Default") : Enum.ToObject(damageType, 0);
            method.Invoke(handler, new object[] { amount, direction, source != null && source.Unit ? source.Unit : null, value });
        }
        /// <summary>
        /// Shared by every GUnit, since handlers of the same type share one method.
        /// </summary>
        static readonly Dictionary<Type, MethodInfo> takeDamage = new Dictionary<Type, MethodInfo>();
        internal void Push(Vector3 velocityChange, float cap)
        {
            // Clamping happens before the finite check, and VelocityChange ignores mass, so each
            // non-kinematic body gets the same capped change.
            velocityChange = Vector3.ClampMagnitude(velocityChange, cap);
            if (!GoblinRules.Finite(velocityChange)) return;
            foreach (var b in Bodies) if (b && !b.isKinematic) b.AddForce(velocityChange, ForceMode.VelocityChange);
        }
        internal bool Owns(Collider c) { return c && Unit && c.transform.IsChildOf(Unit.transform); }
    }
    internal static class GoblinWorld
    {
        internal static readonly List<GUnit> Units = new List<GUnit>();
        /// <summary>
        /// Maps instance IDs to wrappers; entries can outlive their units until Refresh prunes
        /// them.
        /// </summary>
        static readonly Dictionary<int, GUnit> cache = new Dictionary<int, GUnit>();
        internal static Type UnitType;
        static MethodInfo service;
        static float nextScan;
        static int battleFrame = -1;
        static bool battle;
        static readonly RaycastHit[] hits = new RaycastHit[32];
        internal static bool Ready()
        {
            UnitType = R.Type("Landfall.TABS.Unit");
            if (UnitType == null) return false;
            // If the lookup fails, service stays null and is tried again on the next call;
            // InBattle then reports false.
            if (service == null)
            {
                var locator = R.Type("ServiceLocator");
                var state = R.Type("Landfall.TABS.GameState.GameStateManager");
                if (locator != null && state != null)
                {
                    var method = locator.GetMethods(BindingFlags.Public | BindingFlags.Static).FirstOrDefault(x => x.Name == "GetService" && x.IsGenericMethodDefinition && x.GetParameters().Length == 0);
                    if (method != null) service = method.MakeGenericMethod(state);
                }
            }
            return true;
        }
        internal static bool InBattle
        {
            get
            {
                // The battle state is computed at most once per frame and reused for later calls
                // in that frame.
                if (battleFrame == Time.frameCount) return battle;
                battleFrame = Time.frameCount; battle = false;
                if (service == null) return false;
                // Either the name "BattleState" or the value 1 counts as battle; any exception
                // counts as not in battle.
                try { var s = R.Get(service.Invoke(null, null), "GameState"); battle = s != null && (s.ToString() == "BattleState" || Convert.ToInt32(s) == 1); }
                catch { battle = false; }
                return battle;
            }
        }
        internal static GUnit Get(Component c)
        {
            if (!c || UnitType == null) return null;
            // Accepts a unit or any child of one and walks up to the owning unit.
            var u = UnitType.IsInstanceOfType(c) ? c : (Component)c.GetComponentInParent(UnitType);
            if (!u) return null;
            GUnit g;
            int id = u.GetInstanceID();
            // A cached wrapper is reused only while its Unity object still exists; a destroyed one
            // is rebuilt.
            if (cache.TryGetValue(id, out g) && g.Unit) return g;
            // Units without a data value are neither wrapped nor cached, so they are checked again
            // on later calls.
            if (R.Get(u, "data") == null) return null;
            g = new GUnit(u);
            cache[id] = g;
            return g;
        }
        internal static void Refresh(bool force = false)
        {
            // Throttled to once per 0.25 s of unscaled time, so it still runs while the game's
            // time scale is zero; force bypasses the throttle.
            if (!force && Time.unscaledTime < nextScan) return;
            nextScan = Time.unscaledTime + .25f;
            Units.Clear();
            if (UnitType == null) return;
            foreach (var o in UnityEngine.Object.FindObjectsOfType(UnitType))
            {
                var g = Get(o as Component);
                if (g != null && g.Unit) Units.Add(g);
            }
            // Dead entries are pruned only when the cache grows past the live count by more than
            // 64, for example 75 entries against 10 units.
            if (cache.Count > Units.Count + 64) foreach (int key in cache.Where(p => !p.Value.Unit).Select(p => p.Key).ToArray()) cache.Remove(key);
        }
        internal static void Forget() { Units.Clear(); cache.Clear(); }
        internal static IEnumerable<GUnit> Enemies(int team, Vector3 center, float range)
        {
            float sq = range * range;
            // Lazily filters the last Refresh result by a strict squared-distance check, so a unit
            // exactly at range is excluded.
            foreach (var u in Units) if (u.Unit && u.Team != team && u.Alive && (u.Position - center).sqrMagnitude < sq) yield return u;
        }
        static bool Ignored(Collider c)
        {
            // Rejects triggers, any part of a unit and the mod's own glider, projectile and drone
            // objects.
            return c.isTrigger || c.GetComponentInParent(UnitType) || c.GetComponentInParent<GoblinGlider>() || c.GetComponentInParent<GoblinProjectile>() || c.GetComponentInParent<MysterioDrone>();
        }
        internal static bool Ground(Vector3 from, float distance, out RaycastHit ground)
        {
            // The ray starts 0.25 above the point and is lengthened by the same amount, so ground
            // slightly above the start is still found; at most 32 hits are examined.
            int n = Physics.RaycastNonAlloc(from + Vector3.up * .25f, Vector3.down, hits, distance + .25f, ~0, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue; ground = default(RaycastHit); bool found = false;
            // Keeps the nearest walkable hit; normal.y above 0.3 excludes surfaces steeper than
            // roughly 72 degrees.
            for (int i = 0; i < n; i++) { var h = hits[i]; if (h.distance < best && h.normal.y > .3f && !Ignored(h.collider)) { best = h.distance; ground = h; found = true; } }
            return found;
        }
        internal static bool Blocked(Vector3 a, Vector3 b, out RaycastHit hit)
        {
            // Points under 1 cm apart are never treated as blocked.
            Vector3 delta = b - a; float d = delta.magnitude; hit = default(RaycastHit); if (d < .01f) return false;
            int n = Physics.RaycastNonAlloc(a, delta / d, hits, d, ~0, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue; bool found = false;
            for (int i = 0; i < n; i++) { var h = hits[i]; if (h.distance < best && !Ignored(h.collider)) { best = h.distance; hit = h; found = true; } }
            return found;
        }
        /// <summary>
        /// Prefers the team stored on the object's teamHolder, then the owning unit's team, and
        /// returns -1 if neither exists.
        /// </summary>
        internal static int TeamOf(Component weaponOrProjectile)
        {
            if (!weaponOrProjectile) return -1;
            object holder = R.Get(weaponOrProjectile, "teamHolder");
            object v = R.Get(holder, "team"); if (v != null) return Convert.ToInt32(v);
            var unit = Get(weaponOrProjectile); return unit != null ? unit.Team : -1;
        }
    }
}
