/*
 * Tracks the lifetime of one summoned unit and performs Mind Control team swaps on native units
 * through reflection. LokiSummonedUnit ends its unit when the battle, the owner, the unit itself
 * or its lifetime ends. It returns its registry entry, global count and owner budget slot exactly
 * once, whichever of Cancel, OnDisable or OnDestroy runs first. LokiNativeTeamLease captures a
 * unit's original team fields and ECS shared Team value at construction. Change rewrites all of
 * them and rolls back on any failure; Restore writes the captured values back and can be called
 * again until it succeeds.
 */
using System.Linq;
namespace MarvelPrototype
{
    public sealed class LokiSummonedUnit : UnityEngine.MonoBehaviour
    {
        public bool IsLokiIllusion;
        internal int OwnerLokiId;
        internal LokiController Owner;
        internal LokiSummonKind Kind;
        internal UnitRef Self;
        internal UnityEngine.Object Blueprint;
        /// <summary>
        /// Absolute Time.time at which Update ends the summon.
        /// </summary>
        internal float End;
        /// <summary>
        /// Release undoes the registry entry, the global count and the budget slot only while this
        /// is true, then clears it, so none of them is decremented twice.
        /// </summary>
        internal bool Registered;
        /// <summary>
        /// Set once Cancel or OnDestroy has ended the unit, so the effect and the destruction run
        /// at most once.
        /// </summary>
        bool done;
        float nextGlow;
        void Update()
        {
            if (!World.InBattle || Owner == null || !Owner.Self.Alive || Self == null || !Self.Alive || UnityEngine.Time.time >= End) { Cancel(); return; }
            if (IsLokiIllusion && UnityEngine.Time.time >= nextGlow)
            {
                // Illusions get a green arc from just left of the body to the head, or to 0.8
                // above the position when there is no head, at most once per 0.7 seconds.
                nextGlow = UnityEngine.Time.time + .7f;
                LokiEffects.Arc(Self.Position + UnityEngine.Vector3.left * .14f, Self.Head != null ? Self.Head.position : Self.Position + UnityEngine.Vector3.up * .8f, LokiEffects.Green, .16f, .018f);
            }
        }
        internal void Cancel()
        {
            if (done) return;
            done = true;
            // Illusions burst smaller and in green, other summons at full size in blue. The burst
            // is skipped when the unit has no main object.
            if (Self != null && Self.Main) LokiEffects.Burst(Self.Position, IsLokiIllusion ? .65f : 1f, IsLokiIllusion ? LokiEffects.Green : LokiEffects.Blue, .25f);
            // Units with a native Unit are destroyed through LokiNativeUnits; otherwise the unit
            // component is retired through LokiBattleLifecycle.
            if (Self != null && Self.Unit) LokiNativeUnits.DestroyUnit(Self);
            else LokiBattleLifecycle.Retire(GetComponent(World.UnitType), false);
            Release();
        }
        void Release()
        {
            if (!Registered) return;
            Registered = false; LokiSummonRegistry.Remove(this);
            // Floored at zero so an extra release cannot make the global count negative.
            LokiNativeUnits.Global = System.Math.Max(0, LokiNativeUnits.Global - 1);
            if (Owner != null) Owner.Budget.Release(Kind);
            // Each summon destroys its own blueprint here, so one blueprint object must not be
            // shared between summons.
            if (Blueprint) UnityEngine.Object.Destroy(Blueprint);
            Blueprint = null;
        }
        /// <summary>
        /// Disabling ends the summon. If Cancel already ran, only Release repeats, and Registered
        /// makes that a no-op after the first time.
        /// </summary>
        void OnDisable() { if (!done) Cancel(); else Release(); }
        /// <summary>
        /// On destruction without a prior Cancel, the unit is only retired: no burst and no destroy
        /// call, since the object is already going away.
        /// </summary>
        void OnDestroy() { if (!done) { done = true; LokiBattleLifecycle.Retire(GetComponent(World.UnitType), false); } Release(); }
    }
    internal sealed class LokiNativeTeamLease
    {
        /// <summary>
        /// Covers public, non-public, instance and static members for every reflective lookup in
        /// this class.
        /// </summary>
        const System.Reflection.BindingFlags Flags = System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static;
        readonly UnitRef unit;
        /// <summary>
        /// The unit's original team values as boxed enums, the ECS entity and manager, and the
        /// original shared Team component, all captured once for Restore.
        /// </summary>
        readonly object unitTeam, dataTeam, entity, manager, shared;
        readonly System.Reflection.MethodInfo setter;
        readonly System.Type sharedType;
        internal readonly int OriginalTeam;
        internal readonly object OriginalTargeting;
        internal readonly string OriginalState;
        /// <summary>
        /// changed marks that Change has begun writing, so Restore has something to undo. released
        /// marks a restore that completed.
        /// </summary>
        bool changed, released;
        /// <summary>
        /// Throws when the unit lacks a GameObjectEntity, an entity or manager, the shared Team
        /// type, the generic get and set methods, or a team field. A lease therefore exists only
        /// when every later write has a target, and all originals are read before anything is
        /// changed.
        /// </summary>
        internal LokiNativeTeamLease(UnitRef u)
        {
            unit = u; OriginalTeam = u.Team; unitTeam = R.Get(u.Unit, "Team"); dataTeam = R.Get(u.Data, "team");
            OriginalTargeting = R.Get(R.Get(u.Unit, "unitBlueprint"), "TargetingComponent");
            MarvelCharacter ch = u.Unit.GetComponent<MarvelCharacter>(); OriginalState = ch ? ch.CurrentState : "NativeAI";
            var ecsType = R.Type("Unity.Entities.GameObjectEntity");
            var ecs = ecsType != null ? u.Unit.GetComponent(ecsType) : null;
            if (!ecs) throw new System.InvalidOperationException("Mind Control needs native GameObjectEntity");
            entity = R.Get(ecs, "Entity"); manager = R.Get(ecs, "EntityManager"); if (entity == null || manager == null) throw new System.InvalidOperationException("Mind Control native ECS entity unavailable");
            // The shared Team type is found by its shape: a value type named Team that implements
            // Unity.Entities.ISharedComponentData.
            sharedType = LokiNativeUnits.GameTypes().FirstOrDefault(t => t.Name == "Team" && t.IsValueType && t.GetInterfaces().Any(i => i.FullName == "Unity.Entities.ISharedComponentData"));
            if (sharedType == null) throw new System.InvalidOperationException("Native ECS shared Team type missing");
            var methods = manager.GetType().GetMethods(Flags);
            // The generic overloads are chosen by parameter count and an entity-typed first
            // parameter, then closed over the shared Team type.
            var get = methods.FirstOrDefault(m => m.Name == "GetSharedComponentData" && m.IsGenericMethodDefinition && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType == entity.GetType());
            var set = methods.FirstOrDefault(m => m.Name == "SetSharedComponentData" && m.IsGenericMethodDefinition && m.GetParameters().Length == 2 && m.GetParameters()[0].ParameterType == entity.GetType());
            if (get == null || set == null) throw new System.MissingMethodException("Native ECS shared Team read/write");
            setter = set.MakeGenericMethod(sharedType);
            shared = get.MakeGenericMethod(sharedType).Invoke(manager, new object[] { entity });
            if (unitTeam == null || dataTeam == null) throw new System.InvalidOperationException("Native Unit.Team/DataHandler.team unavailable");
        }
        internal bool Change(int team)
        {
            try
            {
                // Set before any write so that the Restore in the catch path rolls back whatever
                // partial change happened.
                changed = true;
                CancelInteractions(unit);
                // The team number is converted to each field's own enum type, taken from the
                // original values captured at construction.
                if (!R.Set(unit.Unit, "Team", System.Enum.ToObject(unitTeam.GetType(), team)) ||
                    !R.Set(unit.Data, "team", System.Enum.ToObject(dataTeam.GetType(), team))) throw new System.InvalidOperationException("Native team assignment refused");
                var value = System.Activator.CreateInstance(sharedType);
                if (!R.Set(value, "Value", team)) throw new System.InvalidOperationException("Native shared Team.Value unavailable");
                setter.Invoke(manager, new object[] { entity, value });
                LokiNativeUnits.MoveVictoryMember(unit, team); ClearTarget();
                R.Call(unit.API, "UpdateECSValues");
                // The team read back through UnitRef must equal the requested one; otherwise the
                // exception rolls the whole change back.
                if (unit.Team != team) throw new System.InvalidOperationException("Native team verification failed");
                ClearHeroTarget();
                return true;
            }
            catch (System.Exception ex) { Launcher.WarnOnce("loki_mind_native", "Mind Control transaction rolled back: " + ex); Restore(); return false; }
        }
        void ClearHeroTarget()
        {
            // Nulls every UnitRef field whose name contains "target", in any letter case, on every
            // MonoBehaviour of the unit. Script-held targets chosen under the old team are dropped
            // this way.
            foreach (var behaviour in unit.Unit.GetComponents<UnityEngine.MonoBehaviour>())
                if (behaviour)
                    foreach (var field in behaviour.GetType().GetFields(Flags))
                        if (field.FieldType == typeof(UnitRef) && field.Name.ToLowerInvariant().Contains("target")) field.SetValue(behaviour, null);
        }
        void ClearTarget()
        {
            // Drops the native target and resets targeting to the type captured at construction.
            R.Set(unit.Data, "targetData", null); R.Set(unit.Data, "targetMainRig", null);
            if (OriginalTargeting != null) R.Call(unit.API, "SetTargetingType", OriginalTargeting);
        }
        internal bool Restore()
        {
            // After a successful restore, repeat calls return true at once. If no change began or
            // the unit object is gone, there is nothing to undo.
            if (released) return true; if (!changed || !unit.Unit) { released = true; return true; }
            // If a team write throws, released stays false and the false result lets a later call
            // retry.
            try
            {
                R.Set(unit.Unit, "Team", unitTeam); R.Set(unit.Data, "team", dataTeam);
                // The shared component is written back unless the manager reports that the entity
                // no longer exists.
                if (!object.Equals(R.Call(manager, "Exists", entity), false)) setter.Invoke(manager, new object[] { entity, shared });
                // A unit that died while controlled is removed from victory tracking instead of
                // being returned to its team.
                if (unit.Alive) LokiNativeUnits.MoveVictoryMember(unit, OriginalTeam); else LokiNativeUnits.RemoveVictoryMember(unit);
                // Marked released before the target refresh, so a refresh failure only logs and
                // does not cause the team restore to be retried.
                released = true;
                try { ClearTarget(); ClearHeroTarget(); R.Call(unit.API, "UpdateECSValues"); }
                catch (System.Exception ex) { Launcher.WarnOnce("loki_restore_target_" + unit.Id, "Original team restored; native target refresh deferred: " + ex.Message); }
                // Setting BusyUntil to now lets the character act again immediately.
                MarvelCharacter ch = unit.Unit.GetComponent<MarvelCharacter>(); if (ch) ch.BusyUntil = UnityEngine.Time.time;
                return true;
            }
            catch (System.Exception ex) { Launcher.WarnOnce("loki_restore_" + unit.Id, "Mind Control restore will retry for " + unit.Id + ": " + ex); return false; }
        }
        /// <summary>
        /// Cancels every interaction scene that refers to the target. It then ends any running
        /// HulkController or BlackWidowCombatAI action and holds the character busy for 0.1
        /// seconds.
        /// </summary>
        internal static void CancelInteractions(UnitRef target)
        {
            foreach (var scene in UnityEngine.Object.FindObjectsOfType<MarvelInteractionScene>())
            {
                bool match = false;
                foreach (var field in scene.GetType().GetFields(Flags))
                {
                    // A scene matches when any of its fields, static ones included, holds the
                    // target itself or a component that World.Get maps to the target.
                    object o = field.GetValue(scene); if (o == target) match = true;
                    UnityEngine.Component c = o as UnityEngine.Component; if (c && World.Get(c) == target) match = true;
                }
                if (match) scene.Cancel();
            }
            var hulk = target.Unit.GetComponent<HulkController>(); if (hulk) hulk.FinishAction();
            var widow = target.Unit.GetComponent<BlackWidowCombatAI>(); if (widow) widow.FinishAction();
            var ch = target.Unit.GetComponent<MarvelCharacter>(); if (ch) ch.BusyUntil = UnityEngine.Time.time + .1f;
        }
    }
}
