/*
 * Finds particle-effect prefabs the game already has loaded, keeps disabled, stripped copies of
 * the best match for each GoblinFx kind, and spawns effects from them. When a kind has no match,
 * or the caller asks for its own effect, it builds a simple particle system instead. Scan scores
 * candidate names against per-kind word lists and reruns at most once a minute. Spawn calls Scan
 * first, then instantiates, attaches GoblinFxLife and plays the particle systems. GoblinFxLife
 * keeps a shared live counter current so Spawn can refuse new effects at 80, and Clear drops the
 * templates so the next Spawn rescans at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MarvelPrototype.GreenGoblin
{
    internal static class GoblinVfx
    {
        private static readonly Dictionary<GoblinFx, Template> templates = new Dictionary<GoblinFx, Template>();
        /// <summary>
        /// Indexed by the GoblinFx value cast to int, so each row must line up with its kind;
        /// earlier words in a row score higher.
        /// </summary>
        private static readonly string[][] words =
        {
            new[] { "explosionbomb", "explosiongrenade", "bombexplosion", "explosion", "explo" },
            new[] { "smoke" },
            new[] { "fire", "flame" }
        };
        /// <summary>
        /// A candidate whose normalised name contains any of these is skipped for every kind.
        /// </summary>
        private static readonly string[] avoid =
        {
            "heal", "ice", "implosion", "soul", "lightning", "zeus", "firework", "confetti",
            "blood", "water", "gas", "necromancer", "reaper", "time", "dark", "heart", "cupid",
            "magnet", "thrown", "candle", "weapon", "projectile", "arrow"
        };
        private static bool scanned;
        private static float nextScan;
        private static int live;

        private sealed class Template
        {
            internal GameObject Root;
            internal string Source;
            internal int Frame;
        }

        private static void Scan()
        {
            // Unscaled time keeps the one-minute throttle working while the game is paused or
            // slowed.
            if (scanned && Time.unscaledTime < nextScan) return;
            scanned = true;
            nextScan = Time.unscaledTime + 60f;
            Dictionary<GoblinFx, KeyValuePair<int, GameObject>> best = new Dictionary<GoblinFx, KeyValuePair<int, GameObject>>();
            foreach (GameObject go in Resources.FindObjectsOfTypeAll<GameObject>())
            {
                // Only root objects outside any scene are kept, which leaves loaded prefabs and
                // assets; the mod's own Goblin_ and Marvel_ objects are excluded so its copies
                // never become candidates.
                if (!go || go.scene.IsValid() || go.transform.parent || go.name.StartsWith("Goblin_") || go.name.StartsWith("Marvel_")) continue;
                ParticleSystem[] particles = go.GetComponentsInChildren<ParticleSystem>(true);
                // Objects without particles, or with more than 24 systems, are skipped; heavy
                // effects also lose a point per system below.
                if (particles.Length == 0 || particles.Length > 24) continue;
                // Anything holding a unit component or a Rigidbody is skipped so whole units and
                // physical projectiles are never used as effects.
                if (GoblinWorld.UnitType != null && go.GetComponentInChildren(GoblinWorld.UnitType, true)) continue;
                if (go.GetComponentInChildren<Rigidbody>(true)) continue;
                string name = go.name.ToLowerInvariant().Replace(" ", "").Replace("_", "");
                if (avoid.Any(a => name.Contains(a))) continue;
                foreach (GoblinFx kind in Enum.GetValues(typeof(GoblinFx)))
                {
                    string[] expected = words[(int)kind];
                    int score = 0;
                    for (int i = 0; i < expected.Length; i++)
                        if (name.Contains(expected[i])) score = Math.Max(score, 50 - i * 6);
                    if (score == 0) continue;
                    // Non-explosion kinds lose 20 for names that mention explosions, so
                    // "fireexplosion" scores 50 - 20 = 30 for Fire before the particle penalty.
                    if (kind != GoblinFx.Explosion && name.Contains("explo")) score -= 20;
                    score -= particles.Length;
                    KeyValuePair<int, GameObject> current;
                    if (!best.TryGetValue(kind, out current) || score > current.Key) best[kind] = new KeyValuePair<int, GameObject>(score, go);
                }
            }
            foreach (KeyValuePair<GoblinFx, KeyValuePair<int, GameObject>> selected in best)
            {
                Template old;
                // A live template copied from a prefab with the same name is kept rather than
                // cloned again.
                if (templates.TryGetValue(selected.Key, out old) && old.Root && old.Source == selected.Value.Value.name) continue;
                if (old != null && old.Root) UnityEngine.Object.Destroy(old.Root);
                // Clone while disabled so any stale native runtime does not hear its prefab load.
                GameObject gate = new GameObject("Goblin_NativeTemplate_Gate");
                gate.SetActive(false);
                try
                {
                    GameObject root = UnityEngine.Object.Instantiate(selected.Value.Value, gate.transform, false);
                    root.name = "Goblin_NativeTemplate_" + selected.Key;
                    foreach (MonoBehaviour m in root.GetComponentsInChildren<MonoBehaviour>(true))
                        if (m) { m.enabled = false; UnityEngine.Object.Destroy(m); }
                    foreach (Collider c in root.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.Destroy(c);
                    foreach (AudioSource a in root.GetComponentsInChildren<AudioSource>(true)) a.playOnAwake = false;
                    // Deactivated before leaving the inactive gate so the template stays inactive
                    // once it is a root.
                    root.SetActive(false);
                    root.transform.SetParent(null, false);
                    UnityEngine.Object.DontDestroyOnLoad(root);
                    // Frame records when the copy was made; Spawn will not clone it until a later
                    // frame.
                    templates[selected.Key] = new Template { Root = root, Source = selected.Value.Value.name, Frame = Time.frameCount };
                    GoblinPlugin.Log("GOBLIN_NATIVE_VFX " + selected.Key + " = " + selected.Value.Value.name + " (score " + selected.Value.Key + ")");
                }
                finally { UnityEngine.Object.Destroy(gate); }
            }
            foreach (GoblinFx kind in Enum.GetValues(typeof(GoblinFx)))
                if (!templates.ContainsKey(kind))
                    GoblinPlugin.WarnOnce("vfx_" + kind, "No loaded native " + kind + " particle prefab; Goblin uses its built-in particle fallback for it.");
        }

        /// <summary>
        /// Returns null for a non-finite position or when 80 effects are already alive; otherwise
        /// the caller gets an active, playing object.
        /// </summary>
        internal static GameObject Spawn(GoblinFx kind, Vector3 at, float scale, float seconds, Transform follow = null, bool own = false)
        {
            if (!GoblinRules.Finite(at) || live >= 80) return null;
            Scan();
            Template template;
            GameObject fx;
            // Object.Destroy acts at the end of the frame, so a template made this frame still
            // carries the components queued for removal; until the next frame, Spawn uses the
            // fallback instead.
            if (!own && templates.TryGetValue(kind, out template) && template.Root && Time.frameCount > template.Frame)
            {
                fx = UnityEngine.Object.Instantiate(template.Root, at, Quaternion.identity);
                fx.name = "Goblin_Fx_" + kind;
                // The template path clamps scale to 0.1–6, while the fallback receives the raw
                // scale.
                fx.transform.localScale = template.Root.transform.localScale * Mathf.Clamp(scale, .1f, 6f);
            }
            else fx = Fallback(kind, at, scale);
            // worldPositionStays keeps the effect where it was spawned while it follows the
            // target.
            if (follow) fx.transform.SetParent(follow, true);
            fx.AddComponent<GoblinFxLife>().Begin(seconds);
            fx.SetActive(true);
            foreach (ParticleSystem s in fx.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule m = s.main;
                // Effects meant to last longer than 3 s are set to loop so they keep emitting
                // until GoblinFxLife removes them.
                if (seconds > 3f) m.loop = true;
                s.Play(true);
            }
            return fx;
        }

        private static GameObject Fallback(GoblinFx kind, Vector3 at, float scale)
        {
            GameObject go = new GameObject("Goblin_Fx_" + kind + "_Fallback");
            // Built inactive and stopped with particles cleared, so nothing emits with default
            // settings before the modules below are set.
            go.SetActive(false);
            go.transform.position = at;
            ParticleSystem s = go.AddComponent<ParticleSystem>();
            s.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule m = s.main;
            m.loop = kind != GoblinFx.Explosion;
            m.duration = 1f;
            m.simulationSpace = ParticleSystemSimulationSpace.World;
            m.maxParticles = 60;
            m.startLifetime = kind == GoblinFx.Fire ? .55f : kind == GoblinFx.Explosion ? .55f : 1.6f;
            m.startSpeed = kind == GoblinFx.Explosion ? 6 * scale : 1.2f * scale;
            m.startSize = (kind == GoblinFx.Smoke ? .6f : .45f) * scale;
            m.startColor = kind == GoblinFx.Fire ? new Color(1, .55f, .12f, .9f)
                : kind == GoblinFx.Explosion ? new Color(.75f, 1f, .25f, .95f)
                : new Color(.25f, .25f, .25f, .5f);
            ParticleSystem.EmissionModule e = s.emission;
            // The explosion emits nothing continuously; its only output is the single burst of 40
            // particles at time 0, and it does not loop.
            e.rateOverTime = kind == GoblinFx.Fire ? 22 : kind == GoblinFx.Smoke ? 14 : 0;
            if (kind == GoblinFx.Explosion) e.SetBursts(new[] { new ParticleSystem.Burst(0f, 40) });
            ParticleSystem.ShapeModule sh = s.shape;
            sh.shapeType = ParticleSystemShapeType.Sphere;
            sh.radius = .15f * scale;
            ParticleSystemRenderer r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = GoblinAssets.Glow();
            r.renderMode = ParticleSystemRenderMode.Billboard;
            if (kind == GoblinFx.Explosion)
            {
                // A short green light goes with the explosion, and GoblinFlash fades it out.
                Light l = go.AddComponent<Light>();
                l.type = LightType.Point;
                l.color = new Color(.7f, 1f, .3f);
                l.range = 6 * scale;
                l.intensity = 4f;
                go.AddComponent<GoblinFlash>();
            }
            return go;
        }

        /// <summary>
        /// Never goes below zero, even if decrements outnumber increments.
        /// </summary>
        internal static void Count(int delta) { live = Math.Max(0, live + delta); }

        /// <summary>
        /// Resetting scanned makes the next Scan run right away instead of waiting for the
        /// one-minute throttle.
        /// </summary>
        internal static void Clear()
        {
            foreach (Template t in templates.Values)
                if (t.Root) UnityEngine.Object.Destroy(t.Root);
            templates.Clear();
            scanned = false;
        }
    }

    public sealed class GoblinFxLife : MonoBehaviour
    {
        private float end;
        private bool counted;
        /// <summary>
        /// Lifetime is clamped to 0.05–20 s; starting the life here is what adds the effect to the
        /// live count.
        /// </summary>
        internal void Begin(float seconds) { end = Time.time + Mathf.Clamp(seconds, 0.05f, 20f); GoblinVfx.Count(1); counted = true; }
        private void Update()
        {
            // Effects are also removed as soon as the battle ends, whatever time they have left.
            if (!GoblinWorld.InBattle || Time.time >= end) Destroy(gameObject);
        }
        /// <summary>
        /// The counted flag makes the live count drop once, and only if Begin ran.
        /// </summary>
        private void OnDestroy() { if (counted) GoblinVfx.Count(-1); counted = false; }
    }

    public sealed class GoblinFlash : MonoBehaviour
    {
        private Light l;
        private float start;
        private void Awake() { l = GetComponent<Light>(); start = Time.time; }
        /// <summary>
        /// Falls from 4 at 14 per second, reaching zero about 0.29 s (4 / 14) after Awake.
        /// </summary>
        private void Update() { if (l) l.intensity = Mathf.Max(0f, 4f - (Time.time - start) * 14f); }
    }
}
