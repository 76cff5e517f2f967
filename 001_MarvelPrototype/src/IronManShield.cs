/*
 * Runs a short-lived frontal shield for an Iron Man unit that blocks enemy projectiles and cuts
 * enemy damage until its time or absorption budget runs out. Begin adds a kinematic box collider,
 * rigidbody and contact relay to the visual's shield object. Collisions reach Contact through
 * IronManShieldContact: enemy unit bodies are flagged for a brief window that BlockDamage checks,
 * and anything else goes to Intercept, which destroys recognised incoming projectiles. Step must
 * be called each frame to keep the visual aligned and to tear down once the shield expires. Stop
 * is idempotent and undoes everything Begin added.
 */
using System.Linq;using UnityEngine;
namespace MarvelPrototype{
internal sealed class IronManShield{
 readonly IronManController owner;Rigidbody body;BoxCollider collider;GameObject shield;float until,budget,blockedUntil;int blockedSource;bool stopped;
 internal bool Active=>!stopped&&shield&&owner&&owner.Self.Alive&&Time.time<until&&budget>0;
 internal IronManShield(IronManController controller){owner=controller;}
 /// <summary>
 /// Stop runs first so a re-cast never stacks components. The shield lasts 1.15 seconds and absorbs
 /// 1800 with Buster, otherwise 800. If there is no shield object, Active stays false.
 /// </summary>
 internal void Begin(){Stop();stopped=false;until=Time.time+1.15f;budget=owner.Clock.Buster?1800:800;shield=owner.Visual.ShieldObject;if(!shield)return;
  collider=shield.AddComponent<BoxCollider>();collider.size=new Vector3(.96f,1.08f,.10f);collider.center=new Vector3(0,-.04f,0);
  body=shield.AddComponent<Rigidbody>();body.isKinematic=true;body.useGravity=false;body.collisionDetectionMode=CollisionDetectionMode.ContinuousDynamic;shield.AddComponent<IronManShieldContact>().Shield=this;
  // The owner's own colliders are ignored so the shield cannot hit its wielder. They are recorded
  // so Stop can restore collisions.
  foreach(Collider c in owner.Self.Unit.GetComponentsInChildren<Collider>(true))if(c&&c!=collider){Physics.IgnoreCollision(collider,c);ignored.Add(c);}
 }
 internal void Step(){if(!Active){Stop();return;}owner.Visual.Align();}
 readonly System.Collections.Generic.List<Collider>ignored=new System.Collections.Generic.List<Collider>();
 /// <summary>
 /// Roots that resolve to a unit are refused here; Contact handles those bodies.
 /// </summary>
 internal bool Intercept(Rigidbody projectile,Transform root){if(!Active||!root||World.Get(root)!=null)return false;
  // Matches a tracked flight when either transform is the other's ancestor, so hitting a child
  // collider still finds its flight.
  ProjectileTracker.Refresh();FlightRef flight=ProjectileTracker.Flights.FirstOrDefault(p=>p.Transform&&(p.Transform==root||root.IsChildOf(p.Transform)||p.Transform.IsChildOf(root)));
  // Marker lookup order is the flight's marker, then IronManProjectile, HawkeyeArrow,
  // CaptainBullet and HulkGroundChunkProjectile.
  Component marker=flight!=null?flight.Marker:root.GetComponent<IronManProjectile>();if(!marker&&root.GetComponent<HawkeyeArrow>())marker=root.GetComponent<HawkeyeArrow>();if(!marker&&root.GetComponent<CaptainBullet>())marker=root.GetComponent<CaptainBullet>();if(!marker&&root.GetComponent<HulkGroundChunkProjectile>())marker=root.GetComponent<HulkGroundChunkProjectile>();UnitRef source=World.Get(R.Get(marker,"ownUnit") as Component);
  if(!marker&&!root.GetComponent<CaptainReflectedProjectile>())return false;
  if(source!=null&&source.Team==owner.Self.Team||flight!=null&&flight.Owner!=null&&flight.Owner.Team==owner.Self.Team)return false;
  // The projectile must move at least 1 unit/s against the facing. Example: velocity equal to
  // Facing gives dot 1 > -0.05, so it is rejected as outgoing.
  Vector3 velocity=projectile?projectile.velocity:flight!=null?flight.Velocity:Vector3.zero;if(velocity.sqrMagnitude<1f&&flight!=null)velocity=flight.Velocity;if(velocity.sqrMagnitude<1f||Vector3.Dot(velocity,owner.Facing)>-.05f)return false;
  Vector3 at=shield.transform.position;float impact=R.Get(marker,"damage",90f);
  if(marker is HawkeyeArrow){R.Set(marker,"hit",true);((HawkeyeArrow)marker).Cancel();}
  else if(marker is CaptainBullet)R.Set(marker,"done",true);
  else if(marker is HulkGroundChunkProjectile)R.Set(marker,"hit",true);
  // Each intercept costs 20 to 600 of budget, so damage 1000 spends 600.
  Spend(Mathf.Clamp(impact,20,600));StarkEffects.Impact(at,.55f,false);
  if(projectile){projectile.velocity=Vector3.zero;projectile.isKinematic=true;}
  // Behaviours named Projectile* are disabled before the destroy so they do nothing more in the
  // remaining frame.
  Transform visual=flight!=null&&flight.Transform?flight.Transform:root;foreach(MonoBehaviour d in visual.GetComponentsInChildren<MonoBehaviour>())if(d&&d.GetType().Name.StartsWith("Projectile"))d.enabled=false;Object.Destroy(visual.gameObject);
  return true;
 }
 internal float BlockDamage(float damage,UnitRef source){
  if(!Active||source==null||source.Team==owner.Self.Team)return damage;
  // A source counts only within the front cone (flat dot above 0.55). It must also have touched
  // the shield in the last 0.16 s or be closer than 4.5 × Motor.Size.
  Vector3 toSource=source.Position-owner.Self.Position;bool front=Vector3.Dot(UnitRef.Flat(toSource).normalized,owner.Facing)>.55f;bool recentHit=blockedSource==source.Id&&Time.time<blockedUntil;if(!front||!recentHit&&!(toSource.magnitude<4.5f*owner.Motor.Size))return damage;
  // At least 22% always passes. Example: damage 100 with budget 1000 absorbs 78 and returns 22;
  // with budget 50 it absorbs 50 and returns 50.
  float absorbed=Mathf.Min(budget,damage*.78f);Spend(absorbed);return Mathf.Max(damage*.22f,damage-absorbed);
 }
 /// <summary>
 /// Negative amounts spend nothing. An empty budget stops the shield at once.
 /// </summary>
 internal void Spend(float amount){budget-=Mathf.Max(0,amount);if(budget<=0)Stop();}
 internal void Contact(Collision c){if(!Active)return;UnitRef ally=World.Get(c.collider);if(ally!=null&&ally.Team!=owner.Self.Team){blockedSource=ally.Id;blockedUntil=Time.time+.16f;StarkEffects.Impact(c.contacts.Length>0?c.contacts[0].point:shield.transform.position,.4f,false);return;}Intercept(c.rigidbody,c.collider.transform);}
 /// <summary>
 /// Collisions are restored before the collider is destroyed, while both colliders still exist.
 /// </summary>
 internal void Stop(){if(stopped)return;stopped=true;foreach(Collider c in ignored)if(c&&collider)Physics.IgnoreCollision(collider,c,false);ignored.Clear();if(collider){collider.enabled=false;Object.Destroy(collider);}if(body){body.detectCollisions=false;Object.Destroy(body);}if(shield){IronManShieldContact contact=shield.GetComponent<IronManShieldContact>();if(contact){contact.Shield=null;Object.Destroy(contact);}}body=null;collider=null;shield=null;budget=0;}
}
public sealed class IronManShieldContact:MonoBehaviour{
 /// <summary>
 /// Forwards both enter and stay events. Stop clears Shield, so callbacks that arrive later do
 /// nothing.
 /// </summary>
 internal IronManShield Shield;void OnCollisionEnter(Collision c){if(Shield!=null)Shield.Contact(c);}void OnCollisionStay(Collision c){if(Shield!=null)Shield.Contact(c);}
}
}
