/*
 * Turns a unit into a flying Chitauri craft, either a light chariot with a rider and an alien gun
 * or a heavy leviathan, steered each physics step through an IronManMotor. Build hides the unit's
 * renderers and disables its colliders while saving their states. It also attaches hull and gun
 * parts plus a box collider, and clips the unit to the entry portal's space. FixedUpdate first
 * pushes the craft straight through the portal, then releases the clipping and chases or strafes,
 * while Update targets and fires. Cleanup reverses the setup once.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MarvelPrototype
{
    public sealed class ChitauriVehicle : MonoBehaviour
    {
        private UnitRef self, target;
        private LokiController owner;
        private IronManMotor motor;
        private LokiEnergySystem energy;
        private GameObject hull, gun, shapeObject;
        private LokiVisual rider;
        private ChitauriPortal portal;
        private readonly Dictionary<int, float> impactReady =
            new Dictionary<int, float>();
        /// <summary>
        /// Parallel lists: states[i] is the enabled flag that collider disabled[i] had before Build
        /// switched it off.
        /// </summary>
        private readonly List<Collider> disabled = new List<Collider>();
        private readonly List<bool> states = new List<bool>();
        private bool leviathan, cleaned, entering;
        private Vector3 facing, previous;
        private Vector3 entryDirection;
        /// <summary>
        /// Entry must finish by this time, eight seconds after Build, or the summon is cancelled.
        /// </summary>
        private float entryDeadline;
        private float shot, scan, start;

        internal void Build(UnitRef unit, LokiController hero, bool heavy,
            ChitauriPortal entrance = null)
        {
            self = unit; owner = hero; leviathan = heavy;
            // entering is true only when a live portal is passed in; without one the craft skips
            // the entry phase and starts facing the unit's forward.
            portal = entrance; entering = entrance; entryDirection =
                entrance ? entrance.Facing : self.Forward;
            entryDeadline = Time.time + 8f; facing = entryDirection; start = Time.time; previous = self.Position;
            motor = new IronManMotor(unit, true); motor.Begin();
            energy = gameObject.AddComponent<LokiEnergySystem>(); energy.Self = self;
            foreach (Renderer r in self.Unit.GetComponentsInChildren<Renderer>()) r.enabled = false;
            foreach (Collider c in self.Unit.GetComponentsInChildren<Collider>())
            { disabled.Add(c); states.Add(c.enabled); c.enabled = false; }
            if (!heavy)
            {
                rider = gameObject.AddComponent<LokiVisual>(); rider.Build(unit, motor, true);
                gun = LokiAssets.Part("AlienGun", self.Unit.transform);
            }
            hull = LokiAssets.Part(heavy ? "Leviathan" : "Chariot", self.Unit.transform);
            shapeObject = new GameObject("Marvel_Chitauri_PhysicalHull");
            shapeObject.transform.SetParent(self.Main.transform,false);
            // Cancels the parent's rotation so the collider's world rotation equals
            // LookRotation(facing): parent × inverse(parent) × look = look.
            shapeObject.transform.localRotation=Quaternion.Inverse(self.Main.rotation)*
                Quaternion.LookRotation(facing);
            BoxCollider box=shapeObject.AddComponent<BoxCollider>();
            // The leviathan box is long and near centred; the chariot box is flat and set 0.93
            // below the unit's centre.
            box.size=heavy?new Vector3(2.2f,1.35f,8.8f):new Vector3(2.5f,.65f,2.5f);
            box.center=heavy?new Vector3(0,0,-.2f):new Vector3(0,-.93f,0);
            HawkeyeAssets.WorldScale(shapeObject.transform,1f);self.Main.mass=heavy?170:35;
            shapeObject.layer=self.Main.gameObject.layer;
            shot = Time.time + .7f;
            if (portal && portal.Space != null) portal.Space.Clip(self.Unit.gameObject);
        }

        void Update()
        {
            if (cleaned || self == null || !self.Alive || !World.InBattle
                || entering) return;
            if (Time.time >= scan)
            {
                // Retargets every 0.14 s to the nearest enemy within 100 units, compared by
                // squared distance, or to null when there is none.
                scan = Time.time + .14f;
                target = World.Enemies(self, self.Position, 100f)
                    .OrderBy(u => (u.Position - self.Position).sqrMagnitude)
                    .FirstOrDefault();
            }
            if (target != null && target.Alive && Time.time >= shot)
            {
                // Leviathans fire every 1.3 s from 4.2 units ahead; chariots fire every 1 s from
                // 1.25 units ahead.
                shot = Time.time + (leviathan ? 1.3f : 1f);
                Vector3 from = self.Position + facing * (leviathan ? 4.2f : 1.25f);
                energy.Fire(from, target, leviathan, leviathan ? 1.2f : .55f);
            }
        }

        void FixedUpdate()
        {
            if (cleaned || self == null || !self.Alive || !World.InBattle) return;
            motor.EnsureAuthority();
            if (entering)
            {
                // A vanished or inactive portal, or a passed deadline, cancels the summoned unit
                // if it has a LokiSummonedUnit.
                if (!portal || !portal.Active || Time.time >= entryDeadline)
                {
                    LokiSummonedUnit completed =
                        self.Unit.GetComponent<LokiSummonedUnit>();
                    if (completed) completed.Cancel();
                    return;
                }
                // The craft counts as clear once it is more than 2 units past the plane along the
                // entry direction; start then restarts the launch window.
                if (Vector3.Dot(self.Position - portal.Plane, entryDirection) > 2f)
                {
                    entering = false;
                    ReleasePortal(portal);
                    start = Time.time; shot = Time.time + .3f;
                }
                else
                {
                    // Until it is clear, the craft is driven 3 units ahead at 11 units/s, with
                    // body speeds capped at 14.
                    Vector3 goal = self.Position + entryDirection * 3f;
                    motor.Hover(goal, entryDirection * 11f);
                    motor.Stabilize(entryDirection, 1, 0, false, 1);
                    motor.HandsDown(entryDirection); motor.Limit();
                    foreach (Rigidbody r in self.Bodies)
                        if (r && !r.isKinematic) r.velocity = Vector3.ClampMagnitude(
                            r.velocity, 14f);
                    hull.transform.position = self.Position +
                        (leviathan ? Vector3.zero : Vector3.down * .95f);
                    hull.transform.rotation=Quaternion.LookRotation(entryDirection);
                    shapeObject.transform.rotation=hull.transform.rotation;
                    // Keeps previous current, so the first ram sweep after entry starts from here.
                    previous = self.Position;
                    return;
                }
            }
            WebStatus status=self.Unit.GetComponent<WebStatus>();
            if (status && (status.Held || status.Shock)) { motor.Limit(); return; }
            Vector3 goal2 = owner && owner.Self.Alive ?
                owner.Self.Position + Vector3.up * 4f : self.Position;
            float distance = target != null && target.Alive ?
                UnitRef.Flat(target.Position - self.Position).magnitude : 0f;
            if (target != null && target.Alive)
            {
                Vector3 desired = UnitRef.Flat(target.Position - self.Position).normalized;
                // Facing turns toward the target's flat direction at no more than 1.6 rad/s.
                facing = Vector3.RotateTowards(facing, desired,
                    1.6f * Time.fixedDeltaTime, 1f).normalized;
                goal2 = target.Position;
            }
            float height = leviathan ? 3.7f : 4.8f;
            RaycastHit ground;
            // The goal sits 3.7 (leviathan) or 4.8 above ground found within 40 units below; with
            // no ground the craft backs off 3 units and sinks 2.
            if (World.GroundBelow(self.Position + Vector3.up * 5f, 40f, out ground))
                goal2.y = ground.point.y + height;
            else { goal2 = self.Position - facing * 3f; goal2.y = self.Position.y - 2f; }
            // With a target beyond 1 (leviathan) or 10 (chariot) flat units, the craft charges at
            // 8 or 10; closer in, it circles using 2 forward plus 5 sideways. A chariot 15 units
            // away flies facing × 10.
            Vector3 velocity = target != null && target.Alive ?
                distance > (leviathan ? 1f : 10f) ? facing * (leviathan ? 8f : 10f) :
                facing * 2f + Vector3.Cross(Vector3.up, facing) * 5f :
                Vector3.ClampMagnitude(UnitRef.Flat(goal2 - self.Position), 6f);
            // Launch window: for 1.2 s after start the craft flies forward at 6 and sinks toward a
            // point 1 below its height.
            if (Time.time - start < 1.2f)
            {
                velocity = facing * 6f;
                goal2 = self.Position + facing * 3f; goal2.y = self.Position.y - 1f;
            }
            // If the 3 units ahead are not clear, the craft sidesteps at 5 and aims 1 unit higher.
            if (!World.ClearPath(self, self.Position, self.Position +
                velocity.normalized * 3f, target, true))
            {
                velocity = Vector3.Cross(Vector3.up, facing) * 5f; goal2.y += 1f;
            }
            motor.Hover(goal2, velocity);
            motor.Stabilize(facing, 1f, 0f, false, 1f);
            motor.Gait(facing, 0f, 1f, true); motor.HandsDown(facing); motor.Limit();
            foreach (Rigidbody r in self.Bodies)
                if (r && !r.isKinematic) r.velocity = Vector3.ClampMagnitude(r.velocity, 14f);
            hull.transform.position = self.Position +
                (leviathan ? Vector3.zero : Vector3.down * .95f);
            hull.transform.rotation=Quaternion.LookRotation(facing,Vector3.up);
            HawkeyeAssets.WorldScale(hull.transform,1f);
            shapeObject.transform.rotation=hull.transform.rotation;
            // Only the chariot has a gun; it follows the point the motor gives for Right and aims
            // at the target, or along facing when there is none.
            if (gun && motor.Right)
            {
                gun.transform.position = motor.Point(motor.Right);
                gun.transform.rotation = Quaternion.LookRotation(target != null ?
                    (target.Position - gun.transform.position).normalized : facing);
                HawkeyeAssets.WorldScale(gun.transform, self.Scale);
            }
            if (leviathan)
            {
                // Leviathan ram: a box swept from the last step's position sorts hits nearest
                // first and knocks each living enemy at most once per 2.5 s.
                Vector3 move=self.Position-previous;
                if (move.sqrMagnitude>1e-5f)foreach(RaycastHit hit in
                    Physics.BoxCastAll(previous,new Vector3(.75f,.6f,3.8f),move.normalized,
                    hull.transform.rotation,move.magnitude,-1,QueryTriggerInteraction.Ignore)
                    .OrderBy(h=>h.distance))
                {
                    UnitRef victim=World.Get(hit.collider);
                    if(victim==null||victim.Team==self.Team||!victim.Alive)continue;
                    float allowed;if(impactReady.TryGetValue(victim.Id,out allowed)
                        &&Time.time<allowed)continue;
                    impactReady[victim.Id]=Time.time+2.5f;
                    HulkCombat.Knock(victim,self,facing,11f,125f,1f);
                    LokiEffects.Burst(hit.point,.8f,LokiEffects.Blue,.28f);
                }
            }
            previous=self.Position;
        }

        void OnDisable() { Cleanup(); }
        void OnDestroy() { Cleanup(); }
        internal void ReleasePortal(ChitauriPortal source)
        {
            // Ignores any portal that is not the current one; clearing portal makes repeat calls
            // do nothing.
            if (portal != source) return;
            if (source && source.Space != null)
                source.Space.Release(self.Unit.gameObject);
            portal = null;
        }
        void Cleanup()
        {
            ReleasePortal(portal);
            // OnDisable and OnDestroy both call Cleanup; this flag makes the rest run only once.
            if (cleaned) return;
            cleaned = true;
            if (energy) energy.Clear(); if (motor != null)
                motor.Dispose(self != null && self.Alive, false);
            for (int i = 0; i < disabled.Count; i++)
                if (disabled[i]) disabled[i].enabled = states[i];
            disabled.Clear();
            if (hull) Destroy(hull);
            if (gun) Destroy(gun);
            if(shapeObject)Destroy(shapeObject);
        }
    }
}
