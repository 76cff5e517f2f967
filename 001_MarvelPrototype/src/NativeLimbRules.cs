/*
 * Holds the pure math for placing limb endpoints, standing height, foot skin offsets and the
 * kinematic check.
 */
using System;
using UnityEngine;

namespace MarvelPrototype
{
    internal static class NativeLimbRules
    {
        /// <summary>
        /// Multiplies the local point by scale one axis at a time, applies the frame, then adds the
        /// origin.
        /// </summary>
        internal static RigPoint WorldPoint(RigPoint origin, RigBasis frame, RigPoint local, RigPoint scale)
        {
            return origin + frame.Apply(new RigPoint(local.X * scale.X, local.Y * scale.Y, local.Z * scale.Z));
        }

        internal static float StandingHeight(float pelvis, float sole, float size)
        {
            // Clamps pelvis-to-sole height to 0.35–1.4 × size; for example, pelvis 2, sole 0 and
            // size 1 give 1.4.
            return Math.Max(0.35f * size, Math.Min(1.4f * size, pelvis - sole));
        }

        internal static RigPoint SkinFoot(RigPoint sole, RigPoint up, float clearance, float size)
        {
            return sole + up.Normalized * (clearance * size);
        }

        internal static float VertexClearance(float restY, float fromY, float toY, float blend)
        {
            // Blend is clamped to 0–1 first; for example, rest 1, from 0, to 0.5 and blend 0.5
            // give 0.75.
            return Math.Max(0f, restY - fromY - (toY - fromY) * Math.Max(0f, Math.Min(1f, blend)));
        }

        internal static bool ThawKinematic(bool hasCombatState, bool combatKinematic)
        {
            // Non-short-circuit AND: true only when both flags are true.
            return hasCombatState & combatKinematic;
        }
    }
}
