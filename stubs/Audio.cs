// Stand-in for Unity's engine, not the engine itself: audio without a sound card. Sources keep their
// playing state against AudioSettings.dspTime; clips are silent placeholders with a name and a length.
using System;

namespace UnityEngine
{
    public static class AudioSettings
    {
        /// <summary>Advances 1/60 s per frame.</summary>
        public static double dspTime { get; internal set; }
        public static int outputSampleRate => 48000;
    }

    public enum AudioDataLoadState { Unloaded, Loading, Loaded, Failed }
    public enum FFTWindow { Rectangular, Triangle, Hamming, Hanning, Blackman, BlackmanHarris }

    public sealed class AudioClip : Object
    {
        public int frequency { get; private set; }
        public int samples { get; private set; }
        public int channels { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public AudioDataLoadState loadState { get; private set; } = AudioDataLoadState.Unloaded;
        public bool LoadAudioData() { loadState = AudioDataLoadState.Loaded; return true; }

        /// <summary>A silent clip of the given length.</summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency };
    }

    public sealed class AudioSource : Behaviour
    {
        private double startDsp = double.NaN;
        private int pausedAt = -1;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public int priority { get; set; } = 128;

        private int Frequency => clip != null ? clip.frequency : 0;

        /// <summary>Playing, or scheduled to play, and not yet at the clip's end (unless it loops).</summary>
        public bool isPlaying
        {
            get
            {
                if (double.IsNaN(startDsp) || pausedAt >= 0 || clip == null) return false;
                if (loop) return true;
                return AudioSettings.dspTime - startDsp < clip.length;
            }
        }

        public int timeSamples
        {
            get
            {
                if (clip == null || clip.samples == 0) return 0;
                if (pausedAt >= 0) return pausedAt;
                if (double.IsNaN(startDsp)) return 0;
                long played = (long)(Math.Max(0.0, AudioSettings.dspTime - startDsp) * Frequency);
                return loop ? (int)(played % clip.samples) : (int)Math.Min(played, clip.samples);
            }
            set
            {
                if (pausedAt >= 0) pausedAt = value;
                else if (!double.IsNaN(startDsp)) startDsp = AudioSettings.dspTime - (double)value / Math.Max(1, Frequency);
            }
        }

        public float time => Frequency > 0 ? (float)timeSamples / Frequency : 0f;

        public void Play() { startDsp = AudioSettings.dspTime; pausedAt = -1; }
        public void PlayScheduled(double time) { startDsp = time; pausedAt = -1; }
        public void PlayOneShot(AudioClip oneShot) { }
        public void Stop() { startDsp = double.NaN; pausedAt = -1; }
        public void Pause()
        {
            if (!double.IsNaN(startDsp) && pausedAt < 0) pausedAt = timeSamples;
        }
        public void UnPause()
        {
            if (pausedAt < 0) return;
            startDsp = AudioSettings.dspTime - (double)pausedAt / Math.Max(1, Frequency);
            pausedAt = -1;
        }

        /// <summary>The clips are silent, so every band is zero.</summary>
        public void GetSpectrumData(float[] samples, int channel, FFTWindow window) => Array.Clear(samples, 0, samples.Length);
    }

    public sealed class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
        public float lowpassResonanceQ { get; set; } = 1f;
    }

    public sealed class AudioDistortionFilter : Behaviour
    {
        public float distortionLevel { get; set; } = 0.5f;
    }
}
