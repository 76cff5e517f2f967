/*
 * Runs a Maestro "heavy exchange" against Hulk, Hulkbuster or Thor, and provides the physics
 * helpers used while Maestro holds other units. A definition decides whether the exchange may
 * start and then adds a scene component whose Begin sets up both fighters. That scene drives
 * Maestro's attack every physics step until a time, distance, damage or status check cancels it. A
 * Harmony prefix skips native AnimationJoint batch updates for war-dog units. A control lease
 * limps a unit and later restores it, and a grip pins a victim's body to a hand with a spring
 * joint while holding a lease and a collision lease.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace MarvelPrototype;

public sealed class MaestroHeavyDefinition : MarvelInteractionDefinition
{
    /// <summary>
    /// Selects the name, the eligibility branch and the Second character; any id other than
    /// BannerHulk or TonyStark is handled as Thor in both Name and Eligible.
    /// </summary>
    private readonly MarvelCharacterID opponent;
    public MaestroHeavyDefinition(MarvelCharacterID id) => opponent = id;
    public override string Name => opponent switch
    {
        MarvelCharacterID.BannerHulk => "MAESTRO_HULK_HEAVY_EXCHANGE",
        MarvelCharacterID.TonyStark => "MAESTRO_HULKBUSTER_HEAVY_EXCHANGE",
        _ => "MAESTRO_THOR_HEAVY_EXCHANGE"
    };
    public override MarvelCharacterID First => MarvelCharacterID.Maestro;
    public override MarvelCharacterID Second => opponent;
    public override bool Allied => false;
    /// <summary>
    /// Matches the 21 seconds Begin adds to ExchangeReady.
    /// </summary>
    public override float Cooldown => 21;

    public override bool Eligible(MarvelCharacter first, MarvelCharacter second)
    {
        MaestroController master = first.GetComponent<MaestroController>();
        // Reach scales with Maestro's size, so at Scale 2 the two may be at most 3.1 units apart.
        if (master == null || !master.Available ||
            Vector3.Distance(first.Position, second.Position) > 1.55f * master.Self.Scale) return false;
        var capture = second.Unit.Unit.GetComponent<WebStatus>();
        // A missing WebStatus counts as free; a target that is held or shocked is refused.
        if (capture != null && (capture.Held || capture.Shock)) return false;
        if (opponent == MarvelCharacterID.BannerHulk)
        {
            HulkController h = second.GetComponent<HulkController>();
            // Hulk qualifies only in Hulk form, with a free clock and no Calm in progress.
            return h != null && h.Clock.Hulk && h.Clock.Free && h.Calm == null;
        }
        if (opponent == MarvelCharacterID.TonyStark)
        {
            IronManController b = second.GetComponent<IronManController>();
            // Tony qualifies only while his clock reports the Buster state.
            return b != null && b.Available && b.Clock.Buster;
        }
        ThorController t = second.GetComponent<ThorController>();
        return t != null && t.Available;
    }

    /// <summary>
    /// If Begin returns false or throws, the scene is cancelled and null is returned, so the caller
    /// never receives a half-started scene.
    /// </summary>
    public override MarvelInteractionScene Start(GameObject host, MarvelCharacter first, MarvelCharacter second)
    {
        MaestroHeavyScene scene = host.AddComponent<MaestroHeavyScene>();
        try { if (scene.Begin(first, second)) return scene; }
        catch (Exception ex) { Launcher.WarnOnce("maestro_exchange", "Maestro exchange canceled: " + ex.GetBaseException().Message); }
        scene.Cancel(); return null;
    }
}

public sealed class MaestroHeavyScene : MarvelInteractionScene
{
    /// <summary>
    /// end is the 1.6 s deadline, hp is Maestro's health at Begin for the damage check, done makes
    /// Cancel run once, and contact limits the impact effect to one.
    /// </summary>
    MaestroController boss; MarvelCharacter first, second; float end, hp; bool done, contact;
    internal bool Begin(MarvelCharacter a, MarvelCharacter b)
    {
        first = a; second = b; boss = a.GetComponent<MaestroController>();
        // Nothing is touched on Maestro until BeginExchange accepts the target.
        if (boss == null || !boss.BeginExchange(b.Unit)) return false;
        boss.Interaction = this; boss.ExchangeReady = Time.time + 21; end = Time.time + 1.6f;
        hp = boss.Self.Health;
        HulkController hulk = b.GetComponent<HulkController>();
        // When the opponent can start the counter-move, it is aimed and turned at Maestro so both
        // swing together; Begin still returns true when the opponent cannot.
        if (hulk != null && hulk.Clock.Free && hulk.Clock.Begin(HulkMove.DoubleFist, Time.time))
        { hulk.Target = boss.Self; hulk.OverrideFacing(boss.Self.Position - hulk.Self.Position); hulk.Attacks.Begin(HulkMove.DoubleFist, boss.Self); }
        IronManController suit = b.GetComponent<IronManController>();
        if (suit != null && suit.Clock.Buster && suit.Clock.Begin(NanoAttack.BusterPunch, Time.time))
        { suit.Target = boss.Self; suit.Weapons.Begin(NanoAttack.BusterPunch, boss.Self); }
        return true;
    }
    internal void PhysicalContact(UnitRef v)
    {
        // Only the first touch from the exchange opponent counts, and later calls do nothing.
        if (done || contact || second == null || v != second.Unit) return;
        contact = true;
        MaestroEffects.Impact((boss.Self.Position + v.Position) * 0.5f, 2.8f, false);
    }
    void FixedUpdate()
    {
        if (done) return;
        // Cancels on battle end, death or deactivation, timeout, separation beyond twice Maestro's
        // scale, or Maestro losing more than 1800 health since Begin (from 5000, it cancels below
        // 3200).
        if (!World.InBattle || boss == null || !boss.Live || second == null || second.Unit == null || !second.Unit.Alive ||
            !second.Unit.Active || Time.time >= end || Vector3.Distance(boss.Self.Position, second.Position) >
            boss.Self.Scale * 2 || boss.Self.Health < hp - 1800f) { Cancel(); return; }
        WebStatus bc = boss.Self.Unit.GetComponent<WebStatus>();
        WebStatus sc = second.Unit.Unit.GetComponent<WebStatus>();
        if ((bc != null && (bc.Held || bc.Shock)) || (sc != null && (sc.Held || sc.Shock))) { Cancel(); return; }
        // Maestro is held upright with zero gait while Attacks.Step advances; when Step reports
        // false the exchange ends.
        boss.Motor.Stabilize(boss.Facing, boss.Attacks.Crouch, 12f, 1f, true);
        boss.Motor.Gait(boss.Facing, 0, false, boss.Attacks.Crouch);
        if (!boss.Attacks.Step()) { Cancel(); return; }
        boss.Motor.Limit(25f);
    }
    public override void Cancel()
    {
        // Destroy below triggers OnDisable and OnDestroy, which call Cancel again; the done flag
        // turns those calls into no-ops.
        if (done) return; done = true;
        if (boss != null)
        {
            // Cleared only if it still points here, so a newer interaction on Maestro is left
            // alone.
            if (boss.Interaction == this) boss.Interaction = null;
            boss.FinishAction();
        }
        // Min can only shorten BusyUntil to now, never extend it.
        if (first != null) first.BusyUntil = Mathf.Min(first.BusyUntil, Time.time);
        if (second != null) second.BusyUntil = Mathf.Min(second.BusyUntil, Time.time);
        Destroy(this);
    }
    void OnDisable() => Cancel(); void OnDestroy() => Cancel();
}

internal static class MaestroNativeAnimation
{
    /// <summary>
    /// Starts empty, so AllowNativeAnimation allows every instance until Install collects fields.
    /// </summary>
    static System.Reflection.FieldInfo[] nativeJoints = new System.Reflection.FieldInfo[0];
    internal static void Install(HarmonyLib.Harmony harmony)
    {
        Type jointType = R.Type("AnimationJoint");
        System.Reflection.MethodInfo native = R.Method(jointType, "BatchedFixedUpdate", 0);
        if (native == null)
        {
            Launcher.WarnOnce("maestro_animation_guard", "Native AnimationJoint batch hook unavailable; retained joints still prevent destroyed-joint references.");
            return;
        }
        var fields = new System.Collections.Generic.List<System.Reflection.FieldInfo>();
        // DeclaredOnly at each level of the base-type walk lists every Joint-typed instance field
        // once.
        for (Type t = jointType; t != null; t = t.BaseType)
            fields.AddRange(t.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly)
                .Where(f => typeof(UnityEngine.Joint).IsAssignableFrom(f.FieldType)));
        nativeJoints = fields.ToArray();
        try
        {
            // A Harmony prefix that returns false skips the original method, so a false result
            // blocks that instance's batched update.
            harmony.Patch(native, prefix: new HarmonyMethod(typeof(MaestroNativeAnimation), "AllowNativeAnimation"));
            Launcher.LogInfo("Maestro dog AnimationJoint batch guard installed; type=" + jointType.FullName +
                ", native joint fields=" + nativeJoints.Length + "; ordinary humanoid animation unchanged.");
        }
        catch (Exception ex)
        {
            Launcher.WarnOnce("maestro_animation_patch", "AnimationJoint compatibility hook unavailable: " +
                ex.GetBaseException().Message + ". Native joints are retained; other heroes still initialize.");
        }
    }
    static bool Allows(UnityEngine.Component component)
    {
        if (component == null) return false;
        MaestroOwnedUnit o = component.GetComponentInParent<MaestroOwnedUnit>();
        // Refuses only components under a MaestroOwnedUnit whose kind is GiantWarDog or WarDog;
        // everything else runs.
        return o == null || (o.Kind != MaestroTroop.GiantWarDog && o.Kind != MaestroTroop.WarDog);
    }
    /// <summary>
    /// Component instances are judged by their own hierarchy; otherwise each non-null joint field
    /// is checked, and any war-dog joint blocks. With fields present but all null, anyNative stays
    /// false and the update is skipped; with no fields found it always runs.
    /// </summary>
    static bool AllowNativeAnimation(object __instance)
    {
        if (__instance == null) return false;
        if (__instance is UnityEngine.Component c) return Allows(c);
        bool anyNative = false;
        foreach (var f in nativeJoints)
        {
            var j = f.GetValue(__instance) as UnityEngine.Joint;
            if (j == null) continue;
            anyNative = true;
            if (!Allows(j)) return false;
        }
        return nativeJoints.Length == 0 || anyNative;
    }
}

internal sealed class MaestroControlLease
{
    readonly UnitRef unit;
    SpiderAbilityControl control;
    WebStatus status;
    bool released;
    /// <summary>
    /// Saved enabled states, written back on Release.
    /// </summary>
    readonly Dictionary<Behaviour, bool> controls = new Dictionary<Behaviour, bool>();
    /// <summary>
    /// Saved drives per joint in X, YZ, slerp order.
    /// </summary>
    readonly Dictionary<ConfigurableJoint, JointDrive[]> drives = new Dictionary<ConfigurableJoint, JointDrive[]>();

    internal MaestroControlLease(UnitRef u, float seconds)
    {
        unit = u; control = SpiderAbilityControl.For(u); control.Acquire(false);
        // PhysicsOverrides works as a counter, decremented once in Release.
        status = WebStatus.For(u); status.PhysicsOverrides++; status.SuspendBalance(seconds);
        // Inactive children are included, and matching is by exact type name, so subclasses with
        // other names stay enabled.
        foreach (Behaviour cmp in u.Unit.GetComponentsInChildren<Behaviour>(true))
        {
            if (cmp == null) continue;
            string name = cmp.GetType().Name;
            if (name == "AnimationHandler" || name == "AnimationHandlerBase" || name == "Movement" ||
                name == "WeaponHandler" || name == "UnitAI")
            { controls[cmp] = cmp.enabled; cmp.enabled = false; }
        }
        foreach (ConfigurableJoint j in u.Unit.GetComponentsInChildren<ConfigurableJoint>(true))
        {
            drives[j] = new[] { j.angularXDrive, j.angularYZDrive, j.slerpDrive };
            // Zeroing all three drives leaves the joints limp while the lease holds.
            JointDrive z = default; j.angularXDrive = j.angularYZDrive = j.slerpDrive = z;
        }
    }
    internal void Release()
    {
        if (released) return; released = true;
        if (control != null) control.Release(false);
        // The counter is clamped so it cannot go below zero.
        if (status != null) { status.PhysicsOverrides = Math.Max(0, status.PhysicsOverrides - 1); status.ResumeBalance(); }
        bool restore = false;
        if (unit != null && unit.Unit != null)
        {
            HulkController h = unit.Unit.GetComponent<HulkController>();
            IronSpiderController s = unit.Unit.GetComponent<IronSpiderController>();
            // When restore is true the saved states are not written back; this is so for units
            // with a used Hulk clock, Iron Spider BlockNative, or a Maestro, war dog or support AI
            // component.
            restore = (h != null && h.Clock.Used) || (s != null && s.BlockNative) ||
                unit.Unit.GetComponent<MaestroController>() != null ||
                unit.Unit.GetComponent<MaestroWarDog>() != null ||
                unit.Unit.GetComponent<MaestroSupportAI>() != null;
        }
        if (unit != null && unit.Alive && !restore)
        {
            foreach (var pair in controls) if (pair.Key != null) pair.Key.enabled = pair.Value;
            foreach (var pair in drives)
                if (pair.Key != null) { pair.Key.angularXDrive = pair.Value[0]; pair.Key.angularYZDrive = pair.Value[1]; pair.Key.slerpDrive = pair.Value[2]; }
        }
        // Saved states are dropped either way, so a second Release has nothing left to apply.
        controls.Clear(); drives.Clear();
    }
}

internal sealed class MaestroPhysicsGrip
{
    internal readonly UnitRef Victim;
    internal readonly Rigidbody Body;
    readonly UnitRef source;
    readonly Rigidbody limb;
    readonly float end;
    ConfigurableJoint joint;
    MaestroControlLease control;
    HulkCollisionLease collisions;
    bool released;
    internal MaestroPhysicsGrip(UnitRef self, UnitRef victim, Rigidbody hand, Vector3 point, float seconds)
    {
        source = self; Victim = victim; limb = hand;
        // Prefers the torso's body and falls back to Main.
        Body = HulkMotor.Body(victim.Torso) ?? victim.Main;
        // Grip time is clamped to 0.2–2.7 s, while the control lease below receives the unclamped
        // seconds.
        end = Time.time + Mathf.Clamp(seconds, 0.2f, 2.7f);
        // Thrown before any lease exists, so there is nothing to undo.
        if (Body == null || Body.isKinematic || hand == null) throw new InvalidOperationException("Physical grip needs two dynamic bodies");
        // Any failure after partial setup releases whatever was created and rethrows.
        try
        {
            collisions = new HulkCollisionLease(self, victim);
            control = new MaestroControlLease(victim, seconds);
            joint = Body.gameObject.AddComponent<ConfigurableJoint>();
            joint.autoConfigureConnectedAnchor = false; joint.connectedBody = hand;
            // Both anchors start at the same world point, so the spring begins with no offset.
            joint.anchor = Body.transform.InverseTransformPoint(point);
            joint.connectedAnchor = hand.transform.InverseTransformPoint(point);
            joint.xMotion = joint.yMotion = joint.zMotion = ConfigurableJointMotion.Free;
            joint.angularXMotion = joint.angularYMotion = joint.angularZMotion = ConfigurableJointMotion.Free;
            // Mass is clamped to 1–160; at 80 this gives spring 13600, damper 2000, max force
            // 30400 and break force 72000.
            float mass = Mathf.Clamp(HulkCombat.Mass(victim), 1f, 160f);
            JointDrive d = new JointDrive { positionSpring = mass * 170, positionDamper = mass * 25, maximumForce = mass * 380 };
            joint.xDrive = joint.yDrive = joint.zDrive = d; joint.breakForce = mass * 900; joint.enableCollision = false;
        }
        catch { Release(); throw; }
    }
    internal bool Valid(UnitRef self, float stretch)
    {
        // stretch is the largest allowed distance between the holder and the victim.
        return !released && Time.time < end && self == source && self.Alive && Victim.Alive &&
            Body != null && !Body.isKinematic && limb != null && joint != null &&
            Vector3.Distance(self.Position, Victim.Position) < stretch;
    }
    internal void Follow(Vector3 palm)
    {
        // Moving the connected anchor to the palm's local position makes the spring pull the
        // victim toward the palm as the hand moves.
        if (joint != null && limb != null) joint.connectedAnchor = limb.transform.InverseTransformPoint(palm);
        HulkCombat.Cap(Victim, 26f);
    }
    internal void Release()
    {
        if (released) return; released = true;
        // Drives are zeroed and the body disconnected first because Destroy is deferred to frame
        // end; this stops the pull at once.
        if (joint != null) { joint.xDrive = joint.yDrive = joint.zDrive = default; joint.connectedBody = null; UnityEngine.Object.Destroy(joint); }
        joint = null;
        // Leases are released in reverse order of acquisition.
        if (control != null) control.Release(); control = null;
        if (collisions != null) collisions.Release(); collisions = null;
    }
}
