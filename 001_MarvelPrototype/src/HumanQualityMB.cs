/*
 * Three one-shot setup components, for Doctor Strange, Venom and Wolverine, each build a character
 * on the unit's object in the same way. Each one tags a MarvelCharacter profile, adds and builds
 * the visual, then adds the controller and initializes it with the pieces already built. An
 * attempted flag set before the try means each runs at most once. On an exception, the components
 * they hold references to are destroyed in reverse order and the error is logged.
 */
using System;
using BepInEx;
using UnityEngine;

namespace MarvelPrototype
{
    // Doctor Strange: unique profile and unit-owned arcane runtime.
    public sealed class StrangeSetup : MonoBehaviour
    {
        bool attempted;
        internal void Attach(UnitRef unit)
        {
            if (attempted) return;
            // Set first, so a failed attempt is not repeated; later calls return immediately.
            attempted = true;
            StrangeVisual visual = null;
            StrangeController controller = null;
            MarvelCharacter marvel = null;
            try
            {
                marvel = gameObject.AddComponent<MarvelCharacter>();
                marvel.CharacterID = MarvelCharacterID.DoctorStrange;
                marvel.Unit = unit;
                gameObject.AddComponent<StrangeImmunity>();
                visual = gameObject.AddComponent<StrangeVisual>();
                visual.Build(unit);
                controller = gameObject.AddComponent<StrangeController>();
                // Initialize receives the visual already built above, which is why Build must run
                // first.
                controller.Initialize(unit, visual);
                Launcher.LogInfo("Doctor Strange ready: cloak of levitation, sling-ring portals, shields, Crimson Bands, whips, Images of Ikonn, Mirror Dimension, time, astral form, butterfly transmutation, 6 escapes + final 7th death; symbiote-immune; unit=" + unit.Id);
            }
            catch (Exception e)
            {
                // Each check uses Unity's object test, which is false for a reference never
                // assigned because an earlier step threw, so only components that were added get
                // destroyed; Destroy removes them at the end of the frame.
                if (controller) UnityEngine.Object.Destroy(controller);
                if (visual) UnityEngine.Object.Destroy(visual);
                if (marvel) UnityEngine.Object.Destroy(marvel);
                Launcher.LogError("Doctor Strange setup failed once: " + e);
            }
        }
    }

    // Venom: dedicated profile, authored model, specialized body and controller.
    public sealed class VenomSetup : MonoBehaviour
    {
        bool attempted;
        internal void Attach(UnitRef unit)
        {
            if (attempted) return;
            attempted = true;
            VenomVisual visual = null;
            // Venom reuses the Wolverine body component type.
            WolverineBody body = null;
            VenomController controller = null;
            MarvelCharacter marvel = null;
            try
            {
                marvel = gameObject.AddComponent<MarvelCharacter>();
                marvel.CharacterID = MarvelCharacterID.Venom;
                marvel.Unit = unit;
                visual = gameObject.AddComponent<VenomVisual>();
                visual.Build(unit);
                body = gameObject.AddComponent<WolverineBody>();
                // The second argument is true here, while WolverineSetup passes false to the same
                // Build method.
                body.Build(unit, true);
                controller = gameObject.AddComponent<VenomController>();
                // The controller takes both the visual and the body, so both must be built before
                // this call.
                controller.Initialize(unit, visual, body);
                Launcher.LogInfo("Venom ready: symbiote body, tendrils, claws, grab/leap/barrage/devour, wall predator, roar, regeneration with fire/sonic weakness, Last Host + victim infection; unit=" + unit.Id);
            }
            catch (Exception e)
            {
                // Torn down in reverse order of creation: controller, body, visual, profile.
                if (controller) UnityEngine.Object.Destroy(controller);
                if (body) UnityEngine.Object.Destroy(body);
                if (visual) UnityEngine.Object.Destroy(visual);
                if (marvel) UnityEngine.Object.Destroy(marvel);
                Launcher.LogError("Venom setup failed once: " + e);
            }
        }
    }

    // Wolverine: dedicated profile, model, body with regeneration and
    // wound-aware appearance, and controller. Built once.
    public sealed class WolverineSetup : MonoBehaviour
    {
        bool attempted;
        internal void Attach(UnitRef unit)
        {
            if (attempted) return;
            attempted = true;
            WolverineVisual visual = null;
            WolverineBody body = null;
            WolverineController controller = null;
            MarvelCharacter marvel = null;
            try
            {
                marvel = gameObject.AddComponent<MarvelCharacter>();
                marvel.CharacterID = MarvelCharacterID.Wolverine;
                marvel.Unit = unit;

                visual = gameObject.AddComponent<WolverineVisual>();
                visual.Build(unit);
                body = gameObject.AddComponent<WolverineBody>();
                // Same body type as Venom, built with false as the second argument.
                body.Build(unit, false);
                controller = gameObject.AddComponent<WolverineController>();
                // Initialize needs the built visual and body; a throw from either earlier step
                // skips it.
                controller.Initialize(unit, visual, body);
                Launcher.LogInfo("Wolverine ready: yellow/blue suit, 2x3 adamantium claws, layered skeleton/skin/suit wounds, regeneration, berserker, counters, four finishers; unit=" + unit.Id);
            }
            catch (Exception e)
            {
                if (controller) UnityEngine.Object.Destroy(controller);
                if (body) UnityEngine.Object.Destroy(body);
                if (visual) UnityEngine.Object.Destroy(visual);
                if (marvel) UnityEngine.Object.Destroy(marvel);
                // The message says once because attempted stays true and the setup never retries.
                Launcher.LogError("Wolverine setup failed once: " + e);
            }
        }
    }
}
