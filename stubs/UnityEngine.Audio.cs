// Stand-in for the host engine's audio clip: a plain holder of the samples the plug-in uploads.
namespace UnityEngine {
    public sealed class AudioClip : Object {
        float[] data = new float[0];
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) {
            // A non-positive length, channel count or frequency gives null in this stub, whereas
            // Unity throws an ArgumentException.
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0) return null;
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        }
        public bool SetData(float[] samples, int offsetSamples) {
            if (samples == null || offsetSamples < 0 || offsetSamples * channels + samples.Length > data.Length) return false;
            System.Array.Copy(samples, 0, data, offsetSamples * channels, samples.Length);
            return true;
        }
        public bool GetData(float[] samples, int offsetSamples) {
            if (samples == null || offsetSamples < 0 || offsetSamples * channels >= data.Length) return false;
            System.Array.Copy(data, offsetSamples * channels, samples, 0, System.Math.Min(samples.Length, data.Length - offsetSamples * channels));
            return true;
        }
    }
}
