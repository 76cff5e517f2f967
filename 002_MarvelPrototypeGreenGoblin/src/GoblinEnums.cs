/*
 * Plain enumerations with no explicit values, so each member's number is its position counting
 * from zero; inserting or reordering members shifts every later value, which matters wherever a
 * value is stored, serialized or compared numerically.
 */
namespace MarvelPrototype.GreenGoblin
{
    internal enum ArmTask
    {
        Ready,
        Supporting,
        Stepping,
        Aiming,
        Striking,
        Grabbing,
        Recovering,
        Limp
    }

    internal enum DroneOrder
    {
        Escort,
        Attack,
        Station,
        Dying
    }

    internal enum GliderState
    {
        Docked,
        Flying,
        Wrecked
    }

    internal enum GoblinFx
    {
        Explosion,
        Smoke,
        Fire
    }

    internal enum GoblinPhase
    {
        Placement,
        Flying,
        Falling,
        Ground,
        Dead
    }

    /// <summary>
    /// Sixteen members, Idle = 0 through Dead = 15.
    /// </summary>
    internal enum HulkAct
    {
        Idle,
        Approach,
        Windup,
        Strike,
        Follow,
        Return,
        JumpWindup,
        Jumping,
        Grab,
        Hold,
        Knocked,
        GettingUp,
        Calm,
        Held,
        Stagger,
        Dead
    }

    /// <summary>
    /// None is 0, which is also what a default-initialized HulkMove field holds.
    /// </summary>
    internal enum HulkMove
    {
        None,
        HookL,
        HookR,
        Uppercut,
        Hammer,
        Smash,
        Combo,
        Jump,
        Grab
    }
}
