using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MarvelPrototype
{
    /// <summary>
    /// Idle is zero, so an unset WebAction field reads as Idle.
    /// </summary>
    internal enum WebAction
    {
        Idle,
        Swing,
        WallAttach,
        WebZip,
        Slingshot,
        WebDodge,
        DoubleWebKick,
        EnemyThrow,
        WebGrenade,
        Cocoon,
        Melee,
        Slam,
        CharacterInteraction,
    }

    /// <summary>
    /// Public, so it can appear in public members, which the internal types here cannot.
    /// </summary>
    public enum WidowState
    {
        Idle,
        MeleeCombat,
        PistolCombat,
        BatonCombat,
        WidowsBite,
        Dodge,
        Counter,
        Grapple,
        Takedown,
        SmokeReposition,
        HulkCalming,
        TeamInteraction,
        Dead,
    }

    public enum WidowWeapon
    {
        Unarmed,
        Batons,
        Staff,
        Pistols,
    }

    /// <summary>
    /// Counter, Takedown, Smoke and Grapple also appear in other enums, but each is a separate
    /// value of a separate type.
    /// </summary>
    public enum WidowAttack
    {
        Punch, Elbow, Knee, QuickKick, SpinningKick, Sweep, JumpKick, LowKick, BackKick,
        ArmLock, Counter, Takedown,
        BatonLeft, BatonRight, DoubleBaton, StaffSweep, Bite, BiteGrapple,
        Pistols, Smoke, Grapple,
    }

    public enum ShieldState
    {
        /// <summary>
        /// ON_ARM is zero, so a default ShieldState is ON_ARM.
        /// </summary>
        ON_ARM,
        THROWN,
        RICOCHETING,
        RETURNING,
        STOLEN,
        ON_GROUND,
    }

    /// <summary>
    /// As a struct it is copied by value, and its default has zero distances, zero crowd and all
    /// flags false.
    /// </summary>
    internal struct StarkSituation
    {
        internal float Distance, EnemyHP, EnemyScale, OwnSize;
        internal int Crowd;
        internal bool Incoming, Heavy, EnemyHulk, Clear;
        internal bool Grounded, CanGrab;
    }

    internal enum StarkForm
    {
        Tony,
        NanoDeployment,
        Nanotech,
        HulkbusterDeployment,
        Hulkbuster,
        Dead,
    }

    internal enum StarkState
    {
        TonyIdle,
        DangerDetected,
        SuitActivation,
        IronManGround,
        IronManFlight,
        IronManMelee,
        IronManRanged,
        NanoWeaponShift,
        ShieldDefense,
        HeavyAttack,
        HulkbusterSummon,
        HulkbusterCombat,
        Dead,
        /// <summary>
        /// THOR_OVERCHARGED comes after Dead, so its value is 13, and any ordering test against
        /// Dead treats it as later.
        /// </summary>
        THOR_OVERCHARGED,
    }

    internal enum StarkSound
    {
        Deploy,
        Repulsor,
        Beam,
        Missile,
        Impact,
        Buster,
    }

    internal enum StarkProjectileKind
    {
        Repulsor,
        Cannon,
        Missile,
    }

    /// <summary>
    /// Its default has zero ratios and speed, so a division by MassRatio or HeightRatio would
    /// divide by zero.
    /// </summary>
    internal struct WidowSituation
    {
        internal float Distance, MassRatio, HeightRatio, EnemyHP, EnemySpeed;
        internal int Crowd, Ranged;
        internal bool Threat, HeavyThreat, CanGrapple, Clear, Grounded, Staggered;
    }

    internal enum WidowCalmPhase
    {
        Approach,
        HandContact,
        HULK_CALMED,
        Ended,
    }

    internal enum WidowProjectileKind
    {
        Bullet,
        Bite,
        Smoke,
        Hook,
    }

    internal enum WebMove
    {
        Snare, Blind, Grenade, Trip, Zip, Electric, Swing, Slam,
    }

    internal enum VenomMove
    {
        Claws, ClawFlurry, SymbioteGrab, PredatorLeap, TendrilBarrage,
        Devour, Roar, WallClimb, WallPounce, SymbioteMaul,
    }

    internal enum VenomWeakness
    {
        /// <summary>
        /// None is zero, so a default VenomWeakness means no weakness.
        /// </summary>
        None, Fire, Sonic,
    }

    internal enum TendrilMode
    {
        Idle,
        Reach,
        Hold,
        Spread,
        Retract,
    }

    internal enum SpiderAbilityState
    {
        Idle,
        DoubleWebKick,
        WebEnemyThrow,
        WebCocoon,
    }

    internal enum VfxKind
    {
        Fragment, Butterfly, Rune, Portal, Wisp, Tendril,
    }

    internal enum StrangeState
    {
        NORMAL, REWINDING, AWAKENING, AWAKENED, FINAL_DEAD,
    }

    internal enum StrangeSpell
    {
        Whip, Bands, Shield, Portal, PortalDrop, Illusions, Mirror,
        TimeSlow, Astral, CloakStrike,
    }

    /// <summary>
    /// Hammer and Axe are separate flags, so both, one or neither may be true at once.
    /// </summary>
    internal struct ThorSituation
    {
        internal float Distance, EnemyHP;
        internal int Crowd;
        internal bool Hammer, Axe, Grounded, Clear, Strong, Surrounded;
    }

    internal enum ThorState
    {
        Idle,
        Chase,
        MeleeCombat,
        WeaponThrow,
        LightningCast,
        GodOfThunder,
        FlyingAttack,
        HeavyAttack,
        CharacterInteraction,
        Dead,
    }

    internal enum ThorWeaponState
    {
        HELD, THROWN, FLYING, IMPACT, RETURNING, ON_GROUND, TEMPORARILY_TRANSFERRED,
    }

    internal enum ThorAction
    {
        MjolnirStrike, StormbreakerStrike, Uppercut, AxeSweep, DoubleCombo,
        Punch, Kick, MjolnirThrow, StormbreakerThrow, LightningStrike,
        ChainLightning, LightningAoE, GodOfThunder, FlyingHammerStrike, StormbreakerHeavy,
    }

    /// <summary>
    /// Values count from zero in this order, so SpiderMan is 0, Hulk is 6, Venom is 18 and
    /// DoctorStrange is 19.
    /// </summary>
    internal enum WobblerForm
    {
        SpiderMan, IronSpider, CaptainAmerica, Hawkeye, BlackWidow, Banner, Hulk,
        Tony, IronMan, Hulkbuster, Thor, Loki, Chitauri, BannerTorn, Maestro,
        Minister, GravityPolice, Wolverine, Venom, DoctorStrange,
    }

    internal enum WolverineMove
    {
        Slash, Backhand, DoubleSlash, Lunge, Pounce,
        CounterQuick, CounterDouble, CounterCross,
        ClawRush, PredatorTakedown, XSlash, GiantHunter,
    }

    /// <summary>
    /// The seven zones are numbered 0 to 6, Head through RightLeg.
    /// </summary>
    internal enum WolverineZone
    {
        Head, Chest, Back, LeftArm, RightArm, LeftLeg, RightLeg,
    }

    internal enum SurfaceArrival
    {
        Continue, Attach, Release,
    }
}
