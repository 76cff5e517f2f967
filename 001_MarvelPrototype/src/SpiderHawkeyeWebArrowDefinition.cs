/*
 * Declares the allied Hawkeye and Spider-Man web arrow combo with its 24 s cooldown, decides when
 * the pair qualifies, and creates and starts the scene.
 */
#nullable disable
using System.Linq;

namespace MarvelPrototype {
public sealed class SpiderHawkeyeWebArrowDefinition : MarvelInteractionDefinition {
  public override string Name { get { return "SpiderHawkeyeWebArrowCombo"; } }
  public override MarvelCharacterID First { get { return MarvelCharacterID.Hawkeye; } }
  public override MarvelCharacterID Second { get { return MarvelCharacterID.SpiderMan; } }
  public override bool Allied { get { return true; } }
  public override float Cooldown { get { return 24f; } }
  public override bool Eligible(MarvelCharacter first, MarvelCharacter second) {
    HawkeyeController hawk = first.GetComponent<HawkeyeController>(); SpiderBrain spider = second.GetComponent<SpiderBrain>();
    // Both characters need ready rigs and must be under 10 apart; once running, the scene itself
    // tolerates up to 13.
    if (!hawk || !hawk.Free || !hawk.Visual || !hawk.Arrows || !hawk.Self.RightHand || !spider || !spider.InteractionAvailable || !spider.Self.RightHand || UnityEngine.Vector3.Distance(hawk.Self.Position, spider.Self.Position) >= 10f) return false;
    // Looks at the live target, or at a point 10 ahead when there is none.
    UnityEngine.Vector3 point = hawk.Target != null && hawk.Target.Alive ? hawk.Target.Position : hawk.Self.Position + hawk.Facing * 10f;
    // Requires at least two enemies within 4.8 of that point.
    return World.Enemies(hawk.Self, point, 4.8f).Count() >= 2;
  }
  public override MarvelInteractionScene Start(UnityEngine.GameObject host, MarvelCharacter first, MarvelCharacter second) {
    SpiderHawkeyeWebArrowCombo scene = host.AddComponent<SpiderHawkeyeWebArrowCombo>();
    if (scene.Begin(first.GetComponent<HawkeyeController>(), second.GetComponent<SpiderBrain>())) return scene;
    // A failed Begin yields no scene; destroying the component runs its Cancel, which undoes
    // whatever Begin had already claimed.
    UnityEngine.Object.Destroy(scene); return null;
  }
}
}
