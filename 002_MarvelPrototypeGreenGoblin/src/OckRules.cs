/*
 * Holds Doctor Octopus's tuning numbers as mutable static fields that other code reads directly.
 * Bind overwrites most of them from a BepInEx config file, passing each field's current value as
 * the default, so an entry missing from the file is written with the coded number. Each value is
 * read once through .Value, so editing the file after Bind does not change these fields.
 */
using BepInEx.Configuration;

namespace MarvelPrototype.GreenGoblin
{
    // Doctor Octopus's balance. The arms carry him (LiftHeight above the
    // ground); the main values are bound to the mod's config file.
    internal static class OckRules
    {
        /// <summary>
        /// These coded numbers are what readers see until Bind runs, and they remain the defaults
        /// Bind offers.
        /// </summary>
        internal static float Health = 2200f;
        /// <summary>
        /// Bind never sets Size, so it stays 0.78 whatever the config file holds.
        /// </summary>
        internal static float Size = 0.78f;
        internal static float WalkSpeed = 3.2f;    // body speed on the arms
        internal static float LiftHeight = 4.0f;   // soles above the ground
        internal static int Cost = 4200;

        internal static float PunchDamage = 110f;     // Tentacle Punch
        internal static float PunchCooldown = 1.6f;
        internal static float SweepDamage = 85f;      // Tentacle Sweep
        internal static float SweepCooldown = 4.5f;
        internal static float SmashDamage = 150f;     // Ground Smash AoE
        /// <summary>
        /// SmashRadius is not read from the config file, unlike SmashDamage and SmashCooldown.
        /// </summary>
        internal static float SmashRadius = 2.2f;
        internal static float SmashCooldown = 5.5f;
        internal static float ThrustDamage = 190f;    // Impale/Thrust
        internal static float ThrustCooldown = 6f;
        internal static float GrabCooldown = 4.5f;    // Grab and Throw
        /// <summary>
        /// ThrowSpeed and, below, PushCooldown, GrabMaxHeight, GrabSeconds and GrabMaxForce are not
        /// bound, so only a code change alters them.
        /// </summary>
        internal static float ThrowSpeed = 11f;
        internal static float SlamDamage = 220f;      // Double Tentacle Slam
        internal static float SlamCooldown = 11f;
        internal static float PushDamage = 45f;       // Emergency Push
        internal static float PushCooldown = 4f;
        internal static float InterceptCooldown = 0.9f;
        internal static float GrabMaxMass = 800f;     // heaviest he lifts
        internal static float GrabMaxHeight = 3.8f;
        internal static float GrabSeconds = 5f;
        internal static float GrabMaxForce = 9000f;

        /// <summary>
        /// Call this before anything reads the fields. On a first run it creates every
        /// DoctorOctopus entry; after that the file's values win over the defaults passed in.
        /// </summary>
        internal static void Bind(ConfigFile c)
        {
            // The AcceptableValueRange makes BepInEx clamp an out-of-range file value, so a Health
            // of 50 in the file comes back as 100.
            Health = c.Bind("DoctorOctopus", "Health", Health, new ConfigDescription("Otto Octavius HP (native TABS health; he stays a vulnerable human).", new AcceptableValueRange<float>(100f, 20000f))).Value;
            Cost = c.Bind("DoctorOctopus", "Cost", Cost, new ConfigDescription("Placement cost.", new AcceptableValueRange<int>(100, 50000))).Value;
            LiftHeight = c.Bind("DoctorOctopus", "LiftHeight", LiftHeight,
                new ConfigDescription("How high the arms carry him: his soles above the ground, m.", new AcceptableValueRange<float>(0.3f, 6f))).Value;
            WalkSpeed = c.Bind("DoctorOctopus", "WalkSpeed", WalkSpeed,
                new ConfigDescription("Body speed while walking on the arms, m/s.", new AcceptableValueRange<float>(0.5f, 10f))).Value;
            // From here on the entries carry only a description string with no range, so any float
            // in the file is taken as is, including zero or negative values.
            PunchDamage = c.Bind("DoctorOctopus", "PunchDamage", PunchDamage, "Tentacle Punch damage.").Value;
            PunchCooldown = c.Bind("DoctorOctopus", "PunchCooldown", PunchCooldown, "Seconds.").Value;
            SweepDamage = c.Bind("DoctorOctopus", "SweepDamage", SweepDamage, "Tentacle Sweep damage per enemy.").Value;
            SweepCooldown = c.Bind("DoctorOctopus", "SweepCooldown", SweepCooldown, "Seconds.").Value;
            SmashDamage = c.Bind("DoctorOctopus", "SmashDamage", SmashDamage, "Ground Smash damage at the claw (40% in the radius).").Value;
            SmashCooldown = c.Bind("DoctorOctopus", "SmashCooldown", SmashCooldown, "Seconds.").Value;
            ThrustDamage = c.Bind("DoctorOctopus", "ThrustDamage", ThrustDamage, "Impale/Thrust damage.").Value;
            ThrustCooldown = c.Bind("DoctorOctopus", "ThrustCooldown", ThrustCooldown, "Seconds.").Value;
            GrabCooldown = c.Bind("DoctorOctopus", "GrabCooldown", GrabCooldown, "Grab and Throw cooldown, seconds.").Value;
            SlamDamage = c.Bind("DoctorOctopus", "SlamDamage", SlamDamage, "Double Tentacle Slam damage.").Value;
            SlamCooldown = c.Bind("DoctorOctopus", "SlamCooldown", SlamCooldown, "Seconds.").Value;
            PushDamage = c.Bind("DoctorOctopus", "PushDamage", PushDamage, "Emergency Push damage.").Value;
            GrabMaxMass = c.Bind("DoctorOctopus", "GrabMaxMass", GrabMaxMass, "Heaviest enemy (sum of rigidbody masses) the arms will lift and throw.").Value;
            InterceptCooldown = c.Bind("DoctorOctopus", "InterceptCooldown", InterceptCooldown, "Seconds between projectile intercepts.").Value;
        }
    }
}
