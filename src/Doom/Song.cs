/*
 * A song is a MUS lump or a Standard MIDI file (format 0 or 1) read into one time-ordered list of
 * MIDI events, with times in seconds. LumpForMap names the music lump a map plays: D_ExMy for
 * episode maps and the DOOM II track list for MAPxx.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DoomLoader.Doom
{
    public sealed class Song
    {
        public string Name;
        public double Length;          // seconds; the sequencer loops here
        public MidiEvent[] Events;     // sorted by Time

        // MUS controllers 1-9 as MIDI CC numbers (0 is the program change).
        static readonly int[] MusControllers = { 0, 0, 1, 7, 10, 11, 91, 93, 64, 67 };

        static readonly string[] Doom2Music =
        {
            "RUNNIN", "STALKS", "COUNTD", "BETWEE", "DOOM", "THE_DA", "SHAWN", "DDTBLU",
            "IN_CIT", "DEAD", "STLKS2", "THEDA2", "DOOM2", "DDTBL2", "RUNNI2", "DEAD2",
            "STLKS3", "ROMERO", "SHAWN2", "MESSAG", "COUNT2", "DDTBL3", "AMPIE", "THEDA3",
            "ADRIAN", "MESSG2", "ROMER2", "TENSE", "SHAWN3", "OPENIN", "EVIL", "ULTIMA"
        };

        /// <summary>The map's music lump, or null when the map has none in this WAD.</summary>
        public static string LumpForMap(WadFile wad, string map)
        {
            int e, m, n;
            string lump = null;
            if (Intermission.ParseEpisode(map, out e, out m))
                lump = "D_E" + e + "M" + m;
            else if (Intermission.ParseMapNumber(map, out n) && n >= 1 && n <= Doom2Music.Length)
                lump = "D_" + Doom2Music[n - 1];
            return lump != null && wad.Find(lump) != null ? lump : null;
        }

        /// <summary>Reads a MUS lump or a MIDI file; null for anything else.</summary>
        public static Song Load(byte[] data, string name)
        {
            string tag = data.Length >= 4 ? Encoding.ASCII.GetString(data, 0, 4) : "";
            if (tag == "MUS\x1a") return LoadMus(data, name);
            if (tag == "MThd") return LoadMidi(data, name);
            return null;
        }

        // Header: "MUS\x1a", u16 score length, u16 score start, ... Each event byte holds a
        // "delay follows" bit, the type and the channel; delays count 140 ticks a second.
        static Song LoadMus(byte[] d, string name)
        {
            var events = new List<MidiEvent>();
            var volumes = new int[16];
            for (int i = 0; i < 16; i++) volumes[i] = 127;
            int p = d[6] | (d[7] << 8);
            long tick = 0;
            while (true)
            {
                int b = d[p++], type = (b >> 4) & 7, c = b & 15;
                byte ch = (byte)(c == 15 ? 9 : c < 9 ? c : c + 1);   // MUS 15 is percussion
                if (type == 6) break;                                    // finish
                if (type == 0) Add(events, tick, MidiEventType.NoteOff, ch, d[p++] & 127, 0);
                else if (type == 1)
                {
                    int note = d[p++];
                    if (note >= 128) volumes[c] = d[p++];
                    Add(events, tick, MidiEventType.NoteOn, ch, note & 127, volumes[c]);
                }
                else if (type == 2) { int v = d[p++]; Add(events, tick, MidiEventType.PitchBend, ch, (v & 1) << 6, v >> 1); }
                else if (type == 3)
                {
                    int sys = d[p++];
                    if (sys == 10) Add(events, tick, MidiEventType.AllSoundOff, ch, 0, 0);
                    else if (sys == 11) Add(events, tick, MidiEventType.AllNotesOff, ch, 0, 0);
                    else if (sys == 14) Add(events, tick, MidiEventType.ResetControllers, ch, 0, 0);
                }
                else if (type == 4)
                {
                    int ctrl = d[p++], v = d[p++];
                    if (ctrl == 0) Add(events, tick, MidiEventType.Program, ch, v, 0);
                    else if (ctrl < MusControllers.Length) Add(events, tick, MidiEventType.Controller, ch, MusControllers[ctrl], v);
                }
                if (b >= 128) tick += ReadVar(d, ref p);
            }
            for (int i = 0; i < events.Count; i++)
            {
                MidiEvent ev = events[i];
                ev.Time /= 140.0;
                events[i] = ev;
            }
            return new Song { Name = name, Length = tick / 140.0, Events = events.ToArray() };
        }

        // Big-endian MThd (format, track count, ticks per quarter note) then MTrk chunks. The
        // tracks' events are merged by tick, then the tempo map turns ticks into seconds.
        static Song LoadMidi(byte[] d, string name)
        {
            var events = new List<MidiEvent>();
            var tempos = new List<KeyValuePair<long, int>>();   // tick, microseconds per quarter
            int tracks = Be(d, 10, 2), division = Be(d, 12, 2);
            long end = 0;
            int p = 8 + Be(d, 4, 4);
            while (tracks > 0 && p + 8 <= d.Length)
            {
                int q = p + 8, stop = q + Be(d, p + 4, 4);
                bool track = Encoding.ASCII.GetString(d, p, 4) == "MTrk";
                p = stop;
                if (!track) continue;
                tracks--;
                long tick = 0;
                int status = 0;
                while (q < stop)
                {
                    tick += ReadVar(d, ref q);
                    int b = d[q];
                    if (b == 0xFF || b == 0xF0 || b == 0xF7)      // meta or sysex: skipped
                    {
                        int meta = b == 0xFF ? d[q + 1] : -1;
                        q += b == 0xFF ? 2 : 1;
                        int len = (int)ReadVar(d, ref q);
                        if (meta == 0x51) tempos.Add(new KeyValuePair<long, int>(tick, Be(d, q, 3)));
                        q += len;
                        continue;
                    }
                    if (b >= 128) { status = b; q++; }             // else running status
                    int kind = status >> 4, d1 = d[q++], d2 = kind == 0xC || kind == 0xD ? 0 : d[q++];
                    byte ch = (byte)(status & 15);
                    if (kind == 0x8) Add(events, tick, MidiEventType.NoteOff, ch, d1, d2);
                    else if (kind == 0x9) Add(events, tick, MidiEventType.NoteOn, ch, d1, d2);
                    else if (kind == 0xB) Add(events, tick, MidiEventType.Controller, ch, d1, d2);
                    else if (kind == 0xC) Add(events, tick, MidiEventType.Program, ch, d1, d2);
                    else if (kind == 0xE) Add(events, tick, MidiEventType.PitchBend, ch, d1, d2);
                }
                end = Math.Max(end, tick);
            }
            tempos = tempos.OrderBy(t => t.Key).ToList();
            MidiEvent[] sorted = events.OrderBy(e => e.Time).ToArray();
            for (int i = 0; i < sorted.Length; i++)
                sorted[i].Time = Seconds((long)sorted[i].Time, tempos, division);
            return new Song { Name = name, Length = Seconds(end, tempos, division), Events = sorted };
        }

        static double Seconds(long tick, List<KeyValuePair<long, int>> tempos, int division)
        {
            double sec = 0;
            long at = 0;
            int tempo = 500000;
            foreach (var t in tempos)
            {
                if (t.Key >= tick) break;
                sec += (t.Key - at) * (double)tempo / division / 1e6;
                at = t.Key;
                tempo = t.Value;
            }
            return sec + (tick - at) * (double)tempo / division / 1e6;
        }

        static void Add(List<MidiEvent> events, long tick, MidiEventType type, byte ch, int d1, int d2)
        {
            events.Add(new MidiEvent { Time = tick, Type = type, Channel = ch, Data1 = d1, Data2 = d2 });
        }

        static long ReadVar(byte[] d, ref int p)
        {
            long v = 0;
            int b;
            do { b = d[p++]; v = v * 128 + (b & 127); } while (b >= 128);
            return v;
        }

        static int Be(byte[] d, int p, int n)
        {
            int v = 0;
            for (int i = 0; i < n; i++) v = (v << 8) | d[p + i];
            return v;
        }
    }
}
