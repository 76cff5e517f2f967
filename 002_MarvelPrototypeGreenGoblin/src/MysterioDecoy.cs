/*
 * Spawns hologram copies of a Mysterio controller's unit, walks each one toward the nearest real
 * enemy every physics step, and removes it ("pops" it) when it is hit, touched for too long, or
 * loses its owner, its projector, its time or the battle. Create registers a decoy in the static
 * Live list and, where a health handler exists, in the byHealth map. Pop and OnDestroy take it out
 * of both again. ClearAll pops every live decoy. The static counters and LastPop record how many
 * decoys were made and why each one ended.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace MarvelPrototype.GreenGoblin
{
    public sealed class MysterioDecoy : MonoBehaviour
    {
        /// <summary>
        /// Decoys that have not popped yet. Create refuses to spawn once this reaches DecoyMax.
        /// </summary>
        internal static readonly List<MysterioDecoy> Live = new List<MysterioDecoy>();
        /// <summary>
        /// Maps the spawned unit's health handler object to its decoy so that ByHealth can find a
        /// decoy from the health side.
        /// </summary>
        private static readonly Dictionary<object, MysterioDecoy> byHealth = new Dictionary<object, MysterioDecoy>();
        internal MysterioController Owner;
        internal GUnit Self;
        internal MeshyBody Body;
        internal MysterioDrone Projector;
        private UnityEngine.Object blueprintCopy;
        /// <summary>
        /// until is the expiry time and born the spawn time; contact counts seconds spent touching
        /// the target; gesture is when the current arm gesture ends; flick is the next skin-flicker
        /// time.
        /// </summary>
        private float until, born, contact, gesture, flick;
        private bool popped;
        private GUnit target;
        private int side = 1;
        /// <summary>
        /// Popped counts every pop, including "round", "setup" and "cleanup". The other Popped*
        /// counters only count their own reason.
        /// </summary>
        internal static int Spawned, Popped, PoppedHit, PoppedExposed, PoppedProjector, PoppedTime, PoppedOwner;
        internal static string LastPop = "";

        internal static bool IsDecoy(GUnit u)
        {
            return u != null && u.Unit && u.Unit.GetComponent<MysterioDecoy>();
        }

        internal static MysterioDecoy Of(Collider c)
        {
            return c ? c.GetComponentInParent<MysterioDecoy>() : null;
        }

        internal static MysterioDecoy ByHealth(object health)
        {
            MysterioDecoy d;
            // The final d check drops entries whose component has already been destroyed but is
            // still in the map.
            return health != null && byHealth.TryGetValue(health, out d) && d ? d : null;
        }

        internal static MysterioDecoy Create(MysterioController owner, Vector3 at, MysterioDrone projector)
        {
            if (Live.Count >= MysterioRules.DecoyMax || GoblinPlugin.MysterioBlueprint == null) return null;
            // The decoy faces the owner's target on the flat ground plane, or faces the owner's
            // forward when there is no target.
            Vector3 f = owner.Target != null ? Flat(owner.Target.Position - at) : owner.Body.Forward;
            UnityEngine.Object copy;
            GUnit u = NativeUnits.Spawn(GoblinPlugin.MysterioBlueprint, at + Vector3.up * 0.3f, f,
                owner.Self.Team, 60f, out copy);
            if (u == null) return null;
            var d = u.Unit.gameObject.AddComponent<MysterioDecoy>();
            d.Owner = owner;
            d.Self = u;
            d.blueprintCopy = copy;
            d.Projector = projector;
            d.born = Time.time;
            // The lifetime is 85% to 110% of DecoySeconds, so with DecoySeconds = 10 a decoy lasts
            // 8.5 to 11 s.
            d.until = Time.time + MysterioRules.DecoySeconds * UnityEngine.Random.Range(0.85f, 1.1f);
            // Picks at random which way the decoy strafes when it is near its target.
            d.side = UnityEngine.Random.value < 0.5f ? -1 : 1;
            // If building the body throws, Pop retires the spawned unit and the blueprint copy.
            // This happens before Live.Add, so Live.Remove has nothing to remove and Spawned stays
            // unchanged.
            try
            {
                d.Body = u.Unit.gameObject.AddComponent<MysterioBody>();
                d.Body.Build(u, new BodyProfile
                {
                    Rig = "Mysterio", Height = MysterioRules.Height,
                    Walk = MysterioRules.WalkSpeed, Run = MysterioRules.RunSpeed, Sprint = MysterioRules.RunSpeed,
                    Mass = 40f, TeamTint = false, Hologram = true
                }, at, Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg);
            }
            catch (Exception e)
            {
                GoblinPlugin.Error("Mysterio decoy body failed: " + e);
                d.Pop("setup");
                return null;
            }
            var h = R.Get(u.Data, "healthHandler");
            if (h != null) byHealth[h] = d;
            Live.Add(d);
            Spawned++;
            MysterioFx.Flash(at + Vector3.up, new Color(0.3f, 1f, 0.5f), 0.9f);
            if (projector) MysterioFx.Trail(projector.Lens, at + Vector3.up * 1.1f, 0.4f);
            return d;
        }

        private void FixedUpdate()
        {
            // The pop checks run in priority order: battle ended, own unit dead, owner dead,
            // projector failing, time up. When the unit dies here, PoppedHit is not incremented;
            // only Hit() increments it.
            if (popped) return;
            float dt = Time.fixedDeltaTime;
            if (!GoblinWorld.InBattle) { Pop("round"); return; }
            if (Self == null || !Self.Unit || !Self.Alive) { Pop("hit"); return; }
            if (Owner == null || !Owner || Owner.Self == null || !Owner.Self.Alive)
            { PoppedOwner++; Pop("owner"); return; }
            if (Projector != null && !Projector.Working) { PoppedProjector++; Pop("projector"); return; }
            if (Time.time >= until) { PoppedTime++; Pop("time"); return; }
            if (!Body) return;

            // Retargets when there is no target, the target has died, or on every 15th frame. The
            // nearest non-decoy enemy within 35 units is chosen.
            if (target == null || !target.Alive || Time.frameCount % 15 == 0)
                target = GoblinWorld.Enemies(Self.Team, Body.Position, 35f).Where(u => !IsDecoy(u))
                    .OrderBy(u => (u.Position - Body.Position).sqrMagnitude).FirstOrDefault();

            // The puppet tracks its target and strafes sideways when close.
            // If it stays in contact with a real body it stops pretending.
            float speed = 0f;
            Vector3 dir = Body.Forward;
            if (target != null)
            {
                Vector3 to = Flat(target.Position - Body.Position);
                float d = to.magnitude;
                dir = to.normalized;
                // Beyond 6 units the decoy runs at 85% of RunSpeed, between 2.2 and 6 it walks,
                // and inside 2.2 it strafes.
                if (d > 2.2f) speed = d > 6f ? MysterioRules.RunSpeed * 0.85f : MysterioRules.WalkSpeed;
                else
                {
                    // Cross(up, dir) is horizontal and perpendicular to dir; side picks left or
                    // right, and the 0.3 forward share keeps it edging in.
                    Vector3 lat = Vector3.Cross(Vector3.up, dir) * side;
                    dir = (dir * 0.3f + lat).normalized;
                    speed = 0.8f;
                }
                // Contact builds up while the decoy is within 1.1 × max(1, target scale) and
                // drains at half speed otherwise. Standing close without a break pops it after
                // about 0.7 s.
                if (d < 1.1f * Mathf.Max(1f, target.Scale)) contact += dt; else contact = Mathf.Max(0, contact - dt * 0.5f);
                if (contact > 0.7f) { PoppedExposed++; Pop("exposed"); return; }

                // Within 3.2 units a new 1.1 s gesture starts each time the previous one ends.
                if (d < 3.2f && Time.time >= gesture) gesture = Time.time + 1.1f;
                // g traces sin over the gesture's progress and rises 0→1→0. At 0.55 s in, progress
                // is 0.5 and g = 1. After the gesture ends, progress clamps to 1 and g returns to
                // 0.
                float g = Mathf.Sin(Mathf.Clamp01(1f - (gesture - Time.time) / 1.1f) * Mathf.PI);
                Body.RightTarget = Body.Chest + Body.Forward * 0.55f * Body.S * (0.5f + g)
                                 + Vector3.up * 0.25f * Body.S * g + Body.Right * 0.2f * Body.S;
                Body.RightWeight = d < 3.2f ? g : 0f;
                Body.Twist = -14f * g;
            }

            float want = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
            Body.Heading = Mathf.MoveTowardsAngle(Body.Heading, want, MysterioRules.TurnRate * dt);
            Body.Speed = Mathf.MoveTowards(Body.Speed, speed, 9f * dt);
            // Moves only when no wall lies within this step plus 0.3. When one does, the decoy
            // stops dead instead of pushing into it.
            if (Body.Speed > 0.05f && !Body.Wall(Body.Forward, Body.Speed * dt + 0.3f, out _))
                Body.Position += Body.Forward * Body.Speed * dt;
            else if (Body.Speed > 0.05f) Body.Speed = 0f;
            Body.Simulate(dt);
            // Janky feedback: the image guttering for a frame or two now and then.
            if (Body.Skin && Time.time >= flick)
            {
                // Every 0.05–0.25 s the skin is hidden for that interval with a 12% chance.
                flick = Time.time + UnityEngine.Random.Range(0.05f, 0.25f);
                Body.Skin.enabled = UnityEngine.Random.value > 0.12f;
            }
        }

        internal void Hit()
        {
            if (popped) return;
            PoppedHit++;
            Pop("hit");
        }

        /// <summary>
        /// The popped flag makes this run once. It unregisters the decoy, shows a flash at the
        /// chest (or at the unit or transform position when there is no body), removes the body,
        /// retires the unit and frees the blueprint copy. The component itself is not destroyed.
        /// </summary>
        internal void Pop(string why)
        {
            if (popped) return;
            popped = true;
            Popped++;
            LastPop = why;
            Live.Remove(this);
            MysterioFx.Flash(Body ? Body.Chest : (Self != null ? Self.Position : transform.position),
                new Color(0.3f, 1f, 0.5f), 0.8f);
            // Keys are copied out first because a Dictionary cannot be changed while it is being
            // enumerated.
            foreach (var k in byHealth.Where(p => p.Value == this).Select(p => p.Key).ToArray()) byHealth.Remove(k);
            if (Body) Destroy(Body);
            Body = null;
            if (Self != null && Self.Unit) NativeUnits.Retire(Self.Unit);
            if (blueprintCopy) Destroy(blueprintCopy);
            blueprintCopy = null;
        }

        /// <summary>
        /// Unregisters and frees the body and the copy when the decoy is destroyed without popping.
        /// No counters, flash or unit retirement happen here.
        /// </summary>
        private void OnDestroy()
        {
            if (!popped)
            {
                popped = true;
                Live.Remove(this);
                foreach (var k in byHealth.Where(p => p.Value == this).Select(p => p.Key).ToArray()) byHealth.Remove(k);
                if (Body) Destroy(Body);
                if (blueprintCopy) Destroy(blueprintCopy);
            }
        }

        internal static void ClearAll()
        {
            // Iterates over a copy because Pop removes entries from Live. Both collections are
            // then cleared so that destroyed entries cannot linger.
            foreach (var d in Live.ToArray()) if (d) d.Pop("cleanup");
            Live.Clear();
            byHealth.Clear();
        }

        private static Vector3 Flat(Vector3 v)
        {
            v.y = 0;
            return v;
        }
    }
}
