/*
 * Holds Galactus balance values as static fields that other code reads, backed by BepInEx config
 * entries. Bind registers each entry with a default and an acceptable range, copies them into the
 * fields through Read, and hooks the file's SettingChanged event so later edits re-copy them. Read
 * clamps each value itself rather than relying on the declared ranges.
 */
using System;
using BepInEx.Configuration;

namespace MarvelPrototype
{
    // Externalised balance knobs in the standard BepInEx config (<game>/BepInEx/config/<guid>.cfg),
    // edit-while-running. Values are clamped into sane ranges.
    internal static class GalactusConfig
    {
        /// <summary>
        /// These defaults match the Bind defaults and are what callers see until Bind runs.
        /// </summary>
        internal static float Height = 60f;
        internal static float Health = 90000f;
        internal static float DamageScale = 1f;
        internal static float CooldownScale = 1f;
        internal static float WalkSpeed = 3.4f;
        internal static float TurnRate = 24f;
        internal static float EnergyMax = 100f;
        internal static float EnergyRegen = 1.5f;
        internal static int   Cost = 100000;

        /// <summary>
        /// The entries stay null until Bind assigns them, and Read dereferences every one, so Read
        /// is only safe to call from Bind after all entries are created.
        /// </summary>
        private static ConfigEntry<float> height, health, damage, cooldown, walk, turn, energyMax, energyRegen;
        private static ConfigEntry<int> cost;

        internal static void Bind(ConfigFile c)
        {
            height = c.Bind("Galactus", "HeightMeters", 60f, new ConfigDescription(
                "Standing height in game metres (a Wobbler is ~1.7 m). Native rig, AI targeting and hit volumes scale with it.",
                new AcceptableValueRange<float>(25f, 90f)));
            health = c.Bind("Galactus", "Health", 90000f, new ConfigDescription(
                "Hit points.", new AcceptableValueRange<float>(5000f, 1000000f)));
            cost = c.Bind("Galactus", "Cost", 100000, new ConfigDescription(
                "Placement cost. Above 10 000 he cannot be infected by Venom (mod rule).", new AcceptableValueRange<int>(1000, 500000)));
            damage = c.Bind("Galactus", "DamageMultiplier", 1f, new ConfigDescription(
                "Multiplier for every Galactus attack.", new AcceptableValueRange<float>(0.25f, 4f)));
            cooldown = c.Bind("Galactus", "CooldownMultiplier", 1f, new ConfigDescription(
                "Multiplier for every Galactus ability cooldown (higher = slower).", new AcceptableValueRange<float>(0.5f, 3f)));
            walk = c.Bind("Galactus", "WalkSpeed", 3.4f, new ConfigDescription(
                "Ground speed at 60 m height, m/s (scaled with height). Steps are planted, so this sets the step cadence.", new AcceptableValueRange<float>(1f, 8f)));
            turn = c.Bind("Galactus", "TurnRateDegrees", 24f, new ConfigDescription(
                "Maximum turn rate, degrees per second.", new AcceptableValueRange<float>(6f, 90f)));
            energyMax = c.Bind("Galactus", "CosmicEnergyMax", 100f, new ConfigDescription(
                "Cosmic energy pool used by the beam, grab-throw and Cosmic Wrath; Absorb refills it.", new AcceptableValueRange<float>(20f, 500f)));
            energyRegen = c.Bind("Galactus", "CosmicEnergyRegen", 1.5f, new ConfigDescription(
                "Passive cosmic energy per second.", new AcceptableValueRange<float>(0f, 20f)));
            // This initial copy makes the fields reflect values already saved in the file, not
            // just the defaults.
            Read();
            // Any setting change in this file reloads all nine values, not only the one edited.
            // The handler is never removed, so calling Bind twice would attach a second one.
            c.SettingChanged += (s, a) => Read();
        }

        private static void Read()
        {
            Height = Clamp(height.Value, 25f, 90f);
            Health = Clamp(health.Value, 5000f, 1000000f);
            // The clamp is inline here because Clamp takes floats. For example, a saved 600000
            // becomes 500000.
            Cost = Math.Max(1000, Math.Min(500000, cost.Value));
            DamageScale = Clamp(damage.Value, 0.25f, 4f);
            CooldownScale = Clamp(cooldown.Value, 0.5f, 3f);
            WalkSpeed = Clamp(walk.Value, 1f, 8f);
            TurnRate = Clamp(turn.Value, 6f, 90f);
            EnergyMax = Clamp(energyMax.Value, 20f, 500f);
            EnergyRegen = Clamp(energyRegen.Value, 0f, 20f);
        }

        /// <summary>
        /// NaN fails every comparison, so it is mapped to the lower bound explicitly. For example,
        /// Clamp(NaN, 25, 90) gives 25 and Clamp(120, 25, 90) gives 90.
        /// </summary>
        private static float Clamp(float v, float a, float b) => float.IsNaN(v) ? a : Math.Max(a, Math.Min(b, v));
    }
}
