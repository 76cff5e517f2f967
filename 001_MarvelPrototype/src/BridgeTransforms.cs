/*
 * Wraps game unit components in UnitRef objects that find body parts, the main rigidbody and a
 * size scale once at construction, then read health, weapon, team and facing values fresh on each
 * query. World keeps one UnitRef per unit instance ID and rebuilds the live Units list on Refresh,
 * with a full scene scan at most every two seconds. It also answers enemy, ground and
 * line-of-sight queries. Ready must succeed first, because Get, Refresh and InBattle depend on the
 * types and state accessor it resolves. Ground and path checks share one distance-sorted raycast
 * buffer, so a hit array is only valid until the next SortedRay call.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace MarvelPrototype
{
    internal sealed class UnitRef
    {
        public readonly Component Unit;
        public readonly Rigidbody[] Bodies;
        public Transform Hip, Torso, Head, LeftHand, RightHand, LeftFoot, RightFoot;
        public Rigidbody Main;
        public readonly Rigidbody NativeMain;
        internal NativeHeroRig PhysicalRig;
        internal WobblerWardrobe Art;
        internal NativeWardrobeSurface NativeSurface;
        private bool physicalScaleBound;
        public object Data { get; private set; }
        public object API { get; private set; }
        /// <summary>
        /// Stays on the body found at construction even after UsePelvis moves Main to the pelvis.
        /// </summary>
        public Rigidbody TargetBody { get { return NativeMain ? NativeMain : Main; } }
        public int Id { get { return Unit ? Unit.GetInstanceID() : 0; } }
        /// <summary>
        /// Fails when either the unit's lowercase dead flag or its data's Dead flag reads true, or
        /// when the unit object is inactive in the hierarchy.
        /// </summary>
        public bool Alive { get { return Unit && Unit.gameObject.activeInHierarchy && !R.Get<bool>(Unit, "dead", false) && !R.Get<bool>(Data, "Dead", false); } }
        public bool Active { get { return Alive && R.Get<bool>(API, "Active", true); } }
        public Vector3 Position { get { return Main ? Main.position : Unit.transform.position; } }
        /// <summary>
        /// A missing team value yields -1, so two units that both lack a team compare as the same
        /// team in Enemies.
        /// </summary>
        public int Team { get { var v = R.Get(Unit, "Team"); return v == null ? -1 : System.Convert.ToInt32(v); } }
        public float Scale { get; private set; }
        public float Health
        {
            get
            {
                var handler = R.Get(Data, "healthHandler"); var blueprint = R.Get(Unit, "unitBlueprint");
                // Candidates are tried in this order and the first float, double or int wins,
                // floored at 1; a currentHealth of 0 reports 1. With no numeric candidate the
                // result is 100.
                foreach (var value in new[] { R.Get(handler, "currentHealth"), R.Get(handler, "health"), R.Get(handler, "Health"), R.Get(Data, "health"), R.Get(blueprint, "health"), R.Get(blueprint, "Health") })
                    if (value is float || value is double || value is int) return Mathf.Max(1f, System.Convert.ToSingle(value));
                return 100f;
            }
        }
        public float WeaponReach
        {
            get
            {
                var weapons = R.Get(Data, "weaponHandler");
                // Reach never drops below twice Scale: at Scale 1.5 with weapon ranges 2 and 4 it
                // is max(3, 2, 4) = 4.
                return Mathf.Max(2f * Scale, R.Get<float>(R.Get(weapons, "leftWeapon"), "maxRange", 0f), R.Get<float>(R.Get(weapons, "rightWeapon"), "maxRange", 0f));
            }
        }
        public float WeaponDamage
        {
            get
            {
                // The largest damage value among CollisionWeapon components under either hand's
                // weapon, inactive children included; 0 when the type or both weapons are absent.
                var best = 0f; var weapons = R.Get(Data, "weaponHandler"); var collisionType = R.Type("CollisionWeapon");
                if (collisionType != null)
                {
                    foreach (var side in new[] { "leftWeapon", "rightWeapon" })
                    {
                        var weapon = R.Get(weapons, side) as Component;
                        if (!weapon) continue;
                        foreach (var part in weapon.GetComponentsInChildren(collisionType, true)) best = Mathf.Max(best, R.Get<float>(part, "damage", 0f));
                    }
                }
                return best;
            }
        }
        public Vector3 Forward
        {
            get
            {
                var forward = R.Get<Transform>(Data, "characterForwardObject");
                // The vector is flattened before normalizing, so a forward pointing straight up
                // becomes zero; the constructor guards against that with its sqrMagnitude check.
                return Flat(forward ? forward.forward : Unit.transform.forward).normalized;
            }
        }
        internal bool Colossal;
        internal float ColossalMass;
        internal Vector2 ColossalSize;

        public UnitRef(Component unit)
        {
            // The ApiType fallback needs World.Ready to have run, or the type passed to
            // GetComponent is null.
            Unit = unit; Data = R.Get(unit, "data"); API = R.Get(unit, "api") ?? unit.GetComponent(World.ApiType);
            Bodies = unit.GetComponentsInChildren<Rigidbody>(true);
            var all = unit.GetComponentsInChildren<Transform>(true);
            // Only the first transform of each name, compared case-insensitively, is kept, so
            // duplicate names deeper in the hierarchy are ignored. Bones is already built here
            // because field initializers run before the constructor body, despite where the field
            // is declared.
            for (var i = 0; i < all.Length; i++) if (!Bones.ContainsKey(all[i].name)) Bones[all[i].name] = all[i];
            Hip = R.Get<Transform>(unit, "Hip") ?? Bone("hip", "Hip", "M_Waist");
            Torso = Bone("torso", "Torso", "M_Torso") ?? Hip;
            Head = R.Get<Transform>(unit, "Head") ?? Bone("head", "Head", "M_Head");
            LeftHand = Bone("leftHand", "HandLeft", "Hand_Left", "M_Wrist_Left");
            RightHand = Bone("rightHand", "HandRight", "Hand_Right", "M_Wrist_Right");
            LeftFoot = Bone("footLeft", "FootLeft", "Foot_Left", "M_Foot_Left");
            RightFoot = Bone("footRight", "FootRight", "Foot_Right", "M_Foot_Right");
            // Prefers the data's mainRig and falls back to a Rigidbody on the hip.
            Main = R.Get<Rigidbody>(Data, "mainRig") ?? (Hip ? Hip.GetComponent<Rigidbody>() : null);
            NativeMain = Main;
            var right = Vector3.Cross(Vector3.up, Forward.sqrMagnitude > 0.1f ? Forward : unit.transform.forward);
            var center = Main ? Main.position : unit.transform.position;
            // Fallback foot: the lowest body more than 0.25 below the centre and more than 0.02 to
            // the left of the right axis, where right is up crossed with forward.
            if (!LeftFoot) LeftFoot = Bodies.Where(b => b && b.position.y < center.y - 0.25f && Vector3.Dot(b.position - center, right) < -0.02f).OrderBy(b => b.position.y).Select(b => b.transform).FirstOrDefault();
            if (!RightFoot) RightFoot = Bodies.Where(b => b && b.position.y < center.y - 0.25f && Vector3.Dot(b.position - center, right) > 0.02f).OrderBy(b => b.position.y).Select(b => b.transform).FirstOrDefault();
            // Without a head or left foot the height defaults to 1.7, giving Scale 1.7 / 1.65 ≈
            // 1.03. A measured 3.3 gives 2, and results are clamped to 0.35..12.
            var measuredHeight = Head && LeftFoot ? Vector3.Distance(Head.position, LeftFoot.position) : 1.7f;
            Scale = Mathf.Clamp(measuredHeight / 1.65f, 0.35f, 12f);
        }
        public readonly Dictionary<string, Transform> Bones = new Dictionary<string, Transform>(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Names are tried in order, checking the data member before Bones for each one, so an
        /// earlier name found only in Bones beats a later name on the data.
        /// </summary>
        public Transform Bone(params string[] names)
        {
            foreach (var name in names)
            {
                var direct = R.Get<Transform>(Data, name);
                if (direct) return direct;
                if (Bones.TryGetValue(name, out direct)) return direct;
            }
            return null;
        }
        /// <summary>
        /// Throws when no pelvis exists. Otherwise Main is rebound to the pelvis, Scale is
        /// re-measured once from the head to the midpoint of the ankles, and the hands and feet are
        /// replaced by the native rig's markers on every call.
        /// </summary>
        internal void UsePelvis()
        {
            var pelvis = NativeHeroRig.Pelvis(this);
            if (!pelvis) throw new System.InvalidOperationException("Custom skin needs native DataHandler.hip Rigidbody; mainRig is not an anatomical fallback.");
            if (Main != pelvis)
            {
                var before = Main; Main = pelvis;
                Launcher.LogInfo("Hero pelvis binding unit=" + Id + ": nativeMain=" + (before ? before.name : "missing") + ", pelvis=" + pelvis.name + ", delta=" + (before ? pelvis.position - before.position : Vector3.zero));
            }
            var native = NativeHeroRig.For(this);
            // The one-time guard means a value set later through OverrideScale survives repeated
            // UsePelvis calls.
            if (!physicalScaleBound)
            {
                physicalScaleBound = true;
                var feet = (native.AnkleL.Point + native.AnkleR.Point) * .5f;
                if (Head) Scale = Mathf.Clamp(Vector3.Distance(Head.position, feet) / 1.65f, .35f, 12f);
            }
            LeftHand = native.WristL.Marker; RightHand = native.WristR.Marker; LeftFoot = native.AnkleL.Marker; RightFoot = native.AnkleR.Marker;
        }
        /// <summary>
        /// After UsePelvis the hand and foot fields hold native markers, so these identity checks
        /// match those markers to PhysicalRig bodies. Any other point falls back to its own
        /// Rigidbody.
        /// </summary>
        internal Rigidbody LimbBody(Transform point)
        {
            if (!point) return null;
            if (PhysicalRig != null)
            {
                if (point == LeftHand) return PhysicalRig.Left;
                if (point == RightHand) return PhysicalRig.Right;
                if (point == LeftFoot) return PhysicalRig.FootL;
                if (point == RightFoot) return PhysicalRig.FootR;
            }
            return point ? point.GetComponent<Rigidbody>() : null;
        }
        public static Vector3 Flat(Vector3 v) { v.y = 0; return v; }
        public Transform Hand(bool left) { return left ? LeftHand : RightHand; }
        /// <summary>
        /// Allows up to 80, well beyond the 12 cap on measured scale.
        /// </summary>
        internal void OverrideScale(float scale) { Scale = Mathf.Clamp(scale, .35f, 80f); }

        /// <summary>
        /// Per handler type, holds the TakeDamage method and the damage-type argument to pass. A
        /// missing method is cached as null, so the lookup is not retried and later calls go
        /// straight to the warning.
        /// </summary>
        private static readonly Dictionary<System.Type, KeyValuePair<MethodInfo, object>> takeDamage = new Dictionary<System.Type, KeyValuePair<MethodInfo, object>>();
        public void Damage(float amount, Vector3 direction, UnitRef source)
        {
            if (!Alive || amount <= 0) return;
            var handler = R.Get(Data, "healthHandler"); if (handler == null) return;
            KeyValuePair<MethodInfo, object> method;
            if (!takeDamage.TryGetValue(handler.GetType(), out method))
            {
                var update = R.Method(handler.GetType(), "TakeDamage", 4);
                object defaultValue = null;
                if (update != null)
                {
                    var damageType = update.GetParameters()[3].ParameterType;
                    // Uses the enum's Default member when it exists, otherwise the value 0.
                    defaultValue = System.Enum.GetNames(damageType).Contains("Default") ? System.Enum.Parse(damageType, "Default") : System.Enum.ToObject(damageType, 0);
                }
                method = takeDamage[handler.GetType()] = new KeyValuePair<MethodInfo, object>(update, defaultValue);
            }
            if (method.Key == null) { Launcher.WarnOnce("damage", "TABS TakeDamage(float,Vector3,Unit,DamageType) not found."); return; }
            // Arguments follow the four-parameter order: amount, direction, the source's unit or
            // null, then the cached damage type.
            method.Key.Invoke(handler, new object[] { amount, direction, source != null ? source.Unit : null, method.Value });
        }
        public void AddVelocity(Vector3 delta, float cap = 12f)
        {
            delta = Vector3.ClampMagnitude(delta, cap);
            // VelocityChange ignores mass, so every non-kinematic body receives the same clamped
            // delta.
            for (var i = 0; i < Bodies.Length; i++) if (Bodies[i] && !Bodies[i].isKinematic) Bodies[i].AddForce(delta, ForceMode.VelocityChange);
        }
        public void Drive(Vector3 desired, float maxDelta)
        {
            if (!Main) return;
            // Steers Main's velocity toward desired by at most maxDelta per call. For example,
            // desired (5,0,0) with velocity (1,0,0) and maxDelta 2 adds (2,0,0) to every body.
            AddVelocity(Vector3.ClampMagnitude(desired - Main.velocity, maxDelta), maxDelta);
        }
        public void CapOwnMotion(float horizontal, float up)
        {
            if (!Main) return;
            for (var i = 0; i < Bodies.Length; i++)
            {
                var b = Bodies[i]; if (!b || b.isKinematic) continue;
                // Horizontal speed is clamped by magnitude and upward speed is capped, while
                // downward speed is left unchanged.
                var v = b.velocity; b.velocity = Vector3.ClampMagnitude(Flat(v), horizontal) + Vector3.up * Mathf.Min(v.y, up);
            }
        }
        /// <summary>
        /// The probe length grows with Scale: 2.8 at Scale 1 and 5.6 at Scale 2.
        /// </summary>
        public bool Grounded { get { RaycastHit h; return World.GroundBelow(Position, 2.8f * Scale, out h); } }
    }

    internal static class World
    {
        /// <summary>
        /// Rebuilt by Refresh; Register can append units between refreshes.
        /// </summary>
        public static readonly List<UnitRef> Units = new List<UnitRef>();
        private static readonly Dictionary<int, UnitRef> Cached = new Dictionary<int, UnitRef>();
        public static System.Type UnitType, ApiType;
        private static object stateManager;
        private static MethodInfo service;
        private static int battleFrame = -1;
        private static bool battleCached;
        /// <summary>
        /// Types are resolved again on each call, but the state-manager accessor only until found;
        /// without it InBattle stays false.
        /// </summary>
        public static bool Ready()
        {
            UnitType = R.Type("Landfall.TABS.Unit"); ApiType = R.Type("Landfall.TABS.AI.UnitAPI") ?? R.Type("Landfall.TABS.UnitAPI") ?? R.Type("UnitAPI");
            if (UnitType == null || ApiType == null) return false;
            if (service == null)
            {
                var locator = R.Type("ServiceLocator"); var state = R.Type("Landfall.TABS.GameState.GameStateManager");
                if (locator != null && state != null)
                {
                    // Picks the parameterless generic GetService and closes it over the state
                    // manager type.
                    var def = locator.GetMethods(BindingFlags.Static | BindingFlags.Public).FirstOrDefault(m => m.Name == "GetService" && m.IsGenericMethodDefinition && m.GetParameters().Length == 0);
                    if (def != null) service = def.MakeGenericMethod(state);
                }
            }
            return true;
        }
        public static bool InBattle
        {
            get
            {
                if (service == null) return false;
                var frame = Time.frameCount;
                // Caches the result per frame, so the state manager is queried at most once per
                // frame.
                if (frame == battleFrame) return battleCached;
                stateManager = service.Invoke(null, null);
                var state = R.Get(stateManager, "GameState");
                // True only when the GameState value converts to the integer 1.
                battleCached = state != null && System.Convert.ToInt32(state) == 1;
                battleFrame = frame;
                return battleCached;
            }
        }

        // Capability and role overlays may create new root units at runtime.
        // Keep the normal registration path in step without rescanning every unit.
        internal static UnitRef Register(Component unit)
        {
            var body = Get(unit);
            // Dead units and units already listed are not added, but the UnitRef is still
            // returned.
            if (body != null && body.Alive && !Units.Contains(body)) Units.Add(body);
            return body;
        }

        public static UnitRef Get(Component component)
        {
            if (!component || UnitType == null) return null;
            // Accepts any component on a unit or its children and resolves it to the owning unit.
            var unit = UnitType.IsInstanceOfType(component) ? component : component.GetComponentInParent(UnitType);
            if (!unit) return null;
            UnitRef cached; var id = unit.GetInstanceID();
            // A cached entry is reused only while its Unit still exists; otherwise a fresh UnitRef
            // replaces it.
            if (Cached.TryGetValue(id, out cached) && cached.Unit) return cached;
            // Units without data are not cached, so they are looked up again on each call.
            if (R.Get(unit, "data") == null) return null;
            cached = new UnitRef(unit);
            Cached[id] = cached;
            return cached;
        }
        private static float nextFullScan;
        public static void Refresh()
        {
            Units.Clear();
            // The scan uses unscaled time, so it keeps its two-second cadence while the game is
            // paused or slowed.
            if (Time.unscaledTime >= nextFullScan)
            {
                nextFullScan = Time.unscaledTime + 2f;
                foreach (UnityEngine.Object obj in UnityEngine.Object.FindObjectsOfType(UnitType)) Get(obj as Component);
            }
            stale.Clear();
            foreach (var kv in Cached)
            {
                if (!kv.Value.Unit) { stale.Add(kv.Key); continue; }
                if (kv.Value.Alive) Units.Add(kv.Value);
            }
            // Stale IDs are removed after the loop because a Dictionary cannot be modified while
            // it is being enumerated.
            for (var i = 0; i < stale.Count; i++) Cached.Remove(stale[i]);
        }
        internal static void ForceFullScan() { nextFullScan = 0f; }
        public static IEnumerable<UnitRef> Enemies(UnitRef self, Vector3 center, float range)
        {
            var sq = range * range;
            // The query is lazy, so it filters whatever Units holds when it is enumerated; the
            // range test is strict and compares squared distances.
            return Units.Where(u => u.Alive && u.Team != self.Team && !MaestroOwnership.Related(self, u) && !MaestroThroneGuard.Protected(u) && (u.Position - center).sqrMagnitude < sq);
        }
        private static readonly RaycastHit[] rayBuffer = new RaycastHit[48];
        private static readonly List<int> stale = new List<int>();
        internal static int SortedRay(Vector3 origin, Vector3 dir, float distance, out RaycastHit[] hits)
        {
            // Every layer is hit and trigger colliders are ignored.
            var count = Physics.RaycastNonAlloc(origin, dir, rayBuffer, distance, ~0, QueryTriggerInteraction.Ignore);
            hits = rayBuffer;
            // A full buffer may mean hits were dropped, so RaycastAll repeats the cast to get them
            // all.
            if (count >= rayBuffer.Length)
            {
                hits = Physics.RaycastAll(origin, dir, distance, ~0, QueryTriggerInteraction.Ignore);
                count = hits.Length;
            }
            // Unity does not promise RaycastAll order. Sorting the returned
            // handles keeps custom hitboxes before Native wardrobe proxies
            // without allocating a second collection or assuming physics order.
            for (var i = 1; i < count; i++)
            {
                // Insertion sort by distance; hits at equal distances keep their returned order.
                var hit = hits[i]; var j = i - 1;
                while (j >= 0 && hits[j].distance > hit.distance) { hits[j + 1] = hits[j]; j--; }
                hits[j + 1] = hit;
            }
            return count;
        }
        public static bool GroundBelow(Vector3 pos, float distance, out RaycastHit hit)
        {
            // Starts 0.2 above pos, so a point slightly below the surface still finds it; the ray
            // then reaches only distance minus 0.2 below pos.
            RaycastHit[] hits; var count = SortedRay(pos + Vector3.up * 0.2f, Vector3.down, distance, out hits);
            for (var i = 0; i < count; i++)
            {
                var h = hits[i];
                // Hero props, projectiles, shield contacts and any unit collider never count as
                // ground.
                if (h.collider.GetComponent<CaptainShieldContact>() || h.collider.GetComponentInParent<MaestroEnvironment>() ||
                    h.collider.GetComponentInParent<MaestroProjectile>() || h.collider.GetComponentInParent<ThorWeaponBody>() || h.collider.GetComponentInParent<LokiScepterBody>() || h.collider.GetComponentInParent<LokiEnergyProjectile>() ||
                    h.collider.GetComponentInParent(UnitType)) continue;
                // A normal.y above 0.35 accepts slopes up to about 69.5 degrees.
                if (h.normal.y > 0.35f) { hit = h; return true; }
            }
            hit = default(RaycastHit); return false;
        }
        /// <summary>
        /// Returns false at the first blocking hit along the sorted ray. The caller's own
        /// environment pieces, projectiles, hero weapons, its own shield, itself and the target are
        /// skipped; with terrainOnly, every unit is skipped.
        /// </summary>
        public static bool ClearPath(UnitRef self, Vector3 start, Vector3 end, UnitRef target = null, bool terrainOnly = false)
        {
            var direction = end - start; var distance = direction.magnitude;
            // Near-zero segments count as clear, which also avoids dividing by zero below.
            if (distance < .01f) return true;
            RaycastHit[] hits; var hitCount = SortedRay(start, direction / distance, distance, out hits);
            for (var i = 0; i < hitCount; i++)
            {
                var hit = hits[i];
                var owned = hit.collider.GetComponentInParent<MaestroEnvironment>();
                if (owned && owned.OwnerId == MaestroOwnership.Owner(self)) continue;
                if (hit.collider.GetComponentInParent<MaestroProjectile>()) continue;
                var shieldCollider = hit.collider.GetComponent<CaptainShieldContact>();
                if (hit.collider.GetComponentInParent<ThorWeaponBody>() || hit.collider.GetComponentInParent<LokiScepterBody>() || hit.collider.GetComponentInParent<LokiEnergyProjectile>()) continue;
                if (shieldCollider && shieldCollider.Shield && shieldCollider.Shield.Captain && shieldCollider.Shield.Captain.Self == self) continue;
                var body = Get(hit.collider);
                // && binds tighter than ||, so each of the three conditions skips the hit on its
                // own.
                if (body == self || target != null && body == target || terrainOnly && body != null) continue;
                return false;
            }
            return true;
        }
    }
}
