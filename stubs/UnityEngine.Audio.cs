// Stand-in for Unity's audio: AudioClip keeps its samples; AudioSource keeps its clip, volume,
// pitch and its play, pause and stop state. No sound is output.
using System;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        float[] data = new float[0];
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency == 0 ? 0 : (float)samples / frequency;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0) throw new ArgumentException("Length, channels and frequency must be positive.");
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        }
        public bool SetData(float[] values, int offsetSamples)
        {
            if (offsetSamples < 0 || offsetSamples * channels + values.Length > data.Length) return false;
            Array.Copy(values, 0, data, offsetSamples * channels, values.Length);
            return true;
        }
        public bool GetData(float[] values, int offsetSamples)
        {
            if (offsetSamples < 0 || offsetSamples * channels + values.Length > data.Length) return false;
            Array.Copy(data, offsetSamples * channels, values, 0, values.Length);
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1, pitch = 1, spatialBlend;
        public bool loop, playOnAwake = true;
        bool playing, paused;
        float startedAt;
        /// <summary>True while playing and not paused; a clip that is not looped ends after its length.</summary>
        public bool isPlaying => playing && !paused && clip != null && (loop || (Time.unscaledTime - startedAt) * Mathf.Abs(pitch) < clip.length);
        public bool isPaused => paused;
        public void Play() { playing = true; paused = false; startedAt = Time.unscaledTime; }
        public void Stop() { playing = false; paused = false; }
        public void Pause() { if (playing) paused = true; }
        /// <summary>
        /// Unpausing here leaves startedAt where Play set it, so in isPlaying the time spent paused
        /// still counts toward a clip's end. Unity instead resumes a paused source from the
        /// position where it stopped.
        /// </summary>
        public void UnPause() { paused = false; }
        void Awake() { if (playOnAwake && clip != null) Play(); }
    }
}
