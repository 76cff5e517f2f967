/*
 * Maps elapsed time to death, corpse growth and cloth tearing amounts, checking for non-finite
 * input before calling HulkRules.
 */
using System;

namespace MarvelPrototype
{
    internal static class HulkAppearanceRules
    {
        internal const float DeathSeconds = 1.35f;

        internal static float DeathAt(float elapsed)
        {
            return HulkRules.Finite(elapsed) ? HulkRules.Smooth(elapsed, 0f, DeathSeconds) : 0f;
        }

        internal static float CorpseGrowth(float initial, float progress)
        {
            if (!HulkRules.Finite(initial)) return 1f;
            // Growth is held to 1..2.15, so an initial 3 starts at 2.15; non-finite progress
            // counts as 0.
            float amount = Math.Max(1f, Math.Min(2.15f, initial));
            return 1f + (amount - 1f) * (1f - HulkRules.Saturate(HulkRules.Finite(progress) ? progress : 0f));
        }

        internal static float TearAt(string name, float elapsed)
        {
            if (!HulkRules.Finite(elapsed)) return 1f;
            name = name ?? "";
            // Sleeve pieces start tearing at elapsed 1.02, back pieces at 1.52 and others at 1.38.
            float start = name.Contains("Sleeve") ? 1.02f : name.Contains("Back") ? 1.52f : 1.38f;
            return HulkRules.Smooth(elapsed, start, 0.66f);
        }

        internal static bool ClothVisible(string name, float elapsed)
        {
            // Cloth is hidden for negative or non-finite elapsed and once tearing reaches 0.999.
            return HulkRules.Finite(elapsed) && elapsed >= 0f && TearAt(name, elapsed) < 0.999f;
        }
    }
}
