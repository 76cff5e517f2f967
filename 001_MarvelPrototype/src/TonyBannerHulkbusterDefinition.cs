/*
 * An allied interaction in which the Iron Man unit gives a Hulkbuster suit to a human Banner who
 * is in danger. The definition checks eligibility and adds a scene component whose Begin sets both
 * once-only flags. After 0.22 s the scene adds an IronManVisual and an IronManController to
 * Banner. The scene ends after 3.2 s, when the new pilot reaches the buster state, or when either
 * unit is lost, and each of these paths goes through Cancel.
 */
using System;
using System.Linq;
using UnityEngine;

namespace MarvelPrototype
{
public sealed class TonyBannerHulkbusterDefinition : MarvelInteractionDefinition
{
 public override string Name=>"TonyBannerHulkbuster";
 public override MarvelCharacterID First=>MarvelCharacterID.TonyStark;
 public override MarvelCharacterID Second=>MarvelCharacterID.BannerHulk;
 public override bool Allied=>true;
 public override float Cooldown=>60;
 public override bool Eligible(MarvelCharacter first,MarvelCharacter second)
 {
  IronManController tony=first.GetComponent<IronManController>();
  HulkController banner=second.GetComponent<HulkController>();
  if(tony==null||banner==null||!tony.ReadyToAssist||tony.Clock.AllyBusterUsed||banner.ArmorReserveUsed)return false;
  // Danger means health under 140, or an enemy within 11 with health over 450 or weapon damage
  // over 60, or three or more enemies within 7.
  bool danger=(banner.Self.Health<140f||World.Enemies(banner.Self,banner.Self.Position,11f).Any(u=>u.Health>450f||u.WeaponDamage>60f))||World.Enemies(banner.Self,banner.Self.Position,7f).Count()>=3;
  return IronManRules.BannerArmor(tony.Self.Team==banner.Self.Team,banner.Self.Alive,banner.Clock.Used,banner.ExternalArmor!=null,Vector3.Distance(tony.Self.Position,banner.Self.Position),danger)&&!WebStatus.For(banner.Self).Held;
 }
 public override MarvelInteractionScene Start(GameObject host,MarvelCharacter first,MarvelCharacter second)
 {
  TonyBannerHulkbusterScene scene=host.AddComponent<TonyBannerHulkbusterScene>();
  if(scene.Begin(first.GetComponent<IronManController>(),second.GetComponent<HulkController>()))return scene;
  UnityEngine.Object.Destroy(scene);return null;
 }
}

public sealed class TonyBannerHulkbusterScene : MarvelInteractionScene
{
 private IronManController tony;private IronManController pilot;private HulkController banner;private float start,end;private bool finished,delivered;
 internal bool Begin(IronManController t,HulkController b)
 {
  // The guards are checked again because state may have changed since Eligible ran.
  if(t==null||b==null||!t.ReadyToAssist||b.Clock.Used||b.ExternalArmor!=null||b.ArmorReserveUsed||t.Clock.AllyBusterUsed)return false;
  // Both once-only flags are set at once, so no second scene can start.
  tony=t;banner=b;start=Time.time;end=start+3.2f;tony.Clock.AllyBusterUsed=true;banner.ArmorReserveUsed=true;tony.FinishAction();tony.AllyCallUntil=end;tony.Clock.State=StarkState.HulkbusterSummon;
  StarkEffects.Audio(StarkSound.Deploy,tony.Visual.Chest,.45f);return true;
 }
 void Update()
 {
  if(finished)return;
  if(tony==null||tony.Stopped||!tony.Self.Alive||banner==null||!banner.Self.Alive||!World.InBattle||banner.Clock.Used||(Vector3.Distance(tony.Self.Position,banner.Self.Position)>18))
  {
   Cancel();return;
  }
  if(!delivered&&Time.time-start>=.22f)
  {
   // The flag is set before the try, so a failed delivery is not tried again.
   delivered=true;
   IronManVisual visual=null;
   try
   {
    visual=banner.gameObject.AddComponent<IronManVisual>();
    visual.Build(banner.Self,true);
    pilot=banner.gameObject.AddComponent<IronManController>();
    pilot.Initialize(banner.Self,visual,banner);
    Launcher.LogInfo("Tony provided Hulkbuster to allied human Banner: "+banner.Self.Id);
   }
   catch(Exception error)
   {
    // On failure, any components already added are removed before the scene cancels.
    if(pilot!=null)UnityEngine.Object.Destroy(pilot);
    if(visual!=null)UnityEngine.Object.Destroy(visual);
    Launcher.LogError("Banner Hulkbuster assistance canceled safely: "+error);
    Cancel();return;
   }
  }
  if(Time.time>=end||(delivered&&pilot!=null&&pilot.Clock.Buster))Cancel();
 }
 public override void Cancel()
 {
  if(finished)return;
  // The flag makes Cancel run only once, even though Destroy(this) sets off OnDisable and
  // OnDestroy, which both call it again.
  finished=true;
  if(tony!=null&&!tony.Stopped)
  {
   tony.AllyCallUntil=0;
   // Tony goes back to the ground state only if he is still armored.
   if(tony.Clock.Armored)tony.Clock.State=StarkState.IronManGround;
  }
  UnityEngine.Object.Destroy(this);
 }
 void OnDisable(){Cancel();}
 void OnDestroy(){Cancel();}
}
}
