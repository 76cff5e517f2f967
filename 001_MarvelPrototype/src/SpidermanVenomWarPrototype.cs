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

    /// <summary>
    /// Public, because public MarvelCharacter and interaction members expose it.
    /// </summary>
    public enum MarvelCharacterID
    {
        SpiderMan, CaptainAmerica, Hawkeye, BlackWidow, BannerHulk, TonyStark, Thor,
        Loki, Maestro, Wolverine, Venom, DoctorStrange, Galactus,
    }

    /// <summary>
    /// Public for IronPhaseClock.Phase. Inactive is zero, so a new clock starts inactive.
    /// </summary>
    public enum IronPhase
    {
        Inactive, IronSpiderTransform, IronSpiderCombat, FinalRampage, Dead,
    }

    /// <summary>
    /// None is zero, so an unset move reads as no move.
    /// </summary>
    internal enum GalactusMove
    {
        None, CosmicFist, Sweep, Stomp, CosmicBeam, GrabThrow, Absorb, CosmicWrath,
    }

    internal enum GalactusPhase
    {
        Windup, Strike, Recover,
    }

    /// <summary>
    /// The grab moves run from GrabThrow to GroupPickup, since HulkRules.IsGrab tests that range;
    /// the strikes come before it.
    /// </summary>
    internal enum HulkMove
    {
        Punch, LeftPunch, Backhand, DoubleFist, Smash, SuperJump, GroundChunk, Charge,
        GrabThrow, EnemyIntoEnemy, GroupThrow, ThrowUpPunch, GrabPunch, GrabGroundSmash, LokiSlam, EnemyClub, GroupPickup,
    }

    internal enum HulkState
    {
        BannerLocomotion, BannerDeath, Transforming,
        HulkIdle, HulkChase, HulkMelee, HulkGrab, HulkJump, HulkSmash, HulkCharge, HulkChunk, HulkSlam, HulkThrow,
        Dead,
    }

    /// <summary>
    /// The six values 0 to 5 index the generated clips.
    /// </summary>
    internal enum HulkSound
    {
        Roar, Smash, Throw, Impact, Rip, Thud,
    }

    internal struct HulkSituation
    {
        internal float Distance, EnemyHealth;
        internal int Crowd;
        internal bool CanGrab, Grounded, Clear;
    }

    internal struct HulkStrikePose
    {
        internal RigPoint Point, Velocity;
        internal bool Contact;
    }

    /// <summary>
    /// The ten values stay below 10, the size of the per-kind cooldown array.
    /// </summary>
    internal enum HawkeyeArrowKind
    {
        Normal, Explosive, Shock, Smoke, Grapple, Sonic, Acid, Cluster, ClusterCharge, WebCombo,
    }

    /// <summary>
    /// Exactly six values, used in turn in this order.
    /// </summary>
    internal enum HawkeyeMeleeMove
    {
        ShortCombo, QuickKick, ArrowJab, Knee, BowSwing, BowStrike,
    }

    /// <summary>
    /// Idle is zero, so a new clock starts idle.
    /// </summary>
    internal enum HawkeyeState
    {
        Idle, CloseCombat, RangedCombat, Dodging, Reposition, GrappleRetreat, TeamCombo,
    }

    /// <summary>
    /// The four values 0 to 3 index the cached clips.
    /// </summary>
    internal enum HawkeyeSound
    {
        Bow, Impact, Shock, Sonic,
    }

    internal struct HawkeyeSituation
    {
        internal float Distance, EnemyHealth, OwnHealth;
        internal int RangedEnemies, Crowd;
        internal bool Strong, UnderFire, PreparingAttack;
    }

    /// <summary>
    /// Values run 0 to N-1 with no gaps or aliases, because every value indexes a generated clip.
    /// </summary>
    internal enum HeroSound
    {
        Snikt, Slash, Growl, VenomRoar, Bite, Shield, Rewind, Portal, Flutter, Whip, Awaken,
    }

    /// <summary>
    /// Idle is zero, so a new clock is free; every value stays below 16, the size of the
    /// per-state cooldown array.
    /// </summary>
    internal enum LokiState
    {
        Idle, StaffMelee, StaffRanged, EnergyBeam, ExplosiveShot, Telekinesis, MindControl,
        CreateLokiClones, CreateEnemyClone, DecoySwap, MagicReposition, ChitauriUltimate, Stunned, Dead,
    }

    /// <summary>
    /// Soldier, Chariot and Leviathan are 2, 3 and 4, as the invasion clock casts them; the five
    /// values index the summon budget.
    /// </summary>
    internal enum LokiSummonKind
    {
        Illusion, EnemyCopy, Soldier, Chariot, Leviathan,
    }

    internal struct LokiSituation
    {
        internal float Distance, MeleeReach, BattleTime, Health;
        internal int Enemies, Heavy, Clones, Copies, Crowd, Variation;
        internal bool Strong, Thor, Incoming, Reposition, CanMind, CanCopy, CanLift, CanObject, Clear;
    }

    internal enum MaestroMove
    {
        Cannon, GroundSmash, ThunderClap, GrabSlam, EnemyThrow, SuperJump, Charge,
        DoubleFist, RightPunch, LeftPunch, Hook, Uppercut, Backhand,
    }

    /// <summary>
    /// Personal, the seated throne phase, is zero, so the clock starts in it.
    /// </summary>
    internal enum MaestroPhase
    {
        Personal, StandingToMount, Mounting, WarDogRider, Dismounting, PersonalCombat, RadiationOverload, Dead,
    }

    /// <summary>
    /// Four values, 0 to 3, because the summon budget and blueprint arrays have four slots.
    /// </summary>
    internal enum MaestroTroop
    {
        WarDog, GiantWarDog, Minister, GravityPolice,
    }

    internal enum MaestroProjectileKind
    {
        Cannon, Fire, Gravity,
    }

    internal enum InfectionVerdict
    {
        Allowed, ImmuneStrange, UnknownCost, TooExpensive, AlreadyHost, Illusion, NotAlive, NotOriginalVenom, CapReached,
    }

    internal enum InfectionRoute
    {
        LastHost, VenomKill,
    }

    /// <summary>
    /// Idle is zero, so a new clock starts idle.
    /// </summary>
    internal enum CaptainState
    {
        Idle, MeleeCombat, PistolCombat, TakingCover,
        ShieldThrow, ShieldReturn, ShieldBlock, ShieldBash, ShieldCharge, ShieldStolen,
        Dodging, SpecialInteraction, CaptainMjolnirMode,
    }

    internal struct CaptainThrowPose
    {
        internal float X, Y, Z, VX, VY, VZ;
    }

    internal enum HandGesture
    {
        Relaxed, Closed, Mudra,
    }

    internal enum EffectsQuality
    {
        Low, Medium, High,
    }

    internal enum LethalResult
    {
        Ignore, Rewind, Awaken, Die,
    }

    /// <summary>
    /// Idle is zero, so a new cloak starts idle.
    /// </summary>
    internal enum CloakMode
    {
        Idle, Billow, Guard, Strike,
    }

    internal struct ArmourSleeve
    {
        internal RigPoint Center, Scale, Up;
    }

    /// <summary>
    /// Values are the 15 body role numbers of NativeCostumeRules.Bone, so each shoulder and hip is
    /// followed by the next limb of its chain.
    /// </summary>
    internal enum Limb
    {
        Pelvis, Torso, Head, LShoulder, LElbow, LHand, RShoulder, RElbow, RHand,
        LHip, LKnee, LFoot, RHip, RKnee, RFoot,
    }
}
