using System;
using UnityEngine;

namespace MarvelPrototype
{
    /// <summary>
    /// Attaches the Galactus character, body and controller to a unit once; on failure every
    /// component added so far is removed again and the error is logged.
    /// </summary>
public sealed class GalactusSetup : MonoBehaviour
    {
        private bool attempted;

        internal void Attach(UnitRef unit)
        {
            // Runs only once per component, so even a failed attach is not retried.
            if (attempted) return;
            attempted = true;
            GalactusBody body = null;
            GalactusController controller = null;
            MarvelCharacter character = null;
            try
            {
                character = gameObject.AddComponent<MarvelCharacter>();
                character.CharacterID = MarvelCharacterID.Galactus;
                character.Unit = unit;
                body = gameObject.AddComponent<GalactusBody>();
                body.Build(unit);
                controller = gameObject.AddComponent<GalactusController>();
                controller.Initialize(unit, body);
                Launcher.LogInfo("Galactus ready: colossal animated body, cosmic fist, sweep, stomp, cosmic beam, grab & throw, absorb, Cosmic Wrath, cosmic energy; unit=" + unit.Id);
            }
            catch (Exception e)
            {
                // Rollback goes in reverse order of addition, and the body is disposed before it
                // is destroyed so whatever Build created is cleaned up too.
                if (controller) Destroy(controller);
                if (body) { body.Dispose(); Destroy(body); }
                if (character) Destroy(character);
                Launcher.LogError("Galactus setup failed once: " + e);
            }
        }
    }
}
