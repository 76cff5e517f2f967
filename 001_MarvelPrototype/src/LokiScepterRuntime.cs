/*
 * Gives a unit a scepter weapon that follows its right wrist and hits enemies during timed
 * strikes, tracks summoned units per owning unit, and retires summoned native units.
 * LokiScepterBody is set up once by Build. After that, each FixedUpdate moves its kinematic body
 * to the hand and sweeps for hits while a Strike window is open, and LateUpdate re-poses it
 * against the hand. Drop releases it as a free physics object, and Dispose (or OnDestroy) restores
 * the collision-ignore states it changed. LokiSummonRegistry groups summons by owner id for bulk
 * cancel. LokiBattleLifecycle removes a native unit through reflection: native death,
 * win-condition removal, DestroyUnit, then GameObject destruction.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace MarvelPrototype;

/// <summary>
/// Runs its Unity callbacks after scripts with a lower execution order, so it reads hand poses they
/// have already written.
/// </summary>
[DefaultExecutionOrder(150)]
public sealed class LokiScepterBody : MonoBehaviour
{
    internal UnitRef Owner;
    internal Rigidbody Body;
    internal Vector3 Grip;
    private readonly HeldWeaponGrip grip = new HeldWeaponGrip();
    /// <summary>
    /// The getter returns the last requested rotation, not the rotation actually held; HeldRotation
    /// gives the one used for the body.
    /// </summary>
    internal Quaternion Pose
    {
        get { var p = grip.Requested; return new Quaternion(p.X, p.Y, p.Z, p.W); }
        set { grip.Request(new GripRotation(value.x, value.y, value.z, value.w)); }
    }
    internal bool Active;
    internal float Charge;
    Transform muzzle, hand, contactTip;
    Vector3 previous;
    float until, damage, force, dropEnd, nextSpark;
    Quaternion heldLocal = Quaternion.identity;
    bool disposed, dropped;
    /// <summary>
    /// Each pair keeps the ignore state it had before Build, so Dispose and OnDestroy can put it
    /// back exactly.
    /// </summary>
    readonly List<HulkCollisionLease.Pair> ignored = new List<HulkCollisionLease.Pair>();
    /// <summary>
    /// Ids of units already hit in the current strike; Strike and Stop clear it, so a unit takes at
    /// most one knock per strike.
    /// </summary>
    readonly HashSet<int> hits = new HashSet<int>();
    internal Vector3 Tip => muzzle ? muzzle.position : transform.TransformPoint(new Vector3(0f, 0f, 0.52f));
    /// <summary>
    /// Order matters: the weapon is parented and scaled first, so the muzzle and contact-tip
    /// children are placed in scaled local space.
    /// </summary>
    internal void Build(UnitRef u)
    {
        Owner = u; hand = NativeHeroRig.For(u).WristR.Marker; transform.SetParent(hand, false); transform.localPosition = Vector3.zero;
        HawkeyeAssets.WorldScale(transform, u.Scale);
        var go = new GameObject("StaffMuzzleTransform"); go.transform.SetParent(transform, false); go.transform.localPosition = new Vector3(0, 0, .52f); muzzle = go.transform;
        var contactGo = new GameObject("StaffPhysicalTipTransform"); contactGo.transform.SetParent(transform, false); contactGo.transform.localPosition = new Vector3(.07f, 0, 1.03f); contactTip = contactGo.transform;
        // Kinematic, so the weapon follows the hand by direct position writes rather than by
        // forces.
        Body = gameObject.AddComponent<Rigidbody>(); Body.isKinematic = true; Body.useGravity = false; Body.interpolation = RigidbodyInterpolation.None; Body.mass = 2.1f;
        var cap = gameObject.AddComponent<CapsuleCollider>(); cap.direction = 2; cap.center = new Vector3(0, 0, -.11f); cap.height = 1.5f; cap.radius = .035f;
        var tip = gameObject.AddComponent<BoxCollider>(); tip.center = new Vector3(.07f, 0, .68f); tip.size = new Vector3(.35f, .06f, .7f);
        // Both weapon colliders stop colliding with each collider in the owner's hierarchy,
        // including inactive ones, that is not on this body.
        foreach (var source in new Collider[]{cap,tip}) foreach (var other in u.Unit.GetComponentsInChildren<Collider>(true).Where(s => s && s.attachedRigidbody != Body))
        {var prior=Physics.GetIgnoreCollision(source,other);ignored.Add(new HulkCollisionLease.Pair{A=source,B=other,Ignore=prior});Physics.IgnoreCollision(source,other,true);}
        Grip = hand.position;
        Pose = Quaternion.LookRotation(u.Forward.sqrMagnitude > .01f ? u.Forward : Vector3.forward) * Quaternion.Euler(62f, 0, 0);
        // heldLocal is taken after Rebind so that LateUpdate can hold the same rotation relative
        // to the hand.
        grip.Rebind(); var visualRotationAtBind=HeldRotation(); heldLocal = Quaternion.Inverse(hand.rotation) * visualRotationAtBind;
        Body.position = Grip; Body.rotation = visualRotationAtBind;
        // Seeding previous avoids a first sweep that starts from a stale or zero point.
        previous = Tip;
    }
    /// <summary>
    /// Opens a hit window; with seconds = 0.3, sweeps run for 0.3 s of game time.
    /// </summary>
    internal void Strike(float value, float impulse, float seconds) { hits.Clear(); Active = true; damage=value; force=impulse; until=Time.time+seconds; previous=Tip; }
    internal void Stop() { Active = false; Charge=0f; hits.Clear(); }
    /// <summary>
    /// Reports a touch when the contact tip lies within 0.065 × owner scale of an enabled collider
    /// on the target's torso body; at scale 1.2 that is 0.078. Allies, dead units and a missing
    /// torso give false.
    /// </summary>
    internal bool Touch(UnitRef target)
    {
        if (Owner == null || !Owner.Alive || target == null || !target.Alive || target.Team == Owner.Team) return false;
        var chest = NativeHeroRig.For(target).Torso; if (!chest) return false;
        var sensor = contactTip ? contactTip.position : Tip;
        return HulkCombat.Colliders(target).Any(c => c && c.enabled && c.attachedRigidbody == chest && Vector3.Distance(c.ClosestPoint(sensor), sensor) <= .065f * Owner.Scale);
    }
    void FixedUpdate()
    {
        if (disposed || !Body) return;
        // A dropped weapon only waits, and is disposed 5 s after Drop or as soon as the battle
        // ends.
        if (dropped) { if (Time.time >= dropEnd || !World.InBattle) Dispose(); return; }
        if (Owner == null || !Owner.Alive) { Drop(); return; }
        // Re-applies the ignore flag to any recorded pair that is no longer ignored.
        foreach (var pair in ignored) if (pair.A && pair.B && !Physics.GetIgnoreCollision(pair.A, pair.B)) Physics.IgnoreCollision(pair.A, pair.B, true);
        if (!World.InBattle) { Grip = Owner.PhysicalRig != null ? Owner.PhysicalRig.WristR.Point : Owner.Hand(false).position; Pose = Quaternion.LookRotation(Owner.Forward.sqrMagnitude > .01f ? Owner.Forward : Vector3.forward) * Quaternion.Euler(62f, 0, 0); }
        var visualRotation = HeldRotation(); if (hand) heldLocal=Quaternion.Inverse(hand.rotation)*visualRotation; Grip = hand ? hand.position : NativeHeroRig.For(Owner).WristR.Point;
        var target=Grip;
        // The swept tip is 0.52 × scale ahead of the grip along the held rotation.
        Body.position=target; Body.rotation=visualRotation; var tip=target+visualRotation*new Vector3(0, 0, .52f)*Owner.Scale;
        if (Active && Time.time < until)
        {
            // The Max guards against a zero timestep. For example, moving 0.05 in a 0.02 s step
            // gives 2.5 m/s, which passes the 2 m/s threshold.
            Vector3 last = tip - previous; float speed = last.magnitude / Mathf.Max(.001f, Time.fixedDeltaTime);
            if (speed > 2f)
            {
                Sweep(previous,tip,speed);
                // A second sweep covers the whole shaft, from the handle end 0.56 × scale behind
                // the grip to the tip.
                var handleTip=target+visualRotation*Vector3.back*.56f*Owner.Scale; Sweep(handleTip,tip,speed);
            }
        } else Active = false;
        // Updated on every step, active or not, so the next sweep measures only one step of
        // motion.
        previous=tip;
        // Sparks at most every 0.08 s while charged; width grows with Charge, so Charge 1 gives
        // 0.05.
        if (Charge > .1f && Time.time >= nextSpark) { nextSpark=Time.time+.08f; LokiEffects.Arc(Tip,Tip+visualRotation*Vector3.forward*.2f,LokiEffects.Blue,.08f,.025f+Charge*.025f);}
    }
    void Sweep(Vector3 a, Vector3 b, float speed)
    {
        var delta = b - a; if (delta.sqrMagnitude < .00001f) return;
        // Hits are processed nearest first, so an enemy shield in front stops the strike before
        // units behind it are reached.
        foreach (var hit in Physics.SphereCastAll(a, .065f * Owner.Scale, delta.normalized, delta.magnitude, ~0, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
        {
            // An enemy team's shield ends the strike at once and returns without hitting anything
            // further.
            var shield=hit.collider.GetComponent<CaptainShieldContact>(); if(shield && shield.Shield && shield.Shield.Captain.Self.Team!=Owner.Team){Active=false;LokiEffects.Burst(hit.point,.4f,LokiEffects.Blue,.16f);return;}
            // Skips non-units, the owner, dead units, allies, and units already hit this strike.
            var u = World.Get(hit.collider); if (u == null || u == Owner || !u.Alive || u.Team == Owner.Team || !hits.Add(u.Id)) continue;
            HulkCombat.Knock(u, Owner, (b - a).normalized, force, damage, .35f); LokiEffects.Burst(hit.point, .38f, LokiEffects.Blue, .16f);
        }
    }
    Quaternion HeldRotation()
    {
        if (!hand) return Pose;
        var q = hand.rotation; var z = grip.Follow(new GripRotation(q.x, q.y, q.z, q.w));
        return new Quaternion(z.X, z.Y, z.Z, z.W);
    }
    /// <summary>
    /// Runs after animation each frame and pins the weapon back onto the hand at the stored local
    /// rotation.
    /// </summary>
    void LateUpdate()
    {
        if (disposed || dropped || !hand || Owner == null || !Owner.Alive) return;
        transform.localPosition = Vector3.zero; transform.localRotation = heldLocal;
    }
    internal void Drop()
    {
        // Unparents while keeping the world pose, makes the body dynamic with gravity, carries
        // over the owner's velocity clamped to 12, and schedules disposal 5 s later.
        if (dropped || disposed) return; dropped = true; Stop(); transform.SetParent(null, true); Body.isKinematic = false; Body.useGravity = true; Body.collisionDetectionMode=CollisionDetectionMode.ContinuousDynamic; Body.velocity = Owner != null && Owner.Main ? Vector3.ClampMagnitude(Owner.Main.velocity, 12f) : Vector3.zero; dropEnd = Time.time + 5f;
    }
    /// <summary>
    /// Puts every recorded pair back to its prior ignore state before destroying the object.
    /// </summary>
    internal void Dispose() { if (disposed) return; disposed = true; foreach (var pair in ignored) if (pair.A && pair.B) Physics.IgnoreCollision(pair.A, pair.B, pair.Ignore); ignored.Clear(); Destroy(gameObject); }
    // Restores the collision pairs when the object is destroyed without Dispose.
    void OnDestroy() { if (!disposed) { foreach(var pair in ignored) if(pair.A&&pair.B)Physics.IgnoreCollision(pair.A,pair.B,pair.Ignore); ignored.Clear(); disposed=true; } }
}
internal static class LokiSummonRegistry
{
    /// <summary>
    /// Keyed by the owner's id; an owner's empty set is removed.
    /// </summary>
    static readonly Dictionary<int, HashSet<LokiSummonedUnit>> owned = new Dictionary<int, HashSet<LokiSummonedUnit>>();
    internal static void Add(LokiSummonedUnit unit) { HashSet<LokiSummonedUnit> set; if (!owned.TryGetValue(unit.OwnerLokiId, out set)) owned[unit.OwnerLokiId]=set=new HashSet<LokiSummonedUnit>(); set.Add(unit); }
    internal static void Remove(LokiSummonedUnit unit) { HashSet<LokiSummonedUnit> set; if(owned.TryGetValue(unit.OwnerLokiId,out set)){set.Remove(unit);if(set.Count==0)owned.Remove(unit.OwnerLokiId);} }
    /// <summary>
    /// Iterates a copy, so the set may change while units are cancelled.
    /// </summary>
    internal static void CancelOwner(int id) { HashSet<LokiSummonedUnit> set; if(!owned.TryGetValue(id,out set))return; foreach(var unit in set.ToArray())if(unit)unit.Cancel(); owned.Remove(id); }
    internal static void Clear() { foreach(var id in owned.Keys.ToArray())CancelOwner(id); owned.Clear(); }
}
// Every lifecycle end removes the validated native Unit by DestroyUnit and keeps visual
// destruction secondary.
internal static class LokiBattleLifecycle
{
    static readonly HashSet<int> retiring = new HashSet<int>();
    /// <summary>
    /// True for a non-null object, unless it is a Unity object that has been destroyed.
    /// </summary>
    static bool Exists(object value)
    {
        // Never trust an unverified Unity fake-null as an object.
        var o = value as UnityEngine.Object; return value != null && (!(value is UnityEngine.Object) || o);
    }
    /// <summary>
    /// Lifecycle removal is offered only when DestroyUnit exists, the win-condition dictionary is
    /// readable, and at least one live unit's health handler exposes a native death method. A probe
    /// failure warns once and yields false.
    /// </summary>
    internal static bool Available()
    {
        try
        {
            if (R.Method(World.UnitType, "DestroyUnit", 0) == null ||
                !(R.Get(LokiNativeUnits.TeamSystem(), "m_winConditionUnits") is IDictionary))
                return false;
            return World.Units.Where(u => u.Unit).Select(u => R.Get(u.Data, "healthHandler"))
                .Any(h => h != null && IronDeathHooks.NativeDeath(h) != null);
        }
        catch (System.Exception e) { Launcher.WarnOnce("loki_lifecycle_probe", "Native summon lifecycle probe failed: " + e.GetBaseException().Message); return false; }
    }
    internal static void Retire(Component native, bool freshlySpawned = false)
    {
        if (!native) return;
        // Unless freshly spawned, only units marked as Loki or Maestro summons are retired.
        if (!freshlySpawned && !native.GetComponent<LokiSummonedUnit>() && !native.GetComponent<MaestroOwnedUnit>()) return;
        int id = native.GetInstanceID();
        // Guards against re-entrant retirement of the same unit.
        if (!retiring.Add(id)) return;
        try { RetireOnce(native, id); }
        finally { retiring.Remove(id); }
    }
    /// <summary>
    /// Each stage has its own try, so a failure in native death or victory removal still lets
    /// DestroyUnit, destruction and list pruning run.
    /// </summary>
    static void RetireOnce(Component native, int id)
    {
        bool left = false, native_died = false; object data=null, health=null;
        try
        {
            if(native && native.gameObject.activeInHierarchy){ data=R.Get(native,"data"); if(Exists(data))health=R.Get(data,"healthHandler"); }
            if (Exists(health) && !R.Get(native, "dead", false) && !R.Get(data, "Dead", false))
            {
                var death = IronDeathHooks.NativeDeath(health);
                if (death != null)
                {
                    // Use the native death method with health set to zero.
                    R.Set(health, "currentHealth", 0f);
                    var p = death.GetParameters();
                    // A death method whose first parameter is bool receives true, any other
                    // one-parameter method receives null, and a parameterless method receives no
                    // arguments.
                    death.Invoke(health, p.Length == 0 ? new object[0] : new object[] { p[0].ParameterType == typeof(bool) ? (object)true : null });
                    native_died = true;
                }
            }
        }
        catch (System.Exception e) { Launcher.WarnOnce("loki_native_death_" + id, "Summon native Die failed; explicit victory removal + DestroyUnit will still run: " + e.GetBaseException().Message); }
        try
        {
            var wins = R.Get(LokiNativeUnits.TeamSystem(), "m_winConditionUnits") as IDictionary;
            if (wins != null)
            {
                LokiVictoryMembership.Remove(wins, native);
                // left is true only when the unit appears in none of the lists stored as values in
                // the win-condition dictionary.
                left = !wins.Values.Cast<object>().OfType<System.Collections.IList>().Any(list => list.Contains(native));
            }
        }
        catch (System.Exception e) { Launcher.LogError("Summon victory unregister failed for " + id + ": " + e); }
        if (native && native.gameObject.activeInHierarchy)
        {
            // The dead flag is set directly only when the native death call did not run.
            try { if (!native_died) R.Set(native, "dead", true); }
            catch (System.Exception e) { Launcher.WarnOnce("loki_dead_flag_" + id, "Summon dead-flag fallback unavailable: " + e.GetBaseException().Message); }
            try
            {
                var destroy = R.Method(native.GetType(), "DestroyUnit", 0);
                if (destroy != null) destroy.Invoke(native, null); else throw new System.MissingMethodException("Validated native Unit.DestroyUnit disappeared");
            }
            catch (System.Exception e) { Launcher.LogError("Summon native DestroyUnit failed for " + id + ": " + e); }
            // The GameObject is destroyed only if DestroyUnit left it active.
            if (native && native.gameObject.activeInHierarchy) Object.Destroy(native.gameObject);
        }
        // Also prunes null and destroyed entries, not just this id.
        World.Units.RemoveAll(u => u == null || !u.Unit || u.Id == id);
        Launcher.LogInfo("LOKI_SUMMON_RETIRED id=" + id + ", nativeDie=" + native_died + ", victoryUnregistered=" + left + "; native DestroyUnit precedes visual destroy.");
    }
}
