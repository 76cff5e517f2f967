/*
 * Runs Thor's lightning interactions in battle: a timed scene where Thor charges a nanotech Iron
 * Man who then fires overcharged beams, short-lived forked arc visuals, area and chain lightning
 * damage, a component that holds a captain's rig until hold or shock wears off, and pure timing
 * and validity rules. In the overcharge scene, Thor's step fills a shared ThorOverchargeClock
 * between 0.52 and 1.1 seconds, and Iron Man's step fires beams from that clock between 1.25 and
 * 2.18 seconds. Lightning damage goes through Shock, which keeps per-unit-id immunity times in a
 * static dictionary. Cancel and Complete set a flag first, so the repeat calls from OnDisable and
 * OnDestroy after Destroy return at once.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;

namespace MarvelPrototype
{
    public sealed class ThorIronManOvercharge : ThorInteractionScene
    {
        /// <summary>
        /// Shared by ThorStep, which fills it, and IronStep, which reads and spends it; Cancel ends
        /// it permanently.
        /// </summary>
        private readonly ThorOverchargeClock charge = new ThorOverchargeClock();
        private IronManController iron;
        private UnitRef target;
        /// <summary>
        /// Set on the first beam so the beam sound plays once per scene.
        /// </summary>
        private bool discharged;
        /// <summary>
        /// Earliest time of the next beam pulse.
        /// </summary>
        private float pulse;
        /// <summary>
        /// Earliest time of the next pair of charging arcs.
        /// </summary>
        private float arc;
        private Vector3 facing;
        /// <summary>
        /// Returns false without changing Iron Man or Thor when there is no target, Iron Man is
        /// unavailable or already charged, or Thor's reservation fails; Reserve is tested last so
        /// Thor is claimed only after the other checks pass. The scene lasts 2.55 seconds.
        /// </summary>
        internal bool Begin(ThorController thor, IronManController stark)
        {
            Thor = thor; iron = stark;
            target = ThorIronManOverchargeDefinition.FindTarget(stark);
            at = Time.time; end = at + 2.55f;
            if (target == null || !iron.Available || iron.ThorCharge || !thor.Reserve(this)) return false;
            // Iron Man's current action is finished before he is marked as charged and locked in
            // the overcharged state.
            iron.FinishAction(); iron.ThorCharge = this; iron.Clock.State = StarkState.THOR_OVERCHARGED; iron.Target = target;
            facing = UnitRef.Flat(target.Position - iron.Self.Position).normalized;
            return true;
        }
        /// <summary>
        /// Each step rechecks both heroes, the nanotech form, ownership of ThorCharge, a live
        /// target and Stormbreaker in Thor's hand; InteractionValid also fails once the heroes are
        /// 14 or more apart or Time.time reaches end, so the scene cancels itself at 2.55 seconds.
        /// </summary>
        private bool Valid() { return ValidThor() && iron && !iron.Stopped && ThorInteractionDefinition.Clear(iron.Self) && iron.Clock.Form == StarkForm.Nanotech && iron.ThorCharge == (MonoBehaviour)this && target != null && target.Alive && Thor.Stormbreaker && Thor.Stormbreaker.HeldByThor && ThorRules.InteractionValid(World.InBattle, Thor.Self.Alive, iron.Self.Alive, false, Vector3.Distance(Thor.Self.Position, iron.Self.Position), Time.time, end); }
        /// <summary>
        /// Copies Iron Man's facing back each frame so both step methods aim along his current
        /// heading.
        /// </summary>
        private void Update() { if (!Valid()) { Cancel(); return; } iron.ThorFace(target); facing = iron.Facing; }
        internal override void ThorStep()
        {
            if (!Valid()) { Cancel(); return; }
            base.ThorStep(); float elapsed = Time.time - at;
            Thor.Stormbreaker.Charge = 0.8f;
            Vector3 torso = Thor.Motor.Torso.position;
            Thor.Motor.Pose(Thor.Motor.Right, torso + Vector3.up * 0.8f * Thor.Self.Scale, 250f);
            Thor.Stormbreaker.PoseRotation = Quaternion.LookRotation(Thor.Facing, Vector3.up);
            // Same window that ThorOverchargeClock.Receive accepts, so charging outside it would
            // add nothing.
            if (elapsed > 0.52f && elapsed < 1.1f)
            {
                // Aims the bolt at a point just behind and above Iron Man's torso, opposite his
                // facing, scaled by his size.
                Vector3 point = iron.Self.Torso.position - facing * 0.19f * iron.Motor.Size + Vector3.up * 0.13f * iron.Motor.Size;
                // A blocked line from the hammer head cancels the whole scene, not just this step.
                if (!World.ClearPath(Thor.Self, Thor.Stormbreaker.HeadPosition, point, iron.Self, true)) { Cancel(); return; }
                if (Time.time >= arc) { arc = Time.time + 0.08f; ThorEffects.Arc(Thor.Stormbreaker.HeadPosition, point, 0.095f, 0.12f); ThorEffects.Arc(point, iron.Visual.Chest, 0.035f, 0.12f); }
                // Each call adds min(fixedDeltaTime, 0.05)/0.52 energy; with a 0.02 step that is
                // about 0.038, so about 23 calls reach the 0.88 threshold inside the 0.58-second
                // window.
                charge.Receive(elapsed, Time.fixedDeltaTime, true);
                iron.Visual.SetThorCharge(charge.Energy);
            }
        }
        internal void IronStep()
        {
            if (!Valid()) { Cancel(); return; }
            float elapsed = Time.time - at;
            // Runs every step so Iron Man hovers steady with hands down and no gait for the whole
            // scene, before and after firing.
            iron.Motor.EnsureAuthority(); iron.Motor.Stabilize(facing, 0.92f, 0, true, 1); iron.Motor.HandsDown(facing); iron.Motor.Gait(facing, 0, 1, false);
            // If the charge never reached the threshold, Iron Man only holds position and never
            // fires.
            if (elapsed > 1.08f && charge.Received)
            {
                // Glow stays full until 2.18 seconds, then falls linearly to zero at 2.5; at 2.34
                // it is (2.5 - 2.34) / 0.32 = 0.5.
                iron.Visual.SetThorCharge(elapsed < 2.18f ? 1 : Mathf.Clamp01((2.5f - elapsed) / 0.32f));
                // Spreads both hands sideways by 0.55 times the suit size, left and right of the
                // facing direction.
                iron.Motor.Pose(iron.Motor.Left, iron.Motor.Torso.position - Vector3.Cross(Vector3.up, facing) * 0.55f * iron.Motor.Size, 150);
                iron.Motor.Pose(iron.Motor.Right, iron.Motor.Torso.position + Vector3.Cross(Vector3.up, facing) * 0.55f * iron.Motor.Size, 150);
                Vector3 aim = (IronManWeapons.Aim(target) - iron.Visual.Chest).normalized; iron.Visual.Aim = aim;
                // Pulses are spaced at least 0.13 seconds apart and only inside the clock's 1.25
                // to 2.18 second firing window.
                if (charge.CanFire(elapsed) && Time.time >= pulse)
                {
                    charge.Fire();
                    pulse = Time.time + 0.13f;
                    if (!discharged) { discharged = true; StarkEffects.Audio(StarkSound.Beam, iron.Visual.Chest, 0.75f); }
                    IronManBeam.FireOvercharged(iron, iron.Visual.Chest, aim, 48f, 460f);
                    ThorEffects.Arc(iron.Visual.Hand(false), iron.Visual.Chest, 0.027f, 0.1f);
                }
            }
            iron.Visual.Align(); iron.Motor.Limit();
        }
        public override void Cancel()
        {
            // Resets Stormbreaker's charge and releases Thor; Iron Man's state and glow are
            // cleared only if this scene still owns his ThorCharge.
            if (ended) return; ended = true; charge.Cancel();
            if (Thor) { if (Thor.Stormbreaker) Thor.Stormbreaker.Charge = 0; Thor.Release(this); }
            if (iron && iron.ThorCharge == (MonoBehaviour)this) { iron.ThorCharge = null; if (iron.Visual) iron.Visual.SetThorCharge(0); iron.FinishAction(); }
            Destroy(this);
        }
        private void OnDisable() { Cancel(); }
        private void OnDestroy() { Cancel(); }
    }
    internal static class ThorEffects
    {
        /// <summary>
        /// Skips drawing outside battle, with non-finite endpoints, or while 96 arcs are already
        /// alive.
        /// </summary>
        internal static void Arc(Vector3 from, Vector3 to, float width = 0.055f, float seconds = 0.18f) { if (World.InBattle && ThorArc.Active < 96 && HulkCombat.Finite(from) && HulkCombat.Finite(to)) new GameObject("Marvel_Thor_FiniteForkedLightning").AddComponent<ThorArc>().Begin(from, to, width, seconds); }
        internal static void Burst(Vector3 p, float radius, bool large = false)
        {
            if (!World.InBattle) return;
            // Evenly spaced ring of arcs from just above p: 6 arcs at 60-degree steps, or 10 at
            // 36-degree steps when large.
            for (int i = 0; i < (large ? 10 : 6); i++) { float a = i * Mathf.PI * 2 / (large ? 10 : 6); Vector3 t = p + new Vector3(Mathf.Cos(a), 0.1f, Mathf.Sin(a)) * radius; Arc(p + Vector3.up * 0.08f, t, large ? 0.075f : 0.045f, 0.24f); }
            // The impact radius is capped at 5 however large the burst radius is.
            HulkEffects.Impact(p, Mathf.Min(radius, 5), new Color(0.55f, 0.59f, 0.62f), large); StarkEffects.Impact(p, large ? 2 : 0.8f, true);
        }
        /// <summary>
        /// Draws head-to-torso and feet-to-weapon arcs, using the unit's position where a bone is
        /// missing.
        /// </summary>
        internal static void Charge(UnitRef u, Vector3 weapon) { if (u != null && u.Unit) { Arc(u.Head ? u.Head.position : u.Position, u.Torso ? u.Torso.position : u.Position, 0.027f, 0.11f); Arc(u.Position, weapon, 0.025f, 0.11f); } }
    }
    public sealed class ThorArc : MonoBehaviour
    {
        /// <summary>
        /// Count of live arcs, raised in Begin and lowered in OnDestroy, never below zero;
        /// ThorEffects.Arc checks it against its cap.
        /// </summary>
        internal static int Active;
        private float end, start, ttl, width;
        private bool counted;
        private readonly System.Collections.Generic.List<LineRenderer> lines = new System.Collections.Generic.List<LineRenderer>();
        internal void Begin(Vector3 from, Vector3 to, float w, float seconds)
        {
            ThorAssets.Ensure();
            // Counted before the short-arc early exit so the OnDestroy decrement always has a
            // matching increment.
            counted = true; Active++;
            // Lifetime is clamped to 0.06–0.4 seconds and width to 0.01–0.35.
            start = Time.time; ttl = Mathf.Clamp(seconds, 0.06f, 0.4f); end = start + ttl; width = Mathf.Clamp(w, 0.01f, 0.35f);
            Vector3 d = to - from; float len = d.magnitude;
            if (len < 0.02f) { Destroy(gameObject); return; }
            Vector3 side = Vector3.Cross(d.normalized, Vector3.up);
            // When the arc is nearly vertical its cross product with up is near zero, so world
            // right is used as the side axis.
            if (side.sqrMagnitude < 0.01f) side = Vector3.right;
            side.Normalize();
            Vector3 forward = Vector3.Cross(d.normalized, side);
            // Point count grows with length: a 4-unit arc gets (int)10 + 4 = 14 points, clamped to
            // 6–32.
            int n = Mathf.Clamp((int)(len * 2.5f) + 4, 6, 32);
            var pts = new Vector3[n];
            int seed = GetInstanceID();
            for (int i = 0; i < n; i++)
            {
                float f = i / (float)(n - 1);
                // Sine envelope is zero at both ends, so the jagged bolt starts and ends exactly
                // at from and to.
                float envelope = Mathf.Sin(f * Mathf.PI);
                // Side offset is capped at 0.28 or 9% of length; the instance-id seed gives each
                // arc a different shape.
                float jag = Mathf.Sin(i * 17.31f + seed) * Mathf.Min(0.28f, len * 0.09f) * envelope;
                pts[i] = Vector3.Lerp(from, to, f) + side * jag + forward * Mathf.Cos(i * 9.2f + seed) * Mathf.Min(0.2f, len * 0.06f) * envelope;
            }
            Add(pts, 1);
            for (int add = 0; add < 2; add++)
            {
                // Branches start at one third and two thirds of the bolt; with 14 points the
                // joints are indices 4 and 8.
                int joint = (add + 1) * (n - 1) / 3;
                var branch = new Vector3[4];
                // The two branches lean to opposite sides, reaching 13% of the length sideways and
                // 10% forward at their tips.
                for (int i = 0; i < 4; i++) branch[i] = pts[joint] + side * (add == 0 ? 1 : -1) * len * 0.13f * (i / 3f) + d.normalized * len * 0.1f * (i / 3f) + forward * Mathf.Sin(i * 5 + seed) * 0.05f;
                Add(branch, 0.4f);
            }
        }
        private void Add(Vector3[] p, float multiplier)
        {
            var child = new GameObject("LightningBranch"); child.transform.SetParent(transform, false);
            var l = child.AddComponent<LineRenderer>();
            l.sharedMaterial = ThorAssets.Arc; l.useWorldSpace = true; l.positionCount = p.Length; l.SetPositions(p);
            l.numCapVertices = 3; l.widthMultiplier = width * multiplier; lines.Add(l);
        }
        private void Update()
        {
            if (!World.InBattle || Time.time >= end) { Destroy(gameObject); return; }
            float a = Mathf.Clamp01((end - Time.time) / ttl);
            // Fades width linearly over the remaining lifetime; index 0 is the main bolt from
            // Begin, every later line is a branch at 0.4 width.
            for (int i = 0; i < lines.Count; i++) if (lines[i]) lines[i].widthMultiplier = width * (i == 0 ? 1 : 0.4f) * a;
        }
        private void OnDestroy() { if (counted) Active = Math.Max(0, Active - 1); counted = false; }
    }
    internal static class ThorLightningSystem
    {
        /// <summary>
        /// Maps a unit id to the time before which new shocks are ignored: the clamped shock length
        /// plus 2 seconds.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int, float> stunned = new System.Collections.Generic.Dictionary<int, float>();
        internal static void Clear() { stunned.Clear(); }
        internal static void Shock(UnitRef enemy, float seconds)
        {
            if (enemy == null || !enemy.Alive) return;
            // A 0.9-second shock at time 10 stores 12.9, so another shock at 11 is ignored.
            float old; if (stunned.TryGetValue(enemy.Id, out old) && Time.time < old) return;
            seconds = Mathf.Clamp(seconds, 0.1f, 1.6f); stunned[enemy.Id] = Time.time + seconds + 2;
            WebStatus s = WebStatus.For(enemy);
            if (s.CanShock) s.ShockUntil = Mathf.Max(s.ShockUntil, Time.time + seconds);
            s.SuspendBalance(seconds);
            // Beyond 2048 entries the whole map is wiped, which also drops immunities still
            // running.
            if (stunned.Count > 2048) stunned.Clear();
        }
        internal static void Strike(UnitRef source, UnitRef target, Vector3 weapon, float damage = 480f, float power = 1)
        {
            if (source == null || !source.Alive || target == null || !target.Alive || target.Team == source.Team) return;
            Vector3 point = target.Torso ? target.Torso.position : target.Position;
            // Does nothing at all when the weapon-to-target line is blocked.
            if (!World.ClearPath(source, weapon, point, target, true)) return;
            Vector3 sky = point + Vector3.up * 9;
            // The bolt is drawn from 9 units above the target when that path is clear, otherwise
            // from the weapon.
            ThorEffects.Arc(World.ClearPath(source, sky, point, target, true) ? sky : weapon, point, 0.09f, 0.25f);
            HulkCombat.Knock(target, source, (point - weapon).normalized, 9, damage * power, 0.9f); Shock(target, 0.9f); ThorEffects.Burst(point, 1.8f);
            // Up to four other enemies within 2.2 of the hit point take 23% damage, for example
            // 110.4 from a 480 strike.
            foreach (UnitRef o in World.Enemies(source, point, 2.2f).Where(u => u != target && World.ClearPath(source, point, u.Position, u, true)).Take(4))
            { o.Damage(damage * 0.23f * power, Vector3.up, source); o.AddVelocity(UnitRef.Flat(o.Position - point).normalized * 3 + Vector3.up * 0.6f, 5); Shock(o, 0.5f); }
        }
        internal static void Chain(UnitRef source, UnitRef target, Vector3 weapon, float power = 1)
        {
            // The first path is tested from the target's position; each hop then retests it to the
            // torso.
            if (target == null || !target.Alive || !World.ClearPath(source, weapon, target.Position, target, true)) return;
            var used = new System.Collections.Generic.HashSet<int>(); Vector3 from = weapon; UnitRef current = target;
            // At most five hops; used ids keep any unit from being hit twice, and each next target
            // is the nearest clear enemy within 6.5 of the last hit.
            for (int n = 0; n < 5 && current != null; n++)
            {
                Vector3 p = current.Torso ? current.Torso.position : current.Position;
                if (!World.ClearPath(source, from, p, current, true)) break;
                // Bolt width shrinks by 0.85 per hop; damage is 440 × power × 0.78^hop, giving
                // 440, 343.2 and about 267.7 for the first three hops.
                used.Add(current.Id); ThorEffects.Arc(from, p, 0.085f * Mathf.Pow(0.85f, n), 0.23f); current.Damage(ThorRules.ChainDamage(440f * power, n), (p - from).normalized, source);
                current.AddVelocity(UnitRef.Flat(p - from).normalized * 4 + Vector3.up * 0.65f, 5.5f); Shock(current, 0.8f); from = p;
                current = World.Enemies(source, p, 6.5f).Where(e => !used.Contains(e.Id) && World.ClearPath(source, p, e.Position, e, true)).OrderBy(e => (e.Position - p).sqrMagnitude).FirstOrDefault();
            }
        }
        internal static void Burst(UnitRef source, Vector3 p, float radius, float damage, float force, float power = 1)
        {
            ThorEffects.Burst(p, radius, true);
            // At most 16 enemies; falloff is 1 - 0.45 × distance / radius, so at half the radius
            // the factor is 0.775 and at the edge 0.55.
            foreach (UnitRef e in World.Enemies(source, p, radius).Where(u => World.ClearPath(source, p + Vector3.up * 0.14f, u.Position, u, true)).Take(16))
            { float f = 1 - Mathf.Clamp01(Vector3.Distance(e.Position, p) / radius) * 0.45f; HulkCombat.Knock(e, source, UnitRef.Flat(e.Position - p).normalized, force * f, damage * power * f, 1); Shock(e, 1); }
        }
        internal static void Clash(UnitRef a, UnitRef b, Vector3 p)
        {
            ThorEffects.Burst(p, 7, true);
            // Affects up to 24 living units of any team within 7 (49 squared), allies included.
            foreach (UnitRef u in World.Units.Where(u => u.Alive && (u.Position - p).sqrMagnitude < 49).Take(24))
            {
                // Units almost at the center are pushed along a's forward direction, and a itself
                // backwards.
                Vector3 away = UnitRef.Flat(u.Position - p); if (away.sqrMagnitude < .05f) away = u == a ? -a.Forward : a.Forward;
                // a and b are always pushed, with 11 speed instead of 9; others need a clear path
                // from the center, and only enemies of a take the 90 damage.
                if (u == a || u == b || World.ClearPath(a, p + Vector3.up * 0.1f, u.Position, u, true)) { u.AddVelocity(away.normalized * (u == a || u == b ? 11 : 9) + Vector3.up * 3, 13f); WebStatus.For(u).SuspendBalance(1.05f); if (u != a && u != b && u.Team != a.Team) u.Damage(90f, away.normalized, a); }
            }
        }
    }
    /// <summary>
    /// Runs after components with a lower execution order each frame.
    /// </summary>
    [DefaultExecutionOrder(150)]
    public sealed class ThorRigRecovery : MonoBehaviour
    {
        private CaptainController captain;
        private IronManMotor motor;
        private WebStatus status;
        private SpiderAbilityControl control;
        private float earliest, deadline;
        private bool stopped, acquired;
        /// <summary>
        /// Disposes the rig at once when the captain is dead, the battle is over or there is no
        /// status, or when the captain is neither held nor shocked and no delay is asked; otherwise
        /// the captain keeps the rig and his ability control is acquired until Complete.
        /// </summary>
        internal static void Release(CaptainController cap, IronManMotor rig, WebStatus s, float recoverSeconds = 0)
        {
            if (rig == null) return;
            if (!cap || !cap.Self.Alive || !World.InBattle || !s) { if (s) s.ReleaseBalanceForSuit(); rig.Dispose(cap && cap.Self.Alive, false); return; }
            if (!s.Held && !s.Shock && recoverSeconds <= 0) { s.ReleaseBalanceForSuit(); rig.Dispose(true, false); return; }
            var r = cap.gameObject.AddComponent<ThorRigRecovery>(); r.captain = cap; r.motor = rig; r.status = s;
            r.earliest = Time.time + Mathf.Max(0, recoverSeconds);
            // Hard limit of 14 seconds however long the hold or shock lasts.
            r.deadline = Time.time + 14f;
            r.control = SpiderAbilityControl.For(cap.Self); r.control.Acquire(true); r.acquired = true;
            cap.RigRecovery = r; cap.Interacting = true;
        }
        private void LateUpdate()
        {
            // Ends when the captain or status is gone, the battle ends, the deadline passes, or
            // after earliest once the captain is neither held nor shocked.
            if (stopped) return; if (!captain || captain.Self == null || !captain.Self.Alive || !status || !World.InBattle || Time.time >= deadline || (Time.time >= earliest && !status.Held && !status.Shock)) Complete();
        }
        internal void Complete()
        {
            if (stopped) return; stopped = true;
            bool inPrometheus = captain && captain.Self != null && captain.Self.Alive;
            if (status) status.ReleaseBalanceForSuit();
            // Dispose receives whether the captain is still alive.
            if (motor != null) motor.Dispose(inPrometheus, false); motor = null;
            if (acquired && control) control.Release(true); acquired = false;
            // The captain's fields are cleared only if this component is still his registered
            // recovery.
            if (captain && captain.RigRecovery == this) { captain.RigRecovery = null; captain.Interacting = false; captain.Finish(); }
            Destroy(this);
        }
        private void OnDisable() { Complete(); }
        private void OnDestroy() { Complete(); }
    }
    internal static class ThorRules
    {
        internal const string Version = "0.21.7";
        internal const float Health = 9200, Size = 1.22f, Mass = 4.2f, GodSeconds = 8, GodCooldown = 30, BorrowSeconds = 13, TransferTimeout = 1.7f;
        internal const int Cost = 8200;
        internal const float ThrowSpeed = 64, AxeSpeed = 78, MaxWeaponSpeed = 86, ReturnSpeed = 43, FlightSeconds = 1.65f, FlightHeight = 6.5f, FlightSpeed = 23;

        internal static bool Finite(float f) { return !float.IsNaN(f) && !float.IsInfinity(f); }
        internal static float Clamp(float x, float a, float b) { return Math.Max(a, Math.Min(b, x)); }
        /// <summary>
        /// Any one test suffices: health of at least 5000, weapon of at least 450, or a scale over
        /// 1.65 times one's own.
        /// </summary>
        internal static bool Strong(float health, float weapon, float scale, float ownScale) { return health >= 5000 || weapon >= 450 || scale > ownScale * 1.65f; }
        /// <summary>
        /// Actions not listed default to a 2-second cooldown and, below, a 1-second duration.
        /// </summary>
        internal static float Cooldown(ThorAction a) { switch (a) { case ThorAction.MjolnirStrike: return 1.05f; case ThorAction.StormbreakerStrike: return 1.65f; case ThorAction.Uppercut: return 3; case ThorAction.AxeSweep: return 4.4f; case ThorAction.DoubleCombo: return 4.8f; case ThorAction.Punch: return 0.85f; case ThorAction.Kick: return 1.8f; case ThorAction.MjolnirThrow: return 4.6f; case ThorAction.StormbreakerThrow: return 6.4f; case ThorAction.LightningStrike: return 5.8f; case ThorAction.ChainLightning: return 8.5f; case ThorAction.LightningAoE: return 8; case ThorAction.GodOfThunder: return GodCooldown; case ThorAction.FlyingHammerStrike: return 6.5f; case ThorAction.StormbreakerHeavy: return 19f; default: return 2; } }
        internal static float Duration(ThorAction a) { switch (a) { case ThorAction.MjolnirStrike: return 0.85f; case ThorAction.StormbreakerStrike: return 1.15f; case ThorAction.Uppercut: return 1; case ThorAction.AxeSweep: return 1.3f; case ThorAction.DoubleCombo: return 1.65f; case ThorAction.Punch: return 0.62f; case ThorAction.Kick: return 0.75f; case ThorAction.MjolnirThrow: return 0.65f; case ThorAction.StormbreakerThrow: return 0.8f; case ThorAction.LightningStrike: return 1; case ThorAction.ChainLightning: return 1.2f; case ThorAction.LightningAoE: return 1.6f; case ThorAction.GodOfThunder: return 0.8f; case ThorAction.FlyingHammerStrike: return 2.05f; case ThorAction.StormbreakerHeavy: return 1.55f; default: return 1; } }
        /// <summary>
        /// Solves |p + v·t| = speed·t, with p the target's relative position and v its velocity,
        /// for the smallest positive time; a target 10 away standing still with speed 5 gives A =
        /// -25, B = 0, C = 100 and roots 2 and -2, so 2. Returns 0 when there is no solution.
        /// </summary>
        internal static float Intercept(float x, float y, float z, float vx, float vy, float vz, float speed)
        {
            if (!Finite(x + y + z + vx + vy + vz + speed) || speed <= 0) return 0;
            double A = vx * vx + vy * vy + vz * vz - speed * speed, B = 2f * (x * vx + y * vy + z * vz), C = x * x + y * y + z * z;
            if (C < 1e-8) return 0;
            // When target and projectile speeds match the equation is linear, and only a target
            // closing in (B below zero) yields a time.
            if (Math.Abs(A) < 1e-7) return B < 0 ? (float)(-C / B) : 0;
            double disc = B * B - 4 * A * C; if (disc < 0) return 0;
            double r1 = (-B - Math.Sqrt(disc)) / (2 * A), r2 = (-B + Math.Sqrt(disc)) / (2 * A), best = double.MaxValue;
            if (r1 > 0) best = r1; if (r2 > 0) best = Math.Min(best, r2);
            return best == double.MaxValue ? 0 : (float)best;
        }
        internal static bool Contact(bool active, bool enemy, bool living, float speed, bool clear) { return active && enemy && living && Finite(speed) && speed >= 2 && clear; }
        internal static bool CloseHeldStrike(bool held, int owner, int actor) { return held && owner == actor && actor != 0; }
        internal static bool ContinueFlight(bool alive, bool target, bool held, bool stunned, float elapsed, float height) { return alive && target && !held && !stunned && Finite(elapsed + height) && elapsed < FlightSeconds && height < FlightHeight; }
        internal static bool InteractionValid(bool battle, bool a, bool b, bool impaired, float distance, float time, float end) { return battle && a && b && !impaired && Finite(distance + time + end) && distance < 14 && time < end; }
        /// <summary>
        /// Without a floor the distance limit drops from 120 to 65.
        /// </summary>
        internal static bool Lost(float distance, float below, float height, bool floor) { return !Finite(distance + below + height) || below > 25 || height > 100 || distance > 120 || (!floor && distance > 65); }
        internal static float ChainDamage(float initial, int hop) { return initial * (float)Math.Pow(0.78, Math.Max(0, hop)); }
    }
    internal sealed class ThorOverchargeClock
    {
        internal bool Received, Fired, Ended;
        internal float Last, Energy;
        internal bool Receive(float elapsed, float dt, bool clear)
        {
            // Rejects calls after Cancel, with a blocked path, or outside 0.52–1.1 seconds
            // elapsed.
            if (Ended || !clear || !ThorRules.Finite(elapsed + dt) || elapsed < 0.52f || elapsed > 1.1f) return false;
            // The clamp on dt caps each call's gain near 0.096; Received turns true at 0.88
            // energy.
            Energy = ThorRules.Clamp(Energy + ThorRules.Clamp(dt, 0, 0.05f) / 0.52f, 0, 1); Last = elapsed; Received = Energy >= 0.88f; return true;
        }
        internal bool CanFire(float elapsed) { return !Ended && Received && ThorRules.Finite(elapsed) && elapsed >= 1.25f && elapsed < 2.18f; }
        internal void Fire() { if (!Ended && Received) Fired = true; }
        /// <summary>
        /// Permanent: once ended, Receive, CanFire and Fire do nothing.
        /// </summary>
        internal void Cancel() { Ended = true; Received = false; Energy = 0; }
    }
}
