/*
 * A MIDI event is a time, an event type, a channel and two data values; the enum lists the types
 * it can carry.
 */
using System;

namespace DoomLoader.Doom
{
    public enum MidiEventType : byte
    {
        NoteOff, NoteOn, Controller, Program, PitchBend,
        AllSoundOff, AllNotesOff, ResetControllers,
    }

    public struct MidiEvent
    {
        public double Time;
        public MidiEventType Type;
        public byte Channel;
        public int Data1;
        public int Data2;
    }
}
