/*
 * Handles kick hits and the shared lifecycle of Black Widow's team-up scenes. WidowTeamHit sweeps
 * the widow's right foot between calls and damages each enemy at most once until Clear.
 * WidowTeamScene reserves the widow, records her health, lets subclasses check whether the scene
 * may continue, and releases her.
 */
using System.Linq;
using UnityEngine;

namespace MarvelPrototype;

internal sealed class WidowTeamHit
{
    readonly BlackWidowCombatAI widow;
    Vector3 previous;
    bool sampled;
    /// <summary>
    /// Ids of units already struck since the last Clear.
    /// </summary>
    readonly System.Collections.Generic.HashSet<int> hit=new();
    internal WidowTeamHit(BlackWidowCombatAI w){widow=w;}
    internal void Step(float damage, bool electric)
    {
        Rigidbody foot=widow.Motor.FootR; if(!foot) return; Vector3 current=widow.Motor.Point(foot);
        // The first call only records the foot position.
        if(!sampled){sampled=true;previous=current;return;}
        Vector3 delta=current-previous;
        // Foot speed must exceed 2 units per second; at a 0.02 s fixed step that means moving more
        // than 0.04 per call.
        if(delta.magnitude/Time.fixedDeltaTime>2f)
        {
            if(delta.sqrMagnitude>0.00001f) foreach(var ray in Physics.SphereCastAll(previous,0.13f*widow.Self.Scale,delta.normalized,delta.magnitude,~0,QueryTriggerInteraction.Ignore).OrderBy(h=>h.distance))
            {
                // Skips the widow's own colliders and stops at the first non-unit collider, so
                // walls block the kick.
                if(World.Get(ray.collider)==widow.Self)continue; if(World.Get(ray.collider)==null)break; Contact(ray.collider,ray.point,damage,electric);
            }
            // Also catches units already touching the foot.
            foreach(Collider c in Physics.OverlapSphere(current,0.14f*widow.Self.Scale,~0,QueryTriggerInteraction.Ignore)) Contact(c,c.ClosestPoint(current),damage,electric);
        }
        previous=current;
    }
    void Contact(Collider c,Vector3 point,float damage,bool electric)
    {
        UnitRef u=World.Get(c); if(u==null||!u.Alive||u.Team==widow.Self.Team||hit.Contains(u.Id)||!World.ClearPath(widow.Self,widow.Motor.Point(widow.Motor.FootR),point,u))return;
        hit.Add(u.Id); u.Damage(damage,widow.Facing,widow.Self); float ratio=HulkCombat.Mass(u)/Mathf.Max(1,HulkCombat.Mass(widow.Self));
        u.AddVelocity(widow.Facing*3.1f*WidowRules.ForceScale(ratio)+Vector3.up*0.4f,4);
        if(electric&&u.Alive)WidowShock.Apply(u,widow.Self,0.65f);WidowEffects.Impact(point);
    }
    internal void Clear(){hit.Clear();sampled=false;}
}

public abstract class WidowTeamScene : MarvelInteractionScene
{
    internal BlackWidowCombatAI Widow;
    private protected UnitRef target;
    protected float start,end,widowHP;
    protected bool ended;
    internal bool Running => !ended;
    private protected bool BeginWidow(BlackWidowCombatAI w,UnitRef t,float seconds)
    {
        Widow=w;target=t;start=Time.time;end=start+seconds;
        if(t==null||!t.Alive||!w.Reserve(this,WidowState.TeamInteraction,seconds+0.1f)) return false;
        // Starts the 29 s team cooldown and snapshots health from Data, falling back to
        // Self.Health.
        w.TeamReady=Time.time+29f;widowHP=R.Get<float>(w.Self.Data,"health",w.Self.Health);return true;
    }
    protected bool ValidWidow(bool requireTarget=true)
    {
        // The scene fails once the widow loses more than 55 health: from 200 it stops below 145.
        return !ended&&World.InBattle&&Widow&&Widow.Interaction==this&&WidowInteractionDefinition.Clear(Widow.Self)&&(!requireTarget||target!=null&&target.Alive)&&Time.time<end&&R.Get<float>(Widow.Self.Data,"health",widowHP)>=widowHP-55;
    }
    protected void RecoverWidow(){if(Widow){Widow.Release(this);Widow.Motor.Limit();}Destroy(this);}
}
