/*
 * Defines the paired Thor and Captain America interactions. Each definition states the pair,
 * alliance, cooldown and range, checks eligibility, and builds its scene through Create. The three
 * scenes are a hammer pass to Captain America, a combo of the thrown shield with the borrowed
 * hammer, and a hostile hammer-on-shield clash. Each scene reserves its participants in Begin and
 * poses them from update callbacks. It ends on a shield contact or a failed check. Every exit goes
 * through a Cancel guarded by ended, which releases reservations and destroys the component.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MarvelPrototype {
    public abstract class ThorInteractionDefinition:MarvelInteractionDefinition {
        internal abstract float MaxDistance { get; }
        /// <summary>
        /// The scene component is added before begin runs, so a false result or an exception still
        /// calls Cancel and destroys it. The warning key includes the scene type, so each type
        /// warns once.
        /// </summary>
        internal static MarvelInteractionScene Create<T>(GameObject host,Func<T,bool> begin)where T:MarvelInteractionScene {
            var scene=host.AddComponent<T>();
            try {
                if(begin(scene))return scene;
            } catch(Exception e) {
                Launcher.WarnOnce("thor_scene_"+typeof(T).Name,"Thor interaction canceled during setup: "+e);
            }
            scene.Cancel();
            UnityEngine.Object.Destroy(scene);
            return null;
        }
        internal static bool Clear(UnitRef u) {
            // A unit qualifies only if it is alive, active and not remotely controlled. It must
            // also have no WebStatus, or one that is not Held, Shock or Blind.
            if(u==null||!u.Alive||!u.Active||R.Get<bool>(u.API,"IsRemotelyControlled",false))return false;
            var ws=u.Unit.GetComponent<WebStatus>();
            return!ws||(!ws.Held&&!ws.Shock&&!ws.Blind);
        }
    }
    public abstract class ThorInteractionScene:MarvelInteractionScene {
        internal ThorController Thor;
        protected bool ended;
        protected float at,end;
        internal bool Running=>!ended;
        internal virtual void ThorStep() {
            // The default step keeps Thor upright and facing with his hands down and no gait.
            if(Thor&&Thor.Motor!=null) { Thor.Motor.Stabilize(Thor.Facing,1,0,true); Thor.Motor.HandsDown(Thor.Facing); Thor.Motor.Gait(Thor.Facing,0,1,false); }
        }
        /// <summary>
        /// A scene stays valid while not ended and Thor is alive, unimpaired, in battle and before
        /// the end time.
        /// </summary>
        protected bool ValidThor()=>!ended&&Thor&&Thor.Self.Alive&&World.InBattle&&ThorInteractionDefinition.Clear(Thor.Self)&&Time.time<end;
    }
    public sealed class ThorCapMjolnirDefinition:ThorInteractionDefinition {
        public override string Name=>"THOR_CAP_MJOLNIR_TEAMUP";
        public override MarvelCharacterID First=>MarvelCharacterID.Thor;
        public override MarvelCharacterID Second=>MarvelCharacterID.CaptainAmerica;
        public override bool Allied=>true; public override float Cooldown=>29; internal override float MaxDistance=>10;
        public override bool Eligible(MarvelCharacter first,MarvelCharacter second) {
            var thor=first.GetComponent<ThorController>(); var cap=second.GetComponent<CaptainController>();
            // Thor must hold both weapons. Captain America must be free, not already carrying
            // Mjolnir, and have his shield on his arm. At least one enemy must be within 32 of
            // Thor.
            return thor&&thor.Available&&thor.Mjolnir.HeldByThor&&thor.Stormbreaker.HeldByThor&&cap&&cap.Free&&!cap.Interacting&&!cap.MjolnirMode&&cap.Shield&&cap.Shield.OnArm&&ThorCapMjolnirDefinition.Clear(cap.Self)&&World.Enemies(thor.Self,thor.Self.Position,32).Any();
        }
        public override MarvelInteractionScene Start(GameObject host,MarvelCharacter first,MarvelCharacter second)=>ThorInteractionDefinition.Create(host,(ThorMjolnirPassScene s)=>s.Begin(first.GetComponent<ThorController>(),second.GetComponent<CaptainController>()));
    }
    public sealed class ThorMjolnirPassScene:ThorInteractionScene {
        CaptainController cap; bool passed,received,capReserved;
        internal bool Begin(ThorController thor,CaptainController captain) {
            // The 2.15 s window covers the .2 s wind-up plus the hammer flight.
            Thor=thor;cap=captain;at=Time.time;end=at+1.7f+.45f;
            if(!thor.Reserve(this))return false;
            // A failed Captain America reservation calls Cancel so that Thor's reservation is
            // released.
            if(!cap.Enter(CaptainState.SpecialInteraction,2.2f)) { Cancel(); return false; }
            capReserved=true;cap.Interacting=true;return true;
        }
        /// <summary>
        /// Thor holds the hammer out .72 (scaled) toward Captain America. When they nearly overlap
        /// horizontally, it falls back to Thor's facing so LookRotation gets a non-zero vector.
        /// </summary>
        internal override void ThorStep() { base.ThorStep(); if(ended||!cap)return; var toward=UnitRef.Flat(cap.Self.Position-Thor.Self.Position).normalized; Thor.Motor.Pose(Thor.Motor.Left,Thor.Self.Torso.position+toward*.72f*Thor.Self.Scale,200); Thor.Mjolnir.PoseRotation=Quaternion.LookRotation(toward.sqrMagnitude>.01f?toward:Thor.Facing,Vector3.up); }
        void Update() {
            // The 12 limit is slack above the 10 used for eligibility.
            if(!ValidThor()||!cap||!ClearCap()||Vector3.Distance(Thor.Self.Position,cap.Self.Position)>12){Cancel();return;}
            // Pass is attempted once, after .2 s, and a refusal ends the scene.
            if(!passed&&Time.time-at>.2f) { passed=Thor.Mjolnir.Pass(cap); if(!passed) { Cancel(); return; } }
            // Success is Captain America both owning and holding the hammer, after which Cancel
            // skips the recall.
            if(passed&&Thor.Mjolnir.Clock.Owner==cap.Self.Id&&Thor.Mjolnir.Held) { received=true; Cancel(); return; }
            // The hammer is back with Thor and nothing is pending, so the pass did not take.
            if(passed&&Thor.Mjolnir.Clock.Pending==0&&Thor.Mjolnir.Clock.Owner==Thor.Self.Id)Cancel();
            else if(!received)cap.PoseHand(cap.Self.RightHand,cap.Self.Torso.position+UnitRef.Flat(Thor.Self.Position-cap.Self.Position).normalized*.5f*cap.Self.Scale,24);
        }
        bool ClearCap()=>ThorInteractionDefinition.Clear(cap.Self);
        /// <summary>
        /// The ended flag makes repeat calls harmless. This matters because Destroy(this) triggers
        /// OnDisable and OnDestroy, which call Cancel again.
        /// </summary>
        public override void Cancel() {
            if(ended)return; ended=true;
            // A hammer that was passed but never caught is recalled to Thor.
            if(Thor) { if(!received&&passed&&Thor.Mjolnir)Thor.Mjolnir.Recall(true); Thor.Release(this); }
            // If Captain America now has MjolnirMode, his state is left to that mode instead of
            // being finished here.
            if(capReserved&&cap&&!cap.MjolnirMode) { cap.Interacting=false; cap.Finish(); }
            UnityEngine.Object.Destroy(this);
        }
        void OnDisable()=>Cancel(); void OnDestroy()=>Cancel();
    }
    public sealed class CaptainMjolnirComboDefinition:ThorInteractionDefinition {
        public override string Name=>"CAP_MJOLNIR_SHIELD_COMBO";
        public override MarvelCharacterID First=>MarvelCharacterID.CaptainAmerica;
        public override MarvelCharacterID Second=>MarvelCharacterID.Thor;
        public override bool Allied=>true; public override float Cooldown=>23; internal override float MaxDistance=>24;
        public override bool Eligible(MarvelCharacter first,MarvelCharacter second) {
            var cap=first.GetComponent<CaptainController>(); var thor=second.GetComponent<ThorController>();
            // The hammer lease must have at least 2.5 s left, which covers the 2.05 s scene.
            if(!cap||!thor||!cap.MjolnirMode||!cap.MjolnirMode.Free||cap.MjolnirMode.Thor!=thor||!cap.MjolnirMode.Hammer.Held||!cap.Shield||!cap.Shield.OnArm||!CaptainMjolnirComboDefinition.Clear(cap.Self)||cap.MjolnirMode.Hammer.Clock.LeaseEnd-Time.time<2.5f)return false;
            // The target must sit in a group of two or more within 5, or have more than 2200
            // health.
            return World.Enemies(cap.Self,cap.Self.Position,24).Any(e=>World.Enemies(cap.Self,e.Position,5).Count()>=2||e.Health>2200);
        }
        public override MarvelInteractionScene Start(GameObject host,MarvelCharacter first,MarvelCharacter second)=>ThorInteractionDefinition.Create(host,(CaptainMjolnirComboScene s)=>s.Begin(first.GetComponent<CaptainController>().MjolnirMode));
    }
    public sealed class CaptainMjolnirComboScene:MarvelInteractionScene {
        internal CaptainShieldSystem Shield;
        CaptainMjolnirMode mode; ThorWeaponBody hammer; UnitRef target; float at,end;bool ended,thrown,impacted,reserved;
        internal bool Running=>!ended;
        internal bool Begin(CaptainMjolnirMode borrowed) {
            mode=borrowed;Shield=mode.Captain.Shield;hammer=mode.Hammer;
            // The target is the reachable enemy with a clear path from the shield that has the
            // most enemies within 5 of it.
            target=World.Enemies(mode.Captain.Self,mode.Captain.Self.Position,24).Where(e=>World.ClearPath(mode.Captain.Self,Shield.Body.position,e.Position,e,true)).OrderByDescending(e=>World.Enemies(mode.Captain.Self,e.Position,5).Count()).FirstOrDefault();
            if(target==null||!mode.Free||!hammer.Held||!Shield.OnArm)return false;reserved=true;mode.ComboReserved=true;at=Time.time;end=at+2.05f;
            // If the shield throw fails, the scene cancels. Otherwise the hammer is armed with
            // this combo, and Cancel later disarms it by checking hammer.Combo.
            if(!Shield.Throw(target)) { Cancel(); return false; } hammer.ArmCombo(this); return true;
        }
        void FixedUpdate() {
            if(ended)return;
            // Captain America must still own the hammer. If it returned to Thor, the combo ends.
            if(!mode||!mode.Active||!hammer||!Shield||!Shield.Body||!World.InBattle||!target.Alive||Time.time>=end||hammer.Clock.Owner!=mode.Captain.Self.Id||!ThorInteractionDefinition.Clear(mode.Captain.Self)) { Cancel(); return; }
            // The combo lives only while the shield is in flight toward the target. Any caught,
            // stolen, grounded or returning state ends it.
            if(Shield.OnArm||Shield.State==ShieldState.STOLEN||Shield.State==ShieldState.ON_GROUND||Shield.State==ShieldState.RETURNING) { Cancel(); return; }
            var m=mode.Motor;var p=m.Torso.position;m.Pose(m.Right,p+Vector3.up*.48f*m.Size,240);
            // The hammer follows .16 s after the shield, and only once.
            if(!thrown&&Time.time-at>.16f) { thrown=hammer.Throw(target,0,64,0); if(!thrown) { Cancel(); return; } }
        }
        internal void WeaponContact(Vector3 point) {
            if(ended||impacted||!thrown||!Shield||!Shield.Body||!hammer)return;
            // Contacts count only within .15 (scaled) of the shield collider's surface.
            if(!Shield.Collider||Vector3.Distance(point,Shield.Collider.ClosestPoint(point))>.15f*mode.Captain.Self.Scale)return;
            // The impact triggers a lightning burst and sound at the contact point, then recalls
            // both weapons.
            impacted=true;ThorLightningSystem.Burst(mode.Captain.Self,point,6.3f,330,12);HawkeyeAudio.Play(HawkeyeSound.Impact,point);Shield.Recall();hammer.Recall(false);Cancel();
        }
        public override void Cancel() {
            if(ended)return;ended=true;if(reserved&&mode)mode.ComboReserved=false;
            // A hammer still armed for this combo is disarmed and, if in flight, recalled.
            if(hammer&&hammer.Combo==this) { hammer.ArmCombo(null); if(!hammer.Held)hammer.Recall(false); }
            if(reserved&&Shield&&Shield.Body&&!Shield.OnArm)Shield.Recall();
            UnityEngine.Object.Destroy(this);
        }
        void OnDisable()=>Cancel();
        void OnDestroy()=>Cancel();
    }
    public sealed class ThorCapClashDefinition:ThorInteractionDefinition {
        public override string Name=>"THOR_CAP_SHIELD_CLASH";
        public override MarvelCharacterID First=>MarvelCharacterID.Thor;
        public override MarvelCharacterID Second=>MarvelCharacterID.CaptainAmerica;
        public override bool Allied=>false; public override float Cooldown=>24; internal override float MaxDistance=>6;
        public override bool Eligible(MarvelCharacter first,MarvelCharacter second) {
            var thor=first.GetComponent<ThorController>(); var cap=second.GetComponent<CaptainController>();
            // Thor and Captain America must be more than 1.5 apart, leaving room for Thor's lunge.
            return thor&&thor.Available&&thor.Mjolnir.HeldByThor&&cap&&cap.Free&&!cap.Interacting&&!cap.MjolnirMode&&cap.Shield&&cap.Shield.OnArm&&ThorCapClashDefinition.Clear(cap.Self)&&Vector3.Distance(thor.Self.Position,cap.Self.Position)>1.5f;
        }
        public override MarvelInteractionScene Start(GameObject host,MarvelCharacter first,MarvelCharacter second)=>ThorInteractionDefinition.Create(host,(ThorCapClashScene s)=>s.Begin(first.GetComponent<ThorController>(),second.GetComponent<CaptainController>()));
    }
    public sealed class ThorCapClashScene:ThorInteractionScene {
        internal CaptainShieldSystem Shield;
        CaptainController cap;IronManMotor motor;WebStatus capStatus;bool lease,armed,impacted,capReserved;
        Vector3 direction;
        internal bool Begin(ThorController thor,CaptainController captain) {
            // direction is the horizontal unit vector from Thor to Captain America, shared by both
            // rigs for the whole scene.
            Thor=thor;cap=captain;Shield=cap.Shield;at=Time.time;end=at+1.85f;direction=UnitRef.Flat(cap.Self.Position-thor.Self.Position).normalized;
            if(!thor.Reserve(this))return false;
            if(!cap.Enter(CaptainState.SpecialInteraction,2)) { Cancel(); return false; }
            // PhysicsOverrides is counted up once here, and the lease flag ensures Cancel counts
            // it down exactly once.
            capReserved=true;cap.Interacting=true; motor=new IronManMotor(cap.Self,false);motor.Begin(); capStatus=WebStatus.For(cap.Self); capStatus.PhysicsOverrides++; lease=true;
            thor.Self.AddVelocity(direction*5+Vector3.up*5,8); return true;
        }
        internal override void ThorStep() {
            if(ended||!Shield||!Shield.Body)return;
            float t=Time.time-at;
            Thor.Motor.Stabilize(direction,1,10,false); Thor.Motor.HandsDown(direction); Thor.Motor.Gait(direction,0,1,true);
            // Thor is driven forward for the first .42 s and keeps his vertical velocity.
            if(t<.42f)Thor.Self.Drive(direction*8+Vector3.up*Thor.Self.Main.velocity.y,35*Time.fixedDeltaTime);
            // The hammer pitch swings from -65° to 180° between t=.36 and .78. At t=.57,
            // (.57-.36)/.42=.5 gives 57.5°.
            var rotation=Quaternion.LookRotation(direction,Vector3.up)*Quaternion.Euler(Mathf.Lerp(-65,180,Mathf.Clamp01((t-.36f)/.42f)),0,0);
            Thor.Mjolnir.PoseRotation=rotation;
            // Before .38 s the hand winds up above the torso. After that, the hand is placed so
            // the hammer head's rotated local offset lands on the shield. The reach is capped at
            // 1.3 (scaled) from the torso.
            var target=t<.38f?Thor.Self.Torso.position+Vector3.up*.65f*Thor.Self.Scale:Shield.Body.position-rotation*(Thor.Mjolnir.HeadLocal*Thor.Self.Scale);
            target=Vector3.MoveTowards(Thor.Self.Torso.position,target,1.3f*Thor.Self.Scale); Thor.Motor.Pose(Thor.Motor.Left,target,300);
            // The strike is armed once, after .35 s, by setting Clash to this scene.
            if(!armed&&t>.35f) { armed=true;Thor.Mjolnir.Clash=this;Thor.Mjolnir.Strike(0,0,0,.9f); }
        }
        void FixedUpdate() {
            if(!ValidThor()||!cap||!ThorInteractionDefinition.Clear(cap.Self)||!Shield||!Shield.OnArm||Vector3.Distance(Thor.Self.Position,cap.Self.Position)>9){Cancel();return;}
            // Captain America braces facing Thor, hand raised, with the shield turned toward the
            // blow.
            motor.EnsureAuthority(); motor.Stabilize(-direction,.86f,0,true); motor.Gait(-direction,0,1,false); motor.HandsDown(-direction);
            motor.Pose(motor.Left,cap.Self.Torso.position+Vector3.up*.52f*cap.Self.Scale+direction*.08f*cap.Self.Scale,240);
            Shield.InteractionRotation=Quaternion.LookRotation(Vector3.up,-direction); motor.Limit();
        }
        internal void WeaponContact(Vector3 point) {
            // Contacts count only after the strike is armed and within .15 (scaled) of the shield
            // surface.
            if(ended||impacted||!armed||!Shield||!Shield.Body||!Shield.Collider||Vector3.Distance(point,Shield.Collider.ClosestPoint(point))>.15f*cap.Self.Scale)return;
            impacted=true;ThorLightningSystem.Clash(Thor.Self,cap.Self,point);HawkeyeAudio.Play(HawkeyeSound.Impact,point);Cancel();
        }
        public override void Cancel() {
            if(ended)return;ended=true;if(capReserved&&Shield)Shield.InteractionRotation=null;
            // The strike is closed only while Thor's Scene is still this one.
            if(Thor) { if(Thor.Scene==this&&Thor.Mjolnir)Thor.Mjolnir.CloseStrike(); Thor.Release(this); }
            // The count is clamped so it never drops below zero.
            if(lease&&capStatus)capStatus.PhysicsOverrides=Math.Max(0,capStatus.PhysicsOverrides-1); lease=false;
            if(capReserved&&cap) { cap.Interacting=false; cap.Finish(); }
            // The recovery value is 1.05 after an impact and 0 otherwise.
            ThorRigRecovery.Release(cap,motor,capStatus,impacted?1.05f:0); motor=null; UnityEngine.Object.Destroy(this);
        }
        void OnDisable()=>Cancel(); void OnDestroy()=>Cancel();
    }
}
