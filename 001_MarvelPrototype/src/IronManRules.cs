/*
 * Runs Iron Man's combat for a Unity battle mod. Shoot spawns a physics projectile, and each
 * FixedUpdate sweeps a sphere from its last position to catch hits, steers missiles toward their
 * target, and hands the object over when a Captain reflection component is attached. The beam
 * methods resolve at once, with distance-ordered sphere casts that end at shields, walls or
 * allies, or after a set number of enemies. IronManRules holds the tuning constants and pure
 * checks, and StarkClock tracks form, deployment timing, per-attack cooldowns and attack choice.
 * Callers go Deploy then DeployTick, and Select then Begin then Finish.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace MarvelPrototype
{
    public sealed class IronManProjectile : MonoBehaviour
    {
        /// <summary>
        /// Count of live projectiles shared by all instances. Shoot refuses to spawn at 128, and
        /// each projectile decrements it once, guarded by counted.
        /// </summary>
        internal static int Active;
        public Component ownUnit;
        public float damage;
        UnitRef owner;
        UnitRef target;
        Rigidbody body;
        Collider shape;
        /// <summary>
        /// Body position at the end of the previous fixed step, where the next hit sweep starts.
        /// </summary>
        Vector3 previous;
        float deadline;
        float nextTrail;
        float blastRadius;
        float blastDamage;
        bool hit;
        /// <summary>
        /// True while this projectile still holds a slot in Active, so YieldToCaptain and OnDestroy
        /// together release it at most once.
        /// </summary>
        bool counted;
        StarkProjectileKind kind;

        internal static void Shoot(IronManController source, Vector3 origin, Vector3 aim,
            UnitRef victim, StarkProjectileKind style)
        {
            // A dead or destroyed source, or a full pool of 128, spawns nothing.
            if (!source || !source.Self.Alive || Active >= 128) return;
            bool buster = source.Clock.Buster;
            float scale = buster ? 1.3f : 1f;
            // Missiles use the Missile part, while cannon and repulsor shots share the Bolt part.
            var part = StarkAssets.Part(style == StarkProjectileKind.Missile ? "Missile" : "Bolt");
            part.name = "Marvel_IronMan_Projectile_" + style;
            var p = part.AddComponent<IronManProjectile>();
            p.owner = source.Self; p.ownUnit = source.Self.Unit; p.target = victim; p.kind = style;
            // Damage table as normal/Hulkbuster: Cannon 530/1000, Missile 180/320, Repulsor
            // 160/330.
            p.damage = style == StarkProjectileKind.Cannon ? (buster ? 1000 : 530)
                : style == StarkProjectileKind.Missile ? (buster ? 320 : 180) : (buster ? 330 : 160);
            // A repulsor gets radius 0, which makes Hit skip the area Burst.
            p.blastRadius = style == StarkProjectileKind.Cannon ? 2.3f
                : style == StarkProjectileKind.Missile ? 3.7f : 0f;
            // The 140 value only matters for Cannon, because Repulsor has no blast radius.
            p.blastDamage = style == StarkProjectileKind.Missile ? 120 : 140;
            part.transform.position = origin;
            Vector3 d = (aim - origin).normalized;
            // When aim equals origin, the normalized vector is zero, so the shooter's facing is
            // used instead.
            if (d.sqrMagnitude < 0.001f) d = source.Facing;
            part.transform.rotation = Quaternion.LookRotation(d, Vector3.up);
            // Example: a Hulkbuster cannon shot is scaled 3 × 1.3 = 3.9.
            part.transform.localScale = Vector3.one * (style == StarkProjectileKind.Cannon
                ? 3f * scale : style == StarkProjectileKind.Missile ? 1.25f * scale : scale);
            p.shape = part.AddComponent<SphereCollider>();
            ((SphereCollider)p.shape).radius = style == StarkProjectileKind.Missile ? 0.04f : 0.033f;
            p.body = part.AddComponent<Rigidbody>();
            p.body.mass = style == StarkProjectileKind.Missile ? 1.4f : 0.12f;
            p.body.useGravity = false;
            // Continuous detection works alongside the manual sweep in FixedUpdate, so fast shots
            // don't pass through thin colliders.
            p.body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            // Launch speeds are 44 for Cannon, 28 for Missile and 54 for Repulsor. The missile
            // homing keeps speed near 28.
            p.body.velocity = d * (style == StarkProjectileKind.Cannon ? 44
                : style == StarkProjectileKind.Missile ? 28 : 54);
            p.deadline = Time.time + (style == StarkProjectileKind.Missile ? 3.6f : 2.2f);
            // The sweep starts at the muzzle, and the slot is claimed here, after which every exit
            // path must release it.
            p.previous = origin; Active++; p.counted = true;
            // Collisions with all of the shooter's colliders, inactive ones included, are turned
            // off so the shot can't hit its own unit.
            foreach (var own in source.Self.Unit.GetComponentsInChildren<Collider>(true))
                if (own) Physics.IgnoreCollision(p.shape, own, true);
            StarkEffects.Audio(style == StarkProjectileKind.Missile ? StarkSound.Missile : StarkSound.Repulsor,
                origin, 0.4f);
        }

        void FixedUpdate()
        {
            if (hit) return;
            // Once a reflection component has been added, that component drives the object. This
            // one stops and releases its pool slot.
            var captain = GetComponent<CaptainReflectedProjectile>();
            if (captain) { YieldToCaptain(); return; }
            // Leaving battle, passing the lifetime deadline, or losing the body or owner removes
            // the projectile without any impact.
            if (!World.InBattle || Time.time >= deadline || !body || owner == null || !owner.Unit)
            { Destroy(gameObject); return; }
            Vector3 delta = body.position - previous;
            float radius = kind == StarkProjectileKind.Cannon ? 0.09f
                : kind == StarkProjectileKind.Missile ? 0.045f : 0.034f;
            // Movement under 0.001 units (squared 1e-6) is not swept.
            if (delta.sqrMagnitude > 0.000001f)
            {
                // Hits are sorted nearest first. Hit returns false for colliders it ignores, such
                // as the owner or allies, so the loop keeps going until one consumes the shot.
                var hits = Physics.SphereCastAll(previous, radius, delta.normalized, delta.magnitude, ~0,
                        QueryTriggerInteraction.Ignore)
                    .OrderBy(h => h.distance);
                foreach (var h in hits) if (Hit(h.collider, h.point)) break;
            }
            if (hit) return;
            // Missile homing aims at the torso plus 0.1 s of the target's velocity as lead, at
            // speed 28. Velocity turns at most 2.6 rad/s, and its magnitude changes by at most 2
            // units/s. Steering only happens while ClearPath passes, so a blocked missile flies
            // straight.
            if (kind == StarkProjectileKind.Missile && target != null && target.Alive)
            {
                Vector3 aim = target.Torso ? target.Torso.position : target.Position;
                Vector3 want = (aim + (target.Main ? target.Main.velocity : Vector3.zero) * 0.1f
                    - body.position).normalized * 28f;
                if (World.ClearPath(owner, body.position, aim, target, true))
                    body.velocity = Vector3.RotateTowards(body.velocity, want,
                        2.6f * Time.fixedDeltaTime, 2f * Time.fixedDeltaTime);
                if (body.velocity.sqrMagnitude > 0.01f)
                    body.rotation = Quaternion.LookRotation(body.velocity.normalized, Vector3.up);
            }
            // A trail segment is drawn at most every 0.065 s, spanning only the latest fixed step,
            // so the segments need not join.
            if (Time.time >= nextTrail)
            {
                nextTrail = Time.time + 0.065f;
                StarkEffects.Trace(previous, body.position, kind == StarkProjectileKind.Cannon ? 0.07f : 0.035f, 0.14f);
            }
            // This is updated last so the next sweep begins where this step ended.
            previous = body.position;
        }

        void OnCollisionEnter(Collision c)
        { Hit(c.collider, c.contacts.Length > 0 ? c.contacts[0].point : transform.position); }

        /// <summary>
        /// Returns true when the shot is consumed (reflected, intercepted or impacted), and false
        /// when the collider is ignored and the sweep should continue.
        /// </summary>
        bool Hit(Collider other, Vector3 point)
        {
            if (hit || !other || other == shape || other.transform.IsChildOf(transform)) return false;
            if (GetComponent<CaptainReflectedProjectile>()) { YieldToCaptain(); return true; }
            var captain = other.GetComponent<CaptainShieldContact>();
            // A Captain shield may reflect the shot along the shield's forward direction. On
            // success this projectile yields instead of being destroyed.
            if (captain && captain.Shield && captain.Shield.TryReflect(body, transform, other.transform.forward))
            { YieldToCaptain(); return true; }
            var shield = other.GetComponentInParent<IronManShieldContact>();
            // An Iron Man shield intercept removes the shot with no damage and no effects.
            if (shield && shield.Shield != null && shield.Shield.Intercept(body, transform))
            { hit = true; Destroy(gameObject); return true; }
            var victim = World.Get(other);
            // The owner and teammates are passed through. A collider that maps to no unit, such as
            // scenery, still counts as an impact.
            if (victim == owner || victim != null && victim.Team == owner.Team) return false;
            hit = true;
            Vector3 dir = body && body.velocity.sqrMagnitude > 0.01f
                ? body.velocity.normalized : transform.forward;
            // Holds the direct victim's id and is handed to Burst along with the blast.
            var struck = new HashSet<int>();
            if (victim != null && victim.Alive)
            {
                struck.Add(victim.Id);
                // Knock force is 10 for Cannon, 8 for Missile and 4 for Repulsor.
                HulkCombat.Knock(victim, owner, dir,
                    kind == StarkProjectileKind.Cannon ? 10
                        : kind == StarkProjectileKind.Missile ? 8 : 4,
                    damage,
                    kind == StarkProjectileKind.Repulsor ? 0.25f : 0.8f);
            }
            // Only Cannon (2.3) and Missile (3.7) have an area blast.
            if (blastRadius > 0)
                HulkCombat.Burst(owner, point, blastRadius, blastDamage,
                    kind == StarkProjectileKind.Missile ? 8 : 6, struck);
            StarkEffects.Impact(point, kind == StarkProjectileKind.Repulsor ? 0.5f : 2f,
                kind != StarkProjectileKind.Repulsor);
            Destroy(gameObject);
            return true;
        }

        /// <summary>
        /// The object is not destroyed here, because the reflection component now owns it. The slot
        /// is released early, and counted is cleared so OnDestroy won't release it again.
        /// </summary>
        void YieldToCaptain()
        {
            hit = true; enabled = false;
            if (counted) { Active = Math.Max(0, Active - 1); counted = false; }
        }

        /// <summary>
        /// Math.Max keeps the shared count from going below zero.
        /// </summary>
        void OnDestroy() { if (counted) Active = Math.Max(0, Active - 1); counted = false; }
    }


    static class IronManBeam
    {
        /// <summary>
        /// A wide (0.29) piercing beam that also shocks each enemy struck. It needs a non-null
        /// ThorCharge and stops after 6 distinct enemies.
        /// </summary>
        internal static void FireOvercharged(
            IronManController source, Vector3 from, Vector3 direction,
            float range, float damage)
        {
            if (source == null || source.ThorCharge == null
                || !source.Self.Alive || !HulkCombat.Finite(direction)
                || direction.sqrMagnitude < 0.01f) return;
            direction.Normalize();
            // The endpoint defaults to full range, and every blocking case below moves it to the
            // hit point.
            Vector3 stop = from + direction * range;
            var struck = new HashSet<int>();
            foreach (var h in Physics.SphereCastAll(from, 0.29f, direction, range, ~0,
                    QueryTriggerInteraction.Ignore).OrderBy(x => x.distance))
            {
                UnitRef victim = World.Get(h.collider);
                // The firer's own colliders are skipped, not treated as blockers.
                if (victim == source.Self) continue;
                var captain = h.collider.GetComponentInParent<CaptainShieldContact>();
                // A Captain shield held on the arm stops the beam with a small impact and no
                // damage.
                if (captain && captain.Shield && captain.Shield.OnArm)
                {
                    stop = h.point;
                    StarkEffects.Impact(stop, 1.2f, false);
                    break;
                }
                var shield = h.collider.GetComponentInParent<IronManShieldContact>();
                if (shield && shield.Shield != null && shield.Shield.Active)
                {
                    stop = h.point;
                    // An active Iron Man shield absorbs the beam's full damage, and the beam ends
                    // there.
                    shield.Shield.Spend(damage);
                    break;
                }
                // Scenery or an ally ends the beam at that point without damage.
                if (victim == null || victim.Team == source.Self.Team)
                {
                    stop = h.point;
                    break;
                }
                // Because the set only adds new ids, a unit with several colliders along the ray
                // is damaged once.
                if (victim.Alive && struck.Add(victim.Id))
                {
                    HulkCombat.Knock(victim, source.Self, direction, 11f, damage, 0.45f);
                    ThorLightningSystem.Shock(victim, 0.55f);
                    StarkEffects.Impact(h.point, 1f, true);
                }
                // Example: when the sixth distinct enemy is hit, the beam ends at that enemy's hit
                // point.
                if (struck.Count >= 6)
                {
                    stop = h.point;
                    break;
                }
            }
            // The visuals run only to the computed stop point, so a blocked beam looks short.
            StarkEffects.Trace(from, stop, 0.33f, 0.16f);
            StarkEffects.Trace(from, stop, 0.12f, 0.13f);
            ThorEffects.Arc(from, stop, 0.038f, 0.12f);
        }

        /// <summary>
        /// The standard beam has radius 0.14, or 0.27 in Hulkbuster form. It pierces up to 2
        /// enemies, or 4 in Hulkbuster form, and has no shock.
        /// </summary>
        internal static void Fire(IronManController source, Vector3 from, Vector3 direction,
            float range, float damage)
        {
            if (source == null || !source.Self.Alive || direction.sqrMagnitude < 0.01f) return;
            direction.Normalize();
            Vector3 stop = from + direction * range;
            var struck = new HashSet<int>();
            foreach (var h in Physics.SphereCastAll(from,
                    source.Clock.Buster ? 0.27f : 0.14f, direction, range, ~0,
                    QueryTriggerInteraction.Ignore).OrderBy(x => x.distance))
            {
                UnitRef victim = World.Get(h.collider);
                if (victim == source.Self) continue;
                // Unlike the overcharged beam, this looks for the Captain contact only on the
                // collider itself, not on its parents.
                var captain = h.collider.GetComponent<CaptainShieldContact>();
                if (captain && captain.Shield && captain.Shield.OnArm)
                {
                    stop = h.point; StarkEffects.Impact(stop, 0.7f, false); break;
                }
                var shield = h.collider.GetComponentInParent<IronManShieldContact>();
                if (shield && shield.Shield != null && shield.Shield.Active)
                {
                    stop = h.point; shield.Shield.Spend(damage); break;
                }
                // Scenery stops the beam with a small impact flash.
                if (victim == null) { stop = h.point; StarkEffects.Impact(stop, 0.5f, false); break; }
                if (victim.Team == source.Self.Team) { stop = h.point; break; }
                if (victim.Alive && struck.Add(victim.Id))
                {
                    HulkCombat.Knock(victim, source.Self, direction,
                        source.Clock.Buster ? 8 : 4, damage, 0.25f);
                    StarkEffects.Impact(h.point, 0.6f, false);
                }
                // Example: a non-Hulkbuster beam ends at the second distinct enemy it damages.
                if (struck.Count >= (source.Clock.Buster ? 4 : 2)) { stop = h.point; break; }
            }
            StarkEffects.Trace(from, stop, source.Clock.Buster ? 0.27f : 0.14f, 0.15f);
            StarkEffects.Trace(from, stop, source.Clock.Buster ? 0.08f : 0.045f, 0.12f);
        }
    }

    static class IronManRules
    {
        internal const string Version = "0.17.0";
        internal const float TonyHealth = 450f, NanoHealth = 3800f, BusterHealth = 18500f;
        internal const int Cost = 7600;
        internal const float NanoSeconds = 1.8f, BusterSeconds = 2.4f;
        internal const float BusterGrowth = 2.05f;
        internal const float BusterMass = 8.5f;
        /// <summary>
        /// Maximum flight times, checked by ContinueFlight. FlightSeconds is also the cooldown of
        /// both beam attacks.
        /// </summary>
        internal const float FlightSeconds = 6.5f, BusterFlightSeconds = 2.7f;
        internal const float GroundRest = 1.15f, BusterGroundRest = 4.5f;
        /// <summary>
        /// FlySpeed also serves as BannerArmor's distance limit of 18. ContinueFlight allows 1.2
        /// above MaxAltitude.
        /// </summary>
        internal const float MaxAltitude = 8f, FlySpeed = 18f, MaxSpeed = 25f;
        internal const float MaxUp = 10f, MaxAngular = 9f;
        internal static bool Finite(float f) { return !float.IsNaN(f) && !float.IsInfinity(f); }
        internal static float Clamp(float f, float a, float b) { return Math.Max(a, Math.Min(b, f)); }
        /// <summary>
        /// Smoothstep between a and b. Example: t halfway between them gives x = 0.5, which returns
        /// 0.5.
        /// </summary>
        internal static float Smooth(float t, float a, float b)
        {
            float x = Clamp((t - a) / (b - a), 0, 1); return x * x * (3 - 2 * x);
        }
        /// <summary>
        /// Fraction 0–1 of each armor region shown during deployment. Hulkbuster stretches each
        /// window by 1.32. Example: region 0 at elapsed 0.425 gives (0.425−0.2)/0.45 = 0.5, so 0.5.
        /// The last nano region finishes at 1.8 (NanoSeconds), and the last Hulkbuster region at
        /// 2.376, just before BusterSeconds.
        /// </summary>
        internal static float Reveal(int region, float elapsed, bool buster = false)
        {
            float[] a = { 0.2f, 0.35f, 0.47f, 0.45f, 0.62f, 1.12f };
            float[] b = { 0.65f, 0.92f, 1.25f, 1.16f, 1.58f, 1.8f };
            // An index outside the six regions reports 0.
            if (region < 0 || region >= a.Length) return 0;
            return Smooth(elapsed, a[region] * (buster ? 1.32f : 1f),
                b[region] * (buster ? 1.32f : 1f));
        }
        /// <summary>
        /// Seconds before an attack can be started again, counted from when it begins. Unlisted
        /// values get 3.
        /// </summary>
        internal static float Cooldown(NanoAttack a, bool buster)
        {
            switch (a)
            {
                case NanoAttack.Repulsor: return 0.5f;
                case NanoAttack.DualRepulsor: return 1.35f;
                case NanoAttack.UniBeam: return FlightSeconds;
                case NanoAttack.Blade: return 0.9f;
                case NanoAttack.EnergyBlades: return 2.35f;
                case NanoAttack.Shield: return 3.4f;
                case NanoAttack.Cannon: return 3.2f;
                case NanoAttack.Missiles: return 3.7f;
                case NanoAttack.Hammer: return 3.4f;
                case NanoAttack.BusterPunch: return 0.98f;
                case NanoAttack.BusterSmash: return 4.2f;
                case NanoAttack.BusterCharge: return 4.6f;
                case NanoAttack.BusterThrow: return 7.5f;
                case NanoAttack.BusterBeam: return FlightSeconds;
                default: return 3;
            }
        }
        internal static float Duration(NanoAttack a)
        {
            switch (a)
            {
                case NanoAttack.Repulsor: return 0.4f;
                case NanoAttack.DualRepulsor: return 0.52f;
                case NanoAttack.UniBeam: return 1.5f;
                case NanoAttack.Blade: return 0.82f;
                case NanoAttack.EnergyBlades: return 1.16f;
                case NanoAttack.Shield: return 0.78f;
                case NanoAttack.Cannon: return 0.78f;
                case NanoAttack.Missiles: return 1.05f;
                case NanoAttack.Hammer: return 1.1f;
                // The punch lasts exactly as long as its cooldown, 0.98, so punches can chain back
                // to back.
                case NanoAttack.BusterPunch: return 0.98f;
                case NanoAttack.BusterSmash: return 1.45f;
                case NanoAttack.BusterCharge: return 1.1f;
                case NanoAttack.BusterThrow: return 2.3f;
                case NanoAttack.BusterBeam: return 1.25f;
                default: return 1f;
            }
        }
        /// <summary>
        /// Begin only accepts an attack whose result here matches the current Hulkbuster form.
        /// </summary>
        internal static bool BusterAbility(NanoAttack a)
        {
            return a == NanoAttack.BusterPunch || a == NanoAttack.BusterSmash ||
                a == NanoAttack.BusterCharge || a == NanoAttack.BusterThrow || a == NanoAttack.BusterBeam;
        }
        /// <summary>
        /// Melee attacks reset StarkClock's ranged streak. Shield is neither melee nor counted as
        /// ranged.
        /// </summary>
        internal static bool Melee(NanoAttack a) { return a == NanoAttack.Blade || a == NanoAttack.EnergyBlades || a == NanoAttack.Hammer || a == NanoAttack.BusterPunch || a == NanoAttack.BusterSmash || a == NanoAttack.BusterCharge || a == NanoAttack.BusterThrow; }
        internal static bool CanFlight(bool nano, bool free, bool grounded, float now, float ready, bool clear, bool floor)
        { return nano && free && grounded && Finite(now) && Finite(ready) && now >= ready && clear && floor; }
        internal static bool ContinueFlight(bool alive, bool battle, bool stunned, bool held,
            float elapsed, float altitude, bool floor, bool buster = false)
        {
            // Flight ends on death, leaving battle, stun, being held, losing the floor, time
            // running out, or rising to MaxAltitude + 1.2 (9.2). Non-finite inputs also end it.
            return alive && battle && !stunned && !held && floor && Finite(elapsed) && elapsed >= 0 &&
                elapsed < (buster ? BusterFlightSeconds : FlightSeconds) && Finite(altitude) &&
                altitude < MaxAltitude + 1.2f;
        }
        internal static bool BannerArmor(bool allied, bool living, bool transformed,
            bool assigned, float distance, bool danger)
        { return allied && living && !transformed && !assigned && Finite(distance) && distance <= FlySpeed && danger; }
        /// <summary>
        /// Raises health in proportion to transformation progress. Example: 450 health, max 450 →
        /// 3800, progress 0.5 gives 450 + 3350 × 0.5 = 2125. Dead or non-finite health gives 0, and
        /// a shrinking max leaves health unchanged.
        /// </summary>
        internal static float PhaseHealth(float current, float oldMax, float newMax, float progress)
        {
            if (!Finite(current) || current <= 0) return 0;
            if (!Finite(oldMax) || !Finite(newMax) || !Finite(progress) || newMax < oldMax)
                return current;
            return current + (newMax - oldMax) * Clamp(progress, 0, 1);
        }
        internal static bool ContactDamage(bool active, bool enemy, bool alive, float speed, bool clear)
        { return active && enemy && alive && Finite(speed) && speed >= 2f && clear; }
        internal static bool CanBuster(bool ready, bool free, bool enemyHulk, float distance, float hp)
        { return ready && free && enemyHulk && Finite(distance) && distance < 42 && hp > 1000; }
        internal static float MissileTurn(float speed, float dt)
        { return Clamp(dt * 3.6f, 0f, 0.1f) * speed; }
        internal static float HoverLift(float height, float velocity, float goal, float gravity)
        {
            if (!Finite(height) || !Finite(velocity) || !Finite(goal) || !Finite(gravity)) return 0;
            // A spring-damper lift. Example: goal 8, height 7, velocity 0, gravity −9.81 gives 13
            // + 9.81 = 22.81, within the −35 to 45 clamp.
            return Clamp((goal - height) * 13f - velocity * 5.5f - gravity, -35f, 45f);
        }
    }

    enum NanoAttack : int
    {
        Repulsor, DualRepulsor, UniBeam, Blade, EnergyBlades, Shield,
        Cannon, Missiles, Hammer, BusterPunch, BusterSmash, BusterCharge,
        BusterThrow, BusterBeam
    }

    /// <summary>
    /// Per-unit state machine. Form controls which attacks are allowed, and Action is set from
    /// Begin until Finish.
    /// </summary>
    sealed class StarkClock
    {
        /// <summary>
        /// Earliest start time for each attack. A missing entry means the attack is ready.
        /// </summary>
        readonly Dictionary<NanoAttack, float> ready = new Dictionary<NanoAttack, float>();
        internal StarkForm Form;
        internal StarkState State;
        internal float DeployAt, ActionAt, ActionEnd, NextAction, FlightReady;
        /// <summary>
        /// Each unit gets only one Hulkbuster call, through either Deploy or BannerDeploy.
        /// </summary>
        internal bool OwnBusterUsed, AllyBusterUsed;
        internal NanoAttack? Action;
        /// <summary>
        /// Counts begun actions. Select uses it modulo 3 or 4 to rotate between eligible attacks.
        /// </summary>
        int variation;
        int rangedSequence;
        /// <summary>
        /// After 4 ranged actions in a row, Select declines ranged attacks within 9 units, which
        /// pushes the unit back toward melee.
        /// </summary>
        internal bool Reengage { get { return !Buster && rangedSequence >= 4; } }
        internal bool Buster { get { return Form == StarkForm.Hulkbuster; } }
        internal bool Deploying { get { return Form == StarkForm.NanoDeployment || Form == StarkForm.HulkbusterDeployment; } }
        internal bool Armored { get { return Form == StarkForm.Nanotech || Buster; } }
        internal bool Free { get { return Armored && !Action.HasValue; } }
        internal bool Ready(NanoAttack a, float now) { float until; return !ready.TryGetValue(a, out until) || now >= until; }
        /// <summary>
        /// Tony goes to NanoDeployment, and Nanotech can go to HulkbusterDeployment once. Fails
        /// while dead, already deploying, or mid-action.
        /// </summary>
        internal bool Deploy(float now, bool buster)
        {
            if (!IronManRules.Finite(now) || Form == StarkForm.Dead || Deploying || Action.HasValue) return false;
            if (buster)
            {
                if (OwnBusterUsed || Form != StarkForm.Nanotech) return false;
                OwnBusterUsed = true; Form = StarkForm.HulkbusterDeployment; State = StarkState.HulkbusterSummon;
            }
            else
            {
                if (Form != StarkForm.Tony) return false;
                Form = StarkForm.NanoDeployment; State = StarkState.SuitActivation;
            }
            DeployAt = now; return true;
        }
        /// <summary>
        /// Goes straight from Tony to HulkbusterDeployment, skipping Nanotech and not checking
        /// OwnBusterUsed, though it sets it.
        /// </summary>
        internal bool BannerDeploy(float now)
        {
            if (!IronManRules.Finite(now) || Form != StarkForm.Tony) return false;
            OwnBusterUsed = true;
            DeployAt = now;
            Form = StarkForm.HulkbusterDeployment;
            State = StarkState.HulkbusterSummon;
            return true;
        }
        /// <summary>
        /// Meant to be called repeatedly. Example: a nano deploy at DeployAt 10 completes on the
        /// first tick with now ≥ 11.8, and only that tick returns true.
        /// </summary>
        internal bool DeployTick(float now)
        {
            if (!IronManRules.Finite(now) || !Deploying)
                return false;
            float required = Form == StarkForm.NanoDeployment
                ? IronManRules.NanoSeconds : IronManRules.BusterSeconds;
            if (now < DeployAt + required) return false;
            Form = Form == StarkForm.NanoDeployment ? StarkForm.Nanotech : StarkForm.Hulkbuster;
            State = Buster ? StarkState.HulkbusterCombat : StarkState.IronManGround;
            // Leaves a 0.1 s gap before the first attack in the new form.
            NextAction = now + 0.1f;
            return true;
        }
        /// <summary>
        /// Fails on a non-finite time, while busy, during the post-action gap, on cooldown, or when
        /// the attack doesn't match the form.
        /// </summary>
        internal bool Begin(NanoAttack action, float now)
        {
            if (!IronManRules.Finite(now) || !Free || now < NextAction || !Ready(action, now))
                return false;
            if (Buster != IronManRules.BusterAbility(action)) return false;
            Action = action; ActionAt = now;
            ActionEnd = now + IronManRules.Duration(action);
            // The cooldown runs from the start time. Example: a Repulsor begun at 5 ends at 5.4
            // and is ready again at 5.5.
            ready[action] = now + IronManRules.Cooldown(action, Buster); variation++;
            if (IronManRules.Melee(action))
                rangedSequence = 0;
            else if (action != NanoAttack.Shield)
                rangedSequence++;
            // Hammer, Cannon, Missiles, UniBeam, BusterSmash, BusterCharge and BusterBeam all fall
            // through to HeavyAttack.
            State = action == NanoAttack.Shield ? StarkState.ShieldDefense
                : action == NanoAttack.Blade || action == NanoAttack.EnergyBlades ||
                    action == NanoAttack.BusterPunch || action == NanoAttack.BusterThrow ? StarkState.IronManMelee
                : action == NanoAttack.Repulsor || action == NanoAttack.DualRepulsor ? StarkState.IronManRanged
                : StarkState.HeavyAttack;
            return true;
        }
        internal void Finish(float now)
        {
            Action = null; ActionEnd = 0;
            // Enforces at least a 0.06 s gap and never shortens a later NextAction already set.
            NextAction = Math.Max(NextAction, now + 0.06f);
            // Deploying or dead forms keep their current State.
            if (Armored) State = Buster ? StarkState.HulkbusterCombat : StarkState.IronManGround;
        }
        internal void Die()
        {
            Form = StarkForm.Dead; State = StarkState.Dead; Action = null;
        }
        /// <summary>
        /// Returns the first ready attack in priority order, or null when busy, inside the gap,
        /// given a bad distance, or when nothing fits.
        /// </summary>
        internal NanoAttack? Select(StarkSituation s, float now)
        {
            if (!IronManRules.Finite(now) || !IronManRules.Finite(s.Distance) || s.Distance < 0 ||
                !Free || now < NextAction)
                return null;
            // An unusable OwnSize falls back to 2.05, so the Hulkbuster punch reach defaults to 3
            // × 2.05 = 6.15. Nano reach is fixed at 2.8.
            float patternScale = IronManRules.Finite(s.OwnSize) && s.OwnSize > 0
                ? s.OwnSize : 2.05f;
            float punchReach = Buster ? 3f * patternScale : 2.8f;
            if (Buster)
            {
                if (s.Distance <= punchReach && s.Grounded)
                {
                    // Hulkbuster order up close and grounded is Smash for crowds of 3 or more,
                    // then Throw on every third variation, then Punch. Farther out it is Charge
                    // under 24 units, then Beam up to 45 with a clear line.
                    if (s.Crowd >= 3 && Ready(NanoAttack.BusterSmash, now)) return NanoAttack.BusterSmash;
                    if (s.CanGrab && (variation % 3) == 2
                        && Ready(NanoAttack.BusterThrow, now)) return NanoAttack.BusterThrow;
                    if (Ready(NanoAttack.BusterPunch, now)) return NanoAttack.BusterPunch;
                }
                if (s.Distance > punchReach && s.Distance < 24f && s.Grounded
                    && Ready(NanoAttack.BusterCharge, now)) return NanoAttack.BusterCharge;
                if (s.Distance > punchReach && s.Distance <= 45f && s.Clear
                    && Ready(NanoAttack.BusterBeam, now)) return NanoAttack.BusterBeam;
                return null;
            }
            // Shield outranks everything when a threat is incoming, at any distance.
            if (s.Incoming && Ready(NanoAttack.Shield, now)) return NanoAttack.Shield;
            if (s.Distance <= punchReach && s.Grounded)
            {
                if ((s.Heavy || (variation % 4) == 2) && Ready(NanoAttack.Hammer, now))
                    return NanoAttack.Hammer;
                if (Ready(NanoAttack.EnergyBlades, now) && (variation % 3) == 1)
                    return NanoAttack.EnergyBlades;
                if (Ready(NanoAttack.Blade, now)) return NanoAttack.Blade;
            }
            // Ranged attacks need a clear line within 48 units. Melee candidates were already
            // tried above.
            if (s.Distance > 48f || !s.Clear) return null;
            if (Reengage && s.Distance <= 9f) return null;
            // Example: at variation 2 with no crowd or heavy target, UniBeam is skipped and
            // Missiles is picked if ready. Otherwise the choice falls through to Cannon,
            // DualRepulsor and then Repulsor.
            if ((s.Heavy || s.Crowd >= 3) && (variation % 4) == 0 && Ready(NanoAttack.UniBeam, now))
                return NanoAttack.UniBeam;
            if ((s.Crowd >= 3 || (variation % 4) == 2) && Ready(NanoAttack.Missiles, now))
                return NanoAttack.Missiles;
            if ((s.Heavy || (variation % 4) == 3) && Ready(NanoAttack.Cannon, now)) return NanoAttack.Cannon;
            if ((s.Crowd >= 2 || s.Heavy || (variation % 3) == 1) && Ready(NanoAttack.DualRepulsor, now))
                return NanoAttack.DualRepulsor;
            if (Ready(NanoAttack.Repulsor, now)) return NanoAttack.Repulsor;
            return null;
        }
    }
}
