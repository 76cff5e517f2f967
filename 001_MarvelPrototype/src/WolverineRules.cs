// Wolverine's pure combat and healing rules: move timings, damage, counters, finishers, berserk, regeneration and wound staging.
using System;

namespace MarvelPrototype
{
    internal static class WolverineRules
    {
        internal const float BerserkBelow = 0.30f;     // Berserker Rage below 30% HP
        internal const float CalmAfter = 4f;           // seconds without damage before the calm regeneration rate
        internal const float BerserkPace = 1.35f;      // berserk animations and cooldowns run 35% faster
        internal const float BerserkSpeed = 1.2f;
        internal const float FinisherBelow = 0.25f;    // a target at or under 25% of its max HP can be finished
        internal const float LatchRatio = 1.7f;        // a target this many times his size is a giant to climb

        static bool Finite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }

        /// <summary>NaN counts as 0, like WobblerArtRules.Clamp.</summary>
        internal static float Clamp01(float v)
        {
            if (float.IsNaN(v)) return 0f;
            return Math.Max(0f, Math.Min(1f, v));
        }

        internal static bool Berserk(float hp01) { return hp01 < BerserkBelow; }

        internal static float AttackPace(bool berserk) { return berserk ? BerserkPace : 1f; }

        internal static float ApproachSpeed(float baseSpeed, bool berserk) { return berserk ? baseSpeed * BerserkSpeed : baseSpeed; }

        /// <summary>Native length of a move at pace 1; a faster pace shortens it, e.g. ClawRush
        /// 1.25 s becomes about 0.93 s in berserk.</summary>
        internal static float Duration(WolverineMove m, float pace)
        {
            float d;
            switch (m)
            {
                case WolverineMove.Backhand: d = 0.45f; break;
                case WolverineMove.Lunge: d = 0.6f; break;
                case WolverineMove.Pounce: d = 0.9f; break;
                case WolverineMove.CounterQuick: d = 0.4f; break;
                case WolverineMove.CounterDouble: d = 0.65f; break;
                case WolverineMove.CounterCross: d = 0.5f; break;
                case WolverineMove.ClawRush: d = 1.25f; break;
                case WolverineMove.PredatorTakedown: d = 1.1f; break;
                case WolverineMove.XSlash: d = 0.6f; break;
                // The hunter cycles for the 2.2 s of a latch.
                case WolverineMove.GiantHunter: d = 2.2f; break;
                default: d = 0.5f; break;
            }
            return d / Math.Max(0.1f, Finite(pace) ? pace : 1f);
        }

        /// <summary>Blows per move; each blow is one segment of the duration. Never below 1.</summary>
        internal static int Strikes(WolverineMove m)
        {
            switch (m)
            {
                case WolverineMove.CounterDouble:
                case WolverineMove.PredatorTakedown: return 2;
                case WolverineMove.GiantHunter: return 4;
                case WolverineMove.ClawRush: return 5;
                default: return 1;
            }
        }

        /// <summary>Seconds at pace 1 before the move can start again. The heavy group (ClawRush,
        /// XSlash, PredatorTakedown, GiantHunter) shares its cooldown in the controller, so these
        /// stay short enough for the melee combo to keep cycling.</summary>
        internal static float Cooldown(WolverineMove m)
        {
            switch (m)
            {
                case WolverineMove.Backhand: return 0.45f;
                case WolverineMove.Lunge: return 1.8f;
                case WolverineMove.Pounce: return 5f;
                case WolverineMove.CounterQuick: return 1.4f;
                case WolverineMove.CounterDouble: return 1.8f;
                case WolverineMove.CounterCross: return 2.2f;
                case WolverineMove.ClawRush: return 1.6f;
                case WolverineMove.PredatorTakedown: return 3f;
                case WolverineMove.XSlash: return 1.4f;
                case WolverineMove.GiantHunter: return 4f;
                default: return 1f;
            }
        }

        /// <summary>Damage per blow to each unit struck (berserk adds 10% in the controller).</summary>
        internal static float Damage(WolverineMove m)
        {
            switch (m)
            {
                case WolverineMove.Backhand: return 80f;
                case WolverineMove.Lunge: return 120f;
                case WolverineMove.Pounce: return 150f;
                case WolverineMove.CounterQuick: return 110f;
                case WolverineMove.CounterDouble: return 85f;
                case WolverineMove.CounterCross: return 140f;
                case WolverineMove.ClawRush: return 55f;
                case WolverineMove.PredatorTakedown: return 220f;
                case WolverineMove.XSlash: return 170f;
                case WolverineMove.GiantHunter: return 110f;
                default: return 0f;
            }
        }

        /// <summary>A heavy attacker gets the low cross; with another enemy close by (nearby
        /// counts everyone within 4 units, the attacker included) the double; else the quick one.</summary>
        internal static WolverineMove Counter(bool heavy, int nearby)
        {
            if (heavy) return WolverineMove.CounterCross;
            return nearby >= 2 ? WolverineMove.CounterDouble : WolverineMove.CounterQuick;
        }

        internal static bool FinisherEligible(float hp, float max, bool alive)
        {
            return alive && Finite(hp) && Finite(max) && max > 0f && hp > 0f && hp <= max * FinisherBelow;
        }

        internal static bool Latch(float sizeRatio) { return Finite(sizeRatio) && sizeRatio >= LatchRatio; }

        /// <summary>The four finishers: a giant is climbed (GiantHunter), a target well above him
        /// is pounced on, otherwise takedown and X-slash alternate by turn.</summary>
        internal static WolverineMove Finisher(float ratio, bool above, int turn)
        {
            if (Latch(ratio)) return WolverineMove.GiantHunter;
            if (above) return WolverineMove.Pounce;
            return (turn & 1) == 0 ? WolverineMove.PredatorTakedown : WolverineMove.XSlash;
        }

        /// <summary>HP per second. The rates are fractions of max HP per second from the config:
        /// calm after 4 s without damage (whatever the berserk state), else berserk below 30% HP,
        /// else the combat rate. Nothing at full HP or when dead.</summary>
        internal static float RegenPerSecond(float maxHp, float hp01, float silence, float combat, float calm, float berserk)
        {
            if (!Finite(maxHp) || maxHp <= 0f || !Finite(hp01) || hp01 <= 0f || hp01 >= 1f) return 0f;
            float rate = Finite(silence) && silence >= CalmAfter ? calm : Berserk(hp01) ? berserk : combat;
            return Math.Max(0f, rate) * maxHp;
        }

        // Wound staging for WolverineBody; fractions are of all surface triangles.

        /// <summary>World radius of a wound: 100 damage opens about 0.11, 1000 about 0.24, capped
        /// at 0.32, times the unit scale.</summary>
        internal static float WoundRadius(float dmg, float scale)
        {
            float r = 0.05f + 0.006f * (float)Math.Sqrt(Math.Max(0f, Finite(dmg) ? dmg : 0f));
            return Math.Max(0.06f, Math.Min(0.32f, r)) * scale;
        }

        /// <summary>Most of the surface that may stay open: none at full HP, 40% at zero.</summary>
        internal static float MaxExposure(float hp01) { return 0.4f * (1f - Clamp01(hp01)); }

        /// <summary>Least of the surface kept open: none above half HP, up to 15% at zero.</summary>
        internal static float MinExposure(float hp01) { return Math.Max(0f, 0.5f - Clamp01(hp01)) * 0.3f; }

        /// <summary>Least of the surface whose suit is damaged (torn, open, regrowing or healed
        /// skin): half the missing HP fraction.</summary>
        internal static float MinTorn(float hp01) { return 0.5f * (1f - Clamp01(hp01)); }

        /// <summary>A hit tears the suit; its core opens tissue down to the bone when opening is
        /// allowed. Open tissue stays open.</summary>
        internal static TissueState Wound(TissueState old, bool core, bool open)
        {
            if (old == TissueState.Exposed) return old;
            if (core && open) return TissueState.Exposed;
            return old == TissueState.Suit ? TissueState.Torn : old;
        }

        /// <summary>Regrowing muscle turns to healed skin after muscleSeconds; closing open wounds
        /// is left to the body's staging.</summary>
        internal static TissueState Heal(TissueState state, float age, float muscleSeconds)
        {
            return state == TissueState.Regrowing && age >= muscleSeconds ? TissueState.Healed : state;
        }

        /// <summary>Body zone of a limb role (Pelvis 0, Torso 1, Head 2, left arm 3-5, right arm
        /// 6-8, left leg 9-11, right leg 12-14); the trunk splits by front and back.</summary>
        internal static WolverineZone Zone(int role, bool front)
        {
            if (role == 2) return WolverineZone.Head;
            if (role >= 3 && role <= 5) return WolverineZone.LeftArm;
            if (role >= 6 && role <= 8) return WolverineZone.RightArm;
            if (role >= 9 && role <= 11) return WolverineZone.LeftLeg;
            if (role >= 12 && role <= 14) return WolverineZone.RightLeg;
            return front ? WolverineZone.Chest : WolverineZone.Back;
        }
    }
}
