/*
 * Holds the math and tuning used by the Hulk code. RigPoint is a small float vector that
 * HulkRigRules uses for a capped spring-damper posture acceleration and a two-bone elbow solver.
 * HulkRules keeps constants and pure functions for transform timing, cooldowns, grab checks and
 * throw and landing values, several of which map non-finite input to a fixed default.
 */
using System;
using UnityEngine;

namespace MarvelPrototype
{
    internal struct RigPoint
    {
        internal float X, Y, Z;
        internal RigPoint(float x,float y,float z){X=x;Y=y;Z=z;}
        internal float Length { get { return (float)Math.Sqrt(Dot(this,this)); } }
        /// <summary>
        /// A near-zero length yields the zero vector instead of dividing by it.
        /// </summary>
        internal RigPoint Normalized { get { float l=Length; return l>.000001f?this/l:new RigPoint(); } }
        internal static float Dot(RigPoint a, RigPoint b) { return a.X*b.X+a.Y*b.Y+a.Z*b.Z; }
        internal static RigPoint Cross(RigPoint a, RigPoint b) { return new RigPoint(a.Y*b.Z-a.Z*b.Y,a.Z*b.X-a.X*b.Z,a.X*b.Y-a.Y*b.X); }
        public static RigPoint operator +(RigPoint a,RigPoint b){return new RigPoint(a.X+b.X,a.Y+b.Y,a.Z+b.Z);}
        public static RigPoint operator -(RigPoint a,RigPoint b){return new RigPoint(a.X-b.X,a.Y-b.Y,a.Z-b.Z);}
        public static RigPoint operator *(RigPoint a,float n){return new RigPoint(a.X*n,a.Y*n,a.Z*n);}
        public static RigPoint operator /(RigPoint a,float n){return a*(1/n);}
    }
    internal static class HulkRigRules
    {
        internal static RigPoint PostureAcceleration(RigPoint error, RigPoint relativeVelocity, float strength)
        {
            // Non-finite input or a non-positive strength yields zero acceleration.
            if (!Finite(error) || !Finite(relativeVelocity) || !HulkRules.Finite(strength) || strength <= 0) return new RigPoint();
            strength = Math.Min(1, strength);
            // With error (1,0,0), no velocity and strength 1 the raw value is 120, capped to
            // (80,0,0); at strength 0.5 it is 60, capped to 40.
            var acceleration = (error * 120 - relativeVelocity * 18) * strength;
            float magnitude = acceleration.Length, cap = 80 * strength;
            if (!HulkRules.Finite(magnitude)) return new RigPoint();
            return magnitude <= cap ? acceleration : acceleration * (cap / magnitude);
        }
        private static bool Finite(RigPoint p){return HulkRules.Finite(p.X)&&HulkRules.Finite(p.Y)&&HulkRules.Finite(p.Z);}
        // Closed-form two-bone inverse kinematics. It preserves exact bone
        // lengths, points the elbow toward the requested body-relative pole,
        // and stretches only when the target is beyond the reachable length.
        internal static RigPoint Elbow(RigPoint shoulder, RigPoint wrist, RigPoint pole, float upper, float lower)
        {
            var targetVector = wrist - shoulder; float distance = targetVector.Length;
            upper = Math.Max(.001f, upper); lower = Math.Max(.001f, lower);
            // When shoulder and wrist coincide, the elbow sits one upper-arm length toward the
            // pole, or straight down if the pole is also there.
            if (distance < .00001f) {
                var fallbackPoleVector = pole - shoulder; return shoulder + (fallbackPoleVector.Length<.00001f ? new RigPoint(0,-1,0) : fallbackPoleVector.Normalized) * upper;
            }
            RigPoint direction = targetVector / distance, poleVector = pole - shoulder;
            // Only the part of the pole at right angles to the arm matters, so the bend plane is
            // well defined.
            poleVector = poleVector - direction * RigPoint.Dot(poleVector,direction);
            if (poleVector.Length < .00001f) {
                // A pole lying along the arm gives no bend direction, so a fixed axis is crossed
                // in instead.
                poleVector = RigPoint.Cross(direction,new RigPoint(0,0,1));
                if (poleVector.Length < .00001f) poleVector = RigPoint.Cross(direction,new RigPoint(0,1,0));
            }
            float limit=upper+lower;
            // Out of reach the elbow sits on the line at upper/limit of the distance: upper 1,
            // lower 1, distance 3 gives 1.5 from the shoulder.
            if(distance>=limit) return shoulder + direction * (distance * upper / limit);
            // Too close to bend, the arm folds flat, pointing toward the wrist when the upper bone
            // is longer and away from it otherwise.
            if(distance<=Math.Abs(upper-lower)+.00001f) return shoulder + direction*(upper>=lower?upper:-upper);
            // Law of cosines: upper 1, lower 1, distance 1.2 gives along 0.6 and perpendicular
            // 0.8.
            float along=(distance*distance+upper*upper-lower*lower)/(2*distance);
            float perpendicular=(float)Math.Sqrt(Math.Max(0,upper*upper-along*along));
            return shoulder + direction*along + poleVector.Normalized*perpendicular;
        }
    }
    // Side-effect-free tuning and boundary rules.
    internal static class HulkRules
    {
        internal const float BannerHealth = 190;
        internal const float HulkHealth = 16000;
        internal const float Growth = 2.15f;
        internal const float MassMultiplier = 9, TransformSeconds = 2.85f;
        internal const int Cost = 6800;
        internal const float RunSpeed = 10.2f, ChargeSpeed = 14.2f, MaxSpeed = 30;
        internal const float MaxAngular = 9; internal const float JumpCooldown = 4.4f;
        internal static float Saturate(float v) { return float.IsNaN(v)?0:Math.Max(0,Math.Min(1,v)); }
        /// <summary>
        /// Smoothstep over the window: at its midpoint x is 0.5 and the result is 0.5.
        /// </summary>
        internal static float Smooth(float time, float start, float duration) { var x=Saturate((time-start)/duration); return x*x*(3-2*x); }
        /// <summary>
        /// Size stays 1 until 0.5 s and reaches 2.15 at 2.55 s; at 1.525 s it is 1.575.
        /// </summary>
        internal static float GrowthAt(float elapsed){return 1+(Growth-1)*Smooth(elapsed,.5f,2.05f);}    
        /// <summary>
        /// Parts 0 to 3 start at 1, 1.2, 1.4 and 1.6 s (others at 0.9 s), and every window ends at
        /// 2.58 s.
        /// </summary>
        internal static float PartAt(int part, float elapsed){float s=part==0?1:part==1?1.2f:part==2?1.4f:part==3?1.6f:.9f;return Smooth(elapsed,s,TransformSeconds-.27f-s);}
        /// <summary>
        /// Growth is compared as a time here: stage 0 before 1.8 s, 1 before 2.15 s, 2 before 2.48
        /// s, then 3.
        /// </summary>
        internal static int ClothingAt(float elapsed){return elapsed<1.8f?0:elapsed<Growth?1:elapsed<TransformSeconds-.37f?2:3;}
        internal static float Cooldown(HulkMove move){switch(move){case HulkMove.SuperJump:return JumpCooldown;case HulkMove.Smash:return 5.2f;case HulkMove.GroundChunk:return 6.8f;case HulkMove.Charge:return 6.2f;case HulkMove.LokiSlam:return 7;case HulkMove.EnemyClub:return 8;case HulkMove.GroupThrow:return 6;case HulkMove.GrabPunch:return 5.4f;case HulkMove.ThrowUpPunch:return 6.5f;case HulkMove.GrabGroundSmash:return 5;case HulkMove.GrabThrow:case HulkMove.EnemyIntoEnemy:return 4.2f;case HulkMove.DoubleFist:return 1.45f;case HulkMove.Backhand:return .8f;default:return .63f;}}
        /// <summary>
        /// Relies on enum order: every move declared from GrabThrow through GroupPickup counts.
        /// </summary>
        internal static bool IsGrab(HulkMove move){return move>=HulkMove.GrabThrow && move<=HulkMove.GroupPickup;}
        /// <summary>
        /// A target may be at most 0.95 of the grabber's height and 1.25 of its mass, and both
        /// ratios must be positive.
        /// </summary>
        internal static bool CanGrab(bool alive,bool held,float heightRatio,float massRatio) { return alive&&!held&&heightRatio<=.95f&&massRatio<=1.25f&&heightRatio>0&&massRatio>0; }
        internal static bool RestoreRagdollControls(bool alive,bool ironFinal,bool hulkUsed){return alive&&!ironFinal&&!hulkUsed;}
        // Landing strength scales with the actual drop height, within fixed bounds.
        internal static float LandingStrength(float drop){return Finite(drop)? Math.Max(.75f,Math.Min(1.85f,.75f+Math.Max(0,drop)*.09f)):.75f;}    
        /// <summary>
        /// 1.1 per unit of distance, held between 22 and 32: distance 25 gives 27.5.
        /// </summary>
        internal static float ThrowSpeed(float distance){return Finite(distance)?Math.Min(32,Math.Max(22,distance*1.1f)):22;}        
        /// <summary>
        /// sqrt(distance/9) held between 1.22 and 2.25: distance 18 gives about 1.41 s.
        /// </summary>
        internal static float FlightTime(float distance){return Finite(distance)?Math.Min(2.25f,Math.Max(1.22f,(float)Math.Sqrt(Math.Max(0,distance)/9))):1.22f;}
        // Letting gravity finish the final height avoids the hover and
        // downward snap of a constant-velocity curve to an upper target.
        internal static float VerticalLaunch(float fromY,float toY,float seconds,float gravityY){return (toY-fromY)/Math.Max(.16f,seconds)-gravityY*seconds*.5f;}
        internal const float ThrownLifetime = 3.8f, RockLifetime = 5;
        internal const float GrabTimeout = 5.6f;
        internal const float GrabStretch = 3.3f;
        internal const float MaxThrownSpeed = 34; 
        internal static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
    }
}
