/*
 * Pure, stateless Galactus rules that the controller queries: per-move timings, cooldowns, energy
 * costs, damage, distance falloff, absorb and grab eligibility, hold time and AI move choice.
 * Every function depends only on its arguments, apart from the ready delegate passed to Choose.
 */
using System;
using UnityEngine;

namespace MarvelPrototype
{
    /// <summary>Pure policy for the colossal Galactus: move timings, cooldowns, energy costs,
    /// damage, falloff, absorb and grab eligibility, and the AI's move choice.</summary>
    internal static class GalactusRules
    {
        internal const float ModelHeight = 1.7f;
        internal const float AbsorbMaxHpFraction = 0.25f;
        internal const float AbsorbMaxTargetHp = 1600f;
        internal const float AbsorbStrongCost = 3000f;
        internal const int AbsorbMaxTargets = 4;
        internal const float WrathSeconds = 12f;
        internal const float WrathDamage = 1.45f;
        internal const float WrathSpeed = 1.2f;
        internal const float GrabMaxSeconds = 4.5f;
        internal const float GrabResistMass = 900f;

        internal static float Scale(float heightMeters)
        {
            // Ratio of the real height to the 1.7 m model, so a 6.8 m Galactus scales by 4.
            return heightMeters / ModelHeight;
        }

        internal static void Timing(GalactusMove m, out float windup, out float strike, out float recover)
        {
            switch (m)
            {
                case GalactusMove.CosmicFist: windup=1.25f; strike=0.55f; recover=1.1f; return;
                case GalactusMove.Sweep: windup=1.5f; strike=1.05f; recover=1.2f; return;
                case GalactusMove.Stomp: windup=1.35f; strike=0.45f; recover=1f; return;
                case GalactusMove.CosmicBeam: windup=1.9f; strike=2.6f; recover=1f; return;
                case GalactusMove.GrabThrow: windup=1.3f; strike=2.4f; recover=1f; return;
                case GalactusMove.Absorb: windup=1.2f; strike=2.8f; recover=0.9f; return;
                case GalactusMove.CosmicWrath: windup=1.6f; strike=0.6f; recover=0.6f; return;
                default: windup=strike=recover=0.5f; return;
            }
        }

        internal static float Total(GalactusMove m) { float a,b,c; Timing(m,out a,out b,out c); return a+b+c; }
        /// <summary>
        /// The fist totals 1.25 + 0.55 + 1.1 = 2.9 s, so its timeout is 2.9 × 1.6 + 1.5 = 6.14 s.
        /// </summary>
        internal static float Timeout(GalactusMove m) { return Total(m)*1.6f + 1.5f; }

        internal static float Cooldown(GalactusMove m)
        {
            switch (m)
            {
                case GalactusMove.CosmicFist: return 4.5f;
                case GalactusMove.Sweep: return 9f;
                case GalactusMove.Stomp: return 7f;
                case GalactusMove.CosmicBeam: return 16f;
                case GalactusMove.GrabThrow: return 13f;
                case GalactusMove.Absorb: return 18f;
                case GalactusMove.CosmicWrath: return 45f;
                default: return 1f;
            }
        }

        internal static float Energy(GalactusMove m)
        {
            // Only three moves cost energy; all others return 0, so the energy check in Choose
            // always passes for them.
            switch (m)
            {
                case GalactusMove.CosmicWrath: return 40f;
                case GalactusMove.GrabThrow: return 15f;
                case GalactusMove.CosmicBeam: return 35f;
                default: return 0f;
            }
        }

        /// <summary>
        /// Absorb, Cosmic Wrath and None deal no base damage here.
        /// </summary>
        internal static float BaseDamage(GalactusMove m)
        {
            switch (m)
            {
                case GalactusMove.CosmicFist: return 1400f;
                case GalactusMove.Sweep: return 650f;
                case GalactusMove.Stomp: return 2200f;
                case GalactusMove.CosmicBeam: return 900f;
                case GalactusMove.GrabThrow: return 900f;
                default: return 0f;
            }
        }

        /// <summary>1 at and inside the inner edge, 0 at and beyond the outer radius; degenerate
        /// inputs clamp safely rather than dividing by zero.</summary>
        internal static float Falloff(float distance, float inner, float radius)
        {
            if (float.IsNaN(distance) || distance <= inner) return 1f;
            if (distance >= radius || radius <= inner) return 0f;
            // Linear between the two radii: with inner 2 and radius 10, a distance of 6 gives 1 −
            // 4/8 = 0.5.
            return 1f - (distance - inner) / (radius - inner);
        }

        internal static bool CanAbsorb(float hp, float maxHp, float cost, bool doctorStrange,
            bool alive, bool colossal)
        {
            if (!alive || doctorStrange || colossal || float.IsNaN(hp) || maxHp <= 0f) return false;
            // Targets with a cost above 3000 cannot be absorbed.
            if (cost > AbsorbStrongCost) return false;
            // The HP limit is 25% of max HP, capped at 1600 and raised to at least 400. A 1000 max
            // HP target qualifies at 400 HP or less, and a 10000 max HP target at 1600 or less.
            return hp <= Math.Max(400f, Math.Min(AbsorbMaxTargetHp, maxHp * AbsorbMaxHpFraction));
        }

        /// <summary>Heavier targets are held for a shorter time.</summary>
        internal static float HoldSeconds(float targetMass)
        {
            if (float.IsNaN(targetMass) || targetMass <= 0f) return GrabMaxSeconds;
            // A 100 kg target gives 4.5 × 900/1300 × 1.8 ≈ 5.6 s, and a 1000 kg target gives 4.5 ×
            // 900/4900 × 1.8 ≈ 1.5 s. The 1.8 factor lets light targets exceed GrabMaxSeconds, and
            // the result never drops below 0.6 s.
            return Math.Max(0.6f, GrabMaxSeconds * Math.Min(1f, GrabResistMass / (GrabResistMass + targetMass * 4f)) * 1.8f);
        }

        internal static bool CanGrab(float targetMass, float targetHeight, float galactusHeight, bool alive)
        {
            // Grabbable targets must weigh under 2700 and stand shorter than 22% of Galactus.
            return alive && !float.IsNaN(targetMass) && targetMass < GrabResistMass * 3f
                && targetHeight < galactusHeight * 0.22f;
        }

        /// <summary>Pure AI choice. The same move is never picked twice running, except the
        /// cosmic fist and the stomp.</summary>
        internal static GalactusMove Choose(float nearDist, float reach, int crowdNear, int crowdFar,
            bool weakNear, bool grabbable, float energy, float energyMax, bool wrathReady,
            bool wrathActive, Func<GalactusMove, bool> ready, GalactusMove last, float hp01)
        {
            // A move qualifies only if it is ready, affordable and not a repeat of the last move;
            // fist and stomp are exempt from the repeat rule.
            Func<GalactusMove, bool> ok = m => ready(m) && energy >= Energy(m)
                && (m != last || m == GalactusMove.CosmicFist || m == GalactusMove.Stomp);
            // The checks run in priority order and the first match wins. Wrath comes first, but
            // only below 60% health.
            if (wrathReady && !wrathActive && hp01 < 0.6f && ok(GalactusMove.CosmicWrath)) return GalactusMove.CosmicWrath;
            if (weakNear && nearDist < reach * 1.1f && (energy < energyMax * 0.5f || hp01 < 0.7f))
                if (ok(GalactusMove.Absorb)) return GalactusMove.Absorb;
            if (nearDist < reach * 0.6f && ok(GalactusMove.Stomp)) return GalactusMove.Stomp;
            if (crowdNear >= 4 && nearDist < reach && ok(GalactusMove.Sweep)) return GalactusMove.Sweep;
            if (grabbable && nearDist < reach * 0.9f && ok(GalactusMove.GrabThrow)) return GalactusMove.GrabThrow;
            if (nearDist < reach && ok(GalactusMove.CosmicFist)) return GalactusMove.CosmicFist;
            if (nearDist < reach * 0.8f && ok(GalactusMove.Sweep)) return GalactusMove.Sweep;
            // The beam is used only beyond 1.1 × reach when a distant crowd exists; otherwise
            // Choose returns None and the caller gets no move.
            if (nearDist > reach * 1.1f && crowdFar > 0 && ok(GalactusMove.CosmicBeam)) return GalactusMove.CosmicBeam;
            return GalactusMove.None;
        }
    }
}
