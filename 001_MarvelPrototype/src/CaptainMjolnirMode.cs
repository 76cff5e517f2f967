/*
 * Runs a timed mode in which Captain fights with Thor's hammer while holding its lease: Begin
 * takes over the Captain's state and physics, Tick ends the mode when a condition fails, picks the
 * nearest enemy and chooses an action, and Step poses the rig for that action. Tick and Step share
 * `action`, `actionAt`, `actionEnd` and `opened`, and BeginAction resets all of them at once. Each
 * hammer effect fires once per action, at a set time after it starts. End undoes everything Begin
 * set and removes the component; it runs once, however many paths reach it.
 */
using System;
using System.Linq;
using UnityEngine;

namespace MarvelPrototype {
public sealed class CaptainMjolnirMode : MonoBehaviour {
    /// <summary>
    /// Filled in by Begin. The other members read these fields without null checks, so they must
    /// not run before Begin succeeds.
    /// </summary>
    internal CaptainController Captain;
    internal ThorController Thor;
    internal ThorWeaponBody Hammer;
    internal IronManMotor Motor;
    /// <summary>
    /// While set, Tick keeps retargeting but starts no action, and Step only holds the rig still.
    /// </summary>
    internal bool ComboReserved;
    private WebStatus status;
    private bool begun;
    private bool ended;
    private bool overridden;
    private bool opened;
    private float next;
    private float actionAt;
    private float actionEnd;
    private float lightningReady;
    private float throwReady;
    private float bashReady;
    private float think;
    private int action;
    internal bool Active { get { return begun && !ended; } }
    /// <summary>
    /// An action blocks the next choice until 0.14s after it ends: a 0.85s swing begun at t=10
    /// gives actionEnd 10.85 and next 10.99.
    /// </summary>
    internal bool Free { get { return Active && !ComboReserved && Time.time >= actionEnd && Time.time >= next; } }
    /// <summary>
    /// Falls back to the unit's forward when the Captain's facing is near zero, so LookRotation and
    /// the pose offsets always get a usable direction.
    /// </summary>
    internal Vector3 Facing { get { return Captain.Facing.sqrMagnitude > 0.01f ? Captain.Facing : Captain.Self.Forward; } }
    /// <summary>
    /// Returns false without changes unless the Captain is alive, already owns the hammer's lease
    /// and is not in this mode. Fields are assigned before `Enter` is tried, so End can still clean
    /// up afterwards.
    /// </summary>
    internal bool Begin(CaptainController captain, ThorController thor, ThorWeaponBody hammer) {
        if (!captain || !thor || !hammer || !captain.Self.Alive || hammer.Clock.Owner != captain.Self.Id || captain.MjolnirMode) return false;
        Captain = captain;
        Thor = thor;
        Hammer = hammer;
        captain.Finish();
        if (!captain.Enter(CaptainState.CaptainMjolnirMode, 13.1f)) return false;
        captain.MjolnirMode = this;
        captain.Interacting = true;
        Motor = new IronManMotor(captain.Self, false);
        status = WebStatus.For(captain.Self);
        // Counted, not flagged, so other overrides stay in force. End takes one away only when
        // `overridden` says this instance added it.
        status.PhysicsOverrides++;
        overridden = true;
        Motor.Begin();
        begun = true;
        // The first lightning is held back for 1s, and any first action for 0.12s.
        lightningReady = Time.time + 1f;
        next = Time.time + 0.12f;
        Launcher.LogInfo("Captain caught Thor's unique Mjolnir; finite lease=" + 13f + "s, unit=" + captain.Self.Id);
        return true;
    }
    internal void Tick() {
        if (!Active) return;
        // Any lost precondition ends the mode and recalls the hammer: lease ownership or expiry,
        // Thor more than 32 units away, a Captain status effect, or remote control.
        if (!World.InBattle || !Captain || !Captain.Self.Alive || !Thor || !Thor.Self.Alive || !Hammer || Hammer.Clock.Owner != Captain.Self.Id || Time.time >= Hammer.Clock.LeaseEnd || Vector3.Distance(Captain.Self.Position, Thor.Self.Position) > 32f || status.Held || status.Shock || status.Blind || R.Get(Captain.Self.API, "IsRemotelyControlled", false)) { End(true); return; }
        // Retargets every 0.08s, or at once when the target dies. It picks the enemy with the
        // smallest squared distance.
        if (Time.time >= think || Captain.Target == null || !Captain.Target.Alive) {
            think = Time.time + 0.08f;
            Captain.Target = World.Enemies(Captain.Self, Captain.Self.Position, 10000f).OrderBy(delegate(UnitRef u) { return (u.Position - Captain.Self.Position).sqrMagnitude; }).FirstOrDefault();
        }
        if (ComboReserved) return;
        // Once an action's window has passed, any strike still open is closed and the action is
        // cleared. Step then stops posing for it.
        if (Time.time >= actionEnd) { if (ThorRules.CloseHeldStrike(Hammer.Held, Hammer.Clock.Owner, Captain.Self.Id)) Hammer.CloseStrike(); action = 0; }
        if (!Free || Captain.Target == null) return;
        // Distance is measured in body sizes, so every threshold below scales with the rig.
        float distance = Vector3.Distance(Captain.Self.Position, Captain.Target.Position) / Motor.Size;
        // Checked in priority order, and each branch returns: hammer swing up close, shield bash,
        // hammer throw at 4–30 sizes, then lightning when the path is clear.
        if (distance < 3f && Hammer.Held) { BeginAction(1, 0.85f); return; }
        if (distance < 3f && Captain.Shield && Captain.Shield.OnArm && Time.time >= bashReady) { BeginAction(4, 0.45f); Captain.Shield.GuardDirection = Facing; Captain.Shield.Melee(false, 0.37f); bashReady = Time.time + 1.1f; return; }
        if (distance > 4f && distance < 30f && Hammer.Held && Time.time >= throwReady) { BeginAction(2, 0.65f); throwReady = Time.time + 3.2f; return; }
        if (distance < 24f && Time.time >= lightningReady && World.ClearPath(Captain.Self, Captain.Self.Torso.position, Captain.Target.Position, Captain.Target, true)) { BeginAction(3, 0.9f); lightningReady = Time.time + 5.8f; return; }
        // The shield throw does not call BeginAction, so the Captain stays Free and can start a
        // hammer action on the next Tick.
        if (distance > 4f && Captain.Shield && Captain.Shield.OnArm && Time.time >= bashReady) { Captain.Shield.Throw(Captain.Target); bashReady = Time.time + 4.2f; }
    }
    private void BeginAction(int kind, float seconds) { action = kind; actionAt = Time.time; actionEnd = Time.time + seconds; opened = false; next = actionEnd + 0.14f; }
    internal void Step() {
        if (!Active) return;
        try {
            Motor.EnsureAuthority();
            Motor.Stabilize(Facing, 1f, 0f, true, 1f);
            Motor.HandsDown(Facing);
            // A reserved combo freezes movement at zero gait but still applies the stabilizing and
            // limiting steps.
            if (ComboReserved) { Motor.Gait(Facing, 0f, 1f, false); Motor.Limit(); return; }
            Quaternion rotation = Quaternion.LookRotation(Facing, Vector3.up);
            if (Hammer.Held) Hammer.PoseRotation = rotation;
            float elapsed = Time.time - actionAt;
            Vector3 chest = Motor.Torso.position;
            if (Captain.Target != null && Captain.Target.Alive) {
                float distance = UnitRef.Flat(Captain.Target.Position - Captain.Self.Position).magnitude;
                // Uses world units against size-scaled bands. With Size 1, a distance of 4 runs at
                // 5.7, 2 walks at 3.8, and 1.5 stands still.
                float speed = distance > 3f * Motor.Size ? 5.7f : distance > 1.6f * Motor.Size ? 3.8f : 0f;
                if (speed > 0f) Motor.Drive(Facing, speed, Captain.Target);
                Motor.Gait(Facing, speed, 1f, false);
                if (action == 1 && Time.time < actionEnd && Hammer.Held) {
                    // The swing maps elapsed 0.24–0.67s onto pitch -75°→105°. At elapsed 0.455,
                    // progress is 0.5 and the pitch is 15°. Before 0.24s, the right hand is drawn
                    // back and up as a wind-up.
                    float progress = Mathf.Clamp01((elapsed - 0.24f) / 0.43f);
                    Hammer.PoseRotation = rotation * Quaternion.Euler(Mathf.Lerp(-75f, 105f, progress), 0f, 0f);
                    Vector3 target = Captain.Target.Torso ? Captain.Target.Torso.position : Captain.Target.Position;
                    Motor.Pose(Motor.Right, elapsed < 0.24f ? chest - Facing * 0.2f * Motor.Size + Vector3.up * 0.32f * Motor.Size : Vector3.MoveTowards(chest, target, 1f * Motor.Size), 245f);
                    // `opened` makes the strike fire once, when the wind-up ends.
                    if (!opened && elapsed >= 0.24f) { opened = true; Hammer.Strike(360f, 10f, 0.65f, 0.43f); }
                    if (Captain.Shield && Captain.Shield.OnArm) Motor.Pose(Motor.Left, chest + Facing * 0.42f * Motor.Size - Vector3.Cross(Vector3.up, Facing) * 0.25f * Motor.Size, 150f);
                } else if (action == 2 && Time.time < actionEnd) {
                    Motor.Pose(Motor.Right, chest + Vector3.up * 0.48f * Motor.Size, 220f);
                    if (!opened && elapsed > 0.22f) { opened = true; Hammer.Throw(Captain.Target, 520f, 64f, 11f); }
                } else if (action == 3 && Time.time < actionEnd) {
                    Motor.Pose(Motor.Right, chest + Vector3.up * 0.72f * Motor.Size, 220f);
                    // Lightning comes from the hammer head while it is held, otherwise from the
                    // right hand.
                    if (!opened && elapsed > 0.4f) { opened = true; ThorLightningSystem.Strike(Captain.Self, Captain.Target, Hammer.Held ? Hammer.HeadPosition : Motor.Right.position, 240f, 1f); }
                } else if (action == 4 && Time.time < actionEnd) {
                    // Only the arm pose; the bash itself was started by Tick through Shield.Melee.
                    Motor.Pose(Motor.Left, chest + Facing * 0.85f * Motor.Size, 250f);
                }
            } else Motor.Gait(Facing, 0f, 1f, false);
            // Reaches the right hand toward a returning hammer once it is within 1.7 sizes.
            if (Hammer.Clock.State == ThorWeaponState.RETURNING && Vector3.Distance(Hammer.Body.position, Captain.Self.Position) < 1.7f * Motor.Size) Motor.Pose(Motor.Right, Hammer.Body.position, 190f);
            Motor.Limit();
        } catch (Exception exception) { Launcher.WarnOnce("cap_mjolnir_" + GetInstanceID(), "Captain Mjolnir lease canceled: " + exception); End(true); }
    }
    internal void End(bool recall) {
        // Destroy(this) below triggers OnDestroy, which calls End again; this guard makes that
        // second call a no-op.
        if (ended) return;
        ended = true; ComboReserved = false;
        if (Hammer) {
            if (Hammer.Combo) Hammer.Combo.Cancel();
            Hammer.CloseStrike();
            // Clears the borrower link only when it still points here. The hammer is recalled only
            // if asked and Thor is alive to receive it.
            if (Hammer.Borrower == this) Hammer.Borrower = null;
            if (recall && Thor && Thor.Self.Alive) Hammer.Recall(true);
        }
        // The Captain's state is restored only when its mode still points to this instance.
        if (Captain && Captain.MjolnirMode == this) { Captain.MjolnirMode = null; Captain.Interacting = false; Captain.Finish(); }
        if (overridden && status) status.PhysicsOverrides = Math.Max(0, status.PhysicsOverrides - 1);
        overridden = false;
        ThorRigRecovery.Release(Captain, Motor, status, 0f);
        Motor = null;
        Destroy(this);
    }
    /// <summary>
    /// Disabling or destroying the component counts as a cancel with recall.
    /// </summary>
    private void OnDisable() { End(true); }
    private void OnDestroy() { End(true); }
}
}
