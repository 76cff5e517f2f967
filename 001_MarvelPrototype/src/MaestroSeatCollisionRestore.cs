/*
 * Holds collider pairs and reapplies each pair's stored ignore flag through
 * Physics.IgnoreCollision when battle ends, the rider dies or is gone, or a timeout passes, then
 * destroys its own GameObject. Restore runs once, whether reached from Update, CancelOwner,
 * OnDisable or OnDestroy.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace MarvelPrototype
{
    public sealed class MaestroSeatCollisionRestore : MonoBehaviour
    {
        private UnitRef rider;
        private float end;
        private bool done;
        internal int OwnerId;
        private readonly List<HulkCollisionLease.Pair> pairs = new List<HulkCollisionLease.Pair>();

        internal void Begin(UnitRef u, System.Collections.Generic.IEnumerable<HulkCollisionLease.Pair> original, float seconds)
        {
            rider = u; OwnerId = u.Id;
            pairs.AddRange(original);
            // The timeout is clamped, so 5 seconds becomes 2.5 and 0 becomes 0.1.
            end = Time.time + Mathf.Clamp(seconds, 0.1f, 2.5f);
        }

        void Update()
        {
            if (!World.InBattle || rider == null || !rider.Alive || Time.time >= end)
            {
                Restore();
                return;
            }
        }

        internal void Restore()
        {
            if (done)
                return;

            // Set before Destroy, because the later OnDisable and OnDestroy calls re-enter Restore
            // and must return early.
            done = true;
            foreach (var pair in pairs)
            {
                // Unity's null check skips pairs whose colliders were already destroyed.
                if (pair.A && pair.B)
                    Physics.IgnoreCollision(pair.A, pair.B, pair.Ignore);
            }
            pairs.Clear();
            Destroy(gameObject);
        }

        internal static void CancelOwner(int id)
        {
            // Each instance with a matching owner id restores its pairs.
            foreach (var rider in FindObjectsOfType<MaestroSeatCollisionRestore>())
            {
                if (rider && rider.OwnerId == id)
                    rider.Restore();
            }
        }

        void OnDisable()
        {
            Restore();
        }

        void OnDestroy()
        {
            Restore();
        }
    }
}
