/*
 * Timing and counting rules for Loki that never touch the engine; callers pass the current time
 * in. LokiRules holds the stat constants and the tables keyed by state or summon kind. LokiClock
 * tracks the current action and when each action's cooldown expires, and picks the next action.
 * LokiInvasionClock paces summon waves, and LokiSummonBudget counts live summons per kind. The
 * clock and the budget read LokiRules directly, so changing a Duration, Cooldown or Limit value
 * changes their behaviour.
 */
using System;
namespace MarvelPrototype
{
    internal static class LokiRules
    {
        internal const float Health = 1850f, Size = 1.04f, Mass = 1.25f, Speed = 1.28f;
        internal const float MaxSpeed = 18f, MaxUp = 8f;
        internal const int Cost = 4200, MaxClones = 3, MaxCopies = 2, MaxSoldiers = 6, MaxChariots = 2, MaxLeviathans = 1, GlobalSummons = 32;
        internal static bool Finite(float x) { return !float.IsNaN(x) && !float.IsInfinity(x); }
        /// <summary>
        /// Any kind not matched earlier falls through to MaxLeviathans, so an unlisted kind gets a
        /// limit of 1.
        /// </summary>
        internal static int Limit(LokiSummonKind k) { return k == LokiSummonKind.Illusion ? MaxClones : k == LokiSummonKind.EnemyCopy ? MaxCopies : k == LokiSummonKind.Soldier ? MaxSoldiers : k == LokiSummonKind.Chariot ? MaxChariots : MaxLeviathans; }
        internal static float Life(LokiSummonKind k) { return k == LokiSummonKind.Illusion ? 13 : k == LokiSummonKind.EnemyCopy ? 15 : k == LokiSummonKind.Soldier ? 90 : k == LokiSummonKind.Chariot ? 90 : 120; }
        internal static float Cooldown(LokiState k)
        {
            // Unlisted states, Idle among them, get a cooldown of 0. The 9999 for ChitauriUltimate
            // works with LokiClock.UltimateUsed to keep the ultimate single-use.
            return k == LokiState.StaffMelee ? 1.05f : k == LokiState.StaffRanged ? 1.3f : k == LokiState.EnergyBeam ? 8 : k == LokiState.ExplosiveShot ? 5.8f : k == LokiState.Telekinesis ? 7.8f : k == LokiState.MindControl ? 15 : k == LokiState.CreateLokiClones ? 12 : k == LokiState.CreateEnemyClone ? 16 : k == LokiState.DecoySwap ? 8.5f : k == LokiState.MagicReposition ? 5 : k == LokiState.ChitauriUltimate ? 9999f : 0;
        }
        /// <summary>
        /// Unlisted states, StaffRanged among them, fall back to 0.62 seconds.
        /// </summary>
        internal static float Duration(LokiState k) { return k == LokiState.StaffMelee ? .82f : k == LokiState.EnergyBeam ? 1.45f : k == LokiState.ExplosiveShot ? .88f : k == LokiState.Telekinesis ? 1.75f : k == LokiState.MindControl ? 2.7f : k == LokiState.CreateLokiClones ? .7f : k == LokiState.CreateEnemyClone ? .8f : k == LokiState.DecoySwap ? .52f : k == LokiState.MagicReposition ? .65f : k == LokiState.ChitauriUltimate ? 2.2f : .62f; }
        /// <summary>
        /// Grants 15 seconds of control. It grants 0 when the mass ratio or the health is not
        /// finite, when the ratio exceeds 4, or when the target is heavy.
        /// </summary>
        internal static float ControlTime(float massRatio, float hp, bool hero, bool widow, bool heavy) { return (!Finite(massRatio) || !Finite(hp) || massRatio > 4 || heavy) ? 0 : 15f; }
        /// <summary>
        /// Example: ratio 1.5 at height 1.2 passes. Ratio 1.8 or height 1.4 fails, and so does NaN
        /// in either.
        /// </summary>
        internal static bool Liftable(float ratio, float height, bool protectedHero) { return !protectedHero && Finite(ratio) && Finite(height) && ratio <= 1.7f && height <= 1.35f; }
        internal static bool Ultimate(float now, float hp, int enemies, int heavy, bool used, bool illusion) { return !used && !illusion && Finite(now) && now >= 0; }
        /// <summary>
        /// Example: hp 1000 gives 300. Hp 100 gives 30, which is raised to 45. Hp 5000 gives 1500,
        /// which is capped at 1250.
        /// </summary>
        internal static float CopyHealth(float hp) { return Math.Max(45, Math.Min(1250, hp * .30f)); }
    }
    internal sealed class LokiClock
    {
        /// <summary>
        /// Earliest time each state may start again, indexed by the state's integer value, so state
        /// values must stay below 16. Every entry starts at 0, so every state is ready from time 0.
        /// </summary>
        readonly float[] ready = new float[16];
        internal LokiState State;
        internal float Start, End;
        internal bool UltimateUsed;
        internal bool Free { get { return State == LokiState.Idle; } }
        /// <summary>
        /// Requires Idle, so no action can start while another runs until Finish is called.
        /// </summary>
        internal bool Ready(LokiState state, float now) { return Free && LokiRules.Finite(now) && now >= ready[(int)state] && state != LokiState.Idle && state != LokiState.Dead && state != LokiState.Stunned && (state != LokiState.ChitauriUltimate || !UltimateUsed); }
        /// <summary>
        /// Example: StaffMelee begun at 10 runs until 10.82 and may start again at 11.05. The
        /// cooldown counts from the start of the action, not from its end.
        /// </summary>
        internal bool Begin(LokiState state, float now) { if (!Ready(state, now)) return false; State = state; Start = now; End = now + LokiRules.Duration(state); ready[(int)state] = now + LokiRules.Cooldown(state); if (state == LokiState.ChitauriUltimate) UltimateUsed = true; return true; }
        /// <summary>
        /// Dead is permanent here: Finish resets End but never returns a dead clock to Idle.
        /// </summary>
        internal void Finish() { if (State != LokiState.Dead) State = LokiState.Idle; End = 0; }
        internal void Die() { State = LokiState.Dead; End = 0; }
        /// <summary>
        /// Checks candidates in a fixed priority order and returns the first one that is ready. It
        /// returns null while busy, when the distance is negative or not finite, or when nothing
        /// fits.
        /// </summary>
        internal LokiState? Select(LokiSituation s, float now)
        {
            if (!Free || !LokiRules.Finite(s.Distance) || s.Distance < 0) return null;
            if (LokiRules.Ultimate(s.BattleTime, s.Health, s.Enemies, s.Heavy, UltimateUsed, false) && Ready(LokiState.ChitauriUltimate, now)) return LokiState.ChitauriUltimate;
            if (s.Incoming && s.Reposition && Ready(LokiState.DecoySwap, now)) return LokiState.DecoySwap;
            if (s.Strong && s.Clones < 2 && (s.Distance > 3 || s.Thor) && Ready(LokiState.CreateLokiClones, now)) return LokiState.CreateLokiClones;
            if (s.CanMind && Ready(LokiState.MindControl, now)) return LokiState.MindControl;
            if (s.Strong && s.Distance > 3 && s.Copies < 2 && s.CanCopy && Ready(LokiState.CreateEnemyClone, now)) return LokiState.CreateEnemyClone;
            if (s.Strong && s.Distance < 3 && s.Reposition && Ready(LokiState.MagicReposition, now)) return LokiState.MagicReposition;
            if (s.Distance > 2 && s.Distance < 9 && (s.CanLift || s.CanObject || s.Strong) && Ready(LokiState.Telekinesis, now)) return LokiState.Telekinesis;
            if (s.Distance < s.MeleeReach && Ready(LokiState.StaffMelee, now)) return LokiState.StaffMelee;
            // Ranged options need a clear line and a target within 32. The explosive shot needs a
            // crowd of at least two. The beam also fires when Variation leaves remainder 1 after
            // division by 4.
            if (s.Distance <= 32 && s.Clear)
            {
                if (s.Crowd >= 2 && Ready(LokiState.ExplosiveShot, now)) return LokiState.ExplosiveShot;
                if ((s.Strong || s.Crowd >= 2 || s.Variation % 4 == 1) && Ready(LokiState.EnergyBeam, now)) return LokiState.EnergyBeam;
                if (Ready(LokiState.StaffRanged, now)) return LokiState.StaffRanged;
            }
            // Last resort for swarms: clones are made when none exist and at least four enemies
            // are present, even without the Strong flag checked above.
            if (s.Clones == 0 && s.Enemies >= 4 && Ready(LokiState.CreateLokiClones, now)) return LokiState.CreateLokiClones;
            return null;
        }
    }
    /// <summary>
    /// Yields one summon kind per Tick. Summons within a wave are 1.15 seconds apart, and waves
    /// start on a 30-second grid measured from construction.
    /// </summary>
    internal sealed class LokiInvasionClock
    {
        internal readonly float Start;
        internal float Next;
        internal int Attempts, Wave;
        internal bool Closed;
        int slot;
        internal LokiInvasionClock(float now) { Start = now; Next = now + 1.2f; }
        internal LokiSummonKind? Tick(float now, bool alive)
        {
            // Closing is permanent: once a Tick sees a dead owner or a non-finite time, every
            // later Tick returns null.
            if (Closed) return null; if (!alive || !LokiRules.Finite(now)) { Closed = true; return null; } if (now < Next) return null;
            if (slot == 0) Wave++;
            // Example: wave 1 yields 1+1 = 2 summons, wave 3 yields 2+2 = 4, wave 4 yields 1+1+1 =
            // 3, and wave 12 yields 2+2+1 = 5.
            int soldiers = Wave % 3 == 0 ? 2 : 1, chariots = Wave % 3 == 0 ? 2 : 1, total = soldiers + chariots + (Wave % 4 == 0 ? 1 : 0);
            int n = slot++; Attempts++;
            // Slots fill in order: soldiers as kind value 2, then chariots as 3, then the optional
            // extra as 4.
            int k = n < soldiers ? 2 : n < soldiers + chariots ? 3 : 4;
            // The wave grid ignores when a wave finished. Example: wave 2 schedules the next wave
            // at Start + 61.2. If a wave overruns its slot, the next one is due at once.
            if (slot >= total) { slot = 0; Next = Start + 1.2f + Wave * 30; } else Next = now + 1.15f;
            return (LokiSummonKind)k;
        }
    }
    internal sealed class LokiSummonBudget
    {
        /// <summary>
        /// One count per summon kind, indexed by its integer value, so every kind value must be
        /// below 5.
        /// </summary>
        readonly int[] counts = new int[5];
        internal int Total;
        internal int Count(LokiSummonKind kind) { return counts[(int)kind]; }
        internal bool Acquire(LokiSummonKind kind, int global, bool illusion)
        {
            // Illusions never take a slot here. The 32 cap is checked against the caller-supplied
            // global count, not against Total.
            if (illusion || global >= LokiRules.GlobalSummons || counts[(int)kind] >= LokiRules.Limit(kind)) return false;
            counts[(int)kind]++; Total++; return true;
        }
        /// <summary>
        /// A release for a kind already at zero is ignored, so a double release cannot drive the
        /// count or Total negative.
        /// </summary>
        internal void Release(LokiSummonKind kind) { if (counts[(int)kind] <= 0) return; counts[(int)kind]--; Total--; }
    }
}
