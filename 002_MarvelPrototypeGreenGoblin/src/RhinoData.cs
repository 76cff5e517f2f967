using UnityEngine;

namespace MarvelPrototype.GreenGoblin
{
    // ===================================================================
    // Rhino Boss Data
    // ===================================================================

    /// <summary>
    /// States for the Rhino boss fight.
    /// </summary>
    internal enum RhinoState
    {
        /// <summary>
        /// Placement is 0, the default RhinoState, and inserting a member here shifts the values of
        /// all later states.
        /// </summary>
        Placement,
        Idle,
        Approach,
        ChargeWindup,
        Charging,
        Braking,
        MeleeWindup,
        MeleeStrike,
        Recovery,
        Staggered,
        LeapWindup,
        Leaping,
        Dead
    }

    /// <summary>
    /// All boss moves available.
    /// Organized by build order: Hook → Smash → Uppercut → Stomp → Bash → Charge → Leap.
    /// </summary>
    internal enum RhinoMove
    {
        /// <summary>
        /// None is 0, the default; the other moves follow the build order in the summary, so
        /// reordering changes their values.
        /// </summary>
        None,
        Hook,
        Smash,
        Uppercut,
        Stomp,
        Bash,
        Charge,
        Leap
    }

}
