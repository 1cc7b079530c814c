/*
 * Checks song loading and playback. Song.Load turns a MUS or MIDI lump into a named list of timed
 * events with a length in seconds, Song.LumpForMap picks a map's lump, and Sequencer renders a
 * loaded song through a MeltySynth synthesizer until it is stopped. The tests read fixed system
 * paths for the freedoom WADs and the SoundFont.
 */
using System;
using System.IO;
using System.Linq;
using DoomLoader.Doom;
using MeltySynth;
using Xunit;

namespace DoomLoader.Tests
{
    public class MusicTests
    {
        /// <summary>
        /// Fixed system paths; these tests need the files installed there.
        /// </summary>
        const string Doom1 = "/usr/share/games/doom/freedoom1.wad";
        const string Doom2 = "/usr/share/games/doom/freedoom2.wad";
        const string Font = "/usr/share/sounds/sf2/TimGM6mb.sf2";

        [Fact]
        public void MusLumpReadsIntoTimedEvents()
        {
            byte[] score =
            {
                0x40, 0, 30,                        // channel 0: instrument 30
                0x9F, 0x80 | 36, 100, 0x81, 0x0C,   // percussion: note 36 at volume 100, wait 140 ticks
                0x0F, 36,                           // release 36
                0x9F, 38, 0x46,                     // note 38 at the last volume, wait 70 ticks
                0x60,                               // finish
            };
            // A MUS header wrapped around the score, with the score's length written into it.
            byte[] mus = new byte[] { (byte)'M', (byte)'U', (byte)'S', 0x1A, (byte)score.Length, 0, 16, 0, 1, 0, 0, 0, 0, 0, 0, 0 }
                .Concat(score).ToArray();

            Song song = Song.Load(mus, "D_TEST");

            Assert.Equal("D_TEST", song.Name);
            // 140 + 70 = 210 ticks at MUS's 140 per second is 1.5 seconds.
            Assert.Equal(1.5, song.Length, 6);
            // Times are in seconds: the release and the second note come after the 140-tick wait,
            // at 1; the percussion channel becomes MIDI channel 9.
            Assert.Equal(new[] { "0 Program 0 30", "0 NoteOn 9 36 100", "1 NoteOff 9 36", "1 NoteOn 9 38 100" },
                song.Events.Select(e => e.Time + " " + e.Type + " " + e.Channel + " " + e.Data1
                    + (e.Type == MidiEventType.NoteOn ? " " + e.Data2 : "")).ToArray());
            // Bytes that are neither MUS nor MIDI give null, not an exception.
            Assert.Null(Song.Load(new byte[] { 1, 2, 3, 4, 5 }, "D_JUNK"));
        }

        [Fact]
        public void MidiLumpsMatchMeltySynthsTiming()
        {
            // D_READ_M changes tempo 93 times; D_SHAWN uses running status. Both are format 1.
            var wad = new WadFile(Doom2);
            foreach (string lump in new[] { "D_READ_M", "D_SHAWN" })
            {
                byte[] data = wad.Read(lump);
                Song song = Song.Load(data, lump);
                // Length agrees with MeltySynth's own reading to three decimals, and the events
                // come out in time order.
                Assert.Equal(new MidiFile(new MemoryStream(data)).Length.TotalSeconds, song.Length, 3);
                Assert.True(song.Events.Zip(song.Events.Skip(1), (a, b) => a.Time <= b.Time).All(x => x));
            }
        }

        [Fact]
        public void LumpForMapNamesEpisodeAndDoom2Tracks()
        {
            Assert.Equal("D_E1M3", Song.LumpForMap(new WadFile(Doom1), "E1M3"));
            var doom2 = new WadFile(Doom2);
            Assert.Equal("D_STALKS", Song.LumpForMap(doom2, "MAP02"));
            // A map with no song lump gives null.
            Assert.Null(Song.LumpForMap(doom2, "MAP33"));
        }

        [Fact]
        public void SequencerPlaysUntilStopped()
        {
            const int rate = 22050;
            var seq = new Sequencer(new Synthesizer(new SoundFont(Font), rate), rate);
            var buffer = new float[rate * 2];

            seq.Play(Song.Load(new WadFile(Doom2).Read("D_RUNNIN"), "D_RUNNIN"));
            // The first render must hold sound above 0.01.
            seq.Render(buffer, rate);
            Assert.Contains(buffer, s => Math.Abs(s) > 0.01f);

            // After Stop, the same render call gives only silence.
            seq.Stop();
            seq.Render(buffer, rate);
            Assert.All(buffer, s => Assert.Equal(0f, s));
        }
    }
}
