using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MarvelPrototype.GreenGoblin
{
    internal static class RhinoRules
    {
        private static bool migrate;

        internal static void Bind(ConfigFile c)
        {
            var version = c.Bind("Rhino", "ConfigVersion", 1, "Internal: version of the [Rhino] defaults (do not edit).");
            migrate = version.Value < 4;
            version.Value = 4;
            Health = F(c, "Rhino", "Health", Health, "Rhino HP (native TABS health).", 300f, 30000f, 3400f);
            if (migrate && (Mathf.Abs(Health - 4200f) < 1f || Mathf.Abs(Health - 7000f) < 1f))
            {
                Health = 9000f;
                c.Bind("Rhino", "Health", Health).Value = Health;
            }
            Cost = (int)F(c, "Rhino", "Cost", Cost, "Placement cost.", 100f, 60000f);
            Height = F(c, "Rhino", "HeightMeters", Height, "Model height in metres (1.5x the original 2.2 m).", 1.6f, 5f, 2.2f);
            WalkSpeed = F(c, "Rhino", "WalkSpeed", WalkSpeed, "Walking speed, m/s.", 0.8f, 5f, 2.3f);
            RunSpeed = F(c, "Rhino", "RunSpeed", RunSpeed, "Running speed, m/s.", 2f, 9f, 5.2f);
            TurnRate = F(c, "Rhino", "TurnRate", TurnRate, "Turn rate when slow, degrees/s.", 30f, 400f, 150f);
            ChargeTurnRate = F(c, "Rhino", "ChargeTurnRate", ChargeTurnRate, "Turn rate while charging, degrees/s.", 0f, 120f, 32f);
            ChargeSpeed = F(c, "Rhino", "ChargeSpeed", ChargeSpeed, "Top speed of Rhino Charge, m/s.", 5f, 22f, 13f);
            ChargeAccel = F(c, "Rhino", "ChargeAcceleration", ChargeAccel, "Charge acceleration, m/s^2.", 2f, 30f, 9f);
            ChargeSeconds = F(c, "Rhino", "ChargeMaxSeconds", ChargeSeconds, "Longest charge run before braking.", 0.6f, 5f);
            ChargeDistance = F(c, "Rhino", "ChargeMaxDistance", ChargeDistance, "Longest charge run, m.", 5f, 50f, 24f);
            ChargeCooldown = F(c, "Rhino", "ChargeCooldown", ChargeCooldown, "Seconds between charges.", 2f, 40f);
            ChargeDamage = F(c, "Rhino", "ChargeDamage", ChargeDamage, "Damage at full charge speed (scaled by the speed reached).", 10f, 2000f, 260f);
            ChargeKnock = F(c, "Rhino", "ChargeKnockback", ChargeKnock, "Knockback speed given to a normal-mass enemy at full charge, m/s.", 1f, 30f);
            HookDamage = F(c, "Rhino", "HeavyHookDamage", HookDamage, "Heavy Hook damage.", 5f, 1500f, 135f);
            SmashDamage = F(c, "Rhino", "OverheadSmashDamage", SmashDamage, "Overhead Smash damage.", 5f, 1500f, 170f);
            UppercutDamage = F(c, "Rhino", "HornUppercutDamage", UppercutDamage, "Horn Uppercut damage.", 5f, 1500f, 150f);
            StompDamage = F(c, "Rhino", "StompDamage", StompDamage, "Stomp shockwave damage.", 0f, 800f, 70f);
            StompRadius = F(c, "Rhino", "StompRadius", StompRadius, "Stomp shockwave radius, m.", 0.5f, 8f, 3.2f);
            BashDamage = F(c, "Rhino", "ShoulderBashDamage", BashDamage, "Shoulder Bash damage.", 5f, 1000f, 95f);
            LeapDamage = F(c, "Rhino", "LeapSlamDamage", LeapDamage, "Damage of the ground slam after catching a flying target.", 10f, 3000f, 320f);
            LeapCooldown = F(c, "Rhino", "LeapCooldown", LeapCooldown, "Seconds between leaps.", 2f, 40f);
            LeapRange = F(c, "Rhino", "LeapRange", LeapRange, "Longest horizontal leap toward a flying target, m.", 3f, 30f);
            LeapHeight = F(c, "Rhino", "LeapHeight", LeapHeight, "Highest flying target he leaps for (above the ground), m.", 2f, 25f);
            HeavyMass = F(c, "Rhino", "HeavyTargetMass", HeavyMass, "Targets heavier than this (sum of rigidbody masses) resist knockback and can stop a charge.", 200f, 100000f);
            WallStun = F(c, "Rhino", "WallStunSeconds", WallStun, "How long Rhino is dazed after hitting a wall during a charge.", 0.2f, 5f);
            RageBelow = F(c, "Rhino", "RageBelowHealth", RageBelow, "Rage starts below this fraction of max HP (0 = never).", 0f, 0.9f);
            RageDamage = F(c, "Rhino", "RageDamageMultiplier", RageDamage, "Melee damage multiplier in rage.", 1f, 2f);
            RageSpeed = F(c, "Rhino", "RageSpeedMultiplier", RageSpeed, "Acceleration/decision speed multiplier in rage.", 1f, 1.6f);
        }

        private static float F(ConfigFile c, string s, string key, float v, string text, float lo, float hi, float oldDefault = float.NaN)
        {
            var entry = c.Bind(s, key, v, new ConfigDescription(text, new AcceptableValueRange<float>(lo, hi)));
            if (migrate && !float.IsNaN(oldDefault) && Mathf.Abs(entry.Value - oldDefault) < 0.0001f)
            {
                entry.Value = v;
            }
            return Mathf.Clamp(entry.Value, lo, hi);
        }

        internal static float Health = 9000f;
        internal static float Height = 3.3f;
        internal static float Size = 1.8f;
        internal static int Cost = 5200;
        internal static float WalkSpeed = 3f;
        internal static float RunSpeed = 6.5f;
        internal static float TurnRate = 130f;
        internal static float ChargeTurnRate = 30f;
        internal static float ChargeSpeed = 15f;
        internal static float ChargeAccel = 10f;
        internal static float ChargeSeconds = 2.4f;
        internal static float ChargeDistance = 30f;
        internal static float ChargeCooldown = 7.5f;
        internal static float ChargeMinRange = 8f;
        internal static float ChargeDamage = 550f;
        internal static float ChargeKnock = 11f;
        internal static float HookDamage = 320f;
        internal static float SmashDamage = 400f;
        internal static float UppercutDamage = 350f;
        internal static float StompDamage = 160f;
        internal static float StompRadius = 4f;
        internal static float BashDamage = 230f;
        internal static float LeapDamage = 550f;
        internal static float LeapCooldown = 7f;
        internal static float LeapRange = 16f;
        internal static float LeapHeight = 11f;
        internal static float HeavyMass = 1500f;
        internal static float WallStun = 1.8f;
        internal static float RageBelow = 0.35f;
        internal static float RageDamage = 1.2f;
        internal static float RageSpeed = 1.12f;
        internal static float KnockResist = 0.25f;
    }

    [DefaultExecutionOrder(950)]
    public sealed class ScorpionTailDriver : MonoBehaviour
    {
        internal ScorpionTail Tail;

        private void LateUpdate()
        {
            if (Tail != null)
            {
                Tail.Step(Mathf.Max(Time.deltaTime, 0.001f));
            }
        }
    }
}
