/*
 * Holds Mysterio's tuning as static fields whose initializers are the defaults, and lets Bind
 * replace most of them from a BepInEx config file under the section "Mysterio". Each bound value
 * is read through F, which clamps it into a fixed range, and Bind then repairs two pairs of
 * settings that depend on each other. Size, Mass, TurnRate, DroneFade, RepositionSeconds,
 * TrapTrigger, ShockCooldown and BlasterCooldown have no config entry, so they keep their initial
 * values. Values read before Bind runs are the defaults.
 */
using System.Linq;

using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MarvelPrototype.GreenGoblin {
internal static class MysterioRules {
 /// <summary>
 /// Integer settings go through the float path and are truncated after clamping, so a stored
 /// MaxDrones of 3.9 becomes 3.
 /// </summary>
 internal static void Bind(ConfigFile c) {
  Health=F(c,"Mysterio","Health",Health,"Mysterio HP (native TABS health). He wins by deception, not by soaking damage.",100,20000);
  Cost=(int)F(c,"Mysterio","Cost",Cost,"Placement cost.",100,60000);
  Height=F(c,"Mysterio","HeightMeters",Height,"Model height in metres.",1.4f,2.6f);
  WalkSpeed=F(c,"Mysterio","WalkSpeed",WalkSpeed,"Walking speed, m/s.",1,6);
  RunSpeed=F(c,"Mysterio","RunSpeed",RunSpeed,"Running speed, m/s.",2,12);
  KeepMin=F(c,"Mysterio","KeepDistanceMin",KeepMin,"Closest preferred distance to his target, m.",3,20);
  KeepMax=F(c,"Mysterio","KeepDistanceMax",KeepMax,"Farthest preferred distance, m.",5,30);
  MaxDrones=(int)F(c,"Mysterio","MaxDrones",MaxDrones,"Most drones active at once.",1,6);
  StartDrones=(int)F(c,"Mysterio","StartDrones",StartDrones,"Drones deployed at the battle start.",0,6);
  DroneReserve=(int)F(c,"Mysterio","DroneReserve",DroneReserve,"Replacement drones per battle (lost drones are rebuilt only from this reserve).",0,12);
  DroneHealth=F(c,"Mysterio","DroneHealth",DroneHealth,"HP of one drone.",10,5000);
  DroneSpeed=F(c,"Mysterio","DroneSpeed",DroneSpeed,"Top drone speed, m/s.",2,25);
  DroneAccel=F(c,"Mysterio","DroneAcceleration",DroneAccel,"Drone acceleration, m/s2.",2,80);
  DroneHover=F(c,"Mysterio","DroneHover",DroneHover,"Hover height above the ground, m.",1,8);
  DroneDamage=F(c,"Mysterio","DroneShotDamage",DroneDamage,"Damage of one drone shot (bursts of 3).",0,500);
  DroneBurstCooldown=F(c,"Mysterio","DroneBurstCooldown",DroneBurstCooldown,"Seconds between bursts of one drone.",0.5f,20);
  DroneRange=F(c,"Mysterio","DroneRange",DroneRange,"Drone weapon range, m.",4,60);
  DroneRedeploy=F(c,"Mysterio","DroneRedeployCooldown",DroneRedeploy,"Seconds before a lost drone can be replaced.",1,60);
  BeamDamage=F(c,"Mysterio","FalseBeamDamage",BeamDamage,"Damage of the synchronized drone shot behind the 'magic' beam.",0,2000);
  BeamCooldown=F(c,"Mysterio","FalseBeamCooldown",BeamCooldown,"Seconds.",0.5f,30);
  BeamRange=F(c,"Mysterio","FalseBeamRange",BeamRange,"m.",4,60);
  DecoyCount=(int)F(c,"Mysterio","DecoyCount",DecoyCount,"Hologram decoys per cast.",1,5);
  DecoyMax=(int)F(c,"Mysterio","DecoyMaxAll",DecoyMax,"Most decoys alive at once (all Mysterios).",1,12);
  DecoySeconds=F(c,"Mysterio","DecoySeconds",DecoySeconds,"Life of a decoy.",1,20);
  DecoyCooldown=F(c,"Mysterio","DecoyCooldown",DecoyCooldown,"Seconds.",2,60);
  SmokeRadius=F(c,"Mysterio","SmokeRadius",SmokeRadius,"Smoke screen radius, m.",1.5f,12);
  SmokeSeconds=F(c,"Mysterio","SmokeSeconds",SmokeSeconds,"Smoke duration.",1,15);
  SmokeCooldown=F(c,"Mysterio","SmokeCooldown",SmokeCooldown,"Seconds.",2,60);
  // SmokeMiss and SmokeSlow are fractions clamped to 0..0.8, so a config entry of 1 is read as
  // 0.8.
  SmokeMiss=F(c,"Mysterio","SmokeMissChance",SmokeMiss,"Chance that an enemy hit on Mysterio inside his own smoke misses (0..0.8).",0,0.8f);
  SmokeSlow=F(c,"Mysterio","SmokeSlow",SmokeSlow,"Slow of enemies inside the smoke (0..0.8).",0,0.8f);
  TrapMax=(int)F(c,"Mysterio","TrapMax",TrapMax,"Traps of one Mysterio at once.",0,5);
  TrapDamage=F(c,"Mysterio","TrapDamage",TrapDamage,"Blast damage of an illusion trap.",0,2000);
  TrapRadius=F(c,"Mysterio","TrapBlastRadius",TrapRadius,"m.",1,8);
  TrapArm=F(c,"Mysterio","TrapArmSeconds",TrapArm,"Delay before a trap is armed.",0.1f,5);
  TrapSeconds=F(c,"Mysterio","TrapSeconds",TrapSeconds,"Trap lifetime.",2,60);
  TrapCooldown=F(c,"Mysterio","TrapCooldown",TrapCooldown,"Seconds.",1,60);
  GrandDamage=F(c,"Mysterio","GrandIllusionDamagePerDrone",GrandDamage,"Area damage added by each drone taking part.",0,2000);
  GrandRadius=F(c,"Mysterio","GrandIllusionRadius",GrandRadius,"m.",2,12);
  GrandCooldown=F(c,"Mysterio","GrandIllusionCooldown",GrandCooldown,"Seconds.",5,120);
  GrandMinDrones=(int)F(c,"Mysterio","GrandIllusionMinDrones",GrandMinDrones,"Drones needed to start it.",1,6);
  ShockDamage=F(c,"Mysterio","ShockGauntletDamage",ShockDamage,"Personal gadget: close-range shock.",0,1000);
  BlasterDamage=F(c,"Mysterio","WristBlasterDamage",BlasterDamage,"Personal gadget: weak wrist blaster (when no drone can shoot).",0,1000);
  // Runs after all clamping: KeepMin 12 with KeepMax 10 gives KeepMax 14, and StartDrones 5 with
  // MaxDrones 4 gives 4. KeepMax stays inside its 5..30 range because KeepMin is capped at 20.
  if(KeepMax<KeepMin+2)KeepMax=KeepMin+2; if(StartDrones>MaxDrones)StartDrones=MaxDrones;
 }
 /// <summary>
 /// Binds the entry with an AcceptableValueRange and clamps the read Value again, so the result
 /// lies in [lo,hi] whatever the file holds; the field's current value serves as the config
 /// default.
 /// </summary>
 static float F(ConfigFile c,string s,string key,float v,string text,float lo,float hi){return Mathf.Clamp(c.Bind(s,key,v,new ConfigDescription(text,new AcceptableValueRange<float>(lo,hi))).Value,lo,hi);}

 // Mysterio wins by deception; his combat power is the drone hive.
 internal static float Health=1500, Height=1.9f, Size=1.05f, Mass=150;
 /// <summary>
 /// Cost is read as a float in the 100..60000 range and cast back to int.
 /// </summary>
 internal static int Cost=3200;
 /// <summary>
 /// TurnRate is fixed; only the two speeds are configurable.
 /// </summary>
 internal static float WalkSpeed=3.2f, RunSpeed=6.6f, TurnRate=300f;
 // his own body keeps a healthy distance from whoever he picked; the hive does the killing
 internal static float KeepMin=7f, KeepMax=13f;
 // ---- the drone hive (the real fighting power) ----
 internal static int MaxDrones=4, StartDrones=3, DroneReserve=3;     // lost drones are rebuilt only from reserve
 internal static float DroneHealth=220;
 internal static float DroneSpeed=9f, DroneAccel=18f, DroneHover=2.6f;
 internal static float DroneDamage=16f;                              // bursts of 3
 internal static float DroneBurstCooldown=2.4f;
 internal static float DroneRange=22f;
 internal static float DroneRedeploy=9f;                             // lost drone can be replaced after this
 /// <summary>
 /// DroneFade has no config entry and keeps 1.5.
 /// </summary>
 internal static float DroneFade=1.5f;
 // ---- the false 'magic' beam ----
 internal static float BeamDamage=140f;      // the 'magic' illusion hitting its target goes through the drone's shot, synchronized
 /// <summary>
 /// Config ranges: BeamCooldown 0.5..30 s, BeamRange 4..60 m.
 /// </summary>
 internal static float BeamCooldown=3f, BeamRange=26f;
 // ---- decoys and smoke ----
 internal static int DecoyCount=3, DecoyMax=6;
 internal static float DecoySeconds=6f, DecoyCooldown=11f;
 internal static float SmokeRadius=5f, SmokeSeconds=5f, SmokeCooldown=10f;
 internal static float SmokeMiss=0.50f, SmokeSlow=0.35f;
 /// <summary>
 /// RepositionSeconds has no config entry.
 /// </summary>
 internal static float RepositionSeconds=1.6f;
 // ---- illusion traps and the Grand Illusion ----
 internal static int TrapMax=2;
 /// <summary>
 /// TrapTrigger is fixed at 2.2; TrapDamage and TrapRadius are configurable.
 /// </summary>
 internal static float TrapDamage=200f, TrapRadius=3.2f, TrapTrigger=2.2f;
 internal static float TrapArm=0.9f, TrapSeconds=14f, TrapCooldown=8f;
 /// <summary>
 /// GrandDamage is described in its config entry as damage added per participating drone.
 /// </summary>
 internal static float GrandDamage=120f, GrandRadius=5f, GrandCooldown=22f;
 internal static int GrandMinDrones=2;     // the Grand Illusion needs the drones present
 // personal gadgets
 internal static float ShockDamage=70f, ShockCooldown=2.2f;
 /// <summary>
 /// ShockCooldown and BlasterCooldown are fixed; only the two damage values are bound.
 /// </summary>
 internal static float BlasterDamage=45f, BlasterCooldown=1.6f;
}
}
