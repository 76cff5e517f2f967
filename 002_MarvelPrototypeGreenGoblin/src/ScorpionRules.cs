using BepInEx.Configuration;
using UnityEngine;

namespace MarvelPrototype.GreenGoblin
{
    // A tunable still holding an early build's default takes the current default;
    // anything the player changed stays.
    internal static class ScorpionRules
    {
        static bool migrate;

        internal static void Bind(ConfigFile c)
        {
            var v = c.Bind("Scorpion", "ConfigVersion", 1,
                "Internal: version of the [Scorpion] defaults (do not edit).");
            migrate = v.Value < 2;
            v.Value = 2;
            Health = F(c, "Scorpion", "Health", Health, "Scorpion HP (native TABS health).", 200f, 20000f, 2600f);
            Cost = (int)F(c, "Scorpion", "Cost", Cost, "Placement cost.", 100f, 60000f);
            Height = F(c, "Scorpion", "HeightMeters", Height, "Model height in metres (a bit over a normal unit; far below Rhino and Hulk).", 1.5f, 3f);
            WalkSpeed = F(c, "Scorpion", "WalkSpeed", WalkSpeed, "Walking speed, m/s.", 1f, 6f);
            RunSpeed = F(c, "Scorpion", "RunSpeed", RunSpeed, "Running speed, m/s.", 2f, 12f);
            TailLength = F(c, "Scorpion", "TailLength", TailLength, "Tail chain length from the socket to the stinger, m (plates are repeated, never stretched).", 2.5f, 7f);
            TailReachSpeed = F(c, "Scorpion", "TailStrikeSpeed", TailReachSpeed, "Top speed of the stinger during attacks, m/s.", 5f, 45f, 26f);
            PunchDamage = F(c, "Scorpion", "PunchDamage", PunchDamage, "Quick punch.", 1f, 1000f, 70f);
            HeavyDamage = F(c, "Scorpion", "HeavyBlowDamage", HeavyDamage, "Heavy side blow.", 1f, 1000f, 120f);
            KickDamage = F(c, "Scorpion", "KickDamage", KickDamage, "Kick.", 1f, 1000f, 95f);
            ComboTailDamage = F(c, "Scorpion", "ComboTailDamage", ComboTailDamage, "Tail finisher of the punch -> tail combo.", 1f, 1000f, 90f);
            CounterDamage = F(c, "Scorpion", "CounterDamage", CounterDamage, "Tail counter after a sidestep.", 1f, 1000f, 110f);
            StingDamage = F(c, "Scorpion", "VenomStingDamage", StingDamage, "Venom Sting physical damage.", 1f, 2000f, 150f);
            StingCooldown = F(c, "Scorpion", "VenomStingCooldown", StingCooldown, "Seconds.", 0.5f, 30f, 3.2f);
            PoisonDps = F(c, "Scorpion", "PoisonDamagePerSecond", PoisonDps, "Poison damage per second per stack.", 0f, 300f, 22f);
            PoisonSeconds = F(c, "Scorpion", "PoisonSeconds", PoisonSeconds, "Poison duration (refreshed by a new sting).", 0.5f, 20f, 5f);
            PoisonStacks = F(c, "Scorpion", "PoisonMaxStacks", PoisonStacks, "Most stacks a target can carry.", 1f, 8f, 3f);
            PoisonSlow = F(c, "Scorpion", "PoisonSlow", PoisonSlow, "Movement slow while poisoned (0..0.8).", 0f, 0.8f);
            SweepDamage = F(c, "Scorpion", "TailSweepDamage", SweepDamage, "Tail Sweep damage per enemy.", 1f, 1000f, 110f);
            SweepCooldown = F(c, "Scorpion", "TailSweepCooldown", SweepCooldown, "Seconds.", 1f, 30f, 5.5f);
            GrabCooldown = F(c, "Scorpion", "TailGrabCooldown", GrabCooldown, "Seconds.", 1f, 40f, 7f);
            GrabMaxMass = F(c, "Scorpion", "TailGrabMaxMass", GrabMaxMass, "Heaviest enemy (sum of rigidbody masses) the tail lifts and throws.", 50f, 5000f);
            LeapDamage = F(c, "Scorpion", "LeapStingDamage", LeapDamage, "Leap Sting damage.", 1f, 2000f, 160f);
            LeapCooldown = F(c, "Scorpion", "LeapCooldown", LeapCooldown, "Seconds.", 1f, 40f, 6.5f);
            LeapRange = F(c, "Scorpion", "LeapRange", LeapRange, "Longest leap, m.", 2f, 20f);
            LeapHeight = F(c, "Scorpion", "LeapHeight", LeapHeight, "Highest point of a leap above the start, m.", 0.5f, 8f);
            AcidDamage = F(c, "Scorpion", "AcidShotDamage", AcidDamage, "Acid Shot direct damage.", 0f, 1000f, 45f);
            AcidCooldown = F(c, "Scorpion", "AcidShotCooldown", AcidCooldown, "Seconds.", 2f, 60f, 9f);
            AcidRange = F(c, "Scorpion", "AcidShotRange", AcidRange, "Longest acid shot, m.", 4f, 60f);
            AcidPuddleSeconds = F(c, "Scorpion", "AcidPuddleSeconds", AcidPuddleSeconds, "How long an acid puddle stays.", 0.5f, 15f);
            AcidPuddleDps = F(c, "Scorpion", "AcidPuddleDamagePerSecond", AcidPuddleDps, "Damage per second to enemies standing in a puddle.", 0f, 300f);
            AcidPuddleMax = F(c, "Scorpion", "AcidPuddleMax", AcidPuddleMax, "Most puddles alive at once (all Scorpions).", 0f, 10f);
        }

        static float F(ConfigFile c, string s, string key, float v, string text, float lo, float hi,
            float oldDefault = float.NaN)
        {
            var e = c.Bind(s, key, v, new ConfigDescription(text, new AcceptableValueRange<float>(lo, hi)));
            if (migrate && !float.IsNaN(oldDefault) && Mathf.Abs(e.Value - oldDefault) < 0.0001f)
                e.Value = v;
            return Mathf.Clamp(e.Value, lo, hi);
        }

        internal static float Health = 5500f;
        internal static float Height = 2.05f;
        internal static float Size = 1.12f;
        internal static float Mass = 380f;
        internal static int Cost = 3600;
        internal static float WalkSpeed = 3.4f;
        internal static float RunSpeed = 7.2f;
        internal static float TurnRate = 320f;

        // Tail: a metal chain from the hips to the stinger — repeated plates, never stretched.
        internal static float TailLength = 5f;
        internal static float TailReachSpeed = 34f;
        internal static float TailIdleSpeed = 11f;

        internal static float PunchDamage = 110f;
        internal static float HeavyDamage = 180f;
        internal static float KickDamage = 150f;
        internal static float ComboTailDamage = 180f;
        internal static float CounterDamage = 200f;
        internal static float StingDamage = 260f;
        internal static float StingCooldown = 1.1f;

        internal static float PoisonDps = 45f;
        internal static float PoisonSeconds = 6f;
        internal static float PoisonStacks = 5f;
        internal static float PoisonSlow = 0.35f;
        internal static float SweepDamage = 220f;
        internal static float SweepCooldown = 2.8f;
        internal static float GrabCooldown = 5f;
        internal static float GrabMaxMass = 800f;
        internal static float ThrowSpeed = 14f;

        internal static float LeapDamage = 280f;
        internal static float LeapCooldown = 4f;
        internal static float LeapRange = 11f;
        internal static float LeapHeight = 3.2f;

        internal static float AcidDamage = 80f;
        internal static float AcidCooldown = 6f;
        internal static float AcidRange = 24f;
        internal static float AcidPuddleSeconds = 4f;
        internal static float AcidPuddleDps = 18f;
        internal static float AcidPuddleMax = 3f;
    }
}
