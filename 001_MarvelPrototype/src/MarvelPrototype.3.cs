/*
 * Maps a wobbler form and bone index to a colour slot, a bulk scale and a mask flag, clamps
 * interpolation amounts and eye scale, and turns contact speed and masses into damage, push and
 * stagger. Every method is a static function of its arguments with no shared state, so calls may
 * come in any order. NaN and infinite inputs fall back to fixed values instead of passing through,
 * and three forms hand colour off to NativeCostumeRules.Color.
 */
using System;

namespace MarvelPrototype
{
    // Pure art rules for the wobbler forms: bounded interpolation, eye scaling,
    // which forms wear masks, per-bone colour slots and per-bone bulk.
    internal static class WobblerArtRules
    {
        internal static float Clamp(float t)
        {
            // Math.Max and Math.Min return NaN when given NaN, so the explicit check is what maps
            // NaN to 0. Infinities still clamp to 0 or 1.
            if (float.IsNaN(t)) return 0f;
            return Math.Max(0f, Math.Min(1f, t));
        }

        internal static float EyeScale(float current, float rest)
        {
            // A rest size near zero would make the division blow up, so the neutral scale 1 is
            // returned instead. Otherwise 3 over 2 gives 1.5, and the result is held within 0 to
            // 2.
            if (float.IsNaN(current) || float.IsInfinity(current) ||
                float.IsNaN(rest) || float.IsInfinity(rest) || Math.Abs(rest) < 1e-05f)
                return 1f;
            return Math.Max(0f, Math.Min(2f, current / rest));
        }

        internal static bool Masked(WobblerForm f)
        {
            // default(WobblerForm) is the enum's zero value, so an uninitialised form counts as
            // masked too.
            return f == default(WobblerForm) || f == WobblerForm.IronSpider || f == WobblerForm.IronMan ||
                f == WobblerForm.Hulkbuster || f == WobblerForm.Chitauri || f == WobblerForm.GravityPolice ||
                f == WobblerForm.Wolverine || f == WobblerForm.Venom;
        }

        internal static int Color(WobblerForm f, int bone, float height)
        {
            // Bones 5 and 8 also fall inside the 3 to 8 range, so the cases below that test inMid
            // after isPair58 never reach it with those bones.
            bool isBone2 = bone == 2;
            bool isPair58 = bone == 5 || bone == 8;
            bool inMid = bone >= 3 && bone <= 8;
            bool isPair1114 = bone == 11 || bone == 14;
            // Only CaptainAmerica reads height. Forms with no case of their own fall to the
            // default slots.
            switch (f)
            {
                case WobblerForm.Maestro:
                    return (bone == 0 || bone == 9 || bone == 12) ? 8 : 10;
                case WobblerForm.Minister:
                    return (isBone2 || isPair58) ? 4 : 7;
                case WobblerForm.GravityPolice:
                    return 13;
                case WobblerForm.SpiderMan:
                    return (isBone2 || isPair58 || isPair1114 || bone == 1) ? 0 : 1;
                case WobblerForm.IronSpider:
                    return (bone == 0 || bone == 3 || bone == 6 || bone == 9 || bone == 12) ? 14 : 0;
                case WobblerForm.CaptainAmerica:
                    // The pairs are tested before bone 2, and bone 2 takes slot 4 only below
                    // height 0.45. At 0.5 it takes slot 1.
                    if (isPair58 || isPair1114) return 5;
                    if (isBone2 && height < 0.45f) return 4;
                    return 1;
                case WobblerForm.Hawkeye:
                    return (isBone2 || isPair58) ? 4 : 7;
                case WobblerForm.BlackWidow:
                    return (isBone2 || isPair58) ? 4 : 2;
                case WobblerForm.Banner:
                    if (isBone2 || isPair58) return 4;
                    if (inMid || bone == 1) return 9;
                    if (isPair1114) return 5;
                    return 8;
                case WobblerForm.BannerTorn:
                    return (bone == 0 || bone == 9 || bone == 12) ? 8 : 4;
                case WobblerForm.Hulk:
                    return (bone == 0 || bone == 9 || bone == 12) ? 8 : 10;
                case WobblerForm.Tony:
                    return (isBone2 || isPair58) ? 4 : 7;
                case WobblerForm.Hulkbuster:
                    return bone == 2 ? 0 : 7;
                case WobblerForm.IronMan:
                    return (bone == 4 || bone == 7 || bone == 9 || bone == 12) ? 6 : 0;
                case WobblerForm.Thor:
                    if (isBone2) return 4;
                    // Bones 3 and 6 take slot 4 here. Bones 4 and 7 fall through to slot 11.
                    if (inMid && bone != 4 && bone != 7) return 4;
                    if (isPair58) return 4;
                    if (isPair1114) return 2;
                    return 11;
                case WobblerForm.Loki:
                    return (isBone2 || isPair58) ? 4 : 12;
                case WobblerForm.Wolverine:
                    return NativeCostumeRules.Color(f, bone);
                case WobblerForm.Venom:
                    return NativeCostumeRules.Color(f, bone);
                case WobblerForm.DoctorStrange:
                    return NativeCostumeRules.Color(f, bone);
                default:
                    return (isBone2 || isPair58) ? 11 : 13;
            }
        }

        static float BoneScale(int bone, float pair58, float bone2, float bone1,
            float mid, float pair1114, float bone0, float other)
        {
            // The 5/8 test comes before the 3 to 8 range, so mid applies only to bones 3, 4, 6 and
            // 7. Other covers 9, 10, 12, 13, bones above 14 and negative bones.
            if (bone == 5 || bone == 8) return pair58;
            if (bone == 2) return bone2;
            if (bone == 1) return bone1;
            if (bone >= 3 && bone <= 8) return mid;
            if (bone == 11 || bone == 14) return pair1114;
            if (bone == 0) return bone0;
            return other;
        }

        internal static float Bulk(WobblerForm f, int bone, float amount)
        {
            float scale = 1f;
            if (f == WobblerForm.Maestro)
                scale = BoneScale(bone, 1.94f, 1.16f, 1.78f, 1.67f, 1.36f, 1.24f, 1.45f);
            if (f == WobblerForm.Hulk || f == WobblerForm.BannerTorn)
                scale = BoneScale(bone, 1.85f, 1.1f, 1.6f, 1.55f, 1.24f, 1.18f, 1.36f);
            // BannerTorn uses the Hulk scales with the amount reversed. An amount of 0.25 becomes
            // 0.75, so bone 5 gets 1 + 0.85 × 0.75 = 1.6375.
            if (f == WobblerForm.BannerTorn)
                amount = 1f - Clamp(amount);
            if (f == WobblerForm.Hulkbuster)
                scale = BoneScale(bone, 1.18f, 1.02f, 1.62f, 1.3f, 1.45f, 1.38f, 1.48f);
            if (f == WobblerForm.Wolverine)
                scale = BoneScale(bone, 1.1f, 1f, 1.14f, 1.12f, 1.04f, 1.06f, 1.07f);
            if (f == WobblerForm.Venom)
                scale = BoneScale(bone, 1.42f, 1.18f, 1.48f, 1.38f, 1.18f, 1.18f, 1.26f);
            // An amount of 0 always gives 1, and an amount of 1 gives the full scale. Forms with
            // no table keep scale 1 at any amount.
            return 1f + (scale - 1f) * Clamp(amount);
        }
    }

    // Collision rules: contact speed sets damage within a cap, the mass ratio
    // sets the push, and the stagger grows with the given ratio.
    internal static class LethalImpactRules
    {
        internal const float BaseDamage = 420f;
        internal const float MaximumDamage = 500f;

        internal static float Damage(float contactSpeed)
        {
            // Speeds below 2, and any non-finite speed, deal no damage.
            if (float.IsNaN(contactSpeed) || float.IsInfinity(contactSpeed) || contactSpeed < 2f)
                return 0f;
            // The speed factor is speed/24 held within 0.65 to 1.18. Speed 12 gives 0.5, which is
            // raised to 0.65, so 273. Speed 30 gives 1.25, which is lowered to 1.18, so 495.6.
            return Math.Min(MaximumDamage, BaseDamage * Math.Max(0.65f, Math.Min(1.18f, contactSpeed / 24f)));
        }

        internal static float Push(float attackerMass, float victimMass)
        {
            if (float.IsNaN(attackerMass) || float.IsInfinity(attackerMass) ||
                float.IsNaN(victimMass) || float.IsInfinity(victimMass))
                return 0.35f;
            // Each mass is floored at 0.1, which keeps zero or negative masses from dividing by
            // zero.
            float ratio = Math.Max(0.1f, attackerMass) / Math.Max(0.1f, victimMass);
            // The square root of the ratio is held within 0.35 to 1. Masses 1 and 4 give 0.5,
            // masses 4 and 1 give 1, and masses 1 and 16 give 0.25, raised to 0.35.
            return Math.Max(0.35f, Math.Min(1f, (float)Math.Sqrt(ratio)));
        }

        internal static float Stagger(float ratio)
        {
            // The ratio is clamped to 0 to 1, so stagger runs from 0.25 to 0.8. A ratio of 0.5
            // gives 0.525.
            return 0.25f + 0.55f * WobblerArtRules.Clamp(ratio);
        }
    }
}
