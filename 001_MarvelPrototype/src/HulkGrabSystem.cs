/*
 * Runs one Hulk grab move at a time for its owner. Begin resets state, then Step is called
 * repeatedly and returns false once the move is over. Step reaches for the target for up to a
 * second until TryCatch attaches a grip, may add a left-hand grip for GroupThrow, then moves each
 * gripping hand along a path set by the move type until a timer throws the victims or ends the
 * move. Grips report collisions through Contact, which deals club and slam damage. Stop, which
 * Begin also runs, lets go of all grips without throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace MarvelPrototype;

internal sealed class HulkGrabSystem {
    private readonly HulkController owner;
    private readonly List<HulkGrip> grips = new List<HulkGrip>();
    private readonly HulkHitLedger clubHits=new HulkHitLedger();
    /// <summary>
    /// target is the unit being caught; uppercut is the unit thrown upward by ThrowUpPunch and
    /// punched afterwards.
    /// </summary>
    private UnitRef target, uppercut;
    private HulkMove move;
    /// <summary>
    /// start is when Begin ran, holdAt is when the first grip took hold, and upAt is when the
    /// uppercut throw happened. The move timers in Step are measured from holdAt.
    /// </summary>
    private float start, holdAt, upAt;
    private int slamHit=-1; // each cyclic impact owns at most one downward heavy contact
    /// <summary>
    /// True after ThrowAll or Stop. Once it is set, Contact ignores collisions and Step stops
    /// trying to catch.
    /// </summary>
    private bool released;
    internal HulkGrabSystem(HulkController hulk) { owner = hulk; }

    internal void Begin(HulkMove style, UnitRef victim) {
        // Stop runs first so that grips from an earlier move are let go; released is cleared
        // afterwards because Stop sets it.
        Stop(); move = style; target = victim; start = Time.time; holdAt=0; upAt=0; slamHit=-1; released = false; clubHits.Clear();
    }
    internal bool Step() {
        // Hard limits for any move: owner gone or dead, battle over, or 5.6 seconds since Begin. A
        // single invalid grip also ends the whole move.
        if (!owner || !owner.Self.Alive || !World.InBattle || Time.time - start > 5.6f)return false;
        foreach(var g in grips) if(!g.Valid(owner))return false;
        float age=Time.time-start;
        float size=owner.Motor.Size;
        Vector3 ahead=owner.Facing, side=Vector3.Cross(Vector3.up,ahead), center=owner.Self.Position;
        // Catch phase: for up to one second the right hand reaches for the catch point while the
        // body drives toward the target. A failed catch returns true to retry next frame; a
        // success sets holdAt and carries on in the same frame.
        if(grips.Count==0 && !released){
            if(target==null||!target.Alive||age>1f)return false;
            var body=CatchBody(target);if(!body)return false;
            owner.Motor.Pose(owner.Motor.Right,CatchPoint(target,body),240);
            owner.Motor.Drive(ahead,5.8f,target);
            if(TryCatch(target,false,body))holdAt=Time.time; else return true;
        }
        if(move==HulkMove.GroupThrow&&grips.Count==1&&Time.time-holdAt<.55f) {
            // Within .55 s of the first catch, picks the grabbable enemy within 4 × size that is
            // closest to the left hand, and tries to take it with that hand.
            UnitRef extra=null;foreach(var c in World.Enemies(owner.Self,center,4f*size))if(c!=target&&HulkCombat.Grabbable(owner.Self,c,size))if(extra==null||Vector3.Distance(c.Position,owner.Motor.Point(owner.Motor.Left))<Vector3.Distance(extra.Position,owner.Motor.Point(owner.Motor.Left)))extra=c;
            if(extra!=null){var body=CatchBody(extra);if(body){owner.Motor.Pose(owner.Motor.Left,CatchPoint(extra,body),240);TryCatch(extra,true,body);}}
        }
        if(released){
            // After release, only the ThrowUpPunch follow-up keeps the move alive, and only for
            // .85 s after the throw while the thrown unit lives.
            if(move!=HulkMove.ThrowUpPunch||uppercut==null||!uppercut.Alive||Time.time-upAt>.85f)return false;
            float puppet=Time.time-upAt;
            Vector3 underside=uppercut.Torso?uppercut.Torso.position:uppercut.Position;
            // For the first .18 s the left fist draws back beside the body, then drives at the
            // thrown unit's torso; the sweep is live from .18 to .65 s.
            owner.Motor.Pose(owner.Motor.Left,puppet<.18f?center+side*-.27f*size+Vector3.up*.2f*size:underside,260);
            owner.Attacks.SweepFist(true,puppet>=.18f&&puppet<=.65f,680,22f,.9f);
            return true;
        }
        float elapsed=Time.time-holdAt;
        // Between .35 and .7 s of holding, turns toward the nearest enemy within 42 units that is
        // not being held.
        if(move==HulkMove.EnemyIntoEnemy&&elapsed>.35f&&elapsed<.7f){
            UnitRef next=World.Enemies(owner.Self,center,42f).Where(u=>grips.All(g=>g.Victim!=u)).OrderBy(u=>(u.Position-center).sqrMagnitude).FirstOrDefault();
            if(next!=null)owner.OverrideFacing(next.Position-center);
        }
        // Iterates a copy because ThrowAll clears grips; each branch returns as soon as it throws
        // or ends the move.
        foreach(var grip in grips.ToArray()){
            float side2=grip.Left?-1:1;
            var handRb=grip.Left?owner.Motor.Left:owner.Motor.Right;
            Vector3 goal=center+ahead*.64f*size+side*side2*.4f*size+Vector3.up*.7f*size;
            if(move==HulkMove.LokiSlam||move==HulkMove.GrabGroundSmash){
                owner.Clock.State=HulkState.HulkSlam;
                // Slam timing: after a .38 s wind-up, cycles of .61 s alternate sides. In each
                // cycle the hand stays raised for .2 s, then lowers over .27 s to .2 × victim
                // scale above the floor. For example, elapsed 1.2 is .82 past the wind-up, giving
                // cycle 1, local .21, side −1 and lift ≈ .04, so the hand is still near the raised
                // point on the other side.
                int cycle=Mathf.FloorToInt(Mathf.Max(0,elapsed-.38f)/.61f);
                float local=Mathf.Repeat(Mathf.Max(0,elapsed-.38f),.61f), sign=cycle%2==0?1:-1;
                if(elapsed<.38f)goal=center+ahead*.55f*size+Vector3.up*.99f*size+side*.45f*size;
                else {
                    float lift=Mathf.Clamp01((local-.2f)/.27f);
                    Vector3 raised=center+ahead*.48f*size+side*sign*.45f*size+Vector3.up*1.05f*size,down=center+ahead*.83f*size+side*sign*.88f*size;down.y=owner.Motor.Floor.point.y+.2f*grip.Victim.Scale;
                    goal=Vector3.Lerp(raised,down,lift);
                }
                // GrabGroundSmash ends at 1.1 s, when cycle 1 is only .11 s in and still raised,
                // so it gets one down stroke; LokiSlam's 3.55 s allows five. The move ends here
                // without a throw.
                if(elapsed>(move==HulkMove.LokiSlam?3.55f:1.1f))return false;
            } else if(move==HulkMove.EnemyClub){
                // The swing angle oscillates up to ±1.45 rad around the facing at radius .85 ×
                // size, so the held unit sweeps side to side.
                float t=Mathf.Sin((elapsed-.35f)*Mathf.PI*2.1f)*1.45f;
                goal=center+(ahead*Mathf.Cos(t)+side*Mathf.Sin(t))*.85f*size+Vector3.up*.85f*size;
                if(elapsed>1.9f){ThrowAll(false);return false;}
            } else if(move==HulkMove.GrabPunch){
                goal=center+ahead*.6f*size+side*.28f*size+Vector3.up*.5f*size;
                var hit=grip.Victim;
                Vector3 chin=hit.Torso?hit.Torso.position:hit.Position;
                float cycle=Mathf.Repeat(elapsed,.42f);
                // The held unit stays in front at chest height while the left fist repeats a .42 s
                // cycle: .13 s drawn back, then aimed at the victim's torso, with the sweep live
                // from .13 to .33 s. Over 1.35 s that is about three punches (1.35 / .42 ≈ 3.2).
                owner.Motor.Pose(owner.Motor.Left,cycle<.13f?center-ahead*.1f*size-side*.38f*size+Vector3.up*.43f*size:chin,275);
                owner.Attacks.SweepFist(true,cycle>.13f&&cycle<.33f,240,7f,.35f);
                if(elapsed>1.35f){ThrowAll(false);return false;}
            } else if(move==HulkMove.ThrowUpPunch){
                goal=center+ahead*.59f*size+side*.2f*size+Vector3.up*.15f*size;
                // After .38 s the victim is thrown straight up and remembered. Returning true
                // hands later frames to the released branch for the follow-up punch.
                if(Time.time-holdAt>.38f){uppercut=grip.Victim;ThrowAll(true);upAt=Time.time;return true;}
            } else {
                owner.Clock.State=HulkState.HulkThrow;
                // Plain throws: EnemyIntoEnemy waits .82 s, after its .35–.7 s facing turn; other
                // moves wait .66 s.
                if(Time.time-holdAt>(move==HulkMove.EnemyIntoEnemy?.82f:.66f)){ThrowAll(false);return false;}
            }
            // Hand pull strength rises from 200 to 320 once the grip has been held .4 s. The grip
            // then follows the rendered hand position.
            owner.Motor.Pose(handRb,goal,Time.time-holdAt>.4f?320:200);
            grip.Follow(owner.Visual.Hand(grip.Left));
        }
        return true;
    }
    private Rigidbody CatchBody(UnitRef victim) {
        // Slam and club moves hold the victim by a foot, with the right foot preferred. Other
        // moves, and rigs without feet, fall back to the torso's rigidbody or the main one.
        if(move==HulkMove.LokiSlam||move==HulkMove.EnemyClub){
            var feet=NativeHeroRig.For(victim);
            if(feet.FootR)return feet.FootR;
            if(feet.FootL)return feet.FootL;
        }
        return HulkMotor.Body(victim.Torso)??victim.Main;
    }
    /// <summary>
    /// Uses the physical rig's mapping from body to point when the victim has one; otherwise uses
    /// the body's position.
    /// </summary>
    private Vector3 CatchPoint(UnitRef victim,Rigidbody body)=>victim.PhysicalRig==null?body.position:victim.PhysicalRig.Point(body);
    private bool TryCatch(UnitRef victim,bool left,Rigidbody preferred) {
        // At most two grips, one per hand; kinematic preferred bodies and ungrabbable victims are
        // refused.
        if(grips.Count>=2||!preferred||preferred.isKinematic||!HulkCombat.Grabbable(owner.Self,victim,owner.Motor.Size))return false;
        var hand=left?owner.Motor.Left:owner.Motor.Right;
        if(!hand)return false;
        Vector3 point=owner.Visual.Hand(left);
        // The hand must actually touch the victim: the grip takes the nearest of the victim's
        // non-trigger colliders within .28 × size of the rendered hand.
        var collider=Physics.OverlapSphere(point,.28f*owner.Motor.Size,~0,QueryTriggerInteraction.Ignore)
            .Where(c=>World.Get(c)==victim).OrderBy(c=>Vector3.Distance(c.ClosestPoint(point),point)).FirstOrDefault();
        if(!collider)return false;
        var rbody=collider.attachedRigidbody;
        if(!rbody||rbody.isKinematic)return false;
        Vector3 contact=collider.ClosestPoint(point);
        if(move==HulkMove.LokiSlam||move==HulkMove.EnemyClub){
            // For foot holds, the chosen foot must also be within .5 × size of the hand. The grip
            // then uses that foot and its point rather than the collider that was touched.
            if(Vector3.Distance(CatchPoint(victim,preferred),point)>.5f*owner.Motor.Size)return false;
        }
        if(move==HulkMove.LokiSlam||move==HulkMove.EnemyClub){rbody=preferred;contact=CatchPoint(victim,rbody);}
        // No grip is made when World.ClearPath rejects the line from hand to contact.
        if(!World.ClearPath(owner.Self,point,contact,victim,true))return false;
        grips.Add(new HulkGrip(owner,victim,rbody,contact,left,Contact));
        HulkAudio.Play(HulkSound.Impact,contact,.32f);
        return true;
    }
    private void Contact(Collision collision,HulkGrip grip) {
        // Collisions are ignored after release, with a dead owner or an invalid grip, and below a
        // relative speed of 3.
        if(released||!owner||!owner.Self.Alive||!grip.Valid(owner)||collision.relativeVelocity.magnitude<3f)return;
        float elapsed=Time.time-holdAt;
        var point=collision.contacts.Length>0?collision.contacts[0].point:grip.Body.position;
        var hit=World.Get(collision.collider);
        if(move==HulkMove.EnemyClub){
            // Club hits count only after the .35 s wind-up, and only on another unit of a
            // different team that the hit ledger accepts. The struck unit is knocked away and the
            // held victim also takes 55 damage.
            if(elapsed<.35f||hit==null||hit==grip.Victim||hit.Team==owner.Self.Team||!clubHits.Hit(hit.Id,Time.time,.48f,collision.relativeVelocity.magnitude))return;
            HulkCombat.Knock(hit,owner.Self,hit.Position-owner.Self.Position,17,520,.9f);
            grip.Victim.Damage(55,-owner.Facing,owner.Self);
            HulkEffects.Impact(point,1f,new Color(.48f,.43f,.34f),false);return;
        }
        if(move!=HulkMove.LokiSlam&&move!=HulkMove.GrabGroundSmash)return;
        // Slam impacts count only after .5 s, against scenery that is neither a unit nor a shield,
        // and only when some contact normal points upward (y > .3).
        if(elapsed<.5f||hit!=null||collision.collider.GetComponent<CaptainShieldContact>())return;
        bool down=false;foreach(var c in collision.contacts) if(c.normal.y>.3f)down=true;
        if(!down)return;
        int cycle=Mathf.FloorToInt(Mathf.Max(0,elapsed-.38f)/.61f);
        if(Mathf.Repeat(elapsed-.38f,.61f)<.2f||slamHit==cycle)return;slamHit=cycle; // raised, not a floor smash
        // slamHit allows one hit per cycle. The held victim takes 390 for LokiSlam or 920 for
        // GrabGroundSmash, and the surrounding burst excludes every held unit.
        grip.Victim.Damage(move==HulkMove.LokiSlam?390:920,Vector3.down,owner.Self);
        var hit3=new HashSet<int>(grips.Select(g=>g.Victim.Id));
        HulkCombat.Burst(owner.Self,point,2.2f,110,6,hit3);
        HulkEffects.Impact(point,1.7f,new Color(.48f,.43f,.34f),true);
    }
    private void ThrowAll(bool upward) {
        released=true;owner.Clock.State=HulkState.HulkThrow;
        // Grips are cleared before release, so Step and Contact see no held units during the
        // throw. The held ids are kept so the aim target is never one of the thrown units.
        var held=grips.ToArray();var holding=new HashSet<int>(held.Select(g=>g.Victim.Id));grips.Clear();
        UnitRef nearestEnemy=World.Enemies(owner.Self,owner.Self.Position,42f).Where(u=>!holding.Contains(u.Id)).OrderBy(u=>Vector3.Distance(u.Position,owner.Self.Position)).FirstOrDefault();
        foreach(var grip in held) {
            var victim=grip.Victim;var receipt=grip.Release(true);
            // A dead victim is not launched; its release receipt is released directly.
            if(!victim.Alive){receipt?.Release();continue;}
            // Every thrown unit aims at the same nearest free enemy's torso, or 22 units ahead
            // along the facing when no enemy is within 42.
            Vector3 to=nearestEnemy!=null?(nearestEnemy.Torso?nearestEnemy.Torso.position:nearestEnemy.Position):victim.Position+owner.Facing*22;
            if(nearestEnemy!=null){var flat=UnitRef.Flat(to-owner.Self.Position);if(flat.sqrMagnitude>.01f)owner.OverrideFacing(flat.normalized);}
            // Upward throws use a fixed 6 up plus .8 forward. Other throws get a ballistic launch
            // toward the aim point at a speed that HulkRules.ThrowSpeed gives for that distance.
            Vector3 launch=upward?Vector3.up*6+owner.Facing*.8f:HulkCombat.Ballistic(victim.Position,to,HulkRules.ThrowSpeed(Vector3.Distance(to,victim.Position)),10);
            HulkThrownUnit.Launch(victim,owner.Self,launch,receipt,upward);
        }
        HulkAudio.Play(HulkSound.Throw,owner.Self.Position,.6f);
    }
    internal void Stop() {
        // Grips are cleared before they are released, and released is set so Contact ignores any
        // collision that arrives meanwhile.
        var active=grips.ToArray();grips.Clear();
        target=uppercut=null;released=true;clubHits.Clear();
        foreach(var grip in active)grip.Release(false);
    }
}
