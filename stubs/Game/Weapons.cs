// Stand-in for the game's weapons: WeaponHandler with a weapon in each hand, melee CollisionWeapon (hits on contact),
// RangeWeapon firing ProjectileHit projectiles moved by MoveTransform, and TeamHolder.
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Landfall.TABS;
using UnityEngine;

public class TeamHolder : MonoBehaviour
{
    public Team team;
    public GameObject spawner;
}

public class WeaponHandler : MonoBehaviour
{
    public Weapon leftWeapon, rightWeapon;

    public float Reach { get { return Mathf.Max(leftWeapon ? leftWeapon.maxRange : 0f, rightWeapon ? rightWeapon.maxRange : 0f); } }

    void FixedUpdate()
    {
        var unit = GetComponent<Unit>();
        if (unit == null || unit.dead || !unit.api.StartAttack) return;
        foreach (Weapon w in new[] { leftWeapon, rightWeapon }) if (w && w.isActiveAndEnabled) w.Attack(unit);
    }
}

// A melee weapon: attacking lunges the unit at its target; the CollisionWeapons under it deal the damage on contact.
public class Weapon : MonoBehaviour
{
    public float maxRange = 1f;
    public float internalCooldown = 0.8f;
    protected float ready;

    public virtual void Attack(Unit owner)
    {
        if (Time.time < ready) return;
        ready = Time.time + internalCooldown;
        Rigidbody main = owner.data.mainRig;
        Vector3 toward = owner.api.AttackTarget - main.position;
        toward.y = 0f;
        main.AddForce(toward.normalized * 3f, ForceMode.VelocityChange);
        foreach (CollisionWeapon c in GetComponentsInChildren<CollisionWeapon>()) c.Arm(internalCooldown);
    }
}

public class RangeWeapon : Weapon
{
    public float projectileSpeed = 30f;
    public float projectileDamage = 60f;
    public float iceAmount;

    public override void Attack(Unit owner)
    {
        if (Time.time < ready) return;
        ready = Time.time + internalCooldown;
        Vector3 from = transform.position;
        Vector3 aim = owner.api.AttackTarget - from;
        // The shot leads a moving target by its velocity over the flight time.
        if (owner.data.targetMainRig) aim += owner.data.targetMainRig.velocity * (aim.magnitude / projectileSpeed);
        var arrow = new GameObject("Arrow");
        arrow.transform.SetPositionAndRotation(from, Quaternion.LookRotation(aim));
        var body = arrow.AddComponent<Rigidbody>();
        body.isKinematic = true;
        body.useGravity = false;
        arrow.AddComponent<SphereCollider>().radius = 0.05f;
        arrow.AddComponent<TeamHolder>().team = owner.Team;
        arrow.GetComponent<TeamHolder>().spawner = owner.gameObject;
        var hit = arrow.AddComponent<ProjectileHit>();
        hit.damage = projectileDamage * owner.unitBlueprint.damageMultiplier;
        hit.teamHolder = arrow.GetComponent<TeamHolder>();
        hit.ownUnit = owner;
        hit.iceAmount = iceAmount;
        arrow.AddComponent<MoveTransform>().velocity = aim.normalized * projectileSpeed;
    }
}

public class CollisionWeapon : MonoBehaviour
{
    public float damage = 60f;
    public float onImpactForce = 200f;
    public TeamHolder teamHolder;
    float armedUntil, cooledUntil;

    internal void Arm(float window) { armedUntil = Time.time + window; }

    // A hit on an enemy unit while the weapon is swung deals its damage, once per cooldown.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCollisionEnter(Collision collision)
    {
        Strike(collision);
    }

    void OnCollisionStay(Collision collision) { Strike(collision); }

    void Strike(Collision collision)
    {
        if (Time.time > armedUntil || Time.time < cooledUntil || !teamHolder) return;
        Unit target = collision.collider.GetComponentInParent<Unit>();
        Unit owner = teamHolder.spawner ? teamHolder.spawner.GetComponent<Unit>() : null;
        if (target == null || target == owner || target.dead || target.Team == teamHolder.team) return;
        cooledUntil = armedUntil;
        Vector3 push = target.data.mainRig.position - transform.position;
        target.data.healthHandler.TakeDamage(damage, push, owner, DamageType.Default);
        if (target.data.mainRig) target.data.mainRig.AddForce(push.normalized * onImpactForce * 0.01f, ForceMode.VelocityChange);
    }
}

// Moves a projectile in a straight line and hands what it meets to its ProjectileHit.
public class MoveTransform : MonoBehaviour
{
    public Vector3 velocity;
    float born = -1f;

    void Update()
    {
        var own = GetComponent<ProjectileHit>();
        if (own && !own.enabled) return;   // a projectile taken over (its ProjectileHit disabled) is no longer moved
        if (born < 0f) born = Time.time;
        if (Time.time - born > 6f) { Destroy(gameObject); return; }
        Vector3 step = velocity * Time.deltaTime;
        var hit = GetComponent<ProjectileHit>();
        TeamHolder holder = GetComponent<TeamHolder>();
        foreach (RaycastHit h in Physics.RaycastAll(transform.position, step, step.magnitude, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
        {
            if (holder && holder.spawner && h.collider.transform.IsChildOf(holder.spawner.transform)) continue;
            if (hit) { hit.OnTriggerEnter(h.collider); if (!hit.enabled) return; hit.Hit(h, 1f); }
            if (!hit || hit.done) { Destroy(gameObject); return; }
        }
        transform.position += step;
        if (transform.position.y < 0f) Destroy(gameObject);
    }
}

public class ProjectileHit : MonoBehaviour
{
    public float damage = 60f;
    public float force = 1f;
    public bool done;
    public int allowedHits = 1;
    public bool IsManagedByPool;
    public Action ReleaseSelf;
    public TeamHolder teamHolder;
    public Unit ownUnit;
    public float iceAmount;

    // The projectile touches a collider (its mover tells it before the hit is dealt); scripts may take it over here.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTriggerEnter(Collider other) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hit(RaycastHit sentHit, float multiplier)
    {
        if (done) return;
        Unit target = sentHit.collider ? sentHit.collider.GetComponentInParent<Unit>() : null;
        if (target != null && (target.dead || (teamHolder && target.Team == teamHolder.team))) return;
        if (target != null)
        {
            Unit owner = teamHolder && teamHolder.spawner ? teamHolder.spawner.GetComponent<Unit>() : null;
            Vector3 direction = GetComponent<MoveTransform>() ? GetComponent<MoveTransform>().velocity : transform.forward;
            target.data.healthHandler.TakeDamage(damage * multiplier, direction, owner, DamageType.Default);
            if (iceAmount > 0f && !target.data.Dead) Effect_IceArrow.Apply(target, iceAmount);
        }
        if (--allowedHits <= 0 || target == null) done = true;
    }
}
