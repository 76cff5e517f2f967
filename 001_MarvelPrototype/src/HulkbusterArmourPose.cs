/*
 * Places one armour piece, chosen by its bone index. It starts from the anchor's pose and a
 * uniform scale derived from the width and depth fit, then special-cases wrists, ankles and one
 * bone. For upper and lower limb bones, it builds a sleeve from the joint to the next joint, using
 * the wrist or ankle point as the end where needed. HulkbusterArmourRules.Sleeve clamps the
 * inputs, trims the end gaps and returns the centre, the up axis and the scale, working in
 * RigPoint, which P and V convert.
 */
using System;
using UnityEngine;

namespace MarvelPrototype
{
    internal static class HulkbusterArmourPose
    {
        internal static void Place(WobblerGarment garment, NativeWardrobeSurface surface, NativeHeroRig rig, Transform[] anchors, Vector3[] fits, float size, out Vector3 position, out Quaternion rotation, out Vector3 scale)
        {
            int bone = garment.Bone;
            Transform anchor = anchors[bone];
            position = anchor.position;
            rotation = anchor.rotation;
            // Averages fits[1] width and depth and clamps to 0.85–1.18; 1.0 and 1.3 give 1.15.
            float metric = HulkbusterArmourRules.Metric(fits[1].x, fits[1].z);
            scale = Vector3.one * metric;
            // Bone 1 takes its height separately from fits[1].y, clamped to 0.78–1.12.
            if (bone == 1) scale.y = HulkbusterArmourRules.Bound(fits[1].y, 0.78f, 1.12f);
            if (bone == 2)
            {
                scale = Vector3.one * metric * 0.94f;
                return;
            }
            if (bone == 5 || bone == 8)
            {
                position = bone == 5 ? rig.WristL.Point : rig.WristR.Point;
                return;
            }
            if (bone == 11 || bone == 14)
            {
                NativeLimbAnchor ankle = bone == 11 ? rig.AnkleL : rig.AnkleR;
                // The ankle piece sits 0.115 × metric × size above the sole, along the anchor's up
                // axis.
                position = ankle.Sole + rotation * Vector3.up * (0.115f * metric * size);
                return;
            }
            // Only these limb bones go on to get a sleeve; every other bone keeps the anchor pose.
            if (!(bone == 3 || bone == 4 || bone == 6 || bone == 7 || bone == 9 || bone == 10 || bone == 12 || bone == 13)) return;

            Vector3 joint, next;
            if (!surface.JointPoint(bone, out joint)) return;
            // The next bone marks the far end of the sleeve; wrists and ankles use rig points
            // instead of surface joints.
            int nextBone = bone + 1;
            if (nextBone == 5) next = rig.WristL.Point;
            else if (nextBone == 8) next = rig.WristR.Point;
            else if (nextBone == 11) next = rig.AnkleL.Point;
            else if (nextBone == 14) next = rig.AnkleR.Point;
            else if (!surface.JointPoint(nextBone, out next)) return;

            float distalGap;
            switch (bone)
            {
                case 10:
                case 13:
                    distalGap = 0.05f;
                    break;
                case 4:
                case 7:
                    distalGap = 0.075f;
                    break;
                default:
                    distalGap = 0.022f;
                    break;
            }

            ArmourSleeve sleeve;
            // If the sleeve is rejected, the anchor pose from above stays in place.
            if (!HulkbusterArmourRules.Sleeve(P(joint), P(next), size, metric, 0.025f, distalGap, out sleeve)) return;
            Vector3 up = V(sleeve.Up);
            Vector3 forward = rotation * Vector3.forward;
            // Projects the anchor's forward off the sleeve axis so that LookRotation gets a
            // perpendicular pair, with fallbacks when the two are parallel.
            forward -= up * Vector3.Dot(forward, up);
            if (forward.sqrMagnitude < 1e-05f)
            {
                forward = Vector3.Cross(up, Vector3.right);
                if (forward.sqrMagnitude < 1e-05f) forward = Vector3.Cross(up, Vector3.forward);
            }
            rotation = Quaternion.LookRotation(forward.normalized, up);
            position = V(sleeve.Center);
            scale = V(sleeve.Scale);
            // Pauldrons keep the sleeve's rotation but sit on the joint at uniform scale.
            if (garment.Name.StartsWith("BusterPauldron"))
            {
                position = joint;
                scale = Vector3.one * metric;
                return;
            }
            if (garment.Name.StartsWith("BusterKnee") || garment.Name.StartsWith("BusterElbow"))
            {
                position = joint;
                scale = Vector3.one * metric;
            }
        }

        static RigPoint P(Vector3 p) { return new RigPoint(p.x, p.y, p.z); }

        static Vector3 V(RigPoint p) { return new Vector3(p.X, p.Y, p.Z); }
    }

    internal static class HulkbusterArmourRules
    {
        internal const float HalfSleeve = 0.16f;
        internal const float HandOverlap = 0.075f;

        internal static float Metric(float width, float depth)
        {
            // An invalid width or depth counts as 1 before averaging.
            return Bound((Valid(width) ? width : 1f) * 0.5f + (Valid(depth) ? depth : 1f) * 0.5f, 0.85f, 1.18f);
        }

        internal static float Bound(float value, float low, float high)
        {
            // NaN or infinity falls back to 1, clamped into the range.
            if (!Valid(value)) return Math.Max(low, Math.Min(high, 1f));
            return Math.Max(low, Math.Min(high, value));
        }

        internal static bool Sleeve(RigPoint proximal, RigPoint distal, float unitSize, float radial, float proximalGap, float distalGap, out ArmourSleeve pose)
        {
            pose = default(ArmourSleeve);
            if (!Finite(proximal) || !Finite(distal) || !Valid(unitSize) || unitSize < 0.001f) return false;
            RigPoint span = proximal - distal;
            float length = span.Length / unitSize;
            // Length is measured in units of unitSize; spans below 0.075 or above 1.5 are
            // rejected.
            if (!Valid(length) || length < HandOverlap || length > 1.5f) return false;
            radial = Bound(radial, 0.85f, 1.18f);
            proximalGap = Bound(proximalGap, 0f, 0.1f) * radial;
            distalGap = Bound(distalGap, 0f, 0.12f) * radial;
            float gaps = proximalGap + distalGap;
            // Combined gaps are held to 42% of the length; with length 0.2 and gaps totalling 0.1,
            // both scale by 0.84.
            if (gaps > length * 0.42f)
            {
                float shrink = length * 0.42f / gaps;
                proximalGap *= shrink;
                distalGap *= shrink;
            }
            pose.Up = span.Normalized;
            // Up points from distal to proximal, so a larger distal gap moves the centre toward
            // the proximal end.
            pose.Center = (proximal + distal) * 0.5f + pose.Up * ((distalGap - proximalGap) * unitSize * 0.5f);
            // The Y scale is the remaining length over 0.32; a length of 0.5 with 0.05 of gaps
            // gives 1.40625.
            pose.Scale = new RigPoint(radial, (length - proximalGap - distalGap) / 0.32f, radial);
            return Finite(pose.Center) && Finite(pose.Scale);
        }

        internal static bool Valid(float x) { return !float.IsNaN(x) && !float.IsInfinity(x); }

        internal static bool Finite(RigPoint p) { return Valid(p.X) && Valid(p.Y) && Valid(p.Z); }
    }
}
