/*
 * Builds a wrist or ankle endpoint fixed to a limb carrier rigidbody and reads its live pose from
 * the carrier each time it is asked. The constructor picks a world point in a fixed order: an
 * anatomical bone near the carrier, then an analytic palm for hands, then points taken from the
 * carrier's own colliders. It stores that point, a sole point, and up and forward directions in
 * the carrier's local space, and parents a marker object at the point. CalibrateHand can later
 * move the hand point. The properties turn the local values back into world space through
 * NativeLimbRules.WorldPoint.
 */
using System;
using System.Linq;
using UnityEngine;

namespace MarvelPrototype
{
    /// <summary>A persistent, authored anatomical endpoint on a native limb carrier, not a reused GameObject.</summary>
    internal sealed class NativeLimbAnchor
    {
        internal readonly Rigidbody Body;
        internal readonly Transform Marker;
        private Vector3 localPoint;
        private readonly Vector3 localSole, localUp, localForward;
        private readonly float palmTolerance;
        internal readonly float SoleClearance;
        internal readonly string Source;

        internal NativeLimbAnchor(UnitRef u, Rigidbody body, bool left, bool foot)
        {
            Body = body;
            // Palm tolerance is 0.24 per unit of scale; CalibrateHand divides the 0.24 back out.
            palmTolerance = 0.24f * u.Scale;
            if (!body) throw new InvalidOperationException("Native " + (foot ? "shin" : "forearm") + " carrier missing for unit " + u.Id);
            string side = left ? "Left" : "Right";
            string[] candidates = foot
                ? new[] { "M_Foot_" + side, "M_Ankle_" + side, "Foot_" + side, "Foot" + side }
                : new[] { "M_Wrist_" + side, "M_Hand_" + side, "Hand_" + side, "Hand" + side };
            Transform anatomical = null;
            // Takes the first listed name that exists, is not the carrier's own transform, is
            // finite and lies within 0.85 × scale of the carrier. For example, at scale 1 a bone
            // 0.9 away is skipped.
            foreach (string name in candidates)
            {
                Transform candidate;
                if (!u.Bones.TryGetValue(name, out candidate) || !candidate || candidate == body.transform ||
                    !HulkCombat.Finite(candidate.position) || Vector3.Distance(candidate.position, body.position) >= 0.85f * u.Scale)
                    continue;
                anatomical = candidate;
                break;
            }
            var colliders = u.Unit.GetComponentsInChildren<Collider>(true).Where(c => c && c.enabled && !c.isTrigger && c.attachedRigidbody == body).ToArray();
            Vector3 point = body.position, sole = point;
            Source = anatomical ? anatomical.name : "native collider distal point";
            if (anatomical) point = anatomical.position;
            Vector3 analyticPalm = default;
            // For hands an analytic palm replaces any anatomical bone point.
            bool analytic = !foot && NativeColliderShape.Palm(u, body, out analyticPalm);
            if (analytic) { point = analyticPalm; Source = "native analytic distal palm"; }
            // For feet a bone point is kept if one was found; otherwise the point sits 0.09 ×
            // scale above the lowest collider bound. The sole is that lowest bound straight below
            // the point. A foot with a bone but no colliders keeps its sole at the carrier origin.
            if (foot && colliders.Length > 0)
            {
                float floor = colliders.Min(c => c.bounds.min.y);
                if (!anatomical) point = new Vector3(body.position.x, floor + 0.09f * u.Scale, body.position.z);
                sole = new Vector3(point.x, floor, point.z);
            }
            else if (!foot && !analytic && colliders.Length > 0)
            {
                Transform shoulder = left ? u.Bone("M_Arm_Left", "M_Shoulder_Left") : u.Bone("M_Arm_Right", "M_Shoulder_Right");
                Vector3 away = body.position - (shoulder ? shoulder.position : (u.Torso ? u.Torso.position : u.Position));
                // If the carrier nearly coincides with the shoulder or torso reference, the
                // direction falls back to straight down so that normalizing does not fail.
                if (away.sqrMagnitude < 0.001f) away = Vector3.down; away.Normalize();
                // Each collider's closest point to a probe one scale unit past the carrier along
                // away is found. The point furthest along away wins, and it is then pulled back
                // 0.05 × scale toward the body.
                point = colliders.Select(c => c.ClosestPoint(body.position + away * u.Scale))
                    .OrderByDescending(p => Vector3.Dot(p - body.position, away)).First() - away * 0.05f * u.Scale;
                Source = "native collider distal palm";
            }
            else if (!anatomical && !analytic && colliders.Length == 0)
            {
                throw new InvalidOperationException("No anatomical marker or native collider for " + body.name + "; refusing a joint-origin endpoint.");
            }
            // Hands have no separate sole, so their clearance comes out zero.
            if (!foot) sole = point;
            localPoint = body.transform.InverseTransformPoint(point);
            localSole = body.transform.InverseTransformPoint(sole);
            // Up and forward are stored relative to the carrier's rotation so that Up and Frame
            // turn with the limb.
            localUp = Quaternion.Inverse(body.rotation) * Vector3.up;
            localForward = Quaternion.Inverse(body.rotation) * (u.Forward.sqrMagnitude > .01f ? u.Forward : Vector3.forward);
            SoleClearance = Mathf.Max(0f, point.y - sole.y);
            var mobject = new GameObject("Marvel_Native_" + (foot ? "Ankle_" : "Wrist_") + side);
            Marker = mobject.transform; Marker.SetParent(body.transform, false); Marker.localPosition = localPoint;
            Launcher.LogInfo("Native endpoint unit=" + u.Id + ", " + mobject.name + ": carrier=" + body.name +
                ", source=" + Source + ", worldOffset=" + (point - body.position) + ", soleClearance=" + SoleClearance.ToString("F3"));
        }

        /// <summary>Adopts a palm point on the wrist carrier as the new endpoint, ignoring points that are
        /// not finite or too far from the carrier.</summary>
        internal void CalibrateHand(Vector3 palm)
        {
            // The distance limit equals 1.2 × scale: at scale 2, palmTolerance is 0.48 and the
            // limit is 2.4.
            if (!Body || !Marker || !HulkCombat.Finite(palm) || Vector3.Distance(palm, Body.position) > 1.2f * palmTolerance / 0.24f) return;
            localPoint = Body.transform.InverseTransformPoint(palm);
            Marker.localPosition = localPoint;
        }

        private static RigPoint P(Vector3 p) { return new RigPoint(p.x, p.y, p.z); }
        /// <summary>
        /// Rebuilds the carrier's axes from its current rotation, then scales, rotates and offsets
        /// the stored local point through WorldPoint.
        /// </summary>
        private Vector3 At(Vector3 local)
        {
            Quaternion q = Body.rotation;
            RigBasis b = new RigBasis {
                X = P(q * Vector3.right),
                Y = P(q * Vector3.up),
                Z = P(q * Vector3.forward)
            };
            RigPoint p = NativeLimbRules.WorldPoint(P(Body.position), b, P(local), P(Body.transform.lossyScale));
            return new Vector3(p.X, p.Y, p.Z);
        }
        /// <summary>
        /// Once the carrier is destroyed, Point and Sole return zero and Up and Frame return world
        /// defaults.
        /// </summary>
        internal Vector3 Point { get { return Body ? At(localPoint) : Vector3.zero; } }
        internal Vector3 Sole { get { return Body ? At(localSole) : Vector3.zero; } }
        internal Vector3 Up { get { return Body ? Body.rotation * localUp : Vector3.up; } }
        internal Quaternion Frame { get { return Body ? Quaternion.LookRotation(Body.rotation * localForward, Up) : Quaternion.identity; } }
        /// <summary>
        /// The velocity is taken at the endpoint, so spin of the carrier adds to its linear
        /// velocity.
        /// </summary>
        internal Vector3 Velocity { get { return Body ? Body.GetPointVelocity(Point) : Vector3.zero; } }
    }
}
