/*
 * Spawns a ring of small mesh pieces under this object that fly outward and shrink to nothing over
 * a set lifetime, then destroys the object. Begin lays out the pieces and their velocities, and
 * Update moves them each frame. The static Active counts live bursts, and the counted flag makes
 * each burst decrement it once.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MarvelPrototype
{
    /// <summary>Expanding nanotechnology cloud that dissolves over its lifetime.</summary>
    public sealed class StarkBurst : MonoBehaviour
    {
        internal static int Active;
        private readonly List<Transform> motes = new List<Transform>();
        private readonly List<Vector3> velocity = new List<Vector3>();
        private float start, end, scale;
        private bool impact, counted;

        internal void Begin(float size, float ttl, int count, bool burst)
        {
            // If Begin is never called, end stays 0 and the first Update destroys the object.
            StarkAssets.Ensure(); counted = true; Active++;
            start = Time.time; end = start + ttl; scale = size; impact = burst;
            for (int i = 0; i < count; i++)
            {
                GameObject mote = StarkAssets.Part("NanoMote", transform);
                if (impact)
                    mote.GetComponent<MeshRenderer>().sharedMaterials = new Material[] { StarkAssets.EquipMaterials[4] };
                float angle = i * 2.39996f;
                // Vertical components cycle through 0.30, 0.48 and 0.66 by index.
                Vector3 direction = new Vector3(Mathf.Cos(angle), .30f + i % 3 * .18f, Mathf.Sin(angle));
                velocity.Add(direction * size * (impact ? 5f : 1.8f));
                mote.transform.localRotation = Quaternion.Euler(i * 47f, i * 39f, i * 13f);
                mote.transform.localScale = Vector3.one * size * (impact ? 1.6f : .8f);
                motes.Add(mote.transform);
            }
        }

        void Update()
        {
            if (!World.InBattle || Time.time >= end) { Destroy(gameObject); return; }
            float age = Time.time - start, p = (Time.time - start) / (end - start);
            for (int i = 0; i < motes.Count; i++)
            {
                if (!motes[i]) continue;
                // Impact pieces follow a falling arc of -4 times age squared; the others keep a
                // small fixed lift of 0.08 times scale.
                motes[i].localPosition = velocity[i] * age + (impact ? Vector3.down * 4f * age * age : Vector3.up * .08f * scale);
                // Size shrinks linearly, reaching zero at the end of the lifetime.
                motes[i].localScale = Vector3.one * scale * (impact ? 1.6f : .8f) * (1f - p);
            }
        }

        void OnDestroy() { if (counted) Active = Math.Max(0, Active - 1); counted = false; }
    }

}
