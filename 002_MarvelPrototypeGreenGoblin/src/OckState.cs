namespace MarvelPrototype.GreenGoblin
{
    // ===================================================================
    // Doctor Octopus Boss — State Machine
    // ===================================================================

    /// <summary>
    /// States for the Doctor Octopus boss fight.
    /// </summary>
    internal enum OckState
    {
        /// <summary>
        /// Placement is 0 and so the default for an OckState field; the order sets each state's
        /// underlying value.
        /// </summary>
        Placement,
        Idle,
        Moving,
        Combat,
        Reposition,
        Falling,
        Dead
    }
}
