/*
 * Turns a thrown unit into a short-lived projectile and supplies Hulk effects and tuning values.
 * Mark attaches or reuses one HulkThrown on the victim and resets its window, damage and hit set.
 * While the victim moves at 4 m/s or more, each enemy it passes is damaged and pushed once, and
 * the victim takes half that damage. HulkFx spawns impact and debris balls that share one live
 * counter, which drops through the Done callbacks of MysterioFade and HulkChip. HulkFormRules
 * holds the Hulk's balance values, with some read from config.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MarvelPrototype.GreenGoblin
{
    public sealed class HulkThrown : MonoBehaviour
    {
        /// <summary>
        /// Ids already struck during this throw; Mark seeds it with the victim's own id so the
        /// victim never hits itself.
        /// </summary>
        readonly HashSet<int> hit = new HashSet<int>();
        GUnit victim;
        GUnit source;
        float until;
        float damage;

        /// <summary>
        /// Re-marking a unit reuses its component, restarts the window and clears earlier hits.
        /// </summary>
        internal static void Mark(GUnit v, GUnit src, float seconds, float dmg)
        {
            if (v == null || !v.Unit) return;
            var d = v.Unit.GetComponent<HulkThrown>() ?? v.Unit.gameObject.AddComponent<HulkThrown>();
            d.victim = v;
            d.source = src;
            d.until = Time.time + seconds;
            d.damage = dmg;
            d.hit.Clear();
            d.hit.Add(v.Id);
        }

        void FixedUpdate()
        {
            // The component removes itself once the window ends, the victim is gone or the battle
            // is over.
            if (victim == null || !victim.Unit || Time.time > until || !GoblinWorld.InBattle)
            {
                Destroy(this);
                return;
            }
            // Below 4 m/s there is no contact damage, but the component stays until the window
            // ends.
            if (victim.Velocity.magnitude < 4f) return;
            // Uses team -1 when there is no source; the radius is 1.3 m times the victim's scale,
            // at least 1, so scale 2 gives 2.6 m.
            foreach (var o in GoblinWorld.Enemies(source != null ? source.Team : -1,
                victim.Position, 1.3f * Mathf.Max(1f, victim.Scale)).ToArray())
                if (hit.Add(o.Id))
                {
                    o.Damage(damage, victim.Velocity.normalized, source);
                    o.Push(victim.Velocity.normalized * 5f + Vector3.up * 2f, 10f);
                    // Example: damage 360 hits each new enemy for 360 and the living victim for
                    // 180 per enemy struck.
                    if (victim.Alive) victim.Damage(damage * 0.5f, Vector3.up, source);
                }
        }
    }

    /// <summary>Hulk impact and debris effects, capped at a fixed number alive at once.</summary>
    static class HulkFx
    {
        /// <summary>
        /// Effects alive now, counted up at spawn and down when each effect's Done fires.
        /// </summary>
        static int live;

        internal static void Impact(Vector3 at, float size, Vector3 dir)
        {
            // Impact is skipped only once live is above 40, so up to 41 effects can exist; Debris
            // stops spawning at 40.
            if (live > 40) return;
            var f = ScorpionFx.Ball("Hulk_Impact", new Color(0.75f, 0.7f, 0.55f, 0.5f), size * 0.4f);
            f.position = at;
            var fade = f.gameObject.AddComponent<MysterioFade>();
            fade.Begin(0.22f, size * 0.3f, size * 1.2f);
            live++;
            fade.Done = () => live--;
        }

        internal static void Debris(Vector3 at, float size, int count, Color c)
        {
            for (int i = 0; i < count && live < 40; i++)
            {
                var f = ScorpionFx.Ball("Hulk_Debris", c, 0.12f * size);
                f.position = at + Vector3.up * 0.1f;
                var hc = f.gameObject.AddComponent<HulkChip>();
                var dir = Random.insideUnitCircle;
                // Horizontal speed is up to 4 × size and upward speed 4–7 × √size; size 1.4 gives
                // up to 5.6 horizontally and about 4.7–8.3 upward.
                hc.V = new Vector3(dir.x, 0f, dir.y) * 4f * size + Vector3.up * (4f + Random.value * 3f) * Mathf.Sqrt(size);
                live++;
                hc.Done = () => live--;
            }
        }
    }

    public sealed class HulkChip : MonoBehaviour
    {
        internal Vector3 V;
        internal System.Action Done;
        float end;
        /// <summary>
        /// Each chip lives 0.8 s from its first frame.
        /// </summary>
        void Start() { end = Time.time + 0.8f; }
        void Update()
        {
            if (Time.time > end || !GoblinWorld.InBattle) { Destroy(gameObject); return; }
            // Explicit Euler step: gravity changes the velocity, then the velocity moves the chip.
            V += Physics.gravity * Time.deltaTime;
            transform.position += V * Time.deltaTime;
        }
        /// <summary>
        /// Done is cleared after it runs so the counter drops exactly once per chip.
        /// </summary>
        void OnDestroy() { if (Done != null) Done(); Done = null; }
    }

    /// <summary>
    /// Hulk balance values; part of them can be overridden from the .cfg (clamped to their range).
    /// </summary>
    static class HulkFormRules
    {
        /// <summary>
        /// Bind leaves Mass, SprintSpeed, TurnRate, the jump, grab and rage values alone, so those
        /// keep these defaults.
        /// </summary>
        internal static float Height = 3.6f;
        internal static float Mass = 2000f;
        internal static float WalkSpeed = 3.8f;
        internal static float RunSpeed = 8.6f;
        internal static float SprintSpeed = 11f;
        internal static float TurnRate = 260f;

        internal static float HookDamage = 520f;
        internal static float UppercutDamage = 600f;
        internal static float HammerDamage = 650f;
        internal static float SmashDamage = 650f;
        internal static float SmashRadius = 7f;
        internal static float ComboDamage = 330f;
        internal static float JumpCooldown = 4.4f;
        internal static float JumpMin = 9f;
        internal static float JumpMax = 30f;
        internal static float LandDamage = 480f;
        internal static float LandRadius = 6.5f;
        internal static float GrabCooldown = 4.2f;
        internal static float ThrowSpeed = 24f;
        internal static float SlamDamage = 360f;
        internal static float KnockdownImpulse = 26f;
        internal static float RageDamage = 0.35f;
        internal static float RageSpeed = 0.2f;
        internal static float RageCooldown = 0.3f;

        /// <summary>
        /// Every key sits in the "Hulk" section, and each field's current value serves as its
        /// config default.
        /// </summary>
        internal static void Bind(BepInEx.Configuration.ConfigFile c)
        {
            Height = F(c, "HeightMeters", Height, "Hulk form height in metres (new model). Banner stays MarvelPrototype's.", 2.4f, 5f);
            WalkSpeed = F(c, "WalkSpeed", WalkSpeed, "m/s.", 1f, 8f);
            RunSpeed = F(c, "RunSpeed", RunSpeed, "m/s.", 3f, 16f);
            HookDamage = F(c, "HookDamage", HookDamage, "Left/right heavy hook.", 1f, 5000f);
            UppercutDamage = F(c, "UppercutDamage", UppercutDamage, "Uppercut.", 1f, 5000f);
            HammerDamage = F(c, "OverheadDamage", HammerDamage, "Overhead hammer blow.", 1f, 5000f);
            ComboDamage = F(c, "ComboHitDamage", ComboDamage, "Each hit of the step-in combo.", 1f, 5000f);
            SmashDamage = F(c, "GroundSmashDamage", SmashDamage, "Double-fist ground smash shock wave (at the centre).", 1f, 5000f);
            SmashRadius = F(c, "GroundSmashRadius", SmashRadius, "m.", 2f, 14f);
            LandDamage = F(c, "JumpLandingDamage", LandDamage, "Landing shock wave (at the centre).", 0f, 5000f);
            LandRadius = F(c, "JumpLandingRadius", LandRadius, "m.", 2f, 14f);
            JumpCooldown = F(c, "JumpCooldown", JumpCooldown, "Seconds.", 1f, 30f);
            SlamDamage = F(c, "GrabSlamDamage", SlamDamage, "Each slam of a held enemy (Loki Slam style).", 1f, 5000f);
            ThrowSpeed = F(c, "ThrowSpeed", ThrowSpeed, "Speed of a thrown enemy, m/s.", 8f, 34f);
        }

        static float F(BepInEx.Configuration.ConfigFile c, string key, float v, string text, float lo, float hi)
        {
            // Mathf.Clamp keeps the result in [lo, hi] whatever value the config entry returns.
            return Mathf.Clamp(c.Bind("Hulk", key, v,
                new BepInEx.Configuration.ConfigDescription(text,
                new BepInEx.Configuration.AcceptableValueRange<float>(lo, hi))).Value, lo, hi);
        }
    }
}
