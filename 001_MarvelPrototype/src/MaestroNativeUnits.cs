/*
 * Spawns Maestro summons from the game's native unit blueprints and follows each one until it is
 * retired. Reserve checks the owner's MaestroBudget against registered summons plus the static
 * GlobalReservations count. Spawn then clones the blueprint, runs its native Spawn, commits the
 * reservation, registers the unit and attaches a MaestroOwnedUnit with the right AI. That
 * component holds a prebattle placement lease until the owner's battle starts. It cancels the unit
 * when the owner is gone, the battle ends, its time runs out or its corpse has lain 0.8 s, freeing
 * the registry entry, budget slot and clone once. MaestroOwnership maps units to owner ids through
 * these components.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
namespace MarvelPrototype
{
    internal static class MaestroNativeUnits
    {
        /// <summary>
        /// Reservations taken but not yet committed, across all owners; lowered on commit or
        /// Unreserve, never below zero, and reset by MaestroSummonRegistry.Clear.
        /// </summary>
        internal static int GlobalReservations;
        const BindingFlags Flags=BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic;
        /// <summary>
        /// Indexed by (int)MaestroTroop; Spawn throws for a kind whose slot is empty.
        /// </summary>
        internal static readonly object[] Blueprints=new object[4];
        internal static bool Reserve(MaestroController owner,MaestroTroop kind)
        {
            // The global figure passed on is registered summons plus pending reservations, so
            // spawns still in progress count toward the cap.
            if(!owner||!owner.Live
                ||!owner.Budget.Reserve(kind,MaestroSummonRegistry.Count+GlobalReservations))return false;
            GlobalReservations++;return true;
        }
        internal static void Unreserve(MaestroController owner,MaestroTroop kind)
        {
            // The per-kind reservation and the global count are freed separately, so a null owner
            // still lowers the global count.
            if(owner!=null)owner.Budget.Release(kind,true);
            GlobalReservations=Math.Max(0,GlobalReservations-1);
        }
        internal static UnitRef Spawn(MaestroController owner,MaestroTroop kind,Vector3 position,
            Vector3 direction,bool reserved=false)
        {
            // Callers that already reserved pass reserved=true so the slot is not taken twice.
            if(!reserved&&!Reserve(owner,kind))
                return null;
            UnityEngine.Object blueprintClone=null;
            Component unitComponent=null;
            // Once committed is set, the budget slot belongs to the registered unit and the catch
            // block must not unreserve it.
            bool committed=false;
            try
            {
                // Prebattle spawning covers only the Minister and Giant War Dog before the world
                // or owner enters battle. It needs DestroyUnit and a native death hook on the
                // owner's health handler instead of LokiBattleLifecycle.
                bool prebattle=owner!=null&&owner.Live&&!World.InBattle
                    &&!owner.BattleStarted&&(kind==MaestroTroop.Minister
                        ||kind==MaestroTroop.GiantWarDog);
                bool lifecycleAvailable=prebattle
                    ?R.Method(World.UnitType,"DestroyUnit",0)!=null
                        && IronDeathHooks.NativeDeath(R.Get(owner.Self.Data,"healthHandler"))!=null
                    :LokiBattleLifecycle.Available();
                if(owner==null||!owner.Live||(!World.InBattle&&!prebattle)||!lifecycleAvailable)
                    throw new InvalidOperationException("Native Unit death/victory lifecycle is not available");
                var blueprint=Blueprints[(int)kind] as UnityEngine.Object;
                if(!blueprint)throw new InvalidOperationException("Maestro summon blueprint missing");
                UnityEngine.Object clone=blueprintClone=UnityEngine.Object.Instantiate(blueprint);
                clone.name="Marvel_Maestro_Owned_"+kind;
                // WarDog gets 380 health and scale 1.08, GiantWarDog 6500 and 2.25, Minister 3000
                // and 1.1, any other kind 550 and 1.04.
                float health=kind==MaestroTroop.WarDog?380
                    :kind==MaestroTroop.GiantWarDog?6500:kind==MaestroTroop.Minister?3000:550;
                float scale=kind==MaestroTroop.WarDog?1.08f
                    :kind==MaestroTroop.GiantWarDog?2.25f:(kind==MaestroTroop.Minister?1.1f:1.04f);
                // Only the clone is changed: empty child and prop arrays, fixed health, multiplier
                // 1, and min and max size random both 1.
                R.Set(clone,"objectsToSpawnAsChildren",new GameObject[0]);R.Set(clone,"m_props",new GameObject[0]);
                R.Set(clone,"health",health);R.Set(clone,"damageMultiplier",1f);
                R.Set(clone,"minSizeRandom",1f);R.Set(clone,"maxSizeRandom",1f);
                // Spawn is chosen by shape, five parameters with a Vector3 first; the team is
                // converted to whatever enum type parameter 2 declares.
                MethodInfo spawn=clone.GetType().GetMethods(Flags)
                    .FirstOrDefault(m=>m.Name=="Spawn"&&m.GetParameters().Length==5
                        &&m.GetParameters()[0].ParameterType==typeof(Vector3));
                if(spawn==null)throw new MissingMethodException("UnitBlueprint.Spawn(Vector3,Quaternion,Team,float,UnitPoolInfo?)");
                var p=spawn.GetParameters();
                // A near-zero direction falls back to Vector3.forward so LookRotation gets a
                // usable vector.
                object result=spawn.Invoke(clone,new object[]{position,Quaternion.LookRotation(
                    direction.sqrMagnitude>.01f?direction:Vector3.forward),
                    Enum.ToObject(p[2].ParameterType,owner.Self.Team),scale,null});
                // The result may be a sequence or a single object; the first GameObject or
                // Component carrying the unit type wins, and then the raw result is tried.
                if(result is IEnumerable enumerated)foreach(object o in enumerated)
                {
                    GameObject go=o as GameObject;Component c=o as Component;
                    unitComponent=go?go.GetComponent(World.UnitType):c?c.GetComponent(World.UnitType):null;
                    if(unitComponent)break;
                }
                if(!unitComponent)
                {
                    GameObject go=result as GameObject;Component c=result as Component;
                    unitComponent=go?go.GetComponent(World.UnitType):c?c.GetComponent(World.UnitType):null;
                }
                if(!unitComponent)throw new InvalidOperationException("Native spawn produced no Unit");
                UnitRef u=World.Get(unitComponent);
                if(u==null||!u.Main)throw new InvalidOperationException("Native summon has no mainRig");
                var owned=unitComponent.gameObject.AddComponent<MaestroOwnedUnit>();
                owned.Owner=owner;owned.OwnerId=owner.OwnerId;owned.Kind=kind;owned.Blueprint=clone;owned.Self=u;
                // Minister and Giant War Dog never time out; other kinds end 150 s after spawning.
                owned.End=kind==MaestroTroop.Minister||kind==MaestroTroop.GiantWarDog
                    ?float.PositiveInfinity:Time.time+150;
                // After Commit the pending global count drops and the unit registers, so later
                // failures clean up through Cancel, not Unreserve.
                if(!owner.Budget.Commit(kind))throw new InvalidOperationException("Summon reservation lost");
                committed=true;
                GlobalReservations=Math.Max(0,GlobalReservations-1);
                owned.Registered=true;MaestroSummonRegistry.Add(owned);
                // Behaviours named ConditionalEvent, UnitSpawner or SpawnObject are switched off
                // across the hierarchy, inactive children included.
                foreach(var b in unitComponent.GetComponentsInChildren<Behaviour>(true))if(b)
                {
                    string n=b.GetType().Name;
                    if(n=="ConditionalEvent"||n=="UnitSpawner"||n=="SpawnObject")b.enabled=false;
                }
                // Dogs get MaestroWarDog and other kinds MaestroSupportAI; BeginBattle activates
                // either later.
                if(kind==MaestroTroop.GiantWarDog||kind==MaestroTroop.WarDog)
                    unitComponent.gameObject.AddComponent<MaestroWarDog>()
                        .Build(owner,u,kind==MaestroTroop.GiantWarDog,position);
                else unitComponent.gameObject.AddComponent<MaestroSupportAI>().Build(owner,u,kind);
                // Only prebattle units get a lease, which Update holds until the owner's battle
                // starts.
                if(prebattle)
                    owned.PreparePlacement(position,direction);
                Launcher.LogInfo("MAESTRO_NATIVE_SPAWN owner="+owner.OwnerId+", kind="+kind+", unit="+u.Id);
                return u;
            }
            catch(Exception x)
            {
                // Cleanup depends on progress: a registered unit cancels itself, an unregistered
                // one is retired and its clone destroyed, and with no unit only the clone is
                // destroyed.
                if(unitComponent)
                {
                    var owned=unitComponent.GetComponent<MaestroOwnedUnit>();
                    if(owned&&owned.Registered)owned.Cancel();
                    else {LokiBattleLifecycle.Retire(unitComponent,true);
                        if(blueprintClone)UnityEngine.Object.Destroy(blueprintClone);}
                }
                else if(blueprintClone)UnityEngine.Object.Destroy(blueprintClone);
                // Once Commit has succeeded, the owned unit's Release frees the slot instead.
                if(!committed)Unreserve(owner,kind);
                Launcher.WarnOnce("maestro_spawn_"+kind,"Maestro native summon failed: "+x.GetBaseException().Message);
                return null;
            }
        }
        /// <summary>
        /// Finds walkable ground below the requested point. The spot is rejected when
        /// the ground is too steep or a living unit stands within the clearance.
        /// </summary>
        internal static bool Landing(Vector3 request,float clear,out Vector3 point)
        {
            // The ray starts 7 above the request and searches 35 down; normal.y above .65 means
            // slopes under about 49 degrees.
            if(World.GroundBelow(request+Vector3.up*7,35,out RaycastHit h)&&h.normal.y>.65f)
            {
                point=h.point;
                // When a unit blocks, false is returned but point already holds the ground hit.
                foreach(UnitRef other in World.Units)
                    if(other.Alive&&UnitRef.Flat(other.Position-point).magnitude
                        <clear+Mathf.Min(1.5f,other.Scale*.4f))return false;
                return true;
            }
            point=request;return false;
        }
    }
    /// <summary>
    /// Lifecycle guard on each summon: done makes Cancel run once, and Registered makes Release
    /// undo registry, budget and clone once, even if OnDisable and OnDestroy both fire.
    /// </summary>
    public sealed class MaestroOwnedUnit : MonoBehaviour
    {
        internal MaestroController Owner;
        internal int OwnerId;
        internal MaestroTroop Kind;
        internal UnitRef Self;
        internal UnityEngine.Object Blueprint;
        /// <summary>
        /// Time.time at which Update cancels the unit; infinity for Minister and Giant War Dog.
        /// </summary>
        internal float End;
        internal bool Registered;bool done;
        MaestroPlacementLease placement;
        /// <summary>
        /// Negative until death is first seen, then the time 0.8 s later when the unit is
        /// cancelled.
        /// </summary>
        float corpse=-1;
        internal void PreparePlacement(Vector3 floor,Vector3 facing)
        {
            placement=new MaestroPlacementLease(Self,Kind==MaestroTroop.GiantWarDog||Kind==MaestroTroop.WarDog,
                floor,facing);
        }
        internal void Place(Vector3 floor,Vector3 facing)
        {
            if(placement!=null)placement.Place(floor,facing);
            MaestroWarDog aligned=GetComponent<MaestroWarDog>();
            if(aligned)aligned.Home=floor;
        }
        internal void BeginBattle()
        {
            if(placement!=null)
            {
                // Released with true here and with false on Cancel.
                placement.Release(true);placement=null;
            }
            var warDog=GetComponent<MaestroWarDog>();if(warDog)warDog.Activate();
            var support=GetComponent<MaestroSupportAI>();if(support)support.Activate();
        }
        void Update()
        {
            if(done)return;
            // A missing or dead owner, or a lost unit, cancels at once.
            if(!Owner||!Owner.Live||Self==null||!Self.Unit){Cancel();return;}
            if(!Owner.BattleStarted)
            {
                if(placement!=null)placement.Hold();
                return;
            }
            // The first update after the owner's battle starts ends placement and activates the
            // AI.
            if(placement!=null)BeginBattle();
            if(!World.InBattle||Time.time>=End){Cancel();return;}
            if(!Self.Alive)
            {
                // E.g. death seen at t=10 is cancelled at t=10.8.
                if(corpse<0)corpse=Time.time+.8f;
                if(Time.time>=corpse)Cancel();
            }
        }
        internal void Cancel()
        {
            if(done)return;done=true;
            // The if guards only the Release call; placement is cleared in every case.
            if(placement!=null)placement.Release(false);placement=null;
            var specialized=GetComponent<MaestroSupportAI>();if(specialized)specialized.Stop();
            var dog=GetComponent<MaestroWarDog>();if(dog)dog.Stop();
            // When Self is null, the unit component is looked up directly.
            Component u=Self!=null?Self.Unit:GetComponent(World.UnitType);
            if(u) LokiBattleLifecycle.Retire(u);
            Release();
        }
        void Release()
        {
            if(placement!=null)placement.Release(false);
            placement=null;
            if(!Registered)return;Registered=false;
            MaestroSummonRegistry.Remove(this);
            if(Owner!=null)Owner.Budget.Release(Kind);
            // Blueprint is cleared in every case, outside the if.
            if(Blueprint)UnityEngine.Object.Destroy(Blueprint);Blueprint=null;
        }
        void OnDisable()
        {
            // After Cancel, only Release runs, which does nothing once Registered is cleared.
            if(!done)Cancel();else Release();
        }
        void OnDestroy()
        {
            // Unlike Cancel, this path retires the unit without stopping the AI components.
            if(!done)
            {
                done=true;
                Component u=GetComponent(World.UnitType);
                if(u)LokiBattleLifecycle.Retire(u);
            }
            Release();
        }
    }
    internal static class MaestroSummonRegistry
    {
        /// <summary>
        /// Count feeds the global cap that Reserve checks.
        /// </summary>
        private static readonly HashSet<MaestroOwnedUnit> units=new HashSet<MaestroOwnedUnit>();
        internal static readonly HashSet<MaestroTransport> Ships=new HashSet<MaestroTransport>();
        internal static int Count{get{return units.Count;}}
        internal static void Add(MaestroOwnedUnit u){units.Add(u);}
        internal static void Remove(MaestroOwnedUnit u){units.Remove(u);}
        internal static void CancelShips(int id){foreach(var s in Ships.Where(v=>v&&v.OwnerId==id).ToArray())s.Cancel();}
        internal static void CancelOwner(int id)
        {
            CancelShips(id);
            // Snapshots with ToArray because Cancel removes entries from units through Release.
            foreach(var u in units.Where(v=>v&&v.OwnerId==id).ToArray())u.Cancel();
        }
        internal static void Clear()
        {
            foreach(var s in Ships.ToArray())if(s)s.Cancel();
            foreach(var u in units.ToArray())if(u)u.Cancel();
            // After cancelling everything, the pending global count is also zeroed.
            Ships.Clear();units.Clear();MaestroNativeUnits.GlobalReservations=0;
        }
    }
    internal static class MaestroOwnership
    {
        internal static int Owner(UnitRef u)
        {
            if(u==null||!u.Unit)return 0;
            // The controller component wins over the owned-unit marker; 0 means no owner.
            var m=u.Unit.GetComponent<MaestroController>();if(m)return m.OwnerId;
            var owned=u.Unit.GetComponent<MaestroOwnedUnit>();return owned?owned.OwnerId:0;
        }
        internal static bool Related(UnitRef a,UnitRef b)
        {
            // Two unowned units are never related because 0 is excluded.
            int owner=Owner(a);return owner!=0&&owner==Owner(b);
        }
    }
}
