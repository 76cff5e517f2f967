/*
 * Holds a hero body up over the floor. HeroGroundRules turns height error and speed into a clamped
 * upward acceleration and a capped spring force, and HeroGroundSupport applies them to
 * rigidbodies. The constructor reads the standing height and sole clearances from the rig's feet
 * and attaches collision relays to them. Contact records the latest upward-facing hit on anything
 * that is not a unit. Apply pushes the main body only while that hit is recent and close to the
 * given floor point. Dispose detaches the relays.
 */
using System;
using UnityEngine;

namespace MarvelPrototype
{
    internal static class HeroGroundRules
    {
        internal static float Support(bool floorContact, bool supported, float upright, float error, float velocity, float gravity)
        {
            // Gives zero when there is no floor contact or support, when upright is below .42,
            // when any input is non-finite, or when the body rises faster than 2.
            if (!floorContact || !supported || !Finite(upright) || upright < .42f || !Finite(error) || !Finite(velocity) || !Finite(gravity) || velocity > 2f) return 0;
            // For example, error .1, velocity 0 and gravity -9.81 give 3.8 + 9.81 = 13.61, inside
            // the -18 to 38 range.
            return Clamp(error * 38f - velocity * 7f - gravity, -18f, 38f);
        }
        internal static RigPoint Muscle(RigPoint error, RigPoint relativeVelocity, float power)
        {
            if (!PhysicalSkinPose.Finite(error) || !PhysicalSkinPose.Finite(relativeVelocity) || !Finite(power) || power <= 0) return default(RigPoint);
            // A spring with damping, whose length is capped at the smaller of power and 180. With
            // error (1,0,0), no velocity and power 50, the result is 90 scaled down to 50.
            RigPoint desired = error * 90f - relativeVelocity * 14f; float limit = Math.Min(180f, power), length = desired.Length;
            return length > limit ? desired * (limit / length) : desired;
        }
        internal static bool Finite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }
        static float Clamp(float x, float a, float b) { return Math.Max(a, Math.Min(b, x)); }
    }
    internal sealed class HeroGroundSupport
    {
        readonly UnitRef unit;
        readonly Rigidbody[] feet;
        readonly float[] soles = new float[2];
        readonly System.Collections.Generic.List<SpiderCollisionRelay> contacts = new System.Collections.Generic.List<SpiderCollisionRelay>();
        float contactY, lastContact = -100, totalMass;
        bool disposed;
        internal readonly float Height;
        internal HeroGroundSupport(UnitRef u, NativeHeroRig rig)
        {
            unit = u; feet = new[] { rig.FootL, rig.FootR };
            var ankles = new[] { rig.AnkleL, rig.AnkleR };
            float height = 0; int count = 0;
            for (int i = 0; i < 2; i++)
            {
                if (!feet[i]) continue;
                soles[i] = ankles[i].SoleClearance;
                height += NativeLimbRules.StandingHeight(u.Position.y, ankles[i].Sole.y, u.Scale); count++;
                var c = feet[i].gameObject.AddComponent<SpiderCollisionRelay>(); c.Hit = Contact; contacts.Add(c);
            }
            // Averages the standing height over the feet that exist, clamped to .35–1.4 of scale;
            // with no feet it falls back to .85 × scale.
            Height = count > 0 ? Mathf.Clamp(height / count, .35f * u.Scale, 1.4f * u.Scale) : .85f * u.Scale;
        }
        /// <summary>
        /// The height of a foot's anchor above its sole, measured at capture and scaled by growth.
        /// </summary>
        internal float Sole(bool left, float growth) { return soles[left ? 0 : 1] * growth; }
        void Contact(Collision c)
        {
            if (disposed || !World.InBattle || !c.collider || World.Get(c.collider) != null) return;
            // Only the first contact whose normal points mostly up, with y above .5, is recorded.
            foreach (var p in c.contacts) if (p.normal.y > .5f) { lastContact = Time.time; contactY = p.point.y; return; }
        }
        internal void Apply(RaycastHit floor, float height, float crouch, float upDot, bool enabled, float strength)
        {
            if (disposed || !unit.Main || unit.Main.isKinematic) return;
            // A contact counts only within .085 s of the hit and within .16 × scale of the floor
            // hit's height. The target is the floor plus height times crouch clamped to .3–1.1.
            float acceleration = HeroGroundRules.Support(Time.time - lastContact <= .085f && Mathf.Abs(contactY - floor.point.y) < .16f * unit.Scale, enabled, upDot, floor.point.y + height * Mathf.Clamp(crouch, .3f, 1.1f) - unit.Position.y, unit.Main.velocity.y, Physics.gravity.y) * Mathf.Clamp01(strength);
            if (acceleration == 0) return;
            // The acceleration is multiplied by the mass of all non-kinematic bodies, but the
            // force is applied only to the main body.
            totalMass = 0; foreach (var body in unit.Bodies) if (body && !body.isKinematic) totalMass += body.mass;
            unit.Main.AddForce(Vector3.up * (acceleration * totalMass));
        }
        internal static void Muscle(Rigidbody limb, Rigidbody parent, Vector3 point, Vector3 goal, float power)
        {
            if (!limb || !parent || limb == parent || limb.isKinematic || parent.isKinematic || !HulkCombat.Finite(goal)) return;
            Vector3 e = goal - point, v = limb.GetPointVelocity(point) - parent.GetPointVelocity(point);
            RigPoint f = HeroGroundRules.Muscle(new RigPoint(e.x, e.y, e.z), new RigPoint(v.x, v.y, v.z), power);
            var force = new Vector3(f.X, f.Y, f.Z) * limb.mass;
            // Equal and opposite forces at the same point move the limb toward the goal without
            // adding net force to the pair.
            limb.AddForceAtPosition(force, point); parent.AddForceAtPosition(-force, point);
        }
        /// <summary>
        /// Calling this again does nothing; it unhooks each relay before destroying it.
        /// </summary>
        internal void Dispose() { if (disposed) return; disposed = true; foreach (var r in contacts) { if (r) { r.Hit = null; UnityEngine.Object.Destroy(r); } } contacts.Clear(); }
    }
}
