/*
 * Keeps a held object at a requested world rotation relative to a moving hand, using a small
 * quaternion type stored as X, Y, Z, W floats. Request normalizes and stores the target and marks
 * a capture as pending. The next Follow records the offset between the latest valid hand rotation
 * and that target, and later calls apply the same offset to each new hand rotation, so the object
 * turns with the hand. Rebind forces a fresh capture on the next Follow.
 */
using System;
using UnityEngine;

namespace MarvelPrototype
{
    internal struct GripRotation
    {
        internal float X, Y, Z, W;
        internal GripRotation(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
        internal static GripRotation Identity { get { return new GripRotation(0, 0, 0, 1); } }
        /// <summary>
        /// Fails and leaves value as Identity when any component is NaN or infinite or when the
        /// length is below 1e-6; the squared sum is taken in double.
        /// </summary>
        internal static bool Normalize(GripRotation q, out GripRotation value)
        {
            value = Identity; if (!Finite(q.X) || !Finite(q.Y) || !Finite(q.Z) || !Finite(q.W)) return false;
            double n = Math.Sqrt((double)q.X * q.X + (double)q.Y * q.Y + (double)q.Z * q.Z + (double)q.W * q.W); if (n < 1e-6) return false;
            value = new GripRotation((float)(q.X / n), (float)(q.Y / n), (float)(q.Z / n), (float)(q.W / n)); return true;
        }
        static bool Finite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }
        /// <summary>
        /// This is the conjugate, which equals the inverse only for unit quaternions, so inputs are
        /// normalized before use.
        /// </summary>
        internal static GripRotation Inverse(GripRotation q) { return new GripRotation(-q.X, -q.Y, -q.Z, q.W); }
        internal static GripRotation Multiply(GripRotation a, GripRotation b)
        {
            return new GripRotation(
                a.W * b.X + a.X * b.W + a.Y * b.Z - a.Z * b.Y,
                a.W * b.Y - a.X * b.Z + a.Y * b.W + a.Z * b.X,
                a.W * b.Z + a.X * b.Y - a.Y * b.X + a.Z * b.W,
                a.W * b.W - a.X * b.X - a.Y * b.Y - a.Z * b.Z);
        }
    }
    internal sealed class HeldWeaponGrip
    {
        internal GripRotation Requested { get; private set; } = GripRotation.Identity;
        GripRotation local = GripRotation.Identity, lastHand = GripRotation.Identity;
        bool pending = true, captured;
        /// <summary>
        /// Invalid input is ignored and keeps both the previous request and the pending state.
        /// </summary>
        internal void Request(GripRotation world) { GripRotation q; if (GripRotation.Normalize(world, out q)) { Requested = q; pending = true; } }
        internal void Rebind() { captured = false; pending = true; }
        internal GripRotation Follow(GripRotation hand)
        {
            GripRotation currentHand; if (GripRotation.Normalize(hand, out currentHand)) lastHand = currentHand;
            // local = inverse(hand) * Requested, so hand * local gives back Requested at the
            // moment of capture; with an identity hand, local is Requested itself.
            if (pending || !captured) { local = GripRotation.Multiply(GripRotation.Inverse(lastHand), Requested); pending = false; captured = true; }
            // If the product cannot be normalized, the raw request is returned instead.
            GripRotation q; if (!GripRotation.Normalize(GripRotation.Multiply(lastHand, local), out q)) return Requested; return q;
        }
    }
}
