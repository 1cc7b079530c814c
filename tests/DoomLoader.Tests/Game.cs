/*
 * The game with the plug-in loaded through the example host, once for all tests that drive it: a
 * game folder in a temporary directory whose config points WadPath at freedoom2.wad, Map at
 * MAP01 and SoundFont at TimGM6mb.sf2, and the first Load pressed. The plug-in's log is kept for
 * the tests to read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using DoomLoader.Doom;
using DoomLoader.Unity;
using FistVR;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DoomLoader.Tests
{
    [CollectionDefinition("Game")]
    public class GameCollection : ICollectionFixture<Game> { }

    public sealed class Game
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "game-" + Guid.NewGuid().ToString("N"));
        public readonly Plugin Plugin;
        private readonly StringWriter _log = new StringWriter();

        public Game()
        {
            Directory.CreateDirectory(Path.Combine(Folder, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(Folder, "BepInEx", "config", "local.doomloader.cfg"),
                "[General]\nWadPath = " + Iwad.Doom2 + "\nMap = MAP01\n[Music]\nSoundFont = /usr/share/sounds/sf2/TimGM6mb.sf2\n");
            Directory.SetCurrentDirectory(Folder);
            Console.SetOut(TextWriter.Synchronized(_log));
            Plugin = Host.Start();
            Press("Load");
            Run(3f);
        }

        public string Log { get { return _log.ToString(); } }
        public int Mark() { return Log.Length; }
        public string LogSince(int mark) { return Log.Substring(mark); }

        public void Run(float seconds) { Engine.Run(seconds); }
        public void Press(string label) { Assert.True(Host.Press(label), label); Engine.Frame(); }
        public ConfigEntryBase Setting(string section, string key) { return Plugin.Config[section, key]; }

        /// <summary>The built level's root object, null when none is loaded.</summary>
        public GameObject Level
        {
            get { var a = UnityEngine.Object.FindObjectsOfType<TextureAnimator>(); return a.Length > 0 ? a[a.Length - 1].gameObject : null; }
        }

        /// <summary>Builds the map from the wrist menu's Load button, the player at full health (monsters shoot).</summary>
        public void Load(string map)
        {
            GM.CurrentPlayerBody.ResetHealth();
            Setting("General", "Map").BoxedValue = map;
            Press("Load");
            Run(0.5f);
            Assert.Equal("DoomLevel_" + map, Level.name);
        }

        public T[] All<T>() where T : UnityEngine.Object { return UnityEngine.Object.FindObjectsOfType<T>(); }

        /// <summary>A session of its own: the example host run in a game folder with the given home, pressing the buttons; what it printed.</summary>
        public static string Session(string game, string home, params string[] args)
        {
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = game, RedirectStandardOutput = true };
            foreach (string arg in new[] { typeof(Host).Assembly.Location }.Concat(args)) start.ArgumentList.Add(arg);
            start.Environment["HOME"] = home;
            using (Process p = Process.Start(start)) { string output = p.StandardOutput.ReadToEnd(); p.WaitForExit(); return output; }
        }

        private readonly Dictionary<string, KeyValuePair<DoomMap, LevelGeometryBuilder>> _maps = new Dictionary<string, KeyValuePair<DoomMap, LevelGeometryBuilder>>();

        /// <summary>The loaded map as the core reads it, and its geometry builder (for SectorAt).</summary>
        public KeyValuePair<DoomMap, LevelGeometryBuilder> Map(string name)
        {
            if (_maps.TryGetValue(name, out var m)) return m;
            var wad = new WadFile(Iwad.Doom2);
            var map = DoomMap.Load(wad, name);
            var builder = new LevelGeometryBuilder(map, new DoomTextures(wad), 1f / 32f);
            builder.Build();
            return _maps[name] = new KeyValuePair<DoomMap, LevelGeometryBuilder>(map, builder);
        }

        /// <summary>The world point of a map spot, on its sector's floor, in the loaded level.</summary>
        public Vector3 Spot(double x, double y)
        {
            var m = Map(Level.name.Substring("DoomLevel_".Length));
            float mpu = (float)Setting("General", "MetersPerUnit").BoxedValue;
            int sector = m.Value.SectorAt(x, y);
            return Level.transform.TransformPoint(new Vector3((float)x * mpu, m.Key.Sectors[sector].Floor * mpu, (float)y * mpu));
        }

        /// <summary>Walks the player's feet in a straight line to the point, 0.1 m a frame.</summary>
        public void WalkTo(Vector3 feet)
        {
            Transform rig = GM.CurrentPlayerRoot;
            while ((feet - rig.position).magnitude > 0.1f)
            {
                rig.position = rig.position + (feet - rig.position).normalized * 0.1f;
                Engine.Frame();
            }
            rig.position = feet;
            Engine.Frame();
        }
    }
}
