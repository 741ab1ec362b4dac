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
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public AudioDataLoadState loadState { get; private set; } = AudioDataLoadState.Unloaded;
        public bool LoadAudioData() { loadState = AudioDataLoadState.Loaded; return true; }

        /// <summary>A silent clip of the given length.</summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, frequency = frequency };
    }

    public sealed class AudioSource : Behaviour
    {
        private double scheduledAt = double.NaN;
        private int startSample, pausedAt = -1;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public int priority { get; set; } = 128;

        private bool Started => !double.IsNaN(scheduledAt);

        /// <summary>Playing, or scheduled to play, and not yet at the clip's end (unless it loops).</summary>
        public bool isPlaying => Started && pausedAt < 0 && clip != null && (loop || Position() < clip.samples);

        /// <summary>The play position; setting it while stopped sets where the next Play starts.</summary>
        public int timeSamples
        {
            get
            {
                if (clip == null || clip.samples == 0) return 0;
                if (pausedAt >= 0) return pausedAt;
                if (!Started) return startSample;
                long position = Position();
                return loop ? (int)(position % clip.samples) : (int)Math.Min(position, clip.samples);
            }
            set
            {
                if (pausedAt >= 0) pausedAt = value;
                else { startSample = value; if (Started) scheduledAt = AudioSettings.dspTime; }
            }
        }

        private long Position() => startSample + (long)(Math.Max(0.0, AudioSettings.dspTime - scheduledAt) * clip.frequency);

        public void Play() => PlayScheduled(AudioSettings.dspTime);
        public void PlayScheduled(double time) { scheduledAt = time; pausedAt = -1; }
        public void Stop() { scheduledAt = double.NaN; pausedAt = -1; startSample = 0; }
        public void Pause()
        {
            if (Started && pausedAt < 0) pausedAt = timeSamples;
        }
        public void UnPause()
        {
            if (pausedAt < 0) return;
            startSample = pausedAt;
            scheduledAt = AudioSettings.dspTime;
            pausedAt = -1;
        }

        /// <summary>The clips are silent, so every band is zero.</summary>
        public void GetSpectrumData(float[] samples, int channel, FFTWindow window) => Array.Clear(samples, 0, samples.Length);
    }

    public sealed class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
    }

    public sealed class AudioDistortionFilter : Behaviour
    {
        public float distortionLevel { get; set; } = 0.5f;
    }
}
