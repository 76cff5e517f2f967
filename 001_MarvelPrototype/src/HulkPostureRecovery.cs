/*
 * Tracks a unit's stagger cooldown and get-up phase from times the caller passes in. Stagger
 * returns a stagger length only for large, finite hits outside cooldown and outside recovery. Tick
 * starts a 1.35 s recovery once the unit has lain grounded and fallen for 0.22 s, and any dead,
 * held or airborne tick resets the phase.
 */
using System;
using UnityEngine;

namespace MarvelPrototype
{
    // Local reaction state only. Stagger changes timing; standing is granted
    // after the unit has lain fallen on the ground for a short moment.
    internal sealed class HulkPostureRecovery
    {
        internal float StaggerReady;
        internal float RecoverUntil;
        private float nextRecovery;
        private float fallenSince=-1;
        internal bool Recovering;

        internal float Stagger(float damage, float now)
        {
            if (!HulkRules.Finite(damage) || !HulkRules.Finite(now) || damage < 650 ||
                now < StaggerReady || Recovering) return 0;
            float duration = damage >= 2200 ? .8f : .32f;
            // A 2200 hit at time 10 yields 0.8 s and sets StaggerReady to 11.95, so hits before
            // then return 0.
            StaggerReady = now + duration + 1.15f;
            return duration;
        }

        internal bool Tick(float now, bool alive, bool held, bool inFlight, bool grounded, bool fallen)
        {
            if (!alive || held || inFlight || !HulkRules.Finite(now)) { Reset(); return false; }
            if (Recovering)
            {
                if (!grounded || !fallen || now >= RecoverUntil)
                {
                    // Standing up, leaving the ground or timing out ends recovery, and the 0.35 s
                    // gap stops the next one from starting at once.
                    Recovering=false; fallenSince=-1; nextRecovery=now+.35f;
                }
                return Recovering;
            }
            if (!grounded || !fallen) { fallenSince=-1; return false; }
            if (now < nextRecovery) return false;
            if (fallenSince < 0) fallenSince=now;
            if (now-fallenSince < .22f) return false;
            Recovering=true; RecoverUntil=now+1.35f;
            StaggerReady=Math.Max(StaggerReady,RecoverUntil+.45f);
            return true;
        }

        /// <summary>
        /// StaggerReady and nextRecovery are kept, so cooldowns outlast a reset.
        /// </summary>
        internal void Reset() { Recovering=false; RecoverUntil=0; fallenSince=-1; }
    }
}
