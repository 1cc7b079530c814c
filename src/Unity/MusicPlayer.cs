/*
 * Plays sequencer output through a persistent AudioSource. Create sets up one Synthesizer and
 * Sequencer at the device output rate. Play and Stop, called from the main thread, only post a
 * request. The audio callback applies that request at the start of its next buffer, then renders
 * interleaved stereo and maps it onto the device's channels.
 */
using System.IO;
using DoomLoader.Doom;
using MeltySynth;
using UnityEngine;

namespace DoomLoader.Unity
{
    // A looping AudioSource with a carrier clip; OnAudioFilterRead renders the sequencer's output
    // on the audio thread. Song changes are handed over under a lock.
    public sealed class MusicPlayer : MonoBehaviour
    {
        private readonly object _lock = new object();
        private volatile float _volume = 0.5f;
        private Synthesizer _synth;
        private Sequencer _seq;
        private Song _pending;
        private bool _stopPending;
        private float[] _buf = new float[0];
        private string _playing;

        public string Playing { get { return _playing; } }
        public float Volume { set { _volume = value; } }

        public static MusicPlayer Create(SoundFont sf)
        {
            GameObject go = new GameObject("DoomLoader_Music");
            // Kept across scene loads so the music does not cut out when a level changes.
            DontDestroyOnLoad(go);
            int sampleRate = AudioSettings.outputSampleRate;
            AudioSource src = go.AddComponent<AudioSource>();
            // 1s of carrier: a clip must be attached for OnAudioFilterRead to fire,
            // but its content is overwritten because the filter writes every float of the buffer.
            src.clip = AudioClip.Create("DoomMusicCarrier", sampleRate, 2, sampleRate, false);
            src.loop = true;
            src.spatialBlend = 0f;
            src.playOnAwake = false;
            src.priority = 0;
            src.bypassReverbZones = true;
            MusicPlayer mp = go.AddComponent<MusicPlayer>();
            mp._synth = new Synthesizer(sf, sampleRate);
            mp._seq = new Sequencer(mp._synth, sampleRate);
            // Playback starts only after _seq is assigned, and the callback still returns early
            // while _seq is null.
            src.Play();
            return mp;
        }

        public void Play(Song song)
        {
            // A new request replaces any unapplied one. Play(null) leaves nothing pending and
            // asks for a stop, as Stop does.
            lock (_lock) { _pending = song; _stopPending = song == null; }
            // Set on the calling thread at once, so Playing reports the new name before the audio
            // thread has actually switched.
            _playing = song == null ? null : song.Name;
        }

        public void Stop()
        {
            lock (_lock) { _pending = null; _stopPending = true; }
            _playing = null;
        }

        private void OnAudioFilterRead(float[] data, int channels)
        {   // audio thread
            Sequencer s = _seq;
            if (s == null) return;
            lock (_lock)
            {
                if (_pending != null) { s.Play(_pending); _pending = null; }
                else if (_stopPending) { s.Stop(); _stopPending = false; }
            }
            int frames = data.Length / channels;
            // The scratch buffer only grows; Render fills frames*2 floats with left and right
            // interleaved.
            if (_buf.Length < frames * 2) _buf = new float[frames * 2];
            s.Render(_buf, frames);
            float vol = _volume;
            if (channels == 2)
            {
                for (int i = 0; i < frames * 2; i++) data[i] = _buf[i] * vol;
            }
            else
            {
                for (int i = 0; i < frames; i++)
                {
                    float l = _buf[i * 2] * vol, r = _buf[i * 2 + 1] * vol;
                    int o = i * channels;
                    // Mono gets the average of left and right. With more than two channels, e.g.
                    // 6, each frame gets left and right in slots 0 and 1 and silence in slots 2 to
                    // 5.
                    if (channels == 1) data[o] = (l + r) * 0.5f;
                    else { data[o] = l; data[o + 1] = r; for (int c = 2; c < channels; c++) data[o + c] = 0f; }
                }
            }
        }
    }
}
