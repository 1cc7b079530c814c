/*
 * The start: the plug-in loaded as BepInEx does, its first Load through the scene switch, later
 * Loads, a Load with no WAD to be found, and the F8 hotkey.
 */
using System.IO;
using System.Linq;
using DoomLoader.Doom;
using DoomLoader.Unity;
using FistVR;
using HarmonyLib;
using Sodalite.Api;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace DoomLoader.Tests
{
    /// <summary>
    /// Checks the plug-in's start-up and loading against one shared Game fixture, which the "Game"
    /// collection hands to every test here, so the log, the active scene, the built level and the
    /// settings carry over from test to test. Start-up is judged by the written config file, the
    /// note in the WAD folder, the wrist menu sections and the Harmony patches. Each loading test
    /// takes a log mark first and reads only what was logged since. The missing-WAD test puts
    /// WadPath back in a finally block so later tests still load freedoom2.
    /// </summary>
    [Collection("Game")]
    public class StartTests
    {
        /// <summary>
        /// xUnit injects this from the collection fixture, and the same instance serves every test
        /// in the "Game" collection.
        /// </summary>
        private readonly Game _game;
        public StartTests(Game game) { _game = game; }

        [Fact]
        public void AwakeWritesTheConfigMakesTheDataFolderMenuAndPatches()
        {
            string cfg = File.ReadAllText(Path.Combine(_game.Folder, "BepInEx", "config", "local.doomloader.cfg"));
            foreach (string section in new[] { "General", "Visuals", "Debug", "Gameplay", "Music", "Monsters", "Powerups", "Weapons" })
                Assert.Contains("[" + section + "]", cfg);
            // Each monster and powerup gets its own key with the value auto, and the newlines on
            // both sides make the match cover a whole line, not part of a longer name.
            foreach (MonsterDef m in MonsterDef.All) Assert.Contains("\n" + m.Name + " = auto\n", cfg);
            foreach (PowerupDef p in PowerupDef.All) Assert.Contains("\n" + p.Name + " = auto\n", cfg);
            // The default comment keeps E1M1 while the stored value is MAP01, so both must appear
            // on adjacent lines.
            Assert.Contains("# Default value: E1M1\nMap = MAP01\n", cfg);
            Assert.Contains("LoadKey = F8\n", cfg);
            Assert.Contains("Skill = 3\n", cfg);
            Assert.True(File.Exists(Path.Combine(_game.Folder, "BepInEx", "config", "DLH3VR", "PUT YOUR WADS HERE.txt")));

            Assert.Equal(new[] { "DOOM Levels", "DOOM Options", "DOOM Warp" }, WristMenuAPI.Sections.Select(s => s.Name));
            Assert.Equal(new[] { 7, 6, 3 }, WristMenuAPI.Sections.Select(s => s.Buttons.Count));

            var patched = new[]
            {
                AccessTools.Method(typeof(FVRPlayerBody), "RegisterPlayerHit"), AccessTools.Method(typeof(FVRPlayerBody), "PlayerEntityUpdate"),
                AccessTools.Method(typeof(Sosig), "Init"), AccessTools.Method(typeof(SosigLink), "Damage"),
            };
            // Each patched game method must list the plug-in's Guid among its Harmony owners.
            foreach (var method in patched) Assert.Contains(Plugin.Guid, Harmony.GetPatchInfo(method).Owners);
        }

        [Fact]
        public void FirstLoadSwitchesSceneThenBuildsTheMapWithItsParts()
        {
            // The scene switch happened during the fixture's start-up, so it is read from the
            // whole log rather than from a mark.
            Assert.Contains("First load: switching to scene Grillhouse_2Story, then building MAP01.", _game.Log);
            Assert.Equal("Grillhouse_2Story", SceneManager.GetActiveScene().name);
            int mark = _game.Mark();
            _game.Press("Load");
            Assert.Contains("Built MAP01 in ", _game.LogSince(mark));
            _game.Run(1f);

            GameObject level = _game.Level;
            Assert.Equal("DoomLevel_MAP01", level.name);
            Assert.Equal(8, _game.All<DoorController>().Length);
            Assert.All(_game.All<DoorController>(), d => Assert.Equal("Sector_" + d.Door.Sector, d.name));
            Assert.Equal(2, _game.All<FloorMover>().Length);
            Assert.All(_game.All<FloorMover>(), f => Assert.Equal("Floor_" + f.Info.Sector, f.name));
            string log = _game.LogSince(mark);
            Assert.Contains("18 line triggers", log);
            Assert.Contains("Placed 45 pickups", log);
            Assert.Equal(6, _game.All<Barrel>().Length);
            Assert.Contains("Placed 33 decorations", log);
            Assert.Contains("Placed Shotgun as I37Shorty", log);
            Assert.Equal(15, _game.All<ClassicMonster>().Length);

            // The player stands at the map's start, facing its angle.
            Thing start = DoomMap.Load(new WadFile(Iwad.Doom2), "MAP01").FindPlayerStart();
            // Moves the player into the level's local space and scales by 32 to get map units, so
            // a local x of 2 reads as map x 64, which must lie within one unit of the start thing.
            Vector3 feet = level.transform.InverseTransformPoint(GM.CurrentPlayerRoot.position) * 32f;
            Assert.InRange(feet.x - start.X, -1f, 1f);
            Assert.InRange(feet.z - start.Y, -1f, 1f);
            // Doom's angle in degrees becomes a unit vector with cos on x and sin on z. Angle 90
            // gives (0, 0, 1), and a dot product near 1 means the player faces that way.
            float a = start.Angle * Mathf.Deg2Rad;
            Assert.InRange(Vector3.Dot(GM.CurrentPlayerRoot.forward, new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a))), 0.99f, 1.01f);
        }

        [Fact]
        public void WithNoWadLoadLogsWhereItLookedAndBuildsNothing()
        {
            GameObject before = _game.Level;
            // Points WadPath at a file that does not exist, and the finally block restores the
            // freedoom2 path.
            _game.Setting("General", "WadPath").BoxedValue = "/nowhere/DOOM2.WAD";
            int mark = _game.Mark();
            try
            {
                _game.Press("Load");
                _game.Run(0.5f);
                Assert.Contains("No WAD found", _game.LogSince(mark));
                Assert.Contains("Looked for: /nowhere/DOOM2.WAD", _game.LogSince(mark));
                Assert.DoesNotContain("Built", _game.LogSince(mark));
                Assert.Same(before, _game.Level);
            }
            finally { _game.Setting("General", "WadPath").BoxedValue = Iwad.Doom2; }
        }

        [Fact]
        public void F8LoadsTheConfiguredMap()
        {
            int mark = _game.Mark();
            // Presses the configured LoadKey directly, with no menu involved. A tenth of a second
            // of game time must be enough for the build to be logged.
            UnityEngine.Input.Press(KeyCode.F8);
            _game.Run(0.1f);
            Assert.Contains("Built MAP01 in ", _game.LogSince(mark));
        }
    }
}
