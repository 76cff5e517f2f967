using UnityEngine;

namespace MarvelPrototype.GreenGoblin
{
    // ===================================================================
    // Mysterio Boss Data
    // ===================================================================

    /// <summary>
    /// States for the Mysterio boss fight.
    /// </summary>
    internal enum MysterioState
    {
        /// <summary>
        /// Placement is the first member, so it has the value 0 and is the default for an
        /// unassigned MysterioState field.
        /// </summary>
        Placement,
        Idle,
        DeployDrones,
        RangedCombat,
        FalseBeam,
        CreateDecoys,
        SmokeReposition,
        SetTrap,
        GrandIllusion,
        Exposed,
        Recovery,
        Dead
    }

    /// <summary>
    /// All boss moves available.
    /// </summary>
    internal enum MysterioMove
    {
        /// <summary>
        /// None is 0, the default, so a MysterioMove field that is never set reads as no move.
        /// </summary>
        None,
        Deploy,
        Beam,
        Blaster,
        Shock,
        Decoys,
        Smoke,
        Trap,
        Grand
    }
}
