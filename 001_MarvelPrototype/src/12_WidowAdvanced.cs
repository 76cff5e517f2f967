/*
 * Verbose-only diagnostic logging throttled per key, plus a plain record of one hit's victim,
 * attacker, damage and outcome.
 */
using System.Collections.Generic;
using BepInEx;
using UnityEngine;
using Object=UnityEngine.Object;
namespace MarvelPrototype{
/// <summary>Diagnostic logging, throttled per key. Off by default; active only while
/// Diag.Verbose is set.</summary>
internal static class Diag{
 internal static bool Verbose;
 static readonly Dictionary<string,float> last=new Dictionary<string,float>();
 internal static void Log(string key,string message,float minInterval=0){
  if(!Verbose)return;
  float now=Time.unscaledTime;float previous;
  // A zero interval or a key never logged before always logs; otherwise a repeat within
  // minInterval of unscaled time is dropped.
  if(minInterval>0&&last.TryGetValue(key,out previous)&&now-previous<minInterval)return;
  // Clearing the map past 512 keys bounds memory but resets the throttle for every key.
  last[key]=now;if(last.Count>512)last.Clear();Launcher.LogInfo("[diag] "+message);
 }
}
internal sealed class MarvelHit{internal UnitRef Victim;internal object Handler;internal float Damage;internal Vector3 Direction;internal Component Damager;internal UnitRef Attacker;internal bool Lethal,DirectDeath;internal float HealthBefore;}
}
