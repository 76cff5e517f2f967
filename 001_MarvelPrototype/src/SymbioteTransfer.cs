/*
 * Flies a symbiote mass from a corpse to a new SymbioteHost and ends in either Bond or
 * TransferFailed. Begin must be called right after AddComponent, since Update reads the host and
 * mass it sets. The object destroys itself either way.
 */
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace MarvelPrototype
{
    // The last-host transfer is a body in flight: it travels to its new host, then bonds.
    public sealed class SymbioteTransfer : MonoBehaviour
    {
        SymbioteHost host;
        Transform mass;
        Vector3 velocity;
        readonly List<SymbioteTendril> trail = new List<SymbioteTendril>();
        float start;
        /// <summary>
        /// Set on arrival or failure, so neither can happen twice.
        /// </summary>
        bool done;

        internal void Begin(UnitRef corpse, SymbioteHost h)
        {
            host = h;
            start = Time.time;
            var blob = HeroProps.Get("VenomProps.bin");
            mass = blob.Part("SymbioteMass").transform;
            mass.name = "Marvel_Symbiote_Mass";
            mass.position = (corpse.Torso ? corpse.Torso.position : corpse.Position) + Vector3.up * 0.2f;
            mass.localScale = Vector3.one * 0.8f;
            velocity = Vector3.up * 4f;
            HeroAudio.Play(HeroSound.VenomRoar, mass.position, 0.55f, 1.25f);
        }
        void Update()
        {
            if (done) return;
            // Leaving battle, or losing the host or its unit, fails the transfer.
            if (!World.InBattle || !host || host.Self == null || !host.Self.Alive) { Fail(); return; }
            Vector3 target = (host.Self.Torso ? host.Self.Torso.position : host.Self.Position) - mass.position;
            float dist = target.magnitude;
            float age = Time.time - start;
            // Travels like a wave: forward plus a bounce, never a straight line.
            Vector3 desired = target.normalized * 13f;
            desired.y += Mathf.Abs(Mathf.Sin(age * 7f)) * 3f;
            // Steers toward the desired speed of 13 at 60 units per second squared, starting from
            // an upward kick of 4, so the path curves.
            velocity = Vector3.MoveTowards(velocity, desired, 60f * Time.deltaTime);
            mass.position += velocity * Time.deltaTime;
            mass.rotation *= Quaternion.Euler(velocity * Time.deltaTime * 40f);
            mass.localScale = Vector3.one * (0.75f + 0.12f * Mathf.Sin(age * 11f));
            // Keeps the mass at least 0.15 above ground found within 1.4 below a point one unit
            // up, ignoring hits on units.
            if (Physics.Raycast(mass.position + Vector3.up, Vector3.down, out var drop, 1.4f, ~0, QueryTriggerInteraction.Ignore)
                && World.Get(drop.collider) == null && mass.position.y < drop.point.y + 0.15f)
                mass.position = new Vector3(mass.position.x, drop.point.y + 0.15f, mass.position.z);
            if (Time.frameCount % 3 == 0)
                MarvelVfx.Wisps(mass.position, new Color(0.05f, 0.05f, 0.08f, 0.8f), 1, 0.15f, 0.6f);
            // The arrival radius grows with the host's scale but never drops below 0.55; dist is
            // measured before this frame's move.
            if (dist < 0.55f * Mathf.Max(1f, host.Self.Scale)) { done = true; host.Bond(); Destroy(mass.gameObject); Destroy(gameObject); return; }
            // Six seconds without arriving fails the transfer.
            if (age > 6f) Fail();
        }
        void Fail() { if (done) return; done = true; if (host) host.TransferFailed(); if (mass) { MarvelVfx.Wisps(mass.position, new Color(0.06f, 0.06f, 0.09f, 0.9f), 12, 0.4f, 1.2f); Destroy(mass.gameObject); } Destroy(gameObject); }

        /// <summary>
        /// Removes the mass if this object is destroyed mid-flight.
        /// </summary>
        void OnDestroy() { if (!done && mass) Destroy(mass.gameObject); }
    }
}
