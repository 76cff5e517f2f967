/*
 * Gives the rules used for skinning and dressing meshes, with no access to Unity objects.
 * SkinInfluence cleans up and normalizes four bone weights so that Vertex can blend the bones'
 * affine transforms of a vertex. Role sorts a bone name into an integer code, and Skin uses that
 * code and a form to decide whether to skin it. The remaining helpers pick team colors, offsets
 * for shells and accessories, and test a ray against a triangle.
 */
using System;
using System.Linq;
using UnityEngine;

namespace MarvelPrototype
{
    internal struct SkinInfluence
    {
        internal int A, B, C, D; internal float WA, WB, WC, WD;
        /// <summary>
        /// Returns false when no usable weight remains, and the weights are then left unscaled.
        /// </summary>
        internal bool Normalize(int count)
        {
            // A weight is zeroed when its index falls outside 0..count-1 or when it is not finite
            // or not positive; the indices themselves stay unchanged.
            WA = Valid(A, WA, count); WB = Valid(B, WB, count); WC = Valid(C, WC, count); WD = Valid(D, WD, count);
            float sum = WA + WB + WC + WD; if (!HulkRules.Finite(sum) || sum < .00001f) return false;
            // For example, weights 2, 2, 0 and 0 become 0.5, 0.5, 0 and 0.
            WA /= sum; WB /= sum; WC /= sum; WD /= sum; return true;
        }
        private static float Valid(int i, float w, int count) { return i >= 0 && i < count && HulkRules.Finite(w) && w > 0 ? w : 0; }
        /// <summary>
        /// A wins any tie because the others must strictly exceed WA, and among B, C and D the
        /// earlier one wins a tie; with WA = WB = 0.5 the result is A.
        /// </summary>
        internal int Dominant { get { return WB > WA && WB >= WC && WB >= WD ? B : WC > WA && WC >= WB && WC >= WD ? C : WD > WA && WD >= WB && WD >= WC ? D : A; } }
    }

    internal struct SkinAffine
    {
        internal RigPoint X, Y, Z, T;
        /// <summary>
        /// X, Y and Z act as the columns of a linear map, and T is the translation.
        /// </summary>
        internal RigPoint Point(RigPoint p) { return T + X * p.X + Y * p.Y + Z * p.Z; }
        /// <summary>
        /// T stays at its zero default.
        /// </summary>
        internal static SkinAffine Identity { get { return new SkinAffine { X = new RigPoint(1, 0, 0), Y = new RigPoint(0, 1, 0), Z = new RigPoint(0, 0, 1) }; } }
    }

    internal static class NativeSkinRules
    {
        /// <summary>
        /// Sums each bone's transform of p scaled by its weight. Weights should already be
        /// normalized, otherwise the result scales with their sum. Zero weights are skipped, so
        /// indices that Normalize voided are never read.
        /// </summary>
        internal static RigPoint Vertex(RigPoint p, SkinInfluence w, SkinAffine[] bones)
        {
            RigPoint o = default(RigPoint);
            if (w.WA > 0) o += bones[w.A].Point(p) * w.WA;
            if (w.WB > 0) o += bones[w.B].Point(p) * w.WB;
            if (w.WC > 0) o += bones[w.C].Point(p) * w.WC;
            if (w.WD > 0) o += bones[w.D].Point(p) * w.WD;
            return o;
        }

        internal static int Role(string name)
        {
            // Matching is case-insensitive, and a null name is treated as empty.
            string n = (name ?? "").ToLowerInvariant();
            // Checks run in order, so a name that holds both "head" and "arm" returns 2.
            if (n.Contains("head") || n.Contains("neck") || n.Contains("jaw")) return 2;
            if (n.Contains("wrist") || n.Contains("hand") || n.Contains("finger") || n.Contains("elbow") ||
                n.Contains("forearm") || n.Contains("arm") || n.Contains("shoulder") || n.Contains("foot") ||
                n.Contains("ankle") || n.Contains("toe") || n.Contains("knee") || n.Contains("shin") ||
                n.Contains("thigh") || n.Contains("leg") || ((n.Contains("hip") && (n.Contains("left") || n.Contains("right") || n.EndsWith("_l") || n.EndsWith("_r")))))
                return NativeCostumeRules.Bone(n);
            if (n.Contains("pelvis") || n.Contains("waist") || n == "hip" || n == "m_hip" || n.Contains("root")) return 0;
            if (n.Contains("torso") || n.Contains("chest") || n.Contains("spine") || n.Contains("body")) return 1;
            // Unmatched names, such as "Cape", return -1.
            return -1;
        }

        internal static bool Skin(WobblerForm f, int role)
        {
            // Role 2 marks the head; roles 5 and 8 are grouped together as core.
            bool head = role == 2, core = role == 5 || role == 8;
            switch (f)
            {
                case WobblerForm.Minister: return head || core;
                case WobblerForm.Maestro: case WobblerForm.GravityPolice: return false;
                case WobblerForm.CaptainAmerica: return head;
                case WobblerForm.Hawkeye: case WobblerForm.BlackWidow: case WobblerForm.Banner:
                case WobblerForm.Tony: case WobblerForm.Loki: return head || core;
                case WobblerForm.Thor: return head || core || role == 3 || role == 6;
                // This form skins every role except 0, 9 and 12, and that includes unmatched names
                // with role -1.
                case WobblerForm.BannerTorn: return role != 0 && role != 9 && role != 12;
                case WobblerForm.Hulk: return false;
                case WobblerForm.DoctorStrange: return head;
                case WobblerForm.Wolverine: case WobblerForm.Venom: return false;
                default: return false;
            }
        }

        internal static RigPoint TeamColor(int team)
        {
            // Any team other than 1 gets the red tone.
            return team == 1 ? new RigPoint(0.10f, 0.43f, 0.88f) : new RigPoint(0.88f, 0.13f, 0.23f);
        }
        // A "Blue" or "Red" label picks the display color; any other label keeps the spawn team.
        internal static RigPoint TeamColor(string label, int team)
        {
            return TeamColor(string.Equals(label, "Blue", StringComparison.OrdinalIgnoreCase) ? 1 :
                string.Equals(label, "Red", StringComparison.OrdinalIgnoreCase) ? 0 : team);
        }

        /// <summary>
        /// Returns a base gap of 0.022, or 0.02 for hair. To that it adds how far the shifted
        /// vertex lies beyond the surface where the weighted squared direction equals one, capped
        /// at 0.1 and scaled by the smallest fit component.
        /// </summary>
        internal static float ShellOffset(RigPoint vertex, RigPoint fit, bool hair)
        {
            RigPoint q = vertex - new RigPoint(0f, 0.035f, 0f);
            RigPoint d = q.Normalized;
            float den = d.X * d.X / 0.056644004f + d.Y * d.Y / 0.055225f + d.Z * d.Z / 0.049729f;
            // When the direction is degenerate, den is tiny and the exterior term is dropped.
            float exterior = den > 1e-8f ? Math.Max(0f, Math.Min(0.1f, q.Length - 1f / (float)Math.Sqrt(den))) : 0f;
            return (hair ? .02f : .022f) + exterior * Math.Min(fit.X, Math.Min(fit.Y, fit.Z));
        }

        internal static float AccessoryOffset(string name)
        {
            // The first match wins and matching is case-sensitive, so "GoldPlate" returns 0.033,
            // not 0.02.
            name = name ?? "";
            if (name.StartsWith("HelmetA")) return .06f;
            if (name.Contains("Lens")) return .046f;
            if (name.Contains("Border")) return .03f;
            if (name.Contains("Reactor")) return .038f;
            if (name.Contains("Gold") || name.Contains("Emblem") || name.Contains("Star") || name.Contains("AsgardDisc")) return .033f;
            if (name.Contains("Seam") || name.Contains("Stripe") || name.Contains("Piping")) return .026f;
            if (name.Contains("Plate") || name.Contains("Shell") || name.Contains("Panel") || name.Contains("Pectoral")) return .02f;
            return .016f;
        }

        /// <summary>
        /// Intersects a ray with triangle abc, accepting hits up to 1e-4 outside an edge. The
        /// distance is measured in multiples of direction's length and means something only when
        /// the method returns true.
        /// </summary>
        internal static bool Ray(RigPoint origin, RigPoint direction, RigPoint a, RigPoint b, RigPoint c, out float distance)
        {
            distance = 0; RigPoint e1 = b - a, e2 = c - a, p = RigPoint.Cross(direction, e2);
            // A ray nearly parallel to the triangle's plane gives a near-zero determinant and is
            // rejected.
            float det = RigPoint.Dot(e1, p); if (Math.Abs(det) < 1e-7f) return false;
            float inv = 1 / det; RigPoint s = origin - a; float u = RigPoint.Dot(s, p) * inv;
            if (u < -.0001f || u > 1.0001f) return false; RigPoint q = RigPoint.Cross(s, e1);
            float v = RigPoint.Dot(direction, q) * inv; if (v < -.0001f || u + v > 1.0001f) return false;
            // Hits behind the origin, or a distance that is not finite, return false.
            distance = RigPoint.Dot(e2, q) * inv; return HulkRules.Finite(distance) && distance >= 0;
        }
    }
}
