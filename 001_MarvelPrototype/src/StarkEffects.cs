/*
 * Sound and particle effects for the Stark units. Audio builds all procedural clips the first time
 * a sound plays and reuses them. Each sound gets its own temporary GameObject, which is destroyed
 * when its clip ends. Static Active counters cap how many voices, bursts and traces exist at once:
 * each component raises its counter when it starts and lowers it on destroy. No effect spawns
 * outside battle, and voices and traces also remove themselves when battle ends.
 */
using System;
using System.Linq;
using UnityEngine;

namespace MarvelPrototype {
    internal static class StarkEffects {
        private static AudioClip[] sounds;
        internal static void Audio(StarkSound kind, Vector3 point, float volume = .5f) {
            if (!World.InBattle || StarkVoice.Active >= 32) return;
            if (sounds == null) {
                sounds = new AudioClip[6];
                // Clips are indexed by the StarkSound value cast to int, so kinds 0 through 5 are
                // built together.
                for (int i = 0; i < 6; i++) sounds[i] = Make((StarkSound)i);
            }
            var go = new GameObject("Marvel_Stark_" + kind + "_Sound") { transform = { position = point } };
            go.AddComponent<StarkVoice>();
            var source = go.AddComponent<AudioSource>();
            source.clip = sounds[(int)kind]; source.spatialBlend = 1; source.volume = volume;
            source.minDistance = 3; source.maxDistance = 32; source.rolloffMode = AudioRolloffMode.Linear; source.Play();
            // The object is destroyed .1 s after the clip ends; StarkVoice also removes it early
            // if battle ends.
            UnityEngine.Object.Destroy(go, source.clip.length + .1f);
        }

        // 22.05kHz Mono-/Short-Einzelclips; der aktive Sample-Puffer bei 32
        // und ihre Lebensräume sind hart begrenzt. Alle Clips werden im ganzen Spiel
        // wiederverwendet und mit Plugin-Zeitbereichsende entladen.
        private static AudioClip Make(StarkSound kind) {
            const int rate = 22050;
            // The sample count is rate times duration, truncated: a 1.05 s Deploy clip has 23152
            // samples.
            float dur = kind == StarkSound.Deploy ? 1.05f : kind == StarkSound.Beam ? .65f : kind == StarkSound.Buster ? 1.2f : .24f;
            float[] data = new float[(int)(rate * dur)];
            // The seed depends only on the kind, so each clip sounds the same every time it is
            // built.
            System.Random rng = new System.Random(360 + (int)kind);
            float low = 0;
            for (int i = 0; i < data.Length; i++) {
                float t = i / (float)rate, p = t / dur;
                float noise = (float)(rng.NextDouble() * 2 - 1);
                // A one-pole low-pass of the noise adds a softer rumble under the tone.
                low = low * .9f + noise * .1f;
                // The envelope rises to full within about 15 ms (t*65 reaches 1) and then falls
                // quadratically to silence at the clip's end.
                float env = Mathf.Min(1, t * 65) * Mathf.Pow(1 - p, 2);
                // Deploy sweeps up from 250 to 1300 Hz; Repulsor and Beam sweep down from 750 to
                // 350 Hz.
                float hz = kind == StarkSound.Deploy ? 250 + 1050 * p : kind == StarkSound.Repulsor ? 750 - 400 * p : kind == StarkSound.Beam ? 750 - 400 * p : kind == StarkSound.Missile ? 190 : 60;
                data[i] = Mathf.Clamp((Mathf.Sin(t * hz * 6.2831853f) * .22f + low * .17f + noise * (kind == StarkSound.Missile ? .09f : .025f)) * env, -.5f, .5f);
            }
            AudioClip clip = AudioClip.Create("Stark_Authored_" + kind, data.Length, 1, rate, false);
            clip.SetData(data, 0);
            return clip;
        }
        internal static void Nano(Vector3 point, float size, bool big = false) {
            if (!World.InBattle || StarkBurst.Active >= 36) return;
            var burst = new GameObject(big ? "Marvel_Buster_AssemblyDust" : "Marvel_Nanotech_Motes") { transform = { position = point } }.AddComponent<StarkBurst>();
            burst.Begin(size, .38f, big ? 14 : 8, false);
        }
        internal static void Impact(Vector3 point, float size, bool big = false) {
            if (StarkBurst.Active >= 36 || !World.InBattle) return;
            var burst = new GameObject("Marvel_Stark_Impact") { transform = { position = point } }.AddComponent<StarkBurst>();
            burst.Begin(size, big ? .55f : .26f, big ? 18 : 8, true);
            Audio(StarkSound.Impact, point, big ? .7f : .3f);
        }
        internal static void Trace(Vector3 a, Vector3 b, float width = .055f, float ttl = .1f) {
            if (World.InBattle && StarkTrace.Active < 60) {
                new GameObject("Marvel_Stark_FiniteEnergyTrace").AddComponent<StarkTrace>().Begin(a, b, width, ttl);
            }
        }
        /// <summary>
        /// Clearing the cache makes the next Audio call rebuild every clip.
        /// </summary>
        internal static void Release() {
            if (sounds != null) foreach (AudioClip clip in sounds) if (clip) UnityEngine.Object.Destroy(clip);
            sounds = null;
        }
    }
    public sealed class StarkVoice : MonoBehaviour {
        /// <summary>
        /// Counts live sound objects; StarkEffects.Audio refuses new sounds at 32.
        /// </summary>
        internal static int Active;
        void Awake() { Active++; }
        void Update() { if (!World.InBattle) UnityEngine.Object.Destroy(gameObject); }
        void OnDestroy() { Active = Math.Max(0, Active - 1); }
    }
    public sealed class StarkTrace : MonoBehaviour {
        internal static int Active;
        LineRenderer line; float end, width, start, ttl;
        internal void Begin(Vector3 a, Vector3 b, float size, float seconds) {
            StarkAssets.Ensure();
            Active++;
            // The lifetime is clamped to between .04 and .35 s.
            start = Time.time; ttl = Mathf.Clamp(seconds, .04f, .35f);
            end = start + ttl; width = size;
            line = gameObject.AddComponent<LineRenderer>();
            line.sharedMaterial = StarkAssets.Beam; line.positionCount = 2;
            line.SetPosition(0, a); line.SetPosition(1, b);
            line.widthMultiplier = width; line.numCapVertices = 4;
        }
        void Update() {
            if (!World.InBattle || Time.time >= end) { UnityEngine.Object.Destroy(gameObject); return; }
            // Width shrinks linearly to zero: with a .1 s lifetime, .05 s after the start it is
            // half the given width.
            if (line) line.widthMultiplier = width * Mathf.Clamp01((end - Time.time) / ttl);
        }
        void OnDestroy() {
            // Only a trace whose Begin ran, and so raised the counter, lowers it.
            if (line) Active = Math.Max(0, Active - 1);
        }
    }
}
