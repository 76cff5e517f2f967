/*
 * Drives four procedural arms attached to a unit and uses them to strike enemies and, in the final
 * phase, to act as legs. IronWaldoRig builds four IronWaldoArm instances from one armor model and
 * calls each arm's Tick with the mount position, facing and deployment fraction. Each arm picks a
 * target point (idle sway, a strike, or a planted foot), clamps it to reach and eases a goal
 * toward it. It then solves a three-segment chain, sweeps the tip for hits and poses its meshes.
 * The rig schedules strikes, and its Carry method pushes the owner's body using the feet that
 * report ground contact.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
namespace MarvelPrototype {
    sealed class IronWaldoArm:IDisposable {
        /// <summary>
        /// Segment lengths scale with the unit. At scale 1 they are 1.6, 1.7 and 1.1, so full reach
        /// along the chain is 4.4. The points array holds the chain's four joint positions from the
        /// base out to the tip.
        /// </summary>
        readonly UnitRef owner; readonly IronWaldoRig rig; readonly int index; readonly float scale; readonly GameObject root; readonly Transform[] links=new Transform[3],hinges=new Transform[4]; readonly Vector3[] points=new Vector3[4]; readonly float[] lengths; bool powered=true;
        Transform claw; Rigidbody tip; SphereCollider contact; IronClawContact relay; Collider[] ownColliders=new Collider[0]; Collider[] victimColliders=new Collider[0]; readonly HashSet<int> struck=new HashSet<int>();
        /// <summary>
        /// A strikeAt/ready pair times one strike. The hit flag ends the strike once enough
        /// contacts land, and lastTip is the previous tip position that the hit sweep starts from.
        /// </summary>
        UnitRef victim; float strikeAt, ready, stepAt=-100; bool hitting, hit; int attackStyle; Vector3 goal, lastTip; bool initialized;
        internal bool Ready=>powered&&Time.time>=ready&&victim==null;
        internal bool GroundContact{get;private set;}
        internal Vector3 Foot=>planted;
        internal bool Stepping=>stepping;
        internal Vector3 Base{get;private set;}
        /// <summary>
        /// planted is the foot position in world space. surfaceLocal stores it in the local space
        /// of whatever it stands on, so the foot rides along if that object moves.
        /// </summary>
        Vector3 planted; Transform surface; Transform landingSurface; Vector3 surfaceLocal; Vector3 stepFrom,stepTo; bool stepping;
        internal IronWaldoArm(IronWaldoRig parent,int number,IronArmor armor){rig=parent;owner=parent.Owner;index=number;scale=owner.Scale;lengths=new[]{.8f*scale*2,.85f*scale*2,.55f*scale*2};
            root=new GameObject("Marvel_IronSpider_Waldo"+index);root.transform.SetParent(owner.Unit.transform,false);
            string[] names={"Upper","Middle","Lower"};for(int i=0;i<3;i++)links[i]=Part(names[i],armor);for(int i=0;i<4;i++)hinges[i]=Part("Hinge",armor);
            GameObject tipObject=new GameObject("Waldo_PhysicalClaw"+index);tipObject.transform.SetParent(root.transform,false);tip=tipObject.AddComponent<Rigidbody>();tip.isKinematic=true;tip.useGravity=false;tip.interpolation=RigidbodyInterpolation.Interpolate;
            tip.collisionDetectionMode=CollisionDetectionMode.ContinuousSpeculative;
            contact=tipObject.AddComponent<SphereCollider>();contact.radius=.12f*scale;contact.enabled=false;relay=tipObject.AddComponent<IronClawContact>();relay.Arm=this;claw=Part("Claw",armor);
            // Colliders are gathered once here, leaving out claw tips. EnableContact later tells
            // physics to ignore collisions between the claw and these colliders.
            ownColliders=owner.Unit.GetComponentsInChildren<Collider>(true).Where(c=>c!=null&&c.GetComponent<IronClawContact>()==null).ToArray();
            // The arm starts hidden. Tick shows it only once deployment passes .01.
            root.SetActive(false);
        }
        Transform Part(string name,IronArmor armor){var g=new GameObject("Waldo_"+name);g.transform.SetParent(root.transform,false);g.AddComponent<MeshFilter>().sharedMesh=armor.Links[name];g.AddComponent<MeshRenderer>().sharedMaterials=new[]{armor.Gold,armor.Dark};return g.transform;}
        /// <summary>
        /// Refuses a new strike while one is running, while the cooldown is active, or after
        /// power-off.
        /// </summary>
        internal void Strike(UnitRef enemy,bool final,int style){
            if(!Ready||enemy==null||!enemy.Alive)return;victim=enemy;
            // Only solid, non-trigger colliders are kept. Tick aims at whichever of them has its
            // centre nearest the torso.
            victimColliders=enemy.Unit.GetComponentsInChildren<Collider>(true).Where(c=>c!=null&&!c.isTrigger&&c.GetComponent<IronClawContact>()==null).ToArray();
            // The cooldown doubles as the strike's length: .34 s in the final phase and .72 s
            // otherwise. The struck set is cleared so every enemy can be damaged once again.
            strikeAt=Time.time;ready=Time.time+(final?.34f:.72f);hit=false;struck.Clear();attackStyle=style;}
        internal void Tick(Vector3 basis,Vector3 forward,Vector3 right,float deploy,bool final,bool allowStep){
            root.SetActive(deploy>.01f);if(deploy<=.01f)return;
            // Even arms sit on one side (sign -1) and odd arms on the other. Arms 0 and 1 mount
            // high, and these two become the support legs in the final phase.
            float sign=index%2==0?-1:1;bool high=index<2;Base=basis+right*sign*.12f*scale+Vector3.up*(high?.14f:-.1f)*scale-forward*.12f*scale;
            Vector3 target=Base+(right*sign*(high?1.05f:.85f)+Vector3.up*(high?.72f:-.28f)-forward*.35f)*scale*2;hitting=false;
            // An unpowered arm hangs limp below its base with the contact off.
            if(!powered){victim=null;target=Base+Vector3.down*.7f*scale+right*sign*.2f*scale;EnableContact(false);}
            else if(final&&index<2){victim=null;target=Support(forward,right,sign,allowStep);EnableContact(true);}
            else{GroundContact=false;
                if(victim!=null){
                    // The strike is dropped if the victim dies, the window runs out, or the path
                    // from the base is blocked.
                    if(!victim.Alive||Time.time>=ready||!World.ClearPath(owner,Base,victim.Torso!=null?victim.Torso.position:victim.Position,victim,true)){victim=null;contact.enabled=false;}
                    else{float phase=Time.time-strikeAt;Vector3 aim=victim.Torso!=null?victim.Torso.position:victim.Position;var pointTarget=victimColliders.Where(c=>c!=null&&c.enabled&&c.gameObject.activeInHierarchy).OrderBy(c=>(c.bounds.center-aim).sqrMagnitude).FirstOrDefault();if(pointTarget!=null)aim=pointTarget.ClosestPoint(Base);Vector3 to=aim-Base;Vector3 dir=to.normalized;
                        // Each strike has three stages: wind-up, lunge and recovery. When not in
                        // the final phase these last 0–.13 s, .13–.39 s and .39–.72 s.
                        if(phase<(final?.04f:.13f)){
                            // The wind-up pulls back and out to the side, and style 1 lifts the
                            // claw higher.
                            target=Base-dir*.2f*scale+Vector3.up*(attackStyle==1?1.05f:.45f)*scale+right*sign*.7f*scale;
                        }else if(phase<(final?.24f:.39f)){
                            hitting=true;
                            // The claw aims .18 × scale past the contact point so that it drives
                            // through the target instead of stopping at the surface.
                            target=aim+dir*.18f*scale;
                            if(attackStyle==2)target+=Vector3.down*.08f*scale;
                        }else{
                            // The recovery eases back toward the rest pose. For example, at phase
                            // .555 when not in the final phase, (.555 − .39) / .33 = .5, so the
                            // claw is halfway back.
                            target=Vector3.Lerp(aim,target,Mathf.Clamp01((phase-(final?.24f:.39f))/(final?.1f:.33f)));
                        }
                        // The contact collider is live only during the lunge and only until the
                        // strike has landed.
                        EnableContact(hitting&&!hit);
                    }
                }else{
                    contact.enabled=false;
                    UnitRef nearby=World.Enemies(owner,Base,IronCombatRules.Reach(scale)+1*scale).OrderBy(u=>(u.Position-Base).sqrMagnitude).FirstOrDefault();
                    // When idle, the arm leans 35% of the way toward the nearest enemy within
                    // reach plus 1 × scale.
                    if(nearby!=null)target=Vector3.Lerp(target,Base+(nearby.Position-Base).normalized*2.6f*scale,.35f);
                    target+=Vector3.up*Mathf.Sin(Time.time*1.8f+index)*.08f*scale;
                }
            }
            // The offset from the base is capped at reach and then scaled by deployment, so a
            // half-deployed arm stays close to the body.
            target=Base+Vector3.ClampMagnitude(target-Base,IronCombatRules.Reach(scale))*deploy;
            if(!initialized){goal=lastTip=target;initialized=true;}
            // The goal moves at a capped speed per fixed timestep. For example, at scale 1 and .02
            // s a normal lunge moves .64 per call.
            goal=Vector3.MoveTowards(goal,target,(hitting?(final?56:32):(final&&index<2?18:14))*scale*Time.fixedDeltaTime);
            Solve(Base,goal,right*sign+Vector3.up*(high?.6f:.1f),deploy);
            Vector3 newTip=points[3];Vector3 delta=newTip-lastTip;
            // A foot counts as planted only when the arm is almost fully deployed and the solved
            // tip ends up within .14 × scale of the foot.
            if(final&&index<2)GroundContact=GroundContact&&deploy>=.98f&&Vector3.Distance(newTip,planted)<.14f*scale;
            // A sphere swept from the old tip to the new one catches hits that a fast claw would
            // tunnel through. A collider that belongs to no unit stops the claw at that surface
            // and abandons the strike.
            if(hitting&&!hit&&delta.sqrMagnitude>1e-6f){
                foreach(RaycastHit cast in Physics.SphereCastAll(lastTip,contact.radius,delta.normalized,delta.magnitude,~0,QueryTriggerInteraction.Ignore).OrderBy(h=>h.distance)){
                    if(cast.collider==contact||rig.IsClaw(cast.collider))continue;
                    UnitRef other=World.Get(cast.collider);if(ReferenceEquals(other,owner))continue;
                    if(other==null){hitting=false;victim=null;contact.enabled=false;newTip=cast.point+cast.normal*contact.radius;goal=newTip;Solve(Base,newTip,right*sign+Vector3.up*(high?.6f:.1f),deploy);break;}
                    if(other.Team!=owner.Team){Contact(cast.collider,delta/Mathf.Max(.001f,Time.fixedDeltaTime));if(hit)break;}
                }
            }
            // This overlap test catches colliders the tip already sits inside, which the sweep
            // cannot report.
            if(hitting&&!hit){
                foreach(Collider overlap in Physics.OverlapSphere(newTip,contact.radius,~0,QueryTriggerInteraction.Ignore)){
                    if(rig.IsClaw(overlap))continue;
                    Contact(overlap,delta/Mathf.Max(.001f,Time.fixedDeltaTime));if(hit)break;
                }
            }
            // The tip body is kinematic, so MovePosition carries it to the new point through
            // interpolation.
            if(tip!=null)tip.MovePosition(newTip);lastTip=newTip;
            // Each link's local up axis is turned along its segment.
            for(int i=0;i<3;i++){Vector3 axis=points[i+1]-points[i];links[i].position=points[i];links[i].rotation=Quaternion.FromToRotation(Vector3.up,axis);links[i].localScale=Vector3.one*(scale*2*deploy);}
            for(int i=0;i<4;i++){hinges[i].position=points[i];hinges[i].rotation=Quaternion.LookRotation(forward,right);hinges[i].localScale=Vector3.one*scale*2*deploy;}
            // The claw mesh is set back .27 × 2 × scale along the last segment so that it ends at
            // the tip.
            Vector3 lastSegment=points[3]-points[2];Vector3 clawDir=lastSegment.normalized;claw.position=newTip-clawDir*.27f*scale*2*deploy;claw.rotation=Quaternion.FromToRotation(Vector3.up,clawDir);claw.localScale=Vector3.one*scale*2*deploy;
        }
        Vector3 Support(Vector3 forward,Vector3 right,float sign,bool allowStep){
            GroundContact=false;
            // A step takes .18 s and follows an arc that peaks at .24 × scale above the straight
            // line when p = .5.
            if(stepping){float p=Mathf.Clamp01((Time.time-stepAt)/.18f);
                planted=Vector3.Lerp(stepFrom,stepTo,p)+Vector3.up*Mathf.Sin(p*Mathf.PI)*.24f*scale;if(p<1)return planted;
                // On landing, the foot attaches to the surface found for the step.
                stepping=false;surface=landingSurface;landingSurface=null;if(surface)surfaceLocal=surface.InverseTransformPoint(planted);}
            if(surface)planted=surface.TransformPoint(surfaceLocal);
            Vector3 searchTop=owner.Position+right*sign*.85f*scale+forward*.45f*scale;RaycastHit hit;
            // If no ground lies below, the leg reaches down and out, and the surface link is
            // cleared.
            if(!World.GroundBelow(searchTop+Vector3.up*.5f*scale,4.5f*scale,out hit)){surface=null;return Base+Vector3.down*2.8f*scale+right*sign*.8f*scale;}
            Vector3 currentGround=hit.point+hit.normal*.06f*scale;
            if(surface==null){planted=currentGround;surface=hit.collider.transform;surfaceLocal=surface.InverseTransformPoint(planted);}
            if(allowStep){
                // A step is only tried once the foot has drifted more than .4 × scale from the
                // ground point under the search spot (.16 × scale² squared).
                if((planted-currentGround).sqrMagnitude>.16f*scale*scale){
                    float speed=owner.Main ? UnitRef.Flat(owner.Main.velocity).magnitude : 0;
                    float ahead=IronCombatRules.Lead(speed,IronCombatRules.Reach(scale),scale);
                    RaycastHit nextHit;Vector3 searchBottom=searchTop+forward*ahead+Vector3.up*.5f*scale;
                    // The landing spot is searched further ahead as the owner moves faster. A spot
                    // is rejected if its height differs by .9 × scale or more.
                    if(World.GroundBelow(searchBottom,4.5f*scale,out nextHit)&&
                       Mathf.Abs(nextHit.point.y-hit.point.y)<.9f*scale){
                        currentGround=nextHit.point+nextHit.normal*.06f*scale;
                        if(Vector3.Distance(Base,currentGround)<IronCombatRules.Reach(scale)-.1f*scale){
                            stepping=true;stepAt=Time.time;stepFrom=planted;stepTo=currentGround;
                            // The surface is cleared so the foot is not pinned while in flight.
                            // landingSurface replaces it when the step ends.
                            landingSurface=nextHit.collider.transform;surface=null;
                            return planted;
                        }
                    }
                }
            }
            // Ground contact needs the foot within reach of the base and ground within .16 × scale
            // of the foot.
            GroundContact=Vector3.Distance(Base,planted)<IronCombatRules.Reach(scale)&&World.GroundBelow(planted,.45f*scale,out hit)&&Vector3.Distance(hit.point,planted)<.16f*scale;
            return planted;
        }
        /// <summary>
        /// Solves a three-segment chain. If the target is out of range the chain is laid out
        /// straight toward it. Otherwise it runs 10 passes that alternate tip-to-base and
        /// base-to-tip.
        /// </summary>
        void Solve(Vector3 basis,Vector3 end,Vector3 pole,float deploy){
            // Normalising a zero vector gives zero, so a target that sits on the base falls back
            // to pointing down.
            float max=lengths.Sum()*deploy;Vector3 dir=(end-basis).normalized;if(dir.sqrMagnitude<.1f)dir=Vector3.down;
            if((end-basis).magnitude>=max){points[0]=basis;for(int i=0;i<3;i++)points[i+1]=points[i]+dir*lengths[i]*deploy;return;}
            // The first guess bends toward the pole vector, which decides which way the elbows
            // fold during the passes.
            points[0]=basis;points[1]=basis+dir*lengths[0]*deploy+pole.normalized*.35f*scale*deploy;points[2]=Vector3.Lerp(basis,end,.7f)+pole.normalized*.3f*scale*deploy;points[3]=end;
            for(int iteration=0;iteration<10;iteration++){points[3]=end;for(int i=2;i>=0;i--)points[i]=points[i+1]+(points[i]-points[i+1]).normalized*lengths[i]*deploy;points[0]=basis;for(int i=0;i<3;i++)points[i+1]=points[i]+(points[i+1]-points[i]).normalized*lengths[i]*deploy;}
        }
        /// <summary>
        /// Damage is a fixed 85 outside the final phase and depends on impact speed inside it. The
        /// struck set stops one strike from damaging the same unit twice.
        /// </summary>
        internal void Contact(Collider collider,Vector3 velocity){if(!powered||!hitting||hit||!rig.CanAttack||!World.InBattle||collider==null)return;UnitRef u=World.Get(collider);if(u==null||!u.Alive||u==owner||u.Team==owner.Team)return;float damage=rig.Final?LethalImpactRules.Damage(velocity.magnitude):85;if(damage<=0)return;if(!struck.Add(u.Id))return;
            float leverage=rig.Final?LethalImpactRules.Push(owner.Bodies.Where(b=>b!=null).Sum(b=>b.mass),u.Bodies.Where(b=>b!=null).Sum(b=>b.mass)):1;
            // Outside the final phase the first contact ends the strike. In the final phase a
            // strike keeps going until three distinct units are struck.
            hit=!rig.Final||struck.Count>=3;if(hit)contact.enabled=false;Vector3 direction=UnitRef.Flat(u.Position-owner.Position).normalized;if(direction.sqrMagnitude<.1f)direction=owner.Forward;
            // In the final phase the push direction is blended with the claw's horizontal motion.
            if(rig.Final&&velocity.sqrMagnitude>.1f){Vector3 moving=UnitRef.Flat(velocity).normalized;if(moving.sqrMagnitude>.1f)direction=(direction+moving).normalized;}
            // The push is 3.2 sideways normally, plus −1.8 upward for style 1 and +1 for other
            // styles. In the final phase it is 9 sideways and 2.5 up, both multiplied by leverage.
            u.AddVelocity((direction*(rig.Final?9:3.2f)+Vector3.up*(rig.Final?2.5f:attackStyle==1?-1.8f:1))*leverage,rig.Final?10*leverage:4);u.Damage(damage,direction,owner);if(u.Alive){WebStatus nervous=WebStatus.For(u);nervous.SuspendBalance(rig.Final?LethalImpactRules.Stagger(leverage):.6f);}rig.Impact(tip.position);
        }
        void EnableContact(bool value){if(contact==null)return;bool was=contact.enabled;contact.enabled=value;
            // Collisions with the owner are ignored only when contact turns on, so the call is not
            // repeated every tick.
            if(value&&!was)foreach(Collider own in ownColliders)if(own!=null&&own.enabled&&own.gameObject.activeInHierarchy)Physics.IgnoreCollision(contact,own,true);}
        internal bool Owns(Collider collider){return collider==contact;}
        /// <summary>
        /// After the first call, further calls return at once. The physics parts are destroyed, and
        /// the mesh root is moved under the mount while keeping its world pose.
        /// </summary>
        internal void PowerOff(){
            if(!powered)return;powered=false;victim=null;victimColliders=new Collider[0];struck.Clear();surface=null;landingSurface=null;stepping=false;hitting=false;GroundContact=false;
            if(contact!=null){contact.enabled=false;UnityEngine.Object.Destroy(contact);}if(relay!=null){relay.Arm=null;UnityEngine.Object.Destroy(relay);}
            if(tip!=null){tip.detectCollisions=false;UnityEngine.Object.Destroy(tip);}if(root!=null&&rig.Mount!=null)root.transform.SetParent(rig.Mount,true);
        }
        public void Dispose(){PowerOff();if(root!=null)UnityEngine.Object.Destroy(root);}
    }

    sealed class IronWaldoRig:IDisposable {
        internal readonly UnitRef Owner;readonly IronArmor armor;readonly IronSpiderController director;readonly System.Random random;readonly IronWaldoArm[] arms=new IronWaldoArm[4];
        bool powered=true;int nextAttack=2;float nextStrike;
        internal Transform Mount=>armor.Mount;
        internal bool Final=>director.Phase==IronPhase.FinalRampage;
        internal bool CanAttack=>powered&&Owner.Alive&&(director.Phase==IronPhase.IronSpiderCombat||Final);
        /// <summary>
        /// The random generator is seeded from the owner's Id, so each owner gets the same strike
        /// sequence every time.
        /// </summary>
        internal IronWaldoRig(UnitRef owner,IronArmor model,IronSpiderController phase){Owner=owner;armor=model;director=phase;random=new System.Random(owner.Id^90101);
            // If one arm fails to build, the arms already created are disposed before the
            // exception is rethrown.
            try{for(int i=0;i<4;i++)arms[i]=new IronWaldoArm(this,i,model);}catch{foreach(IronWaldoArm arm in arms)arm?.Dispose();throw;}
            nextStrike=Time.time+1.5f;}
        internal bool IsClaw(Collider c){return arms.Any(a=>a.Owns(c));}
        /// <summary>
        /// Entering the final phase brings the first attack in about .06 s, starting with arm 2.
        /// </summary>
        internal void EnterFinal(){nextStrike=Time.time+.06f;nextSupport=0;nextAttack=2;}
        internal void Tick(float deployment){
            Vector3 forward=director.Facing;if(forward.sqrMagnitude<.1f)forward=Vector3.forward;Vector3 right=Vector3.Cross(Vector3.up,forward).normalized;
            bool anotherStepping=arms[0].Stepping||arms[1].Stepping;
            for(int i=0;i<4;i++){
                // Only one of the two support legs may step at a time. Once one starts a step, the
                // other is next in turn.
                bool step=Final&&i==nextSupport&&!anotherStepping;arms[i].Tick(armor.Mount.position,forward,right,deployment,Final,step);if(step&&arms[i].Stepping){anotherStepping=true;nextSupport=1-i;}
            }
            if(!CanAttack||Time.time<nextStrike)return;
            // The final phase attacks only with arms 2 and 3, while normal combat uses all four.
            // If no arm is free, the rig tries again in .05 s.
            int[] available=Enumerable.Range(Final?2:0,Final?2:4).Where(i=>arms[i].Ready).ToArray();if(available.Length==0){nextStrike=Time.time+.05f;return;}
            // The final phase alternates between arms 2 and 3 when possible. Otherwise a random
            // free arm is used.
            int arm=Final&&available.Contains(nextAttack)?nextAttack:available[random.Next(available.Length)];
            // The target is the enemy nearest the owner among those within reach of the chosen
            // arm's base that have a clear path.
            UnitRef target=World.Enemies(Owner,arms[arm].Base,IronCombatRules.Reach(Owner.Scale)).Where(u=>World.ClearPath(Owner,arms[arm].Base,u.Torso!=null?u.Torso.position:u.Position,u,true)).OrderBy(u=>(u.Position-Owner.Position).sqrMagnitude).FirstOrDefault();
            if(target==null){nextStrike=Time.time+.08f;return;}arms[arm].Strike(target,Final,random.Next(3));
            if(Final)nextAttack=arm==2?3:2;
            // The next attack comes .11–.14 s later in the final phase and 1.5–4.0 s later
            // otherwise.
            nextStrike=Time.time+(Final?.11f+(float)random.NextDouble()*.03f:1.5f+(float)random.NextDouble()*2.5f);
        }
        int nextSupport;
        internal int Supports=>(arms[0].GroundContact?1:0)+(arms[1].GroundContact?1:0);
        /// <summary>
        /// With two planted feet the average height is used. Carry returns early when there are no
        /// supports, so the arms[1] fallback is not used in that case.
        /// </summary>
        internal float GroundHeight=>Supports==2?(arms[0].Foot.y+arms[1].Foot.y)*.5f:(arms[0].GroundContact?arms[0].Foot.y:arms[1].Foot.y);
        internal void Carry(Vector3 velocity,float targetHipHeight){
            // The rig pushes the rigidbody above the torso, falling back to Main if that body is
            // missing or kinematic.
            if(!Final||!powered||Supports==0||Owner.Main==null)return;Rigidbody actuator=Owner.Torso!=null?Owner.Torso.GetComponentInParent<Rigidbody>():Owner.Main;
            if(actuator==null||actuator.isKinematic)actuator=Owner.Main;if(actuator.isKinematic)return;
            float mass=Owner.Bodies.Where(b=>b!=null&&!b.isKinematic).Sum(b=>b.mass);
            // This is a spring-damper on hip height. For example, standing .1 below the target
            // height with no vertical speed gives 9.81 + 3.2 = 13.01, and the result is clamped to
            // 0–40.
            float height=GroundHeight+targetHipHeight-actuator.position.y;float support=Mathf.Clamp(9.81f+height*32-actuator.velocity.y*9,0,40);
            // The horizontal correction steers the body toward the requested velocity, capped at
            // 32 before it is scaled by mass.
            Vector3 centered=Vector3.ClampMagnitude(UnitRef.Flat(velocity-actuator.velocity)*10,32);
            for(int i=0;i<2;i++)if(arms[i].GroundContact){
                // Each grounded foot carries its share of the mass. The force is applied at that
                // arm's base, so a single support can also tip the body.
                Vector3 carried=centered*(mass/Supports)+Vector3.up*IronCombatRules.ContactForce(mass,support,Supports);
                actuator.AddForceAtPosition(carried,arms[i].Base,ForceMode.Force);
            }
        }
        internal void Impact(Vector3 point){director.PlayImpact(point);}
        internal void PowerOff(){powered=false;foreach(IronWaldoArm arm in arms)arm.PowerOff();}
        /// <summary>
        /// PowerOff runs before each arm's Dispose, which then destroys that arm's mesh root.
        /// </summary>
        public void Dispose(){PowerOff();foreach(IronWaldoArm arm in arms)arm.Dispose();}
    }
}
