/*
 * State holders for the Maestro fight: a phase clock updated by Observe, a regeneration pool, a
 * move scheduler with per-move cooldowns and a short gap between moves, and a per-kind summon
 * budget. The clocks take the current time as an argument and never read it themselves.
 * MaestroBudget supplies the Reserve, Commit and Release counts that MaestroNativeUnits uses, with
 * separate pending and active counts per troop kind.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace MarvelPrototype
{
    internal sealed class MaestroPhaseClock
    {
        internal MaestroPhase Phase;
        internal bool MinisterDeathHandled,DogDeathHandled,Overloaded;
        internal float Changed;
        internal void Observe(bool alive,bool ministerAlive,bool dogAlive,float hp,float now)
        {
            // Dead is terminal: neither Observe nor Set leaves it.
            if(Phase==MaestroPhase.Dead)return;
            if(!alive){Phase=MaestroPhase.Dead;Changed=now;return;}
            // Overloaded latches once hp falls below 4255 and never clears.
            if(hp<4255f)Overloaded=true;
            if(!dogAlive)DogDeathHandled=true;
            // The minister's death forces StandingToMount once, whatever the current phase.
            if(!ministerAlive && !MinisterDeathHandled)
            {MinisterDeathHandled=true;Phase=MaestroPhase.StandingToMount;Changed=now;}
            if(Phase==MaestroPhase.WarDogRider && !dogAlive){Phase=MaestroPhase.Dismounting;Changed=now;}
            // This switch into overload does not update Changed.
            if(Phase==MaestroPhase.PersonalCombat && Overloaded)Phase=MaestroPhase.RadiationOverload;
        }
        internal void Set(MaestroPhase p,float now){if(Phase!=MaestroPhase.Dead){Phase=p;Changed=now;}}
        internal bool Personal
        {
            get
            {
                return Phase==MaestroPhase.PersonalCombat || Phase==MaestroPhase.RadiationOverload;
            }
        }
        internal void PersonalAt(float now)
        {
            Set(Overloaded?MaestroPhase.RadiationOverload:MaestroPhase.PersonalCombat,now);
        }
    }
    internal sealed class MaestroRegeneration
    {
        internal float Used,Rage,LastDamage=-100;
        internal void Damage(float amount,float now)
        {
            if(!MaestroRules.Finite(amount)||amount<=0)return;
            // Rage grows by 1 per 7200 damage, clamped to 0..1: 1800 damage adds 0.25.
            LastDamage=now;Rage=MaestroRules.Clamp(Rage+amount/7200f,0,1);
        }
        internal float Tick(float hp,float now,float dt,bool overload)
        {
            // Full hp (18500 or more) and a non-positive step heal nothing.
            if(!MaestroRules.Finite(hp)||hp<=0||hp>=18500||!MaestroRules.Finite(dt)||dt<=0)return 0;
            // The base rate is 26 per second after 3.5 s without damage, otherwise 7.
            float percent=now-LastDamage>3.5f?26:7;
            // Capped by the hp missing below 18500, by what remains of a 1850 lifetime pool, and
            // by steps of at most 0.1 s. E.g. rate 26, Rage 1, overload: 26*1.25*1.45*0.1 ≈ 4.71.
            float heal=Math.Min(Math.Min(18500-hp,1850f-Used),
                       percent*(1+0.25f*Rage)*(overload?1.45f:1)*Math.Min(.1f,dt));
            heal=Math.Max(0,heal);Used+=heal;return heal;
        }
    }
    internal sealed class MaestroCombatClock
    {
        /// <summary>
        /// Per-move time when the move is next usable; a move with no entry is always ready.
        /// </summary>
        private readonly Dictionary<MaestroMove,float> ready=new Dictionary<MaestroMove,float>();
        private readonly Queue<MaestroMove> recent=new Queue<MaestroMove>();
        /// <summary>
        /// turn indexes the punch cycle; next is the earliest start after End.
        /// </summary>
        private int turn;float next;
        internal MaestroMove Move;
        internal float Start,Deadline;
        internal bool Active;
        internal bool Available(MaestroMove m,float now){float a;return now>=next&&(!ready.TryGetValue(m,out a)||now>=a);}
        internal bool Begin(MaestroMove m,float now,float pace,bool mounted=false)
        {
            if(Active||!Available(m,now))return false;
            // Pace is clamped to 1..1.36 and divides both duration and cooldown: pace 1.36 turns a
            // 4 s cooldown into about 2.94 s.
            pace=MaestroRules.Clamp(pace,1,1.36f);Move=m;Start=now;
            Deadline=now+MaestroRules.Duration(m)/pace;
            // A mounted Cannon uses a fixed 3.2 s cooldown instead of the move's own.
            ready[m]=now+(mounted&&m==MaestroMove.Cannon?3.2f:MaestroRules.Cooldown(m))/pace;
            // Keeps the last three moves so Select can prefer a fresh one.
            Active=true;recent.Enqueue(m);while(recent.Count>3)recent.Dequeue();return true;
        }
        /// <summary>
        /// Overwrites whatever Cannon cooldown was pending, so it is ready 0.65 s after mounting.
        /// </summary>
        internal void MountedAt(float now){ready[MaestroMove.Cannon]=now+0.65f;}
        internal void End(float now){Active=false;next=now+0.19f;}
        internal MaestroMove? Select(float distance,int crowd,bool strong,bool ranged,bool airborne,
            bool grounded,bool grab,bool mounted,float now,float reach)
        {
            if(Active||!MaestroRules.Finite(distance)||distance<0)return null;
            var pool=new List<MaestroMove>();
            // Crowds of three or more add area moves first; the ground ones need an unmounted,
            // grounded Maestro.
            if(crowd>=3){if(!mounted&&grounded){pool.Add(MaestroMove.GroundSmash);pool.Add(MaestroMove.ThunderClap);}
                pool.Add(MaestroMove.Cannon);}
            if(distance>reach)
            {
                // Out of reach: SuperJump between 11 and 36, Cannon beyond 8 against ranged,
                // airborne or strong targets (always when mounted), Charge under 16.
                if(!mounted&&grounded&&distance>11&&distance<36&&!airborne)pool.Add(MaestroMove.SuperJump);
                if(mounted||((distance>8)&&(ranged||airborne||strong)))pool.Add(MaestroMove.Cannon);
                if(!mounted&&grounded&&distance<16)pool.Add(MaestroMove.Charge);
            }
            else
            {
                if(mounted)pool.Add(MaestroMove.Cannon);
                if(grab){if(!mounted)pool.Add(MaestroMove.GrabSlam);pool.Add(MaestroMove.EnemyThrow);}
                if(strong)pool.Add(MaestroMove.DoubleFist);
                var cycle=new[]{MaestroMove.RightPunch,MaestroMove.LeftPunch,MaestroMove.Hook,
                    MaestroMove.Uppercut,MaestroMove.Backhand};
                // turn advances on every in-reach call, even when the punch is not chosen.
                pool.Add(cycle[turn++%cycle.Length]);
            }
            // Insertion order is priority; the first pass skips the last three moves and the
            // second allows repeats.
            foreach(var m in pool)if(Available(m,now)&&!recent.Contains(m))return m;
            foreach(var m in pool)if(Available(m,now))return m;
            return null;
        }
    }
    internal sealed class MaestroBudget
    {
        /// <summary>
        /// Indexed by (int)MaestroTroop, with committed summons and pending reservations counted
        /// separately.
        /// </summary>
        private readonly int[] active=new int[4],reserved=new int[4];
        internal int Ships;
        internal int Count(MaestroTroop kind){return active[(int)kind]+reserved[(int)kind];}
        internal int Active(MaestroTroop kind)
        {
            return active[(int)kind];
        }
        internal bool Reserve(MaestroTroop kind,int global)
        {
            // Limits cover active plus reserved: GravityPolice 5, WarDog 6, any other kind 1; a
            // global count of 48 blocks every kind.
            int limit=kind==MaestroTroop.GravityPolice?5:kind==MaestroTroop.WarDog?6:1;
            if(global>=48||Count(kind)>=limit)return false;
            reserved[(int)kind]++;return true;
        }
        internal bool Commit(MaestroTroop kind)
        {
            // Fails when nothing is reserved, so Commit cannot raise active without a prior
            // Reserve.
            int i=(int)kind;if(reserved[i]<=0)return false;reserved[i]--;active[i]++;return true;
        }
        internal void Release(MaestroTroop kind,bool reservation=false)
        {
            // reservation picks which array is lowered; both stay at zero or above.
            int[] values=reservation?reserved:active;int i=(int)kind;values[i]=Math.Max(0,values[i]-1);
        }
        internal bool Ship()
        {
            // At most two ships at once.
            if(Ships>=2)return false;Ships++;return true;
        }
        internal void ReleaseShip()
        {
            Ships=Math.Max(0,Ships-1);
        }
    }
}
