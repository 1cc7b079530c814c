/*
 * The wrist menu's buttons and the plug-in's per-frame checks, each from the press (or the frame)
 * to its result in the one game: WAD choice, maps, start, new game, unload, skill, scale, guns,
 * music, monster style, warp; post-processing, falls, secrets and death.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DoomLoader.Doom;
using DoomLoader.Unity;
using FistVR;
using Sodalite.Api;
using UnityEngine;
using Xunit;

namespace DoomLoader.Tests
{
    /// <summary>
    /// One running game, handed in by the "Game" collection fixture, serves every test here, so
    /// anything a test changes stays for the next one. Each test drives it as a player would: Press
    /// clicks a wrist-menu button by its text, Run advances game time in seconds, Load builds a
    /// map, and Mark with LogSince cuts out the log written after a point. Results are read from
    /// button labels, settings, the scene's components and those log lines. Tests that change a
    /// setting or the map put the default back in a finally block, most by reloading MAP01.
    /// </summary>
    [Collection("Game")]
    public class MenuTests
    {
        /// <summary>
        /// Shared with every other class in the "Game" collection, so its settings, map and player
        /// carry over between tests.
        /// </summary>
        private readonly Game _game;
        public MenuTests(Game game) { _game = game; }

        /// <summary>
        /// Searches the buttons of all wrist-menu sections and returns the full text of the first
        /// that begins with start; First throws when none does, so a missing button fails the test,
        /// and a short prefix such as "Posed" finds a label whose tail changes.
        /// </summary>
        static string Label(string start) { return WristMenuAPI.Sections.SelectMany(s => s.Buttons).First(b => b.Text.StartsWith(start)).Text; }
        /// <summary>
        /// The player's root transform; setting its position moves the player.
        /// </summary>
        static Transform Rig { get { return GM.CurrentPlayerRoot; } }
        /// <summary>
        /// Equal within 0.1 world units, with both vectors in the failure message.
        /// </summary>
        static void Near(Vector3 want, Vector3 got) { Assert.True((want - got).magnitude < 0.1f, want + " != " + got); }
        /// <summary>
        /// Each expected line need only appear somewhere in the log, in any order.
        /// </summary>
        static void Logged(string log, params string[] lines) { foreach (string line in lines) Assert.Contains(line, log); }

        [Fact]
        public void WadCyclesTheFoldersChoicesAndLoadsThePwadOverItsIwad()
        {
            // The WAD folder lives under the game folder, and the finally block deletes it whole.
            string dir = Path.Combine(_game.Folder, "wads"), sub = Path.Combine(dir, "sub");
            // deep.wad sits two folders below the WAD folder; the cycle checked below goes
            // freedoom1, freedoom2, pack and back to freedoom1, so it is never offered.
            Directory.CreateDirectory(Path.Combine(sub, "deeper"));
            // Links to the test IWADs instead of copies.
            File.CreateSymbolicLink(Path.Combine(dir, "freedoom1.wad"), Iwad.Doom1);
            File.CreateSymbolicLink(Path.Combine(sub, "freedoom2.wad"), Iwad.Doom2);
            File.CreateSymbolicLink(Path.Combine(sub, "deeper", "deep.wad"), Iwad.Doom2);
            // pack.wad: a MAP01 made of freedoom2's MAP02 (247 sectors), so it pairs with freedoom2.
            var iwad = new WadFile(Iwad.Doom2);
            // Index of MAP02's marker lump; the eight lumps after it hold that map's data.
            int map02 = iwad.Find("MAP02").Index;
            var lumps = new List<(string, byte[])> { ("MAP01", new byte[0]) };
            // Copies those eight lumps, by name and contents, behind the empty MAP01 marker, so
            // MAP01 is built from MAP02's geometry.
            for (int i = 1; i <= 8; i++) lumps.Add((iwad.Lumps[map02 + i].Name, iwad.Read(iwad.Lumps[map02 + i])));
            // WritePwad's file becomes pack.wad in the top folder.
            File.Move(WadTests.WritePwad(lumps), Path.Combine(dir, "pack.wad"));
            // A non-empty WadFolder makes the WAD button cycle through the WADs found there.
            _game.Setting("General", "WadFolder").BoxedValue = dir;
            try
            {
                _game.Press("WAD");
                // The first press selects freedoom1, and the Load and Warp buttons follow it to
                // its first map, E1M1.
                Assert.Equal(new[] { "WAD: freedoom1.wad", "Load E1M1", "Warp to: E1M1" }, new[] { Label("WAD"), Label("Load"), Label("Warp to") });
                _game.Press("WAD");
                Assert.Equal("WAD: freedoom2.wad", Label("WAD"));
                // Marked before the press that picks pack, so both the selection and the load
                // after it show in LogSince.
                int mark = _game.Mark();
                _game.Press("WAD");
                Assert.Equal(new[] { "WAD: pack", "Load MAP01" }, new[] { Label("WAD"), Label("Load") });
                // The PWAD's label drops the .wad extension and names the IWAD it is played over;
                // its one map is both the count and the start.
                Assert.Contains("WAD selected: pack (freedoom2) (1 maps, starts at MAP01)", _game.LogSince(mark));
                // The choice is stored as the PWAD's full path.
                Assert.Equal(Path.Combine(dir, "pack.wad"), _game.Setting("General", "Pwad").BoxedValue);
                _game.Press("Load");
                // Half a second lets the load finish and hand out the pistol.
                _game.Run(0.5f);
                // A new game: the pistol was taken away and is handed out again.
                Logged(_game.LogSince(mark), "Loaded freedoom2.wad + pack.wad", "Built MAP01", "247 sectors", "Gave starting pistol");
                // After pack the cycle wraps to the first choice.
                _game.Press("WAD");
                Assert.Equal("WAD: freedoom1.wad", Label("WAD"));
            }
            finally
            {
                // Puts back freedoom2 with no PWAD and rebuilds MAP01 before the files it was
                // loaded from are deleted.
                _game.Setting("General", "WadFolder").BoxedValue = "";
                _game.Setting("General", "WadPath").BoxedValue = Iwad.Doom2;
                _game.Setting("General", "Pwad").BoxedValue = "";
                _game.Load("MAP01");
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void FreshSessionsOfferSteamCopiesAndFindTheDataFoldersSoundFont()
        {
            // Sessions of their own (Steam copies and the SoundFont are looked up once a session): a
            // home with Steam's DOOM II, a game folder whose WadPath is freedoom1.wad alone in its folder.
            string home = Path.Combine(Path.GetTempPath(), "home-" + Guid.NewGuid().ToString("N"));
            // Mirrors Steam's library layout under the made-up home, where the plug-in finds
            // DOOM2.WAD.
            string steam = Path.Combine(home, ".steam", "steam", "steamapps", "common", "Doom 2", "base"), game = Path.Combine(home, "game");
            Directory.CreateDirectory(steam);
            Directory.CreateDirectory(Path.Combine(game, "BepInEx", "config"));
            File.CreateSymbolicLink(Path.Combine(steam, "DOOM2.WAD"), Iwad.Doom2);
            File.CreateSymbolicLink(Path.Combine(home, "freedoom1.wad"), Iwad.Doom1);
            // The config points WadPath at freedoom1.wad, which has no other WAD beside it, so the
            // only other choice the WAD button can offer is the Steam copy.
            File.WriteAllText(Path.Combine(game, "BepInEx", "config", "local.doomloader.cfg"),
                "[General]\nWadPath = " + Path.Combine(home, "freedoom1.wad") + "\n");
            // Runs a fresh session with this game folder and home, taking args as steps (button
            // presses and waits), and returns its log.
            string Session(params string[] args) { return Game.Session(game, home, args); }
            try
            {
                // Load builds freedoom1's E1M1, the wait lets it finish, WAD moves to the Steam
                // copy and the second Load builds its MAP01.
                string log = Session("Load", "wait:2", "WAD", "Load");
                Logged(log, "Built E1M1", "WAD selected: DOOM2.WAD (32 maps, starts at MAP01)", "Built MAP01");
                // No SoundFont: no music, one warning.
                Assert.Single(Regex.Matches(log, "SoundFont not found, music disabled"));
                Assert.DoesNotContain("Music:", log);
                // Links a SoundFont into the config's DLH3VR folder; only a new session looks for
                // it.
                File.CreateSymbolicLink(Path.Combine(game, "BepInEx", "config", "DLH3VR", "gm.sf2"), "/usr/share/sounds/sf2/TimGM6mb.sf2");
                // D_RUNNIN is a MAP01 song rather than E1M1's, so the DOOM II choice made in the
                // first session carries into this one through the shared game folder.
                Logged(Session("Load"), "SoundFont gm.sf2 loaded", "Music: D_RUNNIN");
            }
            finally { Directory.Delete(home, true); }
        }

        [Fact]
        public void NextAndPrevMapWrapAroundTheWad()
        {
            _game.Load("MAP01");
            try
            {
                // From the first map Prev wraps to the WAD's last, MAP32, builds it at once and
                // moves the Load label with it.
                _game.Press("Prev map");
                Assert.Equal("DoomLevel_MAP32", _game.Level.name);
                Assert.Equal("Load MAP32", Label("Load"));
                // Next from the last map wraps back to MAP01.
                _game.Press("Next map");
                Assert.Equal("DoomLevel_MAP01", _game.Level.name);
                _game.Press("Next map");
                Assert.Equal("DoomLevel_MAP02", _game.Level.name);
                // Each step is saved as the Map setting.
                Assert.Equal("MAP02", _game.Setting("General", "Map").BoxedValue);
                _game.Load("MAP15");              // flying monsters, before a map of fewer sectors
                int mark = _game.Mark();
                _game.Press("Next map");
                // A tenth of a second of frames gives any leftover monster from MAP15 a chance to
                // throw.
                _game.Run(0.1f);
                Assert.DoesNotContain("Exception", _game.LogSince(mark));   // the old level's monsters do nothing more
            }
            finally { _game.Load("MAP01"); }
        }

        [Fact]
        public void BackToStartPutsThePlayerAtTheMapsStart()
        {
            _game.Load("MAP01");
            // Taken straight after the load, where the player is put at the start.
            Vector3 start = Rig.position;
            // Three metres across, one up and two along.
            Rig.position = start + new Vector3(3f, 1f, 2f);
            // A few frames so the move has settled before the press.
            _game.Run(0.1f);
            _game.Press("Back to start");
            Near(start, Rig.position);
        }

        [Fact]
        public void NewGameResetsAmmoKillsAndBarrelsAndBuildsTheMap()
        {
            _game.Load("MAP01");
            // A second so the monsters and barrels are in place.
            _game.Run(1f);
            // Twenty shells the new game must take away.
            AmmoSystem.Current.Pool.Add(DoomAmmo.Shells, 20);
            // One monster and one barrel destroyed, then given two seconds to finish dying.
            _game.All<ClassicMonster>()[0].Hurt(10000);
            _game.All<Barrel>()[0].Hurt(100);
            _game.Run(2f);
            int mark = _game.Mark();
            _game.Press("New game");
            _game.Run(1f);
            // The new game's pistol comes with a pool of 50 bullets.
            Logged(_game.LogSince(mark), "Built MAP01", "Gave starting pistol M9A1; pool now 50 bullets.");
            // The extra shells are gone, not kept.
            Assert.Equal(0, AmmoSystem.Current.Pool[DoomAmmo.Shells]);
            // Full counts for MAP01 at the default skill, so the killed monster and the burst
            // barrel are back.
            Assert.Equal(15, _game.All<ClassicMonster>().Length);
            Assert.Equal(6, _game.All<Barrel>().Length);
        }

        [Fact]
        public void PostFxIsOffWhileALevelIsLoadedAndUnloadClearsTheLevel()
        {
            _game.Load("MAP03");
            // Post-processing is turned off within 1.1 seconds of a load; the check after the
            // finally waits the same time.
            _game.Run(1.1f);
            // The scene's single colour-grading and bloom components, kept so the same objects can
            // be checked after the unload.
            Behaviour[] postFx = { _game.All<AmplifyColorBase>().Single(), _game.All<AmplifyBloom.AmplifyBloomBase>().Single() };
            MusicPlayer music = _game.All<MusicPlayer>().Single();
            Assert.All(postFx, b => Assert.False(b.enabled));
            // MAP03 plays its own song.
            Assert.Equal("D_COUNTD", music.Playing);
            // While a level is up, the scene holds attachments and the ammo pouch.
            Assert.NotEmpty(_game.All<FVRFireArmAttachment>());
            Assert.Contains(_game.All<Transform>(), t => t.name == "DoomAmmoPouch");
            try
            {
                _game.Press("Unload level");
                _game.Run(0.1f);
                // Unloading leaves no level, turns post-processing back on, stops the music and
                // removes the level's attachments, monsters and pouch.
                Assert.Null(_game.Level);
                Assert.All(postFx, b => Assert.True(b.enabled));
                Assert.Null(music.Playing);
                Assert.Empty(_game.All<FVRFireArmAttachment>());
                Assert.Empty(_game.All<ClassicMonster>());
                Assert.DoesNotContain(_game.All<Transform>(), t => t.name == "DoomAmmoPouch");
            }
            finally { _game.Load("MAP01"); }
            // Reloading turns post-processing off again.
            _game.Run(1.1f);
            Assert.All(postFx, b => Assert.False(b.enabled));
        }

        [Fact]
        public void SkillWrapsAndTheNextLoadFollowsIt()
        {
            try
            {
                // From the default skill 3, one press gives 4, Ultra-Violence.
                _game.Press("Skill");
                Assert.Equal("Skill: Ultra-Violence", Label("Skill"));
                _game.Load("MAP01");
                _game.Run(1f);
                // MAP01 at skill 4 has 24 monsters, against 15 at skill 3.
                Assert.Equal(24, _game.All<ClassicMonster>().Length);
                // Two more presses go through a fifth skill and wrap to 1.
                _game.Press("Skill");
                _game.Press("Skill");
                Assert.Equal("Skill: I'm Too Young To Die", Label("Skill"));
                // The setting holds the skill as a number, 1 for the easiest.
                Assert.Equal(1, _game.Setting("Gameplay", "Skill").BoxedValue);
            }
            finally
            {
                while ((int)_game.Setting("Gameplay", "Skill").BoxedValue != 3) _game.Press("Skill");
                // Rebuilt at skill 3 for the tests that follow.
                _game.Load("MAP01");
            }
        }

        [Fact]
        public void ScaleRebuildsAtOnceKeepingThePlayersSpot()
        {
            _game.Load("MAP01");
            // The map's player-start thing, in Doom units.
            Thing start = _game.Map("MAP01").Key.FindPlayerStart();
            // Puts the player 64 units east of it, so keeping the spot is checked away from the
            // start itself.
            Rig.position = _game.Spot(start.X + 64, start.Y);
            _game.Run(0.1f);
            try
            {
                // From the default 1/32 each press steps the divisor by 4 up to 48, wraps to 28
                // and comes back to 32, so the loop ends where it began.
                foreach (int scale in new[] { 36, 40, 44, 48, 28, 32 })
                {
                    int mark = _game.Mark();
                    _game.Press("Scale");
                    Assert.Equal("Scale 1/" + scale, Label("Scale"));
                    // Every press rebuilds the map at once, without a Load.
                    Assert.Contains("Built MAP01", _game.LogSince(mark));
                    // Every moving floor uses the new metres per unit.
                    Assert.All(_game.All<FloorMover>(), f => Assert.Equal(1f / scale, f.MetersPerUnit));
                    // Level-local metres times the divisor give Doom units again: x is Doom X and
                    // z is Doom Y, so at 1/40 a spot 2 m along x is 80 units.
                    Vector3 spot = _game.Level.transform.InverseTransformPoint(Rig.position) * scale;
                    // At each scale the player must stay within one Doom unit of the spot.
                    Assert.InRange(spot.x - start.X - 64, -1f, 1f);
                    Assert.InRange(spot.z - start.Y, -1f, 1f);
                }
            }
            finally
            {
                // Rebuilds only when the loop stopped on a scale other than 1/32.
                if ((float)_game.Setting("General", "MetersPerUnit").BoxedValue != 1f / 32f)
                {
                    _game.Setting("General", "MetersPerUnit").BoxedValue = 1f / 32f;
                    _game.Load("MAP01");
                }
            }
        }

        [Fact]
        public void RandomGunsComeFromTheCatalogOnTheNextLoad()
        {
            // Kept as an object so it can be written back unchanged.
            object pistols = _game.Setting("Gameplay", "StartingPistol").BoxedValue;
            // No fixed pistol: only the catalog can hand one out.
            _game.Setting("Gameplay", "StartingPistol").BoxedValue = "";
            try
            {
                // Off goes to PerGame.
                _game.Press("Random guns");
                Assert.Equal("Random guns PerGame", Label("Random guns"));
                int mark = _game.Mark();
                // A new game hands out a pistol drawn from the catalog.
                _game.Press("New game");
                _game.Run(1f);
                // Any of these four may come up, so the pattern takes them all.
                Assert.Matches("Gave starting pistol (Beretta92FS|M9A1|M9A3|SW686);", _game.LogSince(mark));
                // PerGame goes to PerPickup, then back to Off.
                _game.Press("Random guns");
                Assert.Equal("Random guns PerPickup", Label("Random guns"));
                _game.Press("Random guns");
                Assert.Equal("Random guns Off", Label("Random guns"));
            }
            finally
            {
                _game.Setting("Gameplay", "StartingPistol").BoxedValue = pistols;
                // Sets Off directly and starts a new game with the fixed pistol.
                _game.Setting("Weapons", "Randomize").BoxedValue = RandomWeapons.Off;
                _game.Press("New game");
                _game.Run(1f);
            }
        }

        [Fact]
        public void PosedGunsOnlySwapsInAPosedGunFromThePoseFiles()
        {
            // Pose files are read from this folder under the config folder.
            string poses = Path.Combine(_game.Folder, "BepInEx", "config", "GlovesTan3Poses");
            Directory.CreateDirectory(poses);
            // One pose set matching the single item ID Beretta92FS, with one grip pose.
            File.WriteAllText(Path.Combine(poses, "beretta.json"),
                "{\"format\":\"gt3poses\",\"match\":{\"itemIds\":[\"Beretta92FS\"]},\"poses\":[{\"slot\":\"grip\",\"joints\":[{\"p\":[0,0,0]}]}]}");
            try
            {
                int mark = _game.Mark();
                _game.Press("Posed guns only");
                Assert.Equal("Posed guns only: ON", Label("Posed"));
                _game.Press("New game");
                _game.Run(1f);
                // The scan finds one posed item; the default M9A1 has no poses, so the posed
                // Beretta92FS takes the Pistol slot and is given.
                Logged(_game.LogSince(mark), "PoseKit poses: 1 posed item IDs from 1 pose sets.",
                    "M9A1 has no PoseKit poses; using posed Beretta92FS for the Pistol slot.", "Gave starting pistol Beretta92FS;");
            }
            finally
            {
                // Pressed only while the label ends in ON, so the toggle ends off.
                if (Label("Posed").EndsWith("ON")) _game.Press("Posed guns only");
                Directory.Delete(poses, true);
                // Starts a new game once the toggle is off and the pose files are gone.
                _game.Press("New game");
                _game.Run(1f);
            }
        }

        [Fact]
        public void MusicPlaysTheMapsSongAndTheButtonStopsAndRestartsIt()
        {
            _game.Load("MAP02");
            MusicPlayer music = _game.All<MusicPlayer>().Single();
            // Read from the whole session's log, since the SoundFont loads before this test's mark
            // could be taken.
            Assert.Contains("SoundFont TimGM6mb.sf2 loaded", _game.Log);
            // MAP02's song.
            Assert.Equal("D_STALKS", music.Playing);
            try
            {
                // While music plays the button reads "Music ON"; pressing it stops the song and
                // stores false.
                _game.Press("Music ON");
                Assert.Null(music.Playing);
                Assert.Equal(false, _game.Setting("Music", "Enabled").BoxedValue);
                // The label now reads "Music OFF"; pressing it restarts the map's song.
                _game.Press("Music OFF");
                Assert.Equal("D_STALKS", music.Playing);
            }
            finally
            {
                // Set directly in case the test stopped with music off.
                _game.Setting("Music", "Enabled").BoxedValue = true;
                _game.Load("MAP01");
            }
        }

        [Fact]
        public void MonstersStyleRestartsTheLevelsMonsters()
        {
            _game.Load("MAP01");
            try
            {
                int mark = _game.Mark();
                // Pressed while it reads Classic, switching to Sosigs.
                _game.Press("Monsters: Classic");
                // Two seconds for the classic monsters to go and the Sosigs to spawn.
                _game.Run(2f);
                Assert.Equal("Monsters: Sosigs", Label("Monsters"));
                // One Sosig for each of MAP01's 15 classic monsters.
                Assert.Contains("Spawned 15 Sosigs on MAP01.", _game.LogSince(mark));
                Assert.Empty(_game.All<ClassicMonster>());
                Assert.Equal(15, _game.All<Sosig>().Length);
            }
            finally
            {
                // Switches back only if the test got as far as Sosigs.
                if (Label("Monsters") == "Monsters: Sosigs") _game.Press("Monsters: Sosigs");
                _game.Run(2f);
            }
            // Classic monsters return at the same count, and no Sosig is left.
            Assert.Equal(15, _game.All<ClassicMonster>().Length);
            Assert.Empty(_game.All<Sosig>());
        }

        [Fact]
        public void WarpStepsTheTargetJumpsEpisodesAndBuildsIt()
        {
            try
            {
                // Steps to MAP31 from wherever the target stands; 40 presses bound the loop if the
                // label never gets there.
                for (int i = 0; i < 40 && Label("Warp to") != "Warp to: MAP31"; i++) _game.Press("Warp to");
                // One more press reaches MAP32, the last map.
                _game.Press("Warp to");
                Assert.Equal("Warp to: MAP32", Label("Warp to"));
                // Next episode from MAP32 wraps to MAP01, and the next press jumps ten maps to
                // MAP11.
                _game.Press("Next episode");
                Assert.Equal("Warp to: MAP01", Label("Warp to"));
                _game.Press("Next episode");
                Assert.Equal("Warp to: MAP11", Label("Warp to"));
                // Warp! builds the target.
                _game.Press("Warp!");
                Assert.Equal("DoomLevel_MAP11", _game.Level.name);
            }
            finally { _game.Load("MAP01"); }
        }

        [Fact]
        public void FallingTwentyMetresBelowTheLevelReturnsToStart()
        {
            _game.Load("MAP01");
            Vector3 start = Rig.position;
            // The map's lowest floor in world height, less 1.6: level y plus the lowest sector
            // floor at 1/32 metre per unit; a floor at -64 units under a level at y 0 gives -2 -
            // 1.6 = -3.6.
            float low = _game.Level.transform.position.y + _game.Map("MAP01").Key.Sectors.Min(s => s.Floor) / 32f - 1.6f;
            // At 19.5 m below that line the player is left where it is.
            Rig.position = new Vector3(start.x, low - 19.5f, start.z);
            _game.Run(0.1f);
            // To three decimals: nothing has moved the player.
            Assert.Equal(low - 19.5f, Rig.position.y, 3);
            int mark = _game.Mark();
            // At 20.5 m below, a tenth of a second is enough to send the player back to the start.
            Rig.position = new Vector3(start.x, low - 20.5f, start.z);
            _game.Run(0.1f);
            Near(start, Rig.position);
            Assert.Contains("Player fell out of the map; returning to start.", _game.LogSince(mark));
        }

        [Fact]
        public void EnteringASecretSectorCountsItOnceUntilANewGame()
        {
            _game.Press("New game");
            var m = _game.Map("MAP01");
            // Special 9 marks a secret sector in Doom.
            int sector = m.Key.Sectors.FindIndex(s => s.Special == 9);
            // A linedef whose front side belongs to the secret sector.
            Linedef l = m.Key.Linedefs.First(x => m.Key.Sidedefs[x.Front].Sector == sector);
            Vertex a = m.Key.Vertices[l.V1], b = m.Key.Vertices[l.V2];
            double dx = b.X - a.X, dy = b.Y - a.Y, len = Math.Sqrt(dx * dx + dy * dy);
            // Four units off the line's midpoint along (dy, -dx)/len, to the right of V1 to V2,
            // which is the front side in Doom; for a line from (0,0) to (64,0) that point is (32,
            // -4).
            Vector3 start = Rig.position, secret = _game.Spot((a.X + b.X) / 2 + 4 * dy / len, (a.Y + b.Y) / 2 - 4 * dx / len);
            // Marked after the new game, so only the visits below count.
            int mark = _game.Mark();
            // Moves the player and gives the plug-in a tenth of a second to notice.
            void Visit(Vector3 p) { Rig.position = p; _game.Run(0.1f); }
            Visit(secret);
            // Out and back in: the second entry must not count again.
            Visit(start);
            Visit(secret);
            _game.Press("New game");   // the level's stats start again
            Visit(secret);
            // Two announcements of this sector as MAP01's first secret: the first visit and the
            // one after the new game.
            Assert.Equal(2, Regex.Matches(_game.LogSince(mark), "Secret found \\(sector " + sector + "\\): 1 on MAP01").Count);
            // No other secret line, so the re-entry was silent.
            Assert.Equal(2, Regex.Matches(_game.LogSince(mark), "Secret found").Count);
        }

        [Fact]
        public void DeathRestartsFromAPistolStartWhenThePlayerIsBack()
        {
            _game.Load("MAP01");
            _game.Run(1f);
            FVRSceneSettings settings = GM.CurrentSceneSettings;
            // The game's own delay from death to its respawn.
            float respawn = settings.PlayerDeathFade + settings.PlayerRespawnLoadDelay;
            Vector3 start = Rig.position;
            try
            {
                // First the game brings the player back; then it doesn't and the plug-in does.
                foreach (bool game in new[] { true, false })
                {
                    // true lets the game respawn the player; false leaves it to the plug-in.
                    settings.RespawnsPlayer = game;
                    // A metre off the start, so the return to it can be seen.
                    Rig.position = start + Vector3.right;
                    int mark = _game.Mark();
                    // A hit of 10000 kills the player.
                    GM.CurrentPlayerBody.RegisterPlayerHit(10000f);
                    // When the game respawns, the check comes just before its delay ends; when the
                    // plug-in does, the player is still dead 5.9 s past that delay.
                    _game.Run(game ? respawn - 0.1f : respawn + 5.9f);
                    Assert.True(GM.IsDead());
                    Assert.Contains("You died on MAP01.", _game.LogSince(mark));
                    // One more second for the game's respawn, ten for the plug-in's.
                    _game.Run(game ? 1f : 10f);
                    Assert.False(GM.IsDead());
                    string log = _game.LogSince(mark);
                    // Only the plug-in's return logs bringing the player back.
                    Assert.Equal(!game, log.Contains("bringing the player back."));
                    // Either way the map restarts from a pistol start.
                    Logged(log, "Respawned: restarting MAP01 from a pistol start.", "Built MAP01", "Gave starting pistol");
                    Near(start, Rig.position);
                }
            }
            finally { settings.RespawnsPlayer = true; }
        }
    }
}
