/*
 * Builds and animates the extra visuals of one unit switched to the DoctorStrange wardrobe form.
 * Build loads the prop parts, creates the cloak and three materials, and must run first, because
 * LateUpdate returns while art is unset. After that, each LateUpdate pins the collar, amulet and
 * third eye to wardrobe sockets or the torso, eases the eye open or shut, steps the cloak, and
 * updates the tendrils that Whip and CounterWhip create. OnDestroy releases all of it. SwingTwist
 * is a separate static helper that keeps a short-lived yaw per unit id and turns it into torque on
 * the unit's rigidbodies.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace MarvelPrototype
{
    /// <summary>
    /// Execution order 915 makes Unity run this component's callbacks after those of components
    /// with a lower order value.
    /// </summary>
    [DefaultExecutionOrder(915)]
    public sealed class StrangeVisual : MonoBehaviour
    {
        internal UnitRef Self;
        private HeroProps props;
        private NativeHeroRig rig;
        private WobblerWardrobe art;
        internal StrangeCloak Cloak;
        private Transform collar, thirdEye, ring, amulet;
        /// <summary>
        /// Twenty finger slots, each filled and hidden in Build and destroyed in OnDestroy.
        /// </summary>
        private readonly Transform[] fingers = new Transform[20];
        /// <summary>
        /// Holds every tendril made by Whip or CounterWhip; LateUpdate updates and prunes them, and
        /// Whip reuses idle ones.
        /// </summary>
        private readonly List<SymbioteTendril> whips = new List<SymbioteTendril>();
        /// <summary>
        /// Temporary carriers from CounterWhip, kept so OnDestroy can remove any that have not yet
        /// expired.
        /// </summary>
        private readonly List<GameObject> portalAnchors = new List<GameObject>();
        internal HandGesture GestureL, GestureR;
        /// <summary>
        /// Facing handed to the cloak every frame through Cloak.Step.
        /// </summary>
        internal Vector3 Forward = Vector3.forward;
        /// <summary>
        /// eyeOpen is the animated 0..1 openness; eyeWanted is the 0 or 1 target set by ThirdEye.
        /// </summary>
        private float eyeOpen, eyeWanted;
        private VfxItem aura;
        /// <summary>
        /// Set by OnDestroy so LateUpdate exits at once.
        /// </summary>
        private bool disposed;
        private Material cloth;
        internal Material WhipMaterial, AstralMaterial;

        /// <summary>
        /// The cloak attaches to the rig torso when there is one, otherwise to the unit transform.
        /// The amulet is optional, while collar, third eye and sling ring are taken
        /// unconditionally. The eye starts hidden until ThirdEye opens it.
        /// </summary>
        internal void Build(UnitRef u)
        {
            Self = u;
            art = WobblerWardrobe.Capture(u);
            art.Use(WobblerForm.DoctorStrange);
            props = HeroProps.Get("StrangeProps.bin");
            rig = NativeHeroRig.For(u);

            cloth = new Material(Shader.Find("Standard")) { name = "Strange_CloakCloth", color = new Color32(158, 18, 27, 255) };
            cloth.SetFloat("_Glossiness", 0.22f);
            Cloak = new StrangeCloak(u, rig.Torso ? rig.Torso.transform : u.Unit.transform, cloth);
            Cloak.Skin(props);
            if (props.Has("Amulet"))
            {
                amulet = props.Part("Amulet").transform;
                amulet.name = "Marvel_Strange_EyeOfAgamotto";    // the centrepiece on his chest
            }
            collar = props.Part("Collar").transform;
            thirdEye = props.Part("ThirdEye").transform; thirdEye.gameObject.SetActive(false);
            ring = props.Part("SlingRing").transform;
            for (int i = 0; i < 20; i++) { fingers[i] = props.Part("Finger").transform; fingers[i].gameObject.SetActive(false); }

            WhipMaterial = new Material(Shader.Find("Standard")) { name = "Strange_EldritchWhip" };
            WhipMaterial.color = new Color(1f, 0.55f, 0.12f);
            // The Standard shader uses _EmissionColor only with this keyword on; scaling by 2.2
            // pushes the emission above 1.
            WhipMaterial.EnableKeyword("_EMISSION");
            WhipMaterial.SetColor("_EmissionColor", new Color(1f, 0.45f, 0.08f) * 2.2f);
            AstralMaterial = new Material(Shader.Find("Sprites/Default") ?? Shader.Find("Standard")) { name = "Strange_Astral" };
            AstralMaterial.color = new Color(0.55f, 0.85f, 1f, 0.45f);
            GestureL = GestureR = HandGesture.Closed;
        }

        /// <summary>
        /// Sends a tendril from the chosen wrist marker toward the target's torso, or toward its
        /// position when it has no torso. An idle tendril already on that wrist is reused;
        /// otherwise a new one of length 1.6 is added to whips. Returns null when the wrist marker
        /// is missing or there is no target.
        /// </summary>
        internal SymbioteTendril Whip(bool left, UnitRef target)
        {
            Transform anchor = (left ? rig.WristL : rig.WristR).Marker;
            if (!anchor || target == null) return null;
            SymbioteTendril tw = null;
            foreach (var x in whips) if (x.Anchor == anchor && x.Mode == TendrilMode.Idle) { tw = x; break; }
            if (tw == null) { tw = new SymbioteTendril(anchor, Vector3.zero, Vector3.forward, 1.6f, 0.022f, WhipMaterial, null); whips.Add(tw); }
            tw.Root.SetActive(true);
            tw.Set(TendrilMode.Reach, target.Torso ? target.Torso.position : target.Position);
            return tw;
        }

        /// <summary>
        /// Sends a tendril from any point at the killer, using a new carrier object as its anchor.
        /// The carrier faces the killer unless the two are within 0.1 units (squared 0.01), in
        /// which case it faces world forward rather than normalizing a near-zero vector.
        /// </summary>
        internal SymbioteTendril CounterWhip(Vector3 from, UnitRef killer)
        {
            var carrier = new GameObject("Marvel_Strange_WhipAnchor");
            carrier.transform.position = from;
            carrier.transform.rotation = Quaternion.LookRotation((killer.Position - from).sqrMagnitude > 0.01f ? (killer.Position - from).normalized : Vector3.forward);
            portalAnchors.Add(carrier);
            // After 1.3 s the carrier is destroyed; LateUpdate then finds the tendril's anchor
            // gone, destroys the tendril and drops it from whips.
            UnityEngine.Object.Destroy(carrier, 1.3f);
            var tw = new SymbioteTendril(carrier.transform, Vector3.zero, Vector3.forward, 1.4f, 0.03f, WhipMaterial, null);
            whips.Add(tw);
            tw.Set(TendrilMode.Reach, killer.Torso ? killer.Torso.position : killer.Position);
            return tw;
        }

        /// <summary>
        /// Only sets the target; LateUpdate animates the real openness. Opening also starts one
        /// rune aura 0.75 scaled units below the unit, following the hip or the unit, if none
        /// exists and the rig has a torso. Its callback keeps the aura while the unit lives and the
        /// eye is wanted open. Closing ends the aura at once.
        /// </summary>
        internal void ThirdEye(bool open)
        {
            eyeWanted = open ? 1f : 0f;
            if (open && aura == null && rig.Torso)
            {
                aura = MarvelVfx.Rune(Self.Position - Vector3.up * 0.75f * Self.Scale, Quaternion.Euler(90f, 0, 0),
                    1.6f * Self.Scale, new Color(1f, 0.70f, 0.2f), 99999f, rig.Hip ? rig.Hip.transform : Self.Unit.transform,
                    () => Self != null && Self.Alive && eyeWanted > 0f);
            }
            if (!open && aura != null) { MarvelVfx.End(aura); aura = null; }
        }
        /// <summary>
        /// True only near full openness: from closed, at 1.2 per second, this takes 0.75 s.
        /// </summary>
        internal bool EyeOpen { get { return eyeOpen > 0.9f; } }

        private void LateUpdate()
        {
            // Returns until Build has run, and stops once the component is disposed or the unit is
            // gone.
            if (disposed || Self == null || !Self.Unit || !art) return;
            float s = Self.Scale;
            // Wardrobe sockets 1 and 2 carry the collar and third eye; when a socket is missing,
            // its prop is left where it was.
            Transform recB = art.Socket(1), recC = art.Socket(2);
            if (recB) { collar.SetPositionAndRotation(recB.position, recB.rotation); collar.localScale = Vector3.Scale(art.Fit(1), Vector3.one) * s; }
            if (Cloak.Skinned && collar.gameObject.activeSelf) collar.gameObject.SetActive(false);   // the native collar replaced the primitive
            // Sits 0.17 up and 0.02 forward in torso space, scaled with the unit, and is drawn at
            // 1.3 times the unit scale.
            if (amulet && rig.Torso) { amulet.SetPositionAndRotation(rig.Torso.position + rig.Torso.rotation * new Vector3(0f, 0.17f, 0.02f) * s, rig.Torso.rotation); amulet.localScale = Vector3.one * 1.3f * s; }

            // Moves at most 1.2 per second, so a full open or close takes about 0.83 s.
            eyeOpen = Mathf.MoveTowards(eyeOpen, eyeWanted, Time.deltaTime * 1.2f);
            if (recC)
            {
                thirdEye.gameObject.SetActive(eyeOpen > 0.01f);
                thirdEye.SetPositionAndRotation(recC.position, recC.rotation);
                Vector3 fit = art.Fit(2);
                // Only the height follows smoothstep(eyeOpen), so the eye opens like a lid: at
                // eyeOpen 0.5 the height is half of fit.y times the scale.
                thirdEye.localScale = new Vector3(fit.x * s, fit.y * s * Mathf.SmoothStep(0f, 1f, eyeOpen), fit.z * s);
            }

            Cloak.Step(Time.deltaTime, Forward);
            Cloak.Root.SetActive(true);
            for (int side = 0; side < 2; side++) Hand(side == 0, side == 0 ? GestureL : GestureR, s);
            // Walks backwards so RemoveAt does not skip the next entry.
            for (int i = whips.Count - 1; i >= 0; i--)
            {
                var x = whips[i];
                if (!x.Anchor) { x.Destroy(); whips.RemoveAt(i); continue; }
                // A retracting tendril turns idle once its ModeAge passes 0.3, which makes it free
                // for reuse by Whip.
                if (x.Mode == TendrilMode.Retract && x.ModeAge > 0.3f) x.Set(TendrilMode.Idle, x.Target);
                // Idle tendrils are hidden and not updated; SetActive is called only when the
                // state changes.
                bool live = x.Mode != TendrilMode.Idle;
                if (x.Root.activeSelf != live) x.Root.SetActive(live);
                if (live) x.Update(s);
            }
            // Every sixth frame, while the eye is more than half open and the unit lives, one wisp
            // rises at about chest height.
            if (eyeOpen > 0.5f && Time.frameCount % 6 == 0 && Self.Alive)
                MarvelVfx.Wisps(Self.Position + Vector3.up * 0.9f * s, new Color(1f, 0.75f, 0.25f, 0.9f), 1, 0.6f * s, 0.9f);
        }

        private void Hand(bool left, HandGesture g, float s)
        {
        }

        private void OnDestroy()
        {
            // Set first so any later LateUpdate returns immediately.
            disposed = true;
            foreach (var x in whips) x.Destroy(); whips.Clear();
            foreach (var a in portalAnchors) if (a) UnityEngine.Object.Destroy(a);
            if (Cloak != null) Cloak.Destroy();
            if (amulet) UnityEngine.Object.Destroy(amulet.gameObject);
            foreach (var f in fingers) if (f) UnityEngine.Object.Destroy(f.gameObject);
            foreach (var t in new[] { collar, thirdEye, ring }) if (t) UnityEngine.Object.Destroy(t.gameObject);
            foreach (var m in new[] { cloth, WhipMaterial, AstralMaterial }) if (m) UnityEngine.Object.Destroy(m);
            if (aura != null) MarvelVfx.End(aura);
        }
    }

    /// <summary>
    /// Static per-unit state for a body twist: Set stores a yaw that expires 0.12 s later, Apply
    /// rotates a facing by it, and Drive turns it into torque. Clear empties all three tables,
    /// including the cached rigidbodies.
    /// </summary>
    internal static class SwingTwist
    {
        // The stroke leads with a full back-swing (+80°) that overshoots (−70°) before
        // settling back to zero, each phase smoothstepped.
        internal const float Windup = 80f;
        internal const float Follow = 70f;
        /// <summary>
        /// Returns the yaw in degrees at time t of a stroke; a duration no longer than wind is
        /// stretched to wind + 0.3. Example with sign 1, wind 0.2 and duration 1: settle is 0.2 +
        /// 0.8 * 0.45 = 0.56, so t 0.1 gives 40, t 0.38 gives Lerp(80, -70, 0.5) = 5, and t 1 gives
        /// 0.
        /// </summary>
        internal static float Yaw(float sign, float t, float wind, float duration)
        {
            if (duration <= wind) duration = wind + 0.3f;
            float settle = wind + (duration - wind) * 0.45f;
            if (t < wind) return sign * Windup * Smooth(t / Mathf.Max(0.01f, wind));
            if (t < settle) return Mathf.Lerp(sign * Windup, -sign * Follow, Smooth((t - wind) / (settle - wind)));
            return Mathf.Lerp(-sign * Follow, 0f, Smooth((t - settle) / Mathf.Max(0.01f, duration - settle)));
        }
        /// <summary>
        /// Maps a unit id to (degrees, expiry time).
        /// </summary>
        static readonly Dictionary<int, KeyValuePair<float, float>> yaw = new Dictionary<int, KeyValuePair<float, float>>();
        /// <summary>
        /// Maps a rigidbody instance id to its smoothed resting angle from facing, learned while no
        /// twist is active.
        /// </summary>
        static readonly Dictionary<int, float> rest = new Dictionary<int, float>();
        /// <summary>
        /// Maps a unit id to the rigidbody above its torso, or to null.
        /// </summary>
        static readonly Dictionary<int, Rigidbody> chests = new Dictionary<int, Rigidbody>();

        /// <summary>
        /// Must be called again within 0.12 s to keep the twist; otherwise Apply and Drive treat it
        /// as expired.
        /// </summary>
        internal static void Set(UnitRef u, float degrees)
        {
            if (u != null) yaw[u.Id] = new KeyValuePair<float, float>(degrees, Time.time + 0.12f);
        }
        internal static Vector3 Apply(UnitRef u, Vector3 facing)
        {
            KeyValuePair<float, float> v;
            if (u == null || !yaw.TryGetValue(u.Id, out v) || Time.time > v.Value) return facing;
            return Quaternion.AngleAxis(v.Key, Vector3.up) * facing;
        }
        internal static void Clear() { yaw.Clear(); rest.Clear(); chests.Clear(); }

        /// <summary>
        /// Twists the main body and, if it is a different rigidbody, the torso's body too. The
        /// lookup is retried when nothing is cached, or when a cached null meets a torso that now
        /// exists. The cache is emptied once it passes 256 entries. With a separate chest, the main
        /// body gets 55% of the angle: 80° becomes 44° on the main body and stays 80° on the chest.
        /// </summary>
        internal static void Drive(UnitRef u, Vector3 facing, float power = 140f)
        {
            if (u == null || !u.Main) return;
            Rigidbody chest;
            if (!chests.TryGetValue(u.Id, out chest) || chest == null && u.Torso)
            {
                chest = u.Torso ? u.Torso.GetComponentInParent<Rigidbody>() : null;
                chests[u.Id] = chest;
                if (chests.Count > 256) chests.Clear();
            }
            KeyValuePair<float, float> e;
            // With no live entry, e is default, but Step ignores the target when inactive.
            bool active = yaw.TryGetValue(u.Id, out e) && Time.time <= e.Value;
            Step(u.Main, facing, active, e.Key * (chest && chest != u.Main ? 0.55f : 1f), power);
            if (chest && chest != u.Main) Step(chest, facing, active, e.Key, power);
        }

        /// <summary>
        /// While inactive, it only learns a baseline: the signed angle from facing to the flattened
        /// forward, eased 5% per call. While active, it pushes rel minus baseline toward target
        /// with torque equal to the error in radians times power, minus 14 times the yaw rate.
        /// Example: baseline 0, rel 20, target 80, power 140 and no spin give a 60° error and about
        /// 146.6. Kinematic bodies, bodies facing almost straight up or down, and bodies without a
        /// baseline get nothing.
        /// </summary>
        static void Step(Rigidbody rb, Vector3 facing, bool active, float target, float power)
        {
            if (!rb || rb.isKinematic) return;
            Vector3 fore = Vector3.ProjectOnPlane(rb.transform.forward, Vector3.up);
            if (fore.sqrMagnitude < 0.01f) return;
            float rel = Vector3.SignedAngle(facing, fore, Vector3.up);
            int key = rb.GetInstanceID();
            if (!active) { float r; rest[key] = rest.TryGetValue(key, out r) ? Mathf.LerpAngle(r, rel, 0.05f) : rel; return; }
            float baseline;
            if (!rest.TryGetValue(key, out baseline)) return;
            float err = Mathf.DeltaAngle(rel - baseline, target);
            rb.AddTorque(Vector3.up * (err * Mathf.Deg2Rad * power - rb.angularVelocity.y * 14f), ForceMode.Acceleration);
        }
        static float Smooth(float x) { x = Mathf.Clamp01(x); return x * x * (3f - 2f * x); }
    }
}
