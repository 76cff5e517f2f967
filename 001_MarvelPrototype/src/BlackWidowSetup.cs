/*
 * Builds Black Widow's runtime on the unit's object once. A plain motor object is created first
 * and handed to both the visual and the combat AI, and the character profile is tagged last. If
 * any step throws, each piece created so far is destroyed or disposed and the error is logged,
 * with no retry.
 */
using System;
using BepInEx;
using UnityEngine;

namespace MarvelPrototype
{
    // Black Widow: custom model/physics, physical weapons and original
    // signature interactions. Built once after the unit exists.
    public sealed class BlackWidowSetup : MonoBehaviour
    {
        bool attempted;
        internal void Attach(UnitRef unit)
        {
            if (attempted) return;
            // Set before the try, so a setup that throws is never attempted again on this
            // component.
            attempted = true;
            BlackWidowMotor motor = null; BlackWidowVisual visual = null; BlackWidowCombatAI ai = null;
            MarvelCharacter marvel = null;
            try
            {
                motor = new BlackWidowMotor(unit);
                visual = gameObject.AddComponent<BlackWidowVisual>(); visual.Build(unit, motor);
                ai = gameObject.AddComponent<BlackWidowCombatAI>(); ai.Initialize(unit, visual, motor);
                marvel = gameObject.AddComponent<MarvelCharacter>(); marvel.CharacterID = MarvelCharacterID.BlackWidow; marvel.Unit = unit;
                Launcher.LogInfo("Black Widow ready: custom TABS skin, counters, physical takedowns, batons/staff, Bite, pistols, finite gadgets and four Marvel interactions; unit=" + unit.Id);
            }
            catch (Exception e)
            {
                if (ai) UnityEngine.Object.Destroy(ai);
                if (visual) UnityEngine.Object.Destroy(visual);
                if (marvel) UnityEngine.Object.Destroy(marvel);
                // The motor is not a component, so it is disposed rather than destroyed.
                if (motor != null) motor.Dispose(true);
                Launcher.LogError("Black Widow setup failed once: " + e);
            }
        }
    }
}
