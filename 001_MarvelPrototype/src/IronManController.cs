/*
 * Runs one unit as Tony Stark, who deploys nanotech armor or a Hulkbuster and then fights on his
 * own. Initialize must succeed first: it binds native health, the damage hooks and the helper
 * objects. After that, Update picks targets, flight and attacks, and FixedUpdate drives the motor,
 * deployment visuals and movement. Both stop while a Thor or Widow team-up is active. Clock holds
 * the form, action and timing state that both loops share. The unit holds the ability lock and one
 * physics override from Acquire until Unlock. PowerOff and Cleanup release everything exactly
 * once.
 */
using System;
using System.Linq;
using UnityEngine;

namespace MarvelPrototype {
    [DefaultExecutionOrder(-170)]
    public sealed class IronManController : MonoBehaviour {
        internal readonly StarkClock Clock = new StarkClock();
        internal UnitRef Self, Target;
        internal IronManVisual Visual;
        internal IronManMotor Motor;
        internal IronManWeapons Weapons;
        internal IronManShield Shield;
        internal IronManFlight Flight;
        internal WebStatus Status;
        internal HulkController Banner;
        internal float AllyCallUntil;
        internal ThorIronManOvercharge ThorCharge;
        internal WidowIronManTeamup WidowTransport;
        /// <summary>
        /// health is the unit's native health handler; SetHealth mirrors writes into it alongside
        /// the unit data.
        /// </summary>
        SpiderAbilityControl control; object health;
        /// <summary>
        /// lastHP is the health seen at the last check, used to measure loss. deployProgress is the
        /// last smoothed deployment fraction applied to health. notifyAt keeps Tony alert for one
        /// second after damage.
        /// </summary>
        float think, lastHP, staggerUntil, deployProgress, nextNano, notifyAt;
        bool locked, overridden, initialized, stopped, cleaned;
        Vector3 facing;
        internal bool Stopped => stopped;
        internal bool Pilot => Banner;
        /// <summary>
        /// Falls back to the unit's own forward while no meaningful facing has been stored yet.
        /// </summary>
        internal Vector3 Facing => facing.sqrMagnitude > .01f ? facing : Self == null ? Vector3.forward : Self.Forward;
        /// <summary>
        /// True only when the suit is idle (Clock.Free), on the ground, not in a team-up and free
        /// of hold, shock and blind effects.
        /// </summary>
        internal bool Available => initialized && !stopped && !ThorCharge && !WidowTransport && Self.Alive && Clock.Free && !Flight.Airborne && !Status.Held && !Status.Shock && !Status.Blind;
        /// <summary>
        /// Unlike Available, this rejects Banner units and any time before AllyCallUntil. It
        /// accepts either an idle nanotech suit or a nanotech deployment that started at least .2 s
        /// ago.
        /// </summary>
        internal bool ReadyToAssist => initialized && !stopped && !ThorCharge && !WidowTransport && !Banner && Self.Alive && !Flight.Airborne && !Status.Held && !Status.Shock && !Status.Blind && Time.time >= AllyCallUntil && ((Clock.Form == StarkForm.Nanotech && Clock.Free) || (Clock.Form == StarkForm.NanoDeployment && Time.time - Clock.DeployAt >= .2f));

        internal void ThorFace(UnitRef target) {
            if (target == null || !target.Alive) return;
            Target = target;
            Vector3 dir = UnitRef.Flat(target.Position - Self.Position);
            if (dir.sqrMagnitude > .01f) facing = dir.normalized;
            Visual.Aim = (IronManWeapons.Aim(target) - Visual.Chest).normalized;
        }
        /// <summary>
        /// Throws if native health cannot be read and written back or the damage adapter fails to
        /// bind; initialized stays false in that case, so both loops do nothing. With a Banner
        /// unit, the Hulkbuster deploys at once and takes control immediately.
        /// </summary>
        internal void Initialize(UnitRef unit, IronManVisual visual, HulkController banner = null) {
            Self = unit; Visual = visual; Banner = banner;
            health = R.Get(unit.Data, "healthHandler");
            float hp = R.Get<float>(unit.Data, "health", -1);
            // A default of -1 marks a failed read; the write of the same value proves the field is
            // writable.
            if (hp < 0 || !R.Set(unit.Data, "health", hp)) throw new InvalidOperationException("Iron Man writable native health unavailable");
            facing = Self.Forward; lastHP = hp; Motor = new IronManMotor(unit, true); Visual.Bind(Motor); Shield = new IronManShield(this); Flight = new IronManFlight(this); Weapons = new IronManWeapons(this);
            Status = WebStatus.For(unit); control = SpiderAbilityControl.For(unit);
            if (!IronManHooks.Bind(this, health)) throw new InvalidOperationException("Iron Man native damage adapter unavailable");
            initialized = true;
            if (banner) {
                banner.ExternalArmor = this;
                Motor.Begin(); Acquire(); Clock.BannerDeploy(Time.time); nextNano = Time.time;
                HulkbusterArrival.Create(this);
                StarkEffects.Audio(StarkSound.Buster, Self.Position, .8f);
            }
            Launcher.LogInfo((banner ? "Banner Hulkbuster assistance" : "Tony Stark / Iron Man") + " ready; unit=" + unit.Id);
        }
        internal void NotifyDanger() { notifyAt = Time.time + 1f; }
        /// <summary>
        /// Derives damage from the drop in native health since the last call, so it works whether
        /// the hooks or Update call it.
        /// </summary>
        internal void HealthChanged() {
            if (!initialized || stopped || Self == null || !Self.Unit) return;
            float hp = R.Get<float>(Self.Data, "health", lastHP);
            float loss = lastHP - hp; lastHP = hp;
            if (loss > 0) NotifyDanger();
            // One large hit staggers the armor for .32 s and cancels its action and flight: for
            // example, nanotech losing 600 HP in one check exceeds 550, while a Hulkbuster needs
            // more than 1800.
            if (Clock.Armored && loss > (Clock.Buster ? 1800 : 550)) { staggerUntil = Time.time + .32f; if (ThorCharge) ThorCharge.Cancel(); FinishAction(); Flight.Land(); }
            // A Banner-assisted armor is not powered off here; ReturnBanner ends it instead.
            if (hp <= 0 && !Banner) {
                Clock.Die();
                PowerOff(restore:false);
            }
        }
        void SetHealth(float hp) {
            R.Set(Self.Data, "health", hp);
            // Handler fields are written only if they currently read back as a float, so names the
            // handler lacks are skipped.
            foreach (string name in new[] { "currentHealth", "health", "Health" }) if (R.Get(health, name) is float) R.Set(health, name, hp);
            lastHP = hp;
        }
        /// <summary>
        /// Adds health in proportion to the rise in smoothed deployment progress since the last
        /// call, so repeated calls at the same t add nothing. Max health is set from the full
        /// progress: nanotech going from 450 to 3800 at progress .5 gets maxHealth 2125.
        /// </summary>
        void AddArmorHealth(float t, bool buster) {
            float progress = IronManRules.Smooth(t, Banner ? .05f : buster ? .6f : .2f, Banner ? 1.75f : buster ? 2.35f : 1.75f);
            float guarded = Mathf.Max(0, progress - deployProgress);
            deployProgress = progress;
            if (guarded <= 0) return;
            float old = Banner ? 190 : buster ? 3800 : 450, target = buster ? 18500 : 3800;
            float hp = R.Get<float>(Self.Data, "health", lastHP);
            // A dead unit (hp at or below 0) gets no health, though maxHealth is still raised.
            if (hp > 0) SetHealth(IronManRules.PhaseHealth(hp, old, target, guarded));
            R.Set(Self.Data, "maxHealth", old + (target - old) * progress);
        }
        void Activate() {
            // Clock.Deploy refuses a deployment that is not allowed now; nothing else changes in
            // that case.
            if (!Clock.Deploy(Time.time, false)) return;
            deployProgress = 0;
            Status.ReleaseBalanceForSuit();
            Motor.Begin(); Acquire();
            StarkEffects.Audio(StarkSound.Deploy, Visual.Chest, .65f);
            Launcher.LogInfo("Tony nanotech deployment: 1.8s, unit=" + Self.Id);
        }
        internal bool CallBuster() {
            // Only an available suit may summon; the running flight and weapons are stopped so the
            // deployment starts from rest.
            if (!Available || !Clock.Deploy(Time.time, true)) return false;
            deployProgress = 0; Flight.Stop(); Weapons.Stop();
            HulkbusterArrival.Create(this);
            StarkEffects.Audio(StarkSound.Buster, Self.Position, .8f);
            return true;
        }
        /// <summary>
        /// Sets the per-frame decisions: deployment trigger, targeting, flight start and attack
        /// selection. The physics that carries them out runs in FixedUpdate.
        /// </summary>
        void Update() {
            if (!initialized || stopped || Self == null || !Self.Unit) return;
            try {
                if (!Self.Alive) { Clock.Die(); PowerOff(false); return; }
                // Leaving battle cancels every team-up and action and releases the lock, but keeps
                // the controller alive for the next battle.
                if (!World.InBattle) {
                    if (WidowTransport) WidowTransport.Cancel();
                    if (ThorCharge) ThorCharge.Cancel();
                    FinishAction(); Flight.Stop(); Unlock(); return;
                }
                HealthChanged();
                // HealthChanged may have powered the suit off just now.
                if (stopped) return;
                if (WidowTransport || ThorCharge) return;
                if (Clock.Deploying) { Acquire(); return; }
                if (Clock.Form == StarkForm.Tony) {
                    UnitRef enemy = World.Enemies(Self, Self.Position, 60).OrderBy(u => (u.Position - Self.Position).sqrMagnitude).FirstOrDefault();
                    ProjectileTracker.Refresh();
                    // Tony deploys when an enemy is within 60, a projectile is about to hit, or he
                    // took damage in the last second.
                    if (enemy != null || Incoming() || Time.time < notifyAt) Activate();
                    return;
                }
                if (!Clock.Armored) return;
                Acquire();
                if (Time.time < AllyCallUntil) return;
                if (Status.Held || Status.Shock || Status.Blind || Time.time < staggerUntil) { FinishAction(); Flight.Land(); return; }
                if (Clock.Action.HasValue && Time.time >= Clock.ActionEnd) FinishAction();
                if (Clock.Action.HasValue && Target != null && Target.Alive) {
                    Vector3 dir = UnitRef.Flat(Target.Position - Self.Position);
                    if (dir.sqrMagnitude > .01f) facing = dir.normalized;
                    return;
                }
                // Retargeting is throttled to every .08 s unless the current target died.
                if (Time.time < think && Target != null && Target.Alive) return;
                think = Time.time + .08f;
                IronManHooks.RefreshProjectiles();
                Target = World.Enemies(Self, Self.Position, 10000).OrderBy(u => (u.Position - Self.Position).sqrMagnitude).FirstOrDefault();
                if (Target == null) { FinishAction(); Flight.Land(); return; }
                Vector3 dir2 = UnitRef.Flat(Target.Position - Self.Position);
                if (dir2.sqrMagnitude > .01f) facing = dir2.normalized;
                Visual.Aim = (IronManWeapons.Aim(Target) - Visual.Chest).normalized;
                if (!Clock.Free) return;
                // Own-suit Hulkbuster summon is considered only in nanotech form, once, and only
                // against a transformed Hulk with more than 1000 HP within 42.
                var hulk = !Banner && Clock.Form == StarkForm.Nanotech && !Clock.OwnBusterUsed
                    ? World.Enemies(Self, Self.Position, 42)
                        .Where(u => u.Unit.GetComponent<HulkController>() && u.Unit.GetComponent<HulkController>().Clock.Hulk && u.Health > 1000)
                        .OrderBy(u => (u.Position - Self.Position).sqrMagnitude).FirstOrDefault()
                    : null;
                if (hulk != null && IronManRules.CanBuster(true, true, true, Vector3.Distance(Self.Position, hulk.Position), hulk.Health)) {
                    // The suit lands first and retries on a later frame.
                    if (Flight.Airborne) { Flight.Land(); return; }
                    if (CallBuster()) return;
                }
                Motor.FindFloor(0);
                bool enemyHulkMode = Target.Unit.GetComponent<HulkController>() && Target.Unit.GetComponent<HulkController>().Clock.Hulk;
                StarkSituation s = new StarkSituation {
                    Distance = Vector3.Distance(Self.Position, Target.Position), EnemyHP = Target.Health, EnemyScale = Target.Scale,
                    OwnSize = Motor.Size, Crowd = World.Enemies(Self, Target.Position, 5.8f).Count(),
                    Incoming = Incoming(), Heavy = Target.Health > 1800 || Target.WeaponDamage > 200 || Target.Scale > Self.Scale * 1.5f,
                    EnemyHulk = enemyHulkMode,
                    Clear = World.ClearPath(Self, Visual.Chest, IronManWeapons.Aim(Target), Target, true),
                    Grounded = Motor.Grounded && !Flight.Airborne, CanGrab = Clock.Buster && IronManGrab.CanGrab(this, Target) };
                // Nanotech takes flight when it is not reengaging and the target is farther than
                // 11, or farther than 4 with three or more enemies near the target or a heavy
                // target. For example, a heavy target at distance 6 triggers flight. The
                // Hulkbuster flies only beyond 13.
                bool flightSituation = !Clock.Buster ? (!Clock.Reengage && (dir2.magnitude > 11 || (s.Crowd >= 3 && dir2.magnitude > 4) || (s.Heavy && dir2.magnitude > 4))) : dir2.magnitude > 13;
                if (!Flight.Airborne && flightSituation && Time.time >= Clock.FlightReady && Flight.Begin(Target, s.Crowd, s.Heavy)) s.Grounded = false;
                if (Flight.Landing) return;
                NanoAttack? chosen = Clock.Select(s, Time.time);
                // When no attack is chosen or Clock.Begin refuses it, the state only records the
                // idle mode matching the form and flight.
                if (chosen.HasValue && Clock.Begin(chosen.Value, Time.time)) Weapons.Begin(chosen.Value, Target);
                else Clock.State = Clock.Buster ? StarkState.HulkbusterCombat : Flight.Airborne ? StarkState.IronManFlight : StarkState.IronManGround;
            } catch (Exception ex) {
                // Any exception drops the current action and lands, warning once per unit, so one
                // bad frame cannot leave the suit stuck mid-attack.
                Launcher.WarnOnce("stark_update_" + Self.Id, "Iron Man action canceled: " + ex);
                FinishAction(); Flight.Land();
            }
        }
        /// <summary>
        /// For each fast enemy or ownerless projectile, the closest-approach time to the chest is d
        /// = rel·v/|v|². For example, a projectile 10 units away moving 20 units/s straight at the
        /// chest gives d = .5 s and a miss distance of 0, so it counts. Flights at 3 units/s or
        /// slower are ignored.
        /// </summary>
        internal bool Incoming() {
            ProjectileTracker.Refresh();
            foreach (FlightRef flight in ProjectileTracker.Flights) {
                if (!flight.Transform || (flight.Owner != null && flight.Owner.Team == Self.Team) || flight.Velocity.sqrMagnitude <= 9) continue;
                Vector3 chest = Self.Position + Vector3.up * .35f * Motor.Size;
                Vector3 rel = chest - flight.Transform.position;
                float d = Vector3.Dot(rel, flight.Velocity) / flight.Velocity.sqrMagnitude;
                if (d > 0 && d < .65f && (rel - flight.Velocity * d).magnitude < .85f * Motor.Size) return true;
            }
            return false;
        }
        /// <summary>Tony's fixed-step armor controls.</summary>
        void FixedUpdate() {
            if (!initialized || stopped || Self == null || !Self.Alive || !World.InBattle || !Self.Main) return;
            if (WidowTransport) { WidowTransport.IronStep(); return; }
            if (ThorCharge) { ThorCharge.IronStep(); return; }
            try {
                // The motor must hold physics authority before any stabilizing force is applied.
                if (Clock.Deploying || Clock.Armored) Motor.EnsureAuthority();
                if (Clock.Deploying) {
                    Acquire();
                    float t = Time.time - Clock.DeployAt;
                    bool buster = Clock.Form == StarkForm.HulkbusterDeployment;
                    Visual.Deploy(t, buster); AddArmorHealth(t, buster);
                    if (buster) Motor.Grow(1 + 1.05f * IronManRules.Smooth(t, .6f, 2.25f));
                    // Early nanotech deployment (t < .4 s) holds one arm at the chest; the
                    // Hulkbuster and later nanotech stand with hands down.
                    Motor.Stabilize(Facing, buster ? .86f : 1, 0, true); Motor.Gait(Facing, 0, 1); if (!buster && t < .4f) Motor.Pose(Motor.Right, Visual.Chest, 160); else Motor.HandsDown(Facing);
                    if (Time.time >= nextNano && t > .15f) {
                        nextNano = Time.time + .14f;
                        // Motes hop between body points every .14 s as deployment advances:
                        // floor(t*3) gives 0 (chest) at t = .2, 1 (Hand(false)) at t = .5, 4 (left
                        // foot) at t = 1.4, and caps at 5 (head).
                        int source = Mathf.Min(5, Mathf.FloorToInt(t * 3));
                        Vector3 point = source == 4 ? (Self.LeftFoot ? Self.LeftFoot.position : Self.Position) : source == 3 ? Self.Torso.position : source == 2 ? Visual.Hand(true) : source == 1 ? Visual.Hand(false) : source == 0 ? Visual.Chest : Self.Head.position;
                        StarkEffects.Nano(point, .7f, buster);
                    }
                    if (Clock.DeployTick(Time.time)) {
                        // Snaps the visual to its final state (1.8 s for nanotech, 2.4 s for the
                        // Hulkbuster) once Clock.DeployTick reports true.
                        Visual.Deploy(buster ? 2.4f : 1.8f, buster);
                        // Banner's assistance unit can be summoned in the
                        // nanotech/deployment window.  Preserve a still-pending
                        // suit.
                        if (Time.time < AllyCallUntil) Clock.State = StarkState.HulkbusterSummon;
                        Launcher.LogInfo("Stark form deployed: " + Clock.Form + ", unit=" + Self.Id);
                    }
                    Motor.Limit(); return;
                }
                // Without the lock from Acquire the motor is left alone.
                if (!Clock.Armored || !locked) return;
                // While Banner's assistance is pending, the suit holds still in a braced pose.
                if (Time.time < AllyCallUntil) {
                    Motor.Stabilize(Facing, 1, 0, true);
                    Motor.Gait(Facing, 0, 1);
                    Motor.Pose(Motor.Right, Visual.Chest, 150);
                    Motor.Limit();
                    return;
                }
                if (Status.Held) { FinishAction(); Flight.Stop(); Motor.Limit(); return; }
                // Shocked or staggered armor keeps some stabilization and lets flight continue its
                // descent.
                if (Status.Shock || Time.time < staggerUntil) { FinishAction(); Flight.Land(); Motor.Stabilize(Facing, 1, 0, false, .12f); Flight.Step(Target); Motor.Limit(); return; }
                Transform forward = R.Get<Transform>(Self.Data, "characterForwardObject");
                if (forward) forward.rotation = Quaternion.LookRotation(Facing, Vector3.up);
                // The facing is driven through the swing-twist helper, and the result that helper
                // returns is what the motor stabilizes toward.
                SwingTwist.Drive(Self, Facing, 140); Vector3 effective = SwingTwist.Apply(Self, Facing);
                // The third argument is 19 during a Hulkbuster charge, 12 in the air and 0
                // otherwise; grounded stabilization applies only when not airborne.
                Motor.Stabilize(effective, Weapons.Crouch, Clock.Action == NanoAttack.BusterCharge ? 19 : Flight.Airborne ? 12 : 0, !Flight.Airborne); Motor.HandsDown(Facing);
                if (Status.Blind) {
                    FinishAction(); Flight.Land();
                    facing = Status.MemoryDirection;
                    Motor.Drive(UnitRef.Flat(Status.LastKnown - Self.Position), 5f);
                    Flight.Step(null); Motor.Gait(Facing, 5, 1, false); Motor.Limit(); return;
                }
                if (Flight.Airborne) Flight.Step(Target);
                if (Weapons.Running) {
                    // Authored beam/cannon fire remains a ground brace.
                    if (!Flight.Airborne && Clock.Action != NanoAttack.BusterCharge) {
                        float speed = 0;
                        if (Weapons.MobileRanged && Target != null && Target.Alive) {
                            float range = UnitRef.Flat(Target.Position - Self.Position).magnitude;
                            speed = Clock.Reengage ? 10 : range > 12 ? 10 : range > 7 ? 6 : 3.5f;
                            // Unit Id parity fixes the strafe side, so allies with different
                            // parity drift apart. At range 9 the suit moves at 6 along a heading
                            // turned 18°. Within 7 it circles sideways at 3.5.
                            float side = Self.Id % 2 == 0 ? 1 : -1;
                            Vector3 dir = Clock.Reengage ? Facing : range > 7 ? Quaternion.AngleAxis(side * 18, Vector3.up) * Facing : Vector3.Cross(Vector3.up, Facing) * side;
                            Motor.Drive(dir, speed, Target);
                        }
                        Motor.Gait(Facing, speed, Weapons.Crouch);
                    }
                    // Weapons.Step returning false means the attack has ended.
                    if (!Weapons.Step()) FinishAction();
                } else if (!Flight.Airborne && Target != null && Target.Alive) {
                    float distance = UnitRef.Flat(Target.Position - Self.Position).magnitude;
                    float reach = Clock.Buster ? 1.35f * Motor.Size : 2.1f;
                    // Chase speed is 0 inside reach. Otherwise, for example, nanotech at distance
                    // 10 that is not reengaging runs at 10, halved to 5 when snared.
                    float speed = distance <= reach ? 0 : Clock.Buster ? 9.5f : Clock.Reengage ? 11 : distance > 8 ? 10 : 6.5f;
                    if (speed > 0) Motor.Drive(Facing, speed * (Status.Snared ? .5f : 1), Target);
                    Motor.Gait(Facing, speed, 1);
                } else if (!Flight.Airborne) Motor.Gait(Facing, 0, 1);
                Visual.Align(); Motor.Limit();
            } catch (Exception ex) {
                Launcher.WarnOnce("stark_fixed_" + Self.Id, "Iron Man physics action canceled: " + ex);
                FinishAction(); Flight.Land(); Motor.Limit();
            }
        }
        /// <summary>
        /// The flags make the lock and override counter one-shot, so repeated calls from both loops
        /// take each only once.
        /// </summary>
        void Acquire() {
            if (!locked && control) { control.Acquire(true); locked = true; }
            if (!overridden && Status) { Status.PhysicsOverrides++; overridden = true; }
        }
        void Unlock() {
            // The flags are cleared even when control or Status is gone, and the counter never
            // goes below zero.
            if (locked && control) control.Release(true); locked = false;
            if (overridden && Status) Status.PhysicsOverrides = Math.Max(0, Status.PhysicsOverrides - 1); overridden = false;
        }
        internal void FinishAction() { if (Weapons != null) Weapons.Stop(); Clock.Finish(Time.time); }
        /// <summary>
        /// Banner is cleared before powering off so that Cleanup, which runs again on destroy, no
        /// longer touches Banner's ExternalArmor.
        /// </summary>
        internal void ReturnBanner() {
            if (!Banner || stopped) return;
            HulkController bannerUnit = Banner;
            Banner = null;
            bannerUnit.ExternalArmor = null;
            Clock.Die();
            try {
                PowerOff(true, true);
                if (Visual) Visual.RestoreUnderlying();
            } catch (Exception ex) {
                Launcher.LogError("Banner armor release: " + ex);
                Unlock();
                IronManHooks.Unbind(this);
                stopped = true;
            } finally {
                if (Visual) UnityEngine.Object.Destroy(Visual);
                UnityEngine.Object.Destroy(this);
            }
            Launcher.LogInfo("Banner Hulkbuster destroyed; original first-fatal Hulk transformation preserved; unit=" + Self.Id);
        }
        /// <summary>
        /// The stopped flag makes this run only once; the motor restores or shrinks the body
        /// according to the flags.
        /// </summary>
        void PowerOff(bool restore, bool shrink = false) {
            if (stopped) return;
            if (WidowTransport) WidowTransport.Cancel();
            if (ThorCharge) ThorCharge.Cancel();
            stopped = true; Target = null;
            if (Weapons != null) Weapons.Stop();
            if (Flight != null) Flight.Stop();
            Unlock(); IronManHooks.Unbind(this);
            if (Motor != null) Motor.Dispose(restore, shrink);
        }
        void Cleanup() {
            // OnDisable and OnDestroy both call here, and the flag keeps the second call a no-op.
            if (cleaned) return; cleaned = true;
            bool restore = Self != null && Self.Alive;
            if (Banner && Banner.ExternalArmor == (MonoBehaviour)this) Banner.ExternalArmor = null;
            // A live unit gets its body restored, and shrinks back only when it was Banner's
            // armor.
            PowerOff(restore, restore && Banner);
            if (Weapons != null) Weapons.Dispose(); Weapons = null;
            initialized = false;
        }
        void OnDisable() { Cleanup(); }
        void OnDestroy() { Cleanup(); }
    }
}
