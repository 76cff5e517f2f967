using UnityEngine;

namespace MarvelPrototype.GreenGoblin
{
    // ===================================================================
    // Scorpion Boss Data
    // ===================================================================

    /// <summary>
    /// States for the Scorpion boss fight.
    /// </summary>
    internal enum ScorpionState
    {
        /// <summary>
        /// Placement is 0 and so the default ScorpionState; adding a member shifts the values of
        /// those after it.
        /// </summary>
        Placement,
        Idle,
        Approach,
        Melee,
        StingWindup,
        StingAttack,
        TailSweep,
        TailGrab,
        LeapAttack,
        AcidShot,
        Reposition,
        Recovery,
        Staggered,
        Dead
    }

    /// <summary>
    /// All boss moves available.
    /// </summary>
    internal enum ScorpionMove
    {
        /// <summary>
        /// None is 0, so an unset ScorpionMove field reads as no move.
        /// </summary>
        None,
        Punch,
        Heavy,
        Kick,
        Combo,
        Counter,
        Sting,
        Sweep,
        Grab,
        Leap,
        Acid
    }

}
