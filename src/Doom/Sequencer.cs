/*
 * Plays a Song through a MeltySynth Synthesizer. Render works in short chunks: before each chunk
 * it sends the synthesizer every event whose time has come, and at the song's length it starts
 * over. With no song (before Play or after Stop) it renders silence.
 */
using System;
using MeltySynth;

namespace DoomLoader.Doom
{
    public sealed class Sequencer
    {
        const int Chunk = 64;   // frames between event checks

        // MIDI status bytes for NoteOff, NoteOn, Controller, Program and PitchBend.
        static readonly int[] Commands = { 0x80, 0x90, 0xB0, 0xC0, 0xE0 };

        private readonly Synthesizer _synth;
        private readonly int _sampleRate;
        private Song _song;
        private int _next;      // index of the next event to send
        private long _pos;      // frames played since the song last started

        public Sequencer(Synthesizer synth, int sampleRate)
        {
            _synth = synth;
            _sampleRate = sampleRate;
        }

        public void Play(Song song)
        {
            _synth.Reset();
            _song = song;
            _next = 0;
            _pos = 0;
        }

        public void Stop()
        {
            _song = null;
            _synth.NoteOffAll(true);
        }

        /// <summary>Fills frames * 2 floats, left and right interleaved.</summary>
        public void Render(float[] buffer, int frames)
        {
            if (_song == null) { Array.Clear(buffer, 0, frames * 2); return; }
            for (int done = 0; done < frames; done += Chunk)
            {
                int n = Math.Min(Chunk, frames - done);
                double now = (double)_pos / _sampleRate;
                MidiEvent[] events = _song.Events;
                for (; _next < events.Length && events[_next].Time <= now; _next++)
                    Send(events[_next]);
                // Every event is sent by the time the length is reached, so the loop starts clean.
                if (now >= _song.Length) { _next = 0; _pos = 0; }
                else _pos += n;
                _synth.RenderInterleaved(new Span<float>(buffer, done * 2, n * 2));
            }
        }

        void Send(MidiEvent e)
        {
            if (e.Type == MidiEventType.AllSoundOff) _synth.NoteOffAll(e.Channel, true);
            else if (e.Type == MidiEventType.AllNotesOff) _synth.NoteOffAll(e.Channel, false);
            else if (e.Type == MidiEventType.ResetControllers) _synth.ResetAllControllers(e.Channel);
            else _synth.ProcessMidiMessage(e.Channel, Commands[(int)e.Type], e.Data1, e.Data2);
        }
    }
}
