/*
 * Counts lethal hits on the Strange hero and holds its numeric tuning. StrangeDeathClock turns
 * each distinct lethal hit into an outcome: hits one to five start a timed rewind, the sixth a
 * timed awakening, and the seventh final death. OnLethal changes the state and sets a deadline.
 * Tick, called on the same clock, is what moves the hero out of a timed state. StrangeRules is
 * stateless: it derives damage, cooldown, bind, shield and threat values from its constants, and
 * maps non-finite input to fixed fallbacks.
 */
using System;

namespace MarvelPrototype
{
    internal sealed class StrangeDeathClock
    {
        internal const float RewindSeconds = 1.6f, AwakenSeconds = 2.0f, ReactSeconds = 0.35f;
        /// <summary>
        /// With 5, 6 and 7, every hit number has exactly one outcome in OnLethal: hits 1 to 5
        /// rewind, 6 awakens, and 7 or more is final.
        /// </summary>
        internal const int Escapes = 5, AwakeningHit = 6, FinalHit = 7;
        internal StrangeState State;
        internal int LethalHits;
        internal bool Awakened;

        private float until;
        /// <summary>
        /// A token equal to the last counted one is ignored, so the same token delivered twice
        /// counts once; a first token of -1 is also ignored.
        /// </summary>
        private long lastToken = -1;

        /// <summary>
        /// The invulnerable states are checked before the token, so a hit during a rewind or
        /// awakening doesn't record its token, and that same token can still count once the timed
        /// state ends.
        /// </summary>
        internal LethalResult OnLethal(long token, float now)
        {
            if (State == StrangeState.FINAL_DEAD) return LethalResult.Die;
            if (State == StrangeState.REWINDING || State == StrangeState.AWAKENING)
                return LethalResult.Ignore;
            if (token == lastToken) return LethalResult.Ignore;
            lastToken = token;
            // Trace: on the sixth distinct hit, LethalHits goes 5→6 and returns Awaken with until
            // = now + 2; the next hit makes it 7 and returns Die.
            LethalHits++;
            if (LethalHits >= FinalHit)
            { State = StrangeState.FINAL_DEAD; Awakened = false; return LethalResult.Die; }
            if (LethalHits == AwakeningHit)
            { State = StrangeState.AWAKENING; until = now + AwakenSeconds; return LethalResult.Awaken; }
            State = StrangeState.REWINDING; until = now + RewindSeconds;
            return LethalResult.Rewind;
        }

        internal void Tick(float now)
        {
            // A timed state stays until "now" reaches "until". After that the hero is NORMAL, or
            // AWAKENED once the awakening has completed.
            if (State == StrangeState.REWINDING || State == StrangeState.AWAKENING)
                if (now >= until)
                {
                    // Awakened stays true through later rewinds, so after the awakening every
                    // rewind ends in AWAKENED; only final death clears it.
                    if (State == StrangeState.AWAKENING) Awakened = true;
                    State = Awakened ? StrangeState.AWAKENED : StrangeState.NORMAL;
                }
        }

        internal bool Invulnerable { get { return State == StrangeState.REWINDING || State == StrangeState.AWAKENING; } }
        /// <summary>
        /// 6 before any hit, 1 after five hits, 0 after six; after seven, 6 - 7 = -1 is clamped to
        /// 0.
        /// </summary>
        internal int EscapesLeft { get { return Math.Max(0, Escapes + 1 - LethalHits); } }
    }

    internal static class StrangeRules
    {
        internal const float Health = 1900f, Cost = 9500f, Speed = 1.15f, Mass = 1f, Size = 1f;
        internal const float MaxSpeed = 9f, MaxUp = 6f, AwakenedPower = 50f, CounterMultiplier = 5f;
        internal const float WhipDamage = 150f, WhipRange = 8.5f, BoltRange = 24f;
        internal const float Buff = 1.5f, CastRate = 0.6f;
        internal const float BoltDamage = 55f, BoltInterval = 0.75f;
        internal const float RewindRadius = 15f;
        internal const float ShieldEnergy = 100f, ShieldRecharge = 18f;
        internal const float MeleeRange = 3.4f, AwakenedCooldown = 2.5f;
        internal const float HoverHeight = 0.55f;

        internal static float Power(bool awakened) { return awakened ? AwakenedPower : 1f; }
        /// <summary>
        /// Example: a 150 whip gives 150 × 1.5 = 225; as a counter, 1125; awakened counter, 150 ×
        /// 1.5 × 50 × 5 = 56250.
        /// </summary>
        internal static float MagicDamage(float baseDamage, bool awakened, bool counter = false)
        { return baseDamage * Buff * Power(awakened) * (counter ? CounterMultiplier : 1f); }
        internal static float CounterDamage(bool awakened) { return MagicDamage(WhipDamage, awakened, true); }
        /// <summary>
        /// The per-spell base is scaled by CastRate, then divided by 2.5 when awakened: Astral 22 →
        /// 13.2 → 5.28; an unlisted spell uses 5 → 3.
        /// </summary>
        internal static float Cooldown(StrangeSpell s, bool awakened)
        {
            float c;
            switch (s)
            {
                case StrangeSpell.Whip: c = 1.6f; break;
                case StrangeSpell.Bands: c = 8f; break;
                case StrangeSpell.Shield: c = 5f; break;
                case StrangeSpell.Portal: c = 6f; break;
                case StrangeSpell.PortalDrop: c = 9f; break;
                case StrangeSpell.Illusions: c = 14f; break;
                case StrangeSpell.Mirror: c = 17f; break;
                case StrangeSpell.TimeSlow: c = 15f; break;
                case StrangeSpell.Astral: c = 22f; break;
                case StrangeSpell.CloakStrike: c = 6f; break;
                default: c = 5f; break;
            }
            c *= CastRate;
            return awakened ? c / AwakenedCooldown : c;
        }
        internal static float BindSeconds(float targetHp, float massRatio, bool awakened)
        {
            if (!Finite(targetHp) || !Finite(massRatio)) return 0f;
            // Example: hp 1200 and mass ratio 3 give 0.1 + 0.5 × 0.4 = 0.3, so sec = 2.24. The
            // 0.85 cap keeps sec at least 0.48.
            float resist = Math.Min(0.85f, targetHp / 12000f + Math.Min(1f, massRatio / 6f) * 0.4f);
            float sec = 3.2f * (1f - resist);
            // With AwakenedPower at 50, the factor is 3: in the example above, 6.72, under the
            // awakened ceiling of 7.
            float capped = awakened ? sec * Math.Min(AwakenedPower, 3f) : sec;
            return Math.Max(0.4f, Math.Min(awakened ? 7f : 3.5f, capped));
        }
        internal static float ShieldCapacity(bool awakened) { return ShieldEnergy * Power(awakened); }
        internal static float ShieldRechargeRate(bool awakened) { return ShieldRecharge * Power(awakened); }
        internal static float InterceptCost(float damage)
        {
            // Non-finite or non-positive damage costs the 2 floor; otherwise damage/40 is clamped
            // to 2..40, so 400 costs 10.
            if (!Finite(damage) || damage <= 0f) return 2f;
            return Math.Max(2f, Math.Min(40f, damage / 40f));
        }
        internal static bool Ranged(float attackerDistance, float attackerReach, bool fromSeparateObject)
        {
            if (fromSeparateObject) return true;
            if (!Finite(attackerDistance)) return false;
            // An unusable reach counts as 0, so the threshold becomes MeleeRange; reach 3 gives
            // 4.2, and a unit exactly at the threshold is not ranged.
            return attackerDistance > Math.Max(MeleeRange, (Finite(attackerReach) ? attackerReach : 0f) + 1.2f);
        }
        internal static bool Threatening(float timeToImpact, float missDistance, float scale)
        {
            // Impact must be strictly between 0 and the 0.55 held in HoverHeight. A scale of 0.2
            // is raised to 0.5, giving a miss limit of 0.625.
            return Finite(timeToImpact) && Finite(missDistance)
                && timeToImpact > 0f && timeToImpact < HoverHeight
                && missDistance < 1.25f * Math.Max(0.5f, scale);
        }
        internal static int ButterflyCount(float damage, bool beam)
        {
            if (beam) return 4;
            if (!Finite(damage)) return 8;
            // Example: 180 damage gives (int)(6 + 10) = 16; negative damage falls to the floor of
            // 6, and 360 or more caps at 26.
            return Math.Max(6, Math.Min(26, (int)(6f + damage / ShieldRecharge)));
        }
        internal static bool Finite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }
    }
}
