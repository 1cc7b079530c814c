/*
 * The map's own mechanics from the start, each on a freedoom map that has it: doors, lifts and
 * moving floors, switches and animated textures, teleports, and exits with the intermission.
 */
using System.Linq;
using DoomLoader.Doom;
using DoomLoader.Unity;
using FistVR;
using UnityEngine;
using Xunit;

namespace DoomLoader.Tests
{
    /// <summary>
    /// Every test shares the Game fixture through the "Game" collection, so they run one at a time
    /// against one loaded game; tests that change a setting restore it and reload MAP01 in a
    /// finally block.
    /// </summary>
    [Collection("Game")]
    public class MechanicsTests
    {
        private readonly Game _game;
        public MechanicsTests(Game game) { _game = game; }

        /// <summary>
        /// Single fails when no controller, or more than one, has the sector, so each lookup also
        /// checks that a sector has exactly one door.
        /// </summary>
        private DoorController Door(int sector) { return _game.All<DoorController>().Single(d => d.Door.Sector == sector); }
        private FloorMover Floor(int sector) { return _game.All<FloorMover>().Single(f => f.Info.Sector == sector); }
        /// <summary>
        /// Takes the first live monster that does not float, so it walks on floors and crosses
        /// lines.
        /// </summary>
        private ClassicMonster Monster() { return _game.All<ClassicMonster>().First(m => !m.IsDead && !m.Def.Float); }
        /// <summary>
        /// A sound counts as heard when any AudioSource named "DoomSfx_" plus the lump exists.
        /// </summary>
        private bool Heard(string lump) { return _game.All<AudioSource>().Any(a => a.name == "DoomSfx_" + lump); }
        private Renderer Switch(int line) { return _game.Level.transform.GetComponentsInChildren<Renderer>(true).Single(r => r.name.StartsWith("Switch_" + line + "|")); }
        private static FVRViveHand Hand { get { return GM.CurrentMovementManager.Hands[1]; } }

        /// <summary>Puts the player's feet at a map spot at once (no walk, so no line is crossed).</summary>
        private void Jump(double x, double y) { GM.CurrentPlayerRoot.position = _game.Spot(x, y); Engine.Frame(); }

        /// <summary>The right hand touches the line at a map spot for a frame, then comes back.</summary>
        private void Touch(double x, double y)
        {
            // The hand is set one metre above the spot's floor, and one frame lets the line be
            // touched.
            Hand.transform.position = _game.Spot(x, y) + Vector3.up;
            Engine.Frame();
            // The hand goes back to a fixed local spot by the rig, so later frames no longer touch
            // the line.
            Hand.transform.localPosition = new Vector3(0.25f, 1.1f, 0.3f);
        }

        [Fact]
        public void DoorsOpenForPlayerAndMonstersCloseAfterTheirWaitBounceBackAndMoveRemotely()
        {
            _game.Load("MAP01");
            DoorController door = Door(27);   // open-wait-close door between its lines 167 and 165 (x 704 and 720)
            Assert.True(door.IsClosed);
            Jump(600, -160);
            _game.WalkTo(_game.Spot(680, -160));
            while (door.CurrentCeiling < 28f) Engine.Frame();
            // The time the door reaches its full height of 28 starts the wait measurement.
            float opened = Time.time;
            // Local y is in metres at 32 map units per metre.
            Assert.Equal(92f / 32f, door.transform.localPosition.y, 3);
            Jump(400, -160);
            while (door.CurrentCeiling == 28f) Engine.Frame();
            // The door must hold open for about 4.3 s before it starts down; the 0.2 s window
            // absorbs frame steps.
            Assert.InRange(Time.time - opened, 4.2f, 4.4f);
            _game.Run(0.1f);
            float closing = door.CurrentCeiling;
            // After 0.1 s of closing, the ceiling lies strictly between closed and open.
            Assert.InRange(closing, -63f, 27f);
            Jump(712, -160);                  // standing in the doorway
            _game.Run(0.3f);
            // Someone in the doorway makes the closing door go back up.
            Assert.True(door.CurrentCeiling > closing);

            DoorController other = Door(56);  // a monster at its line 330 opens it
            // The monster faces 180 degrees, toward the line, and needs no player nearby to open
            // the door.
            Monster().TeleportTo(_game.Spot(1860, -160), 180f);
            _game.Run(0.3f);
            Assert.False(other.IsClosed);

            Jump(1088, -290);                 // walk-over line 198 opens remote door 85
            _game.WalkTo(_game.Spot(1088, -350));
            _game.Run(1.5f);
            // The log line confirms that the walk-over special, not a touch, opened the remote
            // door.
            Assert.Equal(-84f, Door(85).CurrentCeiling);
            Assert.Contains("Line 198 (special 90, Door) used", _game.Log);
        }

        [Fact]
        public void LockedDoorOpensOnlyWithItsKeyOrWithRequireKeysOff()
        {
            try
            {
                _game.Load("MAP02");
                int mark = _game.Mark();
                Jump(463, -719);              // by line 156 of yellow door 37
                // The single frame of Jump is enough to try the locked door and play the refusal
                // sound.
                Assert.True(Heard("DSNOWAY"));
                _game.Run(0.5f);
                Assert.True(Door(37).IsClosed);
                Assert.Contains("Message: You need a yellow key to open this door", _game.LogSince(mark));
                // A monster cannot open a locked door either.
                Monster().TeleportTo(_game.Spot(463, -719), 0f);
                _game.Run(0.3f);
                Assert.True(Door(37).IsClosed);

                // Settings take effect on the next Load, so each change is followed by a reload.
                _game.Setting("Gameplay", "RequireKeys").BoxedValue = false;
                _game.Load("MAP02");
                Jump(463, -719);
                _game.Run(0.5f);
                Assert.False(Door(37).IsClosed);

                _game.Setting("Gameplay", "RequireKeys").BoxedValue = true;
                _game.Load("MAP02");
                // Landing on the keycard picks it up, and the earlier mark still covers this
                // reload's log.
                Jump(-256, 800);              // the yellow keycard
                Assert.Contains("Picked up a yellow keycard.", _game.LogSince(mark));
                Jump(463, -719);
                _game.Run(0.5f);
                Assert.False(Door(37).IsClosed);
            }
            finally
            {
                // Restored even when an assertion fails, so later tests keep their keys.
                _game.Setting("Gameplay", "RequireKeys").BoxedValue = true;
                _game.Load("MAP01");
            }
        }

        [Fact]
        public void LiftGoesDownWithItsRidersWaitsAndComesBackAndUsedLinesStayUsedOnARebuild()
        {
            try
            {
                _game.Load("MAP01");
                FloorMover lift = Floor(114);     // x 1024..1152, y 576..672: walk-over line 949, switch line 480
                // A loose magazine and a monster both stand on the lift, to check that objects and
                // riders move down with it.
                GameObject mag = Object.Instantiate(IM.OD["MagazineM9A3"].GetGameObject(), _game.Spot(1060, 620), Quaternion.identity);
                ClassicMonster rider = Monster();
                rider.TeleportTo(_game.Spot(1110, 640), 0f);
                Jump(1088, 440);
                _game.WalkTo(_game.Spot(1088, 530));
                _game.Run(0.7f);
                Assert.Equal(-64f, lift.CurrentHeight);
                // Both riders end up on the lift top, compared to three decimals.
                Assert.Equal(lift.TopWorldY, mag.transform.position.y, 3);
                Assert.Equal(lift.TopWorldY, rider.Feet.y, 3);
                // After its wait the lift has come back up to 96.
                _game.Run(3.6f);
                Assert.Equal(96f, lift.CurrentHeight);
                Assert.Equal(lift.TopWorldY, mag.transform.position.y, 3);
                // The switch line sends the lift down again, and the log names the special that
                // fired.
                Touch(1088, 576);
                _game.Run(0.7f);
                Assert.Equal(-64f, lift.CurrentHeight);
                Assert.Contains("Line 480 (special 123, Floor) used", _game.Log);

                Jump(1376, -680);                 // one-shot walk-over line 498 lowers floor 34
                _game.WalkTo(_game.Spot(1376, -730));
                _game.Run(1f);
                Assert.Equal(-64f, Floor(34).CurrentHeight);
                // The scale changes and the map is rebuilt; the one-shot line stays used, so floor
                // 34 stays lowered.
                _game.Setting("General", "MetersPerUnit").BoxedValue = 1f / 36f;
                _game.Load("MAP01");
                Assert.Equal(-64f, Floor(34).CurrentHeight);
                // The floor's local offset is given in metres at the new scale of 1/36 m per unit.
                Assert.Equal(-24f / 36f, Floor(34).transform.localPosition.y, 4);
            }
            finally
            {
                // The default scale of 1/32 is restored, which the other tests' 32f conversions
                // depend on.
                _game.Setting("General", "MetersPerUnit").BoxedValue = 1f / 32f;
                _game.Load("MAP01");
            }
        }

        [Fact]
        public void SwitchFiresFlipsToSW2WithItsSoundAndBackWhenRepeatableAndAnimationsStep()
        {
            try
            {
                _game.Load("MAP01");
                // Material names begin with the texture name followed by |, and an animated flat
                // and an animated wall are picked.
                var flat = _game.Level.transform.GetComponentsInChildren<Renderer>().First(r => r.sharedMaterial.name.StartsWith("FWATER1|")).sharedMaterial;
                var wall = _game.Level.transform.GetComponentsInChildren<Renderer>().First(r => r.sharedMaterial.name.StartsWith("WFALL1|")).sharedMaterial;
                var frames = new System.Collections.Generic.List<string>();
                // Samples 50 frames, keeping the part of each texture name before its underscore.
                for (int i = 0; i < 50; i++, Engine.Frame()) frames.Add(flat.mainTexture.name.Split('_')[0] + " " + wall.mainTexture.name.Split('_')[0]);
                // Index 6 is the digit after FWATER. For example, "FWATER3 WFALL3" gives 2, so the
                // expected order is 3, 4, 1, 2.
                int first = frames[0][6] - '1';  // frames step 1, 2, 3, 4 and round again, flat and wall alike
                // The first four distinct states must come in order, with flat and wall always on
                // the same frame.
                Assert.Equal(Enumerable.Range(first, 4).Select(i => "FWATER" + (i % 4 + 1) + " WFALL" + (i % 4 + 1)), frames.Distinct().Take(4));

                _game.Load("MAP04");
                Jump(128, 1420);                  // repeatable lift switch 463 (SW1COMM) lowers lift 69
                Touch(128, 1464);
                // The switch shows its SW2 texture at once.
                Assert.StartsWith("SW2COMM_", Switch(463).sharedMaterial.mainTexture.name);
                Assert.True(Heard("DSSWTCHN"));
                // After about a second the repeatable switch returns to SW1, and the lift has gone
                // down.
                _game.Run(1.1f);
                Assert.StartsWith("SW1COMM_", Switch(463).sharedMaterial.mainTexture.name);
                Assert.Equal(-160f, Floor(69).CurrentHeight);
            }
            finally { _game.Load("MAP01"); }
        }

        [Fact]
        public void TeleportLineFromItsFrontMovesThePlayerAndMonstersToItsDestination()
        {
            _game.Load("MAP01");
            Transform rig = GM.CurrentPlayerRoot;
            Jump(544, -600);                      // inside the pad: leaving it crosses line 937 from behind
            for (int i = 0; i < 10; i++, Engine.Frame()) rig.position += Vector3.forward * 0.1f;
            // Converts back to map units (32 per metre); map y is world z.
            Vector3 at = _game.Level.transform.InverseTransformPoint(rig.position) * 32f;
            Assert.InRange(at.z, -570f, -560f);
            Jump(544, -530);
            int mark = _game.Mark();
            for (int i = 0; i < 20 && !_game.LogSince(mark).Contains("Line 937"); i++, Engine.Frame()) rig.position += Vector3.back * 0.1f;
            at = _game.Level.transform.InverseTransformPoint(rig.position) * 32f;
            Assert.InRange(at.x, 1311f, 1313f);   // teleport thing at (1312, 1120), angle 225, floor 64
            Assert.InRange(at.z, 1119f, 1121f);
            Assert.InRange(at.y, 64f, 66f);
            // Angle 225 must face (-1, 0, -1), within 0.01.
            Assert.InRange(Vector3.Dot(rig.forward, new Vector3(-1f, 0f, -1f).normalized), 0.99f, 1.01f);
            Assert.True(Heard("DSTELEPT"));
            // Fogs sorted by z: the first is at the source pad, the second at the destination.
            var fogs = _game.All<TeleportFog>().Select(f => _game.Level.transform.InverseTransformPoint(f.transform.position) * 32f).OrderBy(p => p.z).ToArray();
            Assert.Equal(2, fogs.Length);
            Assert.InRange(fogs[0].z, -590f, -570f);
            Assert.InRange(fogs[1].z, 1090f, 1120f);

            Jump(544, -760);                      // a monster chasing the player walks over the line
            ClassicMonster monster = Monster();
            monster.TeleportTo(_game.Spot(544, -520), 270f);
            // Being hurt wakes the monster and sets it chasing.
            monster.Hurt(1);                      // awake, chasing: the wall before the pad hides the player
            // Frames run until the monster is within 1 m of the destination, capped at 400.
            for (int i = 0; i < 400 && (monster.Feet - _game.Spot(1312, 1120)).magnitude > 1f; i++) Engine.Frame();
            Assert.InRange((monster.Feet - _game.Spot(1312, 1120)).magnitude, 0f, 1f);
        }

        [Fact]
        public void AMonsterWithNoWayToThePlayerIsLedToATeleporter()
        {
            _game.Load("MAP01");
            Jump(1312, 1060);                     // by teleporter 937's destination, walls between the player and the pad
            ClassicMonster monster = Monster();
            monster.TeleportTo(_game.Spot(544, -420), 90f);
            monster.Hurt(1);                      // awake, chasing
            // The monster can only reach the player through the teleporter, so arriving at the
            // destination shows it was led there.
            for (int i = 0; i < 400 && (monster.Feet - _game.Spot(1312, 1120)).magnitude > 1f; i++) Engine.Frame();
            Assert.InRange((monster.Feet - _game.Spot(1312, 1120)).magnitude, 0f, 1f);   // onto the pad, across its line, out at its destination
        }

        [Fact]
        public void ExitSwitchCountsTheStatsShowsTheIntermissionUntilTriggerPressesThenTheNextMap()
        {
            try
            {
                _game.Load("MAP01");
                GameObject level = _game.Level;
                Jump(216, -560);
                int mark = _game.Mark();
                Touch(216, -616);                 // exit switch 774
                Assert.StartsWith("SW2COMP_", Switch(774).sharedMaterial.mainTexture.name);
                Assert.True(Heard("DSSWTCHX"));
                string log = _game.LogSince(mark);
                Assert.Contains("Exit from MAP01 -> MAP02", log);
                // Only a few seconds have passed, so the time must read 0:0 plus one digit.
                Assert.Matches(@"Level stats: kills 0/15 \(0%\), items 0/24 \(0%\), secrets 0/3 \(0%\), time 0:0\d, par 0:30\.", log);
                // Every level renderer, inactive ones included, is hidden while the intermission
                // shows.
                Assert.All(level.transform.GetComponentsInChildren<Renderer>(true), r => Assert.False(r.enabled));
                Texture screen = _game.All<MeshRenderer>().Single(r => r.name == "Screen").sharedMaterial.mainTexture;
                Assert.Equal(new[] { 320, 200 }, new[] { screen.width, screen.height });
                Assert.Equal("D_DM2INT", _game.All<MusicPlayer>().Single().Playing);
                _game.Run(0.9f);                  // 35 tics of pause, then the kills count up
                Assert.False(Heard("DSBAREXP"));
                _game.Run(0.2f);
                Assert.True(Heard("DSBAREXP"));
                Hand.Trigger();                   // the rest counts at once, then the next press moves on
                _game.Run(0.2f);
                Hand.Trigger();
                // 1.6 s covers Doom II's 1.5 s next-map wait.
                _game.Run(1.6f);
                Assert.Equal("DoomLevel_MAP02", _game.Level.name);
                Assert.Equal("D_STALKS", _game.All<MusicPlayer>().Single().Playing);
            }
            finally { _game.Load("MAP01"); }
        }

        [Fact]
        public void SecretExitLineAndSpecial11FloorEndTheLevelAfterAShortPauseWithTheIntermissionOff()
        {
            // freedoom has no special-11 floor: a PWAD's MAP01 is freedoom2's with its start sector's special set to 11
            var iwad = new WadFile(Iwad.Doom2);
            // Index of the MAP01 marker; the marker and the ten lumps after it make up the map.
            int map01 = iwad.Find("MAP01").Index;
            string pwad = System.IO.Path.Combine(_game.Folder, "special11.wad");
            using (var w = new System.IO.BinaryWriter(System.IO.File.Create(pwad)))
            {
                var lumps = Enumerable.Range(map01, 11).Select(i => iwad.Lumps[i]).ToList();
                // A lump with no data, such as the marker, is written as empty.
                byte[][] data = lumps.Select(l => iwad.Read(l) ?? new byte[0]).ToArray();
                // Lump 8 after the marker is SECTORS. In its 26-byte records, byte 22 is the low
                // byte of the special.
                data[8][22] = 11;                 // SECTORS: sector 0's special
                // WAD header: the magic, the lump count, and the directory offset. Data follows
                // the 12-byte header, so the directory starts at 12 plus all data lengths.
                w.Write(System.Text.Encoding.ASCII.GetBytes("PWAD"));
                w.Write(lumps.Count);
                w.Write(12 + data.Sum(d => d.Length));
                foreach (byte[] d in data) w.Write(d);
                // Each directory entry holds the offset, the size and an 8-byte null-padded name;
                // at runs past each lump's data in turn.
                for (int i = 0, at = 12; i < lumps.Count; at += data[i].Length, i++)
                {
                    w.Write(at);
                    w.Write(data[i].Length);
                    w.Write(System.Text.Encoding.ASCII.GetBytes(lumps[i].Name.PadRight(8, '\0')));
                }
            }
            try
            {
                // With the intermission off, the level changes after a short pause.
                _game.Setting("Gameplay", "Intermission").BoxedValue = false;
                _game.Load("MAP15");
                Jump(-256, -530);                 // secret exit lines 562..565 around (-256, -576)
                int mark = _game.Mark();
                _game.WalkTo(_game.Spot(-256, -576));
                Assert.Contains("Secret exit from MAP15 -> MAP31", _game.LogSince(mark));
                Assert.Contains("Level stats: kills 0/", _game.LogSince(mark));
                _game.Run(0.8f);
                // Still MAP15 after 0.8 s, and MAP31 by 1.2 s.
                Assert.Equal("DoomLevel_MAP15", _game.Level.name);
                _game.Run(0.4f);
                Assert.Equal("DoomLevel_MAP31", _game.Level.name);

                _game.Setting("General", "Pwad").BoxedValue = pwad;
                _game.Load("MAP01");              // the player stands at the start, in sector 0, at full health
                mark = _game.Mark();
                // Frames run until the burning floor ends the level, capped at 300.
                for (int i = 0; i < 300 && !_game.LogSince(mark).Contains("Exit from"); i++) Engine.Frame();
                Assert.Contains("Exit from MAP01 -> MAP02", _game.LogSince(mark));   // 20% burns, the last one to 1%: 100% -> 80% ... 20% -> 1%
                Assert.DoesNotContain("You died", _game.LogSince(mark));
                _game.Run(1.3f);
                Assert.Equal("DoomLevel_MAP02", _game.Level.name);
                Assert.False(GM.IsDead());        // the floor burns no more once the level has ended
            }
            finally
            {
                // Health is restored, since the floor hurt the player.
                GM.CurrentPlayerBody.ResetHealth();
                _game.Setting("Gameplay", "Intermission").BoxedValue = true;
                _game.Setting("General", "Pwad").BoxedValue = "";
                _game.Load("MAP01");
            }
        }

        [Fact]
        public void KillingTheBossEndsTheLevelAndAfterTheLastMapItComesBack()
        {
            try
            {
                // Switches to the Doom 1 WAD for E4M8.
                _game.Setting("General", "WadPath").BoxedValue = Iwad.Doom1;
                _game.Load("E4M8");
                int mark = _game.Mark();
                // the kill comes in the frame before the boss check, when the monsters' 0.25 s poll has not seen it
                var nextBossCheck = typeof(Plugin).GetField("_nextBossCheck", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                while (Time.time + 0.02f < (float)nextBossCheck.GetValue(_game.Plugin)) Engine.Frame();
                // Every monster with Doom type 7 is damaged until it dies.
                foreach (ClassicMonster boss in _game.All<ClassicMonster>().Where(m => m.Def.DoomType == 7))
                    while (!boss.IsDead)
                        boss.Damage(new Damage { Class = Damage.DamageClass.Projectile, Dam_TotalKinetic = 20000f, Dam_Piercing = 20000f });
                _game.Run(0.1f);
                Assert.Contains("Boss defeated on E4M8.", _game.LogSince(mark));
                // E4M8 has no next map, so the exit reports the end of the WAD.
                Assert.Contains("Exit from E4M8: that was the last map in this WAD.", _game.LogSince(mark));
                Assert.Contains("Level stats: kills 1/", _game.LogSince(mark));
                // The Doom 1 intermission plays D_INTER, where Doom II plays D_DM2INT.
                Assert.Equal("D_INTER", _game.All<MusicPlayer>().Single().Playing);
                _game.Run(0.5f);
                Hand.Trigger();
                _game.Run(0.2f);
                Hand.Trigger();
                _game.Run(0.2f);
                // After the last map, the same map loads again and its renderers come back on.
                Assert.Contains("That was the last level; back to it.", _game.LogSince(mark));
                Assert.Equal("DoomLevel_E4M8", _game.Level.name);
                Assert.All(_game.Level.transform.GetComponentsInChildren<Renderer>(), r => Assert.True(r.enabled));
            }
            finally
            {
                // Restores the Doom II WAD that every other test expects.
                _game.Setting("General", "WadPath").BoxedValue = Iwad.Doom2;
                _game.Load("MAP01");
            }
        }
    }
}
