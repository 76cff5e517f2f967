/*
 * Sets up Loki once on the unit's object. A flight motor is constructed as a plain object, then
 * the visual and controller are built around it, and the profile is tagged last. On an exception
 * the added components are destroyed, the motor is disposed and the error is logged.
 */
using System;
using BepInEx;
using UnityEngine;

namespace MarvelPrototype
{
    // Loki: custom TABS model, physical staff, mind control, telekinesis
    // and Chitauri waves.
    public sealed class LokiSetup : MonoBehaviour
    {
        bool attempted;
        internal void Attach(UnitRef unit)
        {
            if (attempted) return;
            attempted = true;
            IronManMotor flight = null; LokiVisual visual = null; LokiController controller = null;
            MarvelCharacter marvel = null;
            try
            {
                // Created first because both the visual and the controller are handed this same
                // motor.
                flight = new IronManMotor(unit, true);
                visual = gameObject.AddComponent<LokiVisual>(); visual.Build(unit, flight, false);
                controller = gameObject.AddComponent<LokiController>(); controller.Initialize(unit, visual, flight);
                marvel = gameObject.AddComponent<MarvelCharacter>(); marvel.CharacterID = MarvelCharacterID.Loki; marvel.Unit = unit;
                Launcher.LogInfo("Loki ready: authored TABS model/physical staff, energy, native mind control/copies, bounded telekinesis and persistent 30-second Chitauri waves with ground delivery; unit=" + unit.Id);
            }
            catch (Exception e)
            {
                if (controller) UnityEngine.Object.Destroy(controller);
                if (visual) UnityEngine.Object.Destroy(visual);
                if (marvel) UnityEngine.Object.Destroy(marvel);
                // Not a component, so it is disposed with these two flags instead of destroyed.
                if (flight != null) flight.Dispose(true, false);
                Launcher.LogError("Loki setup failed: " + e);
            }
        }
    }
}
