/*
 * Two one-shot setup components, for Tony Stark and Thor, attach a character to a unit's object.
 * Each adds a tagged MarvelCharacter profile, a built visual and a controller initialized with
 * that visual. Each runs at most once because attempted is set before the try. On an exception the
 * visual and controller, if added, are destroyed and the error is logged.
 */
using System;
using BepInEx;
using UnityEngine;

namespace MarvelPrototype
{
    // Tony Stark's dedicated flight/Repulsor/suit/nanotech controller.
    public sealed class StarkSetup : MonoBehaviour
    {
        bool attempted;
        internal void Attach(UnitRef unit)
        {
            if (attempted) return;
            // Set before anything can throw, so a failure is not retried on later calls.
            attempted = true;
            IronManVisual visual = null;
            IronManController controller = null;
            try
            {
                MarvelCharacter marvel = gameObject.AddComponent<MarvelCharacter>();
                marvel.CharacterID = MarvelCharacterID.TonyStark;
                marvel.Unit = unit;
                visual = gameObject.AddComponent<IronManVisual>();
                visual.Build(unit, false);   // civilian until first Nanotech
                controller = gameObject.AddComponent<IronManController>();
                // The controller receives the visual built above and null as its third argument.
                controller.Initialize(unit, visual, null);
                Launcher.LogInfo("Tony Stark ready: civilian start, nanotech, flight, physical weapons, Hulkbuster; unit=" + unit.Id);
            }
            catch (Exception e)
            {
                // Unity's object test skips references that were never assigned because an earlier
                // step threw.
                if (controller) UnityEngine.Object.Destroy(controller);
                if (visual) UnityEngine.Object.Destroy(visual);
                Launcher.LogError("Iron Man setup failed once: " + e);
            }
        }
    }

    // Thor: two physical weapons, lightning and air rush.
    public sealed class ThorSetup : MonoBehaviour
    {
        bool attempted;
        internal void Attach(UnitRef unit)
        {
            if (attempted) return;
            attempted = true;
            ThorVisual visual = null;
            ThorController controller = null;
            try
            {
                MarvelCharacter marvel = gameObject.AddComponent<MarvelCharacter>();
                marvel.CharacterID = MarvelCharacterID.Thor;
                marvel.Unit = unit;
                visual = gameObject.AddComponent<ThorVisual>();
                visual.Build(unit);
                controller = gameObject.AddComponent<ThorController>();
                // Called only after Build succeeds, since it takes the built visual.
                controller.Initialize(unit, visual);
                Launcher.LogInfo("Thor ready: two unique physical weapons, lightning, finite air rush and Marvel interactions; unit=" + unit.Id);
            }
            catch (Exception e)
            {
                if (controller) UnityEngine.Object.Destroy(controller);
                if (visual) UnityEngine.Object.Destroy(visual);
                Launcher.LogError("Thor setup failed once: " + e);
            }
        }
    }
}
