// Stand-in for UnityEngine's AudioClip (samples kept in a float[]) and AudioSource (settings, and Play/Stop as a
// stretch of game time); nothing is heard.
using System;

// The plug-in imports this namespace; the mixer group is its one type here.
namespace UnityEngine.Audio
{
    public sealed class AudioMixerGroup : Object { }
}

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear }

    public sealed class AudioClip : Object
    {
        float[] data = new float[0];
        int sampleCount, channelCount = 1, rate = 44100;

        AudioClip() { }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, sampleCount = lengthSamples, channelCount = channels, rate = frequency, data = new float[lengthSamples * channels] };
        }

        public float length { get { return rate > 0 ? (float)sampleCount / rate : 0f; } }

        // offsetSamples counts sample frames; the data is interleaved by channel.
        public bool SetData(float[] samples, int offsetSamples)
        {
            if (samples == null) return false;
            int start = offsetSamples * channelCount;
            Array.Copy(samples, 0, data, start, Math.Min(samples.Length, data.Length - start));
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        // Game time at which the clip started by Play has finished (clip length / pitch).
        internal float playingUntil = float.NegativeInfinity;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public bool playOnAwake { get; set; } = true;

        public void Play()
        {
            if (clip == null) return;
            playingUntil = Time.time + clip.length / Math.Max(Math.Abs(pitch), 1e-6f);
        }
        public void PlayOneShot(AudioClip clip) { PlayOneShot(clip, 1f); }
        public void PlayOneShot(AudioClip clip, float volumeScale) { }
        public void Stop() { playingUntil = float.NegativeInfinity; }
    }
}
