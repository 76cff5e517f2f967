/*
 * Takes over a Hulk controller's Banner-to-Hulk transformation and runs it as a timed sequence
 * from FixedUpdate. Ensure attaches one instance to each unit that has the controller and
 * registers it in ByController and All. OnIntercept then moves Stage from Banner to React when the
 * controller's clock state reads "BannerDeath". FixedUpdate steadies the old rig (React), freezes
 * and scales it (Grow), and calls Form to build a HulkBody and HulkBrute at free ground; on death,
 * BeginFall and Corpse hand the corpse back to the old rig. A round end, a run past 4 s or an
 * exception during React or Grow calls Fail instead.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MarvelPrototype.GreenGoblin
{
    /// <summary>
    /// Hulk transformation: takes over the Banner's transformation, freezes the old rig while it
    /// grows, builds the new Hulk body with its brute controller, and turns it into a corpse on death.
    /// </summary>
    [DefaultExecutionOrder(-170)]
    public sealed class HulkRework : MonoBehaviour
    {
        /// <summary>
        /// Banner waits for interception; OnIntercept starts only from Banner, so Failed and Corpse
        /// are final.
        /// </summary>
        public enum Phase { Banner, React, Grow, Hulk, Falling, Corpse, Failed }

        internal Phase Stage;
        internal HulkBrute Brute; // HulkBrute, MonoBehaviour on the same object
        internal Component Core;  // ScorpionVillianThingBase
        /// <summary>
        /// Clock, Motor, Visual and CoreSelf are read from Core by reflection in Bind and stay
        /// untyped, so every use goes through R.
        /// </summary>
        internal object Clock;
        internal object Motor;
        internal object Visual;
        internal object CoreSelf; // ScorpionTHeOtherThing
        internal GUnit Self;
        internal HulkBody Body;
        /// <summary>
        /// Time.time at the start of the current timed phase; set by OnIntercept for React/Grow and
        /// again by BeginFall for Falling.
        /// </summary>
        float t0;
        /// <summary>
        /// Time when the corpse's eyes are refreshed; 0 means no refresh is pending.
        /// </summary>
        float eyesAt;
        float heading;
        Vector3 facing;
        bool dust1;
        bool dust2;
        /// <summary>
        /// Only the bodies Freeze itself made kinematic, so Fail restores those and leaves bodies
        /// that were already kinematic alone.
        /// </summary>
        readonly List<Rigidbody> frozen = new List<Rigidbody>();

        /// <summary>
        /// Maps a controller component to its rework so Of can find it; OnDestroy removes the
        /// entry.
        /// </summary>
        internal static readonly Dictionary<Component, HulkRework> ByController
            = new Dictionary<Component, HulkRework>();
        internal static readonly List<HulkRework> All = new List<HulkRework>();

        // Diagnostics.
        internal static int Transforms, Forms, Corpses, Failures, Timeouts, SafeMoves;
        internal static string LastLog = "";

        /// <summary>
        /// stateType is taken in Bind from the runtime type of Clock.State, so SetCoreState can
        /// parse state names into it.
        /// </summary>
        static Type controllerType;
        static Type stateType;
        internal static Type ControllerType
        {
            // The result is cached only when found; while R.Type returns null, each get looks it
            // up again.
            get { return controllerType ?? (controllerType = R.Type("MarvelPrototype.HulkController")); }
        }

        /// <summary>
        /// True in every phase except Banner and Failed.
        /// </summary>
        internal bool Active
        {
            get { return Stage == Phase.React || Stage == Phase.Grow || Stage == Phase.Hulk || Stage == Phase.Falling || Stage == Phase.Corpse; }
        }

        internal bool IsHulk { get { return Stage == Phase.Hulk; } }

        /// <summary>The rework whose controller that is, or null.</summary>
        internal static HulkRework Of(object controller)
        {
            var c = controller as Component;
            if (!c) return null;
            HulkRework r;
            // `&& r` uses Unity's destroyed-object check, so a destroyed rework yields null.
            return ByController.TryGetValue(c, out r) && r ? r : null;
        }

        internal static HulkRework OfUnit(Component unit)
        {
            return unit ? unit.GetComponent<HulkRework>() : null;
        }

        /// <summary>Adds the rework to a unit that has the Hulk controller, once.</summary>
        internal static void Ensure(GUnit u)
        {
            if (u == null || !u.Unit || ControllerType == null) return;
            // Returns early when a rework already exists, so repeated calls add at most one per
            // unit.
            if (u.Unit.GetComponent<HulkRework>()) return;
            var ctrl = u.Unit.GetComponent(ControllerType);
            if (!ctrl) return;
            var r = u.Unit.gameObject.AddComponent<HulkRework>();
            r.Self = u;
            r.Core = ctrl;
            ByController[ctrl] = r;
            All.Add(r);
        }

        bool Bind()
        {
            // A non-null Clock marks binding as done; later calls skip the reflection.
            if (Clock != null) return true;
            Clock = R.Get(Core, "Clock");
            Motor = R.Get(Core, "Motor");
            Visual = R.Get(Core, "Visual");
            CoreSelf = R.Get(Core, "Self");
            if (Clock != null) stateType = R.Get(Clock, "State").GetType();
            return Clock != null && Motor != null && Visual != null;
        }

        /// <summary>
        /// Reads "?" until Bind has set Clock.
        /// </summary>
        internal string CoreState { get { return Clock == null ? "?" : Convert.ToString(R.Get(Clock, "State")); } }

        /// <summary>
        /// Parses the name into the controller's state enum; an unknown name or an unbound clock
        /// leaves the state unchanged.
        /// </summary>
        internal void SetCoreState(string s)
        {
            try
            {
                if (Clock != null && stateType != null) R.Set(Clock, "State", Enum.Parse(stateType, s));
            }
            catch { }
        }

        /// <summary>
        /// Clamped to 0..1, and 0 before binding.
        /// </summary>
        internal float Rage { get { return Clock == null ? 0f : Mathf.Clamp01(R.Get<float>(Clock, "Rage", 0f)); } }

        /// <summary>
        /// Claims the transformation when the controller reports the Banner's death state.
        /// </summary>
        internal void OnIntercept(bool result)
        {
            // Acts only from Banner, only when result is true, and only once Bind has found Clock,
            // Motor and Visual.
            if (Stage != Phase.Banner || !result || !Bind()) return;
            if (CoreState != "BannerDeath") return;
            Stage = Phase.React;
            t0 = Time.time;
            var f = Self.Forward;
            facing = f;
            // Yaw in degrees from the forward vector: (0,0,1) gives 0°, (1,0,0) gives 90°; Form
            // passes it to Body.Build.
            heading = Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg;
            dust1 = dust2 = false;
            Transforms++;
            Log("Banner -> Hulk: transformation taken over (one sequence, native rig frozen from 0.55 s); unit=" + Self.Id);
        }

        void FixedUpdate()
        {
            // Runs before the stage guard so the single eye refresh still happens in Corpse, then
            // eyesAt returns to 0.
            if (Stage == Phase.Corpse && eyesAt > 0f && Time.time >= eyesAt)
            {
                eyesAt = 0f;
                var eyes = GetComponent<MarvelEyes>();
                if (eyes) eyes.Refresh();
            }
            if (Stage == Phase.Banner || Stage == Phase.Failed || Stage == Phase.Corpse || Self == null || !Self.Unit) return;
            var t = Time.time - t0;
            try
            {
                if (Stage == Phase.React || Stage == Phase.Grow)
                {
                    // Leaving battle or deactivating the unit mid-sequence gives the
                    // transformation back rather than finishing it.
                    if (!GoblinWorld.InBattle || !Self.Unit.gameObject.activeInHierarchy) { Fail("round ended during the transformation"); return; }
                    if (t > 4f) { Timeouts++; Fail("timeout"); return; }
                    if (Stage == Phase.React)
                    {
                        // During React the Motor calls hold the old body upright, facing the
                        // captured direction, with a zero gait value.
                        R.Call(Motor, "EnsureAuthority");
                        R.Call(Motor, "Stabilize", facing, 0.58f, 22f, 1f, true);
                        R.Call(Motor, "Gait", facing, 0f, true, 0.58f);
                        R.Call(Motor, "Limit", 6f);
                        // Freeze runs at the switch to Grow, when GrowthAt(0.55) is about 1.002,
                        // so the scale has barely left 1.
                        if (t >= 0.55f) { Freeze(); Stage = Phase.Grow; }
                    }
                    else
                    {
                        R.Call(Motor, "Grow", GrowthAt(t));
                        if (!dust1 && t >= 1.4f) { dust1 = true; GoblinVfx.Spawn(GoblinFx.Smoke, Self.Position, 1.2f, 1.2f); }
                        // Form fires at 2.6 s, after the scale has reached 2.15 at 2.55 s; Form
                        // sets Stage to Hulk, so this runs once.
                        if (t >= 2.6f) Form();
                    }
                    return;
                }
                if (Stage == Phase.Hulk && !Self.Alive) { BeginFall(); return; }
                // Corpse follows 0.9 s after BeginFall reset t0.
                if (Stage == Phase.Falling && t >= 0.9f) Corpse();
            }
            catch (Exception e) { GoblinPlugin.Error("Hulk rework step failed (" + Stage + "): " + e); if (Stage == Phase.React || Stage == Phase.Grow) Fail("exception"); }
        }

        void Update()
        {
            if (Stage != Phase.React && Stage != Phase.Grow) return;
            // Called every frame while React or Grow, passing elapsed time capped at 2.85 s.
            try { R.Call(Visual, "Reveal", Mathf.Min(Time.time - t0, 2.85f), true); }
            catch (Exception e) { GoblinPlugin.WarnOnce("hulk_reveal", e.GetBaseException().Message); }
        }

        /// <summary>
        /// Root scale during the growth: a smoothstep from 1 to 2.15 between 0.5 s and 2.55 s.
        /// </summary>
        static float GrowthAt(float t)
        {
            // Example: t = 1.525 gives x = 0.5, smoothstep 0.5, scale 1 + 1.15 × 0.5 = 1.575; t ≤
            // 0.5 gives 1 and t ≥ 2.55 gives 2.15.
            float x = Mathf.Clamp01((t - 0.5f) / 2.05f);
            return 1f + 1.15f * x * x * (3f - 2f * x);
        }

        /// <summary>
        /// Makes every non-kinematic rigidbody of the old body kinematic and still, remembering
        /// which ones were frozen.
        /// </summary>
        void Freeze()
        {
            // Cleared first so the list holds only this freeze's bodies.
            frozen.Clear();
            foreach (var r in Self.Bodies)
            {
                if (!r || r.isKinematic) continue;
                r.velocity = Vector3.zero;
                r.angularVelocity = Vector3.zero;
                r.isKinematic = true;
                frozen.Add(r);
            }
        }

        /// <summary>
        /// Gives the transformation back: unfreezes the old body and removes the new body and brute.
        /// </summary>
        void Fail(string why)
        {
            Failures++;
            Stage = Phase.Failed;
            // The bodies become dynamic again with zero velocity, so they start at rest rather
            // than with stale motion.
            foreach (var r in frozen)
            {
                if (!r) continue;
                r.isKinematic = false;
                r.velocity = Vector3.zero;
            }
            frozen.Clear();
            if (Brute) Destroy(Brute);
            if (Body)
            {
                // Dispose runs before Destroy so the body removes what it built before the
                // component goes.
                Body.Dispose();
                Destroy(Body);
            }
            Brute = null;
            Body = null;
            Log("Hulk rework released (" + why + "): MarvelPrototype finishes its own transformation; unit=" + Self.Id);
        }

        void Form()
        {
            // SafeSpot may move the new body up to 4.5 m horizontally from the old one.
            var at = SafeSpot(Self.Position);
            Body = gameObject.AddComponent<HulkBody>();
            Body.Build(Self, new BodyProfile
            {
                Rig = "Hulk",
                Height = HulkFormRules.Height,
                Walk = HulkFormRules.WalkSpeed,
                Run = HulkFormRules.RunSpeed,
                Sprint = HulkFormRules.SprintSpeed,
                Mass = HulkFormRules.Mass,
                TeamTint = false,
                EyeScale = 1.5f,
                EyeOut = 0.25f
            }, at, heading);
            // Added after Body because Initialize receives the built body.
            Brute = gameObject.AddComponent<HulkBrute>();
            Brute.Initialize(this, Self, Body);
            SetCoreState("HulkIdle");
            R.Set(Self.Data, "maxHealth", 16000f);
            // If SetHealth throws, the health field is written directly instead.
            try { R.Call(Core, "SetHealth", 16000f); }
            catch { R.Set(Self.Data, "health", 16000f); }
            Stage = Phase.Hulk;
            Forms++;
            // The old bodies stay kinematic under the Hulk; Corpse later makes every body in
            // Self.Bodies dynamic again.
            frozen.Clear();
            MysterioFx.Flash(Body.Chest, new Color(0.45f, 1f, 0.35f), 1.4f);
            GoblinVfx.Spawn(GoblinFx.Smoke, at, 1.6f, 1.4f);
            HulkFx.Debris(at, 1.4f, 6, new Color(0.42f, 0.36f, 0.28f));
            Roar(at);
            Log("Hulk formed: new model, active ragdoll, HP 16000; at " + at.ToString("F1") + " (moved " + Vector3.Distance(Flat(at), Flat(Self.Position)).ToString("0.0") + " m); unit=" + Self.Id);
        }

        /// <summary>Plays the game's Hulk roar at the given position, volume 0.9.</summary>
        static void Roar(Vector3 at)
        {
            try
            {
                var a = R.Type("MarvelPrototype.HulkAudio");
                var s = R.Type("MarvelPrototype.HulkSound");
                if (a == null || s == null) return;
                // Looks up a three-parameter Play and invokes it statically with the Roar enum
                // value, position and volume.
                var play = R.Method(a, "Play", 3);
                if (play != null) play.Invoke(null, new[] { Enum.Parse(s, "Roar"), (object)at, (object)0.9f });
            }
            catch (Exception e) { GoblinPlugin.WarnOnce("hulk_roar", e.GetBaseException().Message); }
        }

        /// <summary>
        /// Finds ground where the Hulk fits: first below the given point, then on rings around it
        /// that are reachable and at a similar height. Falls back to the ground below.
        /// </summary>
        Vector3 SafeSpot(Vector3 p)
        {
            RaycastHit h;
            // Casts down from 2 m above p over 12 m; without a hit, p itself is the base point.
            var ground = GoblinWorld.Ground(p + Vector3.up * 2f, 12f, out h) ? h.point : p;
            if (Fits(ground)) return ground;
            // Tries 24 points, eight directions 45° apart on rings of 1.5, 3 and 4.5 m, nearest
            // ring first; e.g. i = 2, r = 3 gives an offset of (3, 0, 0).
            foreach (var r in new[] { 1.5f, 3f, 4.5f })
                for (int i = 0; i < 8; i++)
                {
                    var d = Quaternion.Euler(0f, i * 45f, 0f) * Vector3.forward * r;
                    RaycastHit h2;
                    if (!GoblinWorld.Ground(ground + d + Vector3.up * 3f, 8f, out h2)) continue;
                    // A candidate must sit within 2.5 m in height, have an unblocked line at 1.5 m
                    // above ground, and fit the capsule.
                    if (Mathf.Abs(h2.point.y - ground.y) > 2.5f) continue;
                    RaycastHit blocked;
                    if (GoblinWorld.Blocked(ground + Vector3.up * 1.5f, h2.point + Vector3.up * 1.5f, out blocked)) continue;
                    if (!Fits(h2.point)) continue;
                    SafeMoves++;
                    return h2.point;
                }
            return ground;
        }

        /// <summary>
        /// Shared buffer for Fits; each overlap query reports at most 32 colliders.
        /// </summary>
        static readonly Collider[] probe = new Collider[32];

        /// <summary>Is the Hulk capsule's volume free of static geometry?</summary>
        bool Fits(Vector3 ground)
        {
            const float radius = 0.6f;
            float h = HulkFormRules.Height;
            // With Height 3.6 and radius 0.6, the capsule spans 0.35 m to 3.6 m above ground.
            int n = Physics.OverlapCapsuleNonAlloc(ground + Vector3.up * (radius + 0.35f),
                ground + Vector3.up * (h - radius), radius, probe, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                var c = probe[i];
                if (!c) continue;
                // Colliders on dynamic rigidbodies are ignored, and any collider that
                // GoblinWorld.Get maps to a unit is skipped.
                if (c.attachedRigidbody && !c.attachedRigidbody.isKinematic) continue;
                if (GoblinWorld.Get(c) == null) return false;
            }
            return true;
        }

        /// <summary>
        /// Stops the brute and lets the Hulk body fall limp with its current momentum.
        /// </summary>
        void BeginFall()
        {
            if (Brute) Brute.Stop();
            // The limp body keeps its forward speed plus a small upward push of 0.4.
            var v = Body.Forward * Body.Speed + Vector3.up * 0.4f;
            Body.BecomeRagdoll(v);
            Stage = Phase.Falling;
            t0 = Time.time;
            Log("Hulk final death (native): limp, corpse returns to torn Banner; unit=" + Self.Id);
        }

        /// <summary>
        /// Removes the Hulk body and hands the corpse back to the old body, shrunk back and loose.
        /// </summary>
        void Corpse()
        {
            Stage = Phase.Corpse;
            Corpses++;
            // Pelvis velocity, clamped to 6 m/s, and position are read before the Hulk body is
            // disposed.
            var p = Body.Pelvis;
            var v = p ? Vector3.ClampMagnitude(p.velocity, 6f) : Vector3.zero;
            var at = p ? p.position : Body.Position;
            if (Brute) Destroy(Brute);
            Brute = null;
            Body.Dispose();
            Destroy(Body);
            Body = null;
            // Grow(1) returns the old rig to normal scale before it becomes the corpse.
            try { R.Call(Motor, "Grow", 1f); }
            catch (Exception e) { GoblinPlugin.WarnOnce("hulk_corpse_grow", e.GetBaseException().Message); }
            try
            {
                var art = R.Get(CoreSelf, "Art");
                if (art != null) R.Call(art, "HulkCorpse", 1f);
            }
            catch (Exception e) { GoblinPlugin.WarnOnce("hulk_corpse_art", e.GetBaseException().Message); }
            // Every old body, not just the frozen ones, turns dynamic with the Hulk's clamped
            // velocity so the corpse carries on the fall.
            foreach (var r in Self.Bodies)
            {
                if (!r) continue;
                r.isKinematic = false;
                r.detectCollisions = true;
                r.useGravity = true;
                r.velocity = v;
                r.angularVelocity = Vector3.zero;
            }
            MysterioFx.Flash(at, new Color(0.45f, 1f, 0.35f), 0.8f);
            // The eyes are refreshed 0.15 s later from FixedUpdate.
            eyesAt = Time.time + 0.15f;
            Log("Hulk corpse is torn Banner now (dead, no HP, no new transformation); unit=" + Self.Id);
        }

        static Vector3 Flat(Vector3 v) { v.y = 0f; return v; }
        static void Log(string s) { LastLog = s; GoblinPlugin.Log(s); }

        void OnDestroy()
        {
            All.Remove(this);
            if (Core) ByController.Remove(Core);
        }

        internal string Describe()
        {
            return "stage=" + Stage + " core=" + CoreState + (Brute ? " " + Brute.Describe() : "");
        }
    }
}
