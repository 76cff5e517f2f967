/*
 * Holds the Green Goblin's tunable numbers and a few pure math helpers that the rest of the mod
 * shares. Bind overwrites the static fields from a BepInEx config file, using each field's current
 * value as the default, so it has to run before any code reads them. Const fields, and static
 * fields that Bind never touches, keep the values written here. Finite rejects NaN and infinite
 * values, LobTime picks a flight time from a distance, Launch turns a flight time into a start
 * velocity, and Falloff scales blast damage by distance.
 */
using UnityEngine;
using BepInEx.Configuration;

namespace MarvelPrototype.GreenGoblin
{
    internal static class GoblinRules
    {
        /// <summary>
        /// Ground-phase unit stats; Bind overrides Health, Speed and Cost, but Mass and Size are
        /// never bound and keep these values.
        /// </summary>
        internal static float Health = 1800f;
        internal static float Speed = 1.3f;
        internal static float Mass = 1.1f;
        internal static float Size = 1f;
        internal static int Cost = 3600;

        /// <summary>
        /// The glider has its own health pool, separate from the Goblin's Health.
        /// </summary>
        internal static float GliderHealth = 900f;
        /// <summary>
        /// Fraction from 0 to 1 of the Goblin's in-flight damage that is also applied to the
        /// glider, for example 0.35 of a 100-point hit gives 35 to the glider.
        /// </summary>
        internal static float GliderDamageShare = 0.35f;
        /// <summary>
        /// Const, but Bind also uses it as the upper limit of the BombFuse and
        /// GroundMeleeMultiplier ranges, so changing it also widens or narrows what those settings
        /// accept.
        /// </summary>
        internal const float OrbitRadius = 10f;
        /// <summary>
        /// Besides deck clearance, LobTime uses this value as the base time for airborne throws.
        /// </summary>
        internal const float MinDeckClearance = 0.45f;
        internal const float MaxAltitude = 9f;
        internal const float FallRecoverSeconds = 2.6f;
        internal const float OutOfBoundsSeconds = 6f;
        internal static float FlightHeight = 4.6f;       // glider deck above ground
        internal static float FlightSpeed = 9.5f;
        internal static float DiveSpeed = 15f;
        internal static float DiveCooldown = 6.5f;
        internal static float DiveDamage = 120f;

        internal static float BombDamage = 210f;
        internal static float BombRadius = 3.2f;
        internal static float BombForce = 8.5f;
        internal static float BombCooldown = 1.7f;
        internal static float BombFuse = 2.6f;
        internal static float BombDiameter = 0.3f;
        internal static int MaxBombs = 5;

        internal static float BladeDamage = 150f;
        internal static float BladeCooldown = 7f;
        internal static float BladeSpeed = 19f;

        internal static float GunDamage = 14f;
        internal static float GunInterval = 0.11f;
        internal static float GunBurstCooldown = 4.5f;
        internal static float GunRange = 24f;
        internal static int GunBurst = 8;

        internal static float GroundMeleeMultiplier = 2.2f;
        internal static float PounceDamage = 140f;
        internal static float PounceCooldown = 4.5f;
        internal static float GroundBombCooldown = 4f;
        internal static float GliderSpan = 1.9f;        // glider wingspan of a normal-size Goblin

        /// <summary>
        /// Scales the configured span by the unit's scale, for example GliderSpan 1.9 and unitScale
        /// 0.71 give 1.9 / 1.35 ≈ 1.41.
        /// </summary>
        internal static float GliderScale(float unitScale) { return GliderSpan / 1.35f * unitScale / 0.71f; }

        /// <summary>
        /// BepInEx clamps each entry to its AcceptableValueRange, so a hand-edited config outside
        /// the range is pulled back to the nearest limit. GunInterval, GunRange, GunBurst,
        /// BombDiameter, BladeSpeed, GroundBombCooldown and MaxAltitude are not read from config
        /// here.
        /// </summary>
        internal static void Bind(ConfigFile c)
        {
            Health = c.Bind("GreenGoblin", "Health", Health, new ConfigDescription("Green Goblin HP (native TABS health).", new AcceptableValueRange<float>(100, 20000))).Value;
            Cost = c.Bind("GreenGoblin", "Cost", Cost, new ConfigDescription("Placement cost.", new AcceptableValueRange<int>(100, 50000))).Value;
            Speed = c.Bind("GreenGoblin", "GroundSpeed", Speed, new ConfigDescription("Native TABS movement multiplier (ground phase).", new AcceptableValueRange<float>(0.5f, 3f))).Value;
            GliderHealth = c.Bind("GreenGoblin", "GliderHealth", GliderHealth, new ConfigDescription("Separate glider durability.", new AcceptableValueRange<float>(50, 20000))).Value;
            GliderDamageShare = c.Bind("GreenGoblin", "GliderDamageShare", GliderDamageShare,
                new ConfigDescription("Part of the damage the Goblin takes in flight that the glider also takes (0 = only direct hits on the glider). The Goblin always takes his own damage in full.",
                    new AcceptableValueRange<float>(0f, 1f))).Value;
            FlightHeight = c.Bind("GreenGoblin", "FlightHeight", FlightHeight, new ConfigDescription("Cruise height of the glider deck above the ground, m.", new AcceptableValueRange<float>(2f, 9f))).Value;
            GliderSpan = c.Bind("GreenGoblin", "GliderSpan", GliderSpan, new ConfigDescription("Glider wingspan for a normal-sized Goblin, m.", new AcceptableValueRange<float>(1f, 4f))).Value;
            FlightSpeed = c.Bind("GreenGoblin", "FlightSpeed", FlightSpeed, new ConfigDescription("Cruise speed, m/s.", new AcceptableValueRange<float>(3, 25))).Value;
            DiveSpeed = c.Bind("GreenGoblin", "DiveSpeed", DiveSpeed, new ConfigDescription("Dive speed, m/s.", new AcceptableValueRange<float>(5, 30))).Value;
            DiveCooldown = c.Bind("GreenGoblin", "DiveCooldown", DiveCooldown, new ConfigDescription("Seconds between dives.", new AcceptableValueRange<float>(1, 60))).Value;
            DiveDamage = c.Bind("GreenGoblin", "DiveDamage", DiveDamage, new ConfigDescription("Ramming/kick damage to each enemy touched during a dive.", new AcceptableValueRange<float>(0, 5000))).Value;
            BombDamage = c.Bind("GreenGoblin", "BombDamage", BombDamage, new ConfigDescription("Pumpkin bomb damage at the centre (falls to 40% at the edge).", new AcceptableValueRange<float>(0, 10000))).Value;
            BombRadius = c.Bind("GreenGoblin", "BombRadius", BombRadius, new ConfigDescription("Pumpkin bomb blast radius, m.", new AcceptableValueRange<float>(0.5f, 12))).Value;
            BombForce = c.Bind("GreenGoblin", "BombKnockback", BombForce, new ConfigDescription("Knockback velocity change at the centre, m/s.", new AcceptableValueRange<float>(0, 30))).Value;
            BombCooldown = c.Bind("GreenGoblin", "BombCooldown", BombCooldown, new ConfigDescription("Seconds between bomb throws (flight).", new AcceptableValueRange<float>(0.3f, 30))).Value;
            BombFuse = c.Bind("GreenGoblin", "BombFuse", BombFuse, new ConfigDescription("Bombs explode on impact or after this many seconds.", new AcceptableValueRange<float>(0.5f, OrbitRadius))).Value;
            MaxBombs = c.Bind("GreenGoblin", "MaxBombsInAir", MaxBombs, new ConfigDescription("Bombs one Goblin may have in the air at once.", new AcceptableValueRange<int>(1, 20))).Value;
            BladeDamage = c.Bind("GreenGoblin", "BladeDamage", BladeDamage, new ConfigDescription("Razor bat damage per enemy (pierces up to 3).", new AcceptableValueRange<float>(0, 5000))).Value;
            BladeCooldown = c.Bind("GreenGoblin", "BladeCooldown", BladeCooldown, new ConfigDescription("Seconds between razor bat throws.", new AcceptableValueRange<float>(1, 60))).Value;
            GunDamage = c.Bind("GreenGoblin", "GliderGunDamage", GunDamage, new ConfigDescription("Damage per glider gun round.", new AcceptableValueRange<float>(0, 1000))).Value;
            GunBurstCooldown = c.Bind("GreenGoblin", "GliderGunCooldown", GunBurstCooldown, new ConfigDescription("Seconds between glider gun bursts.", new AcceptableValueRange<float>(0.5f, 60))).Value;
            GroundMeleeMultiplier = c.Bind("GreenGoblin", "GroundMeleeMultiplier", GroundMeleeMultiplier, new ConfigDescription("Native fist damage multiplier after the glider is lost.", new AcceptableValueRange<float>(1, OrbitRadius))).Value;
            PounceDamage = c.Bind("GreenGoblin", "PounceDamage", PounceDamage, new ConfigDescription("Ground phase leaping strike damage.", new AcceptableValueRange<float>(0, 5000))).Value;
            PounceCooldown = c.Bind("GreenGoblin", "PounceCooldown", PounceCooldown, new ConfigDescription("Seconds between ground leaping strikes.", new AcceptableValueRange<float>(1, 60))).Value;
        }

        /// <summary>
        /// True only if none of the three components is NaN or infinite; GoblinVfx.Spawn uses this
        /// to refuse effects at invalid positions.
        /// </summary>
        internal static bool Finite(Vector3 v) { return !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z) && !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z); }
        internal static bool Finite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }

        internal static Vector3 Launch(Vector3 from, Vector3 to, float time, float g)
        {
            // The time floor of 0.05 s keeps the divisions below from dividing by zero or blowing
            // up.
            time = Mathf.Max(0.05f, time);
            Vector3 span = to - from;
            // Solves span = v·t + ½·g·t² per axis, with g as signed vertical acceleration and none
            // horizontally: from (0,0,0) to (6,0,0) over t = 1 with g = -9.81 gives (6, 4.905, 0).
            return new Vector3(span.x / time, (span.y - .5f * g * time * time) / time, span.z / time);
        }

        internal static float LobTime(float distance, bool airborne)
        {
            // Longer distances get longer flights: in the air 10 m gives 0.45 + 0.45 = 0.9 s (kept
            // within 0.5–1.35 s), on the ground 10 m gives 0.55 + 0.6 = 1.15 s (kept within
            // 0.6–1.4 s).
            return airborne ? Mathf.Clamp(MinDeckClearance + distance * 0.045f, 0.5f, 1.35f)
                            : Mathf.Clamp(0.55f + distance * 0.06f, 0.6f, 1.4f);
        }

        internal static float Falloff(float distance, float radius)
        {
            // Linear from full strength at the centre to 40% at the edge, zero at or beyond the
            // radius: distance 1.6 in radius 3.2 gives Lerp(1, 0.4, 0.5) = 0.7.
            return distance >= radius ? 0f : Mathf.Lerp(1f, 0.4f, distance / radius);
        }
    }
}
