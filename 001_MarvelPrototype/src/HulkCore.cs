/*
 * Holds the timing and decision rules for Hulk combat. HulkStrikeRules turns a move, side and
 * contact point into a hand pose and velocity along a four-phase curve. It also limits the
 * acceleration used to chase that pose. HulkCombatClock is the state machine: Fatal starts the
 * one-time transformation and TransformTick ends it. Select picks a move, Begin enters its state
 * with a deadline and cooldown, and Expired and Finish lead back to idle. HulkHitLedger throttles
 * repeat hits on each target id.
 */
using System;
using System.Collections.Generic;

namespace MarvelPrototype
{
    internal static class HulkStrikeRules
    {
        internal static float Windup(HulkMove move) { return move==HulkMove.DoubleFist?.48f:move==HulkMove.Backhand?.34f:.38f; }
        internal static float Duration(HulkMove move) { return move==HulkMove.DoubleFist?1.32f:move==HulkMove.Backhand?1.08f:1; }
        internal static HulkStrikePose Sample(HulkMove move,int side,float elapsed,RigPoint contact,int variant=0)
        {
            float sign=side==0?-1:1;RigPoint neutral=new RigPoint(sign*.5f,-.22f,.15f);
            // A non-finite time or contact yields the neutral pose with Contact false; otherwise
            // the contact is clamped to ±2 on each axis.
            if(!HulkRules.Finite(elapsed)||!Physical(contact))return new HulkStrikePose{Point=neutral};
            contact=new RigPoint(Math.Max(-2,Math.Min(2,contact.X)),Math.Max(-2,Math.Min(2,contact.Y)),Math.Max(-2,Math.Min(2,contact.Z)));
            // A Punch has trigger .38, apex .57, impact .77 and ends at 1, so Contact holds from
            // .368 up to just before .805.
            float trigger=Windup(move),apex=trigger+(move==HulkMove.DoubleFist?.26f:move==HulkMove.Backhand?.22f:.19f),impact=apex+(move==HulkMove.DoubleFist?.22f:move==HulkMove.Backhand?.22f:.2f);
            // Only the single-arm moves use variants; negatives wrap, so -1 becomes 2.
            variant=move==HulkMove.DoubleFist||move==HulkMove.Backhand?0:((variant%3)+3)%3;
            RigPoint load=move==HulkMove.DoubleFist?new RigPoint(sign*.3f,1.3f,-.42f):move==HulkMove.Backhand?new RigPoint(-.95f,.6f,-.5f):variant==2?new RigPoint(sign*.5f,-.38f,-.22f):variant==1?new RigPoint(sign*.3f,1.25f,-.32f):new RigPoint(sign*.92f,.72f,-.58f);
            RigPoint returning=contact+(move==HulkMove.DoubleFist?new RigPoint(sign*.13f,0,0):new RigPoint());
            RigPoint recover=returning+(move==HulkMove.DoubleFist?new RigPoint(0,-.7f,.22f):move==HulkMove.Backhand?new RigPoint(.9f,-.22f,.18f):variant==2?new RigPoint(-sign*.18f,.78f,.12f):variant==1?new RigPoint(-sign*.12f,-.85f,.25f):new RigPoint(-sign*.7f,-.42f,.26f));
            // The hand runs from neutral to load, to the contact point, to recover, then back to
            // neutral by Duration.
            HulkStrikePose p=elapsed<trigger?Curve(neutral,load,elapsed,0,trigger):elapsed<apex?Curve(load,returning,elapsed,trigger,apex-trigger):elapsed<impact?Curve(returning,recover,elapsed,apex,impact-apex):Curve(recover,neutral,elapsed,impact,Duration(move)-impact);p.Contact=elapsed>=trigger-.012f&&elapsed<impact+.035f;return p;
        }
        static HulkStrikePose Curve(RigPoint from,RigPoint to,float time,float start,float duration)
        {
            // This is a smoothstep, and velocity is its time derivative: at amount .5 the point is
            // halfway and speed peaks at 1.5/duration times the span.
            float amount=HulkRules.Saturate((time-start)/duration),smooth=amount*amount*(3-2*amount),rate=amount>0&&amount<1?6*amount*(1-amount)/duration:0;
            return new HulkStrikePose{Point=from+(to-from)*smooth,Velocity=(to-from)*rate};
        }
        internal static RigPoint Acceleration(RigPoint error,RigPoint relative,RigPoint velocity,float power)
        {
            // Error pulls with gain 160 and velocity mismatch damps with gain 20. Target velocity
            // is capped at 16 and the result at min(260, power). An error of .5 with matched
            // velocities gives 80, under the cap.
            if(!Physical(error)||!Physical(relative)||!Physical(velocity)||!HulkRules.Finite(power)||power<=0)return new RigPoint();
            float speed=velocity.Length;if(speed>16)velocity*=16/speed;
            RigPoint acceleration=error*160+(velocity-relative)*20;float length=acceleration.Length,limit=Math.Min(260,power);
            if(!Physical(acceleration)||!HulkRules.Finite(length))return new RigPoint();return length>limit?acceleration*(limit/length):acceleration;
        }
        static bool Physical(RigPoint p){return HulkRules.Finite(p.X)&&HulkRules.Finite(p.Y)&&HulkRules.Finite(p.Z);}
    }
    /// <summary>
    /// Tracks one unit's state, cooldowns and rage; every method takes the current time from the
    /// caller.
    /// </summary>
    internal sealed class HulkCombatClock
    {
        internal HulkState State=HulkState.BannerLocomotion;internal HulkMove Move;internal bool Used;internal float TransformStart,Deadline,Rage;readonly Dictionary<HulkMove,float>ready=new Dictionary<HulkMove,float>();float lastGrab=-100;int rotation;
        internal bool Hulk{get{return(Used&&State!=HulkState.BannerDeath&&State!=HulkState.Transforming&&State!=HulkState.Dead);}}
        internal bool Transforming{get{return(State==HulkState.BannerDeath||State==HulkState.Transforming);}}
        internal bool Free{get{return(State==HulkState.HulkIdle||State==HulkState.HulkChase);}}
        internal bool Fatal(float now)
        {
            // True means the death is absorbed: the first fatal hit starts a 2.85 transformation,
            // and hits during it also return true. Once the transformation is spent, the next
            // fatal hit kills and returns false.
            if(State==HulkState.Dead)return false;if(Transforming)return true;if(Used){Die();return false;}
            Used=true;TransformStart=now;State=HulkState.BannerDeath;Deadline=now+2.85f;return true;
        }
        internal bool TransformTick(float now)
        {
            if(!Transforming)return false;
            if(now>=Deadline){State=HulkState.HulkIdle;return true;}
            // After .3 the state moves on to Transforming; the call that reaches Deadline returns
            // true once and leaves the Hulk idle.
            if(now-TransformStart>=.3f)State=HulkState.Transforming;return false;
        }
        /// <summary>
        /// Rage grows only in Hulk form: 360 damage adds .1, capped at 1.
        /// </summary>
        internal void Damage(float amount){if(Hulk&&amount>0&&HulkRules.Finite(amount))Rage=HulkRules.Saturate(Rage+amount/3600);}
        /// <summary>
        /// Grab moves also share a 2.2 gap after the last grab, on top of each move's own cooldown.
        /// </summary>
        internal bool Available(HulkMove move,float now){float next;return(!ready.TryGetValue(move,out next)||now>=next)&&(!HulkRules.IsGrab(move)||now>=lastGrab+2.2f);}
        internal bool Begin(HulkMove move,float now)
        {
            // Rage 1 divides the cooldown by 1.18; melee durations shrink the same way.
            if(!Free||!Available(move,now))return false;Move=move;ready[move]=now+HulkRules.Cooldown(move)/(1+.18f*Rage);
            if(HulkRules.IsGrab(move)){State=HulkState.HulkGrab;lastGrab=now;Deadline=now+5.6f;}
            else if(move==HulkMove.SuperJump){State=HulkState.HulkJump;Deadline=now+3.8f;}
            else if(move==HulkMove.Smash){State=HulkState.HulkSmash;Deadline=now+1.45f;}
            else if(move==HulkMove.Charge){State=HulkState.HulkCharge;Deadline=now+1.25f;}
            else if(move==HulkMove.GroundChunk){State=HulkState.HulkChunk;Deadline=now+1.9f;}
            else {State=HulkState.HulkMelee;Deadline=now+HulkStrikeRules.Duration(move)/(1+.18f*Rage);}
            return true;
        }
        internal HulkMove? Select(HulkSituation s,float now)
        {
            if(!Free||!HulkRules.Finite(s.Distance)||s.Distance<0)return null;
            // SuperJump applies between 12 and 36, but the rotation counter skips it on one
            // qualifying call in three; GroundChunk covers the rest up to 48. The counter only
            // advances once the earlier tests pass.
            if(s.Distance>8&&s.Grounded&&s.Clear){if(s.Distance>=12&&s.Distance<=36&&Available(HulkMove.SuperJump,now)&&rotation++%3!=1)return HulkMove.SuperJump;if(s.Distance<=48&&Available(HulkMove.GroundChunk,now))return HulkMove.GroundChunk;}
            if(s.Crowd>=3&&s.Distance>3&&s.Distance<14&&s.Grounded&&s.Clear&&Available(HulkMove.Charge,now))return HulkMove.Charge;
            if(s.Distance>4.6f)return null;
            HulkMove[] ground={HulkMove.Smash,HulkMove.GroupThrow,HulkMove.EnemyIntoEnemy,HulkMove.EnemyClub,HulkMove.Backhand,HulkMove.Punch},reach={HulkMove.LokiSlam,HulkMove.GrabPunch,HulkMove.DoubleFist,HulkMove.GrabGroundSmash,HulkMove.GrabThrow,HulkMove.ThrowUpPunch,HulkMove.Punch};
            // The start index rotates each call, so repeated picks cycle through the list.
            HulkMove[]order=s.Crowd>=3?ground:reach;int offset=rotation++%order.Length;
            // Grabs are skipped without CanGrab and Smash when not grounded. Punch is the
            // fallback, or null if it is cooling down.
            for(int i=0;i<order.Length;i++){HulkMove move=order[(offset+i)%order.Length];if(HulkRules.IsGrab(move)&&!s.CanGrab)continue;if(move==HulkMove.Smash&&!s.Grounded)continue;if(Available(move,now))return move;}return Available(HulkMove.Punch,now)?HulkMove.Punch:(HulkMove?)null;
        }
        /// <summary>
        /// Idle, chase, transformation, Banner locomotion and death never expire.
        /// </summary>
        internal bool Expired(float now){return!Free&&!Transforming&&State!=HulkState.BannerLocomotion&&State!=HulkState.Dead&&now>=Deadline;}
        internal void Finish(){if(Hulk)State=HulkState.HulkIdle;}
        internal void Die(){State=HulkState.Dead;Deadline=0;}
    }
    internal sealed class HulkHitLedger
    {
        readonly Dictionary<int,float>next=new Dictionary<int,float>();
        internal bool Hit(int id,float now,float repeat,float speed)
        {
            // A refused hit leaves the stored time unchanged, so only accepted hits restart the
            // repeat window.
            if(id==0||!HulkRules.Finite(speed)||speed<2)return false;float ready;
            if(next.TryGetValue(id,out ready)&&now<ready)return false;
            next[id]=now+repeat;return true;
        }
        internal void Clear(){next.Clear();}
    }
}
