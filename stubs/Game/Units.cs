// Stand-in for the game's unit: Unit, DataHandler, HealthHandler, UnitAPI and the plain native AI (UnitAI, Movement,
// Balance). Only the members the plug-ins read, call or patch, under the names they look up.
using System.Linq;
using System.Runtime.CompilerServices;
using Unity.Entities;
using UnityEngine;

namespace Landfall.TABS
{
    public enum Team { Red = 0, Blue = 1 }

    public class Unit : MonoBehaviour
    {
        public DataHandler data;
        public AI.UnitAPI api;
        public bool dead;
        public Team Team;
        public UnitBlueprint unitBlueprint;
        public Transform Hip, Head;
        public float thickness = 1f;

        // Entered into its team's win condition list; the game's own setup after a spawn.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InitializeUnit(UnitBlueprint blueprint)
        {
            unitBlueprint = blueprint;
            TeamSystem.Instance.Add(this);
        }

        // Removes the unit from the battle without a death.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DestroyUnit()
        {
            TeamSystem.Instance.Remove(this);
            Destroy(gameObject);
        }
    }

    namespace AI
    {
        public class TargetData
        {
            public float DistanceToTarget;
            public bool TargetInAttackRange;
        }

        // The native AI's orders to the body: where to attack, where to look, how fast to walk.
        public class UnitAPI : MonoBehaviour
        {
            public bool Active = true;
            public bool IsRemotelyControlled;
            public object TargetingType;
            public Vector3 AttackTarget, LookDirection;
            public bool CanSeeTarget, StartAttack;
            public float MovementSpeed;

            public void UpdateECSValues() { GameObjectEntity.Sync(GetComponent<Unit>()); }
            public void SetTargetingType(object targeting) { TargetingType = targeting; }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void SetAttackTarget(Vector3 targetPos, Rigidbody mainRig, DataHandler unitData, bool canSeeTarget, bool startAttack, TargetData targetData)
            {
                AttackTarget = targetPos;
                CanSeeTarget = canSeeTarget;
                StartAttack = startAttack && canSeeTarget;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void SetLookDirection(Vector3 localDirection) { LookDirection = localDirection; }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void SetMovementSpeed(float movementSpeed) { MovementSpeed = movementSpeed; }
        }
    }
}

public enum DamageType { Default, Fire, Explosion, Fall }

public class DataHandler : MonoBehaviour
{
    bool dead;
    public bool Dead { get { return dead; } [MethodImpl(MethodImplOptions.NoInlining)] set { dead = value; } }
    public float health, maxHealth;
    public HealthHandler healthHandler;
    public WeaponHandler weaponHandler;
    public Rigidbody mainRig, targetMainRig;
    public Component targetData;
    public float distanceToTarget;
    public Transform characterForwardObject;
    public Landfall.TABS.Team team;
    public bool takeFallDamage = true;
    public Vector3 groundPosition;
    public Balance balance;
    public Transform hip, torso, head, leftHand, rightHand, footLeft, footRight, leftArm, rightArm, legLeft, legRight;
    public float movementSpeed = 1f;
}

public class HealthHandler : MonoBehaviour
{
    public DataHandler data;
    public Landfall.TABS.Unit unit;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TakeDamage(float damage, Vector3 direction, Landfall.TABS.Unit damager = null, DamageType damageType = DamageType.Default)
    {
        if (data.Dead || damage <= 0f) return;
        data.health -= damage;
        if (data.health <= 0f) Die(damager);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Die(Landfall.TABS.Unit damager)
    {
        if (data.Dead) return;
        data.health = 0f;
        data.Dead = true;
        unit.dead = true;
        foreach (MonoBehaviour b in GetComponents<MonoBehaviour>()) if (b is UnitAI || b is Movement || b is Balance) b.enabled = false;
    }
}

// Keeps the unit's main body upright and turned to where the AI looks.
public class Balance : MonoBehaviour
{
    public float strength = 1f;

    void FixedUpdate()
    {
        DataHandler d = GetComponent<DataHandler>();
        if (d == null || d.Dead || !d.mainRig || d.mainRig.isKinematic) return;
        Vector3 look = d.characterForwardObject ? d.characterForwardObject.forward : d.mainRig.transform.forward;
        look.y = 0f;
        if (look.sqrMagnitude < 1e-4f) look = Vector3.forward;
        d.mainRig.angularVelocity = Vector3.zero;
        d.mainRig.rotation = Quaternion.Slerp(d.mainRig.rotation, Quaternion.LookRotation(look), Mathf.Clamp01(10f * strength * Time.fixedDeltaTime));
    }
}

// The plain native AI: walk to the nearest living enemy, face it, attack when in reach.
public class UnitAI : MonoBehaviour
{
    void FixedUpdate()
    {
        var unit = GetComponent<Landfall.TABS.Unit>();
        DataHandler d = unit.data;
        if (d.Dead || !d.mainRig || !Landfall.TABS.GameState.GameStateManager.InBattle) return;
        Vector3 here = d.mainRig.position;
        Landfall.TABS.Unit enemy = TeamSystem.Instance.Living().Where(u => u.Team != unit.Team && u.data && u.data.mainRig)
            .OrderBy(u => (u.data.mainRig.position - here).sqrMagnitude).FirstOrDefault();
        var api = unit.api;
        if (enemy == null)
        {
            d.targetMainRig = null; d.targetData = null;
            api.SetMovementSpeed(0f);
            return;
        }
        Vector3 target = enemy.data.mainRig.position;
        float distance = Vector3.Distance(new Vector3(here.x, 0f, here.z), new Vector3(target.x, 0f, target.z));
        float reach = d.weaponHandler ? d.weaponHandler.Reach : 1f;
        d.targetMainRig = enemy.data.mainRig;
        d.targetData = enemy.data;
        d.distanceToTarget = distance;
        var targetData = new Landfall.TABS.AI.TargetData { DistanceToTarget = distance, TargetInAttackRange = distance <= reach };
        api.SetAttackTarget(target, d.mainRig, d, true, distance <= reach, targetData);
        Vector3 toward = target - here;
        toward.y = 0f;
        api.SetLookDirection(d.characterForwardObject ? d.characterForwardObject.InverseTransformDirection(toward.normalized) : toward.normalized);
        api.SetMovementSpeed(distance > reach * 0.6f ? d.movementSpeed : 0f);
    }
}

// Carries out the API's orders on the main body: turn the forward object and walk.
public class Movement : MonoBehaviour
{
    const float Pace = 2.6f;

    void FixedUpdate()
    {
        var unit = GetComponent<Landfall.TABS.Unit>();
        DataHandler d = unit.data;
        if (d.Dead || !d.mainRig || d.mainRig.isKinematic) return;
        var api = unit.api;
        Transform forward = d.characterForwardObject;
        if (forward && api.LookDirection.sqrMagnitude > 1e-4f)
        {
            Vector3 world = forward.TransformDirection(api.LookDirection);
            world.y = 0f;
            if (world.sqrMagnitude > 1e-4f) forward.rotation = Quaternion.LookRotation(world);
        }
        Vector3 goal = api.AttackTarget - d.mainRig.position;
        goal.y = 0f;
        Vector3 want = api.MovementSpeed > 0f && goal.sqrMagnitude > 1e-4f ? goal.normalized * (Pace * api.MovementSpeed) : Vector3.zero;
        Vector3 v = d.mainRig.velocity;
        Vector3 flat = Vector3.MoveTowards(new Vector3(v.x, 0f, v.z), want, 20f * Time.fixedDeltaTime);
        // A unit told to stand (movement speed 0, as a plug-in sets while it drives the unit) gets no walking force.
        if (api.MovementSpeed > 0f) d.mainRig.velocity = new Vector3(flat.x, v.y, flat.z);
        d.groundPosition = new Vector3(d.mainRig.position.x, 0f, d.mainRig.position.z);
    }
}

// Drives its bone's joint back to the rest pose each fixed step; the game runs these in one batch, here each calls its own.
public class AnimationJoint : MonoBehaviour
{
    public ConfigurableJoint joint;

    void FixedUpdate() { BatchedFixedUpdate(); }

    public void BatchedFixedUpdate() { if (joint) joint.targetRotation = Quaternion.identity; }
}
