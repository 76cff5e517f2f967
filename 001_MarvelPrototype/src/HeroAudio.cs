/*
 * Plays short sound effects made from code at world positions during battle. The first Play builds
 * and caches one mono 22050 Hz clip for every HeroSound value. Each Play then spawns a temporary
 * object with an AudioSource, which is destroyed shortly after its clip ends. Sounds are skipped
 * outside battle, at non-finite points, and while HulkAudioVoice.Active is 48 or more. Release
 * destroys the cached clips so the next Play rebuilds them.
 */
using System;
using UnityEngine;

namespace MarvelPrototype
{
    internal static class HeroAudio
    {
        static AudioClip[] clips;
        internal static void Play(HeroSound sound, Vector3 point, float volume = .55f, float pitch = 1)
        {
            if (!World.InBattle || HulkAudioVoice.Active >= 48 || !HulkCombat.Finite(point)) return;
            if (clips == null)
            {
                var all = (HeroSound[])Enum.GetValues(typeof(HeroSound));
                // clips[i] holds the clip made for the sound whose numeric value is i, which
                // matches the lookup by (int)sound below.
                clips = new AudioClip[all.Length]; for (int i = 0; i < all.Length; i++) clips[i] = Make((HeroSound)i);
            }
            var go = new GameObject("Marvel_Hero_" + sound + "_Audio") { transform = { position = point } };
            go.AddComponent<HulkAudioVoice>();
            var source = go.AddComponent<AudioSource>();
            // Pitch is clamped to .5–2, and the sound is fully 3D.
            source.clip = clips[(int)sound]; source.volume = volume; source.pitch = Mathf.Clamp(pitch, .5f, 2f); source.spatialBlend = 1;
            // Awaken and VenomRoar can be heard up to 55 units away; all other sounds reach 30,
            // with linear falloff.
            source.minDistance = 3; source.maxDistance = sound == HeroSound.Awaken || sound == HeroSound.VenomRoar ? 55 : 30;
            source.rolloffMode = AudioRolloffMode.Linear;
            // The lifetime is divided by pitch because a higher pitch plays faster. A 1.8 s clip
            // at pitch 2 lasts .9 s, plus a .12 s margin.
            source.Play(); UnityEngine.Object.Destroy(go, source.clip.length / source.pitch + .12f);
        }
        static AudioClip Make(HeroSound s)
        {
            // Each sound's length in seconds; any sound not listed lasts .26 s.
            float dur = s == HeroSound.VenomRoar ? 1.6f : s == HeroSound.Awaken ? 1.8f : s == HeroSound.Rewind ? 1.1f : s == HeroSound.Growl ? .9f : s == HeroSound.Flutter ? .7f : s == HeroSound.Portal ? .8f : s == HeroSound.Shield ? .45f : s == HeroSound.Snikt ? .32f : .26f;
            // Sample count is 22050 × duration, for example 5733 for .26 s. The seed depends on
            // the sound, so each clip's noise is the same on every build.
            int n = (int)(22050 * dur); var a = new float[n]; var rnd = new System.Random(907 + (int)s);
            float filt = 0, filt2 = 0;
            for (int i = 0; i < n; i++)
            {
                // t is time in seconds and p is progress from 0 to 1. filt is slow low-passed
                // noise, filt2 a faster one, and white minus filt2 leaves the high-frequency hiss.
                float t = (float)i / 22050, p = t / dur, white = (float)(rnd.NextDouble() * 2 - 1); filt = filt * .93f + white * .07f; filt2 = filt2 * .6f + white * .4f;
                float s2;
                switch (s)
                {
                    case HeroSound.Snikt:
                        // Ramps up over the first 1/400 s and decays with (1-p)^2.2. The first 12%
                        // is boosted 1.4 times, with a rising tone over the hiss.
                        float env = Mathf.Min(1, t * 400) * Mathf.Pow(1 - p, 2.2f); s2 = (Mathf.Sin(6.2831855f * (2400 + 3200 * p) * t) * .18f + Mathf.Sin(6.2831855f * 5100 * t) * .06f + (white - filt2) * .22f) * env * (p < .12f ? 1.4f : 1f); break;
                    case HeroSound.Slash: s2 = ((white - filt2) * .32f + Mathf.Sin(6.2831855f * (900 - 600 * p) * t) * .05f) * Mathf.Min(1, t * 120) * Mathf.Pow(1 - p, 2.5f); break;
                    case HeroSound.Growl:
                        // The phase 105t - 12t² gives a pitch of 105 - 24t Hz. It starts at 105 Hz
                        // and falls to about 83 Hz by the end at .9 s.
                        float growl = 6.2831855f * (105 * t - 12 * t * t);
                        s2 = (Mathf.Sin(growl) * .22f + Mathf.Sin(growl * 2.03f) * .12f + filt * .6f) * (.7f + .3f * Mathf.Sin(t * 37)) * Mathf.Min(1, t * 25) * Mathf.Pow(1 - p, 1.3f);
                        break;
                    case HeroSound.VenomRoar:
                        float roar = 6.2831855f * (58 * t - 6 * t * t);
                        s2 = (Mathf.Sin(roar) * .25f + Mathf.Sin(roar * 1.51f) * .14f + Mathf.Sin(roar * 3.1f) * .05f + filt * .9f + white * .1f) * (.7f + .3f * Mathf.Sin(t * 23)) * Mathf.Min(1, t * 18) * Mathf.Pow(1 - p, 1.1f);
                        break;
                    case HeroSound.Bite: s2 = (filt * .9f + Mathf.Sin(6.2831855f * 140 * t) * .2f) * Mathf.Min(1, t * 300) * Mathf.Pow(1 - p, 3); break;
                    case HeroSound.Shield: s2 = (Mathf.Sin(6.2831855f * 660 * t) * .12f + Mathf.Sin(6.2831855f * 990 * t) * .09f + Mathf.Sin(6.2831855f * 1320 * t * (1 + .02f * Mathf.Sin(t * 40))) * .06f) * Mathf.Min(1, t * 80) * Mathf.Pow(1 - p, 1.6f); break;
                    case HeroSound.Rewind: s2 = Mathf.Sin(p * Mathf.PI) * (Mathf.Sin(6.2831855f * (1200 * (1 - p) + 200) * t) * .1f + (white - filt2) * .1f * (1 - p) + Mathf.Sin(6.2831855f * 90 * t) * .08f); break;
                    case HeroSound.Portal: s2 = (Mathf.Min(1, t * 20) * Mathf.Pow(1 - p, 1.4f)) * ((white - filt2) * .18f * Mathf.Abs(Mathf.Sin(t * 60)) + Mathf.Sin(6.2831855f * (300 + 400 * p) * t) * .08f); break;
                    case HeroSound.Flutter: s2 = Mathf.Sin(p * Mathf.PI) * (white * .1f * Mathf.Abs(Mathf.Sin(t * 95)) + Mathf.Sin(6.2831855f * 1800 * t) * .02f); break;
                    case HeroSound.Whip: s2 = ((white - filt2) * .25f + Mathf.Sin(6.2831855f * (2000 - 1600 * p) * t) * .1f) * Mathf.Min(1, t * 200) * Mathf.Pow(1 - p, 2); break;
                    default:
                        float arg = 6.2831855f * (220 * t + 80 * t * t);
                        s2 = (Mathf.Sin(arg) * .14f + Mathf.Sin(arg * 1.5f) * .1f + Mathf.Sin(arg * 2) * .07f + filt * .3f) * Mathf.Min(1, t * 10) * Mathf.Pow(1 - p, .9f); break;
                }
                // Every sample is clamped to ±.75.
                a[i] = Mathf.Clamp(s2, -.75f, .75f);
            }
            // The clip is not streamed; all samples are copied in at once.
            var clip = AudioClip.Create("Marvel_Authored_" + s, n, 1, 22050, false); clip.SetData(a, 0); return clip;
        }
        internal static void Release() { if (clips != null) foreach (var clip in clips) if (clip) UnityEngine.Object.Destroy(clip); clips = null; }
    }
}
