// Stand-in for Unity's audio (clips keep their samples; sources play on the game clock, silently): see README.
namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }

    public class AudioClip : Object
    {
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length { get { return (float)samples / frequency; } }
        internal float[] data;

        /// <summary>
        /// stream is ignored here, so every clip holds all its samples in memory.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            System.Array.Copy(data, 0, this.data, offsetSamples * channels, System.Math.Min(data.Length, this.data.Length - offsetSamples * channels));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f;
        public bool loop;
        public float spatialBlend;
        public float dopplerLevel = 1f;
        public bool bypassEffects;
        public AudioRolloffMode rolloffMode;
        float startTime;
        bool playing;

        /// <summary>
        /// Nothing is heard. Play only records a start time on Time.time, and isPlaying and time
        /// are worked out from that start time.
        /// </summary>
        public void Play()
        {
            Play(0);
        }

        // delay is in samples at 44.1 kHz, as in Unity.
        public void Play(ulong delay)
        {
            startTime = Time.time + delay / 44100f;
            playing = clip != null;
        }

        public void Stop()
        {
            playing = false;
        }

        public bool isPlaying
        {
            get { return playing && (loop || Time.time - startTime < clip.length); }
        }

        public float time
        {
            get
            {
                if (!isPlaying || Time.time < startTime)
                {
                    return 0f;
                }
                return loop ? (Time.time - startTime) % clip.length : Time.time - startTime;
            }
        }

        public static void PlayClipAtPoint(AudioClip clip, Vector3 position)
        {
            PlayClipAtPoint(clip, position, 1f);
        }

        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume)
        {
            GameObject go = new GameObject("One shot audio");
            go.transform.position = position;
            AudioSource source = go.AddComponent<AudioSource>();
            source.clip = clip;
            source.volume = volume;
            source.spatialBlend = 1f;
            source.Play();
            Destroy(go, clip.length);
        }
    }
}
