/*
 * Numeric rules for the Maestro's mounted movement: target speeds from distance and body size, an
 * approach speed, a capped load mass, support stiffness and drive force, plus two boolean checks.
 * Input rejected by MaestroRules.Finite or out of range gives a neutral value instead of throwing.
 */
using System;
using System.Linq;
using UnityEngine;
namespace MarvelPrototype
{
    internal static class MaestroCavalryRules
    {
        /// <summary>
        /// Gallop and Charge are the speeds Speed and Rendezvous return; Acceleration is the
        /// symmetric bound DriveForce clamps to.
        /// </summary>
        internal const float Gallop=15.5f,Charge=19f,Acceleration=42f,SpeedCap=23f,PassSeconds=1.05f,
            PassCooldown=2.8f,FrontHip=.82f,RearHip=-.78f,FootSpread=.76f,HipSpread=.56f,GroundHeight=1.09f;
        internal static bool DynamicConstraint(bool kinematic,bool placementFrozen)
        {
            return !kinematic&&placementFrozen;
        }
        internal static float Speed(bool waiting,bool mounted,bool giant,bool target,
            bool passing,float distance,float size)
        {
            // Waiting, a negative distance, a non-positive size or non-finite input all give speed
            // 0.
            if(waiting||!MaestroRules.Finite(distance)||!MaestroRules.Finite(size)||distance<0||size<=0)return 0;
            // Mounted with a target: Charge while passing, otherwise Gallop beyond 1.1 sizes. E.g.
            // size 2 and distance 3 exceeds 2.2, giving 15.5; distance 2 gives 7.5.
            if(mounted&&target)return passing?Charge:distance>size*1.1f?Gallop:7.5f;
            // On foot, movement starts only beyond 1.25 sizes, and passing outranks giant.
            if(target)return distance>size*1.25f?(passing?13f:giant?8.4f:10f):0;
            return giant&&distance>1.4f?4:0;
        }
        internal static float Rendezvous(float distance,float size)
        {
            if(!MaestroRules.Finite(distance)||!MaestroRules.Finite(size)||size<=0)return 0;
            // Speed ramps linearly over the 6 units past 2.7 sizes, floored at 3. E.g. size 2:
            // close is 5.4, so distance 8.4 gives 15.5*3/6 = 7.75.
            float close=size*2.7f;
            return distance<=close?0:distance>close+6?Gallop:Math.Max(3,Gallop*(distance-close)/6);
        }
        internal static float Load(float bodyMass,float carriedMass)
        {
            // A bad body mass yields 1 here but 0 in SupportStiffness and DriveForce.
            if(!MaestroRules.Finite(bodyMass)||bodyMass<=0)return 1;
            if(!MaestroRules.Finite(carriedMass)||carriedMass<0)carriedMass=0;
            // Total mass is capped at 12 body masses plus 6000: body 100 with 10000 carried gives
            // min(10100, 7200) = 7200.
            return Math.Min(bodyMass+carriedMass,bodyMass*12+6000);
        }
        internal static float SupportStiffness(float bodyMass,float carriedMass)
        {
            if(!MaestroRules.Finite(bodyMass)||bodyMass<=0)return 0;
            if(!MaestroRules.Finite(carriedMass)||carriedMass<0)carriedMass=0;
            // Carried mass counts almost twice body mass: body 100 with 50 carried gives 6500 +
            // 6000 = 12500.
            return bodyMass*65+carriedMass*120;
        }
        internal static float DriveForce(float bodyMass,float carriedMass,float acceleration)
        {
            if(!MaestroRules.Finite(bodyMass)||!MaestroRules.Finite(carriedMass)
                ||!MaestroRules.Finite(acceleration)||bodyMass<=0||carriedMass<0)return 0;
            // Acceleration is clamped to ±42 before the multiply. Unlike Load, a negative carried
            // mass gives 0 rather than being treated as 0.
            return(bodyMass+carriedMass)*MaestroRules.Clamp(acceleration,-Acceleration,Acceleration);
        }
        internal static bool Protected(bool alive,MaestroPhase phase,bool giantDog=false,bool isMaestro=true)
        {
            // default(MaestroPhase) is the enum's zero value; protection needs life, that phase,
            // and being the Maestro or a giant dog.
            return alive&&phase==default(MaestroPhase)&&(isMaestro||giantDog);
        }
    }
}
