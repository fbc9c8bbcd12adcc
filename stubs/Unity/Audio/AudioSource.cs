// Stand-in for Unity's AudioSource, AudioListener, AudioLowPassFilter and UnityEngine.Audio's
// AudioMixerGroup: they keep their settings and play nothing; isPlaying is true from Play until Stop.
namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f;
        public float pitch = 1f;
        public bool loop;
        public bool playOnAwake = true;
        public bool ignoreListenerPause;
        public float spatialBlend;
        public AudioRolloffMode rolloffMode = AudioRolloffMode.Logarithmic;
        public float minDistance = 1f;
        public float maxDistance = 500f;
        public float dopplerLevel = 1f;
        public int priority = 128;
        public Audio.AudioMixerGroup outputAudioMixerGroup;
        public float time;
        internal AudioClip lastOneShot;

        public bool isPlaying { get; private set; }

        /// <summary>
        /// In Unity a clip that is not looping ends and isPlaying turns false. Here isPlaying stays
        /// true until Stop, however long the clip is.
        /// </summary>
        public void Play() { if (clip) isPlaying = true; }
        public void Stop() { isPlaying = false; time = 0f; }
        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
        public void PlayOneShot(AudioClip clip, float volumeScale) { if (clip) lastOneShot = clip; }
    }

    public sealed class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
        public static bool pause { get; set; }
    }

    public sealed class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency = 5000f;
    }
}
