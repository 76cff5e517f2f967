/*
 * Sets up the Maestro once on the unit's object. The spawn size is ensured first, then a Hulk
 * motor is created and passed to the controller along with the built visual, and the profile is
 * tagged last. Any exception destroys the added components, disposes the motor and logs the error;
 * attempted blocks a retry.
 */
using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace MarvelPrototype
{
    public sealed class MaestroSetup : MonoBehaviour
    {
        bool attempted;
        internal void Attach(UnitRef u)
        {
            if (attempted) return;
            attempted = true;
            HulkMotor motor = null; MaestroVisual visual = null; MaestroController controller = null;
            MarvelCharacter marvel = null;
            try
            {
                MaestroSpawnSize.Ensure(u);
                motor = new HulkMotor(u);
                visual = gameObject.AddComponent<MaestroVisual>();
                visual.Build(u);
                controller = gameObject.AddComponent<MaestroController>();
                controller.Initialize(u, visual, motor);
                marvel = gameObject.AddComponent<MarvelCharacter>();
                marvel.Unit = u;
                marvel.CharacterID = MarvelCharacterID.Maestro;
                Launcher.LogInfo("Maestro ready: native raid boss, throne, Minister, physical War Dog and bounded transport army; unit=" + u.Id);
            }
            catch (Exception e)
            {
                if (controller) UnityEngine.Object.Destroy(controller);
                if (visual) UnityEngine.Object.Destroy(visual);
                if (marvel) UnityEngine.Object.Destroy(marvel);
                // The motor is a plain object, so it is disposed rather than destroyed.
                if (motor != null) motor.Dispose(true);
                Launcher.LogError("Maestro setup failed once: " + e);
            }
        }
    }
}
