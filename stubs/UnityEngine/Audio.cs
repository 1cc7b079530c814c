/*
 * Stand-in for Unity's audio (AudioClip, AudioSource, AudioSettings): clips keep their samples and
 * sources their settings and whether they play; Engine's audio step calls OnAudioFilterRead beside
 * a playing source each frame. Nothing is heard: there is no audio device here.
 */
namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear }

    public sealed class AudioSettings
    {
        public static int outputSampleRate { get { return 48000; } }
    }

    public sealed class AudioClip : Object
    {
        private float[] _data;
        private int _channels, _frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, _data = new float[lengthSamples * channels], _channels = channels, _frequency = frequency };
        }

        public float length { get { return _data.Length / (float)(_channels * _frequency); } }

        public bool SetData(float[] data, int offsetSamples)
        {
            System.Array.Copy(data, 0, _data, offsetSamples * _channels, System.Math.Min(data.Length, _data.Length - offsetSamples * _channels));
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        private float _started = -1f;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public int priority { get; set; }
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; }
        public float minDistance { get; set; }
        public float maxDistance { get; set; }
        public bool bypassReverbZones { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }

        internal bool isPlaying
        {
            get { return _started >= 0f && clip != null && (loop || Time.time - _started < clip.length); }
        }

        public void Play() { _started = Time.time; }

        /// <summary>Plays the clip once from a temporary object at the point, as Unity does.</summary>
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume)
        {
            var go = new GameObject("One shot audio");
            go.transform.position = position;
            AudioSource src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.volume = volume;
            src.Play();
            Destroy(go, clip.length);
        }
    }
}
