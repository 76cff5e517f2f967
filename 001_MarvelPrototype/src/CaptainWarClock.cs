/*
 * Holds small, engine-free rules and timers for the Captain, each driven by an explicit `now` time
 * rather than reading a clock itself: a single-state action clock with a deadline, a ledger of
 * shield-throw hits, a three-shot burst timer, and tuning constants with pure helper functions for
 * tactics, launch and ricochet speeds and an eased throw pose. It also holds the shield collider
 * component, which forwards collisions to its CaptainShieldSystem.
 */
using System;
using UnityEngine;

namespace MarvelPrototype {
sealed class CaptainActionClock {
    internal CaptainState State;
    internal float Deadline;
    internal bool Enter(CaptainState state, float now, float seconds) {
        // Only one state at a time: entering fails unless the clock is Idle and the duration is
        // positive.
        if (State != CaptainState.Idle || seconds <= 0f) return false;
        State = state; Deadline = now + seconds; return true;
    }
    internal void Finish() { State = CaptainState.Idle; Deadline = 0f; }
    internal bool Expired(float now) { return State != CaptainState.Idle && now >= Deadline; }
}
sealed class ShieldThrowLedger {
    internal readonly System.Collections.Generic.HashSet<int> Hits = new System.Collections.Generic.HashSet<int>();
    internal int Limit;
    internal float Deadline;
    /// <summary>
    /// The hit limit is clamped to 2–5, so a count of 1 allows 2 hits and 9 allows 5. Each throw
    /// has 3.4 seconds.
    /// </summary>
    internal void Start(float now, int count) { Hits.Clear(); Limit = System.Math.Max(2, System.Math.Min(5, count)); Deadline = now + 3.4f; }
    /// <summary>
    /// Returns false for a repeated unit id or once the limit is reached, so each unit counts once
    /// per throw.
    /// </summary>
    internal bool Hit(int id) { return Hits.Count < Limit && Hits.Add(id); }
    internal bool Continue(float now) { return Hits.Count < Limit && now < Deadline; }
}
static class CaptainRules {
    internal const float ShieldRadius = 0.66f;
    internal const float ShieldFront = 0.079f;
    internal const float ShieldBack = -0.047f;
    internal const float ThrowWindup = 0.26f;
    internal const float ThrowFollowThrough = 0.23f;
    internal const float PistolDamage = 45f;
    internal const float PistolSpeed = 48f;
    internal const float ThrowSpeed = 42f;
    internal const float ReturnSpeed = 46f;
    internal const float MaxShieldSpeed = 52f;
    internal const float ThrowCooldown = 5.8f;
    internal const float ChargeCooldown = 9f;
    internal const float ChargeDuration = 1.05f;
    internal const float ChargeSpeed = 11f;
    internal const float BashCooldown = 3.1f;
    internal const float StealCooldown = 23f;
    internal const float TeamCooldown = 25f;
    internal static bool Tactical(int ranged, int total, float distance, bool shield) {
        // Requires a shield, more than 6 units of distance, and at least half of the enemies
        // ranged. Ranged 2 of total 4 qualifies (4 >= 4); 1 of 3 does not.
        return shield && distance > 6f && total > 0 && ranged * 2 >= total;
    }
    internal static bool Interaction(bool aliveA, bool aliveB, bool freeA, bool freeB, float distance) {
        // Both bounds are inclusive.
        return aliveA && aliveB && freeA && freeB && distance >= 2f && distance <= 8f;
    }
    internal static float LaunchSpeed(bool interaction, bool hammerCombo) {
        return interaction || hammerCombo ? 21f : ThrowSpeed;
    }
    internal static float RicochetSpeed(int hits, float maximum = 42f) {
        // Drops 3 per hit, floored at min(28, maximum). With maximum 42: 3 hits gives 33 and 6
        // hits gives 28. Negative hit counts count as zero.
        return Math.Max(Math.Min(28f, maximum), maximum - Math.Max(0, hits) * 3);
    }
    internal static CaptainThrowPose ThrowPose(float elapsed) {
        // Three chained segments cover 0–0.16s, 0.16–0.26s and 0.26–0.49s. Each segment starts
        // where the last one ended, so the pose is continuous. After 0.49s it holds the final
        // point.
        if (float.IsNaN(elapsed) || float.IsInfinity(elapsed)) elapsed = 0f;
        if (elapsed < 0.16f) return Curve(-0.44f, -0.05f, 0.27f, -0.52f, 0.16f, -0.38f, elapsed, 0f, 0.16f);
        if (elapsed < ThrowWindup) return Curve(-0.52f, 0.16f, -0.38f, -0.30f, 0.11f, 0.65f, elapsed, 0.16f, ThrowWindup - 0.16f);
        return Curve(-0.30f, 0.11f, 0.65f, -0.20f, 0.1f, 0.71f, elapsed, ThrowWindup, ThrowFollowThrough);
    }
    static CaptainThrowPose Curve(float ax, float ay, float az, float bx, float by, float bz, float time, float start, float duration) {
        float value = Math.Max(0f, Math.Min(1f, (time - start) / duration));
        // Smoothstep easing. The slope is its derivative divided by the duration, which gives
        // velocity per second; it is zero at both ends. At the midpoint of the 0.16s first
        // segment, the slope is 1.5/0.16 ≈ 9.4.
        float eased = value * value * (3f - 2f * value);
        float slope = value > 0f && value < 1f ? 6f * value * (1f - value) / duration : 0f;
        return new CaptainThrowPose {
            X = ax + (bx - ax) * eased,
            Y = ay + (by - ay) * eased,
            Z = az + (bz - az) * eased,
            VX = (bx - ax) * slope,
            VY = (by - ay) * slope,
            VZ = (bz - az) * slope
        };
    }
}
sealed class CaptainBurstClock {
    internal int Remaining;
    internal float Ready;
    internal bool Fire(float now) {
        if (now < Ready) return false;
        // From empty, a call arms three shots: the first two are followed by a 0.18s gap and the
        // third by 0.8s.
        if (Remaining == 0) Remaining = 3;
        Remaining--;
        Ready = now + (Remaining == 0 ? 0.8f : 0.18f);
        return true;
    }
    /// <summary>
    /// Drops any partial burst, so the next Fire starts a fresh three after 0.12s.
    /// </summary>
    internal void Reset(float now) { Remaining = 0; Ready = now + 0.12f; }
}
public sealed class CaptainShieldContact : MonoBehaviour {
    internal CaptainShieldSystem Shield;
    /// <summary>
    /// Passes the other collider, the relative velocity and the first contact normal (or the
    /// shield's forward) to the shield on both enter and stay.
    /// </summary>
    private void OnCollisionEnter(Collision c) { if (Shield) Shield.Contact(c.collider, c.relativeVelocity, c.contacts.Length > 0 ? c.contacts[0].normal : transform.forward); }
    private void OnCollisionStay(Collision c) { if (Shield) Shield.Contact(c.collider, c.relativeVelocity, c.contacts.Length > 0 ? c.contacts[0].normal : transform.forward); }
}
}
