/*
 * Runs a Black Widow and Iron Man team-up: Iron Man carries Widow on a cable toward a cluster of
 * enemies and drops her, and her landing shocks the group. Begin takes over Iron Man's flight,
 * hangs a cable line, attaches landing relays to her feet, and jumps her toward him. FixedUpdate
 * drives Widow and the joint that hooks her to him, while IronStep drives his hover on the same
 * timeline. Landing fires once after release, and ReleaseCable and Cancel undo the setup.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MarvelPrototype
{
    public sealed class WidowIronManDefinition : WidowInteractionDefinition
    {
        public override string Name { get { return "WIDOW_IRONMAN_TEAMUP"; } }
        public override MarvelCharacterID First { get { return MarvelCharacterID.BlackWidow; } }
        public override MarvelCharacterID Second { get { return MarvelCharacterID.TonyStark; } }
        public override bool Allied { get { return true; } }
        public override float Cooldown { get { return 32f; } }
        internal override float MaxDistance { get { return 4.3f; } }

        internal static UnitRef TargetFor(BlackWidowCombatAI w)
        {
            // Picks the nearest enemy between 7 and 25 units away that has at least three enemies
            // returned within 3.3 of it, so the drop lands in a group. An isolated enemy at 10
            // loses to a clustered one at 15.
            return World.Enemies(w.Self, w.Self.Position, 25f)
                .Where(u => Vector3.Distance(u.Position, w.Self.Position) > 7f &&
                            World.Enemies(w.Self, u.Position, 3.3f).Count() >= 3)
                .OrderBy(u => (u.Position - w.Self.Position).sqrMagnitude).FirstOrDefault();
        }

        public override bool Eligible(MarvelCharacter a, MarvelCharacter b)
        {
            BlackWidowCombatAI w = a.GetComponent<BlackWidowCombatAI>();
            IronManController i = b.GetComponent<IronManController>();
            // Iron Man must be in Nanotech form and not already carrying Widow. Valid requires the
            // same form for the whole scene.
            return w && w.Ready && Time.time >= w.TeamReady && i && i.Available && !i.WidowTransport &&
                !i.Banner && i.Clock.Form == StarkForm.Nanotech && w.Motor.Grounded && TargetFor(w) != null;
        }

        public override MarvelInteractionScene Start(GameObject host, MarvelCharacter a, MarvelCharacter b)
        {
            return WidowInteractionDefinition.Create<WidowIronManTeamup>(host,
                s => s.Begin(a.GetComponent<BlackWidowCombatAI>(), b.GetComponent<IronManController>()));
        }
    }

    public sealed class WidowIronManTeamup : WidowTeamScene
    {
        private IronManController iron;
        private ConfigurableJoint joint;
        private HulkCollisionLease collisions;
        private LineRenderer cable;
        private WidowTeamHit kick;
        private readonly List<SpiderCollisionRelay> relays = new List<SpiderCollisionRelay>();
        private float ironHP;
        private bool hooked, released, landed;
        private Vector3 destination;

        internal bool Begin(BlackWidowCombatAI w, IronManController i)
        {
            UnitRef first = WidowIronManDefinition.TargetFor(w);
            if (first == null || !i.Available || !BeginWidow(w, first, 3.6f)) return false;
            iron = i; ironHP = R.Get(i.Self.Data, "health", i.Self.Health); i.FinishAction(); i.Flight.Stop();
            i.WidowTransport = this; i.Clock.State = StarkState.IronManFlight; i.Visual.Flight(true);
            // The destination is fixed to the first target's position here, so later moves of that
            // enemy don't change where Iron Man flies.
            destination = first.Position; w.Visual.Switch(WidowWeapon.Batons); kick = new WidowTeamHit(w);
            GameObject line = new GameObject("Marvel_Widow_IronMan_TransportCable");
            line.transform.SetParent(transform, false);
            cable = line.AddComponent<LineRenderer>(); cable.sharedMaterial = BlackWidowAssets.Cable;
            cable.widthMultiplier = .014f * w.Self.Scale; cable.positionCount = 2;
            // Relays on both feet send their collisions to Landing, which is how the impact of the
            // drop is detected. Cancel removes them.
            foreach (Rigidbody r in new[]{ w.Motor.FootL, w.Motor.FootR })
                if (r) { SpiderCollisionRelay relay = r.gameObject.AddComponent<SpiderCollisionRelay>(); relay.Hit = c => Landing(c); relays.Add(relay); }
            w.Motor.Jump(UnitRef.Flat(i.Self.Position - w.Self.Position), 3f, 2.5f); return true;
        }

        private bool Valid()
        {
            // The allowed gap is 6 while Widow is carried and 20 after release. The scene also
            // ends if the value read against ironHP is more than 250 below it.
            return ValidWidow(true) && iron && !iron.Stopped && iron.WidowTransport == this &&
                iron.Clock.Form == StarkForm.Nanotech && WidowInteractionDefinition.Clear(iron.Self) &&
                R.Get(iron.Self.Data, "health", ironHP) >= ironHP - 250f &&
                Vector3.Distance(iron.Self.Position, Widow.Self.Position) < (released ? 20 : 6);
        }

        private void Update() { if (!Valid()) Cancel(); }

        private void FixedUpdate()
        {
            if (!Valid()) { Cancel(); return; }
            Widow.Face(target.Position); Widow.Motor.Hold(Widow.Facing, .75f, false, 0f);
            Widow.Motor.Hands(Widow.Facing); Widow.Motor.Gait(Widow.Facing, 0f, .7f, true);
            if (cable) { cable.SetPosition(0, Widow.Visual.Hand(true)); cable.SetPosition(1, iron.Visual.Chest - iron.Facing * .16f * iron.Motor.Size); }
            // Hooking waits 0.22 s for the jump to bring Widow within 3.7 scaled units. Without a
            // hook by 0.6 s the scene cancels.
            if (!hooked && Time.time - start > .22f && Vector3.Distance(iron.Self.Position, Widow.Self.Position) < 3.7f * Widow.Self.Scale)
            {
                hooked = true; collisions = new HulkCollisionLease(Widow.Self, iron.Self);
                joint = Widow.Self.Main.gameObject.AddComponent<ConfigurableJoint>();
                joint.autoConfigureConnectedAnchor = false; joint.connectedBody = iron.Self.Main;
                joint.anchor = Vector3.zero;
                // The connected anchor starts at Widow's current position in Iron Man's frame, so
                // the drives exert no pull at the moment of hooking.
                joint.connectedAnchor = iron.Self.Main.transform.InverseTransformPoint(Widow.Self.Position);
                joint.xMotion = joint.yMotion = joint.zMotion = ConfigurableJointMotion.Free;
                joint.angularXMotion = joint.angularYMotion = joint.angularZMotion = ConfigurableJointMotion.Free;
                joint.enableCollision = false; float mass = HulkCombat.Mass(Widow.Self);
                // All axes are free, so only the drives hold her. Spring, damper, force cap and
                // break force all scale with HulkCombat.Mass of Widow, so the pull responds the
                // same whatever her mass.
                JointDrive drive = new JointDrive{ positionSpring = mass*180f, positionDamper = mass*24f, maximumForce = mass*320f };
                joint.xDrive = joint.yDrive = joint.zDrive = drive; joint.breakForce = mass*900f;
            }
            if (hooked && !released)
            {
                if (!joint) { Cancel(); return; }
                Vector3 desired = iron.Self.Main.transform.InverseTransformPoint(iron.Self.Position -
                    iron.Facing * .65f - Vector3.up * .7f);
                // Slides the anchor toward a point 0.65 behind and 0.7 below Iron Man at 2.5 units
                // per second, which is 0.05 per step at a 0.02 s fixed step, instead of moving it
                // at once.
                joint.connectedAnchor = Vector3.MoveTowards(joint.connectedAnchor, desired, 2.5f * Time.fixedDeltaTime);
                // Cancels if the two anchor points end up more than 2.5 apart.
                if (Vector3.Distance(joint.transform.TransformPoint(joint.anchor),
                    joint.connectedBody.transform.TransformPoint(joint.connectedAnchor)) > 2.5f) { Cancel(); return; }
                // Drops Widow once Iron Man is within 2.6 of the destination horizontally or 1.85
                // s have passed, whichever comes first.
                if (UnitRef.Flat(destination - iron.Self.Position).magnitude < 2.6f || Time.time - start > 1.85f)
                { ReleaseCable(); Widow.Self.AddVelocity(Widow.Facing * 2f + Vector3.down * 1.7f, 3f); }
            }
            if (!hooked && Time.time - start > .6f) { Cancel(); return; }
            if (released) { Widow.Motor.Pose(Widow.Motor.FootR, BlackWidowCombatAI.Aim(target), 140f); kick.Step(48f, true); }
            Widow.Visual.Align(); Widow.Motor.Limit();
        }

        internal void IronStep()
        {
            if (!Valid()) { Cancel(); return; }
            iron.ThorFace(target); iron.Motor.EnsureAuthority(); iron.Motor.Stabilize(iron.Facing, 1f, 12f, false, 1f);
            iron.Motor.HandsDown(iron.Facing); iron.Motor.Gait(iron.Facing, 0f, 1f, true);
            if (!World.GroundBelow(iron.Self.Position, 18f * iron.Motor.Size, out RaycastHit hit)) { Cancel(); return; }
            // Hovers 2.8 sizes above the ground while carrying and 1.5 after release. No ground
            // within 18 sizes ends the scene.
            Vector3 point = iron.Self.Position; point.y = hit.point.y + (released ? 1.5f : 2.8f) * iron.Motor.Size;
            // Speed toward the destination is three times the flat distance, capped at 13: 10 away
            // gives 13, and 2 away gives 6. Before hooking and after release he holds in place.
            Vector3 drag = UnitRef.Flat(destination - iron.Self.Position), v = hooked && !released ? drag.normalized * Mathf.Min(13f, drag.magnitude * 3f) : Vector3.zero;
            // Checks a short way ahead along that velocity for a clear path and for ground, and
            // cancels instead of flying into an obstacle or over a drop.
            if (!World.ClearPath(iron.Self, iron.Self.Position, iron.Self.Position + v*.18f, target, true) ||
                !World.GroundBelow(iron.Self.Position + v*.2f, 18f*iron.Motor.Size, out RaycastHit ahead)) { Cancel(); return; }
            iron.Motor.Hover(point, v); iron.Visual.Align(); iron.Motor.Limit();
        }

        private void Landing(Collision c)
        {
            // Counts only the first hit after release, at relative speed 2 or more, against
            // colliders World.Get maps to nothing. A contact normal with y above 0.35 marks ground
            // rather than a wall.
            if (ended || !released || landed || !c.collider || World.Get(c.collider) != null || c.relativeVelocity.magnitude < 2f) return;
            bool ground = false; foreach (ContactPoint p in c.contacts) if (p.normal.y > .35f) ground = true;
            if (!ground) return; landed = true;
            Vector3 p0 = c.contacts.Length != 0 ? c.contacts[0].point : Widow.Self.Position;
            // Up to seven enemies within 2.7 that have a clear line from just above the contact
            // take 48 damage and a 0.95 shock.
            foreach (UnitRef u in World.Enemies(Widow.Self, p0, 2.7f).Take(7).ToArray())
                if (World.ClearPath(Widow.Self, p0 + Vector3.up*.15f, BlackWidowCombatAI.Aim(u), u, true))
                { u.Damage(48f, Vector3.up, Widow.Self); WidowShock.Apply(u, Widow.Self, .95f); WidowEffects.Arc(p0, BlackWidowCombatAI.Aim(u), .22f, .025f); }
            WidowEffects.Impact(p0);
        }

        private void ReleaseCable()
        {
            released = true;
            // The drives are zeroed and the body is detached before Destroy, because Destroy is
            // deferred until after the current update loop and the joint would keep pulling until
            // then.
            if (joint) { joint.xDrive = joint.yDrive = joint.zDrive = new JointDrive(); joint.connectedBody = null; UnityEngine.Object.Destroy(joint); }
            joint = null; if (collisions != null) collisions.Release(); collisions = null;
            if (cable) UnityEngine.Object.Destroy(cable.gameObject); cable = null;
        }

        public override void Cancel()
        {
            // ReleaseCable null-checks each piece, so calling it again after a release only sets
            // released again. Iron Man is handed back only if this scene still holds his transport
            // slot.
            if (ended) return; ended = true; ReleaseCable();
            foreach (SpiderCollisionRelay r in relays) if (r) { r.Hit = null; UnityEngine.Object.Destroy(r); }
            relays.Clear();
            if (iron && iron.WidowTransport == this) { iron.WidowTransport = null; iron.Visual.Flight(false); iron.Flight.Stop(); iron.FinishAction(); }
            RecoverWidow();
        }

        private void OnDisable() { Cancel(); }
        private void OnDestroy() { Cancel(); }
    }
}
