using System;
using UnityEngine;

namespace MarvelPrototype
{
    // A capsule probe local to its owner's pose. Distance is measured against
    // the finite segment (not only its line), scaled by the capsule's radius.
    internal struct AnatomyCapsule
    {
        internal RigPoint Center, Axis;
        internal float Half, Radius;
        internal int Role;
        /// <summary>
        /// Signed distance of p along the axis from the centre; Axis is assumed to be unit length
        /// for this to be a distance.
        /// </summary>
        internal float Along(RigPoint p) { return RigPoint.Dot(p - Center, Axis); }
        /// <summary>
        /// Clamps to the segment, so points past either end measure to the end cap.
        /// </summary>
        internal RigPoint Core(RigPoint p) { return Center + Axis * Math.Max(-Half, Math.Min(Half, Along(p))); }
        /// <summary>
        /// Radius is floored at 0.025 so a tiny or zero radius cannot divide by zero.
        /// </summary>
        internal float Score(RigPoint p) { return (p - Core(p)).Length / Math.Max(0.025f, Radius); }

        // A point just beyond the bone's end farthest from the proximal joint.
        internal RigPoint Palm(RigPoint proximal)
        {
            // Picks the end on the far side of the centre from the proximal joint.
            float a = RigPoint.Dot(Center - proximal, Axis) < 0 ? -1f : 1f;
            return Center + Axis * (Half + Radius * 0.18f) * a;
        }

        // Shoulder and hip capsules hand points lying far along the bone, away
        // from the proximal joint, to the next role.
        internal int VertexRole(RigPoint p, RigPoint proximal)
        {
            if (Role != (int)Limb.LShoulder && Role != (int)Limb.RShoulder
                && Role != (int)Limb.LHip && Role != (int)Limb.RHip) return Role;
            float a = RigPoint.Dot(Center - proximal, Axis) < 0 ? -1f : 1f;
            // Points more than 65% of the half-length toward the far end go to Role + 1, which
            // must be the next limb in the enum.
            return Along(p) * a > Half * 0.65f ? Role + 1 : Role;
        }
    }

    // Picks the capsule with the lowest score for a point.
    internal static class NativeAnatomyRules
    {
        internal static int Closest(RigPoint point, AnatomyCapsule[] shapes)
        {
            // Returns -1 for an empty array; ties keep the earlier capsule.
            int chosen = -1;
            float best = float.MaxValue;
            for (int j = 0; j < shapes.Length; j++)
            {
                float score = shapes[j].Score(point);
                if (score < best) { best = score; chosen = j; }
            }
            return chosen;
        }
    }
}
