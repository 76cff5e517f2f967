/*
 * Decides whether a unit may take a symbiote, raises a symbiote host from a unit the original
 * Venom has killed, and runs each host's look, healing and attacks. SymbioteRules holds pure
 * checks and limits with no state. SymbioteRise grows a dark mass at the kill spot, then spawns a
 * unit from a blueprint, attaches a SymbioteHost and bonds it. If the spawn fails, it lowers the
 * Venom's VictimHosts and the shared GlobalVictimHosts counters. A host is made by Attach and
 * becomes active through Bond. SymbioteFear drives a unit away from a source and keeps a static
 * count of active fears.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace MarvelPrototype
{
    internal static class SymbioteRules
    {
        internal const long MaxCost = 10000L;
        internal const int MaxVictimHostsPerVenom = 4;
        internal const int MaxVictimHostsGlobal = 12;
        internal const float TransferTimeout = 6f;
        internal const float TransferSpeed = 13f;
        internal const float VictimRiseSeconds = 1.15f;
        internal const float HostHealthFraction = .70f;
        /// <summary>
        /// The checks run in a fixed order, so the first match wins. A null cost gives UnknownCost
        /// even for a unit that is already a host. A cost of exactly 10000 passes, while 10001
        /// gives TooExpensive. When requiresAlive is false, the alive flag is ignored.
        /// </summary>
        internal static InfectionVerdict Check(bool doctorStrange, long? cost, bool alreadyHost, bool illusionOrProjection, bool requiresAlive, bool alive)
        {
            if (doctorStrange)return InfectionVerdict.ImmuneStrange;
            if(!cost.HasValue||cost.Value<0)return InfectionVerdict.UnknownCost;
            if(cost.Value>MaxCost)return InfectionVerdict.TooExpensive;
            if(alreadyHost)return InfectionVerdict.AlreadyHost;
            if(illusionOrProjection)return InfectionVerdict.Illusion;
            if(requiresAlive&&!alive)return InfectionVerdict.NotAlive;
            return InfectionVerdict.Allowed;
        }
        /// <summary>
        /// Only the original Venom may transfer, and only while its single transfer is unused.
        /// </summary>
        internal static bool CanTransfer(bool transferUsed,bool isOriginalVenom)=>isOriginalVenom&&!transferUsed;
        internal static InfectionVerdict VictimRoute(bool killerIsOriginalVenom,bool killerIsHost,int activeForThisVenom,int activeGlobal)
        {
            // A killer that is a host is rejected even when it is also flagged as the original
            // Venom.
            if(!killerIsOriginalVenom||killerIsHost)return InfectionVerdict.NotOriginalVenom;
            // Both caps count as reached when met. With 3 active for this Venom and 11 globally,
            // the rise is allowed; with 4, or with 12 globally, it is refused.
            if(activeForThisVenom>=MaxVictimHostsPerVenom||activeGlobal>=MaxVictimHostsGlobal)return InfectionVerdict.CapReached;
            return InfectionVerdict.Allowed;
        }
        internal static bool ConsumesTransfer(InfectionRoute route)=>route==InfectionRoute.LastHost;
    }

    public sealed class SymbioteRise:MonoBehaviour
    {
        /// <summary>
        /// The team and position are captured in Begin, so the risen host keeps the Venom's team
        /// even if the Venom's unit changes later.
        /// </summary>
        VenomController venom; UnitRef venomUnit,victim; UnityEngine.Object blueprint; float start; Transform mass; Vector3 point,facing; int team; float size; bool done;
        /// <summary>
        /// Begin must run before the first Update, because Update reads start, blueprint and mass.
        /// </summary>
        internal void Begin(VenomController v,UnitRef venomRef,UnitRef dead,UnityEngine.Object bp)
        {
            venom=v;venomUnit=venomRef;victim=dead;blueprint=bp;start=Time.time;team=venomRef.Team;point=dead.Position;facing=dead.Forward;
            // The host size comes from the absolute x scale of the dead unit, clamped to the range
            // 0.3 to 4. A scale of -5 gives 4, and 0.1 gives 0.3.
            size=Mathf.Clamp(Mathf.Abs(dead.Unit.transform.lossyScale.x),.3f,4f);
            // The spawn point is raycast down to the ground from 2 units above. If nothing is hit
            // within 30 units, the death position is kept.
            if(World.GroundBelow(point+Vector3.up*2f,30f,out var floor))point=floor.point;
            mass=HeroProps.Get("VenomProps.bin").Part("SymbioteMass").transform;mass.position=(dead.Torso? dead.Torso.position:point)+Vector3.up*.1f;mass.localScale=Vector3.one*.2f;
        }
        void Update()
        {
            if(done)return;
            if(!World.InBattle){Finish();return;}
            // Progress goes from 0 to 1 over 1.15 seconds. The spawn happens on the first frame
            // that reaches 1.
            float t=(Time.time-start)/SymbioteRules.VictimRiseSeconds;
            // The mass grows from 0.2 to 1.25 times max(0.6, size), so a size of 0.3 ends at 0.75
            // and a size of 2 ends at 2.5. It spins at 180 degrees per second.
            if(mass){mass.localScale=Vector3.one*Mathf.Lerp(.2f,1.25f*Mathf.Max(.6f,size),Mathf.Clamp01(t));mass.rotation*=Quaternion.Euler(0,180*Time.deltaTime,0);}
            // Wisps are emitted on even frames only, which halves the particle count.
            if(Time.frameCount%2==0&&mass)MarvelVfx.Wisps(mass.position,new Color(.05f,.05f,.08f,.85f),1,.4f*size,.7f);
            if(t<1f)return;
            // done is set before the spawn, so a throw from the spawn is not retried on the next
            // frame.
            done=true;
            try
            {
                Component unit=SymbioteInfection.SpawnFrom(blueprint,point+Vector3.up*.3f,facing,team,size);
                if(!unit)throw new InvalidOperationException("native spawn produced no Unit");
                var host=World.Get(unit);if(host==null)throw new InvalidOperationException("spawned host has no DataHandler");
                // The new host starts at 70% of its maxHealth; with a maxHealth of 500, it gets
                // 350. If maxHealth can't be read, the unit's current health is used as the
                // maximum.
                float max=R.Get<float>(host.Data,"maxHealth",host.Health);R.Set(host.Data,"health",max*SymbioteRules.HostHealthFraction);
                // The host is attached as not pending and bonded at once, so no ability control is
                // held for it.
                SymbioteHost.Attach(host,InfectionRoute.VenomKill,venomUnit?.Id??0,team,false).Bond();
                // The dead victim is retired only after the host exists, so a failed spawn leaves
                // the body in place.
                if(victim!=null&&victim.Unit)LokiBattleLifecycle.Retire(victim.Unit,true);
                Launcher.LogInfo("SYMBIOTE VICTIM_RISEN host="+host.Id+" from victim="+(victim?.Id??0)+", team="+host.Team+", hp="+R.Get<float>(host.Data,"health",0));
            }
            catch(Exception ex)
            {
                // On failure, both counters are lowered by one and clamped at zero, so they can't
                // go negative.
                if(venom)venom.VictimHosts=Math.Max(0,venom.VictimHosts-1);
                SymbioteInfection.GlobalVictimHosts=Math.Max(0,SymbioteInfection.GlobalVictimHosts-1);
                Launcher.WarnOnce("symbiote_rise","Symbiote victim rise failed safely: "+ex.GetBaseException().Message);
            }
            Finish();
        }
        /// <summary>
        /// Finish removes the mass and the rise object. It is reached from the battle-end path and
        /// after the spawn attempt.
        /// </summary>
        void Finish(){done=true;if(mass)Destroy(mass.gameObject);Destroy(gameObject);}
    }

    public sealed class SymbioteHost:MonoBehaviour
    {
        internal UnitRef Self; internal InfectionRoute Route; internal int OriginalVenomId; internal int Team; internal bool Bonded,Pending;
        internal float BondedAt;
        SpiderAbilityControl control; bool holding;
        WobblerWardrobe art; Material[] palette;
        readonly List<SymbioteTendril> tendrils=new List<SymbioteTendril>();
        readonly List<GameObject> parts=new List<GameObject>();
        readonly List<Renderer> tinted=new List<Renderer>();
        /// <summary>
        /// lastDamage starts at -100, so a fresh host heals at the faster rate that applies after 3
        /// seconds without damage.
        /// </summary>
        bool headParts; float nextLash,nextSwipe,disruptedUntil,lastDamage=-100f,maxHp;
        bool cleaned;
        internal int Lashes,Swipes; internal float Healed;
        internal string Form="";
        bool formApplied;
        /// <summary>
        /// Attach returns null when the unit is missing or its team change fails. Otherwise the
        /// team is switched through a lease before the component is added. A pending host acquires
        /// the unit's ability control until Bond or TransferFailed releases it.
        /// </summary>
        internal static SymbioteHost Attach(UnitRef u,InfectionRoute route,int venomId,int team,bool pending)
        {
            if(u==null||!u.Unit)return null;
            if(u.Team!=team)
            {
                try{var lease=new LokiNativeTeamLease(u);if(!lease.Change(team))return null;}
                catch(Exception ex){Launcher.WarnOnce("symbiote_team","Symbiote team change failed: "+ex.GetBaseException().Message);return null;}
            }
            var host=u.Unit.gameObject.AddComponent<SymbioteHost>();host.Self=u;host.Route=route;host.OriginalVenomId=venomId;host.Team=team;host.Pending=pending;
            host.maxHp=R.Get<float>(u.Data,"maxHealth",u.Health);
            if(pending)
            {
                host.control=SpiderAbilityControl.For(u);
                host.control.Acquire(false);
                host.holding=true;
            }
            // The damage observer registered here is removed in Cleanup through
            // MarvelHooks.Forget.
            MarvelHooks.Observe(u,host.OnDamaged);
            return host;
        }
        internal void TransferFailed(){Release();}
        void Release(){if(holding&&control)control.Release(false);holding=false;}
        internal void Bond()
        {
            // Bond runs only once and does nothing after cleanup.
            if(Bonded||cleaned)return;
            Bonded=true;BondedAt=Time.time;Release();Pending=false;
            // The form is applied now for units that aren't hero blueprints, or for a
            // MarvelCharacter whose art is already built. In other cases, Update applies it later.
            if(!Launcher.IsHeroBlueprint(R.Get(Self.Unit,"unitBlueprint"))
                || (Self.Unit.GetComponent<MarvelCharacter>()&&Self.Art&&Self.Art.Built)) ApplyFormSafe();
            HeroAudio.Play(HeroSound.VenomRoar,Self.Position,.5f,1.1f);MarvelVfx.Wisps(Self.Position+Vector3.up*.5f*Self.Scale,new Color(.05f,.05f,.08f,.9f),14,.5f*Self.Scale,1);
            Launcher.LogInfo("SYMBIOTE BONDED host="+Self.Id+" route="+Route+" form="+Form+" team="+Self.Team);
        }
        void ApplyFormSafe()
        {
            // formApplied is set before the attempt, so a failing ApplyForm falls back to the tint
            // adapter once and is never retried.
            if(formApplied)return;formApplied=true;
            try{ApplyForm();}
            catch(Exception ex){Launcher.WarnOnce("symbiote_form_"+Self.Id,"Symbiote form fell back to tint adapter: "+ex.GetBaseException().Message);TintAdapter();}
            Launcher.LogInfo("SYMBIOTE FORM host="+Self.Id+" form="+Form);
        }
        void OnDamaged(MarvelHit hit)
        {
            // Hits with zero or negative damage are ignored. Any hit with a Venom weakness stops
            // healing and attacks for 3.5 seconds.
            if(hit.Damage<=0)return;
            lastDamage=Time.time;
            if(VenomController.Weakness(hit)!=VenomWeakness.None)disruptedUntil=Time.time+3.5f;
        }
        static Material Mat(Color c,float gloss,float emit=0)
        {var m=new Material(Shader.Find("Standard")){color=c};m.SetFloat("_Glossiness",gloss);m.SetFloat("_Metallic",.05f);if(emit>0){m.EnableKeyword("_EMISSION");m.SetColor("_EmissionColor",c*emit);}return m;}
        void ApplyForm()
        {
            var native=Self.Unit.GetComponent<MarvelCharacter>();var id=native?(MarvelCharacterID?)native.CharacterID:null;art=Self.Art;
            // Units without a character ID or without built art get the tint adapter instead of a
            // costume.
            if(art==null||!art.Built||id==null){TintAdapter();return;}
            WobblerCostumes.Ensure();
            var black=Mat(new Color32(12,12,17,255),.86f);var white=Mat(new Color32(240,240,244,255),.4f,.12f);
            // Every palette slot starts as the same black material.
            palette=new Material[WobblerCostumes.Palette.Length];for(int i=0;i<palette.Length;i++)palette[i]=black;
            // Accent indices restore their original palette colour, and role indices become white.
            // By default, indices 15, 26 and 27 keep their colour and nothing is white.
            int[] roles={};int[] accents={15,26,27};string variant="Venomized Host";
            bool fangs=true,eyes=true,emblem=true;
            if(id==MarvelCharacterID.SpiderMan)
            {
                // The Spider-Man variant and its role and accent indices depend on the
                // IronSpiderController's BlockNormal flag.
                var iron=Self.Unit.GetComponent<IronSpiderController>();bool left=iron&&iron.BlockNormal;
                variant=left?"Symbiote Iron Spider":"Symbiote Spider-Man";roles=left?new int[]{3}:new int[]{2,3};accents=left?new int[]{6,15}:new[]{15,26,27};
                fangs=false;eyes=false;emblem=false;
            }
            else if(id==MarvelCharacterID.CaptainAmerica){variant="Venomized Captain America";roles=new[]{3};fangs=true;eyes=true;emblem=false;}
            else if(id==MarvelCharacterID.Hawkeye){variant="Venomized Hawkeye";accents=new[]{8,15};}
            else if(id==MarvelCharacterID.BannerHulk){variant="Venomized Hulk";accents=new[]{8};}
            else if(id==MarvelCharacterID.TonyStark){variant="Symbiote Iron Man";roles=new[]{6};accents=new[]{15};fangs=false;eyes=false;}
            else if(id==MarvelCharacterID.Thor){variant="Symbiote Thor";roles=new[]{11};accents=new[]{15};}
            else if(id==MarvelCharacterID.BlackWidow){variant="Symbiote Black Widow";accents=new[]{0};}
            else if(id==MarvelCharacterID.Loki){variant="Symbiote Loki";accents=new[]{6};}
            else if(id==MarvelCharacterID.Wolverine){variant="Venomized Wolverine";roles=new[]{2,3};fangs=true;eyes=false;emblem=true;}
            // Indices beyond the palette length are skipped. Because roles are applied after
            // accents, an index in both lists ends up white.
            foreach(int r in accents)if(r<palette.Length)palette[r]=WobblerCostumes.Palette[r];
            foreach(int r in roles)if(r<palette.Length)palette[r]=white;
            // The overlay callback ignores its arguments and returns one fixed dark colour.
            art.SetOverlay(palette,(f,role,c)=>new Color32(14,14,20,255));Form=variant;
            AddParts(fangs,eyes,emblem);AddTendrils();
        }
        void AddParts(bool fangs,bool eyes,bool emblem)
        {
            // Socket 2 is used for the head and socket 1 for the torso. A part is created only if
            // its socket exists, and LateUpdate positions it.
            var props=HeroProps.Get("VenomProps.bin");var head=art.Socket(2);var torso=art.Socket(1);
            if(fangs&&head){var p=props.Part("HostFangs");parts.Add(p);}
            if(eyes&&head){parts.Add(props.Part("HostEyeL"));parts.Add(props.Part("HostEyeR"));}
            if(emblem&&torso){parts.Add(props.Part("SpiderEmblem"));}
        }
        void AddTendrils()
        {
            var rig=NativeHeroRig.For(Self);var body=rig.Torso?rig.Torso.transform:Self.Unit.transform;var props=HeroProps.Get("VenomProps.bin");
            // Two mirrored tendrils are made. Their offsets and directions are built in world
            // units scaled by the host, then converted into torso-local space so they follow the
            // body.
            for(int i=0;i<2;i++){float side=i==0?-1:1;tendrils.Add(new SymbioteTendril(body,body.InverseTransformVector(new Vector3(side*.12f,.18f,-.14f)*Self.Scale),body.InverseTransformDirection(new Vector3(side*.6f,.4f,-1f)),.85f,.045f,props.Materials[0],props));}
        }
        void TintAdapter()
        {
            Form="Symbiote-coated "+SymbioteInfection.Name(Self);
            var block=new MaterialPropertyBlock();
            foreach(var renderer in Self.Unit.GetComponentsInChildren<Renderer>())
            {
                // Only mesh and skinned renderers are tinted, and those named with the
                // Marvel_Wardrobe prefix are skipped. Each property block is read before it is
                // written, so other overrides on the renderer are kept.
                if(!renderer||!(renderer is MeshRenderer||renderer is SkinnedMeshRenderer)||renderer.name.StartsWith("Marvel_Wardrobe"))continue;
                renderer.GetPropertyBlock(block);block.SetColor("_Color",new Color32(16,16,22,255));block.SetFloat("_Glossiness",.85f);renderer.SetPropertyBlock(block);tinted.Add(renderer);
            }
            // scale is the body width divided by 1.65. A width of 3.3 gives 2, which allows head
            // parts. A width of 4 gives about 2.42, which does not.
            var props=HeroProps.Get("VenomProps.bin");var body=Self.Main?Self.Main.transform:Self.Unit.transform;float scale=BodySize.Of(Self).x/1.65f;
            if(Self.Head&&Self.Torso&&Self.Head!=Self.Torso&&scale<2.2f)
            {
                headParts=true;parts.Add(props.Part("HostFangs"));parts.Add(props.Part("HostEyeL"));parts.Add(props.Part("HostEyeR"));
            }
            for(int i=0;i<2;i++){float side=i==0?-1:1;tendrils.Add(new SymbioteTendril(body,body.InverseTransformVector(new Vector3(side*.25f,.35f,-.1f)*scale),body.InverseTransformDirection(new Vector3(side*.6f,.6f,-1f)),1f,.05f,props.Materials[0],props));}
        }
        void LateUpdate()
        {
            // LateUpdate runs after Update and animation, so the parts and tendrils follow this
            // frame's pose.
            if(cleaned||!Bonded||Self==null||!Self.Unit)return;float scale=Self.Scale;
            if(art!=null&&art.Built&&parts.Count>0)
            {
                var head=art.Socket(2);var torso=art.Socket(1);
                foreach(var p in parts)
                {
                    // Every part except the emblem is treated as a head part and snapped to the
                    // head socket. The emblem goes to the torso.
                    bool isHead=!p.name.Contains("SpiderEmblem");var socket=isHead?head:torso;
                    if(!socket)continue;Vector3 fit=art.Fit(isHead?2:1);
                    p.transform.position=socket.position;p.transform.rotation=socket.rotation;
                    p.transform.localScale=Vector3.Scale(fit,Vector3.one)*scale*WobblerArtRules.Bulk(art.Form,isHead?2:1,1f);
                    p.SetActive(Self.Alive);
                }
            }
            else if(headParts&&Self.Head)
            {
                // When Forward is almost zero, world forward is used instead, so LookRotation
                // doesn't get a degenerate vector.
                var rotation=Quaternion.LookRotation(Self.Forward.sqrMagnitude>.01f?Self.Forward:Vector3.forward,Vector3.up);
                foreach(var p in parts)
                {
                    p.transform.position=Self.Head.position+Vector3.up*.02f*scale;p.transform.rotation=rotation;p.transform.localScale=Vector3.one*scale*.95f;
                    p.SetActive(Self.Alive);
                }
            }
            // Tendrils are hidden while the unit is dead and are updated only while it is alive.
            foreach(var tendril in tendrils){tendril.Root.SetActive(Self.Alive);if(Self.Alive)tendril.Update(scale);}
        }
        void Update()
        {
            if(cleaned||Self==null||!Self.Unit)return;
            // Death or the end of the battle cleans up without restoring the overlay.
            if(!Self.Alive||!World.InBattle){Cleanup(false);return;}
            if(!Bonded)return;
            // A hero with built art gets its form 0.4 seconds after bonding. Any other unit gets
            // it after 3 seconds at the latest.
            if(!formApplied&&
                ((Self.Unit.GetComponent<MarvelCharacter>()&&Self.Art&&Self.Art.Built
                    &&Time.time-BondedAt>.4f)||Time.time-BondedAt>3f))
                ApplyFormSafe();
            // maxHp is kept at 1 or more, and the last known value is used when maxHealth can't be
            // read.
            maxHp=Mathf.Max(1,R.Get<float>(Self.Data,"maxHealth",maxHp));
            float hp=R.Get<float>(Self.Data,"health",maxHp);
            bool disrupted=Time.time<disruptedUntil;
            if(!disrupted&&hp<maxHp)
            {
                // The host heals 1.2% of its max health per second after 3 seconds without damage,
                // and 0.6% before that, never more than the missing health. With a max of 1000 and
                // a frame time of 0.02 seconds, it gains 0.24 per frame.
                float heal=Mathf.Min(maxHp-hp,maxHp*(Time.time-lastDamage>3f?.012f:.006f)*Time.deltaTime);
                R.Set(Self.Data,"health",hp+heal);Healed+=heal;
            }
            if(disrupted)return;
            // The search radius is 5 units times max(1, body width / 1.65). The nearest enemy by
            // squared distance is chosen.
            var target=World.Enemies(Self,Self.Position,5f*Mathf.Max(1f,BodySize.Of(Self).x/1.65f)).OrderBy(e=>(e.Position-Self.Position).sqrMagnitude).FirstOrDefault();
            if(target==null)return;
            float dist=Vector3.Distance(target.Position,Self.Position);
            // A swipe deals 40 damage at most every 1.6 seconds, within 1.7 times max(1, scale).
            if(Time.time>=nextSwipe&&dist<1.7f*Mathf.Max(1,Self.Scale))
            {
                nextSwipe=Time.time+1.6f;target.Damage(40,UnitRef.Flat(target.Position-Self.Position).normalized,Self);Swipes++;
                HeroAudio.Play(HeroSound.Slash,target.Position,.25f,.8f);
            }
            if(Time.time>=nextLash&&tendrils.Count>0)
            {
                // A lash starts every 3.5 seconds. The tendril is picked by the Lashes count,
                // which rises only on hits, so after a miss the same tendril is used again.
                nextLash=Time.time+3.5f;var t=tendrils[Lashes%tendrils.Count];
                t.Set(TendrilMode.Reach,target.Torso?target.Torso.position:target.Position);
                StartCoroutine(Lash(t,target));
            }
        }
        IEnumerator Lash(SymbioteTendril t,UnitRef target)
        {
            // The tendril gets 0.17 seconds to reach before the hit test. A hit needs the tip
            // within 1.3 times max(1, target scale), deals 45 damage and pulls the target toward
            // the host.
            yield return new WaitForSeconds(.17f);
            if(cleaned||target==null||!target.Alive){t.Set(TendrilMode.Idle,t.Target);yield break;}
            if(Vector3.Distance(t.Tip,target.Torso?target.Torso.position:target.Position)<1.3f*Mathf.Max(1,target.Scale))
            {target.Damage(45,UnitRef.Flat(target.Position-Self.Position).normalized,Self);target.AddVelocity((Self.Position-target.Position).normalized*1.8f,4);Lashes++;}
            yield return new WaitForSeconds(.2f);t.Set(TendrilMode.Idle,t.Target);
        }
        void Cleanup(bool restoreLook)
        {
            // Cleanup runs once. It releases any held control and destroys the tendrils and parts.
            // The overlay is restored only when restoreLook is true.
            if(cleaned)return;cleaned=true;Release();
            foreach(var t in tendrils)t.Destroy();tendrils.Clear();
            foreach(var p in parts)if(p)Destroy(p);parts.Clear();
            if(restoreLook&&art)art.SetOverlay(null,null);
            if(Self!=null)MarvelHooks.Forget(Self);
        }
        /// <summary>
        /// Destroying the component, for example with the unit, runs the same cleanup.
        /// </summary>
        void OnDestroy(){Cleanup(false);}
    }

    public sealed class SymbioteFear:MonoBehaviour
    {
        UnitRef self,source;float end;SpiderAbilityControl control;
        bool held;
        /// <summary>
        /// Active counts fear components that took ability control and have not yet released it.
        /// </summary>
        internal static int Active;
        internal static void Apply(UnitRef victim,UnitRef from,float seconds)
        {
            if(victim==null||!victim.Unit||seconds<=0)return;
            var fear=victim.Unit.GetComponent<SymbioteFear>();
            // Reapplying fear only pushes the end time later and never shortens it. It does not
            // acquire control again or change Active.
            if(fear){fear.end=Mathf.Max(fear.end,Time.time+seconds);return;}
            fear=victim.Unit.gameObject.AddComponent<SymbioteFear>();fear.self=victim;fear.source=from;fear.end=Time.time+seconds;fear.control=SpiderAbilityControl.For(victim);
            fear.control.Acquire(true);fear.held=true;
            Active++;
        }
        void FixedUpdate()
        {
            // Fear stops on death, at the end of the battle, or when the time runs out.
            if(self==null||!self.Alive||!World.InBattle||Time.time>=end){Stop();return;}
            // The unit flees horizontally away from the source. It backs up along its own facing
            // when the source is gone or almost on top of it.
            var away=source!=null&&source.Unit?UnitRef.Flat(self.Position-source.Position):-self.Forward;
            if(away.sqrMagnitude<.01f)away=-self.Forward;
            // The flee speed is 3.6, and the current vertical velocity is kept so gravity and
            // jumps are not cancelled.
            self.Drive(away.normalized*3.6f+Vector3.up*(self.Main?self.Main.velocity.y:0),.45f);
            var forward=R.Get<Transform>(self.Data,"characterForwardObject",null);
            if(forward)forward.rotation=Quaternion.LookRotation(away.normalized,Vector3.up);
        }
        void Stop()
        {
            // held is cleared before Destroy, so OnDestroy doesn't release control or lower Active
            // a second time.
            if(held&&control)control.Release(true);
            held=false;
            Active=Mathf.Max(0,Active-1);Destroy(this);
        }
        void OnDestroy()
        {
            // This handles removal without Stop, such as the unit being destroyed, so control is
            // released and Active stays balanced.
            if(held&&control)
            {
                control.Release(true);
                held=false;
                Active=Mathf.Max(0,Active-1);
            }
        }
    }
}
