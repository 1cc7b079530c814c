/*
 * The exit progression (Specials.NextMap), par and time text, and the between-levels view.
 */
using System.Collections.Generic;
using System.Linq;
using DoomLoader.Doom;
using Xunit;

namespace DoomLoader.Tests
{
    public class IntermissionTests
    {
        [Fact]
        public void NextMapFollowsNormalAndSecretExits()
        {
            // A trailing ! marks a secret exit.
            List<string> d2 = WadFile.ListMaps(Iwad.Doom2), d1 = WadFile.ListMaps(Iwad.Doom1);
            // Each input has its trailing ! trimmed and passed as the secret flag, and results
            // pair up by position: "map01" gives MAP02, so case is ignored; "MAP15!" gives MAP31;
            // "MAP31!" gives MAP32; both MAP31 and MAP32 go on to MAP16; MAP30 gives null.
            Assert.Equal(new[] { "MAP02", "MAP16", "MAP31", "MAP32", "MAP16", "MAP16", null },
                new[] { "map01", "MAP15", "MAP15!", "MAP31!", "MAP31", "MAP32", "MAP30" }.Select(m => Specials.NextMap(m.TrimEnd('!'), m.EndsWith("!"), d2)));
            // The episode maps follow the same pairing: secret E1M3 goes to E1M9, and E1M9 returns
            // to E1M4. E4M9 returns to E4M3, and E1M8 moves on to episode 2. E4M8 gives null, and
            // so does START, which is no map name.
            Assert.Equal(new[] { "E1M9", "E1M4", "E4M3", "E2M1", null, null },
                new[] { "E1M3!", "E1M9", "E4M9", "E1M8", "E4M8", "START" }.Select(m => Specials.NextMap(m.TrimEnd('!'), m.EndsWith("!"), d1)));
            // MAP30 is absent from the map list passed in, so MAP29 has no successor and the
            // result is null.
            Assert.Null(Specials.NextMap("MAP29", false, new[] { "MAP29" }));
        }

        [Fact]
        public void ParAndTimeText()
        {
            // -1 means the map has no par, as for E4M1 and MAP33 here.
            Assert.Equal(new[] { 30, 135, -1, 30, 180, 30, -1 }, new[] { "E1M1", "E3M9", "E4M1", "MAP01", "MAP30", "MAP32", "MAP33" }.Select(Intermission.Par));
            // 65 seconds is one minute and five, printed "1:05". Any time of 3600 seconds or more
            // prints SUCKS, and -1 prints an empty string.
            Assert.Equal(new[] { "0:00", "1:05", "59:59", "SUCKS", "" }, new[] { 0, 65, 3599, 3600, -1 }.Select(Intermission.TimeText));
        }

        /// <summary>
        /// Each call opens the WAD again, so every test gets a view with fresh textures and
        /// palette.
        /// </summary>
        static IntermissionView View(string wadPath, LevelStats stats)
        {
            var wad = new WadFile(wadPath);
            return new IntermissionView(new DoomTextures(wad), new DoomPalette(wad), stats);
        }

        // Ticks until the stats wait for a key, collecting the sounds.
        static List<string> CountUp(IntermissionView v)
        {
            var sounds = new List<string>();
            // Runs a fixed 2000 tics with no early stop, so the count-up must finish within that
            // bound; the sounds of every tic are gathered in order.
            for (int i = 0; i < 2000; i++) sounds.AddRange(v.Tick());
            return sounds;
        }

        static int TicsToDone(IntermissionView v)
        {
            int n = 0;
            // Capped at 1000 tics, so a view that never finishes returns 1000 instead of hanging.
            for (; !v.Done && n < 1000; n++) v.Tick();
            return n;
        }

        [Fact]
        public void ViewCountsStatsThenShowsTheNextMap()
        {
            IntermissionView v = View(Iwad.Doom2, new LevelStats { Map = "MAP01", NextMap = "MAP02", Kills = 3, TotalKills = 4, Seconds = 95, ParSeconds = 30 });
            // The frame is copied so that a later comparison against Render is made against this
            // snapshot.
            byte[] first = (byte[])v.Render().Clone();
            // The fourth byte of each of the 320 by 200 four-byte pixels must be 255.
            Assert.All(Enumerable.Range(0, 320 * 200), i => Assert.Equal(255, first[i * 4 + 3]));   // background fills the frame
            List<string> sounds = CountUp(v);
            Assert.Contains("DSPISTOL", sounds);
            Assert.Equal(4, sounds.Count(s => s == "DSBAREXP"));   // one per row: kills, items, secrets, time
            Assert.NotEqual(first, v.Render());
            // Once counting has ended, Accelerate plays DSSGCOCK and moves to stage 1, the
            // next-map view.
            Assert.Equal(new[] { "DSSGCOCK" }, v.Accelerate());
            Assert.Equal(1, v.Stage);
            // 1.5 s at 35 tics per second is 52.5, counted here as 52 tics.
            Assert.Equal(52, TicsToDone(v));                          // Doom II waits 1.5 s
        }

        [Fact]
        public void ViewSkipsAheadAndEndsAfterTheLastMap()
        {
            // No NextMap is set, so nothing follows E1M8.
            var stats = new LevelStats { Map = "E1M8", Seconds = 30 };
            IntermissionView v = View(Iwad.Doom1, stats);
            // The first press finishes the count with a single DSBAREXP. The second plays
            // DSSGCOCK, and with no next map to show, the view is Done at once.
            Assert.Equal(new[] { "DSBAREXP" }, v.Accelerate());
            Assert.Equal(new[] { "DSSGCOCK" }, v.Accelerate());
            Assert.True(v.Done);
            stats.NextMap = "E1M9";
            // A new view is needed because the first one is already Done.
            v = View(Iwad.Doom1, stats);
            CountUp(v);
            v.Accelerate();
            v.Render();
            // 4 s at 35 tics per second is 140 tics.
            Assert.Equal(140, TicsToDone(v));                         // episodes wait 4 s
        }
    }
}
