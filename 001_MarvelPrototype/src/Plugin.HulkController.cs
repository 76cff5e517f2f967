/*
 * Turns a unit into a two-stage fighter. In HulkState.BannerLocomotion, a lethal hit is caught by
 * Harmony prefixes on the native health handler; if the clock allows it, health is pinned at 1 and
 * a timed growth transformation runs, ending at 16000 HP. HulkDeathHooks routes native Die calls,
 * Dead-setter calls and damage calls to the owning HulkController through a map keyed by both the
 * health handler and the unit data. Update reads health, picks the nearest target and a move.
 * FixedUpdate drives growth, posture recovery, attacks and movement, and its Hulk branch runs only
 * after Update has taken the ability lock. HulkAudio synthesizes cached procedural clips, and
 * HulkEffects spawns capped burst effects.
 */
namespace MarvelPrototype;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
/// <summary>
/// A negative execution order makes this Update and FixedUpdate run before scripts left at the
/// default order 0.
/// </summary>
[DefaultExecutionOrder(-180)]
public sealed class HulkController : MonoBehaviour {
  internal UnitRef Self, Target; internal HulkVisual Visual; internal HulkMotor Motor; internal HulkAttackSystem Attacks; internal int AttackCount; internal IronManController ExternalArmor; internal bool ArmorReserveUsed; internal WidowHulkCalmingInteraction Calm; internal float CalmReady;
  /// <summary>
  /// lastHP is the last health value seen, so a later read minus it gives the damage taken.
  /// lastShock and lastSnare remember the last status timers already capped by Resistance.
  /// </summary>
  private bool recovering; private SpiderAbilityControl control; private WebStatus status; private object health; private bool bound, cleaned, locked, overridden, stopped; private float think, lastHP, staggerUntil, lastShock, lastSnare, facingOverrideUntil; private Vector3 facing;
  /// <summary>
  /// Falls back to the unit's own forward when no facing has been stored, and to world forward when
  /// there is no unit.
  /// </summary>
  internal UnityEngine.Vector3 Facing => facing.sqrMagnitude > .01f ? facing : (Self == null ? Vector3.forward : Self.Forward);
  internal readonly HulkCombatClock Clock = new();
  internal readonly HulkPostureRecovery Posture = new();
  /// <summary>
  /// Order matters here. Native health must be a writable float and the death hooks must bind, or
  /// the method throws. Motor must exist before Visual.BindMotor and before the attack system is
  /// built.
  /// </summary>
  internal void Initialize(UnitRef unit, HulkVisual visual) {
    Self = unit; Visual = visual; facing = Self.Forward;
    health = R.Get(unit.Data, "healthHandler");
    if (R.Get(unit.Data, "health") is not float hp || !R.Set(unit.Data, "health", hp)) throw new InvalidOperationException("Banner/Hulk needs writable native DataHandler.health.");
    Motor = new HulkMotor(unit); Visual.BindMotor(Motor); Attacks = new HulkAttackSystem(this);
    control = SpiderAbilityControl.For(unit); status = WebStatus.For(unit); lastHP = hp;
    bound = HulkDeathHooks.Bind(this, health, unit.Data);
    if (!bound) throw new InvalidOperationException("Banner fatal interception unavailable: native HealthHandler.Die missing.");
    // Sets damage 12 on every CollisionWeapon component found under the left and right weapons,
    // inactive children included.
    if (R.Get(unit.Data, "weaponHandler") is { } weapon && R.Type("CollisionWeapon") is { } collision)
      foreach (string f in new[] { "leftWeapon", "rightWeapon" }) if (R.Get(weapon, f) is Component w && w) foreach (Component c in w.GetComponentsInChildren(collision, true)) R.Set(c, "damage", 12f);
    Launcher.LogInfo("Bruce Banner/Hulk ready: civilian model, one native fatal interception, 2.85s morph, Hulk HP=16000; unit=" + Self.Id);
  }
  /// <summary>
  /// A true return tells the Harmony prefix to skip the native death. A false return lets the death
  /// proceed and powers the controller off. The armor is handed back before the clock decides.
  /// </summary>
  internal bool InterceptDeath(Component ice = null) {
    if (!bound || cleaned || Self == null || !Self.Unit || !World.InBattle) return false;
    if (ExternalArmor) ExternalArmor.ReturnBanner();
    try {
      // The state is captured before Clock.Fatal runs, because Fatal may change it. Only a hit
      // taken in BannerLocomotion starts the transformation.
      bool candidate = Clock.State == HulkState.BannerLocomotion;
      if (!Clock.Fatal(Time.time)) { PowerOff(false); return false; }
      if (candidate || ice) { HulkNativeIce.Thaw(Self, ice); Motor.Thaw(); }
      SetHealth(1f);
      if (candidate) { Attacks.Stop(); status.ReleaseBalanceForSuit(); Motor.Begin(); Acquire(); facing = Self.Forward; Self.AddVelocity(Vector3.down * 1.3f, 2); Launcher.LogInfo("Banner first lethal hit prevented; transformation starts; unit=" + Self.Id); }
      return true;
    } catch (Exception ex) { Launcher.LogError("Banner transformation failed; native death released: " + ex); Clock.Die(); PowerOff(false); return false; }
  }
  /// <summary>
  /// Writes the data's health and every float field named like health on the handler. lastHP is
  /// updated too, so the next HealthChanged does not count the reset as damage.
  /// </summary>
  private void SetHealth(float hp) {
    R.Set(Self.Data, "health", hp);
    foreach (string f in new[] { "currentHealth", "health", "Health" }) if (R.Get(health, f) is float) R.Set(health, f, hp);
    lastHP = hp;
  }
  /// <summary>
  /// Runs from the damage postfix and from every Update. The drop since the last read is counted
  /// only in Hulk form.
  /// </summary>
  internal void HealthChanged() {
    if (!bound || cleaned || Self == null || !Self.Unit) return;
    float now = R.Get(Self.Data, "health", lastHP);
    if (ExternalArmor && !ExternalArmor.Stopped) {
      if (now <= 0) InterceptDeath();
      return;
    }
    // While transforming, health is pinned at 1 so no damage can land during the morph.
    if (Clock.Transforming) { SetHealth(1f); return; }
    if (Clock.State == HulkState.BannerLocomotion) { if (now <= 0 && World.InBattle) InterceptDeath(); else lastHP = now; return; }
    if (!Clock.Hulk) return;
    // Healing clamps to zero damage. Example: lastHP 16000 and now 15200 give damage 800, which
    // goes to the clock, the calming interaction and the posture system.
    float damage = Mathf.Max(0, lastHP - now); lastHP = now; Clock.Damage(damage);
    if (Calm) Calm.HulkDamaged(damage);
    float stagger = Posture.Stagger(damage, Time.time);
    // Max keeps a longer earlier stagger from being shortened by a smaller hit.
    if (stagger > 0) { staggerUntil = Mathf.Max(staggerUntil, Time.time + stagger); FinishAction(); }
    if (now <= 0) InterceptDeath();
  }
  /// <summary>
  /// Each frame the method checks, in order: liveness, battle state, health, armor, transformation
  /// and control effects. Only then does it throttle and select a move.
  /// </summary>
  void Update() {
    if (!bound || cleaned || Self == null || !Self.Unit) return;
    try {
      if (!Self.Alive) { Clock.Die(); PowerOff(false); return; }
      if (!World.InBattle) { FinishAction(); Unlock(); return; }
      if (Clock.State == HulkState.BannerLocomotion) Motor.CaptureCombatState();
      HealthChanged();
      if (Clock.State == HulkState.Dead) return;
      if (ExternalArmor && !ExternalArmor.Stopped) return;
      if (Clock.Transforming) { Visual.Reveal(Time.time - Clock.TransformStart, true); return; }
      if (!Clock.Hulk) return;
      Acquire(); Resistance();
      if (Calm) return;
      if (status.Held || status.Shock || status.Blind || Time.time < staggerUntil || Posture.Recovering) { FinishAction(); if (status.Blind) facing = status.MemoryDirection; return; }
      if (Clock.Expired(Time.time)) FinishAction();
      // Target choice is throttled to every 0.08 seconds. It runs sooner if the current target is
      // gone or dead.
      if (Time.time < think && Target != null && Target.Alive) return;
      think = Time.time + .08f;
      Target = World.Enemies(Self, Self.Position, 10000).OrderBy(u => (u.Position - Self.Position).sqrMagnitude).FirstOrDefault();
      if (Target == null) { FinishAction(); return; }
      // Facing follows the target unless OverrideFacing set a direction in the last 0.4 seconds.
      Vector3 d = UnitRef.Flat(Target.Position - Self.Position); if (d.sqrMagnitude > .001f && Time.time >= facingOverrideUntil) facing = d.normalized;
      if (!Clock.Free) return;
      Motor.FindFloor();
      float distance = d.magnitude;
      HulkSituation situation = new() { Distance = distance, Crowd = World.Enemies(Self, Target.Position, 5.5f).Count(), CanGrab = HulkCombat.Grabbable(Self, Target, Motor.Size), Grounded = Motor.Grounded, Clear = World.ClearPath(Self, Self.Position, Target.Position, Target, true), EnemyHealth = Target.Health };
      HulkMove? move = Clock.Select(situation, Time.time);
      // A super jump is dropped for this tick when its sampled arc is blocked, and the unit falls
      // back to chasing.
      if (move == HulkMove.SuperJump && !JumpClear(Target.Position)) move = null;
      if (move.HasValue && Clock.Begin(move.Value, Time.time)) { AttackCount++; Attacks.Begin(move.Value, Target); return; }
      Clock.State = HulkState.HulkChase;
    } catch (Exception ex) { Launcher.WarnOnce("hulk_update_" + Self.Id, "Hulk action canceled after runtime failure: " + ex); FinishAction(); }
  }
  /// <summary>
  /// Solves a ballistic launch velocity so that start + v·T + g·T²/2 lands on the goal, giving v =
  /// Δ/T − g·T/2. It then checks ten straight segments along that arc for clear paths.
  /// </summary>
  private bool JumpClear(Vector3 goal) {
    Vector3 start = Self.Position, previous = start;
    float flight = HulkRules.FlightTime(UnitRef.Flat(goal - start).magnitude);
    Vector3 velocity = (goal - start) / flight - Physics.gravity * (flight * .5f);
    for (int i = 1; i <= 10; i++) { float t = flight * i / 10f; Vector3 p = start + velocity * t + Physics.gravity * (t * t * .5f); if (!World.ClearPath(Self, previous, p, Target, true)) return false; previous = p; }
    return true;
  }
  /// <summary>
  /// Reacts only to a newly extended timer. A shock is cut to at most 0.5 seconds from now and a
  /// snare to at most 1.2 seconds. Example: a shock set 3 seconds ahead ends 0.5 seconds ahead.
  /// </summary>
  private void Resistance() {
    if (status.ShockUntil > lastShock + .001f) { status.ShockUntil = Mathf.Min(status.ShockUntil, Time.time + .5f); lastShock = status.ShockUntil; }
    if (status.SnareUntil > lastSnare + .001f) { status.SnareUntil = Mathf.Min(status.SnareUntil, Time.time + 1.2f); lastSnare = status.SnareUntil; }
  }
  /// <summary>
  /// Physics runs only on the unit's Main instance. Branches are tried in a fixed order:
  /// transformation, calming, held, posture recovery, stagger or shock, blindness, then attack or
  /// chase.
  /// </summary>
  void FixedUpdate() {
    if (!bound || cleaned || Self == null || !Self.Alive || !World.InBattle || !Self.Main) return;
    if (ExternalArmor && !ExternalArmor.Stopped) return;
    if (Clock.State == HulkState.BannerLocomotion) Motor.CaptureCombatState();
    try {
    if (Clock.Transforming) {
      Motor.EnsureAuthority();
      float x = Time.time - Clock.TransformStart;
      Motor.Grow(HulkRules.GrowthAt(x));
      Visual.Reveal(x, true);
      // From 0.3 seconds on, the second Stabilize argument stays at 0.58 until 0.7 seconds, then
      // eases from 0.65 to 1 between 0.7 and 1.7 seconds. The third argument is 22 until 0.8
      // seconds and 0 after.
      if (x >= .3f) { Motor.Stabilize(Facing, x < .7f ? .58f : Mathf.Lerp(.65f, 1f, HulkRules.Smooth(x, .7f, 1.7f)), x < .8f ? 22 : 0, 1, true); Motor.Gait(Facing, 0, true, 1); }
      // On the completing tick the final size and full reveal are forced, and max and current
      // health are raised to 16000.
      if (Clock.TransformTick(Time.time)) {
        Motor.Grow(2.15f); Visual.Reveal(2.85f, true);
        R.Set(Self.Data, "maxHealth", 16000f); SetHealth(16000f);
        HulkAudio.Play(HulkSound.Roar, Self.Position, .9f);
        Launcher.LogInfo("Hulk transformation complete; second lethal hit will use native death; unit=" + Self.Id);
      }
      Motor.Limit(18); return;
    }
    // locked is set by Acquire in Update, so the Hulk physics branch waits for one Update after
    // the transformation.
    if (!Clock.Hulk || !locked) return;
    Motor.EnsureAuthority(); Resistance();
    if (Calm) { Calm.HulkStep(); return; }
    if (status.Held) { Posture.Reset(); recovering = false; FinishAction(); Motor.Limit(24); return; }
    Motor.FindFloor();
    // Entering recovery cancels the current action and logs only once. The flag stays set until a
    // tick with no recovery needed.
    if (Posture.Tick(Time.time, Self.Alive, status.Shock || status.Blind, Attacks.InFlight, Motor.Grounded, Motor.Fallen(Facing))) {
      if (!recovering) { FinishAction(); Launcher.LogInfo("Hulk physical posture recovery; unit=" + Self.Id); }
      recovering = true; Motor.Recover(Facing); Motor.Limit(18);
      return;
    }
    recovering = false;
    bool staggered = Time.time < staggerUntil;
    // Chase speed scales with rage and snare. Example: with Rage 2 and a snare, 10.2 × 1.4 × 0.6 ≈
    // 8.57.
    float available = 10.2f * (1 + .2f * Clock.Rage) * (status.Snared ? .6f : 1);
    Transform forward = R.Get<Transform>(Self.Data, "characterForwardObject", null);
    if (forward && Facing.sqrMagnitude > .01f) forward.rotation = Quaternion.LookRotation(Facing, Vector3.up);
    if (staggered || status.Shock) {
      FinishAction(); Motor.Stabilize(Facing, 1, 0, staggered ? .1f : .2f, true); Motor.Limit(24); return;
    }
    if (status.Blind) {
      Motor.Stabilize(Facing, 1, 12, 1, true); if (UnitRef.Flat(status.LastKnown - Self.Position).magnitude > .8f) Motor.Drive(Facing, available * .7f, null); Motor.Gait(Facing, available * .7f, true, 1); Motor.Limit(30); return;
    }
    float crouch = Attacks.Running ? Attacks.Crouch : 1;
    SwingTwist.Drive(Self, Facing, 140f);
    Motor.Stabilize(SwingTwist.Apply(Self, Facing), crouch, Attacks.Running && Clock.Move == HulkMove.Charge ? 22 : (Clock.Free && Target != null ? 13 : 0), 1, !Attacks.InFlight);
    if (Attacks.Running) {
      if (!Attacks.InFlight && Clock.Move != HulkMove.Charge) Motor.Gait(Facing, 0, false, crouch);
      if (!Attacks.Step()) FinishAction();
    } else if (Target != null && Target.Alive) {
      float distance = UnitRef.Flat(Target.Position - Self.Position).magnitude;
      // Speed comes in three bands measured in motor sizes. With Size 1, a distance of 3 uses the
      // full available speed, 2 uses 3.8, and 1 stops.
      float speed = distance > 2.4f * Motor.Size ? available : distance > 1.25f * Motor.Size ? 3.8f : 0;
      if (speed > 0) Motor.Drive(Facing, speed, Target);
      Motor.Gait(Facing, speed, true, 1);
    } else Motor.Gait(Facing, 0, true, 1);
    Motor.Limit(30);
    } catch (Exception ex) { Launcher.WarnOnce("hulk_fixed_" + Self.Id, "Hulk physics action canceled after runtime failure: " + ex); FinishAction(); Motor.Limit(24); }
  }
  /// <summary>
  /// Near-zero directions are ignored. An accepted direction is flattened and holds against
  /// Update's target facing for 0.4 seconds.
  /// </summary>
  internal void OverrideFacing(Vector3 direction) { if (direction.sqrMagnitude > .01f) { facing = UnitRef.Flat(direction).normalized; facingOverrideUntil = Time.time + .4f; } }
  /// <summary>
  /// Flags make the ability lock and the PhysicsOverrides increment happen at most once per
  /// controller, so Unlock undoes exactly one of each.
  /// </summary>
  void Acquire() {
    if (!locked && control) { control.Acquire(true); locked = true; }
    if (!overridden && status) { status.PhysicsOverrides++; overridden = true; }
  }
  void Unlock() {
    if (locked && control) control.Release(true); locked = false;
    if (overridden && status) status.PhysicsOverrides = Math.Max(0, status.PhysicsOverrides - 1); overridden = false;
  }
  internal void FinishAction() { if (Attacks != null) Attacks.Stop(); Clock.Finish(); }
  /// <summary>
  /// Runs at most once, guarded by stopped. When not restoring and the transformation was used, the
  /// visual plays its return before the motor is disposed.
  /// </summary>
  private void PowerOff(bool restore) {
    if (stopped) return;
    if (Calm) Calm.Cancel();
    Posture.Reset();
    stopped = true; Target = null;
    if (Attacks != null) Attacks.Stop();
    Unlock();
    if (!restore && Clock.Used && Visual) Visual.BeginDeathReturn(Motor);
    if (Motor != null) Motor.Dispose(restore);
    HulkDeathHooks.Unbind(this);
  }
  /// <summary>
  /// Called from both OnDisable and OnDestroy but runs only once. It restores the unit only if the
  /// unit is still alive.
  /// </summary>
  private void Cleanup() {
    if (cleaned) return; cleaned = true; PowerOff(Self != null && Self.Alive);
    if (Attacks != null) Attacks.Dispose();
    Attacks = null; bound = false;
  }
  private void OnDisable() => Cleanup();
  private void OnDestroy() => Cleanup();
}
/// <summary>
/// Methods are patched once per method, shared by every unit whose handler has that type. Per-unit
/// routing comes from the owners map.
/// </summary>
internal static class HulkDeathHooks {
  private const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
  private static readonly HashSet<MethodBase> patched = new();
  private static readonly Dictionary<object, HulkController> owners = new();
  private static HarmonyLib.Harmony harmony;
  internal static void Initialize(HarmonyLib.Harmony h) { harmony = h; HulkNativeIce.Install(h); }
  /// <summary>
  /// Fails without Harmony, the health handler, the unit data or a native death method. Die
  /// overloads get a prefix, the Dead setter gets a decision prefix, and TakeDamage and DoDamage
  /// get a postfix.
  /// </summary>
  internal static bool Bind(HulkController owner, object health, object data) {
    if (harmony == null || health == null || data == null || IronDeathHooks.NativeDeath(health) == null) return false;
    HulkNativeIce.Install(harmony);
    foreach (var m in health.GetType().GetMethods(AnyInstance).Where(m => m.Name == "Die" && (m.ReturnType == typeof(void) || m.ReturnType == typeof(bool))))
      if (patched.Add(m)) harmony.Patch(m, prefix: new HarmonyMethod(typeof(HulkDeathHooks).GetMethod(nameof(BeforeDeath), BindingFlags.Static | BindingFlags.NonPublic)) { priority = 1100 });
    MethodInfo flag = data.GetType().GetProperty("Dead", AnyInstance)?.GetSetMethod(true);
    if (flag != null && patched.Add(flag)) harmony.Patch(flag, prefix: new HarmonyMethod(DecisionBridge.Create(flag, new Func<object, MethodBase, object[], bool>(BeforeFlag))) { priority = 1100 });
    foreach (var m in health.GetType().GetMethods(AnyInstance).Where(m => m.Name == "TakeDamage" || m.Name == "DoDamage"))
      if (patched.Add(m)) harmony.Patch(m, postfix: new HarmonyMethod(typeof(HulkDeathHooks).GetMethod(nameof(AfterDamage), BindingFlags.Static | BindingFlags.NonPublic)));
    // Both keys are registered so lookups from either object reach the same owner. The Die and
    // damage patches look up by the health handler, and the Dead setter and Owner look up by the
    // data.
    owners[health] = owner; owners[data] = owner; return true;
  }
  /// <summary>
  /// The original runs when no live owner exists or when the owner declines to intercept.
  /// </summary>
  private static bool BeforeDeath(object __instance) => !owners.TryGetValue(__instance, out var owner) || !owner || !owner.InterceptDeath();
  /// <summary>
  /// Only a setter call with the value true is offered to the owner. Any other value or shape
  /// passes through.
  /// </summary>
  private static bool BeforeFlag(object instance, MethodBase method, object[] args) => args.Length == 0 || !(args[0] is bool dead) || !dead || BeforeDeath(instance);
  private static void AfterDamage(object __instance) { if (owners.TryGetValue(__instance, out var owner) && owner) owner.HealthChanged(); }
  internal static HulkController Owner(object data) => data != null && owners.TryGetValue(data, out var owner) && owner ? owner : null;
  internal static void Unbind(HulkController owner) { foreach (object key in owners.Where(p => p.Value == owner).Select(p => p.Key).ToArray()) owners.Remove(key); }
  internal static void Clear() { owners.Clear(); patched.Clear(); HulkNativeIce.Clear(); harmony = null; }
}
internal static class HulkAudio {
  private static AudioClip[] clips;
  /// <summary>
  /// Refuses to play outside battle or when 48 voices are alive. Clips for sound indices 0 to 5 are
  /// built once on first use.
  /// </summary>
  internal static void Play(HulkSound sound, Vector3 point, float volume = .6f) {
    if (!World.InBattle || HulkAudioVoice.Active >= 48) return;
    if (clips == null) { clips = new AudioClip[6]; for (int i = 0; i < 6; i++) clips[i] = Make((HulkSound)i); }
    GameObject g = new("Marvel_Hulk_" + sound + "_Audio") { transform = { position = point } }; g.AddComponent<HulkAudioVoice>();
    AudioSource s = g.AddComponent<AudioSource>(); s.clip = clips[(int)sound]; s.volume = volume;
    // The temporary object is destroyed shortly after its clip ends. The roar can be heard farther
    // away than the other sounds.
    s.spatialBlend = 1; s.minDistance = 3; s.maxDistance = sound == HulkSound.Roar ? 40 : 25; s.rolloffMode = AudioRolloffMode.Linear; s.Play(); UnityEngine.Object.Destroy(g, s.clip.length + .12f);
  }
  /// <summary>
  /// Seeds the noise from the sound index, so each sound is the same on every build. Example: the
  /// roar's 1.4 seconds at 22050 Hz gives 30870 samples.
  /// </summary>
  private static AudioClip Make(HulkSound sound) {
    float length = sound == HulkSound.Roar ? 1.4f : sound == HulkSound.Rip ? .3f : sound == HulkSound.Smash ? .5f : .24f;
    int n = (int)(22050 * length); float[] data = new float[n]; var r = new System.Random(183 + (int)sound); float lp = 0;
    for (int i = 0; i < n; i++) {
      // lp is a one-pole low-pass of the white noise, giving the rumble mixed into the roar and
      // default sounds.
      float t = i / 22050f, p = t / length; float noise = (float)(r.NextDouble() * 2 - 1); lp = lp * .94f + noise * .06f;
      // The attack reaches full level within about 18 milliseconds. The tail decays as (1−p)^1.2
      // for the roar and as a cube for the others.
      float env = Mathf.Min(1, t * 55) * Mathf.Pow(1 - p, sound == HulkSound.Roar ? 1.2f : 3), v;
      // The phase 72t − 9t² sweeps the base pitch down from 72 Hz to about 46.8 Hz at 1.4 seconds.
      // Higher partials are added and the whole is given a slow tremolo.
      if (sound == HulkSound.Roar) { float f = 2 * Mathf.PI * ((72 * t) - (9 * t * t)); v = (Mathf.Sin(f) * .23f + Mathf.Sin(f * 2.08f) * .13f + Mathf.Sin(f * 4.2f) * .045f + lp * .7f + noise * .08f) * (.75f + .25f * Mathf.Sin(t * 29)); }
      else if (sound == HulkSound.Rip) v = noise * .2f * (.4f + .6f * Mathf.Abs(Mathf.Sin(t * 90)));
      else v = Mathf.Sin(2 * Mathf.PI * ((55 * t) - (24 * t * t))) * .25f + lp * .8f + noise * .04f;
      data[i] = Mathf.Clamp(v * env, -.7f, .7f);
    }
    AudioClip clip = AudioClip.Create("Hulk_Authored_" + sound, n, 1, 22050, false); clip.SetData(data, 0); return clip;
  }
  internal static void Release() { if (clips != null) foreach (AudioClip c in clips) if (c) UnityEngine.Object.Destroy(c); clips = null; }
}
/// <summary>
/// Counts live voices for HulkAudio's limit of 48, and destroys each voice once the battle ends.
/// </summary>
public sealed class HulkAudioVoice : MonoBehaviour { internal static int Active; void Awake() => Active++; void Update() { if (!World.InBattle) UnityEngine.Object.Destroy(gameObject); } void OnDestroy() => Active = Math.Max(0, Active - 1); }
internal static class HulkEffects {
  internal static void Release() => HulkBurst.ReleaseResources();
  internal static Color GroundColor(RaycastHit hit) {
    Renderer r = hit.collider ? hit.collider.GetComponent<Renderer>() : null;
    Material m = r ? r.sharedMaterial : null;
    // Only mid-range colors are reused, darkened to 75 percent. Near-black and near-white
    // materials fall back to a fixed color.
    if (m && m.HasProperty("_Color")) { Color c = m.color; if (c.r + c.g + c.b < 2.75f && c.r + c.g + c.b > .15f) return new Color(c.r * .75f, c.g * .75f, c.b * .75f); }
    return new Color(.46f, .39f, .29f);
  }
  /// <summary>
  /// Limited to 32 live bursts. Large impacts use a bigger effect and the Smash sound instead of
  /// Thud.
  /// </summary>
  internal static void Impact(Vector3 point, float radius, Color color, bool large = false) {
    if (HulkBurst.Active >= 32) return;
    HulkBurst b = new GameObject("Marvel_Hulk_GroundImpact") { transform = { position = point } }.AddComponent<HulkBurst>();
    b.Begin(color, radius, large ? 1f : .55f, large ? 16 : 7, false); HulkAudio.Play(large ? HulkSound.Smash : HulkSound.Thud, point, large ? .8f : .55f);
  }
  /// <summary>
  /// Shares the same burst limit of 32 as Impact and plays no sound.
  /// </summary>
  internal static void Cloth(Vector3 point, Color color, float scale) {
    if (HulkBurst.Active >= 32) return;
    new GameObject("Marvel_Hulk_ClothFragments") { transform = { position = point } }.AddComponent<HulkBurst>().Begin(color, scale, .85f, 8, true);
  }
}
