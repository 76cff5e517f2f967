/*
 * Turns a unit's primitive colliders into world-space capsules and holds the plain rules that map
 * bone names to roles, colours and regions, check palms, place grips and sample triangle depth.
 * Read collects capsule, sphere and box colliders on the unit's own bodies, dropping weapon bodies
 * unless their names look anatomical. Refresh must run before Shape is read, since Shape is only
 * set there. Palm chains these steps: it refreshes the shapes on one body, keeps the longest, and
 * asks it for a palm point relative to the body's joint parent. The role numbers from Bone drive
 * Color and Region.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Linq;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MarvelPrototype
{
    internal sealed class NativeColliderShape
    {
        internal Collider Source;
        internal Rigidbody Body;
        /// <summary>
        /// Body this one is jointed to, taken from its first joint that has a connected body; null
        /// if there is none.
        /// </summary>
        internal Rigidbody Proximal;
        /// <summary>
        /// Role index from NativeCostumeRules.Bone for the body's name.
        /// </summary>
        internal int Role;
        /// <summary>
        /// Null until Refresh runs; each call rebuilds it from the collider's current transform.
        /// </summary>
        internal AnatomyCapsule Shape;
        internal static NativeColliderShape[] Read(UnitRef unit)
        {
            // Includes inactive colliders; a body carrying a CollisionWeapon stays only if its
            // name looks anatomical. Other collider types, such as mesh colliders, are dropped
            // after mapping.
            return unit.Unit.GetComponentsInChildren<Collider>(true)
                .Where(c => c && c.attachedRigidbody && unit.Bodies.Contains(c.attachedRigidbody)
                    && (!Weapon(c.attachedRigidbody) || Anatomical(c.attachedRigidbody.name)))
                .Select(c => new NativeColliderShape
                {
                    Source = c,
                    Body = c.attachedRigidbody,
                    Role = NativeCostumeRules.Bone(c.attachedRigidbody.name),
                    Proximal = Parent(c.attachedRigidbody)
                })
                .Where(s => s.Source is CapsuleCollider || s.Source is SphereCollider || s.Source is BoxCollider)
                .ToArray();
        }

        private static bool Weapon(Rigidbody body)
        {
            Type type = R.Type("CollisionWeapon");
            return type != null
                && body.GetComponent(type);
        }
        private static bool Anatomical(string name)
        {
            // Case-insensitive substring test, so for example "RightHand_Weapon" counts because it
            // contains "hand".
            string lower = name.ToLowerInvariant();
            return lower.Contains("head") || lower.Contains("torso") || lower.Contains("hip")
                || lower.Contains("elbow") || lower.Contains("arm") || lower.Contains("knee")
                || lower.Contains("leg") || lower.Contains("hand") || lower.Contains("foot");
        }

        private static Rigidbody Parent(Rigidbody body)
        {
            // When a body has several joints, only the first with a connected body is used.
            return body.GetComponents<Joint>()
                .Where(j => j && j.connectedBody)
                .Select(j => j.connectedBody)
                .FirstOrDefault();
        }

        /// <summary>
        /// Reduces the collider to a segment, Center plus or minus Axis times Half, swept by
        /// Radius, all in world units.
        /// </summary>
        internal void Refresh()
        {
            Component component = Source;
            Transform xf = component.transform;
            Vector3 center = xf.position; Vector3 axis = Vector3.up; float half = 0f, radius = 0f;
            if (Source is CapsuleCollider cap) {
                center = xf.TransformPoint(cap.center);
                int direction = cap.direction;
                // Direction 0, 1 or 2 picks local X, Y or Z; TransformVector keeps the scale, so
                // the vector's length later scales the half-length.
                Vector3 local = Vector3.zero; local[direction] = 1f;
                Vector3 lineak = xf.TransformVector(local);
                axis = lineak.normalized;
                Vector3 scale = xf.lossyScale;
                // Radius takes the larger absolute scale of the two cross axes, so a capsule
                // squashed on one side keeps the wider radius.
                radius = cap.radius * Mathf.Max(Mathf.Abs(scale[(direction + 1) % 3]), Mathf.Abs(scale[(direction + 2) % 3]));
                // Half covers only the straight part: height 2 and radius 0.5 along unscaled Y
                // give half 0.5. A height at or below twice the radius gives 0, which is a sphere.
                half = Mathf.Max(0f, cap.height * 0.5f - cap.radius) * lineak.magnitude;
            } else if (Source is SphereCollider sphere) { center = xf.TransformPoint(sphere.center);
                Vector3 scale = xf.lossyScale;
                // A sphere keeps axis up and half 0, with its radius scaled by the largest
                // absolute scale.
                radius = sphere.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z));
            } else {
                BoxCollider box = Source as BoxCollider;
                center = xf.TransformPoint(box.center);
                // Extents are scaled to world size and made positive; the longest picks the axis,
                // with ties going to Y over X and to the earlier axis over Z.
                Vector3 world = Vector3.Scale(box.size, xf.lossyScale);
                world = new Vector3(Mathf.Abs(world.x), Mathf.Abs(world.y), Mathf.Abs(world.z));
                int axisIndex = world.x > world.y ? 0 : 1; if (world.z > world[axisIndex]) axisIndex = 2;
                Vector3 local = Vector3.zero; local[axisIndex] = 1f;
                // TransformDirection ignores scale, because the world extents already include it.
                Vector3 lineak = xf.TransformDirection(local);
                axis = lineak.normalized;
                // Example: size (0.2, 0.8, 0.3) at unit scale gives axis Y, radius 0.15 (half the
                // larger other side) and half 0.4 - 0.15 = 0.25.
                radius = Mathf.Max(world[(axisIndex + 1) % 3], world[(axisIndex + 2) % 3]) * 0.5f;
                half = Mathf.Max(0f, world[axisIndex] * 0.5f - radius);
            }
            Shape = new AnatomyCapsule {
                Center = P(center), Axis = P(axis), Half = half, Radius = Mathf.Max(0.01f, radius), Role = Role };
        }
        internal RigPoint ProximalPoint(UnitRef unit)
        {
            // With no joint parent, falls back to the unit's torso position, then to the unit
            // position.
            return P(Proximal ? Proximal.worldCenterOfMass : (unit.Torso ? unit.Torso.position : unit.Position));
        }

        /// <summary>
        /// Point starts as the body's centre of mass, or zero for a null body; it stays that way
        /// when the body has no readable shapes, and false is returned.
        /// </summary>
        internal static bool Palm(UnitRef u, Rigidbody body, out Vector3 point)
        {
            point = body ? body.worldCenterOfMass : Vector3.zero;
            // Rescans the whole unit on each call, then keeps only the shapes on this body.
            NativeColliderShape[] parts = Read(u).Where(s => s.Body == body).ToArray();
            if (parts.Length == 0) return false;
            foreach (NativeColliderShape s in parts) s.Refresh();
            // The longest straight segment wins; OrderByDescending is stable, so ties keep Read's
            // order.
            NativeColliderShape best = parts.OrderByDescending(s => s.Shape.Half).First();
            point = V(best.Shape.Palm(best.ProximalPoint(u)));
            // Point is overwritten even when the result is not finite, so callers must check the
            // return value.
            return HulkCombat.Finite(point);
        }
        internal static RigPoint P(Vector3 v) { return new RigPoint(v.x, v.y, v.z); }
        internal static Vector3 V(RigPoint p) { return new Vector3(p.X, p.Y, p.Z); }
    }

    internal static class NativeCostumeRules
    {
        /// <summary>
        /// Maps a bone name to a role: 0 pelvis, 1 anything else, 2 head, then left/right pairs 3/6
        /// upper arm, 4/7 elbow or forearm, 5/8 hand, 9/12 thigh, 10/13 knee, 11/14 foot. Tests run
        /// top to bottom, so "forearm" is caught before the arm test, which it would also match.
        /// </summary>
        internal static int Bone(string name)
        {
            string n = (name ?? "").ToLowerInvariant();
            // A name is left only if it has "left" or ends in "_l"; every other name, including
            // one with no side, gets the right-hand number.
            bool left = n.Contains("left") || n.EndsWith("_l");
            if (n.Contains("head") || n.Contains("eye") || n.Contains("jaw")) return 2;
            if (n.Contains("wrist") || n.Contains("hand") || n.Contains("finger")) return left ? 5 : 8;
            if (n.Contains("elbow") || n.Contains("forearm")) return left ? 4 : 7;
            if (n.Contains("arm") || n.Contains("shoulder")) return left ? 3 : 6;
            if (n.Contains("foot") || n.Contains("ankle") || n.Contains("toe")) return left ? 11 : 14;
            if (n.Contains("knee") || n.Contains("shin")) return left ? 10 : 13;
            // && binds tighter than ||: thigh and leg always match, but hip only with a side. So
            // "hip_r" gives 12, while plain "hip" falls through to the next test and gives 0.
            if (n.Contains("thigh") || n.Contains("leg") || n.Contains("hip") && (n.Contains("left") || n.Contains("right") || n.EndsWith("_l") || n.EndsWith("_r"))) return left ? 9 : 12;
            if (n.Contains("waist") || n.Contains("pelvis") || n == "hip" || n.Contains("root")) return 0;
            return 1;
        }

        internal static bool ReplacedBySurface(string name, int child)
        {
            // Any non-negative child index counts whatever the name; otherwise names match exactly
            // or by prefix, case-sensitively.
            return child >= 0 || name == "Tunic" || name == "Collar" || name == "Waist"
                || name == "RippedWaist" || name.StartsWith("Boot") || name.StartsWith("Glove");
        }

        /// <summary>
        /// Picks a colour index from the form and role; unlisted forms give 11 for head or hands,
        /// else 13. Hawkeye example: head and hands 4; feet, legs (roles 9 to 14) and pelvis 2;
        /// torso and arms 7.
        /// </summary>
        internal static int Color(WobblerForm f, int b)
        {
            bool head = b == 2, hand = b == 5 || b == 8, foot = b == 11 || b == 14;
            switch (f) {
            case WobblerForm.Maestro: return b == 0 || b == 9 || b == 12 ? 8 : 10;
            case WobblerForm.Minister: return head || hand ? 4 : 7;
            case WobblerForm.GravityPolice: return 13;
            case WobblerForm.SpiderMan: return head || hand || foot || b == 1 || b == 4 || b == 7 ? 0 : 1;
            case WobblerForm.IronSpider: return b == 0 || b == 3 || b == 6 || b == 9 || b == 12 ? 14 : 0;
            case WobblerForm.CaptainAmerica: return head ? 4 : hand || foot ? 5 : 1;
            case WobblerForm.Hawkeye: return head || hand ? 4 : foot || b > 8 || b == 0 ? 2 : 7;
            case WobblerForm.BlackWidow: return head || hand ? 4 : 2;
            case WobblerForm.Banner: return head || hand ? 4 : foot ? 5 : b > 8 || b == 0 ? 8 : 9;
            case WobblerForm.Hulk: return b == 0 || b == 9 || b == 12 ? 8 : 10;
            case WobblerForm.BannerTorn: return b == 0 || b == 9 || b == 12 ? 8 : 4;
            case WobblerForm.Tony: return head || hand ? 4 : foot ? 2 : 7;
            case WobblerForm.IronMan: return b == 4 || b == 7 || b == 9 || b == 12 ? 6 : 0;
            case WobblerForm.Hulkbuster: return head ? 0 : 7;
            case WobblerForm.Thor: return head || hand || b == 3 || b == 6 ? 4 : b == 4 || b == 7 ? 11 : foot ? 5 : 2;
            case WobblerForm.Loki: return head || hand ? 4 : foot ? 2 : 12;
            case WobblerForm.Wolverine: return b == 0 || b == 4 || b == 7 || b == 10 || b == 13 || hand || foot ? 19 : 18;
            case WobblerForm.Venom: return 20;
            case WobblerForm.DoctorStrange: return head ? 4 : hand ? 6 : foot ? 5 : b == 0 || b == 9 || b == 12 || b == 10 || b == 13 ? 2 : 22;
            }
            return head || hand ? 11 : 13;
        }
        /// <summary>
        /// Groups roles: upper arms 1, head 5, elbows and hands 2 (role 6 is already caught by the
        /// first test), legs and pelvis 4, and role 1 or any unknown value 0.
        /// </summary>
        internal static int Region(int b)
        {
            if (b == 3 || b == 6) return 1; if (b == 2) return 5;
            if (b >= 4 && b <= 8) return 2; return b >= 9 || b == 0 ? 4 : 0;
        }
        /// <summary>
        /// Accepts a palm only if all inputs are finite, scale exceeds 0.01, the mesh has at least
        /// six vertices and the palm lies within 0.9 × scale of the body point; at scale 1, a palm
        /// 0.95 away is rejected.
        /// </summary>
        internal static bool PalmValid(RigPoint palm, RigPoint body,
            float scale, int vertices)
        {
            return Finite(palm) && Finite(body) && Finite(scale) && scale > 0.01f
                && vertices >= 6 && (palm - body).Length < 0.9f * scale;
        }
        /// <summary>
        /// Steps back from the palm by the pivot expressed in the item's axes and scaled by size,
        /// so the item's local pivot lands on the palm. Identity basis, pivot (0, 0.1, 0) and size
        /// 2 give palm - (0, 0.2, 0).
        /// </summary>
        internal static RigPoint GripOrigin(RigPoint palm, RigBasis basis,
            RigPoint pivot, float size)
        {
            return palm - (basis.X * pivot.X + basis.Y * pivot.Y + basis.Z * pivot.Z) * size;
        }
        internal static bool Finite(float f) { return !float.IsNaN(f) && !float.IsInfinity(f); }
        private static bool Finite(RigPoint p)
        {
            return Finite(p.X) && Finite(p.Y) && Finite(p.Z);
        }

        /// <summary>
        /// Finds p's barycentric weights in triangle abc using X and Y only, then interpolates Z.
        /// Returns false for a near-degenerate triangle (|denom| &lt; 1e-8) or a point outside by
        /// more than 1e-4. Example: a (0,0,1), b (1,0,2), c (0,1,3) and p at (0,0) give denom 1, u
        /// 1, v 0, w 0, depth 1.
        /// </summary>
        internal static bool Depth(RigPoint p, RigPoint a, RigPoint b, RigPoint c, out float depth)
        {
            depth = 0f;
            float denom = (b.Y - c.Y) * (a.X - c.X) + (c.X - b.X) * (a.Y - c.Y);
            if (Math.Abs(denom) < 1e-8f) return false;
            float u = ((b.Y - c.Y) * (p.X - c.X) + (c.X - b.X) * (p.Y - c.Y)) / denom;
            float v = ((c.Y - a.Y) * (p.X - c.X) + (a.X - c.X) * (p.Y - c.Y)) / denom;
            float w = 1f - u - v;
            if (u < -1e-4f || v < -1e-4f || w < -1e-4f) return false;
            depth = u * a.Z + v * b.Z + w * c.Z;
            return Finite(depth);
        }
    }
}
