// Stand-in for Unity's AudioClip: keeps its samples; length is samples / frequency.
namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        internal float[] data = new float[0];
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? samples / (float)frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip
            {
                name = name, samples = lengthSamples, channels = channels, frequency = frequency,
                data = new float[Mathf.Max(0, lengthSamples * channels)]
            };

        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0) return false;
            int start = offsetSamples * channels;
            if (start > this.data.Length) return false;
            System.Array.Copy(data, 0, this.data, start, Mathf.Min(data.Length, this.data.Length - start));
            return true;
        }

        public bool LoadAudioData() => true;
    }
}
