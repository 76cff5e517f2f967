/*
 * Defines the allied Black Widow and Hawkeye team-up: both heroes must be free, Widow off
 * cooldown, Hawkeye's shock arrow ready, and a throwable enemy present; Start creates the
 * WidowHawkeyeTeamup scene.
 */
using System.Linq;
using UnityEngine;

namespace MarvelPrototype;

public sealed class WidowHawkeyeDefinition:WidowInteractionDefinition
{
    public override string Name=>"WIDOW_HAWKEYE_TEAMUP";public override MarvelCharacterID First=>MarvelCharacterID.BlackWidow;public override MarvelCharacterID Second=>MarvelCharacterID.Hawkeye;public override bool Allied=>true;public override float Cooldown=>29;internal override float MaxDistance=>12;
    internal static UnitRef TargetFor(BlackWidowCombatAI w)
    {
        // Picks the nearest enemy within 9 that Widow can take down and that has at least two
        // enemies within 3 of it.
        return World.Enemies(w.Self,w.Self.Position,9).Where(u=>WidowTakedown.Can(w,u)&&World.Enemies(w.Self,u.Position,3).Count()>=2).OrderBy(u=>(u.Position-w.Self.Position).sqrMagnitude).FirstOrDefault();
    }
    public override bool Eligible(MarvelCharacter a,MarvelCharacter b)
    {
        var w=a.GetComponent<BlackWidowCombatAI>();var h=b.GetComponent<HawkeyeController>();
        return w&&w.Ready&&Time.time>=w.TeamReady&&h&&h.Free&&WidowInteractionDefinition.Clear(h.Self)&&h.Clock.Available(HawkeyeArrowKind.Shock,Time.time)&&TargetFor(w)!=null;
    }
    public override MarvelInteractionScene Start(GameObject host,MarvelCharacter a,MarvelCharacter b)
        =>Create<WidowHawkeyeTeamup>(host,s=>s.Begin(a.GetComponent<BlackWidowCombatAI>(),b.GetComponent<HawkeyeController>()));
}
