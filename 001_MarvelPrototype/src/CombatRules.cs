/*
 * Keeps web-move cooldowns and the pure rules that combat decisions use. MoveClock holds a ready
 * time per WebMove plus one global gate that every spend pushes 1.3 s out; CombatRules holds
 * durations and stateless predicates.
 */
using System;

namespace MarvelPrototype
{
    /// <summary>Cooldown bookkeeping and pure decision rules for web moves.</summary>
    internal sealed class MoveClock
    {
        /// <summary>
        /// Indexed by (int)move, so WebMove values must lie in 0..count-1.
        /// </summary>
        private readonly float[] ready=
            new float[Enum.GetValues(typeof(WebMove)).Length];
        public float GlobalReady {get;private set;}
        public WebMove? Last {get;private set;}
        public bool Available(WebMove move,float now)=>
            now>=GlobalReady&&now>=ready[(int)move];
        public void Spend(WebMove move,float now,float cooldown)
        { ready[(int)move]=now+cooldown;GlobalReady=now+1.3f;Last=move; }
        /// <summary>
        /// HastenGlobal can only bring the gate earlier, and Block can only push it later.
        /// </summary>
        public void HastenGlobal(float now,float seconds)=>
            GlobalReady=Math.Min(GlobalReady,now+seconds);
        public void Block(float now,float seconds)=>
            GlobalReady=Math.Max(GlobalReady,now+seconds);
        /// <summary>
        /// Repeating the last move cuts its weight to 18%.
        /// </summary>
        public float Weight(WebMove move,float baseWeight)=>
            Last==move?baseWeight*.18f:baseWeight;
    }
    internal static class CombatRules
    {
        public const float BlindSeconds=5f,SnareSeconds=3.5f,ShockSeconds=2.2f,
            ZipSeconds=1.15f,DodgeCooldown=.7f,WebResidueSeconds=10f,
            SwingSeconds=.8f,SlamReleaseSeconds=.48f,SlamTimeoutSeconds=1.4f,
            GrenadeRadius=3.4f;
        /// <summary>
        /// Example: enemy health 140 against own health 100 exceeds 135, so the rule says retreat.
        /// </summary>
        public static bool ShouldRetreat(float enemyHealth,float selfHealth,
            float enemyReach,float selfReach,float enemySize,float selfSize)=>
            enemyHealth>selfHealth*1.35f||
            (enemyReach>selfReach*2f&&enemyHealth>selfHealth*.7f)||
            enemySize>selfSize*1.45f;
        /// <summary>
        /// Returns 0 before start, 1 from start, and 2 from end.
        /// </summary>
        public static int BindingPhase(float now,float start,float end)=>
            now>=end?2:now>=start?1:0;
        public static float Cooldown(WebMove move)
        {
            switch(move)
            {
                case WebMove.Snare:return 4.5f;
                case WebMove.Blind:case WebMove.Grenade:return 9f;
                case WebMove.Trip:return 5f;
                case WebMove.Zip:return 5.5f;
                case WebMove.Swing:return 4f;
                case WebMove.Slam:return 8f;
                default:return 7f;
            }
        }
        public static float Clamp(float value,float min,float max)=>
            Math.Max(min,Math.Min(max,value));
        /// <summary>
        /// True when relative speed exceeds 3, closest approach falls 0.005–0.9 s ahead, and the
        /// miss distance is inside radius.
        /// </summary>
        public static bool Incoming(float relativeSpeedSq,float timeToClosest,
            float missDistanceSq,float radius)=>
            relativeSpeedSq>9f&&timeToClosest>.005f&&timeToClosest<.9f&&
            missDistanceSq<radius*radius;
        /// <summary>
        /// Both the effect and its immunity must have expired.
        /// </summary>
        public static bool CanReapply(float now,float expiry,float immunityUntil)=>
            now>=expiry&&now>=immunityUntil;
    }
}
