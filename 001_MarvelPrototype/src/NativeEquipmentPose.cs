/*
 * Places a held item on a unit's wrist marker. The item is parented to the marker, turned by a
 * grip that follows the hand, scaled, and moved so its pivot sits on the marker. Grip state
 * belongs to each instance and is rebound whenever the hand changes.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MarvelPrototype
{
    internal sealed class NativeEquipmentPose
    {
        private UnityEngine.Transform parent;
        private readonly HeldWeaponGrip grip = new HeldWeaponGrip();
        /// <summary>
        /// True only in battle, for a live, active unit whose main body exists and is not
        /// kinematic, and which is neither held nor shocked by a web.
        /// </summary>
        internal static bool Aiming(UnitRef u)
        {
            WebStatus status = u.Unit.GetComponent<WebStatus>();
            return World.InBattle && u.Alive && u.Active && u.Main && !u.Main.isKinematic
                && (!status || (!status.Held && !status.Shock));
        }
        internal Quaternion Rotation(Transform hand, Quaternion desired, bool aim)
        {
            // A new hand always takes the desired rotation and rebinds the grip; on the same hand,
            // the target updates only while aiming, otherwise the last request stands.
            if (parent != hand) { parent = hand; grip.Request(Q(desired)); grip.Rebind(); }
            else if (aim) grip.Request(Q(desired));
            GripRotation rotation = grip.Follow(Q(hand.rotation));
            return new Quaternion(rotation.X, rotation.Y, rotation.Z, rotation.W);
        }
        internal void Held(Transform item, UnitRef u, bool left, Quaternion desired,
            float scale, Vector3 pivot, bool aim)
        {
            NativeHeroRig rig = NativeHeroRig.For(u);
            Transform hand = left ? rig.WristL.Marker : rig.WristR.Marker;
            // SetParent with true keeps the world pose; the rotation and position set below then
            // replace it.
            if (item.parent != hand) item.SetParent(hand, true);
            Quaternion rotation = Rotation(hand, desired, aim);
            HawkeyeAssets.WorldScale(item, scale);
            item.rotation = rotation;
            // Origin uses the same rotation and scale just applied, so the pivot ends exactly on
            // the marker.
            item.position = Origin(hand.position, rotation, pivot, scale);
        }

        internal static Vector3 Origin(Vector3 palm, Quaternion q, Vector3 pivot, float size)
        {
            RigPoint p = NativeCostumeRules.GripOrigin(P(palm), new RigBasis { X = P(q * Vector3.right), Y = P(q * Vector3.up), Z = P(q * Vector3.forward) }, P(pivot), size);
            return new Vector3(p.X, p.Y, p.Z);
        }
        private static RigPoint P(Vector3 p) { return new RigPoint(p.x, p.y, p.z); }
        private static GripRotation Q(Quaternion q) { return new GripRotation(q.x, q.y, q.z, q.w); }
    }
}
