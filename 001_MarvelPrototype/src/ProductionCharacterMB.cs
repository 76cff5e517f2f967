/*
 * Attaches Spider-Man, Captain America, Hawkeye and Banner/Hulk to a unit's object, each setup
 * running at most once through a flag set before any work. Captain, Hawkeye and Hulk follow one
 * pattern: tag the profile, build the visual, initialize the controller with it, and destroy what
 * was added if anything throws. Spider-Man instead sets up combat and suit in separate try blocks
 * so that one can fail alone. It adds the Iron Spider controller only when both succeeded, and it
 * always logs the outcome of each part.
 */
using System;
using BepInEx;
using UnityEngine;

namespace MarvelPrototype
{
    // One-shot component: attaches the defensive production scaffold once per
    // live unit.
    public sealed class SpiderSetup : MonoBehaviour
    {
        bool attempted;
        internal void Attach(UnitRef unit)
        {
            if (attempted) return;
            attempted = true;

            // The character profile comes first. Combat and suit are set up
            // separately so that a failure in one leaves the other in place.
            MarvelCharacter marvel = GetComponent<MarvelCharacter>();
            // An existing profile on the object is reused rather than duplicated; this step sits
            // outside any try, so an exception here reaches the caller with attempted already
            // true.
            if (!marvel) marvel = gameObject.AddComponent<MarvelCharacter>();
            marvel.CharacterID = MarvelCharacterID.SpiderMan;
            marvel.Unit = unit;

            // Both flags gate the Iron Spider step below and feed the final status line.
            bool combatReady = false;
            bool suitReady = false;
            SpiderBrain brain = null;
            try
            {
                brain = gameObject.AddComponent<SpiderBrain>();
                // The brain stays disabled while it is initialized with its unit
                // and is enabled afterwards.
                brain.enabled = false;
                // While disabled, Unity skips its per-frame updates; re-enabling after Initialize
                // means any OnEnable logic runs with the unit already set.
                brain.Initialize(unit);
                brain.enabled = true;
                combatReady = true;
            }
            catch (Exception e)
            {
                // The destroyed brain stays referenced in brain, but combatReady remains false, so
                // it is never passed to the Iron Spider controller.
                if (brain) UnityEngine.Object.Destroy(brain);
                Launcher.LogError("Spider-Man combat setup failed once for unit " + unit.Id + ": " + e);
            }

            SpiderSuit suit = null;
            try
            {
                // Add and build the visual independently of the combat system.
                suit = gameObject.AddComponent<SpiderSuit>();
                suit.Build(unit);
                // Readiness comes from Built rather than from Build returning, so a build that
                // finishes without throwing but reports not built keeps the suit yet blocks Iron
                // Spider.
                suitReady = suit.Built;
            }
            catch (Exception e)
            {
                if (suit) UnityEngine.Object.Destroy(suit);
                Launcher.LogError("Spider-Man model setup failed once for unit " + unit.Id + ": " + e);
            }


            // The Iron Spider controller begins only after both systems
            // it depends on exist.
            if (combatReady && suitReady)
            {
                try
                {
                    IronSpiderController controller =
                        gameObject.AddComponent<IronSpiderController>();
                    // Receives the built suit and the initialized brain, which is why both flags
                    // must be true.
                    controller.Initialize(unit, suit, brain);
                }
                catch (Exception e)
                {
                    // The controller variable from the try is out of scope here, so it is found
                    // again on the object and removed if AddComponent had succeeded.
                    IronSpiderController controller =
                        GetComponent<IronSpiderController>();
                    if (controller) UnityEngine.Object.Destroy(controller);
                    Launcher.LogError("Iron Spider setup failed: " + e);
                }
            }

            // Logged whether or not either part failed; the Iron Spider outcome appears only in
            // its own error message.
            Launcher.LogInfo("Spider-Man unit " + unit.Id + ": model=" + (suitReady ? "ready" : "FAILED") +
                             ", combat=" + (combatReady ? "ready" : "FAILED"));
        }
    }

    // Captain America: authored suit, shield and holster.
    public sealed class CaptainSetup : MonoBehaviour
    {
        bool attempted;
        internal void Attach(UnitRef unit)
        {
            if (attempted) return;
            attempted = true;
            CaptainVisual visual = null;
            CaptainController controller = null;
            try
            {
                MarvelCharacter marvel = gameObject.AddComponent<MarvelCharacter>();
                marvel.CharacterID = MarvelCharacterID.CaptainAmerica;
                marvel.Unit = unit;
                visual = gameObject.AddComponent<CaptainVisual>();
                visual.Build(unit);
                controller = gameObject.AddComponent<CaptainController>();
                // Called only once the visual is built, since the controller takes it.
                controller.Initialize(unit, visual);
                Launcher.LogInfo("Captain America ready: authored suit/shield/holster; unit=" + unit.Id);
            }
            catch (Exception e)
            {
                if (controller) UnityEngine.Object.Destroy(controller);
                if (visual) UnityEngine.Object.Destroy(visual);
                Launcher.LogError("Captain America setup failed once: " + e);
            }
        }
    }

    // Hawkeye: custom authored TABS model, eight physical arrows and melee.
    public sealed class HawkeyeSetup : MonoBehaviour
    {
        bool attempted;
        internal void Attach(UnitRef unit)
        {
            if (attempted) return;
            attempted = true;
            HawkeyeVisual visual = null;
            HawkeyeController controller = null;
            try
            {
                MarvelCharacter marvel = gameObject.AddComponent<MarvelCharacter>();
                marvel.CharacterID = MarvelCharacterID.Hawkeye;
                marvel.Unit = unit;
                visual = gameObject.AddComponent<HawkeyeVisual>();
                visual.Build(unit);
                controller = gameObject.AddComponent<HawkeyeController>();
                controller.Initialize(unit, visual);
                Launcher.LogInfo("Hawkeye ready: TABS model/bow/quiver, eight physical arrow types, melee and team combo; unit=" + unit.Id);
            }
            catch (Exception e)
            {
                if (controller) UnityEngine.Object.Destroy(controller);
                if (visual) UnityEngine.Object.Destroy(visual);
                // The arrow and melee systems are not added by this method, so they are looked up
                // on the object and removed if present.
                HawkeyeArrowSystem arrows = GetComponent<HawkeyeArrowSystem>();
                if (arrows) UnityEngine.Object.Destroy(arrows);
                HawkeyeMeleeSystem melee = GetComponent<HawkeyeMeleeSystem>();
                if (melee) UnityEngine.Object.Destroy(melee);
                Launcher.LogError("Hawkeye setup failed once: " + e);
            }
        }
    }

    // Banner/Hulk: visual and controller.
    public sealed class HulkSetup : MonoBehaviour
    {
        bool attempted;
        internal void Attach(UnitRef unit)
        {
            if (attempted) return;
            attempted = true;
            HulkVisual visual = null;
            HulkController controller = null;
            try
            {
                MarvelCharacter marvel = gameObject.AddComponent<MarvelCharacter>();
                marvel.CharacterID = MarvelCharacterID.BannerHulk;
                marvel.Unit = unit;
                visual = gameObject.AddComponent<HulkVisual>();
                visual.Build(unit);
                controller = gameObject.AddComponent<HulkController>();
                // This setup logs nothing on success; only a failure is reported.
                controller.Initialize(unit, visual);
            }
            catch (Exception e)
            {
                if (controller) UnityEngine.Object.Destroy(controller);
                if (visual) UnityEngine.Object.Destroy(visual);
                Launcher.LogError("Banner/Hulk setup failed once: " + e);
            }
        }
    }

}
