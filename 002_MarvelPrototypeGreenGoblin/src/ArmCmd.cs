/*
 * Holds one arm command as mutable fields: task (default Aiming), goal and done callbacks, speed
 * 10, time 1, Until true, opening, strike.
 */
using System;

using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UDebug = UnityEngine.Debug;

namespace MarvelPrototype.GreenGoblin {
internal sealed class ArmCmd {
 internal ArmTask Task=ArmTask.Aiming; internal System.Func<Vector3> Goal; internal float Speed=10f,Time=1f; internal bool Until=true;internal float Open; internal bool Strike; internal System.Func<bool> Done; internal System.Action Enter;
}
}
